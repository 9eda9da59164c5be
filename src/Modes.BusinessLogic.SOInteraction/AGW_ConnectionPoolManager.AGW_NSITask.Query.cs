/*
 * Rebuilds the local metadata and equipment model from what the gateways report, then writes the
 * merged result back. Reference tables are read from the database under LockerManager and given
 * auto-increment seeds. Vers then decides whether work is needed. When it is forced, or any
 * station is not current, existing rows, gate members and each station's data are gathered,
 * objects sharing a ModesKey are stitched to one inner id, and higher links and constant values
 * are renumbered. ModelImage is then pruned, the model is checked and applied, GI is loaded, and
 * changes pass LicFiltre and ApplyingChanges.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using Modes.DataAccess;
using Modes.DataAccess.DataSets;
using Modes.NetAccess;

namespace Modes.BusinessLogic.SOInteraction
{
    //Выполнение запроса метаданных и оборудования
    public static partial class AGW_ConnectionPoolManager
    {
        public partial class AGW_NSITask : AGW_TaskItem
        {
            /// <summary>
            /// Fills instance state (EQDS, MetaActual, DSScheduleAbonents, PlanActulal, dtTarget,
            /// Objects, OTPC_idParam, ModelImage) instead of passing values along. Later steps read
            /// what earlier ones stored, so the steps depend on the order written. Any exception
            /// inside the integration block ends as an incomplete result rather than propagating.
            /// </summary>
            private ResultTaskOperate Data()
            {
                // The message names either all data or only non-current data, depending on
                // AllForced. AllForced also bypasses the per-station isAct and IsActGI checks
                // further down.
                Logger.LogWrite(ELevel.Trace, ETaskType.NSIAcquisition, string.Format("{0}Запрос {1} метаданных и оборудования", LogPrefix, AllForced ? "всех" : "не актуальных"));
        
                //Получить НСИ из БД MODES
                lock (LockerManager)
                {
                    // All four reads sit in one lock on LockerManager, so they are serialized with
                    // any other code that locks the same object.
                    EQDS = mngrEquipments.GetEquipments();
                    MetaActual = mngrMetaData.GetMetadata();
                    ModuleActual = mngrModules.GetAllPeriods();
                    GateInfrMemberActual = mngrGW.GetGateInfrMemberActual();
                }
                // With UseLocalParam false, the schedule and abonent tables come from the database
                // along with plan factors. Otherwise only abonents are read and PlanActulal
                // becomes an empty PlanDataSet, so seeding and NSIAnalize still receive a plan
                // set.
                if (LocalParam.UseLocalParam == false)
                    lock (LockerManager)
                    {
                        DSScheduleAbonents = mngrOptions.GetSchedule();
                        // Merge copies the abonent rows into the schedule DataSet, so one dataset
                        // carries both tables from here on.
                        DSScheduleAbonents.MODES_MaketAbonents.Merge(mngrOptions.GetAbonents().MODES_MaketAbonents);
                        PlanActulal = mngrPaln.GetPlanFactors();

                    }
                else
                {
                    lock (LockerManager)
                    {
                        DSScheduleAbonents = mngrOptions.GetAbonents();
                    }
                    PlanActulal = new PlanDataSet();
                }

                //Настроить сиды АИ для таблиц
                foreach (var pair in mngrGW.GetTableCurrentSeed())
                {
                    // Each pair maps a table name to a seed. The matching id column is switched to
                    // local auto-increment with step 1 from that seed, so rows created in memory
                    // get 1200, 1201, 1202 for a seed of 1200. Null keys are skipped, and names
                    // not listed below change nothing.
                    if(pair.Key!=null)
                        switch (pair.Key)
                        {
                            case "MODES_ConstVal":
                                EQDS.MODES_ConstVal.idColumn.AutoIncrement = true;
                                EQDS.MODES_ConstVal.idColumn.AutoIncrementStep = 1;
                                EQDS.MODES_ConstVal.idColumn.AutoIncrementSeed = pair.Value;
                                break;
                            case "MODES_Objects":
                                EQDS.MODES_Objects.idColumn.AutoIncrement = true;
                                EQDS.MODES_Objects.idColumn.AutoIncrementStep = 1;
                                EQDS.MODES_Objects.idColumn.AutoIncrementSeed = pair.Value;
                                break;
                            case "MODES_Modules":
                                ModuleActual.MODES_Modules.idColumn.AutoIncrement = true;
                                ModuleActual.MODES_Modules.idColumn.AutoIncrementStep = 1;
                                ModuleActual.MODES_Modules.idColumn.AutoIncrementSeed = pair.Value;
                                break;
                            case "MODES_MaketAbonents":
                                DSScheduleAbonents.MODES_MaketAbonents.idColumn.AutoIncrement = true;
                                DSScheduleAbonents.MODES_MaketAbonents.idColumn.AutoIncrementStep = 1;
                                DSScheduleAbonents.MODES_MaketAbonents.idColumn.AutoIncrementSeed = pair.Value;
                                break;
                            case "MODES_ObjectTypes":
                                MetaActual.MODES_ObjectTypes.idColumn.AutoIncrement = true;
                                MetaActual.MODES_ObjectTypes.idColumn.AutoIncrementStep = 1;
                                MetaActual.MODES_ObjectTypes.idColumn.AutoIncrementSeed = pair.Value;
                                break;
                            case "MODES_ObjectTypes_Params":
                                MetaActual.MODES_ObjectTypes_Params.idColumn.AutoIncrement = true;
                                MetaActual.MODES_ObjectTypes_Params.idColumn.AutoIncrementStep = 1;
                                MetaActual.MODES_ObjectTypes_Params.idColumn.AutoIncrementSeed = pair.Value;
                                break;
                            case "MODES_ObjectTypesParams_Area":
                                MetaActual.MODES_ObjectTypesParams_Area.idColumn.AutoIncrement = true;
                                MetaActual.MODES_ObjectTypesParams_Area.idColumn.AutoIncrementStep = 1;
                                MetaActual.MODES_ObjectTypesParams_Area.idColumn.AutoIncrementSeed = pair.Value;
                                break;
                            case "MODES_ObjectTypesParams_Task":
                                MetaActual.MODES_ObjectTypesParams_Task.idColumn.AutoIncrement = true;
                                MetaActual.MODES_ObjectTypesParams_Task.idColumn.AutoIncrementStep = 1;
                                MetaActual.MODES_ObjectTypesParams_Task.idColumn.AutoIncrementSeed = pair.Value;
                                break;
                            case "MODES_Params":
                                MetaActual.MODES_Params.idColumn.AutoIncrement = true;
                                MetaActual.MODES_Params.idColumn.AutoIncrementStep = 1;
                                MetaActual.MODES_Params.idColumn.AutoIncrementSeed = pair.Value;
                                break;
                           case "MODES_PlanFactors":
                                if (PlanActulal != null)
                                {
                                    PlanActulal.MODES_PlanFactors.idColumn.AutoIncrement = true;
                                    PlanActulal.MODES_PlanFactors.idColumn.AutoIncrementStep = 1;
                                    PlanActulal.MODES_PlanFactors.idColumn.AutoIncrementSeed = pair.Value;
                                }
                           break;
                            case "MODES_Schedule":
                                if (DSScheduleAbonents != null)
                                {
                                    DSScheduleAbonents.MODES_Schedule.idColumn.AutoIncrement = true;
                                    DSScheduleAbonents.MODES_Schedule.idColumn.AutoIncrementStep = 1;
                                    DSScheduleAbonents.MODES_Schedule.idColumn.AutoIncrementSeed = pair.Value;
                                }
                                break;
                        }
                }
                //Получить дату последней синхронизации НСИ
                dtTarget = mngrOptions.GetLastNSISyncDate();

                //Получить версии НСИ
                ResultTaskOperate result = Vers(5);
                if (!result.IsComplete)
                    return result;
                result.ResultMessages.Clear();
                // ModelImage starts empty on each run, with room for 3000 keys. It collects
                // records grouped by key through Recycled.AddIncarnation for the pruning pass
                // below.
                ModelImage = new Dictionary<string, List<Recycled>>(3000);
                // MVers.ChangeData receives the sync cutoff before any gateway data is gathered.
                MVers.ChangeData = dtTarget;

                //Попытка интеграции
                try
                {
                // Inner catches log a stage failure and rethrow. The outer catch turns the
                // exception into an incomplete result with a message instead of letting it
                // propagate.
                try
                {

                    //Сформировать кэш актуальных данных о шлюзах
                    GetGateMeta();

                    //Настроить данные для выгрузки НСИ
                    //А - модели
                    Dictionary<string, List<Recycled>> OTT = new Dictionary<string, List<Recycled>>(20);
                    // OTT maps each non-blank object-type xmlTag to the ModelImage list under
                    // ObjectType.GetKey(null, id); the first row with a given tag wins. The value
                    // is null when no list exists or the list is empty. OTT is handed to
                    // GetStationNSI for every gateway.
                    foreach (MetadataDataSet.MODES_ObjectTypesRow Row in MetaActual.MODES_ObjectTypes)
                        if (!string.IsNullOrWhiteSpace(Row.xmlTag) && !OTT.ContainsKey(Row.xmlTag))
                        {
                            List<Recycled> RelatedMO = null;

                            if (!ModelImage.TryGetValue(ObjectType.GetKey(null, Row.id), out RelatedMO)
                                || RelatedMO == null || RelatedMO.Count == 0)
                                RelatedMO = null;
                            
                            OTT.Add(Row.xmlTag, RelatedMO);
                        }

                    //Б - шаг прогресса на станцию
                    MVers.PrAdd = 45 / MVers.GenToStation.Count;

                    //Если был обнаружен хотя бы один действительно целевой шлюз
                    if (AllForced || MVers.GenToStation.Where(pair => (pair.Value.isAct == false)).Count() > 0)
                    {
                        Objects = new Dictionary<string, Objects_>(1000);
                        //В - парамеры для получения списка разрешенных значений
                        List<int> FixedValues = new List<int>();
                        //Г - имена парамеров
                        Dictionary<int, string> ParamNames = new Dictionary<int, string>(200);
                        //Д - парамеры по объектам
                        foreach (DataRow Row in MetaActual.MODES_Params.Select())
                        {
                            MetadataDataSet.MODES_ParamsRow Nom = (MetadataDataSet.MODES_ParamsRow)Row;
                            // Params whose idValueType equals 5 go into FixedValues, which sets
                            // the flag digit in OTPC_idParam below. Every param's id is mapped to
                            // its xmlTag.
                            if (Nom.idValueType == 5)
                                FixedValues.Add(Nom.id);

                            ParamNames.Add(Nom.id, Nom.xmlTag);
                        }
                        //Е -парамеры целевых п-та с типом перечисление
                        OTPC_idParam = new Dictionary<string, int>(1000);
                        foreach (DataRow Row in MetaActual.MODES_ObjectTypes_Params.Select())
                        {
                            MetadataDataSet.MODES_ObjectTypes_ParamsRow Nom = (MetadataDataSet.MODES_ObjectTypes_ParamsRow)Row;
                            string RelatedName = null;
                            if (ParamNames.TryGetValue(Nom.idParam, out RelatedName))
                            {
                                // The key combines the param's xmlTag with the object type id, and
                                // the first link for a key wins. The value packs the id and a
                                // flag: param 37 in FixedValues gives 371, otherwise 370. So value
                                // / 10 is the id and value % 10 is the flag.
                                string Key = ObjTypeParam.GetOTPKey(RelatedName, Nom.idObjectType);
                                //Если UidOTP не существует поместить туда первый идентификатор
                                if (!OTPC_idParam.ContainsKey(Key))
                                    OTPC_idParam.Add(Key, Nom.idParam * 10 + (FixedValues.Contains(Nom.idParam) ? 1 : 0));
                            }
                        }

                        //Ж - ключи станций
                        HashSet<string> StationKeys = new HashSet<string>();
                        // StationKeys is the union of every gateway's SubObjectSyntId keys and
                        // FutureLink entries. It decides below which existing objects and gate
                        // members count as belonging to a synced station.
                        foreach (KeyValuePair<Modes.DataAccess.GateConnectionParam, AGW_ConnectionPoolManager.AGW_NSITask.NSIStation
                            > pair in MVers.GenToStation)
                        {
                            foreach (var sub in pair.Key.SubObjectSyntId)
                                if (StationKeys.Contains(sub.Key) == false)
                                    StationKeys.Add(sub.Key);
                            foreach (var link in pair.Key.FutureLink)
                                if (StationKeys.Contains(link) == false)
                                    StationKeys.Add(link);
                        }
                        //З - ключи для отределения принадлежности обн. СО модесу
                        var GateToModesKeys = new Dictionary<int, string>(500);
                        //Е - старый оборудование 
                        foreach (DataRow Row in EQDS.MODES_Objects.Select())
                        {
                            // GateToModesKeys keeps the first ModesKey seen for each inner value.
                            // This lets the higher column, which stores an inner, be turned into a
                            // key.
                            EquipmentsDataSet.MODES_ObjectsRow Nom = (EquipmentsDataSet.MODES_ObjectsRow)Row;

                            if (!GateToModesKeys.ContainsKey(Nom.inner))
                                GateToModesKeys.Add(Nom.inner, Objects_.GetModesKey(Nom.name, Nom.idObjectType));

                            Objects_ RelatedO = new Objects_(Nom, TOState.existent);

                            // Only the first row per FullKey enters Objects, but every row is
                            // still registered in ModelImage.
                            if (!Objects.ContainsKey(Objects_.FullKey(Nom, -1)))
                                Objects.Add(Objects_.FullKey(Nom, -1), RelatedO);
                            // A row is registered with dtTarget when its ModesKey is in
                            // StationKeys and it is open-ended (dtLive2 null) or ends after
                            // dtTarget. All other rows are registered without it.
                            if (StationKeys.Contains(RelatedO.ModesKey) && (Nom.IsdtLive2Null() || Nom.dtLive2 > dtTarget))
                                Recycled.AddIncarnation(ModelImage, RelatedO, dtTarget);
                            else
                                Recycled.AddIncarnation(ModelImage, RelatedO);
                        }
                        //И - загрузить ключи вышестоящих объектов
                        foreach (var Pair in Objects)
                        {
                            // higher is read as a raw object. Only an int that matches a known
                            // inner sets ModesHigherKey; DBNull or an unknown inner leaves it
                            // unset, and step Д then writes DBNull.
                            object o = Pair.Value.Dr["higher"];
                            if (o is int && GateToModesKeys.ContainsKey((int)o))
                                Pair.Value.ModesHigherKey = GateToModesKeys[(int)o];
                        }
                        //Л - старые гейты и гейт-пара СО
                        foreach (DataRow Row in GateInfrMemberActual.MODES_GateInfrMember.Select())
                        {
                            // Each stored gate member is registered as deleted with Delete set.
                            // Premission is true when its name, keyed as object type 1, is among
                            // StationKeys.
                            GateWayDataSet.MODES_GateInfrMemberRow Nom = (GateWayDataSet.MODES_GateInfrMemberRow)Row;
                            Recycled.AddIncarnation(ModelImage, new StationOnGates_(Nom, TOState.deleted)
                            {
                                Premission = StationKeys.Contains(Objects_.GetModesKey(Nom.name, 1)),
                                Delete = true
                            });
                        }

                        //М - Выгрузка НСИ со станции
                        foreach (KeyValuePair<Modes.DataAccess.GateConnectionParam, AGW_ConnectionPoolManager.AGW_NSITask.NSIStation
                            > pair in MVers.GenToStation)
                            GetStationNSI(pair.Key, pair.Value.Version,pair.Value.VersionGI, OTT);

                        //II - Увязать объекты и поментить в них лишние ссылки на существующие объекты (чтобы они игнорировались особым образом)

                        //A - сгруппировать объекты по ключу в порядке даты начала действия
                        Dictionary<string, List<Objects_>> Full = new Dictionary<string, List<Objects_>>(1000);
                        // Objects are grouped by ModesKey and kept sorted by dtLive1 with a linear
                        // insertion. The scan stops at the first element not earlier than the new
                        // one, so for dates [1, 3, 5] a new object dated 3 lands before the old 3,
                        // giving [1, 3new, 3, 5].
                        foreach (var Pair in Objects)
                        {
                            List<Objects_> L = null;
                            if (!Full.TryGetValue(Pair.Value.ModesKey, out L))
                                Full.Add(Pair.Value.ModesKey, L = new List<Objects_>());
                            int i = 0;
                            for (; L.Count > i && L[i].dtLive1 < Pair.Value.dtLive1; i++) ;
                            L.Insert(i, Pair.Value);
                        }
                        //B - сшить назад
                        foreach (var Pair in Full)
                        {
                            // The earliest object seeds RInner with its inner, and each later
                            // object whose inner is not -1 replaces it, so the latest known inner
                            // wins. For example, inners [-1, 12, -1, 15] give 15, and [7, -1] give
                            // 7. If no inner is set, the first object's Id is used. Every object
                            // in the group then gets that value.
                            int RInner = -1;
                            AGW_NSITask.Objects_ RelatedO = null;
                            foreach (AGW_NSITask.Objects_ O in Pair.Value)
                            {
                                if (RelatedO == null)
                                {
                                    RelatedO = O;
                                    RInner = O.inner;
                                }
                                else
                                    if (O.inner != -1)
                                        RInner = O.inner;
                            }
                            if (RInner == -1)
                                RInner = RelatedO.Id;

                            foreach (AGW_NSITask.Objects_ O in Pair.Value)
                                if (O.inner != RInner)
                                    O.inner = RInner;
                        }
                        //Г - отфильтровать очевидные коллизии
                        foreach (var Pair in Objects)
                            for (int i = 0; Pair.Value.CV.Count > i; )
                                if (Pair.Value.CV[i].Remove)
                                {
                                    // Entries flagged Remove are cleared against dtTarget and
                                    // dropped. i advances only when nothing is removed, because
                                    // RemoveAt shifts the next entry into slot i.
                                    Pair.Value.CV[i].Clear(dtTarget);
                                    Pair.Value.CV.RemoveAt(i);
                                }
                                else
                                    i++;

                        //Д - обратный перевоз выщих оборудований
                        foreach (var Pair in Objects)
                        {
                            // A resolvable higher key becomes the inner of the last group member,
                            // in dtLive1 order, that started no later than this object. If there
                            // is none, the first member's inner is used. An empty group, or a
                            // missing or unknown key, writes DBNull.
                            List<Objects_> L = null;
                            if (Pair.Value.ModesHigherKey != null && Full.TryGetValue(Pair.Value.ModesHigherKey, out L))
                                {
                                    int RInner = -1;
                                    foreach (AGW_NSITask.Objects_ O in L)
                                        if (O.dtLive1 <= Pair.Value.dtLive1)
                                            RInner = O.inner;

                                    if (RInner != -1)
                                        Pair.Value.Dr["higher"] = RInner;
                                    else
                                        if (L.Count > 0)
                                        Pair.Value.Dr["higher"] = L[0].inner;
                                    else
                                        Pair.Value.Dr["higher"] = DBNull.Value;
                                }
                                else
                                {
                                    Pair.Value.Dr["higher"] = DBNull.Value;
                                }
                        }

                        //З - подстановка номеров в данные константы
                        foreach (var Pair in Objects)
                            foreach (AGW_NSITask.ConstV CV in Pair.Value.CV)
                                if (CV.Value != null)
                                {
                                    // The value holds ModesKeys separated by ';'. Each key found
                                    // in Full contributes the inner of the first object in its
                                    // group followed by ';', and unknown keys are dropped. With A
                                    // mapped to 15, B to 20 and X unknown, "A;B;X" becomes
                                    // "15;20;".
                                    string[] Keys = CV.Value.Split(';');
                                    string NV = string.Empty;
                                    List<Objects_> L = null;
                                    foreach (string Key in Keys)
                                        if (Full.TryGetValue(Key, out L))
                                            foreach (AGW_NSITask.Objects_ O in L)
                                            {
                                                NV = string.Format("{0}{1};", NV, O.inner.ToString());
                                                break; //Берется только первый объект
                                            }
                                    CV.Dr["value"] = NV;
                                }

                    }

                    //ИИ - почистить кэш, исключая ожившее
                    foreach (var Pair in ModelImage)
                        if (Pair.Value.Count > 0)
                        {
                            // The first item of each non-empty list selects the handling: objects,
                            // time-ordered lists with more than one item, or everything else. In
                            // the last case, each deleted entry is cleared against dtTarget.
                            if (Pair.Value[0] is Objects_)
                            {
                                //Объекты
                                Objects_ UpTarget = null;
                                // Objects are walked in dtLive1 order. A derived object becomes
                                // the reference for deleted objects that follow it.
                                foreach (Recycled R in from item in Pair.Value orderby ((Objects_)item).dtLive1 select item)
                                    //A - признак актуальности того что предыдущий обработанный и предыдущий скинутый объекты
                                    if (R.state == TOState.derived)
                                        UpTarget = (Objects_)R;
                                    else
                                        if (R.state == TOState.deleted)
                                    {
                                        // A deleted object is cleared against dtTarget when no
                                        // derived object precedes it, or when the last one ended
                                        // first (derived ending at day 10, deleted starting at day
                                        // 12). When they overlap, its constant rows and its own
                                        // row are deleted instead, skipping rows already Deleted
                                        // or Detached.
                                        if (UpTarget == null || (UpTarget.dtLive2 != null && UpTarget.dtLive2 < ((Objects_)R).dtLive1))//НИчего не было ожившего
                                            R.Clear(dtTarget);
                                        else
                                        {
                                            foreach (ConstV CV in ((Objects_)R).CV)//Удалить ТУ и его константы (т.к. они сотрутся при поворвном импорте)
                                                if (CV.Dr != null && CV.Dr.RowState != DataRowState.Deleted && CV.Dr.RowState != DataRowState.Detached)
                                                    CV.Dr.Delete();
                                            //Удалить сам объект
                                            if (R.Dr != null && R.Dr.RowState != DataRowState.Deleted && R.Dr.RowState != DataRowState.Detached)
                                                R.Dr.Delete();
                                        }
                                    }
                            }
                            else
                                if (Pair.Value.Count > 1 & Pair.Value[0] is TimeOrdered)
                            {
                                //Константы - перезагружаются КАЖДЫЙ раз целиком, и они всегда идут после ТУ, константы могут быть только удаленными 
                                TimeOrdered UpTarget = null;
                                // Entries are walked in dtLive1 order. After a derived entry
                                // appears, every later non-derived entry is cleared with
                                // DateTime.MinValue; before that, only deleted entries are
                                // cleared, against dtTarget. A single-item time-ordered list takes
                                // the last branch.
                                foreach (Recycled R in from item in Pair.Value orderby ((TimeOrdered)item).dtLive1 select item)
                                    //A - признак актуальности того что предыдущий обработанный и предыдущий скинутый объекты
                                    if (R.state == TOState.derived)
                                        UpTarget = (TimeOrdered)R;
                                    else
                                        if (UpTarget != null)//Есть СТАРАЯ константа - чистить старые крахи
                                        R.Clear(DateTime.MinValue);
                                    else
                                    //Константной нет, ТУ нет - точно не загружена последняя, если это константа то нужен рефреш всегда, все остальное ничего не даст
                                    if (R.state == TOState.deleted)
                                        R.Clear(dtTarget);
                            }
                            else
                            {
                                //Станции с гейтами, 
                                //1) удаленные липочки чистить в любом случае,
                                //2) о гейтах точно всегда новые приходят 
                                foreach (Recycled R in Pair.Value)
                                    if (R.state == TOState.deleted)
                                        R.Clear(dtTarget);
                            }
                        }
                    
                    //ВВ - убить остатки объектов и ТУ
                    if (Objects != null)
                        Objects.Clear();
                    // Objects, OTPC_idParam and ModelImage are emptied before the model check. The
                    // null checks cover fields the rebuild branch may not have assigned.
                    if (OTPC_idParam != null)
                        OTPC_idParam.Clear();
                    ModelImage.Clear();
                    //ВВI - интегрировать изменения и в случае ошибки выйти сразу же
                    NSIAnalize RelatedOD = new NSIAnalize(PlanActulal, EQDS, MetaActual, DSScheduleAbonents);
                    string StoneErrors;
                    // CheckModel returns errors and, separately, StoneErrors, which are only
                    // logged as non-critical. Apply runs regardless of either.
                    string Errors = RelatedOD.CheckModel(dtTarget, true, out StoneErrors);
                    RelatedOD.Apply();
                    if (!string.IsNullOrWhiteSpace(StoneErrors))
                        Logger.LogWrite(ELevel.Warning, ETaskType.NSIAcquisition, string.Format("{0}Были обнаружены некритические ошибки целостности модели (вероятная причина - ошибка последовательности отбновления НСИ): {1}\n", LogPrefix, StoneErrors));

                    // Errors are logged and added to the result without stopping the run. LoadGI
                    // then follows when AllForced is set or any gateway has IsActGI false.
                    if (!string.IsNullOrWhiteSpace(Errors))
                    {
                        Logger.LogWrite(ELevel.Warning, ETaskType.NSIAcquisition, string.Format("{0}Были обнаружены ошибки целостности модели (вероятная причина - ошибка последовательности отбновления НСИ): {1}\n", LogPrefix, Errors));
                        result.ResultMessages.Add(new MEventNSIInfoGW(EEventID.UnknownGWNSIRequestEventID)
                            {
                                SubSystem="Model_sz0",
                                Message = Errors,
                                Version=DateTime.MinValue,
                            });
                    }
                    //VI - загрузка ГИ
                    if(AllForced || MVers.GenToStation.Where(pair => (pair.Value.IsActGI == false)).Count() > 0)
                        LoadGI(EQDS);
                }
                catch (Exception exc)
                {
                    // The exception is logged and rethrown as a new Exception carrying only its
                    // message, which the outer catch records. The stage below is then skipped.
                    Logger.LogWrite(ELevel.Warning, ETaskType.NSIAcquisition, LogPrefix + exc.Message);
                    throw new Exception(exc.Message);
                }

                // LicFiltre runs against dtTarget, progress is reported with CyrPr raised by 5,
                // and then ApplyingChanges writes to the database; both add messages to the
                // result. A failure is logged in detail and rethrown with fixed text. ClearCache
                // runs only after both succeed.
                try
                {
                    result.ResultMessages.AddRange(LicFiltre(dtTarget));
                    SendNotify("Внесение изменений в базу данных MODES-Centre", MVers.CyrPr += 5);
                    result.ResultMessages.AddRange(ApplyingChanges());
                }
                catch (Exception exc)
                {
                    Logger.LogWrite(ELevel.Warning, ETaskType.NSIAcquisition, LogPrefix + "Ошибка на стадии заненсения обновлений в БД: " + exc.Message);
                    throw new Exception("Полученная НСИ некорректна.");
                }
                //РР - клэрнуть кэш для всего НСИ
                ClearCache(NSIType.НСИOID);
                }
                catch (Exception exc)
                {
                    //Сообщение об ошибке
                    result.IsComplete = false;
                    // An exception from either stage marks the result incomplete and adds one
                    // message carrying the exception's text.
                    result.ResultMessages.Add(new MEventNSIInfoGW(EEventID.UnknownGWNSIRequestEventID)
                    {
                        SubSystem = "Model_sz0",
                        Message = exc.Message,
                        Version = DateTime.MinValue,
                    });
                }
                // When no step produced a message, message 756 reports that the versions already
                // match the gateway. This also guarantees at least one entry for the index read
                // below.
                if (result.ResultMessages.Count == 0)
                    result.ResultMessages.Add(new MEventNSIInfoGW(756)
                    {
                        SubSystem = "Model_sz0",
                        Message = "Текущие версии метаданных и реестра оборудования соответствуют актуальным на шлюзе СО",
                        Version = DateTime.MinValue,
                    });
                
                // The trace line gains a suffix when the first message's Id equals 757.
                Logger.LogWrite(ELevel.Trace, ETaskType.NSIAcquisition, LogPrefix + "Запрос метаданных и оборудования выполнен" + (result.ResultMessages[0].Id == 757 ? " c ошибкой" : null));
                return result;
            }
        }
    }
}
