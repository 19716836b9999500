using System;

namespace lanlara.src.Bots
{
    /// <summary>
    /// What a bot entry looks like and how its name is picked. Bots have no account: their uid
    /// is this reserved prefix, part of a GUID and their index.
    /// </summary>
    public static class BotIdentity
    {
        public const string UidPrefix = "bot:";

        private static readonly string[] Names = {
            "Astrolabe", "Ballast", "Caliper", "Dynamo", "Ecliptic", "Fathom", "Gantry", "Halyard",
            "Isobar", "Jetty", "Keel", "Latitude", "Meridian", "Nadir", "Octant", "Plumbline",
            "Quadrant", "Rudder", "Spinnaker", "Transit", "Undertow", "Vernier", "Windlass", "Yardarm"
        };

        public static bool IsBot(string uid)
        {
            // The comparison is ordinal, so a player uid counts as a bot only if it literally
            // begins with "bot:".
            return uid != null && uid.StartsWith(UidPrefix, StringComparison.Ordinal);
        }

        public static string NewUid(int index)
        {
            // The result looks like "bot:" followed by 8 hex characters, a dash and the index,
            // e.g. the 3rd bot ends in "-2".
            return UidPrefix + Guid.NewGuid().ToString("N").Substring(0, 8) + "-" + index;
        }

        public static string NameFor(int index)
        {
            // With 24 names, index 25 gives "Ballast 2" and index 48 gives "Astrolabe 3".
            string name = Names[index % Names.Length];
            int lap = index / Names.Length;
            // A negative index would throw here, because the array index would be negative.
            return lap == 0 ? name : name + " " + (lap + 1);
        }

        /// A bot uid ends in its index ("-3"); a stale bot with no parseable index just says "Bot".
        public static string NameOfUid(string uid)
        {
            if (!IsBot(uid)) return uid;
            int dash = uid.LastIndexOf('-');
            // LastIndexOf is used because the GUID part never contains a dash, so the text after
            // the last dash is always the index.
            return dash >= 0 && int.TryParse(uid.Substring(dash + 1), out int i) ? NameFor(i) : "Bot";
        }
    }
}
