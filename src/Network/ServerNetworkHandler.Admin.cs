/*
 * Handles, on the server, the admin panel's requests about events, the scheduler, reward settings
 * and player access. RegisterAdminHandlers binds each message type through OnAdmin. Each handler
 * reads or changes manager state (events, AdminState, Config, Scheduler), and most changes end by
 * sending a fresh snapshot back, so the panel redraws from the server's data. Reward limits and
 * spectate grants are written to disk through AdminStateStore.SaveConfig, and event rewards
 * through the event's own Save. HandleAdminAction deals with actions that need no event before it
 * looks an event up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lanlara.src.EventManagers;
using lanlara.src.EventManagers.events;
using Vintagestory.API.Server;

namespace lanlara.src.Network
{
    /// <summary>The admin panel's server side: the event list and its switches, the scheduler and
    /// signups, force start and stop, reward settings and limits, player access.</summary>
    public partial class ServerNetworkHandler
    {
        /// <summary>Rows the player access list holds at most; the rest are only counted.</summary>
        private const int AccessListCap = 100;

        /// <summary>
        /// Request messages are answered with a snapshot. Change messages apply the change and then
        /// send the matching snapshot, except the blacklist and spectate actions, whose answer is
        /// the access list.
        /// </summary>
        partial void RegisterAdminHandlers()
        {
            OnAdmin<RequestAdminEventListMsg>((player, msg) => SendAdminEventList(player));
            OnAdmin<ToggleEventEnabledMsg>(OnToggleEventEnabled);
            OnAdmin<RequestScheduleStateMsg>((player, msg) => SendScheduleState(player));
            OnAdmin<RequestEventRewardConfigMsg>(OnRequestEventRewardConfig);
            OnAdmin<EventRewardConfigMsg>(OnSaveEventRewardConfig);
            OnAdmin<RequestRewardLimitsMsg>((player, msg) => SendRewardLimits(player));
            OnAdmin<RewardLimitsMsg>(OnSaveRewardLimits);
            OnAdmin<RequestPlayerAccessMsg>((player, msg) => SendPlayerAccess(player));
            OnAdmin<PlayerAccessActionMsg>(OnPlayerAccessAction);
        }

        /// <summary>Every event with its switch and whether it could start now.</summary>
        private void SendAdminEventList(IServerPlayer admin) => Send(new AdminEventListMsg
        {
            Events = manager.Events.Values.OrderBy(e => e.Code).Select(ev =>
            {
                var (readiness, detail) = manager.Scheduler.Readiness(ev);
                // Events are ordered by code. Readiness is worked out at the moment of sending, so
                // the panel shows whether each event could start right now.
                return new AdminEventListEntryMsg
                {
                    Code = ev.Code,
                    Category = ev.Category,
                    Enabled = manager.AdminState.IsEventEnabled(ev.Code),
                    EventPlaceTypes = ev.PlaceTypes,
                    MinPlayers = ev.MinPlayers,
                    MaxPlayers = ev.MaxPlayers,
                    Rated = ev.Rated,
                    Readiness = readiness,
                    ReadinessDetail = detail,
                    RequiredSpawns = ev.RequiredSpawns
                };
            }).ToArray()
        }, admin);

        private void OnToggleEventEnabled(IServerPlayer admin, ToggleEventEnabledMsg msg)
        {
            var ev = manager.FindEvent(msg.Code);
            // An unknown code still falls through to send the list again, so the panel refreshes
            // either way.
            if (ev == null) Tell(admin, $"There is no event '{msg.Code}'.");
            else manager.AdminState.SetEventEnabled(ev.Code, !manager.AdminState.IsEventEnabled(ev.Code));
            SendAdminEventList(admin);
        }

        partial void HandleAdminAction(IServerPlayer admin, AdminActionMsg msg)
        {
            var scheduler = manager.Scheduler;
            // The first switch covers actions that need no event and returns from each case. Only
            // the actions left over reach the event lookup below.
            switch (msg.Action)
            {
                case AdminAction.ScheduleOn:
                case AdminAction.ScheduleOff:
                    // On or off keeps the current interval. The reply reads schedulerEnabled after
                    // Configure, so it reports what was stored rather than echoing the request.
                    scheduler.Configure(msg.Action == AdminAction.ScheduleOn, manager.Config.schedulerIntervalMinutes);
                    Tell(admin, "The scheduler is " + (manager.Config.schedulerEnabled ? "on." : "off."));
                    return;
                case AdminAction.ScheduleInterval:
                    // A zero interval would take a turn every tick.
                    if (msg.IntValue < 1) { Tell(admin, "The interval is at least one minute."); return; }
                    // Only the interval changes and the on/off state is kept. For example,
                    // IntValue 15 gives "every 15 min", while 0 is refused above.
                    scheduler.Configure(manager.Config.schedulerEnabled, msg.IntValue);
                    Tell(admin, $"The scheduler runs every {msg.IntValue} min.");
                    return;
                case AdminAction.StopAll:
                    // Void: everyone gets their inventory back and no result is recorded.
                    var matches = manager.RunningEventsSnapshot();
                    // The snapshot is taken before any match is stopped, so the count reported is
                    // the number that were running when the action arrived.
                    foreach (var match in matches) match.Finish("stopped by " + admin.PlayerName, record: false);
                    Tell(admin, $"Stopped {matches.Count} match(es).");
                    return;
            }

            // An action that matches neither switch does nothing after this lookup, apart from the
            // message for an unknown code.
            var ev = manager.FindEvent(msg.EventCode);
            if (ev == null) { Tell(admin, $"There is no event '{msg.EventCode}'."); return; }
            switch (msg.Action)
            {
                case AdminAction.AnnounceEvent:
                    // TryAssemble returns the started match or null. When it fails, the reply
                    // checks the queue first and falls back to the scheduler's readiness detail
                    // only when someone is queued.
                    var started = manager.TryAssemble(ev, MatchStartSource.ForceStart);
                    Tell(admin, started != null ? $"{ev.Code} #{started.Id} is starting at {started.Place.Name}."
                        : !manager.Queued(ev.Code).Any() ? $"Nobody is queued for {ev.Code}."
                        : $"{ev.Code} cannot start: {scheduler.Readiness(ev).Detail}");
                    break;
                case AdminAction.OpenSignup:
                    // IntValue is passed to OpenSignup unchanged. A false return is reported as a
                    // signup already open.
                    Tell(admin, scheduler.OpenSignup(ev, msg.IntValue) ? $"Signup for {ev.Code} is open." : $"Signup for {ev.Code} is open already.");
                    break;
                case AdminAction.CancelSignup:
                    Tell(admin, scheduler.CancelSignup(ev, "Cancelled by an admin.") ? $"Signup for {ev.Code} cancelled." : $"No signup for {ev.Code} is open.");
                    break;
            }
        }

        private void SendScheduleState(IServerPlayer admin)
        {
            var config = manager.Config;
            var scheduler = manager.Scheduler;
            // OpenSignupCodes and OpenSignupSeconds both come from enumerating scheduler.Signups,
            // so entry i of one belongs with entry i of the other.
            Send(new ScheduleStateMsg
            {
                Enabled = config.schedulerEnabled,
                IntervalMinutes = config.schedulerIntervalMinutes,
                SecondsUntilNext = scheduler.SecondsUntilNext,
                NextEventCode = scheduler.NextEvent(false)?.Code,
                RotationCodes = config.schedulerRotation,
                MinPlayersToStart = config.schedulerMinPlayers,
                MaxConcurrentEvents = config.maxConcurrentEvents,
                OnlinePlayers = sapi.World.AllOnlinePlayers.Length,
                RunningEvents = manager.RunningEventsSnapshot().Count,
                OpenSignupCodes = scheduler.Signups.Select(s => s.Event.Code).ToArray(),
                OpenSignupSeconds = scheduler.Signups.Select(scheduler.SecondsLeft).ToArray()
            }, admin);
        }

        // ---- rewards ----

        private void OnRequestEventRewardConfig(IServerPlayer admin, RequestEventRewardConfigMsg msg)
        {
            var ev = manager.FindEvent(msg.EventCode);
            if (ev == null) Tell(admin, $"There is no event '{msg.EventCode}'.");
            else SendEventRewardConfig(admin, ev);
        }

        private void SendEventRewardConfig(IServerPlayer admin, CANEvent ev)
        {
            var rewards = ev.Rewards;
            // An empty placement list is sent as null rather than as an empty array, so the panel
            // reads null as no tiers.
            Send(new EventRewardConfigMsg
            {
                EventCode = ev.Code,
                WinnerItems = rewards.WinnerItems,
                Placement = rewards.Placement.Count == 0 ? null : rewards.Placement.Select(t => new RewardTierMsg { Place = t.Place, Items = t.Items }).ToArray(),
                Participation = rewards.Participation,
                ParticipationItems = rewards.ParticipationItems,
                EntryFeeItems = rewards.EntryFeeItems,
                EntryFeeRake = rewards.EntryFeeRake,
                MinMatchSeconds = rewards.MinMatchSeconds,
                RateCapExempt = rewards.RateCapExempt,
                SeparateRewardCap = rewards.SeparateRewardCap
            }, admin);
        }

        /// <summary>The Rewards tab's save: its encodings are the file's (tri-states 0/1/2,
        /// MinMatchSeconds -1 inherits), so they go in as sent; the saved settings go back.</summary>
        private void OnSaveEventRewardConfig(IServerPlayer admin, EventRewardConfigMsg msg)
        {
            var ev = manager.FindEvent(msg.EventCode);
            if (ev == null) { Tell(admin, $"There is no event '{msg.EventCode}'."); return; }
            // The whole Rewards object is replaced. Null strings become "", and tiers are sorted
            // by Place: tiers sent as 3, 1, 2 are stored as 1, 2, 3. A null Placement becomes an
            // empty list, which goes back to the panel as null.
            ev.Rewards = new EventRewards
            {
                WinnerItems = msg.WinnerItems ?? "",
                Placement = (msg.Placement ?? new RewardTierMsg[0]).OrderBy(t => t.Place).Select(t => new RewardTier { Place = t.Place, Items = t.Items ?? "" }).ToList(),
                Participation = msg.Participation,
                ParticipationItems = msg.ParticipationItems ?? "",
                EntryFeeItems = msg.EntryFeeItems ?? "",
                EntryFeeRake = msg.EntryFeeRake,
                MinMatchSeconds = msg.MinMatchSeconds,
                RateCapExempt = msg.RateCapExempt,
                SeparateRewardCap = msg.SeparateRewardCap
            };
            // The reply is built from ev.Rewards after the save, so the panel shows the normalised
            // values rather than what it sent.
            ev.Save(sapi.World.Logger);
            SendEventRewardConfig(admin, ev);
        }

        private void SendRewardLimits(IServerPlayer admin)
        {
            var config = manager.Config;
            Send(new RewardLimitsMsg
            {
                RateCapBurst = config.rateCapBurst,
                RateCapRefillHours = config.rateCapRefillHours,
                RateCapPerEvent = config.rateCapPerEvent,
                MinMatchSeconds = config.minMatchSeconds,
                RefundForfeitOnVoid = config.refundForfeitOnVoid,
                Participation = config.participation,
                WinnerItemCode = config.winnerItemCode,
                WinnerQuantity = config.winnerQuantity,
                ParticipationItemCode = config.participationItemCode,
                ParticipationQuantity = config.participationQuantity
            }, admin);
        }

        private void OnSaveRewardLimits(IServerPlayer admin, RewardLimitsMsg msg)
        {
            var config = manager.Config;
            // Every field is copied as sent, and only the two item codes have null replaced by "".
            config.rateCapBurst = msg.RateCapBurst;
            config.rateCapRefillHours = msg.RateCapRefillHours;
            config.rateCapPerEvent = msg.RateCapPerEvent;
            config.minMatchSeconds = msg.MinMatchSeconds;
            config.refundForfeitOnVoid = msg.RefundForfeitOnVoid;
            config.participation = msg.Participation;
            config.winnerItemCode = msg.WinnerItemCode ?? "";
            config.winnerQuantity = msg.WinnerQuantity;
            config.participationItemCode = msg.ParticipationItemCode ?? "";
            config.participationQuantity = msg.ParticipationQuantity;
            // The config is written before the reply, so the limits the panel shows are the ones
            // on disk.
            AdminStateStore.SaveConfig(sapi, config);
            SendRewardLimits(admin);
        }

        // ---- player access ----

        /// <summary>Every player the server knows, online ones first, then by name. Admins may
        /// spectate by their role; others by a grant.</summary>
        private void SendPlayerAccess(IServerPlayer admin)
        {
            var online = sapi.World.AllOnlinePlayers.ToDictionary(p => p.PlayerUID);
            // Online players sort as 0 and offline as 1, then by name ignoring case. For example,
            // online "zed", offline "Amy" and online "bob" sort as bob, zed, Amy.
            var known = sapi.PlayerData.PlayerDataByUid.Values
                .OrderBy(p => online.ContainsKey(p.PlayerUID) ? 0 : 1)
                .ThenBy(p => p.LastKnownPlayername, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // At most AccessListCap rows are sent. With 130 known players, 100 rows go and
            // OmittedCount is 30; with 40 it is 0.
            Send(new PlayerAccessListMsg
            {
                Players = known.Take(AccessListCap).Select(p =>
                {
                    // Role-based spectating can only be judged for online players, because IsAdmin
                    // takes a live player, so an offline admin shows as able to spectate only with
                    // a grant. When the uid is not online, TryGetValue leaves player null, which
                    // gives Online false.
                    bool fromRole = online.TryGetValue(p.PlayerUID, out var player) && IsAdmin(player);
                    return new PlayerAccessEntryMsg
                    {
                        PlayerUid = p.PlayerUID,
                        PlayerName = p.LastKnownPlayername,
                        Online = player != null,
                        MaySpectate = fromRole || manager.Config.spectateGrantedUids.Contains(p.PlayerUID),
                        SpectateFromRole = fromRole,
                        QueueBlacklisted = manager.AdminState.IsPlayerBlacklisted(p.PlayerUID),
                        RoleCode = p.RoleCode
                    };
                }).ToArray(),
                OmittedCount = Math.Max(0, known.Count - AccessListCap)
            }, admin);
        }

        /// <summary>Grants or revokes spectating, or puts a player on or off the queue blacklist
        /// (a blacklisted player's waiting registrations go); by uid, else by name, online or not.</summary>
        private void OnPlayerAccessAction(IServerPlayer admin, PlayerAccessActionMsg msg)
        {
            // A non-empty uid is used as given; otherwise the player is looked up by last known
            // name. With neither, uid stays null and the message below names an empty player.
            string uid = !string.IsNullOrEmpty(msg.PlayerUid) ? msg.PlayerUid
                : msg.PlayerName == null ? null : sapi.PlayerData.GetPlayerDataByLastKnownName(msg.PlayerName)?.PlayerUID;
            if (uid == null) { Tell(admin, $"No player is known as '{msg.PlayerName}'."); return; }
            var config = manager.Config;
            switch (msg.Action)
            {
                case PlayerAccessAction.GrantSpectate:
                case PlayerAccessAction.RevokeSpectate:
                    // Working on a set makes a repeated grant or a revoke of an absent uid change
                    // nothing. The set is written back as an array and saved.
                    var granted = new HashSet<string>(config.spectateGrantedUids);
                    if (msg.Action == PlayerAccessAction.GrantSpectate) granted.Add(uid);
                    else granted.Remove(uid);
                    config.spectateGrantedUids = granted.ToArray();
                    AdminStateStore.SaveConfig(sapi, config);
                    break;
                case PlayerAccessAction.BlacklistAdd:
                    manager.AdminState.SetPlayerBlacklisted(uid, true);
                    // The player is dequeued after being blacklisted, so their waiting
                    // registrations go.
                    manager.Dequeue(uid);
                    break;
                case PlayerAccessAction.BlacklistRemove:
                    // Removal only clears the flag and does not bring back registrations that were
                    // dropped.
                    manager.AdminState.SetPlayerBlacklisted(uid, false);
                    break;
            }
            // The list is sent again after every action, including one that matched no case.
            SendPlayerAccess(admin);
        }
    }
}
