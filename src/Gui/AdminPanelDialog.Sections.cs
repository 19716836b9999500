/*
 * Draws place outlines and corner marks in the world through the game's block highlight slots, and
 * the editors for bounds and for King of the Hill, parkour, Hunger Games and Murder Mystery setup.
 * The outline follows one place id and is redrawn only when that id changes or highlightedPlaceId
 * is forced to -2. Several setup buttons only raise a pending flag, and the command goes out the
 * next time their section is drawn. The corner marks and the generate-spawns flag are shared with
 * the New Arena wizard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ImGuiNET;
using lanlara.src.Network;
using Vintagestory.API.MathTools;

namespace lanlara.src.Gui
{
    public partial class AdminPanelDialog
    {
        // Highlight colours as the game takes them: alpha, blue, green, red from the top byte down.
        private const int ColorBounds = unchecked((int)0x8000A5FF);
        /// <summary>
        /// All four constants share 0x80 in the top byte; the lower bytes set the colour in the
        /// layout given above.
        /// </summary>
        private const int ColorSpawns = unchecked((int)0x8000FF00);
        private const int ColorMarks = unchecked((int)0x80FFFF00);
        private const int ColorPickups = unchecked((int)0x800000FF);

        // ---- outline in the world ----

        private void UpdatePlaceHighlight(PlaceListEntryMsg placeOrNull)
        {
            // With the outline off, every call acts as if no place were given. When the id has not
            // changed the call returns at once, so calling it each frame sends nothing. Otherwise
            // all three slots are rewritten, and with no place each gets an empty list, which
            // clears it. Example: after a list refresh sets -2, place 7 gives want 7, which
            // differs, so the outline is drawn again from place 7's new data.
            PlaceListEntryMsg place = highlightEnabled ? placeOrNull : null;
            long want = place?.Id ?? -1;
            if (want == highlightedPlaceId) return;
            highlightedPlaceId = want;

            Highlight(HighlightSlotBounds, place != null && place.HasBounds ? BoxEdges(place) : new List<BlockPos>(), ColorBounds);
            Highlight(HighlightSlotSpawns, Points(place?.SpawnX, place?.SpawnY, place?.SpawnZ), ColorSpawns);
            Highlight(HighlightSlotMmPickups, Points(place?.MmPickupX, place?.MmPickupY, place?.MmPickupZ), ColorPickups);
        }

        private void SetHighlightEnabled(bool on)
        {
            highlightEnabled = on;
            // Off clears at once; on draws on the next refresh of the selected place.
            if (!on) UpdatePlaceHighlight(null);
            else highlightedPlaceId = -2;
        }

        /// <summary>
        /// Bounds, spawns, pickups and marks each have their own slot, and the single colour in the
        /// list applies to every block in that slot.
        /// </summary>
        private void Highlight(int slot, List<BlockPos> blocks, int color) =>
            capi.World.HighlightBlocks(capi.World.Player, slot, blocks, new List<int> { color });

        /// <summary>The twelve edges of the bounds box, capped at HighlightMaxBlocks.</summary>
        private static List<BlockPos> BoxEdges(PlaceListEntryMsg p)
        {
            // Each loop walks one axis along the four edges parallel to it, and the set drops the
            // corner blocks that those edges share. For bounds 0..2 on every axis the loops add 36
            // positions, and the 8 corners, each added three times, leave 20 distinct blocks. On a
            // flat axis, where min equals max, both entries of its array are equal, and the set
            // absorbs those repeats too.
            var edges = new HashSet<BlockPos>();
            int[] xs = { p.BoundsMinX, p.BoundsMaxX }, ys = { p.BoundsMinY, p.BoundsMaxY }, zs = { p.BoundsMinZ, p.BoundsMaxZ };
            for (int x = p.BoundsMinX; x <= p.BoundsMaxX; x++) foreach (int y in ys) foreach (int z in zs) edges.Add(new BlockPos(x, y, z));
            for (int y = p.BoundsMinY; y <= p.BoundsMaxY; y++) foreach (int x in xs) foreach (int z in zs) edges.Add(new BlockPos(x, y, z));
            for (int z = p.BoundsMinZ; z <= p.BoundsMaxZ; z++) foreach (int x in xs) foreach (int y in ys) edges.Add(new BlockPos(x, y, z));
            // The cap applies after duplicates are removed.
            return edges.Take(HighlightMaxBlocks).ToList();
        }

        /// <summary>
        /// A null X array gives an empty list; the Y and Z arrays must be at least as long as the X
        /// array.
        /// </summary>
        private static List<BlockPos> Points(int[] xs, int[] ys, int[] zs)
        {
            var points = new List<BlockPos>();
            for (int i = 0; xs != null && i < xs.Length; i++) points.Add(new BlockPos(xs[i], ys[i], zs[i]));
            return points;
        }

        // ---- bounds from two marked corners ----

        private void DrawMarkButtons()
        {
            // Each mark stores the block the player stands in, then ShowMarks redraws both marks
            // at once.
            if (ImGui.SmallButton("Mark corner 1"))
            {
                (mark1X, mark1Y, mark1Z) = PlayerBlock();
                hasMark1 = true;
                ShowMarks();
            }
            if (ImGui.IsItemHovered()) ImGui.SetTooltip("Marks the block you are standing in.");
            ImGui.SameLine();
            if (ImGui.SmallButton("Mark corner 2"))
            {
                (mark2X, mark2Y, mark2Z) = PlayerBlock();
                hasMark2 = true;
                ShowMarks();
            }
            if (hasMark1) { ImGui.SameLine(); ImGui.TextDisabled($"1: {mark1X}, {mark1Y}, {mark1Z}"); }
            if (hasMark2) { ImGui.SameLine(); ImGui.TextDisabled($"2: {mark2X}, {mark2Y}, {mark2Z}"); }
        }

        private (int, int, int) PlayerBlock()
        {
            BlockPos pos = capi.World.Player.Entity.Pos.AsBlockPos;
            return (pos.X, pos.Y, pos.Z);
        }

        /// <summary>
        /// With no marks the slot gets an empty list, which removes the earlier mark highlight.
        /// </summary>
        private void ShowMarks()
        {
            var marks = new List<BlockPos>();
            if (hasMark1) marks.Add(new BlockPos(mark1X, mark1Y, mark1Z));
            if (hasMark2) marks.Add(new BlockPos(mark2X, mark2Y, mark2Z));
            Highlight(HighlightSlotMarks, marks, ColorMarks);
        }

        private void ClearMarks()
        {
            hasMark1 = hasMark2 = false;
            ShowMarks();
        }

        /// <summary>
        /// Uses the same corner marks and generate-spawns flag as the New Arena wizard, so marks
        /// taken in one show up in the other.
        /// </summary>
        private void DrawBoundsEditor(PlaceListEntryMsg place)
        {
            ImGui.Spacing();
            Heading("Bounds");
            ImGui.TextDisabled("Stand on two opposite corners and mark each; the box between them becomes the bounds.");
            DrawMarkButtons();
            DrawMarkedAreaSize();
            ImGui.Checkbox("Generate spawns##bounds", ref wizGenerateSpawns);
            HelpMarker("Also spreads spawn points inside the new bounds.");
            DrawApplyBoundsButton(place, place.HasBounds ? "Replace bounds" : "Set bounds");
        }

        // ---- King of the Hill ----

        private void DrawKothSection(PlaceListEntryMsg place)
        {
            ImGui.Spacing();
            Heading("King of the Hill");
            if (string.IsNullOrEmpty(place.KothHill)) ImGui.TextColored(ColBad, "No hill set: nobody can score.");
            else ImGui.TextColored(ColOk, "Hill: " + place.KothHill);

            ImGui.SetNextItemWidth(90f);
            ImGui.InputFloat("Radius##koth", ref kothRadius);
            // The radius is held at 1 or more after each edit; the height is left as typed.
            kothRadius = Math.Max(1f, kothRadius);
            ImGui.SameLine();
            ImGui.SetNextItemWidth(90f);
            ImGui.InputFloat("Height##koth", ref kothHeight);
            HelpMarker("Blocks above the hill's floor that still count. 0 = the default.");

            // Sent on the frame after the click, as the CTF post is.
            if (kothSetHillPending)
            {
                // The flag is cleared only here, so a click is sent the next time this section is
                // drawn, for the place shown then.
                kothSetHillPending = false;
                networkHandler.SendSetKothHill(place.Id, kothRadius, kothHeight);
                LogAction(true, "> set the hill on '" + place.Name + "'");
            }
            if (GoButton("Set the hill at the block under my feet")) kothSetHillPending = true;
        }

        // ---- Parkour ----

        private void DrawParkourSection(PlaceListEntryMsg place)
        {
            ImGui.Spacing();
            Heading("Parkour");
            ImGui.TextDisabled("Stand on a checkpoint block and give it its number; players take them in order.");

            IntField("Next number##pk", ref parkourNextIndex, 0, 999);
            if (parkourApplyIndexPending)
            {
                parkourApplyIndexPending = false;
                networkHandler.SendSetParkourCheckpoint(place.Id, parkourEditIndex, false);
                LogAction(true, "> checkpoint " + parkourEditIndex + " on '" + place.Name + "'");
            }
            // Example: with the next number at 3, a click stores 3 to send, the field moves to 4,
            // and the next frame sends checkpoint 3.
            if (GoButton($"Make the block under my feet checkpoint {parkourNextIndex}"))
            {
                // The number moves on, so the course can be walked in order.
                parkourEditIndex = parkourNextIndex++;
                parkourApplyIndexPending = true;
            }
            ImGui.SameLine();
            // The finish goes out at once with the current next number and does not move it on.
            if (GoButton("Make it the finish"))
            {
                networkHandler.SendSetParkourCheckpoint(place.Id, parkourNextIndex, true);
                LogAction(true, "> finish line on '" + place.Name + "'");
            }
        }

        // ---- Hunger Games ----

        private void DrawHungerGamesSection(PlaceListEntryMsg place)
        {
            ImGui.Spacing();
            Heading("Hunger Games");
            ImGui.SetNextItemWidth(90f);
            ImGui.InputFloat("Zone radius##hg", ref hgZoneRadius);
            // Held at 1 or more; the value sent is whatever it is on the frame after the click.
            hgZoneRadius = Math.Max(1f, hgZoneRadius);
            if (hgSetZonePending)
            {
                hgSetZonePending = false;
                networkHandler.SendSetHgZone(place.Id, hgZoneRadius);
                LogAction(true, "> zone on '" + place.Name + "'");
            }
            ImGui.SameLine();
            if (GoButton("Centre the zone under my feet")) hgSetZonePending = true;

            ImGui.SetNextItemWidth(120f);
            ImGui.InputText("Tier##hg", ref hgLootTier, 32);
            HelpMarker("The loot table tier of the spot. Empty = the default tier.");
            ImGui.SameLine();
            // The tier typed above goes with a new spot; the same field is also used by "Give it
            // the tier" for the spot number below.
            if (GoButton("+ Loot spot here"))
            {
                networkHandler.SendAddHgLoot(place.Id, hgLootTier);
                LogAction(true, "> loot spot on '" + place.Name + "'");
            }

            IntField("Spot##hgidx", ref hgLootIndex, 0, 9999);
            HelpMarker("0 is the first spot of the list.");
            ImGui.SameLine();
            if (ImGui.SmallButton("Give it the tier")) networkHandler.SendSetHgLootTier(place.Id, hgLootIndex, hgLootTier);
            ImGui.SameLine();
            if (StopSmallButton("Remove it")) networkHandler.SendRemoveHgLoot(place.Id, hgLootIndex);

            if (ImGui.SmallButton("List loot spots")) networkHandler.SendListHgLoot(place.Id);
            if (ImGui.IsItemHovered()) ImGui.SetTooltip("The list lands in the action log (Debug tab).");
            ImGui.SameLine();
            if (StopSmallButton("Clear all loot spots")) networkHandler.SendClearHgLoot(place.Id);
        }

        // ---- Murder Mystery ----

        private void DrawMurderMysterySection(PlaceListEntryMsg place)
        {
            ImGui.Spacing();
            Heading("Murder Mystery");
            // The pickup count comes from the X array alone.
            int count = place.MmPickupX?.Length ?? 0;
            if (count == 0) ImGui.TextColored(ColBad, "No weapon spawns: the pickups have nowhere to appear.");

            // During the loop a click only records its index, so the list being drawn stays
            // unchanged, and the removal is sent once after the loop.
            int remove = -1;
            for (int i = 0; i < count; i++)
            {
                // Pushing the index onto the id stack gives each row's "x" button its own id.
                ImGui.PushID("mmpick" + i);
                ImGui.TextDisabled($"#{i}  ({place.MmPickupX[i]}, {place.MmPickupY[i]}, {place.MmPickupZ[i]})");
                ImGui.SameLine();
                if (StopSmallButton("x")) remove = i;
                ImGui.PopID();
            }
            if (remove >= 0) networkHandler.SendRemoveMmPickup(place.Id, remove);

            if (mmAddPickupPending)
            {
                mmAddPickupPending = false;
                networkHandler.SendAddMmPickup(place.Id);
                LogAction(true, "> weapon spawn on '" + place.Name + "'");
            }
            if (GoButton("+ Weapon spawn at the block under my feet")) mmAddPickupPending = true;
            ImGui.SameLine();
            if (ImGui.SmallButton("List##mm")) networkHandler.SendListMmPickups(place.Id);
            ImGui.SameLine();
            if (StopSmallButton("Clear all##mm")) networkHandler.SendClearMmPickups(place.Id);
        }
    }
}
