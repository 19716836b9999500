using System;
using System.Linq;
using lanlara.src.BlockEntities;
using lanlara.src.EventManagers.eventBehavior.abstracts;
using lanlara.src.EventPlacesManagers.Places;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace lanlara.src.EventManagers.eventBehavior
{
    /// <summary>
    /// The place's saved platform is rebuilt at the start; a melt block starts melting when a
    /// player stands on it ("meltDelay" seconds). Whoever falls below the platform is out and
    /// waits in the place's cage; the last one standing wins.
    /// </summary>
    public class SpleefEB : KillScoringEB
    {
        private const string DefaultBlock = "lanlara:spleefmelt";
        private readonly float meltDelay;
        /// <summary>The platform's lowest block layer; null while there is no platform.</summary>
        private int? floorY;
        /// <summary>Where the eliminated stand: on the cage's floor block.</summary>
        private BlockPos cageSeat;

        public SpleefEB(string name, JsonObject attributes, RunningEvent runningEvent = null)
            : base(name, attributes, runningEvent)
        {
            meltDelay = attributes["meltDelay"].AsFloat(1.5f);
        }

        public override void OnMatchStart()
        {
            base.OnMatchStart();
            if (!runningEvent.Place.TryGetBehaviorData(BehaviorKeys.Spleef, out var data)) return;
            var world = runningEvent.sapi.World;
            foreach (var entry in data["Platform"] as JArray ?? new JArray())
            {
                var block = world.GetBlock(new AssetLocation((string)entry["Block"] ?? DefaultBlock));
                if (block == null || !JsonPos.TryRead(entry, out var pos)) continue;
                // Setting the block anew also gives it a fresh melt block entity.
                world.BlockAccessor.SetBlock(block.Id, pos);
                floorY = Math.Min(floorY ?? pos.Y, pos.Y);
            }
            if (JsonPos.TryRead(data["Cage"], out var cage)) cageSeat = cage.Up();
        }

        public override void OnTick(float dt)
        {
            if (floorY == null) return;
            var sapi = runningEvent.sapi;
            foreach (var uid in runningEvent.ParticipantsStillInEvent.ToArray())
            {
                Entity entity = sapi.World.PlayerByUid(uid)?.Entity ?? runningEvent.Bots.EntityOf(uid);
                if (entity == null) continue;
                var feet = entity.Pos.AsBlockPos;
                if (feet.Y <= floorY)
                {
                    runningEvent.RemoveFromPlay(uid, "fell", cageSeat);
                    continue;
                }
                if (!(sapi.World.BlockAccessor.GetBlockEntity(feet.Down()) is BlockEntitySpleefMelt melt)) continue;
                // A block already melting ignores this: standing on it again never postpones the melt.
                melt.StartMelt(sapi, meltDelay);
            }
        }
    }
}
