// Stand-in for the game: translations and global constants.
using System.Collections.Generic;

namespace Vintagestory.API.Config
{
    public static class Lang
    {
        private static readonly Dictionary<string, string> entries = new Dictionary<string, string>();

        /// <summary>Adds a domain's lang file entries, keyed "domain:key".</summary>
        public static void Load(string domain, IDictionary<string, string> translations)
        {
            lock (entries)
                foreach (var kv in translations) entries[kv.Key.Contains(':') ? kv.Key : domain + ":" + kv.Key] = kv.Value;
        }

        /// <summary>The translation with its placeholders filled, or the key itself when there is none.</summary>
        public static string Get(string key, params object[] args)
        {
            string text;
            lock (entries) if (!entries.TryGetValue(key.Contains(':') ? key : "game:" + key, out text)) return key;
            return args == null || args.Length == 0 ? text : string.Format(text, args);
        }
    }

    public static class GlobalConstants
    {
        public const int GeneralChatGroup = 0;
    }
}

namespace Vintagestory.API.Util
{
    /// <summary>Holds the game's utility namespace, which the mod imports but calls nothing from.</summary>
    public static class ArrayExtensions { }
}
