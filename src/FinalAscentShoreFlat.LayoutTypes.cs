/*
 * Holds the data that the shore and canyon layout builders fill in and read back: fish and bell
 * clusters, canyon features, growth items and the overall island layout. Most types are plain
 * field holders, but a few carry working code. PuffGate is a per-key cooldown, and GrowthGround
 * bins triangles into a 4-unit grid so distance and ray queries only scan nearby cells.
 * GrowthProto gathers one mesh piece and winds each face outward, and GrowthKeep gathers keep-out
 * discs from a finished canyon. The static helpers write into caller-supplied scopes: jut keep
 * rectangles, a decor grid binned in 32-unit cells, a step that walks a point clear of solid rock,
 * and a floor-spot clearance check.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentShoreFlat
    {
        /// <summary>
        /// One fish school's placement and motion data; the per-fish arrays are sized and filled by
        /// the builders that create the school.
        /// </summary>
        internal sealed class FishSchool
        {
            internal int Slot;
            internal FishRole Role;
            internal int Rank;
            internal int Species;
            internal int Count;
            internal uint Seed;
            internal int State;
            internal float CX;
            internal float CZ;
            internal float[] Home;
            internal float[] Visit;
            internal float Ring;
            internal float VisitNeed;
            internal float Reach;
            internal float Spread;
            internal float Speed;
            internal float Depth;
            internal double Start;
            internal float Length;
            internal float[] Ground;
            internal float[] Along;
            internal float[] Side;
            internal float[] Lift;
            internal float[] Size;
            internal float[] Stray;
            internal float[] Phase;
            internal Vector3[] Push;
            /// <summary>
            /// Looks the species up in FishKinds, so Species must be a valid index into that table
            /// or the getter throws.
            /// </summary>
            internal FishKind Kind
            {
                get { return FishKinds[Species]; }
            }
        }

        /// <summary>
        /// Cooldown gate keyed by integer: a key that was closed stays shut until its stored
        /// deadline passes on the same clock the caller passes as now.
        /// </summary>
        internal sealed class PuffGate
        {
            /// <summary>
            /// Key to the time at which that key may open again; keys never closed have no entry
            /// and count as open.
            /// </summary>
            private readonly Dictionary<int, float> _until =
                new Dictionary<int, float>();
            /// <summary>
            /// Scratch list reused by Prune so that expired keys can be collected without
            /// allocating on every call.
            /// </summary>
            private readonly List<int> _gone = new List<int>();

            // A puff in reach rings the whole school, so two triggers
            // opening in the same frame would double the wake.
            internal bool Open(int key, float now)
            {
                float until;
                // Open when the key has no deadline or the deadline has been reached; for example,
                // after Close(3, 5) the key gives false at 14.9 and true at 15.
                return !_until.TryGetValue(key, out until) || now >= until;
            }

            internal void Close(int key, float now)
            {
                // Deadline is ten units of now past the close; closing again before it expires
                // pushes the deadline out instead of stacking.
                _until[key] = now + 10f;
            }

            /// <summary>
            /// Removes every entry whose deadline has passed, so the dictionary does not grow with
            /// keys that would open anyway.
            /// </summary>
            internal void Prune(float now)
            {
                // Expired keys are gathered first and removed in a second loop, because removing
                // from a Dictionary while enumerating it throws.
                _gone.Clear();
                foreach (var pair in _until)
                {
                    if (now >= pair.Value) _gone.Add(pair.Key);
                }
                foreach (int key in _gone) _until.Remove(key);
            }

            internal void Clear()
            {
                _until.Clear();
            }
        }

        /// <summary>
        /// One cluster of bell-like pieces around a centre (CX, CZ); the per-item arrays are
        /// indexed up to Count, and Placed is a separate tally.
        /// </summary>
        internal sealed class BlueCluster
        {
            internal int Slot;
            internal uint Seed;
            internal int State;
            internal float CX;
            internal float CZ;
            internal float Area;
            internal float Reach
            {
                // Radius of the cluster's area plus fixed margins of 1.4, 0.3 and 0.5 and the
                // shared BlueBellTop; with Area 3 it gives 5.2 + BlueBellTop.
                get { return Area + 1.4f + BlueBellTop + 0.3f + 0.5f; }
            }
            internal int Count;
            internal float[] JX;
            internal float[] JZ;
            internal float[] Ground;
            internal float[] Size;
            internal float[] Tail;
            internal float[] Depth;
            internal float[] Drift;
            internal float[] DriftW;
            internal float[] Phase;
            internal float[] Yaw;
            internal int Placed;
        }

        /// <summary>
        /// Geometry of one wall cave: mouth and outward point, tunnel path and radius, a chamber
        /// sized by separate horizontal and vertical radii, and an axis-aligned Min/Max box.
        /// </summary>
        internal sealed class CanyonCave
        {
            internal int Wall;
            internal Vector3 Mouth;
            internal Vector3 MouthOut;
            internal Vector3[] Path;
            internal float TunnelR;
            internal Vector3 Chamber;
            internal float ChamberRH;
            internal float ChamberRV;
            internal Vector4 Pocket;
            internal Vector3 Bag;
            internal bool HasBag;
            internal Vector3 Leak;
            internal uint Seed;
            internal float FloorY;
            internal Vector3 Min;
            internal Vector3 Max;
        }

        internal sealed class CanyonWreck
        {
            internal int Part;
            internal int Wall;
            internal int Ledge;
            internal Vector3 At;
            internal float Yaw;
            internal float Lean;
            internal float LeanAxis;
            internal float Scale;
            internal uint Seed;
        }

        internal sealed class CanyonArch
        {
            internal int Wall;
            internal Vector3 Centre;
            internal Vector3 Out;
            internal float Major;
            internal float Minor;
        }

        internal sealed class CanyonBell
        {
            internal int Wall;
            internal Vector3 C;
            internal Vector3 Out;
            internal float Inner;
            internal float Outer;
            internal float Y0;
            internal float InnerDome;
            internal float OuterDome;
            internal Vector4 Pocket;
            internal uint Seed;
        }

        internal sealed class CanyonPillar
        {
            internal Vector3 Foot;
            internal float Height;
            internal float R0;
            internal float R1;
            internal uint Seed;
            /// <summary>
            /// World height of the pillar's top, taken from the foot's height plus Height.
            /// </summary>
            internal float Top
            {
                get { return Foot.y + Height; }
            }
        }

        internal sealed class CanyonWhale
        {
            internal Vector3 Mid;
            internal float Yaw;
            internal float Length;
            internal uint Seed;
        }

        internal sealed class CanyonHull
        {
            internal int Part;
            internal Vector3 At;
            internal float Yaw;
            internal float Lean;
            internal float LeanAxis;
            internal float Reach;
            internal uint Seed;
        }

        internal sealed class CanyonChain
        {
            internal int Wall;
            internal float X;
            internal float Depth;
            internal Vector3 Out;
            internal Vector3 Ring;
            /// <summary>
            /// Point list owned by the chain and filled in place; it is readonly, so builders must
            /// add to it rather than replace it.
            /// </summary>
            internal readonly List<Vector3> Path = new List<Vector3>();
        }

        /// <summary>
        /// The full growth item list of a canyon with tallies per kind and per surface; Count
        /// rebuilds the tallies from Items.
        /// </summary>
        internal sealed class CanyonGrowth
        {
            internal readonly List<Growth> Items = new List<Growth>();
            /// <summary>
            /// Fixed to 15 slots, so every GrowthKind cast to int must fall in 0..14 or Count
            /// throws IndexOutOfRangeException.
            /// </summary>
            internal readonly int[] PerKind = new int[15];
            /// <summary>
            /// Count sets WallItems and FloorItems; Snapped, Dropped, Moved and Ms are left for
            /// other code to write.
            /// </summary>
            internal int WallItems, FloorItems,
                Snapped, Dropped;
            internal float Moved;
            internal long Ms;

            internal void Count()
            {
                // Tallies are zeroed first so Count can be called again after Items changes
                // without adding to the old totals.
                Array.Clear(PerKind, 0, PerKind.Length);
                WallItems = 0;
                FloorItems = 0;
                foreach (Growth g in Items)
                {
                    PerKind[(int)g.Kind]++;
                    // Each item lands in exactly one of the two surface tallies, so WallItems plus
                    // FloorItems always equals Items.Count after Count.
                    if (g.Wall) WallItems++; else FloorItems++;
                }
            }
        }

        /// <summary>
        /// Keep-out spheres taken from a built canyon, each stored as (x, y, z, radius): Floor for
        /// slots and rope feet, Mouths for cave entrances.
        /// </summary>
        private sealed class GrowthKeep
        {
            internal readonly List<Vector4> Floor =
                new List<Vector4>();
            internal readonly List<Vector4> Mouths =
                new List<Vector4>();

            internal GrowthKeep(Canyon c)
            {
                foreach (CanyonSlot s in c.Slots)
                {
                    CanyonSlot slot = s;
                    // Only hot spring, bubble and angler slots get a radius (4.5, 5.5 and 3.5);
                    // every other slot kind is skipped by the next test.
                    float keep = slot.Kind == CanyonSlotKind.HotSpring ? 4.5f
                        : slot.Kind == CanyonSlotKind.Bubble ? 5.5f
                        : slot.Kind == CanyonSlotKind.Angler ? 3.5f : 0f;
                    if (keep <= 0f) continue;
                    // A 0.15 margin is added, so a hot spring slot keeps 4.65 around its position.
                    Floor.Add(new Vector4(slot.At.x, slot.At.y,
                        slot.At.z, keep + 0.15f));
                }
                // A rope's foot standing on treasure leaves the marker
                // fronting a bed no snapper can take.
                foreach (CanyonRope r in c.Ropes)
                {
                    CanyonRope rope = r;
                    // Only ropes with a negative FromLedge add a 3.5 disc at the foot; ropes hung
                    // from a ledge add nothing here.
                    if (rope.FromLedge >= 0) continue;
                    Floor.Add(new Vector4(rope.Foot.x, rope.Foot.y,
                        rope.Foot.z, 3.5f));
                }
                foreach (CanyonCave k in c.Caves)
                {
                    // Each cave mouth keeps its tunnel radius plus 1.5, so a tunnel of radius 2
                    // keeps 3.5.
                    Mouths.Add(new Vector4(k.Mouth.x, k.Mouth.y,
                        k.Mouth.z, k.TunnelR + 1.5f));
                }
            }
        }

        // The island's own ground as a query, the organism pieces that
        // height field cannot answer for, a ledge's face or a chamber
        // floor are tested against these triangles instead. Cell size
        // is the query reach, every triangle registers the cells its
        // own bounds cover so a query seeing them all is exact out to
        // one cell, and anything nearer is reported as such so a wrong
        // distance can never push an item forward.
        internal sealed class GrowthGround
        {
            /// <summary>
            /// Height field handed in with the triangles; the queries below do not read it.
            /// </summary>
            internal FinalAscentExitLip.Field Field;
            /// <summary>
            /// A, B and C are parallel lists: triangle n has corners A[n], B[n] and C[n], and n is
            /// the index stored in Grid.
            /// </summary>
            internal readonly List<Vector3> A = new List<Vector3>();
            internal readonly List<Vector3> B = new List<Vector3>();
            internal readonly List<Vector3> C = new List<Vector3>();
            /// <summary>
            /// Cell key from CellKey to the triangles whose xz bounds touch that 4-unit cell; a
            /// triangle appears in every cell it covers.
            /// </summary>
            internal readonly Dictionary<long, List<int>> Grid =
                new Dictionary<long, List<int>>();

            /// <summary>
            /// Reads t three indices at a time into v; one or two trailing indices are ignored.
            /// Repeated calls append, with new triangles numbered from the current A.Count.
            /// </summary>
            internal void Add(IList<Vector3> v, IList<int> t)
            {
                for (int i = 0; i + 2 < t.Count; i += 3)
                {
                    Vector3 a = v[t[i]], b = v[t[i + 1]], c = v[t[i + 2]];
                    int n = A.Count;
                    A.Add(a); B.Add(b); C.Add(c);
                    Vector3 lo = Vector3.Min(a, Vector3.Min(b, c));
                    Vector3 hi = Vector3.Max(a, Vector3.Max(b, c));
                    // Cell range comes from the triangle's xz box; corners at x 3 and 9 give
                    // FloorToInt(0.75) = 0 through FloorToInt(2.25) = 2, so three columns.
                    // FloorToInt puts x -0.5 in cell -1, so negative space does not fold onto cell
                    // 0.
                    for (int ix = Mathf.FloorToInt(lo.x / 4f);
                         ix <= Mathf.FloorToInt(hi.x / 4f); ix++)
                    for (int iz = Mathf.FloorToInt(lo.z / 4f);
                         iz <= Mathf.FloorToInt(hi.z / 4f); iz++)
                    {
                        long k = CellKey(ix, iz);
                        List<int> list;
                        if (!Grid.TryGetValue(k, out list)) Grid[k] = list = new List<int>();
                        list.Add(n);
                    }
                }
            }

            /// <summary>
            /// Smallest CanyonTriGap from p to any triangle in the 3×3 cells around p, or
            /// PositiveInfinity when those cells hold none.
            /// </summary>
            internal float Nearest(Vector3 p)
            {
                float best = float.PositiveInfinity;
                int x0 = Mathf.FloorToInt(p.x / 4f);
                int z0 = Mathf.FloorToInt(p.z / 4f);
                for (int ix = x0 - 1; ix <= x0 + 1; ix++)
                for (int iz = z0 - 1; iz <= z0 + 1; iz++)
                {
                    List<int> list;
                    if (!Grid.TryGetValue(CellKey(ix, iz), out list)) continue;
                    for (int i = 0; i < list.Count; i++)
                    {
                        int t = list[i];
                        float gap = CanyonTriGap(p, A[t], B[t], C[t]);
                        // A triangle listed in several of the nine cells is tested more than once;
                        // that is harmless because only the minimum is kept.
                        if (gap < best) best = gap;
                    }
                }
                return best;
            }

            // The first hit along the ray, the skin the organisms stand
            // on rather than the carve plane lying behind it. Nothing
            // within reach is infinity, never a guess.
            internal float Ray(Vector3 o, Vector3 d, float reach)
            {
                // Stays at PositiveInfinity when no triangle is hit within reach.
                float best = float.PositiveInfinity;
                // Records cells already scanned, so neighbourhoods that overlap between samples do
                // not test the same lists again.
                var done = new HashSet<long>();
                // Samples lie at 0, 2, 4, … times d; the bound reach + 2 and the Min clamp put the
                // last sample exactly at reach, so reach 5 gives 0, 2, 4 and 5. With a unit d, the
                // 3×3 blocks of 4-unit cells around samples 2 apart overlap, and no cell along the
                // path is skipped.
                for (float t = 0f; t <= reach + 2f; t += 2f)
                {
                    Vector3 q = o + d * Mathf.Min(t, reach);
                    int x0 = Mathf.FloorToInt(q.x / 4f);
                    int z0 = Mathf.FloorToInt(q.z / 4f);
                    for (int ix = x0 - 1; ix <= x0 + 1; ix++)
                    for (int iz = z0 - 1; iz <= z0 + 1; iz++)
                    {
                        long k = CellKey(ix, iz);
                        if (!done.Add(k)) continue;
                        List<int> list;
                        if (!Grid.TryGetValue(k, out list)) continue;
                        for (int i = 0; i < list.Count; i++)
                        {
                            int t2 = list[i];
                            float h = RayTri(o, d, A[t2], B[t2], C[t2]);
                            // Only hits from RayTri between 0 and reach count, so triangles behind
                            // the origin or past the reach never win.
                            if (h >= 0f && h <= reach && h < best) best = h;
                        }
                    }
                }
                return best;
            }
        }

        // One growth piece as it is still loose, private to the grower's
        // build and the rolls between them, so a single item's sinking
        // never repaths a whole wall.
        internal sealed class GrowthProto
        {
            /// <summary>
            /// V, N and U are parallel vertex lists filled only by Add; T and T2 are two separate
            /// triangle index lists chosen by the second flag.
            /// </summary>
            internal readonly List<Vector3> V = new List<Vector3>();
            internal readonly List<Vector3> N = new List<Vector3>();
            internal readonly List<Vector2> U = new List<Vector2>();
            internal readonly List<int> T = new List<int>();
            internal readonly List<int> T2 = new List<int>();
            /// <summary>
            /// Triangle count over both index lists together.
            /// </summary>
            internal int Tris { get { return (T.Count + T2.Count) / 3; } }

            internal int Add(Vector3 p, Vector3 n, float u, float v)
            {
                V.Add(p);
                // Normals are stored unit length; a near-zero normal falls back to up rather than
                // normalizing to a zero or unstable vector.
                N.Add(n.sqrMagnitude > 1e-10f ? n.normalized : Vector3.up);
                U.Add(new Vector2(u, v));
                // Returns the new vertex's index, which the Tri calls use.
                return V.Count - 1;
            }

            internal void Tri(bool second, int a, int b, int c)
            {
                List<int> t = second ? T2 : T;
                t.Add(a); t.Add(b); t.Add(c);
            }

            // A winding with foreign faces puts lit backs on the reef,
            // cube boxes and fans with no far side, so every piece is
            // wound against its own hull's outward direction by
            // construction rather than by the shared quad table.
            internal void TriOut(bool second, int a, int b, int c, Vector3 outward)
            {
                // The face normal from (b - a) × (c - a) is compared with outward; if they point
                // apart, b and c are swapped so the face turns outward. A degenerate triangle
                // gives a zero dot and keeps its order.
                if (Vector3.Dot(Vector3.Cross(V[b] - V[a], V[c] - V[a]),
                    outward) >= 0f)
                {
                    Tri(second, a, b, c);
                }
                else
                {
                    Tri(second, a, c, b);
                }
            }
        }

        /// <summary>
        /// One rock jut on a canyon wall; High and Low derive vertical clearances from its rise,
        /// tilt and thickness.
        /// </summary>
        internal struct CanyonJut
        {
            internal int Wall;
            internal CanyonJutKind Kind;
            internal float X, Top;
            internal float Half, Reach, Thick;
            internal float Tip;
            internal float TipAt;
            internal float Rise;
            internal float Tilt;
            internal float Point;
            internal float Base;
            internal bool Seat;
            internal float SeatX, SeatV;
            internal Vector3 SeatAt;
            internal uint Seed;
            internal Bounds Box;

            internal float High
            {
                get
                {
                    // Clearance above the jut: any positive Rise plus the height gained by tilting
                    // across Half, plus 1.5. Rise 2, Tilt 0.1 and Half 5 give 2 + 0.5 + 1.5 = 4.
                    float over = Mathf.Max(0f, Rise) + Mathf.Abs(Tilt) * Half;
                    return over + 1.5f;
                }
            }

            internal float Low
            {
                get
                {
                    // Depth below is the larger of Thick and a downward Rise plus Tip; Thick 1.2,
                    // Rise -1 and Tip 0.8 give max(1.2, 1.8) = 1.8.
                    var drop = Mathf.Max(Thick, Mathf.Max(0f, -Rise) + Tip);
                    float over = drop + Mathf.Abs(Tilt) * Half;
                    // Tilt is added as in High, then margins of 1.6 and 1.5; the example goes on
                    // to 1.8 + 0.5 + 3.1 = 5.4.
                    return over + 1.6f + 1.5f;
                }
            }
        }
        /// <summary>
        /// A school anchored at Source within Radius; Fit starts at 1 and can be lowered by
        /// whatever code scales the school.
        /// </summary>
        internal sealed class AirSchool
        {
            internal Vector3 Source;
            internal float Radius;
            internal int Count;
            internal int Turn;
            internal uint Seed;
            internal int State;
            internal Vector3 Shift;
            internal Vector3[] Push;
            internal float Fit = 1f;
        }

        internal sealed class CanyonRegion
        {
            internal int Index;
            internal bool Box;
            internal int Tx, Tz;
            internal Vector3 Min, Max;
            /// <summary>
            /// Boxes inside this region that the region's builder leaves out; the builder fills
            /// this list in place.
            /// </summary>
            internal readonly List<Bounds> Skip = new List<Bounds>();
            internal float Step;
            internal float StepY;
            internal bool Far;
        }

        /// <summary>
        /// One built chunk of canyon mesh, split into rock and sand parts and tied to the region it
        /// came from.
        /// </summary>
        internal sealed class CanyonPiece
        {
            internal readonly List<Vector3> V = new List<Vector3>();
            internal readonly List<int> T = new List<int>();
            internal readonly CavePart Rock = new CavePart();
            internal readonly CavePart Sand = new CavePart();
            internal CanyonRegion Region;
            /// <summary>
            /// Counts only the Rock and Sand index lists; the piece's own T list does not enter
            /// this total.
            /// </summary>
            internal int Triangles { get { return Rock.T.Count / 3 + Sand.T.Count / 3; } }
        }

        /// <summary>
        /// Whole-canyon description: span and depth values, band tables and every feature list the
        /// canyon builders fill.
        /// </summary>
        internal sealed class Canyon
        {
            internal float Zc, Zn, Zf, Width, XEnd, LipY, FloorBottom;
            internal int FlowDir;
            /// <summary>
            /// Floor limits are fixed offsets from FloorBottom; FloorBottom -40 gives FloorLow -58
            /// and FloorHigh -24.
            /// </summary>
            internal float FloorLow { get { return FloorBottom - 18f; } }
            internal float FloorHigh { get { return FloorBottom + 16f; } }
            internal int Percent;
            internal uint Seed;
            internal float[] BandY;
            internal float[] BandOff;
            internal float[] BandCut;
            internal float RouteA, RouteB;
            internal int Relaxed, SpringRelaxed;
            internal CanyonWreck Wreck;
            internal CanyonArch Arch;
            internal CanyonArch Hoop;
            internal CanyonWhale Whale;
            internal CanyonHull Hull;
            internal CanyonChain Chain;
            internal Layout Lay;
            internal readonly List<CanyonLedge> Ledges = new List<CanyonLedge>();
            internal readonly List<CanyonRope> Ropes = new List<CanyonRope>();
            internal readonly List<CanyonCave> Caves = new List<CanyonCave>();
            internal readonly List<CanyonSlot> Slots = new List<CanyonSlot>();
            internal readonly List<CanyonBell> Bells = new List<CanyonBell>();
            internal readonly List<CanyonPillar> Pillars = new List<CanyonPillar>();
            internal readonly List<CanyonBoulder> Boulders =
                new List<CanyonBoulder>();
            internal readonly List<CanyonSpire> Spires =
                new List<CanyonSpire>();
            internal readonly List<CanyonBulge> Bulges =
                new List<CanyonBulge>();
            internal readonly List<CanyonJut> Juts = new List<CanyonJut>();
            internal readonly List<CanyonCalm> Calm =
                new List<CanyonCalm>();
            // The measured footprint of the island's organism pieces
            // that stand off a chunk's own bounds on the river, the
            // arches, the wreck and the hull, so no region that one of
            // them reaches into is taken as a proven skip.
            internal readonly List<Bounds> Detail = new List<Bounds>();

        }

        internal sealed partial class CanyonProbe
        {
            /// <summary>
            /// Handles shared by the probe's other partial parts: the canyon, its layout, the
            /// height field and a 2D hole mask.
            /// </summary>
            internal Canyon C;
            internal Layout Lay;
            internal FinalAscentExitLip.Field F;
            internal bool[,] Hole;
            internal bool Arch, Hoop;
        }

        /// <summary>
        /// Adds one keep rectangle on a wall, spanning x0..x1 and y0..y1 in the wall's own
        /// coordinates, to the caller's scope list.
        /// </summary>
        private static void AddJutKeep(int wall, float x0, float x1,
            float y0, float y1, ref JutKeepScope a)
        {
            a.keep.Add(new CanyonJutKeep{
                Wall = wall, X0 = x0, X1 = x1, Y0 = y0, Y1 = y1});
        }

        /// <summary>
        /// Walks q along dir in 0.2 steps, at most BoulderTris steps, until it is clear enough;
        /// dir's length scales each step.
        /// </summary>
        private static Vector3 StepClear(Vector3 q, Vector3 dir, float clear, ref SolidScope a)
        {
            for (int i = 0; i < BoulderTris; i++)
            {
                // Clear means CanyonSolid at q is below -clear and, 0.4 to each side along x,
                // below -clear/2, so a point wedged in a thin gap keeps moving.
                if (CanyonSolid(a.p, q.x, q.y, q.z) < -clear &&
                    CanyonSolid(a.p, q.x - 0.4f, q.y, q.z) < -0.5f * clear &&
                    CanyonSolid(a.p, q.x + 0.4f, q.y, q.z) < -0.5f * clear) break;
                q += dir * 0.2f;
            }
            // When no step passes the test, the point after the last step is returned unchanged,
            // and callers get no failure signal.
            return q;
        }

        /// <summary>
        /// ANDs a clearance test for every spot into b.decor, so one failing spot leaves it false;
        /// an empty list leaves it unchanged.
        /// </summary>
        private static void CheckSpots(List<FloorSpot> list, bool disc,
            ref DecorVerdict b, ref DecorCanyon a)
        {
            foreach (FloorSpot s in list)
            {
                // Needs CanyonD at the spot to reach 3, plus the spot's R for discs, minus
                // PuffPoint; a disc with R 2 needs 5 - PuffPoint. The non-short-circuit & still
                // evaluates CanyonD for every spot.
                b.decor = b.decor & CanyonD(a.c, s.X, s.Z) >= 3f + (disc ? s.R : 0f) - PuffPoint;
            }
        }

        // Binned by world cell of the same size at build time, so
        // the scan only tests nearby records instead of the whole
        // island for every probe point.
        private static void AddDecor(float x, float z, float keep,
            float top, ref DecorGridScope lay)
        {
            // The record is written into every 32-unit cell its square of half-size keep touches;
            // x 30 with keep 5 spans FloorToInt(25/32) = 0 to FloorToInt(35/32) = 1, so two
            // columns. A negative keep leaves the loop empty.
            for (int ix = Mathf.FloorToInt((x - keep) / 32f);
                ix <= Mathf.FloorToInt((x + keep) / 32f); ix++)
            for (int iz = Mathf.FloorToInt((z - keep) / 32f);
                iz <= Mathf.FloorToInt((z + keep) / 32f); iz++)
            {
                long k = DecorKey(ix, iz);
                List<Vector4> list;
                if (!lay.grid.TryGetValue(k, out list))
                {
                    list = new List<Vector4>();
                    lay.grid[k] = list;
                }
                // Each copy stores (x, z, keep, top), so a lookup in any one cell has the whole
                // record without going back to a source list.
                list.Add(new Vector4(x, z, keep, top));
            }
        }

        /// <summary>
        /// The island's full layout: world extents, every placed feature list and the lookup tables
        /// derived from them.
        /// </summary>
        internal sealed class Layout
        {
            internal Canyon Canyon;
            /// <summary>
            /// End of the field, taken as the layout's Shift plus the shared ApronEnd.
            /// </summary>
            internal float FieldEnd { get { return Shift + ApronEnd; } }
            internal Vector2 Statue;
            internal float Shift;
            internal float BasinEnd;
            /// <summary>
            /// Basin length from the shared BasinFrom to this layout's BasinEnd; it is negative if
            /// BasinEnd lies before BasinFrom.
            /// </summary>
            internal float Basin { get { return BasinEnd - BasinFrom; } }
            internal int CaveSections;
            internal int CaveReefRolls, CaveIslandRolls;
            internal List<CoralHead> CoralHeadsKept;
            internal BedAhead[] BedsAhead;
            internal uint Seed;
            internal readonly List<Cave> Caves = new List<Cave>();
            internal readonly List<CoralPatch> CoralPatches =
                new List<CoralPatch>();
            internal readonly List<CoralReef> Reefs =
                new List<CoralReef>();
            internal readonly List<CoralPiece> ReefTufts =
                new List<CoralPiece>();
            internal readonly List<Island> Islands =
                new List<Island>();
            internal readonly List<Dam> Dams = new List<Dam>();
            internal readonly List<Piece> Pieces = new List<Piece>();
            internal readonly List<Treasure> Treasures =
                new List<Treasure>();
            internal readonly List<Bridge> Bridges =
                new List<Bridge>();
            internal readonly List<Vector3> Drift =
                new List<Vector3>();
            internal FinalAscentGrow.RestIsland Rest;
            internal List<int>[] Buckets, DamBuckets;
            internal readonly List<Landmark> Arches =
                new List<Landmark>();
            internal readonly List<Landmark> Camps =
                new List<Landmark>();
            internal readonly List<Landmark> Shelters =
                new List<Landmark>();
            internal readonly List<Vector2> CastawayBags =
                new List<Vector2>();
            internal readonly List<Landmark> Capybaras =
                new List<Landmark>();
            internal readonly List<Serpent> Serpents =
                new List<Serpent>();
            internal readonly List<JunglePlant> Jungle =
                new List<JunglePlant>();
            /// <summary>
            /// Both start at -1, an index no list can hold, until the builders set them.
            /// </summary>
            internal int Mole = -1, Cove = -1;
            internal int[] Kits;
            internal int WantLarge, WantSmall;
            internal int PlacedLarge, PlacedSmall;
            internal IslandRole[] Roles;
            internal bool[] Tropic;
            internal readonly List<Vector3> KeepOff =
                new List<Vector3>();
            internal readonly List<SeaFind> Finds =
                new List<SeaFind>();
            internal readonly List<Overhang> Overhangs =
                new List<Overhang>();
            internal readonly List<FloorSpot> Dollars =
                new List<FloorSpot>();
            internal readonly List<Creek> Creeks =
                new List<Creek>();
            internal int Percent;
            internal readonly List<FloorSpot> Corals =
                new List<FloorSpot>();
            internal readonly List<FloorSpot> Gardens =
                new List<FloorSpot>();
            internal readonly List<FloorSpot> Ruins =
                new List<FloorSpot>();
            internal readonly List<FloorSpot> Meadows =
                new List<FloorSpot>();
            internal readonly List<FloorSpot> Banks =
                new List<FloorSpot>();
            internal readonly List<FloorSpot> Kelp =
                new List<FloorSpot>();
            internal readonly List<FloorSpot> Springs =
                new List<FloorSpot>();
            internal readonly List<FloorSpot> Stars =
                new List<FloorSpot>();
            internal readonly List<FloorSpot> Nests =
                new List<FloorSpot>();
            internal readonly List<FloorSpot> Skulls =
                new List<FloorSpot>();
            internal readonly List<Piece> Debris =
                new List<Piece>();
            internal readonly List<FloorSpot> Scatter =
                new List<FloorSpot>();
            /// <summary>
            /// Starts at -1 and DecorGrid starts null; the grid is only there once some builder
            /// fills it.
            /// </summary>
            internal int DecorGridCount = -1;
            internal Dictionary<long, List<Vector4>> DecorGrid;
            internal readonly List<int> Pools = new List<int>();
            internal readonly List<Vector3> FloorDiscs =
                new List<Vector3>();
        }

        /// <summary>
        /// One deep-water creature: where it lives, how far and fast it roams, and per-frame push,
        /// hide and calm values.
        /// </summary>
        internal sealed class DeepDweller
        {
            internal DeepKind Kind;
            /// <summary>
            /// Spring starts at -1, which matches no index.
            /// </summary>
            internal int Index, Spring = -1;
            internal Vector3 Home;
            internal float Size, Yaw, Range, Speed, Lift;
            internal uint Seed;
            internal int Hue;
            internal Vector3 Push;
            internal float Hide;
            internal float Calm;
            /// <summary>
            /// Starts with a NaN x, so comparing it with any real position finds them different.
            /// </summary>
            internal Vector3 ProbedAt = new Vector3(float.NaN, 0, 0);
            internal float Ground;
        }

        internal sealed class GardenStats
        {
            /// <summary>
            /// Four counters per array, indexed 0..3.
            /// </summary>
            internal readonly int[] Band = new int[4], Flats = new int[4];
            internal float AreaBand, AreaFlats;
        }

        internal struct Growth
        {
            internal GrowthKind Kind;
            internal Vector3 At, N, Up, Fwd;
            internal float Scale, Sink;
            internal int Look, Variant;
            internal bool Wall;
            internal int On, Tile;
            /// <summary>
            /// Point on the growth's surface, shifted Sink along Up from At; At y 10 with Up (0, 1,
            /// 0) and Sink -0.3 gives y 9.7.
            /// </summary>
            internal Vector3 Surface { get { return At + Up * Sink; } }
        }

        internal struct LookHue
        {
            internal string Name;
            internal Vector3 Shallow, Deep, Absorb;
            /// <summary>
            /// Stores the name and the three colour vectors as passed, with no scaling or checks.
            /// </summary>
            internal LookHue(string name, Vector3 shallow, Vector3 deep, Vector3 absorb)
            {
                Name = name;
                Shallow = shallow;
                Deep = deep;
                Absorb = absorb;
            }
        }
    }
}
