/*
 * Keeps on the client the most recent message of each server-to-client kind, and gives the panel
 * one call per request it can send. The constructor uses reflection to run the generic Listen<T>
 * for every type in lanlara.MessageTypes. Each channel handler then stores its message in a
 * Latest<T> holder, created on first use and keyed by type, and raises that holder's Changed. Some
 * holders are chained further in the constructor: loadout lists are split by their Kind, place
 * edit results are raised again as an event, and duel prompts and closes keep PendingDuel up to
 * date. The Send and Request methods only build a message and pass it to the channel; any reply
 * arrives later through these same holders.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Vintagestory.API.Client;

namespace lanlara.src.Network
{
    /// <summary>The last message of one kind the server sent; null until the first arrives.</summary>
    public class Latest<T> where T : class
    {
        /// <summary>
        /// Each Set replaces the whole value, so readers see only the newest message of the kind
        /// and never a merge of older ones.
        /// </summary>
        public T Value { get; private set; }

        /// <summary>Raised after every new message of this kind.</summary>
        public event Action Changed;

        /// <summary>
        /// Value is stored before Changed is raised, so a subscriber that reads Value inside its
        /// handler already sees the new message.
        /// </summary>
        internal void Set(T value)
        {
            Value = value;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// The client's side of the mod's channel: keeps the last message of each kind the server
    /// sends and sends the client's requests.
    /// </summary>
    public class ClientNetworkHandler
    {
        private readonly IClientNetworkChannel channel;
        /// <summary>
        /// Maps a message Type to its Latest&lt;T&gt;, stored as object. Only Last&lt;T&gt; adds
        /// entries, always under typeof(T) with a Latest&lt;T&gt;, so its cast back cannot fail.
        /// </summary>
        private readonly Dictionary<Type, object> latest = new Dictionary<Type, object>();
        /// <summary>
        /// Keyed by the lowercased kind, so lists of different kinds live side by side even though
        /// they arrive as the same message type.
        /// </summary>
        private readonly Dictionary<string, Latest<LoadoutListMsg>> itemSets = new Dictionary<string, Latest<LoadoutListMsg>>();

        public ClientNetworkHandler(IClientNetworkChannel channel)
        {
            this.channel = channel;
            // Reflection is used because Listen<T> needs a type argument at compile time, while
            // MessageTypes supplies Type values at run time. nameof keeps the lookup in step if
            // the private method is renamed.
            var listen = typeof(ClientNetworkHandler).GetMethod(nameof(Listen), BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (var type in lanlara.MessageTypes) listen.MakeGenericMethod(type).Invoke(this, null);

            // Loadout and outfit lists share one message; each kind keeps its own last list.
            Last<LoadoutListMsg>().Changed += () => ItemSetList(Last<LoadoutListMsg>().Value.Kind).Set(Last<LoadoutListMsg>().Value);
            // Raises the event with the message just stored, so listeners get it without reading
            // the holder.
            Last<PlaceOperationResultMsg>().Changed += () => PlaceOperationResult?.Invoke(Last<PlaceOperationResultMsg>().Value);
            // A newer prompt replaces the pending one; a close clears it only when it names it.
            Last<DuelPromptMsg>().Changed += () =>
            {
                // The new prompt overwrites any pending one whatever its id, and the earlier
                // challenge then has no prompt left here to answer it from.
                PendingDuel = Last<DuelPromptMsg>().Value;
                OnDuelPromptChanged?.Invoke();
            };
            Last<DuelClosedMsg>().Changed += () =>
            {
                // Ids are compared so that a close for an older challenge cannot clear a newer
                // one. For example, with challenge 7 pending, a close naming 6 is ignored and only
                // a close naming 7 clears it.
                if (PendingDuel == null || PendingDuel.ChallengeId != Last<DuelClosedMsg>().Value.ChallengeId) return;
                PendingDuel = null;
                OnDuelPromptChanged?.Invoke();
            };
        }

        /// <summary>
        /// Every incoming message of kind T is routed into the shared holder, so storing and
        /// notifying happen in one place.
        /// </summary>
        private void Listen<T>() where T : class => channel.SetMessageHandler<T>(msg => Last<T>().Set(msg));

        /// <summary>The holder of the last message of a kind.</summary>
        public Latest<T> Last<T>() where T : class
        {
            // Creating the holder on the first request lets panel code subscribe to Changed before
            // any message has arrived; the channel handler later calls Set on this same instance.
            if (!latest.TryGetValue(typeof(T), out var holder)) latest[typeof(T)] = holder = new Latest<T>();
            return (Latest<T>)holder;
        }

        /// <summary>Sends any message of the mod's channel to the server.</summary>
        public void Send<T>(T message) => channel.SendPacket(message);

        // ---- what the panel reads ----
        public Latest<PlaceListMsg> PlaceList => Last<PlaceListMsg>();
        /// <summary>
        /// These properties return the same instances as Last&lt;T&gt;, so a subscription made
        /// through either one is shared.
        /// </summary>
        public Latest<PlatformEditStateMsg> PlatformEditState => Last<PlatformEditStateMsg>();
        public Latest<TemplateListMsg> TemplateList => Last<TemplateListMsg>();
        public Latest<TplSessionStateMsg> TplSession => Last<TplSessionStateMsg>();
        public Latest<SchematicListMsg> SchematicList => Last<SchematicListMsg>();
        public Latest<AdminEventListMsg> AdminEventList => Last<AdminEventListMsg>();
        public Latest<ScheduleStateMsg> ScheduleState => Last<ScheduleStateMsg>();
        public Latest<RewardLimitsMsg> RewardLimits => Last<RewardLimitsMsg>();
        public Latest<EventRewardConfigMsg> EventRewardConfig => Last<EventRewardConfigMsg>();
        public Latest<TournamentListMsg> TournamentList => Last<TournamentListMsg>();
        public Latest<TournamentBracketMsg> TournamentBracket => Last<TournamentBracketMsg>();

        /// <summary>The last set list of a kind ("loadout" or "outfit"; null is "loadout").</summary>
        public Latest<LoadoutListMsg> ItemSetList(string kind)
        {
            // Null becomes "loadout" and case is folded, so "Outfit" and "outfit" share one holder
            // and a message with no Kind lands under "loadout".
            kind = (kind ?? "loadout").ToLowerInvariant();
            if (!itemSets.TryGetValue(kind, out var holder)) itemSets[kind] = holder = new Latest<LoadoutListMsg>();
            return holder;
        }

        /// <summary>Raised with every place edit's result.</summary>
        public event Action<PlaceOperationResultMsg> PlaceOperationResult;

        /// <summary>The duel challenge waiting for this player's answer, or null.</summary>
        public DuelPromptMsg PendingDuel { get; private set; }

        /// <summary>Raised whenever PendingDuel is set or cleared.</summary>
        public event Action OnDuelPromptChanged;

        /// <summary>Answers the pending challenge; nothing when there is none.</summary>
        public void SendDuelAnswer(bool accept)
        {
            // With no prompt pending, nothing is sent and no event is raised.
            if (PendingDuel == null) return;
            Send(new DuelResponseMsg { ChallengeId = PendingDuel.ChallengeId, Accept = accept });
            // The prompt is cleared as soon as the answer is sent, without waiting for the server.
            // A later close for the same id then finds PendingDuel null and the check in the close
            // handler returns early.
            PendingDuel = null;
            OnDuelPromptChanged?.Invoke();
        }

        // ---- places ----
        public void RequestPlaceList() => Send(new RequestPlaceListMsg());
        public void SendTeleportToPlace(long placeId) => Send(new TeleportToPlaceMsg { PlaceId = placeId });
        public void SendAddSpawnPoint(long placeId) => Send(new AddSpawnPointMsg { PlaceId = placeId });
        public void SendTogglePlace(long placeId) => Send(new TogglePlaceMsg { PlaceId = placeId });
        public void SendMoveSpawnPoint(long placeId, int index) => Send(new MoveSpawnPointMsg { PlaceId = placeId, Index = index });
        /// <summary>
        /// This message names the position SpawnIndex, while the move message above calls it Index.
        /// </summary>
        public void SendRemoveSpawnPoint(long placeId, int index) => Send(new RemoveSpawnPointMsg { PlaceId = placeId, SpawnIndex = index });
        public void SendRemovePlaceWithRestore(long placeId) => Send(new RemovePlaceWithRestoreMsg { PlaceId = placeId });

        /// <summary>Two marked corners in any order; the server sorts them into min and max.</summary>
        public void SendSetPlaceBounds(long placeId, int x1, int y1, int z1, int x2, int y2, int z2, bool generateSpawns) =>
            Send(new SetPlaceBoundsMsg
            {
                PlaceId = placeId, GenerateSpawns = generateSpawns,
                BoundsMinX = x1, BoundsMinY = y1, BoundsMinZ = z1, BoundsMaxX = x2, BoundsMaxY = y2, BoundsMaxZ = z2
            });

        /// <summary>A new place; the corners are used only with useBounds.</summary>
        public void SendCreatePlace(string name, string[] types, bool useBounds, int x1, int y1, int z1, int x2, int y2, int z2, bool autoSpawns) =>
            Send(new CreatePlaceMsg
            {
                Name = name, Types = types, UseBounds = useBounds, NoAutoSpawns = !autoSpawns,
                BoundsMinX = x1, BoundsMinY = y1, BoundsMinZ = z1, BoundsMaxX = x2, BoundsMaxY = y2, BoundsMaxZ = z2
            });

        public void SendSetCtfPost(long placeId, int team) => Send(new SetCtfPostMsg { PlaceId = placeId, Team = team });
        public void SendClearCtfPosts(long placeId) => Send(new ClearCtfPostsMsg { PlaceId = placeId });
        public void SendSetKothHill(long placeId, float radius, float height) => Send(new SetKothHillMsg { PlaceId = placeId, Radius = radius, Height = height });
        public void SendSetParkourCheckpoint(long placeId, int index, bool isFinish) => Send(new SetParkourCheckpointMsg { PlaceId = placeId, Index = index, IsFinish = isFinish });
        public void SendSetHgZone(long placeId, float radius) => Send(new SetHgZoneMsg { PlaceId = placeId, Radius = radius });
        public void SendAddHgLoot(long placeId, string tier) => Send(new AddHgLootMsg { PlaceId = placeId, Tier = tier });
        public void SendRemoveHgLoot(long placeId, int index) => Send(new RemoveHgLootMsg { PlaceId = placeId, Index = index });
        public void SendSetHgLootTier(long placeId, int index, string tier) => Send(new SetHgLootTierMsg { PlaceId = placeId, Index = index, Tier = tier });
        public void SendClearHgLoot(long placeId) => Send(new ClearHgLootMsg { PlaceId = placeId });
        public void SendListHgLoot(long placeId) => Send(new ListHgLootMsg { PlaceId = placeId });
        public void SendAddMmPickup(long placeId) => Send(new AddMmPickupMsg { PlaceId = placeId });
        public void SendRemoveMmPickup(long placeId, int index) => Send(new RemoveMmPickupMsg { PlaceId = placeId, Index = index });
        public void SendClearMmPickups(long placeId) => Send(new ClearMmPickupsMsg { PlaceId = placeId });
        public void SendListMmPickups(long placeId) => Send(new ListMmPickupsMsg { PlaceId = placeId });

        // ---- spleef ----
        public void SendPlatformEditStart(long placeId) => Send(new PlatformEditStartMsg { PlaceId = placeId });
        public void SendPlatformEditStop(long placeId, bool save) => Send(new PlatformEditStopMsg { PlaceId = placeId, Save = save });
        public void SendPlatformFillShape(long placeId, bool circle, int radius, string blockCode) =>
            Send(new PlatformFillShapeMsg { PlaceId = placeId, Circle = circle, Radius = radius, BlockCode = blockCode });
        public void SendPlatformFloodFill(long placeId, int maxRadius, string blockCode) =>
            Send(new PlatformFloodFillMsg { PlaceId = placeId, MaxRadius = maxRadius, BlockCode = blockCode });
        public void SendSetCagePos(long placeId, int width, int depth, int height, string block) =>
            Send(new SetCagePosMsg { PlaceId = placeId, Width = width, Depth = depth, Height = height, Block = block });
        public void SendClearCagePos(long placeId) => Send(new ClearCagePosMsg { PlaceId = placeId });

        // ---- templates and schematics ----
        public void RequestTemplateList() => Send(new RequestTemplateListMsg());
        public void SendPlaceTemplate(string templateCode) => Send(new PlaceTemplateMsg { TemplateCode = templateCode });
        /// <summary>
        /// templateCode may be left out; it is then sent as null.
        /// </summary>
        public void SendTplAction(TplAction action, string templateCode = null) => Send(new TplActionMsg { Action = action, TemplateCode = templateCode });
        public void RequestSchematicList() => Send(new RequestSchematicListMsg());
        public void SendCreateTemplateFromSchematic(string schematicName, string templateCode, string[] placeTypes, bool onDemand) =>
            Send(new CreateTemplateFromSchematicMsg { SchematicName = schematicName, TemplateCode = templateCode, PlaceTypes = placeTypes, OnDemand = onDemand });

        // ---- loadouts and outfits ----
        public void RequestLoadoutList(string kind) => Send(new RequestLoadoutListMsg { Kind = kind });
        /// <summary>
        /// The codes and quantities go as two separate arrays, exactly as the caller passes them.
        /// </summary>
        public void SendSaveLoadout(string eventCode, string setName, string[] itemCodes, int[] quantities, string kind) =>
            Send(new SaveLoadoutMsg { EventCode = eventCode, SetName = setName, ItemCodes = itemCodes, ItemQuantities = quantities, Kind = kind });
        public void SendDeleteLoadoutSet(string eventCode, string setName, string kind) => Send(new DeleteLoadoutSetMsg { EventCode = eventCode, SetName = setName, Kind = kind });
        public void SendImportInlineSets(string eventCode, string kind) => Send(new ImportInlineSetsMsg { EventCode = eventCode, Kind = kind });

        // ---- events, scheduler, rewards ----
        public void RequestAdminEventList() => Send(new RequestAdminEventListMsg());
        /// <summary>
        /// The server flips the event's current switch rather than setting a value, so sending this
        /// twice restores the first state; the server then answers with a fresh event list.
        /// </summary>
        public void SendToggleEventEnabled(string code) => Send(new ToggleEventEnabledMsg { Code = code });
        public void RequestScheduleState() => Send(new RequestScheduleStateMsg());
        /// <summary>
        /// One message serves many actions. The server reads IntValue as the interval in minutes
        /// for ScheduleInterval and passes it to the scheduler for OpenSignup. The bot match
        /// handler reads it as the number of bot sides and reads BotMode to decide where the admin
        /// goes.
        /// </summary>
        public void SendAdminAction(AdminAction action, string eventCode, int intValue, BotMatchMode botMode) =>
            Send(new AdminActionMsg { Action = action, EventCode = eventCode, IntValue = intValue, BotMode = botMode });
        public void SendRequestEventRewardConfig(string eventCode) => Send(new RequestEventRewardConfigMsg { EventCode = eventCode });
        /// <summary>
        /// The message type the server sends is the one sent back for saving. The server answers
        /// with the saved settings, which arrive in EventRewardConfig.
        /// </summary>
        public void SendSaveEventRewardConfig(EventRewardConfigMsg msg) => Send(msg);
        public void SendRequestRewardLimits() => Send(new RequestRewardLimitsMsg());
        public void SendSaveRewardLimits(RewardLimitsMsg msg) => Send(msg);

        // ---- tournaments ----
        public void RequestTournamentList(bool includeHistory) => Send(new RequestTournamentListMsg { IncludeHistory = includeHistory });
        public void RequestTournamentBracket(long tournamentId) => Send(new RequestTournamentBracketMsg { TournamentId = tournamentId });
        public void SendTournamentAdminAction(TournamentAdminActionMsg msg) => Send(msg);
    }
}
