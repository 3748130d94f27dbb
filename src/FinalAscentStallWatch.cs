/*
 * Detects main-thread hangs by inserting marker systems into Unity's player loop, each of which
 * stamps the current time and its phase name. A background thread logs a warning when no marker
 * has fired for 10 seconds, and repeats it every 30 seconds while the hang lasts. When
 * buildprobe.txt exists, Harmony patches also record which FixedUpdate is running and the stack of
 * tracked Photon and callback methods, and the warning includes both. The markers and patches
 * write static fields that the watcher thread only reads. FinalAscentMemory adds process and
 * system memory figures to the end of each warning.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using HarmonyLib;
using UnityEngine.LowLevel;

namespace TrueFinalAscent
{
    internal static class FinalAscentStallWatch
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Seconds without a marker before the first warning about a hang.
        /// </summary>
        private const double Stall = 10d;
        /// <summary>
        /// Seconds between repeated warnings about the same hang.
        /// </summary>
        private const double Again = 30d;

        /// <summary>
        /// Stopwatch timestamp of the latest marker, accessed through Interlocked so the watcher
        /// reads a whole 64-bit value; it stays 0 until the first marker runs.
        /// </summary>
        private static long _since;
        private static Thread _watcher;
        /// <summary>
        /// Full name of the type whose patched FixedUpdate is running, or null between calls.
        /// </summary>
        private static volatile string _script;
        private static long _calls;
        /// <summary>
        /// Nesting depth of tracked callback methods; it can exceed Crumbs.Length, and names deeper
        /// than that are not stored.
        /// </summary>
        private static volatile int _depth;
        private static long _dispatched;
        /// <summary>
        /// Phase and system name of the last marker passed, which names where a hang is reported.
        /// </summary>
        private static volatile string _phase = "-";
        private static readonly string[] Crumbs = new string[32];

        internal static void Install()
        {
            try
            {
                PlayerLoopSystem root = PlayerLoop.GetCurrentPlayerLoop();
                if (root.subSystemList == null)
                {
                    return;
                }
                // Diagnosing mode or the probe file puts a marker before every system. Otherwise
                // only systems matching CanHang get one, plus the system right after each of them.
                bool everything = Plugin.Diagnosing || ProbeFile();
                for (int index = 0; index < root.subSystemList.Length; index++)
                {
                    PlayerLoopSystem phase = root.subSystemList[index];
                    if (phase.subSystemList == null)
                    {
                        continue;
                    }
                    List<PlayerLoopSystem> systems = new List<PlayerLoopSystem>(phase.subSystemList.Length * 2);
                    bool afterHang = false;
                    foreach (PlayerLoopSystem system in phase.subSystemList)
                    {
                        string name = (phase.type != null ? phase.type.Name : "?") + "." + (system.type != null ? system.type.Name : "?");
                        // Example: with Physics, then Y, then Z in a phase, Physics is marked and
                        // sets afterHang. Y is marked but clears afterHang because it cannot hang,
                        // and Z gets no marker. Time spent inside Physics is therefore reported
                        // under its name until Y's marker moves _phase on.
                        bool marked = everything || afterHang || CanHang(name);
                        afterHang = marked && !everything && CanHang(name);
                        if (marked)
                        {
                            // The marker goes in before the real system, so it fires just before
                            // that system runs; each lambda captures its own iteration's name.
                            systems.Add(new PlayerLoopSystem
                            {
                                type = typeof(FinalAscentStallWatch),
                                updateDelegate = () => Mark(name)
                            });
                        }
                        systems.Add(system);
                    }
                    // PlayerLoopSystem is a struct, so the rebuilt phase must be written back into
                    // the array and the whole loop passed to SetPlayerLoop; changing the copies
                    // alone would have no effect.
                    phase.subSystemList = systems.ToArray();
                    root.subSystemList[index] = phase;
                }
                PlayerLoop.SetPlayerLoop(root);
                TrackFixedUpdates();
                // A background thread, so it does not keep the process alive at exit.
                _watcher = new Thread(Watch) { IsBackground = true, Name = "FA stall watch" };
                _watcher.Start();
            }
            catch (Exception failure)
            {
                // A failure before SetPlayerLoop leaves the game's player loop unchanged.
                Plugin.Log.LogWarning("[FinalAscent] Stall watch not installed: " + failure.Message);
            }
        }

        /// <summary>
        /// True when buildprobe.txt exists in FinalAscentStore.Folder; a null folder counts as no
        /// file.
        /// </summary>
        private static bool ProbeFile()
        {
            string folder = FinalAscentStore.Folder;
            return folder != null && File.Exists(Path.Combine(folder, "buildprobe.txt"));
        }

        private static bool CanHang(string name)
        {
            return name.Contains("ScriptRun") || name.Contains("Physics") || name.Contains("Canvas") || name.Contains("Render") || name.Contains("Preloading") || name.Contains("Present");
        }

        private static void TrackFixedUpdates()
        {
            string folder = FinalAscentStore.Folder;
            // Unlike Install, this step requires the probe file; Plugin.Diagnosing alone does not
            // enable the FixedUpdate and callback patches.
            if (folder == null || !File.Exists(Path.Combine(folder, "buildprobe.txt")))
            {
                return;
            }
            Harmony harmony = new Harmony("tfa.stallwatch");
            HarmonyMethod enter = new HarmonyMethod(AccessTools.Method(typeof(FinalAscentStallWatch), "Enter"));
            HarmonyMethod leave = new HarmonyMethod(AccessTools.Method(typeof(FinalAscentStallWatch), "Leave"));
            int fixedUpdates = 0;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException failure)
                {
                    // When some types fail to load, ReflectionTypeLoadException.Types still lists
                    // the loadable ones with nulls for the rest, and the loop skips the nulls.
                    types = failure.Types;
                }
                catch (Exception)
                {
                    continue;
                }
                foreach (Type type in types)
                {
                    if (type == null || type.IsAbstract || type.ContainsGenericParameters || !typeof(UnityEngine.MonoBehaviour).IsAssignableFrom(type))
                    {
                        continue;
                    }
                    // DeclaredOnly takes FixedUpdate only from the type that declares it, so an
                    // inherited FixedUpdate is patched once, on its declaring type.
                    MethodInfo method = type.GetMethod("FixedUpdate", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null);
                    if (method == null || method.IsAbstract)
                    {
                        continue;
                    }
                    try
                    {
                        // Enter runs as prefix and Leave as postfix; methods Harmony cannot patch
                        // are skipped and not counted.
                        harmony.Patch(method, enter, leave);
                        fixedUpdates++;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            int callbacks = TrackCallbacks(harmony);
            Plugin.Log.LogInfo(string.Format("{0} Stall watch: {1} FixedUpdate methods and {2} Photon and callback methods tracked (buildprobe.txt).", Tag, fixedUpdates, callbacks));
        }

        private static int TrackCallbacks(Harmony harmony)
        {
            // A set, so a method picked by more than one rule is patched only once.
            HashSet<MethodBase> targets = new HashSet<MethodBase>();
            void AddAll(Type type, Func<MethodInfo, bool> pick)
            {
                if (type == null)
                {
                    return;
                }
                foreach (MethodInfo method in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static))
                {
                    // Methods without a body cannot be patched, so they are left out.
                    if (!method.IsAbstract && !method.ContainsGenericParameters && method.GetMethodBody() != null && pick(method))
                    {
                        targets.Add(method);
                    }
                }
            }
            AddAll(AccessTools.TypeByName("Photon.Realtime.LoadBalancingClient"), m => m.Name == "OnEvent" || m.Name == "OnOperationResponse" || m.Name == "OnStatusChanged" || m.Name == "OnMessage");
            AddAll(typeof(Photon.Pun.PhotonNetwork), m => m.Name == "OnEvent" || m.Name == "ExecuteRpc" || m.Name == "NetworkInstantiate" || m.Name == "OnOperation");
            foreach (string container in new string[] { "InRoomCallbacksContainer", "MatchMakingCallbacksContainer", "ConnectionCallbacksContainer" })
            {
                AddAll(AccessTools.TypeByName("Photon.Realtime." + container), m => m.Name.StartsWith("On"));
            }
            AddAll(AccessTools.TypeByName("PlayerHandler"), m => m.Name.Contains("Register"));
            Type callbacksType = typeof(Photon.Pun.MonoBehaviourPunCallbacks);
            Type eventCallbackType = AccessTools.TypeByName("Photon.Realtime.IOnEventCallback");
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                string assemblyName = assembly.GetName().Name;
                // Framework, Unity and Photon assemblies are skipped in this scan; the named
                // Photon lookups above cover the Photon types.
                if (assemblyName.StartsWith("System") || assemblyName.StartsWith("Unity") || assemblyName.StartsWith("mscorlib") || assemblyName.StartsWith("Photon"))
                {
                    continue;
                }
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException failure)
                {
                    types = failure.Types;
                }
                catch (Exception)
                {
                    continue;
                }
                foreach (Type type in types)
                {
                    if (type == null || type.ContainsGenericParameters)
                    {
                        continue;
                    }
                    // eventCallbackType is null when the interface name is not found, and the &&
                    // then skips that test.
                    if (callbacksType.IsAssignableFrom(type) || eventCallbackType != null && eventCallbackType.IsAssignableFrom(type))
                    {
                        // By operator precedence this picks methods that start with On and are
                        // virtual, or any method named OnEvent.
                        AddAll(type, m => m.Name.StartsWith("On") && m.IsVirtual || m.Name == "OnEvent");
                    }
                }
            }
            HarmonyMethod push = new HarmonyMethod(AccessTools.Method(typeof(FinalAscentStallWatch), "Push"));
            HarmonyMethod pop = new HarmonyMethod(AccessTools.Method(typeof(FinalAscentStallWatch), "Pop"));
            int patched = 0;
            foreach (MethodBase target in targets)
            {
                try
                {
                    // A finalizer runs even when the method throws, so Pop keeps _depth in step
                    // with Push.
                    harmony.Patch(target, prefix: push, finalizer: pop);
                    patched++;
                }
                catch (Exception)
                {
                }
            }
            return patched;
        }

        /// <summary>
        /// Stores the name at the current depth only while it fits in Crumbs, but always raises
        /// _depth and _dispatched so a later Pop stays matched.
        /// </summary>
        private static void Push(MethodBase __originalMethod)
        {
            int depth = _depth;
            if (depth < Crumbs.Length)
            {
                Crumbs[depth] = __originalMethod.DeclaringType?.Name + "." + __originalMethod.Name;
            }
            _depth = depth + 1;
            _dispatched++;
        }

        /// <summary>
        /// Returning the received exception lets Harmony rethrow it unchanged; it is null when the
        /// method finished normally.
        /// </summary>
        private static Exception Pop(Exception __exception)
        {
            if (_depth > 0)
            {
                _depth--;
            }
            return __exception;
        }

        /// <summary>
        /// Joins the tracked names from outermost to innermost with " &gt; ". Only the first depth
        /// entries are copied, because deeper slots can still hold names from earlier calls;
        /// returns null when nothing is tracked.
        /// </summary>
        private static string Stack()
        {
            int depth = Math.Min(_depth, Crumbs.Length);
            if (depth == 0)
            {
                return null;
            }
            string[] crumbs = new string[depth];
            Array.Copy(Crumbs, crumbs, depth);
            return string.Join(" > ", crumbs);
        }

        /// <summary>
        /// _calls counts FixedUpdate entries so that each warning can show how many ran since the
        /// previous one.
        /// </summary>
        private static void Enter(MethodBase __originalMethod)
        {
            _script = __originalMethod.DeclaringType.FullName;
            _calls++;
        }

        private static void Leave()
        {
            _script = null;
        }

        /// <summary>
        /// Runs on the main thread at every marker; Interlocked.Exchange pairs with the watcher's
        /// Interlocked.Read on _since.
        /// </summary>
        private static void Mark(string name)
        {
            _phase = name;
            Interlocked.Exchange(ref _since, Stopwatch.GetTimestamp());
        }

        private static void Watch()
        {
            long watchedSince = 0L;
            double nextReport = Stall;
            int collectionsAtStart = 0;
            long callsAtLast = 0L;
            long dispatchedAtLast = 0L;
            while (true)
            {
                // Checks once per second, so each report comes up to a second after its threshold.
                Thread.Sleep(1000);
                // Catching inside the loop keeps any error from ending the watcher thread.
                try
                {
                    long since = Interlocked.Read(ref _since);
                    // No marker has run yet, so there is nothing to measure.
                    if (since == 0L)
                    {
                        continue;
                    }
                    double stuck = (Stopwatch.GetTimestamp() - since) / (double)Stopwatch.Frequency;
                    // Progress since the last check ends any tracked hang and rearms the 10-second
                    // threshold.
                    if (stuck < Stall)
                    {
                        watchedSince = 0L;
                        nextReport = Stall;
                        continue;
                    }
                    // A new since value means a new hang. The GC count is measured from here for
                    // the whole hang, while the call counters are reset after each report; the
                    // first report comes in this same pass, so its call deltas are near zero.
                    if (watchedSince != since)
                    {
                        watchedSince = since;
                        nextReport = Stall;
                        collectionsAtStart = GC.CollectionCount(0);
                        callsAtLast = Interlocked.Read(ref _calls);
                        dispatchedAtLast = Interlocked.Read(ref _dispatched);
                    }
                    if (stuck < nextReport)
                    {
                        continue;
                    }
                    // Example: a first report at 10.4 s stuck sets the next for 40.4 s, and the
                    // one after that 30 seconds past whenever that report ran.
                    nextReport = stuck + Again;
                    long calls = Interlocked.Read(ref _calls);
                    // _script and the stack show what the main thread is inside at this moment;
                    // each part is left out of the line when it is null.
                    string script = _script;
                    string stack = Stack();
                    long dispatched = Interlocked.Read(ref _dispatched);
                    Plugin.Log.LogWarning(string.Format("{0} Main thread stuck for {1:F0}s in '{2}'", Tag, stuck, _phase)
                        + (script != null ? string.Format(" (FixedUpdate of {0} running, {1} FixedUpdate calls since the last line)", script, calls - callsAtLast) : "")
                        + (stack != null ? string.Format(" [inside {0}; {1} tracked calls since the last line]", stack, dispatched - dispatchedAtLast) : "")
                        + string.Format(": {0} garbage collections meanwhile, managed {1} MB, ", GC.CollectionCount(0) - collectionsAtStart, GC.GetTotalMemory(false) / 1048576L)
                        + FinalAscentMemory.Line() + ".");
                    callsAtLast = calls;
                    dispatchedAtLast = dispatched;
                }
                catch (Exception)
                {
                }
            }
        }
    }

    internal static partial class FinalAscentMemory
    {
        /// <summary>
        /// Windows process and system memory queries; where kernel32 is not available the calls
        /// throw, and Line catches that.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess")]
        private static extern nint GetCurrentProcess();

        [DllImport("kernel32.dll", EntryPoint = "K32GetProcessMemoryInfo")]
        private static extern bool GetProcessMemoryInfo(nint process, out Counters counters, uint size);

        [DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx")]
        private static extern bool GlobalMemoryStatusEx(ref Status status);

        /// <summary>
        /// Builds the memory part of a stall warning in MB, dividing bytes by 1048576. The peak
        /// shown is PeakPagefileUsage, and commit used is total page file minus available page
        /// file.
        /// </summary>
        internal static string Line()
        {
            try
            {
                if (!GetProcessMemoryInfo(GetCurrentProcess(), out Counters counters, (uint)Marshal.SizeOf(typeof(Counters))))
                {
                    return "process memory not readable";
                }
                // dwLength must hold the struct size before GlobalMemoryStatusEx is called.
                Status status = new Status { dwLength = (uint)Marshal.SizeOf(typeof(Status)) };
                GlobalMemoryStatusEx(ref status);
                return string.Format("private {0} MB (peak {1}), working set ", (ulong)counters.PrivateUsage / 1048576ul, (ulong)counters.PeakPagefileUsage / 1048576ul)
                    + string.Format("{0} MB, page faults {1}, system RAM free {2} of ", (ulong)counters.WorkingSetSize / 1048576ul, counters.PageFaultCount, status.ullAvailPhys / 1048576ul)
                    + string.Format("{0} MB, commit {1} of {2} MB", status.ullTotalPhys / 1048576ul, (status.ullTotalPageFile - status.ullAvailPageFile) / 1048576ul, status.ullTotalPageFile / 1048576ul);
            }
            catch (Exception failure)
            {
                return "process memory not readable (" + failure.GetType().Name + ")";
            }
        }

        /// <summary>
        /// Field order and pointer-sized fields follow the native PROCESS_MEMORY_COUNTERS_EX
        /// layout, with PrivateUsage last. The size passed comes from Marshal.SizeOf, so reordering
        /// or removing fields breaks the call.
        /// </summary>
        private struct Counters
        {
            public uint cb;
            public uint PageFaultCount;
            public nuint PeakWorkingSetSize;
            public nuint WorkingSetSize;
            public nuint QuotaPeakPagedPoolUsage;
            public nuint QuotaPagedPoolUsage;
            public nuint QuotaPeakNonPagedPoolUsage;
            public nuint QuotaNonPagedPoolUsage;
            public nuint PagefileUsage;
            public nuint PeakPagefileUsage;
            public nuint PrivateUsage;
        }

        /// <summary>
        /// Mirrors MEMORYSTATUSEX field by field; Line reads only the physical and page file
        /// figures.
        /// </summary>
        private struct Status
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }
    }
}
