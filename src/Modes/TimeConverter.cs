using System;

namespace Modes
{
    /// <summary>
    /// Пересчёт времени: системное время (UTC) и местное время двух синхронных зон
    /// (первая - время головного офиса, Москва; вторая - Сибирь)
    /// </summary>
    public static class TimeConverter
    {
        private static readonly TimeSpan Hq1Offset = TimeSpan.FromHours(3);
        private static readonly TimeSpan Hq2Offset = TimeSpan.FromHours(7);

        /// <summary>
        /// Системное время (UTC) в местное время головного офиса
        /// </summary>
        public static DateTime SystemToLocalHqEx(DateTime systemTime)
        {
            return DateTime.SpecifyKind(ToUtc(systemTime) + Hq1Offset, DateTimeKind.Unspecified);
        }

        /// <summary>
        /// Системное время (UTC) в местное время синхронной зоны zone
        /// </summary>
        public static DateTime SystemToLocalHqEx(this DateTime systemTime, SyncZone zone)
        {
            return DateTime.SpecifyKind(ToUtc(systemTime) + (zone == SyncZone.Second ? Hq2Offset : Hq1Offset), DateTimeKind.Unspecified);
        }

        /// <summary>
        /// Местное время головного офиса в системное время (UTC)
        /// </summary>
        public static DateTime LocalHqToSystemEx(DateTime localTime)
        {
            return DateTime.SpecifyKind(localTime - Hq1Offset, DateTimeKind.Utc);
        }

        /// <summary>
        /// Начало суток первой зоны (в системном времени) в начало тех же суток второй зоны
        /// </summary>
        public static DateTime SystemHq1ToSystemHq2(this DateTime systemTime)
        {
            return DateTime.SpecifyKind(systemTime - (Hq2Offset - Hq1Offset), DateTimeKind.Utc);
        }

        public static DateTime SystemHq2ToSystemHq1(this DateTime systemTime)
        {
            return DateTime.SpecifyKind(systemTime + (Hq2Offset - Hq1Offset), DateTimeKind.Utc);
        }

        /// <summary>
        /// Момент, отсчитанный от системного времени, как системное время (UTC)
        /// </summary>
        public static DateTime UtcNowHqToSystem(this DateTime time)
        {
            return LocalHqToSystemEx(SystemToLocalHqEx(time));
        }

        public static DateTime UtcNowSystemHq1ToSystemHq2(this DateTime time)
        {
            return SystemHq1ToSystemHq2(UtcNowHqToSystem(time));
        }

        private static DateTime ToUtc(DateTime time)
        {
            return time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time;
        }
    }
}
