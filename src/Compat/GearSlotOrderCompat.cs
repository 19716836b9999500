using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;

namespace lanlara.src.Compat
{
    /// <summary>
    /// Support for gear mods whose items open extra slots: an item with the attribute
    /// "enablesSlots" opens them, and an item with "needsSlotEnabler" can only sit in such a slot.
    /// Slots are marked dirty in an order those mods can follow: openers last on a clear, first on a fill.
    /// </summary>
    public static class GearSlotOrderCompat
    {
        public static bool IsSlotEnabler(ItemStack stack) => stack?.Collectible?.Attributes?["enablesSlots"].Exists == true;

        private static bool NeedsEnabler(ItemStack stack) => stack?.Collectible?.Attributes?["needsSlotEnabler"].Exists == true;

        public static void MarkDirtyAfterClear(List<(ItemSlot Slot, ItemStack Stack)> cleared)
        {
            foreach (var (slot, _) in cleared.OrderBy(c => IsSlotEnabler(c.Stack))) slot.MarkDirty();
        }

        /// <summary>Marks the filled slots, openers first, then takes out every stack that needs
        /// an opener its inventory no longer holds and hands it to onOrphan.</summary>
        public static void MarkDirtyAfterFill(List<ItemSlot> filled, Action<ItemStack> onOrphan)
        {
            foreach (var slot in filled.OrderByDescending(s => IsSlotEnabler(s.Itemstack))) slot.MarkDirty();
            foreach (var slot in filled.Where(s => NeedsEnabler(s.Itemstack)).ToList())
            {
                if (slot.Inventory != null && slot.Inventory.Any(s => IsSlotEnabler(s.Itemstack))) continue;
                var orphan = slot.Itemstack;
                slot.Itemstack = null;
                slot.MarkDirty();
                onOrphan(orphan);
            }
        }
    }
}
