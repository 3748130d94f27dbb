/*
 * Builds and draws a snow sheet over the ground around the camera while the Hailstorm's cover is
 * above zero, and answers whether a point stands on that snow so a Harmony prefix on
 * FootStepPlayer.PlayStep can play snow footsteps. Each frame, Frame runs Plan, which keeps the 16
 * m tiles near the camera in a dictionary and a list, then Cast, which spends a small time budget
 * raycasting those tiles one row at a time, nearest unfinished tile first. A finished tile is
 * smoothed into per-vertex ground, flatness, level share and floor, and Refresh then rebuilds a
 * few meshes per frame whose vertices lerp from under the ground to just above it as cover grows.
 * Look makes one material and Draw submits each built tile mesh with it. Tiles keep their arrays
 * and meshes when recycled through a pool, so Plan resets every reused tile before use.
 */
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent;

// ==========================================================================
// =  The Hailstorm's ground snow
// =
// =  The ground is one heightfield: square tiles cast straight down around
// =  the camera. Each ray records where the first solid surface sits and how
// =  level it is. Snow settles where that ground is level, and rises over
// =  the ground as the storm's cover grows.
// ==========================================================================

internal static class FinalAscentHailSnow
{
    private const string Tag = "[FinalAscent]";
    private const int Cells = 16;
    /// <summary>
    /// Vertices per tile edge: 16 cells need 17 points.
    /// </summary>
    private const int Side = Cells + 1;
    private const float Step = 1f;
    private const float TileSize = 16f;
    /// <summary>
    /// Ray row or column k sits (k - 1) * Step from the tile corner, so vertex (r, c) reads ray (r
    /// + 1, c + 1); see Ray.
    /// </summary>
    private const int Wide = Side + 2;              // one extra ray on each side, so every vertex has neighbours

    private const float Reach = 72f;                // ground within this is planned
    /// <summary>
    /// Keep is larger than the planning radius (Reach plus 0.7 of a tile, 83.2 m), so a tile near
    /// the edge is not freed and re-added as the camera drifts back and forth.
    /// </summary>
    private const float Keep = 110f;                // tiles farther than this are freed
    private const float CastAbove = 400f;
    private const float CastBelow = 600f;
    private const float FlatFrom = 0.7f;            // leveller than this takes snow
    /// <summary>
    /// Normal y from FlatFrom to FlatFull maps to flatness 0..1 in Flatness; 0.775 gives 0.5.
    /// </summary>
    private const float FlatFull = 0.85f;
    /// <summary>
    /// Used as the height change per metre beyond which two neighbouring rays count as a ledge, and
    /// as the least normal y for snow off the cast tiles.
    /// </summary>
    private const float MaxSlope = 0.85f;
    /// <summary>
    /// A vertex whose level share is at or below this gets no fill from FillAt; share 1 lets it
    /// fill fully.
    /// </summary>
    private const float RoomFrom = 0.5f;
    private const float Rise = 0.12f;               // settled cover shows slightly against the ground
    private const float Sink = 0.30f;               // uncovered vertices sit this far below the ground
    private const float Spread = 0.6f;
    private const float Edge = 0.4f;                // width of the cover's ragged front
    /// <summary>
    /// Fill a vertex must reach before a footstep counts as on snow; also the red value of the mesh
    /// colours under the noise shader.
    /// </summary>
    private const float StepVisible = 0.8f;
    /// <summary>
    /// Checked after each cast row, so a frame may run over by one row of raycasts.
    /// </summary>
    private const double CastBudgetMs = 1.2;
    private const int RefreshPerFrame = 6;
    private const float RefreshStep = 0.01f;        // only re-mesh when the cover moved by this
    private const float PlanEvery = 0.5f;

    /// <summary>
    /// One 16 by 16 m patch: raw ray results in the Wide-sized arrays, per-vertex values from
    /// Smooth in the Side-sized ones, and the mesh built from them.
    /// </summary>
    private sealed class Tile
    {
        internal int X, Z;
        /// <summary>
        /// World height the rays start from, fixed when the tile is planned.
        /// </summary>
        internal float Top;
        internal int Row;                            // rows cast so far; Wide of them is the tile
        internal bool Done => Row >= Wide;
        /// <summary>
        /// Triangle indices in use; zero keeps the tile from drawing.
        /// </summary>
        internal int TriN;
        /// <summary>
        /// Lowest and highest hit height over all rays, starting from MaxValue and MinValue until a
        /// ray hits.
        /// </summary>
        internal float Lo, Hi;
        /// <summary>
        /// Until set, SnowUnder reads the raw ray values instead of the smoothed ones.
        /// </summary>
        internal bool Smoothed;
        internal Bounds Box;
        internal Mesh Mesh;
        /// <summary>
        /// Cover the mesh was last built for; -1 forces the next Refresh to rebuild.
        /// </summary>
        internal float Shown = -1f;
        /// <summary>
        /// Per ray: hit height, NaN on a miss; Up holds the hit normal's y, 0 on a miss; Seed a
        /// 0..1 noise value that delays snow locally.
        /// </summary>
        internal readonly float[] Y = new float[Wide * Wide];
        internal readonly float[] Up = new float[Wide * Wide];
        internal readonly float[] Seed = new float[Wide * Wide];
        internal readonly float[] G = new float[Side * Side];     // the ground under each vertex
        internal readonly float[] Flat = new float[Side * Side];  // how flat the ground around a vertex is
        internal readonly float[] Room = new float[Side * Side];  // share of level ground around a vertex
        internal readonly float[] Floor = new float[Side * Side]; // lowest ground around a vertex
        internal readonly Vector3[] V = new Vector3[Side * Side];
        internal readonly int[] Tri = new int[Cells * Cells * 6];
    }

    /// <summary>
    /// Keyed by Pack of the tile indices; Live holds the same tiles in a list, and Plan and Clear
    /// change both together.
    /// </summary>
    private static readonly Dictionary<long, Tile> Tiles = new();
    private static readonly List<Tile> Live = new();
    private static readonly Stack<Tile> Pool = new();
    private static readonly Stopwatch Watch = new();
    /// <summary>
    /// Keeps its turn until done, even when another tile becomes nearer.
    /// </summary>
    private static Tile _casting;
    /// <summary>
    /// Round-robin cursor into Live for Refresh.
    /// </summary>
    private static int _refreshAt;
    private static float _planClock;
    private static bool _toldTile;

    /// <summary>
    /// Starts at int.MinValue, so the first Frame call always records the stage.
    /// </summary>
    private static int _stage = int.MinValue;
    private static Material _look;
    private static Shader _shader;
    private static bool _shaded, _lit, _lookTried, _lookFailed;
    private static Color[] _info;
    private static Vector4[] _flow;
    private static readonly int NoiseId = Shader.PropertyToID("_Noise");
    private static readonly int TintId = Shader.PropertyToID("_Tint");
    private static readonly int SunId = Shader.PropertyToID("_SunDir");
    private static readonly int RimId = Shader.PropertyToID("_RimAmt");

    internal static void Frame(float cover, int stage, bool want)
    {
        // A stage change drops every tile, so no ground measured for one stage carries into the
        // next.
        if (stage != _stage) { Clear(); _stage = stage; }
        if (!want) { if (Live.Count > 0) Clear(); return; }

        var camera = EyeNow();
        if (camera == null) return;
        var at = camera.transform.position;
        // Planning and casting run even at zero cover, so the ground is already measured when snow
        // starts to fall.
        Plan(at);
        Cast(at);
        if (cover <= 0f || !Look()) return;     // nothing to draw at 0%, or no way to draw it
        Refresh(cover);
        Draw(camera);
    }

    /// <summary>
    /// TriN is reset so a reused tile never draws stale triangles; meshes stay with their tiles.
    /// The plan clock is not reset, but Plan runs anyway while Live is empty.
    /// </summary>
    internal static void Clear()
    {
        foreach (var tile in Live) { tile.TriN = 0; Pool.Push(tile); }
        Live.Clear();
        Tiles.Clear();
        _casting = null;
        _refreshAt = 0;
        _toldTile = false;
    }

    // ===== where the ground snow lies ========================================
    internal static bool SkyAt(float x, float z, out float y)
    {
        if (!Vertex(x, z, out var t, out var r, out var c)) { y = 0; return false; }
        y = t.Y[Ray(r, c)];
        return true;
    }

    /// <summary>
    /// On a cast vertex the point is on snow when it is from 0.6 m below to 2.5 m above that
    /// vertex's ground and the fill reaches StepVisible; before smoothing, the ray's own normal
    /// gives the flatness and the share is taken as 1.
    /// </summary>
    internal static bool SnowUnder(Vector3 at, float cover)
    {
        if (cover <= 0f) return false;
        if (Vertex(at.x, at.z, out var t, out var r, out var c))
        {
            var ground = t.Y[Ray(r, c)];
            if (float.IsNaN(ground)) return false;
            var rise = at.y - ground;
            var i = r * Side + c;
            var mark = t.Smoothed ? FillAt(cover, t.Seed[Ray(r, c)], t.Flat[i], t.Room[i])
                                  : t.Up[Ray(r, c)] >= FlatFrom
                                      ? FillAt(cover, t.Seed[Ray(r, c)], Flatness(t.Up[Ray(r, c)]), 1f)
                                      : 0f;
            return rise > -0.6f && rise < 2.5f && mark >= StepVisible;
        }
        // off the cast tiles the usual question: flat ground, open to the sky
        if (!Physics.Raycast(at + Vector3.up * Sink, Vector3.down, out var ray, 3f,
                FinalAscentWeather.TerrainMap, QueryTriggerInteraction.Ignore)) return false;
        // Off the tiles there is no per-vertex fill, so cover itself must reach StepVisible; the
        // probe starts 0.3 m above the feet and reaches 3 m down.
        return cover >= StepVisible && ray.normal.y >= MaxSlope
               && FinalAscentWeather.UnderSky(ray.point + Vector3.up * 0.2f, 60f);
    }

    /// <summary>
    /// Rounds to the nearest vertex, clamped to 0..Cells. Example: x 37.6, z -3.2 gives tile (2,
    /// -1), column 6, row 13. Succeeds only once ray row r + 1, the row under that vertex, has been
    /// cast.
    /// </summary>
    private static bool Vertex(float x, float z, out Tile t, out int r, out int c)
    {
        var i = Mathf.FloorToInt(x / TileSize);
        var j = Mathf.FloorToInt(z / TileSize);
        r = c = 0;
        if (!Tiles.TryGetValue(Pack(i, j), out t)) return false;
        c = Mathf.Clamp(Mathf.RoundToInt((x - i * TileSize) / Step), 0, Cells);
        r = Mathf.Clamp(Mathf.RoundToInt((z - j * TileSize) / Step), 0, Cells);
        return r + 1 < t.Row;
    }

    private static int Ray(int r, int c) => (r + 1) * Wide + c + 1;

    /// <summary>
    /// x fills the high 32 bits and z, cast to uint, the low 32 without sign extension, so every
    /// pair of indices, negative ones included, gets its own key.
    /// </summary>
    private static long Pack(int x, int z) => ((long)x << 32) ^ (uint)z;

    /// <summary>
    /// The gate is the cover at which a vertex starts to fill, raised by its seed or by a lack of
    /// flatness; the fill then rises over Edge of cover and the level share caps it. Example: seed
    /// 0.5, flat 1, room 1 give gate 0.3, so cover 0.5 fills half and 0.7 fully; room 0.75 would
    /// cap it at 0.5.
    /// </summary>
    private static float FillAt(float cover, float seed, float flat, float room)
    {
        if (room <= 0f) return 0f;
        var gate = Spread * Mathf.Max(seed, 1f - flat);
        return Mathf.Min(Mathf.Clamp01((cover - gate) / Edge), Mathf.InverseLerp(RoomFrom, 1f, room));
    }

    private static float Flatness(float up) => up < FlatFrom ? 0f : Mathf.InverseLerp(FlatFrom, FlatFull, up);

    /// <summary>
    /// Side neighbours one metre apart form a ledge past 0.85 m of height difference, diagonal ones
    /// past about 1.2 m.
    /// </summary>
    private static bool Ledge(float ya, float yb, float apart) => Mathf.Abs(ya - yb) > MaxSlope * apart;

    private static Camera EyeNow()
    {
        var ours = MainCamera.instance != null ? MainCamera.instance.GetComponent<Camera>() : null;
        return ours != null ? ours : Camera.main;
    }

    /// <summary>
    /// Runs every PlanEvery seconds of unscaled time, or at once while no tile is live: frees tiles
    /// whose centre is past Keep, then adds one for each grid square within Reach whose centre lies
    /// inside Reach plus 0.7 of a tile.
    /// </summary>
    private static void Plan(Vector3 at)
    {
        _planClock -= Time.unscaledDeltaTime;
        if (_planClock > 0f && Live.Count > 0) return;
        _planClock = PlanEvery;

        for (var i = Live.Count - 1; i >= 0; i--)
        {
            var t = Live[i];
            if (Far(t, at) > Keep * Keep)
            {
                Live.RemoveAt(i); Tiles.Remove(Pack(t.X, t.Z));
                t.TriN = 0; Pool.Push(t);
                // Without this, Cast would keep filling a freed tile that sits in the pool.
                if (_casting == t) _casting = null;
            }
        }
        var lo = Mathf.FloorToInt((at.x - Reach) / TileSize);
        var hi = Mathf.FloorToInt((at.x + Reach) / TileSize);
        var z0 = Mathf.FloorToInt((at.z - Reach) / TileSize);
        var z1 = Mathf.FloorToInt((at.z + Reach) / TileSize);
        var radius = Reach + TileSize * 0.7f;
        for (var tx = lo; tx <= hi; tx++)
        for (var tz = z0; tz <= z1; tz++)
        {
            var cx = (tx + 0.5f) * TileSize - at.x;
            var cz = (tz + 0.5f) * TileSize - at.z;
            if (cx * cx + cz * cz > radius * radius) continue;
            var key = Pack(tx, tz);
            if (Tiles.ContainsKey(key)) continue;
            // A pooled tile keeps its old arrays and mesh: Row 0 makes Vertex and Refresh ignore
            // it until cast, Shown -1 forces a rebuild, and the Lo/Hi sentinels let the first hit
            // set both.
            var t = Pool.Count > 0 ? Pool.Pop() : new Tile();
            t.X = tx; t.Z = tz; t.Top = at.y + CastAbove; t.Row = 0; t.Smoothed = false;
            t.Shown = -1f; t.TriN = 0; t.Lo = float.MaxValue; t.Hi = float.MinValue;
            Tiles[key] = t;
            Live.Add(t);
        }
    }

    private static float Far(Tile t, Vector3 at)
    {
        var dx = (t.X + 0.5f) * TileSize - at.x;
        var dz = (t.Z + 0.5f) * TileSize - at.z;
        return dx * dx + dz * dz;
    }

    private static void Cast(Vector3 at)
    {
        Watch.Reset();
        Watch.Start();
        var map = FinalAscentWeather.TerrainMap;
        while (Watch.Elapsed.TotalMilliseconds < CastBudgetMs)
        {
            if (_casting == null || _casting.Done)
            {
                // When every live tile is done, Nearest gives null and casting waits for Plan to
                // add tiles.
                _casting = Nearest(at);
                if (_casting == null) break;
            }
            var t = _casting;
            var row = t.Row;
            // Ray row 0 and the last row lie one Step outside the tile, giving Smooth neighbours
            // at the edges.
            var fz = t.Z * TileSize + (row - 1) * Step;
            // Reaches CastBelow under the current camera height, even if the camera has climbed or
            // dropped since the tile was planned.
            var length = t.Top - at.y + CastBelow;
            for (var c = 0; c < Wide; c++)
            {
                var i = row * Wide + c;
                var fx = t.X * TileSize + (c - 1) * Step;
                if (Physics.Raycast(new Vector3(fx, t.Top, fz), Vector3.down, out var ray, length, map, QueryTriggerInteraction.Ignore))
                {
                    t.Y[i] = ray.point.y; t.Up[i] = ray.normal.y;
                    t.Lo = Mathf.Min(t.Lo, ray.point.y); t.Hi = Mathf.Max(t.Hi, ray.point.y);
                }
                else { t.Y[i] = float.NaN; t.Up[i] = 0f; }
                // Two octaves of Perlin noise on world position, so neighbouring tiles agree where
                // they meet; a mix of 0.25 maps to seed 0 and 0.75 to seed 1.
                var wobble = Mathf.PerlinNoise(fx * 0.11f + 31.7f, fz * 0.11f + 11.3f) * 0.7f
                              + Mathf.PerlinNoise(fx * 0.43f + 5.1f, fz * 0.43f + 77.9f) * 0.3f;
                t.Seed[i] = Mathf.Clamp01((wobble - 0.25f) / 0.5f);
            }
            t.Row = row + 1;
            if (t.Done)
            {
                // Smooth runs in the same step that makes the tile Done, so Refresh never rebuilds
                // from unsmoothed arrays.
                Smooth(t);
                if (!_toldTile) { _toldTile = true; Tell(t, at); }
            }
        }
        Watch.Stop();
    }

    // Each vertex takes its ground from its own ray; its flatness, the share of level ground
    // and the lowest ground come from the nine rays around it, leaving out any across a ledge.
    private static void Smooth(Tile t)
    {
        for (var r = 0; r < Side; r++)
        for (var c = 0; c < Side; c++)
        {
            var k = r * Side + c;
            var ray = Ray(r, c);
            var ground = t.Y[ray];
            t.G[k] = ground;
            // With no ground the vertex gets zero flatness and share and a NaN floor; Face leaves
            // out every triangle touching it.
            if (float.IsNaN(ground)) { t.Flat[k] = 0f; t.Room[k] = 0f; t.Floor[k] = ground; continue; }
            var flat = 0f;
            var standing = 0;
            var floor = ground;
            for (var i = -1; i <= 1; i++)
            for (var j = -1; j <= 1; j++)
            {
                // The border rays of the Wide grid keep s in range for edge vertices.
                var s = ray + i * Wide + j;
                var other = t.Y[s];
                if (float.IsNaN(other)) continue;
                // Misses and neighbours across a ledge are skipped, yet the sums are still divided
                // by 9, so a vertex beside a drop or open sky gets less flatness and share; the
                // centre ray always counts.
                if (Ledge(ground, other, i != 0 && j != 0 ? Step * 1.4142f : Step)) continue;
                var up = t.Up[s];
                flat += Flatness(up);
                standing += up >= FlatFrom ? 1 : 0;
                floor = Mathf.Min(floor, other);
            }
            // Example: six kept neighbours with normal y 0.85 or more out of nine give Flat and
            // Room 0.67, and FillAt then caps the fill at 0.33.
            t.Flat[k] = flat / 9f;
            t.Room[k] = standing / 9f;
            t.Floor[k] = floor;
        }
        t.Smoothed = true;
    }

    /// <summary>
    /// Logs the first finished tile once: hits and level hits over all Wide by Wide rays, and the
    /// hit height range relative to the camera.
    /// </summary>
    private static void Tell(Tile t, Vector3 at)
    {
        var solid = 0; var flat = 0;
        for (var i = 0; i < t.Y.Length; i++)
        {
            if (float.IsNaN(t.Y[i])) continue;
            solid++;
            if (t.Up[i] >= FlatFrom) flat++;
        }
        Plugin.Log.LogInfo($"{Tag} Hailstorm: first snow tile ({t.X}, {t.Z}) - {solid}/{t.Y.Length} rays hit, {flat} flat, " +
                           $"surface {(solid > 0 ? t.Lo - at.y : 0):0.#} to {(solid > 0 ? t.Hi - at.y : 0):0.#} m from the camera.");
    }

    private static Tile Nearest(Vector3 at)
    {
        Tile best = null;
        var bestFar = float.MaxValue;
        foreach (var t in Live)
        {
            if (t.Done) continue;
            var f = Far(t, at);
            if (f < bestFar) { bestFar = f; best = t; }
        }
        return best;
    }

    /// <summary>
    /// Walks Live round robin from just after the last tile visited, trying each at most once and
    /// rebuilding at most RefreshPerFrame. With no tiles the loop never runs, so the modulo never
    /// divides by zero; it also brings the cursor back into range after tiles are freed.
    /// </summary>
    private static void Refresh(float cover)
    {
        var n = Live.Count;
        for (int pick = 0, tried = 0; tried < n && pick < RefreshPerFrame; tried++)
        {
            _refreshAt = (_refreshAt + 1) % n;
            var t = Live[_refreshAt];
            if (!t.Done) continue;
            if (t.Shown >= 0f && Mathf.Abs(t.Shown - cover) < RefreshStep) continue;   // nothing moved that a player sees
            Rebuild(t, cover);
            pick++;
        }
    }

    private static void Rebuild(Tile t, float cover)
    {
        t.Shown = cover;
        var ox = t.X * TileSize;
        var oz = t.Z * TileSize;
        for (var r = 0; r < Side; r++)
        for (var c = 0; c < Side; c++)
        {
            var i = r * Side + c;
            var g = t.G[i];
            // Parked at the lowest hit, or 0 when nothing hit; no triangle uses it.
            if (float.IsNaN(g)) { t.V[i] = new Vector3(ox + c * Step, t.Lo == float.MaxValue ? 0f : t.Lo, oz + r * Step); continue; }
            var mark = FillAt(cover, t.Seed[Ray(r, c)], t.Flat[i], t.Room[i]);
            // Fill 0 puts the vertex Sink under the lowest nearby ground, out of sight, and fill 1
            // puts it Rise over its own ground. Example: ground 10, floor 9.8, fill 0.5 give 9.81.
            t.V[i] = new Vector3(ox + c * Step, Mathf.Lerp(t.Floor[i] - Sink, g + Rise, mark), oz + r * Step);
        }

        var n = 0;
        for (var r = 0; r < Cells; r++)
        for (var c = 0; c < Cells; c++)
        {
            // a is vertex (r, c), b the next column, d the next row, e diagonal from a.
            var a = r * Side + c;
            var b = a + 1; var d = a + Side; var e = d + 1;
            // cut each square along the diagonal whose ends' cover heights differ least
            if (Mathf.Abs(t.V[a].y - t.G[a] - (t.V[e].y - t.G[e])) < Mathf.Abs(t.V[b].y - t.G[b] - (t.V[d].y - t.G[d])))
            { n = Face(t, a, d, e, n); n = Face(t, a, e, b, n); }
            else
            { n = Face(t, a, d, b, n); n = Face(t, b, d, e, n); }
        }
        t.TriN = n;
        // With no triangles the mesh is left as it was; TriN 0 keeps it from drawing.
        if (n == 0) return;

        // Colours and UVs are set once per mesh from the shared arrays; the vertex count never
        // changes, so later rebuilds only replace vertices.
        if (t.Mesh == null)
        {
            t.Mesh = new Mesh { name = "FA_HailSnow", hideFlags = HideFlags.HideAndDontSave };
            t.Mesh.MarkDynamic();
            t.Mesh.vertices = t.V;
            t.Mesh.colors = Info();
            t.Mesh.SetUVs(0, Flow());
        }
        else t.Mesh.vertices = t.V;
        // Bounds are not computed from the triangles; the box below spans Lo to Hi, padded, so it
        // fits every cover.
        t.Mesh.SetTriangles(t.Tri, 0, n, 0, false);
        t.Mesh.RecalculateNormals();
        var lo = t.Lo - Sink;
        var hi = t.Hi + Rise;
        var center = new Vector3(ox + Cells * 0.5f * Step, (lo + hi) * 0.5f, oz + Cells * 0.5f * Step);
        t.Box = new Bounds(center, new Vector3(Cells * Step + 1f, hi - lo + 1f, Cells * Step + 1f));
        t.Mesh.bounds = t.Box;
    }

    // a triangle appears only where all three points have ground under them and no
    // ledge lies between them, so the sheet ends cleanly against rock and open sky.
    private static int Face(Tile t, int a, int b, int c, int n)
    {
        var ga = t.G[a]; var gb = t.G[b]; var gc = t.G[c];
        if (float.IsNaN(ga) || float.IsNaN(gb) || float.IsNaN(gc)) return n;
        if (Ledge(ga, gb, Apart(a, b)) || Ledge(gb, gc, Apart(b, c)) || Ledge(gc, ga, Apart(c, a))) return n;
        // entirely below the ground: nothing to draw
        if (t.V[a].y < ga && t.V[b].y < gb && t.V[c].y < gc) return n;
        // Returns the next free index: n + 3 when the triangle is written, otherwise n.
        t.Tri[n] = a; t.Tri[n + 1] = b; t.Tri[n + 2] = c;
        return n + 3;
    }

    private static float Apart(int a, int b)
    {
        var across = Mathf.Abs(a - b);
        // An index difference of 1 or Side is a side neighbour; Side - 1 and Side + 1 are
        // diagonals.
        return across == 1 || across == Side ? Step : Step * 1.4142f;
    }

    // Per-vertex colours and UVs, shared by every tile's mesh. Built once.
    private static Color[] Info()
    {
        if (_info == null)
        {
            _info = new Color[Side * Side];
            // The fill depends on _shaded, so Look has to run before the first mesh is built;
            // Frame calls Look before Refresh.
            var fill = _shaded ? new Color(StepVisible, 0f, 0f, 0f) : Color.white;
            for (var i = 0; i < _info.Length; i++) _info[i] = fill;
        }
        return _info;
    }

    private static Vector4[] Flow()
    {
        if (_flow == null)
        {
            _flow = new Vector4[Side * Side];
            for (var i = 0; i < _flow.Length; i++) _flow[i] = new Vector4(0, 0, 0, 1);
        }
        return _flow;
    }

    // ===== materials =============================================================
    // One drawing look, made once: the pipeline's lit shader when present, otherwise the
    // snow shader with its noise, otherwise a plain coloured fallback.
    private static bool Look()
    {
        if (_look != null) return true;
        if (_lookFailed) return false;
        // The shader lookup happens once; later calls after a missing noise texture retry only
        // that branch.
        if (!_lookTried)
        {
            _lookTried = true;
            _shader = Shader.Find("Universal Render Pipeline/Lit");
            _lit = _shader != null;
            if (!_lit) _shader = FinalAscentAvalancheLook.SnowShader();
        }
        if (_lit)
        {
            _look = new Material(_shader) { name = "FA_HailSnow", hideFlags = HideFlags.HideAndDontSave };
            _look.SetColor("_BaseColor", new Color(0.82f, 0.85f, 0.9f, 1f));
            _look.SetColor("_Color", new Color(0.82f, 0.85f, 0.9f, 1f));
            _look.SetFloat("_Smoothness", 0f);
            _look.SetFloat("_Metallic", 0f);
            _look.SetFloat("_SpecularHighlights", 0f);
            _look.SetFloat("_EnvironmentReflections", 0f);
            _look.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            _look.DisableKeyword("_EMISSION");
            _shaded = false;
        }
        else if (_shader != null)
        {
            var noise = FinalAscentAvalancheLook.NoiseSlice();
            if (noise == null) return false;    // leave the next frame to try again
            _look = new Material(_shader) { name = "FA_HailSnow", hideFlags = HideFlags.HideAndDontSave };
            _look.SetTexture(NoiseId, noise);
            _look.SetVector("_Lit", Lin(0.93f, 0.95f, 0.98f));
            _look.SetVector("_Shade", Lin(0.74f, 0.8f, 0.94f));
            _look.SetVector("_Core", Lin(0.6f, 0.68f, 0.86f));
            _look.SetVector("_Crest", Lin(0.98f, 0.99f, 1f));
            _look.SetVector("_Rock", Lin(0.8f, 0.88f, 0.98f));
            _look.SetFloat("_Speckle", 0f);
            _look.SetFloat("_Ink", 0f);
            _look.SetFloat("_Pierce", 0f);
            _look.SetFloat("_Clock", 0f);
            _shaded = true;
        }
        else
        {
            var solid = Shader.Find("Hidden/Internal-Colored");
            if (solid == null)
            {
                // Only this branch gives up for good; the snow then stays invisible while
                // SnowUnder still answers for footsteps.
                _lookFailed = true;
                Plugin.Log.LogWarning($"{Tag} Hailstorm: no shader for the ground snow - it stays invisible (steps still crunch).");
                return false;
            }
            _look = new Material(solid) { name = "FA_HailSnow", hideFlags = HideFlags.HideAndDontSave };
            _look.SetInt("_SrcBlend", (int)BlendMode.One);
            _look.SetInt("_DstBlend", (int)BlendMode.Zero);
            _look.SetInt("_ZWrite", 1);
            _look.SetInt("_ZTest", (int)CompareFunction.LessEqual);
            _look.SetInt("_Cull", (int)CullMode.Off);
            _look.SetFloat("_ZBias", 0f);
            _shaded = false;
        }
        Plugin.Log.LogInfo($"{Tag} Hailstorm: ground snow drawn with '{_look.shader.name}'.");
        return true;
    }

    /// <summary>
    /// Shader colour vectors are given in linear space; alpha stays 1.
    /// </summary>
    private static Vector4 Lin(float r, float g, float b) =>
        new(Mathf.GammaToLinearSpace(r), Mathf.GammaToLinearSpace(g), Mathf.GammaToLinearSpace(b), 1f);

    // ===== drawing ===============================================================
    // The ground snow is a draw of its own, lit by whichever of the day's two lights is up;
    // its tint is that light's colour, normalised so the snow keeps its own colours, and
    // darkened by night and the dark sky.
    private static void Draw(Camera eye)
    {
        var day = DayNightManager.instance;
        var sun = day != null ? day.sun : null;
        var moon = day != null ? day.moon : null;
        // The sun when enabled, else an enabled moon, else the sun even when disabled, which may
        // be null.
        var lit = sun != null && sun.enabled ? sun : moon != null && moon.enabled ? moon : sun;
        // Points toward the light; with no light a fixed upward direction is used.
        var toward = lit != null ? -lit.transform.forward : new Vector3(0.3f, 0.8f, 0.2f).normalized;
        var blend = 1f;
        if (day != null && day.currentProfile != null && day.newProfile != null) blend = day.dayNightBlend;
        // Blend 0.5 or less gives 0 and 1 gives 1, so 0.75 gives 0.5; blend stays 1 when either
        // profile is missing.
        var nightness = Mathf.Clamp01(2f * blend - 1f);
        var tint = lit != null ? lit.color.linear : Color.white;
        // The brightest channel becomes 1; the 1e-4 floor avoids dividing by zero for a black
        // light.
        var peak = Mathf.Max(Mathf.Max(tint.r, tint.g), Mathf.Max(tint.b, 1e-4f));
        const float spec = 0.5f;
        // Runs from 0.4 to 1 with nightness, then down to 0.3 of that as the dark sky's Lift
        // reaches 1.
        var shadow = Mathf.Lerp(0.4f, 1f, nightness) * Mathf.Lerp(1f, 0.3f, FinalAscentDarkSky.Lift);
        // Each channel goes half way from white to the normalised tint, then takes the shadow
        // factor. Example: light (1, 0.8, 0.6) gives (1, 0.9, 0.8) times shadow.
        var tR = shadow * Mathf.Lerp(1f, tint.r / peak, spec);
        var tG = shadow * Mathf.Lerp(1f, tint.g / peak, spec);
        var tB = shadow * Mathf.Lerp(1f, tint.b / peak, spec);
        // The lit pipeline shader takes its light from the scene, so the tint values are not used
        // here; it receives shadows and blends light probes.
        if (_lit)
        {
            _look.renderQueue = (int)RenderQueue.Geometry;
            var look = new RenderParams(_look)
            {
                camera = eye,
                layer = 0,
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = true,
                lightProbeUsage = LightProbeUsage.BlendProbes,
                reflectionProbeUsage = ReflectionProbeUsage.Off,
            };
            foreach (var t in Live)
            {
                if (t.TriN == 0 || t.Mesh == null) continue;
                // Each tile's own bounds let it be culled; vertices are already in world space, so
                // the matrix is identity.
                look.worldBounds = t.Box;
                Graphics.RenderMesh(in look, t.Mesh, 0, Matrix4x4.identity);
            }
            return;
        }
        if (_shaded)
        {
            _look.SetVector(TintId, new Vector4(tR, tG, tB, 1f));
            _look.SetVector(SunId, new Vector4(toward.x, toward.y, toward.z, 0f));
            _look.SetFloat(RimId, Mathf.Lerp(0.12f, 0.4f, 1f - nightness));
        }
        else
        {
            // no shading: the colour carries the light's tint, brighter the higher the light stands
            var lift = Mathf.Lerp(0.75f, 1f, Mathf.Clamp01(toward.y));
            _look.SetColor("_Color", new Color(0.9f * tR * lift, 0.92f * tG * lift, 0.96f * tB * lift, 1f));
        }
        _look.renderQueue = FinalAscentAvalancheLook.DrawQueue();
        var draw = new RenderParams(_look)
        {
            camera = eye,
            layer = 0,
            shadowCastingMode = ShadowCastingMode.Off,
            receiveShadows = false,
            lightProbeUsage = LightProbeUsage.Off,
            reflectionProbeUsage = ReflectionProbeUsage.Off,
        };
        foreach (var t in Live)
        {
            if (t.TriN == 0 || t.Mesh == null) continue;
            draw.worldBounds = t.Box;
            Graphics.RenderMesh(in draw, t.Mesh, 0, Matrix4x4.identity);
        }
    }
}

// ==========================================================================
// =  Steps on the snow
// =
// =  Where the ground snow lies, footsteps play the snow surface's sounds.
// ==========================================================================

[HarmonyPatch(typeof(FootStepPlayer), "PlayStep")]
internal static class FinalAscentHailSteps
{
    private const int SnowSurface = 6;                          // StepSoundCollection's own slot for snow
    /// <summary>
    /// Field refs reach the footstep player's private character and t fields.
    /// </summary>
    private static readonly AccessTools.FieldRef<FootStepPlayer, Character> Who =
        AccessTools.FieldRefAccess<FootStepPlayer, Character>("character");
    private static readonly AccessTools.FieldRef<FootStepPlayer, bool> Played =
        AccessTools.FieldRefAccess<FootStepPlayer, bool>("t");

    /// <summary>
    /// Harmony skips the patch when either field is missing, so the refs are never used on a type
    /// without them.
    /// </summary>
    private static bool Prepare() =>
        AccessTools.Field(typeof(FootStepPlayer), "character") != null && AccessTools.Field(typeof(FootStepPlayer), "t") != null;

    /// <summary>
    /// Returning true lets the original PlayStep run: at zero cover, without character data, in
    /// water, without ice and snow sounds, or when SnowUnder finds no snow under the player.
    /// </summary>
    private static bool Prefix(FootStepPlayer __instance)
    {
        var cover = FinalAscentHail.Cover;
        if (cover <= 0f) return true;
        var self = Who(__instance);
        var set = __instance.surfaceLookup;
        if (self == null || self.data == null || self.data.isInWater || set == null || set.iceSnow == null || set.iceSnow.Length == 0)
            return true;
        var at = __instance.transform.position;
        if (!FinalAscentHailSnow.SnowUnder(at, cover)) return true;
        set.PlayStep(at, SnowSurface, __instance.audioSourceOverride);
        // Returning false then skips the original, so the snow sound is the only one played for
        // this step.
        Played(__instance) = true;
        return false;
    }
}
