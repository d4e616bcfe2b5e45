/*
 * Declares the plugin, binds its settings and creates one persistent GameObject carrying
 * SyncBehaviour and LobbyBridge. The settings are static fields so other classes read them
 * directly: JoinSteamLobby gates LobbyBridge, SyncedSettings feeds HostSettings, and Language
 * drives Russian. BuildLocalList describes every loaded plugin except the ignored ones as a
 * GUID-keyed ModEntry dictionary, ready for ModListDiff.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace ModSync
{
    [ContentWarningPlugin("IxreRel.ModSync", "2.0.1", true)] //REQUIRED: Validates the plugin is a CW mod
    [BepInPlugin("IxreRel.ModSync", "ModSync", "2.0.1")]
    public class ModSyncPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Hides the inherited instance Logger with a static one so static code can log; it stays
        /// null until Awake assigns it first.
        /// </summary>
        internal static new ManualLogSource Logger { get; private set; }
        internal static ConfigEntry<string> IgnoredPlugins;
        internal static ConfigEntry<float> PeerTimeout;
        internal static ConfigEntry<string> Language;
        internal static ConfigEntry<string> SyncedSettings;
        internal static ConfigEntry<bool> JoinSteamLobby;

        void Awake()
        {
            Logger = base.Logger;
            IgnoredPlugins = Config.Bind(
                "General", "IgnoredPlugins",
                "com.bepis.bepinex.configurationmanager",
                "Comma-separated plugin GUIDs that are not compared (client-side only mods).");
            PeerTimeout = Config.Bind(
                "General", "PeerTimeoutSeconds", 15f,
                "How long to wait for another player's mod list before warning that they don't have ModSync.");
            // AcceptableValueList limits the setting to auto, ru or en.
            Language = Config.Bind(
                "General", "Language", "auto",
                new ConfigDescription("Message language.", new AcceptableValueList<string>("auto", "ru", "en")));
            SyncedSettings = Config.Bind(
                "HostSettings", "SyncedSettings",
                "me.loaforc.Flashcard/Recording/ClipQuality, me.loaforc.Flashcard/Uploading/DelayBetweenPackets",
                "Settings of other mods that everyone uses from the host while in a lobby, as plugin-guid/section/key, comma-separated. Your own config files are not changed and your values come back when you leave.");
            JoinSteamLobby = Config.Bind(
                "Sync", "JoinSteamLobby", true,
                "After joining with the room code, also join the host's Steam lobby, so mods that talk through Mycelium (Mirage voices, Spookbox, ShopAPI...) work. Needs to be Steam friends with the host.");

            // DontDestroyOnLoad keeps this object, and so the Photon callbacks of its components,
            // alive across scene changes.
            var go = new GameObject("ModSync");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<SyncBehaviour>();
            go.AddComponent<LobbyBridge>();
            Logger.LogInfo("ModSync 2.0.1 has loaded!");
        }

        internal static Dictionary<string, ModEntry> BuildLocalList()
        {
            // Empty items are dropped, each GUID is trimmed and matching ignores case, so "
            // Foo.Bar ,,foo.bar" ignores a single plugin.
            var ignored = new HashSet<string>(IgnoredPlugins.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()), StringComparer.OrdinalIgnoreCase);
            var result = new Dictionary<string, ModEntry>();
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                string guid = info.Metadata.GUID;
                if (ignored.Contains(guid))
                    continue;
                // The version becomes a string here, which is why versions are later compared as
                // exact text.
                result[guid] = new ModEntry(guid, info.Metadata.Name, info.Metadata.Version.ToString());
            }
            return result;
        }

        internal static bool Russian
        {
            get
            {
                // "auto", and any other text that gets in, falls back to the system language,
                // where Russian, Belarusian and Ukrainian all choose Russian.
                switch (Language.Value)
                {
                    case "ru": return true;
                    case "en": return false;
                    default:
                        return Application.systemLanguage == SystemLanguage.Russian ||
                               Application.systemLanguage == SystemLanguage.Belarusian ||
                               Application.systemLanguage == SystemLanguage.Ukrainian;
                }
            }
        }
    }
}
