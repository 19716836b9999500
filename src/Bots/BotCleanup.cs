/*
 * Listens for entity loads on the server and despawns any EntityArenaBot whose tagged uid is
 * missing, whose tagged match is no longer running, or whose entry is no longer active in it. The
 * handler is subscribed in the constructor and needs Dispose to unsubscribe it.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace lanlara.src.Bots
{
    /// <summary>
    /// Removes bot bodies that load without a live match they are active in.
    /// </summary>
    public class BotCleanup
    {
        private readonly ICoreServerAPI sapi;
        private readonly CANEventManager manager;

        public BotCleanup(ICoreServerAPI sapi, CANEventManager manager)
        {
            this.sapi = sapi;
            this.manager = manager;
            // Kept in a field so Dispose removes the same delegate instance that was added.
            onEntityLoaded = OnEntityLoaded;
            sapi.Event.OnEntityLoaded += onEntityLoaded;
        }

        public void Dispose()
        {
            sapi.Event.OnEntityLoaded -= onEntityLoaded;
        }

        private void OnEntityLoaded(Entity entity)
        {
            if (!(entity is EntityArenaBot)) return;
            string uid = BotMatchLink.UidOf(entity);
            var match = BotMatchLink.MatchOf(entity);
            if (uid != null && match != null && match.IsActive(uid)) return;
            sapi.World.Logger.Notification("[bots] Removing orphaned bot body {0} at {1} (no live match).",
                uid ?? "?", entity.Pos.AsBlockPos);
            sapi.World.DespawnEntity(entity,
                new EntityDespawnData { Reason = EnumDespawnReason.Removed });
        }

        private readonly EntityDelegate onEntityLoaded;
    }
}
