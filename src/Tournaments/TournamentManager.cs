/*
 * Keeps every tournament in tournaments.json and moves each through its states on a 250 ms game
 * tick: a draft opens, signup collects entrants and fees, and a deadline, signup window or
 * auto-start builds the seeded bracket. While a tournament runs, matches are called through a
 * ready check and launched through the event manager, and the manager's MatchEnded event brings
 * results back to rank the sides, settle the bracket and finish with prizes. Admin actions and
 * player messages change the same Data and return a chat reply. Every change goes through Changed,
 * which saves the file and pushes the list to clients. A running tournament also holds the
 * manager's scheduler, keyed by its id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lanlara.src.Bots;
using lanlara.src.EventManagers;
using lanlara.src.EventManagers.events;
using lanlara.src.EventPlacesManagers.Places;
using lanlara.src.Network;
using lanlara.src.QueueManagers;
using lanlara.src.Scoring;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace lanlara.src.Tournaments
{
    /// <summary>The tournaments: their settings, signups, brackets and matches.</summary>
    public class TournamentManager : JsonFileStore<TournamentFile>
    {
        /// <summary>
        /// One minute in milliseconds. Every schedule field is Unix ms, so minute settings are
        /// multiplied by this: openInMinutes 5 gives 300000 ms.
        /// </summary>
        private const long Minute = 60000;
        private readonly CANEventManager manager;
        private readonly ICoreServerAPI sapi;
        private readonly IRewardPayout payout;
        private readonly Log log;
        /// <summary>Unix ms at game time 0: the tournaments' clock runs on game time, so schedules
        /// follow the ticks, and is stored as Unix ms, so they survive a restart.</summary>
        private readonly long clockBase;

        public TournamentManager(CANEventManager manager) : base(manager.sapi, "tournaments.json", "tournaments.json")
        {
            this.manager = manager;
            sapi = manager.sapi;
            // Refunds and prizes for tournaments are given through this payout at once, not
            // through the match reward path.
            payout = new RewardPayout(sapi);
            log = Log.For(sapi.World.Logger, "tournaments");
            // Taken once: Unix ms now minus the game's elapsed ms. Now therefore starts at
            // wall-clock time and then advances only with game time. For example, a Unix time of
            // 1000000 ms with 400 ms elapsed gives a base of 999600.
            clockBase = UnixTime.Now * 1000 - sapi.World.ElapsedMilliseconds;
            // A match that was being called or played when the server stopped is called again.
            foreach (var t in All.Where(t => t.State == TournamentState.Running))
            {
                // Running tournaments take their scheduler hold again, if pauseScheduler is set.
                Hold(t, true);
                // Ready, Playing, Players and RunningId are not saved. Any undecided match is
                // therefore set back to Pending, so CallNext can call it again from scratch.
                foreach (var m in t.Matches.Where(m => !m.Decided)) m.State = BracketMatchState.Pending;
            }
            // Every ended match comes here. OnMatchEnded ignores any match that no running
            // tournament launched.
            manager.MatchEnded += OnMatchEnded;
            // Drives opening, starting, ready windows and match calling.
            sapi.Event.RegisterGameTickListener(OnTick, 250);
        }

        /// <summary>
        /// The saved list itself; changes to it persist on the next Changed.
        /// </summary>
        public List<Tournament> All => Data.Tournaments;
        /// <summary>Unix ms, advancing with game time.</summary>
        public long Now => clockBase + sapi.World.ElapsedMilliseconds;

        public Tournament Find(long id) => All.FirstOrDefault(t => t.Id == id);

        /// <summary>"19:00;21:30" as minutes after midnight, sorted; null when any piece is not a
        /// time of day, empty for an empty text.</summary>
        public static int[] ParseTimesOfDay(string packed)
        {
            var minutes = new List<int>();
            // Null is read as empty, and blank pieces are skipped, so "19:00;" is accepted.
            foreach (var piece in (packed ?? "").Split(';').Select(p => p.Trim()).Where(p => p.Length > 0))
            {
                var parts = piece.Split(':');
                // Hours must be 0–23 and minutes two digits 00–59: "9:05" passes, "9:5" fails. One
                // bad piece rejects the whole text.
                if (parts.Length != 2 || !int.TryParse(parts[0], out int h) || !int.TryParse(parts[1], out int m)
                    || h < 0 || h > 23 || m < 0 || m > 59 || parts[1].Length != 2) return null;
                minutes.Add(h * 60 + m);
            }
            // Duplicates are dropped and the rest sorted: "21:30;19:00;19:00" gives [1140, 1290].
            return minutes.Distinct().OrderBy(m => m).ToArray();
        }

        private static string Name(Tournament t) => $"'{t.Settings.name}' (#{t.Id})";

        /// <summary>Saves the file and pushes the list to everyone online.</summary>
        private void Changed()
        {
            Save();
            // Skipped when there is no network handler.
            manager.NetworkHandler?.PushTournamentList();
        }

        private IServerPlayer Online(string uid) =>
            sapi.World.PlayerByUid(uid) is IServerPlayer p && p.ConnectionState == EnumClientState.Playing ? p : null;

        private void Tell(string uid, string text) => Online(uid)?.SendMessage(GlobalConstants.GeneralChatGroup, text, EnumChatType.Notification);

        /// <summary>
        /// Bots never get messages, ready prompts, busy checks or prizes, so they are filtered
        /// wherever a connected player is needed.
        /// </summary>
        private static IEnumerable<string> Humans(IEnumerable<string> uids) => uids.Where(u => !BotIdentity.IsBot(u));

        /// <summary>
        /// Only entrants with at least teamSize members count toward starting and auto-start.
        /// </summary>
        private int FullEntrantCount(Tournament t) => t.Entrants.Count(e => e.Uids.Count >= t.Settings.teamSize);

        /// <summary>Sides per match: the setting, else the first event's teams or parties.</summary>
        private int SidesOf(Tournament t)
        {
            // An explicit setting wins but is never less than two.
            if (t.Settings.sides > 0) return Math.Max(2, t.Settings.sides);
            var ev = manager.FindEvent(t.Settings.eventCodes.FirstOrDefault());
            var teams = ev?.AssemblingEB;
            // Otherwise the first event's fixed team count, if it has one.
            if (teams?.Teams > 0) return Math.Max(2, teams.Teams);
            // Otherwise as many teams of teamSize as fit in MaxPlayers, capped by the party limit.
            // MaxPlayers 8 with teamSize 2 and no limit gives 4; an unknown event falls back to 2.
            return Math.Max(2, Math.Min(teams?.MaxPartiesCount ?? int.MaxValue, (ev?.MaxPlayers ?? 2) / Math.Max(1, t.Settings.teamSize)));
        }

        private void Hold(Tournament t, bool on)
        {
            // Keyed by id, so tournaments add and remove only their own hold.
            string reason = "tournament #" + t.Id;
            // Release does not check pauseScheduler; removing a hold that was never added does
            // nothing to others.
            if (on && t.Settings.pauseScheduler) manager.SchedulerHolds.Add(reason);
            else if (!on) manager.SchedulerHolds.Remove(reason);
        }

        // ---- admin actions; each returns the reply for the admin's chat ----

        /// <summary>Creates (id 0) or edits a tournament from the Setup form's ConfigJson; locked once it runs.</summary>
        public string SaveSettings(long id, string configJson)
        {
            TournamentSettings s;
            // A parse error returns its message before anything is changed.
            try { s = JsonConvert.DeserializeObject<TournamentSettings>(configJson ?? ""); }
            catch (JsonException e) { return "The settings could not be read: " + e.Message; }
            if (s == null) return "No settings were sent.";
            // Every check runs before a tournament is created or touched, so a refused save
            // changes nothing.
            if (ParseTimesOfDay(s.repeatAt) == null) return "Repeat times must look like 19:00, separated by ';'.";
            string unknown = s.eventCodes.FirstOrDefault(c => manager.FindEvent(c) == null);
            // An unknown code is reported before an empty list.
            if (unknown != null || s.eventCodes.Count == 0) return unknown == null ? "Tick at least one event." : $"There is no event '{unknown}'.";

            Tournament t;
            // A new tournament takes the next id and starts as a Draft.
            if (id == 0) All.Add(t = new Tournament { Id = Data.NextId++ });
            else if ((t = Find(id)) == null) return $"There is no tournament #{id}.";
            else if (t.State > TournamentState.Seeded) return $"{Name(t)} is running or over; its settings are locked.";
            // Settings are replaced as a whole, and the timers are counted again from this save,
            // so every save restarts the countdowns.
            t.Settings = s;
            Schedule(t, Now);
            Changed();
            return $"Saved tournament {Name(t)}.";
        }

        /// <summary>Timers counted from `from` (the save): opening, deadline and the signup window.</summary>
        private static void Schedule(Tournament t, long from)
        {
            var s = t.Settings;
            // Only a draft gets an opening time, and 0 means it only opens by hand. openInMinutes
            // 10 saved at T opens it at T plus 600000 ms.
            if (t.State == TournamentState.Draft) t.OpenAt = s.openInMinutes > 0 ? from + s.openInMinutes * Minute : 0;
            // Once the deadline passes, the tick starts the bracket, or cancels it if too few
            // entrants are full.
            t.DeadlineAt = s.deadlineMinutes > 0 ? from + s.deadlineMinutes * Minute : 0;
            // For an opened tournament the window counts from OpenedAt; a draft gets its window in
            // Open.
            t.CloseAt = t.State != TournamentState.Draft && s.signupWindowMinutes > 0 ? t.OpenedAt + s.signupWindowMinutes * Minute : 0;
        }

        public string Open(Tournament t)
        {
            if (t.State != TournamentState.Draft) return $"{Name(t)} is not a draft.";
            t.State = TournamentState.Signup;
            // Cleared so the tick does not try to open it again.
            t.OpenAt = 0;
            t.OpenedAt = Now;
            t.CloseAt = t.Settings.signupWindowMinutes > 0 ? t.OpenedAt + t.Settings.signupWindowMinutes * Minute : 0;
            Changed();
            return $"Signup for {Name(t)} is open.";
        }

        /// <summary>Closes signup and starts the bracket; teams still short leave with their fees.</summary>
        public string Start(Tournament t)
        {
            // Seeded is a Signup waiting out its auto-start delay, so it may also start.
            if (t.State != TournamentState.Signup && t.State != TournamentState.Seeded) return $"{Name(t)} is not open for signup.";
            // Checked before short teams are removed and counting only full ones, so a refused
            // start removes nobody.
            if (FullEntrantCount(t) < 2) return $"{Name(t)} needs at least two full entrants to start.";
            // ToList lets entrants be removed while looping. Each member's fee goes back.
            foreach (var e in t.Entrants.Where(e => e.Uids.Count < t.Settings.teamSize).ToList())
            {
                foreach (var uid in e.Uids) Refund(t, uid, $"your team was not full when {Name(t)} started");
                t.Entrants.Remove(e);
            }
            // Shuffled first, so equal ratings draw at random too; the rating is the members' average over the events.
            var seeded = t.Entrants.OrderBy(e => Random.Shared.Next()).ToList();
            // Ratings are averaged per player over the standings they have in the tournament's
            // events. A player with none is read as StartRating below.
            var ratings = t.Settings.eventCodes.SelectMany(manager.Leaderboard.Table).GroupBy(r => r.Uid)
                .ToDictionary(g => g.Key, g => g.Average(r => r.Standing.Rating));
            // LINQ ordering is stable, so the random shuffle above still breaks equal ratings.
            if (t.Settings.seedMode == 1)
                seeded = seeded.OrderByDescending(e => e.Uids.Average(u => ratings.GetValueOrDefault(u, LeaderboardStore.StartRating))).ToList();
            // Seed 1 is the best. Build deals seeds in this order, and ties in OnMatchEnded and
            // ComputePlacing fall back to it.
            for (int i = 0; i < seeded.Count; i++) seeded[i].Seed = i + 1;
            t.Build(seeded, SidesOf(t), t.Settings.advance, t.Settings.thirdPlace, t.Settings.eventCodes);
            t.State = TournamentState.Running;
            t.AutoStartAt = 0;
            Hold(t, true);
            // Settle after Build passes first-round byes through at once, before any match is
            // called.
            t.Settle();
            Changed();
            log.Notification("{0} started with {1} entrants, {2} matches", Name(t), seeded.Count, t.Matches.Count);
            return $"{Name(t)} has started.";
        }

        /// <summary>Ends it as cancelled and gives every fee back.</summary>
        public string Cancel(Tournament t, string why)
        {
            // Finished and Cancelled are the states from Finished on, so this refuses both.
            if (t.State >= TournamentState.Finished) return $"{Name(t)} is already over.";
            // ToList because Refund removes from FeesPaid. An offline payer's fee is only logged.
            foreach (var uid in t.FeesPaid.Keys.ToList()) Refund(t, uid, $"{Name(t)} was cancelled ({why})");
            // Clients with an open ready prompt are told it closed.
            foreach (var m in t.Matches.Where(m => m.State == BracketMatchState.AwaitingReady)) CloseReady(t, m, "cancelled");
            t.State = TournamentState.Cancelled;
            Hold(t, false);
            Changed();
            return $"{Name(t)} is cancelled ({why}); fees refunded.";
        }

        /// <summary>Adds bot entrants (each a team of bots) before the bracket starts; not with an entry fee.</summary>
        public string AddBots(Tournament t, int count)
        {
            if (t.State > TournamentState.Seeded) return "Bots can only be added before the bracket starts.";
            // Refused while any entry fee is set, since bots cannot pay.
            if (ItemSetUtil.Parse(t.Settings.fee).Count > 0) return $"Bots cannot pay an entry fee, and {Name(t)} has one.";
            // Clamped to the free slots under maxEntrants and never negative.
            int n = Math.Max(0, Math.Min(count, t.Settings.maxEntrants - t.Entrants.Count));
            // Each bot its own index, which names its body.
            int bot = t.Entrants.Sum(e => e.Uids.Count(BotIdentity.IsBot));
            // Bot indexes continue from the number of bots already entered, so each index is used
            // once.
            for (int i = 0; i < n; i++)
            {
                // Entrant ids come from NextEntrant, which only grows, so ids are never reused. A
                // bot team is named after its first bot.
                var e = new Entrant { Id = "e" + t.NextEntrant++, Name = BotIdentity.NameFor(bot) };
                for (int k = 0; k < t.Settings.teamSize; k++) e.Uids.Add(BotIdentity.NewUid(bot++));
                t.Entrants.Add(e);
            }
            // Bots can fill the auto-start count just as players do.
            CheckAutoStart(t);
            Changed();
            return $"Added {n} bot entrants to {Name(t)}.";
        }

        /// <summary>Calls the next callable match now, past the parallel limit; else says why not.</summary>
        public string ForceCall(Tournament t)
        {
            if (t.State != TournamentState.Running) return $"{Name(t)} is not running.";
            // Unlike the tick, this ignores the concurrent limit but still needs a callable match,
            // a free arena and idle players.
            string why = CallNext(t);
            return why == null ? $"Called the next match of {Name(t)}." : "Nothing can be called: " + why;
        }

        // ---- signup ----

        /// <summary>Join, withdraw, rename or change class; returns the reply for the player's chat.</summary>
        public string Signup(IServerPlayer player, TournamentSignupMsg msg)
        {
            var t = Find(msg.TournamentId);
            if (t == null) return $"There is no tournament #{msg.TournamentId}.";
            var s = t.Settings;
            string uid = player.PlayerUID;
            // The entrant that already holds this player, if any.
            var mine = t.EntrantOf(uid);
            string team = msg.TeamName?.Trim() ?? "";
            // No set sent means the first class; with no classes this is null and nothing is
            // stored.
            string set = string.IsNullOrWhiteSpace(msg.LoadoutSet) ? s.classes.FirstOrDefault() : msg.LoadoutSet.Trim();
            // An empty class list allows any set.
            bool allowed = s.classes.Count == 0 || s.classes.Contains(set, StringComparer.OrdinalIgnoreCase);

            // Renaming, changing class and withdrawing all need an existing entry.
            if ((msg.RenameOnly || msg.LoadoutOnly || !msg.Join) && mine == null) return $"You are not signed up for {Name(t)}.";
            if (msg.RenameOnly)
            {
                if (team.Length == 0) return "Give the new team name.";
                mine.Name = team;
            }
            else if (msg.LoadoutOnly)
            {
                // lockClass only blocks changes while the bracket runs; before that a class can
                // change freely.
                if (s.lockClass && t.State == TournamentState.Running) return $"Classes are locked in {Name(t)} once the bracket runs.";
                if (!allowed) return $"{set} is not a class of {Name(t)}.";
                t.Loadouts[uid] = set;
            }
            else if (!msg.Join)
            {
                if (t.State > TournamentState.Seeded) return $"The bracket of {Name(t)} has started.";
                // The player leaves the team, an emptied team is removed, and a paid fee is
                // returned.
                mine.Uids.Remove(uid);
                if (mine.Uids.Count == 0) t.Entrants.Remove(mine);
                t.Loadouts.Remove(uid);
                Refund(t, uid, "you withdrew");
                // A withdrawal calls off a pending auto-start.
                if (t.State == TournamentState.Seeded) { t.State = TournamentState.Signup; t.AutoStartAt = 0; }
            }
            else
            {
                // With teams, joining by an existing name (any casing) joins that entrant;
                // otherwise a new one is made below.
                var entrant = s.teamSize > 1 ? t.Entrants.FirstOrDefault(e => string.Equals(e.Name, team, StringComparison.OrdinalIgnoreCase)) : null;
                // Checked in order, with the fee taken last, so nothing is taken when an earlier
                // check refuses. Only a fully accepted join costs the fee.
                string refused = t.State != TournamentState.Signup && t.State != TournamentState.Seeded ? $"Signup for {Name(t)} is not open."
                    : mine != null ? $"You are already signed up for {Name(t)}."
                    : manager.AdminState.IsPlayerBlacklisted(uid) ? "You may not join events."
                    : !allowed ? $"{set} is not a class of {Name(t)}."
                    : s.teamSize > 1 && team.Length == 0 ? $"{Name(t)} is for teams of {s.teamSize}: give your team's name."
                    : entrant != null && entrant.Uids.Count >= s.teamSize ? $"Team {entrant.Name} is full."
                    : entrant == null && t.Entrants.Count >= s.maxEntrants ? $"{Name(t)} is full."
                    : !InventoryUtil.TryTake(player, ItemSetUtil.Parse(s.fee)) ? $"The entry fee of {Name(t)} is {s.fee}, and you do not carry it."
                    : null;
                if (refused != null) return refused;
                // Stored as the text that was paid, so a refund returns exactly that even if the
                // fee setting changes during signup.
                if (ItemSetUtil.Parse(s.fee).Count > 0) t.FeesPaid[uid] = s.fee;
                // A solo entrant is named after the player.
                if (entrant == null) t.Entrants.Add(entrant = new Entrant { Id = "e" + t.NextEntrant++, Name = team.Length > 0 ? team : player.PlayerName });
                entrant.Uids.Add(uid);
                if (set != null) t.Loadouts[uid] = set;
                CheckAutoStart(t);
                Changed();
                return $"You are signed up for {Name(t)} as {entrant.Name}.";
            }
            // One save serves the rename, class and withdraw branches.
            Changed();
            return msg.RenameOnly ? $"Your team is now {team}." : msg.LoadoutOnly ? $"Your class is now {set}." : $"You withdrew from {Name(t)}.";
        }

        /// <summary>Enough full entrants: the bracket starts after the delay (Seeded until then).</summary>
        private void CheckAutoStart(Tournament t)
        {
            // autoStart 0 turns it off. Only a Signup moves to Seeded, so later joins do not push
            // the start time back.
            if (t.Settings.autoStart <= 0 || t.State != TournamentState.Signup || FullEntrantCount(t) < t.Settings.autoStart) return;
            t.State = TournamentState.Seeded;
            // A delay of 30 gives a start 30000 ms after the entrant that filled the count.
            t.AutoStartAt = Now + t.Settings.autoStartDelaySeconds * 1000L;
        }

        private void Refund(Tournament t, string uid, string why)
        {
            // Removed first, so each fee is returned at most once. A player who paid nothing gets
            // no message.
            if (!t.FeesPaid.Remove(uid, out var packed)) return;
            var player = Online(uid);
            // An offline player's fee is not kept for later; only a warning is logged.
            if (player == null) { log.Warning("{0}: could not refund {1} to {2}, who is offline", Name(t), packed, manager.NameOf(uid)); return; }
            payout.GiveAll(player, ItemSetUtil.Parse(packed));
            Tell(uid, $"Your entry fee ({packed}) is refunded: {why}.");
        }

        // ---- running ----

        private void OnTick(float dt)
        {
            // One clock reading serves every tournament this tick.
            long now = Now;
            // Copied because Repeat may add tournaments while looping.
            foreach (var t in All.ToList())
            {
                if (t.State == TournamentState.Draft && t.OpenAt > 0 && now >= t.OpenAt) Open(t);
                else if ((t.State == TournamentState.Signup || t.State == TournamentState.Seeded)
                    && new[] { t.DeadlineAt, t.CloseAt, t.AutoStartAt }.Any(at => at > 0 && now >= at))
                {
                    // Whichever timer fires first starts the bracket. Start refuses with fewer
                    // than two full entrants.
                    string reply = Start(t);
                    // Cancelled for want of entrants, a repeating one still comes back.
                    if (t.State != TournamentState.Running) { Repeat(t); reply = Cancel(t, "too few entrants"); }
                    log.Notification(reply);
                }
                else if (t.State == TournamentState.Running) RunMatches(t, now);
            }
        }

        /// <summary>
        /// First advances each match's own state, then calls new matches.
        /// </summary>
        private void RunMatches(Tournament t, long now)
        {
            foreach (var m in t.Matches.ToList())
            {
                // An expired window ends the check. A Starting match with no RunningId never
                // launched, so each tick retries it until an arena frees up.
                if (m.State == BracketMatchState.AwaitingReady && now >= m.ReadyDeadline) EndReadyCheck(t, m, "the ready window closed");
                else if (m.State == BracketMatchState.Starting && m.RunningId == 0) Launch(t, m);
                else if (m.State == BracketMatchState.Starting && manager.FindRunningEvent(m.RunningId)?.EventState == EventState.Running)
                {
                    // Live once the running event reports Running.
                    m.State = BracketMatchState.Live;
                    Changed();
                }
            }
            // With manualStart, matches are called only by ForceCall.
            if (t.State != TournamentState.Running || t.Settings.manualStart) return;
            // Active matches are AwaitingReady through Live in state order. Calling goes on until
            // the limit is met or nothing is callable. A call that ends as a walkover is not
            // active, so the loop goes on.
            while (t.Matches.Count(m => m.State >= BracketMatchState.AwaitingReady && m.State <= BracketMatchState.Live) < t.Settings.concurrent
                && CallNext(t) == null) { }
        }

        /// <summary>Calls the first match whose entrants are known; null when one was called, else why none could be.</summary>
        private string CallNext(Tournament t)
        {
            string why = "every match is called or waits for earlier results.";
            // Only pending matches with every slot known. They are taken earliest round first, the
            // third-place match before the final, then by slot.
            foreach (var m in t.Matches.Where(m => m.State == BracketMatchState.Pending && !m.Entrants.Contains(null))
                .OrderBy(m => m.Round).ThenByDescending(m => m.ThirdPlace).ThenBy(m => m.Slot))
            {
                // A match that cannot be called, for a busy player or no arena, is skipped for the
                // next. The last reason is returned.
                why = Call(t, m);
                if (why == null) return null;
            }
            return why;
        }

        /// <summary>The event a match is played as: the round's event, copied when the tournament
        /// brings its own gear or forces rating on or off.</summary>
        private CANEvent EventFor(Tournament t, BracketMatch m)
        {
            var ev = manager.FindEvent(m.EventCode);
            // ownGear only forces a copy when the event lacks it; ratedMode 0 keeps the event's
            // own setting.
            bool ownGear = t.Settings.ownGear && !ev.OwnGear, rated = t.Settings.ratedMode == 0 ? ev.Rated : t.Settings.ratedMode == 1;
            // The shared event is used unchanged when nothing differs; otherwise a clone's Json is
            // changed, never the original.
            if (!ownGear && rated == ev.Rated) return ev;
            var copy = ev.Clone();
            if (ownGear) copy.Json["ownGear"] = true;
            copy.Json["rated"] = rated;
            return copy;
        }

        /// <summary>A free, enabled place of the tournament's arenas (any when none are picked) for the event.</summary>
        private EventPlace PlaceFor(Tournament t, CANEvent ev) =>
            manager.Places.Matching(ev).FirstOrDefault(p => p.Enabled && !p.Occupied && p.Spawns.Count >= ev.RequiredSpawns
                && (t.Settings.places.Count == 0 || t.Settings.places.Contains(p.Id)));

        /// <summary>Asks the match's players whether they are ready, or starts it at once when there
        /// is no ready window or no player to ask. Null when called, else why not.</summary>
        private string Call(Tournament t, BracketMatch m)
        {
            var ev = manager.FindEvent(m.EventCode);
            // Every refusal comes before any state change, so a refused match stays Pending.
            if (ev == null) return $"the event {m.EventCode} is gone.";
            if (!manager.AdminState.IsEventEnabled(ev.Code)) return $"{ev.Code} is switched off.";
            // Empty slots are skipped, and every member of the filled slots counts, bots included.
            var uids = m.Entrants.Where(e => e != "").SelectMany(e => t.Entrant(e).Uids).ToList();
            // Bots may be in several matches, so only humans are checked for being busy.
            string busy = Humans(uids).FirstOrDefault(manager.InMatch);
            if (busy != null) return $"{manager.NameOf(busy)} is in another match.";
            if (PlaceFor(t, ev) == null) return $"there is no free arena for {ev.Code}.";

            // The per-call lists are cleared because a void match is called again later.
            m.State = BracketMatchState.AwaitingReady;
            m.Ready.Clear();
            m.Absent.Clear();
            m.Forfeit.Clear();
            m.ReadyDeadline = 0;
            // With no window, or only bots, the check ends at once. A deadline of 0 never counts
            // as closed, so online players count as present.
            if (t.Settings.readySeconds <= 0 || !Humans(uids).Any())
            {
                EndReadyCheck(t, m, null);
                return null;
            }
            // readySeconds 60 gives a deadline 60000 ms from now.
            m.ReadyDeadline = Now + t.Settings.readySeconds * 1000L;
            string round = m.ThirdPlace ? "Third place" : t.IsFinal(m) ? "Final" : "Round " + m.Round;
            // Each online human gets a prompt naming the other sides.
            foreach (var entrant in m.Entrants.Where(e => e != "").Select(t.Entrant))
                foreach (var player in Humans(entrant.Uids).Select(Online).Where(p => p != null))
                    manager.NetworkHandler.Send(new TournamentReadyRequestMsg
                    {
                        TournamentId = t.Id, MatchId = m.Id, TournamentName = t.Settings.name, EventCode = ev.Code,
                        OpponentName = string.Join(", ", m.Entrants.Where(e => e != "" && e != entrant.Id).Select(e => t.Entrant(e).Name)),
                        RoundLabel = round, TimeoutSeconds = t.Settings.readySeconds
                    }, player);
            Changed();
            return null;
        }

        /// <summary>A player's answer: ready, or tapping out, which forfeits their side.</summary>
        public void ReadyAnswer(IServerPlayer player, TournamentReadyResponseMsg msg)
        {
            var t = Find(msg.TournamentId);
            var m = t?.Match(msg.MatchId);
            var entrant = t?.EntrantOf(player.PlayerUID);
            // Answers to a closed or other match, from outsiders or from a side that already
            // tapped out, are ignored.
            if (m == null || m.State != BracketMatchState.AwaitingReady || entrant == null || !m.Entrants.Contains(entrant.Id) || m.Forfeit.Contains(entrant.Id)) return;
            // The sides still in, counted before this answer's forfeit is added.
            var sides = m.Entrants.Where(e => e != "" && !m.Forfeit.Contains(e)).ToList();
            if (msg.Accept)
            {
                m.Ready.Add(player.PlayerUID);
                // Bots never answer, so only the humans of the remaining sides must all be ready
                // to end early.
                if (sides.SelectMany(e => Humans(t.Entrant(e).Uids)).All(m.Ready.Contains)) EndReadyCheck(t, m, "everyone is ready");
            }
            else
            {
                m.Forfeit.Add(entrant.Id);
                // The check closes once the sides left can all go through. With two sides, one
                // tap-out closes it. With three sides and advance 1, it needs two tap-outs.
                if (sides.Count - 1 <= m.Advance) EndReadyCheck(t, m, entrant.Name + " tapped out");
            }
            Changed();
        }

        /// <summary>
        /// Closes the ready check: a side with nobody ready is absent; the sides there play, or go
        /// through without playing when no more are left than go on.
        /// </summary>
        private void EndReadyCheck(Tournament t, BracketMatch m, string reason)
        {
            // Before the window closes (all ready, a tap-out) an online player who has not answered yet still plays.
            bool closed = m.State == BracketMatchState.AwaitingReady && Now >= m.ReadyDeadline && m.ReadyDeadline > 0;
            // Rebuilt from scratch on each check.
            m.Playing.Clear();
            m.Players.Clear();
            foreach (var id in m.Entrants.Where(e => e != "" && !m.Forfeit.Contains(e)))
            {
                // Bots and ready players are always present. Before the window closes, an online
                // player who has not answered also counts.
                var here = t.Entrant(id).Uids.Where(u => BotIdentity.IsBot(u) || m.Ready.Contains(u) || (!closed && Online(u) != null)).ToList();
                // A side with no one present is absent and is left out of the match.
                if (here.Count == 0) { m.Absent.Add(id); continue; }
                m.Playing.Add(id);
                m.Players.AddRange(here);
            }
            // Null comes from a call with no window; no prompt was sent then, so none is closed.
            if (reason != null) CloseReady(t, m, reason);
            // The match is played only with two or more sides and more than go through (one in the
            // final). Four sides with advance 2 but two present go through unplayed.
            if (m.Playing.Count >= 2 && m.Playing.Count > (t.IsFinal(m) ? 1 : m.Advance))
            {
                m.State = BracketMatchState.Starting;
                Launch(t, m);
                Changed();
            }
            else Resolve(t, m, m.Playing.ToList(), m.Forfeit.Count > 0 ? "forfeit" : "walkover");
        }

        private void CloseReady(Tournament t, BracketMatch m, string reason)
        {
            // Every online human in the match is told, including sides that are absent or forfeit.
            var players = m.Entrants.Where(e => e != "").SelectMany(e => Humans(t.Entrant(e).Uids)).Select(Online).Where(p => p != null).ToArray();
            manager.NetworkHandler.Send(new TournamentReadyClosedMsg { TournamentId = t.Id, MatchId = m.Id, Reason = reason }, players);
        }

        /// <summary>Starts the match with the sides there, at one of the tournament's arenas; tried
        /// again on the next tick while no arena is free.</summary>
        private void Launch(Tournament t, BracketMatch m)
        {
            var ev = EventFor(t, m);
            // Bot players need the event adjusted before an arena is picked.
            if (m.Players.Any(BotIdentity.IsBot)) ev = BotMatchSupport.EnsureBotsCanSpawn(ev);
            var place = PlaceFor(t, ev);
            // No free arena: the match stays Starting with no RunningId, and RunMatches retries
            // it.
            if (place == null) return;
            var lineup = new TeamAssembly();
            // Each playing side becomes one team, made of single-player registrations for its
            // present members only, each with their chosen class.
            foreach (var id in m.Playing)
                lineup.AddTeam(t.Entrant(id).Uids.Where(m.Players.Contains).Select(u => new Registration(ev, new List<string> { u })
                {
                    LoadoutSet = t.Loadouts.GetValueOrDefault(u), MarkedUsed = true
                }).ToList());
            var match = manager.StartMatch(ev, lineup, MatchStartSource.External, place);
            // A refused start is also retried on the next tick.
            if (match == null) return;
            // Links the running event back to this match for OnMatchEnded.
            m.RunningId = match.Id;
        }

        /// <summary>A tournament match has ended: its sides are ranked by the result (ties by seed);
        /// a void one is called again, unless it never ran because sides could not enter: those are absent.</summary>
        private void OnMatchEnded(RunningEvent match)
        {
            // The running event is traced to its bracket match by RunningId; zero never matches.
            var t = All.FirstOrDefault(x => x.State == TournamentState.Running && x.Matches.Any(m => m.RunningId == match.Id && m.RunningId != 0));
            var m = t?.Matches.First(x => x.RunningId == match.Id);
            if (m == null) return;
            // Cleared so this match cannot be found for the same run again.
            m.RunningId = 0;
            // Only a match with no result and no elapsed time checks for absent sides. A side
            // counts as gone when each of its present players dropped out before the start.
            var gone = match.Result != null || match.ElapsedSeconds > 0 ? new List<string>()
                : m.Playing.Where(id => t.Entrant(id).Uids.Where(m.Players.Contains).All(match.Roster.IsPreStartDropout)).ToList();
            if (gone.Count > 0)
            {
                m.Absent.AddRange(gone);
                // The rest go through as a walkover; with no one left, Resolve voids the match.
                Resolve(t, m, m.Playing.Except(gone).ToList(), "walkover");
                return;
            }
            // A void run puts the match back to Pending, so it is called again with a fresh ready
            // check.
            if (match.Result == null)
            {
                m.State = BracketMatchState.Pending;
                Changed();
                return;
            }
            // A side with any winner ranks -1. Otherwise its rank is the index of the first
            // ranking group holding one of its members, and an unplaced side ranks last.
            int RankOf(string id)
            {
                var uids = t.Entrant(id).Uids;
                if (uids.Any(match.Result.Won)) return -1;
                int i = match.Result.Ranking?.FindIndex(b => uids.Any(b.Contains)) ?? -1;
                return i < 0 ? int.MaxValue : i;
            }
            // Equal ranks fall back to seed: two sides both at -1 go lower seed first.
            var order = m.Playing.OrderBy(RankOf).ThenBy(id => t.Entrant(id).Seed).ToList();
            // Marked a tiebreak when the top two share a rank.
            Resolve(t, m, order, order.Count > 1 && RankOf(order[0]) == RankOf(order[1]) ? "tiebreak" : "win");
        }

        /// <summary>Records the match's order (those who did not play last), advances the bracket and
        /// finishes the tournament when every match is decided.</summary>
        private void Resolve(Tournament t, BracketMatch m, List<string> order, string kind)
        {
            // Sides that did not play are listed after the order. Through later drops the absent
            // and forfeit ones.
            m.Ranking = order.Concat(m.Entrants.Where(e => e != "" && !order.Contains(e))).ToList();
            // Nobody there and nobody through: void.
            m.State = order.Count == 0 ? BracketMatchState.Void : BracketMatchState.Done;
            m.ResultKind = kind;
            // Settle fills the next matches from this ranking and passes on any byes this makes.
            t.Settle();
            // Checked after Settle, since byes it creates may decide the last matches.
            if (t.Matches.All(x => x.Decided)) Finish(t);
            Changed();
        }

        /// <summary>Places the entrants, pays the pot (less the rake, by the split) and the prizes per
        /// placing, and queues the next one when it repeats.</summary>
        private void Finish(Tournament t)
        {
            var s = t.Settings;
            t.Placing = t.ComputePlacing();
            t.State = TournamentState.Finished;
            // Released before paying, once the tournament is over.
            Hold(t, false);
            // The pot is built from FeesPaid, which still holds every fee taken and not refunded.
            var pot = t.Pot();
            for (int place = 0; place < t.Placing.Count; place++)
            {
                var humans = Humans(t.Entrant(t.Placing[place]).Uids).ToList();
                // Places past the split list get no share of the pot.
                int percent = place < s.split.Count ? s.split[place] : 0;
                // Rake comes off first, then the place's percent, then the share is divided
                // between the team's humans, rounding down at each step. A pot of 100 with rake
                // 10, split 50 and two players gives (100 − 10) × 50 / 100 / 2 = 22 each. A
                // place's prize list is given whole to each player.
                var items = pot.Select(i => new RewardItem { Code = i.Code, Quantity = (i.Quantity - i.Quantity * s.rakePercent / 100) * percent / 100 / Math.Max(1, humans.Count) })
                    .Where(i => i.Quantity > 0).Concat(place < s.prizes.Count ? ItemSetUtil.Parse(s.prizes[place]) : new List<RewardItem>()).ToList();
                // A team of bots only has no humans, so its place pays nobody.
                foreach (var uid in humans)
                {
                    var player = Online(uid);
                    // An offline player gets nothing later; only a warning is logged.
                    if (player == null) { if (items.Count > 0) log.Warning("{0}: {1} is offline and gets no prize", Name(t), manager.NameOf(uid)); continue; }
                    payout.GiveAll(player, items);
                    Tell(uid, $"{Name(t)} is over: you placed #{place + 1}" + (items.Count > 0 ? $" and won {ItemSetUtil.Pack(items)}." : "."));
                }
            }
            log.Notification("{0} finished: {1}", Name(t), string.Join(", ", t.Placing.Select(id => t.Entrant(id).Name)));
            // Finished tournaments stay in the file; a repeat is a new tournament.
            Repeat(t);
        }

        /// <summary>A fresh copy opens at the next daily time, else this many minutes after the end.</summary>
        private void Repeat(Tournament t)
        {
            var s = t.Settings;
            // Daily times take precedence; with none, repeatMinutes is used; with neither, there
            // is no repeat.
            var times = ParseTimesOfDay(s.repeatAt);
            long at;
            if (times != null && times.Length > 0)
            {
                // Local time of the tournament clock, which follows game time.
                var local = DateTimeOffset.FromUnixTimeMilliseconds(Now).ToLocalTime();
                int minute = local.Hour * 60 + local.Minute;
                // The next listed minute after the current one, or the first time tomorrow (plus
                // 1440), counted from the start of this minute. At 20:15:30 with [1140, 1290],
                // this gives 21:30; at 22:00 it gives 19:00 the next day.
                at = Now - local.Second * 1000 - local.Millisecond + (times.FirstOrDefault(x => x > minute, times[0] + 1440) - minute) * Minute;
            }
            else if (s.repeatMinutes > 0) at = Now + s.repeatMinutes * Minute;
            else return;
            // The settings are copied through a JSON round trip, so the copy shares no lists with
            // the original.
            var copy = new Tournament { Id = Data.NextId++, Settings = JsonConvert.DeserializeObject<TournamentSettings>(JsonConvert.SerializeObject(s)) };
            // Timers are counted as if saved openInMinutes before `at`, so the deadline keeps its
            // offset from the opening.
            Schedule(copy, at - s.openInMinutes * Minute);
            // Set outright, so the copy opens at `at` even when openInMinutes is 0.
            copy.OpenAt = at;
            // Saved by the caller's next Changed.
            All.Add(copy);
        }
    }
}
