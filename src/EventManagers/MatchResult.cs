using System.Collections.Generic;
using System.Linq;

namespace lanlara.src.EventManagers
{
    /// <summary>The computed outcome of one match.</summary>
    public sealed class MatchResult
    {
        /// <summary>Uids of the players who won the match.</summary>
        public HashSet<string> Winners { get; }

        /// <summary>Elimination order - index 0 is last-out (placed first). Single-entry brackets are
        /// individuals; multi-entry brackets are co-placed ties.</summary>
        public List<HashSet<string>> Ranking { get; }

        private readonly Dictionary<string, int> kills;
        private readonly Dictionary<string, int> deaths;

        public MatchResult(HashSet<string> winners, List<HashSet<string>> ranking,
            Dictionary<string, int> kills, Dictionary<string, int> deaths)
        {
            // Every input is copied, so later edits to the caller's collections do not change a
            // recorded result.
            Winners = winners != null ? new HashSet<string>(winners) : new HashSet<string>();
            // Ranking stays null when none is given; the Elo step checks for that and skips
            // rating.
            Ranking = ranking != null ? ranking.Select(b => new HashSet<string>(b)).ToList() : null;
            this.kills = kills != null ? new Dictionary<string, int>(kills) : null;
            this.deaths = deaths != null ? new Dictionary<string, int>(deaths) : null;
        }

        /// <summary>
        /// Missing kill and death tables, or unknown uids, count as zero.
        /// </summary>
        public int KillsOf(string uid) => kills != null && kills.TryGetValue(uid, out int k) ? k : 0;
        public int DeathsOf(string uid) => deaths != null && deaths.TryGetValue(uid, out int d) ? d : 0;
        public bool Won(string uid) => Winners.Contains(uid);
    }
}
