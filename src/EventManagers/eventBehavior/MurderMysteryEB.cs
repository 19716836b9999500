using System;
using System.Collections.Generic;
using System.Linq;
using lanlara.src.EventManagers.eventBehavior.abstracts;
using lanlara.src.EventManagers.eventBehavior.Shared;
using lanlara.src.EventPlacesManagers.Places;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace lanlara.src.EventManagers.eventBehavior
{
    /// <summary>
    /// Murder Mystery: at the start "murdererCount" players become murderers, "sheriffCount"
    /// sheriffs and the rest innocents. The murderer may attack anyone, the sheriff the murderer,
    /// innocents no one unless "innocentsCanFight"; innocents flee the murderer. The dead are out.
    /// The murderers win when no one else is left, the others when no murderer is left or time
    /// runs out. A "pickupItem" stack lies on each of the place's pickup spots during the match.
    /// </summary>
    public class MurderMysteryEB : KillScoringEB, IBotCombatRoles
    {
        public enum Role { Innocent, Sheriff, Murderer }

        private readonly Dictionary<string, Role> roles = new Dictionary<string, Role>();
        private readonly List<Entity> pickups = new List<Entity>();
        private readonly int murdererCount;
        private readonly int sheriffCount;
        private readonly bool innocentsCanFight;

        public MurderMysteryEB(string name, JsonObject attributes, RunningEvent runningEvent = null)
            : base(name, attributes, runningEvent)
        {
            murdererCount = attributes["murdererCount"].AsInt(1);
            sheriffCount = attributes["sheriffCount"].AsInt(1);
            innocentsCanFight = attributes["innocentsCanFight"].AsBool(false);
        }

        /// <summary>A participant's role; anyone without one counts as innocent.</summary>
        public Role RoleOf(string uid) => uid != null && roles.TryGetValue(uid, out var role) ? role : Role.Innocent;

        public override void OnMatchStart()
        {
            base.OnMatchStart();
            var uids = runningEvent.ParticipantsStillInEvent.OrderBy(_ => Random.Shared.Next()).ToList();
            for (int i = 0; i < uids.Count; i++)
            {
                roles[uids[i]] = i < murdererCount ? Role.Murderer : i < murdererCount + sheriffCount ? Role.Sheriff : Role.Innocent;
                (runningEvent.sapi.World.PlayerByUid(uids[i]) as IServerPlayer)?.SendMessage(0,
                    Lang.Get("lanlara:mm-role-" + roles[uids[i]].ToString().ToLowerInvariant()), EnumChatType.Notification);
            }
            SpawnPickups();
        }

        public bool MayAttack(string attackerUid, string targetUid) => RoleOf(attackerUid) switch
        {
            Role.Murderer => true,
            Role.Sheriff => RoleOf(targetUid) == Role.Murderer,
            _ => innocentsCanFight && RoleOf(targetUid) == Role.Murderer
        };

        public bool ShouldFlee(string uid, string threatUid) => RoleOf(uid) == Role.Innocent && RoleOf(threatUid) == Role.Murderer;

        public override void OnParticipantLeft(string uid)
        {
            outOrder.Add(uid);
            PushScoreboard();
            if (runningEvent.EventState != EventState.Running) return;
            var left = runningEvent.ParticipantsStillInEvent;
            if (!left.Any(u => RoleOf(u) == Role.Murderer)) ResolveMatch(Side(murderers: false), "no murderer left", solo: true);
            else if (left.All(u => RoleOf(u) == Role.Murderer)) ResolveMatch(Side(murderers: true), "no one else left", solo: true);
        }

        /// <summary>Time is up with a murderer still in: the others win.</summary>
        public override void OnBeforeFinish() => ResolveMatch(Side(murderers: false), "time up", solo: true);

        public override void OnMatchEnd()
        {
            // Pickups nobody took are cleared away.
            foreach (var pickup in pickups.Where(p => p.State != EnumEntityState.Despawned))
                runningEvent.sapi.World.DespawnEntity(pickup, new EntityDespawnData { Reason = EnumDespawnReason.Removed });
        }

        private IEnumerable<string> Side(bool murderers) => roles.Where(r => (r.Value == Role.Murderer) == murderers).Select(r => r.Key);

        private void SpawnPickups()
        {
            string code = Attributes["pickupItem"].AsString();
            if (code == null || !runningEvent.Place.TryGetBehaviorData(BehaviorKeys.MurderMystery, out var data)) return;
            foreach (var spot in data["PickupSpots"] as JArray ?? new JArray())
            {
                var stack = InventoryUtil.MakeStack(runningEvent.sapi.World, code, Attributes["pickupQuantity"].AsInt(1));
                // The spot is the floor block; the pickup lies on it.
                if (stack != null && JsonPos.TryRead(spot, out var floor))
                    pickups.Add(runningEvent.sapi.World.SpawnItemEntity(stack, new Vec3d(floor.X + 0.5, floor.Y + 1, floor.Z + 0.5)));
            }
        }
    }
}
