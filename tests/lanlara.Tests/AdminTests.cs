/*
 * Drives the mod's admin messages through an in-process host. Each test starts a host, joins
 * players (admins with admin: true), sends packets through their client handlers, advances time
 * with Tick or RunFor, and then checks the last message of each type a client received, together
 * with the event manager's queues and running events. Replies and state changes are read only
 * after a tick, so the tests tick between sending and asserting. Twice a plain player sends an
 * admin request to show that it changes nothing.
 */
using System;
using System.IO;
using System.Linq;
using lanlara.src.Network;
using Vintagestory.Host;
using Xunit;

namespace LanlaraTests
{
    public class AdminTests
    {
        /// <summary>
        /// Sends an admin action as the given client; code and value fill EventCode and IntValue,
        /// which the calls below set for OpenSignup, CancelSignup, AnnounceEvent and
        /// ScheduleInterval.
        /// </summary>
        private static void Admin(ClientApi boss, AdminAction action, string code = null, int value = 0) =>
            boss.Handler().Send(new AdminActionMsg { Action = action, EventCode = code, IntValue = value });

        /// <summary>
        /// Queues the client for Dueling, the event every test here uses.
        /// </summary>
        private static void JoinDuel(ClientApi player) => player.Handler().Send(new JoinEventRequestMsg { EventCode = "Dueling" });

        [Fact]
        public void ASwitchedOffEventHoldsItsQueueAndReadinessNamesTheFirstCause()
        {
            using var host = Hosting.Start();
            var boss = host.Join("Boss", admin: true);
            var ann = host.Join("Ann");
            // Sends a fresh list request and ticks each time, so the returned row reflects the
            // place changes made just before the call.
            AdminEventListEntryMsg Row()
            {
                boss.Handler().Send(new RequestAdminEventListMsg());
                host.Tick();
                return boss.Handler().Last<AdminEventListMsg>().Value.Events.Single(e => e.Code == "Dueling");
            }

            // Readiness traced step by step: no ARENA place gives NoPlaceWithTags; Nook with a
            // count of 1 gives NoSpawns; occupied it gives AllBusy; also disabled it gives
            // AllDisabled, so a disabled place is reported over a busy one; Pit with a count of 2
            // then makes the event Ready although Nook is still unusable.
            Assert.Equal(EventReadiness.NoPlaceWithTags, Row().Readiness);
            var nook = host.AddPlace("Nook", new[] { "ARENA" }, 1);
            Assert.Equal(EventReadiness.NoSpawns, Row().Readiness);
            nook.Occupied = true;
            Assert.Equal(EventReadiness.AllBusy, Row().Readiness);
            nook.Enabled = false;
            Assert.Equal(EventReadiness.AllDisabled, Row().Readiness);
            var pit = host.AddPlace("Pit", new[] { "ARENA" }, 2, 200);
            Assert.Equal(EventReadiness.Ready, Row().Readiness);

            // A player's admin message changes nothing.
            ann.Handler().Send(new ToggleEventEnabledMsg { Code = "Dueling" });
            host.Tick();
            Assert.True(host.Mod().AdminState.IsEventEnabled("Dueling"));
            // Ann also gets no event list back, so Last gives a null Value.
            Assert.Null(ann.Handler().Last<AdminEventListMsg>().Value);

            // Queued while the place is busy, then switched off: the queue waits until it is on again.
            var manager = host.Mod().CANEventManager;
            pit.Occupied = true;
            JoinDuel(ann);
            JoinDuel(host.Join("Bob"));
            host.Tick();
            // The lowercase code still switches the Dueling row off, and the boss's last list now
            // shows Enabled false, so the toggle answered with a fresh list.
            boss.Handler().Send(new ToggleEventEnabledMsg { Code = "dueling" });
            host.Tick();
            var row = boss.Handler().Last<AdminEventListMsg>().Value.Events.Single(e => e.Code == "Dueling");
            Assert.False(row.Enabled);
            // Pit is still occupied here, yet the row names EventDisabled rather than AllBusy.
            Assert.Equal(EventReadiness.EventDisabled, row.Readiness);
            pit.Occupied = false;
            // With Pit free and two players queued for a place with a count of 2, a match could
            // start, but the switched-off event keeps both in the queue.
            host.RunFor(0.2f);
            Assert.Empty(manager.RunningEventsSnapshot());
            Assert.Equal(2, manager.Queued("Dueling").Count());
            // The same toggle message switches the event back on, and the held queue then starts
            // one match.
            boss.Handler().Send(new ToggleEventEnabledMsg { Code = "Dueling" });
            host.RunFor(0.2f);
            Assert.Single(manager.RunningEventsSnapshot());
        }

        [Fact]
        public void TheSchedulerOpensASignupEachIntervalWithEnoughPlayersAndNoHold()
        {
            using var host = Hosting.Start();
            host.AddPlace("Pit", new[] { "ARENA" }, 2);
            var manager = host.Mod().CANEventManager;
            var boss = host.Join("Boss", admin: true);
            // Dueling is the only code in the rotation; the schedule state later reports
            // IntervalMinutes 1 for the value sent here.
            manager.Config.schedulerRotation = new[] { "Dueling" };
            Admin(boss, AdminAction.ScheduleInterval, value: 1);
            Admin(boss, AdminAction.ScheduleOn);
            // Only Boss is online during this run, so no invite arrives.
            host.RunFor(61, 0.5f);
            Assert.Null(boss.Handler().Last<EventInviteMsg>().Value);

            var ann = host.Join("Ann");
            var bob = host.Join("Bob");
            // Three players are online now, but the named hold keeps the scheduler from opening a
            // signup for the whole run.
            manager.SchedulerHolds.Add("tournament");
            host.RunFor(60, 0.5f);
            Assert.Null(ann.Handler().Last<EventInviteMsg>().Value);

            // With the holds cleared, the next run opens Dueling's signup and Ann receives the
            // invite.
            manager.SchedulerHolds.Clear();
            host.RunFor(60, 0.5f);
            Assert.Equal("Dueling", ann.Handler().Last<EventInviteMsg>().Value.EventCode);
            boss.Handler().Send(new RequestScheduleStateMsg());
            host.Tick();
            var state = boss.Handler().Last<ScheduleStateMsg>().Value;
            // OnlinePlayers is 3: Ann, Bob and the admin all count.
            Assert.Equal((true, 1, 3, "Dueling"), (state.Enabled, state.IntervalMinutes, state.OnlinePlayers, state.OpenSignupCodes.Single()));

            // The window counts who signs up and holds the queue until it ends.
            JoinDuel(ann);
            JoinDuel(bob);
            host.Tick();
            var invite = bob.Handler().Last<EventInviteMsg>().Value;
            // Bob's latest invite is an update showing him in with two registered; Pit has two
            // spawns, yet no match starts while the window is open.
            Assert.True(invite.IsUpdate && invite.YouAreIn && invite.Registered == 2);
            Assert.Empty(manager.RunningEventsSnapshot());

            // Once the window has run out, the two registered players start one match and Ann gets
            // a closed message for Dueling.
            host.RunFor(60, 0.5f);
            var match = manager.RunningEventsSnapshot().Single();
            Assert.True(match.IsParticipant(ann.Player.PlayerUID) && match.IsParticipant(bob.Player.PlayerUID));
            Assert.Equal("Dueling", ann.Handler().Last<EventInviteClosedMsg>().Value.EventCode);
        }

        [Fact]
        public void CancellingASignupClosesItAndDequeues()
        {
            using var host = Hosting.Start();
            host.AddPlace("Pit", new[] { "ARENA" }, 2);
            var boss = host.Join("Boss", admin: true);
            var ann = host.Join("Ann");
            // Opens a Dueling signup directly with an IntValue of 30; Ann, who has not joined,
            // already receives an invite with zero registered.
            Admin(boss, AdminAction.OpenSignup, "Dueling", 30);
            host.Tick();
            Assert.Equal(0, ann.Handler().Last<EventInviteMsg>().Value.Registered);

            JoinDuel(ann);
            host.Tick();
            // Joining raises the count in Ann's invite from 0 to 1.
            Assert.Equal(1, ann.Handler().Last<EventInviteMsg>().Value.Registered);

            // Cancelling sends Ann a closed message and drops her registration, so RegistrationOf
            // gives null.
            Admin(boss, AdminAction.CancelSignup, "Dueling");
            host.Tick();
            Assert.Equal("Dueling", ann.Handler().Last<EventInviteClosedMsg>().Value.EventCode);
            Assert.Null(host.Mod().CANEventManager.RegistrationOf(ann.Player.PlayerUID));
        }

        [Fact]
        public void RewardSettingsAndLimitsReloadAsSaved()
        {
            // A new folder for each run, shared by both hosts below and deleted in the finally
            // block even when an assertion fails.
            string data = Path.Combine(Path.GetTempPath(), "lanlara-" + Guid.NewGuid().ToString("N"));
            var saved = new EventRewardConfigMsg
            {
                EventCode = "Dueling", WinnerItems = "game:gear-rusty:2",
                Placement = new[] { new RewardTierMsg { Place = 1, Items = "game:ingot-copper:3" }, new RewardTierMsg { Place = 2, Items = "game:bread-spelt:1" } },
                Participation = 2, EntryFeeItems = "game:gear-rusty:1", EntryFeeRake = 25, MinMatchSeconds = -1, RateCapExempt = 1, SeparateRewardCap = 2
            };
            try
            {
                // First host: the admin saves the Dueling reward config and the reward limits; the
                // config sent back already carries the rake of 25.
                using (var host = Hosting.Start(data))
                {
                    var h = host.Join("Boss", admin: true).Handler();
                    h.Send(saved);
                    h.Send(new RewardLimitsMsg { RateCapBurst = 3, RateCapRefillHours = 0.5, WinnerItemCode = "game:bread-spelt", WinnerQuantity = 2 });
                    host.Tick();
                    Assert.Equal(25, h.Last<EventRewardConfigMsg>().Value.EntryFeeRake);
                }
                // Second host on the same folder, so every value asserted here must have been read
                // from what the first host saved.
                using (var host = Hosting.Start(data))
                {
                    var h = host.Join("Boss", admin: true).Handler();
                    // The lowercase code still finds the config saved as Dueling.
                    h.Send(new RequestEventRewardConfigMsg { EventCode = "dueling" });
                    h.Send(new RequestRewardLimitsMsg());
                    host.Tick();
                    var got = h.Last<EventRewardConfigMsg>().Value;
                    // Placement tiers come back in the order 1 then 2, each with its own items.
                    Assert.Equal(new[] { "1 game:ingot-copper:3", "2 game:bread-spelt:1" }, got.Placement.Select(t => t.Place + " " + t.Items));
                    // ParticipationItems was never set and comes back as an empty string rather
                    // than null; MinMatchSeconds keeps its saved -1.
                    Assert.Equal((saved.WinnerItems, 2, "", saved.EntryFeeItems, 25, -1, 1, 2),
                        (got.WinnerItems, got.Participation, got.ParticipationItems, got.EntryFeeItems, got.EntryFeeRake, got.MinMatchSeconds, got.RateCapExempt, got.SeparateRewardCap));
                    var limits = h.Last<RewardLimitsMsg>().Value;
                    // The limits' MinMatchSeconds was never sent and reads 0, so the config's -1
                    // does not carry over into the limits.
                    Assert.Equal((3, 0.5, "game:bread-spelt", 2, 0), (limits.RateCapBurst, limits.RateCapRefillHours, limits.WinnerItemCode, limits.WinnerQuantity, limits.MinMatchSeconds));
                }
            }
            finally { Directory.Delete(data, true); }
        }

        [Fact]
        public void ABlacklistedPlayerIsDequeued()
        {
            using var host = Hosting.Start();
            var boss = host.Join("Boss", admin: true);
            var ann = host.Join("Ann");
            // Bob joins and leaves, so he is known but offline when the grant below names him.
            host.Join("Bob");
            host.Leave("Bob");
            var manager = host.Mod().CANEventManager;
            JoinDuel(ann);
            // The lowercase name still finds Ann, and the blacklisting removes her from the
            // Dueling queue in the same tick.
            boss.Handler().Send(new PlayerAccessActionMsg { Action = PlayerAccessAction.BlacklistAdd, PlayerName = "ann" });
            boss.Handler().Send(new PlayerAccessActionMsg { Action = PlayerAccessAction.GrantSpectate, PlayerName = "Bob" });
            host.Tick();
            Assert.Null(manager.RegistrationOf(ann.Player.PlayerUID));
            var rows = boss.Handler().Last<PlayerAccessListMsg>().Value.Players;
            // Expected rows: online Ann and Boss, then Bob, who has left; Ann is blacklisted, Boss
            // may spectate through his admin role, and Bob through the grant even though he is
            // offline.
            Assert.Equal(new[] { "Ann", "Boss", "Bob" }, rows.Select(r => r.PlayerName));
            Assert.True(rows[0].QueueBlacklisted && rows[1].SpectateFromRole && rows[2].MaySpectate && !rows[2].Online);
        }

        [Fact]
        public void ForceStartAndStopAllWithInventoriesBackAndNoResult()
        {
            using var host = Hosting.Start();
            host.AddPlace("Pit", new[] { "ARENA" }, 2);
            var boss = host.Join("Boss", admin: true);
            var ann = host.Join("Ann");
            // Ann holds three copper ingots before joining, so the test can check that they are
            // taken for the match and returned afterwards.
            host.Give(ann.Player, "game:ingot-copper", 3);
            var manager = host.Mod().CANEventManager;
            // Two sets: Ann, with no default, is still choosing one.
            boss.Handler().Send(new SaveLoadoutMsg { EventCode = "Dueling", SetName = "Spear", ItemCodes = new[] { "game:spear-generic-flint" }, ItemQuantities = new[] { 1 } });
            boss.Handler().Send(new ImportInlineSetsMsg { EventCode = "Dueling" });
            host.Tick();
            JoinDuel(ann);
            host.Tick();
            // Joining asks Ann to pick a set, and no match starts while she has not picked.
            Assert.NotNull(ann.Handler().Last<LoadoutPickRequestMsg>().Value);
            Assert.Empty(manager.RunningEventsSnapshot());

            // Forced, it does not wait for the pick: Ann gets the first set, as the pick's timeout gives.
            Admin(boss, AdminAction.AnnounceEvent, "Dueling");
            host.Tick();
            var match = manager.RunningEventsSnapshot().Single();
            // The forced match starts with Ann as the only player queued, and her copper ingots
            // are gone while it runs.
            Assert.True(match.IsParticipant(ann.Player.PlayerUID) && ann.Player.Count("game:ingot-copper") == 0);
            Assert.Equal(1, ann.Player.Count("game:spear-generic-flint"));

            // Ann is not an admin, so her StopAll leaves the match running.
            Admin(ann, AdminAction.StopAll);
            host.Tick();
            Assert.Single(manager.RunningEventsSnapshot());

            Admin(boss, AdminAction.StopAll);
            host.Tick();
            Assert.Empty(manager.RunningEventsSnapshot());
            // A stopped match records no Result, and Ann's three ingots are back in her inventory.
            Assert.Null(match.Result);
            Assert.Equal(3, ann.Player.Count("game:ingot-copper"));
        }
    }
}
