/*
 * Builds procedural meshes for seven deep-sea creature kinds and draws them as GPU instances. Raw
 * runs one recipe per kind on a FinalAscentSeaLife.Builder: it adds shapes, then gives vertices
 * two-channel weights in b.W that go with the kind's Motion from MotionOf. MeshOf finishes each
 * builder once and caches the mesh. Batch collects per-instance data for each kind and packs it
 * into one shared GraphicsBuffer in kind order. It then makes one FinalAscentSeaLife.DrawKind call
 * per non-empty kind, passing that kind's mesh and motion. Add only appends and Draw does not
 * reset counts, so Clear has to run between frames.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static class FinalAscentDeepLook
    {
        /// <summary>
        /// Sizes the mesh cache and Batch's per-kind arrays; it must match the seven Kind members,
        /// since a Kind is cast straight to an index.
        /// </summary>
        internal const int Kinds = 7;

        internal const float TubeTop = 0.7f;
        /// <summary>
        /// Bend amplitude of the Tube kind in MotionOf.
        /// </summary>
        internal const float TubeSway = 0.045f;

        /// <summary>
        /// Height at which the Plume weight reaches 1; Jelly also uses it as the bell's horizontal
        /// radius.
        /// </summary>
        internal const float PlumeTall = 0.15f;

        internal enum Kind { Isopod, Tripod, Spider, Dumbo, Tube, Plume, Jelly }

        /// <summary>
        /// Fields a case does not set keep their defaults, so Isopod, Spider, Dumbo and Plume get
        /// no Bend or WaveK, and Tube gets no Flap.
        /// </summary>
        internal static FinalAscentSeaLife.Motion MotionOf(Kind kind)
        {
            switch (kind)
            {
                case Kind.Isopod:
                    return new FinalAscentSeaLife.Motion { Flap = 0.014f, FlapLag = 0f, Rate = 7f };

                case Kind.Tripod: // legs stir at the base
                    return new FinalAscentSeaLife.Motion { Bend = 0.02f, WaveK = 9f, Flap = 0.02f, FlapLag = 0f, Rate = 1.5f };

                case Kind.Spider:
                    return new FinalAscentSeaLife.Motion { Flap = 0.035f, FlapLag = 0f, Rate = 4f };

                case Kind.Dumbo:
                    return new FinalAscentSeaLife.Motion { Flap = 0.05f, FlapLag = 0.5f, Rate = 3f };

                case Kind.Tube:
                    // With WaveK 0 only Bend is set; the Tube recipe fills only the first weight
                    // channel, so the stalk sways rather than flaps.
                    return new FinalAscentSeaLife.Motion { Bend = TubeSway, WaveK = 0f, Rate = 1.2f };

                case Kind.Plume:
                    return new FinalAscentSeaLife.Motion { Flap = 0.015f, FlapLag = 0f, Rate = 2.5f };

                case Kind.Jelly: // slow paddling disc
                    return new FinalAscentSeaLife.Motion { Bend = 0.04f, WaveK = 7f, Flap = 0.03f, FlapLag = 0f, Rate = 2.4f };

                default:
                    return default;
            }
        }

        /// <summary>
        /// Lazily filled cache with one mesh per kind, shared by every caller of MeshOf.
        /// </summary>
        private static readonly Mesh[] Meshes = new Mesh[Kinds];

        /// <summary>
        /// Runs the recipe and Done only on the first request for a kind, then returns the same
        /// Mesh; a value outside 0..Kinds-1 throws on the index.
        /// </summary>
        internal static Mesh MeshOf(Kind kind)
        {
            var i = (int)kind;
            if (Meshes[i] == null) Meshes[i] = Raw(kind).Done();
            return Meshes[i];
        }

        /// <summary>
        /// Returns a new builder filled by the kind's recipe, without calling Done; any value
        /// without its own case, Jelly included, gets the Jelly recipe.
        /// </summary>
        internal static FinalAscentSeaLife.Builder Raw(Kind kind)
        {
            var b = new FinalAscentSeaLife.Builder { Name = "FA_Deep_" + kind };
            switch (kind)
            {
                case Kind.Isopod: Isopod(b); break;
                case Kind.Tripod: Tripod(b); break;
                case Kind.Spider: Spider(b); break;
                case Kind.Dumbo: Dumbo(b); break;
                case Kind.Tube: Tube(b); break;
                case Kind.Plume: Plume(b); break;
                default: Jelly(b); break;
            }
            return b;
        }

        // ---- Shared recipes ------------------------------------------
        private static Color Rgb(float r, float g, float b) { return FinalAscentCritterLook.Rgb(r, g, b); }
        /// <summary>
        /// Fills an n-long array with one color, one entry per tube point in the recipes.
        /// </summary>
        private static Color[] Same(Color c, int n) { var a = new Color[n]; for (var i = 0; i < n; i++) a[i] = c; return a; }

        /// <summary>
        /// Applies a zero weight in both channels from the given vertex index; the recipes call it
        /// right after the rigid parts and before the moving ones.
        /// </summary>
        private static void Still(FinalAscentSeaLife.Builder b, int from)
        {
            FinalAscentCritterLook.Weigh(b, from, _ => Vector2.zero);
        }

        private static void Isopod(FinalAscentSeaLife.Builder b)
        {
            var cream = Rgb(0.84f, 0.78f, 0.76f);
            var peach = Rgb(0.56f, 0.50f, 0.52f);
            var closed = Rgb(0.93f, 0.88f, 0.82f);
            var limb = Rgb(0.90f, 0.84f, 0.78f);
            var eye = Rgb(0.05f, 0.05f, 0.06f);

            var rings = new List<FinalAscentSeaLife.Ring>();
            for (var i = 0; i <= 9; i++)
            {
                // Ten main rings run evenly from z 0.21 at the head to -0.21 at the tail; i=4
                // gives z ≈ 0.023.
                var z = 0.21f - 0.42f * i / 9f;
                var taper = z / 0.225f;
                // Elliptic taper: the end rings at |z| 0.21 get root ≈ 0.36 (width ≈ 0.040),
                // middle rings ≈ 1; the 0.05 floor keeps the sqrt argument positive.
                var root = Mathf.Sqrt(Mathf.Max(0.05f, 1f - taper * taper));
                rings.Add(new FinalAscentSeaLife.Ring(z, 0.11f * root, 0.06f * root, 0.018f, 0.05f, cream, closed));
                // The overlapping peach rings go only between main rings (i 1..8), making 18 rings
                // in all.
                if (i > 0 && i < 9)
                    // each tergite overlaps the one behind it
                    rings.Add(new FinalAscentSeaLife.Ring(z - 0.007f, 0.103f * root, 0.052f * root, 0.017f, 0.05f, peach, closed));
            }
            // The loft's end points sit just past the first and last rings, at z ±0.226.
            b.Loft(rings.ToArray(), 10, new Vector3(0f, 0.05f, 0.226f), new Vector3(0f, 0.046f, -0.226f), cream, cream);

            // s is -1, then +1, mirroring each part across x; the other recipes use the same loop.
            for (var s = -1; s <= 1; s += 2)
            {
                FinalAscentCritterLook.Blob(b, new Vector3(s * 0.072f, 0.072f, 0.166f), new Vector3(0.022f, 0.017f, 0.028f), 4, 7, eye);
                FinalAscentCritterLook.Tube(b, new[]
                    {
                        new Vector3(s * 0.035f, 0.06f, 0.21f),
                        new Vector3(s * 0.11f, 0.055f, 0.27f),
                        new Vector3(s * 0.2f, 0.045f, 0.25f),
                        new Vector3(s * 0.25f, 0.03f, 0.15f)
                    },
                    new[] { 0.007f, 0.005f, 0.0035f, 0.0015f }, 4, Same(limb, 4));
                // Mirrored tail fins behind the last ring, from z -0.2 back to -0.285.
                b.Fin(new[]
                    {
                        new Vector3(s * 0.03f, 0.047f, -0.2f),
                        new Vector3(s * 0.085f, 0.036f, -0.245f),
                        new Vector3(s * 0.055f, 0.03f, -0.285f),
                        new Vector3(s * 0.02f, 0.04f, -0.245f)
                    },
                    cream);
            }
            b.Fin(new[]
                {
                    new Vector3(0f, 0.052f, -0.2f),
                    new Vector3(0.06f, 0.046f, -0.232f),
                    new Vector3(0.03f, 0.04f, -0.262f),
                    new Vector3(-0.03f, 0.04f, -0.262f),
                    new Vector3(-0.06f, 0.046f, -0.232f)
                },
                cream);
            // The body, eyes, antennae and tail fins added so far stay rigid; only the legs below
            // get weights.
            Still(b, 0);

            // every leg is weighted by its own root, so neighbouring legs swing opposite
            for (var s = -1; s <= 1; s += 2)
            {
                for (var k = 0; k < 7; k++)
                {
                    var z = 0.12f - 0.04f * k;
                    var from = FinalAscentCritterLook.Tube(b, new[]
                        {
                            new Vector3(s * 0.075f, 0.035f, z),
                            new Vector3(s * 0.125f, 0.046f, z + 0.01f),
                            new Vector3(s * 0.152f, 0f, z + 0.022f)
                        },
                        new[] { 0.012f, 0.009f, 0.004f }, 4, Same(limb, 3));
                    // Leg k=0 gets +1 on the left and -1 on the right, and the sign flips with
                    // each k, so the mirrored pair also move opposite.
                    var alt = ((k + (s > 0 ? 1 : 0)) % 2) == 0 ? 1f : -1f;
                    // The second channel rises from 0 at the leg root (|x| 0.075) to 1 at the foot
                    // (|x| 0.152); the knee at |x| 0.125 gets about 0.65.
                    FinalAscentCritterLook.Weigh(b, from, p =>
                        new Vector2(0f, alt * Mathf.Clamp01((Mathf.Abs(p.x) - 0.075f) / 0.077f)));
                }
            }
        }

        private static void Tripod(FinalAscentSeaLife.Builder b)
        {
            var gut = Rgb(0.36f, 0.33f, 0.33f);
            var balloon = Rgb(0.52f, 0.49f, 0.47f);
            var deep = Rgb(0.82f, 0.8f, 0.76f);

            FinalAscentSeaLife.Ring[] rings =
            {
                new FinalAscentSeaLife.Ring(0.17f, 0.028f, 0.030f, 0.026f, 0.34f, gut, balloon),
                new FinalAscentSeaLife.Ring(0.11f, 0.040f, 0.044f, 0.038f, 0.34f, gut, balloon),
                new FinalAscentSeaLife.Ring(0.03f, 0.040f, 0.046f, 0.040f, 0.344f, gut, balloon),
                new FinalAscentSeaLife.Ring(-0.05f, 0.032f, 0.036f, 0.032f, 0.344f, gut, balloon),
                new FinalAscentSeaLife.Ring(-0.12f, 0.020f, 0.024f, 0.020f, 0.34f, gut, balloon),
                new FinalAscentSeaLife.Ring(-0.17f, 0.010f, 0.014f, 0.012f, 0.34f, gut, balloon)
            };
            b.Loft(rings, 8, new Vector3(0f, 0.334f, 0.215f), new Vector3(0f, 0.340f, -0.190f), gut, gut);

            for (var s = -1; s <= 1; s += 2)
            {
                FinalAscentCritterLook.Blob(b, new Vector3(s * 0.026f, 0.354f, 0.14f), new Vector3(0.008f, 0.008f, 0.008f), 3, 5, Rgb(0.75f, 0.78f, 0.7f));
            }

            b.Fin(new[]
                {
                    new Vector3(0f, 0.340f, -0.165f),
                    new Vector3(0f, 0.415f, -0.250f),
                    new Vector3(0f, 0.360f, -0.240f),
                    new Vector3(0f, 0.320f, -0.200f)
                },
                Rgb(0.42f, 0.40f, 0.40f));
            b.Fin(new[]
                {
                    new Vector3(0f, 0.380f, 0.050f),
                    new Vector3(0f, 0.435f, 0f),
                    new Vector3(0f, 0.380f, -0.070f)
                },
                Rgb(0.42f, 0.40f, 0.40f));

            // The body and fins bend in the first channel from z -0.02 backwards: z -0.10 gives
            // 0.5^1.5 ≈ 0.35, z -0.18 or beyond gives 1, and the front stays 0.
            FinalAscentCritterLook.Weigh(b, 0, p =>
                new Vector2(Mathf.Pow(Mathf.Clamp01((-0.020f - p.z) / 0.16f), 1.5f), 0f));

            // Vertex count before the three legs, so the Still call below covers only them.
            var root = b.V.Count;
            for (var s = -1; s <= 1; s += 2)
            {
                FinalAscentCritterLook.Tube(b, new[]
                    {
                        new Vector3(s * 0.020f, 0.305f, 0.050f),
                        new Vector3(s * 0.050f, 0.190f, 0.100f),
                        new Vector3(s * 0.075f, 0.100f, 0.140f),
                        new Vector3(s * 0.085f, 0.000f, 0.160f)
                    },
                    new[] { 0.008f, 0.006f, 0.005f, 0.003f }, 4, Same(deep, 4));
            }

            FinalAscentCritterLook.Tube(b, new[]
                {
                    new Vector3(0f, 0.330f, -0.170f),
                    new Vector3(0f, 0.240f, -0.260f),
                    new Vector3(0f, 0.120f, -0.340f),
                    new Vector3(0f, 0.000f, -0.380f)
                },
                new[] { 0.009f, 0.007f, 0.005f, 0.003f }, 4, Same(deep, 4));
            // Runs before the two upper tubes are added, so those can take their own weights next.
            Still(b, root);

            for (var s = -1; s <= 1; s += 2)
            {
                var lift = FinalAscentCritterLook.Tube(b, new[]
                    {
                        new Vector3(s * 0.035f, 0.350f, 0.070f),
                        new Vector3(s * 0.060f, 0.440f, 0.120f),
                        new Vector3(s * 0.070f, 0.500f, 0.200f),
                        new Vector3(s * 0.060f, 0.510f, 0.280f)
                    },
                    new[] { 0.004f, 0.003f, 0.0025f, 0.0015f }, 3, Same(deep, 4));
                // The second channel grows with z, from 0 at the root (z 0.07) to 1 at the tip (z
                // 0.28).
                FinalAscentCritterLook.Weigh(b, lift, p =>
                    new Vector2(0f, Mathf.Clamp01((p.z - 0.070f) / 0.210f)));
            }
        }

        private static void Spider(FinalAscentSeaLife.Builder b)
        {
            var red = Rgb(0.96f, 0.66f, 0.55f);
            var burgundy = Rgb(0.78f, 0.40f, 0.33f);

            // Four overlapping blobs along z 0.06 to -0.06 form the body; leg k later roots at the
            // same z as blob k.
            for (var i = 0; i < 4; i++)
            {
                FinalAscentCritterLook.Blob(b, new Vector3(0f, 0.22f, 0.06f - 0.04f * i), new Vector3(0.022f, 0.020f, 0.026f), 4, 6, red);
            }

            FinalAscentCritterLook.Tube(b, new[]
                {
                    new Vector3(0f, 0.22f, 0.08f),
                    new Vector3(0f, 0.21f, 0.13f),
                    new Vector3(0f, 0.20f, 0.17f)
                },
                new[] { 0.018f, 0.014f, 0.008f }, 6, Same(red, 3), false, true);
            FinalAscentCritterLook.Tube(b, new[]
                {
                    new Vector3(0f, 0.22f, -0.07f),
                    new Vector3(0f, 0.232f, -0.1f)
                },
                new[] { 0.01f, 0.006f }, 4, Same(red, 2), false, true);
            FinalAscentCritterLook.Blob(b, new Vector3(0f, 0.248f, 0.05f), new Vector3(0.010f, 0.012f, 0.010f), 3, 5, burgundy);
            Still(b, 0);

            for (var s = -1; s <= 1; s += 2)
            {
                for (var k = 0; k < 4; k++)
                {
                    // Splays legs fore and aft: t is 0.63, 0.21, -0.21 and -0.63 rad for k 0..3,
                    // and the 0.85 factor shortens every reach.
                    var t = (1.5f - k) * 0.42f;
                    var rootZ = 0.06f - 0.04f * k;
                    var cx = Mathf.Cos(t) * s * 0.85f;
                    var sz = Mathf.Sin(t) * 0.85f;
                    // Maps a reach r and height h along this leg's direction, starting from its
                    // root z.
                    Func<float, float, Vector3> at = (r, h) => new Vector3(cx * r, h, rootZ + sz * r);
                    // Taken before the tube, so the weight also covers both joint blobs added
                    // after it.
                    var from = b.V.Count;
                    FinalAscentCritterLook.Tube(b, new[]
                        {
                            at(0.02f, 0.22f), at(0.12f, 0.32f), at(0.20f, 0.36f), at(0.30f, 0.24f),
                            at(0.36f, 0.05f), at(0.38f, 0f)
                        },
                        new[] { 0.011f, 0.009f, 0.008f, 0.007f, 0.005f, 0.002f }, 4, Same(red, 6));
                    FinalAscentCritterLook.Blob(b, at(0.20f, 0.36f), new Vector3(0.012f, 0.012f, 0.012f), 3, 5, burgundy);
                    FinalAscentCritterLook.Blob(b, at(0.30f, 0.24f), new Vector3(0.010f, 0.010f, 0.010f), 3, 5, burgundy);
                    var alt = ((k + (s > 0 ? 1 : 0)) % 2) == 0 ? 1f : -1f;
                    FinalAscentCritterLook.Weigh(b, from, p =>
                        {
                            // For a point at(r, h) this distance is 0.85·r, so the knee (r 0.20)
                            // gets (0.17 - 0.10) / 0.28 = 0.25 and the foot (r 0.38) gets about
                            // 0.80.
                            var r = Mathf.Sqrt(p.x * p.x + (p.z - rootZ) * (p.z - rootZ));
                            return new Vector2(0f, alt * Mathf.Clamp01((r - 0.10f) / 0.28f));
                        });
                }
            }
        }

        private static void Dumbo(FinalAscentSeaLife.Builder b)
        {
            var skin = Rgb(0.98f, 0.80f, 0.72f);
            var top = Rgb(0.88f, 0.58f, 0.56f);
            var arm = Rgb(0.96f, 0.74f, 0.70f);
            var mouth = Rgb(0.06f, 0.04f, 0.05f);

            // The mantle blends from skin to top by u.y clamped to 0..1, so where u.y is negative
            // it stays skin.
            FinalAscentCritterLook.Blob(b, new Vector3(0f, 0.070f, 0f), new Vector3(0.100f, 0.120f, 0.100f), 7, 12,
                u => Color.Lerp(skin, top, Mathf.Clamp01(u.y)));
            for (var s = -1; s <= 1; s += 2)
            {
                FinalAscentCritterLook.Blob(b, new Vector3(s * 0.056f, 0.040f, 0.074f), new Vector3(0.020f, 0.022f, 0.018f), 4, 6, mouth);
            }
            // A flared tube under the mantle forms the arm web, its radius growing from 0.095 to
            // 0.18 downward.
            FinalAscentCritterLook.Tube(b, new[]
                {
                    new Vector3(0f, -0.010f, 0f),
                    new Vector3(0f, -0.080f, 0f),
                    new Vector3(0f, -0.130f, 0f)
                },
                new[] { 0.095f, 0.15f, 0.180f }, 14, Same(arm, 3));
            for (var i = 0; i < 8; i++)
            {
                // The half-step offset puts the eight arm tips at 22.5°, 67.5° and so on, between
                // the axes.
                var ang = 2f * Mathf.PI * (i + 0.5f) / 8f;
                var d = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                FinalAscentCritterLook.Tube(b, new[]
                    {
                        d * 0.170f    + Vector3.down * 0.125f,
                        d * 0.190f    + Vector3.down * 0.15f,
                        d * 0.185f    + Vector3.down * 0.180f
                    },
                    new[] { 0.014f, 0.009f, 0.004f }, 4, Same(skin, 3), false, true);
            }
            for (var s = -1; s <= 1; s += 2)
            {
                b.Fin(new[]
                    {
                        new Vector3(s * 0.08f, 0.13f, 0f),
                        new Vector3(s * 0.14f, 0.17f, 0.03f),
                        new Vector3(s * 0.21f, 0.19f, 0.02f),
                        new Vector3(s * 0.245f, 0.17f, -0.01f),
                        new Vector3(s * 0.20f, 0.13f, -0.035f),
                        new Vector3(s * 0.12f, 0.11f, -0.02f)
                    }, skin);
            }

            // Writes W directly for every vertex instead of using Weigh; the first channel is
            // always 0.
            for (var i = 0; i < b.V.Count; i++)
            {
                var v = b.V[i];
                // Ear flap: applies only above y 0.10 and ramps from |x| 0.08 to 1 at the ear tip,
                // |x| 0.245.
                var front = Mathf.Clamp01((Mathf.Abs(v.x) - 0.08f) / 0.165f) * (v.y > 0.10f ? 1f : 0f);
                // Arm sweep: y -0.07 gives 0.25, and y -0.13 gives 0.5 plus the 0.1 step, so 0.6;
                // Max keeps whichever of ear and sweep is larger.
                var sweep = 0.50f * Mathf.Clamp01((-0.010f - v.y) / 0.120f) + (v.y < -0.12f ? 0.1f : 0f);
                b.W[i] = new Vector2(0f, Mathf.Max(front, sweep));
            }
        }

        private static void Tube(FinalAscentSeaLife.Builder b)
        {
            var shell = Rgb(0.95f, 0.93f, 0.87f);
            var ring = Rgb(0.80f, 0.76f, 0.70f);
            var scar = Rgb(0.22f, 0.07f, 0.07f);

            var pts = new Vector3[7];
            var radii = new float[7];
            for (var i = 0; i < 7; i++)
            {
                var t = i / 6f;
                // A slight curve puts the top point at (0.012, 0.70, -0.008), where the scar blob
                // is centred.
                pts[i] = new Vector3(0.012f * t * t, 0.70f * t, -0.008f * t);
                // The radius narrows from 0.036 to 0.028, then the last point widens to 0.031 as a
                // lip.
                radii[i] = i == 6 ? 0.031f : Mathf.Lerp(0.036f, 0.028f, t);
            }
            FinalAscentCritterLook.Tube(b, pts, radii, 7, null, false, false,
                (i, a, p) => i % 2 == 0 ? shell : ring);

            FinalAscentCritterLook.Blob(b, new Vector3(0f, 0.012f, 0f), new Vector3(0.055f, 0.022f, 0.055f), 4, 8, ring);
            FinalAscentCritterLook.Blob(b, new Vector3(0.012f, 0.694f, -0.008f), new Vector3(0.026f, 0.004f, 0.026f), 3, 7, scar);

            // With h = y / 0.70, the bend weight is 0.25 halfway up and 1 at the top, and the base
            // stays put.
            FinalAscentCritterLook.Weigh(b, 0, p =>
                { var h = Mathf.Clamp01(p.y / 0.70f); return new Vector2(h * h, 0f); });
        }

        private static void Plume(FinalAscentSeaLife.Builder b)
        {
            var red = Rgb(0.92f, 0.14f, 0.12f);
            var deep = Rgb(0.60f, 0.08f, 0.10f);
            var tip = Rgb(1.00f, 0.38f, 0.32f);

            FinalAscentCritterLook.Blob(b, new Vector3(0f, 0.02f, 0f),
                new Vector3(0.026f, 0.03f, 0.026f), 4, 6, deep);
            for (var i = 0; i < 10; i++)
            {
                // Ten blades 36° apart; each is a diamond fin from a base knot through two side
                // nodes 0.028 apart to a point at height 0.15.
                var ang = 2f * Mathf.PI * i / 10f;
                var outDir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                var side = new Vector3(-Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                var knot = outDir * 0.018f + Vector3.up * 0.010f;
                var node = outDir * 0.045f + Vector3.up * 0.07f;
                var point = outDir * 0.075f + Vector3.up * 0.15f;
                b.Fin(new[]
                    {
                        knot, node  + side * 0.014f, point,
                        node - side * 0.014f
                    },
                    new[] { deep, red, tip, red }, new[] { 0f, 0.45f, 1f, 0.45f });
            }
            // The second channel is y / PlumeTall: the nodes at y 0.07 get about 0.47 and the
            // points get 1.
            FinalAscentCritterLook.Weigh(b, 0, p =>
                new Vector2(0f, Mathf.Clamp01(p.y / PlumeTall)));
        }

        private static void Jelly(FinalAscentSeaLife.Builder b)
        {
            var bell = Rgb(0.84f, 0.80f, 0.94f);
            var crown = Rgb(0.50f, 0.12f, 0.22f);
            var rim = Rgb(1.00f, 1.00f, 1.00f);
            var stinger = Rgb(0.92f, 0.88f, 1.00f);

            // Bands are chosen by u.y: crown above 0.6, rim below -0.25, and bell in between.
            FinalAscentCritterLook.Blob(b, Vector3.zero, new Vector3(PlumeTall, 0.075f, PlumeTall), 6, 14,
                u => u.y > 0.6f ? crown : u.y < -0.25f ? rim : bell);

            const int spokes = 16;
            // There are spokes+1 points, and the last one, at angle 2π, repeats the first so the
            // rim tube closes; radius 0.152 sits just outside the bell.
            var rimPts = new Vector3[spokes + 1];
            for (var i = 0; i <= spokes; i++)
            {
                var ang = 2f * Mathf.PI * i / spokes;
                rimPts[i] = new Vector3(Mathf.Cos(ang) * 0.152f, -0.006f, Mathf.Sin(ang) * 0.152f);
            }
            {
                // Every rim point gets the same 0.012 thickness; the block keeps rr local.
                var rr = new float[spokes + 1];
                for (var i = 0; i <= spokes; i++) rr[i] = 0.012f;
                FinalAscentCritterLook.Tube(b, rimPts, rr, 4, Same(rim, spokes + 1));
            }

            var tentacles = 12;
            for (var i = 0; i < tentacles; i++)
            {
                // The half-step offset places the 12 tentacles at 15°, 45° and so on.
                var ang = 2f * Mathf.PI * (i + 0.5f) / tentacles;
                var d = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                FinalAscentCritterLook.Tube(b, new[]
                    {
                        d * 0.14f + Vector3.down * 0.03f,
                        d * 0.16f + Vector3.down * 0.075f,
                        d * 0.17f + Vector3.down * 0.12f
                    },
                    new[] { 0.007f, 0.005f, 0.002f }, 3, Same(stinger, 3));
            }

            // A single long strand trails down to y -0.60, the depth at which the first weight
            // channel reaches 1.
            FinalAscentCritterLook.Tube(b, new[]
                {
                    new Vector3(0.05f, -0.05f, 0f),
                    new Vector3(0.06f, -0.15f, -0.02f),
                    new Vector3(0.05f, -0.30f, -0.05f),
                    new Vector3(0.07f, -0.45f, -0.03f),
                    new Vector3(0.06f, -0.60f, 0f)
                },
                new[] { 0.006f, 0.005f, 0.004f, 0.003f, 0.0015f }, 3, Same(stinger, 5));

            FinalAscentCritterLook.Weigh(b, 0, p =>
                {
                    var crossrad = Mathf.Sqrt(p.x * p.x + p.z * p.z);
                    // The first channel is 0 at and above y 0 and 1 at y -0.60; the second is 0
                    // within radius 0.06 and 1 from 0.15 out. A tentacle tip at radius 0.17, y
                    // -0.12 gets (0.2, 1).
                    return new Vector2(Mathf.Clamp01(-p.y / 0.6f),
                        Mathf.Clamp01((crossrad - 0.06f) / 0.09f));
                });
        }

        internal sealed class Batch
        {
            /// <summary>
            /// Per-kind staging with three Vector4 per instance: (position, size), (forward,
            /// phase), (tint rgb, strength).
            /// </summary>
            private readonly Vector4[][] _kinds = new Vector4[Kinds][];
            private readonly int[] _count = new int[Kinds];
            /// <summary>
            /// Packing array for all kinds, grown to a power of two and reused between draws.
            /// </summary>
            private Vector4[] _all = new Vector4[0];
            // two blocks per kind
            private readonly UnityEngine.MaterialPropertyBlock[] _props = new UnityEngine.MaterialPropertyBlock[Kinds * 2];
            private GraphicsBuffer _buffer;
            internal int Total { get; private set; }
            internal int Draws { get; private set; }

            /// <summary>
            /// Only the counts are reset; the arrays and GPU buffer are kept for reuse.
            /// </summary>
            internal void Clear()
            {
                Array.Clear(_count, 0, Kinds);
                Total = 0;
            }

            internal void Add(Kind kind, Vector3 pos, float size, Vector3 fwd, float phase, Color tint, float strength)
            {
                var i = (int)kind;
                var a = _kinds[i];
                var n = _count[i];
                // Grows to room for 2(n+1) instances, at least 8: the first Add allocates 24
                // cells, and the ninth (n 8) needs 27 and gets 54; Array.Resize keeps earlier
                // entries.
                if (a == null || a.Length < (n + 1) * 3)
                {
                    Array.Resize(ref a, Mathf.Max(24, (n + 1) * 6));
                    _kinds[i] = a;
                }
                a[n * 3] = new Vector4(pos.x, pos.y, pos.z, size);
                a[n * 3 + 1] = new Vector4(fwd.x, fwd.y, fwd.z, phase);
                a[n * 3 + 2] = new Vector4(tint.r, tint.g, tint.b, strength);
                _count[i] = n + 1;
                Total++;
            }

            internal void Draw(Camera eye, Material look, Bounds box)
            {
                Draws = 0;
                // Draws is reset first, so an early return reports 0.
                if (Total == 0 || look == null || eye == null) return;
                var cells = Total * 3;
                // For example, 5 instances need 15 cells and get a 16-cell array.
                if (_all.Length < cells) _all = new Vector4[Mathf.NextPowerOfTwo(cells)];
                var at = 0;
                // Copies kinds in enum order, the same order the draw loop walks, so each kind's
                // block starts where first points.
                for (var i = 0; i < Kinds; i++)
                {
                    if (_count[i] <= 0) continue;
                    Array.Copy(_kinds[i], 0, _all, at, _count[i] * 3);
                    at += _count[i] * 3;
                }
                // The buffer matches the packed array's length with a 16-byte stride (one Vector4
                // per element); the old buffer is released before it is replaced.
                if (_buffer == null || _buffer.count < _all.Length)
                {
                    _buffer?.Release();
                    _buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, _all.Length, 16);
                }
                // Uploads only the filled cells, not the unused tail.
                _buffer.SetData(_all, 0, 0, cells);
                // Counts instances, not cells; each kind's data begins at cell 3·first.
                var first = 0;
                for (var i = 0; i < Kinds; i++)
                {
                    var n = _count[i];
                    if (n == 0) continue;
                    // Each kind gets its own pair of property blocks starting at slot 2i of
                    // _props, and the given box as bounds.
                    FinalAscentSeaLife.DrawKind(eye, look, MeshOf((Kind)i), _buffer,
                        MotionOf((Kind)i), first, n, 0, box, default,
                        _props, 2 * i);
                    first += n;
                    Draws++;
                }
            }

            /// <summary>
            /// After this the Batch stays usable, since Draw creates a new buffer when it is null.
            /// </summary>
            internal void Release()
            {
                _buffer?.Release();
                _buffer = null;
                Clear();
            }
        }
    }
}
