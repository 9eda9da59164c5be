/*
 * Turns metadata and storage datasets into the in-memory object model. GetObjectTypes reads the
 * metadata tables into object types, and attaches to each type its constant and variable parameter
 * definitions in display order. ConvertFromDataSetToGenObjects builds the object forest from the
 * storage rows: roots first, then each root's subtree in parallel, then constant parameters and
 * their values, variable parameters, per-root filtering and optionally the stored values.
 * GetVarParam builds one typed variable parameter with a default value and, on request, an array
 * of per-interval values read from ModesStorageExtended lookup dictionaries. The storage
 * dictionaries are shared by all of this code and are only read here.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Modes.DataAccess;
using System.Data;
using System.Diagnostics.Contracts;
using System.Threading.Tasks;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Renteza.Modes.Component.NSI.Private;
namespace Modes.BusinessLogic
{
    public partial class ManagerModel : IManagerModel
    {
        #region Private Methods

        /// <summary>
        /// Adds every object type first, because the parameter loop below finds a type through
        /// result[p1.idObjectType]. Each ToDictionary throws on a duplicate key, and any lookup of
        /// a parameter, area or type that is missing throws KeyNotFoundException.
        /// </summary>
        private GenObjectTypeCollection GetObjectTypes(MetadataDataSet metadataDataset)
        {
            GenObjectTypeCollection result = new GenObjectTypeCollection();

            // Null columns are mapped to defaults: infrangible stays null, useInUI becomes 0 and
            // icon becomes null. The lazy Select runs only once, inside the foreach below.
            IEnumerable<GenObjectType> genObgTypes = metadataDataset.MODES_ObjectTypes.Select(n => new GenObjectType(name: n.name,
                description: n.description, xmlTag: n.xmlTag, infrangible: n.IsinfrangibleNull() ? null : (bool?)n.infrangible,
                useInUI: n.IsuseInUINull() ? 0 : n.useInUI, rawIcon: n.IsiconNull() ? null : n.icon, id: n.id));

            foreach (GenObjectType o in genObgTypes)
            {
                result.AddObjectType(o);
            }

            // Making lists from Object type parameters using tasks
            Dictionary<int, List<MetadataDataSet.MODES_ObjectTypesParams_TaskRow>> otpTasks = new Dictionary<int, List<MetadataDataSet.MODES_ObjectTypesParams_TaskRow>>();
            // The key is idOtp, the id of the parameter link, which is matched against p1.id in
            // the parameter loop, so each variable parameter finds its task rows in one lookup.
            foreach (MetadataDataSet.MODES_ObjectTypesParams_TaskRow taskRow in metadataDataset.MODES_ObjectTypesParams_Task)
            {
                List<MetadataDataSet.MODES_ObjectTypesParams_TaskRow> taskList;
                if (otpTasks.TryGetValue(taskRow.idOtp, out taskList))
                {
                    taskList.Add(taskRow);
                }
                else
                {
                    taskList = new List<MetadataDataSet.MODES_ObjectTypesParams_TaskRow>();
                    taskList.Add(taskRow);
                    otpTasks.Add(taskRow.idOtp, taskList);
                }
            }

            // Словарь id типа значения
            Dictionary<int, MetadataDataSet.MODES_ValueTypesRow> valueTypes = metadataDataset.MODES_ValueTypes.ToDictionary(n => n.id);

            // Словарь: id параметра типа объекта, строка интервала
            Dictionary<int, MetadataDataSet.MODES_ObjectTypesParams_AreaRow> areaIndexes = metadataDataset.MODES_ObjectTypesParams_Area.ToDictionary(n => n.idOtp);

            // Each parameter link takes its value type id, name and xmlTag from this dictionary,
            // so a link whose idParam has no MODES_Params row throws.
            Dictionary<int, MetadataDataSet.MODES_ParamsRow> paramsDic = metadataDataset.MODES_Params.ToDictionary(n => n.id);

            // Values of enuenerations
            Dictionary<int, MetadataDataSet.MODES_EnumValuesRow[]> enumValueTypes = metadataDataset.MODES_EnumValues.GroupBy(n => n.idValueType).ToDictionary(n => n.Key, k => k.ToArray());

            // Links with a null order sort last through Int32.MaxValue, and OrderBy is stable, so
            // ties keep their table order. For example, orders 2, null, 1 are added as 1, 2, null,
            // and the definitions reach their collections in this order.
            IOrderedEnumerable<MetadataDataSet.MODES_ObjectTypes_ParamsRow> sortedParams =
                Enumerable.OrderBy(metadataDataset.MODES_ObjectTypes_Params, n => n.IsorderNull() ? Int32.MaxValue : n.order);

            foreach (MetadataDataSet.MODES_ObjectTypes_ParamsRow p1 in sortedParams)
            {
                // Ids 1 to 5 are the base types, and any other id is treated as Enum. In that case
                // the id itself names the enum type, so id 17 takes its values from the
                // MODES_EnumValues rows whose idValueType is 17.
                int idValueTypeTmp = paramsDic[p1.idParam].idValueType;
                ModesValueType modesValueType;
                switch (idValueTypeTmp)
                {
                    case 1: modesValueType = ModesValueType.Double;
                        break;
                    case 2: modesValueType = ModesValueType.Int;
                        break;
                    case 3: modesValueType = ModesValueType.Bool;
                        break;
                    case 4: modesValueType = ModesValueType.String;
                        break;
                    case 5: modesValueType = ModesValueType.DateTime;
                        break;
                    default: modesValueType = ModesValueType.Enum;
                        break;
                }

                // A null order is passed on as 0, even though the sort above placed that link
                // last.
                int order = 0;

                if (!p1.IsorderNull())
                {
                    order = p1.order;
                }

                // Список значений перечисления
                ModesEnumCollection enumValues = null;

                // Тип значения параметра
                string modesValueTypeName = null;

                MetadataDataSet.MODES_ValueTypesRow valueRow;

                // The type name stays null when the value type row is absent or its name is null,
                // and it is passed only to variable definitions.
                if (valueTypes.TryGetValue(idValueTypeTmp, out valueRow))
                {
                    if (!valueRow.IsnameNull())
                    {
                        modesValueTypeName = valueRow.name;
                    }
                }

                // Если тип значения - перечисление, добавляем его список
                if (modesValueType == ModesValueType.Enum)
                {
                    // An enum parameter always gets a collection, which is empty when no value
                    // rows exist, while every other type gets null.
                    enumValues = new ModesEnumCollection();
                    MetadataDataSet.MODES_EnumValuesRow[] enumValRows = null;
                    if (enumValueTypes.TryGetValue(idValueTypeTmp, out enumValRows))
                    {
                        foreach (MetadataDataSet.MODES_EnumValuesRow enumRow in enumValRows)
                        {
                            ModesEnumValue val = new ModesEnumValue { Id = enumRow.id, Name = enumRow.name, Description = enumRow.description };
                            enumValues.AddEnumValue(val);
                        }
                    }
                }

                // The _const flag decides the target: constant definitions go to the type's
                // ConstParams and the others to VarParams. Both casts expect the concrete
                // collection classes.
                if (p1._const)
                {
                    // dtLive2 may be null, while dtLive1 is read without a null check.
                    DateTime? dtLive2 = null;
                    if (!p1.IsdtLive2Null())
                        dtLive2 = p1.dtLive2;
                    ConstParamDefinition p = new ConstParamDefinition(p1.id, p1.idParam, paramsDic[p1.idParam].name, p1.description, order, paramsDic[p1.idParam].xmlTag, modesValueType,
                        idValueTypeTmp, enumValues, p1.dtLive1, dtLive2, LiveState.Loaded);
                    ((ConstParamDefenitionCollection)result[p1.idObjectType].ConstParams).AddConstParam(p);
                }
                else
                {
                    // Task ids 0, 1 and 2 set their own pair of flags, and any other id is
                    // ignored. Each back flag copies isClient from its task row, so when one task
                    // appears in several rows the last row wins.
                    bool isVsvgo = false;
                    bool isRsv = false;
                    bool isOu = false;
                    bool isBackVsvgo = false;
                    bool isBackRsv = false;
                    bool isBackOu = false;

                    // Works with otpTasks dictionary
                    List<MetadataDataSet.MODES_ObjectTypesParams_TaskRow> tasks;
                    if (otpTasks.TryGetValue(p1.id, out tasks))
                    {
                        foreach (MetadataDataSet.MODES_ObjectTypesParams_TaskRow taskRow in tasks)
                        {
                            switch (taskRow.idTask)
                            {
                                case 0:
                                    isVsvgo = true;
                                    isBackVsvgo = taskRow.isClient;
                                    break;
                                case 1:
                                    isRsv = true;
                                    isBackRsv = taskRow.isClient;
                                    break;
                                case 2:
                                    isOu = true;
                                    isBackOu = taskRow.isClient;
                                    break;
                            }
                        }
                    }
                    DateTime? dtLive2 = null;
                    if (!p1.IsdtLive2Null())
                        dtLive2 = p1.dtLive2;
                    // Every variable link needs a MODES_ObjectTypesParams_Area row keyed by its
                    // id, or the lookup throws. The step is the interval length in seconds, which
                    // GetVarParam divides into a day.
                    VarParamDefinition p = new VarParamDefinition(p1.id, p1.idParam, paramsDic[p1.idParam].name, p1.description, order, paramsDic[p1.idParam].xmlTag, areaIndexes[p1.id].step, p1.input,
                        p1.required, p1.idSource, modesValueType, idValueTypeTmp, isVsvgo, isRsv, isOu, isBackVsvgo, isBackRsv, isBackOu, p1.defVal,
                        p1.IsdefSourceNull() ? null : (int?)p1.defSource, enumValues, p1.dtLive1, dtLive2, p1.dontEditInUI, LiveState.Loaded, modesValueTypeName);
                    ((VarParamCollection)result[p1.idObjectType].VarParams).AddVarParam(p);

                }
            }

            return result;
        }

        /// <summary>
        /// Walks the tree depth-first, calling NewVarParams on a node before its children and
        /// passing setData down unchanged.
        /// </summary>
        private void SetVarProperties(GenObject genObj, bool setData)
        {
            genObj.NewVarParams(setData);
            foreach (GenObject gobj in genObj.Children)
            {
                SetVarProperties(gobj, setData);
            }
        }

        /// <summary>
        /// Attaches the children of genObj and recurses into each of them. objChildren maps a
        /// parent's inner id to its children's inner ids, and allObjs maps an inner id to its row,
        /// so both are keyed by inner and not by id. The method only reads the shared dictionaries
        /// and changes only its own subtree.
        /// </summary>
        private void SetSubTree(ModesStorageExtended storageExtended, GenObject genObj, IGenObjectTypeCollection objTypes,
            Dictionary<int, List<int>> objChildren, Dictionary<int, ModesStorageDataSet.MODES_ObjectsRow> allObjs)
        {
            List<int> childList;
            if (objChildren.TryGetValue(genObj.IdInner, out childList))
            {
                List<GenObject> children = new List<GenObject>();
                foreach (int child in childList)
                {
                    ModesStorageDataSet.MODES_ObjectsRow row = allObjs[child];
                    // Each child is built like a root: a null order becomes 0 and the type is
                    // looked up by idObjectType.
                    GenObject go = new GenObject(row.name, row.description, objTypes[row.idObjectType], row.IsorderNull() ? 0 : row.order, row.id, row.inner);
                    children.Add(go);
                }

                // Children are sorted by order, then description, then type id, and each one is
                // attached before its own subtree is built, so every level keeps this order.
                foreach (GenObject n in children.OrderBy(n => new GenObjSortKey { Order = n.Order, Name = n.Description, IdObjectType = n.GenObjType.Id }))
                {
                    genObj.AddChild(n);
                    SetSubTree(storageExtended, n, objTypes, objChildren, allObjs);
                }
            }
        }

        /// <summary>
        /// Not recursive: the caller passes the flattened list of all objects.
        /// </summary>
        private void SetConstProperties(IEnumerable<GenObject> genObjs)
        {
            foreach (GenObject genObj in genObjs)
            {
                genObj.NewConstParams();
            }
        }

        /// <summary>
        /// Builds the typed variable parameter idParam for genObj. The step comes from the area row
        /// of the parameter link, and the day holds 86400 / step slots, so a step of 3600 gives 24
        /// slots and a step of 1800 gives 48. With fillData false the values stay null and only the
        /// default is resolved.
        /// </summary>
        private VarParam GetVarParam(ModesStorageExtended storageExtended, DateTime date, int idParam, GenObject genObj, bool fillData)
        {
            // Constant parameters keyed by Id let a default of kind ConstParam find its source. A
            // duplicate Id throws.
            Dictionary<int, IConstParam> constParams = genObj.ConstParams.ToDictionary(n => n.Id);

            // Const = false selects the variable link of this object type and parameter, and the
            // lookup throws when no such link exists.
            ParamLinkKey paramLinkKey = new ParamLinkKey { IdObjectType = ((GenObjectType)genObj.GenObjType).Id, IdParam = idParam, Const = false };

            ModesStorageDataSet.MODES_ObjectTypes_ParamsRow paramLinkRow = storageExtended.ParamLinkDic[paramLinkKey];
            int step = storageExtended.ObjectTypeParamAreaDic[paramLinkRow.id].step;
            // Integer division drops any remainder when step does not divide 86400, and a step of
            // 0 throws DivideByZeroException.
            int intervalsCount = (3600 * 24) / step;

            ModesStorageDataSet.MODES_ParamsRow paramRow = storageExtended.ParamsDic[idParam];

            int idValueType = paramRow.idValueType;

            ModesStorageDataSet.MODES_VarValRow[] varValuesRows = null;

            {
                // The stored rows are keyed by the object's inner id and the parameter. When there
                // are none, varValuesRows stays null and is handled below.
                ParamKey paramKey = new ParamKey { IdObject = genObj.IdInner, IdParam = idParam };

                storageExtended.VarValuesListDic.TryGetValue(paramKey, out varValuesRows);
            }

            // Rows marked Deleted are skipped, because reading a deleted DataRow's columns throws.
            // With no rows the sequence is empty and every slot stays unset.
            IEnumerable<ModesStorageDataSet.MODES_VarValRow> varValuesRowsFilter = varValuesRows == null ? new List<ModesStorageDataSet.MODES_VarValRow>() :
                varValuesRows.Where(row => row.RowState != DataRowState.Deleted);

            // Uses the same id mapping as GetObjectTypes: 1 double, 2 int, 3 bool, 4 string, 5
            // DateTime, which is unsupported, and anything else enum.
            switch (idValueType)
            {
                case 1: // Double
                    VarValues<double?> doubleVarValues = null;
                    if (fillData)
                    {
                        doubleVarValues = new VarValues<double?>(intervalsCount);

                        foreach (ModesStorageDataSet.MODES_VarValRow row in varValuesRowsFilter)
                        {
                            // The slot is the number of seconds since local midnight divided by
                            // step: 13:30:00 with a step of 1800 gives 48600 / 1800 = 27. The date
                            // part is ignored, so rows from different days fall into the same
                            // slot.
                            DateTime lt = Modes.TimeConverter.SystemToLocalHqEx(row.dt);
                            int timeSec = lt.Hour * 3600 + lt.Minute * 60 + lt.Second;
                            int index = timeSec / step;
                            ValueSource source = (ValueSource)row.idSource;
                            // The local offset of the row's layer is passed along with source,
                            // manual flag and comment. The row's idLayer must exist in LayersDic.
                            int localOffset = storageExtended.LayersDic[row.idLayer].localOffSet;
                            {
                                Double? value = null;
                                if (!row.IsvalueNull())
                                {
                                    double tmp;
                                    // Tries invariant culture first, as in "1.5", and then ru-RU
                                    // for a decimal comma, as in "1,5". When both fail the slot
                                    // gets null and no exception is thrown.
                                    if (double.TryParse(row.value, System.Globalization.NumberStyles.Float,
                                        System.Globalization.CultureInfo.InvariantCulture, out tmp))
                                    {
                                        value = tmp;
                                    }
                                    else
                                    {
                                        if (double.TryParse(row.value, System.Globalization.NumberStyles.Float,
                                            System.Globalization.CultureInfo.GetCultureInfo("RU-ru"), out tmp))
                                        {
                                            value = tmp;
                                        }
                                    }
                                }

                                doubleVarValues.SetVarValue(value, index, localOffset, source, row.manual, row.comment);
                            }
                        }
                    }
                    Double? doubleDefValue = null;
                    // With defSource ConstParam, defVal holds the id of one of this object's
                    // constant parameters, and that parameter's value is converted. With Value,
                    // defVal is parsed as a literal. A failed parse, a missing constant or a null
                    // value leaves the default null.
                    if (!paramLinkRow.IsdefSourceNull())
                    {
                        if (paramLinkRow.defSource == DefaultValueSource.ConstParam)
                        {
                            int idParamDef;
                            if (int.TryParse(paramLinkRow.defVal, out idParamDef))
                            {
                                IConstParam constParam;
                                if (constParams.TryGetValue(idParamDef, out constParam))
                                {
                                    Object val = constParam.GetValue();
                                    if (val != null)
                                    {
                                        // A double default accepts Double and Int constants, and
                                        // every other constant type throws NotSupportedException.
                                        ModesValueType modesValueType = constParam.ValueType;
                                        // Значение константы может иметь одно из трех типов: double, bool, string
                                        // Для определения типа значения следует смотреть ModesValueType
                                        switch (modesValueType)
                                        {
                                            case ModesValueType.Double:
                                                // The unboxing cast succeeds only when the object
                                                // holds a double.
                                                doubleDefValue = (Double)val;
                                                break;
                                            case ModesValueType.Int:
                                                doubleDefValue = (int)val;
                                                break;
                                            case ModesValueType.Bool:
                                                throw new NotSupportedException();
                                            case ModesValueType.String:
                                                throw new NotSupportedException();
                                            case ModesValueType.DateTime:
                                                throw new NotSupportedException();
                                            case ModesValueType.Enum:
                                                throw new NotSupportedException();
                                        }
                                    }
                                }
                            }

                        }
                        else if (paramLinkRow.defSource == DefaultValueSource.Value)
                        {
                            double tmp;
                            if (double.TryParse(paramLinkRow.defVal, System.Globalization.NumberStyles.Float,
                                            System.Globalization.CultureInfo.InvariantCulture, out tmp))
                            {
                                doubleDefValue = tmp;
                            }
                            else
                            {
                                if (double.TryParse(paramLinkRow.defVal, System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.GetCultureInfo("RU-ru"), out tmp))
                                {
                                    doubleDefValue = tmp;
                                }
                            }
                        }
                    }
                    // The definition is taken from the object type's VarParams through its idParam
                    // indexer.
                    VarParamDouble resDouble = new VarParamDouble(((GenObjectType)genObj.GenObjType).VarParams[idParam], doubleDefValue, doubleVarValues);
                    return resDouble;
                case 2: // Int
                    VarValues<int?> intVarValues = null;
                    if (fillData)
                    {
                        intVarValues = new VarValues<int?>(intervalsCount);

                        foreach (ModesStorageDataSet.MODES_VarValRow row in varValuesRowsFilter)
                        {
                            DateTime lt = Modes.TimeConverter.SystemToLocalHqEx(row.dt);
                            int timeSec = lt.Hour * 3600 + lt.Minute * 60 + lt.Second;
                            int index = timeSec / step;
                            ValueSource source = (ValueSource)row.idSource;
                            int localOffset = storageExtended.LayersDic[row.idLayer].localOffSet;
                            Nullable<int> val = null;
                            if (!row.IsvalueNull())
                                val = int.Parse(row.value, System.Globalization.CultureInfo.InvariantCulture);
                            intVarValues.SetVarValue(val, index, localOffset, source, row.manual, row.comment);
                        }
                    }
                    Nullable<int> intDefValue = null;
                    if (!paramLinkRow.IsdefSourceNull())
                    {
                        if (paramLinkRow.defSource == DefaultValueSource.ConstParam)
                        {
                            int idParamDef;
                            if (int.TryParse(paramLinkRow.defVal, out idParamDef))
                            {
                                IConstParam constParam;
                                if (constParams.TryGetValue(idParamDef, out constParam))
                                {
                                    Object val = constParam.GetValue();
                                    if (val != null)
                                    {
                                        ModesValueType modesValueType = constParam.ValueType;
                                        // Значение константы может иметь одно из трех типов: double, bool, string
                                        // Для определения типа значения следует смотреть ModesValueType
                                        switch (modesValueType)
                                        {
                                            case ModesValueType.Double:
                                                // A double constant is truncated toward zero, so 2.7
                                                // gives 2 and -2.7 gives -2.
                                                intDefValue = (int)(Double)val;
                                                break;
                                            case ModesValueType.Int:
                                                intDefValue = (int)val;
                                                break;
                                            case ModesValueType.Bool:
                                                throw new NotSupportedException();
                                            case ModesValueType.String:
                                                throw new NotSupportedException();
                                            case ModesValueType.DateTime:
                                                throw new NotSupportedException();
                                            case ModesValueType.Enum:
                                                throw new NotSupportedException();
                                        }
                                    }
                                }
                            }

                        }
                        else if (paramLinkRow.defSource == DefaultValueSource.Value)
                        {
                            int tmp;
                            // NumberStyles.Any also accepts separators, currency symbols and
                            // surrounding white space. A failed parse leaves the default null.
                            if (int.TryParse(paramLinkRow.defVal, System.Globalization.NumberStyles.Any,
                                            System.Globalization.CultureInfo.InvariantCulture, out tmp))
                            {
                                intDefValue = tmp;
                            }
                        }
                    }
                    VarParamInt resInt = new VarParamInt(((GenObjectType)genObj.GenObjType).VarParams[idParam], intDefValue, intVarValues);
                    return resInt;
                case 3: // Bool
                    VarValues<bool?> boolVarValues = null;
                    if (fillData)
                    {
                        boolVarValues = new VarValues<bool?>(intervalsCount);                        

                        foreach (ModesStorageDataSet.MODES_VarValRow row in varValuesRowsFilter)
                        {
                            DateTime lt = Modes.TimeConverter.SystemToLocalHqEx(row.dt);
                            int timeSec = lt.Hour * 3600 + lt.Minute * 60 + lt.Second;
                            int index = timeSec / step;
                            ValueSource source = (ValueSource)row.idSource;
                            int localOffset = storageExtended.LayersDic[row.idLayer].localOffSet;
                            Nullable<bool> val = null;
                            if (!row.IsvalueNull())
                            {
                                // Stored booleans are integer text: 0 gives false and any other
                                // integer gives true. Text such as "true" throws FormatException.
                                int valAsInt = int.Parse(row.value, System.Globalization.CultureInfo.InvariantCulture);
                                if (valAsInt == 0)
                                {
                                    val = false;
                                }
                                else
                                {
                                    val = true;
                                }
                            }
                            boolVarValues.SetVarValue(val, index, localOffset, source, row.manual, row.comment);
                        }
                    }
                    Nullable<bool> boolDefValue = null;
                    if (!paramLinkRow.IsdefSourceNull())
                    {
                        if (paramLinkRow.defSource == DefaultValueSource.ConstParam)
                        {
                            int idParamDef;
                            if (int.TryParse(paramLinkRow.defVal, out idParamDef))
                            {
                                IConstParam constParam;
                                if (constParams.TryGetValue(idParamDef, out constParam))
                                {
                                    Object val = constParam.GetValue();
                                    if (val != null)
                                    {
                                        ModesValueType modesValueType = constParam.ValueType;
                                        // Значение константы может иметь одно из трех типов: double, bool, string
                                        // Для определения типа значения следует смотреть ModesValueType
                                        switch (modesValueType)
                                        {
                                            case ModesValueType.Double:
                                                throw new NotSupportedException();
                                            case ModesValueType.Int:
                                                throw new NotSupportedException();
                                            case ModesValueType.Bool:
                                                boolDefValue = (bool?)val;
                                                break;
                                            case ModesValueType.String:
                                                throw new NotSupportedException();
                                            case ModesValueType.DateTime:
                                                throw new NotSupportedException();
                                            case ModesValueType.Enum:
                                                throw new NotSupportedException();
                                        }
                                    }
                                }
                            }

                        }
                        else if (paramLinkRow.defSource == DefaultValueSource.Value)
                        {
                            bool tmp;
                            // bool.TryParse accepts "True" or "false" in any case but not "1" or
                            // "0", so a default of "1" stays null.
                            if (bool.TryParse(paramLinkRow.defVal, out tmp))
                            {
                                boolDefValue = tmp;
                            }
                        }
                    }
                    VarParamBool resBool = new VarParamBool(((GenObjectType)genObj.GenObjType).VarParams[idParam], boolDefValue, boolVarValues);
                    return resBool;
                case 4: // String
                    VarValues<string> strVarValues = null;
                    if (fillData)
                    {
                        strVarValues = new VarValues<string>(intervalsCount);

                        foreach (ModesStorageDataSet.MODES_VarValRow row in varValuesRowsFilter)
                        {
                            DateTime lt = Modes.TimeConverter.SystemToLocalHqEx(row.dt);
                            int timeSec = lt.Hour * 3600 + lt.Minute * 60 + lt.Second;
                            int index = timeSec / step;
                            ValueSource source = (ValueSource)row.idSource;
                            int localOffset = storageExtended.LayersDic[row.idLayer].localOffSet;
                            string val = null;
                            if (!row.IsvalueNull())
                                val = row.value;
                            strVarValues.SetVarValue(val, index, localOffset, source, row.manual, row.comment);
                        }
                    }
                    string strDefValue = null;
                    if (!paramLinkRow.IsdefSourceNull())
                    {
                        if (paramLinkRow.defSource == DefaultValueSource.ConstParam)
                        {
                            int idParamDef;
                            if (int.TryParse(paramLinkRow.defVal, out idParamDef))
                            {
                                IConstParam constParam;
                                if (constParams.TryGetValue(idParamDef, out constParam))
                                {
                                    Object val = constParam.GetValue();
                                    if (val != null)
                                    {
                                        ModesValueType modesValueType = constParam.ValueType;
                                        // Значение константы может иметь одно из трех типов: double, bool, string
                                        // Для определения типа значения следует смотреть ModesValueType
                                        switch (modesValueType)
                                        {
                                            case ModesValueType.Double:
                                                throw new NotSupportedException();
                                            case ModesValueType.Int:
                                                throw new NotSupportedException();
                                            case ModesValueType.Bool:
                                                throw new NotSupportedException();
                                            case ModesValueType.String:
                                                strDefValue = (string)val;
                                                break;
                                            case ModesValueType.DateTime:
                                                throw new NotSupportedException();
                                            case ModesValueType.Enum:
                                                throw new NotSupportedException();
                                        }
                                    }
                                }
                            }

                        }
                        else if (paramLinkRow.defSource == DefaultValueSource.Value)
                        {
                            // A Value default is taken as its raw text.
                            strDefValue = paramLinkRow.defVal;
                        }
                    }
                    VarParamString resString = new VarParamString(((GenObjectType)genObj.GenObjType).VarParams[idParam], strDefValue, strVarValues);
                    return resString;

                case 5: // DateTime
                    // DateTime parameters always throw, whatever fillData is.
                    throw new NotSupportedException();

                default: // Enum
                    // Here the default is resolved before the values. A Value default goes through
                    // Int32.Parse, which throws on bad text instead of leaving null.
                    Nullable<int> intDefValueEnum = null;
                    if (!paramLinkRow.IsdefSourceNull())
                    {
                        if (paramLinkRow.defSource == DefaultValueSource.ConstParam)
                        {
                            int idParamDef;
                            if (int.TryParse(paramLinkRow.defVal, out idParamDef))
                            {
                                IConstParam constParam;
                                if (constParams.TryGetValue(idParamDef, out constParam))
                                {
                                    Object val = constParam.GetValue();
                                    if (val != null)
                                    {
                                        ModesValueType modesValueType = constParam.ValueType;
                                        // Значение константы может иметь одно из трех типов: double, bool, string
                                        // Для определения типа значения следует смотреть ModesValueType
                                        switch (modesValueType)
                                        {
                                            case ModesValueType.Double:
                                                throw new NotSupportedException();
                                            case ModesValueType.Int:
                                                throw new NotSupportedException();
                                            case ModesValueType.Bool:
                                                throw new NotSupportedException();
                                            case ModesValueType.String:
                                                throw new NotSupportedException();
                                            case ModesValueType.DateTime:
                                                throw new NotSupportedException();
                                            case ModesValueType.Enum:
                                                intDefValueEnum = (int)val;
                                                break;
                                        }
                                    }
                                }
                            }

                        }
                        else if (paramLinkRow.defSource == DefaultValueSource.Value)
                        {
                            intDefValueEnum = Int32.Parse(paramLinkRow.defVal, System.Globalization.NumberStyles.Any,
                                    System.Globalization.CultureInfo.InvariantCulture);
                        }
                    }

                    // The enum value list is looked up even when fillData is false, so a value
                    // type with no entry throws.
                    ModesEnumValue[] enumValues = storageExtended.EnumValuesListDic[paramRow.idValueType];

                    VarValues<int?> enumVarValues = null;
                    if (fillData)
                    {
                        enumVarValues = new VarValues<int?>(intervalsCount);

                        foreach (ModesStorageDataSet.MODES_VarValRow row in varValuesRowsFilter)
                        {
                            DateTime lt = Modes.TimeConverter.SystemToLocalHqEx(row.dt);
                            int timeSec = lt.Hour * 3600 + lt.Minute * 60 + lt.Second;
                            int index = timeSec / step;
                            ValueSource source = (ValueSource)row.idSource;
                            int localOffset = storageExtended.LayersDic[row.idLayer].localOffSet;
                            int? val = null;
                            if (!row.IsvalueNull())
                                val = int.Parse(row.value, System.Globalization.CultureInfo.InvariantCulture);
                            enumVarValues.SetVarValue(val, index, localOffset, source, row.manual, row.comment);
                        }
                    }
                    VarParamEnum resEnum = new VarParamEnum(((GenObjectType)genObj.GenObjType).VarParams[idParam], intDefValueEnum, enumValues, enumVarValues);
                    // ResetEditValues is called only when values were loaded.
                    if (fillData)
                        resEnum.ResetEditValues();
                    return resEnum;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns only the sorted roots; descendants are reached through Children. The order of
        /// steps matters: trees are built first, then constant parameters are created and filled,
        /// and only then variable parameters, because GetVarParam resolves defaults from
        /// genObj.ConstParams. Filtering and link resolution follow, and stored values are
        /// refreshed last.
        /// </summary>
        public IList<IGenObject> ConvertFromDataSetToGenObjects(ModesStorageExtended storageExtended, IGenObjectTypeCollection objTypes, DateTime dt, bool fillData)
        {
            List<GenObject> result = new List<GenObject>();

            // With no layers the result is an empty list. The guard is also needed because layer 0
            // is read for idArea further down.
            if (storageExtended.ModesStorage.MODES_Layers.Count == 0)
            {
                return result.Cast<IGenObject>().ToList();
            }

            // Keyed by inner, which every parent and child reference uses. A duplicate inner
            // throws.
            Dictionary<int, ModesStorageDataSet.MODES_ObjectsRow> allObjs = storageExtended.ModesStorage.MODES_Objects.ToDictionary(row => row.inner);
            List<GenObject> roots = new List<GenObject>();
            Dictionary<int, List<int>> objChildren = new Dictionary<int, List<int>>();
            foreach (ModesStorageDataSet.MODES_ObjectsRow objRow in storageExtended.ModesStorage.MODES_Objects)
            {
                // A row becomes a root when higher is null or points to an inner that is not in
                // the dataset, so orphans are promoted. Otherwise it is listed under its parent:
                // inner 7 with higher 3 goes into objChildren[3].
                if (objRow.IshigherNull() || !allObjs.ContainsKey(objRow.higher))
                {
                    GenObject root = new GenObject(objRow.name, objRow.description, objTypes[objRow.idObjectType],
                        objRow.IsorderNull() ? 0 : objRow.order, objRow.id, objRow.inner);
                    roots.Add(root);
                }
                else
                {
                    List<int> childList;
                    if (objChildren.TryGetValue(objRow.higher, out childList))
                        childList.Add(objRow.inner);
                    else
                    {
                        childList = new List<int>();
                        childList.Add(objRow.inner);
                        objChildren.Add(objRow.higher, childList);
                    }
                }
            }

            // Roots use the same sort key as children in SetSubTree.
            result.AddRange(roots.OrderBy(n => new GenObjSortKey { Order = n.Order, Name = n.Description, IdObjectType = n.GenObjType.Id }));

            // Only the first layer's area is used, and it is passed to RefreshObjects.
            int idArea = storageExtended.ModesStorage.MODES_Layers[0].idArea;
            ViewParamRules viewParamRules = GetViewParamRules(storageExtended);

            // Создаем потомков корневых объектов
            ParallelOptions parallelOptions = new ParallelOptions();
            parallelOptions.MaxDegreeOfParallelism = Environment.ProcessorCount;
            // Every inner appears in at most one child list, so the subtrees are disjoint, and
            // each parallel call changes only its own root's nodes while reading the shared
            // dictionaries.
            Parallel.ForEach(result, parallelOptions, n =>
            {
                SetSubTree(storageExtended, n, objTypes, objChildren, allObjs);
            });

            // The lists are flattened after all subtrees exist. The dictionary by IdInner covers
            // all roots, so constant links can resolve to objects in other trees.
            GenObject[] allobjs = result.SelectMany(n => n.GetFlatList()).Cast<GenObject>().ToArray();
            Dictionary<int, GenObject> genObjDictionary = allobjs.ToDictionary(o => o.IdInner);
            SetConstProperties(allobjs);
            SetConstPropertyValues(allobjs, storageExtended);
            foreach (GenObject n in result)
            {
                SetVarProperties(n, fillData);
            }

            foreach (GenObject n in result)
            {
                // Filtering is done per root on that root's flat list, while links are resolved
                // against genObjDictionary, which holds all objects. Constant filtering runs
                // before link values are set, and variable filtering runs after.
                List<GenObject> privateObjects = n.GetFlatList().Cast<GenObject>().ToList();

                VarParamFilter.FilterConstParams(privateObjects, storageExtended, viewParamRules);
                SetConstLinkPropertyValues(privateObjects, genObjDictionary); // Установка значений ConstParamLink в соответствии со значениями таблицы ConstVal
                VarParamFilter.FilterVarParams(privateObjects, storageExtended, viewParamRules);
            }

            // Without fillData the objects keep their definitions and defaults but no stored
            // values are loaded.
            if (fillData)
            {
                RefreshObjects(allobjs, storageExtended.ModesStorage.MODES_VarVal, idArea);
            }

            return result.Cast<IGenObject>().ToList();
        }

        #endregion
    }
}
