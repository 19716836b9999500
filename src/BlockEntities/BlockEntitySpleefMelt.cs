/*
 * Gives a spleef block its melt countdown: CreateBehaviors attaches one BEBehaviorSpleefMelt, and
 * StartMelt, ReduceDelay and IsMelting pass through to it.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using lanlara.src.EventManagers.eventBehavior;

namespace lanlara.src.BlockEntities
{
    public class BlockEntitySpleefMelt : BlockEntity
    {
        private BEBehaviorSpleefMelt meltBehavior;

        public override void CreateBehaviors(Block block, IWorldAccessor worldForResolve)
        {
            base.CreateBehaviors(block, worldForResolve);
            meltBehavior = new BEBehaviorSpleefMelt(this);
            Behaviors.Add(meltBehavior);
        }

        public void StartMelt(ICoreServerAPI sapi, float delay)
        {
            meltBehavior?.StartMelt(sapi, delay);
        }

        public void ReduceDelay(float newRemainingDelay)
        {
            meltBehavior?.ReduceDelay(newRemainingDelay);
        }

        /// <summary>
        /// False before CreateBehaviors has run, because no behaviour exists yet; the forwards
        /// above do nothing in that state.
        /// </summary>
        public bool IsMelting => meltBehavior != null && meltBehavior.IsMelting;
    }
}
