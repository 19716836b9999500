/*
 * Every 200 ms while started on the server, this checks each running event that has a ParkourEB.
 * It looks for participants standing directly on top of this checkpoint block and reports each hit
 * with the block entity's Index and IsFinish. Start and Stop add and remove the tick through the
 * base behaviour. Start warns when the server API is not bound yet.
 */
using System.Linq;
using lanlara.src.EventManagers;
using lanlara.src.EventManagers.eventBehavior;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace lanlara.src.BlockEntities
{
    public class BEBehaviorParkourCheckpoint : TickingBEBehavior
    {
        private const int CheckIntervalMs = 200;

        public BEBehaviorParkourCheckpoint(BlockEntity be) : base(be)
        {
        }

        public void Start()
        {
            if (!StartListener(CheckIntervalMs)) {
                Api?.Logger?.Warning("[ParkourCP] Start called at {0} but Api is not server (Api={1})",
                    Blockentity?.Pos, Api?.GetType().Name ?? "null");
            }
        }

        public void Stop()
        {
            StopListener();
        }

        protected override void OnTick(float dt)
        {
            var sapi = ServerApi;
            if (sapi == null) return;
            var manager = sapi.ModLoader.GetModSystem<lanlara>(true)?.CANEventManager;
            if (manager == null) return;
            var cp = Blockentity as BlockEntityParkourCheckpoint;
            if (cp == null) return;

            BlockPos pos = Blockentity.Pos;
            foreach (var runningEvent in manager.RunningEventsSnapshot()) {
                if (runningEvent.EventState != EventState.Running) continue;
                var parkourBeh = runningEvent.GetBehavior<ParkourEB>();
                if (parkourBeh == null) continue;
                // Loops over a copy of the participant list, so the set can change during the
                // callback without breaking the enumeration.
                foreach (string uid in runningEvent.ParticipantsStillInEvent.ToArray()) {
                    var player = sapi.World.PlayerByUid(uid) as IServerPlayer;
                    if (player == null) continue;
                    BlockPos footPos = player.Entity.Pos.AsBlockPos;
                    // The foot block must sit exactly one above the checkpoint. For a checkpoint
                    // at (10,64,3), a player at (10.7,65.0,3.2) maps to (10,65,3) and matches. The
                    // hit is reported again on every tick while they stay there.
                    if (footPos.X == pos.X && footPos.Z == pos.Z && footPos.Y == pos.Y + 1) {
                        parkourBeh.OnPlayerHitCheckpoint(player, pos, cp.Index, cp.IsFinish);
                    }
                }
            }
        }
    }
}
