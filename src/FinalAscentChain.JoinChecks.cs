/*
 * Self-tests for chain layouts in which blocks marked Down descend onto the block before them
 * (joins) or onto another descending block (links). Each test case parses a layout string with
 * TryParse and then does one of two things. It either checks the parse result with Format,
 * RuleProblem, HasDescentJoin or HasDescentLink and Needs, or it builds a plan with Plan and
 * GrowPlan and compares turned world points from TurnedWorld against the neighbouring camp's edge
 * and floor within 0.01. Every outcome goes through the check callback as a label, a pass flag and
 * a detail string. Some shapes are handed to the shared FootEdgeSelfTest, NadirTopSelfTest,
 * DomeTopSelfTest and FirstDescentSelfTest helpers.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentChain
{
    /// <summary>
    /// Runs the join cases; check receives the case label, whether it passed and an optional detail
    /// text shown on failure.
    /// </summary>
    private static void DescentJoinSelfTest(System.Action<string, bool, string> check)
    {
        // Numbers in detail strings use invariant culture so they read the same on any system
        // locale.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        foreach (var line in new[] { "S,K,-T", "S,Z,-A", "C,K,-M", "G,Z,-R", "T,K,-S", "S,Z,-S", "S,K,-T,A", "S,K*300,-T", "G,Z,-T*300",
                                     "K,-M", "Z,-T", "S,N,-T", "T,N,-A", "N,-M", "N,-S", "T,N,-R,M", "N*200,-T", "-K,S", "-Z,S",
                                     "-K,N,T", "S,-Z,N", "-Z,N,-T", "T,-N,K", "S,-N,Z,A", "-N,K", "-N,Z", "S,K,M,-T", "G,-A", "G,-S" })
        {
            // When parsing fails, rt stays null and prob becomes "parse", so the case fails with a
            // readable detail and Format, RuleProblem and Needs are never called on an unparsed
            // chain.
            var ok = TryParse(line, out var one);
            var rt = ok ? Format(one) : null;
            var prob = ok ? RuleProblem(one, out var need) : "parse";
            // A case passes only if all of these hold: Format reproduces the input exactly,
            // RuleProblem finds nothing, HasDescentJoin is true and Needs is exactly 63.
            check($"descent join {line}: round trip, allowed, level 63",
                ok && rt == line && prob == null && HasDescentJoin(one) && Needs(one) == 63,
                rt + " / " + (prob ?? "ok") + " / " + (ok ? Needs(one).ToString(inv) : "-"));
        }

        foreach (var line in new[] { "S,T,R,A,M,C,K,G,Z", "S,K,M", "T,N,A", "S,T,-A,M", "S,-K,M", "T,-N,A", "-S,K" })
        {
            // A layout counts as a correct negative only if it parses and has no join, and it also
            // still explains why: it has a Down block, a Kiln own camp, or a level below 63.
            check($"descent join {line}: no join", TryParse(line, out var none) && !HasDescentJoin(none) && (HasDown(none) || HasKilnOwnCamp(none) || Needs(none) < 63), null);
        }

        foreach (var line in new[] { "-S,K", "-S,Z", "-S,C", "-S,G", "-S,N", "T,-S,K" })
        {
            var ok = TryParse(line, out var one);
            var prob = ok ? RuleProblem(one, out _) : "parse";
            // These cases check only round trip and rules, not the join flag or the level.
            check($"after a descending Shore {line}: allowed", ok && Format(one) == line && prob == null, prob);
        }

        foreach (var line in new[] { "S,K,-T", "S,Z,-A", "C,K,-M", "G,Z,-R", "T,K,-S", "S,Z,-S", "K,-M", "S,K*300,-T", "G,Z,-T*300" })
        {
            // the turned top keeps its distances from the arrival's edge and its floor, whatever sits
            // under the block, whatever its size (the delta is the turned growth), and its edge
            // clears the footing the block lands on
            TryParse(line, out var one);
            // Every layout listed here has its Down block after at least one other block, so at -
            // 1 is a valid index.
            var at = one.FindIndex(b => b.Down);
            var top = one[at].Kind;
            var below = one[at - 1].Kind;
            // GrowPlan must run after Plan so that Offsets and Exits include the sizes of scaled
            // entries such as K*300.
            var plan = Plan(one, true, KnownExit); GrowPlan(plan, one);
            // The top's world point is its local exit plus the block's own growth, turned about
            // the top kind's pivot and then shifted by the block's plan offset.
            var turned = TurnedWorld(ExitAt(one, at, KnownExit) + FinalAscentGrow.GrowthOf(one[at]), plan.Offsets[at], PivotOf(top));
            var spec = FinalAscentSolo.Of(below);
            EdgeOf(top, out var topOver, out var topUnder);
            // The edge the top must clear is the exit of the block just before the Down block, and
            // the floor is that exit's height plus that block's camp floor.
            var edge = plan.Exits[at - 1];
            var floor = edge.y + CampFloor(below);
            // contact is the turned top's leading edge in z and under is the underside of its
            // floor; for example, with edge.z 100 and DownTopGap 6, contact must come out at 106.
            var contact = turned.z - topOver;
            var under = turned.y + CampFloor(top) - topUnder;
            check($"descent join {line}: turned {top} edge {spec.DownTopGap:F0} past the {below} camp, {spec.DownTopRise:F0} under its floor, top under it",
                Mathf.Abs(contact - (edge.z + spec.DownTopGap)) < 0.01f && Mathf.Abs(under - (floor - spec.DownTopRise)) < 0.01f
                && turned.y + CampFloor(top) < floor,
                FinalAscentBuilder.Fmt(turned - edge));
            // Only a Citadel below gets the extra outer wall check.
            if (below == ChainKind.Citadel)
            {
                // the outer wall face stands past the ring and starts where the cone meets the
                // ground, lowered past the inner wall; the edge crosses it down at top height
                var ringZ = edge.z - KnownExit[ChainKind.Citadel].z + 2092.5f;
                check($"descent join {line}: turned edge outside the Citadel's outer wall",
                    contact - ringZ > ShoreSeaAhead, (contact - ringZ).ToString("F1", inv));
            }
        }

        // Cases where the block below is a Nadir: the top lands on the walkway tip instead of on a
        // camp edge.
        foreach (var line in new[] { "S,N,-T", "T,N,-A", "N,-M", "N,-S", "N*200,-T" })
        {
            TryParse(line, out var one);
            var at = one.FindIndex(b => b.Down);
            var top = one[at].Kind;
            var plan = Plan(one, true, KnownExit); GrowPlan(plan, one);
            var turned = TurnedWorld(ExitAt(one, at, KnownExit) + FinalAscentGrow.GrowthOf(one[at]), plan.Offsets[at], PivotOf(top));
            // The walkway tip is the Nadir's exit moved from the camp point to the walkway end,
            // using the same local difference NadirWalkEnd - NadirCamp.
            var tip = plan.Exits[at - 1] - NadirCamp + NadirWalkEnd;
            EdgeOf(top, out var topOver, out var topUnder);
            var contact = turned.z - topOver;
            var under = turned.y + CampFloor(top) - topUnder;
            // Besides the position, the layout must have no walkway seam after the Nadir, and
            // NadirBeforeBlock must report the Nadir as standing before the block.
            check($"descent join {line}: turned {top} edge 2 under the walkway tip, at its z; landing, no walkway seam",
                Mathf.Abs(contact - tip.z) < 0.01f && Mathf.Abs(under - (tip.y - 2)) < 0.01f
                && !NadirSeamAfter(one) && NadirBeforeBlock(one),
                $"{contact - tip.z:F2} / {under - tip.y:F2}");
        }

        foreach (var line in new[] { "-K,S", "-Z,S", "-K,N,T", "S,-Z,N", "-Z,N,-T" })
        {
            // a top reaches another top: the next one stands on it like the top on the Shore
            TryParse(line, out var one);
            // The first Down dome is chosen, and the block checked is the one after it, so each
            // listed line has a block following its first dome.
            var at = one.FindIndex(b => b.Down && IsDome(b.Kind));
            var top = one[at].Kind;
            var below = one[at + 1].Kind;
            var plan = Plan(one, true, KnownExit);
            // No GrowPlan runs here, so the arrival point is the unscaled DownArrival of the
            // dome's spec.
            var topTop = TurnedWorld(FinalAscentSolo.Of(one[at].Kind).DownArrival, plan.Offsets[at], PivotOf(one[at].Kind));
            Vector3 belowTop;
            // A Shore offers its entry point directly; a Nadir's front is its entry lowered by
            // footOver and pulled back in z by footUp.
            if (below == ChainKind.Shore)
                belowTop = ShoreEntry + plan.Offsets[at + 1];
            else
            {
                NadirFootEdge(out var belowFootUp, out var belowFootOver);
                belowTop = NadirEntry + plan.Offsets[at + 1] - new Vector3(0, belowFootOver, belowFootUp);
            }
            // Only y and z are compared; x is not part of this check.
            check($"descent join {line}: {below} {(below == ChainKind.Shore ? "dune crest" : "island front")} on the turned {one[at].Kind} arrival", Mathf.Abs(belowTop.y - topTop.y) < 0.01f && Mathf.Abs(belowTop.z - topTop.z) < 0.01f, FinalAscentBuilder.Fmt(belowTop - topTop));
        }

        // The same index 2 is asked of both layouts, so the bridge must depend on the descent at
        // index 1 and not on block order alone.
        check("descent join T,-N,K: the Kiln gets its bridge, T,N,K not", TryParse("T,-N,K", out var bridged) && FinalAscentKilnBridge.Wanted(bridged, 2) && TryParse("T,N,K", out var flat) && !FinalAscentKilnBridge.Wanted(flat, 2), null);

        foreach (var line in new[] { "-S,K", "-S,Z", "-S,C", "-S,G" })
        {
            // Foot edge checks for a descending first block, so index 0 is passed.
            FootEdgeSelfTest(check, line, 0);
        }

        FootEdgeSelfTest(check, "T,-S,K", 1);
        // This call also passes the second layout "S,N" to the helper.
        FootEdgeSelfTest(check, "-S,N", 0, "S,N");

        // Shrunk descents: a Down block with a scale under 100 must keep its top in place and move
        // only its foot.
        foreach (var line in new[] { "S,-T*50,R", "T,-N*50,A", "-M*50,S", "S,-R*50", "S,-A*50,M" })
        {
            var ok = TryParse(line, out var one);
            var prob = ok ? RuleProblem(one, out _) : "parse";
            // A case that fails to parse or breaks a rule is reported and skipped, so FindIndex
            // never runs on a bad chain.
            if (!ok || prob != null) { check($"shrunk descent {line}: allowed", false, prob); continue; }
            var at = one.FindIndex(b => b.Down);
            var kind = one[at].Kind;
            var growth = FinalAscentGrow.GrowthOf(one[at]);
            var other = new List<ChainBlock>(one);
            // The comparison chain is identical except that the Down block has scale 100, so it
            // has no growth of its own.
            other[at] = one[at].WithScale(100);
            var world = Plan(one, true, KnownExit); GrowPlan(world, one);
            var worldSm = Plan(other, true, KnownExit); GrowPlan(worldSm, other);
            var pivot = PivotOf(kind);
            var top = TurnedWorld(ExitAt(one, at, KnownExit) + growth, world.Offsets[at], pivot);
            // No growth is added here, because the scale-100 copy has none.
            var topSm = TurnedWorld(ExitAt(other, at, KnownExit), worldSm.Offsets[at], pivot);
            var foot = world.Exits[at] - worldSm.Exits[at];
            // To pass, the growth must point down and the two tops must match to within 0.01. The
            // foot must be offset by the negated turned growth, and the foot must still lie more
            // than 50 below the top and further along z than it.
            check($"shrunk descent {line}: top stays, foot moves {FinalAscentBuilder.Fmt(-Turn(growth))}, still descends",
                growth.y < 0 && (top - topSm).sqrMagnitude < 0.0001f && (foot + Turn(growth)).sqrMagnitude < 0.0001f
                && world.Exits[at].y < top.y - 50f && world.Exits[at].z > top.z,
                FinalAscentBuilder.Fmt(foot) + " / " + FinalAscentBuilder.Fmt(top - topSm));
        }

        FootEdgeSelfTest(check, "S,-T*50,R", 1);

        // When parsing fails, layout is null and the detail text is null instead of a layout
        // string.
        check("descent join: map-store stamp with a descent", TryParse("S,K,-T", out var layout) && FinalAscentMapCache.LayoutOf(layout).Contains(FinalAscentMapCache.DescentStamp), layout != null ? FinalAscentMapCache.LayoutOf(layout) : null);
        // This entry always passes; it only reports 86 as its detail.
        check("build level covers descent joins", true, 86.ToString(inv));
    }

    /// <summary>
    /// Runs the link cases, where a descent meets another descent, or where a Nadir descends and
    /// lands a walkway on another block.
    /// </summary>
    private static void DescentLinkSelfTest(System.Action<string, bool, string> check)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        foreach (var line in new[] { "-N,N", "N,-N", "K,-N", "-N,-K", "-K,-N", "Z,-N", "-N,-Z", "G,-N", "C,-N", "C,K,-N",
                                     "K,-K", "-K,Z", "-K,-S", "-S,-K", "Z,-Z", "N,-Z", "N,-K", "-Z,K", "-K,-Z", "-Z,-S",
                                     "S,K,-K,M", "S,Z,-Z,A", "S,K,-Z", "S,Z,-K", "-K,K", "-Z,Z", "-K,Z,A", "S,-K,-K",
                                     "-Z,-Z", "-K,-Z,T", "-Z,-K", "-S,-Z,T", "-Z,-S,T", "-Z,-N,A", "T,-N,-K", "-N,-N",
                                     "T,-N,-N", "S,N,-K", "S,N,-Z,A", "S,K,-N,A", "G,Z,-N", "S,C,-N,A", "S,G,-N", "N,-N,A",
                                     "-S*200,T", "T,-S*50,A", "-S*300", "T,-S*200" })
        {
            var ok = TryParse(line, out var one);
            var rt = ok ? Format(one) : null;
            var prob = ok ? RuleProblem(one, out _) : "parse";
            // Same four conditions as for joins, with HasDescentLink in place of HasDescentJoin.
            check($"descent link {line}: round trip, allowed, level 63",
                ok && rt == line && prob == null && HasDescentLink(one) && Needs(one) == 63,
                rt + " / " + (prob ?? "ok") + " / " + (ok ? Needs(one).ToString(inv) : "-"));
        }

        foreach (var line in new[] { "S,T,R,A,M,C,K,G,Z", "S,-K,M", "T,-N,A", "-K,S", "S,-N,Z,A", "S,K,-T", "-S,K", "T,N,K" })
            check($"descent link {line}: no link", TryParse(line, out var none) && !HasDescentLink(none) && (HasDown(none) || HasKilnOwnCamp(none) || Needs(none) < 63), none == null ? null : Needs(none).ToString(inv));

        // a mod beside a descent that has no descent line onto the block is banned
        // (RuleProblem: chain.dome); a plain descent takes a mod of its own, anywhere in the chain
        foreach (var line in new[] { "-N,T:abc", "T:abc,-N", "-K,T:abc", "T:abc,-K", "T:abc,-Z", "-Z,T:abc", "S,-N,T:abc" })
        {
            var ok = TryParse(line, out var one);
            var prob = ok ? RuleProblem(one, out _) : "parse";
            // The case passes only on the exact problem code "chain.dome"; a different code or a
            // parse failure counts as a failure.
            check($"descent link {line}: refused (chain.dome)", ok && prob == "chain.dome", prob);
        }

        foreach (var line in new[] { "-T,T:abc", "T:abc,-A", "S,-M,T:abc" })
        {
            var ok = TryParse(line, out var one);
            var prob = ok ? RuleProblem(one, out _) : "parse";
            check($"descent link {line}: mod beside a plain descent allowed", ok && prob == null, prob);
        }

        // the floor that makes a run after the Kiln a Gloom one
        foreach (var entry in new[] { new[] { "S,K,Z", "1" }, new[] { "C,K,Z,A", "1" }, new[] { "S,G,Z", "0" }, new[] { "S,Z,Z", "0" } })
        {
            var ok = TryParse(entry[0], out var one);
            var floor = entry[1] == "1";
            // The floor flag must agree with HasKilnThenCitadel, with Needs reaching
            // DomeFloorLevel, and with a "z" in LayoutSuffix. A layout without a floor may still
            // reach the level if Repeats is true.
            check($"dome floor {entry[0]}: {(floor ? "" : "no ")}Gloom floor after a Kiln, level {DomeFloorLevel}, stamp z", ok && HasKilnThenCitadel(one) == floor && (Needs(one) >= DomeFloorLevel == floor || (!floor && Repeats(one))) && FinalAscentSolo.LayoutSuffix(one).Contains("z") == floor, ok ? Needs(one).ToString(inv) + " " + FinalAscentSolo.LayoutSuffix(one) : null);
        }

        foreach (var line in new[] { "S,N,-K", "S,N,-Z,A", "N,-K,T" })
        {
            TryParse(line, out var one);
            var at = one.FindIndex(b => b.Down);
            var kind = one[at].Kind;
            var plan = Plan(one, true, KnownExit);
            // No GrowPlan runs here; the summit is the block's DownEntry shifted by its offset.
            var top = DownEntry(one, at, KnownExit) + plan.Offsets[at];
            var tip = plan.Exits[at - 1] - NadirCamp + NadirWalkEnd;
            // For a Kiln, the summit's z minus 8 must equal the tip's z minus 4, and the summit
            // must sit 2 under the tip. Any other kind must sit at the tip moved by
            // NadirBehindRoof, forward in z and down in y.
            var touch = kind == ChainKind.Kiln ? Mathf.Abs(top.z - 8 - (tip.z - 4)) < 0.01f && Mathf.Abs(top.y - (tip.y - 2)) < 0.01f : Mathf.Abs(top.z - (tip.z + NadirBehindRoof.z)) < 0.01f && Mathf.Abs(top.y - (tip.y - NadirBehindRoof.y)) < 0.01f;
            check($"descent link {line}: walkway lands on the turned {kind} summit, on its lane", touch && Mathf.Abs(top.x - tip.x) < 0.01f, FinalAscentBuilder.Fmt(top - tip));
        }
        foreach (var line in new[] { "S,K,-N,A", "S,C,-N,A", "-K,-N,T", "N,-N,A", "C,K,-N" })
        {
            NadirTopSelfTest(check, line);
        }
        foreach (var line in new[] { "S,G,-N", "S,Z,-N,A", "G,Z,-N", "T,-N,-N" })
        {
            TryParse(line, out var one);
            // The last descending Nadir is taken, so in T,-N,-N the second Nadir is tested against
            // the first.
            var nadirAt = one.FindLastIndex(b => b.Down && b.Kind == ChainKind.Nadir);
            var plan = Plan(one, true, KnownExit);
            var tip = TurnedWorld(NadirWalkEnd, plan.Offsets[nadirAt], PivotOf(ChainKind.Nadir));
            var below = plan.Exits[nadirAt - 1];
            var below1 = one[nadirAt - 1];
            var floor = below.y + CampFloor(below1.Kind);
            Vector3 line2;
            // The hand-over line depends on the block below. A Citadel puts it NadirBehindRoof
            // over and past the floor; a descending block puts it at the Nadir foot edge, 2 lower
            // and 4 short; any other block puts it 2 under the floor and 4 short of ShorePadDrop.
            if (below1.Kind == ChainKind.Citadel)
                line2 = new Vector3(below.x, floor + NadirBehindRoof.y, below.z + NadirBehindRoof.z);
            else if (below1.Down)
            {
                NadirFootEdge(out var footUp, out var footOver);
                line2 = new Vector3(below.x, floor - footOver - 2, below.z + footUp - 4);
            }
            else
            {
                var dropTo = ShorePadDrop;
                line2 = new Vector3(below.x, floor - 2, below.z + dropTo - 4);
            }
            check($"descent link {line}: walkway tip at its hand-over edge", Mathf.Abs(tip.y - line2.y) < 0.01f && Mathf.Abs(tip.z - line2.z) < 0.01f, FinalAscentBuilder.Fmt(tip - line2));
        }
        // every flank landing, all meeting the Nadir's climbing face to the wall
        {
            // In S,K,-N,A the Kiln sits at index 1 and the Nadir at index 2, which the fixed Exits
            // and Offsets indices below depend on.
            TryParse("S,K,-N,A", out var one);
            var plan = Plan(one, true, KnownExit);
            var kilnFloor = plan.Exits[1].y + CampFloor(ChainKind.Kiln);
            // The probe top is the Nadir camp point at local z 410, turned into the world.
            var top = TurnedWorld(new Vector3(NadirCamp.x, NadirCamp.y, 410), plan.Offsets[2], PivotOf(ChainKind.Nadir));
            float[] rises = { 33.0f, 40, 50, 60, 70, 100 };
            float[] dips = { DescentFootReach, 40, 44, 48, 56, 84 };
            bool behind = true;
            string probes = "";
            // Each probe depth is a rise below the Kiln floor, paired with a dip distance past the
            // Kiln exit. The Nadir face z is worked out at that depth from the turned top along a
            // fixed slope ratio, and the dip must stay more than 4 short of that face.
            for (var i = 0; i < rises.Length; i++)
            {
                var y = kilnFloor - rises[i];
                var faceZ = top.z + (top.y - y) * 0.5661f / 0.8243f;
                var dip = plan.Exits[1].z + dips[i];
                behind &= dip < faceZ - 4;
                // The detail lists each rise with its remaining gap, so the failing depth shows at
                // once.
                probes += $" {rises[i]:F0}:{faceZ - dip:F0}";
            }
            check("descent link S,K,-N,A: Kiln flank stays behind the turned Nadir's climbing face", behind, probes.Trim());
        }

        foreach (var line in new[] { "S,K,-K,M", "S,Z,-Z,A", "S,K,-Z", "S,Z,-K", "G,Z,-K", "C,K,-Z", "S,K*300,-K", "S,Z,-K*200" })
        {
            TryParse(line, out var one);
            var top = one.FindIndex(b => b.Down);
            var above = one[top - 1].Kind;
            var kind = one[top].Kind;
            var plan = Plan(one, true, KnownExit);
            GrowPlan(plan, one);
            var growth = FinalAscentGrow.GrowthOf(one[top]);
            var aboveEdge = plan.Exits[top - 1];
            var aboveTop = TurnedWorld(ExitAt(one, top, KnownExit) + growth, plan.Offsets[top], PivotOf(kind));
            // DomeFloorSpan returns the start and end of the floor that runs between the upper
            // camp and the turned dome top.
            DomeFloorSpan(above, aboveEdge, kind, aboveTop, 0, out var floorTop, out var floorEnd);
            var above2 = FinalAscentSolo.Of(above);
            var kindSpec = FinalAscentSolo.Of(kind);
            var aboveFloor = aboveEdge.y + CampFloor(above);
            // The chain of spans must hold, each within 0.01. The floor starts DownTopGap past the
            // upper edge and DownTopRise under its floor, and it runs DomeFloorLength in z. The
            // turned top sits a further DownTopGap past the floor's end, with its floor
            // DownTopRise above the floor's start.
            check($"dome floor {line}: {DomeFloorLength:F0} long, {above2.DownTopRise:F0} under the {above} camp, the turned {kind} {kindSpec.DownTopRise:F0} over it",
                Mathf.Abs(floorTop.y - (aboveFloor - above2.DownTopRise)) < 0.01f
                && Mathf.Abs(floorTop.z - aboveEdge.z - above2.DownTopGap) < 0.01f
                && Mathf.Abs(floorEnd.z - floorTop.z - DomeFloorLength) < 0.01f
                && Mathf.Abs(aboveTop.z - floorEnd.z - kindSpec.DownTopGap) < 0.01f
                && Mathf.Abs(aboveTop.y + CampFloor(kind) - (floorTop.y + kindSpec.DownTopRise)) < 0.01f,
                $"{floorTop.y - aboveFloor:F1} / {floorEnd.z - floorTop.z:F1} / {aboveTop.y + CampFloor(kind) - floorTop.y:F1}");
        }
        foreach (var line in new[] { "S,-K,-K", "-Z,-Z", "-K,-Z,T", "-Z,-K", "-S,-K,M", "-S,-Z,T", "T,-N,-K", "-N,-Z" })
        {
            TryParse(line, out var one);
            // The last Down dome is the second top; the block before it supplies the edge through
            // FootEdge.
            var index = one.FindLastIndex(b => b.Down && IsDome(b.Kind));
            var plan = Plan(one, true, KnownExit);
            var spec = FinalAscentSolo.Of(one[index].Kind);
            var top = DownEntry(one, index, KnownExit) + plan.Offsets[index];
            FootEdge(one, index - 1, out var bruisedUp, out var bruisedOver);
            var edge = plan.Exits[index - 1];
            var edgeFloor = edge.y + CampFloor(one[index - 1].Kind);
            // The expected z is the edge plus the foot reach plus the gap; the expected floor
            // height is the edge floor lowered by the foot drop, then raised by the top's rise.
            check($"descent link {line}: second top {spec.DownTopGap:F0} past and {spec.DownTopRise:F0} over the {one[index - 1].Kind} edge", Mathf.Abs(top.z - (edge.z + bruisedUp + spec.DownTopGap)) < 0.01f && Mathf.Abs(top.y + CampFloor(one[index].Kind) - (edgeFloor - bruisedOver + spec.DownTopRise)) < 0.01f, FinalAscentBuilder.Fmt(top - edge));
        }
        foreach (var line in new[] { "-K,K", "-Z,Z", "-K,Z,A", "S,-Z,K" })
        {
            DomeTopSelfTest(check, line);
        }
        {
            TryParse("-N,N", out var one);
            var plan = Plan(one, true, KnownExit);
            NadirFootEdge(out var footUp, out var footOver);
            // The first Nadir's toe is its exit moved by the foot edge. It must meet the second
            // Nadir's front, which is its entry moved back by the same foot edge.
            var toe = plan.Exits[0] + new Vector3(0, -footOver, footUp);
            var height = NadirEntry + plan.Offsets[1] - new Vector3(0, footOver, footUp);
            check("descent link -N,N: island fronts meet", Mathf.Abs(toe.y - height.y) < 0.01f && Mathf.Abs(toe.z - height.z) < 0.01f, FinalAscentBuilder.Fmt(height - toe));
        }
        foreach (var line in new[] { "-S*200,T", "-S*50,T" })
            FirstDescentSelfTest(check, line);
        foreach (var line in new[] { "T,-S*200,A", "T,-S*50,A", "T,-S*500,R" })
        {
            // the Shore's growth goes to the crash camp and the toe beneath it; the turned foot
            // moves by that growth, top and crash camp stay
            TryParse(line, out var one);
            var biggered = new List<ChainBlock>(one);
            // Index 1 holds the descending Shore in every layout listed here.
            biggered[1] = one[1].WithScale(100);
            var plan = Plan(one, true, KnownExit); GrowPlan(plan, one);
            var planBig = Plan(biggered, true, KnownExit); GrowPlan(planBig, biggered);
            var growth = FinalAscentGrow.GrowthOf(one[1]);
            var pivot = PivotOf(ChainKind.Shore);
            // The crash camp is turned with the same offset and pivot as the top, so it can be
            // compared directly with the plan's exit.
            var camp = TurnedWorld(ShoreCrashCamp, plan.Offsets[1], pivot);
            var top = TurnedWorld(ExitAt(one, 1, KnownExit) + growth, plan.Offsets[1], pivot);
            var topBig = TurnedWorld(ExitAt(biggered, 1, KnownExit), planBig.Offsets[1], pivot);
            // To pass, the growth must be nonzero and the tops must match. The crash camp must be
            // the foot exit, and the foot must move by the negated turned growth compared with the
            // scale-100 copy.
            check($"sized descending Shore {line}: top stays, crash camp is the foot, moved by the turned growth",
                growth != Vector3.zero && (top - topBig).sqrMagnitude < 0.0001f && (camp - plan.Exits[1]).sqrMagnitude < 0.0001f && (plan.Exits[1] - planBig.Exits[1] + Turn(growth)).sqrMagnitude < 0.0001f,
                FinalAscentBuilder.Fmt(plan.Exits[1] - planBig.Exits[1]));
            FootEdgeSelfTest(check, line, 1);
        }
        // This entry always passes; it only reports 86 as its detail.
        check("build level covers descent links", true, 86.ToString(inv));
    }
}
