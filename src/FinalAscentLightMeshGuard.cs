/*
 * Screens mesh instances before they enter either ray-tracing acceleration structure and counts
 * why each was rejected. Prefixes on the hardware and compute AddInstance both ask
 * FinalAscentLightMeshGuard.Usable; a rejected instance gets result -1 and the original does not
 * run. On the hardware side, a finalizer also swallows exceptions from AddInstance and returns -1.
 * Counters live in static fields: Slice reads and zeroes them per chunk, the Report methods log
 * and zero them, and Reset clears the guard's counters and calls FinalAscentBakeFilter.Reset.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.UnifiedRayTracing;

namespace TrueFinalAscent;

/// <summary>
/// Filtert unbrauchbare Mesh-Instanzen vor HardwareRayTracingAccelStruct.AddInstance
/// heraus und faengt Ausnahmen daraus ab, damit der Bake nicht abbricht.
/// </summary>
[HarmonyPatch]
internal static class FinalAscentHardwareMeshGuardPatch
{
    private const string Tag = "[FinalAscent]";
    /// <summary>
    /// _caught counts swallowed exceptions, and _first describes only the first failing instance,
    /// so only one warning appears per Report cycle.
    /// </summary>
    private static int _caught;
    private static string _first;

    /// <summary>
    /// Returning false skips the patch when the type or overload is absent.
    /// </summary>
    private static bool Prepare() => Target() != null;

    private static MethodBase TargetMethod() => Target();

    private static MethodBase Target()
    {
        var type = AccessTools.TypeByName("UnityEngine.Rendering.UnifiedRayTracing.HardwareRayTracingAccelStruct");
        // The type is resolved by name, and only the overload taking exactly one MeshInstanceDesc
        // is patched.
        return type == null ? null : AccessTools.Method(type, "AddInstance", new[] { typeof(MeshInstanceDesc) });
    }

    private static bool Prefix(MeshInstanceDesc meshInstance, ref int __result)
    {
        if (FinalAscentLightMeshGuard.Usable(in meshInstance)) return true;
        // -1 stands in as the handle of a rejected instance, and returning false keeps the
        // original from running.
        __result = -1;
        return false;
    }

    /// <summary>Der Sicherheitsgurt: wirft Unity trotzdem, faellt nur diese eine Instanz durch (Ergebnis -1), und der Rest des Bakes laeuft weiter.</summary>
    private static Exception Finalizer(Exception __exception, MeshInstanceDesc meshInstance, ref int __result)
    {
        // Without an exception, returning null leaves the original result untouched; with one,
        // returning null after setting -1 swallows it.
        if (__exception == null) return null;
        _caught++;
        if (_first == null)
        {
            // Only the first failure is described and logged; later ones are only counted.
            _first = meshInstance.mesh != null ? $"{meshInstance.mesh.name} (submesh {meshInstance.subMeshIndex}, {meshInstance.mesh.vertexCount} vertices)" : "(no mesh)";
            Plugin.Log.LogWarning($"{Tag} Hardware bake: Unity rejects '{_first}' ({__exception.GetType().Name}: {__exception.Message}). This one instance is dropped, the bake continues - previously the whole bake died here and the CPU bake took over.");
        }
        __result = -1;
        return null;
    }

    internal static void Report()
    {
        if (_caught > 0) Plugin.Log.LogWarning($"{Tag} Hardware bake: {_caught} mesh instance(s) caught by the safety net, first '{_first}'.");
        // Zeroing both makes the next Report cover only new failures.
        _caught = 0; _first = null;
    }
}

/// <summary>Derselbe Filter fuer den Computepfad (ComputeRayTracingAccelStruct.AddInstance).</summary>
[HarmonyPatch]
internal static class FinalAscentComputeMeshGuardPatch
{
    private static bool Prepare() => Target() != null;

    private static MethodBase TargetMethod() => Target();

    private static MethodBase Target()
    {
        var type = AccessTools.TypeByName("UnityEngine.Rendering.UnifiedRayTracing.ComputeRayTracingAccelStruct");
        // Same lookup as the hardware patch, aimed at the compute structure.
        return type == null ? null : AccessTools.Method(type, "AddInstance", new[] { typeof(MeshInstanceDesc) });
    }

    private static bool Prefix(MeshInstanceDesc meshInstance, ref int __result)
    {
        if (FinalAscentLightMeshGuard.Usable(in meshInstance)) return true;
        __result = -1;
        return false;
    }
}

internal static class FinalAscentLightMeshGuard
{
    private const string Tag = "[FinalAscent]";
    /// <summary>
    /// One counter per outcome; _told caps the degenerate-mesh warnings at 8 until Reset.
    /// </summary>
    private static int _skipped, _outside, _taken, _insane, _told;

    internal static void Reset()
    {
        _skipped = 0; _outside = 0; _taken = 0; _insane = 0; _told = 0;
        FinalAscentBakeFilter.Reset();
    }

    internal static void Slice(int chunk, int of)
    {
        // seen sums all four outcomes since the last Slice, so zero means Usable was never called
        // for this chunk.
        int seen = _taken + _outside + _skipped + _insane;
        if (seen == 0) Plugin.Log.LogWarning($"{Tag} Chunk {chunk} of {of}: the mesh guard was NOT consulted - it does not apply on this path. Then the tree holds the whole mountain, rebuilt in every chunk.");
        else Plugin.Log.LogInfo($"{Tag} Chunk {chunk} of {of}: {_taken} of {seen} mesh jobs in the tree ({_outside} outside the chunk, {_skipped} without vertex buffer, {_insane} degenerate).");
        // Per-chunk counts are zeroed here, but _told is not, so the warning cap spans all chunks.
        _taken = _outside = _skipped = _insane = 0;
    }

    internal static void Report()
    {
        if (_outside > 0) Plugin.Log.LogInfo($"{Tag} Chunked bake: {_outside} mesh jobs lay outside their chunk - exactly what saves the graphics memory.");
        // Report zeroes only _outside and _skipped; _taken and _insane remain until Slice or
        // Reset.
        _outside = 0;
        if (_skipped > 0) Plugin.Log.LogInfo($"{Tag} Light bake: {_skipped} mesh jobs skipped (no vertex buffer on the GPU - such meshes cast no shadow). Since 1.22.2 the guard covers BOTH paths; on the hardware path such a job is fatal, because Unity rejects it with ID 0 and the dictionary then gets key 0 twice.");
        _skipped = 0;
    }

    internal static bool Usable(in MeshInstanceDesc desc)
    {
        // Checks run in a fixed order (chunk span, vertex buffer, degeneracy), so an instance
        // failing several of them is counted only under the first.
        if (desc.mesh == null) return false;
        // Chunkpfad: nur die Stuecke im Bereich des aktuellen Chunks.
        if (FinalAscentLightChunks.Running
            && !FinalAscentBakeFilter.InSpan(in desc, FinalAscentLightChunks.OccluderFromZ, FinalAscentLightChunks.OccluderToZ))
        { _outside++; return false; }
        if (!FinalAscentBakeFilter.HasVertexBuffer(desc.mesh)) { _skipped++; return false; }
        // Insane returns null for an acceptable instance and a reason text otherwise.
        string insane = FinalAscentBakeFilter.Insane(in desc);
        if (insane != null)
        {
            _insane++;
            if (_told < 8) { _told++; Plugin.Log.LogWarning($"{Tag} Degenerate mesh job filtered out: '{desc.mesh.name}' - {insane}. Such jobs are the last open suspect for the hardware crash on AMD."); }
            return false;
        }
        _taken++;
        return true;
    }
}
