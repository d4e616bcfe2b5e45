using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using UnityEngine;

namespace ModSync
{
    /// <summary>
    /// Pushes the host's values of other mods' config settings to everyone who is in the lobby
    /// while they are in it.
    ///
    /// The files on disk are never saved. Everyone's own values are kept in memory and put back
    /// by <see cref="RestoreAll"/>.
    /// </summary>
    internal static class HostSettings
    {
        /// <summary>
        /// Keyed by setting id. Holds each player's own value from before the host's first change,
        /// so a second Apply keeps the first original rather than overwriting it with a host value.
        /// </summary>
        static readonly Dictionary<string, (ConfigEntryBase entry, string original)> applied =
            new Dictionary<string, (ConfigEntryBase, string)>();

        /// <summary>The synced settings of this game instance, with their current values.</summary>
        internal static List<SyncedSetting> ReadLocal()
        {
            List<SyncedSetting> result = new List<SyncedSetting>();
            // Entries whose plugin is not loaded or whose section/key does not exist are left out,
            // so the list only carries settings this instance can actually read.
            foreach ((string guid, string section, string key) in SyncedSetting.ParseList(ModSyncPlugin.SyncedSettings.Value))
            {
                ConfigEntryBase entry = Find(guid, section, key);
                if (entry != null)
                    result.Add(new SyncedSetting(guid, section, key, entry.GetSerializedValue()));
            }
            return result;
        }

        /// <summary>Puts the host's values over the local ones. Returns a short report line per changed setting, empty if nothing changed.</summary>
        internal static List<string> Apply(IEnumerable<SyncedSetting> hostSettings)
        {
            List<string> report = new List<string>();
            foreach (SyncedSetting h in hostSettings)
            {
                ConfigEntryBase entry = Find(h.Guid, h.Section, h.Key);
                if (entry == null)
                    continue;
                string local = entry.GetSerializedValue();
                // Compared as serialized strings, so values that only differ in formatting count
                // as different.
                if (local == h.Value)
                    continue;
                // Only the first change records the original; later host updates must not replace
                // it with an earlier host value.
                if (!applied.ContainsKey(h.Id))
                    applied[h.Id] = (entry, local);
                SetWithoutSaving(entry, h.Value);
                // Reads the stored original, not local, so after repeated applies the report still
                // shows the player's own value.
                report.Add(h.Key + " = " + h.Value + " (yours: " + applied[h.Id].original + ")");
            }
            return report;
        }

        /// <summary>Puts everyone's own values back and forgets the host's. Does nothing if nothing was applied.</summary>
        internal static void RestoreAll()
        {
            // Order does not matter because each entry is restored independently; the dictionary
            // is cleared afterwards so a second call does nothing.
            foreach (var pair in applied)
                SetWithoutSaving(pair.Value.entry, pair.Value.original);
            if (applied.Count > 0)
                ModSyncPlugin.Logger.LogInfo($"Restored {applied.Count} own settings");
            applied.Clear();
        }

        /// <summary>
        /// Turns off BepInEx auto-save for the duration of the set, so the host's value stays in
        /// memory and never reaches the player's config file. The finally puts the flag back even
        /// if the value fails to parse.
        /// </summary>
        static void SetWithoutSaving(ConfigEntryBase entry, string value)
        {
            ConfigFile file = entry.ConfigFile;
            bool prev = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try { entry.SetSerializedValue(value); }
            finally { file.SaveOnConfigSet = prev; }
        }

        static ConfigEntryBase Find(string guid, string section, string key)
        {
            // A plugin listed by the chainloader can still have no instance; such a plugin has no
            // config to read.
            if (!Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) || info.Instance == null)
                return null;
            ConfigDefinition def = new ConfigDefinition(section, key);
            ConfigFile file = info.Instance.Config;
            return file.ContainsKey(def) ? file[def] : null;
        }
    }
}
