/*
 * Contract that tries to supply a player's respawn position by uid and returns whether it
 * succeeded.
 */
using Vintagestory.API.Common;

namespace lanlara.src.HarmonyPatches
{
    public interface IProvidesRespawnPoint
    {
        bool TryGetRespawnPoint(string playerUid, out PlayerSpawnPos pos);
    }
}
