/*
 * Draws the shared ImGui helpers and the Tournaments tab of the admin panel: clamped int fields,
 * sized list tables, confirm modals, two-click buttons, help markers and a theme pushed and popped
 * in matching counts. Each frame the tab reads the latest cached replies from networkHandler
 * (tournament list, bracket, admin event list) rather than waiting on requests. Selection lives in
 * shared fields: tourSelectedId picks a row, tourLoadedFor records which id the form was last
 * filled for, tourBracketRequested stops repeat requests, and tourCreating marks an unsaved draft.
 * Control runs DrawTournamentTab, then DrawTournamentList, then EnsureTournamentLoaded (request
 * once, then fill the form when the matching reply arrives), then the Setup or Bracket sub-tab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using lanlara.src.EventManagers;
using lanlara.src.EventManagers.events;
using lanlara.src.Network;
using ImGuiNET;
using lanlara.src.Tournaments;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace lanlara.src.Gui
{
    public partial class AdminPanelDialog
    {
        /// <summary>
        /// Small button in the PalStop palette; ArmedButton uses it for the first, arming click.
        /// </summary>
        private static bool StopSmallButton(string label) => GuiButtons.SmallButton(label, PalStop);

        /// <summary>Int field with the ± repeater, clamped to [min,max] on change.</summary>
        private static bool IntField(string label, ref int value, int min, int max, float width = 90f)
        {
            // SetNextItemWidth affects only the next widget, so it must come directly before
            // InputInt.
            ImGui.SetNextItemWidth(width);
            // InputInt returns true only on a frame where the user changed the value, so a value
            // passed in out of range is left as is until it is edited.
            if (!ImGui.InputInt(label, ref value)) return false;
            // With min 1 and max 16, typing 20 gives 16, and pressing minus from 1 gives 1 again.
            value = Math.Clamp(value, min, max);
            return true;
        }

        /// <summary>
        /// Opens a bordered, scrollable listbox sized to its rows. Pair with
        /// <see cref="SelectableRow"/>; close with ImGui.EndTable().
        /// </summary>
        private static bool BeginListTable(string id, int columns, int rowCount, float rowHeight = 22f, float maxHeight = 180f)
        {
            // Height grows with the rows and then stops at maxHeight: 5 rows give 5*22+26 = 136,
            // while 10 rows give 246, which is capped to 180 so the table scrolls.
            float childHeight = Math.Min(rowCount * rowHeight + 26f, maxHeight);
            // Returns BeginTable's result, and by the ImGui rule the caller may call EndTable only
            // when it is true. ScrollY keeps extra rows inside the fixed height.
            return ImGui.BeginTable(id, columns,
                ImGuiTableFlags.RowBg | ImGuiTableFlags.Borders |
                ImGuiTableFlags.ScrollY | ImGuiTableFlags.SizingFixedFit,
                new Vector2(ImGui.GetContentRegionAvail().X, childHeight));
        }

        /// <summary>
        /// A full-width, full-row-height selectable. SpanAllColumns makes the
        /// whole row respond to clicks, not just the first column's text.
        /// </summary>
        private static bool SelectableRow(string id, string label, bool selected)
        {
            // Each call opens a new table row, so call it once per row.
            ImGui.TableNextRow();
            ImGui.TableSetColumnIndex(0);
            // Scoping by id lets two rows with the same label stay distinct widgets; PopID must
            // follow so the ID stack stays balanced.
            ImGui.PushID(id);
            bool pressed = ImGui.Selectable(label, selected, ImGuiSelectableFlags.SpanAllColumns);
            ImGui.PopID();
            return pressed;
        }

        /// <summary>
        /// Yes/No confirmation for a destructive action. Returns true exactly once,
        /// on the click of "Yes".
        /// </summary>
        private static bool ConfirmDeleteModal(string popupId, ref bool open, string question, string subject)
        {
            bool confirmed = false;
            // BeginPopupModal returns false while the popup is closed; it is opened elsewhere with
            // ImGui.OpenPopup and the same popupId.
            if (!ImGui.BeginPopupModal(popupId, ref open,
                    ImGuiWindowFlags.NoTitleBar | ImGuiWindowFlags.AlwaysAutoResize))
            {
                return false;          // not open this frame
            }

            ImGui.TextColored(ColBad, question);
            if (!string.IsNullOrEmpty(subject)) ImGui.Text(subject);
            ImGui.Spacing();

            // confirmed is set on the click frame, and CloseCurrentPopup closes the modal, so on
            // the next frame BeginPopupModal returns false and the method returns false again.
            if (ImGui.Button("Yes, delete", new Vector2(100f, 0f)))
            {
                confirmed = true;
                ImGui.CloseCurrentPopup();
            }
            ImGui.SameLine();
            if (ImGui.Button("Cancel", new Vector2(70f, 0f)))
            {
                ImGui.CloseCurrentPopup();
            }
            // EndPopup is reached only when BeginPopupModal returned true, as ImGui requires.
            ImGui.EndPopup();
            return confirmed;
        }

        /// <summary>
        /// An in-place arm/confirm pair: the first click arms, the second fires,
        /// a click elsewhere disarms.
        /// </summary>
        private static bool ArmedButton(ref bool armed, string label, string confirmLabel)
        {
            // armed belongs to the caller and lasts across frames; while false, only the arming
            // button is drawn and nothing fires.
            if (!armed)
            {
                if (StopSmallButton(label)) armed = true;
                return false;
            }
            bool fired = GuiButtons.SmallButton(confirmLabel, PalStop);
            // IsItemHovered refers to the confirm button just drawn, so this check must stay right
            // after it. Any left click off the button disarms. The click that armed happened on an
            // earlier frame, and IsMouseClicked is true only on the press frame, so arming does
            // not disarm itself.
            if (fired || (!ImGui.IsItemHovered() && ImGui.IsMouseClicked(ImGuiMouseButton.Left))) armed = false;
            return fired;
        }

        /// <summary>
        /// Unlike HelpMarker, this does not call SameLine, so the marker starts wherever the cursor
        /// already is.
        /// </summary>
        private static void HelpMarkerInline(string text)
        {
            ImGui.TextDisabled("(?)");
            if (ImGui.IsItemHovered())
            {
                ImGui.BeginTooltip();
                // The wrap width is 28 times the font size, so tooltips widen with larger fonts
                // instead of using a fixed pixel width.
                ImGui.PushTextWrapPos(ImGui.GetFontSize() * 28f);
                ImGui.TextUnformatted(text);
                ImGui.PopTextWrapPos();
                ImGui.EndTooltip();
            }
        }

        /// <summary>
        /// Builds a tab's page header: a heading, a Refresh button beside it, and
        /// greyed one-line hints.
        /// </summary>
        private static void SectionHeader(string title, string refreshId, Action onRefresh, params string[] hints)
        {
            Heading(title);
            // Passing null for onRefresh leaves out the button.
            if (onRefresh != null)
            {
                ImGui.SameLine();
                // Text after "##" is hidden but is part of the ID, so Refresh buttons in different
                // sections do not collide.
                if (ImGui.SmallButton("Refresh##" + refreshId)) onRefresh();
            }
            foreach (string hint in hints) ImGui.TextDisabled(hint);
            ImGui.Spacing();
        }

        /// <summary>
        /// A friendly placeholder for a section that has nothing to show. Say why
        /// it IS empty - a blank space under a heading always reads as broken.
        /// </summary>
        private static void EmptyState(string text, params string[] hints)
        {
            // ColMuted sets the main line apart from the greyed hint lines that follow.
            ImGui.TextColored(ColMuted, text);
            foreach (string hint in hints) ImGui.TextDisabled(hint);
        }

        /// <summary>
        /// Calls SameLine first so the "(?)" sits to the right of the field just drawn; the setup
        /// form calls it after each field.
        /// </summary>
        private static void HelpMarker(string text)
        {
            ImGui.SameLine();
            ImGui.TextDisabled("(?)");
            if (ImGui.IsItemHovered())
            {
                ImGui.BeginTooltip();
                ImGui.PushTextWrapPos(ImGui.GetFontSize() * 28f);
                ImGui.TextUnformatted(text);
                ImGui.PopTextWrapPos();
                ImGui.EndTooltip();
            }
        }

        /// <summary>
        /// Pushes a consistent warm theme for the whole dialog. Returns the number
        /// of style entries so the caller can pop them all in one place.
        /// </summary>
        private static (int vars, int colors) PushTheme()
        {
            // Rounded corners & roomier spacing.
            ImGui.PushStyleVar(ImGuiStyleVar.WindowRounding, 6f);
            // The vars pushed here count toward the 8 returned below; adding or removing one means
            // changing that number too.
            ImGui.PushStyleVar(ImGuiStyleVar.FrameRounding, 4f);
            ImGui.PushStyleVar(ImGuiStyleVar.TabRounding, 4f);
            ImGui.PushStyleVar(ImGuiStyleVar.GrabRounding, 4f);
            ImGui.PushStyleVar(ImGuiStyleVar.ScrollbarRounding, 4f);
            ImGui.PushStyleVar(ImGuiStyleVar.FramePadding, new Vector2(6f, 4f));
            ImGui.PushStyleVar(ImGuiStyleVar.ItemSpacing, new Vector2(8f, 6f));
            ImGui.PushStyleVar(ImGuiStyleVar.CellPadding, new Vector2(6f, 3f));

            // Warm brown palette: wood-brown fills with cream text.
            ImGui.PushStyleColor(ImGuiCol.WindowBg, new Vector4(0.11f, 0.09f, 0.06f, 0.97f));
            // The colours pushed here count toward the 22 returned below.
            ImGui.PushStyleColor(ImGuiCol.PopupBg, new Vector4(0.13f, 0.11f, 0.08f, 0.98f));
            ImGui.PushStyleColor(ImGuiCol.FrameBg, new Vector4(0.20f, 0.17f, 0.12f, 1f));
            ImGui.PushStyleColor(ImGuiCol.FrameBgHovered, new Vector4(0.27f, 0.23f, 0.16f, 1f));
            ImGui.PushStyleColor(ImGuiCol.FrameBgActive, new Vector4(0.32f, 0.27f, 0.19f, 1f));
            ImGui.PushStyleColor(ImGuiCol.Button, new Vector4(0.26f, 0.22f, 0.15f, 1f));
            ImGui.PushStyleColor(ImGuiCol.ButtonHovered, new Vector4(0.36f, 0.30f, 0.20f, 1f));
            ImGui.PushStyleColor(ImGuiCol.ButtonActive, new Vector4(0.44f, 0.36f, 0.24f, 1f));
            ImGui.PushStyleColor(ImGuiCol.Header, new Vector4(0.34f, 0.28f, 0.18f, 1f));
            ImGui.PushStyleColor(ImGuiCol.HeaderHovered, new Vector4(0.42f, 0.34f, 0.22f, 1f));
            ImGui.PushStyleColor(ImGuiCol.HeaderActive, new Vector4(0.48f, 0.39f, 0.25f, 1f));
            ImGui.PushStyleColor(ImGuiCol.Tab, new Vector4(0.20f, 0.17f, 0.11f, 1f));
            ImGui.PushStyleColor(ImGuiCol.TabHovered, new Vector4(0.42f, 0.34f, 0.22f, 1f));
            ImGui.PushStyleColor(ImGuiCol.TabActive, new Vector4(0.52f, 0.42f, 0.24f, 1f));
            ImGui.PushStyleColor(ImGuiCol.TitleBg, new Vector4(0.16f, 0.13f, 0.09f, 1f));
            ImGui.PushStyleColor(ImGuiCol.TitleBgActive, new Vector4(0.24f, 0.19f, 0.12f, 1f));
            ImGui.PushStyleColor(ImGuiCol.TableHeaderBg, new Vector4(0.22f, 0.18f, 0.12f, 1f));
            // White at 2.5% alpha lightens alternate rows a little over whatever background lies
            // beneath.
            ImGui.PushStyleColor(ImGuiCol.TableRowBgAlt, new Vector4(1f, 1f, 1f, 0.025f));
            ImGui.PushStyleColor(ImGuiCol.Border, new Vector4(0.38f, 0.32f, 0.22f, 0.55f));
            ImGui.PushStyleColor(ImGuiCol.Separator, new Vector4(0.38f, 0.32f, 0.22f, 0.55f));
            // Setting TextDisabled to ColMuted while the theme is pushed makes every TextDisabled
            // call, including hints and "(?)" markers, draw in ColMuted.
            ImGui.PushStyleColor(ImGuiCol.CheckMark, ColAccent);
            ImGui.PushStyleColor(ImGuiCol.TextDisabled, ColMuted);

            // Eight style vars and twenty-two colours were pushed above, and PopTheme pops exactly
            // these counts.
            return (8, 22);
        }

        private static void PopTheme((int vars, int colors) pushed)
        {
            // Colours and vars are separate stacks, so the order of the two pops does not matter,
            // but each count must match what PushTheme pushed.
            ImGui.PopStyleColor(pushed.colors);
            ImGui.PopStyleVar(pushed.vars);
        }

        private void DrawTournamentTab()
        {
            // Can be null until the first list reply arrives; it is read again on every frame.
            TournamentListMsg list = networkHandler.TournamentList.Value;

            Heading("Tournaments");

            if (ImGui.SmallButton("Refresh")) networkHandler.RequestTournamentList(false);
            ImGui.SameLine();
            // TourNewDraft resets every form field and sets tourCreating, so the page switches to
            // the draft view.
            if (GoSmallButton("New tournament")) TourNewDraft();

            // A null list makes ListContains false, so a selection is dropped while no list is
            // loaded as well.
            if (tourSelectedId > 0 && !ListContains(list, tourSelectedId))
            {
                tourSelectedId = 0;             // drop it if another admin deleted it
                tourLoadedFor = -1;
                tourBracketRequested = false;
            }

            DrawTournamentList(list);

            ImGui.Separator();

            // With no selection and no draft there is nothing to edit, so only the hint is drawn.
            if (tourSelectedId <= 0 && !tourCreating)
            {
                ImGui.TextDisabled("Select a tournament above, or create one.");
                return;
            }

            // Runs before the setup form is drawn. Until the bracket reply for this id arrives it
            // returns early, and the form keeps whatever values it held before.
            if (tourSelectedId > 0) EnsureTournamentLoaded();

            // A draft shows only Setup, with no Bracket sub-tab. Discard only clears tourCreating;
            // the field values stay until the next TourNewDraft or load.
            if (tourCreating)
            {
                ImGui.TextColored(ColAccent, "New tournament (not saved yet)");
                ImGui.SameLine();
                if (ImGui.SmallButton("Discard")) tourCreating = false;
                DrawTournamentSetup();
                return;
            }

            // EndTabItem is called only inside each true branch and EndTabBar only when
            // BeginTabBar succeeded, as ImGui requires.
            if (ImGui.BeginTabBar("##TourSub"))
            {
                if (ImGui.BeginTabItem("Setup")) { DrawTournamentSetup(); ImGui.EndTabItem(); }
                if (ImGui.BeginTabItem("Bracket")) { DrawTournamentBracket(); ImGui.EndTabItem(); }
                ImGui.EndTabBar();
            }
        }

        private void DrawTournamentList(TournamentListMsg list)
        {
            // Returns before BeginTable, so no table is opened and none needs ending.
            if (list == null || list.Count == 0)
            {
                ImGui.TextDisabled("No tournaments yet.");
                return;
            }

            if (!ImGui.BeginTable("##tourlist", 6,
                    ImGuiTableFlags.Borders | ImGuiTableFlags.RowBg |
                    ImGuiTableFlags.SizingFixedFit))
            {
                return;
            }

            ImGui.TableSetupColumn("#", ImGuiTableColumnFlags.WidthFixed, 36f);
            ImGui.TableSetupColumn("Name", ImGuiTableColumnFlags.WidthStretch);
            ImGui.TableSetupColumn("State", ImGuiTableColumnFlags.WidthFixed, 80f);
            ImGui.TableSetupColumn("Entrants", ImGuiTableColumnFlags.WidthFixed, 80f);
            ImGui.TableSetupColumn("Events", ImGuiTableColumnFlags.WidthFixed, 140f);
            ImGui.TableSetupColumn("", ImGuiTableColumnFlags.WidthFixed, 70f);
            ImGui.TableHeadersRow();

            for (int i = 0; i < list.Count; i++)
            {
                ImGui.TableNextRow();
                // The id scopes each row's "select" button, which has the same label in every row.
                ImGui.PushID((int)list.Ids[i]);

                ImGui.TableSetColumnIndex(0);
                ImGui.Text(list.Ids[i].ToString());
                ImGui.TableSetColumnIndex(1);
                ImGui.Text(list.NameAt(i));
                ImGui.TableSetColumnIndex(2);
                ImGui.TextColored(TourStateColor(list.StateAt(i)), StateLabel(list.StateAt(i)));
                ImGui.TableSetColumnIndex(3);
                // Drawn as taken over max, for example "3/16".
                ImGui.Text(list.EntrantsAt(i) + "/" + list.MaxEntrantsAt(i));
                ImGui.TableSetColumnIndex(4);
                // Event codes come packed with ';', so "duel;hg" shows as "duel, hg".
                ImGui.Text(list.EventsAt(i).Replace(";", ", "));

                ImGui.TableSetColumnIndex(5);
                // The selected row's button reads "shown"; clicking it still resets the load state
                // and fetches the tournament again.
                if (ImGui.SmallButton(list.Ids[i] == tourSelectedId ? "shown" : "select"))
                {
                    // Clearing tourLoadedFor and tourBracketRequested makes EnsureTournamentLoaded
                    // fetch and refill the form for the new row. Disarming cancel keeps an armed
                    // cancel from carrying over to another tournament, and a draft is left.
                    tourSelectedId = list.Ids[i];
                    tourLoadedFor = -1;
                    tourBracketRequested = false;
                    tourCancelArmed = false;
                    tourCreating = false;
                }

                ImGui.PopID();
            }

            ImGui.EndTable();
        }

        /// <summary>
        /// Linear scan over the ids; a null list counts as not containing anything.
        /// </summary>
        private static bool ListContains(TournamentListMsg list, long id)
        {
            if (list == null) return false;
            for (int i = 0; i < list.Count; i++) if (list.Ids[i] == id) return true;
            return false;
        }

        /// <summary>
        /// A state outside the label table shows "?" instead of throwing on the index.
        /// </summary>
        private static string StateLabel(int state) =>
            state >= 0 && state < TourStateLabels.Length ? TourStateLabels[state] : "?";

        /// <summary>
        /// Running, Signup, Cancelled and Finished get their own colours; Draft, Seeded and any
        /// other value fall through to ColWarn.
        /// </summary>
        private Vector4 TourStateColor(int state)
        {
            switch ((TournamentState)state)
            {
                case TournamentState.Running: return ColOk;
                case TournamentState.Signup: return ColAccent;
                case TournamentState.Cancelled: return ColBad;
                case TournamentState.Finished: return ColMuted;
                default: return ColWarn;
            }
        }

        private void TourNewDraft()
        {
            // Id 0 means nothing selected. Setting tourLoadedFor to -1 makes the next real
            // selection load from the server.
            tourSelectedId = 0;
            tourLoadedFor = -1;

            tourName = "Tournament";
            tourEventCodes.Clear();
            tourPlaces.Clear();
            tourClasses.Clear();

            // Defaults for a new tournament: solo, 16 entrants, a 60-second ready check and one
            // match at a time.
            tourTeamSize = 1;
            tourMaxEntrants = 16;
            tourReadySeconds = 60;
            tourConcurrent = 1;
            tourRake = 0;
            tourSides = 0;                  // inherit from the event
            tourAdvance = 1;
            tourDeadlineMinutes = 0;
            tourOpenInMinutes = 0;
            tourSignupWindow = 0;
            tourRepeatMinutes = 0;
            tourRepeatAt = "";
            tourShowBeforeSignup = true;
            tourSeedMode = 0;
            tourRatedMode = 0;
            tourThirdPlace = true;
            tourPauseScheduler = true;
            tourAutoStart = 0;
            tourAutoStartDelay = 0;
            tourManualStart = false;
            tourOwnGear = false;
            tourLockClass = false;

            tourFee.Clear();
            tourSplit.Clear();
            // Pot percentages for first, second and third place, the same fallback
            // EnsureTournamentLoaded uses when the server sends no split.
            tourSplit.AddRange(new[] { 60, 30, 10 });
            tourPrizes.Clear();

            // Set last, after every field is reset; DrawTournamentTab then shows only the setup
            // form under the draft banner.
            tourCreating = true;
        }

        private void EnsureTournamentLoaded()
        {
            // Once the form has been filled for the selected id this is a no-op, so calling it
            // every frame costs nothing.
            if (tourLoadedFor == tourSelectedId) return;

            // The request goes out once per selection; choosing a row resets tourBracketRequested
            // so a new selection asks again.
            if (!tourBracketRequested)
            {
                networkHandler.RequestTournamentBracket(tourSelectedId);
                tourBracketRequested = true;
            }

            TournamentBracketMsg b = networkHandler.TournamentBracket.Value;
            // A reply can be stale, left over from a tournament selected earlier. It is ignored,
            // and the check repeats next frame until the matching reply arrives.
            if (b == null || b.TournamentId != tourSelectedId) return;
            // The fields below are assigned after this call, so they win over any of the same
            // fields that LoadTourConfig also sets.
            LoadTourConfig(b.ConfigJson);

            // The bracket message carries the config, so loading it is the same
            // round trip as showing the matches - nothing extra to request.
            tourName = b.Name ?? "";
            tourRake = b.RakePercent;
            // Two or fewer parties map to 0, meaning inherit from the event: 2 becomes 0, while 8
            // stays 8.
            tourSides = b.PartiesPerMatch <= 2 ? 0 : b.PartiesPerMatch;
            // Never below 1: a 0 from the server becomes 1, a straight knockout.
            tourAdvance = Math.Max(1, b.AdvancePerMatch);

            tourFee.Clear();
            // The entry fee arrives as one packed item-set string.
            tourFee.AddRange(ItemSetUtil.Parse(b.EntryFeePacked));

            tourSplit.Clear();
            // A null split falls back to the 60/30/10 default.
            tourSplit.AddRange(b.PotSplitPercents ?? new[] { 60, 30, 10 });

            tourPrizes.Clear();
            // One packed item set per placement; a null array leaves the prize list empty.
            foreach (string packed in b.PlacementPrizesPacked ?? Array.Empty<string>())
            {
                tourPrizes.Add(ItemSetUtil.Parse(packed));
            }

            // Rounds the time left up to whole minutes: an open 130 s ahead gives (130+59)/60 = 3.
            // A time in the past clamps to 0, and OpenAtUnix of 0 or less means no scheduled open.
            tourOpenInMinutes = b.OpenAtUnix > 0
                ? (int)Math.Max(0, (b.OpenAtUnix - UnixTime.Now + 59) / 60)
                : 0;
            tourSignupWindow = b.SignupWindowMinutes;
            tourRepeatMinutes = b.RepeatEveryMinutes;
            tourRepeatAt = b.RepeatAtPacked ?? "";
            tourShowBeforeSignup = b.ShowBeforeSignup;

            // The list carries the entrant limit, event codes and team size.
            TournamentListMsg list = networkHandler.TournamentList.Value;
            // With no list loaded, entrants, team size and events keep their previous values.
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    if (list.Ids[i] != tourSelectedId) continue;
                    // Kept at 2 or more, the form's own minimum for Max entrants.
                    tourMaxEntrants = Math.Max(2, list.MaxEntrantsAt(i));
                    tourTeamSize = list.TeamSizeAt(i);
                    tourEventCodes.Clear();
                    // Blank pieces are skipped, so "duel;;hg" gives duel and hg.
                    foreach (string code in list.EventsAt(i).Split(';'))
                    {
                        if (!string.IsNullOrWhiteSpace(code)) tourEventCodes.Add(code);
                    }
                    break;
                }
            }

            // Marked loaded only after a matching reply was applied. Until then this keeps
            // checking each frame but does not request again.
            tourLoadedFor = tourSelectedId;
        }

        private void DrawTournamentSetup()
        {
            // A draft has no server state yet, so it is treated as Draft and stays editable.
            int state = tourCreating ? (int)TournamentState.Draft : TourStateOf(tourSelectedId);
            // Relies on the TournamentState values being ordered with every editable state at or
            // below Seeded. Reordering the enum changes which tournaments are locked.
            bool editable = state <= (int)TournamentState.Seeded;

            // Locked means state is above Seeded; the warning explains why the fields below are
            // greyed out.
            if (!editable)
            {
                ImGui.TextColored(ColWarn, "Running or finished - configuration is locked.");
            }

            // Greys out every widget up to EndDisabled, including Save, so a locked tournament
            // cannot be saved; the Begin and End calls must stay paired.
            ImGui.BeginDisabled(!editable);

            ImGui.SetNextItemWidth(240f);
            // 64 is the input buffer's maximum length.
            ImGui.InputText("Name", ref tourName, 64);

            DrawTourEventPicker();
            DrawTourClassPicker();
            DrawTourArenaPicker();

            ImGui.Separator();

            IntField("Team size", ref tourTeamSize, 1, 16);
            HelpMarker("1 = solo bracket. Above 1, players sign up as a party of exactly " +
                "this size.");
            IntField("Max entrants", ref tourMaxEntrants, 2, 128);
            IntField("Ready check (s)", ref tourReadySeconds, 0, 600);
            HelpMarker("Seconds each side has to accept a called match. 0 = start " +
                "without asking.");
            IntField("Parallel matches", ref tourConcurrent, 1, 16);
            ImGui.Checkbox("Start each match by hand", ref tourManualStart);
            HelpMarker("Nothing is called on its own: you press 'Call next match now' (Debug " +
                "tab, or the button below while it runs) when the stage is ready. For a " +
                "paced, commentated event.");
            // 1440 minutes is one day.
            IntField("Signup deadline (min)", ref tourDeadlineMinutes, 0, 1440);
            HelpMarker("Minutes from Save until signup closes and the bracket starts by itself. 0 = manual.");

            ImGui.Separator();
            Heading("Schedule");
            // 43200 minutes is 30 days.
            IntField("Open signup in (min)", ref tourOpenInMinutes, 0, 43200);
            HelpMarker("Minutes from Save until signup opens by itself. The tournament sits in the list as a draft until then, so players can see it coming. 0 = you open it by hand.");
            // 10080 minutes is one week.
            IntField("Signup stays open (min)", ref tourSignupWindow, 0, 10080);
            HelpMarker("How long signup stays open once it opens. Unlike the deadline above this is a duration, so a repeating tournament gets the same window every time. 0 = no window.");
            IntField("Repeat every (min)", ref tourRepeatMinutes, 0, 43200);
            HelpMarker("After this one ends, a fresh copy is queued with the same settings. Measured from the END, so a long bracket never overlaps its successor. 0 = one-off.");
            ImGui.Checkbox("Show to players before signup opens", ref tourShowBeforeSignup);
            HelpMarker("On: the scheduled tournament sits in the players' list as a draft with a countdown - an announcement they can plan around. Off: only admins see it until signup opens, for a half-configured draft or a surprise event.");
            ImGui.SetNextItemWidth(160f);
            ImGui.InputText("Repeat daily at", ref tourRepeatAt, 64);
            HelpMarker("Server-local clock times, e.g. \"19:00;21:30\". Takes precedence over the interval above - a fixed hour is something players can remember. Empty = no daily times.");
            // A null result from ParseTimesOfDay counts as invalid. The warning does not clear or
            // block the text; the form keeps what was typed.
            if (!string.IsNullOrWhiteSpace(tourRepeatAt) && TournamentManager.ParseTimesOfDay(tourRepeatAt) == null)
            {
                ImGui.TextColored(ColBad, "Times must look like 19:00, separated by ';'.");
            }
            IntField("Auto-start at N entrants", ref tourAutoStart, 0, 128);
            HelpMarker("Starts the bracket by itself once this many have signed up. 0 = wait for an admin or the deadline. Set it to the max for the usual 'start when full'.");
            // The delay field is drawn only while auto-start is set, but tourAutoStartDelay keeps
            // its value while hidden.
            if (tourAutoStart > 0)
            {
                ImGui.SameLine();
                // Copies the current max entrants once; later changes to the max are not followed.
                if (ImGui.SmallButton("= max")) tourAutoStart = tourMaxEntrants;
                IntField("Start delay (s)", ref tourAutoStartDelay, 0, 600);
                HelpMarker("Breathing room between the field filling up and the first ready check. Cancelled if somebody withdraws in the meantime.");
            }
            IntField("Sides per match", ref tourSides, 0, 32);
            HelpMarker("How many sides meet in one bracket match. 0 = take it from the " +
                "event: 2 for a duel, a whole heat for Hunger Games.");
            IntField("Advance per match", ref tourAdvance, 1, 16);
            HelpMarker("How many of them go through. 1 is a straight knockout; more turns each match into a qualifying heat, which is what a big Hunger Games field needs. Requires a mode that ranks its players - Hunger Games ranks by survival.");
            // Checked only when sides are set explicitly: 4 sides with 4 advancing warns, while
            // sides 0 cannot be checked because the count comes from the event.
            if (tourAdvance > 1 && tourSides > 0 && tourAdvance >= tourSides)
            {
                ImGui.TextColored(ColBad, "Must be fewer than the sides, or nobody is ever knocked out.");
            }
            ImGui.Checkbox("Third-place match", ref tourThirdPlace);
            // tourThirdPlace is still stored and saved; the note only tells the admin it has no
            // effect here.
            if (tourSides > 2)
            {
                ImGui.TextColored(ColMuted, "Third-place match only applies to two-sided brackets.");
            }
            ImGui.Checkbox("Players bring their own gear", ref tourOwnGear);
            HelpMarker("No arena kit: everyone fights with what they walked in with - and REALLY owns it. Dying drops it like anywhere else, and nothing is handed back at the end.\n\nThe kit's death protection cannot apply here: the snapshot is taken at the start, so returning it would also copy anything the player dropped on purpose. Either the gear is issued (protected, returned) or it is theirs (theirs to lose).");
            if (tourOwnGear) ImGui.TextColored(ColWarn, "Real stakes: gear lost in a match is gone.");
            ImGui.Checkbox("Lock class for the whole tournament", ref tourLockClass);
            HelpMarker("On: the class picked at signup is fixed once the bracket starts - " +
                "nobody counter-picks after seeing who they drew. Off: players may " +
                "switch between rounds.");
            ImGui.Checkbox("Pause auto-scheduler while running", ref tourPauseScheduler);
            HelpMarker("Keeps the scheduler from taking the arenas or the players mid-bracket.");

            ImGui.SetNextItemWidth(130f);
            // tourSeedMode and tourRatedMode are indices into the label arrays.
            ImGui.Combo("Seeding", ref tourSeedMode, TourSeedLabels, TourSeedLabels.Length);
            ImGui.SetNextItemWidth(130f);
            ImGui.Combo("Rating", ref tourRatedMode, TourRatedLabels, TourRatedLabels.Length);

            ImGui.Separator();
            Heading("Entry fee");
            DrawItemListEditor("tourFee", tourFee);

            IntField("Rake %", ref tourRake, 0, 100);
            HelpMarker("Burned from the pot before it is split. 0 pays everything out.");

            Heading("Pot split by place");
            DrawTourSplitEditor();

            Heading("Item prizes by place");
            DrawTourPrizeEditor();

            ImGui.Separator();
            // Save is inside the disabled block, so it is inactive whenever the configuration is
            // locked.
            if (GoButton("Save")) SaveTournamentConfig();

            ImGui.EndDisabled();

            // A draft stops here, before any start or cancel controls.
            if (tourCreating) return;

            // Start/Cancel belong to an existing tournament, not a draft: there is no
            // id to act on until the row has been saved.
            ImGui.Separator();
            // The state read above is passed on so the controls match the tournament's current
            // stage.
            DrawTournamentControls(state);
        }

        private void DrawTourEventPicker()
        {
            // Null until the admin event list reply arrives, either as a null message or a null
            // Events array.
            AdminEventListEntryMsg[] events = networkHandler.AdminEventList.Value?.Events;

            ImGui.Text("Events");
            HelpMarker("The bracket rotates over the ticked events by round. Untick " +
                "everything but one for a single-mode tournament.");

            if (events == null || events.Length == 0)
            {
                ImGui.TextDisabled("(event list not loaded)");
                return;
            }

            // By ImGui's rule, EndChild must be called even when BeginChild returns false, hence
            // the EndChild before the return.
            if (!ImGui.BeginChild("##tourevents", new Vector2(0, 92f), true))
            {
                ImGui.EndChild();
                return;
            }

            foreach (AdminEventListEntryMsg ev in events)
            {
                // Membership is read fresh each frame. Add runs only when a box goes from unticked
                // to ticked, so this loop does not add a code twice.
                bool on = tourEventCodes.Contains(ev.Code);
                if (ImGui.Checkbox(ev.Code + (ev.Enabled ? "" : " (switched off)"), ref on))
                {
                    if (on) tourEventCodes.Add(ev.Code); else tourEventCodes.Remove(ev.Code);
                }
            }
            ImGui.EndChild();

            // A switched-off event may still be ticked: name it, so the admin can
            // turn it on in the Events tab.
            List<string> stranded = events.Where(e => !e.Enabled && tourEventCodes.Contains(e.Code))
                .Select(e => e.Code).ToList();
            // Only codes still in the server's event list can be named here; a ticked code missing
            // from that list does not appear in this warning.
            if (stranded.Count > 0)
            {
                ImGui.TextColored(ColBad,
                    "Switched off, turn them on in the Events tab: " + string.Join(", ", stranded));
            }
        }
    }
}
