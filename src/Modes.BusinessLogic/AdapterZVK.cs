/*
 * Reads, filters, enriches and writes repair-request records held in ZVKDataSet tables for two
 * equipment model types, Model53500 and Model53101. Lookup tables (categories, states, repair
 * types, equipment mappings and repair type remapping) are cached in dictionaries by Initialize,
 * which public members call while NeedInitialized is true. Readers turn stored rows into ZVK or
 * ZVKHeader objects, resolve equipment descriptions and object types through the utility object
 * for the request's model type, and then replace the repair type ident using the mapping for that
 * model type and object type. AddZVK goes the other way: it translates incoming idents into stored
 * ids, picks a time zone offset, converts dates and saves. SetZVKObjectsMap saves mapping changes
 * and sets NeedInitialized again, so the next call reloads every cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Modes.DataAccess;
using Modes.DataAccess.DataSets;

namespace Modes.BusinessLogic
{
	/// <summary>
	/// Holds the data managers and the cached lookups. Public members check NeedInitialized before
	/// using any cache, so callers never load the caches themselves, and setting NeedInitialized to
	/// true from outside forces a reload on the next call.
	/// </summary>
	public class AdapterZVK
	{
		/// <summary>
		/// Store access for request rows, dictionaries, equipment mappings and the params mapping;
		/// every read and save in this class goes through it.
		/// </summary>
		private IManagerZVK _zvkManager;
		/// <summary>
		/// Equipment lookups used only for requests whose model type is Model53500.
		/// </summary>
		private UtilityEquipments53500 utilityEquipments53500;
		/// <summary>
		/// Equipment lookups used only for requests whose model type is Model53101.
		/// </summary>
		private UtilityEquipments53101 utilityEquipments53101;
		/// <summary>
		/// Source of the repair type mapping rows read in Initialize and of the system options read
		/// by GetTimeShift.
		/// </summary>
		private IManagerOptions managerOptions;

		/// <summary>
		/// Category entries keyed by numeric id, filled by Initialize; readers use both the ident
		/// and the description of an entry.
		/// </summary>
		private Dictionary<int, ZVKCategory> zvkCategory;
		/// <summary>
		/// Equipment mapping entries keyed by their own row Id, not by DeviceId. AddZVK scans it by
		/// DeviceId, and GetZVKEquipmentName scans it by inner id, model type and device id
		/// together.
		/// </summary>
		private Dictionary<int, ZVKObjectMap> zvkObjectsMap;
		/// <summary>
		/// Repair type entries keyed by id; a null description in the store is cached as the
		/// placeholder text.
		/// </summary>
		private Dictionary<int, ZVKRepairType> zvkRepairType;
		/// <summary>
		/// User states keyed by id; AddZVK searches the values by ident to turn incoming state text
		/// into the stored id.
		/// </summary>
		private Dictionary<int, ZVKUserState> zvkUserState;
		/// <summary>
		/// Work states keyed by id, searched by ident in AddZVK in the same way as the user states.
		/// </summary>
		private Dictionary<int, ZVKWorkState> zvkWorkState;
		/// <summary>
		/// Outer key is a model type plus object type pair; the inner dictionary maps a request
		/// repair type ident to the ident that replaces it. Matching of the outer key depends on
		/// how ZVKRepairTypeMapping compares as a dictionary key.
		/// </summary>
		private Dictionary<ZVKRepairTypeMapping, Dictionary<string, string>> zvkRepairTypeMapping;

		/// <summary>
		/// True until Initialize completes. It starts true, and SetZVKObjectsMap sets it back to
		/// true after saving.
		/// </summary>
		public bool NeedInitialized { get; set; }

		/// <summary>
		/// Serializes Initialize. Callers test the flag outside the lock, so once loaded they skip
		/// the lock entirely; Initialize tests it again inside.
		/// </summary>
		private object locker = new object();
		/// <summary>
		/// Only stores dependencies. No store access happens here; the first public call loads the
		/// caches because NeedInitialized starts true.
		/// </summary>
		public AdapterZVK( IManagerZVK managerZVK, UtilityEquipments53500 utilityEquipments53500, UtilityEquipments53101 utilityEquipments53101, IManagerOptions managerOptions )
		{
			_zvkManager = managerZVK;
			this.utilityEquipments53500 = utilityEquipments53500;
			this.utilityEquipments53101 = utilityEquipments53101;
			this.managerOptions = managerOptions;

			NeedInitialized = true;
		}

		/// <summary>
		/// Returns the manager's dataset for the range and model type as is, with no filtering or
		/// enrichment; only the cache load happens first.
		/// </summary>
		public ZVKDataSet GetZvks(DateTime dtBegin, DateTime dtEnd, ModelType modelType)
		{
			if(NeedInitialized)
			{
				Initialize();
			}
			return _zvkManager.GetZVKByRange(dtBegin, dtEnd, modelType);
		}
		public string GetUserState(int userState)
		{
			if (NeedInitialized)
			{
				Initialize();
			}

			// Looks up by numeric id and returns the description; an id absent from the cache,
			// such as one added to the store after the last load, gives the placeholder text.
			if (zvkUserState.ContainsKey(userState))
				return zvkUserState[userState].description;
			else
				return "Не определено";
		}

		public string GetCategory(int category)
		{
			if (NeedInitialized)
			{
				Initialize();
			}

			// Same lookup as GetUserState, against the category cache.
			if (zvkCategory.ContainsKey(category))
				return zvkCategory[category].description;
			else
				return "Не определено";
		}

		public string GetRepairType(int repairType)
		{
			if (NeedInitialized)
			{
				Initialize();
			}

			// Same lookup against the repair type cache; a stored null description already became
			// the placeholder in Initialize.
			if (zvkRepairType.ContainsKey(repairType))
				return zvkRepairType[repairType].description;
			else
				return "Не определено";
		}

		public string GetZvkEquipment(string enterprise, int inner, int modelType, int deviceId)
		{
			if(NeedInitialized)
			{
				Initialize();
			}

			// Result is "enterprise\ident". For enterprise "E1" and no mapping entry matching all
			// three ids, the result is "E1\" followed by the placeholder text.
			string cnName = GetZVKEquipmentName(inner, modelType, deviceId);
			return string.Format("{0}\\{1}", enterprise, cnName);
		}

		/// <summary>
		/// Получить заявки 53500 по фильтру
		/// </summary>
		/// <param name="dtBegin">Начало интервала</param>
		/// <param name="dtEnd">Конец интервала</param>
		/// <returns></returns>
		public IList<ZVKHeader> GetZVK53500ByFilter(DateTime dtBegin, DateTime dtEnd) 
		{
			// Only the date range and the fixed model type narrow the result; all row handling is
			// in GetZVKHeader.
			if (NeedInitialized)
				Initialize();

			return GetZVKHeader(dtBegin, dtEnd, ModelType.Model53500);
		}

		/// <summary>
		/// Получить заявки 53101 по фильтру
		/// </summary>
		/// <param name="dtBegin">Начало интервала</param>
		/// <param name="dtEnd">Конец интервала</param>
		/// <returns></returns>
		public IList<ZVKHeader> GetZVK53101ByFilter(DateTime dtBegin, DateTime dtEnd) 
		{
			// Same as GetZVK53500ByFilter, for Model53101.
			if (NeedInitialized)
				Initialize();

			return GetZVKHeader(dtBegin, dtEnd, ModelType.Model53101);
		}

		/// <summary>
		/// Получить заявку по id
		/// </summary>
		/// <param name="idZVK">Идентификатор заявки</param>
		/// <returns></returns>
		public ZVK GetZVK(int idZVK)
		{
			if (NeedInitialized)
				Initialize();
			
			// Returns null unless exactly one row comes back, so both a missing id and a
			// duplicated id give null.
			var dataset = _zvkManager.GetZVKById(idZVK);

			if (dataset.MODES_zvkBody.Rows.Count != 1)
				return null;

			// Builds the object with ident and description texts from the caches; equipment and
			// repair type details are filled in below.
			ZVK zvk = CreateZVKByRow(dataset.MODES_zvkBody[0]);

			EquipmentsDataSet equipmentAll = new EquipmentsDataSet();
			IList<int> lstInner = new List<int>();

			int? objectType = null;
			int? idInfrangeEquip = null;
			// Unlike GetZVKByFilter this path uses the GetLive lookups, at the request's DtFrom. A
			// missing infrange object, a model type other than the two handled, or a missing
			// object type each make the method return null instead of a partly filled object.
			switch (zvk.ModelTypeEquipment)
			{
				case ModelType.Model53500:
					idInfrangeEquip = utilityEquipments53500.GetLiveInfrangeObjByIdInnerEquip(zvk.IdInnerEquipment, zvk.DtFrom);
					if (!idInfrangeEquip.HasValue)
						return null;

					// For Model53500 the equipment text is "infrange description\equipment
					// description", two lookups at the same date.
					zvk.EquipmentModes = string.Format("{0}\\{1}",
						utilityEquipments53500.GetEquipmentDescriptionByInner(idInfrangeEquip.Value, zvk.DtFrom),
						utilityEquipments53500.GetEquipmentDescriptionByInner(zvk.IdInnerEquipment, zvk.DtFrom));

					objectType = utilityEquipments53500.GetLiveEquipmentIdObjectTypeByInner(zvk.IdInnerEquipment, zvk.DtFrom);
					
					break;
				case ModelType.Model53101:
					idInfrangeEquip = utilityEquipments53101.GetLiveInfrangeObjByIdInnerEquip(zvk.IdInnerEquipment, zvk.DtFrom);
					if (!idInfrangeEquip.HasValue)
						return null;

					// For Model53101 only the infrange object's description is shown.
					zvk.EquipmentModes = string.Format("{0}",utilityEquipments53101.GetEquipmentDescriptionByInner(idInfrangeEquip.Value, zvk.DtFrom));

					objectType = utilityEquipments53101.GetLiveEquipmentIdObjectTypeByInner(zvk.IdInnerEquipment, zvk.DtFrom);
					break;
				default:
					return null;
			}

			if (!objectType.HasValue)
				return null;

			// The repair type ident from CreateZVKByRow is replaced only when both the
			// model/object type pair and the ident are present. Example: if the pair (Model53500,
			// 7) maps "A" to "B", a request with RepairType "A" comes back with "B"; an unmapped
			// ident stays as it is.
			ZVKRepairTypeMapping repairTypeMap = new ZVKRepairTypeMapping { ModelType = zvk.ModelTypeEquipment, IdObjectType = objectType.Value };

			if (zvkRepairTypeMapping.ContainsKey(repairTypeMap))
			{
				if (zvkRepairTypeMapping[repairTypeMap].ContainsKey(zvk.RepairType))
				{
					zvk.RepairType = zvkRepairTypeMapping[repairTypeMap][zvk.RepairType];
				}
			}

			return zvk;
		}

		/// <summary>
		/// Получить список заявок за интервал
		/// </summary>
		/// <param name="dtBegin">Начало интервала</param>
		/// <param name="dtEnd">Конец интервала</param>
		/// <param name="modelType">Тип подсистемы</param>
		/// <returns></returns>
		public IList<ZVK> GetZVKByFilter(
			DateTime dtBegin, 
			DateTime dtEnd, 
			ModelType? modelType, 
			List<int> lstIdInnerEquipment, 
			List<int> lstZVKWorkState, 
			List<int> lstZVKUserState, 
			List<int> lstZVKCat, 
			List<int> lstRepairType)
		{
			if (NeedInitialized)
				Initialize();
			
			// Builds a list of enriched ZVK objects from all rows in the range that pass the
			// filters and whose equipment can be resolved.
			IList<ZVK> lst = new List<ZVK>();

			Logger.LogWrite(ELevel.Info, ETaskType.BusinessLogic, "GetZVKByFilter. Получение заявок из БД.");

			// The nullable model type is passed to the manager as given.
			var dataset = _zvkManager.GetZVKByRange(dtBegin, dtEnd, modelType);

			var lstEquip53500= new List<int>();
			var lstEquip53101 = new List<int>();

			Logger.LogWrite(ELevel.Info, ETaskType.BusinessLogic, "GetZVKByFilter. Обработка полученных данных.");

			foreach (ZVKDataSet.MODES_zvkBodyRow row in dataset.MODES_zvkBody.Rows)
			{
				Logger.LogWrite(ELevel.Info, ETaskType.BusinessLogic, string.Format("GetZVKByFilter. Обработка заявки с id={0}.", row.ID));

				// Each null filter list disables its check; a non-null empty list matches nothing,
				// so every row is skipped.
				if ((lstIdInnerEquipment != null) && !lstIdInnerEquipment.Contains(row.idInnerEquipment))
					continue;
				if ((lstZVKWorkState != null) && !lstZVKWorkState.Contains(row.WorkState))
					continue;
				if ((lstZVKUserState != null) && !lstZVKUserState.Contains(row.UserState))
					continue;
				if ((lstZVKCat != null) && !lstZVKCat.Contains(row.zvkCategory))
					continue;
				if ((lstRepairType != null) && !lstRepairType.Contains(row.RepairType))
					continue;

				switch ((ModelType)row.modelType)
				{
					case ModelType.Model53500:
						lstEquip53500.Add(row.idInnerEquipment);
						break;
					case ModelType.Model53101:
						lstEquip53101.Add(row.idInnerEquipment);
						break;
				}

				// Rows reach this point only after all five filters passed.
				ZVK zvk = CreateZVKByRow(row);

				int? objectType = null;
				int? idInfrangeEquip = null;
				switch (zvk.ModelTypeEquipment)
				{
					// Uses the non-Live lookups at DtFrom. A missing infrange object, an unhandled
					// model type or a missing object type skips the row with continue, so the
					// result can be shorter than the number of rows that passed the filters.
					case ModelType.Model53500:
						idInfrangeEquip = utilityEquipments53500.GetInfrangeObjByIdInnerEquip(zvk.IdInnerEquipment, zvk.DtFrom);
						if(!idInfrangeEquip.HasValue)
							continue;
						
						zvk.EquipmentModes = string.Format("{0}\\{1}",
							utilityEquipments53500.GetEquipmentDescriptionByInner(idInfrangeEquip.Value, zvk.DtFrom),
							utilityEquipments53500.GetEquipmentDescriptionByInner(zvk.IdInnerEquipment, zvk.DtFrom));

						objectType = utilityEquipments53500.GetEquipmentIdObjectTypeByInner(zvk.IdInnerEquipment, zvk.DtFrom);
						
						break;
					case ModelType.Model53101:
						idInfrangeEquip = utilityEquipments53101.GetInfrangeObjByIdInnerEquip(zvk.IdInnerEquipment, zvk.DtFrom);
						if(!idInfrangeEquip.HasValue)
							continue;

						zvk.EquipmentModes = string.Format("{0}",utilityEquipments53101.GetEquipmentDescriptionByInner(idInfrangeEquip.Value, zvk.DtFrom));

						objectType = utilityEquipments53101.GetEquipmentIdObjectTypeByInner(zvk.IdInnerEquipment, zvk.DtFrom);
						break;
					default:
						continue;
				}

				if(!objectType.HasValue)
					continue;

				// Same repair type remapping as in GetZVK; the pair must be present and must
				// contain the current ident.
				ZVKRepairTypeMapping repairTypeMap = new ZVKRepairTypeMapping {ModelType = zvk.ModelTypeEquipment, IdObjectType = objectType.Value };

				if (zvkRepairTypeMapping.ContainsKey(repairTypeMap))
				{
					if(zvkRepairTypeMapping[repairTypeMap].ContainsKey(zvk.RepairType))
					{
						zvk.RepairType = zvkRepairTypeMapping[repairTypeMap][zvk.RepairType];
					}
				}

				// Only fully resolved requests are added.
				lst.Add(zvk);
			}

			Logger.LogWrite(ELevel.Info, ETaskType.BusinessLogic, "GetZVKByFilter. Обработка полученных данных завершена.");

			return lst;
		}

		/// <summary>
		/// Обновить заявку
		/// </summary>
		public void AddZVK(int id, int idZVKEquipment, int repairType, DateTime dtCreate, int selfNumber,
							int alienNumber, string userState, string workState, string deviceState,
							DateTime createDate, DateTime? planDateBegin, DateTime? planDateEnd, DateTime? needRepairDateBegin,
							DateTime? needRepairDateEnd, DateTime? permitRepairDateBegin, DateTime? permitRepairDateEnd, DateTime? factRepairDateBegin,
							DateTime? factRepairDateEnd, string enterpriseName, int category, string condConstruction, int deviceTypeId, string contentWorks,
							string secureInstructions, string relayInstructions, string operationalInstructions, string remainInWork, string derivedFromWork,
							double power, double powerDown, string gtpgValues)
		{
			// Inserts a new request or overwrites the stored one with the same id; the summary
			// says update, and both cases are handled.
			if (NeedInitialized)
				Initialize();

			try
			{
				var dataset = _zvkManager.GetZVKById(id);

				// More than one stored row for the id is an error; no row means a new row is
				// created, but it is added to the table only at the end, after every check passed.
				if (dataset.MODES_zvkBody.Rows.Count > 1)
					throw new Exception(string.Format("Ошибка в хранилище Системы : cуществует больше одной заявки с Id: {0}", id));

				ZVKDataSet.MODES_zvkBodyRow zvkRow;
				if (dataset.MODES_zvkBody.Rows.Count == 0)
					zvkRow = dataset.MODES_zvkBody.NewMODES_zvkBodyRow();
				else
					zvkRow = (ZVKDataSet.MODES_zvkBodyRow) dataset.MODES_zvkBody.Rows[0];

				zvkRow.ID = id;

				bool isFound = false;
				// Finds the equipment mapping whose DeviceId equals the incoming id. The loop does
				// not stop at the first match, so with several matches the one enumerated last
				// sets the fields; no match throws.
				foreach (var map in zvkObjectsMap)
				{
					if (idZVKEquipment == map.Value.DeviceId)
					{
						isFound = true;
						zvkRow.idInnerEquipment = map.Value.IdInnerEquipment;
						zvkRow.modelType = (int)map.Value.ModelType;
						zvkRow.deviceId = map.Value.DeviceId;
					}
				}

				if(!isFound)
					throw new Exception("Оборудование ПК Заявки не связано с оборудованием Системы MODES");

				zvkRow.RepairType = repairType;

				zvkRow.writeDate = dtCreate;

				zvkRow.SelfNumber = selfNumber;
				zvkRow.AlienNumber = alienNumber;

				isFound = false;
				// Incoming user state text is compared with each cached ident; the matching
				// entry's numeric id is stored. Unknown text throws.
				foreach (var stat in zvkUserState)
				{
					if (userState == stat.Value.ident)
					{
						isFound = true;
						zvkRow.UserState = stat.Value.id;
					}
				}

				if (!isFound)
					throw new Exception(string.Format("Не удалось идентифицировать значение состояния заявки UserState - {0}", userState));

				isFound = false;
				// Same ident-to-id translation for the work state.
				foreach (var stat in zvkWorkState)
				{
					if (workState == stat.Value.ident)
					{
						isFound = true;
						zvkRow.WorkState = stat.Value.id;
					}
				}

				if (!isFound)
					throw new Exception(string.Format("Не удалось идентифицировать значение состояния заявки WorkState - {0}", workState));

				// Later checks overwrite earlier ones, so the sync date comes from the first
				// non-null of fact, permit, need and plan begin dates. Example: plan and permit
				// begins given, fact and need null, gives the permit begin. With none given it
				// stays MinValue.
				DateTime dtSyncDate = DateTime.MinValue;
				if (planDateBegin != null)
				{
					dtSyncDate = planDateBegin.Value;
				}
				if (needRepairDateBegin != null)
				{
					dtSyncDate = needRepairDateBegin.Value;
				}
				if (permitRepairDateBegin != null)
				{
					dtSyncDate = permitRepairDateBegin.Value;
				}
				if (factRepairDateBegin != null)
				{
					dtSyncDate = factRepairDateBegin.Value;
				}

				// Both offsets come from system options; each falls back to 1 when the option is
				// missing or not an integer.
				int ctZoneOffset = GetTimeShift("zvkTimeZone");
				int ctZoneOffsetSecond = GetTimeShift("zvkTimeZone2");

				int? zone = null;
				int offset = ctZoneOffset;

				// First attempt: the sync date is converted with the first offset and the
				// equipment's area is looked up at that time. Model types other than the two
				// handled leave the zone null, which ends in the exception below.
				switch ((ModelType)zvkRow.modelType)
				{
					case ModelType.Model53500:
						zone = utilityEquipments53500.GetEquipmentAreaByIdInner(zvkRow.idInnerEquipment, LocalTransits.LocalToSystemEx(dtSyncDate, ctZoneOffset));
						break;
					case ModelType.Model53101:
						zone = utilityEquipments53101.GetEquipmentAreaByIdInner(zvkRow.idInnerEquipment, LocalTransits.LocalToSystemEx(dtSyncDate, ctZoneOffset));
						break;
				}

				if(!zone.HasValue)
				{
					// Second attempt with the second offset, made only when the first found no
					// area.
					switch ((ModelType)zvkRow.modelType)
					{
						case ModelType.Model53500:
							zone = utilityEquipments53500.GetEquipmentAreaByIdInner(zvkRow.idInnerEquipment, LocalTransits.LocalToSystemEx(dtSyncDate, ctZoneOffsetSecond));
							break;
						case ModelType.Model53101:
							zone = utilityEquipments53101.GetEquipmentAreaByIdInner(zvkRow.idInnerEquipment, LocalTransits.LocalToSystemEx(dtSyncDate, ctZoneOffsetSecond));
							break;
					}
				}

				if(!zone.HasValue)
				{
					throw new Exception(string.Format("Не получена синхронная зона для оборудования."));
				}

				// Area 1 selects the second offset for all stored dates; any other area value
				// keeps the first. Example: options 3 and 4 with area 1 give offset 4; with area 2
				// they give offset 3.
				if(zone.Value == 1)
					offset = ctZoneOffsetSecond;

				zvkRow.DeviceState = deviceState;

				zvkRow.CreateDate = createDate;
				// Each supplied date is converted to system time with the chosen offset. Null
				// arguments leave an existing row's value unchanged. Each begin date also resets
				// dtSyncDate, in the same priority as above, so it ends as the converted form of
				// the date chosen earlier.
				if (planDateBegin != null) { zvkRow.PlanDateBegin = LocalTransits.LocalToSystemEx(planDateBegin.Value, offset); dtSyncDate = zvkRow.PlanDateBegin; }
				if (planDateEnd != null) zvkRow.PlanDateEnd = LocalTransits.LocalToSystemEx(planDateEnd.Value, offset);
				if (needRepairDateBegin != null) { zvkRow.NeedRepairDateBegin = LocalTransits.LocalToSystemEx(needRepairDateBegin.Value, offset); dtSyncDate = zvkRow.NeedRepairDateBegin; }
				if (needRepairDateEnd != null) zvkRow.NeedRepairDateEnd = LocalTransits.LocalToSystemEx(needRepairDateEnd.Value, offset);
				if (permitRepairDateBegin != null) { zvkRow.PermitRepairDateBegin = LocalTransits.LocalToSystemEx(permitRepairDateBegin.Value, offset); dtSyncDate = zvkRow.PermitRepairDateBegin; }
				if (permitRepairDateEnd != null) zvkRow.PermitRepairDateEnd = LocalTransits.LocalToSystemEx(permitRepairDateEnd.Value, offset);
				if (factRepairDateBegin != null) { zvkRow.FactRepairDateBegin = LocalTransits.LocalToSystemEx(factRepairDateBegin.Value, offset); dtSyncDate = zvkRow.FactRepairDateBegin; }
				if (factRepairDateEnd != null) zvkRow.FactRepairDateEnd = LocalTransits.LocalToSystemEx(factRepairDateEnd.Value, offset);

				zvkRow.EnterpriseName = enterpriseName;
				zvkRow.zvkCategory = category;
				zvkRow.CondConstruction = condConstruction;
				zvkRow.DeviceTypeId = deviceTypeId;
				zvkRow.ContentWorks = contentWorks;
				zvkRow.SecureInstructions = secureInstructions;
				zvkRow.RelayInstructions = relayInstructions;
				zvkRow.OperationalInstructions = operationalInstructions;
				zvkRow.RemainInWork = remainInWork;
				zvkRow.DerivedFromWork = derivedFromWork;

				zvkRow.Power = power;
				zvkRow.PowerDown = powerDown;

				zvkRow.GTPGValues = gtpgValues;

				// Checks that the equipment still has a live infrange object at the converted sync
				// date; if not, the method throws before saving, so nothing is written.
				int? sync = null;

				switch ((ModelType)zvkRow.modelType)
				{
					case ModelType.Model53500:
						sync = utilityEquipments53500.GetLiveInfrangeObjByIdInnerEquip(zvkRow.idInnerEquipment, dtSyncDate);
						if(!sync.HasValue)
							throw new Exception(string.Format("Соответствующее оборудование в ПАК 'MODES' уже не действительно"));
			
						break;
					case ModelType.Model53101:
						sync = utilityEquipments53101.GetLiveInfrangeObjByIdInnerEquip(zvkRow.idInnerEquipment, dtSyncDate);
						if(!sync.HasValue)
							throw new Exception(string.Format("Соответствующее оборудование в ПАК 'MODES' уже не действительно"));
			
						break;
				}

				// A new row is added here; an existing row was edited in place and is saved with
				// the dataset.
				if (dataset.MODES_zvkBody.Rows.Count == 0)
					dataset.MODES_zvkBody.Rows.Add(zvkRow);

				_zvkManager.SetZVK(dataset);
			}
			catch (Exception ex)
			{
				// Any failure above, including the deliberate checks, is rethrown as a new
				// Exception whose message is the prefix plus the original message only.
				throw new Exception(string.Format("Ошибка обновления хранилища заявок : {0}", ex.Message));
			}
		}

		/// <summary>
		/// Удалить заявку
		/// </summary>
		public void DeleteZVK(int idZVK)
		{
			try
			{
				// Calls no Initialize; this method reads no cache.
				var dataset = _zvkManager.GetZVKById(idZVK);

				// Both zero and more than one stored row are errors, so only a single existing row
				// is deleted.
				if (dataset.MODES_zvkBody.Rows.Count == 0)
					throw new Exception(string.Format("Ошибка в хранилище Системы : заявки с таким идентификатором не существет. Id: {0}", idZVK));

				if (dataset.MODES_zvkBody.Rows.Count > 1)
					throw new Exception(string.Format("Ошибка в хранилище Системы : cуществует больше одной заявки с Id: {0}", idZVK));

				ZVKDataSet.MODES_zvkBodyRow zvkRow = (ZVKDataSet.MODES_zvkBodyRow) dataset.MODES_zvkBody.Rows[0];
				// Marks the row deleted in the dataset; SetZVK then writes the change to the
				// store.
				zvkRow.Delete();

				_zvkManager.SetZVK(dataset);
			}
			catch (Exception ex)
			{
				// The failure is logged under the DataAccess task type and then rethrown with the
				// same text.
				Logger.LogWrite(ELevel.Error, ETaskType.DataAccess, string.Format("Ошибка обновления хранилища заявок : {0}", ex.Message));
				throw new Exception(string.Format("Ошибка обновления хранилища заявок : {0}", ex.Message));
			}
		}

		public IList<ZVKParamsMapItem> GetZVKParamsMap()
		{
			if (NeedInitialized)
				Initialize();

			// Reads the params mapping from the store on every call and projects each row; nothing
			// is cached.
			var dataset = _zvkManager.GetZVKParamsMapping();
			var lst = dataset.MODES_zvkParamsMap.Select(row => new ZVKParamsMapItem
																{
																	AttrZVK = row.attrZVK,
																	Autofill = row.autofill,
																	NameParam = row.nameParam,
																	Order = row.order
																}).ToList();

			return lst;
		}

		public IList<ZVKObjectMap> GetZVKObjectsMap()
		{
			if (NeedInitialized)
			{
				Initialize();
			}

			// Reads the mapping from the store, not from the zvkObjectsMap cache. Deleted and
			// Local start false, so a caller can mark items and pass the list back to
			// SetZVKObjectsMap.
			var dataset = _zvkManager.GetMappingEquipments();
			var lst = dataset.MODES_zvkObjectsMap.Select(row => new ZVKObjectMap
																{
																	Deleted = false,
																	DeviceId = row.deviceId,
																	Id = row.id,
																	Ident = row.Ident,
																	IdInnerEquipment = row.idInnerEquipment,
																	Local = false,
																	ModelType = (ModelType)row.modelType
																}).ToList();

			return lst;
		}

		public void SetZVKObjectsMap(IList<ZVKObjectMap> zvkObjectsMap)
		{
			// Compares the passed list with the mapping currently stored and applies only the
			// differences.
			var dataset = _zvkManager.GetMappingEquipments();

			var lst = new List<ZVKObjectMap>();

			// A non-deleted item that already exists, matched by model type, inner id and device
			// id, is dropped as unchanged. Deleted items always go on. Because Ident is not
			// compared, an item whose only change is its Ident counts as unchanged.
			foreach (ZVKObjectMap item in zvkObjectsMap)
			{
				if (!item.Deleted && Equal(dataset, item))
					continue;
				
				lst.Add(item);
			}

			var removeList = new List<ZVKDataSet.MODES_zvkObjectsMapRow>();

			foreach (ZVKObjectMap item in lst)
			{
				// A deleted item removes the stored row with the same three values; if no such row
				// exists the item is ignored.
				if (item.Deleted)
				{
					ZVKDataSet.MODES_zvkObjectsMapRow row = FindObjectsMapRow(dataset, item);
					if(row != null)
						removeList.Add(row);
				}
				else
				{
					// Если запись не найдена, тогда новая
					var row = dataset.MODES_zvkObjectsMap.NewMODES_zvkObjectsMapRow();

					row.modelType = (int)item.ModelType;
					row.idInnerEquipment = item.IdInnerEquipment;
					row.deviceId = item.DeviceId;
					row.Ident = item.Ident;

					dataset.MODES_zvkObjectsMap.AddMODES_zvkObjectsMapRow(row);
				}
			}

			// Rows are deleted after the loop, separately from the collection pass above.
			foreach (ZVKDataSet.MODES_zvkObjectsMapRow row in removeList)
			{
				row.Delete();
			}

			// After saving, the flag makes the next public call reload all caches, including
			// zvkObjectsMap used by AddZVK.
			_zvkManager.SetMappingEquipments(dataset, false);
			NeedInitialized = true;
		}

		#region support methods

		/// <summary>
		/// Инициализация локальных переменных
		/// </summary>
		private void Initialize()
		{
			// The flag is tested again inside the lock, so a thread that waited while another
			// thread loaded the caches does not load them a second time.
			lock (locker)
			{
				if (NeedInitialized)
				{
					ZVKDataSet dsDictionary;
					ZVKDataSet dsMapping;

					// Dictionary and mapping tables are read separately and merged into one
					// dataset; the mapping dataset is disposed even when Merge throws.
					dsDictionary = _zvkManager.GetDictionary();
					dsMapping = _zvkManager.GetMappingEquipments();

					try
					{
						dsDictionary.Merge(dsMapping);
					}
					finally
					{
						if (dsMapping != null)
							dsMapping.Dispose();
					}

					// ToDictionary throws on a duplicate id in any table; the flag then stays true
					// and the next call tries the whole load again.
					zvkCategory = dsDictionary.MODES_zvkCategory.Select(n => new ZVKCategory
																			{
																				id = n.id, 
																				ident = n.Ident,
																				description = n.Description
																			}
																			).ToDictionary(n => n.id);

					// Keyed by the mapping row's own id; Deleted and Local are always false in the
					// cache.
					zvkObjectsMap = dsDictionary.MODES_zvkObjectsMap.Select(n => new ZVKObjectMap
																					{
																						DeviceId = n.deviceId,
																						Id = n.id,
																						Ident = n.Ident,
																						IdInnerEquipment = n.idInnerEquipment,
																						ModelType = (ModelType)n.modelType,
																						Deleted = false,
																						Local = false
																					}
																				).ToDictionary(n => n.Id);

					// A stored null description becomes the placeholder text, so GetRepairType
					// never returns null for a known id.
					zvkRepairType = dsDictionary.MODES_zvkRepairType.Select(n => new ZVKRepairType
																					{
																						id = n.id,
																						ident = n.Ident,
																						description = n.IsDescriptionNull()
																							?
																								"Не определено"
																							: n.Description
																					}
																			).ToDictionary(n => n.id);

					zvkUserState = dsDictionary.MODES_zvkUserState.Select(n => new ZVKUserState
																					{
																						id = n.id,
																						ident = n.Ident,
																						description = n.Description
																					}
																			).ToDictionary(n => n.id);

					zvkWorkState = dsDictionary.MODES_zvkWorkState.Select(n => new ZVKWorkState
																					{
																						id = n.id,
																						ident = n.Ident,
																						description = n.Description
																					}
																			).ToDictionary(n => n.id);

					// Groups option rows by model type and object type. Adding to an inner
					// dictionary throws when the same request ident appears twice for the same
					// pair.
					var dsOpt = managerOptions.GetZVKRepairTypeMapping();
					var repairTypeMapping = new Dictionary<ZVKRepairTypeMapping, Dictionary<string, string>>();

					foreach (OptionsDataSet.MODES_zvkRepairTypeMappingRow row in dsOpt.MODES_zvkRepairTypeMapping.Rows)
					{
						ZVKRepairTypeMapping item = new ZVKRepairTypeMapping
						{
							IdObjectType = row.idObjectType,
							ModelType = (ModelType)row.modelType
						};

						if (!repairTypeMapping.ContainsKey(item))
							repairTypeMapping.Add(item, new Dictionary<string, string>());

						repairTypeMapping[item].Add(row.zvkIdent, row.modesIdent);
					}
					// The mapping is built in a local dictionary and assigned only once complete.
					zvkRepairTypeMapping = repairTypeMapping;

					// Cleared last, so an exception anywhere above leaves the flag true.
					NeedInitialized = false;
				}
			}
		}

		/// <summary>
		/// Получить шаблоны заявок 
		/// </summary>
		/// <param name="dtBegin">Начало интервала</param>
		/// <param name="dtEnd">Конец интервала</param>
		/// <returns></returns>
		private IList<ZVKHeader> GetZVKHeader(DateTime dtBegin, DateTime dtEnd, ModelType subsystem)
		{
			if(!NeedInitialized)
				Initialize();

			// Builds a header for each row in the range whose equipment can be resolved, with
			// lighter content than CreateZVKByRow.
			IList<ZVKHeader> res = new List<ZVKHeader>();

			Logger.LogWrite(ELevel.Info, ETaskType.BusinessLogic, "GetZVKHeader. Получение заявок из БД.");

			var dataset = _zvkManager.GetZVKByRange(dtBegin, dtEnd, subsystem);

			IList<int> lstEquip53500 = new List<int>();
			IList<int> lstEquip53101 = new List<int>();

			Logger.LogWrite(ELevel.Info, ETaskType.BusinessLogic, "GetZVKHeader. Обработка полученных данных.");

			foreach (ZVKDataSet.MODES_zvkBodyRow row in dataset.MODES_zvkBody.Rows)
			{
				Logger.LogWrite(ELevel.Info, ETaskType.BusinessLogic, string.Format("GetZVKHeader. Обрабатывается заявка с id={0}.", row.ID));

				ZVKHeader zvkHeader = new ZVKHeader();

				// Enterprise falls back to the placeholder text when null; the equipment part
				// comes from the cached mapping.
				zvkHeader.EquipmentZVK = string.Format("{0}\\{1}", row.IsEnterpriseNameNull() ? "Не определено" : row.EnterpriseName, GetZVKEquipmentName(row.idInnerEquipment, row.modelType, row.deviceId));
				
				try
				{
					// SpecifyKind only labels the stored value as Utc; the clock value is not
					// shifted. A failure is logged with the field name and value and then
					// rethrown; the same pattern repeats for each date below.
					zvkHeader.FactRepairDateBegin = row.IsFactRepairDateBeginNull() ? (DateTime?) null : row.FactRepairDateBegin;

					if (zvkHeader.FactRepairDateBegin != null)
						zvkHeader.FactRepairDateBegin = DateTime.SpecifyKind(zvkHeader.FactRepairDateBegin.Value, DateTimeKind.Utc);
				}
				catch (Exception ex)
				{
					Logger.LogWrite(ELevel.Error, ETaskType.BusinessLogic, string.Format("GetZVKHeader. Получение FactRepairDateBegin: {0}", ex.Message));
					Logger.LogWrite(ELevel.Error, ETaskType.BusinessLogic, string.Format("Значение: {0}", row.FactRepairDateBegin));
					throw ex;
				}

				try
				{
					zvkHeader.FactRepairDateEnd = row.IsFactRepairDateEndNull() ? (DateTime?)null : row.FactRepairDateEnd;

					if (zvkHeader.FactRepairDateEnd != null)
						zvkHeader.FactRepairDateEnd = DateTime.SpecifyKind(zvkHeader.FactRepairDateEnd.Value, DateTimeKind.Utc);
				}
				catch (Exception ex)
				{
					Logger.LogWrite(ELevel.Error, ETaskType.BusinessLogic, string.Format("GetZVKHeader. Получение FactRepairDateEnd: {0}", ex.Message));
					Logger.LogWrite(ELevel.Error, ETaskType.BusinessLogic, string.Format("Значение: {0}", row.FactRepairDateEnd));
					throw ex;
				}

				zvkHeader.Id = row.ID;
				zvkHeader.SelfNumber = row.SelfNumber;
				zvkHeader.AlienNumber = row.AlienNumber;
				zvkHeader.IdInnerEquipment = row.idInnerEquipment;

				// Headers carry the category ident only, while states get both the ident and the
				// description.
				zvkHeader.Category = zvkCategory.ContainsKey(row.zvkCategory) ? zvkCategory[row.zvkCategory].ident : "Не определено";
				
				zvkHeader.UserState = zvkUserState.ContainsKey(row.UserState) ? zvkUserState[row.UserState].ident : "Не определено";
				zvkHeader.UserStateDescription = zvkUserState.ContainsKey(row.UserState) ? zvkUserState[row.UserState].description : "Не определено";

				zvkHeader.WorkState = zvkWorkState.ContainsKey(row.WorkState) ? zvkWorkState[row.WorkState].ident : "Не определено";
				zvkHeader.WorkStateDescription = zvkWorkState.ContainsKey(row.WorkState) ? zvkWorkState[row.WorkState].description : "Не определено";

				zvkHeader.RepairType = zvkRepairType.ContainsKey(row.RepairType) ? zvkRepairType[row.RepairType].ident : "Не определено";

				zvkHeader.ModelTypeEquipment = (ModelType)row.modelType;

				// Power values are cast to int, which drops the fraction: 12.7 becomes 12 and -0.5
				// becomes 0.
				zvkHeader.Power = row.IsPowerNull() ? (int?)null : (int)row.Power;
				zvkHeader.PowerDown = row.IsPowerDownNull() ? (int?)null : (int)row.PowerDown;

				try
				{
					zvkHeader.NeedRepairDateBegin = row.IsNeedRepairDateBeginNull() ? (DateTime?)null : row.NeedRepairDateBegin;

					if (zvkHeader.NeedRepairDateBegin != null)
						zvkHeader.NeedRepairDateBegin = DateTime.SpecifyKind(zvkHeader.NeedRepairDateBegin.Value, DateTimeKind.Utc);
				}
				catch (Exception ex)
				{
					Logger.LogWrite(ELevel.Error, ETaskType.BusinessLogic, string.Format("GetZVKHeader. Получение NeedRepairDateBegin: {0}", ex.Message));
					Logger.LogWrite(ELevel.Error, ETaskType.BusinessLogic, string.Format("Значение: {0}", row.NeedRepairDateBegin));
					throw ex;
				}

				try
				{
					zvkHeader.NeedRepairDateEnd = row.IsNeedRepairDateEndNull() ? (DateTime?)null : row.NeedRepairDateEnd;

					if (zvkHeader.NeedRepairDateEnd != null)
						zvkHeader.NeedRepairDateEnd = DateTime.SpecifyKind(zvkHeader.NeedRepairDateEnd.Value, DateTimeKind.Utc);
				}
				catch (Exception ex)
				{
					Logger.LogWrite(ELevel.Error, ETaskType.BusinessLogic, string.Format("GetZVKHeader. Получение NeedRepairDateEnd: {0}", ex.Message));
					Logger.LogWrite(ELevel.Error, ETaskType.BusinessLogic, string.Format("Значение: {0}", row.NeedRepairDateEnd));
					throw ex;
				}

				try
				{
					zvkHeader.PermitRepairDateBegin = row.IsPermitRepairDateBeginNull() ? (DateTime?)null : row.PermitRepairDateBegin;

					if (zvkHeader.PermitRepairDateBegin != null)
						zvkHeader.PermitRepairDateBegin = DateTime.SpecifyKind(zvkHeader.PermitRepairDateBegin.Value, DateTimeKind.Utc);
				}
				catch (Exception ex)
				{
					Logger.LogWrite(ELevel.Error, ETaskType.BusinessLogic, string.Format("GetZVKHeader. Получение PermitRepairDateBegin: {0}", ex.Message));
					Logger.LogWrite(ELevel.Error, ETaskType.BusinessLogic, string.Format("Значение: {0}", row.PermitRepairDateBegin));
					throw ex;
				}

				try
				{
					zvkHeader.PermitRepairDateEnd = row.IsPermitRepairDateEndNull() ? (DateTime?)null : row.PermitRepairDateEnd;

					if (zvkHeader.PermitRepairDateEnd != null)
						zvkHeader.PermitRepairDateEnd = DateTime.SpecifyKind(zvkHeader.PermitRepairDateEnd.Value, DateTimeKind.Utc);
				}
				catch (Exception ex)
				{
					Logger.LogWrite(ELevel.Error, ETaskType.BusinessLogic, string.Format("GetZVKHeader. Получение PermitRepairDateEnd: {0}", ex.Message));
					Logger.LogWrite(ELevel.Error, ETaskType.BusinessLogic, string.Format("Значение: {0}", row.PermitRepairDateEnd));
					throw ex;
				}

				try
				{
					// A missing plan begin becomes MinValue and a missing plan end MaxValue, so an
					// absent bound acts as an open end rather than null.
					zvkHeader.PlanDateBegin = row.IsPlanDateBeginNull() ? DateTime.MinValue : row.PlanDateBegin;
					zvkHeader.PlanDateBegin = DateTime.SpecifyKind(zvkHeader.PlanDateBegin, DateTimeKind.Utc);
				}
				catch (Exception ex)
				{
					Logger.LogWrite(ELevel.Error, ETaskType.BusinessLogic, string.Format("GetZVKHeader. Получение PlanDateBegin: {0}", ex.Message));
					Logger.LogWrite(ELevel.Error, ETaskType.BusinessLogic, string.Format("Значение: {0}", row.PlanDateBegin));
					throw ex;
				}

				try
				{
					zvkHeader.PlanDateEnd = row.IsPlanDateEndNull() ? DateTime.MaxValue : row.PlanDateEnd;
					zvkHeader.PlanDateEnd = DateTime.SpecifyKind(zvkHeader.PlanDateEnd, DateTimeKind.Utc);
				}
				catch (Exception ex)
				{
					Logger.LogWrite(ELevel.Error, ETaskType.BusinessLogic, string.Format("GetZVKHeader. Получение PlanDateEnd: {0}", ex.Message));
					Logger.LogWrite(ELevel.Error, ETaskType.BusinessLogic, string.Format("Значение: {0}", row.PlanDateEnd));
					throw ex;
				}

				int? objectType = null;
				int? idInfrangeEquip = null;
				// Same equipment resolution as GetZVKByFilter, with the non-Live lookups at
				// DtFrom; unresolved rows are skipped with continue.
				switch (zvkHeader.ModelTypeEquipment)
				{
					case ModelType.Model53500:
						idInfrangeEquip = utilityEquipments53500.GetInfrangeObjByIdInnerEquip(zvkHeader.IdInnerEquipment, zvkHeader.DtFrom);
						if (!idInfrangeEquip.HasValue)
							continue;

						zvkHeader.EquipmentModes = string.Format("{0}\\{1}",
							utilityEquipments53500.GetEquipmentDescriptionByInner(idInfrangeEquip.Value, zvkHeader.DtFrom),
							utilityEquipments53500.GetEquipmentDescriptionByInner(zvkHeader.IdInnerEquipment, zvkHeader.DtFrom));

						objectType = utilityEquipments53500.GetEquipmentIdObjectTypeByInner(zvkHeader.IdInnerEquipment, zvkHeader.DtFrom);

						break;
					case ModelType.Model53101:
						idInfrangeEquip = utilityEquipments53101.GetInfrangeObjByIdInnerEquip(zvkHeader.IdInnerEquipment, zvkHeader.DtFrom);
						if (!idInfrangeEquip.HasValue)
							continue;

						zvkHeader.EquipmentModes = string.Format("{0}", utilityEquipments53101.GetEquipmentDescriptionByInner(idInfrangeEquip.Value, zvkHeader.DtFrom));

						objectType = utilityEquipments53101.GetEquipmentIdObjectTypeByInner(zvkHeader.IdInnerEquipment, zvkHeader.DtFrom);
						break;
					default:
						continue;
				}

				if (!objectType.HasValue)
					continue;

				// Replaces the header's repair type ident through the cached mapping, as in
				// GetZVK.
				ZVKRepairTypeMapping repairTypeMap = new ZVKRepairTypeMapping { ModelType = zvkHeader.ModelTypeEquipment, IdObjectType = objectType.Value };

				if (zvkRepairTypeMapping.ContainsKey(repairTypeMap))
				{
					if (zvkRepairTypeMapping[repairTypeMap].ContainsKey(zvkHeader.RepairType))
					{
						zvkHeader.RepairType = zvkRepairTypeMapping[repairTypeMap][zvkHeader.RepairType];
					}
				}
				res.Add(zvkHeader);
			}

			Logger.LogWrite(ELevel.Info, ETaskType.BusinessLogic, "GetZVKHeader. Обработка данных завершена.");

			return res;
		}

		/// <summary>
		/// Получить подробную заявку из строки DataRow
		/// </summary>
		/// <param name="row">Строка с данными заявки</param>
		/// <returns></returns>
		private ZVK CreateZVKByRow(ZVKDataSet.MODES_zvkBodyRow row)
		{
			// Copies one stored row into a ZVK, replacing cached numeric ids with ident and
			// description texts or the placeholder text when an id is not cached.
			ZVK zvk = new ZVK();

			zvk.AlienNumber = row.AlienNumber;
			zvk.Category = zvkCategory.ContainsKey(row.zvkCategory) ? zvkCategory[row.zvkCategory].ident : "Не определено";
			zvk.CategoryDescription = zvkCategory.ContainsKey(row.zvkCategory) ? zvkCategory[row.zvkCategory].description : "Не определено";
			// Null text columns become empty strings here, while RelayInstructions, RemainInWork
			// and SecureInstructions below stay null.
			zvk.CondConstruction = row.IsCondConstructionNull() ? "" : row.CondConstruction;
			zvk.ContentWork = row.IsContentWorksNull() ? "" : row.ContentWorks;
			zvk.CreateDate = row.CreateDate;
			zvk.DerivedFromWork = row.IsDerivedFromWorkNull() ? "" : row.DerivedFromWork;
			zvk.DeviceState = row.IsDeviceStateNull() ? "" : row.DeviceState;
			zvk.EnterpriseName = row.IsEnterpriseNameNull() ? "Не определено" : row.EnterpriseName;
			// Same "enterprise\ident" form as GetZvkEquipment, with the enterprise placeholder
			// applied first.
			zvk.EquipmentZVK = string.Format("{0}\\{1}", zvk.EnterpriseName, GetZVKEquipmentName(row.idInnerEquipment, row.modelType, row.deviceId));

			try
			{
				// Dates read from the row are labelled Utc without shifting; failures are logged
				// with the field name and value and rethrown.
				zvk.FactRepairDateBegin = row.IsFactRepairDateBeginNull() ? (DateTime?) null : row.FactRepairDateBegin;

				if (zvk.FactRepairDateBegin != null)
					zvk.FactRepairDateBegin = DateTime.SpecifyKind(zvk.FactRepairDateBegin.Value, DateTimeKind.Utc);
			}
			catch (Exception ex)
			{
				Logger.LogWrite(ELevel.Error, ETaskType.BusinessLogic, string.Format("GetZVKHeader. Получение FactRepairDateBegin: {0}", ex.Message));
				Logger.LogWrite(ELevel.Error, ETaskType.BusinessLogic, string.Format("Значение: {0}", row.FactRepairDateBegin));
				throw ex;
			}

			try
			{
				zvk.FactRepairDateEnd = row.IsFactRepairDateEndNull() ? (DateTime?)null : row.FactRepairDateEnd;

				if (zvk.FactRepairDateEnd != null)
					zvk.FactRepairDateEnd = DateTime.SpecifyKind(zvk.FactRepairDateEnd.Value, DateTimeKind.Utc);
			}
			catch (Exception ex)
			{
				Logger.LogWrite(ELevel.Error, ETaskType.BusinessLogic, string.Format("GetZVKHeader. Получение FactRepairDateEnd: {0}", ex.Message));
				Logger.LogWrite(ELevel.Error, ETaskType.BusinessLogic, string.Format("Значение: {0}", row.FactRepairDateEnd));
				throw ex;
			}

			zvk.GTPGValues = row.IsGTPGValuesNull() ? "" : row.GTPGValues;
			zvk.Id = row.ID;
			zvk.IdInnerEquipment = row.idInnerEquipment;
			zvk.ModelTypeEquipment = (ModelType)row.modelType;
			// These two need dates are assigned again in the try blocks below, where they also
			// receive Kind Utc.
			zvk.NeedRepairDateBegin = row.IsNeedRepairDateBeginNull() ? (DateTime?)null : row.NeedRepairDateBegin;
			zvk.NeedRepairDateEnd = row.IsNeedRepairDateEndNull() ? (DateTime?)null : row.NeedRepairDateEnd;
			zvk.OperationalInstructions = row.IsOperationalInstructionsNull() ? "" : row.OperationalInstructions;

			try
			{
				zvk.NeedRepairDateBegin = row.IsNeedRepairDateBeginNull() ? (DateTime?)null : row.NeedRepairDateBegin;

				if (zvk.NeedRepairDateBegin != null)
					zvk.NeedRepairDateBegin = DateTime.SpecifyKind(zvk.NeedRepairDateBegin.Value, DateTimeKind.Utc);
			}
			catch (Exception ex)
			{
				Logger.LogWrite(ELevel.Error, ETaskType.BusinessLogic, string.Format("GetZVKHeader. Получение NeedRepairDateBegin: {0}", ex.Message));
				Logger.LogWrite(ELevel.Error, ETaskType.BusinessLogic, string.Format("Значение: {0}", row.NeedRepairDateBegin));
				throw ex;
			}

			try
			{
				zvk.NeedRepairDateEnd = row.IsNeedRepairDateEndNull() ? (DateTime?)null : row.NeedRepairDateEnd;

				if (zvk.NeedRepairDateEnd != null)
					zvk.NeedRepairDateEnd = DateTime.SpecifyKind(zvk.NeedRepairDateEnd.Value, DateTimeKind.Utc);
			}
			catch (Exception ex)
			{
				Logger.LogWrite(ELevel.Error, ETaskType.BusinessLogic, string.Format("GetZVKHeader. Получение NeedRepairDateEnd: {0}", ex.Message));
				Logger.LogWrite(ELevel.Error, ETaskType.BusinessLogic, string.Format("Значение: {0}", row.NeedRepairDateEnd));
				throw ex;
			}

			// Cast to int drops the fraction, as in GetZVKHeader.
			zvk.Power = row.IsPowerNull() ? (int?)null : (int)row.Power;
			zvk.PowerDown = row.IsPowerDownNull() ? (int?)null : (int)row.PowerDown;

			try
			{
				zvk.PermitRepairDateBegin = row.IsPermitRepairDateBeginNull() ? (DateTime?)null : row.PermitRepairDateBegin;

				if (zvk.PermitRepairDateBegin != null)
					zvk.PermitRepairDateBegin = DateTime.SpecifyKind(zvk.PermitRepairDateBegin.Value, DateTimeKind.Utc);
			}
			catch (Exception ex)
			{
				Logger.LogWrite(ELevel.Error, ETaskType.BusinessLogic, string.Format("GetZVKHeader. Получение PermitRepairDateBegin: {0}", ex.Message));
				Logger.LogWrite(ELevel.Error, ETaskType.BusinessLogic, string.Format("Значение: {0}", row.PermitRepairDateBegin));
				throw ex;
			}

			try
			{
				zvk.PermitRepairDateEnd = row.IsPermitRepairDateEndNull() ? (DateTime?)null : row.PermitRepairDateEnd;

				if (zvk.PermitRepairDateEnd != null)
					zvk.PermitRepairDateEnd = DateTime.SpecifyKind(zvk.PermitRepairDateEnd.Value, DateTimeKind.Utc);
			}
			catch (Exception ex)
			{
				Logger.LogWrite(ELevel.Error, ETaskType.BusinessLogic, string.Format("GetZVKHeader. Получение PermitRepairDateEnd: {0}", ex.Message));
				Logger.LogWrite(ELevel.Error, ETaskType.BusinessLogic, string.Format("Значение: {0}", row.PermitRepairDateEnd));
				throw ex;
			}

			try
			{
				// Missing plan begin and end become MinValue and MaxValue, both labelled Utc.
				zvk.PlanDateBegin = row.IsPlanDateBeginNull() ? DateTime.MinValue : row.PlanDateBegin;
				zvk.PlanDateBegin = DateTime.SpecifyKind(zvk.PlanDateBegin, DateTimeKind.Utc);
			}
			catch (Exception ex)
			{
				Logger.LogWrite(ELevel.Error, ETaskType.BusinessLogic, string.Format("GetZVKHeader. Получение PlanDateBegin: {0}", ex.Message));
				Logger.LogWrite(ELevel.Error, ETaskType.BusinessLogic, string.Format("Значение: {0}", row.PlanDateBegin));
				throw ex;
			}

			try
			{
				zvk.PlanDateEnd = row.IsPlanDateEndNull() ? DateTime.MaxValue : row.PlanDateEnd;
				zvk.PlanDateEnd = DateTime.SpecifyKind(zvk.PlanDateEnd, DateTimeKind.Utc);
			}
			catch (Exception ex)
			{
				Logger.LogWrite(ELevel.Error, ETaskType.BusinessLogic, string.Format("GetZVKHeader. Получение PlanDateEnd: {0}", ex.Message));
				Logger.LogWrite(ELevel.Error, ETaskType.BusinessLogic, string.Format("Значение: {0}", row.PlanDateEnd));
				throw ex;
			}

			zvk.RelayInstructions = row.IsRelayInstructionsNull() ? null : row.RelayInstructions;
			zvk.RemainInWork = row.IsRemainInWorkNull() ? null : row.RemainInWork;

			// Stores the cached ident; GetZVK, GetZVKByFilter and GetZVKHeader may then replace it
			// through the repair type mapping.
			zvk.RepairType = zvkRepairType.ContainsKey(row.RepairType) ? zvkRepairType[row.RepairType].ident : "Не определено";
			zvk.RepairTypeDescription = zvkRepairType.ContainsKey(row.RepairType) ? zvkRepairType[row.RepairType].description : "Не определено";

			zvk.SecureInstructions = row.IsSecureInstructionsNull() ? null : row.SecureInstructions;
			zvk.SelfNumber = row.SelfNumber;

			zvk.UserState = zvkUserState.ContainsKey(row.UserState) ? zvkUserState[row.UserState].ident : "Не определено";
			zvk.UserStateDescription = zvkUserState.ContainsKey(row.UserState) ? zvkUserState[row.UserState].description : "Не определено";

			zvk.WorkState = zvkWorkState.ContainsKey(row.WorkState) ? zvkWorkState[row.WorkState].ident : "Не определено";
			zvk.WorkStateDescription = zvkWorkState.ContainsKey(row.WorkState) ? zvkWorkState[row.WorkState].description : "Не определено";
			zvk.WriteDate = row.writeDate;

			return zvk;
		}

		private string GetZVKEquipmentName(int inner, int modelType, int deviceId)
		{
			// Returns the Ident of the first cached entry that matches inner id, model type and
			// device id; with no match the placeholder text is returned. Example: a request with
			// device id 5 whose map entry has device id 6 gets the placeholder.
			foreach (var t in zvkObjectsMap.Where(t => (t.Value.IdInnerEquipment == inner) && ((int)t.Value.ModelType == modelType) && (t.Value.DeviceId == deviceId))) 
			{
				return t.Value.Ident;
			}
			return "Не определено";
		}

		private bool Equal(ZVKDataSet ds, ZVKObjectMap item)
		{
			// True when any stored row matches on model type, inner id and device id; other
			// fields, including Ident, are not compared.
			foreach (ZVKDataSet.MODES_zvkObjectsMapRow row in ds.MODES_zvkObjectsMap.Rows)
			{
				if ((row.modelType == (int)item.ModelType) && (row.idInnerEquipment == item.IdInnerEquipment) && (row.deviceId == item.DeviceId))
				{
					return true;
				}
			}

			return false;
		}

		private ZVKDataSet.MODES_zvkObjectsMapRow FindObjectsMapRow(ZVKDataSet ds, ZVKObjectMap item)
		{
			// Same matching as Equal but returns the first matching row, or null when none
			// matches.
			foreach (ZVKDataSet.MODES_zvkObjectsMapRow row in ds.MODES_zvkObjectsMap.Rows)
			{
				if ((row.modelType == (int)item.ModelType) && (row.idInnerEquipment == item.IdInnerEquipment) && (row.deviceId == item.DeviceId))
				{
					return row;
				}
			}

			return null;
		}

		private int GetTimeShift(string name)
		{
			// SingleOrDefault throws when two option rows share the name. A missing row, a null
			// value or a value that does not parse as an integer gives 1; for example "3" gives 3
			// and "abc" gives 1.
			var options = managerOptions.GetSysOptions();
			var row = options.MODES_Options.SingleOrDefault(n => n.name == name);
			string value = null;

			if (row != null)
			{
				if (!row.IsvalueNull())
					value = row.value;
			}

			int intValue;
			if (!int.TryParse(value, out intValue))
				intValue = 1;

			return intValue;
		}
		#endregion
	}
}
