using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using lanlara.src.EventManagers;
using lanlara.src.EventManagers.eventBehavior;
using lanlara.src.EventManagers.eventBehavior.Shared;

namespace lanlara.src.Bots
{
    /// <summary>
    /// How a bot body answers the game's own questions about who is fighting whom and whether to
    /// flee. The answers come from the running match the body was tagged with; the reads are
    /// null-safe.
    /// </summary>
    public static class BotMatchLink
    {
        /// Attribute names written on a bot body.
        public const string UidAttribute = "lanlaraBotUid";
        public const string MatchIdAttribute = "lanlaraBotMatch";
        public const string DamageAttribute = "lanlaraBotDamage";

        public static void Tag(Entity entity, string uid, long matchId, float damage)
        {
            entity.WatchedAttributes.SetString(UidAttribute, uid);
            entity.WatchedAttributes.SetLong(MatchIdAttribute, matchId);
            entity.WatchedAttributes.SetFloat(DamageAttribute, damage);
        }

        /// <summary>
        /// The entry uid an entity fights or evades as: a player's account, or what its body was
        /// tagged as.
        /// </summary>
        public static string UidOf(Entity entity)
        {
            // Players are identified by their account uid and need no tag.
            if (entity is EntityPlayer player) return player.PlayerUID;
            string uid = entity?.WatchedAttributes?.GetString(UidAttribute);
            // A missing or empty attribute is normalised to null, so callers only have to test for
            // null.
            return string.IsNullOrEmpty(uid) ? null : uid;
        }

        /// <summary>
        /// The running match a bot body was spawned for, or null - either because the entity is not
        /// one of this mod's bots or because that match has already ended.
        /// </summary>
        public static RunningEvent MatchOf(Entity botEntity)
        {
            if (!(botEntity?.Api is ICoreServerAPI sapi)) return null;
            // -1 is the sentinel for an untagged entity; any negative id counts as not a bot.
            long matchId = botEntity.WatchedAttributes.GetLong(MatchIdAttribute, -1L);
            if (matchId < 0) return null;
            // The mod system is looked up on every call, so a body whose mod system or manager is
            // unavailable reads as belonging to no match.
            var manager = sapi.ModLoader.GetModSystem<lanlara>(true)?.CANEventManager;
            return manager?.FindRunningEvent(matchId);
        }

        /// <summary>
        /// True only when self belongs to a running match with combat on, both entries are active in
        /// it, and the match's combat roles - or, lacking those, their team indexes - set them against
        /// each other. Every "may I attack" style question reduces to this.
        /// </summary>
        public static bool IsOpponent(Entity self, Entity candidate)
        {
            // A candidate that is self, or either entity being null, never counts as an opponent.
            if (self == null || candidate == null || candidate == self) return false;
            if (!candidate.Alive) return false;
            var runningEvent = MatchOf(self);
            if (runningEvent == null) return false;
            if (runningEvent.CombatSuspended) return false;
            string uid = UidOf(self), otherUid = UidOf(candidate);
            // Equal uids mean the same entry, for example a player and that player's own body.
            if (uid == null || otherUid == null || uid == otherUid) return false;
            if (!runningEvent.IsActive(uid) || !runningEvent.IsActive(otherUid)) return false;
            var roles = runningEvent.GetBehavior<IBotCombatRoles>();
            // Combat roles decide on their own when present; team indexes are not consulted at all
            // then.
            if (roles != null) return roles.MayAttack(uid, otherUid);
            int mine = runningEvent.TeamIndexOf(uid), theirs = runningEvent.TeamIndexOf(otherUid);
            // An entry with no team index (negative) is treated as hostile to everyone.
            return mine < 0 || theirs < 0 || mine != theirs;
        }

        /// <summary>
        /// Whether a body should evade this threat right now. When the match has no
        /// IBotCombatRoles behaviour fleeing does not apply at all.
        /// </summary>
        public static bool ShouldFlee(Entity self, Entity threat)
        {
            if (self == null || threat == null || threat == self) return false;
            if (!threat.Alive) return false;
            var runningEvent = MatchOf(self);
            if (runningEvent == null || runningEvent.CombatSuspended) return false;
            var roles = runningEvent.GetBehavior<IBotCombatRoles>();
            // Without combat roles no one ever flees, even from a team opponent.
            if (roles == null) return false;
            string uid = UidOf(self), otherUid = UidOf(threat);
            if (uid == null || otherUid == null || uid == otherUid) return false;
            if (!runningEvent.IsActive(uid) || !runningEvent.IsActive(otherUid)) return false;
            return roles.ShouldFlee(uid, otherUid);
        }
    }
}
