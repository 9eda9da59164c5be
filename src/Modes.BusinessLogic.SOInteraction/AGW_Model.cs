/*
 * Reads and writes gateway connection settings, gateways and certificates through a
 * GateWayManager, converting between GateWayDataSet tables and the GateConnection,
 * GateConnectionParam, GateWay and SertificatePM objects. GetGateWayConnect loads the tables and
 * groups connection rows by clientId. It also attaches certificates and proxy/mail settings and
 * uses the sub-object hierarchy for the target date to decide whether each connection is usable
 * and whether it can take part in group operations. The Update and Set methods work the other way
 * round. They load the current dataset, match incoming objects to rows by id or by a composite
 * string key, and add, change or delete rows in memory. The whole dataset is then handed back to
 * the manager in one save call. Certificates are matched everywhere by the "subject^serial" key
 * built by GetCertKey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Modes.DataAccess;
using Modes.Common;
using Modes.DataAccess.DataSets;

using System.Data;


namespace Modes.BusinessLogic.SOInteraction
{
    /// <summary>
    /// Keeps no state of its own besides the manager, so each call works on a freshly loaded
    /// dataset.
    /// </summary>
    public class AGW_Model
    {
        /// <summary>
        /// Set once by the constructor; every public method loads its data from it and saves
        /// through it.
        /// </summary>
        private GateWayManager mngrGW;
        
        public AGW_Model(GateWayManager mngrGW)
        {
            this.mngrGW = mngrGW;
        }

#region Получение данных

        /// <summary>
        /// Returns one GateConnection per distinct clientId, each holding a GateConnectionParam per
        /// connection row, or null if anything throws. dtFrom and dtTo come from GetPermanentGange
        /// for DtTarget, which defaults to the start of the current local day.
        /// </summary>
        public GateConnection[] GetGateWayConnect(string UserLogin, string[] clientIds, bool FullDate, out DateTime? dtFrom, out DateTime? dtTo, DateTime? DtTarget = null)
        {
            // The out parameters must be assigned before the try block; on failure they keep
            // whatever was set before the exception.
            dtFrom = null;
            dtTo = null;
            try
            {
                GateWayDataSet gda = mngrGW.GetGateWayData(UserLogin, clientIds, FullDate);

                Dictionary<string, GateConnection> Aout = new Dictionary<string, GateConnection>(10);

                // Maps connection row id to its GateConnectionParam, so user certificate rows can
                // find their connection later; a duplicate row id would throw and make the method
                // return null.
                Dictionary<int, GateConnectionParam> CP = new Dictionary<int, GateConnectionParam>(gda.MODES_GateWayConnect.Rows.Count+5);

                // Собираем сертификаты пользователей
                // Sc = Dictionary<idGateCP,Dictionary<идКокаго, Сертификат>>
                Dictionary<int, Dictionary<string, User_Task_Certificates>> Sc = new Dictionary<int, Dictionary<string, User_Task_Certificates>>(10);

                // Groups the abonent rows by idGate; connections whose idGate has no abonent rows
                // get a null array instead of an empty one.
                Dictionary<int, List<Abonent>> Md = new Dictionary<int, List<Abonent>>(5);
                for (int j = 0; j != gda.MODES_MaketAbonents.Rows.Count; j++)
                {
                    GateWayDataSet.MODES_MaketAbonentsRow Row = gda.MODES_MaketAbonents.Rows[j] as GateWayDataSet.MODES_MaketAbonentsRow;
                    List<Abonent> item = null;
                    if (!Md.TryGetValue(Row.idGate, out item)) Md.Add(Row.idGate, item = new List<Abonent>(3));
                    item.Add(new Abonent(Row.date, Row.name));
                }

                // Proxy and mail settings are read once and copied into every connection parameter
                // below.
                AutoUpdateGW Auv = mngrGW.AutoUpdateGS(null, false);

                // Rows.Find in GetCertById needs a primary key, so this must be set before the
                // first GetCertById call in the loop below.
                gda.MODES_Certificates.PrimaryKey = new DataColumn[] { gda.MODES_Certificates.idColumn };
                // With UseProxy off the proxy fields are blanked, so connections never carry stale
                // proxy credentials.
                if (!Auv.UseProxy)
                {
                    Auv.proxyAddress = Auv.proxyUserName = Auv.proxyPassword = null;
                    Auv.proxyUseNTLM = false;
                }

                // Gateway rows indexed by their own id, matching the idGateURI column of
                // connection rows.
                Dictionary<int, GateWay> gts = new Dictionary<int, GateWay>(gda.MODES_GateWay.Rows.Count + 3);
                foreach (GateWayDataSet.MODES_GateWayRow item in gda.MODES_GateWay.Rows)
                {
                    gts.Add(item.id, new GateWay(item.gateURL, item.IsidAreaNull() ? (int?)null : item.idArea, item.description, item.id, item.idGate, item.IsMailAbonentsNull() ? String.Empty : item.MailAbonents, item.IsgateReverseURLNull() ? String.Empty : item.gateReverseURL));
                }

                foreach (GateWayDataSet.MODES_GateWayConnectRow GateInfo in gda.MODES_GateWayConnect.Rows)
                {
                    GateConnection GL = null;
                    // Rows sharing a clientId go into one GateConnection, so several gateways per
                    // client appear as several entries in Gates.
                    if (!Aout.TryGetValue(GateInfo.clientId, out GL)) Aout.Add(GateInfo.clientId, GL = new GateConnection(GateInfo.clientId));
                    GateConnectionParam item = null;
                    // The gts indexer throws if idGateURI has no gateway row; the catch below then
                    // turns the whole result into null.
                    GL.Gates.Add(item = new GateConnectionParam(GateInfo.abonentTo, GateInfo.abonentFrom, GateInfo.IsabonentAckNull() ? null : GateInfo.abonentAck, Md.ContainsKey(GateInfo.idGate) ? Md[GateInfo.idGate].ToArray() : null, gts[GateInfo.idGateURI],  GateInfo.gateUserName, GateInfo.gatePassword, GetCertById(gda.MODES_Certificates, GateInfo.CertNSI, GateTasks.None), GateInfo.clientId, GateInfo.id));
                    item.proxyAddress = Auv.proxyAddress;
                    item.proxyUseNTLM = Auv.proxyUseNTLM;
                    item.proxyPassword = Auv.proxyPassword;
                    item.proxyUserName = Auv.proxyUserName;
                    item.MaketMailSMTPAuth = Auv.MaketMailSMTPAuth;
                    item.MaketMailFrom = Auv.MaketMailFrom;
                    item.MaketMailSMTPServer = Auv.MaketMailSMTPServer;
                    item.MaketMailSMTPUser = Auv.MaketMailSMTPUser;
                    item.MaketMailSMTPPass = Auv.MaketMailSMTPPass;
                    item.MaketMailSMTPPort = Auv.MaketMailSMTPPort;
                    CP.Add(GateInfo.id, item);
                }
                
                // Only user certificate rows with a certificate and a known connection are
                // applied; the Task column is cast to GateTasks and passed on with the
                // certificate.
                foreach (GateWayDataSet.MODES_GWObjectUserCertificateRow CCU in gda.MODES_GWObjectUserCertificate.Rows)
                    if (!CCU.IsCertificateNull() && CP.ContainsKey(CCU.GateWayCP))
                        CP[CCU.GateWayCP].SetCertificateByUser(CCU.User, GetCertById(gda.MODES_Certificates, CCU.Certificate, (GateTasks)CCU.Task));


                #region Обработка подсистем запроса (для задачи проверки подключений)
                // Converts now to headquarters local time, takes the date and converts back,
                // giving the system-time instant of local midnight.
                if (DtTarget == null) DtTarget = TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(DateTime.UtcNow).Date);
                // Исходный список запрашиваемых подключений для последующей обработки параметров операций
                Dictionary<string, GateWayDataSet.SubObjectListRow> Ct = new Dictionary<string, GateWayDataSet.SubObjectListRow>(5);
                foreach (GateWayDataSet.MODES_GateWayConnectRow row in gda.MODES_GateWayConnect)
                {
                    // Every requested clientId starts with a null root; it is filled below only if
                    // a sub-object has the same name.
                    if (!Ct.ContainsKey(row.clientId)) Ct.Add(row.clientId, null);
                }
                mngrGW.GetPermanentGange(DtTarget.Value, UserLogin, ref dtFrom, ref dtTo);

                GateWayDataSet.SubObjectListDataTable DtSOList = mngrGW.GetSubObjects(DtTarget.Value).SubObjectList;

                // Versions of each sub-object grouped by its inner id; several rows can share an
                // inner id.
                Dictionary<int, List<SubObjDsc>> tre = new Dictionary<int, List<SubObjDsc>>(DtSOList.Count);
                // Stays true only if no sub-object row has a gate; that flag selects the simpler
                // rule at the end.
                bool CountCP = true;
                foreach (GateWayDataSet.SubObjectListRow SO in DtSOList)
                {
                    if (!SO.IsgateNull()) CountCP = false;
                    List<SubObjDsc> RowList = null;
                    if (!tre.TryGetValue(SO.inner, out RowList)) tre.Add(SO.inner, RowList = new List<SubObjDsc>());

                    // Keeps an alive version at index 0. For example, rows for one inner id in the
                    // order dead A, alive B, alive C give [C, B, A]. With no alive rows, the first
                    // one read stays first. Later code always reads index 0.
                    if (!SO.IsAlive | RowList.Count == 0)
                        RowList.Add(new SubObjDsc() { item = SO });
                    else
                        RowList.Insert(0, new SubObjDsc() { item = SO });

                    GateWayDataSet.SubObjectListRow val = null;
                    // An alive row replaces a missing or dead root, and a later dead row can
                    // replace an earlier dead one. Once an alive row is stored it is kept.
                    if (Ct.TryGetValue(SO.name, out val) && (val == null || !val.IsAlive))
                        Ct[SO.name] = SO;
                }
                // Links each row to every version of its parent, so children are reachable from
                // whichever version sits at index 0.
                foreach (KeyValuePair<int, List<SubObjDsc>> item in tre)
                {
                    foreach (SubObjDsc VC in item.Value)
                    {
                        if (!VC.item.IshigherNull())
                        {
                            List<SubObjDsc> upper = null;
                            if (tre.TryGetValue(VC.item.higher, out upper))
                            {
                                foreach (SubObjDsc upC in upper)
                                    upC.Childs.Add(VC.item);
                            }
                        }
                    }
                }

                foreach (GateConnection SrcGC in Aout.Values)
                {
                    GateWayDataSet.SubObjectListRow RootVal = null;
                    // RootVal stays null when no sub-object carries this clientId as its name.
                    Ct.TryGetValue(SrcGC.clientId, out RootVal);

                    foreach (GateConnectionParam dCP in SrcGC.Gates)
                    {
                        // Without a root or a gateway area nothing can be checked, so usability is
                        // left unknown (null) and group operations are allowed.
                        if (RootVal == null || dCP.Gate.idArea == null)
                        {
                            dCP.IsUseable = null;
                            dCP.CanGroupOperate = true;
                        }
                        else if (!RootVal.IsUseAble)
                        {
                            // A root marked as not usable disables the connection outright.
                            dCP.CanGroupOperate = dCP.IsUseable = false;
                        }
                        else if (!RootVal.IsAlive || !SubObjDsc.IsOORE(RootVal, tre))
                        {
                            // A dead root, or a subtree where IsOORE finds no node without an area
                            // and no infrangible node, also disables it.
                            dCP.CanGroupOperate = dCP.IsUseable = false;
                        }
                        else
                        {
                            // For an infrangible root, the root's own gate is offered as the
                            // automatic choice.
                            if (RootVal.IsInfrangible) dCP.AutoChoseGate = RootVal.IsgateNull() ? (int?)null : RootVal.gate;
                            else dCP.AutoChoseGate = null;
                            // An infrangible root bound to another gateway group than this
                            // connection's gateway makes the connection unusable here.
                            if (RootVal.IsInfrangible && !RootVal.IsgateNull() && RootVal.gate != dCP.Gate.idGate)
                                dCP.CanGroupOperate = dCP.IsUseable = false;
                            else
                            {
                                // The three collections are cleared and refilled by BuildSub on
                                // each call, so repeated calls do not pile up entries.
                                dCP.SubInfr.Clear();
                                dCP.SubObjectSyntId.Clear(); dCP.FutureLink.Clear();

                                SubObjDsc.BuildSub(dCP.SubInfr, dCP.SubObjectSyntId, dCP.FutureLink, dCP.Gate.idArea.Value, dCP.Gate.idGate, RootVal, tre);

                                // Обработка комплексных подключений и массовой обработки
                                if (!CountCP)
                                {
                                    // In this branch, which runs when some sub-object has a gate,
                                    // the code walks up from the root through index-0 versions
                                    // while they are alive. It collects every ancestor that is
                                    // itself a requested client into ParentClientId, separated by
                                    // semicolons. Group operation is turned off if such an
                                    // ancestor uses the same gateway group.
                                    List<SubObjDsc> curr = tre[RootVal.inner];

                                    dCP.CanGroupOperate = dCP.IsUseable = true;
                                    dCP.ParentClientId = null;
                                    do
                                    {
                                        GateConnection PC = null;
                                        // The first pass looks at the root itself, which the inner
                                        // comparison skips. The non-short-circuit & evaluates
                                        // TryGetValue even when the earlier conditions fail.
                                        if (curr[0].item.IsAlive & !(RootVal.inner == curr[0].item.inner) & Aout.TryGetValue(curr[0].item.name, out PC))
                                        {
                                            if (dCP.ParentClientId == null) dCP.ParentClientId = curr[0].item.name;
                                            else dCP.ParentClientId += ";" + curr[0].item.name;

                                            // For example, if the parent client has a gateway with
                                            // idGate 3 and this connection also uses idGate 3,
                                            // CanGroupOperate becomes false. IsUseable stays true.
                                            foreach (GateConnectionParam pcp in PC.Gates)
                                                if (pcp.Gate.idGate == dCP.Gate.idGate) { dCP.CanGroupOperate = false; break; }
                                        }
                                    } while (curr[0].item.IsAlive && !curr[0].item.IshigherNull() && tre.TryGetValue(curr[0].item.higher, out curr));
                                }
                                else dCP.CanGroupOperate = dCP.IsUseable = RootVal.IsInfrangible;
                            }
                        }
                    }
                }
                #endregion

                return Aout.Values.ToArray();
            }
            catch (Exception ex)
            {
                // Errors are only logged; callers must treat a null result as failure.
                Logger.LogWrite(ELevel.Error, ETaskType.DBOperation, "Ошибка обработки запроса  GetGateWayConnect: " + ex.Message);
                return null;
            }
        }

#endregion

        /// <summary>
        /// Merges the edited connections into the stored data and saves it. Connections that are
        /// not resent or are marked delete are removed, along with certificate rows of users not
        /// resent. Throws when a connection has no gateway or no NSI certificate.
        /// </summary>
        public ResultOperation UpdateGateWayConnect(GateConnectionParam[] ODS, string Login)
        {
            // Loads everything for the login (no clientId filter, full data), since matching below
            // needs all existing rows.
            GateWayDataSet gda = mngrGW.GetGateWayData(Login, null, true);            

            // Primary keys are required for the Rows.Find lookups further down.
            gda.MODES_GateWay.PrimaryKey = new DataColumn[] { gda.MODES_GateWay.idColumn };
            gda.MODES_GateWayConnect.PrimaryKey = new DataColumn[] { gda.MODES_GateWayConnect.idColumn };

            // Ids of all incoming connections, deleted ones included, so their old rows take part
            // in matching.
            List<int> UpdatedCP = (from row in ODS select row.id).ToList();

            // Сертификаты по ключу {Subject^serial или Subject}
            Dictionary<string, int> Certs = new Dictionary<string, int>(gda.MODES_Certificates.Rows.Count + 10);
            // When two stored certificates share a key, the first row's id wins.
            foreach (GateWayDataSet.MODES_CertificatesRow item in gda.MODES_Certificates.Rows)
            {
                string key = GetCertKey(item.name, item.serial);
                if (key != null)
                    if (!Certs.ContainsKey(key)) Certs.Add(key, item.id);
            }

            Dictionary<int, Dictionary<string, GateWayDataSet.MODES_GWObjectUserCertificateRow[]>> Sc = new Dictionary<int, Dictionary<string, GateWayDataSet.MODES_GWObjectUserCertificateRow[]>>(gda.MODES_GWObjectUserCertificate.Rows.Count);

            // Only connections that are being edited get a user map; rows of other connections are
            // never touched.
            foreach (GateWayDataSet.MODES_GateWayConnectRow item in gda.MODES_GateWayConnect)
                if (UpdatedCP.Contains(item.id) && !Sc.ContainsKey(item.id))
                    Sc.Add(item.id, new Dictionary<string, GateWayDataSet.MODES_GWObjectUserCertificateRow[]>(5));

            foreach (GateWayDataSet.MODES_GWObjectUserCertificateRow item in gda.MODES_GWObjectUserCertificate.Rows)
            {
                Dictionary<string, GateWayDataSet.MODES_GWObjectUserCertificateRow[]> val = null;                
                GateWayDataSet.MODES_GWObjectUserCertificateRow[] Usert = null;
                if (Sc.TryGetValue(item.GateWayCP, out val))
                {
                    if (!val.TryGetValue(item.User, out Usert))
                        val.Add(item.User, Usert = new GateWayDataSet.MODES_GWObjectUserCertificateRow[6]);

                    // The Task value is used directly as an index into a six-slot array, one slot
                    // per task.
                    Usert[item.Task] = item;
                }                
            }
                 
            // Existing rows of the edited connections keyed as clientId_idGateURI. Entries left
            // here after the loop are deleted. A duplicate key among these rows would make
            // ToDictionary throw.
            Dictionary<string,GateWayDataSet.MODES_GateWayConnectRow> DelCP = 
                gda.MODES_GateWayConnect.Where((P)=> UpdatedCP.Contains(P.id))
                .ToDictionary((P)=>getCP_id(P.clientId, P.idGateURI));


            // Items in the delete state are skipped, so their rows stay in DelCP and are deleted
            // at the end.
            foreach (GateConnectionParam item in ODS.Where((P)=> !(P.State== DBObjectState.delete)))
            {
                // проверка удаляемого
                if (item.Gate == null) throw new Exception("Не выбран шлюз у подключения: "+ GetClietn(item));

                GateWayDataSet.MODES_GateWayConnectRow CPRow = null;

                string Key_Col = getCP_id(item.clientId, item.Gate.idURI);
                // A matching key reuses the stored row. If the client moved to another gateway
                // URI, the key differs: a new row is made and the old one is deleted later.
                if (DelCP.TryGetValue(Key_Col, out CPRow))
                {
                    DelCP.Remove(Key_Col);
                }
                else
                {
                    // The new row's id is written back into the item so its user certificate rows
                    // point at it.
                    CPRow = gda.MODES_GateWayConnect.NewMODES_GateWayConnectRow();
                    item.id = CPRow.id;
                }

                Dictionary<string, GateWayDataSet.MODES_GWObjectUserCertificateRow[]> CC = null;
                // CC is the same dictionary object held in Sc, so removing a user from CC below
                // also keeps that user's rows out of the final delete pass. New rows have no entry
                // and get null.
                if (!Sc.TryGetValue(CPRow.id, out CC)) CC = null;

                // A certificate seen for the first time is added to the table and to Certs, so
                // later lookups in this call find it.
                string certCommonKey = GetCertKey(item.CertNSI.Subject, item.CertNSI.Serial);
                if (!String.IsNullOrWhiteSpace(certCommonKey))
                {
                    if (!Certs.ContainsKey(certCommonKey))
                    {
                        GateWayDataSet.MODES_CertificatesRow CertRow = gda.MODES_Certificates.NewMODES_CertificatesRow();
                        CertRow.name = item.CertNSI.Subject;
                        CertRow.description = item.CertNSI.Description;
                        CertRow.serial = item.CertNSI.Serial;

                        gda.MODES_Certificates.AddMODES_CertificatesRow(CertRow);
                        Certs.Add(certCommonKey, CertRow.id);
                    }
                }

                // Quotes are doubled so the URL can sit inside the DataTable filter literal.
                GateWayDataSet.MODES_GateWayRow[] row4Update = (GateWayDataSet.MODES_GateWayRow[])gda.MODES_GateWay.Select(String.Format(" gateURL = '{0}' ", (item.Gate.gateURL ?? String.Empty).Replace("'", "''")));
                GateWayDataSet.MODES_GateWayRow gwRow4IdOnly = gda.MODES_GateWay.Rows.Find(item.Gate.idURI) as GateWayDataSet.MODES_GateWayRow;
                GateWayDataSet.MODES_GateWayRow Target_Gw = null;
                // The URL lookup is used only when the given gateway id is not in the table. An
                // existing URL is reused; otherwise a new gateway row is created.
                if (gwRow4IdOnly == null)
                {
                    if (row4Update.Length == 0)
                    {
                        Target_Gw = gda.MODES_GateWay.NewMODES_GateWayRow();
                        item.Gate.idURI = Target_Gw.id;
                        // An idGate of -1 makes the new gateway head its own group by using its
                        // own id.
                        if (item.Gate.idGate == -1) Target_Gw.idGate = Target_Gw.id;
                        else Target_Gw.idGate = item.Gate.idGate;

                        if (item.Gate.idArea.HasValue) Target_Gw.idArea = item.Gate.idArea.Value;
                        else Target_Gw.SetidAreaNull();

                        Target_Gw.description = item.Gate.gateName;
                        Target_Gw.gateURL = item.Gate.gateURL;
                        gda.MODES_GateWay.AddMODES_GateWayRow(Target_Gw);
                    }
                    else
                    {
                        // Reuses the first gateway row with the same URL and redirects the item to
                        // it.
                        Target_Gw = row4Update[0];
                        item.Gate.idURI = Target_Gw.id;
                    }
                }
                
                if (String.IsNullOrWhiteSpace(item.abonentAck)) CPRow.SetabonentAckNull(); else CPRow.abonentAck = item.abonentAck;

                CPRow.clientId = item.clientId;
                CPRow.abonentTo = item.abonentTo;
                CPRow.abonentFrom = item.abonentFrom;
                CPRow.idGateURI = item.Gate.idURI;
                CPRow.gatePassword = item.gatePassword;
                CPRow.gateUserName = item.gateUserName;
                // When the gateway id was found directly, Target_Gw stays null and the item's own
                // idGate is stored.
                CPRow.idGate = Target_Gw == null ? item.Gate.idGate : Target_Gw.idGate;
                
                string certNSI = GetCertKey(item.CertNSI.Subject, item.CertNSI.Serial);
                // Fails when both subject and serial of the NSI certificate are blank; otherwise
                // the key is already in Certs from the step above.
                if (certNSI == null) throw new Exception("Не задан сертификат получения НСИ");
                CPRow.CertNSI = Certs[certNSI];

                // Only rows created in this call are still detached and need adding.
                if (CPRow.RowState == DataRowState.Detached)
                    gda.MODES_GateWayConnect.AddMODES_GateWayConnectRow(CPRow);
                
                foreach (User_Task_Certificates UC in item.TCerts)
                {
                    GateWayDataSet.MODES_GWObjectUserCertificateRow[] User_Dt = null;
                    // A user with no stored rows gets six fresh detached rows; only the slots
                    // filled below are added to the table.
                    if (CC == null || !CC.TryGetValue(UC.User, out User_Dt))
                    {
                        User_Dt = new GateWayDataSet.MODES_GWObjectUserCertificateRow[6];
                        for (int j = 0; j != 6; j++) User_Dt[j] = gda.MODES_GWObjectUserCertificate.NewMODES_GWObjectUserCertificateRow();
                    }
                    else
                    {
                        // Removing the user protects all of its stored rows from deletion,
                        // including slots not mentioned in GetAllCerts, which keep their old
                        // values. Empty slots get fresh rows.
                        CC.Remove(UC.User);
                        for (int j = 0; j != 6; j++)
                            if (User_Dt[j] == null) User_Dt[j] = gda.MODES_GWObjectUserCertificate.NewMODES_GWObjectUserCertificateRow();
                    }

                    foreach (TC cc in UC.GetAllCerts())
                    {
                        string certUserKey = GetCertKey(cc.Subject, cc.Serial);
                        if (!String.IsNullOrWhiteSpace(certUserKey))
                        {
                            if (!Certs.ContainsKey(certUserKey))
                            {
                                GateWayDataSet.MODES_CertificatesRow CertRow = gda.MODES_Certificates.NewMODES_CertificatesRow();
                                CertRow.name = cc.Subject;
                                CertRow.description = cc.Description;
                                CertRow.serial = cc.Serial;

                                gda.MODES_Certificates.AddMODES_CertificatesRow(CertRow);
                                Certs.Add(certUserKey, CertRow.id);
                            }
                        }

                        // Each certificate fills the slot of its own task. A blank key stores a
                        // null certificate rather than removing the row.
                        User_Dt[(int)cc.Task].GateWayCP = item.id;
                        if (String.IsNullOrWhiteSpace(certUserKey)) User_Dt[(int)cc.Task].SetCertificateNull(); else User_Dt[(int)cc.Task].Certificate = Certs[certUserKey];
                        User_Dt[(int)cc.Task].User = UC.User;
                        User_Dt[(int)cc.Task].Task = (int)cc.Task;
                        if (User_Dt[(int)cc.Task].RowState == DataRowState.Detached)
                            gda.MODES_GWObjectUserCertificate.AddMODES_GWObjectUserCertificateRow(User_Dt[(int)cc.Task]);
                    }
                }
            }

            // Whatever is still in Sc belongs to users that were not resent for an edited
            // connection, so all their rows are deleted.
            foreach (KeyValuePair<int, Dictionary<string, GateWayDataSet.MODES_GWObjectUserCertificateRow[]>> item in Sc)
            {
                foreach (KeyValuePair<string, GateWayDataSet.MODES_GWObjectUserCertificateRow[]> item2 in item.Value)
                {
                    foreach (GateWayDataSet.MODES_GWObjectUserCertificateRow item3 in item2.Value)
                        if (item3 != null) item3.Delete();
                }
            }

            String DeletedCP = String.Empty;
            // Deletes connection rows that were sent as deleted or replaced under a new key.
            foreach (KeyValuePair<string, GateWayDataSet.MODES_GateWayConnectRow> item in DelCP)
            {
                if (String.IsNullOrEmpty(DeletedCP)) DeletedCP += item.Value.id; else DeletedCP += "," + item.Value.id;
                item.Value.Delete();
            }

            // All table changes go to the manager in a single save.
            return mngrGW.SaveGateWayData(gda);
        }

        /// <summary>
        /// Replaces the per-user certificates of existing connections, identified by
        /// GateUserUpdater.Id. Users not listed for a connection lose their rows. Throws if an id
        /// is not a stored connection.
        /// </summary>
        public ResultOperation UpdateUserRight(GateUserUpdater[] Urgt, string Login)
        {
            GateWayDataSet gda = mngrGW.GetGateWayData(Login, null, true);

            gda.MODES_GateWayConnect.PrimaryKey = new DataColumn[] { gda.MODES_GateWayConnect.idColumn };

            List<int> PCId = (from item in Urgt select item.Id).ToList();

            // Сертификаты по ключу {Subject^serial или Subject}
            Dictionary<string, int> Certs = new Dictionary<string, int>(gda.MODES_Certificates.Rows.Count + 10);
            foreach (GateWayDataSet.MODES_CertificatesRow item in gda.MODES_Certificates.Rows)
            {
                string key = GetCertKey(item.name, item.serial);
                if (key != null)
                    if (!Certs.ContainsKey(key)) Certs.Add(key, item.id);
            }

            Dictionary<int, Dictionary<string, GateWayDataSet.MODES_GWObjectUserCertificateRow[]>> Sc = new Dictionary<int, Dictionary<string, GateWayDataSet.MODES_GWObjectUserCertificateRow[]>>(gda.MODES_GWObjectUserCertificate.Rows.Count);

            foreach (GateWayDataSet.MODES_GateWayConnectRow item in gda.MODES_GateWayConnect)
                if (PCId.Contains(item.id) && !Sc.ContainsKey(item.id))
                    Sc.Add(item.id, new Dictionary<string, GateWayDataSet.MODES_GWObjectUserCertificateRow[]>(5));

            foreach (GateWayDataSet.MODES_GWObjectUserCertificateRow item in gda.MODES_GWObjectUserCertificate.Rows)
            {
                Dictionary<string, GateWayDataSet.MODES_GWObjectUserCertificateRow[]> val = null;
                GateWayDataSet.MODES_GWObjectUserCertificateRow[] Usert = null;
                if (Sc.TryGetValue(item.GateWayCP, out val))
                {
                    if (!val.TryGetValue(item.User, out Usert))
                        val.Add(item.User, Usert = new GateWayDataSet.MODES_GWObjectUserCertificateRow[6]);

                    Usert[item.Task] = item;
                }
            }

            foreach (GateUserUpdater UU in Urgt)
            {
                Dictionary<string, GateWayDataSet.MODES_GWObjectUserCertificateRow[]> val = null;
                // Checked per updater, so an unknown id aborts before anything is saved.
                if (!Sc.TryGetValue(UU.Id, out val)) throw new Exception("На найдено изменяемое подключение");

                foreach (User_Task_Certificates item in UU.UsersSertificate)
                {
                    GateWayDataSet.MODES_GWObjectUserCertificateRow[] User_Dt = null;
                    // Unlike UpdateGateWayConnect, the user is always removed from the map, so
                    // listed users keep their stored rows and unlisted ones are deleted below.
                    if (!val.TryGetValue(item.User, out User_Dt)) User_Dt = new GateWayDataSet.MODES_GWObjectUserCertificateRow[6];

                    for (int j = 0; j != 6; j++)
                        if (User_Dt[j] == null) User_Dt[j] = gda.MODES_GWObjectUserCertificate.NewMODES_GWObjectUserCertificateRow();

                    val.Remove(item.User);
                    foreach (TC cc in item.GetAllCerts())
                    {
                        string certUserKey = GetCertKey(cc.Subject, cc.Serial);
                        if (!String.IsNullOrWhiteSpace(certUserKey))
                        {
                            if (!Certs.ContainsKey(certUserKey))
                            {
                                GateWayDataSet.MODES_CertificatesRow CertRow = gda.MODES_Certificates.NewMODES_CertificatesRow();
                                CertRow.name = cc.Subject;
                                CertRow.description = cc.Description;
                                CertRow.serial = cc.Serial;

                                gda.MODES_Certificates.AddMODES_CertificatesRow(CertRow);
                                Certs.Add(certUserKey, CertRow.id);
                            }
                        }

                        User_Dt[(int)cc.Task].GateWayCP = UU.Id;
                        if (String.IsNullOrWhiteSpace(certUserKey)) { User_Dt[(int)cc.Task].SetCertificateNull(); }
                        else User_Dt[(int)cc.Task].Certificate = Certs[certUserKey];
                        User_Dt[(int)cc.Task].User = item.User;
                        User_Dt[(int)cc.Task].Task = (int)cc.Task;
                        if (User_Dt[(int)cc.Task].RowState == DataRowState.Detached)
                            gda.MODES_GWObjectUserCertificate.AddMODES_GWObjectUserCertificateRow(User_Dt[(int)cc.Task]);
                    }
                }
            }

            // Deletes rows of users that were not listed for each edited connection.
            foreach (KeyValuePair<int, Dictionary<string, GateWayDataSet.MODES_GWObjectUserCertificateRow[]>> item in Sc)
            {
                foreach (KeyValuePair<string, GateWayDataSet.MODES_GWObjectUserCertificateRow[]> item2 in item.Value)
                {
                    foreach (GateWayDataSet.MODES_GWObjectUserCertificateRow item3 in item2.Value)
                        if (item3 != null) item3.Delete();
                }
            }

            return mngrGW.SaveGateWayData(gda);
        }

        /// <summary>
        /// Groups gateway rows by idGate. The first row read for a group becomes a top-level entry,
        /// and later rows with the same idGate go into its SubUri. For example, rows (id 1, group
        /// 1), (id 2, group 1), (id 3, group 3) give two entries, the first with id 2 in SubUri.
        /// </summary>
        public GateWay[] GetAllGates()
        {
            GateWayDataSet gda = mngrGW.GetGates();

            List<GateWay> res = new List<GateWay>(gda.MODES_GateWay.Rows.Count);

            foreach (GateWayDataSet.MODES_GateWayRow item in gda.MODES_GateWay.Rows)
            {
                GateWay item2 = new GateWay(item.gateURL,
                    item.IsidAreaNull() ? (int?)null : item.idArea, item.description, item.id, item.idGate, item.IsMailAbonentsNull() ? String.Empty : item.MailAbonents, item.IsgateReverseURLNull() ? String.Empty : item.gateReverseURL);

                // Linear search over the groups found so far.
                foreach (GateWay item3 in res)
                    if (item3.idGate == item2.idGate)
                    {
                        item3.SubUri.Add(item2); item2 = null; break;
                    }

                if (item2 != null) res.Add(item2);
            }

            return res.ToArray();
        }

        /// <summary>
        /// Applies New, modify and delete states of the gateways and their SubUri entries to the
        /// gateway table, then saves through SetGates.
        /// </summary>
        public ResultOperation SetAllGates(GateWay[] Gates)
        {
            GateWayDataSet gda = mngrGW.GetGates();

            gda.MODES_GateWay.PrimaryKey = new DataColumn[] { gda.MODES_GateWay.idColumn };

            // Flattens top-level gateways and their SubUri children into one sequence; Union also
            // drops duplicates by the type's equality.
            foreach (GateWay item in Gates.Union(Gates.SelectMany((gate)=>gate.SubUri)))
            {
                if (item.State == DBObjectState.New)
                {
                    // A new gateway whose URL already exists is ignored rather than added twice.
                    GateWayDataSet.MODES_GateWayRow[] gw = (GateWayDataSet.MODES_GateWayRow[])gda.MODES_GateWay.Select(String.Format(" gateURL = '{0}'", (item.gateURL ?? String.Empty).Replace("'", "''")));
                    if (gw.Length == 0)
                    {
                        GateWayDataSet.MODES_GateWayRow row = gda.MODES_GateWay.NewMODES_GateWayRow();
                        // idArea is written only while the row has none, so an area once set is
                        // never overwritten here.
                        if (row.IsidAreaNull())
                        {
                            if (item.idArea.HasValue) row.idArea = item.idArea.Value; else row.SetidAreaNull();
                        }
                        row.description = item.gateName;
                        row.gateURL = item.gateURL;
                        row.gateReverseURL = item.GateReverseURL;
                        row.MailAbonents = item.MailAbonents;
                        row.idGate = item.idGate;
                        gda.MODES_GateWay.AddMODES_GateWayRow(row);

                        // A group id of -1 is replaced by the row's own id after it is added,
                        // making it the head of its own group.
                        if (item.idGate == -1) row.idGate = row.id;
                    }
                }
                else
                {
                    // Gateways whose id is no longer in the table are silently skipped.
                    GateWayDataSet.MODES_GateWayRow row = gda.MODES_GateWay.Rows.Find(item.idURI) as GateWayDataSet.MODES_GateWayRow;
                    if (row != null)
                    {
                        if (item.State == DBObjectState.modify)
                        {
                            if (row.IsidAreaNull())
                            {
                                if (item.idArea.HasValue) row.idArea = item.idArea.Value; else row.SetidAreaNull();
                            }
                            row.description = item.gateName;
                            row.gateURL = item.gateURL;
                            row.gateReverseURL = item.GateReverseURL;
                            row.MailAbonents = item.MailAbonents;
                        }
                        else if (item.State == DBObjectState.delete) row.Delete();
                    }
                }
            }

            return mngrGW.SetGates(gda);
        }

        /// <summary>
        /// Upserts certificates by their subject^serial key: unknown keys add a row, known keys
        /// overwrite name, description and serial. Items with blank subject and serial are skipped.
        /// </summary>
        public ResultOperation SetCertificate(TC[] Certs)
        {
            GateWayDataSet gda = mngrGW.GetCertificates();
            Dictionary<string, GateWayDataSet.MODES_CertificatesRow> Cc = new Dictionary<string, GateWayDataSet.MODES_CertificatesRow>(gda.MODES_Certificates.Rows.Count + 10);
            foreach (GateWayDataSet.MODES_CertificatesRow item in gda.MODES_Certificates.Rows)
            {
                // Stored duplicates keep the first row under each key.
                string key = GetCertKey(item.name, item.serial);
                if (key != null)
                    if (!Cc.ContainsKey(key)) Cc.Add(key, item);
            }

            foreach (TC item in Certs)
            {
                string key = GetCertKey(item.Subject, item.Serial);
                if (!String.IsNullOrWhiteSpace(key))
                {
                    GateWayDataSet.MODES_CertificatesRow curr = null;
                    if (!Cc.TryGetValue(key, out curr))
                    {
                        GateWayDataSet.MODES_CertificatesRow newCert = gda.MODES_Certificates.NewMODES_CertificatesRow();
                        newCert.name = item.Subject; newCert.description = item.Description; newCert.serial = item.Serial;
                        gda.MODES_Certificates.AddMODES_CertificatesRow(newCert); Cc.Add(key, newCert);
                    }
                    else
                    {
                        curr.name = item.Subject; curr.description = item.Description; curr.serial = item.Serial;
                    }
                }
            }

            return mngrGW.SaveCertificates(gda);
        }

        /// <summary>
        /// Returns the given certificates plus every stored certificate not among them. A matched
        /// stored certificate passes its description into the given object when it has one.
        /// </summary>
        public SertificatePM[] FillCertificateMeta(SertificatePM[] List)
        {
            GateWayDataSet gda = mngrGW.GetCertificates();

            List<SertificatePM> Certs = new List<SertificatePM>(List);
            // Entries with both subject and serial blank are left out; two given entries with the
            // same key make ToDictionary throw.
            Dictionary<string, SertificatePM> Cc = List.Where((cert) => !(String.IsNullOrWhiteSpace(cert.Subject) & String.IsNullOrWhiteSpace(cert.Serial))).ToDictionary((cert) => GetCertKey(cert.Subject, cert.Serial));

            foreach (GateWayDataSet.MODES_CertificatesRow item in gda.MODES_Certificates.Rows)
            {
                string key = GetCertKey(item.name, item.serial);
                if (key != null)
                {
                    SertificatePM cp = null;
                    // For example, given one certificate with key "A^1" and stored rows "A^1" and
                    // "B^2", the result holds the given one, with the stored description if
                    // present, plus a new entry built from "B^2".
                    if (!Cc.TryGetValue(key, out cp)) Certs.Add(new SertificatePM(item)); else if (!item.IsdescriptionNull()) cp.description = item.description;
                }
            }

            return Certs.ToArray();
        }

        /// <summary>
        /// Passes straight through to the manager.
        /// </summary>
        public String[] GetAllClientId(string User)
        {
            return mngrGW.GetAllClientId(User);
        }


        /// <summary>
        /// Needs the table's primary key to be set for Rows.Find. An unknown id returns TC.Empty
        /// for the task instead of null, and a null description becomes an empty string.
        /// </summary>
        private TC GetCertById(GateWayDataSet.MODES_CertificatesDataTable dt, int id, GateTasks Task)
        {
            GateWayDataSet.MODES_CertificatesRow res = dt.Rows.Find(id) as GateWayDataSet.MODES_CertificatesRow;
            if (res == null) return TC.Empty(Task);
            else return new TC(res.name, res.serial, res.IsdescriptionNull() ? String.Empty : res.description) { Task = Task };
        }

        
        /// <summary>
        /// Returns null only when both parts are blank; otherwise joins them with '^', so ("CN=A",
        /// null) gives "CN=A^". Stored certificates and incoming ones are compared by this key.
        /// </summary>
        private string GetCertKey(string subject, string Serial)
        {
            if (String.IsNullOrWhiteSpace(subject) & String.IsNullOrWhiteSpace(Serial)) return null;
            else return String.Format("{0}^{1}", subject, Serial);
        }

        /// <summary>
        /// Builds the connection key from client and gateway URI id, so ("abc", 5) gives "abc_5".
        /// </summary>
        private string getCP_id(string client, int Gate)
        {
            return String.Format("{0}_{1}",client, Gate);
        }

        /// <summary>
        /// Picks a readable name for error messages: the single sub-station's description when
        /// exactly one exists and has text, otherwise the clientId.
        /// </summary>
        internal static string GetClietn(GateConnectionParam CP)
        {
            if (CP.IsInfr && CP.SubInfr.Count == 1 && !String.IsNullOrWhiteSpace(CP.SubInfr[0].description)) return CP.SubInfr[0].description;
            else return CP.clientId;
        }
        
        /// <summary>
        /// One version of a sub-object row, plus the child rows linked to it in GetGateWayConnect.
        /// </summary>
        private class SubObjDsc
        {
            public GateWayDataSet.SubObjectListRow item;
                                    
            /// <summary>
            /// True when the node has no area or is infrangible, or when any child of its index-0
            /// version satisfies this test recursively. It searches the whole subtree for such a
            /// node.
            /// </summary>
            public static bool IsOORE(GateWayDataSet.SubObjectListRow val, Dictionary<int, List<SubObjDsc>> Src)
            {
                if (val.IsidAreaNull() || val.IsInfrangible) return true;
                else
                {
                    foreach (GateWayDataSet.SubObjectListRow item in Src[val.inner][0].Childs)
                        if (IsOORE(item, Src)) return true;

                    return false;
                }
            }

            /// <summary>
            /// Walks the subtree below Self for one gateway area and gateway group. It fills SubSt
            /// with alive infrangible nodes (one per inner id) and maps SyntId to inner for alive
            /// nodes. SyntIds of usable but dead nodes go into FutureLink.
            /// </summary>
            public static void BuildSub(List<SubStations> SubSt, Dictionary<string, int> SubId, List<string> FutureLink, int idArea, int idGate, GateWayDataSet.SubObjectListRow Self, Dictionary<int, List<SubObjDsc>> Tre)
            {
                // A node in another area is neither recorded nor descended into, so its whole
                // branch is cut off.
                if (Self.IsidAreaNull() || Self.idArea == idArea)
                {
                    // A node with no gate, or with this gateway group, belongs to this connection.
                    if (Self.IsgateNull() || Self.gate == idGate)
                    {
                        if (Self.IsAlive)
                        {
                            if (Self.IsInfrangible)
                            {
                                bool isSub = true;
                                foreach (SubStations item in SubSt)
                                    if (item.inner == Self.inner) { isSub = false; break; }

                                if (isSub) SubSt.Add(new SubStations() { description = (Self.IsdescriptionNull() ? Self.name : Self.description), name = Self.name, inner = Self.inner });
                            }

                            // The first inner id seen for a SyntId is kept.
                            if (!SubId.ContainsKey(Self.SyntId))
                                SubId.Add(Self.SyntId, Self.inner);
                        }
                        else if (Self.IsUseAble)
                        {
                            if (!FutureLink.Contains(Self.SyntId))
                                FutureLink.Add(Self.SyntId);
                        }

                        // Descends into the children of every version of this node, not only index
                        // 0.
                        foreach (SubObjDsc item in Tre[Self.inner])
                        {
                            foreach (GateWayDataSet.SubObjectListRow item2 in item.Childs)
                                BuildSub(SubSt, SubId, FutureLink, idArea, idGate, item2, Tre);
                        }
                    }
                    else
                    {
                        // A node bound to another gateway group removes the SyntIds of its alive
                        // ancestors, going up through index-0 versions until a dead or missing
                        // parent. Ancestors already recorded are taken back out.
                        GateWayDataSet.SubObjectListRow currNode = Self;
                        while (!currNode.IshigherNull())
                        {
                            List<SubObjDsc> val = null;
                            if (Tre.TryGetValue(currNode.higher, out val) && val[0].item.IsAlive)
                            {
                                if (SubId.ContainsKey(val[0].item.SyntId)) SubId.Remove(val[0].item.SyntId);                                
                                currNode = val[0].item;
                            }
                            else break;
                        }
                    }
                }
            }


            /// <summary>
            /// Child rows added by the linking pass; IsOORE and BuildSub read them to walk down the
            /// tree.
            /// </summary>
            public List<GateWayDataSet.SubObjectListRow> Childs = new List<GateWayDataSet.SubObjectListRow>(3);

        }
    }
}
