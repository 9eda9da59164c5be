/*
 * Holds helper types nested in AGW_NSITask and the AGW_NewsTask that pulls news from gateways. The
 * helpers wrap object and gate-membership data rows, build string keys for them and apply pending
 * changes in Clear. Others hold per-gateway metadata versions, or probe an assembly's bytes for a
 * type through an AppDomain-crossing proxy. AGW_NewsTask.ExecuteOperation resets the shared
 * _versions and _news collections, builds the _gates lookup, then runs either Vers, which asks
 * each permitted gateway for its news version, or Data. Data calls Vers first, downloads news for
 * gateways whose stored version is older, and saves them under LockerManager. Vers must fill
 * _versions before Data reads it, and _cyrPr/_prAdd carry progress between the two.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Web.Services;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using Modes.DataAccess;
using Modes.NetAccess;
using Modes.DataAccess.DataSets;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;

using Modes.Common;
using System.Diagnostics;

using System.Reflection;
using System.Security.AccessControl;

namespace Modes.BusinessLogic.SOInteraction
{
    public static partial class AGW_ConnectionPoolManager
    {

        public partial class AGW_NSITask
        {
            public partial class Objects_
            {
                public bool isStation
                {
                    get => _isStation;
                    set => _isStation = value;
                }

                /// <summary>
                /// Only the constructor assigns this, through GetModesKey, so the value is
                /// "type,name" as read from the row when the wrapper was built.
                /// </summary>
                public string ModesKey
                {
                    get => _modesKey;
                    private set => _modesKey = value;
                }

                public string ModesHigherKey
                {
                    get => _modesHigherKey;
                    set => _modesHigherKey = value;
                }

                /// <summary>
                /// Null when the row's idArea column is DB null; otherwise a copy of the row value
                /// taken in the constructor.
                /// </summary>
                public int? idArea
                {
                    get => _idArea;
                    set => _idArea = value;
                }

                /// <summary>
                /// The setter writes both the cached _inner and the row's inner column in one
                /// chained assignment, so the two stay equal; assigning the current value leaves
                /// the row untouched.
                /// </summary>
                public int inner
                {
                    get { return _inner; }
                    set
                    {
                        if (_inner != value)
                            _inner = ((EquipmentsDataSet.MODES_ObjectsRow)Dr).inner = value;
                    }
                }

                /// <summary>
                /// Reads the name and idObjectType columns through the untyped indexer, so it works
                /// on whatever row Dr holds.
                /// </summary>
                public override string ErrorDescription()
                {
                    return string.Format("Объект {0} типа {1}", Dr["name"], Dr["idObjectType"]);
                }

                /// <summary>
                /// When osr is given its idObjectType, name and dtLive1 ticks are used and the
                /// other arguments are ignored; when osr is null the arguments are used and dtLive1
                /// must be supplied, since .Value on a null DateTime? throws. Example: type 3, name
                /// "A", ticks 100 gives "O_3_A_100".
                /// </summary>
                public static string FullKey(EquipmentsDataSet.MODES_ObjectsRow osr, int idObjType = -1, string Name = null, DateTime? dtLive1 = null)
                {
                    return osr == null ? string.Format("O_{0}_{1}_{2}", idObjType, Name, dtLive1.Value.Ticks)
                        : string.Format("O_{0}_{1}_{2}", osr.idObjectType, osr.name, osr.dtLive1.Ticks);
                }

                /// <summary>
                /// Same pattern as FullKey without the date, so every lifetime version of one type
                /// and name maps to one key, e.g. type 3, name "A" gives "O_3_A".
                /// </summary>
                public static string GetKey(EquipmentsDataSet.MODES_ObjectsRow osr, int idObjType = -1, string Name = null)
                {
                    return osr == null ? string.Format("O_{0}_{1}", idObjType, Name)
                        : string.Format("O_{0}_{1}", osr.idObjectType, osr.name);
                }

                /// <summary>
                /// The type comes first and is comma-separated, unlike the underscore keys above:
                /// name "A", Type 3 gives "3,A".
                /// </summary>
                public static string GetModesKey(string name, int Type)
                {
                    return string.Format("{0},{1}", Type, name);
                }

                /// <summary>
                /// Dr is cast with as; if Dr holds some other row type the cast yields null and
                /// GetKey falls back to its defaults, giving "O_-1_".
                /// </summary>
                public override string CommonKey
                {
                    get { return GetKey(Dr as EquipmentsDataSet.MODES_ObjectsRow); }
                }

                /// <summary>
                /// Stays -1 only until the constructor copies the row's inner value.
                /// </summary>
                private int _inner = -1;

                public Objects_(EquipmentsDataSet.MODES_ObjectsRow osr, TOState state)
                {
                    Dr = osr;
                    // The typed idArea getter throws on a DB null value, so the null check must
                    // come first.
                    if (osr.IsidAreaNull()) idArea = null; else idArea = osr.idArea;
                    this.state = state;
                    _inner = osr.inner;
                    ModesKey = GetModesKey(osr.name, osr.idObjectType);
                    // One ConstV wrapper per related constant-value row; Clear walks this list.
                    CV = osr.GetMODES_ConstValRows().Select(cvr => new ConstV(cvr)).ToList();
                }

                /// <summary>
                /// If the object started before dtTarget and is still alive at it (dtLive2 null or
                /// later), it is closed by setting dtLive2 to dtTarget and false is returned.
                /// Otherwise each ConstV is cleared and the base result returned. Example: dtLive1
                /// Jan 1, dtLive2 null, dtTarget Mar 1 sets dtLive2 to Mar 1.
                /// </summary>
                internal override bool Clear(DateTime dtTarget)
                {
                    // The DBNull test must precede the cast, because casting DBNull to DateTime
                    // throws InvalidCastException.
                    if (dtLive1 < dtTarget && (Dr["dtLive2"] is DBNull || (DateTime)Dr["dtLive2"] > dtTarget))
                    {
                        Dr["dtLive2"] = dtTarget;
                        return false;
                    }
                    else
                    {
                        foreach (ConstV cv in CV) cv.Clear(dtTarget);
                        return base.Clear(dtTarget);
                    }
                }
            }

            /// <summary>
            /// Wraps a gate-infrastructure membership row and holds a pending gate change and
            /// deletion flag that Clear applies.
            /// </summary>
            private class StationOnGates_ : Recycled
            {
                /// <summary>
                /// Write-only. The first value is always stored; later values replace it only while
                /// the stored value differs from the row's gate. Example: row gate 2; set 5 stores
                /// 5, set 7 then stores 7; but if 2 was stored first, a later 7 is ignored.
                /// </summary>
                public int NewGate
                {
                    set
                    {
                        if (newGate == -1) newGate = value;
                        else if (newGate != ((GateWayDataSet.MODES_GateInfrMemberRow)Dr).gate) newGate = value;
                    }
                }

                public override string CommonKey
                {
                    get { return GetKey(Dr as GateWayDataSet.MODES_GateInfrMemberRow); }
                }

                /// <summary>
                /// Key is "G_" plus the row's name, or plus stationName when no row is given, so a
                /// lookup key can be built before a row exists.
                /// </summary>
                public static string GetKey(GateWayDataSet.MODES_GateInfrMemberRow gim, string stationName = null)
                {
                    return gim == null ? string.Format("G_{0}", stationName) : string.Format("G_{0}", gim.name);
                }

                /// <summary>
                /// Clear changes nothing unless this is true.
                /// </summary>
                public bool Premission = false;
                public bool Delete = false;
                /// <summary>
                /// -1 means no new gate has been requested.
                /// </summary>
                private int newGate = -1;

                public StationOnGates_(GateWayDataSet.MODES_GateInfrMemberRow gim, TOState state)
                {
                    Delete = false;
                    Dr = gim;
                    this.state = state;
                }

                /// <summary>
                /// With Premission and Delete the base Clear runs and its result is dropped; with
                /// Premission alone a requested gate differing from the row's is written to the
                /// row. It returns true in every branch.
                /// </summary>
                internal override bool Clear(DateTime dtTarget)
                {
                    if (Premission)
                    {
                        if (Delete) base.Clear(dtTarget);
                        else
                        {
                            GateWayDataSet.MODES_GateInfrMemberRow gim = (GateWayDataSet.MODES_GateInfrMemberRow)Dr;
                            if (newGate != -1 & newGate != gim.gate) gim.gate = newGate;
                        }
                    }
                    return true;
                }
            }

            /// <summary>
            /// Plain holder; Coincidences is created in the constructor and has a private setter,
            /// so callers always get a list they can fill but not replace.
            /// </summary>
            private class PlanCoincidence
            {
                public int Type { get; set; }
                public string Description { get; set; }
                public int From { get; set; }
                public int? To { get; set; }
                public int order { get; set; }
                public string Comment { get; set; }
                public string ParamVal { get; set; }
                public int Param { get; set; }
                public int MainObj { get; set; }
                public List<KeyValuePair<int, double>> Coincidences { get; private set; }
                public XmlElement plan { get; set; }

                public PlanCoincidence()
                {
                    Coincidences = new List<KeyValuePair<int, double>>();
                }
            }

            /// <summary>
            /// Couples a gateway connection with the version and document received through it; CP
            /// may be null, as in the MetaVersion defaults.
            /// </summary>
            private class Meta
            {
                public GateConnectionParam CP;
                public DateTime Version;
                public XmlDocument xDoc;

                public Meta(GateConnectionParam CP)
                {
                    this.CP = CP;
                }
            }

            /// <summary>
            /// Per-gateway pair of versions and flags; the constructor copies its arguments
            /// unchanged.
            /// </summary>
            private class NSIStation
            {
                public string ClietnId;
                public DateTime Version;
                public DateTime VersionGI;
                public bool isAct = false;
                public bool IsActGI = false;

                public NSIStation(string ClietnId, DateTime version, DateTime versionGI, bool isAct, bool isActGI)
                {
                    IsActGI = isActGI;
                    this.isAct = isAct;
                    this.ClietnId = ClietnId;
                    Version = version;
                    VersionGI = versionGI;
                }
            }

            /// <summary>
            /// Collects metadata state across gateways: model and schedule Meta slots,
            /// changed-station lists and change flags, all reset together by Clean.
            /// </summary>
            private class MetaVersion
            {
                public int CyrPr;
                public int PrAdd;
                public Meta ModelSZ1;
                public Meta ModelSZ2;

                /// <summary>
                /// DateTime.MinValue stands in when no model Meta is held, so comparisons still
                /// work.
                /// </summary>
                public DateTime ModelVersionArea0
                {
                    get { return ModelSZ1 == null ? DateTime.MinValue : ModelSZ1.Version; }
                }

                public DateTime ModelVersionArea1
                {
                    get { return ModelSZ2 == null ? DateTime.MinValue : ModelSZ2.Version; }
                }

                /// <summary>
                /// The setter can only lower the stored date, and never below _today. Example:
                /// stored MaxValue, today D; setting D-2 stores D, then D+3 is ignored because D is
                /// not later than D+3.
                /// </summary>
                public DateTime ChangeData
                {
                    get { return changeData; }
                    set
                    {
                        if (changeData > value) changeData = value > _today ? value : _today;
                    }
                }

                /// <summary>
                /// The Meta objects for schedules, autofill, check and calc are kept and only their
                /// Version and CP reset, while the model slots are nulled.
                /// </summary>
                public void Clean()
                {
                    ModelSZ1 = null;
                    ModelSZ2 = null;
                    ScheduleZ1.Version = DateTime.MinValue;
                    ScheduleZ1.CP = null;
                    ScheduleZ2.Version = DateTime.MinValue;
                    ScheduleZ2.CP = null;
                    Autofill.Version = DateTime.MinValue;
                    Autofill.CP = null;
                    Check.Version = DateTime.MinValue;
                    Check.CP = null;
                    Calc.Version = DateTime.MinValue;
                    Calc.CP = null;
                    GenToStation.Clear();
                    // Recomputed so ChangeData clamping uses the current day: UtcNow is passed
                    // through SystemToLocalHqEx, cut to its Date and converted back with
                    // LocalHqToSystemEx.
                    _today = TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(DateTime.UtcNow).Date);
                    // MaxValue makes the first ChangeData assignment always take effect.
                    changeData = DateTime.MaxValue;
                    IsMetaDataChanged = false;
                    NeedModulesUpdate = false;
                    ScheduleChange = false;
                    lstChangedEquipment.Clear();
                    lstChangedEquipmentGI.Clear();
                    WithOutSyncZone.Clear();
                    CyrPr = 0;
                }

                public List<Meta> WithOutSyncZone = new List<Meta>();
                public List<Meta> GateMaketAbonets = new List<Meta>();
                public Meta ScheduleZ1 = new Meta(null);
                public Meta ScheduleZ2 = new Meta(null);
                public Meta Autofill = new Meta(null);
                public Meta Check = new Meta(null);
                public Meta Calc = new Meta(null);
                private DateTime _today = TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(DateTime.UtcNow).Date);
                public DateTime changeData = DateTime.MaxValue;
                public Dictionary<GateConnectionParam, NSIStation> GenToStation = new Dictionary<GateConnectionParam, NSIStation>(10);
                public List<NSIStation> lstChangedEquipment = new List<NSIStation>();
                public List<NSIStation> lstChangedEquipmentGI = new List<NSIStation>();
                public bool IsMetaDataChanged = false;
                public bool NeedModulesUpdate = false;
                public bool ScheduleChange = false;
            }

            /// <summary>
            /// Tree node: Childs link nested entries and Instance holds the object rows grouped
            /// under it.
            /// </summary>
            private class SubLic
            {
                public int inner;
                public int? Highher;
                public List<EquipmentsDataSet.MODES_ObjectsRow> Instance = new List<EquipmentsDataSet.MODES_ObjectsRow>();
                public List<SubLic> Childs = new List<SubLic>();
                public bool AnyWayInc = false;
            }

            /// <summary>
            /// Deriving from MarshalByRefObject lets an instance created in another AppDomain be
            /// called by reference, so the assembly loaded in HasClass is loaded into the domain
            /// that runs the method.
            /// </summary>
            private class Proxy : MarshalByRefObject
            {
                /// <summary>
                /// Returns true when the loaded assembly contains either type name; any load or
                /// lookup exception returns false.
                /// </summary>
                public bool HasClass(byte[] module, string moduleClass, string moduleClassV3)
                {
                    try
                    {
                        // The handler is attached only for this load so unresolved dependencies
                        // resolve to the domain-model assembly; finally detaches it so repeated
                        // calls don't stack handlers.
                        AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
                        Assembly asm = Assembly.Load(module);
                        return asm.GetType(moduleClass) != null || asm.GetType(moduleClassV3) != null;
                    }
                    catch
                    {
                        return false;
                    }
                    finally
                    {
                        AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
                    }
                }

                private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
                {
                    // Whatever args names, the same file from the domain's base directory is
                    // returned.
                    return Assembly.LoadFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Renteza.Modes.DomainModel.dll"));
                }
            }

            public enum TOState
            {
                existent,
                derived,
                deleted
            }
        }

        /// <summary>
        /// Задача получения новостей со шлюзов СО по станциям, на которые у пользователя есть права
        /// </summary>
        public partial class AGW_NewsTask : AGW_TaskItem
        {
            /// <summary>
            /// Chooses the path in ExecuteOperation: true runs Data, false only Vers.
            /// </summary>
            private readonly bool GetData = false;
            private readonly bool AllForced = false;

            /// <summary>
            /// idGate to the connection used and the news version reported by that gateway; filled
            /// by Vers, read by Data.
            /// </summary>
            private Dictionary<int, KeyValuePair<GateConnectionParam, DateTime>> _versions;
            private List<Common.News> _news;
            /// <summary>
            /// idGate to gateway configuration, used to name the SubSystem of result messages;
            /// cp.Gate.gateName is the fallback when a gate is absent.
            /// </summary>
            Dictionary<int, GateWay> _gates;
            /// <summary>
            /// Progress position and per-gateway step, set in Vers and advanced further by Data.
            /// </summary>
            private int _cyrPr,_prAdd;

            public AGW_NewsTask(bool GetData, bool AllForced, Priority Priority,
                long TimeStart, long TimeAbsolutelyEnd, int baseIncrement, int CallPeriod, string UserLogin)
                : base(Priority, DateTime.MinValue, TimeStart, TimeAbsolutelyEnd, baseIncrement, CallPeriod, UserLogin)
            {
                this.GetData = GetData;
                this.AllForced = AllForced;
            }

            /// <summary>
            /// Both collections are created once and cleared on later runs, and cleared again after
            /// the work so no news stays in memory between calls.
            /// </summary>
            public override ResultTaskOperate ExecuteOperation()
            {
                ResultTaskOperate trR = null;
                Logger.LogWrite(ELevel.Info, ETaskType.Sync, string.Format("{0}Новости(данные {1})", LogPrefix, GetData));

                if (_versions == null) _versions = new Dictionary<int, KeyValuePair<GateConnectionParam, DateTime>>(5);
                else _versions.Clear();

                if (_news == null) _news = new List<News>();
                else _news.Clear();

                _gates = new Dictionary<int, GateWay>();
                List<GateWay> cfg = AGW_ConnectionPoolManager.GetAllGatesLocal();
                // If several configurations share an idGate, the first one wins.
                for (int i = 0; i < cfg.Count; i++)
                    if (!_gates.ContainsKey(cfg[i].idGate)) _gates.Add(cfg[i].idGate, cfg[i]);

                if (GetData) trR = Data();
                else
                {
                    Logger.LogWrite(ELevel.Trace, ETaskType.Sync, string.Format("{0}Запрос версий новостей", LogPrefix));
                    trR = Vers();
                }
                _news.Clear();
                _versions.Clear();
                return trR;
            }

            /// <summary>
            /// MaxProgress scales notifications: 5% goes before the loop, the rest split evenly by
            /// integer truncation. Example: 100 and 4 connections gives _cyrPr 5, _prAdd 23,
            /// notifying 28, 51, 74, 97; Data's 5 with 2 connections gives 0 and 2.
            /// </summary>
            private ResultTaskOperate Vers(int MaxProgress = 100)
            {
                ResultTaskOperate trR = new ResultTaskOperate() { IsComplete = true, ResultMessages = new List<Modes.NetAccess.MEvent>() };
                Modes.NetAccess.MEventNSIInfoGW errs; string ErrorText = null;
                SendNotify("Полученение параметров подключения", 0);
                List<GateConnectionParam> lstGenCP,InstandetGen;
                XmlDocument Vs;
                DateTime Ntf;

                try
                {
                    // Connections available for the current day; only those with CanGroupOperate
                    // true and a gate with a non-null idArea are queried.
                    lstGenCP = GetAvalibleConections(GateTasks.None, null, TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(DateTime.UtcNow).Date), GetData);
                    InstandetGen = new List<GateConnectionParam>(5);
                    foreach (GateConnectionParam cp in lstGenCP)
                        if (cp.CanGroupOperate == true && cp.Gate.idArea != null) InstandetGen.Add(cp);
                    if (InstandetGen.Count == 0)
                    {
                        Logger.LogWrite(ELevel.Error, ETaskType.Sync, LogPrefix + string.Format("У пользователя {0} нет прав на получение новостей ни с одной станции", UserLogin));
                        // Caught by the outer catch below, which turns it into a single 759
                        // message.
                        throw new Exception(string.Format("У пользователя {0} нет прав на получение новостей ни с одной станции", UserLogin));
                    }

                    ErrorText = "Ошибка получения версий новостей: ";
                    _cyrPr = (int)(MaxProgress * 0.05); _prAdd = (int)(MaxProgress * 0.95 / InstandetGen.Count);
                    foreach (GateConnectionParam cp in InstandetGen)
                    {
                        SendNotify("Получение версий новостей от " + cp.clientId, _cyrPr += _prAdd);

                        // A failing gateway marks the result incomplete and adds a 759 message,
                        // but the loop continues with the remaining gateways.
                        try
                        {
                            Vs = MessageManager.GetNSIVersion(cp, LogPrefix).Result;
                            // Gateways whose version document lacks a "news" attribute never enter
                            // _versions, so Data won't fetch from them; for a repeated idGate the
                            // first connection is kept.
                            if (Vs.DocumentElement.HasAttribute("news"))
                            {
                                Ntf = XmlConvert.ToDateTime(Vs.DocumentElement.Attributes["news"].Value, XmlDateTimeSerializationMode.Unspecified);
                                if (!_versions.ContainsKey(cp.Gate.idGate))
                                    _versions.Add(cp.Gate.idGate, new KeyValuePair<GateConnectionParam, DateTime>(cp, Ntf));
                            }
                        }
                        catch (Exception ex)
                        {
                            trR.IsComplete = false;
                            trR.Comment = ErrorText;
                            errs = new Modes.NetAccess.MEventNSIInfoGW(759);
                            if (_gates.ContainsKey(cp.Gate.idGate)) errs.SubSystem = _gates[cp.Gate.idGate].gateName; else errs.SubSystem = cp.Gate.gateName;
                            errs.Version = DateTime.MinValue;
                            errs.Message = string.Format("{0}({1}):{2}", ErrorText, GetClietn(cp), ex.Message);
                            trR.ResultMessages.Add(errs);
                        }
                    }
                    // Each recorded version becomes a 764 message carrying that version.
                    foreach (KeyValuePair<int, KeyValuePair<GateConnectionParam, DateTime>> D in _versions)
                    {
                        errs = new Modes.NetAccess.MEventNSIInfoGW(764);
                        errs.Message = string.Format("На шлюзе '{0}' доступны обновления новостей", D.Value.Key.Gate.gateName);
                        if (_gates.ContainsKey(D.Value.Key.Gate.idGate)) errs.SubSystem = _gates[D.Value.Key.Gate.idGate].gateName; else errs.SubSystem = D.Value.Key.Gate.gateName;
                        errs.Version = D.Value.Value;
                        trR.ResultMessages.Add(errs);
                    }
                }
                catch (Exception ex)
                {
                    // Any per-gateway messages gathered so far are dropped in favour of one
                    // general 759 error.
                    trR.IsComplete = false; trR.ResultMessages.Clear();
                    errs = new Modes.NetAccess.MEventNSIInfoGW(759);
                    errs.SubSystem = string.Empty;
                    errs.Version = DateTime.MinValue;
                    trR.Comment = errs.Message = "При получении версий новостей на шлюзе СО произошла ошибка:\r\n " + ex.Message;
                    trR.ResultMessages.Add(errs);
                }
                Logger.LogWrite(ELevel.Trace, ETaskType.Sync, string.Format("{0}Запрос версий новостей выполнен" + (trR.IsComplete ? string.Empty : " c ошибкой."), LogPrefix));
                return trR;
            }

            /// <summary>
            /// Version checking takes the first 5% of progress, and any incomplete version result
            /// ends the download before it starts; the version messages are then cleared so only
            /// download messages are returned.
            /// </summary>
            private ResultTaskOperate Data()
            {
                Logger.LogWrite(ELevel.Trace, ETaskType.Sync, string.Format("{0}Запрос {1} новостей", LogPrefix, AllForced ? "всех" : "не актуальных"));

                // The last sync date is the start point for non-forced downloads below.
                dtTarget = AGW_ConnectionPoolManager.mngrOptions.GetLastNewsSyncDate();

                ResultTaskOperate trR = Vers(5);
                if (!trR.IsComplete) return trR;

                trR.ResultMessages.Clear();
                Modes.NetAccess.MEventNSIInfoGW errs;
                bool IsSet;
                try
                {
                    try
                    {
                        SendNotify("Полученение новостей ", _cyrPr += _prAdd);
                        try
                        {
                            foreach (KeyValuePair<int, KeyValuePair<GateConnectionParam, DateTime>> D in _versions)
                            {
                                // IsSet must be false before Monitor.Enter; it becomes true only
                                // if the lock was taken, so finally releases only a lock actually
                                // held.
                                DateTime gtVers = DateTime.MinValue; IsSet = false;
                                try
                                {
                                    System.Threading.Monitor.Enter(LockerManager, ref IsSet);
                                    gtVers = _mngrNews.GetNewsVersionByGate(D.Key);
                                }
                                finally { if (IsSet) System.Threading.Monitor.Exit(LockerManager); }
                                // Downloads when the stored version for this gate is older than
                                // the gateway's or when AllForced; the non-short-circuit |
                                // evaluates both sides.
                                if (gtVers < D.Value.Value | AllForced)
                                {
                                    MessageManager.ResultSOSend RS = AGW_ConnectionPoolManager.MessageManager.GetNewsMeta(D.Value.Key,
                                        (gtVers == DateTime.MinValue | AllForced) ? DateTime.Now.AddMonths(-3) : dtTarget, LogPrefix);
                                    // Each newsitem element becomes a News with id -1; the body
                                    // attribute is Base64 decoded and read as UTF-16 text. A
                                    // missing attribute throws and aborts the whole download
                                    // through the catches below.
                                    foreach (XmlElement ND in RS.Result.DocumentElement.SelectNodes("newsitem"))
                                        _news.Add(new News(-1, new Guid(ND.Attributes["uid"].Value), XmlConvert.ToDateTime(ND.Attributes["create"].Value, XmlDateTimeSerializationMode.Unspecified),
                                            XmlConvert.ToDateTime(ND.Attributes["modified"].Value, XmlDateTimeSerializationMode.Unspecified),
                                            XmlConvert.ToDateTime(ND.Attributes["publish"].Value, XmlDateTimeSerializationMode.Unspecified),
                                            ND.Attributes["caption"].Value,
                                            Encoding.Unicode.GetString(Convert.FromBase64String(ND.Attributes["body"].Value)),
                                            ND.Attributes["author"].Value, D.Value.Key.Gate.idGate, false));

                                    errs = new Modes.NetAccess.MEventNSIInfoGW(763);
                                    errs.Message = string.Format("Со шлюза '{0}' получены новости", D.Value.Key.Gate.gateName);
                                    if (_gates.ContainsKey(D.Value.Key.Gate.idGate)) errs.SubSystem = _gates[D.Value.Key.Gate.idGate].gateName; else errs.SubSystem = D.Value.Key.Gate.gateName;
                                    errs.Version = D.Value.Value;
                                    trR.ResultMessages.Add(errs);
                                }
                                else
                                {
                                    // Up-to-date gates also get a 763 message, with fixed text.
                                    errs = new Modes.NetAccess.MEventNSIInfoGW(763);
                                    errs.Message = string.Format("Новости актуальны", D.Value.Key.Gate.gateName);
                                    if (_gates.ContainsKey(D.Value.Key.Gate.idGate)) errs.SubSystem = _gates[D.Value.Key.Gate.idGate].gateName; else errs.SubSystem = D.Value.Key.Gate.gateName;
                                    errs.Version = D.Value.Value;
                                    trR.ResultMessages.Add(errs);
                                }
                            }
                        }
                        catch
                        {
                            throw;
                        }
                        // Progress jumps to 75 after downloading, so the save step reports 80.
                        _cyrPr = 75;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWrite(ELevel.Error, ETaskType.Sync, LogPrefix + ex.Message);
                        throw new Exception(ex.Message);
                    }

                    try
                    {
                        SendNotify("Сохранение новостей", _cyrPr += 5);
                        // News and versions are stored only when something was downloaded; then
                        // the version of every gate in _versions is stored, including gates whose
                        // news was already current.
                        if (_news != null && _news.Count > 0)
                        {
                            IsSet = false;
                            try
                            {
                                System.Threading.Monitor.Enter(LockerManager, ref IsSet);
                                _mngrNews.SetNews(_news.ToArray());
                            }
                            finally { if (IsSet) System.Threading.Monitor.Exit(LockerManager); }
                            foreach (KeyValuePair<int, KeyValuePair<GateConnectionParam, DateTime>> D in _versions)
                            {
                                IsSet = false;
                                try
                                {
                                    System.Threading.Monitor.Enter(LockerManager, ref IsSet);
                                    _mngrNews.SetNewsVersionByGate(D.Value.Key.Gate.idGate, D.Value.Value);
                                }
                                finally { if (IsSet) System.Threading.Monitor.Exit(LockerManager); }
                            }
                        }
                        // Updated even when no news arrived; the next non-forced download for a
                        // newer version starts from the start of the current day.
                        AGW_ConnectionPoolManager.mngrOptions.SetLastNewsSyncDate(TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(DateTime.UtcNow).Date));
                    }
                    catch (Exception ex)
                    {
                        // Any storage error is logged with its detail and replaced by a generic
                        // message for the caller.
                        Logger.LogWrite(ELevel.Error, ETaskType.Sync, LogPrefix + "Ошибка на стадии заненсения обновлений в БД: " + ex.Message);
                        throw new Exception("Полученные новости некорректны.");
                    }
                }
                catch (Exception ex)
                {
                    // Any error from fetching or saving collapses the result to one 759 message.
                    trR.IsComplete = false; trR.ResultMessages.Clear();
                    errs = new Modes.NetAccess.MEventNSIInfoGW(759);
                    errs.SubSystem = string.Empty;
                    errs.Version = DateTime.MinValue;
                    trR.Comment = errs.Message = "При получении версий новостей на шлюзе СО произошла ошибка:\r\n " + ex.Message;
                    trR.ResultMessages.Add(errs);
                }

                // An error is recognised by the first message carrying Id 759, the code every
                // failure branch above uses.
                Logger.LogWrite(ELevel.Trace, ETaskType.Sync, LogPrefix + "Запрос новостей выполнен" + (trR.ResultMessages.Count > 0 && trR.ResultMessages[0].Id == 759 ? " c ошибкой" : string.Empty));
                return trR;
            }

            /// <summary>
            /// Wraps the supplied text in the same single 759 event shape as the failure branches,
            /// with an empty SubSystem and version MinValue.
            /// </summary>
            internal override List<MEvent> GetExternalError(string ErrorText)
            {
                List<MEvent> Res = new List<MEvent>();
                Modes.NetAccess.MEventNSIInfoGW errs;
                errs = new Modes.NetAccess.MEventNSIInfoGW(759);
                errs.SubSystem = string.Empty;
                errs.Version = DateTime.MinValue;
                errs.Message = ErrorText;
                Res.Add(errs);
                return Res;
            }

        }

    }
}
