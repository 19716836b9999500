/*
 * Covers duel challenges from prompt to payout. Challenge starts a host with a two-spawn arena,
 * gives Ann and Bob two copper ingots each and has Ann challenge Bob; AcceptAndWin has Bob accept
 * his latest prompt, waits out the countdown and has Bob kill Ann. Tests read the client handlers'
 * latest received messages to see prompts, closings and results, and the running-events snapshot
 * to see whether a match began. The lowercase target "bob" in Challenge still reaches Bob, as the
 * prompt checks show.
 */
using System.Linq;
using lanlara.src.Duels;
using lanlara.src.EventManagers;
using lanlara.src.Network;
using Vintagestory.Host;
using Xunit;

namespace LanlaraTests
{
    public class DuelTests
    {
        /// <summary>
        /// Defaults to a friendly duel with no wager; the one tick delivers the prompt to Bob.
        /// </summary>
        private static (GameHost Host, ClientApi Ann, ClientApi Bob) Challenge(DuelKind kind = DuelKind.Friendly, string wager = null)
        {
            var host = Hosting.Start();
            host.AddPlace("Pit", new[] { "ARENA" }, 2);
            var ann = host.Join("Ann");
            var bob = host.Join("Bob");
            host.Give(ann.Player, "game:ingot-copper", 2);
            host.Give(bob.Player, "game:ingot-copper", 2);
            ann.Handler().Send(new DuelChallengeMsg { TargetName = "bob", Kind = kind, WagerItems = wager });
            host.Tick();
            return (host, ann, bob);
        }

        /// <summary>Bob accepts; after the countdown Bob kills Ann.</summary>
        private static RunningEvent AcceptAndWin(GameHost host, ClientApi ann, ClientApi bob)
        {
            // Answers with the id from the latest prompt Bob received, so the prompt must already
            // have arrived.
            bob.Handler().Send(new DuelResponseMsg { ChallengeId = bob.Handler().Last<DuelPromptMsg>().Value.ChallengeId, Accept = true });
            host.Tick();
            var match = host.Mod().CANEventManager.RunningEventsSnapshot().Single();
            // 5.5 s passes the countdown; BotTests finds players still frozen at 4.5 s.
            host.RunFor(5.5f);
            // Bob is both source and cause of the 1000 damage, so the kill is credited to him.
            ann.Player.Kill(bob.Player.Entity);
            host.Tick();
            return match;
        }

        [Fact]
        public void AChallengeReachesTheTargetWithTheirRecordAgainstTheChallenger()
        {
            using var host = Hosting.Start();
            var ann = host.Join("Ann");
            var bob = host.Join("Bob");
            // One recorded win for Bob over Ann appears in Bob's prompt as YourWinsVsChallenger 1,
            // with no losses or draws.
            host.Mod().CANEventManager.HeadToHead.RecordWin(bob.Player.PlayerUID, ann.Player.PlayerUID);
            // No place is added here, yet the prompt still reaches Bob.
            ann.Handler().Send(new DuelChallengeMsg { TargetName = "Bob", Mutators = new[] { "nohealing" } });
            host.Tick();

            var prompt = bob.Handler().Last<DuelPromptMsg>().Value;
            Assert.Equal(("Ann", "Dueling", DuelManager.TimeoutSeconds), (prompt.ChallengerName, prompt.EventCode, prompt.TimeoutSeconds));
            Assert.Equal((1, 0, 0), (prompt.YourWinsVsChallenger, prompt.ChallengerWinsVsYou, prompt.DrawsVsChallenger));
            Assert.Equal(new[] { "nohealing" }, prompt.Mutators);
            // The challenger receives no prompt of their own.
            Assert.Null(ann.Handler().Last<DuelPromptMsg>().Value);
        }

        [Fact]
        public void AcceptingStartsTheDuelAndClosesThePromptAndTheDuelIsWon()
        {
            var (host, ann, bob) = Challenge();
            using var _ = host;
            var match = AcceptAndWin(host, ann, bob);
            // A match started from an accepted duel is marked External.
            Assert.Equal(MatchStartSource.External, match.Source);
            Assert.NotNull(bob.Handler().Last<DuelClosedMsg>().Value);
            Assert.True(match.Result.Won(bob.Player.PlayerUID));
        }

        [Fact]
        public void AWagerDuelMovesTheStakesToTheWinner()
        {
            var (host, ann, bob) = Challenge(DuelKind.Wager, "game:ingot-copper:2");
            using var _ = host;
            Assert.Equal("game:ingot-copper:2", bob.Handler().Last<DuelPromptMsg>().Value.WagerItems);
            // The stakes are the match's pot: a win under the minimum length would refund them.
            host.Mod().CANEventManager.Config.minMatchSeconds = 0;
            // Each side staked 2 ingots, so after Bob's win Ann holds 0 and Bob 2 + 2 = 4.
            AcceptAndWin(host, ann, bob);
            Assert.Equal(0, ann.Player.Count("game:ingot-copper"));
            Assert.Equal(4, bob.Player.Count("game:ingot-copper"));
        }

        [Fact]
        public void AnUnansweredChallengeClosesAtItsTimeoutAndADeclineTellsTheChallenger()
        {
            var (host, ann, bob) = Challenge();
            using var _ = host;
            long id = bob.Handler().Last<DuelPromptMsg>().Value.ChallengeId;
            // One second short of the timeout the prompt is still open; 1.5 s more passes it and
            // the closing carries the same id.
            host.RunFor(DuelManager.TimeoutSeconds - 1);
            Assert.Null(bob.Handler().Last<DuelClosedMsg>().Value);
            host.RunFor(1.5f);
            Assert.Equal(id, bob.Handler().Last<DuelClosedMsg>().Value.ChallengeId);
            Assert.Contains("did not answer", ann.Player.Messages.Last());

            // An answer after the timeout starts nothing; a fresh challenge declined is told.
            bob.Handler().Send(new DuelResponseMsg { ChallengeId = id, Accept = true });
            // The fresh challenge goes out in the same tick as the late answer, and the empty
            // snapshot afterwards shows the stale id started nothing.
            ann.Handler().Send(new DuelChallengeMsg { TargetName = "Bob" });
            host.Tick();
            Assert.Empty(host.Mod().CANEventManager.RunningEventsSnapshot());
            // Declines the fresh prompt, not the expired one, by reading its own id.
            bob.Handler().Send(new DuelResponseMsg { ChallengeId = bob.Handler().Last<DuelPromptMsg>().Value.ChallengeId, Accept = false });
            host.Tick();
            Assert.Equal("Bob declined your duel.", ann.Player.Messages.Last());
            Assert.Empty(host.Mod().CANEventManager.RunningEventsSnapshot());
        }
    }
}
