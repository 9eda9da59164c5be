using System;

namespace Modes.DataAccess
{
    /// <summary>
    /// Версия данных задачи шлюза на сутки для участника: xTask - тип графика (задачи), Version - версия
    /// </summary>
    [Serializable]
    public class GateTaskVersion
    {
        public string clientId { get; set; }
        public DateTime DtTarget { get; set; }
        public int xTask { get; set; }
        public DateTime Version { get; set; }
    }
}
