namespace Modes
{
    /// <summary>
    /// Тип планового графика: номер графика СО (plantype в pg_data, planN в pg_info, суффикс queryuid расписания)
    /// </summary>
    public enum PlanType
    {
        R = 0
    }
}
