using System.Collections.Generic;
using System.Linq;
using lanlara.src.EventManagers.eventBehavior.Shared;
using Vintagestory.API.Datastructures;

namespace lanlara.src.EventManagers.eventBehavior.abstracts
{
    /// <summary>
    /// Counts kills and deaths in the match, sends the kill feed and scoreboard, and settles the
    /// winner: a player who dies is out unless "eliminateOnDeath" is false, and the last side
    /// standing wins.
    /// </summary>
    public abstract class KillScoringEB : EventBehavior
    {
        protected Dictionary<string, int> killCounts = new Dictionary<string, int>();
        protected Dictionary<string, int> deathCounts = new Dictionary<string, int>();
        /// <summary>Uids in the order they were taken out of play.</summary>
        protected readonly List<string> outOrder = new List<string>();
        private readonly bool eliminateOnDeath;
        private bool resolved;

        protected KillScoringEB(string name, JsonObject attributes, RunningEvent runningEvent)
            : base(name, attributes, runningEvent)
        {
            eliminateOnDeath = attributes["eliminateOnDeath"].AsBool(true);
        }

        public IReadOnlyDictionary<string, int> KillCounts => killCounts;
        public IReadOnlyDictionary<string, int> DeathCounts => deathCounts;

        public override void OnMatchStart() => BeginMatch();

        /// <summary>Match-start reset of the counts.</summary>
        protected virtual void BeginMatch()
        {
            killCounts.Clear();
            deathCounts.Clear();
            outOrder.Clear();
            resolved = false;
            PushScoreboard();
        }

        public override void OnParticipantDeath(string uid, KillInfo info)
        {
            deathCounts[uid] = deathCounts.GetValueOrDefault(uid) + 1;
            // A team kill is counted as a death only.
            if (info.HasKiller && !info.TeamKill && info.KillerUid != uid)
                killCounts[info.KillerUid] = killCounts.GetValueOrDefault(info.KillerUid) + 1;
            runningEvent.NetworkHandler?.SendKillFeed(runningEvent, info.HasKiller ? info.KillerName : null, runningEvent.NameOf(uid));
            PushScoreboard();
            if (eliminateOnDeath) runningEvent.RemoveFromPlay(uid, "eliminated");
        }

        public override void OnParticipantLeft(string uid)
        {
            outOrder.Add(uid);
            PushScoreboard();
            var remaining = runningEvent.ParticipantsByGroupsStillInEvent;
            if (runningEvent.EventState == EventState.Running && runningEvent.ParticipantsByGroupsBefore.Count > 1 && remaining.Count <= 1)
                ResolveMatch(remaining.Count == 1 ? remaining[0] : null, "last side standing", solo: true);
        }

        /// <summary>Time is up: one side left wins, else the one player with the most kills; a match
        /// without an opponent has no winner.</summary>
        public override void OnBeforeFinish()
        {
            if (resolved) return;
            // A lineup of one side (a forced start) had nobody to beat.
            if (runningEvent.ParticipantsByGroupsBefore.Count < 2) { ResolveMatch(null, "no opponent", solo: false); return; }
            var remaining = runningEvent.ParticipantsByGroupsStillInEvent;
            if (remaining.Count == 1) { ResolveMatch(remaining[0], "last side standing", solo: true); return; }
            bool leader = ScoringUtil.TryArgMax(runningEvent.ParticipantsStillInEvent, uid => killCounts.GetValueOrDefault(uid), out var best);
            ResolveMatch(leader ? new[] { best } : null, leader ? "most kills" : "no single leader", solo: false);
        }

        protected virtual void PushScoreboard() =>
            runningEvent.NetworkHandler?.SendScoreboard(runningEvent, killCounts, deathCounts, null);

        /// <summary>
        /// Records the winners (null: nobody won) and ends the match. solo tells that the winners
        /// are one side, which the log names as such.
        /// </summary>
        protected void ResolveMatch(IEnumerable<string> winners, string reason, bool solo)
        {
            if (resolved) return;
            resolved = true;
            runningEvent.Roster.SetWinners(winners);
            var names = winners?.Select(runningEvent.NameOf).ToList();
            runningEvent.Log.Notification("{0} #{1} resolved ({2}): {3}", runningEvent.Event.Code, runningEvent.Id, reason,
                names == null || names.Count == 0 ? "no winner" : (solo ? "side of " : "") + string.Join(", ", names));
            runningEvent.Finish(reason);
        }

        /// <summary>Winners first, then the others still in play, then the rest from last out to
        /// first out.</summary>
        public override List<HashSet<string>> GetFinalRanking()
        {
            var winners = runningEvent.Roster.GetWinners();
            var ranking = new List<HashSet<string>>();
            if (winners.Count > 0) ranking.Add(new HashSet<string>(winners));
            var others = new HashSet<string>(runningEvent.ParticipantsStillInEvent.Where(u => !winners.Contains(u)));
            if (others.Count > 0) ranking.Add(others);
            foreach (var uid in Enumerable.Reverse(outOrder))
                if (!winners.Contains(uid) && !others.Contains(uid) && !ranking.Any(b => b.Contains(uid))) ranking.Add(new HashSet<string> { uid });
            return ranking;
        }
    }
}
