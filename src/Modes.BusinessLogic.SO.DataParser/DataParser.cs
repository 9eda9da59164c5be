/*
 * Turns XML messages into model data. ParseBack borrows an object tree from a TreeSource and
 * resets the selected objects. It then writes each XML attribute into the matching parameter at a
 * time index and spreads received values over the points that were not received. After that it
 * either calculates and saves a new maket or builds a station maket, and its finally block
 * releases the tree slice. ParsePG flattens plan items into PlanValueItem entries,
 * ParseMaketSendResponse renders a response document as text, and TimeConv moves times into sync
 * zone 0 as it is called here.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Modes;
using Modes.DataAccess;

namespace Modes.BusinessLogic.SO.DataParser
{
    class DataParser
    {
        #region inner class IGO_VP
        /// <summary>
        /// Pairs an object with its variable parameters keyed by each definition's XmlTag, so XML
        /// attribute names can be looked up directly. Definitions for which GetVarParam returns
        /// null are left out, and two definitions sharing an XmlTag make Dictionary.Add throw.
        /// </summary>
        public class IGO_VP
        {
            public IGenObject IGO;
            public Dictionary<string, IVarParam> VP;

            public IGO_VP(IGenObject IGO)
            {
                this.IGO = IGO;
                VP = new Dictionary<string, IVarParam>(10);
                IVarParam vp;

                foreach (IVarParamDefinition vpMeta in IGO.GenObjType.VarParams)
                {
                    vp = IGO.GetVarParam(vpMeta.Name);
                    if (vp != null)
                        VP.Add(vpMeta.XmlTag, vp);
                }
            }
        }
        #endregion

        #region служебные функции
        /// <summary>
        /// Builds the "type,name" key of GODict. When Type is given the object is ignored, so an
        /// XML element name and its id attribute give the same key as an object whose type name and
        /// name match: Type "T" with Obj "N" gives "T,N".
        /// </summary>
        private string GetIGOIdr(IGenObject IGO, string Type = null, string Obj = null)
        {
            if (Type != null)
                return String.Format("{0},{1}", Type, Obj);
            return String.Format("{0},{1}", IGO.GenObjType.Name, IGO.Name);
        }

        /// <summary>
        /// Key of type id and name, checked against the subObjectSyntId keys to decide which
        /// objects ParseBack prepares.
        /// </summary>
        private string GetSyntKey(IGenObject IGO)
        {
            return String.Format("{0},{1}", IGO.GenObjType.Id.ToString(), IGO.Name);
        }

        /// <summary>
        /// Обозначает объекты в импортируемом макете
        /// </summary>
        /// <param name="IGO"></param>
        /// <param name="GODict"></param>
        private void IncludeStation(IGenObject IGO, Dictionary<string, IGO_VP> GODict)
        {
            // Marks the object and its whole flat list. It then climbs owners only while each
            // owner's key is in GODict, so the first unprepared owner stops the climb.
            IGO.IncludeInMaket = true;
            foreach (var item in IGO.GetFlatList())
                item.IncludeInMaket = true;

            IGenObject parent = IGO.Owner;
            while (parent != null && GODict.ContainsKey(GetIGOIdr(parent)))
            {
                parent.IncludeInMaket = true;
                parent = parent.Owner;
            }
        }

        private int GetTimeIndex(DateTime Offset, DateTime Start, int Step)
        {
            // Both times are converted to local HQ time before subtracting, and the whole seconds
            // are integer-divided by Step. Offset 02:00 and Start 00:00 with Step 3600 give 7200 /
            // 3600 = 2, and a partial step truncates, so 01:59 gives 1.
            return (int)(TimeConverter.SystemToLocalHqEx(Offset) - TimeConverter.SystemToLocalHqEx(Start)).TotalSeconds / Step;
        }


        #endregion

        /// <summary>
        /// Обработка результатов РСВ/ВСВГО/ВСВГП/ВСВГ
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="task"></param>
        /// <param name="layer"></param>
        /// <param name="stations"></param>
        /// <param name="vers"></param>
        /// <returns>idMaket</returns>
        public Guid ParseBack(IManagerOptions mngrOptions, ManagerMaketList mngrMaket, ManagerModel managerModel, XmlDocument xml, out ModesTaskType task, out int layer, out List<string> stations, out DateTime vers, DateTime dt, DateTime dtTarget,
            TreeSource[] objectsSource, Dictionary<string, string> subObjectSyntId,
            string sender, bool back, XmlDocument xmlSO,
            ref string Warning)
        {
            Guid Result = Guid.Empty;
            stations = new List<string>();
            MaketListDataSet newMkset;
            // Label put in front of the message when an exception is rethrown from the try block;
            // each stage overwrites it.
            string catchAction = null;
            Dictionary<string, IGO_VP> GODict = new Dictionary<string, IGO_VP>(30);
            Dictionary<IVarParam, List<int>> updatedIndexes = new Dictionary<IVarParam, List<int>>(100);
            int targetArea = 0;
            // An explicit synczone attribute decides the area: "second" gives 1 and any other
            // value gives 0.
            if (xml.DocumentElement.HasAttribute("synczone"))
                targetArea = "second".Equals(xml.DocumentElement.Attributes["synczone"].Value) ? 1 : 0;
            else
            {
                //Проанализируем первое 
                DateTime minDt = DateTime.MaxValue, elDt;
                // Without synczone, the earliest station dt decides. If it is 01:00 in zone-1
                // local time the area is 0, else if it is 00:30 in zone-2 local time the area is
                // 1, and otherwise it stays 0. Every station element needs a dt attribute here.
                foreach (XmlElement el in xml.SelectNodes("//station"))
                {
                    elDt = XmlConvert.ToDateTime(el.Attributes["dt"].Value, XmlDateTimeSerializationMode.Unspecified);
                    if (minDt > elDt)
                        minDt = elDt;
                }
                if (TimeConverter.SystemToLocalHqEx(minDt, SyncZone.First).TimeOfDay.TotalMinutes == 60)
                    targetArea = 0;
                else if (TimeConverter.SystemToLocalHqEx(minDt, SyncZone.Second).TimeOfDay.TotalMinutes == 30)
                    targetArea = 1;
            }

            string clientID = xml.DocumentElement.Attributes["clientid"].Value;

            // "rsv" maps to Rsv, "vsvgo" maps to Vsvgo, and any other value maps to VSVGP.
            task = xml.DocumentElement.Attributes["type"].Value.Equals("rsv") ? ModesTaskType.Rsv : (xml.DocumentElement.Attributes["type"].Value.Equals("vsvgo") ? ModesTaskType.Vsvgo : ModesTaskType.VSVGP);
            OptionsDataSet.MODES_LayersRow layerRecord = null;
            // Takes the first layer of the area whose idTask equals the task. This check runs
            // before the try block, so its exception gets no catchAction prefix and no slice has
            // been borrowed yet.
            foreach (var item in mngrOptions.GetLayersByArea(targetArea).MODES_Layers)
                if (item.idTask == (int)task)
                {
                    layerRecord = item;
                    break;
                }
            if (layerRecord == null)
                throw new Exception("Не найден целевой слой создания макета");

            IGenObject targetIGO = null;
            try
            {
                catchAction = "Получение IGO";
                // GetIGO reserves a pooled slice, and the finally block must Release it; otherwise
                // the slice stays marked busy in the pool.
                targetIGO = objectsSource[targetArea].GetIGO(dtTarget, clientID);
                if (targetIGO == null)
                    throw new Exception("Не найден объект " + clientID);

                catchAction = "Операция 1";
                //Подготовить объекты к заполнению 
                IList<IGenObject> reSetObjs = targetIGO.GetFlatList();
                //Убрать все правки, присланные СО. Не важно, движок будет пересчитывать обьект, или из базы данных возьмутся значения
                managerModel.RefreshObjects(reSetObjs, new ModesStorageDataSet.MODES_VarValDataTable(), targetArea);

                // Only objects of type id 0 or listed in subObjectSyntId are reset to the task and
                // layer offset, using Original values when back and Edited otherwise. They lose
                // their edit values and are registered in GODict, where the first object for a key
                // wins. They start excluded from the maket.
                foreach (var objItem in reSetObjs)
                    if (objItem.GenObjType.Id == 0 || subObjectSyntId.ContainsKey(GetSyntKey(objItem)))
                    {
                        objItem.SetVarParametersToTask(task, back ? ValueSource.Original : ValueSource.Edited);
                        objItem.ResetValuesToLayer(layerRecord.offset, back ? ValueSource.Original : ValueSource.Edited);
                        foreach (var par in objItem.VarParams)
                            par.ClearEditValues();

                        string key = GetIGOIdr(objItem);
                        if (!GODict.ContainsKey(key))
                            GODict.Add(key, new IGO_VP(objItem));
                        objItem.IncludeInMaket = false;
                    }

                //Инкремент: минимальный шаг среди параметров объектов
                int increment = reSetObjs.SelectMany(R => R.VarParams).Min(E => E.Step);

                //Расставить значения
                catchAction = "Операция 3";
                // increment is the smallest Step over every parameter of the flat list; with no
                // parameters at all Min throws under the previous label.
                targetIGO.TimeSlice.Date = dtTarget;

                // Without a version attribute the version falls back to dtTarget; back mode stores
                // it as the maket's dtReceived.
                if (xml.DocumentElement.HasAttribute("version"))
                    vers = XmlConvert.ToDateTime(xml.DocumentElement.Attributes["version"].Value, XmlDateTimeSerializationMode.Unspecified);
                else
                    vers = dtTarget;

                // Only direct children of the root that have both id and dt are read. The element
                // name is the object type and id is the object name.
                foreach (XmlNode node in xml.DocumentElement.SelectNodes("./*[@id and @dt]"))
                {
                    IGO_VP igovp = null;
                    // An unknown object adds a line to Warning, is logged and skipped while
                    // parsing continues.
                    if (!GODict.TryGetValue(GetIGOIdr(null, node.Name, node.Attributes["id"].Value), out igovp))
                    {
                        catchAction = null;
                        string warnMessage = string.Format("Отсутствует объект ид = '{0}', тип = '{1}'", node.Attributes["id"].Value, node.Name);
                        Warning += warnMessage + "\n";
                        Logger.LogWrite(ELevel.Error, ETaskType.TT_SERGO, "Ошибка анализа макета: " + warnMessage);
                        continue;
                    }

                    //Если obj не включил станцию/заметку, то правки будут игнорироваться, даже по станциям
                    if ((igovp.IGO.GenObjType.Id == 0 || subObjectSyntId.ContainsKey(GetSyntKey(igovp.IGO))))
                    {
                        //Если распознанный объект станция, зафиксируем эту станцию и обозначим в дереве объектов затрагиваемые правкой объекты
                        if (igovp.IGO.GenObjType.IsInfrangible)
                        {
                            // Each station name is collected once for the stations out value.
                            // IncludeStation then marks the station subtree and its prepared
                            // owners for the maket.
                            if (!stations.Contains(igovp.IGO.Name))
                                stations.Add(igovp.IGO.Name);
                            IncludeStation(igovp.IGO, GODict);
                        }

                        foreach (XmlAttribute attr in node.Attributes)
                        {
                            if (attr.Name.Equals("id") | attr.Name.Equals("dt"))
                                continue;

                            IVarParam vp = null;
                            if (!igovp.VP.TryGetValue(attr.Name, out vp))
                                vp = null;

                            // A tag with no parameter on the object becomes a warning, and only
                            // that attribute is skipped.
                            if (vp == null)
                            {
                                catchAction = null;
                                string warnMessage = string.Format("У объекта Имя='{0}' тип='{1}' нет параметра '{2}'", node.Attributes["id"].Value, node.Name, attr.Name);
                                Warning += warnMessage + "\n";
                                Logger.LogWrite(ELevel.Error, ETaskType.TT_SERGO, "Ошибка анализа макета: " + warnMessage);
                                continue;
                            }

                            object ValueObj = null;
                            // A value ending in ";р" loses those two characters and is stored with
                            // the manual-edit flag, which the spreading step reads back through
                            // IsManualyEdited.
                            bool p = attr.Value.EndsWith(";р");
                            string Value = p ? attr.Value.Substring(0, attr.Value.Length - 2) : attr.Value;

                            catchAction = String.Format("Для объекта ид = '{0}', тип = '{1}', в сообщении отсутствует параметр dt", node.Attributes["id"].Value, node.Name);
                            // dt is shifted from the target area into zone 0 and moved back by the
                            // smallest step in local HQ time. It is then indexed from dtTarget
                            // with the parameter's own step, so dt marks the end of an interval.
                            // For example, dtTarget 00:00, dt 01:00, increment 1800 and Step 3600
                            // give 00:30, and 1800 / 3600 = index 0.
                            int Index = GetTimeIndex(TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(TimeConv(XmlConvert.ToDateTime(node.Attributes["dt"].Value, XmlDateTimeSerializationMode.Unspecified), targetArea, 0)).AddSeconds(-increment)), dtTarget, vp.Step);

                            catchAction = string.Format("Ошибка записи параметра '{0}' в интервал '{1}' объекта ид = '{2}', тип = '{3}'", attr.Name, Index, node.Attributes["id"].Value, node.Name);

                            try
                            {
                                // Int, status and hideShow values are parsed as Int32, Bool and
                                // Double through XmlConvert, DateTime keeps the raw string, and
                                // any other type leaves null. A parse failure warns and skips the
                                // attribute.
                                if (vp.ValueType == ModesValueType.Int || vp.ValueType == ModesValueType.status || vp.ValueType == ModesValueType.hideShow)
                                    ValueObj = XmlConvert.ToInt32(Value);
                                else if (vp.ValueType == ModesValueType.Bool)
                                    ValueObj = XmlConvert.ToBoolean(Value);
                                else if (vp.ValueType == ModesValueType.DateTime)
                                    ValueObj = Value;
                                else if (vp.ValueType == ModesValueType.Double)
                                    ValueObj = XmlConvert.ToDouble(Value);
                            }
                            catch
                            {
                                catchAction = null;
                                string warnMessage = string.Format("Значение '{0}' не сответствует ожидаемому типу '{1}'", Value, vp.ValueType.ToString());
                                Warning += warnMessage + "\n";
                                Logger.LogWrite(ELevel.Error, ETaskType.TT_SERGO, "Ошибка анализа макета: " + warnMessage);
                                continue;
                            }

                            List<int> currentIndexes = null;
                            // Each index is recorded once per parameter; if several elements hit
                            // one interval, the last SetValue wins.
                            if (!updatedIndexes.TryGetValue(vp, out currentIndexes))
                                updatedIndexes.Add(vp, currentIndexes = new List<int>(3));
                            if (!currentIndexes.Contains(Index))
                                currentIndexes.Add(Index);
                            vp.SetValue(Index, ValueObj, p);

                        }
                    }
                }

                catchAction = "Ошибка распространения полученных значений: ";
                foreach (var pair in updatedIndexes)
                {
                    object nextValue = null;
                    bool prav = false;
                    // The walk below moves through the received indexes only in ascending order,
                    // so they are sorted first.
                    pair.Value.Sort(); //Чтобы не сломать алгоритм

                    int iA = 0;
                    // Each point that was not received takes the value and manual flag of the
                    // nearest received point before it, and points before the first received one
                    // get null and false. With PointCount 4 and received [1,3], point 0 gets null,
                    // point 2 copies point 1, and points 1 and 3 keep their own values.
                    for (int i = 0; i != pair.Key.PointCount; i++)
                    {
                        catchAction = pair.Key.ToString();
                        if (pair.Value.Count > iA && pair.Value[iA] == i)
                        {
                            iA++;
                            nextValue = pair.Key.GetValue(i);
                            prav = pair.Key.IsManualyEdited(i);
                        }
                        else
                            pair.Key.SetValue(i, nextValue, prav);
                    }
                }
                QuerySaveMaket QueryModel = null;

                // Values are calculated and saved as Edited, then loaded back into the objects
                // from the saved rows. A maket is created for the area and layer with dtSent set
                // to dt.
                if (!back) //Вычислим получ. данные
                {
                    targetIGO.TimeSlice.Calculator.Calculate(reSetObjs, false);

                    //Сохранение для записи записей
                    DataDataSet res = managerModel.SaveV2(reSetObjs, layerRecord.offset, dtTarget, ValueSource.Edited, -1, true);

                    //На время рассчета Моделируем новые значения parvalue и paredited, чтобы использовать для сохранения
                    ModesStorageDataSet ms = new ModesStorageDataSet();
                    ms.Merge(res.MODES_VarVal);
                    managerModel.RefreshObjects(reSetObjs, ms.MODES_VarVal, targetArea);

                    //Сохранить МАКЕТ
                    newMkset = managerModel.CreateMaket53500(new QuerySaveMaket[] { QueryModel = new QuerySaveMaket() { date = dtTarget, idArea = targetArea, idLayer = layerRecord.id, rootObjects = new IGenObject[] { targetIGO } } }, out List<Guid> _x, ValueSource.Edited, sender, true);
                    newMkset.MODES_Makets[0].dtSent = dt;
                }
                else
                {
                    // A station maket is built for the task and sender without calculation.
                    newMkset = managerModel.CreateStationMaket53500(task, sender, new List<IGenObject>() { targetIGO });
                    newMkset.MODES_Makets[0].dtReceived = vers;
                    newMkset.MODES_Makets[0].dtCreated = dt;
                }

                // The layer out value and the returned mrid both come from the first maket row;
                // UpdateMakets stores the set in between.
                layer = newMkset.MODES_Makets[0].idLayer;
                managerModel.UpdateMakets(newMkset);

                Result = newMkset.MODES_Makets[0].mrid;
                // Response warnings (the text attribute and up to five errors) are attached to the
                // new maket only when they are not blank.
                string warn = ParseMaketSendResponse(xmlSO, false, true);
                if (!string.IsNullOrWhiteSpace(warn))
                    mngrMaket.SetMaketGateAnswer(Result, warn);

            }
            catch (Exception ex)
            {
                // Rethrown as a plain Exception whose message is catchAction, a colon and the
                // original message.
                throw new Exception(catchAction + ": " + ex.Message);
            }
            finally
            {
                // Runs on success and on failure: it drops the wrapper references, empties GODict
                // and releases the slice so TreeSource can hand it out again.
                foreach (var pair in GODict)
                {
                    pair.Value.IGO = null;
                    pair.Value.VP.Clear();
                    pair.Value.VP = null;
                }
                GODict.Clear();
                if (targetIGO != null)
                    objectsSource[targetArea].Release(targetIGO.TimeSlice);
            }

            return Result;
        }

        /// <summary>
        /// Обрабатывает xml c ответами на ошибки из СО
        /// </summary>
        /// <param name="xml">Paled xml</param>
        /// <param name="FullErrorMessage">Выдать все ли ошибки из'<inputerror message=... />'. По умолчанию 5.</param>
        /// <param name="addErrorMessage">Добавить в строку сообщений по умолчанию отсуствующее, но присутствующее в сообщении СО</param>
        /// <returns></returns>
        public static string ParseMaketSendResponse(XmlDocument xml, bool FullErrorMessage, bool addErrorMessage)
        {
            StringBuilder Sb = new StringBuilder();

            // A null document gives an empty string.
            if (xml != null)
            {
                if (xml.DocumentElement.HasAttribute("text"))
                {
                    if (addErrorMessage)
                        Sb.Append(xml.DocumentElement.Attributes["text"].Value).ToString();
                }

                // Only child elements having objid, dt and message count, and after five of them
                // the loop stops unless FullErrorMessage is true. Each entry starts a new line,
                // shows an absent parid as empty and prints dt in local HQ time.
                int i = 0;
                foreach (XmlElement item in xml.DocumentElement.ChildNodes)
                    if (item.HasAttribute("objid") & item.HasAttribute("dt") & item.HasAttribute("message"))
                    {
                        i++;
                        if (i > 5 & !FullErrorMessage)
                            break;
                        Sb.AppendFormat("\nобъект '{0}'(pId={1}) за '{2}': '{3}'", item.Attributes["objid"].Value, item.GetAttribute("parid"), TimeConverter.SystemToLocalHqEx(XmlConvert.ToDateTime(item.Attributes["dt"].Value, XmlDateTimeSerializationMode.Unspecified)), item.Attributes["message"].Value);
                    }
            }
            return Sb.ToString();
        }

        /// <summary>
        /// Обработка процессов генерации
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="OutPlanValues"></param>
        /// <param name="dtVersion"></param>
        /// <param name="pType"></param>
        public void ParsePG(XmlDocument xml, List<PlanValueItem> OutPlanValues, out DateTime dtVersion, out PlanType pType)
        {
            // synczone, plantype and version must be present on the root; synczone "second"
            // selects area 1 and anything else selects 0.
            int targetArea = "second".Equals(xml.DocumentElement.Attributes["synczone"].Value) ? 1 : 0;

            pType = (PlanType)XmlConvert.ToInt32(xml.DocumentElement.Attributes["plantype"].Value);
            dtVersion = XmlConvert.ToDateTime(xml.DocumentElement.Attributes["version"].Value, XmlDateTimeSerializationMode.Unspecified);

            // Each pg_dataitem child appends one PlanValueItem to the caller's list, which is not
            // cleared. Its dt is marked UTC and then shifted from the source area to zone 0.
            foreach (XmlNode node in xml.DocumentElement.SelectNodes("pg_dataitem"))
            {
                string objectId = node.Attributes["objectid"].Value;
                int ObjectType = Int32.Parse(node.Attributes["objecttype"].Value);
                int factorId = Int32.Parse(node.Attributes["factorid"].Value);
                DateTime dt = TimeConv(DateTime.SpecifyKind(XmlConvert.ToDateTime(node.Attributes["dt"].Value, XmlDateTimeSerializationMode.Unspecified), DateTimeKind.Utc), targetArea, 0);
                double value = XmlConvert.ToDouble(node.Attributes["value"].Value);

                OutPlanValues.Add(new PlanValueItem(objectId, ObjectType, factorId, dt, value, pType));
            }
        }

        private DateTime TimeConv(DateTime dt, int InArea, int OutArea)
        {
            // Equal areas return dt unchanged. Otherwise InArea 0 converts zone 1 to zone 2, and
            // any other InArea converts zone 2 to zone 1 whatever OutArea is.
            if (InArea != OutArea)
                if (InArea == 0)
                    return TimeConverter.SystemHq1ToSystemHq2(dt);
                else
                    return TimeConverter.SystemHq2ToSystemHq1(dt);
            return dt;
        }
    }
}
