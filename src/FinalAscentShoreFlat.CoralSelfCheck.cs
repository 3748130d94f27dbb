/*
 * Runs per-layout self-checks on the planned shore-flat corals and folds the results into a shared
 * accumulator, then turns that accumulator into named pass/fail checks with readable details.
 * CoralSelfTestOne must run on each layout before CoralSelfTestReport reads the totals. It gathers
 * the pieces into rough draw-call and triangle lists, which CoralSeenMost scores from a grid of
 * camera spots along the basin. The critter half builds a seeded list of creature groups per
 * layout, cached per place. Each group's slot is its index in the list, and its seed comes from
 * the layout seed, its kind and its index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentShoreFlat
    {
        /// <summary>
        /// Checks one layout's coral heads, bases, tufts and reefs against height, disc, colour,
        /// orientation and budget rules. Boolean fields on acc are only ever ANDed, so one failing
        /// layout fails the whole run. Worst and InRockWorst keep just the first failure seen.
        /// </summary>
        internal static void CoralSelfTestOne(Layout lay, CoralTestAcc acc)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            List<CoralHead> heads = CoralHeadsOf(lay);
            // Reef checks run first, on the same layout and accumulator.
            ReefSelfTestOne(lay, acc);

            // Highest allowed top for any base, piece or tuft; the messages subtract 0.5 to report
            // heights over the floor.
            float wall = 5.101f;
            acc.Tops = acc.Tops;
            acc.Layouts++;

            int solidHeads = 0, sceneryHeads = 0;
            int bases = 0;
            long sceneryTrisAll = 0L;
            var seenHeads = new HashSet<int>();
            var parts = new List<Vector2>();
            // x, z, near tris, far tris.
            var heavy = new List<Vector4>();
            // Solid colony pieces go here. They add triangles only, because their draw calls are
            // counted through the per-cell material sets.
            var merged = new List<Vector4>();
            // Packed grid-cell key mapped to two sets of material indices: every material used in
            // the cell, and the body materials only.
            var cellHeads = new Dictionary<long, KeyValuePair<HashSet<int>, HashSet<int>>>();
            float CellSize = Bucket;
            var seenKinds = new Dictionary<int, HashSet<CoralKind>>();
            var perPatch = new Dictionary<int, int>();
            int i, j;
            // Heads pair with floor spots by index, so the loop stops at the shorter of the two
            // lists.
            for (i = 0; i < heads.Count && i < lay.Corals.Count; i++)
            {
                FloorSpot s = lay.Corals[i];
                CoralHead h = heads[i];
                int solid = 0, scenery = 0;
                HashSet<CoralKind> solidKinds;
                // The first head seen in a patch creates that patch's kind set and head counter.
                if (!seenKinds.TryGetValue(s.Patch, out solidKinds))
                {
                    solidKinds = new HashSet<CoralKind>();
                    seenKinds[s.Patch] = solidKinds;
                    perPatch[s.Patch] = 0;
                }
                perPatch[s.Patch]++;

                for (j = 0; j < h.Bases.Count; j++)
                {
                    CoralBase b = h.Bases[j];
                    float ex = b.X - s.X, ez = b.Z - s.Z;
                    // A base fails if its top passes the wall, or if its centre distance plus half
                    // its size passes the head radius plus CanyonWeld.
                    if (b.Ground + b.Rise > wall || Mathf.Sqrt(ex * ex + ez * ez) + 0.5f * b.Size > s.R + CanyonWeld)
                    {
                        if (acc.Worst == null)
                            acc.Worst = string.Format(inv, "base of head {0}: top {1:0.00}, reach {2:0.00} of R {3:0.00}", i, b.Ground + b.Rise - 0.5f,
                                Mathf.Sqrt(ex * ex + ez * ez) + 0.5f * b.Size, s.R);
                    }

                    acc.Tops &= b.Ground + b.Rise <= wall;
                    acc.Inside &= Mathf.Sqrt(ex * ex + ez * ez) + 0.5f * b.Size <= s.R + CanyonWeld;
                    bases++;
                    // Each base weighs 1 in the sliding window along z. In the camera scan its tri
                    // value of -1 makes it count as one draw call.
                    parts.Add(new Vector2(b.Z, 1f));
                    heavy.Add(new Vector4(b.X, b.Z, -1f, -1f));
                }

                for (j = 0; j < h.Pieces.Count; j++)
                {
                    CoralPiece p = h.Pieces[j];
                    float top = CoralPieceTop(p), reach = CoralPieceReach(p, s);
                    // Pieces get a fixed 0.5 of slack past the head radius, where bases use
                    // CanyonWeld.
                    if (top > wall || reach > s.R + 0.5f)
                    {
                        if (acc.Worst == null)
                            acc.Worst = string.Format(inv, "{0} in head {1}: top {2:0.000} over floor, reach {3:0.00} of R {4:0.00}",
                                p.Kind, i, top - 0.5f, reach, s.R);
                    }

                    acc.Tops &= top <= wall;
                    acc.Inside &= reach <= s.R + 0.5f;
                    acc.Kinds.Add(p.Kind);
                    acc.PerKind[(int)p.Kind]++;
                    float capR = FinalAscentCoralKit.Radius(p.Kind, p.Variant) * p.Scale;
                    // The piece is tested with its radius scaled, and with a height raised by that
                    // radius times the tilt factor.
                    if (CoralInRock(h, p.Kind, p.X, p.Z, capR, p.Y + capR * CoralTheta(p.Kind, p.Tilt), p.OnBase, 0.35f)) { acc.InRock++; if (acc.InRockWorst == null) acc.InRockWorst = string.Format(inv, "{0} in head {1} rooted in a base rock", p.Kind, i); }
                    if (p.Kind == CoralKind.Table) { acc.Tables++; acc.TablesOnBase += p.OnBase >= 0 ? 1 : 0; }
                    seenHeads.Add(p.Colour);
                    // Colour indices must fall in 0 to 11.
                    acc.Colours &= p.Colour >= 0 && p.Colour < 12;
                    // Massive kinds are held to body 3 and tips 2.
                    if (CoralMassive(p.Kind))
                        acc.Stony &= p.Body == 3 && p.Tips == 2;
                    if (p.Kind == CoralKind.Fan && i < lay.Corals.Count && s.Patch < lay.CoralPatches.Count)
                    {
                        // Fans must face within 8 degrees of 90 minus 22.5 per current step. With
                        // Current 2, for example, the target is 45 degrees, and a yaw of 52
                        // passes.
                        float front = 90f - 22.5f * lay.CoralPatches[s.Patch].Current;
                        float drift = Mathf.Abs(Mathf.DeltaAngle(p.Yaw, front));
                        acc.Fans &= drift <= 8.001f;
                    }
                    for (int wave = 0; wave < 2; wave++)
                    {
                        // Material slots sit at 600 + 48 per wave + 4 per colour + channel. Colour
                        // 11, channel 3 in wave 1 gives 695, the top of the allowed range.
                        int cb = 600 + wave * 48 + p.Colour * 4 + p.Body;
                        int ct = 600 + wave * 48 + p.Colour * 4 + p.Tips;
                        acc.Budget &= cb >= 600 && cb <= 695
                            && ct >= 600 && ct <= 695;
                    }
                    sceneryTrisAll += FinalAscentCoralKit.MetricOf(p.Kind, p.Variant).Tris0;
                    FinalAscentCoralKit.Metric met = FinalAscentCoralKit.MetricOf(p.Kind, p.Variant);
                    // Near triangles use the coarse mesh (Tris1) for solid pieces that
                    // CoralNearCoarse flags, and the full mesh otherwise. Far triangles always use
                    // Tris1.
                    Vector4 cell = new Vector4(p.X, p.Z,
                        (float)(!CoralScenery(p.Kind) && CoralNearCoarse(p) ? met.Tris1 : met.Tris0),
                        (float)met.Tris1);
                    // Scenery pieces are drawn one by one: they weigh 2 in the window and join the
                    // heavy list.
                    if (CoralScenery(p.Kind))
                    {
                        scenery++;
                        parts.Add(new Vector2(p.Z, 2f));
                        heavy.Add(cell);
                    }
                    else
                    {
                        solid++;
                        solidKinds.Add(p.Kind);
                        merged.Add(cell);
                        // Cell x goes in the high 32 bits and cell z, as unsigned, in the low
                        // bits. For example, cells (3, -1) pack to 0x00000003FFFFFFFF, and the
                        // decoding further down recovers 3 and -1.
                        long key = ((long)Mathf.FloorToInt(p.X / CellSize) << 32) ^ (uint)Mathf.FloorToInt(p.Z / CellSize);
                        KeyValuePair<HashSet<int>, HashSet<int>> slot;
                        if (!cellHeads.TryGetValue(key, out slot)) { slot = new KeyValuePair<HashSet<int>, HashSet<int>>(new HashSet<int>(), new HashSet<int>()); cellHeads[key] = slot; }
                        // Massive and finger kinds use the second 48-slot band, so they never
                        // share a material index with the other kinds.
                        int band = CoralMassive(p.Kind) || p.Kind == CoralKind.Finger ? 48 : 0;
                        // Body and tips both count as near materials; only body counts as a far
                        // material.
                        slot.Key.Add(band + p.Colour * 4 + p.Body);
                        slot.Key.Add(band + p.Colour * 4 + p.Tips);
                        slot.Value.Add(band + p.Colour * 4 + p.Body);
                    }
                }

                acc.Heads++;
                // Heads with fewer than two solid pieces count as thin, and any head over 9 solid
                // or 5 scenery pieces fails Counts.
                acc.Thin += solid < 2 ? 1 : 0;
                acc.Counts &= solid <= 9 && scenery <= 5;
                solidHeads += solid;
                sceneryHeads += scenery;
            }

            foreach (KeyValuePair<int, HashSet<CoralKind>> k in seenKinds)
            {
                // Patches with fewer than three heads are left out of the variety tally.
                if (perPatch[k.Key] < 3) continue;
                acc.Patches++;
                acc.Varied += k.Value.Count >= 3 ? 1 : 0;
                acc.PatchesLow += k.Value.Count < 2 ? 1 : 0;
            }

            foreach (CoralPiece p in lay.ReefTufts)
            {
                FinalAscentCoralKit.Metric met = FinalAscentCoralKit.MetricOf(p.Kind, p.Variant);
                acc.Tufts++;
                // Tufts at scale 0.321 or below count as litter.
                acc.Litter += p.Scale <= 0.321f ? 1 : 0;
                acc.Tops &= CoralPieceTop(p) <= wall;
                acc.TuftsCoarse &= CoralNearCoarse(p);
                // Tufts use the coarse triangle count for both near and far, and add only their
                // body material to the cell sets.
                merged.Add(new Vector4(p.X, p.Z, met.Tris1, met.Tris1));
                long key = ((long)Mathf.FloorToInt(p.X / CellSize) << 32) ^ (uint)Mathf.FloorToInt(p.Z / CellSize);
                KeyValuePair<HashSet<int>, HashSet<int>> slot;
                if (!cellHeads.TryGetValue(key, out slot)) { slot = new KeyValuePair<HashSet<int>, HashSet<int>>(new HashSet<int>(), new HashSet<int>()); cellHeads[key] = slot; }
                int band = CoralMassive(p.Kind) || p.Kind == CoralKind.Finger ? 48 : 0;
                slot.Key.Add(band + p.Colour * 4 + p.Body);
                slot.Value.Add(band + p.Colour * 4 + p.Body);
            }

            // Budgets scale with the layout percent. At 250 %, for example, the solid cap is 2.5
            // times CoralSolidPer100.
            float percent = lay.Percent / 100f;
            acc.Budget &= solidHeads <= CoralSolidPer100 * percent && sceneryHeads <= CoralSceneryPer100 * percent;

            var cells = new List<Vector4>();
            foreach (KeyValuePair<long, KeyValuePair<HashSet<int>, HashSet<int>>> cell in cellHeads)
            {
                // Unpacks the cell key and places the entry at the cell centre.
                float cx = ((int)(cell.Key >> 32) + 0.5f) * CellSize, cz = ((int)(cell.Key & 0xffffffffL) + 0.5f) * CellSize;
                cells.Add(new Vector4(cx, cz, cell.Value.Key.Count, cell.Value.Value.Count));
                // Each cell weighs its full material count in the window.
                parts.Add(new Vector2(cz, cell.Value.Key.Count));
            }

            // Sorting by z lets a two-pointer sweep keep a running sum over every span of at most
            // AnglerBack.
            parts.Sort((a, b) => a.x.CompareTo(b.x));
            int most = 0; float rolling = 0f; int low = 0;
            for (i = 0; i < parts.Count; i++)
            {
                rolling += parts[i].y;
                // Drops entries from the low end until the window fits, and keeps the largest
                // rounded sum.
                while (parts[i].x - parts[low].x > AnglerBack)
                    rolling -= parts[low++].y;
                most = Mathf.Max(most, Mathf.RoundToInt(rolling));
            }

            acc.MostWindow = Mathf.Max(acc.MostWindow, most);

            foreach (CoralReef r in lay.Reefs)
            {
                float stride = Bucket;
                // Each Bucket cell that overlaps a reef's bounding square adds up to 13
                // single-draw entries (2 × Patches + 1) at its centre.
                for (int side = Mathf.FloorToInt((r.X - r.Outline) / stride); side <= Mathf.FloorToInt((r.X + r.Outline) / stride); side++)
                    for (int lift = Mathf.FloorToInt((r.Z - r.Outline) / stride); lift <= Mathf.FloorToInt((r.Z + r.Outline) / stride); lift++)
                        for (int k = 0; k < Mathf.Min(13, 2 * r.Patches + 1); k++)
                            heavy.Add(new Vector4((side + 0.5f) * stride, (lift + 0.5f) * stride, -1f, -1f));
            }

            // heavy becomes the part of the combined list that counts draws per entry. merged adds
            // triangles only, and cells add their material counts.
            int seen = CoralSeenMost(lay, heavy, merged, cells, out long sceneryTrisMost);
            acc.Budget &= seen <= CoralDrawBudget && sceneryTrisMost <= FinalAscentShoreFlat.CoralTrisBudget;
            acc.MostSeen = Mathf.Max(acc.MostSeen, seen);
            acc.MostSeenTris = System.Math.Max(acc.MostSeenTris, sceneryTrisMost);
            acc.Solid += solidHeads;
            acc.Scenery += sceneryHeads;
            acc.Bases += bases;
            // The fewest distinct colours are tracked only for layouts at 500 % or more.
            if (lay.Percent >= 500)
                acc.LeastColours = Mathf.Min(acc.LeastColours, seenHeads.Count);
        }

        // The most draw calls any one eyeful along the basin sees, and the most triangles.
        private static int CoralSeenMost(Layout lay, List<Vector4> parts, List<Vector4> merged, List<Vector4> cells, out long trisMost)
        {
            // Entries below solidAll are heavy, then merged, then cells; the draw rules below
            // depend on this order. The copy keeps the caller's heavy list as it was.
            int solidAll = parts.Count;
            parts = new List<Vector4>(parts);
            parts.AddRange(merged);
            parts.AddRange(cells);
            const float Far = 400f, Near = 100f;
            // The far cutoff grows by three quarters of a bucket plus 32, because every position
            // is snapped to its bucket centre.
            const float Half = 0.75f * Bucket + 32f;
            float far2 = (Far + Half) * (Far + Half), near2 = Near * Near;
            Vector2[] at = new Vector2[parts.Count];
            for (int n = 0; n < parts.Count; n++)
                at[n] = new Vector2((Mathf.Floor(parts[n].x / Bucket) + 0.5f) * Bucket,
                    (Mathf.Floor(parts[n].y / Bucket) + 0.5f) * Bucket);
            int m = 0; trisMost = 0L;
            // Camera spots step 32 along z from BasinFrom to just past BasinEnd, at five x
            // positions from -120 to 120. Each spot sums what lies within the far radius.
            for (float toward = FinalAscentShoreFlat.BasinFrom; toward <= lay.BasinEnd + 1f; toward += 32f)
                for (int side = -2; side <= 2; side++)
                {
                    float cx = 60f * side;
                    int draws = 0; long tris = 0L;
                    for (int n = 0; n < parts.Count; n++)
                    {
                        float dx = at[n].x - cx, dz = at[n].y - toward;
                        float d2 = dx * dx + dz * dz;
                        if (d2 >= far2) continue;
                        bool near = d2 <= near2;
                        // Cells add their near material count within 100 and their body-only count
                        // beyond it.
                        if (n >= solidAll + merged.Count) { draws += (int)(near ? parts[n].z : parts[n].w); continue; }
                        // Entries with a negative tri value, such as bases and reef cells, cost
                        // one draw and no triangles.
                        if (parts[n].z < 0f) { draws++; continue; }
                        // Heavy scenery costs two draws near and one far. Merged entries add no
                        // draws, only triangles.
                        draws += n < solidAll ? (near ? 2 : 1) : 0;
                        tris += (long)(near ? parts[n].z : parts[n].w);
                    }
                    m = Mathf.Max(m, draws);
                    trisMost = System.Math.Max(trisMost, tris);
                }

            return m;
        }

        /// <summary>
        /// Reports each check by passing a name, a pass flag and a detail string, built with
        /// invariant formatting. Every ratio divides by at least 1.
        /// </summary>
        internal static void CoralSelfTestReport(Action<string, bool, string> check, CoralTestAcc acc)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;

            check("flat corals: plan repeats", acc.Repeat, null);
            check("flat corals: tops under low tide", acc.Tops, acc.Worst);
            check("flat corals: inside the head disc", acc.Inside, acc.Worst);
            check("flat corals: mixed reef", acc.Counts && acc.Thin <= FinalAscentShoreFlat.PuffPoint * acc.Heads
                && acc.Varied >= 0.95f * acc.Patches && acc.PatchesLow == 0
                && acc.Kinds.Count == 9 && acc.Fans, string.Format(inv,
                "{0} heads ({1} thin), {2} solid ({3:0.0} per head: {4}), {5} scenery, {6} bases; " +
                "patches varied {7}/{8}, under 2 kinds {9}; kinds {10}; fans {11}", acc.Heads, acc.Thin,
                acc.Solid, (float)acc.Solid / Mathf.Max(1, acc.Heads), string.Join("/", acc.PerKind),
                acc.Scenery, acc.Bases, acc.Varied, acc.Patches, acc.PatchesLow, acc.Kinds.Count, acc.Fans));
            // If LeastColours still equals int.MaxValue, this check fails.
            check("flat corals: colours", acc.Colours && acc.Stony
                && acc.LeastColours >= 8
                && acc.LeastColours != int.MaxValue, string.Format(inv, "least distinct colours at 500 %: {0}", acc.LeastColours));
            check("flat corals: no piece rooted in a base rock", acc.InRock == 0, string.Format(inv,
                "{0} rooted; tables on a base {1}/{2}{3}", acc.InRock, acc.TablesOnBase, acc.Tables,
                acc.InRockWorst != null ? "; " + acc.InRockWorst : ""));
            // Rates are per 100 % of layout, with Hundreds floored at 1.
            float reefsPer = acc.Reefs / Mathf.Max(1f, acc.Hundreds);
            float inReef = (float)acc.ReefHeads / Mathf.Max(1, acc.Heads);
            float shoreReefs = (float)acc.ShoreReefs / Mathf.Max(1, acc.Reefs);
            float near = (float)acc.NearSame / Mathf.Max(1, acc.NearAll);
            check("flat corals: mostly reefs (several per 100 %, tens of metres across, half at island feet, colour clusters)", reefsPer >= 3f && inReef >= 0.75f
                && shoreReefs >= 0.4f && acc.SpanLeast >= 20f && near >= 0.6f && acc.Families && acc.Distinct
                , string.Format(inv,
                "{0:0.0} reefs per 100 %, {1:0}% of heads in reefs, {2:0}% at island feet, span least {3:0.0} u " +
                "mean {4:0.0} u, nearest head same cluster {5:0}%, families {6}, distinct {7}",
                reefsPer, 100f * inReef, 100f * shoreReefs, acc.SpanLeast,
                acc.SpanSum / Mathf.Max(1, acc.Reefs), 100f * near, acc.Families, acc.Distinct));
            check("flat corals: budgets", acc.Budget, string.Format(inv,
                "most draw calls seen from one camera: {0} ({1} tris); all near in a 900 u window: {2}; " +
                "{3:0} solid and {4:0} soft per 100 %", acc.MostSeen, acc.MostSeenTris, acc.MostWindow,
                acc.Solid / Mathf.Max(1f, acc.Hundreds), acc.Scenery / Mathf.Max(1f, acc.Hundreds)));
            float reefFans = (float)acc.ReefFans / Mathf.Max(1, acc.ReefSolid);
            float loose = acc.Loose / Mathf.Max(1f, acc.Hundreds);
            float bedOn = (float)acc.BedOn / Mathf.Max(1, acc.BedInside);
            float bedDense = (float)acc.BedDense / Mathf.Max(1, acc.BedInside);
            check("flat corals: bed look surface (fine smooth sub-quads, upward, grain in range, no shading seams, colour borders cut smoothly)", acc.BedLookOk && acc.BedSeams == 0
                && acc.BedColoured > acc.BedTrisSeen / 2 && acc.BedMixed > 0, string.Format(inv,
                "{0} quads, {1} triangles ({2} coloured, {3} cut at borders); {4} vertices for {5} points, " +
                "{6} normal seams; least normal y {7:0.00}, least grain {8}",
                acc.BedQuads, acc.BedTrisSeen, acc.BedColoured, acc.BedMixed, acc.BedVerts, acc.BedShared,
                acc.BedSeams, acc.BedUpLeast, acc.BedRedLeast));
            float reliefInner = Mathf.Max(1, acc.ReliefInner);
            check("flat corals: reef relief (domes, ridges and gullies; every reef spans a clear range; tops stay under low tide)",
                acc.ReliefMax >= 2.2f && acc.ReliefSpanLeast >= 1.3f && acc.ReliefHigh >= 0.2f * reliefInner
                && acc.ReliefLow >= 0.05f * reliefInner && acc.ReliefTop <= 5.25f && acc.Bommies > 0,
                string.Format(inv, "bed rise up to {0:0.00} u, least reef span {1:0.00} u, {2:0}% of inner points over 0.8 u, {3:0}% under 0.25 u, " +
                "highest bed top {4:0.00} over floor plane, {5:0.0} bommies and {6:0.0} litter pieces per reef-100 %",
                acc.ReliefMax, acc.ReliefSpanLeast, 100f * acc.ReliefHigh / reliefInner, 100f * acc.ReliefLow / reliefInner,
                acc.ReliefTop - 0.5f, acc.Bommies / Mathf.Max(1f, acc.Hundreds),
                acc.Litter / Mathf.Max(1f, acc.Hundreds)));
            check("flat corals: reefs read as one surface (rubble bed, dense colonies and tufts, many sea fans, some big; loose heads rare)", acc.BedRange && bedOn >= 0.9f
                && bedDense >= 0.85f && reefFans >= 0.2f && acc.BigFans > 0 && loose <= 3f
                && acc.TuftsCoarse&& acc.Tufts > 0, string.Format(inv,
                "bed in range {0}, bed under {1:0}% of inner points, colony or tuft near {2:0}%, fans {3:0}% of " +
                "{4} reef colonies ({5} big), {6:0.0} tufts and {7:0.0} loose heads per 100 %, bed " +
                "~{8} near tris per 100 %",
                acc.BedRange, 100f * bedOn, 100f * bedDense, 100f * reefFans, acc.ReefSolid, acc.BigFans,
                acc.Tufts / Mathf.Max(1f, acc.Hundreds), loose, Mathf.RoundToInt(acc.BedTris / Mathf.Max(1f, acc.Hundreds)
                    * acc.BedTrisSeen / Mathf.Max(1f, 18f * acc.BedQuads))));
        }

        /// <summary>
        /// Returns the critter plan for a place, or NoCritters unless a chain build is running and
        /// the place is a shore flat with a layout. The plan is cached per place and rebuilt when
        /// the layout object changes.
        /// </summary>
        internal static List<CritterGroup> CritterPlan(int place)
        {
            if (!FinalAscentBuilder.ChainBuild || !FinalAscentChain.ShoreFlatAt(place)) return NoCritters;
            Layout lay = LayoutFor(FinalAscentChain.Instances[place]);
            if (lay == null) return NoCritters;
            KeyValuePair<Layout, List<CritterGroup>> kept;
            // Identity is compared, so an equal but new layout object still forces a rebuild.
            if (CritterKept.TryGetValue(place, out kept) && ReferenceEquals(kept.Key, lay)) return kept.Value;

            List<CritterGroup> plan = CrittersOf(lay);
            CritterKept[place] = new KeyValuePair<Layout, List<CritterGroup>>(lay, plan);
            return plan;
        }

        /// <summary>
        /// Returns the layout behind the cached plan for a place, or null if no plan has been
        /// cached there.
        /// </summary>
        internal static Layout CritterLayout(int place)
        {
            KeyValuePair<Layout, List<CritterGroup>> kept;
            return CritterKept.TryGetValue(place, out kept) ? kept.Key : null;
        }

        /// <summary>
        /// Builds every critter group for a layout in a fixed order. Slot numbers follow that
        /// order, so reordering the calls changes every group's slot.
        /// </summary>
        internal static List<CritterGroup> CrittersOf(Layout lay)
        {
            List<CritterGroup> plan = new List<CritterGroup>();
            // The salt keeps critter rolls apart from other uses of the layout seed.
            uint seed = lay.Seed ^ CritterSalt;
            float scale = lay.Percent / 100f;
            Wanted(lay, plan, seed, CritterKind.Cucumber, Mathf.RoundToInt(50f * scale));
            Wanted(lay, plan, seed, CritterKind.Crab, Mathf.RoundToInt(90f * scale));
            Wanted(lay, plan, seed, CritterKind.Snail, Mathf.RoundToInt(FinalAscentShoreFlat.SnailGroupsPer100 * scale));
            Wanted(lay, plan, seed, CritterKind.Hermit, Mathf.RoundToInt(FinalAscentShoreFlat.HermitGroupsPer100 * scale));
            Wanted(lay, plan, seed, CritterKind.Duster, Mathf.RoundToInt(56f * scale));
            Wanted(lay, plan, seed, CritterKind.Ray, Mathf.RoundToInt(13f * scale));
            float horsesAt = 2.2f * scale;
            // The roll is added to 2.2 per 100 % before flooring, so the roll sets how the
            // fraction rounds. At 100 % this gives two or three octopus groups.
            Wanted(lay, plan, seed, CritterKind.Octopus, Mathf.FloorToInt(horsesAt + FinalAscentSummitScree.Roll(seed, 199)));
            for (int i = 0; i < lay.Kelp.Count; i++)
            {
                FloorSpot s = lay.Kelp[i];
                // Each kelp spot has its own mixed seed and gets a seahorse group when that roll
                // is under 0.8.
                if (FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(seed, 1253u, (uint)i), 1) < 0.8f)
                {
                    CritterGroup g = Group(plan, seed, CritterKind.Seahorse, i);
                    g.Home = CritterHome.Kelp; g.AX = s.X; g.AZ = s.Z; g.AR = s.R; g.X = s.X; g.Z = s.Z; g.Reach = s.R + 2f;
                }
            }
            CanyonGardenCritters(lay, plan, seed);

            // Land crabs and hermits come after all water groups, at index 4096 and up.
            LandCritters(lay, plan, seed, CritterKind.Crab, Mathf.RoundToInt(30f * scale));
            LandCritters(lay, plan, seed, CritterKind.Hermit, Mathf.RoundToInt(20f * scale));
            return plan;
        }

        // Groups on the taller islands, seeded from slot 4096 on.
        private static void LandCritters(Layout lay, List<CritterGroup> plan, uint seed, CritterKind kind, int want)
        {
            // Only islands at least 14 high qualify; with none, no land groups are added.
            var islands = new List<Island>();
            foreach (Island i in lay.Islands)
                if (i.Top >= 14f) islands.Add(i);
            if (islands.Count == 0) return;
            for (int n = 0; n < want; n++)
            {
                CritterGroup g = Group(plan, seed, kind, 4096 + n);
                // Clamping to the last index keeps a roll of exactly 1 inside the list.
                Island island = islands[Mathf.Min(islands.Count - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(g.Seed, 2) * islands.Count))];
                g.Home = CritterHome.Land;
                g.AX = island.X;
                g.AZ = island.Z;
                g.AR = island.Reach;
                g.X = island.X;
                g.Z = island.Z;
                g.Reach = island.Reach + 2f;
            }
        }

        /// <summary>
        /// Creates a group, appends it, and returns it. Slot is the count before appending, so it
        /// equals the group's index in the plan.
        /// </summary>
        private static CritterGroup Group(List<CritterGroup> plan, uint seed, CritterKind kind, int i)
        {
            // Mixing in the kind means equal indices for different kinds still get different
            // seeds.
            CritterGroup g = new CritterGroup
            {
                Kind = kind,
                Slot = plan.Count,
                Seed = FinalAscentSummitScree.Mix(seed, 0x6000u + (uint)kind, (uint)i)
            };
            plan.Add(g);
            return g;
        }

        private static void Wanted(Layout lay, List<CritterGroup> plan, uint seed, CritterKind kind, int want)
        {
            // Roll channel 1 on each group's seed picks its home. A cucumber at r = 0.7, for
            // example, gets Foot, because 0.62 ≤ 0.7 < 0.82.
            for (int i = 0; i < want; i++)
            {
                CritterGroup g = Group(plan, seed, kind, i);
                float r = FinalAscentSummitScree.Roll(g.Seed, 1);
                switch (kind)
                {
                    case CritterKind.Cucumber: Anchor(lay, g, r < 0.62f ? CritterHome.Starboard : r < 0.82f ? CritterHome.Foot : CritterHome.Bow); break;
                    case CritterKind.Crab: Anchor(lay, g, r < 0.66f ? CritterHome.Wall : CritterHome.Corner); break;
                    case CritterKind.Snail:
                    case CritterKind.Octopus: Anchor(lay, g, r < 0.8f ? CritterHome.Wall : CritterHome.Foot); break;
                    case CritterKind.Hermit: Anchor(lay, g, r < 0.6f ? CritterHome.Foot : CritterHome.Corner); break;
                    case CritterKind.Duster: Anchor(lay, g, CritterHome.Rock); break;
                    // Any other kind, rays included, anchors in the open.
                    default: Anchor(lay, g, CritterHome.Open); break;
                }
            }
        }
    }
}
