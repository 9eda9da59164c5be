using System;

namespace Modes.NetAccess
{
    /// <summary>
    /// Событие журнала: идентификатор типа события (idEv справочника, Modes.EventType), его имя, текст, автор, время и узел
    /// </summary>
    public class MEvent
    {
        public MEvent(int id)
        {
            Id = id;
        }

        public int Id { get; private set; }
        public string Name { get; set; }
        public string Message { get; set; }
        public string User { get; set; }
        public DateTime Date { get; set; }
        public string Host { get; set; }
    }

    /// <summary>
    /// Событие обновления НСИ (категория 0): вид НСИ, целевые сутки, изменённые таблицы
    /// </summary>
    public class MEventNSIInfo : MEvent
    {
        public MEventNSIInfo(int id) : base(id)
        {
        }

        /// <summary>
        /// НСИ сохранена в базе данных (EventType.DataBaseNSI_SaveNSI)
        /// </summary>
        public MEventNSIInfo() : this(EventType.DataBaseNSI_SaveNSI)
        {
        }

        public NSIType Type { get; set; }
        public DateTime DTTarget { get; set; }
        public string[] Tables { get; set; }
    }

    /// <summary>
    /// Событие макета (категория 1): целевые сутки, задача, слой, отправитель, идентификатор макета
    /// </summary>
    public class MEventMaket : MEvent
    {
        public MEventMaket(int id) : base(id)
        {
        }

        public DateTime DTTarget { get; set; }
        public int Task { get; set; }
        public int Layer { get; set; }
        public string Sender { get; set; }
        public Guid Mrid { get; set; }
    }

    /// <summary>
    /// Событие экспорта/импорта данных (категория 2): целевые сутки, задача, слой, оборудование
    /// </summary>
    public class MEventDataInfo : MEvent
    {
        public MEventDataInfo(int id) : base(id)
        {
        }

        public DateTime DTTarget { get; set; }
        public int Task { get; set; }
        public int Layer { get; set; }
        public int[] Equipments { get; set; }
    }

    /// <summary>
    /// Событие смены пароля или ролей (категория 3): пользователь, которого оно касается
    /// </summary>
    public class MEventUserAccess : MEvent
    {
        public MEventUserAccess(int id) : base(id)
        {
        }

        public string UserAffected { get; set; }
    }

    /// <summary>
    /// Событие бизнес-процесса (категория 4): станция, сутки, этап, бизнес-процесс
    /// </summary>
    public class MEventBusinesProcess : MEvent
    {
        public MEventBusinesProcess(int id) : base(id)
        {
        }

        public int IdInner { get; set; }
        public DateTime Day { get; set; }
        public int IdStage { get; set; }
        public int IdBP { get; set; }
    }

    /// <summary>
    /// Событие работы модуля (категория 5): модуль
    /// </summary>
    public class MEventModuleWorkProcess : MEvent
    {
        public MEventModuleWorkProcess(int id) : base(id)
        {
        }

        public int Module { get; set; }
    }

    /// <summary>
    /// Событие НСИ шлюза (категория 6): подсистема и версия
    /// </summary>
    public class MEventNSIInfoGW : MEvent
    {
        public MEventNSIInfoGW(int id) : base(id)
        {
        }

        public MEventNSIInfoGW(EEventID id) : this((int)id)
        {
        }

        public string SubSystem { get; set; }
        public DateTime Version { get; set; }
    }

    /// <summary>
    /// Событие планового графика (категория 7): тип графика, сутки, версия, шлюз, клиент
    /// </summary>
    public class MEventPG : MEvent
    {
        public MEventPG(int id) : base(id)
        {
        }

        public PlanType Type { get; set; }
        public DateTime Day { get; set; }
        public DateTime Version { get; set; }
        public int idGate { get; set; }
        public string clientId { get; set; }
    }

    /// <summary>
    /// Событие обратной выборки (категория 8): задача, сутки, шлюз, версия, клиент
    /// </summary>
    public class MEventBack : MEvent
    {
        public MEventBack(int id) : base(id)
        {
        }

        public ModesTaskType Type { get; set; }
        public DateTime Day { get; set; }
        public int idGate { get; set; }
        public DateTime Version { get; set; }
        public string clientId { get; set; }
    }

    /// <summary>
    /// Подтверждение заявки (категория 9): заявка, период, оборудование и его подсистема
    /// </summary>
    public class MEventZVK : MEvent
    {
        public MEventZVK(int id) : base(id)
        {
        }

        public int IdZVK { get; set; }
        public DateTime DTFrom { get; set; }
        public DateTime DTTo { get; set; }
        public int IdInnerEquipment { get; set; }
        public ModelType SubSystemEquipment { get; set; }
    }

    /// <summary>
    /// Событие экспорта (категория 10): станция, целевые сутки, система-получатель, вид данных
    /// </summary>
    public class MEventExport : MEvent
    {
        public MEventExport(int id) : base(id)
        {
        }

        public string Station { get; set; }
        public DateTime DtTarget { get; set; }
        public ExportSystem TargetSystem { get; set; }
        public ExportDataType DataType { get; set; }
    }

    /// <summary>
    /// Уведомление о регламентной задаче планирования (категория 11): станция, целевые сутки, задача
    /// </summary>
    public class MEventReglametTaskNotification : MEvent
    {
        public MEventReglametTaskNotification(int id) : base(id)
        {
        }

        public string Station { get; set; }
        public DateTime DtTarget { get; set; }
        public ModesTaskType TaskType { get; set; }
    }

    /// <summary>
    /// События НСИ шлюза, которые код называет по имени (755 - НСИ актуальна, 756 - получена, 757 - ошибка)
    /// </summary>
    public enum EEventID
    {
        UnknownGWNSIRequestEventID = 757,
        NSIUpdatesAvalible = 758
    }
}
