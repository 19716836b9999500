using System;
using System.Collections.Generic;
using System.Linq;
using lanlara.src.EventManagers.eventBehavior.abstracts;
using lanlara.src.EventManagers.eventBehavior.Shared;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace lanlara.src.EventManagers.eventBehavior
{
    /// <summary>
    /// Murder Mystery: at the start "murdererCount" players become murderers, "sheriffCount"
    /// sheriffs and the rest innocents. The murderer may attack anyone, the sheriff the murderer,
    /// innocents no one unless "innocentsCanFight"; innocents flee the murderer. The dead are out.
    /// The murderers win when no one else is left, the others when no murderer is left or time
    /// runs out. Each player wears a different outfit of the event's wardrobe: its sets in the
    /// outfit store, else the "outfits" listed here.
    /// </summary>
    public class MurderMysteryEB : KillScoringEB, IBotCombatRoles, IOutfitWardrobe
    {
        public enum Role { Innocent, Sheriff, Murderer }

        private readonly Dictionary<string, Role> roles = new Dictionary<string, Role>();
        private readonly Dictionary<string, int> outfitOf = new Dictionary<string, int>();
        private readonly int murdererCount;
        private readonly int sheriffCount;
        private readonly bool innocentsCanFight;

        public MurderMysteryEB(string name, JsonObject attributes, RunningEvent runningEvent = null)
            : base(name, attributes, runningEvent)
        {
            murdererCount = attributes["murdererCount"].AsInt(1);
            sheriffCount = attributes["sheriffCount"].AsInt(1);
            innocentsCanFight = attributes["innocentsCanFight"].AsBool(false);
            Wardrobe = attributes["outfits"].AsObject<List<string[]>>();
        }

        public List<string[]> Wardrobe { get; private set; }

        public int OutfitIndexOf(string uid) => uid != null && outfitOf.TryGetValue(uid, out var index) ? index : -1;

        /// <summary>After the loadouts, each player is dressed in the next outfit, round again when they run out.</summary>
        public override void OnMatchPrepared()
        {
            base.OnMatchPrepared();
            var managed = runningEvent.Manager.Outfits.GetSets(runningEvent.Event.Code);
            if (managed.Count > 0) Wardrobe = managed.Select(s => s.Items.Select(i => i.Code).ToArray()).ToList();
            if (!(Wardrobe?.Count > 0)) return;
            foreach (var uid in runningEvent.ParticipantsBefore.Where(runningEvent.IsActive))
            {
                if (!(runningEvent.sapi.World.PlayerByUid(uid) is IServerPlayer player)) continue;
                outfitOf[uid] = outfitOf.Count % Wardrobe.Count;
                foreach (var code in Wardrobe[outfitOf[uid]]) runningEvent.Manager.GiveGear(player, runningEvent.Event, code, 1, "outfit");
            }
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
                (runningEvent.sapi.World.PlayerByUid(uids[i]) as IServerPlayer)?.SendMessage(GlobalConstants.GeneralChatGroup,
                    Lang.Get("lanlara:mm-role-" + roles[uids[i]].ToString().ToLowerInvariant()), EnumChatType.Notification);
            }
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

        private IEnumerable<string> Side(bool murderers) => roles.Where(r => (r.Value == Role.Murderer) == murderers).Select(r => r.Key);
    }
}
