using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentGrow
{
    // ===== Grow Kiln rock pass =============================================================
    // Rib rocks: spots along the non-gully ridges, each on the outermost shell vertex near
    // the ridge line, then stock rock prefabs stood there and sunk into the shell.

    // Places the rib rocks under a child of the cone. Prefabs come from the stock Rocks node
    // (Foundation as fallback); spots on lava take the Pillars kit when there is one.
    // Returns the report line for the log.
    private static string KilnPlaceRocks(
        Transform root, Transform cone, Vector3 axisWorld, List<KilnRockSpot> spots, KilnReport report)
    {
        if (spots.Count == 0) return "rocks none";
        var rocks = KilnRockKits(root, KilnRockSource, KilnFoundationSource);
        var lavaRocks = KilnRockKits(root, KilnPillarSource, null);
        if (rocks.Count == 0)
        {
            Plugin.Log.LogWarning("[FinalAscent] Grow Kiln: no usable rock prefab under 'Volcano/Volcano_Segment/Edges/Rocks' - rib rocks left out (PEAK update?).");
            return "rocks without prefab";
        }
        // Without pillar rocks the lava spots take the rib kit.
        if (lavaRocks.Count == 0) lavaRocks = rocks;
        var paint = FinalAscentSolo.MaterialUnder(cone.gameObject, KilnRockPaint)
                 ?? FinalAscentSolo.MaterialUnder(root.gameObject, KilnRockPaint);
        if (paint == null)
            Plugin.Log.LogWarning("[FinalAscent] Grow Kiln: no 'M_Rock_Volcano' under the root - rib rocks keep their prefab paint (PEAK update?).");

        var parent = new GameObject(KilnRocksName).transform;
        parent.SetParent(cone, false);
        int placed = 0, onLava = 0;
        var tally = new Dictionary<string, int>();
        foreach (var spot in spots)
        {
            // Pick selects the kit by modulo over the list in use, so any Pick maps to a valid
            // index; bits 8 to 15 of the same Pick give the size roll, which keeps kit choice and
            // size apart.
            var kit = (spot.Lava ? lavaRocks : rocks)[(int)(spot.Pick % (uint)(spot.Lava ? lavaRocks.Count : rocks.Count))];
            var roll = (spot.Pick >> 8 & 255) / 255f;
            // Pillar rocks on lava stand larger than rib rocks.
            var scale = (spot.Lava && lavaRocks != rocks ? 8f + 8f * roll : 5f + 7f * roll)
                      / Mathf.Max(kit.Box.size.x, Mathf.Max(kit.Box.size.y, kit.Box.size.z));
            // Tilting the shell normal toward up by 0.8 keeps rocks from lying flat against steep
            // walls; the stone leans only part way with the slope.
            var normal = (spot.Normal + Vector3.up * 0.8f).normalized;
            var rot = Quaternion.FromToRotation(Vector3.up, normal)
                    * Quaternion.AngleAxis(spot.Yaw, Vector3.up);
            var size = kit.Box.size * scale;
            var local = new Vector3(kit.Box.center.x, kit.Box.min.y, kit.Box.center.z) * scale;
            // Sink at least a quarter of the height, deeper where the lean lifts the low side
            // off the shell, but no deeper than half the height.
            var cos = Mathf.Max(0.5f, Vector3.Dot(normal, spot.Normal));
            // Half the wider footprint times the sine of the lean is how far the low edge rises
            // off the shell when the rock is tilted.
            float grounded = Mathf.Sqrt(1f - cos * cos) * 0.5f * Mathf.Max(size.x, size.z);
            // The outer Max is taken last, so the quarter-height floor wins even over the
            // half-height cap; a 4 u tall rock always sinks at least 1.4 u.
            float sunk = Mathf.Max(0.25f * size.y + 0.4f, Mathf.Min((0.3f + grounded) / cos, 0.5f * size.y));
            // Subtracting rot * local puts the centre of the box's bottom face, not the prefab
            // pivot, at the sunk spot.
            Vector3 at = axisWorld + spot.At - normal * sunk - rot * local;
            GameObject made = UnityEngine.Object.Instantiate(kit.Prefab, at, rot * kit.Prefab.transform.rotation, parent);
            made.name = "TFA_KilnRock " + kit.Prefab.name;
            // The scale is divided by the parent's world scale so the rock gets the intended world
            // size under a scaled cone; this reads only the x scale, so the parent is taken as
            // uniformly scaled.
            made.transform.localScale = kit.Prefab.transform.localScale * (scale / parent.lossyScale.x);
            if (paint != null) KilnPaintRock(made, paint);
            placed++; if (spot.Lava) onLava++;
            // A missing key yields 0 from TryGetValue, so the first rock of a prefab counts as 1.
            tally.TryGetValue(kit.Prefab.name, out var n); tally[kit.Prefab.name] = n + 1;
            report.Print.Add(at);
        }
        var parts = new List<string>();
        foreach (var item in tally) parts.Add(item.Key + " " + item.Value);
        // Ordinal sort keeps the report line stable across runs whatever the dictionary order.
        parts.Sort(StringComparer.Ordinal);
        return "rocks " + placed + " (" + onLava + " on lava: " + string.Join(", ", parts) + ")";
    }

    // Puts the stock rock paint into the first material slot of every renderer.
    private static void KilnPaintRock(GameObject made, Material paint)
    {
        foreach (var mr in made.GetComponentsInChildren<MeshRenderer>(true))
        {
            var mats = mr.sharedMaterials;
            // Renderers with no slots, or already painted, are left alone so sharedMaterials is
            // not reassigned for nothing.
            if (mats.Length == 0 || mats[0] == paint) continue;
            // sharedMaterials returns a copy of the array, so the change only takes effect when it
            // is assigned back.
            mats[0] = paint;
            mr.sharedMaterials = mats;
        }
    }

    // Every usable rock prefab under the PropSpawner at `path`, falling back to `fallback`
    // when nothing qualifies. Usable: no Item, no PhotonView, a MeshCollider and some height.
    private static List<KilnRockKit> KilnRockKits(Transform root, string path, string fallback)
    {
        var kits = new List<KilnRockKit>();
        // The fallback is used only when the main path yields no usable prefab; a null fallback is
        // skipped.
        foreach (var candidate in new[] { path, fallback })
        {
            var src = candidate != null ? root.Find(candidate) : null;
            var spawner = src != null ? src.GetComponent<PropSpawner>() : null;
            if (spawner == null || spawner.props == null) continue;
            foreach (var prefab in spawner.props)
            {
                // Props carrying an Item or PhotonView are left out, because spawning them locally
                // would create pickups or networked objects.
                if (prefab == null || prefab.GetComponentInChildren<Item>(true) != null
                 || prefab.GetComponentInChildren<PhotonView>(true) != null
                 || prefab.GetComponentInChildren<MeshCollider>(true) == null) continue;
                // Flat prefabs under 0.05 u tall are skipped; their height would blow up the scale
                // divisor.
                if (!KilnPrefabBox(prefab, out var box) || box.size.y < 0.05f) continue;
                kits.Add(new KilnRockKit { Prefab = prefab, Box = box });
            }
            if (kits.Count > 0) break;
        }
        return kits;
    }

    // The union of the prefab's mesh boxes, relative to the prefab root's position.
    private static bool KilnPrefabBox(GameObject prefab, out Bounds box)
    {
        box = default;
        bool any = false;
        var origin = prefab.transform.position;
        foreach (var mf in prefab.GetComponentsInChildren<MeshFilter>(true))
        {
            if (mf.sharedMesh == null) continue;
            // Of the LOD meshes only LOD 0 counts.
            if (mf.name.Contains("_LOD_") && !mf.name.EndsWith("_LOD_0", StringComparison.Ordinal)) continue;
            var mb = mf.sharedMesh.bounds;
            var m = mf.transform.localToWorldMatrix;
            // All 8 corners of the mesh box are transformed, so rotated child meshes still give a
            // box that encloses them.
            for (int c = 0; c < 8; c++)
            {
                var p = mb.center + Vector3.Scale(mb.extents, new Vector3(
                    (c & 1) == 0 ? -1f : 1f, (c & 2) == 0 ? -1f : 1f, (c & 4) == 0 ? -1f : 1f));
                // The box is kept relative to the root's world position but in world orientation,
                // so it matches the prefab as stored.
                var local = m.MultiplyPoint3x4(p) - origin;
                if (!any) { box = new Bounds(local, Vector3.zero); any = true; }
                else box.Encapsulate(local);
            }
        }
        return any;
    }

    // A point in axis space on the outer shell: inside the relief's height band, 70 u or
    // more off the axis.
    private static bool KilnOuter(Vector3 m, KilnRelief relief)
    {
        // 4900 is 70 squared, so the test avoids a square root.
        return m.y > relief.Y0 && m.y < relief.Y1 && m.x * m.x + m.z * m.z >= 4900f;
    }

    // ===== Grow Kiln vein pass =============================================================
    // Strips along the gullies: every face of a changed hull part that lies wholly on the
    // outer shell and crosses a gully is clipped to the gully's half width and laid 0.12 u
    // over the surface. The soup counts the gullies that got any strip.
    internal static KilnVeinSoup KilnVeins(KilnHull hull, KilnFrame frame, KilnRelief relief)
    {
        var soup = new KilnVeinSoup();
        var gullies = new List<int>();
        // Gully indices are collected once so the per-face loop does not scan non-gully ridges.
        for (int i = 0; i < relief.Ridges.Count; i++) if (relief.Ridges[i].Gully) gullies.Add(i);
        var done = new HashSet<int>();
        var plus = new Vector3[3];
        var subN = new Vector3[3];
        var plusS = new float[3];
        var polyA = new List<KilnVeinCorner>(8);
        var polyB = new List<KilnVeinCorner>(8);
        var positions = new Vector3[0];
        var outsAngle = new float[0];
        var outside = new bool[0];
        foreach (var part in hull.Parts)
        {
            if (!part.Changed) continue;
            // The scratch arrays only grow; entries past the current part's count are stale and
            // never read.
            if (positions.Length < part.P.Count)
            {
                positions = new Vector3[part.P.Count];
                outsAngle = new float[part.P.Count];
                outside = new bool[part.P.Count];
            }
            for (int i = 0; i < part.P.Count; i++)
            {
                positions[i] = frame.ToAxis.MultiplyPoint3x4(part.P[i]);
                outside[i] = KilnOuter(positions[i], relief);
                // Angles are computed only for shell vertices, because faces with any other corner
                // are skipped.
                outsAngle[i] = outside[i] ? KilnAtan2(positions[i].z, positions[i].x) : 0f;
            }
            foreach (var subset in part.Subs)
                for (int t = 0; t + 2 < subset.Length; t += 3)
                {
                    if (!(outside[subset[t]] && outside[subset[t + 1]] && outside[subset[t + 2]])) continue;
                    bool look = false; // face normals, fetched for the first gully the face crosses
                    for (int v = 0; v < 3; v++)
                    {
                        plus[v] = positions[subset[t + v]];
                        plusS[v] = outsAngle[subset[t + v]];
                    }
                    foreach (int g in gullies)
                    {
                        // A face wholly on one side of the gully has no strip.
                        int side = relief.VeinSide(g, plusS[0], plus[0].y);
                        if (side != 0 && side == relief.VeinSide(g, plusS[1], plus[1].y)
                                      && side == relief.VeinSide(g, plusS[2], plus[2].y)) continue;
                        float s0 = relief.ArcFrom(g, plusS[0], plus[0].y);
                        float s1 = relief.ArcFrom(g, plusS[1], plus[1].y);
                        float s2 = relief.ArcFrom(g, plusS[2], plus[2].y);
                        // A face more than 3 u off the same side of the gully line at every corner
                        // cannot reach the strip.
                        if (s0 > 3f && s1 > 3f && s2 > 3f || s0 < -3f && s1 < -3f && s2 < -3f) continue;
                        if (!look)
                        {
                            look = true;
                            for (int v = 0; v < 3; v++)
                            {
                                int index = subset[t + v];
                                subN[v] = part.N != null
                                    ? frame.ToAxis.MultiplyVector(part.N[index]).normalized
                                    : new Vector3(plus[v].x, 0f, plus[v].z).normalized;
                            }
                        }
                        // Each corner's half width of the gully at its own height.
                        float w0 = relief.VeinHalf(g, plus[0].y);
                        float w1 = relief.VeinHalf(g, plus[1].y);
                        float w2 = relief.VeinHalf(g, plus[2].y);
                        if (w0 <= 0f && w1 <= 0f && w2 <= 0f) continue;
                        // These two bounds drop faces far from the gully or spanning more than 60
                        // u of arc, which would give long slivers after clipping.
                        if (Mathf.Min(Mathf.Abs(s0), Mathf.Min(Mathf.Abs(s1), Mathf.Abs(s2))) > 30f) continue;
                        if (Mathf.Max(s0, Mathf.Max(s1, s2)) - Mathf.Min(s0, Mathf.Min(s1, s2)) > 60f) continue;
                        polyA.Clear();
                        // S1 and S2 are the distances to the two strip edges: with half width 4
                        // and arc offset 1, S1 is 3 and S2 is 5, and both are non-negative only
                        // inside the strip.
                        polyA.Add(new KilnVeinCorner(plus[0], subN[0], w0 - s0, w0 + s0));
                        polyA.Add(new KilnVeinCorner(plus[1], subN[1], w1 - s1, w1 + s1));
                        polyA.Add(new KilnVeinCorner(plus[2], subN[2], w2 - s2, w2 + s2));
                        // The two clips alternate buffers, so the result ends up back in polyA.
                        KilnClip(polyA, polyB, true);
                        KilnClip(polyB, polyA, false);
                        if (polyA.Count < 3) continue;
                        done.Add(g);
                        int at = soup.P.Count;
                        foreach (var c in polyA)
                        {
                            // The 0.12 u lift along the normal keeps the strip from z-fighting
                            // with the shell.
                            soup.P.Add(c.P + c.N * 0.12f);
                            soup.N.Add(c.N);
                            // UV.x runs across the strip from one edge to the other, UV.y down the height.
                            float frac = c.S1 + c.S2 > 0.0001f ? c.S2 / (c.S1 + c.S2) : 0.5f;
                            soup.Uv.Add(new Vector2(frac, -c.P.y * 0.04f));
                        }
                        // The clipped polygon is convex, so a fan from the first corner
                        // triangulates it.
                        for (int f = 1; f + 1 < polyA.Count; f++)
                        {
                            soup.Tris.Add(at); soup.Tris.Add(at + f); soup.Tris.Add(at + f + 1);
                        }
                    }
                }
        }
        // Veins counts the distinct gullies that got at least one strip, not the strips
        // themselves.
        soup.Veins = done.Count;
        return soup;
    }

    // Clips the polygon to the side where S1 (first) or S2 is not negative.
    private static void KilnClip(List<KilnVeinCorner> from, List<KilnVeinCorner> to, bool first)
    {
        to.Clear();
        for (int i = 0; i < from.Count; i++)
        {
            var a = from[i]; var b = from[(i + 1) % from.Count];
            var sa = first ? a.S1 : a.S2; var sb = first ? b.S1 : b.S2;
            if (sa >= 0f) to.Add(a);
            // The cut is always computed from the same ordered endpoint, so a shared edge clipped
            // from two faces gives the same point and the strips do not crack.
            if (sa >= 0f != sb >= 0f) to.Add(KilnBefore(a.P, b.P) ? KilnCut(a, b, sa, sb) : KilnCut(b, a, sb, sa));
        }
    }

    // The corner on the edge a-b where the clip value crosses zero.
    private static KilnVeinCorner KilnCut(KilnVeinCorner a, KilnVeinCorner b, float sa, float sb)
    {
        // The caller only cuts when sa and sb differ in sign, so sa - sb is never zero.
        float f = sa / (sa - sb);
        return new KilnVeinCorner(a.P + (b.P - a.P) * f, (a.N + (b.N - a.N) * f).normalized,
            a.S1 + (b.S1 - a.S1) * f, a.S2 + (b.S2 - a.S2) * f);
    }

    // Rock spots along the ridges that are not gullies, stepped up from the relief's floor.
    internal static List<KilnRockSpot> KilnRocks(KilnHull hull, KilnFrame frame, KilnRelief relief)
    {
        // The outermost shell vertex per 1 degree by 6 u cell, with its normal.
        var grid = new Dictionary<long, KeyValuePair<Vector3, Vector3>>();
        foreach (var part in hull.Parts)
        {
            if (!part.Changed) continue;
            for (int i = 0; i < part.P.Count; i++)
            {
                var p = frame.ToAxis.MultiplyPoint3x4(part.P[i]);
                if (!KilnOuter(p, relief)) continue;
                long key = KilnAnchorKey(KilnAtan2(p.z, p.x), p.y);
                float reach = p.x * p.x + p.z * p.z;
                // Each cell keeps only its farthest vertex from the axis, so rocks sit on the
                // outer crest and not in dips.
                if (grid.TryGetValue(key, out var old) && old.Key.x * old.Key.x + old.Key.z * old.Key.z >= reach) continue;
                var dir = part.N != null
                    ? frame.ToAxis.MultiplyVector(part.N[i]).normalized
                    : new Vector3(p.x, 0f, p.z).normalized;
                grid[key] = new KeyValuePair<Vector3, Vector3>(p, dir);
            }
        }
        var spots = new List<KilnRockSpot>();
        for (int l = 0; l < relief.Ridges.Count; l++)
        {
            var ridge = relief.Ridges[l];
            if (ridge.Gully) continue;
            int n = 0;
            // Heights start 40 u above the floor and stop 50 u under the top; each step is 26.4 to
            // 61.6 u, from 44 times 0.6 to 1.4.
            for (float y = relief.Y0 + 40f; y < relief.Y1 - 50f; n++)
            {
                // Seeding the hash from the ridge seed and step index makes spots the same on
                // every client for the same relief.
                uint hash = FinalAscentSummitScree.Mix(ridge.Seed, (uint)n, 3150u);
                y += 44f * (0.6f + 0.8f * FinalAscentSummitScree.Roll(hash, 0));
                relief.RidgeAt(l, y, out var theta, out var strength);
                float s = theta + (FinalAscentSummitScree.Roll(hash, 1) - 0.5f) * 0.9f * ridge.Half / 170f;
                // Weak spots are skipped after y has already advanced, so skipping does not change
                // later spots.
                if (strength < 0.5f) continue;
                if (relief.Back && KilnRelief.BackHold(s) < 1f) continue;
                // About 30 percent of candidate spots are dropped at random, and any without a
                // crest vertex nearby.
                if (FinalAscentSummitScree.Roll(hash, 2) > 0.7f || !KilnCrest(grid, s, y, out var at, out var normal)) continue;
                spots.Add(new KilnRockSpot
                {
                    At = at,
                    Normal = normal,
                    Yaw = 360f * FinalAscentSummitScree.Roll(hash, 3),
                    Pick = FinalAscentSummitScree.Mix(hash, 40730u, 7u),
                    Lava = relief.LavaShare(s, y) > FinalAscentSummitScree.Roll(hash, 4)
                });
            }
        }
        return spots;
    }

    // Grid key: whole degrees around the axis, 6 u rows in height.
    private static long KilnAnchorKey(float theta, float y)
    {
        int column = Mathf.FloorToInt((theta + Mathf.PI) * Mathf.Rad2Deg);
        int row = Mathf.FloorToInt(y / 6f);
        // The row is cast to uint so a negative row does not sign-extend into the column bits;
        // KilnCrest builds keys the same way.
        return (long)column << 32 | (uint)row;
    }

    // The outermost grid vertex among the 3 x 3 cells around the angle and height.
    private static bool KilnCrest(Dictionary<long, KeyValuePair<Vector3, Vector3>> grid, float theta, float y,
        out Vector3 at, out Vector3 normal)
    {
        at = Vector3.zero;
        normal = Vector3.up;
        float best = -1f;
        int columns = 360;
        int column = Mathf.FloorToInt((theta + Mathf.PI) * Mathf.Rad2Deg);
        int row = Mathf.FloorToInt(y / 6f);
        for (int dc = -1; dc <= 1; dc++)
            for (int dr = -1; dr <= 1; dr++)
            {
                // Columns wrap around 360 degrees so cells on either side of minus pi are
                // neighbours.
                int c = ((column + dc) % columns + columns) % columns;
                if (!grid.TryGetValue((long)c << 32 | (uint)(row + dr), out var cell)) continue;
                float reach = cell.Key.x * cell.Key.x + cell.Key.z * cell.Key.z;
                if (reach > best)
                {
                    best = reach;
                    at = cell.Key;
                    normal = cell.Value;
                }
            }
        // A crest exactly on the axis would count as none, but grid vertices are at least 70 u
        // out.
        return best > 0f;
    }

    // ===== Grow Mesa ======================================================================
    // The stepped cap profile as (rise, run) points: one step per 14 u of run, each a ledge
    // with a short overhang, ending at (dH, run).
    internal static List<Vector2> MesaCapProfile(float dH, float run)
    {
        var points = new List<Vector2> { Vector2.zero };
        // A run under 7 u rounds to zero steps, and the profile is just the start and the end
        // point.
        int steps = Mathf.RoundToInt(run / 14f);
        for (int c = 1; steps > 0 && c <= steps; c++)
        {
            float jitter = 0.08f * (2f * StairUnit(MesaCapSalt, c, steps) - 1f);
            // Each ledge height is jittered by up to 0.08 of a step and rounded to 1/16; with dH
            // 60 and 2 steps, the first ledge sits near 20.
            float rise = Round16(dH * (c + jitter) / (steps + 1));
            float from = Round16(run * (c - 1) / steps);
            float to = c == steps ? run : Round16(run * c / steps);
            // Each step adds four points, which is why MesaRunAt reads every fourth entry.
            points.Add(new Vector2(rise - 6f - 1.5f, from));
            points.Add(new Vector2(rise - 6f, from - 4f));
            points.Add(new Vector2(rise, from - 4f));
            points.Add(new Vector2(rise + 0.75f, to));
        }
        points.Add(new Vector2(dH, run));
        return points;
    }

    // The run of the last step whose ledge lies at or below the given rise.
    internal static float MesaRunAt(float rise, float dH, float run)
    {
        var points = MesaCapProfile(dH, run);
        float at = 0f;
        // Index 4 is the last point of the first step, its ledge top; a rise below every ledge
        // gives run 0.
        for (int c = 4; c < points.Count; c += 4)
            if (rise >= points[c].x) at = points[c].y;
        return at;
    }

    // The cap profile cut into rows at most 8 u apart, with each row's tangent and its
    // distance to the nearest profile corner.
    internal static void MesaStripRows(float dH, float run, List<Vector2> rows, List<Vector2> tangents, List<float> clear)
    {
        var profile = MesaCapProfile(dH, run);
        rows.Add(profile[0]);
        clear.Add(0f);
        for (int b = 1; b < profile.Count; b++)
        {
            var from = profile[b - 1];
            var to = profile[b];
            float length = (to - from).magnitude;
            // The small epsilon keeps an exact multiple of 8 from gaining an extra row; a 16 u
            // segment gives 2 rows.
            int steps = Mathf.Max(1, Mathf.CeilToInt(length / 8f - 0.0001f));
            for (int h = 1; h <= steps; h++)
            {
                bool last = b == profile.Count - 1 && h == steps;
                var p = h == steps ? to : from + (to - from) * ((float)h / steps);
                // Only the final point skips rounding so the strip ends exactly at (dH, run).
                rows.Add(last ? p : new Vector2(Round16(p.x), Round16(p.y)));
                clear.Add(Mathf.Min(length * h / steps, length * (steps - h) / steps));
            }
        }
        for (int k = 0; k < rows.Count; k++)
        {
            // End rows use a one-sided difference, and repeated points fall back to a +1,0
            // tangent.
            var d = rows[Mathf.Min(k + 1, rows.Count - 1)] - rows[Mathf.Max(k - 1, 0)];
            tangents.Add(d.sqrMagnitude > 0f ? d.normalized : new Vector2(1f, 0f));
        }
    }

    // Banded relief offset: a coarse layer plus a finer one.
    internal static float MesaStrata(float x, float y)
    {
        float coarse = FinalAscentSummitScree.Noise(x / 38f, y / 7f, MesaReliefSalt) * 2f - 1f;
        float fine = FinalAscentSummitScree.Noise(x / 13f, y / 3.5f, 1046086725u) * 2f - 1f;
        return coarse * 2.5f + fine * 0.8f;
    }

    private static MesaRow[] MesaOne(MesaRole role, float low, float high)
    {
        return new[] { new MesaRow(role, 0f, low, high) };
    }

    // The table row for a spawner path; with several rows, the one nearest in X.
    private static bool MesaRowOf(string path, float x, out MesaRow row)
    {
        row = default;
        if (path == null || !MesaTable.TryGetValue(path, out var rows)) return false;
        row = rows[0];
        for (int b = 1; b < rows.Length; b++)
            if (Mathf.Abs(rows[b].X - x) < Mathf.Abs(row.X - x)) row = rows[b];
        return true;
    }

    internal static MesaRole MesaRoleOf(MesaSpawner s)
    {
        // Spawners with no table entry, or none at all, count as Foot.
        if (!MesaRowOf(s != null ? s.Path : null, s != null ? s.Position.x : 0f, out var row)) return MesaRole.Foot;
        return row.Role;
    }

    // The spawner area's height span; ray spawners measure it along their cast plane.
    internal static float MesaPitchOf(MesaSpawner s)
    {
        if (!s.Rays) return s.Area.y * Mathf.Abs(s.Up.y);
        // For ray spawners the height is taken along the cast direction's slope in the y-z plane,
        // not straight up.
        float slope = Mathf.Abs(s.Forward.z) > 0.0001f ? s.Forward.y / s.Forward.z : 0f;
        return s.Area.y * Mathf.Abs(s.Up.y - s.Up.z * slope);
    }

    // The share of a height range outside the mesa band.
    internal static float MesaKeepOf(float low, float high)
    {
        float span = high - low;
        // A zero or NaN span keeps everything only when the range lies outside the band.
        if (!(span > 0f)) return low >= MesaBandHigh || high <= MesaBandLow ? 1f : 0f;
        return Mathf.Clamp01((Mathf.Max(0f, Mathf.Min(high, MesaBandLow) - low)
                            + Mathf.Max(0f, high - Mathf.Max(low, MesaBandHigh))) / span);
    }

    // The pieces a spawner becomes for the given growth, by its table role.
    internal static List<MesaPiece> MesaPlanOf(MesaSpawner s, Vector3 growth)
    {
        var plan = new List<MesaPiece>();
        // Zero growth or an unknown path gives an empty plan.
        if (s == null || growth == Vector3.zero || !MesaRowOf(s.Path, s.Position.x, out var row)) return plan;
        float dH = growth.y;
        bool shrink = dH < 0f;
        switch (row.Role)
        {
            case MesaRole.Top:
                plan.Add(new MesaPiece { Lift = growth });
                break;
            case MesaRole.Statue:
            {
                float rise = Round16(MesaStatueShare * dH);
                plan.Add(new MesaPiece
                {
                    Lift = shrink ? growth : new Vector3(0f, rise, MesaRunAt(row.Low + rise - 700f, dH, growth.z))
                });
                break;
            }
            case MesaRole.Stack:
                if (s.Rays)
                {
                    if (shrink) MesaKeep(plan, s, row, growth);
                    else MesaStack(plan, s, growth);
                }
                break;
            case MesaRole.Split:
                if (!s.Rays)
                {
                    if (shrink) MesaClipAbove(plan, s, growth);
                    else MesaSplit(plan, s, growth);
                }
                break;
        }
        return plan;
    }

    // Stretches a variant spawner over the growth, or stacks copies up the grown band.
    private static void MesaStack(List<MesaPiece> plan, MesaSpawner s, Vector3 growth)
    {
        float dH = growth.y;
        float pitch = MesaPitchOf(s);
        if (!(pitch > 0f)) return;
        if (s.Variant)
        {
            // Extra area grows in proportion to the height gain per pitch; the count grows with
            // the area so density stays the same.
            float extra = dH / pitch * s.Area.y;
            plan.Add(new MesaPiece
            {
                Recentre = s.Up * (extra * 0.5f),
                AreaY = s.Area.y + extra,
                Count = Mathf.RoundToInt(s.Count * (s.Area.y + extra) / s.Area.y)
            });
            return;
        }
        foreach (var tile in StackPlan(pitch, dH, s.Count))
        {
            if (tile.Count <= 0) continue;
            plan.Add(new MesaPiece
            {
                Suffix = "",
                Lift = new Vector3(0f, tile.Shift, MesaRunAt(s.Position.y + tile.Shift - 700f, dH, growth.z)),
                AreaY = s.Area.y * tile.Share,
                Count = tile.Count,
                Noise = tile.Index,
                Lean = 0.4f
            });
        }
    }

    // Keeps the share of a spawner's props outside the mesa band.
    private static void MesaKeep(List<MesaPiece> plan, MesaSpawner s, MesaRow row, Vector3 shift)
    {
        int count = Mathf.RoundToInt(s.Count * MesaKeepOf(row.Low, row.High));
        plan.Add(new MesaPiece { Count = count, Min = MesaBandHigh, Lift = shift });
    }

    // Splits a spawner at height 700: the lower part stays, the upper part rides the growth,
    // and unless it is a standing spawner, upright tiles fill the grown band between.
    private static void MesaSplit(List<MesaPiece> plan, MesaSpawner s, Vector3 growth)
    {
        float dH = growth.y;
        float area = s.Area.y;
        if (!(Mathf.Abs(s.Up.y) > 0.001f) || !(area > 0f)) return;
        // cut is the 700-height point measured along the spawner's up axis from its centre.
        float cut = (700f - s.Position.y) / s.Up.y;
        // A spawner wholly above 700 just moves with the growth; one wholly below stays as is.
        if (cut <= -area * 0.5f)
        {
            plan.Add(new MesaPiece { Lift = growth });
            return;
        }
        if (cut >= area * 0.5f) return;
        float below = cut + area * 0.5f;
        int count = Mathf.RoundToInt(s.Count * below / area);
        plan.Add(new MesaPiece { Recentre = s.Up * ((cut - area * 0.5f) * 0.5f), AreaY = below, Count = count });
        if (s.Count > count)
            plan.Add(new MesaPiece
            {
                Suffix = "t",
                Recentre = s.Up * ((cut + area * 0.5f) * 0.5f),
                Lift = growth,
                AreaY = area - below,
                Count = s.Count - count
            });
        // Standing spawners only split; they get no filler tiles.
        if (Array.IndexOf(MesaStanding, s.Path) >= 0) return;
        float pitch = area * Mathf.Abs(s.Up.y);
        var at = new Vector3(s.Position.x, 700f - pitch * 0.5f, s.Position.z + s.Up.z * cut);
        foreach (var tile in StackPlan(pitch, dH, s.Count))
        {
            if (tile.Count <= 0) continue;
            plan.Add(new MesaPiece
            {
                Suffix = "",
                Upright = true,
                At = at,
                Lift = new Vector3(0f, tile.Shift, MesaRunAt(tile.Shift - pitch * 0.5f, dH, growth.z)),
                AreaY = pitch * tile.Share,
                Count = tile.Count,
                Noise = tile.Index
            });
        }
    }

    // Keeps only the part of a spawner above the mesa band's top.
    private static void MesaClipAbove(List<MesaPiece> plan, MesaSpawner s, Vector3 shift)
    {
        float area = s.Area.y;
        if (!(Mathf.Abs(s.Up.y) > 0.001f) || !(area > 0f)) return;
        // The cut is clamped to the area, so the kept part runs from nothing to the whole area.
        float cut = Mathf.Clamp((MesaBandHigh - s.Position.y) / s.Up.y, -area * 0.5f, area * 0.5f);
        float above = area * 0.5f - cut;
        plan.Add(new MesaPiece
        {
            Recentre = s.Up * ((cut + area * 0.5f) * 0.5f),
            AreaY = above,
            Count = Mathf.RoundToInt(s.Count * above / area),
            Lift = shift
        });
    }
}
