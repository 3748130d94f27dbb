/*
 * Grow mode's giant trees: pure helpers for counts, Gloom targets and windows, shelf layouts and
 * directions; a self-test of those helpers; and a per-placement hook that picks out giant spawns
 * and hands them to their biome's handler. Control enters at GiantPlaced after each spawned prop.
 * GiantsReady rebuilds the cached list of qualifying places whenever the live chain's first place,
 * place count or root id changes. JobOf then resolves and caches a job per spawner instance id. A
 * placement at child zero first clears what that spawner's earlier pass recorded, then runs the
 * role handler. Shared state is the job, tally and place caches plus a session-wide broken flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Grow mode: climbable giants in the Roots, Tropics and Gloom biomes.
    /// </summary>
    internal static partial class FinalAscentGrow
    {
        internal static int GloomGiantCount(float dz, float per100)
        {
            // Written as negated comparisons so a NaN in either argument also gives 0, like zero
            // or negative growth.
            if (!(dz > 0f) || !(per100 > 0f)) return 0;
            // One giant, plus one past 1.5 steps of growth and one past 3 steps, so at most 3.
            // With per100 770: dz 1155 is not above 1155.5 and gives 1; 1540 gives 2; 3080 passes
            // 2310.5 and gives 3.
            return 1 + (dz > 1.5f * per100 + 0.5f ? 1 : 0) + (dz > 3f * per100 + 0.5f ? 1 : 0);
        }

        internal static float[] GloomTargets(float zMin, float zMax, int count, uint salt)
        {
            // A negative count yields an empty array. For count 0 the step divides by 1 but the
            // loop never runs.
            float[] targets = new float[Mathf.Max(0, count)];
            float step = (zMax - zMin) / Mathf.Max(1, count);
            for (int i = 0; i < targets.Length; i++)
            {
                // GiantHash01 stays in [0, 1), which the self-test checks, so the jitter lies in
                // [-0.05, 0.05) of a step. Each target therefore stays near the middle of its own
                // equal share of the span.
                float jitter = (GiantHash01(salt, i, 53) * 2f - 1f) * 0.05f;
                // With zMin 7000, a span of 1540 and count 2, the step is 770 and the targets fall
                // near 7385 and 8155, each within about 38.5 m, before Round16.
                targets[i] = Round16(zMin + step * (i + 0.5f + jitter));
            }
            return targets;
        }

        internal static float GloomWindowOf(float span, int count)
        {
            // A window is a fifth of one step, capped at 200. Span 1540 with 2 trees gives 154;
            // span 2310 with 2 trees would give 231 and is capped to 200.
            return Mathf.Min(200f, 0.2f * span / Mathf.Max(1, count));
        }

        internal static int GloomSlotOf(float z, float[] targets, float window)
        {
            // Returns the lowest index whose window holds z. It gives -1 for a null or empty array
            // or when z lies outside every window.
            for (int i = 0; targets != null && i < targets.Length; i++)
                if (Mathf.Abs(z - targets[i]) <= window) return i;
            return -1;
        }

        internal static bool GiantVariantOk(ChainKind kind, string variant)
        {
            // Only Roots places are gated. A Roots place with no known variant passes, and a named
            // variant is refused only on an exact match in GiantlessRoots.
            return kind != ChainKind.Roots || variant == null || Array.IndexOf(GiantlessRoots, variant) < 0;
        }

        internal static int ShelfCount(float from, float to)
        {
            // A reversed span or a NaN bound gives 0. A span of zero length still counts 1.
            if (!(to >= from)) return 0;
            // One shelf per full 14 m plus one, capped at ShelfMost. For 3076 to 3803 that is 727
            // / 14 = 51.9, giving 51 + 1 = 52.
            return Mathf.Min(ShelfMost, Mathf.FloorToInt((to - from) / 14f) + 1);
        }

        internal static int ShelfScaleOf(float u)
        {
            // Maps a uniform draw to sizes 1 to 5. Half of all draws give size 1. Each size is
            // reachable only while 0.5 <= ShelfThreeFrom <= 0.9 <= ShelfFiveFrom.
            if (u < 0.5f) return 1;
            if (u < ShelfThreeFrom) return 2;
            if (u < 0.9f) return 3;
            if (u < ShelfFiveFrom) return 4;
            return 5;
        }

        internal static int ShelfCap(float height, float from, float to)
        {
            // Room is the distance to the nearer end of the span. A height outside the span gives
            // negative room, which the clamp lifts to size 1.
            float room = Mathf.Min(height - from, to - height);
            // One size step per 2 m of room. Height 14 in 10..700 has room 4 and gives 3; height
            // 18 has room 8 and gives 5.
            return Mathf.Clamp(1 + Mathf.FloorToInt(room / 2f), 1, 5);
        }

        /// <summary>
        /// Required centre distance: 3 m per size unit of both shelves, i.e. 6 m per mean size.
        /// Sizes 2 and 5 need 21 m.
        /// </summary>
        internal static float ShelfNeed(int a, int b) { return 3f * (a + b); }

        /// <summary>Unit direction of an angle in the horizontal plane: the nearest of eight octants,
        /// turned by the rest.</summary>
        internal static Vector2 DirOf(float angle)
        {
            // idx is the nearest multiple of 45 degrees. The double modulo maps negative indices
            // into 0..7. The remainder passed to Turn is at most pi/8 in size, well inside Turn's
            // 0.9 clamp.
            int idx = Mathf.RoundToInt(angle / (Mathf.PI * 0.25f));
            return Turn(Octants[((idx % 8) + 8) % 8], angle - idx * (Mathf.PI * 0.25f));
        }

        internal static bool ShelfApart(ShelfPick a, ShelfPick b, float radius)
        {
            // Distance between two shelf spots on a ring of the given radius: the height
            // difference plus the horizontal chord between their directions.
            float dz = a.Height - b.Height;
            Vector2 side = (DirOf(a.Angle) - DirOf(b.Angle)) * radius;
            float need = ShelfNeed(a.Scale, b.Scale);
            // Compared squared, so no square root is taken. Two size-5 shelves at one height on
            // opposite sides of a 26.4 m ring are 52.8 m apart, against a need of 30.
            return dz * dz + side.sqrMagnitude >= need * need;
        }

        internal static List<ShelfPick> ShelfScatter(float from, float to, float radius, int want, uint salt)
        {
            List<ShelfPick> picks = new List<ShelfPick>();
            // Empty for a reversed or zero-length span, a NaN bound or want <= 0. ShelfCount can
            // still report 1 for a zero-length span.
            if (!(to > from) || want <= 0) return picks;
            // A ring of at least 1 m keeps angular separation meaningful on very thin trunks.
            float ring = Mathf.Max(radius, 1f);
            // Rejection sampling: at most want * ShelfTries draws, stopping once want picks are
            // kept. The result may hold fewer than want.
            for (int i = 0; i < want * ShelfTries && picks.Count < want; i++)
            {
                // Draw i uses the salt with separate hash streams 31, 37 and 41 for height, angle
                // and size, so the same salt and arguments always return the same list.
                ShelfPick pick = new ShelfPick { Height = from + (to - from) * GiantHash01(salt, i, 31), Angle = 2 * Mathf.PI * GiantHash01(salt, i, 37) };
                // The drawn size is cut to ShelfCap, so large shelves keep room to both ends of
                // the span.
                pick.Scale = Mathf.Min(ShelfScaleOf(GiantHash01(salt, i, 41)), ShelfCap(pick.Height, from, to));
                bool apart = true;
                // Accepted only if apart from every pick kept so far. Earlier picks are never
                // moved or dropped.
                for (int j = 0; apart && j < picks.Count; j++) apart = ShelfApart(pick, picks[j], ring);
                if (apart) picks.Add(pick);
            }
            return picks;
        }

        internal static Vector2 Turn(Vector2 dir, float angle)
        {
            // Rotates by a truncated Taylor series, clamped to +-0.9 rad where the series stays
            // close.
            float t = Mathf.Clamp(angle, -0.9f, 0.9f);
            float t2 = t * t;
            float sin = t * (1f - t2 / 6f * (1f - t2 / NudgeRise));
            // Expands to 1 - t^2/2 + t^4/24 - t^6/720.
            float cos = 1f - t2 / 2f * (1f - t2 / 12f * (1f - t2 / 30f));
            Vector2 turned = new Vector2(dir.x * cos - dir.y * sin, dir.x * sin + dir.y * cos);
            float len = Mathf.Sqrt(turned.x * turned.x + turned.y * turned.y);
            // A zero or NaN length falls back to +x, so callers always get a usable direction.
            if (!(len > 0f)) return new Vector2(1f, 0f);
            // Renormalising keeps repeated turns at unit length; the self-test chains 100 turns.
            return turned / len;
        }

        /// <summary>Self-checks of the giants' helpers, one line each.</summary>
        internal static List<string> GiantsSelfTest()
        {
            List<string> lines = new List<string>();
            // The "ok   " and "FAIL " prefixes share one width, so the results line up.
            void Check(string what, bool ok, string got) => lines.Add((ok ? "ok   " : "FAIL ") + what + (got != null ? " -> " + got : ""));
            // fixed-width value for the summary, invariant culture like the checks
            string F(float gz) => gz.ToString("0.###", CultureInfo.InvariantCulture);
            // 1) the climb factor rises monotonically from below 200 % to 500 %
            bool factorRise = true; float f0 = 1f;
            // Each percent step must raise the factor strictly and stay at or below 3. Below the
            // 200 step, 100 and 50 must give exactly 1.
            foreach (int p in new int[] { 200, 300, 400, 500 })
            { float f = ClimbFactor(p); factorRise &= f > f0 && f <= 3f; f0 = f; }
            Check("giants climb factor rises 200-500 within bounds", factorRise && ClimbFactor(100) == 1f && ClimbFactor(50) == 1f,
                F(ClimbFactor(200)) + "/" + F(ClimbFactor(500)));
            // 2) the silhouette count by percent: none up to 100, one at 200, four at 500
            const string SilhouetteStep = "giants silhouette count 0/0/1/4";
            // c300 is only reported; the pass condition does not use it.
            bool counts = SilhouetteCount(50) == 0 && SilhouetteCount(100) == 0 && SilhouetteCount(200) == 1 && SilhouetteCount(500) == 4;
            int c300 = SilhouetteCount(300);
            Check(SilhouetteStep, counts, c300.ToString(CultureInfo.InvariantCulture));
            Check("giants silhouette factor within 2-4", SilhouetteFactor(200, 0f) == 2f && SilhouetteFactor(500, 0.999f) <= 4f
                && SilhouetteFactor(500, 0f) > SilhouetteFactor(200, 0.999f) - 0.0001f, F(SilhouetteFactor(500, 0.5f)));
            const string TropicsStep = "giants tropics count 1/3/4/6";
            // The expected Tropics counts are taken at whole multiples of GloomPlaceholderHalf,
            // and a negative amount must give 0.
            bool counts2 = TropicsGiantCount(GloomPlaceholderHalf) == 1 && TropicsGiantCount(2 * GloomPlaceholderHalf) == 3
                && TropicsGiantCount(3 * GloomPlaceholderHalf) == 4 && TropicsGiantCount(4 * GloomPlaceholderHalf) == 6
                && TropicsGiantCount(-0.5f * GloomPlaceholderHalf) == 0;
            int tc3 = TropicsGiantCount(2 * GloomPlaceholderHalf);
            Check(TropicsStep, counts2, tc3.ToString(CultureInfo.InvariantCulture));
            bool tropicsTops = true;
            for (int n = 1; n <= 6; n++)
            {
                float last = float.NegativeInfinity;
                // For every count from 1 to 6, the tops must rise strictly with the index and stay
                // strictly inside 379..1787.
                for (int i = 0; i < n; i++) { float t = TropicsTop(i, n, 379f, 1408f); tropicsTops &= t > last && t > 379f && t < 379f + 1408f; last = t; }
            }
            Check("giants tropics tops staggered inside the growth", tropicsTops, F(TropicsTop(0, 6, 379f, 1408f)));
            Check("giants gloom factor 2.2-3.2", GloomFactor(0f) == 2.2f && GloomFactor(0.999f) < 3.2f, null);
            // 3) the climb fit: keeps a free crown, clears the camp and caps at the landmark
            float fa = ClimbFit(2f, 513f, 50f, 238f, 1268f, 400f);
            float fb = ClimbFit(2.5f, 513f, 50f, 238f, 1268f, 30f);
            Check("giants climb fit keeps a free crown", fa == 2f, F(fa));
            // Accepts either a top at least 25 m below the 1268 camp (238 + 513 * fb <= 1243) or
            // the 1.2 floor.
            Check("giants climb fit clears the camp", fb < 2.5f && (238f + 513f * fb <= 1243f || fb == 1.2f), F(fb));
            // The grown top must stay at or below 1066 m when 916 is passed for the camp height,
            // even for a large last argument.
            Check("giants climb fit caps the landmark", ClimbFit(3f, 513f, 50f, 238f, 916f, 2000f) * 513f + 238f
                <= 1066.001f, F(ClimbFit(3f, 513f, 50f, 238f, 916f, 2000f)));
            // 4) the hash stays in [0, 1)
            bool hashOk = true;
            // 256 mixed inputs, each of which must fall in [0, 1).
            for (int i = 0; i < 256; i++) { float h = GiantHash01(0xC0FFEEu, i, i * 7 + 3); hashOk &= h >= 0f && h < 1f; }
            Check("giants hash in [0, 1)", hashOk, null);
            // 5) the flank lattice: deterministic, even on both flanks
            List<Vector2> lat = SilhouetteLattice(12345u), lat2 = SilhouetteLattice(12345u);
            // Two builds with one salt must match element by element and hold two full flank
            // grids.
            bool det = lat.Count == lat2.Count && lat.Count == 2 * FlankX.Length * FlankZ.Length;
            int left = 0;
            // Exactly half the points must lie on the negative-x flank.
            for (int i = 0; det && i < lat.Count; i++) { det &= lat[i] == lat2[i]; left += lat[i].x < 0f ? 1 : 0; }
            Check("giants lattice deterministic, both flanks", det && left == FlankX.Length * FlankZ.Length, lat.Count > 0 ? lat[0].ToString() : "empty");
            // 6) the shelf scatter on a big redwood: deterministic, counted, inside the span, apart
            int shelvesWanted = ShelfCount(3076f, 3803f);
            List<ShelfPick> scatter = ShelfScatter(3076f, 3803f, 26.4f, shelvesWanted, 0xBEEFu);
            List<ShelfPick> scatter2 = ShelfScatter(3076f, 3803f, 26.4f, shelvesWanted, 0xBEEFu);
            bool same = scatter.Count == scatter2.Count;
            for (int i = 0; same && i < scatter.Count; i++) same &= scatter[i].Height == scatter2[i].Height && scatter[i].Angle == scatter2[i].Angle && scatter[i].Scale == scatter2[i].Scale;
            const string ScatterStep = "giants shelf scatter deterministic";
            Check(ScatterStep, same, scatter.Count.ToString(CultureInfo.InvariantCulture));
            const string CountStep = "giants shelf count like the old column, capped";
            // The scatter must reach all 52 wanted shelves. A 5000 m span must hit ShelfMost, and
            // a reversed span must give 0.
            bool counts3 = shelvesWanted == 52 && scatter.Count == shelvesWanted && ShelfCount(0f, 5000f) == ShelfMost && ShelfCount(10f, 5f) == 0;
            Check(CountStep, counts3, scatter.Count.ToString() + "/" + shelvesWanted);
            bool inSpan = true, gapOk = true; int[] counts4 = new int[6]; bool capsOk = true;
            for (int i = 0; i < scatter.Count; i++)
            {
                // 6.2832 is just above 2 pi, so every angle from the scatter's 2 pi * [0, 1) draw
                // passes.
                inSpan &= scatter[i].Height >= 3076f && scatter[i].Height <= 3803f && scatter[i].Angle >= 0f && scatter[i].Angle < 6.2832f;
                counts4[scatter[i].Scale]++;
                capsOk &= scatter[i].Scale <= ShelfCap(scatter[i].Height, 3076f, 3803f);
                for (int j = 0; j < i; j++)
                { Vector2 a = new Vector2(Mathf.Cos(scatter[i].Angle), Mathf.Sin(scatter[i].Angle)), b = new Vector2(Mathf.Cos(scatter[j].Angle), Mathf.Sin(scatter[j].Angle));
                  float dz = scatter[i].Height - scatter[j].Height; Vector2 dx = (a - b) * 26.4f;
                  // Uses real cos and sin here rather than DirOf, and allows a slack of
                  // HullTeeReach below the needed gap.
                  gapOk &= Mathf.Sqrt(dz * dz + dx.sqrMagnitude) >= ShelfNeed(scatter[i].Scale, scatter[j].Scale) - HullTeeReach; }
            }
            Check("giants shelf scatter inside the span", inSpan, null);
            Check("giants shelves keep their gap (6 m per mean size)", gapOk, null);
            // Sizes 1 to 5 must all occur and fall off in order from 1 to 3. Sizes 1 and 2 must
            // outnumber twice the rest, and size 5 must be at most a tenth of all shelves.
            Check("giants shelf sizes 1x to 5x all present, small ones most, 5x rare", counts4[1] > counts4[2] && counts4[2] > counts4[3] && counts4[3] > 0 && counts4[4] > 0 && counts4[5] > 0 && counts4[1] + counts4[2] > 2 * (counts4[3] + counts4[4] + counts4[5]) && counts4[5] * 10 <= scatter.Count, counts4[1].ToString() + "/" + counts4[2].ToString() + "/" + counts4[3].ToString() + "/" + counts4[4].ToString() + "/" + counts4[5].ToString());
            Check("giants shelf size bounds 50/26/14/6/4", ShelfScaleOf(0f) == 1 && ShelfScaleOf(0.499f) == 1 && ShelfScaleOf(0.5f) == 2 && ShelfScaleOf(0.759f) == 2 && ShelfScaleOf(FinalAscentGrow.ShelfThreeFrom) == 3 && ShelfScaleOf(0.899f) == 3 && ShelfScaleOf(0.9f) == 4 && ShelfScaleOf(0.959f) == 4 && ShelfScaleOf(FinalAscentGrow.ShelfFiveFrom) == 5 && ShelfScaleOf(0.999f) == 5, null);
            Check("giants big shelves keep room to the span ends", capsOk && ShelfCap(10f, 10f, 700f) == 1 && ShelfCap(18f, 10f, 700f) == 5 && ShelfCap(14f, 10f, 700f) == 3 && ShelfCap(699f, 10f, 700f) == 1 && ShelfCap(5000f, 10f, 700f) == 1, null);
            // the angle does not keep winding with the height: at least a quarter of the steps turn back
            List<ShelfPick> byHeight = new List<ShelfPick>(scatter);
            // Sorted by height to follow the shelves up the trunk.
            byHeight.Sort(delegate (ShelfPick p, ShelfPick q) { return p.Height.CompareTo(q.Height); });
            int changes = 0, steps = 0, prevSign = 0;
            for (int i = 1; i < byHeight.Count; i++)
            {
                // Wraps the angle step into about [-pi, pi], so 6.2 rad after 0.1 counts as a
                // small backward step.
                float d = byHeight[i].Angle - byHeight[i - 1].Angle; d -= 2 * Mathf.PI * Mathf.Round(d / (2 * Mathf.PI));
                int s = d > 0f ? 1 : d < 0f ? -1 : 0;
                // Only consecutive non-zero steps count, and a change is a flip of turning
                // direction.
                if (s != 0 && prevSign != 0) { steps++; changes += s != prevSign ? 1 : 0; }
                if (s != 0) prevSign = s;
            }
            // Needs more than 10 counted steps, with at least a quarter of them flips.
            Check("giants shelf scatter does not wind (>= 25 % turn changes)", steps > 10 && changes * 4 >= steps, changes.ToString() + "/" + steps.ToString());
            // a short span on a thin trunk still keeps its shelves apart
            List<ShelfPick> thin = ShelfScatter(10f, FinalAscentGrow.TongueOpenUp, 2f, ShelfCount(10f, FinalAscentGrow.TongueOpenUp), 7u);
            bool thinOk = thin.Count > 0;
            for (int i = 0; i < thin.Count; i++) for (int j = 0; j < i; j++) thinOk &= FinalAscentGrow.ShelfApart(thin[i], thin[j], 2f);
            const string ThinStep = "giants shelf scatter on a thin trunk stays apart";
            Check(ThinStep, thinOk, thin.Count.ToString(CultureInfo.InvariantCulture));
            // the direction helper matches cos/sin:
            bool dirOk = true;
            // Angles of 0.37 times -ShelfTries..ShelfTries cover both signs and more than one
            // turn.
            for (int i2 = -ShelfTries; i2 <= ShelfTries; i2++)
            {
                float a = 0.37f * i2;
                dirOk &= (DirOf(a) - new Vector2(Mathf.Cos(a), Mathf.Sin(a))).magnitude < 0.0001f;
            }
            Check("giants direction of an angle matches cos/sin", dirOk, DirOf(2f).ToString("F4"));
            // 7) variant gating: the clearcut variant stays bare
            const string RootsGiantStep = "giants only in Roots variants with standing plateau redwoods";
            // Names must match exactly. The clearcut variant is the only one refused here, and
            // Gloom and Tropics pass with any name.
            bool variants = !GiantVariantOk(ChainKind.Roots, "- Redwood Clearcut Variant") && GiantVariantOk(ChainKind.Roots, null)
                && GiantVariantOk(ChainKind.Gloom, null) && GiantVariantOk(ChainKind.Tropics, "Thorny");
            foreach (string name in new string[] { "- Redwoods Default Variant", "- Cave Mania Variant", "- Deep Water variant", "- redwoods deep woods Variant" })
                variants &= GiantVariantOk(ChainKind.Roots, name);
            Check(RootsGiantStep, variants, null);
            // 8) the Gloom step: 770 m per +100 %, one more tree per step
            float gz = GloomStep();
            Check("giants gloom z growth per +100 % is 770", gz == 770f, F(gz));
            const string GloomCountStep = "giants gloom count 0/1/1/2/2/3";
            // Growth amounts of -0.3, 1, 1.5, 2, 3 and 4 Gloom steps.
            bool g2 = GloomGiantCount(-231f, gz) == 0 && GloomGiantCount(770f, gz) == 1 && GloomGiantCount(1155f, gz) == 1 &&
                GloomGiantCount(1540f, gz) == 2 && GloomGiantCount(2310f, gz) == 2 && GloomGiantCount(3080f, gz) == 3;
            Check(GloomCountStep, g2, GloomGiantCount(2310f, gz).ToString(CultureInfo.InvariantCulture));
            // 9) the gloom windows: deterministic, inside the span, >= 600 m apart
            bool win = true; string gaps = null;
            foreach (int p in new int[] { 200, 300, 400, 500 })
            {
                // The swamp span is a 770.4 m base plus the growth for percent p.
                float span = 770.4f + gz * (p - 100) / 100f;
                int n = GloomGiantCount(gz * (p - 100) / 100f, gz);
                float[] a = GloomTargets(7000f, 7000f + span, n, (uint)(0x5EED + p));
                float[] b = GloomTargets(7000f, 7000f + span, n, (uint)(0x5EED + p));
                float w = GloomWindowOf(span, n);
                win &= a.Length == n && w > 0f && w <= 200f;
                for (int i = 0; i < a.Length; i++)
                {
                    win &= a[i] == b[i] && a[i] - w >= 7000f && a[i] + w <= 7000f + span;
                    // A point one metre past a target's window must not map back to that target.
                    win &= GloomSlotOf(a[i], a, w) == i && GloomSlotOf(a[i] + w + 1f, a, w) != i; // each target finds only its own window
                    if (i > 0)
                    { float gap = a[i] - a[i - 1] - 2f * w; win &= gap >= 600f; gaps = (gaps != null ? gaps + " " : "") + p.ToString() + ":" + F(gap); }
                }
            }
            Check("giants gloom windows inside the swamp, deterministic, >= 600 m apart", win, gaps);
            // 10) the ring radius is horizontal; Turn stays a unit direction tracking the angle
            const string TurnStep = "giants ring radius is horizontal";
            Vector2 dir = new Vector2(1f, 0f);
            float a0 = 0.35f;
            // 100 turns of 0.35 rad must end near cos and sin of 35 rad. The 0.002 tolerance
            // absorbs the drift that builds up over the turns.
            for (int i = 0; i < 100; i++) { dir = Turn(dir, a0); }
            float rd = 100f * a0;
            Vector2 wantDir = new Vector2(Mathf.Cos(rd), Mathf.Sin(rd));
            // The first two points sit 5 m off the plane but 10 m out horizontally, so the
            // expected radius is 10 whatever their height. An empty ring must give 0.
            List<Vector3> ring = new List<Vector3> { new Vector3(10f,5f,0f), new Vector3(-10f,-5f,0f), new Vector3(0f,0f,10f), new Vector3(0f,0f,-10f) };
            Check(TurnStep, Mathf.Abs(RingRadius(ring) - 10f) < 0.0001f && RingRadius(new List<Vector3>()) == 0f, F(RingRadius(ring)));
            Check("giants turn stays a unit and tracks the angle", Mathf.Abs(dir.magnitude - 1f) < 0.0001f && (dir - wantDir).magnitude < 0.002f, dir.ToString("F4"));
            return lines;
        }

        internal static bool GiantPlace(ChainInstance place)
        {
            // A place qualifies only with a root, growth on, a percent of at least GiantFrom, one
            // of the three giant biomes and a variant the gate allows.
            return place != null && place.Root != null && Grows(place) && place.Percent >= GiantFrom
                && (place.Kind == ChainKind.Roots || place.Kind == ChainKind.Tropics || place.Kind == ChainKind.Gloom)
                && GiantVariantOk(place.Kind, ActiveVariantOf(place));
        }


        /// <summary>The active variant of a biome slot's chosen biome, or null if none is active.</summary>
        private static string ActiveVariantOf(ChainInstance place)
        {
            // Returns the first listed variant name that is active under the place root. It
            // returns null if the biome has no variant list, the segment is missing or nothing
            // listed is active.
            FinalAscentSetup.BiomeVariants sets = FinalAscentChain.VariantsOf(place.Kind);
            if (sets == null || sets.Names == null || sets.Names.Length == 0) return null;
            Transform root = place.Root.transform, seg = FinalAscentBuilder.DeepFindPublic(root, sets.Segment);
            if (seg == null) return null;
            // The component type depends on the variant kind. Inactive children are included so
            // that ActiveUnder, not the search, decides.
            Component[] variants = sets.Kind == FinalAscentSetup.VariantKind.Decorative
                ? (Component[])seg.GetComponentsInChildren<BiomeVariant>(true)
                : (Component[])seg.GetComponentsInChildren<VariantObject>(true);
            foreach (Component variant in variants)
                if (Array.IndexOf(sets.Names, variant.name) >= 0 && ActiveUnder(variant.transform, root))
                    return variant.name;
            return null;
        }

        /// <summary>The live chain has places that get giants. Cached on the first place, the place
        /// count and its root id.</summary>
        private static bool GiantsReady()
        {
            List<ChainInstance> list = FinalAscentChain.Instances;
            ChainInstance first = list.Count > 0 ? list[0] : null;
            // The root id stands at 0 when there is no first place or it has no root.
            int root = first != null && first.Root != null ? first.Root.GetInstanceID() : 0;
            // Any change of first place, count or root id clears the jobs, tallies and place list
            // together. Cached jobs and tallies never outlive the places they point to.
            if (!object.ReferenceEquals(first, _giantPlan) || _giantCount != list.Count || _giantRoot != root)
            {
                _giantPlan = first; _giantCount = list.Count; _giantRoot = root;
                GiantJobs.Clear(); GiantTallies.Clear(); GiantPlaces.Clear();
                for (int i = 0; i < list.Count; i++) if (GiantPlace(list[i])) GiantPlaces.Add(list[i]);
            }
            return GiantPlaces.Count > 0;
        }

        /// <summary>
        /// Tallies are created on first use and keyed by place index.
        /// </summary>
        private static GiantTally TallyOf(ChainInstance place)
        {
            GiantTally tally;
            if (!GiantTallies.TryGetValue(place.Index, out tally)) { tally = new GiantTally(); GiantTallies[place.Index] = tally; }
            return tally;
        }

        /// <summary>The registered job for a spot spawn, resolved once by the place that holds it;
        /// every later rebuild of the same spot reuses the verdict.</summary>
        private static GiantJob JobOf(PropSpawner spawner)
        {
            // Keyed by the spawner's instance id. Null verdicts are cached too, so a non-giant
            // spawner costs one dictionary lookup on later placements.
            int key = spawner.GetInstanceID();
            GiantJob job;
            if (GiantJobs.TryGetValue(key, out job)) return job;
            job = null;
            Transform t = spawner.transform;
            foreach (ChainInstance place in GiantPlaces)
            {
                Transform s = place.Root.transform;
                if (!t.IsChildOf(s)) continue;
                string plain = FinalAscentNames.Plain(t.name) ?? "";
                // A '~' splits the plain name into a key before it and an order suffix after it;
                // with no mark the suffix is null.
                int mark = plain.IndexOf('~');
                string key3 = (mark >= 0 ? plain.Substring(0, mark) : plain).Trim();
                string order = mark >= 0 ? plain.Substring(mark + 1) : null;
                string parent = t.parent != null ? (FinalAscentNames.Plain(t.parent.name) ?? "").Trim() : "";
                switch (place.Kind)
                {
                case ChainKind.Roots:
                    Transform segment = s.Find(Roots.Segment);
                    // A Roots job needs an unsuffixed spawner inside the Roots segment whose
                    // forest key equals RootsGiantKey.
                    if (order == null && segment != null && t.IsChildOf(segment) && ForestKey(segment, t) == RootsGiantKey) job = new GiantJob { Place = place, Role = GiantRole.Roots };
                    break;
                case ChainKind.Tropics:
                    // A Tropics job needs a BigTree under Props_Wall, either unsuffixed or
                    // suffixed 'b' followed by an integer such as b2.
                    if (key3 == "BigTree" && parent == "Props_Wall" && (order == null || (order.Length > 1 && order[0] == 'b' && int.TryParse(order.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int _)))) job = new GiantJob { Place = place, Role = GiantRole.Tropics };
                    break;
                case ChainKind.Gloom:
                    if (key3 == "MangroveHuge" && parent == "Props") job = new GiantJob { Place = place, Role = GiantRole.Gloom };
                    break;
                }
                // The first place whose root holds the spawner decides, match or not; later places
                // are not tried.
                break;
            }
            GiantJobs[key] = job;
            return job;
        }

        /// <summary>PropScaler's per-placement hook: the new giant under the spawner.</summary>
        internal static void GiantPlaced(PropSpawner spawner, int before)
        {
            // Runs only during a chain build. Once the registry has thrown, giants stay off for
            // the rest of the session.
            if (_giantsBroken || spawner == null || !FinalAscentBuilder.Building || !FinalAscentBuilder.ChainBuild) return;
            GiantJob job;
            // A registry failure sets the broken flag. A failure inside a single giant, below, is
            // only logged and the next placement still runs.
            try { job = GiantsReady() ? JobOf(spawner) : null; }
            catch (Exception ex) { _giantsBroken = true; Plugin.Log.LogError(Tag + " Grow giants: registry failed, giants off for this session: " + ex); return; }
            if (job == null) return;
            Transform newest = Newest(spawner.transform);
            if (newest == null) return;
            try
            {
                // before == 0 marks a spawn pass starting over, so the spawner's earlier records
                // are dropped before the new giant is handled.
                if (before == 0) ForgetRun(job, spawner);
                switch (job.Role)
                {
                case GiantRole.Roots:
                    RootsGiant(job, spawner, newest);
                    break;
                case GiantRole.Tropics:
                    TropicsGiant(job, spawner, newest);
                    break;
                case GiantRole.Gloom:
                    GloomGiant(job, spawner, newest, before);
                    break;
                }
            }
            catch (Exception ex) { Plugin.Log.LogError(Tag + " Grow " + job.Place.Kind + " slot " + (job.Place.Index + 1) + ": giant at '" + spawner.name + "' failed: " + ex); }
        }

        /// <summary>A spawn pass starting over at child zero drops what the spawner's earlier pass
        /// recorded: its marks, its slots and, for the Roots giant, the climb tally.</summary>
        private static void ForgetRun(GiantJob job, PropSpawner spawner)
        {
            // Resetting Made lets RootsGiant grow a tree again in the new pass.
            job.Made = 0;
            int spawn = spawner.GetInstanceID();
            GiantTally tally;
            if (!GiantTallies.TryGetValue(job.Place.Index, out tally)) return;
            tally.Marks.RemoveAll(delegate (GiantMark m) { return m.Spawner == spawn; });
            // Roots counts are zeroed outright. Gloom and Tropics counts are instead decremented
            // per slot this spawner owned.
            if (job.Role == GiantRole.Roots) { tally.Climb = 0; tally.Silhouettes = 0; tally.Shelves = 0; tally.ShelvesBig = 0; }
            for (int i = 0; tally.SlotOwners != null && i < tally.SlotOwners.Length; i++)
                if (tally.SlotOwners[i] == spawn)
                {
                    // Freeing the slot and decrementing its biome's count together keeps each
                    // count equal to its owned slots.
                    tally.SlotOwners[i] = 0; if (job.Role == GiantRole.Gloom) tally.Gloom--; else tally.Tropics--;
                }
        }

        /// <summary>The spawner's most recently placed child, the tree PropScaler just grew.</summary>
        private static Transform Newest(Transform spawner)
        {
            // Scans from the last child backward and skips any child whose name lacks the
            // "(Clone)" suffix; null if there is none.
            for (int i = spawner.childCount - 1; i >= 0; i--)
            {
                Transform c = spawner.GetChild(i);
                if (c.name.EndsWith("(Clone)", StringComparison.Ordinal)) return c;
            }
            return null;
        }

        private static void GiantLog(ChainInstance place, string what)
        { Plugin.Log.LogInfo(Tag + " Grow " + place.Kind + " slot " + (place.Index + 1) + " p" + place.Percent.ToString("000", CultureInfo.InvariantCulture) + ": " + what); }

        /// <summary>One decimal, invariant culture, for the giants log.</summary>
        private static string G(float v) => v.ToString("F1", CultureInfo.InvariantCulture);

        private static uint GiantSalt(ChainInstance place, string what)
        {
            // The same place, label and run seed always give the same salt.
            return FinalAscentSummitScree.Mix(SaltOf(place, what), (uint)FinalAscent.Seed, 0x6A1Au);
        }

        /// <summary>The Roots Big Redwood: grown by the climb factor (fitted under the camp when
        /// there is one), freed from the wall, settled, given its shelves and logged.</summary>
        private static void RootsGiant(GiantJob job, PropSpawner spawner, Transform tree)
        {
            ChainInstance place = job.Place;
            // Only the first tree of a pass becomes the giant. Made counts up before any early
            // return, so a tree without height is not retried in that pass.
            if (job.Made > 0) return;
            job.Made++;
            GiantTally tally = TallyOf(place);
            Vector3 foot = tree.position;
            // Height, reach, trunk and ring are measured at vanilla scale, before the factor is
            // applied.
            float height = TopOf(tree) - foot.y;
            float reach = ReachOf(tree, false);
            // The trunk radius is sampled 30 % of the way up the tree.
            float trunk = TrunkRadius(tree, foot.y + 0.3f * height, reach);
            Vector3 scale = tree.localScale;
            List<Vector3> ring = RingOf(tree, height);
            Vector3 camp;
            bool hasCamp = CampOf(place, Roots.Camp, out camp);
            // A height of 1 m or less, or NaN, leaves the tree unscaled.
            if (!(height > 1f)) { GiantLog(place, "giant: Big Redwood without height - left vanilla."); return; }
            float factor = ClimbFactor(place.Percent);
            // Fitting also uses the horizontal distance from foot to camp, so the giant is
            // adjusted around a nearby camp.
            if (hasCamp) factor = ClimbFit(factor, height, reach, foot.y, camp.y, GiantFlat(camp - foot));
            tree.localScale = scale * factor;
            // Pushes the new scale to physics, so the queries in Unwall and Settle see the grown
            // collider.
            Physics.SyncTransforms();
            float nudge = Unwall(tree, height * factor, trunk * factor);
            // The vanilla ring is scaled about the old foot and moved to the tree's current
            // position before settling.
            float sink = Settle(tree, ScaledRing(ring, foot, tree.position, factor), height * factor, true);
            // The top is taken after nudging and sinking have moved the tree.
            float top = tree.position.y + height * factor;
            float crown = CrownBottom(tree, tree.position.y + RestStatueSink * height * factor);
            int big;
            // Shelves span 10 m above the base to 3 m below the crown, on the scaled reach and
            // trunk.
            int shelves = ShelvesOn(place, tree, tree.position.y + 10f, crown - 3f, reach * factor, trunk * factor, out big);
            tally.Climb++;
            tally.ClimbFactor = factor;
            tally.Shelves = shelves;
            tally.ShelvesBig = big;
            // The mark carries the spawner id, so ForgetRun can drop it when this spawner starts
            // over.
            tally.Marks.Add(new GiantMark { Spawner = spawner.GetInstanceID(), Base = tree.position, Reach = reach * factor });
            GiantLog(place, "giant climbable Big Redwood x" + factor.ToString("F2", CultureInfo.InvariantCulture)
                + " at (" + G(tree.position.x) + ", " + G(tree.position.y) + ", " + G(tree.position.z) + ") height " + G(height * factor)
                + " top " + G(top) + (hasCamp ? " camp " + G(camp.y) : " no camp") + " crown from " + G(crown)
                + " reach " + G(reach * factor) + " trunk " + G(trunk * factor)
                + " nudge " + G(nudge) + " sink " + G(sink) + " shelves " + shelves + " (2x and up " + big + ")");
            // Silhouettes receive the unscaled measures and the original scale, so they size
            // themselves from the vanilla tree.
            RootsSilhouettes(job, spawner, tree, scale, height, reach, trunk, ring, foot, hasCamp, camp, tally);
        }
    }
}
