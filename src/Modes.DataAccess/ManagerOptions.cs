using System;
using System.Collections.Generic;
using Modes;

namespace Modes.DataAccess
{
    /// <summary>
    /// Настройки для пула соединений со шлюзом СО: расписание запросов к шлюзу и его версии, абоненты макетов,
    /// даты последнего обновления НСИ и новостей
    /// </summary>
    public abstract class ManagerOptions
    {
        public abstract OptionsDataSet GetSchedule();
        public abstract OptionsDataSet GetAbonents();
        public abstract void SetSchedule(OptionsDataSet schedule);
        public abstract void SetAbonents(OptionsDataSet abonents);
        public abstract void SetVersion(NSIType type, int idArea, DateTime version);
        public abstract DateTime GetScheduleVersion(int idArea);
        public abstract DateTime GetLastNSISyncDate();
        public abstract void SetLastNSISyncDate(DateTime date);
        public abstract DateTime GetLastNewsSyncDate();
        public abstract void SetLastNewsSyncDate(DateTime date);
    }

    /// <summary>
    /// Оборудование для задачи НСИ пула соединений: всё оборудование, его запись, версии реестра и графиков разворота станций
    /// </summary>
    public abstract class ManagerEquipments
    {
        public abstract EquipmentsDataSet GetEquipments();
        public abstract void UpdateEquipments(EquipmentsDataSet changes, bool inTransaction);
        public abstract void SetNewVersion(string clientId, DateTime version, bool isGI);
        public abstract Dictionary<string, DateTime[]> GetEquipmentsVersion(IEnumerable<string> stations);
    }

    /// <summary>
    /// Метаданные для задачи НСИ пула соединений: все метаданные, их запись и версии по зонам
    /// </summary>
    public abstract class ManagerMetadata
    {
        public abstract MetadataDataSet GetMetadata();
        public abstract void UpdateMetadata(MetadataDataSet changes, bool inTransaction);
        public abstract void SetNewVersion(DateTime version, int idArea);
        public abstract DateTime GetMetaDataVersion(int idArea);
    }
}
