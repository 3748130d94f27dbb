/*
 * Places the canyon's seeded features. The wreck, arch, caves and bladder kelp each sit on a wall
 * as a rectangle in wall coordinates, U along the wall and D in depth. A build delegate proposes
 * candidate k and returns null when it sits too close to existing marks. BestCandidate picks among
 * the candidates, the result joins the shared marks list so later features keep clear of it, and
 * CanyonFaceAt turns it into a world point for AddSlot. Floor items (anglers, bubble cracks,
 * landmarks, springs) go through FloorPick or SpringPick, which score candidates by distance and
 * add how far they relaxed to c.Relaxed or c.SpringRelaxed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentShoreFlat
    {
        /// <summary>The wreck on a ledge of its own down one wall, clear of the other marks and the ropes, turned and leaned by its seed.</summary>
        private static void CanyonWreckOf(FinalAscentShoreFlat.Canyon c, int wall, List<FinalAscentShoreFlat.CanyonMark> marks)
        {
            // s is this wall's sub-seed for the wreck. half is the ledge's half-length along U, so
            // the mark spans 28.
            uint s = FinalAscentSummitScree.Mix(c.Seed, 16064u, (uint)wall); float half = 14f;
            // k picks the candidate's sub-stream. relax scales every clearance, so a smaller relax
            // accepts closer fits.
            System.Func<int, float, FinalAscentShoreFlat.CanyonMark?> build = (int k, float relax) =>
            {
                uint x = FinalAscentSummitScree.Mix(s, 1u, (uint)k);
                // Insetting both ends by half keeps the ledge inside [-88, CanyonShowHalf]. For
                // example, Roll 0 gives u = -74 and U0 = -88.
                float u = FinalAscentGrow.Round16(Mathf.Lerp(-88f + half, CanyonShowHalf - half, FinalAscentSummitScree.Roll(x, 1)));
                // A depth in 54..78 goes to a height, is snapped to the grid, then comes back to a
                // depth, so the ledge top lands on a grid row.
                float d = DepthOf(OnGrid(YOf(Mathf.Lerp(54f, 78f, FinalAscentSummitScree.Roll(x, 2)))));
                // D1 is 5.5 past D0, the same as the ledge's Thick below.
                var m = new FinalAscentShoreFlat.CanyonMark { Wall = wall, U0 = u - half, U1 = u + half, D0 = d, D1 = d + 5.5f, Kind = FinalAscentShoreFlat.CanyonSlotKind.Wreck };
                // Rejects candidates within 30·relax of a route ledge or 20·relax of a rope.
                if (GapTo(m, marks, FinalAscentShoreFlat.CanyonSlotKind.RouteLedge) < 30f * relax || GapTo(m, marks, FinalAscentShoreFlat.CanyonSlotKind.Rope) < 20f * relax) return (FinalAscentShoreFlat.CanyonMark?)null;
                return m;
            };
            FinalAscentShoreFlat.CanyonMark chosen;
            // If no candidate is accepted, candidate 0 is rebuilt with relax 0, which scales both
            // clearances to zero.
            if (BestCandidate(c, wall, marks, build, out chosen) < 0) chosen = build(0, 0f).Value;
            // Adding the mark now makes later arches, caves and kelp keep away from the wreck.
            marks.Add(chosen);
            // D0 is the mark's top edge, so top is the ledge's world height, and u5 is its centre
            // along the wall.
            float top = YOf(chosen.D0); float u5 = 0.5f * (chosen.U0 + chosen.U1); Vector3 inw, outw;
            // inw is the point on the wall face and outw the direction out of the wall there.
            CanyonFaceAt(c, wall, u5, top, out inw, out outw);
            // The index is read before Add, so it is the new ledge's index, which c.Wreck.Ledge
            // stores.
            int ledge = c.Ledges.Count;
            // Mid sits 5.5 out from the face, matching Thick, and ForWreck tags it as the wreck's
            // ledge.
            c.Ledges.Add(new FinalAscentShoreFlat.CanyonLedge { Wall = wall, X0 = FinalAscentGrow.Round16(chosen.U0), X1 = FinalAscentGrow.Round16(chosen.U1), Top = top, Reach = 11f, Thick = 5.5f, Porch = 12f, PorchIn = 2f,
                Mid = R16v(inw + outw * 5.5f), Out = outw, Tier = 1, ForWreck = true });
            // The look is drawn from a separate stream (2, 0), so it does not change with which
            // candidate won.
            uint w = FinalAscentSummitScree.Mix(s, 2u, 0u);
            // Yaw faces 90 on wall 0 and 270 on the other wall, varied by ±25 and rounded. For
            // example, Roll 0.8 gives 90 + 15 = 105. Lean is 15..30 whole degrees.
            c.Wreck = new FinalAscentShoreFlat.CanyonWreck { Part = FinalAscentSummitScree.Roll(w, 1) < 0.5f ? 0 : 1, Wall = wall, Ledge = ledge, At = c.Ledges[ledge].Mid,
                Yaw = Mathf.Round((wall == 0 ? 90f : 270f) + 50f * (FinalAscentSummitScree.Roll(w, 2) - 0.5f)), Lean = Mathf.Round(Mathf.Lerp(15f, 30f, FinalAscentSummitScree.Roll(w, 3))),
                LeanAxis = wall == 0 ? 90f : 270f, Scale = 1f, Seed = w };
            // The slot size 28 equals the wreck ledge's full length.
            AddSlot(c, FinalAscentShoreFlat.CanyonSlotKind.Wreck, wall, 1, c.Wreck.At, outw, 28f, 0);
        }
        /// <summary>One arch on a wall, its rings sized from the seed, placed clear of the other marks and the ropes.</summary>
        private static void CanyonArchOf(FinalAscentShoreFlat.Canyon c, int wall, List<FinalAscentShoreFlat.CanyonMark> marks)
        {
            // A separate constant gives the arch its own per-wall stream.
            uint s = FinalAscentSummitScree.Mix(c.Seed, 41920u, (uint)wall);
            // The ring's major radius falls in 12..16 and its minor radius in 4..5, both before
            // rounding.
            float major = FinalAscentGrow.Round16(14f + 2f * (2f * FinalAscentSummitScree.Roll(s, 1) - 1f));
            float minor = FinalAscentGrow.Round16(4.5f + 0.5f * (2f * FinalAscentSummitScree.Roll(s, 2) - 1f));
            System.Func<int, float, FinalAscentShoreFlat.CanyonMark?> build = (int k, float relax) =>
            {
                uint x = FinalAscentSummitScree.Mix(s, 1u, (uint)k);
                // The centre stays in [-66, 66], inside the wall's [-88, 88].
                float u = FinalAscentGrow.Round16(Mathf.Lerp(-66f, 66f, FinalAscentSummitScree.Roll(x, 1)));
                float cy = Mathf.Lerp(44f, 76f, FinalAscentSummitScree.Roll(x, 2));
                // The mark covers the ring's outer reach in D, cy ± (major + minor), but only the
                // tube width in U. For example, cy 60, major 14 and minor 4.5 give D 41.5..78.5.
                var m = new FinalAscentShoreFlat.CanyonMark {
                    Wall = wall, U0 = u - minor, U1 = u + minor, D0 = cy - major - minor, D1 = cy + major + minor,
                    Kind = FinalAscentShoreFlat.CanyonSlotKind.Arch };
                // Arches need 30·relax from route ledges but only 16·relax from ropes.
                if (GapTo(m, marks, FinalAscentShoreFlat.CanyonSlotKind.RouteLedge) < 30f * relax ||
                    GapTo(m, marks, FinalAscentShoreFlat.CanyonSlotKind.Rope) < 16f * relax) return null;
                return m;
            };
            FinalAscentShoreFlat.CanyonMark chosen;
            if (BestCandidate(c, wall, marks, build, out chosen) < 0) chosen = build(0, 0f).Value;
            marks.Add(chosen);
            // dep is the world height of the mark's centre in D.
            float dep = YOf(0.5f * (chosen.D0 + chosen.D1)); float u2 = 0.5f * (chosen.U0 + chosen.U1);
            Vector3 inward, outward;
            CanyonFaceAt(c, wall, u2, dep, out inward, out outward);
            // The arch centre stands 5 out from the face.
            c.Arch = new FinalAscentShoreFlat.CanyonArch { Wall = wall, Centre = R16v(inward + outward * 5f), Out = outward, Major = major, Minor = minor };
            AddSlot(c, FinalAscentShoreFlat.CanyonSlotKind.Arch, wall, 1, c.Arch.Centre, outward, major, 0);
        }
        /// <summary>A cave into a wall: a mouth of radius 2.6 and a tunnel back to a chamber whose depth and rise come from the seed.</summary>
        private static void CanyonCaveOf(FinalAscentShoreFlat.Canyon c, int wall, int index, List<FinalAscentShoreFlat.CanyonMark> marks)
        {
            // index·256 shifts the stream so several caves on one wall draw different values.
            uint s = FinalAscentSummitScree.Mix(c.Seed, (uint)(51824 + index * 256), (uint)wall);
            System.Func<int, float, FinalAscentShoreFlat.CanyonMark?> build = (int k, float relax) =>
            {
                uint x = FinalAscentSummitScree.Mix(s, 1u, (uint)k);
                // Candidates from CanyonCandidatesWide on widen the U range by 0.4 and the depth
                // band by 4 on each side, so late tries reach slightly further.
                float half = k < CanyonCandidatesWide ? 84f : 84.4f;
                float u = FinalAscentGrow.Round16(Mathf.Lerp(-half, half, FinalAscentSummitScree.Roll(x, 1)));
                // CanyonCaveDepth holds a depth band per cave index.
                float d = Mathf.Lerp(CanyonCaveDepth[index, 0] - (k < CanyonCandidatesWide ? 0f : 4f), CanyonCaveDepth[index, 1] + (k < CanyonCandidatesWide ? 0f : 4f),
                    FinalAscentSummitScree.Roll(x, 2));
                // In U, the mark is the mouth radius 2.6 plus a margin of 1. In D, it runs from
                // the mouth's edge at d + 2.6 to 22 toward D0, reserving wall for the chamber.
                var m = new FinalAscentShoreFlat.CanyonMark {
                    Wall = wall, U0 = u - 2.6f - 1f, U1 = u + 2.6f + 1f, D0 = d - 22f, D1 = d + 2.6f,
                    Kind = FinalAscentShoreFlat.CanyonSlotKind.Cave };
                // a is the nearest gap to any mark on this wall and an the nearest to an arch.
                // Starting at MaxValue lets an empty wall pass.
                float a = float.MaxValue, an = float.MaxValue;
                foreach (var o in marks) if (o.Wall == wall) { float v = MarkGap(m, o); a = Mathf.Min(a, v); an = o.Kind == FinalAscentShoreFlat.CanyonSlotKind.Arch ? Mathf.Min(an, v) : an; }
                // Caves keep 16·relax from everything on the wall and 18·relax from arches.
                if (a < 16f * relax || an < 18f * relax) return (FinalAscentShoreFlat.CanyonMark?)null;
                return m;
            };
            FinalAscentShoreFlat.CanyonMark chosen;
            // pick is kept because the chosen candidate's index seeds h below.
            int pick = BestCandidate(c, wall, marks, build, out chosen);
            if (pick < 0) { pick = 0; chosen = build(0, 0f).Value; }
            marks.Add(chosen);
            // h repeats the winning candidate's stream, and rolls 3..5 continue it past the two
            // rolls used for placement.
            uint h = FinalAscentSummitScree.Mix(s, 1u, (uint)pick);
            // The mouth centre sits one radius inside the mark's D1 edge.
            float mouthY = YOf(chosen.D1 - 2.6f); float mouthU = 0.5f * (chosen.U0 + chosen.U1); Vector3 mw, mo;
            CanyonFaceAt(c, wall, mouthU, mouthY, out mw, out mo);
            // rh (10..12) is how far the pocket sits beyond the chamber into the wall, and rv
            // (14..20) is how far it rises.
            float rh = Mathf.Lerp(10f, 12f, FinalAscentSummitScree.Roll(h, 3));
            float rv = Mathf.Lerp(14f, 20f, FinalAscentSummitScree.Roll(h, 4));
            // The path runs 1.5 out of the face, then 6 into the wall, then to the pocket. For
            // example, rh 11 and rv 16 put the pocket 17 in and 16 up from the mouth.
            Vector3 mid = mw + mo * 1.5f, chamber = mw - mo * 6f, pocket = R16v(chamber - mo * rh + Vector3.up * rv);
            var cave = new FinalAscentShoreFlat.CanyonCave {
                Wall = wall, Mouth = R16v(mw), MouthOut = mo,
                Path = new[] { R16v(mid), R16v(chamber), pocket },
                TunnelR = 2.6f,
                Chamber = pocket, ChamberRH = 6f, ChamberRV = 4.5f,
                FloorY = FinalAscentGrow.Round16(pocket.y - 2.5f),
                Pocket = new Vector4(pocket.x, FinalAscentGrow.Round16(pocket.y - 0.8f), pocket.z, 5.4f),
                Bag = new Vector3(pocket.x, FinalAscentGrow.Round16(pocket.y - 2.5f), pocket.z),
                HasBag = FinalAscentSummitScree.Roll(h, 5) < 0.5f, Leak = R16v(mw + Vector3.up * 2.6f + mo * 0.5f),
                Seed = FinalAscentSummitScree.Mix(s, 2u, 0u) };
            // The bounds take the first two path points and the chamber box ±(6, 4.5, 6), matching
            // ChamberRH and ChamberRV, then pad everything by the tunnel radius 2.6.
            var root = Vector3.Min(Vector3.Min(cave.Path[0], cave.Path[1]), pocket - new Vector3(6f, 4.5f, 6f));
            var tip = Vector3.Max(Vector3.Max(cave.Path[0], cave.Path[1]), pocket + new Vector3(6f, 4.5f, 6f));
            cave.Min = root - Vector3.one * 2.6f;
            cave.Max = tip + Vector3.one * 2.6f;
            c.Caves.Add(cave);
            // The tier is 0 unless the mouth is below the height of CanyonTierTo[0]: then it is 1,
            // or 2 if it is also below the height of CanyonTierTo[1]. The last argument is the
            // cave's index in c.Caves.
            AddSlot(c, FinalAscentShoreFlat.CanyonSlotKind.Cave, wall, mouthY < YOf(CanyonTierTo[0]) ? (mouthY < YOf(CanyonTierTo[1]) ? 2 : 1) : 0,
                cave.Mouth, mo, 2.6f, c.Caves.Count - 1);
        }
        /// <summary>Luggage on the route ledges, set to the side of each ledge away from the ropes that leave it. Orders come from c.Seed.</summary>
        private static void CanyonLuggage(FinalAscentShoreFlat.Canyon c)
        {
            // A coin picks the outer wall. Each want entry is {wall, tier, value passed as
            // AddSlot's size}.
            int outer = FinalAscentSummitScree.Roll(c.Seed, 15) < 0.5f ? 0 : 1;
            var want = new List<int[]> { new[] { outer, 0, 1 } };
            want.Add(new[] { 1 - outer, 2, 2 });
            // From Percent 300 a third piece of luggage goes on tier 1 of the outer wall.
            if (c.Percent >= 300) want.Add(new[] { outer, 1, 1 });
            foreach (var w in want)
            {
                int ledge = -1;
                // When several route ledges match, the last one wins.
                for (int k = 0; k < c.Ledges.Count; k++) if (c.Ledges[k].Route && c.Ledges[k].Wall == w[0] && c.Ledges[k].Tier == w[1]) ledge = k;
                // With no matching ledge, that piece is skipped.
                if (ledge < 0) continue;
                var l = c.Ledges[ledge]; float pull = 0f; int mine = 0;
                // Sums the foot X of every rope that leaves this ledge so their mean side can be
                // found.
                foreach (var r in c.Ropes)
                {
                    var rp = r;
                    if (rp.FromLedge == ledge) { pull += rp.Foot.x; mine++; }
                }
                // If the ropes' mean foot lies past the ledge middle, the luggage goes to the
                // other half. For example, X0 -20, X1 20 and a mean foot of 8 give side -1 and f =
                // -10. With no ropes it goes to the +X side.
                float mid = 0.5f * (l.X0 + l.X1), side = mine > 0 && pull / mine > mid ? -1f : 1f;
                float f = mid + side * 0.25f * (l.X1 - l.X0);
                CanyonFaceAt(c, l.Wall, f, l.Top, out var at, out var outward);
                // The luggage sits 3 out from the face, or half the ledge's reach if that is
                // shorter.
                AddSlot(c, FinalAscentShoreFlat.CanyonSlotKind.Luggage, l.Wall, l.Tier, at + outward * Mathf.Min(3f, 0.5f * l.Reach), outward, w[2], ledge);
            }
        }
        /// <summary>One bladder kelp on a wall within a tier, in an empty third of the wall when there is one.</summary>
        private static void CanyonBladder(FinalAscentShoreFlat.Canyon c, int wall, int tier, int index, List<FinalAscentShoreFlat.CanyonMark> marks)
        {
            // The stream varies with index, wall and tier, so each kelp differs.
            uint s = FinalAscentSummitScree.Mix(c.Seed, (uint)(45472 + index * 64), (uint)(wall * 4 + tier));
            // third is 88/3, and each window is 2·third wide. The three windows split [-88, 88] at
            // ±29.33.
            float third = 29.333334f;
            int empty = -1;
            for (int k = 0; k < 3 && empty < 0; k++)
            {
                float u0 = -88f + 2f * third * k, u1 = u0 + 2f * third; bool taken = false;
                // A window is taken if any non-rope mark on this wall overlaps it in U.
                foreach (var m in marks) taken |= m.Wall == wall && m.Kind != FinalAscentShoreFlat.CanyonSlotKind.Rope && m.U1 >= u0 && m.U0 <= u1;
                // The loop stops at the first free window. If none is free, empty stays -1.
                empty = taken ? -1 : k;
            }
            System.Func<int, float, FinalAscentShoreFlat.CanyonMark?> build = (int k, float relax) =>
            {
                uint x = FinalAscentSummitScree.Mix(s, 1u, (uint)k);
                // Inside a free window the kelp keeps 2 from each edge. Otherwise it may fall
                // anywhere in [-88, CanyonShowHalf].
                float lo = empty >= 0 ? -88f + 2f * third * empty + 2f : -88f, hi = empty >= 0 ? lo + 2f * third - 4f : CanyonShowHalf;
                float u = FinalAscentGrow.Round16(Mathf.Lerp(lo, hi, FinalAscentSummitScree.Roll(x, 1)));
                // The tier's depth band is inset by 2, and its far end is capped at 109.
                float tlo = Mathf.Min(CanyonTierTo[tier] - 2f, 109f);
                float d = Mathf.Lerp(CanyonTierFrom[tier] + 2f, tlo, FinalAscentSummitScree.Roll(x, 2));
                var m = new FinalAscentShoreFlat.CanyonMark { Wall = wall, U0 = u - 1.25f, U1 = u + 1.25f, D0 = d - 1.25f, D1 = d + 1.25f,
                    Kind = FinalAscentShoreFlat.CanyonSlotKind.BladderKelp };
                // The kelp must keep TideHigh·relax from all these kinds and 6·relax from chains.
                if (GapTo(m, marks, FinalAscentShoreFlat.CanyonSlotKind.RouteLedge, FinalAscentShoreFlat.CanyonSlotKind.Rope, FinalAscentShoreFlat.CanyonSlotKind.Wreck, FinalAscentShoreFlat.CanyonSlotKind.Arch,
                        FinalAscentShoreFlat.CanyonSlotKind.Cave, FinalAscentShoreFlat.CanyonSlotKind.BladderKelp, FinalAscentShoreFlat.CanyonSlotKind.Hoop, FinalAscentShoreFlat.CanyonSlotKind.Bell) < TideHigh * relax
                    || GapTo(m, marks, FinalAscentShoreFlat.CanyonSlotKind.Chain) < 6f * relax) return (FinalAscentShoreFlat.CanyonMark?)null;
                return m;
            };
            FinalAscentShoreFlat.CanyonMark chosen;
            if (BestCandidate(c, wall, marks, build, out chosen) < 0) chosen = build(0, 0f).Value;
            marks.Add(chosen);
            // y is the kelp's world height at its mark centre.
            float y = YOf(0.5f * (chosen.D0 + chosen.D1)); Vector3 inw, outw;
            CanyonFaceAt(c, wall, 0.5f * (chosen.U0 + chosen.U1), y, out inw, out outw);
            // The kelp stands 0.4 out from the face. Size 2.5 matches the mark's span, and
            // c.Slots.Count is the slot count before this one.
            AddSlot(c, FinalAscentShoreFlat.CanyonSlotKind.BladderKelp, wall, tier, inw + outw * 0.4f, outw, 2.5f, c.Slots.Count);
        }
        /// <summary>The anglers by the walls and the bubble cracks across the floor, then the landmarks and the springs. Orders come from c.Seed.</summary>
        private static void CanyonFloorItems(FinalAscentShoreFlat.Canyon c)
        {
            // The crack count comes from 176·(Width - 60). There are two anglers from Percent 300,
            // otherwise one or two by coin.
            int cracks = CanyonCracksOf(176f * (c.Width - 60f)), singles = c.Percent >= 300 ? 2 : 1 + (FinalAscentSummitScree.Roll(c.Seed, 16) < 0.5f ? 1 : 0);
            var feet = new List<Vector3>();
            // Only group-0 rope feet count as floor obstacles here.
            foreach (var r in c.Ropes) if (r.Group == 0) feet.Add(r.Foot);
            var ledges = new List<Vector3>();
            foreach (var l in c.Ledges) if (l.Route) ledges.Add(l.Mid);
            // The first angler's wall is a coin flip, and the second takes the other wall.
            int first = FinalAscentSummitScree.Roll(c.Seed, 17) < 0.5f ? 0 : 1;
            var fish = new List<Vector3>();
            for (int j = 0; j < singles; j++)
            {
                int wall = j == 0 ? first : 1 - first;
                uint s = FinalAscentSummitScree.Mix(c.Seed, 43457u, (uint)j);
                Vector3? pick = FloorPick(c, s, fish, feet, (k, relax) =>
                {
                    uint x = FinalAscentSummitScree.Mix(s, 1u, (uint)k);
                    float u = Mathf.Lerp(-80f, 80f, FinalAscentSummitScree.Roll(x, 1));
                    float lean = -CanyonLeanAt(c, u);
                    float depth = Mathf.Lerp(8f, 30f, FinalAscentSummitScree.Roll(x, 2));
                    // The angler's Z is found at the lean plus a 8..30 distance, both passed to
                    // CanyonWallZ for the angler's wall.
                    float z = CanyonWallZ(c, wall, u, lean - depth);
                    // Anglers keep 30·relax from rope feet and route ledges and 60·relax from each
                    // other.
                    if (!FloorClear(feet, u, z, 30f * relax) || !FloorClear(ledges, u, z, 30f * relax) ||
                        !FloorClear(fish, u, z, 60f * relax)) return null;
                    return new Vector2(u, z);
                });
                // An angler that finds no spot is left out, so there may be fewer than singles.
                if (pick.HasValue) { fish.Add(pick.Value); AddSlot(c, FinalAscentShoreFlat.CanyonSlotKind.Angler, wall, 3, pick.Value, Vector3.up, 1f, j); }
            }
            var placed = new List<Vector3>();
            // Cracks keep 30 inside Zn..Zf and within 0.35·Width of Zc.
            float zn = c.Zn + 30f, zf = c.Zf - 30f;
            for (int k = 0; k < cracks; k++)
            {
                uint s = FinalAscentSummitScree.Mix(c.Seed, 45232u, (uint)k);
                Vector3? pick = FloorPick(c, s, placed, feet, (n, relax) =>
                {
                    uint x = FinalAscentSummitScree.Mix(s, 1u, (uint)n);
                    float u = Mathf.Lerp(-88f, CanyonShowHalf, FinalAscentSummitScree.Roll(x, 1));
                    float z = Mathf.Lerp(Mathf.Max(zn, c.Zc - 0.35f * c.Width), Mathf.Min(zf, c.Zc + 0.35f * c.Width), FinalAscentSummitScree.Roll(x, 2));
                    // Cracks keep 40·relax apart and 35·relax from anglers.
                    if (!FloorClear(placed, u, z, 40f * relax) || !FloorClear(fish, u, z, 35f * relax)) return null;
                    return new Vector2(u, z);
                });
                // Wall -1 marks a floor item belonging to neither wall.
                if (pick.HasValue) { placed.Add(pick.Value); AddSlot(c, FinalAscentShoreFlat.CanyonSlotKind.Bubble, -1, 3, pick.Value, Vector3.up, 1f, k); }
            }
            // Landmarks come before springs because CanyonSprings reads the whale, hull and
            // pillars.
            CanyonFloorLandmarks(c, placed, feet, fish);
            CanyonSprings(c, placed, feet, fish);
        }
        /// <summary>
        /// The hot springs on the channel floor, placed last: the first along the channel, the
        /// rest across the floor between the walls, each where a tub fits and clear of the other
        /// floor items and the landmarks. Orders come from c.Seed.
        /// </summary>
        private static void CanyonSprings(FinalAscentShoreFlat.Canyon c, List<Vector3> cracks, List<Vector3> feet, List<Vector3> fish)
        {
            int n = CanyonSpringsOf(c);
            var marks = new List<Vector4>();
            // Each landmark is a disc: xyz is its centre and w its radius. The whale uses half its
            // length, the hull its reach, and a pillar R0.
            if (c.Whale != null) marks.Add(new Vector4(c.Whale.Mid.x, c.Whale.Mid.y, c.Whale.Mid.z, 0.5f * c.Whale.Length));
            if (c.Hull != null) marks.Add(new Vector4(c.Hull.At.x, c.Hull.At.y, c.Hull.At.z, c.Hull.Reach));
            foreach (var p in c.Pillars) marks.Add(new Vector4(p.Foot.x, p.Foot.y, p.Foot.z, p.R0));
            var others = new List<Vector3>(cracks); others.AddRange(feet); others.AddRange(fish);
            var springs = new List<Vector3>();
            for (int k = 0; k < n; k++)
            {
                uint s = FinalAscentSummitScree.Mix(c.Seed, 23296u, (uint)k);
                // The first spring is not steered. Later ones aim at the first of six cells with
                // no spring yet.
                int cell = k == 0 ? -1 : SpringCellMissing(c, springs);
                Vector3? pick = SpringPick(c, springs, others, marks, (attempt, relax) =>
                {
                    uint x = FinalAscentSummitScree.Mix(s, 1u, (uint)attempt);
                    float u = Mathf.Lerp(-85f, 85f, FinalAscentSummitScree.Roll(x, 1));
                    float tz = FinalAscentSummitScree.Roll(x, 2);
                    // Until the springs are all in, lean toward an empty third of the crest.
                    if (cell >= 0 && attempt < CanyonCandidatesWide)
                    {
                        // step is 170/3, so u lands in third cell % 3. tz is squeezed into [0,
                        // 0.5) for cells 0..2 or [0.5, 1) for cells 3..5, matching the Z < Zc
                        // split in SpringCellMissing. For example, cell 4 gives u in [-28.3, 28.3]
                        // and tz ≥ 0.5.
                        float step = 56.666668f;
                        u = -85f + step * ((float)cell % 3f + FinalAscentSummitScree.Roll(x, 1));
                        tz = 0.5f * (cell / 3 + tz);
                    }
                    float z;
                    if (k == 0)
                    {
                        float half = CanyonChannelHalfAt(c, u);
                        // The first spring lies on the channel within 60% of its half-width either
                        // side of the centreline.
                        z = CanyonChannelZ(c, u) + 0.6f * half * (2f * tz - 1f);
                    }
                    else
                    {
                        // Later springs spread across the floor, held 14 inside the leaned walls.
                        float hw = 0.5f * c.Width - CanyonLeanAt(c, u) - 14f;
                        z = c.Zc + hw * (2f * tz - 1f);
                    }
                    if (!SpringFits(c, u, z)) return null;
                    // Only the spring-to-spring gap loosens with relax. The clearances to cracks,
                    // feet, anglers and landmarks stay fixed.
                    if (!FloorClear(springs, u, z, 22f * relax) || !FloorClear(cracks, u, z, 20.1f) || !FloorClear(feet, u, z, 20.1f) ||
                        !FloorClear(fish, u, z, 35.1f) || !LandmarkClear(marks, u, z, 12.1f)) return null;
                    return new Vector2(u, z);
                });
                if (pick.HasValue) { springs.Add(pick.Value); AddSlot(c, FinalAscentShoreFlat.CanyonSlotKind.HotSpring, -1, 3, pick.Value, Vector3.up, 1f, k); }
            }
        }
        /// <summary>One tub: enough room back to the channel wall, past the wall's relief where it faces the tub.</summary>
        internal static bool SpringFits(FinalAscentShoreFlat.Canyon c, float x, float z)
        {
            // back is the room behind the tub toward the wall, reduced by the wall's lean. Under
            // 14 the tub never fits.
            float back = -CanyonD(c, x, z) - CanyonLeanAt(c, x);
            if (back < 14f) return false;
            float floor = CanyonFloorAt(c, x, z) + 2f;
            // Relief is sampled on the nearer wall's face 2 above the floor, and only positive
            // relief eats into the room.
            CanyonFaceAt(c, CanyonWallOf(c, z), x, floor, out Vector3 at, out Vector3 outward);
            return back >= 8f + Mathf.Max(0f, CanyonWallRelief(c, at.x, floor, at.z, 1f, 1f));
        }

        /// <summary>The third of the crest ([-85,85] in six) with no spring in it, or -1 once both points of every third are taken.</summary>
        private static int SpringCellMissing(FinalAscentShoreFlat.Canyon c, List<Vector3> springs)
        {
            // Cells 0..2 are thirds of [-85, 85] on the Z < Zc side, and cells 3..5 the same
            // thirds on the other side.
            var has = new bool[2 * 3];
            float step = 56.666668f;
            foreach (var q in springs)
            {
                // The clamp folds points at or past either end into the end thirds.
                int t = Mathf.Clamp(Mathf.FloorToInt((q.x + 85f) / step), 0, 2);
                has[t + (q.z < c.Zc ? 0 : 3)] = true;
            }
            // Returns the lowest empty cell, so cells fill in index order.
            for (int t = 0; t < 6; t++) if (!has[t]) return t;
            return -1;
        }

        /// <summary>The hot springs' acceptance search: every relax ring over up to CanyonCandidatesMore fresh points, the one staying farthest from its kind and every placed mark, rounded and set on the floor.</summary>
        private static Vector3? SpringPick(FinalAscentShoreFlat.Canyon c, List<Vector3> springs, List<Vector3> others, List<Vector4> marks,
            System.Func<int, float, Vector2?> make)
        {
            for (int ring = 0; ring < CanyonRelax.Length; ring++)
            {
                float keep = -1f; Vector2 took = Vector2.zero;
                // Each ring tries at least 24 candidates and keeps going up to
                // CanyonCandidatesMore only while none has been accepted.
                for (int e = 0; e < CanyonCandidatesMore && (e < 24 || keep < 0f); e++)
                {
                    Vector2? q = make.Invoke(e, CanyonRelax[ring]);
                    if (!q.HasValue) continue;
                    float gap = 1000000f;
                    foreach (var a in springs) gap = Mathf.Min(gap, Vector2.Distance(q.Value, new Vector2(a.x, a.z)));
                    foreach (var a in others) gap = Mathf.Min(gap, Vector2.Distance(q.Value, new Vector2(a.x, a.z)));
                    // Landmarks count by distance to their edge, not their centre.
                    foreach (var m in marks) gap = Mathf.Min(gap, Vector2.Distance(q.Value, new Vector2(m.x, m.z)) - m.w);
                    // The candidate with the largest nearest-gap wins. With nothing placed, the
                    // first accepted candidate scores 1000000.
                    if (gap > keep) { keep = gap; took = q.Value; }
                }
                if (keep >= 0f)
                {
                    // The ring index counts how much relaxing this spring needed, and a spring
                    // placed in ring 0 adds nothing.
                    c.SpringRelaxed += ring;
                    float u = FinalAscentGrow.Round16(took.x), z = FinalAscentGrow.Round16(took.y);
                    // The spot is rounded, and its height is taken from the floor at the rounded
                    // point.
                    return new Vector3(u, FinalAscentGrow.Round16(CanyonFloorAt(c, u, z)), z);
                }
            }
            // When every ring fails, the full ring count is added and the spring is left out.
            c.SpringRelaxed += CanyonRelax.Length;
            return null;
        }
        private static bool FloorClear(List<Vector3> list, float x, float z, float keep)
        {
            // An empty list always passes.
            foreach (var q in list) if (Near(x, z, q.x, q.z, keep)) return false;
            return true;
        }

        /// <summary>
        /// The floor-item acceptance search: every relax ring over up to CanyonCandidatesMore fresh
        /// points, keeping the one farthest from every placed item; `make` reports a rejection with
        /// null. An empty result leaves the item out - the items are landmarks, not a count.
        /// </summary>
        private static Vector3? FloorPick(FinalAscentShoreFlat.Canyon c, uint s, List<Vector3> placed, List<Vector3> feet, System.Func<int, float, Vector2?> make)
        {
            for (int ring = 0; ring < CanyonRelax.Length; ring++)
            {
                float keep = -1f; Vector2 took = Vector2.zero;
                for (int e = 0; e < CanyonCandidatesMore && (e < 24 || keep < 0f); e++)
                {
                    Vector2? q = make.Invoke(e, CanyonRelax[ring]);
                    if (!q.HasValue) continue;
                    float gap = 1000000f;
                    // Candidates are scored against the placed items of their own kind and the
                    // rope feet only. Other lists act only through make's rejections.
                    foreach (var a in placed) gap = Mathf.Min(gap, Vector2.Distance(q.Value, new Vector2(a.x, a.z)));
                    foreach (var a in feet) gap = Mathf.Min(gap, Vector2.Distance(q.Value, new Vector2(a.x, a.z)));
                    if (gap > keep) { keep = gap; took = q.Value; }
                }
                if (keep >= 0f)
                {
                    // The same bookkeeping as SpringPick, but the count goes to c.Relaxed.
                    c.Relaxed += ring;
                    float u = FinalAscentGrow.Round16(took.x), z = FinalAscentGrow.Round16(took.y);
                    return new Vector3(u, FinalAscentGrow.Round16(CanyonFloorAt(c, u, z)), z);
                }
            }
            c.Relaxed += CanyonRelax.Length;
            return null;
        }
    }
}
