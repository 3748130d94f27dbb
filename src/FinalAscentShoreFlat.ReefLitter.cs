/*
 * Builds the reef seabed mesh and scatters small reef decoration, along with the height functions
 * both depend on. ReefBedSurfaceOf splits each grid quad into f×f cells and gives every grid point
 * a look. It shares vertices by point and look, and splits triangles whose corners disagree on
 * look along edge midpoints. ReefBed returns the extra height a reef adds over the base terrain;
 * Ground, CoralGroundMin and every placement test read it. ReefTuftsOf lays tufts and then litter
 * for each reef, and ReefStarsOf lays stars. All three test spots with ReefBedClear against coral
 * heads that CoralHeadsOf builds once and caches on the Layout.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
internal static partial class FinalAscentShoreFlat
{
    /// <summary>
    /// Appends the surface of the quads to `into` at subdivision f. It fills V, N and C per vertex,
    /// Tris in threes, and one Looks entry per triangle. Vertices are reused within this call
    /// through `index`.
    /// </summary>
    private static void ReefBedSurfaceOf(Layout lay, CoralReef reef, BedGrid g, List<Vector2Int> quads, BedLookSet into, int f)
    {
        ReefBedField(reef, g, f);
        float[,] fy = g.FieldY[f], fl = g.FieldLit[f];
        int na = fy.GetLength(0), nb = fy.GetLength(1);
        // Vertex keys fall into three ranges so they never collide. Corners use 0..points-1.
        // Midpoints use points + min·points + max. Split centres start at points + points². long
        // keeps points² from overflowing.
        long points = (long)na * nb;
        // Spacing between grid points in world units, used by the slope in Normal.
        float h = 1f / f;
        Dictionary<int, int> pointLooks = new Dictionary<int, int>();
        Dictionary<long, int> index = new Dictionary<long, int>();
        // Look for one grid point, cached in pointLooks. The point is mapped to world space and
        // rounded to its cell; lifted cells get -1 (no look). Otherwise the reef look is taken,
        // and the `fleck` noise may swap it for a neighbouring hue or clear it to -1.
        int PointLook(int point)
        {
            int known;
            if (pointLooks.TryGetValue(point, out known)) return known;
            // Points are numbered row·nb + col.
            int row = point / nb, col = point % nb;
            float wx = (g.I0 + (float)(row) / f) * 1f, wz = (g.J0 + (float)(col) / f) * 1f;
            // Example with f = 4 and I0 = 10: row 5 gives wx = 11.25, which rounds to 11, so cellI
            // = 1. The clamp keeps points on the far edge inside the cell grid.
            int cellI = Mathf.Clamp(Mathf.RoundToInt(wx / 1f) - g.I0, 0, g.W - 1);
            int cellJ = Mathf.Clamp(Mathf.RoundToInt(wz / 1f) - g.J0, 0, g.D - 1);
            int look = -1;
            if (!g.Lifted[cellI, cellJ])
            {
                look = ReefBedLook(lay, reef, wx, wz);
                float fleck = FinalAscentExitLip.Signed(wx / 1.1f, wz / 1.1f, reef.Wobble ^ 61932u);
                if (look >= 0 && fleck > 0.6f) look = CoralHueNeighbour(look, FinalAscentExitLip.Signed(wz / 5f, wx / 5f, reef.Wobble ^ 61933u) < 0f);
                else if (fleck < BedFleckBare) look = -1;
            }
            pointLooks[point] = look; return look;
        }
        Vector3 Spot(int point)
        {
            int row = point / nb, col = point % nb;
            return new Vector3((g.I0 + (float)(row) / f) * 1f, fy[row, col], (g.J0 + (float)(col) / f) * 1f);
        }
        // Height-field normal (-dy/dx, 1, -dy/dz). It uses a central difference, which becomes
        // one-sided at the grid edge. The divisor uses the real span, so the edge case still gives
        // a true slope.
        Vector3 Normal(int point)
        {
            int row = point / nb, col = point % nb;
            int x0 = Mathf.Max(0, row - 1), x1 = Mathf.Min(na - 1, row + 1);
            int y0 = Mathf.Max(0, col - 1), y1 = Mathf.Min(nb - 1, col + 1);
            float gx = (fy[x1, col] - fy[x0, col]) / (h * (x1 - x0));
            float gz = (fy[row, y1] - fy[row, y0]) / (h * (y1 - y0));
            return (new Vector3(-gx, 1f, -gz)).normalized;
        }
        float Lit(int point) { return fl[point / nb, point % nb]; }
        // Key is shifted 5 bits and tagged with look+1, so one position gets a separate vertex for
        // each look. This keeps looks apart only while look stays in -1..30. Vertex colour is
        // grey, from the light value clamped to 0..255.
        int Emit(long key, int look, Vector3 pos, Vector3 normal, float lit)
        {
            key = (key << 5) | (uint)(look + 1);
            int known;
            if (index.TryGetValue(key, out known)) return known;
            // Normalised here because Mid and the split centre pass sums of normals.
            into.V.Add(pos); into.N.Add(normal.normalized);
            into.C.Add(new Color32((byte)Mathf.Clamp(Mathf.RoundToInt(255f * lit), 0, 255), 255, 255, 255));
            index[key] = into.V.Count - 1; return into.V.Count - 1;
        }
        int Corner(int point, int look) { return Emit(point, look, Spot(point), Normal(point), Lit(point)); }
        // The min/max key makes the midpoint of an edge the same vertex from either triangle that
        // shares it. Its light is 0.37·(a+b), i.e. 0.74 of the mean, which darkens the seam.
        int Mid(int pa, int pb, int look) { return Emit(points + Mathf.Min(pa, pb) * points + Mathf.Max(pa, pb), look, 0.5f * (Spot(pa) + Spot(pb)), Normal(pa) + Normal(pb), 0.37f * (Lit(pa) + Lit(pb))); }
        // Looks gets one entry per triangle, in step with each three entries of Tris.
        void Tri(int ta, int tb, int tc, int look) { into.Tris.Add(ta); into.Tris.Add(tb); into.Tris.Add(tc); into.Looks.Add(look); }
        foreach (Vector2Int c in quads)
            for (int d = 0; d < f; d++)
                for (int e = 0; e < f; e++)
                {
                    // Quad c becomes f×f cells in grid-point units.
                    int row = c.x * f + d, col = c.y * f + e;
                    int p00 = row * nb + col, p01 = row * nb + col + 1, p11 = (row + 1) * nb + col + 1, p10 = (row + 1) * nb + col;
                    // The diagonal alternates in a checkerboard. Unflipped cells split on p00–p11
                    // into (p00,p01,p11) and (p00,p11,p10). Flipped cells split on p01–p10 into
                    // (p00,p01,p10) and (p01,p11,p10).
                    bool flip = ((row + col) & 1) != 0;
                    for (int n = 0; n < 2; n++)
                    {
                        int v0 = flip ? (n == 0 ? p00 : p01) : p00, v1 = flip ? (n == 0 ? p01 : p11) : (n == 0 ? p01 : p11), v2 = flip ? p10 : (n == 0 ? p11 : p10);
                        int look0 = PointLook(v0), look1 = PointLook(v1), look2 = PointLook(v2);
                        // Corners that agree on look make one plain triangle.
                        if (look0 == look1 && look1 == look2) { Tri(Corner(v0, look0), Corner(v1, look0), Corner(v2, look0), look0); continue; }
                        // Counts split triangles; the count also gives each three-way split a
                        // unique centre key.
                        into.Splits++;
                        // All three looks differ, so a centroid vertex is added. Each corner keeps
                        // two triangles in its own look, between its two edge midpoints and the
                        // centroid, six in all.
                        if (look0 != look1 && look1 != look2 && look0 != look2)
                        {
                            Vector3 center = (Spot(v0) + Spot(v1) + Spot(v2)) / 3f;
                            Vector3 centerNormal = Normal(v0) + Normal(v1) + Normal(v2);
                            // BedSeam scales the centroid's average light, as Mid does for
                            // midpoints.
                            float centerLit = BedSeam * (Lit(v0) + Lit(v1) + Lit(v2)) / 3f;
                            // Splits was already incremented above, so this key is new for each
                            // split triangle. It lies past the largest midpoint key.
                            long centerNo = points + points * points + into.Splits;
                            int[] corners = { v0, v1, v2 }, looks = { look0, look1, look2 };
                            for (int side = 0; side < 3; side++)
                            {
                                int here = corners[side], next = corners[(side + 1) % 3], prev = corners[(side + 2) % 3];
                                int look = looks[side];
                                // Same centre key with a different look gives a separate
                                // coincident vertex per look.
                                int centerAt = Emit(centerNo, look, center, centerNormal, centerLit);
                                int nextMid = Mid(here, next, look), prevMid = Mid(prev, here, look), corner = Corner(here, look);
                                Tri(corner, nextMid, centerAt, look); Tri(corner, centerAt, prevMid, look);
                            }
                        }
                        else
                        {
                            // Two corners share a look. The lone corner keeps a small triangle out
                            // to both edge midpoints. The pair covers the remaining quad with two
                            // triangles, using its own copies of those midpoints. lone, next, prev
                            // follow the cyclic order of v0, v1, v2, so winding is kept.
                            int lone, next, prev, loneLook, pairLook;
                            if (look1 == look2) { lone = v0; next = v1; prev = v2; loneLook = look0; pairLook = look1; }
                            else if (look0 == look2) { lone = v1; next = v2; prev = v0; loneLook = look1; pairLook = look0; }
                            else { lone = v2; next = v0; prev = v1; loneLook = look2; pairLook = look0; }
                            Tri(Corner(lone, loneLook), Mid(lone, next, loneLook), Mid(prev, lone, loneLook), loneLook);
                            int nextMid = Mid(lone, next, pairLook), prevMid = Mid(prev, lone, pairLook);
                            Tri(nextMid, Corner(next, pairLook), Corner(prev, pairLook), pairLook); Tri(nextMid, Corner(prev, pairLook), prevMid, pairLook);
                        }
                    }
                }
    }

    /// <summary>
    /// Depth inside the reef: the largest of (lobe radius·scale − distance) over the lobes. A lobe
    /// stores centre x in .x, centre z in .y and radius in .z. Example: lobe at (0,0) with radius
    /// 4, scale 1, point (3,0) gives 1. Values are positive inside some lobe. With no lobes the
    /// result is negative infinity.
    /// </summary>
    internal static float ReefSigned(CoralReef reef, float x, float z)
    {
        float scale = 1f + 0.25f * FinalAscentExitLip.Signed(x / 9f, z / 9f, reef.Wobble);
        float s = float.NegativeInfinity;
        foreach (Vector3 l in reef.Lobes)
        { float a = x - l.x, b = z - l.y; s = Mathf.Max(s, l.z * scale - Mathf.Sqrt(a * a + b * b)); }
        return s;
    }

    /// <summary>
    /// Final ground height: base terrain plus any reef rise.
    /// </summary>
    internal static float Ground(Layout lay, float x, float z)
    {
        float head = Height(lay, x, z);
        return head + ReefBed(lay, x, z, head);
    }

    /// <summary>
    /// Cheap check against each reef's square before calling Height. The first reef whose square
    /// contains the point hands over to ReefBed, which then checks every reef.
    /// </summary>
    internal static float ReefBedAt(Layout lay, float x, float z)
    {
        foreach (CoralReef reef in lay.Reefs)
            if (reef.Lobes != null && Mathf.Abs(x - reef.X) < reef.Outline && Mathf.Abs(z - reef.Z) < reef.Outline)
                return ReefBed(lay, x, z, Height(lay, x, z));
        return 0f;
    }

    /// <summary>
    /// Reef rise above base height h, the largest over all reefs. Above 2.8 it is 0. Between 2.3
    /// and 2.8 it fades linearly: h = 2.55 halves it.
    /// </summary>
    internal static float ReefBed(Layout lay, float x, float z, float h)
    {
        float quit = 2.3f;
        if (h >= quit + 0.5f) return 0f;
        float best = 0f;
        foreach (CoralReef reef in lay.Reefs)
        {
            if (reef.Lobes == null || Mathf.Abs(x - reef.X) >= reef.Outline || Mathf.Abs(z - reef.Z) >= reef.Outline) continue;
            float signed = ReefSigned(reef, x, z);
            if (signed <= 0f) continue;
            // Rise ramps in over the first 2.5 units of depth inside the lobes.
            float edge = FinalAscentExitLip.Smooth(signed / 2.5f);
            foreach (Vector3 clearing in reef.Keep)
            {
                // Clearings damp the edge out to 2.5 beyond their radius.
                float a = x - clearing.x, b = z - clearing.y, r = clearing.z + 2.5f;
                if (a * a + b * b < r * r)
                    edge *= FinalAscentExitLip.Smooth((Mathf.Sqrt(a * a + b * b) - clearing.z) / 2.5f);
            }
            if (edge <= 0f) continue;
            float near = 0f;
            // Only this reef's own heads, bounded by the coral count.
            for (int i = reef.FirstHead; i < reef.FirstHead + reef.Heads && i < lay.Corals.Count; i++)
            {
                FloorSpot spot = lay.Corals[i];
                float dx = x - spot.X, dz = z - spot.Z, rr = spot.R + 1.5f;
                if (Mathf.Abs(dx) >= rr || Mathf.Abs(dz) >= rr) continue;
                float dist = Mathf.Sqrt(dx * dx + dz * dz);
                // Closeness to a head: 1 at its centre, 0 at R+1.5. Example: R = 1 and dist = 1
                // give 1 − 1/2.5 = 0.6.
                if (dist < rr) near = Mathf.Max(near, 1f - dist / rr);
            }
            float i1 = FinalAscentExitLip.Signed(x / 3.5f, z / 3.5f, reef.Wobble ^ 0x00000BEDu);
            float i2 = FinalAscentExitLip.Signed(x / 1.7f, z / 1.7f, reef.Wobble ^ 0x00000BEEu);
            float smoothed = FinalAscentExitLip.Smooth(near);
            // Ridges and bommies are damped by up to 60% near heads, then scaled by 1 − 0.8·crack.
            float relief = Mathf.Max(ReefRidge(reef, x, z), ReefBommie(reef, x, z)) * (1f - 0.6f * smoothed);
            relief *= 1f - 0.8f * ReefCrack(reef, x, z);
            float gully = 0.92f * ReefGully(reef, x, z) * (1f - smoothed);
            // Gullies cut only away from heads, while 0.4·smoothed lifts the bed around them.
            float local = (BedRise * (1f + 0.45f * i1 + 0.2f * i2) + relief) * (1f - gully) + 0.4f * smoothed;
            // Once inside a reef's edge, local never drops below 0.06.
            best = Mathf.Max(best, edge * Mathf.Max(0.06f, local));
        }
        if (h <= quit) return best;
        return best * (1f - (h - quit) / 0.5f);
    }

    /// <summary>
    /// True when a circle of radius fr plus gap at (x,z) touches nothing already placed. That
    /// covers this reef's head pieces and bases, and every reef tuft in the layout. Heads are first
    /// skipped by a coarse distance bound.
    /// </summary>
    private static bool ReefBedClear(Layout lay, List<CoralHead> heads, CoralReef reef, float x, float z, float fr, float gap)
    {
        for (int i = reef.FirstHead; i < reef.FirstHead + reef.Heads && i < heads.Count; i++)
        {
            FloorSpot head = lay.Corals[i];
            if (!Near(x, z, head.X, head.Z, head.R + 0.4f + fr + gap + 0.5f)) continue;
            foreach (CoralPiece placed in heads[i].Pieces)
                if (Near(x, z, placed.X, placed.Z, FinalAscentCoralKit.Radius(placed.Kind, placed.Variant) * placed.Scale + fr + gap)) return false;
            foreach (CoralBase placed in heads[i].Bases)
                if (Near(x, z, placed.X, placed.Z, 0.5f * placed.Size + fr + gap)) return false;
        }
        foreach (CoralPiece placed in lay.ReefTufts)
            if (Near(x, z, placed.X, placed.Z, FinalAscentCoralKit.Radius(placed.Kind, placed.Variant) * placed.Scale + fr + gap)) return false;
        return true;
    }

    /// <summary>
    /// Places tufts for reefs from index `from` onward. Each reef's litter follows right after its
    /// tufts, so litter also avoids them through ReefBedClear.
    /// </summary>
    private static void ReefTuftsOf(Layout lay, uint seed, int from = 0)
    {
        if (lay.Reefs.Count == 0) return;
        List<CoralHead> heads = CoralHeadsOf(lay);
        for (int i = from; i < lay.Reefs.Count; i++)
        {
            CoralReef reef = lay.Reefs[i];
            // About one tuft per 6.7 area units. R = 5 gives round(11.78) = 12, with up to 96
            // tries.
            int wanted = Mathf.RoundToInt(3.14159f * reef.R * reef.R * 0.6f / 4f);
            for (int laid = 0, t = 0; t < wanted * 8 && laid < wanted; t++)
            {
                // Hash per reef and attempt; attempts stay distinct while t < 65536.
                uint th = FinalAscentSummitScree.Mix(seed, 0x000070f7, (uint)(i * 65536 + t));
                float spotX = FinalAscentGrow.Round16(reef.X + reef.Outline * (2f * FinalAscentSummitScree.Roll(th, 1) - 1f));
                float spotZ = FinalAscentGrow.Round16(reef.Z + reef.Outline * (2f * FinalAscentSummitScree.Roll(th, 2) - 1f));
                CoralKind kind = TuftKinds[(int)CoralPick(TuftWeights, FinalAscentSummitScree.Roll(th, 3))];
                if (!ReefTuftLay(lay, heads, reef, th, spotX, spotZ, kind, 1f)) continue;
                // Tube, fan and scenery kinds gather a cluster. With a 0.55 chance they add 1 +
                // floor(3·roll) extras at 0.5–1.4 units and 0.8 size. Extras may fail and do not
                // count toward `laid`.
                if (kind == CoralKind.Tube || kind == CoralKind.Fan || CoralScenery(kind))
                {
                    int extra = FinalAscentSummitScree.Roll(th, 13) < 0.55f ? 1 + Mathf.FloorToInt(FinalAscentSummitScree.Roll(th, 14) * 3f) : 0;
                    for (int j = 0; j < extra; j++)
                    {
                        uint th2 = FinalAscentSummitScree.Mix(th, 0x00006a7e, (uint)j);
                        float angle = 6.2831855f * FinalAscentSummitScree.Roll(th2, 1);
                        float dist = Mathf.Lerp(0.5f, 1.4f, FinalAscentSummitScree.Roll(th2, 2));
                        ReefTuftLay(lay, heads, reef, th2, FinalAscentGrow.Round16(spotX + dist * Mathf.Cos(angle)),
                            FinalAscentGrow.Round16(spotZ + dist * Mathf.Sin(angle)), kind, 0.8f);
                    }
                }
                laid++;
            }
            ReefLitterOf(lay, heads, reef, i, seed);
        }
    }

    /// <summary>
    /// Tries to add one tuft. It needs depth ≥ 1.25 inside the lobes, base ground ≤ 2.3, and reef
    /// rise ≥ 0.08. It then needs its footprint plus 0.1 clear of placed coral.
    /// </summary>
    private static bool ReefTuftLay(Layout lay, List<CoralHead> heads, CoralReef reef, uint s, float x, float z, CoralKind kind, float share)
    {
        if (ReefSigned(reef, x, z) < 1.25f) return false;
        float ground = Height(lay, x, z);
        if (ground > 2.3f || ReefBed(lay, x, z, ground) < 0.08f) return false;
        int variants = CoralVariants(kind);
        int variant = Mathf.Min(variants - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(s, 4) * variants));
        float scale = Mathf.Lerp(0.45f, 0.95f, FinalAscentSummitScree.Roll(s, 5)) * share;
        float rr = FinalAscentCoralKit.Radius(kind, variant);
        // Brain corals are capped to a footprint radius of 0.9.
        if (kind == CoralKind.Brain) scale = Mathf.Min(scale, 0.9f / rr);
        float bed = rr * scale;
        if (!ReefBedClear(lay, heads, reef, x, z, bed, 0.1f)) return false;
        int tip = Mathf.RoundToInt(Mathf.Lerp(0f, kind == CoralKind.Fan ? 3f : 6f, FinalAscentSummitScree.Roll(s, 6)));
        // Sunk 0.1 below the lowest ground under the footprint, and deeper the wider and more
        // tilted it is.
        float anchor = CoralGroundMin(lay, x, z, bed) - 0.1f - bed * tip * CoralDeg;
        int hue = ReefClusterOf(lay.CoralPatches, reef.FirstPatch, reef.Patches, x, z);
        int look, body, tips;
        CoralColourOf(kind, lay.CoralPatches[hue].Colour, FinalAscentSummitScree.Roll(s, 7), FinalAscentSummitScree.Roll(s, 8),
            FinalAscentSummitScree.Roll(s, 9), out look, out body, out tips);
        // Scenery kinds take the patch colour unchanged.
        look = CoralScenery(kind) ? lay.CoralPatches[hue].Colour : look;
        // Fans face relative to the patch current, with ±8° jitter; other kinds get a random
        // whole-degree yaw.
        float yaw = kind == CoralKind.Fan
            ? 90f - 22.5f * lay.CoralPatches[hue].Current
            + Mathf.Round(16f * FinalAscentSummitScree.Roll(s, 10) - 8f)
            : Mathf.Round(360f * FinalAscentSummitScree.Roll(s, 10));
        lay.ReefTufts.Add(new CoralPiece {
            Kind = kind, Variant = variant, X = x, Y = FinalAscentGrow.Round16(anchor), Z = z, Yaw = yaw,
            Tilt = tip, TiltDir = Mathf.FloorToInt(FinalAscentSummitScree.Roll(s, 11) * 16f) & 15, Scale = scale,
            Colour = look, Body = body, Tips = tips, OnBase = -1 });
        return true;
    }

    /// <summary>
    /// Scatters small litter on reef k, sparser than tufts. R = 5 gives round(2.8) = 3 pieces.
    /// Litter uses lower rise and gap limits (0.04 and 0.05), scale 0.12–0.32 and tilt up to 8.
    /// </summary>
    private static void ReefLitterOf(Layout lay, List<CoralHead> heads, CoralReef reef, int k, uint seed)
    {
        int wanted = Mathf.RoundToInt(3.14159f * reef.R * reef.R * 0.5f / 14f);
        for (int laid = 0, t = 0; t < wanted * 8 && laid < wanted; t++)
        {
            uint th = FinalAscentSummitScree.Mix(seed, 0x0000117e, (uint)(k * 65536 + t));
            float spotX = FinalAscentGrow.Round16(reef.X + reef.Outline * (2f * FinalAscentSummitScree.Roll(th, 1) - 1f));
            float spotZ = FinalAscentGrow.Round16(reef.Z + reef.Outline * (2f * FinalAscentSummitScree.Roll(th, 2) - 1f));
            if (ReefSigned(reef, spotX, spotZ) < 1.25f) continue;
            float ground = Height(lay, spotX, spotZ);
            if (ground > 2.3f || ReefBed(lay, spotX, spotZ, ground) < 0.04f) continue;
            CoralKind kind = LitterKinds[(int)CoralPick(LitterWeights, FinalAscentSummitScree.Roll(th, 3))];
            int variants = CoralVariants(kind);
            int variant = Mathf.Min(variants - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(th, 4) * variants));
            float scale = Mathf.Lerp(0.12f, 0.32f, FinalAscentSummitScree.Roll(th, 5));
            float bed = FinalAscentCoralKit.Radius(kind, variant) * scale;
            if (!ReefBedClear(lay, heads, reef, spotX, spotZ, bed, 0.05f)) continue;
            int tip = Mathf.RoundToInt(Mathf.Lerp(0f, 8f, FinalAscentSummitScree.Roll(th, 6)));
            float anchor = CoralGroundMin(lay, spotX, spotZ, bed) - 0.1f - bed * tip * CoralDeg;
            int hue = ReefClusterOf(lay.CoralPatches, reef.FirstPatch, reef.Patches, spotX, spotZ);
            int look, body, tips;
            CoralColourOf(kind, lay.CoralPatches[hue].Colour, FinalAscentSummitScree.Roll(th, 7), FinalAscentSummitScree.Roll(th, 8),
                FinalAscentSummitScree.Roll(th, 9), out look, out body, out tips);
            // In 65% of pieces the rolled colour is replaced by look 10.
            if (FinalAscentSummitScree.Roll(th, 12) < 0.65f) look = 10;
            lay.ReefTufts.Add(new CoralPiece {
                Kind = kind, Variant = variant, X = spotX, Y = FinalAscentGrow.Round16(anchor), Z = spotZ,
                Yaw = Mathf.Round(360f * FinalAscentSummitScree.Roll(th, 10)), Tilt = tip,
                TiltDir = Mathf.FloorToInt(FinalAscentSummitScree.Roll(th, 11) * 16f) & 15, Scale = scale,
                Colour = look, Body = body, Tips = tips, OnBase = -1 });
            laid++;
        }
    }

    /// <summary>
    /// Places stars for reefs from index `from` onward, about 0.8 per head and at least one. Each
    /// gets up to 40 tries. Stars need depth ≥ 2.5 and rise ≥ 0.10, plus 0.25 clearance from coral.
    /// They must also be 1.5 apart from this reef's other stars.
    /// </summary>
    private static void ReefStarsOf(Layout lay, uint seed, int from = 0)
    {
        if (lay.Reefs.Count == 0) return;
        List<CoralHead> heads = CoralHeadsOf(lay);
        for (int i = from; i < lay.Reefs.Count; i++)
        {
            CoralReef reef = lay.Reefs[i];
            int wanted = Mathf.Max(1, Mathf.RoundToInt(0.8f * reef.Heads));
            int laid = 0;
            List<Vector2> spots = new List<Vector2>();
            for (int t = 0; t < wanted * 40 && laid < wanted; t++)
            {
                uint th = FinalAscentSummitScree.Mix(seed, 0x00005ea5, (uint)(i * 4096 + t));
                float x = FinalAscentGrow.Round16(reef.X + reef.Outline * (2f * FinalAscentSummitScree.Roll(th, 1) - 1f));
                float z = FinalAscentGrow.Round16(reef.Z + reef.Outline * (2f * FinalAscentSummitScree.Roll(th, 2) - 1f));
                float ground = Height(lay, x, z);
                if (ReefSigned(reef, x, z) < 2.5f || ground > 2.3f || ReefBed(lay, x, z, ground) < 0.10f) continue;
                bool free = ReefBedClear(lay, heads, reef, x, z, 0f, 0.25f);
                foreach (Vector2 spot in spots) free &= !Near(x, z, spot.x, spot.y, 1.5f);
                if (!free) continue;
                spots.Add(new Vector2(x, z));
                lay.Stars.Add(new FloorSpot {
                    X = x, Z = z, R = 0.4f, Seed = FinalAscentSummitScree.Mix(th, 161u, 0u),
                    Look = Mathf.Min(4, Mathf.FloorToInt(FinalAscentSummitScree.Roll(th, 8) * 5f)) });
                laid++;
            }
        }
    }

    /// <summary>
    /// Builds one CoralHead per coral spot, in order. Each head sees the earlier nearby heads of
    /// its own reef. Once lay.CoralHeadsKept is set it is returned as is, so later changes to
    /// Corals or Reefs are not seen.
    /// </summary>
    internal static List<CoralHead> CoralHeadsOf(Layout lay)
    {
        if (lay.CoralHeadsKept != null) return lay.CoralHeadsKept;
        List<CoralHead> built = new List<CoralHead>(lay.Corals.Count);
        int[] owner = new int[lay.Corals.Count];
        for (int i = 0; i < owner.Length; i++) owner[i] = -1;
        // Maps each head to its reef; a later reef overwrites an overlapping range.
        for (int i = 0; i < lay.Reefs.Count; i++)
            for (int h = lay.Reefs[i].FirstHead; h < lay.Reefs[i].FirstHead + lay.Reefs[i].Heads && h < owner.Length; h++)
                owner[h] = i;
        int forPatch = -1, anchor = -1;
        List<CoralHead> earlier = new List<CoralHead>();
        for (int i = 0; i < lay.Corals.Count; i++)
        {
            FloorSpot spot = lay.Corals[i];
            // An out-of-range patch index falls back to a Mixed patch built from the spot itself.
            CoralPatch patch = spot.Patch >= 0 && spot.Patch < lay.CoralPatches.Count ? lay.CoralPatches[spot.Patch]
                : new CoralPatch { X = spot.X, Z = spot.Z, Colour = spot.Look, Theme = CoralTheme.Mixed, Seed = spot.Seed };
            earlier.Clear();
            // Heads with no reef start the scan at themselves, so they see no earlier heads.
            int lowest = owner[i] >= 0 ? lay.Reefs[owner[i]].FirstHead : i;
            for (int j = lowest; j < i; j++)
            {
                FloorSpot other = lay.Corals[j];
                if (Near(spot.X, spot.Z, other.X, other.Z, spot.R + other.R + 0.4f * 2f + 0.5f)) earlier.Add(built[j]);
            }
            // The anchor passes on only between consecutive heads of the same patch.
            CoralHead head = CoralHeadOf(lay, spot, patch, spot.Patch == forPatch ? anchor : -1, earlier, owner[i] >= 0);
            built.Add(head);
            forPatch = spot.Patch;
            anchor = head.Anchor;
        }
        lay.CoralHeadsKept = built;
        return built;
    }

    private static uint CoralSlot(FloorSpot head, int slot)
    { return FinalAscentSummitScree.Mix(head.Seed, 0x0000c0a1u, (uint)slot); }

    /// <summary>
    /// Lowest ground at the centre and at 8 points on a circle of radius r, every other of the 16
    /// directions.
    /// </summary>
    internal static float CoralGroundMin(Layout lay, float x, float z, float r)
    {
        float m = Ground(lay, x, z);
        for (int i = 0; i < 16; i += 2)
            m = Mathf.Min(m, Ground(lay, x + DirX[i] * r, z + DirZ[i] * r));
        return m;
    }

    /// <summary>
    /// Weighted pick whose index is the CoralKind value. Example: weights {2,0,3} and roll 0.5 give
    /// r = 2.5, which passes 2 and lands in kind 2. Zero total weight gives Bush.
    /// </summary>
    private static CoralKind CoralPick(int[] weights, float roll)
    {
        int total = 0;
        foreach (int w in weights) total += w;
        if (total <= 0) return CoralKind.Bush;
        float r = roll * total;
        int at = 0;
        for (int i = 0; i < weights.Length; i++)
        { at += weights[i]; if (weights[i] > 0 && r < at) return (CoralKind)i; }
        // If r reaches the total, the last kind with positive weight is returned.
        for (int i = weights.Length - 1; i >= 0; i--) if (weights[i] > 0) return (CoralKind)i;
        return CoralKind.Bush;
    }
}
}
