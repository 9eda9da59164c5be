/*
 * Loads object-type parameter metadata from a MetadataDataSet and indexes it for reading, and
 * edits that metadata and saves it back. The read side fills its dictionaries from
 * manager_.GetMetadata() into ClientDS_ on the first call to GetObjectTypeCollection, GetAllParams
 * or GetAllVarReincarnations; ResetCollectionData discards them so the next read loads again. The
 * write side works only on ServiceDS_, which only the ManagerMetadataSql constructor loads. It
 * changes rows there, validates some batches with NSIAnalize, and sends GetChanges() to
 * UpdateMetadata before AcceptChanges or RejectChanges. The two sides never share data, so edits
 * appear to readers only after a reset and refill.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Modes.DataAccess;
using Modes.Model53500;

namespace Modes.BusinessLogic
{
    /// <summary>
    /// Keeps two separate datasets: ClientDS_ feeds the lookup dictionaries, and ServiceDS_ is the
    /// working copy that add, edit and delete calls change and persist.
    /// </summary>
    public class AdapterMetadata
    {
        /// <summary>
        /// Source read by FillDictionaryes. Both constructors set it.
        /// </summary>
        private IManagerMetadata manager_;
        /// <summary>
        /// Dataset loaded by FillDictionaryes and cleared by ResetCollectionData. The dictionary
        /// entries below are built from its rows.
        /// </summary>
        private MetadataDataSet ClientDS_;
        /// <summary>
        /// Only the ManagerMetadataSql constructor sets this. The write methods call UpdateMetadata
        /// on it, so they need that constructor.
        /// </summary>
        private ManagerMetadataSql managerMetadata_;
        /// <summary>
        /// Working dataset for all edits, loaded once in the ManagerMetadataSql constructor.
        /// Pending row states in it decide what GetChanges sends to UpdateMetadata.
        /// </summary>
        private MetadataDataSet ServiceDS_;
        /// <summary>
        /// Holds the last collection built by GetObjectTypeCollection. The constructors and
        /// ResetCollectionData set it back to null.
        /// </summary>
        private IGenObjectTypeCollection collection = null;

        /// <summary>
        /// Reader-only construction: ServiceDS_ and managerMetadata_ stay null here, so only the
        /// read methods can be used on such an instance.
        /// </summary>
        public AdapterMetadata(IManagerMetadata manager)
        {
            this.manager_ = manager;

            this.collection = null;
        }
        /// <summary>
        /// Sets up both sides: the same manager later feeds FillDictionaryes through a second
        /// GetMetadata call. ServiceDS_ is loaded now and is kept through ResetCollectionData.
        /// </summary>
        public AdapterMetadata(ManagerMetadataSql manager)
        {
            this.manager_ = manager;
            this.managerMetadata_ = manager;

            ServiceDS_ = this.managerMetadata_.GetMetadata();
            this.collection = null;
        }

        /// <summary>
        /// Highest MODES_ObjectTypes_Params id met during the last fill. It starts at -1 and
        /// ResetCollectionData returns it to -1.
        /// </summary>
        private int MaxId = -1;

        /// <summary>
        /// Lazy-load flag. It is true until FillDictionaryes finishes, and ResetCollectionData sets
        /// it back to true.
        /// </summary>
        private bool DictionaryesIsEmpty = true;

        /// <summary>
        /// One GenObjectType per MODES_ObjectTypes row, keyed by type id. These instances are never
        /// handed out; GetObjectTypeCollection returns copies.
        /// </summary>
        private Dictionary<int, IGenObjectType> DicGenObjectTypeByID = new Dictionary<int, IGenObjectType>();

        /// <summary>
        /// Plain parameter definitions from MODES_Params, keyed by param id. FillDictionaryes looks
        /// up each object-type parameter's name, tag and value type here.
        /// </summary>
        private Dictionary<int, IParamDefinition> DicParamDefinitionByID = new Dictionary<int, IParamDefinition>();

        /// <summary>
        /// The same definitions keyed by name. Add throws on a repeated key, so parameter names
        /// must be unique for a fill to succeed.
        /// </summary>
        private Dictionary<string, IParamDefinition> DicParamDefinitionByName = new Dictionary<string, IParamDefinition>();

        /// <summary>
        /// Const definitions keyed by their MODES_ObjectTypes_Params row id.
        /// </summary>
        private Dictionary<int, IConstParamDefinition> DicConstParamDefinitionByID = new Dictionary<int, IConstParamDefinition>();

        /// <summary>
        /// Var definitions keyed by their MODES_ObjectTypes_Params row id.
        /// </summary>
        private Dictionary<int, IVarParamDefinition> DicVarParamDefinitionByID = new Dictionary<int, IVarParamDefinition>();

        private Dictionary<ModesValueType, IModesEnumCollection> DicIModesEnumCollectionByModesValueType = new Dictionary<ModesValueType, IModesEnumCollection>();

        /// <summary>
        /// Subset of the const definitions whose live state was Live at the moment of the fill.
        /// </summary>
        private Dictionary<int, IConstParamDefinition> DicLiveConstParamDefinitionByID = new Dictionary<int, IConstParamDefinition>();

        /// <summary>
        /// Subset of the var definitions whose live state was Live at the moment of the fill.
        /// </summary>
        private Dictionary<int, IVarParamDefinition> DicLiveVarParamDefinitionByID = new Dictionary<int, IVarParamDefinition>();

        /// <summary>
        /// Maps each const definition object created during the fill to its owning type.
        /// GetObjectTypeCollection walks it to bucket the parameters by type.
        /// </summary>
        private Dictionary<IConstParamDefinition, IGenObjectType> DicGenObjectTypeByConstParamDefinition = new Dictionary<IConstParamDefinition, IGenObjectType>();

        /// <summary>
        /// Maps each var definition object to its owning type. Both GetObjectTypeCollection and
        /// GetAllVarReincarnations walk it.
        /// </summary>
        private Dictionary<IVarParamDefinition, IGenObjectType> DicGenObjectTypeByVarParamDefinition = new Dictionary<IVarParamDefinition, IGenObjectType>();

        /// <summary>
        /// Area rows of each var definition, keyed by row id. Const rows get no entry, so area
        /// filtering applies only to var parameters.
        /// </summary>
        private Dictionary<int, MetadataDataSet.MODES_ObjectTypesParams_AreaRow[]> DicAreasByIdObjectTypeParams = new Dictionary<int, MetadataDataSet.MODES_ObjectTypesParams_AreaRow[]>();

        /// <summary>
        /// Raw MODES_ObjectTypes_Params row for every const and var definition. The copy methods
        /// read dtLive1 and dtLive2 from it again to recompute the live state for a given date.
        /// </summary>
        private Dictionary<int, MetadataDataSet.MODES_ObjectTypes_ParamsRow> DicDSObjectTypeByID = new Dictionary<int, MetadataDataSet.MODES_ObjectTypes_ParamsRow>();

        /// <summary>
        /// Value-type row keyed by param id. It has no entry for a parameter whose idValueType
        /// matches no MODES_ValueTypes row.
        /// </summary>
        private Dictionary<int, MetadataDataSet.MODES_ValueTypesRow> DicValueTypeByIDparam = new Dictionary<int, MetadataDataSet.MODES_ValueTypesRow>();

        /// <summary>
        /// Builds a fresh tree for one date and area: every type is copied, and each name gets one
        /// definition chosen by live state. Const definitions always take part. A var definition
        /// takes part only when it has a non-zero step for idArea, and its step comes from that
        /// area row. Each definition in the result is a copy carrying enum values filtered to
        /// NowDateUtc, so the caller can change the result without touching the cached
        /// dictionaries.
        /// </summary>
        public IGenObjectTypeCollection GetObjectTypeCollection(DateTime NowDateUtc, int idArea)
        {
            // The first call fills the dictionaries; later calls reuse them until
            // ResetCollectionData.
            if (DictionaryesIsEmpty)
                FillDictionaryes(this.manager_);
            GenObjectTypeCollection collection = new GenObjectTypeCollection();

            Dictionary<int, List<IConstParamDefinition>> DicList_IConstParamDefinition = new Dictionary<int, List<IConstParamDefinition>>();
            Dictionary<int, List<IVarParamDefinition>> DicList_IVarParamDefinition = new Dictionary<int, List<IVarParamDefinition>>();
            Dictionary<int, IGenObjectType> DicIGenObjectType = new Dictionary<int, IGenObjectType>();
            GenObjectType CopiedObjectType;
            // Every cached type gets a copy and two empty lists, so a type with no parameters
            // still appears in the result. The TryGetValue calls below always find a list for any
            // owner type that came from the fill.
            foreach (KeyValuePair<int, IGenObjectType> pair in this.DicGenObjectTypeByID)
            {
                //клонирую объект, чтобы не влиять на данные в исходном словаре при наполнении коллекций
                CopiedObjectType = CopyObjectType((GenObjectType)pair.Value);
                DicIGenObjectType.Add(pair.Key, CopiedObjectType);
                DicList_IConstParamDefinition.Add(pair.Key, new List<IConstParamDefinition>());
                DicList_IVarParamDefinition.Add(pair.Key, new List<IVarParamDefinition>());
                collection.AddItem(CopiedObjectType);
            }

            List<IConstParamDefinition> list_IConst;
            bool addNew;
            ConstParamDefinition CopiedConstPD;
            int j;

            // Several rows can share one parameter name within a type, each valid over different
            // dates. This loop keeps at most one entry per name in each type's list.
            foreach (KeyValuePair<IConstParamDefinition, IGenObjectType> pair in this.DicGenObjectTypeByConstParamDefinition)
            {
                DicList_IConstParamDefinition.TryGetValue(pair.Value.Id, out list_IConst);
                //если параметр (интересующее альтер-эго) уже был добавлен в коллекцию, то добавлять не нужно
                addNew = false;

                //clone const param otherwise our changes can propagate to our source
                CopiedConstPD = CopyConstParam(pair.Key, NowDateUtc);
                // Rules for a same-name entry: a Live copy always replaces it. A non-Live copy
                // never displaces a Live entry. Between two ended (beforeLive) rows, the one with
                // the later DTLive1 wins. A not-yet-started (afterLive) row beats an ended one.
                // Between two afterLive rows, the one with the earlier DTLive1 wins. Example: the
                // list holds an ended row with DTLive1 at T and the copy is ended with DTLive1 at
                // T+1, so the copy replaces it.
                for (j = 0; j < list_IConst.Count; j++)
                {
                    if (list_IConst[j].Name == pair.Key.Name)
                    {
                        //откладываем добавление, потому что нужно проверить является ли значение фильтра live
                        addNew = true;
                        if (CopiedConstPD.liveState != LiveState.Live)
                        {
                            //если дубликат не удовлетворяет фильтру, а в коллекции лежит действительный - оставляем текущее значение в коллекции
                            //если дубликат и предыдущий параметр не удовлетворяют фильтру, нужно выбрать тот, что будет действителен
                            if ((list_IConst[j].liveState == LiveState.beforeLive
                                && CopiedConstPD.liveState == LiveState.beforeLive
                                    && list_IConst[j].DTLive1 < CopiedConstPD.DTLive1))
                                list_IConst[j] = CopiedConstPD;

                            // The three checks run one after another on the current slot. Once a
                            // replacement happens, the later checks compare the copy with itself
                            // and change nothing.
                            if (list_IConst[j].liveState == LiveState.beforeLive
                                && CopiedConstPD.liveState == LiveState.afterLive)
                                list_IConst[j] = CopiedConstPD;

                            if (list_IConst[j].liveState == LiveState.afterLive
                                && CopiedConstPD.liveState == LiveState.afterLive
                                    && CopiedConstPD.DTLive1 < list_IConst[j].DTLive1)
                                list_IConst[j] = CopiedConstPD;
                        }
                        //если дубликат удовлетворяет фильтру, то добавляем его в коллекцию
                        else
                        {
                            list_IConst[j] = CopiedConstPD;
                        }
                    }
                }

                // addNew means a same-name entry was found. Whether that entry was replaced or
                // kept, the copy is not appended as a second entry.
                if (!addNew)
                {
                    list_IConst.Add(CopiedConstPD);
                }
            }

            List<IVarParamDefinition> list_IVar;
            MetadataDataSet.MODES_ObjectTypesParams_AreaRow[] areas;
            int step;
            IVarParamDefinition CopiedVarPD;

            foreach (KeyValuePair<IVarParamDefinition, IGenObjectType> pair in this.DicGenObjectTypeByVarParamDefinition)
            {
                DicList_IVarParamDefinition.TryGetValue(pair.Value.Id, out list_IVar);
                // A missing area entry leaves areas null. GetAreaStep then returns 0 and the
                // definition is skipped.
                DicAreasByIdObjectTypeParams.TryGetValue(pair.Key.idOtp, out areas);
                step = GetAreaStep(areas, pair.Key.idOtp, idArea);
                // A step of 0 means the definition has no row for idArea, so it is left out of
                // this area's collection completely.
                if (step != 0)
                {
                    addNew = false;
                    // The area's step is passed to the copy, which replaces the fixed 86400 that
                    // FillDictionaryes gave the cached definition.
                    CopiedVarPD = CopyVarParam((VarParamDefinition)pair.Key, idArea, NowDateUtc, step);

                    // Same duplicate rules as for const parameters: a Live copy wins, an ended
                    // entry gives way to a later-started or not-yet-started copy, and among
                    // not-yet-started rows the earliest DTLive1 wins.
                    for (j = 0; j < list_IVar.Count; j++)
                    {
                        if (list_IVar[j].Name == pair.Key.Name)
                        {
                            //откладываем добавление, потому что нужно проверить является ли значение фильтра live
                            addNew = true;
                            if (CopiedVarPD.liveState != LiveState.Live)
                            {
                                //если дубликат не удовлетворяет фильтру, а в коллекции лежит действительный - оставляем текущее значение в коллекции
                                //если дубликат и предыдущий параметр не удовлетворяют фильтру, нужно выбрать тот, что будет действителен
                                if (list_IVar[j].liveState == LiveState.beforeLive
                                        && CopiedVarPD.liveState == LiveState.beforeLive
                                            && list_IVar[j].DTLive1 < CopiedVarPD.DTLive1)
                                    list_IVar[j] = CopiedVarPD;

                                if (list_IVar[j].liveState == LiveState.beforeLive
                                        && CopiedVarPD.liveState == LiveState.afterLive)
                                    list_IVar[j] = CopiedVarPD;

                                if (list_IVar[j].liveState == LiveState.afterLive
                                        && CopiedVarPD.liveState == LiveState.afterLive
                                            && CopiedVarPD.DTLive1 < list_IVar[j].DTLive1)
                                    list_IVar[j] = CopiedVarPD;
                            }
                            //если дубликат удовлетворяет фильтру, то добавляем его в коллекцию
                            else
                            {
                                list_IVar[j] = CopiedVarPD;
                            }
                        }
                    }
                    if (!addNew)
                    {
                        list_IVar.Add(CopiedVarPD);
                    }
                }
            }
            IGenObjectType curGenObjType;
            IOrderedEnumerable<IConstParamDefinition> sortedConstList;
            // Each type's chosen const definitions are attached in ascending Order. OrderBy is
            // stable, so equal Order values keep their insertion order.
            foreach (KeyValuePair<int, List<IConstParamDefinition>> pair in DicList_IConstParamDefinition)
            {
                DicIGenObjectType.TryGetValue(pair.Key, out curGenObjType);
                // The cast on the next line needs the copied type's ConstParams to be a
                // ConstParamDefenitionCollection.
                sortedConstList = pair.Value.OrderBy(n => n.Order);
                foreach (IConstParamDefinition cp in sortedConstList)
                {
                    ((ConstParamDefenitionCollection)curGenObjType.ConstParams).AddItem(cp);
                }
            }

            IOrderedEnumerable<IVarParamDefinition> sortedVarList;
            // Var definitions are attached the same way, sorted by Order into the copied type's
            // VarParamCollection.
            foreach (KeyValuePair<int, List<IVarParamDefinition>> pair in DicList_IVarParamDefinition)
            {
                DicIGenObjectType.TryGetValue(pair.Key, out curGenObjType);
                sortedVarList = pair.Value.OrderBy(n => n.Order);
                foreach (IVarParamDefinition ivp in sortedVarList)
                {
                    ((VarParamCollection)curGenObjType.VarParams).AddItem(ivp);
                }
            }

            // The built collection is kept in the field as well as returned.
            this.collection = collection;
            return collection;
        }

        /// <summary>
        /// Returns new ParamDefinition objects, so callers cannot change the cached ones. Order is
        /// set to 0, and the description is the empty string that the fill stored.
        /// </summary>
        public List<IParamDefinition> GetAllParams()
        {
            if (DictionaryesIsEmpty)
                FillDictionaryes(this.manager_);
            var paramList = new List<IParamDefinition>();
            foreach (KeyValuePair<int, IParamDefinition> pair in this.DicParamDefinitionByID)
            {
                paramList.Add(new ParamDefinition(pair.Value.Id, pair.Value.Name, pair.Value.Description, 0, pair.Value.XmlTag, pair.Value.ValueType, pair.Value.IdValueType));
            }
            return paramList;
        }

        /// <summary>
        /// Replaces every cache with a new empty instance and clears ClientDS_ and MaxId. The next
        /// read call then loads metadata again through manager_. ServiceDS_ is not touched, so
        /// pending and accepted edits on the write side stay as they are.
        /// </summary>
        public void ResetCollectionData()
        {
            this.DicGenObjectTypeByID = new Dictionary<int, IGenObjectType>();

            this.DicParamDefinitionByID = new Dictionary<int, IParamDefinition>();

            this.DicParamDefinitionByName = new Dictionary<string, IParamDefinition>();

            this.DicConstParamDefinitionByID = new Dictionary<int, IConstParamDefinition>();

            this.DicVarParamDefinitionByID = new Dictionary<int, IVarParamDefinition>();

            this.DicIModesEnumCollectionByModesValueType = new Dictionary<ModesValueType, IModesEnumCollection>();

            this.DicLiveConstParamDefinitionByID = new Dictionary<int, IConstParamDefinition>();

            this.DicLiveVarParamDefinitionByID = new Dictionary<int, IVarParamDefinition>();

            this.DicGenObjectTypeByConstParamDefinition = new Dictionary<IConstParamDefinition, IGenObjectType>();

            this.DicGenObjectTypeByVarParamDefinition = new Dictionary<IVarParamDefinition, IGenObjectType>();

            this.DicAreasByIdObjectTypeParams = new Dictionary<int, MetadataDataSet.MODES_ObjectTypesParams_AreaRow[]>();

            this.DicDSObjectTypeByID = new Dictionary<int, MetadataDataSet.MODES_ObjectTypes_ParamsRow>();

            this.DicValueTypeByIDparam = new Dictionary<int, MetadataDataSet.MODES_ValueTypesRow>();

            this.collection = null;

            this.ClientDS_ = null;

            this.MaxId = -1;

            this.DictionaryesIsEmpty = true;
        }

        /// <summary>
        /// Loads ClientDS_ and fills every dictionary in two passes. The first pass covers plain
        /// parameters and their value types. The second covers object types and their parameter
        /// rows, which look up those parameters by idParam. Dictionary.Add throws on a repeated
        /// key, so parameter ids and names, type ids and parameter-row ids must all be unique.
        /// </summary>
        private void FillDictionaryes(IManagerMetadata manager)
        {
            ClientDS_ = manager.GetMetadata();
            // One timestamp for the whole fill, so every cached live state is judged at the same
            // instant.
            DateTime NowDateUtc = DateTime.Now.ToUniversalTime();
            ParamDefinition paramDef;
            MetadataDataSet.MODES_ParamsRow p;
            string tag;
            GenObjectType goType;
            VarParamDefinition varParam;
            ConstParamDefinition constParamDefinition;
            bool Infrangible;
            int UseInUi;
            byte[] Icon;
            List<MetadataDataSet.MODES_ObjectTypes_ParamsRow> listParams;
            IParamDefinition tempParamDef;
            MetadataDataSet.MODES_ValueTypesRow mvt;

            foreach (MetadataDataSet.MODES_ParamsRow row in ClientDS_.MODES_Params.Rows)
            {
                p = row;
                // A NULL xmlTag is stored as an empty string.
                tag = "";
                if (!p.IsxmlTagNull())
                    tag = p.xmlTag;

                // Order -1 and an empty description mark these as plain parameters that are not
                // bound to any object type.
                paramDef = new ParamDefinition(p.id, p.name, "", -1, tag, getValueType(p.idValueType), p.idValueType);
                DicParamDefinitionByID.Add(paramDef.Id, paramDef);
                DicParamDefinitionByName.Add(paramDef.Name, paramDef);
                // Linear search for the parameter's value-type row. Only the first match is
                // recorded.
                foreach (MetadataDataSet.MODES_ValueTypesRow mrow in ClientDS_.MODES_ValueTypes.Rows)
                    if (mrow.id == p.idValueType)
                    {
                        DicValueTypeByIDparam.Add(p.id, mrow);
                        break;
                    }
            }

            // Second pass: one GenObjectType per type row, followed by its child
            // MODES_ObjectTypes_Params rows.
            foreach (MetadataDataSet.MODES_ObjectTypesRow row in ClientDS_.MODES_ObjectTypes.Rows)
            {
                // Nullable columns fall back to false, 0, null and an empty string before the type
                // is built.
                Infrangible = false;
                if (!row.IsinfrangibleNull())
                    Infrangible = row.infrangible;
                UseInUi = 0;
                if (!row.IsuseInUINull())
                    UseInUi = row.useInUI;
                Icon = null;
                if (!row.IsiconNull())
                    Icon = row.icon;
                tag = "";
                if (!row.IsxmlTagNull())
                    tag = row.xmlTag;

                goType = new GenObjectType(row.name, row.description, tag, Infrangible, UseInUi, Icon, row.id);
                DicGenObjectTypeByID.Add(goType.Id, goType);

                // Child parameter rows reached through the dataset relation from the type row.
                listParams = row.GetMODES_ObjectTypes_ParamsRows().ToList();
                foreach (MetadataDataSet.MODES_ObjectTypes_ParamsRow paramRow in listParams)
                {
                    //запоминаем максимальный id
                    if (paramRow.id > MaxId)
                        MaxId = paramRow.id;

                    // The _const column splits rows into const definitions and var definitions.
                    // Only var definitions get tasks, default values, areas and a step.
                    if (paramRow._const)
                    {
                        // The parameter named by idParam must exist in MODES_Params, because
                        // tempParamDef is used without a null check.
                        DicParamDefinitionByID.TryGetValue(paramRow.idParam, out tempParamDef);
                        p = ClientDS_.MODES_Params.FindByid(paramRow.idParam);
                        MetadataDataSet.MODES_ValueTypesRow valTypeRow = ClientDS_.MODES_ValueTypes.FindByid(p.idValueType);
                        DateTime? dt2;
                        if (!paramRow.IsdtLive2Null())
                            dt2 = paramRow.dtLive2;
                        else
                            dt2 = null;
                        // Enum values are left null here. Only the copies made by CopyConstParam
                        // get enums, filtered to their date.
                        constParamDefinition = new ConstParamDefinition(paramRow.id, tempParamDef.Id, tempParamDef.Name, paramRow.description, paramRow.order, tempParamDef.XmlTag,
                            tempParamDef.ValueType, tempParamDef.IdValueType, null, paramRow.dtLive1, dt2, getLiveState(paramRow, NowDateUtc));

                        DicConstParamDefinitionByID.Add(paramRow.id, constParamDefinition);
                        DicGenObjectTypeByConstParamDefinition.Add(constParamDefinition, goType);
                        // Live state is judged at NowDateUtc from the top of the fill.
                        if (constParamDefinition.liveState == LiveState.Live)
                            DicLiveConstParamDefinitionByID.Add(paramRow.id, constParamDefinition);
                    }
                    else
                    {
                        DicParamDefinitionByID.TryGetValue(paramRow.idParam, out tempParamDef);
                        p = ClientDS_.MODES_Params.FindByid(paramRow.idParam);
                        MetadataDataSet.MODES_ValueTypesRow valTypeRow = ClientDS_.MODES_ValueTypes.FindByid(p.idValueType);
                        // Area rows for this parameter row. They are stored below for GetAreaStep.
                        var objParms = paramRow.GetMODES_ObjectTypesParams_AreaRows();
                        // Turns the row's task rows into the six task flags passed to the
                        // definition.
                        ObjectTypeParam_TasksInfo tasks = getObjectTypeParam_TasksInfo(paramRow);
                        DateTime? dt2;
                        if (!paramRow.IsdtLive2Null())
                            dt2 = paramRow.dtLive2;
                        else
                            dt2 = null;
                        // Missing defaults become an empty value and source 0.
                        string defVal = "";
                        if (!paramRow.IsdefValNull())
                             defVal = paramRow.defVal;

                        int defSource = 0;
                        if (!paramRow.IsdefSourceNull())
                            defSource = paramRow.defSource;

                        // The value type's name is used when a value-type row exists and its name
                        // is not NULL; otherwise modesTypeName stays null.
                        string modesTypeName = null;
                        MetadataDataSet.MODES_ValueTypesRow valueTypesRow;
                        if (DicValueTypeByIDparam.TryGetValue(tempParamDef.Id, out valueTypesRow))
                        {
                            if (!valueTypesRow.IsnameNull())
                            {
                                modesTypeName = valueTypesRow.name;
                            }
                        }

                        // The cached definition gets a fixed step of 86400. Copies made by
                        // CopyVarParam replace it with the step of the requested area.
                        varParam = new VarParamDefinition(paramRow.id, tempParamDef.Id, tempParamDef.Name, paramRow.description, paramRow.order, tempParamDef.XmlTag,
                            86400, paramRow.input, paramRow.required, paramRow.idSource, tempParamDef.ValueType, tempParamDef.IdValueType,
                            tasks.isVsvgo, tasks.isRsv, tasks.isOu, tasks.isBackVsvgo, tasks.isBackRsv, tasks.isBackOu, defVal, defSource,
                            null, paramRow.dtLive1, dt2, paramRow.dontEditInUI, getLiveState(paramRow, NowDateUtc), modesTypeName);

                        DicVarParamDefinitionByID.Add(paramRow.id, varParam);
                        DicGenObjectTypeByVarParamDefinition.Add(varParam, goType);
                        if (varParam.liveState == LiveState.Live)
                            DicLiveVarParamDefinitionByID.Add(paramRow.id, varParam);
                        // Area rows are cached only for var definitions. GetAreaStep receives null
                        // for const ones.
                        DicAreasByIdObjectTypeParams.Add(paramRow.id, objParms);
                    }
                    // Both const and var rows are cached, so either copy method can look up its
                    // raw row by idOtp.
                    DicDSObjectTypeByID.Add(paramRow.id, paramRow);
                }
            }
            // The flag changes only after both passes finish. If a fill throws partway, the flag
            // stays true and the dictionaries keep what was added so far.
            this.DictionaryesIsEmpty = false;
        }

        /// <summary>
        /// Returns the enum values of a value type that are valid at targetDate. The interval
        /// includes its start and excludes its end. Example: dtLive1 at T and dtLive2 at T+1 day;
        /// targetDate T is included, and targetDate T+1 day is excluded. A value with no dtLive2
        /// stays valid from dtLive1 on.
        /// </summary>
        private IModesEnumCollection getEnums(MetadataDataSet.MODES_ValueTypesRow valueTypeRow, DateTime targetDate)
        {
            ModesEnumCollection EnumCollection = new ModesEnumCollection();

            ModesEnumValue modesEnumItem;
            bool IsNOtAdd;
            foreach (MetadataDataSet.MODES_EnumValuesRow item in valueTypeRow.GetMODES_EnumValuesRows())
            {
                // IsNOtAdd starts true and becomes false only when the date falls inside the
                // value's interval.
                IsNOtAdd = true;
                if (item.IsdtLive2Null())
                {
                    if (item.dtLive1 <= targetDate)
                        IsNOtAdd = false;
                }
                else
                {
                    if (item.dtLive1 <= targetDate && item.dtLive2 > targetDate)
                        IsNOtAdd = false;
                }
                if (!IsNOtAdd)
                {
                    modesEnumItem = new ModesEnumValue();
                    modesEnumItem.Id = item.id;
                    modesEnumItem.Name = item.name;
                    modesEnumItem.Description = item.description;
                    // Each valid value is copied into a new ModesEnumValue with only Id, Name and
                    // Description set.
                    EnumCollection.AddEnumValue(modesEnumItem);
                }
            }
            return EnumCollection;
        }

        /// <summary>
        /// Converts a value-type id into the enum. Ids above 99 are always Enum; 1 to 5 map to
        /// fixed kinds; anything else is UnknownValueType. Example: 150 gives Enum, 3 gives Bool
        /// and 7 gives UnknownValueType.
        /// </summary>
        private ModesValueType getValueType(int idValueType)
        {
            //в словаре DicValueTypeLVarID нет значений для type > 99 поэтому if
            if (idValueType > 99)
                return ModesValueType.Enum;

            switch (idValueType)
            {
                case 1: return ModesValueType.Double;
                case 2: return ModesValueType.Int;
                case 3: return ModesValueType.Bool;
                case 4: return ModesValueType.String;
                case 5: return ModesValueType.DateTime;
                default: return ModesValueType.UnknownValueType;
            }
        }

        /// <summary>
        /// Builds task flags from the parameter row's task rows. A row for a known task marks the
        /// task as used, and its isClient value sets the matching back flag. Task ids other than
        /// the three known ones are ignored. If two rows name the same task, the last one decides
        /// the back flag.
        /// </summary>
        private ObjectTypeParam_TasksInfo getObjectTypeParam_TasksInfo(MetadataDataSet.MODES_ObjectTypes_ParamsRow objTypeParam)
        {
            // All six flags start false, so a parameter with no task rows belongs to no task.
            ObjectTypeParam_TasksInfo tasksInfo = new ObjectTypeParam_TasksInfo();
            tasksInfo.isVsvgo = false; tasksInfo.isBackVsvgo = false;
            tasksInfo.isRsv = false; tasksInfo.isBackRsv = false;
            tasksInfo.isOu = false; tasksInfo.isBackOu = false;

            foreach (MetadataDataSet.MODES_ObjectTypesParams_TaskRow taskRow in objTypeParam.GetMODES_ObjectTypesParams_TaskRows())
            {
                switch (taskRow.idTask)
                {
                    case (int)CalcTasks.VSVGO:
                        {
                            tasksInfo.isVsvgo = true;
                            tasksInfo.isBackVsvgo = taskRow.isClient;
                            break;
                        }
                    case (int)CalcTasks.RSV:
                        {
                            tasksInfo.isRsv = true;
                            tasksInfo.isBackRsv = taskRow.isClient;
                            break;
                        }
                    case (int)CalcTasks.OU:
                        {
                            tasksInfo.isOu = true;
                            tasksInfo.isBackOu = taskRow.isClient;
                            break;
                        }
                    default:
                        break;
                }
            }
            return tasksInfo;
        }

        //поиск шага по idOtp и idArea в массиве areas (выбираем все шаги, которые соответствуют условию)
        private int GetAreaStep(MetadataDataSet.MODES_ObjectTypesParams_AreaRow[] areas, int idOtp, int idArea)
        {
            // Returns the step of the first area row that matches both ids, and 0 when areas is
            // null or nothing matches. Callers treat 0 as "not present in this area".
            if (areas == null)
                return 0;

            foreach (MetadataDataSet.MODES_ObjectTypesParams_AreaRow a in areas)
            {
                if (a.idOtp == idOtp && a.idArea == idArea)
                    return a.step;
            }
            return 0;
        }

        /// <summary>
        /// Sorts a parameter row by its validity interval around targetDate. beforeLive means the
        /// interval has already ended, Live means targetDate is inside it, and afterLive means it
        /// has not started yet. Example with dtLive2 set: dtLive1 at T-2 and dtLive2 at T-1 give
        /// beforeLive at T; dtLive1 at T-1 and dtLive2 at T+1 give Live; dtLive1 at T+1 gives
        /// afterLive.
        /// </summary>
        private LiveState getLiveState(MetadataDataSet.MODES_ObjectTypes_ParamsRow objTypeParam, DateTime targetDate)
        {
            //если dtLive2 НЕ задан
            if (objTypeParam.IsdtLive2Null())
            {
                // With no end date, a start on or before targetDate counts as Live.
                if (objTypeParam.dtLive1 <= targetDate)
                    return LiveState.Live;

                if (objTypeParam.dtLive1 > targetDate)
                    return LiveState.afterLive;
            }
            //если dtLive2 задан
            else
            {
                // Both bounds are strictly earlier than targetDate, so the interval is over.
                if (objTypeParam.dtLive1 < targetDate && objTypeParam.dtLive2 < targetDate)
                    return LiveState.beforeLive;

                // Start inclusive and end exclusive, the same rule getEnums uses.
                if (objTypeParam.dtLive1 <= targetDate && objTypeParam.dtLive2 > targetDate)
                    return LiveState.Live;

                if (objTypeParam.dtLive1 > targetDate)
                    return LiveState.afterLive;
            }
            // Cases no branch above catches end here as Live. For example, dtLive1 before
            // targetDate with dtLive2 exactly equal to targetDate returns Live.
            return LiveState.Live;
        }
        //---------------------------------------------
        //Copy

        //Копируем объекты, чтобы не влиять на содержимое словарей при наполнении коллекции

        private GenObjectType CopyObjectType(IGenObjectType objectType)
        {
            // Only the type's own fields are copied. The parameter collections filled by
            // GetObjectTypeCollection belong to the new object, not to the cached one.
            return new GenObjectType(objectType.Name, objectType.Description, objectType.XmlTag, objectType.IsInfrangible,
                objectType.UseInUI, objectType.RawIcon, objectType.Id);
        }

        /// <summary>
        /// Rebuilds a var definition for one area and date. The raw row found by idOtp supplies a
        /// fresh live state at dt, and the value-type row supplies the enums valid at dt. Step is
        /// the area's step given by the caller.
        /// </summary>
        private VarParamDefinition CopyVarParam(IVarParamDefinition varParam, int idArea, DateTime dt, int step)
        {
            MetadataDataSet.MODES_ObjectTypes_ParamsRow otpRow;
            // The raw row must exist for varParam.idOtp. FillDictionaryes caches one for every
            // definition it creates.
            DicDSObjectTypeByID.TryGetValue(varParam.idOtp, out otpRow);
            MetadataDataSet.MODES_ValueTypesRow valueTypeRow;
            DicValueTypeByIDparam.TryGetValue(otpRow.idParam, out valueTypeRow);
            return new VarParamDefinition(varParam.idOtp, varParam.Id, varParam.Name, varParam.Description, varParam.Order, varParam.XmlTag, step,
                varParam.IsInput, varParam.IsRequired, Convert.ToInt32(varParam.ParamSource), varParam.ValueType, varParam.IdValueType,
                varParam.IsVsvgoParam, varParam.IsRsvParam, varParam.IsOuParam, varParam.IsBackVsvgo, varParam.IsBackRsv, varParam.IsBackOy,
                varParam.DefaultValue, varParam.DefaultValueSource, getEnums(valueTypeRow, dt), varParam.DTLive1, varParam.DTLive2, varParam.DontEditInUI,
                getLiveState(otpRow, dt), varParam.ModesTypeName);
        }

        /// <summary>
        /// Same as CopyVarParam for const definitions: a fresh live state and enums at dt, with
        /// every other field carried over.
        /// </summary>
        private ConstParamDefinition CopyConstParam(IConstParamDefinition constParam, DateTime dt)
        {
            MetadataDataSet.MODES_ObjectTypes_ParamsRow otpRow;
            DicDSObjectTypeByID.TryGetValue(constParam.idOtp, out otpRow);
            MetadataDataSet.MODES_ValueTypesRow valueTypeRow;
            DicValueTypeByIDparam.TryGetValue(otpRow.idParam, out valueTypeRow);
            return new ConstParamDefinition(constParam.idOtp, constParam.Id, constParam.Name, constParam.Description, constParam.Order, constParam.XmlTag,
                constParam.ValueType, constParam.IdValueType, getEnums(valueTypeRow, dt), constParam.DTLive1, constParam.DTLive2, getLiveState(otpRow, dt));
        }

        /// <summary>
        /// Adds one parameter row and its area and task rows to ServiceDS_, then checks the whole
        /// model. If the check returns a message, RejectChanges drops every pending change in
        /// ServiceDS_ and the message is thrown. Otherwise the changes are saved: the result is
        /// true on success or when nothing changed, and false after a rollback when UpdateMetadata
        /// throws. The read caches do not see the new row until ResetCollectionData.
        /// </summary>
        public bool AddVarParam(int idObjectType, int idParam, bool const_, DateTime dt1, DateTime? dt2, bool input, bool required, int? defSource, string defVal,
           int idSource, int order, string description, int[] idAreas, int step, int[] idTasks)
        {
            addVarParam(idObjectType, idParam, const_, dt1, dt2, input, required, defSource, defVal, idSource, order, description, idAreas, step, idTasks);

            var nsiAnalize = new Modes.BusinessLogic.SOInteraction.NSIAnalize(null, null, ServiceDS_, null);
            var errors = "";
            // The check runs for today's local date converted by TimeConverter. Any non-blank
            // result counts as failure.
            var analyzeResult = nsiAnalize.CheckModel(TimeConverter.LocalHqToSystemEx(DateTime.Now.Date), false, out errors);
            if (!string.IsNullOrWhiteSpace(analyzeResult))
            {
                ServiceDS_.RejectChanges();
                throw new Exception(analyzeResult);
            }

            // DataSet.GetChanges returns null when no row is added, changed or deleted, so nothing
            // is sent in that case.
            DataSet hasChanges = ServiceDS_.GetChanges();
            if (hasChanges != null)
            {
                try
                {
                    // After a successful save, AcceptChanges marks the rows unchanged, so the next
                    // GetChanges does not send them again.
                    managerMetadata_.UpdateMetadata((MetadataDataSet)hasChanges, true);
                    ServiceDS_.AcceptChanges();
                    return true;
                }
                catch (Exception ex)
                {
                    ServiceDS_.RejectChanges();
                    return false;
                }
            }
            else return true;
        }

        /// <summary>
        /// Appends rows to ServiceDS_ without saving them, so callers can batch several changes
        /// before one save. The new ids are one more than the largest id among non-deleted rows of
        /// each table. Example: parameter-row ids 3 and 7 give the new row id 8.
        /// </summary>
        private void addVarParam(int idObjectType, int idParam, bool const_, DateTime dt1, DateTime? dt2, bool input, bool required, int? defSource, string defVal, int idSource, int order, string description, int[] idAreas, int step, int[] idTasks)
        {
            //поиск максимального id, котрый ранее ссуществовал в БД; чтобы новый id был валидным, добавлялся в БД
            int maxId = -1;
            foreach (MetadataDataSet.MODES_ObjectTypes_ParamsRow otprow in ServiceDS_.MODES_ObjectTypes_Params.Rows)
            {
                // Reading a field of a row marked Deleted throws in ADO.NET, so deleted rows are
                // skipped in every scan like this one.
                if (otprow.RowState != DataRowState.Deleted)
                {
                    if (otprow.id > maxId)
                        maxId = otprow.id;
                }
            }
            MetadataDataSet.MODES_ObjectTypes_ParamsRow objTypeParamRow = ServiceDS_.MODES_ObjectTypes_Params.NewMODES_ObjectTypes_ParamsRow();
            objTypeParamRow.id = maxId + 1;
            objTypeParamRow._const = const_;
            objTypeParamRow.description = description;
            objTypeParamRow.order = order;
            objTypeParamRow.idObjectType = idObjectType;
            objTypeParamRow.idSource = (int)ParamSource.Local;
            objTypeParamRow.input = input;
            objTypeParamRow.required = required;
            objTypeParamRow.dtLive1 = dt1;
            // A null end date is stored as NULL, which FillDictionaryes reads back as an
            // open-ended interval.
            if (dt2 != null)
                objTypeParamRow.dtLive2 = dt2.Value;
            else
                objTypeParamRow.SetdtLive2Null();
            if (defSource != null)
                objTypeParamRow.defSource = defSource.Value;
            else
                objTypeParamRow.SetdefSourceNull();
            // An empty defVal is stored as NULL. FillDictionaryes turns NULL back into an empty
            // string, so the value survives a round trip.
            if (defVal != "")
                objTypeParamRow.defVal = defVal;
            else
                objTypeParamRow.SetdefValNull();
            objTypeParamRow.idParam = idParam;
            ServiceDS_.MODES_ObjectTypes_Params.AddMODES_ObjectTypes_ParamsRow(objTypeParamRow);

            //получаем максимально id в таблице _Area (аналогично вышесказанному для _Params)
            int areaMaxId = -1;
            // The area-row ids are counted separately from the parameter-row ids and are also
            // taken from non-deleted rows only.
            foreach (MetadataDataSet.MODES_ObjectTypesParams_AreaRow areaRow in ServiceDS_.MODES_ObjectTypesParams_Area.Rows)
            {
                if (areaRow.RowState != DataRowState.Deleted)
                {
                    if (areaRow.id > areaMaxId)
                        areaMaxId = areaRow.id;
                }
            }
            foreach (int idArea in idAreas)
            {
                MetadataDataSet.MODES_ObjectTypesParams_AreaRow objTypesParamsAreaRow = ServiceDS_.MODES_ObjectTypesParams_Area.NewMODES_ObjectTypesParams_AreaRow();
                // The step depends on the area and the step flag. Area 0 gets 86400 when step is 1
                // and 3600 otherwise; area 1 gets 86400 or 1800. Example: idAreas {0,1} with step
                // 0 and a largest area id of 20 give rows 21 (step 3600) and 22 (step 1800).
                switch (idArea)
                {
                    case 0:
                        objTypesParamsAreaRow.id = areaMaxId + 1;//ID добавляется для SQL-ки 
                        // The counter is raised after each use, so several areas in one call get
                        // consecutive, distinct ids.
                        areaMaxId++;
                        objTypesParamsAreaRow.idArea = idArea;
                        objTypesParamsAreaRow.idOtp = objTypeParamRow.id;
                        if (step == 1)
                            objTypesParamsAreaRow.step = 86400;
                        else
                            objTypesParamsAreaRow.step = 3600;
                        break;
                    case 1:
                        objTypesParamsAreaRow.id = areaMaxId + 1;//ID добавляется для SQL-ки 
                        areaMaxId++;
                        objTypesParamsAreaRow.idArea = idArea;
                        objTypesParamsAreaRow.idOtp = objTypeParamRow.id;
                        if (step == 1)
                            objTypesParamsAreaRow.step = 86400;
                        else
                            objTypesParamsAreaRow.step = 1800;
                        break;
                    default:
                        break;
                }
                ServiceDS_.MODES_ObjectTypesParams_Area.AddMODES_ObjectTypesParams_AreaRow(objTypesParamsAreaRow);
            }


            //получаем максимально id в таблице _Task (аналогично вышесказанному для _Params)
            int taskMaxId = -1;
            // Task rows get consecutive ids after the largest existing one. Each points at the new
            // parameter row, with isClient false.
            foreach (MetadataDataSet.MODES_ObjectTypesParams_TaskRow taskRow in ServiceDS_.MODES_ObjectTypesParams_Task.Rows)
            {
                if (taskRow.RowState != DataRowState.Deleted)
                {
                    if (taskRow.id > taskMaxId)
                        taskMaxId = taskRow.id;
                }
            }
            foreach (int idTask in idTasks)
            {
                MetadataDataSet.MODES_ObjectTypesParams_TaskRow objTypesParamTaskRow = ServiceDS_.MODES_ObjectTypesParams_Task.NewMODES_ObjectTypesParams_TaskRow();
                objTypesParamTaskRow.id = taskMaxId + 1;//ID добавляется для SQL-ки 
                taskMaxId++;
                objTypesParamTaskRow.idTask = idTask;
                objTypesParamTaskRow.idOtp = objTypeParamRow.id;
                objTypesParamTaskRow.isClient = false;
                ServiceDS_.MODES_ObjectTypesParams_Task.AddMODES_ObjectTypesParams_TaskRow(objTypesParamTaskRow);
            }
        }

        /// <summary>
        /// Adds one MODES_Params row and saves it at once. The new id is never below 10001: a
        /// largest id of 42 gives 10001, and a largest id of 10005 gives 10006. Unlike the
        /// object-type parameter scans, this scan does not check RowState. It returns true on
        /// success or no change, and false after RejectChanges when UpdateMetadata throws.
        /// </summary>
        public bool AddParam(string paramName, int paramIdValueType, string paramXmlTag)
        {
            //поиск максимального id, котрый ранее ссуществовал в БД; чтобы новый id био больше него
            int maxId = -1;
            foreach (MetadataDataSet.MODES_ParamsRow paramRow in ServiceDS_.MODES_Params.Rows)
            {
                if (paramRow.id > maxId)
                    maxId = paramRow.id;
            }

            MetadataDataSet.MODES_ParamsRow dr = ServiceDS_.MODES_Params.NewMODES_ParamsRow();
            if (maxId < 10000)
                dr.id = 10001;
            else
                dr.id = maxId + 1;
            dr.name = paramName;
            dr.idValueType = paramIdValueType;
            dr.xmlTag = paramXmlTag;


            ServiceDS_.MODES_Params.AddMODES_ParamsRow(dr);

            DataSet hasChanges = ServiceDS_.GetChanges();
            if (hasChanges != null)
            {
                try
                {
                    managerMetadata_.UpdateMetadata((MetadataDataSet)hasChanges, true);
                    ServiceDS_.AcceptChanges();
                    return true;
                }
                catch (Exception ex)
                {
                    ServiceDS_.RejectChanges();
                    return false;
                }
            }
            else return true;
        }

        /// <summary>
        /// Marks the first parameter row with the given id as deleted and saves it. If no row has
        /// that id, nothing is marked. There is no catch here: an UpdateMetadata exception reaches
        /// the caller before AcceptChanges, and the delete stays pending in ServiceDS_.
        /// </summary>
        public void DelParam(int id)
        {
            foreach (MetadataDataSet.MODES_ParamsRow paramRow in ServiceDS_.MODES_Params.Rows)
            {
                if (paramRow.id == id)
                {
                    paramRow.Delete();
                    break;
                }
            }

            DataSet hasChanges = ServiceDS_.GetChanges();
            if (hasChanges != null)
                managerMetadata_.UpdateMetadata((MetadataDataSet)hasChanges, true);
            ServiceDS_.AcceptChanges();
        }

        /// <summary>
        /// Deletes one object-type parameter with its task and area rows and saves at once. No
        /// model check runs here, unlike AddVarParam and EditParam. On a save failure the pending
        /// changes are rejected and the exception is rethrown.
        /// </summary>
        public void DelVarParam(int idObjectTypeParam)
        {
            delVarParam(idObjectTypeParam);

            DataSet hasChanges = ServiceDS_.GetChanges();
            if (hasChanges != null)
            {
                try
                {
                    managerMetadata_.UpdateMetadata((MetadataDataSet)hasChanges, true);
                    ServiceDS_.AcceptChanges();
                }
                catch (Exception ex)
                {
                    ServiceDS_.RejectChanges();
                    throw;
                }
            }
        }

        /// <summary>
        /// Task and area rows are matched by idOtp and deleted before the parameter row itself.
        /// Delete on a row that is already accepted only marks it, so the loops can keep
        /// enumerating and the rows stay until AcceptChanges.
        /// </summary>
        private void delVarParam(int idObjectTypeParam)
        {
            foreach (MetadataDataSet.MODES_ObjectTypesParams_TaskRow taskRow in ServiceDS_.MODES_ObjectTypesParams_Task.Rows)
            {
                if (taskRow.RowState != DataRowState.Deleted)
                {
                    if (taskRow.idOtp == idObjectTypeParam)
                    {
                        taskRow.Delete();
                    }
                }
            }
            foreach (MetadataDataSet.MODES_ObjectTypesParams_AreaRow areaRow in ServiceDS_.MODES_ObjectTypesParams_Area.Rows)
            {
                if (areaRow.RowState != DataRowState.Deleted)
                {
                    if (areaRow.idOtp == idObjectTypeParam)
                    {
                        areaRow.Delete();
                    }
                }
            }
            foreach (MetadataDataSet.MODES_ObjectTypes_ParamsRow otpRow in ServiceDS_.MODES_ObjectTypes_Params.Rows)
            {
                if (otpRow.RowState != DataRowState.Deleted)
                {
                    if (otpRow.id == idObjectTypeParam)
                    {
                        otpRow.Delete();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Applies a batch of edits to ServiceDS_ and then validates and saves them once. Each
        /// entry is handled by its first set flag, in the order added, deleted, edited; an entry
        /// with no flag set is ignored. A failed model check throws its message after RejectChanges
        /// has undone the whole batch. A failed save also rolls back everything and rethrows.
        /// </summary>
        public void EditParam(VarParamPropertyes[] VarReincornations)
        {
            foreach (var varReinc in VarReincornations)
            {
                if (varReinc.isAdded)
                {
                    addVarParam(varReinc.idObjectType, varReinc.idParam, varReinc.const_, varReinc.dt1, varReinc.dt2, varReinc.isInput, varReinc.isRequired,
                        varReinc.defSource, varReinc.defVal, varReinc.idSource, varReinc.order, varReinc.description,
                        varReinc.idAreas, varReinc.stepType, varReinc.idTasks);
                }
                else if (varReinc.isDeleted)
                {
                    // For a deleted entry, id is the row id of the object-type parameter, as
                    // GetAllVarReincarnations fills it.
                    delVarParam(varReinc.id);
                }
                else if (varReinc.isEdited)
                {
                    editVarParam(varReinc.id, varReinc.dt1, varReinc.dt2, varReinc.isInput, varReinc.isRequired,
                        varReinc.defSource, varReinc.defVal, varReinc.idSource, varReinc.order, varReinc.description, varReinc.idAreas,
                        varReinc.stepType, varReinc.idTasks);
                }
            }

            // The check runs once over the combined result of all entries, so a batch that is
            // valid only as a whole is accepted.
            var nsiAnalize = new Modes.BusinessLogic.SOInteraction.NSIAnalize(null, null, ServiceDS_, null);
            var errors = "";
            var analyzeResult = nsiAnalize.CheckModel(TimeConverter.LocalHqToSystemEx(DateTime.Now.Date), false,out errors);
            if (!string.IsNullOrWhiteSpace(analyzeResult))
            {
                ServiceDS_.RejectChanges();
                throw new Exception(analyzeResult);
            }


            DataSet hasChanges = ServiceDS_.GetChanges();
            if (hasChanges != null)
            {
                try
                {
                    managerMetadata_.UpdateMetadata((MetadataDataSet)hasChanges, true);
                    ServiceDS_.AcceptChanges();
                }
                catch (Exception ex)
                {
                    ServiceDS_.RejectChanges();
                    throw;
                }
            }
        }

        /// <summary>
        /// Updates the row's editable fields, then brings its area and task rows in line with
        /// idAreas and idTasks. Rows not listed are deleted, listed rows have their step refreshed,
        /// and missing ones are added. The parameter, its type and its const flag are left
        /// unchanged. Example: the row has area 0, and the call passes idAreas {1} with step 0, so
        /// the area-0 row is deleted and a new area-1 row with step 1800 is added.
        /// </summary>
        private void editVarParam(int idOTP, DateTime dt1, DateTime? dt2, bool input, bool required, int? defSource, string defVal,
            int idSource, int order, string description, int[] idAreas, int step, int[] idTasks)
        {
            foreach (MetadataDataSet.MODES_ObjectTypes_ParamsRow otpRow in ServiceDS_.MODES_ObjectTypes_Params.Rows)
            {
                if (otpRow.RowState != DataRowState.Deleted)
                {
                    // Parameter-row ids are unique, so at most one row receives the new values.
                    if (otpRow.id == idOTP)
                    {
                        otpRow.description = description;
                        otpRow.order = order;
                        otpRow.idSource = (int)ParamSource.Local;
                        otpRow.input = input;
                        otpRow.required = required;
                        otpRow.dtLive1 = dt1;
                        if (dt2 != null)
                            otpRow.dtLive2 = dt2.Value;
                        else
                            otpRow.SetdtLive2Null();
                        if (defSource != null)
                            otpRow.defSource = defSource.Value;
                        else
                            otpRow.SetdefSourceNull();
                        if (defVal != "")
                            otpRow.defVal = defVal;
                        else
                            otpRow.SetdefValNull();
                    }
                }
            }
            //получаем максимальный id в таблице _Area (чтобы потом его можно было использовать при добавлении новой строки в таблицу)
            int areaMaxId = -1;
            // The largest area id is read before anything is deleted or added here, so new area
            // rows get ids above every non-deleted row that existed at the start.
            foreach (MetadataDataSet.MODES_ObjectTypesParams_AreaRow areaRow in ServiceDS_.MODES_ObjectTypesParams_Area.Rows)
            {
                if (areaRow.RowState != DataRowState.Deleted)
                {
                    if (areaRow.id > areaMaxId)
                        areaMaxId = areaRow.id;
                }
            }
            //ищем есть ли у нас что-то удаленное по сравнению с БД
            foreach (MetadataDataSet.MODES_ObjectTypesParams_AreaRow areaRow in ServiceDS_.MODES_ObjectTypesParams_Area.Rows)
            {
                if (areaRow.RowState != DataRowState.Deleted)
                {
                    if (areaRow.idOtp == idOTP)
                    {
                        bool isFind = false;
                        foreach (int idArea in idAreas)
                        {
                            if (idArea == areaRow.idArea)
                            {
                                // The step of a kept row is recomputed with the same mapping
                                // addVarParam uses, so a change of step flag reaches existing
                                // areas too.
                                switch (idArea)
                                {
                                    case 0:
                                        if (step == 1)
                                            areaRow.step = 86400;
                                        else
                                            areaRow.step = 3600;
                                        break;
                                    case 1:
                                        if (step == 1)
                                            areaRow.step = 86400;
                                        else
                                            areaRow.step = 1800;
                                        break;
                                    default:
                                        break;
                                }
                                isFind = true;
                                break;
                            }
                        }
                        // An area row whose idArea is not in idAreas is marked deleted.
                        if (!isFind)
                        {
                            areaRow.Delete();
                        }
                    }
                }
            }
            //ищем что нам надо добавить
            foreach (int idArea in idAreas)
            {
                bool isFind = false;
                foreach (MetadataDataSet.MODES_ObjectTypesParams_AreaRow areaRow in ServiceDS_.MODES_ObjectTypesParams_Area.Rows)
                {
                    if (areaRow.RowState != DataRowState.Deleted)
                    {
                        if (areaRow.idOtp == idOTP && areaRow.idArea == idArea)
                        {
                            isFind = true;
                            break;
                        }
                    }
                }
                if (!isFind)
                {
                    MetadataDataSet.MODES_ObjectTypesParams_AreaRow areaRow = ServiceDS_.MODES_ObjectTypesParams_Area.NewMODES_ObjectTypesParams_AreaRow();
                    switch (idArea)
                    {
                        case 0:
                            areaRow.id = areaMaxId + 1;//ID добавляется для SQL-ки 
                            areaMaxId++;
                            areaRow.idArea = idArea;
                            areaRow.idOtp = idOTP;
                            if (step == 1)
                                areaRow.step = 86400;
                            else
                                areaRow.step = 3600;
                            break;
                        case 1:
                            areaRow.id = areaMaxId + 1;
                            areaMaxId++;
                            areaRow.idArea = idArea;
                            areaRow.idOtp = idOTP;
                            if (step == 1)
                                areaRow.step = 86400;
                            else
                                areaRow.step = 1800;
                            break;
                        default:
                            break;
                    }
                    ServiceDS_.MODES_ObjectTypesParams_Area.AddMODES_ObjectTypesParams_AreaRow(areaRow);
                }
            }

            //получаем максимально id в таблице _Task (аналогично вышесказанному для _Area)
            int taskMaxId = -1;
            // Task rows follow the same pattern as areas, except that a kept task row has nothing
            // to update.
            foreach (MetadataDataSet.MODES_ObjectTypesParams_TaskRow taskRow in ServiceDS_.MODES_ObjectTypesParams_Task.Rows)
            {
                if (taskRow.RowState != DataRowState.Deleted)
                {
                    if (taskRow.id > taskMaxId)
                        taskMaxId = taskRow.id;
                }
            }
            //ищем есть ли у нас что-то удаленное по сравнению с БД
            foreach (MetadataDataSet.MODES_ObjectTypesParams_TaskRow taskRow in ServiceDS_.MODES_ObjectTypesParams_Task.Rows)
            {
                if (taskRow.RowState != DataRowState.Deleted)
                {
                    if (taskRow.idOtp == idOTP)
                    {
                        bool isFind = false;
                        foreach (int idTask in idTasks)
                        {
                            if (taskRow.idTask == idTask)
                            {
                                isFind = true;
                                break;
                            }
                        }
                        if (!isFind)
                        {
                            taskRow.Delete();
                        }
                    }
                }
            }
            //ищем что нам надо добавить
            foreach (int idTask in idTasks)
            {
                bool isFind = false;
                foreach (MetadataDataSet.MODES_ObjectTypesParams_TaskRow taskRow in ServiceDS_.MODES_ObjectTypesParams_Task.Rows)
                {
                    if (taskRow.RowState != DataRowState.Deleted)
                    {
                        if (taskRow.idOtp == idOTP && taskRow.idTask == idTask)
                        {
                            isFind = true;
                            break;
                        }
                    }
                }
                if (!isFind)
                {
                    // New task rows always get isClient false, so the back flag from
                    // getObjectTypeParam_TasksInfo is false for tasks added here.
                    MetadataDataSet.MODES_ObjectTypesParams_TaskRow taskRow = ServiceDS_.MODES_ObjectTypesParams_Task.NewMODES_ObjectTypesParams_TaskRow();
                    taskRow.id = taskMaxId + 1;//ID добавляется для SQL-ки 
                    taskMaxId++;
                    taskRow.idTask = idTask;
                    taskRow.idOtp = idOTP;
                    taskRow.isClient = false;
                    ServiceDS_.MODES_ObjectTypesParams_Task.AddMODES_ObjectTypesParams_TaskRow(taskRow);
                }
            }
        }

        /// <summary>
        /// Lists every var row of one type and one name that has a non-zero step in idArea, as
        /// editable VarParamPropertyes with all change flags cleared. Callers can set a flag on an
        /// entry and pass the list to EditParam. Each entry comes from a copy made at
        /// DateTime.UtcNow, so it gets a fresh live state and enums.
        /// </summary>
        public List<VarParamPropertyes> GetAllVarReincarnations(int idObjectType, string paramName, int idArea)
        {
            if (DictionaryesIsEmpty)
                FillDictionaryes(this.manager_);
            List<VarParamPropertyes> paramList = new List<VarParamPropertyes>();

            VarParamPropertyes varParamPropertyes;
            foreach (KeyValuePair<IVarParamDefinition, IGenObjectType> varItem in this.DicGenObjectTypeByVarParamDefinition)
            {
                // The type is matched by Id on the owner taken from the fill, and the name by
                // exact string comparison.
                if (varItem.Value.Id == idObjectType)
                {

                    if (varItem.Key.Name == paramName)
                    {
                        MetadataDataSet.MODES_ObjectTypesParams_AreaRow[] areas;
                        DicAreasByIdObjectTypeParams.TryGetValue(varItem.Key.idOtp, out areas);
                        int step = GetAreaStep(areas, varItem.Key.idOtp, idArea);
                        if (step != 0)
                        {
                            VarParamDefinition varReinc = CopyVarParam(varItem.Key, idArea, DateTime.UtcNow, step);

                            varParamPropertyes = new VarParamPropertyes();
                            varParamPropertyes.id = varReinc.idOtp;
                            varParamPropertyes.idObjectType = idObjectType;
                            IParamDefinition param;
                            // idParam is resolved through the name index. The name must exist
                            // there, because param is used without a null check.
                            DicParamDefinitionByName.TryGetValue(paramName, out param);
                            varParamPropertyes.idParam = param.Id;
                            varParamPropertyes.idSource = Convert.ToInt32(varReinc.ParamSource);
                            varParamPropertyes.const_ = false;
                            varParamPropertyes.isInput = varReinc.IsInput;
                            varParamPropertyes.isRequired = varReinc.IsRequired;
                            varParamPropertyes.defSource = varReinc.DefaultValueSource.Value;
                            varParamPropertyes.defVal = varReinc.DefaultValue;
                            varParamPropertyes.dt1 = varReinc.DTLive1;
                            varParamPropertyes.dt2 = varReinc.DTLive2;
                            // Dates become local short-date strings for display. An open end date
                            // is shown as "...".
                            varParamPropertyes.dt1Str = varParamPropertyes.dt1.ToLocalTime().ToShortDateString();
                            if (varParamPropertyes.dt2 != null)
                                varParamPropertyes.dt2Str = varParamPropertyes.dt2.Value.ToLocalTime().ToShortDateString();
                            else
                                varParamPropertyes.dt2Str = "...";
                            varParamPropertyes.order = varReinc.Order;
                            varParamPropertyes.description = varReinc.Description;
                            List<int> idAreas = new List<int>();
                            // areas is not null here, because a non-zero step needs a matching
                            // row. All area rows of the parameter are listed, not only idArea.
                            foreach (MetadataDataSet.MODES_ObjectTypesParams_AreaRow row in areas)
                                idAreas.Add(row.idArea);
                            List<int> idTasks = new List<int>();
                            // Only the three task-membership flags become task ids. The back flags
                            // are not carried over.
                            if (varReinc.IsVsvgoParam)
                                idTasks.Add((int)CalcTasks.VSVGO);
                            if (varReinc.IsRsvParam)
                                idTasks.Add((int)CalcTasks.RSV);
                            if (varReinc.IsOuParam)
                                idTasks.Add((int)CalcTasks.OU);
                            varParamPropertyes.idAreas = idAreas.ToArray();
                            varParamPropertyes.idTasks = idTasks.ToArray();

                            // This reverses the mapping in addVarParam and editVarParam: a step of
                            // 86400 gives stepType 1, and any other step gives 0. Example: an
                            // area-1 step of 1800 gives stepType 0, and passing it back through
                            // EditParam writes 1800 again.
                            if (step == 86400)
                                varParamPropertyes.stepType = 1;
                            else
                                varParamPropertyes.stepType = 0;
                            // All three flags start false, so EditParam skips the entry until the
                            // caller sets one.
                            varParamPropertyes.isAdded = false;
                            varParamPropertyes.isEdited = false;
                            varParamPropertyes.isDeleted = false;

                            paramList.Add(varParamPropertyes);
                        }
                    }
                }
            }
            return paramList;
        }
    }

}
