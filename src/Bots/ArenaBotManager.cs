using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using lanlara.src.EventManagers;

namespace lanlara.src.Bots
{
    /// <summary>
    /// Bodies for bot entries of a running event: spawns, equips, moves and removes the entities
    /// that stand in for them.
    /// </summary>
    public class ArenaBotManager
    {
        private static readonly AssetLocation BotEntityCode = new AssetLocation("lanlara", "arenabot");

        private readonly RunningEvent runningEvent;
        private readonly Log log;
        private readonly Dictionary<string, Entity> bodies = new Dictionary<string, Entity>();
        private readonly Dictionary<string, string> names = new Dictionary<string, string>();

        public IReadOnlyCollection<string> LiveUids => bodies.Keys;
        public bool Any => bodies.Count > 0;

        public Entity EntityOf(string uid)
        {
            return uid != null && bodies.TryGetValue(uid, out Entity entity) && entity.Alive ? entity : null;
        }

        public ArenaBotManager(RunningEvent runningEvent)
        {
            this.runningEvent = runningEvent;
            log = Log.For(runningEvent?.sapi?.World?.Logger, "bots");
        }

        /// <param name="maxHealth">0 keeps the entity's own max health.</param>
        /// <summary>
        /// Spawns a bot body at pos, first waiting for its chunk column to load when the chunk is not
        /// there yet. Returns false only when the bot entity type is not registered. onSpawned receives
        /// the body once it exists; if the entry has left the match by then, nothing is spawned.
        /// </summary>
        public bool Spawn(string uid, string displayName, BlockPos pos, float maxHealth, float meleeDamage,
                          Action<Entity> onSpawned = null)
        {
            var sapi = runningEvent.sapi;
            if (sapi.World.GetEntityType(BotEntityCode) == null) {
                log.Error("Entity type {0} not found; no bots will be spawned.", BotEntityCode);
                return false;
            }
            // Integer division by the 32-block chunk size; for negative coordinates it rounds
            // toward zero, so X = -5 gives chunk 0 rather than -1.
            int cx = pos.X / 32, cY = pos.Y / 32, cz = pos.Z / 32;
            var chunk = sapi.WorldManager.GetChunk(cx, cY, cz);
            if (chunk != null) {
                onSpawned?.Invoke(SpawnNow(uid, displayName, pos, maxHealth, meleeDamage));
                return true;
            }
            log.Notification("Chunk {0}/{1}/{2} not loaded, waiting for it before spawning {3}.",
                cx, cY, cz, displayName);
            // Only the column is requested, so cY is used just for the presence check and the log
            // message.
            sapi.WorldManager.LoadChunkColumnPriority(cx, cz, new ChunkLoadOptions {
                OnLoaded = () => {
                    if (!runningEvent.IsActive(uid)) {
                        log.Notification("{0} no longer in the match, skipping its spawn.", displayName);
                        return;
                    }
                    // SpawnNow can return null if the entity type has vanished since, so onSpawned
                    // must accept null.
                    onSpawned?.Invoke(SpawnNow(uid, displayName, pos, maxHealth, meleeDamage));
                }
            });
            return true;
        }

        private Entity SpawnNow(string uid, string displayName, BlockPos pos, float maxHealth, float meleeDamage)
        {
            var sapi = runningEvent.sapi;
            var properties = sapi.World.GetEntityType(BotEntityCode);
            if (properties == null) return null;

            var entity = sapi.World.ClassRegistry.CreateEntity(properties);
            entity.ServerPos.SetPos(pos.X + 0.5, pos.Y, pos.Z + 0.5);
            // pos.Y is used as is while X and Z are centred on the block; the client position
            // starts where the server one is.
            entity.Pos.SetFrom(entity.ServerPos);
            // Tagging before SpawnEntity puts the uid and match id in the watched attributes from
            // the first sync, so BotCleanup and IsOpponent can read them as soon as the body
            // exists.
            BotMatchLink.Tag(entity, uid, runningEvent.Id, meleeDamage);
            sapi.World.SpawnEntity(entity);

            // The body must not despawn on its own during a match; a body that does despawn has to
            // be dropped with Forget.
            if (entity is EntityAgent agent) agent.AllowDespawn = false;
            entity.AlwaysActive = true;
            entity.State = EnumEntityState.Active;
            entity.GetBehavior<EntityBehaviorNameTag>()?.SetName(displayName);

            var brain = entity.GetBehavior<EntityBehaviorTaskAI>();
            if (brain != null) {
                // Every task start is vetoed while the match freezes movement, so bots stand still
                // during countdowns without their AI being removed.
                brain.TaskManager.OnShouldExecuteTask += _ => !runningEvent.MovementFrozen;
            }

            var health = entity.GetBehavior<EntityBehaviorHealth>();
            // A maxHealth of 0 or below keeps the entity type's own health and also skips the
            // damage logging hook.
            if (health != null && maxHealth > 0f) {
                health.BaseMaxHealth = maxHealth;
                // Health is set after BaseMaxHealth so the body starts full at the new maximum
                // rather than at its old value.
                health.Health = health.MaxHealth;
                health.MarkDirty();
                health.onDamaged += (dmg, source) => {
                    log.Notification("{0} hit for {1:0.##} by {2} (hp {3:0.#}/{4:0.#})",
                        displayName, dmg, source?.GetCauseEntity()?.GetName() ?? source?.Source.ToString() ?? "?",
                        health.Health, health.MaxHealth);
                    // Passes damage through unchanged; the hook only logs.
                    return dmg;
                };
            } else if (health == null) {
                log.Error("{0} spawned WITHOUT a health behavior - it cannot be hurt.", displayName);
            }

            // A second spawn with the same uid replaces the tracked body, and the earlier entity
            // is no longer tracked here.
            bodies[uid] = entity;
            // The names entry outlives Forget and DespawnAll, so NameOf still resolves after the
            // body is gone.
            names[uid] = displayName;
            log.Notification("Spawned {0} ({1}) id={2} at {3} alive={4} hp={5}",
                displayName, uid, entity.EntityId, entity.Pos.AsBlockPos, entity.Alive,
                health == null ? "NO HEALTH BEHAVIOR" : $"{health.Health:0.#}/{health.MaxHealth:0.#}");
            return entity;
        }

        public string NameOf(string uid)
        {
            return uid != null && names.TryGetValue(uid, out string name) ? name : null;
        }

        /// <summary>
        /// Puts a held item or block (by code - "game:knife-generic-copper" etc) into the body's right
        /// hand. An unknown code leaves the hand empty and warns.
        /// </summary>
        public void GiveWeapon(string uid, string itemCode)
        {
            if (string.IsNullOrEmpty(itemCode)) return;
            var body = EntityOf(uid) as EntityAgent;
            var slot = body?.RightHandItemSlot;
            if (slot == null) return;
            var code = new AssetLocation(itemCode);
            var world = runningEvent.sapi.World;
            ItemStack stack = null;
            // Item codes are checked before block codes, so a code registered as both gives the
            // item.
            if (world.GetItem(code) is Item item) {
                stack = new ItemStack(item, 1);
            } else if (world.GetBlock(code) is Block block) {
                stack = new ItemStack(block, 1);
            }
            if (stack == null) {
                log.Warning("Weapon '{0}' not found, bot stays bare-handed.", itemCode);
                return;
            }
            slot.Itemstack = stack;
            slot.MarkDirty();
        }

        /// <summary>
        /// Moves a live body to the given coordinates.
        /// </summary>
        public void Teleport(string uid, double x, double y, double z)
        {
            EntityOf(uid)?.TeleportToDouble(x, y, z);
        }

        /// <summary>
        /// Removes the bodies this manager spawned.
        /// </summary>
        public void DespawnAll()
        {
            foreach (var entity in bodies.Values) {
                // A body that has no World yet is skipped.
                if (entity != null && entity.World != null) {
                    runningEvent.sapi.World.DespawnEntity(entity,
                        new EntityDespawnData { Reason = EnumDespawnReason.Removed });
                }
            }
            // Clears only the bodies; the names stay.
            bodies.Clear();
        }

        /// <summary>
        /// Forgets a body that has despawned on its own.
        /// </summary>
        public void Forget(string uid)
        {
            bodies.Remove(uid);
        }
    }
}
