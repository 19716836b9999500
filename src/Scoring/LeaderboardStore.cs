using System;
using System.Collections.Generic;
using System.Linq;
using lanlara.src.EventManagers;
using Vintagestory.API.Server;

namespace lanlara.src.Scoring
{
    /// <summary>One player's standing in one event.</summary>
    public class Standing
    {
        public int Wins;
        public int Losses;
        public int Draws;
        public int EventsPlayed;
        public int Kills;
        public int Deaths;
        public double Rating = LeaderboardStore.StartRating;
    }

    public class LeaderboardFile
    {
        /// <summary>Event code -> player uid -> standing.</summary>
        public Dictionary<string, Dictionary<string, Standing>> Events = new Dictionary<string, Dictionary<string, Standing>>();
    }

    /// <summary>Standings per event code (wins, losses, draws, kills, deaths) and a team Elo rating.</summary>
    public class LeaderboardStore : JsonFileStore<LeaderboardFile>
    {
        public const double StartRating = 1000;
        /// <summary>Elo points at stake between two teams.</summary>
        private const double K = 32;

        public LeaderboardStore(ICoreServerAPI sapi) : base(sapi, "leaderboard.json", "leaderboard.json") { }

        private Standing Of(string uid, string eventCode)
        {
            if (!Data.Events.TryGetValue(eventCode, out var players)) Data.Events[eventCode] = players = new Dictionary<string, Standing>();
            if (!players.TryGetValue(uid, out var standing)) players[uid] = standing = new Standing();
            return standing;
        }

        /// <summary>The result being recorded: each standing the recorder counts (under its own
        /// rules) takes its kills and deaths too.</summary>
        public MatchResult Recording { get; set; }

        /// <summary>Every recorded outcome is one event played.</summary>
        private void Count(string uid, string eventCode, Action<Standing> change)
        {
            lock (lockObj)
            {
                var standing = Of(uid, eventCode);
                change(standing);
                standing.EventsPlayed++;
                standing.Kills += Recording?.KillsOf(uid) ?? 0;
                standing.Deaths += Recording?.DeathsOf(uid) ?? 0;
                Save();
            }
        }

        public void RecordWin(string uid, string eventCode) => Count(uid, eventCode, s => s.Wins++);
        public void RecordLoss(string uid, string eventCode) => Count(uid, eventCode, s => s.Losses++);
        public void RecordDraw(string uid, string eventCode) => Count(uid, eventCode, s => s.Draws++);

        /// <summary>
        /// Rates each pair of teams as one Elo game (lower rank beats higher, equal ranks tie),
        /// a team playing at its members' average rating; each member gets the team's change.
        /// </summary>
        public void RecordEloResult(string eventCode, IReadOnlyList<IReadOnlyList<string>> teams, int[] ranks)
        {
            lock (lockObj)
            {
                var ratings = teams.Select(t => t.Count == 0 ? StartRating : t.Average(u => Of(u, eventCode).Rating)).ToArray();
                var change = new double[teams.Count];
                for (int i = 0; i < teams.Count; i++)
                    for (int j = i + 1; j < teams.Count; j++)
                    {
                        double expected = 1 / (1 + Math.Pow(10, (ratings[j] - ratings[i]) / 400));
                        double score = ranks[i] < ranks[j] ? 1 : ranks[i] == ranks[j] ? 0.5 : 0;
                        change[i] += K * (score - expected);
                        change[j] -= K * (score - expected);
                    }
                for (int t = 0; t < teams.Count; t++)
                    foreach (var uid in teams[t]) Of(uid, eventCode).Rating += change[t];
                Save();
            }
        }

        /// <summary>Event codes that have standings.</summary>
        public string[] EventCodes()
        {
            lock (lockObj) return Data.Events.Keys.OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// The standings of one event (any casing), or over all events when the code is empty:
        /// counts summed, the rating averaged by events played. Best rating first.
        /// </summary>
        public List<(string Uid, Standing Standing)> Table(string eventCode)
        {
            lock (lockObj)
            {
                return Data.Events
                    .Where(e => string.IsNullOrEmpty(eventCode) || string.Equals(e.Key, eventCode, StringComparison.OrdinalIgnoreCase))
                    .SelectMany(e => e.Value)
                    .GroupBy(kv => kv.Key, kv => kv.Value)
                    .Select(g => (Uid: g.Key, Standing: Sum(g.ToList())))
                    .OrderByDescending(r => r.Standing.Rating).ThenByDescending(r => r.Standing.Wins)
                    .ToList();
            }
        }

        private static Standing Sum(List<Standing> all) => new Standing
        {
            Wins = all.Sum(s => s.Wins),
            Losses = all.Sum(s => s.Losses),
            Draws = all.Sum(s => s.Draws),
            EventsPlayed = all.Sum(s => s.EventsPlayed),
            Kills = all.Sum(s => s.Kills),
            Deaths = all.Sum(s => s.Deaths),
            Rating = all.Sum(s => s.Rating * Math.Max(1, s.EventsPlayed)) / all.Sum(s => Math.Max(1, s.EventsPlayed))
        };
    }
}
