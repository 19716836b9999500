/*
 * Keeps two admin-controlled sets, disabled event codes and blacklisted player UIDs, which are
 * seeded from the config and written back to it after changes. Each setter changes one set and
 * calls Save only if the set actually changed. Save copies both sets into the config arrays and
 * stores the mod config file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace lanlara.src;

public class AdminStateStore
{
    private readonly ICoreServerAPI sapi;
    private readonly Config config;

    public HashSet<string> DisabledEventCodes { get; }
    public HashSet<string> BlacklistedUids { get; }

    public AdminStateStore(ICoreServerAPI sapi, Config config)
    {
        this.sapi = sapi;
        this.config = config;
        // Event codes compare case-insensitively but UIDs compare ordinally, so "Storm" and
        // "storm" count as one code. A null config or array yields an empty set.
        DisabledEventCodes = new HashSet<string>(config?.disabledEventCodes ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        BlacklistedUids = new HashSet<string>(config?.queueBlacklistedUids ?? Array.Empty<string>(), StringComparer.Ordinal);
    }

    /// <summary>
    /// A null or empty code counts as enabled, while a null or empty UID is never blacklisted.
    /// </summary>
    public bool IsEventEnabled(string code) => string.IsNullOrEmpty(code) || !DisabledEventCodes.Contains(code);
    public bool IsPlayerBlacklisted(string uid) => !string.IsNullOrEmpty(uid) && BlacklistedUids.Contains(uid);

    public bool SetEventEnabled(string code, bool enabled)
    {
        if (string.IsNullOrEmpty(code)) return false;
        // Enabling means removing the code from the disabled set, so enabling an already enabled
        // code returns false and skips Save.
        var changed = enabled ? DisabledEventCodes.Remove(code) : DisabledEventCodes.Add(code);
        if (changed) Save();
        return changed;
    }

    public bool SetPlayerBlacklisted(string uid, bool blacklisted)
    {
        if (string.IsNullOrEmpty(uid)) return false;
        var changed = blacklisted ? BlacklistedUids.Add(uid) : BlacklistedUids.Remove(uid);
        if (changed) Save();
        return changed;
    }

    public void Save()
    {
        // Without a config, changes stay in memory only.
        if (config == null) return;
        config.disabledEventCodes = DisabledEventCodes.ToArray();
        config.queueBlacklistedUids = BlacklistedUids.ToArray();
        SaveConfig(sapi, config);
    }

    public static void SaveConfig(ICoreAPI api, Config config)
    {
        if (api == null || config == null) return;
        api.StoreModConfig(config, ConfigFileName(api));
    }

    /// <summary>
    /// Uses the mod's ModID for the file name when the mod system is found, else the class name,
    /// e.g. "lanlara.json".
    /// </summary>
    public static string ConfigFileName(ICoreAPI api) =>
        (api.ModLoader.GetModSystem<lanlara>(true)?.Mod?.Info?.ModID ?? nameof(lanlara)) + ".json";
}
