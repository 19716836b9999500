/*
 * Keeps lasting win, loss and draw totals per unordered pair of players in one JSON file, saved
 * after each change. A pair is stored once under its two uids in ordinal order joined by "|", and
 * Record and Get swap indices so callers may pass the uids in either order.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Server;

namespace lanlara.src.Scoring
{
    public class HeadToHeadFile
    {
        /// <summary>"uidA|uidB" (ordinal order) -> [A's wins, B's wins, draws].</summary>
        public Dictionary<string, int[]> Pairs { get; set; } = new Dictionary<string, int[]>();
    }

    /// <summary>Lasting win/loss/draw totals for each pair of players.</summary>
    public class HeadToHeadStore : JsonFileStore<HeadToHeadFile>
    {
        public HeadToHeadStore(ICoreServerAPI sapi) : base(sapi, "headtohead.json", "headtohead.json") { }

        /// <summary>
        /// Creates a zeroed record when the pair is new. For example, a = "b2" and b = "a1" give
        /// key "a1|b2" with swapped true.
        /// </summary>
        private int[] Record(string a, string b, out bool swapped)
        {
            swapped = string.CompareOrdinal(a, b) > 0;
            string key = swapped ? b + "|" + a : a + "|" + b;
            if (!Data.Pairs.TryGetValue(key, out var record)) Data.Pairs[key] = record = new int[3];
            return record;
        }

        public void RecordWin(string winnerUid, string loserUid)
        {
            lock (lockObj)
            {
                // When the winner is the second uid in ordinal order, swapped points the increment
                // at index 1, that uid's wins.
                Record(winnerUid, loserUid, out bool swapped)[swapped ? 1 : 0]++;
                Save();
            }
        }

        public void RecordDraw(string uidA, string uidB)
        {
            lock (lockObj)
            {
                Record(uidA, uidB, out _)[2]++;
                Save();
            }
        }

        /// <summary>The uid's wins and losses against the other, and their draws.</summary>
        public (int Wins, int Losses, int Draws) Get(string uid, string otherUid)
        {
            lock (lockObj)
            {
                bool swapped = string.CompareOrdinal(uid, otherUid) > 0;
                // Reading never creates a record; an unknown pair is (0, 0, 0).
                if (!Data.Pairs.TryGetValue(swapped ? otherUid + "|" + uid : uid + "|" + otherUid, out var r)) return (0, 0, 0);
                return swapped ? (r[1], r[0], r[2]) : (r[0], r[1], r[2]);
            }
        }
    }
}
