// Stand-in for the game: the world, block access and players, as the mod reads them.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public interface IWorldAccessor
    {
        ICoreAPI Api { get; }
        ILogger Logger { get; }
        EnumAppSide Side { get; }
        IBlockAccessor BlockAccessor { get; }
        IClassRegistryAPI ClassRegistry { get; }
        long ElapsedMilliseconds { get; }
        IPlayer[] AllOnlinePlayers { get; }
        IPlayer PlayerByUid(string playerUid);
        EntityProperties GetEntityType(AssetLocation entityCode);
        Item GetItem(AssetLocation itemCode);
        Item GetItem(int itemId);
        Block GetBlock(AssetLocation blockCode);
        Block GetBlock(int blockId);
        void SpawnEntity(Entity entity);
        Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null);
        /// <summary>Entities within the horizontal and vertical range of a point.</summary>
        Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null);
        void HighlightBlocks(IPlayer player, int slotId, List<BlockPos> blocks, List<int> colors,
            EnumHighlightBlocksMode mode = EnumHighlightBlocksMode.Absolute, EnumHighlightShape shape = EnumHighlightShape.Arbitrary);
    }

    public enum EnumHighlightBlocksMode { Absolute, CenteredToSelectedBlock, AttachedToSelectedBlock }
    public enum EnumHighlightShape { Arbitrary, Cube, Cylinder, Ball, Cubes }

    public interface IBlockAccessor
    {
        Block GetBlock(BlockPos pos);
        void SetBlock(int blockId, BlockPos pos);
        BlockEntity GetBlockEntity(BlockPos position);
        T GetBlockEntity<T>(BlockPos position) where T : BlockEntity;
        void RemoveBlockEntity(BlockPos position);
        void TriggerNeighbourBlockUpdate(BlockPos pos);
        /// <summary>Calls back for every block in the inclusive box.</summary>
        void WalkBlocks(BlockPos minPos, BlockPos maxPos, Action<Block, int, int, int> onBlock);
    }

    public interface IPlayer
    {
        string PlayerUID { get; }
        string PlayerName { get; }
        EntityPlayer Entity { get; }
        IPlayerInventoryManager InventoryManager { get; }
        string[] Privileges { get; }
        bool HasPrivilege(string privilegeCode);
    }

    public interface IPlayerInventoryManager
    {
        Dictionary<string, IInventory> Inventories { get; }
        IInventory GetOwnInventory(string inventoryClassName);
        ItemSlot ActiveHotbarSlot { get; }
        /// <summary>Moves as much of the stack as fits into the player's inventories; the stack
        /// keeps what is left. True when anything moved.</summary>
        bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false);
    }

    /// <summary>A player's own spawn point.</summary>
    public class PlayerSpawnPos
    {
        public int x;
        public int? y;
        public int z;
    }

    public enum EnumDamageSource { Player = 1, Entity = 8 }
    public enum EnumDamageType { BluntAttack = 2 }

    public class DamageSource
    {
        public EnumDamageSource Source;
        public EnumDamageType Type;
        public Entity SourceEntity;
        public Entity CauseEntity;
        public Entity GetCauseEntity() => CauseEntity ?? SourceEntity;
    }

    public class BlockSelection
    {
        public BlockPos Position;
    }

    public class AssetLocation : IEquatable<AssetLocation>
    {
        public string Domain;
        public string Path;

        public AssetLocation(string domain, string path)
        {
            Domain = string.IsNullOrEmpty(domain) ? "game" : domain.ToLowerInvariant();
            Path = path;
        }

        /// <summary>"domain:path", or "path" in the game's domain.</summary>
        public AssetLocation(string code)
        {
            int colon = code?.IndexOf(':') ?? -1;
            Domain = colon > 0 ? code.Substring(0, colon).ToLowerInvariant() : "game";
            Path = colon >= 0 ? code.Substring(colon + 1) : code;
        }

        public override string ToString() => Domain + ":" + Path;
        public bool Equals(AssetLocation other) => other != null && Domain == other.Domain && string.Equals(Path, other.Path, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => Equals(obj as AssetLocation);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(ToString());
    }
}

namespace Vintagestory.API.MathTools
{
    public class BlockPos : IEquatable<BlockPos>
    {
        public int X, Y, Z;

        public BlockPos() { }
        public BlockPos(int x, int y, int z) { X = x; Y = y; Z = z; }

        public BlockPos Copy() => new BlockPos(X, Y, Z);
        public BlockPos AddCopy(int dx, int dy, int dz) => new BlockPos(X + dx, Y + dy, Z + dz);
        public BlockPos Up(int dy = 1) { Y += dy; return this; }
        public BlockPos Down(int dy = 1) { Y -= dy; return this; }

        public bool Equals(BlockPos other) => other != null && X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => Equals(obj as BlockPos);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => X + ", " + Y + ", " + Z;
    }

    public class Vec3d
    {
        public double X, Y, Z;

        public Vec3d() { }
        public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z));
        public double DistanceTo(Vec3d other) => Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y) + (Z - other.Z) * (Z - other.Z));
        public override string ToString() => X + ", " + Y + ", " + Z;
    }
}
