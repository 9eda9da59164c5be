/*
 * Routes each API call to one of the adapters or managers passed in at construction, sometimes
 * filling defaults or reshaping the result on the way. The only state is those read-only
 * references and the user, whose login is the default event author and the login for gate
 * connection lookups. GenerateEvent runs in a fixed order: journal write, then the layer cache
 * reset for layer saves, then the business processes. The fact-acceptance SaveOriginal archives
 * the document and then reads the version and station codes from it. The plan SaveOriginal parses,
 * imports values and archives, in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Modes.BusinessLogic;
using Modes.BusinessLogic.BusinesProcesses;
using Modes.BusinessLogic.SO.DataParser;
using Modes.BusinessLogic.SOInteraction;
using Modes.Common;
using Modes.DataAccess;
using Modes.DataAccess.OriginalsArchive;
using Modes.NetAccess;

namespace Modes.Api
{
    /// <summary>
    /// API сервера для пула соединений со шлюзом СО: каждый член передаётся адаптеру или менеджеру, который делает работу
    /// (события - AdapterEvents, пользователи - AdapterSecurity, макеты - ManagerModel и ManagerMaketList, формирование
    /// макета - ManagerModel с модулем расчёта суток из AdapterModules, графики - AdapterPlan, версии и квитанции -
    /// ManagerBack53500, оригиналы - ManagerOriginalsArchiveSQL, шлюзы - пул и GateWayManager, слои - AdapterOptions); события
    /// передаются и бизнес-процессам (AdapterBusinessProcesses)
    /// </summary>
    public class ModesApi : IAggregateApi
    {
        /// <summary>
        /// Set once in the constructor and never null-checked, so a null argument shows up only at
        /// the first call that uses it.
        /// </summary>
        private readonly ManagerModel model;
        private readonly ManagerMaketList makets;
        private readonly AdapterEvents events;
        private readonly AdapterSecurity security;
        private readonly AdapterModules modules;
        private readonly AdapterPlan plans;
        private readonly GateWayManager gates;
        private readonly ManagerBack53500 versions;
        private readonly ManagerOriginalsArchiveSQL originals;
        private readonly AdapterOptions options;
        private readonly AdapterBusinessProcesses businessProcesses;

        public ModesApi(ModesUserInfo user, ManagerModel model, ManagerMaketList makets, AdapterEvents events, AdapterSecurity security,
            AdapterModules modules, AdapterPlan plans, GateWayManager gates, ManagerBack53500 versions, ManagerOriginalsArchiveSQL originals,
            AdapterOptions options, AdapterBusinessProcesses businessProcesses)
        {
            // Stored before the collaborators; GenerateEvent and GetGateWayConnect read its Login
            // on every call.
            UserInfoRoles = user;
            this.model = model;
            this.makets = makets;
            this.events = events;
            this.security = security;
            this.modules = modules;
            this.plans = plans;
            this.gates = gates;
            this.versions = versions;
            this.originals = originals;
            this.options = options;
            this.businessProcesses = businessProcesses;
        }

        public ModesUserInfo UserInfoRoles { get; private set; }

        /// <summary>
        /// Записывает событие в журнал (время и автор - текущие, если не заданы) и передаёт бизнес-процессам;
        /// после сохранения слоев из НСИ сбрасывает кэш слоев
        /// </summary>
        public void GenerateEvent(MEvent ev)
        {
            // default(DateTime) counts as unset, and such an event is stamped with the current UTC
            // time; any date the caller set is kept.
            if (ev.Date == default(DateTime))
                ev.Date = DateTime.UtcNow;
            // An explicit author is kept; only a null User is replaced by the current login.
            ev.User = ev.User ?? UserInfoRoles.Login;
            // The journal write comes first, so if AddEvent throws, neither the cache reset nor
            // the business processes run.
            events.AddEvent(ev);
            // The as-cast gives null for every other event class, so only an NSI save of type
            // Layers resets the options cache.
            MEventNSIInfo nsi = ev as MEventNSIInfo;
            if (nsi != null && nsi.Id == EventType.DataBaseNSI_SaveNSI && nsi.Type == NSIType.Layers)
                options.ResetCash();
            businessProcesses.OnMODESEvent(ev);
        }

        public IModesTimeSlice GetGenObjectsForDay(DateTime dtTarget, int idArea, bool fillValues, int treeKind = 0)
        {
            return model.GetModesTimeSlice(dtTarget, idArea, fillValues, treeKind);
        }

        public IEnumerable<ModesLayer> GetLayersByArea(int idArea)
        {
            return options.GetLayersByArea(idArea);
        }

        /// <summary>
        /// Лицензии нет: лицензированных экземпляров нет
        /// </summary>
        public string[] CurrentCL()
        {
            // Always a new empty array, never null, so callers can enumerate it without a check.
            return new string[0];
        }

        public CardUser[] GetUsersByLogin(string[] logins)
        {
            return security.GetUsersByLogin(logins);
        }

        public GateConnection[] GetGateWayConnect(bool fullDate, DateTime? dtTarget, string[] clientIds)
        {
            // Goes to the static connection pool manager, not to the injected GateWayManager, and
            // passes the current login with the filters.
            return AGW_ConnectionPoolManager.GetGateWayConnect(UserInfoRoles.Login, clientIds, fullDate, dtTarget);
        }

        public List<GateWay> GetAllGate()
        {
            return AGW_ConnectionPoolManager.GetAllGatesLocal();
        }

        public AutoUpdateGW AutoUpdateGS(AutoUpdateGW update, bool save)
        {
            return gates.AutoUpdateGS(update, save);
        }

        public IEnumerable<GateTaskVersion> GetTargetAcc(string clientIds)
        {
            return versions.GetTargetAcc(clientIds);
        }

        public void SetAccComplete(GateTaskVersion[] acc)
        {
            // Fills a null AccLevel with 0 in the caller's own objects before SetAcc stores them,
            // so the caller sees the change too.
            foreach (GateTaskVersion v in acc)
                v.AccLevel = v.AccLevel ?? 0;
            versions.SetAcc(acc);
        }

        /// <summary>
        /// Оригинал в архив; для обратного хода - версия (атрибут version, иначе сутки) и объекты документа (clientid и id)
        /// </summary>
        public ResultOperation SaveOriginal(DateTime dtTarget, OriginalStorageType type, int idGate, DateTime dtSave, XmlDocument original, XmlDocument reply, string author = null)
        {
            ResultOperation saved = originals.SaveOriginal(dtTarget, type, idGate, dtSave, original, reply, author);
            // Only the three fact-acceptance storage types go on to read the document; every other
            // type gets the archive result unchanged.
            if (type != OriginalStorageType.emFactAcc && type != OriginalStorageType.emFactAccSalo && type != OriginalStorageType.emFactAccTotal)
                return saved;
            // The original must be non-null and have a root element, or the reads below fail after
            // the archive write has already happened.
            XmlElement root = original.DocumentElement;
            // Completed is copied from the archive result. Version comes from the root's version
            // attribute, parsed in Unspecified mode so no time zone shift is applied, and falls
            // back to dtTarget. Statinos is the XPath union of the root's clientid attribute and
            // the id attributes of its direct child elements, in document order with duplicates
            // dropped. Example: root clientid="5" with children id="5" and id="9" gives ["5","9"].
            return new ResultOperationSaveOriginal
            {
                Completed = saved.Completed,
                Version = root.HasAttribute("version") ? XmlConvert.ToDateTime(root.GetAttribute("version"), XmlDateTimeSerializationMode.Unspecified) : dtTarget,
                Statinos = root.SelectNodes("@clientid | */@id").Cast<XmlNode>().Select(n => n.Value).Distinct().ToList()
            };
        }

        /// <summary>
        /// Плановый график: значения - версией графика (AdapterPlan.ImportPlan), документ - в архив оригиналов
        /// </summary>
        public ResultOperation SaveOriginal(DateTime dtTarget, PlanType type, int idGate, DateTime dtSave, XmlDocument original)
        {
            // ParsePG fills this list and returns the version and plan type through out
            // parameters; the plan type it reads from the document is the one used for the import.
            List<PlanValueItem> values = new List<PlanValueItem>();
            DateTime version;
            PlanType planType;
            new DataParser().ParsePG(original, values, out version, out planType);
            // The import runs before archiving, so if it throws, the document is not stored in the
            // originals archive.
            plans.ImportPlan(dtTarget, planType, version, values.ToArray());
            // Plan documents are always archived as type PG, with no reply and no author.
            ResultOperation saved = originals.SaveOriginal(dtTarget, OriginalStorageType.PG, idGate, dtSave, original, null, null);
            // Version is the one parsed from the document, not dtTarget.
            return new ResultOperationSaveOriginal { Completed = saved.Completed, Version = version };
        }

        public IList<IMaketHeader> GetMaketHeaders(Guid[] mrids)
        {
            return model.GetMaketHeaders(mrids);
        }

        public IList<IMaketHeader> GetMaketHeaders(DateTime dt1, DateTime dt2)
        {
            return model.GetMaketHeaders(dt1, dt2);
        }

        public IList<IMaketEquipmentInfo> GetMaketEquipmentInfo(IList<Guid> mrids)
        {
            return model.GetMaketEquipmentInfo(mrids);
        }

        public Dictionary<Guid, IMaketEquipmentInfo> GetMaketsInfragibleObjects(Guid[] mrids)
        {
            return model.GetMaketsInfragibleObjects(mrids);
        }

        public IList<IMaketEquipment> GetMaketEquipment(IList<Guid> mrids)
        {
            return model.GetMaketEquipment(mrids);
        }

        /// <summary>
        /// Состояние отправки макета (обработка не меняется); при отправке - время отправки
        /// </summary>
        public void ChangeMaketStatePosted53500(Guid mrid, StatePosted state, string comment)
        {
            // Loads a dataset holding just this maket, so the row can be edited and written back.
            MaketListDataSet ds = makets.GetMakets(new[] { mrid }, false);
            // Takes the first row, so the mrid must exist; an empty table makes this line throw
            // before anything is written.
            MaketListDataSet.MODES_MaketsRow row = ds.MODES_Makets[0];
            // The processing part is decoded from the stored int and recombined with the new
            // posted state, so only the posting half of the field changes. MaketState shows the
            // combination as a bitwise OR of the two parts.
            row.state = ManagerMaketList.ConvertMaketStateToInt(state, ManagerMaketList.ConvertMaketStateToStateProceed(row.state));
            // Only the sent state stamps dtSent with UTC now; other states leave the previous send
            // time in place.
            if (state == StatePosted.sent)
                row.dtSent = DateTime.UtcNow;
            // The comment is always overwritten, so passing null clears it.
            row.comment = comment;
            // One update writes state, send time and comment together.
            makets.UpdateMakets(ds);
        }

        public void SetGateMaketAnswers(Guid[] mrids, string[] answers, string[] comments)
        {
            // answers must have at least as many items as mrids, and so must comments when it is
            // not null. Each maket is written by its own call, so a failure part way keeps the
            // answers already written.
            for (int i = 0; i < mrids.Length; i++)
                makets.SetMaketGateAnswer(mrids[i], answers[i], comments == null ? null : comments[i]);
        }

        public XmlDocument GenerateMaket(IGenObject root, DateTime dtTarget, ModesTaskType task, ParamSource[] paramSources, bool isStationMaket, SyncZone syncZone)
        {
            // The calculation module is chosen for the target day before the manager builds the
            // document.
            return model.GenerateMaket(modules.GetModuleICalcByDay(dtTarget), root, dtTarget, task, paramSources, syncZone);
        }
    }
}
