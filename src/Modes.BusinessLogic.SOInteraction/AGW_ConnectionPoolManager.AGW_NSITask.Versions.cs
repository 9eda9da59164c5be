/*
 * Asks every gateway the user may use for group operations for its NSI version attributes and
 * compares them with the equipment list versions the server already holds. Results build up in the
 * shared MVers state: a station record per connection, plus the newest model, autofill, check,
 * calc and schedule sources for each sync area. Each gateway gets an even share of the progress
 * range after an initial 5%. A failing gateway adds an error event and the loop moves on to the
 * next one. A failure outside that loop replaces every collected message with a single error
 * event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Modes.DataAccess;
using Modes.NetAccess;
using System.Xml;


namespace Modes.BusinessLogic.SOInteraction
{
    public static partial class AGW_ConnectionPoolManager
    {
        public partial class AGW_NSITask : AGW_TaskItem
        {
            /// <summary>
            /// MaxProgress only scales the progress values passed to SendNotify; it does not limit
            /// how many gateways are queried.
            /// </summary>
            ResultTaskOperate Vers(int MaxProgress = 100)
            {
                // The result starts as complete with an empty message list, and any failure below
                // switches IsComplete to false.
                ResultTaskOperate Res = new ResultTaskOperate { IsComplete = true, ResultMessages = new List<MEvent>() };

                MEventNSIInfoGW rMess;
                string ErrMess = null;
                // MVers is reset before any gateway is read, because the loop below adds to its
                // collections and compares against versions it already holds.
                MVers.Clean();
                this.SendNotify("Полученение параметров подключения", 0);
                try
                {
                    //Получить список доступных шлюзов
                    List<GateConnectionParam> Avalible = GetAvalibleConections(GateTasks.None, null, TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(DateTime.UtcNow).Date), this.GetData);
                    // Only connections with CanGroupOperate set take part; the capacity of 5 is
                    // only an initial size.
                    List<GateConnectionParam> AvalibleVersion = new List<GateConnectionParam>(5);
                    foreach (GateConnectionParam atm in Avalible)
                        if (atm.CanGroupOperate == true) AvalibleVersion.Add(atm);
                    // With no usable connection the method logs and throws, and the outer catch
                    // turns that into a single error event.
                    if (AvalibleVersion.Count == 0)
                    {
                        Logger.LogWrite(ELevel.Error, ETaskType.AGW, LogPrefix + String.Format("У пользователя {0} нет прав на получение НСИ ни с одной станции", UserLogin));
                        throw new Exception(String.Format("У пользователя {0} нет прав на получение НСИ ни с одной станции", UserLogin));
                    }

                    // ErrMess is set only after the rights check, so it prefixes the per-gateway
                    // errors in the inner catch.
                    ErrMess = "Ошибка получения версий НСИ: ";

                    // Example with MaxProgress 100 and 4 gateways: CyrPr starts at 5, PrAdd is
                    // (int)(95/4) = 23, and the notifications report 28, 51, 74 and 97, so
                    // truncation can leave the final value below MaxProgress.
                    MVers.CyrPr = (int)(MaxProgress*0.05);
                    MVers.PrAdd = (int)(MaxProgress * 0.95 / AvalibleVersion.Count);


                    foreach (var CP in AvalibleVersion)
                    {
                        // The counter is advanced before the request, so the first gateway already
                        // reports 5 + PrAdd.
                        SendNotify("Получение версий НСИ от " + CP.clientId, MVers.CyrPr += MVers.PrAdd);
                        try
                        {
                            // gM is built for every connection and used below for its model
                            // version even when a Meta for the same gate is already in
                            // GateMaketAbonets.
                            Meta gM = new Meta(CP);
                            //Параметры шлюза добавлять только 1 раз
                            if (MVers.GateMaketAbonets.Count(VGM => VGM.CP.Gate.idGate == CP.Gate.idGate) == 0)
                                MVers.GateMaketAbonets.Add(gM);

                            // Result blocks until the gateway answers, and a failed request ends
                            // up in the per-gateway catch.
                            XmlDocument DOut = MessageManager.GetNSIVersion(CP, LogPrefix).Result;


                            // db_reestr must be present; a missing attribute throws and is caught
                            // per gateway. psps is optional and falls back to MinValue, so the
                            // psps comparison below can only fail through the sentinel date.
                            DateTime GateDbReestrVers = XmlConvert.ToDateTime(DOut.DocumentElement.Attributes["db_reestr"].Value, XmlDateTimeSerializationMode.Unspecified);
                            DateTime GatePspsCatalogVers = DateTime.MinValue;
                            if (DOut.DocumentElement.HasAttribute("psps"))
                                GatePspsCatalogVers = XmlConvert.ToDateTime(DOut.DocumentElement.Attributes["psps"].Value, XmlDateTimeSerializationMode.Unspecified);

                            // Both flags start true and turn false if any substation's known list
                            // is older than the gateway's version or holds the sentinel
                            // 1900-02-02.
                            bool IsGateAct = true;
                            bool IsGatePspsAct = true;
                            //Для подстанций определить не устарело ли избыточных списков
                            if (CP.SubInfr != null && CP.SubInfr.Count > 0)
                            {
                                Dictionary<string, DateTime[]> SubEqTypesVers;
                                // The version lookup runs under LockerManager so it is serialized
                                // with other code that holds that lock.
                                lock (LockerManager)
                                    SubEqTypesVers = mngrEquipments.GetEquipmentsVersion(CP.SubInfr.Select(station => station.name));
                                foreach (var X in CP.SubInfr) //Для каждой подстанции проверить версию списков и действительность шлюза
                                {
                                   
                                    // The indexer throws if the manager returned no entry for a
                                    // station name, and the array must hold at least two versions.
                                    // Either failure skips this gateway's GenToStation entry.
                                    DateTime[] CurSubEqVers = SubEqTypesVers[X.name]; //Версия НСИ, полученная со шлюза - ключ, и версия известных серверу спиосков оборудования
                                    if (CurSubEqVers[0] < GateDbReestrVers | CurSubEqVers[0] == new DateTime(1900, 2, 2))
                                    {
                                        IsGateAct = false;
                                    }
                                    if (CurSubEqVers[1] < GatePspsCatalogVers | CurSubEqVers[1] == new DateTime(1900, 2, 2))
                                    {
                                        IsGatePspsAct = false;
                                    }
                                }
                            }
                            else
                            {
                                // A connection without substations is never treated as current for
                                // either list.
                                IsGateAct = false;
                                IsGatePspsAct = false;
                            }


                            // Dictionary.Add throws if this connection is already a key; that
                            // exception lands in the per-gateway catch.
                            MVers.GenToStation.Add(CP, new NSIStation(CP.clientId, GateDbReestrVers, GatePspsCatalogVers, IsGateAct, IsGatePspsAct));
                            // Gateways without an area overwrite autofill, check and calc with no
                            // comparison, so the last such gateway processed wins. Gateways with
                            // an area must then match or beat those versions.
                            if (!CP.Gate.idArea.HasValue)
                            {
                                MVers.WithOutSyncZone.Add(gM);

                                gM.Version = XmlConvert.ToDateTime(DOut.DocumentElement.Attributes["db_model"].Value, XmlDateTimeSerializationMode.Unspecified);
                                MVers.Autofill.Version = XmlConvert.ToDateTime(DOut.DocumentElement.Attributes["autofill"].Value, XmlDateTimeSerializationMode.Unspecified);
                                MVers.Autofill.CP = CP;
                                MVers.Check.Version = XmlConvert.ToDateTime(DOut.DocumentElement.Attributes["check"].Value,XmlDateTimeSerializationMode.Unspecified);
                                MVers.Check.CP = CP;
                                MVers.Calc.Version = XmlConvert.ToDateTime(DOut.DocumentElement.Attributes["calc"].Value, XmlDateTimeSerializationMode.Unspecified);
                                MVers.Calc.CP = CP;
                            }
                            else
                            {
                                // Only areas 0 and 1 can supply a model. Because of >=, an equal
                                // db_model version hands the slot to the later gateway. Gateways
                                // in any other area are still checked for autofill, check and
                                // calc.
                                if (CP.Gate.idArea == 0 && XmlConvert.ToDateTime(DOut.DocumentElement.Attributes["db_model"].Value, XmlDateTimeSerializationMode.Unspecified) >= MVers.ModelVersionArea0)
                                {
                                    gM.Version = XmlConvert.ToDateTime(DOut.DocumentElement.Attributes["db_model"].Value, XmlDateTimeSerializationMode.Unspecified);
                                    MVers.ModelSZ1 = gM;
                                }
                                else if (CP.Gate.idArea == 1 && XmlConvert.ToDateTime(DOut.DocumentElement.Attributes["db_model"].Value, XmlDateTimeSerializationMode.Unspecified) >= MVers.ModelVersionArea1)
                                {
                                    gM.Version = XmlConvert.ToDateTime(DOut.DocumentElement.Attributes["db_model"].Value, XmlDateTimeSerializationMode.Unspecified);
                                    MVers.ModelSZ2 = gM;
                                }
                                // Autofill, check and calc are compared across gateways of every
                                // area, not per area.
                                if (XmlConvert.ToDateTime(DOut.DocumentElement.Attributes["autofill"].Value, XmlDateTimeSerializationMode.Unspecified) >= MVers.Autofill.Version)
                                {
                                    MVers.Autofill.Version = XmlConvert.ToDateTime(DOut.DocumentElement.Attributes["autofill"].Value, XmlDateTimeSerializationMode.Unspecified);
                                    MVers.Autofill.CP = CP;
                                }
                                if (XmlConvert.ToDateTime(DOut.DocumentElement.Attributes["check"].Value, XmlDateTimeSerializationMode.Unspecified) >= MVers.Check.Version)
                                {
                                    MVers.Check.Version = XmlConvert.ToDateTime(DOut.DocumentElement.Attributes["check"].Value, XmlDateTimeSerializationMode.Unspecified);
                                    MVers.Check.CP = CP;
                                }
                                if (XmlConvert.ToDateTime(DOut.DocumentElement.Attributes["calc"].Value, XmlDateTimeSerializationMode.Unspecified) >= MVers.Calc.Version)
                                {
                                    MVers.Calc.Version = XmlConvert.ToDateTime(DOut.DocumentElement.Attributes["calc"].Value, XmlDateTimeSerializationMode.Unspecified);
                                    MVers.Calc.CP = CP;
                                }

                                //Расписание
                                if (CP.Gate.idArea == 0 && XmlConvert.ToDateTime(DOut.DocumentElement.Attributes["schedulequery"].Value, XmlDateTimeSerializationMode.Unspecified) >= MVers.ScheduleZ1.Version)
                                {
                                    // schedulequery is read only for areas 0 and 1 because of the
                                    // short-circuit &&, so other areas do not need the attribute.
                                    MVers.ScheduleZ1.Version = XmlConvert.ToDateTime(DOut.DocumentElement.Attributes["schedulequery"].Value, XmlDateTimeSerializationMode.Unspecified);
                                    MVers.ScheduleZ1.CP = CP;
                                }
                                if (CP.Gate.idArea == 1 && XmlConvert.ToDateTime(DOut.DocumentElement.Attributes["schedulequery"].Value, XmlDateTimeSerializationMode.Unspecified) >= MVers.ScheduleZ2.Version)
                                {
                                    MVers.ScheduleZ2.Version = XmlConvert.ToDateTime(DOut.DocumentElement.Attributes["schedulequery"].Value, XmlDateTimeSerializationMode.Unspecified);
                                    MVers.ScheduleZ2.CP = CP;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // The inner catch records the failure for this client and continues
                            // the loop. Comment is rewritten with the same prefix on each failure.
                            Res.IsComplete = false;
                            Res.Comment = ErrMess;
                            // Version is MinValue so the error event carries no usable version.
                            rMess = new MEventNSIInfoGW(EEventID.UnknownGWNSIRequestEventID) { SubSystem = CP.clientId, Version = DateTime.MinValue,
                                Message = string.Format("{0}({1}):{2}", ErrMess, GetClietn(CP), e.Message) };
                            Res.ResultMessages.Add(rMess);
                        }
                    }

                    

                    // One update event is emitted per substation of every connection that got a
                    // GenToStation entry, that is, every gateway whose reply was processed.
                    foreach (KeyValuePair<GateConnectionParam, NSIStation> AVerItem in MVers.GenToStation)
                    {
                        // A connection with a null SubInfr gets an entry but produces no events
                        // here.
                        if (AVerItem.Key.SubInfr == null) continue;
                        foreach (SubStations SS in AVerItem.Key.SubInfr)
                        {
                            rMess = new MEventNSIInfoGW(EEventID.NSIUpdatesAvalible) {
                                Message = string.Format("{0}: На шлюзе '{1}' доступны обновления НСИ Системы", SS.GetStr(), AVerItem.Key.Gate.gateName),
                                SubSystem = SS.name };
                            // When isAct is set and IsActGI is not, the reported version is one
                            // minute later than the station's Version; otherwise it is passed
                            // unchanged.
                            if (AVerItem.Value.isAct & !AVerItem.Value.IsActGI) rMess.Version = AVerItem.Value.Version.AddMinutes(1);
                            else rMess.Version = AVerItem.Value.Version;
                            Res.ResultMessages.Add(rMess);
                        }
                    }

                    // Area-level events are emitted only when at least one area model version is
                    // not MinValue. Calc, AutoFill and Check events are then emitted even if no
                    // gateway supplied those versions.
                    if (MVers.ModelVersionArea0 != DateTime.MinValue | MVers.ModelVersionArea1 != DateTime.MinValue)
                    {
                        // The model events report ModelVersionArea0 and ModelVersionArea1 from
                        // MVers, not the Version of the stored Meta.
                        if (MVers.ModelSZ1 != null)
                        {
                            rMess = new MEventNSIInfoGW(EEventID.NSIUpdatesAvalible) { SubSystem = "Model_sz0",
                                Message = "На шлюзе доступны обновления метаданных",
                                Version = MVers.ModelVersionArea0 };
                            Res.ResultMessages.Add(rMess);
                        }
                        if (MVers.ModelSZ2 != null)
                        {
                            rMess = new MEventNSIInfoGW(EEventID.NSIUpdatesAvalible) { SubSystem = "Model_sz1",
                                Message = "На шлюзе доступны обновления метаданных",
                                Version = MVers.ModelVersionArea1 };
                            Res.ResultMessages.Add(rMess);
                        }

                        rMess = new MEventNSIInfoGW(EEventID.NSIUpdatesAvalible) { Message = "На шлюзе доступны обновления модуля дорачёта", SubSystem = "Calc",
                                Version = MVers.Calc.Version };
                        Res.ResultMessages.Add(rMess);
                        rMess = new MEventNSIInfoGW(EEventID.NSIUpdatesAvalible) { Message = "На шлюзе доступны обновления модуля автозаполнения", SubSystem = "AutoFill",
                                Version = MVers.Autofill.Version };
                        Res.ResultMessages.Add(rMess);

                        // Schedule events depend on whether a model was found for the area, not on
                        // whether a schedule source was set.
                        if (MVers.ModelSZ1 != null)
                        {
                            rMess = new MEventNSIInfoGW(EEventID.NSIUpdatesAvalible) {
                                Message = "На шлюзе доступно новое расписание получения плановых грапиков и уведомлений",
                                SubSystem = "Schedule_sz0", Version = MVers.ScheduleZ1.Version };
                            Res.ResultMessages.Add(rMess);
                        }
                        if (MVers.ModelSZ2 != null)
                        {
                            rMess = new MEventNSIInfoGW(EEventID.NSIUpdatesAvalible) {
                                Message = "На шлюзе доступно новое расписание получения плановых грапиков и уведомлений",
                                SubSystem = "Schedule_sz1", Version = MVers.ScheduleZ2.Version };
                            Res.ResultMessages.Add(rMess);
                        }
                        rMess = new MEventNSIInfoGW(EEventID.NSIUpdatesAvalible) { Message = "На шлюзе доступны обновления модуля проверки",
                                SubSystem = "Check", Version = MVers.Check.Version };
                        Res.ResultMessages.Add(rMess);
                    }
                }
                catch (Exception e) 
                {
                    // The outer catch drops every message gathered so far, including successful
                    // per-gateway events, and leaves only this error.
                    Res.IsComplete = false;
                    Res.ResultMessages.Clear();
                    // The chained assignment gives Comment and the event Message the same text.
                    rMess = new MEventNSIInfoGW(EEventID.UnknownGWNSIRequestEventID) { SubSystem = "",  Version = DateTime.MinValue, Message = 
                        Res.Comment = "При получении версий НСИ на шлюзе СО произошла ошибка:\r\n " + e.Message };
                    Res.ResultMessages.Add(rMess);
                }
                // Concatenating null adds nothing, so the error suffix appears only when
                // IsComplete is false. The log entry is written on both paths.
                Logger.LogWrite(ELevel.Info, ETaskType.AGW, string.Format("{0}Запрос версий метаданных и оборудования выполнен"+(Res.IsComplete?null:" c ошибкой."), LogPrefix));
                return Res;
            }   
        }
    }
}
