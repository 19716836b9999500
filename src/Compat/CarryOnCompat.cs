using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace lanlara.src.Compat
{
    /// <summary>
    /// Support for the Carry On mod, which keeps the block a player carries under one key of the
    /// player entity's watched attributes. Without that mod nothing is under the key, and every
    /// call finds nothing to do.
    /// </summary>
    public static class CarryOnCompat
    {
        private const string CarriedKey = "carryon:Carried";

        /// <summary>A copy of what the player carries, or null when nothing is carried.</summary>
        public static ITreeAttribute Snapshot(EntityPlayer entity) => (entity?.WatchedAttributes[CarriedKey] as TreeAttribute)?.Clone();

        public static void Clear(IServerPlayer player) => player.Entity?.WatchedAttributes.RemoveAttribute(CarriedKey);

        public static void Restore(IServerPlayer player, ITreeAttribute state)
        {
            if (state != null && player.Entity != null) player.Entity.WatchedAttributes[CarriedKey] = state;
        }
    }
}
