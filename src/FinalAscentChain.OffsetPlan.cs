/*
 * Places every block of the current chain in world space, records one ChainInstance per block, and
 * checks the layout with self-tests. PlanOffsets is the live path: Plan produces offsets, exits
 * and a summit for the run, then GrowPlan and LiftPlan adjust that same PlanResult in place. The
 * per-block values go into Instances, the per-type offsets go into the caller's dictionary, and
 * progress eligibility and descent geometry are logged. GrowPlan carries each block's growth and
 * flat shift forward, so every later offset and exit moves by the running total. The self-tests
 * plan fixed codes against KnownExit and report each result through one check callback of what, ok
 * and got.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent
{
internal static partial class FinalAscentChain
{
    /// <summary>One clone's root name: each clone carries its own copy number.</summary>
    internal static string CloneName(string rootName, int copy) => rootName + "~" + (copy + 1);

    /// <summary>Plan every block's offset, exit and top, record the instances, mirror the
    /// offsets per biome type and log the chain and whether it still counts for progress.</summary>
    internal static void PlanOffsets(Dictionary<Biome.BiomeType, Vector3> offsets)
    {
        // Runs before the loop below, which appends to Instances and reads the last entry back as
        // the one just added.
        ForgetInstances();
        List<ChainBlock> run = Run;
        // Without a run the method returns here, so the caller's dictionary is not written and
        // nothing is logged.
        if (run == null) return;
        // Both run before Plan, which takes VanillaExit as its exit table; the self-tests pass
        // KnownExit in its place.
        MeasureVanillaExits();
        AdoptHostExits();
        PlanResult plan = Plan(run, true, VanillaExit);
        // Growth is applied before lifting, and GrowPlan also rebuilds Peak and the per-type
        // offsets from the grown positions.
        GrowPlan(plan, run);
        LiftPlan(plan, run);
        // copies[i] is this block's copy number among blocks of the same root; 0 marks the first.
        int[] copies = CopiesOf(run);
        for (int i = 0; i < run.Count; i++)
        {
            ChainKind kind = run[i].Kind;
            // A block that shares its root with the one before it names that block (i - 1) as
            // Owner. A pivot is stored only for descenders and stays zero otherwise.
            Instances.Add(new ChainInstance
            {
                Index = i,
                Kind = kind,
                RootType = RootType(kind),
                Copy = copies[i],
                Owner = SharesRoot(run, i) ? i - 1 : i,
                Solo = IsSolo(run, i),
                Pick = run[i].Variant,
                Offset = plan.Offsets[i],
                Exit = plan.Exits[i],
                Percent = run[i].Percent,
                Grow = FinalAscentGrow.GrowthOf(run[i]),
                ModId = run[i].Mod,
                Down = run[i].Down,
                Flat = run[i].Flat,
                Pivot = run[i].Down ? PivotOf(kind) : Vector3.zero,
            });
            // The instance is read back because Top needs ToWorld, which only exists once the
            // instance's fields are set.
            ChainInstance instance = Instances[Instances.Count - 1];
            // For a descender, Exit is its foot camp, so Top is the kind's exit plus growth mapped
            // through the descender's pose. For any other block the top is simply its exit.
            instance.Top = instance.Down ? instance.ToWorld(ExitOf(kind, VanillaExit) + instance.Grow) : instance.Exit;
            // Only ever set here, never cleared: a single block with a copy number above zero is
            // enough.
            HasCopies |= copies[i] > 0;
        }
        // Taken after GrowPlan and LiftPlan, so the summit reflects both adjustments.
        PeakOffset = plan.Peak;
        // The offsets reach the caller only here, after the instances exist and hold the same
        // plan.
        MirrorInto(offsets);
        // Runs after every instance is recorded, with the shared seed, so variant choices are tied
        // to the finished layout.
        PlanVariants(FinalAscent.Seed);
        Plugin.Log.LogInfo(Tag + " Builder chain " + Format(run) + ": " + string.Join("; ", plan.Lines)
            + "; summit " + FinalAscentBuilder.Fmt(plan.Peak) + ".");
        // The descent log and the live descent self-test run only when the run holds at least one
        // descender.
        if (HasDown(run))
        {
            var descents = new List<string>();
            foreach (ChainInstance down in Instances)
            {
                if (down.Down)
                {
                    descents.Add($"slot {down.Index + 1} {down.Kind}: yaw 180 about {FinalAscentBuilder.Fmt(down.Pivot)}, "
                        + "then " + FinalAscentBuilder.Fmt(down.Offset) + ", top camp " + FinalAscentBuilder.Fmt(down.Top)
                        + ", foot camp " + FinalAscentBuilder.Fmt(down.Exit));
                }
            }
            // The 16 printed here is the same floor drop that DescentSelfTest expects under the
            // camp before a descent.
            Plugin.Log.LogInfo($"{Tag} Builder descents (top {DescentTopAhead:F0} ahead and {16f:F0} below the camp "
                + "before): " + string.Join("; ", descents) + ".");
            // The same self-test also runs inside ScaleSelfTest; here each result goes straight to
            // the log with an ok or FAIL marker.
            DescentSelfTest((what, ok, got) =>
                Plugin.Log.LogInfo(Tag + " Descent self-test: " + (ok ? "ok   " : "FAIL ") + what + (got != null ? " -> " + got : "")));
        }
        Cost cost = CostOf(run);
        // Counts distinct biomes in the run; the log demands three of them.
        int kinds = KindsIn(run, false);
        string F1(float v) => v.ToString("F1", CultureInfo.InvariantCulture);
        // Progress is blocked when the climb falls below vanilla or fewer than three biomes
        // appear. For example, a run of two biomes is blocked whatever its climb.
        Plugin.Log.LogInfo(Tag + " Vanilla progress: climb " + F1(cost.Climb) + " (top " + F1(cost.Top)
            + " above the planned spawn " + F1(cost.Start) + ") against the vanilla climb " + F1(VanillaClimb) + ", "
            + $"{kinds} different biome(s) (need {3}) - "
            + (BelowVanilla(cost) || kinds < 3 ? "blocked (no Steam achievements, stats or Ascent progress)." : "counts."));
        SelfCheck();
        // The size diagnostics run only for a run with a scaled block and only while diagnosing.
        if (HasScale(run) && Plugin.Diagnosing)
        {
            Plugin.Detail(Tag + " Size check: " + WholeCheck());
            foreach (string line in ScaleSelfTest())
            {
                Plugin.Detail(Tag + " Size self-test: " + line);
            }
        }
    }

    /// <summary>Carry each block's growth forward: a grown block shifts every block after
    /// it, and a descender's growth is turned with it.</summary>
    private static void GrowPlan(PlanResult plan, IList<ChainBlock> run)
    {
        // With neither scaling nor flat blocks, the plan is left exactly as Plan built it,
        // including its Peak and per-type offsets.
        if (!HasScale(run) && !HasFlat(run)) return;
        // The running total of everything grown forward so far.
        Vector3 step = default;
        for (int i = 0; i < run.Count; i++)
        {
            // A flat block's shift is carried forward exactly like growth.
            Vector3 grow = FinalAscentGrow.GrowthOf(run[i]) + FinalAscentShoreFlat.ShiftOf(run[i]);
            // The line is annotated with the growth of earlier blocks, before this block's own
            // growth joins the total.
            if (step != default)
            {
                plan.Lines[i] += " shifted " + FinalAscentBuilder.Fmt(step);
            }
            // A descender faces the other way, so its growth vector is turned and negated. That
            // vector first moves the descender's own offset and is then carried on like any other
            // growth.
            if (run[i].Down && grow != default)
            {
                grow = -Turn(grow);
                plan.Offsets[i] += grow;
            }
            // The offset takes only earlier blocks' growth, while the exit also takes this block's
            // own. For example, if block 0 grows 10 in z and block 1 grows 0, block 0 keeps its
            // offset and its exit moves +10; block 1's offset and exit both move +10.
            plan.Offsets[i] += step;
            step += grow;
            plan.Exits[i] += step;
            if (grow != default)
            {
                plan.Lines[i] += " grown " + FinalAscentBuilder.Fmt(grow);
            }
        }
        // Recomputed because every exit may have moved.
        plan.Peak = PeakAfter(plan, run);
        // The per-type offsets follow the first block of each type after growing.
        plan.ByType.Clear();
        for (int i = 0; i < run.Count; i++)
        {
            // Only the first block of each root type sets the entry; later copies of that type
            // leave it as is.
            if (!plan.ByType.ContainsKey(RootType(run[i].Kind)))
            {
                plan.ByType[RootType(run[i].Kind)] = plan.Offsets[i];
            }
        }
        // Peak shares the Ascent offset only when an Ascent block exists. SunnySky is always
        // placed at the grown summit.
        if (plan.ByType.TryGetValue(Biome.BiomeType.Ascent, out Vector3 supple))
        {
            plan.ByType[Biome.BiomeType.Peak] = supple;
        }
        plan.ByType[Biome.BiomeType.SunnySky] = plan.Peak;
    }

    /// <summary>Checks each kind's whole size against the size its known exit gives:
    /// the exit's z for a length axis, its camp floor height otherwise.</summary>
    internal static string WholeCheck()
    {
        var lines = new List<string>();
        bool ok = true;
        // Each of these ten kinds must have an entry in KnownExit and a plan row.
        foreach (ChainKind kind in new[]
        {
            ChainKind.Shore, ChainKind.Tropics, ChainKind.Roots,
            ChainKind.Alpine, ChainKind.Mesa, ChainKind.Nadir, ChainKind.Caldera,
            ChainKind.Gloom, ChainKind.Kiln, ChainKind.Citadel,
        })
        {
            FinalAscentGrow.PlanRow row = FinalAscentGrow.PlanOf(kind);
            Vector3 exit = KnownExit[kind];
            // A length axis measures along the exit's z; any other axis measures to the camp
            // floor, meaning exit height plus camp floor. Both are taken from row.From. For
            // example, an exit y of 500 with a floor of 2 and a From of 100 gives 402.
            float exitWhole = (row.Axis == ScaleAxis.Length ? exit.z : exit.y + CampFloor(kind)) - row.From;
            // Sizes within 0.05 count as equal. A single mismatch turns the whole result into
            // DIFFER, and each mismatching kind also lists the size its exit gives.
            bool same = Mathf.Abs(exitWhole - row.Whole) < 0.05f;
            ok &= same;
            lines.Add(kind + " " + row.Whole.ToString("F1", CultureInfo.InvariantCulture)
                + (same ? "" : " (exits give " + exitWhole.ToString("F1", CultureInfo.InvariantCulture) + ")"));
        }
        return (ok ? "whole sizes match the exits: " : "whole sizes DIFFER from the exits: ")
             + string.Join(", ", lines) + ".";
    }

    /// <summary>The camp floor height at a kind's known exit.</summary>
    internal static float DomeCampY(ChainKind kind) => KnownExit[kind].y + CampFloor(kind);

    // --- Scale self-test ---------------------------------------------------

    /// <summary>Parser round trips, refusals and snaps, the growth carried onto the next
    /// block, and the other layout self-tests.</summary>
    internal static List<string> ScaleSelfTest()
    {
        var lines = new List<string>();
        // A passing check records only its label. A failing one appends FAILED, plus the value it
        // got when that is not null.
        void Check(string what, bool ok, string got) => lines.Add(what + (ok ? "" : " FAILED" + (got == null ? "" : ": " + got)));

        // The formatted result must reproduce the input exactly, scales and the numbered copy
        // included.
        bool tok = TryParse("S,T*300,A,M2*500,C*75,K,G*200,Z", out var odd);
        string oddCode = tok ? Format(odd) : null;
        Check("round trip S,T*300,A,M2*500,C*75,K,G*200,Z", tok && oddCode == "S,T*300,A,M2*500,C*75,K,G*200,Z", oddCode);
        // Each code counts as refused if parsing fails or if Problem reports a reason for the
        // parsed run.
        foreach (string refused in new[] { "S,K*50", "S,T:abc*300", "S,?*200", "S,M*100", "S,M*050", "S,M*", "S,M*3000" })
        {
            bool parsed = TryParse(refused, out var parse);
            string problem = parsed ? Problem(parse) : "parse";
            Check("refuse " + refused, !parsed || problem != null, parsed ? problem : "parse");
        }

        // Scale snaps to the prefixes the parser keeps.
        foreach (string[] snap in new[]
        {
            new[] { "S,C*50", "S,C*75" },
            new[] { "S,C*70", "S,C*75" },
            new[] { "S,G*50", "S,G*70" },
            new[] { "S,M*250", "S,M*200" },
            new[] { "S,T*260%", "S,T*300" },
            new[] { "S,G*900", "S,G*500" },
            new[] { "S,K*50", "S,K" },
            new[] { "S,M*x", "S,M" },
            new[] { "S,N*10", "S,N*50" },
        })
        {
            // ParseCode must both flag the code as snapped and format it to the expected snapped
            // code. An unreadable scale such as "*x" drops back to the plain block.
            bool parsed = ParseCode(snap[0], out var codeList, out bool snapped);
            string back = parsed ? Format(codeList) : null;
            Check("snap " + snap[0] + " to " + snap[1], parsed && snapped && back == snap[1], back);
        }

        // A grown Caldera pushes the Kiln after it on by exactly its growth.
        foreach (int level in new[] { 300, 400 })
        {
            // Planned against KnownExit, so the result does not depend on the exits measured in
            // play.
            var run = new List<ChainBlock> { new ChainBlock(ChainKind.Caldera, 0).WithScale(level), new ChainBlock(ChainKind.Kiln, 0) };
            PlanResult plan = Plan(run, true, KnownExit);
            // Captured before GrowPlan, which rewrites the plan's offsets in place.
            float headZ = plan.Offsets[0].z;
            GrowPlan(plan, run);
            float grown = FinalAscentGrow.GrowthOf(run[0]).z;
            // The check expects the Kiln's grown offset to lie exactly the Caldera's z growth
            // beyond the Caldera's ungrown offset, within 0.01.
            float moved = plan.Offsets[1].z - headZ;
            Check($"C*{level},K Kiln offset head + {grown:F0} in z", Mathf.Abs(moved - grown) < 0.01f, moved.ToString("F2"));
        }

        // Every sub-test reports through the same Check, so all their results land in one list.
        NotchSelfTest(Check);
        DescentSelfTest(Check);
        FlatSelfTest(Check);
        StairSelfTest(Check);
        FinalAscentGrow.DomeSelfTest(Check);
        FinalAscentGrow.RestSelfTest(Check);
        FinalAscentGrow.NadirContentSelfTest(Check);
        DomePlanSelfTest(Check);

        // These results come back as finished lines and are appended as they are.
        lines.AddRange(VanillaTopSelfTest());
        return lines;
    }

    // --- Flat blocks -------------------------------------------------------

    internal static void FlatSelfTest(Action<string, bool, string> check)
    {
        // Invariant culture keeps the decimal point stable in the check output.
        string X(float a) => a.ToString("F1", CultureInfo.InvariantCulture);
        string I(int a) => a.ToString(CultureInfo.InvariantCulture);

        // Round trips in the pair's own order, and the exact refusals.
        foreach (string code in new[] { "=S", "=S*150", "=S2*300,T,A", "S,T,=S,-A,M", "=S*50,=S*500" })
        {
            // A round trip passes only if the text comes back unchanged and the parsed run still
            // holds a flat block.
            bool parsed = TryParse(code, out var parse);
            string back = parsed ? Format(parse) : null;
            check("flat round trip " + code, parsed && back == code && HasFlat(parse), back);
        }
        // The '=' prefix may not be combined with '-', doubled, or followed by a trailing '~'.
        bool refused = !TryParse("=-S", out _) && !TryParse("-=S", out _) && !TryParse("==S", out _)
                    && !TryParse("=S~", out _) && !TryParse("S,=S~*200", out _);
        check("flat prefix pairs refused", refused, null);
        // These codes parse but format differently. The '=' is dropped from a Tropics and from a
        // Caldera, and a trailing '~' on a Tropics comes back as a leading '-'.
        foreach (string[] kept in new[] { new[] { "S,=T,M", "S,T,M" }, new[] { "=C,K", "C,K" }, new[] { "S,=T:abc", "S,T:abc" }, new[] { "S,T~", "S,-T" } })
        {
            bool parsed = TryParse(kept[0], out var parse);
            string back = parsed ? Format(parse) : null;
            check("flat parse " + kept[0] + " as " + kept[1], parsed && back == kept[1], back);
        }

        // The parse result is not checked here; the check below guards against a null run.
        TryParse("=S,T,R,A,M,C,K,G,Z", out var flatClassic);
        check("flat Shore in classic order is no classic mountain and no beach start",
            flatClassic != null && !IsClassic(flatClassic) && !ShoreFirst(flatClassic), null);
        // A flat run must need level 86, and that level must map to FlatSince.
        check("flat needs level 86", TryParse("=S,T,M", out var flatFit) && Needs(flatFit) == 86 && SinceOf(Needs(flatFit)) == FlatSince, flatFit == null ? null : I(Needs(flatFit)));
        check("build level covers flat rows", FinalAscentGrow.Cap >= 86, I(FinalAscentGrow.Cap));

        var shorePlan = new ChainBlock(ChainKind.Shore, 0).WithForm(ChainForm.Flat);
        // A flat Shore scales in length on six notches starting at AlpineRestLevel. That first
        // notch is accepted and 75 is rejected.
        check("flat Shore grows in length on the Caldera steps",
            AxisOf(shorePlan) == ScaleAxis.Length
            && NotchesOf(shorePlan).Count == 6 && NotchesOf(shorePlan)[0] == AlpineRestLevel
            && ScaleRule(shorePlan.WithScale(AlpineRestLevel)) == null && ScaleRule(shorePlan.WithScale(75)) != null, null);
        float flatWhole = FinalAscentGrow.PlanOf(shorePlan).Whole, calderaWhole = FinalAscentGrow.PlanOf(ChainKind.Caldera).Whole;
        // The flat Shore's whole length is expected at 812.5 and must exceed the Caldera's.
        check("flat Shore length 1.3 km", Mathf.Abs(flatWhole - 812.5f) < 0.1f && flatWhole > calderaWhole, X(flatWhole));

        // A flat Shore owns its root apart from a plain Shore.
        TryParse("=S,T,S", out var lateShore);
        // Copy numbers 0 and 1 show the flat Shore and the later plain Shore counted as separate
        // roots, with neither sharing a root with the block before it.
        int[] lateCopies = CopiesOf(lateShore);
        check("flat Shore owns its root apart from a plain Shore", lateCopies[0] == 0 && lateCopies[2] == 1 && !SharesRoot(lateShore, 0) && !SharesRoot(lateShore, 2), lateCopies[0] + "/" + lateCopies[2]);

        // A flat Shore mid-chain against a plain one.
        TryParse("S,T,=S,A", out var runFlat);
        TryParse("S,T,S,A", out var runPlain);
        // The same chain is planned and grown with and without the flat Shore, so the differences
        // isolate the flat block.
        var planFlat = Plan(runFlat, true, KnownExit);
        GrowPlan(planFlat, runFlat);
        var planPlain = Plan(runPlain, true, KnownExit);
        GrowPlan(planPlain, runPlain);
        Vector3 flatShift = FinalAscentShoreFlat.ShiftOf(runFlat[2]);
        EdgeOf(ChainKind.Tropics, out float edgeZ, out float edgeDrop);
        Vector3 arrival = planFlat.Offsets[2] + FinalAscentShoreFlat.Arrival;
        Vector3 handOver = planFlat.Exits[1] + new Vector3(0f, CampFloor(ChainKind.Tropics) - edgeDrop, edgeZ);
        // The arrival must sit exactly 2 below the Tropics hand-over edge and at the same z.
        check("flat Shore mid-chain arrives just under the hand-over edge", Mathf.Abs(handOver.y - 2f - arrival.y) < 0.01f && Mathf.Abs(handOver.z - arrival.z) < 0.01f, FinalAscentBuilder.Fmt(arrival - handOver));
        // The expected rise of the arrival above the flat block's offset is 0.5 + 53.5 + 9.375,
        // that is 63.375.
        check("flat floor lies a Caldera floor and 15 m under the arrival", Mathf.Abs(arrival.y - planFlat.Offsets[2].y - 0.5f - 53.5f - 9.375f) < 0.01f, (arrival.y - planFlat.Offsets[2].y - 0.5f).ToString("F2", CultureInfo.InvariantCulture));
        // Relative to its offset, the flat exit equals the Shore's known exit plus the flat shift.
        check("flat Shore exit back and down by the flat shift", (planFlat.Exits[2] - planFlat.Offsets[2] - KnownExit[ChainKind.Shore] - flatShift).magnitude < 0.01f, FinalAscentBuilder.Fmt(planFlat.Exits[2] - planFlat.Offsets[2]));
        // The Alpine after it must move in y and z by exactly as much as the Shore's exit moved; x
        // is not compared.
        var navGap = planFlat.Offsets[3] - planPlain.Offsets[3] - (planFlat.Exits[2] - planPlain.Exits[2]);
        check("block after a flat Shore follows its exit", Mathf.Abs(navGap.y) < 0.01f && Mathf.Abs(navGap.z) < 0.01f, FinalAscentBuilder.Fmt(navGap));

        // A flat Shore first.
        TryParse("=S,T", out var firstFlat);
        TryParse("S,T", out var firstPlain);
        var planFirstFlat = Plan(firstFlat, true, KnownExit);
        GrowPlan(planFirstFlat, firstFlat);
        var planFirstPlain = Plan(firstPlain, true, KnownExit);
        GrowPlan(planFirstPlain, firstPlain);
        // Leading the run, the flat Shore keeps a zero offset, is not treated as a beach start,
        // and starts on the flat start floor. The Tropics after it moves by exactly the flat
        // shift.
        check("flat Shore first starts on the plateau before its lip", planFirstFlat.Offsets[0] == Vector3.zero && !ShoreFirst(firstFlat) && FirstCampFloor(firstFlat, KnownExit) == FinalAscentShoreFlat.StartCampFloor && (planFirstFlat.Offsets[1] - planFirstPlain.Offsets[1] - flatShift).magnitude < 0.01f, FinalAscentBuilder.Fmt(planFirstFlat.Offsets[1]));
        TryParse("S,C,K,=S", out var runAfterDome);
        var planAfterDome = Plan(runAfterDome, true, KnownExit);
        GrowPlan(planAfterDome, runAfterDome);
        // After the Caldera and Kiln, the flat arrival must lie DomeDrop below the Kiln exit's
        // camp floor.
        check("flat Shore after a dome arrives DomeDrop under its camp floor", Mathf.Abs(planAfterDome.Exits[2].y + CampFloor(ChainKind.Kiln) - DomeDrop - planAfterDome.Offsets[3].y - FinalAscentShoreFlat.Arrival.y) < 0.01f, FinalAscentBuilder.Fmt(planAfterDome.Offsets[3]));

        // The cost counts a flat block's length as flat climb.
        var flatCost = CostOf(runFlat);
        // The cost must count at least the flat block's whole length, less 0.1, as flat length.
        check("flat Shore counts as flat length", flatCost.FlatLength >= flatWhole - 0.1f, X(flatCost.FlatLength));

        FinalAscentShoreFlat.FeatureSelfTest(check);
        FinalAscentShoreFlat.FishSelfTest(check);
        FinalAscentShoreFlat.CanyonSelfTest(check);
        FinalAscentGrow.FlatFieldSelfTest(check);
        // The layout stamp of a flat run contains FlatStamp, and a plain Shore and Tropics run
        // does not.
        check("flat layout stamp", FinalAscentMapCache.LayoutOf(runFlat).Contains(FinalAscentMapCache.FlatStamp) && !FinalAscentMapCache.LayoutOf(new List<ChainBlock> { new ChainBlock(ChainKind.Shore, 0), new ChainBlock(ChainKind.Tropics, 0) }).Contains(FinalAscentMapCache.FlatStamp), FinalAscentMapCache.LayoutOf(runFlat));
    }

    // --- Descents ----------------------------------------------------------

    internal static void DescentSelfTest(Action<string, bool, string> check)
    {
        // The grammar: a descender is declared by its own prefix '-'.
        bool tok = TryParse("S,T,-A2*300,M", out var down);
        string downCode = tok ? Format(down) : null;
        // The third block must also carry the Down flag, not just format back with its '-'.
        check("descent round trip S,T,-A2*300,M", tok && downCode == "S,T,-A2*300,M" && down[2].Down, downCode);
        // A '-' on a Caldera is dropped. A variant's trailing '~' before a scale comes back as a
        // leading '-', and a '-' on the first block is kept.
        foreach (string[] pair in new[]
        {
            new[] { "S,T,-M", "S,T,-M" },
            new[] { "S,-C,K,M", "S,C,K,M" },
            new[] { "S,-T:abc,M", "S,T:abc,M" },
            new[] { "-T,A", "-T,A" },
            new[] { "S,T,A2~*300,M", "S,T,-A2*300,M" },
        })
        {
            bool parsed = TryParse(pair[0], out var parse);
            string back = parsed ? Format(parse) : null;
            check("descent parse " + pair[0] + " as " + pair[1], parsed && back == pair[1], back);
        }
        // Two descent markers on one block, whether "--" or "-" with "~", are refused.
        check("descent prefix refused twice", !TryParse("S,--A,M", out _) && !TryParse("S,-A~,M", out _), null);
        check("descent needs level 63", TryParse("S,T,-A,M", out var needed) && Needs(needed) == 63, needed == null ? null : Needs(needed).ToString());

        // The descended hill's geometry, measured off the plan.
        TryParse("S,T,-A,M", out var run);
        var plan = Plan(run, true, KnownExit);
        // The descent entry is moved into world space. Its distance from the previous exit gives
        // how far ahead and how high the descent's top sits.
        Vector3 downOrigin = DownEntry(run, 2, KnownExit) + plan.Offsets[2];
        Vector3 downTop = downOrigin - plan.Exits[1];
        // The descent's camp floor is expected exactly 16 below the Tropics camp floor before it,
        // so this difference should be zero.
        float downFloor = downOrigin.y + CampFloor(ChainKind.Alpine) - (plan.Exits[1].y + CampFloor(ChainKind.Tropics) - 16f);
        check($"descent top {DescentTopAhead:F0} ahead, floor {16f:F0} below the camp before", Mathf.Abs(downTop.z - DescentTopAhead) < 0.01f && Mathf.Abs(downFloor) < 0.01f, FinalAscentBuilder.Fmt(downTop));
        // The turned body's centre line is offset x plus twice the pivot x. It must match the
        // strip before it, and the block after must stay within about 3 of it.
        float downCenter = plan.Offsets[2].x + 2f * PivotOf(ChainKind.Alpine).x;
        check("descent centred on the strip before it", Mathf.Abs(downCenter - plan.Offsets[1].x) < 0.01f && Mathf.Abs(plan.Offsets[3].x - downCenter) <= 3.01f, $"{plan.Offsets[1].x:F2} / {downCenter:F2} / {plan.Offsets[3].x:F2}");
        // The descent must end more than 100 lower and more than 100 further along +z than its
        // top.
        check("descent goes down and on in +z", plan.Exits[2].y < downOrigin.y - 100f && plan.Exits[2].z > downOrigin.z + 100f, FinalAscentBuilder.Fmt(plan.Exits[2]));
        ArrivalOf(ChainKind.Alpine, out float downArrive, out float downPlatform);
        float footFloor = KnownExit[ChainKind.Alpine].y + CampFloor(ChainKind.Alpine) - (EntryAt(run, 2, KnownExit).y + CampFloor(Before(ChainKind.Alpine)) - downPlatform);
        float descentDrop = downOrigin.y - plan.Exits[2].y;
        float descentLift = FootFloorLift(ChainKind.Alpine);
        // The drop from top to foot must equal the foot floor measured off the arrival platform,
        // less the foot floor lift.
        check("descent foot camp floor on its own arrival ground", Mathf.Abs(descentDrop - (footFloor - descentLift)) < 0.01f, $"{descentDrop:F2} vs {footFloor - descentLift:F2}");
        // The world foot camp is mapped back into the descender's own unturned coordinates to
        // compare with its entry.
        Vector3 footCamp = TurnedLevel4(plan.Exits[2], plan.Offsets[2], PivotOf(ChainKind.Alpine));
        check($"descent foot camp {DomeDrop:F0} before its arrival ground (level4 -z)", Mathf.Abs(footCamp.z - (EntryAt(run, 2, KnownExit).z + downArrive - DomeDrop)) < 0.01f, (footCamp.z - EntryAt(run, 2, KnownExit).z).ToString("F2"));
        // Negative infinity must count as already passed and match no 'never' sentinel, while
        // positive infinity is never passed.
        check("descent fog threshold: always passed, never a 'never' sentinel",
            FinalAscentDescent.Passed(float.NegativeInfinity) && !FinalAscentNever.Fog(float.NegativeInfinity) && !FinalAscentNever.Above(float.NegativeInfinity) && !FinalAscentDescent.Passed(float.PositiveInfinity), null);
        check("descent mirror: offset z maps the top onto the vanilla entry", Mathf.Abs(downOrigin.z - plan.Offsets[2].z - EntryAt(run, 2, KnownExit).z) < 0.01f, (downOrigin.z - plan.Offsets[2].z).ToString("F2"));
        FootEdgeSelfTest(check, "S,T,-A,M", 2, null);

        // Turning is exact on positions.
        Vector3 pivot = PivotOf(ChainKind.Alpine);
        Vector3 cen = new Vector3(12.3f, 700.5f, 950.25f);
        // Turning a point into the world and back must return it within 0.01.
        Vector3 swung = TurnedWorld(cen, plan.Offsets[2], pivot);
        check("descent pose undoes itself", (TurnedLevel4(swung, plan.Offsets[2], pivot) - cen).magnitude < 0.01f, FinalAscentBuilder.Fmt(swung));

        // The body's lateral span mirrors about the pivot.
        BoundsOf(run, 2, out Vector3 lo, out Vector3 hi);
        BoundsOf(ChainKind.Alpine, out Vector3 gLo, out Vector3 gHi);
        // Mirroring about the pivot swaps the sides: the world low edge must come from the
        // unturned high edge, and the high edge from the unturned low edge.
        float span = plan.Offsets[2].x + 2f * pivot.x;
        check("descent lateral span mirrors about the pivot", Mathf.Abs(lo.x + plan.Offsets[2].x - (span - gHi.x)) < 0.01f && Mathf.Abs(hi.x + plan.Offsets[2].x - (span - gLo.x)) < 0.01f, span.ToString("F2"));

        // A first descender: the plateau stays, the top follows it.
        TryParse("-R*200,M", out var firstDown);
        var firstPlan = Plan(firstDown, true, KnownExit);
        GrowPlan(firstPlan, firstDown);
        Vector3 firstCampFloor = FirstCampFloor(firstDown, KnownExit);
        Vector3 firstTop = DownEntry(firstDown, 0, KnownExit) + Turn(FinalAscentGrow.GrowthOf(firstDown[0])) + firstPlan.Offsets[0];
        // A first descender keeps the start plateau, so the start shift is zero. Its top camp
        // floor matches the first camp floor and lies 24 past its entry in z.
        check("descent first: plateau stays, top follows it", StartShift(firstDown, firstPlan.Offsets[0], KnownExit) == Vector3.zero && Mathf.Abs(firstTop.y + CampFloor(ChainKind.Roots) - firstCampFloor.y) < 0.01f && Mathf.Abs(firstTop.z - (EntryAt(firstDown, 0, KnownExit).z + 24f)) < 0.01f, FinalAscentBuilder.Fmt(firstTop - firstCampFloor));

        // After a descent the top comes up ahead of the foot camp.
        TryParse("S,-A,-A,M", out var chained);
        var planChained = Plan(chained, true, KnownExit);
        Vector3 chainedTop = DownEntry(chained, 2, KnownExit) + planChained.Offsets[2];
        // The second descender's top must come up DescentTopAhead past the first one's foot camp
        // in z.
        check("descent after descent: top ahead of the foot camp", Mathf.Abs(chainedTop.z - planChained.Exits[1].z - DescentTopAhead) < 0.01f, FinalAscentBuilder.Fmt(chainedTop - planChained.Exits[1]));
        check("build level covers descents", FinalAscentGrow.Cap >= 63, FinalAscentGrow.Cap.ToString());

        // A null reference code runs the foot-edge test without comparing the layout to a plain
        // chain.
        FootEdgeSelfTest(check, "S,-A,K", 1, null);
        FootEdgeSelfTest(check, "S,-T,Z", 1, null);
        FootEdgeSelfTest(check, "-R*200,M", 0, null);
        FootEdgeSelfTest(check, "T,-S,A", 1, null);
        TryParse("S,-S,T", out var shoreFootEdge);
        var planShoreFoot = Plan(shoreFootEdge, true, KnownExit);
        Vector3 openShore = TurnedWorld(ShoreCrashCamp, planShoreFoot.Offsets[1], PivotOf(ChainKind.Shore));
        float shoreFootCenter = planShoreFoot.Offsets[1].x + 2f * PivotOf(ChainKind.Shore).x;
        check("descending Shore: foot camp is the crash camp, strip continues", shoreFootEdge[1].Down && (openShore - planShoreFoot.Exits[1]).sqrMagnitude < 1e-4f && Mathf.Abs(planShoreFoot.Offsets[2].x - shoreFootCenter) <= 3.01f, $"{planShoreFoot.Offsets[1].x:F2} / {shoreFootCenter:F2} / {planShoreFoot.Offsets[2].x:F2}");
        TryParse("S,-S,-A", out var chainedShore);
        var planChainedShore = Plan(chainedShore, true, KnownExit);
        Vector3 chainedShoreTop = DownEntry(chainedShore, 2, KnownExit) + planChainedShore.Offsets[2];
        Vector3 chainedShoreFoot = TurnedWorld(ShoreCrashCamp, planChainedShore.Offsets[1], PivotOf(ChainKind.Shore));
        // The expected reach of a descent top beyond a descending Shore's foot camp in z.
        float shoreCliffReach = 132f;
        // The Alpine top must sit that reach past the Shore's crash-camp foot, with its camp floor
        // 24 below that foot.
        check("descent after a descending Shore: top 2 past its sea-floor plateau, at the sea floor's end", Mathf.Abs(chainedShoreTop.z - chainedShoreFoot.z - shoreCliffReach) < 0.01f && Mathf.Abs(chainedShoreTop.y + CampFloor(ChainKind.Alpine) - (chainedShoreFoot.y - 24f)) < 0.01f, FinalAscentBuilder.Fmt(chainedShoreTop - chainedShoreFoot));
        FootEdgeSelfTest(check, "S,-T,S", 1, "S,T,S");
        FootEdgeSelfTest(check, "S,-R,N", 1, "S,R,N");
        // Each of these codes begins with a descender, covering single blocks, scaled blocks and
        // dome neighbours.
        foreach (string firstDescent in new[] { "-S,T", "-T,S", "-R,S", "-A,S", "-M,S", "-S", "-T", "-A,T,M", "-M*200,S", "-A*400,K" })
        {
            FirstDescentSelfTest(check, firstDescent);
        }
        FootEdgeSelfTest(check, "-T,S", 0, "T,S");
        FootEdgeSelfTest(check, "-A,K", 0, null);
        FootEdgeSelfTest(check, "-M,T", 0, null);
        FootEdgeSelfTest(check, "-S,A", 0, null);

        // The remaining descent tests cover dome, Nadir, join and link cases through the same
        // callback.
        DomeDescentSelfTest(check);
        NadirDescentSelfTest(check);
        DescentJoinSelfTest(check);
        DescentLinkSelfTest(check);
    }
}
}
