/*
 * Builds the result-side replies of the server handler. The registered handlers answer leaderboard
 * and match-history requests to the asking player only, built fresh from the manager's stores on
 * each request. SendEventResult sends the end-of-match message to the match's online players and
 * spectators. FillRewardFields adds cost, prize and reward-cap details to an event-list row that
 * is already filled.
 */
using System;
using System.Linq;
using lanlara.src.EventManagers;
using lanlara.src.EventManagers.events;
using Vintagestory.API.Server;

namespace lanlara.src.Network
{
    // Results: the end-of-match message, the leaderboard, the match history, and the reward
    // lines of the event list.
    public partial class ServerNetworkHandler
    {
        /// <summary>
        /// Called once from the constructor; it sets one handler per request type on the channel.
        /// </summary>
        partial void RegisterResultHandlers()
        {
            // A null EventCode is passed to Table unchanged and echoed back as "". WinRate with 3
            // wins in 4 events is 0.75, and 0 events gives 0 rather than a division by zero.
            // Rating uses Math.Round's default to-even rounding, so 1499.5 and 1500.5 both become
            // 1500.
            On<RequestLeaderboardMsg>((player, msg) => Send(new LeaderboardMsg
            {
                Entries = manager.Leaderboard.Table(msg.EventCode).Select(row => new LeaderboardEntryMsg
                {
                    PlayerName = manager.NameOf(row.Uid),
                    Wins = row.Standing.Wins,
                    Losses = row.Standing.Losses,
                    Kills = row.Standing.Kills,
                    Deaths = row.Standing.Deaths,
                    EventsPlayed = row.Standing.EventsPlayed,
                    // No deaths: the kills themselves, as a K/D column usually reads.
                    KDRatio = row.Standing.Deaths == 0 ? row.Standing.Kills : (float)row.Standing.Kills / row.Standing.Deaths,
                    WinRate = row.Standing.EventsPlayed == 0 ? 0 : (float)row.Standing.Wins / row.Standing.EventsPlayed,
                    Rating = (int)Math.Round(row.Standing.Rating)
                }).ToArray(),
                AvailableEventCodes = manager.Leaderboard.EventCodes(),
                FilteredEventCode = msg.EventCode ?? ""
            }, player));

            // Entries keep the order Newest() yields, and each stored score is copied into its own
            // message type before sending.
            On<RequestMatchHistoryMsg>((player, msg) => Send(new MatchHistoryMsg
            {
                Entries = manager.MatchHistory.Newest().Select(e => new MatchHistoryEntryMsg
                {
                    EventCode = e.EventCode,
                    TimestampUnix = e.TimestampUnix,
                    WinnerNames = e.WinnerNames,
                    DurationSeconds = e.DurationSeconds,
                    Scores = e.Scores.Select(s => new MatchHistoryScoreMsg { PlayerName = s.PlayerName, Kills = s.Kills, Deaths = s.Deaths, Won = s.Won }).ToArray()
                }).ToArray()
            }, player));
        }

        /// <summary>The result to every player of the match still online (those knocked out
        /// early too) and its spectators.</summary>
        public void SendEventResult(RunningEvent runningEvent, string[] winnerNames, ScoreEntryMsg[] finalScores)
        {
            // Distinct sends a player who is both participant and spectator a single packet.
            // OfType drops uids PlayerByUid cannot resolve (null), and the Playing filter skips
            // anyone disconnected or still connecting.
            var players = runningEvent.ParticipantsBefore.Concat(runningEvent.Spectators.Keys).Distinct()
                .Select(sapi.World.PlayerByUid).OfType<IServerPlayer>().Where(p => p.ConnectionState == EnumClientState.Playing).ToArray();
            Send(new EventResultMsg
            {
                WinnerNames = winnerNames,
                FinalScores = finalScores,
                DurationSeconds = (float)runningEvent.ElapsedSeconds,
                EventId = runningEvent.Id
            }, players);
        }

        /// <summary>What the event costs and pays, and the asking player's reward cap for it.</summary>
        private void FillRewardFields(EventListEntryMsg entry, IServerPlayer player)
        {
            // The row's GameModeCode is the event code, so each row is looked up again by it.
            var ev = manager.FindEvent(entry.GameModeCode);
            var rewards = ev.Rewards;
            var distributor = manager.RewardDistributor;
            entry.EntryFeeItems = rewards.EntryFeeItems;
            entry.EntryFeeRakePercent = rewards.EntryFeeRake;
            // Winner and participation items come from the distributor rather than straight from
            // ev.Rewards, then are packed for sending.
            entry.WinnerItems = ItemSetUtil.Pack(distributor.WinnerItemsOf(ev));
            // A null Placement list leaves PlacementRewards null instead of an empty array.
            entry.PlacementRewards = rewards.Placement?.Select(t => new RewardTierMsg { Place = t.Place, Items = t.Items }).ToArray();
            entry.ParticipationItems = ItemSetUtil.Pack(distributor.ParticipationItemsOf(ev));
            (entry.RewardCapActive, entry.RewardsRemaining, entry.SecondsToNextReward) = distributor.CapState(player.PlayerUID, ev);
        }
    }
}
