using System.Collections.Generic;
using System.Linq;
using lanlara.src.EventManagers.events;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace lanlara.src
{
    public static class InventoryUtil
    {
        /// <summary>
        /// Puts the stack into the player's inventory and drops whatever does not fit at their
        /// feet, so nothing is lost. True when all of it went into the inventory.
        /// </summary>
        public static bool Give(ICoreServerAPI sapi, IServerPlayer player, ItemStack stack, string reason)
        {
            if (stack == null || stack.StackSize <= 0) return true;
            string code = stack.Collectible?.Code?.ToString() ?? "?";
            int total = stack.StackSize;
            player.InventoryManager.TryGiveItemstack(stack, true);
            if (stack.StackSize <= 0) return true;
            sapi.World.Logger.Notification("[lanlara] {0}: {1} of {2}x {3} ({4}) did not fit and were dropped at their feet.",
                player.PlayerName, stack.StackSize, total, code, reason);
            sapi.World.SpawnItemEntity(stack, player.Entity.Pos.XYZ);
            return false;
        }

        private static IEnumerable<ItemSlot> Slots(IServerPlayer player) =>
            player.InventoryManager.Inventories.Values.Where(i => i.ClassName != "creative").SelectMany(i => i).Where(s => s?.Itemstack != null);

        private static bool IsCode(ItemSlot slot, string code) =>
            slot.Itemstack.Collectible?.Code != null && slot.Itemstack.Collectible.Code.Equals(new AssetLocation(code));

        /// <summary>Whether the player carries every item of the set.</summary>
        public static bool Holds(IServerPlayer player, List<RewardItem> items) =>
            items.GroupBy(i => new AssetLocation(i.Code)).All(g => Slots(player).Where(s => IsCode(s, g.Key.ToString())).Sum(s => s.Itemstack.StackSize) >= g.Sum(i => i.Quantity));

        /// <summary>Takes the set out of the player's inventory; false, taking nothing, when they
        /// do not carry all of it.</summary>
        public static bool TryTake(IServerPlayer player, List<RewardItem> items)
        {
            if (!Holds(player, items)) return false;
            foreach (var item in items)
            {
                int left = item.Quantity;
                foreach (var slot in Slots(player).Where(s => IsCode(s, item.Code)).ToList())
                {
                    int take = System.Math.Min(left, slot.Itemstack.StackSize);
                    slot.Itemstack.StackSize -= take;
                    if (slot.Itemstack.StackSize == 0) slot.Itemstack = null;
                    slot.MarkDirty();
                    if ((left -= take) == 0) break;
                }
            }
            return true;
        }

        /// <summary>A stack of the item or block with this code ("domain:path"), or null when there is none.</summary>
        public static ItemStack MakeStack(IWorldAccessor world, string code, int quantity)
        {
            if (string.IsNullOrWhiteSpace(code) || quantity <= 0) return null;
            var location = new AssetLocation(code.Trim());
            if (world.GetItem(location) is Item item) return new ItemStack(item, quantity);
            return world.GetBlock(location) is Block block ? new ItemStack(block, quantity) : null;
        }
    }
}
