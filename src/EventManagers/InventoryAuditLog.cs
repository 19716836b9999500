using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using lanlara.src.Scoring;
using Newtonsoft.Json;
using Vintagestory.API.Server;

namespace lanlara.src.EventManagers
{
    /// <summary>One inventory backup step, as the audit keeps it.</summary>
    public class InventoryAuditEntry
    {
        public long AtUnix;
        public InventoryAuditKind Kind;
        public string PlayerUid;
        public string PlayerName;
        public string EventCode;
        public int StackCount;
        public string Detail;
    }

    /// <summary>
    /// Every inventory backup step, one JSON line each in the mod config's
    /// inventory_audit.jsonl. Records are always written; Enabled only makes the backup's log
    /// channel speak about every step.
    /// </summary>
    public static class InventoryAuditLog
    {
        public const string FileName = "inventory_audit.jsonl";

        public static bool Enabled { get; set; }

        private static string PathOf(ICoreServerAPI sapi) => Path.Combine(JsonStore.ModConfigFolder(sapi), FileName);

        public static void Record(ICoreServerAPI sapi, InventoryAuditKind kind, string playerUid, string playerName,
            string eventCode, int stackCount, string detail)
        {
            var entry = new InventoryAuditEntry
            {
                AtUnix = UnixTime.Now, Kind = kind, PlayerUid = playerUid, PlayerName = playerName,
                EventCode = eventCode, StackCount = stackCount, Detail = detail
            };
            try { File.AppendAllText(PathOf(sapi), JsonConvert.SerializeObject(entry) + "\n"); }
            catch (IOException e) { sapi.World.Logger.Error("[lanlara] Could not write the inventory audit: {0}", e.Message); }
        }

        /// <summary>The records, newest first, of one player or of everyone; limit 0 reads all.</summary>
        public static List<InventoryAuditEntry> Read(ICoreServerAPI sapi, string playerUid = null, int limit = 0)
        {
            string path = PathOf(sapi);
            if (!File.Exists(path)) return new List<InventoryAuditEntry>();
            var entries = File.ReadAllLines(path).Where(l => l.Length > 0)
                .Select(JsonConvert.DeserializeObject<InventoryAuditEntry>)
                .Where(e => string.IsNullOrEmpty(playerUid) || e.PlayerUid == playerUid)
                .Reverse();
            return (limit > 0 ? entries.Take(limit) : entries).ToList();
        }
    }
}
