// Stand-in for the game: block entities and block behaviours.
using System.Collections.Generic;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public abstract class BlockEntity
    {
        public ICoreAPI Api;
        public BlockPos Pos;
        public Block Block;
        public List<BlockEntityBehavior> Behaviors = new List<BlockEntityBehavior>();

        /// <summary>Called once when the block entity is created for a block.</summary>
        public virtual void CreateBehaviors(Block block, IWorldAccessor worldForResolve)
        {
            // Only records the block; the game also creates the block entity behaviours the block
            // lists, so here Behaviors stays empty unless other code adds to it.
            Block = block;
        }

        public virtual void Initialize(ICoreAPI api)
        {
            Api = api;
            // Each behaviour gets null properties here, which clears its properties field; the
            // game passes the behaviour's own JSON properties.
            foreach (var behavior in Behaviors) behavior.Initialize(api, null);
        }

        public T GetBehavior<T>() where T : class
        {
            foreach (var behavior in Behaviors) if (behavior is T match) return match;
            return null;
        }

        public virtual void ToTreeAttributes(ITreeAttribute tree)
        {
            tree.SetInt("posx", Pos.X);
            tree.SetInt("posy", Pos.Y);
            tree.SetInt("posz", Pos.Z);
            foreach (var behavior in Behaviors) behavior.ToTreeAttributes(tree);
        }

        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            Pos = new BlockPos(tree.GetInt("posx"), tree.GetInt("posy"), tree.GetInt("posz"));
            foreach (var behavior in Behaviors) behavior.FromTreeAttributes(tree, worldAccessForResolve);
        }

        public virtual void OnBlockRemoved()
        {
            foreach (var behavior in Behaviors) behavior.OnBlockRemoved();
        }

        public virtual void OnBlockUnloaded()
        {
            foreach (var behavior in Behaviors) behavior.OnBlockUnloaded();
        }

        /// <summary>The game syncs the block entity to clients here; the stand-in's clients share the server's objects.</summary>
        public virtual void MarkDirty() { }
    }

    public abstract class BlockEntityBehavior
    {
        public ICoreAPI Api;
        public BlockEntity Blockentity;
        public JsonObject properties;
        public BlockPos Pos => Blockentity.Pos;

        protected BlockEntityBehavior(BlockEntity blockentity) { Blockentity = blockentity; }

        public virtual void Initialize(ICoreAPI api, JsonObject properties)
        {
            Api = api;
            this.properties = properties;
        }

        public virtual void ToTreeAttributes(ITreeAttribute tree) { }
        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) { }
        public virtual void OnBlockRemoved() { }
        public virtual void OnBlockUnloaded() { }
    }

    public abstract class BlockBehavior
    {
        public Block block;

        protected BlockBehavior(Block block) { this.block = block; }

        public virtual void Initialize(JsonObject properties) { }

        public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier, ref EnumHandling handling) { }

        public virtual void OnBlockExploded(IWorldAccessor world, BlockPos pos, BlockPos explosionCenter, EnumBlastType blastType, ref EnumHandling handling) { }

        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling) => false;
    }
}
