// Stand-in of UnityEngine.Debug and LogType (UnityEngine), written from the mod's callers in src/. Messages go to Application.logMessageReceived, the console and the player log (Application.consoleLogPath).
using System;
using System.IO;

namespace UnityEngine
{
    /// <summary>
    /// Every log call formats its message and passes it to Emit, which echoes it to the console,
    /// appends it to the session log file and raises Application's log event.
    /// </summary>
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static class Debug
    {
        /// <summary>
        /// Fixed at true here; Unity reports false in non-development player builds.
        /// </summary>
        public static bool isDebugBuild => true;

        public static bool developerConsoleVisible { get; set; }

        /// <summary>When false the stand-in does not copy log lines to the console (the events still fire).</summary>
        internal static bool echoToConsole = true;

        /// <summary>
        /// Callers other than LogException pass a null stack trace, so log handlers get an empty
        /// string where Unity supplies one.
        /// </summary>
        internal static void Emit(LogType type, string message, string stackTrace)
        {
            if (echoToConsole)
            {
                Console.WriteLine(message);
            }
            WriteLogFile(message);
            Application.RaiseLog(message, stackTrace ?? string.Empty, type);
        }

        private static readonly object LogFileLock = new object();
        private static string logFilePath;
        private static StreamWriter logFile;

        private static void WriteLogFile(string message)
        {
            lock (LogFileLock)
            {
                OpenLogFile();
                logFile.WriteLine(message);
            }
        }

        // As the player does: a new log per session, the last session's kept as Player-prev.log.
        internal static void OpenLogFile()
        {
            lock (LogFileLock)
            {
                string path = Application.consoleLogPath;
                if (path == logFilePath)
                {
                    return;
                }
                logFile?.Dispose();
                logFilePath = path;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (File.Exists(path))
                {
                    File.Copy(path, Path.Combine(Path.GetDirectoryName(path), "Player-prev.log"), true);
                }
                logFile = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };
            }
        }

        private static string Format(object message) => message == null ? "Null" : message.ToString();

        public static void Log(object message) => Emit(LogType.Log, Format(message), null);
        public static void Log(object message, Object context) => Emit(LogType.Log, Format(message), null);
        public static void LogFormat(string format, params object[] args) => Emit(LogType.Log, string.Format(format, args), null);
        public static void LogFormat(Object context, string format, params object[] args) => Emit(LogType.Log, string.Format(format, args), null);
        public static void LogWarning(object message) => Emit(LogType.Warning, Format(message), null);
        public static void LogWarning(object message, Object context) => Emit(LogType.Warning, Format(message), null);
        public static void LogWarningFormat(string format, params object[] args) => Emit(LogType.Warning, string.Format(format, args), null);
        public static void LogWarningFormat(Object context, string format, params object[] args) => Emit(LogType.Warning, string.Format(format, args), null);
        public static void LogError(object message) => Emit(LogType.Error, Format(message), null);
        public static void LogError(object message, Object context) => Emit(LogType.Error, Format(message), null);
        public static void LogErrorFormat(string format, params object[] args) => Emit(LogType.Error, string.Format(format, args), null);
        public static void LogErrorFormat(Object context, string format, params object[] args) => Emit(LogType.Error, string.Format(format, args), null);

        public static void LogException(Exception exception) => LogException(exception, null);

        public static void LogException(Exception exception, Object context)
        {
            if (exception == null)
            {
                return;
            }
            Emit(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace);
        }

        public static void LogAssertion(object message) => Emit(LogType.Assert, Format(message), null);

        public static void Assert(bool condition)
        {
            if (!condition)
            {
                Emit(LogType.Assert, "Assertion failed", null);
            }
        }

        public static void Assert(bool condition, object message)
        {
            if (!condition)
            {
                Emit(LogType.Assert, Format(message), null);
            }
        }

        public static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                Emit(LogType.Assert, message, null);
            }
        }

        /// <summary>
        /// Drawing, Break and ClearDeveloperConsole do nothing here; the Unity editor draws, pauses
        /// or clears.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end)
        {
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color)
        {
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration)
        {
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir, Color color)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration, bool depthTest)
        {
        }

        public static void Break()
        {
        }

        public static void ClearDeveloperConsole()
        {
        }
    }
}
