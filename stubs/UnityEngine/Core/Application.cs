// Stand-in of UnityEngine.Application (UnityEngine), written from the mod's callers in src/.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13,
        LinuxEditor = 16
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        private static string dataPathValue;
        private static string persistentDataPathValue;

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action<bool> focusChanged;
        public static event Action lowMemory;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
            LogCallback handler = logMessageReceived;
            if (handler == null)
            {
                return;
            }
            foreach (LogCallback cb in handler.GetInvocationList())
            {
                try
                {
                    cb(condition, stackTrace, type);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Exception in logMessageReceived handler: " + e);
                }
            }
        }

        /// <summary>Folder of the game's data; the stand-in's host may set it (defaults to a temp folder).</summary>
        public static string dataPath
        {
            get
            {
                if (dataPathValue == null)
                {
                    dataPathValue = Path.Combine(Path.GetTempPath(), "UnityEngineStandIn", "Game_Data").Replace('\\', '/');
                }
                return dataPathValue;
            }
            internal set => dataPathValue = value;
        }

        public static string persistentDataPath
        {
            get
            {
                if (persistentDataPathValue == null)
                {
                    persistentDataPathValue = Path.Combine(Path.GetTempPath(), "UnityEngineStandIn", "persistent").Replace('\\', '/');
                }
                return persistentDataPathValue;
            }
            internal set => persistentDataPathValue = value;
        }

        public static string streamingAssetsPath => dataPath + "/StreamingAssets";
        public static string temporaryCachePath => Path.GetTempPath().Replace('\\', '/');
        public static string consoleLogPath => persistentDataPath + "/Player.log";
        public static string version { get; internal set; } = "1.0";
        public static string unityVersion => "6000.0.0f1";
        public static string productName { get; internal set; } = "Game";
        public static string companyName { get; internal set; } = "Company";
        public static string identifier { get; internal set; } = "com.company.game";
        public static string buildGUID => string.Empty;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        /// <summary>
        /// Fixed at true; Unity reports true only when the player was started with -batchmode.
        /// </summary>
        public static bool isBatchMode => true;
        public static bool isMobilePlatform => false;
        public static bool isConsolePlatform => false;
        public static bool isFocused { get; internal set; } = true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;

        public static RuntimePlatform platform
        {
            get
            {
                // Picks a player platform from the host OS and never an editor one, which Unity
                // reports when running in the editor.
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    return RuntimePlatform.WindowsPlayer;
                }
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                {
                    return RuntimePlatform.OSXPlayer;
                }
                return RuntimePlatform.LinuxPlayer;
            }
        }

        /// <summary>URLs the mod asked to open (nothing is opened here).</summary>
        internal static readonly List<string> openedUrls = new List<string>();

        public static void OpenURL(string url)
        {
            openedUrls.Add(url);
        }

        internal static bool quitRequested;

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null)
            {
                foreach (Func<bool> f in wantsToQuit.GetInvocationList())
                {
                    if (!f())
                    {
                        return;
                    }
                }
            }
            // Only sets quitRequested and raises quitting; the exit code is ignored and the
            // process keeps running, whereas Unity shuts the player down.
            quitRequested = true;
            quitting?.Invoke();
        }

        internal static void RaiseLowMemory() => lowMemory?.Invoke();

        /// <summary>
        /// Always true; Unity returns false for a scene that isn't in the build.
        /// </summary>
        public static bool CanStreamedLevelBeLoaded(string levelName) => true;

        public static bool HasProLicense() => true;
    }
}
