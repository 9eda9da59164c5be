/*
 * Fetches back-data notifications of one task stage for one day from gate connections, stores the
 * originals, acknowledges receipt and records the acknowledgement state. Data drives the run. It
 * builds the newest locally known version per inner number, asks the first connection's gate for
 * its current version, and calls GetBack only for connections whose substations are out of date or
 * when AllForced is set. GetBack appends GateTaskVersion entries to a shared list, which Data then
 * acknowledges and hands either to mngrBackVersion under LockerManager or to the API. Progress is
 * reported through CyrPr and PrAdd, and failures inside the fetch steps end up as messages in
 * ResultTaskOperate instead of escaping as exceptions.
 */
using System;
using System.Linq;
using System.Xml;
using System.Collections.Generic;
using System.IO;
using System.Xml.Schema;
using System.Data.Common;
using System.Data.SqlClient;

using Modes;
using Modes.DataAccess;
using Modes.NetAccess;
using Modes.Api;
using Modes.Common;
using Modes.BusinessLogic.SOInteraction;

namespace Modes.BusinessLogic.SOInteraction
{
    public static partial class AGW_ConnectionPoolManager
    {

        public partial class AGW_BackTask : AGW_TaskItem
        {

            /// <summary>
            /// Returns a result that starts complete and is turned incomplete by a failure in
            /// GetBack, in GetBackVersionInfo or in the main try block. A failure in the main block
            /// also discards every message gathered so far and leaves only one error message.
            /// </summary>
            private ResultTaskOperate Data()
            {
                Logger.LogWrite(ELevel.Warning, ETaskType.SoapDB, String.Format("{0}Получение {1} {2} обратного хода{3}: тип {4}; дата {5}",
                    LogPrefix, GetPriority(), AllForced ? "всего" : "неактуального",
                    String.IsNullOrWhiteSpace(ClientId) ? null : String.Format(" участником {0} ({1})", ClientId, Gate),
                    TargetTask, TimeConverter.SystemToLocalHqEx(dtTarget).ToShortDateString()));

                //Локальная таблица актуальных версий
                Dictionary<Int32, DateTime> ActualVersion;
                // Keeps, per inner number, the newest Version among manager entries whose xTask
                // equals TargetTask. For example, entries for inner 5 at 09:00 and 10:00 leave 5 →
                // 10:00, and an inner seen once is added as is.
                ActualVersion = new Dictionary<int, DateTime>(10);
                // The read uses the same LockerManager lock that guards the SetAcc calls at the
                // end of this method.
                lock (LockerManager)
                {
                    // Without a manager the table stays empty, so every connection that has
                    // substations will look out of date below.
                    if (mngrBackVersion != null)
                    {
                        foreach (GateTaskVersion TaskVersion in mngrBackVersion.GetBack53500Versions(this.dtTarget))
                            if (TaskVersion.xTask == (Int32)TargetTask)
                            {
                                DateTime NewVersion = DateTime.MinValue;
                                if (ActualVersion.TryGetValue(TaskVersion.inner, out NewVersion))
                                {
                                    if (NewVersion < TaskVersion.Version)
                                        ActualVersion[TaskVersion.inner] = TaskVersion.Version;
                                }
                                else
                                    ActualVersion.Add(TaskVersion.inner, TaskVersion.Version);
                            }
                    }
                }

                //Все обнаруженные версии
                List<GateTaskVersion> ResultVersion;
                // Filled by GetBack and by the acknowledgement pass below. Entries with AccLevel
                // null stand for received substations, and entries with AccLevel 0 stand for a
                // sent acknowledgement.
                ResultVersion = new List<GateTaskVersion>();

                //Подготовим и вернём результат
                ResultTaskOperate result = new ResultTaskOperate() { IsComplete = true };
                // Starts as the Gate value so that an error raised before any connection is known
                // still names a gate in the message. It is replaced by the first connection's text
                // once connections are found.
                String gName = Gate.ToString();
                try
                {
                    // An empty connection list is treated as missing rights and thrown into the
                    // catch block, which marks the whole result incomplete.
                    List<GateConnectionParam> Connections = GetAvalibleConections(GateTasks.Backup, ClientId,
                        dtTarget, true, Gate);
                    if (Connections.Count == 0)
                        throw new Exception(String.Format("У пользователя '{0}' нет прав на получение уведомлений СО",
                            UserDescription(base.UserLogin)));
                    gName = Connections[0].ToString();

                    //истечёт максимум через день, даже если данные большого суточного отличаются
                    if (TargetTask == ModesTaskType.Back)
                        result.MaxWait = 1440;
                    else
                        result.MaxWait = SysGateParams().BackReset;

                    #region Получили актуальную версию
                    // LastVer stays MinValue in three cases: when AllForced is set, when the
                    // version query fails and returns null, or when the gate lists no entry for
                    // TargetTask for this day. MinValue makes every connection fetch below. Only
                    // the first connection's gate is asked, and only the first matching entry is
                    // used.
                    DateTime LastVer = DateTime.MinValue;
                    if (!this.AllForced)
                    {
                        // The assignment inside the call both resets the CyrPr counter to 10 and
                        // passes that value as the progress.
                        SendNotify("Получение актуальных версий на шлюзе " + Connections[0].Gate.gateName, CyrPr = 10);

                        List<BackInfo> VersionInfo = GetBackVersionInfo(Connections[0], result);
                        if (VersionInfo != null)
                        {
                            BackInfo[] TaskVersionInfo = VersionInfo.Where(info => info.Type == TargetTask).ToArray();
                            if (TaskVersionInfo.Length > 0)
                                LastVer = TaskVersionInfo[0].version;
                        }
                    }
                    #endregion

                    #region Получим и проанализируем версии
                    // Splits 90 progress points between connections with integer division: 4
                    // connections give PrAdd 22 and 3 give 30. GetBack adds half of PrAdd twice
                    // for each fetched connection, so skipped connections do not advance progress.
                    PrAdd = 90 / Connections.Count;
                    foreach (GateConnectionParam Connect in Connections)
                    {
                        // A connection is fetched when AllForced is set, when no gate version is
                        // known, or when any substation in SubInfr lacks a local version or has
                        // one different from LastVer. Example: LastVer 10:00, local {5→10:00,
                        // 7→09:00}, SubInfr inners 5 and 7 → inner 7 differs, so it is fetched. A
                        // connection with an empty SubInfr and a known LastVer is reported as
                        // current.
                        Boolean NeedGet = AllForced;
                        if (NeedGet == false)
                        {
                            if (LastVer == DateTime.MinValue) NeedGet = true;
                            else
                            {
                                DateTime TempVer = DateTime.MinValue;
                                foreach (SubStations SS in Connect.SubInfr)
                                    if (!ActualVersion.TryGetValue(SS.inner, out TempVer)
                                        || TempVer != LastVer)
                                    {
                                        NeedGet = true;
                                        break;
                                    }
                            }
                        }
                        if (NeedGet)
                        {
                            // GetBack catches its own errors, so one failing connection does not
                            // stop the remaining ones.
                            GetBack(Connect, result, ResultVersion);
                        }
                        else
                        {
                            // Uses the same message code as the error messages, but the text
                            // states that the notifications are current.
                            result.ResultMessages.Add(new MEventBack((Int32)MessageCodes.mcBack955_VersionGraphicsBackNotAvalible)
                            {
                                Day = dtTarget,
                                Message = String.Format("Для участника {0} уведомления СО этапа {1} на шлюзе {2} актуальны.",
                                    GetClietn(Connect), TargetTask, Connect.Gate.gateName)
                            });
                        }
                    }
                    #endregion

                    #region Подтверждение о получении
                    // Iterates over a snapshot because the body appends to ResultVersion;
                    // enumerating the live list while adding to it would throw
                    // InvalidOperationException. The appended entries carry AccLevel 0, so they
                    // are not picked up by this loop.
                    foreach (GateTaskVersion TaskVersion in ResultVersion.ToArray())
                    {
                        // Entries with AccLevel null are the per-substation entries from GetBack.
                        // For each one, connections are looked up again by its clientId, which is
                        // the substation name, and the acknowledgement goes through the first
                        // connection found. A failure is logged and that entry gets no AccLevel 0
                        // companion.
                        if (TaskVersion.AccLevel == null)
                        {
                            try
                            {
                                Connections = GetAvalibleConections(GateTasks.Backup, TaskVersion.clientId,
                                    dtTarget, true, Gate);
                                if (Connections.Count > 0)
                                {
                                    MessageManager.SendBackAcknowledge(Connections[0], TimeConverter.SystemToLocalHqEx(dtTarget),
                                        (Int32)TargetTask, this.LogPrefix, true, true);
                                    // The companion entry copies the identity fields but does not
                                    // set Version.
                                    ResultVersion.Add(new GateTaskVersion(GateTasks.Backup)
                                    {
                                        AccLevel = 0,
                                        clientId = TaskVersion.clientId,
                                        DtTarget = TaskVersion.DtTarget,
                                        inner = TaskVersion.inner,
                                        xTask = TaskVersion.xTask,
                                        idGate = TaskVersion.idGate
                                    });
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.LogWrite(ELevel.Error, ETaskType.SoapDB, String.Format(
                                    "{0}Ошибка отправки квитанции от клиента {1}: {2}", LogPrefix, TaskVersion.clientId, ex.Message));
                            }
                        }
                    }
                    #endregion

                    //Те у кого нет НЕДОСТАВЛЕННОГО подтверждения
                    IEnumerable<GateTaskVersion> NoAck = ResultVersion.Where(version => !version.AccLevel.HasValue);
                    //Те у кого ЕСТЬ подтверждение о ДОСТАВКЕ квитанции
                    IEnumerable<GateTaskVersion> Yes = ResultVersion.Where(version => version.AccLevel.HasValue);

                    #region Сохранение локальной информации и передача результатов
                    // NoAck and Yes are deferred LINQ queries over ResultVersion, evaluated again
                    // at Count() and at ToArray(). They split the entries by whether AccLevel has
                    // a value and are stored in two separate calls, the null-level group first.
                    // Without a manager they go to the API's SetAccComplete; otherwise they go to
                    // the manager's SetAcc under LockerManager.
                    if (mngrBackVersion == null)
                    {
                        if (NoAck.Count() > 0)
                            GetMApi().SetAccComplete(NoAck.ToArray());
                        if (Yes.Count() > 0)
                            GetMApi().SetAccComplete(Yes.ToArray());
                    }
                    else
                    {
                        lock (LockerManager)
                        {
                            if (NoAck.Count() > 0)
                                mngrBackVersion.SetAcc(NoAck.ToArray<GateTaskVersion>());
                            if (Yes.Count() > 0)
                                mngrBackVersion.SetAcc(Yes.ToArray<GateTaskVersion>());
                        }
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    // Any exception here, such as missing rights or a failing SetAcc, replaces all
                    // gathered messages with one error naming gName. Originals already saved by
                    // GetBack are not undone by this method.
                    result.IsComplete = false;
                    result.ResultMessages.Clear();
                    result.ResultMessages.Add(new MEventBack((Int32)MessageCodes.mcBack955_VersionGraphicsBackNotAvalible)
                    {
                        Day = dtTarget,
                        Message = String.Format("При получении со шлюза '{0}' уведомления СО на этап {1} за {2} возникла ошибка: \r\n{3}",
                            gName, TargetTask, TimeConverter.SystemToLocalHqEx(dtTarget).ToShortDateString(), ex.Message)
                    });
                    Logger.LogWrite(ELevel.Error, ETaskType.SoapDB, String.Format("{0}Ошибка получения {1} данных обратного хода: {2}",
                        LogPrefix, GetPriority(), ex.Message));
                }

                // Set after both the success path and the caught-error path, just before
                // returning.
                _accWaitEvent.Set();

                return result;
            }

            /// <summary>
            /// Writes the document to LogFolder\MPPMReply\Back, creating the folder if it does not
            /// exist. The file name is the prefix plus the UTC month, day and time to the second,
            /// so two saves with the same prefix in the same second share a name. A null document
            /// is ignored, and any exception is swallowed without reaching the caller.
            /// </summary>
            private void SaveMppmReply(XmlDocument xDoc, String prefiix)
            {
                try
                {
                    if (xDoc != null)
                    {
                        if (!Directory.Exists(Logger.LogFolder + "\\MPPMReply\\Back"))
                            Directory.CreateDirectory(Logger.LogFolder + "\\MPPMReply\\Back");
                        xDoc.Save(String.Format("{0}\\MPPMReply\\Back\\{2}_{1}.xml", Logger.LogFolder,
                            DateTime.UtcNow.ToString("MM_dd_HH_mm_ss"), prefiix));
                    }
                }
                catch
                { }
            }

            /// <summary>
            /// Fetches the notification for CP for the local day of dtTarget, saves the original,
            /// records entries in ResultVersion and messages in result, and then acknowledges.
            /// curStat names the current stage for the error message. Errors become one message
            /// without being rethrown, so Data keeps processing the other connections.
            /// </summary>
            private void GetBack(GateConnectionParam CP, ResultTaskOperate result, List<GateTaskVersion> ResultVersion)
            {
                //Локальная дата
                DateTime Day = TimeConverter.SystemToLocalHqEx(dtTarget).Date;
                String curStat = null;
                try
                {
                    curStat = "ошибка";
                    //Получим уведомления с данного шлюза
                    SendNotify("Получение уведомления СО для участника " + GetClietn(CP),
                        CyrPr = (Int32)(CyrPr + PrAdd * 0.5));
                    // An error that the SO side reports inside the reply is turned into an
                    // exception so that it reaches the catch below with curStat set to "ошибка".
                    MessageManager.ResultSOSend BackReply = MessageManager.GetBackData(CP, Day, (Int32)TargetTask, LogPrefix);
                    if (BackReply.IsSOError)
                        throw new Exception(BackReply.SOError);
                    XmlDocument RespXML = BackReply.Result;

                    //Сохраним документ как есть в БД
                    SendNotify("Сохранение оригинала уведомления СО для станции " + GetClietn(CP),
                        CyrPr = (Int32)(CyrPr + PrAdd * 0.5));
                    DateTime Version = dtTarget;
                    if (RespXML.DocumentElement.HasAttribute("version"))
                        Version = XmlConvert.ToDateTime(RespXML.DocumentElement.Attributes["version"].Value,
                            XmlDateTimeSerializationMode.Unspecified);

                    // The storage type follows TargetTask: Back → emFactAcc, Salo → emFactAccSalo,
                    // and any other stage → emFactAccTotal. dtTarget is passed here in system
                    // time, while the request above used the local Day.
                    ResultOperationSaveOriginal svReslt = (ResultOperationSaveOriginal)GetMApi().SaveOriginal(dtTarget,
                        TargetTask == ModesTaskType.Back ? OriginalStorageType.emFactAcc :
                            TargetTask == ModesTaskType.Salo ? OriginalStorageType.emFactAccSalo : OriginalStorageType.emFactAccTotal,
                        CP.Gate.idGate, DateTime.UtcNow, RespXML, null, CP.Gate.gateName);
                    // A save that did not complete aborts this connection through the catch block.
                    // A warning only marks the result incomplete, and processing continues with
                    // the stations the save returned.
                    if (!svReslt.Completed)
                        throw new Exception(svReslt.CompletedMessage);
                    if (!String.IsNullOrWhiteSpace(svReslt.Warning))
                    {
                        result.IsComplete = false;
                        result.ResultMessages.Add(new MEventBack((Int32)MessageCodes.mcBack955_VersionGraphicsBackNotAvalible)
                        {
                            Type = TargetTask,
                            clientId = CP.clientId,
                            Day = dtTarget,
                            Message = String.Format("При получении обратного хода этапа {0} для участника {1} за {2} выявлено: {3}",
                                TargetTask,GetClietn(CP), Day.ToShortDateString(), svReslt.Warning)
                        });
                    }

                    #region Добавление внутренних номеров полученной версии для дальнейшей обработки
                    // Only substations whose name appears in svReslt.Statinos get entries. They
                    // carry AccLevel null so that Data's acknowledgement pass sends a receipt for
                    // each one, and their Version comes from the save result.
                    foreach (SubStations SS in CP.SubInfr)
                        if (svReslt.Statinos.Contains(SS.name))
                        {
                            ResultVersion.Add(
                                new GateTaskVersion(GateTasks.Backup)
                                {
                                    AccLevel = null,
                                    clientId = SS.name,
                                    DtTarget = this.dtTarget,
                                    inner = SS.inner,
                                    Version = svReslt.Version,
                                    xTask = (Int32)TargetTask,
                                    idGate = CP.Gate.idGate
                                });
                        }

                    // A second pass over the same filter adds one message with code 951 for each
                    // received station, in SubInfr order.
                    foreach (SubStations SS in CP.SubInfr)
                        if (svReslt.Statinos.Contains(SS.name))
                            result.ResultMessages.Add(new MEventBack(951)
                            {
                                Type = TargetTask,
                                clientId = SS.name,
                                Day = dtTarget,
                                Version = svReslt.Version,
                                idGate = CP.Gate.idGate,
                                Message = String.Format("Для станции '{0}' получено уведомление обратного хода  этапа {1} за {2}",
                                    SS.description, TargetTask, Day.ToShortDateString())
                            });

                    #endregion

                    // The acknowledgement below has its own empty catch. If it fails, no message
                    // is added and no AccLevel 0 entry is added for CP.
                    curStat = "ошибка отправки квитанции о получении уведомления СО";
                    SendNotify("Отправка квитанции о получени от участника " + GetClietn(CP),
                        CyrPr);
                    //Отправка квитанции обратного хода
                    try
                    {
                        MessageManager.SendBackAcknowledge(CP, Day, (Int32)(TargetTask), LogPrefix, true, true);
                        // When the acknowledgement succeeds, an entry is added under CP.clientId
                        // with AccLevel 0 and no inner number.
                        ResultVersion.Add(new GateTaskVersion(GateTasks.Backup)
                        {
                            clientId = CP.clientId,
                            DtTarget = this.dtTarget,
                            xTask = (Int32)TargetTask,
                            Version = svReslt.Version,
                            AccLevel = 0,
                            idGate = CP.Gate.idGate
                        });
                    }
                    catch
                    {
                    }
                }
                catch (Exception ex)
                {
                    // The result is marked incomplete, but messages already gathered for other
                    // connections are kept, unlike the catch in Data.
                    result.IsComplete = false;
                    result.ResultMessages.Add(new MEventBack((Int32)MessageCodes.mcBack955_VersionGraphicsBackNotAvalible)
                    {
                        Type = TargetTask,
                        clientId = CP.clientId,
                        Day = dtTarget,
                        Message = String.Format("При получении обратного хода этапа {0} для участника {3} за {4} произошла {1}: {2}",
                            TargetTask, curStat, ex.Message,GetClietn(CP), Day.ToShortDateString())
                    });
                }
            }


            /// <summary>
            /// Queries the gate's version list for the local day of dtTarget. Only back_infoitem
            /// elements whose date, converted back to system time, equals dtTarget exactly are
            /// kept. On any error it returns null after adding a message and marking the result
            /// incomplete. Data treats null and an empty list alike, leaving LastVer at MinValue,
            /// while GetBackInfo drops a gate that returned null but keeps one that returned an
            /// empty list.
            /// </summary>
            private List<BackInfo> GetBackVersionInfo(GateConnectionParam CP, ResultTaskOperate result)
            {
                List<BackInfo> lst = new List<BackInfo>(3);
                String curStat = "ошибка ";
                try
                {
                    MessageManager.ResultSOSend InfoReply = MessageManager.GetBackInfo(CP, TimeConverter.SystemToLocalHqEx(dtTarget), LogPrefix);
                    if (InfoReply.IsSOError)
                        throw new Exception(InfoReply.SOError);
                    XmlDocument BackXMLInfo = InfoReply.Result;
                    // The stage text switches once the reply is in hand, so a missing attribute or
                    // a bad date or number is reported as an analysis error.
                    curStat = "ошибка анализа полученных данных";
                    foreach (XmlNode nBackInf in BackXMLInfo.DocumentElement.SelectNodes("back_infoitem"))
                    {
                        BackInfo bi = new BackInfo();
                        bi.CP = CP;
                        bi.day = TimeConverter.LocalHqToSystemEx(XmlConvert.ToDateTime(nBackInf.Attributes["date"].Value,
                            XmlDateTimeSerializationMode.Unspecified));
                        //Получаем только "текущие" сутки
                        if (bi.day == dtTarget)
                        {
                            bi.Type = (ModesTaskType)XmlConvert.ToInt32(nBackInf.Attributes["type"].Value);
                            bi.version = XmlConvert.ToDateTime(nBackInf.Attributes["version"].Value,
                                XmlDateTimeSerializationMode.Unspecified);
                            lst.Add(bi);
                        }
                    }
                }
                catch (Exception ex)
                {
                    lst = null;
                    result.IsComplete = false;
                    result.ResultMessages.Add(new MEventBack((Int32)MessageCodes.mcBack955_VersionGraphicsBackNotAvalible)
                    {
                        clientId = CP.clientId,
                        Day = dtTarget,
                        Message = String.Format("При получении версий обратного хода для станции {0} за {1} произошла {2}: {3}",
                            GetClietn(CP), TimeConverter.SystemToLocalHqEx(dtTarget).ToShortDateString(), curStat, ex.Message)
                    });
                }
                return lst;
            }

            /// <summary>
            /// Collects version lists per gate from all connections available to ClientId for
            /// dtTarget, querying only the first connection seen for each idGate. Gates whose query
            /// failed are left out, so the dictionary can hold fewer entries than there are gates.
            /// An empty connection list throws. The lists are then re-keyed from idGate to the
            /// GateWay object through id2Gate.
            /// </summary>
            private Dictionary<GateWay, List<BackInfo>> GetBackInfo(ResultTaskOperate result)
            {
                //Все обнаруженные версии
                Dictionary<Int32, List<BackInfo>> ResultIDGate = new Dictionary<int, List<BackInfo>>(20);
                Dictionary<Int32, GateWay> id2Gate = new Dictionary<int, GateWay>(4);
                //Подключения для получения версий обратного хода
                List<GateConnectionParam> GetInfoConnection = GetAvalibleConections(GateTasks.Backup, ClientId, dtTarget, false, null);
                if (GetInfoConnection.Count == 0)
                    throw new Exception(String.Format("У пользователя '{0}' нет прав на получение уведомлений СО ни с одного шлюза",
                        UserDescription(base.UserLogin)));

                // Integer division: PrAdd 22 spread over 4 connections gives 5 per queried gate.
                // Connections of an already queried gate add nothing.
                Int32 AddPr = PrAdd / GetInfoConnection.Count;
                //Получим версии обратного хода требуемого этапа
                foreach (GateConnectionParam Connection in GetInfoConnection)
                    if (!ResultIDGate.ContainsKey(Connection.Gate.idGate))
                    {
                        SendNotify("Получение версий обратного хода на шлюзе " + Connection.Gate.gateName, CyrPr = CyrPr + AddPr);
                        List<BackInfo> GateVersionInfo = GetBackVersionInfo(Connection, result);
                        if (GateVersionInfo != null)
                        {
                            ResultIDGate.Add(Connection.Gate.idGate, GateVersionInfo);
                            id2Gate.Add(Connection.Gate.idGate, Connection.Gate);
                        }
                    }
                Dictionary<GateWay, List<BackInfo>> InfoByGate = new Dictionary<GateWay, List<BackInfo>>(
                    ResultIDGate.Count + 1);
                foreach (KeyValuePair<Int32, List<BackInfo>> KVP in ResultIDGate)
                    InfoByGate.Add(id2Gate[KVP.Key], KVP.Value);
                return InfoByGate;
            }

            /// <summary>
            /// Wraps the given text into a single message with the same code for dtTarget, without
            /// Type or clientId.
            /// </summary>
            internal override List<MEvent> GetExternalError(String ErrorText)
            {
                List<MEvent> res = new List<MEvent>();
                res.Add(new MEventBack((Int32)MessageCodes.mcBack955_VersionGraphicsBackNotAvalible)
                {
                    Day = dtTarget,
                    Message = ErrorText
                });
                return res;
            }

            /// <summary>
            /// When GetData is false the word for versions is inserted. The participant part
            /// appears only when ClientId is set, and the offset comes from WaitTime.
            /// </summary>
            public override String ToString()
            {
                return String.Format("{0}Получение {1} уведомлений СО этапа '{2}'{3} на '{4}', смещение {5}",
                    LogPrefix, GetData ? null : "версий", TargetTask,
                        String.IsNullOrWhiteSpace(ClientId) ? null : " участником " + ClientId,
                        TimeConverter.SystemToLocalHqEx(dtTarget).ToShortDateString(), this.WaitTime());
            }

            /// <summary>
            /// Holds one parsed back_infoitem: the connection it came from, its stage type, its day
            /// in system time and its version. day and version start at MinValue.
            /// </summary>
            private class BackInfo
            {
                public GateConnectionParam CP;
                public ModesTaskType Type;
                public DateTime day = DateTime.MinValue;
                public DateTime version = DateTime.MinValue;
            }

        }
    }
}
