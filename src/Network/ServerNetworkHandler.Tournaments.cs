/*
 * Serves the tournament screens by passing requests to TournamentManager and sending back lists
 * and brackets. The list a player gets depends on tournamentHistoryWanted, which each list request
 * sets. PushTournamentList reads it again, so a push resends the view the player last chose.
 * Signups and admin actions answer in chat through Tell, then resend the list or bracket so the
 * client shows the new state. Visible hides drafts in both the list and bracket requests.
 */
using System.Collections.Generic;
using System.Linq;
using lanlara.src.Bots;
using lanlara.src.EventManagers.events;
using lanlara.src.Tournaments;
using Newtonsoft.Json;
using Vintagestory.API.Server;

namespace lanlara.src.Network
{
    /// <summary>Tournaments: the list, the bracket, signups, the ready check and the admin actions.</summary>
    public partial class ServerNetworkHandler
    {
        /// <summary>Players who last asked for the list with its history, so a push keeps it.</summary>
        private readonly HashSet<string> tournamentHistoryWanted = new HashSet<string>();

        /// <summary>
        /// Shorthand for the manager's tournament store used by every handler below.
        /// </summary>
        private TournamentManager Tournaments => manager.Tournaments;

        /// <summary>
        /// Called once from the constructor; the admin message goes through OnAdmin, so non-admins
        /// never reach OnTournamentAdminAction.
        /// </summary>
        partial void RegisterTournamentHandlers()
        {
            On<RequestTournamentListMsg>((player, msg) =>
            {
                // The flag is per uid and is replaced on every list request, so asking without
                // history turns it off again.
                if (msg.IncludeHistory) tournamentHistoryWanted.Add(player.PlayerUID);
                else tournamentHistoryWanted.Remove(player.PlayerUID);
                SendTournamentList(player);
            });
            On<RequestTournamentBracketMsg>((player, msg) =>
            {
                // An unknown id or a draft the player may not see gets no reply at all.
                var t = Tournaments.Find(msg.TournamentId);
                if (t != null && Visible(player, t)) SendTournamentBracket(player, t);
            });
            On<TournamentSignupMsg>((player, msg) =>
            {
                // The signup result text is shown whether or not it succeeded. The `is Tournament
                // t` pattern also skips the bracket when the id does not exist.
                Tell(player, Tournaments.Signup(player, msg));
                if (Tournaments.Find(msg.TournamentId) is Tournament t) SendTournamentBracket(player, t);
            });
            // No reply is sent from here; any answer is left to ReadyAnswer.
            On<TournamentReadyResponseMsg>((player, msg) => Tournaments.ReadyAnswer(player, msg));
            OnAdmin<TournamentAdminActionMsg>(OnTournamentAdminAction);
        }

        /// <summary>
        /// Every action sends a chat reply, the admin's list, and where possible the bracket, in
        /// that order.
        /// </summary>
        private void OnTournamentAdminAction(IServerPlayer admin, TournamentAdminActionMsg msg)
        {
            var t = Tournaments.Find(msg.TournamentId);
            // "save" is checked before the null test, so SaveSettings is called even when Find
            // found nothing. Every other action needs an existing tournament, and an unmatched
            // action string falls through to the last text.
            string reply = msg.Action == "save" ? Tournaments.SaveSettings(msg.TournamentId, msg.ConfigJson)
                : t == null ? $"There is no tournament #{msg.TournamentId}."
                : msg.Action == "open" ? Tournaments.Open(t)
                : msg.Action == "start" ? Tournaments.Start(t)
                : msg.Action == "cancel" ? Tournaments.Cancel(t, "by " + admin.PlayerName)
                : msg.Action == "bots" ? Tournaments.AddBots(t, msg.MatchId)
                : msg.Action == "forcecall" ? Tournaments.ForceCall(t)
                : $"Unknown tournament action '{msg.Action}'.";
            // The reply goes out before the refreshed list, so the chat message matches the state
            // the list then shows.
            Tell(admin, reply);
            SendTournamentList(admin);
            // With no tournament found and an id of 0, the bracket shown is the last entry in
            // Tournaments.All. Any other missing id shows no bracket.
            t ??= msg.TournamentId == 0 ? Tournaments.All.LastOrDefault() : null;
            if (t != null) SendTournamentBracket(admin, t);
        }

        /// <summary>Drafts only to admins, unless shown before signup.</summary>
        private bool Visible(IServerPlayer player, Tournament t) =>
            t.State != TournamentState.Draft || t.Settings.showBeforeSignup || IsAdmin(player);

        /// <summary>Every online player gets their own list again.</summary>
        public void PushTournamentList()
        {
            // Each player gets their own call because Visible and the history flag differ per
            // player.
            foreach (var player in sapi.World.AllOnlinePlayers.OfType<IServerPlayer>()) SendTournamentList(player);
        }

        /// <summary>The rows this player may see; finished and cancelled ones only with the history.</summary>
        public void SendTournamentList(IServerPlayer player)
        {
            // Finished and later states are left out unless the history flag is set.
            bool history = tournamentHistoryWanted.Contains(player.PlayerUID);
            // This relies on the TournamentState order: any state declared before Finished counts
            // as active and is always listed.
            var rows = Tournaments.All.Where(t => (history || t.State < TournamentState.Finished) && Visible(player, t)).ToList();
            // Every array is indexed by the same row, so the client pairs Ids[i] with Names[i] and
            // so on. Times are milliseconds turned into seconds by dividing by 1000. The deadline
            // is the smaller of DeadlineAt and CloseAt that is above 0, so 5000 and 9000 give 5, 0
            // and 9000 give 9, and both 0 give 0.
            Send(new TournamentListMsg
            {
                Ids = rows.Select(t => t.Id).ToArray(),
                Names = rows.Select(t => t.Settings.name).ToArray(),
                States = rows.Select(t => (int)t.State).ToArray(),
                EventCodesPacked = rows.Select(t => string.Join(";", t.Settings.eventCodes)).ToArray(),
                EntrantCounts = rows.Select(t => t.Entrants.Count).ToArray(),
                MaxEntrants = rows.Select(t => t.Settings.maxEntrants).ToArray(),
                EntryFeePacked = rows.Select(t => t.Settings.fee).ToArray(),
                PotPacked = rows.Select(t => ItemSetUtil.Pack(t.Pot())).ToArray(),
                YouAreIn = rows.Select(t => t.EntrantOf(player.PlayerUID) != null).ToArray(),
                SignupDeadlineUnix = rows.Select(t => new[] { t.DeadlineAt, t.CloseAt }.Where(at => at > 0).DefaultIfEmpty(0).Min() / 1000).ToArray(),
                TeamSizes = rows.Select(t => t.Settings.teamSize).ToArray(),
                OpenAtUnix = rows.Select(t => t.OpenAt / 1000).ToArray()
            }, player);
        }

        /// <summary>Entrants, matches and the saved settings (its fields and the whole ConfigJson).</summary>
        public void SendTournamentBracket(IServerPlayer player, Tournament t)
        {
            // Short names for the settings and matches; each array below follows entrant order or
            // match order, index for index.
            var s = t.Settings;
            var m = t.Matches;
            // Bot uids are named through BotIdentity and others through the manager. Empty slots
            // pack as "" so slot positions survive the ';' join. MatchWinner lists the first
            // Advance entrants of Through() only once Decided, so Advance 2 gives "a;b". The ready
            // deadline is sent only while AwaitingReady. ConfigJson repeats the whole settings
            // object beside the single fields.
            Send(new TournamentBracketMsg
            {
                TournamentId = t.Id,
                Name = s.name,
                State = (int)t.State,
                EntrantIds = t.Entrants.Select(e => e.Id).ToArray(),
                EntrantNames = t.Entrants.Select(e => e.Name).ToArray(),
                EntrantSeeds = t.Entrants.Select(e => e.Seed).ToArray(),
                EntrantMembers = t.Entrants.Select(e => string.Join(", ", e.Uids.Select(u => BotIdentity.IsBot(u) ? BotIdentity.NameOfUid(u) : manager.NameOf(u)))).ToArray(),
                MatchIds = m.Select(x => x.Id).ToArray(),
                MatchRounds = m.Select(x => x.Round).ToArray(),
                MatchSlots = m.Select(x => x.Slot).ToArray(),
                MatchSlotsPacked = m.Select(x => string.Join(";", x.Entrants.Select(e => e ?? ""))).ToArray(),
                MatchWinner = m.Select(x => string.Join(";", x.Decided ? x.Through().Take(x.Advance) : Enumerable.Empty<string>())).ToArray(),
                MatchStates = m.Select(x => (int)x.State).ToArray(),
                MatchFeedsPacked = m.Select(x => string.Join(";", x.FeedMatch)).ToArray(),
                MatchAdvanceCount = m.Select(x => x.Advance).ToArray(),
                MatchIsThirdPlace = m.Select(x => x.ThirdPlace).ToArray(),
                MatchEventCode = m.Select(x => x.EventCode).ToArray(),
                MatchReadyDeadline = m.Select(x => x.State == BracketMatchState.AwaitingReady ? x.ReadyDeadline / 1000 : 0).ToArray(),
                MatchResultKind = m.Select(x => x.ResultKind).ToArray(),
                MatchAbsentPacked = m.Select(x => string.Join(";", x.Absent)).ToArray(),
                AllowedLoadouts = s.classes.ToArray(),
                PotPacked = ItemSetUtil.Pack(t.Pot()),
                PotSplitPercents = s.split.ToArray(),
                PlacementPrizesPacked = s.prizes.ToArray(),
                FinalPlacementEntrantIds = t.Placing.ToArray(),
                EntryFeePacked = s.fee,
                RakePercent = s.rakePercent,
                ThirdPlaceMatch = s.thirdPlace,
                MaxEntrants = s.maxEntrants,
                PartiesPerMatch = s.sides,
                AdvancePerMatch = s.advance,
                OpenAtUnix = t.OpenAt / 1000,
                SignupWindowMinutes = s.signupWindowMinutes,
                RepeatEveryMinutes = s.repeatMinutes,
                RepeatAtPacked = s.repeatAt,
                ShowBeforeSignup = s.showBeforeSignup,
                ConfigJson = JsonConvert.SerializeObject(s)
            }, player);
        }
    }
}
