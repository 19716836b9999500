using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace lanlara.src.Compat
{
    /// <summary>Puts a player's stat modifiers back to what they were before a match, in case a
    /// mod changed one and never undid it.</summary>
    public static class EntityStatsGuard
    {
        /// <summary>Every modifier, by category then code; empty when there are none, so that
        /// modifiers added later are still removed.</summary>
        public static ITreeAttribute Snapshot(EntityPlayer entity)
        {
            var tree = new TreeAttribute();
            foreach (var category in entity.Stats)
                foreach (var stat in category.Value)
                    tree.GetOrAddTreeAttribute(category.Key).SetFloat(stat.Key, stat.Value);
            return tree;
        }

        /// <summary>Resets changed modifiers, removes added ones and brings back removed ones;
        /// returns how many it changed.</summary>
        public static int Restore(EntityPlayer entity, ITreeAttribute snapshot)
        {
            int changed = 0;
            foreach (var category in entity.Stats.ToList())
                foreach (var stat in category.Value.ToList())
                {
                    var saved = snapshot.GetTreeAttribute(category.Key);
                    if (saved == null || !saved.HasAttribute(stat.Key)) { entity.Stats.Remove(category.Key, stat.Key); changed++; }
                    else if (saved.GetFloat(stat.Key) != stat.Value) { entity.Stats.Set(category.Key, stat.Key, saved.GetFloat(stat.Key)); changed++; }
                }
            foreach (var category in snapshot)
            {
                if (!(category.Value is ITreeAttribute saved)) continue;
                var current = entity.Stats.FirstOrDefault(c => c.Key == category.Key).Value;
                foreach (var stat in saved)
                    if (current == null || !current.ContainsKey(stat.Key)) { entity.Stats.Set(category.Key, stat.Key, saved.GetFloat(stat.Key)); changed++; }
            }
            return changed;
        }
    }
}
