using System.Collections.Generic;
using System.Linq;
using lanlara.src.BlockEntities;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace lanlara.src.EventManagers.eventBehavior
{
    /// <summary>
    /// A race over the place's checkpoint blocks: each player must step on the checkpoints in
    /// index order, then on a finish line, which takes them out of play with their placing. The
    /// ranking is the finishing order, then the checkpoints reached.
    /// </summary>
    public class ParkourEB : EventBehavior
    {
        private readonly List<BlockEntityParkourCheckpoint> checkpoints = new List<BlockEntityParkourCheckpoint>();
        /// <summary>The checkpoint indexes to pass, in order; finish lines are not among them.</summary>
        private List<int> order = new List<int>();
        /// <summary>Checkpoints passed per player.</summary>
        private readonly Dictionary<string, int> progress = new Dictionary<string, int>();
        private readonly List<string> finishers = new List<string>();

        public ParkourEB(string name, JsonObject attributes, RunningEvent runningEvent = null)
            : base(name, attributes, runningEvent) { }

        /// <summary>The checkpoint blocks inside the place's bounds start watching for players.</summary>
        public override void OnMatchStart()
        {
            var place = runningEvent.Place;
            if (!place.HasBounds) return;
            var blocks = runningEvent.sapi.World.BlockAccessor;
            blocks.WalkBlocks(place.BoundsMin, place.BoundsMax, (block, x, y, z) =>
            {
                if (blocks.GetBlockEntity(new BlockPos(x, y, z)) is BlockEntityParkourCheckpoint cp) checkpoints.Add(cp);
            });
            order = checkpoints.Where(c => !c.IsFinish).Select(c => c.Index).Distinct().OrderBy(i => i).ToList();
            foreach (var cp in checkpoints) cp.StartTicking();
        }

        /// <summary>A player stands on a checkpoint (or finish line) of a running parkour match.</summary>
        public void OnPlayerHitCheckpoint(IServerPlayer player, BlockPos pos, int index, bool isFinish)
        {
            string uid = player.PlayerUID;
            // Every running parkour match hears of every checkpoint; only this place's count here.
            if (!runningEvent.IsActive(uid) || !runningEvent.Place.Contains(pos)) return;
            int reached = progress.GetValueOrDefault(uid);
            if (isFinish)
            {
                if (reached < order.Count) return;
                finishers.Add(uid);
                player.SendMessage(GlobalConstants.GeneralChatGroup, Lang.Get("lanlara:parkour-finished", finishers.Count), EnumChatType.Notification);
                runningEvent.RemoveFromPlay(uid, "finished");
            }
            else if (reached < order.Count && index == order[reached])
            {
                progress[uid] = reached + 1;
                player.SendMessage(GlobalConstants.GeneralChatGroup, Lang.Get("lanlara:parkour-checkpoint", reached + 1, order.Count), EnumChatType.Notification);
            }
        }

        /// <summary>The first to finish wins; nobody does when no one finished.</summary>
        public override void OnBeforeFinish() => runningEvent.Roster.SetWinners(finishers.Take(1));

        public override List<HashSet<string>> GetFinalRanking()
        {
            var ranking = finishers.Select(uid => new HashSet<string> { uid }).ToList();
            ranking.AddRange(runningEvent.ParticipantsBefore.Where(uid => !finishers.Contains(uid))
                .GroupBy(uid => progress.GetValueOrDefault(uid))
                .OrderByDescending(g => g.Key)
                .Select(g => new HashSet<string>(g)));
            return ranking;
        }

        public override void OnMatchEnd()
        {
            foreach (var cp in checkpoints) cp.StopTicking();
        }
    }
}
