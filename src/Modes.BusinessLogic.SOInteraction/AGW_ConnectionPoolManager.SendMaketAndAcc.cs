/*
 * Sends a prepared document built from a generation tree through an SO gate, by mail, or both, and
 * sends acknowledgements for gate tasks. SendMaket checks that the header was not sent before. It
 * then keeps the gate connections the user may use for the single root participant and gives each
 * infrangible node of the tree to the first connection whose substation list names it. It builds
 * one XML document per connection that received nodes and sends each one according to SendType.
 * Every sent document and gate response is recorded in Originals, and errors are caught into
 * rez.Comment. AGW_SendAccTask sends a PG or Backup acknowledgement through the first matching
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Data.SqlClient;
using Modes.DataAccess;
using Modes.NetAccess;
using Modes.Api;
using Modes.BusinessLogic.SO;

namespace Modes.BusinessLogic.SOInteraction
{
    public static partial class AGW_ConnectionPoolManager
    {

        /// <summary>
        /// Задача на отправку макета на шлюз СО и/или по почте
        /// </summary>
        public partial class AGW_MaketSendTask : AGW_TaskItem
        {
            /// <summary>
            /// Reports its outcome through rez and through Originals, which it fills with tuples of
            /// storage type, gate id, sent document, gate response and user login. Exceptions
            /// raised inside the try block are caught and turned into comment text instead of being
            /// passed to the caller.
            /// </summary>
            public void SendMaket(IMaketEquipment Ersatz, IMaketHeader header, ResultTaskOperate rez, out List<Tuple<OriginalStorageType, int, XmlDocument, XmlDocument, string>> Originals)
            {
                Originals = new List<Tuple<OriginalStorageType, int, XmlDocument, XmlDocument, string>>();
                // When ExternError is non-blank at the end, it replaces rez.Comment as the answer
                // stored for the header. When it is blank, rez.Comment is stored.
                string ExternError = null;
                //Создаём предварительно предположим что внешняя ошибка - можно перекрыть в catch
                bool IsChech = true;
                // The catch block prefixes its report with ErrorText, so each stage sets ErrorText
                // before it starts and the report names the stage that failed.
                string ErrorText = "Ошибка отправки макета: ";

                //Если макет был отправлен то в БД нужно поставить ошибку, а не пытаться отправить
                if (header.DtSent.HasValue)
                {
                    // This branch ends the method without saving a gate answer, because
                    // SetGateMaketAnswers is only called in the else branch.
                    rez.Comment = "Отказ отправки макета. Макет уже был отправлен.";
                    rez.IsComplete = false;

                }
                else
                {
                    try
                    {
                        // GenTree[0] is read before the root count is checked, so an empty tree
                        // fails here with an indexing exception that the catch block reports.
                        ClientId = Ersatz.GenTree[0].Name;

                        List<GateConnectionParam> alows = this.GetAvalibleConections(GtToMT((ModesTaskType)header.Id_Task), Ersatz.GenTree[0].Name, header.DtTarget, false, null);

                        Dictionary<GateConnectionParam, List<string>> ConParam2Infr = new Dictionary<GateConnectionParam, List<string>>(3);

                        // A key with a non-blank Subject lets every connection pass the rights
                        // check on the filter below. With no LocalParam, an empty OU key is used
                        // instead.
                        TC TKeyClass = LocalParam == null ? TC.Empty(GateTasks.OU) : LocalParam.PhysKey;

                        if (alows.Count() == 0) throw new Exception("У пользователя нет прав на использование шлюза СО");

                        if (Ersatz.GenTree.Count != 1) throw new Exception("Не допустимо отсылать макеты с числом корневых элементов, отличным от 1");

                        IGenObject ROOT = Ersatz.GenTree[0];

                        // A connection qualifies only if its gate has an area, its clientId equals
                        // the root name, and the user has the right for the task or the key has a
                        // subject. Where is lazy, so this filter runs again on every Count and
                        // foreach below, and it never returns null.
                        var avalible = alows.Where(N => N.Gate.idArea.HasValue & N.clientId == ROOT.Name & (N.HasRight((ModesTaskType?)header.Id_Task, UserLogin) | !string.IsNullOrWhiteSpace(TKeyClass.Subject)));

                        if (avalible == null || avalible.Count() == 0) throw new Exception(string.Format("У пользователя нет прав на выполнение задачи: '{0}'  от имени участника '{1}'", (ModesTaskType)header.Id_Task, ROOT.Description));

                        ConParam2Infr.Clear();
                        // Each connection starts with an empty list of node names. Dictionary.Add
                        // throws if the filter yields two equal connections.
                        foreach (GateConnectionParam rr in avalible)
                            ConParam2Infr.Add(rr, new List<string>(3));

                        IEnumerable<IGenObject> AllInfr = ROOT.GetFlatList().Where(N => N.GenObjType.IsInfrangible);

                        int SelectedCount = 0;
                        int TotalCount = 0;
                        // Each infrangible node is counted once and goes to the first connection,
                        // in filter order, whose SubInfr contains its name. ManeStopFor exits the
                        // connection loop after that match. For example, if node "A" is listed by
                        // both X and Y, only X gets it.
                        foreach (IGenObject InfrNode in AllInfr)
                        {
                            TotalCount++;
                            foreach (GateConnectionParam CP in avalible)
                            {
                                bool ManeStopFor = false;
                                foreach (Modes.DataAccess.SubStations substat in CP.SubInfr)
                                {
                                    if (substat.name.Equals(InfrNode.Name))
                                    {
                                        ConParam2Infr[CP].Add(substat.name);
                                        SelectedCount++;
                                        ManeStopFor = true;
                                        break;
                                    }
                                }
                                if (ManeStopFor)
                                    break;
                            }
                        }

                        // If any node has no matching connection, the whole send is refused before
                        // any document is built. For example, three nodes with only two matched
                        // gives 3 != 2, which throws.
                        if (TotalCount != SelectedCount) throw new Exception("Не все станции макета могут быть отправлены по учётным данным подключения к шлюзу СО, доступным пользователю");

                        // GenerateMaket rewrites the IncludeInMaket flags on the shared tree, so
                        // the documents are built one at a time, each from its own flag pass.
                        // Connections with empty lists get no document.
                        Dictionary<GateConnectionParam, XmlDocument> CP2Maket = new Dictionary<GateConnectionParam, XmlDocument>(5);
                        //Генерируем макет для отправки
                        foreach (var CPG in ConParam2Infr)
                            if (CPG.Value.Count != 0)
                                CP2Maket.Add(CPG.Key, GenerateMaket(ROOT, header, CPG.Key.clientId, CPG.Value));

                        foreach (var CPM in CP2Maket)
                        {
                            XmlDocument mkt = CPM.Value;
                            // The recipient for the target date must be set on the connection
                            // before sending. A failure here stops this connection and all later
                            // ones, but documents already sent through earlier connections stay
                            // sent and stay recorded in Originals.
                            if (!CPM.Key.SetMaketAbonetByDate(header.DtTarget))
                                throw new Exception(String.Format("Абонент - получатель макетов на '{0}' не определён на шлюзе '{1}'",
                                    TimeConverter.SystemToLocalHqEx(header.DtTarget).ToShortDateString(), CPM.Key.Gate.gateName)
                                    );

                            CPM.Key.CurrrentTask = GtToMT((ModesTaskType)header.Id_Task); //Тип задачи для отправки (в СО отличается от ModesTaskType)
                            if (SendType == SendType.BothWithMail || SendType == SendType.SO)
                            {
                                // While SendXml runs, IsChech is true, so a transport exception's
                                // message is appended to "Ошибка: ". Afterwards IsChech is false,
                                // and a failure while reading the response reports only the preset
                                // "response not recognised" text, which already holds the raw XML
                                // or SOError.
                                ErrorText = "Ошибка: ";
                                IsChech = true;
                                // mkt is passed by ref, so Originals and any later mail use the
                                // document that SendXml leaves in it.
                                MessageManager.ResultSOSend result = MessageManager.SendXml(LogPrefix, 700, CPM.Key, ref mkt, false, false);
                                IsChech = false;
                                ErrorText = string.Format("Ответ шлюза не распознан.'{0}'", result.Result == null ? result.SOError : result.Result.OuterXml);

                                if (result.IsSOError)
                                {
                                    Originals.Add(new Tuple<OriginalStorageType, int, XmlDocument, XmlDocument, string>(OriginalStorageType.SO_RefusedSent, CPM.Key.Gate.idGate, mkt, result.Result, UserLogin));

                                    // Saving is optional and wrapped in an empty catch, so a disk
                                    // failure cannot replace the gate error. The file name joins
                                    // clientId, the first 10 characters of the local target date,
                                    // a task code and a UTC timestamp. The task code is OU for Ou,
                                    // RSV for Rsv and VSVGO for any other task.
                                    if (AGW_ConnectionPoolManager.SysGateParams().SaveRefuseMaket)
                                    {
                                        try
                                        {
                                            if (mkt != null)
                                            {
                                                if (!System.IO.Directory.Exists(Logger.LogFolder + "\\RefuseMaket")) System.IO.Directory.CreateDirectory(Logger.LogFolder + "\\RefuseMaket");
                                                if (!System.IO.Directory.Exists(Logger.LogFolder + "\\RefuseMaket\\" + CPM.Key.Gate.gateName)) System.IO.Directory.CreateDirectory(Logger.LogFolder + "\\RefuseMaket\\" + CPM.Key.Gate.gateName);

                                                string FileName = string.Format("{0}RefuseMaket\\{1}\\{2}_{3}_{4}_{5}.xml", Logger.LogFolder, CPM.Key.Gate.gateName, CPM.Key.clientId,
                                                    XmlConvert.ToString(TimeConverter.SystemToLocalHqEx(header.DtTarget), XmlDateTimeSerializationMode.Unspecified).Substring(0, 10),
                                                    (header.Id_Task == (int)ModesTaskType.Ou ? "OU" : header.Id_Task == (int)ModesTaskType.Rsv ? "RSV" : "VSVGO").ToUpper(),
                                                    DateTime.UtcNow.ToString("yyMMdd_HHmmssfff")
                                                    );
                                                mkt.Save(FileName);
                                                Logger.LogWrite(ELevel.Trace, ETaskType.SO, LogPrefix + "Сохранён отклонённый макет: " + FileName);
                                            }
                                        }
                                        catch { }
                                    }

                                    // The gate error text and the parsed response are combined
                                    // into ExternError, which becomes the stored answer. The
                                    // exception thrown next is empty because IsChech is false, so
                                    // the catch block shows only ErrorText.
                                    StringBuilder SB = new StringBuilder(result.SOError);

                                    if (result.Result != null)
                                        SB.Append(Modes.BusinessLogic.SO.DataParser.DataParser.ParseMaketSendResponse(result.Result, FullErrorMessage, false));
                                    ErrorText = "Ошибка шлюза СО: " + (ExternError = SB.ToString());
                                    throw new Exception();
                                }
                                string ext = string.Empty;
                                // The storage type depends on the task: Ou gives the dispatch
                                // type, Rsv gives the reserve type, and any other task gives the
                                // Vsvgo type. The response is not stored with a login here, unlike
                                // a refusal.
                                Originals.Add(new Tuple<OriginalStorageType, int, XmlDocument, XmlDocument, string>(header.Id_Task == (int)ModesTaskType.Ou ? OriginalStorageType.SO_SendDiszpetcerMaket : (header.Id_Task == (int)ModesTaskType.Rsv ? OriginalStorageType.SO_SendRezerv : OriginalStorageType.SO_SendVsvgo), CPM.Key.Gate.idGate, mkt, result.Result, null));
                                // On a non-error result this line reads result.Result without a
                                // null check.
                                if (result.Result.DocumentElement.HasAttribute("text"))
                                {
                                    // A newline is added only when the comment already has text,
                                    // so the first gate header does not start with a blank line.
                                    rez.Comment = rez.Comment + string.Format("{0}Шлюз '{1}':", string.IsNullOrWhiteSpace(rez.Comment) ? null : "\n", CPM.Key.Gate.gateName);
                                    ext = Modes.BusinessLogic.SO.DataParser.DataParser.ParseMaketSendResponse(result.Result, FullErrorMessage, true);
                                }
                                // ExternError becomes the parsed response text, or an empty string
                                // when there is no "text" attribute. In the empty case the stored
                                // answer falls back to rez.Comment.
                                rez.Comment = rez.Comment + (ExternError = ext);
                            }
                            // IsChech is set to true again, so an exception from signing or from
                            // the mail step includes its own message.
                            IsChech = true;
                            if ((SendType == SendType.BothWithMail) || (SendType == SendType.MAIL))
                            {
                                // Only mail-only sending signs here. In BothWithMail the document
                                // left by SendXml is mailed as it is.
                                if (SendType == SendType.MAIL)
                                    XMLSignature.SignMessage(ref mkt, CPM.Key);

                                // SendMaketMail returns null on success or an error string. On
                                // error the string is both the thrown message and ErrorText.
                                // IsChech is false at that point, so the catch block does not
                                // print it twice.
                                ErrorText = ExternError = SendMaketMail(mkt, CPM.Key);
                                IsChech = false;
                                if (ErrorText != null) throw new Exception(ErrorText);
                                // After a successful mail, the stored answer is this fixed text,
                                // which replaces any text from the gate step.
                                ExternError = "Отправлено по почте";
                                Originals.Add(new Tuple<OriginalStorageType, int, XmlDocument, XmlDocument, string>(header.Id_Task == (int)ModesTaskType.Ou ? OriginalStorageType.SendOutMail : (header.Id_Task == (int)ModesTaskType.Rsv ? OriginalStorageType.SendReserveMail : OriginalStorageType.SendVsvgoMail), CPM.Key.Gate.idGate, mkt, null, null));

                            }

                        }
                    }
                    catch (Exception er)
                    {
                        rez.IsComplete = false;
                        // Each failure is appended on a new line after any text that was already
                        // there. The exception message is added only when IsChech is true.
                        rez.Comment = rez.Comment + (string.IsNullOrWhiteSpace(rez.Comment) ? null : "\n") + ErrorText + (IsChech ? er.Message : null);
                    }

                    // This runs on both success and failure for headers that were not sent before.
                    GetMApi().SetGateMaketAnswers(new[] { header.Mrid }, new[] { string.IsNullOrWhiteSpace(ExternError) ? rez.Comment : ExternError }, null);
                }
            }
            /// <summary>
            /// Only Ou, Rsv and Vsvgo have gate equivalents. Every other task maps to
            /// GateTasks.None.
            /// </summary>
            private GateTasks GtToMT(ModesTaskType MT)
            {
                switch (MT)
                {
                    case ModesTaskType.Ou: return GateTasks.OU;
                    case ModesTaskType.Rsv: return GateTasks.RSV;
                    case ModesTaskType.Vsvgo: return GateTasks.VSVGO;
                }
                return GateTasks.None;
            }

            /// <summary>
            /// Addresses are split on ';' and blank entries are dropped. The first address is the
            /// recipient, and the rest go to ReplyToList, not to copies. For example, "a@x;;b@y"
            /// sends to a@x with b@y as reply-to. The connection's own mail check runs first, and
            /// its error is returned as it is.
            /// </summary>
            private string SendMaketMail(XmlDocument maket, GateConnectionParam CP)
            {
                string ErrorMessage = CP.IsUseAndCorrectMaketMailSending();
                if (ErrorMessage != null) return ErrorMessage;

                var Emails = CP.MailAbonents.Split(new char[] { ';' }).Where(Ex => !string.IsNullOrWhiteSpace(Ex)).ToArray();
                if (Emails.Length == 0 || string.IsNullOrWhiteSpace(Emails[0])) return "Не указан почтовый адрес получателя макетов";

                System.Net.Mail.MailMessage Msg = new System.Net.Mail.MailMessage(CP.MaketMailFrom, Emails[0], MaketGetName(maket), "");

                foreach (string ReplyTo in Emails)
                    if (!ReplyTo.Equals(Emails[0])) Msg.ReplyToList.Add(ReplyTo);

                // The message, stream and writer are disposed only after SMTPSendMessage returns,
                // because the attachment reads from the stream during sending.
                using (Msg)
                using (var ms = new System.IO.MemoryStream())
                using (var writer = XmlWriter.Create(ms, new XmlWriterSettings() { Encoding = Encoding.UTF8 }))
                {

                    maket.Save(writer);
                    // The stream is rewound so the attachment reads the XML from its start.
                    ms.Position = 0;

                    Msg.Attachments.Add(new System.Net.Mail.Attachment(ms, MaketGetName(maket) + ".xml"));

                    return SMTPSendMessage(Msg, CP);
                }
            }
            /// <summary>
            /// The name is built from the clientid attribute, the first 10 characters of reportdt,
            /// the upper-cased type attribute and a UTC timestamp. Substring throws if reportdt is
            /// shorter than 10 characters.
            /// </summary>
            private string MaketGetName(XmlDocument maket)
            {
                string MaketType = maket.DocumentElement.GetAttribute("type").ToUpper();
                return string.Format("{0}_{1}_{2}_{3}", maket.DocumentElement.GetAttribute("clientid"), maket.DocumentElement.GetAttribute("reportdt").Substring(0, 10), MaketType, DateTime.UtcNow.ToString("yyMMdd_HHmmssfff"));
            }
            /// <summary>
            /// Returns null on success and turns any exception, including configuration errors,
            /// into a user-facing message. Credentials are set only when the connection requires
            /// authentication.
            /// </summary>
            private string SMTPSendMessage(System.Net.Mail.MailMessage msg, GateConnectionParam CP)
            {
                try
                {
                    var SmtpS = new System.Net.Mail.SmtpClient(CP.MaketMailSMTPServer, CP.MaketMailSMTPPort);
                    if (CP.MaketMailSMTPAuth) SmtpS.Credentials = new System.Net.NetworkCredential(CP.MaketMailSMTPUser, CP.MaketMailSMTPPass);
                    SmtpS.Port = CP.MaketMailSMTPPort;
                    using (SmtpS)
                        SmtpS.Send(msg);
                    return null;
                }
                catch (Exception e)
                {
                    return string.Format("Ошибка отправки письма: {0}.\nПроверьте корректность настроек отправки по почте.", e.Message);
                }
            }
            /// <summary>
            /// Marks the node as included and recurses into its children. A non-infrangible child
            /// is always followed. An infrangible child is followed only if its name is in
            /// InfrNames; otherwise it is marked excluded and its subtree is left as it was.
            /// </summary>
            private void SetIncludeInMaket(IGenObject Node, List<string> InfrNames)
            {
                Node.IncludeInMaket = true;
                foreach (IGenObject GG in Node.Children)
                    if ((!GG.GenObjType.IsInfrangible) || InfrNames.Contains(GG.Name))
                        SetIncludeInMaket(GG, InfrNames);
                    else GG.IncludeInMaket = false;
            }
            /// <summary>
            /// The flags must be set before the API call, because generation reads IncludeInMaket
            /// from the tree. Current parameters and the header's area are used.
            /// </summary>
            private XmlDocument GenerateMaket(IGenObject Ersatz, IMaketHeader header, string clientid, List<string> Names)
            {
                SetIncludeInMaket(Ersatz, Names);
                return GetMApi().GenerateMaket(Ersatz, header.DtTarget, (ModesTaskType)header.Id_Task, new[] { ParamSource.Current }, false, (SyncZone)header.IdArea);
            }
            /// <summary>
            /// Для отправки в журнал событий конкретного действия.
            /// </summary>
            /// <param name="ErrorText">Ошибка, который была выявленная.</param>
            internal override List<MEvent> GetExternalError(string ErrorText)
            {
                // Moves the document to the needAdjust state with the error text and produces no
                // events, so the caller gets null.
                GetMApi().ChangeMaketStatePosted53500(Mrid, StatePosted.needAdjust, ErrorText);
                return null;
            }
            public override string ToString()
            {
                return string.Format("{0}Отправка макета '{1}', ожидание {2}", LogPrefix, Mrid, WaitTime());
            }
        }

        /// <summary>
        /// Задача на отправку квитанции для задач
        /// </summary>
        public class AGW_SendAccTask : AGW_TaskItem
        {
            /// <summary>
            /// The task number is passed unchanged to the acknowledgement senders.
            /// </summary>
            private readonly int xTask;
            private readonly string ClientId;
            private readonly GateTasks GateTsk;
            /// <summary>
            /// An optional gate id that narrows the connection lookup. Null leaves the lookup
            /// unrestricted.
            /// </summary>
            private readonly int? Gate;

            /// <summary>
            /// Acknowledgements are queued at Forced priority.
            /// </summary>
            public AGW_SendAccTask(DateTime dtTarget, int xTask, GateTasks GateTsk, string ClientId, string UserLogin, int? gate)
                : base(Priority.Forced, dtTarget, 0, 0, -1, -1, UserLogin)
            {
                this.ClientId = ClientId;
                this.xTask = xTask;
                this.GateTsk = GateTsk;
                this.Gate = gate;

            }

            public override ResultTaskOperate ExecuteOperation()
            {
                ResultTaskOperate rez = null;

                Logger.LogWrite(ELevel.Trace, ETaskType.SO, string.Format("{0}Отправка квитанции (задача: {1}, clientId: {2})", LogPrefix, GateTsk, ClientId));
                // The lookup always uses GateTasks.Backup, whatever GateTsk is. It runs outside
                // the try block, so an exception from it reaches the caller.
                List<GateConnectionParam> alows = this.GetAvalibleConections(GateTasks.Backup, ClientId, dtTarget, false, Gate);
                try
                {


                    if (alows.Count == 0)
                        rez = new ResultTaskOperate() { IsComplete = false, Comment = "Подключение станции не описано." };
                    else
                        if (GateTsk == GateTasks.PG)
                        {
                            // Only the first available connection is used, with the target time
                            // converted to local time.
                            MessageManager.ResultSOSend res = MessageManager.SendPGAcknowledge(alows.First(), TimeConverter.SystemToLocalHqEx(dtTarget), xTask, LogPrefix);

                            rez = new ResultTaskOperate() { IsComplete = !res.IsSOError, Comment = res.SOError };
                        }
                        else
                            if (GateTsk == GateTasks.Backup)
                            {
                                MessageManager.ResultSOSend res = MessageManager.SendBackAcknowledge(alows.First(), TimeConverter.SystemToLocalHqEx(dtTarget), xTask, LogPrefix);
                                rez = new ResultTaskOperate() { IsComplete = !res.IsSOError, Comment = res.SOError };
                            }
                            else
                                rez = new ResultTaskOperate() { IsComplete = false, Comment = null };
                }
                catch (Exception er)
                {
                    Logger.LogWrite(ELevel.Trace, ETaskType.SO, string.Format("{0}Ошибка отправки квитанции (задача: {1}, clientId: {3}): {2}", LogPrefix, GateTsk, er.Message, ClientId));
                    rez = new ResultTaskOperate() { IsComplete = false, Comment = er.Message };
                }
                return rez;

            }

            /// <summary>
            /// Для отправки в журнал событий конкретного действия.
            /// </summary>
            /// <param name="ErrorText">Ошибка, который была выявленная.</param>
            internal override List<MEvent> GetExternalError(string ErrorText)
            {
                // An empty list is returned here instead of null, and no state is changed.
                return new List<MEvent>();
            }

            public override string ToString()
            {
                return string.Format("{0}Отправка квитанции (задача: {1}, clientId: {2})", LogPrefix, GateTsk, ClientId);
            }
        }
    }
}
