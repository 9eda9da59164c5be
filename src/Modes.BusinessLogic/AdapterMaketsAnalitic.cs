/*
 * Compares the point-by-point parameter values of a generation object tree with two kinds of
 * external data and reports the differences. CheckObjectDataByZVK reads header properties by
 * reflection through a name map and returns a CheckResult for each point in the header's time
 * window whose value differs. The list methods load a temporary time slice through _aggregate,
 * reset each named station to a layer, choose or receive a maket Guid, and fetch that maket's
 * equipment tree through _maketApi. They then build a ChangedGenObject tree that mirrors the
 * station and fill it with VarParamChanged pairs of local and maket values through Compare, or
 * with local values alone through GetNewChanged. A dictionary of fetched makets is passed down so
 * that every station in one list call shares it and each maket is fetched at most once per call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Modes.MdModules;
using System.Reflection;
using Modes.DataAccess;

namespace Modes.BusinessLogic {
    /// <summary>
    /// Основной класс для работы с заявками
    /// </summary>
    public class AdapterMaketsAnalitic {

        /// <summary>
        /// Ссылка на сущность реализующую агрегатные функции
        /// </summary>
        private IAggregateApi _aggregate;

        /// <summary>
        /// Ссылка на сущность реализующую функции для работы с заявками на 53500
        /// </summary>
        private Api.IApiMaket53500 _maketApi;

        /// <summary>
        /// Both references are only stored. _aggregate supplies time slices and layers, and
        /// _maketApi supplies maket headers, equipment info and equipment trees for the methods
        /// below.
        /// </summary>
        public AdapterMaketsAnalitic(IAggregateApi aggregate, Api.IApiMaket53500 maketApi) {
            _aggregate = aggregate;
            _maketApi = maketApi;
        }

        #region CheckObjectDataForDefect

        /// <summary>
        /// Проверка по данным из контрольной цифры на наличие заявки для объекта загружается для дня КЦ.
        /// </summary>
        /// <param name="genObj">Объект, для которого необходимо проверить данные.</param>
        /// <param name="zvk">Заявка из контрольной цифры.</param>
        /// <param name="zvkParamMap">Map-список параметров для сравнения.</param>
        /// <returns>Возвращает коллекцию результатов проверки.</returns>
        public List<CheckResult> CheckObjectDataByZVK(IGenObject genObj, IZVKHeader zvk, IList<IZVKParamsMapItem> zvkParamMap) {
            // Walks every mapped parameter point by point, advancing a clock one grid step per
            // point, and compares only the points whose time falls in the header's window. It
            // returns an empty list when every compared point matches, when the map is empty, or
            // when no mapped parameter exists on genObj.
            List<CheckResult> checkResult = new List<CheckResult>();

            int maxPointCount = genObj.MaxPointCount;
            // nextTime      - время в объекте с которым работаем сейчас определяется как DayStartTime.Date
            // previousTime  - время на 1 шаг сетки меньше чем nextTime для сравнения с значениями в заявках по умолчанию равно nextTime - gridStep
            DateTime nextTime = TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(zvk.DtFrom).Date);
            // The lower bound is one grid step before DtFrom, computed in local time. With a 3600
            // s step and DtFrom at 10:00 local, previousTime is 09:00 local, so the 09:00 point is
            // the first one checked.
            DateTime previousTime = TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(zvk.DtFrom).AddSeconds(-genObj.GridStep));

            // The upper bound is exclusive: a point whose time equals DtTo is not compared.
            DateTime endTime = zvk.DtTo;

            string strTypeName = "Modes.DataAccess.IZVKHeader";

            // Finds the concrete header type in the loaded assemblies so that its properties can
            // be read by name. The first assembly that yields a type ends the search, and t stays
            // null if no assembly yields one.
            Type t = null;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) {
                t = TypeFinder(a, strTypeName);
                if (t != null)
                    break;
            }

            // объект для работы с параментом заявки, получаемым по отображению из списка параметров genObj
            foreach (IZVKParamsMapItem zpmi in zvkParamMap) {
                // The clock is reset to the start of the local day for every mapped parameter,
                // because the inner loop has advanced it past the previous parameter's points.
                nextTime = TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(zvk.DtFrom).Date);
                // AttrZVK names a property of the header type, and its value is compared with
                // every point of the parameter named NameParam.
                PropertyInfo pi = t.GetProperty(zpmi.AttrZVK);
                object zvkValue = pi.GetValue(zvk, null);
                // A map entry whose NameParam is not a parameter of genObj is skipped and adds no
                // result.
                IVarParam vp = genObj.GetVarParam(zpmi.NameParam);
                
                if (vp != null) {

                    Type ivpType = vp.GetType();

                    // The loop index j counts from the first point of the day, so points before
                    // the window still advance the clock but are not compared. This keeps j equal
                    // to the point's index in vp, which is the index stored in each CheckResult.
                    // With a 3600 s step and a window of 10:00 to 12:00 local, points 9, 10 and 11
                    // are compared.
                    for (int j = 0; j < vp.PointCount; j++) {
                        // !!! сделано для того чтобы учитывались все времена которые надо, т.е. при одном и том же времени учитывался только первый
                        // попавший в время начала КЦ
                        if (nextTime >= previousTime && nextTime < endTime) {
                            // Обрабатывается параметры типа VarParamEnum - они не имею значения, а только ValueId, его необходимо преобразовать в строку
                            object ivpValue = null;
                            // Enum parameters are compared by their text. A point with no value
                            // becomes an empty string, not null, so it counts as a mismatch
                            // against a null header value.
                            if (vp.GetType() == typeof(VarParamEnum)) {
                                ivpValue = GetEnumValue((IVarParamEnum)vp, j);
                            }
                            else
                                ivpValue = vp.GetValue(j);

                            // сравнение для параметров
                            if (ivpValue == null && zvkValue == null) {
                                // Each step is added in local time and converted back to system
                                // time. Every path through the loop body advances the clock
                                // exactly once, so the early continue must advance here because it
                                // skips the advance at the end of the body.
                                nextTime = TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(nextTime).AddSeconds(genObj.GridStep));
                                continue;
                            }

                            // Values of different runtime types never reach IsEqualValue and are
                            // always reported. For example, a Double 1.0 against an Int32 1 is
                            // reported as a difference.
                            if ((ivpValue != null) && (zvkValue != null)) {
                                if (ivpValue.GetType() == zvkValue.GetType()) {
                                    if (IsEqualValue(zvkValue, ivpValue)) {
                                        nextTime = TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(nextTime).AddSeconds(genObj.GridStep));
                                        continue;
                                    }
                                }
                            }

                            // значения различаются - фиксируется результат проверки
                            CheckResult cr = new CheckResult(String.Format("Проверка по заявкам. (№ заявки: {0}, параметр: {1}, текущее значение: {2}, значение в заявке: {3})", zvk.SelfNumber, zpmi.NameParam, ((ivpValue == null) ? "не указано" : ivpValue), ((zvkValue == null) ? "не указано" : zvkValue)), 1, j, genObj, vp, CheckResultType.NonValid, true);

                            // One result is added per differing point, with the point index j, the
                            // object and the parameter.
                            checkResult.Add(cr); 
                        }
                        // The clock also advances for points outside the window, so the point
                        // times stay aligned with j.
                        nextTime = TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(nextTime).AddSeconds(genObj.GridStep));
                    }
                }
            }
            // Results keep map order first and point order second.
            return checkResult;
        }

        /// <summary>
        /// Метод для поиска типа. Сначала поиск среди сборок, потом классов по интерфейсу
        /// </summary>
        /// <param name="a"></param>
        /// <param name="strTypeName"></param>
        /// <returns></returns>
        private Type TypeFinder(Assembly a, string strTypeName) {
            // Lists every type declared in the assembly and looks for the one that both implements
            // the named interface and has the full name Modes.ZVKHeader.
            Type[] types = a.GetTypes();
            string[] intName = new string[] { strTypeName };

            TypeFilter typeFilt = new TypeFilter(MyInterfaceFilter);

            string nameClass = string.Empty;

            for (int i = 0; i < types.Length; i++) {
                Type type = types[i];
                // MyInterfaceFilter is applied to each interface of the type, so a non-empty
                // result means the type implements an interface whose full name equals
                // strTypeName.
                Type[] ints = type.FindInterfaces(typeFilt, intName[0]);

                // Both conditions are required, and the first type that satisfies them ends the
                // scan.
                if ((ints.Length > 0) && (type.FullName == "Modes.ZVKHeader")) {
                    nameClass = type.FullName;
                    break;
                }
            }

            // When no type in this assembly matches, null tells the caller to try the next
            // assembly.
            if (nameClass == string.Empty)
                return null;

            // The match is resolved again by name from the same assembly, which returns the same
            // type that was found in the scan.
            return a.GetType(nameClass);
        }

        /// <summary>
        /// Реализация фильтрации типов. Являются ли они тем, чем кажутся.
        /// </summary>
        /// <param name="typeObj"></param>
        /// <param name="criteriaObj"></param>
        /// <returns></returns>
        private bool MyInterfaceFilter(Type typeObj, Object criteriaObj) {
            // For a non-generic interface, Type.ToString returns its namespace-qualified name, so
            // the comparison is a plain string equality against that full name.
            if (typeObj.ToString() == criteriaObj.ToString())
                return true;
            else
                return false;
        }

        /// <summary>
        /// Сравенение значений параметра тегов из заявки и данных загруженной среза
        /// </summary>
        /// <param name="zvkValue">Значение из заявки.</param>
        /// <param name="genObjectValue">Значение параметра объекта.</param>
        /// <returns>Возвращает true, если значения совпадают, в противном случае false.</returns>
        private bool IsEqualValue(object zvkValue, object genObjectValue) {
            // The caller only passes values of the same runtime type, so the switch on the header
            // value's type name also describes the object value.
            switch (zvkValue.GetType().Name) {
                case "String":
                    if (Convert.ToString(zvkValue) == Convert.ToString(genObjectValue))
                        return true;
                    break;
                case "Double":
                    if (Convert.ToDouble(zvkValue) == Convert.ToDouble(genObjectValue))
                        return true;
                    break;
                case "Int32":
                    if (Convert.ToInt32(zvkValue) == Convert.ToInt32(genObjectValue))
                        return true;
                    break;
                case "Boolean":
                    if (Convert.ToBoolean(zvkValue) == Convert.ToBoolean(genObjectValue))
                        return true;
                    break;
                // Any other type is compared after conversion to Int32. This is the path that
                // enum-backed and other integral values take.
                default:
                    if (Convert.ToInt32(zvkValue) == Convert.ToInt32(genObjectValue))
                        return true;
                    break;
            }
            
            // The method reaches this point only after a typed comparison has found the values
            // unequal.
            return false;
        }

        #endregion

        #region Полученные заявки

        /// <summary>
        /// Получить все изменения для списка станций за определённый день
        /// </summary>
        /// <param name="lstNameEquipment"></param>
        /// <param name="dt"></param>
        /// <param name="needGuid"></param>
        /// <param name="layerOffset"></param>
        /// <returns></returns>
        public IList<IChangedGenObject> GetMaketReceivedChanges(List<string> lstNameEquipment, DateTime dt, Guid needGuid, int layerOffset) {

            // The cache is shared by every station in the list, so the maket for needGuid is
            // fetched once even when several stations are processed.
            Dictionary<Guid, IMaketEquipment> dictMakets = new Dictionary<Guid, IMaketEquipment>();
            List<IChangedGenObject> resultGiList = new List<IChangedGenObject>();
           
            // A separate time slice is loaded for the day, so the objects reset and compared below
            // belong to this call only.
            IModesTimeSlice extTempMts = _aggregate.GetGenObjectsForDay(dt, 0, true, 1);
            foreach (string item in lstNameEquipment) {
                // Each name is looked up as a station in that slice, and its subtree is compared
                // with the same maket needGuid.
                IGenObject gobj = extTempMts.FindGenObject("station", item);

                // необходимо сбросить значения до тех, которые должны быть в подключенном слое
                gobj.ResetValuesToLayer(layerOffset, ValueSource.NotDefined);

                // Only the station object itself is reset to layerOffset before the comparison.
                // The list of makets not yet sent, by contrast, resets every object in the
                // subtree.
                resultGiList.AddRange(innerGetMaketReceivedChanges(gobj, needGuid, dictMakets));    
            }

            // The result holds one root ChangedGenObject per station name, in list order.
            return resultGiList;
        }

        /// <summary>
        /// Метод сранения локального и полученного заявок.
        /// </summary>
        /// <param name="selGenObject">Объект с заявками</param>
        /// <param name="compGenObject">Объект, полученный с 53500 сервера</param>
        /// <returns></returns>
        public IChangedGenObject GetChangesForGenObjects(IGenObject selGenObject, IGenObject compGenObject) {
            IChangedGenObject returnIchngObj = new ChangedGenObject();
            // needAllChanged is true, so every parameter appears in the result even when none of
            // its points differ.
            Compare(selGenObject, compGenObject, returnIchngObj, true);

            return returnIchngObj;
        }

        #endregion

        #region Неотправленные заявки

        /// <summary>
        /// Получить неотправленные настройки для заданного списка станций
        /// </summary>
        /// <param name="lstNameEquipment"></param>
        /// <param name="dt"></param>
        /// <param name="idLayer"></param>
        /// <param name="offset"></param>
        /// <param name="idArea"></param>
        /// <returns></returns>
        public IList<IChangedGenObject> 
            GetNotSendedChangesForStationList(List<string> lstNameEquipment, DateTime dt, int idLayer, int offset, int idArea) {

            // С текущим смещением
            IList<int> layersInt = _aggregate.GetLayersByArea(idArea).Where(n => n.OffsetLocal <= offset).Select(n => n.Id).ToArray();

            Dictionary<Guid, IMaketEquipment> dictMakets = new Dictionary<Guid, IMaketEquipment>();
            List<IChangedGenObject> resultGiList = new List<IChangedGenObject>();

            // нужен временный ModesTimeSlice, это необходимо для ChangedGenObject, т.к. 
            // если их брать из глобального, то они попадут в глобальный и изменения 
            // пропадут после загрузки общих данных
            IModesTimeSlice extTempMts = _aggregate.GetGenObjectsForDay(dt, idArea, true, 1);

            // Headers are taken for the local day that starts at dt, and only those whose layer
            // belongs to the area with OffsetLocal not above offset are kept. For offset 2, for
            // example, layers with offsets 0, 1 and 2 pass the filter.
            IList<IMaketHeader> maketHeaderList =
                _maketApi.GetMaketHeaders(dt, TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(dt).AddDays(1))).
                Where(n => layersInt.Contains(n.Id_Layer.Value)).ToArray();

            // Equipment info is fetched in one call for all kept headers, keyed by their Mrid.
            IList<IMaketEquipmentInfo> maketEquipInfoList = _maketApi.GetMaketEquipmentInfo(maketHeaderList.Select(n =>n.Mrid).ToList());

            Dictionary<Guid, IList<int>> dictMaketEquipInfoList = new Dictionary<Guid, IList<int>>();
            // Maps each maket Mrid to the IdInner values of its equipment, so that a station can
            // be matched to makets without fetching the full equipment trees. Dictionary.Add
            // throws if the same Mrid appears twice.
            foreach (IMaketEquipmentInfo mei in maketEquipInfoList) {
                List<int> lstIdsInner = mei.EquipmentInfo.Select(n => n.IdInner).ToList();
                dictMaketEquipInfoList.Add(mei.Mrid, lstIdsInner);
            }

            // Each station is processed against the same header list, equipment map and maket
            // cache.
            foreach (string item in lstNameEquipment) {

                // для каждой станции из списка выбранных
                IGenObject gobj = extTempMts.FindGenObject("station", item);

                // необходимо сбросить значения до тех, которые должны быть в подключенном слое
                foreach (IGenObject gobjForReset in gobj.GetFlatList()) {
                    // Every object in the station subtree is reset to the layer at offset, so the
                    // values compared below are the ones of that layer.
                    gobjForReset.ResetValuesToLayer(offset, ValueSource.NotDefined);
                }

                // получаем данеы по изменениям
                resultGiList.AddRange(GetNotSendedChanges(gobj, dt, maketHeaderList.ToList(), dictMaketEquipInfoList, dictMakets));
            }

            // The result holds one root per station, in the order of lstNameEquipment.
            return resultGiList;
        }

        #endregion

        /// <summary>
        /// Метод для получения неотправленных изменений для станций
        /// </summary>
        /// <param name="genTree"> Объект, изменения для которого ищутся. Т.е. грузим значения из БД</param>
        /// <param name="dt"></param>
        /// <param name="listMaketHeader"></param>
        /// <param name="dictMaketEquipInfo"></param>
        /// <param name="dictMakets"></param>
        private IList<IChangedGenObject> GetNotSendedChanges(IGenObject genTree, DateTime dt, IList<IMaketHeader> listMaketHeader, 
            Dictionary<Guid, IList<int>> dictMaketEquipInfo, Dictionary<Guid, IMaketEquipment> dictMakets) {

            // Guid.Empty here means that no sent or accepted maket containing this station has
            // been chosen yet.
            Guid needGuid = Guid.Empty;
            List<IChangedGenObject> resultGiList = new List<IChangedGenObject>();

            if (genTree == null)
                return null;
                
            // id наших объектов, на объектах в этом узле дерева
            int idStation = genTree.IdInner;
            // The station is matched to makets by IdInner. The objects inside its tree are matched
            // to the maket tree by Id.
            IList<IGenObject> flatList = genTree.GetFlatList();

            // Builds the mirror tree once. The ChangedGenObject entries filled later are reached
            // through this dictionary by Id, and they are the same objects held under the root.
            Dictionary<int, IChangedGenObject> changedGenObjectDict = CreateChangedGenObject(genTree);

            // Only the root is created without an owner, so the result holds a single entry, and
            // the fills below reach it through its Children.
            foreach (KeyValuePair<int, IChangedGenObject> cgoItem in changedGenObjectDict) {
                if (cgoItem.Value.Owner == null)
                    resultGiList.Add(cgoItem.Value);
            }

            Dictionary<Guid, DateTime?> lstValidMakets = new Dictionary<Guid, DateTime?>();

            // A header qualifies when its State has either the sent bit or the accepted bit and
            // its equipment list contains the station's IdInner. Duplicate Mrids are kept once.
            foreach (IMaketHeader mh in listMaketHeader) {
                // Если заявка отправлена на КП или Одобрена
                if ((mh.State & ((int)StatePosted.sent | (int)StateProceed.Accepted)) != 0) {
                    // Если в заявке есть эта станция
                    if (dictMaketEquipInfo[mh.Mrid].Contains(idStation))
                        if(!lstValidMakets.ContainsKey(mh.Mrid))
                            lstValidMakets.Add(mh.Mrid, mh.DtSent);
                }
            }

            // Picks the qualifying maket with the latest DtSent. A null DtSent never compares
            // greater, so such makets are never chosen, and of equal dates the first one seen is
            // kept.
            DateTime? lastSentDt = DateTime.MinValue;

            // выбирается самая "свежая" заявка - DtSent
            foreach (KeyValuePair<Guid, DateTime?> kvp in lstValidMakets) {
                if (kvp.Value > lastSentDt) {
                    needGuid = kvp.Key;
                    lastSentDt = kvp.Value;
                }
            }
            if (needGuid == Guid.Empty){
                // AllValuesNotNullValues returns true only when every point in the whole subtree
                // is null. In that case the root goes back with no children. Otherwise every
                // object's own values are recorded as unsent changes.
                if (AllValuesNotNullValues(genTree))
                    return resultGiList;
                else {
                    foreach (IGenObject go in flatList) {
                        GetNewChanged(go, changedGenObjectDict[go.Id]);
                        
                    }
                    return resultGiList;
                }
            }
            else {
                // The chosen maket is fetched only if it is not already cached. The first element
                // of the returned list is stored, and it may be null.
                if (!dictMakets.ContainsKey(needGuid)) {
                    // заявки получаются с 53500 сервера
                    List<Guid> lstGuids = new List<Guid>();
                    lstGuids.Add(needGuid);
                    dictMakets.Add(needGuid, _maketApi.GetMaketEquipment(lstGuids)[0]);
                }

                IMaketEquipment resultME = dictMakets[needGuid];

                // With no equipment for the maket, there is nothing to compare against, so every
                // object's values are recorded as unsent changes.
                if (resultME == null) {
                    foreach (IGenObject go in flatList) {
                        GetNewChanged(go, changedGenObjectDict[go.Id]);
                    }
                }
                else {
                    // ищем станцию в заявке, которая соответствует искомой станции
                    // для этого проходим каждый заявочный оборудование
                    IGenObject resultStation = resultME.GenTree[0];
                    // Searches every tree of the maket for an object whose IdInner equals the
                    // station's. The break only ends the scan of one tree, so a match in a later
                    // tree replaces an earlier one. If nothing matches, the first tree's root is
                    // used.
                    for (int i = 0; i < resultME.GenTree.Count; i++) {
                        IList<IGenObject> tempList = resultME.GenTree[i].GetFlatList();
                        // в пределах каждого просматриваем станции
                        foreach (IGenObject go in tempList) {
                            if (go.IdInner == idStation) {
                                resultStation = go;
                                break;
                            }
                        }
                    }
                    

                    IList<IGenObject> resultFlatList = resultStation.GetFlatList();
                    Dictionary<int, IGenObject> resultDict = new Dictionary<int, IGenObject>();
                    foreach (IGenObject item in resultFlatList) {
                        // Maket objects are keyed by Id, and Dictionary.Add throws if two objects
                        // share an Id.
                        resultDict.Add(item.Id, item);
                    }

                    // теперь сравнение для указанной станции



                    foreach (IGenObject go in flatList) {
                        // With needAllChanged false, only parameters that have at least one
                        // differing point are added. Local objects that are absent from the maket
                        // are recorded in full.
                        if (resultDict.ContainsKey(go.Id)) {
                            Compare(go, resultDict[go.Id], changedGenObjectDict[go.Id], false);
                        }
                        else {
                            GetNewChanged(go, changedGenObjectDict[go.Id]);
                        }
                    }
                }
                // The root is returned after its children have been filled in place through
                // changedGenObjectDict.
                return resultGiList;
            }
        }

        /// <summary>
        /// Метод заполняет неотправленный ChangedGenObject значениями
        /// </summary>
        /// <param name="genObjBase">Объект, значения которого переносятся в изменения.</param>
        /// <param name="chahged">Заполняемый ChangedGenObject.</param>
        private void GetNewChanged(IGenObject genObjBase, IChangedGenObject chahged) {
            // Builds one VarParamChanged per parameter of genObjBase, in which every point carries
            // the local value and a null maket value, and attaches them to chahged.
            try {
                IGenObject go = genObjBase;

                ObservableCollection<IChangedGenObject> listChangedGO = new ObservableCollection<IChangedGenObject>();

                // параметры
                for (int i = 0; i < go.VarParams.Count; i++) {
                    // The parameter is fetched again by name from the object, and every value is
                    // read from that fetched parameter.
                    string varParName = go.VarParams[i].Name;
                    VarParamChanged vpc = new VarParamChanged(null);
                    IVarParam item = go.GetVarParam(varParName);

                    vpc.Id = item.Id;
                    vpc.Name = item.Name;
                    vpc.Description = item.Description;
                    vpc.ValueType = item.ValueType;
                    vpc.Owner = chahged;

                    for (int j = 0; j < item.PointCount; j++) {

                        object objBaseValue = null;
                        // The maket side stays null for every point, because this path has no
                        // maket object.
                        object objMaketValue = null;
                        if (item.GetType() == typeof(VarParamEnum)) {
                            objBaseValue = GetEnumValue((IVarParamEnum)item, j);
                        }
                        else
                            objBaseValue = item.GetValue(j);

                        // The manual flag is passed as false for every point recorded here.
                        vpc.AddValue(j, item.Id, objBaseValue, objMaketValue, false);
                        // IsChanged is set only when the parameter has at least one point.
                        vpc.IsChanged = true;
                    }
                    // если нет значений в дельте, то создается VarParamChanged c IsChanged = false и Count = 0
                    // необходимо чтобы пользователь видел, что ПТК в сутки перешел на неотправленные заявки
                    listChangedGO.Add(vpc);
                }
                // Изменения для станций
                foreach (IChangedGenObject vpcItem in listChangedGO) {
                    // Each parameter is inserted at position 0, so the children end up in the
                    // reverse of VarParams order, ahead of any children already present.
                    chahged.Children.Insert(0, vpcItem);
                }
                
                // Only this node is marked. Its owners are not marked here, unlike Compare, which
                // marks the whole owner chain.
                chahged.IsChanged = true;
            }
            catch (Exception) {
                throw;
            }
        }

        /// <summary>
        /// Метод для определения по значению параметра из INT типа, если это VarParamEnum, то выбихраем его текстовое отображение для параметра
        /// </summary>
        /// <param name="item"></param>
        /// <param name="point"></param>
        /// <returns></returns>
        private string GetEnumValue(IVarParamEnum item, int point) {
            // Reads the raw integer of the point. The second index argument is passed as false.
            int? enumObjValue = item[point, false]; // получаем int значения

            // A point with no value becomes an empty string rather than null, so callers always
            // compare enum points as strings.
            if (!enumObjValue.HasValue)
                return string.Empty;
            else { 
                // A known id yields its name. An id missing from EnumValues falls back to its
                // digits, so a value of 3 with no entry for 3 yields the string "3".
                if (item.EnumValues.ContainsId(enumObjValue.Value)){
                    return item.EnumValues[enumObjValue.Value].Name;
                }
                else
                    return enumObjValue.Value.ToString();
            }
        }

        /// <summary>
        /// Сравнение станций, если станции отличаются, то для них создается ChangesGO
        /// </summary>
        /// <param name="genObjBase">Объект из глобального слайса</param>
        /// <param name="genObjMaket">Объект из полученной заявки</param>
        public void Compare(IGenObject genObjBase, IGenObject genObjMaket, IChangedGenObject chahged, bool needAllChanged) {
            // Pairs the parameters of both objects by name, compares them point by point, and adds
            // one VarParamChanged per parameter to chahged's children when needAllChanged is set
            // or when the parameter has a differing point.
            try {
                IGenObject go1 = genObjBase;
                IGenObject go2 = genObjMaket;

                ObservableCollection<IChangedGenObject> listChangedGO
                    = new ObservableCollection<IChangedGenObject>();

                // Uses the parameter name as the key. Every local parameter is entered first, and
                // maket parameters then fill the second slot or add new entries.
                Dictionary<string, DupleVarParam> dictAllVarParams = new Dictionary<string, DupleVarParam>();

                // Dictionary.Add throws if go1 lists two parameters with the same name.
                for (int i = 0; i < go1.VarParams.Count; i++) {
                    string varParName = go1.VarParams[i].Name;
                    IVarParam item = go1.GetVarParam(varParName);

                    DupleVarParam dvp = new DupleVarParam();
                    dvp.ivpForGo1 = item;
                    dvp.ivpForGo2 = null;
                    dictAllVarParams.Add(varParName, dvp);
                }

                for (int i = 0; i < go2.VarParams.Count; i++) {
                    string varParName = go2.VarParams[i].Name;
                    IVarParam item = go2.GetVarParam(varParName);

                    if (!dictAllVarParams.ContainsKey(varParName)) {
                        DupleVarParam dvp = new DupleVarParam();
                        dvp.ivpForGo1 = null;
                        dvp.ivpForGo2 = item;
                        dictAllVarParams.Add(varParName, dvp);
                    }
                    else {
                        dictAllVarParams[varParName].ivpForGo2 = item;
                    }
                }

                // Each entry has at least one side set, so ipv is never null.
                foreach (KeyValuePair<string, DupleVarParam> item in dictAllVarParams) {
                    bool VarParamCollectionChangedCreated = false;
                    VarParamChanged vpc = new VarParamChanged(null);
                    IVarParam ipv;

                    // The local parameter, when present, supplies the metadata and decides whether
                    // both sides are read as enum text.
                    if (item.Value.ivpForGo1 != null) {
                        ipv = item.Value.ivpForGo1;
                    }
                    else {
                        ipv = item.Value.ivpForGo2;
                    }

                    // Id, Name, Description and ValueType are copied from ipv, and the owner is
                    // set to the target node.
                    vpc.Id = ipv.Id;
                    vpc.Name = ipv.Name;
                    vpc.Description = ipv.Description;
                    vpc.ValueType = ipv.ValueType;
                    vpc.Owner = chahged;

                    if ((item.Value.ivpForGo1 != null) && (item.Value.ivpForGo2 != null)) {

                        // When both sides exist, the longer side sets the loop length. Points
                        // missing from the shorter side are recorded with null on that side and
                        // count as changes.
                        if (item.Value.ivpForGo1.PointCount >= item.Value.ivpForGo2.PointCount) {
                            for (int j = 0; j < item.Value.ivpForGo1.PointCount; j++) {
                                object objBase = null;
                                object objMaket = null;

                                // The enum check uses ipv, so when the local side is a
                                // VarParamEnum, the maket side is also read through GetEnumValue.
                                if (ipv.GetType() == typeof(VarParamEnum)) {
                                    objBase = GetEnumValue((IVarParamEnum)item.Value.ivpForGo1, j);
                                }
                                else
                                    objBase = item.Value.ivpForGo1.GetValue(j);

                                // Example: with 24 local points and 23 maket points, point 23 is
                                // recorded as a pair of the local value and null and counts as a
                                // change.
                                if (j >= item.Value.ivpForGo2.PointCount) {
                                    vpc.AddValue(j, item.Value.ivpForGo2.Id, objBase, objMaket, false);
                                    vpc.IsChanged = true;
                                    VarParamCollectionChangedCreated = true;
                                }
                                else {
                                    if (ipv.GetType() == typeof(VarParamEnum)) {
                                        objMaket = GetEnumValue((IVarParamEnum)item.Value.ivpForGo2, j);
                                    }
                                    else
                                        objMaket = item.Value.ivpForGo2.GetValue(j);

                                    // The |= keeps the flag set once any point differs. The maket
                                    // point's IsRealPoint is passed as the flag for the pair.
                                    VarParamCollectionChangedCreated |= VpcValueSet(vpc, objBase, objMaket, j,
                                        item.Value.ivpForGo2.GetPointInfo(j).IsRealPoint);
                                }
                            }
                        }
                        else {
                            // In the branch where the maket side is longer, the maket value is
                            // read first for every point, and the local value only while j is in
                            // range.
                            for (int j = 0; j < item.Value.ivpForGo2.PointCount; j++) {
                                object objBase = null;
                                object objMaket = null;

                                if (ipv.GetType() == typeof(VarParamEnum)) {
                                    objMaket = GetEnumValue((IVarParamEnum)item.Value.ivpForGo2, j);
                                }
                                else
                                    objMaket = item.Value.ivpForGo2.GetValue(j);

                                if (j < item.Value.ivpForGo1.PointCount) {
                                    if (ipv.GetType() == typeof(VarParamEnum)) {
                                        objBase = GetEnumValue((IVarParamEnum)item.Value.ivpForGo1, j);
                                    }
                                    else
                                        objBase = item.Value.ivpForGo1.GetValue(j);

                                    // In this branch, the flag for pairs within range comes from
                                    // IsManualyEdited on the maket side, not from IsRealPoint.
                                    VarParamCollectionChangedCreated |= VpcValueSet(vpc, objBase, objMaket, j,
                                        item.Value.ivpForGo2.IsManualyEdited(j));
                                }
                                else {
                                    // Points beyond the local count are recorded as a pair of null
                                    // and the maket value, flagged with the maket point's
                                    // IsRealPoint, and count as changes.
                                    vpc.AddValue(j, item.Value.ivpForGo1.Id, objBase, objMaket,
                                        item.Value.ivpForGo2.GetPointInfo(j).IsRealPoint);
                                    vpc.IsChanged = true;
                                    VarParamCollectionChangedCreated = true;
                                }
                            }
                        }
                    }
                    else {
                        // A parameter that exists only locally is recorded with null maket values,
                        // and every one of its points counts as a change.
                        if (item.Value.ivpForGo1 != null) {
                            for (int j = 0; j < item.Value.ivpForGo1.PointCount; j++) {
                                object objBase = null;
                                object objMaket = null;

                                if (ipv.GetType() == typeof(VarParamEnum)) {
                                    objBase = GetEnumValue((IVarParamEnum)item.Value.ivpForGo1, j);
                                }
                                else
                                    objBase = item.Value.ivpForGo1.GetValue(j);

                                // The manual flag is false for these points, since no maket point
                                // exists.
                                vpc.AddValue(j, item.Value.ivpForGo1.Id, objBase, objMaket, false);
                                vpc.IsChanged = true;
                                VarParamCollectionChangedCreated = true;
                            }
                        }
                        else {
                            // A parameter that exists only in the maket is recorded with null
                            // local values, and every one of its points counts as a change.
                            for (int j = 0; j < item.Value.ivpForGo2.PointCount; j++) {
                                object objBase = null;
                                object objMaket = null;

                                if (ipv.GetType() == typeof(VarParamEnum)) {
                                    objMaket = GetEnumValue((IVarParamEnum)item.Value.ivpForGo2, j);
                                }
                                else
                                    objMaket = item.Value.ivpForGo2.GetValue(j);

                                // Each point is recorded with the maket point's IsRealPoint as its
                                // flag.
                                vpc.AddValue(j, item.Value.ivpForGo2.Id, objBase, objMaket,
                                    item.Value.ivpForGo2.GetPointInfo(j).IsRealPoint);
                                vpc.IsChanged = true;
                                VarParamCollectionChangedCreated = true;
                            }
                        }
                    }

                    // Если нужно получить все данные
                    // Происходило добавление объекта VarParamChanged с IsChanged == false, но у которых были объекты vpcItem с IsChanged == true
                    if (!(!needAllChanged && ((vpc.Count <= 0) || !VarParamCollectionChangedCreated)))
                        listChangedGO.Add(vpc);
                }

                // A parameter is in listChangedGO when needAllChanged is true, or when it has
                // points and at least one of them differs. Parameters are appended in the order of
                // the name dictionary.
                foreach (IChangedGenObject vpcItem in listChangedGO) {
                    chahged.Children.Add(vpcItem);
                }

                // The node and every one of its owners are marked changed only when at least one
                // parameter was added.
                if (listChangedGO.Count > 0) {
                    ChangeOwnerIsChanged(chahged);
                }
            }
            catch (Exception) {
                throw;
            }
        }

        /// <summary>
        /// Метод сверяет пару значений параметра и добавляет их в VarParamChanged; возвращает true, если значения отличаются
        /// </summary>
        /// <param name="vpc">Заполняемый VarParamChanged</param>
        /// <param name="objBase">Объект, выбранный для сравнения</param>
        /// <param name="objMaket">Объект, полученный с 53500 сервера</param>
        /// <param name="j">Номер точки</param>
        /// <param name="isManual">Признак точки</param>
        /// <returns></returns>
        private bool VpcValueSet(VarParamChanged vpc, object objBase, object objMaket, int j, bool isManual) {
            // Every call records the pair at point j. The return value and vpc.IsChanged say
            // whether the two values differ.
            bool IsChangedChanged = false;
            try {

                // Two nulls are recorded as equal.
                if ((objBase == null) && (objMaket == null)) {
                    vpc.AddValue(j, vpc.Id, objBase, objMaket, isManual);
                    return IsChangedChanged;
                }

                // Exactly one null always counts as a difference.
                if ((objBase == null) || (objMaket == null)) {
                    vpc.AddValue(j, vpc.Id, objBase, objMaket, isManual);
                    IsChangedChanged = true;
                    return IsChangedChanged;
                }

                // Values are compared only when their runtime type names match. A Double 1.0
                // against an Int32 1 goes to the else branch and counts as a difference.
                if (objBase.GetType().Name == objMaket.GetType().Name) {
                    // Both values share the type, so the conversions on both sides are of the same
                    // kind.
                    switch (objBase.GetType().Name) {
                        case "String":
                            if (Convert.ToString(objBase) != Convert.ToString(objMaket)) {
                                vpc.AddValue(j, vpc.Id, objBase, objMaket, isManual);
                                IsChangedChanged = true;
                            }
                            else
                                vpc.AddValue(j, vpc.Id, objBase, objMaket, isManual);
                            break;
                        case "Double":
                            if (Convert.ToDouble(objBase) != Convert.ToDouble(objMaket)) {
                                vpc.AddValue(j, vpc.Id, objBase, objMaket, isManual);
                                IsChangedChanged = true;
                            }
                            else
                                vpc.AddValue(j, vpc.Id, objBase, objMaket, isManual);
                            break;
                        case "Int32":
                            if (Convert.ToInt32(objBase) != Convert.ToInt32(objMaket)) {
                                vpc.AddValue(j, vpc.Id, objBase, objMaket, isManual);
                                IsChangedChanged = true;
                            }
                            else
                                vpc.AddValue(j, vpc.Id, objBase, objMaket, isManual);
                            break;
                        case "Boolean":
                            if (Convert.ToBoolean(objBase) != Convert.ToBoolean(objMaket)) {
                                vpc.AddValue(j, vpc.Id, objBase, objMaket, isManual);
                                IsChangedChanged = true;
                            }
                            else
                                vpc.AddValue(j, vpc.Id, objBase, objMaket, isManual);
                            break;
                        // Other types, including enum values, are compared as Int32.
                        default:
                            if (Convert.ToInt32(objBase) != Convert.ToInt32(objMaket)) {
                                vpc.AddValue(j, vpc.Id, objBase, objMaket, isManual);
                                IsChangedChanged = true;
                            }
                            else
                                vpc.AddValue(j, vpc.Id, objBase, objMaket, isManual);
                            break;
                    }
                }
                else {
                    // Values whose type names differ are recorded and reported as differing
                    // without being converted.
                    vpc.AddValue(j, vpc.Id, objBase, objMaket, isManual);
                    IsChangedChanged = true;
                }
            }
            catch (Exception) {
                throw;
            }
            finally {
            }

            // IsChanged is only ever set to true here, never reset, so an earlier difference on
            // the same vpc stays marked.
            if (IsChangedChanged)
                vpc.IsChanged = true;

            return IsChangedChanged;
        }


        /// <summary>
        /// Создать объект ChangedGenObject
        /// </summary>
        /// <param name="_needStationGo">Original genObject</param>
        /// <returns>Created ChangedGenObject</returns>
        private Dictionary<int, IChangedGenObject> CreateChangedGenObject(IGenObject _needStationGo) {
            // Returns every node of the mirror tree keyed by the source object's Id. The root is
            // the only node without an owner.
            Dictionary<int, IChangedGenObject> result = new Dictionary<int, IChangedGenObject>();
            AddChangedToDict(_needStationGo, null, result);

            return result;
        }

        /// <summary>
        /// Mirrors one object and then recurses into its children, so the tree shape, the owner
        /// links and the Children lists match the source tree. A source tree with a repeated Id
        /// makes Dictionary.Add throw.
        /// </summary>
        private void AddChangedToDict(IGenObject _go, IChangedGenObject _parent, Dictionary<int, IChangedGenObject> _dct) {
            IChangedGenObject changedGenObj = new ChangedGenObject();
            changedGenObj.Id = _go.Id;
            changedGenObj.Name = _go.Name;
            changedGenObj.Description = _go.Description;
            changedGenObj.Owner = _parent;

            if (_parent != null) {
                _parent.Children.Add(changedGenObj);
            }

            _dct.Add(changedGenObj.Id, changedGenObj);

            // Children are visited after the parent is in the dictionary, so the dictionary is
            // filled depth-first.
            foreach (IGenObject child in _go.Children) {
                AddChangedToDict(child, changedGenObj, _dct);
            }
        }

        /// <summary>
        /// Returns false at the first non-null point in this object or in any descendant. An object
        /// with no parameters and no children returns true.
        /// </summary>
        private bool AllValuesNotNullValues(IGenObject _go) {
            foreach (IVarParam iVP in _go.VarParams) {
                for (int j = 0; j < iVP.PointCount; j++) {
                    if (iVP.GetValue(j) != null)
                        return false;
                }
            }
                // Children are checked only after every parameter of this object has no values.
                foreach (IGenObject child in _go.Children) {
                    if (!AllValuesNotNullValues(child))
                        return false;
                }

            return true;
        }


        /// <summary>
        /// Compares a station subtree with the maket needGuid. Unlike GetNotSendedChanges, it
        /// matches the station by Id rather than IdInner and passes needAllChanged as true, so each
        /// compared parameter is listed even when unchanged.
        /// </summary>
        internal IList<IChangedGenObject> innerGetMaketReceivedChanges(IGenObject genTree, Guid needGuid, Dictionary<Guid, IMaketEquipment> dictMakets) {

            List<IChangedGenObject> resultGiList = new List<IChangedGenObject>();

            if (genTree == null)
                return null;

            // список наших объектов, на объектах в этом узле дерева
            int idStation = genTree.Id;
            if (genTree == null)
                throw new Exception();
            else {
                IList<IGenObject> flatList = genTree.GetFlatList();


                // The mirror tree is filled in place. The returned list holds only its root.
                Dictionary<int, IChangedGenObject> changedGenObjectDict = CreateChangedGenObject(genTree);

                foreach (KeyValuePair<int, IChangedGenObject> cgoItem in changedGenObjectDict) {
                    if (cgoItem.Value.Owner == null)
                        resultGiList.Add(cgoItem.Value);
                }

                // Fetches the maket only on the first request for needGuid, storing the first
                // element of the returned list, which may be null.
                if (!dictMakets.ContainsKey(needGuid)) {
                    List<Guid> lstGuids = new List<Guid>();
                    lstGuids.Add(needGuid);
                    dictMakets.Add(needGuid, _maketApi.GetMaketEquipment(lstGuids)[0]);
                }

                IMaketEquipment resultME = dictMakets[needGuid];

                // With no maket equipment, every object's values are recorded as unsent changes.
                if (resultME == null) {
                    foreach (IGenObject go in flatList) {
                        GetNewChanged(go, changedGenObjectDict[go.Id]);
                    }
                }
                else {
                    IGenObject resultStation = resultME.GenTree[0];
                    // The search uses Id. A match in a later tree replaces one from an earlier
                    // tree, and the first tree's root is kept when nothing matches.
                    for (int i = 0; i < resultME.GenTree.Count; i++) {
                        IList<IGenObject> tempList = resultME.GenTree[i].GetFlatList();
                        // в пределах каждого просматриваем станции
                        foreach (IGenObject go in tempList) {
                            if (go.Id == idStation) {
                                resultStation = go;
                                break;
                            }
                        }
                    }

                    IList<IGenObject> resultFlatList = resultStation.GetFlatList();
                    Dictionary<int, IGenObject> resultDict = new Dictionary<int, IGenObject>();
                    // Dictionary.Add throws if two maket objects share an Id.
                    foreach (IGenObject item in resultFlatList) {
                        resultDict.Add(item.Id, item);
                    }



                    foreach (IGenObject go in flatList) {
                        if (resultDict.ContainsKey(go.Id))
                            Compare(go, resultDict[go.Id], changedGenObjectDict[go.Id], true);
                        else
                            GetNewChanged(go, changedGenObjectDict[go.Id]);
                    }
                }
                return resultGiList;
            }
        }

        /// <summary>
        /// Holds the local parameter (ivpForGo1) and the maket parameter (ivpForGo2) of one name.
        /// Compare always fills at least one of the two.
        /// </summary>
        internal class DupleVarParam {
            IVarParam _one;
            internal IVarParam ivpForGo1 { 
                get { return _one;} 
                set { _one = value; }
            }
            IVarParam _two;
            internal IVarParam ivpForGo2 {
                get { return _two; }
                set { _two = value; }
            }
        }

        /// <summary>
        /// Walks up the Owner chain and sets IsChanged on each node, so a change deep in the tree
        /// is visible at the station root.
        /// </summary>
        private void ChangeOwnerIsChanged(IChangedGenObject chahged) {
            chahged.IsChanged = true;
            if (chahged.Owner != null)
                ChangeOwnerIsChanged(chahged.Owner);
        }
    }
}
