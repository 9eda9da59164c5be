using System;

namespace Modes
{
    /// <summary>
    /// Источник значения (код idSource в базе данных). В слое два ряда значений: Modes (станционные данные) и ImportFile
    /// </summary>
    public enum ValueSource
    {
        NotDefined = 0,
        Modes = 1,
        ImportFile = 2,
        /// <summary>
        /// Both is numerically Modes | ImportFile (1 | 2 = 3), although the enum is not [Flags].
        /// </summary>
        Both = 3,
        Client = 4,
        Maket = 5,
        /// <summary>
        /// Code 6 has no member. Codes are stored as idSource, so existing numbers must not change.
        /// </summary>
        Telemetry = 7,
        Diag = 8,
        EditingStudy = 9,
        Original = 10,
        Edited = 11,
        Database = 12,
        Local = 13,
        Current = 14,
        Any = 15
    }

    /// <summary>
    /// Задача планирования: 0 - ВСВГО (расчёт), 1 - РСВ (команда, план), 2 - ОУ (печать, факт).
    /// Этапы бизнес-процессов (роли PlanPPD, PlanTDM, PlanControlPS) - те же задачи 0..2: код задачи слоя и макета
    /// </summary>
    public enum ModesTaskType
    {
        /// <summary>
        /// Only 0..2 are business-process stages and have names in ModesUtils. The values are
        /// stored as layer and maket task codes.
        /// </summary>
        Vsvgo = 0,
        Rsv = 1,
        Ou = 2,
        VSVGP = 3,
        Back = 4,
        Salo = 5,
        Graph = 6
    }

    /// <summary>
    /// Тип значения характеристики
    /// </summary>
    public enum ModesValueType
    {
        UnknownValueType = 0,
        Double = 1,
        Int = 2,
        Bool = 3,
        String = 4,
        DateTime = 5,
        Enum = 6,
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
        OffLine = 6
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
    /// Состояние отправки макета: младшие биты поля state
    /// </summary>
    [Flags]
    public enum StatePosted
    {
        /// <summary>
        /// The posted bits occupy 1..8 and the StateProceed bits start at 16, so both combine in
        /// one state int. For example, state 18: 18 &amp; 15 = 2 (posted) and 18 &amp; ~15 = 16
        /// (normal).
        /// </summary>
        None = 0,
        received = 1,
        posted = 2,
        sent = 4,
        needAdjust = 8
    }

    /// <summary>
    /// Состояние обработки макета: старшие биты поля state. Принятый полностью макет - 65 (received | Accepted),
    /// частично - 129 (received | PartiallyAccepted), созданный - 18 (posted | normal)
    /// </summary>
    [Flags]
    public enum StateProceed
    {
        /// <summary>
        /// No processing bit is set, so a state holding only StatePosted bits reads as Start.
        /// </summary>
        Start = 0,
        normal = 16,
        Rejected = 32,
        Accepted = 64,
        PartiallyAccepted = 128,
        PrSuperseded = 256,
        AcceptedIgnoreOUT = 512
    }

    /// <summary>
    /// Синхронная зона
    /// </summary>
    public enum SyncZone
    {
        First = 0,
        Second = 1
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
