using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;

namespace TrueFinalAscent;

/// <summary>Which scripts use the frame when one runs long.
///
/// Times every Update, LateUpdate, FixedUpdate and OnGUI method declared by MonoBehaviours outside engine and library assemblies,
/// every tick dispatcher declared in plugin assemblies, and every coroutine step.
/// Only calls on the main thread are timed; a long frame then gets a "Hitch blame" line naming the costliest of them.</summary>
internal static class FinalAscentHitchBlame
{
    private static readonly string[] Kinds = { "Update", "LateUpdate", "FixedUpdate", "OnGUI" };
    private static readonly HashSet<string> Dispatched = new()
    {
        "OnTick", "OnFixedTick", "Tick", "FixedTick",
        "Frame", "OnUpdate", "OnLateUpdate",
    };
    private static readonly string[] Skipped =
    {
        "System", "mscorlib", "netstandard", "Mono.", "Microsoft.",
        "UnityEngine", "Unity.", "BepInEx", "0Harmony", "HarmonyX", "MonoMod", "MonoDetour", "Newtonsoft", "Sirenix",
    };
    private const string Tag = "[FinalAscent]";
    private const string HarmonyId = "tfa.hitchblame";

    // Milliseconds of patching or unpatching work done per frame.
    private const double Budget = 6.0;
    /// <summary>The floor a row is listed at in "Hitch blame", in milliseconds.</summary>
    internal const double ShowMs = 0.5;

    // What a timed thing is: a MonoBehaviour callback, a plugin tick method, or a coroutine step.
    private const byte Script = 0;
    private const byte Inside = 1;
    private const byte Coroutine = 2;

    private static Harmony _harmony;
    private static HarmonyMethod _enter;
    private static HarmonyMethod[] _leave;
    private static HarmonyMethod _leaveInside;
    private static string _pluginPath;
    private static bool _installing;
    private static bool _told;
    private static int _patched;
    private static int _failed;
    private static int _inside;
    private static double _patchMs;
    private static int _patchFrames;

    // Assemblies waiting to be scanned, methods waiting to be patched, and the methods patched or taken off again.
    private static readonly Queue<Assembly> Scan = new();
    private static readonly Queue<Target> Pending = new();
    private static readonly HashSet<MethodInfo> Done = new();
    private static readonly List<Target> Patched = new();
    private static readonly List<Target> Unpatched = new();
    private static MethodInfo _coroutines;
    private static bool _removing;
    private static bool _driving;
    private static bool _stepping;
    private static int _removedCount;
    private static int _removeFrames;
    private static double _removeMs;
    private static long _stepTicks;

    // Timing is switched off between runs while the hooks may stay in place.
    private static bool _on;
    private static int _main = -1;

    internal static void Begin()
    {
        // Only calls on this thread are timed.
        _main = Thread.CurrentThread.ManagedThreadId;
        _on = true;
        _stepTicks = 0;
        if (_harmony != null)
        {
            // Patches still in Patched stay in place; only those already taken off need patching
            // again, and the coroutine hook is the first thing removal takes off.
            if (_removing)
            {
                // Switched back on before removal finished: patch again whatever was already taken off.
                _removing = false;
                if (_coroutines == null) HookCoroutines();
                foreach (Target one in Unpatched) Pending.Enqueue(one);
                Unpatched.Clear();
                _told = true;
            }
            // With nothing left to scan or patch, the step driver is not added.
            _installing = Scan.Count > 0 || Pending.Count > 0;
            Drive(_installing);
            return;
        }
        try
        {
            _harmony = new Harmony(HarmonyId);
            _enter = new HarmonyMethod(AccessTools.Method(typeof(FinalAscentHitchBlame), nameof(Enter)));
            _leave = new[]
            {
                new HarmonyMethod(AccessTools.Method(typeof(FinalAscentHitchBlame), nameof(LeaveUpdate))),
                new HarmonyMethod(AccessTools.Method(typeof(FinalAscentHitchBlame), nameof(LeaveLate))),
                new HarmonyMethod(AccessTools.Method(typeof(FinalAscentHitchBlame), nameof(LeaveFixed))),
                new HarmonyMethod(AccessTools.Method(typeof(FinalAscentHitchBlame), nameof(LeaveGui))),
            };
            _leaveInside = new HarmonyMethod(AccessTools.Method(typeof(FinalAscentHitchBlame), nameof(LeaveInside)));
            _pluginPath = Path.GetFullPath(Paths.PluginPath);
            // Every assembly loaded so far that is not engine or library code is scanned, one per frame.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                if (Candidate(assembly)) Scan.Enqueue(assembly);
            HookCoroutines();
            _installing = true;
            _told = false;
            Drive(true);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[FinalAscent] Hitch blame not installed ({(ex.InnerException ?? ex).Message}); long frames name no scripts.");
            // Any patches applied before the failure are taken off and all state is reset.
            RemoveNow();
        }
    }

    /// <summary>Switches the timers off and clears this frame's totals.
    /// With remove, the patches are taken off a few at a time over the following frames.</summary>
    internal static void End(bool remove)
    {
        _on = false;
        // Totals from the part of a frame before switching off are dropped so the next run starts
        // clean.
        FrameEnd();
        // Without remove, or with removal already running, the patches stay and only timing stops.
        if (!remove || _harmony == null || _removing) return;
        _installing = false;
        _removing = true;
        _removedCount = 0;
        _removeMs = 0;
        _removeFrames = 0;
        Drive(true);
    }

    private static void RemoveNow()
    {
        try { _harmony?.UnpatchSelf(); } catch (Exception ex) { Plugin.Log.LogWarning($"[FinalAscent] Hitch blame: removing the timers failed: {ex.Message}"); }
        Clear();
    }

    private static void Clear()
    {
        _harmony = null;
        _installing = false;
        _removing = false;
        Scan.Clear(); Pending.Clear(); Done.Clear(); Patched.Clear(); Unpatched.Clear();
        _inside = _failed = _patched = 0;
        _coroutines = null;
        _patchMs = 0;
        _patchFrames = 0;
        // Clear can run from inside Step; Drive then asks the helper to take the driver out next
        // frame.
        Drive(false);
    }

    /// <summary>The current stage while installing or removing; null otherwise.</summary>
    internal static string State =>
        _installing ? $"installing, {_patched + _inside} timed so far"
        : _removing ? $"removing, {Patched.Count} left" : null;

    /// <summary>True while the timers are in, installing or not.</summary>
    internal static bool Installed => _harmony != null;

    /// <summary>Stopwatch ticks spent in the install and remove steps since the last call.</summary>
    internal static long TakeStepTicks()
    {
        long value = _stepTicks;
        _stepTicks = 0;
        return value;
    }

    // The step driver is a system appended to EarlyUpdate in the player loop, present only while patching or unpatching is pending.

    /// <summary>Adds or removes the step driver in the player loop.</summary>
    private static void Drive(bool want)
    {
        if (want == _driving) return;
        // While Step runs, the player loop is not rebuilt; the helper object removes the driver on
        // the next frame.
        if (!want && _stepping)
        {
            // The player loop is not changed from inside its own system: a helper removes the driver next frame.
            FinalAscentHitchBlameDrop.Ask();
            return;
        }
        try
        {
            PlayerLoopSystem root = PlayerLoop.GetCurrentPlayerLoop();
            if (root.subSystemList == null) return;
            for (int i = 0; i < root.subSystemList.Length; i++)
            {
                PlayerLoopSystem sub = root.subSystemList[i];
                if (sub.type != typeof(UnityEngine.PlayerLoop.EarlyUpdate) || sub.subSystemList == null) continue;
                var list = new List<PlayerLoopSystem>(sub.subSystemList.Length + 1);
                foreach (PlayerLoopSystem child in sub.subSystemList)
                    if (child.type != typeof(FinalAscentHitchBlame)) list.Add(child);
                if (want) list.Add(new PlayerLoopSystem { type = typeof(FinalAscentHitchBlame), updateDelegate = Step });
                sub.subSystemList = list.ToArray();
                root.subSystemList[i] = sub;
                PlayerLoop.SetPlayerLoop(root);
                // _driving changes only after SetPlayerLoop succeeds; if EarlyUpdate is not found,
                // nothing changes.
                _driving = want;
                return;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[FinalAscent] Hitch blame: step driver {(want ? "not added" : "not removed")} ({ex.Message}).");
        }
    }

    /// <summary>Removes the step driver once no install or remove work is left.</summary>
    internal static void DropIdle()
    {
        if (!_installing && !_removing) Drive(false);
    }

    private static void Step()
    {
        Stopwatch watch = Stopwatch.StartNew();
        _stepping = true;
        try
        {
            // Removal goes before install, so a removal that has begun is never mixed with install
            // work in the same frame.
            if (_removing) RemoveStep(watch);
            else if (_installing && _harmony != null) InstallStep(watch);
            else Drive(false);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[FinalAscent] Hitch blame step failed ({ex.Message}); timers removed at once.");
            RemoveNow();
        }
        finally { _stepping = false; }
        // The step time is added even when the step failed.
        _stepTicks += watch.ElapsedTicks;
    }

    // One assembly is scanned per frame; once all are scanned, methods are patched until the budget is spent. The rest waits for the next frame.
    private static void InstallStep(Stopwatch watch)
    {
        _patchFrames++;
        // This loop never runs more than once: one assembly per frame, and no patching in a frame
        // that scanned.
        while (Scan.Count > 0)
        {
            Collect(Scan.Dequeue());
            _patchMs += watch.Elapsed.TotalMilliseconds;
            return;
        }
        // The budget is checked before each patch, so one frame can overrun it by at most one
        // patch; at least one patch runs if any is pending.
        while (Pending.Count > 0 && watch.Elapsed.TotalMilliseconds < Budget)
        {
            Target method = Pending.Dequeue();
            try
            {
                // Kind -1 marks a plugin tick method and takes the shared postfix; 0 to 3 index
                // _leave in the same order as Kinds.
                _harmony.Patch(method.Method, prefix: _enter, postfix: method.Kind < 0 ? _leaveInside : _leave[method.Kind]);
                Patched.Add(method);
                if (method.Kind < 0) _inside++; else _patched++;
            }
            catch (Exception) { _failed++; }
        }
        _patchMs += watch.Elapsed.TotalMilliseconds;
        // Patching continues next frame until Pending is empty; only then is the install done.
        if (Pending.Count > 0) return;
        _installing = false;
        // The ready line is logged once per install; a switch back on during removal sets _told,
        // so it is not logged again.
        if (!_told)
        {
            _told = true;
            Plugin.Log.LogInfo($"{Tag} Hitch blame ready: {_patched} Update/LateUpdate/FixedUpdate/OnGUI methods and {_inside} " +
                $"plugin tick methods timed, coroutine steps {(_coroutines != null ? "timed" : "not timed")}, {_failed} refused; " +
                $"{_patchMs:F0} ms of patching over {_patchFrames} frames. Frames from {50:F0} ms get a 'Hitch blame' line.");
        }
    }

    private static void RemoveStep(Stopwatch watch)
    {
        _removeFrames++;
        if (_coroutines != null)
        {
            // The coroutine hook comes off on the first removal frame, whatever the budget.
            _harmony.Unpatch(_coroutines, HarmonyPatchType.All, HarmonyId);
            _coroutines = null;
            _removedCount++;
        }
        while (Patched.Count > 0 && watch.Elapsed.TotalMilliseconds < Budget)
        {
            // Patches come off newest first, so a switch back on re-queues them from Unpatched in
            // that order.
            Target method = Patched[^1];
            Patched.RemoveAt(Patched.Count - 1);
            // A failed unpatch still counts the method as taken off, so removal always finishes.
            try { _harmony.Unpatch(method.Method, HarmonyPatchType.All, HarmonyId); } catch (Exception) { }
            Unpatched.Add(method);
            _removedCount++;
        }
        _removeMs += watch.Elapsed.TotalMilliseconds;
        if (Patched.Count == 0)
        {
            Plugin.Log.LogInfo($"{Tag} Hitch blame off: {_removedCount} timed methods removed over {_removeFrames} frames " +
                $"({_removeMs:F0} ms of unpatching).");
            Clear();
        }
    }

    private static void Collect(Assembly assembly)
    {
        // An assembly that loads only in part still yields the types that did load.
        Type[] types;
        try { types = assembly.GetTypes(); }
        catch (ReflectionTypeLoadException loaded) { types = loaded.Types; }
        catch (Exception) { return; }
        bool plugged = Plugged(assembly);
        foreach (Type type in types)
        {
            // Open generic types cannot be patched; this class is skipped so its own hooks are not
            // timed.
            if (type == null || type.ContainsGenericParameters || type == typeof(FinalAscentHitchBlame)) continue;
            bool behaviour;
            try { behaviour = typeof(MonoBehaviour).IsAssignableFrom(type); }
            catch (Exception) { continue; }
            if (behaviour)
            {
                for (int i = 0; i < Kinds.Length; i++)
                    Queue(SafeMethod(type, Kinds[i], BindingFlags.Instance | BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic), i);
            }
            // Compiler-generated types, whose names hold '<', are skipped for tick methods.
            if (plugged && !type.Name.Contains('<'))
            {
                // Tick dispatchers of plugin assemblies, instance or static, of any visibility.
                MethodInfo[] methods;
                try
                {
                    methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                }
                catch (Exception) { continue; }
                foreach (MethodInfo method in methods)
                    if (Dispatched.Contains(method.Name) && method.GetParameters().Length == 0) Queue(method, -1);
            }
        }
    }

    private static MethodInfo SafeMethod(Type type, string name, BindingFlags flags)
    {
        // Only the parameterless overload is looked up, as the callbacks are named in Kinds.
        try { return type.GetMethod(name, flags, null, Type.EmptyTypes, null); }
        catch (Exception) { return null; }
    }

    private static void Queue(MethodInfo method, int kind)
    {
        if (method == null || method.IsAbstract || method.ContainsGenericParameters ||
            method.ReturnType != typeof(void) || !Done.Add(method)) return;
        // Methods with no managed body are skipped.
        try { if (method.GetMethodBody() == null) return; } // methods without a managed body are not patched
        catch (Exception) { return; }
        Pending.Enqueue(new Target { Method = method, Kind = kind });
    }

    private static bool Candidate(Assembly assembly)
    {
        if (assembly.IsDynamic) return false;
        string name = assembly.GetName().Name ?? "";
        foreach (string prefix in Skipped)
            if (name.StartsWith(prefix, StringComparison.Ordinal)) return false;
        return true;
    }

    private static bool Plugged(Assembly assembly)
    {
        try
        {
            string location = assembly.Location;
            // An assembly loaded from memory has an empty location and is never a plugin assembly.
            return !string.IsNullOrEmpty(location) && _pluginPath != null &&
                Path.GetFullPath(location).StartsWith(_pluginPath, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception) { return false; }
    }

    # region Coroutine steps

    // SetupCoroutine.InvokeMoveNext runs one coroutine step; steps are grouped by the enumerator's type.

    private struct Target
    {
        internal MethodInfo Method;
        internal int Kind;
    }

    private static void HookCoroutines()
    {
        try
        {
            MethodInfo method = AccessTools.Method("UnityEngine.SetupCoroutine:InvokeMoveNext");
            // If the engine has no such method, coroutine steps are not timed and installation
            // goes on.
            if (method == null) return;
            _harmony.Patch(method, prefix: _enter, postfix: new HarmonyMethod(AccessTools.Method(typeof(FinalAscentHitchBlame), nameof(LeaveCoroutine))));
            _coroutines = method;
        }
        catch (Exception ex) { Plugin.Log.LogInfo($"[FinalAscent] Hitch blame: coroutine steps not timed ({(ex.InnerException ?? ex).Message})."); }
    }

    /// <summary>Prefix of every timed method: the start timestamp, or 0 when timing is off or the call is not on the main thread.</summary>
    private static void Enter(out long __state)
    {
        // A zero start tells every postfix to skip the call, so calls made off the main thread or
        // while timing is off add nothing.
        __state = _on && Thread.CurrentThread.ManagedThreadId == _main ? Stopwatch.GetTimestamp() : 0;
    }

    // One postfix per callback kind.
    private static void LeaveUpdate(object __instance, long __state) => LeaveScript(0, __instance, __state);
    private static void LeaveLate(object __instance, long __state) => LeaveScript(1, __instance, __state);
    private static void LeaveFixed(object __instance, long __state) => LeaveScript(2, __instance, __state);
    private static void LeaveGui(object __instance, long __state) => LeaveScript(3, __instance, __state);

    private static void LeaveScript(int kind, object instance, long start)
    {
        // A zero start means Enter decided not to time this call.
        if (start == 0 || instance == null) return;
        long took = Stopwatch.GetTimestamp() - start;
        Type type = instance.GetType();
        Dictionary<Type, int> ids = ScriptIds[kind];
        if (!ids.TryGetValue(type, out int id))
        {
            id = NewScript(kind, type);
            // A failed label keeps no id, so the same type is tried again on its next call.
            if (id < 0) return;
            ids[type] = id;
        }
        Add(id, took);
    }

    // Tick methods are keyed by the original method.
    private static void LeaveInside(MethodBase __originalMethod, long __state)
    {
        if (__state == 0 || __originalMethod == null) return;
        long took = Stopwatch.GetTimestamp() - __state;
        if (!InsideIds.TryGetValue(__originalMethod, out int id))
        {
            id = NewInside(__originalMethod);
            if (id < 0) return;
            InsideIds[__originalMethod] = id;
        }
        Add(id, took);
    }

    private static void LeaveCoroutine(object __0, long __state)
    {
        if (__state == 0 || __0 == null) return;
        long took = Stopwatch.GetTimestamp() - __state;
        Type type = __0.GetType();
        if (!CoroutineIds.TryGetValue(type, out int id))
        {
            id = NewCoroutine(type);
            if (id < 0) return;
            CoroutineIds[type] = id;
        }
        Add(id, took);
    }

    private static string Name(Type type)
    {
        string name = type.FullName ?? type.Name;
        // Types in this mod's own namespace are listed without the "TrueFinalAscent." prefix.
        return name.StartsWith("TrueFinalAscent.", StringComparison.Ordinal) ? name.Substring("TrueFinalAscent.".Length) : name;
    }

    private static string Origin(Type type)
    {
        string assembly = type.Assembly.GetName().Name;
        // Scripts from the game assembly get no suffix; others name their assembly in brackets.
        return assembly == "Assembly-CSharp" ? "" : " [" + assembly + "]";
    }

    private static int NewScript(int kind, Type type)
    {
        try { return NewEntry(Name(type) + "." + Kinds[kind] + Origin(type), Script); } catch (Exception) { return -1; }
    }

    private static int NewInside(MethodBase method)
    {
        try
        {
            Type declaring = method.DeclaringType;
            return NewEntry((declaring != null ? Name(declaring) + "." : "") + method.Name + (declaring != null ? Origin(declaring) : ""), Inside);
        }
        catch (Exception) { return -1; }
    }

    private static int NewCoroutine(Type type)
    {
        try { return NewEntry(CoroutineLabel(type.FullName ?? type.Name) + Origin(type), Coroutine); } catch (Exception) { return -1; }
    }

    // The rows: label, group, ticks and calls this frame; _touched lists the rows that ran this frame.
    // The arrays grow together and are never shrunk.
    private static readonly List<string> Labels = new();
    private static byte[] _group = new byte[256];
    private static long[] _ticks = new long[256];
    private static int[] _calls = new int[256];
    private static int[] _touched = new int[256];
    private static int _touchedCount;
    private static readonly Dictionary<Type, int>[] ScriptIds = { new(), new(), new(), new() };
    private static readonly Dictionary<MethodBase, int> InsideIds = new();
    private static readonly Dictionary<Type, int> CoroutineIds = new();

    private static int NewEntry(string label, byte group)
    {
        // The arrays grow with Labels.
        int id = Labels.Count;
        Labels.Add(label);
        if (id >= _ticks.Length)
        {
            // Doubling keeps the four arrays the same length; a new id is never more than one past
            // the end, so a single doubling always fits it.
            int size = _ticks.Length * 2;
            Array.Resize(ref _ticks, size);
            Array.Resize(ref _calls, size);
            Array.Resize(ref _group, size);
            Array.Resize(ref _touched, size);
        }
        _group[id] = group;
        return id;
    }

    private static void Add(int id, long took)
    {
        // Only the first call of a row in a frame adds it to _touched, so each row appears there
        // once and FrameEnd resets only rows that ran.
        if (_calls[id]++ == 0) _touched[_touchedCount++] = id;
        _ticks[id] += took;
    }

    /// <summary>Resets this frame's totals.</summary>
    internal static void FrameEnd()
    {
        for (int i = 0; i < _touchedCount; i++)
        {
            int id = _touched[i];
            _ticks[id] = 0;
            _calls[id] = 0;
        }
        _touchedCount = 0;
    }

    /// <summary>This frame's "Hitch blame" line, or "scripts not timed" when the timers are not installed.</summary>
    internal static string Report()
    {
        if (_harmony == null) return "scripts not timed";
        // With ShowMs 0.5 and a 10,000,000 Hz Stopwatch, rows under 5,000 ticks are not listed.
        long show = (long)(ShowMs * Stopwatch.Frequency / 1000);
        var line = new StringBuilder();
        Part(line, "scripts", Script, most: 5, show);
        Part(line, "inside", Inside, most: 4, show);
        Part(line, "coroutines", Coroutine, most: 3, show);
        if (_installing) line.Append(" (").Append(State).Append(')');
        return line.ToString();
    }

    private static void Part(StringBuilder line, string title, byte group, int most, long show)
    {
        long total = 0;
        int calls = 0;
        for (int i = 0; i < _touchedCount; i++)
        {
            int id = _touched[i];
            if (_group[id] != group) continue;
            total += _ticks[id];
            calls += _calls[id];
        }
        // Each group always writes its total, even at 0.0 ms, so the three parts keep a fixed
        // order.
        if (line.Length > 0) line.Append("; ");
        line.Append(title).Append(' ').Append(Ms(total)).Append(" ms in ").Append(calls).Append(" calls");
        List<int> ran = Top(_ticks, _group, _touched, _touchedCount, group, most, show);
        if (ran.Count == 0) return;
        line.Append(": ");
        for (int i = 0; i < ran.Count; i++)
        {
            int id = ran[i];
            line.Append(i > 0 ? ", " : "").Append(Labels[id]).Append(' ').Append(Ms(_ticks[id])).Append(" (").Append(_calls[id]).Append(')');
        }
    }

    /// <summary>
    /// With a 10,000,000 Hz Stopwatch, 25,000 ticks prints as "2.5".
    /// </summary>
    private static string Ms(long ticks) => (ticks * 1000.0 / Stopwatch.Frequency).ToString("F1");

    /// <summary>At most <paramref name="most"/> rows of one group that reach <paramref name="least"/> ticks, most ticks first;
    /// a tie goes to the lower row id.</summary>
    internal static List<int> Top(long[] ticks, byte[] group, int[] touched, int count, byte want, int most, long least)
    {
        var best = new List<int>(most + 1);
        for (int t = 0; t < count; t++)
        {
            int id = touched[t];
            if (group[id] != want || ticks[id] < least) continue;
            int i = best.Count;
            while (i > 0 && (ticks[best[i - 1]] < ticks[id] || ticks[best[i - 1]] == ticks[id] && best[i - 1] > id)) i--;
            // A row that would land at or past the last kept place cannot make the list, so it is
            // dropped without inserting.
            if (i >= most) continue;
            best.Insert(i, id);
            // The list holds at most most + 1 entries for a moment, which is why it is sized that
            // way.
            if (best.Count > most) best.RemoveAt(most);
        }
        return best;
    }
    # endregion

    /// <summary>Names a generated coroutine type as its enclosing type and method, without the "TrueFinalAscent." prefix.</summary>
    internal static string CoroutineLabel(string full)
    {
        int start = full.LastIndexOf("+<", StringComparison.Ordinal);
        int end = start >= 0 ? full.IndexOf('>', start) : -1;
        // "A+B+<Go>d__1" gives "A+B" and "Go", joined as "A+B.Go"; a name whose text between "<"
        // and ">" is empty, like "X+<>c", is kept as it stands.
        string method = start > 0 && end > start + 2 ? full.Substring(0, start) + "." + full.Substring(start + 2, end - start - 2) : full;
        return method.StartsWith("TrueFinalAscent.", StringComparison.Ordinal) ? method.Substring("TrueFinalAscent.".Length) : method;
    }

    /// <summary>Checks of the pure helpers; returns the result lines, the caller logs them.</summary>
    internal static List<string> SelfTest()
    {
        var lines = new List<string>();
        void Check(string name, string got, string want) => lines.Add((got == want ? "ok" : "FAIL") + " hitch blame " + name + ": " + got);
        var ticks = new long[] { 50, 900, 10, 900, 400, 70, 3000 };
        var group = new byte[] { Script, Script, Script, Script, Script, Inside, Coroutine };
        var touched = new[] { 4, 0, 3, 1, 2, 5, 6 };
        // Ties list the lower row id first.
        Check("top three", agu(Top(ticks, group, touched, touched.Length, Script, 3, 0)), "1,3,4");
        Check("threshold", agu(Top(ticks, group, touched, touched.Length, Script, 5, 60)), "1,3,4");
        Check("group", agu(Top(ticks, group, touched, touched.Length, Inside, 5, 0)), "5");
        Check("only touched", agu(Top(ticks, group, touched, 2, Script, 5, 0)), "4,0");
        Check("none", agu(Top(ticks, group, touched, touched.Length, Coroutine, 5, 5000)), "");
        Check("coroutine", CoroutineLabel("TrueFinalAscent.FinalAscentSegments+<Switch>d__42"), "FinalAscentSegments.Switch");
        Check("nested coroutine", CoroutineLabel("CubeX.A+B+<Go>d__1"), "CubeX.A+B.Go");
        Check("plain enumerator", CoroutineLabel("Some.Enumerator"), "Some.Enumerator");
        Check("lambda-like", CoroutineLabel("X+<>c"), "X+<>c");
        return lines;
    }

    internal static string agu(List<int> ids) => string.Join(",", ids.ConvertAll(x => x.ToString(CultureInfo.InvariantCulture)));
}

/// <summary>Removes the step driver from the player loop on the next frame, when that was asked from inside the driver itself.
/// The helper object destroys itself after its one Update.</summary>
internal sealed class FinalAscentHitchBlameDrop : MonoBehaviour
{
    private static FinalAscentHitchBlameDrop _asked;

    internal static void Ask()
    {
        // At most one helper is pending; Unity's overloaded bool test also treats a destroyed
        // helper as absent.
        if (_asked) return;
        try
        {
            var holder = new GameObject("TFA_HitchBlameDrop") { hideFlags = HideFlags.HideInHierarchy };
            // The helper survives a scene load that happens before its Update runs.
            DontDestroyOnLoad(holder);
            _asked = holder.AddComponent<FinalAscentHitchBlameDrop>();
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[FinalAscent] Hitch blame: step driver stays idle in the player loop ({ex.Message})."); }
    }

    private void Update()
    {
        // Reset first, so DropIdle can ask for a new helper if it has to.
        _asked = null;
        try { FinalAscentHitchBlame.DropIdle(); }
        finally { Destroy(gameObject); }
    }
}
