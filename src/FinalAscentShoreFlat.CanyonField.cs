/*
 * Models a canyon as a signed distance field: a rounded rectangle centred on x = 0 and z = Zc,
 * negative inside, whose middle walls wander. From that distance, CanyonCarve builds ground height
 * in four zones: an outer lead-in slope, a flat lip, a drop, and a noisy floor sampled on a
 * triangulated 4-unit grid. Wall faces are located by solving the same field with Newton steps,
 * and face normals come from its finite-difference gradient. Layout helpers test points against
 * the canyon and remap z ranges around it. Summary and print helpers flatten the generated canyon
 * contents into text or a list of values.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentShoreFlat
{
    /// <summary>
    /// Builds strata bands from 3 below LipY downward until y reaches FloorLow - 4, capped at 64
    /// bands. Unity's Mathf.Lerp clamps t, so spacing is always 7 to 13 and any cut is 1 to 2. For
    /// example, with LipY 0 and FloorLow -40, the loop yields 4 to 6 bands. A band gets a cut only
    /// when its offset sits more than 0.5 below the previous band's offset and a further roll
    /// passes.
    /// </summary>
    private static void CanyonStrata(Canyon c)
    {
        List<float> bandY = new List<float>();
        List<float> bandOff = new List<float>();
        List<float> bandCut = new List<float>();
        float y = c.LipY - 3f;
        for (int i = 0; y > c.FloorLow - 4f && i < 64; i++)
        {
            uint hash = FinalAscentSummitScree.Mix(c.Seed, 22432u, (uint)i);
            bandY.Add(FinalAscentGrow.Round16(y));
            bandOff.Add(FinalAscentGrow.Round16(2.5f * (2f * FinalAscentSummitScree.Roll(hash, 1) - 1f)));
            bool stepped = i > 0 && bandOff[i - 1] > bandOff[i] + 0.5f && FinalAscentSummitScree.Roll(hash, 3) < 0.7f;
            bandCut.Add(stepped ? FinalAscentGrow.Round16(2f * Mathf.Lerp(0.5f, 1f, FinalAscentSummitScree.Roll(hash, 4))) : 0f);
            y -= Mathf.Lerp(7f, 13f, FinalAscentSummitScree.Roll(hash, 2));
        }
        c.BandY = bandY.ToArray();
        c.BandOff = bandOff.ToArray();
        c.BandCut = bandCut.ToArray();
    }

    /// <summary>
    /// Subtracting 25 from both half extents and then again from the result gives a box of half
    /// size XEnd by Width/2 with 25-unit rounded corners. For example, a point at x 0 and z = Zc +
    /// Width/2 gives outZ 25, a zero min term and a distance of 0, so it lies on the wall.
    /// </summary>
    internal static float CanyonD(Canyon c, float x, float z)
    {
        float absX = Mathf.Abs(x);
        float absZ = Mathf.Abs(z - c.Zc);
        float overX = absX - (c.XEnd - 25f);
        float overZ = absZ - (0.5f * c.Width - 25f);
        float outX = Mathf.Max(overX, 0f);
        float outZ = Mathf.Max(overZ, 0f);
        float distance = Mathf.Sqrt(outX * outX + outZ * outZ) + Mathf.Min(Mathf.Max(overX, overZ), 0f) - 25f;
        // Wander is full for |x| up to about 110 and fades out by 150, so the ends stay straight.
        // The two walls use different phases, 1.7 and 6.3, so they wiggle independently.
        float wander = 1f - FinalAscentExitLip.Smooth((absX - 110f) / 40f);
        if (wander > 0f)
        {
            distance -= 3f * wander * FinalAscentExitLip.Signed(x / CanyonWanderWave, z < c.Zc ? 1.7f : 6.3f, c.Seed ^ 2577u);
        }
        return distance;
    }

    internal static int CanyonWallOf(Canyon c, float z)
    {
        return z < c.Zc ? 0 : 1;
    }

    /// <summary>
    /// Returns 0 along the straight part and ramps up over the last 25 units before |x| = XEnd.
    /// </summary>
    internal static float CanyonEndShare(Canyon c, float x)
    {
        return FinalAscentExitLip.Smooth((Mathf.Abs(x) - (c.XEnd - 25f)) / 25f);
    }

    internal static float CanyonLeanAt(Canyon c, float x)
    {
        // Wall lean runs from 4 in the middle to 22 at the ends.
        return Mathf.Lerp(4f, 22f, CanyonEndShare(c, x));
    }

    /// <summary>
    /// Sets the width of the lead-in band outside the lip: noise between 30 and CanyonLeadMax,
    /// tapering to 10 at the ends. Each wall reads its own noise row.
    /// </summary>
    internal static float CanyonLead(Canyon c, float x, float z)
    {
        float noise = FinalAscentSummitScree.Noise(x / 41f, CanyonWallOf(c, z) * 4.1f + 0.3f, c.Seed ^ 7853u);
        return Mathf.Lerp(Mathf.Lerp(30f, CanyonLeadMax, noise), 10f, CanyonEndShare(c, x));
    }

    /// <summary>
    /// t is 1 at the lip and 0 at the outer edge of the lead. The height blends from floor toward
    /// 0.5 and is pulled down by 20·t², which is 20 at the lip and 5 at t = 0.5. The factor 4t(1 -
    /// t) makes the wobble vanish at both ends and peak at t = 0.5.
    /// </summary>
    private static float CanyonLeadY(Canyon c, float x, float z, float d, float lead, float floor)
    {
        float t = Mathf.Clamp01(1f - d / lead);
        float rise = FinalAscentExitLip.Smooth(t);
        float bend = 20f * CanyonLeadBend(t);
        float along = (x + z) * 0.11111111f;
        float wobble = 2.5f * (0.6f * FinalAscentExitLip.Signed(along, d / TwoLevelMax + 7.1f * CanyonWallOf(c, z), c.Seed ^ 7841u) + 0.4f * FinalAscentExitLip.Signed(along * 0.39130434f, d / 31f + 3.3f * CanyonWallOf(c, z), c.Seed ^ 7842u)) * 4f * t * (1f - t) * FinalAscentExitLip.Smooth(2.5f * t);
        return floor + (0.5f - floor) * rise - bend + wobble;
    }

    internal static float CanyonLeadBend(float t)
    {
        return t * t;
    }

    /// <summary>
    /// Returns +infinity wherever the canyon does not touch the ground. A cheap box test runs
    /// before the distance field is evaluated.
    /// </summary>
    internal static float CanyonCarve(Canyon c, float x, float z, float floor)
    {
        if (Mathf.Abs(z - c.Zc) > 0.5f * c.Width + CanyonLeadMax + 3f + 1f || Mathf.Abs(x) > c.XEnd + CanyonLeadMax + 3f + 1f)
        {
            return float.PositiveInfinity;
        }
        float distance = CanyonD(c, x, z);
        float lead = CanyonLead(c, x, z);
        if (distance >= lead)
        {
            return float.PositiveInfinity;
        }
        if (distance >= 0f)
        {
            return CanyonLeadY(c, x, z, distance, lead, floor);
        }
        // The first 1.5 units inside the rim stay flat at LipY. Past that, the height eases from
        // LipY to the floor relief over 6 more units.
        if (distance >= -1.5f)
        {
            return c.LipY;
        }
        float drop = FinalAscentExitLip.Smooth((-distance - 1.5f) / 6f);
        return c.LipY + (CanyonFloorAt(c, x, z) - c.LipY) * drop;
    }

    internal static float CanyonGround(Canyon c, float x, float z)
    {
        // With floor 0.5, the rise term cancels, so only the bend and wobble shape the lead-in.
        return CanyonCarve(c, x, z, 0.5f);
    }

    /// <summary>
    /// Samples relief at grid corners every 4 units, anchored at x = -200 and z = FrontZ, and
    /// interpolates planarly over two triangles split along each cell's diagonal. For example, frac
    /// (0.25, 0.75) has fracZ ≥ fracX, so it uses the origin, (x0, z0+4) and (x0+4, z0+4). At frac
    /// (1, 1) the formula yields exactly the diagonal corner.
    /// </summary>
    internal static float CanyonFloorAt(Canyon c, float x, float z)
    {
        float cell = 4f;
        float gridX = (x + 200f) / cell;
        float gridZ = (z - FrontZ) / cell;
        int cellX = Mathf.FloorToInt(gridX);
        int cellZ = Mathf.FloorToInt(gridZ);
        float fracX = gridX - cellX;
        float fracZ = gridZ - cellZ;
        float x0 = -200f + cellX * cell;
        float z0 = FrontZ + cellZ * cell;
        float origin = CanyonFloorRelief(c, x0, z0);
        // A point exactly on a corner reuses the already computed origin sample.
        if (fracX < 0.0001f && fracZ < 0.0001f)
        {
            return origin;
        }
        float diagonal, edge;
        if (fracZ >= fracX)
        {
            diagonal = CanyonFloorRelief(c, x0 + cell, z0 + cell);
            edge = CanyonFloorRelief(c, x0, z0 + cell);
            return origin + fracX * (diagonal - edge) + fracZ * (edge - origin);
        }
        edge = CanyonFloorRelief(c, x0 + cell, z0);
        diagonal = CanyonFloorRelief(c, x0 + cell, z0 + cell);
        return origin + fracX * (edge - origin) + fracZ * (diagonal - edge);
    }

    private static float CanyonFloorRelief(Canyon c, float x, float z)
    {
        float lean = CanyonLeanAt(c, x);
        // inset measures how far the point lies beyond the leaned-in wall. It is zero at and
        // outside the wall's foot.
        float inset = Mathf.Max(0f, -CanyonD(c, x, z) - lean);
        uint seed = c.Seed;
        float diagonal = x + z;
        float scree = FinalAscentSummitScree.Noise(diagonal / CanyonBoulderTop, CaveTubeMax, seed ^ 1953u);
        // A talus apron piles up against the walls and fades over 14·(0.7 + 0.8·scree) units of
        // inset.
        float talus = 1f - FinalAscentExitLip.Smooth(inset / (14f * (0.7f + 0.8f * scree)));
        float ridge = 1f - Mathf.Abs(FinalAscentExitLip.Signed(diagonal / 13f, 5.3f, seed ^ 1954u));
        float apron = talus * (16f * (0.55f + 0.6f * scree) + 3f * ridge * ridge);
        // open fades in the rolling noise, mounds and channel over the first 10 units away from
        // the apron.
        float open = FinalAscentExitLip.Smooth(inset / 10f);
        float rolling = 12f * FinalAscentExitLip.Signed(x / 67f, z / 67f, seed ^ 3856u) + 6f * FinalAscentExitLip.Signed(x / 26f, z / 26f, seed ^ 3857u) + 1.5f * FinalAscentExitLip.Signed(x / 11f, z / 11f, seed ^ 3858u);
        float mounds = 7f * FinalAscentExitLip.Smooth((FinalAscentSummitScree.Noise(x / 19f, z / 19f, seed ^ 3859u) - 0.6f) / 0.3f);
        float across = (z - CanyonChannelZ(c, x)) / CanyonChannelHalfAt(c, x);
        // A quartic bump, 1 on the channel centre line and 0 at its half-width, carves the channel
        // and suppresses mounds inside it.
        float channel = across * across < 1f ? (1f - across * across) * (1f - across * across) : 0f;
        float channelDepth = 14f * (0.7f + 0.6f * FinalAscentSummitScree.Noise(x / 53f, 6.7f, seed ^ 3148u));
        float relief = apron + open * (rolling + mounds * (1f - channel) - channelDepth * channel);
        // A soft clamp keeps relief roughly between -18 and 16 with a blend width of 4, measured
        // from FloorBottom.
        relief = SMin(SMax(relief, -18f, 4f), 16f, 4f);
        return c.FloorBottom + relief;
    }

    internal static float CanyonChannelZ(Canyon c, float x)
    {
        uint seed = c.Seed;
        // The meander amplitude scales with the half width left after the wall lean, so it shrinks
        // where the walls lean more.
        float reach = 0.5f * c.Width - CanyonLeanAt(c, x);
        return c.Zc + reach * (0.3f * FinalAscentExitLip.Signed(x / 83f, 1.7f, seed ^ 3146u) + 0.08f * FinalAscentExitLip.Signed(x / CanyonBoulderTop, 3.1f, seed ^ 3149u));
    }

    internal static float CanyonChannelHalfAt(Canyon c, float x)
    {
        // Channel half-width is 15 scaled by 0.75 to 1.25 of noise.
        return 15f * (0.75f + 0.5f * FinalAscentSummitScree.Noise(x / 47f, 4.1f, c.Seed ^ 3147u));
    }

    internal static int CanyonSpringsOf(Canyon c)
    {
        float area = 176f * (c.Width - 8f);
        // Takes the largest of 10, ceil(Percent / 10) and area / CanyonSpringArea. For example,
        // Percent 150 gives 15.
        return Mathf.Max(Mathf.Max(10, Mathf.CeilToInt(10 * c.Percent / 100f)), Mathf.RoundToInt(area / CanyonSpringArea));
    }

    internal static float CanyonFaceD(Canyon c, float x, float y)
    {
        // 0 at and above the lip and -lean at and below FloorBottom, so the faces step inward as
        // they descend.
        float depth = Mathf.Clamp01((c.LipY - y) / (c.LipY - c.FloorBottom));
        return -CanyonLeanAt(c, x) * depth;
    }

    internal static float CanyonFaceAt(Canyon c, int wall, float x, float y, out Vector3 point, out Vector3 normal)
    {
        float d = CanyonFaceD(c, x, y);
        float z = CanyonWallZ(c, wall, x, d);
        point = new Vector3(x, y, z);
        normal = CanyonOutAt(c, x, z);
        return d;
    }

    /// <summary>
    /// Newton's method on z solves CanyonD(x, z) = d, starting d beyond Zn or Zf. It takes at most
    /// six steps with a central difference of ±0.05. It stops early where the field barely changes
    /// with z, as near the rounded ends, and keeps the last estimate.
    /// </summary>
    internal static float CanyonWallZ(Canyon c, int wall, float x, float d)
    {
        float z = wall == 0 ? c.Zn - d : c.Zf + d;
        for (int step = 0; step < 6; step++)
        {
            float error = CanyonD(c, x, z) - d;
            float slope = (CanyonD(c, x, z + 0.05f) - CanyonD(c, x, z - 0.05f)) / 0.1f;
            if (Mathf.Abs(slope) < 0.05f)
            {
                break;
            }
            z -= error / slope;
        }
        return z;
    }

    internal static Vector3 CanyonOutAt(Canyon c, float x, float z)
    {
        // The negated horizontal gradient points toward lower distance, that is, off the wall into
        // the canyon.
        float slopeX = CanyonD(c, x + 0.05f, z) - CanyonD(c, x - 0.05f, z);
        float slopeZ = CanyonD(c, x, z + 0.05f) - CanyonD(c, x, z - 0.05f);
        Vector3 outward = new Vector3(-slopeX, 0f, -slopeZ);
        if (!(outward.sqrMagnitude > 1e-10f))
        {
            // Where the gradient vanishes, the fallback points toward the centre line: +z for the
            // near wall and -z for the far wall.
            return new Vector3(0f, 0f, z < c.Zc ? 1f : -1f);
        }
        return outward.normalized;
    }

    /// <summary>
    /// Weight is 1 for d between CanyonBlendDeep and 2.5 and fades over 4 units on each side. It is
    /// forced to 0 at 6.5 and above and at -36.5 and below.
    /// </summary>
    internal static float CanyonBlend(float d)
    {
        if (d >= 6.5f || d <= -36.5f)
        {
            return 0f;
        }
        if (d > 2.5f)
        {
            return 1f - FinalAscentExitLip.Smooth((d - 2.5f) / 4f);
        }
        if (d < CanyonBlendDeep)
        {
            return 1f - FinalAscentExitLip.Smooth((CanyonBlendDeep - d) / 4f);
        }
        return 1f;
    }

    internal static float FloorTerm(Layout lay, float x, float z, out float side)
    {
        // side ramps from |x| 90 to 200 and lowers the base floor by up to 2 toward the sides.
        side = FinalAscentExitLip.Smooth((Mathf.Abs(x) - 90f) / 110f);
        return 0.5f - 2f * side + 0.6f * (0.65f * FinalAscentExitLip.Signed(x / TwoLevelMax, z / TwoLevelMax, lay.Seed ^ 61696u) + 0.35f * FinalAscentExitLip.Signed(x / 7.1f, z / 7.1f, lay.Seed ^ 61697u)) + Ripple(lay, x, z) + FloorRelief(lay, x, z);
    }

    internal static bool InCanyon(Layout lay, float x, float z, float margin)
    {
        return lay != null && lay.Canyon != null && CanyonD(lay.Canyon, x, z) < margin;
    }

    /// <summary>
    /// Counts points in the canyon itself or in its lead-in band, widened by margin.
    /// </summary>
    internal static bool InCanyonBand(Layout lay, float x, float z, float margin)
    {
        if (lay == null || lay.Canyon == null)
        {
            return false;
        }
        return CanyonD(lay.Canyon, x, z) < CanyonLead(lay.Canyon, x, z) + margin;
    }

    /// <summary>
    /// Returns the length of overlap between [z0, z1] and [Zn - pad, Zf + pad]. For example, 0..100
    /// against 35..65 gives 30, and no overlap gives 0.
    /// </summary>
    internal static float CanyonBandCut(Layout lay, float z0, float z1, float pad)
    {
        if (lay.Canyon == null)
        {
            return 0f;
        }
        return Mathf.Max(0f, Mathf.Min(z1, lay.Canyon.Zf + pad) - Mathf.Max(z0, lay.Canyon.Zn - pad));
    }

    /// <summary>
    /// Spreads t over [z0, z1] with the canyon plus lead band cut out, and jumps over the gap. For
    /// example, with 0..100 and a band of 30..50, the gap is 20 and the rest is 80. Then t = 0.25
    /// maps to 20, and t = 0.5 gives 40, which becomes 60. It falls back to a plain lerp when
    /// nothing is cut out or nothing remains.
    /// </summary>
    internal static float CanyonSkip(Layout lay, float z0, float z1, float pad, float t)
    {
        if (lay.Canyon == null)
        {
            return Mathf.Lerp(z0, z1, t);
        }
        float low = Mathf.Max(z0, lay.Canyon.Zn - CanyonLeadMax - pad);
        float high = Mathf.Min(z1, lay.Canyon.Zf + CanyonLeadMax + pad);
        float gap = Mathf.Max(0f, high - low);
        float rest = z1 - z0 - gap;
        if (gap <= 0f || rest <= 0f)
        {
            return Mathf.Lerp(z0, z1, t);
        }
        float z = z0 + t * rest;
        if (!(z >= low))
        {
            return z;
        }
        return z + gap;
    }

    /// <summary>
    /// Same remapping as CanyonSkip, but it cuts out only Zn - pad to Zf + pad, without the lead
    /// width.
    /// </summary>
    internal static float CanyonSkipInside(Layout lay, float z0, float z1, float pad, float t)
    {
        if (lay.Canyon == null)
        {
            return Mathf.Lerp(z0, z1, t);
        }
        float low = Mathf.Max(z0, lay.Canyon.Zn - pad);
        float high = Mathf.Min(z1, lay.Canyon.Zf + pad);
        float gap = Mathf.Max(0f, high - low);
        float rest = z1 - z0 - gap;
        if (gap <= 0f || rest <= 0f)
        {
            return Mathf.Lerp(z0, z1, t);
        }
        float z = z0 + t * rest;
        if (!(z >= low))
        {
            return z;
        }
        return z + gap;
    }

    internal static bool CanyonNearSegment(Layout lay, Vector2 a, Vector2 b, float pad)
    {
        // Tests five evenly spaced points, both ends included.
        for (int i = 0; i <= 4; i++)
        {
            Vector2 point = Vector2.Lerp(a, b, i * 0.25f);
            if (InCanyonBand(lay, point.x, point.y, pad))
            {
                return true;
            }
        }
        return false;
    }

    internal static float CanyonLeadShare(Layout lay, float x, float z)
    {
        if (lay == null || lay.Canyon == null)
        {
            return 0f;
        }
        float distance = CanyonD(lay.Canyon, x, z);
        float lead = CanyonLead(lay.Canyon, x, z);
        // Returns 1 at the lip, falling linearly to 0 at the lead's outer edge, and 0 inside the
        // canyon or beyond the lead.
        if (!(distance < 0f) && !(distance >= lead))
        {
            return 1f - distance / lead;
        }
        return 0f;
    }

    internal static float CanyonEdge(Layout lay, float x, float z)
    {
        if (lay != null && lay.Canyon != null)
        {
            return Mathf.Abs(CanyonD(lay.Canyon, x, z));
        }
        return float.PositiveInfinity;
    }

    internal static bool CanyonWaterBeyond(Layout lay, float x, float z)
    {
        float absX = Mathf.Abs(x);
        // The lower bound excludes SideFogEnd and the upper bound includes CanyonBoxHalf.
        return absX > SideFogEnd && absX <= CanyonBoxHalf && InCanyonBand(lay, x, z, 0f);
    }

    internal static float CanyonLight(float yRoot)
    {
        // The depth below 0.5 is what sets the light.
        return CanyonLookLight(0.5f - yRoot);
    }

    internal static float CanyonColdY
    {
        get
        {
            return -66f;
        }
    }

    /// <summary>
    /// Each entry holds a position and a per-kind value in w: 6 for caves, 8 for the wreck, 7 for
    /// bubble cracks, 4 for bladder kelp and 3.5 for bells. Entries are appended in that order.
    /// Without a canyon the list is empty.
    /// </summary>
    internal static List<Vector4> CanyonAirSources(Layout lay)
    {
        List<Vector4> sources = new List<Vector4>();
        Canyon canyon = lay != null ? lay.Canyon : null;
        if (canyon == null)
        {
            return sources;
        }
        foreach (CanyonCave cave in canyon.Caves)
        {
            Vector3 mouth = cave.Mouth + cave.MouthOut * 2f;
            sources.Add(new Vector4(mouth.x, mouth.y, mouth.z, 6f));
        }
        if (canyon.Wreck != null)
        {
            Vector3 wreck = canyon.Wreck.At + Vector3.up * 4f;
            sources.Add(new Vector4(wreck.x, wreck.y, wreck.z, 8f));
        }
        foreach (CanyonSlot slot in canyon.Slots)
        {
            if (slot.Kind == CanyonSlotKind.Bubble)
            {
                sources.Add(new Vector4(slot.At.x, slot.At.y + 8f, slot.At.z, 7f));
            }
        }
        foreach (CanyonSlot slot in canyon.Slots)
        {
            if (slot.Kind == CanyonSlotKind.BladderKelp)
            {
                Vector3 kelp = slot.At + slot.Out * 1.5f;
                sources.Add(new Vector4(kelp.x, kelp.y, kelp.z, 4f));
            }
        }
        foreach (CanyonBell bell in canyon.Bells)
        {
            Vector3 school = CanyonBellSchool(bell);
            sources.Add(new Vector4(school.x, school.y, school.z, 3.5f));
        }
        return sources;
    }

    /// <summary>
    /// As an iterator, the null check runs on first enumeration, not at the call.
    /// </summary>
    internal static IEnumerable<CanyonSlot> CanyonSlotsOf(Layout lay, CanyonSlotKind kind)
    {
        if (lay == null || lay.Canyon == null)
        {
            yield break;
        }
        foreach (CanyonSlot slot in lay.Canyon.Slots)
        {
            if (slot.Kind == kind)
            {
                yield return slot;
            }
        }
    }

    internal static bool CanyonAt(int place, out Layout lay, out Vector3 origin)
    {
        lay = null;
        origin = Vector3.zero;
        // The place must be non-negative and Floor must accept it before Instances is indexed.
        if (place < 0 || !Floor(place, out float _, out Vector2 _, out Vector2 _))
        {
            return false;
        }
        ChainInstance instance = FinalAscentChain.Instances[place];
        lay = LayoutFor(instance);
        origin = instance.Offset;
        // lay can be set even when this returns false because the layout has no canyon.
        return lay != null && lay.Canyon != null;
    }

    internal static int CanyonPocketKey(int place)
    {
        // Setting bit 16 keeps these keys apart from place values below 65536.
        return place | 65536;
    }

    internal static string CanyonTierName(int tier)
    {
        // Tiers below 3 are named T followed by the number, negatives included; 3 and above are
        // called floor.
        if (tier < 3)
        {
            return "T" + tier.ToString(CultureInfo.InvariantCulture);
        }
        return "floor";
    }

    internal static string CanyonSummary(Layout lay)
    {
        Canyon canyon = lay != null ? lay.Canyon : null;
        if (canyon == null)
        {
            return "no canyon";
        }
        // One count per slot kind.
        int[] kindCounts = new int[System.Enum.GetValues(typeof(CanyonSlotKind)).Length];
        // Slot kinds index the array directly, so they must be zero-based and contiguous.
        foreach (CanyonSlot slot in canyon.Slots)
        {
            kindCounts[(int)slot.Kind]++;
        }
        int bags = 0;
        foreach (CanyonCave cave in canyon.Caves)
        {
            bags += cave.HasBag ? 1 : 0;
        }
        // Placeholders are not filled in order. {0}–{31} run in sequence, then kindCounts[10] to
        // [15] fill {32}–{37}, SpringRelaxed fills {38} and Juts fills {39}. The array indices
        // used require at least 16 slot kinds.
        return string.Format(CultureInfo.InvariantCulture, "canyon: centre z {0:0.##}, width {1:0.##} (lips z {2:0.##}..{3:0.##}), lip y {4:0.##}, floor y {5:0.##}, current {6}x; {7} route ledges, {8} ropes in {9} groups (route centres x {10:0.#} / {11:0.#}), wreck {12} on {13} wall at x {14:0.#} y {15:0.#}, arch on {16} wall at x {17:0.#} y {18:0.#}, {19} wall caves ({20} with a bag), {21} luggage, {22} bladder kelp, {23} hot springs, {24} bubble cracks, {25} anglers; {32} hoop, {33} air bells, {34} pillars, {35} whale, {36} hull half, {37} anchor chain; {26} boulders, {27} spires, {28} bulges, {39} overhangs, {29} strata, {30} detail boxes; spread relaxed {31}x, spring gap relaxed {38}x", new object[]
        {
            canyon.Zc, canyon.Width, canyon.Zn, canyon.Zf, canyon.LipY, canyon.FloorBottom,
            canyon.FlowDir > 0 ? "+" : "-",
            kindCounts[0], canyon.Ropes.Count, kindCounts[1], canyon.RouteA, canyon.RouteB,
            canyon.Wreck != null ? (canyon.Wreck.Part == 0 ? "front half" : "back half") : "-",
            canyon.Wreck != null ? (canyon.Wreck.Wall == 0 ? "near" : "far") : "-",
            canyon.Wreck != null ? canyon.Wreck.At.x : 0f,
            canyon.Wreck != null ? canyon.Wreck.At.y : 0f,
            canyon.Arch != null ? (canyon.Arch.Wall == 0 ? "near" : "far") : "-",
            canyon.Arch != null ? canyon.Arch.Centre.x : 0f,
            canyon.Arch != null ? canyon.Arch.Centre.y : 0f,
            canyon.Caves.Count, bags,
            kindCounts[5], kindCounts[6], kindCounts[7], kindCounts[8], kindCounts[9],
            canyon.Boulders.Count, canyon.Spires.Count, canyon.Bulges.Count,
            canyon.BandY != null ? canyon.BandY.Length : 0,
            canyon.Detail.Count, canyon.Relaxed,
            kindCounts[10], kindCounts[11], kindCounts[12], kindCounts[13], kindCounts[14], kindCounts[15],
            canyon.SpringRelaxed, canyon.Juts.Count
        });
    }

    /// <summary>
    /// Appends values in a fixed order. Each list is preceded by its count so the sequence can be
    /// walked back. Slots add kind, wall and position, and juts add one vector each.
    /// </summary>
    private static void PrintCanyon(Layout lay, List<object> parts)
    {
        Canyon canyon = lay.Canyon;
        if (canyon == null)
        {
            return;
        }
        parts.Add(new Vector3(canyon.Zc, canyon.Width, canyon.LipY));
        parts.Add(canyon.FloorBottom);
        parts.Add(canyon.FlowDir);
        parts.Add(canyon.Slots.Count);
        foreach (CanyonSlot slot in canyon.Slots)
        {
            parts.Add((int)slot.Kind);
            parts.Add(slot.Wall);
            parts.Add(slot.At);
        }
        parts.Add(canyon.Boulders.Count);
        parts.Add(canyon.Spires.Count);
        parts.Add(canyon.Bulges.Count);
        parts.Add(canyon.Juts.Count);
        foreach (CanyonJut jut in canyon.Juts)
        {
            parts.Add(new Vector3(jut.X, jut.Top, jut.Base));
        }
        // A missing chain contributes 0 in place of its path count.
        parts.Add(canyon.Chain != null ? canyon.Chain.Path.Count : 0);
    }
}
