using System.Linq;
using HarmonyLib;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.Server;

namespace lanlara.src.HarmonyPatches
{
    /// <summary>
    /// A player in a running match respawns where the match's first IProvidesRespawnPoint says,
    /// instead of at their own or the world's spawn.
    /// </summary>
    [HarmonyPatch(typeof(ServerPlayer), nameof(ServerPlayer.GetSpawnPosition))]
    public static class RespawnPointPatch
    {
        private static readonly Harmony harmony = new Harmony("lanlara.respawn");
        private static readonly object gate = new object();
        // The patch is process-wide while each server start is its own: it is applied by the
        // first server and removed with the last.
        private static int users;

        /// <summary>Applies the patch unless a running server already did.</summary>
        public static void Acquire()
        {
            lock (gate) if (users++ == 0) harmony.CreateClassProcessor(typeof(RespawnPointPatch)).Patch();
        }

        /// <summary>Removes the patch when no server uses it any more.</summary>
        public static void Release()
        {
            lock (gate) if (users > 0 && --users == 0) harmony.UnpatchAll(harmony.Id);
        }

        public static void Postfix(ServerPlayer __instance, ref EntityPos __result)
        {
            // The player's own server is found through its entity, since one process may run
            // several.
            var manager = (__instance.Entity?.Api as ICoreServerAPI)?.ModLoader.GetModSystem<lanlara>()?.CANEventManager;
            var match = manager?.RunningEventOf(__instance.PlayerUID);
            if (match == null) return;
            foreach (var provider in match.Behaviors.OfType<IProvidesRespawnPoint>())
            {
                if (!provider.TryGetRespawnPoint(__instance.PlayerUID, out var pos)) continue;
                __result = new EntityPos(pos.x + 0.5, pos.y ?? __result.Y, pos.z + 0.5);
                return;
            }
        }
    }
}
