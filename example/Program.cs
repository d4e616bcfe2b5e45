// The host's part and no more: the loader hands the plugins to the engine, a scene loads and frames run.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

// Paths.SetRoot receives a root folder named BepInEx under the application's base directory, and
// the log file below is deleted from that same folder.
string root = Path.Combine(AppContext.BaseDirectory, "BepInEx");
Paths.SetRoot(root);
// File.Delete does nothing when the log file is absent, but it throws if the BepInEx folder itself
// does not exist.
File.Delete(Path.Combine(root, "LogOutput.log"));

// Each assembly to load is named by one type taken from it, twelve in all, and the Spookbox and
// MyceliumNetworking assemblies are among them.
Chainloader.Start(
    typeof(DirectorMode.DirectorPlugin).Assembly,
    typeof(RussianFix.RussianFixPlugin).Assembly,
    typeof(VideoProgress.VideoProgressPlugin).Assembly,
    typeof(ArtifactIdFix.ArtifactIdFixPlugin).Assembly,
    typeof(MonsterCount.MonsterCountPlugin).Assembly,
    typeof(MirageFix.MirageFixPlugin).Assembly,
    typeof(ModSync.ModSyncPlugin).Assembly,
    typeof(WeeklyRecap.WeeklyRecapPlugin).Assembly,
    typeof(QuietLogs.QuietLogsPlugin).Assembly,
    typeof(ConnectFix.ConnectFixPlugin).Assembly,
    typeof(Spookbox.Settings.LocalVolumeSetting).Assembly,
    typeof(MyceliumNetworking.MyceliumNetwork).Assembly);

SceneManager.LoadScene("SurfaceScene");
Debug.Log("[DbsContentApi] Loaded 3 items");
Debug.Log("[DbsContentApi] Could not find material: Rock");
// Frames are run only after the scene has loaded and the two lines above have been logged.
Engine.Run(3f);
// The format 0.0 prints Time.time with one decimal, so 3 seconds shows as "3.0".
Console.WriteLine($"Ran {Time.time:0.0} s of game time with {Chainloader.PluginInfos.Count} plugins");
