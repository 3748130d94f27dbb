using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Peak;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// The light bake cut into slabs along Z, so the whole light map never has to be
    /// baked in one go. Each slab is baked on its own and copied into one combined
    /// array, which is handed to the volume as a single map once every slab is in.
    /// </summary>
    internal static class FinalAscentLightChunks
    {
        /// <summary>
        /// Prefix for every log line, so this mod's bake messages can be filtered out of the shared
        /// BepInEx log.
        /// </summary>
        private const string Tag = "[FinalAscent]";

        private const float Overlap = 0.15f; // how far a chunk reaches into its neighbours

        /// <summary>A first chunk faster than this (in seconds) lets the rest run with more rays.</summary>
        private const float Roomy = 20f;

        /// <summary>A chunk slower than this (in seconds) halves the rays for the chunks after it.</summary>
        private const float Strained = 5f;

        /// <summary>Metres added to a lamp's radius, and around a lamp for the occluder span.</summary>
        private const float LampSlack = 5f;

        /// <summary>
        /// Set by the bake while a chunk runs: the only lamps that need to stay - see
        /// `OnlyNearbyLamps`.
        /// </summary>
        internal static HashSet<BakedVolumeLight> Only;

        /// <summary>How far a lamp's light reaches, with some slack.</summary>
        internal static float ReachOf(BakedVolumeLight lamp) => ReachOf(lamp.radius);
        /// <summary>
        /// A radius of 10 gives a reach of 16 m.
        /// </summary>
        internal static float ReachOf(float radius) => radius * 1.1f + LampSlack;

        /// <summary>
        /// Lamps with nothing of their light inside the slab are switched off for the
        /// duration of the bake and put straight back. The lamps that stay widen the
        /// occluder span around their position.
        /// </summary>
        private static void OnlyNearbyLamps()
        {
            _dimmed.Clear();
            // The occluder span starts as the slab. It stays that way if narrowing fails below,
            // because these values are set before the try.
            OccluderFromZ = FromZ;
            OccluderToZ = ToZ;
            var from = FromZ;
            var to = ToZ;

            try
            {
                var lamps = FinalAscentLightLamps.Lights(_volume)?.ToArray()
                    ?? UnityEngine.Object.FindObjectsByType<BakedVolumeLight>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);

                foreach (var light in lamps)
                {
                    if (light == null || !light.isActiveAndEnabled) continue;
                    var reach = ReachOf(light);
                    var at = light.transform.position;
                    var z = at.z;

                    // Only a null Only means no extra restriction. Otherwise a lamp missing from
                    // it goes off even when it reaches the slab.
                    if (z + reach < FromZ || z - reach > ToZ || (Boxed && !InGrid(at, reach)) || (Only != null && !Only.Contains(light)))
                    {
                        light.enabled = false;
                        _dimmed.Add(light);
                        continue;
                    }

                    // Lamps that stay widen the occluder span by 5 m around themselves, so the
                    // geometry right next to a lamp in the margin still casts shadows.
                    from = Mathf.Min(from, z - LampSlack);
                    to = Mathf.Max(to, z + LampSlack);
                }
                OccluderFromZ = from;
                OccluderToZ = to;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{Tag} Narrowing the lights failed ({e.Message}) - the chunk bakes with all of them.");
                // Every lamp switched off so far is turned back on, so a failure leaves the chunk
                // lit by all lamps, never by a partial set.
                AllLampsBack();
            }
        }

        /// <summary>When set, a lamp must also reach into the grid sideways and vertically to stay on.</summary>
        internal static bool Boxed;

        /// <summary>Does the lamp's reach meet the current grid in X and Y?</summary>
        private static bool InGrid(Vector3 at, float reach)
        {
            // Only X and Y are tested here. Z is already tested against the slab by the caller.
            var spacing = _volume.raySpacing;
            var min = _volume.gridOffset;
            var max = min + spacing * new Vector3(_volume.gridRes.x, _volume.gridRes.y, _volume.gridRes.z);
            return at.x + reach >= min.x && at.x - reach <= max.x
                && at.y + reach >= min.y && at.y - reach <= max.y;
        }

        private static void AllLampsBack()
        {
            // A lamp may have been destroyed during the bake, so null entries are skipped.
            foreach (var light in _dimmed) if (light != null) light.enabled = true;
            _dimmed.Clear();
        }

        /// <summary>Is a chunked bake under way?</summary>
        internal static bool Running { get; private set; }

        /// <summary>Start of the current slab in Z, margin included.</summary>
        internal static float FromZ { get; private set; }

        /// <summary>End of the current slab in Z, margin included.</summary>
        internal static float ToZ { get; private set; }

        /// <summary>Start of the occluder span in Z for the current slab.</summary>
        internal static float OccluderFromZ { get; private set; }

        /// <summary>End of the occluder span in Z for the current slab.</summary>
        internal static float OccluderToZ { get; private set; }

        private static LightVolume _volume;

        /// <summary>
        /// What was actually carried out, including ray changes made during the bake.
        /// Read this when reporting the bake - `_plan` is the intent, not the result.
        /// </summary>
        internal static FinalAscentLightBudget.Plan Achieved { get; private set; }

        private static Action<bool> _done;
        private static FinalAscentLightBudget.Plan _plan;

        /// <summary>All the chunks together.</summary>
        private static NativeArray<byte> _combined;
        private static bool _held;

        private static uint3 _fullRes;
        private static Vector3 _fullOffset, _fullCenter;
        private static int _index, _rays, _wasRays, _bpp;

        /// <summary>First Z slice of the chunk being baked.</summary>
        private static int _at;
        private static float _started;

        /// <summary>The last chunk's map, destroyed once the next has replaced it.</summary>
        private static Texture3D _spent;

        /// <summary>Slice boundaries of the chunks, or null for equal depth.</summary>
        private static int[] _edges;
        private const int Buckets = 96;

        /// <summary>
        /// Bakes the volume, either whole or in chunks, and reports the outcome to
        /// <paramref name="done"/>.
        /// </summary>
        internal static void Run(LightVolume volume, FinalAscentLightBudget.Plan plan, Action<bool> done,
            bool narrow = false, bool shadeSea = true)
        {
            if (shadeSea)
                FinalAscentSeaShade.Exclude(volume.occluderMask, volume.raySpacing);
            // The volume's current map is not destroyed, even if it is the one left over from the
            // last bake.
            if (_spent != null && _spent != volume.lightMapData.Uncompressed) UnityEngine.Object.Destroy(_spent);
            _spent = null;
            _volume = volume;
            _done = done;
            _plan = plan;
            _rays = plan.Rays;
            // Saved so that Finish can put the volume's own ray count back on every outcome.
            _wasRays = volume.rayCount;
            _index = 0;
            Achieved = plan;

            if (!plan.Chunked && !narrow)
            {
                Bake(whole: true);
                return;
            }
            // Keeps the division in Start and the ray logic free of zero chunks.
            if (_plan.Chunks < 1) _plan.Chunks = 1;

            _fullRes = volume.gridRes;
            _fullOffset = volume.gridOffset;
            _fullCenter = volume.gridCenter;
            _bpp = CompressableLightMap.UncompressedBytesPerPixel;

            var bytes = (long)_fullRes.x * _fullRes.y * _fullRes.z * _bpp;
            // NativeArray lengths are int, so a map over 2 GB cannot be held. Zero or less means
            // an empty grid.
            if (bytes <= 0 || bytes > int.MaxValue)
            {
                Plugin.Log.LogWarning($"{Tag} The light map would be {bytes} bytes - that fits in " +
                    "no single array. Chunked baking is not possible with that.");
                Finish(false);
                return;
            }

            // The memory is cleared, so any slice that no chunk writes stays zero.
            _combined = new NativeArray<byte>((int)bytes, Allocator.Persistent,
                NativeArrayOptions.ClearMemory);
            _held = true;
            Running = true;

            Plugin.Log.LogInfo($"{Tag} Light bake in {_plan.Chunks} chunks: grid " +
                $"{_fullRes.x}x{_fullRes.y}x{_fullRes.z}, {bytes / 1048576} MB " +
                $"light map, {_rays} rays per voxel.");

            // Split must run before Next, because Start reads the edges it sets.
            Split();

            Next();
        }

        /// <summary>
        /// Splits the grid so each slab holds about the same amount of geometry, not the same
        /// depth: the triangle count of every baked renderer is spread over the Z buckets it
        /// covers, a flat floor is added per bucket so empty air still costs something, and a
        /// boundary is set wherever the running cost crosses an equal share of the total.
        /// </summary>
        private static void Split()
        {
            _edges = null;
            var chunks = _plan.Chunks;
            if (chunks <= 1 || _volume == null) return;

            try
            {
                var spacing = _volume.raySpacing;
                var z0 = _fullOffset.z;
                var span = _fullRes.z * spacing;
                if (span <= 0.01f) return;

                var cost = new long[Buckets];
                var mask = _volume.occluderMask;

                foreach (var renderer in UnityEngine.Object.FindObjectsByType<MeshRenderer>(
                    FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                {
                    if (!FinalAscentBakeFilter.Renderer(renderer, mask)) continue;

                    var filter = renderer.GetComponent<UnityEngine.MeshFilter>();
                    var shared = filter != null ? filter.sharedMesh : null;
                    if (!FinalAscentBakeFilter.Mesh(shared)) continue;

                    long triangles = 0;
                    for (int s = 0; s < shared.subMeshCount; s++)
                        triangles += (long)shared.GetIndexCount(s) / 3;
                    if (triangles <= 0) continue;

                    var bounds = renderer.bounds;
                    var from = Bucket(bounds.min.z, z0, span);
                    var to = Bucket(bounds.max.z, z0, span);
                    // Integer share, so the remainder is dropped. A 2-triangle mesh spread over 3
                    // buckets adds nothing.
                    var share = triangles / (to - from + 1);

                    for (int b = from; b <= to; b++) cost[b] += share;
                }

                long total = 0;
                for (int b = 0; b < Buckets; b++) total += cost[b];
                if (total <= 0) return;

                // The same floor goes into every bucket, so the total roughly doubles: 9600
                // triangles give 100 per bucket. Without it, empty stretches would cost nothing
                // and merge into one very deep chunk.
                var floor = total / Buckets;
                var left = 0L;

                for (int b = 0; b < Buckets; b++) { cost[b] += floor; left += cost[b]; }

                var edges = new int[chunks + 1];
                edges[0] = 0;
                edges[chunks] = (int)_fullRes.z;

                long taken = 0;
                int next = 1;
                for (int b = 0; b < Buckets && next < chunks; b++)
                {
                    taken += cost[b];
                    // Equivalent to taken / left >= next / chunks, kept in integers. One bucket
                    // can close several chunks at once when it alone holds more than one equal
                    // share.
                    while (next < chunks && taken * chunks >= left * next)
                    {
                        // Cuts fall only on bucket ends, scaled to slices. With 200 slices, bucket
                        // 47 ends at slice 200 * 48 / 96 = 100.
                        var cut = (int)((long)_fullRes.z * (b + 1) / Buckets);
                        // The lower bound gives every chunk at least one slice. The upper bound
                        // leaves one slice for each chunk still to come: with 200 slices and 4
                        // chunks, edge 1 is at most 197.
                        edges[next] = Mathf.Clamp(cut, edges[next - 1] + 1, (int)_fullRes.z - (chunks - next));
                        next++;
                    }
                }

                // Runs only when the buckets ran out before every edge was set. The missing edges
                // are then placed one slice apart.
                for (; next < chunks; next++)
                    edges[next] = Mathf.Clamp(edges[next - 1] + 1, edges[next - 1] + 1, (int)_fullRes.z - (chunks - next));

                _edges = edges;

                var sizes = new StringBuilder();
                for (int i = 0; i < chunks; i++) sizes.Append(i > 0 ? ", " : "").Append(edges[i + 1] - edges[i]);

                Plugin.Log.LogInfo($"{Tag} Chunks split by cost ({total} triangles, plus " +
                    $"a volume floor per bucket): slices per chunk {sizes}. " +
                    $"Equal depth would be {(int)_fullRes.z / chunks} - dense " +
                    "chunks get narrower, empty ones not arbitrarily wide.");

            }
            catch (Exception e)
            {
                _edges = null;
                Plugin.Log.LogWarning($"{Tag} Mass split failed ({e.Message}) - falling back to equal depth per chunk.");
            }
        }

        /// <summary>
        /// Bounds outside the grid are clamped into the first or last bucket, so out-of-range
        /// meshes still count towards the edge chunks.
        /// </summary>
        private static int Bucket(float z, float from, float span) =>
            Mathf.Clamp(Mathf.FloorToInt((z - from) / span * Buckets), 0, Buckets - 1);

        /// <summary>First Z slice of the chunk with this index.</summary>
        private static int Start(int index) =>
            _edges != null && index >= 0 && index < _edges.Length ? _edges[index]
                : (int)((long)_fullRes.z * index / _plan.Chunks);

        private static void Next()
        {
            if (_index >= _plan.Chunks) { Assemble(); return; }

            var start = Start(_index);
            var depth = Start(_index + 1) - start;
            // A chunk with no slices is skipped. This only happens with equal-depth splitting when
            // there are more chunks than slices.
            if (depth <= 0) { _index++; Next(); return; }

            var spacing = _volume.raySpacing;
            _at = start;

            _volume.gridRes = new uint3(_fullRes.x, _fullRes.y, (uint)depth);
            // The volume is narrowed to this chunk's slices, and Assemble restores the full grid
            // from the saved values.
            _volume.gridOffset = new Vector3(_fullOffset.x, _fullOffset.y, _fullOffset.z + start * spacing);
            _volume.gridCenter = _volume.gridOffset + 0.5f * spacing * new Vector3(
                _fullRes.x, _fullRes.y, depth);

            // The margin is 15% of the chunk's depth on each side. A 40-slice chunk at 2 m spacing
            // gets 12 m.
            var slab = depth * spacing * Overlap;
            FromZ = _volume.gridOffset.z - slab;
            ToZ = _volume.gridOffset.z + depth * spacing + slab;

            OnlyNearbyLamps();

            Plugin.Log.LogInfo($"{Tag} Chunk {_index + 1} of {_plan.Chunks}: " +
                $"{FromZ:0} to {ToZ:0} m (margin {slab:0} m), {_rays} rays, " +
                $"{_dimmed.Count} lights outside switched off, occluders {OccluderFromZ:0} to {OccluderToZ:0} m.");

            Bake(whole: false);
        }

        private static void Bake(bool whole)
        {
            _volume.rayCount = _rays;

            if (_plan.Guarded)
                FinalAscentLightBudget.Arm(new FinalAscentLightBudget.Plan
                {
                    Chunks = _plan.Chunks,
                    Rays = _rays,
                    At = whole ? 0 : _index + 1,
                    Hardware = _plan.Hardware
                });

            // Wall-clock time, so the ray adjustments in Collect see real duration, not scaled
            // game time.
            _started = Time.realtimeSinceStartup;
            Awaitable runner;
            try
            {
                runner = _volume.Bake(true);
                // The bake finishes asynchronously. Everything after it, including the next chunk,
                // runs from this callback.
                runner.GetAwaiter().OnCompleted(() =>
                {
                    try
                    {
                        // GetResult throws if the bake faulted, which sends the failure to Finish.
                        runner.GetAwaiter().GetResult();

                        if (whole) { Achieved = new FinalAscentLightBudget.Plan { Chunks = 1, Rays = _rays, Guarded = _plan.Guarded, Hardware = _plan.Hardware }; Finish(true); }
                        else Collect();
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogError($"{Tag} Light bake failed: {e}");
                        Finish(false);
                    }
                });
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"{Tag} Light bake could not be started: {e}");
                Finish(false);
            }
        }

        /// <summary>
        /// Copies one chunk's map over the right place in the whole map and lets go of the
        /// previous chunk's map, then adjusts the rays for the chunks still to come and moves on.
        /// </summary>
        private static void Collect()
        {
            // Timed before copying, so the adjustments in Collect measure the bake alone.
            var seconds = Time.realtimeSinceStartup - _started;

            try
            {
                var map = _volume.lightMapData.Uncompressed;
                if (map == null)
                {
                    Plugin.Log.LogWarning($"{Tag} Chunk {_index + 1} delivered no light map.");
                    Finish(false);
                    return;
                }

                var data = map.GetPixelData<byte>(0);
                // One slice is x * y pixels and chunks are whole runs of slices, so a chunk's
                // place in the combined array is its first slice times the slice size. For
                // example, 64 x 32 x 8 bytes at slice 10 gives 163840.
                var at = _at * (int)_fullRes.x * (int)_fullRes.y * _bpp;
                // Checked before copying, because NativeArray.Copy throws on a range past the end.
                if (at < 0 || at + data.Length > _combined.Length)
                {
                    Plugin.Log.LogWarning($"{Tag} Chunk {_index + 1} does not fit into the whole " +
                        $"({at} + {data.Length} > {_combined.Length}).");
                    Finish(false);
                    return;
                }

                NativeArray<byte>.Copy(data, 0, _combined, at, data.Length);

                // The previous map is only destroyed now, after this chunk's map has replaced it,
                // so the map the volume holds is never destroyed.
                var previous = _spent;
                _spent = map;
                if (previous != null && previous != map) UnityEngine.Object.DestroyImmediate(previous);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{Tag} Collecting the chunk failed: {e.Message}");
                Finish(false);
                return;
            }

            Plugin.Log.LogInfo($"{Tag} Chunk {_index + 1} of {_plan.Chunks} done after {seconds:F1}s.");
            // Lamps come back before the next chunk, which switches off its own set from scratch.
            AllLampsBack();
            FinalAscentLightMeshGuard.Slice(_index + 1, _plan.Chunks);

            // Only the first chunk can raise the rays, and never beyond the volume's own count,
            // which is doubled at most. A first chunk that takes between 5 and 20 s is doubled
            // here and halved again just below.
            if (_index == 0 && !_plan.Humbled && _rays < _wasRays && seconds < Roomy)
            {
                var more = Mathf.Min(_wasRays, _rays * 2);
                if (more > _rays)
                {
                    Plugin.Log.LogInfo($"{Tag} The first chunk took only {seconds:F1}s - the " +
                        $"rest run with {more} instead of {_rays} rays.");
                    _rays = more;
                }
            }

            // Never after the last chunk, and never below 16 rays. This setting holds for every
            // later chunk, because the rays are never raised again.
            if (seconds > Strained && _index + 1 < _plan.Chunks && _rays > 16)
            {
                var fewer = Mathf.Max(16, _rays / 2);
                Plugin.Log.LogWarning($"{Tag} Chunk {_index + 1} took {seconds:F1}s - that is " +
                    $"over the threshold of {Strained:F0}s. The remaining " +
                    $"{_plan.Chunks - _index - 1} run with {fewer} instead of " +
                    $"{_rays} rays. Better a coarser grid than a " +
                    "crashed game.");
                _rays = fewer;
            }

            _index++;
            Next();
        }

        /// <summary>
        /// Restores the full grid, hands the combined map to the volume as its light map and
        /// sets the shader globals for it.
        /// </summary>
        private static void Assemble()
        {
            try
            {
                // The full grid is restored before the map is built, so the volume and the map
                // agree on size and offset.
                _volume.gridRes = _fullRes;
                _volume.gridOffset = _fullOffset;
                _volume.gridCenter = _fullCenter;
                _volume.lightMapData = new CompressableLightMap(_combined, RenderTextureFormat.ARGBHalf,
                    (int3)_fullRes, _fullOffset, _fullCenter);

                if (_spent != null)
                {
                    UnityEngine.Object.DestroyImmediate(_spent);
                    _spent = null;
                }

                UnityEngine.Shader.SetGlobalFloat("_Brightness", _volume.brightness);
                UnityEngine.Shader.SetGlobalFloat("_AmbienceStrength", _volume.ambienceStrength);
                UnityEngine.Shader.SetGlobalFloat("_AmbienceMin", _volume.ambienceMin);
                UnityEngine.Shader.SetGlobalVector("_GridRes",
                    new UnityEngine.Vector4(_fullRes.x, _fullRes.y, _fullRes.z));
                UnityEngine.Shader.SetGlobalFloat("_RaySpacing", _volume.raySpacing);
                UnityEngine.Shader.SetGlobalVector("_GridOffset", _fullOffset);

                // Records the ray count the last chunk actually used, which may differ from the
                // plan.
                Achieved = new FinalAscentLightBudget.Plan { Chunks = _plan.Chunks, Rays = _rays, Guarded = _plan.Guarded, Hardware = _plan.Hardware };
                Plugin.Log.LogInfo($"{Tag} {_plan.Chunks} chunks assembled " +
                    $"into one {_fullRes.x}x{_fullRes.y}x{_fullRes.z} map.");

                Finish(true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"{Tag} Assembling failed: {e}");
                Finish(false);
            }
        }

        /// <summary>Ends a running chunked bake as failed; true when one was running.</summary>
        internal static bool Abort()
        {
            if (!Running) return false;
            Plugin.Log.LogInfo($"{Tag} Chunked bake aborted.");
            Finish(false);
            return true;
        }

        private static void Finish(bool good)
        {
            AllLampsBack();
            // A map that the volume still holds as its current map is not destroyed.
            if (_spent != null && (_volume == null || _volume.lightMapData.Uncompressed != _spent))
                UnityEngine.Object.DestroyImmediate(_spent);
            _spent = null;
            Running = false;
            FromZ = ToZ = OccluderFromZ = OccluderToZ = 0f;
            if (_volume != null) _volume.rayCount = _wasRays;
            if (_held)
            {
                if (_volume != null)
                {
                    _volume.gridRes = _fullRes;
                    _volume.gridOffset = _fullOffset;
                    _volume.gridCenter = _fullCenter;
                }
                _combined.Dispose();
                _held = false;
            }
            // Cleared before invoking, so a callback that starts a new Run gets a fresh state and
            // the old callback cannot fire twice.
            var done = _done;
            _done = null;
            _volume = null;

            // The caller is told last, and exactly once.
            done?.Invoke(good);
        }

        private static readonly List<BakedVolumeLight> _dimmed = new List<BakedVolumeLight>();
    }
}
