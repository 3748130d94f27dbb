/*
 * Builds and checks the basin's floor-level extras and fingerprints the finished layout. FindsOf
 * derives per-kind counts from one seed scaled by the layout percent, then calls the placers in a
 * fixed order; each placer draws up to 200 candidate spots per wanted item from mixed rolls, tests
 * them against the floor, and appends the ones that pass to lay.Finds or lay.Overhangs. FindSolid
 * records each accepted spot in lay.FloorDiscs, so the order of the placer calls decides which
 * spots are recorded first. PrintOf folds the layout's contents into one uint through
 * FinalAscentGrow.Print. FeatureSelfTest builds layouts twice, compares their prints and checks
 * dams, refuges, wreck pieces, treasures, bridges and drift through a caller-supplied check
 * callback.
 */
namespace TrueFinalAscent
{
    using System.Collections.Generic;
    using System.Globalization;
    using UnityEngine;

    // The basin's floor and shore: the layout's print, its self test and
    // the floor finds (overhangs, anchors, barrels, nets, clams, loot).
    internal static partial class FinalAscentShoreFlat
    {
        // A small find's anchor spot on an island: the first point, going
        // inward from three quarters of the radius to three tenths, whose
        // ground stays near the island's top.  A negative index means the
        // rest island.  Returns false if nothing answers.
        private static bool Anchor(
            FinalAscentShoreFlat.Layout lay,
            int i,
            Vector2 u,
            out Vector3 at)
        {
            // The rest island takes no ground samples, so this branch always succeeds: the spot
            // lies 0.75 × Least along u from the rest island's centre and 0.25 m above its Top,
            // with every coordinate snapped by Round16.
            if (i < 0)
            {
                FinalAscentGrow.RestIsland r = lay.Rest;
                Vector2 c = new Vector2(r.X, r.Z) + (u * (0.75f * r.Least));
                at = new Vector3(
                    FinalAscentGrow.Round16(c.x),
                    FinalAscentGrow.Round16(r.Top + 0.25f),
                    FinalAscentGrow.Round16(c.y));
                return true;
            }

            // Ordinary islands are sampled along u from the outside in, so the spot that is found
            // is the outermost one that still reaches the top.
            FinalAscentShoreFlat.Island one = lay.Islands[i];

            // The steps are 0.75, 0.70 … 0.30, ten samples in all. The bound sits just below 0.3
            // so that the last sample is still taken when repeated float subtraction of 0.05 lands
            // slightly under 0.3.
            for (float frac = 0.75f; frac >= 0.299f; frac -= 0.05f)
            {
                Vector2 c = new Vector2(one.X, one.Z) + (u * (frac * one.Radius));
                float ground = FinalAscentShoreFlat.Height(lay, c.x, c.y);
                // A sample counts as the island's top when its ground is within 0.75 m of Top. For
                // Top 11, ground of 10.25 or more is accepted, and the find then sits at ground +
                // 0.25.
                if (ground >= one.Top - 0.75f)
                {
                    at = new Vector3(
                        FinalAscentGrow.Round16(c.x),
                        FinalAscentGrow.Round16(ground + 0.25f),
                        FinalAscentGrow.Round16(c.y));
                    return true;
                }
            }

            // No sample reached the top, so the out value is zero and callers must check the
            // return value before using it.
            at = Vector3.zero;
            return false;
        }

        // A point on the quadratic curve a-m-b at t.
        internal static Vector3 Bezier(Vector3 a, Vector3 m, Vector3 b, float t)
        {
            // Bernstein form: t = 0 gives a, t = 1 gives b, and t = 0.5 gives 0.25a + 0.5m +
            // 0.25b. The bridge check uses t = 0.5 for its midpoint height.
            float u = 1f - t;
            return (u * u * a) + (2f * u * t * m) + (t * t * b);
        }

        // How far p lies from segment a-b.
        private static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
        {
            // p is projected onto the segment and the parameter is clamped to [0, 1], so points
            // beyond either end measure to that endpoint. A segment with squared length at most
            // 1e-6 is treated as point a. Example: a (0,0), b (10,0), p (5,3) gives t 0.5 and
            // distance 3; p (-4,3) is clamped to t 0 and gives distance 5.
            Vector2 s = b - a;
            float q = s.sqrMagnitude;
            float t = (q > 1e-06f) ? Mathf.Clamp01(Vector2.Dot(p - a, s) / q) : 0f;
            return (a + (s * t) - p).magnitude;
        }

        // Whether two plan segments properly cross.
        private static bool Crosses(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            // Side is the 2D cross product, and its sign tells on which side of line p→q the point
            // r lies. Both products must be strictly negative, so segments that touch, share an
            // endpoint or are collinear (a product of 0) do not count as crossing.
            float Side(Vector2 p, Vector2 q, Vector2 r) { return ((q.x - p.x) * (r.y - p.y)) - ((q.y - p.y) * (r.x - p.x)); }
            float d1 = Side(a, b, c);
            float d2 = Side(a, b, d);
            float d3 = Side(c, d, a);
            float d4 = Side(c, d, b);
            return (d1 * d2 < 0f) && (d3 * d4 < 0f);
        }

        // The layout's fingerprint: counts, dams, islands, shapes, dressing,
        // floor, caves, canyon, wreck pieces, treasures, bridges and drift.
        internal static uint PrintOf(FinalAscentShoreFlat.Layout lay)
        {
            // Every value goes into one list that is handed once to FinalAscentGrow.Print. The six
            // list counts lead, and the sections follow in a fixed order.
            List<object> vs = new List<object> { lay.Islands.Count, lay.Dams.Count, lay.Pieces.Count, lay.Treasures.Count, lay.Bridges.Count, lay.Drift.Count };
            for (int k = 0; k < lay.Dams.Count; k++)
            {
                FinalAscentShoreFlat.Dam one = lay.Dams[k];
                vs.Add(one.A);
                vs.Add(one.B);
                vs.Add(one.Bow);
                vs.Add(one.Half);
                // Each dam adds its island indices, Bow and Half, plus only its middle crest
                // sample and middle plan point rather than every sample. With nine samples that is
                // index 4. The arrays must be non-empty.
                vs.Add(one.Crest[one.Crest.Length / 2]);
                vs.Add(new Vector2(one.X[one.X.Length / 2], one.Z[one.Z.Length / 2]));
            }
            for (int k = 0; k < lay.Islands.Count; k++)
            {
                FinalAscentShoreFlat.Island one = lay.Islands[k];
                // Only refuge or wreck islands add their centre and top; other islands leave no
                // trace in this section.
                if (one.Refuge || one.Wreck)
                {
                    vs.Add(new Vector3(one.X, one.Top, one.Z));
                }
            }
            // Each Print* helper appends its own section to the same list, so this call order
            // fixes where the sections land among the values.
            FinalAscentShoreFlat.PrintShapes(lay, vs);
            FinalAscentShoreFlat.PrintDress(lay, vs);
            FinalAscentShoreFlat.PrintFloor(lay, vs);
            FinalAscentShoreFlat.PrintCaves(lay, vs);
            FinalAscentShoreFlat.PrintCanyon(lay, vs);
            for (int k = 0; k < lay.Pieces.Count; k++)
            {
                FinalAscentShoreFlat.Piece one = lay.Pieces[k];
                vs.Add(one.Part);
                vs.Add(one.Role);
                vs.Add(new Vector3(one.X, one.Yaw, one.Z));
                vs.Add(one.Sink);
            }

            for (int k = 0; k < lay.Treasures.Count; k++)
            {
                FinalAscentShoreFlat.Treasure one = lay.Treasures[k];
                vs.Add(new Vector2(one.X, one.Z));
                vs.Add(one.Floor);
                vs.Add(one.Top);
            }

            for (int k = 0; k < lay.Bridges.Count; k++)
            {
                FinalAscentShoreFlat.Bridge one = lay.Bridges[k];
                vs.Add(one.From);
                vs.Add(one.To);
                vs.Add(one.Hang);
            }

            for (int k = 0; k < lay.Drift.Count; k++)
            {
                vs.Add(lay.Drift[k]);
            }

            return FinalAscentGrow.Print(vs.ToArray());
        }

        // The shore features' self test at 100 % and 500 %.
        internal static void FeatureSelfTest(System.Action<string, bool, string> check)
        {
            // Each percent is run twice with identical arguments. The first percent,
            // CanyonFromPercent, is built unshifted; 500 is shifted by apart, which is 4 ×
            // FlatWhole snapped by Round16. The last LayoutOf argument is true only from 400 % up.
            CultureInfo inv = CultureInfo.InvariantCulture;
            float apart = FinalAscentGrow.Round16(4f * FinalAscentGrow.FlatWhole);
            int[] ps = { FinalAscentShoreFlat.CanyonFromPercent, 500 };
            for (int p = 0; p < ps.Length; p++)
            {
                int percent = ps[p];
                float shift = percent == FinalAscentShoreFlat.CanyonFromPercent ? 0f : apart;
                FinalAscentShoreFlat.Layout once = FinalAscentShoreFlat.LayoutOf(
                    percent,
                    shift,
                    (uint)(12648430 + percent),
                    percent >= 400);
                FinalAscentShoreFlat.Layout twice = FinalAscentShoreFlat.LayoutOf(
                    percent,
                    shift,
                    (uint)(12648430 + percent),
                    percent >= 400);
                // Matching prints show that LayoutOf gives the same result for the same arguments.
                // The print is reported in hexadecimal.
                string tag = "flat extras p" + percent.ToString(inv) + ": ";
                check(
                    tag + "layout repeats",
                    FinalAscentShoreFlat.PrintOf(once) == FinalAscentShoreFlat.PrintOf(twice),
                    FinalAscentShoreFlat.PrintOf(once).ToString("x8"));

                // Each flag is narrowed with &=, so a single failing dam fails its whole check.
                // keep and over gather the lowest and highest crest samples for the report.
                bool below = true;
                bool under = true;
                bool near = true;
                bool under2 = true;
                float keep = float.PositiveInfinity;
                float over = float.NegativeInfinity;
                for (int i = 0; i < once.Dams.Count; i++)
                {
                    FinalAscentShoreFlat.Dam one = once.Dams[i];
                    // The Gap of each dam must lie between 25 and 60, with 0.01 of slack at each
                    // end.
                    below &= (one.Gap >= 24.99f) && (one.Gap <= 60.01f);
                    int last = one.X.Length - 1;
                    Vector2 from = new Vector2(one.X[0], one.Z[0]);
                    Vector2 to = new Vector2(one.X[last], one.Z[last]);
                    float gap = 0f;
                    for (int k = 0; k <= last; k++)
                    {
                        // Every crest sample must lie in 7.8025..8.885. The report subtracts 0.5
                        // from the extremes before printing them as heights over the floor.
                        under &= (one.Crest[k] >= 7.8025f) && (one.Crest[k] <= 8.885f);
                        keep = Mathf.Min(keep, one.Crest[k]);
                        over = Mathf.Max(over, one.Crest[k]);
                        // gap becomes the largest distance of any sample from the straight chord
                        // between the dam's first and last samples. A perfectly straight dam gives
                        // 0 and fails the "near" test, which needs at least 3 m of bow.
                        gap = Mathf.Max(gap, FinalAscentShoreFlat.SegmentDistance(new Vector2(one.X[k], one.Z[k]), from, to));
                    }

                    near &= gap >= 3f;
                    // The middle crest sample must sit at least 4.075 under 13, that is at 8.925
                    // or lower.
                    under2 &= (13f - one.Crest[last / 2]) >= 4.075f;
                }

                // At least 8 dams are needed at the first percent and 40 at 500 %, and every Gap
                // must be in range.
                check(
                    tag + "dams join islands 25-60 apart",
                    (once.Dams.Count >= ((percent == FinalAscentShoreFlat.CanyonFromPercent) ? 8 : 40)) && below,
                    once.Dams.Count.ToString(inv));
                check(
                    tag + "dam crests 1.7-3.4 m over low water, ~10 m under high water",
                    under && under2,
                    string.Format(
                        inv,
                        "{0:0.00}..{1:0.00} over the floor",
                        keep - 0.5f,
                        over - 0.5f));
                check(tag + "dams bow off their centre line", near, null);
                // Only Dams[0] is tested. The height field at its middle sample may sit at most
                // 0.2 below that sample's crest, so the field must carry the dam.
                FinalAscentShoreFlat.Dam lowest = (once.Dams.Count > 0) ? once.Dams[0] : null;
                if (lowest != null)
                {
                    int mid = lowest.X.Length / 2;
                    float field = FinalAscentShoreFlat.Height(once, lowest.X[mid], lowest.Z[mid]);
                    check(tag + "dam crest in the height field", field >= (lowest.Crest[mid] - 0.2f), string.Format(inv, "{0:0.00} vs {1:0.00}", field, lowest.Crest[mid]));
                }

                // need counts the dams whose two islands both fail Dry. refuges counts the refuge
                // islands whose Top − 0.5 clears TideHigh. The two counts must match exactly.
                int refuges = 0;
                int need = 0;
                for (int i = 0; i < once.Dams.Count; i++)
                {
                    FinalAscentShoreFlat.Dam one = once.Dams[i];
                    if ((FinalAscentShoreFlat.Dry(once.Islands[one.A]) == false) && (FinalAscentShoreFlat.Dry(once.Islands[one.B]) == false))
                    {
                        need++;
                    }
                }

                for (int i = 0; i < once.Islands.Count; i++)
                {
                    FinalAscentShoreFlat.Island one = once.Islands[i];
                    refuges += (one.Refuge && ((one.Top - 0.5f) > FinalAscentShoreFlat.TideHigh)) ? 1 : 0;
                }

                check(tag + "a dry refuge on every dam between flooding islands", refuges == need, refuges.ToString() + "/" + need.ToString());

                int pieces = once.Pieces.Count;
                int big = 0;
                bool high = true;
                // Pieces with the Refuge role are counted, and each must stand on an island whose
                // Top is within PuffPoint of 11.
                for (int i = 0; i < once.Pieces.Count; i++)
                {
                    FinalAscentShoreFlat.Piece one = once.Pieces[i];
                    if (one.Role == FinalAscentShoreFlat.WreckRole.Refuge)
                    {
                        big++;
                        high &= Mathf.Abs(once.Islands[one.Island].Top - 11f) < FinalAscentShoreFlat.PuffPoint;
                    }
                }

                // The piece count must fall in round(6 × SizeScale) .. round(10 × SizeScale); a
                // scale of 1 gives 6..10. There may be at most one refuge piece.
                float brim = FinalAscentShoreFlat.SizeScale(percent);
                check(tag + "crash trail 6-10 pieces (grown with the size), at most one refuge on a flooding island", ((pieces >= Mathf.RoundToInt(6f * brim)) && (pieces <= Mathf.RoundToInt(10f * brim))) && (big <= 1) && high, pieces.ToString() + " pieces, " + big.ToString() + " refuge(s)");

                bool spared = true;
                bool keepFree = true;
                for (int i = 0; i < once.Pieces.Count; i++)
                {
                    FinalAscentShoreFlat.Piece one = once.Pieces[i];
                    // A missing rest island passes. Otherwise trail pieces that are not refuges
                    // must lie outside Reach + 8 − 0.1 of it, and debris must lie outside Reach.
                    spared &= (once.Rest == null) || (one.Role == FinalAscentShoreFlat.WreckRole.Refuge) || (FinalAscentShoreFlat.Near(one.X, one.Z, once.Rest.X, once.Rest.Z, once.Rest.Reach + 8f - 0.1f) == false);
                }

                for (int i = 0; i < once.Debris.Count; i++)
                {
                    FinalAscentShoreFlat.Piece one = once.Debris[i];
                    spared &= (once.Rest == null) || (FinalAscentShoreFlat.Near(one.X, one.Z, once.Rest.X, once.Rest.Z, once.Rest.Reach) == false);
                }

                check(tag + "trail pieces and debris off the rest island", spared, null);

                for (int i = 0; i < once.Dams.Count; i++)
                {
                    FinalAscentShoreFlat.Dam one = once.Dams[i];
                    for (int j = 0; j < once.Islands.Count; j++)
                    {
                        FinalAscentShoreFlat.Island two = once.Islands[j];

                        // A dam may run over a refuge lying on its own course.
                        bool withIt = (j == one.A) || (j == one.B) || (two.Refuge && (FinalAscentShoreFlat.DamNearest(one, two.X, two.Z, out float at) < 0.1f));
                        keepFree &= withIt || (FinalAscentShoreFlat.DamNearIsland(one, two) == false);
                    }

                    for (int j = i + 1; j < once.Dams.Count; j++)
                    {
                        // Starting j at i + 1 tests each pair of dams once, with zero clearance.
                        keepFree &= FinalAscentShoreFlat.DamsMeet(one, once.Dams[j], 0f) == false;
                    }
                }

                check(tag + "dam courses keep off third islands, other refuges and dams", keepFree, null);

                int crumpled = 0;
                bool whole = true;
                HashSet<int> heard = new HashSet<int>();
                for (int i = 0; i < once.Pieces.Count; i++)
                {
                    // Parts numbered under 4 count as big. HashSet.Add returns false on a repeat,
                    // so whole fails if a part appears twice; repeats are excused above
                    // CanyonFromPercent.
                    crumpled += once.Pieces[i].Part < 4 ? 1 : 0;
                    whole &= heard.Add(once.Pieces[i].Part);
                }

                check(tag + "wreck: at most one big part, none repeated at 100 %", (crumpled <= 1) && (whole || (percent > FinalAscentShoreFlat.CanyonFromPercent)), crumpled.ToString() + " big");

                // The wreck over 64 basins at 50 %.
                if (percent == FinalAscentShoreFlat.CanyonFromPercent)
                {
                    // This runs once, at the first percent only, and reports without a percent
                    // tag. Sixty-four layouts at BankMost, shifted −0.5 × FlatWhole, use seeds
                    // spaced 7919 apart.
                    int blows = 0;
                    int uncracked = 0;
                    int hulls = 0;
                    bool nest = true;
                    bool clear = true;
                    for (uint seed = 0; seed < 64u; seed++)
                    {
                        FinalAscentShoreFlat.Layout other = FinalAscentShoreFlat.LayoutOf(FinalAscentShoreFlat.BankMost, FinalAscentGrow.Round16(-0.5f * FinalAscentGrow.FlatWhole), 12513024u + (seed * 7919u), false);
                        int times = 0;
                        bool clean = false;
                        bool deep = false;
                        bool rear = false;
                        // heeded is fresh for each layout, but nest accumulates over all 64, so a
                        // repeated part in any one layout fails the check.
                        HashSet<int> heeded = new HashSet<int>();
                        for (int k = 0; k < other.Pieces.Count; k++)
                        {
                            FinalAscentShoreFlat.Piece one = other.Pieces[k];
                            times += (one.Part < 4) ? 1 : 0;
                            clean |= one.Part == 0;
                            // deep is set when some part's name starts with part 0's name followed
                            // by "/". A layout fails clear if it holds both part 0 and such a
                            // child.
                            deep |= FinalAscentShoreFlat.WreckParts[one.Part].StartsWith(FinalAscentShoreFlat.WreckParts[0] + "/", System.StringComparison.Ordinal);
                            rear |= (one.Part == 4) || (one.Part == 5);
                            nest &= heeded.Add(one.Part);
                        }

                        // Each layout needs at most one big part and at least six pieces. Over all
                        // 64, the big parts must total 1..14, and parts 4 or 5 must appear in some
                        // layouts but not in all of them.
                        clear &= (times <= 1) && (other.Pieces.Count >= 6) && ((clean && deep) == false);
                        blows += times;
                        uncracked += clean ? 1 : 0;
                        hulls += rear ? 1 : 0;
                    }

                    check(
                        "flat extras: wreck over 64 basins: one big at most, no part twice, no front-half child beside it, big in 1-14, ground/wing pieces as small parts",
                        (clear && nest) && ((blows >= 1) && (blows <= 14)) && ((hulls > 0) && (hulls < 64)),
                        blows.ToString() + "/64 with a big part, " + uncracked.ToString() + " with the front half, " + hulls.ToString() + " with ground.001/Wings.002");
                }

                int poorest = 0;
                int buried = 0;
                bool drowned = true;
                bool spoiled = true;
                for (int i = 0; i < once.Treasures.Count; i++)
                {
                    FinalAscentShoreFlat.Treasure one = once.Treasures[i];
                    // Only treasures that are neither Top nor Lagoon are examined. Floor ones need
                    // open floor within 19.99. The rest must have ground − 0.5 in 6.15..12.1, and
                    // their count must equal round(2 × percent / 100), which is 10 at 500 %.
                    if (((one.Top == false) && (one.Lagoon == false)) && one.Floor)
                    {
                        buried++;
                        spoiled &= FinalAscentShoreFlat.OpenFloor(once, one.X, one.Z, 19.99f, true);
                    }
                    else if ((one.Top == false) && (one.Lagoon == false))
                    {
                        poorest++;
                        float rise = FinalAscentShoreFlat.Height(once, one.X, one.Z) - 0.5f;
                        drowned &= (rise >= 6.15f) && (rise <= 12.1f);
                    }
                }

                check(tag + "treasures in the tide band and on the open floor", ((poorest == Mathf.RoundToInt(2f * percent / 100f)) && (buried >= 1)) && drowned && spoiled, poorest.ToString() + " low, " + buried.ToString() + " floor");

                bool clear4 = true;
                for (int i = 0; i < once.Bridges.Count; i++)
                {
                    FinalAscentShoreFlat.Bridge one = once.Bridges[i];
                    // The height of each bridge's curve at t 0.5 must be at least 13.93. Its Span
                    // must lie in 18..45, and both ends must have |x| ≤ 100.
                    Vector3 mid = FinalAscentShoreFlat.Bezier(one.From, one.Mid, one.To, 0.5f);
                    float span = FinalAscentShoreFlat.Span(one);
                    clear4 &= (mid.y >= 13.93f) && (span >= 17.99f) && (span <= 45.01f) && (Mathf.Abs(one.From.x) <= 100f) && (Mathf.Abs(one.To.x) <= 100f);
                }

                int roads = once.Bridges.Count;
                // The percent is part of the loop condition, so at 500 % the loop does nothing. At
                // the first percent it adds the bridges of three more layouts with seeds offset by
                // 7919, 15838 and 23757. The totals must reach 6 there and 2 at 500 %.
                for (uint seed = 1; ((percent == FinalAscentShoreFlat.CanyonFromPercent) && (seed < 4u)); seed++)
                {
                    roads += FinalAscentShoreFlat.LayoutOf(percent, shift, (uint)(12648430 + percent) + (seed * 7919u), false).Bridges.Count;
                }

                check(tag + "bridges between dry islands in the open middle stay over high tide", (roads >= ((percent == FinalAscentShoreFlat.CanyonFromPercent) ? 6 : 2)) && clear4, roads.ToString(inv));

                bool rafted = true;
                for (int i = 0; i < once.Drift.Count; i++)
                {
                    Vector3 drop = once.Drift[i];
                    // Each drift point needs open floor within 9.99, a distance of at least 9.75
                    // from every dam, and |x| ≤ 100.
                    rafted &= FinalAscentShoreFlat.OpenFloor(once, drop.x, drop.z, 9.99f, false) && (FinalAscentShoreFlat.DamDistance(once, drop.x, drop.z) >= 9.75f) && (Mathf.Abs(drop.x) <= 100f);
                }

                // target is round(4 × percent / 100). At 500 % that is 20, so between max(1, 15) =
                // 15 and 21 drift points are accepted.
                int target = Mathf.RoundToInt(4f * percent / 100f);
                check(tag + "drift spots in open water", rafted && (once.Drift.Count >= Mathf.Max(1, (target * 3) / 4)) && (once.Drift.Count <= (target + 1)), once.Drift.Count.ToString() + " of " + target.ToString());
            }

            // The island, dressing, floor and cave self tests run after both percents are done,
            // and they report through the same callback.
            FinalAscentShoreFlat.IslandSelfTest(check);
            FinalAscentShoreFlat.DressSelfTest(check);
            FinalAscentShoreFlat.FloorSelfTest(check);
            FinalAscentShoreFlat.CaveSelfTest(check);
        }

        // Whether (x, z) lies under an overhang's shaded ellipse.
        internal static bool OverhangShade(FinalAscentShoreFlat.Overhang one, float x, float z, float inset = 0f)
        {
            // The offset is turned into the overhang's own frame: lx runs along Dir and tz across
            // it. Masking Dir with & 15 keeps the index within the sixteen direction entries.
            float ex = x - one.X;
            float ez = z - one.Z;
            float lx = (ex * FinalAscentShoreFlat.DirX[one.Dir & 15]) + (ez * FinalAscentShoreFlat.DirZ[one.Dir & 15]);
            float tz = (-ex * FinalAscentShoreFlat.DirZ[one.Dir & 15]) + (ez * FinalAscentShoreFlat.DirX[one.Dir & 15]);
            // The shaded semi-axes are Long − 1.3 − inset and Wide − 0.3 − inset. Example: Long 4,
            // Wide 2.5, inset 0 give 2.7 and 2.2; a point 2 along and 1 across scores 0.549 +
            // 0.207 = 0.756 < 1, so it is shaded. If either axis is not positive, nothing is
            // shaded.
            float rx = one.Long - 1.3f - inset;
            float rz = one.Wide - 0.3f - inset;
            return (rx > 0f) && (rz > 0f) && (((lx * lx) / (rx * rx)) + ((tz * tz) / (rz * rz)) < 1f);
        }

        // A count of per100 * size, the fraction rounded up by a roll.
        private static int FindCount(float per100, float size, uint roll, int ch)
        {
            // Example: per100 0.5 and size 3 give want 1.5, so the count is 1, plus 1 when the
            // roll on channel ch is below 0.5. A want under 1 can yield 0.
            float want = per100 * size;
            int floor = Mathf.FloorToInt(want);
            return floor
                + ((FinalAscentSummitScree.Roll(roll, ch) < (want - floor)) ? 1 : 0);
        }

        // The highest ground at a point and four points r around it.
        private static float FindGround(FinalAscentShoreFlat.Layout lay, float x, float z, float r)
        {
            // The highest of five samples: the centre and ±r along x and along z. Diagonal points
            // are not sampled.
            return Mathf.Max(
                FinalAscentShoreFlat.Height(lay, x, z),
                Mathf.Max(
                    Mathf.Max(
                        FinalAscentShoreFlat.Height(lay, x + r, z),
                        FinalAscentShoreFlat.Height(lay, x - r, z)),
                    Mathf.Max(
                        FinalAscentShoreFlat.Height(lay, x, z + r),
                        FinalAscentShoreFlat.Height(lay, x, z - r))));
        }

        // The floor finds from a seed: overhangs, anchors, barrels, nets,
        // giant clams, two loot kinds and dollars; then one clam may be
        // marked special and the bank's loot spots are marked.
        private static void FindsOf(FinalAscentShoreFlat.Layout lay, uint seed)
        {
            // counts is a single mixed value whose channels 1–8 set every count and the
            // special-clam choice. ranged lerps between least and most by its channel's roll,
            // scales by size, rounds and floors at 1. Example: overhangs at 500 % with roll 0.5
            // give 4 × 5 = 20.
            uint salt = seed ^ 61909u;
            float size = (float)lay.Percent / 100f;
            uint counts = FinalAscentSummitScree.Mix(salt, 0u, 0u);
            int ranged(float least, float most, int ch)
            {
                return Mathf.Max(1, Mathf.RoundToInt(Mathf.Lerp(least, most, FinalAscentSummitScree.Roll(counts, ch)) * size));
            }

            // Each placer mixes salt with its own constant (16, 32, 48, 64, 80,
            // CanyonCandidatesWide + kind), so the kinds draw separate rolls. Anchors and dollars
            // follow round(size) and round(45 × size), each at least 1, while both loot kinds use
            // FindCount at half a spot per 100 %.
            FinalAscentShoreFlat.OverhangsOf(lay, salt, ranged(3f, 5f, 1));
            FinalAscentShoreFlat.AnchorsOf(lay, salt, Mathf.Max(1, Mathf.RoundToInt(1f * size)));
            FinalAscentShoreFlat.BarrelsOf(lay, salt, ranged(2f, 4f, 2));
            FinalAscentShoreFlat.NetsOf(lay, salt, ranged(1f, 2f, 3));
            FinalAscentShoreFlat.GiantClamsOf(lay, salt, ranged(4f, 6f, 4));
            FinalAscentShoreFlat.LootSpotsOf(lay, salt, 4, FindCount(0.5f, size, counts, 5));
            FinalAscentShoreFlat.LootSpotsOf(lay, salt, 5, FindCount(0.5f, size, counts, 6));
            FinalAscentShoreFlat.DollarsOf(lay, salt, Mathf.Max(1, Mathf.RoundToInt(45f * size)));

            // The giant clams (kind 3).
            List<int> stood = new List<int> ();
            for (int i = 0; i < lay.Finds.Count; i++)
            {
                if (lay.Finds[i].Kind == 3)
                {
                    stood.Add(i);
                }
            }

            // The mark happens when the roll is under 0.4. The pick is uniform by roll 8, and the
            // Min keeps a roll of exactly 1 inside the list. The find is copied out, changed and
            // stored back so that the change lands in lay.Finds even when SeaFind is a value type.
            // SnapperClams then leaves this clam out.
            if ((stood.Count > 0) && (FinalAscentSummitScree.Roll(counts, 7) < 0.4f))
            {
                int pick = stood[Mathf.Min(stood.Count - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(counts, 8) * stood.Count))];
                FinalAscentShoreFlat.SeaFind stand = lay.Finds[pick];
                stand.Look = 1;
                lay.Finds[pick] = stand;
            }

            // The first bank-item count of kind 4 loot spots are marked.
            {
                // Kind-4 spots are marked in list order until bank runs out. If there are fewer
                // spots than bank, all of them are marked.
                int bank = FinalAscentShoreFlat.BankItems(lay.Percent);
                for (int i = 0; (i < lay.Finds.Count) && (bank > 0); i++)
                {
                    if (lay.Finds[i].Kind == 4)
                    {
                        FinalAscentShoreFlat.SeaFind stand = lay.Finds[i];
                        stand.Look = 1;
                        lay.Finds[i] = stand;
                        bank--;
                    }
                }
            }
        }

        // The bank items' count: six tenths per 100 %, at least one.
        internal static int BankItems(int percent)
        {
            // Examples: 100 % gives round(0.6) = 1; 500 % gives 3; 50 % gives round(0.3) = 0,
            // which the Max raises to 1.
            return Mathf.Max(1, Mathf.RoundToInt(0.6f * percent / 100f));
        }

        // A floor point, moved to the shore with the given probability.
        private static Vector2 FindPoint(FinalAscentShoreFlat.Layout lay, uint roll, float shore)
        {
            // Channels 8 and 9 of the roll decide the move to the shore. The callers that use
            // FindPoint draw their other values from other channels. If ShoreSide fails, the floor
            // point stays.
            Vector2 u = FinalAscentShoreFlat.FloorPoint(lay, roll);
            Vector2 sand;
            if ((FinalAscentSummitScree.Roll(roll, 8) < shore) && FinalAscentShoreFlat.ShoreSide(lay, roll, 9, out sand))
            {
                u = sand;
            }

            return u;
        }

        // The top of a find of height tall at the spot, or NaN if the floor
        // is not open there or the find would reach too high; a found spot
        // is reserved as a floor disc.
        private static float FindSolid(
            FinalAscentShoreFlat.Layout lay,
            float x,
            float z,
            float r,
            float tall)
        {
            // The spot is rejected before any height is read if the floor is not open for radius r
            // with the 1.8 argument.
            if (FinalAscentShoreFlat.FloorOpen(
                lay,
                x,
                z,
                r,
                1.8f) == false)
            {
                return float.NaN;
            }

            // top is the highest ground around the spot plus tall. A top above 5.95 is rejected,
            // so tall finds need low ground.
            float top = FinalAscentGrow.Round16(
                FindGround(lay, x, z, r) + tall);
            if (top > 5.95f)
            {
                return float.NaN;
            }

            // Only accepted spots are recorded. The Vector3 stores x, z and the radius in its x, y
            // and z fields.
            lay.FloorDiscs.Add(new Vector3(x, z, r));
            return top;
        }

        // One of sixteen compass directions off a roll.
        private static int Compass16(uint roll, int ch)
        {
            // The & 15 keeps the result in 0..15, so a roll of exactly 1 maps to direction 0
            // instead of 16.
            return Mathf.FloorToInt(FinalAscentSummitScree.Roll(roll, ch) * 16f) & 15;
        }

        // The overhangs: skipped where the ground under them is too uneven.
        private static void OverhangsOf(FinalAscentShoreFlat.Layout lay, uint s, int want)
        {
            // There are up to want × 200 tries, each with its own roll, so the loop can end with
            // fewer overhangs than wanted. Half of the candidates are moved to the shore.
            for (int tries = 0; ((tries < (want * 200)) && (lay.Overhangs.Count < want)); tries++)
            {
                uint roll = FinalAscentSummitScree.Mix(s, 16u, (uint)tries);
                Vector2 u = FindPoint(lay, roll, 0.5f);
                FinalAscentShoreFlat.Overhang one = new FinalAscentShoreFlat.Overhang
                {
                    X = u.x,
                    Z = u.y,
                    Dir = Compass16(roll, 5),
                    Seed = FinalAscentSummitScree.Mix(roll, 17u, 0u),
                    Long = FinalAscentGrow.Round16(Mathf.Lerp(3f, 4.5f, FinalAscentSummitScree.Roll(roll, 6))),
                    Wide = FinalAscentGrow.Round16(Mathf.Lerp(2f, 3f, FinalAscentSummitScree.Roll(roll, 7))),
                    Clear = FinalAscentGrow.Round16(Mathf.Lerp(1.3f, 1.9f, FinalAscentSummitScree.Roll(roll, 10))),
                };

                // low is the lowest of the centre and ±R along x, while FindGround takes the
                // highest of five samples. The candidate is skipped when the two differ by more
                // than 0.8.
                float low = Mathf.Min(
                    FinalAscentShoreFlat.Height(lay, u.x, u.y),
                    Mathf.Min(
                        FinalAscentShoreFlat.Height(lay, u.x + one.R, u.y),
                        FinalAscentShoreFlat.Height(lay, u.x - one.R, u.y)));
                if ((FindGround(lay, u.x, u.y, one.R) - low) > 0.8f)
                {
                    continue;
                }

                // The required headroom is Clear plus 1.1, and the resulting top is kept on the
                // overhang.
                float top = FindSolid(lay, u.x, u.y, one.R, one.Clear + 0.8f + 0.3f);
                if (float.IsNaN(top))
                {
                    continue;
                }

                one.Top = top;
                lay.Overhangs.Add(one);
            }
        }

        // The anchors (kind 0), each with its chain.
        private static void AnchorsOf(FinalAscentShoreFlat.Layout lay, uint s, int want)
        {
            // Anchors never use the shore move. FloorOpen is checked first, so the chain is traced
            // only for spots that are already open.
            for (int fellSpots = 0, tries = 0; ((tries < (want * 200)) && (fellSpots < want)); tries++)
            {
                uint roll = FinalAscentSummitScree.Mix(s, 32u, (uint)tries);
                Vector2 u = FinalAscentShoreFlat.FloorPoint(lay, roll);
                int dir = Compass16(roll, 5);

                if (FinalAscentShoreFlat.FloorOpen(
                    lay,
                    u.x,
                    u.y,
                    2.4f,
                    1.8f))
                {
                    // The chain is traced before FindSolid records the anchor's disc. A try whose
                    // chain is too short is dropped, and no disc is recorded for it.
                    Vector2[] chain = FinalAscentShoreFlat.ChainOf(
                        lay,
                        u,
                        dir,
                        FinalAscentSummitScree.Mix(roll, 33u, 0u));
                    if (chain != null)
                    {
                        float top = FindSolid(lay, u.x, u.y, 2.4f, 2.4f);
                        if (float.IsNaN(top) == false)
                        {
                            lay.Finds.Add(
                                new FinalAscentShoreFlat.SeaFind
                                {
                                    Kind = 0,
                                    X = u.x,
                                    Z = u.y,
                                    R = 2.4f,
                                    Dir = dir,
                                    Seed = FinalAscentSummitScree.Mix(roll, 34u, 0u),
                                    Top = top,
                                    Chain = chain,
                                });
                            fellSpots++;
                        }
                    }
                }
            }
        }

        // An anchor's chain: half-metre links wandering off the anchor at
        // most three sixteenths from its direction, stopping at high ground,
        // the basin's edges, blocked floor or back at the anchor; null if
        // shorter than eight links.
        internal static Vector2[] ChainOf(
            FinalAscentShoreFlat.Layout lay,
            Vector2 centre,
            int dir,
            uint seed)
        {
            // want is 8 plus 0..16, so 8..24 when the roll is under 1. The loop runs ring 0..want,
            // which allows up to want + 1 links. The first link sits 2.2 m out along dir.
            int want = 8
                + Mathf.FloorToInt(FinalAscentSummitScree.Roll(seed, 1) * 17f);
            List<Vector2> chain = new List<Vector2>();
            Vector2 u = new Vector2(
                FinalAscentGrow.Round16(
                    centre.x + (FinalAscentShoreFlat.DirX[dir] * 2.2f)),
                FinalAscentGrow.Round16(
                    centre.y + (FinalAscentShoreFlat.DirZ[dir] * 2.2f)));
            int aim = dir;
            for (int ring = 0; ring <= want; ring++)
            {
                // The walk stops at ground above 2.3, at |x| > 140, at z below CanyonXEnd or
                // within 20 of BasinEnd, at floor that is not clear for 0.3, or when a later link
                // comes back within 2.4 of the anchor.
                if ((FinalAscentShoreFlat.Height(lay, u.x, u.y) > 2.3f)
                    || (Mathf.Abs(u.x) > 140f)
                    || (u.y < FinalAscentShoreFlat.CanyonXEnd)
                    || (u.y > (lay.BasinEnd - 20f))
                    || (FinalAscentShoreFlat.FloorClear(
                        lay,
                        u.x,
                        u.y,
                        0.3f,
                        false) == false)
                    || ((ring > 0)
                        && FinalAscentShoreFlat.Near(
                            u.x,
                            u.y,
                            centre.x,
                            centre.y,
                            2.4f)))
                {
                    break;
                }

                chain.Add(u);

                uint pick = FinalAscentSummitScree.Mix(seed, 2u, (uint)ring);
                // A wobble below CaveFunnelWobble turns one step left and one above 0.78 turns one
                // step right; otherwise the heading stays. Because + binds tighter than &, the sum
                // wraps into 0..15.
                float wobble = FinalAscentSummitScree.Roll(pick, 1);
                aim = aim
                    + ((wobble < FinalAscentShoreFlat.CaveFunnelWobble) ? -1 : ((wobble > .78f) ? 1 : 0))
                    & 15;
                // bend is aim's signed offset from dir in −8..7. For dir 15 and aim 1: (1 − 15 +
                // 24) & 15 = 10, minus 8 gives 2.
                int bend = ((aim - dir + 24) & 15)
                    - 8;
                // Offsets beyond ±3 are clamped back. For dir 2 and aim 6 the bend is 4, so aim
                // becomes 5.
                if ((bend > 3) || (bend < (-3)))
                {
                    aim = dir + ((bend > 0) ? 3 : (-3)) & 15;
                }

                u = new Vector2(
                    FinalAscentGrow.Round16(
                        u.x + (FinalAscentShoreFlat.DirX[aim] * 0.5f)),
                    FinalAscentGrow.Round16(
                        u.y + (FinalAscentShoreFlat.DirZ[aim] * 0.5f)));
            }

            // Fewer than eight links gives null, which makes AnchorsOf drop the try.
            return (chain.Count < 8) ? null : chain.ToArray();
        }

        // The barrels (kind 1): often beside a wreck piece.
        private static void BarrelsOf(FinalAscentShoreFlat.Layout lay, uint s, int want)
        {
            for (int placed = 0, tries = 0; ((tries < (want * 200)) && (placed < want)); tries++)
            {
                uint roll = FinalAscentSummitScree.Mix(s, 48u, (uint)tries);
                Vector2 u = FinalAscentShoreFlat.FloorPoint(lay, roll);
                // When pieces exist, 60 % of the tries are moved beside a wreck piece chosen by
                // roll 9, with bounds 9 and 22 passed to Beside.
                if ((lay.Pieces.Count > 0) && (FinalAscentSummitScree.Roll(roll, 8) < .6f))
                {
                    FinalAscentShoreFlat.Piece piece = lay.Pieces[Mathf.Min(lay.Pieces.Count - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(roll, 9) * lay.Pieces.Count))];
                    u = FinalAscentShoreFlat.Beside(piece.X, piece.Z, roll, 9f, 22f);
                }

                float r = FinalAscentGrow.Round16(Mathf.Lerp(2.2f, 3f, FinalAscentSummitScree.Roll(roll, 5)));
                float top = FindSolid(
                    lay,
                    u.x,
                    u.y,
                    r,
                    1.6f);
                if (float.IsNaN(top) == false)
                {
                    // For barrels Look holds 2 + min(3, floor(roll × 4)), so 2..5. The Min guards
                    // a roll of exactly 1.
                    int fires = 2 + Mathf.Min(3, Mathf.FloorToInt(FinalAscentSummitScree.Roll(roll, 6) * 4f));
                    lay.Finds.Add(
                        new FinalAscentShoreFlat.SeaFind
                        {
                            Kind = 1,
                            X = u.x,
                            Z = u.y,
                            R = r,
                            Dir = Compass16(roll, 7),
                            Seed = FinalAscentSummitScree.Mix(roll, 49u, 0u),
                            Look = fires,
                            Top = top,
                        });
                    placed++;
                }
            }
        }

        // The tangle nets (kind 2).
        private static void NetsOf(FinalAscentShoreFlat.Layout lay, uint s, int want)
        {
            for (int placed = 0, tries = 0; ((tries < (want * 200)) && (placed < want)); tries++)
            {
                uint roll = FinalAscentSummitScree.Mix(s, 64u, (uint)tries);
                // Nets have a fixed radius of 2.6 and need 2.8 of height, and half of their
                // candidates are moved to the shore.
                Vector2 u = FindPoint(lay, roll, 0.5f);
                float top = FindSolid(lay, u.x, u.y, 2.6f, 2.8f);
                if (float.IsNaN(top) == false)
                {
                    lay.Finds.Add(
                        new FinalAscentShoreFlat.SeaFind
                        {
                            Kind = 2,
                            X = u.x,
                            Z = u.y,
                            R = 2.6f,
                            Dir = Compass16(roll, 5),
                            Seed = FinalAscentSummitScree.Mix(roll, 65u, 0u),
                            Top = top,
                        });
                    placed++;
                }
            }
        }

        // A clam's own width: its radius less half a metre.
        internal static float ClamWide(FinalAscentShoreFlat.SeaFind one)
        {
            // GiantClamsOf adds 0.5 to the rolled radius, so this returns the rolled 0.85..1.2
            // width. R 1.5 gives 1.0.
            return one.R - 0.5f;
        }

        // Half the ordinary giant clams, picked by their own roll, snap.
        internal static HashSet<int> SnapperClams(FinalAscentShoreFlat.Layout lay)
        {
            // candidates lowest roll first; the marked clam (Look 1) is
            // never among them
            List<KeyValuePair<float, int>> all = new List<KeyValuePair<float, int>>();
            // Candidates are keyed by roll 9 of each clam's own seed, and each entry holds its
            // index in lay.Finds.
            for (int i = 0; i < lay.Finds.Count; i++)
            {
                FinalAscentShoreFlat.SeaFind one = lay.Finds[i];
                if ((one.Kind == 3) && (one.Look != 1))
                {
                    all.Add(new KeyValuePair<float, int>(FinalAscentSummitScree.Roll(one.Seed, 9), i));
                }
            }

            // Equal keys fall back to the list index, so the order, and with it the chosen set, is
            // the same on every run.
            all.Sort((KeyValuePair<float, int> left, KeyValuePair<float, int> right) =>
            {
                return left.Key == right.Key ? left.Value.CompareTo(right.Value) : left.Key.CompareTo(right.Key);
            });
            HashSet<int> fools = new HashSet<int>();
            // Examples: 5 candidates give ceil(2.4999) = 3; 4 give 2; 0 give 0. The first want
            // entries of the sorted list are the snappers.
            int want = Mathf.CeilToInt((all.Count * 0.5f) - 0.0001f);
            for (int i = 0; i < want; i++)
            {
                fools.Add(all[i].Value);
            }

            return fools;
        }

        // The giant clams (kind 3): often beside a coral.
        private static void GiantClamsOf(FinalAscentShoreFlat.Layout lay, uint s, int want)
        {
            for (int placed = 0, tries = 0; ((tries < (want * 200)) && (placed < want)); tries++)
            {
                uint roll = FinalAscentSummitScree.Mix(s, 80u, (uint)tries);
                // The radius is the rolled width plus 0.5, which keeps ClamWide consistent with
                // it.
                float r = FinalAscentGrow.Round16(
                    Mathf.Lerp(
                        0.85f,
                        1.2f,
                        FinalAscentSummitScree.Roll(roll, 5)))
                    + 0.5f;
                Vector2 u = FinalAscentShoreFlat.FloorPoint(lay, roll);
                // When corals exist, 60 % of the tries are moved beside a coral, with bounds that
                // grow with both radii. Coral R 2 and clam r 1.5 give 4.6 and 6.
                if ((lay.Corals.Count > 0) && (FinalAscentSummitScree.Roll(roll, 8) < .6f))
                {
                    FinalAscentShoreFlat.FloorSpot coral = lay.Corals[Mathf.Min(lay.Corals.Count - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(roll, 9) * lay.Corals.Count))];
                    u = FinalAscentShoreFlat.Beside(coral.X, coral.Z, roll, coral.R + r + 1.1f, coral.R + r + 2.5f);
                }

                float top = FindSolid(
                    lay,
                    u.x,
                    u.y,
                    r,
                    1.6f);
                if (float.IsNaN(top) == false)
                {
                    lay.Finds.Add(
                        new FinalAscentShoreFlat.SeaFind
                        {
                            Kind = 3,
                            X = u.x,
                            Z = u.y,
                            R = r,
                            Dir = Compass16(roll, 6),
                            Seed = FinalAscentSummitScree.Mix(roll, 81u, 0u),
                            Top = top,
                        });
                    placed++;
                }
            }
        }

        // The loot spots (kinds 4 and 5), kept 8 m apart from each other
        // and out of the canyon band.
        private static void LootSpotsOf(FinalAscentShoreFlat.Layout lay, uint s, int kind, int want)
        {
            for (int placed = 0, tries = 0; ((tries < (want * 200)) && (placed < want)); tries++)
            {
                // Offsetting the mix constant by kind gives kinds 4 and 5 separate candidate
                // streams.
                uint roll = FinalAscentSummitScree.Mix(s, (uint)(FinalAscentShoreFlat.CanyonCandidatesWide + kind), (uint)tries);
                Vector2 u = FindPoint(lay, roll, 0.5f);
                // Kind-4 spots roll a radius of 2..3.2, and every other kind passes 0.6.
                float r = (kind == 4)
                    ? FinalAscentGrow.Round16(Mathf.Lerp(2f, 3.2f, FinalAscentSummitScree.Roll(roll, 5)))
                    : 0.6f;
                // These spots use 5.25 in FloorOpen where the other placers use 1.8. Only the new
                // spot's radius widens the 8 m spacing. Kinds 4 and 5 keep apart from each other
                // as well as from themselves.
                if ((FinalAscentShoreFlat.FloorOpen(
                        lay,
                        u.x,
                        u.y,
                        r,
                        5.25f) == false)
                    || FindNear(
                        lay,
                        u.x,
                        u.y,
                        r + 8f,
                        4,
                        5)
                    || InCanyonBand(lay, u.x, u.y, r))
                {
                    continue;
                }

                // This path never calls FindSolid, so loot spots add no FloorDiscs entry and have
                // no 5.95 cap. Their top is the highest ground plus 0.4.
                lay.Finds.Add(
                    new FinalAscentShoreFlat.SeaFind
                    {
                        Kind = kind,
                        X = u.x,
                        Z = u.y,
                        R = r,
                        Dir = Compass16(roll, 6),
                        Seed = FinalAscentSummitScree.Mix(roll, 97u, 0u),
                        Top = FinalAscentGrow.Round16(FindGround(lay, u.x, u.y, r) + 0.4f),
                    });
                placed++;
            }
        }

        // Whether any listed spot of the two kinds sits within keep
        // metres of (x, z).
        private static bool FindNear(FinalAscentShoreFlat.Layout lay, float x, float z, float keep, int a, int b)
        {
            // The scan is linear over every find and returns at the first of either kind within
            // keep. With nothing listed, the result is false.
            for (int i = 0; i < lay.Finds.Count; i++)
            {
                FinalAscentShoreFlat.SeaFind one = lay.Finds[i];
                if (((one.Kind == a) || (one.Kind == b)) && FinalAscentShoreFlat.Near(x, z, one.X, one.Z, keep))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
