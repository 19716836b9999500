/*
 * Keeps named loadout sets for each event code in memory and stores each event's list in its own
 * JSON file under a subfolder of the config base. Load fills the map from disk. AddSet, AddSets
 * and DeleteSet change it under one lock and rewrite only that event's file through
 * SaveToFileUnlocked. Readers get copied lists, though the sets inside are shared.
 * BuildFromInventory turns a player's character and hotbar slots into an unnamed set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using lanlara.src.Scoring;

namespace lanlara.src.EventManagers
{
    public class LoadoutManager
    {
        private readonly string folder;
        private readonly string subFolder;
        private readonly ILogger logger;
        private readonly Dictionary<string, List<LoadoutSet>> loadouts = new Dictionary<string, List<LoadoutSet>>();
        /// <summary>
        /// Guards the loadouts map and every file write, so a file always matches the in-memory
        /// list it came from.
        /// </summary>
        private readonly object lockObj = new object();

        public LoadoutManager(string modConfigBase, ILogger logger = null, string subFolder = "loadouts")
        {
            this.subFolder = subFolder;
            folder = Path.Combine(modConfigBase, subFolder);
            // Runs once at construction, so later saves don't fail for lack of the folder.
            Directory.CreateDirectory(folder);
            this.logger = logger;
        }

        /// <summary>Event codes are used directly as filenames — restrict them so a crafted code can
        /// never escape the loadouts folder.</summary>
        public static bool IsValidEventCode(string code)
        {
            // Only letters, digits, '_', '-' and '.' are allowed, so "ctf_2v2" passes while "../x"
            // fails on '/'.
            if (string.IsNullOrWhiteSpace(code) || code.Length > 64) return false;

            foreach (char c in code)
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '-' && c != '.') return false;

            // Single dots stay legal, as in "arena.v2", but any run of two dots is rejected.
            return code != "." && code != ".." && !code.Contains("..");
        }

        /// <summary>Loads loadouts for every given event code. Missing or unreadable files yield an
        /// empty list (unreadable ones with a logged error) rather than throwing.</summary>
        public void Load(IEnumerable<string> eventCodes)
        {
            lock (lockObj)
            {
                foreach (var code in eventCodes)
                {
                    if (!IsValidEventCode(code))
                    {
                        logger?.Warning("[lanlara] Skipping load of loadouts for invalid event code '{0}'", code);
                        continue;
                    }

                    // Code "ctf" maps to folder/ctf.json; invalid codes were skipped above, so the
                    // path stays inside the folder.
                    string file = Path.Combine(folder, code + ".json");
                    if (!File.Exists(file))
                    {
                        // Missing file is normal (no loadouts saved for this event yet).
                        loadouts[code] = new List<LoadoutSet>();
                        continue;
                    }

                    try
                    {
                        string json = File.ReadAllText(file);
                        var wrapper = JsonConvert.DeserializeObject<LoadoutFile>(json);
                        // A null wrapper (for example the JSON literal null) or a null Sets list
                        // becomes an empty list, so lookups never return null.
                        loadouts[code] = wrapper?.Sets ?? new List<LoadoutSet>();
                    }
                    catch (Exception ex)
                    {
                        logger?.Error("[lanlara] Failed to load loadouts for '{0}': {1}", code, ex.Message);
                        loadouts[code] = new List<LoadoutSet>();
                    }
                }
            }
        }

        public List<LoadoutSet> GetSets(string eventCode)
        {
            lock (lockObj)
            {
                // An unknown code yields a fresh empty list and is not added to the map.
                return loadouts.TryGetValue(eventCode, out var list)
                    ? new List<LoadoutSet>(list)
                    : new List<LoadoutSet>();
            }
        }

        public Dictionary<string, List<LoadoutSet>> GetAll()
        {
            lock (lockObj)
            {
                return loadouts.ToDictionary(kvp => kvp.Key,
                    kvp => new List<LoadoutSet>(kvp.Value));
            }
        }

        public void AddSet(string eventCode, LoadoutSet set)
        {
            // Validation runs before the lock, so a bad code never creates a map entry or a file.
            if (!IsValidEventCode(eventCode))
                throw new ArgumentException("Invalid event code", nameof(eventCode));
            lock (lockObj)
            {
                if (!loadouts.ContainsKey(eventCode))
                    loadouts[eventCode] = new List<LoadoutSet>();

                // Adding replaces by name, ignoring case: an existing "Tank" is dropped when
                // "tank" arrives, and the new set goes to the end.
                loadouts[eventCode].RemoveAll(s => s.Name.Equals(set.Name, StringComparison.OrdinalIgnoreCase));
                loadouts[eventCode].Add(set);
                // Saved while still locked, so no other writer can change the list between the
                // edit and the write.
                SaveToFileUnlocked(eventCode);
            }
        }

        public bool DeleteSet(string eventCode, string setName)
        {
            if (!IsValidEventCode(eventCode)) return false;
            lock (lockObj)
            {
                // Events that were never loaded or added report false and write nothing.
                if (!loadouts.TryGetValue(eventCode, out var list)) return false;
                int removed = list.RemoveAll(s => s.Name.Equals(setName, StringComparison.OrdinalIgnoreCase));
                // The file is rewritten only when something was actually removed.
                if (removed > 0) SaveToFileUnlocked(eventCode);
                return removed > 0;
            }
        }

        public LoadoutSet BuildFromInventory(IServerPlayer player)
        {
            var items = new List<LoadoutEntry>();

            // Entries follow slot order, character slots before hotbar. Empty slots are skipped,
            // and equal items in separate slots stay separate entries.
            var ownInv = player.InventoryManager.GetOwnInventory("character");
            if (ownInv != null)
                for (int i = 0; i < ownInv.Count; i++)
                {
                    var slot = ownInv[i];
                    if (slot?.Itemstack?.Collectible != null)
                        items.Add(new LoadoutEntry { Code = slot.Itemstack.Collectible.Code.ToString(), Quantity = slot.Itemstack.StackSize });
                }

            var hotbarInv = player.InventoryManager.GetOwnInventory("hotbar");
            if (hotbarInv != null)
                for (int i = 0; i < hotbarInv.Count; i++)
                {
                    var slot = hotbarInv[i];
                    if (slot?.Itemstack?.Collectible != null)
                        items.Add(new LoadoutEntry { Code = slot.Itemstack.Collectible.Code.ToString(), Quantity = slot.Itemstack.StackSize });
                }

            // Name is left unset here; the caller names the set.
            return new LoadoutSet { Items = items };
        }

        public int AddSets(string eventCode, IEnumerable<LoadoutSet> sets)
        {
            if (!IsValidEventCode(eventCode))
                throw new ArgumentException("Invalid event code", nameof(eventCode));
            lock (lockObj)
            {
                if (!loadouts.ContainsKey(eventCode))
                    loadouts[eventCode] = new List<LoadoutSet>();

                var list = loadouts[eventCode];
                int added = 0;
                foreach (var set in sets)
                {
                    // Unlike AddSet, existing names win. With existing {A} and incoming {a, B, b},
                    // only B is added and 1 is returned, because the incoming "b" now matches B.
                    if (list.Any(s => s.Name.Equals(set.Name, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    list.Add(set);
                    added++;
                }

                // Nothing is written when every set was a duplicate.
                if (added > 0)
                    SaveToFileUnlocked(eventCode);

                return added;
            }
        }

        /// <summary>
        /// The caller must already hold lockObj. The whole current list for the event is written,
        /// not just the change.
        /// </summary>
        private void SaveToFileUnlocked(string eventCode)
        {
            string file = Path.Combine(folder, eventCode + ".json");
            var wrapper = new LoadoutFile { Sets = loadouts.TryGetValue(eventCode, out var list) ? list : new List<LoadoutSet>() };
            JsonStore.WriteAtomic(file, wrapper, logger, subFolder + "/" + eventCode + ".json");
        }

        public class LoadoutEntry
        {
            public string Code { get; set; }
            public int Quantity { get; set; }
        }

        public class LoadoutSet
        {
            public string Name { get; set; }
            public List<LoadoutEntry> Items { get; set; } = new List<LoadoutEntry>();
        }

        private class LoadoutFile
        {
            /// <summary>
            /// On disk each file is an object holding a Sets array.
            /// </summary>
            public List<LoadoutSet> Sets { get; set; } = new List<LoadoutSet>();
        }
    }
}
