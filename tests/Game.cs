using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>A test of a running game: the game has started before the test begins.</summary>
public abstract class GameTest
{
    protected GameTest() => Game.Start();
}

/// <summary>
/// The host for every test: one main thread loads all plugins once through the chainloader and then runs
/// what a test hands it. The log is BepInEx's LogOutput.log in a folder of the test run.
/// </summary>
public static class Game
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "plugin-tests-" + Guid.NewGuid().ToString("N"), "BepInEx");
    private static readonly BlockingCollection<Action> work = new();

    static Game()
    {
        Paths.SetRoot(Root);
        var loaded = new ManualResetEventSlim();
        var main = new Thread(() =>
        {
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
            Engine.Frame();
            loaded.Set();
            foreach (Action job in work.GetConsumingEnumerable()) job();
        }) { IsBackground = true, Name = "Main" };
        main.Start();
        loaded.Wait();
    }

    /// <summary>Starts the game once; every test class calls it before a test makes its objects.</summary>
    public static void Start() { }

    public static string LogPath => Path.Combine(Root, "LogOutput.log");

    /// <summary>Where the log ends now; <see cref="LogSince"/> reads what was written after it.</summary>
    public static long Mark() => new FileInfo(LogPath).Length;

    public static string LogSince(long mark)
    {
        using var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        stream.Position = mark;
        return new StreamReader(stream).ReadToEnd();
    }

    /// <summary>Runs the action on the main thread and waits for it.</summary>
    public static void OnMain(Action action)
    {
        Exception error = null;
        using var done = new ManualResetEventSlim();
        work.Add(() =>
        {
            try { action(); }
            catch (Exception e) { error = e; }
            finally { done.Set(); }
        });
        done.Wait();
        if (error != null) throw new TargetInvocationException(error);
    }

    /// <summary>The plugin's next start: its patches are removed and a new instance wakes with its .cfg file.</summary>
    public static T Restart<T>(string guid) where T : BaseUnityPlugin
    {
        new Harmony(guid).UnpatchAll(guid);
        var old = Chainloader.PluginInfos[guid].Instance;
        GameObject manager = old.gameObject;
        foreach (var part in manager.GetComponentsInChildren<MonoBehaviour>(true))
            if (part.gameObject == manager && part.GetType().Assembly == old.GetType().Assembly) UnityEngine.Object.Destroy(part);
        // The old process's handlers end with it.
        var sceneLoaded = typeof(SceneManager).GetField("sceneLoaded", BindingFlags.Static | BindingFlags.NonPublic);
        var handlers = (Delegate)sceneLoaded.GetValue(null);
        foreach (Delegate handler in handlers?.GetInvocationList() ?? Array.Empty<Delegate>())
            if (handler.Target == (object)old) sceneLoaded.SetValue(null, Delegate.Remove((Delegate)sceneLoaded.GetValue(null), handler));
        return manager.AddComponent<T>();
    }

    /// <summary>Sets a plugin's setting as the user would and returns the value it had.</summary>
    public static object Set(string guid, string section, string key, object value)
    {
        var entry = Chainloader.PluginInfos[guid].Instance.Config[new BepInEx.Configuration.ConfigDefinition(section, key)];
        object old = entry.BoxedValue;
        entry.BoxedValue = value;
        return old;
    }

    /// <summary>A player of the room, in the game's player list, as the game spawns it.</summary>
    public static global::Player Spawn(Photon.Realtime.Player owner, bool ai = false)
    {
        PlayerHandler.instance ??= new PlayerHandler();
        var player = new GameObject(owner?.NickName ?? "Bot").AddComponent<global::Player>();
        player.ai = ai;
        player.refs.view = player.gameObject.AddComponent<Photon.Pun.PhotonView>();
        player.refs.view.Owner = owner;
        player.refs.view.ViewID = (owner?.ActorNumber ?? 0) * 1000 + 1;
        PlayerHandler.instance.players.Add(player);
        return player;
    }

    /// <summary>Runs the action with the game's language set to Russian.</summary>
    public static void InRussian(Action action)
    {
        UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale = UnityEngine.Localization.Locale.CreateLocale("ru");
        try { action(); }
        finally { UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale = null; }
    }

    /// <summary>This client leaves its room, and the player closes what dialogs the room left open.</summary>
    public static void LeaveRoom()
    {
        Photon.Pun.PhotonNetwork.HostLeaveRoom();
        while (Modal.Instance.Open) Modal.Instance.Choose(0);
        Engine.Frame();
    }

    public static string ConfigFile(string guid) => Path.Combine(Paths.ConfigPath, guid + ".cfg");
}
