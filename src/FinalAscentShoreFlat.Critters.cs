using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent;

// Critters: their placement, tints and halos, on the basin floor and on cave floors.
internal static partial class FinalAscentShoreFlat
{
    // A home fixes the centre; the feet's own radius comes out once the feet exist.
    private static void Anchor(Layout lay, CritterGroup g, CritterHome home)
    {
        float roll = FinalAscentSummitScree.Roll(g.Seed, 2);
        g.Home = home;
        switch (home)
        {
            case CritterHome.Rock when lay.Corals.Count + lay.Gardens.Count + lay.Ruins.Count > 0:
            {
                // A crab rides a rock's rim; any feature serves.
                FloorSpot at = (g.Kind == CritterKind.Octopus || FinalAscentSummitScree.Roll(g.Seed, 3) < 0.3f)
                    && lay.Gardens.Count + lay.Ruins.Count > 0
                    ? Pick(lay.Gardens, lay.Ruins, roll) : Pick(lay.Corals, lay.Gardens, lay.Ruins, roll);
                g.AX = at.X; g.AZ = at.Z; g.AR = at.R; g.X = at.X; g.Z = at.Z;
                g.Reach = at.R + CritterFootFar + 2f;
                return;
            }
            case CritterHome.Wall when lay.Ruins.Count > 0:
            case CritterHome.Corner when lay.Ruins.Count > 0:
            {
                // Ruin walls and their corners: the group sits on a ruin's rim.
                FloorSpot at = lay.Ruins[Mathf.Min(lay.Ruins.Count - 1, Mathf.FloorToInt(roll * lay.Ruins.Count))];
                g.AX = at.X; g.AZ = at.Z; g.AR = at.R; g.X = at.X; g.Z = at.Z;
                g.Reach = at.R + CritterFootFar + 2f;
                return;
            }
            case CritterHome.Garden when lay.Gardens.Count > 0:
            {
                FloorSpot at = lay.Gardens[Mathf.Min(lay.Gardens.Count - 1, Mathf.FloorToInt(roll * lay.Gardens.Count))];
                g.AX = at.X; g.AZ = at.Z; g.AR = at.R; g.X = at.X; g.Z = at.Z;
                g.Reach = at.R + CritterFootFar + 2f;
                return;
            }
            case CritterHome.Bow when lay.Pieces.Count > 0:
            case CritterHome.Starboard when lay.Pieces.Count > 0:
            {
                // The wreck trail's pieces: the group keeps to one hull piece (reach 4, guess).
                Piece hull = lay.Pieces[Mathf.Min(lay.Pieces.Count - 1, Mathf.FloorToInt(roll * lay.Pieces.Count))];
                g.AX = hull.X; g.AZ = hull.Z; g.AR = 4f; g.X = hull.X; g.Z = hull.Z;
                g.Reach = 4f + CritterFootFar + 2f;
                return;
            }
            case CritterHome.Foot when lay.Islands.Count > 0:
            case CritterHome.Beach when lay.Islands.Count > 0:
            {
                // An island's foot (or its beach): anchored like an island home.
                FinalAscentShoreFlat.Island isle = lay.Islands[Mathf.Min(lay.Islands.Count - 1, Mathf.FloorToInt(roll * lay.Islands.Count))];
                g.AX = isle.X; g.AZ = isle.Z; g.AR = isle.Reach; g.X = isle.X; g.Z = isle.Z;
                g.Reach = isle.Reach + 6f;
                return;
            }
            case CritterHome.Reef when lay.Reefs.Count > 0:
            {
                // The Min keeps a roll of 1 on the last reef.
                FinalAscentShoreFlat.CoralReef reef = lay.Reefs[Mathf.Min(lay.Reefs.Count - 1, Mathf.FloorToInt(roll * lay.Reefs.Count))];
                // AX and AZ are not set here.
                g.X = reef.X; g.Z = reef.Z; g.AR = reef.Reach; g.Reach = reef.Reach + 3f;
                return;
            }
            case CritterHome.Patch when lay.Banks.Count + lay.Meadows.Count > 0:
            {
                FloorSpot spot = Pick(lay.Banks, lay.Meadows, roll);
                g.X = spot.X; g.Z = spot.Z; g.AR = spot.R; g.Reach = spot.R + 3f;
                return;
            }
            case CritterHome.Island when lay.Islands.Count > 0:
            {
                // An island anchors the group; the shore around it carries the rest.
                FinalAscentShoreFlat.Island isle = lay.Islands[Mathf.Min(lay.Islands.Count - 1, Mathf.FloorToInt(roll * lay.Islands.Count))];
                g.AX = isle.X; g.AZ = isle.Z; g.AR = isle.Reach; g.X = isle.X; g.Z = isle.Z;
                // The reach covers CentreOf's island ring of AR + 1 to AR + 5, plus a metre.
                g.Reach = isle.Reach + 6f;
                return;
            }
        }
        // Open water, or an empty home: any spot of the basin.
        g.Home = CritterHome.Open; g.AR = 0f;
        g.X = FinalAscentGrow.Round16(Mathf.Lerp(-128f, 128f, FinalAscentSummitScree.Roll(g.Seed, 4)));
        g.Z = FinalAscentGrow.Round16(Mathf.Lerp(193f, lay.BasinEnd - 20f - 8f, FinalAscentSummitScree.Roll(g.Seed, 5)));
        g.AX = g.X; g.AZ = g.Z; g.Reach = 6f;
    }

    // A feature in either list by one draw: the index is whole either way.
    private static FinalAscentShoreFlat.FloorSpot Pick(List<FinalAscentShoreFlat.FloorSpot> a, List<FinalAscentShoreFlat.FloorSpot> b, float roll)
    {
        int all = a.Count + b.Count;
        // A combined count of zero would index −1, and every caller's guard keeps it above zero.
        // With three and two items, a roll of 0.7 gives floor(3.5) = 3, the first of b.
        int i = Mathf.Min(all - 1, Mathf.FloorToInt(roll * all));
        return i < a.Count ? a[i] : b[i - a.Count];
    }

    private static FinalAscentShoreFlat.FloorSpot Pick(List<FinalAscentShoreFlat.FloorSpot> a, List<FinalAscentShoreFlat.FloorSpot> b, List<FinalAscentShoreFlat.FloorSpot> c, float roll)
    {
        int all = a.Count + b.Count + c.Count;
        int i = Mathf.Min(all - 1, Mathf.FloorToInt(roll * all));
        if (i < a.Count)
        {
            return a[i];
        }

        return i < a.Count + b.Count ? b[i - a.Count] : c[i - a.Count - b.Count];
    }

    internal static float MeshGround(Layout lay, float x, float z)
    {
        return FieldMesh(lay, x, z) + ReefBedAt(lay, x, z);
    }

    // The mesh under foot: the snapped heights at the corners of the point's
    // four-metre cell, interpolated across the cell's triangle.
    internal static float FieldMesh(Layout lay, float x, float z)
    {
        // Example: x = −193 gives gx = 1.75, so ix = 1 and tx = 0.75, between x0 = −196 and x1 =
        // −192.
        float gx = (x + 200f) / 4f;
        float gz = (z - FrontZ) / 4f;
        int ix = Mathf.FloorToInt(gx);
        int iz = Mathf.FloorToInt(gz);
        // Clamp01 keeps rounding from pushing a fraction outside the cell.
        float tx = Mathf.Clamp01(gx - ix);
        float tz = Mathf.Clamp01(gz - iz);
        float x0 = -200f + ix * 4f;
        float z0 = FrontZ + iz * 4f;
        float x1 = -200f + (ix + 1) * 4f;
        float z1 = FrontZ + (iz + 1) * 4f;
        float h00 = FinalAscentExitLip.Snap(Height(lay, x0, z0));
        float h10 = FinalAscentExitLip.Snap(Height(lay, x1, z0));
        float h11 = FinalAscentExitLip.Snap(Height(lay, x1, z1));
        float h01 = FinalAscentExitLip.Snap(Height(lay, x0, z1));
        // The cell splits along its h00–h11 diagonal; both formulas give h00 + t(h11 − h00) on it,
        // so the surface has no seam.
        if (!(tz >= tx))
        {
            return h00 + tx * (h10 - h00) + tz * (h11 - h10);
        }

        return h00 + tx * (h11 - h01) + tz * (h01 - h00);
    }

    private static float CritterGround(Layout lay, float x, float z, float r, bool rim, bool land = false)
    {
        // NaN is the only reject sign, and callers test it with IsNaN. Anchor's open box (x within
        // ±128, z from 193 to BasinEnd − 28) sits 11 m and 8 m inside these bounds, leaving room
        // for CentreOf's 8 m scatter.
        if (Mathf.Abs(x) > 139f || z < 185f || z > lay.BasinEnd - 20f)
        {
            return float.NaN;
        }

        if (InCanyon(lay, x, z, 12f + r))
        {
            return float.NaN;
        }

        // No foot within thirteen metres of a cave.
        foreach (Cave cave in lay.Caves)
        {
            if (Near2(x, z, cave.X, cave.Z, 13f))
            {
                return float.NaN;
            }
        }

        // Land groups read the raw height, the rest the mesh; land must stand
        // at 13.3 or above, a rim foot near the top, any other foot under it.
        System.Func<float, float, float> h = land ? (px, pz) => Height(lay, px, pz) : (px, pz) => MeshGround(lay, px, pz);

        float z0 = h(x, z);
        float keep = TopMin;
        // A rim foot must lie from 1.2 below to 0.6 above TopMin, and any other water foot at
        // least 0.8 below it.
        if (land ? z0 < 13.3f : (rim ? (z0 < keep - 1.2f || z0 > keep + 0.6f) : z0 > keep - 0.8f))
        {
            return float.NaN;
        }

        // These are central differences over 0.6 m. A limit of 0.5 allows a rise of about 0.83 per
        // metre, and 0.25 about 0.42.
        float sx = h(x + 0.3f, z) - h(x - 0.3f, z), sz = h(x, z + 0.3f) - h(x, z - 0.3f);
        float flat = rim || land ? 0.5f : 0.25f;
        if (Mathf.Abs(sx) > flat || Mathf.Abs(sz) > flat || !FloorClear(lay, x, z, r, true))
        {
            return float.NaN;
        }

        return z0;
    }

    private static bool Near2(float x, float z, float ox, float oz, float keep)
    {
        float dx = x - ox, dz = z - oz;
        // The compare is squared, with no root; a point exactly keep away counts as apart.
        return dx * dx + dz * dz < keep * keep;
    }

    internal static void CritterCheck(Layout lay, CritterGroup g)
    {
        if (g.State != CritterState.Unbuilt)
        {
            return;
        }

        // The state turns Off before any work, so a group that finds no centre or no member stays
        // Off and is never tried again; only an Unbuilt group is built.
        g.State = CritterState.Off;

        int type = (int)g.Kind;
        if (!CentreOf(lay, g, out float cx, out float cz, out bool rim))
        {
            return;
        }

        g.Rim = rim;
        // The count runs from least to most inclusive, and the Min keeps a roll of exactly 1 from
        // going one past. With least 2 and most 5, a roll of 0.9 gives 2 + floor(3.6) = 5.
        int wanted = CritterLeast[type] + Mathf.Min(CritterMost[type] - CritterLeast[type], Mathf.FloorToInt(FinalAscentSummitScree.Roll(g.Seed, 20) * (CritterMost[type] - CritterLeast[type] + 1)));
        List<Vector3> at = new();
        float spread = CritterSpread[type], gap = CritterGap[type];
        for (int k = 0; k < wanted; k++)
        {
            for (int attempt = 0; attempt < 4; attempt++)
            {
                // The salt k*4+attempt is distinct for every member and attempt while attempts
                // stay under four.
                uint s = FinalAscentSummitScree.Mix(g.Seed, 995u, (uint)(k * 4 + attempt));
                float x = cx, z = cz;
                // The first member's first try sits on the centre itself, which CentreOf has
                // already grounded.
                if (k > 0 || attempt > 0)
                {
                    float heading = 6.28318548f * FinalAscentSummitScree.Roll(s, 1);
                    // The square root spreads tries evenly over the disc's area instead of
                    // bunching them at the centre.
                    float dist = spread * Mathf.Sqrt(FinalAscentSummitScree.Roll(s, 2));
                    x = FinalAscentGrow.Round16(cx + dist * Mathf.Cos(heading));
                    z = FinalAscentGrow.Round16(cz + dist * Mathf.Sin(heading));
                }
                // Ground is read only for a spot clear of the members so far. A member that fails
                // all four tries is dropped, so a group may end up smaller than wanted.
                bool spaced = Spaced2(at, x, z, gap);
                float y = spaced ? CritterGround(lay, x, z, 0.05f, rim, g.Home == CritterHome.Land) : float.NaN;
                if (!float.IsNaN(y))
                {
                    // A seahorse's holdfast freezes where the water is, not where
                    // the floor is: lifted 0.9 to 2.2 m, capped at 5.95.
                    if (g.Kind == CritterKind.Seahorse)
                    {
                        y = Mathf.Min(y + Mathf.Lerp(0.9f, 2.2f, FinalAscentSummitScree.Roll(s, 3)), 5.95f);
                    }

                    at.Add(new Vector3(x, y, z));
                    break;
                }
            }
        }

        if (at.Count == 0)
        {
            return;
        }

        // Fill moves X and Z to the members' mean, so the reach and halo below are measured from
        // that mean, not from the chosen centre.
        Fill(g, at);
        for (int k = 0; k < g.Count; k++)
        {
            Members(lay, g, k);
        }

        float far = 0f;
        for (int k = 0; k < g.Count; k++)
        {
            far = Mathf.Max(far, Mathf.Sqrt((g.PX[k] - g.X) * (g.PX[k] - g.X) + (g.PZ[k] - g.Z) * (g.PZ[k] - g.Z)));
        }

        g.Reach = far + 1.5f;
        // A cucumber's halo is its glow.
        if (g.Kind == CritterKind.Cucumber)
        {
            HaloOf(lay, g, far);
        }
        
        g.State = CritterState.On;
    }

    // A critter's centre: the water law keeps an open spawn in the basin
    // water, the verge laws keep one beside the plain and off the slope, and
    // a crab binds to its island's rim when one can hold it.
    private static bool CentreOf(Layout lay, CritterGroup g, out float cx, out float cz, out bool rim)
    {
        rim = false;
        cx = g.X; cz = g.Z;
        for (int attempt = 0; attempt < 10; attempt++)
        {
            uint s = FinalAscentSummitScree.Mix(g.Seed, 3303u, (uint)attempt);
            float heading = 6.28318548f * FinalAscentSummitScree.Roll(s, 1);
            float roll = FinalAscentSummitScree.Roll(s, 2);
            float d;
            switch (g.Home)
            {
                case CritterHome.Rock:
                    // This is a ring outside the rock's radius; Anchor's reach of AR +
                    // CritterFootFar + 2 covers its far edge.
                    d = g.AR + Mathf.Lerp(CritterFootNear, CritterFootFar, roll);
                    break;
                case CritterHome.Reef:
                    // The first few rings hug the field's stones; past them,
                    // the verge ring beyond the rocks.
                    d = attempt < 7 ? g.AR * 0.9f * Mathf.Sqrt(roll) : g.AR + 1f + (2f * roll);
                    break;
                case CritterHome.Patch:
                case CritterHome.Kelp:
                    d = g.AR * 0.8f * Mathf.Sqrt(roll);
                    break;
                case CritterHome.Land:
                    d = g.AR * 0.7f * Mathf.Sqrt(roll);
                    break;
                // Only a crab, and only in its first six tries, looks for the rim. RimSpot writes
                // cx and cz even when it fails; they count only if a later try returns true, which
                // sets them again.
                case CritterHome.Island when g.Kind == CritterKind.Crab && attempt < 6 && RimSpot(lay, g, heading, out cx, out cz):
                    rim = true;
                    return true;
                case CritterHome.Island:
                    d = g.AR + 1f + (4f * roll);
                    break;
                default:
                    // The first open try stands exactly on the anchor, and later ones scatter up
                    // to 8 m.
                    d = attempt == 0 ? 0f : 8f * Mathf.Sqrt(roll);
                    break;
            }

            // Anchor sets AX and AZ only for rock, island and open homes, so reef and patch groups
            // scatter about X and Z.
            float x = FinalAscentGrow.Round16((g.Home == CritterHome.Open ? g.X : g.Home == CritterHome.Reef || g.Home == CritterHome.Patch ? g.X : g.AX) + d * Mathf.Cos(heading));
            float z = FinalAscentGrow.Round16((g.Home == CritterHome.Open ? g.Z : g.Home == CritterHome.Reef || g.Home == CritterHome.Patch ? g.Z : g.AZ) + d * Mathf.Sin(heading));
            // Open water (water law) and a beside-the-plain spawn (verge laws).
            if (float.IsNaN(CritterGround(lay, x, z, 0.05f, false, g.Home == CritterHome.Land)))
            {
                continue;
            }

            cx = x; cz = z;
            return true;
        }

        return false;
    }

    // The walk outward along an island's top toward a heading until the rim
    // ground appears; the centre rounds once and the law then checks it as a
    // rimmed placement.
    private static bool RimSpot(Layout lay, CritterGroup g, float heading, out float x, out float z)
    {
        // Half-metre steps from two metres out to four metres past the island's reach.
        float top = TopMin;
        float a = Mathf.Cos(heading), b = Mathf.Sin(heading);
        // With AR = 6 the walk samples from 2 to 10 m, seventeen points.
        for (float step = 2f; step <= g.AR + 4f; step += 0.5f)
        {
            float qx = g.AX + a * step, qz = g.AZ + b * step;
            float y = MeshGround(lay, qx, qz);
            // The first sample at or below 0.3 above TopMin ends the walk. A drop more than 1.2
            // below it counts as off the edge and fails.
            if (y <= top + 0.3f)
            {
                x = FinalAscentGrow.Round16(qx);
                z = FinalAscentGrow.Round16(qz);
                // The height test uses the unrounded point, while the ground check uses the
                // rounded one.
                return y >= top - 1.2f && !float.IsNaN(CritterGround(lay, x, z, 0.05f, true));
            }
        }

        x = z = 0f;
        return false;
    }

    private static bool Spaced2(List<Vector3> at, float x, float z, float gap)
    {
        foreach (Vector3 p in at)
        {
            if (Near2(x, z, p.x, p.z, gap))
            {
                return false;
            }
        }

        return true;
    }

    private static void Fill(CritterGroup g, List<Vector3> at)
    {
        int count = at.Count, type = (int)g.Kind;
        g.Count = count;
        g.PX = new float[count]; g.PY = new float[count]; g.PZ = new float[count];
        g.Yaw = new float[count]; g.Size = new float[count]; g.Roll = new float[count];
        g.Tint = new Color[count];
        g.SX = new float[count * 8]; g.SY = new float[count * 8]; g.SZ = new float[count * 8];
        float mx = 0f, mz = 0f;
        Color[] tints = TintsOf(g.Kind);
        // One tint for the whole group, with strays: a colony of one colour.
        int group = Mathf.FloorToInt(FinalAscentSummitScree.Roll(g.Seed, 30) * tints.Length) % tints.Length;
        for (int k = 0; k < count; k++)
        {
            uint s = FinalAscentSummitScree.Mix(g.Seed, 1953u, (uint)k);
            g.PX[k] = at[k].x; g.PY[k] = at[k].y; g.PZ[k] = at[k].z;
            float yaw = 6.28318548f * FinalAscentSummitScree.Roll(s, 1);
            if (g.Kind == CritterKind.Octopus || g.Kind == CritterKind.Crab)
            {
                // A rock's animals turn by their bearing from the rock.
                if (g.AR > 0f && g.Home == CritterHome.Rock)
                {
                    // Atan2 takes x first, so the yaw counts from +z toward +x, and the reused
                    // roll adds up to ±0.4 rad.
                    yaw = Mathf.Atan2(at[k].x - g.AX, at[k].z - g.AZ) + 0.8f * (FinalAscentSummitScree.Roll(s, 1) - 0.5f);
                }
            }

            g.Yaw[k] = yaw;
            g.Size[k] = Mathf.Lerp(CritterSizeMin[type], CritterSizeMax[type], FinalAscentSummitScree.Roll(s, 2));
            g.Roll[k] = FinalAscentSummitScree.Roll(s, 3);
            // Dusters and snails always take their own tint, and other kinds stray from the group
            // tint one time in five. The modulo keeps a roll of 1 inside the list.
            g.Tint[k] = g.Kind == CritterKind.Duster || g.Kind == CritterKind.Snail || FinalAscentSummitScree.Roll(s, 4) < 0.2f
                ? tints[Mathf.FloorToInt(FinalAscentSummitScree.Roll(s, 5) * tints.Length) % tints.Length]
                : tints[group];
            mx += at[k].x; mz += at[k].z;
        }

        // From here on, X and Z are the members' mean.
        g.X = mx / count; g.Z = mz / count;
        // Every kind gets a glow, drawn from the cucumber list.
        g.Glow = CucumberGlows[Mathf.FloorToInt(FinalAscentSummitScree.Roll(g.Seed, 31) * CucumberGlows.Length) % CucumberGlows.Length];
    }

    private static Color[] TintsOf(CritterKind kind)
    {
        switch (kind)
        {
            case CritterKind.Crab:
                return CrabTints;
            case CritterKind.Snail:
                return SnailTints;
            case CritterKind.Hermit:
                return HermitTints;
            case CritterKind.Duster:
                return DusterTints;
            case CritterKind.Octopus:
                return OctopusCamo;
            case CritterKind.Ray:
                return RayTints;
            case CritterKind.Seahorse:
                return HorseTints;
        }

        // Kinds without a list of their own, the cucumber among them, share this one; it is a new
        // array on each call.
        return new[] { new Color(0.55f, 0.5f, 0.48f), new Color(0.48f, 0.44f, 0.5f), new Color(0.52f, 0.5f, 0.42f) };
    }

    // A member's eight side slots: a crab's or hermit's companions, a snail's
    // shell rim, a seahorse's one extra measure.
    private static void Members(Layout lay, CritterGroup g, int k)
    {
        int @base = k * 8;
        for (int j = 0; j < 8; j++)
        {
            // Every slot starts on the body, so a slot left unset stays there.
            g.SX[@base + j] = g.PX[k]; g.SY[@base + j] = g.PY[k]; g.SZ[@base + j] = g.PZ[k];
        }

        uint s = FinalAscentSummitScree.Mix(g.Seed, 22281u, (uint)k);
        switch (g.Kind)
        {
            case CritterKind.Crab:
            case CritterKind.Hermit:
            {
                // Up to three companions beside the body, on level, free floor.
                float reach = g.Kind == CritterKind.Crab ? 0.6f : 0.8f;
                // Slot 0 stays the body, and slots 1 to 3 use rolls 2 to 7.
                for (int j = 1; j < 4; j++)
                {
                    float heading = 6.28318548f * FinalAscentSummitScree.Roll(s, 2 * j);
                    float dist = Mathf.Lerp(0.25f, reach, FinalAscentSummitScree.Roll(s, 2 * j + 1));
                    float qx = FinalAscentGrow.Round16(g.PX[k] + dist * Mathf.Cos(heading)), qz = FinalAscentGrow.Round16(g.PZ[k] + dist * Mathf.Sin(heading));
                    bool land = g.Home == CritterHome.Land;
                    float qy = land ? Height(lay, qx, qz) : MeshGround(lay, qx, qz);
                    // A companion must sit within 0.2 m of the body's height; a rejected slot
                    // stays on the body.
                    if (Mathf.Abs(qy - g.PY[k]) < 0.2f && FloorFree(lay, qx, qz, 0f, true) && (land ? qy >= 13.3f : (g.Rim || qy <= 5.95f)))
                    {
                        g.SX[@base + j] = qx; g.SY[@base + j] = qy; g.SZ[@base + j] = qz;
                    }
                }

                break;
            }
            case CritterKind.Snail:
            {
                // The shell's radius, and the ground under eight points on its rim.
                float throat = Mathf.Lerp(0.12f, 0.25f, FinalAscentSummitScree.Roll(s, 1));
                // Slot 0's SX holds the radius, not a position. The SY values hold heights, and
                // the SZ values keep the body's z.
                g.SX[@base] = throat;
                for (int j = 0; j < 8; j++)
                {
                    float heading = 6.28318548f * j / 8f;
                    // The eight points are 45° apart.
                    g.SY[@base + j] = MeshGround(lay, g.PX[k] + throat * Mathf.Cos(heading), g.PZ[k] + throat * Mathf.Sin(heading));
                }

                break;
            }
            case CritterKind.Seahorse:
                // Here too, slot 0's SX is a length, from 0.3 to 0.6.
                g.SX[@base] = Mathf.Lerp(0.3f, 0.6f, FinalAscentSummitScree.Roll(s, 1));
                break;
        }
    }

    // The cucumber's glow: a centre just above the ground and two rings of
    // eight around it.
    private static void HaloOf(Layout lay, CritterGroup g, float far)
    {
        // With far = 2, the outer ring is 2.9 m and the inner 1.45 m. Index 0 is the centre, 1–8
        // the inner ring and 9–16 the outer.
        float r = far + 0.9f;
        g.Halo = new Vector3[1 + 8 + 8];
        g.HaloUp = Vector3.up;
        g.Halo[0] = new Vector3(g.X, MeshGround(lay, g.X, g.Z) + 0.05f, g.Z);
        for (int k = 0; k < 2; k++)
        {
            float dist = r * (k == 0 ? 0.5f : 1f);
            for (int j = 0; j < 8; j++)
            {
                float heading = 6.28318548f * j / 8f;
                float x = g.X + dist * Mathf.Cos(heading), z = g.Z + dist * Mathf.Sin(heading);
                // Each point rides 0.05 above the mesh under it, so the halo follows the floor.
                g.Halo[1 + k * 8 + j] = new Vector3(x, MeshGround(lay, x, z) + 0.05f, z);
            }
        }
    }

    // Cave cucumbers: builds a cave's cucumber groups, stores them under the
    // level and the cave's seed, and returns the number of cucumbers.
    internal static int CaveCucumbers(Layout lay, Cave c, CaveSurface s)
    {
        List<CritterGroup> groups = CaveCucumbersOf(c, s);
        // The level key packs the seed into the high bits and the percent into the low.
        ulong level = ((ulong)lay.Seed << 32) | (uint)lay.Percent;
        // Only the seed's low 32 bits survive the shift. The same lock guards the reads in
        // CaveCritters.
        lock (CaveCritterStore)
        {
            if (!CaveCritterStore.TryGetValue(level, out Dictionary<uint, List<CritterGroup>> byCave))
            {
                byCave = new Dictionary<uint, List<CritterGroup>>();
                CaveCritterStore[level] = byCave;
            }

            // Building a cave again replaces its groups rather than adding to them.
            byCave[c.Seed] = groups;
        }

        int stuck = 0;
        foreach (CritterGroup g in groups)
        {
            stuck += g.Count;
        }

        return stuck;
    }

    // A level's cave critters: every cave cucumber its caves kept, in cave
    // order. Empty until CaveCucumbers has run for the level's caves, and an
    // unfinished cave carries none yet.
    internal static List<CritterGroup> CaveCritters(Layout lay)
    {
        List<CritterGroup> all = new();
        if (lay == null)
        {
            return all;
        }

        ulong level = ((ulong)lay.Seed << 32) | (uint)lay.Percent;
        lock (CaveCritterStore)
        {
            if (CaveCritterStore.TryGetValue(level, out Dictionary<uint, List<CritterGroup>> byCave))
            {
                // The order follows the level's cave list, not the order the caves were built. The
                // list is new, but the groups in it are the stored ones.
                foreach (Cave c in lay.Caves)
                {
                    if (byCave.TryGetValue(c.Seed, out List<CritterGroup> these))
                    {
                        all.AddRange(these);
                    }
                }
            }
        }

        return all;
    }

    // The groups of CaveCucumbers for one cave, built from its floor surface.
    internal static List<CritterGroup> CaveCucumbersOf(Cave c, CaveSurface s)
    {
        List<CritterGroup> groups = new();
        // Up-facing floor cells well below the cave's ground, outside its pockets.
        List<int> down = new();
        for (int i = 0; i < s.Floor.V.Count; i++)
        {
            // Kept cells lie more than 3.5 m below the cave's ground and face within about 37° of
            // straight up, with a normal y above 0.8.
            if (s.Floor.V[i].y < c.Ground - 2.5f - 1f && i < s.Floor.N.Count && s.Floor.N[i].y > 0.8f && !InCavePocket(c, s.Floor.V[i]))
            {
                down.Add(i);
            }
        }

        if (down.Count == 0)
        {
            return groups;
        }

        // The anchor spots: every room's floor, and about half of the tubes
        // that are not shafts.
        List<Vector3> spots = new();
        foreach (CaveRoom r in c.Rooms)
        {
            spots.Add(r.Treasure ? r.C - new Vector3(0f, r.RV + 3f, 0f) : r.C - new Vector3(0f, r.RV, 0f));
        }

        for (int i = 0; i < c.Tubes.Count; i++)
        {
            CaveTube tube = c.Tubes[i];
            // A shaft never gets a spot, and other tubes pass on a roll under 0.5.
            if (tube.Shaft || FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(c.Seed, 3084u, (uint)i), 1) >= 0.5f)
            {
                continue;
            }

            // This is the tube's midpoint lowered by its mean radius.
            spots.Add(0.5f * (tube.A + tube.B) - new Vector3(0f, 0.5f * (tube.RA + tube.RB), 0f));
        }

        uint lvl = FinalAscentSummitScree.Mix(c.Seed, CritterSalt, 3239u);
        List<Vector3> used = new();
        foreach (Vector3 roomC in spots)
        {
            // There are at most nine clusters per cave.
            if (groups.Count >= 9)
            {
                break;
            }

            // The floor cell nearest the spot, within four metres; one cluster
            // per spot, and no two clusters within 2.5 metres.
            int best = -1;
            float bestD = float.PositiveInfinity;
            foreach (int i in down)
            {
                float d = (s.Floor.V[i] - roomC).sqrMagnitude;
                if (d < bestD)
                {
                    bestD = d;
                    best = i;
                }
            }

            // down is non-empty here, so best is always set; bestD < 16 is the four-metre limit in
            // squared metres.
            Vector3 centre = s.Floor.V[best];
            bool clear = bestD < 16f;
            foreach (Vector3 p in used)
            {
                clear &= (p - centre).sqrMagnitude > 2.5f * 2.5f;
            }

            if (!clear)
            {
                continue;
            }

            used.Add(centre);

            // The seed follows the slot, the count of clusters kept so far, not the spot.
            CritterGroup g = new() { Kind = CritterKind.Cucumber, Home = CritterHome.Cave, Slot = groups.Count, Seed = FinalAscentSummitScree.Mix(lvl, (uint)groups.Count, 0u) };
            // A roll of 0.6 gives 3 + 2 = 5 cucumbers, centre included.
            int size = 3 + Mathf.FloorToInt(FinalAscentSummitScree.Roll(g.Seed, 20) * 4f);
            List<Vector3> at = new() { centre };
            Vector3 avgNormal = s.Floor.N[best];
            List<KeyValuePair<float, int>> near = new();
            foreach (int i in down)
            {
                float d = (s.Floor.V[i] - centre).sqrMagnitude;
                if (d > 0f && d < 1.3f * 1.3f)
                {
                    // d > 0 leaves out the centre. The tiny seeded term splits equal distances,
                    // and the index compare settles any tie left, so the order never rests on the
                    // sort's stability.
                    near.Add(new KeyValuePair<float, int>(d + 0.0001f * FinalAscentSummitScree.Roll(g.Seed, i), i));
                }
            }

            near.Sort((p, q) => p.Key == q.Key ? p.Value.CompareTo(q.Value) : p.Key.CompareTo(q.Key));
            foreach (KeyValuePair<float, int> n in near)
            {
                if (at.Count >= size)
                {
                    break;
                }

                Vector3 p = s.Floor.V[n.Value];
                bool spaced = true;
                foreach (Vector3 o in at)
                {
                    spaced &= (p - o).sqrMagnitude > FinalAscentShoreFlat.CritterGap[0] * FinalAscentShoreFlat.CritterGap[0];
                }

                if (!spaced)
                {
                    continue;
                }

                at.Add(p);
                // Only up-facing normals are summed, so the sum cannot cancel to zero before
                // normalising.
                avgNormal += s.Floor.N[n.Value];
            }

            Fill(g, at);
            float far = 0f;
            for (int k = 0; k < g.Count; k++)
            {
                far = Mathf.Max(far, new Vector2(g.PX[k] - g.X, g.PZ[k] - g.Z).magnitude);
            }

            g.Reach = far + 1.5f;
            g.HaloUp = avgNormal.normalized;
            // The halo sits at the centre cell's height, over the members' mean x and z.
            FlatHalo(g, new Vector3(g.X, centre.y, g.Z), far + 0.72f);
            g.State = CritterState.On;
            groups.Add(g);
        }

        return groups;
    }

    // The halo on a cave floor: a centre lifted along the averaged normal,
    // and two rings in the plane across it.
    private static void FlatHalo(CritterGroup g, Vector3 centre, float r)
    {
        Vector3 up = g.HaloUp;
        // Crossing with right fails when up lies near the x axis, so forward stands in there.
        Vector3 side = Vector3.Cross(up, Mathf.Abs(up.x) < 0.9f ? Vector3.right : Vector3.forward).normalized;
        // up and side are perpendicular unit vectors, so rear is a unit too and the rings stay
        // round.
        Vector3 rear = Vector3.Cross(up, side);
        Vector3 c0 = centre + up * 0.08f;
        g.Halo = new Vector3[1 + 8 + 8];
        g.Halo[0] = c0;
        for (int k = 0; k < 2; k++)
        {
            float dist = r * (k == 0 ? 0.5f : 1f);
            for (int j = 0; j < 8; j++)
            {
                float heading = 6.28318548f * j / 8f;
                // The rings lie flat in the plane, 0.08 m off it along the normal; unlike HaloOf,
                // they do not follow the floor.
                g.Halo[1 + k * 8 + j] = c0 + (side * Mathf.Cos(heading) + rear * Mathf.Sin(heading)) * dist;
            }
        }
    }
}
