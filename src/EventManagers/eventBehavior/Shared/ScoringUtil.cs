using System;
using System.Collections.Generic;

namespace lanlara.src.EventManagers.eventBehavior.Shared
{
    public static class ScoringUtil
    {
        /// <summary>True with the single top-scoring item; false for no items or a shared top score.</summary>
        public static bool TryArgMax<T>(IEnumerable<T> items, Func<T, int> score, out T best)
        {
            best = default;
            int bestScore = int.MinValue;
            bool found = false, tied = false;
            foreach (var item in items)
            {
                int s = score(item);
                if (!found || s > bestScore) { best = item; bestScore = s; found = true; tied = false; }
                else if (s == bestScore) tied = true;
            }
            if (tied) best = default;
            return found && !tied;
        }
    }

    /// <summary>Who may attack whom and who flees whom in a mode with asymmetric roles; it
    /// replaces the team rule for bot bodies when a match has it.</summary>
    public interface IBotCombatRoles
    {
        bool MayAttack(string attackerUid, string targetUid);
        bool ShouldFlee(string uid, string threatUid);
    }
}
