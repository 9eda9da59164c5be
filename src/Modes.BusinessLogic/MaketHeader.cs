/*
 * Holds the header of a maket in the business layer: identity, timestamps, task, layer and area,
 * check and signature results, posting and processing states, plus gate answer, user right flag,
 * station inners and cross coefficients. A header can be built from separate values, copied from
 * another IMaketHeader, or overwritten in place by InitialMaketHeader; the last two read the same
 * set of properties. Most properties have private setters, so they change only through those three
 * paths. HasUserRgt, GateAnswer, CrossMaket and StationInners have public setters, so any caller
 * can change them.
 */
using System;

namespace Modes.BusinessLogic
{
    /// <summary>
    /// конкретная реализация заголовка макета - bl-слой
    /// </summary>
    public class MaketHeader : IMaketHeader
    {
        /// <summary>
        /// заголовок макета
        /// </summary>
        public MaketHeader(Guid mrid, DateTime? dtCreated, DateTime? dtReceived, DateTime? dtSent, 
            DateTime dtTarget, Int32 state, int id_Task, Boolean? afterGateClosed, String sender, 
            String comment, Boolean? checkPassed, Boolean? sigValid, Int32? id_layer, Int32? id_acceptlayer, 
            Int32 idArea, Boolean isStationMaket, StatePosted stPosted, StateProceed stProceed, 
            String GateAnswer, bool HasUserRgt, String StationInners)
        {
            // This constructor takes no cross coefficients, so CrossMaket stays null until its
            // public setter is used.
            Mrid = mrid;
            DtCreated = dtCreated;
            DtReceived = dtReceived;
            DtSent = dtSent;
            DtTarget = dtTarget;
            State = state;
            Id_Task = id_Task;
            // AfterGateClosed, CheckPassed and SigValid are nullable Booleans, so a null value is
            // kept apart from false and passed through unchanged.
            AfterGateClosed = afterGateClosed;
            Sender = sender;
            Comment = comment;
            CheckPassed = checkPassed;
            SigValid = sigValid;
            Id_Layer = id_layer;
            Id_AcceptLayer = id_acceptlayer;
            // IdArea is a plain Int32, while Id_Layer and Id_AcceptLayer stay nullable, so a
            // missing layer is kept as null rather than 0.
            IdArea = idArea;
            IsStationMaket = isStationMaket;
            StPosted = stPosted;
            StProceed = stProceed;
            // The parameters HasUserRgt, GateAnswer and StationInners have the same names as the
            // properties, so the this. prefix is needed to reach the properties. Without it, each
            // line would assign the parameter to itself and leave the property at its default.
            this.HasUserRgt = HasUserRgt;
            this.GateAnswer = GateAnswer;
            this.StationInners = StationInners;
        }

        /// <summary>
        /// Copies every property from another header, CrossMaket included. The array reference is
        /// shared, so changing an element through one header also changes it for the other. A null
        /// maketHeader throws NullReferenceException on the first read, before any field is set.
        /// </summary>
        public MaketHeader(IMaketHeader maketHeader)
        {
            Mrid = maketHeader.Mrid;
            DtCreated = maketHeader.DtCreated;
            DtReceived = maketHeader.DtReceived;
            DtSent = maketHeader.DtSent;
            DtTarget = maketHeader.DtTarget;
            State = maketHeader.State;
            Id_Task = maketHeader.Id_Task;
            AfterGateClosed = maketHeader.AfterGateClosed;
            Sender = maketHeader.Sender;
            Comment = maketHeader.Comment;
            CheckPassed = maketHeader.CheckPassed;
            SigValid = maketHeader.SigValid;
            Id_Layer = maketHeader.Id_Layer;
            Id_AcceptLayer = maketHeader.Id_AcceptLayer;
            IdArea = maketHeader.IdArea;
            IsStationMaket = maketHeader.IsStationMaket;
            StPosted = maketHeader.StPosted;
            StProceed = maketHeader.StProceed;
            HasUserRgt = maketHeader.HasUserRgt;
            CrossMaket = maketHeader.CrossMaket;
            GateAnswer = maketHeader.GateAnswer;
            StationInners = maketHeader.StationInners;
        }

        /// <summary>
        /// As with the other header fields, the private setter means the value comes only from a
        /// constructor or from InitialMaketHeader.
        /// </summary>
        private Guid _mrid;
        /// <summary>
        /// макетный Id-объект
        /// </summary>
        public Guid Mrid
        {
            get { return _mrid; }
            private set { _mrid = value; }
        }

        private DateTime? _dtCreated;
        /// <summary>
        /// Время создания макета
        /// </summary>
        public System.Nullable<DateTime> DtCreated
        {
            get { return _dtCreated; }
            private set { _dtCreated = value; }
        }

        private DateTime? _dtReceived;
        /// <summary>
        /// Время получения макета
        /// </summary>
        public System.Nullable<DateTime> DtReceived
        {
            get { return _dtReceived; }
            private set { _dtReceived = value; }
        }

        private DateTime? _dtSent;
        /// <summary>
        /// Время отправки макета в ОДУ
        /// </summary>
        public System.Nullable<DateTime> DtSent
        {
            get { return _dtSent; }
            private set { _dtSent = value; }
        }

        private DateTime _dtTarget;
        /// <summary>
        /// целевое время
        /// </summary>
        public System.DateTime DtTarget
        {
            get { return _dtTarget; }
            private set { _dtTarget = value; }
        }

        private Int32 _state;
        /// <summary>
        /// состояние макета
        /// </summary>
        public Int32 State
        {
            get { return _state; }
            private set { _state = value; }
        }

        private Int32 _idTask;
        /// <summary>
        /// ID-задачи
        /// </summary>
        public Int32 Id_Task
        {
            get { return _idTask; }
            private set { _idTask = value; }
        }

        private Boolean? _afterGateClosed;
        /// <summary>
        /// признак того, что макет получен после закрытия задачи
        /// </summary>
        public System.Nullable<Boolean> AfterGateClosed
        {
            get { return _afterGateClosed; }
            private set { _afterGateClosed = value; }
        }

        private string _sender;
        /// <summary>
        /// Отправитель
        /// </summary>
        public String Sender
        {
            get { return _sender; }
            private set { _sender = value; }
        }

        private string _comment;
        /// <summary>
        /// Комментарий
        /// </summary>
        public String Comment
        {
            get { return _comment; }
            private set { _comment = value; }
        }

        private Boolean? _checkPassed;
        /// <summary>
        /// признак результата проверки
        /// </summary>
        public System.Nullable<Boolean> CheckPassed
        {
            get { return _checkPassed; }
            private set { _checkPassed = value; }
        }

        private Boolean? _sigValid;
        /// <summary>
        /// признак результата проверки подписи
        /// </summary>
        public System.Nullable<Boolean> SigValid
        {
            get { return _sigValid; }
            private set { _sigValid = value; }
        }

        private Int32? _idLayer;
        /// <summary>
        /// уровень
        /// </summary>
        public System.Nullable<Int32> Id_Layer
        {
            get { return _idLayer; }
            private set { _idLayer = value; }
        }

        private Int32? _idAcceptLayer;
        /// <summary>
        /// принятый уровень
        /// </summary>
        public System.Nullable<Int32> Id_AcceptLayer
        {
            get { return _idAcceptLayer; }
            private set { _idAcceptLayer = value; }
        }

        private Int32 _idArea;
        /// <summary>
        /// участок
        /// </summary>
        public Int32 IdArea
        {
            get { return _idArea; }
            private set { _idArea = value; }
        }

        private Boolean _isStationMaket;
        /// <summary>
        /// макет по станции (true - да, false - нет)
        /// </summary>
        public Boolean IsStationMaket
        {
            get { return _isStationMaket; }
            private set { _isStationMaket = value; }
        }

        private StatePosted _stPosted;
        /// <summary>
        /// состояние макета
        /// </summary>
        public StatePosted StPosted
        {
            get { return _stPosted; }
            private set { _stPosted = value; }
        }

        private StateProceed _stProceed;
        /// <summary>
        /// состояние макта
        /// </summary>
        public StateProceed StProceed
        {
            get { return _stProceed; }
            private set { _stProceed = value; }
        }

        /// <summary>
        /// вместо конструктора
        /// </summary>
        /// <param name="header"></param>
        public void InitialMaketHeader(IMaketHeader header)
        {
            // Overwrites every field of an existing instance with the values from header, the same
            // set the copy constructor reads, so one object can be refilled in place. The
            // properties are independent, so the order of assignment does not matter. A null
            // header throws on the first read, leaving every field unchanged.
            Mrid = header.Mrid;
            DtCreated = header.DtCreated;
            DtReceived = header.DtReceived;
            DtSent = header.DtSent;
            DtTarget = header.DtTarget;
            State = header.State;
            Id_Task = header.Id_Task;
            AfterGateClosed = header.AfterGateClosed;
            Sender = header.Sender;
            Comment = header.Comment;
            CheckPassed = header.CheckPassed;
            SigValid = header.SigValid;
            Id_Layer = header.Id_Layer;
            IdArea = header.IdArea;
            IsStationMaket = header.IsStationMaket;
            StPosted = header.StPosted;
            StProceed = header.StProceed;
            Id_AcceptLayer = header.Id_AcceptLayer;
            HasUserRgt = header.HasUserRgt;
            // CrossMaket is shared by reference here as well, not copied element by element.
            CrossMaket = header.CrossMaket;
            GateAnswer = header.GateAnswer;
            StationInners = header.StationInners;
        }

        /// <summary>
        /// From here on the properties have public setters, so unlike the fields above they can
        /// change after construction.
        /// </summary>
        private bool _hasUserRgt;
        /// <summary>
        /// признак права модификации макета (true - есть у пользователя, false - нет)
        /// </summary>
        public bool HasUserRgt
        {
            get { return _hasUserRgt; }
            set { _hasUserRgt = value; }
        }

        private string _gateAnswer;
        /// <summary>
        /// ответ шлюза
        /// </summary>
        public string GateAnswer
        {
            get { return _gateAnswer; }
            set { _gateAnswer = value; }
        }

        /// <summary>
        /// May be null, because the value constructor never sets it.
        /// </summary>
        private OffLineCross[] _crossMaket;
        /// <summary>
        /// коэффициенты макета формата 53500
        /// </summary>
        public OffLineCross[] CrossMaket
        {
            get { return _crossMaket; }
            set { _crossMaket = value; }
        }

        private string _stationInners;
        /// <summary>
        /// внутренние станции
        /// </summary>
        public string StationInners
        {
            get { return _stationInners; }
            set { _stationInners = value; }
        }
    }
}
