using System.Collections.Generic;
using lanlara.src.EventManagers.events;
using Vintagestory.API.Server;

namespace lanlara.src.Scoring
{
    /// <summary>Pays rewards, prizes and refunds as items in the player's inventory; what does not
    /// fit drops at their feet.</summary>
    public class RewardPayout : IRewardPayout
    {
        private readonly ICoreServerAPI sapi;

        public RewardPayout(ICoreServerAPI sapi) { this.sapi = sapi; }

        public bool GiveAll(IServerPlayer player, List<RewardItem> items)
        {
            bool all = true;
            foreach (var item in items) all &= GiveReward(player, item.Code, item.Quantity);
            return all;
        }

        /// <summary>False for an unknown item code, which pays nothing.</summary>
        public bool GiveReward(IServerPlayer player, string itemCode, int quantity)
        {
            var stack = InventoryUtil.MakeStack(sapi.World, itemCode, quantity);
            if (stack == null)
            {
                sapi.World.Logger.Warning("[lanlara] Reward item '{0}' does not exist; {1} got nothing for it.", itemCode, player.PlayerName);
                return false;
            }
            InventoryUtil.Give(sapi, player, stack, "reward");
            return true;
        }
    }
}
