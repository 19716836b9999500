using System;
using System.Collections.Generic;
using System.Linq;

namespace lanlara.src.Tournaments
{
    /// <summary>The tournaments: their settings, signups, brackets and matches.</summary>
    public class TournamentManager
    {
        /// <summary>"19:00;21:30" as minutes after midnight, sorted; null when any piece is not a
        /// time of day, empty for an empty text.</summary>
        public static int[] ParseTimesOfDay(string packed)
        {
            var minutes = new List<int>();
            foreach (var piece in (packed ?? "").Split(';').Select(p => p.Trim()).Where(p => p.Length > 0))
            {
                var parts = piece.Split(':');
                if (parts.Length != 2 || !int.TryParse(parts[0], out int h) || !int.TryParse(parts[1], out int m)
                    || h < 0 || h > 23 || m < 0 || m > 59 || parts[1].Length != 2) return null;
                minutes.Add(h * 60 + m);
            }
            return minutes.Distinct().OrderBy(m => m).ToArray();
        }
    }
}
