// Stand-in for the game: entities, their positions, behaviours and stats.
using System;
using System.Collections;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities
{
    public enum EnumEntityState { Active = 0, Inactive = 1, Despawned = 2 }

    public enum EnumDespawnReason { Death, Combusted, OutOfRange, PickedUp, Unload, Disconnect, Expire, Removed }

    public class EntityDespawnData
    {
        public EnumDespawnReason Reason;
        public DamageSource DamageSourceForDeath;
    }

    public class EntityPos
    {
        public double X, Y, Z;
        public float Yaw, Pitch;

        public EntityPos() { }
        public EntityPos(double x, double y, double z) { X = x; Y = y; Z = z; }

        public void SetPos(double x, double y, double z) { X = x; Y = y; Z = z; }
        public void SetFrom(EntityPos pos) { X = pos.X; Y = pos.Y; Z = pos.Z; Yaw = pos.Yaw; Pitch = pos.Pitch; }
        public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z));
        public Vec3d XYZ => new Vec3d(X, Y, Z);
        public EntityPos Copy() => new EntityPos(X, Y, Z) { Yaw = Yaw, Pitch = Pitch };
        public double DistanceTo(EntityPos other) => XYZ.DistanceTo(other.XYZ);
    }

    public class EntityClientProperties
    {
        public EntityRenderer Renderer;
    }

    public class EntityProperties
    {
        public AssetLocation Code;
        /// <summary>Registered entity class name.</summary>
        public string Class;
        public JsonObject Attributes;
        /// <summary>Behaviour configs, each with a "code".</summary>
        public JsonObject[] Behaviors = new JsonObject[0];
        public EntityClientProperties Client = new EntityClientProperties();
    }

    public abstract class EntityBehavior
    {
        public Entity entity;

        protected EntityBehavior(Entity entity) { this.entity = entity; }

        public virtual void Initialize(EntityProperties properties, JsonObject attributes) { }
        public virtual void OnGameTick(float deltaTime) { }
        public virtual void OnEntityReceiveDamage(DamageSource damageSource, ref float damage) { }
        public abstract string PropertyName();
    }

    /// <summary>Stat modifiers by category, then by code.</summary>
    public class EntityStats : IEnumerable<KeyValuePair<string, Dictionary<string, float>>>
    {
        private readonly Dictionary<string, Dictionary<string, float>> categories = new Dictionary<string, Dictionary<string, float>>();

        public void Set(string category, string code, float value, bool persistent = false)
        {
            if (!categories.TryGetValue(category, out var values)) categories[category] = values = new Dictionary<string, float>();
            values[code] = value;
        }

        public void Remove(string category, string code)
        {
            if (categories.TryGetValue(category, out var values)) values.Remove(code);
        }

        /// <summary>1 plus every modifier of the category.</summary>
        public float GetBlended(string category)
        {
            float blended = 1f;
            if (categories.TryGetValue(category, out var values)) foreach (var v in values.Values) blended += v;
            return blended;
        }

        public IEnumerator<KeyValuePair<string, Dictionary<string, float>>> GetEnumerator() => categories.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Entity
    {
        public IWorldAccessor World;
        public ICoreAPI Api;
        public EntityPos Pos = new EntityPos();
        /// <summary>The server's own position; a spawn places the entity there.</summary>
        public EntityPos ServerPos = new EntityPos();
        public long EntityId;
        public EnumEntityState State = EnumEntityState.Active;
        public SyncedTreeAttribute WatchedAttributes = new SyncedTreeAttribute();
        public EntityProperties Properties;
        public EntityStats Stats = new EntityStats();
        protected readonly List<EntityBehavior> behaviors = new List<EntityBehavior>();
        private bool alive = true;

        public virtual bool Alive { get => alive; set => alive = value; }
        public virtual bool AlwaysActive { get; set; }
        public AssetLocation Code => Properties?.Code;
        public IReadOnlyList<EntityBehavior> Behaviors => behaviors;

        /// <summary>Binds the entity to the world and creates its behaviours from its type.</summary>
        public virtual void Initialize(EntityProperties properties, ICoreAPI api, long InChunkIndex3d)
        {
            Properties = properties;
            Api = api;
            World = api.World;
            foreach (var config in properties.Behaviors)
            {
                var behavior = Host.Classes.CreateEntityBehavior(config["code"].AsString(), this);
                if (behavior == null) continue;
                behaviors.Add(behavior);
                behavior.Initialize(properties, config);
            }
        }

        public virtual void OnEntitySpawn() { }

        public virtual void OnGameTick(float dt)
        {
            foreach (var behavior in behaviors.ToArray()) behavior.OnGameTick(dt);
        }

        public T GetBehavior<T>() where T : EntityBehavior
        {
            foreach (var behavior in behaviors) if (behavior is T match) return match;
            return null;
        }

        public virtual string GetName() => GetBehavior<GameContent.EntityBehaviorNameTag>()?.DisplayName ?? Code?.ToString();

        public virtual void TeleportToDouble(double x, double y, double z, Action onTeleported = null)
        {
            // Only Pos moves, and ServerPos keeps its old value, whereas the game moves the server
            // position too.
            Pos.SetPos(x, y, z);
            onTeleported?.Invoke();
        }

        public void TeleportTo(BlockPos pos) => TeleportToDouble(pos.X + 0.5, pos.Y, pos.Z + 0.5);

        /// <summary>Behaviours may change the damage; the health behaviour applies it.</summary>
        public virtual bool ReceiveDamage(DamageSource damageSource, float damage)
        {
            if (!Alive || damage <= 0) return false;
            foreach (var behavior in behaviors.ToArray()) behavior.OnEntityReceiveDamage(damageSource, ref damage);
            return damage > 0;
        }

        public virtual void Die(EnumDespawnReason reason = EnumDespawnReason.Death, DamageSource damageSourceForDeath = null)
        {
            if (!Alive) return;
            Alive = false;
            (World as Host.WorldAccessor)?.OnEntityDied(this, damageSourceForDeath);
        }

        /// <summary>Brings a dead entity back with full health.</summary>
        public virtual void Revive()
        {
            Alive = true;
            var health = GetBehavior<GameContent.EntityBehaviorHealth>();
            if (health != null) health.Health = health.MaxHealth;
        }
    }

    /// <summary>A dropped item lying in the world.</summary>
    public class EntityItem : Entity
    {
        public ItemStack Itemstack;
    }
}

namespace Vintagestory.API.Common
{
    using Vintagestory.API.Common.Entities;

    public class EntityAgent : Entity
    {
        private readonly ItemSlot rightHand = new ItemSlot();
        private readonly ItemSlot leftHand = new ItemSlot();

        public virtual ItemSlot RightHandItemSlot => rightHand;
        public virtual ItemSlot LeftHandItemSlot => leftHand;
        public bool AllowDespawn = true;
    }

    public class EntityPlayer : EntityAgent
    {
        public string PlayerUID;
        public IPlayer Player;

        public override ItemSlot RightHandItemSlot => Player?.InventoryManager?.ActiveHotbarSlot ?? base.RightHandItemSlot;
        public override string GetName() => Player?.PlayerName ?? base.GetName();
    }
}
