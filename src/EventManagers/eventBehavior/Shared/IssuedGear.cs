using Vintagestory.API.Common;

namespace lanlara.src.EventManagers.eventBehavior.Shared
{
    /// <summary>The mark on gear an event hands out, telling what becomes of it when its holder dies.</summary>
    public static class IssuedGear
    {
        public const string Attribute = "lanlaraIssuedGear";

        public static void Mark(ItemStack stack, IssuedGearDrop policy) => stack.Attributes.SetInt(Attribute, (int)policy);

        /// <summary>A player's own unmarked items drop, and issued gear marked Allow; the rest stays.</summary>
        public static bool DropsOnDeath(ItemStack stack) =>
            !stack.Attributes.HasAttribute(Attribute) || (IssuedGearDrop)stack.Attributes.GetInt(Attribute) == IssuedGearDrop.Allow;
    }
}
