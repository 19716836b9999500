using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ImGuiNET;
using lanlara.src.EventManagers.events;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace lanlara.src.Gui
{
    /// <summary>ImGui buttons drawn in a palette of their own.</summary>
    public static class GuiButtons
    {
        /// <summary>A button's fill, hovered and pressed colours.</summary>
        public readonly struct Palette
        {
            public readonly Vector4 Normal, Hovered, Active;
            public Palette(Vector4 normal, Vector4 hovered, Vector4 active) { Normal = normal; Hovered = hovered; Active = active; }
        }

        /// <summary>ImGui.Button in the palette; true on the click.</summary>
        public static bool Button(string label, Palette pal, Vector2 size = default)
        {
            Push(pal);
            bool clicked = ImGui.Button(label, size);
            ImGui.PopStyleColor(3);
            return clicked;
        }

        /// <summary>ImGui.SmallButton in the palette; true on the click.</summary>
        public static bool SmallButton(string label, Palette pal)
        {
            Push(pal);
            bool clicked = ImGui.SmallButton(label);
            ImGui.PopStyleColor(3);
            return clicked;
        }

        private static void Push(Palette pal)
        {
            ImGui.PushStyleColor(ImGuiCol.Button, pal.Normal);
            ImGui.PushStyleColor(ImGuiCol.ButtonHovered, pal.Hovered);
            ImGui.PushStyleColor(ImGuiCol.ButtonActive, pal.Active);
        }
    }

    /// <summary>Items as the client sees them: what the player holds, wears and names.</summary>
    public static class GuiItemUtil
    {
        /// <summary>The held stack's code and size; false with an empty hand.</summary>
        public static bool TryReadHeldItem(ICoreClientAPI capi, out string code, out int qty)
        {
            ItemStack stack = capi.World.Player?.InventoryManager?.ActiveHotbarSlot?.Itemstack;
            code = stack?.Collectible?.Code?.ToString();
            qty = stack?.StackSize ?? 0;
            return code != null;
        }

        /// <summary>A stack of the item or block with that code; null for an unknown code.</summary>
        public static ItemStack Resolve(ICoreClientAPI capi, string code, int qty)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;
            var loc = new AssetLocation(code.Trim());
            Item item = capi.World.GetItem(loc);
            if (item != null) return new ItemStack(item, qty);
            Block block = capi.World.GetBlock(loc);
            return block != null ? new ItemStack(block, qty) : null;
        }

        /// <summary>1st, 2nd, 3rd, 4th ... 11th, 12th, 13th ... 21st.</summary>
        public static string Ordinal(int n)
        {
            int tens = n % 100;
            string suffix = tens >= 11 && tens <= 13 ? "th" : (n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
            return n + suffix;
        }

        /// <summary>Code and stack size of every filled slot of the player's own inventory of that class.</summary>
        public static IEnumerable<(string code, int qty)> ReadInventory(ICoreClientAPI capi, string inventoryClassName)
        {
            IInventory inv = capi.World.Player?.InventoryManager?.GetOwnInventory(inventoryClassName);
            if (inv == null) yield break;
            foreach (ItemSlot slot in inv)
            {
                if (slot?.Itemstack?.Collectible != null) yield return (slot.Itemstack.Collectible.Code.ToString(), slot.Itemstack.StackSize);
            }
        }

        /// <summary>"CODE:N,CODE:N" as "3x name, 1x name", with the client's names.</summary>
        public static string DescribePacked(ICoreClientAPI capi, string packed) =>
            string.Join(", ", ItemSetUtil.Parse(packed).Select(i => i.Quantity + "x " + (Resolve(capi, i.Code, i.Quantity)?.GetName() ?? i.Code)));
    }

    /// <summary>Where each item's icon sits in the game's texture atlases, by item code.</summary>
    public class ItemIconAtlas
    {
        private readonly ICoreClientAPI capi;
        private readonly Dictionary<string, TextureAtlasPosition> positions = new Dictionary<string, TextureAtlasPosition>();

        public ItemIconAtlas(ICoreClientAPI capi) { this.capi = capi; }

        /// <summary>The icon's atlas position; null for a blank or unknown code.</summary>
        public TextureAtlasPosition Find(string itemCode)
        {
            if (string.IsNullOrWhiteSpace(itemCode)) return null;
            if (positions.TryGetValue(itemCode, out var pos)) return pos;
            ItemStack stack = GuiItemUtil.Resolve(capi, itemCode, 1);
            pos = stack?.Item != null ? capi.ItemTextureAtlas.GetPosition(stack.Item)
                : stack?.Block != null ? capi.BlockTextureAtlas.GetPosition(stack.Block, null) : null;
            return positions[itemCode] = pos;
        }
    }
}
