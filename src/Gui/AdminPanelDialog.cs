/*
 * Draws the arena-management tab of an ImGui admin panel: a table of places read from the network
 * handler's cached place list, then a detail pane for the selected place. The detail pane holds
 * the header, actions, spawn list, bounds editor and one section per event type the place lists.
 * Buttons send requests through networkHandler. Changed data only shows up after a later
 * place-list response replaces the cached value. Selection lives in selectedPlaceId across frames.
 * Deletion goes through pendingDeletePlaceId and a confirmation popup opened by string id, and the
 * CTF post and spleef cage buttons defer their send by one frame through pending flags.
 */
using System;
using System.Linq;
using lanlara.src.Network;
using ImGuiNET;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace lanlara.src.Gui
{
    public partial class AdminPanelDialog
    {
        private string schematicFormTarget;
        private bool schematicOnDemand;
        private ICoreClientAPI capi;
        private ClientNetworkHandler networkHandler;
        private ImGuiHost imgui;
        private bool isOpen;
        private int selectedTab;
        private ItemIconAtlas _atlas;
        private Action<PlaceOperationResultMsg> _onPlaceOperationResult;
        private Action _onPlatformEditStateChanged;
        private Action _onLoadoutListReceived;
        private Action _onScheduleStateReceived;
        private Action _onPlaceListReceived;
        private Action _onEventRewardConfigReceived;
        private Action _onRewardLimitsReceived;
        private WizardStep wizStep;
        private string wizEventCode;
        private string[] wizTypes;
        private bool wizGenerateSpawns;
        private bool wizBoundsSkipped;
        private int parkourNextIndex;
        private bool kothSetHillPending;
        private bool ctfSetPostPending;
        /// <summary>
        /// ctfSetPostPending and spleefSetCagePending are set by a button click and read at the top
        /// of the section's button code on the following frame. There they are cleared and the
        /// request is sent exactly once.
        /// </summary>
        private bool spleefSetCagePending;
        private bool parkourApplyIndexPending;
        private bool parkourApplyLivesPending;
        private float statusTimer;
        private const long ToggleDebounceMs = 200L;
        private const long EscapeGuardMs = 250L;
        private long lastToggleMs;
        private long openedAtMs;
        private int parkourEditIndex;
        private int dbgBotMode;
        private long dbgTournamentId;
        private bool dbgStopArmed;
        private string rewardRequested;
        private int rwParticipationMode;
        private int rwRateCapExempt;
        private int rwSeparateCap;
        private int rwRake;
        private int rwMinMatch;
        private bool limitsLoaded;
        private int lmRateBurst;
        private float lmRateRefillHours;
        private bool lmRatePerEvent;
        private int lmMinMatch;
        private bool lmRefundVoid;
        private bool lmParticipation;
        private int lmWinnerQty;
        private int lmPartQty;
        private const int HighlightSlotBounds = 4180;
        private const int HighlightSlotSpawns = 4181;
        private const int HighlightSlotMarks = 4182;
        private const int HighlightSlotMmPickups = 4183;
        private const int HighlightMaxBlocks = 4000;
        /// <summary>
        /// The two marks are a corner pair. Both flags must be true before the area size is shown
        /// or the apply-bounds button is enabled.
        /// </summary>
        private bool hasMark1;
        private bool hasMark2;
        private int mark1X;
        private int mark1Y;
        private int mark1Z;
        private int mark2X;
        private int mark2Y;
        private int mark2Z;
        private int hgLootTierIdx;
        private bool hgSetZonePending;
        private bool hgGenSendPending;
        private bool hgPlacementMarkerWanted;
        private bool hgPlacementMarkerShown;
        private BlockPos hgPlacementMarkerPos;
        private int hgPlacementMarkerColor;
        private const int HgPlacementHighlightSlot = 7802;
        private bool hgPreviewOn;
        private bool hgGenArmed;
        private string hgEditLoadedFor;
        private string hgCfgEventCode;
        private bool hgCfgApplyToAll;
        private object hgCfgReqAfterMsg;
        private bool mmAddPickupPending;
        private MmConfigMsg mmCfgLoadedFrom;
        private int mmCfgEventIdx;
        private float mmTimeLimit;
        private float mmDisarmSeconds;
        private float mmDisarmSlowness;
        private float mmMurdererSpeed;
        private float mmStalemate;
        private float mmStalemateGrace;
        private int mmMurdererCount;
        private int mmSheriffCount;
        private int mmExtraMurdererPer;
        private bool mmInnocentsCanFight;
        private bool mmConcealWeapons;
        private bool mmLockOutfit;
        private bool mmSheriffDropsWeapon;
        private bool mmMurdererDropsWeapon;
        private int mmPenaltyIdx;
        private float mmBowDamage;
        private float mmSheriffBowDamage;
        private float mmMurdererBowDamage;
        private float mmMurdererMeleeDamage;
        private int mmPickupQuantity;
        private int mmPickupMaxActive;
        private int mmPickupRequired;
        private float mmPickupFirst;
        private float mmPickupInterval;
        private float mmPickupMinDistance;
        private float mmPickupLifetime;
        private bool mmPickupMakesSheriff;
        private int accessOnlineIdx;
        private long tourSelectedId;
        private bool tourBracketRequested;
        private int tourRake;
        private int tourSides;
        private int tourAutoStart;
        private int tourDeadlineMinutes;
        private int tourOpenInMinutes;
        private int tourSignupWindow;
        private int tourRepeatMinutes;
        private int tourSeedMode;
        private int tourRatedMode;
        private bool tourLockClass;
        private bool tourOwnGear;
        private bool tourManualStart;
        private bool tourCancelArmed;
        private bool tourCreating;

        /// <summary>
        /// Runs every frame while the tab is shown. Each frame it rebuilds the whole view from the
        /// cached place list and the panel's selection fields.
        /// </summary>
        private void DrawArenasTab()
        {
            Heading("Arena Management");
            ImGui.TextDisabled("Setup column: S spawns, B bounds, H hill, C checkpoints, Z zone, P platform, W weapon spawns. Red means missing.");
            ImGui.Spacing();

            // Null until a place list has arrived; every use below is null-guarded.
            PlaceListMsg placeList = networkHandler.PlaceList.Value;
            // The request is asynchronous, so this frame still draws the old list; the new one
            // appears when the handler's value is replaced.
            if (ImGui.Button("Refresh")) networkHandler.RequestPlaceList();

            DrawPlacesTable();

            // Lookup is by id, not row index, so selection survives reordering. It yields null
            // when nothing is selected or the selected place has vanished from the list, for
            // example after deletion.
            PlaceListEntryMsg selected = placeList?.Places != null
                ? Array.Find(placeList.Places, p => p.Id == selectedPlaceId)
                : null;

            // Called with null as well, so the highlight can follow the selection being cleared.
            UpdatePlaceHighlight(selected);

            if (selected != null)
            {
                ImGui.Spacing();
                ImGui.Separator();
                DrawPlaceHeader(selected);

                // Scopes widget ids to this place, so widget state such as collapsing headers is
                // kept per place instead of shared between places with identical labels.
                ImGui.PushID("detail_" + selected.Id);
                bool deleteRequested = DrawPlaceActions(selected);
                DrawSpawnPointList(selected, "spawn_", "Spawn points (order assigns them to teams):");
                // The id is recorded now, but the popup is opened only after PopID below.
                if (deleteRequested) pendingDeletePlaceId = selected.Id;

                DrawBoundsEditor(selected);

                if (HasType(selected, "KOTH")) DrawKothSection(selected);
                if (HasType(selected, "PARKOUR")) DrawParkourSection(selected);
                if (HasType(selected, "HUNGERGAMES")) DrawHungerGamesSection(selected);
                if (HasType(selected, "CTF")) DrawCtfSection(selected);
                if (HasType(selected, "MURDERMYSTERY")) DrawMurderMysterySection(selected);
                if (HasType(selected, "SPLEEF")) DrawSpleefSection(selected);
                ImGui.PopID();

                // OpenPopup hashes its id with the current ID stack. Calling it here, outside the
                // "detail_" scope, gives the same id that DrawDeleteModal uses, since that method
                // also runs outside the scope.
                if (deleteRequested)
                {
                    deleteModalOpen = true;
                    ImGui.OpenPopup("##ConfirmDelete");
                }
            }

            // Runs even when nothing is selected, so an open confirmation keeps rendering while
            // the selection changes.
            DrawDeleteModal();

            ImGui.Spacing();
            ImGui.Separator();
            ImGui.TextDisabled("To build a new arena, use the New Arena tab.");
        }

        /// <summary>
        /// Draws one selectable row per place; clicking a row's first cell writes its id into
        /// selectedPlaceId, which DrawArenasTab resolves on the next lookup.
        /// </summary>
        private void DrawPlacesTable()
        {
            PlaceListMsg placeList = networkHandler.PlaceList.Value;

            // An empty or missing list shows a placeholder and skips the table entirely, so
            // EndTable is not reached without a table.
            if (placeList?.Places == null || placeList.Places.Length == 0)
            {
                EmptyState("No places found.");
                return;
            }

            // Returning here skips EndTable, matching the ImGui rule that EndTable is only called
            // when the table was begun.
            if (!BeginListTable("##PlacesTable", 7, placeList.Places.Length, 22f, 180f)) return;

            ImGui.TableSetupColumn("ID", ImGuiTableColumnFlags.WidthFixed, 30f);
            ImGui.TableSetupColumn("Name", ImGuiTableColumnFlags.WidthStretch);
            ImGui.TableSetupColumn("Types", ImGuiTableColumnFlags.WidthFixed, 100f);
            ImGui.TableSetupColumn("Size", ImGuiTableColumnFlags.WidthFixed, 70f);
            ImGui.TableSetupColumn("Sp.", ImGuiTableColumnFlags.WidthFixed, 28f);
            ImGui.TableSetupColumn("Setup", ImGuiTableColumnFlags.WidthFixed, 70f);
            ImGui.TableSetupColumn("Status", ImGuiTableColumnFlags.WidthFixed, 60f);
            // Freezes the header row so column titles stay visible while the 180-pixel list
            // scrolls.
            ImGui.TableSetupScrollFreeze(0, 1);
            ImGui.TableHeadersRow();

            foreach (PlaceListEntryMsg place in placeList.Places)
            {
                if (SelectableRow(place.Id.ToString(), place.Id.ToString(), selectedPlaceId == place.Id))
                {
                    selectedPlaceId = place.Id;
                }

                // IsItemHovered refers to the selectable just drawn, so the tooltip covers the
                // row's first cell.
                if (ImGui.IsItemHovered()) ImGui.SetTooltip(BuildPlaceTooltip(place));

                ImGui.TableSetColumnIndex(1);
                ImGui.Text(place.Name ?? "");

                ImGui.TableSetColumnIndex(2);
                ImGui.Text(place.Types != null ? string.Join(", ", place.Types) : "");

                ImGui.TableSetColumnIndex(3);
                ImGui.TextColored(ColMuted, FormatBoundsSize(place));

                ImGui.TableSetColumnIndex(4);
                ImGui.Text(place.SpawnCount.ToString());

                ImGui.TableSetColumnIndex(5);
                DrawSetupBadges(place);

                ImGui.TableSetColumnIndex(6);
                // Occupied is checked first. An occupied place shows "In use" even when disabled,
                // and "Off" only appears for idle disabled places.
                if (place.Occupied) ImGui.TextColored(ColBad, "In use");
                else if (!place.Enabled) ImGui.TextColored(ColMuted, "Off");
                else ImGui.TextColored(ColOk, "Free");
            }

            ImGui.EndTable();
        }

        private void DrawPlaceHeader(PlaceListEntryMsg place)
        {
            Heading(place.Name + " (#" + place.Id + ")");

            if (!string.IsNullOrWhiteSpace(place.Description))
            {
                ImGui.TextWrapped(place.Description);
            }

            if (place.HasBounds)
            {
                ImGui.TextDisabled($"Bounds {place.BoundsMinX},{place.BoundsMinY},{place.BoundsMinZ} .. {place.BoundsMaxX},{place.BoundsMaxY},{place.BoundsMaxZ}   ({FormatBoundsSize(place)})");
            }
            else
            {
                ImGui.TextColored(ColBad, "No bounds: /canep commands cannot target this place.");
            }

            // A null or empty template code is treated as a place built directly in the world. The
            // on-demand suffix is only shown for template-sourced places.
            ImGui.TextDisabled(string.IsNullOrEmpty(place.SchematicTemplateCode)
                ? "Source: built in world"
                : "Source: template '" + place.SchematicTemplateCode + "'" + (place.SchematicOnDemand ? " (placed on demand)" : ""));

            if (place.BehaviorSummary != null && place.BehaviorSummary.Length > 0)
            {
                foreach (string line in place.BehaviorSummary)
                {
                    ImGui.TextColored(ColOk, line);
                }
            }

            ImGui.Spacing();
        }

        /// <summary>
        /// Draws the action row and returns true only on the frame the Del button was clicked. The
        /// caller turns that into a confirmation popup rather than deleting here.
        /// </summary>
        private bool DrawPlaceActions(PlaceListEntryMsg place)
        {
            if (GoSmallButton("Go to"))
            {
                networkHandler.SendTeleportToPlace(place.Id);
            }
            if (ImGui.IsItemHovered()) ImGui.SetTooltip("Teleports you to this place: its first spawn point,\nor the bounds centre if it has no spawns yet.");

            ImGui.SameLine();
            // Only one of the two outline buttons is drawn per frame, chosen from
            // highlightEnabled, so the tooltip below attaches to whichever one was drawn.
            if (highlightEnabled)
            {
                if (ImGui.SmallButton("Hide outline"))
                {
                    SetHighlightEnabled(false);
                }
            }
            else if (GoSmallButton("Show outline"))
            {
                SetHighlightEnabled(true);
            }
            if (ImGui.IsItemHovered()) ImGui.SetTooltip("Draws this place's bounds and spawn points in the world.\nStays visible after you close this panel: press F7 and walk around.");

            ImGui.SameLine();
            if (ImGui.SmallButton("+Spawn"))
            {
                networkHandler.SendAddSpawnPoint(place.Id);
            }
            if (ImGui.IsItemHovered()) ImGui.SetTooltip("Add a spawn point at your current position.\nTeam-based events use spawn points 1:1 to teams.");

            ImGui.SameLine();
            // Both branches send the same toggle request. The label and style come from the cached
            // Enabled flag, which only changes after the place list refreshes.
            if (place.Enabled)
            {
                if (ImGui.SmallButton("Disable")) networkHandler.SendTogglePlace(place.Id);
                if (ImGui.IsItemHovered()) ImGui.SetTooltip("Take this place out of rotation without deleting it.");
            }
            else
            {
                if (GoButton("Enable")) networkHandler.SendTogglePlace(place.Id);
                if (ImGui.IsItemHovered()) ImGui.SetTooltip("Re-add this place to rotation.");
            }

            ImGui.SameLine();
            bool deleteRequested = ImGui.SmallButton("Del");
            if (ImGui.IsItemHovered()) ImGui.SetTooltip("Delete this place permanently. Asks for confirmation.");

            return deleteRequested;
        }

        /// <summary>
        /// requiredSpawns of 0 means no team count is known, so no spawn is muted and the surplus
        /// warning cannot fire. warnOnExtra also enables the hint shown when there are no spawns.
        /// </summary>
        private void DrawSpawnPointList(PlaceListEntryMsg place, string idPrefix, string caption,
            int requiredSpawns = 0, bool warnOnExtra = false)
        {
            // SpawnX drives the count, and SpawnY and SpawnZ are indexed with the same i, so the
            // three arrays are read as parallel.
            bool hasSpawns = place.SpawnX != null && place.SpawnX.Length > 0;

            if (!hasSpawns)
            {
                if (warnOnExtra) { ImGui.Spacing(); ImGui.TextDisabled("No spawn points yet. Stand where a team should start and add one."); }
                return;
            }

            ImGui.Spacing();
            if (!string.IsNullOrEmpty(caption)) ImGui.TextColored(ColMuted, caption);

            // The removal is sent after the loop. At most one removal request goes out per frame,
            // and indices are not shifted while rows are still being drawn.
            int removeIndex = -1;

            for (int i = 0; i < place.SpawnX.Length; i++)
            {
                ImGui.PushID(idPrefix + i);

                // Spawns past the team count are muted; with requiredSpawns 2, index 2 (shown as
                // "team 3") is muted while indices 0 and 1 are green.
                bool unused = requiredSpawns > 0 && i >= requiredSpawns;
                // Only X and Z are tested, so a spawn above or below the bounds' height range
                // still counts as inside.
                bool outside = !PositionInsideBounds(place, place.SpawnX[i], place.SpawnZ[i]);

                // The red outside-bounds colour takes precedence over the muted surplus colour.
                ImGui.TextColored(outside ? ColBad : (unused ? ColMuted : ColOk), $"team {i + 1}");

                ImGui.SameLine();
                ImGui.TextDisabled($"({place.SpawnX[i]}, {place.SpawnY[i]}, {place.SpawnZ[i]})");
                if (outside)
                {
                    ImGui.SameLine();
                    ImGui.TextColored(ColBad, "outside bounds");
                    if (ImGui.IsItemHovered()) ImGui.SetTooltip("This spawn sits outside the place's footprint.\nIt will still be used, but players start off the arena.");
                }

                ImGui.SameLine();
                if (ImGui.SmallButton("Move here"))
                {
                    networkHandler.SendMoveSpawnPoint(place.Id, i);
                    LogAction(true, "> move spawn " + (i + 1));
                }
                if (ImGui.IsItemHovered()) ImGui.SetTooltip("Moves this team's spawn to where you are standing, keeping its number.");

                ImGui.SameLine();
                if (StopSmallButton("x")) removeIndex = i;
                if (ImGui.IsItemHovered()) ImGui.SetTooltip("Removes it. The spawns after it shift up a team.");

                ImGui.PopID();
            }

            if (removeIndex >= 0)
            {
                networkHandler.SendRemoveSpawnPoint(place.Id, removeIndex);
                LogAction(true, "> remove spawn " + (removeIndex + 1));
            }

            // For example, requiredSpawns 2 with three spawns triggers the warning; exactly two
            // does not.
            if (warnOnExtra && requiredSpawns > 0 && place.SpawnX.Length > requiredSpawns)
            {
                ImGui.Spacing();
                ImGui.TextColored(ColWarn, "More spawns than teams: they will be handed out per player,");
                ImGui.TextColored(ColWarn, "which splits teams across separate corners.");
            }
        }

        /// <summary>
        /// Both sizes are inclusive block counts: mark1X 10 and mark2X 14 give 5, and equal marks
        /// give 1. Height is not shown.
        /// </summary>
        private void DrawMarkedAreaSize()
        {
            if (!hasMark1 || !hasMark2) return;

            // Math.Abs makes the result independent of which mark is the lower corner.
            int sizeX = Math.Abs(mark2X - mark1X) + 1;
            int sizeZ = Math.Abs(mark2Z - mark1Z) + 1;
            ImGui.TextColored(ColOk, $"Area {sizeX}x{sizeZ}");
        }

        private void DrawApplyBoundsButton(PlaceListEntryMsg place, string label)
        {
            // canApply is captured once so BeginDisabled and EndDisabled stay paired even if the
            // marks change during the frame.
            bool canApply = hasMark1 && hasMark2;

            if (!canApply) ImGui.BeginDisabled();
            if (GoButton(label))
            {
                // Sends both raw corners, unsorted, together with the wizard's generate-spawns
                // choice.
                networkHandler.SendSetPlaceBounds(place.Id, mark1X, mark1Y, mark1Z, mark2X,
                    mark2Y, mark2Z, wizGenerateSpawns);
                LogAction(true, "> set bounds on '" + place.Name + "'");

                // New bounds -> new marker; let the refresh re-show it.
                highlightedPlaceId = -2;
            }
            if (!canApply) ImGui.EndDisabled();
        }

        private void DrawCtfSection(PlaceListEntryMsg place)
        {
            ImGui.Spacing();
            Heading("Capture the Flag - " + (place.Name ?? "?") + " (#" + place.Id + ")");

            if (ImGui.CollapsingHeader("How CTF works##ctfhelp"))
            {
                ImGui.BulletText("Each team needs one flag post. Post 1 belongs to team 1, post 2 to team 2.");
                ImGui.BulletText("You score by carrying an enemy flag to your own post - but only while");
                ImGui.BulletText("  your own flag is still home, so a mutual steal is a stand-off.");
                ImGui.BulletText("Killing a carrier sends the flag straight back to its post.");
                ImGui.BulletText("Players respawn at their own team's spawn point, so add one spawn per team.");
            }

            // The needed post count follows the wizard's required spawns while a CTF wizard is in
            // progress. Otherwise it is the spawn count, with a floor of 2.
            int posts = CtfPostCount(place);
            // Example outside the wizard: 3 spawns require 3 posts, while 0 or 1 spawns still
            // require 2.
            int spawns = wizStep != WizardStep.Done && wizTypes != null
                    && wizTypes.Contains("CTF") ? wizRequiredSpawns : Math.Max(2, place.SpawnCount);

            if (posts == 0)
            {
                ImGui.TextColored(ColBad, "NO FLAG POSTS SET: nobody can capture. Add one per team below.");
            }
            else if (posts < spawns)
            {
                ImGui.TextColored(ColBad, $"Only {posts} of {spawns} posts set - a team without a post cannot capture or be captured from.");
            }
            else
            {
                ImGui.TextColored(ColOk, $"{posts} flag post(s) set - one per team.");
            }

            // Only summary lines starting with "ctf post " are listed here. Lines without an '@'
            // are shown in red, lines with one are muted.
            if (place.BehaviorSummary != null)
            {
                foreach (string line in place.BehaviorSummary)
                {
                    if (line == null || !line.StartsWith("ctf post ", StringComparison.OrdinalIgnoreCase)) continue;
                    ImGui.TextColored(line.IndexOf('@') >= 0 ? ColMuted : ColBad, "  " + line);
                }
            }

            ImGui.Spacing();
            if (ImGui.SmallButton("Refresh##ctf")) networkHandler.RequestPlaceList();

            // This warning is only shown for places with bounds; without bounds no inside check is
            // made.
            if (place.HasBounds && !PlayerInsideBounds(place))
            {
                ImGui.TextColored(ColWarn, "You are OUTSIDE this place's bounds:");
                ImGui.TextColored(ColWarn, "the post would be placed off the arena.");
            }

            ImGui.Spacing();
            ImGui.SetNextItemWidth(100f);
            ImGui.InputInt("Team##ctfteam", ref ctfPostTeam, 1);
            // Clamps the team number to at least 1 after editing; there is no upper limit tied to
            // the spawn or post count.
            if (ctfPostTeam < 1) ctfPostTeam = 1;
            HelpMarker("Which team this post belongs to. Team 1 is the first party in the match, and so on.");

            // Consumes a click made on the previous frame, so the post is sent with the team
            // number as it stands now and only once.
            if (ctfSetPostPending)
            {
                ctfSetPostPending = false;
                networkHandler.SendSetCtfPost(place.Id, ctfPostTeam);
                LogAction(true, "> set CTF post " + ctfPostTeam + " on '" + place.Name + "'");
            }
            if (GoButton($"Set team {ctfPostTeam}'s post at the block under my feet"))
            {
                ctfSetPostPending = true;
            }
            if (ImGui.IsItemHovered()) ImGui.SetTooltip("Writes to this place by id - standing inside another arena's bounds does not matter.");

            ImGui.SameLine();
            // Clears immediately, with no confirmation step.
            if (StopButton("Clear all posts"))
            {
                networkHandler.SendClearCtfPosts(place.Id);
                LogAction(true, "> clear CTF posts on '" + place.Name + "'");
            }
        }

        /// <summary>
        /// Shows the platform editor only for the place whose id matches platformEditPlaceId. Any
        /// other place gets just the button that starts edit mode.
        /// </summary>
        private void DrawSpleefSection(PlaceListEntryMsg place)
        {
            ImGui.Spacing();
            Heading("Spleef");

            // Platform editor
            ImGui.TextColored(ColMuted, "Platform:");
            if (platformEditPlaceId == place.Id)
            {
                PlatformEditStateMsg editState = networkHandler.PlatformEditState.Value;
                // The block count comes from the handler's edit state and reads 0 until that state
                // has arrived.
                ImGui.TextColored(ColOk, "Editing - " + (editState?.Count ?? 0) + " blocks");
                ImGui.SetNextItemWidth(60f);
                ImGui.InputInt("Radius##pfr", ref platformFillRadius, 0);
                // Radius is clamped to at least 1 each frame, so a typed 0 or negative value is
                // never sent.
                platformFillRadius = Math.Max(1, platformFillRadius);
                ImGui.SameLine();
                ImGui.SetNextItemWidth(180f);
                ImGui.InputText("Block##pfb", ref platformFillBlock, 64);

                // The boolean selects the shape: false fills a square, true a circle, both with
                // the same radius and block code.
                if (ImGui.SmallButton("Fill Sq."))
                    networkHandler.SendPlatformFillShape(place.Id, false, platformFillRadius, platformFillBlock);
                ImGui.SameLine();
                if (ImGui.SmallButton("Fill Circ."))
                    networkHandler.SendPlatformFillShape(place.Id, true, platformFillRadius, platformFillBlock);
                ImGui.SameLine();
                if (ImGui.SmallButton("Fill Flood"))
                    networkHandler.SendPlatformFloodFill(place.Id, platformFillRadius, platformFillBlock);
                // This tooltip attaches only to the flood-fill button, the item drawn just before
                // it.
                if (ImGui.IsItemHovered()) ImGui.SetTooltip("Flood fill air blocks from your position\nuntil hitting terrain or max radius.");

                ImGui.SameLine();
                // Save and Cancel send the same stop request; the boolean decides whether the
                // edits are kept (true) or discarded (false).
                if (GoSmallButton("Save"))
                    networkHandler.SendPlatformEditStop(place.Id, true);
                ImGui.SameLine();
                if (ImGui.SmallButton("Cancel"))
                    networkHandler.SendPlatformEditStop(place.Id, false);
            }
            else
            {
                if (ImGui.SmallButton("Edit Platform"))
                    networkHandler.SendPlatformEditStart(place.Id);
                if (ImGui.IsItemHovered()) ImGui.SetTooltip("Enter platform-edit mode: paint destructible blocks\ninside the place's bounds. Save to commit.");
            }

            // Cage
            ImGui.Spacing();
            ImGui.TextColored(ColMuted, "Cage:");
            // Cage dimensions are clamped after each edit to at least 3 wide, 3 deep and 4 high.
            ImGui.SetNextItemWidth(50f);
            ImGui.InputInt("W##cw", ref cageWidth, 0);
            cageWidth = Math.Max(3, cageWidth);
            ImGui.SameLine();
            ImGui.SetNextItemWidth(50f);
            ImGui.InputInt("D##cd", ref cageDepth, 0);
            cageDepth = Math.Max(3, cageDepth);
            ImGui.SameLine();
            ImGui.SetNextItemWidth(50f);
            ImGui.InputInt("H##ch", ref cageHeight, 0);
            cageHeight = Math.Max(4, cageHeight);
            ImGui.SameLine();
            ImGui.SetNextItemWidth(140f);
            ImGui.InputText("Block##cb", ref cageBlock, 64);

            ImGui.TextColored(ColMuted, "Stand in the center of the desired cage, then:");
            // Sends the cage on the frame after +Cage was clicked, using the dimensions and block
            // code as they stand then.
            if (spleefSetCagePending)
            {
                spleefSetCagePending = false;
                networkHandler.SendSetCagePos(place.Id, cageWidth, cageDepth, cageHeight, cageBlock);
            }
            if (ImGui.SmallButton("+Cage"))
                spleefSetCagePending = true;
            ImGui.SameLine();
            if (ImGui.SmallButton("Clear Cage"))
                networkHandler.SendClearCagePos(place.Id);
        }

        /// <summary>
        /// Shows the confirmation popup for pendingDeletePlaceId and performs the removal only when
        /// the user confirms.
        /// </summary>
        private void DrawDeleteModal()
        {
            PlaceListMsg placeList = networkHandler.PlaceList.Value;
            // The name is looked up fresh each frame; if the place has left the list, the prompt
            // falls back to "#" plus the id.
            PlaceListEntryMsg place = placeList?.Places != null
                ? Array.Find(placeList.Places, p => p.Id == pendingDeletePlaceId)
                : null;

            // Returns early on every frame where the popup is not confirmed, including while it is
            // closed.
            if (!ConfirmDeleteModal("##ConfirmDelete", ref deleteModalOpen,
                    "Delete place?",
                    place?.Name ?? ("#" + pendingDeletePlaceId))) return;

            networkHandler.SendRemovePlaceWithRestore(pendingDeletePlaceId);
            // Clears the selection only when the deleted place was the selected one, so the detail
            // pane does not keep pointing at it.
            if (selectedPlaceId == pendingDeletePlaceId) selectedPlaceId = -1;
            // Reset to -1 so a later confirmation cannot target the same id again.
            pendingDeletePlaceId = -1;
        }
    }
}
