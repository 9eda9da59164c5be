using System;

namespace Modes
{
    /// <summary>
    /// Версия планового графика: сутки, версия (время составления), тип
    /// </summary>
    [Serializable]
    public class PlanInfoItem
    {
        public int Id { get; set; }
        public DateTime DT { get; set; }
        public DateTime DTReceived { get; set; }
        public PlanType Type { get; set; }
    }
}
