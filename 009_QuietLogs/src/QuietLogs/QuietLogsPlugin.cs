/*
 * Reads a |-separated list of text fragments from the BepInEx config, then patches the Unity log
 * source so that DB's Content API messages containing any fragment are dropped before they are
 * passed on. Awake must fill the static logger and the fragment list before patching, because the
 * prefix reads both.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace QuietLogs
{
    [ContentWarningPlugin( "IxreRel.QuietLogs", "1.0.0", true)]
    [BepInPlugin("IxreRel.QuietLogs", "QuietLogs", "1.0.0")]
    public class QuietLogsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Hides the instance Logger so that the static prefix can log too.
        /// </summary>
        internal static new ManualLogSource Logger { get; private set; } = null!;
        private static string[] hiddenMessages = Array.Empty<string>();

        private void Awake()
        {
            QuietLogsPlugin.Logger = base.Logger;

            // Empty pieces and whitespace-only pieces are removed, so the default gives two
            // fragments. An empty setting gives an empty array, and nothing is hidden.
            hiddenMessages = Config.Bind("DbsContentApi", "HiddenMessages",
                    "Could not find material:|Unique material names:",
                    "DB's Content API messages to hide: parts of the message text, separated by |. Empty shows everything."
                ).Value.Split('|', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();

            new Harmony("IxreRel.QuietLogs").Patch(
                AccessTools.Method(typeof(UnityLogSource), "OnUnityLogMessageReceived"),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(QuietLogsPlugin), nameof(SkipHidden)))
            );
            Logger.LogInfo($"QuietLogs 1.0.0 has loaded! Hiding DB's Content API messages containing: {string.Join(", ", hiddenMessages)}");
        }

        // Harmony prefix: drops a hidden DB's Content API message before the Unity log source passes it on.
        private const string DbsPrefix = "[DbsContentApi] ";
        private static int hidden;
        private static bool SkipHidden(string? message)
        {
            // Returning true lets the original handler run, so any message without the prefix
            // passes unchanged.
            if (message == null || !message.StartsWith(DbsPrefix, StringComparison.Ordinal)) return true;
            // The search starts after the prefix, so only the message body is matched. For
            // example, "[DbsContentApi] Could not find material: Foo" matches the first default
            // fragment and is dropped.
            if (!hiddenMessages.Any(h => message.IndexOf(h, DbsPrefix.Length, StringComparison.Ordinal) >= 0)) return true;
            // Only the first hidden message logs a notice.
            if (hidden++ == 0) Logger.LogInfo("Hiding DB's Content API material messages (set in IxreRel.QuietLogs.cfg)");
            return false;
        }
    }
}
