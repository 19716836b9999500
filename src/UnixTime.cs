using System;

namespace lanlara.src
{
    /// <summary>Wall-clock time as Unix seconds, the unit of every *Unix field the mod stores or sends.</summary>
    public static class UnixTime
    {
        public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    /// <summary>Short human-readable durations for log and audit lines.</summary>
    public static class TimeText
    {
        /// <summary>"42s", "3m 12s", "2h 5m" or "3d 4h"; negative values read as 0s.</summary>
        public static string Duration(long seconds)
        {
            if (seconds < 60) return System.Math.Max(0, seconds) + "s";
            if (seconds < 3600) return $"{seconds / 60}m {seconds % 60}s";
            if (seconds < 86400) return $"{seconds / 3600}h {seconds % 3600 / 60}m";
            return $"{seconds / 86400}d {seconds % 86400 / 3600}h";
        }
    }
}
