/*
 * Tests the client-side admin panel and the duel prompt dialog. X64FactAttribute skips the
 * ImGui-drawing test outside x86-64, ServerSends pushes a message from the server's network
 * handler to one client, and Fill sends one message of each kind the panel's tabs read, including
 * a place that has every type and section. DrawEveryTab selects each tab in turn and runs the host
 * so it draws. The client's ImGui frame and vertex counters show whether anything was drawn, so
 * closed-panel checks compare those counts, while the duel prompt is checked through the opened
 * GUI, played sounds and the captured answer.
 */
using System.Linq;
using System.Runtime.InteropServices;
using lanlara.src.Gui;
using lanlara.src.Gui.Native;
using lanlara.src.Network;
using Vintagestory.API.Client;
using Vintagestory.Host;
using Xunit;
using Mod = lanlara.src.lanlara;

namespace LanlaraTests
{
    /// <summary>A test that draws ImGui: it runs on x86-64 only.</summary>
    public sealed class X64FactAttribute : FactAttribute
    {
        public X64FactAttribute()
        {
            // Setting Skip makes xUnit report the test as skipped rather than run it; on x86-64
            // Skip stays unset and the test runs.
            if (RuntimeInformation.ProcessArchitecture != Architecture.X64) Skip = "ImGui.NET ships its native library for x86-64 only";
        }
    }

    public class GuiTests
    {
        /// <summary>
        /// The panel lives on the client's mod system, one per client.
        /// </summary>
        private static AdminPanelDialog Panel(ClientApi client) => client.ModLoader.GetModSystem<Mod>().AdminPanel;

        /// <summary>
        /// Delivery happens on the next host tick, so callers tick before checking the client.
        /// </summary>
        private static void ServerSends<T>(GameHost host, ClientApi client, T msg) =>
            host.Mod().CANEventManager.NetworkHandler.Send(msg, client.Player);

        private static void DrawEveryTab(GameHost host, ClientApi admin)
        {
            var panel = Panel(admin);
            // Each tab gets 0.1 s of host time to draw and must then be the selected one; after
            // all tabs at least one vertex must have been emitted.
            for (int i = 0; i < panel.TabCount; i++)
            {
                panel.ShowTab(i);
                host.RunFor(0.1f);
                Assert.Equal(i, panel.SelectedTab);
            }
            Assert.True(admin.ImGuiVertices > 0);
        }

        /// <summary>Something in the holders the tabs read; one place with every section, selected.</summary>
        private static void Fill(GameHost host, ClientApi admin)
        {
            // Seven types, two spawns at (1,1,1) and (30,1,5), bounds, a hill, a behavior summary
            // and one pickup give every section of the place view something to show.
            var place = new PlaceListEntryMsg
            {
                Id = 7, Name = "Pit", Types = new[] { "ARENA", "KOTH", "PARKOUR", "HUNGERGAMES", "CTF", "MURDERMYSTERY", "SPLEEF" }, SpawnCount = 2, SpawnX = new[] { 1, 30 }, SpawnY = new[] { 1, 1 }, SpawnZ = new[] { 1, 5 },
                HasBounds = true, BoundsMaxX = 10, BoundsMaxY = 5, BoundsMaxZ = 10, KothHill = "5, 1, 5 r=3",
                BehaviorSummary = new[] { "ctf post 1 @ 1, 1, 1", "ctf post 2 (not set)" },
                MmPickupX = new[] { 2 }, MmPickupY = new[] { 1 }, MmPickupZ = new[] { 2 }
            };
            // One knight set with a single iron sword, sent both as the loadout list and as the
            // outfit list.
            var sets = new[] { new LoadoutEventMsg { EventCode = "dueling", Sets = new[] { new LoadoutSetMsg { Name = "knight", ItemCodes = new[] { "game:sword-generic-iron" }, ItemQuantities = new[] { 1 } } } } };
            ServerSends(host, admin, new PlaceListMsg { Places = new[] { place } });
            // The result, edit state and place list all use id 7, so they refer to the same
            // selected place.
            ServerSends(host, admin, new PlaceOperationResultMsg { Success = true, Message = "ok", PlaceId = 7 });
            ServerSends(host, admin, new PlatformEditStateMsg { Active = true, PlaceId = 7, Count = 3 });
            ServerSends(host, admin, new TemplateListMsg { Templates = new[] { new TemplateListEntryMsg { Code = "pit", OnDemand = true } } });
            ServerSends(host, admin, new TplSessionStateMsg { InSession = true, TemplateCode = "pit", OffsetsX = new[] { 1 }, OffsetsY = new[] { 0 }, OffsetsZ = new[] { 2 } });
            ServerSends(host, admin, new SchematicListMsg { Schematics = new[] { new SchematicListEntryMsg { Name = "pit", SizeX = 9 } } });
            ServerSends(host, admin, new LoadoutListMsg { Kind = "loadout", Events = sets });
            ServerSends(host, admin, new LoadoutListMsg { Kind = "outfit", Events = sets });
            ServerSends(host, admin, new AdminEventListMsg { Events = new[] { new AdminEventListEntryMsg { Code = "dueling", Enabled = true, EventPlaceTypes = new[] { "ARENA" }, RequiredSpawns = 2 } } });
            ServerSends(host, admin, new ScheduleStateMsg { Enabled = true, RunningEvents = 1 });
            ServerSends(host, admin, new RewardLimitsMsg { WinnerItemCode = "game:ingot-copper", WinnerQuantity = 2 });
            ServerSends(host, admin, new EventRewardConfigMsg { EventCode = "dueling", WinnerItems = "game:ingot-copper:2", Placement = new[] { new RewardTierMsg { Place = 1, Items = "game:bread:3" } } });
            ServerSends(host, admin, new TournamentListMsg { Ids = new[] { 3L }, Names = new[] { "Cup" }, States = new[] { 3 }, EventCodesPacked = new[] { "dueling" } });
        }

        [X64Fact]
        public void TheAdminOpensThePanelWithTheHotkeyAndEveryTabDrawsEmptyAndFilled()
        {
            using var host = Hosting.Start();
            var admin = host.Join("Admin", admin: true);
            host.Tick();
            // Nothing is drawn before the panel opens.
            Assert.Equal(0, admin.ImGuiFrames);

            // PressHotKey returns true only when the key was handled, which for the admin opens
            // the panel on the next tick.
            Assert.True(admin.PressHotKey(AdminPanelDialog.HotkeyCode));
            host.Tick();
            Assert.True(Panel(admin).IsOpen);
            // An Escape right after opening belongs to whatever was closed before.
            admin.PressKey(GlKeys.Escape);
            // Still open after Escape, so the press right after opening did not close it.
            Assert.True(Panel(admin).IsOpen);
            DrawEveryTab(host, admin);

            // The tabs are drawn a second time with every holder filled.
            Fill(host, admin);
            host.Tick();
            DrawEveryTab(host, admin);

            admin.PressKey(GlKeys.Escape);
            // A later Escape does close it, and a further tick adds no frames.
            Assert.False(Panel(admin).IsOpen);
            int frames = admin.ImGuiFrames;
            host.Tick();
            Assert.Equal(frames, admin.ImGuiFrames);
        }

        [Fact]
        public void APlayerWithoutTheAdminPrivilegeCannotOpenThePanel()
        {
            using var host = Hosting.Start();
            var bob = host.Join("Bob");
            // For a player without the privilege the hotkey is not handled and nothing is ever
            // drawn.
            Assert.False(bob.PressHotKey(AdminPanelDialog.HotkeyCode));
            host.Tick();
            Assert.False(Panel(bob).IsOpen);
            Assert.Equal(0, bob.ImGuiFrames);
        }

        [Fact]
        public void ServerMessagesLandInTheirHoldersAndReachThePanel()
        {
            using var host = Hosting.Start();
            var admin = host.Join("Admin", admin: true);
            ServerSends(host, admin, new LoadoutListMsg { Kind = "outfit", Events = new[] { new LoadoutEventMsg { EventCode = "dueling" } } });
            ServerSends(host, admin, new PlaceOperationResultMsg { Success = false, Message = "The place is in use.", PlaceId = 7 });
            host.Tick();

            // The outfit list lands under "outfit" only; the loadout holder stays empty.
            Assert.Equal("dueling", admin.Handler().ItemSetList("outfit").Value.Events.Single().EventCode);
            Assert.Null(admin.Handler().ItemSetList("loadout").Value);
            // A failed place result reaches the panel's action log as a false entry whose text
            // starts with "< ".
            Assert.Equal((false, "< The place is in use."), Panel(admin).ActionLog.Last());
            // Nothing of the panel is drawn while it is closed.
            Assert.Equal(0, admin.ImGuiFrames);
        }

        [Fact]
        public void ADuelPromptOpensTheDialogAndAnAnswerOrAClosingShutsIt()
        {
            using var host = Hosting.Start();
            var bob = host.Join("Bob");
            DuelResponseMsg answer = null;
            // Replaces the server's handler for duel responses so the test captures what the
            // dialog sends.
            host.Server.Network.GetChannel(Mod.ChannelName).SetMessageHandler<DuelResponseMsg>((player, msg) => answer = msg);

            ServerSends(host, bob, new DuelPromptMsg { ChallengeId = 4, ChallengerName = "Ann", SideSize = 1, TimeoutSeconds = 30, WagerItems = "game:ingot-copper:2", EventCode = "dueling" });
            host.Tick();
            // The prompt opens exactly one DuelPromptGui and plays the reception bell once.
            var prompt = bob.OpenedGuis.OfType<DuelPromptGui>().Single();
            Assert.Equal("effect/receptionbell", bob.SoundsPlayed.Single());
            // The wager "game:ingot-copper:2" is shown as "Stake: 2x game:ingot-copper".
            Assert.Contains(prompt.SingleComposer.Elements.OfType<GuiElementStaticText>(), t => t.Text == "Stake: 2x game:ingot-copper");

            // Declining closes the dialog, clears the pending duel and sends Accept false for id
            // 4.
            prompt.SingleComposer.Elements.OfType<GuiElementTextButton>().Single(b => b.Text == "Decline").OnClick();
            host.Tick();
            Assert.Empty(bob.OpenedGuis);
            Assert.Null(bob.Handler().PendingDuel);
            Assert.Equal(4, answer.ChallengeId);
            Assert.False(answer.Accept);

            ServerSends(host, bob, new DuelPromptMsg { ChallengeId = 5, ChallengerName = "Ann", TimeoutSeconds = 30 });
            // A closing for the old id 4 leaves the dialog for challenge 5 open.
            ServerSends(host, bob, new DuelClosedMsg { ChallengeId = 4 });
            host.Tick();
            Assert.Single(bob.OpenedGuis);
            // A closing with the current id shuts the dialog and clears the pending duel.
            ServerSends(host, bob, new DuelClosedMsg { ChallengeId = 5 });
            host.Tick();
            Assert.Empty(bob.OpenedGuis);
            Assert.Null(bob.Handler().PendingDuel);
        }
    }
}
