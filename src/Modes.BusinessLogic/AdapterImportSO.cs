/*
 * Imports plan (PBR) and model (maket) packets sent by inter-level abonents. Each packet is
 * gzip-compressed UTF-16 XML: it is decompressed and parsed, matched against the sending abonent's
 * equipment mapping, written to the plan or model, and optionally archived. Abonents are loaded
 * lazily from mngrCorr into a dictionary guarded by locker. Each cached entry also keeps the
 * equipment mapping that is valid for a date window, and that mapping is recomputed when the
 * target date falls outside the window. ResetCash and SetAbonents drop the cache so the next
 * lookup reloads it, and the archive read and write calls pass straight through to mngrArch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Xml;
using System.Data.SqlServerCe;


using Modes.OriginalsArchive;
using Modes;
using Modes.InterLevel;
using Modes.Common;
using Modes.DataAccess;

using Modes.DataAccess.OriginalsArchive;


namespace Modes.BusinessLogic
{
	public class AdapterImportSO
	{

        ManagerOriginalsArchive mngrArch;
		ManagerInterLevelSql mngrCorr;
        AdapterModules aModules;

        UtilityEquipments53500 utilityEquipments53500;

		IManagerEquipment mngreq;
		IManagerMetadata mngrmeta;
		ManagerPlan mngrPlan;
		IManagerOptions mngrOpt;
		ManagerModel mngrModel;
		ManagerMaketList mngrMaket;

		Modes.BusinessLogic.SO.DataParser.DataParser parser;
		Modes.BusinessLogic.SO.TreeSource[] treeSource;
		Modes.BusinessLogic.SO.ObjectKeySource objectKeySource;

		
		/// <summary>
		/// Guards every read and write of abonents, including the null reset in ResetCash and
		/// SetAbonents.
		/// </summary>
		object locker;


        /// <summary>
        /// Keyed by each abonent's Sql_uid. Null means the cache is not loaded yet, and the next
        /// abonent lookup fills it.
        /// </summary>
        Dictionary<Guid, AbonentRepresent> abonents;
         
		public AdapterImportSO(
      UtilityEquipments53500 utilityEquipments53500, ManagerMaketList mngrMaket, IManagerOptions mngrOpt,
      AdapterModules aModules, 
      ManagerOriginalsArchive mngrArch, 
      ManagerInterLevelSql mngrCorr, 
      Modes.DataAccess.IManagerEquipment mngreq, 
      IManagerMetadata mngrmeta, 
      ManagerPlan mngrPlan
      ) 
        {

          this.utilityEquipments53500 = utilityEquipments53500;

            this.mngrArch = mngrArch;
            this.mngrmeta = mngrmeta;
            this.mngrOpt = mngrOpt;
            this.mngrMaket = mngrMaket;
            this.mngrCorr = mngrCorr;
            this.mngreq = mngreq;
            this.mngrPlan = mngrPlan;
            this.aModules = aModules;

            locker = new object();
            parser = new Modes.BusinessLogic.SO.DataParser.DataParser();
            // The model is built over EmptyManagerData, so its reads of stored data return empty
            // or null results and its writes do nothing.
            mngrModel = new ManagerModel(mngrmeta, mngreq, new EmptyManagerData(), mngrMaket, mngrOpt, null, null, ModelType.INTER);
            objectKeySource = new Modes.BusinessLogic.SO.ObjectKeySource(mngrModel);
            // The two tree sources are created with indices 0 and 1; ResetCash flags both of them
            // for cache clearing.
            treeSource =
                new Modes.BusinessLogic.SO.TreeSource[] 
					{ 
						new Modes.BusinessLogic.SO.TreeSource(0, mngrModel, aModules)
						, new Modes.BusinessLogic.SO.TreeSource(1, mngrModel, aModules) 
					};

        }

        public byte[] GetMaketOriginal(DateTime dtTarget, OriginalStorageType _type, DateTime dt) 
        {
                return mngrArch.GetMaketOriginal(dtTarget, _type, dt);
        }

        /// <summary>
        /// Returns false when either the author or the id is missing, so such packets are never
        /// treated as already archived.
        /// </summary>
        bool originalContains(Guid? autor, int? id) 
        {
            if (autor.HasValue && id.HasValue)
                return mngrArch.OriginalContains(autor.Value, id.Value);
            return false;
        }

        /// <summary>
        /// Any exception from decompression, decoding or XML parsing is swallowed, and the method
        /// reports failure with xml set to null.
        /// </summary>
        bool getData(byte[] data, out XmlDocument xml) 
        {
            try
            {
                xml = new XmlDocument();
                xml.LoadXml(Encoding.Unicode.GetString(GZipCompressor.Decompress(data)));
            }
            catch {
                xml = null;
                return false;
            }
            return true;
        }

		public ResultOperationSaveOriginal importPBR(DateTime dtTarget, OriginalStorageType _type, int idGate, DateTime dt, byte[] data, byte[] soResponse
		  , Guid? autor, int? idSource, out PlanType pType, bool save) 
		{
			AbonentRepresent aA = null;
			// Set first so the out parameter has a value even on the early error returns.
			pType = PlanType.R;

			// For a null author getAbonent builds a general representation instead of returning
			// null. So this check fails only for an unknown Guid, and autor.Value in the message
			// is reached only when autor has a value.
			aA = getAbonent(autor, dtTarget);

			if (aA == null)
				return new ResultOperationSaveOriginal() { Completed = false, CompletedMessage = string.Format("Абонент {0} не зарегистрирован", autor.Value) };

                XmlDocument xml;
                if (!getData(data, out xml))
                    return new ResultOperationSaveOriginal() { Completed = false, CompletedMessage = "данные не распознаны" };
                List<PlanValueItem> list = new List<PlanValueItem>();
                
                DateTime dtVers;

                parser.ParsePG(xml, list, out dtVers, out pType);

                Dictionary<string, List<PlanValueItem>> dictStationopWarn = new Dictionary<string, List<PlanValueItem>>();

                if (aA != null)
                {
                    int iPlan = 0;
                    // The index is advanced by hand because RemoveAt shifts later items down. An
                    // item whose key "ObjType,ObjName" (for example "5,G1") is missing from the
                    // abonent's mapping is dropped; a kept item maps to a station name.
                    while (iPlan < list.Count)
                    {

                        string sStation = null;
                        if (!aA.eqipment.TryGetValue(string.Format("{0},{1}", list[iPlan].ObjType, list[iPlan].ObjName), out sStation))
                        {
                            list.RemoveAt(iPlan);
                        }
                        else
                        {
                            List<PlanValueItem> lstStation;
                            // A station gets an entry as soon as any of its items is mapped, even
                            // if none of them are loads, so it still appears in the returned
                            // station list.
                            if (!dictStationopWarn.TryGetValue(sStation, out lstStation))
                                dictStationopWarn.Add(sStation, lstStation = new List<PlanValueItem>());

                            // добавляем только нагрузку
                            if (list[iPlan].ObjType == (int)EquipmentTypes.Load)
                                lstStation.Add(list[iPlan]);

                            iPlan++;
                        }
                    }

                }

                // A packet already in the archive is neither imported nor archived again, yet the
                // method still reports success with its stations and version.
                if (!originalContains(autor, idSource))
                {
                    try
                    {
                        Dictionary<string, double> detSumm = new Dictionary<string, double>();

                        foreach (KeyValuePair<string, List<PlanValueItem>> kv in dictStationopWarn)
                        {

                            // The load items of each station are grouped by factor and value type,
                            // and then by time in ascending order. Each time slot produces one
                            // EnergyObject item holding the sum of the station's loads, and that
                            // item is appended to the list beside the original items.
                            foreach (var lgPlan in from item in kv.Value
                                                   group item by new { item.ObjFactor, item.Type } into rr
                                                   select rr)
                            {

                                foreach (var lgTime in
                                    from item in lgPlan
                                    group item by item.DT into rr
                                    orderby rr.Key
                                    select rr)
                                {
                                    // Cleared for every time slot. Because values are keyed by
                                    // ObjName, two items with the same name in one slot count
                                    // once, with the later value: loads A=10, B=5 give 15, but
                                    // A=10, A=7 give 7.
                                    detSumm.Clear();


                                    foreach (var x in lgTime)
                                        detSumm[x.ObjName] = x.Value;

                                    list.Add(
                                        new PlanValueItem(
                                              kv.Key
                                                , (int)EquipmentTypes.EnergyObject
                                                , lgPlan.Key.ObjFactor
                                                , lgTime.Key// Current Time
                                                , detSumm.Values.Sum()// VALUE 
                                                , lgPlan.Key.Type)
                                        );
                                }

                            }
                        }

                        // If the import throws, the error message is returned and the packet is
                        // not archived.
                        mngrPlan.ImportPlan(dtTarget, pType, dtVers, list.ToArray());
                    }
                    catch (Exception exp)
                    {
                        return new ResultOperationSaveOriginal() { Completed = false, CompletedMessage = "Ошибка записи ПГ: " + exp.Message };
                    }

                    // A gate of -1 is resolved from the first station key in dictionary order,
                    // through its inner id to its equipment area. Area 0 keeps -1, any other area
                    // gives -2, and a failed lookup leaves -1.
                    if (
                        utilityEquipments53500 != null
                        && idGate == -1
                        && dictStationopWarn.Count > 0
                        )
                    {
                        int? idInner = utilityEquipments53500.GetStationInnerByName(dictStationopWarn.Keys.First(), dtTarget);

                        if (idInner.HasValue)
                        {
                            int? ia = utilityEquipments53500.GetEquipmentAreaByIdInner(idInner.Value, dtTarget);

                            if (ia.HasValue)
                                idGate = ia.Value == 0 ? -1 : -2;
                        }
                    }

                    // With save false the plan is still imported, but the raw packet and the
                    // response are not archived.
                    if (save)
                        mngrArch.SaveOriginal(dtTarget, _type, idGate, dt, data, soResponse, autor, idSource);
                }
                    return new ResultOperationSaveOriginal() { Completed = true, Statinos = dictStationopWarn.Keys.ToArray(), Version = dtVers };
	}

		
		
		/// <summary>
		/// Like importPBR, except the XML is handed whole to the parser, which writes the model and
		/// reports the task guid, task type, layer, stations and version through out parameters.
		/// </summary>
		public ResultOperationSaveOriginal importMaket(DateTime dtTarget, OriginalStorageType _type, int idGate, DateTime dt, byte[] data, byte[] soResponse, Guid? autor, int? idSource, string sender, out Guid mrid, out ModesTaskType task, out int layer, bool save)
		{
			// Defaults are set first so that every early return leaves the out parameters defined.
			mrid = new Guid();// пустой TaskGuid 
			task = ModesTaskType.Graph;// тип задачи 
			layer = (int)ModelLayerType.SO_PLAN;// тип слоя 

			DateTime dtVersion = DateTime.MaxValue;// версия макета 


            // Here the duplicate check comes before abonent lookup and parsing. A repeat returns
            // success with no stations and the current UTC time as its version.
            if (originalContains(autor, idSource))
					return new ResultOperationSaveOriginal() { Completed = true, Statinos = new string[] { }, Version = DateTime.UtcNow};


			AbonentRepresent aA = null;

			aA = getAbonent(autor, dtTarget);

				if (aA == null)
					return new ResultOperationSaveOriginal() { Completed = false, CompletedMessage = string.Format("Абонент {0} не зарегистрирован", autor.Value) };

                    XmlDocument xml;
                    if (!getData(data, out xml))
                        return new ResultOperationSaveOriginal() { Completed = false, CompletedMessage = "данные не распознаны" };
					List<string> stations;

                    XmlDocument soResp;
                    // An unreadable response is tolerated; the parser then receives null in place
                    // of the response document.
                    if (!getData(soResponse, out soResp))
                        soResp = null;

                    string warning = null;

                    try
                    {
                        // The boolean argument is true only for the three MAKET_TOCELL storage
                        // types. The warning is filled by reference and returned in the result.
                        mrid = parser.ParseBack(mngrOpt, mngrMaket, mngrModel, xml, out task, out layer, out stations, out dtVersion, dt, dtTarget,
                        treeSource,
                        aA!=null ? aA.eqipment : new Dictionary<string,string>(), 
                        sender, _type == OriginalStorageType.MAKET_TOCELL || _type == OriginalStorageType.MAKET_TOCELL_ACCEPTED || _type == OriginalStorageType.MAKET_TOCELL_OVERDUE, soResp, ref warning);
                    }
                    catch (Exception exp)
                    {
                        return new ResultOperationSaveOriginal() { Completed = false, CompletedMessage = "Ошибка записи макета: " + exp.Message }; 
                    }

                    // The same gate resolution as in importPBR, here based on the first station
                    // reported by the parser.
                    if (utilityEquipments53500 != null && idGate == -1 && stations.Count > 0)
                    {
                        int? idInner = utilityEquipments53500.GetStationInnerByName(stations[0], dtTarget);

                        if (idInner.HasValue)
                        {
                            int? ia = utilityEquipments53500.GetEquipmentAreaByIdInner(idInner.Value, dtTarget);

                            if (ia.HasValue)
                                idGate = ia.Value == 0 ? -1 : -2;
                        }
                    }

		
		if(save)
			mngrArch.SaveOriginal(dtTarget, _type, idGate, dt, data, soResponse, autor, idSource);
		
		return new ResultOperationSaveOriginal() { Completed = true, Statinos = stations.ToArray(), Version = dtVersion, Warning = warning };
	}

		/// <summary>
		/// Flags the tree and object-key caches for clearing and empties the abonent cache under
		/// the lock. The flags themselves are set outside the lock.
		/// </summary>
		public void ResetCash()
		{
			treeSource[0].ClearCache = true;
			treeSource[1].ClearCache = true;

			objectKeySource.ClearCacheStEq = true;
			lock (locker) abonents = null;

		}


		/// <summary>
		/// Fresh cache entries get dtStart = DateTime.MaxValue, so the first getAbonent on them
		/// always computes the equipment mapping. An unknown uid gives null.
		/// </summary>
		public InterLevelAbonent GetAbonent(Guid uid)
		{
			lock (locker)
			{
                if(abonents == null)
                    abonents = mngrCorr.Get(null).ToDictionary(abonent => abonent.Sql_uid, abonent => new AbonentRepresent() { data = abonent, dtStart = DateTime.MaxValue });

                if (abonents.ContainsKey(uid))
                    return abonents[uid].data;

                return null;
            }
        }

        /// <summary>
        /// A null Ids returns every abonent. Otherwise abonents are filtered by their id field, not
        /// by the dictionary key Sql_uid. ToDictionary throws if two abonents share an Sql_uid.
        /// </summary>
        public InterLevelAbonent[] GetAbonents(int[] Ids)
        {
            lock (locker)
			{
                if (abonents == null)
                    abonents = mngrCorr.Get(null).ToDictionary(abonent => abonent.Sql_uid, abonent => new AbonentRepresent() { data = abonent, dtStart = DateTime.MaxValue });

                if (Ids == null)
                    return abonents.Select(pair => pair.Value.data).ToArray();

                return abonents.Select(pair => pair.Value.data).Where(abonent => Ids.Contains(abonent.id)).ToArray();
            }
        }


        /// <summary>
        /// GetAbonents is called while locker is held, which works because C# lock is re-entrant on
        /// the same thread. The mapping is reused while dtStart &lt;= dtTarget and either there is
        /// no end or dtEnd &gt; dtTarget. Otherwise it is recomputed along with a new window
        /// written into the shared cached entry, so a request outside the current window replaces
        /// the cached mapping.
        /// </summary>
        AbonentRepresent getAbonent(Guid? ab, DateTime dtTarget)
        {
            AbonentRepresent aA;
            lock (locker)
            {

                if (ab.HasValue)
                {
                    if (abonents == null) GetAbonents(null);
                    if (abonents.TryGetValue(ab.Value, out aA))
                    {
                        if (!(aA.dtStart <= dtTarget && (!aA.dtEnd.HasValue || aA.dtEnd.Value > dtTarget)))
                            aA.eqipment = objectKeySource.getAbonentEqipment(aA.data.Objects, dtTarget, out aA.dtStart, out aA.dtEnd);

                        return aA;
                    }
                }
                else
                {
                    // A request without an author builds a new representation each time, with no
                    // object list, and never caches it. Its dtStart of MaxValue forces the mapping
                    // to be computed.
                    aA = new AbonentRepresent() { dtStart = DateTime.MaxValue };
                    if (!(aA.dtStart <= dtTarget && (!aA.dtEnd.HasValue || aA.dtEnd.Value > dtTarget)))
                        aA.eqipment = objectKeySource.getAbonentEqipment(null, dtTarget, out aA.dtStart, out aA.dtEnd);
                    return aA;
                }

                // Reached only for an author Guid that is missing from the cache.
                return null;
            }
        }
        

		
		/// <summary>
		/// Only a completed save drops the cache, and the reload then runs at once. GetAbonents
		/// takes the lock again by itself.
		/// </summary>
		public ResultOperation SetAbonents(IEnumerable<InterLevelAbonent> interLevelAbonents)
		{
			ResultOperation res = mngrCorr.Set(interLevelAbonents);
			if (res.Completed)
			{
                lock (locker) abonents = null;
                GetAbonents(null);
			}

			return res;
		}




        public DataModel[] GetOriginals(int[] ids, bool withData, bool withResponse)
        {
            // The cast throws InvalidCastException if mngrArch is not a
            // ManagerOriginalsArchiveSQL.
            return ((ManagerOriginalsArchiveSQL)mngrArch).GetMaketOriginal(ids, withData, withResponse);
        }

        public DataModel[] GetOriginals(DateTime? dtFrom, DateTime? dtTo, bool withData, bool withResponse)
        {
            return ((ManagerOriginalsArchiveSQL)mngrArch).GetMaketOriginal(dtFrom, dtTo, withData, withResponse);
        }

        public ResultOperation SaveOriginal(DateTime DtTarget, int Type, int IdGate, DateTime dt, byte[] data, byte[] SoResponse, Guid? autor, int? id)
        {
            // The integer type is cast to OriginalStorageType as it is, without checking its
            // range.
            return mngrArch.SaveOriginal(DtTarget, (OriginalStorageType)Type, IdGate, dt, data, SoResponse, autor, id);

        }



        /// <summary>
        /// A placeholder data source for the model. GetActualDataForObjects returns an empty
        /// DataDataSet; the other reads return null or DateTime.MinValue, and the writes do
        /// nothing.
        /// </summary>
        class EmptyManagerData : IManagerData
        {
            #region IManagerData Members

            public Modes.DataAccess.DataDataSet GetActualDataForDay(DateTime date)
            {
                return null;
            }

			public Modes.DataAccess.DataDataSet GetActualDataForObjects(IList<int> objInners, DateTime date, int sourceType, int idTask, System.Data.Common.DbTransaction transaction = null)
            {
                return new DataDataSet();
            }

            public Modes.DataAccess.DataDataSet[] GetActualDataForObjectDataWnd(int objInners, DateTime date, int dataWndint, int sourceType, int idTask)
            {
                return null;
            }

            public DateTime GetLastDateForEquipment()
            {
                return DateTime.MinValue;
            }

            public void SetComment(int ObjInner, int idPar, DateTime dt, int idLayer, string comment, int idUser)
            { }

            public Modes.CommentInfo GetComment(int ObjInner, int idPar, DateTime dt, int idLayer)
            {
                return null;
            }

            public Modes.DataAccess.DataDataSet GetHistory(int ObjInner, int idPar, DateTime dt)
            {
                return null;
            }

            public void Update(Modes.DataAccess.DataDataSet data, int idUser, bool isBackData, System.Data.Common.DbConnection connection = null, System.Data.Common.DbTransaction transaction = null)
            { }

            public void SetUneditableParamsValuesToLayer(Modes.DataAccess.DataDataSet data, DateTime dt, int idLayer)
            { }

            #endregion
        }

	}




}
