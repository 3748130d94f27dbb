/*
 * Builds rib rocks and lava veins for the kiln cone, and plans how mesa spawners grow. KilnRocks
 * bins the outer wall of changed hull parts into angle/height cells and walks each standing ridge
 * to choose rock spots. KilnPlaceRocks then turns those spots into scaled, tilted and repainted
 * prefab copies under one holder, and returns a summary string. KilnVeins clips each outer-wall
 * triangle against every gully's vein strip and gathers the pieces into one triangle soup. The
 * Mesa helpers build a stepped cap profile, find each spawner's role by path and nearest X, and
 * turn a spawner plus a growth vector into MesaPiece entries, with height 700 as the split line.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        // Loose rocks along the cone's ribs, one per spot, under one
        // holder parented to the cone.
        private static string KilnPlaceRocks(
            Transform root, Transform cone, Vector3 axisWorld,
            List<FinalAscentGrow.KilnRockSpot> spots,
            FinalAscentGrow.KilnReport report)
        {
            // Nothing is created when there are no spots, not even the holder, so the cone gets no
            // empty child.
            if (spots.Count == 0) return "rocks none";
            // Plain rocks come from KilnRockSource and fall back to KilnFoundationSource only when
            // the first path yields no usable prefab. Pillar prefabs for lava spots have no
            // fallback path of their own.
            List<FinalAscentGrow.KilnRockKit> kits = KilnRockKits(
                root, KilnRockSource, KilnFoundationSource);
            List<FinalAscentGrow.KilnRockKit> lavaKits = KilnRockKits(
                root, KilnPillarSource, null);
            if (kits.Count == 0)
            {
                Plugin.Log.LogWarning("[FinalAscent] Grow Kiln: no usable rock prefab under '" +
                    "Volcano/Volcano_Segment/Edges/Rocks' - rib rocks left out (PEAK update?).");
                return "rocks without prefab";
            }
            // No pillar prefab: lava spots take the plain rocks.
            if (lavaKits.Count == 0) lavaKits = kits;
            // The paint is looked up under the cone first and then under the whole root. The first
            // match wins.
            Material paint = FinalAscentSolo.MaterialUnder(cone.gameObject, KilnRockPaint) ??
                FinalAscentSolo.MaterialUnder(root.gameObject, KilnRockPaint);
            if (paint == null)
            {
                Plugin.Log.LogWarning("[FinalAscent] Grow Kiln: no '" + KilnRockPaint +
                    "' under the root - rib rocks keep their prefab paint (PEAK update?).");
            }
            // One holder under the cone groups every rock. With worldPositionStays false, it takes
            // the cone's transform as its own frame.
            Transform holder = new GameObject(KilnRocksName).transform;
            holder.SetParent(cone, false);
            int placed = 0;
            int onLava = 0;
            Dictionary<string, int> byKind = new Dictionary<string, int>();
            for (int s = 0; s < spots.Count; s++)
            {
                FinalAscentGrow.KilnRockSpot spot = spots[s];
                // When no pillar prefab was found, lavaKits is the same list as kits. The
                // reference test on the scale line depends on that.
                List<FinalAscentGrow.KilnRockKit> set = spot.Lava ? lavaKits : kits;
                // Pick selects the kit by its remainder modulo the set size, while bits 8 to 15
                // give the size roll below. For example, with Pick = 0x1234 and 3 kits, kit index
                // 0x1234 % 3 = 1, and u = 0x12 / 255 ≈ 0.07.
                FinalAscentGrow.KilnRockKit kit = set[(int)(spot.Pick % (uint)set.Count)];
                float u = (spot.Pick >> 8 & 255u) / 255f;
                // The target length of the rock's longest side is 8 to 16 on lava with real pillar
                // prefabs, else 5 to 12, divided by the box's largest side. For example, with u =
                // 0.5 and a plain box whose largest side is 2, scale = 8.5 / 2 = 4.25.
                float scale = (spot.Lava && lavaKits != kits ? 8f + 8f * u : 5f + 7f * u) /
                    Mathf.Max(kit.Box.size.x, kit.Box.size.y, kit.Box.size.z);
                // Blending the wall normal with 0.8 of world up leans rocks toward upright instead
                // of sticking straight out of the wall.
                Vector3 tilt = (spot.Normal + Vector3.up * 0.8f).normalized;
                // The yaw turns the rock about its own up axis before the tilt is applied, so the
                // spin never changes how far it leans.
                Quaternion orient = Quaternion.FromToRotation(Vector3.up, tilt) *
                    Quaternion.AngleAxis(spot.Yaw, Vector3.up);
                Vector3 size = kit.Box.size * scale;
                // This is the bottom-centre of the prefab's box, scaled. It is subtracted after
                // rotation so that this point, not the prefab pivot, lands on the wall.
                Vector3 p = new Vector3(kit.Box.center.x, kit.Box.min.y, kit.Box.center.z) * scale;
                // How deep the rock sinks into the wall: by its tilt
                // against the surface normal, at least a quarter of its
                // height.
                float dot = Mathf.Max(0.5f, Vector3.Dot(tilt, spot.Normal));
                // Lip is how far the lower edge of a tilted base stands off the wall: sin of the
                // tilt angle times half the wider footprint side. Clamping dot to 0.5 caps the
                // tilt at 60 degrees here.
                float lip = Mathf.Sqrt(1f - dot * dot) * 0.5f *
                    Mathf.Max(size.x, size.z);
                // Worked example: size (6, 4, 6) and dot 0.9 give lip ≈ 0.436 × 3 ≈ 1.31. Then
                // (0.3 + 1.31) / 0.9 ≈ 1.79, which stays under half the height (2) and over the
                // floor of 0.25 × 4 + 0.4 = 1.4, so rise ≈ 1.79.
                float rise = Mathf.Max(0.25f * size.y + 0.4f,
                    Mathf.Min((0.3f + lip) / dot, 0.5f * size.y));
                // The spot point is offset by axisWorld, pushed back into the wall by rise along
                // the tilt, and shifted by the rotated box bottom so the base sits at that sunk
                // point.
                Vector3 pos = axisWorld + spot.At - tilt * rise - (orient * p);
                GameObject made = Object.Instantiate(kit.Prefab, pos, orient *
                    kit.Prefab.transform.rotation, holder);
                made.name = "TFA_KilnRock " + kit.Prefab.name;
                // Dividing by the holder's x lossy scale cancels the scale the holder inherits
                // from the cone, so the copy's world size matches scale when that scale is
                // uniform.
                made.transform.localScale = kit.Prefab.transform.localScale *
                    (scale / holder.lossyScale.x);
                if (paint != null) KilnPaintRock(made, paint);
                placed++;
                if (spot.Lava) onLava++;
                int count;
                // When the name is not yet in the dictionary, TryGetValue leaves count at 0, so
                // the first rock of a kind stores 1.
                byKind.TryGetValue(kit.Prefab.name, out count);
                byKind[kit.Prefab.name] = count + 1;
                // Every placed position is recorded in report.Print, in spot order.
                report.Print.Add(pos);
            }
            List<string> kinds = new List<string>();
            foreach (KeyValuePair<string, int> kind in byKind)
                kinds.Add(string.Format("{0} {1}", kind.Key, kind.Value));
            // Ordinal sorting keeps the summary text in the same order whatever order the
            // dictionary enumerates in.
            kinds.Sort(System.StringComparer.Ordinal);
            return string.Format("rocks {0} ({1} on lava: {2})", placed, onLava,
                string.Join(", ", kinds));
        }
        /// <summary>
        /// Replaces only the first material slot of every MeshRenderer in the copy, inactive
        /// children included. Any other slots keep the prefab's materials.
        /// </summary>
        private static void KilnPaintRock(GameObject made, Material paint)
        {
            MeshRenderer[] renderers =
                made.GetComponentsInChildren<MeshRenderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                Material[] shared = renderers[r].sharedMaterials;
                // Renderers with no materials are skipped, as are renderers that already carry the
                // paint, so no write is made for them.
                if (shared.Length == 0 || shared[0] == paint) continue;
                shared[0] = paint;
                // The edited array has to be assigned back: changing the array returned by
                // sharedMaterials does not change the renderer by itself.
                renderers[r].sharedMaterials = shared;
            }
        }
        // Rock prefabs from the PropSpawner under path (or, when that
        // yields none, under fallback): no Item, no PhotonView, a
        // MeshCollider, and a mesh box that stands up.
        private static List<FinalAscentGrow.KilnRockKit> KilnRockKits(
            Transform root, string path, string fallback)
        {
            List<FinalAscentGrow.KilnRockKit> kits = new List<FinalAscentGrow.KilnRockKit>();
            // Paths are tried in order, and the first one that yields at least one kit ends the
            // search. The fallback is never mixed in with the first path's kits.
            string[] order = fallback != null ? new[] { path, fallback }
                                              : new[] { path };
            for (int r = 0; r < order.Length; r++)
            {
                // A null path, a missing child or a spawner without a props array is skipped
                // rather than treated as an error.
                Transform under = order[r] != null ? root.Find(order[r]) : null;
                PropSpawner spawner = under != null ? under.GetComponent<PropSpawner>() : null;
                if (spawner == null || spawner.props == null) continue;
                for (int i = 0; i < spawner.props.Length; i++)
                {
                    GameObject prefab = spawner.props[i];
                    Bounds box;
                    // This rejects pickable items, networked objects, props without a
                    // MeshCollider, props with no measurable mesh and props flatter than 0.05 in
                    // box height.
                    if (prefab == null ||
                        prefab.GetComponentInChildren<Item>(true) != null ||
                        prefab.GetComponentInChildren<Photon.Pun.PhotonView>(true) != null ||
                        prefab.GetComponentInChildren<MeshCollider>(true) == null ||
                        !KilnPrefabBox(prefab, out box) || box.size.y < 0.05f)
                        continue;
                    kits.Add(new KilnRockKit { Prefab = prefab, Box = box });
                }
                if (kits.Count > 0) break;
            }
            return kits;
        }
        /// <summary>
        /// Measures a prefab's mesh extent relative to its root position. It transforms all eight
        /// corners of each mesh's local bounds by that filter's localToWorldMatrix and wraps them
        /// in one axis-aligned box. It returns false when no MeshFilter has a mesh, and the box
        /// then stays empty.
        /// </summary>
        private static bool KilnPrefabBox(GameObject prefab, out Bounds box)
        {
            box = new Bounds();
            bool got = false;
            Vector3 basePos = prefab.transform.position;
            MeshFilter[] filters = prefab.GetComponentsInChildren<MeshFilter>(true);
            for (int f = 0; f < filters.Length; f++)
            {
                if (filters[f].sharedMesh == null) continue;
                // Of a level-of-detail chain, only meshes whose names end in _LOD_0 count. The
                // coarser levels would only repeat the same shape.
                if (filters[f].name.Contains("_LOD_") &&
                    !filters[f].name.EndsWith("_LOD_0", System.StringComparison.Ordinal))
                    continue;
                Bounds local = filters[f].sharedMesh.bounds;
                Matrix4x4 toRoot = filters[f].transform.localToWorldMatrix;
                for (int c = 0; c < 8; c++)
                {
                    // Bits 0, 1 and 2 of c pick the sign on x, y and z. For example, c = 5 sets
                    // bits 0 and 2, which gives the corner at (+x, −y, +z) of the extents.
                    Vector3 m = local.center + Vector3.Scale(local.extents,
                        new Vector3((c & 1) == 0 ? -1f : 1f, (c & 2) == 0 ? -1f : 1f,
                            (c & 4) == 0 ? -1f : 1f));
                    // Corners are taken relative to the prefab's position, so the box is expressed
                    // in offsets from the pivot, with the root's rotation and scale already
                    // applied.
                    Vector3 r = toRoot.MultiplyPoint3x4(m) - basePos;
                    // The first corner seeds a zero-size box at its own point. Starting from the
                    // default box would wrongly include the origin.
                    if (!got) { box = new Bounds(r, Vector3.zero); got = true; }
                    else box.Encapsulate(r);
                }
            }
            return got;
        }
        // A point in the axis frame on the outer wall: inside the
        // relief's height band and at least 70 m off the axis.
        private static bool KilnOuter(Vector3 m, FinalAscentGrow.KilnRelief relief)
        {
            // Both bounds of the band are strict, and only horizontal distance counts, so height
            // has no effect on the 70 m test.
            return m.y > relief.Y0 && m.y < relief.Y1 &&
                m.x * m.x + m.z * m.z >= 4900f;
        }
        /// <summary>
        /// Builds the vein soup. For every outer-wall triangle of a changed part and every gully
        /// ridge, it clips the triangle to the strip where the signed arc distance lies within the
        /// vein's half-width. The surviving polygons are fanned into the soup, and the number of
        /// distinct gullies that received any piece is stored in Veins.
        /// </summary>
        internal static FinalAscentGrow.KilnVeinSoup KilnVeins(
            FinalAscentGrow.KilnHull hull, FinalAscentGrow.KilnFrame frame,
            FinalAscentGrow.KilnRelief relief)
        {
            FinalAscentGrow.KilnVeinSoup soup = new FinalAscentGrow.KilnVeinSoup();
            List<int> gullies = new List<int>();
            for (int r = 0; r < relief.Ridges.Count; r++)
                if (relief.Ridges[r].Gully) gullies.Add(r);
            HashSet<int> veins = new HashSet<int>();
            Vector3[] at = new Vector3[3];
            Vector3[] nrm = new Vector3[3];
            float[] ax = new float[3];
            List<FinalAscentGrow.KilnVeinCorner> tri =
                new List<FinalAscentGrow.KilnVeinCorner>(8);
            List<FinalAscentGrow.KilnVeinCorner> scratch =
                new List<FinalAscentGrow.KilnVeinCorner>(8);
            // The per-vertex buffers start empty and only grow, so a part with fewer vertices
            // reuses the larger arrays from an earlier part.
            Vector3[] m = new Vector3[0];
            float[] th = new float[0];
            bool[] outer = new bool[0];
            foreach (FinalAscentGrow.KilnPart part in hull.Parts)
            {
                if (!part.Changed) continue;
                if (m.Length < part.P.Count)
                {
                    m = new Vector3[part.P.Count];
                    th = new float[part.P.Count];
                    outer = new bool[part.P.Count];
                }
                for (int v = 0; v < part.P.Count; v++)
                {
                    m[v] = frame.ToAxis.MultiplyPoint3x4(part.P[v]);
                    outer[v] = KilnOuter(m[v], relief);
                    // Angles are only computed for outer vertices. Triangles with any non-outer
                    // corner are skipped below, so the 0 placeholder is never read.
                    th[v] = outer[v] ? KilnAtan2(m[v].z, m[v].x) : 0f;
                }
                foreach (int[] sub in part.Subs)
                {
                    // Each index list is read as whole triangles in steps of three. A trailing one
                    // or two indices are ignored.
                    for (int t = 0; t + 2 < sub.Length; t += 3)
                    {
                        // A triangle is used only when all three corners are outer-wall points.
                        if (!outer[sub[t]] || !outer[sub[t + 1]] ||
                            !outer[sub[t + 2]]) continue;
                        // The flag makes the normals be computed at most once per triangle,
                        // however many gullies reach it, and not at all when every gully rejects
                        // it early.
                        bool guarded = false;
                        for (int s = 0; s < 3; s++)
                        {
                            at[s] = m[sub[t + s]];
                            ax[s] = th[sub[t + s]];
                        }
                        foreach (int ri in gullies)
                        {
                            // all three corners on the same side of the
                            // vein: nothing to lay here
                            int st = relief.VeinSide(ri, ax[0], at[0].y);
                            // A side value of 0 skips this rejection, so the triangle goes on to
                            // the distance tests.
                            if (st != 0 && st == relief.VeinSide(ri, ax[1], at[1].y) &&
                                st == relief.VeinSide(ri, ax[2], at[2].y)) continue;
                            float d0 = relief.ArcFrom(ri, ax[0], at[0].y);
                            float d1 = relief.ArcFrom(ri, ax[1], at[1].y);
                            float d2 = relief.ArcFrom(ri, ax[2], at[2].y);
                            // all three more than 3 off the vein, on one side
                            if (d0 > 3f && d1 > 3f && d2 > 3f) continue;
                            // A triangle is kept if any corner lies within 3 of the vein or its
                            // corners fall on different sides of it.
                            if (d0 < -3f && d1 < -3f && d2 < -3f) continue;
                            // Normals once per triangle: the part's own
                            // where it has them, else radial.
                            if (!guarded)
                            {
                                guarded = true;
                                for (int s = 0; s < 3; s++)
                                {
                                    int vi = sub[t + s];
                                    nrm[s] = part.N != null
                                        ? frame.ToAxis.MultiplyVector(part.N[vi])
                                            .normalized
                                        : new Vector3(at[s].x, 0f, at[s].z)
                                            .normalized;
                                }
                            }
                            float hA = relief.VeinHalf(ri, at[0].y);
                            float hB = relief.VeinHalf(ri, at[1].y);
                            float hC = relief.VeinHalf(ri, at[2].y);
                            // A gully whose half-width is not positive at all three corner heights
                            // has no strip here.
                            if (hA <= 0f && hB <= 0f && hC <= 0f) continue;
                            float a0 = Mathf.Abs(d0);
                            float a1 = Mathf.Abs(d1);
                            float a2 = Mathf.Abs(d2);
                            // These two tests reject triangles whose nearest corner is over 30
                            // from the vein, or whose corner distances spread more than 60 apart,
                            // before any clipping is done.
                            if (Mathf.Min(a0, Mathf.Min(a1, a2)) > 30f) continue;
                            if (Mathf.Max(d0, Mathf.Max(d1, d2)) -
                                    Mathf.Min(d0, Mathf.Min(d1, d2)) > 60f) continue;
                            tri.Clear();
                            // S1 = h − d and S2 = h + d are both non-negative exactly when |d| ≤
                            // h. For example, h = 2 and d = 1 give S1 = 1 and S2 = 3, so the
                            // corner is inside; d = 3 gives S1 = −1, which is outside the first
                            // edge.
                            tri.Add(new FinalAscentGrow.KilnVeinCorner(at[0], nrm[0],
                                hA - d0, hA + d0));
                            tri.Add(new FinalAscentGrow.KilnVeinCorner(at[1], nrm[1],
                                hB - d1, hB + d1));
                            tri.Add(new FinalAscentGrow.KilnVeinCorner(at[2], nrm[2],
                                hC - d2, hC + d2));
                            // Clip the triangle to the strip, one
                            // half-plane per edge of the vein.
                            KilnClip(tri, scratch, true);
                            KilnClip(scratch, tri, false);
                            // Fewer than three corners means the strip misses the triangle or only
                            // touches it.
                            if (tri.Count < 3) continue;
                            // Veins counts distinct gully indices, so a gully that crosses many
                            // triangles is counted once.
                            veins.Add(ri);
                            // lifted 0.12 along the normal so the strip
                            // sits proud of the cone
                            int n0 = soup.P.Count;
                            for (int c = 0; c < tri.Count; c++)
                            {
                                FinalAscentGrow.KilnVeinCorner co = tri[c];
                                soup.P.Add(co.P + co.N * 0.12f);
                                soup.N.Add(co.N);
                                // U runs across the strip: S2 / (S1 + S2) = (h + d) / 2h, which is
                                // 0 at one edge, 1 at the other and 0.5 on the centre line. With h
                                // = 2 and d = 1, u = 0.75. A degenerate width falls back to 0.5.
                                float u = co.S1 + co.S2 > 0.0001f
                                    ? co.S2 / (co.S1 + co.S2) : 0.5f;
                                // V follows height at 0.04 per unit, so the texture repeats every
                                // 25 units of height, and it runs downward as y grows.
                                soup.Uv.Add(new Vector2(u, -co.P.y * 0.04f));
                            }
                            // The clipped polygon is convex, being a triangle cut by two
                            // half-planes, so fanning from its first corner triangulates it. Its n
                            // corners give n − 2 triangles.
                            for (int c = 1; c + 1 < tri.Count; c++)
                            {
                                soup.Tris.Add(n0);
                                soup.Tris.Add(n0 + c);
                                soup.Tris.Add(n0 + c + 1);
                            }
                        }
                    }
                }
            }
            soup.Veins = veins.Count;
            return soup;
        }
        // Reentrant-polygon clip against one half-plane; from and to
        // never alias - the caller ping-pongs two scratch lists.
        private static void KilnClip(
            List<FinalAscentGrow.KilnVeinCorner> from,
            List<FinalAscentGrow.KilnVeinCorner> to, bool first)
        {
            // The output list is cleared first, so it holds only this pass's polygon.
            to.Clear();
            for (int i = 0; i < from.Count; i++)
            {
                FinalAscentGrow.KilnVeinCorner a = from[i];
                FinalAscentGrow.KilnVeinCorner b = from[(i + 1) % from.Count];
                // The first flag selects which signed distance is the half-plane: S1 for one edge
                // of the strip, S2 for the other. A value of 0 counts as inside.
                float sa = first ? a.S1 : a.S2;
                float sb = first ? b.S1 : b.S2;
                if (sa >= 0f) to.Add(a);
                // On a sign change between neighbouring corners, the crossing point is inserted
                // after the kept corner, which keeps the polygon's winding.
                if (sa >= 0f != sb >= 0f)
                    to.Add(KilnBefore(a.P, b.P)
                        ? KilnCut(a, b, sa, sb) : KilnCut(b, a, sb, sa));
            }
        }
        /// <summary>
        /// Linear interpolation to the point where the chosen distance reaches zero. Callers only
        /// pass sa and sb of opposite sign, so sa − sb is never zero. For example, sa = 1 and sb =
        /// −3 give u = 0.25, a quarter of the way from a to b. The normal is renormalized after
        /// blending, and both strip distances are carried along for the second clip pass and the U
        /// coordinate.
        /// </summary>
        private static FinalAscentGrow.KilnVeinCorner KilnCut(
            FinalAscentGrow.KilnVeinCorner a, FinalAscentGrow.KilnVeinCorner b,
            float sa, float sb)
        {
            float u = sa / (sa - sb);
            return new FinalAscentGrow.KilnVeinCorner(
                a.P + (b.P - a.P) * u, (a.N + (b.N - a.N) * u).normalized,
                a.S1 + (b.S1 - a.S1) * u, a.S2 + (b.S2 - a.S2) * u);
        }
        // Rock spots along each standing ridge: seeded steps up the
        // ridge, each taking the outermost wall cell near it and that
        // cell's surface normal.
        internal static List<FinalAscentGrow.KilnRockSpot> KilnRocks(
            FinalAscentGrow.KilnHull hull, FinalAscentGrow.KilnFrame frame,
            FinalAscentGrow.KilnRelief relief)
        {
            // The outermost outer-wall vertex per angle/height cell.
            Dictionary<long, KeyValuePair<Vector3, Vector3>> grid =
                new Dictionary<long, KeyValuePair<Vector3, Vector3>>();
            foreach (FinalAscentGrow.KilnPart part in hull.Parts)
            {
                if (!part.Changed) continue;
                for (int v = 0; v < part.P.Count; v++)
                {
                    Vector3 m = frame.ToAxis.MultiplyPoint3x4(part.P[v]);
                    if (!KilnOuter(m, relief)) continue;
                    long key = KilnAnchorKey(KilnAtan2(m.z, m.x), m.y);
                    float r = m.x * m.x + m.z * m.z;
                    KeyValuePair<Vector3, Vector3> have;
                    // On a tie in radius, the vertex stored first keeps the cell.
                    if (grid.TryGetValue(key, out have) &&
                        have.Key.x * have.Key.x + have.Key.z * have.Key.z >= r)
                        continue;
                    Vector3 n = part.N != null
                        ? frame.ToAxis.MultiplyVector(part.N[v]).normalized
                        : new Vector3(m.x, 0f, m.z).normalized;
                    grid[key] = new KeyValuePair<Vector3, Vector3>(m, n);
                }
            }
            List<FinalAscentGrow.KilnRockSpot> spots =
                new List<FinalAscentGrow.KilnRockSpot>();
            for (int r = 0; r < relief.Ridges.Count; r++)
            {
                FinalAscentGrow.KilnRidge rib = relief.Ridges[r];
                // Gullies take veins, not rocks, so only standing ridges are walked.
                if (rib.Gully) continue;
                int n = 0;
                // The step is added before the spot is used, so the first spot lies above Y0 + 40
                // by one full step.
                for (float y = relief.Y0 + 40f; y < relief.Y1 - 50f; n++)
                {
                    // The key depends only on the ridge seed and the step number. A ridge
                    // therefore gets the same spots every time, and every roll below is read from
                    // that one key under a different index.
                    uint key = FinalAscentSummitScree.Mix(rib.Seed, (uint)n, 3150u);
                    // The nominal step is 44, scaled by 0.6 + 0.8 × roll; a roll of 0.5 gives
                    // exactly 44.
                    y += 44f * (0.6f + 0.8f * FinalAscentSummitScree.Roll(key, 0));
                    float theta, roof;
                    relief.RidgeAt(r, y, out theta, out roof);
                    // The angle is jittered around the ridge line by (roll − 0.5) × 0.9 × Half /
                    // 170, so wider ridges scatter their rocks further.
                    float rho = theta + (FinalAscentSummitScree.Roll(key, 1) - 0.5f) *
                        0.9f * rib.Half / 170f;
                    // Spots where the ridge roof is below 0.5, spots that BackHold rules out on a
                    // back relief, and spots whose roll is above RestOasisCapyLeast are all
                    // dropped. Each test runs before the grid lookup.
                    if (roof < 0.5f) continue;
                    if (relief.Back && FinalAscentGrow.KilnRelief.BackHold(rho) < 1f)
                        continue;
                    if (FinalAscentSummitScree.Roll(key, 2) > RestOasisCapyLeast)
                        continue;
                    Vector3 at, normal;
                    // With no wall cell in the 3 × 3 neighbourhood, the spot is dropped.
                    if (!KilnCrest(grid, rho, y, out at, out normal)) continue;
                    spots.Add(new FinalAscentGrow.KilnRockSpot
                    {
                        At = at, Normal = normal,
                        Yaw = 360f * FinalAscentSummitScree.Roll(key, 3),
                        Pick = FinalAscentSummitScree.Mix(key, 40730u, 7u),
                        Lava = relief.LavaShare(rho, y) >
                            FinalAscentSummitScree.Roll(key, 4),
                    });
                }
            }
            return spots;
        }
        // One degree of arc and six metres of height.
        private static long KilnAnchorKey(float theta, float y)
        {
            // The angle is shifted by π and turned into whole degrees. For angles in −π to π this
            // gives columns 0 to 360, and each row covers 6 units of height. For example, θ = 0
            // and y = 100 give column 180 and row 16.
            int cell = Mathf.FloorToInt((theta + Mathf.PI) * Mathf.Rad2Deg);
            int row = Mathf.FloorToInt(y / 6f);
            // The column goes in the high 32 bits. Casting the row to uint keeps a negative row
            // from sign-extending into the column bits.
            return ((long)cell << 32) | (uint)row;
        }
        /// <summary>
        /// Searches the 3 × 3 block of cells around the angle and height for the stored vertex
        /// farthest from the axis. It returns false and leaves the zero point and up normal when
        /// none of the nine cells exists. The keys are built as in KilnAnchorKey, so both must stay
        /// in step.
        /// </summary>
        private static bool KilnCrest(
            Dictionary<long, KeyValuePair<Vector3, Vector3>> grid, float theta,
            float y, out Vector3 at, out Vector3 normal)
        {
            at = Vector3.zero;
            normal = Vector3.up;
            float hit = -1f;
            int cells = Mathf.RoundToInt(360f);
            int c0 = Mathf.FloorToInt((theta + Mathf.PI) * Mathf.Rad2Deg);
            int rw = Mathf.FloorToInt(y / 6f);
            for (int dc = -1; dc <= 1; dc++)
            {
                for (int dr = -1; dr <= 1; dr++)
                {
                    // Columns wrap modulo 360, so a column of 0 with dc = −1 looks in column 359.
                    // Rows do not wrap.
                    int col = ((c0 + dc) % cells + cells) % cells;
                    KeyValuePair<Vector3, Vector3> cell;
                    if (!grid.TryGetValue(((long)col << 32) | (uint)(rw + dr), out cell))
                        continue;
                    float r = cell.Key.x * cell.Key.x + cell.Key.z * cell.Key.z;
                    // Hit starts at −1, so the first cell found always wins, and each later cell
                    // must be strictly farther out.
                    if (r <= hit) continue;
                    hit = r;
                    at = cell.Key;
                    normal = cell.Value;
                }
            }
            return hit > 0f;
        }
        // The stepped profile of a mesa's cap: (rise, run) points, four
        // per step, from the origin to (dH, run).
        internal static List<Vector2> MesaCapProfile(float dH, float run)
        {
            List<Vector2> pts = new List<Vector2>();
            pts.Add(Vector2.zero);
            // The step count is run / 14 rounded, so a run of 56 gives 4 steps. A run under 7
            // gives 0 steps, and the profile is then just the origin and (dH, run).
            for (int segments = Mathf.RoundToInt(run / 14f), i = 1;
                 segments > 0 && i <= segments; i++)
            {
                // StairUnit shifts each step's height by up to ±0.08 of a step. For example, with
                // dH = 100 and 4 steps, step 1 lands near 100 × 1 / 5 = 20, give or take 1.6,
                // before Round16.
                float wander = 0.08f * (2f * StairUnit(MesaCapSalt, i, segments) - 1f);
                float h = Round16(dH * (i + wander) / (segments + 1));
                float dz = Round16(run * (i - 1) / segments);
                // The last step's tread ends exactly at run rather than at a rounded value.
                float dzNext = i == segments ? run : Round16(run * i / segments);
                // The four points form one stair: up the riser to h − 7.5, back 4 under the nose
                // at h − 6, up to the tread at h, and along the tread to the next step's start
                // with a 0.75 rise.
                pts.Add(new Vector2(h - 6f - 1.5f, dz));
                pts.Add(new Vector2(h - 6f, dz - 4f));
                pts.Add(new Vector2(h, dz - 4f));
                pts.Add(new Vector2(h + 0.75f, dzNext));
            }
            pts.Add(new Vector2(dH, run));
            return pts;
        }
        /// <summary>
        /// Returns the horizontal run reached at a given rise by scanning the fourth point of each
        /// step, which is the tread end. It keeps the last one whose rise does not exceed the
        /// query, so it stays 0 below the first tread. For example, with tread ends near rises
        /// 20.75 and 40.75 and runs 14 and 28, a rise of 30 gives 14. The profile is rebuilt on
        /// every call.
        /// </summary>
        internal static float MesaRunAt(float rise, float dH, float run)
        {
            List<Vector2> pts = MesaCapProfile(dH, run);
            float run_ = 0f;
            for (int i = 4; i < pts.Count; i += 4)
            {
                if (rise >= pts[i].x) run_ = pts[i].y;
            }
            return run_;
        }
        // The cap profile cut into rows no longer than 8 m, with each
        // row's tangent and its distance to the nearest segment end.
        internal static void MesaStripRows(
            float dH, float run, List<Vector2> rows, List<Vector2> tangents,
            List<float> clear)
        {
            List<Vector2> pts = MesaCapProfile(dH, run);
            rows.Add(pts[0]);
            // The first point lies at a segment end, so its clearance is 0.
            clear.Add(0f);
            for (int i = 1; i < pts.Count; i++)
            {
                Vector2 a = pts[i - 1];
                Vector2 b = pts[i];
                float seg = (b - a).magnitude;
                // The small subtraction keeps a segment that is exactly a multiple of 8 long from
                // getting an extra piece through rounding. A 20-long segment gives 3 pieces, a
                // 16-long one gives 2.
                int pieces = Mathf.Max(1, Mathf.CeilToInt(seg / 8f - 0.0001f));
                for (int j = 1; j <= pieces; j++)
                {
                    // the very last point stays exact; the rest are
                    // rounded
                    bool pinRun = i == pts.Count - 1 && j == pieces;
                    Vector2 p = pinRun ? b
                        : j == pieces ? b
                        : a + (b - a) * (j / (float)pieces);
                    rows.Add(pinRun ? p
                        : new Vector2(Round16(p.x), Round16(p.y)));
                    // Clearance is the distance along the segment to its nearer end. For the
                    // 20-long segment, the three new points get 6.67, 6.67 and 0, so each profile
                    // corner gets 0.
                    clear.Add(Mathf.Min(seg * j / pieces,
                        seg * (pieces - j) / pieces));
                }
            }
            // tangent from the neighbouring rows
            for (int i = 0; i < rows.Count; i++)
            {
                // A central difference between neighbouring rows, one-sided at the two ends. When
                // those neighbours coincide, the tangent falls back to (1, 0).
                Vector2 d = rows[Mathf.Min(i + 1, rows.Count - 1)] -
                    rows[Mathf.Max(i - 1, 0)];
                tangents.Add(d.sqrMagnitude > 0f ? d.normalized : new Vector2(1f, 0f));
            }
        }
        // Sedimentary banding, a function of world position alone. Two
        // octaves: the broad bands and finer grain on top.
        internal static float MesaStrata(float x, float y)
        {
            // The broad octave stretches x by ClampOpenMax and y by 7. The fine octave uses
            // GloomRestRadius and TongueProbeStep with its own salt. Each noise value is mapped by
            // × 2 − 1 before weighting, and the broad bands weigh about three times the grain.
            float broad = FinalAscentSummitScree.Noise(x / ClampOpenMax, y / 7f,
                MesaReliefSalt) * 2f - 1f;
            float fine = FinalAscentSummitScree.Noise(
                x / GloomRestRadius, y / TongueProbeStep, 1046086725u) * 2f - 1f;
            return broad * 2.5f + fine * 0.8f;
        }
        private static FinalAscentGrow.MesaRow[] MesaOne(
            FinalAscentGrow.MesaRole role, float low, float high)
        {
            // Builds a table entry with a single row at X 0 for the given role and height range.
            return new FinalAscentGrow.MesaRow[] { new FinalAscentGrow.MesaRow(role, 0f, low, high) };
        }
        private static bool MesaRowOf(
            string path, float x, out FinalAscentGrow.MesaRow row)
        {
            row = default(FinalAscentGrow.MesaRow);
            FinalAscentGrow.MesaRow[] rows;
            // A null path or a path missing from MesaTable gives false and a default row.
            if (path == null || !MesaTable.TryGetValue(path, out rows)) return false;
            row = rows[0];
            // Of several rows for one path, the one whose X is nearest the spawner's x wins. On a
            // tie, the earlier row is kept.
            for (int i = 1; i < rows.Length; i++)
                if (Mathf.Abs(rows[i].X - x) < Mathf.Abs(row.X - x)) row = rows[i];
            return true;
        }
        internal static FinalAscentGrow.MesaRole MesaRoleOf(
            FinalAscentGrow.MesaSpawner s)
        {
            FinalAscentGrow.MesaRow row;
            // A null spawner, or one whose path has no row, counts as Foot.
            return MesaRowOf(s != null ? s.Path : null,
                    s != null ? s.Position.x : 0f, out row)
                ? row.Role : FinalAscentGrow.MesaRole.Foot;
        }
        // Height one spawner's footprint covers along its stacking
        // direction.
        internal static float MesaPitchOf(FinalAscentGrow.MesaSpawner s)
        {
            // A spawner that is not a Rays spawner covers its footprint depth times the vertical
            // part of its up axis.
            if (!s.Rays)
                return s.Area.y * Mathf.Abs(s.Up.y);
            // With a flat forward direction, forward.z near zero, the slope term drops out and the
            // plain up.y is used.
            float tan = Mathf.Abs(s.Forward.z) > 0.0001f
                ? s.Forward.y / s.Forward.z
                : 0f;
            // the up axis taken along the forward slope, scaled by the
            // footprint depth
            return s.Area.y * Mathf.Abs(s.Up.y - s.Up.z * tan);
        }
        /// <summary>
        /// Returns the fraction of the range from low to high that lies outside the band from
        /// MesaBandLow to MesaBandHigh. For example, a 100-long range with 40 below the band and 20
        /// above gives 0.6. A zero, negative or NaN span gives 1 when the point lies outside the
        /// band and 0 when inside.
        /// </summary>
        internal static float MesaKeepOf(float low, float high)
        {
            float span = high - low;
            if (!(span > 0f))
                return low >= MesaBandHigh || high <= MesaBandLow ? 1f : 0f;
            return Mathf.Clamp01((
                Mathf.Max(0f, Mathf.Min(high, MesaBandLow) - low) +
                Mathf.Max(0f, high - Mathf.Max(low, MesaBandHigh))) / span);
        }
        /// <summary>
        /// Turns one spawner and a growth vector into placement pieces according to its table role.
        /// Nothing is planned for a null spawner, zero growth, a path without a row, or any role
        /// not handled by the switch.
        /// </summary>
        internal static List<FinalAscentGrow.MesaPiece> MesaPlanOf(
            FinalAscentGrow.MesaSpawner s, Vector3 growth)
        {
            List<FinalAscentGrow.MesaPiece> plan = new List<FinalAscentGrow.MesaPiece>();
            FinalAscentGrow.MesaRow rowOf;
            if (s == null || growth == Vector3.zero ||
                !MesaRowOf(s.Path, s.Position.x, out rowOf)) return plan;
            float gY = growth.y;
            // Downward growth changes how Statue, Stack and Split are handled.
            bool descending = gY < 0f;
            switch (rowOf.Role)
            {
                case FinalAscentGrow.MesaRole.Top:
                    plan.Add(new FinalAscentGrow.MesaPiece { Lift = growth });
                    break;
                case FinalAscentGrow.MesaRole.Statue:
                    // Rising, the statue lifts by MesaStatueShare of the vertical growth, rounded
                    // with Round16. Its forward shift is the cap's run at the row's low height
                    // plus that lift, measured from 700.
                    float rise = Round16(MesaStatueShare * gY);
                    // rising, the statue takes its share of the growth
                    // and the cap's run at that height
                    plan.Add(new FinalAscentGrow.MesaPiece
                    {
                        Lift = descending ? growth : new Vector3(
                            0f, rise, MesaRunAt(rowOf.Low + rise - 700f,
                                gY, growth.z)),
                    });
                    break;
                case FinalAscentGrow.MesaRole.Stack:
                    // Only Rays spawners act in the Stack role, and only spawners that are not
                    // Rays act in the Split role. The others get an empty plan.
                    if (s.Rays)
                    {
                        if (descending) MesaKeep(plan, s, rowOf, growth);
                        else MesaStack(plan, s, growth);
                    }
                    break;
                case FinalAscentGrow.MesaRole.Split:
                    if (!s.Rays)
                    {
                        if (descending) MesaClipAbove(plan, s, growth);
                        else MesaSplit(plan, s, growth);
                    }
                    break;
            }
            return plan;
        }
        private static void MesaStack(
            List<FinalAscentGrow.MesaPiece> plan, FinalAscentGrow.MesaSpawner s, Vector3 growth)
        {
            float gY = growth.y;
            float pitch = MesaPitchOf(s);
            // A zero, negative or NaN pitch plans nothing, which also rules out dividing by it
            // below.
            if (!(pitch > 0f)) return;
            if (s.Variant)
            {
                // The variant stretches its own footprint by the growth
                // instead of stacking copies.
                float drop = gY / pitch * s.Area.y;
                plan.Add(new FinalAscentGrow.MesaPiece
                {
                    Recentre = s.Up * (drop * 0.5f),
                    AreaY = s.Area.y + drop,
                    Count = Mathf.RoundToInt(s.Count * (s.Area.y + drop) / s.Area.y),
                });
                return;
            }
            // Tiles with no copies are skipped. Each tile's forward lift comes from the cap
            // profile at the spawner's height plus the tile's shift, measured from 700.
            foreach (FinalAscentGrow.LineTile tile in StackPlan(pitch, gY, s.Count))
            {
                if (tile.Count <= 0) continue;
                plan.Add(new FinalAscentGrow.MesaPiece
                {
                    Suffix = "",
                    Lift = new Vector3(0f, tile.Shift,
                        MesaRunAt(s.Position.y + tile.Shift - 700f,
                            gY, growth.z)),
                    AreaY = s.Area.y * tile.Share,
                    Count = tile.Count,
                    Noise = tile.Index,
                    Lean = 0.4f,
                });
            }
        }
        private static void MesaKeep(
            List<FinalAscentGrow.MesaPiece> plan, FinalAscentGrow.MesaSpawner s,
            FinalAscentGrow.MesaRow row, Vector3 growth)
        {
            // the share of the row outside the band
            int keep = Mathf.RoundToInt(s.Count * MesaKeepOf(row.Low, row.High));
            plan.Add(new FinalAscentGrow.MesaPiece { Count = keep, Min = MesaBandHigh, Lift = growth });
        }
        // Keeps only the part of the spawner's footprint below top.
        private static void MesaClipBelow(
            List<FinalAscentGrow.MesaPiece> plan, FinalAscentGrow.MesaSpawner s, float top)
        {
            float area = s.Area.y;
            // Rise is the distance along Up from the footprint's centre to the top line, clamped
            // to half the depth either way. Callers must ensure Up.y is not zero.
            float rise = Mathf.Clamp((top - s.Position.y) / s.Up.y,
                -area * 0.5f, area * 0.5f);
            // When the top line is at or above the footprint's upper edge, no piece is added.
            if (rise >= area * 0.5f) return;
            float extent = rise + area * 0.5f;
            plan.Add(new FinalAscentGrow.MesaPiece
            {
                Recentre = s.Up * ((rise - area * 0.5f) * 0.5f),
                AreaY = extent,
                Count = extent > 0f ? s.Count : 0,
            });
        }
        private static void MesaSplit(
            List<FinalAscentGrow.MesaPiece> plan, FinalAscentGrow.MesaSpawner s, Vector3 growth)
        {
            float gY = growth.y;
            float area = s.Area.y;
            // A flat up axis, which would make the division below blow up, or a non-positive depth
            // plans nothing.
            if (!(Mathf.Abs(s.Up.y) > 0.001f) || !(area > 0f)) return;
            // Arch paths are only trimmed, at height 636, and are never split or lifted.
            if (System.Array.IndexOf(MesaArches, s.Path) >= 0)
            {
                MesaClipBelow(plan, s, 636f);
                return;
            }
            // Rise is how far along Up from the centre the footprint crosses height 700.
            float rise = (700f - s.Position.y) / s.Up.y;
            // the whole footprint is above the split line: it rides
            // the growth
            if (rise <= -area * 0.5f)
            {
                plan.Add(new FinalAscentGrow.MesaPiece { Lift = growth });
                return;
            }
            // When the footprint lies wholly below the split line, no piece is added.
            if (rise >= area * 0.5f) return;
            float extent = rise + area * 0.5f;
            // the part below the split line stays, the part above rides
            // the growth
            int rockCopies = Mathf.RoundToInt(s.Count * extent / area);
            plan.Add(new FinalAscentGrow.MesaPiece
            {
                Recentre = s.Up * ((rise - area * 0.5f) * 0.5f),
                AreaY = extent,
                Count = rockCopies,
            });
            if (s.Count > rockCopies)
            {
                plan.Add(new FinalAscentGrow.MesaPiece
                {
                    Suffix = "t",
                    Recentre = s.Up * ((rise + area * 0.5f) * 0.5f),
                    Lift = growth,
                    AreaY = area - extent,
                    Count = s.Count - rockCopies,
                });
            }
            // Paths listed in MesaStanding stop after the split and get no upright stack.
            if (System.Array.IndexOf(MesaStanding, s.Path) >= 0) return;
            // Pitch is the footprint's vertical height. The stack is anchored where the spawner
            // crosses height 700: half a pitch below that line, and moved in z by Up.z times rise.
            float pitch = area * Mathf.Abs(s.Up.y);
            Vector3 anchor = new Vector3(
                s.Position.x, 700f - pitch * 0.5f,
                s.Position.z + s.Up.z * rise);
            // Each upright tile takes its share of the pitch and its forward lift from the cap
            // profile at the tile's shift, measured from half a pitch below the split line.
            foreach (FinalAscentGrow.LineTile tile in StackPlan(pitch, gY, s.Count))
            {
                if (tile.Count <= 0) continue;
                plan.Add(new FinalAscentGrow.MesaPiece
                {
                    Suffix = "",
                    Upright = true,
                    At = anchor,
                    Lift = new Vector3(0f, tile.Shift,
                        MesaRunAt(tile.Shift - pitch * 0.5f, gY, growth.z)),
                    AreaY = pitch * tile.Share,
                    Count = tile.Count,
                    Noise = tile.Index,
                });
            }
        }
    }
}
