using System.Collections.Generic;
using HarmonyLib;
using System;
using System.Diagnostics;
using UnityEngine.SceneManagement;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// Shadow-caster cache for one light volume at a time. It is filled once per volume in a session
/// and filtered per pass by Z span, size and the chunk box.
/// </summary>
internal static class FinalAscentLightRenderers {
    private const string Tag = "[FinalAscent]";

    /// <summary>One entry per valid shadow caster of a volume: its world-space reach along Z and
    /// along X/Y/Z, and the size of its whole box.</summary>
    private struct Entry {
        internal MeshRenderer Renderer;
        internal float Low, High;
        internal Vector3 Min, Max;
        internal float Size;
    }

    /// <summary>
    /// PEAK's own test of whether a renderer may cast a bake shadow. Null if it cannot be bound,
    /// in which case no session opens and the patch simply passes through.
    /// </summary>
    private static readonly Func<LightVolume, MeshRenderer, bool> Valid = Bind();

    /// <summary>
    /// Null when the field cannot be bound. Begin then opens no session, just as it does when Valid
    /// is null.
    /// </summary>
    private static readonly AccessTools.FieldRef<LightVolume, GameObject> SceneParent = Parent();

    /// <summary>
    /// Both reflection handles must be bound for a session to open. Serve checks this flag first,
    /// so an unbound handle is never called.
    /// </summary>
    private static bool _session;
    private static LightVolume _for;
    /// <summary>
    /// Holds casters for _for only. A different volume rebuilds the whole list.
    /// </summary>
    private static List<Entry> _cache;
    private static bool _thin;

    /// <summary>The chunk's box, set with <see cref="Box"/>; casters wholly outside it are culled.</summary>
    private static bool _boxed;
    private static Vector3 _min, _max;
    internal static long Served { get; private set; }
    internal static long Culled { get; private set; }

    /// <summary>Casters dropped as too small to take a shadow of any importance: apparent size under
    /// half a bake step.</summary>
    internal static long Thin { get; private set; }

    private static Func<LightVolume, MeshRenderer, bool> Bind() {
        try {
            return AccessTools.MethodDelegate<Func<LightVolume, MeshRenderer, bool>>(
                AccessTools.Method(typeof(LightVolume), "CheckRendererValid"));
        } catch (Exception) {
            return null;
        }
    }

    private static AccessTools.FieldRef<LightVolume, GameObject> Parent() {
        try {
            return AccessTools.FieldRefAccess<LightVolume, GameObject>("sceneParent");
        } catch (Exception) {
            return null;
        }
    }

    /// <summary>Opens one bake session and resets its counters; <paramref name="thin"/> drops
    /// casters under half a bake step.</summary>
    internal static void Begin(bool thin) {
        // Opening a session drops any cache from an earlier one, so a later scene gets its casters
        // collected afresh.
        _session = Valid != null && SceneParent != null;
        _for = null;
        _cache = null;
        _thin = thin;
        _boxed = false;
        Served = 0;
        Culled = 0;
        Thin = 0;
    }

    /// <summary>
    /// The counters are kept after End so the finished session's totals can still be read.
    /// </summary>
    internal static void End() {
        _session = false;
        _for = null;
        _cache = null;
        _thin = false;
        _boxed = false;
    }

    /// <summary>
    /// Stays in force until Unbox or the next Begin or End. Every Serve call in between culls
    /// against this box.
    /// </summary>
    internal static void Box(Vector3 min, Vector3 max) {
        _boxed = true;
        _min = min;
        _max = max;
    }
    internal static void Unbox() => _boxed = false;

    /// <summary>Hands the volume's cached renderers within the pass's Z span to
    /// <paramref name="action"/>. False when no session is open or no chunk bake is running,
    /// so PEAK's own walk runs.</summary>
    internal static bool Serve(LightVolume volume, Action<MeshRenderer> action) {
        // Returning false lets PEAK walk the renderers itself. This happens outside a session,
        // outside a chunk bake, and for a null volume.
        if (!_session || !FinalAscentLightChunks.Running || volume == null) return false;
        // Only one volume is cached, so alternating between two volumes recollects on every
        // switch.
        if (_cache == null || _for != volume) Collect(volume);

        float zFrom = FinalAscentLightChunks.OccluderFromZ;
        float zTo = FinalAscentLightChunks.OccluderToZ;

        // Half a bake step: a caster this small cannot put a shadow into two neighbouring voxels.
        float minSize = _thin ? 0.5f * volume.raySpacing : 0f;

        for (int i = 0; i < _cache.Count; i++) {
            Entry entry = _cache[i];
            // A destroyed renderer compares equal to null under Unity's overload, so it is skipped
            // rather than handed on.
            if (entry.Renderer == null) continue;
            // Keeps casters whose Z reach overlaps [zFrom, zTo] at all, including ones touching
            // only at an end.
            if (entry.High < zFrom || entry.Low > zTo) continue;
            // Size is the box diameter. With raySpacing 1, a caster of size 0.4 is dropped and one
            // of size 0.5 is kept. Entries with no mesh have infinite size and are never dropped.
            if (entry.Size < minSize) {
                Thin++;
                continue;
            }

            // Anything whose box lies wholly outside the chunk's box.
            if (_boxed && (entry.Max.x < _min.x || entry.Min.x > _max.x ||
                           entry.Max.y < _min.y || entry.Min.y > _max.y ||
                           entry.Max.z < _min.z || entry.Min.z > _max.z)) {
                Culled++;
                continue;
            }

            Served++;
            action(entry.Renderer);
        }
        return true;
    }

    /// <summary>
    /// Walks every MeshRenderer under the volume's scene parent, or under all roots of the active
    /// scene, and keeps the ones PEAK accepts. This is costly, which is why it runs once per
    /// volume.
    /// </summary>
    private static void Collect(LightVolume volume) {
        Stopwatch clock = Stopwatch.StartNew();
        _for = volume;
        _cache = new List<Entry>();

        // The volume's scene parent, else every root of the active scene.
        GameObject root = SceneParent(volume);
        GameObject[] roots = root != null ? new[] { root } : SceneManager.GetActiveScene().GetRootGameObjects();

        foreach (GameObject r in roots) {
            MeshRenderer[] renderers = r.GetComponentsInChildren<MeshRenderer>();
            for (int i = 0; i < renderers.Length; i++) {
                MeshRenderer m = renderers[i];
                // Only called inside a session, and a session opens only when Valid is bound, so
                // Valid is not null here.
                if (!Valid(volume, m)) continue;

                MeshFilter mf = m.GetComponent<MeshFilter>();
                Mesh mesh = mf != null ? mf.sharedMesh : null;
                if (mesh == null) {
                    // Nothing to bound on: keep it and let it cast everywhere.
                    _cache.Add(new Entry {
                        Renderer = m,
                        Low = float.NegativeInfinity, High = float.PositiveInfinity,
                        Min = Vector3.negativeInfinity, Max = Vector3.positiveInfinity,
                        Size = float.PositiveInfinity,
                    });
                    continue;
                }

                // The mesh centre goes through the full transform. For the radius the extents are
                // only scaled, because rotation is covered by the generous bounds below.
                Matrix4x4 l2w = m.transform.localToWorldMatrix;
                Vector3 center = l2w.MultiplyPoint3x4(mesh.bounds.center);
                Vector3 ext = mesh.bounds.extents;
                Vector3 sc = l2w.lossyScale;

                // The box's world Z reach from the transform's Z row, and the scaled extents' length
                // as the box radius: this over-covers a rotated caster and never under-covers one.
                float zCover = Mathf.Abs(l2w.m20) * ext.x + Mathf.Abs(l2w.m21) * ext.y + Mathf.Abs(l2w.m22) * ext.z;
                // Example: extents (1,2,2) at scale 1, unrotated, give a Z reach of ±2, a radius
                // of 3 and a size of 6.
                float radius = new Vector3(ext.x * sc.x, ext.y * sc.y, ext.z * sc.z).magnitude;

                _cache.Add(new Entry {
                    Renderer = m,
                    Low = center.z - zCover,
                    High = center.z + zCover,
                    Min = center - Vector3.one * radius,
                    Max = center + Vector3.one * radius,
                    Size = 2f * radius,
                });
            }
        }

        Plugin.Log.LogInfo($"{Tag} Light bake: {_cache.Count} valid renderers collected once in {clock.Elapsed.TotalSeconds:F1}s - " +
                           $"each pass gets only its Z span.");
    }
}

/// <summary>
/// PEAK's walk over a volume's shadow casters, served from the cache while a chunk bake runs.
/// </summary>
[HarmonyPatch(typeof(LightVolume), nameof(LightVolume.IterateRenderers))]
internal static class FinalAscentLightRenderersPatch {
    /// <summary>
    /// Returning false skips PEAK's own walk whenever Serve has already fed the action.
    /// </summary>
    private static bool Prefix(LightVolume __instance, Action<MeshRenderer> action)
        => !FinalAscentLightRenderers.Serve(__instance, action);
}
