using System.Collections.Generic;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace lanlara.src.EventManagers
{
    /// <summary>
    /// Starting lineup for one match plus who is still in play; only the in-play sets change once
    /// the match is under way.
    /// </summary>
    public class MatchRoster
    {
        public IReadOnlyList<string> ParticipantsBefore => participantsBefore;
        public IReadOnlyList<HashSet<string>> ParticipantsByGroupsBefore => participantsByGroupsBefore;

        public IReadOnlyCollection<string> ParticipantsStillInEvent => participantsStillInEvent;
        public IReadOnlyList<HashSet<string>> ParticipantsByGroupsStillInEvent => participantsByGroupsStillInEvent;

        private readonly List<string> participantsBefore = new List<string>();
        private readonly List<HashSet<string>> participantsByGroupsBefore = new List<HashSet<string>>();

        private readonly HashSet<string> participantsStillInEvent = new HashSet<string>();
        private readonly List<HashSet<string>> participantsByGroupsStillInEvent = new List<HashSet<string>>();

        /// <summary>Players who dropped out before the match started; <see cref="Initialize"/> leaves
        /// them out of the in-play roster.</summary>
        private readonly HashSet<string> preStartDropouts = new HashSet<string>();

        /// <summary>
        /// Adds to the existing lists rather than replacing them, so it should be called only once
        /// per match; group sets are stored by reference, not copied.
        /// </summary>
        public void SetStartingLineup(IEnumerable<string> allUids, IEnumerable<HashSet<string>> groups)
        {
            if (groups != null)
                participantsByGroupsBefore.AddRange(groups);
            if (allUids != null)
                participantsBefore.AddRange(allUids);
        }

        /// <summary>Record a player who dropped out before the match started, so the in-play roster
        /// built by <see cref="Initialize"/> excludes them. Empty uids are ignored.</summary>
        public void MarkPreStartDropout(string uid)
        {
            if (!string.IsNullOrEmpty(uid))
                preStartDropouts.Add(uid);
        }

        /// <summary>Has this player already dropped out during lobby prep?</summary>
        public bool IsPreStartDropout(string uid) =>
            !string.IsNullOrEmpty(uid) && preStartDropouts.Contains(uid);

        public void Initialize()
        {
            participantsStillInEvent.Clear();
            foreach (var uid in participantsBefore)
            {
                if (preStartDropouts.Contains(uid)) continue;
                participantsStillInEvent.Add(uid);
            }

            participantsByGroupsStillInEvent.Clear();
            foreach (var group in participantsByGroupsBefore)
            {
                // Copy first: this snapshot shares HashSet references with ParticipantsByGroupsBefore.
                var remaining = new HashSet<string>(group);
                // Groups left with no members after removing dropouts are left out, so Count
                // reflects only sides that can still play.
                remaining.RemoveWhere(uid => preStartDropouts.Contains(uid));
                if (remaining.Count > 0)
                    participantsByGroupsStillInEvent.Add(remaining);
            }
        }

        /// <summary>Index of a participant in the starting lineup. -1 for unknown uids.</summary>
        public int IndexInStartingLineup(string uid) => participantsBefore.IndexOf(uid);

        private readonly Dictionary<string, int> teamIndexByUid = new Dictionary<string, int>();
        private bool teamIndexBuilt;

        /// <summary>Is this uid still in the match? False for unknown uids and players removed from
        /// play.</summary>
        public bool IsActive(string uid) => uid != null && participantsStillInEvent.Contains(uid);

        /// <summary>Was this uid ever part of this match's starting lineup - even if they've since been
        /// eliminated? Unlike <see cref="IsActive"/> this stays true for players removed from play.</summary>
        public bool IsParticipant(string uid) => uid != null && participantsBefore.Contains(uid);

        /// <summary>Which starting side (ParticipantsByGroups index) a uid belongs to; -1 for uids in no
        /// starting group.</summary>
        public int TeamIndexOf(string uid)
        {
            if (string.IsNullOrEmpty(uid)) return -1;
            // Built once on first use; groups added to the lineup after that are not indexed. If a
            // uid sits in two groups, the later index wins.
            if (!teamIndexBuilt && participantsByGroupsBefore.Count > 0)
            {
                teamIndexByUid.Clear();
                for (int i = 0; i < participantsByGroupsBefore.Count; i++)
                    foreach (var member in participantsByGroupsBefore[i])
                        teamIndexByUid[member] = i;
                teamIndexBuilt = true;
            }
            return teamIndexByUid.TryGetValue(uid, out int team) ? team : -1;
        }

        public void RemoveFromPlay(string playerUid)
        {
            // Unknown uids are a no-op.
            participantsStillInEvent.Remove(playerUid);

            foreach (var group in participantsByGroupsStillInEvent)
                group.Remove(playerUid);

            // Emptied sides are removed, so one remaining group means one side still stands, which
            // GetWinners relies on.
            participantsByGroupsStillInEvent.RemoveAll(g => g.Count == 0);
        }

        /// <summary>Winners set explicitly - null = fall back to the sole remaining group.</summary>
        private HashSet<string> explicitWinners;

        /// <summary>Sets the winners explicitly; null means no winners.</summary>
        public void SetWinners(IEnumerable<string> winners) =>
            explicitWinners = winners != null ? new HashSet<string>(winners) : new HashSet<string>();

        public HashSet<string> GetWinners()
        {
            if (explicitWinners != null) return explicitWinners;
            // Returns the live in-play set for the last group, not a copy; MatchResult copies it.
            return participantsByGroupsStillInEvent.Count == 1
                ? participantsByGroupsStillInEvent[0]
                : new HashSet<string>();
        }
    }
}
