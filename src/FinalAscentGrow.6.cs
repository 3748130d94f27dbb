using System;
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        // Lifts every rising hazard whose top stands above the dome's lowest band by the place's height
        // growth, keeps its minimum marker in place and stretches its travel time so its speed stays the
        // same. Returns how many hazards moved.
        private static int GrowDome(ChainInstance place)
        {
            var growth = place.Grow.y;
            var bands = Of(place.Kind).Bands;
            // With no positive growth or no band map, nothing is moved and 0 is returned.
            if (growth <= 0f || bands == null)
            {
                Plugin.Log.LogWarning(string.Format("{0} Grow {1} slot {2}: no height growth or bands - dome left as is.",
                    Tag, place.Kind, place.Index + 1));
                return 0;
            }

            var rootY = place.Root.transform.position.y;
            var moved = new List<string>();
            foreach (var rising in place.Root.GetComponentsInChildren<LavaRising>(true))
            {
                // A hazard without a top or lava cannot be measured. Hazards of type 2 and tops at
                // or below the lowest band, measured from the root, stay as they are.
                if (rising.risingFieldType == (LavaRising.RisingFieldType)2
                    || rising.topTransform == null
                    || rising.lava == null
                    || rising.topTransform.position.y - rootY <= bands[0])
                {
                    continue;
                }

                // The minimum marker's world position is recorded before the top moves and written
                // back afterwards, so a marker that moves along with the top still stays where it
                // was.
                var minimum = rising.heightMinimumTransform;
                UnityEngine.Vector3? keep = null;
                if (minimum != null)
                {
                    keep = minimum.position;
                }
                // The travel distance must be measured before the top is raised on the next lines.
                // RiseTravel gets the old distance plus the growth.
                var travel = rising.topTransform.position.y - rising.lava.transform.position.y;
                var time = RiseTravel(rising.travelTime, travel, growth);
                rising.topTransform.position += new UnityEngine.Vector3(0f, growth, 0f);
                if (keep.HasValue)
                {
                    minimum.position = keep.Value;
                }
                // The old travelTime is logged before it is overwritten, which gives the "old ->
                // new" pair. Keep the assignment after this line.
                moved.Add(string.Format(CultureInfo.InvariantCulture, "{0} top {1:0.0} travel {2:0.0}s -> {3:0.0}s",
                    rising.risingFieldType, rising.topTransform.position.y - rootY, rising.travelTime, time));
                rising.travelTime = time;
            }

            // The partner's back set is added to the log only when Lead is nonzero.
            Plugin.Log.LogInfo(string.Format("{0} Grow {1} slot {2}: dome +{3}", Tag, place.Kind, place.Index + 1,
                    growth.ToString("0.0", CultureInfo.InvariantCulture))
                + (Lead(place) != UnityEngine.Vector3.zero ? " on its partner's back set " + FinalAscentBuilder.Fmt(Lead(place)) : "")
                + ", " + (moved.Count > 0 ? string.Join(" / ", moved) : "no rising hazard above the bands") + ".");
            return moved.Count;
        }

        internal static UnityEngine.Vector3 VolcanoCutShift(int i, out float lift)
        {
            return VolcanoCutShift(FinalAscentChain.Instances, i, out lift);
        }

        // The shift of the vanilla Volcano cutout: the Caldera or Gloom head's own back set plus, when the
        // next place is a dome owned by it, the dome's back set, whose height is returned as the lift.
        // Every other place keeps the vanilla cut.
        internal static UnityEngine.Vector3 VolcanoCutShift(IList<ChainInstance> places, int i, out float lift)
        {
            lift = 0f;
            if (i < 0 || i >= places.Count
                || (places[i].Kind != ChainKind.Caldera && places[i].Kind != ChainKind.Gloom))
            {
                return UnityEngine.Vector3.zero;
            }

            var shift = Back(places[i]);
            // The lift is taken only when the very next place is a dome whose Owner is this head.
            // A dome owned elsewhere leaves the head's own shift.
            if (i + 1 < places.Count && places[i + 1].Owner == i && FinalAscentChain.IsDome(places[i + 1].Kind))
            {
                lift = Back(places[i + 1]).y;
                shift += Back(places[i + 1]);
            }
            return shift;
        }

        // Self-checks of the dome growth: the Kiln and Citadel plans and band maps, the rising hazard's
        // speed, the paired Grow and the Volcano cutout.
        internal static void DomeSelfTest(Action<string, bool, string> check)
        {
            foreach (var kind in new[] { ChainKind.Kiln, ChainKind.Citadel })
            {
                var plan = PlanOf(kind);
                var exactY = kind == ChainKind.Kiln ? KilnStep : CitadelStep;
                var shapeOk = plan.Axis == ScaleAxis.Height
                    && MathF.Abs(exactY - plan.Whole) < 0.5f
                    && plan.Growth.Count == 4;
                foreach (var percent in new[] { GiantFrom, 300, RestFrom, 500 })
                {
                    shapeOk = shapeOk
                        && plan.Growth.TryGetValue(percent, out var grown)
                        && grown.x == 0f && grown.z == 0f
                        && grown.y == exactY * (percent - 100) / 100f
                        && grown.y * 16f == MathF.Round(grown.y * 16f);
                }

                check.Invoke(string.Format("{0} grows {1:F0} per +100 % in y only, close to its whole height {2:F1}", kind, exactY, plan.Whole)
                    , shapeOk, null);
                var bands = Of(kind).Bands;
                var sorted = bands != null && bands.Length >= 2 && bands.Length % 2 == 0;
                // The loop has no body: the step part sets sorted from each pair before moving on,
                // so sorted stays true only if every band is strictly higher than the one before
                // it. Together with the even count of at least two, this is what later band
                // lookups rely on.
                for (var k = 1; sorted && k < bands.Length; sorted = bands[k] > bands[k - 1], k++)
                {
                }
                var campY = FinalAscentChain.DomeCampY(kind);
                var rigidAbove = campY - (sorted ? bands[bands.Length - 1] : 0f);
                var plaqueOk = sorted && rigidAbove >= 100f
                    && Of(kind).Cut == bands[0];
                check.Invoke(string.Format("{0} bands sorted, rigid top {1:F1} >= {2:F0}", kind, rigidAbove, 100f), plaqueOk, null);

                var openOk = OpenKinds.Contains(kind) && !LowOpenKinds.Contains(kind)
                    && !Of(kind).LowOpen && !HasLowStep(kind);
                check.Invoke(string.Format("{0} open above 100 %, no step below 100 %", kind), openOk, null);

                // Every band map from 200 % to 500 %: monotone, exact round trip, foot fixed, camp and
                // top raised by the growth; without growth the map leaves heights alone.
                var areaOk = sorted;
                for (var percent = 200; sorted && percent <= 500; percent += 100)
                {
                    var growth = exactY * (percent - 100) / 100f;
                    var previous = float.MinValue;
                    for (var y = 600f; y <= 1300f; y += 0.5f)
                    {
                        var carried = DomeRaise(bands, growth, y);
                        // Each raised height must not fall below the previous one, and lowering it
                        // must give back y within HullTeeReach.
                        areaOk = areaOk && carried >= previous && MathF.Abs(DomeLower(bands, growth, carried) - y) < HullTeeReach;
                        previous = carried;
                    }
                    areaOk = areaOk && DomeRaise(bands, growth, bands[0]) == bands[0]
                        && DomeRaise(bands, growth, bands[0] - 7f) == bands[0] - 7f
                        && DomeRaise(bands, growth, campY) == campY + growth
                        && MathF.Abs(DomeLower(bands, growth, campY + growth) - campY) < HullTeeReach
                        && MathF.Abs(DomeRaise(bands, growth, bands[bands.Length - 1]) - (bands[bands.Length - 1] + growth)) < HullTeeReach;
                }
                // With zero growth the map must return heights unchanged.
                areaOk &= DomeRaise(bands, 0f, TongueLoose) == TongueLoose;
                check.Invoke(string.Format("{0} band map monotone, round trip, foot fixed, top + growth", kind), areaOk, null);
            }

            check.Invoke("Kiln music trigger lies under its band", KilnStingerY < KilnBands[0], null);

            // A rising hazard keeps its vanilla speed when its curve is raised by the Kiln's 300 % growth.
            const float mainSpeed = 0.26283333f;
            // Worked numbers: the old speed is 315.4 / 1200 = 0.262833. After a 730 lift the
            // distance is 1045.4, so the same speed needs about 3977.5 s. The second call expects
            // a 0.5 travel to keep its 1200 s.
            var updated = RiseTravel(1200f, 315.4f, 730f);
            var resumedOk = MathF.Abs(1045.4f / updated - mainSpeed) < 1e-5f
                && RiseTravel(1200f, 0.5f, 730f) == 1200f;
            check.Invoke("rising hazard keeps its speed", resumedOk, updated.ToString("F1", CultureInfo.InvariantCulture));

            // A dome owned by another place grows on its partner's slider, a place at 100 % or owned
            // elsewhere does not, and the grown keys stay distinct per index and kind.
            var owner = new ChainInstance { Index = 0, Owner = 0, Kind = ChainKind.Caldera, Percent = 300 };
            var docked = new ChainInstance { Index = 1, Owner = 0, Kind = ChainKind.Kiln, Percent = 300 };
            var own = new ChainInstance { Index = 1, Owner = 0, Kind = ChainKind.Kiln, Percent = 100 };
            var booth = new ChainInstance { Index = 2, Owner = 2, Kind = ChainKind.Alpine, Percent = 300, ModId = "x" };
            check.Invoke("a pair's grown dome grows on its partner's root, once per kind",
                Grows(owner) && Grows(docked) && !Grows(own) && !Grows(booth)
                    && GrownKey(7, ChainKind.Caldera) != GrownKey(7, ChainKind.Kiln)
                    && GrownKey(7, ChainKind.Kiln) != GrownKey(8, ChainKind.Kiln)
                    && GrownKey(-7, ChainKind.Kiln) != GrownKey(7, ChainKind.Kiln), null);

            // The Volcano cutout follows the Caldera or Gloom head and its paired dome's Grow.
            var caldera300 = PlanOf(ChainKind.Caldera).Growth[300];
            var gloomGiant = PlanOf(ChainKind.Gloom).Growth[GiantFrom];
            var kiln300 = PlanOf(ChainKind.Kiln).Growth[300];
            var citadelGiant = PlanOf(ChainKind.Citadel).Growth[GiantFrom];
            var cutoutOk = CutCase(ChainKind.Caldera, UnityEngine.Vector3.zero, ChainKind.Kiln, UnityEngine.Vector3.zero, true, UnityEngine.Vector3.zero, 0f)
                && CutCase(ChainKind.Caldera, caldera300, ChainKind.Kiln, UnityEngine.Vector3.zero, true, caldera300, 0f)
                && CutCase(ChainKind.Caldera, UnityEngine.Vector3.zero, ChainKind.Kiln, kiln300, true, kiln300, kiln300.y)
                && CutCase(ChainKind.Gloom, gloomGiant, ChainKind.Citadel, citadelGiant, true,
                           gloomGiant + citadelGiant, citadelGiant.y)
                && CutCase(ChainKind.Gloom, gloomGiant, ChainKind.Citadel, citadelGiant, false, gloomGiant, 0f)
                && CutCase(ChainKind.Nadir, UnityEngine.Vector3.zero, ChainKind.Citadel, citadelGiant, false,
                           UnityEngine.Vector3.zero, 0f);
            check.Invoke("vanilla Volcano cutout follows Caldera/Gloom and their paired dome, unscaled stays", cutoutOk, null);

            CitadelSelfTest(check);
            KilnSelfTest(check);
        }

        private static bool CutCase(ChainKind head, UnityEngine.Vector3 headGrow, ChainKind dome,
                                    UnityEngine.Vector3 domeGrow, bool paired,
                                    UnityEngine.Vector3 shift, float lift)
        {
            var places = new List<ChainInstance>
            {
                new ChainInstance { Index = 0, Owner = 0, Kind = head, Grow = headGrow },
                new ChainInstance { Index = 1, Owner = paired ? 0 : 1, Kind = dome, Grow = domeGrow },
            };
            var actual = VolcanoCutShift(places, 0, out var actualLift);
            var later = VolcanoCutShift(places, 1, out var laterLift);
            // Index 1 holds the dome, not a head, so it must produce neither a shift nor a lift.
            return actual == shift && actualLift == lift && later == UnityEngine.Vector3.zero && laterLift == 0f;
        }

        // The climb's scale: 1 below 200 %, above that 50 % per 100 % over 100 %, capped at 3.
        internal static float ClimbFactor(int percent)
        {
            // For example, 300 % gives 1 + 0.5 * 2 = 2 and 500 % gives 3. Anything higher is
            // capped at 3.
            return percent < GiantFrom ? 1f
                : MathF.Min(3f, 1f + 0.5f * (percent - 100) / 100f);
        }

        // The extra silhouettes: one per 100 % above 100 % from 200 % on, none below; each one's factor
        // starts at 2, grows 0.5 per 100 % above 200 % plus half its own random share, kept within 2..4.
        internal static int SilhouetteCount(int percent)
        {
            // Integer division: 250 % gives 1 and 300 % gives 2.
            return percent >= GiantFrom ? (percent - 100) / 100 : 0;
        }

        internal static float SilhouetteFactor(int percent, float u)
        {
            return percent < GiantFrom ? 1f
                : UnityEngine.Mathf.Clamp(2f + 0.5f * (percent - GiantFrom) / 100f + 0.5f * u, 2f, 4f);
        }

        // The tropics add one giant per TropicsSpan of height growth, six at most; each slot's top sits
        // three quarters up its share of the growth.
        internal static int TropicsGiantCount(float dH)
        {
            // Any positive growth gets at least one giant, even when dH / TropicsSpan rounds to 0.
            return dH > 0f ? UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(dH / TropicsSpan), 1, 6) : 0;
        }

        internal static float TropicsTop(int slot, int count, float cut, float dH)
        {
            // For example, cut 0, dH 100 and two slots put slot 0 at 37.5 and slot 1 at 87.5. The
            // Max guards a count of 0.
            return cut + dH * (slot + 0.75f) / UnityEngine.Mathf.Max(1, count);
        }

        // The gloom's factor: 2.2 plus its random share.
        internal static float GloomFactor(float u)
        {
            return 2.2f + 1f * u;
        }

        // Lowers a giant's factor in steps of 0.1, never below 1.2 and at most 40 times, until its top
        // stays below 150 above the camp and it no longer reaches over the camp.
        internal static float ClimbFit(float factor, float height, float reach, float baseY, float campY, float campDistance)
        {
            var f = factor;
            // The first pass tests the factor as given, because the step of 0.1 happens only after
            // a failed pass. A factor at or below 1.2 comes back unchanged. The result is the
            // first factor that clears both tests, or the value left after 40 steps or at the 1.2
            // floor.
            for (var i = 0; i < 40 && f > 1.2f; f = UnityEngine.Mathf.Max(1.2f, Round16(f - 0.1f)), i++)
            {
                var x = baseY + height * f;
                var overlapsAnchor = x > campY + 150f;
                var sheetOverlap = x > campY - 25f && campDistance < reach * f + 40f;
                if (!overlapsAnchor && !sheetOverlap)
                {
                    break;
                }
            }
            return f;
        }

        internal static float GiantHash01(uint salt, int a, int b)
        {
            // The low 24 bits divided by 2^24 give a value in [0, 1) that float holds exactly, in
            // steps of 1/16777216.
            return (FinalAscentSummitScree.Mix(salt, (uint)a, (uint)b) & 0xffffffU) / 16777216f;
        }

        // The off-map flank positions on both sides, ordered by a seeded random key per cell, ties by x
        // then z.
        internal static List<UnityEngine.Vector2> SilhouetteLattice(uint salt)
        {
            var keyed = new List<KeyValuePair<float, UnityEngine.Vector2>>();
            for (var side = 0; side < 2; side++)
            {
                for (var i = 0; i < FlankX.Length; i++)
                {
                    for (var j = 0; j < FlankZ.Length; j++)
                    {
                        // Adding side * 100 keeps the cell ids of the two sides distinct only
                        // while FlankX has at most 100 entries.
                        var cell = side * 100 + i;
                        var u = GiantHash01(salt, cell, j);
                        keyed.Add(new KeyValuePair<float, UnityEngine.Vector2>(u,
                            new UnityEngine.Vector2(side == 0 ? -FlankX[i] : FlankX[i], FlankZ[j])));
                    }
                }
            }
            // A full tie-break on x, then z, gives equal hash keys one fixed order, so the same
            // salt always yields the same lattice.
            keyed.Sort((p, q) =>
            {
                var c = p.Key.CompareTo(q.Key);
                return c != 0 ? c : p.Value.x.CompareTo(q.Value.x) == 0 ? p.Value.y.CompareTo(q.Value.y) : p.Value.x.CompareTo(q.Value.x);
            });
            var lattice = new List<UnityEngine.Vector2>(keyed.Count);
            foreach (var pair in keyed) lattice.Add(pair.Value);
            return lattice;
        }

        // The gloom's giants: one, a second past 1.5 and a third past 3 steps of growth; each target sits
        // near the middle of its slot, and a z belongs to the first target within the window.
        internal static int GloomGiantCount(float dz, float per100)
        {
            // The 0.5 margin means exactly 1.5 steps do not add a giant. With per100 = 100, dz 151
            // gives 2 and dz 301 gives 3.
            return dz > 0f && per100 > 0f ? 1 + (dz > 1.5f * per100 + 0.5f ? 1 : 0) + (dz > 3f * per100 + 0.5f ? 1 : 0) : 0;
        }

        internal static float[] GloomTargets(float zMin, float zMax, int count, uint salt)
        {
            var targets = new float[UnityEngine.Mathf.Max(0, count)];
            var slot = (zMax - zMin) / UnityEngine.Mathf.Max(1, count);
            for (var i = 0; i < targets.Length; i++)
            {
                // The offset stays within ±5 % of a slot, so targets stay in their own slots.
                var off = (GiantHash01(salt, i, 53) * 2f - 1f) * 0.05f;
                targets[i] = Round16(zMin + slot * (i + 0.5f + off));
            }
            return targets;
        }

        internal static float GloomWindowOf(float span, int count)
        {
            // Each window is 20 % of a slot, at most 200. For example, span 1000 with two giants
            // gives 100.
            return UnityEngine.Mathf.Min(200f, 0.2f * span / UnityEngine.Mathf.Max(1, count));
        }

        internal static int GloomSlotOf(float z, float[] targets, float window)
        {
            for (var i = 0; targets != null && i < targets.Length; i++)
            {
                // When windows overlap, the lower index wins. No match or null targets give -1.
                if (UnityEngine.Mathf.Abs(z - targets[i]) <= window) return i;
            }
            return -1;
        }

        // The Roots grow giants unless their variant is listed in GiantlessRoots.
        internal static bool GiantVariantOk(ChainKind kind, string variant)
        {
            // Kinds other than Roots, and a null variant, always pass.
            return kind != ChainKind.Roots || variant == null
                || Array.IndexOf(GiantlessRoots, variant) < 0;
        }

        // The shelves: one per 14 units of height plus one, capped at 140; the scale follows the random
        // share with steps at 0.5, ShelfThreeFrom, 0.9 and ShelfFiveFrom.
        internal static int ShelfCount(float from, float to)
        {
            // For example, 0 to 28 gives 3 shelves and equal ends give 1. A reversed range gives
            // 0.
            return to >= from ? UnityEngine.Mathf.Min(140, UnityEngine.Mathf.FloorToInt((to - from) / 14f) + 1) : 0;
        }

        internal static int ShelfScaleOf(float u)
        {
            // The steps are only ordered if ShelfThreeFrom lies between 0.5 and 0.9 and
            // ShelfFiveFrom lies above 0.9.
            return u < 0.5f ? 1 : u < ShelfThreeFrom ? 2 : u < 0.9f ? 3 : u < ShelfFiveFrom ? 4 : 5;
        }

        // A shelf's largest scale from its clearance to the range's ends: one more per 2 units, 1 to 5.
        internal static int ShelfCap(float height, float from, float to)
        {
            var clear = UnityEngine.Mathf.Min(height - from, to - height);
            // For example, a clearance of 5 allows scale 3. Heights near either end are limited to
            // 1.
            return UnityEngine.Mathf.Clamp(1 + UnityEngine.Mathf.FloorToInt(clear / 2f), 1, 5);
        }

        // The shelves' spacing: two picks need 3 units per scale step between them, measured over height
        // and around the radius. DirOf snaps the angle to the nearest octant and turns the rest.
        internal static float ShelfNeed(int a, int b)
        {
            return 3f * (a + b);
        }

        internal static UnityEngine.Vector2 DirOf(float angle)
        {
            // 0.7853982 is pi/4. Rounding to the nearest octant leaves a remainder within about
            // ±0.39, well inside Turn's ±0.9 clamp. The double modulo maps negative n into 0..7.
            var n = UnityEngine.Mathf.RoundToInt(angle / 0.7853982f);
            return Turn(Octants[((n % 8) + 8) % 8], angle - n * 0.7853982f);
        }

        internal static bool ShelfApart(ShelfPick a, ShelfPick b, float radius)
        {
            var dh = a.Height - b.Height;
            var dc = (DirOf(a.Angle) - DirOf(b.Angle)) * radius;
            var need = ShelfNeed(a.Scale, b.Scale);
            // Squared lengths are compared against the squared need, so no square root is taken.
            return dh * dh + dc.sqrMagnitude >= need * need;
        }

        internal static List<ShelfPick> ShelfScatter(float from, float to, float radius, int want, uint salt)
        {
            var picks = new List<ShelfPick>();
            if (!(to > from) || want <= 0) return picks;
            // A radius below 1 is treated as 1.
            var r = UnityEngine.Mathf.Max(radius, 1f);
            // Each wanted shelf gets at most 40 tries, so crowded ranges can return fewer than
            // want.
            for (var i = 0; i < want * 40 && picks.Count < want; i++)
            {
                // The different second hash keys give each attempt separate draws for height,
                // angle and scale.
                var pick = new ShelfPick { Height = from + (to - from) * GiantHash01(salt, i, 31), Angle = 6.2831855f * GiantHash01(salt, i, 37) };
                pick.Scale = UnityEngine.Mathf.Min(ShelfScaleOf(GiantHash01(salt, i, 41)), ShelfCap(pick.Height, from, to));
                var ok = true;
                for (var j = 0; ok && j < picks.Count; j++)
                {
                    ok = ShelfApart(pick, picks[j], r);
                }
                if (ok) picks.Add(pick);
            }
            return picks;
        }

        // Rotate dir by angle, clamped to ±0.9 for the taylor series (real callers are small turns);
        // the result stays unit length.
        internal static UnityEngine.Vector2 Turn(UnityEngine.Vector2 dir, float angle)
        {
            var a = UnityEngine.Mathf.Clamp(angle, -0.9f, 0.9f);
            var a2 = a * a;
            // These are truncated Taylor series for sin and cos. They drift slightly from unit
            // length, so the result is renormalised below.
            var sin = a * (1f - a2 / 6f * (1f - a2 / 20f));
            var cos = 1f - a2 / 2f * (1f - a2 / 12f * (1f - a2 / 30f));
            var rotated = new UnityEngine.Vector2(dir.x * cos - dir.y * sin, dir.x * sin + dir.y * cos);
            var mag = UnityEngine.Mathf.Sqrt(rotated.x * rotated.x + rotated.y * rotated.y);
            // A zero input has no direction, so it falls back to (1, 0).
            return mag > 0f ? rotated / mag : new UnityEngine.Vector2(1f, 0f);
        }
    }
}
