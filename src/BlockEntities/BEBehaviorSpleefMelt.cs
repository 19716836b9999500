using lanlara.src.EventManagers.eventBehavior;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace lanlara.src.BlockEntities
{
    public class BEBehaviorSpleefMelt : TickingBEBehavior
    {
        private const int TickIntervalMs = 100;

        private float meltDelay;
        private float elapsed;
        private bool _pendingResume;

        public BEBehaviorSpleefMelt(BlockEntity be) : base(be)
        {
        }

        public override void Initialize(ICoreAPI api, Vintagestory.API.Datastructures.JsonObject properties)
        {
            base.Initialize(api, properties);
            // Resumes a melt remembered by FromTreeAttributes once the server side is bound.
            if (_pendingResume && StartListener(TickIntervalMs)) _pendingResume = false;
        }

        public override void ToTreeAttributes(Vintagestory.API.Datastructures.ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetFloat("meltDelay", meltDelay);
            tree.SetFloat("elapsed", elapsed);
            // Saves whether a listener is running, so a save taken mid-countdown resumes instead
            // of leaving a block that never melts.
            tree.SetBool("melting", Ticking);
        }

        public override void FromTreeAttributes(Vintagestory.API.Datastructures.ITreeAttribute tree, IWorldAccessor worldForResolve)
        {
            base.FromTreeAttributes(tree, worldForResolve);
            meltDelay = tree.GetFloat("meltDelay", 0f);
            elapsed = tree.GetFloat("elapsed", 0f);
            // Remember melting; Initialize resumes when the side is ready.
            _pendingResume = tree.GetBool("melting", false);
        }

        public void StartMelt(ICoreServerAPI sapi, float delay)
        {
            // A block that is already melting ignores a new start; only ReduceDelay can shorten
            // its countdown.
            if (Ticking) return;
            meltDelay = delay;
            elapsed = 0f;
            StartListener(TickIntervalMs);
            sapi.World.Logger.Notification("[SpleefMelt] StartMelt at {0}, delay={1}", Blockentity.Pos, delay);
        }

        /// <summary>
        /// Whether this block is already in its melt countdown.
        /// </summary>
        public bool IsMelting => Ticking;

        /// <summary>
        /// Pulls a countdown forward: the remaining delay can only shrink, never grow, so
        /// overlapping requests collapse to whichever lands first.
        /// </summary>
        public void ReduceDelay(float newRemainingDelay)
        {
            float current = meltDelay - elapsed;
            // Example: a delay of 5 with 1 elapsed leaves 4; a request for 2 sets elapsed to 3,
            // while a request for 6 is ignored.
            if (newRemainingDelay < current) {
                elapsed = meltDelay - newRemainingDelay;
            }
        }

        protected override void OnTick(float dt)
        {
            // dt is in seconds, so meltDelay and elapsed are seconds too, even though the tick
            // interval is given in ms.
            elapsed += dt;
            if (elapsed < meltDelay) return;

            var sapi = ServerApi;
            if (sapi == null) {
                Api?.Logger?.Warning("[SpleefMelt] OnTick fired at {0} but Api is null or not server",
                    Blockentity.Pos);
                return;
            }

            sapi.World.Logger.Notification("[SpleefMelt] Melting block at {0}", Blockentity.Pos);

            // Stop first (Api still resolves), then set to air and remove the BE.
            StopListener();

            BlockPos pos = Blockentity.Pos;
            // Block id 0 is air here.
            sapi.World.BlockAccessor.SetBlock(0, pos);
            sapi.World.BlockAccessor.RemoveBlockEntity(pos);
            // Neighbours are updated so that blocks resting on this one react to the gap.
            sapi.World.BlockAccessor.TriggerNeighbourBlockUpdate(pos);
        }
    }
}
