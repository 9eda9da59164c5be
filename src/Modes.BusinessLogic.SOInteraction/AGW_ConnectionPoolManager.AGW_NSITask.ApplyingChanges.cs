/*
 * Applies gateway NSI versions already collected in MVers to the local managers, and reports every
 * step as MEvent records. ApplyingChanges works in a fixed order: gateway connections, schedule,
 * metadata, equipment registry, modules, metadata versions, then deployment graphs. Each manager
 * write runs under the shared AGW_ConnectionPoolManager.LockerManager lock. LicFiltre builds a
 * parent/child tree from the equipment rows in EQDS and deletes or closes any branch not named in
 * the current license list. GetModelXml, GetMaketAbonents and GetSchedule fetch or parse gateway
 * XML into MVers, DSScheduleAbonents and ModelImage, and ApplyingChanges later hands
 * DSScheduleAbonents to the options manager.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using Modes.DataAccess;
using Modes.DataAccess.DataSets;
using Modes.DataAccess.GraphInitialization;
using Modes.NetAccess;

namespace Modes.BusinessLogic.SOInteraction
{
    // ReSharper disable once InconsistentNaming
    public static partial class AGW_ConnectionPoolManager
    {
        public partial class AGW_NSITask : AGW_TaskItem
        {
            /// <summary>
            /// Collects events into one list in the order the steps run and returns it. Steps with
            /// no change still add their "current" events with code 755. Changed items get code
            /// 756.
            /// </summary>
            private List<MEvent> ApplyingChanges()
            {
                // Set to true only by the metadata step (2.1) or the module step (3.2). It then
                // decides whether step 3.3 stores metadata versions, and whether the per-zone
                // model events use code 756 or 755.
                bool isModelChanged = false;
                List<MEvent> lstNsiInfo = new List<MEvent>();
                //3.1 Обновление информации о подключениях к шлюзу 
                if (MVers.WithOutSyncZone.Count > 0)
                {
                    // The dictionary is keyed by idURI, so a gateway shared by several entries is
                    // marked modify and saved only once. For example, entries on gateways with
                    // idURI 4, 4 and 7 save two gateways. Gateways without idArea are skipped.
                    var GatsToSave = new Dictionary<int, GateWay>();
                    foreach (var meta in MVers.WithOutSyncZone)
                    {
                        if (!meta.CP.Gate.idArea.HasValue) continue;
                        if (GatsToSave.ContainsKey(meta.CP.Gate.idURI))continue;
                        meta.CP.Gate.State = DBObjectState.modify;
                        GatsToSave.Add(meta.CP.Gate.idURI,meta.CP.Gate);
                    }
                    // Called whenever WithOutSyncZone is non-empty, even if every entry was
                    // skipped, in which case an empty array is passed.
                    ModelManager.SetAllGates(GatsToSave.Values.ToArray());
                    MEventNSIInfo GWevt1 = new MEventNSIInfo { Message = "Обновлена информация по подключениям к шлюзу СО", Type = NSIType.GateWays, DTTarget = MVers.ChangeData, Tables = new[] { SqlTables.MODES_GateWay } };
                    lstNsiInfo.Add(GWevt1);
                }

                // 1.1 Обновление Расписания получения ПГ 
                if (MVers.ScheduleChange && !LocalParam.UseLocalParam)
                {
                    // The schedule is applied only when it changed and local parameters are off.
                    // Otherwise only the "current" line is logged.
                    Logger.LogWrite(ELevel.Info, ETaskType.NSIUpdater, LogPrefix + "Обновление Расписания получения ПГ..");
                    lock (AGW_ConnectionPoolManager.LockerManager)
                    {
                        mngrOptions.SetSchedule(DSScheduleAbonents);
                        // Zone index 0 is ScheduleZ1 and index 1 is ScheduleZ2. A version is
                        // stored only for a zone that has a connection. An unset DateTime.MinValue
                        // version is stored as the current time minus five years instead.
                        if (MVers.ScheduleZ1.CP != null)
                            mngrOptions.SetVersion(NSIType.Schedule, 0,
                                MVers.ScheduleZ1.Version == DateTime.MinValue
                                    ? DateTime.UtcNow.AddYears(-5)
                                    : MVers.ScheduleZ1.Version);
                        if (MVers.ScheduleZ2.CP != null)
                            mngrOptions.SetVersion(NSIType.Schedule, 1,
                                MVers.ScheduleZ2.Version == DateTime.MinValue
                                    ? DateTime.UtcNow.AddYears(-5)
                                    : MVers.ScheduleZ2.Version);
                    }
                    // DTTarget is the start of today in the converted local time, converted back
                    // to system time. The same expression sets the last sync date further down.
                    MEventNSIInfo GWevt3 = new MEventNSIInfo { Message = "Обновлена информация по расписанию получения ПГ", Type = NSIType.Schedule, DTTarget = TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(DateTime.UtcNow).Date), Tables = new[] { SqlTables.MODES_Schedule } };
                    lstNsiInfo.Add(GWevt3);
                    Logger.LogWrite(ELevel.Info, ETaskType.NSIUpdater, LogPrefix + "Обновление Расписания получения ПГ завершено успешно");
                }
                else
                {
                    Logger.LogWrite(ELevel.Info, ETaskType.NSIUpdater, LogPrefix + "Расписания получения ПГ актуально.");
                }
                // Added whether or not the schedule was applied. The code follows ScheduleChange
                // alone, so with UseLocalParam on, a changed schedule is still reported as 756.
                if (MVers.ScheduleZ1.CP != null)
                {
                    MEventNSIInfoGW evt = new MEventNSIInfoGW((MVers.ScheduleChange ? 756 : 755))
                    {
                        Message = MVers.ScheduleChange ? "Получено обновление расписания получения ПГ" : "Расписание опроса шлюза СО актуально",
                        SubSystem = "Schedule_sz0",
                        Version = MVers.ScheduleZ1.Version,
                    };
                    lstNsiInfo.Add(evt);
                }
                if (MVers.ScheduleZ2.CP != null)
                {
                    MEventNSIInfoGW evt = new MEventNSIInfoGW((MVers.ScheduleChange ? 756 : 755))
                    {
                        Message = MVers.ScheduleChange ? "Получено обновление расписания получения ПГ" : "Расписание опроса шлюза СО актуально",
                        SubSystem = "Schedule_sz1",
                        Version = MVers.ScheduleZ2.Version,
                    };
                    lstNsiInfo.Add(evt);
                }
                // Gathers the tables touched by the metadata and module steps. It becomes the
                // Tables list of the metadata event in step 3.3.
                List<string> lstTbl = new List<string>();
                //2.1 Обновление метаданных
                if(MVers.IsMetaDataChanged)
                {
                    Logger.LogWrite(ELevel.Info, ETaskType.NSIUpdater, LogPrefix + "Обновление метаданных...");
                    lock (AGW_ConnectionPoolManager.LockerManager)
                    {
                        // Metadata, plan factors and abonents each take the lock separately, so
                        // other lock holders can run between these writes. Plan factors are
                        // skipped when local parameters are used.
                        mngrMetaData.UpdateMetadata(MetaActual, true);
                    }
                    if (!LocalParam.UseLocalParam)
                    {
                        lock (AGW_ConnectionPoolManager.LockerManager)
                        {
                            mngrPaln.SetPlanFactors(PlanActulal);
                        }
                    }
                    lock (AGW_ConnectionPoolManager.LockerManager)
                    {
                        mngrOptions.SetAbonents(DSScheduleAbonents);
                    }
                    isModelChanged = true;
                    Logger.LogWrite(ELevel.Info, ETaskType.NSIUpdater, LogPrefix + "Обновление метаданных выполнено");
                    lstTbl.AddRange(new[]
                    {
                        SqlTables.MODES_ValueTypes,
                        SqlTables.MODES_EnumValues,
                        SqlTables.MODES_ObjectTypes,
                        SqlTables.MODES_ObjectTypes_Params,
                        SqlTables.MODES_Params,
                        SqlTables.MODES_ObjectTypesParams_Area
                    });
                }

                // Gateway infrastructure members and the equipment registry are saved on every
                // run, whatever the change flags say.
                lock (AGW_ConnectionPoolManager.LockerManager)
                {
                    mngrGW.SaveGateInfrMemberActual(GateInfrMemberActual);
                }

                //2.2 Обновление Реестра оборудования 
                Logger.LogWrite(ELevel.Info, ETaskType.NSIUpdater, LogPrefix + "Обновление Реестра Оборудования...");
                lock (AGW_ConnectionPoolManager.LockerManager)
                {
                    mngrEquipments.UpdateEquipments(EQDS, true);
                }
                Logger.LogWrite(ELevel.Info, ETaskType.NSIUpdater, LogPrefix + "Обновление Реестра Оборудования выполнено");
                // For each changed station, the version is stored with the flag false, while the
                // graph loop below uses true. Any version with a year below 1900 is replaced by
                // the fixed floor date. One 756 event is added per station.
                if (MVers.lstChangedEquipment.Count > 0)
                {
                    Logger.LogWrite(ELevel.Info, ETaskType.NSIUpdater, string.Format(LogPrefix + "Обновление информации о версии Реестра Оборудования ({0} Станций)...", MVers.lstChangedEquipment.Count));
                    for (int i = 0; i < MVers.lstChangedEquipment.Count; i++)
                    {
                        var st = MVers.lstChangedEquipment[i];
                        lock (AGW_ConnectionPoolManager.LockerManager)
                        {
                            mngrEquipments.SetNewVersion(st.ClietnId, st.Version.Year < 1900 ? new DateTime(1900, 2, 2) : st.Version, false);
                        }
                        MEventNSIInfoGW evt = new MEventNSIInfoGW((756)) {
                            Message = st.ClietnId + ": получены обновления НСИ/графиков разворота",
                            SubSystem = st.ClietnId,
                            Version = st.Version
                        };
                        lstNsiInfo.Add(evt);
                    }
                    Logger.LogWrite(ELevel.Info, ETaskType.NSIUpdater, LogPrefix + "Обновление информации о версии Реестра Оборудования выполнено");
                    MEventNSIInfo GWevt1 = new MEventNSIInfo { Message = "Обновлена информация по Реестру Оборудования", DTTarget = MVers.ChangeData, Type = NSIType.Equipments, Tables = new[] { SqlTables.MODES_ConstVal, SqlTables.MODES_Objects } };
                    lstNsiInfo.Add(GWevt1); // событие - получено или подтверждено обновление

                    //2.3 Обновление информации о ведущей станции
                    lock (AGW_ConnectionPoolManager.LockerManager)
                    {
                        // The parent station is refreshed only when at least one station's
                        // equipment changed.
                        mngrGW.UpdateParentStaion();
                    }
                }

                // Adds one 755 event per GenToStation entry on every run. The message only changes
                // with whether any equipment changed.
                foreach (var m in MVers.GenToStation)
                {
                    MEventNSIInfoGW evt = new MEventNSIInfoGW(755)
                    {
                        Message = m.Value.ClietnId + (MVers.lstChangedEquipment.Count > 0 ? ": получена версия НСИ со шлюза СО." : ": НСИ актуальны."),
                        SubSystem = m.Value.ClietnId,
                        Version = m.Value.Version,
                    };
                    lstNsiInfo.Add(evt);
                }
                Logger.LogWrite(ELevel.Info, ETaskType.NSIUpdater, LogPrefix + "Реестр Оборудования актуален");

                //3.2 Обновление информации о программных модулях
                if (MVers.NeedModulesUpdate)
                {
                    Logger.LogWrite(ELevel.Info, ETaskType.NSIUpdater, LogPrefix + "Обновление информации о программных модулях...");
                    lock (AGW_ConnectionPoolManager.LockerManager)
                    {
                        mngrModules.UpdateModule(ModuleActual, true);
                    }
                    // Rows are matched by name, and only "check", "calc" and "autofill" set a
                    // version. Any other name is ignored. The version comes from MVers, not from
                    // the row.
                    foreach (DataRow dr in ModuleActual.MODES_Modules.Select())
                    {
                        ModulesDataSet.MODES_ModulesRow dr1 = (ModulesDataSet.MODES_ModulesRow)dr;
                        lock (AGW_ConnectionPoolManager.LockerManager)
                        {
                            switch (dr1.name)
                            {
                                case "check":
                                    mngrModules.SetNewVersion(MVers.Check.Version, ModesModule.Check);
                                    break;
                                case "calc":
                                    mngrModules.SetNewVersion(MVers.Calc.Version, ModesModule.Calculator);
                                    break;
                                case "autofill":
                                    mngrModules.SetNewVersion(MVers.Autofill.Version, ModesModule.AutoFill);
                                    break;
                            }
                        }
                    }
                    MEventNSIInfo GWevt1 = new MEventNSIInfo { Message = "Обновлена информация о программных модулях", DTTarget = MVers.ChangeData, Type = NSIType.Modules, Tables = new[] { SqlTables.MODES_Modules } };
                    lstNsiInfo.Add(GWevt1); // получена версия программных модулей

                    isModelChanged = true;
                    Logger.LogWrite(ELevel.Info, ETaskType.NSIUpdater, LogPrefix + "Обновление информации о программных модулях выполнено");
                    lstTbl.Add(SqlTables.MODES_Modules);
                }
                {
                    // Always adds three module events, in the order Calc, AutoFill, Check. Each
                    // uses 756 when NeedModulesUpdate is set and 755 otherwise.
                    MEventNSIInfoGW evt = new MEventNSIInfoGW((MVers.NeedModulesUpdate ? 756 : 755))
                    {
                        Message = (MVers.NeedModulesUpdate ? "Получено обновление модуля дорасчёта" : "Модуль дорасчёта актуален"),
                        SubSystem = "Calc",
                        Version = MVers.Calc.Version,
                    };
                    lstNsiInfo.Add(evt);

                    evt = new MEventNSIInfoGW(MVers.NeedModulesUpdate ? 756 : 755)
                    {
                        Message = (MVers.NeedModulesUpdate ? "Получено обновление модуля автозаполнения" : "Модуль автозаполнения актуален"),
                        SubSystem = "AutoFill",
                        Version = MVers.Autofill.Version,
                    };
                    lstNsiInfo.Add(evt);

                    evt = new MEventNSIInfoGW((MVers.NeedModulesUpdate ? 756 : 755))
                    {
                        Message = (MVers.NeedModulesUpdate ? "Получено обновление модуля проверки" : "Модуль проверки актуален"),
                        SubSystem = "Check",
                        Version = MVers.Check.Version,
                    };
                    lstNsiInfo.Add(evt);
                }
                //3.3 Обновление информации о версии Метаданных
                if (isModelChanged)
                {
                    Logger.LogWrite(ELevel.Info, ETaskType.NSIUpdater, LogPrefix + "Обновление информации о версии Метаданных...");
                    // Area index 0 is stored only when ModelSZ1 exists, and index 1 only when
                    // ModelSZ2 exists. Both writes share one lock acquisition.
                    lock (AGW_ConnectionPoolManager.LockerManager)
                    {
                        if (MVers.ModelSZ1 != null) mngrMetaData.SetNewVersion(MVers.ModelVersionArea0, 0);
                        if (MVers.ModelSZ2 != null) mngrMetaData.SetNewVersion(MVers.ModelVersionArea1, 1);
                    }
                    MEventNSIInfo GWevt1 = new MEventNSIInfo { Message = "Обновлена информация по Метаданным", Type = NSIType.NSI, DTTarget = MVers.ChangeData, Tables = lstTbl.ToArray() };
                    lstNsiInfo.Add(GWevt1);
                }
                else
                {
                    Logger.LogWrite(ELevel.Info, ETaskType.NSIUpdater, LogPrefix + "Метаданные и Модули актуалены");
                }
                // Per-zone model events are added for each zone whose model is present, whether or
                // not anything changed.
                if (MVers.ModelSZ1 != null)
                {
                    MEventNSIInfoGW evt = new MEventNSIInfoGW((isModelChanged ? 756 : 755))
                    {
                        Message = (isModelChanged ? "Получено обновление метаданных первой синхронной зоны" : "Метаданные первой с.з. актуальны"),
                        SubSystem = "Model_sz0",
                        Version = MVers.ModelSZ1.Version
                    };
                    lstNsiInfo.Add(evt);
                }
                if (MVers.ModelSZ2 != null)
                {
                    MEventNSIInfoGW evt = new MEventNSIInfoGW(isModelChanged ? 756 : 755)
                    {
                        Message = (isModelChanged ? "Получено обновление метаданных второй синхронной зоны" : "Метаданные второй с.з. актуальны"),
                        SubSystem = "Model_sz1",
                        Version = MVers.ModelSZ2.Version
                    };
                    lstNsiInfo.Add(evt);
                }
                // The last sync date is stored on every run, outside the lock, as the start of
                // today in converted local time.
                mngrOptions.SetLastNSISyncDate(TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(DateTime.UtcNow).Date));

                // If the graph upload fails, lstChangedEquipmentGI is cleared. The loop below then
                // stores no graph versions and adds no station events for that run.
                if(_planToUpload!=null && _planToUpload.Count>0)
                {
                    Logger.LogWrite(ELevel.Info, ETaskType.NSIUpdater, string.Format("{0}Обновление графиков разворота({1})...", LogPrefix, _planToUpload.Count));
                    var rs = _mngrGI.SetData(_planToUpload);
                    if(!rs.Completed)
                    {
                        Logger.LogWrite(ELevel.Error, ETaskType.NSIUpdater, string.Format("{0}Ошибка обновление графиков разворота: {1}", LogPrefix, rs.CompletedMessage));
                        MVers.lstChangedEquipmentGI.Clear();
                    }
                    else
                        Logger.LogWrite(ELevel.Info, ETaskType.NSIUpdater, string.Format("{0}Обновление графиков разворота выполнено", LogPrefix));
                }
                if (MVers.lstChangedEquipmentGI.Count > 0)
                {
                    Logger.LogWrite(ELevel.Info, ETaskType.NSIUpdater, string.Format(LogPrefix + "Обновление информации о версии графиков разворота ({0} Станций)...", MVers.lstChangedEquipmentGI.Count));
                    for (int i = 0; i < MVers.lstChangedEquipmentGI.Count; i++)
                    {
                        // The version stored here is VersionGI with the same below-1900 floor, and
                        // the flag true marks it as a graph version.
                        var st = MVers.lstChangedEquipmentGI[i];
                        lock (AGW_ConnectionPoolManager.LockerManager)
                        {
                            mngrEquipments.SetNewVersion(st.ClietnId, st.VersionGI.Year < 1900 ? new DateTime(1900, 2, 2) : st.VersionGI, true);
                        }
                        MEventNSIInfoGW evt = new MEventNSIInfoGW(756)
                        {
                            Message = st.ClietnId + ": получены обновления НСИ/графиков разворота",
                            SubSystem = st.ClietnId,
                            Version = st.Version
                        };
                        lstNsiInfo.Add(evt);
                    }
                }

                return lstNsiInfo;
            }

            /// <summary>
            /// Returns an empty list when CurrentCL returns null. Otherwise it edits EQDS rows in
            /// place: it deletes rows, or sets dtLive2, and may add one 757 event listing the
            /// unlicensed equipment.
            /// </summary>
            private List<MEvent> LicFiltre(DateTime dtTarget)
            {
                List<MEvent> retVal = new List<MEvent>();
                string[] licensed = GetMApi().CurrentCL();
                if (licensed != null)
                {
                    // instance2inner maps the name of each row with idObjectType below 2 to its
                    // inner id, and the first row with a given name wins. tree groups rows by
                    // inner id, so several rows sharing an inner id end up in one node's Instance
                    // list.
                    Dictionary<string, int> instance2inner = new Dictionary<string, int>();
                    List<int> lstWharingEQ = new List<int>();
                    string eqListWhariguns = null;
                    Dictionary<int, SubLic> tree = new Dictionary<int, SubLic>();
                    //собираем дерево
                    foreach (EquipmentsDataSet.MODES_ObjectsRow o in EQDS.MODES_Objects.Rows)
                    {
                        // Deleted rows are skipped because reading the current values of a Deleted
                        // DataRow throws.
                        if (o.RowState == DataRowState.Deleted) continue;
                        if (o.idObjectType < 2)
                            if (!instance2inner.ContainsKey(o.name)) instance2inner.Add(o.name, o.inner);
                        SubLic lic;
                        if (!tree.TryGetValue(o.inner, out lic))
                        {
                            // A node's parent id comes from the first row seen for that inner id.
                            // A null higher leaves the node without a parent.
                            tree.Add(o.inner, lic = new SubLic { inner = o.inner, Highher = o.IshigherNull() ? (Nullable<int>)null : o.higher });
                        }
                        lic.Instance.Add(o);
                    }
                    //подтягиваем дочерние элементы
                    foreach (KeyValuePair<int, SubLic> lic in tree)
                    {
                        // Links each node to its parent when the parent is in the tree. A node
                        // whose parent is absent stays unlinked and acts as a root.
                        if (lic.Value.Highher.HasValue)
                        {
                            SubLic parent;
                            if (tree.TryGetValue(lic.Value.Highher.Value, out parent))
                                parent.Childs.Add(lic.Value);
                        }
                    }
                    //Убираем из дерева все уровни, которые указаны в лицензии, и сохраяняем вниз
                    foreach (string licition in licensed)
                        if (instance2inner.ContainsKey(licition))
                        {
                            // For each licensed name, the node and all its descendants are removed
                            // from the tree. This is a depth-first walk that uses a stack of child
                            // enumerators instead of recursion.
                            SubLic lic;
                            if (tree.TryGetValue(instance2inner[licition], out lic))
                            {
                                tree.Remove(lic.inner);
                                Stack<IEnumerator<SubLic>> stack = new Stack<IEnumerator<SubLic>>();
                                stack.Push(lic.Childs.GetEnumerator());
                                do
                                {
                                    IEnumerator<SubLic> en = stack.Pop();
                                    while (en.MoveNext())
                                    {
                                        tree.Remove(en.Current.inner);
                                        stack.Push(en.Current.Childs.GetEnumerator());
                                    }
                                } while (stack.Count > 0);
                                // Marks every ancestor still in the tree with AnyWayInc so it
                                // survives the deletion pass. For example, licensing station S
                                // under area A with unit U removes S and U and keeps A. The walk
                                // stops at the first ancestor not in the tree, where TryGetValue
                                // has set lic to null.
                                while (lic.Highher.HasValue)
                                    if (tree.TryGetValue(lic.Highher.Value, out lic))
                                        lic.AnyWayInc = true;
                                    else break;
                            }
                        }
                    //тут у нас остались не инвалидованные ветки и их осталось только удалить
                    foreach (KeyValuePair<int, SubLic> kp in tree)
                    {
                        // Nodes still in the tree and not marked are unlicensed. A row whose
                        // dtLive1 is on or after dtTarget is deleted together with its ConstVal
                        // rows. An older row has dtLive2 set to dtTarget when it is open or ends
                        // later. For example, with dtTarget D, a row starting at D+1 is deleted,
                        // and a row started at D−10 with no end now ends at D.
                        if (kp.Value.AnyWayInc) continue;
                        foreach (EquipmentsDataSet.MODES_ObjectsRow o in kp.Value.Instance)
                        {
                            //если записать оборудование в историю, то при следующем обновлении реестра оборудования,
                            //оно восстановится, и будет всплывать ошибка, что такого оборудования нет в лицензии
                            if (o.dtLive1 >= dtTarget)
                            {
                                // Only rows with idObjectType 1 are reported, and each inner id
                                // only once. Their descriptions are joined with ";" and each one
                                // is logged as an error.
                                if (o.idObjectType == 1 && !lstWharingEQ.Contains(o.inner))
                                {
                                    lstWharingEQ.Add(o.inner);
                                    eqListWhariguns += o.description + ";";
                                    Logger.LogWrite(ELevel.Error, ETaskType.NSIUpdater, string.Format("{0}Несанкционированное оборудование: {1}({2})", LogPrefix, o.description, o.name));
                                }
                                foreach (EquipmentsDataSet.MODES_ConstValRow cv in o.GetMODES_ConstValRows()) cv.Delete();
                                o.Delete();
                            }
                            else
                            {
                                if (o.IsdtLive2Null() || o.dtLive2 >= dtTarget)
                                    o.dtLive2 = dtTarget;
                            }
                        }
                    }
                    // The accumulator starts as null, and concatenating null with a string yields
                    // the string, so the first addition gives "desc;". A 757 event is added only
                    // when something was reported.
                    if (!string.IsNullOrWhiteSpace(eqListWhariguns))
                        retVal.Add(new MEventNSIInfoGW(757) { SubSystem = "WrongEQ", Message = "Получено оборудование, не определённое в лицензии: " + eqListWhariguns, Version = DateTime.MinValue });
                }
                return retVal;
            }

            /// <summary>
            /// Requires meta.CP.Gate.idArea to have a value, because Value on an empty Nullable
            /// throws. The request uses the dtTarget field. When the gateway parameter is on, the
            /// reply is saved with backslashes in the login replaced by '#'. After checkSyncZone,
            /// the first metadata seen for area 0 becomes ModelSZ1 and the first for any other area
            /// becomes ModelSZ2. Later ones are ignored.
            /// </summary>
            private void GetModelXml(Meta meta)
            {
                MessageManager.ResultSOSend rm = MessageManager.GetNSIMeta(meta.CP, dtTarget, LogPrefix);
                meta.xDoc = rm.Result;
                if (SysGateParams().SaveForcedBackPGMPPMReply)
                    SaveMppmReply(rm.Result, string.Format("NSI_Meta cl_{0}, gate {1}, User {2}", meta.CP.clientId, meta.CP.Gate.gateName, UserLogin.Replace('\\', '#')));
                checkSyncZone(meta);
                if (meta.CP.Gate.idArea.Value == 0)
                {
                    if (MVers.ModelSZ1 == null) MVers.ModelSZ1 = meta;
                }
                else
                {
                    if (MVers.ModelSZ2 == null) MVers.ModelSZ2 = meta;
                }
            }

            /// <summary>
            /// Reads meta.xDoc, so GetModelXml must have filled it first. A missing name or dtlive1
            /// attribute throws. The key is built from the gate id only, so all abonents of one
            /// gate share a key and are told apart by the converted date. When the lookup by key
            /// and date finds nothing, a new row and incarnation are added. When it finds one, it
            /// is marked derived, clearOld is applied, and the row's name is overwritten.
            /// </summary>
            private void GetMaketAbonents(Meta meta)
            {
                foreach (XmlNode x in meta.xDoc.GetElementsByTagName("abonent"))
                {
                    string name = x.Attributes["name"].Value;
                    DateTime date = TimeConv(XmlConvert.ToDateTime(x.Attributes["dtlive1"].Value, XmlDateTimeSerializationMode.Unspecified), meta.CP.Gate.idArea.Value, 0);
                    string key = MaketAbonent.GetKey(null, meta.CP.Gate.idGate);

                    Recycled ml = null;
                    if (!Recycled.TryGetIncarnation(ModelImage, key, date, out ml))
                    {
                        OptionsDataSet.MODES_MaketAbonentsRow dr = DSScheduleAbonents.MODES_MaketAbonents.NewMODES_MaketAbonentsRow();
                        dr.date = date;
                        dr.name = name;
                        dr.idGate = meta.CP.Gate.idGate;
                        DSScheduleAbonents.MODES_MaketAbonents.AddMODES_MaketAbonentsRow(dr);
                        Recycled.AddIncarnation(ModelImage, new MaketAbonent(dr, TOState.derived), null);
                    }
                    else
                    {
                        ml.state = TOState.derived;
                        Recycled.clearOld(ModelImage, (TimeOrdered)ml);
                        ((OptionsDataSet.MODES_MaketAbonentsRow)ml.Dr).name = name;
                    }
                }
            }

            /// <summary>
            /// Sets ScheduleChange before fetching, so any call to this method marks the schedule
            /// as changed for ApplyingChanges. querytime is parsed as a TimeSpan and kept as whole
            /// minutes, so "06:30" gives 390. The key uses area, type, day offset, day and time.
            /// uid and description are not part of the key and are updated in place on a match.
            /// </summary>
            private void GetSchedule(GateConnectionParam CP)
            {
                MVers.ScheduleChange = true;//исходим из того что про анал мы в курсе
                MessageManager.ResultSOSend rm = MessageManager.GetScheduleData(CP, LogPrefix);
                foreach (XmlNode x in rm.Result.DocumentElement.SelectNodes("schedulequeryitem"))
                {
                    int day = XmlConvert.ToInt32(x.Attributes["queryday"].Value);
                    int time = (int)TimeSpan.Parse(x.Attributes["querytime"].Value).TotalMinutes;
                    string uid = x.Attributes["queryuid"].Value;
                    int type = XmlConvert.ToInt32(x.Attributes["type"].Value);
                    int dtTargetOffset = XmlConvert.ToInt32(x.Attributes["daytargetoffset"].Value);
                    string description = x.Attributes["description"].Value;
                    //---
                    string key = Schedule_.GetKey(null, CP.Gate.idArea.Value, type, dtTargetOffset, day, time);
                    List<Recycled> lst = null;
                    // A missing key, a null list or an empty list all lead to a new row and a new
                    // incarnation.
                    if (!ModelImage.TryGetValue(key, out lst) || lst == null || lst.Count == 0)
                    {
                        OptionsDataSet.MODES_ScheduleRow dr = DSScheduleAbonents.MODES_Schedule.NewMODES_ScheduleRow();
                        dr.dayQuery = day;
                        dr.timeQuery = time;
                        dr.uidQuery = uid;
                        dr.type = type;
                        dr.dtTargetOffset = dtTargetOffset;
                        dr.description = description;
                        dr.idArea = CP.Gate.idArea.Value;
                        DSScheduleAbonents.MODES_Schedule.AddMODES_ScheduleRow(dr);
                        Recycled.AddIncarnation(ModelImage, new Schedule_(dr, TOState.derived));
                    }
                    else
                    {
                        // Only the first incarnation in the list is marked derived and updated.
                        lst[0].state = TOState.derived;
                        lst[0].Dr["uidQuery"] = uid;
                        lst[0].Dr["description"] = description;
                    }
                }
            }
        }
    }
}
