/*
 * Builds signed density values for a canyon: positive values are solid rock and negative values
 * are open space, combined with max for added features and min for carved ones. CanyonProbeOf runs
 * first. It gathers the canyon features whose bounds meet an area. CanyonColumn then caches values
 * for one (x, z) column. CanyonRock and CanyonHoleRho use that column and the probe to find the
 * density at a height y. The wall shape starts from the signed wall distance. Noise relief is
 * added and weakened inside calm zones, then the code joins boulders, spires, ledges, juts and
 * arches, carves porches, seats and rope shafts, and clips the result between the floor and the
 * column top.
 */
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentShoreFlat
{
    /// <summary>
    /// h is height below the ledge top and v is the inward offset from the leaned wall (lean minus
    /// D). The result is capped by h, so nothing rises above the top. For v &gt;= 0 the underside
    /// drop falls off as lip*fall^1.5 toward the reach; for v &lt; 0 it keeps growing with -v, so
    /// the ledge blends into the wall. The slab and the end-tapered body are joined by a smooth
    /// minimum with k = 1.5.
    /// </summary>
    private static float CanyonLedgeRho(Canyon c, CanyonLedge l, float x, float h, float v)
    {
        uint seed = CanyonLedgeSeed(c, l);
        float reach = CanyonLedgeReach(c, l, x);
        float endDist = Mathf.Min(x - l.X0, l.X1 - x);
        float depth = Mathf.Clamp01(v / reach);
        float lip = 4.5f * FinalAscentExitLip.Smooth((FinalAscentSummitScree.Noise(x / 4.3f, 1.1f, seed ^ 3u) - 0.3f) / 0.4f) + l.Thick - 4.2f;
        float fall = 1f - depth;
        float drop = v >= 0f ? lip * fall * Mathf.Sqrt(fall) : lip - v;
        drop += 2.5f * FinalAscentExitLip.Smooth((FinalAscentSummitScree.Noise(x / 3.1f, v / CaveTubeMax, seed ^ 4u) - 0.45f) / 0.25f) * (1f - 0.5f * depth);
        float slab = 4.2f + drop * (0.35f + 0.65f * FinalAscentExitLip.Smooth(endDist / 5f)) - h;
        float taper = FinalAscentExitLip.Smooth((v - 2.5f) / 4f);
        float nearEnd = x - l.X0 - taper * Mathf.Lerp(0.8f, 1.8f, FinalAscentSummitScree.Roll(seed, 5));
        float farEnd = l.X1 - x - taper * Mathf.Lerp(0.8f, 1.8f, FinalAscentSummitScree.Roll(seed, 6));
        float body = RoundIn(Mathf.Min(nearEnd, farEnd), reach - v - 0.35f * Mathf.Max(0f, h - 2f - 0.5f), 2f);
        return Mathf.Min(h, SMin(slab, body, 1.5f));
    }

    /// <summary>
    /// Returns the clearance of the open space above a ledge, where py is height above the ledge
    /// top. Positive values mean the point is clear; CanyonRock subtracts them from the rock. The
    /// result is capped by py, so at py = 0 the clearance is at most zero.
    /// </summary>
    private static float CanyonPorchClear(Canyon c, CanyonLedge l, float x, float py, float v)
    {
        uint seed = CanyonLedgeSeed(c, l);
        // The ends are widened by 1 unit on each side. This matches the X0 - 1 and X1 + 1 range
        // test in CanyonRock.
        float endDist = Mathf.Min(x - (l.X0 - 1f), l.X1 + 1f - x);
        float height = l.Porch + 0.6f
            + 2f * FinalAscentExitLip.Smooth((FinalAscentSummitScree.Noise(x / 3.1f, 0.6f, seed ^ 7u) - 0.3f) / 0.4f)
            + 0.5f * (1f + FinalAscentExitLip.Signed(x / 1.7f, 2.6f, seed ^ 9u));
        // Except for wreck ledges, the porch is lowered near the ends. Its height is scaled by
        // 0.55 plus 0.45 times a Smooth ramp over end distance.
        if (!l.ForWreck)
        {
            height *= 0.55f + 0.45f * FinalAscentExitLip.Smooth((endDist - 0.5f) / 4.5f);
        }
        float roof = height - py;
        float inward = v + l.PorchIn * (1f + 0.8f * FinalAscentSummitScree.Noise(x / 4.3f, py / 3.1f, seed ^ 8u));
        // Puts a back wall 4 units beyond the ledge reach, so the carved porch does not cut
        // endlessly into the cliff.
        float back = l.Reach + 2.5f + 1.5f - v;
        return Mathf.Min(py, Mathf.Min(RoundIn(endDist, roof, 2.5f), Mathf.Min(RoundIn(inward, roof, 1.5f), back)));
    }

    /// <summary>
    /// Pads the vertical rope segment by 2.8 on every side. The span is Foot.y to TopY plus 2. For
    /// example, Foot.y = 10 and TopY = 30 give a span of 22, a centre at y = 21 and a height of
    /// 27.6.
    /// </summary>
    private static Bounds RopeBox(CanyonRope r)
    {
        float pad = 2.8f;
        float span = r.TopY - r.Foot.y + 2f;
        return new Bounds(r.Foot + Vector3.up * (0.5f * span), new Vector3(2f * pad, span + 2f * pad, 2f * pad));
    }

    private static Bounds CaveBox(CanyonCave cave)
    {
        Bounds box = new Bounds(0.5f * (cave.Min + cave.Max), cave.Max - cave.Min);
        box.Expand(4f);
        return box;
    }

    /// <summary>
    /// The arch ring lies in the y–z plane (see CanyonRock), so its box is thin in x and as wide as
    /// the outer radius, Major + Minor + 2, in y and z.
    /// </summary>
    private static Bounds ArchBox(CanyonArch a)
    {
        float outer = a.Major + a.Minor + 2f;
        return new Bounds(a.Centre, new Vector3(2f * (a.Minor + 2f), 2f * outer, 2f * outer));
    }

    /// <summary>
    /// The hoop is the same torus turned so its ring lies in the x–z plane, which makes its box
    /// thin in y instead.
    /// </summary>
    private static Bounds HoopBox(CanyonArch a)
    {
        float outer = a.Major + a.Minor + 2f;
        return new Bounds(a.Centre, new Vector3(2f * outer, 2f * (a.Minor + 2f), 2f * outer));
    }

    /// <summary>
    /// Tests containment with all six faces inclusive, so a point exactly on a face counts as
    /// inside.
    /// </summary>
    private static bool Inside(Bounds b, float x, float y, float z)
    {
        Vector3 min = b.min;
        Vector3 max = b.max;
        return x >= min.x && x <= max.x && y >= min.y && y <= max.y && z >= min.z && z <= max.z;
    }

    /// <summary>
    /// A null area keeps every feature. Calm zones are copied without any bounds test. Arch and
    /// hoop are kept as flags, because the canyon holds at most one of each. The probe lists are
    /// the only features that CanyonRock and CanyonCaveRho look at, so a feature that is left out
    /// here has no effect on the density.
    /// </summary>
    internal static CanyonProbe CanyonProbeOf(Layout lay, FinalAscentExitLip.Field f, bool[,] hole, Bounds? area)
    {
        bool Meets(Bounds box)
        {
            if (area.HasValue)
            {
                return area.Value.Intersects(box);
            }
            return true;
        }

        Canyon canyon = lay.Canyon;
        CanyonProbe probe = new CanyonProbe { C = canyon, Lay = lay, F = f, Hole = hole };
        foreach (CanyonBoulder boulder in canyon.Boulders)
        {
            if (Meets(BoulderBox(boulder)))
            {
                probe.Boulders.Add(boulder);
            }
        }
        foreach (CanyonSpire spire in canyon.Spires)
        {
            if (Meets(SpireBox(spire)))
            {
                probe.Spires.Add(spire);
            }
        }
        foreach (CanyonBulge bulge in canyon.Bulges)
        {
            if (Meets(BulgeBox(bulge)))
            {
                probe.Bulges.Add(bulge);
            }
        }
        foreach (CanyonLedge ledge in canyon.Ledges)
        {
            if (Meets(LedgeBox(canyon, ledge)))
            {
                probe.Ledges.Add(ledge);
            }
        }
        foreach (CanyonJut jut in canyon.Juts)
        {
            if (Meets(jut.Box))
            {
                probe.Juts.Add(jut);
            }
        }
        foreach (CanyonRope rope in canyon.Ropes)
        {
            if (Meets(RopeBox(rope)))
            {
                probe.Ropes.Add(rope);
            }
        }
        foreach (CanyonCalm calm in canyon.Calm)
        {
            probe.Calm.Add(calm);
        }
        foreach (CanyonCave cave in canyon.Caves)
        {
            if (Meets(CaveBox(cave)))
            {
                probe.Caves.Add(cave);
            }
        }
        probe.Arch = canyon.Arch != null && Meets(ArchBox(canyon.Arch));
        probe.Hoop = canyon.Hoop != null && Meets(HoopBox(canyon.Hoop));
        return probe;
    }

    internal static CanyonCol CanyonColumn(CanyonProbe p, float x, float z)
    {
        Canyon canyon = p.C;
        // D is the signed distance from the canyon wall: D >= 0 takes the floor or lead top, and
        // negative D uses the lip height as the top.
        CanyonCol col = new CanyonCol { X = x, Z = z, D = CanyonD(canyon, x, z), Wall = CanyonWallOf(canyon, z), Lean = CanyonLeanAt(canyon, x) };
        if (col.D >= 0f)
        {
            float floorTop = FloorTerm(p.Lay, x, z, out _);
            float lead = CanyonLead(canyon, x, z);
            // Inside the lead distance the top comes from CanyonLeadY, which gets D, the lead and
            // the floor top. Past the lead the floor term is used directly.
            col.Top = col.D < lead ? CanyonLeadY(canyon, x, z, col.D, lead, floorTop) : floorTop;
        }
        else
        {
            col.Top = canyon.LipY;
        }
        col.Floor = CanyonFloorAt(canyon, x, z);
        col.M = CanyonBlend(col.D);
        // Uses the sampled field when a probe has one and falls back to the analytic Height
        // otherwise.
        col.Field = p.F != null ? FieldAt(p.F, x, z) : Height(p.Lay, x, z);
        return col;
    }

    /// <summary>
    /// kHigh scales the detailed relief and kLow the broad sweeps; a weight of 0 or less skips that
    /// part. CanyonRock passes the calm factors here, so calm zones flatten the wall. The relief is
    /// measured along u = x + z.
    /// </summary>
    internal static float CanyonWallRelief(Canyon c, float x, float y, float z, float kHigh = 1f, float kLow = 1f)
    {
        uint seed = c.Seed;
        float u = x + z;
        float relief = 0f;
        if (kHigh > 0f)
        {
            relief = 3f * (0.6f * FinalAscentExitLip.Signed(x / 13f, y / 11f, seed ^ 1698u) + 0.4f * FinalAscentExitLip.Signed(z / 13f, y / 11f, seed ^ 1699u))
                + 1f * FinalAscentExitLip.Signed(u / 6.5f, y / 5f, seed ^ 1700u);
            float wander = 6f * FinalAscentExitLip.Signed(y / CanyonWanderWave, u / 97f, seed ^ 1701u);
            float gully = 1f - Mathf.Abs(FinalAscentExitLip.Signed((u + wander) / 19f, y / 140f, seed ^ 1697u));
            float groove = 1f - Mathf.Abs(FinalAscentExitLip.Signed((u + 0.4f * wander) / 9.5f, y / 70f, seed ^ 1702u));
            // Subtracts cubed gullies and squared grooves made from ridged noise (1 - |signed|).
            // The wander term bends them along y, so they do not run straight down the wall.
            relief -= 3.5f * gully * gully * gully + 1.2f * groove * groove;
            relief += 5f * FinalAscentExitLip.Smooth((FinalAscentSummitScree.Noise(u / 47f, y / 90f, seed ^ 1703u) - 0.45f) / 0.35f);
            relief += CanyonStrataAt(c, u, y) + CanyonBreaks(seed, u, y) + CanyonScars(seed, u, y);
            relief *= kHigh;
        }
        if (kLow > 0f)
        {
            // depth is 0 at the lip and 1 at FloorBottom. It is clamped, so points above the lip
            // or below the bottom use the end values.
            float depth = Mathf.Clamp01((c.LipY - y) / (c.LipY - c.FloorBottom));
            float sweep = 9f * (0.65f * FinalAscentExitLip.Signed(u / 61f, y / 47f, seed ^ 1713u) + 0.35f * FinalAscentExitLip.Signed(u / 131f, y / 97f, seed ^ 1714u));
            float belly = 7f * depth * FinalAscentExitLip.Signed(u / 89f, 2.3f, seed ^ 1715u);
            // The sweep is faded out within about 20 units below the lip. The belly grows with
            // depth, so broad bulges sit low in the canyon.
            relief += kLow * (sweep * FinalAscentExitLip.Smooth((c.LipY - y) / 20f) + belly);
        }
        // A soft clamp, smooth max then smooth min with k = 3, that keeps the relief near the
        // range -13 to 11 without hard creases.
        return SMin(SMax(relief, -13f, 3f), 11f, 3f);
    }

    /// <summary>
    /// Samples two noises along rotated (u, y) frames. Each is sharpened over a band 0.11 wide
    /// around the value 0.5 and mapped to a step of plus or minus 2, giving stepped breaks in the
    /// wall.
    /// </summary>
    private static float CanyonBreaks(uint s, float u, float y)
    {
        float first = FinalAscentSummitScree.Noise((0.94f * u + 0.34f * y) / TwoLevelMax, (-0.34f * u + 0.94f * y) / 71f, s ^ 1716u);
        float second = FinalAscentSummitScree.Noise((0.5f * u - 0.87f * y) / CanyonBoulderTop, (0.87f * u + 0.5f * y) / 53f, s ^ 1717u);
        return 2f * (2f * FinalAscentExitLip.Smooth((first - 0.5f) / 0.11f + 0.5f) - 1f
            + 2f * FinalAscentExitLip.Smooth((second - 0.5f) / 0.11f + 0.5f) - 1f);
    }

    /// <summary>
    /// Oval dents in a 28 by 22 grid of cells, with at most one per cell. Neighbour cells are
    /// checked only when a neighbour's scar can reach this point. A centre lies at most 0.8*28 =
    /// 22.4 into its cell and its radius is up to 12, so it reaches 34.4, which is 6.4 into the
    /// next cell; this sets the bound 6.41. Across y the half above the centre is squashed to 0.6
    /// of the radius. That gives reaches of 2.2 upward and 6.6 downward, hence the bounds 2.21 and
    /// 15.39.
    /// </summary>
    private static float CanyonScars(uint s, float u, float y)
    {
        int cellU = Mathf.FloorToInt(u / 28f);
        int cellY = Mathf.FloorToInt(y / 22f);
        float localU = u - cellU * 28f;
        float localY = y - cellY * 22f;
        int uFrom = localU < 6.4100018f ? cellU - 1 : cellU;
        int uTo = localU > 21.590002f ? cellU + 1 : cellU;
        int yFrom = localY < 2.2100008f ? cellY - 1 : cellY;
        int yTo = localY > 15.390001f ? cellY + 1 : cellY;
        float scar = 0f;
        for (int i = uFrom; i <= uTo; i++)
        {
            for (int j = yFrom; j <= yTo; j++)
            {
                uint cellSeed = FinalAscentSummitScree.Mix(s ^ 23714u, (uint)i, (uint)j);
                // Cells whose roll exceeds AnglerStalkLong have no scar.
                if (FinalAscentSummitScree.Roll(cellSeed, 1) > AnglerStalkLong)
                {
                    continue;
                }
                float centreU = (i + 0.2f + 0.6f * FinalAscentSummitScree.Roll(cellSeed, 2)) * 28f;
                float centreY = (j + 0.2f + 0.6f * FinalAscentSummitScree.Roll(cellSeed, 3)) * 22f;
                float radiusU = Mathf.Lerp(6f, 12f, FinalAscentSummitScree.Roll(cellSeed, 4));
                float radiusY = Mathf.Lerp(6f, 11f, FinalAscentSummitScree.Roll(cellSeed, 5));
                float du = (u - centreU) / radiusU;
                float dy = (y - centreY) / (y > centreY ? 0.6f * radiusY : radiusY);
                float dist2 = du * du + dy * dy;
                if (dist2 >= 1f)
                {
                    continue;
                }
                float depth = 5f * Mathf.Lerp(0.5f, 1f, FinalAscentSummitScree.Roll(cellSeed, 6));
                // Overlapping scars take the deepest dent, not a sum. The dent is at most 5 deep
                // and fades toward the oval's rim.
                scar = Mathf.Min(scar, -depth * FinalAscentExitLip.Smooth((1f - Mathf.Sqrt(dist2)) / 0.4f));
            }
        }
        return scar;
    }

    /// <summary>
    /// Gives each rock band its own wall offset, with a boundary whose height is warped by noise
    /// along u. No bands means no strata. BandOff and BandCut are read at the same band indices as
    /// BandY.
    /// </summary>
    private static float CanyonStrataAt(Canyon c, float u, float y)
    {
        float[] bands = c.BandY;
        int count = bands.Length;
        if (count == 0)
        {
            return 0f;
        }
        uint seed = c.Seed;
        float warped = y
            + 3f * (0.7f * FinalAscentExitLip.Signed(u / 41f, 0.5f, seed ^ 22433u) + 0.3f * FinalAscentExitLip.Signed(u / 14f, 1.5f, seed ^ 22434u))
            + 6f * FinalAscentExitLip.Signed(u / 170f, 0.9f, seed ^ 22437u);
        int band = 0;
        // The walk starts at band 0 and moves on while warped is at or below the next boundary.
        // That picks the right band only if BandY descends with index.
        while (band + 1 < count && warped <= bands[band + 1])
        {
            band++;
        }
        float own = CanyonBandOff(c, band, u);
        float offset = own;
        float blend = 0.8f;
        // Within 0.8 of a boundary the offset is blended with the neighbouring band's offset over
        // a 1.6-wide smooth ramp, which hides the seam.
        if (band + 1 < count && warped - bands[band + 1] < blend)
        {
            offset = Mathf.Lerp(CanyonBandOff(c, band + 1, u), own, FinalAscentExitLip.Smooth((warped - bands[band + 1]) / 1.6f + 0.5f));
        }
        else if (band > 0 && bands[band] - warped < blend)
        {
            offset = Mathf.Lerp(own, CanyonBandOff(c, band - 1, u), FinalAscentExitLip.Smooth((warped - bands[band]) / 1.6f + 0.5f));
        }
        // A cut is a parabolic notch up to 4 units below the band's own boundary. 4*cut*(1-cut)
        // peaks at 1 when cut is 0.5, which is 2 units down. The notch is scaled by BandCut and by
        // noise.
        float cut = (bands[band] - warped) / 4f;
        if (c.BandCut[band] > 0f && cut > 0f && cut < 1f)
        {
            offset -= c.BandCut[band] * 4f * cut * (1f - cut) * (0.3f + 0.7f * FinalAscentSummitScree.Noise(u / 31f, band * 2.3f, seed ^ 22436u));
        }
        return offset;
    }

    private static float CanyonBandOff(Canyon c, int k, float u)
    {
        float noise = FinalAscentSummitScree.Noise(u / TwoLevelMax, k * CaveBulbMax + 0.5f, c.Seed ^ 22435u);
        return c.BandOff[k] * (-0.4f + 1.4f * FinalAscentExitLip.Smooth((noise - 0.25f) / 0.5f));
    }

    /// <summary>
    /// Polynomial smooth minimum. When |a - b| &gt;= k it returns the plain minimum. Otherwise it
    /// dips below both values; a = b = 0 with k = 1 gives t = 0.5 and a result of -0.25.
    /// </summary>
    private static float SMin(float a, float b, float k)
    {
        float t = Mathf.Clamp01(0.5f + 0.5f * (b - a) / k);
        return b + (a - b) * t - k * t * (1f - t);
    }

    /// <summary>
    /// Smooth maximum, built by mirroring SMin.
    /// </summary>
    private static float SMax(float a, float b, float k)
    {
        return -SMin(-a, -b, k);
    }

    internal static float CanyonCalmAt(CanyonProbe p, int wall, float x, float y)
    {
        return CanyonCalmAt(p, wall, x, y, out _);
    }

    /// <summary>
    /// Returns how much detailed relief is allowed, as calmness, and in low how much broad relief
    /// is allowed. Both are near 1 far from calm zones. Calmness is also lowered within about 6
    /// units below the lip.
    /// </summary>
    internal static float CanyonCalmAt(CanyonProbe p, int wall, float x, float y, out float low)
    {
        float calmness = FinalAscentExitLip.Smooth((p.C.LipY - y) / 6f);
        low = 1f;
        foreach (CanyonCalm c in p.Calm)
        {
            float margin = 12f + c.Soft;
            // Zones on another wall, or more than 12 + Soft outside the rectangle, are skipped
            // before any distance is computed.
            if (c.Wall != wall || x < c.X0 - margin || x > c.X1 + margin || y < c.Y0 - margin || y > c.Y1 + margin)
            {
                continue;
            }
            float outX = Mathf.Max(c.X0 - x, x - c.X1);
            float outY = Mathf.Max(c.Y0 - y, y - c.Y1);
            // Signed distance to the rectangle in (x, y): Euclidean outside and the negative depth
            // inside. For example, x = X1 + 3 and y = Y1 + 4 give a distance of 5.
            float dist = outX > 0f || outY > 0f
                ? Mathf.Sqrt(Mathf.Max(0f, outX) * Mathf.Max(0f, outX) + Mathf.Max(0f, outY) * Mathf.Max(0f, outY))
                : Mathf.Max(outX, outY);
            if (c.Soft > 0f)
            {
                dist += c.Soft * FinalAscentExitLip.Signed(x / 5.3f + c.X0 * 0.37f, y / 4.7f, p.C.Seed ^ 51738u);
            }
            // Detailed relief fades over 4 units from the zone and broad relief over 12. Once low
            // reaches 0, both are zero and the loop stops early.
            calmness = Mathf.Min(calmness, FinalAscentExitLip.Smooth(dist / 4f));
            low = Mathf.Min(low, FinalAscentExitLip.Smooth(dist / 12f));
            if (low <= 0f)
            {
                calmness = 0f;
                break;
            }
        }
        return calmness;
    }

    internal static float CanyonRock(CanyonProbe p, ref CanyonCol col, float y, out float wallTerm)
    {
        Canyon canyon = p.C;
        float x = col.X;
        float z = col.Z;
        // The same 0-to-1 depth as in CanyonWallRelief. The lean shifts the wall sideways more
        // with depth, so v = lean - D, passed to ledges and juts, is measured from the leaned
        // wall.
        float depth = Mathf.Clamp01((canyon.LipY - y) / (canyon.LipY - canyon.FloorBottom));
        float lean = -col.Lean * depth;
        float rho = col.D - lean;
        // Near the canyon ends the relief is cut by up to half, following CanyonEndShare.
        float endEase = 1f - 0.5f * CanyonEndShare(canyon, x);
        float high = CanyonCalmAt(p, col.Wall, x, y, out float low) * endEase;
        // When low is 0 the whole relief call is skipped, not just scaled to zero.
        if (low > 0f)
        {
            rho += CanyonWallRelief(canyon, x, y, z, high, low * endEase);
        }
        // Bulges are added rather than combined with max, so they push the relief outward and keep
        // its detail.
        foreach (CanyonBulge bulge in p.Bulges)
        {
            float dx = x - bulge.C.x;
            float dy = y - bulge.C.y;
            float dz = z - bulge.C.z;
            float dist2 = dx * dx + dy * dy + dz * dz;
            if (dist2 < bulge.R * bulge.R)
            {
                rho += bulge.Out * FinalAscentExitLip.Smooth(1f - Mathf.Sqrt(dist2) / bulge.R);
            }
        }
        foreach (CanyonBoulder boulder in p.Boulders)
        {
            if (!Inside(BoulderBox(boulder), x, y, z))
            {
                continue;
            }
            float nx = (x - boulder.C.x) / boulder.R.x;
            float ny = (y - boulder.C.y) / boulder.R.y;
            float nz = (z - boulder.C.z) / boulder.R.z;
            float shortest = Mathf.Min(boulder.R.x, Mathf.Min(boulder.R.y, boulder.R.z));
            // Ellipsoid distance, roughly scaled by the shortest radius and roughened by noise,
            // then joined to the rock with max.
            float stone = shortest * (1f - Mathf.Sqrt(nx * nx + ny * ny + nz * nz))
                + 1.1f * FinalAscentExitLip.Signed((x + z) / 4.3f, y / 4.3f, boulder.Seed);
            rho = Mathf.Max(rho, stone);
        }
        foreach (CanyonSpire spire in p.Spires)
        {
            if (!Inside(SpireBox(spire), x, y, z))
            {
                continue;
            }
            float dx = x - spire.Foot.x;
            float dz = z - spire.Foot.z;
            float radial = Mathf.Sqrt(dx * dx + dz * dz);
            float rise = Mathf.Clamp01((y - spire.Foot.y) / spire.Height);
            float radius = spire.R0 + (spire.R1 - spire.R0) * rise;
            float above = y - (spire.Foot.y + spire.Height);
            // Cone radius goes from R0 at the foot to R1 at the top. Above the top, distance to
            // the tip circle rounds the cap.
            float dist = above > 0f ? Mathf.Sqrt(radial * radial + above * above) : radial;
            rho = Mathf.Max(rho, radius - dist + 0.4f * FinalAscentExitLip.Signed(dx * 0.7f + 3.1f, y / 3f, canyon.Seed ^ 1425u));
        }
        foreach (CanyonLedge ledge in p.Ledges)
        {
            if (Inside(LedgeBox(canyon, ledge), x, y, z))
            {
                rho = Mathf.Max(rho, CanyonLedgeRho(canyon, ledge, x, ledge.Top - y, lean - col.D));
            }
        }
        foreach (CanyonJut jut in p.Juts)
        {
            if (jut.Wall == col.Wall && Inside(jut.Box, x, y, z))
            {
                rho = Mathf.Max(rho, CanyonJutRho(jut, x, y, lean - col.D));
            }
        }
        if (p.Arch)
        {
            CanyonArch arch = canyon.Arch;
            if (Inside(ArchBox(arch), x, y, z))
            {
                float dy = y - arch.Centre.y;
                float dz = z - arch.Centre.z;
                float dx = x - arch.Centre.x;
                float ring = Mathf.Sqrt(dy * dy + dz * dz) - arch.Major;
                // Torus density: positive within Minor of the ring of radius Major around the arch
                // centre.
                rho = Mathf.Max(rho, arch.Minor - Mathf.Sqrt(ring * ring + dx * dx));
            }
        }
        if (p.Hoop)
        {
            CanyonArch hoop = canyon.Hoop;
            if (Inside(HoopBox(hoop), x, y, z))
            {
                float dx = x - hoop.Centre.x;
                float dy = y - hoop.Centre.y;
                float dz = z - hoop.Centre.z;
                float ring = Mathf.Sqrt(dx * dx + dz * dz) - hoop.Major;
                rho = Mathf.Max(rho, hoop.Minor - Mathf.Sqrt(ring * ring + dy * dy));
            }
        }
        // Carving comes after all unions, so porches, jut seats and rope shafts cut through
        // boulders, ledges and arches too. Each porch is limited to its own wall, to heights up to
        // CanyonPorchHighest, and to the widened ledge span.
        foreach (CanyonLedge ledge in p.Ledges)
        {
            float py = y - ledge.Top;
            if (ledge.Wall != col.Wall || py < 0f || py > CanyonPorchHighest(ledge) || x <= ledge.X0 - 1f || x >= ledge.X1 + 1f)
            {
                continue;
            }
            float clear = CanyonPorchClear(canyon, ledge, x, py, lean - col.D);
            if (clear >= 0f)
            {
                rho = Mathf.Min(rho, -clear);
            }
        }
        foreach (CanyonJut jut in p.Juts)
        {
            if (jut.Seat && jut.Wall == col.Wall && y >= jut.Top && Inside(jut.Box, x, y, z))
            {
                float clear = CanyonJutClear(jut, x, y - jut.Top, lean - col.D);
                if (clear >= 0f)
                {
                    rho = Mathf.Min(rho, -clear);
                }
            }
        }
        foreach (CanyonRope rope in p.Ropes)
        {
            if (!Inside(RopeBox(rope), x, y, z))
            {
                continue;
            }
            float bottom = rope.Foot.y + 1.8f;
            float top = rope.TopY + 0.5f;
            float along = Mathf.Clamp(y, bottom, top);
            float dx = x - rope.Foot.x;
            float dy = y - along;
            float dz = z - rope.Foot.z;
            // Carves a capsule of radius 1.8 around the rope line, from 1.8 above the foot to 0.5
            // above TopY.
            rho = Mathf.Min(rho, Mathf.Sqrt(dx * dx + dy * dy + dz * dz) - 1.8f);
        }
        // wallTerm is the feature-combined density before the floor and top clipping.
        wallTerm = rho;
        // Caps the rock below the column top with a 1.2 blend, then forces it solid below the
        // floor with a 4 blend.
        return SMax(col.Floor - y, SMin(rho, col.Top - y, 1.2f), 4f);
    }

    internal static float CanyonCaveRho(CanyonProbe p, float x, float y, float z)
    {
        // 100 acts as "no cave". A point outside every cave box returns it, and CanyonRho's min
        // then leaves the rock unchanged.
        float best = 100f;
        foreach (CanyonCave cave in p.Caves)
        {
            if (!Inside(CaveBox(cave), x, y, z))
            {
                continue;
            }
            Vector3 point = new Vector3(x, y, z);
            float wobble = 0.25f * FinalAscentExitLip.Signed((x + z) / 2.3f, y / 2.3f, cave.Seed);
            for (int i = 0; i + 1 < cave.Path.Length; i++)
            {
                Vector3 start = cave.Path[i];
                Vector3 segment = cave.Path[i + 1] - start;
                // Projects the point onto the segment, clamped to its ends, so each segment acts
                // as a capsule. The 1e-06 guards against two path points at the same spot. A path
                // with fewer than two points gives no tunnel.
                float t = Mathf.Clamp01(Vector3.Dot(point - start, segment) / Mathf.Max(1e-06f, segment.sqrMagnitude));
                best = Mathf.Min(best, (start + segment * t - point).magnitude - cave.TunnelR + wobble);
            }
            float cx = (x - cave.Chamber.x) / cave.ChamberRH;
            float cy = (y - cave.Chamber.y) / cave.ChamberRV;
            float cz = (z - cave.Chamber.z) / cave.ChamberRH;
            // The chamber distance is an approximation: the normalised ellipsoid distance scaled
            // by the smaller radius.
            float chamber = (Mathf.Sqrt(cx * cx + cy * cy + cz * cz) - 1f) * Mathf.Min(cave.ChamberRH, cave.ChamberRV) + wobble;
            // The max with FloorY - y leaves the chamber open only above FloorY, which gives a
            // flat floor.
            best = Mathf.Min(best, Mathf.Max(chamber, cave.FloorY - y));
        }
        return best;
    }

    /// <summary>
    /// col.M blends the terrain field and the canyon rock. At 0 only the ground is used and at 1
    /// only the rock. Between them the rock is raised by 3(1 - M): at M = 0.5 it is raised by 1.5
    /// and then joined to the ground with min. The cave density passed in then carves the result.
    /// </summary>
    internal static float CanyonHoleRho(CanyonProbe p, ref CanyonCol col, float y, float cave)
    {
        float ground = col.Field - y;
        float rho;
        if (col.M <= 0f)
        {
            rho = ground;
        }
        else if (col.M >= 1f)
        {
            rho = CanyonRock(p, ref col, y, out _);
        }
        else
        {
            rho = Mathf.Min(ground, CanyonRock(p, ref col, y, out _) + 3f * (1f - col.M));
        }
        return Mathf.Min(rho, cave);
    }

    /// <summary>
    /// Builds a new column on every call. Callers that sample many heights in one column can reuse
    /// CanyonColumn with CanyonRock instead.
    /// </summary>
    internal static float CanyonRho(CanyonProbe p, float x, float y, float z)
    {
        CanyonCol col = CanyonColumn(p, x, z);
        return Mathf.Min(CanyonRock(p, ref col, y, out _), CanyonCaveRho(p, x, y, z));
    }

    /// <summary>
    /// Marks field cells whose centres lie between 40 units outside and 10 units inside the canyon
    /// wall distance D. Cells beyond CanyonBoxHalf in x, or outside the canyon's z span extended by
    /// CanyonLeadMax + 20, are skipped. With no canyon every cell stays false.
    /// </summary>
    internal static bool[,] CanyonHoles(Layout lay, FinalAscentExitLip.Field f)
    {
        bool[,] holes = new bool[f.Shape.Nx, f.Shape.Nz];
        Canyon canyon = lay.Canyon;
        if (canyon == null)
        {
            return holes;
        }
        for (int ix = 0; ix < f.Shape.Nx; ix++)
        {
            float x = f.CentreX(ix);
            if (Mathf.Abs(x) > CanyonBoxHalf)
            {
                continue;
            }
            for (int iz = 0; iz < f.Shape.Nz; iz++)
            {
                float z = f.CentreZ(iz);
                if (z < canyon.Zn - CanyonLeadMax - 20f || z > canyon.Zf + CanyonLeadMax + 20f)
                {
                    continue;
                }
                float d = CanyonD(canyon, x, z);
                holes[ix, iz] = d >= -40f && d <= 10f;
            }
        }
        return holes;
    }

    /// <summary>
    /// Maps a position to a cell index on a 4-unit step from the field origin. Positions outside
    /// the grid return false instead of indexing out of range.
    /// </summary>
    private static bool HoleAt(FinalAscentExitLip.Field f, bool[,] hole, float x, float z)
    {
        int ix = Mathf.FloorToInt((x - f.Shape.X0) / 4f);
        int iz = Mathf.FloorToInt((z - f.Shape.Z0) / 4f);
        return ix >= 0 && iz >= 0 && ix < f.Shape.Nx && iz < f.Shape.Nz && hole[ix, iz];
    }

    /// <summary>
    /// Snaps down to the grid. The 0.0001-step tolerance keeps values already on a line, within
    /// float error, on that line. With origin 0 and step 4, v = 7.9999999 gives 8 and v = 9 gives
    /// 8.
    /// </summary>
    private static float GridDown(float v, float origin, float step)
    {
        return origin + Mathf.Floor((v - origin) / step + 0.0001f) * step;
    }

    /// <summary>
    /// Snaps up to the grid with the same tolerance: with origin 0 and step 4, v = 8.0000001 gives
    /// 8 and v = 9 gives 12.
    /// </summary>
    private static float GridUp(float v, float origin, float step)
    {
        return origin + Mathf.Ceil((v - origin) / step - 0.0001f) * step;
    }
}
