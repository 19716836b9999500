/*
 * Runs the admin panel: an ImGui window whose tabs are drawn from the tabs array each frame, shown
 * and hidden by a debounced hotkey or by Escape, and fed by values the client network handler
 * receives. The constructor subscribes handlers that keep selections in step with fresh server
 * lists. Open asks the server for every list at once. Commands go out through the network handler
 * and are logged with ">", and server answers are logged with "<". The New Arena wizard walks
 * Event, Bounds, Creating and Spawns; Creating waits for the server's answer, which also selects
 * the place the Spawns step then reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;
using ImGuiNET;
using lanlara.src.EventManagers.events;
using lanlara.src.Network;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace lanlara.src.Gui
{
    /// <summary>The steps of the New Arena tab; Done is also "no wizard running".</summary>
    public enum WizardStep { Done, Event, Bounds, Creating, Spawns }

    /// <summary>
    /// The admin panel: one ImGui window with a tab per area, opened and closed by admins with a
    /// hotkey. It reads what the server sent from the client network handler and sends through it.
    /// </summary>
    public partial class AdminPanelDialog : IDisposable
    {
        /// <summary>The hotkey (F7) that opens and closes the panel.</summary>
        public const string HotkeyCode = "lanlara-adminpanel";

        /// <summary>
        /// Text colours as red, green, blue and alpha in the 0..1 range ImGui takes; ColOk and
        /// ColBad colour successful and failed lines in the action log and the setup badges.
        /// </summary>
        private static readonly Vector4 ColAccent = new Vector4(0.95f, 0.75f, 0.35f, 1f);
        private static readonly Vector4 ColBad = new Vector4(0.95f, 0.38f, 0.32f, 1f);
        private static readonly Vector4 ColMuted = new Vector4(0.60f, 0.56f, 0.50f, 1f);
        private static readonly Vector4 ColOk = new Vector4(0.50f, 0.85f, 0.45f, 1f);
        private static readonly Vector4 ColWarn = new Vector4(0.98f, 0.70f, 0.25f, 1f);
        private static readonly Vector4 RwDim = new Vector4(0.66f, 0.62f, 0.55f, 1f);
        private static readonly Vector4 RwGold = new Vector4(0.98f, 0.82f, 0.40f, 1f);
        /// <summary>
        /// Button palettes of three shades each, lighter from first to last; GoButton and
        /// GoSmallButton use PalGo, StopButton uses PalStop.
        /// </summary>
        private static readonly GuiButtons.Palette PalGo = new GuiButtons.Palette(
            new Vector4(0.22f, 0.42f, 0.20f, 1f), new Vector4(0.30f, 0.55f, 0.27f, 1f), new Vector4(0.36f, 0.64f, 0.32f, 1f));
        private static readonly GuiButtons.Palette PalStop = new GuiButtons.Palette(
            new Vector4(0.50f, 0.18f, 0.15f, 1f), new Vector4(0.65f, 0.24f, 0.20f, 1f), new Vector4(0.75f, 0.28f, 0.23f, 1f));

        /// <summary>
        /// The order is shared: schematicSelectedTypes keeps one flag per entry at the same index,
        /// and DrawTypeCheckboxes draws the entries four to a row.
        /// </summary>
        private static readonly string[] typeNames = { "ARENA", "KOTH", "PARKOUR", "HUNGERGAMES", "CTF", "MURDERMYSTERY", "SPLEEF" };
        private static readonly string[] TourStateLabels = { "Draft", "Signup", "Seeded", "Running", "Finished", "Cancelled" };
        private static readonly string[] TourSeedLabels = { "Random", "By rating" };
        private static readonly string[] TourRatedLabels = { "Event default", "Rated", "Unrated" };
        private static readonly string[] BotModeLabels = { "Play", "Watch", "Leave running" };
        private static readonly string[] BotModeButtons = { "Start bot match", "Watch bots", "Start and leave running" };
        private static readonly string[] TriLabels = { "inherit", "on", "off" };

        /// <summary>
        /// A tab's index in this array is the number used by ShowTab, SelectedTab and tabRequest,
        /// so reordering the constructor's list changes those numbers.
        /// </summary>
        private readonly (string Name, Action Draw)[] tabs;
        /// <summary>
        /// -1 means no tab is asked for; ShowTab sets it, and Draw clears it once the asked tab has
        /// been drawn as the selected one.
        /// </summary>
        private int tabRequest = -1;
        /// <summary>
        /// Kept oldest first; LogAction drops the first entry once there are more than 100.
        /// </summary>
        private readonly List<(bool Ok, string Text)> actionLog = new List<(bool, string)>();

        /// <summary>
        /// -1 selects nothing; a successful place operation result sets it to the place it names,
        /// which the wizard's Spawns step then reads.
        /// </summary>
        private long selectedPlaceId = -1;
        private long pendingDeletePlaceId = -1;
        private bool deleteModalOpen;
        private bool highlightEnabled;
        /// <summary>
        /// -1 means nothing is outlined. -2 matches neither a place id nor the -1 that
        /// UpdatePlaceHighlight uses for none, so its next call always redraws; a fresh place list
        /// and turning the outline on force a redraw this way.
        /// </summary>
        private long highlightedPlaceId = -1;
        /// <summary>
        /// Copied from the event chosen in the wizard's first step and shown as the target count in
        /// its third.
        /// </summary>
        private int wizRequiredSpawns;
        private string wizName = "";
        private int ctfPostTeam = 1;
        /// <summary>
        /// Follows the server's platform edit state: the place being edited, or -1 while no edit is
        /// active.
        /// </summary>
        private long platformEditPlaceId = -1;
        private int platformFillRadius = 5;
        private string platformFillBlock = "lanlara:spleefmelt";
        private int cageWidth = 5;
        private int cageDepth = 5;
        private int cageHeight = 4;
        private string cageBlock = "";
        private float kothRadius = 5f;
        private float kothHeight;
        private float hgZoneRadius = 50f;
        private string hgLootTier = "";
        private int hgLootIndex;
        private string schematicNewCode = "";
        private readonly bool[] schematicSelectedTypes = new bool[typeNames.Length];
        /// <summary>
        /// Each tab has its own editor state, so switching tabs keeps both selections and both
        /// pending lists.
        /// </summary>
        private readonly ItemSetEditorState loadoutEditor = new ItemSetEditorState();
        private readonly ItemSetEditorState outfitEditor = new ItemSetEditorState();
        private bool deleteSetModalOpen;

        private string dbgEventCode;
        private int dbgBotCount = 1;
        private int dbgTournamentBots = 4;
        private string rewardEventCode;
        private string rewardLoadedFor;
        private readonly List<RewardItem> rwWinner = new List<RewardItem>();
        private readonly List<RewardItem> rwParticipation = new List<RewardItem>();
        private readonly List<RewardItem> rwFee = new List<RewardItem>();
        private List<List<RewardItem>> rwTiers = new List<List<RewardItem>>();
        private bool rwMinMatchInherit = true;
        private string lmWinnerCode = "";
        private string lmPartCode = "";

        /// <summary>A Loadouts or Outfits tab's selection and the set being built.</summary>
        private class ItemSetEditorState
        {
            /// <summary>
            /// DropStaleSelection clears SelectedSet whenever the received list no longer has that
            /// set under SelectedEvent.
            /// </summary>
            public string SelectedEvent;
            public string SelectedSet;
            public string EventCode = "";
            public string SetName = "";
            /// <summary>
            /// Items gathered for the set being built, as item code and quantity, taken from the
            /// held item or from an inventory.
            /// </summary>
            public readonly List<(string Code, int Qty)> Pending = new List<(string Code, int Qty)>();
        }

        /// <summary>
        /// Builds the tab list, registers the hotkey and the Escape watcher, then subscribes to the
        /// network handler's values. One delegate serves both item set lists.
        /// </summary>
        public AdminPanelDialog(ICoreClientAPI capi, ClientNetworkHandler networkHandler)
        {
            this.capi = capi;
            this.networkHandler = networkHandler;
            _atlas = new ItemIconAtlas(capi);
            // The host gets a getter instead of the bool, so each call reads isOpen as it stands
            // then, and it gets Draw to call.
            imgui = new ImGuiHost(capi, () => isOpen, Draw);
            // Setting this one debounce interval in the past lets the first press through: at time
            // 0, now minus lastToggleMs equals ToggleDebounceMs, which is not less than it.
            lastToggleMs = -ToggleDebounceMs;
            tabs = new (string, Action)[]
            {
                ("Arenas", DrawArenasTab), ("New Arena", DrawNewArenaTab), ("Templates", DrawTemplatesTab),
                ("Schematics", DrawSchematicsTab), ("Loadouts", DrawLoadoutsTab), ("Outfits", DrawOutfitsTab),
                ("Events", DrawEventsTab), ("Rewards", DrawRewardsTab), ("Limits", DrawLimitsTab), ("Tournaments", DrawTournamentTab), ("Debug", DrawDebugTab)
            };

            capi.Input.RegisterHotKey(HotkeyCode, "lanlara: admin panel", GlKeys.F7, HotkeyType.GUIOrOtherControls);
            // The hotkey's result is Toggle's, so a player without the privilege gets false back.
            capi.Input.SetHotKeyHandler(HotkeyCode, _ => Toggle());
            // Escape is watched on every key press rather than through a hotkey; OnKeyDown ignores
            // it while the panel is closed.
            capi.Event.KeyDown += OnKeyDown;

            _onPlaceOperationResult = OnPlaceOperationResult;
            _onPlatformEditStateChanged = () =>
            {
                var state = networkHandler.PlatformEditState.Value;
                // An inactive edit maps to -1, the same value as before any edit.
                platformEditPlaceId = state.Active ? state.PlaceId : -1;
            };
            _onLoadoutListReceived = () =>
            {
                // Both lists share this handler, so a change to either list checks both editors;
                // only a set name that has gone is cleared.
                DropStaleSelection(loadoutEditor, "loadout");
                DropStaleSelection(outfitEditor, "outfit");
            };
            // An armed "Stop all" must not stay armed once nothing runs any more.
            _onScheduleStateReceived = () => { if (networkHandler.ScheduleState.Value.RunningEvents == 0) dbgStopArmed = false; };
            // Fresh spawns or bounds: the outline is drawn again from the new list.
            _onPlaceListReceived = () => highlightedPlaceId = -2;
            // The reward and limit editors reload from each new value the server sends.
            _onEventRewardConfigReceived = () => LoadRewardEditor(networkHandler.EventRewardConfig.Value);
            _onRewardLimitsReceived = () => LoadLimitsEditor(networkHandler.RewardLimits.Value);

            networkHandler.PlaceOperationResult += _onPlaceOperationResult;
            networkHandler.PlatformEditState.Changed += _onPlatformEditStateChanged;
            networkHandler.ItemSetList("loadout").Changed += _onLoadoutListReceived;
            networkHandler.ItemSetList("outfit").Changed += _onLoadoutListReceived;
            networkHandler.ScheduleState.Changed += _onScheduleStateReceived;
            networkHandler.PlaceList.Changed += _onPlaceListReceived;
            networkHandler.EventRewardConfig.Changed += _onEventRewardConfigReceived;
            networkHandler.RewardLimits.Changed += _onRewardLimitsReceived;
            networkHandler.TournamentList.Changed += OnTournamentListReceived;
        }

        /// <summary>True while the window is shown.</summary>
        public bool IsOpen => isOpen;

        /// <summary>The tab drawn last.</summary>
        public int SelectedTab => selectedTab;

        /// <summary>How many tabs the window has.</summary>
        public int TabCount => tabs.Length;

        /// <summary>Brings a tab to the front on the next frames.</summary>
        public void ShowTab(int index) => tabRequest = index;

        /// <summary>The action log, oldest first: what the admin sent and what the server answered.</summary>
        public IReadOnlyList<(bool Ok, string Text)> ActionLog => actionLog;

        /// <summary>
        /// Without the controlserver privilege nothing changes and false is returned; otherwise the
        /// press counts as handled, even when the debounce swallows it.
        /// </summary>
        private bool Toggle()
        {
            if (!capi.World.Player.HasPrivilege(Privilege.controlserver)) return false;
            long now = capi.ElapsedMilliseconds;
            // One press can reach the handler more than once; only the first toggles.
            if (now - lastToggleMs < ToggleDebounceMs) return true;
            // Only a press that toggles moves the mark, so a burst of repeats is measured from its
            // first press.
            lastToggleMs = now;
            if (isOpen) isOpen = false;
            else Open(now);
            return true;
        }

        /// <summary>
        /// openedAtMs starts the window in which OnKeyDown ignores Escape. The requests go out on
        /// every opening, not only the first.
        /// </summary>
        private void Open(long now)
        {
            isOpen = true;
            openedAtMs = now;
            // Every tab shows the server's current state without a Refresh first.
            networkHandler.RequestPlaceList();
            networkHandler.RequestTemplateList();
            networkHandler.RequestSchematicList();
            networkHandler.RequestLoadoutList("loadout");
            networkHandler.RequestLoadoutList("outfit");
            networkHandler.RequestAdminEventList();
            networkHandler.RequestScheduleState();
            networkHandler.SendRequestRewardLimits();
            networkHandler.RequestTournamentList(false);
        }

        private void OnKeyDown(KeyEvent e)
        {
            // The Escape that closed another dialog just before opening must not close this one.
            if (!isOpen || e.KeyCode != (int)GlKeys.Escape || capi.ElapsedMilliseconds - openedAtMs < EscapeGuardMs) return;
            // Marking the event handled keeps this Escape from reaching other handlers.
            isOpen = false;
            e.Handled = true;
        }

        /// <summary>
        /// PushTheme and PopTheme bracket the whole window. ImGui.End runs even when Begin returns
        /// false, as ImGui requires. Passing isOpen by ref lets the window's close button clear it.
        /// </summary>
        private void Draw()
        {
            var theme = PushTheme();
            ImGui.SetNextWindowSize(new Vector2(820f, 640f), ImGuiCond.FirstUseEver);
            if (ImGui.Begin("Events admin", ref isOpen) && ImGui.BeginTabBar("##AdminTabs"))
            {
                for (int i = 0; i < tabs.Length; i++)
                {
                    // Only the requested tab gets SetSelected. A tab that is not showing is
                    // skipped without EndTabItem, which ImGui calls only for an item whose begin
                    // succeeded.
                    if (!BeginTab(tabs[i].Name, i == tabRequest)) continue;
                    selectedTab = i;
                    tabs[i].Draw();
                    ImGui.EndTabItem();
                }
                ImGui.EndTabBar();
                // The request stays set until the asked tab has been drawn as the selected one, so
                // it is asked for again on each frame until that happens.
                if (selectedTab == tabRequest) tabRequest = -1;
            }
            ImGui.End();
            PopTheme(theme);
        }

        /// <summary>A tab item without a close button (ImGui.NET offers flags only with one).</summary>
        private static unsafe bool BeginTab(string label, bool select)
        {
            // The native call takes a NUL-terminated UTF-8 string, hence the appended "\0" and the
            // pinned buffer; the null open flag is what leaves out the close button.
            byte[] utf8 = Encoding.UTF8.GetBytes(label + "\0");
            fixed (byte* text = utf8)
                return ImGuiNative.igBeginTabItem(text, null, select ? ImGuiTabItemFlags.SetSelected : ImGuiTabItemFlags.None) != 0;
        }

        /// <summary>
        /// Server answers go into the log with "&lt;", next to the "&gt;" lines of sent commands.
        /// </summary>
        private void OnPlaceOperationResult(PlaceOperationResultMsg m)
        {
            LogAction(m.Success, "< " + m.Message);
            // The result names the place it changed; selecting it shows that place's details.
            if (m.Success && m.PlaceId > 0) selectedPlaceId = m.PlaceId;
            // A wizard in Creating moves to Spawns on success, where it reads the place just
            // selected, or back to Bounds on failure so the corners can be marked again.
            if (wizStep == WizardStep.Creating) wizStep = m.Success ? WizardStep.Spawns : WizardStep.Bounds;
        }

        /// <summary>
        /// The selection stays only if the list holds an event with SelectedEvent's code that has a
        /// set named SelectedSet. A missing list or event also clears the set name, and
        /// SelectedEvent is left as it was.
        /// </summary>
        private void DropStaleSelection(ItemSetEditorState st, string kind)
        {
            var events = networkHandler.ItemSetList(kind).Value?.Events;
            bool exists = events != null && events.Any(e => e.EventCode == st.SelectedEvent && e.Sets != null && e.Sets.Any(s => s.Name == st.SelectedSet));
            if (!exists) st.SelectedSet = "";
        }

        /// <summary>
        /// Unhooks the Escape watcher and disposes the ImGui host.
        /// </summary>
        public void Dispose()
        {
            capi.Event.KeyDown -= OnKeyDown;
            imgui.Dispose();
        }

        // ---- small drawing helpers ----

        private static void Heading(string text) => ImGui.TextColored(ColAccent, text);

        private bool GoButton(string label, Vector2 size = default) => GuiButtons.Button(label, PalGo, size);

        private bool GoSmallButton(string label) => GuiButtons.SmallButton(label, PalGo);

        private bool StopButton(string label) => GuiButtons.Button(label, PalStop);

        /// <summary>
        /// The 101st entry pushes the count past 100 and removes index 0, so the log stays in time
        /// order at no more than 100 lines.
        /// </summary>
        private void LogAction(bool ok, string text)
        {
            actionLog.Add((ok, text));
            if (actionLog.Count > 100) actionLog.RemoveAt(0);
        }

        /// <summary>
        /// The loop runs backwards to show the newest first, while storage stays oldest first.
        /// </summary>
        private void DrawActionLog()
        {
            SectionHeader("Action log", "log", null, "What you sent and what the server answered, newest first.");
            if (actionLog.Count == 0) EmptyState("Nothing yet.");
            for (int i = actionLog.Count - 1; i >= 0; i--) ImGui.TextColored(actionLog[i].Ok ? ColOk : ColBad, actionLog[i].Text);
        }

        /// <summary>
        /// The atlas gives the icon's texture and its corner coordinates x1,y1 to x2,y2, drawn as a
        /// square of the given size.
        /// </summary>
        private void DrawItemIcon(string itemCode, float size)
        {
            var pos = _atlas.Find(itemCode);
            // Unknown and blank codes keep the row's layout with an empty square.
            if (pos == null) ImGui.Dummy(new Vector2(size, size));
            else ImGui.Image((IntPtr)pos.atlasTextureId, new Vector2(size, size), new Vector2(pos.x1, pos.y1), new Vector2(pos.x2, pos.y2));
        }

        /// <summary>
        /// i % 4 starts a new row at 0 and 4, so seven types give a row of four and a row of three.
        /// idSuffix is added to each label because ImGui builds ids from labels, and the same
        /// checkboxes appear in more than one place.
        /// </summary>
        private void DrawTypeCheckboxes(bool[] selected, string idSuffix)
        {
            for (int i = 0; i < typeNames.Length; i++)
            {
                if (i % 4 != 0) ImGui.SameLine();
                ImGui.Checkbox(typeNames[i] + idSuffix, ref selected[i]);
            }
        }

        /// <summary>
        /// Appends each code and quantity read from the named inventory, without merging with
        /// entries already pending.
        /// </summary>
        private void AddInventoryToPending(ItemSetEditorState st, string inventoryClassName)
        {
            foreach (var (code, qty) in GuiItemUtil.ReadInventory(capi, inventoryClassName)) st.Pending.Add((code, qty));
        }

        private void AddHeldItemToPending(ItemSetEditorState st)
        {
            if (GuiItemUtil.TryReadHeldItem(capi, out string code, out int qty)) st.Pending.Add((code, qty));
            else LogAction(false, "> hold the item you want to add first");
        }

        // ---- place helpers ----

        private PlaceListEntryMsg FindPlace(long id) => networkHandler.PlaceList.Value?.Places?.FirstOrDefault(p => p.Id == id);

        /// <summary>
        /// Compares ignoring case; a place with no type list has no type.
        /// </summary>
        private static bool HasType(PlaceListEntryMsg place, string type) =>
            place.Types != null && place.Types.Any(t => string.Equals(t, type, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Sizes count blocks inclusively: bounds from 10 to 14 on X give 5.
        /// </summary>
        private static string FormatBoundsSize(PlaceListEntryMsg place) => !place.HasBounds ? "-"
            : $"{place.BoundsMaxX - place.BoundsMinX + 1}x{place.BoundsMaxY - place.BoundsMinY + 1}x{place.BoundsMaxZ - place.BoundsMinZ + 1}";

        /// <summary>
        /// One line each for name and id, the optional description, the types, the bounds with
        /// their size, the spawn count and the optional template, then the behaviour summary lines
        /// as the server sent them.
        /// </summary>
        private static string BuildPlaceTooltip(PlaceListEntryMsg place)
        {
            var lines = new List<string> { place.Name + " (#" + place.Id + ")" };
            if (!string.IsNullOrWhiteSpace(place.Description)) lines.Add(place.Description);
            lines.Add("Types: " + (place.Types != null ? string.Join(", ", place.Types) : "none"));
            lines.Add(place.HasBounds ? $"Bounds {place.BoundsMinX},{place.BoundsMinY},{place.BoundsMinZ} .. {place.BoundsMaxX},{place.BoundsMaxY},{place.BoundsMaxZ} ({FormatBoundsSize(place)})" : "No bounds");
            lines.Add("Spawns: " + place.SpawnCount);
            if (!string.IsNullOrEmpty(place.SchematicTemplateCode)) lines.Add("Template: " + place.SchematicTemplateCode + (place.SchematicOnDemand ? " (on demand)" : ""));
            if (place.BehaviorSummary != null) lines.AddRange(place.BehaviorSummary);
            return string.Join("\n", lines);
        }

        /// <summary>The Setup column: one letter per thing the place's types need, red when missing.
        /// Checkpoints, zone and platform are known from summary lines that begin with those words.</summary>
        private void DrawSetupBadges(PlaceListEntryMsg place)
        {
            // The first badge starts the line, and each later one follows on it 3 pixels on. S and
            // B always appear; the others appear only for places that carry the matching type.
            bool first = true;
            void Badge(string letter, bool ok)
            {
                if (!first) ImGui.SameLine(0f, 3f);
                first = false;
                ImGui.TextColored(ok ? ColOk : ColBad, letter);
            }
            Badge("S", place.SpawnCount > 0);
            Badge("B", place.HasBounds);
            if (HasType(place, "KOTH")) Badge("H", !string.IsNullOrEmpty(place.KothHill));
            if (HasType(place, "PARKOUR")) Badge("C", SummaryHas(place, "parkour checkpoints"));
            if (HasType(place, "HUNGERGAMES")) Badge("Z", SummaryHas(place, "hg zone"));
            if (HasType(place, "SPLEEF")) Badge("P", SummaryHas(place, "spleef platform"));
            if (HasType(place, "MURDERMYSTERY")) Badge("W", (place.MmPickupX?.Length ?? 0) > 0);
        }

        /// <summary>
        /// Matches only at the start of a line, ignoring case and skipping null lines.
        /// </summary>
        private static bool SummaryHas(PlaceListEntryMsg place, string word) =>
            place.BehaviorSummary != null && place.BehaviorSummary.Any(l => l != null && l.StartsWith(word, StringComparison.OrdinalIgnoreCase));

        /// <summary>X/Z only; a place without bounds has everything inside.</summary>
        private static bool PositionInsideBounds(PlaceListEntryMsg place, int x, int z) =>
            !place.HasBounds || (x >= place.BoundsMinX && x <= place.BoundsMaxX && z >= place.BoundsMinZ && z <= place.BoundsMaxZ);

        /// <summary>
        /// Takes the block the player stands in; only its X and Z decide.
        /// </summary>
        private bool PlayerInsideBounds(PlaceListEntryMsg place)
        {
            BlockPos pos = capi.World.Player.Entity.Pos.AsBlockPos;
            return PositionInsideBounds(place, pos.X, pos.Z);
        }

        /// <summary>Posts set: "ctf post" summary lines with a position.</summary>
        private static int CtfPostCount(PlaceListEntryMsg place) =>
            place.BehaviorSummary?.Count(l => l != null && l.StartsWith("ctf post ", StringComparison.OrdinalIgnoreCase) && l.IndexOf('@') >= 0) ?? 0;

        // ---- New Arena ----

        private void DrawNewArenaTab()
        {
            SectionHeader("New Arena", "wiz", null, "Builds a place step by step: its event, its bounds, then a spawn point per team.");
            // This only resets the step; the next "Build a new arena" click clears the name, the
            // skip flag and the marks.
            if (wizStep != WizardStep.Done && ImGui.SmallButton("Start over")) wizStep = WizardStep.Done;

            switch (wizStep)
            {
                case WizardStep.Done:
                    if (GoButton("Build a new arena"))
                    {
                        wizStep = WizardStep.Event;
                        wizName = "";
                        wizBoundsSkipped = false;
                        // With both marks cleared, ShowMarks sends an empty list, which wipes any
                        // old corner highlight.
                        hasMark1 = hasMark2 = false;
                        ShowMarks();
                    }
                    break;
                case WizardStep.Event:
                    DrawWizardEvent();
                    break;
                case WizardStep.Bounds:
                    DrawWizardBounds();
                    break;
                case WizardStep.Creating:
                    ImGui.TextDisabled("Creating '" + wizName + "'...");
                    break;
                case WizardStep.Spawns:
                    DrawWizardSpawns();
                    break;
            }
        }

        private void DrawWizardEvent()
        {
            var events = networkHandler.AdminEventList.Value?.Events;
            if (events == null || events.Length == 0)
            {
                EmptyState("Event list not loaded.");
                if (ImGui.SmallButton("Refresh##wizev")) networkHandler.RequestAdminEventList();
                return;
            }

            ImGui.Text("1. Which event is it for?");
            string[] codes = events.Select(e => e.Code).ToArray();
            // IndexOf gives -1 for a code not in the list, including the first time, when no code
            // has been chosen yet, and Math.Max turns that into the first event.
            int sel = Math.Max(0, Array.IndexOf(codes, wizEventCode));
            ImGui.SetNextItemWidth(220f);
            ImGui.Combo("Event##wiz", ref sel, codes, codes.Length);
            // The place takes the event's types and needs one spawn per team it plays.
            wizEventCode = events[sel].Code;
            // A null type list becomes an empty array for the join below and for the create
            // message.
            wizTypes = events[sel].EventPlaceTypes ?? Array.Empty<string>();
            wizRequiredSpawns = events[sel].RequiredSpawns;
            ImGui.TextDisabled("Types: " + string.Join(", ", wizTypes) + "    spawns needed: " + wizRequiredSpawns);

            ImGui.SetNextItemWidth(220f);
            ImGui.InputText("Name##wiz", ref wizName, 64);
            // Next stays disabled while the name is empty or only whitespace.
            ImGui.BeginDisabled(string.IsNullOrWhiteSpace(wizName));
            if (GoButton("Next")) wizStep = WizardStep.Bounds;
            ImGui.EndDisabled();
        }

        private void DrawWizardBounds()
        {
            ImGui.Text("2. Mark two opposite corners of '" + wizName + "'.");
            DrawMarkButtons();
            DrawMarkedAreaSize();
            ImGui.Checkbox("Generate spawns inside the bounds##wiz", ref wizGenerateSpawns);

            // Create needs both corners; Skip bounds is always available.
            ImGui.BeginDisabled(!(hasMark1 && hasMark2));
            if (GoButton("Create")) CreateWizardPlace(true);
            ImGui.EndDisabled();
            ImGui.SameLine();
            if (ImGui.Button("Skip bounds")) CreateWizardPlace(false);
            HelpMarker("Creates it without bounds: /canep commands cannot target it until you set them on the Arenas tab.");
        }

        private void CreateWizardPlace(bool useBounds)
        {
            // Kept so the Spawns step can warn that the place has no bounds.
            wizBoundsSkipped = !useBounds;
            // The mark coordinates are sent even without bounds. Spawns are generated only when
            // bounds are used and the box is ticked.
            networkHandler.SendCreatePlace(wizName.Trim(), wizTypes, useBounds, mark1X, mark1Y, mark1Z, mark2X, mark2Y, mark2Z, useBounds && wizGenerateSpawns);
            LogAction(true, "> create place '" + wizName.Trim() + "'");
            // The server's result names the new place and moves the wizard on.
            wizStep = WizardStep.Creating;
        }

        private void DrawWizardSpawns()
        {
            // selectedPlaceId was set by the success result, so this waits until a refreshed place
            // list contains that place.
            PlaceListEntryMsg place = FindPlace(selectedPlaceId);
            if (place == null)
            {
                ImGui.TextDisabled("Waiting for the place list...");
                if (ImGui.SmallButton("Refresh##wizpl")) networkHandler.RequestPlaceList();
                return;
            }

            ImGui.Text($"3. Spawn points of '{place.Name}': {place.SpawnCount} of {wizRequiredSpawns}.");
            ImGui.TextDisabled("Stand where each team should start, in team order.");
            if (GoButton("+ Spawn here"))
            {
                networkHandler.SendAddSpawnPoint(place.Id);
                // The logged number is the shown count plus one; SpawnCount itself changes only
                // when a new place list arrives.
                LogAction(true, "> add spawn " + (place.SpawnCount + 1));
            }
            DrawSpawnPointList(place, "wiz_", "Spawn points:", wizRequiredSpawns, true);
            if (HasType(place, "CTF")) DrawCtfSection(place);
            if (wizBoundsSkipped) ImGui.TextColored(ColWarn, "No bounds yet: set them on the Arenas tab.");

            ImGui.Spacing();
            // Finishing clears the corner marks and their highlight and returns to the start
            // button; the new place stays selected.
            if (GoButton("Finish"))
            {
                LogAction(true, "> arena '" + place.Name + "' built");
                wizStep = WizardStep.Done;
                ClearMarks();
            }
        }
    }
}
