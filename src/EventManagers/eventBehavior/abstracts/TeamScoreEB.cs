/*
 * Keeps one score per team, index-aligned with ParticipantsByGroupsBefore, and resets the scores
 * when a match begins. The scores go to the scoreboard together with the kill and death counts.
 * Before finishing, the winner is the last team still in the event, or the leading team when
 * several remain. That index becomes the winning group, or null, for ResolveMatch. The final
 * ranking groups teams with equal scores, highest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lanlara.src.EventManagers.eventBehavior.Shared;
using Vintagestory.API.Datastructures;

namespace lanlara.src.EventManagers.eventBehavior.abstracts;

/// <summary>
/// EB ที่นับคะแนนแยกตามทีม (teamScores หนึ่งช่องต่อหนึ่งทีม)
/// ตัดสินผู้ชนะและจัดอันดับตามคะแนนทีม เรียงมากก่อน
/// </summary>
public abstract class TeamScoreEB : KillScoringEB
{
    protected int[] teamScores = Array.Empty<int>();

    protected TeamScoreEB(string name, JsonObject attributes, RunningEvent runningEvent)
        : base(name, attributes, runningEvent) { }
    
    /// <summary>
    /// Slot i belongs to group i, so this must run once the groups are known.
    /// </summary>
    protected void InitTeamScores() => teamScores = new int[runningEvent.ParticipantsByGroupsBefore.Count];

    protected override void BeginMatch()
    {
        base.BeginMatch();
        InitTeamScores();
    }

    protected string ScoreLine() => string.Join(" : ", teamScores);
    
    public override void OnBeforeFinish()
    {
        DeclareTeamWinner(ResolveWinnerTeam());
    }

    protected override void PushScoreboard() =>
        runningEvent.NetworkHandler?.SendScoreboard(runningEvent, killCounts, deathCounts, teamScores);

    protected int ResolveLeadingTeam()
    {
        var indexes = Enumerable.Range(0, teamScores.Length);
        // -1 means no leader, and DeclareTeamWinner turns that into a null winner.
        return ScoringUtil.TryArgMax(indexes, i => teamScores[i], out var leader) ? leader : -1;
    }

    protected int ResolveWinnerTeam()
    {
        // ทีมสุดท้ายที่เหลือรอดในสนาม; มากกว่า 1 ทีมที่เหลือ → ทีมที่คะแนนนำ
        var remaining = runningEvent.ParticipantsByGroupsStillInEvent;
        if (remaining.Count == 1)
            return runningEvent.TeamIndexOf(remaining[0].FirstOrDefault());
        return ResolveLeadingTeam();
    }

    protected void DeclareTeamWinner(int winnerTeam)
    {
        // Negative or out-of-range indexes produce a null winner instead of throwing.
        var valid = winnerTeam >= 0 && winnerTeam < runningEvent.ParticipantsByGroupsBefore.Count;
        ResolveMatch(valid ? runningEvent.ParticipantsByGroupsBefore[winnerTeam] : null,
            "team score resolved", solo: true);
    }

    public override List<HashSet<string>> GetFinalRanking()
    {
        var groups = runningEvent.ParticipantsByGroupsBefore;
        if (groups == null || groups.Count == 0) return null;
        // Teams without a slot score 0, and tied teams share one set: scores [3,5,3] give
        // [{team1}, {team0, team2}].
        return Enumerable.Range(0, groups.Count)
            .GroupBy(i => i < teamScores.Length ? teamScores[i] : 0)
            .OrderByDescending(g => g.Key)
            .Select(g => { var h = new HashSet<string>();
                           foreach (int i in g) h.UnionWith(groups[i]); return h; })
            .ToList();
    }
}
