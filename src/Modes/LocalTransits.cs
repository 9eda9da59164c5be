using System;

namespace Modes
{
    /// <summary>
    /// Пересчёт местного времени с заданным смещением (в часах от UTC) в системное время
    /// </summary>
    public static class LocalTransits
    {
        public static DateTime LocalToSystemEx(DateTime localTime, int offsetHours)
        {
            return DateTime.SpecifyKind(localTime.AddHours(-offsetHours), DateTimeKind.Utc);
        }
    }
}
