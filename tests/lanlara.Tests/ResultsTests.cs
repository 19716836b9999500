/*
 * Checks how a finished Dueling match pays, rates and reports, driving a hosted server and two
 * joined clients through network messages and clock ticks. Start builds a host with one arena and
 * the clients Ann and Bob. Fight queues both, runs the clock past the countdown plus a chosen
 * match length, then ends the match with a kill. Each test then reads rewards from inventories and
 * ratings and history from later request replies, covering the minimum length, bot lobbies, the
 * reward rate cap and entry fees.
 */
using System.Collections.Generic;
using System.Linq;
using lanlara.src.Bots;
using lanlara.src.EventManagers;
using lanlara.src.EventManagers.events;
using lanlara.src.Network;
using lanlara.src.QueueManagers;
using Vintagestory.Host;
using Xunit;

namespace LanlaraTests
{
    public class ResultsTests
    {
        private static (GameHost Host, ClientApi Ann, ClientApi Bob) Start()
        {
            var host = Hosting.Start();
            // A single arena, so queued duels can only run one at a time.
            host.AddPlace("Pit", new[] { "ARENA" }, 2);
            return (host, host.Join("Ann"), host.Join("Bob"));
        }

        /// <summary>Both queue for Dueling; after the countdown and the given seconds the winner kills the loser.</summary>
        private static RunningEvent Fight(GameHost host, ClientApi loser, ClientApi winner, float seconds)
        {
            loser.Handler().Send(new JoinEventRequestMsg { EventCode = "Dueling" });
            winner.Handler().Send(new JoinEventRequestMsg { EventCode = "Dueling" });
            // One tick lets the server pair the two queued players and start the match, which must
            // then be the only one running.
            host.Tick();
            // The match is captured before the kill, so the caller keeps a handle to it and its
            // result after it ends.
            var match = host.Mod().CANEventManager.RunningEventsSnapshot().Single();
            host.RunFor(5.5f + seconds);
            // The receiving player dies and the argument is the killer, so the winner is left
            // standing and the next tick settles the result.
            loser.Player.Kill(winner.Player.Entity);
            host.Tick();
            return match;
        }

        [Fact]
        public void ARatedDuelUpdatesStandingsEloAndHeadToHeadPaysTheWinnerAndShowsOverTheChannel()
        {
            var (host, ann, bob) = Start();
            using var _ = host;
            // Thirty-one seconds keeps the match above the minimum length that a one-second match
            // falls under in the next test.
            Fight(host, ann, bob, 31);

            Assert.Equal(1, bob.Player.Count("game:gear-rusty"));
            Assert.Equal(0, ann.Player.Count("game:gear-rusty"));
            // The record is read winner first, and one result lands in its first field for Bob
            // over Ann.
            Assert.Equal((1, 0, 0), host.Mod().CANEventManager.HeadToHead.Get(bob.Player.PlayerUID, ann.Player.PlayerUID));
            Assert.Equal(new[] { "Bob" }, ann.Handler().Last<EventResultMsg>().Value.WinnerNames);

            // The lowercase code still finds the Dueling board, so event code lookup is expected
            // to ignore case.
            ann.Handler().Send(new RequestLeaderboardMsg { EventCode = "dueling" });
            ann.Handler().Send(new RequestMatchHistoryMsg());
            host.Tick();
            var board = ann.Handler().Last<LeaderboardMsg>().Value;
            Assert.Equal(new[] { "Dueling" }, board.AvailableEventCodes);
            var (first, second) = (board.Entries[0], board.Entries[1]);
            // Entries come back best first; the ratings 1016 and 984 sit 16 either side of 1000, a
            // symmetric swing for the one rated result.
            Assert.Equal(("Bob", 1, 0, 1, 1016), (first.PlayerName, first.Wins, first.Losses, first.Kills, first.Rating));
            // One kill with no deaths gives a KD ratio of 1 rather than a division by zero, and
            // one win in one event gives a win rate of 1.
            Assert.Equal((1f, 1f), (first.KDRatio, first.WinRate));
            Assert.Equal(("Ann", 0, 1, 1, 984), (second.PlayerName, second.Wins, second.Losses, second.Deaths, second.Rating));
            Assert.Equal((0f, 0f, 1), (second.KDRatio, second.WinRate, second.EventsPlayed));

            var entry = ann.Handler().Last<MatchHistoryMsg>().Value.Entries.Single();
            Assert.Equal("Dueling", entry.EventCode);
            Assert.Equal(new[] { "Bob" }, entry.WinnerNames);
            // The recorded duration covers at least the 31 seconds fought.
            Assert.True(entry.DurationSeconds >= 31);
            Assert.Contains(entry.Scores, s => s.PlayerName == "Bob" && s.Won && s.Kills == 1);
        }

        [Fact]
        public void AMatchUnderTheMinimumLengthPaysAndRatesNothing()
        {
            var (host, ann, bob) = Start();
            using var _ = host;
            var match = Fight(host, ann, bob, 1);
            // The winner is still decided even though the short match is neither paid nor rated.
            Assert.True(match.Result.Won(bob.Player.PlayerUID));
            Assert.Equal(0, bob.Player.Count("game:gear-rusty"));
            Assert.Empty(host.Mod().CANEventManager.Leaderboard.Table(""));
        }

        [Fact]
        public void ALobbyWithABotPaysButIsNotRated()
        {
            var (host, ann, _) = Start();
            using var __ = host;
            var manager = host.Mod().CANEventManager;
            var ev = manager.FindEvent("Dueling");
            // A bot uid that the lineup below places with Ann as two single-member teams.
            string bot = BotIdentity.NewUid(0);
            var lineup = new TeamAssembly();
            foreach (var uid in new[] { ann.Player.PlayerUID, bot })
                lineup.AddTeam(new List<Registration> { new Registration(ev, new List<string> { uid }) });
            // The match is started by the manager directly rather than formed from the queue.
            var match = manager.StartMatch(ev, lineup, MatchStartSource.External);
            // Thirty-six seconds clears the countdown and the minimum match length before the bot
            // goes.
            host.RunFor(36);
            // Removing the bot leaves Ann as the only side in play, and the next tick ends the
            // match in her favour.
            match.RemoveFromPlay(bot, "eliminated");
            host.Tick();

            Assert.True(match.Result.Won(ann.Player.PlayerUID));
            Assert.Equal(1, ann.Player.Count("game:gear-rusty"));
            // Having a bot in the lobby keeps the match off the leaderboard, though Ann was still
            // paid.
            Assert.Empty(manager.Leaderboard.Table(""));
        }

        [Fact]
        public void TheRateCapStopsASecondReward()
        {
            var (host, ann, bob) = Start();
            using var _ = host;
            // A burst of one allows a single reward before the cap applies.
            host.Mod().Config.rateCapBurst = 1;
            // A zero minimum length lets the zero-second fights below qualify for a reward.
            host.Mod().CANEventManager.FindEvent("Dueling").Rewards = new EventRewards { MinMatchSeconds = 0 };
            Fight(host, ann, bob, 0);
            Assert.Equal(1, bob.Player.Count("game:gear-rusty"));
            // The second win would pay again but the cap blocks it, so the count stays at one and
            // Bob is told why.
            Fight(host, ann, bob, 0);
            Assert.Equal(1, bob.Player.Count("game:gear-rusty"));
            Assert.Contains("reward limit", bob.Player.Messages.Last());

            bob.Handler().Send(new RequestEventListMsg());
            host.Tick();
            var row = bob.Handler().Last<EventListMsg>().Value.Events.Single(e => e.GameModeCode == "Dueling");
            Assert.True(row.RewardCapActive);
            Assert.Equal(0, row.RewardsRemaining);
            // The wait until the next reward is expected to be just under an hour.
            Assert.InRange(row.SecondsToNextReward, 3500, 3600);
        }

        [Fact]
        public void TheEntryFeeIsTakenOnJoiningRefundedOnLeavingAndPaidToTheWinnerLessTheRake()
        {
            var (host, ann, bob) = Start();
            using var _ = host;
            host.Mod().CANEventManager.FindEvent("Dueling").Rewards =
                new EventRewards { EntryFeeItems = "game:ingot-copper:2", EntryFeeRake = 50, MinMatchSeconds = 0, WinnerItems = "game:bread-spelt:1" };
            // Ann gets 3 copper, enough for one 2-copper fee, while Bob gets none yet.
            host.Give(ann.Player, "game:ingot-copper", 3);

            // Bob, holding no copper, is refused with a message, so only Ann enters the queue.
            bob.Handler().Send(new JoinEventRequestMsg { EventCode = "Dueling" });
            ann.Handler().Send(new JoinEventRequestMsg { EventCode = "Dueling" });
            host.Tick();
            Assert.Contains("entry fee", bob.Player.Messages.Last());
            // The fee is taken at join: 3 less 2 leaves 1.
            Assert.Equal(1, ann.Player.Count("game:ingot-copper"));
            var row = ann.Handler().Last<EventListMsg>().Value.Events.Single(e => e.GameModeCode == "Dueling");
            Assert.Equal(("game:ingot-copper:2", 50, "game:bread-spelt:1"), (row.EntryFeeItems, row.EntryFeeRakePercent, row.WinnerItems));

            ann.Handler().Send(new LeaveEventRequestMsg { EventCode = "Dueling" });
            host.Tick();
            // Leaving the queue hands the 2 back.
            Assert.Equal(3, ann.Player.Count("game:ingot-copper"));

            host.Give(bob.Player, "game:ingot-copper", 2);
            // Both now pay 2, a pot of 4; the 50% rake removes 2 and Bob as winner gets the other
            // 2 plus the bread, while Ann keeps her remaining 1.
            Fight(host, ann, bob, 0);
            Assert.Equal(1, ann.Player.Count("game:ingot-copper"));
            Assert.Equal(2, bob.Player.Count("game:ingot-copper"));
            Assert.Equal(1, bob.Player.Count("game:bread-spelt"));
        }
    }
}
