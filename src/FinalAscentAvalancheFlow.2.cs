using System;
using System.Collections.Generic;
using System.Diagnostics;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

namespace TrueFinalAscent
{
  // The avalanche's runout over a grid of measured ground. One Dijkstra
  // spread runs out of the release rows, and each edge is costed by how it
  // climbs or falls and by the heading the snow arrived with. The snow's
  // height at a point and time is then read back from the cells around it.
  internal sealed class FinalAscentAvalancheFlow
  {
    /// <summary>
    /// Every grid distance below is in whole cells of this many metres. Any change here rescales
    /// the grid's size and all of its edge lengths.
    /// </summary>
    internal const float Cell = 5f;
    private const float HalfWidth = 350f;
    private const float Length = 1000f;
    private const float Above = 400f;
    private const float Reach = 1200f;
    private const float Rise = 0.25f;
    private const float ClimbStep = 1.5f;
    private const float ClimbMost = 6f;
    private const float ClimbSlow = 12f;
    private const float Slowest = 4f;
    private const float Flat = 9f;
    private const float Fastest = 13f;
    private const float SlopeBoost = 8f;
    private const float BackPace = 0.65f;
    private const float Turn = 0.4f;
    // The run, longer by one for every 10m of depth.
    internal const float MaxRun = 100f;
    private const int SourceRows = 3;
    private const float SourceSpread = 1.5f;
    private const float DepthPace = 10f;
    internal const float LengthMost = 1000f;
    private const float LowCloud = 4f;
    private const float HighCloud = 5f;
    // The body behind the front, ShortBody to LongBody metres, drawn per cell.
    private const float ShortBody = 60f;
    private const float LongBody = 90f;
    private const float Taper = 0.45f;
    // The column holds what came off the ground above it this long after the
    // front arrives; PourDrop is how fast it goes after that.
    internal const float PourHold = 1f;
    internal const float PourDrop = 14f;
    internal const float Crop = HalfWidth * 0.5f;
    internal const float Sunk = 0.4f;

    internal readonly int Cols;
    internal readonly int Rows;
    private readonly float _x0;
    private readonly float _z0;
    private readonly float _y0;
    private readonly float _seed;
    private readonly float _reach;
    private readonly float _run;

    internal readonly float[] Ground;
    internal readonly float[] Arrive;
    internal readonly float[] Top;
    internal readonly float[] Spill;
    internal readonly float[] Lift;
    internal readonly float[] Tail;
    private readonly float[] _pace;
    private readonly float[] _glide;
    private readonly int[] _from;
    // The heading the snow reached this cell with, turned partway toward each
    // edge it went along. Z is +1 up the face - opposite how the grid runs
    // down it.
    private readonly float[] _hx;
    private readonly float[] _hz;
    // What the snow may still climb from this cell: climbing spends it,
    // falling gives it back, up to _climbMost.
    private readonly float[] _climb;
    private readonly float _climbMost;
    // When the last reached cell's body has passed, on the same clock as
    // Arrive and Tail.
    internal float Last;
    internal Vector3 Source;
    internal int Sources;
    internal bool Cast;
    internal bool Ready;

    internal const int MeasureChunk = 7200;
    private int _measured;
    private Heap _open;
    private List<int> _order;

    internal const float CliffStep = 2f;

    /// <summary>
    /// A negative depth counts as zero, so the run is never shorter than MaxRun.
    /// </summary>
    internal static float RunFor(float depth)
    {
      return MaxRun + Mathf.Max(0f, depth) / DepthPace;
    }

    internal FinalAscentAvalancheFlow(Vector3 anchor, float seed,
                                      float depth = 0f, float extraLength = 0f)
    {
      // Rays start Above metres over the anchor and reach this far down. A depth of 200 lets them
      // reach 1400 metres.
      _reach = Reach + Mathf.Max(0f, depth);
      _run = RunFor(depth);
      _climbMost = ClimbMost;
      // With the defaults this is 700 / 5 + 1 = 141 columns. Rows are 1000 / 5 + 1 = 201, and up
      // to 401 with the full extraLength.
      Cols = Mathf.CeilToInt(2f * HalfWidth / Cell) + 1;
      Rows = Mathf.CeilToInt(
        (Length + Mathf.Clamp(extraLength, 0f, LengthMost)) / Cell) + 1;
      _x0 = anchor.x - HalfWidth;
      _z0 = anchor.z;
      _y0 = anchor.y;
      _seed = seed;
      int size = Cols * Rows;
      Ground = new float[size];
      Arrive = new float[size];
      Top = new float[size];
      Spill = new float[size];
      Lift = new float[size];
      Tail = new float[size];
      _pace = new float[size];
      _glide = new float[size];
      _from = new int[size];
      _hx = new float[size];
      _hz = new float[size];
      _climb = new float[size];
    }

    internal float X(int i)
    {
      // Cells are row-major. Column 0 sits at the anchor's x minus HalfWidth.
      return _x0 + (i % Cols) * Cell;
    }

    internal float Z(int i)
    {
      // Rows run down the face, so z falls by one Cell per row from the anchor.
      return _z0 - (i / Cols) * Cell;
    }

    internal Vector3 Point(int i)
    {
      return new Vector3(X(i), Ground[i], Z(i));
    }

    // The cell nearest to `at`, or -1 outside the grid.
    internal int Index(Vector3 at)
    {
      int c = Mathf.RoundToInt((at.x - _x0) / Cell);
      // The row uses _z0 - z for the same reason Z subtracts: rows grow as z falls.
      int r = Mathf.RoundToInt((_z0 - at.z) / Cell);
      if (c >= 0 && r >= 0 && c < Cols && r < Rows)
      {
        return r * Cols + c;
      }
      return -1;
    }

    internal float Height(int i)
    {
      float n = Mathf.PerlinNoise(X(i) * 0.04f + _seed, Z(i) * 0.04f + _seed);
      return Mathf.Lerp(4f, 5f, n);
    }

    internal float Pace(int i)
    {
      return _pace[i];
    }

    internal int From(int i)
    {
      return _from[i];
    }

    // The measured ground at a point, blended from the four cells around it
    // that have any, or the fallback where none has.
    internal float GroundAt(float x, float z, float fallback)
    {
      float u = (x - _x0) / Cell;
      float v = (_z0 - z) / Cell;
      int c0 = Mathf.FloorToInt(u);
      int r0 = Mathf.FloorToInt(v);
      float w = 0f;
      float value = 0f;
      for (int i = 0; i < 4; i++)
      {
        int c = c0 + (i & 1);
        int r = r0 + (i >> 1);
        if (r < 0 || c < 0 || r >= Rows || c >= Cols)
        {
          continue;
        }
        float ground = Ground[r * Cols + c];
        if (float.IsNaN(ground))
        {
          continue;
        }
        float cu = (i & 1) == 1 ? u - c0 : 1f - (u - c0);
        float cv = (i >> 1) == 1 ? v - r0 : 1f - (v - r0);
        // The small term keeps a valid cell's weight above zero when the point sits exactly on the
        // far edge. The lone measured cell is then used rather than the fallback.
        float part = cu * cv + 0.0001f;
        w += part;
        value += ground * part;
      }
      return w > 0f ? value / w : fallback;
    }

    // The flat direction from the cell the front came from to this one.
    internal Vector3 Dir(int i)
    {
      int r = _from[i];
      if (r < 0)
      {
        // A cell with no predecessor, such as a release cell, points down the face.
        return Vector3.back;
      }
      Vector3 dir = Point(i) - Point(r);
      dir.y = 0f;
      return dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.back;
    }

    internal void Measure()
    {
      // Repeats until every cell has been cast. Measure(int) advances _measured by at least one
      // cell each call.
      while (!Measure(int.MaxValue)) { }
    }

    // At most this many cells, and whether that was the whole area.
    internal bool Measure(int most)
    {
      // This resumes where the last call stopped, so calls split the casting across frames.
      // Callers must only read Ground once Cast is true.
      int count = Ground.Length;
      int start = _measured;
      int batch = Mathf.Min(most, count - start);
      if (batch > 0)
      {
        NativeArray<RaycastCommand> commands =
          new NativeArray<RaycastCommand>(batch, Allocator.TempJob,
                                          NativeArrayOptions.UninitializedMemory);
        NativeArray<RaycastHit> hits =
          new NativeArray<RaycastHit>(batch, Allocator.TempJob,
                                      NativeArrayOptions.UninitializedMemory);
        try
        {
          QueryParameters query = new QueryParameters(
            (int)HelperFunctions.terrainMapMask,
            false,
            QueryTriggerInteraction.Ignore,
            false);
          for (int i = 0; i < batch; i++)
          {
            int index = start + i;
            commands[i] = new RaycastCommand(
              new Vector3(X(index), _y0 + Above, Z(index)), Vector3.down, query,
              _reach);
          }
          JobHandle handle = RaycastCommand.ScheduleBatch(
            commands, hits, 256, 1, default(JobHandle));
          handle.Complete();
          for (int i = 0; i < batch; i++)
          {
            RaycastHit hit = hits[i];
            // A ray that hit nothing leaves NaN. Every later reader skips NaN cells as unmeasured
            // ground.
            Ground[start + i] = hit.colliderInstanceID != 0 ? hit.point.y : float.NaN;
          }
        }
        finally
        {
          // The native buffers are freed even if scheduling throws. Otherwise the TempJob
          // allocations would leak.
          commands.Dispose();
          hits.Dispose();
        }
        _measured = start + batch;
      }
      Cast = _measured >= count;
      return Cast;
    }

    internal float Sea = float.NegativeInfinity;
    internal int[] Order = new int[0];
    private readonly Stopwatch _watch = new Stopwatch();
    private int _post = -1;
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

    internal void Spread()
    {
      Spread(double.PositiveInfinity);
    }

    // Whether the tick's budget is spent, checked every 64 steps.
    private bool Over(int step, double budget)
    {
      // This reads the clock only once per 64 steps to keep the check cheap. A tick can therefore
      // overrun the budget by up to 63 steps.
      if ((step & 63) == 63)
      {
        return _watch.Elapsed.TotalMilliseconds >= budget;
      }
      return false;
    }

    // What a spread tick may spend, in milliseconds; false while the spread
    // still has work left for a later tick.
    internal bool Spread(double budget)
    {
      _watch.Restart();
      // The spread resumes across ticks in two phases. The first is the heap run, while _post is
      // below zero. The second is Finish over Order, with _post as the next index. Begin runs only
      // before either phase has started.
      if (_open == null && _post < 0)
      {
        Begin();
      }
      int step = 0;
      if (_post < 0 && !Run(budget, ref step))
      {
        return false;
      }
      if (_post < 0)
      {
        // The settled order is kept because Finish needs each cell's earlier-arriving neighbours
        // already final.
        Order = _order.ToArray();
        Last = 0f;
        _open = null;
        _order = null;
        _post = 0;
      }
      while (_post < Order.Length)
      {
        if (Over(++step, budget))
        {
          return false;
        }
        Finish(Order[_post]);
        _post++;
      }
      // This resets to -1 so a later Spread call starts a fresh Begin.
      _post = -1;
      Ready = true;
      return true;
    }

    private void Begin()
    {
      int size = Ground.Length;
      Heap open = new Heap(size);
      // Each release cell starts up to SourceSpread late, drawn from noise.
      Vector3 at = Vector3.zero;
      int n = 0;
      for (int i = 0; i < size; i++)
      {
        // Arrive is infinite until reached, so Reached and the heap's improvement test work from a
        // clean slate. The default heading points down the face.
        Arrive[i] = float.PositiveInfinity;
        _from[i] = -1;
        _pace[i] = Flat;
        _glide[i] = Flat;
        _hx[i] = 0f;
        _hz[i] = -1f;
        _climb[i] = _climbMost;
      }
      for (int r = 0; r < SourceRows && r < Rows; r++)
      {
        for (int c = 0; c < Cols; c++)
        {
          int i = r * Cols + c;
          // Unmeasured release cells are left out, so they never reach.
          if (float.IsNaN(Ground[i]))
          {
            continue;
          }
          Arrive[i] = Mathf.PerlinNoise(c * 0.15f + _seed, r * 0.15f)
                      * SourceSpread;
          open.Push(i, Arrive[i]);
          at += Point(i);
          n++;
        }
      }
      // With no measured release cell, Source falls back to the middle of the top row at anchor
      // height.
      Source = n > 0 ? at / n : new Vector3(_x0 + HalfWidth, _y0, _z0);
      Sources = n;
      _open = open;
      _order = new List<int>(size);
    }

    private bool Run(double budget, ref int step)
    {
      Heap open = _open;
      List<int> order = _order;
      while (open.Count > 0)
      {
        if (Over(++step, budget))
        {
          return false;
        }
        int i = open.Pop(out float a);
        // The heap keeps stale entries instead of lowering keys. An entry older than the cell's
        // best arrival is dropped here, so each cell settles once.
        if (a > Arrive[i])
        {
          continue;
        }
        order.Add(i);
        int r0 = i / Cols;
        int c0 = i % Cols;
        float hx0 = _hx[i];
        float hz0 = _hz[i];
        float slope = Ground[i];
        // The highest neighbour this cell may flow into: at least Rise, at most ClimbStep, and
        // limited by the climb budget left. With a spent budget only 0.25 m up is allowed.
        float low = slope + Mathf.Max(Rise, Mathf.Min(ClimbStep, _climb[i]));
        for (int s = 0; s < StepR.Length; s++)
        {
          int dr = StepR[s];
          int dc = StepC[s];
          int r = r0 + dr;
          int c = c0 + dc;
          if (r < 0 || c < 0 || r >= Rows || c >= Cols)
          {
            continue;
          }
          int j = r * Cols + c;
          float neighbor = Ground[j];
          if (float.IsNaN(neighbor) || neighbor > low)
          {
            continue;
          }
          // The long legs only where both cells they pass between are low
          // enough to go through.
          if (s >= 8 && !Between(r0, c0, dr, dc, low))
          {
            continue;
          }
          float d = Mathf.Sqrt(dr * dr + dc * dc) * Cell;
          float drop = Mathf.Max(0f, slope - neighbor);
          float climb = Mathf.Max(0f, neighbor - slope);
          // Distance along the slope, not the ground.
          float xz = Mathf.Sqrt(d * d + (drop + climb) * (drop + climb));
          float dirX = dc * Cell / d;
          float dirZ = -dr * Cell / d;
          // The downhill speed runs from Flat to Fastest. A 5 m drop over one 5 m cell gives 9 + 8
          // = 17, clamped to 13. The heading factor is 1 straight ahead and 0.65 straight back.
          float crop = Mathf.Clamp(
            Flat + SlopeBoost * drop / d, Flat, Fastest)
            * Mathf.Lerp(BackPace, 1f, 0.5f + 0.5f * (dirX * hx0 + dirZ * hz0));
          // Climbs within Rise cost no speed. Steeper ones slow the snow, but never below Slowest.
          if (climb > Rise)
          {
            crop = Mathf.Max(
              crop - ClimbSlow * climb / d, Slowest);
          }
          // The roughness scales time by roughly 0.8 to 1.22 and is fixed per target cell by the
          // seed.
          float rough = 0.8f
            + 0.3f * Mathf.PerlinNoise(c * 0.21f + _seed, r * 0.21f + _seed)
            + 0.12f * Mathf.PerlinNoise(c * 0.7f + _seed * 2f, r * 0.7f);
          float arrive = a + xz / crop * rough;
          // Cells the front would reach after the run time stay unreached.
          if (arrive >= Arrive[j] || arrive > _run)
          {
            continue;
          }
          Arrive[j] = arrive;
          _from[j] = i;
          // The horizontal speed, since xz is measured along the slope.
          _pace[j] = crop * d / xz;
          _glide[j] = crop;
          // The heading turns partway toward the edge it went along.
          float ax = hx0 + (dirX - hx0) * Turn;
          float az = hz0 + (dirZ - hz0) * Turn;
          float an = Mathf.Sqrt(ax * ax + az * az);
          _hx[j] = an > 0.0001f ? ax / an : dirX;
          _hz[j] = an > 0.0001f ? az / an : dirZ;
          // Climbing past Rise spends the budget and dropping refills it. For example, a 1 m climb
          // costs 0.75.
          _climb[j] = Mathf.Clamp(_climb[i]
                      - Mathf.Max(0f, climb - Rise) + drop, 0f, _climbMost);
          open.Push(j, arrive);
        }
      }
      return true;
    }

    // After the run, from where the front arrived: when this cell's body ends
    // and how high the snow rode, which needs only neighbours that have
    // arrived themselves rather than any of the run's own state.
    private void Finish(int i)
    {
      // The body length is noise between ShortBody and LongBody. It passes at the speed the snow
      // glided in with.
      float body = Mathf.Lerp(ShortBody, LongBody, Mathf.PerlinNoise(
        X(i) * 0.02f + _seed * 2f, Z(i) * 0.02f));
      Tail[i] = Arrive[i] + body / _glide[i];
      Last = Mathf.Max(Last, Tail[i]);

      float floor = Ground[i];
      int r0 = i / Cols;
      int c0 = i % Cols;
      for (int dr = -1; dr <= 1; dr++)
      {
        for (int dc = -1; dc <= 1; dc++)
        {
          int r = r0 + dr;
          int c = c0 + dc;
          if (r < 0 || c < 0 || r >= Rows || c >= Cols)
          {
            continue;
          }
          int j = r * Cols + c;
          // Only neighbours the front reached no later than this cell raise its spill floor. Those
          // are already final in Order, so the result does not depend on the run's state.
          if (Arrive[j] <= Arrive[i] && !float.IsNaN(Ground[j]))
          {
            floor = Mathf.Max(floor, Ground[j]);
          }
        }
      }
      Top[i] = Ground[i] + Height(i);
      Spill[i] = floor;
      // Lift is how far the spill floor, plus CliffStep, stands over this cell's snow top, and
      // zero when the top is higher.
      Lift[i] = Mathf.Max(0f, floor + CliffStep - Top[i]);
    }

    internal bool Reached(int i)
    {
      return !float.IsInfinity(Arrive[i]);
    }

    // Whether a long leg has a way through the two cells it passes between.
    private bool Between(int r0, int c0, int dr, int dc, float reach)
    {
      int br, bc, bdr, bdc;
      // A leg with one row step crosses the two cells at the middle column of its two rows. A leg
      // with two row steps crosses the two cells at the middle row of its two columns.
      if (dr == 1 || dr == -1)
      {
        br = r0;
        bdr = r0 + dr;
        bc = bdc = c0 + dc / 2;
      }
      else
      {
        bc = c0;
        bdc = c0 + dc;
        br = bdr = r0 + dr / 2;
      }
      float a = Ground[br * Cols + bc];
      float b = Ground[bdr * Cols + bdc];
      return !float.IsNaN(a) && !float.IsNaN(b) && a <= reach && b <= reach;
    }

    // Which cell's snow `at` is inside at time `t`, or -1 where it is not in
    // any.
    internal int Inside(Vector3 at, float t)
    {
      // Nothing is inside until the spread has finished.
      if (!Ready)
      {
        return -1;
      }
      float u = (at.x - _x0) / Cell;
      float v = (_z0 - at.z) / Cell;
      int c0 = Mathf.FloorToInt(u);
      int r0 = Mathf.FloorToInt(v);
      int near;
      if (!Keep(c0, r0, out near))
      {
        return -1;
      }
      float gu = u - c0;
      float gv = v - r0;
      // The cell is split into half-cell quarters. sc and sr pick the quarter and su and sv give
      // the position within it, both clamped so the far edge stays in the last quarter.
      int sc = Mathf.Min((int)(gu * 2f), 1);
      int sr = Mathf.Min((int)(gv * 2f), 1);
      float su = gu * 2f - sc;
      float sv = gv * 2f - sr;

      float since = 0f;
      for (int i = 0; i < 4; i++)
      {
        Blend(c0, r0, (sc + (i & 1)) * 0.5f, (sr + (i >> 1)) * 0.5f,
              out _sa[i], out _st[i], out _sg[i], out _sh[i], out _sl[i]);
        if (t >= _sa[i])
        {
          // Corners the front has not reached yet take the highest standing share among those it
          // has, so the quarter's sides do not drop to zero while the front crosses it.
          since = Mathf.Max(since, Fall(_sa[i], _st[i], t));
        }
      }
      float arrive = 0f;
      float ground = 0f;
      float top = 0f;
      float reach = float.MinValue;
      for (int i = 0; i < 4; i++)
      {
        float part = ((i & 1) == 1 ? su : 1f - su) * (i >> 1 == 1 ? sv : 1f - sv);
        float side = t >= _sa[i] ? Fall(_sa[i], _st[i], t) : since;
        float pour = t >= _sa[i] ? Pour(_sl[i], _sa[i], t) : 0f;
        arrive += _sa[i] * part;
        ground += _sg[i] * part;
        // At least 0.5 m of snow stands over each corner. As the body falls away, the top sinks
        // Sunk metres below the ground.
        top += (_sg[i] + (Mathf.Max(_sh[i] - _sg[i], 0.5f)
                  + pour) * side - Sunk * (1f - side)) * part;
        reach = Mathf.Max(reach, _st[i]);
      }
      int nearest = Blend(c0, r0, gu, gv, out _, out _, out _, out _, out _);
      // Over a cliff between the corners, the lowest reached corner stands
      // in for the blended ground.
      float below = Floor(c0, r0);
      // When the blended ground is more than CliffStep above the lowest reached corner, that
      // corner is used. The snow below the cliff can then still be found inside.
      float lift = ground - below > CliffStep ? below : ground;
      return t >= arrive && t <= reach
          && at.y >= lift - 1f && at.y <= top
          ? nearest : -1;
    }

    // The lowest ground among the reached corners of the cell.
    internal float Floor(int c0, int r0)
    {
      float floor = float.MaxValue;
      for (int i = 0; i < 4; i++)
      {
        // The same corner order as Blend: bit 0 steps one column, bit 1 steps one row. Callers
        // must keep c0 and r0 one short of the last column and row.
        int index = (r0 + (i >> 1)) * Cols + c0 + (i & 1);
        if (Reached(index))
        {
          floor = Mathf.Min(floor, Ground[index]);
        }
      }
      // With no reached corner this stays at float.MaxValue.
      return floor;
    }

    // How much of the body still stands at `t`, smoothed out over the Sink
    // time before the tail.
    internal static float Fall(float arrive, float tail, float t)
    {
      if (t >= tail)
      {
        return 0f;
      }
      float f = Mathf.Clamp01((tail - t) / Sink(arrive, tail));
      // This smoothstep eases from 1 to 0 across the last Sink seconds. When the body lasts 6
      // seconds, Sink is 6 * 0.45 = 2.7.
      return f * f * (3f - 2f * f);
    }

    internal static float Sink(float arrive, float tail)
    {
      // The fade takes Taper of the body's time, held to between 0.5 and 4 seconds.
      return Mathf.Clamp((tail - arrive) * Taper, 0.5f, 4f);
    }

    // The column's lift, held for PourHold after arrival and then dropping
    // at PourDrop metres a second.
    internal static float Pour(float lift, float arrive, float t)
    {
      float into = t - arrive - PourHold;
      // For example, a lift of 10 is 10 - 14 * 0.5 = 3 at 1.5 seconds after arrival, and 0 from
      // about 1.71 seconds on.
      return into <= 0f ? lift : Mathf.Max(0f, lift - PourDrop * into);
    }

    // Whether the cell at (c0, r0) is inside the grid and the cropped band,
    // has any reached corner, and has one at or above the sea.
    internal bool Keep(int c0, int r0, out int reached)
    {
      reached = 0;
      // The last row and column are excluded because their cells have no far corners.
      if (c0 < 0 || r0 < 0 || c0 >= Cols - 1 || r0 >= Rows - 1)
      {
        return false;
      }
      float x = _x0 + c0 * Cell;
      // The cell's world x must lie within Crop of zero.
      if (x > Crop || x + Cell < -Crop)
      {
        return false;
      }
      bool above = false;
      for (int i = 0; i < 4; i++)
      {
        int index = (r0 + (i >> 1)) * Cols + c0 + (i & 1);
        if (Reached(index))
        {
          reached++;
          above |= Ground[index] >= Sea;
        }
      }
      // A cell needs a reached corner at or above Sea. With the default Sea of negative infinity,
      // any reached corner passes.
      return reached > 0 & above;
    }

    internal int SampleAt(Vector3 at, out float arrive, out float tail,
                          out float ground, out float top)
    {
      arrive = tail = ground = top = 0f;
      if (!Ready)
      {
        return -1;
      }
      float u = (at.x - _x0) / Cell;
      float v = (_z0 - at.z) / Cell;
      int c0 = Mathf.FloorToInt(u);
      int r0 = Mathf.FloorToInt(v);
      return Keep(c0, r0, out int reached)
        ? Blend(c0, r0, u - c0, v - r0, out arrive, out tail, out ground, out top, out _) : -1;
    }

    internal bool Sample(int c0, int r0, float u, float v,
                         out float arrive, out float tail,
                         out float ground, out float top, out float lift)
    {
      return Blend(c0, r0, u, v, out arrive, out tail, out ground, out top, out lift) >= 0;
    }

    // Arrival, tail, ground, top and lift blended from the four corners of a
    // cell. A corner the run never reached borrows from its reached
    // neighbours, with no snow standing above its ground. Returns the reached
    // corner weighted most, or -1 where none is reached.
    private int Blend(int c0, int r0, float u, float v,
                      out float arrive, out float tail,
                      out float ground, out float top, out float lift)
    {
      arrive = tail = ground = top = lift = 0f;
      int reached = 0;
      float aSum = 0f;
      float tSum = 0f;
      float gSum = 0f;
      float hSum = 0f;
      float hSkip = 0f;
      for (int i = 0; i < 4; i++)
      {
        int c = c0 + (i & 1);
        int r = r0 + (i >> 1);
        int index = r * Cols + c;
        // Corners outside the grid count as unreached, so they can be filled the same way as the
        // rest.
        _ok[i] = r >= 0 && c >= 0 && r < Rows && c < Cols && Reached(index);
        if (_ok[i])
        {
          _ca[i] = Arrive[index];
          _ct[i] = Tail[index];
          _cg[i] = Ground[index];
          _ch[i] = Top[index];
          _cl[i] = Lift[index];
          aSum += _ca[i];
          tSum += _ct[i];
          gSum += _cg[i];
          hSum += _ch[i];
          hSkip += _cl[i];
          reached++;
        }
      }
      if (reached == 0)
      {
        return -1;
      }
      for (int i = 0; i < 4; i++)
      {
        if (_ok[i])
        {
          continue;
        }
        // For an unreached corner, o is the one across the column and p the one across the row.
        // Their average is used, or whichever one exists, or else the mean of every reached
        // corner.
        int o = i ^ 1;
        int p = i ^ 2;
        if (_ok[o] && _ok[p])
        {
          _ca[i] = 0.5f * (_ca[o] + _ca[p]);
          _ct[i] = 0.5f * (_ct[o] + _ct[p]);
          _cg[i] = 0.5f * (_cg[o] + _cg[p]);
          _ch[i] = 0.5f * (_ch[o] + _ch[p]);
          _cl[i] = 0.5f * (_cl[o] + _cl[p]);
        }
        else if (_ok[o] || _ok[p])
        {
          int b = _ok[o] ? o : p;
          _ca[i] = _ca[b];
          _ct[i] = _ct[b];
          _cg[i] = _cg[b];
          _ch[i] = _ch[b];
          _cl[i] = _cl[b];
        }
        else
        {
          _ca[i] = aSum / reached;
          _ct[i] = tSum / reached;
          _cg[i] = gSum / reached;
          _ch[i] = hSum / reached;
          _cl[i] = hSkip / reached;
        }
        // Filled corners carry no snow of their own: their top is their ground and they have no
        // lift.
        _ch[i] = _cg[i];
        _cl[i] = 0f;
      }
      int pick = -1;
      float weight = -1f;
      for (int i = 0; i < 4; i++)
      {
        float w = ((i & 1) == 1 ? u : 1f - u) * (i >> 1 == 1 ? v : 1f - v);
        arrive += _ca[i] * w;
        tail += _ct[i] * w;
        ground += _cg[i] * w;
        top += _ch[i] * w;
        lift += _cl[i] * w;
        if (_ok[i] && w > weight)
        {
          weight = w;
          // Only a reached corner may be returned, so the result is a real cell that the run
          // reached.
          pick = (r0 + (i >> 1)) * Cols + c0 + (i & 1);
        }
      }
      return pick;
    }

    // The eight neighbours, then the eight knight's-move legs.
    private static readonly int[] StepR = { -1, -1, -1, 0, 0, 1, 1, 1, -1, -1, 1, 1, -2, -2, 2, 2 };
    private static readonly int[] StepC = { -1, 0, 1, -1, 1, -1, 0, 1, -2, 2, -2, 2, -1, 1, -1, 1 };

    // A binary min-heap of cells keyed by arrival time.
    private sealed class Heap
    {
      private int[] _ids;
      private float[] _keys;
      internal int Count;

      internal Heap(int size)
      {
        _ids = new int[size];
        _keys = new float[size];
      }

      internal void Push(int id, float key)
      {
        if (Count == _ids.Length)
        {
          // Growing by doubling keeps pushes cheap when stale entries outnumber the cells.
          Array.Resize(ref _ids, Count * 2);
          Array.Resize(ref _keys, Count * 2);
        }
        int child = Count++;
        while (child > 0)
        {
          int parent = (child - 1) >> 1;
          if (_keys[parent] <= key)
          {
            break;
          }
          _ids[child] = _ids[parent];
          _keys[child] = _keys[parent];
          child = parent;
        }
        _ids[child] = id;
        _keys[child] = key;
      }

      internal int Pop(out float key)
      {
        // Callers must only pop while Count is above zero. This is a sift-down that moves the last
        // entry into the hole.
        int top = _ids[0];
        key = _keys[0];
        Count--;
        int id = _ids[Count];
        float best = _keys[Count];
        int parent = 0;
        for (;;)
        {
          int child = (parent << 1) + 1;
          if (child >= Count)
          {
            break;
          }
          int right = child + 1;
          if (right < Count && _keys[right] < _keys[child])
          {
            child = right;
          }
          if (_keys[child] >= best)
          {
            break;
          }
          _ids[parent] = _ids[child];
          _keys[parent] = _keys[child];
          parent = child;
        }
        if (Count > 0)
        {
          _ids[parent] = id;
          _keys[parent] = best;
        }
        return top;
      }
    }
  }
}
