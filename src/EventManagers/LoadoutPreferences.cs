using System;
using System.Collections.Generic;
using Vintagestory.API.Server;
using lanlara.src.Scoring;

namespace lanlara.src.EventManagers
{
    public class LoadoutPrefsFile
    {
        // player UID -> event code -> loadout set name
        public Dictionary<string, Dictionary<string, string>> Data { get; set; } = new();
    }

    /// <summary>
    /// Per-player loadout preference: player UID -> event code -> loadout set name.
    /// Backed by a JSON file so the choice survives across sessions.
    /// </summary>
    public class LoadoutPreferences : JsonFileStore<LoadoutPrefsFile>
    {
        /// <summary>
        /// Repairs a null Data map, such as one read from a file with "Data": null, so the methods
        /// below never see null.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> Prefs
            => Data.Data ?? (Data.Data = new Dictionary<string, Dictionary<string, string>>());

        public LoadoutPreferences(ICoreServerAPI sapi) : base(sapi, "loadout_preferences.json", "loadout_preferences.json") { }

        /// <summary>The saved loadout set name for this player + event, or null if none.</summary>
        public string Get(string uid, string eventCode)
        {
            if (uid == null || eventCode == null) return null;
            // Null uid or event code yields null rather than an exception from the dictionary.
            lock (lockObj)
                return Prefs.TryGetValue(uid, out var perEvent) && perEvent.TryGetValue(eventCode, out var name) ? name : null;
        }

        public void Set(string uid, string eventCode, string setName)
        {
            // A null set name is ignored rather than treated as clearing the choice; Clear removes
            // the choice.
            if (uid == null || eventCode == null || setName == null) return;
            lock (lockObj)
            {
                if (!Prefs.TryGetValue(uid, out var perEvent))
                    Prefs[uid] = perEvent = new Dictionary<string, string>();
                perEvent[eventCode] = setName;
                // Saves on every change while holding the lock, so the file always matches memory.
                Save();
            }
        }

        public void Clear(string uid, string eventCode)
        {
            if (uid == null || eventCode == null) return;
            lock (lockObj)
            {
                // Nothing is saved when there was no choice to remove.
                if (!Prefs.TryGetValue(uid, out var perEvent) || !perEvent.Remove(eventCode)) return;
                // A player left with no choices is removed entirely, so the file does not collect
                // empty entries.
                if (perEvent.Count == 0) Prefs.Remove(uid);
                Save();
            }
        }

        /// <summary>Every event-code → loadout-set-name pair a player has saved.</summary>
        public List<(string eventCode, string setName)> GetAllForPlayer(string uid)
        {
            lock (lockObj)
            {
                if (uid == null || !Prefs.TryGetValue(uid, out var perEvent))
                    return new List<(string, string)>();
                var result = new List<(string, string)>(perEvent.Count);
                foreach (var kv in perEvent)
                    result.Add((kv.Key, kv.Value));
                return result;
            }
        }
    }
}
