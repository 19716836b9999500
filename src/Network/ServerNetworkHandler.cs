/*
 * Connects the mod's network channel to the event manager on the server side. The constructor
 * stores the server API, manager and channel, then registers every handler. The core join, leave,
 * list and admin ones come first, followed by each area's partial registration method; a partial
 * method no part implements does nothing when called. On sets a plain handler, and OnAdmin wraps
 * one in a privilege check. Join and leave requests reply in chat on failure and always resend the
 * player's event list, which also carries reward fields filled per player.
 */
using System.Collections.Generic;
using System.Linq;
using lanlara.src.EventManagers;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace lanlara.src.Network
{
    /// <summary>
    /// The server's side of the mod's channel: handles what clients send (admin messages only
    /// from admins) and sends to players and to a match's players. Each area's handlers are in a
    /// part of their own.
    /// </summary>
    public partial class ServerNetworkHandler
    {
        /// <summary>
        /// Used for player lookup, game time and logging.
        /// </summary>
        private readonly ICoreServerAPI sapi;
        /// <summary>
        /// Source of events, queues, running matches, names and stores for every reply.
        /// </summary>
        private readonly CANEventManager manager;
        /// <summary>
        /// Every handler is set on and every packet sent through this channel.
        /// </summary>
        private readonly IServerNetworkChannel channel;

        /// <summary>
        /// Handlers are registered as soon as the handler is built, so the channel must already be
        /// set up for these message types.
        /// </summary>
        public ServerNetworkHandler(ICoreServerAPI sapi, CANEventManager manager, IServerNetworkChannel channel)
        {
            this.sapi = sapi;
            this.manager = manager;
            this.channel = channel;

            On<RequestEventListMsg>((player, msg) => SendEventList(player));
            On<JoinEventRequestMsg>(OnJoinEvent);
            On<LeaveEventRequestMsg>(OnLeaveEvent);
            // One admin message type carries two paths; BotMatch is split off before the general
            // action handler.
            OnAdmin<AdminActionMsg>((player, msg) =>
            {
                if (msg.Action == AdminAction.BotMatch) HandleBotMatch(player, msg);
                else HandleAdminAction(player, msg);
            });
            // Each of these is empty unless another part of the class implements it.
            RegisterPlaceHandlers();
            RegisterModeHandlers();
            RegisterResultHandlers();
            RegisterAdminHandlers();
            RegisterLoadoutHandlers();
            RegisterTournamentHandlers();
            RegisterDuelHandlers();
        }

        // Each area registers its handlers in its own part.
        partial void RegisterPlaceHandlers();
        /// <summary>
        /// Declaring these here lets the constructor call them whether or not an area's part
        /// defines them.
        /// </summary>
        partial void RegisterModeHandlers();
        partial void RegisterResultHandlers();
        partial void RegisterAdminHandlers();
        partial void RegisterLoadoutHandlers();
        partial void RegisterTournamentHandlers();
        partial void RegisterDuelHandlers();
        /// <summary>AdminActionMsg BotMatch.</summary>
        partial void HandleBotMatch(IServerPlayer admin, AdminActionMsg msg);
        /// <summary>Every other AdminActionMsg.</summary>
        partial void HandleAdminAction(IServerPlayer admin, AdminActionMsg msg);
        /// <summary>A player has just been queued with this registration.</summary>
        partial void OnJoined(IServerPlayer player, QueueManagers.Registration registration);

        /// <summary>
        /// Admin means holding the controlserver privilege; OnAdmin and the tournament Visible
        /// check both use this.
        /// </summary>
        public static bool IsAdmin(IPlayer player) => player.HasPrivilege(Privilege.controlserver);

        /// <summary>
        /// Registers the handler for messages of type T.
        /// </summary>
        private void On<T>(NetworkClientMessageHandler<T> handler) => channel.SetMessageHandler(handler);

        /// <summary>An admin message from anyone else is dropped and logged.</summary>
        private void OnAdmin<T>(NetworkClientMessageHandler<T> handler) => channel.SetMessageHandler<T>((player, msg) =>
        {
            // The message is dropped without any reply to the sender; only the server log records
            // it.
            if (IsAdmin(player)) handler(player, msg);
            else sapi.World.Logger.Warning("[lanlara] {0} sent the admin message {1} without the privilege; ignored.", player.PlayerName, typeof(T).Name);
        });

        /// <summary>
        /// params lets one call reach a single player or an array of them.
        /// </summary>
        public void Send<T>(T message, params IServerPlayer[] players) => channel.SendPacket(message, players);

        /// <summary>To the match's players and spectators.</summary>
        public void SendToMatch<T>(RunningEvent match, T message) => channel.SendPacket(message, match.Recipients());

        /// <summary>
        /// Sent as a notification into the general chat group.
        /// </summary>
        private static void Tell(IServerPlayer player, string text) => player.SendMessage(GlobalConstants.GeneralChatGroup, text, EnumChatType.Notification);

        /// <summary>
        /// OnJoined runs only when TryJoin succeeded and a registration can be found for the
        /// player. The list is resent in every case so the client's queued flag updates.
        /// </summary>
        private void OnJoinEvent(IServerPlayer player, JoinEventRequestMsg msg)
        {
            if (!manager.TryJoin(player, msg.EventCode, msg.LoadoutSet, out var reason)) Tell(player, reason);
            else if (manager.RegistrationOf(player.PlayerUID) is QueueManagers.Registration registration) OnJoined(player, registration);
            SendEventList(player);
        }

        /// <summary>
        /// Leaving an event the player is not in only produces a chat message; the list is still
        /// resent.
        /// </summary>
        private void OnLeaveEvent(IServerPlayer player, LeaveEventRequestMsg msg)
        {
            if (!manager.Leave(player, msg.EventCode)) Tell(player, "You are not in that event.");
            SendEventList(player);
        }

        /// <summary>Every event with its running match (if any), whether the player waits for it,
        /// and how many wait or play.</summary>
        public void SendEventList(IServerPlayer player)
        {
            // The player's single registration, if any, is used to mark which event they wait for.
            var mine = manager.RegistrationOf(player.PlayerUID);
            // Rows are sorted by event code. Each row takes the first running match with that code
            // from a fresh snapshot.
            var entries = manager.Events.Values.OrderBy(e => e.Code).Select(ev =>
            {
                // Without a match, the row shows SearchingForLocation and counts queued players.
                var match = manager.RunningEventsSnapshot().FirstOrDefault(m => m.Event.Code == ev.Code);
                // For example, queued parties of 2 and 1 players make CurrentPlayers 3. With a
                // match, only participants still active are counted.
                var queued = manager.Queued(ev.Code).ToList();
                return new EventListEntryMsg
                {
                    GameModeCode = ev.Code,
                    Category = ev.Category,
                    ArenaName = match?.Place.Name,
                    EventId = match?.Id ?? 0,
                    State = match?.EventState ?? EventState.SearchingForLocation,
                    CurrentPlayers = match?.ParticipantsBefore.Count(match.IsActive) ?? queued.Sum(r => r.Uids.Count),
                    MinPlayers = ev.MinPlayers,
                    MaxPlayers = ev.MaxPlayers,
                    Rated = ev.Rated,
                    IsQueued = mine?.Event == ev,
                    LoadoutSets = LoadoutSetInfos(ev),
                    QueuedSeconds = mine?.Event == ev ? (sapi.World.ElapsedMilliseconds - mine.QueuedAtMs) / 1000.0 : 0
                };
            }).ToArray();
            // Reward fields are added after all rows are built, because they depend on the asking
            // player's reward cap.
            foreach (var entry in entries) FillRewardFields(entry, player);
            Send(new EventListMsg { Events = entries }, player);
        }

        /// <summary>One row per participant, with the team scores when the mode has teams.</summary>
        public void SendScoreboard(RunningEvent match, Dictionary<string, int> kills, Dictionary<string, int> deaths, int[] teamScores)
        {
            // A uid missing from kills or deaths counts as 0. Rows follow ParticipantsBefore, so
            // players already knocked out stay listed with Alive false.
            SendToMatch(match, new ScoreboardUpdateMsg
            {
                EventId = match.Id,
                TeamScores = teamScores,
                Entries = match.ParticipantsBefore.Select(uid => new ScoreEntryMsg
                {
                    PlayerName = match.NameOf(uid),
                    TeamId = match.TeamIndexOf(uid),
                    Kills = kills.GetValueOrDefault(uid),
                    Deaths = deaths.GetValueOrDefault(uid),
                    Alive = match.IsActive(uid)
                }).ToArray()
            });
        }

        /// <summary>
        /// A null killer marks a death without a killer, sent as "died".
        /// </summary>
        public void SendKillFeed(RunningEvent match, string killerName, string victimName) =>
            SendToMatch(match, new KillFeedMsg { EventId = match.Id, KillerName = killerName, VictimName = victimName, Method = killerName == null ? "died" : "killed" });
    }
}
