/*
 * Builds signed getdata and acknowledge XML requests for a gateway connection and sends them
 * through MessageManager.Start, to the swap gate URL with the connection's reserve URI. Each fixed
 * helper first sets CP.CurrrentTask. MessageSender.SendData later reads that value to choose the
 * recipient abonent, so the task has to be set before the message is started. The nested
 * MessageSender runs one asynchronous exchange: a put, then, after a one-shot timer delay, a get
 * by correlation id. It retries that get on one specific backend timeout and reports every state
 * change through StateChanged together with the shared ManualResetEvent.
 */
using Modes.NetAccess;
using System;
using System.IO.Compression;
using System.Threading;
using System.Web.Services.Protocols;
using Modes.DataAccess;
using System.Xml;

namespace Modes.BusinessLogic.SOInteraction {
    public static partial class AGW_ConnectionPoolManager {
        private partial class MessageManager {
            /// <summary>
            /// Outcome of one exchange: SOError and MainGateError hold error texts, Result holds
            /// the reply document.
            /// </summary>
            public class ResultSOSend {
                public string SOError;
                public XmlDocument Result;
                public string MainGateError;

                /// <summary>
                /// Произошла ошибка СО
                /// </summary>
                public bool IsSOError {
                    // True with a blank SOError whenever Result is null, so a missing reply counts
                    // as an error by itself; | evaluates both sides.
                    get { return !string.IsNullOrWhiteSpace(SOError) | Result == null; }
                }

                /// <summary>
                /// Произошла ошибка почтового шлюза
                /// </summary>
                public bool IsMailGateError {
                    get { return !string.IsNullOrWhiteSpace(MainGateError); }
                }
            }


            /// <summary>
            /// Shared path for the module queries below: builds a getdata element whose query
            /// attribute is name, may add datetime, signs it and starts it with first-wait 50.
            /// </summary>
            public static ResultSOSend GetModuleData(string name, GateConnectionParam CP,
                DateTime? dtTarget, string LogPrefix, string LogSuffix) {

                // None is in neither list checked by MessageSender.SendData, so these module
                // queries are addressed to CP.abonentTo.
                CP.CurrrentTask = GateTasks.None;

                var messageModuleData = new XmlDocument();
                messageModuleData.LoadXml(String.Format(@"<?xml version=""1.0"" encoding=""utf-8"" standalone=""yes""?>
                    <getdata xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xsi:noNamespaceSchemaLocation=""53500_getdata.xsd""
                    query=""{0}""/>", name));


                // datetime is written only when both dtTarget and the gate's idArea have values.
                // For idArea 0 the time is used as is; any other area is first converted with
                // SystemHq1ToSystemHq2. GetNSIVersion and GetScheduleData pass null, so their
                // requests carry no datetime.
                if (dtTarget.HasValue & CP.Gate.idArea.HasValue)
                    messageModuleData.DocumentElement.SetAttribute("datetime", XmlConvert.ToString(CP.Gate.idArea == 0 ? dtTarget.Value : TimeConverter.SystemHq1ToSystemHq2(dtTarget.Value), XmlDateTimeSerializationMode.Unspecified));
                var TMPMess = new MessageManager();
                // The two trailing true values sit where SendXml passes GenerateException and
                // throwIfMPPMError.
                ResultSOSend TMPReply = TMPMess.Start(50, LogPrefix, LogSuffix, CP, AGW_ConnectionPoolManager.GetSwapGateUrl(), XMLSignature.SignMessage(ref messageModuleData, CP), AGW_ConnectionPoolManager.GetReservURI(CP), true, true);
                TMPMess = null;

                return TMPReply;
            }

            public static ResultSOSend GetNSIVersion(GateConnectionParam CP, string LogPrefix) {
                return GetModuleData("version", CP, null, LogPrefix, "версии оборудования");
            }

            public static ResultSOSend GetScheduleData(GateConnectionParam CP, string LogPrefix) {
                return GetModuleData("schedulequery", CP, null, LogPrefix, null);
            }

            public static ResultSOSend GetNSIMeta(GateConnectionParam CP
                , DateTime dtTarget, string LogPrefix) {
                // db_model, like newsquery, db_reestr and pspsquery, passes dtTarget, so whether
                // datetime is sent and how it is converted depends on idArea as above.
                return GetModuleData("db_model", CP, dtTarget, LogPrefix, "метаданные");
            }

            public static ResultSOSend GetNewsMeta(GateConnectionParam CP
                , DateTime dtTarget, string LogPrefix) {
                return GetModuleData("newsquery", CP, dtTarget, LogPrefix, "новости");
            }

            public static ResultSOSend GetNSIObjects(GateConnectionParam CP
                , DateTime dtTarget, string LogPrefix) {
                return GetModuleData("db_reestr", CP, dtTarget, LogPrefix, null);
            }

            public static ResultSOSend GetNSIGI(GateConnectionParam CP, DateTime dtTarget, string LogPrefix) {
                return GetModuleData("pspsquery", CP, dtTarget, LogPrefix, null);
            }


            /// <summary>
            /// Получает доступные типы плановых/резервных графиков и доступных версии на заданную дату 
            /// </summary>
            /// <param name="name">Тип данных - плановый/резервный</param>
            /// <param name="LogPrefix">Префикс логирования</param>
            /// <param name="CP">Подключение</param>
            /// <param name="dt">Дата на которую запрашивается графика</param>
            private static ResultSOSend QueryInfo(string name, string LogPrefix, GateConnectionParam CP, DateTime dt, _URI reservURI) {

                // Unlike GetModuleData, datetime is always present and dt is written without area
                // conversion; the caller sets CurrrentTask and supplies the reserve URI.
                var messageAvailableSubdata = new XmlDocument();
                messageAvailableSubdata.LoadXml(String.Format(@"<?xml version=""1.0"" encoding=""utf-8"" standalone=""yes""?>
                     <getdata xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                     xmlns:ds=""http://www.w3.org/2000/09/xmldsig#""
                     xsi:schemaLocation=""53500_getdata.xsd""
                     query=""{0}"" datetime=""{1}""/>", name, XmlConvert.ToString(dt, XmlDateTimeSerializationMode.Unspecified)));

                var TMPMess = new MessageManager();
                // Called with seven arguments, leaving out the two trailing flags that SendXml and
                // GetModuleData pass.
                ResultSOSend TMPReply = TMPMess.Start(50, LogPrefix, null, CP, AGW_ConnectionPoolManager.GetSwapGateUrl(), XMLSignature.SignMessage(ref messageAvailableSubdata, CP), reservURI);
                TMPMess = null;

                return TMPReply;
            }

            /// <summary>
            /// Получает плановый/резервный график
            /// </summary>
            private static ResultSOSend QueryData(string name, int FirstWaiteTime, string LogPrefix, GateConnectionParam CP, DateTime dt, int subdatatype, _URI reservURI) {

                var PG = new XmlDocument();
                // subquery carries the numeric layer or task, e.g. GetPGData with PGLayer 1 sends
                // subquery="1".
                PG.LoadXml(String.Format(@"<?xml version=""1.0"" encoding=""utf-8"" standalone=""yes""?>
                     <getdata xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                     xmlns:ds=""http://www.w3.org/2000/09/xmldsig#""
                     xsi:schemaLocation=""53500_getdata.xsd"" query=""{0}"" datetime=""{1}""  subquery=""{2}"" />", name, XmlConvert.ToString(dt, XmlDateTimeSerializationMode.Unspecified), subdatatype));

                var TMPMess = new MessageManager();
                // FirstWaiteTime comes from the caller here: GetPGData passes 50, GetBackData 300.
                ResultSOSend TMPReply = TMPMess.Start(FirstWaiteTime, LogPrefix, null, CP, AGW_ConnectionPoolManager.GetSwapGateUrl(), Modes.XMLSignature.SignMessage(ref PG, CP)
                    , reservURI);

                TMPMess = null;

                return TMPReply;
            }


            private static ResultSOSend SendAcknowledge(string name, string LogPrefix
            , GateConnectionParam CP, DateTime dt, int subdatatype, out XmlDocument OriginalAcc, _URI reservURI, bool GenerateException, bool throwIfMPPMError) {

                var ack = new XmlDocument();
                ack.LoadXml(@"<?xml version=""1.0"" encoding=""utf-8"" standalone=""yes""?>" +
                    @"<acknowledge xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""" + @"
                        xmlns:ds=""http://www.w3.org/2000/09/xmldsig#""" +
                        @"
				xsi:noNamespaceSchemaLocation=""53500_acknowledge.xsd"" />");
                ack.DocumentElement.SetAttribute("datatype", name);
                ack.DocumentElement.SetAttribute("subdatatype", XmlConvert.ToString(subdatatype));
                // Unspecified mode writes no offset; SendPGAcknowledge and SendBackAcknowledge
                // convert this same dt with LocalHqToSystemEx for storage, so they treat it as
                // local HQ time.
                ack.DocumentElement.SetAttribute("datetime", XmlConvert.ToString(dt, XmlDateTimeSerializationMode.Unspecified));

                var TMPMess = new MessageManager();

                ResultSOSend TMPReply = TMPMess.Start(50, LogPrefix, "отправка квитанции", CP, AGW_ConnectionPoolManager.GetSwapGateUrl(), XMLSignature.SignMessage(ref ack, CP), reservURI, GenerateException, throwIfMPPMError);

                TMPMess = null;

                // Assigned after signing, because SignMessage takes the document by ref;
                // OriginalAcc is whatever ack refers to after that call, and the callers store it.
                OriginalAcc = ack;

                return TMPReply;
            }


            #region "Работа с плановыми графиками"

            /// <summary>
            /// Получает доступные плановые/резервные графики на заданную дату
            /// </summary>
            /// <param name="dt">Дата на которую запрашивается графика</param>
            /// <param name="LogPrefix">Префикс логирования</param>
            /// <param name="CP">Подключение</param>
            public static ResultSOSend GetPGInfo(GateConnectionParam CP, DateTime dt, string LogPrefix) {

                // PG is in neither routing list of SendData, so info and data requests for plans
                // are addressed to CP.abonentTo.
                CP.CurrrentTask = GateTasks.PG;

                return QueryInfo("pg_info", LogPrefix, CP, dt, AGW_ConnectionPoolManager.GetReservURI(CP));
            }

            /// <summary>
            /// Получает плановый/резервный график
            /// </summary>
            /// <param name="CP">Подключение</param>
            /// <param name="dt">Дата плана</param>
            /// <param name="PGLayer">Тип планового графика (плановый, резервный)</param>
            /// <param name="LogPrefix">Префикс логирования</param>
            public static ResultSOSend GetPGData(GateConnectionParam CP, DateTime dt, int PGLayer, string LogPrefix) {

                CP.CurrrentTask = GateTasks.PG;

                return QueryData("pg_data", 50, LogPrefix, CP, dt, PGLayer, AGW_ConnectionPoolManager.GetReservURI(CP));
            }


            /// <summary>
            /// GenerateException and throwIfMPPMError both default to true here, whereas SendXml
            /// defaults throwIfMPPMError to false.
            /// </summary>
            public static ResultSOSend SendPGAcknowledge(GateConnectionParam CP, DateTime dt, int PGLayer, string LogPrefix, bool GenerateException = true, bool throwIfMPPMError = true) {

                // setPGConfirm makes SendData address the put to CP.abonentAck instead of
                // abonentTo.
                CP.CurrrentTask = GateTasks.setPGConfirm;

                XmlDocument OriginalAcc;
                ResultSOSend Results = SendAcknowledge("pg", LogPrefix, CP, dt, PGLayer, out OriginalAcc, AGW_ConnectionPoolManager.GetReservURI(CP), GenerateException, throwIfMPPMError);

                // The storage type is offset by the layer, e.g. PGLayer 2 gives PGACC + 2; the
                // signed acknowledge and Results.Result are saved on every call, whatever the
                // outcome.
                AGW_ConnectionPoolManager.GetMApi().SaveOriginal(TimeConverter.LocalHqToSystemEx(dt), (OriginalStorageType)((int)(OriginalStorageType.PGACC) + PGLayer), CP.Gate.idGate, DateTime.UtcNow, OriginalAcc, Results.Result);

                return Results;
            }

            #endregion


            #region "Работа с резервировением"

            /// <summary>
            /// Получает доступные типы резервных накладок
            /// </summary>
            /// <param name="dt">Дата на которую запрашиваются данные</param>
            /// <param name="LogPrefix">Префикс логирования</param>
            /// <param name="CP">Подключение</param>
            public static ResultSOSend GetBackInfo(GateConnectionParam CP, DateTime dt, string LogPrefix) {

                CP.CurrrentTask = GateTasks.Backup;
                return QueryInfo("back_info", LogPrefix, CP, dt, AGW_ConnectionPoolManager.GetReservURI(CP));
            }

            /// <summary>
            /// Получает резервные накладки по типу
            /// </summary>
            public static ResultSOSend GetBackData(GateConnectionParam CP, DateTime dt, int Task, string LogPrefix) {

                CP.CurrrentTask = GateTasks.Backup;

                // Back data waits 300 before the first get, against 50 for plan data.
                return QueryData("back_data", 300, LogPrefix, CP, dt, Task, AGW_ConnectionPoolManager.GetReservURI(CP));
            }


            public static ResultSOSend SendBackAcknowledge(GateConnectionParam CP, DateTime dt, int Task, string LogPrefix, bool GenerateException = true, bool throwIfMPPMError = true) {

                // setMIConfirm routes to abonentAck just as setPGConfirm does.
                CP.CurrrentTask = GateTasks.setMIConfirm;

                XmlDocument OriginalAcc;
                ResultSOSend Results = SendAcknowledge("back", LogPrefix, CP, dt, Task, out OriginalAcc, AGW_ConnectionPoolManager.GetReservURI(CP), GenerateException, throwIfMPPMError);

                // Offset from MIACC by Task, the same way the plan acknowledge offsets from PGACC.
                AGW_ConnectionPoolManager.GetMApi().SaveOriginal(TimeConverter.LocalHqToSystemEx(dt), (OriginalStorageType)((int)(OriginalStorageType.MIACC)  + Task), CP.Gate.idGate, DateTime.UtcNow, OriginalAcc, Results.Result);

                return Results;

            }
            #endregion

            /// <summary>
            /// Signs the caller's document through ref, so the caller's variable may refer to the
            /// signed document afterwards. Unlike the fixed helpers it leaves CP.CurrrentTask as it
            /// is, so routing follows whatever task the caller set.
            /// </summary>
            public static MessageManager.ResultSOSend SendXml(string LogPrefix, int FirstWaiteTime, GateConnectionParam CP, ref XmlDocument xml, bool GenerateException = true, bool throwIfMPPMError = false) {

                MessageManager TMPMess = new MessageManager();

                MessageManager.ResultSOSend TMPReply = TMPMess.Start(FirstWaiteTime, LogPrefix, null, CP, AGW_ConnectionPoolManager.GetSwapGateUrl(), Modes.XMLSignature.SignMessage(ref xml, CP), AGW_ConnectionPoolManager.GetReservURI(CP), GenerateException, throwIfMPPMError);
                TMPMess = null;

                return TMPReply;
            }
            #region "Запуск задачи"

            /// <summary>
            /// Owns one kitsgw client and one timer for a single request/reply exchange; Dispose
            /// detaches the handlers and releases both.
            /// </summary>
            private class MessageSender : IDisposable {

                public enum MessageSenderState {
                    Sending,
                    Receiving,
                    Canceled,
                    Complete,
                    ErrorSend,
                    ErrorReceive,
                    ErrorMessage
                }

                private global::kitsgw kits = null;
                /// <summary>
                /// Counts get retries after the reason-code-2033 timeout; retries stop once it
                /// reaches 20.
                /// </summary>
                private int RC2033 = 0;
                private System.Threading.Timer timer1;

                private GateConnectionParam CP;
                public XmlDocument Query;
                string LogPrefix;
                string LogSuffix;
                int FirstWaiteTime;
                /// <summary>
                /// Not signalled in this class; it is only handed on to StateChanged subscribers.
                /// </summary>
                System.Threading.ManualResetEvent MRE;

                /// <summary>
                /// The gate name is copied from CP here. ErrorText starts as "data request was not
                /// performed" until a put or get fails or an error reply arrives.
                /// </summary>
                public MessageSender(string LogPrefix, string LogSuffix, int FirstWaiteTime, XmlDocument message, GateConnectionParam CP, _URI url, System.Threading.ManualResetEvent MRE) {
                    this.MRE = MRE;
                    this.CP = CP;
                    Gate = CP.Gate.gateName;
                    this.LogPrefix = LogPrefix;
                    this.LogSuffix = LogSuffix;
                    this.FirstWaiteTime = FirstWaiteTime;
                    ErrorText = "Запрос данных не выполнялся";
                    Result = null;
                    Query = message;

                    kits = new global::kitsgw(url.URL, CP.gateUserName, CP.gatePassword, url.proxyURL, url.useNTLM, url.proxyUser, url.proxyPass);

                    kits.Timeout = 270000;

                    kits.PutCompleted += kits_PutCompleted;
                    kits.GetCompleted += kits_GetCompleted;

                    // Created disarmed (due time and period -1); it is armed only after a
                    // successful put or a 2033 retry.
                    timer1 = new System.Threading.Timer(timer1_Tick, null, -1, -1);
                }

                public void SendMessage() {
                    SendData();
                }

                /// <summary>
                /// Acts only while sending or receiving; before SendMessage the state is ErrorSend,
                /// so a cancel then does nothing.
                /// </summary>
                public void Cancel() {
                    if (Active)
                        kits.CancelAsync(null);
                }

                /// <summary>
                /// Filled from the put reply's CorrelId and sent as MsgId in every get, retries
                /// included.
                /// </summary>
                private string correlId = "";

                /// <summary>
                /// Starts at ErrorSend, so a sender that was never started reports Error true and
                /// Active false.
                /// </summary>
                private MessageSenderState state = MessageSenderState.ErrorSend;


                /// <summary>
                /// Возвращает текст ошибки
                /// </summary>
                public string ErrorText { get; private set; }

                /// <summary>
                /// Ответ с шлтюза
                /// </summary>
                public System.Xml.XmlDocument Result { get; private set; }

                /// <summary>
                /// Имя шлюза
                /// </summary>
                public string Gate { get; private set; }

                /// <summary>
                /// Идентификатор клиента
                /// </summary>
                public string Client {
                    get { return CP.clientId; }
                }

                public MessageSenderState State {
                    get { return state; }
                    // Raises StateChanged only on a real change, so re-entering Receiving during a
                    // 2033 retry raises nothing.
                    set {
                        if (state != value) {
                            state = value;
                            if (StateChanged != null)
                                StateChanged(this, MRE);
                        }
                    }
                }

                public delegate void StateChangedEventHandler(MessageSender sender, System.Threading.ManualResetEvent MRE);
                public event StateChangedEventHandler StateChanged;

                public Boolean Active{
                    get { return State == MessageSenderState.Sending || State == MessageSenderState.Receiving; }
		        }

                public Boolean Error {
                    get { return State == MessageSenderState.ErrorMessage || State == MessageSenderState.ErrorReceive || State == MessageSenderState.ErrorSend; }
		        }

		        /// <summary>
                /// Сохраненное значение
                /// </summary>
                public Object Tag { get; set; }

                private void timer1_Tick(Object stateInfo) {
                    // Disarms first so each arming produces exactly one get.
                    timer1.Change(-1, -1);
                    GetReply();
                }

                #region "Работа с загрузкой (выгрузкой) данных"

                private void SendData() {

                    //Отослать заявку
                    var put = new global::Put();
                    put.From = CP.abonentFrom;

                    // The recipient depends on CurrrentTask: applyPGDataToSD,
                    // getLastModelPGVersion and applyPGDataToAF go to abonentMaket, the two
                    // confirm tasks go to abonentAck, and every other task goes to abonentTo.
                    if (CP.CurrrentTask == GateTasks.applyPGDataToSD || CP.CurrrentTask == GateTasks.getLastModelPGVersion || CP.CurrrentTask == GateTasks.applyPGDataToAF)
                        put.To = CP.abonentMaket;
                    else if (CP.CurrrentTask == GateTasks.setPGConfirm || CP.CurrrentTask == GateTasks.setMIConfirm)
                        put.To = CP.abonentAck;
                    else
                        put.To = CP.abonentTo;

                    put.InData = Query.DocumentElement;
                    // Set before PutAsync, so a quick completion handler cannot have its state
                    // overwritten by Sending afterwards.
                    State = MessageSenderState.Sending;
                    kits.PutAsync(put);

                }

                private void GetReply() {
                    //Запрос ответа
                    var ans = new global::Get();
                    ans.MsgId = correlId;
                    State = MessageSenderState.Receiving;
                    kits.GetAsync(ans);
                }


                private void kits_PutCompleted(object sender, PutCompletedEventArgs e) {
                    // A cancelled put ends the exchange as Canceled and no get is started.
                    if (e.Cancelled) {
                        State = MessageSenderState.Canceled;
                        return;
                    }

                    if (e.Error == null) {
                        //Ждать ответ
                        correlId = e.Result.CorrelId;
                        // One-shot wait of FirstWaiteTime milliseconds before GetReply asks for
                        // the reply.
                        timer1.Change(FirstWaiteTime, -1);
                    } else {
                        ErrorText = e.Error.Message;
                        State = MessageSenderState.ErrorSend;
                    }
                }

                private void kits_GetCompleted(object sender, GetCompletedEventArgs e) {
                    if (e.Cancelled) {
                        State = MessageSenderState.Canceled;
                        return;
                    }

                    if (e.Error == null) {
                        if (e.Result.OutData != null) {
                            Result = new System.Xml.XmlDocument();
                            // The reply is copied into a new document through OuterXml, so Result
                            // does not share nodes with the SOAP response object.
                            Result.LoadXml(e.Result.OutData.OuterXml);

                            // A root <message> with iserror="1" is an error reply: its text
                            // attribute becomes ErrorText, while Result still keeps the reply.
                            if (Result.DocumentElement.Name == "message" && Result.DocumentElement.GetAttribute("iserror") == "1") {
                                ErrorText = Result.DocumentElement.GetAttribute("text");
                                State = MessageSenderState.ErrorMessage;
                            } else
                                State = MessageSenderState.Complete;

                        } else {
                            // A successful get without OutData ends as ErrorReceive with a fixed
                            // text and a null Result.
                            ErrorText = "Полученный ответ не содержит данных";
                            State = MessageSenderState.ErrorReceive;
                        }
                    } else {
                        // Retries only on this exact message, when not cancelled and with fewer
                        // than 20 retries so far; the 21st such timeout falls through to
                        // ErrorReceive. & evaluates all three conditions.
                        if (e.Error.Message == "The get call timed out before the backend could reply. (Reason Code 2033)" & !(State == MessageSenderState.Canceled) & RC2033 < 20) {
                            //Дополнительная попытка получения ответа
                            RC2033 += 1;
                            // A due time of 0 runs GetReply at once on a thread-pool thread,
                            // reusing the same correlId.
                            timer1.Change(0, -1);
                            // A blank LogSuffix selects the log line without the suffix in
                            // parentheses.
                            if (string.IsNullOrWhiteSpace(LogSuffix))
                                Logger.LogWrite(Modes.ELevel.Info, Modes.ETaskType.ttSOInteract,
                                                String.Format("{0}ClId: '{1}', шлюз: '{2}', попытка: '{3}'", LogPrefix, CP.clientId, CP.Gate.gateName, RC2033));
                            else
                                Logger.LogWrite(Modes.ELevel.Info, Modes.ETaskType.ttSOInteract,
                                                String.Format("{0}ClId: '{1}', шлюз: '{2}', попытка: '{3}' ({4})", LogPrefix, CP.clientId,
                                                    CP.Gate.gateName, RC2033, LogSuffix));
                        } else {
                            ErrorText = e.Error.Message;
                            State = MessageSenderState.ErrorReceive;
                        }
                    }
                }

                #endregion


                #region " IDisposable Support "
                public void Dispose() {
                    // Handlers are removed first, so the CancelAsync below cannot set Canceled
                    // through them. Each cleanup step has its own empty catch, so a failure in one
                    // does not skip the rest.
                    if (kits != null) {
                        kits.PutCompleted -= kits_PutCompleted;
                        kits.GetCompleted -= kits_GetCompleted;

                        try {
                            kits.CancelAsync(null);
                        } catch {
                        }
                        try {
                            kits.Abort();
                        } catch {
                        }
                        try {
                            kits.Dispose();
                        } catch {
                        }
                        kits = null;
                    }
                    if (timer1 != null) {
                        // Disarmed before disposal so no new get is started from this timer.
                        timer1.Change(-1, -1);
                        timer1.Dispose();
                        timer1 = null;
                    }
                }
                #endregion


            }
            #endregion
        }
    }
}
