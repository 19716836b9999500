/*
 * Keeps the tournament Setup form in fields, packs them into camel-case JSON and sends them to the
 * server as a "save" admin action, and reads the stored JSON back into the fields the list and
 * bracket messages lack. A new tournament is saved with id 0. The list ids known at that moment
 * are kept, so when a refreshed list arrives, the first unseen id carrying the draft's name ends
 * draft mode and becomes the selection. The drawing methods render class and arena pickers limited
 * to the ticked events, the pot split and prize editors, and buttons that depend on the
 * tournament's state. The bracket view reads the message's parallel per-match arrays through the
 * bounds-checked Pick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ImGuiNET;
using lanlara.src.EventManagers.events;
using lanlara.src.Network;
using lanlara.src.Tournaments;

namespace lanlara.src.Gui
{
    public partial class AdminPanelDialog
    {
        /// <summary>
        /// Camel-case names on write and case-insensitive matching on read; SaveTournamentConfig
        /// and LoadTourConfig share these options, so the two sides agree on property names.
        /// </summary>
        private static readonly JsonSerializerOptions TourJson = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Holds -1, which no listed tournament id equals; OnTournamentListReceived puts it back to
        /// -1 after it switches the selection to a newly saved draft.
        /// </summary>
        private long tourLoadedFor = -1;
        private string tourName = "Tournament";
        private readonly List<string> tourEventCodes = new List<string>();
        private readonly List<long> tourPlaces = new List<long>();
        private readonly List<string> tourClasses = new List<string>();
        private int tourTeamSize = 1;
        private int tourMaxEntrants = 16;
        private int tourReadySeconds = 60;
        private int tourConcurrent = 1;
        private int tourAdvance = 1;
        private string tourRepeatAt = "";
        private bool tourShowBeforeSignup = true;
        private bool tourThirdPlace = true;
        private bool tourPauseScheduler = true;
        private int tourAutoStartDelay;
        private readonly List<RewardItem> tourFee = new List<RewardItem>();
        /// <summary>
        /// The default split adds up to 100, so DrawTourSplitEditor shows no warning until someone
        /// edits it.
        /// </summary>
        private readonly List<int> tourSplit = new List<int> { 60, 30, 10 };
        /// <summary>
        /// One item list per placing, with index 0 as first place; on save each inner list is
        /// packed into one string of Prizes.
        /// </summary>
        private readonly List<List<RewardItem>> tourPrizes = new List<List<RewardItem>>();
        /// <summary>The ids listed when a draft was saved; the first other id listed later is the draft's.</summary>
        private long[] tourIdsAtSave;

        /// <summary>The Setup form as the server stores it (TournamentAdminActionMsg.ConfigJson).</summary>
        private class TourConfig
        {
            public string Name { get; set; }
            public string[] EventCodes { get; set; }
            public long[] Places { get; set; }
            public string[] Classes { get; set; }
            public int TeamSize { get; set; }
            public int MaxEntrants { get; set; }
            public int ReadySeconds { get; set; }
            public int Concurrent { get; set; }
            public bool ManualStart { get; set; }
            public int DeadlineMinutes { get; set; }
            public int OpenInMinutes { get; set; }
            public int SignupWindowMinutes { get; set; }
            public int RepeatMinutes { get; set; }
            public string RepeatAt { get; set; }
            public bool ShowBeforeSignup { get; set; }
            public int AutoStart { get; set; }
            public int AutoStartDelaySeconds { get; set; }
            public int Sides { get; set; }
            public int Advance { get; set; }
            public bool ThirdPlace { get; set; }
            public bool OwnGear { get; set; }
            public bool LockClass { get; set; }
            public bool PauseScheduler { get; set; }
            public int SeedMode { get; set; }
            public int RatedMode { get; set; }
            public string Fee { get; set; }
            public int RakePercent { get; set; }
            public int[] Split { get; set; }
            public string[] Prizes { get; set; }
        }

        private void SaveTournamentConfig()
        {
            // The lists are copied with ToArray into the message object. The fee and every prize
            // list go through ItemSetUtil.Pack, so each reaches the server as a packed string
            // rather than a nested array.
            string json = JsonSerializer.Serialize(new TourConfig
            {
                Name = tourName, EventCodes = tourEventCodes.ToArray(), Places = tourPlaces.ToArray(), Classes = tourClasses.ToArray(),
                TeamSize = tourTeamSize, MaxEntrants = tourMaxEntrants, ReadySeconds = tourReadySeconds, Concurrent = tourConcurrent,
                ManualStart = tourManualStart, DeadlineMinutes = tourDeadlineMinutes, OpenInMinutes = tourOpenInMinutes,
                SignupWindowMinutes = tourSignupWindow, RepeatMinutes = tourRepeatMinutes, RepeatAt = tourRepeatAt,
                ShowBeforeSignup = tourShowBeforeSignup, AutoStart = tourAutoStart, AutoStartDelaySeconds = tourAutoStartDelay,
                Sides = tourSides, Advance = tourAdvance, ThirdPlace = tourThirdPlace, OwnGear = tourOwnGear, LockClass = tourLockClass,
                PauseScheduler = tourPauseScheduler, SeedMode = tourSeedMode, RatedMode = tourRatedMode, Fee = ItemSetUtil.Pack(tourFee),
                RakePercent = tourRake, Split = tourSplit.ToArray(), Prizes = tourPrizes.Select(ItemSetUtil.Pack).ToArray()
            }, TourJson);

            // Id 0 asks the server for a new tournament; any other id saves over the selected one.
            long id = tourCreating ? 0 : tourSelectedId;
            networkHandler.SendTournamentAdminAction(new TournamentAdminActionMsg { Action = "save", TournamentId = id, ConfigJson = json });
            // Snapshot the ids before the list is requested again, so OnTournamentListReceived can
            // tell the new tournament apart from older ones with the same name; with no list yet,
            // the snapshot is empty.
            if (tourCreating) tourIdsAtSave = networkHandler.TournamentList.Value?.Ids ?? Array.Empty<long>();
            networkHandler.RequestTournamentList(false);
            LogAction(true, tourCreating ? "> create tournament '" + tourName + "'" : "> save tournament #" + id);
        }

        /// <summary>Fills the Setup fields the bracket and list messages lack; those messages fill the rest after.</summary>
        private void LoadTourConfig(string json)
        {
            // A blank config leaves every field as it was.
            if (string.IsNullOrWhiteSpace(json)) return;
            TourConfig c = JsonSerializer.Deserialize<TourConfig>(json, TourJson);
            // Refill swaps the contents in place; a missing array leaves the list empty, which
            // both pickers treat as none ticked, meaning every set or any fitting place.
            Refill(tourPlaces, c.Places);
            Refill(tourClasses, c.Classes);
            tourReadySeconds = c.ReadySeconds;
            tourConcurrent = c.Concurrent;
            tourManualStart = c.ManualStart;
            tourDeadlineMinutes = c.DeadlineMinutes;
            tourAutoStart = c.AutoStart;
            tourAutoStartDelay = c.AutoStartDelaySeconds;
            tourThirdPlace = c.ThirdPlace;
            tourOwnGear = c.OwnGear;
            tourLockClass = c.LockClass;
            tourPauseScheduler = c.PauseScheduler;
            tourSeedMode = c.SeedMode;
            tourRatedMode = c.RatedMode;
        }

        /// <summary>
        /// Clears and then appends, so the readonly list instance the editors hold stays the same
        /// object; null items just leave it empty.
        /// </summary>
        private static void Refill<T>(List<T> list, IEnumerable<T> items)
        {
            list.Clear();
            if (items != null) list.AddRange(items);
        }

        /// <summary>Leaves draft mode once the saved draft (a new id under its name) shows up in the list, with it selected.</summary>
        private void OnTournamentListReceived()
        {
            // Acts only while a draft is open and after SaveTournamentConfig has taken its
            // snapshot.
            if (!tourCreating || tourIdsAtSave == null) return;
            var list = networkHandler.TournamentList.Value;
            // Example: ids {4, 7} at save and a new list {4, 7, 9} where 9 is named like the draft
            // gives 9. A same-named tournament that was already listed is skipped because it is in
            // the snapshot. With no match, FirstOrDefault returns 0.
            long fresh = (list.Ids ?? Array.Empty<long>()).FirstOrDefault(id => Array.IndexOf(tourIdsAtSave, id) < 0 && list.NameAt(Array.IndexOf(list.Ids, id)) == tourName);
            // Nothing matched yet, so keep waiting for a later list; the snapshot is kept for
            // that.
            if (fresh <= 0) return;
            tourIdsAtSave = null;
            tourCreating = false;
            tourSelectedId = fresh;
            // Resetting the loaded marker and the bracket flag makes the newly selected id start
            // out as not yet loaded.
            tourLoadedFor = -1;
            tourBracketRequested = false;
        }

        /// <summary>The list row's state, else the bracket's, else Draft.</summary>
        private int TourStateOf(long tournamentId)
        {
            TournamentListMsg list = networkHandler.TournamentList.Value;
            // A null list counts as zero rows, so the lookup falls through to the bracket.
            for (int i = 0; i < (list?.Count ?? 0); i++)
                if (list.Ids[i] == tournamentId) return list.StateAt(i);
            TournamentBracketMsg b = networkHandler.TournamentBracket.Value;
            // The bracket is used only when it belongs to this id; otherwise Draft, which is how a
            // tournament known to neither message is shown.
            return b != null && b.TournamentId == tournamentId ? b.State : (int)TournamentState.Draft;
        }

        private void DrawTourClassPicker()
        {
            ImGui.Text("Classes");
            HelpMarker("The loadout sets players may pick at signup. None ticked = every set of the events.");
            // Only sets of the ticked events are offered. Distinct merges a set name that appears
            // in several events, so ticking it stores one name for all of them.
            string[] names = (networkHandler.ItemSetList("loadout").Value?.Events ?? Array.Empty<LoadoutEventMsg>())
                .Where(e => tourEventCodes.Contains(e.EventCode))
                .SelectMany(e => e.Sets ?? Array.Empty<LoadoutSetMsg>()).Select(s => s.Name).Distinct().ToArray();
            if (names.Length == 0)
            {
                ImGui.TextDisabled("(the ticked events have no loadout sets)");
                return;
            }
            foreach (string name in names)
            {
                bool on = tourClasses.Contains(name);
                // The ## suffix keeps these checkbox ids apart from other widgets with the same
                // visible label.
                if (ImGui.Checkbox(name + "##tourclass", ref on))
                {
                    // Only offered names are drawn, so a name ticked before its event was unticked
                    // stays in tourClasses with no checkbox to clear it.
                    if (on) tourClasses.Add(name); else tourClasses.Remove(name);
                }
            }
        }

        private void DrawTourArenaPicker()
        {
            ImGui.Text("Arenas");
            HelpMarker("The places the bracket may use. None ticked = any free place that fits the events.");
            AdminEventListEntryMsg[] events = networkHandler.AdminEventList.Value?.Events ?? Array.Empty<AdminEventListEntryMsg>();
            // A place fits when it has every type of at least one ticked event.
            PlaceListEntryMsg[] places = (networkHandler.PlaceList.Value?.Places ?? Array.Empty<PlaceListEntryMsg>())
                .Where(p => events.Any(e => tourEventCodes.Contains(e.Code) && (e.EventPlaceTypes ?? Array.Empty<string>()).All(t => HasType(p, t))))
                .ToArray();
            // An event with no place types passes All on an empty array, so when such an event is
            // ticked every listed place fits.
            if (places.Length == 0)
            {
                ImGui.TextDisabled("(no place fits the ticked events)");
                return;
            }
            foreach (PlaceListEntryMsg p in places)
            {
                bool on = tourPlaces.Contains(p.Id);
                // Adding the place id to the ImGui id keeps two places that share a name on
                // separate checkboxes.
                if (ImGui.Checkbox(p.Name + "##tourplace" + p.Id, ref on))
                {
                    if (on) tourPlaces.Add(p.Id); else tourPlaces.Remove(p.Id);
                }
            }
        }

        private void DrawTourSplitEditor()
        {
            // Removal waits until the loop ends so indices stay valid while rows are drawn; at
            // most one row goes per frame.
            int remove = -1;
            for (int i = 0; i < tourSplit.Count; i++)
            {
                // Every row's button is labelled "remove", so the pushed id is what tells ImGui
                // which row was clicked.
                ImGui.PushID("split" + i);
                int percent = tourSplit[i];
                // Written back only when IntField reports a change, with 0 and 100 passed as its
                // bounds.
                if (IntField(Ordinal(i + 1) + " %", ref percent, 0, 100)) tourSplit[i] = percent;
                ImGui.SameLine();
                if (StopSmallButton("remove")) remove = i;
                ImGui.PopID();
            }
            if (remove >= 0) tourSplit.RemoveAt(remove);
            // The label names the next placing; with three entries it reads "+ Add place 4th".
            if (GoSmallButton("+ Add place " + Ordinal(tourSplit.Count + 1) + "##split")) tourSplit.Add(0);
            int sum = tourSplit.Sum();
            // TextColored formats its text, so %% prints one percent sign. Example: 60/30/15 shows
            // "Adds up to 105%". An empty split shows no warning.
            if (tourSplit.Count > 0 && sum != 100) ImGui.TextColored(ColWarn, $"Adds up to {sum}%%, not 100%%.");
        }

        private void DrawTourPrizeEditor()
        {
            int remove = -1;
            for (int i = 0; i < tourPrizes.Count; i++)
            {
                ImGui.PushID("prize" + i);
                ImGui.TextColored(RwGold, Ordinal(i + 1) + " place");
                ImGui.SameLine();
                if (StopSmallButton("remove")) remove = i;
                // The editor works on the inner list itself, so its edits land straight in
                // tourPrizes.
                DrawItemListEditor("tourPrize" + i, tourPrizes[i]);
                ImGui.PopID();
            }
            if (remove >= 0) tourPrizes.RemoveAt(remove);
            if (GoSmallButton("+ Add place " + Ordinal(tourPrizes.Count + 1) + "##prize")) tourPrizes.Add(new List<RewardItem>());
        }

        private void DrawTournamentControls(int state)
        {
            var s = (TournamentState)state;
            // Finished and Cancelled get no buttons at all, not even cancel.
            if (s == TournamentState.Finished || s == TournamentState.Cancelled)
            {
                ImGui.TextDisabled("This tournament is over.");
                return;
            }
            if (s == TournamentState.Draft && GoButton("Open signup")) TourAction("open");
            if ((s == TournamentState.Signup || s == TournamentState.Seeded) && GoButton("Start bracket")) TourAction("start");
            if (s == TournamentState.Running && ImGui.Button("Call next match now")) TourAction("forcecall");
            // The cancel button is drawn for every state that is not over, on the same line as
            // whatever button came before it.
            ImGui.SameLine();
            if (ArmedButton(ref tourCancelArmed, "Cancel tournament", "Really cancel? Fees are refunded")) TourAction("cancel");
        }

        private void TourAction(string action)
        {
            // No ConfigJson is sent. The list and the bracket are requested again so the new state
            // shows on a later frame.
            networkHandler.SendTournamentAdminAction(new TournamentAdminActionMsg { Action = action, TournamentId = tourSelectedId });
            networkHandler.RequestTournamentList(false);
            networkHandler.RequestTournamentBracket(tourSelectedId);
            LogAction(true, "> tournament #" + tourSelectedId + ": " + action);
        }

        private void DrawTournamentBracket()
        {
            TournamentBracketMsg b = networkHandler.TournamentBracket.Value;
            if (ImGui.SmallButton("Refresh##bracket")) networkHandler.RequestTournamentBracket(tourSelectedId);
            // A bracket for another tournament counts as still loading; the Refresh button is
            // drawn before this check, so it can still request one.
            if (b == null || b.TournamentId != tourSelectedId)
            {
                ImGui.TextDisabled("Loading the bracket...");
                return;
            }
            ImGui.SameLine();
            ImGui.TextColored(TourStateColor(b.State), StateLabel(b.State));
            if (!string.IsNullOrEmpty(b.PotPacked))
                ImGui.Text("Pot: " + GuiItemUtil.DescribePacked(capi, b.PotPacked) + (b.RakePercent > 0 ? $"  (rake {b.RakePercent}%%)" : ""));
            if (b.PotSplitPercents?.Length > 0)
                ImGui.TextDisabled("Split: " + string.Join(" / ", b.PotSplitPercents.Select((p, i) => Ordinal(i + 1) + " " + p + "%%")));

            // EntrantIds alone sets the count; the other entrant arrays go through Pick, so
            // shorter ones yield 0 seeds or null members instead of throwing.
            int entrants = b.EntrantIds?.Length ?? 0;
            Heading("Entrants (" + entrants + ")");
            if (entrants == 0) ImGui.TextDisabled("Nobody has signed up yet.");
            for (int i = 0; i < entrants; i++)
            {
                string members = Pick(b.EntrantMembers, i);
                ImGui.BulletText(Pick(b.EntrantSeeds, i) + ". " + EntrantName(b, b.EntrantIds[i]) + (string.IsNullOrEmpty(members) ? "" : "  (" + members + ")"));
            }

            int matches = b.MatchIds?.Length ?? 0;
            Heading("Matches");
            if (matches == 0) ImGui.TextDisabled("The bracket is drawn when the tournament starts.");
            // Rounds are listed ascending, and matches within a round by slot. Example: rounds [1,
            // 1, 2] and slots [1, 0, 0] draw match 1 then match 0 under Round 1, then match 2.
            foreach (int round in Enumerable.Range(0, matches).Select(i => Pick(b.MatchRounds, i)).Distinct().OrderBy(r => r))
            {
                ImGui.TextColored(RwGold, "Round " + round);
                foreach (int i in Enumerable.Range(0, matches).Where(i => Pick(b.MatchRounds, i) == round).OrderBy(i => Pick(b.MatchSlots, i)))
                    DrawBracketMatch(b, i);
            }

            // The array order is the placing, so index 0 is shown as 1st.
            if (b.FinalPlacementEntrantIds?.Length > 0)
            {
                Heading("Final placing");
                for (int i = 0; i < b.FinalPlacementEntrantIds.Length; i++)
                    ImGui.Text(Ordinal(i + 1) + "  " + EntrantName(b, b.FinalPlacementEntrantIds[i]));
            }
        }

        private void DrawBracketMatch(TournamentBracketMsg b, int i)
        {
            // A missing state reads as 0 and is cast to whatever BracketMatchState has at 0.
            var state = (BracketMatchState)Pick(b.MatchStates, i);
            ImGui.Text($"  #{b.MatchIds[i]}  {EntrantNames(b, Pick(b.MatchSlotsPacked, i), " vs ")}" +
                (Pick(b.MatchIsThirdPlace, i) ? "  (third place)" : "") + "  " + (Pick(b.MatchEventCode, i) ?? ""));
            ImGui.SameLine();
            // Live and Starting use the ok colour, AwaitingReady the warning colour, Void the bad
            // colour, and every other state is muted.
            ImGui.TextColored(state == BracketMatchState.Live || state == BracketMatchState.Starting ? ColOk
                : state == BracketMatchState.AwaitingReady ? ColWarn : state == BracketMatchState.Void ? ColBad : ColMuted, state.ToString());

            string winner = Pick(b.MatchWinner, i);
            if (!string.IsNullOrEmpty(winner)) { ImGui.SameLine(); ImGui.TextColored(ColOk, "-> " + EntrantNames(b, winner, ", ")); }
            long deadline = Pick(b.MatchReadyDeadline, i);
            if (state == BracketMatchState.AwaitingReady && deadline > 0)
            {
                ImGui.SameLine();
                // Math.Max holds a passed deadline at 0s instead of showing a negative count; a
                // deadline of 0 shows no timer.
                ImGui.TextColored(ColWarn, "ready check " + Math.Max(0, deadline - UnixTime.Now) + "s");
            }
            string kind = Pick(b.MatchResultKind, i);
            if (!string.IsNullOrEmpty(kind)) { ImGui.SameLine(); ImGui.TextDisabled(kind); }
            string absent = Pick(b.MatchAbsentPacked, i);
            if (!string.IsNullOrEmpty(absent)) { ImGui.SameLine(); ImGui.TextColored(ColBad, "absent: " + EntrantNames(b, absent, ", ")); }
        }

        /// <summary>
        /// Gives default for a null array or any index outside it, including the -1 that
        /// Array.IndexOf returns for an unknown id.
        /// </summary>
        private static T Pick<T>(T[] array, int i) => array != null && i >= 0 && i < array.Length ? array[i] : default;

        private static string EntrantName(TournamentBracketMsg b, string id)
        {
            // An id that is not among the entrants, or one whose name is missing, falls back to
            // the raw id.
            int i = b.EntrantIds == null ? -1 : Array.IndexOf(b.EntrantIds, id);
            return Pick(b.EntrantNames, i) ?? id;
        }

        /// <summary>Entrant ids packed with ';' or ',' as their names; an empty piece is an open slot.</summary>
        private static string EntrantNames(TournamentBracketMsg b, string packed, string separator) =>
            string.Join(separator, (packed ?? "").Split(';', ',').Select(id => id.Trim().Length == 0 ? "(to be decided)" : EntrantName(b, id.Trim())));
    }
}
