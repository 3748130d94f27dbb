/*
 * Chooses, runs and, when needed, undoes the light bake of the scene's LightVolume. StartBake
 * reads the lighting choice and tries region blocks first, which are either loaded from the store
 * or baked. Otherwise it bakes one grid through the CPU choice, a stored map, or vanilla's
 * hardware or compute bake once Attempt's budget and readable-mesh checks pass. Before the grid is
 * changed, Keep stores its spacing, offset, center, resolution and map in static fields; success
 * releases that copy, while failure restores it through Rollback. Reset must run at each run
 * start.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TrueFinalAscent;

/// <summary>
/// The light bake for the light volume. Regions are baked block by block where
/// they can be measured; otherwise one grid over the whole mountain is baked -
/// vanilla's hardware or compute bake where the machine allows it, the own CPU
/// bake (<see cref="FinalAscentLightBake"/>) otherwise. A stored map
/// (<see cref="FinalAscentLightStore"/>) is installed instead of a bake when it
/// fits. A failed bake rolls the grid back to what it was.
/// </summary>
internal static class FinalAscentLight
{
    private const string Tag = "[FinalAscent]";
    /// <summary>
    /// Ray spacing for the single-grid bake and the stored-map install; the region plan takes 7 or
    /// 8 from StartBake instead.
    /// </summary>
    internal const float BakeSpacing = 7f;

    /// <summary>
    /// Set by Keep and cleared on success or failure; Rollback restores the grid only while this is
    /// true.
    /// </summary>
    private static bool _kept;
    private static float _wasSpacing;
    private static Vector3 _wasOffset;
    private static Vector3 _wasCenter;
    /// <summary>
    /// Held as object because gridRes is read and written through reflection.
    /// </summary>
    private static object _wasRes;
    /// <summary>
    /// The texture the volume used before the bake; ReleaseKept and Reset destroy it once the
    /// volume no longer refers to it.
    /// </summary>
    private static Texture3D _wasMap;

    internal static bool Baked { get; private set; }
    internal static bool Baking
    {
        // Also reports true while the region bake is busy, so callers check one flag for both
        // paths.
        get => _baking || FinalAscentLightRegions.Busy;
        private set => _baking = value;
    }

    private static void Keep(LightVolume volume)
    {
        _wasMap = volume.lightMapData.Uncompressed;
        _wasSpacing = volume.raySpacing;
        _wasOffset = volume.gridOffset;
        _wasCenter = volume.gridCenter;
        // If the reflected gridRes field was not found, no resolution is captured and the rollback
        // leaves the dimensions as they are.
        _wasRes = GridRes != null ? GridRes.GetValue(volume) : null;
        _kept = true;
    }

    private static readonly FieldInfo GridRes = AccessTools.Field(typeof(LightVolume), "gridRes");

    /// <summary>The kept map is no longer needed - it is destroyed unless the
    /// volume still uses it.</summary>
    private static void ReleaseKept(LightVolume volume)
    {
        // Destroyed only when the volume is gone or now points at another texture; a texture still
        // on screen is left alone.
        if (_wasMap != null && (volume == null || volume.lightMapData.Uncompressed != _wasMap))
        {
            Object.Destroy(_wasMap);
        }

        _wasMap = null;
    }

    /// <summary>
    /// The bake finished: if it FAILED, the previous grid is put back and the own
    /// CPU bake takes over.
    /// </summary>
    private static void Accept(LightVolume volume, float started, bool good)
    {
        // The budget is disarmed only for a plan that armed it.
        if (_plan.Guarded)
        {
            FinalAscentLightBudget.Disarm();
        }

        Plugin.Log.LogInfo(
            $"{Tag} Light bake finished after {Time.realtimeSinceStartup - started:F1}s.");
        FinalAscentLightMeshGuard.Report();
        FinalAscentHardwareMeshGuardPatch.Report();
        // A good result is not enough: the audit survey must also pass before the budget records
        // the achieved chunks, the old map is released and the new one saved as "gpu".
        if (good && FinalAscentLightAudit.Survey("Vanilla-Bake"))
        {
            FinalAscentLightBudget.Proven(FinalAscentLightChunks.Achieved);
            Baked = true;
            _kept = false;
            ReleaseKept(volume);
            FinalAscentLightStore.Save(volume, "gpu");
        }
        else
        {
            Plugin.Log.LogWarning(
                $"{Tag} Vanilla's bake is DISCARDED - the own CPU bake takes over.");
            // The grid is rolled back before Own so the CPU bake starts from the original spacing,
            // origin and resolution.
            Rollback(volume);
            Own(volume);
        }
    }

    private static void Rollback(LightVolume volume)
    {
        // With no snapshot or no volume there is nothing to restore; only the map reference is
        // dropped.
        if (!_kept || volume == null)
        {
            _wasMap = null;
            return;
        }

        _kept = false;
        volume.raySpacing = _wasSpacing;
        volume.gridOffset = _wasOffset;
        volume.gridCenter = _wasCenter;
        // The grid dimensions come back too.
        if (GridRes != null && _wasRes != null)
        {
            GridRes.SetValue(volume, _wasRes);
        }

        // The map the failed bake left in the volume.
        var banked = volume.lightMapData.Uncompressed;
        // The old map goes back only when it differs from the current one and the backing field
        // was found by reflection.
        if (_wasMap != null && banked != _wasMap && MapSlot != null)
        {
            // The write goes through an object reference and is assigned back, so it reaches the
            // volume's map whether CompressableLightMap is a struct or a class.
            var data = (object)volume.lightMapData;
            MapSlot.SetValue(data, _wasMap);
            volume.lightMapData = (Peak.CompressableLightMap)data;
            // The global shader texture and the volume's shader variables are refreshed so
            // rendering switches to the restored map at once.
            Shader.SetGlobalTexture("_LightMap", _wasMap);
            AccessTools.Method(typeof(LightVolume), "SetShaderVars")?.Invoke(volume, null);
            if (banked != null)
            {
                // After the swap, the map left by the failed bake is no longer used and is
                // destroyed.
                Object.Destroy(banked);
            }
        }

        _wasMap = null;
        Plugin.Log.LogWarning(
            $"{Tag} Light grid rolled back: origin {FinalAscentBuilder.Fmt(volume.gridOffset)}, " +
            $"raster spacing {volume.raySpacing:F1}. Without this the storm's cover query " +
            "would be off by hundreds of meters - in the Alpine there would be no shelter anywhere.");
    }

    private static readonly FieldInfo MapSlot =
        AccessTools.Field(typeof(Peak.CompressableLightMap), "<Uncompressed>k__BackingField");

    /// <summary>
    /// Installs a stored map instead of baking; on failure the grid gets its
    /// previous settings back.
    /// </summary>
    private static bool Stored(LightVolume volume)
    {
        if (!FinalAscentLightStore.Available())
        {
            return false;
        }

        float started = Time.realtimeSinceStartup;
        // The grid is set to BakeSpacing and resized before installing, so the stored map goes
        // into the same grid a fresh bake would use.
        Keep(volume);
        volume.raySpacing = BakeSpacing;
        volume.SetSize();
        if (FinalAscentLightStore.TryInstall(volume))
        {
            _kept = false;
            ReleaseKept(volume);
            Baked = true;
            FinalAscentLightAudit.Survey("Kartenspeicher");
            Plugin.Log.LogInfo(
                $"{Tag} Light bake finished after {Time.realtimeSinceStartup - started:F1}s (from the map store).");
            return true;
        }

        // On a failed install only the grid fields go back and the snapshot is dropped, without
        // the map swap or warning that Rollback does.
        volume.raySpacing = _wasSpacing;
        volume.gridOffset = _wasOffset;
        volume.gridCenter = _wasCenter;
        if (GridRes != null && _wasRes != null)
        {
            GridRes.SetValue(volume, _wasRes);
        }

        _kept = false;
        _wasMap = null;
        return false;
    }

    /// <summary>
    /// Used by Own when its CPU bake succeeds.
    /// </summary>
    internal static void MarkAligned() => Baked = true;

    /// <summary>Run start: the previous run's latch, coroutine and kept map go.</summary>
    internal static void Reset()
    {
        // The kept map is destroyed unless the volume still uses it.
        var live = LightVolume.Instance();
        // Same rule as ReleaseKept, checked against the live volume instance.
        if (_wasMap != null && (live == null || live.lightMapData.Uncompressed != _wasMap))
        {
            Object.Destroy(_wasMap);
        }

        _wasMap = null;
        Baked = false;
        Baking = false;
        FinalAscentLightChunks.Abort();
        FinalAscentLightMeshGuard.Reset();
        FinalAscentLightBake.Reset();
        FinalAscentLightRegions.Reset();
        // Removing a handler that is not subscribed does nothing, so this is also harmless when no
        // bake was running.
        Application.logMessageReceived -= OnBakeLog;
    }

    private static bool _baking;
    private static FinalAscentLightBudget.Plan _plan;
    /// <summary>
    /// Set by StartBake when Auto is moved to the compute path for a costly chain; it makes
    /// PretendNoDxr true for this run.
    /// </summary>
    private static bool _autoSoft;

    /// <summary>
    /// Lighting choice: 0 Auto (hardware first), 1 GPU Fallback (compute bake even
    /// where DXR exists), 2 CPU (vanilla's bake skipped - own bake), 3 None (no
    /// bake at all; grid stays as it came).
    /// </summary>
    private static int Entry
    {
        get
        {
            // A missing config entry counts as Auto, and any unrecognised string also maps to 0.
            var value = Plugin.Lighting != null ? Plugin.Lighting.Value : "Auto";
            if (value == "None")
            {
                return 3;
            }

            if (value == "CPU")
            {
                return 2;
            }

            if (value == "GPU Fallback")
            {
                return 1;
            }

            return 0;
        }
    }

    /// <summary>
    /// True when this run does not use hardware ray tracing, whatever the node's
    /// hardware: a lighting choice other than Auto, or a chain too costly for the
    /// hardware tier.
    /// </summary>
    internal static bool PretendNoDxr => Entry >= 1 || _autoSoft;

    internal static void StartBake()
    {
        int entry = Entry;
        // Cleared on each call so a previous chain's downgrade does not carry over.
        _autoSoft = false;
        if (entry == 0 && FinalAscentBuilder.ChainBuild && FinalAscentChain.Run != null)
        {
            var cost = FinalAscentChain.CostOf(FinalAscentChain.Run);
            // The downgrade happens only on a machine that supports ray tracing; it switches to
            // the compute path and logs the estimated RAM need against the system's RAM.
            if (cost.SoftBake && SystemInfo.supportsRayTracing)
            {
                _autoSoft = true;
                entry = 1;
                Plugin.Log.LogInfo(
                    $"{Tag} Light bake in software for this chain: with hardware ray tracing it " +
                    $"would need about {cost.RamMbDxr:F0} MB of RAM, this PC has {FinalAscentChain.SystemRamMb:F0} MB.");
            }
        }

        // The None choice returns before the volume is touched, so Baked stays false.
        if (entry >= 3)
        {
            Plugin.Log.LogWarning(
                $"{Tag} Lighting is set to 'None' - NOTHING will be baked at all. " +
                "The grid stays as it came; storm cover falls back to the sky probe.");
            return;
        }

        var volume = LightVolume.Instance();
        if (volume == null)
        {
            Plugin.Log.LogWarning($"{Tag} No LightVolume - lighting stays as baked.");
            return;
        }

        // Regions first: a stored file is loaded if there is one, otherwise the
        // blocks are baked. The single grid below is the fallback when no block
        // can be measured.
        if (FinalAscentLightRegions.Plan(volume, entry >= 2 ? 8f : 7f))
        {
            // The store header decides the path: a region file goes to StoredRegions, a
            // single-grid file to Stored, and anything else, including a failed load, to a region
            // bake.
            var head = FinalAscentLightStore.Peek();
            if (FinalAscentLightStore.IsRegionFile(head)
                    ? StoredRegions(volume, head)
                    : head != null && Stored(volume))
            {
                return;
            }

            BakeRegions(volume, entry);
            return;
        }

        Plugin.Log.LogWarning(
            $"{Tag} Light regions: no block to measure - one grid over the whole mountain as before.");

        // The CPU choice skips both the stored map and vanilla's bake on this path; Own saves the
        // result itself.
        if (entry >= 2)
        {
            Plugin.Log.LogWarning($"{Tag} Lighting is set to 'CPU' - vanilla's bake is skipped.");
            Own(volume);
            return;
        }

        // A stored grid is loaded instead of any bake.
        if (Stored(volume))
        {
            return;
        }

        // A failed Attempt leaves the grid untouched and hands straight over to the CPU bake.
        if (!Attempt(volume, entry, -1))
        {
            Own(volume);
            return;
        }

        float started = Time.realtimeSinceStartup;
        try
        {
            FinalAscentKeepAlive.Flush();
            // The snapshot is taken only after Attempt passed, just before the grid is changed to
            // BakeSpacing.
            Keep(volume);
            volume.raySpacing = BakeSpacing;
            volume.SetSize();
            Plugin.Log.LogInfo(
                $"{Tag} Light bake starting: origin {FinalAscentBuilder.Fmt(volume.gridOffset)}, " +
                $"raster spacing {volume.raySpacing:F1}.");
            // The log hook stays attached for the whole bake and is removed in the completion
            // callback or the catch below.
            Application.logMessageReceived += OnBakeLog;
            Baking = true;
            FinalAscentLightChunks.Run(
                volume,
                _plan,
                good =>
                {
                    Application.logMessageReceived -= OnBakeLog;
                    Baking = false;
                    Accept(volume, started, good);
                },
                false,
                true);
        }
        catch (Exception e)
        {
            // If the bake cannot even start, the hook is removed, the budget disarmed, the grid
            // restored and the CPU bake run instead.
            Application.logMessageReceived -= OnBakeLog;
            Plugin.Log.LogError($"{Tag} Light bake could not be started: {e}");
            Baking = false;
            FinalAscentLightBudget.Disarm();
            Rollback(volume);
            Own(volume);
        }
    }

    private static bool StoredRegions(
        LightVolume volume,
        System.Collections.Generic.Dictionary<string, string> head)
    {
        Keep(volume);
        if (FinalAscentLightRegions.TryLoad(volume, head))
        {
            _kept = false;
            ReleaseKept(volume);
            Baked = true;
            return true;
        }

        // A failed region load drops the snapshot without restoring anything, and the caller then
        // bakes the regions.
        _kept = false;
        _wasMap = null;
        return false;
    }

    private static void BakeRegions(LightVolume volume, int entry)
    {
        if (entry >= 2)
        {
            Plugin.Log.LogWarning($"{Tag} Lighting is set to 'CPU' - vanilla's bake is skipped.");
        }

        // Attempt runs only for choices below CPU, planned for the largest region's bytes and
        // plane; the CPU choice passes false and bakes regions without vanilla.
        bool attempt = entry < 2 && Attempt(
            volume,
            entry,
            FinalAscentLightRegions.LargestBytes,
            FinalAscentLightRegions.LargestPlane);
        float started = Time.realtimeSinceStartup;
        try
        {
            FinalAscentKeepAlive.Flush();
            Keep(volume);
            Application.logMessageReceived += OnBakeLog;
            // Region by region.
            FinalAscentLightRegions.Bake(
                volume,
                attempt,
                _plan,
                // The grid is rolled back and kept again.
                () =>
                {
                    // Each retry restores the original grid and takes a fresh snapshot, so every
                    // backend starts from the same settings.
                    Rollback(volume);
                    Keep(volume);
                },
                good =>
                {
                    Application.logMessageReceived -= OnBakeLog;
                    if (good)
                    {
                        _kept = false;
                        ReleaseKept(volume);
                        Baked = true;
                        Plugin.Log.LogInfo(
                            $"{Tag} Light bake finished after {Time.realtimeSinceStartup - started:F1}s.");
                    }
                    else
                    {
                        // Unlike the single-grid path, a region failure only restores the grid; no
                        // CPU bake follows here.
                        Plugin.Log.LogWarning(
                            $"{Tag} Light regions failed on every backend - the grid stays as it came.");
                        Rollback(volume);
                    }
                });
        }
        catch (Exception e)
        {
            Application.logMessageReceived -= OnBakeLog;
            Plugin.Log.LogError($"{Tag} Light regions could not be started: {e}");
            FinalAscentLightBudget.Disarm();
            Rollback(volume);
        }
    }

    private static bool Attempt(LightVolume volume, int entry, long regionBytes, long plane = 0L)
    {
        // The compute path is taken when the machine lacks ray tracing or the choice is GPU
        // Fallback or higher; otherwise the hardware budget is planned first.
        bool computePath = !SystemInfo.supportsRayTracing || entry >= 1;
        // Plot fills _plan, which Accept and the chunked bake read later.
        if (!computePath && !FinalAscentLightBudget.Plot(volume, true, out _plan, regionBytes, plane))
        {
            Plugin.Log.LogWarning(
                $"{Tag} Hardware bake not attempted (lowest tier died last time, or too little memory - see above) - " +
                "THIS run uses the own CPU bake, the next start checks again.");
            return false;
        }

        if (computePath)
        {
            if (entry >= 1 && SystemInfo.supportsRayTracing)
            {
                Plugin.Log.LogWarning(
                    $"{Tag} Lighting is set to 'GPU Fallback' - the card could do hardware ray tracing " +
                    "but takes the compute path. If that fails too, it continues with the CPU bake.");
            }

            bool computeReady = FinalAscentLightKernels.Ready && SystemInfo.supportsComputeShaders;
            if (!computeReady || !FinalAscentLightBudget.Plot(volume, false, out _plan, regionBytes, plane))
            {
                // Without the kernel bundle the compute fallback would lack its
                // compute shaders; the own CPU bake takes over instead.
                if (!computeReady)
                {
                    Plugin.Log.LogWarning(
                        $"{Tag} No hardware ray tracing " +
                        $"({SystemInfo.graphicsDeviceType}), and the " +
                        "kernel bundle is not included - Unity's RadeonRays fallback would die on its missing compute shaders.");
                }

                Plugin.Log.LogWarning(
                    $"{Tag} Vanilla's bake is NOT attempted this run - the own CPU bake takes over. " +
                    "The next start checks again.");
                return false;
            }

            Plugin.Log.LogInfo(
                $"{Tag} " +
                $"{(PretendNoDxr ? "DXR is hidden" : "No DXR")} " +
                $"({SystemInfo.graphicsDeviceType}), but the kernel bundle " +
                "is included - vanilla's compute bake is attempted.");
        }

        // Pre-check: up to about 20000 mesh filters are sampled; vanilla's bake is
        // trusted only when at least a quarter of the sampled meshes are readable -
        // otherwise the own CPU bake is used.
        var meshes = Object.FindObjectsByType<MeshFilter>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        // Sampling stride rounded up: 45000 filters give a step of 3 and about 15000 samples,
        // while 20000 or fewer give a step of 1.
        int step = Mathf.Max(1, (meshes.Length + 20000 - 1) / 20000);
        int readable = 0;
        int sampled = 0;
        for (int i = 0; i < meshes.Length; i += step)
        {
            var filter = meshes[i];
            // Filters without a mesh are skipped and count toward neither total.
            if (filter == null || filter.sharedMesh == null)
            {
                continue;
            }

            sampled++;
            if (filter.sharedMesh.isReadable)
            {
                readable++;
            }

            FinalAscentKeepAlive.Tick();
        }

        Plugin.Log.LogInfo(
            $"{Tag} Light bake pre-check: {readable} of {sampled} sampled meshes are readable " +
            $"({(sampled > 0 ? readable * 100 / sampled : 0)}%, {meshes.Length} mesh filters in the scene).");
        // Multiplying avoids division: with 100 sampled, 24 readable fails and 25 passes; with
        // nothing sampled the check passes.
        if (sampled > 0 && readable * 4 < sampled)
        {
            Plugin.Log.LogWarning(
                $"{Tag} Too few readable meshes - a bake would have no shading and would turn every cave bright as day. " +
                "Baking on its own instead.");
            return false;
        }

        return true;
    }

    private static void Own(LightVolume volume)
    {
        try
        {
            FinalAscentLightBake.Run(volume, ok =>
            {
                if (ok)
                {
                    MarkAligned();
                    // A result coarsened for lack of memory is not saved, so the next load bakes
                    // again.
                    if (FinalAscentLightBake.Scarce)
                    {
                        Plugin.Log.LogInfo(
                            $"{Tag} Light map not stored: coarsened for lack of memory, the next load bakes again.");
                    }
                    else
                    {
                        FinalAscentLightStore.Save(volume, "cpu");
                    }
                }
            });
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"{Tag} Light bake (own) could not be started: {e}");
        }
    }

    private static void OnBakeLog(string condition, string stackTrace, LogType type)
    {
        // Only messages that mention "Light Volume", in any case and of any log type, are
        // forwarded.
        if (string.IsNullOrEmpty(condition)
            || condition.IndexOf("Light Volume", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return;
        }

        Plugin.Detail($"{Tag}   Baker: {condition.Replace(Environment.NewLine, " ")}");
    }
}
