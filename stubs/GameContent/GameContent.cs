// Stand-in for the game: the base game's entity behaviours and AI tasks, done plainly.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public delegate float OnDamagedDelegate(float damage, DamageSource dmgSource);

    /// <summary>Health that goes down on damage; the entity dies at zero.</summary>
    public class EntityBehaviorHealth : EntityBehavior
    {
        /// <summary>
        /// Health is kept in a plain property here, whereas the game reads and writes it in the
        /// entity's watched "health" tree ("currenthealth"), so it is saved and synced with the
        /// entity; changes here stay on this object.
        /// </summary>
        public float Health { get; set; }
        public float BaseMaxHealth { get; set; } = 20;
        public Dictionary<string, float> MaxHealthModifiers = new Dictionary<string, float>();
        public float MaxHealth => BaseMaxHealth + MaxHealthModifiers.Values.Sum();
        public event OnDamagedDelegate onDamaged;

        public EntityBehaviorHealth(Entity entity) : base(entity) { }

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            BaseMaxHealth = attributes["maxhealth"].AsFloat(20);
            Health = attributes["currenthealth"].AsFloat(BaseMaxHealth);
        }

        /// <summary>The game syncs the health to clients here; the stand-in's clients share the server's objects.</summary>
        public void MarkDirty() { }

        public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
        {
            if (onDamaged != null)
                foreach (OnDamagedDelegate handler in onDamaged.GetInvocationList()) damage = handler(damage, damageSource);
            if (damage <= 0) return;
            Health = Math.Max(0, Health - damage);
            if (Health <= 0) entity.Die(EnumDespawnReason.Death, damageSource);
        }

        public override string PropertyName() => "health";
    }

    public class EntityBehaviorHunger : EntityBehavior
    {
        public const float MaxNutrientLevel = 1500;
        public float Saturation { get; set; } = 1500;
        public float FruitLevel { get; set; }
        public float VegetableLevel { get; set; }
        public float ProteinLevel { get; set; }
        public float GrainLevel { get; set; }
        public float DairyLevel { get; set; }

        public EntityBehaviorHunger(Entity entity) : base(entity) { }

        /// <summary>Up to 5 extra max health, in proportion to the average nutrient level.</summary>
        public void UpdateNutrientHealthBoost()
        {
            var health = entity.GetBehavior<EntityBehaviorHealth>();
            if (health == null) return;
            float average = (FruitLevel + VegetableLevel + ProteinLevel + GrainLevel + DairyLevel) / (5 * MaxNutrientLevel);
            health.MaxHealthModifiers["nutrientHealthBoost"] = 5 * Math.Clamp(average, 0, 1);
        }

        public override string PropertyName() => "hunger";
    }

    public class EntityBehaviorNameTag : EntityBehavior
    {
        public EntityBehaviorNameTag(Entity entity) : base(entity) { }

        public string DisplayName => entity.WatchedAttributes.GetTreeAttribute("nametag")?.GetString("name");
        public void SetName(string playername) => entity.WatchedAttributes.GetOrAddTreeAttribute("nametag").SetString("name", playername);
        public override string PropertyName() => "nametag";
    }

    /// <summary>A humanoid's gear inventory; slots 15 and 16 are the hands.</summary>
    public class EntityBehaviorSeraphInventory : EntityBehavior
    {
        public InventoryBase Inventory { get; private set; }

        public EntityBehaviorSeraphInventory(Entity entity) : base(entity) { }

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            Inventory = new InventoryGeneric(17, "gear", entity.EntityId.ToString());
        }

        public override string PropertyName() => "seraphinventory";
    }

    /// <summary>Clothes and armor: the "clothescategory" attribute says where the item is worn.</summary>
    public class ItemWearable : Item
    {
        public EnumCharacterDressType DressType =>
            Enum.TryParse(Attributes["clothescategory"].AsString(), true, out EnumCharacterDressType type) ? type : EnumCharacterDressType.Unknown;
    }

    public class EntityShapeRenderer : EntityRenderer
    {
        public bool DoRenderHeldItem;
    }

    // ---- AI ----

    public interface IAiTask
    {
        string Id { get; }
        bool ShouldExecute();
        void StartExecute();
        bool ContinueExecute(float dt);
        void FinishExecute(bool cancelled);
    }

    public static class AiTaskRegistry
    {
        private static readonly Dictionary<string, Type> taskTypes = new Dictionary<string, Type>();

        public static void Register<T>(string code) where T : IAiTask
        {
            lock (taskTypes) taskTypes[code] = typeof(T);
        }

        public static Type TypeOf(string code)
        {
            lock (taskTypes) return code != null && taskTypes.TryGetValue(code, out var type) ? type : null;
        }
    }

    /// <summary>Runs the tasks: an idle task starts when it should and no veto holds it back; an
    /// active one runs until it reports done.</summary>
    public class AiTaskManager
    {
        public event ActionBoolReturn<IAiTask> OnShouldExecuteTask;
        public readonly List<IAiTask> AllTasks = new List<IAiTask>();
        private readonly HashSet<IAiTask> active = new HashSet<IAiTask>();

        public bool IsActive(IAiTask task) => active.Contains(task);

        /// <summary>
        /// Unlike the game's task manager, this one has no priorities or slots. Every idle task
        /// that passes the vetoes and ShouldExecute starts in the same tick, so several tasks can
        /// be active together. Tasks are visited in AllTasks order, and a task that finishes this
        /// tick is only eligible to start again on the next one.
        /// </summary>
        public void OnGameTick(float dt)
        {
            foreach (var task in AllTasks)
            {
                if (active.Contains(task))
                {
                    if (task.ContinueExecute(dt)) continue;
                    task.FinishExecute(false);
                    active.Remove(task);
                    continue;
                }
                if (OnShouldExecuteTask != null && OnShouldExecuteTask.GetInvocationList().Any(veto => !((ActionBoolReturn<IAiTask>)veto)(task))) continue;
                if (!task.ShouldExecute()) continue;
                task.StartExecute();
                active.Add(task);
            }
        }
    }

    public class EntityBehaviorTaskAI : EntityBehavior
    {
        public AiTaskManager TaskManager { get; } = new AiTaskManager();

        public EntityBehaviorTaskAI(Entity entity) : base(entity) { }

        /// <summary>Creates each task of "aitasks" from its registered code.</summary>
        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            foreach (var taskConfig in attributes["aitasks"].AsArray() ?? new JsonObject[0])
            {
                var type = AiTaskRegistry.TypeOf(taskConfig["code"].AsString());
                if (type == null) { entity.World?.Logger.Warning("AI task {0} is not registered", taskConfig["code"].AsString()); continue; }
                TaskManager.AllTasks.Add((IAiTask)Activator.CreateInstance(type, (EntityAgent)entity, taskConfig, attributes));
            }
        }

        public override void OnGameTick(float deltaTime)
        {
            if (entity.Alive) TaskManager.OnGameTick(deltaTime);
        }

        public override string PropertyName() => "taskai";
    }

    public abstract class AiTaskBase : IAiTask
    {
        public readonly EntityAgent entity;
        protected IWorldAccessor world => entity.World;
        protected float moveSpeed;

        protected AiTaskBase(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig)
        {
            this.entity = entity;
            Id = taskConfig["code"].AsString();
            // Blocks per second.
            moveSpeed = taskConfig["movespeed"].AsFloat(4);
        }

        public string Id { get; }
        public abstract bool ShouldExecute();
        public virtual void StartExecute() { }
        public virtual bool ContinueExecute(float dt) => false;
        public virtual void FinishExecute(bool cancelled) { }

        /// <summary>Steps along the ground toward (or, with a negative sign, away from) a point.</summary>
        protected void Step(Vec3d toward, float dt, int sign = 1)
        {
            // The entity is moved by setting its position straight along the horizontal line to
            // the point, with Y unchanged and no terrain or collision checks, where the game's
            // tasks walk via pathfinding. A positive sign never overshoots the point. For example,
            // with speed 4, dt 0.5 and a distance of 1.2, it moves 1.2 rather than 2; fleeing has
            // no such cap.
            double dx = toward.X - entity.Pos.X, dz = toward.Z - entity.Pos.Z;
            double length = Math.Sqrt(dx * dx + dz * dz);
            if (length < 1e-6) return;
            double step = Math.Min(moveSpeed * dt, sign > 0 ? length : double.MaxValue);
            entity.Pos.SetPos(entity.Pos.X + sign * dx / length * step, entity.Pos.Y, entity.Pos.Z + sign * dz / length * step);
        }
    }

    public abstract class AiTaskBaseTargetable : AiTaskBase
    {
        public Entity targetEntity;
        private readonly string[] entityCodes;

        protected AiTaskBaseTargetable(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : base(entity, taskConfig, aiConfig)
        {
            entityCodes = taskConfig["entityCodes"].AsObject<string[]>();
        }

        /// <summary>A live agent in range, other than this one, of the configured codes
        /// ("player" for players, "*" or none for every agent).</summary>
        public virtual bool IsTargetableEntity(Entity e, float range)
        {
            if (e == null || e == entity || !e.Alive || !(e is EntityAgent)) return false;
            if (e.Pos.DistanceTo(entity.Pos) > range) return false;
            if (entityCodes == null) return true;
            return entityCodes.Any(code => code == "*" || (code == "player" ? e is EntityPlayer : new AssetLocation(code).Equals(e.Code)));
        }

        /// <summary>The nearest targetable entity within range, or null.</summary>
        protected Entity NearestTarget(float range) =>
            world.GetEntitiesAround(entity.Pos.XYZ, range, range, e => IsTargetableEntity(e, range))
                .OrderBy(e => e.Pos.DistanceTo(entity.Pos)).FirstOrDefault();
    }

    public class AiTaskSeekEntity : AiTaskBaseTargetable
    {
        protected float seekingRange;

        public AiTaskSeekEntity(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : base(entity, taskConfig, aiConfig)
        {
            seekingRange = taskConfig["seekingRange"].AsFloat(25);
        }

        public override bool ShouldExecute() => (targetEntity = NearestTarget(seekingRange)) != null;

        /// <summary>Walks up to the target, until it is within reach or no longer targetable.</summary>
        public override bool ContinueExecute(float dt)
        {
            if (!IsTargetableEntity(targetEntity, seekingRange)) return false;
            if (targetEntity.Pos.DistanceTo(entity.Pos) <= 1.5) return false;
            Step(targetEntity.Pos.XYZ, dt);
            return true;
        }
    }

    public class AiTaskFleeEntity : AiTaskBaseTargetable
    {
        protected float fleeingRange;

        public AiTaskFleeEntity(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : base(entity, taskConfig, aiConfig)
        {
            fleeingRange = taskConfig["seekingRange"].AsFloat(15);
        }

        public override bool ShouldExecute() => (targetEntity = NearestTarget(fleeingRange)) != null;

        /// <summary>Runs straight away from the threat until it is out of range.</summary>
        public override bool ContinueExecute(float dt)
        {
            if (targetEntity == null || !targetEntity.Alive || targetEntity.Pos.DistanceTo(entity.Pos) > fleeingRange) return false;
            Step(targetEntity.Pos.XYZ, dt, -1);
            return true;
        }
    }

    public class AiTaskMeleeAttack : AiTaskBaseTargetable
    {
        protected float damage;
        protected float attackRange = 2f;
        private readonly long minCooldownMs;
        private long lastAttackMs = long.MinValue / 2;

        public AiTaskMeleeAttack(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : base(entity, taskConfig, aiConfig)
        {
            damage = taskConfig["damage"].AsFloat(2);
            minCooldownMs = taskConfig["mincooldown"].AsInt(1500);
        }

        public override bool ShouldExecute()
        {
            if (world.ElapsedMilliseconds - lastAttackMs < minCooldownMs) return false;
            return (targetEntity = NearestTarget(attackRange)) != null;
        }

        /// <summary>Hits the target once.</summary>
        public override void StartExecute()
        {
            lastAttackMs = world.ElapsedMilliseconds;
            // The damage lands at once when the task starts, and the task then ends on the next
            // tick. The game's melee task instead turns to the target and deals the hit partway
            // through its attack.
            targetEntity.ReceiveDamage(new DamageSource { Source = EnumDamageSource.Entity, Type = EnumDamageType.BluntAttack, SourceEntity = entity, CauseEntity = entity }, damage);
        }
    }
}
