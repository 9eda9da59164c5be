/*
 * Builds the 53500 "maket" output in two forms: an XML document for one root object, and maket
 * datasets for groups of root objects tied to a planning layer. GenerateMaket clones the object's
 * time slice, decides which value source feeds the actual, plan and schedule values, has
 * FillMaketNodes produce time-keyed XML nodes and finishes with a VersionInfo element.
 * CreateMaket53500 checks the query objects, switches their variable parameters to the layer's
 * task, runs technology checks and merges one CreateMaket result per query. The nested
 * VarParamFilter removes parameters whose display rules, evaluated against constant parameters of
 * the object or its owners, are not met.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Modes.DataAccess;
using Modes.MdModules;
using DataSet = System.Data.DataSet;

namespace Modes.BusinessLogic
{
    public partial class ManagerModel : IManagerModel
    {
        #region Задание.ОУ.[ВСВГО]

        /// <summary>
        /// Создание xml-документа по одному регистру
        /// </summary>
        /// <param name="calc">Специальный калькулятор реализующий расчёт параметров оборудования</param>
        /// <param name="IGO">Корневой объект</param>
        /// <param name="dtTarget">Целевой момент</param>
        /// <param name="modesTaskType"></param>
        /// <param name="paramSources">Соответсвие типов параметров и значений для их определённости</param>
        /// <param name="SyncZone"></param>
        /// <returns>Xml-документ с описанием				
        /// </returns>
        public XmlDocument GenerateMaket(ICalc calc, IGenObject IGO, DateTime dtTarget, ModesTaskType modesTaskType, ParamSource[] paramSources, SyncZone SyncZone)
        {
            // SpecifyKind only relabels the value as UTC without shifting the clock time, so later
            // SystemToLocalHqEx conversions treat the caller's value as system time.
            dtTarget = DateTime.SpecifyKind(dtTarget, DateTimeKind.Utc);

            //determine timeslice
            ModesTimeSlice ts;
            // An existing slice is reused; otherwise a fresh slice for the target moment and sync
            // zone is created with this object as its only root.
            if (IGO.TimeSlice != null)
                ts = IGO.TimeSlice as ModesTimeSlice;
            else
            {
                ts = new ModesTimeSlice(dtTarget, (int)SyncZone, ModelType.Excessive, ValueSource.Any);
                ts.AddRootObject(IGO as GenObject);
            }

            //clone timeslice for new context
            var timeSlice = ts.Clone();
            // The calculator is attached to the clone, so the source slice keeps its own
            // calculator and values while nodes are filled.
            timeSlice.Calculator = calc;

            // A SortedDictionary makes the nodes come out in ascending key order when they are
            // appended to the root below, whatever order FillMaketNodes added them in.
            var timedMaketList = new SortedDictionary<int, List<XmlElement>>();
            XmlDocument doc = new XmlDocument();

            doc.LoadXml(@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?><m53500 xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:noNamespaceSchemaLocation=""m53500_maket.xsd"" />"
                .Replace(@"type=""{0}""", @"type=""" + (modesTaskType == ModesTaskType.Ou ? "ou" : modesTaskType == ModesTaskType.Rsv ? "rsv" : "vsvgo") + @""""));

            //<!--пользовательские настройки-->

            doc.DocumentElement.SetAttribute("reportdt", XmlConvert.ToString(TimeConverter.SystemToLocalHqEx(dtTarget), XmlDateTimeSerializationMode.Unspecified));
            // The client id is the root object's name, not its identifier.
            doc.DocumentElement.SetAttribute("clientid", IGO.Name);

            // Ou maps to "ou", Rsv to "rsv" and every other task type to "vsvgo".
            doc.DocumentElement.SetAttribute("type", modesTaskType == ModesTaskType.Ou ? "ou" : modesTaskType == ModesTaskType.Rsv ? "rsv" : "vsvgo");

            // The smallest Step of all variable parameters in the flat list sets the fill
            // interval; DefaultIfEmpty makes it 0 when there are no parameters instead of Min
            // throwing on an empty sequence.
            int fillStep = IGO.GetFlatList().SelectMany(R => R.VarParams).Select(E => E.Step).DefaultIfEmpty().Min();



            // With no sources given, no data nodes are produced and the document holds only the
            // root attributes and VersionInfo.
            if (paramSources.Length > 0)
            {
                ParamSource actualSource = ParamSource.Manual;
                ParamSource planSource = ParamSource.Manual;
                ParamSource scheduleSource = ParamSource.Manual;
                int i = 0;
                // Distinct sources are assigned by position: the first sets all three, the second
                // overrides plan and schedule, the third overrides schedule only, and any further
                // ones are ignored. For [Modes, Manual, Modes] Distinct gives [Modes, Manual], so
                // actual is Modes while plan and schedule are Manual.
                foreach (ParamSource ps in paramSources.Distinct())
                {
                    switch (i)
                    {
                        case 0:
                            scheduleSource = planSource = actualSource = ps;
                            break;
                        case 1:
                            planSource = scheduleSource = ps;
                            break;
                        case 2:
                            scheduleSource = ps;
                            break;
                    }
                    i += 1;
                }

                //Заполнение графика
                FillMaketNodes(timedMaketList, doc, IGO, TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(dtTarget).AddSeconds(fillStep)), fillStep, actualSource, planSource, scheduleSource, modesTaskType, SyncZone, timeSlice);

                foreach (KeyValuePair<int, List<XmlElement>> pair in timedMaketList)
                    foreach (XmlElement el in pair.Value)
                        doc.DocumentElement.AppendChild(el);
            }
            //<!--версия ПТ-->
            string kisuVersion = null;
            try
            {
                // The version is read from the loaded assembly whose full name starts with
                // "BusinessLogic"; if none is found the attribute value stays null.
                Assembly[] assembmlys = AppDomain.CurrentDomain.GetAssemblies().ToArray();
                foreach (Assembly assembmly in assembmlys)
                {
                    if (assembmly.FullName.StartsWith("BusinessLogic"))
                    {
                        var eqInd = assembmly.FullName.IndexOf('=') + 1;
                        kisuVersion = "MODES-CENTRE v." + assembmly.FullName.Substring(eqInd, assembmly.FullName.IndexOf(',', eqInd) - eqInd);
                        break;
                    }
                }
            }
            catch
            {
                // Any failure while reading assemblies or cutting the name, such as a missing
                // comma making Substring throw, falls back to the bare product label.
                kisuVersion = "MODES-CENTRE";
            }

            // VersionInfo always carries the same eight attributes, with every value but
            // kisuVersion left empty.
            XmlElement ver = doc.CreateElement("VersionInfo");
            XmlAttribute at = doc.CreateAttribute("kisuVersion");
            at.Value = kisuVersion;
            ver.Attributes.Append(at);
            at = doc.CreateAttribute("domainModelVersion");
            at.Value = "";
            ver.Attributes.Append(at);
            at = doc.CreateAttribute("server");
            at.Value = "";
            ver.Attributes.Append(at);
            at = doc.CreateAttribute("database");
            at.Value = "";
            ver.Attributes.Append(at);
            at = doc.CreateAttribute("username");
            at.Value = "";
            ver.Attributes.Append(at);
            at = doc.CreateAttribute("accessEnable");
            at.Value = "";
            ver.Attributes.Append(at);
            at = doc.CreateAttribute("userRoles");
            at.Value = "";
            ver.Attributes.Append(at);
            at = doc.CreateAttribute("userStations");
            at.Value = "";
            ver.Attributes.Append(at);

            doc.DocumentElement.AppendChild(ver);

            return doc;
        }

        #endregion

        #region Формирование МАКЕТ53500

        /// <summary>
        /// Создание набора данных МАКЕТ53500 по выбранным объектам для указанного типа задания 
        /// и подстанции
        /// </summary>
        /// <param name="modesTaskType">Тип задания на выдачу плановых/актуальных данных</param>
        /// <param name="sender">Идентификатор пользователя формирующего макет</param>
        /// <param name="rootObjects">Коллекция объектов для которых формируется ответ типа МАКЕТ-53500</param>
        /// <returns>Созданный набор данных</returns>
        /// <exception cref="ModesCommonExeption">При формировании произошли ошибки</exception>
        public MaketListDataSet CreateStationMaket53500(ModesTaskType modesTaskType, string sender, IList<IGenObject> rootObjects)
        {
            // Returns null for a null or empty list before any other work; otherwise the first
            // object's time slice supplies the date and area that all others must match.
            Logger.LogWrite(ELevel.Debug, ETaskType.Make, "Создание макета... Отправитель:" + sender + "; Этап планирования:" + modesTaskType.ToString()+ ";");
            // проверяем корневые объекты на соответствие временного среза

            if (rootObjects == null) return null;
            if (rootObjects.Count == 0) return null;

            var ts = rootObjects[0].TimeSlice;
            var dtTarget = ts.Date;
            var areaId = ts.IdArea;
            // Only the slice date is compared, so objects from different areas on the same date
            // pass this check.
            foreach (IGenObject infra in rootObjects)
                if (!infra.TimeSlice.Date.Equals(dtTarget))
                    throw new ModesCommonExeption("Все объекты должны принадлежать одному временному срезу");

            // определяем тек. слой
            var dt2 = DateTime.UtcNow;
            var layers = _managerOptions.GetLayersByArea(areaId);
            var curLayer = CurrentLayerUtil.GetCurrentLayer(dt2, dtTarget, layers.MODES_Layers.Select(layer => new Modes.ModesLayer(layer.id, layer.idTask, layer.name, layer.localOffSet, layer.offset, layer.idArea, null, null)));
            // ToDictionary keys layers by task id and throws if the area has two layers for the
            // same task.
            var tasks = layers.MODES_Layers.ToDictionary(n => n.idTask);

            int idMaketTask;
            // Vsvgo uses the layer of task 0, Rsv task 1 and any other type task 2; a missing task
            // id makes the indexer throw KeyNotFoundException.
            if (modesTaskType == ModesTaskType.Vsvgo)
                idMaketTask = tasks[0].id;
            else if (modesTaskType == ModesTaskType.Rsv)
                idMaketTask = tasks[1].id;
            else
                idMaketTask = tasks[2].id;

            // The dataset is built from the area's layer for the task with Modes values; its first
            // maket row is then marked as still being created.
            var resultMaketDataSet = CreateMaket(idMaketTask, areaId, dtTarget, sender, null, "Макет участника ОРЭ", rootObjects, false, false, -1, ValueSource.Modes, false);
            resultMaketDataSet.MODES_Makets[0].state = (int)MaketState.Creating;
            Logger.LogWrite(ELevel.Debug, ETaskType.Make, "Создание макета завершено.");
            return resultMaketDataSet;
        }

        /// <summary>
        /// Создание набора данных МАКЕТ53500 по выбранным объектам
        /// </summary>
        /// <param name="queries">Запросы на сохранение макетов</param>
        /// <param name="maketUids">Идентификаторы созданных макетов</param>
        /// <param name="valueSource">Источник значений</param>
        /// <param name="sender">Идентификатор пользователя формирующего макет</param>
        public MaketListDataSet CreateMaket53500(IEnumerable<QuerySaveMaket> queries, out List<Guid> maketUids, ValueSource valueSource, string sender)
        {
            // Public entry point that always runs the technology checks and leaves maket state as
            // CreateMaket set it.
            return CreateMaket53500(queries, out maketUids, valueSource, sender, false);
        }

        /// <summary>
        /// When SetSended is true, technology checks are skipped and every created maket is marked
        /// Sended. Errors are gathered in one builder and thrown together as ModesCommonExeption at
        /// each checkpoint, so nothing is generated unless every query passes.
        /// </summary>
        internal MaketListDataSet CreateMaket53500(IEnumerable<QuerySaveMaket> queries, out List<Guid> maketUids, ValueSource valueSource, string sender, bool SetSended)
        {
            var resultMaketDataSet = new MaketListDataSet();
            var errBuilder = new StringBuilder();
            var i = 0;

            maketUids = new List<Guid>();

            Logger.LogWrite(ELevel.Debug, ETaskType.Make, "Формирование набора конечных объектов по макетам...");

            #region Формирование набора конечных объектов по макетам

            // Final objects are grouped by date; queries sharing a date add to the same list.
            var finalObjects = new Dictionary<DateTime, List<IGenObject>>();
            foreach (var q in queries)
            {
                if (!finalObjects.ContainsKey(q.date))
                    finalObjects.Add(q.date, new List<IGenObject>());

                // Only infrangible objects explicitly flagged for inclusion (IncludeInMaket true,
                // not null) become final objects.
                foreach (var r in q.rootObjects)
                    foreach (var genObj in r.GetFlatList())
                        if (genObj.GenObjType.IsInfrangible && (genObj.IncludeInMaket.GetValueOrDefault() && genObj.IncludeInMaket.HasValue))
                            finalObjects[q.date].Add(genObj);

                if (finalObjects[q.date].Count == 0)
                    errBuilder.AppendLine(string.Format("На {0} не указано оборудования для включения в макет", TimeConverter.SystemToLocalHqEx(q.date)));
            }

            #endregion

            #region Присваивание типа значения параметрам для заданий

            var allLayers = _managerOptions.GetLayers();
            var layers = allLayers.MODES_Layers.ToDictionary(n => n.id, layer => new Modes.ModesLayer(layer.id, layer.idTask, 
                layer.name, layer.localOffSet, layer.offset, layer.idArea, null, null));

            foreach (var q in queries)
            {
                var framgents = q.rootObjects.SelectMany(n => n.GetFlatList());
                ModesLayer curLayer = null;
                // An unknown layer id throws at once, before errors gathered so far are reported.
                if (!layers.TryGetValue(q.idLayer, out curLayer)) curLayer = null;
                if (curLayer == null)
                    throw new ModesCommonExeption("Невозможно завершить операцию создания макета : Не удалось идентифицировать слой - " + q.idLayer);
                // Every object in the query's trees is switched to the layer's task and has its
                // values reset to the layer's local offset; this runs before the first error
                // checkpoint, so the objects stay changed even when the call then throws.
                foreach (var o in framgents)
                {
                    o.SetVarParametersToTask((ModesTaskType)curLayer.IdTask, valueSource);
                    o.ResetValuesToLayer(curLayer.OffsetLocal, valueSource);
                }
            }
            if (errBuilder.Length > 0)
                throw new ModesCommonExeption(@"Невозможно завершить операцию создания макета :" + Environment.NewLine + errBuilder);

            #endregion

            Logger.LogWrite(ELevel.Debug, ETaskType.Make, "Проверка состава конечных объектов по макетам...");

            // Each final object needs every object in its own subtree to be flagged for inclusion;
            // the break stops at the first failing descendant, so each final object adds at most
            // one error line.
            foreach (var pair in finalObjects)
                foreach (var obj in pair.Value)
                    foreach (var obj1 in obj.GetFlatList())
                        if (!obj1.IncludeInMaket.GetValueOrDefault() || !obj1.IncludeInMaket.HasValue)
                        {
                            errBuilder.AppendLine(string.Format(@"Неккоректно подготовлены данные по объекту '{0}' на {1}", obj.Description, TimeConverter.SystemToLocalHqEx(pair.Key)));
                            break;
                        }

            if (errBuilder.Length > 0)
                throw new ModesCommonExeption(@"Невозможно завершить операцию создания макета :" + Environment.NewLine + errBuilder);

            if (!SetSended)
            {
                Logger.LogWrite(ELevel.Debug, ETaskType.Make, "Выполнение технологических проверок по оборудованию...");

                foreach (var pair in finalObjects)
                    foreach (var obj in pair.Value)
                    {
                        // Objects whose slice has no checker are not checked; others are checked
                        // one at a time and fail only on Critical results anywhere in their
                        // subtree.
                        var checker = obj.TimeSlice.Checker;
                        if (checker != null)
                        {
                            List<IGenObject> genObjects = new List<IGenObject>();
                            genObjects.Add(obj);
                            checker.CheckGenObjects(genObjects);
                            if (obj.GetFlatList().SelectMany(n => n.CheckResults).Where(n => n.CheckResultType == CheckResultType.Critical).Count() > 0)
                                errBuilder.AppendLine(string.Format("Макет на {0} содержит ошибки по объекту '{1}", TimeConverter.SystemToLocalHqEx(pair.Key), obj.Description));
                        }
                    }
                if (errBuilder.Length > 0)
                    throw new ModesCommonExeption(@"Невозможно завершить операцию создания макета :" + Environment.NewLine + errBuilder);
            }

            Logger.LogWrite(ELevel.Debug, ETaskType.Make, "Генерация данных...");

            foreach (var q in queries)
            {

                Logger.LogWrite(ELevel.Debug, ETaskType.Make, "Генерация исходных данных для макета...");

                // One dataset per query is created with the requested value source, and its maket
                // uid is collected in query order before merging into the combined result.
                var maketDataSet = CreateMaket(q.idLayer, q.idArea, q.date, sender, null, q.comment, q.rootObjects, true, null, -1, valueSource, false);
                if (SetSended)
                    maketDataSet.MODES_Makets[0].state = (int)MaketState.Sended;

                maketUids.Add(maketDataSet.MODES_Makets[0].mrid);

                MaketsUtil.MergeMaketsDatasets(resultMaketDataSet, maketDataSet);

                i += 1;
            }


            return resultMaketDataSet;
        }

        /// <summary>
        /// Обновление статуса и/или комментария к макетам в БД
        /// </summary>
        /// <param name="maketDataSet">Набор данных по макетам</param>
        public void UpdateMakets(MaketListDataSet maketDataSet)
        {
            // Delegates to the maket list manager with both extra arguments null.
            _maketListManager.UpdateMakets(maketDataSet, null, null);
        }

        #endregion

        /// <summary>
        /// Property holder for one value with its source, layer, manual and database-point flags,
        /// user and comment; ToString shows only the value, layer and source.
        /// </summary>
        private class ValueCell
        {
            public object Value { get; set; }
            public ValueSource Source { get; set; }

            public int IdLayer { get; set; }

            public bool IsManual { get; set; }

            public bool IsDbPoint { get; set; }

            public int User { get; set; }

            public string Comment { get; set; }

            public override string ToString()
            {
                return string.Format("Value: {0} IdLayer: {1} Source: {2}", Value, IdLayer, Source);
            }
        }

        private class VarParamFilter
        {
            /// <summary>
            /// Removes the variable parameters of each object that fail its display rules;
            /// candidates are collected first and removed after the loop so the parameter
            /// collection is not changed while it is enumerated.
            /// </summary>
            public static void FilterVarParams(IEnumerable<GenObject> objLst, ModesStorageExtended storageExtended, Renteza.Modes.Component.NSI.Private.ViewParamRules viewParamRules)
            {
                List<IParamBase> paramsToDel = new List<IParamBase>();

                foreach (GenObject obj in objLst)
                {
                    foreach (IVarParam objPar in obj.AllVarParams)
                    {
                        GetParamForHiding(storageExtended, viewParamRules, paramsToDel, obj, objPar, false);
                    }
                    if (paramsToDel.Count > 0)
                    {
                        foreach (IParamBase objParToDel in paramsToDel)
                        {
                            obj.RemoveVarParam(objParToDel as IVarParam);
                        }
                        paramsToDel.Clear();
                    }
                }
            }

            /// <summary>
            /// Same as FilterVarParams but for constant parameters, with the rule lookup made for
            /// the const flag set to true.
            /// </summary>
            public static void FilterConstParams(IEnumerable<GenObject> objLst, ModesStorageExtended storageExtended, Renteza.Modes.Component.NSI.Private.ViewParamRules viewParamRules)
            {
                List<IParamBase> paramsToDel = new List<IParamBase>();

                foreach (GenObject obj in objLst)
                {
                    foreach (IConstParam objPar in obj.ConstParams)
                    {
                        GetParamForHiding(storageExtended, viewParamRules, paramsToDel, obj, objPar, true);
                    }
                    if (paramsToDel.Count > 0)
                    {
                        foreach (IParamBase objParToDel in paramsToDel)
                        {
                            obj.RemoveConstParam(objParToDel as IConstParam);
                        }
                        paramsToDel.Clear();
                    }
                }
            }

            /// <summary>
            /// A rule row is looked up by object type, parameter id and const flag; with no row or
            /// an empty rule list the parameter stays visible. Rules combine with AND and the
            /// values inside one rule with OR. The parameter is hidden when a rule's object type is
            /// not found on the object or its owners, when that object's constant value is null, or
            /// when none of the rule's values matches.
            /// </summary>
            private static void GetParamForHiding(ModesStorageExtended storageExtended, Renteza.Modes.Component.NSI.Private.ViewParamRules viewParamRules, List<IParamBase> paramsToDel, GenObject obj, IParamBase objPar, bool isConstParam)
            {
                Renteza.Modes.Component.NSI.Private.ViewParamRules.ViewRulesRow row = viewParamRules.ViewRules.FindByidObjTypeidParamisConst(obj.GenObjType.Id, objPar.Id, isConstParam);
                if (row != null)
                {
                    IList<Renteza.Modes.Component.NSI.Private.ViewParamRule> values = row.values as IList<Renteza.Modes.Component.NSI.Private.ViewParamRule>;
                    if (values.Count > 0)
                    {
                        bool showParam = false;
                        foreach (Renteza.Modes.Component.NSI.Private.ViewParamRule ruleItem in values)
                        {
                            // Reset for each rule, so after the loop showParam is true only when
                            // the last rule, and therefore every rule, passed.
                            showParam = false;
                            IGenObject objForAttrRule = GetParentObjByTypeId(obj, ruleItem.IdObjType);
                            if (objForAttrRule != null)
                            {
                                string valConstPar = GetConstParValue(objForAttrRule, storageExtended, ruleItem.IdParam);
                                // если значение постоянного параметра не задано  - не показывать
                                if (valConstPar == null) break;
                                IList<string> valuesRule = ruleItem.Values;
                                foreach (string valRule in valuesRule)
                                {
                                    if (ExecuteRule(ruleItem.CheckType, valConstPar, valRule))
                                    {
                                        showParam = true;
                                        break;
                                    }
                                }
                                // если одно из условий ложно - в запрет
                                if (!showParam) break;
                            }
                            else
                                break;
                        }
                        if (!showParam) paramsToDel.Add(objPar);
                    }
                    // если не заданы условия отображения для объекта - показать
                }
            }

            /// <summary>
            /// Blank constant values never match. If the rule value is numeric the comparison is
            /// numeric and a non-numeric constant fails; otherwise both are compared as strings.
            /// For rule "&gt;=" "10" and constant "9,5", the ru-RU parse gives 9.5 and the result
            /// is false.
            /// </summary>
            private static bool ExecuteRule(string checkType, string constParamVal, string ruleVal)
            {
                if (string.IsNullOrWhiteSpace(constParamVal)) return false;
                bool result;
                double val;
                if (ParseToDouble(ruleVal, out val))
                {
                    double valConstPar;
                    if (ParseToDouble(constParamVal, out valConstPar))
                    result = CompareDoubleValues(valConstPar, val, checkType);
                    else result = false;
                }
                else
                    // если правило значения строковое
                    result = CompareStrValues(constParamVal, ruleVal, checkType);

                return result;
            }

            /// <summary>
            /// Invariant culture is tried first, then ru-RU, so both "9.5" and "9,5" parse to 9.5;
            /// NumberStyles.Float allows no thousands separators.
            /// </summary>
            private static bool ParseToDouble(string strVal, out double dVal)
            {
                if (!double.TryParse(strVal, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out dVal))
                {
                        if (double.TryParse(strVal, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.GetCultureInfo("RU-ru"), out dVal))
                        {
                            return true;
                        }
                        else
                            return false;
                }
                else
                    return true;
            }

            /// <summary>
            /// Supports =, &gt;, &gt;=, &lt; and &lt;=; any other operator gives false. Equality is
            /// exact double equality.
            /// </summary>
            private static bool CompareDoubleValues(double valConstPar, double valRule, string checkType)
            {
                switch (checkType)
                {
                    case "=":
                        return valConstPar == valRule;
                    case ">":
                        return valConstPar > valRule;
                    case ">=":
                        return valConstPar >= valRule;
                    case "<":
                        return valConstPar < valRule;
                    case "<=":
                        return valConstPar <= valRule;
                    default:
                        return false;
                }
            }

            /// <summary>
            /// Comparison ignores case and uses the current culture's ordering; unknown operators
            /// give false, as in CompareDoubleValues.
            /// </summary>
            private static bool CompareStrValues(string valConstPar, string valRule, string checkType)
            {
                int comp = string.Compare(valConstPar, valRule,true);
                switch (checkType)
                {
                    case "=":
                        return comp==0;
                    case ">":
                        return comp>0;
                    case ">=":
                        return comp>=0;
                    case "<":
                        return comp<0;
                    case "<=":
                        return comp<=0;
                    default:
                        return false;
                }
            }

            /// <summary>
            /// For enum parameters the name of the stored enum value is returned; other parameters
            /// are read as raw strings from the storage's constant values by object id and
            /// parameter id. A missing parameter, unset enum value, unknown enum key or missing
            /// storage row gives null.
            /// </summary>
            private static string GetConstParValue(IGenObject targetObj, ModesStorageExtended storageExtended, int constParamId)
            {
                IConstParam constParam = targetObj.GetConstParam(constParamId);
                if (constParam != null)
                {
                    if (constParam is IConstParamEnum)
                    {
                        var constEnumParam = constParam as IConstParamEnum;
                        if (constEnumParam.Value.HasValue)
                        {
                            IModesEnumValue val;
                            if (constEnumParam.EnumValues.TryGetValue(constEnumParam.Value.Value, out val))
                            {
                                return val.Name;
                            }
                            else
                                return null;
                        }
                        else
                            return null;
                    }
                    else
                    {
                        var key = new ParamKey { IdObject = targetObj.Id, IdParam = constParamId };
                        ModesStorageDataSet.MODES_ConstValRow row;
                        if (storageExtended.ConstValuesDic.TryGetValue(key, out row))
                        {
                            return row.value;
                        }
                        else
                            return null;
                    }
                }
                return null;
            }

            /// <summary>
            /// Walks from the object itself up the Owner chain and returns the first object of the
            /// given type, or null after the root.
            /// </summary>
            private static IGenObject GetParentObjByTypeId(IGenObject obj, int genObjTypeId)
            {
                if (obj.GenObjType.Id == genObjTypeId)
                {
                    return obj;
                }
                else
                {
                    if (obj.Owner != null)
                    {
                        return GetParentObjByTypeId(obj.Owner, genObjTypeId);
                    }
                    else
                        return null;
                }
            }
        }
    }
}
