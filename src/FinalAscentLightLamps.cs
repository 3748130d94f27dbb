using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// Serving the light bake's lights out from memory.
///
/// <para>The lights are collected from the scene once per (volume, session)
/// and written straight into the light buffer, instead of walking the scene
/// on every call.</para>
///
/// <para>When bundling, two point lamps of equal radius that sit next to each
/// other in a <c>BakedLights</c> group on a <c>LavaRiver</c> are written as
/// one lamp: positions averaged, colours summed, and the radius
/// <c>radius + |C2-C1|/2</c>, the union of the two bounding spheres.</para>
/// </summary>
internal static class FinalAscentLightLamps
{
    /// <summary>
    /// Log prefix shared by every message this class writes, so the bake's lines can be picked out
    /// of the game log.
    /// </summary>
    const string Tag = "[FinalAscent]";
    static bool _session;
    /// <summary>The volume whose lights <see cref="_lights"/> holds.</summary>
    static LightVolume _for;
    /// <summary>The whole collection, taken once per (volume, session).</summary>
    static List<BakedVolumeLight> _lights;
    /// <summary>Lamps paired this session: each first lamp maps to its
    /// partner.</summary>
    static readonly Dictionary<BakedVolumeLight, BakedVolumeLight> Mates = new();
    /// <summary>Every partner mapped back to the first lamp of its pair.</summary>
    static readonly Dictionary<BakedVolumeLight, BakedVolumeLight> FirstOf = new();
    /// <summary>Set once serving failed: from then on vanilla builds its own
    /// lights.</summary>
    static bool _broken;

    /// <summary>Whether the current run bundles stacked-lamp pairs into one
    /// lamp each.</summary>
    internal static bool Bundling { get; private set; }
    /// <summary>Calls served from the cached lights this session.</summary>
    internal static int Passes { get; private set; }
    /// <summary>Lights written on those calls.</summary>
    internal static long Calls { get; private set; }
    /// <summary>Lava pairs bundled this session (0 when not bundling).</summary>
    internal static int Bundles => Mates.Count;

    /// <summary>Start one run's lists.</summary>
    internal static void Begin(bool bundle)
    {
        // Serving happens only between Begin and End; Lights and Serve return null or false while
        // this is false.
        _session = true;
        // Clearing the volume forces the next Lights call to collect afresh, so no list from an
        // earlier run is reused.
        _for = null;
        _lights = null;
        Mates.Clear();
        FirstOf.Clear();
        Bundling = bundle;
        Passes = 0;
        Calls = 0;
    }

    /// <summary>Let vanilla build its own lights from now on.</summary>
    internal static void End()
    {
        _session = false;
        _for = null;
        _lights = null;
        Mates.Clear();
        FirstOf.Clear();
        Bundling = false;
    }

    /// <summary>The lights to bake with, taken once per (volume, session).</summary>
    internal static List<BakedVolumeLight>? Lights(LightVolume volume)
    {
        if (!_session || volume == null) return null;
        // Switching to a different volume throws away the cached list and the pairs, so only one
        // volume's lights are ever held.
        if (_lights == null || _for != volume) Collect(volume);
        return _lights;
    }

    /// <summary>Take the lights from the scene once - under the volume's scene
    /// parent, or under every root of the active scene - and match up the
    /// stacked pairs when bundling.</summary>
    static void Collect(LightVolume volume)
    {
        var watch = Stopwatch.StartNew();
        // The volume is recorded before collecting, so a later call for the same volume reuses
        // this list even when it is empty.
        _for = volume;
        _lights = new List<BakedVolumeLight>();
        // Pairs point at lamps of the previous collection and are cleared with it.
        Mates.Clear();
        FirstOf.Clear();
        var parent = volume.sceneParent;
        // With no scene parent, every root of the active scene is searched, which includes objects
        // outside the volume.
        GameObject[] roots = parent != null
            ? new[] { parent }
            : UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects();
        foreach (var root in roots)
            _lights.AddRange(root.GetComponentsInChildren<BakedVolumeLight>(true));
        // Pairing runs once per collection, so each pass afterwards costs only dictionary lookups.
        if (Bundling) Pair();
        Plugin.Log.LogInfo(
            $"{Tag} Light bake: {_lights.Count} lights collected once in {watch.Elapsed.TotalSeconds:F2}s" +
            (Bundling ? $", {Mates.Count} lava-fall pairs bundled for the bake." : "."));
    }

    /// <summary>A front's stacked lava lights: two point lamps next to each
    /// other in the one <c>BakedLights</c> group on a <c>LavaRiver</c>, at
    /// equal radii, matched down the scene's order.</summary>
    static void Pair()
    {
        BakedVolumeLight? pending = null;
        Transform? stack = null;
        foreach (var light in _lights)
        {
            // Destroyed lights still sit in the list; a null one gets no group and breaks any
            // pending pair.
            var group = light != null ? light.transform.parent : null;
            var stacks = group != null && group.name == "BakedLights" && group.parent != null &&
                         group.parent.GetComponent<LavaRiver>() != null;
            // A light from another group, or one not in a lava stack, drops the waiting lamp, so
            // pairs never cross groups.
            if (!stacks || group != stack) { pending = null; stack = stacks ? group : null; }
            if (!stacks) continue;
            // The first lamp of a possible pair waits here until the next light in scene order is
            // seen.
            if (pending == null) { pending = light!; continue; }
            // Only point lamps whose radii agree within one percent pair.
            var match = pending.mode == BakedVolumeLight.LightModes.Point &&
                        light!.mode == BakedVolumeLight.LightModes.Point &&
                        Mathf.Abs(pending.radius - light.radius) <= 0.01f * Mathf.Max(pending.radius, light.radius);
            // Matched lamps are both consumed, so in a run A, B, C only A and B pair and C waits
            // for the next one.
            if (match)
            {
                Mates[pending] = light!;
                FirstOf[light!] = pending;
                pending = null;
            }
            else pending = light!;
        }
    }

    /// <summary>One pass's output: lamps, each a lit lamp and its partner
    /// when it has one.</summary>
    internal struct Unit
    {
        internal BakedVolumeLight A;
        internal BakedVolumeLight? B;
        /// <summary>Where the lamp stands: the pair's midpoint when bundled.</summary>
        internal Vector3 At;
        /// <summary>The lamp's reach, from
        /// <see cref="FinalAscentLightChunks.ReachOf"/>.</summary>
        internal float Reach;
    }

    /// <summary>Every active lamp as one unit, a bundled pair as one unit;
    /// a partner is passed over while its first lamp is active.</summary>
    internal static List<Unit> Units(LightVolume volume)
    {
        var units = new List<Unit>();
        var lights = Lights(volume);
        if (lights == null) return units;
        foreach (var light in lights)
        {
            // Inactive lamps are left out, and so is a partner whose first lamp is on, so a
            // bundled pair gives one unit.
            if (light == null || !light.isActiveAndEnabled || FirstOn(light)) continue;
            Vector3 at = light.transform.position;
            // If the partner is off, the first lamp stands alone at its own position and reach.
            if (Mates.TryGetValue(light, out var b) && b != null && b.isActiveAndEnabled)
            {
                Vector3 b3 = b.transform.position;
                // The larger of the two radii is used, so the merged sphere still covers both when
                // the radii differ by up to one percent.
                float merged = FinalAscentLightSplit.MergedRadius(at, b3, Mathf.Max(light.radius, b.radius));
                units.Add(new Unit { A = light, B = b, At = 0.5f * (at + b3),
                                     Reach = FinalAscentLightChunks.ReachOf(merged) });
            }
            else units.Add(new Unit { A = light, At = at,
                                      Reach = FinalAscentLightChunks.ReachOf(light) });
        }
        return units;
    }

    /// <summary>vanilla's GpuLight layout, checked against the game: 13
    /// floats, 52 bytes, the members this writes at their offsets.</summary>
    internal static bool LayoutMatches()
    {
        try
        {
            var gpu = AccessTools.Inner(typeof(LightVolume), "GpuLight");
            // The buffer is released through vanilla's disposeAction field; without that field,
            // serving is refused instead of leaking buffers.
            if (gpu == null || DisposeSlot == null || Marshal.SizeOf(gpu) != 52) return false;
            string[] members = { "Position", "ConeSize", "Direction", "Radius", "Color", "Falloff", "ConeFalloff" };
            // These offsets must match the floats Write adds, in order: 3 for position, 1 for
            // cone, 3 for direction, 1 for radius, 3 for colour and 2 for falloffs, which is 13
            // floats, 0..48.
            int[] offsets = { 0, 12, 16, 28, 32, 44, 48 };
            for (int i = 0; i < members.Length; i++)
                if ((int)Marshal.OffsetOf(gpu, members[i]) != offsets[i]) return false;
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Build the lights buffer from the cached lights.</summary>
    internal static bool Serve(LightVolume volume, out ComputeBuffer? buffer, out int count)
    {
        buffer = null;
        count = 0;
        // After one failure, _broken stays set until the domain reloads, since Begin does not
        // clear it.
        if (!_session || _broken || volume == null) return false;
        try
        {
            // Lights cannot be null here because the session and volume were checked just above.
            var lights = Lights(volume)!;
            var data = new List<float>(lights.Count * GpuFloats);
            foreach (var light in lights)
            {
                if (light == null || !light.isActiveAndEnabled) continue;
                // Point and cone only.
                if (light.mode != BakedVolumeLight.LightModes.Point &&
                    light.mode != BakedVolumeLight.LightModes.Cone) return false;
                // A partner is drawn together with its first lamp.
                if (FirstOn(light)) continue;
                if (Mates.TryGetValue(light, out var mate) && mate != null && mate.isActiveAndEnabled)
                    Merged(light, mate, data);
                else Single(light, data);
                // count counts GPU lamps, so a bundled pair counts once.
                count += 1;
            }
            // Keep at least one slot, even with no lights.
            int slots = Math.Max(1, count);
            while (data.Count < slots * GpuFloats) data.Add(0f);
            // The stride, 52, is GpuFloats * 4 bytes, which LayoutMatches checks against GpuLight.
            var gpu = new ComputeBuffer(slots, 52);
            gpu.SetData(data);
            // The buffer is chained onto vanilla's dispose delegate, so whatever releases
            // vanilla's buffers releases this one too.
            DisposeSlot!.SetValue(null, (Action)DisposeSlot.GetValue(null) + new Action(gpu.Dispose));
            buffer = gpu;
            Passes += 1;
            Calls += count;
            return true;
        }
        catch (Exception ex)
        {
            // Returning false lets the prefix fall back to vanilla's BuildLights for this call and
            // for every later one.
            _broken = true;
            buffer = null;
            count = 0;
            Plugin.Log.LogWarning($"{Tag} Light bake: serving the cached lights failed ({ex.Message}) - vanilla walks the scene.");
            return false;
        }
    }

    /// <summary>True when a lamp is a partner whose first lamp is active,
    /// so the first lamp draws for both.</summary>
    static bool FirstOn(BakedVolumeLight light) =>
        FirstOf.TryGetValue(light, out var first) && first != null && first.isActiveAndEnabled;

    /// <summary>GpuLight for a standalone lamp, written as the member list in
    /// layout order.</summary>
    static void Single(BakedVolumeLight light, List<float> data)
    {
        var color = new Vector3(light.color.r, light.color.g, light.color.b) * light.intensity;
        // Cone angles are stored in radians, and point lamps write a cone of 0.
        float cone = light.mode == BakedVolumeLight.LightModes.Cone ? light.coneSize * Mathf.Deg2Rad : 0f;
        // The order of arguments follows the GpuLight member order.
        Write(data, light.transform.position, cone, light.transform.forward,
              light.radius, color, light.falloff, light.coneFalloff);
    }

    /// <summary>One lamp for a bundled pair: positions averaged, radius taking
    /// the union of the pair's spheres, colour summed, facing and falloff
    /// taken from the first lamp.</summary>
    static void Merged(BakedVolumeLight first, BakedVolumeLight second, List<float> data)
    {
        Vector3 f = first.transform.position;
        Vector3 s = second.transform.position;
        var color = new Vector3(first.color.r, first.color.g, first.color.b) * first.intensity +
                    new Vector3(second.color.r, second.color.g, second.color.b) * second.intensity;
        // For example, lamps 10 apart with radius 20 merge to 25.
        float radius = FinalAscentLightSplit.MergedRadius(f, s, Mathf.Max(first.radius, second.radius));
        // The cone is always 0, because only point lamps are ever paired.
        Write(data, 0.5f * (f + s), 0f, first.transform.forward,
              radius, color, first.falloff, first.coneFalloff);
    }

    static void Write(List<float> data, Vector3 at, float cone, Vector3 facing,
                      float radius, Vector3 color, float falloff, float coneFalloff)
    {
        data.Add(at.x); data.Add(at.y); data.Add(at.z);
        data.Add(cone);
        data.Add(facing.x); data.Add(facing.y); data.Add(facing.z);
        data.Add(radius);
        data.Add(color.x); data.Add(color.y); data.Add(color.z);
        data.Add(falloff);
        data.Add(coneFalloff);
    }

    // LightVolume's GpuLight is 13 floats: 52 bytes.
    const int GpuFloats = 13;
    static readonly FieldInfo? DisposeSlot = AccessTools.Field(typeof(LightVolume), "disposeAction");
}

/// <summary>
/// Replaces LightVolume's BuildLights with the lights served from memory by
/// <see cref="FinalAscentLightLamps"/>; when serving fails, vanilla's own
/// BuildLights runs.
/// </summary>
[HarmonyPatch]
internal static class FinalAscentBuildLightsPatch
{
    private static System.Reflection.MethodBase? Target()
    {
        var method = AccessTools.Method(typeof(LightVolume), "BuildLights");
        // The return type is checked because the prefix writes an int __result.
        return method != null && method.ReturnType == typeof(int) ? method : null;
    }

    private static bool Prepare()
    {
        // If either check fails, the patch is not applied at all, so vanilla runs unchanged.
        if (Target() != null && FinalAscentLightLamps.LayoutMatches()) return true;
        Plugin.Log.LogWarning("[FinalAscent] Light bake: vanilla's BuildLights changed - it walks the scene on every pass.");
        return false;
    }

    private static System.Reflection.MethodBase? TargetMethod() => Target();

    private static bool Prefix(LightVolume __instance, ref ComputeBuffer? lightBuffer, ref int __result)
    {
        // A true return runs vanilla, which happens outside a session, after a failure or for an
        // unsupported mode.
        if (!FinalAscentLightLamps.Serve(__instance, out var buffer, out int count)) return true;
        lightBuffer = buffer;
        __result = count;
        // Returning false skips vanilla's BuildLights, because the buffer and count are already
        // set.
        return false;
    }
}
