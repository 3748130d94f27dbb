using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    /// <summary>
    /// The view a bake takes of the world.
    ///
    /// The valid renderers of a volume are collected once, with their world bounds, and reused
    /// for every pass on that volume. A pass then sees only what can fall in its own Z span, and
    /// in a chain with descents only its own blocks.
    /// </summary>
    internal static class FinalAscentLightRenderers
    {
        private const string Tag = "[FinalAscent]";

        // Reflected from the game's LightVolume. Bound once.
        private static readonly Func<LightVolume, MeshRenderer, bool> Valid = Bind();
        private static readonly AccessTools.FieldRef<LightVolume, GameObject> SceneParent = Parent();

        /// <summary>
        /// Null means no block limit for the pass.
        /// </summary>
        private static HashSet<int> _own;
        private static bool _session;
        private static LightVolume _for;
        private static List<Entry> _cache;
        private static bool _thin;
        private static bool _boxed;
        private static Vector3 _min;
        private static Vector3 _max;

        /// <summary>
        /// Low/High is the world Z span of the transformed bounds. Min/Max is a cube of
        /// half-size body around the centre. Owner is -1 when no owned transform lies above.
        /// </summary>
        private struct Entry
        {
            public MeshRenderer Renderer;
            public float Low, High;
            public Vector3 Min, Max;
            public float Size;
            public int Owner;
            public Mesh Mesh;
        }

        /// <summary>Renderers left out because they belong to another block.</summary>
        internal static long Foreign { get; private set; }

        /// <summary>Renderers offered.</summary>
        internal static long Served { get; private set; }

        /// <summary>Renderers left out because their box misses the pass's box.</summary>
        internal static long Culled { get; private set; }

        /// <summary>Renderers left out because they are thinner than half the ray spacing.</summary>
        internal static long Thin { get; private set; }

        private static Func<LightVolume, MeshRenderer, bool> Bind()
        {
            try
            {
                return AccessTools.MethodDelegate<Func<LightVolume, MeshRenderer, bool>>(
                    AccessTools.Method(typeof(LightVolume), "CheckRendererValid"), null, true);
            }
            catch (Exception) { return null; }
        }

        private static AccessTools.FieldRef<LightVolume, GameObject> Parent()
        {
            try { return AccessTools.FieldRefAccess<LightVolume, GameObject>("sceneParent"); }
            catch (Exception) { return null; }
        }

        /// <summary>Open a session. Called by the bake around each volume.</summary>
        internal static void Begin(bool thin)
        {
            // A session opens only when both reflected members bound. Otherwise Serve always
            // returns false and the game walks the renderers itself.
            _session = Valid != null && SceneParent != null;
            _for = null;
            _cache = null;
            _thin = thin;
            _boxed = false;
            Served = 0;
            Culled = 0;
            Thin = 0;
            Foreign = 0;
            _own = null;
        }

        internal static void End()
        {
            _session = false;
            _for = null;
            _cache = null;
            _thin = false;
            _boxed = false;
        }

        /// <summary>
        /// Restrict the next pass to renderers whose box overlaps this one.
        /// </summary>
        internal static void Box(Vector3 min, Vector3 max)
        {
            _boxed = true;
            _min = min;
            _max = max;
        }

        internal static void Unbox()
        {
            _boxed = false;
            _own = null;
        }

        /// <summary>
        /// In a chain with descents, limit the next pass to renderers of these blocks, plus the
        /// block below each one whose shore reaches down. A negative block lifts the limit.
        /// </summary>
        internal static void Own(IEnumerable<int> blocks)
        {
            // Outside a chain with descents the limit is cleared, and the blocks argument is
            // ignored.
            if (!FinalAscentBuilder.ChainBuild || !FinalAscentChain.HasDown(FinalAscentChain.Run))
            {
                _own = null;
                return;
            }
            _own = new HashSet<int>();
            foreach (int b in blocks)
            {
                // One negative block drops the whole set, including blocks already added.
                if (b < 0) { _own = null; return; }
                _own.Add(b);
                // Example: owning block 3 also takes block 2 when ShoreDown(2) is true.
                if (FinalAscentChain.ShoreDown(b - 1)) _own.Add(b - 1);
            }
        }

        /// <summary>
        /// The pass for one volume, walking the renderers once and serving the rest. Returns false
        /// when it must be left to the game, which then does the walk itself.
        /// </summary>
        internal static bool Serve(LightVolume volume, Action<MeshRenderer> action)
        {
            if (!_session || !FinalAscentLightChunks.Running || volume == null) return false;

            // The cache is keyed by volume reference. Serving a different volume collects again
            // and drops the previous cache.
            if (_cache == null || _for != volume) Collect(volume);

            float from = FinalAscentLightChunks.OccluderFromZ;
            float to = FinalAscentLightChunks.OccluderToZ;
            // A bake samples at 0.5 x raySpacing; a renderer thinner than that is left out when
            // the session asked for it.
            float tooThin = _thin ? 0.5f * volume.raySpacing : 0f;
            for (int i = 0; i < _cache.Count; i++)
            {
                Entry e = _cache[i];
                // Renderers destroyed since collection compare equal to null and are skipped
                // without being counted.
                if (e.Renderer == null) continue;
                // The order of tests decides which counter a renderer lands in. Z-span misses
                // count nowhere; thin comes before foreign, and foreign before culled.
                if (e.High < from || e.Low > to) continue;
                if (e.Size < tooThin) { Thin++; continue; }
                // Renderers with Owner -1 are always kept, even under a block limit.
                if (_own != null && e.Owner >= 0 && !_own.Contains(e.Owner)) { Foreign++; continue; }
                if (_boxed)
                {
                    if (e.Max.x < _min.x || e.Min.x > _max.x
                        || e.Max.y < _min.y || e.Min.y > _max.y
                        || e.Max.z < _min.z || e.Min.z > _max.z) { Culled++; continue; }
                }
                Served++;
                action(e.Renderer);
            }
            // True even when nothing was served, so the game does not walk the renderers again.
            return true;
        }

        // -----------------------------------------------------------------

        private static void Collect(LightVolume volume)
        {
            Stopwatch sw = Stopwatch.StartNew();
            _for = volume;
            _cache = new List<Entry>();

            // SceneParent is non-null here, because a session only opens when it bound.
            GameObject root = SceneParent.Invoke(volume);
            GameObject[] roots;
            if (root != null) roots = new[] { root };
            else
            {
                // Without a scene parent the whole active scene is walked.
                Scene active = SceneManager.GetActiveScene();
                roots = active.GetRootGameObjects();
            }

            Dictionary<Transform, int> owners = Owners();

            foreach (GameObject r in roots)
            {
                foreach (MeshRenderer mr in r.GetComponentsInChildren<MeshRenderer>())
                {
                    // The cache holds only renderers the game's check accepted at collection time.
                    // Later changes are not seen until another volume triggers a collect.
                    if (!Valid(volume, mr)) continue;
                    MeshFilter mf = mr.GetComponent<MeshFilter>();
                    Mesh mesh = mf != null ? mf.sharedMesh : null;
                    if (mesh == null)
                    {
                        // No mesh, so no bounds: served on every pass, never culled.
                        _cache.Add(new Entry
                        {
                            Renderer = mr, Low = float.NegativeInfinity, High = float.PositiveInfinity,
                            Min = Vector3.negativeInfinity, Max = Vector3.positiveInfinity,
                            Size = float.PositiveInfinity,
                            Owner = OwnerOf(mr.transform, owners)
                        });
                        continue;
                    }

                    // PEAK intersects rays in world space, so the local bounds are carried into
                    // world space: the Z span uses the world Z reach of the transformed extents,
                    // the box the length of the scaled extents.
                    Matrix4x4 l2w = mr.transform.localToWorldMatrix;
                    Vector3 c = l2w.MultiplyPoint3x4(mesh.bounds.center);
                    Vector3 e = mesh.bounds.extents;
                    // Example: extents (1, 2, 0.5) with scale (2, 1, 4) give rx = ry = rz = 2 and
                    // radius 2. Body is √12 ≈ 3.46, and Size ≈ 6.93.
                    Vector3 s = l2w.lossyScale;
                    float rx = Mathf.Abs(e.x * s.x), ry = Mathf.Abs(e.y * s.y), rz = Mathf.Abs(e.z * s.z);
                    float radius = Mathf.Abs(l2w.m20) * e.x + Mathf.Abs(l2w.m21) * e.y + Mathf.Abs(l2w.m22) * e.z;
                    // Body is the half-diagonal of the scaled box, so the cube c ± body contains
                    // that box under any rotation.
                    float body = new Vector3(e.x * s.x, e.y * s.y, e.z * s.z).magnitude;

                    _cache.Add(new Entry
                    {
                        Renderer = mr,
                        Low = c.z - radius,
                        High = c.z + radius,
                        Min = c - Vector3.one * body, Max = c + Vector3.one * body,
                        Size = 2f * body,
                        Owner = OwnerOf(mr.transform, owners),
                        Mesh = mesh
                    });
                }
            }

            Plugin.Log.LogInfo(Tag + " Light bake: " + _cache.Count + " valid renderers collected once in "
                               + sw.Elapsed.TotalSeconds.ToString("F1") + "s - "
                               + "each pass gets only its Z span" + (owners != null ? ", and in a chain with descents only its own blocks." : "."));
        }

        /// <summary>
        /// An owner to every chain instance's terrain and its Content root; null outside a chain
        /// with descents.
        /// </summary>
        private static Dictionary<Transform, int> Owners()
        {
            // Same gate as Own, so owners are only built when a block limit can apply.
            if (!FinalAscentBuilder.ChainBuild || !FinalAscentChain.HasDown(FinalAscentChain.Run)) return null;
            List<ChainInstance> instances = FinalAscentChain.Instances;
            var owners = new Dictionary<Transform, int>();
            foreach (ChainInstance b in instances)
            {
                // Only roots owned by their own instance are recorded. A root owned by another
                // instance resolves through whatever owned transform lies above it.
                if (b.Root != null && b.Owner == b.Index) owners[b.Root.transform] = b.Index;
            }
            // Terrains are written second, so a transform that is both a root and a terrain takes
            // the terrain's Index.
            foreach (ChainInstance b in instances)
            {
                if (b.Terrain != null) owners[b.Terrain.transform] = b.Index;
            }
            return owners;
        }

        /// <summary>
        /// The owner of the nearest owned transform above - or of - one renderer, or -1. Memoised
        /// into the dictionary itself, so a whole subtree resolves once and every further renderer
        /// under it stops at its own first step.
        /// </summary>
        private static int OwnerOf(Transform at, Dictionary<Transform, int> known)
        {
            if (known == null) return -1;
            // The trail includes the renderer's own transform. Transforms with no owner are
            // memoised as -1 too, so unowned subtrees also resolve only once.
            List<Transform> trail = new List<Transform>();
            int owner = -1;
            for (Transform t = at; t != null; t = t.parent)
            {
                int hit;
                if (known.TryGetValue(t, out hit)) { owner = hit; break; }
                trail.Add(t);
            }
            // Example: renderer R under A under root X (owner 2). The trail [R, A] is set to 2,
            // and a sibling of R stops at A.
            foreach (Transform t in trail) known[t] = owner;
            return owner;
        }
    }
}
