/*
 * Runs self-tests on the chain planner and its growth helpers, and holds the planner itself. Plan
 * walks a run of blocks in order and picks each place's offset from a cascade of cases, where the
 * first case that matches wins; it records world exits, per-root first offsets, report lines and
 * the summit. LiftPlan can then raise places by per-place rises and recompute the summit through
 * PeakAfter and PeakOnFoot. CopiesOf numbers repeated roots for the report lines, PlanVariants
 * deals catalogue variants to the planned Instances, and MirrorInto copies their root offsets out.
 * Each self-test reports through a callback that takes a label, a pass flag and a reason, or null
 * when there is nothing to add.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentChain
    {
        // Every dome at each of its sizes, alone and among others: the dome's exit, every
        // later place and the summit have to move by exactly the dome's growth.
        private static void DomePlanSelfTest(Action<string, bool, string> check)
        {
            // Run codes with a {0} slot for the size under test; some put sized blocks or extra
            // places before or after the slot, so the dome is checked alone and among others.
            string[] texts =
            {
                "S,C,K*{0},A", "S,G,Z*{0}", "Z*{0}", "K*{0}", "C,K*{0}", "G,Z*{0},A", "S,Z*{0},K", "G,Z*{0},Z",
                "S,K*{0},K", "C*300,K*{0},A", "G*200,Z*{0},S", "S,K*{0},T", "N,Z*{0},N",
            };
            // Each template is tried at 200, 300 and 400 % and at PasteGuard, so 13 templates give
            // 52 cases.
            foreach (int percent in new[] { 200, 300, 400, PasteGuard })
                foreach (string text in texts)
                {
                    // InvariantCulture keeps the percent as plain digits whatever the machine's
                    // locale is.
                    string code = string.Format(CultureInfo.InvariantCulture, text, percent);
                    // A code that fails to parse is reported and its case skipped, since every
                    // later step needs the parsed run.
                    if (!TryParse(code, out List<ChainBlock> run)) { check(code + " parses", false, "parse"); continue; }
                    // The grown dome is taken to be the first dome block whose Percent equals the
                    // size under test.
                    int at = run.FindIndex(one => IsDome(one.Kind) && one.Percent == percent);

                    // The same run with the dome at 100 %, both planned and grown the same way.
                    var flat = new List<ChainBlock>(run);
                    // Only the copy's entry is replaced, so run keeps its grown dome; the two runs
                    // differ in this one place.
                    flat[at] = run[at].WithScale(100);
                    // Both runs go through the same Plan with classic seams and the KnownExit
                    // table, then the same GrowPlan. Any difference between them therefore comes
                    // from the dome's growth alone.
                    PlanResult planA = Plan(run, true, KnownExit);
                    GrowPlan(planA, run);
                    PlanResult planB = Plan(flat, true, KnownExit);
                    GrowPlan(planB, flat);
                    Vector3 growth = FinalAscentGrow.GrowthOf(run[at]);
                    // The growth has to be purely vertical: a positive rise with no sideways or
                    // forward part. Otherwise the case fails before any place is compared.
                    bool ok = growth.y > 0.0f && growth.x == 0.0f && growth.z == 0.0f;
                    string why = "";
                    for (int one = 0; one < run.Count; one++)
                    {
                        // Expected values from the flat plan: places before the dome are
                        // unchanged, and the dome keeps its offset while its exit rises. For
                        // example, with at = 1, place 2 keeps its offset but gains growth on its
                        // exit, and places 3 onward gain it on both.
                        Vector3 offset = planB.Offsets[one] + (one > at ? growth : Vector3.zero);
                        Vector3 exit = planB.Exits[one] + (one >= at ? growth : Vector3.zero);
                        // A squared distance of 1e-4 allows 0.01 of drift.
                        if ((planA.Offsets[one] - offset).sqrMagnitude > 1e-4f ||
                            (planA.Exits[one] - exit).sqrMagnitude > 1e-4f)
                        {
                            ok = false;
                            // Places are numbered from 1 in the message.
                            why += string.Format(" place {0} off", one + 1);
                        }
                    }
                    // The summit has to rise by exactly the growth; the message prints the
                    // summit's actual shift.
                    Vector3 peakGrown = planA.Peak - planB.Peak - growth;
                    if (peakGrown.sqrMagnitude > 1e-4f)
                    {
                        ok = false;
                        why += " summit " + FinalAscentBuilder.Fmt(planA.Peak - planB.Peak);
                    }
                    // The camp point worked out from the grown dome's offset and growth has to lie
                    // within 0.01 of the dome's planned exit height.
                    float camp = FinalAscentBuilder.DomeCampPoint(run[at].Kind, planA.Offsets[at], growth).y;
                    if (Mathf.Abs(camp - planA.Exits[at].y) > 0.01f)
                    {
                        ok = false;
                        why += string.Format(" camp {0:F1} vs exit {1:F1}", camp, planA.Exits[at].y);
                    }

                    // Only the upper corners are compared: both the coarse and the fine box of the
                    // dome must top out higher by exactly the growth.
                    BoundsOf(run, at, out Vector3 _, out Vector3 boxMax);
                    BoundsOf(flat, at, out Vector3 _, out Vector3 flatMax);
                    FineBoundsOf(run, at, out Vector3 _, out Vector3 atriumMax);
                    FineBoundsOf(flat, at, out Vector3 _, out Vector3 atriumMaxF);
                    if ((boxMax - flatMax - growth).sqrMagnitude > 1e-4f ||
                        (atriumMax - atriumMaxF - growth).sqrMagnitude > 1e-4f)
                    { ok = false; why += " boxes"; }
                    // The cost top has to rise by the growth, within 0.05. The coarse voxel count
                    // (all voxels minus the fine ones) may not shrink.
                    Cost costA = CostOf(run), costB = CostOf(flat);
                    int addedAtrium = percent - 100;
                    // View ids added round up: with 3 per 100 % at 300 %, (3 * 200 + 99) / 100 =
                    // 6.
                    int viewDelta = (FinalAscentGrow.ViewsPer100Of(run[at].Kind, 0) * addedAtrium + 99) / 100;
                    // Props added round to nearest, since (p * a * 5 + 200) / 400 equals p * a /
                    // 80 rounded. With 2 per 100 % at 300 %, (2 * 200 * 5 + 200) / 400 = 5.
                    int propDelta = (FinalAscentGrow.PropsPer100Of(run[at].Kind, 0) * addedAtrium * 5 + 200) / 400;
                    if (Mathf.Abs(costA.Top - costB.Top - growth.y) > 0.05f ||
                        costA.ViewIds - costB.ViewIds != viewDelta ||
                        costA.Props - costB.Props != propDelta ||
                        (costA.Voxels - costA.FineVoxels) < (costB.Voxels - costB.FineVoxels))
                    { ok = false; why += string.Format(" cost top {0:F1} ids {1} props {2}",
                        costA.Top - costB.Top, costA.ViewIds - costB.ViewIds, costA.Props - costB.Props); }
                    string stampTail = FinalAscentGrow.LayoutSuffix(run);
                    // The level a run needs is the giant-adjusted grow level, or the rest level
                    // from 400 % up. It is raised to KilnCampLevel when the run has a Kiln with
                    // its own camp.
                    int wantedNeed = Mathf.Max(WithGiant(run, percent >= 400 ? RestLevel : GrowLevel),
                        HasKilnOwnCamp(run) ? KilnCampLevel : 0);
                    // The layout stamp has to carry the dome's letter followed directly by its
                    // spec's Rev.
                    if (Needs(run) != wantedNeed ||
                        !stampTail.Contains(LetterOf(run[at].Kind).ToString() + FinalAscentGrow.Of(run[at].Kind).Rev))
                    { ok = false; why += string.Format(" needs {0} stamp {1}", Needs(run), stampTail); }
                    // The label shows the rise with no decimals; the reason stays null when every
                    // check passed.
                    check(string.Format("dome {0}: + {1:F0} for the dome exit, later places and summit",
                        code, growth.y), ok, why.Length > 0 ? why.Trim() : null);
                }

            FinalAscentGrow.Spec capSpec = FinalAscentGrow.Of(ChainKind.Kiln);
            FinalAscentGrow.Spec openSpec = FinalAscentGrow.Of(ChainKind.Citadel);
            // The conditions are chained with &&, so each parsed list is read only after its parse
            // succeeded. A Citadel must be open but not open low, accept 500 % in a run with no
            // Problem, use the height axis and offer five notches.
            bool citadelOk =
                openSpec.Open && !openSpec.LowOpen &&
                TryParse("S,G,Z*500", out List<ChainBlock> citadelRun) &&
                Problem(citadelRun) == null &&
                // A pasted Citadel keeps its editor size, and one below 100 % snaps to 100 %.
                ParseCode("S,Z*300", out List<ChainBlock> pasted, out bool snappedUp) && !snappedUp &&
                Format(pasted) == "S,Z*300" &&
                ParseCode("S,Z*50", out List<ChainBlock> whole, out bool snappedWhole) && snappedWhole &&
                Format(whole) == "S,Z" &&
                AxisOf(new ChainBlock(ChainKind.Citadel, 0)) == ScaleAxis.Height &&
                NotchesOf(ChainKind.Citadel).Count == 5;
            check("open Citadel in the editor: 200-500 % accepted and pasted as is, below 100 % snaps to 100 %", citadelOk, null);
            // The same rules as the Citadel checks above, applied to the Kiln at 300 and 500 %.
            bool kilnOk =
                capSpec.Open && !capSpec.LowOpen &&
                TryParse("S,C,K*300,A", out List<ChainBlock> kilnRun) &&
                Problem(kilnRun) == null &&
                ParseCode("S,K*500", out List<ChainBlock> kilnPasted, out bool kilnSnap) && !kilnSnap &&
                Format(kilnPasted) == "S,K*500" &&
                ParseCode("S,K*50", out List<ChainBlock> kilnWhole, out bool kilnSnapUp) && kilnSnapUp &&
                Format(kilnWhole) == "S,K" &&
                AxisOf(new ChainBlock(ChainKind.Kiln, 0)) == ScaleAxis.Height &&
                NotchesOf(ChainKind.Kiln).Count == 5;
            check("open Kiln in the editor: 200-500 % accepted and pasted as is, below 100 % snaps to 100 %", kilnOk, null);
        }

        // Every height axis's notches have to be 100 % plus exactly the sizes of its plan table.
        private static void NotchSelfTest(Action<string, bool, string> check)
        {
            // Ten kinds are checked; a kind whose plan has no scaling axis has no notches to test
            // and is skipped.
            foreach (ChainKind kind in new[]
            {
                ChainKind.Shore, ChainKind.Tropics, ChainKind.Roots, ChainKind.Alpine, ChainKind.Mesa, ChainKind.Nadir,
                ChainKind.Caldera, ChainKind.Gloom, ChainKind.Kiln, ChainKind.Citadel,
            })
            {
                var plan = FinalAscentGrow.PlanOf(kind);
                if (plan.Axis == ScaleAxis.None)
                    continue;
                IReadOnlyList<int> notches = NotchesOf(kind);
                // The list needs exactly one entry more than the growth table, and that entry must
                // be 100 %. Each table size must also appear.
                bool ok = notches.Count == plan.Growth.Count + 1 && Contains(notches, 100);
                foreach (int percent in plan.Growth.Keys)
                    ok &= Contains(notches, percent);
                check(string.Format("notches {0} {1} match the plan table", kind, string.Join("/", notches)), ok, null);
            }
        }

        // The staircases at every size and three jog seeds, the levels a run needs, the
        // 50 % slices, the Mesa cap rock and the Alpine seracs.
        private static void StairSelfTest(Action<string, bool, string> check)
        {
            // This constant is used only in the labels and in the Caldera rule below.
            const int GiantLevel = 57;
            // The two arrays pair up by index: each staircase kind is followed by the kind at the
            // same index of notched in the next-place test.
            ChainKind[] stairs = { ChainKind.Shore, ChainKind.Tropics, ChainKind.Roots, ChainKind.Alpine };
            ChainKind[] notched = { ChainKind.Tropics, ChainKind.Roots, ChainKind.Alpine, ChainKind.Mesa };
            foreach (ChainKind kind in stairs)
                foreach (int percent in new[] { 200, 300, 400, PasteGuard })
                {
                    ChainBlock grown = new ChainBlock(kind, 0).WithScale(percent);
                    Vector3 rise = FinalAscentGrow.GrowthOf(grown);
                    // The stair shape comes from the plan table and has to exist for every
                    // staircase kind.
                    FinalAscentGrow.StairShape shape = FinalAscentGrow.PlanOf(kind).Stairs;
                    bool ok = shape != null;
                    int stepsHere = 0;
                    // Three jog seeds, one of them zero, so the staircase checks cannot depend on
                    // a particular seed.
                    foreach (uint jogSeed in new uint[] { 0, 0x01234567, 0x00BEEF01 })
                    {
                        FinalAscentGrow.StairPlan plan = FinalAscentGrow.StairPlanOf(kind, percent, jogSeed);
                        // The step count is the rise divided by the shape's pitch, rounded up; a
                        // rise of 200 with a pitch of 30 gives 7 steps. The foot after the last
                        // step has to land exactly on the rise, given as height then run.
                        ok &= plan != null && shape != null &&
                            plan.Steps == Mathf.CeilToInt(rise.y / shape.Pitch) &&
                            plan.Foot(plan.Steps) == new Vector2(rise.y, rise.z);
                        for (int step = 1; ok && step <= plan.Steps; step++)
                        {
                            Vector2 before = plan.Foot(step - 1), after = plan.Foot(step);
                            // A ledge is the run gained by a step minus that step's lean. It has
                            // to reach LedgeMin, less 0.07 of slack, while each step must climb
                            // more than Rise plus twice Round.
                            float ledge = after.y - before.y - plan.Leans[step];
                            ok &= after.x - before.x > plan.Rise + 2.0f * plan.Round &&
                                ledge >= shape.LedgeMin - 0.07f;
                            // The jog has to be zero at the bottom and at the top of the rise
                            // wherever it is sampled across the strip, so both ends meet their
                            // neighbours unshifted.
                            ok &= plan.JogAt(0.0f, 50.0f * step, StripHalfWidth) == 0.0f &&
                                plan.JogAt(rise.y, 50.0f * step, StripHalfWidth) == 0.0f;
                        }
                        FinalAscentGrow.StairPath path = plan != null ? FinalAscentGrow.StairPathOf(plan) : null;
                        Vector2 pathEnd = path != null ? path.P[path.P.Count - 1] : Vector2.zero;
                        // The walked path has to end exactly on the same height and run as the
                        // stair plan.
                        ok &= path != null && pathEnd.x == rise.y && pathEnd.y == rise.z;
                        // Only the last seed's step count is kept, for the label.
                        stepsHere = plan != null ? plan.Steps : 0;
                    }
                    float ratio = rise.z > 0.0f ? rise.y / rise.z : 0.0f;
                    float maxRatio = kind == ChainKind.Alpine ? 6.0f : 4.8f;
                    // A zero run gives a ratio of 0, which fails the lower bound. Alpine is
                    // allowed a ratio of up to 6, the other staircases up to 4.8.
                    ok &= ratio > NadirPeakOverlap && ratio < maxRatio;
                    // The next place and the summit have to move by the staircase's growth.
                    var next = new List<ChainBlock> { grown, new ChainBlock(notched[Array.IndexOf(stairs, kind)], 0) };
                    // The offsets are taken before GrowPlan, so the differences show what growing
                    // alone adds.
                    PlanResult one = Plan(next, true, KnownExit);
                    Vector3 offset = one.Offsets[1], peak = one.Peak;
                    GrowPlan(one, next);
                    ok &= (one.Offsets[1] - offset - rise).sqrMagnitude < 1e-4f &&
                        (one.Peak - peak - rise).sqrMagnitude < 1e-4f;
                    check(string.Format("stairs {0}*{1},{2}: {3} steps, run {4:F2}, ", LetterOf(kind), percent,
                        LetterOf(notched[Array.IndexOf(stairs, kind)]), stepsHere, rise.z) +
                        string.Format("rise:run {0:F2}, next place and summit + growth", ratio), ok, null);
                }

            // The two-argument overload has to give no staircase at AlpineRestLevel or at 100 %,
            // nor for Gloom or Kiln.
            check("stairs only above 100 % and only for the staircase kinds",
                FinalAscentGrow.StairPlanOf(ChainKind.Shore, AlpineRestLevel) == null &&
                FinalAscentGrow.StairPlanOf(ChainKind.Shore, 100) == null &&
                FinalAscentGrow.StairPlanOf(ChainKind.Tropics, AlpineRestLevel) == null &&
                FinalAscentGrow.StairPlanOf(ChainKind.Roots, AlpineRestLevel) == null &&
                FinalAscentGrow.StairPlanOf(ChainKind.Alpine, AlpineRestLevel) == null &&
                FinalAscentGrow.StairPlanOf(ChainKind.Alpine, 100) == null &&
                FinalAscentGrow.StairPlanOf(ChainKind.Gloom, 300) == null &&
                FinalAscentGrow.StairPlanOf(ChainKind.Kiln, 300) == null, null);

            // Small two-place runs, one for each rule about the level a run needs.
            var stairsRun = new List<ChainBlock> { new ChainBlock(ChainKind.Shore, 0).WithScale(300), new ChainBlock(ChainKind.Tropics, 0) };
            var shrunkRun = new List<ChainBlock> { new ChainBlock(ChainKind.Shore, 0).WithScale(AlpineRestLevel), new ChainBlock(ChainKind.Tropics, 0).WithScale(AlpineRestLevel) };
            var rootsRun = new List<ChainBlock> { new ChainBlock(ChainKind.Shore, 0), new ChainBlock(ChainKind.Roots, 0).WithScale(200) };
            var mesaRun = new List<ChainBlock> { new ChainBlock(ChainKind.Shore, 0), new ChainBlock(ChainKind.Mesa, 0).WithScale(200) };
            var mesaRestRun = new List<ChainBlock> { new ChainBlock(ChainKind.Shore, 0), new ChainBlock(ChainKind.Mesa, 0).WithScale(AlpineRestLevel) };
            var alpineRun = new List<ChainBlock> { new ChainBlock(ChainKind.Shore, 0), new ChainBlock(ChainKind.Alpine, 0).WithScale(200) };
            var calderaRun = new List<ChainBlock> { new ChainBlock(ChainKind.Shore, 0), new ChainBlock(ChainKind.Caldera, 0).WithScale(400) };
            var calderaMidRun = new List<ChainBlock> { new ChainBlock(ChainKind.Shore, 0), new ChainBlock(ChainKind.Caldera, 0).WithScale(300) };
            var alpineRestRun = new List<ChainBlock> { new ChainBlock(ChainKind.Shore, 0), new ChainBlock(ChainKind.Alpine, 0).WithScale(AlpineRestLevel) };
            var alpineTallRun = new List<ChainBlock> { new ChainBlock(ChainKind.Shore, 0), new ChainBlock(ChainKind.Alpine, 0).WithScale(400) };
            // An Alpine at 400 % needs the giant-adjusted Alpine rest level; on failure the reason
            // shows the level actually needed.
            check("an Alpine rest needs level " + AlpineRestLevel + " (giant: " + GiantLevel + ")",
                Needs(alpineTallRun) == WithGiant(alpineTallRun, AlpineRestLevel), Needs(alpineTallRun).ToString());
            check("stairs need level " + GrowLevel + ", a grown Alpine or a rest " + RestLevel + ", giant blocks " + GiantLevel,
                Needs(stairsRun) == WithGiant(stairsRun, GrowLevel) &&
                    Needs(rootsRun) == GrowLevel &&
                    Needs(alpineRun) == RestLevel &&
                    Needs(calderaRun) == WithGiant(calderaRun, RestLevel) &&
                    (FinalAscentGiants.Any(calderaMidRun) ? Needs(calderaMidRun) == GiantLevel : Needs(calderaMidRun) < RestLevel) &&
                    Needs(alpineRestRun) < RestLevel &&
                    Needs(mesaRun) == GrowLevel &&
                    Needs(shrunkRun) == ScaleLevel &&
                    Needs(mesaRestRun) == ScaleLevel &&
                    Needs(rootsRun) < GiantLevel, null);

            // The 50 % slices: both band edges, then every half metre strictly rising, no
            // jump wider than the step, and the forest slice reading back through its inverse.
            bool sliceOk = Mathf.Abs(FinalAscentGrow.ShoreSquash(262.0f) - 120.0f) < 0.001f &&
                FinalAscentGrow.ShoreSquash(StripHalfWidth) == 158.0f &&
                Mathf.Abs(FinalAscentGrow.ForestSquash(532.0f, -176.0f) - 356.0f) < 0.001f;
            // Starting half a metre below zero lets the first pass, at 0, compare against a value
            // of its own kind.
            float shoreBefore = FinalAscentGrow.ShoreSquash(-0.5f);
            float forestBefore = FinalAscentGrow.ForestSquash(-0.5f, -176.0f);
            for (float mb = 0.0f; mb <= SoftLightFixedMb; mb += 0.5f)
            {
                float shore = FinalAscentGrow.ShoreSquash(mb);
                float forest = FinalAscentGrow.ForestSquash(mb, -176.0f);
                // Each value must exceed the previous one by less than 0.51 over a 0.5 step, so
                // the slices never jump. The forest slice must also read back through
                // ForestUnsquash to within 0.01.
                sliceOk &= shore > shoreBefore && forest > forestBefore &&
                    shore - shoreBefore < 0.51f && forest - forestBefore < 0.51f &&
                    Mathf.Abs(FinalAscentGrow.ForestUnsquash(forest, -176.0f) - mb) < 0.01f;
                shoreBefore = shore;
                forestBefore = forest;
            }
            check("50 % slices: Shore band ends at 120, forest at 356, monotone, continuous, inverse", sliceOk, null);

            foreach (int percent in new[] { 200, 300, 400, PasteGuard })
            {
                Vector3 growth = FinalAscentGrow.GrowthOf(new ChainBlock(ChainKind.Mesa, 0).WithScale(percent));
                List<Vector2> cap = FinalAscentGrow.MesaCapProfile(growth.y, growth.z);
                // The cap has 2 points plus 4 per 100 % above the first, so 300 % gives 10 points
                // and the label shows (10 - 2) / 4 = 2 benches. Integer division applies to
                // PasteGuard too.
                bool capOk = cap.Count == 2 + 4 * (percent / 100 - 1) &&
                    cap[cap.Count - 1] == new Vector2(growth.y, growth.z) &&
                    FinalAscentGrow.MesaRunAt(0.0f, growth.y, growth.z) == 0.0f &&
                    FinalAscentGrow.MesaRunAt(growth.y, growth.y, growth.z) == growth.z;
                // Heights have to rise strictly from point to point.
                for (int p = 1; p < cap.Count; p++)
                    capOk &= cap[p].x > cap[p - 1].x;
                check(string.Format("Mesa*{0} cap rock: {1} benches, run {2:F0}", percent, (cap.Count - 2) / 4, growth.z), capOk, null);
            }

            // The serac curve: bounded by its push and zero within 8 m of either end.
            const float length = 1588.0f;
            // Serac is the upper bound that every value is checked against; the other two fields
            // are taken from existing constants.
            var ice = new FinalAscentGrow.RibbonStyle { Serac = 7.0f, SeracRise = ShorePadEdge, SeracTop = DescentFootOverlap };
            bool seracOk = true;
            float seracMax = 0.0f;
            // Samples are taken every 2 m along the 1588 m length and every 17 in mass, all with
            // the fixed seed 4660.
            for (float along = 0.0f; along <= length; along += 2.0f)
                for (float mass = 0.0f; mass <= MostPackageMb; mass += 17.0f)
                {
                    float value = FinalAscentGrow.SeracAt(ice, mass, along, length, 4660);
                    // A value counts as clear of the seams only above 8 m and below the length
                    // minus 12 m; anywhere else it has to be exactly zero.
                    seracOk &= value >= 0.0f && value <= ice.Serac + 1e-4f &&
                        ((along > 8.0f && along < length - 12.0f) || value == 0.0f);
                    seracMax = Mathf.Max(seracMax, value);
                }
            // The tallest push has to exceed 3, which rules out a curve that is zero everywhere.
            check(string.Format("Alpine seracs: bounded, clear of the seams, tallest push {0:F1}", seracMax), seracOk && seracMax > 3.0f, null);
        }

        // How many earlier copies each place has: a fork shares its partner's number, Nadir
        // counts on its own, every other kind counts by its root.
        private static int[] CopiesOf(IList<ChainBlock> run)
        {
            // A first copy gets 0 and a second gets 1 for every kind but Nadir. Plan labels any
            // nonzero count n as "~" followed by n + 1.
            var served = new int[run.Count];
            var seen = new Dictionary<Biome.BiomeType, int>();
            int nadirs = 0;
            for (int at = 0; at < run.Count; at++)
            {
                ChainKind kind = run[at].Kind;
                // A fork takes the number of the place just before it, so it adds no copy of its
                // own.
                if (SharesRoot(run, at))
                    served[at] = served[at - 1];
                else if (kind == ChainKind.Nadir)
                    served[at] = ++nadirs;
                else
                {
                    Biome.BiomeType type = RootType(kind);
                    // TryGetValue gives 0 for a root not seen yet, so the first place of each root
                    // gets 0. For example, Tropics, Shore, Tropics gives 0, 0, 1.
                    seen.TryGetValue(type, out int earlier);
                    served[at] = earlier;
                    seen[type] = earlier + 1;
                }
            }
            return served;
        }

        // The first offset of every root among the planned instances, plus the peak.
        internal static void MirrorInto(Dictionary<Biome.BiomeType, Vector3> offsets)
        {
            // Clearing first means no entry from an earlier plan survives.
            offsets.Clear();
            foreach (ChainInstance instance in Instances)
                if (!offsets.ContainsKey(instance.RootType))
                    offsets[instance.RootType] = instance.Offset;
            // When Gloom is present, Caldera is given Gloom's offset, replacing any Caldera entry
            // of its own.
            if (offsets.TryGetValue(Biome.BiomeType.Gloom, out Vector3 gloom))
                offsets[Biome.BiomeType.Caldera] = gloom;
            offsets[Biome.BiomeType.Peak] = PeakOffset;
        }

        // Deals every biome with two or more copies its variants: a pinned copy keeps its own,
        // the rest draw from the unpinned variants without repeating the one just shown.
        private static void PlanVariants(int seed)
        {
            foreach (FinalAscentSetup.BiomeVariants entry in FinalAscentSetup.Catalogue)
            {
                // Entries with no kind or no names are skipped; this also keeps every draw below
                // away from an empty list.
                if (entry.Kind == FinalAscentSetup.Kind.None || entry.Names.Length == 0) continue;
                var owners = new List<ChainInstance>();
                foreach (ChainInstance instance in Instances)
                    if (instance.Owner == instance.Index && CatalogueKey(instance.Kind) == entry.Key)
                        owners.Add(instance);
                // With fewer than two owners nothing is dealt, and any variant already set stays.
                if (owners.Count < 2) continue;
                var pinned = new HashSet<string>();
                // Pick counts from 1 into Names; a pick of 0 or past the end counts as unpinned.
                foreach (ChainInstance instance in owners)
                    if (instance.Pick > 0 && instance.Pick <= entry.Names.Length)
                        pinned.Add(entry.Names[instance.Pick - 1]);
                unchecked
                {
                    // The seed is XORed with a stable hash of the entry key, so each entry gets
                    // its own repeatable stream whatever the catalogue order.
                    System.Random rng = new System.Random(seed ^ FinalAscentGeneration.StableHash("cw|" + entry.Key));
                    var shuffled = new List<string>();
                    string previous = null;
                    foreach (ChainInstance instance in owners)
                    {
                        if (instance.Pick > 0 && instance.Pick <= entry.Names.Length)
                            instance.Variant = previous = entry.Names[instance.Pick - 1];
                        else
                        {
                            // Draws are without replacement: the pool is refilled only once it
                            // runs dry. For example, with names A, B, C and B pinned, the unpinned
                            // owners draw from A and C first. After the pool empties it refills
                            // with A and C, and if C was the last variant shown, a draw of C steps
                            // on to A.
                            if (shuffled.Count == 0)
                            {
                                foreach (string name in entry.Names)
                                    if (!pinned.Contains(name)) shuffled.Add(name);
                                // Every variant claimed: fall back to all of them.
                                if (shuffled.Count == 0 || (shuffled.Count == 1 && shuffled[0] == previous))
                                {
                                    shuffled.Clear();
                                    shuffled.AddRange(entry.Names);
                                }
                            }
                            int pick = rng.Next(shuffled.Count);
                            // Never the variant just shown, when there is another.
                            if (shuffled[pick] == previous && shuffled.Count > 1) pick = (pick + 1) % shuffled.Count;
                            instance.Variant = previous = shuffled[pick];
                            // Removing the drawn name keeps it from coming up again until the pool
                            // is refilled.
                            shuffled.RemoveAt(pick);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Places are planned from the start of the run to its end. previous holds the last offset,
        /// before the last kind (Shore at first), lane the x line that descents centre on, and
        /// first the x of the first place's exit, which seamed places recentre on.
        /// </summary>
        private static PlanResult Plan(IList<ChainBlock> run, bool classicSeams,
            Dictionary<ChainKind, Vector3> exits)
        {
            var plan = new PlanResult { Offsets = new Vector3[run.Count], Exits = new Vector3[run.Count] };
            int[] served = CopiesOf(run);
            Vector3 previous = Vector3.zero;
            float lane = 0.0f;
            ChainKind before = ChainKind.Shore;
            float first = 0.0f;
            for (int at = 0; at < run.Count; at++)
            {
                ChainKind kind = run[at].Kind;
                bool down = run[at].Down;
                bool belowIt = at > 0 && run[at - 1].Down;
                Vector3 offset;
                string why;
                bool seam = false;
                // The cases below are tested in order and the first match wins, so moving a branch
                // changes which rule a place gets.
                if (at == 0 && down && kind == ChainKind.Nadir)
                {
                    offset = NadirDownStartShift;
                    why = "Start, descent (Nadir)";
                }
                else if (at == 0 && down)
                {
                    // A run that starts by descending is placed from its own entry and the first
                    // camp floor, then moved sideways onto the descent centre for lane 0.
                    offset = DescentOffset(run, at, EntryAt(run, at, exits),
                        FirstCampFloor(run, exits).y, exits);
                    offset.x = DescentCentre(kind, lane);
                    why = "Start, descent, centred";
                }
                else if (at == 0)
                {
                    offset = kind == ChainKind.Nadir ? NadirStartShift : Vector3.zero;
                    why = kind == ChainKind.Nadir ? "Start (Nadir)" : "Start";
                }
                else if (FinalAscentShoreFlat.IsFlat(run[at]))
                {
                    // A flat Shore hangs from the previous exit: the seam is added, then its
                    // arrival point is subtracted so the arrival lands there.
                    offset = plan.Exits[at - 1] + FlatSeam(run, at) - FinalAscentShoreFlat.Arrival;
                    why = "flat seam";
                    seam = true;
                }
                else if (SharesRoot(run, at))
                {
                    // A weather fork stacks on its partner over the same root.
                    offset = previous;
                    why = "partner's root";
                }
                else if (down)
                {
                    // A later descent starts from the previous exit and the camp floor above it.
                    // Nadir sits NadirWalkLane to the left of that exit, and a dome after an up
                    // Nadir lines its down entry up with the Nadir's walk end. Everything else is
                    // centred on the lane.
                    offset = DescentOffset(run, at, plan.Exits[at - 1],
                        plan.Exits[at - 1].y + CampFloor(before), exits);
                    offset.x = kind == ChainKind.Nadir
                        ? plan.Exits[at - 1].x - NadirWalkLane
                        : IsDome(kind) && UpNadir(run, at - 1)
                            ? plan.Exits[at - 1].x + NadirWalkEnd.x - NadirCamp.x - DownEntry(run, at, exits).x
                            : DescentCentre(kind, lane);
                    why = kind == ChainKind.Nadir ? "descent, walkway on the fire's lane" : "descent, centred";
                    seam = true;
                }
                else if (belowIt)
                {
                    // A place after a descent gets either a lifted seam or the campfire
                    // correction, and is always put back on the lane's x.
                    bool lifted = classicSeams && AfterDescentSeamed(run, at);
                    offset = plan.Exits[at - 1] - EntryAt(run, at, exits)
                        + (lifted ? Seam(run, at, exits) : CorrectionAt(run, at));
                    offset.x = lane;
                    why = lifted ? "after descent, lifted seam" : "after descent, campfire calc";
                    seam = true;
                }
                else if (before == ChainKind.Nadir && classicSeams && Lifted(kind) && run[at].Mod == null)
                {
                    // After a Nadir, a lifted kind with no Mod uses the seam from the Nadir's
                    // exit.
                    offset = ExitAt(run, at - 1, exits) + previous - EntryAt(run, at, exits)
                        + Seam(run, at, exits);
                    why = "Nadir seam";
                    seam = true;
                }
                else if (kind == ChainKind.Nadir || before == ChainKind.Nadir)
                {
                    offset = ExitAt(run, at - 1, exits) + previous - EntryAt(run, at, exits) + CorrectionAt(run, at);
                    why = "campfire calc";
                    seam = true;
                }
                else if (classicSeams &&
                    Array.IndexOf(Classic, kind) == Array.IndexOf(Classic, before) + 1)
                {
                    // Neighbours in the classic order keep their classic spacing: the difference
                    // of the two classic offsets is added to the previous offset.
                    offset = previous
                        + FinalAscentBuilder.ClassicOffset(RootType(kind)) - FinalAscentBuilder.ClassicOffset(RootType(before));
                    why = "classic seam";
                }
                else if (Slot(kind) == Slot(before) + 1 && !IsDome(before) && !IsDome(kind))
                {
                    offset = previous;
                    why = "vanilla neighbor";
                }
                else if (classicSeams && Lifted(kind) && run[at].Mod == null)
                {
                    // A lifted kind after a dome uses the dome seam instead of the usual one.
                    bool prone = IsDome(before);
                    offset = ExitAt(run, at - 1, exits) + previous - EntryAt(run, at, exits)
                        + (prone ? DomeSeam(run, at) : Seam(run, at, exits));
                    why = prone ? "dome seam" : "lifted seam";
                    seam = true;
                }
                else
                {
                    offset = ExitAt(run, at - 1, exits) + previous - EntryAt(run, at, exits) + CorrectionAt(run, at);
                    why = "campfire calc";
                    seam = true;
                }

                // The exit is local to the place until its offset is added below; a descent uses
                // its down exit.
                Vector3 exit = down ? DownExit(run, at, exits) : ExitAt(run, at, exits);
                // A seamed place is recentred on the first place's exit line.
                if (seam && classicSeams && !down)
                {
                    float centre = Recenter(exit.x + offset.x - first);
                    offset.x += centre;
                    // Shifts smaller than 0.05 in either direction are applied but left out of the
                    // report line.
                    if (Mathf.Abs(centre) >= 0.05f)
                        why += ", x " + centre.ToString("+0.0;-0.0", CultureInfo.InvariantCulture);
                }
                if (IsSolo(run, at))
                    why += ", solo";

                plan.Offsets[at] = offset;
                plan.Exits[at] = exit + offset;
                if (at == 0)
                    first = plan.Exits[0].x;
                // Only the first place of each root is recorded, just as in MirrorInto.
                if (!plan.ByType.ContainsKey(RootType(kind)))
                    plan.ByType[RootType(kind)] = offset;
                plan.Lines.Add(string.Format("{0}{1} {2} ({3})", kind, served[at] > 0 ? "~" + (served[at] + 1) : "",
                    FinalAscentBuilder.Fmt(offset), why));
                before = kind;
                previous = offset;
                // After a descent the lane moves to the offset's x plus twice the pivot's x; after
                // an ascent it is just the offset's x.
                lane = down ? offset.x + 2.0f * PivotOf(kind).x : offset.x;
            }
            if (plan.ByType.TryGetValue(Biome.BiomeType.Gloom, out Vector3 gloom))
                plan.ByType[Biome.BiomeType.Caldera] = gloom;

            // The run must hold at least one block, because its last one is read here. An
            // ascending Citadel at the end is its own summit; otherwise the summit sits at the
            // last place's foot or is taken back from its exit.
            ChainKind last = run[run.Count - 1].Kind;
            plan.Peak = last == ChainKind.Citadel && !run[run.Count - 1].Down ? plan.Offsets[run.Count - 1] :
                SummitFoot(run, run.Count - 1) ? PeakOnFoot(run, plan) :
                (plan.Exits[run.Count - 1] - FinalAscentBuilder.KilnCampfireShift - KilnSummitEntry);
            plan.ByType[Biome.BiomeType.Peak] = plan.Peak;
            return plan;
        }

        // Raises every place by the rises of the places below it and its exit by its own too.
        private static void LiftPlan(PlanResult plan, IList<ChainBlock> run)
        {
            // Without any mod rise the plan is left exactly as Plan made it.
            if (FinalAscentModBiomes.AnyRise)
            {
                float gain = 0.0f;
                for (int at = 0; at < run.Count; at++)
                {
                    // A place's rise lifts its own exit and everything after it. With rises of 0,
                    // 5 and 3, place 2's offset goes up 0 and its exit 5, and place 3's offset
                    // goes up 5 and its exit 8.
                    int rise = FinalAscentModBiomes.RiseFor(FinalAscentModBiomes.PlaceKey(at));
                    plan.Offsets[at].y += gain;
                    plan.Exits[at].y += gain + rise;
                    // The report line notes the lift from earlier places and the place's own rise
                    // separately.
                    if (gain != 0.0f)
                        plan.Lines[at] += " " + gain.ToString("+0;-0", CultureInfo.InvariantCulture) + " higher";
                    if (rise != 0)
                        plan.Lines[at] += " +rise " + rise.ToString("+0;-0", CultureInfo.InvariantCulture);
                    gain += rise;
                }
                // The summit is worked out again, because Plan's summit came from the exits as
                // they were before the lift.
                plan.Peak = PeakAfter(plan, run);
                plan.ByType[Biome.BiomeType.Peak] = plan.Peak;
            }
        }

        private static Vector3 PeakAfter(PlanResult plan, IList<ChainBlock> run)
        {
            // The order of checks differs from Plan's. A foot summit comes first, then every last
            // place other than a Citadel uses its exit, whatever its direction. A last Citadel
            // uses its offset, with its growth added when it has a scale.
            int last = run.Count - 1;
            if (SummitFoot(run, last))
                return PeakOnFoot(run, plan);
            if (run[last].Kind != ChainKind.Citadel)
                return plan.Exits[last] - FinalAscentBuilder.KilnCampfireShift - KilnSummitEntry;
            if (run[last].Scale == 0)
                return plan.Offsets[last];
            return plan.Offsets[last] + FinalAscentGrow.GrowthOf(run[last]);
        }

        // The summit at the foot of the last place: a down dome's summit edge, or the last
        // camp floor's foot edge, both set back by the bridge's foot.
        private static Vector3 PeakOnFoot(IList<ChainBlock> run, PlanResult plan)
        {
            int last = run.Count - 1;
            // A down dome's summit is its solo down summit edge, turned into world space around
            // its pivot at its offset. It is then set back by the bridge foot and sunk by the dome
            // sink.
            if (DownDome(run, last))
                return TurnedWorld(FinalAscentSolo.Of(run[last].Kind).DownSummitEdge, plan.Offsets[last], PivotOf(run[last].Kind))
                    - FinalAscentBuilder.BridgeFoot - new Vector3(0.0f, DownDomeSummitSink(run[last].Kind), 0.0f);
            Vector3 exit = plan.Exits[last];
            // Otherwise the foot lies at the exit's x, below the camp floor by the foot edge's
            // drop and ahead of the exit by its reach.
            float floor = exit.y + CampFloor(run[last].Kind);
            FootEdge(run, last, out float reach, out float drop);
            Vector3 foot = new Vector3(exit.x, floor - drop, exit.z + reach);
            // Shore and Nadir sink 0.3 below the bridge foot; every other kind sinks 4.05.
            float sink = run[last].Kind == ChainKind.Shore || run[last].Kind == ChainKind.Nadir ? 0.3f : 4.05f;
            return foot - FinalAscentBuilder.BridgeFoot - new Vector3(0.0f, sink, 0.0f);
        }

        internal static float DownDomeSummitSink(ChainKind kind)
        {
            // The same 0.3 is returned for every kind; the argument is not read.
            return 0.3f;
        }
    }
}
