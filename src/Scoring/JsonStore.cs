using System;
using System.IO;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace lanlara.src.Scoring
{
    /// <summary>The mod's JSON files in its mod config folder.</summary>
    public static class JsonStore
    {
        /// <summary>"ModConfig/lanlara", created when missing.</summary>
        public static string ModConfigFolder(ICoreAPI api)
        {
            string folder = Path.Combine(api.GetOrCreateDataPath("ModConfig"), "lanlara");
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The mod config's folder of that name; when it is new, the mod's own files from
        /// assets/lanlara/config/{name}/ are copied in, so later edits and deletions stay.
        /// </summary>
        public static string SeededFolder(ICoreAPI api, string name)
        {
            string folder = Path.Combine(ModConfigFolder(api), name);
            if (Directory.Exists(folder)) return folder;
            Directory.CreateDirectory(folder);
            foreach (var asset in api.Assets.GetMany("config/" + name + "/", "lanlara"))
                File.WriteAllText(Path.Combine(folder, asset.Name), asset.ToText());
            return folder;
        }

        /// <summary>
        /// Writes the value as indented JSON to a temporary file and moves it over the target, so a
        /// crash mid-write never leaves a half-written file. Failures are logged with the
        /// relative path, not thrown.
        /// </summary>
        public static bool WriteAtomic(string path, object value, ILogger logger, string pathForLogs)
        {
            string temp = path + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(temp, JsonConvert.SerializeObject(value, Formatting.Indented));
                File.Move(temp, path, true);
                return true;
            }
            catch (Exception e)
            {
                logger?.Error("[lanlara] Could not save {0}: {1}", pathForLogs, e.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// One JSON file in the mod config folder holding a <typeparamref name="T"/>, loaded on
    /// construction (a missing or unreadable file starts empty) and saved whole.
    /// </summary>
    public class JsonFileStore<T> where T : class, new()
    {
        private readonly string path;
        private readonly string logName;
        private readonly ILogger logger;
        protected readonly object lockObj = new object();

        protected T Data { get; }

        public JsonFileStore(ICoreServerAPI sapi, string fileName, string logName)
        {
            path = Path.Combine(JsonStore.ModConfigFolder(sapi), fileName);
            this.logName = logName;
            logger = sapi.World.Logger;
            try
            {
                Data = File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : null;
            }
            catch (Exception e)
            {
                logger.Error("[lanlara] Could not read {0}, starting empty: {1}", logName, e.Message);
            }
            Data ??= new T();
        }

        /// <summary>Callers hold lockObj; the lock is re-entrant, so taking it here is safe.</summary>
        protected void Save()
        {
            lock (lockObj) JsonStore.WriteAtomic(path, Data, logger, logName);
        }
    }
}
