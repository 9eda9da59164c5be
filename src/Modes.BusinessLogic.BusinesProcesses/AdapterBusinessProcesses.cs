/*
 * Keeps an in-memory picture of business processes and serves it to callers: the process models,
 * the per-station-and-day instance rows, per-user station rights and two lock tables. The
 * constructor reads the layers, then user rights (FillUserRoles), then the database cache
 * (FillDBCash → getModel); this order matters because getModel fills write rights into the rights
 * objects FillUserRoles made. Most public methods take lock(locker), check rights and locks, edit
 * rows of BPDataSet and save them through SaveProcessChanges, which also updates ProcessInstances.
 * They return RefreshBP notices. User locks map a station-day key from getProcesKey to a session,
 * maket locks map it to a maket id. A one-shot timer fed by autoEnd moves a stage on when its time
 * limit runs out and raises InternalEvent.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Modes.Common;
using Modes.DataAccess;
using Modes.DataAccess.DataSets;
using DataSets = Modes.DataAccess.DataSets;

namespace Modes.BusinessLogic.BusinesProcesses
{
    /// <summary>
    /// Derives from AdapterBase, which supplies the locker object used below. Most public methods
    /// lock it before reading or writing the caches; the private helpers do not lock and are
    /// reached from inside those locks (SetSession locks on its own as well).
    /// </summary>
    public class AdapterBusinessProcesses:AdapterBase
    {
        /// <summary>
        /// Операции обновления среды выполнения
        /// </summary>
        /// <param name="mrid"></param>
        public delegate void AdapterBPMaketRemoved(Guid[] mrid);

        #region Struct
        /// <summary>
        /// Holds the readable parts of a notice (process name, stage, station and local day) so
        /// GetMessage can build one text. HasUserRigth returns it through its Path parameter, and
        /// the callers of HasUserRigth use it for their notices.
        /// </summary>
        private class BPStationDescription
        {
            public string BP { get; private set; }
            /// <summary>
            /// Этап БП
            /// </summary>
            public string Stg { get; private set; }
            /// <summary>
            /// Станция
            /// </summary>
            public string Station { get; private set; }
            /// <summary>
            /// день
            /// </summary>
            public string day { get; private set; }

            /// <summary>
            /// If bp is null every property stays null, so GetMessage then returns only its prefix.
            /// Stg is never set here; only SetStage fills it.
            /// </summary>
            public BPStationDescription(BusinessProcess bp, DateTime dt, int inner)
            {
                if (bp!=null)
                {
                    // The day is the local date of dt from TimeConverter.SystemToLocalHqEx,
                    // written in the short date format of the current culture.
                    day = TimeConverter.SystemToLocalHqEx(dt).ToShortDateString();
                    // A blank Description falls back to ShortName, the same rule SetStage uses for
                    // stages.
                    BP = string.IsNullOrWhiteSpace(bp.Description) ? bp.ShortName : bp.Description;
                    // Linear search for the station by inner code. If the process does not list
                    // the station, Station stays null and GetMessage leaves the station line out.
                    foreach (StationDescriber s in bp.Stations.GetEnumerator())
                        if (s.IdInner.Equals(inner))
                        { Station = s.Description; break; }
                }
            }

            /// <summary>
            /// Appends up to two lines after the prefix p. Example: station S, day D, process P,
            /// stage G gives p, then "Станция: S -- D", then "Процесс: P, этап - G". A blank part
            /// drops its line or its suffix.
            /// </summary>
            internal string GetMessage(string p)
            {
                StringBuilder sb = new StringBuilder(p);
                // Appending a null string adds nothing, so an empty day only removes the " -- "
                // suffix and keeps the station line.
                if (!string.IsNullOrWhiteSpace(Station)) sb.Append("\nСтанция: " + Station + (string.IsNullOrWhiteSpace(day) ? null: (" -- " + day)));
                if (!string.IsNullOrWhiteSpace(BP)) sb.Append("\nПроцесс: " + BP + (string.IsNullOrWhiteSpace(Stg) ? null : (", этап - " + Stg)));
                return sb.ToString();
            }

            internal void SetStage(BusinessStage Stg)
            {
                // A null stage gives a fixed text. Otherwise Description is used, with ShortName
                // when Description is blank.
                this.Stg = Stg==null ? "Отправка макеьа" : string.IsNullOrWhiteSpace(Stg.Description) ? Stg.ShortName : Stg.Description;
            }
        }
        #endregion Struct
        #region Static method
        /// <summary>
        /// Rights of one user on one station. Task lists the planning tasks the user's roles allow
        /// there, IsInfoUser marks view-only participation, and BPWrite lists the processes the
        /// user may drive on this station. The constructor does not fill BPWrite; getModel and
        /// FillUserRoles do.
        /// </summary>
        private class UserStationRights
        {
            public List<ModesTaskType> Task = new List<ModesTaskType>();
            public bool IsInfoUser = false;
            public List<int> BPWrite = new List<int>();
            /// <summary>
            /// Reads the user's roles for the single station StInner, so the same user can have
            /// different Task lists on different stations.
            /// </summary>
            public UserStationRights(ModesUserInfo UI, int StInner)
            {
                // Each station role adds one task: PlanControlPS gives Ou, PlanTDM gives Rsv and
                // PlanPPD gives Vsvgo. A user with none of these roles gets an empty Task list and
                // cannot get BPWrite on this station.
                if (UI.IsRoles(StInner,AuthRoles.PlanControlPS)) Task.Add(ModesTaskType.Ou);
                if (UI.IsRoles(StInner,AuthRoles.PlanTDM)) Task.Add(ModesTaskType.Rsv);
                if (UI.IsRoles(StInner, AuthRoles.PlanPPD)) Task.Add(ModesTaskType.Vsvgo);

                // The NetworkUser check takes no station, so IsInfoUser has the same value on all
                // stations of one user.
                IsInfoUser = UI.IsRoles(AuthRoles.NetworkUser);
            }
        }

        /// <summary>
        /// A change notice for one station and day. Methods here return lists of these, and
        /// autoEndTimer_Elapsed passes one through InternalEvent. Fixed negative ids such as -10
        /// and -12 are passed in for lock notices.
        /// </summary>
        public class RefreshBP
        {
            public EventType OperateType;
            public int Inner;
            public DateTime dt;
            public int Stage;
            public int idBP;
            public string Msg;
            public bool? IsActive;

            /// <summary>
            /// Null stage or process ids are stored as -1. The date is stored as given and its Kind
            /// is left unchanged.
            /// </summary>
            public RefreshBP(EventType EType, int inner, DateTime dt, int? idStage, int? idBP, string Msg,  bool? IsActive)
            {
                OperateType = EType;
                this.IsActive = IsActive;
                this.idBP = idBP.HasValue ? idBP.Value : -1;
                this.Msg = Msg;

                Inner = inner;
                this.dt = dt;
                Stage = idStage.HasValue ? idStage.Value : -1;

            }
        }

        /// <summary>
        /// The enabled processes a station belongs to, plus the area index that picks
        /// Layers[idArea] for that station.
        /// </summary>
        private class StationProcesses
        {
            public List<BusinessProcess> Prcs;
            public int idArea;
            /// <summary>
            /// FillDBCash creates this for the first station row it meets, so idArea comes from
            /// that row even if other processes list the station with another area.
            /// </summary>
            public StationProcesses(int idArea)
            {
                this.idArea = idArea;
                Prcs = new List<BusinessProcess>(3);
            }
        }

        /// <summary>
        /// Результат выполнения
        /// </summary>
        public struct BlockResult
        {
            /// <summary>
            /// NoLock means free, LockUser means a session holds the station-day, and LockByMaket
            /// means a maket being sent holds it.
            /// </summary>
            public BPBlockType Type;
            /// <summary>
            /// True only for a user lock whose session equals the session passed to IsBlock. A
            /// maket lock always leaves it false.
            /// </summary>
            public bool ThisSession;
            public string UserDesc;

            public bool IsBlock { get { return Type != BPBlockType.NoLock; } }
        }
        #endregion Static method

        #region Field
        #region Shared method result 
        /// <summary>
        /// Maps a getProcesKey(station, day) key to the instance rows for that station-day. Index 0
        /// is treated as the current row. getModel builds it and SaveProcessChanges patches it
        /// after each save. Keeping the order here is what makes the "current row" lookups in
        /// GetCurrentProcess and the state builders agree.
        /// </summary>
        private Dictionary<string, List<DataSets.BusinessProcessesDataSet.ProcessRow>> ProcessInstances = new Dictionary<string, List<DataSets.BusinessProcessesDataSet.ProcessRow>>(1000);
        /// <summary>
        /// События связанные с обновлением состояния связного макета
        /// </summary>
        public event Action<Guid[], RefreshBP[]> InternalEvent;

        /// <summary>
        /// Описание допустимых действий на станциях
        /// Имя пользователя => список (код_станции, роль)
        /// </summary>
        private Dictionary<string, Dictionary<int, UserStationRights>> UserStationProcesses = new Dictionary<string, Dictionary<int, UserStationRights>>(5);
        /// <summary>
        /// Описание допустимых пользователь
        /// Имя пользователя/Логин => Описание['Если отскутствует, то логин']
        /// </summary>
        private Dictionary<string, string> UserDescription = new Dictionary<string, string>();
        /// <summary>
        /// Описание игроков для бизнесс процесса для блокировки
        /// код станции =>( код процеса => список (пользователь[W|I]))
        /// </summary>
        private Dictionary<int, Dictionary<int, List<string>>> StationBpWUser = new Dictionary<int, Dictionary<int, List<string>>>();
 

        /// <summary>
        /// Слои по областям 0 и 1
        /// </summary>
        private IEnumerable<ModesLayer>[] Layers = new IEnumerable<ModesLayer>[2];
        #endregion Shared method result

        #region DB cash

        /// <summary>
        /// Данные бизнес-процессов
        /// </summary>
        private DataSets.BusinessProcessesDataSet BPDataSet;

        /// <summary>
        /// Модели бизнес-процессов по коду
        /// </summary>
        private Dictionary<int, BusinessProcess> Model;

        /// <summary>
        /// Блокированные пользователем объекты
        /// Код станции +строка 'yyy-mm-dd' => имя Seesion
        /// </summary>
        private Dictionary<string, string> BlockedProcessByUser = new Dictionary<string, string>(15);
        /// <summary>
        /// Блокированные отправкой макетом объекты
        /// Код станции +строка 'yyy-mm-dd' => id Макета
        /// </summary>
        private Dictionary<string, Guid> BlockedProcessByMaket = new Dictionary<string, Guid>(15);
        /// <summary>
        /// Сессия => логин
        /// </summary>
        private Dictionary<string, string> User_Session = new Dictionary<string, string>();

        /// <summary>
        /// Maps a station inner code to the enabled processes that include it. FillDBCash rebuilds
        /// it. A station missing here makes GetCurrentModelId and GetCurrentProcess throw.
        /// </summary>
        private Dictionary<int, StationProcesses> StaionInProcess;

        #endregion DB cash

        #region Dependences

        /// <summary>
        /// Менеджер БД БП
        /// </summary>
        private BusinessProcessesManagerSql BPM;
        /// <summary>
        /// Менеджер сессий
        /// </summary>
        private AdapterSecurity adapterSec;

        /// <summary>
        /// Опреации по срабатываниея событий 
        /// </summary>
        private AdapterOptions adapterOptions;

        /// <summary>
        /// A one-shot timer armed by setAutoChange for the earliest entry in autoEnd. Stop disposes
        /// it and sets it to null.
        /// </summary>
        private System.Timers.Timer autoEndTimer;
        /// <summary>
        /// Maps a process key to the UTC time at which its current stage is to be moved on
        /// automatically. setAutoChange creates it on first use.
        /// </summary>
        private Dictionary<string, DateTime> autoEnd;

        private ManagerMaketList managerMaket;

        private UtilityEquipments53500 UtilityEquipments53500;
        #endregion Dependences

        #endregion Field

        #region Ctor
        /// <summary>
        /// The rights must exist before FillDBCash runs, because getModel walks
        /// UserStationProcesses to fill BPWrite and StationBpWUser. If the order were swapped, no
        /// user would get write rights until the next reload.
        /// </summary>
        public AdapterBusinessProcesses(BusinessProcessesManagerSql BPM, AdapterSecurity adapterSec, AdapterOptions adapterOptions, ManagerMaketList managerMaket, UtilityEquipments53500 UtilityEquipments53500)
        {
            this.UtilityEquipments53500 = UtilityEquipments53500;
            this.BPM = BPM;
            this.adapterSec = adapterSec;
            this.adapterOptions = adapterOptions;
            this.managerMaket = managerMaket;
            // Where is deferred, so each Layers entry filters the captured list ls again each time
            // it is enumerated. OnMODESEvent replaces both entries when the layer reference data
            // is saved.
            List<ModesLayer> ls = adapterOptions.GetLayers();
            Layers[0] = ls.Where(layer => layer.Area == 0);
            Layers[1] = ls.Where(layer => layer.Area == 1);

            FillUserRoles();
            FillDBCash();
        }
        #endregion Ctor
        #region Assist method

        #region Shared method result 

        /// <summary>
        /// Получение списка текущих бизнес-процессов
        /// </summary>
        /// <returns></returns>
        public List<BusinessProcess> GetModel(ModesUserInfo UI)
        {
            // Returns the full cached model, and only to users with the SetProgram or BPConfig
            // role. Anyone else, or a null UI, gets an empty list.
            List<BusinessProcess> Models = new List<BusinessProcess>();

            // The non-short-circuit | gives the same truth value as ||; both roles are simply
            // always evaluated.
            if (UI == null || !(UI.IsRoles( AuthRoles.SetProgram) | UI.IsRoles(AuthRoles.BPConfig))) return Models;
            BusinessProcess bp = null;
            lock (locker)
            {
                // Marks as Active every process that has at least one instance row with a current
                // or a previous stage. This loop only ever sets the flag to true. A process stops
                // showing as active only when FillDBCash rebuilds Model.
                foreach (DataSets.BusinessProcessesDataSet.ProcessRow R in BPDataSet.Process.Select("((idPS NOT IS NULL) OR (idPSPreview NOT IS NULL))"))
                {
                    bp = null;
                    if (Model.TryGetValue(R.idPH, out bp)) bp.Active = true;
                }

                // ToList copies the list, but its items are the same BusinessProcess objects held
                // in Model, so callers see and share the cached objects.
                return Model.Values.ToList();
            }
        }

        /// <summary>
        /// Builds a per-user view of the model. A login with no rights entry gets an empty list.
        /// For each process, stations outside the user's rights are dropped and the others get the
        /// role list from GetUsersByStationProcess. A process left with no station is skipped, and
        /// stage users get their display names from UserDescription.
        /// </summary>
        public List<BusinessProcess> GetModelByUser(ModesUserInfo UI)
        {
            List<BusinessProcess> Models = new List<BusinessProcess>();
            lock (locker)
            {
                Dictionary<int, UserStationRights> UStRigs = null;
                if (UserStationProcesses.TryGetValue(UI.Login, out UStRigs))
                    foreach (KeyValuePair<int, BusinessProcess> P in Model)
                    {
                        BusinessProcess bp = P.Value.GetModelByUser(UI.Login);
                        if (bp != null)
                        {
                            // Walks an array copy so that bp.Stations.Remove inside the loop does
                            // not change the sequence being walked.
                            foreach (StationDescriber s in bp.Stations.GetEnumerator().ToArray())
                            {
                                UserStationRights StLimit = null;
                                // Only whether the station is in the user's rights matters here.
                                // Stations without rights are taken out of the returned process.
                                if (UStRigs.TryGetValue(s.IdInner, out StLimit)) s.Users = GetUsersByStationProcess(s.IdInner, P.Key);
                                else bp.Stations.Remove(s);
                            }
                            if (bp.Stations.Count != 0)
                            {
                                Models.Add(bp);
                                foreach (BusinessStage bstage in bp.Stages.GetEnumerator())
                                    foreach (UserDescriber u in bstage.Users.GetEnumerator())
                                    {
                                        string DescUser = null;
                                        if (UserDescription.TryGetValue(u.Login, out DescUser)) u.UserDescription = DescUser;
                                    }
                            }
                        }
                    }
            }
            return Models;
        }
        /// <summary>
        /// Сохранение список текущих бизнес-процессов
        /// </summary>
        /// <param name="BPs"></param>
        public void SetModel(List<BusinessProcess> BPs, ModesUserInfo UI)
        {
            // A BPConfig user skips all checks. A SetProgram user must pass CanUserChangeBP for
            // both the submitted and the stored version of each process. Then no active process
            // may carry changes, and setModel saves and reloads the caches.
            BusinessProcess RealBP;
            lock (locker)
            {
                if (!UI.IsRoles(AuthRoles.BPConfig))
                {
                    // Checking both versions rejects a process that is outside the user's stations
                    // or subordinates either before or after the edit.
                    if (UI.IsRoles(AuthRoles.SetProgram)) 
                    {
                        foreach (BusinessProcess NewBp in BPs)
                            if (CanUserChangeBP(NewBp, UI))
                            {
                                RealBP = null;
                                if (Model.TryGetValue(NewBp.id, out RealBP))
                                    if (!CanUserChangeBP(RealBP, UI))
                                        throw new Exception("У пользователя недостаточно прав на сохранения изменений модели бизнес-процессов");
                            }
                            else throw new Exception("У пользователя недостаточно прав на сохранения изменений модели бизнес-процессов");

                    }
                    else throw new Exception("Пользователь должен быть администратором");


                }

                // IsBPAktive looks for instance rows with a current or previous stage. Any changed
                // process that has such rows stops the whole save, and nothing is written.
                foreach (BusinessProcess bp in BPs) if (IsBPAktive(bp.id) && bp.IsChanged()) throw new Exception(string.Format("Невозможно сохранить изменения в активном БП({0})", bp.CorrectName));
                // setModel returns null on success or an error text; the text is rethrown so the
                // caller sees why nothing was saved.
                string Mess = setModel(BPs);
                if (Mess != null) throw new Exception(Mess);
            }
        }

        
        
        /// <summary>
        /// Загрузка информации о бизнес-процессах
        /// </summary>
        public void SetBPContent(ModesUserInfo UI, BPRefine[] RefineBPs)
        {
            // For non-BPConfig users each refine is compared with the stored process. Every added
            // or removed station must be one the user controls. The stage count must match, each
            // stored stage needs a refine with the same id, and every added or removed stage user
            // must be a subordinate. Refines for ids not in Model are not checked, and
            // setBPContent skips ids without a head row.
            lock (locker)
            {
                if (!UI.IsRoles(AuthRoles.BPConfig))
                {
                    if (!UI.IsRoles(AuthRoles.SetProgram)) throw new Exception("Пользователь должен быть администратором");

                    BusinessProcess Original = null;
                    foreach (BPRefine BP in RefineBPs)
                        if (Model.TryGetValue(BP.Id, out Original))
                        {
                            // Fase starts as the stored station list, and every station named in
                            // the refine is struck off. Example: stored {1,2,3}, refine {2,3,4}.
                            // Station 4 counts as added and must be controlled, and station 1 is
                            // left in Fase as removed and must be controlled too. A station listed
                            // twice in the refine counts as added on its second occurrence.
                            List<int> Fase = Original.Stations.Items.Select(station => station.IdInner).ToList();
                            foreach (int I in BP.Stations)
                                if (Fase.Contains(I)) Fase.Remove(I);
                                else if (!UI.ControlledStations.Contains(I)) throw new Exception(string.Format("Не на все добавленные станции есть права({0})", I));

                            foreach (int I in Fase)
                                if (!UI.ControlledStations.Contains(I)) throw new Exception(string.Format("Не на все удалённые станции есть права({0})", I));

                            // Only the user lists of stages may change here; adding or removing
                            // stages needs BPConfig.
                            if (BP.StagesUser.Length != Original.Stages.Count) throw new Exception("Пользователь не имеет права изменять число этапов");
                            // Subordinates are the logins whose station sets are all inside the
                            // caller's stations (see GetSubUser).
                            List<string> SubUsers = GetSubUser(UI.Login);

                            foreach (BusinessStage Stage in Original.Stages.GetEnumerator())
                            {
                                bool CanAdd = false;
                                foreach (BPStageRefine RStage in BP.StagesUser)
                                    if (RStage.Id == Stage.id)
                                    {
                                        CanAdd = true;
                                        // The same strike-off diff as for stations: logins in the
                                        // refine that are not on the stage are additions, and
                                        // logins left in Users were removed. Both kinds must be
                                        // subordinates.
                                        List<string> Users = Stage.Users.Items.Select(user => user.Login).ToList();
                                        foreach (string U in RStage.Users)
                                            if (Users.Contains(U))
                                                Users.Remove(U);
                                            else if (!SubUsers.Contains(U))
                                                throw new Exception(string.Format("Пользователь '{0}' не входит в область управления", U));

                                        foreach (string U in Users)
                                            if (!SubUsers.Contains(U))
                                                throw new Exception(string.Format("Пользователь '{0}' не входит в область управления", U));
                                    }
                                if (!CanAdd) throw new Exception("Пользователь не имеет права изменять число этапов");
                            }

                        }
                }
                // Runs for every caller who got this far, including BPConfig users, who skip all
                // checks above.
                setBPContent(RefineBPs);
            }
        }

        /// <summary>
        /// Records which login owns a session, so GetSessionUser can name the holder of a user
        /// lock. A session seen again is remapped to the newer login.
        /// </summary>
        private void SetSession(string Login, string Session)
        {
            lock (locker)
                if (User_Session.ContainsKey(Session)) User_Session[Session] = Login;
                else User_Session.Add(Session, Login);
        }

        /// <summary>
        /// Returns the display name of the session's login, or the login itself when it has no
        /// description, or null for an unknown session. It does not lock and is called from IsBlock
        /// inside the caller's lock.
        /// </summary>
        private string GetSessionUser(string Session)
        {
            string Login = null;
            if (User_Session.TryGetValue(Session, out Login))
            {
                string Desc = null;
                if (UserDescription.TryGetValue(Login, out Desc)) return Desc;
                else return Login;
            }
            else return null;
        }
        #endregion Shared method result

       /// <summary>
       /// Обработка входящего события
       /// </summary>
       /// <param name="AMODESEvent"></param>
       /// <returns></returns>
        public List<RefreshBP> OnMODESEvent(NetAccess.MEvent AMODESEvent)
        {
           // Handles one incoming event and returns notices to pass on, or null. Each case takes
           // the lock only for its own work. Any exception is logged and turned into a null
           // result, so an event never throws to the caller.
           try
           {
                {
                    switch (AMODESEvent.Id)
                    {
                        // Создан новый макет
                        case EventType.CreateMaketOrChangePrticipants_CreateMaket:
                            lock (locker)
                            {
                                // For each station that the new maket has objects on, the maket is
                                // linked to the station's current process row. Column 1 of the
                                // object table is read as the station inner code.
                                NetAccess.MEventMaket Mevt = AMODESEvent as NetAccess.MEventMaket;
                                List<RefreshBP> refresh = new List<RefreshBP>();
                                
                                foreach (DataRow R in managerMaket.GetMaketsInfragibleObjects(new[] { Mevt.Mrid }).Rows)
                                    try
                                    {
                                        int Inner =(int) R[1];
                                        // updateBPStationStage requires a UTC Kind and a local day
                                        // start. SpecifyKind changes only the Kind, not the value,
                                        // so DTTarget must already hold the day start.
                                        updateBPStationStage(AMODESEvent.User, Inner, DateTime.SpecifyKind(Mevt.DTTarget, DateTimeKind.Utc), Mevt.Mrid, "Создан макет");
                                        refresh.Add(new RefreshBP( EventType.BPStationMessageInfo, Inner, Mevt.DTTarget, null, null, "Создан макет", null));
                                    }
                                    catch (Exception w) { Logger.LogWrite(ELevel.Error, ETaskType.BPProces, "OnMODESEvent: " + w.Message); }
                                return refresh;
                            }

                        // Изменен статус макета
                        case EventType.ChangeMaketState_LockMaket:
                        case EventType.ChangeMaketState_UnlockMaket:
                        case EventType.ChangeMaketState_SendMaket:
                        case EventType.ChangeMaketState_RejectSendMaket:
                            NetAccess.MEventMaket MevB = AMODESEvent as NetAccess.MEventMaket;
                            if (MevB != null && MevB.Id.Equals(EventType.ChangeMaketState_LockMaket) | MevB.Id.Equals(EventType.ChangeMaketState_UnlockMaket) | 
                                                                MevB.Id.Equals(EventType.ChangeMaketState_SendMaket) | MevB.Id.Equals(EventType.ChangeMaketState_RejectSendMaket))
                                lock (locker)
                                {
                                    // GetBPInstanceByMaket gives one notice per station-day linked
                                    // to the maket. It gives none when the maket already has a
                                    // received date.
                                    List<RefreshBP> Refresh = GetBPInstanceByMaket(MevB.Mrid, "Изменение состояние связного процесса");
                                    foreach (RefreshBP r in Refresh)
                                    {
                                        //Нередактируемо
                                        if (MevB.Id.Equals(EventType.ChangeMaketState_LockMaket))
                                        {
                                            // A maket lock replaces any user lock on the same
                                            // station-day. The Remove before the Add keeps Add
                                            // from throwing when a maket lock already exists.
                                            string Key = getProcesKey(r.Inner, r.dt);
                                            BlockedProcessByUser.Remove(Key);
                                            BlockedProcessByMaket.Remove(Key);
                                            BlockedProcessByMaket.Add(Key, MevB.Mrid);

                                        }//Редактируемо
                                        else if (MevB.Id.Equals(EventType.ChangeMaketState_UnlockMaket) | MevB.Id.Equals(EventType.ChangeMaketState_RejectSendMaket))
                                        {
                                            // When the message contains the reason marker, the
                                            // comment starts ten characters after the marker's
                                            // first letter; without the marker the whole message
                                            // is used. Example: marker at index 5 gives pos 15. A
                                            // null message, or a pos at or past the end, gives the
                                            // fixed refusal text instead.
                                            int pos = MevB.Message == null ? 100500 : (MevB.Message.Contains("Причина") ? MevB.Message.IndexOf("Причина") + 10 : 0);
                                            updateBPStationStage(MevB.User, r.Inner, DateTime.SpecifyKind(r.dt, DateTimeKind.Utc), MevB.Mrid, MevB.Message == null || MevB.Message.Length <= pos ? "Отказ отправки макета" : MevB.Message.Substring(pos));
                                        }
                                        else if (MevB.Id.Equals(EventType.ChangeMaketState_SendMaket))
                                        {
                                            // setEndBPStation closes the process on its send and
                                            // writes the process id into r.idBP, or -10 when no
                                            // running row was found. IsActive is then worked out
                                            // for that id.
                                            setEndBPStation(MevB.User, r.Inner, DateTime.SpecifyKind(r.dt, DateTimeKind.Utc), MevB.Message, MevB.Mrid, out r.idBP);
                                            r.IsActive = IsBPAktive(r.idBP);

                                            //Макет был заблокирован одним из участников процесса принявшим макет
                                            r.OperateType = EventType.BPStationMessageUnlock;
                                        }
                                    }
                                    return Refresh;
                                }
                            else return null;
                        // Изменение прав доступа
                        case EventType.ChangeUserState_ChangeRight:
                            NetAccess.MEventUserAccess Um = AMODESEvent as NetAccess.MEventUserAccess;
                            // Only the affected user's rights and role lists are reloaded, not
                            // those of all users.
                            if (Um != null)
                                lock (locker) FillUserRoles(Um.UserAffected);
                            return null;
                        // Обновлен справочник изменены объекты
                        case EventType.DataBaseNSI_SaveNSI:
                            NetAccess.MEventNSIInfo NSIe = AMODESEvent as NetAccess.MEventNSIInfo;
                            // Only a save of the Layers reference data rebuilds Layers; other
                            // reference saves are ignored. The sleep runs outside the lock, so
                            // other callers are not held during the pause.
                            if(NSIe!=null && NSIe.Type == NSIType.Layers)
                            {
                                //
                                // Небольшая пауза, чтобы справочник успел обновиться
                                //
                                System.Threading.Thread.Sleep(500);
                                lock (locker)
                                {
                                    List<ModesLayer> ls = adapterOptions.GetLayers();
                                    Layers[0] = ls.Where(layer => layer.Area == 0);
                                    Layers[1] = ls.Where(layer => layer.Area == 1);
                                }
                            }
                            return null;

                        default: return null;
                    }
                }
           }
            catch (Exception w) { Logger.LogWrite(ELevel.Error, ETaskType.BPProces, "OnMODESEvent: " + w.Message); }
            return null;
        }

        #region External method
        #region Shared method result 

        /// <summary>
        /// Проверка активности бизнес-процесса (используется таблицей Макетов)
        /// </summary>
        /// <param name="idBP"></param>
        /// <returns></returns>
        public bool IsBPAktive(int idBP)
        {
            // A process counts as active while at least one of its instance rows has a current or
            // a previous stage. The filter is a DataTable.Select expression built from the integer
            // id.
            lock (locker) return BPDataSet.Process.Select("idPH = " + idBP.ToString() + " AND ((idPS NOT IS NULL) OR (idPSPreview NOT IS NULL))").Length != 0;
        }

        
        /// <summary>
        /// Предоставление информации о БП в указанный промежут
        /// </summary>
        /// <param name="user"></param>
        /// <param name="dtStart"></param>
        /// <param name="dtEnd"></param>
        /// <param name="Session"></param>
        /// <returns></returns>

        public List<BPStationState> GetActiveBusinessProcess(string user, DateTime dtStart, DateTime dtEnd, string Session)
        {
            //Проверка необходимости получения БП- ЗАДЕЙСТВОВАНЫ ЛИ станции 
            List<BPStationState> BPS = new List<BPStationState>(10);

            // Both bounds must be UTC and fall exactly on a local day start; otherwise the call
            // logs and throws before taking the lock.
            if(dtStart.Kind != DateTimeKind.Utc || TimeConverter.SystemToLocalHqEx(dtStart).TimeOfDay.TotalMilliseconds != 0)
            {
                Logger.LogWrite(ELevel.Info, ETaskType.BPProces, "'GetActivBusinessProcess': Время dtStart должно быть в формате Utc и указывать на начало Московских суток " + dtStart.ToString());
                throw new Exception("'GetActivBusinessProcess': Время dtStart должно быть в формате Utc и указывать на начало Московских суток: " + dtStart.ToString());
            }
            if (dtEnd.Kind != DateTimeKind.Utc || TimeConverter.SystemToLocalHqEx(dtEnd).TimeOfDay.TotalMilliseconds != 0)
            {
                Logger.LogWrite(ELevel.Info, ETaskType.BPProces, "'GetActivBusinessProcess': Время dtEnd должно быть в формате Utc и указывать на начало Московских суток " + dtEnd.ToString());
                throw new Exception("'GetActivBusinessProcess': Время dtEnd должно быть в формате Utc и указывать на начало Московских суток: " + dtEnd.ToString());
            }

            lock (locker)
            {
                // A user with no rights entry gets an empty list. Otherwise one state per day is
                // made for each station in the user's rights that is in some process.
                Dictionary<int, UserStationRights> UStRigs = null;
                if (UserStationProcesses.TryGetValue(user, out UStRigs))
                {
                    // A do-while loop, so the dtStart day is always reported even when dtEnd is
                    // earlier. Equal bounds give exactly one day.
                    DateTime dt = dtStart;
                    do
                    {
                        StationProcesses sprcs = null;
                        foreach (KeyValuePair<int, UserStationRights> UStn in UserStationProcesses[user])
                            if (UStn.Value != null && StaionInProcess.TryGetValue(UStn.Key, out sprcs))
                            {
                                BusinessProcess bp = null;
                                ModesLayer lr = null;
                                // GetCurrentModelId picks the process for the station's current
                                // layer and the user's tasks. It returns -1100 when none fits, and
                                // then the lookup fails and bp stays null. lr receives the layer,
                                // or null.
                                if (!Model.TryGetValue(GetCurrentModelId(dt, UStn.Key, user, out lr), out bp)) bp = null;


                                List<DataSets.BusinessProcessesDataSet.ProcessRow> PRows = null;
                                DataSets.BusinessProcessesDataSet.ProcessRow PRow = null;
                                // Index 0 of the instance list is the current row for the
                                // station-day.
                                if (ProcessInstances.TryGetValue(getProcesKey(UStn.Key, dt), out PRows)
                                                && PRows.Count > 0) PRow = PRows[0];

                                BPStationState BPs = null;
                                // A row is reported as a running instance when it has a current
                                // stage, or when it is finished and its SendTask equals the task
                                // of the process picked for today. Any other case falls back to
                                // the picked process with no stage, or to -1.
                                if (PRow != null && (!PRow.IsidPSNull() || (!PRow.IsSendTaskNull() && bp != null && PRow.SendTask == (int)bp.Task)))
                                {
                                    // A row without its own process id takes the id of the process
                                    // picked for today.
                                    int idBP = PRow.IsidPHNull() ? bp.id : PRow.idPH;

                                    // For a finished row the row's process is kept only while the
                                    // station still belongs to it. Otherwise the picked process id
                                    // is used, or -1 when there is none.
                                    if (PRow.IsidPSNull())
                                    {
                                        bool isStationProcess = false;
                                        for (int bpI = 0; bpI < sprcs.Prcs.Count; bpI++)
                                            if (sprcs.Prcs[bpI].id == idBP)
                                            { isStationProcess = true; break; }
                                        if (!isStationProcess) idBP = bp == null ? -1 : bp.id;
                                    }

                                    BPs = new BPStationState(UStn.Key, idBP, dt)
                                    {
                                        IdStageCurrent = PRow.IsidPSNull() ? (int?)null : PRow.idPS,
                                        IdStageLast = PRow.IsidPSPreviewNull() ? (int?)null : PRow.idPSPreview,
                                        Mrid = PRow.IsmridNull() ? (Guid?)null : PRow.mrid,
                                        User = PRow.login,

                                        IsOutOfDate = (lr == null || bp == null) ? true : (PRow.IsidPHNull() ? false : (bp.id != PRow.idPH))
                                    };

                                    // A user lock shows the lock holder's name. A maket lock, or
                                    // no lock, shows the row's own description.
                                    BlockResult BlockType = IsBlock(BPs.IdInner, dt, Session);
                                    if (BlockType.IsBlock)
                                    {
                                        BPs.BlockType = BlockType.Type;
                                        BPs.Description = BlockType.Type == BPBlockType.LockUser ? BlockType.UserDesc : (PRow.IsdescriptionNull() ? string.Empty : PRow.description);
                                    }
                                    else
                                    {
                                        BPs.BlockType = BPBlockType.NoLock;
                                        BPs.Description = PRow.IsdescriptionNull() ? string.Empty : PRow.description;
                                    }
                                }
                                else if (bp != null)
                                {
                                    // No usable row: the picked process is shown as not started
                                    // and not out of date.
                                    BPs = new BPStationState(UStn.Key, bp.id, dt)
                                    {
                                        IdStageCurrent = null,
                                        IdStageLast = null,
                                        Mrid = null,
                                        User = string.Empty,
                                        IsOutOfDate = false
                                    };
                                    BlockResult BlockType = IsBlock(BPs.IdInner, dt, Session);
                                    if (BlockType.IsBlock)
                                    {
                                        BPs.BlockType = BlockType.Type;
                                        // PRow can be a row that did not qualify above, so its
                                        // description may still be shown under a maket lock.
                                        BPs.Description = BlockType.Type == BPBlockType.LockUser ? BlockType.UserDesc : (PRow == null || PRow.IsdescriptionNull() ? string.Empty : PRow.description);
                                    }
                                    else
                                    {
                                        BPs.BlockType = BPBlockType.NoLock;
                                        BPs.Description = string.Empty;
                                    }
                                }
                                else
                                    BPs = new BPStationState(UStn.Key, -1, dt);


                                ///
                                /// Отчет по макетам
                                ///
                                BPs.SendedMakets = GetSendedMakets(PRows);
                                // A not-started state whose process already had a maket sent for
                                // its task is shown as finished. IdStageLast is set to the last
                                // stage. Example: the picked process has three stages and a sent
                                // maket with the same task, so IdStageLast becomes the id of the
                                // third stage.
                                if (!BPs.IdStageCurrent.HasValue && !BPs.IdStageLast.HasValue && 
                                    BPs.SendedMakets != null && BPs.IdBP !=-1 && bp != null)
                                {
                                    if (BPs.IdBP == bp.id)
                                        for (int i = 0; i < BPs.SendedMakets.Length; i++)
                                            if (BPs.SendedMakets[i].Task == (int)bp.Task)
                                            {
                                                if (bp.Stages.Count > 0)
                                                {
                                                    BPs.IdStageLast = bp.Stages[bp.Stages.Count - 1].id;
                                                }
                                                break;
                                            }
                                }

                                BPS.Add(BPs);
                            }
                        // Steps one local calendar day: the date is moved to local time, a day is
                        // added there, and it is converted back to system time.
                        dt = TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(dt).AddDays(1));

                    } while (dt <= dtEnd);
                }

            }

            return BPS;
        }

        /// <summary>
        /// The single-station, single-day form of the loop body in GetActiveBusinessProcess, with
        /// the same branches. It throws when the user has no rights on the station and returns null
        /// when the station is in no process.
        /// </summary>
        public BPStationState GetBPStationStage(string user,  int idInner, DateTime dt, string Session)
        {
            //Проверка необходимости получения БП- ЗАДЕЙСТВОВАНЫ ЛИ станции 
            if (dt.Kind != DateTimeKind.Utc || TimeConverter.SystemToLocalHqEx(dt).TimeOfDay.TotalMilliseconds != 0)
            {
                Logger.LogWrite(ELevel.Info, ETaskType.BPProces, "GetBPStationStage: Время должно быть в формате Utc и указывать на начало Московских суток " + dt.ToString());
                throw new Exception("GetBPStationStage: Время должно быть в формате Utc и указывать на начало Московских суток");
            }

            lock (locker)
            {
                UserStationRights Rigth = null;
                Dictionary<int, UserStationRights> UStRigs = null;
                if (!UserStationProcesses.TryGetValue(user, out UStRigs) || !UStRigs.TryGetValue(idInner, out Rigth))
                throw new Exception("У пользователя нет прав на станцию");

                StationProcesses sprcs = null;
                if (StaionInProcess.TryGetValue(idInner, out sprcs))
                {
                    BusinessProcess bp = null;
                    ModesLayer lr = null;
                    if (!Model.TryGetValue(GetCurrentModelId( dt, idInner,user, out lr), out bp)) bp = null;


                    List<DataSets.BusinessProcessesDataSet.ProcessRow> PRows = null;
                    DataSets.BusinessProcessesDataSet.ProcessRow PRow = null;
                    if (ProcessInstances.TryGetValue(getProcesKey(idInner, dt), out PRows) && PRows.Count > 0) PRow = PRows[0];

                    BPStationState BPs = null;
                    if (PRow != null && (!PRow.IsidPSNull() || (!PRow.IsSendTaskNull()  && bp != null && PRow.SendTask == (int)bp.Task)))
                    {
                        int idBP = PRow.IsidPHNull() ? bp.id : PRow.idPH;

                        if (PRow.IsidPSNull())
                        {
                            bool isStationProcess = false;
                            for (int bpI = 0; bpI < sprcs.Prcs.Count; bpI++)
                                if (sprcs.Prcs[bpI].id == idBP)
                                { isStationProcess = true; break; }
                            if (!isStationProcess) idBP = bp == null ? -1 : bp.id;
                        }

                        BPs = new BPStationState(idInner, idBP, dt)
                        {
                            IdStageCurrent = PRow.IsidPSNull() ? (int?)null : PRow.idPS,
                            IdStageLast = PRow.IsidPSPreviewNull() ? (int?)null : PRow.idPSPreview,
                            Mrid = PRow.IsmridNull() ? (Guid?)null : PRow.mrid,
                            User = PRow.login,

                            IsOutOfDate = (lr == null || bp == null) ? true : (PRow.IsidPHNull() ? false : (bp.id != PRow.idPH))
                        };

                        BlockResult BlockType = IsBlock(BPs.IdInner, dt, Session);
                        if (BlockType.IsBlock)
                        {
                            BPs.BlockType = BlockType.Type;
                            BPs.Description = BlockType.Type == BPBlockType.LockUser ? BlockType.UserDesc : (PRow.IsdescriptionNull() ? string.Empty : PRow.description);
                        }
                        else
                        {
                            BPs.BlockType = BPBlockType.NoLock;
                            BPs.Description = PRow.IsdescriptionNull() ? string.Empty : PRow.description;
                        }
                    }
                    else if (bp != null)
                    {
                        BPs = new BPStationState(idInner, bp.id, dt)
                        {
                            IdStageCurrent = null,
                            IdStageLast = null,
                            Mrid = null,
                            User = string.Empty,
                            IsOutOfDate = false
                        };
                        BlockResult BlockType = IsBlock(BPs.IdInner, dt, Session);
                        if (BlockType.IsBlock)
                        {
                            BPs.BlockType = BlockType.Type;
                            BPs.Description = BlockType.Type == BPBlockType.LockUser ? BlockType.UserDesc : (PRow == null || PRow.IsdescriptionNull() ? string.Empty : PRow.description);
                        }
                        else
                        {
                            BPs.BlockType = BPBlockType.NoLock;
                            BPs.Description = string.Empty;
                        }
                    }
                    else
                        BPs = new BPStationState(idInner, -1, dt);

                    ///
                    /// Отчет по макетам
                    ///
                    BPs.SendedMakets = GetSendedMakets(PRows);
                    if (!BPs.IdStageCurrent.HasValue && !BPs.IdStageLast.HasValue && 
                        BPs.SendedMakets != null && BPs.IdBP != -1 && bp != null)
                    {
                        if (BPs.IdBP == bp.id)
                            for(int i =0; i < BPs.SendedMakets.Length; i++)
                            if (BPs.SendedMakets[i].Task == (int) bp.Task)
                            {
                                if (bp.Stages.Count > 0)
                                {
                                    BPs.IdStageLast = bp.Stages[bp.Stages.Count - 1].id;
                                }
                                    break;
                            }
                    }
                    return BPs;
                }
                else return null;
            }
        }

        #region BP_New
        /// <summary>
        /// Проверка на наличие бизнес-процесса
        /// </summary>
        /// <param name="inners">Список станций</param>
        /// <param name="Task">Этап бизнесс-процесса - ModesTaskType</param>
        /// <returns></returns>
        public int[] CheckStationsInBProcess(int[] inners, int Task)
        {
            // Returns the inner codes, in input order, of stations that belong to an enabled
            // process of the given task. Each input entry is added at most once, but a code
            // repeated in inners is returned again. Unknown stations are left out.
            List<int> RInners = new List<int>();

            StationProcesses sprcs = null;
            lock (locker)
                foreach (int inner in inners)
                    if (StaionInProcess.TryGetValue(inner, out sprcs))
                    {
                        foreach (BusinessProcess bp in sprcs.Prcs)
                            if (((int)bp.Task).Equals(Task))
                            {
                                RInners.Add(inner); break;
                            }
                    }
            return RInners.ToArray();
        }

        public BlockResult IsStationLockAtDate(int inner, DateTime dt, string Session)
        {
            lock (locker)
            {
                // The lock check alone, taken under the lock for outside callers.
                return IsBlock(inner, dt, Session);
            }
        }
        #endregion BP_New
        /// <summary>
        /// Список станций готовых к отправки где нет блокировки
        /// </summary>
        /// <returns></returns>
        public List<BPStationState> GetSendAbleProcesses(DateTime dtFrom, DateTime dtTo, ModesTaskType TargetTask, string Session, string UserLogin, ref List<RefreshBP> refresh)
        {
            // Reports, for each day and each station of the user, whether a send of task
            // TargetTask may go ahead. CanBPMaketOperation is called with LockUser, so each
            // station that passes is also locked for this session and gets a notice in refresh. If
            // dtFrom is after dtTo, the result is empty.
            List<BPStationState> BPSs = new List<BPStationState>();
            if (refresh == null) refresh = new List<RefreshBP>();
            lock (locker)
            {
                Dictionary<int, UserStationRights> UStRigs = null;
                DateTime dt = dtFrom;
                if (UserStationProcesses.TryGetValue(UserLogin, out UStRigs))
                    while (dt <= dtTo)
                    {
                        foreach (KeyValuePair<int, UserStationRights> L in UStRigs)
                            if (!L.Value.Task.Contains(TargetTask))
                            {
                                // No right on the planning task marks the station LockTask without
                                // looking at any process.
                                BPSs.Add(new BPStationState(L.Key, -1, dt) { BlockType = BPBlockType.LockTask, Description = "Нет прав на этап планирования " + ModesUtils.ModesTaskToString(TargetTask) });
                            }
                            else
                            {
                                DataSets.BusinessProcessesDataSet.ProcessRow p = null;
                                // The station's own process must be at its send stage, with the
                                // user on that stage and no lock by another session. Stations with
                                // no process of that task pass with p left null.
                                ResultOperation op = CanBPMaketOperation(L.Key, TargetTask, dt, UserLogin, Session, null, BPBlockType.LockUser, ref refresh, out p);
                                if (!op.Completed) BPSs.Add(new BPStationState(L.Key, -1, dt)
                                {
                                    BlockType = BPBlockType.LockUser,
                                    Description = op.CompletedMessage
                                });
                                else
                                {
                                    // Passing with no maket linked reports NoLock.
                                    if (p == null || p.IsmridNull()) BPSs.Add(new BPStationState(L.Key, -1, dt) { BlockType = BPBlockType.NoLock, Description = null });
                                    else
                                    {
                                        // When a group maket is linked, the check is repeated for
                                        // every station of that maket, and each passing station is
                                        // locked for this session as well. LockByMaket is reported
                                        // when all pass, and LockUser with the first refusal text
                                        // otherwise.
                                        ResultOperation ChBlock = MaketOperationRights(true, p.mrid, TargetTask, dt, UserLogin, Session, BPBlockType.LockUser, ref refresh);
                                        BPSs.Add(new BPStationState(L.Key, -1, dt)
                                        {
                                            BlockType = ChBlock.Completed ? BPBlockType.LockByMaket : BPBlockType.LockUser,
                                            Description = "Ограничение группового макета: " + ChBlock.CompletedMessage
                                        });
                                    }
                                }

                            }
                        dt = TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(dt).AddDays(1));
                    }
            }

            return BPSs;

        }
        /// <summary>
        /// Удаление группового макета
        /// </summary>
        /// <param name="DtTarget">Дата - по станции</param>
        /// <param name="idInner">Станция</param>
        /// <param name="Session">Сессия</param>
        /// <param name="UserLogin">Логин пользователя</param>
        /// <returns></returns>
        public List<RefreshBP> DeleteMaket(DateTime DtTarget, int idInner, string Session, string UserLogin)
        {
            // Unlinks a group maket from all station-days that carry it and then deletes the
            // maket. The station itself must have a current process row. A row without a maket
            // returns no notices.
            List<RefreshBP> refresh = new List<RefreshBP>();
            lock (locker)
            {
                if (DtTarget.Kind != DateTimeKind.Utc || TimeConverter.SystemToLocalHqEx(DtTarget).TimeOfDay.TotalMilliseconds != 0)
                {
                    Logger.LogWrite(ELevel.Info, ETaskType.BPProces, "DeleteMaket: Время должно быть в формате Utc и указывать на начало Московских суток " + DtTarget.ToString());
                    throw new Exception("DeleteMaket: Время должно быть в формате Utc и указывать на начало Московских суток: " + DtTarget.ToString());
                }

                //Для станции с сссылкой на БП
                string Key = getProcesKey(idInner, DtTarget);
                List<DataSets.BusinessProcessesDataSet.ProcessRow> PRows;
                DataSets.BusinessProcessesDataSet.ProcessRow PRow = null;

                // GetCurrentProcess also hides a finished row whose task does not match today's
                // layer, so such a station-day is treated as having no process and the call
                // throws.
                if (!(GetCurrentProcess(idInner, DtTarget, out PRows, out PRow) && PRow != null)) throw new Exception(string.Format("По станции {0} не идёт не запущен БП на дату {1}.",UtilityEquipments53500.GetEquipmentDescriptionByInner(idInner,DtTarget), TimeConverter.SystemToLocalHqEx(DtTarget)));
                if (PRow.IsmridNull()) return refresh;

                List<DataSets.BusinessProcessesDataSet.ProcessRow> DelRows = new List<DataSets.BusinessProcessesDataSet.ProcessRow>();
                DelRows.Add(PRow);

                PRows = new List<DataSets.BusinessProcessesDataSet.ProcessRow>();
                Guid mrid = PRow.mrid;
                // Every row with a process, a current stage and this maket id is collected and
                // checked. The station's own row is included when it has a current stage.
                foreach (DataRow row in BPDataSet.Process)
                {
                    DataSets.BusinessProcessesDataSet.ProcessRow PRow_T = (DataSets.BusinessProcessesDataSet.ProcessRow)row;
                    if (!PRow_T.IsidPHNull() && !PRow_T.IsidPSNull() && !PRow_T.IsmridNull() && PRow_T.mrid == mrid)
                    {
                        if (!PRows.Contains(PRow_T)) PRows.Add(PRow_T);
                        // Each row must be locked by this session, and ToMaketDeleteCheck releases
                        // that lock. The first failing row stops the whole operation with its
                        // message.
                        string ErMess = ToMaketDeleteCheck(DtTarget, Session, UserLogin, PRow_T);
                        if (ErMess != null) throw new Exception(ErMess);
                        DelRows.Add(PRow_T);
                        refresh.Add(new RefreshBP(EventType.BPStationMessageInfo, PRow_T.innerStation, DtTarget, -1, -1, "Удаление группового макета", null));
                    }
                }
                // The link and description are changed only in memory until SaveProcessChanges
                // writes them.
                foreach (DataSets.BusinessProcessesDataSet.ProcessRow PRowItem in PRows)
                {
                    PRowItem.SetmridNull();
                    PRowItem.description = "Созданный макет удалён";
                }
                ResultOperation r = SaveProcessChanges();
                // RejectChanges puts the edited rows back as they were before this call, so the
                // cache matches the database when the save fails.
                if (!r.Completed) { foreach (DataSets.BusinessProcessesDataSet.ProcessRow PRowItem in PRows) PRowItem.RejectChanges(); throw new Exception(r.CompletedMessage); }

                // The maket rows are deleted only after the links are saved, and RemoveMakets
                // raises InternalEvent with the id.
                RemoveMakets(new Guid[] { mrid});
            }

            return refresh;

        }

        /// <summary>
        /// Проверка измнения базы в связи с удалением макета
        /// </summary>
        /// <param name="PRow"></param>
        /// <returns></returns>
        private string ToMaketDeleteCheck(DateTime DtTarget, string Session, string UserLogin, DataSets.BusinessProcessesDataSet.ProcessRow PRow)
        {

            // Returns null when the row may be unlinked, or the first failure text. The order is:
            // locked by this session, maket linked, stage running, process known, then user rights
            // on that stage. The session's lock is released as soon as the first check passes,
            // whatever the later checks return.
            BlockResult bRes = IsBlock(PRow.innerStation, DtTarget, Session);
            if (!bRes.IsBlock || !bRes.ThisSession) return "Процесс должен быть заблокированным";
            BlockedProcessByUser.Remove(getProcesKey(PRow.innerStation, DtTarget));

            if (PRow.IsmridNull()) return string.Format("Со станцией {0} на дату {1} нет связанного через макета.", PRow.innerStation, TimeConverter.SystemToLocalHqEx(DtTarget));
            if (PRow.IsidPSNull()) return string.Format("Для станции {0} на дату {1} БП завершен.",PRow.innerStation, TimeConverter.SystemToLocalHqEx(DtTarget));

            BusinessProcess bp = null;
            if (PRow.IsidPHNull() || !Model.TryGetValue(PRow.idPH, out bp)) return string.Format("Для станции {0} на дату {1} бизнес-процесс неопределён.", PRow.innerStation, TimeConverter.SystemToLocalHqEx(DtTarget));
            BusinessStage bStg = bp.GetStage(PRow.idPS);
            if (!bStg.HasUserRigth(UserLogin)) return string.Format("У пользователя нет прав на текущий этап БП по станции {0} на дату {1}.", UtilityEquipments53500.GetEquipmentDescriptionByInner(PRow.innerStation, DtTarget), TimeConverter.SystemToLocalHqEx(DtTarget));

            return null;
        }


        /// <summary>
        /// Проверка может ли выполняться переданная операция с макетом  по участивующим бизнес-процессам
        /// </summary>
        /// <param name="Mrid"></param>
        /// <param name="Task"></param>
        /// <param name="dtTarget">Дата мкакета</param>
        /// <param name="Session"></param>
        /// <returns></returns>
        public ResultOperation MaketOperationRights(bool AllowForBP, Guid Mrid, ModesTaskType Task, DateTime dtTarget, string user, string Session, BPBlockType Lock, ref List<RefreshBP> UpdatetdBP)
        {
            // Finds all stations of the maket through its object rows. The user must have rights
            // with this task on each of them, or the first failing station is named in the
            // refusal. The session is then registered. With AllowForBP each station also goes
            // through CanBPMaketOperation, which stops at the first refusal. Stations checked
            // before that refusal keep any lock set for them. A maket with no object rows passes.
            lock (locker)
            {
                if (UpdatetdBP == null) UpdatetdBP = new List<RefreshBP>();
                Dictionary<int, UserStationRights> UStRigs = null;
                UserStationRights UStR = null;

                if (!UserStationProcesses.TryGetValue(user, out UStRigs))
                    return new ResultOperation() { Completed = false, CompletedMessage = "Пользователю не хватает прав на выполнение операции." };

                List<int> Inners = new List<int>();
                foreach (DataRow R in managerMaket.GetMaketsInfragibleObjects(new[] { Mrid }).Rows)
                {
                    int Inner = (int)R[1];
                    if (!UStRigs.TryGetValue(Inner, out UStR) || !UStR.Task.Contains(Task))
                        return new ResultOperation() { Completed = false, CompletedMessage = string.Format("Пользователю не хватает прав на выполнение операции по станции {0}.",UtilityEquipments53500.GetEquipmentDescriptionByInner(Inner, DateTime.UtcNow)) }; 
                    Inners.Add(Inner);
                }
                SetSession(user, Session);


                DataSets.BusinessProcessesDataSet.ProcessRow PR = null;

                if (AllowForBP)
                    foreach (int Inner in Inners)
                    {
                        ResultOperation r = CanBPMaketOperation(Inner, Task, dtTarget, user, Session, Mrid, Lock, ref UpdatetdBP, out PR);
                        if (!r.Completed) return r;
                    }
            }

            return new ResultOperation() { Completed = true };
        }

        /// <summary>
        /// Проверка прав пользователя на действия с макетом по отношению к элементу БП
        /// </summary>
        /// <param name="idInner"></param>
        /// <param name="Task"></param>
        /// <param name="dtTarget"></param>
        /// <param name="UserLogin"></param>
        /// <param name="Session"></param>
        private ResultOperation CanBPMaketOperation(int idInner, ModesTaskType Task, DateTime dtTarget, string UserLogin, string Session, Guid? Mrid, BPBlockType Lock, ref List<RefreshBP> UpdatetdBP, out DataSets.BusinessProcessesDataSet.ProcessRow PRow)
        {
            // Checks the station's processes of the given task. setModel refuses two enabled
            // processes of one task on a station, so this normally acts on one. The checks are: a
            // running row exists for the station-day; it belongs to this process; its stage is a
            // send stage; the user is on that stage; the maket link matches; and no other session
            // holds a lock. On success the lock given by Lock is set. A station with no matching
            // process passes with PRow left null.
            PRow = null;
            List<DataSets.BusinessProcessesDataSet.ProcessRow> PRows = null;
            StationProcesses sprcs = null;
            if (StaionInProcess.TryGetValue(idInner, out sprcs))
                foreach (BusinessProcess b in sprcs.Prcs)
                {
                     if (b.Task != Task) continue;
                    ///
                    /// Проверки, что макет/задание соответствует БП
                    ///
                    string Key = getProcesKey(idInner, dtTarget);
                    BusinessStage Stage = null;
                    // PRow is assigned inside the condition, so the out value is already set even
                    // when this check fails.
                    if (!ProcessInstances.TryGetValue(Key, out PRows) || PRows.Count == 0 || (PRow = PRows[0]) == null || PRow.IsidPHNull() || PRow.IsidPSNull())
                        return new ResultOperation() { Completed = false, CompletedMessage = string.Format("По станции {0} должен быть пройден БП '{1}' до этапа отправки ", UtilityEquipments53500.GetEquipmentDescriptionByInner(idInner, dtTarget) , b.Description) };
                    if (!b.id.Equals(PRow.idPH))
                    {
                        BusinessProcess BPrej = null;
                        if (Model.TryGetValue(PRow.idPH, out BPrej)) return new ResultOperation() { Completed = false, CompletedMessage = string.Format("По станции {0} выплняется бизнес-процесс {1} этапа {2}, хотя ожидается {3}", UtilityEquipments53500.GetEquipmentDescriptionByInner(idInner, dtTarget), BPrej.Description, ModesUtils.ModesTaskToString(BPrej.Task), b.Description) };
                        return new ResultOperation() { Completed = false, CompletedMessage = string.Format("По станции {0} должен выплняться ожидается {1}", UtilityEquipments53500.GetEquipmentDescriptionByInner(idInner, dtTarget), b.Description) }; 
                    }

                    if (!(Stage = b.GetStage(PRow.idPS)).IsSend)
                        return new ResultOperation() { Completed = false, CompletedMessage = string.Format("По станция {0} БП '{1}' не находится на этапе отправки(текущий: {2})", UtilityEquipments53500.GetEquipmentDescriptionByInner(idInner, dtTarget), b.Description, Stage.Description) }; 


                        ///
                        /// Определение участие пользователя и блокировки
                        ///
                    if (!Stage.HasUserRigth(UserLogin))
                    return new ResultOperation() { Completed = false, CompletedMessage = string.Format("По станция {0} не прав на текущий этап '{1}' бизнес-процесса '{2}'", UtilityEquipments53500.GetEquipmentDescriptionByInner(idInner, dtTarget), Stage.Description, b.Description) }; 


                    // A maket id was given but the row links none.
                    if (PRow.IsmridNull() & Mrid.HasValue)
                        return new ResultOperation() { Completed = false, CompletedMessage = string.Format("БП {0} по станции {1} не связан существующим макетом", b.Description, UtilityEquipments53500.GetEquipmentDescriptionByInner(idInner, dtTarget)) };

                    // The row links a different maket than the one given.
                    if (!PRow.IsmridNull() && Mrid.HasValue && Mrid.Value != PRow.mrid)
                        return new ResultOperation() { Completed = false, CompletedMessage = string.Format("БП {0} по станции {1} связан c иным макетом", b.Description, UtilityEquipments53500.GetEquipmentDescriptionByInner(idInner, dtTarget)) };

                    ///
                    /// Блокировка другой сессией запрещает операцию
                    ///
                    BlockResult LockRes =  IsBlock(idInner, dtTarget, Session);
                    // A maket lock always has ThisSession false, so any maket lock on the
                    // station-day refuses the operation. A user lock refuses only when it belongs
                    // to another session.
                    if (LockRes.IsBlock & !LockRes.ThisSession)
                        return new ResultOperation() { Completed = false, CompletedMessage = LockRes.Type == BPBlockType.LockUser ? "Бизнесс-процесс заблокирован пользователем " + LockRes.UserDesc : "Бизнесс-процесс заблокирован" };

                    // A maket lock is recorded only when a maket id is given, and a user lock only
                    // for LockUser. Any other combination passes without locking anything.
                    if (Lock == BPBlockType.LockByMaket & Mrid.HasValue)
                    {
                        if ( BlockedProcessByMaket.ContainsKey(Key)) BlockedProcessByMaket [Key] = Mrid.Value;
                        else BlockedProcessByMaket.Add(Key, Mrid.Value);
                        UpdatetdBP.Add(new RefreshBP(EventType.BPStationMessageInfo, idInner, dtTarget, -12, -10, null, null));
                    }else if (Lock == BPBlockType.LockUser) 
                    {
                        if (BlockedProcessByUser.ContainsKey(Key)) BlockedProcessByUser[Key] = Session;
                        else BlockedProcessByUser.Add(Key, Session);
                        UpdatetdBP.Add (new RefreshBP(EventType.BPStationMessageInfo, idInner, dtTarget, -12, -10, null, null));
                    }
                }
            return new ResultOperation() { Completed = true };
        }

        public RefreshBP BlockProcess(int inner, DateTime dt, string Session, string user, ModesTaskType? idTask )
        {
            // SetSession takes the lock itself, so the session is registered before the block is
            // tried.
            SetSession(user, Session);
            lock (locker)
                return blockProcessBySession(inner, dt, Session, user, idTask);
        }

        public IList<RefreshBP> UnBlockProcessByUser(int? inner, DateTime dt, string Session, string user, bool Forced = false)
        {
            SetSession(user, Session);
            lock (locker)
            {
                // A null station releases every user lock held by this session across all
                // station-days.
                if (!inner.HasValue) return unBlockAllProcessByUser(Session);
                return new RefreshBP[] {unBlockProcessByUser( inner.Value, dt, Session,user, Forced)};
            }
        }


        /// <summary>
        /// Остановка бизнес-процесса
        /// </summary>
        public ResultOperation StopBP( int idBP, ModesUserInfo UI)
        {
            // Needs SetProgram or BPConfig, and CanUserChangeBP on the stored process. Running
            // rows of the process are deleted and their locks cleared, and their maket ids are
            // collected. Finished rows only lose their previous stage. The head is disabled and
            // the whole dataset is saved.
            ResultOperation OpRes =new ResultOperation(){Completed = true};
            lock (locker)
            {
                if (!UI.IsRoles(AuthRoles.BPConfig))
                    if (!UI.IsRoles(AuthRoles.SetProgram)) throw new Exception("Пользователь должен быть администратором");


                BusinessProcess bp = null;
                if (Model.TryGetValue(idBP, out bp))
                    if (CanUserChangeBP(bp, UI))
                    {


                        List<RefreshBP> refresh = new List<RefreshBP>();
                        string AddMes = "Бизнес-процесс прекращён администратором: " + UI.Login;
                        List<Guid> RemovedMakets = new List<Guid>();

                        // The filter matches the active rows used by IsBPAktive: a current or a
                        // previous stage.
                        foreach (DataRow row in BPDataSet.Process.Select(" idPH = " + idBP + " AND ((idPS NOT IS NULL) OR (idPSPreview NOT IS NULL))"))
                        {
                            DataSets.BusinessProcessesDataSet.ProcessRow rows = (DataSets.BusinessProcessesDataSet.ProcessRow)row;

                            if (!rows.IsidPSNull())
                            {
                                string Key = getProcesKey(rows.innerStation, rows.dt);
                                BlockedProcessByUser.Remove(Key);
                                BlockedProcessByMaket.Remove(Key);

                                if (!rows.IsmridNull()) RemovedMakets.Add(rows.mrid);
                                // Delete marks the row for removal; it leaves the table only when
                                // the save commits.
                                rows.Delete();
                            }
                            else if (!rows.IsidPSPreviewNull())
                            {
                                rows.SetidPSPreviewNull();
                            }
                        }


                        DataSets.BusinessProcessesDataSet.ProcessHeadRow[] HeadRows =  BPDataSet.ProcessHead.Select(" id = " + idBP) as DataSets.BusinessProcessesDataSet.ProcessHeadRow[];
                        if (HeadRows !=null && HeadRows.Length != 0) HeadRows[0].enabled = false;
                        Dictionary<int, BusinessProcessesManagerSql.UpdDescriber> Errors = null;
                        OpRes = BPM.SaveBusinessProcessesDataProcess(BPDataSet, ref Errors);
                        // FillDBCash reloads the dataset from the database after the save, so
                        // after a failed save the in-memory edits are replaced by the stored
                        // state. The makets are deleted only when the save succeeded.
                        FillDBCash();

                        if (OpRes.Completed) RemoveMakets(RemovedMakets.ToArray());
                    }
                    else { OpRes.Completed = false; OpRes.CompletedMessage = "У пользователя недостаточно прав для остановки бизнес-процесса"; }
            }
            return OpRes;
        }


        /// <summary>
        /// Выгрузка информации
        /// </summary>
        /// <param name="Session"></param>
        public List<RefreshBP> TerminateClient(string Session)
        {
            // Drops the session and every user lock it held, and returns a rollback notice for
            // each lock key that GetBP can parse. Maket locks are not touched.
            List<RefreshBP> refresh = new List<RefreshBP> ();
            lock (locker)
            {
                User_Session.Remove(Session);

                List<string> RKeys = new List<string>();
                // Keys are gathered first because removing from a Dictionary while enumerating it
                // throws.
                foreach (KeyValuePair<string, string> KVP in BlockedProcessByUser)
                    if (KVP.Value.Equals(Session))RKeys.Add(KVP.Key);
                
                foreach (string RK in RKeys)
                {
                    BlockedProcessByUser.Remove(RK);
                    RefreshBP r = GetBP(RK, EventType.BPMessageRallBackFailure, -10, -10, null, null);
                    if (r != null) refresh.Add(r);
                }
                
            }
            return refresh;
        }

        /// <summary>
        /// Если пользователь имеет право редактировать проекты и может запустить БП по станции, вернем true и запускаем бизнес проект
        /// </summary>
        /// <param name="inner"></param>
        /// <param name="dt"></param>
        /// <param name="user"></param>
        public ResultOperation StartIfUserHasRigthToEdit(int inner, DateTime dt, string user, List<RefreshBP> NotifyList)
        {
            // Decides whether the user may edit data for the station-day and, where nothing runs
            // yet, starts the matching process at its first stage. Any lock refuses. A station in
            // no process, a day with no process of the layer's task, or a station whose process
            // list is empty all return success without doing anything.
            lock (locker)
            {
                // A null session makes ThisSession false, so even a lock held by the calling
                // user's own session refuses.
                BlockResult bRes = IsBlock(inner, dt, null);
                if (bRes.IsBlock) return new  ResultOperation() {Completed= false, CompletedMessage = string.Format("Связанный бизнес-процесс заблокирован другим пользователем ({0})",bRes.UserDesc) };


                StationProcesses sprcs = null;
                if (StaionInProcess.TryGetValue(inner, out sprcs))
                {
                    #region Проверка на текущий процесс
                    ///Проверка на текущий процесс 
                    int? idPH = null, idPS = null;
                    List<DataSets.BusinessProcessesDataSet.ProcessRow> PRows;
                    DataSets.BusinessProcessesDataSet.ProcessRow PRow ;
                    // GetCurrentProcess hides a finished row whose task does not match the layer,
                    // so such a row reads as no process and the start path below is taken.
                    GetCurrentProcess(inner, dt, out PRows, out PRow);
                    if( PRow != null)
                    {
                        if (!PRow.IsidPHNull()) idPH = PRow.idPH;
                        if (!PRow.IsidPSNull()) idPS = PRow.idPS;

                    }

                    if (idPH.HasValue)
                    {
                        // A running stage must allow editing, and the user must be on it. A
                        // finished process refuses outright.
                        if (idPS.HasValue)
                        {
                           BusinessStage Stage =  Model[idPH.Value].GetStage(idPS.Value);
                        if (!Stage.IsEdit)
                            {
                                return new ResultOperation()
                                {
                                    Completed = false,
                                    CompletedMessage = string.Format("Текущий этап ({0}) бизнес-процесса ({1})\n не предполагает редактирования данных", Stage.CorrectName, Model[idPH.Value].CorrectName)
                                };
                            }
                            else if (!Stage.HasUserRigth(user))
                            {
                                return new ResultOperation()
                                {
                                    Completed = false,
                                    CompletedMessage = string.Format("Пользователь не имеет прав на текущий этап ({0}) запущенного бизнес-процесса ({1})", Stage.CorrectName, Model[idPH.Value].CorrectName)
                                };
                            }

                            //Бизнес-процесс уже запущен, добавлять данные можно
                            return new ResultOperation() { Completed = true };

                        }
                        else return new ResultOperation()
                            {
                                Completed = false,
                                CompletedMessage = string.Format("Актуальный бизнес-процесс ({0}) завершён", Model[idPH.Value].CorrectName)
                            };
                    }

                    #endregion Проверка на текущий процесс

                    #region Проверка на список доступных процессов
                    if(sprcs.Prcs.Count == 0) return new ResultOperation() { Completed = true };
                    // No current layer for the station's area means planning for that day is over.
                    ModesLayer Layer = CurrentLayerUtil.GetCurrentLayer(dt, Layers[sprcs.idArea], 0); if (Layer == null)
                    {
                            return new ResultOperation()
                            {
                                Completed = false,
                                CompletedMessage = "Планирование завершено"
                            };
                        };


                    foreach (BusinessProcess Proc in sprcs.Prcs)
                        if (Proc.Enabled)
                        {
                            // Only the first enabled process whose task matches the layer's task
                            // is considered, because the block below always returns.
                            if ((int)Proc.Task != Layer.IdTask) continue;
                            string ErrMess = null;
                            // GetNextStage(-1) is used throughout as the first stage of the
                            // process.
                            BusinessStage Stage = Proc.GetNextStage(-1);
                            if (Stage.HasUserRigth(user))
                            {
                                UserStationRights USR = null; Dictionary<int, UserStationRights> USRs = null;
                                if (UserStationProcesses.TryGetValue(user, out USRs) && USRs.TryGetValue(inner, out USR) && USR != null)
                                {
                                    try
                                    {
                                        ///
                                        /// Переход на первый этап
                                        ///
                                        NotifyList.Add(setBPStationStage(user, inner, Stage.id, dt, null, "Автоматический запуск бизнес-процесса", Proc.id, USR.BPWrite.Contains(Proc.id), false));
                                        return new ResultOperation() { Completed = true };
                                    }
                                    catch(Exception E)
                                    {
                                        ErrMess = E.Message;
                                    }
                                    
                                }

                            }
                            return new ResultOperation()
                            {
                                Completed = false,
                                CompletedMessage = ErrMess ?? string.Format("У Вас нет прав на текущий этап ({0}) актуального бизнес-процесса ({1}) на этап {2}", Stage.CorrectName, Proc.CorrectName, ModesUtils.ModesTaskToString((ModesTaskType)Layer.IdTask))
                            };

                        }

                    #endregion Проверка на список доступных процессов
            
                    return new ResultOperation() { Completed = true };
                }
        
            }
                return new  ResultOperation() {Completed = true};

        }

        public RefreshBP SetBPStationStage(string user, string Session, int idInner, int idStage, DateTime dt, string Commnet, Guid? Maket, int idPH)
        {
            // The date must be UTC and fall on a local day start, like the other entry points that
            // take a day.
            if (dt.Kind != DateTimeKind.Utc || TimeConverter.SystemToLocalHqEx(dt).TimeOfDay.TotalMilliseconds != 0)
            {
                Logger.LogWrite(ELevel.Info, ETaskType.BPProces, "SetBPStationStage: Время должно быть в формате Utc и указывать на начало Московских суток " + dt.ToString());
                throw new Exception("SetBPStationStage: Время должно быть в формате Utc и указывать на начало Московских суток: " + dt.ToString());
            }

            lock (locker)
            {
                // The caller's session must hold the user lock. The lock is released before the
                // rights checks, so it is gone even if the move then fails.
                BlockResult BlockType = IsBlock(idInner, dt, Session);
                if (!BlockType.IsBlock || !BlockType.ThisSession) throw new Exception("Процесс должен быть заблокированным");
                BlockedProcessByUser.Remove(getProcesKey(idInner, dt));

                UserStationRights Rigth = null;
                Dictionary<int, UserStationRights> UStRigs = null;
                if (!UserStationProcesses.TryGetValue(user, out UStRigs) || !UStRigs.TryGetValue(idInner, out Rigth) || Rigth == null )
                {
                    throw new Exception("У пользователя нет прав на участие в бизнес-процессе");
                }

                // Write right comes from BPWrite for the given process, and view right from the
                // info-user flag.
                return setBPStationStage(user, idInner, idStage, dt, Maket, Commnet, idPH, Rigth.BPWrite.Contains(idPH), Rigth.IsInfoUser);
            }
        }

        /// <summary>
        /// Deletes the station-day's running or finished instance row. The session must hold the
        /// lock, which is released first. The user needs HasUserRigth on the row and full rights on
        /// its process. Any maket linked to the row is deleted after a successful save, and the
        /// pending automatic change for the key is dropped whatever the save result.
        /// </summary>
        public ResultOperation DeleteBPByDay(string user, string Session, int idInner, DateTime dt, out RefreshBP BPdesc)
        {
            BPdesc = null;
            if (dt.Kind != DateTimeKind.Utc || TimeConverter.SystemToLocalHqEx(dt).TimeOfDay.TotalMilliseconds != 0)
            {
                Logger.LogWrite(ELevel.Info, ETaskType.BPProces, "DeleteBPByDay: Время должно быть в формате Utc и указывать на начало Московских суток "+ dt.ToString());
                throw new Exception("DeleteBPByDay: Время должно быть в формате Utc и указывать на начало Московских суток:" + dt.ToString());
            }

            lock (locker)
            {
                BlockResult BlockType = IsBlock(idInner, dt, Session);
                if (!BlockType.IsBlock || !BlockType.ThisSession) throw new Exception("Процесс должен быть заблокированным");
                string Key = getProcesKey(idInner, dt);
                BlockedProcessByUser.Remove(Key);

                List<DataSets.BusinessProcessesDataSet.ProcessRow> PRows;
                DataSets.BusinessProcessesDataSet.ProcessRow PRow = null;
                if (!(GetCurrentProcess(idInner, dt, out PRows, out PRow) && PRow != null)) throw new Exception(string.Format("На {0} бизнес-процесс по станции {1} не запущен.", TimeConverter.SystemToLocalHqEx(dt).ToShortDateString(), UtilityEquipments53500.GetEquipmentDescriptionByInner(idInner, dt)));

                BPStationDescription Path = null;
                ResultOperation r = null;
                if (!(r = HasUserRigth(PRow, idInner, dt, user, out Path)).Completed)
                    throw new Exception(  r.CompletedMessage);


                BusinessProcess bp = null;
                // GetCurrentModelId returns the row's own process id when the row has one.
                if (!Model.TryGetValue(GetCurrentModelId(PRow, dt, idInner, user), out bp) || !bp.HasFullRigth(user))
                        throw new Exception( "У пользователя не хватает прав на остановку процесса " + (bp == null ? null : bp.CorrectName));

                Guid? Mrid = null;
                // The notice is built before the row is deleted, while Path still describes the
                // process.
                BPdesc = new RefreshBP (EventType.BPMessageRallBackFailure, idInner, dt, null, bp.id, Path.GetMessage("Бизнес-процесс прекращён."), null);

                if (!PRow.IsmridNull()) Mrid = PRow.mrid;

                PRow.Delete();

                ResultOperation RRs = SaveProcessChanges();
                // RejectChanges on a row marked deleted restores it, so a failed save leaves the
                // instance in place.
                if (!RRs.Completed) PRow.RejectChanges(); else if (Mrid.HasValue) RemoveMakets(new Guid[] { Mrid.Value });

                setAutoChange(Key, null);
                return RRs;
            }
        }

        /// <summary>
        /// Остановка сервера
        /// </summary>
        public void Stop()
        {
            // Unhooks, stops and disposes the timer and sets it to null. A later setAutoChange
            // call would create a new timer.
            if (autoEndTimer != null)
            {
                autoEndTimer.Stop();
                autoEndTimer.Elapsed -= autoEndTimer_Elapsed;
                autoEndTimer.Dispose();
                autoEndTimer = null;
            }
        }
        #endregion Shared method result
        #endregion External method

        #region DB method
        #region Shared method result 

        /// <summary>
        /// Заполняет кэш ОО
        /// </summary>
        private void FillDBCash()
        {
            // Reloads the dataset from the start of the local day fourteen days before now, then
            // rebuilds Model. getModel also rebuilds ProcessInstances, BPWrite and StationBpWUser.
            // StaionInProcess is then rebuilt from enabled processes. Maket locks and timers are
            // rebuilt from running rows, while user locks in BlockedProcessByUser are kept.
            BPDataSet = BPM.GetBusinessProcessesData(TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(DateTime.UtcNow).Date.AddDays(-14)));
            Model = getModel().ToDictionary(process => process.id);

            ///Описание возможных процессов по станциям
            /// 
            if (StaionInProcess == null) StaionInProcess = new Dictionary<int, StationProcesses>(5); else StaionInProcess.Clear();
            foreach(KeyValuePair<int, BusinessProcess> P in Model)
                if(P.Value.Enabled)
                foreach(StationDescriber s in P.Value.Stations.Items)
                {
                    StationProcesses ss = null;
                    // The first process met for a station creates its entry and sets its area.
                    // Later processes only add themselves to the list.
                    if (!StaionInProcess.TryGetValue(s.IdInner, out ss)) StaionInProcess.Add(s.IdInner, ss = new StationProcesses(s.IdArea));
                    ss.Prcs.Add(P.Value);
                }


            // Maket locks are rebuilt from the database state. A running row at a send stage with
            // MaketSending equal to 1 gets a maket lock.
            BlockedProcessByMaket.Clear();
            BusinessProcess bp = null;
            foreach (KeyValuePair<string, List<DataSets.BusinessProcessesDataSet.ProcessRow>> RRP in ProcessInstances)
                if (RRP.Value[0] != null && !RRP.Value[0].IsidPHNull() && !RRP.Value[0].IsidPSNull() && Model.TryGetValue(RRP.Value[0].idPH, out bp))
                {
                    if (bp.IsSendStage( RRP.Value[0].idPS))
                    {
                        if (RRP.Value[0].MaketSending == 1)
                            if (!BlockedProcessByMaket.ContainsKey(RRP.Key)) BlockedProcessByMaket.Add(RRP.Key, RRP.Value[0].mrid);
                    }else
                    {
                        var Stage = bp.GetStage(RRP.Value[0].idPS);
                        // Only stages with a time limit over 10 minutes get a timer; getModel
                        // stores limits under 10 as -1. The due time is dtChange plus the limit,
                        // or now plus the limit when dtChange is null. Example: a 30-minute stage
                        // changed at time T is due at T+30 minutes. A time already past fires
                        // after setAutoChange's 100 ms minimum.
                        if (Stage.TimeLimit > 10)
                        {
                            //Бизнесс процесс был начат
                            DateTime dt = RRP.Value[0].IsdtChangeNull() ? (DateTime.UtcNow.AddMinutes(Stage.TimeLimit)) : RRP.Value[0].dtChange.AddMinutes(Stage.TimeLimit);
                            setAutoChange(RRP.Key, dt);
                        }
                    }
                }
        }

        /// <summary>
        /// Корректирует информацию из кэша БД ЕС ОИ 
        /// </summary>
        /// <returns></returns>
        private List<BusinessProcess> getModel()
        {
            // Turns the dataset tables into BusinessProcess objects. Heads come first, then stages
            // in order, stations, stage functions and stage users. Invalid processes are then
            // disabled, the rights indexes are rebuilt, and ProcessInstances is rebuilt from the
            // Process rows.
            Dictionary<int, BusinessProcess> Processes = new Dictionary<int, BusinessProcess>(5);
            Dictionary<int, BusinessStage> DStgs = new Dictionary<int, BusinessStage>(5);
            //Построение 
            BPDataSet.ProcessHead.PrimaryKey = new DataColumn[] { BPDataSet.ProcessHead.idColumn };
            BPDataSet.ProcessStation.PrimaryKey = new DataColumn[] { BPDataSet.ProcessStation.innerStationColumn, BPDataSet.ProcessStation.idPHColumn };
            BPDataSet.ProcessStage.PrimaryKey = new DataColumn[] { BPDataSet.ProcessStage.idColumn };
            BPDataSet.ProcessStageFunction.PrimaryKey = new DataColumn[] { BPDataSet.ProcessStageFunction.idPSColumn, BPDataSet.ProcessStageFunction.functionColumn };
            BPDataSet.ProcessStageUser.PrimaryKey = new DataColumn[] { BPDataSet.ProcessStageUser.loginColumn, BPDataSet.ProcessStageUser.idPSColumn };
            BPDataSet.Process.PrimaryKey = new DataColumn[] { BPDataSet.Process.idColumn };

            foreach (DataRow row in BPDataSet.ProcessHead.Select())
            {
                DataSets.BusinessProcessesDataSet.ProcessHeadRow RPh = (DataSets.BusinessProcessesDataSet.ProcessHeadRow)row;
                BusinessProcess BP = new BusinessProcess
                {
                    id = RPh.id,
                    Task = (ModesTaskType)RPh.idTask,
                    Description = RPh.IsdescriptionNull() ? string.Empty : RPh.description,
                    ShortName = RPh.shortName,
                    Enabled = RPh.enabled,
                     State = Common.State.Fine
                    
                };
                Processes.Add(RPh.id, BP);
            }

            // Sorting by the order column makes each Stages list follow stage order, which
            // GetNextStage and the "last stage" uses depend on. Stages whose process head is
            // missing are skipped, and so are their functions and users.
            foreach (DataRow row in BPDataSet.ProcessStage.Select("", "order ASC"))
            {
                DataSets.BusinessProcessesDataSet.ProcessStageRow RStg = (DataSets.BusinessProcessesDataSet.ProcessStageRow)row;
                BusinessProcess BP = null;
                if (Processes.TryGetValue(RStg.idPH, out BP))
                {
                    BusinessStage Stg = null; DStgs.Add(RStg.id, Stg = new BusinessStage());
                    Stg.id = RStg.id; 
                    Stg.Description = RStg.IsdescriptionNull() ? string.Empty : RStg.description;
                    Stg.ShortName = RStg.shortName;
                    // Limits under 10 become -1. Example: 5 becomes -1 and 10 stays 10, yet both
                    // fail the "over 10" tests, so neither arms a timer; 11 does.
                    Stg.TimeLimit = RStg.timeLimit < 10 ? -1 : RStg.timeLimit;
                    BP.Stages.Add(Stg);
                    Stg.State = BP.Stages.State = Common.State.Fine;
                }
            }
            foreach (DataRow row in BPDataSet.ProcessStation.Select())
            {
                DataSets.BusinessProcessesDataSet.ProcessStationRow RSt = (DataSets.BusinessProcessesDataSet.ProcessStationRow)row;
                BusinessProcess BP = null;
                StationDescriber Station = null;
                if (Processes.TryGetValue(RSt.idPH, out BP))
                {
                    BP.Stations.Add(Station = new StationDescriber(RSt.innerStation, RSt.idArea, RSt.stationDescriber));
                    Station.id = RSt.id;
                    Station.State = BP.Stations.State = Common.State.Fine;
                }
            }
            foreach (DataRow row in BPDataSet.ProcessStageFunction.Select())
            {
                DataSets.BusinessProcessesDataSet.ProcessStageFunctionRow RSF = (DataSets.BusinessProcessesDataSet.ProcessStageFunctionRow)row;
                BusinessStage Stg = null;
                if (DStgs.TryGetValue(RSF.idPS, out Stg))
                {
                    // Edit is set through the switch, while Agreement and Send are or-ed in. Each
                    // function row adds its flag and none clears one.
                    switch ((FunctionType)RSF.function)
                    {
                        case FunctionType.Edit:
                            Stg.IsEdit = true;
                            break;
                    }
                    Stg.IsAgreement |= (FunctionType)RSF.function == FunctionType.Agreement;
                    Stg.IsSend |= (FunctionType)RSF.function == FunctionType.Send;
                    Stg.State = Common.State.Fine;
                }
            }
            foreach (DataRow row in BPDataSet.ProcessStageUser.Select())
            {
                DataSets.BusinessProcessesDataSet.ProcessStageUserRow RSU = (DataSets.BusinessProcessesDataSet.ProcessStageUserRow)row;
                BusinessStage Stg = null;
                UserDescriber UD = null;
                if (DStgs.TryGetValue(RSU.idPS, out Stg))
                {
                    Stg.Users.Add(UD = new UserDescriber(RSU.login));
                    Stg.Users.State = UD.State = Common.State.Fine;
                    UD.id = RSU.id;
                }
            }

            #region корректировка
            // An enabled process that fails IsValid is disabled only in memory; nothing is saved
            // here.
            foreach (BusinessProcess P in Processes.Values)
                if (P.Enabled & !(P.IsValid().Completed)) P.Enabled = false;
            #endregion корректировка

            #region Индексация для пользователей - станций
            // BPWrite is cleared for all users because it is rebuilt below from the enabled
            // processes.
            foreach (KeyValuePair<string, Dictionary<int, UserStationRights>> UStInf in UserStationProcesses)
            {
                foreach (var Val in UStInf.Value)
                    Val.Value.BPWrite.Clear();
            }

            StationBpWUser.Clear();

            foreach (BusinessProcess bp in Processes.Values)
            {
                if (bp.Enabled)
                {
                    // The last stage of each enabled process is forced to be a send stage and
                    // never an agreement stage, whatever its function rows say.
                    bp.Stages[bp.Stages.Count - 1].IsAgreement = false;
                    bp.Stages[bp.Stages.Count - 1].IsSend = true;
                    bp.Stages[bp.Stages.Count - 1].State = Common.State.Fine;

                    // Users holds each login named on any stage of the process, once.
                    List<string> Users = new List<string>(5);
                    foreach (BusinessStage B in bp.Stages.Items)
                        foreach (UserDescriber UD in B.Users.Items)
                            if (!Users.Contains(UD.Login)) Users.Add(UD.Login);
                    
                    foreach (StationDescriber SD in bp.Stations.Items)
                    {
                        UserStationRights UStr = null;
                        foreach (KeyValuePair<string, Dictionary<int, UserStationRights>> U_S in UserStationProcesses)
                            if (U_S.Value.TryGetValue(SD.IdInner, out UStr))
                                if (Users.Contains(U_S.Key))
                                {
                                    string username = U_S.Key + "I", username_w = U_S.Key + "W", roleUs = null;


                                    // Write role when the user's task rights on the station
                                    // include the process task, otherwise the info role for an
                                    // info user. BPWrite gets the process once; if it is already
                                    // there, no role entry is added.
                                    if (UStr.Task.Contains(bp.Task))
                                    {
                                        if (!UStr.BPWrite.Contains(bp.id))
                                        {
                                            UStr.BPWrite.Add(bp.id);
                                            roleUs = username_w;
                                        }
                                    }
                                    else if (UStr.IsInfoUser) roleUs = username;

                                    if (roleUs != null)
                                    {

                                        Dictionary<int, List<string>> UPars = null;
                                        if (!StationBpWUser.TryGetValue(SD.IdInner, out UPars)) StationBpWUser.Add(SD.IdInner, UPars = new Dictionary<int, List<string>>());

                                        List<string> BPUS = null;
                                        if (!UPars.TryGetValue(bp.id, out BPUS)) UPars.Add(bp.id, BPUS = new List<string>());

                                        // One entry per login per station and process. Example:
                                        // user u with write rights adds "uW", and a later "uI" for
                                        // u on the same station and process is not added.
                                        if (!BPUS.Contains(username) & !BPUS.Contains(username_w)) BPUS.Add(roleUs);

                                    }

                                }
                    }
                }
            }
            #endregion  Индексация для пользователей - станций

            // Rebuilds the instance index from all Process rows. Finished rows are appended. A
            // running row becomes index 0: it is added to an empty list, replaces a first row with
            // MaketSending equal to 1 (that row is marked deleted), or is inserted in front.
            // Example: a finished row F then a running row C for one key give [C, F].
            ProcessInstances.Clear();
            foreach (DataSets.BusinessProcessesDataSet.ProcessRow R in BPDataSet.Process.Rows)
            {
                List<DataSets.BusinessProcessesDataSet.ProcessRow> Ins = null;
                string Key = getProcesKey(R.innerStation, R.dt);
                if (!ProcessInstances.TryGetValue(Key, out Ins)) ProcessInstances.Add(Key, Ins = new List<DataSets.BusinessProcessesDataSet.ProcessRow>(1));

                if (Ins.Count == 0 || R.IsidPSNull()) Ins.Add(R);
                //'текущий процесс'(не сформирован) сделанно для защиты от двойных вставок
                else
                {
                    if (Ins[0].MaketSending == 1) 
                    {
                        Ins[0].Delete();
                        Ins[0] = R;
                    }
                    else Ins.Insert(0, R);
                }
            }


            return Processes.Values.ToList();
        }


        /// <summary>
        /// Сохранение изменения записей БД ЕС ОИ
        /// </summary>
        private ResultOperation SaveProcessChanges()
        {
            // Saves the whole dataset through BPM and then updates ProcessInstances from the
            // entries BPM returns in Errors. Delete entries drop detached rows, and Add entries
            // place the new row with the same rules as getModel. Nothing is updated when the save
            // fails.
            ResultOperation Res = null;
            Dictionary<int, BusinessProcessesManagerSql.UpdDescriber> Errors = new Dictionary<int, BusinessProcessesManagerSql.UpdDescriber>();
            Res = BPM.SaveBusinessProcessesDataProcess(BPDataSet, ref Errors);
            if (Res.Completed && Errors!=null)
            {
                foreach (KeyValuePair<int, BusinessProcessesManagerSql.UpdDescriber> Err in Errors)
                {
                    List<DataSets.BusinessProcessesDataSet.ProcessRow> Ins = null;
                    string Key = getProcesKey(Err.Value.inner, Err.Value.dt);

                    if (Err.Value.State == Common.State.Delete)
                    {
                        if (ProcessInstances.TryGetValue(Key, out Ins))
                            foreach (DataSets.BusinessProcessesDataSet.ProcessRow R in Ins.ToArray())
                                if (R.RowState == DataRowState.Detached) Ins.Remove(R);
                        if (Ins != null && Ins.Count == 0) ProcessInstances.Remove(Key);
                    }
                    else if (Err.Value.State == Common.State.Add)
                    {
                        // The entry key is used as the Process primary key to find the newly added
                        // row.
                        BusinessProcessesDataSet.ProcessRow PRow = BPDataSet.Process.Rows.Find(Err.Key) as DataSets.BusinessProcessesDataSet.ProcessRow;
                        if (PRow != null)
                        {
                            if (!ProcessInstances.TryGetValue(Key, out Ins)) ProcessInstances.Add(Key, Ins = new List<DataSets.BusinessProcessesDataSet.ProcessRow>(1));
                            if (Ins.Count == 0) Ins.Add(PRow);
                            //'сделанно для защиты от двойных вставок'
                            else
                            {
                                if (Ins[0].MaketSending == 1)
                                {
                                    Ins[0].Delete();
                                    Ins[0] = PRow;
                                }
                                else Ins.Insert(0, PRow);
                            }
                        }
                    }
                }
            }
            return Res;
        }


        /// <summary>
        /// Сохраняет изменения в основной модели БД ЕС ОИ
        /// </summary>
        /// <param name="Model"></param>
        /// <returns></returns>
        private string setModel(List<BusinessProcess> Model)
        {
            // Writes each changed process into the dataset tables. A disabled process loses its
            // running rows. A deleted process loses its head and the stations and stages marked as
            // deleted. Any other process gets its head, stations, stages with order, function rows
            // and users inserted or updated.
            foreach (BusinessProcess Bp in Model)
                if(Bp.IsChanged())
                {
                    if (!Bp.Enabled)
                    { 
                        foreach (DataRow row in BPDataSet.Process.Select(string.Format(" idPH = {0} AND (idPS NOT IS NULL) ", Bp.id)))
                            row.Delete();                        
                    }

                    DataSets.BusinessProcessesDataSet.ProcessHeadRow RPh = BPDataSet.ProcessHead.Rows.Find(Bp.id) as DataSets.BusinessProcessesDataSet.ProcessHeadRow;
                    // When a whole process is deleted, only stations and stages that are
                    // themselves marked deleted are removed here.
                    if (Bp.State == Common.State.Delete)
                    {
                        if (RPh != null) RPh.Delete();
                        foreach (StationDescriber St in Bp.Stations.Items)
                        {
                            DataSets.BusinessProcessesDataSet.ProcessStationRow RSt = BPDataSet.ProcessStation.Rows.Find(new object[] { St.IdInner, Bp.id }) as DataSets.BusinessProcessesDataSet.ProcessStationRow;
                            if (St.State == Common.State.Delete) { if (RSt != null) RSt.Delete(); }
                        }
                        foreach (BusinessStage Stage in Bp.Stages.Items)
                        {
                            DataSets.BusinessProcessesDataSet.ProcessStageRow RStg = BPDataSet.ProcessStage.Rows.Find(Stage.id) as DataSets.BusinessProcessesDataSet.ProcessStageRow;
                            if (Stage.State == Common.State.Delete)
                            {
                                if (RStg != null) RStg.Delete();
                                DataRow R_; 
                                R_ = BPDataSet.ProcessStageFunction.Rows.Find(new object[] { Stage.id, (int)FunctionType.Agreement}); if (R_ != null) R_.Delete();
                                R_ = BPDataSet.ProcessStageFunction.Rows.Find(new object[] { Stage.id, (int)FunctionType.Edit }); if (R_ != null) R_.Delete();
                                R_ = BPDataSet.ProcessStageFunction.Rows.Find(new object[] { Stage.id, (int)FunctionType.Send }); if (R_ != null) R_.Delete();

                                foreach (UserDescriber User in Stage.Users.Items)
                                {
                                    DataRow R_U = BPDataSet.ProcessStageUser.Rows.Find(new object[] { User.Login, Stage.id});
                                    if (R_U != null) R_U.Delete();
                                }
                            }
                        }
                    }
                    else
                    {
                        if (RPh == null)
                        {
                            RPh = BPDataSet.ProcessHead.NewProcessHeadRow();
                            RPh.description = Bp.Description;
                            RPh.shortName = Bp.ShortName;
                            RPh.enabled = Bp.Enabled;
                            RPh.idTask = (int)Bp.Task;

                            BPDataSet.ProcessHead.AddProcessHeadRow(RPh);
                            // The model takes the id the new head row received, so the station and
                            // stage rows below point at it.
                            Bp.id = RPh.id;
                        }
                        else
                        {
                            RPh.description = Bp.Description;
                            RPh.shortName = Bp.ShortName;
                            RPh.enabled = Bp.Enabled;
                            RPh.idTask = (int)Bp.Task;
                        }

                        foreach (StationDescriber St in Bp.Stations.Items)
                            if (St.IsChanged())
                            {
                                DataSets.BusinessProcessesDataSet.ProcessStationRow RSt = BPDataSet.ProcessStation.Rows.Find(new object[] { St.IdInner, Bp.id }) as DataSets.BusinessProcessesDataSet.ProcessStationRow;
                                if (St.State == Common.State.Delete)
                                {
                                    if (RSt != null)  RSt.Delete();
                                    // Removing a station also deletes all its instance rows for
                                    // this process, running or finished.
                                    foreach(DataRow d_R in BPDataSet.Process.Select(string.Format(" idPH = {0} AND innerStation = {1}", Bp.id, St.IdInner)))
                                         d_R.Delete();
                                }
                                else
                                {
                                    if (RSt == null)
                                    {
                                        RSt = BPDataSet.ProcessStation.NewProcessStationRow();
                                        RSt.innerStation = St.IdInner;
                                        RSt.stationDescriber = St.Description;
                                        RSt.idPH = Bp.id;
                                        RSt.idArea = St.IdArea;
                                        BPDataSet.ProcessStation.AddProcessStationRow(RSt);
                                    }
                                }
                            }
                        foreach (BusinessStage Stage in Bp.Stages.Items)
                            if (Stage.IsChanged())
                            {
                                DataSets.BusinessProcessesDataSet.ProcessStageRow RStg = BPDataSet.ProcessStage.Rows.Find(Stage.id) as DataSets.BusinessProcessesDataSet.ProcessStageRow;
                                if (Stage.State == Common.State.Delete)
                                {
                                    if (RStg != null) RStg.Delete();
                                    DataRow R_; 
                                    R_ = BPDataSet.ProcessStageFunction.Rows.Find(new object[] { Stage.id, (int)FunctionType.Agreement }); if (R_ != null) R_.Delete();
                                    R_ = BPDataSet.ProcessStageFunction.Rows.Find(new object[] { Stage.id, (int)FunctionType.Edit }); if (R_ != null) R_.Delete();
                                    R_ = BPDataSet.ProcessStageFunction.Rows.Find(new object[] { Stage.id, (int)FunctionType.Send }); if (R_ != null) R_.Delete();

                                    foreach (UserDescriber User in Stage.Users.Items)
                                    {
                                        DataRow R_U = BPDataSet.ProcessStageUser.Rows.Find(new object[] { User.Login, Stage.id });
                                        if (R_U != null) R_U.Delete();
                                    }
                                }
                                else
                                {
                                    if (RStg == null)
                                    {
                                        RStg = BPDataSet.ProcessStage.NewProcessStageRow();
                                        RStg.idPH = Bp.id;
                                        RStg.description = Stage.Description;
                                   
                                        RStg.shortName = Stage.ShortName;
                                        RStg.timeLimit = Stage.TimeLimit;
                                        // The order column is the stage's index in the list, so
                                        // saving rewrites the order of every changed stage.
                                        RStg.order = Bp.Stages.Items.IndexOf(Stage);
                                        BPDataSet.ProcessStage.AddProcessStageRow(RStg);
                                        Stage.id = RStg.id;
                                    }
                                    else
                                    {
                                        RStg.shortName = Stage.ShortName;
                                        RStg.timeLimit = Stage.TimeLimit;
                                        RStg.description = Stage.Description;
                                        RStg.order = Bp.Stages.Items.IndexOf(Stage);
                                    }

                                    // Each function flag is kept in step with one row keyed by
                                    // stage id and function: a set flag adds the row if it is
                                    // missing, and a cleared flag deletes it.
                                    DataSets.BusinessProcessesDataSet.ProcessStageFunctionRow RSF = BPDataSet.ProcessStageFunction.Rows.Find(new object[] { Stage.id, (int)FunctionType.Agreement }) as DataSets.BusinessProcessesDataSet.ProcessStageFunctionRow;
                                    if (Stage.IsAgreement)
                                    {
                                        if (RSF == null)
                                        {
                                            RSF = BPDataSet.ProcessStageFunction.NewProcessStageFunctionRow();
                                            RSF.idPS = Stage.id;
                                            RSF.function = (int)FunctionType.Agreement;
                                            BPDataSet.ProcessStageFunction.AddProcessStageFunctionRow(RSF);
                                        }
                                    }
                                    else if (RSF != null) RSF.Delete();


                                    RSF = BPDataSet.ProcessStageFunction.Rows.Find(new object[] { Stage.id, (int)FunctionType.Edit }) as DataSets.BusinessProcessesDataSet.ProcessStageFunctionRow;
                                    if (Stage.IsEdit)
                                    {
                                        if (RSF == null)
                                        {
                                            RSF = BPDataSet.ProcessStageFunction.NewProcessStageFunctionRow();
                                            RSF.idPS = Stage.id;
                                            RSF.function = (int)FunctionType.Edit;
                                            BPDataSet.ProcessStageFunction.AddProcessStageFunctionRow(RSF);
                                        }
                                    }
                                    else if (RSF != null) RSF.Delete();

                                    RSF = BPDataSet.ProcessStageFunction.Rows.Find(new object[] { Stage.id, (int)FunctionType.Send }) as DataSets.BusinessProcessesDataSet.ProcessStageFunctionRow;
                                    if (Stage.IsSend)
                                    {
                                        if (RSF == null)
                                        {
                                            RSF = BPDataSet.ProcessStageFunction.NewProcessStageFunctionRow();
                                            RSF.idPS = Stage.id;
                                            RSF.function = (int)FunctionType.Send;
                                            BPDataSet.ProcessStageFunction.AddProcessStageFunctionRow(RSF);
                                        }
                                    }
                                    else if (RSF != null) RSF.Delete();

                                    foreach (UserDescriber User in Stage.Users.Items)
                                        if (User.IsChanged())
                                        {
                                            // RStg.id equals Stage.id here because new stages took
                                            // the id of their new row above.
                                            DataSets.BusinessProcessesDataSet.ProcessStageUserRow RSU = BPDataSet.ProcessStageUser.Rows.Find(new object[] { User.Login, RStg.id }) as DataSets.BusinessProcessesDataSet.ProcessStageUserRow;
                                            if (User.State == Common.State.Delete) { if (RSU != null) RSU.Delete(); }
                                            else
                                            {
                                                if (RSU == null)
                                                {
                                                    RSU =BPDataSet.ProcessStageUser.NewProcessStageUserRow();
                                                    RSU.idPS = Stage.id;
                                                    RSU.login = User.Login;
                                                    BPDataSet.ProcessStageUser.AddProcessStageUserRow(RSU);
                                                }

                                            }
                                        }

                                }
                            }
                        }
            }
            string Res = null;
            // Checks that no station is in two enabled processes of the same planning task. Task
            // ids index an array of three lists, so idTask must be 0, 1 or 2.
            Dictionary<int, DataSets.BusinessProcessesDataSet.ProcessHeadRow> SdProc = BPDataSet.ProcessHead.Select().Cast<DataSets.BusinessProcessesDataSet.ProcessHeadRow>().ToDictionary(W => W.id );
            //Проверка, что на станции не накладывающиеся процессы
            Dictionary<int, KeyValuePair<string, List<string>[]>> Stat_IBp = new Dictionary<int, KeyValuePair<string, List<string>[]>>(5);
            foreach (DataRow Row in BPDataSet.ProcessStation.Select())
            {
                DataSets.BusinessProcessesDataSet.ProcessStationRow Rows = (DataSets.BusinessProcessesDataSet.ProcessStationRow)Row;
                KeyValuePair<string, List<string>[]> StBP;
                if (!Stat_IBp.TryGetValue( Rows.innerStation, out StBP) )
                    Stat_IBp.Add(Rows.innerStation, StBP = new KeyValuePair<string, List<string>[]>(Rows.stationDescriber, new List<string>[] { new List<string>(), new List<string>(), new List<string>() }));

                DataSets.BusinessProcessesDataSet.ProcessHeadRow pr;
                if (SdProc.TryGetValue(Rows.idPH, out pr) && pr.enabled) StBP.Value[pr.idTask].Add(string.Format("{0}({1})", pr.description, pr.shortName));
            }

            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<int, KeyValuePair<string, List<string>[]>> StationBPs in Stat_IBp)
                for (int i = 0; i != 3; i++)
                {
                    if (StationBPs.Value.Value[i].Count > 1)
                    {
                        if (sb.Length > 0) sb.AppendFormat("\n");
                        // Example: station S in enabled processes A(a) and B(b) of the same task
                        // adds a line naming S and the task, then "A(a); B(b)".
                        sb.AppendFormat("Станция '{0}' участвует на одном этапе планирования {1} в бизнес-процессах:\n", StationBPs.Value.Key, ModesUtils.ModesTaskToString((ModesTaskType)i));
                        bool s = false;
                        foreach (string p in StationBPs.Value.Value[i])
                        {
                            sb.AppendFormat("{0}{1}", s ? "; " : string.Empty, p);
                            s = true;
                        }
                    }
                }
            // On a conflict the error text is returned and nothing is written. Otherwise the
            // result of SaveBusinessProcessesAll is returned, which SetModel rethrows when it is
            // not null.
            if (sb.Length > 0) Res = sb.ToString();
            else Res = BPM.SaveBusinessProcessesAll(BPDataSet);
            // The reload also runs on a conflict, so the unsaved in-memory edits are replaced by
            // the stored state.
            FillDBCash();
            return Res;
        }

        /// <summary>
        /// Applies station and stage-user lists from the refines by diffing them against the
        /// dataset. Ids without a head row are skipped. It then runs the same one-process-per-task
        /// check as setModel, throwing after a reload on conflict and saving everything otherwise.
        /// </summary>
        private void setBPContent(BPRefine[] RefineBPs)
        {
            foreach (BPRefine BP in RefineBPs)
            {
                DataSets.BusinessProcessesDataSet.ProcessHeadRow RPh = BPDataSet.ProcessHead.Rows.Find(BP.Id) as DataSets.BusinessProcessesDataSet.ProcessHeadRow;
                if (RPh != null)
                {
                    // The station rows of the process are keyed by inner code; the composite
                    // primary key allows only one row per station and process.
                    Dictionary<int, DataSets.BusinessProcessesDataSet.ProcessStationRow> RSts = BPDataSet.ProcessStation.Select(" idPH =  " + BP.Id).Cast<DataSets.BusinessProcessesDataSet.ProcessStationRow>().ToDictionary(row => row.innerStation);
                    foreach (int Ix in BP.Stations)
                        if (!RSts.ContainsKey(Ix))
                        {
                            var n = BPDataSet.ProcessStation.NewProcessStationRow();
                            n.innerStation = Ix;
                            // A new station row is described by its inner code as text. Its area
                            // comes from UtilityEquipments53500, or 0 when none is known.
                            n.stationDescriber = Ix.ToString();
                            n.idPH = BP.Id;
                            n.idArea = UtilityEquipments53500.GetEquipmentAreaByIdInner(Ix, DateTime.UtcNow) ?? 0;
                            BPDataSet.ProcessStation.AddProcessStationRow(n);
                        }
                    foreach(KeyValuePair<int, DataSets.BusinessProcessesDataSet.ProcessStationRow> k in RSts)
                        if (!BP.Stations.Contains(k.Key))
                            {
                                foreach (DataRow ro in BPDataSet.Process.Select(string.Format(" idPH = {0} AND innerStation = {1}", BP.Id.ToString(), k.Key)))
                                {
                                    DataSets.BusinessProcessesDataSet.ProcessRow rows = (DataSets.BusinessProcessesDataSet.ProcessRow)ro;
                                    // Finished rows of a removed station stay but lose their
                                    // process and previous stage. Running rows are deleted.
                                    if (rows.IsidPSNull())
                                    {
                                        rows.SetidPHNull();
                                        rows.SetidPSPreviewNull();
                                    }
                                    else rows.Delete();
                                }
                                k.Value.Delete();
                            }
                         
                    foreach (BPStageRefine Bps in BP.StagesUser)
                    {
                        // Same diff for each stage's users: missing logins get new rows, and rows
                        // for logins no longer listed are deleted.
                        Dictionary<string, DataSets.BusinessProcessesDataSet.ProcessStageUserRow> RSUs = BPDataSet.ProcessStageUser.Select(" idPS =  " + Bps.Id).Cast<DataSets.BusinessProcessesDataSet.ProcessStageUserRow>().ToDictionary(row => row.login);
                        foreach (string Ix in Bps.Users)
                            if (!RSUs.ContainsKey(Ix))
                            {
                                var n = BPDataSet.ProcessStageUser.NewProcessStageUserRow();
                                n.idPS = Bps.Id;
                                n.login = Ix;
                                BPDataSet.ProcessStageUser.AddProcessStageUserRow(n);
                            }
                        foreach(KeyValuePair<string, DataSets.BusinessProcessesDataSet.ProcessStageUserRow> k in RSUs)
                            if (!Bps.Users.Contains(k.Key)) k.Value.Delete();
                    }
                }
            }
            string Res = null;

            Dictionary<int, DataSets.BusinessProcessesDataSet.ProcessHeadRow> SdProc = BPDataSet.ProcessHead.Select().Cast<DataSets.BusinessProcessesDataSet.ProcessHeadRow>().ToDictionary(W => W.id);
            //Проверка, что на станции не накладывающиеся процессы
            Dictionary<int, KeyValuePair<string, List<string>[]>> Stat_IBp = new Dictionary<int, KeyValuePair<string, List<string>[]>>(5);
            foreach (DataRow Row in BPDataSet.ProcessStation.Select())
            {
                DataSets.BusinessProcessesDataSet.ProcessStationRow Rows = (DataSets.BusinessProcessesDataSet.ProcessStationRow)Row;
                KeyValuePair<string, List<string>[]> StBP;
                if (!Stat_IBp.TryGetValue(Rows.innerStation, out StBP)) 
                    Stat_IBp.Add(Rows.innerStation, StBP = new KeyValuePair<string, List<string>[]>(Rows.stationDescriber, new List<string>[]{new List<string>(), new List<string>(), new List<string>()}));
              
                DataSets.BusinessProcessesDataSet.ProcessHeadRow pr;
                if (SdProc.TryGetValue(Rows.idPH, out pr) && pr.enabled) StBP.Value[pr.idTask].Add(string.Format("{0}({1})", pr.description, pr.shortName));
            }

            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<int, KeyValuePair<string, List<string>[]>> StationBPs in Stat_IBp)
                for (int i = 0; i != 3; i++)
                {
                    if (StationBPs.Value.Value[i].Count > 1)
                    {
                        if (sb.Length > 0) sb.AppendFormat("\n");
                        sb.AppendFormat("Станция '{0}' участвует на одном этапе планирования {1} в бизнес-процессах:\n", StationBPs.Value.Key, ModesUtils.ModesTaskToString((ModesTaskType)i));
                        bool s = false;
                        foreach (string p in StationBPs.Value.Value[i]) 
                        {
                            sb.AppendFormat("{0}{1}", s ? "; " : string.Empty, p);
                            s = true;
                        }
                    }
                }
            // The reload before the throw drops the edits made above, so a refused call leaves the
            // cache as stored.
            if (sb.Length > 0)
            {
                Res = sb.ToString();
                FillDBCash();
                throw new Exception(Res);
            }
             Res = BPM.SaveBusinessProcessesAll(BPDataSet);
            FillDBCash();
        }

        /// <summary>
        /// Заполнение прав пользователей на станции
        /// </summary>
        private void FillUserRoles(string userLogin = null)
        {
          
            // With no login, the rights and descriptions of all users are rebuilt. Users without
            // controlled stations get only a description. BPWrite is not filled here, so
            // FillDBCash must follow, as in the constructor. With a login, only that user is
            // rebuilt, including BPWrite and the role lists, from the current Model.
            if (string.IsNullOrWhiteSpace(userLogin))
            {
                UserStationProcesses.Clear();
                UserDescription.Clear();

                // A null result from GetAllUsers is treated as an empty list.
                foreach (ModesUserInfo UI in (adapterSec.GetAllUsers() ?? new Common.CardUser[0]).Select(card => new ModesUserInfo(card) ))
                {
                    if (!UserDescription.ContainsKey(UI.Login)) UserDescription.Add(UI.Login, string.IsNullOrWhiteSpace(UI.Description) ? UI.Login : UI.Description);
                    if (UI.ControlledStations == null || UI.ControlledStations.Count == 0) continue;
                    Dictionary<int, UserStationRights> UStRigs = new Dictionary<int, UserStationRights>(UI.ControlledStations.Count + 3);
                    UserStationProcesses.Add(UI.Login, UStRigs);

                    foreach (int I in UI.ControlledStations)
                        if (!UStRigs.ContainsKey(I)) UStRigs.Add(I, new UserStationRights(UI, I));
                }
            }
            else
            {
                ModesUserInfo UI = new ModesUserInfo(adapterSec.GetUserByLogin(userLogin));
                if (UI != null) 
                {
                    if (!UserDescription.ContainsKey(UI.Login)) UserDescription.Add(UI.Login, string.IsNullOrWhiteSpace(UI.Description) ? UI.Login : UI.Description);
                    else UserDescription[UI.Login] = string.IsNullOrWhiteSpace(UI.Description) ? UI.Login : UI.Description;
                    Dictionary<int, UserStationRights> UStRigs = null;
                    // An existing rights dictionary is cleared, so stations the user no longer
                    // controls disappear.
                    if (!UserStationProcesses.TryGetValue(userLogin, out UStRigs)) 
                        UserStationProcesses.Add(userLogin, UStRigs = new Dictionary<int, UserStationRights>(10));
                    else UStRigs.Clear();

                    foreach (KeyValuePair<int, Dictionary<int, List<string>>> SW in StationBpWUser ) 
                        foreach(KeyValuePair<int, List<string>> WS in SW.Value) 
                        {
                            WS.Value.Remove(userLogin + "W");
                            WS.Value.Remove(userLogin + "I");
                        }

                    // If ControlledStations is null, the user keeps an empty rights dictionary, so
                    // lookups by login still succeed but find no station.
                    if (UI.ControlledStations != null)
                    {
                        foreach (int I in UI.ControlledStations)
                            if (!UStRigs.ContainsKey(I)) UStRigs.Add(I, new UserStationRights(UI, I));

                                 // The same W/I rule as in getModel, except that membership is
                                 // tested with Stage.HasUserRigth instead of the login list.
                                 // BPWrite starts empty after the Clear, so each matching process
                                 // is added once.
                                 foreach (KeyValuePair<int, BusinessProcess> Bps in Model)
                            if (Bps.Value.Enabled)
                            {
                                bool IsBProc = false;
                                foreach (BusinessStage Stage in Bps.Value.Stages.Items)
                                    if (Stage.HasUserRigth(userLogin)) { IsBProc = true; break; }

                                UserStationRights USR = null;
                                foreach (StationDescriber ST in Bps.Value.Stations.Items) 
                                    if (UStRigs.TryGetValue(ST.IdInner, out USR))
                                        if (IsBProc)
                                        {
                                            string username = userLogin + "I", username_w = userLogin + "W", roleUs = null;

                                            if (USR.Task.Contains(Bps.Value.Task))
                                            {
                                                if (!USR.BPWrite.Contains(Bps.Value.id))
                                                {
                                                    USR.BPWrite.Add(Bps.Value.id);
                                                    roleUs = username_w;
                                                }
                                            }
                                            else if (USR.IsInfoUser) roleUs = username;

                                            if (roleUs != null)
                                            {
                                                Dictionary<int, List<string>> UPars = null;
                                                if (!StationBpWUser.TryGetValue(ST.IdInner, out UPars)) StationBpWUser.Add(ST.IdInner, UPars = new Dictionary<int, List<string>>());

                                                List<string> BPUS = null;
                                                if (!UPars.TryGetValue(Bps.Value.id, out BPUS)) UPars.Add(Bps.Value.id, BPUS = new List<string>());

                                                if (!BPUS.Contains(username) & !BPUS.Contains(username_w)) BPUS.Add(roleUs);
                                            }

                                        }
                            }
                    }
                }
            }
        }


        /// <summary>
        /// Проверка прав пользователя на работу с бизнес процессом
        /// </summary>
        /// <param name="PRow"></param>
        /// <param name="inner"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        private ResultOperation HasUserRigth(DataSets.BusinessProcessesDataSet.ProcessRow PRow, int inner, DateTime dt, string user, out BPStationDescription Path, ModesTaskType? idTask = null)
        {
            // Decides whether the user may act on the station-day's process and returns a Path for
            // notices. With a row, its process is used: a finished row needs the first stage and
            // BPWrite. A running row needs the current stage and either BPWrite or, for an info
            // user, a stage that neither edits nor sends. Without a row, the process comes from
            // the layer or idTask and needs BPWrite and the first stage.
            string mess = "У пользователя нет прав на использование бизнес-процесса" + (idTask.HasValue ? " этапа " + ModesUtils.ModesTaskToString(idTask.Value) : null);
            if (PRow != null) //Если бизнапроцесс есть и работа идёт в нём
            {
                BusinessProcess Proc = null;
                Dictionary<int, UserStationRights> UStRigs = null;
                UserStationRights USR = null;
                int idP = GetCurrentModelId(PRow, dt, inner, user, null);
                // A failed lookup leaves Res false and the general message.
                bool Res = Model.TryGetValue(idP, out Proc) && UserStationProcesses.TryGetValue(user, out UStRigs) && UStRigs.TryGetValue(inner, out USR);
                if (Res)
                    if (PRow.IsidPSNull())
                    {
                        BusinessStage Stage = Proc.GetNextStage(-1);
                        if (!(Res = Stage.HasUserRigth(user) & USR.BPWrite.Contains(idP))) mess = string.Format("У пользователя нет прав на первый этап({0})", Stage.CorrectName);
                    }
                    else
                    {
                        BusinessStage Stage = Proc.GetStage(PRow.idPS);
                        // Example: an info user without BPWrite who is on an agreement stage may
                        // act, but the same user on an edit or send stage may not.
                        if (!(Res = Stage.HasUserRigth(user) & (USR.BPWrite.Contains(idP) || (!Stage.IsEdit & !Stage.IsSend & USR.IsInfoUser))))
                            mess = string.Format("У пользователя нет прав на этап({0})", Stage.CorrectName);
                    }
                // Path is built even when Proc is null; its parts are then empty and notices carry
                // only their prefix.
                Path = new BPStationDescription(Proc, dt, inner);
                return new ResultOperation() { Completed = Res, CompletedMessage = mess };
            }
            else//Если процесс не задействован
            {
                if (!StaionInProcess.ContainsKey(inner))
                {
                    Path = null;
                    return new ResultOperation() { Completed = false, CompletedMessage = "Станция не участвует ни в одном бизнес-процессе" };
                }
                
                BusinessProcess Proc = null;
                ModesLayer lr;
                // A given idTask picks the process by task instead of by the current layer.
                if (!Model.TryGetValue(GetCurrentModelId(dt, inner, user, out lr, idTask), out Proc)) Proc = null;

                Dictionary<int, UserStationRights> UStRigs = null;
                UserStationRights USR = null;
               bool Res = Proc != null && UserStationProcesses.TryGetValue(user, out UStRigs) && UStRigs.TryGetValue(inner, out USR) && USR.BPWrite.Contains(Proc.id);

              
                if (Res)
                {
                    BusinessStage Stage = Proc.GetNextStage(-1);
                    if (!(Res = Stage.HasUserRigth(user))) mess = string.Format("У пользователя нет прав на первый этап({0})", Stage.CorrectName);
                }

                Path = new BPStationDescription(Proc, dt, inner);
                return new ResultOperation() { Completed = Res, CompletedMessage = mess };
            }
        }


        /// <summary>
        /// Сбор подчинённых
        /// </summary>
        /// <param name="UserLogin"></param>
        /// <returns></returns>
        private List<string> GetSubUser(string UserLogin)
        {
            // Subordinates are all logins whose station set lies inside the caller's, including
            // the caller and users with no stations. Example: caller {1,2,3}, user A {1,2} is a
            // subordinate and user B {2,4} is not. A caller without rights gets an empty list.
            List<string> Ss = new List<string>();
            Dictionary<int, UserStationRights> UStRigs = null;
            if (UserStationProcesses.TryGetValue(UserLogin, out UStRigs))
            {
                foreach (KeyValuePair<string, Dictionary<int, UserStationRights>> F in UserStationProcesses)
                {
                    bool IsSub = true;
                    foreach (KeyValuePair<int, UserStationRights> S in F.Value)
                        if (!UStRigs.ContainsKey(S.Key)) { IsSub = false; break; }
                    if (IsSub) Ss.Add(F.Key);
                }
            }
            return Ss;
        }

        /// <summary>
        /// Список пользователей по станции и процессу
        /// </summary>
        /// <param name="Inner"></param>
        /// <param name="Process"></param>
        /// <returns></returns>
        private string GetUsersByStationProcess(int Inner, int Process)
        {
            // Joins the W/I role entries for the station and process, each followed by ";".
            // Example: ["uW","vI"] gives "uW;vI;". Returns an empty string when there are none.
            Dictionary<int, List<string>> ProcessUsers = null;
            List<string> Users = null;
            if ( StationBpWUser.TryGetValue(Inner, out ProcessUsers)) 
                if(ProcessUsers.TryGetValue(Process, out Users) )
                {
                    StringBuilder sb = new StringBuilder();
                                foreach (string s in Users)
                                    sb.Append(s + ";");
                                return sb.ToString();
                }
            return string.Empty;            

        }
        /// <summary>
        /// BPConfig may change anything. SetProgram may change a process only if the user controls
        /// every station in it and every stage user is a subordinate. Without either role the
        /// answer is false.
        /// </summary>
        private bool CanUserChangeBP(BusinessProcess BP, ModesUserInfo UI)
        {
            if (!UI.IsRoles(AuthRoles.BPConfig))
            {
                if (!UI.IsRoles(AuthRoles.SetProgram)) return false;

                foreach (StationDescriber ST in BP.Stations.GetEnumerator())
                    if (!UI.ControlledStations.Contains(ST.IdInner)) return false;

                List<string> SubUI = GetSubUser(UI.Login);
                foreach (BusinessStage BS in BP.Stages.GetEnumerator())
                    foreach (UserDescriber L in BS.Users.GetEnumerator())
                        if (!SubUI.Contains(L.Login)) return false;
            }
            return true;
        }


        /// <summary>
        /// Получение id бизнес-процесса по  описанию бизнес-процесса в БД уже сформированном, или поиск по слою сервера
        /// </summary>
        /// <param name="PRow"></param>
        /// <param name="dtTarget"></param>
        /// <param name="inner"></param>
        /// <param name="UserLogin"></param>
        /// <param name="URgt">Должен быть передан если слоёв нет</param>
        /// <returns></returns>
        private int GetCurrentModelId(DataSets.BusinessProcessesDataSet.ProcessRow PRow, DateTime dtTarget, int inner, string UserLogin, UserStationRights URgt = null)
        {
            // The row's own process id wins. Otherwise the process is picked by the current layer,
            // with no task given.
            if (PRow != null && !PRow.IsidPHNull())  return PRow.idPH;

            ModesLayer LRgt;

        
            return GetCurrentModelId(dtTarget, inner, UserLogin, out LRgt, null, URgt);
        }

        /// <summary>
        /// The station must be in StaionInProcess, or this throws. -1100 comes back when the user
        /// has no rights on the station or no process fits. With idTask, the process of that task
        /// is taken if the user holds that task. Otherwise the layer's task is tried first, then
        /// fallbacks: Vsvgo to Rsv, Rsv to Ou, Vsvgo to Ou. Example: layer Vsvgo and a user holding
        /// only Ou get the Ou process. LR keeps the layer even when nothing fits.
        /// </summary>
        private int GetCurrentModelId(DateTime dtTarget, int inner, string UserLogin, out ModesLayer LR, ModesTaskType? idTask = null, UserStationRights URgt = null)
        {
            StationProcesses sprcs = null;
            LR = null;
            if (!StaionInProcess.TryGetValue(inner, out sprcs)) throw new Exception(string.Format("Станция {0} не найдена", inner));

            if (URgt == null)
            {
                Dictionary<int, UserStationRights> UStRigs = null;
                if (UserStationProcesses.TryGetValue(UserLogin, out UStRigs)) UStRigs.TryGetValue(inner, out URgt);
            }

            if (URgt == null) return -1100;

            BusinessProcess bpIsolated = null;

            if (idTask.HasValue)
            {
                if (URgt.Task.Contains(idTask.Value)) foreach (BusinessProcess b in sprcs.Prcs)  if (b.Task == idTask.Value) { bpIsolated = b; break; }
            }
            else
            {
                LR = CurrentLayerUtil.GetCurrentLayer(dtTarget, Layers[sprcs.idArea], 0);

                if (LR != null && URgt.Task.Contains((ModesTaskType)LR.IdTask))
                { foreach (BusinessProcess b in sprcs.Prcs) if ((int)b.Task == LR.IdTask) { bpIsolated = b; break; } }
                
                if (bpIsolated == null && LR != null && LR.IdTask == (int)ModesTaskType.Vsvgo && URgt.Task.Contains(ModesTaskType.Rsv))
                { foreach (BusinessProcess b in sprcs.Prcs) if (b.Task == ModesTaskType.Rsv) { bpIsolated = b; break; } }

                if (bpIsolated == null && LR != null && LR.IdTask == (int)ModesTaskType.Rsv && URgt.Task.Contains(ModesTaskType.Ou))
                { foreach (BusinessProcess b in sprcs.Prcs) if (b.Task == ModesTaskType.Ou) { bpIsolated = b; break; } }
                
                if (bpIsolated == null && LR != null && LR.IdTask == (int)ModesTaskType.Vsvgo && URgt.Task.Contains(ModesTaskType.Ou))
                { foreach (BusinessProcess b in sprcs.Prcs) if (b.Task == ModesTaskType.Ou) { bpIsolated = b; break; } }

            }
            
            if (bpIsolated == null) return -1100;

            return bpIsolated.id;
        }
        private string getProcesKey(int inner, DateTime dt)
        {
            // The key is the inner code, "_", then the round-trip "o" text of dt. Kind is set to
            // Unspecified so the text has no zone suffix. The same value therefore gives the same
            // key whether it was UTC or not; GetBP splits it back apart.
            return string.Format("{0}_{1}", inner.ToString(), DateTime.SpecifyKind(dt, DateTimeKind.Unspecified).ToString("o"));
        }

        private RefreshBP GetBP(string str, EventType OperateType, int? idStage, int? BP, string Msg, bool? IsActive)
        {
            // Splits on '_' into the inner code and the date text. The & parses both parts even if
            // the first fails. The date is marked UTC, and null comes back when either part does
            // not parse.
            string[] S = str.Split('_');
            int Inn = 0; DateTime dt = DateTime.MinValue;
            if (int.TryParse(S[0], out Inn) & DateTime.TryParse(S[1], out dt)) return new RefreshBP(OperateType, Inn, DateTime.SpecifyKind(dt, DateTimeKind.Utc), idStage, BP, Msg, IsActive);
            return null;
        }

        /// <summary>
        /// A non-null key with a time adds or moves that entry, and a key with a null time removes
        /// it. A null key only re-arms the timer. With no entries left the timer stops. Otherwise
        /// it is set to fire once at the earliest time, at least 100 ms from now. Example: earliest
        /// due in 5 minutes gives 300000 ms, and a time already past gives 100 ms.
        /// </summary>
        private void setAutoChange(string processKey, DateTime? endTime)
        {
            if (autoEnd == null) autoEnd = new Dictionary<string, DateTime>(10);
            if (processKey != null)
            {

                if (!endTime.HasValue) autoEnd.Remove(processKey);
                else
                {
                    if (autoEnd.ContainsKey(processKey)) autoEnd[processKey] = endTime.Value;
                    else autoEnd.Add(processKey, endTime.Value);
                }
            }

            if (autoEnd.Count == 0) { if (autoEndTimer != null) autoEndTimer.Stop(); return; }

            DateTime newDtTime = autoEnd.Min(item => item.Value);

            if (autoEndTimer == null)
            {
                autoEndTimer = new System.Timers.Timer();
                autoEndTimer.AutoReset = false;
                autoEndTimer.Elapsed += new System.Timers.ElapsedEventHandler(autoEndTimer_Elapsed);
            }
            else autoEndTimer.Stop();
            autoEndTimer.Interval = Math.Max(100, (newDtTime - DateTime.UtcNow).TotalMilliseconds);
            autoEndTimer.Start();
        }
        #endregion
        /// <summary>
        /// Handles only the earliest entry, and only if it is due within 20 seconds. Example: due
        /// in 15 seconds it is handled now, due in 25 seconds it is only re-armed. The row must be
        /// running with no maket linked, the process enabled, and a next stage present. The row
        /// then moves to the next stage under the service login, and the user lock is dropped.
        /// After a save, the next stage is timed and InternalEvent is raised. The final
        /// setAutoChange re-arms for what remains.
        /// </summary>
        private void autoEndTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            autoEndTimer.Stop();

            lock (locker)
            {
                string CurrentKey = null;
                DateTime MinT = DateTime.MaxValue;
                foreach (KeyValuePair<string, DateTime> A in autoEnd)
                    if (A.Value < MinT) { CurrentKey = A.Key; MinT = A.Value; }

                // With no entries MinT stays DateTime.MaxValue, nothing is handled, and the final
                // call stops the timer.
                if ((MinT - DateTime.UtcNow).TotalMilliseconds < 20000)
                {
                    autoEnd.Remove(CurrentKey);
                    try
                    {
                        RefreshBP refr = GetBP(CurrentKey, EventType.BPStationMessageAutoChange, null, null, "Этап завершен автоматически", true);


                        List<DataSets.BusinessProcessesDataSet.ProcessRow> PRows = null;
                        DataSets.BusinessProcessesDataSet.ProcessRow PRow = null;
                        GetCurrentProcess(refr.Inner, refr.dt, out PRows, out PRow);

                        Logger.LogWrite(ELevel.Info, ETaskType.BPProces, "autoEndTimer_Elapsed 3.1: " );
                        // Rows linked to a maket are never moved on automatically.
                        if (PRow != null && !PRow.IsidPSNull() && PRow.IsmridNull())
                        {
                            BusinessProcess bp = Model[PRow.idPH];
                            BusinessStage bsOld = bp.GetStage(PRow.idPS);
                            BusinessStage bsNew = bp.GetNextStage(PRow.idPS);

                            if (((bp.Enabled) & bsOld != null & bsNew != null))
                            {
                                BlockedProcessByUser.Remove(CurrentKey);
                                PRow.idPSPreview = PRow.idPS;
                                PRow.idPS = bsNew.id;
                                PRow.description = "Автоматическое завершение этапа";
                                PRow.login = "Service.Modes";
                                PRow.dtChange = DateTime.UtcNow;

                                // A failed save is rolled back and logged. Any exception is logged
                                // by the catch below, so the timer callback never throws.
                                ResultOperation r =  SaveProcessChanges();
                                if (r.Completed)
                                {
                                    if (bsNew.TimeLimit > 10 && bp.GetNextStage(bsNew.id) != null)
                                        setAutoChange(CurrentKey, DateTime.UtcNow.AddMinutes(bsNew.TimeLimit));
                                    if (InternalEvent != null) InternalEvent(null, new RefreshBP[] { refr });
                                }
                                else
                                {
                                    PRow.RejectChanges();
                                    Logger.LogWrite(ELevel.Error, ETaskType.BPProces,"autoEndTimer_Elapsed error 1: " + r.CompletedMessage);
                                }
                            }
                        }

                    }
                    catch(Exception w)
                    {
                        Logger.LogWrite(ELevel.Error, ETaskType.BPProces, "autoEndTimer_Elapsed error 2: " + w.Message);
                    }
                }
                setAutoChange(null, null);
            }


        }

        /// <summary>
        /// Creates or moves the station-day's instance row for process idPH. IdStageCurrent selects
        /// the case. Null means finished with a maket already sent for this task, and needs full
        /// rights to start again. -1 means not started or restartable, and needs the first stage.
        /// Equal to idStage means a repeat send at a send stage. Anything else is a move to an
        /// allowed stage.
        /// </summary>
        private RefreshBP setBPStationStage(string user, int idInner, int idStage, DateTime dt, Guid? Mrid, string Commnet,int idPH, bool WriteRight, bool ViewRight)
        {
            if ( !(WriteRight | ViewRight)) throw new Exception( "У пользователя нет прав на участие в бизнес-процессе");

            EventType  OperateType = EventType.BPStationMessageLock;

            if (!Model[idPH].Enabled) throw new Exception(string.Format("Невозможно исполнить отключенный бизнес-процесс ({0})",Model[idPH].Description)) ;
        
            BPStationState BPs = new BPStationState( idInner, idPH, dt);

            BusinessProcess Prc = Model[BPs.IdBP];

            List<DataSets.BusinessProcessesDataSet.ProcessRow> PRows;
            DataSets.BusinessProcessesDataSet.ProcessRow PRow = null;
            // The process task is passed so a finished row counts only when it was for the same
            // task.
            GetCurrentProcess(idInner, dt, out PRows, out PRow, Prc.Task);

            BPStationDescription Path = null;
            ResultOperation UserRight = null;
            if (!(UserRight = HasUserRigth(PRow, idInner, dt, user, out Path, Prc.Task)).Completed)
                throw new Exception(UserRight.CompletedMessage);



            if (PRow != null)
            {
                BPs.IdStageCurrent = PRow.IsidPSNull() ? (int?)null : PRow.idPS;

                // A finished row becomes -1 (restart from the first stage) unless some row for the
                // day links a maket sent for this task. Example: finished with no sent maket of
                // this task gives -1, and finished with one stays null.
                if (!BPs.IdStageCurrent.HasValue && !(PRows != null && PRows.Any(row => !row.IsmridNull() && row.SendTask == (int)Prc.Task)))
                    BPs.IdStageCurrent = -1;
                BPs.IdStageLast = PRow.IsidPSPreviewNull() ? (int?)null : PRow.idPSPreview;
                BPs.Mrid = PRow.IsmridNull() ? (Guid?)null : PRow.mrid;
                BPs.User = PRow.login;
                BPs.Description = PRow.IsdescriptionNull() ? string.Empty : PRow.description;
            }
            else
            {
                BPs.IdStageCurrent = -1;
            }


            Guid? MaketRemove = null;
            if (!BPs.IdStageCurrent.HasValue)
            {
                if (!WriteRight) throw new Exception("У пользователя нет прав на запуск бизнес-процесса" );


                if (Prc.HasFullRigth(user) )
                {
                    OperateType = EventType.BPStationMessageIndividual;
                    PRow = BPDataSet.Process.NewProcessRow();
                    PRow.innerStation = BPs.IdInner;
                    PRow.dt = dt;
                    BusinessStage Stage = Prc.GetNextStage(-1);
                    Path.SetStage(Stage);

                    PRow.idPS = Stage.id;
                    PRow.idPH = idPH;
                    PRow.SetidPSPreviewNull();
                    PRow.login = user;
                    PRow.SetmridNull();
                    // GetTruncateString limits the comment to the column size used throughout.
                    PRow.description = GetTruncateString(Commnet);
                    BPDataSet.Process.AddProcessRow(PRow);
                }
                else { throw new Exception("Для перезапуска бизнес-процесса пользователь должен обладать правами на все этапы."); }
            }
            else if (BPs.IdStageCurrent == -1)
            {
                if (!WriteRight) throw new Exception("У пользователя нет прав на перезапуск бизнес-процесса");

                if (Prc.GetNextStage(-1).HasUserRigth(user))
                {
                    OperateType = EventType.BPStationMessageIndividual;
                    PRow = BPDataSet.Process.NewProcessRow();
                    PRow.innerStation = BPs.IdInner;
                    PRow.dt = dt;
                    BusinessStage Stage = Prc.GetNextStage(-1);
                    Path.SetStage(Stage);

                    PRow.idPS = Stage.id;
                    PRow.idPH = idPH;
                    PRow.SetidPSPreviewNull();
                    PRow.login = user;
                    PRow.SetmridNull();
                    PRow.description = GetTruncateString(Commnet);
                    BPDataSet.Process.AddProcessRow(PRow);
                }
                else { throw new Exception(string.Format("У пользователя {0} нет прав на первый этап", user)); }
            }
            else if (Equals(BPs.IdStageCurrent, idStage))
            {
                if (!WriteRight)  throw new Exception("У пользователя нет прав на отправку уведомления");

                BusinessStage CurrSt = Prc.GetStage(BPs.IdStageCurrent.Value);

                // Only a send stage accepts a repeat of the current stage. It replaces the linked
                // maket, and the old maket is deleted after the save.
                if (CurrSt.IsSend)
                {
                    PRow.login = user;
                    PRow.description = GetTruncateString(Commnet);
                    if (!PRow.IsmridNull()) MaketRemove = PRow.mrid;
                    if (Mrid.HasValue) PRow.mrid = Mrid.Value; else PRow.SetmridNull();
                }
                else throw new Exception(string.Format("Процесс уже находится на этапе {0}", Prc.GetStage(BPs.IdStageCurrent.Value) != null ? Prc.GetStage(BPs.IdStageCurrent.Value).ShortName : "Завершено"));

            }
            else
            {
                BusinessStage CurSt = Prc.GetStage(BPs.IdStageCurrent.Value);
                // An edit stage needs write right. The & evaluates both sides once CurSt is known
                // to be non-null.
                if (CurSt != null && CurSt.IsEdit & !WriteRight)
                    throw new Exception(string.Format("У пользователя нет прав на этап '{0}'", CurSt == null ? "Завершено" : CurSt.ShortName));

                BusinessStage NewCr = Prc.GetStage(idStage);
                if (NewCr == null)throw new Exception("Попытка перевод БП на несуществующий этап");

                string messErr = string.Format("У пользователя нет прав для перевода процесс с этапа '{0}' на '{1}'", CurSt == null ? "Завершено" : CurSt.ShortName, NewCr == null ? "Завершено" : NewCr.ShortName);
                Path.SetStage(NewCr);

                if (CurSt != null && CurSt.HasUserRigth(user))
                {
                    // A target among the stages RollStageByUser gives for the current stage and
                    // user is a rollback, and the linked maket is deleted after the save. A target
                    // among the stages GetNextStagesByUser gives is a forward move. Any other
                    // target is refused.
                    if ( Prc.RollStageByUser( BPs.IdStageCurrent.Value,user).Where(R=> R.id == NewCr.id ).Count() != 0)
                    {
                        if (BPs.Mrid.HasValue) MaketRemove = BPs.Mrid.Value;
                        OperateType = EventType.BPStationMessageRoll;
                    }
                    else if (Prc.GetNextStagesByUser(BPs.IdStageCurrent.Value, user).Where(R => R.id == NewCr.id).Count() != 0)
                    {
                        OperateType = EventType.BPStationMessageLock;
                    }
                    else throw new Exception(messErr);

                    PRow.idPSPreview = PRow.idPS;
                    PRow.login = user;
                    PRow.description = GetTruncateString(Commnet);
                    PRow.idPS = idStage;
                    if (Mrid.HasValue)  PRow.mrid = Mrid.Value; else PRow.SetmridNull();
                }
                else throw new Exception(messErr);


            }
            // dtChange is what FillDBCash uses to rebuild this row's timer after a reload.
            PRow.dtChange = DateTime.UtcNow;

            ResultOperation r = SaveProcessChanges();
            if (!r.Completed) { PRow.RejectChanges(); throw new Exception( r.CompletedMessage); }
            if (MaketRemove.HasValue) RemoveMakets(new Guid[] { MaketRemove.Value });


            //Таймаут на переход
            BusinessStage StCur = Prc.GetStage(PRow.IsidPSNull() ? -1 : PRow.idPS);
            if (StCur != null)
                if (StCur.TimeLimit > 10 && Model[idPH].GetNextStage(StCur.id) != null)
                    setAutoChange(getProcesKey(idInner, dt), DateTime.UtcNow.AddMinutes(StCur.TimeLimit));
            return new RefreshBP( OperateType, idInner, dt, null, null, Path.GetMessage("Бизнес-процесс переведён на новый этап."), true);
        }

        /// <summary>
        /// Closes a running process when its maket is sent. Without a running row it logs and
        /// leaves IdBP at -10. If the row is not on the last stage it only logs. Otherwise the row
        /// is finished: the previous stage is kept, the maket, send time and task are recorded, the
        /// row is saved, and the timer and both locks for the key are dropped.
        /// </summary>
        private void setEndBPStation(string user, int idInner, DateTime dt, string Commnet, Guid Maket, out int IdBP)
        {
            IdBP = -10;
            BPStationState BPs = null;
             List<DataSets.BusinessProcessesDataSet.ProcessRow> PRows = null;
             if (!(ProcessInstances.TryGetValue(getProcesKey(idInner,dt), out PRows) && PRows.Count > 0 && PRows[0] !=null && !PRows[0].IsidPSNull()))
             {
                  Logger.LogWrite(ELevel.Error, ETaskType.BPProces, "Ошибка при попытке завершения БП. Не найден завершаемый процесс");
                  return;
             }

            BPs = new BPStationState(idInner, PRows[0].idPH, dt);
            BPs.IdStageCurrent = PRows[0].IsidPSNull() ? (int?)null : PRows[0].idPS;
            BPs.IdStageLast = PRows[0].IsidPSPreviewNull() ? (int?)null : PRows[0].idPSPreview;
            BPs.Mrid = PRows[0].IsmridNull() ? (Guid?)null : PRows[0].mrid;
            BPs.User = PRows[0].login;
            BPs.Description = PRows[0].IsdescriptionNull() ? string.Empty : PRows[0].description;

            IdBP = BPs.IdBP;

            BusinessProcess Model = null;


            Model = this.Model[BPs.IdBP];

            if (BPs.IdStageCurrent == null)
                Logger.LogWrite(ELevel.Error, ETaskType.BPProces, string.Format("Ошибка при попытке завершения БП. На '{0}' бизнес-процесс '{1}' был завершен ранее.", TimeConverter.SystemToLocalHqEx(dt).ToShortDateString(), Model.Description));
            else if (Model.GetNextStage(BPs.IdStageCurrent.Value) != null)
                Logger.LogWrite(ELevel.Error, ETaskType.BPProces, string.Format("Ошибка при попытке завершения БП. На '{0}' бизнес-процесс '{1}' находится не на завершающем этапе.", TimeConverter.SystemToLocalHqEx(dt).ToShortDateString(), Model.Description));
            else
            {
                if (!PRows[0].IsidPSNull()) PRows[0].idPSPreview = PRows[0].idPS; else PRows[0].SetidPSPreviewNull();
                PRows[0].login = user;
                PRows[0].description = GetTruncateString(Commnet);
                PRows[0].SetidPSNull();
                PRows[0].mrid = Maket;
                PRows[0].MaketSending = 0;
                PRows[0].DtSent = DateTime.UtcNow;
                // SendTask is what lets GetCurrentProcess and the state builders match this
                // finished row to a later day's task.
                PRows[0].SendTask = (int)Model.Task;
                PRows[0].dtChange = DateTime.UtcNow;

                ResultOperation r = SaveProcessChanges();
                if (!r.Completed) { PRows[0].RejectChanges(); throw new Exception(r.CompletedMessage); }
                string KeyBP = getProcesKey(idInner, dt);
                setAutoChange(KeyBP, null);
                BlockedProcessByMaket.Remove(KeyBP);
                BlockedProcessByUser.Remove(KeyBP);
            }
        }

        /// <summary>
        /// Links a maket to the station-day's current row and stores the comment. It returns
        /// without doing anything when there is no current row or when the user has no BPWrite on
        /// the row's process. After a successful save both locks for the key are released.
        /// </summary>
        private void updateBPStationStage(string user, int idInner, DateTime dt, Guid Mrid, string Comment)
        {
            if (dt.Kind != DateTimeKind.Utc || TimeConverter.SystemToLocalHqEx(dt).TimeOfDay.TotalMilliseconds != 0)
            {
                Logger.LogWrite(ELevel.Info, ETaskType.BPProces, "UpdateBPStationStage: Время должно быть в формате Utc и указывать на начало Московских суток " + dt.ToString());
                throw new Exception("UpdateBPStationStage: Время должно быть в формате Utc и указывать на начало Московских суток:" + dt.ToString());
            }
            
            List<DataSets.BusinessProcessesDataSet.ProcessRow> PRows;
            DataSets.BusinessProcessesDataSet.ProcessRow PRow =null;

            // GetCurrentProcess hides a finished row whose task does not match today's layer, so
            // such a row is left alone.
            if (!(GetCurrentProcess(idInner, dt, out PRows, out PRow) && PRow !=null)) return;


            UserStationRights Rigth = null;
            Dictionary<int, UserStationRights> UStRigs = null;
            if (!UserStationProcesses.TryGetValue(user, out UStRigs) || !UStRigs.TryGetValue(idInner, out Rigth) ||    !Rigth.BPWrite.Contains(GetCurrentModelId(PRow, dt, idInner, user)))
            { 
                return;
            }
            if (PRow != null)
            {
                PRow.mrid = Mrid;
                PRow.login = user;
                PRow.description = GetTruncateString(Comment);
            }

            ResultOperation r = SaveProcessChanges();
            if (!r.Completed) { PRow.RejectChanges(); throw new Exception(r.CompletedMessage); }

            string Key = getProcesKey(idInner, dt);
            BlockedProcessByMaket.Remove(Key); BlockedProcessByUser.Remove(Key);
        }

        /// <summary>
        /// A maket lock can never be released here. A forced release needs a current row,
        /// HasUserRigth and full rights on the process, and then removes a lock held by any
        /// session. A normal release removes only this session's lock and throws for another's.
        /// When nothing is removed, a generic refresh notice is returned.
        /// </summary>
        private RefreshBP unBlockProcessByUser(int inner, DateTime dt, string Session, string user, bool Forced = false)
        {
            RefreshBP RefRes = null;
            string Key = getProcesKey(inner, dt);
            if (BlockedProcessByMaket.ContainsKey(Key)) throw new Exception("Нельзя разблокировать, поскольку связанный макет отправляется.");
          
            if (Forced)
            {

                List<DataSets.BusinessProcessesDataSet.ProcessRow> PRows;
                DataSets.BusinessProcessesDataSet.ProcessRow PRow = null;

                if (!(GetCurrentProcess(inner, dt, out PRows, out PRow) && PRow !=null)) throw new Exception(string.Format("На {0} бизнес-процесс по станции {1} не запущен.", TimeConverter.SystemToLocalHqEx(dt).ToShortDateString(), UtilityEquipments53500.GetEquipmentDescriptionByInner(inner,dt)));


                BPStationDescription Path = null;
                ResultOperation r = null;
                if (!(r =HasUserRigth(PRow, inner , dt, user, out Path)).Completed) 
                    throw new Exception(r.CompletedMessage);

                BusinessProcess Model = null;
                if(PRow != null )
                {
                    if (!this.Model.TryGetValue(GetCurrentModelId(PRow, dt, inner, user ),out Model )) Model = null;
                }
                else 
                {
                    if (BlockedProcessByUser.ContainsKey(Key))
                    { if (!this.Model.TryGetValue(GetCurrentModelId(null, dt, inner, user), out Model)) Model = null; }
                }

                if (Model != null)
                {
                    if (Model.HasFullRigth(user))
                    {
                        BlockedProcessByUser.Remove(Key);
                        RefRes = new RefreshBP(EventType.BPStationMessageInfo,  inner, dt, -12, -10, Path.GetMessage("Отмена блокировки."), null);
                    }
                    else
                    {
                        throw new Exception("У пользователя не хватает прав на принудительную разблокровку процесса.");
                    }
                }
            }
            else
            {
                string User = null;
                if (BlockedProcessByUser.TryGetValue(Key, out User))
                    
                    if (User.Equals( Session))
                    {
                        BlockedProcessByUser.Remove(Key);
                        RefRes = new RefreshBP(EventType.BPStationMessageInfo, inner, dt, -12, -10, "Отмена блокировки бизнес-процесса.", null);
                    }
                    else
                    { throw new Exception("Процесс заблокирован другим пользователем."); }
            }
            return RefRes ?? new RefreshBP(EventType.BPStationMessageInfo, inner, dt, -12, -10, "Обновление состояния. Вероятна внутрення ошибка.", null);
        }

        private List<RefreshBP> unBlockAllProcessByUser(string Session)
        {
            // Keys are gathered first because removing from a Dictionary while enumerating it
            // throws.
            List<string> keys = new List<string>();
            foreach (KeyValuePair<string, string> kvp in BlockedProcessByUser)
                if (string.Equals(kvp.Value, Session)) keys.Add(kvp.Key);
            List<RefreshBP> refer = new List<RefreshBP>(30);

            RefreshBP refr = null;
            foreach (string key in keys)
            {
                refr = GetBP(key, EventType.BPStationMessageInfo, null, null, "Отмена блокировки групповой отправки(?)", null);
                if (refr != null) refer.Add(refr);
                BlockedProcessByUser.Remove(key);
            }
            return refer;
        }

        private List<RefreshBP> GetBPInstanceByMaket(Guid Mrid, string Message)
        {
            List<RefreshBP> RPostUpdate = new List<RefreshBP>();
            // Index 0 of the headers table is read as the maket's own header. Notices are made
            // only while the maket has no received date.
            Modes.DataAccess.MaketListDataSet.MODES_MaketsRow MktRw = managerMaket.GetMaketHeaders(new Guid[] { Mrid}).MODES_Makets[0];
            if (MktRw.IsdtReceivedNull())
            {
                //По станции были назначены объекты 
                List<int> Objects = new List<int>();
                foreach (DataRow row in managerMaket.GetMaketsInfragibleObjects(new[] { Mrid }).Rows)
                    Objects.Add((int)row[1]);

                BusinessProcess bp = null;
                foreach (DataSets.BusinessProcessesDataSet.ProcessRow row in BPDataSet.Process.Rows)
                    if ((!row.IsmridNull() && object.Equals(row.mrid, Mrid)) || (!row.IsidPHNull() && Objects.Contains(row.innerStation) && (!Model.TryGetValue(row.idPH, out bp)))
                      )
                    {
                        RPostUpdate.Add(new RefreshBP(EventType.BPStationMessageInfo, row.innerStation, MktRw.dtTarget, -10, -10, Message, null));
                    }
            }   
            return RPostUpdate;
        }

        /// <summary>
        /// Удаление макетной привязки
        /// </summary>
        /// <param name="Mrid"></param>
        /// <returns></returns>
        public void RemoveBPMaketLink(Guid Mrid, ref List<RefreshBP> Out)
        {
            // Unlinks the maket from every instance row, marks their descriptions, releases both
            // locks per key and adds one notice per row. The save runs only if a row changed.
            lock (locker)
            {

                if (Out == null) Out = new List<RefreshBP>(5);
                bool ToSave = false;
                foreach (DataSets.BusinessProcessesDataSet.ProcessRow row in BPDataSet.Process.Rows)
                    if (!row.IsmridNull() && object.Equals(row.mrid, Mrid))
                    {
                        ToSave = true;
                        row.SetmridNull();
                        row.description = "Удален созданный макет";
                        Out.Add(new RefreshBP(EventType.BPStationMessageInfo, row.innerStation, row.dt, -10, -10, "Макет удален", null));

                        string Key = getProcesKey(row.innerStation, row.dt);
                        BlockedProcessByUser.Remove(Key);
                        BlockedProcessByMaket.Remove(Key);
                    }
                ResultOperation r = ToSave ? SaveProcessChanges() : null;
                // On failure RejectChanges reverts every unsaved change in the Process table, not
                // just these rows, and the error is rethrown.
                if (r != null && !r.Completed) { BPDataSet.Process.RejectChanges(); throw new Exception(r.CompletedMessage); }
            }
        }

        private void RemoveMakets(Guid[] Mrids)
        {
            // An empty array does nothing. Otherwise the rows of the five maket tables are
            // deleted, saved through UpdateMakets, and InternalEvent is raised with the ids.
            // Errors are logged and not rethrown.
            if (Mrids.Length > 0)
            {
                MaketListDataSet Ms = managerMaket.GetMakets(Mrids.ToArray(), true);
                //Объекты
                foreach (DataRow Rw in Ms.MODES_MaketValues.Rows) Rw.Delete();
                foreach (DataRow Rw in Ms.MODES_MaketObjects.Rows) Rw.Delete();
                foreach (DataRow Rw in Ms.MODES_Makets.Rows) Rw.Delete();
                foreach (DataRow Rw in Ms.MODES_MaketsAccept.Rows) Rw.Delete();
                foreach (DataRow Rw in Ms.MODES_ChildMakets.Rows) Rw.Delete();

                try
                {
                    managerMaket.UpdateMakets(Ms, null, null);
                    if (InternalEvent != null) InternalEvent(Mrids, null);
                }
                catch (Exception w) { Logger.LogWrite(ELevel.Error, ETaskType.BPProces, "RemoveMakets: " + w.Message); }
            }
        }


        /// <summary>
        /// A maket lock is checked first and wins over a user lock. For a user lock ThisSession
        /// needs a non-blank session equal to the holder. Example: holder s1 with target s1 gives
        /// true, and target s2 or null gives false.
        /// </summary>
        private BlockResult IsBlock(int inner, DateTime dt, string TargetSession)
        {
            string UserId = null;

            string Key = getProcesKey(inner, dt);
            if (BlockedProcessByMaket.ContainsKey(Key)) return new BlockResult { Type = BPBlockType.LockByMaket, ThisSession = false };
            if (BlockedProcessByUser.TryGetValue(Key, out UserId)) return new BlockResult { Type = BPBlockType.LockUser, UserDesc = GetSessionUser(UserId), ThisSession = !string.IsNullOrWhiteSpace(TargetSession) && string.Equals(UserId, TargetSession) };
            return new BlockResult { Type = BPBlockType.NoLock };
        }

        /// <summary>
        /// Reads the row for the given task, checks HasUserRigth, and refuses if any user lock
        /// exists, even this session's own, or any maket lock. Otherwise it adds this session's
        /// lock.
        /// </summary>
        private RefreshBP blockProcessBySession(int inner, DateTime dt, string Session, string user, ModesTaskType? idTask)
        {

            BPStationDescription Path = null;

            List<DataSets.BusinessProcessesDataSet.ProcessRow> PRows;
            DataSets.BusinessProcessesDataSet.ProcessRow PRow = null;
            GetCurrentProcess(inner, dt, out PRows, out PRow, idTask);
            ResultOperation ResOp = null;
            if (!(ResOp= HasUserRigth(PRow, inner, dt, user, out Path, idTask)).Completed)
                throw new Exception( ResOp.CompletedMessage);

            string Key = getProcesKey(inner, dt);

            string User = null;
            if (BlockedProcessByUser.TryGetValue(Key, out User)) throw new Exception(string.Format("Ранее заблокировано пользователем '{0}'", GetSessionUser( User)));
            if (BlockedProcessByMaket.ContainsKey(Key)) throw new Exception("Ранее заблокировано отправляющимся макетом");

            if (!BlockedProcessByUser.ContainsKey(Key)) BlockedProcessByUser.Add(Key, Session);
            return new RefreshBP (EventType.BPStationMessageInfo, inner, dt, null, null, Path.GetMessage ("Бизнес-процесс заблокирован."), true);
        }

        /// <summary>
        /// Collects finished rows that carry a maket and a send time. The &amp; tests run all three
        /// checks. null instead of an empty array is what the callers test for.
        /// </summary>
        private SendedMaket[] GetSendedMakets(List<DataSets.BusinessProcessesDataSet.ProcessRow> items)
        {
            List<SendedMaket> sendedItems = new List<SendedMaket>();
            if (items != null)
            {
                foreach (DataSets.BusinessProcessesDataSet.ProcessRow item in items)
                    if (item.IsidPSNull() & !item.IsmridNull() & !item.IsDtSentNull())
                        sendedItems.Add(new SendedMaket() { dtSend = item.DtSent, Mrid = item.mrid, Task = item.SendTask });
            }
            return sendedItems.Count == 0 ?  null : sendedItems.ToArray();
        }

        /// <summary>
        /// Получение текущего процесса по станции на дату.
        /// Если процесс завершён, он возвращается только при совпадении этапа планирования
        /// (переданного или определённого по текущему слою).
        /// </summary>
        private bool GetCurrentProcess(int inner, DateTime dt, out List<DataSets.BusinessProcessesDataSet.ProcessRow> Instances, out DataSets.BusinessProcessesDataSet.ProcessRow PRow, ModesTaskType? targetTask = null)
        {
            // Returns the current row for the station-day, or false with a null row. Null entries
            // are removed from the cached list first. A running row, or a finished row without a
            // process id, is returned as it is. A finished row with a process is returned only if
            // that process's task equals targetTask, or the current layer's task when none is
            // given.
            Instances = null;
            PRow = null;

            if (ProcessInstances.TryGetValue( getProcesKey(inner, dt), out Instances))
            {
                // The index moves on only when nothing was removed, so consecutive null entries
                // are all dropped.
                for(int i = 0; i < Instances.Count; ) if(Instances[i] == null) Instances.RemoveAt(i); else i++;

                if (Instances.Count > 0) PRow = Instances[0];
            }
            if (PRow != null && PRow.IsidPSNull() && !PRow.IsidPHNull())
            {
                StationProcesses sprcs = null;
                // A station missing from StaionInProcess throws here, but only when a finished row
                // with a process exists.
                if (!StaionInProcess.TryGetValue(inner, out sprcs)) throw new Exception(string.Format("Станция {0} не найдена", inner));

                BusinessProcess bp = null;
                if (!Model.TryGetValue(PRow.idPH, out bp)) bp = null;

                ModesTaskType? task = null;
                ModesLayer LR;
                if (targetTask.HasValue) task = targetTask;
                else
                {
                    LR = CurrentLayerUtil.GetCurrentLayer(dt, Layers[sprcs.idArea], 0);
                    if (LR != null) task = (ModesTaskType)LR.IdTask;
                }

                bool Res = (bp != null && task.HasValue && task.Value == bp.Task);

                if (!Res) PRow = null;
                return Res;
            }

            return PRow != null;

        }

        /// <summary>
        /// Strings shorter than 252 characters are kept, and longer ones are cut to their first
        /// 250. Example: 251 characters stay 251 and 252 become 250.
        /// </summary>
        private string GetTruncateString(string str)
        {
            if (str == null || str.Length < 252) return str;
            else return str.Substring(0, 250);
        }

        #endregion DB method
        #endregion Assist method
    }
}
