namespace Modes.DataAccess
{
    /// <summary>
    /// Настройки для пула соединений со шлюзом СО: расписание запросов к шлюзу
    /// </summary>
    public abstract class ManagerOptions
    {
        public abstract OptionsDataSet GetSchedule();
    }

    /// <summary>
    /// Менеджер оборудования для НСИ пула соединений (задача НСИ - отдельный выпуск)
    /// </summary>
    public class ManagerEquipments
    {
    }

    /// <summary>
    /// Менеджер метаданных для НСИ пула соединений (задача НСИ - отдельный выпуск)
    /// </summary>
    public class ManagerMetadata
    {
    }
}
