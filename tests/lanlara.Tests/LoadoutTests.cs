/*
 * These tests run a hosted server and drive it only through client handlers. A client queues a
 * message with Send, host.Tick or host.RunFor lets the server handle it, and the test reads the
 * newest reply of a type with Last<T>().Value or the newest chat text in Player.Messages. The
 * tests cover loadout and outfit sets an admin saves, the outfits handed to each player, the
 * set-pick prompt with its per-player default, and inventory snapshots that are parked when a
 * restore throws. Each test starts its own host in a using block, so no state carries over between
 * tests.
 */
using System;
using System.Linq;
using lanlara.src.EventManagers;
using lanlara.src.EventManagers.eventBehavior.Shared;
using lanlara.src.Network;
using Vintagestory.API.Common;
using Vintagestory.Host;
using Vintagestory.Server;
using Xunit;

namespace LanlaraTests
{
    public class LoadoutTests
    {
        /// <summary>
        /// Builds a save request with two item codes whose quantities come from the caller, so a
        /// test can send a wrong count. The event code is lower case while the lists use "Dueling";
        /// the later assertions show the name is matched without regard to case.
        /// </summary>
        private static SaveLoadoutMsg Spear(int[] quantities) => new SaveLoadoutMsg
        {
            EventCode = "dueling", SetName = "Spear", ItemCodes = new[] { "game:spear-generic-flint", "game:bread-spelt" }, ItemQuantities = quantities
        };

        /// <summary>
        /// Reads the admin's newest LoadoutListMsg and returns the set names of the one event whose
        /// code equals code exactly. Single throws if that event is missing, and a null Sets
        /// becomes an empty array so Assert.Empty can check it.
        /// </summary>
        private static string[] SetNames(ClientApi admin, string code = "Dueling") =>
            admin.Handler().Last<LoadoutListMsg>().Value.Events.Single(e => e.EventCode == code).Sets?.Select(s => s.Name).ToArray() ?? new string[0];

        [Fact]
        public void ASetSavedFromThePanelIsHandedOutInTheMatch()
        {
            using var host = Hosting.Start();
            // The last argument matches the spawn count, so two joins fill the place and start the
            // match in the same tick.
            host.AddPlace("Pit", new[] { "ARENA" }, 2);
            var eve = host.Join("Eve", admin: true);
            var ann = host.Join("Ann");
            var bob = host.Join("Bob");
            // Eve's request gives one quantity for two items and is refused with a chat line about
            // quantity. Ann's request gets no LoadoutListMsg at all because she is not an admin,
            // and nothing is saved (37).
            eve.Handler().Send(Spear(new[] { 1 }));
            ann.Handler().Send(Spear(new[] { 1, 64 }));
            host.Tick();
            Assert.Contains("quantity", eve.Player.Messages.Last());
            Assert.Null(ann.Handler().Last<LoadoutListMsg>().Value);
            Assert.Empty(SetNames(eve));

            eve.Handler().Send(Spear(new[] { 1, 2 }));
            // The knife goes into Eve's inventory before SaveLoadoutFromInvMsg, because that
            // message builds the set from what she carries at that moment.
            host.Give(eve.Player, "game:knife-generic-copper", 1);
            eve.Handler().Send(new SaveLoadoutFromInvMsg { EventCode = "Dueling", SetName = "Knife", Kind = "outfit" });
            host.Tick();
            // Outfits are listed apart from loadouts. The reply after the outfit save is of kind
            // "outfit" and holds only the Knife set, while the loadout list asked for at 46 still
            // holds only Spear.
            Assert.Equal("outfit", eve.Handler().Last<LoadoutListMsg>().Value.Kind);
            var knife = eve.Handler().Last<LoadoutListMsg>().Value.Events.Single(e => e.EventCode == "Dueling").Sets.Single();
            Assert.Equal(new[] { "game:knife-generic-copper" }, knife.ItemCodes);
            eve.Handler().Send(new RequestLoadoutListMsg { Kind = "loadout" });
            host.Tick();
            Assert.Equal(new[] { "Spear" }, SetNames(eve));

            ann.Handler().Send(new JoinEventRequestMsg { EventCode = "Dueling" });
            bob.Handler().Send(new JoinEventRequestMsg { EventCode = "Dueling" });
            host.Tick();
            Assert.Single(host.Mod().CANEventManager.RunningEventsSnapshot());
            // Spear is the only loadout set, so Ann gets it with no prompt: one spear and two
            // bread from the quantities sent at 39. The sword comes only from the imported Duelist
            // set used in a later test, so it must be absent here.
            Assert.Equal(1, ann.Player.Count("game:spear-generic-flint"));
            Assert.Equal(2, ann.Player.Count("game:bread-spelt"));
            Assert.Equal(0, ann.Player.Count("game:sword-generic-iron"));

            // "spear" deletes the set saved as "Spear", which again shows that names match without
            // regard to case.
            eve.Handler().Send(new DeleteLoadoutSetMsg { EventCode = "Dueling", SetName = "spear" });
            host.Tick();
            Assert.Empty(SetNames(eve));
        }

        [Fact]
        public void EachPlayerWearsADifferentOutfitAndTheLoadoutsArmorAllGoneAfterTheMatch()
        {
            using var host = Hosting.Start();
            // A murder mystery place with three spawns, so the three joins at 75 fill it.
            host.AddPlace("Manor", new[] { "MURDERMYSTERY" }, 3);
            var eve = host.Join("Eve", admin: true);
            var players = new[] { host.Join("Ann"), host.Join("Bob"), host.Join("Cid") };
            eve.Handler().Send(new ImportInlineSetsMsg { EventCode = "MurderMystery", Kind = "outfit" });
            // This save has no Kind, so it goes to loadouts. Its body armor and knife are handed
            // out on top of each player's outfit.
            eve.Handler().Send(new SaveLoadoutMsg { EventCode = "MurderMystery", SetName = "Guard", ItemCodes = new[] { "game:armor-body-leather", "game:knife-generic-copper" }, ItemQuantities = new[] { 1, 1 } });
            host.Tick();
            // The import report is second to last because the save at 71 adds its own chat line
            // after it.
            Assert.Equal("Imported 3 set(s) into MurderMystery.", eve.Player.Messages[^2]);

            foreach (var p in players) p.Handler().Send(new JoinEventRequestMsg { EventCode = "MurderMystery" });
            host.Tick();
            var match = host.Mod().CANEventManager.RunningEventsSnapshot().Single();
            var wardrobe = match.GetBehavior<IOutfitWardrobe>();
            // Reads the character inventory slot whose index is the dress type's enum value. It
            // returns null for an empty slot.
            string Worn(ClientApi p, EnumCharacterDressType where) => p.Player.InventoryManager.GetOwnInventory("character")[(int)where].Itemstack?.Collectible.Code.ToString();
            // Outfit indexes follow join order, 0, 1 and 2, so each of the three imported outfits
            // is worn by exactly one player.
            Assert.Equal(new[] { 0, 1, 2 }, players.Select(p => wardrobe.OutfitIndexOf(p.Player.PlayerUID)));
            Assert.Equal(new[] { "game:clothes-upperbody-linen-shirt", "game:clothes-upperbody-wool-tunic", "game:clothes-upperbody-linen-shirt" }, players.Select(p => Worn(p, EnumCharacterDressType.UpperBody)));
            Assert.Equal(new string[] { null, "game:clothes-foot-leather-boots", null }, players.Select(p => Worn(p, EnumCharacterDressType.Foot)));
            // Every player wears the loadout's body armor in the ArmorBody slot, alongside the
            // clothes their own outfit put on.
            Assert.All(players, p => Assert.Equal("game:armor-body-leather", Worn(p, EnumCharacterDressType.ArmorBody)));
            Assert.Equal(1, players[0].Player.Count("game:knife-generic-copper"));

            eve.Handler().Send(new AdminActionMsg { Action = AdminAction.StopAll });
            host.Tick();
            // After StopAll, every character slot of every player is empty, so both the outfit
            // clothes and the loadout armor have been taken back.
            Assert.All(players, p => Assert.All(p.Player.InventoryManager.GetOwnInventory("character"), s => Assert.Null(s.Itemstack)));
        }

        [Fact]
        public void APickHoldsTheLineupAndADefaultMadeThereIsUsedOnTheNextJoin()
        {
            using var host = Hosting.Start();
            host.AddPlace("Pit", new[] { "ARENA" }, 2);
            var eve = host.Join("Eve", admin: true);
            var ann = host.Join("Ann");
            var bob = host.Join("Bob");
            var manager = host.Mod().CANEventManager;
            eve.Handler().Send(Spear(new[] { 1, 2 }));
            eve.Handler().Send(new ImportInlineSetsMsg { EventCode = "Dueling" });
            host.Tick();
            // The names are listed in the order the sets were added: the saved Spear first, then
            // the imported Duelist.
            Assert.Equal(new[] { "Spear", "Duelist" }, SetNames(eve));

            // Ann joins without naming a set and Bob names Duelist. The helper returns Ann's
            // newest pick prompt, which is still the earlier one when no new prompt was sent (see
            // 145).
            LoadoutPickRequestMsg Join()
            {
                ann.Handler().Send(new JoinEventRequestMsg { EventCode = "Dueling" });
                bob.Handler().Send(new JoinEventRequestMsg { EventCode = "Dueling", LoadoutSet = "Duelist" });
                host.Tick();
                return ann.Handler().Last<LoadoutPickRequestMsg>().Value;
            }
            // Once Ann leaves the two-player match, it has ended within 5.5 seconds, which frees
            // the place for the next Join.
            void LeaveAndEnd()
            {
                ann.Handler().Send(new LeaveEventRequestMsg { EventCode = "Dueling" });
                host.RunFor(5.5f);
                Assert.Empty(manager.RunningEventsSnapshot());
            }

            // Unanswered: the lineup waits out the pick, then the first set is used.
            var pick = Join();
            // Only Ann is prompted, and she is offered both sets in list order. Bob named a set,
            // so he gets no prompt, and the event list advertises both sets.
            Assert.Equal(new[] { "Spear", "Duelist" }, pick.Sets.Select(s => s.Name));
            Assert.Null(bob.Handler().Last<LoadoutPickRequestMsg>().Value);
            Assert.Equal(2, ann.Handler().Last<EventListMsg>().Value.Events.Single(e => e.GameModeCode == "Dueling").LoadoutSets.Length);
            // The match starts only after LoadoutPickSeconds. One second before that nothing runs,
            // and 1.5 seconds later the match has started with Ann on the first set (spear) and
            // Bob on Duelist (sword).
            host.RunFor(ServerNetworkHandler.LoadoutPickSeconds - 1);
            Assert.Empty(manager.RunningEventsSnapshot());
            host.RunFor(1.5f);
            Assert.Single(manager.RunningEventsSnapshot());
            Assert.Equal(1, ann.Player.Count("game:spear-generic-flint"));
            Assert.Equal(1, bob.Player.Count("game:sword-generic-iron"));
            LeaveAndEnd();

            // Answered: an unknown set is refused, the offered one is used at once and kept.
            var second = Join();
            // Each join brings a new prompt object, so the RegistrationGuid sent below belongs to
            // this join.
            Assert.NotSame(pick, second);
            // "Axe" is not among the offered sets, so the answer is refused and the lineup keeps
            // waiting.
            ann.Handler().Send(new LoadoutPickResponseMsg { RegistrationGuid = second.RegistrationGuid, SetName = "Axe" });
            host.RunFor(1);
            Assert.Empty(manager.RunningEventsSnapshot());
            // The lower-case "duelist" is accepted and starts the match within 0.2 seconds.
            // MakeDefault stores the choice for Ann in this event.
            ann.Handler().Send(new LoadoutPickResponseMsg { RegistrationGuid = second.RegistrationGuid, SetName = "duelist", MakeDefault = true });
            host.RunFor(0.2f);
            Assert.Single(manager.RunningEventsSnapshot());
            Assert.Equal(1, ann.Player.Count("game:sword-generic-iron"));
            LeaveAndEnd();

            // The default: no prompt, no wait.
            Assert.Same(second, Join());
            // Assert.Same above proves that no new prompt was sent, and the match starts at once
            // with Ann on Duelist.
            host.RunFor(0.2f);
            Assert.Single(manager.RunningEventsSnapshot());
            Assert.Equal(1, ann.Player.Count("game:sword-generic-iron"));

            ann.Handler().Send(new RequestLoadoutDefaultsMsg());
            host.Tick();
            var entry = ann.Handler().Last<LoadoutDefaultsListMsg>().Value.Entries.Single();
            // The default is reported under the stored names "Dueling" and "Duelist", not the
            // lower-case text Ann sent.
            Assert.Equal(("Dueling", "Duelist"), (entry.EventCode, entry.SetName));
            ann.Handler().Send(new ClearLoadoutDefaultMsg { EventCode = "dueling" });
            host.Tick();
            // Clearing the default with a lower-case code empties the list, and an empty list
            // arrives as null Entries.
            Assert.Null(ann.Handler().Last<LoadoutDefaultsListMsg>().Value.Entries);
        }

        /// <summary>A slot whose first sync fails, as a broken inventory hook would.</summary>
        private class FailOnceSlot : ItemSlot
        {
            /// <summary>
            /// Only the first MarkDirty throws; later calls go through. So the automatic restore
            /// fails, and a single later hand-back succeeds.
            /// </summary>
            private bool failed;
            public FailOnceSlot(InventoryBase inventory) : base(inventory) { }
            public override void MarkDirty()
            {
                if (!failed) { failed = true; throw new InvalidOperationException("slot sync failed"); }
                base.MarkDirty();
            }
        }

        /// <summary>
        /// Replaces hotbar slot 0 with a FailOnceSlot that keeps the same stack. It is called after
        /// the match has started, so the next slot sync it catches is the restore when the player
        /// leaves.
        /// </summary>
        private static void BreakHotbar(ServerPlayer player)
        {
            var hotbar = (InventoryBase)player.InventoryManager.GetOwnInventory("hotbar");
            hotbar[0] = new FailOnceSlot(hotbar) { Itemstack = hotbar[0].Itemstack };
        }

        [Fact]
        public void AFailedRestoreIsParkedListedInTheAuditAndHandedBackOnce()
        {
            using var host = Hosting.Start();
            host.AddPlace("Pit", new[] { "ARENA" }, 2);
            var eve = host.Join("Eve", admin: true);
            var ann = host.Join("Ann");
            var bob = host.Join("Bob");
            // Copper is given before joining so the snapshot taken at join holds it. The counts 3
            // and 2 tell the two players' snapshots apart.
            host.Give(ann.Player, "game:ingot-copper", 3);
            host.Give(bob.Player, "game:ingot-copper", 2);
            ann.Handler().Send(new JoinEventRequestMsg { EventCode = "Dueling" });
            bob.Handler().Send(new JoinEventRequestMsg { EventCode = "Dueling" });
            host.Tick();
            BreakHotbar(ann.Player);
            BreakHotbar(bob.Player);
            ann.Handler().Send(new LeaveEventRequestMsg { EventCode = "Dueling" });
            host.Tick();
            // The restore on leave threw, so Ann's copper was not handed back and her snapshot is
            // parked instead.
            Assert.Equal(0, ann.Player.Count("game:ingot-copper"));

            eve.Handler().Send(new RequestInventoryAuditMsg());
            eve.Handler().Send(new RequestInventoryBackupDetailMsg { PlayerUid = ann.Player.PlayerUID, Parked = true });
            host.Tick();
            var audit = eve.Handler().Last<InventoryAuditListMsg>().Value;
            // All three online players are checked, but only the two with a snapshot get a row
            // (206); Eve has none.
            Assert.Equal(3, audit.PlayersChecked);
            var annRow = audit.Rows.Single(r => r.PlayerName == "Ann");
            // Ann has left and her snapshot is parked rather than active. Her history still holds
            // an unsettled entry, the RestoreFailed one checked at 207.
            Assert.True(annRow.HasParked && !annRow.HasActive && !annRow.InMatch && annRow.UnsettledInHistory);
            Assert.Equal((1, "Dueling"), (annRow.ParkedStacks, annRow.ParkedEventCode));
            var bobRow = audit.Rows.Single(r => r.PlayerName == "Bob");
            // Bob is still in the match, so his snapshot is active and not parked.
            Assert.True(bobRow.HasActive && bobRow.InMatch && !bobRow.HasParked);
            Assert.Equal(2, audit.Rows.Length);
            Assert.Equal((int)InventoryAuditKind.RestoreFailed, audit.History.First(h => h.PlayerName == "Ann").Kind);
            var detail = eve.Handler().Last<InventoryBackupDetailMsg>().Value;
            // The parked detail lists Ann's single stack, three copper ingots.
            Assert.Equal("game:ingot-copper x3", detail.ItemCodes.Single() + " x" + detail.Quantities.Single());

            host.RunFor(5.5f); // the duel is void; Bob's restore fails too
            Assert.Equal(0, bob.Player.Count("game:ingot-copper"));
            // The two passes prove the hand-back happens only once. The first pass restores Ann
            // from the panel and Bob with the chat command; the second pass must change nothing.
            for (int i = 0; i < 2; i++)
            {
                eve.Handler().Send(new InventoryBackupActionMsg { Action = InventoryBackupAction.RestoreParked, PlayerUid = ann.Player.PlayerUID });
                host.Tick();
                host.Chat(eve.Player, "/eventadmin inv restore bob");
            }
            // The counts equal what was given, not double. Bob's lower-case name in the chat
            // command still found him.
            Assert.Equal(3, ann.Player.Count("game:ingot-copper"));
            Assert.Equal(2, bob.Player.Count("game:ingot-copper"));
            Assert.Contains(eve.Player.Messages, m => m.StartsWith("gave 1 stack(s) back to Ann"));
            // On the second pass there is nothing left to hand back to Bob, so the command reports
            // that he has no parked snapshot.
            Assert.Equal("Bob has no parked snapshot", eve.Player.Messages.Last());
            // The newest audit list has no rows once both snapshots are settled.
            Assert.Null(eve.Handler().Last<InventoryAuditListMsg>().Value.Rows);
        }
    }
}
