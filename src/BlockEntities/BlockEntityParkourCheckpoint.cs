using System;
using lanlara.src.EventManagers.eventBehavior;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace lanlara.src.BlockEntities
{
    /// <summary>
    /// A parkour checkpoint or finish line. Carries the ordering index and
    /// the finish flag, plus a tick listener that checks whether a player
    /// has stepped on it and forwards to the running ParkourEB. Once per
    /// placed block; the BE persists ordering data so checkpoints survive
    /// game restarts.
    /// </summary>
    public class BlockEntityParkourCheckpoint : BlockEntity
    {
        private BEBehaviorParkourCheckpoint parkourBehavior;

        /// <summary>Ordering index of this checkpoint within the event.</summary>
        public int Index { get; set; }

        /// <summary>True for finish lines.</summary>
        public bool IsFinish { get; set; }

        public override void CreateBehaviors(Block block, IWorldAccessor worldForResolve)
        {
            base.CreateBehaviors(block, worldForResolve);
            // The behaviour is added in code rather than in block JSON, so every checkpoint block
            // entity has it.
            parkourBehavior = new BEBehaviorParkourCheckpoint(this);
            Behaviors.Add(parkourBehavior);
            worldForResolve?.Logger?.Notification("[ParkourCP] CreateBehaviors at {0}", Pos);
        }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            api?.Logger?.Notification("[ParkourCP] Initialize at {0} idx={1} finish={2} side={3}",
                Pos, Index, IsFinish, api.Side);
        }

        public void StartTicking()
        {
            // Ticking does not start on its own after load; a running event has to call
            // StartTicking.
            Api?.Logger?.Notification("[ParkourCP] StartTicking requested at {0} (behavior={1})",
                Pos, parkourBehavior != null);
            parkourBehavior?.Start();
        }

        public void StopTicking()
        {
            parkourBehavior?.Stop();
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetInt("parkourIndex", Index);
            tree.SetBool("parkourIsFinish", IsFinish);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            // A checkpoint saved without these keys loads as index 0 and not a finish line.
            Index = tree.GetInt("parkourIndex", 0);
            IsFinish = tree.GetBool("parkourIsFinish", false);
        }
    }
}
