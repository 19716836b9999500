using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace lanlara.src.Bots
{
    /// <summary>
    /// Body of an ArenaBot entity. Hand slots come from its seraph inventory when it has one.
    /// </summary>
    public class EntityArenaBot : EntityAgent
    {
        /// Hand and offhand slots of this entity's seraph inventory.
        private const int RightHandSlotId = 15;
        private const int LeftHandSlotId = 16;

        private EntityBehaviorSeraphInventory inventoryBehavior;

        /// <summary>
        /// Until Initialize has run, or when the type has no seraph inventory, the hands fall back
        /// to the base agent's slots.
        /// </summary>
        public override ItemSlot RightHandItemSlot =>
            inventoryBehavior != null ? inventoryBehavior.Inventory[RightHandSlotId] : base.RightHandItemSlot;

        public override ItemSlot LeftHandItemSlot =>
            inventoryBehavior != null ? inventoryBehavior.Inventory[LeftHandSlotId] : base.LeftHandItemSlot;

        /// Always active; assignments are ignored.
        public override bool AlwaysActive
        {
            get => true;
            // Writes are dropped, so the manager's assignment of AlwaysActive has no effect; the
            // getter already answers true.
            set { }
        }

        public override void Initialize(EntityProperties properties, ICoreAPI api, long chunkindex3d)
        {
            base.Initialize(properties, api, chunkindex3d);
            inventoryBehavior = GetBehavior<EntityBehaviorSeraphInventory>();
        }

        /// <summary>
        /// On the client, turns on rendering of the items in the hand slots.
        /// </summary>
        public override void OnEntitySpawn()
        {
            base.OnEntitySpawn();
            // Held-item rendering is client-only state; the server has no renderer to set.
            if (World.Side != EnumAppSide.Client) return;
            // Without this flag, the weapon set by GiveWeapon would not be drawn in the bot's
            // hand.
            if (Properties.Client.Renderer is EntityShapeRenderer renderer) {
                renderer.DoRenderHeldItem = true;
            }
        }
    }
}
