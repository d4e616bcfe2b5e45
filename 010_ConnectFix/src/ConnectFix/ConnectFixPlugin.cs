/*
 * BepInEx entry point: Awake publishes the plugin logger for the patch class, then applies the
 * assembly's Harmony patches, including the room view ID allocation prefix.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace ConnectFix;

[BepInPlugin("IxreRel.ConnectFix", "ConnectFix", "1.0.0")]
[ContentWarningPlugin("IxreRel.ConnectFix", "1.0.0", true)]
public class ConnectFixPlugin : BaseUnityPlugin
{
    internal static ManualLogSource Logger { get; private set; }

    internal const int FirstRoomViewId = 500;

    private void Awake()
    {
        Logger = base.Logger;
        new Harmony("IxreRel.ConnectFix").PatchAll();
        Logger.LogInfo($"ConnectFix 1.0.0 has loaded! " +
            $"Room objects get view IDs from {FirstRoomViewId}");
    }
}
