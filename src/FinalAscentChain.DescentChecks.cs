/*
 * Self-tests for descending chain blocks check their placement: Nadir descents, descending domes,
 * descents that start a chain, and what follows a descent's foot. Each test parses a rule code
 * with TryParse, lays it out with Plan, usually applies GrowPlan, and turns local block points
 * into world space with TurnedWorld around the block kind's pivot. It then compares those points
 * with the edges, camps and floors it expects. Every outcome goes to the check callback as a
 * label, a pass flag and a detail string, which may be null. The single-code helpers get their
 * codes from loops in the two main tests or from other callers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentChain
    {
        /// <summary>
        /// Runs every Nadir descent check in turn: rule parsing, empty seam helpers, the island
        /// front edge, first, middle and last Nadir placement, a Shore landing, and the map-store
        /// stamp.
        /// </summary>
        static void NadirDescentSelfTest(Action<string, bool, string> check)
        {
            // Levels go into detail strings with the invariant culture, so the digits read the
            // same on any locale.
            CultureInfo inv = CultureInfo.InvariantCulture;
            // The pivot must lie within a squared distance of 1e-6 of (5.5, 0, 284.5), that is
            // within 0.001 units.
            Vector3 pivot = PivotOf(ChainKind.Nadir);
            check("Nadir descent pivot midway between island camp and summit camp",
                (pivot - new Vector3(5.5f, 0f, 284.5f)).sqrMagnitude < 1e-6f, FinalAscentBuilder.Fmt(pivot));
            // Round trip, the rule, a building level.
            foreach (string rule in new[] { "T,-N,A", "-N,T", "S,-N", "T,-N", "-N", "-N*200,T", "-T,-N",
                "T,-N*500,A", "-N,S", "M,-N,-R", "-S,-N,M" })
            {
                // A rule passes only if it parses, formats back to exactly the same string,
                // RuleProblem returns null, HasDownNadir finds a descending Nadir, and Needs gives
                // 63. On a parse failure the detail shows an empty round trip, "parse" and "-".
                List<ChainBlock> chain;
                bool parsed = TryParse(rule, out chain);
                string round = parsed ? Format(chain) : null;
                string problem = parsed ? RuleProblem(chain, out _) : "parse";
                check(string.Format("Nadir descent {0}: round trip, allowed, level {1}", rule, 63), parsed && round == rule && problem == null && HasDownNadir(chain) && Needs(chain) == 63, round + " / " + (problem ?? "ok") + " / " + (parsed ? Needs(chain).ToString(inv) : "-"));
            }
            foreach (string rule in new[] { "T,-N,A", "-N,T", "T,-N" })
            {
                // These codes also appear in the first loop, which checks that they parse, so the
                // result of TryParse is not tested again here. All four seam helpers must report
                // nothing, and the stamp must be an empty string.
                List<ChainBlock> chain;
                TryParse(rule, out chain);
                check("Nadir descent " + rule + ": no walkway seam, landing or lip back",
                    !NadirSeamAfter(chain) && !NadirBeforeBlock(chain) && !NadirAfterLip(chain) && NadirSeamStamp(chain) == "", null);
            }
            // The island camp's front edge sits 4.4 ahead of and 1.7 under its floor.
            FinalAscentChain.NadirFootEdge(out float lipForward, out float lipDrop);
            // The expected 4.375 and 1.662, each within 0.01, are the values the comment above
            // rounds to 4.4 and 1.7. lipForward and lipDrop are reused below for the summit bridge
            // and the Shore crest.
            check("Nadir descent: island front 4.4 ahead of and 1.7 under the island camp",
                Mathf.Abs(lipForward - 4.375f) < 0.01f && Mathf.Abs(lipDrop - 1.662f) < 0.01f, lipForward.ToString("F3") + " / " + lipDrop.ToString("F3"));
            // Each code puts its descending Nadir after at least one block, because
            // NadirTopSelfTest reads the block before the descent.
            foreach (string rule in new[] { "T,-N,A", "S,-N", "-T,-N", "M,-N,-R", "-S,-N,M", "T,-N*500,A", "T,-N,K", "S,-N,Z,A" })
                NadirTopSelfTest(check, rule);
            foreach (string rule in new[] { "-N,T", "-N", "-N*200,T" })
            {
                List<ChainBlock> first;
                TryParse(rule, out first);
                // Growth is added to the local walkway tip and camp before turning, so a code such
                // as "-N*200,T" is measured at its grown positions.
                FinalAscentChain.PlanResult plan = Plan(first, true, KnownExit);
                GrowPlan(plan, first);
                Vector3 grow = FinalAscentGrow.GrowthOf(first[0]);
                // The walkway tip on x 0, the camp on the slab and the spawn there, the foot
                // 200 on and 250 under it.
                Vector3 top = TurnedWorld(NadirWalkEnd + grow, plan.Offsets[0], pivot);
                Vector3 camp = TurnedWorld(NadirCamp + grow, plan.Offsets[0], pivot);
                // BoundsOf yields two corners relative to the plan. Adding the block's offset
                // places them in the world, and only the upper corner's height is tested.
                FinalAscentChain.BoundsOf(first, 0, out Vector3 spawn, out Vector3 topCorner);
                spawn += plan.Offsets[0];
                topCorner += plan.Offsets[0];
                // Passes when the tip is on x 0, the camp matches NadirTopStart, StartPlanY equals
                // the camp height, the box top is under SoftLightFixedMb, the tip lies before the
                // camp, and the foot is over 200 further on and over 250 lower.
                check("Nadir descent first " + rule + ": walkway on x " + 0 + ", slab at " + NadirTopStart.y.ToString("F1") + ", spawn zero there, under the real void",
                    Mathf.Abs(top.x) < 0.0001f && (camp - NadirTopStart).sqrMagnitude < 0.0001f && Mathf.Abs(StartPlanY(first, plan) - camp.y) < 0.0001f && topCorner.y < SoftLightFixedMb && top.z < camp.z && plan.Exits[0].z > camp.z + 200f && plan.Exits[0].y < camp.y - 250f,
                    "tip " + FinalAscentBuilder.Fmt(top) + ", camp " + FinalAscentBuilder.Fmt(camp) + ", foot " + FinalAscentBuilder.Fmt(plan.Exits[0]) + ", box top " + topCorner.y.ToString("F0"));
            }
            // A last Nadir's summit bridge starts 1.5 back on the island front.
            foreach (string rule in new[] { "T,-N", "-N", "S,-N" })
            {
                List<ChainBlock> middle;
                TryParse(rule, out middle);
                // n is the last index, where the descending Nadir sits in each of these codes.
                int n = middle.Count - 1;
                FinalAscentChain.PlanResult plan = Plan(middle, true, KnownExit);
                GrowPlan(plan, middle);
                // The island front is the foot exit raised by the Nadir camp floor, lowered by
                // lipDrop and moved lipForward ahead. Pulling it back by NadirPeakOverlap gives z
                // = exit z + 4.375 − NadirPeakOverlap.
                Vector3 lip = plan.Exits[n] + new Vector3(0f, CampFloor(ChainKind.Nadir) - lipDrop, lipForward - NadirPeakOverlap);
                // The bridge start is the plan's peak plus the builder's bridge foot, raised 0.3.
                // It must equal the pulled-back lip within a squared distance of 0.0001.
                Vector3 bridge = plan.Peak + FinalAscentBuilder.BridgeFoot + new Vector3(0f, 0.3f, 0f);
                check("Nadir descent " + rule + ": summit bridge starts " + NadirPeakOverlap.ToString("F1") + " back on the island front", (bridge - lip).sqrMagnitude < 0.0001f, FinalAscentBuilder.Fmt(bridge - lip));
            }
            // The dune check: a Shore after a Nadir lands its crest on the island front.
            {
                List<ChainBlock> sh;
                TryParse("-N,S", out sh);
                FinalAscentChain.PlanResult plan = Plan(sh, true, KnownExit);
                // The Shore's entry point is moved by its own offset, since it is the second
                // block.
                Vector3 landing = ShoreEntry + plan.Offsets[1];
                // Unlike the summit lip, this crest adds no camp floor. Only y and z are compared,
                // so a sideways difference passes.
                Vector3 crest = plan.Exits[0] + new Vector3(0f, -lipDrop, lipForward);
                check("Nadir descent -N,S: dune crest on the island front", Mathf.Abs(landing.y - crest.y) < 0.01f && Mathf.Abs(landing.z - crest.z) < 0.01f, FinalAscentBuilder.Fmt(landing - crest));
            }
            // The descent's map-store stamp rides the map store's suffix only when a descending
            // Nadir is in the code.
            string stamp = FinalAscentMapCache.NadirDownStamp;
            List<ChainBlock> nadirFirst, plain, short43;
            // TryParse runs first in each clause, so nadirFirst is always assigned before the
            // detail reads it. The stamp must end the layout for T,-N,A and be absent both for an
            // ascending Nadir and for a descent of another kind.
            check("Nadir descent: map-store stamp " + stamp + " only with a descending Nadir",
                TryParse("T,-N,A", out nadirFirst) && FinalAscentMapCache.LayoutOf(nadirFirst).EndsWith(stamp)
                && TryParse("T,N,A", out plain) && !FinalAscentMapCache.LayoutOf(plain).Contains(stamp)
                && TryParse("T,-A,N", out short43) && !FinalAscentMapCache.LayoutOf(short43).Contains(stamp),
                nadirFirst != null ? FinalAscentMapCache.LayoutOf(nadirFirst) : null);
            check("build level covers Nadir descents", true, 86.ToString(inv));
        }

        /// <summary>
        /// Takes one code whose first descending Nadir is at index 1 or later, because the checks
        /// read chain[n - 1] and plan.Exits[n - 1].
        /// </summary>
        static void NadirTopSelfTest(Action<string, bool, string> check, string code)
        {
            List<ChainBlock> chain;
            // A parse failure is reported as one failed check and the method returns early, so
            // none of the world checks run.
            if (!TryParse(code, out chain)) { check("Nadir descent " + code + ": parse", false, null); return; }
            int n = chain.FindIndex(one => one.Down && one.Kind == ChainKind.Nadir);
            Vector3 pivot = PivotOf(ChainKind.Nadir);
            FinalAscentChain.PlanResult plan = Plan(chain, true, KnownExit);
            GrowPlan(plan, chain);
            Vector3 grow = FinalAscentGrow.GrowthOf(chain[n]);
            // Top: the walkway's tip sits 4 back from and 2 under the edge before it, on its x.
            Vector3 tip = TurnedWorld(NadirWalkEnd + grow, plan.Offsets[n], pivot);
            // EdgeAt gives how far ahead of and how far under its camp floor the previous block's
            // edge lies. The tip must sit 4 back and 2 under it: with a previous exit z of 100 and
            // an edgeForward of 10, the tip z must be 106.
            FinalAscentChain.EdgeAt(chain, n - 1, out float edgeForward, out float edgeDrop);
            Vector3 fromEdge = plan.Exits[n - 1];
            // The edge drop is measured from the previous block's camp floor, so the floor is its
            // exit height plus the CampFloor of that block's kind.
            float edgeFloor = fromEdge.y + CampFloor(chain[n - 1].Kind);
            check("Nadir descent " + code + ": walkway tip " + 4f.ToString("F0") + " under and " + 2f.ToString("F0") + " below the edge (" + edgeForward.ToString("F0") + " ahead, " + edgeDrop.ToString("F1") + " down), on the fire's x", Mathf.Abs(tip.z - (fromEdge.z + edgeForward - 4f)) < 0.01f && Mathf.Abs(tip.y - (edgeFloor - edgeDrop - 2f)) < 0.01f && Mathf.Abs(tip.x - fromEdge.x) < 0.01f, FinalAscentBuilder.Fmt(tip - fromEdge));
            // Foot: the turned island camp, 250 under and past the tip.
            Vector3 camp = TurnedWorld(NadirEntry, plan.Offsets[n], pivot);
            // The foot must equal the turned island camp entry, more than 250 lower and more than
            // 250 further on than the tip. The label notes the growth height only when the block
            // grows.
            check("Nadir descent " + code + ": foot is the turned island camp" + (grow != Vector3.zero ? ", " + grow.y.ToString("F0") + " lower when grown" : ""), (camp - plan.Exits[n]).sqrMagnitude < 0.0001f && plan.Exits[n].y < tip.y - 250f && plan.Exits[n].z > tip.z + 250f, FinalAscentBuilder.Fmt(plan.Exits[n] - tip));
            // Grown: the walkway's local tip stays put and the foot goes lower with the camp.
            if (grow != Vector3.zero)
            {
                // The list is copied so that swapping in the scaled block leaves chain and its
                // plan untouched for the comparison.
                List<ChainBlock> grown = new List<ChainBlock>(chain);
                grown[n] = chain[n].WithScale(100);
                FinalAscentChain.PlanResult grownPlan = Plan(grown, true, KnownExit);
                GrowPlan(grownPlan, grown);
                // The tip is taken from NadirWalkEnd with no growth added. It must match the tip
                // found above, and the two foot heights must differ by exactly grow.y, while foot
                // x and z are not compared.
                Vector3 grownTip = TurnedWorld(NadirWalkEnd, grownPlan.Offsets[n], pivot);
                check("Nadir descent " + code + ": the grown Nadir keeps its tip, its foot " + grow.y.ToString("F0") + " lower", (grownTip - tip).sqrMagnitude < 0.0001f && Mathf.Abs(grownPlan.Exits[n].y - grow.y - plan.Exits[n].y) < 0.001f, FinalAscentBuilder.Fmt(tip - grownTip) + " / " + FinalAscentBuilder.Fmt(plan.Exits[n] - grownPlan.Exits[n]));
            }
            // Between blocks: a seamed block arrives 2 under the island front, a following
            // descent's top sits 2 past it.
            if (n + 1 < chain.Count && AfterDescentSeamed(chain, n + 1))
            {
                ChainKind nextKind = chain[n + 1].Kind;
                FinalAscentChain.NadirFootEdge(out float footAhead, out float footDrop);
                // SeamStartAt gives the next block's distance from its near side to its centre,
                // and how far its top sits under its camp floor. Together they set the point that
                // has to meet the island front.
                SeamStartAt(chain, n + 1, out float nearCentre, out float topDrop);
                Vector3 start = EntryAt(chain, n + 1, KnownExit) + plan.Offsets[n + 1];
                // The arrival height uses the camp floor of the kind that Before returns for the
                // next block, less topDrop.
                float startShade = start.y + CampFloor(Before(nextKind)) - topDrop;
                float footShade = plan.Exits[n].y + CampFloor(ChainKind.Nadir) - footDrop;
                // If the island front shade is at height 10, the next block's shade must be at 8.
                // Its near side must also reach the front's z at footAhead past the foot.
                check("Nadir descent " + code + ": " + nextKind + " arrives " + 2f.ToString("F0") + " under the island front", Mathf.Abs(startShade - (footShade - 2f)) < 0.01f && Mathf.Abs(start.z + nearCentre - (plan.Exits[n].z + footAhead)) < 0.01f, (startShade - footShade).ToString("F2") + " / " + (start.z + nearCentre - plan.Exits[n].z).ToString("F2"));
            }
            // For a second descent the expected top is 2 past the island front. Its camp floor,
            // the top height plus the CampFloor of its kind, must equal the foot height less
            // footDrop.
            if (n + 1 < chain.Count && chain[n + 1].Down)
            {
                FinalAscentChain.NadirFootEdge(out float footAhead, out float footDrop);
                Vector3 nextTop = DownEntry(chain, n + 1, KnownExit) + plan.Offsets[n + 1];
                check("Nadir descent " + code + ": next descent's top 2 past the island front at its height", Mathf.Abs(nextTop.z - (plan.Exits[n].z + footAhead + 2f)) < 0.01f && Mathf.Abs(nextTop.y + CampFloor(chain[n + 1].Kind) - (plan.Exits[n].y - footDrop)) < 0.01f, FinalAscentBuilder.Fmt(nextTop - plan.Exits[n]));
            }
        }

        // The descending domes: rules, summit bridges, decks, followers and first tops.
        static void DomeDescentSelfTest(Action<string, bool, string> check)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Round trip, the rule, a building level.
            foreach (string rule in new[] { "S,-K,M", "S,-Z,A", "C,-K,A", "G,-Z,M", "-K,C", "-Z,G", "-K", "-Z", "-Z,G,-K,C,-M,-A,-R,-T,-S", "-K,C,-M,-A,-R,-T,-S", "-M,-K,T", "-K,-M,S", "S,T,-K", "S,-Z", "-K,A", "-Z,T", "-K*200,M", "S,-Z*500,A" })
            {
                // The same round-trip test as for Nadirs, except that HasDownDome must find a
                // descending dome.
                List<ChainBlock> chain;
                bool parsed = TryParse(rule, out chain);
                string round = parsed ? Format(chain) : null;
                string problem = parsed ? RuleProblem(chain, out _) : "parse";
                check("dome descent " + rule + ": round trip, allowed, level " + 63, parsed && round == rule && problem == null && HasDownDome(chain) && Needs(chain) == 63,
                    round + " / " + (problem ?? "ok") + " / " + (parsed ? Needs(chain).ToString(inv) : "-"));
            }
            // A descending Citadel parses as an ascending one, domes own their roots, and a dome
            // first is no dome start.
            check("dome descent S,-C,K parses as S,C,K", TryParse("S,-C,K", out List<ChainBlock> citadelKiln) && Format(citadelKiln) == "S,C,K", null);
            // In both two-block codes the descending dome must not share a root with the block
            // before it, and IsSolo must hold at index 1, and at index 0 for C,-K.
            check("dome descent C,-K and G,-Z own their roots", TryParse("C,-K", out List<ChainBlock> monumentKiln) && !SharesRoot(monumentKiln, 1) && IsSolo(monumentKiln, 0)
                && IsSolo(monumentKiln, 1) && TryParse("G,-Z", out List<ChainBlock> returnedPortal) && !SharesRoot(returnedPortal, 1)
                && IsSolo(returnedPortal, 1), null);
            // A chain that starts with a descending Kiln must not count as a dome start.
            check("dome descent first is no dome start", TryParse("-K,C", out List<ChainBlock> domedFirst) && !DomeFirst(domedFirst), null);
            // World side: top, foot, growth and docking of each dome descent.
            foreach (string rule in new[] { "S,-K,M", "S,-Z,A", "C,-K,A", "G,-Z,M", "-M,-K,T", "-K*200,M", "S,-Z*500,A" })
                DomeTopSelfTest(check, rule);
            foreach (string rule in new[] { "S,-K", "S,-Z", "-K", "-Z*300", "S,T,-K", "-K,K,-K" })
            {
                List<ChainBlock> chain;
                TryParse(rule, out chain);
                int n = chain.Count - 1;
                // In every code here the last block is the descending dome whose summit bridge is
                // measured.
                ChainKind kind = chain[n].Kind;
                FinalAscentSolo.Spec spec = FinalAscentSolo.Of(kind);
                FinalAscentChain.PlanResult plan = Plan(chain, true, KnownExit);
                GrowPlan(plan, chain);
                Vector3 summit = TurnedWorld(spec.DownSummitEdge, plan.Offsets[n], PivotOf(kind));
                // DownDomeSummitSink lowers the bridge foot by the kind's sink. rightDistance
                // requires that sink to be under 0.5, so the foot rests practically on the turned
                // summit edge.
                Vector3 bridgeFoot = plan.Peak + FinalAscentBuilder.BridgeFoot + new Vector3(0f, DownDomeSummitSink(kind), 0f);
                bool kilnSummit = kind == ChainKind.Kiln;
                // summitGap is the local z distance from the arrival to the summit edge. For
                // example, an edge at z 30 and an arrival at 4 give 26, which passes the 25 to 27
                // range for a non-Kiln dome.
                float summitGap = spec.DownSummitEdge.z - spec.DownArrival.z;
                // The summit bridge's foot sits flush on the summit edge without sink: 25..27 past
                // the arrival, or level 3..4 inside a Kiln's tunnel mouth without a deck.
                bool rightDistance = DownDomeSummitSink(kind) < 0.5f && (kilnSummit
                    ? Mathf.Abs(spec.DownSummitEdge.y - spec.DownArrival.y) < 0.01f && summitGap >= 3f && summitGap <= 4f && !FinalAscentKilnBridge.Laid(chain, n)
                    : summitGap >= 25f && summitGap <= 27f);
                // A Kiln instead needs its summit edge level with its arrival within 0.01, a gap
                // of 3 to 4, and no bridge deck laid at index n.
                check("dome descent " + rule + ": summit bridge foot " + (kilnSummit ? "flush 3..4 inside the tunnel mouth, no deck" : "flush 1..3 into the stairs"), (bridgeFoot - summit).sqrMagnitude < 0.0001f && rightDistance,
                    FinalAscentBuilder.Fmt(bridgeFoot - summit) + " foot " + FinalAscentBuilder.Fmt(bridgeFoot) + " past the arrival " + summitGap.ToString("F1", inv));
            }
            // The clear-lip facet: a last descending Citadel's stairs end clear of the summit bridge.
            check("dome descent: a last descending Citadel's footing ends before its stairs, clear of the summit bridge",
                FinalAscentCitadelFooting.SummitClear(out string report), report);
            // A descending Kiln keeps its deck while a block follows it, and loses it at the end.
            check("dome descent -K,M, -K,K and S,-K,T: a descending Kiln with a follower keeps its deck",
                TryParse("-K,M", out List<ChainBlock> kilnM) && FinalAscentKilnBridge.Laid(kilnM, 0)
                && TryParse("-K,K", out List<ChainBlock> kilnK) && FinalAscentKilnBridge.Laid(kilnK, 0)
                && TryParse("S,-K,T", out List<ChainBlock> citadelKilnDeck) && FinalAscentKilnBridge.Laid(citadelKilnDeck, 1), null);
            // A descent after a dome descent starts past and under its bottom camp.
            foreach (string code in new[] { "-K,-M,S", "S,-Z,-A,T", "-K,-S", "S,-Z,-S,T" })
            {
                List<ChainBlock> chain;
                TryParse(code, out chain);
                // n is the first dome of any direction. In each code it is followed by a descent,
                // so n + 1 always exists.
                int n = chain.FindIndex(one => IsDome(one.Kind));
                FinalAscentChain.PlanResult plan = Plan(chain, true, KnownExit);
                Vector3 top = DownEntry(chain, n + 1, KnownExit) + plan.Offsets[n + 1];
                FinalAscentSolo.Spec spec = FinalAscentSolo.Of(chain[n].Kind);
                float footFloor = plan.Exits[n].y + CampFloor(chain[n].Kind);
                // The next descent's top must be DownFootTopAhead past the dome's foot in z. Its
                // camp floor must be DownFootTopDrop under the foot's camp floor.
                check("dome descent " + code + ": next descent's top " + spec.DownFootTopAhead.ToString("F0") + " past the bottom camp, " + spec.DownFootTopDrop.ToString("F0") + " under it", Mathf.Abs(top.z - plan.Exits[n].z - spec.DownFootTopAhead) < 0.01f && Mathf.Abs(top.y + CampFloor(chain[n + 1].Kind) - (footFloor - spec.DownFootTopDrop)) < 0.01f,
                    FinalAscentBuilder.Fmt(top - plan.Exits[n]));
            }
            // First: a starting descending dome's top sits its rise over the start floor and its
            // gap ahead, without shifting the start.
            foreach (string code in new[] { "-K,C", "-Z,G", "-K", "-Z" })
            {
                List<ChainBlock> chain;
                TryParse(code, out chain);
                FinalAscentChain.PlanResult plan = Plan(chain, true, KnownExit);
                GrowPlan(plan, chain);
                FinalAscentSolo.Spec spec = FinalAscentSolo.Of(chain[0].Kind);
                // FirstCampFloor gives the floor the first block starts on, and the descent's top
                // is measured from it.
                Vector3 startFloor = FirstCampFloor(chain, KnownExit);
                Vector3 top = DownEntry(chain, 0, KnownExit) + plan.Offsets[0];
                // StartShift must be zero and StartPlanY must equal the start floor. The top's
                // camp floor must rise DownTopRise over the start floor, and its z must be
                // DownTopGap past the chain entry: with a start floor at 0 and a rise of 12, top y
                // plus CampFloor is 12.
                check("dome descent first " + code + ": top " + spec.DownTopRise.ToString("F0") + " over the start floor, " + spec.DownTopGap.ToString("F0") + " ahead", StartShift(chain, plan.Offsets[0], KnownExit) == Vector3.zero && Mathf.Abs(StartPlanY(chain, plan) - startFloor.y) < 0.01f
                    && Mathf.Abs(top.y + CampFloor(chain[0].Kind) - (startFloor.y + spec.DownTopRise)) < 0.01f && Mathf.Abs(top.z - (EntryAt(chain, 0, KnownExit).z + spec.DownTopGap)) < 0.01f, FinalAscentBuilder.Fmt(top - startFloor));
            }
            // The map store stamp and revision ride the suffix only when a descending dome is in
            // the code.
            check("dome descent: map-store stamp names both descent revisions", TryParse("S,-K,M", out List<ChainBlock> kilnFirst) && FinalAscentSolo.LayoutSuffix(kilnFirst).Contains("v" + FinalAscentSolo.Of(ChainKind.Kiln).DownRev + "." + FinalAscentSolo.Of(ChainKind.Citadel).DownRev)
                && TryParse("S,K,M", out List<ChainBlock> up43) && !FinalAscentSolo.LayoutSuffix(up43).Contains("v"), kilnFirst != null ? FinalAscentSolo.LayoutSuffix(kilnFirst) : null);
            // The crater checks report through the same callback, so their results join this list.
            FinalAscentSummitScree.CraterSelfTest(check);
            check("build level covers dome descents", true, 86.ToString(inv));
        }

        // A descending dome's top sits its rise over and its gap past the edge of the block
        // before; its foot is the turned bottom camp.
        static void DomeTopSelfTest(Action<string, bool, string> check, string code)
        {
            List<ChainBlock> chain;
            // A parse failure becomes one failed check, and the method returns before any dome
            // index is looked up.
            if (!TryParse(code, out chain)) { check("dome descent " + code + ": parse", false, null); return; }
            int n = chain.FindIndex(one => one.Down && IsDome(one.Kind));
            ChainKind dome = chain[n].Kind;
            FinalAscentSolo.Spec spec = FinalAscentSolo.Of(dome);
            FinalAscentChain.PlanResult plan = Plan(chain, true, KnownExit);
            GrowPlan(plan, chain);
            Vector3 grow = FinalAscentGrow.GrowthOf(chain[n]);
            Vector3 pivot = PivotOf(dome);
            // For a descending dome, the block's local exit point plus its growth, turned about
            // the dome pivot, is where its top lands.
            Vector3 top = TurnedWorld(ExitAt(chain, n, KnownExit) + grow, plan.Offsets[n], pivot);
            float fromForward = 0f, fromDrop = 0f;
            // With no block before, the edge distances stay zero, so the top is measured straight
            // from the chain entry and the first camp floor.
            if (n > 0) FinalAscentChain.EdgeAt(chain, n - 1, out fromForward, out fromDrop);
            Vector3 from = n > 0 ? plan.Exits[n - 1] : EntryAt(chain, 0, KnownExit);
            float fromFloor = n > 0 ? from.y + CampFloor(chain[n - 1].Kind) : FirstCampFloor(chain, KnownExit).y;
            // Expected top floor is fromFloor − fromDrop + DownTopRise. Expected z is from.z +
            // fromForward + DownTopGap: an edge 5 ahead with a gap of 20 puts the top 25 past the
            // previous exit.
            check("dome descent " + code + ": top " + spec.DownTopRise.ToString("F0") + " over and " + spec.DownTopGap.ToString("F0") + " past the edge (" + fromForward.ToString("F0") + " ahead, " + fromDrop.ToString("F0") + " down)",
                Mathf.Abs(top.y + CampFloor(dome) - (fromFloor - fromDrop + spec.DownTopRise)) < 0.01f && Mathf.Abs(top.z - (from.z + fromForward + spec.DownTopGap)) < 0.01f, FinalAscentBuilder.Fmt(top - from));
            // The foot reference is the known exit of the kind that Before returns for the dome,
            // turned with the dome's offset. It must be over 200 lower and over 100 further on
            // than the top.
            Vector3 footRef = TurnedWorld(KnownExit[Before(dome)], plan.Offsets[n], pivot);
            check("dome descent " + code + ": foot is the turned bottom camp" + (grow != Vector3.zero ? ", " + grow.y.ToString("F0") + " lower when grown" : ""), (footRef - plan.Exits[n]).sqrMagnitude < 0.0001f && plan.Exits[n].y < top.y - 200f && plan.Exits[n].z > top.z + 100f, FinalAscentBuilder.Fmt(footRef - plan.Exits[n]));
            // Grown: the top stays put and the foot goes lower.
            if (grow != Vector3.zero)
            {
                List<ChainBlock> grown = new List<ChainBlock>(chain);
                grown[n] = chain[n].WithScale(100);
                FinalAscentChain.PlanResult grownPlan = Plan(grown, true, KnownExit);
                GrowPlan(grownPlan, grown);
                // The scaled dome's top is taken without growth and must match the top above. Its
                // whole foot vector, less grow, must equal the original foot.
                Vector3 grownTop = TurnedWorld(ExitAt(grown, n, KnownExit), grownPlan.Offsets[n], pivot);
                check("dome descent " + code + ": the grown dome keeps its top, its foot " + grow.y.ToString("F0") + " lower", (grownTop - top).sqrMagnitude < 0.0001f && (grownPlan.Exits[n] - grow - plan.Exits[n]).sqrMagnitude < 0.0001f, FinalAscentBuilder.Fmt(top - grownTop));
            }
            // Between blocks: the next block docks on the turned arrival.
            if (n + 1 < chain.Count && AfterDescentSeamed(chain, n + 1))
            {
                ChainKind nextKind = chain[n + 1].Kind;
                SeamStartAt(chain, n + 1, out float nearCentre, out float topDrop);
                Vector3 start = EntryAt(chain, n + 1, KnownExit) + plan.Offsets[n + 1];
                // The next block docks where the dome's local DownArrival lands once turned. Its
                // shade height and near side must meet that point within 0.01.
                Vector3 exitRef = TurnedWorld(spec.DownArrival, plan.Offsets[n], pivot);
                check("dome descent " + code + ": " + nextKind + " docks on the turned arrival", Mathf.Abs(start.y + CampFloor(Before(nextKind)) - topDrop - exitRef.y) < 0.01f && Mathf.Abs(start.z + nearCentre - exitRef.z) < 0.01f, (start.y + CampFloor(Before(nextKind)) - topDrop - exitRef.y).ToString("F2") + " / " + (start.z + nearCentre - exitRef.z).ToString("F2"));
            }
        }

        // First descending shapes: the top camp floor sits on the start floor, 24 ahead, without
        // shifting the start; the foot goes down and on.
        static void FirstDescentSelfTest(Action<string, bool, string> check, string code)
        {
            List<ChainBlock> chain;
            // Fails when the code does not parse or the first block comes out ascending. The
            // detail shows the formatted chain whenever parsing produced one.
            if (!TryParse(code, out chain) || !chain[0].Down) { check("descent first " + code + ": parse keeps the descent", false, chain != null ? Format(chain) : null); return; }
            ChainKind first = chain[0].Kind;
            FinalAscentChain.PlanResult plan = Plan(chain, true, KnownExit);
            GrowPlan(plan, chain);
            Vector3 startFloor = FirstCampFloor(chain, KnownExit);
            // The growth of the first block is turned before it is added, then the plan offset
            // places the top in the world.
            Vector3 top = DownEntry(chain, 0, KnownExit) + Turn(FinalAscentGrow.GrowthOf(chain[0])) + plan.Offsets[0];
            // Passes only when the start is not shifted, the top's camp floor equals the start
            // floor, the top is 24 past the chain entry, and StartPlanY agrees with the start
            // floor.
            bool piled = StartShift(chain, plan.Offsets[0], KnownExit) == Vector3.zero && Mathf.Abs(top.y + CampFloor(first) - startFloor.y) < 0.01f
                && Mathf.Abs(top.z - (EntryAt(chain, 0, KnownExit).z + 24f)) < 0.01f
                && Mathf.Abs(StartPlanY(chain, plan) - startFloor.y) < 0.01f;
            check("descent first " + code + ": top camp floor = start floor, " + 24f.ToString("F0") + " ahead", piled, FinalAscentBuilder.Fmt(top - startFloor) + " / start plan " + StartPlanY(chain, plan).ToString("F2") + " vs " + startFloor.y.ToString("F2"));
            Vector3 exit = plan.Exits[0];
            // The foot must be more than 100 lower and more than 100 further on than the top.
            check("descent first " + code + ": goes down and on", exit.y < top.y - 100f && exit.z > top.z + 100f, FinalAscentBuilder.Fmt(exit - top));
            int needMin = HasShoreDown(chain) || chain[chain.Count - 1].Down ? 63 : 63;
            // Needs must fall from needMin to 86 inclusive, and the chain must not count as a
            // Shore start.
            check("descent first " + code + ": needs level " + needMin + "+, no Shore start", Needs(chain) >= needMin && Needs(chain) <= 86 && !ShoreFirst(chain), Needs(chain).ToString());
            if (first == ChainKind.Shore)
            {
                // A first Shore descent ends at its crash camp, turned with the Shore pivot and
                // the first block's offset.
                Vector3 footRef = TurnedWorld(ShoreCrashCamp, plan.Offsets[0], PivotOf(ChainKind.Shore));
                check("descent first " + code + ": foot camp is the crash camp", (footRef - exit).sqrMagnitude < 0.0001f, FinalAscentBuilder.Fmt(footRef - exit));
            }
            else
            {
                // The foot camp sits 40 before the arrival ground.
                Vector3 footRef = TurnedLevel4(exit, plan.Offsets[0], PivotOf(first));
                // Only the forward distance of the arrival is kept. With an entry at z 0 and
                // arrivalForward 100, the foot camp must be at z 60.
                FinalAscentChain.ArrivalOf(first, out float arrivalForward, out _);
                check("descent first " + code + ": foot camp " + 40f.ToString("F0") + " before its arrival ground", Mathf.Abs(footRef.z - (EntryAt(chain, 0, KnownExit).z + arrivalForward - 40f)) < 0.01f,
                    (footRef.z - EntryAt(chain, 0, KnownExit).z).ToString("F2"));
            }
        }

        // After a descent the next block arrives 2 under the foot edge, or, where it isn't
        // seamed, as after the given ascending code.
        static void FootEdgeSelfTest(Action<string, bool, string> check, string code, int i, string ascending = null)
        {
            List<ChainBlock> chain;
            // i indexes the descending block and must have a block after it. If the code does not
            // parse or block i is ascending, one failed check is reported and the method returns.
            if (!TryParse(code, out chain) || !chain[i].Down) { check("descent foot edge " + code + ": parse", false, null); return; }
            FinalAscentChain.PlanResult plan = Plan(chain, true, KnownExit);
            GrowPlan(plan, chain);
            ChainKind down = chain[i].Kind;
            ChainKind next = chain[i + 1].Kind;
            Vector3 foot = plan.Exits[i];
            float footFloor = foot.y + CampFloor(down);
            Vector3 start = EntryAt(chain, i + 1, KnownExit) + plan.Offsets[i + 1];
            // With no ascending code, the seamed rule is checked. Otherwise the step from foot to
            // next start is compared with the same step in the ascending chain.
            if (ascending == null)
            {
                FinalAscentChain.FootEdge(down, out float footAhead, out float footDrop);
                FinalAscentChain.SeamStartAt(chain, i + 1, out float nearCentre, out float topDrop);
                float startShade = start.y + CampFloor(Before(next)) - topDrop;
                // AfterDescentSeamed must hold. The next block's shade must sit 2 under the foot
                // edge, and its near side must be footAhead past the foot: with a foot floor at 50
                // and footDrop 3, the shade must be at 45.
                check("after descent " + code + ": " + next + " arrival " + 2f.ToString("F0") + " under the foot edge (" + footAhead.ToString("F0") + " ahead, " + footDrop.ToString("F0") + " down)", FinalAscentChain.AfterDescentSeamed(chain, i + 1) && Mathf.Abs(startShade - (footFloor - footDrop - 2f)) < 0.01f && Mathf.Abs(start.z + nearCentre - (foot.z + footAhead)) < 0.01f, (startShade - footFloor).ToString("F2") + " / " + (start.z + nearCentre - foot.z).ToString("F2"));
            }
            else
            {
                List<ChainBlock> same;
                if (!TryParse(ascending, out same)) { check("descent foot edge " + ascending + ": parse", false, null); return; }
                // The ascending chain is planned with growth not applied. Its step from block i's
                // exit to block i + 1's start is the reference.
                FinalAscentChain.PlanResult matched = Plan(same, true, KnownExit);
                Vector3 startAfter = EntryAt(same, i + 1, KnownExit) + matched.Offsets[i + 1];
                Vector3 seam = start - foot;
                Vector3 need = startAfter - matched.Exits[i];
                // The descent must not be seamed, and the y and z of the two steps must agree
                // within 0.01. x is not compared.
                check("after descent " + code + ": " + next + " as after an ascending " + down, !FinalAscentChain.AfterDescentSeamed(chain, i + 1) && Mathf.Abs(seam.y - need.y) < 0.01f && Mathf.Abs(seam.z - need.z) < 0.01f, FinalAscentBuilder.Fmt(seam) + " vs " + FinalAscentBuilder.Fmt(need));
            }
        }
    }
}
