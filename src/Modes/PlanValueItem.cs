using System;

namespace Modes
{
    /// <summary>
    /// Значение планового графика: объект (тип, имя), фактор, время (UTC, конец интервала), значение, тип графика
    /// </summary>
    [Serializable]
    public class PlanValueItem
    {
        public PlanValueItem()
        {
        }

        public PlanValueItem(string objName, int objType, int objFactor, DateTime dt, double value, PlanType type)
        {
            ObjName = objName;
            ObjType = objType;
            ObjFactor = objFactor;
            DT = dt;
            Value = value;
            Type = type;
        }

        public string ObjName { get; set; }
        public int ObjType { get; set; }
        public int ObjFactor { get; set; }
        public DateTime DT { get; set; }
        public double Value { get; set; }
        public PlanType Type { get; set; }
    }
}
