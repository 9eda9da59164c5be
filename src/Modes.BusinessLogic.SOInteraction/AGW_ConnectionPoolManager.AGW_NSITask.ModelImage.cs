/*
 * Applies an equipment reference-data XML document to an in-memory model image of dataset rows,
 * and defines the record wrappers that this model image holds. ChangesEquipmet walks the root
 * element's children twice. The first pass creates or updates object rows, registers them in
 * ModelImage and in the Objects map by full key, and, for station types, ensures a gate membership
 * record. The second pass attaches constant parameter values to those objects, so it depends on
 * the first pass having filled Objects. Every wrapper derives from Recycled, which carries a
 * DataRow and a state; ModelImage maps each CommonKey to a list of incarnations, and TimeOrdered
 * incarnations are told apart by dtLive1.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Modes.DataAccess;
using System.Xml;
using Modes;
using Modes.DataAccess.DataSets;

namespace Modes.BusinessLogic.SOInteraction
{
    public static partial class AGW_ConnectionPoolManager
    {
        public partial class AGW_NSITask : AGW_ConnectionPoolManager.AGW_TaskItem
        {
            /// <summary>
            /// для изменений из XML
            /// </summary>
            /// <param name="xml"></param>
            /// <param name="idArea"></param>
            /// <param name="idGate"></param>
            /// <param name="dtTarget"></param>
            /// <param name="paramTypes"></param>
            private void ChangesEquipmet(XmlDocument xml, int idArea, int idGate, DateTime dtTarget, Dictionary<string, List<Recycled>> paramTypes)
            {
                // Each child of the root element stands for one object. Its tag name selects the
                // equipment type in paramTypes, and only the first entry of that list is used,
                // cast to ObjectType.
                foreach (XmlElement CType in xml.ChildNodes[0])
                {
                    List<AGW_ConnectionPoolManager.AGW_NSITask.Recycled> ObjTypeT = null;
                    // An unknown tag, a null list or an empty list each abort the import with an
                    // exception, so no element after it is processed.
                    if (!paramTypes.TryGetValue(CType.Name,out ObjTypeT)||ObjTypeT==null||ObjTypeT.Count==0)
                        throw new Exception("Не найден тип оборудования: " + CType.Name);

                    // The name attribute becomes the row description, while id becomes the row
                    // name and part of every lookup key. A missing attribute makes Attributes
                    // return null, and reading Value then throws NullReferenceException.
                    string name = CType.Attributes["name"].Value;
                    string COTName = CType.Attributes["id"].Value;
                    // XML times are taken as given in the object's area and converted toward area
                    // 0 through TimeConv; for idArea 0 they pass through unchanged.
                    DateTime dt1 = TimeConv(XmlConvert.ToDateTime(CType.Attributes["dtlive1"].Value, XmlDateTimeSerializationMode.Unspecified), idArea, 0);
                    
                    // Without dtlive2 the object stays open-ended and is written as DBNull into
                    // the row.
                    object dt2 = DBNull.Value;
                    if (CType.HasAttribute("dtlive2")) dt2 = TimeConv(XmlConvert.ToDateTime(CType.Attributes["dtlive2"].Value, XmlDateTimeSerializationMode.Unspecified), idArea, 0);

                    object order = DBNull.Value;
                    if (CType.HasAttribute("order")) order=XmlConvert.ToInt32(CType.Attributes["order"].Value);

                    AGW_ConnectionPoolManager.AGW_NSITask.Recycled Ro;

                    // The lookup key holds the type id and the object name but no time, so all
                    // time versions of one object share one incarnation list.
                    string ROkey = Objects_.GetKey(null, ((ObjectType)ObjTypeT[0]).Id, COTName); 

                    // An existing incarnation is reused only when its dtLive1 equals dt1 exactly;
                    // a different start time produces a new row beside the old ones.
                    if (!Recycled.TryGetIncarnation(this.ModelImage, ROkey, dt1, out Ro))
                    {
                        EquipmentsDataSet.MODES_ObjectsRow OR=EQDS.MODES_Objects.NewMODES_ObjectsRow();
                        OR.inner=-1;
                        OR.idObjectType=((ObjectType)ObjTypeT[0]).Id;
                        OR.idArea=idArea;
                        OR.name=COTName;
                        OR.dtLive1=dt1;
                        OR["dtLive2"]=dt2;
                        OR.description=name;
                        OR["order"] = order;
                        EQDS.MODES_Objects.AddMODES_ObjectsRow(OR);
                        // dtBase is null, so the new incarnation keeps its own dtLive2. clearOld
                        // inside AddIncarnation then marks existent incarnations starting at or
                        // after dt1 as deleted.
                        Recycled.AddIncarnation(this.ModelImage, (TimeOrdered)(Ro = new Objects_(OR, TOState.derived){idArea=idArea}), null);
                    }
                    else
                    {
                        // Marking the reused incarnation derived before calling clearOld makes it
                        // the one that is kept, while existent incarnations of the same key
                        // starting at or after dt1 become deleted.
                        Ro.state = TOState.derived;
                        Recycled.clearOld(this.ModelImage, (TimeOrdered)Ro);
                        EquipmentsDataSet.MODES_ObjectsRow OR = Ro.Dr as EquipmentsDataSet.MODES_ObjectsRow;
                        OR["dtLive2"] = dt2;
                        OR.description = name;
                        OR["order"] = order;

                        // When the stored area differs, an object of type id 0 loses its area
                        // entirely (null in both the wrapper and the row); any other type only
                        // gets the new area written to its row.
                        if (((Objects_)Ro).idArea != null && ((Objects_)Ro).idArea.Value != idArea)
                        {
                            if (((ObjectType)ObjTypeT[0]).Id == 0)
                            {
                                ((Objects_)Ro).idArea = null;
                                OR.SetidAreaNull();
                            }
                            else
                                OR.idArea = idArea;
                        }
                    }

                    // Every existing constant value is first flagged for removal. The second pass
                    // clears the flag on each value the XML still carries, so the values left
                    // flagged are those absent from this document.
                    foreach (ConstV cv in ((Objects_)Ro).CV) cv.Remove = true;
                    // The full key adds dt1, so Objects holds one entry per time version; if the
                    // key is already present, the entry already there is kept.
                    string ROFullkey = Objects_.FullKey(null, ((ObjectType)ObjTypeT[0]).Id, COTName, dt1);
                    if (!Objects.ContainsKey(ROFullkey))
                        Objects.Add(ROFullkey, (Objects_)Ro);

                    ((Objects_)Ro).isStation = !(ObjTypeT[0].Dr["infrangible"] is DBNull);
                    // The type counts as a station when its infrangible column is not DBNull. The
                    // higher key is set only when both h_id and h_type are present; otherwise it
                    // is reset to null.
                    if (CType.HasAttribute("h_id") & CType.HasAttribute("h_type"))
                        ((Objects_)Ro).ModesHigherKey = Objects_.GetModesKey(CType.Attributes["h_id"].Value, Convert.ToInt32(CType.Attributes["h_type"].Value));
                    else
                        ((Objects_)Ro).ModesHigherKey = null;

                    // A station also needs a gate membership record, keyed by object name alone
                    // rather than by type or time.
                    if (((Objects_)Ro).isStation)
                    {
                        string sonGatesKey = StationOnGates_.GetKey(null, COTName);
                        List<Recycled> StationOnGatesT;
                        // If no record exists, a new member row is created for idGate and
                        // registered as derived with Delete false. If one exists, its first
                        // incarnation is re-pointed to idGate through NewGate and unmarked for
                        // deletion.
                        if (!this.ModelImage.TryGetValue(sonGatesKey, out StationOnGatesT))
                        {
                            GateWayDataSet.MODES_GateInfrMemberRow SonG = this.GateInfrMemberActual.MODES_GateInfrMember.NewMODES_GateInfrMemberRow();
                            SonG.name = COTName;
                            SonG.gate = idGate;
                            this.GateInfrMemberActual.MODES_GateInfrMember.AddMODES_GateInfrMemberRow(SonG);
                            Recycled.AddIncarnation(this.ModelImage, new StationOnGates_(SonG, TOState.derived) { Delete=false });
                        }
                        else
                        {
                            StationOnGatesT[0].state = TOState.derived;
                            ((StationOnGates_)StationOnGatesT[0]).NewGate = idGate;
                            ((StationOnGates_)StationOnGatesT[0]).Delete = false;
                        }

                    }

                }
                // The second pass runs only after every object in the document has been
                // registered. It repeats the type check, so the same exception can arise here.
                foreach (XmlElement CType in xml.ChildNodes[0])
                {
                    List<AGW_ConnectionPoolManager.AGW_NSITask.Recycled> ObjTypeT = null;
                    if (!paramTypes.TryGetValue(CType.Name, out ObjTypeT) || ObjTypeT == null || ObjTypeT.Count == 0)
                        throw new Exception("Не найден тип оборудования: " + CType.Name);

                    string COTName = CType.Attributes["id"].Value;

                    foreach (XmlElement CParamName in CType.ChildNodes)
                    {
                        // Each child of an object element is one parameter value with its own
                        // start time, converted the same way as the object's.
                        DateTime dt1 = TimeConv(XmlConvert.ToDateTime(CParamName.Attributes["dtlive1"].Value, XmlDateTimeSerializationMode.Unspecified), idArea, 0);

                        // The object is found by its parent element's dtlive1, not the
                        // parameter's, so a value attaches to the object version named by its
                        // parent.
                        string ROFullkey = Objects_.FullKey(null, ((ObjectType)ObjTypeT[0]).Id, COTName, TimeConv(XmlConvert.ToDateTime(CType.Attributes["dtlive1"].Value, XmlDateTimeSerializationMode.Unspecified), idArea, 0));

                        Objects_ RO;

                        // A parameter whose object is not in Objects is skipped without error.
                        if (this.Objects.TryGetValue(ROFullkey, out RO))
                        {
                            string ParamValue = CParamName.Attributes["value"].Value;
                            string CParamName_TagName = CParamName.Name;

                            int idParamOnOTP;
                            // OTPC_idParam is keyed by tag and type id; for example, tag P with
                            // type 5 gives "P_5". An undescribed parameter aborts with an
                            // exception naming the type's xmlTag.
                            if (!OTPC_idParam.TryGetValue(AGW_ConnectionPoolManager.AGW_NSITask.ObjTypeParam.GetOTPKey(CParamName_TagName, ((ObjectType)ObjTypeT[0]).Id), out idParamOnOTP))
                                throw new Exception(string.Format("Для объекта типа '{0}' получен неописанный параметр '{1}'", ObjTypeT[0].Dr["xmlTag"] as string, CParamName_TagName));


                            ConstV CV=null;

                            // The stored number packs a parameter id and a flag digit: dividing by
                            // 10 gives paramId and the remainder gives the flag, so 4571 means
                            // paramId 457 with flag 1. An existing value matches only on the same
                            // paramId and the exact same start time.
                            foreach (ConstV cv in RO.CV)
                                if (cv.paramId == idParamOnOTP / 10 && cv.dtLive1 == dt1)
                                {
                                    CV = cv;
                                    break;
                                }
                            
                            // With no match, a new ConstVal row is added for this object and time,
                            // then wrapped and appended to the CV list.
                            if (CV == null)
                            {
                                EquipmentsDataSet.MODES_ConstValRow cvr = EQDS.MODES_ConstVal.NewMODES_ConstValRow();
                                cvr.idParam = idParamOnOTP / 10;
                                cvr.idObject = RO.Id;
                                cvr.value = ParamValue;
                                cvr.dt = dt1;
                                EQDS.MODES_ConstVal.AddMODES_ConstValRow(cvr);
                                RO.CV.Add(CV = new ConstV(cvr));
                                // Only a flag digit of 1 copies the text into Value; otherwise
                                // Value stays null and the text is held only in the row.
                                if ((idParamOnOTP % 10).Equals(1))
                                    CV.Value = ParamValue;
                            }
                            else
                            {
                                // On a match the row value is overwritten, while Value is
                                // refreshed only for flag 1 and otherwise keeps its previous
                                // content.
                                EquipmentsDataSet.MODES_ConstValRow cvr = (EquipmentsDataSet.MODES_ConstValRow)CV.Dr;
                                cvr.value = ParamValue;
                                if ((idParamOnOTP % 10).Equals(1))
                                    CV.Value = ParamValue;
                            }
                            // Clearing Remove marks this value as kept, undoing the blanket flag
                            // set in the first pass.
                            CV.Remove = false;
                        }
                    }

                }

            }
            /// <summary>
            /// Сконвертировать время
            /// </summary>
            /// <param name="dt"></param>
            /// <param name="InArea"></param>
            /// <param name="OutArea"></param>
            /// <returns></returns>
            private static DateTime TimeConv(DateTime dt, int InArea, int OutArea = 0)
            {
                // Equal areas return the input unchanged. Otherwise only InArea decides the
                // direction: area 0 goes through SystemHq1ToSystemHq2, and any other area goes
                // through SystemHq2ToSystemHq1 whatever OutArea is. For example, InArea 2 with
                // OutArea 0 uses SystemHq2ToSystemHq1.
                if (InArea == OutArea)
                    return dt;
                else if (InArea == 0)
                    return TimeConverter.SystemHq1ToSystemHq2(dt);
                else
                    return TimeConverter.SystemHq2ToSystemHq1(dt);
            }
            internal override List<Modes.NetAccess.MEvent> GetExternalError(string ErrorText)
            {
                // Wraps the error text in a single NSI gateway event with the unknown-request id,
                // an empty subsystem and DateTime.MinValue as the version.
                List<Modes.NetAccess.MEvent> RezList = new List<Modes.NetAccess.MEvent>();
                RezList.Add(new Modes.NetAccess.MEventNSIInfoGW(Modes.NetAccess.EEventID.UnknownGWNSIRequestEventID) { SubSystem = "", Version = DateTime.MinValue, Message = ErrorText });
                return RezList;
            }
            public override string ToString()
            {
                // GetData chooses between the text for fetching reference data and the text for
                // fetching its versions; both include LogPrefix and the current WaitTime.
                if (GetData)
                    return string.Format("{0}Получение НСИ, ожидание {1}", LogPrefix,WaitTime());
                else
                    return string.Format("{0}Получение версий НСИ, ожидание {1}",LogPrefix, WaitTime());
            }
            /// <summary>
            /// Base of every model-image entry: Dr is the dataset row it wraps, state is its
            /// TOState, and CommonKey groups entries into ModelImage lists.
            /// </summary>
            public abstract class Recycled
            {
                public TOState state;
                public DataRow Dr;
                public abstract string CommonKey { get; }
                /// <summary>
                /// By default, clearing deletes the row and reports true; ObjTypeParam overrides
                /// this so it can close its row instead.
                /// </summary>
                internal virtual bool Clear(DateTime dtTarget)
                {
                    Dr.Delete();
                    return true;
                }
                /// <summary>
                /// Appends the item to the list for its CommonKey, creating the list on first use,
                /// with no time checks and no clearOld call.
                /// </summary>
                public static void AddIncarnation(Dictionary<string, List<Recycled>> ModelImage, Recycled item)
                {
                    List<Recycled> incarnations = null;
                    if (!ModelImage.TryGetValue(item.CommonKey, out incarnations))
                        ModelImage.Add(item.CommonKey, incarnations = new List<Recycled>());
                    incarnations.Add(item);
                }
                /// <summary>
                /// With dtBase, the item is trimmed to end no later than dtBase: an item starting
                /// at or after dtBase is marked deleted, and an item alive past it gets dtLive2 =
                /// dtBase. For example, dtLive1 day 1 with an open dtLive2 and dtBase day 5 gives
                /// dtLive2 day 5, while dtLive1 day 6 is marked deleted. clearOld then runs with
                /// the possibly changed state.
                /// </summary>
                public static void AddIncarnation(Dictionary<string, List<Recycled>> modelImage, TimeOrdered item, DateTime? dtBase)
                {
                    List<Recycled> incarnations = null;
                    if (!modelImage.TryGetValue(item.CommonKey, out incarnations))
                        modelImage.Add(item.CommonKey, incarnations = new List<Recycled>());
                    incarnations.Add(item);
                    if (dtBase.HasValue)
                    {
                        if (item.dtLive1 >= dtBase.Value)
                            item.state = TOState.deleted;
                        else if (!item.dtLive2.HasValue || item.dtLive2.Value > dtBase.Value)
                            item.dtLive2 = dtBase.Value;
                    }
                    clearOld(modelImage, item);
                }
                /// <summary>
                /// Creates an empty list when the key is unknown. Only a derived item has any
                /// effect: every existent incarnation starting at or after its dtLive1 becomes
                /// deleted, and earlier ones are untouched. Each list entry is cast to TimeOrdered,
                /// so such a key must hold only TimeOrdered entries.
                /// </summary>
                public static void clearOld(Dictionary<string, List<Recycled>> modelImage, TimeOrdered item)
                {
                    List<Recycled> incarnations = null;
                    if (!modelImage.TryGetValue(item.CommonKey, out incarnations))
                        modelImage.Add(item.CommonKey, incarnations = new List<Recycled>());
                    if (item.state == TOState.derived)
                    {
                        for (int i = 0; i < incarnations.Count; i++)
                        {
                            TimeOrdered other = (TimeOrdered)incarnations[i];
                            if (other.dtLive1 >= item.dtLive1 && other.state == TOState.existent)
                                other.state = TOState.deleted;
                        }
                    }
                }
                /// <summary>
                /// Returns the first incarnation whose dtLive1 equals the given time exactly. For
                /// an unknown key, a null list or no equal time, it returns false with a null
                /// result.
                /// </summary>
                public static bool TryGetIncarnation(Dictionary<string, List<Recycled>> modelImage, string key, DateTime dtLive1, out Recycled rez)
                {
                    List<Recycled> incarnations = null;
                    if (modelImage.TryGetValue(key, out incarnations) && incarnations != null)
                    {
                        for (int i = 0; i < incarnations.Count; i++)
                            if (((TimeOrdered)incarnations[i]).dtLive1 == dtLive1)
                            {
                                rez = incarnations[i];
                                return true;
                            }
                    }
                    rez = null;
                    return false;
                }
            }
            /// <summary>
            /// Adds a validity interval read from the wrapped row's dtLive1 and dtLive2 columns; a
            /// DBNull dtLive2 means open-ended and reads as null.
            /// </summary>
            public abstract class TimeOrdered : Recycled
            {
                public abstract string ErrorDescription();
                public virtual DateTime dtLive1 { get { return (DateTime)Dr["dtLive1"]; } }
                public virtual DateTime? dtLive2
                {
                    get
                    {
                        object value = Dr["dtLive2"];
                        return value is DBNull ? (DateTime?)null : (DateTime)value;
                    }
                    // The setter writes straight into the row, so changing dtLive2 changes the row
                    // itself.
                    set { Dr["dtLive2"] = value; }
                }
            }
            private class ValueType : Recycled
            {
                /// <summary>
                /// Each wrapper's GetKey builds a prefixed string from a row, or from the given ids
                /// when the row is null, so a lookup key can be built without a row; for example,
                /// id 7 gives "V_7". CommonKey calls GetKey with the wrapper's own row.
                /// </summary>
                public static string GetKey(MetadataDataSet.MODES_ValueTypesRow vr, int id=-1) { return vr == null ? string.Format("V_{0}", id) : string.Format("V_{0}", vr.id); }
                public override string CommonKey { get {return GetKey(Dr as MetadataDataSet.MODES_ValueTypesRow); } }
                public ValueType(MetadataDataSet.MODES_ValueTypesRow vr, TOState state) { Dr = vr; this.state = state; }
            }
            private class Enum : TimeOrdered
            {
                public static string GetKey(MetadataDataSet.MODES_EnumValuesRow er, int id=-1, int idValueType=-1) 
                { 
                    // The key includes both the element id and its value type; for example, id 3
                    // of type 7 gives "E_3_7".
                    return er == null ? string.Format("E_{0}_{1}", id,idValueType) : string.Format("E_{0}_{1}", er.id,er.idValueType); 
                }
                public override string CommonKey { get { return GetKey(Dr as MetadataDataSet.MODES_EnumValuesRow); } }
                public override string ErrorDescription()
                {
                    return string.Format("Элемент перечисления {0} типа {1}", Dr["id"], Dr["idValueType"]);
                }
                public Enum(MetadataDataSet.MODES_EnumValuesRow er, TOState state) { Dr = er; this.state = state; }
            }
            private class ObjectType : Recycled
            {
                /// <summary>
                /// Id is copied from the row at construction, unlike Objects_.Id, which reads the
                /// row on each call.
                /// </summary>
                public int Id { get; private set; }
                public static string GetKey(MetadataDataSet.MODES_ObjectTypesRow OT, int id = -1) { return OT == null ? string.Format("OT_{0}", id) : string.Format("OT_{0}", OT.id); }
                public override string CommonKey { get { return GetKey(Dr as MetadataDataSet.MODES_ObjectTypesRow); } }
                public ObjectType(MetadataDataSet.MODES_ObjectTypesRow or, TOState state)
                {
                    this.state = state;
                    Dr = or;
                    Id = or.id;
                }
            }
            private class Param_ : Recycled
            {
                public static string GetKey(MetadataDataSet.MODES_ParamsRow pr, int id = -1) { return pr == null ? string.Format("Pr_{0}", id) : string.Format("Pr_{0}", pr.id); }
                public override string CommonKey { get { return GetKey(Dr as MetadataDataSet.MODES_ParamsRow); } }
                public Param_(MetadataDataSet.MODES_ParamsRow pr, TOState state) { Dr = pr; this.state = state; }
            }
            private class ObjTypeParam : TimeOrdered
            {
                /// <summary>
                /// Areas holds at most one area row for each of indexes 0 and 1, and Tascs holds
                /// one task row for each index 0 to 2; the constructor fills both from child rows.
                /// An idArea or idTask outside these ranges throws IndexOutOfRangeException there.
                /// AreaRemoveFlag marks which area rows Clear may remove.
                /// </summary>
                public bool[] AreaRemoveFlag = new bool[2];
                public MetadataDataSet.MODES_ObjectTypesParams_AreaRow[] Areas = new MetadataDataSet.MODES_ObjectTypesParams_AreaRow[2];
                public MetadataDataSet.MODES_ObjectTypesParams_TaskRow[] Tascs = new MetadataDataSet.MODES_ObjectTypesParams_TaskRow[3];
                public override string ErrorDescription()
                {
                    return string.Format("{0} параметр ({1}) для типа объектов {2} ",
                        ((MetadataDataSet.MODES_ObjectTypes_ParamsRow)Dr)._const ? "Постоянный":"Переменный",
                        ((MetadataDataSet.MODES_ObjectTypes_ParamsRow)Dr).idParam,
                        ((MetadataDataSet.MODES_ObjectTypes_ParamsRow)Dr).idObjectType);
                }
                /// <summary>
                /// Joins the tag and object type id for OTPC_idParam lookups. This is separate from
                /// CommonKey, which combines type, param and const flag, for example
                /// "OTP_5_12_True".
                /// </summary>
                public static string GetOTPKey(string CParamTag, int IdObjectType)
                {
                    return string.Format("{0}_{1}", CParamTag, IdObjectType);
                }
                public override string CommonKey { get { return GetKey(Dr as MetadataDataSet.MODES_ObjectTypes_ParamsRow); } }
                public static string GetKey(MetadataDataSet.MODES_ObjectTypes_ParamsRow otpr, int idObjectType = -1, int idParam = -1, bool _const = false) 
                { return otpr == null ? string.Format("OTP_{0}_{1}_{2}", idObjectType, idParam, _const) : string.Format("OTP_{0}_{1}_{2}", otpr.idObjectType, otpr.idParam, otpr._const); }
                public ObjTypeParam(MetadataDataSet.MODES_ObjectTypes_ParamsRow otp, TOState state)
                {
                    this.state = state;
                    Dr = otp;
                    foreach (MetadataDataSet.MODES_ObjectTypesParams_AreaRow ar2 in otp.GetMODES_ObjectTypesParams_AreaRows())
                        Areas[ar2.idArea] = ar2;
                    foreach (MetadataDataSet.MODES_ObjectTypesParams_TaskRow tr2 in otp.GetMODES_ObjectTypesParams_TaskRows())
                        Tascs[tr2.idTask] = tr2;
                }
                /// <summary>
                /// Returns false only when it closed a live row. It returns true otherwise,
                /// including when a live row with an unflagged area is left as it was.
                /// </summary>
                internal override bool Clear(DateTime dtTarget)
                {
                    if ((DateTime)Dr["dtLive1"] < dtTarget && (Dr["dtLive2"] is DBNull || ((DateTime)Dr["dtLive2"]) > dtTarget))
                    {
                        // A row alive at dtTarget is closed, not deleted, only when each area row
                        // present is flagged. For example, with only area 1 present and
                        // AreaRemoveFlag[1] true, the row is closed; with area 0 present and
                        // unflagged, it stays live.
                        if ((Areas[0] == null || AreaRemoveFlag[0]) && (Areas[1] == null || AreaRemoveFlag[1]))//разрешаем удалять в одной из зон.
                        {
                            Dr["dtLive2"] = dtTarget;
                            return false;//данный объект уже есть. Закрываем его.
                        }
                    }
                    else
                        for (int i = 0; i != AreaRemoveFlag.Length; i++)
                            if ((dtTarget == DateTime.MinValue || AreaRemoveFlag[i]) && Areas[i] != null)
                            {
                                // For a row not alive at dtTarget, flagged area rows are deleted,
                                // or all area rows when dtTarget is DateTime.MinValue.
                                Areas[i].Delete();
                                Areas[i] = null;
                            }

                    //потеря жизненных сил
                    if (Areas[0] == null && Areas[1] == null)
                    {
                        // This deletion can happen only after the not-alive branch. Once neither
                        // area row remains, the task rows and the row itself are deleted as well.
                        if (Tascs[0] != null)
                            Tascs[0].Delete();
                        if (Tascs[1] != null)
                            Tascs[1].Delete();
                        if (Tascs[2] != null)
                            Tascs[2].Delete();
                        Dr.Delete();
                    }
                    return true;
                }
            }
            private class PlanFct : Recycled
            {
                public static string GetKey(PlanDataSet.MODES_PlanFactorsRow pfr, int id = -1) { return pfr == null ? string.Format("Pf_{0}", id) : string.Format("Pf_{0}", pfr.id); }
                public override string CommonKey { get { return GetKey(Dr as PlanDataSet.MODES_PlanFactorsRow); } }
                public PlanFct(PlanDataSet.MODES_PlanFactorsRow pfr, TOState state) { this.state = state; Dr = pfr; }
            }
            private class Schedule_ : Recycled
            {
                /// <summary>
                /// The key joins area, type, dtTargetOffset, dayQuery and timeQuery, with every
                /// default set to 0 when no row is given.
                /// </summary>
                public static string GetKey(OptionsDataSet.MODES_ScheduleRow sch, int idArea = 0, int type = 0, int dtTargetOffset = 0, int dayQuery = 0, int timeQuery = 0) 
                { return sch != null ? string.Format("S_{0}_{1}_{2}_{3}_{4}", sch.idArea, sch.type, sch.dtTargetOffset, sch.dayQuery, sch.timeQuery) : string.Format("S_{0}_{1}_{2}_{3}_{4}", idArea, type, dtTargetOffset, dayQuery, timeQuery); }
                public override string CommonKey { get { return GetKey(Dr as OptionsDataSet.MODES_ScheduleRow); } }
                public Schedule_(OptionsDataSet.MODES_ScheduleRow sch, TOState state) { Dr = sch; this.state = state; }
            }
            private class MaketAbonent : TimeOrdered
            {
                public override string CommonKey { get { return GetKey(Dr as OptionsDataSet.MODES_MaketAbonentsRow); } }
                public static string GetKey(OptionsDataSet.MODES_MaketAbonentsRow Arow,int idGate=-1)
                { return Arow == null ? string.Format("M_{0}", idGate) : string.Format("M_{0}", Arow.idGate); }
                public MaketAbonent(OptionsDataSet.MODES_MaketAbonentsRow Arow, TOState state) { Dr = Arow; this.state = state; }
                /// <summary>
                /// The interval collapses to a single date: dtLive2 always returns dtLive1 and its
                /// setter ignores writes, so dtBase trimming in AddIncarnation cannot change it.
                /// The key uses the gate only, for example "M_4".
                /// </summary>
                public override DateTime dtLive1 { get { return (DateTime)Dr["date"]; } }
                public override DateTime? dtLive2 { get { return dtLive1; } set { } }
                public override string ErrorDescription()
                {
                    return null;
                }
            }

            /// <summary>
            /// Wraps one constant value row. paramId and dtLive1 are copied from the row at
            /// construction and are the fields the import matches on. CommonKey is null, and here
            /// the wrapper lives in an object's CV list rather than in ModelImage.
            /// </summary>
            public class ConstV : Recycled
            {
                private string _Value;
                public string Value { get { return _Value; } set { _Value = value; } }
                public override string CommonKey { get { return null; } }
                public DateTime dtLive1 { get; set; }
                public int paramId { get; set; }
                /// <summary>
                /// устанавливается false для сохраняемых значений
                /// </summary>
                public bool Remove = false;
                public ConstV(EquipmentsDataSet.MODES_ConstValRow cvr)
                {
                    Dr = cvr;
                    paramId = cvr.idParam;
                    dtLive1 = cvr.dt;
                    // Value starts null and is filled only by the import, when the flag digit is
                    // 1.
                    Value = null;
                }
            }
            public partial class Objects_ : TimeOrdered
            {
                /// <summary>
                /// Reads the row's id on each call, so the result follows the row's current id.
                /// </summary>
                public int Id { get { return ((EquipmentsDataSet.MODES_ObjectsRow)Dr).id; } }
                public List<ConstV> CV;
                private bool _isStation;
                private string _modesHigherKey;
                private string _modesKey;
                private int? _idArea;
                /// <summary>
                /// A shared static delegate that wraps one ConstVal row in a new ConstV on each
                /// call.
                /// </summary>
                private static Func<EquipmentsDataSet.MODES_ConstValRow, ConstV> ConstValConvertor=new Func<EquipmentsDataSet.MODES_ConstValRow,ConstV>(xx => new ConstV(xx));
            }
        }
    }
}
