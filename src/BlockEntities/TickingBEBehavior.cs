using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace lanlara.src.BlockEntities
{
    /// <summary>
    /// Base for block-entity behaviours that need a server game-tick listener (parkour checkpoint,
    /// spleef melt). Owns the listener id and unregistration on block removal/unload so a listener
    /// never outlives its behaviour. StartListener returns false while the server API is not yet
    /// bound. OnTick is the derived behaviour's hook, inert once unregistered.
    /// </summary>
    public abstract class TickingBEBehavior : BlockEntityBehavior
    {
        /// <summary>
        /// -1 means no listener is registered; ids returned by the game are non-negative.
        /// </summary>
        private long listenerId = -1;

        protected TickingBEBehavior(BlockEntity be) : base(be)
        {
        }

        /// <summary>True while the game-tick listener is registered.</summary>
        protected bool Ticking => listenerId >= 0;

        /// <summary>The bound server API, or null while not on the server side.</summary>
        protected ICoreServerAPI ServerApi => Api as ICoreServerAPI;

        /// <summary>
        /// Registers the recurring game-tick listener, or returns false when the server is not
        /// bound yet. A second call is a no-op and returns true.
        /// </summary>
        protected bool StartListener(int intervalMs)
        {
            // An already registered listener is kept, so a later call with a different interval
            // does not change the tick rate.
            if (listenerId >= 0) return true;
            var sapi = ServerApi;
            if (sapi == null) return false;
            listenerId = sapi.Event.RegisterGameTickListener(OnTick, intervalMs);
            return true;
        }

        /// <summary>
        /// Unregisters the listener; safe to call when not ticking.
        /// </summary>
        protected void StopListener()
        {
            if (listenerId < 0) return;
            // The id is reset even when the server API is unavailable, so Ticking reads false
            // afterwards.
            ServerApi?.Event.UnregisterGameTickListener(listenerId);
            listenerId = -1;
        }

        public override void OnBlockRemoved()
        {
            // Unregistering before base cleanup keeps the game from calling OnTick on a removed
            // block entity.
            StopListener();
            base.OnBlockRemoved();
        }

        public override void OnBlockUnloaded()
        {
            StopListener();
            base.OnBlockUnloaded();
        }

        /// <summary>
        /// Per-tick hook, invoked only while the listener is registered; dt is seconds since the
        /// previous tick.
        /// </summary>
        protected abstract void OnTick(float dt);
    }
}
