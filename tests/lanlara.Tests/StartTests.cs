/*
 * Checks that the mod starts on server and client with its config, admin state, network channel
 * and registered classes and assets, and that admin settings written to the config file survive
 * restarts of a host on the same data folder.
 */
using System;
using System.IO;
using System.Linq;
using Vintagestory.Host;
using Xunit;
using Mod = lanlara.src.lanlara;

namespace LanlaraTests
{
    public class StartTests
    {
        [Fact]
        public void ModStartsOnBothSidesAndRegistersItsChannel()
        {
            using var host = Hosting.Start();
            var client = host.Join("Ann");

            var mod = host.Mod();
            Assert.NotNull(mod.Config);
            Assert.NotNull(mod.AdminState);
            // Startup writes the config file under the host's data folder, which the restart test
            // depends on.
            Assert.True(File.Exists(Path.Combine(host.DataPath, "ModConfig", "lanlara.json")));
            Assert.Contains(typeof(lanlara.src.Network.JoinEventRequestMsg), Mod.MessageTypes);
            // The channel must exist on both the server and the joined client for messages to flow
            // between them.
            Assert.NotNull(host.Server.Network.GetChannel(Mod.ChannelName));
            Assert.NotNull(client.Network.GetChannel(Mod.ChannelName));
            Assert.NotNull(mod.CANEventManager);
            Assert.NotNull(client.ModLoader.GetModSystem<Mod>().AdminPanel);
            // Each class is looked up by its registered code, so renaming a code breaks the
            // mapping.
            Assert.Equal(typeof(lanlara.src.BlockEntities.BlockEntitySpleefMelt), Classes.BlockEntityClass("lanlara.SpleefMelt"));
            Assert.Equal(typeof(lanlara.src.BlockEntities.BlockEntityParkourCheckpoint), Classes.BlockEntityClass("lanlara.ParkourCheckpoint"));
            Assert.Equal(typeof(lanlara.src.BlockBehaviors.BlockBehaviorCtfFlag), Classes.BlockBehaviorClass("lanlara.CtfFlag"));
            Assert.Equal(typeof(lanlara.src.Bots.EntityArenaBot), Classes.EntityClass("lanlara.EntityArenaBot"));
            Assert.Equal(typeof(lanlara.src.Bots.AiTaskArenaBotMelee), Vintagestory.GameContent.AiTaskRegistry.TypeOf("lanlara.arenabotmelee"));
            // The mod's assets: its blocks and bot entity are in the world's registries.
            Assert.NotNull(host.Server.World.GetBlock(new Vintagestory.API.Common.AssetLocation("lanlara:spleefmelt")));
            Assert.NotNull(host.Server.World.GetEntityType(new Vintagestory.API.Common.AssetLocation("lanlara:arenabot")));
        }

        [Fact]
        public void AdminStateSurvivesARestartThroughTheConfigFile()
        {
            // A fresh folder per run, so three hosts in sequence share one config file without
            // interference from other runs.
            string data = Path.Combine(Path.GetTempPath(), "lanlara-test-" + Guid.NewGuid().ToString("N"));
            // The finally block removes the folder even when an assertion fails.
            try
            {
                using (var host = Hosting.Start(data))
                {
                    // The setter returns true only when the value changes; repeating it with a
                    // differently cased code returns false, so event codes match regardless of
                    // case.
                    Assert.True(host.Mod().AdminState.SetEventEnabled("Dueling", false));
                    Assert.False(host.Mod().AdminState.SetEventEnabled("dueling", false));
                    Assert.True(host.Mod().AdminState.SetPlayerBlacklisted("uid-bob", true));
                }
                using (var host = Hosting.Start(data))
                {
                    var state = host.Mod().AdminState;
                    // The disabled flag came back from the file after the restart, and is still
                    // read without regard to case.
                    Assert.False(state.IsEventEnabled("DUELING"));
                    Assert.True(state.IsPlayerBlacklisted("uid-bob"));
                    // Player uids, unlike event codes, are matched with case.
                    Assert.False(state.IsPlayerBlacklisted("UID-BOB"));
                    Assert.True(state.SetEventEnabled("Dueling", true));
                }
                // Re-enabling is also persisted into a third start.
                using (var host = Hosting.Start(data))
                    Assert.True(host.Mod().AdminState.IsEventEnabled("Dueling"));
            }
            finally { Directory.Delete(data, true); }
        }
    }
}
