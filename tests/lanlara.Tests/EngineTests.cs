/*
 * Runs queue-driven matches through the event manager. Duel adds a two-spawn arena, gives Ann
 * three copper ingots and has both players queue for Dueling, one as "dueling" and one as
 * "Dueling", so one tick forms a single match. The tests then follow that match through the
 * countdown, a kill, a leave or a disconnect, checking that the loadout replaces and restores
 * inventories, that stat modifiers and the place are released at the finish, and that a stored
 * inventory backup returns on login. Other tests cover own-gear matches, refused joins and players
 * held out of lineups while busy in another match.
 */
using System.Linq;
using lanlara.src.EventManagers;
using lanlara.src.Network;
using Vintagestory.API.Common;
using Vintagestory.Host;
using Xunit;

namespace LanlaraTests
{
    public class EngineTests
    {
        /// <summary>
        /// Both codes reach the same event, so the lowercase form is enough to queue.
        /// </summary>
        private static (GameHost Host, ClientApi Ann, ClientApi Bob) Duel()
        {
            var host = Hosting.Start();
            host.AddPlace("Pit", new[] { "ARENA" }, 2);
            var ann = host.Join("Ann");
            var bob = host.Join("Bob");
            host.Give(ann.Player, "game:ingot-copper", 3);
            ann.Handler().Send(new JoinEventRequestMsg { EventCode = "dueling" });
            bob.Handler().Send(new JoinEventRequestMsg { EventCode = "Dueling" });
            host.Tick();
            return (host, ann, bob);
        }

        [Fact]
        public void DuelRunsFromJoiningToTheResult()
        {
            var (host, ann, bob) = Duel();
            using var _ = host;
            var match = host.Mod().CANEventManager.RunningEventsSnapshot().Single();
            // While the match sits at LocationFound, Ann's copper has been put away and the
            // loadout's sword given, and each player stands on their own spawn: (100,1,0) and
            // (110,1,0).
            Assert.Equal(EventState.LocationFound, match.EventState);
            Assert.Equal(0, ann.Player.Count("game:ingot-copper"));
            Assert.Equal(1, ann.Player.Count("game:sword-generic-iron"));
            Assert.Equal(match.Place.Spawns[0], ann.Player.Entity.Pos.AsBlockPos);
            Assert.Equal(match.Place.Spawns[1], bob.Player.Entity.Pos.AsBlockPos);

            // Held at the spawn through the countdown.
            ann.Player.Entity.TeleportToDouble(0, 1, 0);
            // One tick after Ann is teleported away, she is back on her spawn.
            host.Tick();
            Assert.Equal(match.Place.Spawns[0], ann.Player.Entity.Pos.AsBlockPos);
            // After 5.5 s the match is Running and Ann's client has been told.
            host.RunFor(5.5f);
            Assert.Equal(EventState.Running, match.EventState);
            Assert.Equal(EventState.Running, ann.Handler().Last<EventStateUpdateMsg>().Value.EventState);

            // A modifier some mod added in the match and never took back.
            ann.Player.Entity.Stats.Set("walkspeed", "potion", 0.5f);
            ann.Player.Kill(bob.Player.Entity);
            host.Tick();
            Assert.Equal(EventState.Finished, match.EventState);
            // A blended walkspeed of 1 shows the potion modifier added mid-match was taken off at
            // the finish.
            Assert.Equal(1f, ann.Player.Entity.Stats.GetBlended("walkspeed"));
            Assert.Equal(new[] { bob.Player.PlayerUID }, match.Result.Winners);
            // The kill counts toward Bob's result and scoreboard, and Ann's kill feed names him.
            Assert.Equal(1, match.Result.KillsOf(bob.Player.PlayerUID));
            Assert.Equal("Bob", ann.Handler().Last<KillFeedMsg>().Value.KillerName);
            Assert.Equal(1, bob.Handler().Last<ScoreboardUpdateMsg>().Value.Entries.Single(e => e.PlayerName == "Bob").Kills);
            // Ann is alive after the finish despite the 1000 damage, her 3 copper are back, and
            // neither player keeps a sword.
            Assert.True(ann.Player.Entity.Alive);
            Assert.Equal(3, ann.Player.Count("game:ingot-copper"));
            Assert.Equal(0, ann.Player.Count("game:sword-generic-iron"));
            Assert.Equal(0, bob.Player.Count("game:sword-generic-iron"));
            // The place is free again and no match remains.
            Assert.False(match.Place.Occupied);
            Assert.Empty(host.Mod().CANEventManager.RunningEventsSnapshot());
        }

        [Fact]
        public void InAnOwnGearMatchPlayersKeepTheirGearAndDropItOnDeath()
        {
            using var host = Hosting.Start();
            // Set on the event's json before anyone queues, so the match keeps Ann's 3 copper and
            // hands out no sword.
            host.Mod().CANEventManager.FindEvent("Dueling").Json["ownGear"] = true;
            host.AddPlace("Pit", new[] { "ARENA" }, 2);
            var ann = host.Join("Ann");
            var bob = host.Join("Bob");
            host.Give(ann.Player, "game:ingot-copper", 3);
            ann.Handler().Send(new JoinEventRequestMsg { EventCode = "Dueling" });
            bob.Handler().Send(new JoinEventRequestMsg { EventCode = "Dueling" });
            host.Tick();
            Assert.Equal(3, ann.Player.Count("game:ingot-copper"));
            Assert.Equal(0, ann.Player.Count("game:sword-generic-iron"));
            host.RunFor(5.5f);

            ann.Player.Kill(bob.Player.Entity);
            host.Tick();
            // On death the copper leaves her inventory as one dropped stack of 3, and no inventory
            // backup is left behind.
            Assert.Equal(0, ann.Player.Count("game:ingot-copper"));
            var dropped = host.Data.Entities.Values.OfType<Vintagestory.API.Common.Entities.EntityItem>().Single();
            Assert.Equal(3, dropped.Itemstack.StackSize);
            Assert.Null(ann.Player.GetModdata(PlayerInventoryBackup.ModDataKey));
        }

        [Fact]
        public void JoiningIsRefusedForADisabledEventOrABlacklistedPlayer()
        {
            using var host = Hosting.Start();
            var ann = host.Join("Ann");
            var bob = host.Join("Bob");
            var admin = host.Mod().AdminState;
            // Dueling is switched off and Bob is blacklisted before anyone queues.
            admin.SetEventEnabled("Dueling", false);
            admin.SetPlayerBlacklisted(bob.Player.PlayerUID, true);

            ann.Handler().Send(new JoinEventRequestMsg { EventCode = "Dueling" });
            host.Tick();
            // The refused join leaves Ann out of the queue in her event list.
            Assert.Contains("disabled", ann.Player.Messages.Last());
            Assert.False(ann.Handler().Last<EventListMsg>().Value.Events.Single(e => e.GameModeCode == "Dueling").IsQueued);

            admin.SetEventEnabled("Dueling", true);
            bob.Handler().Send(new JoinEventRequestMsg { EventCode = "Dueling" });
            // Both requests are handled in one tick: blacklisted Bob is refused while Ann queues
            // now that Dueling is on.
            ann.Handler().Send(new JoinEventRequestMsg { EventCode = "Dueling" });
            host.Tick();
            Assert.Equal("You may not join events.", bob.Player.Messages.Last());
            Assert.True(ann.Handler().Last<EventListMsg>().Value.Events.Single(e => e.GameModeCode == "Dueling").IsQueued);

            // Leaving the queue clears IsQueued again.
            ann.Handler().Send(new LeaveEventRequestMsg { EventCode = "Dueling" });
            host.Tick();
            Assert.False(ann.Handler().Last<EventListMsg>().Value.Events.Single(e => e.GameModeCode == "Dueling").IsQueued);
        }

        [Fact]
        public void AQueuedPlayerInAnotherMatchIsLeftOutOfLineupsUntilItEnds()
        {
            using var host = Hosting.Start();
            host.AddPlace("Pit", new[] { "ARENA" }, 2);
            // The course's two spawns start at X 300, away from the arena.
            host.AddPlace("Course", new[] { "PARKOUR" }, 2, 300);
            var admin = host.Join("Admin", admin: true);
            var bob = host.Join("Bob");
            admin.Handler().Send(new JoinEventRequestMsg { EventCode = "Parkour" });
            // Sent in the same tick as the Parkour queue request, so the admin is both queued for
            // Parkour and a fighter in the bot match.
            admin.Handler().Send(new AdminActionMsg { Action = AdminAction.BotMatch, EventCode = "Dueling", IntValue = 1, BotMode = BotMatchMode.Play });
            host.Tick();
            var manager = host.Mod().CANEventManager;
            var botMatch = manager.RunningEventsSnapshot().Single();

            bob.Handler().Send(new JoinEventRequestMsg { EventCode = "Parkour" });
            // With Bob queued, a second Parkour player exists, yet for a full second no Parkour
            // match forms while the admin is busy.
            host.RunFor(1);
            Assert.Single(manager.RunningEventsSnapshot());
            // Ending the bot match without recording frees the admin, and within half a second the
            // Parkour match forms.
            botMatch.Finish("test over", record: false);
            host.RunFor(0.5f);
            Assert.Equal("Parkour", manager.RunningEventsSnapshot().Single().Event.Code);
        }

        [Fact]
        public void APlayerWhoLeavesMidMatchGetsTheirGearBackAndTheOtherWins()
        {
            var (host, ann, bob) = Duel();
            using var _ = host;
            var match = host.Mod().CANEventManager.RunningEventsSnapshot().Single();
            host.RunFor(5.5f);

            // Leaving after the countdown gives Ann her 3 copper back and ends the match with Bob
            // as winner.
            ann.Handler().Send(new LeaveEventRequestMsg { EventCode = "Dueling" });
            host.Tick();
            Assert.Equal(3, ann.Player.Count("game:ingot-copper"));
            Assert.Equal(EventState.Finished, match.EventState);
            Assert.True(match.Result.Won(bob.Player.PlayerUID));
        }

        [Fact]
        public void APlayerWhoDisconnectsBeforeTheStartVoidsTheDuelAndALeftoverBackupReturnsOnLogin()
        {
            var (host, ann, bob) = Duel();
            using var _ = host;
            var match = host.Mod().CANEventManager.RunningEventsSnapshot().Single();
            // A crash: the backup stays, the inventory stays cleared.
            var backup = ann.Player.GetModdata(PlayerInventoryBackup.ModDataKey);
            // Bob disconnects before the countdown ends; the match finishes with a null Result, so
            // the duel is void and nothing is recorded.
            host.Leave("Bob");
            host.RunFor(5.5f);
            Assert.Equal(EventState.Finished, match.EventState);
            Assert.Null(match.Result);

            // Restores the backup read earlier, then clears Ann's inventory while she is away, as
            // a crash would leave her.
            ann.Player.SetModdata(PlayerInventoryBackup.ModDataKey, backup);
            host.Leave("Ann");
            PlayerInventoryBackup.ClearInventory(ann.Player);
            // The copper's slot now belongs to a bag: the stack is handed over instead.
            var hotbar = (InventoryBase)ann.Player.InventoryManager.GetOwnInventory("hotbar");
            // With the copper's original slot replaced by a bag slot, the restore still gives her
            // the stack.
            hotbar[0] = new ItemSlotBagContent(hotbar);
            // Rejoining brings back all 3 copper and removes the backup.
            host.Join("Ann");
            Assert.Equal(3, ann.Player.Count("game:ingot-copper"));
            Assert.Null(ann.Player.GetModdata(PlayerInventoryBackup.ModDataKey));
        }
    }
}
