using System.Linq;
using lanlara.src.Bots;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace lanlara.src.EventManagers.eventBehavior
{
    /// <summary>
    /// Bodies for the match's bot entries: each one spawns at its spawn once the players are at
    /// theirs ("health", "meleeDamage", one of "weapons" in hand). The engine despawns them at the end.
    /// </summary>
    public class ArenaBotsEB : EventBehavior
    {
        private readonly float health;
        private readonly float meleeDamage;
        private readonly string[] weapons;

        public ArenaBotsEB(string name, JsonObject attributes, RunningEvent runningEvent = null)
            : base(name, attributes, runningEvent)
        {
            health = attributes["health"].AsFloat(15);
            meleeDamage = attributes["meleeDamage"].AsFloat(2);
            weapons = attributes["weapons"].AsObject<string[]>() ?? new string[0];
        }

        /// <summary>Spawned before the countdown, so the bodies wait at their spawns like the players.</summary>
        public override void OnMatchPrepared()
        {
            runningEvent.sapi.Event.OnEntityDespawn += OnEntityDespawn;
            var bots = runningEvent.ParticipantsBefore.Where(BotIdentity.IsBot).ToList();
            for (int i = 0; i < bots.Count; i++)
            {
                string uid = bots[i];
                // Weapons go round the list, so a lineup of bots carries a mix of them.
                string weapon = weapons.Length > 0 ? weapons[i % weapons.Length] : null;
                runningEvent.Bots.Spawn(uid, BotIdentity.NameOfUid(uid), runningEvent.SpawnOf(uid), health, meleeDamage,
                    body => { if (body != null) runningEvent.Bots.GiveWeapon(uid, weapon); });
            }
        }

        /// <summary>Unhooked before the engine's DespawnAll, which must not be told about its own despawns.</summary>
        public override void OnMatchEnd() => runningEvent.sapi.Event.OnEntityDespawn -= OnEntityDespawn;

        /// <summary>A body of this match that went away on its own (died, unloaded) is no longer tracked.</summary>
        private void OnEntityDespawn(Entity entity, EntityDespawnData data)
        {
            if (!(entity is EntityArenaBot) || entity.WatchedAttributes.GetLong(BotMatchLink.MatchIdAttribute, -1L) != runningEvent.Id) return;
            runningEvent.Bots.Forget(BotMatchLink.UidOf(entity));
        }
    }
}
