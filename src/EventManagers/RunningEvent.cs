using System;
using System.Collections.Generic;
using System.Linq;
using lanlara.src.Bots;
using lanlara.src.EventManagers.eventBehavior;
using lanlara.src.EventManagers.eventBehavior.abstracts;
using lanlara.src.EventManagers.eventBehavior.Shared;
using lanlara.src.EventManagers.events;
using lanlara.src.EventPlacesManagers.Places;
using lanlara.src.Network;
using lanlara.src.QueueManagers;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace lanlara.src.EventManagers
{
    /// <summary>
    /// One match of an event at a place: its lineup (a MatchRoster), its own behaviour instances,
    /// its clock and state. It takes players' inventories and gives them back, holds them at their
    /// spawns through the countdown and ends with a MatchResult.
    /// </summary>
    public class RunningEvent
    {
        private readonly Dictionary<string, EntityPos> returnPositions = new Dictionary<string, EntityPos>();
        private readonly Dictionary<string, BlockPos> spawnOf = new Dictionary<string, BlockPos>();
        private readonly Dictionary<string, string> loadoutOf = new Dictionary<string, string>();
        /// <summary>Players whose inventory went back already, so it is never restored twice.</summary>
        private readonly HashSet<string> returned = new HashSet<string>();
        private bool finishing;

        public RunningEvent(CANEventManager manager, long id, CANEvent ev, EventPlace place, MatchStartSource source, TeamAssembly lineup)
        {
            Manager = manager;
            sapi = manager.sapi;
            Id = id;
            Event = ev;
            Place = place;
            Source = source;
            Log = Log.For(sapi.World.Logger, "match");
            Behaviors = ev.Behaviors.Select(b => b.CreateFor(this)).ToList();
            Bots = new ArenaBotManager(this);
            var groups = lineup.Groups();
            Roster.SetStartingLineup(groups.SelectMany(g => g), groups);
            foreach (var registration in lineup.Shards.SelectMany(s => s))
                foreach (var uid in registration.Uids) loadoutOf[uid] = registration.LoadoutSet;
        }

        public long Id { get; }
        public ICoreServerAPI sapi { get; }
        public CANEventManager Manager { get; }
        public CANEvent Event { get; }
        public EventPlace Place { get; }
        public MatchStartSource Source { get; }
        public MatchRoster Roster { get; } = new MatchRoster();
        public List<EventBehavior> Behaviors { get; }
        public ArenaBotManager Bots { get; }
        public Log Log { get; }
        public ServerNetworkHandler NetworkHandler => Manager.NetworkHandler;

        public EventState EventState { get; private set; } = EventState.SearchingForLocation;
        /// <summary>Players are held at their spawns; true through the countdown.</summary>
        public bool MovementFrozen { get; private set; }
        /// <summary>Fighting is off; true through the countdown.</summary>
        public bool CombatSuspended { get; private set; }
        public float CountdownLeft { get; private set; }
        /// <summary>Seconds the match has been running.</summary>
        public double ElapsedSeconds { get; private set; }
        /// <summary>A throwaway run: no standings, Elo, rewards or fee.</summary>
        public bool SuppressRating { get; set; }
        /// <summary>Entry fees paid into this match, by payer; the winners' or refunded at the end.</summary>
        public Dictionary<string, List<RewardItem>> Pot { get; } = new Dictionary<string, List<RewardItem>>();
        /// <summary>Non-players watching: eliminated players and observers.</summary>
        public Dictionary<string, SpectatorRole> Spectators { get; } = new Dictionary<string, SpectatorRole>();
        /// <summary>The outcome, once the match has finished with one.</summary>
        public MatchResult Result { get; private set; }

        public IReadOnlyList<string> ParticipantsBefore => Roster.ParticipantsBefore;
        public IReadOnlyList<HashSet<string>> ParticipantsByGroupsBefore => Roster.ParticipantsByGroupsBefore;
        public IReadOnlyCollection<string> ParticipantsStillInEvent => Roster.ParticipantsStillInEvent;
        public IReadOnlyList<HashSet<string>> ParticipantsByGroupsStillInEvent => Roster.ParticipantsByGroupsStillInEvent;
        /// <summary>In play: on the roster once the match runs; before that, in the lineup and not dropped out.</summary>
        public bool IsActive(string uid) => EventState == EventState.Running || EventState == EventState.Finished
            ? Roster.IsActive(uid)
            : Roster.IsParticipant(uid) && !Roster.IsPreStartDropout(uid);
        public bool IsParticipant(string uid) => Roster.IsParticipant(uid);
        public int TeamIndexOf(string uid) => Roster.TeamIndexOf(uid);
        public T GetBehavior<T>() where T : class => Behaviors.OfType<T>().FirstOrDefault();
        /// <summary>The spawn a participant started at.</summary>
        public BlockPos SpawnOf(string uid) => spawnOf.TryGetValue(uid, out var pos) ? pos : null;

        public string NameOf(string uid) => BotIdentity.IsBot(uid) ? Bots.NameOf(uid) ?? BotIdentity.NameOfUid(uid) : Manager.NameOf(uid);

        private IServerPlayer Online(string uid) =>
            sapi.World.PlayerByUid(uid) is IServerPlayer p && p.ConnectionState == EnumClientState.Playing ? p : null;

        /// <summary>Online players who get the match's messages: participants not yet sent back, and spectators.</summary>
        public IServerPlayer[] Recipients() =>
            ParticipantsBefore.Where(u => !returned.Contains(u)).Concat(Spectators.Keys).Distinct()
                .Select(Online).Where(p => p != null).ToArray();

        /// <summary>
        /// Brings the lineup to the place: each player's inventory is saved, cleared and the kit
        /// handed out, then the player goes to a spawn, and the countdown starts.
        /// </summary>
        public void Prepare()
        {
            Place.Occupied = true;
            Manager.Templates.Stage(Place, true);
            EventState = EventState.LocationFound;
            MovementFrozen = CombatSuspended = true;
            CountdownLeft = Event.CountdownSeconds;

            // With more spawns than sides every player gets one of their own; otherwise spawn i is side i's.
            var spawns = Place.Spawns;
            bool perPlayer = spawns.Count > ParticipantsByGroupsBefore.Count;
            int playerIndex = 0;
            for (int side = 0; side < ParticipantsByGroupsBefore.Count; side++)
                foreach (var uid in ParticipantsBefore.Where(ParticipantsByGroupsBefore[side].Contains))
                    spawnOf[uid] = spawns[(perPlayer ? playerIndex++ : side) % spawns.Count];

            foreach (var uid in ParticipantsBefore)
            {
                var player = Online(uid);
                if (player == null)
                {
                    if (!BotIdentity.IsBot(uid)) Roster.MarkPreStartDropout(uid);
                    continue;
                }
                returnPositions[uid] = player.Entity.Pos.Copy();
                // A backup still waiting to be given back cannot be overwritten, and the player
                // cannot enter without one.
                if (!PlayerInventoryBackup.Save(player, sapi, Event.OwnGear, Event.Code))
                {
                    Roster.MarkPreStartDropout(uid);
                    returned.Add(uid);
                    player.SendMessage(GlobalConstants.GeneralChatGroup, "You cannot enter: your inventory from an earlier event has not been given back yet. An admin can hand it back.", EnumChatType.Notification);
                    continue;
                }
                if (!Event.OwnGear)
                {
                    PlayerInventoryBackup.ClearInventory(player);
                    Manager.GiveLoadout(player, Event, loadoutOf.GetValueOrDefault(uid));
                }
                player.Entity.TeleportTo(spawnOf[uid]);
            }

            foreach (var behavior in Behaviors) behavior.OnMatchPrepared();
            Log.Notification("{0} #{1} at '{2}': {3}", Event.Code, Id, Place.Name, string.Join(" vs ", ParticipantsByGroupsBefore.Select(g => string.Join(", ", g.Select(NameOf)))));
            SendState();
        }

        public void OnTick(float dt)
        {
            if (EventState == EventState.LocationFound)
            {
                HoldAtSpawns();
                CountdownLeft -= dt;
                if (CountdownLeft <= 0) Begin();
                return;
            }
            if (EventState != EventState.Running) return;
            ElapsedSeconds += dt;
            foreach (var behavior in Behaviors.ToArray())
                if (EventState == EventState.Running) behavior.OnTick(dt);
            if (EventState == EventState.Running && Event.MaxDurationSeconds > 0 && ElapsedSeconds >= Event.MaxDurationSeconds) Finish("time limit");
        }

        private void HoldAtSpawns()
        {
            foreach (var uid in ParticipantsBefore)
            {
                var player = Online(uid);
                if (player == null || returned.Contains(uid) || !spawnOf.TryGetValue(uid, out var spawn)) continue;
                if (!player.Entity.Pos.AsBlockPos.Equals(spawn)) player.Entity.TeleportTo(spawn);
            }
        }

        private void Begin()
        {
            Roster.Initialize();
            // A side that left before the start leaves nobody to play against: the match is void.
            if (ParticipantsStillInEvent.Count == 0 || (ParticipantsByGroupsBefore.Count > 1 && ParticipantsByGroupsStillInEvent.Count < 2))
            {
                Finish("too few players at the start", record: false);
                return;
            }
            EventState = EventState.Running;
            MovementFrozen = CombatSuspended = false;
            foreach (var behavior in Behaviors) behavior.OnMatchStart();
            SendState();
        }

        /// <summary>
        /// Takes a participant out of play: before the start they drop out, during the match they
        /// are removed from the roster. A player gets the inventory back and returns where they
        /// came from, unless seatAt is given: then they wait there as an eliminated spectator and
        /// get it back at the end.
        /// </summary>
        public void RemoveFromPlay(string uid, string reason, BlockPos seatAt = null)
        {
            if (EventState == EventState.Running)
            {
                if (!Roster.IsActive(uid)) return;
                Roster.RemoveFromPlay(uid);
            }
            else if (EventState == EventState.LocationFound || EventState == EventState.AwaitingReady)
            {
                if (!Roster.IsParticipant(uid) || Roster.IsPreStartDropout(uid)) return;
                Roster.MarkPreStartDropout(uid);
            }
            else return;

            Log.Notification("{0} #{1}: {2} out ({3})", Event.Code, Id, NameOf(uid), reason);
            var player = Online(uid);
            if (player != null)
            {
                if (seatAt != null) Seat(player, SpectatorRole.Eliminated, seatAt);
                else SendBack(player);
            }
            if (EventState != EventState.Running) return;
            foreach (var behavior in Behaviors.ToArray()) behavior.OnParticipantLeft(uid);
            if (EventState == EventState.Running && ParticipantsStillInEvent.Count == 0) Finish("everyone left");
        }

        /// <summary>Seats a non-player at the place to watch and sends them the match's state; they go back when the match ends.</summary>
        public void Seat(IServerPlayer player, SpectatorRole role, BlockPos at)
        {
            if (!returnPositions.ContainsKey(player.PlayerUID)) returnPositions[player.PlayerUID] = player.Entity.Pos.Copy();
            Spectators[player.PlayerUID] = role;
            if (!player.Entity.Alive) player.Entity.Revive();
            if (at != null) player.Entity.TeleportTo(at);
            SendState();
        }

        /// <summary>Gives a player the inventory back (reviving them) and sends them back.</summary>
        public void SendBack(IServerPlayer player)
        {
            if (!returned.Add(player.PlayerUID)) return;
            Spectators.Remove(player.PlayerUID);
            PlayerInventoryBackup.Restore(player, sapi);
            if (!player.Entity.Alive) player.Entity.Revive();
            if (returnPositions.TryGetValue(player.PlayerUID, out var pos)) player.Entity.TeleportToDouble(pos.X, pos.Y, pos.Z);
        }

        /// <summary>
        /// Ends the match once: the behaviours settle the winners, a match that ran gets its
        /// result recorded (unless record is false), everyone goes back and the place is freed.
        /// </summary>
        public void Finish(string reason, bool record = true)
        {
            if (finishing) return;
            finishing = true;
            var stateBefore = EventState;
            if (record && stateBefore == EventState.Running)
                foreach (var behavior in Behaviors.ToArray()) behavior.OnBeforeFinish();
            EventState = EventState.Finished;
            MovementFrozen = CombatSuspended = true;
            Log.Notification("{0} #{1} finished after {2:0}s: {3}", Event.Code, Id, ElapsedSeconds, reason);

            if (record && stateBefore == EventState.Running)
            {
                var scoring = GetBehavior<KillScoringEB>();
                Result = new MatchResult(Roster.GetWinners(),
                    Behaviors.Select(b => b.GetFinalRanking()).FirstOrDefault(r => r != null),
                    scoring?.KillCounts.ToDictionary(kv => kv.Key, kv => kv.Value),
                    scoring?.DeathCounts.ToDictionary(kv => kv.Key, kv => kv.Value));
                Manager.OnMatchResult(this, Result);
            }
            SendState();

            foreach (var uid in ParticipantsBefore.Concat(Spectators.Keys.ToList()).ToList())
            {
                var player = Online(uid);
                if (player != null) SendBack(player);
            }
            foreach (var behavior in Behaviors) behavior.OnMatchEnd();
            Bots.DespawnAll();
            Place.Occupied = false;
            Manager.Templates.Stage(Place, false);
            Manager.OnMatchEnded(this);
        }

        public void SendState() => NetworkHandler?.SendToMatch(this, new EventStateUpdateMsg
        {
            EventId = Id,
            EventState = EventState,
            GameModeCode = Event.Code,
            ArenaName = Place.Name,
            CountdownSeconds = Math.Max(0, CountdownLeft),
            MaxDurationSeconds = Event.MaxDurationSeconds,
            TimeRemainingSeconds = Event.MaxDurationSeconds > 0 ? (float)Math.Max(0, Event.MaxDurationSeconds - ElapsedSeconds) : 0,
            StartCryLangKey = GetBehavior<IStartCryProvider>()?.StartCryLangKey
        });
    }
}
