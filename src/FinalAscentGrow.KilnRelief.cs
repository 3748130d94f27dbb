/*
 * Grows a volcano mesh so that every client computes the same geometry, and places a fall start on
 * the grown slope. KilnHullCore drives the mesh work in order: it welds near corners, finds and
 * seals tees, cuts triangles at the band planes and row planes, maps each corner through KilnMap,
 * and hashes the result. KilnMap raises a point with DomeRaise and, inside the band, slides it
 * along its own horizontal ray by the relief times the rim factor. KilnMapPart also bends normals
 * and tangents through that same map and darkens the red vertex colour. KilnAtan2 replaces the
 * library atan2 wherever an angle feeds the relief. KilnSelfTest exercises these pieces against
 * fixed expectations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TrueFinalAscent;
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentGrow
{
    /// <summary>
    /// True only when chain building is on and at least one kiln instance has a positive vertical
    /// growth. With no instances it returns false.
    /// </summary>
    internal static bool AnyGrownKiln
    {
        get
        {
            // Returning here skips enumerating the instances when chain building is off.
            if (!FinalAscentBuilder.ChainBuild) return false;
            foreach (ChainInstance place in FinalAscentChain.Instances)
                if (place.Kind == ChainKind.Kiln && place.Grow.y > 0f) return true;
            return false;
        }
    }

    /// <summary>The volcano's reach child when the cone has one, else the cone itself.</summary>
    internal static GameObject VolcanoReach(GameObject cone) => cone != null && cone.transform.Find(KilnReachName) is Transform reach && reach != null ? reach.gameObject : cone;

    /// <summary>
    /// Starts from the vanilla pose moved by shift; `how` stays null when nothing is grown.
    /// Otherwise it builds the same relief the mesh uses, raises the vanilla height, and may turn
    /// the start angle onto a nearby gully. It then casts a ray inward at the raised height to find
    /// the real mantle surface. When no model exists or nothing is hit, it falls back to mapping
    /// the point through KilnMap, so the start still follows the relief.
    /// </summary>
    internal static UnityEngine.Pose KilnFallStart(ChainInstance place, UnityEngine.Pose vanilla, Vector3 shift, out string how)
    {
        how = null;
        UnityEngine.Pose v0 = new UnityEngine.Pose(vanilla.position + shift, vanilla.rotation);
        float h = place != null ? place.Grow.y : 0f;
        float[] b = FinalAscentGrow.Of(ChainKind.Kiln).Bands;
        // The negated test also treats a NaN growth as not grown.
        if (!(h > 0f) || b == null || place.Root == null) return v0;
        Transform mod = place.Root.transform.Find(KilnModelPath);
        Transform cap = KilnCap(place, place.Root.transform, out _);
        FinalAscentGrow.KilnRelief relief = FinalAscentGrow.KilnRelief.Of(b, h, KilnSalt(place), cap != null);
        // The horizontal offset from the volcano axis, with z stored in the vector's y component.
        Vector2 d = new Vector2(vanilla.position.x - KilnAxis.x, vanilla.position.z - KilnAxis.y);
        float oldH = DomeRaise(b, h, vanilla.position.y);
        float oldTheta = KilnAtan2(d.y, d.x);
        float gullyH;
        // wrap is the signed shortest turn to the gully. For example, with oldTheta 3.0 and gullyH
        // -3.0, the raw difference is -6.0; KilnWrap gives -6.0 + 2π ≈ 0.283, a small step across
        // the ±π seam rather than almost a full turn back.
        float wrap = relief.GullyNear(oldTheta, oldH, 0.4f, out gullyH) ? KilnWrap(gullyH - oldTheta) : 0f;
        float wrapFrom = oldTheta + wrap;
        Vector3 fanOut = new Vector3(Mathf.Cos(wrapFrom), 0f, Mathf.Sin(wrapFrom));
        Vector3 center = new Vector3(KilnAxis.x, oldH, KilnAxis.y) + shift;
        // The angle is negated because a positive Unity yaw about up turns +x toward -z, which
        // lowers the atan2(z, x) angle. This way the heading turns by the same amount as the
        // position did.
        Quaternion aim = Quaternion.AngleAxis(-wrap * Mathf.Rad2Deg, Vector3.up) * vanilla.rotation;
        if (mod != null)
        {
            RaycastHit best = default;
            bool any = false;
            // The ray starts 400 m out along fanOut and runs 400 m back toward the axis point,
            // ignoring triggers. Only colliders under the model count, and the nearest of them is
            // kept.
            foreach (RaycastHit c in Physics.RaycastAll(center + fanOut * 400f, -fanOut, 400f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                if (c.collider != null && c.collider.transform.IsChildOf(mod) && (!any || c.distance < best.distance)) { best = c; any = true; }
            if (any)
            {
                how = wrap != 0f ? $"gully {wrap * Mathf.Rad2Deg:+0;-0} deg" : "no gully near";
                // Lifting the point 0.3 m along the surface normal keeps the start off the surface
                // itself.
                return new UnityEngine.Pose(best.point + best.normal * 0.3f, aim);
            }
        }
        // The fallback maps the vanilla axis-space point, unraised, through the same map the mesh
        // uses, then returns it to world space with the shift.
        how = "no mantle hit, mapped";
        Vector3 mapped = KilnMap(new Vector3(d.x, vanilla.position.y, d.y), b, h, relief);
        return new UnityEngine.Pose(new Vector3(mapped.x + KilnAxis.x, mapped.y, mapped.z + KilnAxis.y) + shift, aim);
    }

    /// <summary>Wraps an angle difference into [-PI, PI).</summary>
    internal static float KilnWrap(float a) { const float T = 2f * Mathf.PI; return a - T * Mathf.Floor((a + Mathf.PI) / T); }

    /// <summary>
    /// Ordinary float arithmetic, so every client gets the same angle. |error| under 2e-5 rad
    /// (reported at the self-test).
    /// </summary>
    internal static float KilnAtan2(float y, float x)
    {
        // The ratio a = min/max always lies in [0, 1], where the polynomial approximates atan.
        // Reflections then rebuild the octant. For example, x = -1 and y = 1 give a = 1 and r ≈
        // 0.7854; x < 0 turns this into π - r ≈ 2.356, and y > 0 keeps the sign.
        float ax = Mathf.Abs(x), ay = Mathf.Abs(y);
        float mx = Mathf.Max(ax, ay);
        // The origin has no direction and returns 0 instead of dividing by zero.
        if (mx <= 0f) return 0f;
        float a = Mathf.Min(ax, ay) / mx, s = a * a;
        float r = a * (0.99997723f + s * (-0.33262348f + s * (0.19354346f + s * (-0.11643287f + s * (0.05265332f + s * -0.0117212f)))));
        if (ay > ax) r = Mathf.PI * 0.5f - r;
        if (x < 0f) r = Mathf.PI - r;
        return y < 0f ? -r : r;
    }

    /// <summary>
    /// The ramp input is 0 at KilnRimInner and reaches 1 thirty metres further out; Smooth shapes
    /// that ramp into the rim factor.
    /// </summary>
    private static float KilnRim(float r)
    {
        return FinalAscentSummitScree.Smooth((r - KilnRimInner) / 30f);
    }

    /// <summary>
    /// One vertex through the relief, in axis space: the dome raise, then a slide along the vertex's
    /// own horizontal ray scaled by the rim factor. Outside the bands there is no slide. The result
    /// depends on nothing but the point, bands and relief, so every client maps the same vertex to
    /// the same place.
    /// </summary>
    internal static Vector3 KilnMap(Vector3 p, float[] bands, float dH, KilnRelief relief)
    {
        float up = DomeRaise(bands, dH, p.y);
        // The band test is exclusive at both ends, so corners lying exactly on a band plane are
        // only raised. A null relief also means raise only.
        if (relief == null || !(p.y > bands[0]) || !(p.y < bands[bands.Length - 1])) return new Vector3(p.x, up, p.z);
        float r = Mathf.Sqrt(p.x * p.x + p.z * p.z);
        float cap = KilnRim(r);
        // Corners on the axis (r = 0) would divide by zero in the scale below, so they are only
        // raised.
        if (cap <= 0f || r <= 0f) return new Vector3(p.x, up, p.z);
        float slide = relief.At(KilnAtan2(p.z, p.x), up) * cap;
        // For example, r = 100 and slide = 5 give scale 1.05: x and z move to radius 105 along the
        // same ray, and the slide leaves the height unchanged.
        float scale = (r + slide) / r;
        return new Vector3(p.x * scale, up, p.z * scale);
    }

    // The rock's hull: mesh geometry in → relief'd out → print of the relief'd geometry.
    internal static KilnHull KilnHullCore(List<KilnPart> parts, KilnFrame frame, float[] bands, float dH, KilnRelief relief, bool keep = false)
    {
        // The order matters. Welding comes before the tee search, so the search sees corners
        // already merged within 5 mm. Sealing comes before cutting, so the new pieces inherit
        // closed edges. Mapping comes last, so the hash describes the final geometry.
        float b0 = bands[0], b1 = bands[bands.Length - 1];
        var hull = new KilnHull { Parts = parts };
        hull.Welded = KilnWeld(parts, frame, bands);

        var hullParts = new List<HullPart>();
        foreach (KilnPart part in parts)
        {
            // TrianglesBefore counts the triangles before sealing and tessellation; TrianglesAfter
            // is summed later by KilnTessellate.
            hullParts.Add(new HullPart { Pos = part.P.ToArray(), Subs = part.Subs });
            foreach (int[] sub in part.Subs) hull.TrianglesBefore += sub.Length / 3;
        }
        bool Bent(Vector3 a, Vector3 b) => KilnBent(frame, bands, a, b);
        // Dividing by frame.Scale turns the world-scale reach and tolerance into part units,
        // matching the 5 mm weld cell.
        hull.Open = HullTees(hullParts, Bent, HullTeeReach / frame.Scale, 2f / frame.Scale);

        // sealed_ is indexed like parts, which the loop below relies on.
        var sealed_ = HullSeal(hullParts, hull.Open, out int sealTees);
        hull.Tees = sealTees;
        // Row bands of about 8 m of grown height.
        float stretch = (b1 - b0 + dH) / (b1 - b0);
        int rows = Mathf.Max(1, Mathf.CeilToInt((b1 - b0) * stretch / 8f));
        hull.Rows = rows;
        float step = (b1 - b0) / rows;
        for (int i = 0; i < parts.Count; i++)
        {
            KilnPart part = parts[i];
            var rel = sealed_[i];
            hull.Hosts += rel.Hosts;
            foreach (HullAdd a in rel.Adds)
            {
                // A negative C marks an edge insert: a new corner is interpolated on edge A-B and
                // then placed exactly at the sealed point. Otherwise the add is a centre of three
                // corners.
                if (a.C < 0) part.P[part.Lerp(a.A, a.B, a.U)] = a.Point;
                else part.Centre(a.A, a.B, a.C);
            }
            // The sealed triangle lists replace the old ones before tessellation reads them.
            part.Subs = rel.Subs;
            KilnTessellate(part, frame, b0, b1, rows, step, ref hull.TrianglesAfter);
            // With keep set, the positions are snapshot after tessellation but before mapping.
            if (keep) hull.Tessellated.Add(part.P.ToArray());
            part.Changed = KilnMapPart(part, frame, bands, dH, relief, hull);
            hull.Prints.Add(KilnPrint(part, frame));
        }
        return hull;
    }

    /// <summary>Corners within 5 mm (in world scale) of an earlier corner inside the band and off the axis column take that corner's position.</summary>
    private static int KilnWeld(List<KilnPart> parts, KilnFrame frame, float[] bands)
    {
        // The cell is 5 mm in part units. Searching the 27 cells around a key finds any earlier
        // corner within one cell length. The first corner seen wins, and a snapped corner is not
        // added to the grid itself.
        float cell = 0.005f / frame.Scale;
        var seen = new Dictionary<Vector3Int, List<Vector3>>();
        int merged = 0;
        foreach (KilnPart part in parts)
            for (int i = 0; i < part.P.Count; i++)
            {
                Vector3 p = part.P[i];
                Vector3 axis = frame.ToAxis.MultiplyPoint3x4(p);
                // Only corners strictly inside the band and at least 60 m off the axis (r² ≥ 3600)
                // take part. The band test uses axis coordinates, but the grid key uses part
                // coordinates.
                if (!(axis.y > bands[0] && axis.y < bands[bands.Length - 1]) || axis.x * axis.x + axis.z * axis.z < 3600f) continue;
                var key = new Vector3Int(Mathf.FloorToInt(p.x / cell), Mathf.FloorToInt(p.y / cell), Mathf.FloorToInt(p.z / cell));
                bool done = false;
                for (int dx = -1; dx <= 1 && !done; dx++)
                for (int dy = -1; dy <= 1 && !done; dy++)
                for (int dz = -1; dz <= 1 && !done; dz++)
                    if (seen.TryGetValue(new Vector3Int(key.x + dx, key.y + dy, key.z + dz), out List<Vector3> bucket))
                        foreach (Vector3 c in bucket)
                            if ((c - p).sqrMagnitude <= cell * cell) { if (!c.Equals(p)) { part.P[i] = c; merged++; } done = true; break; }
                if (!done) { if (!seen.TryGetValue(key, out List<Vector3> fresh)) seen[key] = fresh = new List<Vector3>(); fresh.Add(p); }
            }
        return merged;
    }

    /// <summary>
    /// An edge can carry the relief either when HullBent says so or when its height span overlaps
    /// the open band while either end lies beyond 60 m from the axis.
    /// </summary>
    private static bool KilnBent(KilnFrame frame, float[] bands, Vector3 a, Vector3 b)
    {
        Vector3 va = frame.ToAxis.MultiplyPoint3x4(a), vb = frame.ToAxis.MultiplyPoint3x4(b);
        if (HullBent(bands, va.y, vb.y)) return true;
        // An edge reaching into the band off the axis column can carry the relief.
        float lo = Mathf.Min(va.y, vb.y);
        return Mathf.Max(va.y, vb.y) > bands[0] && lo < bands[bands.Length - 1] && Mathf.Max(va.x * va.x + va.z * va.z, vb.x * vb.x + vb.z * vb.z) > 3600f;
    }

    /// <summary>
    /// Cuts every triangle at both block planes. Pieces whose centroid lies inside the block and that
    /// reach 70 m or more off the axis are split once and then cut at each row plane they span; all
    /// other pieces are kept as they are. The survivors replace the triangle lists.
    /// </summary>
    private static void KilnTessellate(KilnPart part, KilnFrame frame, float b0, float b1, int rows, float step, ref int triangles)
    {
        // One cuts cache serves the whole part, so neighbouring triangles reuse the same new
        // corner on a shared edge. Plane ids are 0 for b0 and 1 for b1. Row planes use 1 + r, and
        // because r starts at 1 they never collide with b1's id. Midpoints use 1023.
        var cuts = new Dictionary<long, int>();
        var sink = new List<int>();
        var kept = new List<int>();
        for (int s = 0; s < part.Subs.Length; s++)
        {
            int[] tris = part.Subs[s];
            var next = new List<int>(tris.Length);
            for (int k = 0; k + 2 < tris.Length; k += 3)
            {
                // sink starts as one triangle; each KilnCut may replace it with its pieces.
                sink.Clear(); sink.Add(tris[k]); sink.Add(tris[k + 1]); sink.Add(tris[k + 2]);
                KilnCut(part, frame, sink, kept, b0, 0, cuts);
                KilnCut(part, frame, sink, kept, b1, 1, cuts);
                for (int t = 0; t + 2 < sink.Count; t += 3)
                {
                    int a = sink[t], b = sink[t + 1], c = sink[t + 2];
                    Vector3 centroid = frame.ToAxis.MultiplyPoint3x4((part.P[a] + part.P[b] + part.P[c]) / 3f);
                    // A piece is refined only when its centroid lies strictly inside the band and
                    // some corner is at least 70 m from the axis (r² ≥ 4900).
                    bool cap = centroid.y > b0 && centroid.y < b1 && Mathf.Max(KilnR2(frame, part.P[a]), Mathf.Max(KilnR2(frame, part.P[b]), KilnR2(frame, part.P[c]))) >= 4900f;
                    if (!cap) { KilnKeep(next, a, b, c); continue; }
                    kept.Clear(); kept.Add(a); kept.Add(b); kept.Add(c);
                    for (int pass = 0; pass < 1; pass++) KilnSplit(part, kept, cuts);
                    var survivors = new List<int>(kept);
                    var clipped = new List<int>();
                    // The row span is taken from the piece's own corners, before any splitting.
                    float yLo = Mathf.Min(frame.Y(part.P[a]), Mathf.Min(frame.Y(part.P[b]), frame.Y(part.P[c])));
                    float yHi = Mathf.Max(frame.Y(part.P[a]), Mathf.Max(frame.Y(part.P[b]), frame.Y(part.P[c])));
                    // For example, with b0 = 800, step = 6, yLo = 815 and yHi = 830, band = 2 and
                    // lastBand = 5, so planes 812 to 830 are tried. Planes that do not cross a
                    // triangle leave it unchanged.
                    int band = Mathf.Max(1, Mathf.FloorToInt((yLo - b0) / step));
                    int lastBand = Mathf.Min(rows - 1, Mathf.CeilToInt((yHi - b0) / step));
                    for (int r = band; r <= lastBand; r++)
                        KilnCut(part, frame, survivors, clipped, b0 + r * step, 1 + r, cuts);
                    for (int u = 0; u + 2 < survivors.Count; u += 3) KilnKeep(next, survivors[u], survivors[u + 1], survivors[u + 2]);
                }
            }
            // The refined list replaces this sub, and its triangle count is added to the running
            // total.
            part.Subs[s] = next.ToArray();
            triangles += next.Count / 3;
        }
    }

    private static float KilnR2(KilnFrame frame, Vector3 p)
    {
        Vector3 q = frame.ToAxis.MultiplyPoint3x4(p);
        return q.x * q.x + q.z * q.z;
    }

    /// <summary>A corner-collapsed piece is dropped: it covers no area.</summary>
    private static void KilnKeep(List<int> kept, int a, int b, int c)
    {
        // Index equality catches pieces whose corners KilnEdgeCut snapped onto an existing
        // endpoint.
        if (a == b || b == c || c == a) return;
        kept.Add(a); kept.Add(b); kept.Add(c);
    }

    /// <summary>Splits every triangle whose corners are not all on one side of the plane, inserting each crossing edge's corner once per edge and plane.</summary>
    private static void KilnCut(KilnPart part, KilnFrame frame, List<int> tris, List<int> spare, float plane, int id, Dictionary<long, int> cuts)
    {
        // spare is the output buffer. When nothing crosses the plane, tris is left untouched and
        // spare's contents are ignored.
        spare.Clear();
        bool cut = false;
        for (int k = 0; k + 2 < tris.Count; k += 3)
        {
            int a = tris[k], b = tris[k + 1], c = tris[k + 2];
            bool pa = frame.Y(part.P[a]) >= plane, pb = frame.Y(part.P[b]) >= plane, pc = frame.Y(part.P[c]) >= plane;
            int n = (pa ? 1 : 0) + (pb ? 1 : 0) + (pc ? 1 : 0);
            if (n == 0 || n == 3) { spare.Add(a); spare.Add(b); spare.Add(c); continue; }
            cut = true;
            // With one corner on or above the plane the lone corner is the true one; with two, the
            // lone corner is the false one. So pa == odd picks it out.
            bool odd = n == 1; // one corner on the minority side: that's the corner carrying both edges
            int x, y, z;
            // Each branch rotates the corners cyclically, which keeps the winding order.
            if (pa == odd) { x = a; y = b; z = c; }
            else if (pb == odd) { x = b; y = c; z = a; }
            else { x = c; y = a; z = b; }
            int mxy = KilnEdgeCut(part, frame, x, y, plane, id, cuts), mxz = KilnEdgeCut(part, frame, x, z, plane, id, cuts);
            // The tip triangle sits on the lone corner's side; the other two split the remaining
            // quad y, z, mxz, mxy. All three keep the original winding.
            spare.Add(x); spare.Add(mxy); spare.Add(mxz);
            spare.Add(mxy); spare.Add(y); spare.Add(z);
            spare.Add(mxy); spare.Add(z); spare.Add(mxz);
        }
        if (!cut) return;
        tris.Clear();
        tris.AddRange(spare);
    }

    /// <summary>The plane crossing of an edge; an endpoint within 5 mm of the plane is returned itself, so no sliver corner is made.</summary>
    private static int KilnEdgeCut(KilnPart part, KilnFrame frame, int a, int b, float plane, int id, Dictionary<long, int> cuts)
    {
        // The cache is checked before the corners are reordered, which is safe because KilnKey
        // ignores order.
        long key = KilnKey(a, b, id);
        if (cuts.TryGetValue(key, out int found)) return found;
        if (KilnBefore(part.P[b], part.P[a])) { int s = a; a = b; b = s; } // interpolating both ways disagrees by a few ulps; key by the smaller
        const float snap = 0.005f;
        float ya = frame.Y(part.P[a]), yb = frame.Y(part.P[b]);
        // For example, with plane 800 and ya = 799.997, a is returned itself. Otherwise the new
        // corner is interpolated at t = (plane - ya) / (yb - ya).
        int mid = Mathf.Abs(plane - ya) <= snap ? a : Mathf.Abs(yb - plane) <= snap ? b : part.Lerp(a, b, (plane - ya) / (yb - ya));
        cuts[key] = mid;
        return mid;
    }

    private static void KilnSplit(KilnPart part, List<int> tris, Dictionary<long, int> cuts)
    {
        // Each triangle becomes four: three corner triangles plus the middle one built from the
        // midpoints. Every piece keeps the parent's winding.
        var spare = new List<int>(tris.Count * 4);
        for (int k = 0; k + 2 < tris.Count; k += 3)
        {
            int a = tris[k], b = tris[k + 1], c = tris[k + 2];
            int mab = KilnMidOf(part, a, b, cuts), mbc = KilnMidOf(part, b, c, cuts), mca = KilnMidOf(part, c, a, cuts);
            spare.Add(a); spare.Add(mab); spare.Add(mca);
            spare.Add(mab); spare.Add(b); spare.Add(mbc);
            spare.Add(mca); spare.Add(mbc); spare.Add(c);
            spare.Add(mab); spare.Add(mbc); spare.Add(mca);
        }
        tris.Clear();
        tris.AddRange(spare);
    }

    /// <summary>The shared midpoint of an edge, made once per edge.</summary>
    private static int KilnMidOf(KilnPart part, int a, int b, Dictionary<long, int> cuts)
    {
        // Id 1023 keeps midpoint entries apart from plane cuts of the same edge within the shared
        // cache.
        long key = KilnKey(a, b, 1023);
        if (!cuts.TryGetValue(key, out int found)) { found = part.Mid(a, b); cuts[key] = found; }
        return found;
    }

    /// <summary>Order-independent edge key.</summary>
    private static long KilnKey(int a, int b, int id)
    {
        // The lower index sits from bit 34, the higher from bit 10, and the id in the low 10 bits.
        // For example, (5, 3, 2) and (3, 5, 2) both give (3 << 34) | (5 << 10) | 2.
        long lo = Math.Min(a, b), hi = Math.Max(a, b);
        return (lo << 34) | (hi << 10) | (id & 1023);
    }

    /// <summary>
    /// Orders positions by x, then y, then z.
    /// </summary>
    private static bool KilnBefore(Vector3 a, Vector3 b) => a.x < b.x || (a.x == b.x && (a.y < b.y || (a.y == b.y && a.z < b.z)));

    /// <summary>
    /// Maps every corner through KilnMap in axis space. Inside the band the radial slide is tracked on
    /// the hull and the brightness is carved by the rim factor; near the band the normals and tangents
    /// are bent with the map. Returns whether anything moved.
    /// </summary>
    private static bool KilnMapPart(KilnPart part, KilnFrame frame, float[] bands, float dH, KilnRelief relief, KilnHull hull)
    {
        float b0 = bands[0];
        float b1 = bands[bands.Length - 1];
        bool changed = false;
        float[] shade = null; // brightness multiplier per vertex; lazily allocated on the first carved vertex
        for (int i = 0; i < part.P.Count; i++)
        {
            Vector3 p = frame.ToAxis.MultiplyPoint3x4(part.P[i]);
            Vector3 mapped = KilnMap(p, bands, dH, relief);
            // Corners the map leaves exactly in place are skipped entirely, normals and tangents
            // included.
            if (mapped == p) continue;
            changed = true;
            if (p.y > b0 && p.y < b1)
            {
                float r = Mathf.Sqrt(p.x * p.x + p.z * p.z);
                // ds is the radial slide that was applied; the hull keeps its lowest and highest
                // values across all parts.
                float ds = Mathf.Sqrt(mapped.x * mapped.x + mapped.z * mapped.z) - r; // radial part of the map
                hull.MinD = Mathf.Min(hull.MinD, ds);
                hull.MaxD = Mathf.Max(hull.MaxD, ds);
                float cap = relief != null ? KilnRim(r) : 0f;
                if (cap > 0f)
                {
                    shade ??= new float[part.P.Count];
                    // The carve fades with the rim factor. For example, Shade = 0.8 and cap = 0.5
                    // give 1 + (0.8 - 1) × 0.5 = 0.9.
                    shade[i] = 1f + (relief.Shade(KilnAtan2(mapped.z, mapped.x), mapped.y) - 1f) * cap;
                }
            }
            // A one-metre margin on each side lets normals just outside the band bend too, since
            // the difference stencil reaches into it.
            if (p.y > b0 - 1f && p.y < b1 + 1f)
            {
                if (part.N != null)
                {
                    Vector3 n = frame.ToAxis.MultiplyVector(part.N[i]).normalized;
                    Vector3 dn = KilnBendNormal(p, n, bands, dH, relief);
                    part.N[i] = frame.FromAxis.MultiplyVector(dn).normalized;
                }
                if (part.T != null) // handedness (w) kept
                {
                    Vector4 t = part.T[i];
                    Vector3 du = frame.ToAxis.MultiplyVector(new Vector3(t.x, t.y, t.z)).normalized;
                    Vector3 bent = KilnJacobian(p, du, bands, dH, relief);
                    Vector3 dt = frame.FromAxis.MultiplyVector(bent).normalized;
                    part.T[i] = new Vector4(dt.x, dt.y, dt.z, t.w);
                }
            }
            // Only the displacement is carried back through FromAxis, and it is added to the
            // original position.
            part.P[i] = part.P[i] + frame.FromAxis.MultiplyVector(mapped - p);
        }
        // Parts the map did not touch keep their colours exactly as they were.
        if (changed) KilnShadePart(part, shade);
        return changed;
    }

    /// <summary>Installs per-corner brightness carves in the vertex colours' red channel; uncarved corners stay white.</summary>
    private static void KilnShadePart(KilnPart part, float[] shade)
    {
        // A part without colours gets all-white ones, even when nothing was carved.
        if (part.C == null) { part.C = new List<Color>(part.P.Count); for (int i = 0; i < part.P.Count; i++) part.C.Add(Color.white); }
        if (shade == null) return;
        for (int i = 0; i < shade.Length; i++)
            if (shade[i] > 0f && shade[i] < 1f) { Color c = part.C[i]; part.C[i] = new Color(c.r * shade[i], c.g, c.b, c.a); }
    }

    /// <summary>Directional derivative of the map along d, as a central difference over d itself.</summary>
    private static Vector3 KilnJacobian(Vector3 l, Vector3 d, float[] bands, float dH, KilnRelief relief)
    {
        // d has unit length, so the result is the mapped image of a one-metre step and is not
        // divided by a step size.
        Vector3 half = d * (1f / 2f);
        return KilnMap(l + half, bands, dH, relief) - KilnMap(l - half, bands, dH, relief);
    }

    /// <summary>The normal bent with the map: the cross product of two mapped tangent directions; falls back to n when they collapse.</summary>
    internal static Vector3 KilnBendNormal(Vector3 l, Vector3 n, float[] bands, float dH, KilnRelief relief)
    {
        // e1 is perpendicular to n. When n is nearly vertical, the cross product with up
        // collapses, so right is used instead.
        Vector3 e1 = Vector3.Cross(n, Vector3.up);
        if (e1.sqrMagnitude < 1e-6f) e1 = Vector3.Cross(n, Vector3.right);
        e1 = e1.normalized;
        Vector3 e2 = Vector3.Cross(n, e1);
        // Under an identity map, cross(e1, cross(n, e1)) equals n, so the bent normal keeps the
        // original orientation.
        Vector3 bent = Vector3.Cross(KilnJacobian(l, e1, bands, dH, relief), KilnJacobian(l, e2, bands, dH, relief));
        return bent.sqrMagnitude > 1e-12f ? bent.normalized : n;
    }

    /// <summary>Fold of the part's axis-space positions snapped to 1/16 m, immune to small float noise.</summary>
    private static uint KilnPrint(KilnPart part, KilnFrame frame)
    {
        // This is the 32-bit FNV offset basis. Each coordinate is rounded to a 1/16 m step before
        // folding; for example, q.x = 10.02 gives round(160.32) = 160.
        uint h = 2166136261u;
        foreach (Vector3 p in part.P)
        {
            Vector3 q = frame.ToAxis.MultiplyPoint3x4(p);
            h = FinalAscentSummitScree.Fold(h, Mathf.RoundToInt(q.x * 16f));
            h = FinalAscentSummitScree.Fold(h, Mathf.RoundToInt(q.y * 16f));
            h = FinalAscentSummitScree.Fold(h, Mathf.RoundToInt(q.z * 16f));
        }
        return h;
    }

    /// <summary>Checks the relief, the angle polynomial, the tile cost and the mood zone of the grown volcano.</summary>
    internal static void KilnSelfTest(Action<string, bool, string> check)
    {
        // For each growth from GiantFrom to 500 % in 100 % steps, it builds the relief twice with
        // salt 77 to test determinism and once with salt 78 to test salt dependence. A capped
        // variant must be zero inside the angle window tested below.
        float[] bands = Of(ChainKind.Kiln).Bands;
        bool ok = true;
        string note = "";
        float lowest = 0f, highest = 0f;
        for (int pct = GiantFrom; pct <= 500; pct += 100)
        {
            float grow = PlanOf(ChainKind.Kiln).Growth[pct].y;
            KilnRelief relief = KilnRelief.Of(bands, grow, 77u, false);
            KilnRelief twin = KilnRelief.Of(bands, grow, 77u, false);
            KilnRelief other = KilnRelief.Of(bands, grow, 78u, false);
            KilnRelief capped = KilnRelief.Of(bands, grow, 77u, true);
            bool salted = false;
            // Samples heights from the band floor up to the grown top in 7.3 m steps, and angles
            // in 0.07 rad steps.
            for (float y = bands[0]; y <= bands[1] + grow; y += 7.3f)
                for (float theta = -3.1f; theta < 3.14f; theta += 0.07f)
                {
                    float at = relief.At(theta, y);
                    ok &= at == twin.At(theta, y) && !float.IsNaN(at);
                    salted |= at != other.At(theta, y);
                    lowest = Mathf.Min(lowest, at);
                    highest = Mathf.Max(highest, at);
                    if (Mathf.Abs(KilnWrap(theta - 1.548107f)) < 0.43633232f && capped.At(theta, y) != 0f)
                    {
                        ok = false;
                        note = $"back {theta:F2}/{y:F0}";
                    }
                }
            // The relief must also vanish at both band ends and have at least eight ridges.
            ok &= salted && relief.At(0.3f, bands[0]) == 0f && relief.At(0.3f, bands[1] + grow) == 0f && relief.Ridges.Count >= 8;
            var foot = new Vector3(150f, 900f, 40f);
            var top = new Vector3(-90f, 1150f, 70f);
            // The foot must stay fixed, and the top must rise by exactly the growth.
            ok &= KilnMap(foot, bands, grow, relief) == foot && KilnMap(top, bands, grow, relief) == new Vector3(top.x, top.y + grow, top.z);
            Vector3 normal = new Vector3(0.6f, 0.2f, 0.77f).normalized;
            ok &= (KilnBendNormal(top, normal, bands, grow, relief) - normal).sqrMagnitude < 1e-6f;
            var shaft = new Vector3(20f, 1000f, -15f);
            Vector3 shaftMapped = KilnMap(shaft, bands, grow, relief);
            // The shaft point lies 25 m off the axis, inside the 60 m column, so the map must
            // leave its x and z unchanged.
            ok &= shaftMapped.x == shaft.x && shaftMapped.z == shaft.z;
        }
        check("Kiln relief: deterministic, salt-dependent, zero at both ends and in the summit back, ridges 8+, foot fixed, top + growth, shaft plain",
            ok && lowest >= -31f && highest <= 26f,
            string.Format(CultureInfo.InvariantCulture, "relief {0:0.0}..{1:0.0} m", lowest, highest) + (note.Length > 0 ? " " + note : ""));

        // Sweeps full turns in 0.01 rad steps and compares KilnAtan2 with the true angle, using
        // KilnWrap to ignore the ±π seam.
        float worst = 0f;
        for (float t = -3.1f; t < 3.14f; t += 0.01f)
            worst = Mathf.Max(worst, Mathf.Abs(KilnWrap(KilnAtan2(Mathf.Sin(t), Mathf.Cos(t)) - t)));
        check("Kiln atan2 polynomial within 2e-5 rad", worst < 2e-5f, worst.ToString("E1", CultureInfo.InvariantCulture));

        // Each row holds a shaft's start height, end height and lane count.
        float[,] shafts = { { 913.6f, 1143.6f, 330f }, { 848.6f, 1148.6f, 35f }, { 881.3f, 1101.3f, 10f }, { 783.3f, 1183.3f, 50f } };
        int props = 0;
        bool covered = true;
        float giant = PlanOf(ChainKind.Kiln).Growth[GiantFrom].y;
        for (int s = 0; s < shafts.GetLength(0); s++)
        {
            float from = shafts[s, 0], to = shafts[s, 1];
            int lanes = (int)shafts[s, 2];
            float length = to - from;
            // rise is the extra height the giant growth adds over the shaft's length; the tiles
            // must reach length + rise within 0.1.
            float rise = DomeRaise(bands, giant, to) - DomeRaise(bands, giant, from) - length;
            float reach = 0f;
            foreach (LineTile tile in StackPlan(length, rise, lanes))
            {
                props += tile.Count;
                reach = Mathf.Max(reach, tile.Shift + length * tile.Share * 0.5f + length * 0.5f);
            }
            covered &= Mathf.Abs(reach - length - rise) < 0.1f;
        }
        float fall = KilnRectHeight(new Vector3(1f, 0f, 0f), new Vector3(0f, 0.866f, 0.5f), new Vector2(150f, 450f));
        int outer = 0;
        foreach (LineTile tile in StackPlan(Round16(fall), giant, 3)) outer += tile.Count;
        // Two outer falls share the same tile plan, so their props are counted twice.
        props += 2 * outer;
        var plan = PlanOf(ChainKind.Kiln);
        check("Kiln tiles: shaft lines covered to the grown top, props per +100 % near the cost table",
            covered && Mathf.Abs(fall - 389.7f) < 0.5f && !(Mathf.Abs(props - plan.PropsPer100) > plan.PropsPer100 / 10),
            $"{props} props ({outer} x 2 outer falls), table {plan.PropsPer100}");

        // The mood zone's floor must stay where it was (759.6 - 260 = 499.6). Its roof must equal
        // DomeRaise of the old top (759.6 + 260 = 1019.6).
        ZoneSpan(bands, 1460f, 759.6f, 520f, out float lift, out float widen);
        float floor = 759.6f + lift - (520f + widen) * 0.5f;
        float roof = 759.6f + lift + (520f + widen) * 0.5f;
        check("Kiln mood zone: floor kept, top mapped through the band",
            Mathf.Abs(floor - 499.6f) < 0.01f && Mathf.Abs(roof - DomeRaise(bands, 1460f, 1019.6f)) < 0.01f,
            string.Format(CultureInfo.InvariantCulture, "top {0:0.0}", roof));
    }
}
