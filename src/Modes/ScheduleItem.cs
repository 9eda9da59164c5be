using System;

namespace Modes
{
    /// <summary>
    /// Тип запроса расписания шлюза (код type в MODES_Schedule): плановые графики (ПГ) или обратный ход
    /// </summary>
    public enum ScheduleType
    {
        /// <summary>
        /// Values are the type codes stored in MODES_Schedule. PG = 0 is also the default value of
        /// ScheduleItem.Type.
        /// </summary>
        PG = 0,
        Backup = 1
    }

    /// <summary>
    /// Строка расписания запросов к шлюзу СО (MODES_Schedule)
    /// </summary>
    public class ScheduleItem
    {
        public ScheduleType Type { get; set; }
        public DayOfWeek QueryDay { get; set; }
        public TimeSpan QueryTime { get; set; }
        public int DayTargetOffset { get; set; }
        public string QueryUid { get; set; }
        public string Description { get; set; }
        public int idArea { get; set; }
    }
}
