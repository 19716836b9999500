using System;
using System.Linq;
using lanlara.src.EventPlacesManagers.Places;
using lanlara.src.Network;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Host;
using Vintagestory.Server;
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

        public static ClientNetworkHandler Handler(this ClientApi client) => client.ModLoader.GetModSystem<Mod>().ClientNetworkHandler;

        /// <summary>A place an admin set up: types, spawns in a row along X, bounds around them.</summary>
        public static EventPlace AddPlace(this GameHost host, string name, string[] types, int spawns, int x = 100)
        {
            var place = new EventPlace { Name = name, Types = types.ToList(), BoundsMin = new BlockPos(x - 2, 0, -5), BoundsMax = new BlockPos(x + 10 * spawns, 10, 5) };
            for (int i = 0; i < spawns; i++) place.Spawns.Add(new BlockPos(x + 10 * i, 1, 0));
            return host.Mod().CANEventManager.Places.Add(place);
        }

        public static void Give(this GameHost host, ServerPlayer player, string code, int quantity) =>
            player.InventoryManager.TryGiveItemstack(new ItemStack(host.Server.World.GetItem(new AssetLocation(code)), quantity));

        /// <summary>How many of the item the player holds, over all inventories.</summary>
        public static int Count(this ServerPlayer player, string code) =>
            player.InventoryManager.Inventories.Values.SelectMany(i => i).Where(s => s.Itemstack?.Collectible?.Code.ToString() == code).Sum(s => s.Itemstack.StackSize);

        public static void Kill(this ServerPlayer victim, Vintagestory.API.Common.Entities.Entity killer) =>
            victim.Entity.ReceiveDamage(new DamageSource { Source = EnumDamageSource.Player, SourceEntity = killer, CauseEntity = killer }, 1000);
    }
}
