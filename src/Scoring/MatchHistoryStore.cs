using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Server;

namespace lanlara.src.Scoring
{
    /// <summary>One finished match as the history keeps it (mirrors MatchHistoryEntryMsg).</summary>
    public class MatchHistoryEntry
    {
        public string EventCode;
        public long TimestampUnix;
        public string[] WinnerNames;
        public int DurationSeconds;
        public List<MatchPlayerScore> Scores = new List<MatchPlayerScore>();
    }

    /// <summary>One player's line of a history entry (mirrors MatchHistoryScoreMsg).</summary>
    public class MatchPlayerScore
    {
        public string PlayerName;
        public int Kills;
        public int Deaths;
        public bool Won;
    }

    public class MatchHistoryFile
    {
        public List<MatchHistoryEntry> Entries = new List<MatchHistoryEntry>();
    }

    /// <summary>The last matches played, oldest dropped beyond <see cref="Capacity"/>.</summary>
    public class MatchHistoryStore : JsonFileStore<MatchHistoryFile>
    {
        public const int Capacity = 100;

        public MatchHistoryStore(ICoreServerAPI sapi) : base(sapi, "matchhistory.json", "matchhistory.json") { }

        public void Add(MatchHistoryEntry entry)
        {
            lock (lockObj)
            {
                Data.Entries.Add(entry);
                if (Data.Entries.Count > Capacity) Data.Entries.RemoveRange(0, Data.Entries.Count - Capacity);
                Save();
            }
        }

        /// <summary>The kept entries, newest first.</summary>
        public List<MatchHistoryEntry> Newest()
        {
            lock (lockObj) return Enumerable.Reverse(Data.Entries).ToList();
        }
    }
}
