/*
 * Lays a grid of 4 m cells over the start plot and files each cell under one of ten categories:
 * the plot zones, plus front fill and a near/far split of the path edge. It then runs every
 * configured layer over those cells to place plant, cover, tall or rock copies. BuildCells must
 * run first, because it fills the parallel coordinate lists and per-category index lists that
 * every later pass reads. BuildRuns then picks authored, probe or default layers, and Execute
 * sends each run to the skyline, grove or scatter pass. Report turns the shared tallies into log
 * lines and copies per 1,000 m². The smaller nested classes only hold fields; ScreeRun adds
 * interpolation over its point grid.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentStartCamp
    {
        private sealed class EdgePlan
        {
            internal Form Of;
            internal bool[] Open;
            internal bool[] Bridge;
            internal bool[] Lip;
            internal bool[] Noisy;
            internal float[] End;
            internal int[] Row;
            internal float[] Below;
            internal float[] LavaTop;
            internal float[] LavaFace;
            internal bool LavaRead;
            internal bool[] Scree;
            internal int[] Top;
            internal float[] Foot;
            internal float[] Tan;
            internal bool[] Dive;
            internal bool[] Term;
            internal int Filled;
            internal int Cliffs;
            internal int LoneFronts;
        }

        private sealed class Shoulder
        {
            internal int Outer;
            internal Vector3[] Edge;
            internal Vector3[] Up;
            internal List<int> Tris;
            internal Vector3[,] Flank;
            internal Vector3[] FlankUp;
        }

        private sealed class Fan
        {
            internal int Tip;
            internal Vector3[] Edge;
            internal Vector3[] Up;
        }

        private sealed class ScreeRun
        {
            internal int Rows;
            internal Vector3[,] P;
            internal Shoulder Left;
            internal Shoulder Right;
            internal bool[] Dive;
            internal float[] Lava;
            internal readonly List<Fan> Fans = new List<Fan>();

            /// <summary>
            /// Reads one chain of points that climbs grid column s.Outer for k from 0 to Rows and
            /// then continues into the shoulder's own Edge array. With Rows = 4, k = 4 reads
            /// P[Outer, 4] and k = 5 reads s.Edge[0].
            /// </summary>
            internal Vector3 Corner(Shoulder s, int k)
            {
                return k > Rows ? s.Edge[k - Rows - 1] : P[s.Outer, k];
            }

            /// <summary>
            /// Bilinear point inside the quad strip between grid columns i and i + 1. v runs along
            /// the rows and u runs across from column i to column i + 1. With Rows = 4 and v = 0.6,
            /// along is 2.4, so the row is 2 and t is 0.4. The point blends 40 % of the way from
            /// row 2 to row 3 in both columns, then mixes the two results by u.
            /// </summary>
            internal Vector3 At(int i, float u, float v)
            {
                float along = v * Rows;
                // The clamp keeps row + 1 inside the grid: v = 1 gives along = Rows, which becomes
                // row Rows - 1 with t = 1, landing exactly on the last row. A v below 0 or above 1
                // leaves t outside 0..1 and extrapolates from the end rows.
                int row = Mathf.Clamp(Mathf.FloorToInt(along), 0, Rows - 1);
                float t = along - row;
                Vector3 narrow = P[i, row] + (P[i, row + 1] - P[i, row]) * t;
                Vector3 broad = P[i + 1, row] + (P[i + 1, row + 1] - P[i + 1, row]) * t;
                return narrow + (broad - narrow) * u;
            }
        }

        private sealed class FootCtx
        {
            internal int Index;
            internal Vector3 Camp;
            internal float Ahead;
            internal float Drop;
            internal string Received;
            internal string Line;
            internal Transform Holder;
            internal readonly List<Transform> Razed = new List<Transform>();
        }

        private sealed class Camp0Plan
        {
            internal float Side;
            internal Vector2 Stack;
            internal bool Cap;
            internal int KeepFrom;
            internal int KeepTo;
            internal readonly int[] BagT = { -1, -1 };
            internal int StackT = -1;
            internal int StackKeep = -1;
            internal readonly List<Camp0Supply> Supplies = new List<Camp0Supply>();
        }

        private sealed class Camp0Supply
        {
            internal int Def;
            internal int Index;
            internal int T;
            internal float X;
            internal float Z;
            internal float R;
        }

        private sealed class Camp0Record
        {
            internal GameObject Bag;
            internal string Label;
            internal bool Sleeper;
            internal bool Climb;
            internal SpawnPool Pool;
            internal Vector3 At;
            internal float Stack;
        }

        private sealed class Camp0Tally
        {
            internal int Sleepers;
            internal int Clones;
            internal int Missing;
            internal int Bushes;
            internal int Items;
            internal int Dropped;
            internal string Practice = "no practice planned";
            internal string Supplies = "none";
        }

        private sealed class MarkSlot
        {
            internal StartLandmark Def;
            internal bool Grove;
            internal int Copy;
            internal float X;
            internal float Z;
            internal bool Fits;
            internal bool Lane;
            internal MarkPad Pad;
            internal bool Stood;
        }

        private sealed class MarkPad
        {
            internal float X;
            internal float Z;
            internal float Flat;
            internal float Rim;
            /// <summary>
            /// NaN marks a pad with no height yet; every comparison with NaN is false, so an unset
            /// pad must be detected with float.IsNaN.
            /// </summary>
            internal float Height = float.NaN;
            internal float CutRadius;
            internal float CutDepth;
        }

        private sealed class MarkMade
        {
            internal GameObject Root;
            internal float Scale;
            internal bool Main;
        }

        private sealed class MarkScan
        {
            internal int Oasis = -1;
            internal int Onsen = -1;
            internal readonly List<Vector3> Discs = new List<Vector3>();
        }

        internal sealed class Drift
        {
            internal readonly List<Vector3> Verts = new List<Vector3>();
            internal readonly List<Vector3> Normals = new List<Vector3>();
            internal readonly List<int> Tris = new List<int>();
            internal readonly List<DriftWall> Curtains = new List<DriftWall>();
            internal readonly List<Spot> Discs = new List<Spot>();
            internal int Edges;
            internal int Gaps;
            internal int Covered;
            internal float Reach;
            /// <summary>
            /// Low starts above High, so the range reads as empty until values are folded into it.
            /// </summary>
            internal float Low = float.PositiveInfinity;
            internal float High = float.NegativeInfinity;
            internal string Note = "";
        }

        private sealed partial class LayerPass
        {
            /// <summary>
            /// Each cell is a 4 m square, 16 m², and the density maths divides placed copies by
            /// cell count times this area.
            /// </summary>
            private const float CellSize = 4f;
            private const float CellArea = CellSize * CellSize;
            /// <summary>
            /// Categories 0 to Cats - 1 index _byCat, _placedCat and run.Density. Zone values other
            /// than Fill and PathEdge are used as categories directly. Fill cells go to CatFill,
            /// and path-edge cells split into CatPathNear and CatPathFar.
            /// </summary>
            private const int Cats = 10, CatFill = 7, CatPathNear = 8, CatPathFar = 9;

            /// <summary>
            /// Added to the fixed 14 m side margin when the cell grid and the fill band are bounded
            /// in x.
            /// </summary>
            private const float PlayInset = 2f;
            private const float CrestRows = 8f;
            /// <summary>
            /// Cells whose centre is within this distance of the front line, or past it, are left
            /// out of the grid.
            /// </summary>
            private const float FrontGap = 3f;
            private const float TroughHalf = 4f;
            /// <summary>
            /// A path-edge cell closer than this to the path centreline counts as near, otherwise
            /// as far.
            /// </summary>
            private const float LaneLow = 12f;
            private const float LaneMid = 18f;
            private const float LowHeight = 1.5f;
            private const float SightHeight = 6f;
            /// <summary>
            /// Required clearance from the hull: HullCover for cover layers, HullSolid for every
            /// other kind.
            /// </summary>
            private const float HullCover = 3f;
            private const float HullSolid = 8f;
            private const float CoverSize = 1.5f;
            private const float FanReach = 26f;
            private const float FillSpan = 72f;
            private const float FillOpenMin = 0.3f, FillOpenFrom = 0.4f, FillOpenSpan = 1.2f;
            private const float CentreOff = 0.25f, Seat = 0.15f;
            private const float FlatNormal = 0.82f, SteepNormal = 0.6f;
            /// <summary>
            /// Fill tries Attempts times per wanted copy plus 16; a grove gets GroupTries attempts
            /// at finding a centre.
            /// </summary>
            private const int MostHeavy = 28, MostBig = 22, Attempts = 12, GroupTries = 24;
            private const float SkylineCrowd = 0.4f, CoverCrowd = 0.5f;
            private const float TrunkHard = 0.3f;

            /// <summary>
            /// Scale range given to every default layer.
            /// </summary>
            private const float DefaultLow = 0.85f, DefaultHigh = 1.2f;
            private const float BackFrom = 14f, BackTo = 32f, BermFrom = 4f, BermTo = 26f;
            private const float SkylineFront = 8f;

            private readonly FinalAscentStartPlot _p;
            private readonly FinalAscentStartStyle _style;

            /// <summary>
            /// _halt stops the current pass once a placement signals a halt; Execute clears it
            /// before each run.
            /// </summary>
            private int _heavy, _big, _tick;
            private int _runs, _skipped, _copies;
            /// <summary>
            /// _defaults records that the built-in layer set is in use, which changes the Report
            /// wording; _bedCover says whether that set laid bed cover.
            /// </summary>
            private bool _defaults, _bedCover, _halt;

            /// <summary>
            /// Parallel lists of cell centres: a cell's id is its index here, and the category
            /// lists store these ids.
            /// </summary>
            private readonly List<float> _cx = new List<float>(), _cz = new List<float>();
            /// <summary>
            /// Cell ids per category, filled by BuildCells and BuildFillCells and read by Eligible
            /// and Density.
            /// </summary>
            private readonly List<int>[] _byCat = new List<int>[Cats];
            private readonly int[] _placedCat = new int[Cats];
            /// <summary>
            /// Template lookups cached by the joined name list, so layers naming the same list in
            /// the same order share one lookup.
            /// </summary>
            private readonly Dictionary<string, List<FinalAscentSummitScree.Look>> _templates =
                new Dictionary<string, List<FinalAscentSummitScree.Look>>();
            /// <summary>
            /// Copies per kind, ordinal-sorted so extra kinds always appear in Report in the same
            /// order.
            /// </summary>
            private readonly SortedDictionary<string, int> _kinds = new SortedDictionary<string, int>(StringComparer.Ordinal);
            /// <summary>
            /// One summary string per run, logged together by Report.
            /// </summary>
            private readonly List<string> _counts = new List<string>();

            internal LayerPass(FinalAscentStartPlot p)
            {
                _p = p;
                _style = p.Style;
                // Every category list exists up front, so later loops never meet a null list.
                for (int c = 0; c < Cats; c++) _byCat[c] = new List<int>();
            }

            /// <summary>
            /// Sums every kind except "rock". Report uses a non-zero total to mark legacy decor as
            /// off.
            /// </summary>
            internal int PlantsPlaced
            {
                get
                {
                    int total = 0;
                    foreach (var kv in _kinds) total += kv.Key == "rock" ? 0 : kv.Value;
                    return total;
                }
            }

            internal int FillPlaced => _placedCat[CatFill];

            // BUILD.

            internal void Execute()
            {
                // The grid must exist before the runs are built and executed, since every pass
                // draws its cells from it.
                BuildCells();
                foreach (LayerRun run in BuildRuns())
                {
                    // A halt raised by one layer must not stop the layers after it.
                    _halt = false;
                    if (run.Skyline) Skyline(run);
                    else if (run.Grove) Groves(run);
                    else Scatter(run);
                    _runs++;
                    // Labels longer than CrestRocksMost are cut to 27 characters plus an ellipsis.
                    string label = run.Label.Length > CrestRocksMost ? run.Label.Substring(0, 27) + "..." : run.Label;
                    _counts.Add(string.Format("#{0} {1} {2} (stand {3}, slope {4}, crowd {5}, " +
                                              "budget {6}{7})",
                        run.Index, label, run.Placed, run.Stand, run.Slope, run.Crowd, run.Budget,
                        run.Decor > 0 ? ", decor " + run.Decor : ""));
                }
            }

            internal void Report()
            {
                var en = CultureInfo.InvariantCulture;
                var parts = new List<string>();
                // The four common kinds come first in a fixed order. Only "plant" and "rock" take
                // a plural, giving for example "plants 1,204, cover 310".
                foreach (string kind in new[] { "plant", "cover", "tall", "rock" })
                {
                    _kinds.TryGetValue(kind, out int n);
                    if (n > 0) parts.Add((kind == "plant" || kind == "rock" ? kind + "s" : kind) + " " + n.ToString("N0", en));
                }
                // Any other kind follows in ordinal order with its count as is.
                foreach (var kv in _kinds)
                    if (kv.Key != "plant" && kv.Key != "cover" && kv.Key != "tall" && kv.Key != "rock")
                        parts.Add(kv.Key + " " + kv.Value.ToString("N0", en));
                // Gives for example "1 default layer" or "3 layers"; the plural s is added to
                // either wording.
                string layers = _runs + (_defaults ? " default layer" : " layer") + (_runs == 1 ? "" : "s");
                // The bed-cover note appears only for the default set, where the bed run is the
                // one that may cover the bed.
                string cover = _defaults ? (_bedCover
                    ? string.Format(", bed cover from {0:F0} m off the hull", HullCover)
                    : ", no bed cover") : "";
                string skips = _skipped > 0 ? ", " + _skipped + " skipped" : "";
                // Copy and kind counts use invariant-culture grouping, so the log reads the same
                // on every locale.
                Plugin.Log.LogInfo(string.Format("{0} Start layers {1}: {2}, {3} copies ", Tag, _style.Kind, layers,
                    _copies.ToString("N0", en)) + "(" + (parts.Count > 0 ? string.Join(", ", parts) : "none") + ")" +
                    cover + skips + ", legacy decor " + (PlantsPlaced > 0 ? "off" : "on") + ".");
                // The path figure uses mask 768, which is 1 << 8 plus 1 << 9, so it covers both
                // the near and the far path categories.
                Plugin.Log.LogInfo("[FinalAscent] Start density per 1,000 m2: bed " + Density(en, Chunk) +
                    ", ring " + Density(en, 1 << (int)StartZone.Ring) + ", front " +
                    Density(en, 1 << (int)StartZone.Front) + ", field " +
                    Density(en, 1 << (int)StartZone.Field) + ", path " + Density(en, 768) + ", berm " +
                    Density(en, 1 << (int)StartZone.Berm) + ", back " + Density(en, 1 << (int)StartZone.Back) +
                    ", front fill " + Density(en, 1 << (int)StartZone.Fill) + " (layer copies only).");
                if (_counts.Count > 0)
                    Plugin.Log.LogInfo("[FinalAscent] Start layer copies: " + string.Join(", ", _counts) + ".");
            }

            // COVERAGE. One cell is 16 m2 (4 m a side); densities count copies per 1,000 m2.

            private string Density(CultureInfo en, int mask)
            {
                // area is a cell count here, and it becomes m² only in the final division.
                int area = 0, placed = 0;
                for (int c = 0; c < Cats; c++)
                {
                    if ((mask & (1 << c)) == 0) continue;
                    area += _byCat[c].Count;
                    placed += _placedCat[c];
                }
                // For example, 50 cells (800 m²) holding 12 copies give 12 * 1000 / 800 = 15.0.
                // With no cells the result is "-" rather than a division by zero.
                return area <= 0 ? "-" : (placed * 1000f / (area * CellArea)).ToString("F1", en);
            }

            private int CatOf(float x, float z)
            {
                var zone = _p.ZoneAt(x, z);
                // A Fill-zone point counts only if it also passes FillCell; otherwise the cell is
                // dropped, not filed under another zone.
                if (zone == StartZone.Fill)
                {
                    if (!FillCell(x, z)) return -1;
                    return CatFill;
                }
                if (zone == StartZone.PathEdge)
                {
                    // Splits the path edge by distance from the path centreline. At 3 m the cell
                    // is dropped as lying on the path, at 6 m it is near, and at 15 m it is far.
                    float d = Mathf.Abs(x - _p.PathX(z));
                    if (d < CellSize) return -1;
                    return d < LaneLow ? CatPathNear : CatPathFar;
                }
                return (int)zone;
            }

            private void BuildCells()
            {
                // x keeps 16 m clear of each side; z starts at whichever is later of Z0 + 8 and
                // DiveZ and runs to Zf.
                float x0 = _p.Left + 14f + PlayInset, x1 = _p.Right - 14f - PlayInset;
                float z0 = Mathf.Max(_p.Z0 + 8f, _p.DiveZ), fz1 = _p.Zf;
                // Integer truncation drops any strip narrower than one cell at the far side, and
                // cell centres sit half a cell in from each grid line.
                int nx = (int)((x1 - x0) / CellSize), nz = (int)((fz1 - z0) / CellSize);
                for (int ix = 0; ix < nx; ix++)
                {
                    float x = x0 + (ix + 0.5f) * CellSize;
                    // The front line is sampled once per column, and every cell at or beyond it
                    // minus FrontGap is skipped, along with ground the plot has not laid.
                    float front = _p.FrontAt(x) - FrontGap;
                    for (int iz = 0; iz < nz; iz++)
                    {
                        float z = z0 + (iz + 0.5f) * CellSize;
                        if (z >= front || !_p.Laid(x, z)) continue;
                        int cat = CatOf(x, z);
                        if (cat < 0) continue;
                        // The id is taken before the coordinates are appended, so it equals the
                        // new cell's position in _cx and _cz.
                        _byCat[cat].Add(_cx.Count);
                        _cx.Add(x); _cz.Add(z);
                    }
                    Tick();
                }
                // Fill cells from the plateau ridge grid are added after the main grid, into the
                // same lists.
                BuildFillCells();
            }

            private bool FillCell(float x, float z)
            {
                // A point is fill ground when it lies inside the same side inset as the grid, sits
                // at or past FillStart for its x, and has a fill height.
                return x >= _p.Left + 14f + PlayInset && x <= _p.Right - 14f - PlayInset
                    && z >= _p.FillStart(x) && !float.IsNaN(_p.FillHeight(x, z));
            }

            private void BuildFillCells()
            {
                var plateau = _p as PlateauPlot;
                // Extra fill cells are built only for plateau plots that have ridge rows and only
                // when some authored layer targets the Fill zone.
                if (plateau == null || plateau.F.RidgeNz < 1 || !WantsFill()) return;
                Field f = plateau.F;
                for (int ix = 0; ix < f.Nx; ix++)
                {
                    float x = f.X(ix);
                    for (int iz = 0; iz < f.RidgeNz; iz++)
                    {
                        float z = f.RidgeZ(iz);
                        if (!FillCell(x, z)) continue;
                        // These points come from the ridge grid instead of the 4 m grid; only
                        // FillCell is checked, with no front or laid test.
                        _byCat[CatFill].Add(_cx.Count);
                        _cx.Add(x); _cz.Add(z);
                    }
                    Tick();
                }
            }

            private bool WantsFill()
            {
                StartLayer[] layers = _style.Layers;
                // Only the style's own layers are checked, so probe and default layer sets never
                // cause ridge fill cells to be built.
                for (int i = 0; layers != null && i < layers.Length; i++)
                    if (layers[i] != null && layers[i].Zone == StartZone.Fill) return true;
                return false;
            }

            private bool InCone(float x, float z, float radius)
            {
                var plateau = _p as PlateauPlot;
                // Only plateau plots have a sight cone; any other plot reports every point as
                // outside it.
                return plateau != null && InSightCone(plateau.F, x, z, radius);
            }

            private float HullGap(float x, float z)
            {
                // With hull parts present the plot measures the gap itself; otherwise a bounding
                // rectangle in x and z is used, with the y of HullMin and HullMax holding z.
                if (_p.HullParts != null) return _p.HullGap(x, z);
                // A rectangle whose min x exceeds its max x is empty, so no hull is present and
                // any clearance test passes.
                if (_p.HullMin.x > _p.HullMax.x) return float.MaxValue;
                // Distance from the point to the nearest point of the rectangle, zero inside it.
                // For a hull spanning 0 to 10 in both axes, (13, 14) gives dx 3, dz 4 and a gap of
                // 5.
                float dx = Mathf.Max(Mathf.Max(_p.HullMin.x - x, 0f), x - _p.HullMax.x);
                float dz = Mathf.Max(Mathf.Max(_p.HullMin.y - z, 0f), z - _p.HullMax.y);
                return Mathf.Sqrt(dx * dx + dz * dz);
            }

            private List<LayerRun> BuildRuns()
            {
                var runs = new List<LayerRun>();
                StartLayer[] layers = _style.Layers;
                // Probe layers stand in only when the style has no layers and the LayerProbe
                // switch is on.
                if ((layers == null || layers.Length == 0) && FinalAscentStartCamp.LayerProbe)
                    layers = ProbeLayers();
                if (layers != null && layers.Length > 0)
                {
                    for (int i = 0; i < layers.Length; i++)
                    {
                        // Null entries are passed over silently; Authored logs and drops layers it
                        // cannot use.
                        LayerRun run = layers[i] != null ? Authored(layers[i], i) : null;
                        if (run != null) runs.Add(run);
                    }
                    return runs;
                }
                // Reached when there are no authored layers, or when the probe found no plants and
                // returned null.
                _defaults = true;
                AddDefaults(runs);
                return runs;
            }

            private List<FinalAscentSummitScree.Look> Templates(string[] names)
            {
                // The key depends on name order, so the same names in another order make a second
                // lookup. Empty results are cached as well.
                string key = string.Join("|", names);
                List<FinalAscentSummitScree.Look> found;
                if (!_templates.TryGetValue(key, out found))
                {
                    found = FinalAscentStartPool.Named(_p.Place, names);
                    _templates[key] = found;
                }
                return found;
            }

            private void Skip(int index, string label, string why)
            {
                // Counted for the Report summary and logged as a warning with the layer's index
                // and label.
                _skipped++;
                Plugin.Log.LogWarning(string.Format("{0} Start layer #{1} ({2}) skipped: {3}.", Tag, index, label, why));
            }

            private LayerRun Authored(StartLayer l, int index)
            {
                // The label joins the names with "/" and falls back to "-" so the skip message
                // still names something.
                string label = l.Names != null && l.Names.Length > 0 ? string.Join("/", l.Names) : "-";
                if (l.Names == null || l.Names.Length == 0) { Skip(index, label, "no names"); return null; }
                List<FinalAscentSummitScree.Look> looks = Templates(l.Names);
                if (looks.Count == 0) { Skip(index, label, "no template found"); return null; }
                LayerRun run = Make(l, index, label, looks);
                // Spacing affects only skyline runs, and Make makes a run a skyline run only for
                // Back or Berm.
                if (l.Spacing > 0f && !run.Skyline)
                    Plugin.Log.LogWarning(string.Format("{0} Start layer #{1} ({2}): Spacing only applies to " +
                        "the zones Back and Berm - ignored.", Tag, index, label));
                // PerHa is per hectare (10,000 m²), so dividing by 10 gives copies per 1,000 m²;
                // 60 per ha becomes 6.
                if (l.PerHa > 0f) AddDensity(run, l.Zone, l.PerHa / 10f);
                // A density-driven scatter layer gets no fixed count; groves and layers without
                // PerHa use Most as their count.
                run.Count = l.PerHa > 0f && !run.Grove ? 0 : l.Most;
                // Skyline runs are kept with no count or density, since their placement is set by
                // Spacing.
                if (!run.Skyline && run.Count == 0 && !HasDensity(run)) { Skip(index, label, "no density, group or count"); return null; }
                return run;
            }

            // MAKE. The kind decides the section.

            private LayerRun Make(StartLayer l, int index, string label,
                List<FinalAscentSummitScree.Look> looks)
            {
                // A skyline needs both a spacing and a Back or Berm zone; any other zone with a
                // spacing scatters or makes groves instead.
                bool skyline = l.Spacing > 0f && (l.Zone == StartZone.Back || l.Zone == StartZone.Berm);
                string kind = !string.IsNullOrEmpty(l.Kind) ? l.Kind : (skyline ? "tall" : "plant");
                // An unset salt becomes 0x5D10 plus the layer index, so each layer draws its own
                // random stream. The default kind is "tall" for skylines and "plant" otherwise,
                // and only "rock" selects section 'r'.
                var run = new LayerRun
                {
                    L = l, Index = index, Label = label, Kind = kind,
                    Section = kind == "rock" ? 'r' : 'd',
                    Looks = looks,
                    Salt = l.Salt != 0 ? l.Salt : 0x5D10u + (uint)index,
                    Mask = MaskOf(l.Zone), Most = l.Most,
                    Skyline = skyline,
                    Grove = !skyline && l.GroupMax > 1,
                    Cover = kind == "cover", Rock = kind == "rock",
                    HullNeed = kind == "cover" ? HullCover : HullSolid
                };
                return run;
            }

            private static int MaskOf(StartZone zone)
            {
                // Path edge maps to both path categories (mask 768); every other zone maps to the
                // single bit of its own value.
                return zone == StartZone.PathEdge ? (1 << CatPathNear) | (1 << CatPathFar) : 1 << (int)zone;
            }

            // Zone density in copies per 1,000 m2. Path edge fills both the near and the far path cells.

            private static void AddDensity(LayerRun run, StartZone zone, float perThousand)
            {
                // Writing both path categories mirrors MaskOf, so a path-edge density fills near
                // and far cells alike.
                if (zone == StartZone.PathEdge)
                {
                    run.Density[CatPathNear] = perThousand;
                    run.Density[CatPathFar] = perThousand;
                    return;
                }
                run.Density[(int)zone] = perThousand;
            }

            private static bool HasDensity(LayerRun run)
            {
                // Any positive entry makes the run density-driven in Scatter.
                foreach (float d in run.Density) if (d > 0f) return true;
                return false;
            }

            // THE VANILLA LAYERS. One row per old decor section.

            private void AddDefaults(List<LayerRun> runs)
            {
                // Nothing is added when the place has no plants, so the pass then places nothing.
                List<FinalAscentSummitScree.Look> all = FinalAscentStartPool.Plants(_p.Place, _style);
                if (all == null || all.Count == 0) return;
                var plants = new List<FinalAscentSummitScree.Look>();
                var covers = new List<FinalAscentSummitScree.Look>();
                // Looks at most 1.5 m tall and 1.5 m in radius go to the small list; anything
                // larger goes to the other list.
                foreach (FinalAscentSummitScree.Look look in all)
                    (look.Tall <= 1.5f && look.Radius <= 1.5f ? plants : covers).Add(look);
                // Alpine styles get no bed accents and no bed density in the cover run.
                bool alpine = _style.Kind == ChainKind.Alpine;
                if (covers.Count > 0)
                {
                    LayerRun run = Default(new StartLayer { Zone = StartZone.Field, GroupMin = 3,
                        GroupMax = 5, GroupReach = 7f, Solid = true }, 0, "groves", covers, "plant");
                    // Between three and six groves: a roll of 0.6 gives 3 + (int)2.4 = 5.
                    run.Count = 3 + (int)(_p.Roll(run.Salt, 0, 0) * 4f);
                    runs.Add(run);
                    if (!alpine)
                    {
                        LayerRun accents = Default(
                            new StartLayer { Zone = StartZone.Bed, Solid = true }, 1, "accents", covers, "plant");
                        // One to three accents, held at most 4 m past the camp anchor in z by
                        // ZMax.
                        accents.Count = 1 + (int)(_p.Roll(accents.Salt, 0, 0) * 3f);
                        accents.ZMax = _p.Anchor.z + 4f;
                        runs.Add(accents);
                    }
                    LayerRun spread = Default(new StartLayer { Zone = StartZone.Field, Solid = true },
                        2, "plants", covers, "plant");
                    // Densities in order: ring, front, field, berm, back, path near, path far,
                    // bed.
                    SetDensity(spread, 4f, 4f, 2f, 2f, 2f, 0f, 2f, 0f);
                    // With no small looks to fill the bed run, this run's densities are tripled to
                    // make up the ground cover.
                    if (plants.Count == 0) SetDensity(spread, 12f, 12f, 6f, 6f, 6f, 0f, 6f, 0f);
                    runs.Add(spread);
                }
                if (plants.Count > 0)
                {
                    LayerRun bed = Default(new StartLayer { Zone = StartZone.Field, Solid = false },
                        3, "cover", plants, "cover");
                    // Bed density is 8 except on alpine styles, matching _bedCover just below.
                    SetDensity(bed, 8f, 8f, 4f, 4f, 4f, 3f, 12f, alpine ? 0f : 8f);
                    _bedCover = !alpine;
                    runs.Add(bed);
                }
            }

            private LayerRun Default(StartLayer l, int index, string label,
                List<FinalAscentSummitScree.Look> looks, string kind)
            {
                // Default overwrites the kind and scale range on the StartLayer it is given before
                // building the run.
                l.Kind = kind; l.ScaleMin = DefaultLow; l.ScaleMax = DefaultHigh;
                LayerRun run = Make(l, index, label, looks);
                // Non-cover defaults are marked Limited and ShadowBig; cover runs are not.
                run.ByUnit = true;
                run.Limited = kind != "cover";
                run.ShadowBig = kind != "cover";
                return run;
            }

            private static void SetDensity(LayerRun run, float ring, float front, float field,
                float berm, float back, float near, float far, float bed)
            {
                run.Density[(int)StartZone.Ring] = ring; run.Density[(int)StartZone.Front] = front;
                run.Density[(int)StartZone.Field] = field; run.Density[(int)StartZone.Berm] = berm;
                run.Density[(int)StartZone.Back] = back;
                run.Density[CatPathNear] = near; run.Density[CatPathFar] = far; run.Density[(int)StartZone.Bed] = bed;
                // The mask is rebuilt from the non-zero densities, which replaces the single-zone
                // mask Make derived from the layer's zone.
                run.Mask = 0;
                for (int c = 0; c < Cats; c++) if (run.Density[c] > 0f) run.Mask |= 1 << c;
            }

            // THE PROBE LAYERS. Built from the plant list at hand, so each name spawns something
            // that exists on this map: two tall rows for the crest skyline, groves in the field and a
            // cover ring, on seeds nothing else in the plot draws.

            private StartLayer[] ProbeLayers()
            {
                List<FinalAscentSummitScree.Look> looks = FinalAscentStartPool.Plants(_p.Place, _style);
                // Returning null sends BuildRuns on to the default set.
                if (looks == null || looks.Count == 0) return null;
                var ranked = new List<FinalAscentSummitScree.Look>(looks);
                // Tallest first, with ties broken by key in ordinal order, so the crest pick is
                // the same on every run.
                ranked.Sort((a, b) => a.Tall != b.Tall ? b.Tall.CompareTo(a.Tall) :
                    string.CompareOrdinal(a.Key, b.Key));
                // The field and ring layers use every look in the pool's own order, not the ranked
                // order.
                var names = new string[looks.Count];
                for (int i = 0; i < names.Length; i++) names[i] = looks[i].Name;
                // The two tallest names; with only one look the same name fills both slots.
                string[] crest = { ranked[0].Name, ranked[Mathf.Min(1, ranked.Count - 1)].Name };
                // Each probe layer carries a fixed salt of its own, so every one draws a separate
                // stream.
                return new[]
                {
                    new StartLayer { Names = crest, Zone = StartZone.Back, Spacing = 9f, Rows = 2,
                        Most = 70, ScaleMin = 1f, ScaleMax = 1.3f, SinkMax = FieldSeeds, Solid = true,
                        Kind = "tall", Salt = 0x5D90 },
                    new StartLayer { Names = crest, Zone = StartZone.Berm, Spacing = 9f, Rows = 2,
                        Most = 70, ScaleMin = 1f, ScaleMax = 1.3f, SinkMax = FieldSeeds, Solid = true,
                        Kind = "tall", Salt = 0x5D91 },
                    new StartLayer { Names = names, Zone = StartZone.Field, GroupMin = 3, GroupMax = 5,
                        GroupReach = 6f, Most = 4, ScaleMin = 0.8f, ScaleMax = 1.2f, Solid = true,
                        Shadow = true, Kind = "plant", Salt = 0x5D92 },
                    new StartLayer { Names = names, Zone = StartZone.Ring, PerHa = 60f, ScaleMin = 0.8f,
                        ScaleMax = 1.2f, Kind = "cover", Salt = 0x5D93 }
                };
            }

            // THE PASSES.

            private List<int> Eligible(LayerRun run, int mask)
            {
                var eligible = new List<int>();
                for (int c = 0; c < Cats; c++)
                {
                    if ((mask & (1 << c)) == 0) continue;
                    foreach (int cell in _byCat[c])
                    {
                        // The hull test allows half a cell of slack: a cover cell passes at 1 m
                        // from the hull, a solid one at 6 m.
                        if (run.HullNeed > 0f && HullGap(_cx[cell], _cz[cell]) < run.HullNeed - CellSize / 2f) continue;
                        // ZMax caps how far back in z a run may place, as the bed accents use it.
                        if (_cz[cell] > run.ZMax) continue;
                        // Only fill cells are thinned by the layer's fade; cells of other
                        // categories are all kept.
                        if (c == CatFill && !FadeKeeps(run, cell)) continue;
                        eligible.Add(cell);
                    }
                }
                return eligible;
            }

            private bool FadeKeeps(LayerRun run, int cell)
            {
                float fade = run.L.Fade;
                // A fade of 0 or less, or 1 or more, switches thinning off.
                if (fade <= 0f || fade >= 1f) return true;
                float behind = _cz[cell] - _p.FrontAt(_cx[cell]);
                // The keep chance blends from 1 toward Fade by Smooth of the distance behind the
                // front over 72 m. Where Smooth gives 0 every cell is kept; where it gives 1 the
                // chance is Fade.
                float t = Mathf.LerpUnclamped(1f, fade, FinalAscentSummitScree.Smooth(behind / FillSpan));
                // The seed mixes the plot seed, the run's salt and the cell id, so a given cell
                // gets the same verdict for a given layer every time.
                uint s = FinalAscentSummitScree.Mix(_p.Seed, run.Salt, (uint)cell ^ 0xF1ADu);
                return FinalAscentSummitScree.Roll(s, 0) < t;
            }

            private void Scatter(LayerRun run)
            {
                // Most caps the total across all categories; zero or less means no cap.
                int room = run.Most > 0 ? run.Most : int.MaxValue;
                // A layer with its own local density can mix zones; otherwise its one mask places.
                if (!HasDensity(run)) { Fill(run, Eligible(run, run.Mask), run.Count, room, 0); return; }
                int done = 0;
                for (int c = 0; c < Cats && done < room && !_halt; c++)
                {
                    if (run.Density[c] <= 0f) continue;
                    List<int> eligible = Eligible(run, 1 << c);
                    // Copies wanted equal cell area times density: 200 cells at 4 per 1,000 m²
                    // give 200 * 16 * 4 / 1000 = 12.8, rounded to 13.
                    int want = Mathf.RoundToInt(eligible.Count * CellArea * run.Density[c] / 1000f);
                    // Each category gets its own attempt range, offset by (c + 1) * 0x10000, so
                    // categories never reuse each other's attempt seeds, and each takes only the
                    // room still left.
                    done += Fill(run, eligible, want, room - done, (c + 1) * 0x10000);
                }
            }

            private int Fill(LayerRun run, List<int> cells, int want, int room, int tBase)
            {
                // The request is capped by the room left, and there is nothing to do when either
                // the cells or the request are empty.
                want = Mathf.Min(want, room);
                if (cells.Count == 0 || want <= 0) return 0;
                int placed = 0;
                // The try budget is want * 12 + 16, so 5 wanted copies get 76 attempts, and failed
                // placements never loop forever.
                for (int tries = want * Attempts + 16, t = 0; t < tries && placed < want && !_halt; t++)
                {
                    Tick();
                    uint s = AttemptSeed(run, tBase + t);
                    // One roll picks a cell; the Min guards against a roll that would index one
                    // past the end.
                    int cell = cells[Mathf.Min(cells.Count - 1, (int)(FinalAscentSummitScree.Roll(s, 0) * cells.Count))];
                    // Two more rolls of the same seed jitter the point up to half a cell either
                    // side of the cell centre.
                    int got = Place(run, s, _cx[cell] + (FinalAscentSummitScree.Roll(s, 1) - 0.5f) * CellSize,
                        _cz[cell] + (FinalAscentSummitScree.Roll(s, 2) - 0.5f) * CellSize);
                    placed += got > 0 ? 1 : 0;
                    // A negative result from Place triggers Halt with the copies still missing,
                    // which sets off the loop's halt check.
                    if (got < 0) Halt(run, want - placed);
                }
                return placed;
            }

            private void Groves(LayerRun run)
            {
                StartLayer l = run.L;
                List<int> eligible = Eligible(run, run.Mask);
                if (eligible.Count == 0) return;
                float reach = l.GroupReach > 0f ? l.GroupReach : 6f;
                // A grove layer takes Count if given, else the cell density its mask holds.
                int want = run.Count;
                // Runs only when no count was given, summing the rounded density per category just
                // as Scatter would.
                for (int c = 0; want <= 0 && c < Cats; c++)
                {
                    if (run.Density[c] <= 0f) continue;
                    want += Mathf.RoundToInt(Eligible(run, 1 << c).Count * CellArea * run.Density[c] / 1000f);
                }
                for (int g = 0; g < want && !_halt; g++)
                {
                    for (int t = 0; t < GroupTries && !_halt; t++)
                    {
                        Tick();
                        // Grove g uses attempt seeds from g * MaxHits upward, so groves do not
                        // share seeds for up to MaxHits tries.
                        uint s = AttemptSeed(run, g * MaxHits + t);
                        int cell = eligible[Mathf.Min(eligible.Count - 1, (int)(FinalAscentSummitScree.Roll(s, 0) * eligible.Count))];
                        float x = _cx[cell] + (FinalAscentSummitScree.Roll(s, 1) - 0.5f) * CellSize;
                        float z = _cz[cell] + (FinalAscentSummitScree.Roll(s, 2) - 0.5f) * CellSize;
                        // A centre too close to an earlier grove centre is counted as crowding and
                        // retried.
                        if (Gapped(run, x, z)) { run.Crowd++; continue; }
                        int got = Place(run, s, x, z);
                        // A halt drops the remaining groves and reports how many are still
                        // missing.
                        if (got < 0) { Halt(run, want - g); break; }
                        // A failed centre placement uses up one try; after GroupTries failures the
                        // grove is given up.
                        if (got == 0) continue;
                        // Only centres that were placed are recorded, so Gapped measures against
                        // real groves.
                        run.Centres.Add(new Vector2(x, z));
                        Members(run, s, x, z, reach);
                        break;
                    }
                }
            }

            private static bool Gapped(LayerRun run, float x, float z)
            {
                float gap = run.L.GroupGap;
                // A GroupGap of zero or less turns spacing between groves off.
                if (gap <= 0f) return false;
                foreach (Vector2 c in run.Centres)
                {
                    float dx = c.x - x, dz = c.y - z;
                    // Squared distances are compared, which avoids a square root for each earlier
                    // centre.
                    if (dx * dx + dz * dz < gap * gap) return true;
                }
                return false;
            }
        }
    }
}
