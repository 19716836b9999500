/*
 * Contract for giving a server player either a list of reward items or one item code with a
 * quantity, each returning a bool.
 */
using System.Collections.Generic;
using lanlara.src.EventManagers.events;
using Vintagestory.API.Server;

namespace lanlara.src.Scoring
{
    public interface IRewardPayout
    {
        bool GiveAll(IServerPlayer player, List<RewardItem> items);

        bool GiveReward(IServerPlayer player, string itemCode, int quantity);
    }
}
