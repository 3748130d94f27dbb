using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent;

/// The clean-up at the end of a run.
///
/// Once armed with the island scene, the next active-scene change to the Airport or
/// Title scene (or any scene after the island was unloaded) aborts a running light
/// bake, restores the night shaders and releases the run's caches: scene scan,
/// foliage twins, far thinning, canopy copies, gloom floor materials, lagoon meshes,
/// notes and the delivery state. The memory figures are logged afterwards.
internal static class FinalAscentRunEnd
{
    private const string Tag = "[FinalAscent]";

    /// <summary>
    /// Field order and types follow Windows' extended process memory counters; cb carries the
    /// struct size.
    /// </summary>
    private struct Counters
    {
        public uint cb;
        public uint PageFaultCount;
        public UIntPtr PeakWorkingSetSize;
        public UIntPtr WorkingSetSize;
        public UIntPtr QuotaPeakPagedPoolUsage;
        public UIntPtr QuotaPagedPoolUsage;
        public UIntPtr QuotaPeakNonPagedPoolUsage;
        public UIntPtr QuotaNonPagedPoolUsage;
        public UIntPtr PagefileUsage;
        public UIntPtr PeakPagefileUsage;
        public UIntPtr PrivateUsage;
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", EntryPoint = "K32GetProcessMemoryInfo")]
    private static extern bool GetProcessMemoryInfo(IntPtr process, out Counters counters, uint size);

    private static bool _installed;
    private static bool _armed;
    private static Scene _island;
    private static bool _unreadable;

    internal static void Install()
    {
        // A second Install would subscribe twice and clean up twice.
        if (_installed)
        {
            return;
        }
        _installed = true;
        SceneManager.activeSceneChanged += Changed;
    }

    /// A run started on the island: the clean-up is armed and the night shaders are released from hold.
    internal static void Arm(Scene island)
    {
        _island = island;
        _armed = true;
        FinalAscentNightShaders.Unhold();
    }

    /// Private working set of the game process, 0 when unreadable (never bogus sizes).
    internal static float PrivateMb()
    {
        if (_unreadable)
        {
            return 0;
        }
        try
        {
            // The struct size is passed as cb so Windows knows which counter layout to fill.
            if (GetProcessMemoryInfo(GetCurrentProcess(), out Counters counters, (uint)Marshal.SizeOf(typeof(Counters))))
            {
                // Bytes to MB: 2147483648 bytes give 2048 MB.
                return counters.PrivateUsage.ToUInt64() / 1048576f;
            }
        }
        catch (Exception)
        {
            // After one failure, for example without kernel32, the call is never tried again and 0
            // is returned.
            _unreadable = true;
        }
        return 0;
    }

    private static void Changed(Scene was, Scene now)
    {
        // Memo prune on every scene change: destroyed sound/banner and water fit entries go.
        int memo = Safe("memo prune", () => FinalAscentRiseSound.Prune() + FinalAscentWaterFit.Prune());
        // The chain notes every scene change with the current private memory.
        FinalAscentChain.NoteScene(FinalAscentChain.Held(PrivateMb()));
        // Nothing happens while unarmed or when the island becomes active again.
        if (!_armed || now.handle == _island.handle)
        {
            return;
        }
        // Another scene while the island is still loaded is not the run end;
        // the clean-up stays armed.
        if (now.name != "Airport" && now.name != "Title" && _island.isLoaded)
        {
            return;
        }
        // Disarmed before the release, so later scene changes do not release again until the next
        // Arm.
        _armed = false;
        Release(now.name, memo);
    }

    private static void Release(string now, int pruned)
    {
        Stopwatch watch = Stopwatch.StartNew();

        // The light bake is aborted first, before anything it works on is released.
        int abort = Safe("light", () =>
        {
            // Read before Abort and Reset, which may end the bake and change what these report.
            bool baking = FinalAscentLight.Baking || FinalAscentLightChunks.Running;
            bool chunks = FinalAscentLightChunks.Abort();
            FinalAscentLight.Reset();
            // 1 when a bake or chunk job was running or was aborted, otherwise 0.
            return !(baking || chunks) ? 0 : 1;
        });
        int night = Safe("night shaders", FinalAscentNightShaders.Release);

        // Each step runs in its own Safe, so one failing step does not skip the rest.
        Safe("scene scan", () =>
        {
            FinalAscentSceneScan.Forget();
            return 0;
        });
        int foliage = Safe("foliage twins", FinalAscentNadirFoliage.Forget);
        int far = Safe("far thinning", FinalAscentFarThin.Forget);
        int canopy = Safe("rest canopy", FinalAscentGrow.ForgetRestLooks);
        int gloom = Safe("gloom floor", FinalAscentGrow.ForgetGloomUv);
        int lagoon = Safe("lagoon meshes", FinalAscentGrow.ForgetFlatMeshes);
        int notes = Safe("notes", () => FinalAscentCitadelFooting.PruneBirths() + FinalAscentStartDecor.Prune());
        Safe("delivery", () =>
        {
            FinalAscentDelivery.ForgetRun();
            return 0;
        });

        // Memory is measured after the release, so the figures show what is left.
        Plugin.Log.LogInfo($"{Tag} Run end ('{now}' loaded): bake aborted {abort}, night materials restored {night}, foliage twins "
            + $"destroyed {foliage}, far-thin stages/materials {far}, canopy copies destroyed {canopy}, "
            + $"lagoon meshes destroyed {lagoon}, gloom floor materials {gloom}, notes {notes + pruned}, "
            + $"{watch.Elapsed.TotalMilliseconds:F0} ms; "
            + $"private {PrivateMb():F0} MB, Unity reserved {Profiler.GetTotalReservedMemoryLong() / 1048576} MB, "
            + $"Mono {Profiler.GetMonoUsedSizeLong() / 1048576}/"
            + $"{Profiler.GetMonoHeapSizeLong() / 1048576} MB.");
    }

    /// <summary>
    /// Returns -1 for a failed step and logs it; the count in the log then shows the failure.
    /// </summary>
    private static int Safe(string step, Func<int> run)
    {
        try
        {
            return run();
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning($"{Tag} Run end: {step} failed - {exception.GetType().Name}: {exception.Message}");
            return -1;
        }
    }
}
