using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// Lava river shaders use <c>_WorldPositionY</c> as a waterline. While the final ascent is active
/// and the chain is built, every renderer of a river whose course reaches down to (or near) that
/// line gets the line set far below, through a material property block, so the shared materials
/// stay untouched.
/// </summary>
internal static class FinalAscentRiverWaterline
{
    private const string Tag = "[FinalAscent]";
    private static readonly int LineId = Shader.PropertyToID("_WorldPositionY");

    /// <summary>A course whose lowest point lies less than this above the waterline gets the line lowered.</summary>
    private const float Reach = 10f;

    /// <summary>
    /// The waterline written into the property block: below every course.
    /// </summary>
    private const float Deep = -100000f;

    private static MaterialPropertyBlock _block;
    private static readonly HashSet<int> Done = new HashSet<int>();
    private static bool _told;

    /// <summary>True once the mod has lowered the waterline of this river.</summary>
    internal static bool IsLowered(LavaRiver river) =>
        river != null && Done.Contains(river.GetInstanceID());

    private static MaterialPropertyBlock BlockWith(Renderer look, float line)
    {
        // One block is reused; reading the renderer's current block first keeps its other
        // overrides, so only the waterline changes.
        _block = _block ?? new MaterialPropertyBlock();
        look.GetPropertyBlock(_block);
        _block.SetFloat(LineId, line);
        return _block;
    }

    /// <summary>True if the block holds the lowered waterline.</summary>
    internal static bool Holds(MaterialPropertyBlock block) =>
        block != null && block.HasFloat(LineId) && block.GetFloat(LineId) <= Deep;

    /// <summary>Writes the lowered waterline into the renderer's property block.</summary>
    internal static void Restore(Renderer look)
    {
        _block = _block ?? new MaterialPropertyBlock();
        look.GetPropertyBlock(_block);
        _block.SetFloat(LineId, Deep);
        look.SetPropertyBlock(_block);
    }

    /// <summary>Lowers the waterline of one river; called after its course is built.</summary>
    internal static void Lower(LavaRiver river)
    {
        // Only during chain building; an empty course has no lowest point to compare.
        if (!FinalAscent.Active || !FinalAscentBuilder.ChainBuild || river == null
            || river.frames == null || river.frames.Count == 0) return;
        try
        {
            var lowest = float.MaxValue;
            foreach (var frame in river.frames) lowest = Mathf.Min(lowest, frame.position.y);
            var saved = new List<Renderer>(river.GetComponentsInChildren<Renderer>(true));
            // Splash renderers inside the river's hierarchy are already collected; only a splash
            // outside it is added, to avoid handling them twice.
            if (river.splash != null && !river.splash.transform.IsChildOf(river.transform))
                saved.AddRange(river.splash.GetComponentsInChildren<Renderer>(true));
            var moved = 0;
            var line = float.NaN;
            foreach (var look in saved)
            {
                var y = LineOf(look);
                // With a waterline at y 50 and Reach 10, a course down to 55 is lowered and one
                // down to 60 is not. NaN means no material carries the property.
                if (float.IsNaN(y) || lowest >= y + Reach) continue;
                look.SetPropertyBlock(BlockWith(look, Deep));
                moved++;
                // With several renderers, the logged line is the last one lowered.
                line = y;
            }
            // Apply and addAlongSpline can both run for one river; Done makes it count and log
            // only once.
            if (moved == 0 || !Done.Add(river.GetInstanceID())) return;
            var detail = $"'{river.name}' reaches its shader's waterline (y {line:0}, course down to {lowest:0}): line lowered "
                       + $"on {moved} renderer(s)";
            if (!_told)
            {
                _told = true;
                Plugin.Log.LogInfo($"{Tag} Lava river {detail} so the water below it stays visible (further ones in detail).");
            }
            else Plugin.Detail($"{Tag}   Lava river {detail}.");
        }
        catch (Exception ex)
        {
            Plugin.Detail($"{Tag}   Waterline of '{river.name}' not lowered: {ex.Message}");
        }
    }

    /// <summary>The level line baked into the river's renderer, or NaN if none is there.</summary>
    private static float LineOf(Renderer look)
    {
        var y = float.NaN;
        if (look == null) return y;
        foreach (var material in look.sharedMaterials)
            if (material != null && material.HasProperty(LineId))
            {
                var value = material.GetFloat(LineId);
                // With several materials, the lowest of their waterlines is used.
                y = float.IsNaN(y) ? value : Mathf.Min(y, value);
            }
        return y;
    }
}

/// <summary>
/// Lowers the waterline after a lava river's course is built (Apply, and addAlongSpline where it exists).
/// </summary>
[HarmonyPatch]
internal static class FinalAscentRiverWaterlinePatch
{
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(LavaRiver), "Apply");
        var build = AccessTools.Method(typeof(LavaRiver), "addAlongSpline");
        // addAlongSpline is patched only where the game has it; Apply is always patched.
        if (build != null) yield return build;
    }

    private static void Postfix(LavaRiver __instance)
        => FinalAscentRiverWaterline.Lower(__instance);
}
