using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using lanlara.src.Bots;
using lanlara.src.Duels;
using lanlara.src.EventManagers;
using lanlara.src.EventManagers.eventBehavior.Shared;
using lanlara.src.EventManagers.events;
using lanlara.src.EventPlacesManagers.Places;
using lanlara.src.EventPlacesManagers.Templates;
using lanlara.src.Network;
using lanlara.src.QueueManagers;
using lanlara.src.Scoring;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace lanlara.src
{
    /// <summary>
    /// The server's hub: the events, the places, the queue and the running matches, and the
    /// services they use. Created by the mod system on the server.
    /// </summary>
    public class CANEventManager
    {
        private readonly List<Registration> queue = new List<Registration>();
        private readonly List<RunningEvent> running = new List<RunningEvent>();
        private readonly long tickListener;
        private long nextMatchId = 1;

        public CANEventManager(ICoreServerAPI sapi, lanlara mod, IServerNetworkChannel channel)
        {
            this.sapi = sapi;
            Config = mod.Config;
            AdminState = mod.AdminState;
            Log = Log.For(sapi.World.Logger, "events");
            InventoryAuditLog.Enabled = Config.inventoryAuditLog;
            LoadEvents();
            Places = new DefaultEventPlacesManager(sapi);
            PlaceConfig = new PlaceConfigService(Places);
            Templates = new ArenaTemplates(sapi, Places, new BlockRestore(sapi));
            string configFolder = JsonStore.ModConfigFolder(sapi);
            Loadouts = new LoadoutManager(configFolder, sapi.World.Logger, "loadouts");
            Outfits = new LoadoutManager(configFolder, sapi.World.Logger, "outfits");
            Loadouts.Load(Events.Keys);
            Outfits.Load(Events.Keys);
            LoadoutPreferences = new LoadoutPreferences(sapi);
            Scheduler = new EventScheduler(this);
            RewardDistributor = new RewardDistributor(this, new RewardPayout(sapi));
            HeadToHead = new HeadToHeadStore(sapi);
            Leaderboard = new LeaderboardStore(sapi);
            MatchHistory = new MatchHistoryStore(sapi);
            recorder = new MatchResultRecorder(this, sapi, Config);
            Duels = new DuelManager(this);
            NetworkHandler = new ServerNetworkHandler(sapi, this, channel);
            Tournaments = new Tournaments.TournamentManager(this);

            sapi.Event.OnEntityDeath += OnEntityDeath;
            sapi.Event.PlayerDisconnect += OnPlayerDisconnect;
            sapi.Event.PlayerNowPlaying += OnPlayerNowPlaying;
            tickListener = sapi.Event.RegisterGameTickListener(OnTick, 100);
            Log.Notification("Ready: {0} events ({1}), {2} places.", Events.Count, string.Join(", ", Events.Keys), Places.EventPlaces.Count);
        }

        public ICoreServerAPI sapi { get; }
        public Config Config { get; }
        public AdminStateStore AdminState { get; }
        public Log Log { get; }
        /// <summary>Events by code, any casing.</summary>
        public Dictionary<string, CANEvent> Events { get; } = new Dictionary<string, CANEvent>(StringComparer.OrdinalIgnoreCase);
        public DefaultEventPlacesManager Places { get; }
        public PlaceConfigService PlaceConfig { get; }
        public ArenaTemplates Templates { get; }
        public LoadoutManager Loadouts { get; }
        public LoadoutManager Outfits { get; }
        public LoadoutPreferences LoadoutPreferences { get; }
        public ServerNetworkHandler NetworkHandler { get; }
        public Tournaments.TournamentManager Tournaments { get; }
        public RewardDistributor RewardDistributor { get; }
        public HeadToHeadStore HeadToHead { get; }
        public LeaderboardStore Leaderboard { get; }
        public MatchHistoryStore MatchHistory { get; }
        public DuelManager Duels { get; }
        private readonly MatchResultRecorder recorder;
        /// <summary>Reasons the scheduler must start nothing now (a running tournament, say).</summary>
        public HashSet<string> SchedulerHolds { get; } = new HashSet<string>();
        /// <summary>The rotation and the signup windows.</summary>
        public EventScheduler Scheduler { get; }

        public CANEvent FindEvent(string code) => code != null && Events.TryGetValue(code, out var ev) ? ev : null;

        /// <summary>Event files live in the mod config's events folder, seeded on first start.</summary>
        private void LoadEvents()
        {
            string folder = JsonStore.SeededFolder(sapi, "events");
            foreach (var file in Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                try
                {
                    var ev = CANEvent.FromJson(JObject.Parse(File.ReadAllText(file)), file);
                    Events[ev.Code] = ev;
                }
                catch (Exception e) { Log.Error("Skipping event file {0}: {1}", Path.GetFileName(file), e.Message); }
            }
        }

        // ---- queue ----

        /// <summary>Registrations still waiting, oldest first.</summary>
        public IEnumerable<Registration> Queued(string eventCode) =>
            queue.Where(r => !r.MarkedUsed && string.Equals(r.Event.Code, eventCode, StringComparison.OrdinalIgnoreCase));

        public Registration RegistrationOf(string uid) => queue.FirstOrDefault(r => !r.MarkedUsed && r.Uids.Contains(uid));

        /// <summary>In play or watching in a running match: not free to enter another.</summary>
        public bool InMatch(string uid) => running.Any(r => r.IsActive(uid) || r.Spectators.ContainsKey(uid));

        /// <summary>Queued, or in a match.</summary>
        public bool IsBusy(string uid) => RegistrationOf(uid) != null || InMatch(uid);

        /// <summary>
        /// Queues a player for an event; refused for an unknown or disabled event, a blacklisted
        /// player, or one already queued or playing. Starts a match when the queue allows.
        /// </summary>
        public bool TryJoin(IServerPlayer player, string eventCode, string loadoutSet, out string reason)
        {
            var ev = FindEvent(eventCode);
            reason = ev == null ? $"There is no event '{eventCode}'."
                : !AdminState.IsEventEnabled(ev.Code) ? $"{ev.Code} is disabled."
                : AdminState.IsPlayerBlacklisted(player.PlayerUID) ? "You may not join events."
                : RegistrationOf(player.PlayerUID) != null ? "You are already queued."
                : InMatch(player.PlayerUID) ? "You are already in a match."
                : null;
            if (reason != null) return false;
            var fee = ItemSetUtil.Parse(ev.Rewards.EntryFeeItems);
            if (!InventoryUtil.TryTake(player, fee)) { reason = $"The entry fee for {ev.Code} is {ev.Rewards.EntryFeeItems}; you do not carry it."; return false; }

            queue.Add(new Registration(ev, new List<string> { player.PlayerUID }) { LoadoutSet = loadoutSet, QueuedAtMs = sapi.World.ElapsedMilliseconds, FeePaid = fee });
            NetworkHandler.HoldForLoadoutPick(queue[queue.Count - 1]);
            Log.Notification("{0} queued for {1}", player.PlayerName, ev.Code);
            TryAssemble(ev, MatchStartSource.Queue);
            return true;
        }

        /// <summary>Leaves the event's queue, or its running match; false when in neither.</summary>
        public bool Leave(IServerPlayer player, string eventCode)
        {
            var registration = RegistrationOf(player.PlayerUID);
            if (registration != null && (eventCode == null || string.Equals(registration.Event.Code, eventCode, StringComparison.OrdinalIgnoreCase)))
            {
                queue.Remove(registration);
                RewardDistributor.RefundFee(registration);
                return true;
            }
            var match = RunningEventOf(player.PlayerUID);
            if (match == null || (eventCode != null && !string.Equals(match.Event.Code, eventCode, StringComparison.OrdinalIgnoreCase))) return false;
            match.RemoveFromPlay(player.PlayerUID, "left");
            return true;
        }

        /// <summary>Takes every waiting registration of the player out of the queue.</summary>
        public void Dequeue(string uid)
        {
            foreach (var registration in queue.Where(r => !r.MarkedUsed && r.Uids.Contains(uid)).ToList())
            {
                queue.Remove(registration);
                RewardDistributor.RefundFee(registration);
            }
        }

        /// <summary>
        /// Puts a lineup together from the event's queue, oldest first, up to its player limit:
        /// every registration its own side, or spread over the event's teams. Bots top it up;
        /// it starts when it has enough players (a forced start needs only one) and a free place.
        /// </summary>
        public RunningEvent TryAssemble(CANEvent ev, MatchStartSource source)
        {
            if (source == MatchStartSource.Queue && (Scheduler.SignupOpen(ev.Code) || !AdminState.IsEventEnabled(ev.Code))) return null;
            // A player who went into another match meanwhile (a duel, a tournament) waits for it to end;
            // a forced start does not wait for an open loadout pick.
            var waiting = Queued(ev.Code).Where(r => (source == MatchStartSource.ForceStart || r.PickPendingUntilMs <= sapi.World.ElapsedMilliseconds) && !r.Uids.Any(InMatch)).ToList();
            if (waiting.Count == 0) return null;
            int teams = ev.AssemblingEB?.Teams ?? 0;
            var lineup = new TeamAssembly();
            var used = new List<Registration>();
            foreach (var registration in waiting)
            {
                if (lineup.PlayerCount + registration.Uids.Count > ev.MaxPlayers) continue;
                if (teams > 0 && lineup.Shards.Count >= teams) lineup.JoinSmallestTeam(registration);
                else lineup.AddTeam(new List<Registration> { registration });
                used.Add(registration);
            }
            BotFiller.Fill(ev, lineup);
            if (source == MatchStartSource.Queue && lineup.PlayerCount < ev.MinPlayers) return null;

            var match = StartMatch(ev, lineup, source);
            if (match == null) return null;
            foreach (var registration in used)
            {
                registration.MarkedUsed = true;
                queue.Remove(registration);
                if (registration.FeePaid?.Count > 0) match.Pot[registration.Uids[0]] = registration.FeePaid;
            }
            return match;
        }

        // ---- matches ----

        /// <summary>
        /// Starts a match of the event with the lineup at a free place that carries the event's
        /// types and has enough spawns (or at the given one). Null when there is none.
        /// </summary>
        public RunningEvent StartMatch(CANEvent ev, TeamAssembly lineup, MatchStartSource source, EventPlace place = null)
        {
            place ??= Places.FindFree(ev, ev.RequiredSpawns);
            if (place == null || place.Occupied || place.Spawns.Count == 0) return null;
            var match = new RunningEvent(this, nextMatchId++, ev, place, source, lineup);
            running.Add(match);
            Log.Notification("Starting {0} #{1} ({2})", ev.Code, match.Id, source);
            match.Prepare();
            return match;
        }

        /// <summary>The live match with this id, or null once it has ended.</summary>
        public RunningEvent FindRunningEvent(long matchId) => running.FirstOrDefault(r => r.Id == matchId);

        /// <summary>A copy, safe to loop over while matches start and end.</summary>
        public List<RunningEvent> RunningEventsSnapshot() => running.ToList();

        /// <summary>The match the uid is in play in, or null.</summary>
        public RunningEvent RunningEventOf(string uid) => running.FirstOrDefault(r => r.IsActive(uid));

        internal void OnMatchResult(RunningEvent match, MatchResult result)
        {
            Log.Notification("{0} #{1} won by {2}", match.Event.Code, match.Id, result.Winners.Count == 0 ? "nobody" : string.Join(", ", result.Winners.Select(match.NameOf)));
            Leaderboard.Recording = result;
            recorder.Record(match, result);
            Leaderboard.Recording = null;
        }

        /// <summary>Raised after a match has ended and its players are back; Result is null for a void match.</summary>
        public event Action<RunningEvent> MatchEnded;

        internal void OnMatchEnded(RunningEvent match)
        {
            running.Remove(match);
            MatchEnded?.Invoke(match);
        }

        /// <summary>Hands out the player's kit: the chosen set, else their default, else the
        /// event's first; the managed sets, or the event file's own when it has none managed.</summary>
        public void GiveLoadout(IServerPlayer player, CANEvent ev, string setName)
        {
            var sets = Loadouts.GetSets(ev.Code);
            if (sets.Count == 0) sets = ev.InlineLoadouts;
            if (sets.Count == 0) return;
            string wanted = setName ?? LoadoutPreferences.Get(player.PlayerUID, ev.Code);
            var set = sets.FirstOrDefault(s => string.Equals(s.Name, wanted, StringComparison.OrdinalIgnoreCase)) ?? sets[0];
            foreach (var entry in set.Items) GiveGear(player, ev, entry.Code, entry.Quantity, "loadout " + set.Name);
        }

        /// <summary>Hands out match gear, marked as issued: what is worn goes on, into its character
        /// slot when that is free, the rest into the inventory.</summary>
        public void GiveGear(IServerPlayer player, CANEvent ev, string code, int quantity, string reason)
        {
            var stack = InventoryUtil.MakeStack(sapi.World, code, quantity);
            if (stack == null) { Log.Warning("{0} of {1}: unknown item {2}", reason, ev.Code, code); return; }
            IssuedGear.Mark(stack, ev.IssuedGearDrop);
            var worn = stack.Collectible is ItemWearable wearable && wearable.DressType != EnumCharacterDressType.Unknown
                ? player.InventoryManager.GetOwnInventory("character")?[(int)wearable.DressType] : null;
            if (worn != null && worn.Itemstack == null)
            {
                worn.Itemstack = stack;
                worn.MarkDirty();
            }
            else InventoryUtil.Give(sapi, player, stack, reason);
        }

        /// <summary>The online name, else the last known one, else the uid.</summary>
        public string NameOf(string uid) =>
            (sapi.World.PlayerByUid(uid) as IServerPlayer)?.PlayerName ?? sapi.PlayerData.GetPlayerDataByUid(uid)?.LastKnownPlayername ?? uid;

        private void OnTick(float dt)
        {
            foreach (var match in RunningEventsSnapshot()) match.OnTick(dt);
            foreach (var ev in queue.Where(r => !r.MarkedUsed).Select(r => r.Event).Distinct().ToList()) TryAssemble(ev, MatchStartSource.Queue);
            Scheduler.OnTick();
        }

        /// <summary>A death in a running match, of a player or a bot body, goes to its behaviours
        /// with who killed whom; in an own-gear match a player drops what they carry.</summary>
        private void OnEntityDeath(Entity entity, DamageSource source)
        {
            string uid = BotMatchLink.UidOf(entity);
            var match = uid == null ? null : running.FirstOrDefault(r => r.EventState == EventState.Running && r.IsActive(uid));
            if (match == null) return;

            string killerUid = BotMatchLink.UidOf(source?.GetCauseEntity());
            bool hasKiller = killerUid != null && killerUid != uid && match.IsParticipant(killerUid);
            var info = new KillInfo
            {
                HasKiller = hasKiller,
                KillerUid = hasKiller ? killerUid : null,
                KillerName = hasKiller ? match.NameOf(killerUid) : null,
                KillerTeam = hasKiller ? match.TeamIndexOf(killerUid) : -1,
                VictimTeam = match.TeamIndexOf(uid)
            };
            info.TeamKill = hasKiller && info.KillerTeam >= 0 && info.KillerTeam == info.VictimTeam;

            if (match.Event.OwnGear && entity is EntityPlayer ep && ep.Player is IServerPlayer sp) PlayerInventoryBackup.DropDeathDrops(sp, sapi);
            foreach (var behavior in match.Behaviors.ToArray())
                if (match.EventState == EventState.Running) behavior.OnParticipantDeath(uid, info);
        }

        private void OnPlayerDisconnect(IServerPlayer player)
        {
            Dequeue(player.PlayerUID);
            RunningEventOf(player.PlayerUID)?.RemoveFromPlay(player.PlayerUID, "disconnected");
            foreach (var match in RunningEventsSnapshot().Where(m => m.Spectators.ContainsKey(player.PlayerUID))) match.SendBack(player);
        }

        /// <summary>A backup left over from a crash or a disconnect goes back on login.</summary>
        private void OnPlayerNowPlaying(IServerPlayer player)
        {
            if ((player.GetModdata(PlayerInventoryBackup.ModDataKey)?.Length ?? 0) > 0 && RunningEventOf(player.PlayerUID) == null)
                PlayerInventoryBackup.Restore(player, sapi);
        }

        public void Dispose()
        {
            sapi.Event.UnregisterGameTickListener(tickListener);
            sapi.Event.OnEntityDeath -= OnEntityDeath;
            sapi.Event.PlayerDisconnect -= OnPlayerDisconnect;
            sapi.Event.PlayerNowPlaying -= OnPlayerNowPlaying;
        }
    }
}
