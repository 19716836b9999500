using System.Collections.Generic;
using System.Linq;

namespace lanlara.src.EventManagers.events
{
    /// <summary>One item stack of a reward, fee, prize or wager set.</summary>
    public class RewardItem
    {
        public string Code { get; set; }
        public int Quantity { get; set; }
    }

    /// <summary>Item sets written as "CODE:N,CODE:N", the form messages and event files carry.</summary>
    public static class ItemSetUtil
    {
        /// <summary>The items of a packed set; empty, never null, for null or "". A code may hold a
        /// domain colon ("game:x:3"), so the count follows the last one; a missing count is 1 and
        /// entries with none above zero are left out.</summary>
        public static List<RewardItem> Parse(string packed)
        {
            var items = new List<RewardItem>();
            if (string.IsNullOrWhiteSpace(packed)) return items;
            foreach (var part in packed.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0))
            {
                int colon = part.LastIndexOf(':');
                bool counted = colon > 0 && int.TryParse(part.Substring(colon + 1), out _);
                int quantity = counted ? int.Parse(part.Substring(colon + 1)) : 1;
                string code = counted ? part.Substring(0, colon) : part;
                if (quantity > 0 && code.Length > 0) items.Add(new RewardItem { Code = code, Quantity = quantity });
            }
            return items;
        }

        public static string Pack(List<RewardItem> items) =>
            items == null ? "" : string.Join(",", items.Where(i => !string.IsNullOrEmpty(i.Code) && i.Quantity > 0).Select(i => i.Code + ":" + i.Quantity));
    }

    /// <summary>Rule changes a duel is fought with, carried as their codes.</summary>
    public static class EventMutators
    {
        /// <summary>The mutators as one line, or null when there are none.</summary>
        public static string Describe(string[] mutators)
        {
            var named = mutators?.Where(m => !string.IsNullOrWhiteSpace(m)).ToArray();
            return named == null || named.Length == 0 ? null : string.Join(", ", named);
        }
    }

    /// <summary>One placement's reward in an event's reward settings.</summary>
    public class RewardTier
    {
        public int Place;
        public string Items;
    }

    /// <summary>
    /// An event file's "rewards" section, field for field as EventRewardConfigMsg carries it:
    /// the tri-states are 0 inherit, 1 on, 2 off; MinMatchSeconds -1 inherits the server's.
    /// </summary>
    public class EventRewards
    {
        public string WinnerItems = "";
        /// <summary>When set, these replace WinnerItems, place 1 first.</summary>
        public List<RewardTier> Placement = new List<RewardTier>();
        public int Participation;
        public string ParticipationItems = "";
        public string EntryFeeItems = "";
        /// <summary>Percent of the entry-fee pot the server keeps.</summary>
        public int EntryFeeRake;
        public int MinMatchSeconds = -1;
        public int RateCapExempt;
        public int SeparateRewardCap;
    }
}
