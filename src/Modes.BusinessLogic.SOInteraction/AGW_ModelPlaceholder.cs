// Заместитель AGW_Model (Share/Modes/BusinessLogic/SOInteraction/AGW_Model.cs) до выпуска НСИ и конфигурации шлюзов:
// чтение подключений, шлюзов и участников - как в AGW_Model; сертификат берётся с его данными (TC.Data) для подписи.
// Запись конфигурации (UpdateGateWayConnect, SetAllGates) приходит с AGW_Model.
using System;
using Modes.Common;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Modes.DataAccess;
using Modes.DataAccess.DataSets;

namespace Modes.BusinessLogic.SOInteraction
{
    public class AGW_Model
    {
        private GateWayManager mngrGW;

        public AGW_Model(GateWayManager mngrGW)
        {
            this.mngrGW = mngrGW;
        }

        public GateConnection[] GetGateWayConnect(string UserLogin, string[] clientIds, bool FullDate, out DateTime? dtFrom, out DateTime? dtTo, DateTime? DtTarget = null)
        {
            dtFrom = null;
            dtTo = null;
            try
            {
                GateWayDataSet gda = mngrGW.GetGateWayData(UserLogin, clientIds, FullDate);

                Dictionary<string, GateConnection> Aout = new Dictionary<string, GateConnection>(10);

                Dictionary<int, GateConnectionParam> CP = new Dictionary<int, GateConnectionParam>(gda.MODES_GateWayConnect.Rows.Count+5);

                // Собираем сертификаты пользователей
                // Sc = Dictionary<idGateCP,Dictionary<идКокаго, Сертификат>>
                Dictionary<int, Dictionary<string, User_Task_Certificates>> Sc = new Dictionary<int, Dictionary<string, User_Task_Certificates>>(10);

                Dictionary<int, List<Abonent>> Md = new Dictionary<int, List<Abonent>>(5);
                for (int j = 0; j != gda.MODES_MaketAbonents.Rows.Count; j++)
                {
                    GateWayDataSet.MODES_MaketAbonentsRow Row = gda.MODES_MaketAbonents.Rows[j] as GateWayDataSet.MODES_MaketAbonentsRow;
                    List<Abonent> item = null;
                    if (!Md.TryGetValue(Row.idGate, out item)) Md.Add(Row.idGate, item = new List<Abonent>(3));
                    item.Add(new Abonent(Row.date, Row.name));
                }

                AutoUpdateGW Auv = mngrGW.AutoUpdateGS(null, false);

                gda.MODES_Certificates.PrimaryKey = new DataColumn[] { gda.MODES_Certificates.idColumn };
                if (!Auv.UseProxy)
                {
                    Auv.proxyAddress = Auv.proxyUserName = Auv.proxyPassword = null;
                    Auv.proxyUseNTLM = false;
                }

                Dictionary<int, GateWay> gts = new Dictionary<int, GateWay>(gda.MODES_GateWay.Rows.Count + 3);
                foreach (GateWayDataSet.MODES_GateWayRow item in gda.MODES_GateWay.Rows)
                {
                    gts.Add(item.id, new GateWay(item.gateURL, item.IsidAreaNull() ? (int?)null : item.idArea, item.description, item.id, item.idGate, item.IsMailAbonentsNull() ? String.Empty : item.MailAbonents, item.IsgateReverseURLNull() ? String.Empty : item.gateReverseURL));
                }

                foreach (GateWayDataSet.MODES_GateWayConnectRow GateInfo in gda.MODES_GateWayConnect.Rows)
                {
                    GateConnection GL = null;
                    if (!Aout.TryGetValue(GateInfo.clientId, out GL)) Aout.Add(GateInfo.clientId, GL = new GateConnection(GateInfo.clientId));
                    GateConnectionParam item = null;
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
                
                foreach (GateWayDataSet.MODES_GWObjectUserСertificateRow CCU in gda.MODES_GWObjectUserСertificate.Rows)
                    if (!CCU.IsCertificateNull() && CP.ContainsKey(CCU.GateWayCP))
                        CP[CCU.GateWayCP].SetCertificateByUser(CCU.User, GetCertById(gda.MODES_Certificates, CCU.Certificate, (GateTasks)CCU.Task));


                #region Обработка подсистем запроса (для задачи проверки подключений)
                if (DtTarget == null) DtTarget = TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(DateTime.UtcNow).Date);
                // Исходный список запрашиваемых подключений для последующей обработки параметров операций
                Dictionary<string, GateWayDataSet.SubObjectListRow> Ct = new Dictionary<string, GateWayDataSet.SubObjectListRow>(5);
                foreach (GateWayDataSet.MODES_GateWayConnectRow row in gda.MODES_GateWayConnect)
                {
                    GateWayDataSet.MODES_GateWayConnectRow CPRow = row as GateWayDataSet.MODES_GateWayConnectRow;
                    if (!Ct.ContainsKey(CPRow.clientId)) Ct.Add(CPRow.clientId, null);
                }
                mngrGW.GetPermanentGange(DtTarget.Value, UserLogin, ref dtFrom, ref dtTo);

                GateWayDataSet.SubObjectListDataTable DtSOList = mngrGW.GetSubObjects(DtTarget.Value).SubObjectList;

                Dictionary<int, List<SubObjDsc>> tre = new Dictionary<int, List<SubObjDsc>>(DtSOList.Count);
                bool CountCP = true;
                foreach (GateWayDataSet.SubObjectListRow SO in DtSOList)
                {
                    if (!SO.IsgateNull()) CountCP = false;
                    List<SubObjDsc> RowList = null;
                    if (!tre.TryGetValue(SO.inner, out RowList)) tre.Add(SO.inner, RowList = new List<SubObjDsc>());

                    if (!SO.IsAlive | RowList.Count == 0)
                        RowList.Add(new SubObjDsc() { item = SO });
                    else
                        RowList.Insert(0, new SubObjDsc() { item = SO });

                    GateWayDataSet.SubObjectListRow val = null;
                    if (Ct.TryGetValue(SO.name, out val) && (val == null || !val.IsAlive))
                        Ct[SO.name] = SO;
                }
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
                    Ct.TryGetValue(SrcGC.clientId, out RootVal);

                    foreach (GateConnectionParam dCP in SrcGC.Gates)
                    {
                        if (RootVal == null || dCP.Gate.idArea == null)
                        {
                            dCP.IsUseable = null;
                            dCP.CanGroupOperate = true;
                        }
                        else if (!RootVal.IsUseAble)
                        {
                            dCP.CanGroupOperate = dCP.IsUseable = false;
                        }
                        else if (!RootVal.IsAlive || !SubObjDsc.IsOORE(RootVal, tre))
                        {
                            dCP.CanGroupOperate = dCP.IsUseable = false;
                        }
                        else
                        {
                            if (RootVal.IsInfrangible) dCP.AutoChoseGate = RootVal.IsgateNull() ? (int?)null : RootVal.gate;
                            else dCP.AutoChoseGate = null;
                            if (RootVal.IsInfrangible && !RootVal.IsgateNull() && RootVal.gate != dCP.Gate.idGate)
                                dCP.CanGroupOperate = dCP.IsUseable = false;
                            else
                            {
                                dCP.SubInfr.Clear();
                                dCP.SubObjectSyntId.Clear(); dCP.FutureLink.Clear();

                                SubObjDsc.BuildSub(dCP.SubInfr, dCP.SubObjectSyntId, dCP.FutureLink, dCP.Gate.idArea.Value, dCP.Gate.idGate, RootVal, tre);

                                // Обработка комплексных подключений и массовой обработки
                                if (!CountCP)
                                {
                                    List<SubObjDsc> curr = tre[RootVal.inner];

                                    dCP.CanGroupOperate = dCP.IsUseable = true;
                                    dCP.ParentClientId = null;
                                    do
                                    {
                                        GateConnection PC = null;
                                        if (curr[0].item.IsAlive & !(RootVal.inner == curr[0].item.inner) & Aout.TryGetValue(curr[0].item.name, out PC))
                                        {
                                            if (dCP.ParentClientId == null) dCP.ParentClientId = curr[0].item.name;
                                            else dCP.ParentClientId += ";" + curr[0].item.name;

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
                Logger.LogWrite(ELevel.Error, ETaskType.DBOperation, "Ошибка обработки запроса  GetGateWayConnect: " + ex.Message);
                return null;
            }
        }

        public ResultOperation UpdateGateWayConnect(GateConnectionParam[] ODS, string Login)
        {
            throw new NotSupportedException("Запись подключений шлюзов - в AGW_Model");
        }

        public GateWay[] GetAllGates()
        {
            GateWayDataSet gda = mngrGW.GetGates();

            List<GateWay> res = new List<GateWay>(gda.MODES_GateWay.Rows.Count);

            foreach (GateWayDataSet.MODES_GateWayRow item in gda.MODES_GateWay.Rows)
            {
                GateWay item2 = new GateWay(item.gateURL,
                    item.IsidAreaNull() ? (int?)null : item.idArea, item.description, item.id, item.idGate, item.IsMailAbonentsNull() ? String.Empty : item.MailAbonents, item.IsgateReverseURLNull() ? String.Empty : item.gateReverseURL);

                foreach (GateWay item3 in res)
                    if (item3.idGate == item2.idGate)
                    {
                        item3.SubUri.Add(item2); item2 = null; break;
                    }

                if (item2 != null) res.Add(item2);
            }

            return res.ToArray();
        }

        public ResultOperation SetAllGates(GateWay[] Gates)
        {
            throw new NotSupportedException("Запись шлюзов - в AGW_Model");
        }

        public String[] GetAllClientId(string User)
        {
            return mngrGW.GetAllClientId(User);
        }


        private TC GetCertById(GateWayDataSet.MODES_CertificatesDataTable dt, int id, GateTasks Task)
        {
            GateWayDataSet.MODES_CertificatesRow res = dt.Rows.Find(id) as GateWayDataSet.MODES_CertificatesRow;
            if (res == null) return TC.Empty(Task);
            else return new TC(res.name, res.serial, res.IsdescriptionNull() ? String.Empty : res.description) { Task = Task, Data = res.data };
        }

        private class SubObjDsc
        {
            public GateWayDataSet.SubObjectListRow item;
                                    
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

            public static void BuildSub(List<SubStations> SubSt, Dictionary<string, int> SubId, List<string> FutureLink, int idArea, int idGate, GateWayDataSet.SubObjectListRow Self, Dictionary<int, List<SubObjDsc>> Tre)
            {
                if (Self.IsidAreaNull() || Self.idArea == idArea)
                {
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

                            if (!SubId.ContainsKey(Self.SyntId))
                                SubId.Add(Self.SyntId, Self.inner);
                        }
                        else if (Self.IsUseAble)
                        {
                            if (!FutureLink.Contains(Self.SyntId))
                                FutureLink.Add(Self.SyntId);
                        }

                        foreach (SubObjDsc item in Tre[Self.inner])
                        {
                            foreach (GateWayDataSet.SubObjectListRow item2 in item.Childs)
                                BuildSub(SubSt, SubId, FutureLink, idArea, idGate, item2, Tre);
                        }
                    }
                    else
                    {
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


            public List<GateWayDataSet.SubObjectListRow> Childs = new List<GateWayDataSet.SubObjectListRow>(3);

        }
    }
}
