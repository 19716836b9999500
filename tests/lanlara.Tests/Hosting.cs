using System;
using Vintagestory.Host;
using Xunit;
using Mod = lanlara.src.lanlara;

// Each test runs its own host; hosts share the game's static registries, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanlaraTests
{
    /// <summary>Starts the stand-in host with the built mod, as the example does.</summary>
    public static class Hosting
    {
        public static GameHost Start(string dataPath = null)
        {
            var host = new GameHost(dataPath);
            host.LoadMod(AppContext.BaseDirectory);
            host.Start();
            return host;
        }

        public static Mod Mod(this GameHost host) => host.Server.ModLoader.GetModSystem<Mod>();
    }
}
