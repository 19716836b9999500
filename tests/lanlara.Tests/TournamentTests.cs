/*
 * Drives tournaments end to end through admin, signup, bracket and ready-check messages on a
 * hosted server, checking fees and refunds, seeding, bracket order, payouts, forfeits and
 * walkovers, scheduled opening and repeats, and bot-filled brackets. Admin sends one admin action,
 * ticks, and returns the largest id in the latest tournament list, so a save with id 0 yields the
 * new tournament's id. Signup and Bracket each send one request and tick, with Bracket returning
 * the reply. NameOf turns an entrant id into its member name through the bracket's parallel
 * arrays.
 */
using System.Linq;
using lanlara.src.EventManagers;
using lanlara.src.Network;
using lanlara.src.Tournaments;
using Vintagestory.Host;
using Xunit;

namespace LanlaraTests
{
    public class TournamentTests
    {
        private const string Copper = "game:ingot-copper";

        /// <summary>
        /// The fragment is inserted after a comma, so it must be one or more complete JSON members
        /// and never empty.
        /// </summary>
        private static string Settings(string more) => "{\"name\":\"Cup\",\"eventCodes\":[\"Dueling\"]," + more + "}";

        private static long Admin(GameHost host, ClientApi admin, string action, long id, string json = null, int count = 0)
        {
            // The count travels in the MatchId field, which the bots action uses as the number of
            // bots to add.
            admin.Handler().Send(new TournamentAdminActionMsg { Action = action, TournamentId = id, ConfigJson = json, MatchId = count });
            host.Tick();
            // Taking the largest id returns the just-saved tournament only while new ids are
            // larger than existing ones.
            return admin.Handler().Last<TournamentListMsg>().Value.Ids.Max();
        }

        private static void Signup(GameHost host, ClientApi player, long id, bool join = true)
        {
            player.Handler().Send(new TournamentSignupMsg { TournamentId = id, Join = join });
            host.Tick();
        }

        private static TournamentBracketMsg Bracket(GameHost host, ClientApi client, long id)
        {
            client.Handler().Send(new RequestTournamentBracketMsg { TournamentId = id });
            host.Tick();
            return client.Handler().Last<TournamentBracketMsg>().Value;
        }

        /// <summary>
        /// EntrantIds and EntrantMembers are index-aligned; an unknown id gives index -1 and an
        /// out-of-range error.
        /// </summary>
        private static string NameOf(TournamentBracketMsg b, string entrantId) => b.EntrantMembers[System.Array.IndexOf(b.EntrantIds, entrantId)];

        [Fact]
        public void FourPlayersPlayTheBracketToTheEndAndThePotIsPaid()
        {
            using var host = Hosting.Start();
            host.AddPlace("Pit", new[] { "ARENA" }, 2);
            var admin = host.Join("Ada", admin: true);
            var players = new[] { "Ann", "Bob", "Cat", "Dan" }.Select(n => host.Join(n)).ToArray();
            // Four entrants paying 2 copper each make a pot of 8; the 25% rake and the 75/25 split
            // decide the payout checked at the end.
            long id = Admin(host, admin, "save", 0, Settings("\"readySeconds\":0,\"fee\":\"game:ingot-copper:2\",\"rakePercent\":25,\"split\":[75,25],\"thirdPlace\":true,\"seedMode\":1"));
            Admin(host, admin, "open", id);
            foreach (var p in players)
            {
                host.Give(p.Player, Copper, 2);
                Signup(host, p, id);
                // The fee is taken at signup, using up each player's 2 copper.
                Assert.Equal(0, p.Player.Count(Copper));
            }
            // Seeded by rating: Dan first, Ann last, so they meet in a semi-final.
            var manager = host.Mod().CANEventManager;
            // Recorded before start, so the seeding takes it into account.
            manager.Leaderboard.RecordEloResult("Dueling", new[] { new[] { players[3].Player.PlayerUID }, new[] { players[0].Player.PlayerUID } }, new[] { 0, 1 });
            Admin(host, admin, "start", id);
            // Starting puts a hold on the match scheduler under the tournament's name, and the
            // hold is released once the tournament ends.
            Assert.Contains("tournament #" + id, manager.SchedulerHolds);
            Admin(host, admin, "save", id, Settings("\"readySeconds\":0"));
            // Settings can no longer be saved once the tournament has started.
            Assert.Contains("locked", admin.Player.Messages.Last());

            // Two semi-finals, the third-place match and the final, one arena: one at a time.
            for (int i = 0; i < 4; i++)
            {
                // With readySeconds 0 there is no ready check, and six seconds lets the next
                // bracket match start and clear its countdown so it is Running.
                host.RunFor(6);
                var match = manager.RunningEventsSnapshot().Single();
                Assert.Equal(MatchStartSource.External, match.Source);
                Assert.Equal(EventState.Running, match.EventState);
                // Participant uids are mapped back to known players so that one side can be killed
                // by the other.
                var sides = match.ParticipantsBefore.Select(u => host.KnownPlayers.Single(p => p.PlayerUID == u)).ToArray();
                // The second side kills the first, and the tick resolves the bracket match.
                sides[0].Kill(sides[1].Entity);
                host.Tick();
            }
            host.RunFor(1);

            var b = Bracket(host, admin, id);
            Assert.Equal((int)TournamentState.Finished, b.State);
            Assert.All(b.MatchStates, s => Assert.Equal((int)BracketMatchState.Done, s));
            // The final, match 2, is packed from the winners of the semi-finals, matches 0 and 1,
            // joined by a semicolon.
            Assert.Equal(b.MatchWinner[0] + ";" + b.MatchWinner[1], b.MatchSlotsPacked[2]);
            Assert.True(b.MatchIsThirdPlace[3]);
            // Placement 0 is the final's winner and placement 2 the third-place match's winner.
            Assert.Equal(b.MatchWinner[2], b.FinalPlacementEntrantIds[0]);
            Assert.Equal(b.MatchWinner[3], b.FinalPlacementEntrantIds[2]);
            Assert.Equal(4, b.FinalPlacementEntrantIds.Distinct().Count());
            Assert.Equal(new[] { 4, 1 }, new[] { "Ann", "Dan" }.Select(n => b.EntrantSeeds[System.Array.IndexOf(b.EntrantMembers, n)]));
            // Pot 8, rake 25% leaves 6: 75% (4) to the winner, 25% (1) to the runner-up.
            Assert.Equal(4, host.Player(NameOf(b, b.FinalPlacementEntrantIds[0])).Count(Copper));
            Assert.Equal(1, host.Player(NameOf(b, b.FinalPlacementEntrantIds[1])).Count(Copper));
            // Third place gets nothing back, and the shares 4.5 and 1.5 are paid as 4 and 1.
            Assert.Equal(0, host.Player(NameOf(b, b.FinalPlacementEntrantIds[2])).Count(Copper));
            Assert.Empty(manager.SchedulerHolds);
            // A finished tournament no longer appears in the players' list.
            Assert.Empty(players[0].Handler().Last<TournamentListMsg>().Value.Ids ?? new long[0]);
        }

        [Fact]
        public void TheEntryFeeIsTakenAtSignupAndRefundedOnWithdrawal()
        {
            using var host = Hosting.Start();
            var admin = host.Join("Ada", admin: true);
            var ann = host.Join("Ann");
            var bob = host.Join("Bob");
            // A 2-copper fee, with the draft kept hidden from players.
            long id = Admin(host, admin, "save", 0, Settings("\"fee\":\"game:ingot-copper:2\",\"showBeforeSignup\":false"));
            // A draft is hidden from players unless shown before signup.
            Assert.Empty(ann.Handler().Last<TournamentListMsg>().Value?.Ids ?? new long[0]);
            // Opening signup makes the tournament visible to players.
            Admin(host, admin, "open", id);
            host.Give(ann.Player, Copper, 3);

            Signup(host, ann, id);
            // 3 less the 2-copper fee leaves 1.
            Assert.Equal(1, ann.Player.Count(Copper));
            var list = ann.Handler().Last<TournamentListMsg>().Value;
            Assert.True(list.JoinedAt(0));
            // With one fee paid, the pot shows 2 copper.
            Assert.Equal("game:ingot-copper:2", list.PotAt(0));

            Signup(host, bob, id);
            // Bob has no copper, so his signup is refused with a message and he is not entered.
            Assert.Contains("entry fee", bob.Player.Messages.Last());
            Assert.False(bob.Handler().Last<TournamentListMsg>().Value.JoinedAt(0));
            Admin(host, admin, "bots", id, count: 2);
            // Bots cannot pay a fee, so adding them to a fee tournament is refused.
            Assert.Contains("cannot pay an entry fee", admin.Player.Messages.Last());

            Signup(host, ann, id, join: false);
            // Withdrawing refunds the 2, bringing Ann back to 3.
            Assert.Equal(3, ann.Player.Count(Copper));
            Assert.False(ann.Handler().Last<TournamentListMsg>().Value.JoinedAt(0));
            // Bob's refused signup and Ann's withdrawal leave no entrants.
            Assert.Empty(Bracket(host, admin, id).EntrantIds ?? new string[0]);
        }

        [Fact]
        public void ATapOutForfeitsAndNoAnswerMarksTheSideAbsent()
        {
            using var host = Hosting.Start();
            host.AddPlace("Pit", new[] { "ARENA" }, 2);
            var admin = host.Join("Ada", admin: true);
            var ann = host.Join("Ann");
            var bob = host.Join("Bob");
            // Each call creates, opens and starts a fresh two-entrant tournament with a 30-second
            // ready window, then waits briefly for the ready requests to go out.
            long Run()
            {
                long id = Admin(host, admin, "save", 0, Settings("\"readySeconds\":30"));
                Admin(host, admin, "open", id);
                Signup(host, ann, id);
                Signup(host, bob, id);
                Admin(host, admin, "start", id);
                host.RunFor(0.5f);
                return id;
            }

            long first = Run();
            var ask = ann.Handler().Last<TournamentReadyRequestMsg>().Value;
            // Two entrants make a one-match bracket, labelled Final.
            Assert.Equal("Final", ask.RoundLabel);
            Assert.Equal("Bob", ask.OpponentName);
            // Declining is a tap-out: the match is forfeited to Bob without being played.
            ann.Handler().Send(new TournamentReadyResponseMsg { TournamentId = first, MatchId = ask.MatchId, Accept = false });
            host.RunFor(0.2f);
            Assert.Contains("tapped out", bob.Handler().Last<TournamentReadyClosedMsg>().Value.Reason);
            var b = Bracket(host, admin, first);
            Assert.Equal((int)TournamentState.Finished, b.State);
            Assert.Equal("forfeit", b.MatchResultKind[0]);
            Assert.Equal("Bob", NameOf(b, b.FinalPlacementEntrantIds[0]));
            // No arena match was started for the forfeit.
            Assert.Empty(host.Mod().CANEventManager.RunningEventsSnapshot());

            long second = Run();
            ask = bob.Handler().Last<TournamentReadyRequestMsg>().Value;
            Assert.Equal(second, ask.TournamentId);
            bob.Handler().Send(new TournamentReadyResponseMsg { TournamentId = second, MatchId = ask.MatchId, Accept = true });
            // After 20 of the 30 seconds the match is still waiting on Ann.
            host.RunFor(20);
            Assert.Equal((int)BracketMatchState.AwaitingReady, Bracket(host, admin, second).MatchStates[0]);
            // Past the 30-second window, Ann, who never answered, is marked absent and Bob wins by
            // walkover.
            host.RunFor(11);
            b = Bracket(host, admin, second);
            Assert.Equal("walkover", b.MatchResultKind[0]);
            Assert.Equal("Ann", NameOf(b, b.MatchAbsentPacked[0]));
            Assert.Equal("Bob", NameOf(b, b.FinalPlacementEntrantIds[0]));

            // Ann cannot enter (a backup never handed back): the match is void before it runs, and she is absent instead of called forever.
            PlayerInventoryBackup.Save(ann.Player, host.Server, false, "x");
            long third = Run();
            foreach (var c in new[] { ann, bob }) c.Handler().Send(new TournamentReadyResponseMsg { TournamentId = third, MatchId = ask.MatchId, Accept = true });
            // Six seconds is enough for the start attempt and for the match to be voided.
            host.RunFor(6);
            b = Bracket(host, admin, third);
            Assert.Equal(("walkover", "Ann", "Bob"), (b.MatchResultKind[0], NameOf(b, b.MatchAbsentPacked[0]), NameOf(b, b.FinalPlacementEntrantIds[0])));
        }

        [Fact]
        public void SignupOpensOnTimeAutoStartsAfterItsDelayAndTheTournamentRepeats()
        {
            using var host = Hosting.Start();
            host.AddPlace("Pit", new[] { "ARENA" }, 2);
            var admin = host.Join("Ada", admin: true);
            var ann = host.Join("Ann");
            var bob = host.Join("Bob");
            // Signup opens after one minute, the start comes 10 seconds after the second entrant
            // signs up, and the tournament is recreated five minutes after it ends.
            long id = Admin(host, admin, "save", 0, Settings("\"readySeconds\":0,\"openInMinutes\":1,\"autoStart\":2,\"autoStartDelaySeconds\":10,\"repeatMinutes\":5"));
            int State() => admin.Handler().Last<TournamentListMsg>().Value.StateAt(0);
            // At 59 seconds the one-minute opening has not yet arrived.
            host.RunFor(59, 0.5f);
            Assert.Equal((int)TournamentState.Draft, State());
            host.RunFor(2, 0.5f);
            // By 61 seconds signup has opened.
            Assert.Equal((int)TournamentState.Signup, State());

            Signup(host, ann, id);
            Signup(host, bob, id);
            // The second signup reaches the auto-start count, seeds the tournament and begins the
            // delay.
            Assert.Equal((int)TournamentState.Seeded, State());
            // A withdrawal in the delay calls the start off.
            Signup(host, bob, id, join: false);
            Assert.Equal((int)TournamentState.Signup, State());
            Signup(host, bob, id);
            // Nine seconds into the 10-second delay restarted by the re-signup, the tournament has
            // not yet started, which shows the withdrawal reset the timer.
            host.RunFor(9, 0.5f);
            Assert.Equal((int)TournamentState.Seeded, State());
            host.RunFor(7, 0.5f);
            Assert.Equal((int)TournamentState.Running, State());

            // Ann dies to Bob, ending the one-match tournament.
            ann.Player.Kill(bob.Player.Entity);
            host.RunFor(1);
            var list = admin.Handler().Last<TournamentListMsg>().Value;
            Assert.Equal((int)TournamentState.Draft, list.StateAt(0));
            // The repeat is a new draft with a new id, not the old tournament reopened.
            Assert.NotEqual(id, list.Ids[0]);
            // Five minutes after the end, on the game-time clock.
            Assert.InRange(list.OpensAt(0) - host.Mod().CANEventManager.Tournaments.Now / 1000, 298, 300);
        }

        [Fact]
        public void FourBotsFillTheBracketAndFightTheirMatchesOut()
        {
            using var host = Hosting.Start();
            host.AddPlace("Pit", new[] { "ARENA" }, 2);
            // A second arena, so two matches can run at once.
            host.AddPlace("Pen", new[] { "ARENA" }, 2, 300);
            var admin = host.Join("Ada", admin: true);
            // No fee, since bots cannot pay one, and no third-place match, so only the two
            // semi-finals and the final exist.
            long id = Admin(host, admin, "save", 0, Settings("\"concurrent\":2,\"thirdPlace\":false"));
            // Four bots fill every slot without any players.
            Admin(host, admin, "bots", id, count: 4);
            Admin(host, admin, "open", id);
            Admin(host, admin, "start", id);
            host.RunFor(1);
            var manager = host.Mod().CANEventManager;
            // Both semi-finals at once, each with bodies for its bots.
            Assert.Equal(2, manager.RunningEventsSnapshot().Count);
            Assert.All(manager.RunningEventsSnapshot(), m => Assert.Equal(2, m.Bots.LiveUids.Count));
            // The bots fight their semi-finals out.
            for (int i = 0; i < 600 && Bracket(host, admin, id).MatchWinner.Take(2).Any(string.IsNullOrEmpty); i++) host.RunFor(1);
            // Both semi-finals ended in a fight, not by forfeit or walkover.
            Assert.Equal(new[] { "win", "win" }, Bracket(host, admin, id).MatchResultKind.Take(2));
        }
    }
}
