/*
 * Builds, places and checks canyon life and growth. It checks a deep-dweller plan and the
 * deep-life meshes, splits the basin floor into a garden band beside the canyon and open floor to
 * measure planting density, puts critter groups on band spots, and scatters growth on the canyon
 * walls. CanyonGrowthOf makes one probe and one GrowthKeep, runs the wall, jut, curtain, floor,
 * pillar and whale passes in that order into a shared CanyonGrowth, can snap it to ground, then
 * counts and times it. GrowWall finds each seat with GrowthSeat, which marches toward solid rock
 * and bisects, and takes its normal from GrowthNormal. The self-tests report through a check(name,
 * passed, detail) callback and keep only the first failure text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentShoreFlat
{
    /// <summary>
    /// Checks every dweller of one plan, clearing a ref flag on failure and filling its paired *At
    /// text only while that text is still empty, so the caller must pass flags as true and texts as
    /// empty. steepest only ever rises through Max, so the caller seeds it. Tube worms are judged
    /// against their hot spring; every other kind is judged against the keep-offs and a run of
    /// sampled poses.
    /// </summary>
    private static void DeepCheckPlan(FinalAscentShoreFlat.Canyon c, FinalAscentShoreFlat.Layout lay,
        List<FinalAscentShoreFlat.DeepDweller> plan, int percent, System.Globalization.CultureInfo inv,
        ref bool purePose, ref bool floorHome, ref bool floorPose, ref bool band,
        ref bool hover, ref bool roam, ref bool keep, ref bool tubes,
        ref string floorAt, ref string bandAt, ref string hoverAt, ref string roamAt,
        ref string keepAt, ref string tubeAt, ref float steepest)
    {
        // Each keep-off gives its centre in x,z and its radius in w, as the gap and far sums below
        // read it.
        List<Vector4> offs = FinalAscentShoreFlat.DeepKeepOffs(lay);
        // Springs are kept in slot order, so a tube worm's Spring value indexes this list.
        List<FinalAscentShoreFlat.CanyonSlot> springs = new List<FinalAscentShoreFlat.CanyonSlot>();
        foreach (FinalAscentShoreFlat.CanyonSlot slot in c.Slots)
            if (slot.Kind == FinalAscentShoreFlat.CanyonSlotKind.HotSpring) springs.Add(slot);
        foreach (FinalAscentShoreFlat.DeepDweller d in plan)
        {
            // Dumbo and Jelly hover; every other kind must keep to the floor.
            bool onFloor = d.Kind != FinalAscentShoreFlat.DeepKind.Dumbo
                && d.Kind != FinalAscentShoreFlat.DeepKind.Jelly;
            // Home must lie on the floor within 0.0001 for every kind, hoverers included.
            if (Mathf.Abs(d.Home.y - FinalAscentShoreFlat.CanyonFloorAt(c, d.Home.x, d.Home.z)) > 0.0001f)
            {
                floorHome = false;
                floorAt = floorAt.Length == 0
                    ? string.Format(inv, "p{0} {1} home {2}", percent, d.Kind,
                        FinalAscentBuilder.Fmt(d.Home)) : floorAt;
            }
            if (d.Kind == FinalAscentShoreFlat.DeepKind.TubeWorm)
            {
                // The clamp keeps the lookup in range for an index that is out of range, so okTube
                // can still report it.
                FinalAscentShoreFlat.CanyonSlot spring =
                    springs[Mathf.Clamp(d.Spring, 0, springs.Count - 1)];
                float dist = new Vector2(d.Home.x - spring.At.x, d.Home.z - spring.At.z).magnitude;
                // A worm passes when its index is in range, it stands 2.29 to 3.86 u from its
                // spring in x,z, and it clears the spring's rocks by 0.49; at 3.9 u it fails.
                bool okTube = d.Spring >= 0 && d.Spring < springs.Count && dist >= 2.29f
                    && dist <= 3.86f
                    && FinalAscentShoreFlat.DeepClearOfRocks(FinalAscentShoreFlat.CanyonSpringRocks(spring),
                        new Vector2(d.Home.x, d.Home.z), 0.49f);
                if (!okTube && tubeAt.Length == 0)
                {
                    tubeAt = string.Format(inv, "p{0} tube {1} at {2:0.##} u from its spring",
                        percent, d.Index, dist);
                }
                // &= means one failing worm clears tubes for the whole plan.
                tubes &= okTube;
            }
            else
            {
                // Eels get 2.2 u more keep radius, and far takes 2.2 back after the 0.7 scale, so
                // an eel's net margin is 0.66 u smaller.
                float keepRadius = d.Range + (d.Kind == FinalAscentShoreFlat.DeepKind.Eel ? 2.2f : 0f);
                foreach (Vector4 off in offs)
                {
                    // Worked: w 10 and Range 5 give far = 10.5 - PuffPoint for most kinds, and 0.7
                    // * 17.2 - 2.2 = 9.84 - PuffPoint for an eel.
                    float far = 0.7f * (off.w + keepRadius)
                        - (d.Kind == FinalAscentShoreFlat.DeepKind.Eel ? 2.2f : 0f) - FinalAscentShoreFlat.PuffPoint;
                    float gap = new Vector2(d.Home.x - off.x, d.Home.z - off.z).magnitude;
                    if (gap < far)
                    {
                        keep = false;
                        keepAt = keepAt.Length == 0
                            ? string.Format(inv, "p{0} {1} {2} {3:0.##} u from a keep-off of {4:0.#}",
                                percent, d.Kind, d.Index, gap, off.w) : keepAt;
                    }
                }
                // Sample times are fixed at 1000 + 13.7 s + 0.31 Index, so every run tests the
                // same poses, and dwellers are sampled at different moments.
                for (int s = 0; s < FinalAscentShoreFlat.GlowLeast; s++)
                {
                    double time = 1000.0 + 13.7 * s + 0.31 * d.Index;
                    // DeepPose is called twice with the same inputs. purePose needs both results
                    // to match, which catches hidden state or randomness.
                    FinalAscentShoreFlat.DeepPose(c, d, time, out Vector3 pos, out Vector3 dir,
                        out float swim, out float wag);
                    FinalAscentShoreFlat.DeepPose(c, d, time, out Vector3 again, out Vector3 direction,
                        out float sweep, out float sway);
                    // The direction must also be a unit vector within CanyonWeld and lie flat,
                    // with y under 0.0001.
                    purePose &= pos == again && dir == direction && swim == sweep && wag == sway
                        && Mathf.Abs(dir.magnitude - 1f) < FinalAscentShoreFlat.CanyonWeld
                        && Mathf.Abs(dir.y) < 0.0001f;
                    float floorAtPos = FinalAscentShoreFlat.CanyonFloorAt(c, pos.x, pos.z);
                    // Floor kinds must sit on the floor within CanyonWeld at every sample, not
                    // just at home.
                    if (onFloor && Mathf.Abs(pos.y - floorAtPos) > FinalAscentShoreFlat.CanyonWeld)
                    {
                        floorPose = false;
                        floorAt = floorAt.Length == 0
                            ? string.Format(inv, "p{0} {1} pose {2:0.###} off the floor",
                                percent, d.Kind, pos.y - floorAtPos) : floorAt;
                    }
                    if (!onFloor)
                    {
                        float above = pos.y - floorAtPos;
                        // A hoverer may drift 0.3 u, or 0.48 u for a jelly, past its Lift, plus
                        // PuffPoint, and never below 0.6 u. Lift 2 on a jelly allows 1.52 -
                        // PuffPoint to 2.48 + PuffPoint.
                        float under = (d.Kind == FinalAscentShoreFlat.DeepKind.Jelly ? 1.6f : 1f) * 0.3f;
                        if (above < d.Lift - under - FinalAscentShoreFlat.PuffPoint
                            || above > d.Lift + under + FinalAscentShoreFlat.PuffPoint || above < 0.6f)
                        {
                            hover = false;
                            hoverAt = hoverAt.Length == 0
                                ? string.Format(inv, "p{0} {1} {2:0.##} over the floor (lift {3:0.##})",
                                    percent, d.Kind, above, d.Lift) : hoverAt;
                        }
                    }
                    // Every sampled position, hoverers included, must pass DeepOnFloor with 14.
                    if (!FinalAscentShoreFlat.DeepOnFloor(c, pos.x, pos.z, 14f))
                    {
                        band = false;
                        bandAt = bandAt.Length == 0
                            ? string.Format(inv, "p{0} {1} at {2}", percent, d.Kind,
                                FinalAscentBuilder.Fmt(pos)) : bandAt;
                    }
                    // Each pose must stay within Range plus PuffPoint of home in x,z.
                    float dist = new Vector2(pos.x - d.Home.x, pos.z - d.Home.z).magnitude;
                    if (dist > d.Range + FinalAscentShoreFlat.PuffPoint)
                    {
                        roam = false;
                        roamAt = roamAt.Length == 0
                            ? string.Format(inv, "p{0} {1} {2:0.##} u from home (range {3:0.##})",
                                percent, d.Kind, dist, d.Range) : roamAt;
                    }
                    // Slope is gathered only for floor kinds other than Tripod, at every sampled
                    // position.
                    if (onFloor && d.Kind != FinalAscentShoreFlat.DeepKind.Tripod)
                        steepest = Mathf.Max(steepest, FinalAscentShoreFlat.DeepSlope(c, pos.x, pos.z));
                }
            }
        }
    }

    /// <summary>
    /// Builds the raw mesh of each of the 7 look kinds, casting 0 to 6 to the enum, and reports one
    /// check covering all of them.
    /// </summary>
    private static void DeepMeshSelfTest(Action<string, bool, string> check,
        System.Globalization.CultureInfo inv)
    {
        bool shaped = true;
        string wrong = "";
        int most = 0;
        for (int kind = 0; kind < 7; kind++)
        {
            FinalAscentDeepLook.Kind look = (FinalAscentDeepLook.Kind)kind;
            FinalAscentSeaLife.Builder shape = FinalAscentDeepLook.Raw(look);
            // A mesh passes when V is not empty, T's length is a multiple of 3, V, C and W have
            // equal length, and V has at most 2000 entries.
            bool valid = shape.V.Count > 0 && shape.T.Count % 3 == 0
                && shape.V.Count == shape.C.Count && shape.V.Count == shape.W.Count
                && shape.V.Count <= 2000;
            float lowest = float.PositiveInfinity;
            // Every entry of T must index into V.
            foreach (int index in shape.T) valid &= index >= 0 && index < shape.V.Count;
            for (int i = 0; i < shape.V.Count; i++)
            {
                Vector3 p = shape.V[i];
                Vector2 uv = shape.W[i];
                // A NaN anywhere makes the sum NaN, so one test covers all five values, and +inf
                // plus -inf also lands there. The infinity test is on the position only.
                valid &= !float.IsNaN(p.x + p.y + p.z + uv.x + uv.y)
                    && !float.IsInfinity(p.x + p.y + p.z);
                lowest = Mathf.Min(lowest, p.y);
            }
            // These four kinds stand on the ground, so their lowest vertex must lie within 0.02 of
            // y 0.
            if (look == FinalAscentDeepLook.Kind.Dumbo || look == FinalAscentDeepLook.Kind.Tripod
                || look == FinalAscentDeepLook.Kind.Spider || look == FinalAscentDeepLook.Kind.Tube)
            {
                valid &= lowest > -0.02f && lowest < 0.02f;
            }
            most = Mathf.Max(most, shape.V.Count);
            // Only the first failing kind is described. The result still needs every kind to pass.
            if (!valid && wrong.Length == 0)
            {
                wrong = string.Format(inv, "{0}: {1} vertices, {2} indices, lowest y {3:0.###}",
                    look, shape.V.Count, shape.T.Count, lowest);
            }
            shaped &= valid;
        }
        check(
            "canyon deep life: meshes valid, low poly, ground kinds stand on y 0",
            shaped,
            wrong.Length > 0 ? wrong : string.Format(inv, "{0} kinds, at most {1} vertices", 7, most));
    }

    /// <summary>1 in the garden band's belt, 0 on the lead-in's open floor, -1 clear of both.</summary>
    internal static int GardenZone(Layout lay, float x, float z)
    {
        // Points past |x| 140, before CanyonXEnd, or within 20 u of BasinEnd are outside both
        // zones.
        if (Mathf.Abs(x) > 140f || z < CanyonXEnd || z > lay.BasinEnd - 20f) return -1;
        Canyon c = lay.Canyon;
        // Without a canyon, or when z lies more than half the width plus CanyonLeadMax plus 4 from
        // Zc, the point is open floor and its CanyonD is never read. Width 40 puts that limit at
        // 24 + CanyonLeadMax.
        if (c == null || Mathf.Abs(z - c.Zc) > 0.5f * c.Width + CanyonLeadMax + 3f + 1f) return 0;
        float d = CanyonD(c, x, z);
        // A CanyonD under 3 matches the 3 u margin that CanyonGardenSelfTest enforces for planted
        // spots.
        if (d < 3f) return -1;
        return d < CanyonLead(c, x, z) ? 1 : 0;
    }

    /// <summary>
    /// Measures band and open-floor area on a 4 u grid and counts the spots of each of four kinds
    /// that fall in each zone.
    /// </summary>
    internal static GardenStats GardenStatsOf(Layout lay)
    {
        GardenStats st = new GardenStats();
        // Spots in zone -1 add to neither count.
        void Count(int kind, List<FloorSpot> list)
        {
            foreach (FloorSpot s in list)
            {
                int z = GardenZone(lay, s.X, s.Z);
                st.Band[kind] += z == 1 ? 1 : 0;
                st.Flats[kind] += z == 0 ? 1 : 0;
            }
        }
        float z0 = CanyonXEnd, zMax = lay.BasinEnd - 20f;
        // 70 columns of 4 u span x from -140 to 140, the width GardenZone accepts.
        int cols = Mathf.FloorToInt(70f);
        Canyon c = lay.Canyon;
        // Rows start 2 u in, so each z is the centre of a 4 u row.
        for (float z = z0 + 2f; z < zMax; z += 4f)
        {
            if (c == null || Mathf.Abs(z - c.Zc) > 0.5f * c.Width + CanyonLeadMax + 3f + 1f)
            {
                // One such row adds 70 * 16 = 1120 u2.
                st.AreaFlats += cols * 4f * 4f;    // whole row on flat floor: no band to plant
                continue;
            }
            for (int i = 0; i < cols; i++)
            {
                // Cell centres run from -138 to 138. Each cell counts as 16 u2.
                int zone = GardenZone(lay, -140f + (i + 0.5f) * 4f, z);
                st.AreaBand += zone == 1 ? 16f : 0f;
                st.AreaFlats += zone == 0 ? 16f : 0f;
            }
        }
        // The kind indexes 0 to 3 are corals, gardens, kelp and meadows, in the order the
        // self-test names them.
        Count(0, lay.Corals);
        Count(1, lay.Gardens);
        Count(2, lay.Kelp);
        Count(3, lay.Meadows);
        return st;
    }

    /// <summary>
    /// Target band count is 2.2 times the open-floor density times the band area, rounded up, and 0
    /// when either area is at most 1 u2. Worked: 10 on 5000 u2 of flats and a 2000 u2 band give
    /// 8.8, so 9. The 2.2 is above the 1.8 ratio the self-test demands.
    /// </summary>
    private static int GardenWant(GardenStats st, int kind)
        => st.AreaFlats > 1f && st.AreaBand > 1f
            ? Mathf.CeilToInt(2.2f * st.Flats[kind] / st.AreaFlats * st.AreaBand) : 0;

    /// <summary>
    /// Draws one band point from four rolls of one seed and returns false, leaving p at zero, when
    /// the draw misses the allowed span.
    /// </summary>
    private static bool GardenPoint(Layout lay, uint roll, float least, out Vector2 p)
    {
        Canyon c = lay.Canyon;
        p = Vector2.zero;
        // Three draws in four land between -96 and GardenFocus; the rest spread over the full
        // ±140.
        float x = FinalAscentSummitScree.Roll(roll, 1) < 0.75f
            ? Mathf.Lerp(-96f, GardenFocus, FinalAscentSummitScree.Roll(roll, 2))
            : Mathf.Lerp(-140f, 140f, FinalAscentSummitScree.Roll(roll, 2));
        int sideI = FinalAscentSummitScree.Roll(roll, 3) < 0.5f ? 0 : 1;
        float lead = CanyonLead(c, x, sideI == 0 ? c.Zn : c.Zf);
        // The power under 1 lifts w, so off leans toward 0. A roll of 0.5 gives w of about 0.665
        // and off = 0.335 * lead.
        float w = Mathf.Pow(FinalAscentSummitScree.Roll(roll, 4), 0.58823526f);
        float off = lead * (1f - w);
        // Points nearer than least, or within 0.5 u of the lead's far end, are rejected.
        if (off < least || off >= lead - 0.5f) return false;
        // Both coordinates are snapped with Round16 after the wall z is found at the offset.
        p = new Vector2(FinalAscentGrow.Round16(x), FinalAscentGrow.Round16(CanyonWallZ(c, sideI, x, off)));
        return true;
    }

    internal static float CanyonKelpLean(Layout lay, float x, float z)
    {
        float t = CanyonLeadShare(lay, x, z);
        // Off the lead-in the lean is 0. Otherwise it grows with the square root of the share: t
        // 0.25 gives 8 * FlowDir.
        return t > 0f ? lay.Canyon.FlowDir * 16f * Mathf.Sqrt(t) : 0f;
    }

    /// <summary>
    /// Turns band spots into critter groups, taking gardens, then meadows, then corals, up to 24
    /// groups in all.
    /// </summary>
    private static void CanyonGardenCritters(Layout lay, List<CritterGroup> plan, uint seed)
    {
        if (lay.Canyon == null) return;
        CritterKind[] rockKinds = { CritterKind.Crab, CritterKind.Duster, CritterKind.Snail };
        CritterKind[] patchKinds = { CritterKind.Hermit, CritterKind.Cucumber };
        int made = 0, rock = 0, patch = 0;
        void Add(FloorSpot one, bool isRock)
        {
            // The cap is shared by all three lists, so gardens come first. A spot also needs zone
            // 1 and a CanyonD of at least 14.
            if (made >= 24 || GardenZone(lay, one.X, one.Z) != 1 || CanyonD(lay.Canyon, one.X, one.Z) < 14f) return;
            // Each role cycles its kinds, so rocks go Crab, Duster, Snail, Crab. The counters move
            // only for accepted spots.
            CritterKind kind = isRock ? rockKinds[rock++ % rockKinds.Length]
                : patchKinds[patch++ % patchKinds.Length];
            // made numbers each group from 4096 upward under one derived seed.
            CritterGroup g = Group(plan, seed ^ 27213u, kind, 4096 + made);
            g.Home = isRock ? CritterHome.Garden : CritterHome.Patch;
            g.X = one.X;
            g.Z = one.Z;
            g.AR = one.R;
            if (isRock)
            {
                g.AX = one.X;
                g.AZ = one.Z;
                // Rock groups also keep an anchor at the spot and reach past its radius by
                // CritterFootFar + 2. Patch groups reach only 3 u past it.
                g.Reach = one.R + CritterFootFar + 2f;
            }
            else
            {
                g.Reach = one.R + 3f;
            }
            ++made;
        }
        foreach (FloorSpot s in lay.Gardens) Add(s, true);
        foreach (FloorSpot s in lay.Meadows) Add(s, false);
        // Corals are placed as rock groups, like gardens.
        for (int i = 0; i < lay.Corals.Count; i++) Add(lay.Corals[i], true);
    }

    /// <summary>
    /// Builds seven layouts, four at CanyonFromPercent with different seeds and then 200, 300 and
    /// 500, and reports three checks from the pooled results.
    /// </summary>
    private static void CanyonGardenSelfTest(Action<string, bool, string> check)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        float bandTotal = 0f, flatTotal = 0f;
        int[] bandBy = new int[4], flatBy = new int[4];
        bool edge = true, kelpRight = true, groupsOn = true, countOk = true;
        int kelpsSeen = 0, forestsSeen = 0;
        string worst = null;
        int[] percents = { CanyonFromPercent, CanyonFromPercent, CanyonFromPercent, CanyonFromPercent, 200, 300, 500 };
        for (int i = 0; i < percents.Length; i++)
        {
            // Layout i uses seed 6966528 + 3571 i.
            Layout lay = CanyonTestLayout(percents[i], 6966528u + (uint)i * 3571u);
            Canyon c = lay.Canyon;
            void Edge(string what, float x, float z, float r)
            {
                float d = CanyonD(c, x, z);
                // A spot must keep 3 u plus its radius of CanyonD, less CanyonWeld of slack. worst
                // keeps the first offender.
                if (d < 3f + r - CanyonWeld)
                {
                    edge = false;
                    worst = worst ?? string.Format(inv, "{0} at {1:0.#},{2:0.#} d {3:0.##} r {4:0.##}",
                        what, x, z, d, r);
                }
            }
            if (i == 0)
            {
                // Layout 0 is rebuilt from the same seed to prove the plan repeats: equal print
                // and equal kelp and meadow counts.
                Layout again = CanyonTestLayout(percents[i], 6966528u);
                groupsOn &= PrintOf(lay) == PrintOf(again)
                    && again.Kelp.Count == lay.Kelp.Count && again.Meadows.Count == lay.Meadows.Count;
            }
            GardenStats st = GardenStatsOf(lay);
            bandTotal += st.AreaBand;
            flatTotal += st.AreaFlats;
            // Counts and areas are summed over all seven layouts, so the density ratio is pooled,
            // not judged per layout.
            for (int kind = 0; kind < 4; kind++)
            {
                bandBy[kind] += st.Band[kind];
                flatBy[kind] += st.Flats[kind];
            }
            foreach (FloorSpot s in lay.Corals) Edge("coral head", s.X, s.Z, s.R);
            foreach (FloorSpot s in lay.Gardens) Edge("rock garden", s.X, s.Z, s.R);
            foreach (FloorSpot s in lay.Meadows) Edge("meadow centre", s.X, s.Z, 0f);
            foreach (FloorSpot s in lay.Kelp)
            {
                Edge("kelp forest centre", s.X, s.Z, 0f);
                foreach (KelpClump clump in KelpClumpsOf(lay, s))
                {
                    Edge("kelp clump", clump.X, clump.Z, 0f);
                    kelpsSeen++;
                    float lean = CanyonKelpLean(lay, clump.X, clump.Z);
                    float sh = CanyonLeadShare(lay, clump.X, clump.Z);
                    // On the lead-in the lean must share FlowDir's sign and stay within 16. Off
                    // it, it must be exactly 0.
                    kelpRight &= sh > 0f
                        ? Mathf.Sign(lean) == c.FlowDir && Mathf.Abs(lean) <= 16.001f : lean == 0f;
                }
            }
            // At least one garden or patch group must stand in the band across all layouts.
            foreach (CritterGroup g in CrittersOf(lay))
                if ((g.Home == CritterHome.Garden || g.Home == CritterHome.Patch)
                    && GardenZone(lay, g.X, g.Z) == 1) forestsSeen++;
            // Reef cap is max(1, round(4 * percent / 100)) + 3: 23 at 500 and 11 at 200.
            countOk &= lay.Reefs.Count <= Mathf.Max(1, Mathf.RoundToInt(4f * percents[i] / 100f)) + 3;
        }
        check("canyon garden: plan repeats, nothing within 3 u of the lip "
                + "(heads and rocks by their radius, kelp clumps, meadow centres)",
            groupsOn & edge, worst ?? string.Format(inv,
                "{0} kelp clumps checked", kelpsSeen));
        string[] names = { "coral heads", "rock gardens", "kelp forests", "meadows" };
        bool bar = true;
        var bits = new List<string>();
        for (int kind = 0; kind < 4; kind++)
        {
            // Densities are counts over area, with Max(1, …) guarding empty areas. A kind missing
            // from the flats scores ratio 0 and fails the bar.
            float flat = flatBy[kind] / Mathf.Max(1f, flatTotal);
            float band = bandBy[kind] / Mathf.Max(1f, bandTotal);
            float ratio = flat > 0f ? band / flat : 0f;
            bar &= ratio >= 1.8f;
            bits.Add(string.Format(inv, "{0} {1:0.00}x ({2} on {3:0} u2)",
                names[kind], ratio, bandBy[kind], bandTotal));
        }
        check("canyon garden: the lead-in band holds at least 1.8x the open floor's density per kind",
            bar, string.Join(", ", bits));
        check("canyon garden: kelp on the lead-in leans with the current, critter groups on the band, "
                + "reef count capped", kelpRight & countOk && forestsSeen > 0,
            string.Format(inv, "{0} critter groups on the band in {1} layouts", forestsSeen, percents.Length));
    }

    internal static int GrowthTileOf(float x, float z)
    {
        // Tiles are 80 u square, counted from x = -200 and from FrontZ: x 30 gives (230 / 80) =
        // 2.875, so tx 2.
        int tx = Mathf.FloorToInt((x + 200f) / 80f);
        int tz = Mathf.FloorToInt((z - FinalAscentShoreFlat.FrontZ) / 80f);
        // Packing stays unique while tz lies within 0 to 4095.
        return tx * 4096 + tz;
    }

    /// <summary>
    /// v must stay within 0 to 7 to round-trip: kind 3 with v 5 gives 29, and 29 / 8 = 3, 29 % 8 =
    /// 5.
    /// </summary>
    internal static int KitCode(FinalAscentShoreFlat.CoralKind kind, int v)
        => (int)kind * 8 + v;

    internal static FinalAscentShoreFlat.CoralKind KitKind(int code)
        => (FinalAscentShoreFlat.CoralKind)(code / 8);

    internal static int KitVariant(int code) => code % 8;

    internal static bool GrowthKit(FinalAscentShoreFlat.GrowthKind kind)
        => kind == FinalAscentShoreFlat.GrowthKind.Fan
            || kind == FinalAscentShoreFlat.GrowthKind.PaleCoral
            || kind == FinalAscentShoreFlat.GrowthKind.Crown;

    /// <summary>
    /// Returns an empty result when there is no layout or canyon. Otherwise the passes run in a
    /// fixed order on shared state, and ground snapping happens only when ground is given.
    /// </summary>
    internal static FinalAscentShoreFlat.CanyonGrowth CanyonGrowthOf(FinalAscentShoreFlat.Layout lay,
        FinalAscentShoreFlat.GrowthGround ground = null)
    {
        FinalAscentShoreFlat.CanyonGrowth g = new FinalAscentShoreFlat.CanyonGrowth();
        FinalAscentShoreFlat.Canyon c = lay != null ? lay.Canyon : null;
        if (c == null) return g;
        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
        FinalAscentShoreFlat.CanyonProbe p = FinalAscentShoreFlat.CanyonFullProbe(c);
        // keep is shared by the wall, jut, floor and whale passes. Curtains and pillars do not
        // take it.
        FinalAscentShoreFlat.GrowthKeep keep = new FinalAscentShoreFlat.GrowthKeep(c);
        for (int wall = 0; wall < 2; wall++) FinalAscentShoreFlat.GrowWall(c, p, keep, wall, g);
        FinalAscentShoreFlat.GrowJuts(c, p, keep, g);
        FinalAscentShoreFlat.GrowCurtains(c, p, g);
        FinalAscentShoreFlat.GrowFloor(c, p, keep, g);
        FinalAscentShoreFlat.GrowPillars(c, g);
        FinalAscentShoreFlat.GrowWhaleAndHull(c, keep, g);
        if (ground != null) FinalAscentShoreFlat.GrowthSnap(c, g, ground);
        g.Count();
        // Ms covers the whole build, including the snap and Count.
        g.Ms = sw.ElapsedMilliseconds;
        return g;
    }

    /// <summary>
    /// Rejects a point within 3 u in x,z (9 is 3 squared) of a rope foot while its y lies between
    /// the foot minus 1 and the rope top plus 1.
    /// </summary>
    internal static bool GrowthOffRopes(FinalAscentShoreFlat.Canyon c, Vector3 q)
    {
        foreach (FinalAscentShoreFlat.CanyonRope r in c.Ropes)
        {
            if (q.y < r.Foot.y - 1f || q.y > r.TopY + 1f) continue;
            float dx = q.x - r.Foot.x, dz = q.z - r.Foot.z;
            if (dx * dx + dz * dz < 9f) return false;
        }
        return true;
    }

    internal static bool GrowthOnLedge(FinalAscentShoreFlat.Canyon c, Vector3 q, float pad = 0f)
    {
        // A jut seat counts as a ledge, with 3 u plus pad of slack.
        if (CanyonOnJutSeat(c, q, 3f + pad)) return true;
        foreach (FinalAscentShoreFlat.CanyonLedge l in c.Ledges)
        {
            if (q.x < l.X0 - 1f - pad || q.x > l.X1 + 1f + pad) continue;
            // The point must sit inside the ledge's x span and between its underside and porch
            // top, each widened by 1 or 0.5 plus pad.
            if (q.y < l.Top - l.Thick - 0.5f - pad || q.y > l.Top + l.Porch + pad) continue;
            // face is the wall's CanyonFaceD at this height less the point's CanyonD. The ledge
            // claims points from PorchIn + 1 on one side to Reach + 1.5 on the other.
            float face = CanyonFaceD(c, q.x, q.y) - CanyonD(c, q.x, q.z);
            if (face > -l.PorchIn - 1f - pad && face < l.Reach + 1.5f + pad) return true;
        }
        return false;
    }

    internal static bool GrowthOnSpire(FinalAscentShoreFlat.Canyon c, Vector3 q)
    {
        // A spire claims points below its tip plus R0 and within R0 + 1.5 of its foot in x,z.
        foreach (FinalAscentShoreFlat.CanyonSpire s in c.Spires)
            if (q.y < s.Foot.y + s.Height + s.R0 && Near(q.x, q.z, s.Foot.x, s.Foot.z, s.R0 + 1.5f)) return true;
        return false;
    }

    internal static bool GrowthInBell(FinalAscentShoreFlat.Canyon c, Vector3 q)
    {
        foreach (FinalAscentShoreFlat.CanyonBell b in c.Bells)
        {
            float dx = q.x - b.C.x, dz = q.z - b.C.z;
            // A bell claims points within Outer + 1 of its centre in x,z, from Y0 - 3 up to
            // OuterDome + Outer + 1.
            if (dx * dx + dz * dz < (b.Outer + 1f) * (b.Outer + 1f)
                && q.y > b.Y0 - 3f && q.y < b.OuterDome + b.Outer + 1f) return true;
        }
        return false;
    }

    /// fades the growth out between |x| 110 and 150.
    internal static float GrowthFadeAt(float x)
        => 1f - FinalAscentExitLip.Smooth((Mathf.Abs(x) - 110f) / 40f);

    /// <summary>
    /// Starts on the wall face at (x, y), backs out along the face normal by start, and needs open
    /// water there. It then steps toward the rock until it meets solid and bisects to the surface.
    /// It fails if the start is solid or nothing is hit.
    /// </summary>
    private static bool GrowthSeat(FinalAscentShoreFlat.CanyonProbe p, int wall, float x, float y,
        out Vector3 at, out Vector3 normal)
    {
        Canyon c = p.C;
        FinalAscentShoreFlat.CanyonFaceAt(c, wall, x, y, out Vector3 f, out Vector3 n);
        at = f;
        normal = n;
        float start = 13f;
        // Juts on this wall that cover x and y push the start out to Base + 1.35 Reach + 1, so the
        // march begins outside them. Base 2 with Reach 10 gives 16.5; Reach 6 gives 11.1, so the
        // start stays at 13.
        foreach (CanyonJut j in c.Juts)
            if (j.Wall == wall && Mathf.Abs(x - j.X) < j.Half + 2f
                && y > j.Top - j.Low && y < j.Top + j.High)
                start = Mathf.Max(start, j.Base + 1.35f * j.Reach + 1f);
        Vector3 mid = f + n * start;
        if (FinalAscentShoreFlat.CanyonSolid(p, mid.x, mid.y, mid.z) > 0f) return false;
        Vector3 b = mid;
        bool blocked = false;
        // t only counts steps: each 0.5 u, up to start + 9, so 44 steps over 22 u when start is
        // 13.
        for (float t = 0.5f; t <= start + 9f; t += 0.5f)
        {
            b = mid - n * 0.5f;
            if (FinalAscentShoreFlat.CanyonSolid(p, b.x, b.y, b.z) > 0f) { blocked = true; break; }
            mid = b;
        }
        if (!blocked) return false;
        // Seven halvings shrink the 0.5 u bracket to about 0.004 u.
        for (int i = 0; i < 7; i++)
        {
            Vector3 m = 0.5f * (mid + b);
            if (FinalAscentShoreFlat.CanyonSolid(p, m.x, m.y, m.z) > 0f) b = m; else mid = m;
        }
        at = 0.5f * (mid + b);
        normal = GrowthNormal(p, at);
        return true;
    }

    private static Vector3 GrowthNormal(FinalAscentShoreFlat.CanyonProbe p, Vector3 q)
    {
        // Central differences 0.25 u apart point away from rising CanyonSolid, so the normal faces
        // open water.
        Vector3 n = new Vector3(
            FinalAscentShoreFlat.CanyonSolid(p, q.x - 0.25f, q.y, q.z) -
            FinalAscentShoreFlat.CanyonSolid(p, q.x + 0.25f, q.y, q.z),
            FinalAscentShoreFlat.CanyonSolid(p, q.x, q.y - 0.25f, q.z) -
            FinalAscentShoreFlat.CanyonSolid(p, q.x, q.y + 0.25f, q.z),
            FinalAscentShoreFlat.CanyonSolid(p, q.x, q.y, q.z - 0.25f) -
            FinalAscentShoreFlat.CanyonSolid(p, q.x, q.y, q.z + 0.25f));
        // With no usable gradient the normal falls back to straight up.
        return n.sqrMagnitude > 1e-8f ? n.normalized : Vector3.up;
    }

    internal static bool GrowthOpenFloor(FinalAscentShoreFlat.Canyon c, float x, float z)
        => FinalAscentShoreFlat.CanyonD(c, x, z) < -42f;

    private static bool GrowthGroundAt(FinalAscentShoreFlat.CanyonProbe p, float x, float z,
        out Vector3 at, out Vector3 normal)
    {
        Canyon c = p.C;
        float floor = FinalAscentShoreFlat.CanyonFloorAt(c, x, z);
        // Open floor is read from the height field directly, without probing.
        if (FinalAscentShoreFlat.GrowthOpenFloor(c, x, z))
        {
            at = new Vector3(x, floor, z);
            float gx = FinalAscentShoreFlat.CanyonFloorAt(c, x + 0.5f, z) -
                FinalAscentShoreFlat.CanyonFloorAt(c, x - 0.5f, z);
            float gz = FinalAscentShoreFlat.CanyonFloorAt(c, x, z + 0.5f) -
                FinalAscentShoreFlat.CanyonFloorAt(c, x, z - 0.5f);
            // The samples are 1 u apart, so (-gx, 1, -gz) is the surface normal: a floor rising
            // 0.2 per u in x gives (-0.2, 1, 0) before normalising.
            normal = new Vector3(-gx, 1f, -gz).normalized;
            return true;
        }
        // Elsewhere the probe scans from 14 u above to 4 u below the floor height in 0.5 u steps.
        float top = floor + 14f, bottom = floor - 4f;
        at = new Vector3(x, floor, z);
        normal = Vector3.up;
        // A solid top means the column starts inside rock, so it fails with at on the floor and up
        // as the normal.
        if (FinalAscentShoreFlat.CanyonSolid(p, x, top, z) > 0f) return false;
        bool bracketed = false;
        for (float y = top - 0.5f; y >= bottom; y -= 0.5f)
        {
            if (FinalAscentShoreFlat.CanyonSolid(p, x, y, z) > 0f)
            {
                bottom = y;
                top = y + 0.5f;
                bracketed = true;
                break;
            }
        }
        if (!bracketed) return false;
        // Seven bisections narrow the first solid step to about 0.004 u.
        for (int i = 0; i < 7; i++)
        {
            float my = 0.5f * (top + bottom);
            if (FinalAscentShoreFlat.CanyonSolid(p, x, my, z) > 0f) bottom = my; else top = my;
        }
        at = new Vector3(x, 0.5f * (top + bottom), z);
        normal = GrowthNormal(p, at);
        return true;
    }

    private static Vector3 Across(Vector3 up, Vector3 hint)
    {
        // Removes the part of the hint along up, leaving a direction flat to the surface.
        Vector3 f = hint - up * Vector3.Dot(hint, up);
        // When the hint is almost parallel to up, the right axis is projected instead.
        if (f.sqrMagnitude < 1e-4f) f = Vector3.right - up * up.x;
        return f.normalized;
    }

    private static void AddGrowth(FinalAscentShoreFlat.CanyonGrowth g, FinalAscentShoreFlat.GrowthKind kind,
        Vector3 surface, Vector3 n, Vector3 up, Vector3 fwdHint, float scale, int look, int variant,
        bool wall, float sink, int on = -1)
    {
        // up is normalised before the sink, so sink is measured in world units along it.
        up = up.normalized;
        // Growth is sunk into the surface by sink along up, then snapped with R16v. Tile is taken
        // from that snapped point.
        Vector3 at = FinalAscentShoreFlat.R16v(surface - up * sink);
        g.Items.Add(new FinalAscentShoreFlat.Growth
        {
            Kind = kind, At = at, N = n.normalized, Up = up,
            Fwd = Across(up, fwdHint), Scale = Mathf.Round(scale * 16f) / 16f,
            Sink = sink, Look = look, Variant = variant, Wall = wall, On = on,
            Tile = FinalAscentShoreFlat.GrowthTileOf(at.x, at.z)
        });
    }

    internal static Vector3 Heading(float roll)
    {
        // Returns the flat unit heading at angle 2π · roll: a roll of 0.25 points along +z.
        FinalAscentCoralKit.Trig(2.0 * Math.PI * roll, out double s, out double c);
        return new Vector3((float)c, 0f, (float)s);
    }

    private static void GrowWall(FinalAscentShoreFlat.Canyon c, FinalAscentShoreFlat.CanyonProbe p,
        FinalAscentShoreFlat.GrowthKeep keep, int wall, FinalAscentShoreFlat.CanyonGrowth g)
    {
        // Each wall has its own stream, and each cell's draws come from its column and row
        // numbers.
        uint stream = FinalAscentSummitScree.Mix(c.Seed, 27153u, (uint)wall);
        float top = c.LipY - 2.2f;
        float bottom = c.FloorBottom + 16f + 2f;
        int col = 0;
        // The grid has 3.6 u cells from x -150 to 150 and from 2.2 u under the lip down to
        // FloorBottom + 18. Each point is jittered by 2.88 times a roll on each axis.
        for (float at = -150f; at < 150f; at += 3.6f)
        {
            int row = 0;
            for (float y = top; y > bottom; y -= 3.6f)
            {
                uint q = FinalAscentSummitScree.Mix(stream, (uint)col, (uint)row);
                float x = at + 2.88f * FinalAscentSummitScree.Roll(q, 1);
                float yy = y - 2.88f * FinalAscentSummitScree.Roll(q, 2);
                // Cells are kept when roll 3 is at most 0.76 times the fade, so growth thins
                // toward |x| 150.
                if (FinalAscentSummitScree.Roll(q, 3) > 0.76f * GrowthFadeAt(x))
                {
                    // row must advance before every continue, or later cells in the column would
                    // reuse earlier seeds.
                    row++;
                    continue;
                }
                // Jittered points below the bottom, or whose 2 u box CalmHit reports, are skipped.
                if (yy < bottom || FinalAscentShoreFlat.CalmHit(c, wall, x - 1f, x + 1f, yy - 1f, yy + 1f))
                {
                    row++;
                    continue;
                }
                CanyonChain ch = c.Chain;
                // Points within 3.2 u in x of the chain on this wall, and above 8 u under its
                // depth, are left bare.
                if (ch != null && ch.Wall == wall && Mathf.Abs(x - ch.X) < 3.2f
                    && yy > YOf(ch.Depth) - 8f)
                {
                    row++;
                    continue;
                }
                // The seat must exist, its normal must not turn more than a little against
                // CanyonOutAt (dot no lower than -0.25), and it must avoid ledges (0.6 pad),
                // ropes, bells, mouths and spires.
                if (!GrowthSeat(p, wall, x, yy, out Vector3 seat, out Vector3 n)
                    || Vector3.Dot(n, FinalAscentShoreFlat.CanyonOutAt(c, seat.x, seat.z)) < -0.25f
                    || GrowthOnLedge(c, seat, 0.6f)
                    || !GrowthOffRopes(c, seat)
                    || GrowthInBell(c, seat)
                    || NearAny(keep.Mouths, seat)
                    || GrowthOnSpire(c, seat))
                {
                    row++;
                    continue;
                }
                // dim is 0 at the lip and 1 at the floor bottom: lip 0, bottom -100 and seat -25
                // give 0.25.
                float dim = Mathf.Clamp01((c.LipY - seat.y) / (c.LipY - c.FloorBottom));
                FinalAscentShoreFlat.GrowthKind kind = WallKind(c, seat, dim, FinalAscentSummitScree.Roll(q, 4));
                // Overhangs whose normal's y is below -0.55 take only Glow or Crust.
                if (n.y < -0.55f && kind != FinalAscentShoreFlat.GrowthKind.Glow
                    && kind != FinalAscentShoreFlat.GrowthKind.Crust)
                {
                    row++;
                    continue;
                }
                // Wall growth is added with wall true and -1 for its last argument.
                GrowOne(c, g, kind, seat, n, dim, q, true, -1);
                row++;
            }
            ++col;
        }
    }
}
