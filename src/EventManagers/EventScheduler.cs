using System;
using System.Collections.Generic;
using System.Linq;
using lanlara.src.EventManagers.events;
using lanlara.src.Network;
using Vintagestory.API.Server;

namespace lanlara.src.EventManagers
{
    /// <summary>
    /// The auto-scheduler and the signup windows. Every interval, with enough players online, it
    /// opens a signup window for the next enabled, ready event of the rotation (admins open and
    /// cancel windows too). A window holds the event's queue; when it ends, the event starts from
    /// whoever signed up.
    /// </summary>
    public class EventScheduler
    {
        /// <summary>An event open for signing up until EndsAtMs (game time).</summary>
        public class Signup
        {
            public CANEvent Event;
            public long EndsAtMs;
            /// <summary>Registrations the last invite counted, to see when to update it.</summary>
            public int Registered;
        }

        private readonly CANEventManager manager;
        private readonly List<Signup> signups = new List<Signup>();
        private long nextAtMs;
        private int rotationIndex;

        public EventScheduler(CANEventManager manager)
        {
            this.manager = manager;
            nextAtMs = Now + IntervalMs;
        }

        private Config Config => manager.Config;
        private long Now => manager.sapi.World.ElapsedMilliseconds;
        private long IntervalMs => manager.Config.schedulerIntervalMinutes * 60000L;
        private IServerPlayer[] Online => manager.sapi.World.AllOnlinePlayers.Cast<IServerPlayer>().ToArray();

        /// <summary>The open signup windows.</summary>
        public IReadOnlyList<Signup> Signups => signups;

        public bool SignupOpen(string code) => FindSignup(code) != null;

        private Signup FindSignup(string code) =>
            signups.FirstOrDefault(s => string.Equals(s.Event.Code, code, StringComparison.OrdinalIgnoreCase));

        public float SecondsLeft(Signup signup) => Math.Max(0, (signup.EndsAtMs - Now) / 1000f);

        /// <summary>Time to the next turn; 0 while the scheduler is off.</summary>
        public float SecondsUntilNext => Config.schedulerEnabled ? Math.Max(0, (nextAtMs - Now) / 1000f) : 0;

        /// <summary>Turns the scheduler on or off and sets its interval, saved in the config; the
        /// next turn comes a full interval from now.</summary>
        public void Configure(bool enabled, int intervalMinutes)
        {
            Config.schedulerEnabled = enabled;
            Config.schedulerIntervalMinutes = intervalMinutes;
            nextAtMs = Now + IntervalMs;
            AdminStateStore.SaveConfig(manager.sapi, Config);
        }

        /// <summary>Whether the event could start now and, if not, why: the causes are checked in
        /// EventReadiness's order, so the first one in the way is named.</summary>
        public (EventReadiness Readiness, string Detail) Readiness(CANEvent ev)
        {
            var places = manager.Places.Matching(ev).ToList();
            var enabled = places.Where(p => p.Enabled).ToList();
            var free = enabled.Where(p => !p.Occupied).ToList();
            var ready = free.Where(p => p.Spawns.Count >= ev.RequiredSpawns).ToList();
            if (!manager.AdminState.IsEventEnabled(ev.Code)) return (EventReadiness.EventDisabled, "Turned off by an admin.");
            if (places.Count == 0) return (EventReadiness.NoPlaceWithTags, "No place has the types " + string.Join(", ", ev.PlaceTypes) + ".");
            if (enabled.Count == 0) return (EventReadiness.AllDisabled, $"All {places.Count} place(s) with its types are disabled.");
            if (free.Count == 0) return (EventReadiness.AllBusy, $"All {enabled.Count} enabled place(s) are in use.");
            if (ready.Count == 0) return (EventReadiness.NoSpawns, $"Needs {ev.RequiredSpawns} spawns; the free places have at most {free.Max(p => p.Spawns.Count)}.");
            return (EventReadiness.Ready, $"{ready.Count} place(s) free: " + string.Join(", ", ready.Select(p => p.Name)));
        }

        /// <summary>The rotation's next event that is enabled, ready and not open for signup
        /// already; with advance, the rotation moves past it.</summary>
        public CANEvent NextEvent(bool advance)
        {
            var rotation = Config.schedulerRotation ?? new string[0];
            for (int i = 0; i < rotation.Length; i++)
            {
                int at = (rotationIndex + i) % rotation.Length;
                var ev = manager.FindEvent(rotation[at]);
                if (ev == null || SignupOpen(ev.Code) || Readiness(ev).Readiness != EventReadiness.Ready) continue;
                if (advance) rotationIndex = (at + 1) % rotation.Length;
                return ev;
            }
            return null;
        }

        /// <summary>Ends windows whose time is up, updates invites as players sign up, and takes
        /// the scheduler's turn when it is due: a turn that cannot start anything passes.</summary>
        internal void OnTick()
        {
            foreach (var signup in signups.ToList())
            {
                if (Now >= signup.EndsAtMs) EndSignup(signup);
                else if (manager.Queued(signup.Event.Code).Count() != signup.Registered) SendInvite(signup, true);
            }
            if (!Config.schedulerEnabled || Now < nextAtMs) return;
            nextAtMs = Now + IntervalMs;
            // An open window becomes a match, so it counts against the concurrent maximum.
            if (manager.SchedulerHolds.Count > 0 || Online.Length < Config.schedulerMinPlayers
                || manager.RunningEventsSnapshot().Count + signups.Count >= Config.maxConcurrentEvents) return;
            var next = NextEvent(true);
            if (next != null) OpenSignup(next, Config.schedulerSignupSeconds);
        }

        /// <summary>Opens the event for signing up for this many seconds (the scheduler's window
        /// when 0 or less) and invites everyone online; false when it is open already.</summary>
        public bool OpenSignup(CANEvent ev, int seconds)
        {
            if (SignupOpen(ev.Code)) return false;
            if (seconds <= 0) seconds = Config.schedulerSignupSeconds;
            var signup = new Signup { Event = ev, EndsAtMs = Now + seconds * 1000L };
            signups.Add(signup);
            manager.Log.Notification("Signup for {0} open for {1}s", ev.Code, seconds);
            SendInvite(signup, false);
            return true;
        }

        /// <summary>Closes the event's window and takes back its registrations; false when none is open.</summary>
        public bool CancelSignup(CANEvent ev, string reason)
        {
            var signup = FindSignup(ev.Code);
            if (signup == null) return false;
            foreach (var uid in manager.Queued(ev.Code).SelectMany(r => r.Uids).ToList()) manager.Dequeue(uid);
            Close(signup, reason);
            return true;
        }

        /// <summary>The window's time is up: the queue hold lifts and the event starts from whoever
        /// signed up, by the queue's rule (enough players, a free place); if it cannot, they stay queued.</summary>
        private void EndSignup(Signup signup)
        {
            signups.Remove(signup);
            var match = manager.TryAssemble(signup.Event, MatchStartSource.Queue);
            Close(signup, match != null ? "Signup closed: the match is starting."
                : "Signup closed without enough players or a free place; whoever signed up stays queued.");
        }

        private void Close(Signup signup, string reason)
        {
            signups.Remove(signup);
            manager.Log.Notification("Signup for {0} closed: {1}", signup.Event.Code, reason);
            manager.NetworkHandler.Send(new EventInviteClosedMsg { EventCode = signup.Event.Code, Reason = reason }, Online);
        }

        /// <summary>The invite to every player online, with the sign-ups so far (parties, as the
        /// lineup counts them) and whether the player is one of them.</summary>
        private void SendInvite(Signup signup, bool isUpdate)
        {
            var ev = signup.Event;
            var queued = manager.Queued(ev.Code).ToList();
            signup.Registered = queued.Count;
            // With teams, parties join the teams, so the players cap them; otherwise each is a side.
            int maxParties = ev.AssemblingEB?.Teams > 0 ? ev.MaxPlayers : Math.Min(ev.AssemblingEB?.MaxPartiesCount ?? int.MaxValue, ev.MaxPlayers);
            foreach (var player in Online)
            {
                manager.NetworkHandler.Send(new EventInviteMsg
                {
                    EventCode = ev.Code,
                    Category = ev.Category,
                    SecondsLeft = SecondsLeft(signup),
                    Registered = queued.Count,
                    MaxParties = maxParties,
                    YouAreIn = queued.Any(r => r.Uids.Contains(player.PlayerUID)),
                    IsUpdate = isUpdate
                }, player);
            }
        }
    }
}
