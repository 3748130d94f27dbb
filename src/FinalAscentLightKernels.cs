/*
 * Fills in the compute-shader kernels that the ray-tracing resource loader needs, using an asset
 * bundle stored next to the mod assembly, and reshapes the light bake around them. Ready opens the
 * bundle lazily and only once. Fill copies shaders into a RayTracingResources by case-insensitive
 * name, and the postfix on LoadFromRenderPipelineResources calls Fill only when the original load
 * failed or left kernels null. While FinalAscentLight.PretendNoDxr is set, a prefix reports the
 * hardware backend as unsupported. A transpiler swaps the fixed dispatch constant in RunBake for a
 * call to Budget, which sizes each pass from the grid.
 */
using System;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.UnifiedRayTracing;

namespace TrueFinalAscent;

/// <summary>
/// Vanillas Compute-Bake braucht den RadeonRays-Kernel-Satz. Der liegt als Unity-
/// AssetBundle im Mod-Ordner; geladen werden damit nur die fehlenden
/// Asset-Referenzen gefuellt.
/// </summary>
internal static class FinalAscentLightKernels
{
    private const string Tag = "[FinalAscent]";
    private const string FileName = "truefinalascent.rtkernels.bundle";

    /// <summary>
    /// Shared state behind Ready. _bundle keeps the opened bundle for the rest of the process, and
    /// _searched makes the file lookup happen at most once. _broken latches a failed open or an
    /// exception so that later calls return false at once.
    /// </summary>
    private static AssetBundle _bundle;
    private static bool _searched;
    private static bool _broken;

    internal static bool Ready
    {
        get
        {
            if (_broken) return false;
            if (_bundle != null) return true;
            // _searched is set before the lookup, so a missing file is not checked again on later
            // calls, even though _broken stays false in that case.
            if (_searched) return false;
            _searched = true;
            try
            {
                // The bundle is looked for in the folder of the mod assembly itself; if
                // GetDirectoryName yields null, the current directory is used.
                string folder = System.IO.Path.GetDirectoryName(typeof(FinalAscentLightKernels).Assembly.Location) ?? ".";
                string path = System.IO.Path.Combine(folder, FileName);
                if (!System.IO.File.Exists(path)) return false;
                // LoadFromFile returns null instead of throwing when the bundle cannot be opened,
                // so a null result and an exception both mark the bundle broken.
                _bundle = AssetBundle.LoadFromFile(path);
                if (_bundle == null)
                {
                    _broken = true;
                    Plugin.Log.LogWarning($"{Tag} Kernel bundle '{FileName}' is there but cannot be opened - probably built with a Unity version other than 6000.3.15f1. Staying with the CPU bake.");
                    return false;
                }
                Plugin.Log.LogInfo($"{Tag} Kernel bundle loaded: {FileName} - vanilla's compute bake is now available even without DXR.");
                return true;
            }
            catch (Exception ex)
            {
                _broken = true;
                Plugin.Log.LogWarning($"{Tag} Kernel bundle not loadable: {ex.Message} - staying with the CPU bake.");
                return false;
            }
        }
    }

    /// <summary>Fills the kernel fields from the bundle by shader name.</summary>
    internal static bool Fill(RayTracingResources into)
    {
        // Ready is checked here too, so Fill can be called on its own; without a bundle it returns
        // false and leaves into unchanged.
        if (into == null || !Ready) return false;
        // Every ComputeShader in the bundle is loaded and matched by asset name. Unknown names are
        // ignored, and a later shader with an already matched name overwrites the earlier one.
        var loaded = _bundle.LoadAllAssets<ComputeShader>();
        foreach (var shader in loaded)
        {
            if (shader == null) continue;
            string name = shader.name;
            // A field that the original load already set is overwritten whenever the bundle holds
            // a shader of that name, so bundle kernels take precedence.
            if (Same(name, "GeometryPoolKernels")) into.geometryPoolKernels = shader;
            else if (Same(name, "CopyBuffer")) into.copyBuffer = shader;
            else if (Same(name, "CopyPositions")) into.copyPositions = shader;
            else if (Same(name, "bit_histogram")) into.bitHistogram = shader;
            else if (Same(name, "scatter")) into.scatter = shader;
            else if (Same(name, "block_reduce_part")) into.blockReducePart = shader;
            else if (Same(name, "block_scan")) into.blockScan = shader;
            else if (Same(name, "build_hlbvh")) into.buildHlbvh = shader;
            else if (Same(name, "restructure_bvh")) into.restructureBvh = shader;
        }
        // Success needs all nine fields non-null, whether they came from the bundle or were
        // already there. For example, a bundle lacking scatter logs "missing scatter" and returns
        // false.
        if (Complete(into)) return true;
        Plugin.Log.LogWarning($"{Tag} Kernels incomplete ({loaded.Length} in bundle): " + Missing(into));
        return false;
    }

    /// <summary>
    /// Ordinal ignore-case comparison, so "Scatter" and "scatter" both match.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static string Missing(RayTracingResources r)
    {
        var sb = new StringBuilder();
        if (r.geometryPoolKernels == null) sb.Append("GeometryPoolKernels ");
        if (r.copyBuffer == null) sb.Append("CopyBuffer ");
        if (r.copyPositions == null) sb.Append("CopyPositions ");
        if (r.bitHistogram == null) sb.Append("bit_histogram ");
        if (r.scatter == null) sb.Append("scatter ");
        if (r.blockReducePart == null) sb.Append("block_reduce_part ");
        if (r.blockScan == null) sb.Append("block_scan ");
        if (r.buildHlbvh == null) sb.Append("build_hlbvh ");
        if (r.restructureBvh == null) sb.Append("restructure_bvh ");
        // Each name is appended with a trailing space that Trim removes, so two gaps read "missing
        // scatter block_scan".
        return sb.Length > 0 ? "missing " + sb.ToString().Trim() : "nothing missing";
    }

    /// <summary>
    /// Checks the same nine fields that Fill assigns and Missing lists, and a null instance counts
    /// as incomplete; adding a kernel means changing all three.
    /// </summary>
    internal static bool Complete(RayTracingResources loaded) => loaded != null
        && loaded.geometryPoolKernels != null && loaded.copyBuffer != null && loaded.copyPositions != null
        && loaded.bitHistogram != null && loaded.scatter != null && loaded.blockReducePart != null
        && loaded.blockScan != null && loaded.buildHlbvh != null && loaded.restructureBvh != null;
}

/// <summary>
/// Haengt sich an den Punkt, an dem Unity die Kernel aus dem Asset besorgt, und
/// fuellt fehlende Kernel aus dem Bundle nach.
/// </summary>
[HarmonyPatch(typeof(RayTracingResources), "LoadFromRenderPipelineResources")]
internal static class FinalAscentLightKernelsPatch
{
    private const string Tag = "[FinalAscent]";

    private static void Postfix(RayTracingResources __instance, ref bool __result)
    {
        // Nothing is touched when the original load succeeded with every kernel present. Otherwise
        // the bundle's outcome replaces the result, so an incomplete fill turns even an original
        // true into false.
        if (__result && FinalAscentLightKernels.Complete(__instance)) return;
        // Without a usable bundle, the original result stands.
        if (!FinalAscentLightKernels.Ready) return;
        try
        {
            bool filled = FinalAscentLightKernels.Fill(__instance);
            Plugin.Log.LogInfo($"{Tag} RadeonRays kernels loaded from the bundle: " + (filled ? "all nine present." : "INCOMPLETE - see warning."));
            // The result is assigned only after Fill returns, so an exception leaves the original
            // value in place.
            __result = filled;
        }
        catch (Exception ex)
        {
            // Nie werfen, bei keinem Patch - Vanillas Pfad muss im Zweifel stumpf weiterlaufen.
            Plugin.Log.LogWarning($"{Tag} Kernel reload failed: {ex.Message}");
        }
    }
}

/// <summary>Meldet das Hardware-Backend als nicht unterstuetzt, solange PretendNoDxr gesetzt ist.</summary>
[HarmonyPatch(typeof(RayTracingContext), "IsBackendSupported")]
internal static class FinalAscentPretendNoDxrPatch
{
    private static bool Prefix(RayTracingBackend backend, ref bool __result)
    {
        // Only the hardware query is intercepted, and only while PretendNoDxr is set; returning
        // true lets the original run in every other case. Returning false skips it and reports
        // unsupported.
        if (backend != RayTracingBackend.Hardware || !FinalAscentLight.PretendNoDxr) return true;
        __result = false;
        return false;
    }
}

/// <summary>
/// Ersetzt Vanillas feste Dispatch-Groesse von 3'000'000 Slices pro Pass im
/// Lichtbake durch ein Budget aus der Gittergroesse, mindestens 500'000 und
/// hoechstens 3'000'000, damit die einzelnen GPU-Passes kuerzer bleiben.
/// </summary>
[HarmonyPatch]
internal static class FinalAscentLightDispatch
{
    private const string Tag = "[FinalAscent]";
    /// <summary>
    /// Must equal the literal in RunBake exactly, because the transpiler matches instructions by
    /// this value.
    /// </summary>
    private const int VanillaVoxels = 3_000_000;

    /// <summary>
    /// Lower bound of the per-pass budget.
    /// </summary>
    private const int Voxels = 500_000;

    /// <summary>MoveNext der Zustandsmaschine von LightVolume.RunBake.</summary>
    private static MethodBase Target()
    {
        var bake = AccessTools.Method(typeof(LightVolume), "RunBake");
        var machine = bake?.GetCustomAttribute<System.Runtime.CompilerServices.AsyncStateMachineAttribute>();
        // RunBake's body runs in the MoveNext of the type named by its AsyncStateMachineAttribute,
        // so that method is the patch target. The result is null when RunBake is absent or carries
        // no such attribute.
        return machine == null ? null : AccessTools.Method(machine.StateMachineType, "MoveNext");
    }

    private static bool Prepare()
    {
        // Returning false makes Harmony skip this patch class entirely.
        if (Target() != null) return true;
        Plugin.Log.LogWarning($"{Tag} Light bake: LightVolume.RunBake not found - compute passes stay as in vanilla.");
        return false;
    }

    private static MethodBase TargetMethod() => Target();

    private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> code)
    {
        var budget = AccessTools.Method(typeof(FinalAscentLightDispatch), nameof(Budget));
        int hits = 0;
        foreach (var instruction in code)
        {
            // Each load of 3,000,000 becomes a call to the parameterless Budget, which pushes an
            // int in its place, so the stack shape stays the same.
            if (instruction.LoadsConstant(VanillaVoxels))
            {
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = budget;
                hits++;
            }
            yield return instruction;
        }
        // hits is only final once the whole method has been enumerated, which is why the check
        // follows the loop.
        if (hits != 1)
            Plugin.Log.LogWarning($"{Tag} Light bake: vanilla's dispatch size found {hits}x instead of 1x - compute passes stay as they are.");
    }

    /// <summary>Budget pro Pass aus gridRes.x * gridRes.y, begrenzt auf 500'000 bis 3'000'000.</summary>
    private static int Budget()
    {
        var volume = LightVolume.Instance();
        // Width times height is computed in long so large grids cannot overflow int; without a
        // volume instance it is 0.
        long grid = volume != null ? (long)volume.gridRes.x * volume.gridRes.y : 0;
        // Clamped between 500,000 and 3,000,000. A 256x256 grid (65,536) gives 500,000 and logs 7
        // slices against vanilla's 45; 1024x1024 stays at 1,048,576; 2048x2048 is cut to
        // 3,000,000.
        int budget = (int)Math.Min((long)VanillaVoxels, Math.Max((long)Voxels, grid));
        // Skips the log on a zero grid, where the division would fail.
        if (grid > 0)
            Plugin.Log.LogInfo($"{Tag} Compute bake: {budget / grid} slices per pass (vanilla {VanillaVoxels / grid}) - shorter passes against Windows' time limit.");
        return budget;
    }
}
