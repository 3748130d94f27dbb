/*
 * Simulates an avalanche front over a grid of terrain cells. Downward raycasts measure ground
 * heights, and an optional soak marks cells where water stands over the ground. A Dijkstra-style
 * spread then gives each reachable cell an arrival time, a parent, a pace and a heading. A
 * finishing pass, run in the order cells settled, gives each cell a tail time, a surface top and a
 * lip. Measure(int) resumes from _measured, and Spread(double) keeps its heap, settle list and
 * _post cursor between calls, so both can be spread over frames. Ground should be fully measured
 * before spreading, and the query methods answer only once Ready is set.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Every per-cell array shares the flat index row * Cols + col. Row 0 lies at the anchor's z,
    /// and rows advance toward -z times Sign.
    /// </summary>
    internal sealed class FinalAscentAvalancheFlow
    {
        /// <summary>
        /// Grid spacing in world units; coordinates, step costs and knight-move lengths all scale
        /// from it.
        /// </summary>
        internal const float Cell = 5f;
        private const float HalfWidth = 350f;
        private const float Length = 1000f;
        private const float Above = 400f;
        /// <summary>
        /// Rays start Above over the anchor, so with no depth they reach down to 800 below the
        /// anchor's height.
        /// </summary>
        private const float Reach = 1200f;
        /// <summary>
        /// A step may always climb Rise, and at most ClimbStep while the cell's climb budget
        /// allows, up to ClimbMost.
        /// </summary>
        private const float Rise = 0.25f;
        private const float ClimbStep = 1.5f;
        private const float ClimbMost = 6f;
        private const float ClimbSlow = 12f;
        /// <summary>
        /// Floor for pace after an uphill penalty; Flat and Fastest bound the downhill-boosted
        /// pace.
        /// </summary>
        private const float Slowest = 4f;
        private const float Flat = 9f;
        private const float Fastest = 13f;
        private const float SlopeBoost = 8f;
        /// <summary>
        /// Pace multiplier for a step that reverses the current heading; a straight-ahead step
        /// keeps the full pace.
        /// </summary>
        private const float BackPace = 0.65f;
        private const float Turn = 0.4f;
        internal const float MaxRun = 100f;
        /// <summary>
        /// The first SourceRows rows are seeded, with start times staggered by up to about
        /// SourceSpread.
        /// </summary>
        private const int SourceRows = 3;
        private const float SourceSpread = 1.5f;
        private const float LowCloud = 4f;
        private const float HighCloud = 5f;
        private const float ShortBody = 60f;
        private const float LongBody = 90f;
        private const float Taper = 0.45f;
        internal const float PourHold = 1f;
        internal const float PourDrop = 14f;
        /// <summary>
        /// Half-width of the world-x band that Keep accepts; it is compared against absolute world
        /// x, not against the anchor.
        /// </summary>
        internal const float Crop = 175f;
        /// <summary>
        /// Used twice: as the pace multiplier on wet cells, and as how far the resting surface
        /// sinks below ground in Inside.
        /// </summary>
        internal const float Sunk = 0.4f;
        /// <summary>
        /// Travel budget across consecutive wet cells; it is reset on every dry cell.
        /// </summary>
        private const float SwimRoll = 10f;
        private const float SwimPace = 0.4f;

        internal readonly int Cols;
        internal readonly int Rows;
        private readonly float _x0;
        private readonly float _z0;
        private readonly float _y0;
        private readonly float _seed;
        internal readonly float Sign;
        /// <summary>
        /// Cell times Sign, so turning the flow mirrors both axes.
        /// </summary>
        private readonly float _step;
        private readonly float _reach;

        /// <summary>
        /// No cell is given an arrival time beyond this; see RunFor.
        /// </summary>
        private readonly float _run;
        private const float DepthPace = 10f;

        internal const float LengthMost = 1000f;

        /// <summary>
        /// NaN where the ray hit nothing; such cells are never entered.
        /// </summary>
        internal readonly float[] Ground;
        internal readonly float[] Water;     // set only where the water stands above the terrain
        /// <summary>
        /// Time the front reaches the cell; positive infinity while unreached.
        /// </summary>
        internal readonly float[] Arrive;
        /// <summary>
        /// Tail is when the body has passed; Top is the ground plus the body height; Spill is the
        /// highest earlier-reached ground nearby; Lift is how far Spill + 2 stands above Top.
        /// </summary>
        internal readonly float[] Top;
        internal readonly float[] Spill;
        internal readonly float[] Lift;
        internal readonly float[] Tail;

        /// <summary>
        /// Horizontal speed on arrival, while _glide holds the speed along the slope; Finish uses
        /// _glide for the tail time.
        /// </summary>
        private readonly float[] _pace;
        private readonly float[] _glide;
        /// <summary>
        /// Parent cell on the fastest path, or -1 for seeds and unreached cells.
        /// </summary>
        private readonly int[] _from;
        /// <summary>
        /// Unit heading in world x and z, carried downstream and turned gradually by each step.
        /// </summary>
        private readonly float[] _hx, _hz;
        private readonly float[] _climb;
        private readonly float[] _swim;
        private readonly float _climbMost;
        internal readonly bool Mega;
        private readonly float _lift;
        private readonly float _speed;
        private readonly float _body;

        /// <summary>
        /// Latest Tail over all finished cells.
        /// </summary>
        internal float Last;
        /// <summary>
        /// Mean point of the seeded cells; Sources counts them.
        /// </summary>
        internal Vector3 Source;
        internal int Sources;
        internal bool Cast;
        internal bool Ready;
        internal const int MeasureChunk = 7200;
        /// <summary>
        /// Number of cells raycast so far; Measure(int) resumes here.
        /// </summary>
        private int _measured;
        internal bool Soaked;
        // the spread's solver state, kept between frames so a spread can rest and resume
        private Heap _open;
        private List<int> _order;
        internal const float CliffStep = 2f;

        /// <summary>
        /// Example: a depth of 200 gives 100 + 200 / 10 = 120; a negative depth counts as 0.
        /// </summary>
        internal static float RunFor(float depth)
        {
            return MaxRun + Mathf.Max(0f, depth) / DepthPace;
        }

        internal float Bulk => Mega ? 1.5f : 1f;

        /// <summary>
        /// Keep rejects patches whose reached corners all lie below this; negative infinity accepts
        /// every reached corner.
        /// </summary>
        internal float Sea = float.NegativeInfinity;
        /// <summary>
        /// Settled cells in the order the spread fixed them, so each cell comes after its parent.
        /// </summary>
        internal int[] Order = new int[0];
        private int _post = -1;                    // -1 outside the finishing pass
        /// <summary>
        /// Scratch buffers reused by Inside and Blend, so these queries must not run at the same
        /// time on one instance.
        /// </summary>
        private readonly Stopwatch _watch = new Stopwatch();
        private readonly float[] _sa = new float[4];
        private readonly float[] _st = new float[4];
        private readonly float[] _sg = new float[4];
        private readonly float[] _sh = new float[4];
        private readonly float[] _sl = new float[4];
        private readonly float[] _ca = new float[4];
        private readonly float[] _ct = new float[4];
        private readonly float[] _cg = new float[4];
        private readonly float[] _ch = new float[4];
        private readonly float[] _cl = new float[4];
        private readonly bool[] _ok = new bool[4];

        /// <summary>
        /// Example: with no extra length the grid is ceil(700 / 5) + 1 = 141 columns by ceil(1000 /
        /// 5) + 1 = 201 rows.
        /// </summary>
        internal FinalAscentAvalancheFlow(Vector3 anchor, float seed,
            float depth = 0f, float extraLength = 0f, bool turned = false, bool mega = false)
        {
            Mega = mega;
            _lift = mega ? 3f : 0f;
            _speed = mega ? 1.35f : 1f;
            _body = mega ? 1.5f : 1f;
            Sign = turned ? -1f : 1f;
            _step = Cell * Sign;
            _reach = Reach + Mathf.Max(0f, depth);
            _run = RunFor(depth);
            _climbMost = ClimbMost;
            Cols = Mathf.CeilToInt(HalfWidth * 2f / Cell) + 1;
            // Extra length is clamped to 0..LengthMost, so at most 401 rows.
            Rows = Mathf.CeilToInt((Length + Mathf.Clamp(extraLength, 0f, LengthMost)) / Cell) + 1;
            // Column 0 sits HalfWidth to the side of the anchor, so the anchor falls on the middle
            // column.
            _x0 = anchor.x - HalfWidth * Sign;
            _z0 = anchor.z;
            _y0 = anchor.y;
            _seed = seed;
            int n = Cols * Rows;
            Ground = new float[n];
            Water = new float[n];
            // Dry is NaN, so Wet(i) stays false until Soak runs.
            for (int i = 0; i < n; i++) Water[i] = float.NaN;
            Arrive = new float[n];
            Top = new float[n];
            Spill = new float[n];
            Lift = new float[n];
            Tail = new float[n];
            _pace = new float[n];
            _glide = new float[n];
            _from = new int[n];
            _hx = new float[n];
            _hz = new float[n];
            _climb = new float[n];
            _swim = new float[n];
        }

        internal float X(int i) => _x0 + (i % Cols) * _step;
        internal float Z(int i) => _z0 - (i / Cols) * _step;
        internal Vector3 Point(int i) => new Vector3(X(i), Ground[i], Z(i));
        internal bool Wet(int i) => !float.IsNaN(Water[i]);
        /// <summary>
        /// The first wet cell on a path: a wet seed, or a wet cell whose parent is dry.
        /// </summary>
        internal bool Entry(int i) => Wet(i) && (_from[i] < 0 || !Wet(_from[i]));

        internal int Index(Vector3 at)
        {
            // Rounds to the nearest cell center, not the cell below; returns -1 off the grid.
            int c = Mathf.RoundToInt((at.x - _x0) / _step);
            int r = Mathf.RoundToInt((_z0 - at.z) / _step);
            return (c >= 0 && r >= 0 && c < Cols && r < Rows) ? r * Cols + c : -1;
        }

        internal float Height(int i)
        {
            // Body height between LowCloud and HighCloud from low-frequency noise, plus 3 for a
            // mega flow.
            return Mathf.Lerp(LowCloud, HighCloud,
                Mathf.PerlinNoise(X(i) * 0.04f + _seed, Z(i) * 0.04f + _seed)) + _lift;
        }

        internal float Pace(int i) => _pace[i];
        internal int From(int i) => _from[i];

        // Bilinear weights over the four cells holding terrain; fallback when no cell does.
        internal float GroundAt(float x, float z, float fallback)
        {
            float fc = (x - _x0) / _step;
            float fr = (_z0 - z) / _step;
            int c0 = Mathf.FloorToInt(fc);
            int r0 = Mathf.FloorToInt(fr);
            float u = fc - c0;
            float v = fr - r0;
            float sum = 0f, wsum = 0f;
            for (int k = 0; k < 4; k++)
            {
                int c = c0 + (k & 1), r = r0 + (k >> 1);
                if (r < 0 || c < 0 || r >= Rows || c >= Cols) continue;
                float g = Ground[r * Cols + c];
                if (float.IsNaN(g)) continue;
                // The 1e-4 keeps a measured corner with zero bilinear weight in the sum, so a lone
                // measured corner still returns its own ground.
                float w = (((k & 1) == 1) ? u : 1f - u) * (((k >> 1) == 1) ? v : 1f - v) + 1e-4f;
                sum += w;
                wsum += g * w;
            }
            return sum > 0f ? wsum / sum : fallback;
        }

        // The downstream direction at a cell: from the upstream parent to the cell, flattened.
        internal Vector3 Dir(int i)
        {
            int from = _from[i];
            // Seeds and unreached cells point along the row direction, which is also the initial
            // heading.
            var along = new Vector3(0f, 0f, -Sign);
            if (from < 0) return along;
            var step = Point(i) - Point(from);
            step.y = 0f;
            return step.sqrMagnitude > 0.01f ? step.normalized : along;
        }

        // One raycast a cell, batched so the physics job system spreads them across workers.
        // A hit's collider id of 0 means no contact; a miss is NaN.
        internal void Measure()
        {
            // Measures everything in one call, continuing from any chunks already done.
            while (!Measure(int.MaxValue)) { }
        }

        internal bool Measure(int most)
        {
            int n = Ground.Length;
            int start = _measured;
            // A budget of zero, or a finished grid, skips the raycasts and only reports
            // completion.
            int count = Mathf.Min(most, n - start);
            if (count > 0)
            {
                // Both buffers are job-temp allocations, disposed in the finally block even if
                // scheduling throws.
                var cmds = new NativeArray<RaycastCommand>(count, Allocator.TempJob, NativeArrayOptions.ClearMemory);
                var hits = new NativeArray<RaycastHit>(count, Allocator.TempJob, NativeArrayOptions.ClearMemory);
                try
                {
                    // Only the terrain mask is hit, and triggers are ignored.
                    var query = new QueryParameters(HelperFunctions.terrainMapMask, false, QueryTriggerInteraction.Ignore, false);
                    for (int j = 0; j < count; j++)
                    {
                        int i = start + j;
                        cmds[j] = new RaycastCommand(new Vector3(X(i), _y0 + Above, Z(i)), Vector3.down, query, _reach);
                    }
                    // Waits for the batch at once, with at least 256 commands per job and one hit
                    // per ray.
                    RaycastCommand.ScheduleBatch(cmds, hits, 256, 1).Complete();
                    for (int j = 0; j < count; j++)
                        Ground[start + j] = hits[j].colliderInstanceID != 0 ? hits[j].point.y : float.NaN;
                }
                finally
                {
                    cmds.Dispose();
                    hits.Dispose();
                }
                _measured = start + count;
            }
            // Sets Cast and returns true once every cell has been cast.
            return Cast = _measured >= n;
        }

        // wet wherever the weather has put water over the terrain
        internal void Soak(float weather, float tide)
        {
            for (int i = 0; i < Ground.Length; i++)
            {
                float g = Ground[i];
                float level = float.IsNaN(g) ? float.NaN :
                    FinalAscentFlood.SnapshotAt(X(i), Z(i), weather, tide);
                // Only cells whose snapshot level stands strictly above measured ground become
                // wet; unmeasured cells stay dry.
                Water[i] = !float.IsNaN(level) && level > g ? level : float.NaN;
            }
            Soaked = true;
        }

        internal void Spread()
        {
            Spread(double.PositiveInfinity);
        }

        // checks the clock every 64 steps against the frame's budget
        private bool Over(int step, double budget)
        {
            // Reads the clock only when step is 63, 127, 191 and so on.
            return (step & 63) == 63 && _watch.Elapsed.TotalMilliseconds >= budget;
        }

        // a spread stops between queue pops once past the budget, and resumes the next frame
        // from where it stopped
        internal bool Spread(double budget)
        {
            // The budget counts from the start of this call, not from the spread's start.
            _watch.Restart();
            // Starts fresh only when neither phase is in progress; calling again after Ready
            // resets and spreads anew.
            if (_open == null && _post < 0) Begin();
            int step = 0;
            if (_post < 0)
            {
                // If out of budget, _open and _order survive for the next call.
                if (!Run(budget, ref step)) return false;
                // Drops the solver state and resets Last before the finishing pass recomputes it.
                Order = _order.ToArray();
                Last = 0f;
                _open = null;
                _order = null;
                _post = 0;
            }
            while (_post < Order.Length)
            {
                // Shares step with the run phase, so a single call checks the clock at a steady
                // rate across both phases.
                if (Over(++step, budget)) return false;
                Finish(Order[_post]);
                _post++;
            }
            _post = -1;
            return Ready = true;
        }

        private void Begin()
        {
            int n = Ground.Length;
            var open = new Heap(n);
            Vector3 sum = Vector3.zero;
            int sources = 0;
            for (int i = 0; i < n; i++)
            {
                // Resets every cell, so a repeated spread doesn't inherit the previous run's times
                // or parents.
                Arrive[i] = float.PositiveInfinity;
                _from[i] = -1;
                _pace[i] = Flat;
                _glide[i] = Flat;
                _hx[i] = 0f;
                _hz[i] = -Sign;
                _climb[i] = _climbMost;
                _swim[i] = SwimRoll;
            }
            int rows = Mathf.Min(SourceRows, Rows);
            for (int r = 0; r < rows; r++)
            for (int c = 0; c < Cols; c++)
            {
                int n0 = r * Cols + c;
                if (float.IsNaN(Ground[n0])) continue;
                // Seeds only measured cells in the first rows, each with a noise-staggered start
                // between 0 and about SourceSpread.
                Arrive[n0] = Mathf.PerlinNoise(c * 0.15f + _seed, r * 0.15f) * SourceSpread;
                open.Push(n0, Arrive[n0]);
                sum += Point(n0);
                sources++;
            }
            // With no measured seed, the fallback works out to the anchor itself: _x0 + HalfWidth
            // * Sign is anchor.x.
            Source = sources > 0 ? sum / sources : new Vector3(_x0 + HalfWidth * Sign, _y0, _z0);
            Sources = sources;
            _open = open;
            _order = new List<int>(n);
        }

        private bool Run(double budget, ref int step)
        {
            var open = _open;
            var order = _order;
            while (open.Count > 0)
            {
                if (Over(++step, budget)) return false;
                float arrival;
                int cell = open.Pop(out arrival);
                // Lazy deletion: a cell pushed again with a better time leaves stale entries,
                // which are skipped here.
                if (arrival > Arrive[cell]) continue;
                order.Add(cell);
                int r = cell / Cols, c = cell % Cols;
                float from = Ground[cell];
                float px = _hx[cell], pz = _hz[cell];
                // Example: a climb budget of 6 gives rise = ground + 1.5; a budget of 0.1 gives
                // ground + 0.25.
                float rise = from + Mathf.Max(Rise, Mathf.Min(ClimbStep, _climb[cell]));
                int ne = StepR.Length;
                for (int s = 0; s < ne; s++)
                {
                    int dr = StepR[s], dc = StepC[s];
                    int rr = r + dr, cc = c + dc;
                    if (rr < 0 || cc < 0 || rr >= Rows || cc >= Cols) continue;
                    int next = rr * Cols + cc;
                    float height = Ground[next];
                    if (float.IsNaN(height) || height > rise) continue;
                    // Entries 8 and above are knight moves, allowed only when both cells they pass
                    // between are measured and below rise.
                    if (s >= 8 && !Between(r, c, dr, dc, rise)) continue;
                    float ds = Mathf.Sqrt((float)(dr * dr + dc * dc)) * Cell;
                    float cost = ds;
                    bool nextWet = Wet(next);
                    // Example: entering water from dry ground with a 5-unit step leaves 10 - 5 =
                    // 5; a second step leaves 0, and a third is refused.
                    float swim = nextWet ? (Wet(cell) ? _swim[cell] : SwimRoll) - cost : SwimRoll;
                    if (swim < 0f) continue;
                    float down = Mathf.Max(0f, from - height);
                    float up = Mathf.Max(0f, height - from);
                    // Slope length of the step; at most one of down and up is nonzero.
                    float glide = Mathf.Sqrt(cost * cost + (down + up) * (down + up));
                    // World-space unit direction of the step, using _step so a turned grid gets
                    // the right sign.
                    float nx = dc * _step / cost, nz = -dr * _step / cost;
                    // Example: a flat step straight ahead gives 9 * 1 = 9; the same step sideways
                    // gives 9 * 0.825, and straight back 9 * 0.65.
                    float pace = Mathf.Clamp(Flat + SlopeBoost * down / cost, Flat, Fastest)
                        * Mathf.Lerp(BackPace, 1f, 0.5f + 0.5f * (nx * px + nz * pz));
                    // Climbs beyond Rise lose 12 per unit of height per unit of run, but never
                    // drop below Slowest.
                    if (up > Rise) pace = Mathf.Max(pace - ClimbSlow * up / cost, Slowest);
                    pace *= _speed;
                    if (nextWet) pace *= Sunk;
                    // Roughly 0.8 to 1.2, so nearby cells arrive at slightly uneven times.
                    float noise = 0.8f + 0.3f * Mathf.PerlinNoise(cc * 0.21f + _seed, rr * 0.21f + _seed) +
                        0.12f * Mathf.PerlinNoise(cc * 0.7f + _seed * 2f, rr * 0.7f);
                    // Example: a flat, dry 5-unit step at pace 9 with noise 1 adds 5 / 9, about
                    // 0.56.
                    float through = arrival + glide / pace * noise;
                    // Strict comparison keeps the first equal-time parent and stops the front at
                    // _run.
                    if (through >= Arrive[next] || through > _run) continue;
                    Arrive[next] = through;
                    _from[next] = cell;
                    _pace[next] = pace * cost / glide;
                    _glide[next] = pace;
                    // Turns the heading 40% toward the step and renormalizes; if the two
                    // directions cancel, it takes the step's direction.
                    float turn = px + (nx - px) * Turn, back = pz + (nz - pz) * Turn;
                    float len = Mathf.Sqrt(turn * turn + back * back);
                    _hx[next] = len > 1e-4f ? turn / len : nx;
                    _hz[next] = len > 1e-4f ? back / len : nz;
                    // Example: a budget of 6 and a 1.0 climb leave 6 - 0.75 = 5.25; any descent
                    // refills the budget up to ClimbMost.
                    _climb[next] = Mathf.Clamp(_climb[cell] - Mathf.Max(0f, up - Rise) + down, 0f, _climbMost);
                    _swim[next] = swim;
                    open.Push(next, through);
                }
            }
            return true;
        }

        /// <summary>
        /// Needs Arrive and _glide final for this cell and every earlier-settled cell, which the
        /// settle order guarantees.
        /// </summary>
        private void Finish(int i)
        {
            float depth = Mathf.Lerp(ShortBody, LongBody,
                Mathf.PerlinNoise(X(i) * 0.02f + _seed * 2f, Z(i) * 0.02f)) * _body;
            // Example: a 75-unit body at glide 9 stays 75 / 9, about 8.3 time units past arrival.
            Tail[i] = Arrive[i] + depth / _glide[i];
            Last = Mathf.Max(Last, Tail[i]);

            float spill = Ground[i];
            int r = i / Cols, c = i % Cols;
            for (int dr = -1; dr <= 1; dr++)
            for (int dc = -1; dc <= 1; dc++)
            {
                int rr = r + dr, cc = c + dc;
                if (rr < 0 || cc < 0 || rr >= Rows || cc >= Cols) continue;
                int n = rr * Cols + cc;
                // Unreached neighbors have infinite Arrive and are skipped; the cell itself always
                // counts.
                if (Arrive[n] <= Arrive[i] && !float.IsNaN(Ground[n]))
                    spill = Mathf.Max(spill, Ground[n]);
            }
            Spill[i] = spill;
            Top[i] = Ground[i] + Height(i);
            // Positive only where earlier-reached ground nearby stands within 2 of the body's top
            // or above it.
            Lift[i] = Mathf.Max(0f, spill + 2f - Top[i]);
        }

        internal bool Reached(int i) => !float.IsInfinity(Arrive[i]);

        // the two cells a long step passes between, which must both be measured and within reach
        private bool Between(int r0, int c0, int dr, int dc, float reach)
        {
            int ar, ac, br, bc;
            // Example: a step of (1, 2) from (r, c) passes between (r, c + 1) and (r + 1, c + 1).
            if (dr == 1 || dr == -1) { ar = r0; br = r0 + dr; ac = bc = c0 + dc / 2; }
            else { ac = c0; bc = c0 + dc; ar = br = r0 + dr / 2; }
            float a = Ground[ar * Cols + ac], b = Ground[br * Cols + bc];
            return !float.IsNaN(a) && !float.IsNaN(b) && a <= reach && b <= reach;
        }

        // The cell containing at while the flow's body covers it at time t, or -1.
        internal int Inside(Vector3 at, float t)
        {
            if (!Ready) return -1;
            float u = (at.x - _x0) / _step;
            float v = (_z0 - at.z) / _step;
            int c0 = Mathf.FloorToInt(u), r0 = Mathf.FloorToInt(v);
            int reached;
            if (!Keep(c0, r0, out reached)) return -1;
            float fu = u - c0, fv = v - r0;
            // Picks which half-cell quadrant holds the point. Example: fu = 0.7 gives qc = 1 and a
            // local su of 0.4.
            int qc = Mathf.Min((int)(fu * 2f), 1), qr = Mathf.Min((int)(fv * 2f), 1);
            float su = fu * 2f - qc, sv = fv * 2f - qr;

            float floor = 0f;
            for (int k = 0; k < 4; k++)
            {
                // Samples the patch at half-cell points, using the 2 by 2 samples around the
                // point's quadrant.
                Blend(c0, r0, (qc + (k & 1)) * 0.5f, (qr + (k >> 1)) * 0.5f,
                    out _sa[k], out _st[k], out _sg[k], out _sh[k], out _sl[k]);
                // The highest taper among samples the front has reached; samples not yet reached
                // borrow it instead of dropping to zero.
                if (t >= _sa[k]) floor = Mathf.Max(floor, Fall(_sa[k], _st[k], t));
            }
            float arrival = 0f, through = 0f, top = 0f, reach = float.MinValue;
            for (int k = 0; k < 4; k++)
            {
                float w = ((k & 1) == 1 ? su : 1f - su) * ((k >> 1) == 1 ? sv : 1f - sv);
                float f = t >= _sa[k] ? Fall(_sa[k], _st[k], t) : floor;
                float pour = t >= _sa[k] ? Pour(_sl[k], _sa[k], t) : 0f;
                arrival += _sa[k] * w;
                through += _sg[k] * w;
                // At full taper the top is ground plus at least 0.5, plus the poured lip; as the
                // taper ends it sinks to Sunk below ground.
                top += (_sg[k] + (Mathf.Max(_sh[k] - _sg[k], 0.5f) + pour) * f - Sunk * (1f - f)) * w;
                reach = Mathf.Max(reach, _st[k]);
            }
            int sample = Blend(c0, r0, fu, fv, out _, out _, out _, out _, out _);
            float beach = Floor(c0, r0);
            // On a patch whose blended ground is more than CliffStep above its lowest reached
            // corner, the body reaches down to that corner.
            float ground = through - beach > CliffStep ? beach : through;
            // Returns the reached corner nearest the point, but only if t lies between the blended
            // arrival and the latest tail and the height is inside the body.
            return t >= arrival && t <= reach && at.y >= ground - 1f && at.y <= top ? sample : -1;
        }

        // the lowest ground among the patch's reached corners
        internal float Floor(int c0, int r0)
        {
            // Stays float.MaxValue if no corner is reached; Inside only calls this after Keep has
            // found one.
            float floor = float.MaxValue;
            for (int k = 0; k < 4; k++)
            {
                int n = (r0 + (k >> 1)) * Cols + c0 + (k & 1);
                if (Reached(n)) floor = Mathf.Min(floor, Ground[n]);
            }
            return floor;
        }

        // The eased taper into rest: smoothstep down to nothing as t nears the tail.
        internal static float Fall(float arrive, float tail, float t)
        {
            // Example: arrive 10, tail 16 gives a taper of 2.7; at t = 14.65, u = 0.5 and the
            // result is 0.5.
            if (t >= tail) return 0f;
            float u = Mathf.Clamp01((tail - t) / Sink(arrive, tail));
            return u * u * (3f - 2f * u);
        }

        // How long the taper lasts, a share of the body's stay, clamped.
        internal static float Sink(float arrive, float tail)
        {
            // Example: a 6-unit stay times 0.45 gives 2.7; a stay of 0.5 gives 0.5 after clamping.
            return Mathf.Clamp((tail - arrive) * Taper, 0.5f, 4f);
        }

        // The poured lip at t: held for a moment after arrival, then dropping to zero.
        internal static float Pour(float lift, float arrive, float t)
        {
            float held = t - arrive - PourHold;
            // Example: a lip of 2.8 lasts one time unit, then falls 14 per unit and is gone 0.2
            // later.
            return held <= 0f ? lift : Mathf.Max(0f, lift - PourDrop * held);
        }

        // Whether the patch lies inside the crop with a reached corner at or above sea level.
        internal bool Keep(int c0, int r0, out int reached)
        {
            reached = 0;
            // The patch's far corners must also be on the grid.
            if (c0 < 0 || r0 < 0 || c0 >= Cols - 1 || r0 >= Rows - 1) return false;
            float east = _x0 + c0 * _step;
            // On a turned grid the patch extends toward lower x, so this gives the patch's low-x
            // edge.
            if (Sign < 0f) east -= Cell;
            // Rejects patches whose x span lies wholly outside -Crop..Crop.
            if (east > Crop || east + Cell < -Crop) return false;
            bool sea = false;
            for (int k = 0; k < 4; k++)
            {
                int n = (r0 + (k >> 1)) * Cols + c0 + (k & 1);
                if (!Reached(n)) continue;
                reached++;
                sea |= Ground[n] >= Sea;
            }
            return reached > 0 && sea;
        }

        /// <summary>
        /// Returns -1 before Ready or outside a kept patch; otherwise the nearest reached corner,
        /// with blended values in the outs.
        /// </summary>
        internal int SampleAt(Vector3 at, out float arrive, out float tail, out float ground, out float top)
        {
            arrive = tail = ground = top = 0f;
            if (!Ready) return -1;
            float u = (at.x - _x0) / _step;
            float v = (_z0 - at.z) / _step;
            int c0 = Mathf.FloorToInt(u), r0 = Mathf.FloorToInt(v);
            int reached;
            if (!Keep(c0, r0, out reached)) return -1;
            float lift;
            return Blend(c0, r0, u - c0, v - r0, out arrive, out tail, out ground, out top, out lift);
        }

        /// <summary>
        /// Skips the Ready and Keep checks, and reports only whether any corner was reached.
        /// </summary>
        internal bool Sample(int c0, int r0, float u, float v,
            out float arrive, out float tail, out float ground, out float top, out float lift)
        {
            return Blend(c0, r0, u, v, out arrive, out tail, out ground, out top, out lift) >= 0;
        }

        /// <summary>
        /// Corner k is at column c0 + (k &amp; 1) and row r0 + (k &gt;&gt; 1), weighted bilinearly
        /// by u and v.
        /// </summary>
        private int Blend(int c0, int r0, float u, float v,
            out float arrive, out float tail, out float ground, out float top, out float lift)
        {
            arrive = tail = ground = top = lift = 0f;
            int count = 0;
            float ma = 0f, mt = 0f, mg = 0f, mh = 0f, ml = 0f;
            for (int k = 0; k < 4; k++)
            {
                int n = (r0 + (k >> 1)) * Cols + c0 + (k & 1);
                _ok[k] = r0 + (k >> 1) >= 0 && c0 + (k & 1) >= 0 && r0 + (k >> 1) < Rows &&
                         c0 + (k & 1) < Cols && Reached(n);
                if (!_ok[k]) continue;
                _ca[k] = Arrive[n]; _ct[k] = Tail[n]; _cg[k] = Ground[n]; _ch[k] = Top[n]; _cl[k] = Lift[n];
                ma += _ca[k]; mt += _ct[k]; mg += _cg[k]; mh += _ch[k]; ml += _cl[k];
                count++;
            }
            if (count == 0) return -1;

            // A missing corner borrows from its reached partners: their average when both flanks
            // reached, the one partner when only one did, else the mean of the reached corners.
            // Its surface is laid flat on its ground.
            for (int k = 0; k < 4; k++)
            {
                if (_ok[k]) continue;
                // side is the same-row neighbor and across is the same-column neighbor.
                int side = k ^ 1, across = k ^ 2;
                bool h1 = _ok[side], h2 = _ok[across];
                if (h1 && h2)
                {
                    _ca[k] = 0.5f * (_ca[side] + _ca[across]);
                    _ct[k] = 0.5f * (_ct[side] + _ct[across]);
                    _cg[k] = 0.5f * (_cg[side] + _cg[across]);
                    _ch[k] = 0.5f * (_ch[side] + _ch[across]);
                    _cl[k] = 0.5f * (_cl[side] + _cl[across]);
                }
                else if (h1 || h2)
                {
                    int h = h1 ? side : across;
                    _ca[k] = _ca[h]; _ct[k] = _ct[h]; _cg[k] = _cg[h]; _ch[k] = _ch[h]; _cl[k] = _cl[h];
                }
                else
                {
                    _ca[k] = ma / count; _ct[k] = mt / count; _cg[k] = mg / count;
                    _ch[k] = mh / count; _cl[k] = ml / count;
                }
                // A filled-in corner gets no body and no lip, so the surface tapers to the ground
                // toward unreached ground.
                _ch[k] = _cg[k];
                _cl[k] = 0f;
            }

            int own = -1;
            float best = -1f;
            for (int k = 0; k < 4; k++)
            {
                float w = ((k & 1) == 1 ? u : 1f - u) * ((k >> 1) == 1 ? v : 1f - v);
                arrive += _ca[k] * w;
                tail += _ct[k] * w;
                ground += _cg[k] * w;
                top += _ch[k] * w;
                lift += _cl[k] * w;
                // Only reached corners can own the point; on equal weights the lower k wins.
                if (_ok[k] && w > best) { best = w; own = (r0 + (k >> 1)) * Cols + c0 + (k & 1); }
            }
            return own;
        }

        /// <summary>
        /// The first eight entries are the eight neighbors; the last eight are knight moves, which
        /// Run detects by index.
        /// </summary>
        private static readonly int[] StepR = { -1, -1, -1,  0, 0,  1, 1, 1,  -1, -1,  1, 1, -2, -2,  2, 2 };
        private static readonly int[] StepC = { -1,  0,  1, -1, 1, -1, 0, 1,  -2,  2, -2, 2, -1,  1, -1, 1 };

        // A binary min-heap over flat cell indices.
        private sealed class Heap
        {
            private int[] _ids;
            private float[] _keys;
            internal int Count;

            /// <summary>
            /// Starts with one slot per cell, which can still overflow when cells are pushed more
            /// than once.
            /// </summary>
            internal Heap(int size)
            {
                _ids = new int[size];
                _keys = new float[size];
            }

            internal void Push(int id, float key)
            {
                // Doubles both arrays together so ids and keys stay paired.
                if (Count == _ids.Length)
                {
                    System.Array.Resize(ref _ids, Count * 2);
                    System.Array.Resize(ref _keys, Count * 2);
                }
                int i = Count++;
                // Sift-up with a hole; equal keys stop the climb, so earlier pushes stay above.
                while (i > 0)
                {
                    int parent = (i - 1) / 2;
                    if (_keys[parent] <= key) break;
                    _ids[i] = _ids[parent];
                    _keys[i] = _keys[parent];
                    i = parent;
                }
                _ids[i] = id;
                _keys[i] = key;
            }

            /// <summary>
            /// Needs Count &gt; 0; Run pops only while the heap is non-empty.
            /// </summary>
            internal int Pop(out float key)
            {
                int top = _ids[0];
                key = _keys[0];
                Count--;
                // The last entry is sifted down from the root into the hole left by the popped
                // minimum.
                int id = _ids[Count], last = Count;
                float k = _keys[Count];
                int i = 0;
                while (true)
                {
                    int child = 2 * i + 1;
                    if (child >= last) break;
                    if (child + 1 < last && _keys[child + 1] < _keys[child]) child++;
                    if (_keys[child] >= k) break;
                    _ids[i] = _ids[child];
                    _keys[i] = _keys[child];
                    i = child;
                }
                // When the heap has just become empty, there is nothing left to place.
                if (last > 0)
                {
                    _ids[i] = id;
                    _keys[i] = k;
                }
                return top;
            }
        }
    }
}
