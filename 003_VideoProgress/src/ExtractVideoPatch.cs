/*
 * Before ExtractVideo runs, stores its handle under that machine in the shared table the labels
 * read.
 */
using HarmonyLib;

namespace VideoProgress;

[HarmonyPatch(typeof(ExtractVideoMachine), "ExtractVideo")]
internal static class ExtractVideoPatch
{
    [HarmonyPrefix]
    private static void Remember(ExtractVideoMachine __instance, VideoHandle handle)
    {
        VideoProgressPlugin.Extracting[__instance] = handle;
    }
}
