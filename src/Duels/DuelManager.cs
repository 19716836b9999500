using System;
using System.Collections.Generic;
using System.Linq;
using lanlara.src.EventManagers;
using lanlara.src.EventManagers.events;
using lanlara.src.Network;
using lanlara.src.QueueManagers;
using lanlara.src.Scoring;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace lanlara.src.Duels
{
    /// <summary>
    /// Challenges from one player to another: the prompt, the answer or its timeout, the duel
    /// as a match of the chosen event, and the wagers, which go into its pot for the winner.
    /// </summary>
    public class DuelManager
    {
        /// <summary>Seconds of game time a challenge waits for an answer.</summary>
        public const float TimeoutSeconds = 30;
        /// <summary>The event a challenge without one is fought as.</summary>
        public const string DefaultEventCode = "Dueling";

        private class PendingChallenge
        {
            public long Id;
            public string ChallengerUid;
            public string TargetUid;
            public CANEvent Event;
            public List<RewardItem> Wager;
        }

        private readonly CANEventManager manager;
        private readonly IRewardPayout payout;
        private readonly Dictionary<long, PendingChallenge> pending = new Dictionary<long, PendingChallenge>();
        private long nextId = 1;

        public DuelManager(CANEventManager manager)
        {
            this.manager = manager;
            payout = new RewardPayout(manager.sapi);
        }

        private static void Tell(IServerPlayer player, string text) => player?.SendMessage(GlobalConstants.GeneralChatGroup, text, EnumChatType.Notification);

        private IServerPlayer Online(string uid) =>
            manager.sapi.World.PlayerByUid(uid) is IServerPlayer p && p.ConnectionState == EnumClientState.Playing ? p : null;

        private bool Busy(IServerPlayer player) => manager.IsBusy(player.PlayerUID);

        /// <summary>A challenge to the named online player who is free; a wager must be in the
        /// challenger's inventory. The target gets the prompt with their record against the challenger.</summary>
        public void Challenge(IServerPlayer challenger, DuelChallengeMsg msg)
        {
            var target = manager.sapi.World.AllOnlinePlayers.OfType<IServerPlayer>()
                .FirstOrDefault(p => string.Equals(p.PlayerName, msg.TargetName?.Trim(), StringComparison.OrdinalIgnoreCase));
            var ev = manager.FindEvent(string.IsNullOrWhiteSpace(msg.EventCode) ? DefaultEventCode : msg.EventCode);
            var wager = msg.Kind == DuelKind.Wager ? ItemSetUtil.Parse(msg.WagerItems) : new List<RewardItem>();
            string refusal = target == null ? $"{msg.TargetName} is not online."
                : target.PlayerUID == challenger.PlayerUID ? "You cannot challenge yourself."
                : Busy(target) ? $"{target.PlayerName} is already queued or in a match."
                : Busy(challenger) ? "You are already queued or in a match."
                : ev == null ? $"There is no event '{msg.EventCode}'."
                : msg.Kind == DuelKind.Wager && wager.Count == 0 ? "Name the items you wager."
                : !InventoryUtil.Holds(challenger, wager) ? "You do not carry the wager."
                : null;
            if (refusal != null) { Tell(challenger, refusal); return; }

            var challenge = new PendingChallenge { Id = nextId++, ChallengerUid = challenger.PlayerUID, TargetUid = target.PlayerUID, Event = ev, Wager = wager };
            pending[challenge.Id] = challenge;
            var record = manager.HeadToHead.Get(target.PlayerUID, challenger.PlayerUID);
            manager.NetworkHandler.Send(new DuelPromptMsg
            {
                ChallengeId = challenge.Id,
                ChallengerName = challenger.PlayerName,
                Kind = msg.Kind,
                SideSize = 1,
                TimeoutSeconds = TimeoutSeconds,
                WagerItems = ItemSetUtil.Pack(wager),
                EventCode = ev.Code,
                YourWinsVsChallenger = record.Wins,
                ChallengerWinsVsYou = record.Losses,
                DrawsVsChallenger = record.Draws,
                Mutators = msg.Mutators
            }, target);
            Tell(challenger, $"Challenge sent to {target.PlayerName}.");
            manager.sapi.Event.RegisterCallback(_ => Expire(challenge.Id), (int)(TimeoutSeconds * 1000));
        }

        private void Expire(long id)
        {
            if (!pending.Remove(id, out var challenge)) return;
            Close(challenge);
            Tell(Online(challenge.ChallengerUid), $"{manager.NameOf(challenge.TargetUid)} did not answer your challenge.");
        }

        private void Close(PendingChallenge challenge)
        {
            if (Online(challenge.TargetUid) is IServerPlayer target) manager.NetworkHandler.Send(new DuelClosedMsg { ChallengeId = challenge.Id }, target);
        }

        /// <summary>
        /// The target's answer (anyone else's is ignored). Accepting takes both wagers and starts
        /// the duel, one side each; it is refused when either is busy or lacks the wager.
        /// </summary>
        public void Respond(IServerPlayer player, DuelResponseMsg msg)
        {
            if (!pending.TryGetValue(msg.ChallengeId, out var challenge) || challenge.TargetUid != player.PlayerUID) return;
            pending.Remove(challenge.Id);
            Close(challenge);
            var challenger = Online(challenge.ChallengerUid);
            if (!msg.Accept)
            {
                Tell(challenger, $"{player.PlayerName} declined your duel.");
                return;
            }

            var wager = challenge.Wager;
            string refusal = challenger == null ? "The challenger is no longer online."
                : Busy(player) || Busy(challenger) ? "One of you is already queued or in a match."
                : !InventoryUtil.Holds(player, wager) ? $"{player.PlayerName} does not carry the wager."
                : !InventoryUtil.TryTake(challenger, wager) ? $"{challenger.PlayerName} no longer carries the wager."
                : null;
            if (refusal != null)
            {
                Tell(player, refusal);
                Tell(challenger, refusal);
                return;
            }
            InventoryUtil.TryTake(player, wager);

            var lineup = new TeamAssembly();
            foreach (var uid in new[] { challenge.ChallengerUid, challenge.TargetUid })
                lineup.AddTeam(new List<Registration> { new Registration(challenge.Event, new List<string> { uid }) });
            var match = manager.StartMatch(challenge.Event, lineup, MatchStartSource.External);
            if (match == null)
            {
                payout.GiveAll(challenger, wager);
                payout.GiveAll(player, wager);
                Tell(player, "There is no free place for the duel.");
                Tell(challenger, "There is no free place for the duel.");
                return;
            }
            // The match pays its pot to the winner; a void or drawn one refunds or forfeits it as the config says.
            if (wager.Count > 0) match.Pot[challenge.ChallengerUid] = match.Pot[challenge.TargetUid] = wager;
        }
    }
}
