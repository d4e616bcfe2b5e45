// Stand-in for the Unity engine's log and application.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) => Send(message, LogType.Log);
        public static void LogWarning(object message) => Send(message, LogType.Warning);
        public static void LogException(Exception exception) => Send(exception, LogType.Exception);

        /// <summary>
        /// The stack trace passed on is .NET's Environment.StackTrace, which includes this stub's
        /// own frames, not Unity's formatted trace.
        /// </summary>
        private static void Send(object message, LogType type) =>
            Application.RaiseLog(message?.ToString() ?? "Null", Environment.StackTrace, type);
    }

    public enum SystemLanguage { Belarusian = 2, English = 10, Russian = 30, Ukrainian = 38 }

    public static class Application
    {
        /// <summary>The player's system language; the host (a test or the example) sets it.</summary>
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;

        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        internal static void RaiseLog(string condition, string stackTrace, LogType type) =>
            logMessageReceived?.Invoke(condition, stackTrace, type);
    }
}
