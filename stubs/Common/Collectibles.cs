// Stand-in for the game: items, blocks, stacks, slots and inventories.
using System.Collections;
using System.Collections.Generic;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumItemClass { Block = 0, Item = 1 }
    /// <summary>Where a worn item goes: its slot in the character inventory.</summary>
    public enum EnumCharacterDressType { Unknown = -1, Foot = 0, UpperBody = 3, LowerBody = 4, Head = 7, ArmorBody = 13 }

    public abstract class CollectibleObject
    {
        public int Id;
        public AssetLocation Code;
        public float AttackPower = 0.5f;
        public int MaxStackSize = 64;
        public JsonObject Attributes;

        /// <summary>The collectible itself when it implements the interface, else null.</summary>
        public T GetCollectibleInterface<T>() where T : class => this as T;
    }

    public class Item : CollectibleObject
    {
    }

    public class Block : CollectibleObject
    {
        public int BlockId => Id;
        /// <summary>Block entity class the block carries, or null.</summary>
        public string EntityClass;
        public BlockBehavior[] BlockBehaviors = new BlockBehavior[0];

        /// <summary>Runs the behaviours; the block becomes air unless one of them prevents it.</summary>
        public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
        {
            var handling = EnumHandling.PassThrough;
            foreach (var behavior in BlockBehaviors)
            {
                behavior.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier, ref handling);
                // A PreventDefault here also stops the later behaviours from running; in the game
                // they still run, and only PreventSubsequent cuts the loop short.
                if (handling == EnumHandling.PreventDefault || handling == EnumHandling.PreventSubsequent) return;
            }
            // The block just becomes air and nothing drops, unlike the game, which spawns the
            // block's drops before removing it.
            world.BlockAccessor.SetBlock(0, pos);
        }

        public virtual void OnBlockExploded(IWorldAccessor world, BlockPos pos, BlockPos explosionCenter, EnumBlastType blastType)
        {
            var handling = EnumHandling.PassThrough;
            foreach (var behavior in BlockBehaviors)
            {
                behavior.OnBlockExploded(world, pos, explosionCenter, blastType, ref handling);
                if (handling == EnumHandling.PreventDefault || handling == EnumHandling.PreventSubsequent) return;
            }
            world.BlockAccessor.SetBlock(0, pos);
        }

        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            var handling = EnumHandling.PassThrough;
            bool result = false;
            foreach (var behavior in BlockBehaviors)
            {
                result |= behavior.OnBlockInteractStart(world, byPlayer, blockSel, ref handling);
                if (handling == EnumHandling.PreventSubsequent) break;
            }
            return result;
        }
    }

    public class ItemStack
    {
        public EnumItemClass Class;
        public int Id;
        public int StackSize;
        public CollectibleObject Collectible;
        public ITreeAttribute Attributes = new TreeAttribute();

        public ItemStack() { }
        public ItemStack(Item item, int stacksize = 1) { Class = EnumItemClass.Item; Id = item.Id; Collectible = item; StackSize = stacksize; }
        public ItemStack(Block block, int stacksize = 1) { Class = EnumItemClass.Block; Id = block.Id; Collectible = block; StackSize = stacksize; }

        public Item Item => Collectible as Item;
        public Block Block => Collectible as Block;

        public ItemStack Clone() => new ItemStack
        {
            Class = Class, Id = Id, StackSize = StackSize, Collectible = Collectible,
            Attributes = ((TreeAttribute)Attributes).Clone()
        };

        /// <summary>Finds the collectible by class and id; false when it no longer exists.</summary>
        public bool ResolveBlockOrItem(IWorldAccessor resolver)
        {
            Collectible = Class == EnumItemClass.Block ? resolver.GetBlock(Id) : resolver.GetItem(Id);
            return Collectible != null;
        }

        /// <summary>
        /// Gives the collectible's code rather than the translated display name that the game
        /// returns.
        /// </summary>
        public string GetName() => Collectible?.Code?.ToString() ?? "?";
    }

    public class ItemSlot
    {
        public InventoryBase Inventory;
        public virtual ItemStack Itemstack { get; set; }
        public bool Empty => Itemstack == null;
        public int StackSize => Itemstack?.StackSize ?? 0;

        public ItemSlot(InventoryBase inventory = null) { Inventory = inventory; }
        /// <summary>The game syncs the slot to clients here; the stand-in's clients share the server's objects.</summary>
        public virtual void MarkDirty() { }
    }

    /// <summary>A slot a held bag provides.</summary>
    public class ItemSlotBagContent : ItemSlot
    {
        public ItemSlotBagContent(InventoryBase inventory) : base(inventory) { }
    }

    /// <summary>Implemented by collectibles that are bags.</summary>
    public interface IHeldBag { }

    public interface IInventory : IReadOnlyCollection<ItemSlot>
    {
        string ClassName { get; }
        string InventoryID { get; }
        ItemSlot this[int slotId] { get; set; }
        bool RemoveOnClose { get; }
    }

    public abstract class InventoryBase : IInventory
    {
        protected ItemSlot[] slots;
        public string ClassName { get; }
        public string InventoryID { get; }
        public virtual bool RemoveOnClose => false;
        public int Count => slots.Length;

        protected InventoryBase(string className, string instanceId, int quantitySlots)
        {
            ClassName = className;
            InventoryID = className + "-" + instanceId;
            slots = new ItemSlot[quantitySlots];
            for (int i = 0; i < slots.Length; i++) slots[i] = new ItemSlot(this);
        }

        public ItemSlot this[int slotId] { get => slotId >= 0 && slotId < slots.Length ? slots[slotId] : null; set => slots[slotId] = value; }
        public IEnumerator<ItemSlot> GetEnumerator() => ((IEnumerable<ItemSlot>)slots).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>An inventory owned by one player.</summary>
    public abstract class InventoryBasePlayer : InventoryBase
    {
        protected InventoryBasePlayer(string className, string playerUid, int quantitySlots) : base(className, playerUid, quantitySlots) { }
    }

    /// <summary>A plain inventory with a fixed number of slots.</summary>
    public class InventoryGeneric : InventoryBase
    {
        public InventoryGeneric(int quantitySlots, string className, string instanceId) : base(className, instanceId, quantitySlots) { }
    }
}
