using System;

namespace Modes
{
    /// <summary>
    /// Источник значения (код idSource в базе данных)
    /// </summary>
    public enum ValueSource
    {
        NotDefined = 0,
        Modes = 1,
        Station = 2,
        Both = 3,
        Client = 4,
        Maket = 5,
        StationMaket = 6,
        ImportFile = 7,
        Telemetry = 8,
        Diag = 9,
        EditingStudy = 10,
        Original = 11,
        Edited = 12,
        Database = 13,
        Local = 14,
        Current = 15,
        Any = 16
    }

    /// <summary>
    /// Задача планирования. Одна задача под несколькими именами - одно значение:
    /// 0 - ВСВГО (расчёт), 1 - РСВ (команда, план), 2 - ОУ (печать, факт)
    /// </summary>
    public enum ModesTaskType
    {
        Vsvgo = 0,
        VSVGO = Vsvgo,
        vsvgo = Vsvgo,
        Electro = Vsvgo,
        Rsv = 1,
        RSV = Rsv,
        rsv = Rsv,
        Plan = Rsv,
        Gas = Rsv,
        THourly = Rsv,
        Ou = 2,
        OU = Ou,
        ou = Ou,
        Actual = Ou,
        Heat = Ou,
        TDaily = Ou,
        VSVGP = 3,
        Back = 4,
        Salo = 5,
        Graph = 6,
        ControlPS = 7,
        PlanTDM = 8,
        PlanPPD = 9
    }

    /// <summary>
    /// Тип значения характеристики
    /// </summary>
    public enum ModesValueType
    {
        UnknownValueType = 0,
        Double = 1,
        DoubleValueType = Double,
        Float = Double,
        FloatValueType = Double,
        real = Double,
        Int = 2,
        IntValueType = Int,
        integer = Int,
        Bool = 3,
        BooleanValueType = Bool,
        boolean = Bool,
        String = 4,
        StringValueType = String,
        DateTime = 5,
        DTG = DateTime,
        Enum = 6,
        EnumValueType = Enum,
        Link = 7,
        Text = 8,
        status = 9,
        hideShow = 10
    }

    /// <summary>
    /// Тип модели (набор таблиц и правила работы с ней)
    /// </summary>
    public enum ModelType
    {
        So = 0,
        Building = 1,
        Excessive = 2,
        INTER = 3,
        Model53101 = 4,
        Model53500 = 5,
        OffLine = 6,
        RastrUpravlenie = 7,
        DiagramUpravlenie = 8
    }

    /// <summary>
    /// Состояние жизни характеристики относительно даты среза
    /// </summary>
    public enum LiveState
    {
        Invalid = 0,
        Live = 1,
        Loaded = 2,
        beforeLive = 3,
        afterLive = 4
    }

    /// <summary>
    /// Источник характеристики (2 - только СО, 3 - локальная)
    /// </summary>
    public enum ParamSource
    {
        Current = 0,
        Manual = 1,
        OnlySo = 2,
        Local = 3
    }

    /// <summary>
    /// Состояние отправки макета (биты поля state)
    /// </summary>
    [Flags]
    public enum StatePosted
    {
        None = 0,
        Ready = 1,
        received = Ready,
        Posted = 2,
        posted = Posted,
        Send = Posted,
        sent = 4,
        stationSent = sent,
        Gated = 8,
        NotGated = 16,
        Error = NotGated,
        needAdjust = 32
    }

    /// <summary>
    /// Состояние обработки макета (биты поля state)
    /// </summary>
    [Flags]
    public enum StateProceed
    {
        Start = 0,
        Approved = 64,
        normal = Approved,
        Accepted = Approved,
        PrAccepted = Approved,
        PartiallyAccepted = 128,
        AcceptedOUT = PartiallyAccepted,
        Accepting = 256,
        notIspolnen = Accepting,
        AcceptedIgnoreOUT = 512,
        Received = 1024,
        Rejected = 2048,
        remarkOutOfDate = Rejected,
        PrDeleting = 4096,
        terminated = PrDeleting,
        PrSuperseded = 8192,
        timeChanged = PrSuperseded
    }

    /// <summary>
    /// Синхронная зона
    /// </summary>
    public enum SyncZone
    {
        First = 0,
        Moscow = First,
        Local = First,
        HE = First,
        Second = 1,
        Urals = Second,
        HH = Second
    }

    /// <summary>
    /// Вид дерева объектов
    /// </summary>
    public enum ModesTreeKind
    {
        NotDefined = 0,
        All = 1,
        Export = 2,
        Archive = 3
    }
}
