using System;
using System.Collections.Generic;
using System.Linq;
using lanlara.src.Bots;
using lanlara.src.EventManagers;
using lanlara.src.EventManagers.events;
using lanlara.src.QueueManagers;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace lanlara.src.Scoring
{
    /// <summary>A player's rate-cap bucket: rewards left, as of a moment.</summary>
    public class RateBucket
    {
        public double Tokens;
        public long AtUnix;
    }

    public class RewardCapFile
    {
        /// <summary>"uid" (one budget) or "uid|eventcode" (an event's own budget) -> bucket.</summary>
        public Dictionary<string, RateBucket> Buckets = new Dictionary<string, RateBucket>();
    }

    /// <summary>
    /// Pays a finished match: winner items or placement tiers, the entry-fee pot less the rake,
    /// participation items; keeps each player's reward rate cap (saved) and the entry fees.
    /// </summary>
    public class RewardDistributor : JsonFileStore<RewardCapFile>
    {
        private readonly ICoreServerAPI sapi;
        private readonly Config config;
        private readonly IRewardPayout payout;
        /// <summary>What each match's players get once they are back: a player's inventory is
        /// restored (replaced) on leaving the match, so nothing is given before that.</summary>
        private readonly Dictionary<long, List<(string Uid, List<RewardItem> Items)>> owed = new Dictionary<long, List<(string, List<RewardItem>)>>();

        public RewardDistributor(CANEventManager manager, IRewardPayout payout) : base(manager.sapi, "rewardcaps.json", "rewardcaps.json")
        {
            sapi = manager.sapi;
            config = manager.Config;
            this.payout = payout;
            manager.MatchEnded += OnMatchEnded;
        }

        /// <summary>The event's items, else the server's one default item (none when unset).</summary>
        private static List<RewardItem> ItemsOr(string packed, string code, int quantity)
        {
            var items = ItemSetUtil.Parse(packed);
            if (items.Count == 0 && !string.IsNullOrWhiteSpace(code) && quantity > 0) items.Add(new RewardItem { Code = code, Quantity = quantity });
            return items;
        }

        public List<RewardItem> WinnerItemsOf(CANEvent ev) => ItemsOr(ev.Rewards.WinnerItems, config.winnerItemCode, config.winnerQuantity);

        /// <summary>Empty when the event does not pay participation (tri-state, inherit = config).</summary>
        public List<RewardItem> ParticipationItemsOf(CANEvent ev)
        {
            var r = ev.Rewards;
            bool pays = r.Participation == 0 ? config.participation : r.Participation == 1;
            return pays ? ItemsOr(r.ParticipationItems, config.participationItemCode, config.participationQuantity) : new List<RewardItem>();
        }

        private IServerPlayer Online(string uid) =>
            BotIdentity.IsBot(uid) ? null : sapi.World.PlayerByUid(uid) is IServerPlayer p && p.ConnectionState == EnumClientState.Playing ? p : null;

        private void Owe(RunningEvent match, string uid, List<RewardItem> items)
        {
            if (!owed.TryGetValue(match.Id, out var list)) owed[match.Id] = list = new List<(string, List<RewardItem>)>();
            list.Add((uid, items));
        }

        /// <summary>
        /// Nothing for a throwaway run. Under the minimum length only participation is paid (the
        /// fee pot stays for <see cref="OnMatchEnded"/>); otherwise each player placed in a tier gets
        /// it (when the event has tiers and the result a ranking), else each winner the winner
        /// items, as far as the rate cap allows, and the winners share the pot.
        /// </summary>
        public void DistributeRewards(RunningEvent runningEvent, MatchResult result)
        {
            if (runningEvent.SuppressRating) return;
            var ev = runningEvent.Event;
            var tiers = ev.Rewards.Placement ?? new List<RewardTier>();
            bool byPlace = tiers.Count > 0 && result.Ranking != null;
            if (!RewardResolver.BelowContributionGate(ev, config, runningEvent.ElapsedSeconds, out _))
            {
                foreach (var uid in runningEvent.ParticipantsBefore)
                {
                    int place = byPlace ? result.Ranking.FindIndex(b => b.Contains(uid)) + 1 : 0;
                    var items = byPlace ? ItemSetUtil.Parse(tiers.FirstOrDefault(t => t.Place == place)?.Items)
                        : result.Won(uid) ? WinnerItemsOf(ev) : null;
                    var player = Online(uid);
                    if (player == null || items == null || items.Count == 0) continue;
                    if (!TryTakeRewardSlot(uid, ev))
                    {
                        player.SendMessage(GlobalConstants.GeneralChatGroup, "You have reached the reward limit; this win pays nothing.", EnumChatType.Notification);
                        continue;
                    }
                    Owe(runningEvent, uid, items);
                }
                PayPot(runningEvent, result);
            }
            var participation = ParticipationItemsOf(ev);
            if (participation.Count == 0) return;
            foreach (var uid in runningEvent.ParticipantsBefore.Where(u => !result.Won(u) && !runningEvent.Roster.IsPreStartDropout(u)))
                if (Online(uid) != null) Owe(runningEvent, uid, participation);
        }

        /// <summary>The pot less the rake, split evenly over the winning players (the first ones
        /// get the odd items). Left alone when no player won.</summary>
        private void PayPot(RunningEvent match, MatchResult result)
        {
            var winners = match.ParticipantsBefore.Where(u => result.Won(u) && Online(u) != null).ToList();
            if (match.Pot.Count == 0 || winners.Count == 0) return;
            int keep = 100 - Math.Clamp(match.Event.Rewards.EntryFeeRake, 0, 100);
            foreach (var item in match.Pot.Values.SelectMany(i => i).GroupBy(i => i.Code))
            {
                int total = item.Sum(i => i.Quantity) * keep / 100;
                for (int w = 0; w < winners.Count; w++)
                {
                    int share = total / winners.Count + (w < total % winners.Count ? 1 : 0);
                    if (share > 0) Owe(match, winners[w], new List<RewardItem> { new RewardItem { Code = item.Key, Quantity = share } });
                }
            }
            match.Pot.Clear();
        }

        /// <summary>Pays what the match owes its players, now that they are back. A pot nobody
        /// won (a void, short or drawn match, or a throwaway run) goes back to the payers when the
        /// config refunds forfeits; a throwaway run always refunds.</summary>
        private void OnMatchEnded(RunningEvent match)
        {
            if (owed.Remove(match.Id, out var payments))
                foreach (var (uid, items) in payments)
                    if (Online(uid) is IServerPlayer player) payout.GiveAll(player, items);
            foreach (var (uid, fee) in match.Pot)
            {
                if (match.SuppressRating || config.refundForfeitOnVoid) Refund(uid, fee);
                else sapi.World.Logger.Notification("[lanlara] {0} #{1}: the entry fee of {2} is forfeit.", match.Event.Code, match.Id, uid);
            }
            match.Pot.Clear();
        }

        /// <summary>Gives a queued registration's fee back (leaving or dropping out of the queue).</summary>
        public void RefundFee(Registration registration)
        {
            if (registration.FeePaid?.Count > 0) Refund(registration.Uids[0], registration.FeePaid);
            registration.FeePaid = null;
        }

        private void Refund(string uid, List<RewardItem> items)
        {
            if (sapi.World.PlayerByUid(uid) is IServerPlayer player) payout.GiveAll(player, items);
            else sapi.World.Logger.Warning("[lanlara] Could not refund {0} to unknown player {1}.", ItemSetUtil.Pack(items), uid);
        }

        // ---- rate cap: a bucket of rateCapBurst rewards, one back every rateCapRefillHours ----

        private bool CapApplies(CANEvent ev) => config.rateCapBurst > 0 && ev.Rewards.RateCapExempt != 1;

        private string BucketKey(string uid, CANEvent ev)
        {
            int own = ev.Rewards.SeparateRewardCap;
            bool perEvent = own == 0 ? config.rateCapPerEvent : own == 1;
            return perEvent ? uid + "|" + ev.Code.ToLowerInvariant() : uid;
        }

        /// <summary>Rewards left in the bucket now (fractional while refilling).</summary>
        private double Tokens(string key)
        {
            if (!Data.Buckets.TryGetValue(key, out var bucket)) return config.rateCapBurst;
            double refillSeconds = config.rateCapRefillHours * 3600;
            if (refillSeconds <= 0) return config.rateCapBurst;
            return Math.Min(config.rateCapBurst, bucket.Tokens + (UnixTime.Now - bucket.AtUnix) / refillSeconds);
        }

        /// <summary>Takes one reward from the player's bucket; false when it is empty.</summary>
        private bool TryTakeRewardSlot(string uid, CANEvent ev)
        {
            if (!CapApplies(ev)) return true;
            lock (lockObj)
            {
                string key = BucketKey(uid, ev);
                double tokens = Tokens(key);
                if (tokens < 1) return false;
                Data.Buckets[key] = new RateBucket { Tokens = tokens - 1, AtUnix = UnixTime.Now };
                Save();
                return true;
            }
        }

        /// <summary>The player's cap for the event: whether it applies, rewards left, and seconds
        /// until the next one comes back (0 when the bucket is full).</summary>
        public (bool Active, int Remaining, double SecondsToNext) CapState(string uid, CANEvent ev)
        {
            if (!CapApplies(ev)) return (false, 0, 0);
            lock (lockObj)
            {
                double tokens = Tokens(BucketKey(uid, ev));
                double toNext = tokens >= config.rateCapBurst ? 0 : (1 - (tokens - Math.Floor(tokens))) * config.rateCapRefillHours * 3600;
                return (true, (int)Math.Floor(tokens), toNext);
            }
        }
    }
}
