// Stand-in for the BepInEx 5 mod loader's logging: sources write to the console and LogOutput.log.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BepInEx.Logging
{
    /// <summary>
    /// Only Error, Warning and Info exist in this stub; the BepInEx enum also has None, Fatal,
    /// Message, Debug and All, so those levels cannot be logged here.
    /// </summary>
    [Flags]
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public class ManualLogSource
    {
        private static readonly object Gate = new object();

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            string line = $"[{level}: {SourceName}] {data}";
            lock (Gate)
            {
                Console.WriteLine(line);
                File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
            }
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    /// <summary>Passes the engine's log messages on to the BepInEx log.</summary>
    public class UnityLogSource
    {
        private static UnityLogSource instance;
        private readonly ManualLogSource log = new ManualLogSource("Unity Log");

        internal static void Attach()
        {
            if (instance != null) return;
            instance = new UnityLogSource();
            Application.logMessageReceived += instance.OnUnityLogMessageReceived;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnUnityLogMessageReceived(string message, string stackTrace, LogType type)
        {
            LogLevel level = type switch
            {
                LogType.Error or LogType.Assert or LogType.Exception => LogLevel.Error,
                LogType.Warning => LogLevel.Warning,
                _ => LogLevel.Info,
            };
            log.Log(level, message);
        }
    }
}
