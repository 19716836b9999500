// Stand-in for the game: the in-process host's world - block map, block entities, entities and
// the class registry - shared by the server and every client view of it.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Server;
using Vintagestory.GameContent;

namespace Vintagestory.Host
{
    /// <summary>Classes the game can create by name.</summary>
    public static class Classes
    {
        public static readonly Dictionary<string, Type> Entities = new Dictionary<string, Type>();
        /// <summary>
        /// Only these five behavior codes are known unless more are registered, while the game
        /// registers many more.
        /// </summary>
        public static readonly Dictionary<string, Type> EntityBehaviors = new Dictionary<string, Type>
        {
            ["health"] = typeof(EntityBehaviorHealth),
            ["hunger"] = typeof(EntityBehaviorHunger),
            ["nametag"] = typeof(EntityBehaviorNameTag),
            ["seraphinventory"] = typeof(EntityBehaviorSeraphInventory),
            ["taskai"] = typeof(EntityBehaviorTaskAI),
        };
        public static readonly Dictionary<string, Type> BlockEntities = new Dictionary<string, Type>();
        public static readonly Dictionary<string, Type> BlockBehaviors = new Dictionary<string, Type>();

        public static void Register(Dictionary<string, Type> registry, string name, Type type)
        {
            lock (registry) registry[name] = type;
        }

        private static Type Find(Dictionary<string, Type> registry, string name)
        {
            lock (registry) return name != null && registry.TryGetValue(name, out var type) ? type : null;
        }

        public static EntityBehavior CreateEntityBehavior(string code, Entity entity)
        {
            var type = Find(EntityBehaviors, code);
            return type == null ? null : (EntityBehavior)Activator.CreateInstance(type, entity);
        }

        public static Type EntityClass(string name) => Find(Entities, name);
        public static Type BlockEntityClass(string name) => Find(BlockEntities, name);
        public static Type BlockBehaviorClass(string name) => Find(BlockBehaviors, name);
    }

    /// <summary>Everything in the world; one per host.</summary>
    public class WorldData
    {
        public readonly List<Block> Blocks = new List<Block>();
        public readonly List<Item> Items = new List<Item>();
        public readonly Dictionary<AssetLocation, EntityProperties> EntityTypes = new Dictionary<AssetLocation, EntityProperties>();
        public readonly Dictionary<BlockPos, int> BlockIds = new Dictionary<BlockPos, int>();
        public readonly Dictionary<BlockPos, BlockEntity> BlockEntities = new Dictionary<BlockPos, BlockEntity>();
        public readonly Dictionary<long, Entity> Entities = new Dictionary<long, Entity>();
        public long ElapsedMilliseconds;
        public long NextEntityId = 1;
        public EntityPos DefaultSpawn = new EntityPos(0.5, 1, 0.5);
    }

    /// <summary>One side's view of the world: the server's, or a client's.</summary>
    public class WorldAccessor : IServerWorldAccessor, IClientWorldAccessor, IClassRegistryAPI
    {
        internal readonly GameHost host;
        private readonly WorldData data;
        private readonly BlockAccessor blockAccessor;

        public WorldAccessor(GameHost host, ICoreAPI api, ServerPlayer clientPlayer = null)
        {
            this.host = host;
            data = host.Data;
            Api = api;
            Player = clientPlayer;
            blockAccessor = new BlockAccessor(this, data);
        }

        public ICoreAPI Api { get; }
        public ILogger Logger => Api.Logger;
        public EnumAppSide Side => Api.Side;
        public IBlockAccessor BlockAccessor => blockAccessor;
        public IClassRegistryAPI ClassRegistry => this;
        public long ElapsedMilliseconds => data.ElapsedMilliseconds;
        public IClientPlayer Player { get; }
        public IPlayer[] AllOnlinePlayers => host.OnlinePlayers.Cast<IPlayer>().ToArray();
        public IPlayer[] AllPlayers => host.KnownPlayers.Cast<IPlayer>().ToArray();
        public IPlayer PlayerByUid(string playerUid) => host.KnownPlayers.FirstOrDefault(p => p.PlayerUID == playerUid);

        public EntityProperties GetEntityType(AssetLocation entityCode) => data.EntityTypes.TryGetValue(entityCode, out var type) ? type : null;
        public Item GetItem(AssetLocation itemCode) => data.Items.FirstOrDefault(i => i.Code.Equals(itemCode));
        public Item GetItem(int itemId) => data.Items.FirstOrDefault(i => i.Id == itemId);
        public Block GetBlock(AssetLocation blockCode) => data.Blocks.FirstOrDefault(b => b.Code.Equals(blockCode));
        public Block GetBlock(int blockId) => blockId >= 0 && blockId < data.Blocks.Count ? data.Blocks[blockId] : null;

        public Entity CreateEntity(EntityProperties entityType)
        {
            var type = Classes.EntityClass(entityType.Class) ?? throw new InvalidOperationException("No entity class " + entityType.Class);
            var entity = (Entity)Activator.CreateInstance(type);
            entity.Properties = entityType;
            return entity;
        }

        /// <summary>Initialises the entity with its type and adds it to the world at its server position.</summary>
        public void SpawnEntity(Entity entity)
        {
            entity.Pos.SetFrom(entity.ServerPos);
            entity.EntityId = data.NextEntityId++;
            entity.Initialize(entity.Properties, host.Server, 0);
            data.Entities[entity.EntityId] = entity;
            entity.OnEntitySpawn();
            host.Server.Events.RaiseEntitySpawn(entity);
        }

        public Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null)
        {
            // This stub does not initialise the item entity, raises no spawn event and ignores the
            // velocity, unlike the game, which spawns the item entity like any other and applies
            // the velocity.
            var entity = new EntityItem { Itemstack = itemstack, World = this, Api = Api, EntityId = data.NextEntityId++ };
            entity.Pos.SetPos(position.X, position.Y, position.Z);
            data.Entities[entity.EntityId] = entity;
            return entity;
        }

        public Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null) =>
            data.Entities.Values.Where(e =>
                Math.Sqrt((e.Pos.X - position.X) * (e.Pos.X - position.X) + (e.Pos.Z - position.Z) * (e.Pos.Z - position.Z)) <= horRange
                && Math.Abs(e.Pos.Y - position.Y) <= vertRange
                && (matches == null || matches(e))).ToArray();

        public void DespawnEntity(Entity entity, EntityDespawnData reason)
        {
            if (!data.Entities.Remove(entity.EntityId)) return;
            entity.State = EnumEntityState.Despawned;
            host.Server.Events.RaiseEntityDespawn(entity, reason);
        }

        public void HighlightBlocks(IPlayer player, int slotId, List<BlockPos> blocks, List<int> colors,
            EnumHighlightBlocksMode mode = EnumHighlightBlocksMode.Absolute, EnumHighlightShape shape = EnumHighlightShape.Arbitrary)
        {
            // Drawn by the game's renderer, which the stand-in does not rebuild.
        }

        /// <summary>A death: players stay dead until they respawn, other entities despawn.</summary>
        internal void OnEntityDied(Entity entity, DamageSource source)
        {
            host.Server.Events.RaiseEntityDeath(entity, source);
            // Other entities are despawned at once here, while in the game a dead creature stays
            // in the world as a corpse for a time.
            if (!(entity is EntityPlayer)) DespawnEntity(entity, new EntityDespawnData { Reason = EnumDespawnReason.Death, DamageSourceForDeath = source });
        }
    }

    public class BlockAccessor : IBlockAccessor
    {
        private readonly WorldAccessor world;
        private readonly WorldData data;

        public BlockAccessor(WorldAccessor world, WorldData data)
        {
            this.world = world;
            this.data = data;
        }

        public Block GetBlock(BlockPos pos) => data.Blocks[data.BlockIds.TryGetValue(pos, out int id) ? id : 0];

        /// <summary>Replaces the block; its block entity goes with it and the new block's is created.</summary>
        public void SetBlock(int blockId, BlockPos pos)
        {
            pos = pos.Copy();
            RemoveBlockEntity(pos);
            if (blockId == 0) data.BlockIds.Remove(pos);
            else data.BlockIds[pos] = blockId;
            var block = data.Blocks[blockId];
            var beType = Classes.BlockEntityClass(block.EntityClass);
            if (beType == null) return;
            var be = (BlockEntity)Activator.CreateInstance(beType);
            be.Pos = pos;
            be.CreateBehaviors(block, world);
            data.BlockEntities[pos] = be;
            be.Initialize(world.host.Server);
        }

        public BlockEntity GetBlockEntity(BlockPos position) => data.BlockEntities.TryGetValue(position, out var be) ? be : null;
        public T GetBlockEntity<T>(BlockPos position) where T : BlockEntity => GetBlockEntity(position) as T;

        public void RemoveBlockEntity(BlockPos position)
        {
            if (!data.BlockEntities.Remove(position, out var be)) return;
            be.OnBlockRemoved();
        }

        /// <summary>Blocks have no physics here; a neighbour update changes nothing.</summary>
        public void TriggerNeighbourBlockUpdate(BlockPos pos) { }

        public void WalkBlocks(BlockPos minPos, BlockPos maxPos, Action<Block, int, int, int> onBlock)
        {
            for (int x = Math.Min(minPos.X, maxPos.X); x <= Math.Max(minPos.X, maxPos.X); x++)
                for (int y = Math.Min(minPos.Y, maxPos.Y); y <= Math.Max(minPos.Y, maxPos.Y); y++)
                    for (int z = Math.Min(minPos.Z, maxPos.Z); z <= Math.Max(minPos.Z, maxPos.Z); z++)
                        onBlock(GetBlock(new BlockPos(x, y, z)), x, y, z);
        }

        /// <summary>Saves every block entity to bytes and loads it back, as a chunk unload and
        /// reload would.</summary>
        public void ReloadBlockEntities()
        {
            foreach (var pos in data.BlockEntities.Keys.ToList())
            {
                var old = data.BlockEntities[pos];
                var tree = new TreeAttribute();
                old.ToTreeAttributes(tree);
                byte[] bytes = tree.ToBytes();
                old.OnBlockUnloaded();

                var loaded = (BlockEntity)Activator.CreateInstance(old.GetType());
                loaded.Pos = pos;
                loaded.CreateBehaviors(old.Block, world);
                var read = new TreeAttribute();
                read.FromBytes(bytes);
                loaded.FromTreeAttributes(read, world);
                data.BlockEntities[pos] = loaded;
                loaded.Initialize(world.host.Server);
            }
        }
    }
}
