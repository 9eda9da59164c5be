using System;

namespace Modes.DataAccess
{
    /// <summary>
    /// Расписание запросов к шлюзу СО и его версия по зонам
    /// </summary>
    public interface IManagerSchedule
    {
        OptionsDataSet GetSchedule();
        void SetSchedule(OptionsDataSet schedule);
        DateTime GetScheduleVersion(int idArea);
    }
}
