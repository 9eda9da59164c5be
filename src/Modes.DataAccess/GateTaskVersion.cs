using System;

namespace Modes.DataAccess
{
    /// <summary>
    /// Версия данных задачи шлюза на сутки для участника: xTask - тип графика (задачи), Version - версия;
    /// задача шлюза, шлюз, станция (inner) и уровень квитирования (null - квитанция не отправлена, 0 - отправлена)
    /// </summary>
    [Serializable]
    public class GateTaskVersion
    {
        public GateTaskVersion()
        {
        }

        public GateTaskVersion(GateTasks gateTask)
        {
            GateTask = gateTask;
        }

        public GateTasks GateTask { get; set; }
        public string clientId { get; set; }
        public DateTime DtTarget { get; set; }
        public int xTask { get; set; }
        public DateTime Version { get; set; }
        public int idGate { get; set; }
        public int inner { get; set; }
        public int? AccLevel { get; set; }
    }
}
