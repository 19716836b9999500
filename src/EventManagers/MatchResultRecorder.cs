using System;
using System.Collections.Generic;
using System.Linq;
using lanlara.src.Bots;
using lanlara.src.Network;
using lanlara.src.Scoring;
using Vintagestory.API.Server;

namespace lanlara.src.EventManagers
{
    /// <summary>Records one finished match's <see cref="MatchResult"/> - rewards first, then standings
    /// (Wins/Losses/Draws, per event code), head-to-head totals, and finally the result
    /// notification/match history.</summary>
    public class MatchResultRecorder
    {
        private readonly CANEventManager manager;
        private readonly ICoreServerAPI sapi;
        private readonly Config config;

        public MatchResultRecorder(CANEventManager manager, ICoreServerAPI sapi, Config config)
        {
            this.manager = manager;
            this.sapi = sapi;
            this.config = config;
        }

        /// <summary>
        /// Order is fixed: rewards, then standings and Elo, then head-to-head, then the broadcast
        /// and history entry.
        /// </summary>
        public void Record(RunningEvent runningEvent, MatchResult result)
        {
            manager.RewardDistributor?.DistributeRewards(runningEvent, result);
            RecordStandings(runningEvent, result);
            RecordHeadToHead(runningEvent, result);
            PublishResult(runningEvent, result);
        }

        /// <summary>Side-vs-side running head-to-head totals. Only lobbies with exactly two starting
        /// groups record; every non-bot pair across the two sides is recorded once (a draw when both
        /// or neither of the pair won).</summary>
        private void RecordHeadToHead(RunningEvent runningEvent, MatchResult result)
        {
            var h2h = manager.HeadToHead;
            var groups = runningEvent.ParticipantsByGroupsBefore;
            // With three or more sides there is no single opponent pairing, so nothing is
            // recorded.
            if (h2h == null || groups == null || groups.Count != 2) return;
            foreach (var a in groups[0])
            {
                if (BotIdentity.IsBot(a)) continue;
                foreach (var b in groups[1])
                {
                    if (BotIdentity.IsBot(b)) continue;
                    // For example, a member of the winning side against a member of the losing
                    // side records one win for the first; if both sides lost, it records a draw.
                    bool aWon = result.Won(a), bWon = result.Won(b);
                    if (aWon == bWon) h2h.RecordDraw(a, b);
                    else h2h.RecordWin(aWon ? a : b, aWon ? b : a);
                }
            }
        }

        /// <summary>Leaderboard standings and Elo: only for rated events, never when rating is
        /// suppressed for this run, never for a lobby with any bot, and never for a match shorter
        /// than the contribution gate.</summary>
        private void RecordStandings(RunningEvent runningEvent, MatchResult result)
        {
            var lb = manager.Leaderboard;
            if (!runningEvent.Event.Rated || lb == null || runningEvent.SuppressRating) return;

            // A bot loss/draw must never count even when a player still won.
            if (runningEvent.ParticipantsBefore.Any(BotIdentity.IsBot))
            {
                sapi.World.Logger.Notification(
                    "Skipping leaderboard/Elo for {0}: the lobby contained bots.", runningEvent.Event.Code);
                return;
            }

            // minElapsed is only used for the log line below.
            if (RewardResolver.BelowContributionGate(runningEvent.Event, config, runningEvent.ElapsedSeconds,
                    out var minElapsed))
            {
                sapi.World.Logger.Notification("Skipping leaderboard/Elo for {0}: match too short ({1:0}s < {2}s) - anti-throw.",
                    runningEvent.Event.Code, runningEvent.ElapsedSeconds, minElapsed);
                return;
            }

            var eventCode = runningEvent.Event.Code;
            if (result.Winners.Count == 0)
            {
                // Nobody won - every participant of the starting lineup draws.
                foreach (var uid in runningEvent.ParticipantsBefore)
                    lb.RecordDraw(uid, eventCode);
            }
            else
            {
                foreach (var uid in result.Winners)
                    lb.RecordWin(uid, eventCode);
                // Loss goes to every starting participant who did not win, including players who
                // left before the match started.
                foreach (var uid in runningEvent.ParticipantsBefore)
                    if (!result.Won(uid)) lb.RecordLoss(uid, eventCode);
            }

            RecordElo(runningEvent, result, eventCode);
        }

        /// <summary>Team-style Elo per match over the starting side groups - skipped when the result
        /// has no ranking or there are fewer than two sides. Each side is rated by ordinal rank.</summary>
        private void RecordElo(RunningEvent runningEvent, MatchResult result, string eventCode)
        {
            var sides = runningEvent.ParticipantsByGroupsBefore;
            var ranking = result.Ranking;
            if (ranking == null || sides == null || sides.Count < 2) return;

            var teams = new List<IReadOnlyList<string>>(sides.Count);
            var ranks = new int[sides.Count];
            for (int t = 0; t < sides.Count; t++)
            {
                teams.Add(sides[t].ToList());
                // Rank of the first bracket holding a member of this team; a team absent from the
                // ranking places last.
                int bracket = ranking.FindIndex(b => sides[t].Any(b.Contains));
                // Ties share a rank, and a side whose members are missing takes rank Count: with 3
                // brackets and side B unranked, A=0 and B=3.
                ranks[t] = bracket >= 0 ? bracket : ranking.Count;
            }

            // Leaderboard was checked for null in RecordStandings, the only caller.
            manager.Leaderboard.RecordEloResult(eventCode, teams, ranks);
        }

        private void PublishResult(RunningEvent runningEvent, MatchResult result)
        {
            // Bot uids resolve through this run's bot registry, falling back to the name derived from
            // the synthetic uid; real players resolve through the manager.
            string DisplayName(string uid) => BotIdentity.IsBot(uid)
                ? runningEvent.Bots.NameOf(uid)
                  ?? BotIdentity.NameOfUid(uid)
                : NameOf(uid);

            // Rows follow the starting lineup order, so players knocked out early still appear
            // with their stats.
            var rows = runningEvent.ParticipantsBefore
                .Select(uid => (Name: DisplayName(uid), Kills: result.KillsOf(uid), Deaths: result.DeathsOf(uid),
                                Won: result.Won(uid)))
                .ToList();

            var networkHandler = manager.NetworkHandler;
            if (networkHandler != null)
            {
                var winnerNames = result.Winners.Select(DisplayName).ToArray();
                var entries = rows.Select(r => new ScoreEntryMsg
                {
                    PlayerName = r.Name, Kills = r.Kills, Deaths = r.Deaths, Alive = r.Won
                }).ToArray();
                networkHandler.SendEventResult(runningEvent, winnerNames, entries);
            }

            manager.MatchHistory?.Add(new MatchHistoryEntry
            {
                EventCode = runningEvent.Event.Code,
                TimestampUnix = UnixTime.Now,
                WinnerNames = result.Winners.Select(DisplayName).ToArray(),
                DurationSeconds = (int)runningEvent.ElapsedSeconds,
                Scores = rows.Select(r => new MatchPlayerScore
                {
                    PlayerName = r.Name, Kills = r.Kills, Deaths = r.Deaths, Won = r.Won
                }).ToList()
            });
        }

        private string NameOf(string uid) => manager.NameOf(uid);
    }
}
