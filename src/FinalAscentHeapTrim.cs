/*
 * Trims memory at the end of a build. Each cache-dropping step runs through Drop, which records
 * its name and count, or logs and skips the step if it throws. One full collection then runs, and
 * a single log line reports the drops and the Mono heap before and after. The last four drops run
 * only while FinalAscentDelivery.Holding is true; otherwise the log notes that their inputs are
 * kept. Finally FinalAscentSafeGc.Rebase makes the run-time collector measure growth from this
 * freshly collected heap.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Profiling;


namespace TrueFinalAscent;

internal static class FinalAscentHeapTrim
{
    private const string Tag = "[FinalAscent]";

    // At build end: drops caches that are no longer needed, runs one full collection and logs
    // what it freed.
    internal static void AtBuildEnd()
    {
        var usedBefore = Profiler.GetMonoUsedSizeLong();
        var dropped = new List<string>();

        Drop(dropped, "unpack lookups", FinalAscentDelivery.TrimLookups);
        Drop(dropped, "spawner offset memo", FinalAscentWorld.TrimCache);

        // The remaining books are only dropped while the package is held.
        var holding = FinalAscentDelivery.Holding;
        if (holding)
        {
            Drop(dropped, "delivered sections", FinalAscentDelivery.TrimForHolder);
            Drop(dropped, "clear books", FinalAscentGeneration.ForgetCleared);
            Drop(dropped, "swamp heightmaps", FinalAscentHeightmap.ForgetBuilt);
            // Release returns nothing, so the lambda reports -1, which Drop logs as the bare name
            // without a count.
            Drop(dropped, "paint records", () => { FinalAscentPaint.Release(); return -1; });
        }

        if (Plugin.Diagnosing)
        {
            FinalAscentHeapCensus.Run();
        }

        // Measured again after the drops and the optional census, so the log separates memory used
        // before any trimming, just before the collection, and after it.
        var monoBefore = Profiler.GetMonoUsedSizeLong();
        var totalBefore = GC.GetTotalMemory(false);
        // Subtracted from the count after the call to give how many collections GC.Collect
        // registered.
        var countedBefore = GC.CollectionCount(0);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        try { GC.Collect(); }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning($"{Tag} Heap trim: collection failed ({exception.GetType().Name}: {exception.Message}).");
        }

        watch.Stop();
        var monoAfter = Profiler.GetMonoUsedSizeLong();
        var totalAfter = GC.GetTotalMemory(false);

        Plugin.Log.LogInfo($"{Tag} Heap trim at build end: dropped " +
                           $"{(dropped.Count > 0 ? string.Join(", ", dropped) : "nothing")}" +
                           $"{(holding ? "" : " (package not held: re-serialization inputs kept)")}; one full GC took " +
                           $"{watch.Elapsed.TotalMilliseconds:F0} ms ({GC.CollectionCount(0) - countedBefore} counted), Mono used {Mb(usedBefore)} MB " +
                           $"-> {Mb(monoBefore)} before the GC -> {Mb(monoAfter)} MB live after it, heap {Mb(Profiler.GetMonoHeapSizeLong())} MB; " +
                           $"GC.GetTotalMemory {Mb(totalBefore)} -> {Mb(totalAfter)} MB. " +
                           "Every automatic GC while playing marks about this live heap.");

        FinalAscentSafeGc.Rebase();
    }

    /// <summary>
    /// Integer division truncates, so 1.9 MB is shown as 1.
    /// </summary>
    private static long Mb(long bytes) => bytes / (1024 * 1024);

    // A failing step is logged and skipped; it must not take the build-end flow down with it.
    private static void Drop(List<string> dropped, string name, Func<int> step)
    {
        try
        {
            var count = step();
            dropped.Add(count >= 0 ? $"{name} {count}" : name);
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning($"[FinalAscent] Heap trim: '{name}' failed ({exception.GetType().Name}: {exception.Message}) - kept.");
        }
    }
}
