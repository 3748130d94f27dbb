/*
 * Bakes a 3D light grid for a LightVolume in a coroutine spread over many frames. Work calls Setup
 * first. It then runs sky occlusion: Pump keeps two job-system flights of raycasts in the air
 * while MainHelp casts extra batches on the main thread. LampSlice then adds lamp light, and
 * BlurAxis smooths the grid one axis at a time. Deliver either installs an RGBAHalf Texture3D into
 * the volume or, for BeginRegion, hands back raw half-float bytes. Colors live in _grid, with rgb
 * as light and alpha as the share of sky rays that escaped; Finish or OnDestroy frees the native
 * buffers and reports once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Peak;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace TrueFinalAscent;

internal sealed class FinalAscentLightBakeRunner : MonoBehaviour
{
    private const string Tag = "[FinalAscent]";
    /// <summary>
    /// Divided by the rays per voxel this gives each flight's voxel capacity: 262144 / 64 = 4096
    /// voxels, or 32768 at the 8-ray minimum.
    /// </summary>
    private const int Chunk = 262144;    // rays per flight
    private const int Grain = 256;       // the raycast batch size
    private const float Far = 400f;      // a ray that travels this far unhit is sky
    private const float LampBias = 0.5f; // a shadow ray stops this short of its lamp
    /// <summary>
    /// Seconds of lamp work allowed per frame in LampSlice.
    /// </summary>
    private const float Budget = 0.04f;

    /// <summary>
    /// Voxels per open-air test in NextSpan; spans are built from pieces of this size.
    /// </summary>
    private const int SubSpan = 256;
    private const int MainVoxels = 256;
    /// <summary>
    /// Seconds per frame the main thread may spend casting its own batches in MainHelp.
    /// </summary>
    private const float MainBudget = 0.025f;
    /// <summary>
    /// Progress fractions: the sky phase reports 0 to 0.94, lamps 0.94 to 0.97, and the blur
    /// finishes at 0.99.
    /// </summary>
    private const float SkyShare = 0.94f;
    private const float LampShare = 0.97f;

    /// <summary>
    /// Set by both Begin and BeginRegion; for a region it supplies settings such as rays, sky
    /// color, occluder mask and blur radius, and is not written to.
    /// </summary>
    private LightVolume _volume;
    /// <summary>
    /// Called once with the outcome; Finish and OnDestroy clear it before calling so it cannot fire
    /// twice.
    /// </summary>
    private Action<bool> _done;

    // BeginRegion returns an RGBAHalf texel list instead of writing the
    // texture into the LightVolume, leaving that volume untouched.
    private bool _region;
    private Action<byte[]> _deliver;
    /// <summary>
    /// Filled by Deliver only on success, so the region callback sees null on any failure.
    /// </summary>
    private byte[] _raw;

    /// <summary>
    /// Voxel size in metres; _offset is the grid's minimum corner and _middle its center.
    /// </summary>
    private float _spacing;
    private Vector3 _offset;
    private Vector3 _middle;
    /// <summary>
    /// Grid dimensions and their product; voxel index n maps to x = n % _w, y = n / _w % _h, z = n
    /// / (_w * _h).
    /// </summary>
    private int _w, _h, _d, _count;
    /// <summary>
    /// Sky rays per voxel, clamped to 8..64 in Setup.
    /// </summary>
    private int _rays;
    private int _solid;
    private Color _sky;
    /// <summary>
    /// One color per voxel: rgb is sky light scaled by openness plus lamp light, alpha is openness
    /// alone.
    /// </summary>
    private Color[] _grid;
    /// <summary>
    /// Scratch ring for BlurAxis, kept between passes and grown only when a larger stride needs it.
    /// </summary>
    private Color[] _ring;
    private List<Lamp> _lamps;

    /// <summary>
    /// Shared unit directions, one per ray, read by every voxel's rays.
    /// </summary>
    private NativeArray<Vector3> _fan;
    private QueryParameters _ask;

    // Two flights at a time, each with its own shot, hit and open tables:
    // one can be harvested while the other is still in the air.
    private Flight[] _flights;

    /// <summary>
    /// Sized for 256 voxels of rays, so MainHelp handles at most 256 voxels per batch.
    /// </summary>
    private NativeArray<RaycastCommand> _mainShots;
    private NativeArray<RaycastHit> _mainHits;

    private int _cursor;
    /// <summary>
    /// Counts both ray-cast voxels and voxels written as open air, so it measures progress over
    /// _count.
    /// </summary>
    private long _doneVoxels;
    private long _skipped;

    private int _lampCursor;
    /// <summary>
    /// The volume's raySpacing before this bake changed it; written back on failure.
    /// </summary>
    private float _wasSpacing;
    private float _began;
    /// <summary>
    /// Time of the last progress log, used to log at most every five seconds.
    /// </summary>
    private float _told;
    private bool _finished;

    /// <summary>
    /// Whole-volume bake: Setup measures the mountain and picks the grid, and Deliver installs the
    /// texture into the volume.
    /// </summary>
    internal void Begin(LightVolume volume, Action<bool> done)
    {
        _volume = volume;
        _done = done;
        StartCoroutine(Work());
    }

    /// <summary>
    /// Computes a raw RGBAHalf light-map region and returns it to the caller.
    /// The public whole-volume identity and write-back are deliberately not
    /// taken here.
    /// </summary>
    internal void BeginRegion(LightVolume volume, Vector3 origin, int3 res,
        float spacing, Action<byte[]> deliver)
    {
        // The caller fixes origin, resolution and spacing, so Setup skips measuring and budgeting.
        _volume = volume;
        _region = true;
        _deliver = deliver;
        _offset = origin;
        _spacing = spacing;
        _w = res.x;
        _h = res.y;
        _d = res.z;

        // Every successful or abandoned path delivers once: a null table
        // says failure.
        _done = ok => {
            // Clearing _deliver before calling keeps a second call from delivering again.
            var pending = _deliver;
            _deliver = null;
            if (pending != null) pending(ok ? _raw : null);
        };
        StartCoroutine(Work());
    }

    private IEnumerator Work()
    {
        // A Setup failure still goes through Finish, so buffers allocated before the exception are
        // freed and the callback fires.
        if (!Setup()) { Finish(false); yield break; }

        // Yields after Setup so the preparation and the first ray work land in separate frames.
        yield return null;

        // The loop keeps running after the cursor reaches the end until both flights have landed;
        // otherwise the last harvests would be lost and lamps could be added to voxels still being
        // overwritten.
        while (_cursor < _count || Airborne())
        {
            if (!Pump()) { Finish(false); yield break; }

            yield return null;
        }

        // Lamps add onto colors the sky phase writes, so this phase must follow the sky phase.
        while (_lampCursor < _lamps.Count)
        {
            if (!LampSlice()) { Finish(false); yield break; }

            yield return null;
        }
        // Everything the blur will read is final now.
        FinalAscentLightBake.Report(LampShare);

        // Each pass blurs x, then y, then z, one axis per frame; a blurRadius of 0 skips the blur.
        for (var pass = 0; pass < _volume.blurRadius; pass++)
        {
            for (var axis = 0; axis < 3; axis++)
            {
                if (!BlurAxis(axis)) { Finish(false); yield break; }
                yield return null;
            }
        }
        FinalAscentLightBake.Report(0.99f);
        yield return null;

        Finish(Deliver());
    }

    /// <summary>
    /// True while any flight still has jobs scheduled and not yet harvested.
    /// </summary>
    private bool Airborne()
    {
        for (var i = 0; i < _flights.Length; i++)
            if (_flights[i].Busy) return true;
        return false;
    }

    private bool Setup()
    {
        try
        {
            _began = Time.realtimeSinceStartup;
            // LayerMask converts to its int bit mask; the same mask drives raycasts, box checks
            // and shadow rays.
            _solid = (int)_volume.occluderMask;
            _rays = Mathf.Clamp(_volume.rayCount, 8, 64);
            _sky = _volume.skyColor;

            // A region already has origin, size and spacing, so only the center is derived: origin
            // plus half the grid size.
            if (_region)
            {
                // The device's bounds cube was formed by the caller.
                _middle = _offset + 0.5f * _spacing *
                    new Vector3(_w, _h, _d);
            }
            else
            {
            // raySpacing is changed on the volume itself, so the old value is kept for restoring
            // on failure.
            _wasSpacing = _volume.raySpacing;
            FinalAscentLightBake.Spacing = 8f;
            _volume.raySpacing = FinalAscentLightBake.Spacing;

            // A box under 1 m on any axis counts as nothing to bake.
            var box = Extent(_volume);
            if (box.size.x < 1f || box.size.y < 1f || box.size.z < 1f)
            {
                Plugin.Log.LogWarning(Tag + " Light bake (own): no mountain to measure.");
                return false;
            }

            // Up to three rounds: ask the budget for a spacing that fits the cell count and
            // remeasure, stopping as soon as it no longer asks for a larger spacing than the
            // current one.
            for (var pass = 0; pass < 3; pass++)
            {
                var wanted = FinalAscentLightBudget.FitSpacing(FinalAscentLightBudget.Cells(
                    box, FinalAscentLightBake.Spacing), FinalAscentLightBake.Spacing, true);
                if (wanted <= FinalAscentLightBake.Spacing) break;
                FinalAscentLightBake.Spacing = wanted;
                _volume.raySpacing = wanted;
                box = Extent(_volume);
            }

            _spacing = FinalAscentLightBake.Spacing;
            // Four rounds each dimension up to a multiple of four, so the grid may overhang the
            // measured box on its max side.
            _w = Four(box.size.x / _spacing);
            _h = Four(box.size.y / _spacing);
            _d = Four(box.size.z / _spacing);
            _offset = box.min;
            _middle = box.center;
            }

            _count = _w * _h * _d;
            _grid = new Color[_count];
            _lamps = Lamps();
            // A lamp is kept for a region only if its reach sphere touches the region box;
            // SqrDistance is 0 for a lamp inside the box.
            if (_region)
            {
                var cells = new Bounds(_middle,
                    _spacing * new Vector3(_w, _h, _d));
                _lamps.RemoveAll(lamp => cells.SqrDistance(lamp.Where) >
                    lamp.Reach * lamp.Reach);
            }

            // Backfaces count as hits, so a ray starting inside solid geometry is blocked rather
            // than passing out through it.
            _ask = new QueryParameters(_solid, hitMultipleFaces: false,
                QueryTriggerInteraction.Ignore, hitBackfaces: true);

            _fan = new NativeArray<Vector3>(_rays, Allocator.Persistent,
                NativeArrayOptions.UninitializedMemory);
            Fan();

            // 256 voxels of rays, matching the most a single MainHelp batch will take.
            _mainShots = new NativeArray<RaycastCommand>(256 * _rays, Allocator.Persistent,
                NativeArrayOptions.UninitializedMemory);
            _mainHits = new NativeArray<RaycastHit>(256 * _rays, Allocator.Persistent,
                NativeArrayOptions.UninitializedMemory);

            // Every flight gets the same capacity in voxels, with Rays command and hit slots per
            // voxel and one openness value per voxel.
            var capacity = Mathf.Max(1, Chunk / _rays);
            _flights = new Flight[2];
            for (var i = 0; i < _flights.Length; i++)
            {
                _flights[i] = new Flight {
                    Shots = new NativeArray<RaycastCommand>(capacity * _rays,
                        Allocator.Persistent, NativeArrayOptions.UninitializedMemory),
                    Hits = new NativeArray<RaycastHit>(capacity * _rays,
                        Allocator.Persistent, NativeArrayOptions.UninitializedMemory),
                    Open = new NativeArray<float>(capacity, Allocator.Persistent,
                        NativeArrayOptions.UninitializedMemory)
                };
            }

            var started = Tag + " Light bake (own) starting: " + $"{_w}x{_h}x{_d} = {_count} " +
                $"voxels, grid {_spacing:0.#}m, origin " + $"{FinalAscentBuilder.Fmt(_offset)}, {_rays} rays per voxel " +
                $"(volume ordered {_volume.rayCount}, cap 64 - see " + $"comment), blur {_volume.blurRadius}, " +
                $"{_lamps.Count} light sources, {(long)_count * _rays} sky rays, " +
                $"{Unity.Jobs.LowLevel.Unsafe.JobsUtility.JobWorkerCount} worker cores " +
                $"({Environment.ProcessorCount} logical), two flights of " + $"{capacity} voxels.";
            if (_region) Plugin.Detail(started); else Plugin.Log.LogInfo(started);
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError(Tag + " Light bake (own): preparation failed - " + ex);
            return false;
        }
    }

    /// <summary>
    /// Harvests every flight that has finished, loads the free ones with
    /// the next voxels and lets the main thread help while a flight is
    /// still in the air.
    /// </summary>
    private bool Pump()
    {
        try
        {
            // Complete is still called on a finished handle to satisfy the job safety system
            // before Harvest reads Open on the main thread.
            for (var i = 0; i < _flights.Length; i++)
            {
                var flight = _flights[i];
                if (flight.Busy && flight.Done.IsCompleted)
                {
                    flight.Done.Complete();
                    Harvest(flight);
                    flight.Busy = false;
                }
            }

            // ScheduleBatchedJobs is the barrier where newly queued work
            // reaches the already-running workers.
            bool loaded = false;
            for (var i = 0; i < _flights.Length; i++)
            {
                // Only idle flights are loaded; Load returns false once NextSpan finds nothing
                // left to cast.
                if (!_flights[i].Busy && _cursor < _count)
                    loaded |= Load(_flights[i]);
            }
            if (loaded) JobHandle.ScheduleBatchedJobs();

            // The main thread casts only while a flight is in the air; with both idle the next
            // frame reloads them instead.
            if (_cursor < _count && Airborne()) MainHelp();

            FinalAscentLightBake.Report(SkyShare *
                ((float)_doneVoxels / _count));
            Progress();
            FinalAscentKeepAlive.Tick();

            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError(Tag + " Light bake (own): rays failed - " + ex);
            return false;
        }
    }

    /// <summary>
    /// Fills one flight's tables with the next voxel range - at most
    /// one flight's capacity - and schedules its rays after the fill
    /// job. Returns false when every span is spoken for.
    /// </summary>
    private bool Load(Flight flight)
    {
        // The job sizes are fixed at capacity even when the span is shorter; FillJob writes
        // zero-length rays in the surplus slots.
        var capacity = flight.Open.Length;
        var span = NextSpan(capacity, out var start);
        if (span <= 0) return false;

        var fill = new FillJob {
            Shots = flight.Shots, Fan = _fan, Rays = _rays,
            Start = start, Count = span,
            W = _w, H = _h, Offset = _offset, Spacing = _spacing,
            Ask = _ask, Far = Far
        };
        // A chain of three jobs: fill writes the commands, the raycast batch depends on it, and
        // the evaluation depends on the raycasts; only the final handle is kept.
        var filled = fill.Schedule(capacity, 32);
        var scheduled = RaycastCommand.ScheduleBatch(flight.Shots, flight.Hits,
            Grain, filled);
        var evaluate = new EvalJob {
            Hits = flight.Hits, Open = flight.Open, Rays = _rays
        };
        flight.Done = evaluate.Schedule(capacity, 32, scheduled);
        flight.Start = start;
        flight.Count = span;
        flight.Busy = true;
        return true;
    }

    /// <summary>
    /// Walks the next span of voxels: spans of open air are written as
    /// full sky at once, and the rest, up to "most" voxels, is the caller's.
    /// </summary>
    private int NextSpan(int most, out int start)
    {
        while (_cursor < _count)
        {
            var chunk = Mathf.Min(SubSpan, _count - _cursor);

            // Open-air voxels get full sky with alpha 1 and no rays cast.
            if (OnlyAir(_cursor, chunk))
            {
                for (var k = 0; k < chunk; k++)
                    _grid[_cursor + k] = new Color(_sky.r, _sky.g, _sky.b, 1f);
                _cursor += chunk;
                _doneVoxels += chunk;
                _skipped += chunk;
                continue;
            }

            start = _cursor;
            // The first solid piece is cut to "most" if needed; the rest of it stays under the
            // cursor for the next call.
            var span = Mathf.Min(chunk, most);
            _cursor += span;

            // Following pieces join only while they are solid and fit whole. Example with most
            // 4096: sixteen solid 256-voxel pieces fill it exactly, and an air piece ends the span
            // earlier.
            while (span < most && _cursor < _count)
            {
                var next = Mathf.Min(SubSpan, _count - _cursor);
                if (span + next > most || OnlyAir(_cursor, next)) break;
                span += next;
                _cursor += next;
            }
            return span;
        }

        start = 0;
        return 0;
    }

    /// <summary>
    /// The main thread lends a hand, one synchronous batch at a time,
    /// while the other flights still fly. Budgeted so no frame is starved.
    /// </summary>
    private void MainHelp()
    {
        var stop = Time.realtimeSinceStartup + MainBudget;
        // 256 voxels, since _mainHits holds 256 * _rays hits.
        var most = _mainHits.Length / _rays;
        while (Time.realtimeSinceStartup < stop)
        {
            var span = NextSpan(most, out var start);
            if (span <= 0) break;

            // Command n * _rays + l is voxel n's ray l, the same layout FillJob uses.
            for (var n = 0; n < span; n++)
            {
                var from = At(start + n);
                var first = n * _rays;
                for (var l = 0; l < _rays; l++)
                    _mainShots[first + l] = new RaycastCommand(from, _fan[l], _ask, Far);
            }

            // Unused slots get a zero-length ray; only the first span
            // results are harvested.
            var idle = new RaycastCommand(Vector3.zero, Vector3.up, _ask, 0f);
            for (var l = span * _rays; l < _mainShots.Length; l++) _mainShots[l] = idle;

            // Completes synchronously on the main thread; the 25 ms budget is checked only between
            // batches, so one batch can run past it.
            RaycastCommand.ScheduleBatch(_mainShots, _mainHits, Grain, default).Complete();

            for (var n = 0; n < span; n++)
            {
                var missed = 0;
                var first = n * _rays;
                for (var l = 0; l < _rays; l++)
                    if (_mainHits[first + l].colliderInstanceID == 0) missed++;
                // Example: 64 rays with 16 misses give open 0.25, so the voxel gets a quarter of
                // the sky color and alpha 0.25.
                var open = (float)missed / _rays;
                _grid[start + n] =
                    new Color(_sky.r * open, _sky.g * open, _sky.b * open, open);
            }

            _doneVoxels += span;
        }
    }

    /// <summary>
    /// A span is open air when no solid collider lies within Far of the
    /// rows and layers it covers.
    /// </summary>
    private bool OnlyAir(int start, int many)
    {
        // The box always spans the full x width. When the span stays in one z layer it is cut to
        // the covered rows, otherwise it covers every row of the covered layers. Example with _w
        // 8, _h 4: start 40, many 8 gives z 1 and row 1.
        var last = start + many - 1;
        var z0 = start / (_w * _h);
        var z1 = last / (_w * _h);
        var y0 = 0;
        var y1 = _h - 1;
        if (z0 == z1)
        {
            y0 = start / _w % _h;
            y1 = last / _w % _h;
        }

        var low = new Vector3(_offset.x, _offset.y + y0 * _spacing, _offset.z + z0 * _spacing);
        var high = new Vector3(_offset.x + _w * _spacing, _offset.y + (y1 + 1) * _spacing,
            _offset.z + (z1 + 1) * _spacing);
        // Growing the half-extents by Far means any collider a Far-length ray could reach from
        // these voxels makes the span count as solid.
        var extent = (high - low) * 0.5f + new Vector3(Far, Far, Far);
        return !Physics.CheckBox((low + high) * 0.5f, extent, Quaternion.identity, _solid,
            QueryTriggerInteraction.Ignore);
    }

    private void Harvest(Flight flight)
    {
        // Only the first Count entries are real voxels; the surplus slots up to capacity held
        // zero-length rays and are ignored.
        for (var n = 0; n < flight.Count; n++)
        {
            var open = flight.Open[n];
            var at = flight.Start + n;
            _grid[at] = new Color(_sky.r * open, _sky.g * open, _sky.b * open, open);
        }
        _doneVoxels += flight.Count;
    }

    private bool LampSlice()
    {
        try
        {
            var stop = Time.realtimeSinceStartup + Budget;
            // At least one lamp is handled per call whenever any remain, even if one lamp takes
            // longer than the 40 ms budget.
            while (_lampCursor < _lamps.Count && Time.realtimeSinceStartup < stop)
            {
                Shine(_lamps[_lampCursor]);
                _lampCursor++;

                FinalAscentKeepAlive.Tick();
            }
            // Max(1, …) keeps an empty lamp list from dividing by zero.
            FinalAscentLightBake.Report(SkyShare + (LampShare - SkyShare) *
                ((float)_lampCursor / Mathf.Max(1, _lamps.Count)));
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError(Tag + " Light bake (own): lamps failed - " + ex);
            return false;
        }
    }

    /// <summary>
    /// Adds one lamp to every voxel in its reach that it can see, faded by
    /// distance and, for a spotlight, by the angle off its axis.
    /// </summary>
    private void Shine(Lamp lamp)
    {
        // Converts the lamp's reach and position to cells and scans only the cube of voxels around
        // it, clamped to the grid; the distance test then trims the cube to a sphere.
        var reach = Mathf.CeilToInt(lamp.Reach / _spacing);
        var cx = Mathf.RoundToInt((lamp.Where.x - _offset.x) / _spacing);
        var cy = Mathf.RoundToInt((lamp.Where.y - _offset.y) / _spacing);
        var cz = Mathf.RoundToInt((lamp.Where.z - _offset.z) / _spacing);

        for (var z = Mathf.Max(0, cz - reach); z <= Mathf.Min(_d - 1, cz + reach); z++)
        {
            for (var y = Mathf.Max(0, cy - reach); y <= Mathf.Min(_h - 1, cy + reach); y++)
            {
                for (var x = Mathf.Max(0, cx - reach); x <= Mathf.Min(_w - 1, cx + reach); x++)
                {
                    var index = (z * _h + y) * _w + x;
                    var at = At(index);
                    var toward = lamp.Where - at;
                    var distance = toward.magnitude;
                    // Voxels beyond reach are skipped, and so is a voxel almost at the lamp's
                    // position, which would give a zero-length direction.
                    if (distance > lamp.Reach || distance < 0.001f) continue;

                    // Full light up to Fade of the reach, then a smooth fall to 0 at the reach.
                    // Example: Fade 0.5 at 0.75 of the reach gives InverseLerp 0.5, SmoothStep
                    // 0.5, light 0.5.
                    var light = 1f - Mathf.SmoothStep(0f, 1f,
                        Mathf.InverseLerp(lamp.Fade, 1f, distance / lamp.Reach));
                    if (lamp.Cone > 0f)
                    {
                        // The angle is measured between the lamp's forward axis and the direction
                        // from the lamp to the voxel; a Cone of 0 means the lamp shines in every
                        // direction.
                        var angle = Vector3.Angle(lamp.Facing, -toward) * Mathf.Deg2Rad;
                        if (angle > lamp.Cone) continue;
                        light *= 1f - Mathf.SmoothStep(0f, 1f,
                            Mathf.InverseLerp(lamp.ConeFade, 1f, angle / lamp.Cone));
                    }

                    if (light <= 0.001f) continue;
                    // The shadow ray runs from the voxel toward the lamp and stops LampBias short
                    // of it, so the lamp's own collider does not shadow it.
                    if (Physics.Raycast(at, toward / distance,
                            Mathf.Max(0.01f, distance - LampBias), _solid)) continue;

                    var was = _grid[index];
                    // Lamp light is added to rgb only; alpha keeps the sky openness.
                    _grid[index] = new Color(was.r + lamp.Tint.r * light,
                        was.g + lamp.Tint.g * light, was.b + lamp.Tint.b * light, was.a);
                }
            }
        }
    }

    /// <summary>
    /// One [1 2 1] blur pass along one axis, in place, with a ring buffer
    /// holding the original values one stride back.
    /// </summary>
    private bool BlurAxis(int axis)
    {
        try
        {
            // k is the stride between neighbours along the axis and size is the number of cells
            // along it.
            int k;
            int size;
            switch (axis)
            {
                case 0:
                    k = 1;
                    size = _w;
                    break;
                case 1:
                    k = _w;
                    size = _h;
                    break;
                default:
                    k = _w * _h;
                    size = _d;
                    break;
            }

            var max = k;
            // The ring only needs k entries; it is allocated at least one z layer long so later
            // axes in the same pass reuse it.
            if (_ring == null || _ring.Length < max) _ring = new Color[Mathf.Max(max, _w * _h)];
            var src = _grid;
            var ring = _ring;
            var slot = 0;
            for (var index = 0; index < _count; index++)
            {
                // Weights [1 2 1] divided by the weights actually present, so edge cells use [2 1]
                // / 3 and keep their brightness.
                var newv = src[index];
                var result = newv * 2f;
                var weight = 2f;
                // Position of this cell along the axis; neighbours across the grid edge are left
                // out.
                var along = index / max % size;

                if (along > 0)
                {
                    // The cell one stride back has already been overwritten in src, so its
                    // unblurred value comes from the ring, written k steps earlier.
                    result += ring[slot];
                    weight += 1f;
                }
                if (along < size - 1)
                {
                    // The cell one stride ahead has not been processed yet, so src still holds its
                    // original value.
                    result += src[index + max];
                    weight += 1f;
                }

                ring[slot] = newv;
                src[index] = result / weight;
                if (++slot == max) slot = 0;
            }
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError(Tag + " Light bake (own): blur failed - " + ex);
            return false;
        }
    }

    /// <summary>
    /// Hands the finished grid on: for a region as little-endian half
    /// floats in x, y, z, rgba order, otherwise as the volume's new texture.
    /// </summary>
    private bool Deliver()
    {
        try
        {
            if (_region)
            {
                // 8 bytes per voxel: four half floats, r, g, b, a, at offsets 0, 2, 4 and 6, in
                // _grid order.
                var raw = new byte[_count * 4L * 2L];
                for (var n = 0; n < _count; n++)
                {
                    var i = _grid[n];
                    var at = n * 8;
                    Half(raw, at, i.r); Half(raw, at + 2, i.g);
                    Half(raw, at + 4, i.b); Half(raw, at + 6, i.a);
                }
                _raw = raw;
                Plugin.Detail(Tag + " Light bake (own) region done after " +
                    $"{Time.realtimeSinceStartup - _began:F1}s: {_count} voxels " +
                    $"({_skipped * 100L / Mathf.Max(1, _count)}% skipped as open air).");
                return true;
            }

            // SetPixels takes _grid in the same x-fastest order, so no reordering is needed.
            var texture = new Texture3D(_w, _h, _d, TextureFormat.RGBAHalf, mipChain: false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = _volume.filterModeRT
            };
            texture.SetPixels(_grid);
            texture.Apply(false);

            if (!Install(_volume, texture, _w, _h, _d, _offset, _middle))
            {
                // When installing fails, the new texture is destroyed so it is not left unused and
                // holding memory.
                UnityEngine.Object.Destroy(texture);
                return false;
            }

            FinalAscentLightAudit.Survey("own bake");
            Plugin.Log.LogInfo(Tag + " Light bake (own) done after " +
                $"{Time.realtimeSinceStartup - _began:F1}s: {_count} voxels " +
                $"({_skipped * 100L / Mathf.Max(1, _count)}% skipped as open " +
                $"air), {_count * 8L / 1048576} MB.");
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError(Tag +
                " Light bake (own): installing failed - " + ex);
            return false;
        }
    }

    private void Finish(bool ok)
    {
        // Guards against a second call; Destroy below also runs OnDestroy, which sees _finished
        // set and does nothing.
        if (_finished) return;
        _finished = true;

        // The volume's spacing is restored only on failure; the region
        // object never touches LightVolume.raySpacing.
        if (!ok && _volume != null && !_region) _volume.raySpacing = _wasSpacing;

        // Native buffers are freed before the callback, so nothing the callback starts can find
        // them still held.
        Free();

        var done = _done;
        _done = null;
        if (done != null) done(ok);
        Destroy(gameObject);
    }

    private void Free()
    {
        if (_flights != null)
        {
            for (var i = 0; i < _flights.Length; i++)
            {
                // A flight is null when Setup failed partway through creating the array.
                var flight = _flights[i];
                if (flight == null) continue;
                // Jobs still running must finish before their arrays are disposed.
                if (flight.Busy)
                {
                    flight.Done.Complete();
                    flight.Busy = false;
                }
                if (flight.Shots.IsCreated) flight.Shots.Dispose();
                if (flight.Hits.IsCreated) flight.Hits.Dispose();
                if (flight.Open.IsCreated) flight.Open.Dispose();
            }
            _flights = null;
        }

        // IsCreated checks let Free run safely after a Setup that failed before these were
        // allocated.
        if (_mainShots.IsCreated) _mainShots.Dispose();
        if (_mainHits.IsCreated) _mainHits.Dispose();
        if (_fan.IsCreated) _fan.Dispose();

        // The texture handed to the shader is not ours to free here.
        _grid = null;
        _ring = null;
    }

    private void OnDestroy()
    {
        // Torn down without Finish: release the buffers and report failure.
        if (!_finished)
        {
            _finished = true;
            if (_volume != null && !_region) _volume.raySpacing = _wasSpacing;
            Free();
            var done = _done;
            _done = null;
            if (done != null) done(false);
        }
    }

    private void Progress()
    {
        if (Time.realtimeSinceStartup - _told < 5f) return;
        _told = Time.realtimeSinceStartup;
        var done = (float)_doneVoxels / _count;
        var spent = _told - _began;
        var rays = (_doneVoxels - _skipped) * _rays;
        // Remaining time is total time estimated from the done fraction, minus the time spent.
        // Example: 30 s at 25% gives 120 - 30 = 90 s left.
        var eta = done >= 0.01f
            ? $", about {spent / done - spent:F0}s left"
            : ", estimate follows";
        Plugin.Log.LogInfo(Tag + $" Light bake (own): {done * 100f:0}% ({_doneVoxels}/{_count} " +
            $"voxels, {_skipped} skipped as air), {spent:F0}s elapsed, " +
            $"{rays / Mathf.Max(1f, spent) / 1e6f:F1} M rays/s{eta}.");
    }

    /// <summary>
    /// Center of voxel index, the same arithmetic FillJob uses. Example with _w 4, _h 4: index 21
    /// gives x 1, y 1, z 1.
    /// </summary>
    private Vector3 At(int index)
    {
        var x = index % _w;
        var y = index / _w % _h;
        var z = index / (_w * _h);
        return new Vector3(
            _offset.x + (x + .5f) * _spacing,
            _offset.y + (y + .5f) * _spacing,
            _offset.z + (z + .5f) * _spacing);
    }

    private static void Half(byte[] into, int at, float value)
    {
        // f32tof16 returns the half's 16 bits; the low byte is stored first, making it
        // little-endian.
        var bits = math.f32tof16(value);
        into[at] = (byte)bits;
        into[at + 1] = (byte)(bits >> 8);
    }

    /// <summary>
    /// Ray directions from the Fibonacci sphere.
    /// </summary>
    private void Fan()
    {
        // The golden angle, about 2.4 radians, turns each successive ray around the vertical axis.
        var golden = Mathf.PI * (3f - Mathf.Sqrt(5f));

        for (var n = 0; n < _rays; n++)
        {
            // Heights are spaced evenly from 1 - 1/rays down to -1 + 1/rays, so directions cover
            // the sphere evenly with no ray exactly at a pole. Example: with 8 rays the first u is
            // 0.875.
            var u = 1f - ((n + 0.5f) / _rays) * 2f;
            var r = Mathf.Sqrt(Mathf.Max(0f, 1f - u * u));
            var a = golden * n;
            _fan[n] = new Vector3(Mathf.Cos(a) * r, u, Mathf.Sin(a) * r).normalized;
        }
    }

    private static Bounds Extent(LightVolume volume)
    {
        // GetTotalBounds is looked up by name through reflection; if it is absent or throws, the
        // bounds are gathered from mesh renderers instead.
        var method = HarmonyLib.AccessTools.Method(typeof(LightVolume), "GetTotalBounds");
        if (method != null)
        {
            try { return (Bounds)method.Invoke(volume, null); }
            catch (Exception) { Plugin.Log.LogWarning(Tag + " Light bake (own): GetTotalBounds unusable - measuring it ourselves."); }
        }

        var found = new Bounds();
        var any = false;

        // The water is a renderer of its own but not part of the map.
        foreach (var renderer in UnityEngine.Object.FindObjectsByType<MeshRenderer>(
                     FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (renderer == null) continue;
            var owner = renderer.transform.parent != null ? renderer.transform.parent.name : "";
            // Renderers whose parent is named "WaterMesh" or "Water" are left out of the box.
            if (owner == "WaterMesh" || owner == "Water") continue;

            if (!any)
            {
                found = renderer.bounds;
                any = true;
            }
            else found.Encapsulate(renderer.bounds);
        }

        // With no renderers found this is a zero-size box, which Setup rejects.
        return found;
    }

    private static List<Lamp> Lamps()
    {
        var lamps = new List<Lamp>();
        var objects = UnityEngine.Object.FindObjectsByType<BakedVolumeLight>(
            FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        foreach (var found in objects)
        {
            // Disabled lights and those with zero or negative radius are left out.
            if (found == null || !found.enabled || found.radius <= 0f) continue;

            lamps.Add(new Lamp {
                Where = found.transform.position,
                Facing = found.transform.forward,
                Tint = new Color(found.color.r * found.intensity,
                                 found.color.g * found.intensity,
                                 found.color.b * found.intensity, 0f),
                Reach = found.radius,
                Fade = Mathf.Clamp01(found.falloff),
                Cone = found.mode == BakedVolumeLight.LightModes.Spotlight
                    ? found.coneSize * Mathf.Deg2Rad
                    : 0f,
                ConeFade = Mathf.Clamp01(found.coneFalloff)
            });
        }
        return lamps;
    }

    /// <summary>
    /// Swaps the baked texture into the volume's light map, updates the grid
    /// description and the shader globals, and frees the texture it replaced.
    /// </summary>
    private static bool Install(LightVolume volume, Texture3D tex,
        int w, int h, int d, Vector3 offset, Vector3 middle)
    {
        // Uncompressed is set through its compiler-generated backing field, found by reflection.
        var dataProp = HarmonyLib.AccessTools.Field(typeof(CompressableLightMap),
            "<Uncompressed>k__BackingField");
        if (dataProp == null)
        {
            Plugin.Log.LogError(Tag +
                " Light bake (own): 'Uncompressed' not found - the texture cannot be installed.");
            return false;
        }

        var original = volume.lightMapData.Uncompressed;

        // The object holds the instance the field write changes, and assigning it back keeps the
        // change whether CompressableLightMap is a class or a struct.
        object old = volume.lightMapData;
        dataProp.SetValue(old, tex);
        volume.lightMapData = (CompressableLightMap)old;

        var grid = HarmonyLib.AccessTools.Field(typeof(LightVolume), "gridRes");
        if (grid != null)
        {
            // gridRes is read as a boxed copy, its x, y and z set as uint, and the box written
            // back; changing the copy alone would leave the volume unchanged.
            var value = grid.GetValue(volume);
            var type = value.GetType();
            type.GetField("x").SetValue(value, (uint)w);
            type.GetField("y").SetValue(value, (uint)h);
            type.GetField("z").SetValue(value, (uint)d);
            grid.SetValue(volume, value);
        }

        volume.gridOffset = offset;
        volume.gridCenter = middle;
        volume.raySpacing = FinalAscentLightBake.Spacing;

        // The shader globals are set to match the new texture, its resolution, spacing and offset.
        Shader.SetGlobalVector("_GridRes", new Vector4(w, h, d));
        Shader.SetGlobalFloat("_RaySpacing", FinalAscentLightBake.Spacing);
        Shader.SetGlobalVector("_GridOffset", offset);
        Shader.SetGlobalTexture("_LightMap", tex);

        // The replaced texture is destroyed only when it is a different object from the new one.
        if (original != null && original != tex) UnityEngine.Object.Destroy(original);
        return true;
    }

    private static int Four(float value)
    {
        // Rounds up to a multiple of four, at least 4. Example: 37.2 gives ceil(9.3) * 4 = 40, and
        // 2.0 gives 4.
        return Mathf.Max(4, Mathf.CeilToInt(value / 4f) * 4);
    }

    /// <summary>
    /// One set of job tables. Start and Count give the voxel range it is casting, and Busy stays
    /// true from Load until Harvest or Free.
    /// </summary>
    private sealed class Flight
    {
        public NativeArray<RaycastCommand> Shots;
        public NativeArray<RaycastHit> Hits;
        public NativeArray<float> Open;
        public JobHandle Done;
        public int Start;
        public int Count;
        public bool Busy;
    }

    private struct FillJob : IJobParallelFor
    {
        /// <summary>
        /// Each index writes Rays commands starting at n * Rays, outside its own slot, so the
        /// per-index write restriction is lifted.
        /// </summary>
        [NativeDisableParallelForRestriction] public NativeArray<RaycastCommand> Shots;
        [ReadOnly] public NativeArray<Vector3> Fan;
        public int Rays;
        public int Start;
        public int Count;
        public int W, H;
        public Vector3 Offset;
        public float Spacing;
        public QueryParameters Ask;
        public float Far;

        public void Execute(int n)
        {
            var first = n * Rays;
            // Slots past Count get zero-length upward rays, which give defined results that are
            // never read.
            if (n >= Count)
            {
                for (var k = 0; k < Rays; k++)
                    Shots[first + k] = new RaycastCommand(Vector3.zero, Vector3.up, Ask, 0f);
                return;
            }

            var who = Start + n;
            var x = who % W;
            var y = who / W % H;
            var z = who / (W * H);
            var from = new Vector3(Offset.x + (x + 0.5f) * Spacing,
                                   Offset.y + (y + 0.5f) * Spacing,
                                   Offset.z + (z + 0.5f) * Spacing);
            for (var k = 0; k < Rays; k++)
                Shots[first + k] = new RaycastCommand(from, Fan[k], Ask, Far);
        }
    }

    private struct EvalJob : IJobParallelFor
    {
        /// <summary>
        /// Each index reads Rays hits starting at n * Rays, outside its own slot, hence the lifted
        /// restriction.
        /// </summary>
        [NativeDisableParallelForRestriction] [ReadOnly] public NativeArray<RaycastHit> Hits;
        public NativeArray<float> Open;
        public int Rays;

        public void Execute(int n)
        {
            var first = n * Rays;
            var missed = 0;
            for (var k = 0; k < Rays; k++)
                if (Hits[first + k].colliderInstanceID == 0)
                    missed++;
            // The fraction of the voxel's rays that hit nothing, from 0 for fully enclosed to 1
            // for open sky.
            Open[n] = (float)missed / Rays;
        }
    }

    /// <summary>
    /// Cone is in radians and is 0 for a lamp that shines in every direction. Fade is the fraction
    /// of Reach where distance falloff begins, and ConeFade is the fraction of Cone where angular
    /// falloff begins.
    /// </summary>
    private struct Lamp
    {
        public Vector3 Where;
        public Vector3 Facing;
        public Color Tint;
        public float Reach;
        public float Fade;
        public float Cone;
        public float ConeFade;
    }
}
