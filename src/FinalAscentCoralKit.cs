/*
 * Builds a fixed catalogue of procedural coral meshes, each variant grown from a seed that depends
 * only on its index. Build maps an index to a kind and variant, runs that kind's profile to get
 * three Raw meshes (detailed, distant, and a collider or null), then Normalise scales all three
 * together to unit height. The static constructor builds every variant once just to record
 * Metrics. Make later builds again on demand and turns the Raws into cached Unity meshes. Warm
 * builds all variants and bakes the colliders. All angles go through Trig and the shared Circle
 * tables, and KitSelfTest rebuilds everything to check repeatability, shape and triangle budgets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    // Procedural coral meshes: one seeded instance of every shipped variant, each with a detailed
    // mesh, a distant mesh and, for the kinds that have one, a collider mesh.
    internal static class FinalAscentCoralKit
    {
        /// <summary>
        /// Prefix on the summary line that Warm logs.
        /// </summary>
        private const string Tag = "[FinalAscent]";

        /// <summary>
        /// Equals the sum of VariantsOf (7+4+5+5+3+5+4+3+2 = 38) and sizes every per-variant cache
        /// array.
        /// </summary>
        internal const int Variants = 38;

        /// <summary>Variants per kind, in CoralKind order: indexed straight off it.</summary>
        internal static readonly int[] VariantsOf = { 7, 4, 5, 5, 3, 5, 4, 3, 2 };
        /// <summary>
        /// Running sum of VariantsOf: the third kind starts at 7 + 4 = 11. It must be extended in
        /// step with VariantsOf whenever a kind gains variants.
        /// </summary>
        private static readonly int[] FirstOf = { 0, 7, 11, 16, 21, 24, 29, 33, 36 };

        // Per-kind triangle budgets for the detailed mesh, the distant mesh and the collider.
        private static readonly int[] Budget0 = { 1400, 900, 900, 2700, 1000, 900, 800, 500, 400 };
        /// <summary>
        /// KitSelfTest also requires each variant's distant count to stay within 35% of its
        /// detailed count.
        /// </summary>
        private static readonly int[] Budget1 = { 360, 260, 260, 320, 260, 260, 220, 160, 130 };
        /// <summary>
        /// A zero entry marks a kind that builds no collider. Make and KitSelfTest both rely on
        /// this, and Staghorn reads its own entry to stop adding collider tubes.
        /// </summary>
        private static readonly int[] BudgetC = { 120, 64, 48, 100, 80, 120, 80, 0, 0 };

        /// <summary>Largest bounding radius each kind may come out at, in units of its height.</summary>
        private static readonly float[] RadiusMost =
            { 0.80f, 0.85f, 0.70f, 1.95f, 2.30f, BarrelRadius, 0.55f, 0.70f, 0.35f };

        /// <summary>
        /// BarrelRadius is also the middle sample of T06 and a band-width factor in BrainValley.
        /// FanThick is the fan thickness limit in Normalise and also the thickest staghorn and bush
        /// stem radius.
        /// </summary>
        private const float BarrelRadius = 0.6f, FanThick = 0.075f;
        /// <summary>
        /// Matches the literal seven bands that BrainValley lays up the dome.
        /// </summary>
        internal const int BrainBands = 7;
        private const float BrainDepth = 0.07f, BrainValleyShare = 0.42f;
        /// <summary>
        /// SpongeHollow is the share of a hollow sponge's length its cavity sinks. SpongeFloor is
        /// the floor ring's share of R0, and it is also the half-width of the fan ellipse in
        /// FanOutside.
        /// </summary>
        private const float SpongeHollow = 0.55f, SpongeFloor = 0.65f;
        /// <summary>
        /// Applied in build units, before Normalise rescales positions; the UVs are not rescaled
        /// with them.
        /// </summary>
        private const float UvTile = 0.5f;   // metres per texture tile
        /// <summary>
        /// Warm passes these options to Physics.BakeMesh. The field is internal so other code
        /// cooking these colliders can use the same options.
        /// </summary>
        internal const MeshColliderCookingOptions CoralCooking =
            MeshColliderCookingOptions.CookForFasterSimulation | MeshColliderCookingOptions.EnableMeshCleaning |
            MeshColliderCookingOptions.WeldColocatedVertices | MeshColliderCookingOptions.UseFastMidphase;
        private const double Pi = 3.141592653589793;
        private const double TauD = 2.0 * Pi;
        /// <summary>
        /// DegRad converts the degree ranges drawn from Dice into radians.
        /// </summary>
        private const float Tau = (float)TauD, DegRad = Mathf.PI / 180f;

        /// <summary>
        /// A branch segment: a curve from S through control point M to E, radius R0 at S and R1 at
        /// E. Depth is its branching level, and Parent is its index in the limb list, or -1. Free
        /// stays true until a child is grown from it.
        /// </summary>
        private sealed class Limb
        {
            internal Vector3 S, M, E;
            internal float R0, R1;
            internal int Depth, Parent = -1;
            internal bool Free = true;
            /// <summary>
            /// Chord length rather than curve length; children are sized from it.
            /// </summary>
            internal float Length => (E - S).magnitude;
            // Quadratic Bezier through S, M, E.
            internal Vector3 At(float t)
            {
                // At t = 0.5 the weights are 0.25, 0.5 and 0.25, so the curve sits halfway between
                // M and the chord midpoint.
                float u = 1f - t;
                return S * (u * u) + M * (2f * u * t) + E * (t * t);
            }
            /// <summary>
            /// The curve's tangent at t = 1 points along E - M. When M coincides with E, the chord
            /// direction is used instead.
            /// </summary>
            internal Vector3 EndDir => (E - M).sqrMagnitude > 1e-10f ? (E - M).normalized : (E - S).normalized;
        }

        /// <summary>
        /// CPU copies of a render mesh, kept because Finish frees the mesh's own copy. Holds
        /// positions, welded normals, uv0 and one index array per submesh.
        /// </summary>
        internal sealed class Baked
        {
            internal Vector3[] V, N;
            internal Vector2[] U;
            internal int[][] Sub;
        }

        /// <summary>
        /// A mesh under construction. V and U stay parallel because Add always appends to both.
        /// Triangles go to Body or Tips, which become submesh 0 and 1 of the detailed mesh.
        /// </summary>
        internal sealed class Raw
        {
            internal readonly List<Vector3> V = new List<Vector3>();
            internal readonly List<Vector2> U = new List<Vector2>();
            internal readonly List<int> Body = new List<int>(), Tips = new List<int>();
            /// <summary>
            /// Counts triangles from both index lists.
            /// </summary>
            internal int Tris => (Body.Count + Tips.Count) / 3;
            /// <summary>
            /// Returns the new vertex's index so callers can use it as an apex or centre.
            /// </summary>
            internal int Add(Vector3 p, float u, float v) { V.Add(p); U.Add(new Vector2(u, v)); return V.Count - 1; }
            internal void Tri(bool tips, int a, int b, int c) { (tips ? Tips : Body).Add(a); (tips ? Tips : Body).Add(b); (tips ? Tips : Body).Add(c); }
            // Wound to face outward.
            internal void TriOut(bool tips, int a, int b, int c, Vector3 outward)
            {
                // Keeps a, b, c when the cross-product normal points along outward, otherwise
                // swaps b and c. A zero dot, as from a degenerate triangle, keeps the given order.
                if (Vector3.Dot(Vector3.Cross(V[b] - V[a], V[c] - V[a]), outward) >= 0f) Tri(tips, a, b, c);
                else Tri(tips, a, c, b);
            }
        }

        /// <summary>
        /// Radius is the horizontal extent rounded up to 1/64, PlateTop a characteristic top
        /// height, and Tris0, Tris1, TrisCol the triangle counts of the three meshes.
        /// </summary>
        internal struct Metric { internal float Radius, PlateTop; internal int Tris0, Tris1, TrisCol; }

        /// <summary>
        /// The k-th draw is Roll(seed, k) with no other state, so the same seed and call order give
        /// the same numbers. Adding, removing or reordering any Next call shifts every later draw
        /// and changes the mesh.
        /// </summary>
        private sealed class Dice
        {
            private readonly uint _seed; private int _k;
            internal Dice(uint seed) { _seed = seed; }
            /// <summary>
            /// Pre-increment: the first draw uses k = 1.
            /// </summary>
            internal float Next() => FinalAscentSummitScree.Roll(_seed, ++_k);
            /// <summary>
            /// Linear map from Next: a Next of 0.5 turns Range(0.9f, 1.1f) into 1.0.
            /// </summary>
            internal float Range(float a, float b) => a + (b - a) * Next();
        }

        /// <summary>
        /// Filled once by the static constructor and read by MetricOf, Radius, Warm and
        /// KitSelfTest.
        /// </summary>
        private static readonly Metric[] Metrics = new Metric[Variants];

        // --- Trig: a fixed series so every platform builds bit-identical meshes.
        internal static void Trig(double a, out double s, out double c)
        {
            // Wraps the angle into [-Pi, Pi) so the series converges well: for a = 4, floor((4 +
            // Pi) / TauD) = 1, giving a ≈ -2.2832.
            a -= TauD * Math.Floor((a + Pi) / TauD);
            double a2 = a * a;
            // Taylor series for sine through the a^15 term in nested form; each divisor is the
            // product of the next two factorial factors (2·3, 4·5, ...).
            s = a * (1.0 - a2 / 6.0 * (1.0 - a2 / 20.0 * (1.0 - a2 / 42.0 * (1.0 - a2 / 72.0 * (1.0 - a2 / 110.0 * (1.0 - a2 / 156.0 * (1.0 - a2 / 210.0)))))));
            // Cosine series the same way, through the a^16 term.
            c = 1.0 - a2 / 2.0 * (1.0 - a2 / 12.0 * (1.0 - a2 / 30.0 * (1.0 - a2 / 56.0 * (1.0 - a2 / 90.0 * (1.0 - a2 / 132.0 * (1.0 - a2 / 182.0 * (1.0 - a2 / 240.0)))))));
        }
        /// <summary>
        /// Tables cached per side count. An entry is always written to both dictionaries together.
        /// </summary>
        private static readonly Dictionary<int, float[]> CircleCos = new Dictionary<int, float[]>(), CircleSin = new Dictionary<int, float[]>();
        /// <summary>
        /// Both caches are read and written only while holding this lock.
        /// </summary>
        private static readonly object CircleLock = new object();
        /// <summary>
        /// Returns cos and sin of 2πi/n for i in 0..n-1. The arrays are shared with every later
        /// caller, so callers only read them.
        /// </summary>
        private static void Circle(int n, out float[] cos, out float[] sin)
        {
            lock (CircleLock)
            {
                // A hit here implies CircleSin holds the same key, because both entries are
                // written in one step below.
                if (!CircleCos.TryGetValue(n, out cos))
                {
                    cos = new float[n]; sin = new float[n];
                    for (int i = 0; i < n; i++) { Trig(TauD * i / n, out double s, out double c); cos[i] = (float)c; sin[i] = (float)s; }
                    CircleCos[n] = cos; CircleSin[n] = sin;
                }
                else sin = CircleSin[n];
            }
        }
        /// <summary>
        /// Horizontal unit vector turning from +x toward +z: 0 gives (1, 0, 0), π/2 gives about (0,
        /// 0, 1).
        /// </summary>
        private static Vector3 Dir(float radians) { Trig(radians, out double s, out double c); return new Vector3((float)c, 0f, (float)s); }
        /// <summary>
        /// Rodrigues' rotation of v about axis; axis must be unit length for the result to keep v's
        /// length.
        /// </summary>
        private static Vector3 Rotate(Vector3 v, Vector3 axis, float radians)
        {
            Trig(radians, out double s, out double c);
            float co = (float)c, si = (float)s;
            return v * co + Vector3.Cross(axis, v) * si + axis * (Vector3.Dot(axis, v) * (1f - co));
        }
        /// <summary>
        /// Any unit vector perpendicular to t. It crosses with right instead of up when t is near
        /// vertical so the cross product does not vanish. t must be non-zero.
        /// </summary>
        private static Vector3 Perp(Vector3 t) => Vector3.Cross(t, Mathf.Abs(t.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
        /// <summary>
        /// Gram-Schmidt frame around tangent t, which must be unit: n is hint with its component
        /// along t removed.
        /// </summary>
        private static void Frame(Vector3 t, Vector3 hint, out Vector3 n, out Vector3 b)
        {
            n = hint - t * Vector3.Dot(hint, t);
            // If hint is parallel to t, nothing is left after the removal, so any perpendicular is
            // taken.
            if (n.sqrMagnitude < 1e-8f) n = Perp(t);
            n.Normalize();
            b = Vector3.Cross(t, n);                                          // unit, right-handed with t
        }

        // One limb of a stem family, its midpoint bent off the chord.
        private static Limb MakeLimb(Dice d, Vector3 start, Vector3 dir, float length, float r0,
                                     float r1, int depth, int parent, float bend)
        {
            // The end lies on the straight chord. tilt is a perpendicular spun a random angle
            // about dir. The tilt draw comes before the bend draw, and that order fixes the seed
            // sequence.
            Vector3 end = start + dir * length, tilt = Rotate(Perp(dir), dir, d.Next() * Tau);
            // M moves off the chord midpoint by up to ±bend × length: a bend of 0.08 on a 0.42
            // limb gives at most 0.0336.
            return new Limb { S = start, E = end, M = (start + end) * 0.5f + tilt * (bend * (2f * d.Next() - 1f) * length), R0 = r0, R1 = r1, Depth = depth, Parent = parent };
        }

        // --- Ring primitives.
        private static int Ring(Raw raw, Vector3 c, Vector3 n, Vector3 b, float r, int sides, float v)
        {
            // Writes sides + 1 vertices. The last repeats the first position with u = reps so the
            // texture wraps without a seam. Returns the first vertex's index.
            Circle(sides, out float[] cs, out float[] sn);
            int first = raw.V.Count;
            // Whole texture repeats around the circumference, at least 1. r = 0.35 gives
            // 2π·0.35/0.5 ≈ 4.40, so 4; r = 0.1 gives 1.26, so 1.
            float reps = Mathf.Max(1f, Mathf.Round(Tau * r / UvTile));
            for (int i = 0; i <= sides; i++)
            {
                int k = i == sides ? 0 : i;
                raw.Add(c + (n * cs[k] + b * sn[k]) * r, reps * i / sides, v);
            }
            return first;
        }
        /// <summary>A horizontal elliptic ring, optionally lobed.</summary>
        private static int RingXZ(Raw raw, Vector3 c, float rx, float rz, int sides, float v, float[] lobe = null)
        {
            Circle(sides, out float[] cs, out float[] sn);
            int first = raw.V.Count;
            // Approximates the ellipse's circumference as π(rx + rz) for the repeat count.
            float reps = Mathf.Max(1f, Mathf.Round(Mathf.PI * (rx + rz) / UvTile));
            for (int i = 0; i <= sides; i++)
            {
                int k = i == sides ? 0 : i;
                // lobe, if given, scales each spoke's radius and must hold at least sides entries.
                float amp = lobe != null ? lobe[k] : 1f;
                // z is negated, so vertex order runs from +x toward -z, opposite to Ring's with an
                // up-facing frame.
                raw.Add(c + new Vector3(rx * cs[k] * amp, 0f, -rz * sn[k] * amp), reps * i / sides, v);
            }
            return first;
        }
        /// <summary>
        /// Joins two rings built with the same side count (sides + 1 vertices each), two triangles
        /// per quad. flip reverses the winding of both.
        /// </summary>
        private static void Stitch(Raw raw, int a, int b, int sides, bool tips, bool flip)
        {
            for (int i = 0; i < sides; i++)
            {
                int c = a + i, e = a + i + 1, f = b + i, g = b + i + 1;
                if (!flip) { raw.Tri(tips, c, e, f); raw.Tri(tips, e, g, f); }
                else { raw.Tri(tips, c, f, e); raw.Tri(tips, e, f, g); }
            }
        }
        /// <summary>
        /// Closes a ring to one apex vertex, one triangle per side.
        /// </summary>
        private static void Fan(Raw raw, int ring, int apex, int sides, bool tips, bool flip)
        {
            for (int i = 0; i < sides; i++)
                if (!flip) raw.Tri(tips, ring + i, ring + i + 1, apex);
                else raw.Tri(tips, ring + i, apex, ring + i + 1);
        }
        // n-2 triangles over an open ring.
        private static void Lid(Raw raw, int ring, int sides, bool tips, bool flip)
        {
            // Fans around the ring's first vertex using only its first sides vertices: 6 sides
            // give 4 triangles. The seam duplicate is never used.
            for (int i = 1; i + 1 < sides; i++)
                if (!flip) raw.Tri(tips, ring, ring + i, ring + i + 1);
                else raw.Tri(tips, ring, ring + i + 1, ring + i);
        }
        /// <summary>
        /// End styles for Tube: none, cone, knob, hemisphere, flat lid.
        /// </summary>
        private const int CapNone = 0, CapApex = 1, CapRound = 2, CapHemi = 3, CapFlat = 4;
        /// <summary>
        /// Sample positions along a limb: ends only, ends plus 0.6, ends plus the middle.
        /// </summary>
        private static readonly float[] T01 = { 0f, 1f }, T06 = { 0f, BarrelRadius, 1f }, T05 = { 0f, 0.5f, 1f };

        // A tube along a limb, one ring per sample, its frame carried from ring to ring.
        private static void Tube(Raw raw, Limb limb, float[] ts, int sides, int tipsFrom, int cap,
                                  bool capTips, Vector3 hint, float bulb = 1f, bool startLid = false,
                                  float radiusScale = 1f, bool straight = false)
        {
            // One ring per entry of ts. With a single sample the difference below is zero and the
            // chord direction is used.
            int m = ts.Length;
            Vector3[] c = new Vector3[m];
            // straight places rings on the chord and ignores M.
            for (int i = 0; i < m; i++) c[i] = straight ? Vector3.Lerp(limb.S, limb.E, ts[i]) : limb.At(ts[i]);
            // Each ring's normal becomes the hint for the next frame, so the frame is carried
            // along the curve and the rings do not twist.
            Vector3 carry = hint, tangent = Vector3.up, n = Vector3.right, b = Vector3.forward;
            int head = -1, prev = -1;
            float wrap = 0f, r = 0f;
            for (int i = 0; i < m; i++)
            {
                // Central difference for the tangent; one-sided at the first and last samples.
                Vector3 e = c[Mathf.Min(m - 1, i + 1)] - c[Mathf.Max(0, i - 1)];
                tangent = e.sqrMagnitude > 1e-12f ? e.normalized : (limb.E - limb.S).normalized;
                Frame(tangent, carry, out n, out b);
                carry = n;
                // v accumulates arc length in tiles, so texture stretches with the tube.
                if (i > 0) wrap += (c[i] - c[i - 1]).magnitude / UvTile;
                // Radius interpolated by the sample's t, then scaled.
                r = Mathf.Lerp(limb.R0, limb.R1, ts[i]) * radiusScale;
                int ring = Ring(raw, c[i], n, b, r, sides, wrap);
                if (head < 0) head = ring;
                // The strip from sample i-1 to i goes to Tips when i-1 ≥ tipsFrom. With T06 and
                // tipsFrom 1, the 0→0.6 strip is body and 0.6→1 is tips; 99 keeps everything body,
                // 0 puts everything in tips.
                if (prev >= 0) Stitch(raw, prev, ring, sides, i - 1 >= tipsFrom, false);
                prev = ring;
            }
            // The cap uses the last ring's frame and radius, so it must come after the loop.
            Cap(raw, prev, c[m - 1], tangent, n, b, r, sides, cap, capTips, wrap, bulb);
            // Closes the base ring facing opposite to an end lid. It goes to tips only when the
            // first strip does.
            if (startLid) Lid(raw, head, sides, tipsFrom <= 0, true);
        }
        private static void Cap(Raw raw, int ring, Vector3 end, Vector3 t, Vector3 n, Vector3 b,
                                float r, int sides, int cap, bool tips, float v, float bulb)
        {
            switch (cap)
            {
                case CapNone: break;
                // Cone tip 0.35 r beyond the end.
                case CapApex: Fan(raw, ring, raw.Add(end + t * (0.35f * r), 0f, v + 0.35f * r / UvTile), sides, tips, false); break;
                case CapRound:
                {
                    // One ring 0.5 r·bulb out at radius 0.85 r·bulb, then the apex at r·bulb. A
                    // bulb of 1.15 makes that ring 0.9775 r, a knob about as wide as the tube.
                    int dome = Ring(raw, end + t * (0.5f * r * bulb), n, b, 0.85f * r * bulb, sides, v + 0.5f * r / UvTile);
                    Stitch(raw, ring, dome, sides, tips, false);
                    Fan(raw, dome, raw.Add(end + t * (r * bulb), 0f, v + r / UvTile), sides, tips, false);
                    break;
                }
                case CapHemi:
                {
                    // Rings at the cosines and sines of 30° and 60° (0.5/0.866 and 0.866/0.5)
                    // approximate a hemisphere of radius r.
                    int mid = Ring(raw, end + t * (0.5f * r), n, b, 0.866f * r, sides, v + 0.5f * r / UvTile);
                    int dome = Ring(raw, end + t * (0.866f * r), n, b, 0.5f * r, sides, v + 0.866f * r / UvTile);
                    Stitch(raw, ring, mid, sides, tips, false);
                    Stitch(raw, mid, dome, sides, tips, false);
                    Fan(raw, dome, raw.Add(end + t * r, 0f, v + r / UvTile), sides, tips, false);
                    break;
                }
                case CapFlat: Lid(raw, ring, sides, tips, false); break;
            }
        }
        // A planted dome over y >= 0: rings climb to the apex as sin/cos, flattened toward the top.
        private static void Dome(Raw raw, Vector3 c, float rx, float rz, float h, int around, int rings, bool tips, float flat = 0.5f)
        {
            int prev = -1;
            for (int a = 0; a < rings; a++)
            {
                // a/rings never reaches 1, so the rings stop below the top and the apex is closed
                // by the Fan after the loop.
                Trig(0.5 * Math.PI * a / rings, out double s, out double co);
                // Blends cos with its square root to fill the shoulders. flat 0.5, ring 1 of 4
                // (22.5°): x = 0.5·0.924 + 0.5·0.961 ≈ 0.942, y = 0.5·0.383 + 0.5·0.619 ≈ 0.501.
                float x = (1f - flat) * (float)co + flat * Mathf.Sqrt((float)co);
                float y = (1f - flat) * (float)s + flat * Mathf.Sqrt((float)s);
                // v coordinate is height in tiles.
                int ring = RingXZ(raw, c + Vector3.up * (h * y), rx * x, rz * x, around, h * y / UvTile);
                if (prev >= 0) Stitch(raw, prev, ring, around, tips, false);
                prev = ring;
            }
            Fan(raw, prev, raw.Add(c + Vector3.up * h, 0f, h / UvTile), around, tips, false);
        }

        /// <summary>One index order for the kit: append new variants, never insert.</summary>
        internal static int Index(FinalAscentShoreFlat.CoralKind kind, int v)
        {
            // Clamps both arguments, so an out-of-range variant maps to the kind's last one:
            // Index(kind 1, 9) = 7 + 3 = 10.
            int k = Mathf.Clamp((int)kind, 0, VariantsOf.Length - 1);
            return FirstOf[k] + Mathf.Clamp(v, 0, VariantsOf[k] - 1);
        }

        private static FinalAscentShoreFlat.CoralKind KindAt(int index)
        {
            // Last kind whose first index is at most index: 12 gives kind 2, since FirstOf[2] = 11
            // ≤ 12 < 16. Negative indices fall through to Staghorn.
            for (int k = VariantsOf.Length - 1; k >= 0; k--) if (index >= FirstOf[k]) return (FinalAscentShoreFlat.CoralKind)k;
            return FinalAscentShoreFlat.CoralKind.Staghorn;
        }

        /// <summary>
        /// Runs before any member is first used. It builds every variant only to record its Metric
        /// and drops the Raws, so each variant is built again when Make first needs it.
        /// </summary>
        static FinalAscentCoralKit()
        {
            for (int i = 0; i < Variants; i++)
            {
                Raw[] r = Build(i);
                Metrics[i] = MetricOf(KindAt(i), r);
            }
        }
        /// <summary>
        /// Both lookups go through Index and therefore clamp their arguments.
        /// </summary>
        internal static Metric MetricOf(FinalAscentShoreFlat.CoralKind kind, int v) => Metrics[Index(kind, v)];
        internal static float Radius(FinalAscentShoreFlat.CoralKind kind, int v) => Metrics[Index(kind, v)].Radius;

        /// <summary>
        /// The seed depends only on the index, and the index fixes the kind and variant. Inserting
        /// a variant mid-list would reseed and reshape every later one, which is why the kit only
        /// appends.
        /// </summary>
        internal static Raw[] Build(int index)
        {
            FinalAscentShoreFlat.CoralKind kind = KindAt(index);
            int v = index - FirstOf[(int)kind];
            uint seed = (uint)(789409 + 97 * index);
            Raw[] r;
            switch (kind)
            {
                case FinalAscentShoreFlat.CoralKind.Staghorn: r = Staghorn(seed); break;
                case FinalAscentShoreFlat.CoralKind.Bush: r = Bush(seed); break;
                case FinalAscentShoreFlat.CoralKind.Fan: r = SeaFan(seed); break;
                // Variant 4 of this kind is the boulder form. Below, Table variant 2 is tiered and
                // Finger variant 4 the pillar. Tube variants 2 and 3 are barrel and vase, Soft
                // variants 0 and 1 leather and tree, and every other kind falls to Whips.
                case FinalAscentShoreFlat.CoralKind.Brain: r = Brain(seed, v == 4); break;
                case FinalAscentShoreFlat.CoralKind.Table: r = Table(seed, v == 2); break;
                case FinalAscentShoreFlat.CoralKind.Finger: r = Finger(seed, v == 4); break;
                case FinalAscentShoreFlat.CoralKind.Tube: r = v switch { 2 => Barrel(seed), 3 => Vase(seed), _ => Tubes(seed) }; break;
                case FinalAscentShoreFlat.CoralKind.Soft: r = v switch { 0 => Leather(seed), 1 => Tree(seed), _ => Fingers(seed) }; break;
                default: r = Whips(seed); break;
            }
            // The barrel gets its own radius limit, and only fans get the thickness clamp.
            Normalise(r, (kind == FinalAscentShoreFlat.CoralKind.Tube && v == 2) ? BarrelRadius : RadiusMost[(int)kind],
                      kind == FinalAscentShoreFlat.CoralKind.Fan);
            return r;
        }

        /// <summary>Scales every mesh to unit height over the centre of the detailed mesh's bottom ring, clamping its radius and, for fans, its thickness.</summary>
        private static void Normalise(Raw[] r, float most, bool fan)
        {
            // Measures only the detailed mesh and applies the same transform to all three, so the
            // LODs and the collider stay aligned.
            Raw a = r[0];
            float low = float.PositiveInfinity, high = float.NegativeInfinity;
            foreach (Vector3 p in a.V) { low = Mathf.Min(low, p.y); high = Mathf.Max(high, p.y); }
            // s maps the height range to 1. The 1e-4 floor keeps a flat mesh from dividing by
            // zero.
            float s = 1f / Mathf.Max(1e-4f, high - low), cx = 0f, cz = 0f; int n = 0;
            // Bottom band: vertices within 2% of the height above the lowest point. Their plain
            // average, seam duplicates included, becomes the new x/z origin.
            foreach (Vector3 p in a.V) if ((p.y - low) * s < 0.02f) { cx += p.x; cz += p.z; n++; }      // the bottom ring
            cx = n > 0 ? cx / n : 0f; cz = n > 0 ? cz / n : 0f;
            float rad = 0f, thick = 0f;
            // Measured in normalised units about that centre. thick is the largest |z|; fans are
            // grown in the xy plane, so for them z is the thickness.
            foreach (Vector3 p in a.V)
            {
                Vector3 h = new Vector3((p.x - cx) * s, (p.y - low) * s, (p.z - cz) * s);
                rad = Mathf.Max(rad, Mathf.Sqrt(h.x * h.x + h.z * h.z));
                thick = Mathf.Max(thick, Mathf.Abs(h.z));
            }
            // Only ever shrinks, and only horizontally, so y stays 0..1. rad 1.0 against a limit
            // of 0.8 gives 0.784/1.0 = 0.784.
            float scale = rad > 0.98f * most ? 0.98f * most / rad : 1f;
            // Squashes z further when the scaled half-thickness exceeds FanThick: 0.1 gives
            // 0.075/0.1 = 0.75.
            float wave = fan && thick * scale > FanThick ? FanThick / (thick * scale) : 1f;
            foreach (Raw q in r)
            {
                // Soft kinds return a null third mesh.
                if (q == null) continue;                             // no collider
                for (int i = 0; i < q.V.Count; i++)
                {
                    Vector3 p = q.V[i];
                    q.V[i] = new Vector3((p.x - cx) * s * scale, (p.y - low) * s, (p.z - cz) * s * scale * wave);
                }
            }
        }
        /// <summary>
        /// Reads the already normalised detailed mesh; the other meshes contribute only their
        /// triangle counts.
        /// </summary>
        private static Metric MetricOf(FinalAscentShoreFlat.CoralKind kind, Raw[] r)
        {
            float rSq = 0f, plate = 0f;
            foreach (Vector3 p in r[0].V)
            {
                float d = p.x * p.x + p.z * p.z;
                rSq = Mathf.Max(rSq, d);
                // Highest vertex within 0.15 of the axis; for brains this is the dome's top.
                if (d < 0.15f * 0.15f) plate = Mathf.Max(plate, p.y);
            }
            // Radius rounds up to 1/64: 0.7012 → ceil(44.88) = 45 → 0.703125. PlateTop comes from
            // TablePlate for tables, the axis top for brains, and 1 for the rest. TrisCol is 0
            // without a collider.
            return new Metric
            {
                Radius = Mathf.Ceil(Mathf.Sqrt(rSq) * 64f) / 64f,               // rounded up to 1/64
                PlateTop = kind == FinalAscentShoreFlat.CoralKind.Table ? TablePlate(r[0])
                         : kind == FinalAscentShoreFlat.CoralKind.Brain ? plate : 1f,
                Tris0 = r[0].Tris, Tris1 = r[1].Tris, TrisCol = r[2]?.Tris ?? 0
            };
        }
        /// <summary>
        /// Highest tips-submesh vertex within 0.2 of the axis, which on a table is the plate's top
        /// surface. Falls back to 0.8 when none qualifies.
        /// </summary>
        private static float TablePlate(Raw r)
        {
            float top = 0f;
            for (int i = 0; i < r.Tips.Count; i++)
            {
                Vector3 p = r.V[r.Tips[i]];
                if (p.x * p.x + p.z * p.z < 0.20f * 0.20f) top = Mathf.Max(top, p.y);
            }
            return top > 0f ? top : 0.8f;
        }

        // ---------------------------------------------------------------- profiles

        // Staghorn: 1..3 stems, then 2..3 children per limb, each about 72% of its parent, down to level 3.
        private static Raw[] Staghorn(uint seed)
        {
            Dice d = new Dice(seed);
            List<Limb> limbs = new List<Limb>();
            Queue<int> queue = new Queue<int>();
            // floor(Next·3) gives 0..2; the Min keeps a draw of exactly 1 from making a fourth
            // stem.
            int stems = 1 + Mathf.Min(2, Mathf.FloorToInt(d.Next() * 3f));
            float first = d.Next() * Tau;
            for (int i = 0; i < stems; i++)
            {
                // Stems spread evenly around the first azimuth with ±0.4 rad of jitter.
                float azimuth = first + Tau * i / stems + d.Range(-0.4f, 0.4f);
                Vector3 heading = Dir(azimuth);
                // A lone stem stays near vertical, while several lean further out from each other.
                float lean = stems == 1 ? d.Range(0.05f, 0.25f) : d.Range(0.3f, 0.55f);
                // A lone stem starts at the origin; several start 0.03–0.08 out along their
                // headings.
                Vector3 start = heading * (stems == 1 ? 0f : d.Range(0.03f, 0.08f));    // holdfast splay
                // Stems are 0.42 long ±10%, taper from depth-0 to depth-1 radius, and bend by up
                // to 8% of their length.
                limbs.Add(MakeLimb(d, start, (Vector3.up + heading * lean).normalized,
                                   0.42f * d.Range(0.9f, 1.1f), StagRadius(0), StagRadius(1), 0, -1, 0.08f));
                queue.Enqueue(limbs.Count - 1);
            }
            // Breadth first: every limb at one depth is split before any at the next, so the limb
            // cap trims the outermost level first.
            while (queue.Count > 0)
            {
                int index = queue.Dequeue();
                Limb parent = limbs[index];
                if (parent.Depth >= 3) continue;                            // level-3 limbs stay free
                int count = d.Next() < 0.2f ? 3 : 2;                        // 2..3 branches per division
                // A parent skipped by the cap keeps Free true and later gets a rounded tip.
                if (limbs.Count + count > 36) continue;                     // the limb cap
                // Children sit evenly around the parent's end direction, starting from a random
                // turn.
                Vector3 axis = parent.EndDir;
                Vector3 plane = Perp(axis);
                float turn = d.Next() * Tau;
                for (int k = 0; k < count; k++)
                {
                    Vector3 around = Rotate(plane, axis, turn + Tau * k / count);
                    // The kick is 25–40 degrees off the parent's tangent.
                    Vector3 outward = Rotate(axis, around, d.Range(25f, 40f) * DegRad) + Vector3.up * 0.35f;       // parent's tangent, kicked outward and up
                    Vector3 child = outward.normalized;
                    // Each child is 72% of its parent's chord ±10%: 0.42 → about 0.30 → 0.22 →
                    // 0.16.
                    float length = parent.Length * 0.72f * d.Range(0.9f, 1.1f);
                    float radius = StagRadius(parent.Depth + 1);
                    // A child starts 0.3 R1 back inside the parent's end, so the joint overlaps
                    // and shows no gap.
                    limbs.Add(MakeLimb(d, parent.E - axis * (0.3f * parent.R1),
                                       child, length, radius, StagRadius(parent.Depth + 2), parent.Depth + 1, index, 0.1f));
                    queue.Enqueue(limbs.Count - 1);
                }
                // Cleared only after children are added; skipped parents stay free.
                parent.Free = false;
            }

            Raw body = new Raw(), tips = new Raw(), col = new Raw();
            foreach (Limb limb in limbs)
            {
                // Limbs at depth 2 and beyond sample at 0, 0.6, 1 and put the part after 0.6 in
                // tips. Inner limbs sample 0, 0.5, 1 and stay entirely body.
                bool outer = limb.Depth >= 2;
                // Free limbs end in a rounded knob (bulb 1.15) in tips. Limbs with children end in
                // a cone hidden among them.
                Tube(body, limb, outer ? T06 : T05, 6, outer ? 1 : 99, limb.Free ? CapRound : CapApex, limb.Free, Vector3.right, limb.Free ? 1.15f : 1f);
                // The distant mesh leaves out depth-3 limbs.
                if (limb.Depth >= 3) continue;
                // Depth-2 limbs are the distant mesh's outermost ones, so they get cone tips there
                // even when they have children.
                bool free = limb.Free || limb.Depth == 2;
                Tube(tips, limb, T01, 4, outer ? 0 : 99, free ? CapApex : CapNone, outer, Vector3.right);
            }
            foreach (Limb limb in limbs)
            {
                // Each collider tube is 12 triangles: 8 from the four-sided strip and 2 from each
                // lid. A budget of 120 therefore allows ten tubes.
                if (limb.Depth > 1 || col.Tris + 12 > BudgetC[0]) continue;   // only the stems and first branches, within budget
                // Straight, four-sided, 1.6 times the limb radius, lidded at both ends.
                Tube(col, limb, T01, 4, 99, CapFlat, false, Vector3.right, 1f, true, 1.6f, true);
            }
            return new[] { body, tips, col };
        }
        /// <summary>
        /// Linear from FanThick at depth 0 to 0.04 at depth 4: depth 2 gives 0.0575.
        /// </summary>
        private static float StagRadius(int depth) => Mathf.Lerp(FanThick, 0.04f, depth / 4f);

        // Bush: a low dome with 14..20 stems spread in golden-angle azimuths; the collider is a dome over their reach.
        private static Raw[] Bush(uint seed)
        {
            Dice d = new Dice(seed);
            // Base dome semi-axes and height, each ±10%.
            float rx = 0.35f * d.Range(0.9f, 1.1f), rz = 0.35f * d.Range(0.9f, 1.1f), h = 0.4f * d.Range(0.9f, 1.1f);
            // 14 to 20 stems; the Min keeps a draw of 1 at 20.
            int stems = 14 + Mathf.Min(6, Mathf.FloorToInt(d.Next() * 7f));
            List<Limb> limbs = new List<Limb>();
            for (int i = 0; i < stems; i++)
            {
                // Elevation 0.25–1.4 rad; s and c are its sine and cosine.
                Trig(d.Range(0.25f, 1.4f), out double s, out double c);
                // Successive stems turn about 137.5 degrees, jittered ±0.3 rad.
                Vector3 outward = Dir(i * 2.39996f + d.Range(-0.3f, 0.3f));
                Vector3 horiz = new Vector3(outward.x * (float)c, (float)s, outward.z * (float)c);
                // The root is on the dome's surface at that elevation, pulled in to 80% so the
                // base is buried.
                Vector3 start = new Vector3(rx * outward.x * (float)c, h * (float)s, rz * outward.z * (float)c) * 0.8f;
                float r = d.Range(0.06f, FanThick);
                // Each stem grows along its outward elevation direction with an upward bias of 0.6
                // added.
                limbs.Add(MakeLimb(d, start, (horiz + Vector3.up * 0.6f).normalized, d.Range(0.25f, 0.42f),
                                   r, 0.85f * r, 1, -1, 0.12f));
            }
            Raw body = new Raw(), cover = new Raw(), col = new Raw();
            // The detailed dome uses 8 spokes and 4 rings, the distant one 6 and 3.
            Dome(body, Vector3.zero, rx, rz, h, 8, 4, false);
            Dome(cover, Vector3.zero, rx, rz, h, 6, 3, false);
            float reach = rx, top = h;
            for (int i = 0; i < limbs.Count; i++)
            {
                Limb limb = limbs[i];
                // Detailed stems: upper half in tips, a slightly swollen knob on top.
                Tube(body, limb, T05, 5, 1, CapRound, true, Vector3.up, 1.1f);
                // Only the first eight stems reach the distant mesh.
                if (i < 8) Tube(cover, limb, T01, 4, 0, CapApex, true, Vector3.up);
                // reach and top start at the dome's own size and grow to the stem ends.
                reach = Mathf.Max(reach, new Vector2(limb.E.x, limb.E.z).magnitude);
                top = Mathf.Max(top, limb.E.y);
            }
            // The collider dome covers 85% of the reach and 95% of the top.
            Dome(col, Vector3.zero, 0.85f * reach, 0.85f * reach, 0.95f * top, 8, 4, false);
            return new[] { body, cover, col };
        }

        /// <summary>
        /// A one-sided fan: a trunk forking in two up to five levels inside an ellipse, waved across,
        /// with short bridges between close free tips; the collider is a flat slab.
        /// </summary>
        private static Raw[] SeaFan(uint seed)
        {
            Dice d = new Dice(seed);
            List<Limb> limbs = new List<Limb>();
            List<float> azimuth = new List<float>();
            // Vertical trunk 0.28 ±5%. Everything is grown in the xy plane; z is added later by
            // FanWave.
            float trunk = 0.28f * d.Range(0.95f, 1.05f);
            limbs.Add(new Limb { S = Vector3.zero, E = new Vector3(0f, trunk, 0f),
                                  M = new Vector3(0f, 0.5f * trunk, 0f), R0 = FanRadius(0), R1 = FanRadius(1) });
            // Parallel to limbs: each limb's angle from vertical, 0 for the trunk.
            azimuth.Add(0f);
            Queue<int> queue = new Queue<int>();
            queue.Enqueue(0);
            while (queue.Count > 0)
            {
                int index = queue.Dequeue();
                Limb parent = limbs[index];
                // Stops at depth 5, or once a parent has already split.
                if (parent.Depth >= 5 || !parent.Free) continue;
                // These four draws happen for every parent that gets this far, even if the
                // boundary check below then skips it, so they keep their place in the seed
                // sequence.
                float left = d.Range(18f, 30f) * DegRad, right = d.Range(18f, 30f) * DegRad,
                      scaleL = d.Range(0.9f, 1.1f), scaleR = d.Range(0.9f, 1.1f);
                // Apart from the trunk, a parent whose tip lies outside the ellipse grows no
                // children.
                if (parent.Depth > 0 && FanOutside(parent.E + (parent.E - parent.S).normalized * 0.001f))
                    continue;                                                   // epsilon: the tip sits on the boundary
                for (int i = 0; i < 2; i++)
                {
                    // Clamped to ±1.396 rad, about 80 degrees, so branches never point below
                    // horizontal.
                    float angle = Mathf.Clamp(azimuth[index] + (i == 0 ? -left : right), -1.3962634f, 1.3962634f);
                    Trig(angle, out double s, out double c);
                    // (sin, cos, 0): angle measured from +y toward +x.
                    Vector3 outward = new Vector3((float)s, (float)c, 0f);
                    // Each child is 78% of its parent's chord, scaled by its side's factor.
                    float length = parent.Length * 0.78f * (i == 0 ? scaleL : scaleR);
                    Vector3 child = parent.E + outward * length;
                    if (FanOutside(child))
                    {
                        // Twelve bisection steps find the fraction that fits to within 1/4096 of
                        // the length.
                        float lo = 0f, hi = 1f;                                 // pull the child's tip back onto the ellipse
                        for (int j = 0; j < 12; j++)
                        {
                            float mid = 0.5f * (lo + hi);
                            if (FanOutside(parent.E + outward * (length * mid))) hi = mid; else lo = mid;
                        }
                        // A child that fits less than 30% of its length is dropped.
                        if (lo < 0.30f) continue;
                        child = parent.E + outward * (length * lo);
                    }
                    // Child limbs are straight, with M at the midpoint.
                    limbs.Add(new Limb { S = parent.E, E = child, M = (parent.E + child) * 0.5f,
                                          R0 = FanRadius(parent.Depth + 1), R1 = FanRadius(parent.Depth + 2),
                                          Depth = parent.Depth + 1, Parent = index });
                    azimuth.Add(angle);
                    // Cleared only when at least one child survives the boundary.
                    parent.Free = false;
                    queue.Enqueue(limbs.Count - 1);
                }
            }
            foreach (Limb limb in limbs)
            {
                // The wave is applied after growth so FanOutside judged the flat positions.
                // Because it depends only on x, y and seed, a parent's end and its children's
                // starts move together.
                limb.S = FanWave(limb.S, seed);
                limb.M = FanWave(limb.M, seed);
                limb.E = FanWave(limb.E, seed);
            }
            // Up to 12 bridges between close free tips of different parents.
            List<Limb> bridges = new List<Limb>();
            // Pairs are scanned in list order, and the scan stops at the twelfth bridge.
            for (int i = 0; i < limbs.Count && bridges.Count < 12; i++)
                for (int j = i + 1; j < limbs.Count && bridges.Count < 12; j++)
                {
                    Limb a = limbs[i], b = limbs[j];
                    // Both ends must be free, at depth 3 or more, and from different parents, so
                    // siblings are never bridged.
                    if (!a.Free || !b.Free || a.Depth < 3 || b.Depth < 3 || a.Parent == b.Parent) continue;
                    // 0.0196 = 0.14², so the ends must be closer than 0.14.
                    if ((a.E - b.E).sqrMagnitude < 0.0196f)
                        bridges.Add(new Limb { S = a.E, E = b.E, M = (a.E + b.E) * 0.5f, R0 = FanRadius(5), R1 = FanRadius(5), Depth = 9 });
                }

            Raw body = new Raw(), tips = new Raw(), col = new Raw();
            float top = 0f;
            foreach (Limb limb in limbs)
            {
                // Limbs at depth 3 and beyond go entirely into tips.
                bool free = limb.Depth >= 3;
                Tube(body, limb, T01, 4, free ? 0 : 99, CapApex, free, Vector3.forward);
                // Marks limbs with a child that also appears in the distant mesh. Those get no
                // cone there, since the child continues the line. This scans all limbs for each
                // limb.
                bool gapped = false; foreach (Limb c in limbs) gapped |= c.Parent >= 0 && limbs[c.Parent] == limb && c.Depth <= 4;
                // The distant mesh keeps only depth 0–4 limbs, with three sides.
                if (limb.Depth <= 4) Tube(tips, limb, T01, 3, free ? 0 : 99, gapped ? CapNone : CapApex, free, Vector3.forward);
                top = Mathf.Max(top, limb.E.y);
            }
            // Bridges appear only in the detailed mesh, open-ended.
            foreach (Limb bridge in bridges) Tube(body, bridge, T01, 4, 0, CapNone, true, Vector3.forward);
            FanSlab(col, limbs, top);
            return new[] { body, tips, col };
        }
        /// <summary>
        /// Linear from 0.04 at depth 0 to 0.022 at depth 5 and beyond: depth 2 gives 0.0328.
        /// </summary>
        private static float FanRadius(int depth) => Mathf.Lerp(0.04f, 0.022f, Mathf.Min(1f, depth / 5f));
        /// <summary>Outside the fan's ellipse: half-width SpongeFloor, half-height 0.5 around y = 0.5.</summary>
        private static bool FanOutside(Vector3 p) =>
            p.x / SpongeFloor * (p.x / SpongeFloor) + ((p.y - 0.5f) / 0.5f) * ((p.y - 0.5f) / 0.5f) > 1f;
        /// <summary>Noise offset along z, from the point's x and y.</summary>
        private static Vector3 FanWave(Vector3 p, uint seed) =>
            new Vector3(p.x, p.y, 0.02f * FinalAscentExitLip.Signed(p.x * 5f + 7f, p.y * 5f + 3f, seed));
        /// <summary>
        /// A 12-sided slab around the fan's limbs, each spoke reaching the farthest limb point in its sector.
        /// </summary>
        private static void FanSlab(Raw col, List<Limb> limbs, float high)
        {
            // Twelve spokes in the xy plane around a centre at half the fan's top height.
            Circle(12, out float[] cs, out float[] sn);
            Vector3 c = new Vector3(0f, 0.5f * high, 0f);
            float[] radius = new float[12];
            // Each of a limb's S, M and E points extends the spoke whose direction best matches
            // it, out to its distance plus 0.04.
            foreach (Limb limb in limbs) foreach (Vector3 p in new[] { limb.S, limb.M, limb.E })
                {
                    Vector3 q = p - c; int k = 0; float best = float.NegativeInfinity;
                    for (int i = 0; i < 12; i++)
                    {
                        float dot = q.x * cs[i] + q.y * sn[i];
                        if (dot > best) { best = dot; k = i; }
                    }
                    radius[k] = Mathf.Max(radius[k], new Vector2(q.x, q.y).magnitude + 0.04f);
                }
            for (int i = 0; i < 12; i++)
            {
                // Empty sectors borrow half their shorter neighbour.
                if (radius[i] <= 0f) radius[i] = Mathf.Max(0.08f, 0.5f * Mathf.Min(radius[(i + 1) % 12], radius[(i + 11) % 12]));
            }
            // Front and back centre vertices 0.04 either side in z, making the slab 0.08 thick
            // before Normalise.
            int a = col.Add(c + Vector3.forward * 0.04f, 0f, 0f);
            int b = col.Add(c - Vector3.forward * 0.04f, 0f, 0f);
            // Rim vertices alternate: m + 2i on the front, m + 2i + 1 on the back.
            int m = col.V.Count;
            for (int i = 0; i < 12; i++)
            {
                Vector3 p = c + new Vector3(cs[i], sn[i], 0f) * radius[i];
                col.Add(p + Vector3.forward * 0.04f, 0f, 0f);
                col.Add(p - Vector3.forward * 0.04f, 0f, 0f);
            }
            for (int i = 0; i < 12; i++)
            {
                int f = m + 2 * i, f1 = m + 2 * ((i + 1) % 12);
                Vector3 mid = new Vector3(cs[i] + cs[(i + 1) % 12], sn[i] + sn[(i + 1) % 12], 0f);
                // Front and back faces fan from their centres. Each side quad is wound to face out
                // through the midpoint of its two spoke directions.
                col.TriOut(false, a, f, f1, Vector3.forward);
                col.TriOut(false, b, f + 1, f1 + 1, Vector3.back);
                col.TriOut(false, f, f1, f + 1, mid);
                col.TriOut(false, f1, f1 + 1, f + 1, mid);
            }
        }

        // Brain: a squashed, lobed dome with sine-wave gyri; the detailed mesh cuts the valleys in.
        private static Raw[] Brain(uint seed, bool boulder = false)
        {
            Dice d = new Dice(seed);
            // step elongates the footprint in x and shortens it in z. hull is the height: after
            // Normalise sets height to 1, a low hull yields a wide dome that the radius limit then
            // trims.
            float step = d.Range(0f, 0.15f), hull = (boulder ? 0.95f : 0.55f) * d.Range(0.95f, 1.05f);
            float rx = 1f + 0.5f * step, rz = 1f - 0.5f * step;
            // The lobe and groove seeds are shared by all three meshes, so their outlines and
            // bands line up.
            uint a = FinalAscentSummitScree.Mix(seed, 46241u, 0u);
            uint b = FinalAscentSummitScree.Mix(seed, 46242u, 0u);
            // Detailed: 48×28 with valleys cut in. Distant: 16×9 with bands sorted into submeshes
            // but not cut. Collider: 10×5 smooth, all body.
            Raw cover = BrainDome(rx, rz, hull, 48, 28, a, b, true, true);
            Raw far = BrainDome(rx, rz, hull, 16, 9, a, b, true, false);
            Raw col = BrainDome(rx, rz, hull, 10, 5, a, b, false, false);
            return new[] { cover, far, col };
        }
        /// <summary>
        /// bands is indexed by vertex index. That works only because raw starts empty and one band
        /// is appended per vertex, in vertex order.
        /// </summary>
        private static Raw BrainDome(float rx, float rz, float h, int around, int rings,
                                     uint lobeSeed, uint grooveSeed, bool grooves, bool deep)
        {
            Raw raw = new Raw();
            Circle(around, out float[] cs, out float[] sn);
            float[] lobe = new float[around];
            // Each spoke's radius varies by 6% of a noise value sampled on a circle, so it closes
            // smoothly around the dome.
            for (int i = 0; i < around; i++) lobe[i] = 1f + 0.06f * FinalAscentExitLip.Signed(1.5f * cs[i] + 3f, 1.5f * sn[i] + 3f, lobeSeed);
            List<float> bands = new List<float>();
            int prev = -1;
            for (int a = 0; a < rings; a++)
            {
                Trig(0.5 * Math.PI * a / rings, out double s, out double co);
                // Same profile as Dome with flat = 0.5.
                float x = 0.5f * (float)co + 0.5f * Mathf.Sqrt((float)co);
                float y = 0.5f * (float)s + 0.5f * Mathf.Sqrt((float)s);
                int ring = RingXZ(raw, Vector3.up * (h * y), rx * x, rz * x, around, h * y / UvTile, lobe);
                for (int i = 0; i <= around; i++)
                {
                    Vector3 v = raw.V[ring + i];
                    // a / rings gives the ring's height fraction for the band pattern.
                    float band = grooves ? BrainValley(v, (float)a / rings, grooveSeed) : 0f;
                    bands.Add(band);
                    if (deep)                   // the valleys cut in toward the centre
                    {
                        // Valleys are pushed toward the origin along a direction with y weighted
                        // by 0.6, so they sink more sideways than downward.
                        Vector3 g = new Vector3(v.x, 0.6f * v.y, v.z);
                        raw.V[ring + i] = v - (g.sqrMagnitude > 1e-8f ? g.normalized : Vector3.up) * (BrainDepth * band);
                    }
                }
                if (prev >= 0) for (int i = 0; i < around; i++)    // wound up, toward the apex
                    {
                        int c = prev + i, e = prev + i + 1, f = ring + i, g = ring + i + 1;
                        // A quad with average band below 0.5 (sum of four under 2) is ridge and
                        // goes to tips; valley quads stay body.
                        bool tip = grooves && bands[c] + bands[e] + bands[f] + bands[g] < 2f;
                        raw.Tri(tip, c, e, f); raw.Tri(tip, e, g, f);
                    }
                prev = ring;
            }
            Vector3 apex = Vector3.up * h;
            // The apex takes the band at t = 1 and sinks the same way.
            float valley0 = grooves ? BrainValley(apex, 1f, grooveSeed) : 0f;
            int cap = raw.Add(deep ? apex - Vector3.up * (BrainDepth * valley0) : apex, 0f, h / UvTile);
            // Appended so that bands[cap] lines up with the apex vertex's index.
            bands.Add(valley0);
            for (int i = 0; i < around; i++)                       // CCW viewed from up, outward
            {
                int p = prev + i, e = prev + i + 1;
                // The same average-below-0.5 rule over three corners.
                raw.Tri(grooves && bands[p] + bands[e] + bands[cap] < 1.5f, p, e, cap);
            }
            return raw;
        }
        /// <summary>
        /// Seven bands of gyrus up the dome, the band lines meandering with noise.
        /// </summary>
        /// <returns>0 on a ridge, 1 in the valley bottom, smooth between.</returns>
        private static float BrainValley(Vector3 p, float t, uint seed)
        {
            // Two octaves of noise displace the band lines so they meander.
            float n = 1.8f * FinalAscentExitLip.Signed(1.5f * p.x + 3.1f, 1.5f * p.z + 3.1f, seed)
                    + 0.5f * FinalAscentExitLip.Signed(3.2f * p.x + 9.7f, 3.2f * p.z + 9.7f, seed ^ 0x5A5Au);
            // Seven bands up the dome; f is the position within the current band.
            float wave = (t * 7f + n), f = wave - Mathf.Floor(wave);
            // Valley centred at 0.21 within each band; dist is the distance to it, taken around
            // the band's wrap.
            float lobe = 0.21f, dist = Mathf.Abs(f - lobe);
            dist = Mathf.Min(dist, 1f - dist);
            // The distance is offset by 0.126 (BarrelRadius × 0.21) and scaled by 0.168 (0.8 ×
            // 0.21) before Smooth.
            return 1f - FinalAscentExitLip.Smooth((dist - BarrelRadius * lobe) / (0.8f * lobe));
        }
        // ---------------------------------------------------------------- profiles, part two

        // Table: a short leaning stem under a lumpy plate; the tiered variant adds a smaller plate above.
        private static Raw[] Table(uint seed, bool tier)
        {
            Dice d = new Dice(seed);
            // Stem height 0.3 ±10%, leaning 0–6 degrees.
            float rise = 0.3f * d.Range(0.9f, 1.1f), lean = d.Range(0f, 6f) * DegRad;
            Vector3 heading = Dir(d.Next() * Tau);
            Trig(lean, out double s, out double c);
            // The crown is the stem tip, tilted toward heading by the lean.
            Vector3 crown = heading * (rise * (float)s) + Vector3.up * (rise * (float)c);
            Limb stem = new Limb { S = Vector3.zero, E = crown, M = crown * 0.5f, R0 = 0.08f, R1 = 0.05f };
            // The plate is wider than the whole coral is tall; Normalise's radius clamp later
            // shrinks it horizontally.
            float plateR = d.Range(0.9f, 1.05f);
            // The shape seed is shared by all three meshes, so their lumps agree.
            uint shape = FinalAscentSummitScree.Mix(seed, 31409u, 0u);
            // The tier plate sits 0.2 above the crown on a short second stem, roof.
            Vector3 lowTop = crown + Vector3.up * 0.2f;
            float tierR = 0.55f * plateR;
            Limb roof = new Limb { S = crown + Vector3.up * 0.05f, E = lowTop, M = crown + Vector3.up * 0.125f, R0 = 0.05f, R1 = 0.045f };

            Raw body = new Raw(), tips = new Raw(), col = new Raw();
            // Detailed: six-sided stem and a 24×4 plate. Distant: four-sided stem and 12×2.
            // Collider: 12×1 with its top in body.
            Tube(body, stem, T05, 6, 99, CapNone, false, Vector3.right);
            Plate(body, crown, plateR, 24, 4, shape);
            Tube(tips, stem, T01, 4, 99, CapNone, false, Vector3.right);
            Plate(tips, crown, plateR, 12, 2, shape);
            Tube(col, stem, T01, 4, 99, CapNone, false, Vector3.right);
            Plate(col, crown, plateR, 12, 1, shape, true);
            if (tier)
            {
                Tube(body, roof, T01, 6, 99, CapNone, false, Vector3.right);
                // A constant xor gives the tier different lumps, the same in every mesh.
                Plate(body, lowTop, tierR, 16, 3, shape ^ 0x55);
                Tube(tips, roof, T01, 4, 99, CapNone, false, Vector3.right);
                Plate(tips, lowTop, tierR, 8, 1, shape ^ 0x55);
                Plate(col, lowTop, tierR, 6, 1, shape ^ 0x55, true);
            }
            return new[] { body, tips, col };
        }
        /// <summary>
        /// A lumpy, wavy plate: a domed top over a shallower underside, joined at the rim.
        /// </summary>
        private static void Plate(Raw raw, Vector3 c, float radius, int around, int rings, uint seed, bool collider = false)
        {
            Circle(around, out float[] cs, out float[] sn);
            float[] cross = new float[around], wave = new float[around];
            for (int i = 0; i < around; i++)
            {
                // Rim radius varies by 6% of a noise value sampled around a circle.
                float lumps = 0.06f * FinalAscentExitLip.Signed(2f * cs[i] + 5f, 2f * sn[i] + 5f, seed);
                cross[i] = radius * (1f + lumps);
                wave[i] = 0.04f * FinalAscentExitLip.Signed(2.5f * cs[i] + 9f, 2.5f * sn[i] + 9f, seed ^ 3u);   // bumps and dips along the rim
            }
            // top[k] and bottom[k] hold each ring's first vertex for k = 1..rings; the rim, k =
            // rings, is written first.
            int[] top = new int[rings + 1], bottom = new int[rings + 1];
            for (int k = rings; k >= 1; k--)
            {
                float v = (float)k / rings;                                   // 1 at the rim
                top[k] = raw.V.Count;
                for (int i = 0; i <= around; i++)
                {
                    int j = i == around ? 0 : i;
                    // Planar UVs from the ring fraction and angle, shared by the top and the
                    // underside.
                    raw.Add(PlatePoint(c, cross[j], wave[j], cs[j], sn[j], v, true), 4f * v * cs[j], 4f * v * sn[j]);
                }
                bottom[k] = raw.V.Count;
                for (int i = 0; i <= around; i++)
                {
                    int j = i == around ? 0 : i;
                    raw.Add(PlatePoint(c, cross[j], wave[j], cs[j], sn[j], v, false), 4f * v * cs[j], 4f * v * sn[j]);
                }
            }
            // Top centre 0.12 above c, matching PlatePoint's height at v = 0; underside centre at
            // c.
            int apex = raw.Add(c + Vector3.up * 0.12f, 0f, 0f), floor = raw.Add(c, 0f, 0f);
            for (int k = rings; k >= 2; k--)
            {
                // Top rings go to tips unless building the collider; the underside is flipped to
                // face down.
                Stitch(raw, top[k], top[k - 1], around, !collider, false);
                Stitch(raw, bottom[k], bottom[k - 1], around, false, true);
            }
            Fan(raw, top[1], apex, around, !collider, false);
            Fan(raw, bottom[1], floor, around, false, true);
            // Closes the rim by joining the outer underside ring to the outer top ring.
            Stitch(raw, bottom[rings], top[rings], around, false, false);
        }
        private static Vector3 PlatePoint(Vector3 c, float r, float wave, float cos, float sin, float v, bool top)
        {
            // The top rises from 0.12 at the centre to 0.18 plus wave at the rim. The underside
            // sits 0.12 lower at the centre and 0.06 lower at the rim, so the plate thins toward
            // its edge.
            float height = 0.12f + 0.06f * v * v + wave * v * v;
            if (!top) height -= Mathf.Lerp(0.12f, 0.06f, v);
            return c + new Vector3(r * v * cos, height, -r * v * sin);      // CW viewed from up
        }

        // Finger: upright fingers over a low dome, spaced so their bases do not overlap; pillars are fewer and thicker.
        private static Raw[] Finger(uint seed, bool pillar = false)
        {
            Dice d = new Dice(seed);
            // Pillars get 7–9 fingers, otherwise 3–9.
            int count = pillar ? 7 + Mathf.Min(2, Mathf.FloorToInt(d.Next() * 3f)) : 3 + Mathf.Min(6, Mathf.FloorToInt(d.Next() * 7f));
            List<Limb> limbs = new List<Limb>();
            // At most eight placements per wanted finger. Rejected tries still use dice draws, so
            // they shape every later finger.
            for (int t = 0; t < count * 8 && limbs.Count < count; t++)
            {
                Vector3 heading = Dir(d.Next() * Tau);
                float spread = limbs.Count == 0 ? 0f : 0.26f * Mathf.Sqrt(d.Next());   // uniform over the disc
                Vector3 root = heading * spread + Vector3.up * 0.02f;
                float radius = pillar ? d.Range(0.045f, 0.075f) : d.Range(0.07f, 0.12f);
                // Fingers shorten with distance from the centre: at the full spread of 0.26,
                // normal ones reach 65% and pillars 75% of their drawn rise.
                float rise = (pillar ? d.Range(0.7f, 1f) : d.Range(0.4f, 1f)) * (1f - (pillar ? 0.25f : 0.35f) * spread / 0.26f);
                float lean = d.Range(0f, 10f) * DegRad;
                float bend = d.Range(0.01f, 0.03f);
                bool crowded = false;
                // Crowded when a base centre comes within both radii plus 0.03 of another.
                foreach (Limb l in limbs) crowded |= new Vector2(l.S.x - root.x, l.S.z - root.z).magnitude < l.R0 + radius + 0.03f;
                if (crowded) continue;
                Trig(lean, out double s, out double c);
                Vector3 axis = (heading * (float)s + Vector3.up * (float)c).normalized;
                // Dividing bend by rise cancels MakeLimb's multiply by length, so the sideways bow
                // is 0.01–0.03 whatever the height (for rises of 0.1 or more).
                limbs.Add(MakeLimb(d, root, axis, rise, radius, 0.9f * radius, 0, -1, bend / Mathf.Max(0.1f, rise)));
            }
            Raw body = new Raw(), tips = new Raw(), col = new Raw();
            // All three meshes share the same low base dome.
            Dome(body, Vector3.zero, 0.32f, 0.32f, 0.12f, 8, 3, false);
            Dome(tips, Vector3.zero, 0.32f, 0.32f, 0.12f, 6, 2, false);
            Dome(col, Vector3.zero, 0.32f, 0.32f, 0.12f, 6, 2, false);
            foreach (Limb l in limbs)
            {
                // Detailed: four samples; strips from index 2 upward and the hemispherical cap in
                // tips.
                Tube(body, l, new[] { 0f, 0.3f, 0.6f, 1f }, 6, 2, CapHemi, true, Vector3.right);
                // Distant: upper part from 0.6 and the flat lid in tips.
                Tube(tips, l, T06, 4, 1, CapFlat, true, Vector3.right);
                // Collider: a straight four-sided prism with a flat top and no base lid.
                Tube(col, l, T01, 4, 99, CapFlat, false, Vector3.right, 1f, false, 1f, true);
            }
            return new[] { body, tips, col };
        }

        // Tube: 2..5 tubes off a low dome, each open at the top.
        private static Raw[] Tubes(uint seed)
        {
            Dice d = new Dice(seed);
            // Two to five tubes.
            int count = 2 + Mathf.Min(3, Mathf.FloorToInt(d.Next() * 4f));
            float first = d.Next() * Tau;
            Raw body = new Raw(), tips = new Raw(), col = new Raw();
            Dome(body, Vector3.zero, 0.2f, 0.2f, 0.08f, 8, 2, false);
            Dome(tips, Vector3.zero, 0.2f, 0.2f, 0.08f, 6, 1, false);
            for (int i = 0; i < count; i++)
            {
                Vector3 heading = Dir(first + Tau * i / count + d.Range(-0.3f, 0.3f));
                // The first tube rises from the centre; the rest start 0.04–0.12 out.
                Vector3 root = heading * (i == 0 ? 0f : d.Range(0.04f, 0.12f));
                float radius = d.Range(0.08f, 0.14f);
                // Later tubes are drawn 20% shorter.
                float length = d.Range(0.5f, 1f) * (i == 0 ? 1f : 0.8f);
                // Lean 3–15 degrees toward the heading.
                Trig(d.Range(3f, 15f) * DegRad, out double s, out double c);
                Vector3 axis = (heading * (float)s + Vector3.up * (float)c).normalized;
                Limb limb = MakeLimb(d, root, axis, length, radius, radius, 0, -1, 0.05f);
                // Detailed: hollow, bulging 6% at mid-height and flaring 20% at the mouth.
                Sponge(body, limb, 8, new[] { 0f, 0.33f, 0.66f, 1f }, new[] { 1f, 1.06f, 1f, 1.2f }, true, 0);
                // Distant: solid with a top lid.
                Sponge(tips, limb, 6, T05, new[] { 1f, 1.03f, 1.2f }, false, 0);
                // Collider: straight, 10% wider than the tube.
                Tube(col, limb, T01, 4, 99, CapFlat, false, Vector3.right, 1f, false, 1.1f, true);
            }
            return new[] { body, tips, col };
        }

        // Barrel: one wide ribbed tube, hollow at the top.
        private static Raw[] Barrel(uint seed)
        {
            Dice d = new Dice(seed);
            // Height 0.8–1, radius 0.35 scaled by 0.9–1.05.
            float height = d.Range(0.8f, 1f), radius = 0.35f * d.Range(0.9f, 1.05f);
            Limb limb = MakeLimb(d, Vector3.zero, Vector3.up, height, radius, radius, 0, -1, 0.02f);
            Raw body = new Raw(), tips = new Raw(), col = new Raw();
            // Twelve sides rippled six times around; narrow 0.75 at the foot, 1.05 at the lip,
            // hollow.
            Sponge(body, limb, 12, new[] { 0f, 0.2f, 0.45f, 0.7f, 0.9f, 1f }, new[] { 0.75f, 0.95f, 1f, 0.98f, 0.95f, 1.05f }, true, 6);
            // Distant: three rings, solid.
            Sponge(tips, limb, 8, new[] { 0f, 0.45f, 1f }, new[] { 0.75f, 1f, 1.05f }, false, 0);
            Tube(col, limb, new[] { 0f, 0.45f, 1f }, 8, 99, CapFlat, false, Vector3.right, 1f, false, 1f, true);
            return new[] { body, tips, col };
        }

        /// <summary>A vase: Barrel's column, flaring toward the top.</summary>
        private static Raw[] Vase(uint seed)
        {
            Dice d = new Dice(seed);
            // Height 0.85–1, base radius 0.3 scaled by 0.9–1.05.
            float height = d.Range(0.85f, 1f), radius = 0.3f * d.Range(0.9f, 1.05f);
            Limb limb = MakeLimb(d, Vector3.zero, Vector3.up, height, radius, radius, 0, -1, 0.02f);
            Raw body = new Raw(), tips = new Raw(), col = new Raw();
            // The radius factor grows from 0.5 to 1.4 up the column, with five ribs.
            Sponge(body, limb, 12, new[] { 0f, 0.2f, 0.45f, 0.7f, 0.9f, 1f }, new[] { 0.5f, 0.58f, 0.78f, 1f, 1.25f, 1.4f }, true, 5);
            // Distant: the same flare over three rings, solid.
            Sponge(tips, limb, 8, new[] { 0f, 0.45f, 1f }, new[] { 0.5f, 0.8f, 1.4f }, false, 0);
            Tube(col, limb, new[] { 0f, 0.45f, 1f }, 8, 99, CapFlat, false, Vector3.right, 1f, false, 1.1f, true);
            return new[] { body, tips, col };
        }

        /// <summary>
        /// A ringed tube along a limb with radius R0 scaled by fs at each ts, optionally ribbed; hollow
        /// ones get an inner wall and a floor, the rest a flat lid.
        /// </summary>
        private static void Sponge(Raw raw, Limb limb, int sides, float[] ts, float[] fs, bool hollow, int ribs)
        {
            // One frame from the chord serves every ring, unlike Tube's carried frame. A bent limb
            // shifts ring centres, but the rings stay square to the chord.
            Vector3 t = (limb.E - limb.S).normalized;
            Frame(t, Vector3.right, out Vector3 n, out Vector3 b);
            Circle(sides, out float[] cs, out float[] sn);
            int prev = -1, first = -1;
            float width = 0f;
            for (int i = 0; i < ts.Length; i++)
            {
                Vector3 c = limb.At(ts[i]);
                // Only R0 sets the size; R1 plays no part here.
                float r = limb.R0 * fs[i];
                first = raw.V.Count;
                for (int k = 0; k <= sides; k++)
                {
                    int j = k == sides ? 0 : k;
                    // Ripple is ±5% from the cosine of ribs times the spoke angle: six ribs on
                    // twelve sides give cs[0], cs[6], cs[0]... alternating 1.05 and 0.95.
                    float ripple = ribs > 0 ? 1f + 0.05f * cs[ribs * j % sides] : 1f;
                    // u runs 0..3 around the ring, v is the running width.
                    raw.Add(c + (n * cs[j] + b * sn[j]) * (r * ripple), (float)k / sides * 3f, width);
                }
                // v advances by an equal share of the chord per ring, not by the actual spacing,
                // and after the ring is written, so the first ring has v = 0.
                width += limb.Length / ts.Length / UvTile;
                if (prev >= 0) Stitch(raw, prev, first, sides, false, false);
                prev = first;
            }
            Vector3 tip = limb.E;
            // A solid sponge ends with a top lid in tips.
            if (!hollow) { Lid(raw, first, sides, true, false); return; }
            // Hollow: an inner wall down from the rim to a floor.
            float rim = 0.75f * limb.R0;
            // The lip strip, from outer rim to inner rim, goes to tips.
            int inner = Ring(raw, tip - t * 0.01f, n, b, rim, sides, width);
            Stitch(raw, first, inner, sides, true, false);
            // The cavity floor sits SpongeHollow of the length down, at SpongeFloor × R0.
            int shelf = Ring(raw, tip - t * (SpongeHollow * limb.Length), n, b, SpongeFloor * limb.R0, sides, width + SpongeHollow * limb.Length / UvTile);
            Stitch(raw, inner, shelf, sides, false, false);
            // Closes the floor with a centre vertex at the same depth.
            Fan(raw, shelf, raw.Add(tip - t * (SpongeHollow * limb.Length), 0f, width), sides, false, false);
        }

        // Soft kinds carry no collider: leather is a stalk under a pleated cap, the tree a branching
        // stem, the fingers curved stalks over a dome, the whips bare stems.
        private static Raw[] Leather(uint seed)
        {
            Dice d = new Dice(seed);
            // Stalk height 0.4 ±10%, cap radius 0.28 ±10%.
            float rise = 0.4f * d.Range(0.9f, 1.1f), plateR = 0.28f * d.Range(0.9f, 1.1f);
            // Six to eight pleats around the cap.
            int lobes = 6 + Mathf.Min(2, Mathf.FloorToInt(d.Next() * 3f));
            Limb root = new Limb { S = Vector3.zero, E = Vector3.up * rise, M = Vector3.up * (0.5f * rise), R0 = 0.13f, R1 = 0.11f };
            Raw body = new Raw(), tips = new Raw();
            Tube(body, root, T05, 6, 99, CapNone, false, Vector3.right);
            Mushroom(body, Vector3.up * rise, plateR, 24, 3, lobes, seed);
            Tube(tips, root, T01, 4, 99, CapNone, false, Vector3.right);
            Mushroom(tips, Vector3.up * rise, plateR, 12, 2, lobes, seed);
            // null marks no collider; Normalise, MetricOf and Make all accept it.
            return new[] { body, tips, null };
        }
        /// <summary>
        /// Like Plate, but pleated: cos(lobes × angle) makes the radius swell lobes times around,
        /// and the edge rises and falls with them.
        /// </summary>
        private static void Mushroom(Raw raw, Vector3 c, float radius, int around, int rings, int lobes, uint seed)
        {
            Circle(around, out float[] cs, out float[] sn);
            float[] top = new float[around], bottom = new float[around];
            for (int i = 0; i < around; i++)
            {
                // lobes × i wraps modulo around, so the index stays in the table.
                float pleat = cs[lobes * i % around];
                top[i] = radius * (1f + 0.18f * pleat);
                // Edge height wave, a quarter turn out of phase with the pleats, plus a little
                // noise.
                bottom[i] = 0.05f * sn[(lobes * i + around / 4) % around] + 0.02f * FinalAscentExitLip.Signed(3f * cs[i], 3f * sn[i], seed);
            }
            int[] a = new int[rings + 1], b = new int[rings + 1];
            for (int k = rings; k >= 1; k--)
            {
                float v = (float)k / rings;
                a[k] = raw.V.Count;
                for (int i = 0; i <= around; i++)
                {
                    int j = i == around ? 0 : i;
                    // The top height falls from 0.08 at the centre toward the edge height, lifted
                    // 0.04: 0.12 at the centre, matching the crown vertex, and edge + 0.08 at the
                    // rim.
                    float drape = 0.08f * (1f - v * v) + bottom[j] * v * v + 0.04f * v * v;
                    raw.Add(c + new Vector3(top[j] * v * cs[j], drape + 0.04f, -top[j] * v * sn[j]), 3f * v * cs[j], 3f * v * sn[j]);
                }
                b[k] = raw.V.Count;
                for (int i = 0; i <= around; i++)
                {
                    int j = i == around ? 0 : i;
                    // The underside rises to edge + 0.02 at the rim and sits 3% inside the top's
                    // radius.
                    float lip = bottom[j] * v * v + 0.02f * v;
                    raw.Add(c + new Vector3(top[j] * v * cs[j] * 0.97f, lip, -top[j] * v * sn[j] * 0.97f), 3f * v * cs[j], 3f * v * sn[j]);
                }
            }
            int crown = raw.Add(c + Vector3.up * 0.12f, 0f, 0f), floor = raw.Add(c, 0f, 0f);
            for (int k = rings; k >= 2; k--)
            {
                // The top goes to tips; the underside is flipped to face down.
                Stitch(raw, a[k], a[k - 1], around, true, false);
                Stitch(raw, b[k], b[k - 1], around, false, true);
            }
            Fan(raw, a[1], crown, around, true, false);
            Fan(raw, b[1], floor, around, false, true);
            // Joins the outer underside ring to the outer top ring.
            Stitch(raw, b[rings], a[rings], around, false, false);
        }

        private static Raw[] Tree(uint seed)
        {
            Dice d = new Dice(seed);
            // Trunk 0.35 ±10%, bent by up to 6% of its length.
            List<Limb> limbs = new List<Limb> { MakeLimb(d, Vector3.zero, Vector3.up, 0.35f * d.Range(0.9f, 1.1f), 0.1f, 0.08f, 0, -1, 0.06f) };
            // The loop walks the list while it grows, which visits limbs breadth first. Depth 0
            // makes three children and depth 1 two, for ten limbs in all.
            for (int i = 0; i < limbs.Count; i++)
            {
                Limb p = limbs[i];
                if (p.Depth >= 2) continue;
                int count = p.Depth == 0 ? 3 : 2;
                float turn = d.Next() * Tau;
                Vector3 axis = p.EndDir;
                for (int k = 0; k < count; k++)
                {
                    Vector3 around = Rotate(Perp(axis), axis, turn + Tau * k / count);
                    Vector3 outward = Rotate(axis, around, d.Range(30f, 45f) * DegRad) + Vector3.up * 0.3f;
                    float length = (p.Depth == 0 ? 0.24f : 0.15f) * d.Range(0.85f, 1.15f),
                          radius = p.Depth == 0 ? 0.065f : 0.05f;
                    Vector3 child = outward.normalized;
                    // Children start 0.3 R1 back inside the parent's end, as in Staghorn.
                    limbs.Add(MakeLimb(d, p.E - axis * (0.3f * p.R1), child, length, radius, 0.85f * radius, p.Depth + 1, i, 0.1f));
                }
                p.Free = false;
            }
            Raw body = new Raw(), tips = new Raw();
            foreach (Limb limb in limbs)
            {
                // Depth-2 limbs go to tips. Free limbs end in a large knob (bulb 1.35), inner ones
                // in a cone.
                Tube(body, limb, T01, 6, limb.Depth >= 2 ? 0 : 99, limb.Free ? CapRound : CapApex, limb.Free, Vector3.right, limb.Free ? 1.35f : 1f);
                // Distant: three sides; free limbs get a cone tip.
                Tube(tips, limb, T01, 3, limb.Depth >= 2 ? 0 : 99, limb.Free ? CapApex : CapNone, limb.Free, Vector3.right);
            }
            return new[] { body, tips, null };
        }

        private static Raw[] Fingers(uint seed)
        {
            Dice d = new Dice(seed);
            // Five to seven stalks.
            int count = 5 + Mathf.Min(2, Mathf.FloorToInt(d.Next() * 3f));
            Raw body = new Raw(), tips = new Raw();
            Dome(body, Vector3.zero, 0.16f, 0.16f, 0.07f, 8, 2, false);
            Dome(tips, Vector3.zero, 0.16f, 0.16f, 0.07f, 4, 1, false);
            float first = d.Next() * Tau;
            for (int i = 0; i < count; i++)
            {
                Vector3 h = Dir(first + Tau * i / count + d.Range(-0.25f, 0.25f));
                float length = d.Range(0.5f, 0.8f), radius = d.Range(0.12f, 0.3f);
                Vector3 root = h * 0.05f + Vector3.up * 0.03f;
                // Here radius is sideways reach, not thickness. M sits halfway out and at 55% of
                // the height, so each stalk arcs outward from near the centre.
                Limb limb = new Limb { S = root, M = root + h * (0.5f * radius) + Vector3.up * (0.55f * length), E = root + h * radius + Vector3.up * length, R0 = 0.07f, R1 = 0.05f };
                // Detailed: upper third in tips, rounded top.
                Tube(body, limb, new[] { 0f, 0.33f, 0.66f, 1f }, 6, 2, CapRound, true, Vector3.right);
                Tube(tips, limb, T05, 3, 1, CapApex, true, Vector3.right);
            }
            return new[] { body, tips, null };
        }

        // Whips: thin stems leaning 5..20 degrees off vertical from a small dome.
        private static Raw[] Whips(uint seed)
        {
            Dice d = new Dice(seed);
            // Five to nine whips.
            int count = 5 + Mathf.Min(4, Mathf.FloorToInt(d.Next() * 5f));
            Raw body = new Raw(), tips = new Raw();
            Dome(body, Vector3.zero, 0.08f, 0.08f, 0.05f, 6, 2, false);
            Dome(tips, Vector3.zero, 0.08f, 0.08f, 0.05f, 4, 1, false);
            // Seven samples, so the upper half starts at segment 3.
            float[] stops = { 0f, 1f / 6f, 2f / 6f, 3f / 6f, 4f / 6f, 5f / 6f, 1f };
            float first = d.Next() * Tau;
            for (int i = 0; i < count; i++)
            {
                Vector3 h = Dir(first + Tau * i / count + d.Range(-0.3f, 0.3f));
                Trig(d.Range(5f, 20f) * DegRad, out double s, out double c);
                float height = d.Range(0.6f, 1f);
                // The end is height away along the lean from a root just off centre.
                Vector3 root = h * 0.02f + Vector3.up * 0.02f, end = root + (h * (float)s + Vector3.up * (float)c).normalized * height;
                Limb limb = new Limb { S = root, E = end, R0 = 0.03f, R1 = 0.02f };
                // M bows outward along the heading by 4–10% of the height.
                limb.M = (limb.S + limb.E) * 0.5f + h * (d.Range(0.04f, 0.1f) * height);
                Tube(body, limb, stops, 3, 3, CapApex, true, Vector3.right);
                // Distant: three samples, upper half in tips, open top.
                Tube(tips, limb, T05, 3, 1, CapNone, true, Vector3.right);
            }
            return new[] { body, tips, null };
        }

        // ---------------------------------------------------------------- meshes

        internal static Baked Lod0Data(FinalAscentShoreFlat.CoralKind kind, int v)
        {
            // Each accessor builds its variant on first use through Make, then returns the cached
            // result.
            int i = Index(kind, v); Make(i); return NearBaked[i];
        }
        internal static Baked Lod1Data(FinalAscentShoreFlat.CoralKind kind, int v)
        {
            int i = Index(kind, v); Make(i); return FarBaked[i];
        }
        internal static Mesh Lod0(FinalAscentShoreFlat.CoralKind kind, int v)
        {
            int i = Index(kind, v); Make(i); return Near[i];
        }
        internal static Mesh Lod1(FinalAscentShoreFlat.CoralKind kind, int v)
        {
            int i = Index(kind, v); Make(i); return Far[i];
        }
        internal static Mesh Collider(FinalAscentShoreFlat.CoralKind kind, int v)
        {
            int i = Index(kind, v); Make(i); return Solid[i];
        }
        /// <summary>
        /// Reports which kind produced a collider mesh. It returns false for null or for any mesh
        /// Make did not create; kind is Staghorn for null and the enum default when the lookup
        /// misses.
        /// </summary>
        internal static bool ColliderKind(Mesh mesh, out FinalAscentShoreFlat.CoralKind kind)
        {
            kind = FinalAscentShoreFlat.CoralKind.Staghorn;
            return mesh != null && ColliderKinds.TryGetValue(mesh, out kind);
        }
        /// <summary>
        /// Caches by kit index, filled by Make; Solid stays null for kinds without a collider.
        /// </summary>
        private static readonly Mesh[] Near = new Mesh[Variants];
        private static readonly Mesh[] Far = new Mesh[Variants];
        private static readonly Mesh[] Solid = new Mesh[Variants];
        private static readonly Baked[] NearBaked = new Baked[Variants];
        private static readonly Baked[] FarBaked = new Baked[Variants];
        /// <summary>
        /// Keyed by mesh reference, so only the exact instances Make created are found.
        /// </summary>
        private static readonly Dictionary<Mesh, FinalAscentShoreFlat.CoralKind> ColliderKinds = new Dictionary<Mesh, FinalAscentShoreFlat.CoralKind>();
        /// <summary>
        /// Set once Warm has baked; Make clears it whenever it creates a collider so the next Warm
        /// bakes again.
        /// </summary>
        private static bool _baked;

        private static void Make(int i)
        {
            FinalAscentShoreFlat.CoralKind kind = KindAt(i);
            // Done when both render meshes exist and either the collider exists or the kind has no
            // collider budget. Otherwise all three are rebuilt and replaced.
            if (Near[i] != null && Far[i] != null && (Solid[i] != null || BudgetC[(int)kind] == 0)) return;
            Raw[] r = Build(i);
            // Name from kind and variant, with digits in invariant culture: "TFA_CoralBrain4" for
            // Brain variant 4.
            string tag = "TFA_Coral" + kind + (i - FirstOf[(int)kind]).ToString(System.Globalization.CultureInfo.InvariantCulture);
            Near[i] = Finish(r[0], tag + "_L0", true, false, out NearBaked[i]);
            // The distant mesh merges body and tips into one submesh.
            Far[i] = Finish(r[1], tag + "_L1", true, true, out FarBaked[i]);
            if (r[2] != null)
            {
                Baked unused;
                // Collider meshes are not render meshes, so they get no Baked copy.
                Solid[i] = Finish(r[2], tag + "_C", false, false, out unused);
                ColliderKinds[Solid[i]] = kind;
                _baked = false;
            }
        }
        private static Mesh Finish(Raw r, string name, bool render, bool merged, out Baked baked)
        {
            // DontUnloadUnusedAsset keeps the cached meshes alive when unused assets are unloaded.
            Mesh mesh = new Mesh { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            mesh.SetVertices(r.V);
            Color32[] colors = new Color32[r.V.Count];
            List<Vector2> uv1 = new List<Vector2>(r.U.Count);
            // Every vertex is opaque white, and uv1 is uv0 at half scale.
            for (int i = 0; i < colors.Length; i++) { colors[i] = new Color32(255, 255, 255, 255); uv1.Add(r.U[i] * 0.5f); }
            mesh.colors32 = colors;
            mesh.SetUVs(0, r.U);
            mesh.SetUVs(1, uv1);
            // Only the detailed render mesh gets two submeshes. The distant and collider meshes
            // get one, body indices first, then tips.
            if (render && !merged)
            {
                mesh.subMeshCount = 2;      // sub 0 body, sub 1 tips
                mesh.SetTriangles(r.Body, 0);
                mesh.SetTriangles(r.Tips, 1);
            }
            else
            {
                List<int> all = new List<int>(r.Body);
                all.AddRange(r.Tips);
                mesh.SetTriangles(all, 0);
            }
            mesh.RecalculateNormals();
            // Vertices sharing a position share the summed normal.
            Vector3[] n = mesh.normals;
            Dictionary<Vector3, Vector3> sum = new Dictionary<Vector3, Vector3>();
            // Positions that compare exactly equal, such as each ring's seam duplicate and its
            // first vertex, sum their normals so shading shows no seam.
            for (int i = 0; i < r.V.Count; i++) { sum.TryGetValue(r.V[i], out Vector3 acc); sum[r.V[i]] = acc + n[i]; }
            // A sum that cancels to near zero keeps the vertex's own normal.
            for (int i = 0; i < r.V.Count; i++) { Vector3 avg = sum[r.V[i]]; n[i] = avg.sqrMagnitude > 1e-12f ? avg.normalized : n[i]; }
            mesh.normals = n;
            // Tangents come after the welded normals because they are derived from them and from
            // uv0.
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            baked = null;
            if (render)
            {
                // Copied before UploadMeshData frees the CPU data; N is the welded array, and Sub
                // is read back per submesh.
                baked = new Baked { V = r.V.ToArray(), N = n, U = r.U.ToArray(), Sub = new int[mesh.subMeshCount][] };
                for (int i = 0; i < mesh.subMeshCount; i++) baked.Sub[i] = mesh.GetTriangles(i);
                // Collider meshes skip this, so their data stays on the CPU.
                mesh.UploadMeshData(true);     // CPU copy freed
            }
            return mesh;
        }

        /// <summary>Builds every variant's meshes and bakes the colliders.</summary>
        internal static void Warm()
        {
            System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
            bool fresh = false;
            for (int i = 0; i < Variants; i++)
            {
                // True if any variant lacked a detailed mesh before this call, so the summary is
                // logged only when this Warm built something.
                fresh |= Near[i] == null;
                Make(i);
            }

            // Later calls stop here unless Make has created a collider since the last bake.
            if (_baked) return;
            _baked = true;
            int tris0 = 0, tris1 = 0, tris2 = 0;
            for (int i = 0; i < Variants; i++)
            {
                tris0 += Metrics[i].Tris0;
                tris1 += Metrics[i].Tris1;
                tris2 += Metrics[i].TrisCol;
                // Cooks each collider with the kit's options, non-convex.
                if (Solid[i] != null) Physics.BakeMesh(Solid[i].GetInstanceID(), false, CoralCooking);
            }

            if (fresh)
                Plugin.Log.LogInfo(Tag + $" Coral kit: {Variants} variants, L0 {tris0} / L1 {tris1} / collider {tris2} tris, {timer.ElapsedMilliseconds} ms.");
        }

        /// <summary>Self-checks run once over every variant: repeatability, normalisation and budgets.</summary>
        internal static void KitSelfTest(System.Action<string, bool, string> check)
        {
            // Reports through check(name, passed, detail): a failing result carries the first bad
            // variant's numbers, a passing one the triangle totals.
            System.Globalization.CultureInfo en = System.Globalization.CultureInfo.InvariantCulture;
            bool same = true, normal = true, budget = true;
            string first = null;
            int tris0 = 0, tris1 = 0, tris2 = 0;
            for (int i = 0; i < Variants; i++)
            {
                FinalAscentShoreFlat.CoralKind kind = KindAt(i);
                int v = i - FirstOf[(int)kind];
                // Two fresh builds of the same index must hash alike. Budgets are read from
                // Metrics, which the static constructor recorded.
                Raw[] a = Build(i), b = Build(i);
                for (int k = 0; k < 3; k++) same &= Hash(a[k]) == Hash(b[k]);
                Raw r = a[0];
                float yMin = float.PositiveInfinity, yMax = float.NegativeInfinity, cx = 0f, cz = 0f, thick = 0f;
                int bottom = 0;
                bool finite = true;
                // Stats come from the normalised detailed mesh; thick is the largest |z|, used for
                // the fan check.
                foreach (Vector3 p in r.V)
                {
                    finite &= !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsNaN(p.z) && !float.IsInfinity(p.x + p.y + p.z);
                    yMin = Mathf.Min(yMin, p.y);
                    yMax = Mathf.Max(yMax, p.y);
                    thick = Mathf.Max(thick, Mathf.Abs(p.z));
                }
                // Same 2% band as Normalise, since the height is already 1.
                foreach (Vector3 p in r.V) if (p.y < 0.02f) { cx += p.x; cz += p.z; bottom++; }
                cx = bottom > 0 ? cx / bottom : 0f;
                cz = bottom > 0 ? cz / bottom : 0f;
                int zero = 0;
                bool indices = true;
                for (int k = 0; k < 3; k++)
                {
                    // Soft kinds have no collider to check.
                    if (a[k] == null) continue;
                    foreach (List<int> tris in new[] { a[k].Body, a[k].Tips })
                    {
                        for (int t = 0; t + 2 < tris.Count; t += 3)
                        {
                            // Only the upper bound of each index is checked.
                            indices &= tris[t] < a[k].V.Count && tris[t + 1] < a[k].V.Count && tris[t + 2] < a[k].V.Count;
                            // Near-zero-area triangles are counted in the detailed mesh only.
                            if (k == 0 && indices && Vector3.Cross(a[k].V[tris[t + 1]] - a[k].V[tris[t]], a[k].V[tris[t + 2]] - a[k].V[tris[t]]).sqrMagnitude < 1e-12f) zero++;
                        }
                    }
                }

                // Requires finite positions, valid indices and a height spanning 0..1 within
                // tolerance. The base must be centred within 0.05, at most 2% of triangles may be
                // degenerate (28 of 1400), and the detailed and distant meshes must both have body
                // and tips triangles.
                bool vertical = finite & indices
                    && Mathf.Abs(yMin) < 1e-4f
                    && yMax > 0.999f && yMax < 1.001f
                    && Mathf.Abs(cx) < 0.05f && Mathf.Abs(cz) < 0.05f
                    && zero <= 0.02f * r.Tris && r.Body.Count > 0 && r.Tips.Count > 0
                    && a[1].Body.Count > 0 && a[1].Tips.Count > 0;
                Metric q = Metrics[i];
                float most = (kind == FinalAscentShoreFlat.CoralKind.Tube && v == 2) ? BarrelRadius : RadiusMost[(int)kind];
                // Requires per-kind budgets, a distant count at most 35% of the detailed one (350
                // for 1000), and a collider present exactly when its budget is non-zero and then
                // non-empty. Also requires the radius within its limit and a fan half-thickness of
                // at most 0.08.
                bool byKind = q.Tris0 <= Budget0[(int)kind] && q.Tris1 <= Budget1[(int)kind]
                    && q.Tris1 <= 0.35f * q.Tris0 && q.TrisCol <= BudgetC[(int)kind]
                    && (BudgetC[(int)kind] == 0) == (a[2] == null) && q.Radius <= most + 1e-4f
                    && !(kind == FinalAscentShoreFlat.CoralKind.Fan && thick > 0.08f)
                    && (a[2] == null || a[2].Tris > 0);
                // Only the first failing variant is described.
                if ((!vertical || !byKind) && first == null)
                    first = string.Format(en, "{0}{1}: y {2:0.000}..{3:0.000}, base {4:0.00},{5:0.00}, degenerate {6}, tris {7}/{8}/{9}, radius {10:0.000}, z {11:0.000}",
                                          kind, v, yMin, yMax, cx, cz, zero, q.Tris0, q.Tris1, q.TrisCol, q.Radius, thick);
                normal &= vertical;
                budget &= byKind;
                tris0 += q.Tris0;
                tris1 += q.Tris1;
                tris2 += q.TrisCol;
            }

            string mix = string.Format(en, "L0 {0} / L1 {1} / collider {2} tris", tris0, tris1, tris2);
            check("coral kit: variants repeat", same, null);
            check("coral kit: normalised", normal, first ?? mix);
            check("coral kit: budgets", budget, first ?? mix);
        }

        /// <summary>
        /// 32-bit FNV-1a over the raw float bits of every position, then the body indices, a
        /// separator, then the tips indices. Moving a triangle between lists therefore changes the
        /// hash. UVs are not hashed, and a null mesh hashes to 0.
        /// </summary>
        private static uint Hash(Raw r)
        {
            if (r == null) return 0u;
            uint h = 2166136261u;
            foreach (Vector3 v in r.V)
            {
                // The BitConverter round trip reads the float's bits as an integer, so the hash
                // matches only when the values are bit for bit identical.
                h = (h ^ (uint)BitConverter.ToInt32(BitConverter.GetBytes(v.x), 0)) * 16777619u;
                h = (h ^ (uint)BitConverter.ToInt32(BitConverter.GetBytes(v.y), 0)) * 16777619u;
                h = (h ^ (uint)BitConverter.ToInt32(BitConverter.GetBytes(v.z), 0)) * 16777619u;
            }
            foreach (int i in r.Body) h = (h ^ (uint)i) * 16777619u;
            h = (h ^ 0xFFFFu) * 16777619u;
            foreach (int i in r.Tips) h = (h ^ (uint)i) * 16777619u;
            return h;
        }
    }
}
