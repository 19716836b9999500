/*
 * Draws four admin tabs (arena templates, schematics, loadouts and outfits) as immediate-mode
 * ImGui widgets that are rebuilt every frame. Each tab reads the latest server data cached on
 * networkHandler (TemplateList, SchematicList, ItemSetList(kind) and TplSession) and turns button
 * clicks into requests sent back through networkHandler, so new results appear on a later frame
 * once those cached values change. Loadouts and outfits share one drawing routine that takes an
 * ItemSetEditorState and a kind string. Selection and the pending item list live on that state
 * object, while the schematic form fields live on the dialog itself. Every ImGui Begin/End and
 * PushID/PopID call here must stay paired within the frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ImGuiNET;
using lanlara.src.Network;

namespace lanlara.src.Gui;

public partial class AdminPanelDialog
{
    /// <summary>
    /// Lists the available arena templates with per-row Place and Edit actions, then appends the
    /// edit-session panel, which draws nothing unless a session is active.
    /// </summary>
    private void DrawTemplatesTab()
    {
        Heading("Arena Templates");
        ImGui.SameLine();
        // The "##tpl" suffix keeps this button's ImGui ID apart from the schematics tab's Refresh
        // button, which has the same visible label.
        if (ImGui.SmallButton("Refresh##tpl"))
            networkHandler.RequestTemplateList();
        ImGui.TextDisabled("A template is a prebuilt arena: schematic plus spawn points and types.");
        ImGui.TextDisabled("'Place Here' stamps it into the world and registers it as a ready place.");

        ImGui.Spacing();

        // This value is null until the first reply arrives, so the null-conditional check below
        // also covers the not-yet-loaded case and shows the empty-state text.
        var data = networkHandler.TemplateList.Value;
        if (data?.Templates != null && data.Templates.Length > 0)
        {
            // BeginTable returns false when the table is not visible, and EndTable must only be
            // called when it returned true, so EndTable sits inside this block.
            if (ImGui.BeginTable("##TemplatesTable", 5,
                    ImGuiTableFlags.Borders | ImGuiTableFlags.RowBg))
            {
                ImGui.TableSetupColumn("Code", ImGuiTableColumnFlags.WidthStretch);
                ImGui.TableSetupColumn("Types", ImGuiTableColumnFlags.WidthStretch);
                ImGui.TableSetupColumn("Mode", ImGuiTableColumnFlags.WidthFixed, 90);
                ImGui.TableSetupColumn("Description", ImGuiTableColumnFlags.WidthStretch);
                // The unnamed fixed-width column holds the two action buttons for each row.
                ImGui.TableSetupColumn("", ImGuiTableColumnFlags.WidthFixed, 160);
                ImGui.TableHeadersRow();

                foreach (var tpl in data.Templates)
                {
                    ImGui.TableNextRow();

                    ImGui.TableSetColumnIndex(0);
                    // Null text fields are drawn as empty strings, so a partially filled template
                    // still renders a row.
                    ImGui.Text(tpl.Code ?? "");

                    ImGui.TableSetColumnIndex(1);
                    ImGui.Text(tpl.PlaceTypes ?? "");

                    ImGui.TableSetColumnIndex(2);
                    if (tpl.OnDemand)
                        ImGui.TextColored(ColWarn, "on-demand");
                    else
                        ImGui.TextColored(ColMuted, "persistent");

                    ImGui.TableSetColumnIndex(3);
                    ImGui.Text(tpl.Description ?? "");

                    ImGui.TableSetColumnIndex(4);
                    // Scoping by template code gives each row's "Place Here" and "Edit" buttons
                    // distinct IDs. Two rows with the same code, or two with null codes (both
                    // become ""), would share IDs.
                    ImGui.PushID(tpl.Code ?? "");
                    if (GoSmallButton("Place Here"))
                    {
                        networkHandler.SendPlaceTemplate(tpl.Code);
                        // Records the request in the dialog's action log. The outcome is not
                        // checked here.
                        LogAction(true, $"> place template '{tpl.Code}'");
                    }
                    if (ImGui.IsItemHovered())
                        ImGui.SetTooltip("Builds this arena at your position and registers it as a place.");

                    ImGui.SameLine();
                    if (ImGui.SmallButton("Edit"))
                        networkHandler.SendTplAction(TplAction.Start, tpl.Code);
                    if (ImGui.IsItemHovered())
                        ImGui.SetTooltip(
                            "Places it temporarily so you can adjust its spawn points, " +
                            "then save back to the template.");
                    // Must match the PushID above on every path, including when a button was
                    // clicked.
                    ImGui.PopID();
                }

                ImGui.EndTable();
            }
        }
        else
        {
            // Shown both when no reply has arrived yet and when the server returned an empty list.
            ImGui.TextColored(ColMuted, "No templates found.");
            ImGui.Spacing();
            ImGui.TextWrapped("Add arena template JSON files to assets/lanlara/config/arenas/ " +
                              "and schematic files to assets/lanlara/schematics/");
        }

        // ─── Template editor (session) sub-panel ───
        DrawTplEditorPanel();
    }

    /// <summary>
    /// Shows the active template-edit session, with its origin, place id and spawn offsets, and
    /// buttons that send each session action. Only Start carries a template code; the other actions
    /// are sent without one.
    /// </summary>
    private void DrawTplEditorPanel()
    {
        var sess = networkHandler.TplSession.Value;
        // Returns before drawing anything, including the separator, when there is no session.
        if (sess == null || !sess.InSession) return;

        ImGui.Spacing();
        ImGui.Separator();
        ImGui.TextColored(ColAccent, $"Editing: {sess.TemplateCode}");
        ImGui.TextColored(ColMuted,
            $"Origin: {sess.OriginX}, {sess.OriginY}, {sess.OriginZ}   |   Place ID: {sess.PlaceId}");

        ImGui.Spacing();
        if (ImGui.Button("Add Spawn Here"))
            networkHandler.SendTplAction(TplAction.AddSpawn);
        ImGui.SameLine();
        if (ImGui.Button("Clear"))
            networkHandler.SendTplAction(TplAction.Clear);
        ImGui.SameLine();
        if (ImGui.Button("Save"))
            networkHandler.SendTplAction(TplAction.Save);
        ImGui.SameLine();
        if (ImGui.Button("Cancel & Restore"))
            networkHandler.SendTplAction(TplAction.Cancel);
        ImGui.SameLine();
        if (ImGui.Button("Finish (keep)"))
            networkHandler.SendTplAction(TplAction.Finish);

        ImGui.Spacing();
        // The row count comes from OffsetsX alone, so OffsetsY and OffsetsZ must hold at least as
        // many entries for the indexing below to stay in range.
        int count = sess.OffsetsX?.Length ?? 0;
        ImGui.TextColored(ColMuted, $"Spawn offsets ({count}):");
        // Because && short-circuits, BeginTable is never called when there are no offsets, so no
        // EndTable is owed in that case.
        if (count > 0 && ImGui.BeginTable("##TplOffsets", 2,
                ImGuiTableFlags.Borders | ImGuiTableFlags.RowBg))
        {
            ImGui.TableSetupColumn("#", ImGuiTableColumnFlags.WidthFixed, 30);
            ImGui.TableSetupColumn("Offset (x, y, z)", ImGuiTableColumnFlags.WidthStretch);
            ImGui.TableHeadersRow();
            for (int i = 0; i < count; i++)
            {
                ImGui.TableNextRow();
                ImGui.TableSetColumnIndex(0);
                ImGui.Text(i.ToString());
                ImGui.TableSetColumnIndex(1);
                ImGui.Text($"{sess.OffsetsX[i]}, {sess.OffsetsY[i]}, {sess.OffsetsZ[i]}");
            }
            ImGui.EndTable();
        }
    }

    /// <summary>
    /// Lists schematic files and hosts an inline form that turns a chosen schematic into a template
    /// with event types and an on-demand flag.
    /// </summary>
    private void DrawSchematicsTab()
    {
        Heading("Schematics");
        ImGui.SameLine();
        if (ImGui.SmallButton("Refresh##sch"))
            networkHandler.RequestSchematicList();
        ImGui.TextDisabled("Raw building files from ModConfig/lanlara/schematics/.");
        ImGui.TextDisabled("A schematic is just geometry; turn it into a template to give it event types and spawns.");

        ImGui.Spacing();

        var data = networkHandler.SchematicList.Value;
        // Returns early on a missing or empty list, so neither the table nor the creation form is
        // drawn.
        if (data?.Schematics == null || data.Schematics.Length == 0)
        {
            EmptyState("No schematics found.",
                "Export a build with the game's worldedit tools, then drop the .json",
                "into ModConfig/lanlara/schematics/ and hit Refresh.");
            return;
        }

        if (ImGui.BeginTable("##SchematicsTable", 4,
                ImGuiTableFlags.Borders | ImGuiTableFlags.RowBg))
        {
            ImGui.TableSetupColumn("Name", ImGuiTableColumnFlags.WidthStretch);
            ImGui.TableSetupColumn("Size", ImGuiTableColumnFlags.WidthFixed, 90);
            ImGui.TableSetupColumn("Template", ImGuiTableColumnFlags.WidthFixed, 75);
            ImGui.TableSetupColumn("", ImGuiTableColumnFlags.WidthFixed, 130);
            ImGui.TableHeadersRow();

            foreach (var sch in data.Schematics)
            {
                ImGui.TableNextRow();

                ImGui.TableSetColumnIndex(0);
                ImGui.Text(sch.Name ?? "");

                ImGui.TableSetColumnIndex(1);
                ImGui.Text($"{sch.SizeX}x{sch.SizeY}x{sch.SizeZ}");

                ImGui.TableSetColumnIndex(2);
                if (sch.HasTemplate)
                    ImGui.TextColored(ColOk, "yes");
                else
                    ImGui.TextColored(ColMuted, "no");

                ImGui.TableSetColumnIndex(3);
                // Scoping by schematic name keeps each row's "Create Template" button ID distinct.
                ImGui.PushID(sch.Name ?? "");
                // Opens the form below by setting schematicFormTarget. It also prefills the code
                // with the schematic name and clears every type checkbox, but leaves
                // schematicOnDemand at its last value.
                if (ImGui.SmallButton("Create Template"))
                {
                    schematicFormTarget = sch.Name;
                    schematicNewCode = sch.Name ?? "";
                    for (int i = 0; i < schematicSelectedTypes.Length; i++)
                        schematicSelectedTypes[i] = false;
                }
                ImGui.PopID();
            }

            ImGui.EndTable();
        }

        // The form stays visible across frames for as long as a target is set.
        if (schematicFormTarget != null)
        {
            ImGui.Spacing();
            ImGui.Separator();
            ImGui.TextColored(ColAccent,
                $"New template from '{schematicFormTarget}'");
            ImGui.Spacing();

            // The 64 limits the input buffer length for the template code.
            ImGui.InputText("Template code", ref schematicNewCode, 64);
            ImGui.Text("Event types:");
            DrawTypeCheckboxes(schematicSelectedTypes, "##schematic");
            ImGui.Checkbox("On Demand (blocks appear only during the event)",
                ref schematicOnDemand);

            ImGui.Spacing();
            // The button is evaluated first, so it is always drawn. A click with a blank or
            // whitespace code does nothing and gives no message.
            if (ImGui.Button("Create") && !string.IsNullOrWhiteSpace(schematicNewCode))
            {
                var selected = new List<string>();
                // Walks typeNames by index into schematicSelectedTypes, so the two arrays are
                // treated as parallel. For example, checks [true, false, true] yield the first and
                // third type names.
                for (int i = 0; i < typeNames.Length; i++)
                    if (schematicSelectedTypes[i])
                        selected.Add(typeNames[i]);

                // With no type checked, nothing is sent and the form stays open with its inputs
                // intact.
                if (selected.Count > 0)
                {
                    networkHandler.SendCreateTemplateFromSchematic(
                        schematicFormTarget, schematicNewCode, selected.ToArray(),
                        schematicOnDemand);
                    // Clearing the target closes the form, and the code and flag are reset for the
                    // next use.
                    schematicFormTarget = null;
                    schematicNewCode = "";
                    schematicOnDemand = false;
                }
            }
            ImGui.SameLine();
            // Cancel only closes the form. Code and flag are left as they are, and the next
            // "Create Template" overwrites the code.
            if (ImGui.Button("Cancel"))
                schematicFormTarget = null;
        }
    }

    private void DrawLoadoutsTab()
    {
        DrawItemSetsTab(loadoutEditor, "loadout");
    }

    private void DrawOutfitsTab()
    {
        DrawItemSetsTab(outfitEditor, "outfit");
    }

    /// Render the shared list + editor for one item-set kind. Outfits drop the
    /// quantity controls and always send a count of 1.
    private void DrawItemSetsTab(ItemSetEditorState st, string kind)
    {
        // Any kind other than "outfit" is treated as a loadout.
        bool isOutfit = kind == "outfit";
        // Distinct ImGui ID suffix so the two tabs' tables, combos and inputs
        // never collide (each widget's ID is derived from its label).
        string idSuffix = isOutfit ? "of" : "lo";

        // Each kind has its own cached list, so the two tabs never show each other's sets.
        var data = networkHandler.ItemSetList(kind).Value;
        // Counts sets across all events, treating a null Events or Sets as zero. Events with 2 and
        // 3 sets give 5, which becomes the row count for the list table.
        int total = data?.Events?.Sum(e => e.Sets?.Length ?? 0) ?? 0;

        // ─── List ───
        if (isOutfit)
            SectionHeader("Outfit Sets", idSuffix,
                () => networkHandler.RequestLoadoutList(kind),
                "Plain clothes worn over the loadout, so players can be told apart",
                "and described. One set = one outfit; each player gets a different one.");
        else
            SectionHeader("Loadout Sets", idSuffix,
                () => networkHandler.RequestLoadoutList(kind),
                "Gear handed to players at match start. Sets edited here override the " +
                "ones in event JSON.",
                "Several sets on one event become a choice players make before the match.");

        if (total == 0)
        {
            EmptyState(
                isOutfit ? "No managed outfits yet." : "No managed loadout sets yet.",
                "Build one below, or use 'Import from JSON' to copy an event's inline sets",
                "into editable ones.");
        }
        else if (BeginListTable($"##ItemSetsTable{idSuffix}", 3, total))
        {
            // Selection is (event, set) — event alone is ambiguous, since one
            // arena can carry both "player" and "referee" sets.
            ImGui.TableSetupColumn("Event", ImGuiTableColumnFlags.WidthFixed, 110);
            ImGui.TableSetupColumn("Set", ImGuiTableColumnFlags.WidthStretch);
            ImGui.TableSetupColumn("Items", ImGuiTableColumnFlags.WidthFixed, 50);
            // Freezes the header row so it stays visible while the list scrolls.
            ImGui.TableSetupScrollFreeze(0, 1);
            ImGui.TableHeadersRow();

            // Reaching this branch means total > 0, which can only happen when data and its Events
            // array are non-null.
            foreach (var evt in data!.Events)
            {
                if (evt.Sets == null) continue;
                foreach (var set in evt.Sets)
                {
                    bool selected = st.SelectedEvent == evt.EventCode &&
                                    st.SelectedSet == set.Name;
                    // A click stores both halves of the key. The event/set string passed first
                    // differs for every pair that differs in either part.
                    if (SelectableRow(evt.EventCode + "/" + set.Name, evt.EventCode, selected))
                    {
                        st.SelectedEvent = evt.EventCode;
                        st.SelectedSet = set.Name;
                    }

                    ImGui.TableSetColumnIndex(1);
                    ImGui.Text(set.Name ?? "");

                    ImGui.TableSetColumnIndex(2);
                    int itemCount = set.ItemCodes?.Length ?? 0;
                    ImGui.Text(itemCount.ToString());
                }
            }

            ImGui.EndTable();
        }

        // Resolve the selected (event, set) to a set for the detail panel and delete.
        var selectedSet = (string.IsNullOrEmpty(st.SelectedEvent) ? null :
            data?.Events?.FirstOrDefault(e => e.EventCode == st.SelectedEvent))
            ?.Sets?.FirstOrDefault(s => s.Name == st.SelectedSet);
        // Null when nothing is selected, or when the selected pair no longer exists in the
        // refreshed list, for example after a delete. In both cases the detail panel is hidden.
        if (selectedSet != null)
        {
            ImGui.Spacing(); ImGui.Separator();
            ImGui.TextColored(ColAccent, $"{st.SelectedEvent} / {selectedSet.Name}");
            ImGui.Spacing();
            if (ImGui.Button("Load into editor"))
            {
                // Loading replaces whatever was in the editor, including its event, name and
                // pending items.
                st.EventCode = st.SelectedEvent;
                st.SetName = selectedSet.Name;
                st.Pending.Clear();
                if (selectedSet.ItemCodes != null)
                    for (int i = 0; i < selectedSet.ItemCodes.Length; i++)
                    {
                        // A missing or short quantity array defaults to 1 per item. Three codes
                        // with quantities [5] load as 5, 1, 1.
                        int qty = selectedSet.ItemQuantities != null && i < selectedSet.ItemQuantities.Length
                            ? selectedSet.ItemQuantities[i] : 1;
                        st.Pending.Add((selectedSet.ItemCodes[i], qty));
                    }
            }
            if (ImGui.IsItemHovered())
                ImGui.SetTooltip("Copies this set into the editor below.\nSaving under the same name overwrites it.");

            ImGui.SameLine();
            if (StopButton("Delete this set"))
            {
                // The flag and OpenPopup together drive the confirmation modal. ConfirmDeleteModal
                // is called every frame and returns true only when the deletion is confirmed.
                deleteSetModalOpen = true;
                ImGui.OpenPopup("##ConfirmDeleteSet");
            }
            if (ConfirmDeleteModal("##ConfirmDeleteSet", ref deleteSetModalOpen,
                    isOutfit ? "Delete outfit?" : "Delete loadout set?",
                    $"{selectedSet.Name}  ({st.SelectedEvent})"))
            {
                networkHandler.SendDeleteLoadoutSet(st.SelectedEvent, selectedSet.Name, kind);
                // Clearing the set name hides the detail panel immediately, while the event
                // selection is kept.
                st.SelectedSet = "";
            }

            ImGui.Spacing();
            if (selectedSet.ItemCodes != null && selectedSet.ItemCodes.Length > 0)
            {
                // Outfits omit the quantity column, so the column count and the setup below must
                // agree.
                if (ImGui.BeginTable($"##SetItems{idSuffix}", isOutfit ? 2 : 3,
                        ImGuiTableFlags.Borders | ImGuiTableFlags.RowBg | ImGuiTableFlags.SizingFixedFit))
                {
                    ImGui.TableSetupColumn("", ImGuiTableColumnFlags.WidthFixed, 32);
                    ImGui.TableSetupColumn("Item", ImGuiTableColumnFlags.WidthStretch);
                    if (!isOutfit)
                        ImGui.TableSetupColumn("Qty", ImGuiTableColumnFlags.WidthFixed, 35);
                    ImGui.TableHeadersRow();
                    for (int i = 0; i < selectedSet.ItemCodes.Length; i++)
                    {
                        string itemCode = selectedSet.ItemCodes[i] ?? "";
                        int qty = selectedSet.ItemQuantities != null && i < selectedSet.ItemQuantities.Length
                            ? selectedSet.ItemQuantities[i] : 1;
                        // The 32-pixel row height leaves room for the 28-pixel item icon.
                        ImGui.TableNextRow(ImGuiTableRowFlags.None, 32);
                        ImGui.TableSetColumnIndex(0);
                        DrawItemIcon(itemCode, 28);
                        ImGui.TableSetColumnIndex(1); ImGui.Text(itemCode);
                        if (!isOutfit)
                        {
                            ImGui.TableSetColumnIndex(2); ImGui.Text(qty.ToString());
                        }
                    }
                    ImGui.EndTable();
                }
            }
        }

        // ─── Editor ───
        ImGui.Spacing(); ImGui.Separator();
        // The heading reads "Set editor" once the pending list has items, whether they came from
        // loading a set or from pulling in inventory.
        ImGui.TextColored(ColAccent, st.Pending.Count > 0
            ? "Set editor"
            : isOutfit ? "Create outfit" : "Create set");

        ImGui.TextDisabled(isOutfit
            ? "Put the clothes on, then pull them in from what you are wearing."
            : "Equip the gear you want, then pull it in from your own inventory.");
        ImGui.Spacing();
        if (!isOutfit)
        {
            // Only loadouts can pull from the hotbar. Outfits are limited to worn and held items.
            if (ImGui.Button("+ Hotbar")) AddInventoryToPending(st, "hotbar");
            if (ImGui.IsItemHovered())
                ImGui.SetTooltip("Adds everything in your hotbar to the list below.");
            ImGui.SameLine();
        }
        // Both kinds pull worn items from the "character" inventory.
        if (ImGui.Button("+ Armor")) AddInventoryToPending(st, "character");
        if (ImGui.IsItemHovered())
            ImGui.SetTooltip("Adds what you are currently wearing.");
        ImGui.SameLine();
        if (isOutfit)
        {
            if (ImGui.Button("+ Held item")) AddHeldItemToPending(st);
            if (ImGui.IsItemHovered())
                ImGui.SetTooltip("Adds the item in your hand.");
            ImGui.SameLine();
        }
        // Clears only the pending list. The event and set name fields keep their values.
        if (ImGui.SmallButton("Clear list")) st.Pending.Clear();

        if (st.Pending.Count > 0)
        {
            // The table is capped at 180 pixels tall and scrolls when the rows exceed that height.
            if (BeginListTable($"##PendingItems{idSuffix}", isOutfit ? 3 : 4,
                    st.Pending.Count, rowHeight: 34, maxHeight: 180))
            {
                ImGui.TableSetupColumn("", ImGuiTableColumnFlags.WidthFixed, 32);
                ImGui.TableSetupColumn("Item", ImGuiTableColumnFlags.WidthStretch);
                if (!isOutfit)
                    ImGui.TableSetupColumn("Qty", ImGuiTableColumnFlags.WidthFixed, 70);
                ImGui.TableSetupColumn("", ImGuiTableColumnFlags.WidthFixed, 22);
                ImGui.TableHeadersRow();
                // The removal is deferred until after the loop. Removing during iteration would
                // shift later rows and push the loop index past the list's end. At most one row is
                // removed per frame.
                int removeIdx = -1;
                for (int i = 0; i < st.Pending.Count; i++)
                {
                    var (item, qty) = st.Pending[i];
                    ImGui.TableNextRow(ImGuiTableRowFlags.None, 32);

                    ImGui.TableSetColumnIndex(0);
                    DrawItemIcon(item, 28);

                    ImGui.TableSetColumnIndex(1); ImGui.Text(item);
                    if (!isOutfit)
                    {
                        ImGui.TableSetColumnIndex(2);
                        ImGui.PushID($"qty_{i}");
                        // List indexers return tuple copies, so the quantity is edited through a
                        // local and written back as a new tuple.
                        int q = qty;
                        ImGui.SetNextItemWidth(-1f);
                        // A step of 0 hides the +/- buttons. Math.Max keeps quantities at least 1,
                        // so typing 0 or -3 stores 1.
                        if (ImGui.InputInt("##q", ref q, 0))
                            st.Pending[i] = (item, Math.Max(1, q));
                        ImGui.PopID();
                    }

                    // The remove button's column shifts left by one when there is no quantity
                    // column.
                    ImGui.TableSetColumnIndex(isOutfit ? 2 : 3);
                    ImGui.PushID($"rm_{i}");
                    if (ImGui.SmallButton("x")) removeIdx = i;
                    ImGui.PopID();
                }

                if (removeIdx >= 0) st.Pending.RemoveAt(removeIdx);
                ImGui.EndTable();
            }
        }
        else
        {
            ImGui.TextColored(ColMuted, isOutfit
                ? "List is empty. Wear the clothes and use + Armor."
                : "List is empty. Use + Hotbar / + Armor.");
        }

        ImGui.Spacing();

        // ─── Save form ───
        var eventCodes = data?.Events?.Select(e => e.EventCode).ToArray() ?? Array.Empty<string>();
        // An event code missing from the list gives -1, which is clamped to 0 so the combo still
        // has a valid index to show.
        int eventIdx = Array.IndexOf(eventCodes, st.EventCode);
        if (eventIdx < 0) eventIdx = 0;
        // Auto-select first event if empty
        if (eventCodes.Length > 0 && string.IsNullOrEmpty(st.EventCode))
            st.EventCode = eventCodes[0];

        ImGui.SetNextItemWidth(160);
        // With known events, the event is picked from a combo. With none known, a free-text field
        // with a 32-character limit is shown instead.
        if (eventCodes.Length > 0 && ImGui.Combo($"Event##ec{idSuffix}", ref eventIdx, eventCodes, eventCodes.Length))
            st.EventCode = eventCodes[eventIdx];
        else if (eventCodes.Length == 0)
            ImGui.InputText($"Event##ec{idSuffix}", ref st.EventCode, 32);

        ImGui.SameLine();
        ImGui.SetNextItemWidth(190);
        // Set name is free text, and saving under an existing name on the same event overwrites
        // that set, as the load tooltip states.
        ImGui.InputText($"Set name##sn{idSuffix}", ref st.SetName, 64);

        ImGui.Spacing();
        // Saving needs at least one pending item plus a non-blank event and set name.
        bool canSave = st.Pending.Count > 0 &&
                       !string.IsNullOrWhiteSpace(st.EventCode) &&
                       !string.IsNullOrWhiteSpace(st.SetName);
        // canSave is computed before the click and not recomputed, so EndDisabled below still
        // pairs with this call even after Save clears the list.
        if (!canSave) ImGui.BeginDisabled();
        if (GoButton("Save set"))
        {
            // Event and set names are trimmed before sending. Outfits send a quantity of 1 for
            // every item, whatever the pending list holds.
            networkHandler.SendSaveLoadout(
                st.EventCode.Trim(), st.SetName.Trim(),
                st.Pending.Select(x => x.Code).ToArray(),
                st.Pending.Select(x => isOutfit ? 1 : x.Qty).ToArray(),
                kind);
            // The event code is kept after saving, so further sets can be saved under the same
            // event without reselecting it.
            st.SetName = "";
            st.Pending.Clear();
        }
        if (!canSave) ImGui.EndDisabled();
        ImGui.SameLine();

        // Import needs only an event code. Its items come from that event's JSON, not from the
        // pending list.
        bool canImport = !string.IsNullOrWhiteSpace(st.EventCode);
        if (!canImport) ImGui.BeginDisabled();
        if (ImGui.Button("Import from JSON"))
            networkHandler.SendImportInlineSets(st.EventCode.Trim(), kind);
        if (!canImport) ImGui.EndDisabled();
        // Placed after EndDisabled, this check refers to the Import button, so its tooltip applies
        // to that button.
        if (ImGui.IsItemHovered())
            ImGui.SetTooltip(isOutfit
                ? "Copies the outfits defined in this event's JSON into editable ones,\nso you can tweak them here instead of editing files."
                : "Copies the loadout sets defined in this event's JSON into editable ones,\nso you can tweak them here instead of editing files.");

        // The hint appears only when items are pending but the event or set name is still blank.
        if (!canSave && st.Pending.Count > 0)
            ImGui.TextDisabled("Pick an event and type a set name to save.");
    }
}
