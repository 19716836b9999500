#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using lanlara.src.Compat;
using lanlara.src.EventManagers.eventBehavior.Shared;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace lanlara.src.EventManagers;

/// <summary>
/// Player inventory backup/restore API, shared by every event manager.
/// </summary>
public static class PlayerInventoryBackup
{
    /// <summary>Per-player attribute holding the serialized inventory while they are in an event.</summary>
    public const string ModDataKey = "lanlara_inventory_backup";

    /// <summary>
    /// Where a failed restore parks the snapshot instead of deleting it.
    ///
    /// Parked under its own key, so the next join or leave finds no backup to
    /// restore onto the live inventory, and an admin can still hand it back.
    /// </summary>
    public const string FailedModDataKey = "lanlara_inventory_backup_failed";

    /// <summary>
    /// Inventory audit log - silent unless InventoryAuditLog.Enabled is set.
    /// </summary>
    private static Log Audit(ICoreServerAPI sapi) =>
        Log.For(InventoryAuditLog.Enabled ? sapi?.World?.Logger : null, "inventory");

    /// <summary>
    /// The same log, always on: for the warnings and errors that must never be
    /// switched off.
    /// </summary>
    private static Log AuditAlways(ICoreServerAPI sapi) =>
        Log.For(sapi?.World?.Logger, "inventory");

    private static bool IsBagContent(ItemSlot slot) => slot is ItemSlotBagContent;

    /// <summary>
    /// True for a player inventory that is removed when it is closed.
    /// </summary>
    public static bool IsVanishingStash(IInventory inv) => inv is InventoryBasePlayer && inv.RemoveOnClose;

    /// <summary>
    /// Held bags and the slot-enabling items: these are put back in a pass of
    /// their own, before every other stack.
    /// </summary>
    private static bool IsBagOrSlotEnabler(ItemStack stack)
    {
        if (stack?.Collectible == null) return false;
        if (stack.Collectible.GetCollectibleInterface<IHeldBag>() != null) return true;
        return GearSlotOrderCompat.IsSlotEnabler(stack);
    }

    /// <summary>
    /// Snapshots every inventory of the player except the creative one, plus
    /// Carry-On state, stat modifiers, health and hunger, into their mod data.
    /// The inventory itself is left as it is; clearing is ClearInventory's job.
    ///
    /// Refused when a backup is already there: the snapshot belongs to whoever
    /// took it first, and writing over it would lose those items.
    /// </summary>
    /// <returns>
    /// True when this call wrote a snapshot. False when a backup was already
    /// there and nothing was saved.
    /// </returns>
    public static bool Save(IServerPlayer player, ICoreServerAPI sapi,
        bool gearStaysWithPlayer = false, string eventCode = null)
    {
        var existing = player.GetModdata(ModDataKey);
        // The check looks only at ModDataKey. A snapshot parked under FailedModDataKey does not
        // block a new Save, and a new Save does not touch the parked one.
        if (existing != null && existing.Length > 0)
        {
            AuditAlways(sapi).Warning(
                "refused to overwrite: {0} already has an inventory backup (event '{1}'); keeping it instead of overwriting, to avoid losing their real items. Their CURRENT inventory is not saved anywhere - do not clear it.",
                player.PlayerName, eventCode ?? "?");
            InventoryAuditLog.Record(sapi, InventoryAuditKind.RefusedOverwrite,
                player.PlayerUID, player.PlayerName, eventCode, 0,
                "an unsettled snapshot was already there; the live inventory was not saved");
            // On false the caller must not clear the inventory, since its live items are recorded
            // nowhere.
            return false;
        }

        var tree = new TreeAttribute();
        int invCount = 0;
        int stackCount = 0;
        foreach (IInventory inv in player.InventoryManager.Inventories.Values)
        {
            // The creative inventory is skipped here, in ClearInventory, DropDeathDrops and
            // CountCarried alike, so it is never saved, cleared, dropped or counted.
            if (inv.ClassName == "creative") continue;

            var invTree = new TreeAttribute();
            invTree.SetString("className", inv.ClassName);
            invTree.SetString("invId", inv.InventoryID);
            invTree.SetInt("slotCount", inv.Count);
            for (int i = 0; i < inv.Count; i++)
            {
                // Bag contents belong to the bag and come back with it.
                ItemSlot slot = inv[i];
                // A bag content slot is never written on its own. Saving it too would put the
                // contents back twice, once with the bag and once into the slot.
                if (IsBagContent(slot)) continue;
                if (slot?.Itemstack != null)
                {
                    // Clone keeps later changes to the live stack out of the snapshot. The key
                    // carries the original slot index, which PutBack uses to find the same slot
                    // again.
                    invTree.SetItemstack($"slot_{i}", slot.Itemstack.Clone());
                    stackCount++;
                }
            }
            // Inventories are numbered by position, not by id. The id goes into invId, which is
            // how PutBack finds the target inventory later.
            tree[$"inv_{invCount}"] = invTree;
            invCount++;
        }

        tree.SetInt("invCount", invCount);
        // Flags an own-gear match: the snapshot is then a record, never a
        // source of items to restore.
        if (gearStaysWithPlayer) tree.SetBool("keepLiveInventory", true);
        tree.SetLong("savedAt", UnixTime.Now);
        tree.SetString("eventCode", eventCode ?? "");
        tree.SetInt("stackCount", stackCount);

        ITreeAttribute carryOn = CarryOnCompat.Snapshot(player.Entity);
        if (carryOn != null) tree["carryon"] = carryOn;

        // In an own-gear match stat modifiers are not snapshotted, because Restore never applies
        // them when keepLiveInventory is set.
        if (!gearStaysWithPlayer)
        {
            // Stat modifiers, put back afterwards.
            ITreeAttribute stats = EntityStatsGuard.Snapshot(player.Entity);
            if (stats != null) tree["stats"] = stats;
        }

        var health = player.Entity.GetBehavior<EntityBehaviorHealth>();
        if (health != null)
        {
            tree.SetFloat("health", health.Health);
            tree.SetFloat("maxHealth", health.MaxHealth);
        }

        // Hunger, per nutrient.
        var hunger = player.Entity.GetBehavior<EntityBehaviorHunger>();
        if (hunger != null)
        {
            var h = new TreeAttribute();
            h.SetFloat("saturation", hunger.Saturation);
            h.SetFloat("fruit", hunger.FruitLevel);
            h.SetFloat("vegetable", hunger.VegetableLevel);
            h.SetFloat("protein", hunger.ProteinLevel);
            h.SetFloat("grain", hunger.GrainLevel);
            h.SetFloat("dairy", hunger.DairyLevel);
            tree["hunger"] = h;
        }

        // The mod data is written only after the whole tree is built, so a throw part way through
        // leaves no half-written snapshot.
        player.SetModdata(ModDataKey, tree.ToBytes());
        Audit(sapi).Notification(
            "taken: {0} - {1} stack(s) into a snapshot for event '{2}'{3}",
            player.PlayerName, stackCount, eventCode ?? "?",
            gearStaysWithPlayer ? " (own-gear match: recorded only, never restored)" : "");
        InventoryAuditLog.Record(sapi, InventoryAuditKind.Taken,
            player.PlayerUID, player.PlayerName, eventCode, stackCount,
            gearStaysWithPlayer ? "own-gear match, snapshot is a record only" : null);
        return true;
    }

    /// <summary>
    /// Drops every stack that IssuedGear.DropsOnDeath marks as dropping, at
    /// the player's position. Bag content and the creative inventory are left
    /// alone.
    /// </summary>
    /// <returns>How many stacks were dropped.</returns>
    public static int DropDeathDrops(IServerPlayer player, ICoreServerAPI sapi)
    {
        if (player?.Entity == null || sapi == null) return 0;
        int dropped = 0;

        // ToArray works on a copy of the inventory collection, so the loop over it stays valid
        // even if dropping items changes that collection.
        foreach (IInventory inv in player.InventoryManager.Inventories.Values.ToArray())
        {
            if (inv.ClassName == "creative") continue;
            for (int i = 0; i < inv.Count; i++)
            {
                ItemSlot slot = inv[i];
                ItemStack stack = slot?.Itemstack;
                if (stack == null || IsBagContent(slot)) continue;
                if (!IssuedGear.DropsOnDeath(stack)) continue;

                // The slot is emptied before the item entity spawns, so the stack never exists in
                // both places at once.
                slot.Itemstack = null;
                slot.MarkDirty();
                sapi.World.SpawnItemEntity(stack, player.Entity.Pos.XYZ, null);
                dropped++;
            }
        }
        return dropped;
    }

    /// <summary>
    /// Counts the stacks the player carries, outside the creative inventory
    /// and bag content slots.
    /// </summary>
    /// <returns>
    /// How many stacks there were - 0 when none or when the player has no
    /// inventory manager. 'summary' names up to twelve of them.
    /// </returns>
    public static int CountCarried(IServerPlayer player, out string summary)
    {
        summary = null;
        if (player?.InventoryManager == null) return 0;

        int count = 0;
        var names = new List<string>();
        foreach (IInventory inv in player.InventoryManager.Inventories.Values.ToArray())
        {
            if (inv.ClassName == "creative") continue;
            for (int i = 0; i < inv.Count; i++)
            {
                ItemSlot slot = inv[i];
                ItemStack stack = slot?.Itemstack;
                // A bag content slot comes back with the bag that holds it.
                if (stack == null || IsBagContent(slot)) continue;
                count++;
                if (names.Count < 12) names.Add(stack.Collectible?.Code?.ToString() ?? "<null>");
            }
        }
        if (count > 0)
            summary = string.Join(", ", names) + (count > names.Count ? ", ..." : "");
        return count;
    }

    public static void ClearInventory(IServerPlayer player)
    {
        // Empties every slot except the creative inventory and bag content,
        // remembering what was in each so the gear slot order can mark them dirty.
        var cleared = new List<(ItemSlot Slot, ItemStack Stack)>();
        foreach (IInventory inv in player.InventoryManager.Inventories.Values.ToArray())
        {
            if (inv.ClassName == "creative") continue;
            for (int i = 0; i < inv.Count; i++)
            {
                ItemSlot slot = inv[i];
                if (slot?.Itemstack != null && !IsBagContent(slot))
                {
                    cleared.Add((slot, slot.Itemstack));
                    slot.Itemstack = null;
                }
            }
        }
        // This runs once after all slots are cleared, and CarryOn state is cleared after it.
        GearSlotOrderCompat.MarkDirtyAfterClear(cleared);

        CarryOnCompat.Clear(player);
    }

    /// <summary>
    /// Puts one snapshotted stack back into the slot it came out of.
    /// </summary>
    /// <returns>
    /// The filled slot, or null. 'homeless' is true when the stack has to be
    /// handed to the player directly: its inventory is gone, the slot is
    /// missing, or something else already fills it.
    /// </returns>
    private static ItemSlot PutBack(IServerPlayer player, ICoreServerAPI sapi,
        string invId, int slotIndex, ItemStack stack, out bool homeless)
    {
        homeless = false;
        IInventory target = null;
        foreach (IInventory inv in player.InventoryManager.Inventories.Values)
        {
            if (inv.InventoryID == invId) { target = inv; break; }
        }
        if (target == null)
        {
            AuditAlways(sapi).Warning("{0}: inventory '{1}' missing, '{2}' x{3} handed over directly",
                player.PlayerName, invId, stack.Collectible?.Code?.ToString() ?? "<null>", stack.StackSize);
            homeless = true;
            return null;
        }
        // A slot index past the current slot count, or a slot now owned by a bag, is treated as
        // homeless: only plain slots are snapshotted, so no bag brings this stack back.
        if (slotIndex >= target.Count || IsBagContent(target[slotIndex]))
        {
            // The inventory changed shape while the player was away; the
            // stack is handed over directly.
            Audit(sapi).Notification(
                "{0}: inv '{1}' slot {2} is not a plain slot anymore, '{3}' x{4} handed over directly",
                player.PlayerName, invId, slotIndex, stack.Collectible?.Code?.ToString() ?? "<null>", stack.StackSize);
            homeless = true;
            return null;
        }
        ItemSlot slot = target[slotIndex];
        if (slot == null)
        {
            homeless = true;
            return null;
        }
        // This check stops a restore from writing over a stack that ended up in the slot during
        // the match; that stack stays where it is and ours joins the homeless list.
        if (slot.Itemstack != null)
        {
            // The slot was filled during the match: laying ours on top would
            // destroy what is there, so the stack is handed over directly.
            AuditAlways(sapi).Warning(
                "{0}: inv '{1}' slot {2} already holds '{3}', '{4}' x{5} handed over directly",
                player.PlayerName, invId, slotIndex, slot.Itemstack.Collectible?.Code?.ToString() ?? "<null>",
                stack.Collectible?.Code?.ToString() ?? "<null>", stack.StackSize);
            homeless = true;
            return null;
        }
        slot.Itemstack = stack;
        return slot;
    }

    /// <summary>
    /// Gives the snapshot back: inventory, Carry-On state, stat modifiers,
    /// hunger and health, then clears the backup.
    /// </summary>
    /// <returns>
    /// True once the snapshot was applied and cleared. False when there was
    /// none, or when the restore failed - the snapshot is then parked under
    /// FailedModDataKey.
    /// </returns>
    public static bool Restore(IServerPlayer player, ICoreServerAPI sapi)
    {
        byte[] data = player.GetModdata(ModDataKey);
        if (data == null || data.Length == 0) return false;

        try
        {
            var tree = new TreeAttribute();
            tree.FromBytes(data);

        // A dead entity is revived before items go back.
        if (!player.Entity.Alive) player.Entity.Revive();

        bool keepLive = tree.GetBool("keepLiveInventory", false);
        // An own-gear snapshot is only a record: the live inventory is kept, and invCount is
        // forced to 0 so no stack from the snapshot is put back on top of what the player still
        // carries.
        if (!keepLive) ClearInventory(player);

        int invCount = keepLive ? 0 : tree.GetInt("invCount", 0);

        var pending = new List<(string Inv, int Slot, ItemStack Stack)>();
        for (int i = 0; i < invCount; i++)
        {
            var invTree = tree[$"inv_{i}"] as TreeAttribute;
            if (invTree == null) continue;

            string invId = invTree.GetString("invId");
            int slotCount = invTree.GetInt("slotCount", 0);
            for (int s = 0; s < slotCount; s++)
            {
                ItemStack stack = invTree.GetItemstack($"slot_{s}");
                if (stack == null) continue;
                // A stack whose collectible no longer resolves is left out.
                if (!stack.ResolveBlockOrItem(sapi.World))
                {
                    AuditAlways(sapi).Warning(
                        "{0}: inv '{1}' slot {2}: collectible '{3}' unresolved, left empty",
                        player.PlayerName, invId, s, stack.Collectible?.Code?.ToString() ?? "<null>");
                    continue;
                }
                pending.Add((invId, s, stack));
            }
        }

        // Two passes: bags and slot-enabling items first, everything else after.
        int fills = 0;
        var homeless = new List<ItemStack>();
        // Pass 0 puts back held bags and slot-enabling items, pass 1 everything else. Slots that a
        // bag or enabler provides may only exist once that item is in place, so a stack bound for
        // such a slot is placed after its provider. Example: a backpack in slot 0 and a stack in
        // one of its content slots; the content stack comes back with the bag, not through this
        // loop.
        for (int pass = 0; pass < 2; pass++)
        {
            bool bagPass = pass == 0;
            var filled = new List<ItemSlot>();
            foreach (var p in pending)
            {
                if (IsBagOrSlotEnabler(p.Stack) != bagPass) continue;
                ItemSlot fillSlot = PutBack(player, sapi, p.Inv, p.Slot, p.Stack, out bool isHomeless);
                if (fillSlot != null) { filled.Add(fillSlot); fills++; }
                else if (isHomeless) homeless.Add(p.Stack);
            }
            // Once per pass rather than per insertion.
            GearSlotOrderCompat.MarkDirtyAfterFill(filled, stack =>
            {
                sapi.World.Logger.Warning(
                    "PlayerInventoryBackup {0}: '{1}' x{2} was restored into a gear slot whose parent is missing; given normally instead.",
                    player.PlayerName, stack.Collectible?.Code?.ToString() ?? "<null>", stack.StackSize);
                InventoryUtil.Give(sapi, player, stack, "restore");
            });
        }

        // Handed over after both passes.
        foreach (ItemStack hs in homeless)
        { InventoryUtil.Give(sapi, player, hs, "restore"); fills++; }
        if (homeless.Count > 0)
            AuditAlways(sapi).Warning(
                "{0}: {1} stack(s) could not go back to their own slots and were handed over directly - check the lines above for which, and why.",
                player.PlayerName, homeless.Count);

        // Carry-On state, applied after the inventory restore above.
        if (!keepLive)
        {
            if (tree["carryon"] is ITreeAttribute carryOn)
            {
                CarryOnCompat.Restore(player, carryOn);
            }
        }

        if (!keepLive)
        {
            ITreeAttribute stats = tree["stats"] as ITreeAttribute;
            if (stats != null)
            {
                int restored = EntityStatsGuard.Restore(player.Entity, stats);
                if (restored > 0)
                    sapi.World.Logger.Notification(
                        "PlayerInventoryBackup {0}: put {1} stat modifier(s) back to their pre-match values - some mod did not recompute its own after the match.",
                        player.PlayerName, restored);
            }
        }

        var hunger = player.Entity.GetBehavior<EntityBehaviorHunger>();
        ITreeAttribute hungerTree = tree["hunger"] as ITreeAttribute;
        if (hunger != null && hungerTree != null)
        {
            hunger.Saturation = hungerTree.GetFloat("saturation", hunger.Saturation);
            hunger.FruitLevel = hungerTree.GetFloat("fruit", hunger.FruitLevel);
            hunger.VegetableLevel = hungerTree.GetFloat("vegetable", hunger.VegetableLevel);
            hunger.ProteinLevel = hungerTree.GetFloat("protein", hunger.ProteinLevel);
            hunger.GrainLevel = hungerTree.GetFloat("grain", hunger.GrainLevel);
            hunger.DairyLevel = hungerTree.GetFloat("dairy", hunger.DairyLevel);
            // Recomputes the health boost from the restored nutrient levels.
            hunger.UpdateNutrientHealthBoost();
        }

        var health = player.Entity.GetBehavior<EntityBehaviorHealth>();
        if (health != null)
        {
            health.MarkDirty();
            // If the snapshot has no health value, the player is restored to MaxHealth. MarkDirty
            // is called before the assignment.
            health.Health = tree.GetFloat("health", health.MaxHealth);
        }

        // The live backup is removed only after every part has been applied. An exception before
        // this point lands in the catch, which parks the snapshot instead of dropping it.
        player.RemoveModdata(ModDataKey);

        // For an older snapshot without stackCount, the number of pending stacks that resolved is
        // used instead.
        int total = tree.GetInt("stackCount", pending.Count);
        string eventCode = tree.GetString("eventCode", "");
        long savedAt = tree.GetLong("savedAt", 0);
        string age = savedAt > 0 ? TimeText.Duration(UnixTime.Now - savedAt) : "unknown";
        if (keepLive)
        {
            Audit(sapi).Notification(
                "returned: {0} - nothing to give back, own-gear match '{1}' (snapshot taken {2} ago was a record only); backup cleared.",
                player.PlayerName, eventCode, age);
            InventoryAuditLog.Record(sapi, InventoryAuditKind.Returned,
                player.PlayerUID, player.PlayerName, eventCode, 0,
                "own-gear match, nothing to return");
        }
        else
        {
            // A short restore is always logged; a full one only with the audit log on.
            string line = "returned: {0} - {1} of {2} stack(s) put back from the '{3}' snapshot taken {4} ago";
            // fills can exceed total when gear slots fall back to Give, since those stacks are
            // counted once by fills and handed out again.
            if (fills < total)
            {
                AuditAlways(sapi).Warning(line + "; the missing ones are logged above, each with its reason",
                    player.PlayerName, fills, total, eventCode, age);
            }
            else
            {
                Audit(sapi).Notification(line, player.PlayerName, fills, total, eventCode, age);
            }
            InventoryAuditLog.Record(sapi, InventoryAuditKind.Returned,
                player.PlayerUID, player.PlayerName, eventCode, fills,
                fills < total ? $"{fills} of {total} stacks, snapshot age {age}" : $"snapshot age {age}");
        }
        return true;
        }
        catch (Exception e)
        {
            // Never delete a snapshot that could not be restored: the live
            // items may already be gone, so it is parked under its own key
            // where an admin can still hand it back.
            AuditAlways(sapi).Error(
                "restore failed: {0} - {1}. Their items are NOT lost: the snapshot is parked under '{2}' in their ModData. Hand it back with /eventadmin inv restore {0}.",
                player.PlayerName, e.Message, FailedModDataKey);
            InventoryAuditLog.Record(sapi, InventoryAuditKind.RestoreFailed,
                player.PlayerUID, player.PlayerName, null, 0, e.Message);
            try
            {
                // The park is written before the live key is removed, so a failure between the two
                // leaves the snapshot under ModDataKey rather than nowhere. The bytes are the raw
                // ones read at entry, not a re-serialized tree, so a snapshot that failed to parse
                // is parked unchanged.
                player.SetModdata(FailedModDataKey, data);
                player.RemoveModdata(ModDataKey);
            }
            catch (Exception parkError)
            {
                sapi.World.Logger.Error(
                    "PlayerInventoryBackup: could not park the failed snapshot for {0}: {1}",
                    player.PlayerName, parkError.Message);
            }
            return false;
        }
    }

    /// <summary>
    /// A read-only look inside a snapshot: what is saved and from which event,
    /// without restoring anything.
    /// Bytes are taken explicitly so this can also describe a PARKED snapshot,
    /// which sits under its own key and is invisible to ModDataKey readers.
    /// </summary>
    public static InventoryBackupInfo Describe(byte[] data, IWorldAccessor world, bool parked = false)
    {
        var info = new InventoryBackupInfo { Parked = parked };
        // No data gives Present=false. Bytes that are present but unreadable give Present=true
        // with no detail, because the exception is swallowed below.
        if (data == null || data.Length == 0) return info;
        info.Present = true;

        try
        {
            var tree = new TreeAttribute();
            tree.FromBytes(data);
            info.SavedAtUnix = tree.GetLong("savedAt", 0);
            string eventCode = tree.GetString("eventCode", "");
            info.EventCode = string.IsNullOrEmpty(eventCode) ? null : eventCode;
            info.KeepLiveInventory = tree.GetBool("keepLiveInventory", false);
            info.Health = tree.GetFloat("health", 0f);
            info.MaxHealth = tree.GetFloat("maxHealth", 0f);

            var names = new List<string>();
            var counts = new Dictionary<string, int>();
            var resolvables = new Dictionary<string, bool>();
            int invCount = tree.GetInt("invCount", 0);
            for (int i = 0; i < invCount; i++)
            {
                var invTree = tree[$"inv_{i}"] as TreeAttribute;
                if (invTree == null) continue;
                int slotCount = invTree.GetInt("slotCount", 0);
                for (int s = 0; s < slotCount; s++)
                {
                    ItemStack stack = invTree.GetItemstack($"slot_{s}");
                    if (stack == null) continue;

                    info.StackCount++;
                    // Whether the collectible still resolves here.
                    bool resolvable = world != null && stack.ResolveBlockOrItem(world);
                    // Without a code, the stack is listed by class and id.
                    string code = stack.Collectible?.Code?.ToString();
                    if (string.IsNullOrEmpty(code))
                        code = (stack.Class == EnumItemClass.Block ? "block " : "item ") + "#" + stack.Id;
                    if (!counts.ContainsKey(code))
                    {
                        names.Add(code);
                        counts[code] = 0;
                    }
                    // A stack size of 0 or less still counts as 1, so every saved stack shows up
                    // in the total.
                    counts[code] += Math.Max(1, stack.StackSize);
                    // When stacks share a code, the last stack seen decides whether that code is
                    // marked resolvable.
                    resolvables[code] = resolvable;
                }
            }

            foreach (string code in names)
            {
                info.Items.Add((code, counts[code], resolvables[code]));
            }
        }
        catch (Exception)
        {
            // Unreadable snapshot: report presence with nothing detailed,
            // so the caller can still tell the difference from no snapshot.
        }

        return info;
    }

    /// <summary>
    /// Convenience overload reading the live backup off a player's ModData,
    /// or the parked one when asked.
    /// </summary>
    public static InventoryBackupInfo Describe(IServerPlayer player, ICoreServerAPI sapi, bool parked = false) =>
        Describe(player?.GetModdata(parked ? FailedModDataKey : ModDataKey), sapi?.World, parked);
    /// <summary>Whether a player has a backup - live or parked.</summary>
    public static bool HasAnyBackup(IServerPlayer player) =>
        player != null
        && ((player.GetModdata(ModDataKey)?.Length ?? 0) > 0
            || (player.GetModdata(FailedModDataKey)?.Length ?? 0) > 0);
    /// <summary>
    /// Hands a PARKED snapshot's stacks back to the player. Refused for a
    /// snapshot of an own-gear match, whose items never left the player. The
    /// snapshot stays parked when this fails.
    /// </summary>
    public static (bool Restored, int Stacks, string Message) RestoreParked(
        IServerPlayer player, ICoreServerAPI sapi, string byAdmin = null)
    {
        if (player == null || sapi == null) return (false, 0, "no such player online");
        byte[] data = player.GetModdata(FailedModDataKey);
        if (data == null || data.Length == 0) return (false, 0, $"{player.PlayerName} has no parked snapshot");

        InventoryBackupInfo info = Describe(data, sapi.World, parked: true);
        // Refused for an own-gear snapshot, because those items stayed with the player, and
        // handing them back would give them a second copy.
        if (info.KeepLiveInventory)
            return (false, 0, $"{player.PlayerName}'s parked snapshot is from an own-gear match; it is a record of what they carried, not a copy. Handing it over would duplicate everything that dropped when they died.");

        int given = 0;
        try
        {
            var tree = new TreeAttribute();
            tree.FromBytes(data);
            int invCount = tree.GetInt("invCount", 0);
            for (int i = 0; i < invCount; i++)
            {
                if (tree[$"inv_{i}"] is not TreeAttribute invTree) continue;
                int slotCount = invTree.GetInt("slotCount", 0);
                for (int s = 0; s < slotCount; s++)
                {
                    ItemStack stack = invTree.GetItemstack($"slot_{s}");
                    if (stack == null) continue;
                    if (!stack.ResolveBlockOrItem(sapi.World))
                    {
                        AuditAlways(sapi).Warning("parked restore {0}: '{1}' no longer resolves, skipped",
                            player.PlayerName, stack.Collectible?.Code?.ToString() ?? "<null>");
                        continue;
                    }
                    // Parked stacks are given directly with no slot placement, since the slots may
                    // be in use by now.
                    InventoryUtil.Give(sapi, player, stack, "parked backup");
                    given++;
                }
            }
        }
        catch (Exception e)
        {
            AuditAlways(sapi).Error("parked restore for {0} failed after {1} stack(s): {2}",
                player.PlayerName, given, e.Message);
            // If this fails part way, the stacks already given stay with the player while the
            // snapshot stays parked, so a retry hands out those first stacks again.
            return (false, given, $"failed after {given} stack(s): {e.Message} - the snapshot is still parked.");
        }

        player.RemoveModdata(FailedModDataKey);
        AuditAlways(sapi).Notification("parked restore: {0} - {1} stack(s) handed back by {2}",
            player.PlayerName, given, byAdmin ?? "an admin");
        InventoryAuditLog.Record(sapi, InventoryAuditKind.ParkedRestored,
            player.PlayerUID, player.PlayerName, info.EventCode, given,
            "handed back by " + (byAdmin ?? "an admin"));
        return (true, given, $"gave {given} stack(s) back to {player.PlayerName}; the parked snapshot is cleared.");
    }
}

/// <summary>Inspection result - see PlayerInventoryBackup.Describe.</summary>
public class InventoryBackupInfo
{
    public bool Present;
    /// <summary>Parked under the FAILED key.</summary>
    public bool Parked;
    public long SavedAtUnix;
    /// <summary>
    /// Returns -1 when the saved time is unknown. The result is clamped at 0, so a save time in the
    /// future reads as zero age.
    /// </summary>
    public long AgeSeconds => SavedAtUnix <= 0 ? -1 : Math.Max(0, UnixTime.Now - SavedAtUnix);
    public string EventCode;
    public int StackCount;
    /// <summary>A snapshot of own gear is a record, not something to hand back.</summary>
    public bool KeepLiveInventory;
    public float Health;
    public float MaxHealth;
    /// <summary>(collectible code, total stack size, resolvable here)</summary>
    public List<(string Item, int Total, bool Resolvable)> Items = new();
}
