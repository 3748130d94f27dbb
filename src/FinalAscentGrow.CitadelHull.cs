/*
 * Grows a structure vertically around a root pivot, using DomeRaise to map each height measured
 * from that pivot to its new height. Tile lines are shifted and topped with stacked tiles, mood
 * and reverb zones are moved and resized, a marker gets a follower component, and mesh hulls are
 * re-cut and raised. For hulls, CitadelHullCore runs a fixed order: find tees on edges that cross
 * band boundaries, seal them into fans, cut rows per band, then raise the vertices and bend
 * normals and tangents. Every step writes counts and Print entries into the shared CitadelReport.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentGrow
{
    private static float PivotLift(Transform part, float[] bands, float dH, float rootY)
    {
        float fromPivot = part.position.y - rootY;
        // The lift is the mapped height minus the current one, so a part whose height DomeRaise
        // leaves alone gets zero.
        return DomeRaise(bands, dH, fromPivot) - fromPivot;
    }

    private static void LiftPart(ChainInstance place, Transform part, float lift,
        CitadelReport report)
    {
        // A zero lift returns before anything is moved, counted or printed.
        if (lift == 0f) return;
        Move(place, part, new Vector3(0f, lift, 0f), true);
        report.Lifted++;
        // Print gets the name followed by the lift, so the entries come in pairs.
        report.Print.Add(part.name);
        report.Print.Add(lift);
    }

    private static void CitadelTileLines(ChainInstance place, Transform root,
        float[] bands, float dH, float rootY, CitadelReport report)
    {
        var spawners = root.Find("Temple_Segment/Spawners");
        if (spawners == null)
        {
            Plugin.Log.LogWarning("[FinalAscent] Grow Citadel: spawner group missing - no wall tiles (PEAK update?).");
            return;
        }
        List<PropSpawner_Line> due = new List<PropSpawner_Line>();
        foreach (var spawner in spawners.GetComponentsInChildren<PropSpawner_Line>(true))
        {
            string plain = FinalAscentNames.Plain(spawner.name);
            // Spawners are skipped if their plain name contains '~', appears in
            // FinalAscentCitadel.DeadInVanilla, or fails ActiveUnder. All of them are gathered
            // before any line is changed.
            if (plain.IndexOf('~') < 0 && System.Array.IndexOf(FinalAscentCitadel.DeadInVanilla, plain) < 0
                && ActiveUnder(spawner.transform, spawners)) due.Add(spawner);
        }
        foreach (var line in due)
        {
            // Only lines with |up.y| of at least 0.999 (within about 2.6° of vertical) and a
            // positive height are tiled; the negated test also rejects a NaN height.
            if (Mathf.Abs(line.transform.up.y) < 0.999f || !(line.height > 0f))
            {
                Plugin.Log.LogWarning($"[FinalAscent] Grow Citadel: line '{line.name}' is not upright - not tiled.");
                continue;
            }
            // From and To are the line's bottom and top, measured from the pivot, and Lo and Up
            // are where they map to. Example: centre 10 and height 4 give From 8 and To 12; if
            // they map to 8 and 20, Lo stays 8 and Up becomes 20.
            float centre = line.transform.position.y - rootY;          // line centre from pivot
            float From = centre - line.height * 0.5f;
            float To = centre + line.height * 0.5f;
            float Lo = DomeRaise(bands, dH, From);
            float Up = DomeRaise(bands, dH, To);
            if (Lo == From && Up == To) continue;                       // nothing raises it
            report.Lines++;
            // Raise where it stands first, extend second.
            Remap(line.transform, pos => DomeRaise(bands, dH, pos));
            // This shift only happens when the bottom maps somewhere else.
            if (Lo != From) Move(place, line.transform, new Vector3(0f, Round16(Lo - From), 0f), false);
            // The count is captured before SetCount may thin the line, so the stack plan works
            // from the original count.
            int first = line.nrOfSpawns;
            float Thin = CitadelWallFactor(FinalAscentNames.Plain(line.name), line.rayCastSpawn,
                line.coreWidth, line.castDirectionBias);
            // A factor other than 1 swaps in CitadelShaftReach as coreWidth and scales the count.
            // Example: 20 spawns with Thin 0.5 leave 10.
            if (Thin != 1f)
            {
                line.coreWidth = CitadelShaftReach;
                SetCount(line, Mathf.RoundToInt(first * Thin));
                report.Walls++;
                report.Print.Add(line.nrOfSpawns);
            }
            // Stacked, never stretched.
            var tiles = StackPlan(line.height, (Up - Lo) - line.height, first);
            foreach (var step in tiles)
            if (step.Count > 0)
            {
                var made = MakeTile(place, line, null);
                var tile = made.GetComponent<PropSpawner>();
                // Each tile is shifted by its step's Shift, extended along LineHeight by its
                // Share, and its count is scaled by the same Thin as the line.
                Move(place, tile.transform, new Vector3(0, step.Shift, 0), false);
                Extend(tile, FinalAscentGrow.StackExtent.LineHeight, step.Share);
                SetCount(tile, Mathf.RoundToInt(step.Count * Thin));
                Noise(tile, step.Index, 0f, 0f);
                report.LineTiles++;
                // Print gets each tile as a triple: name, count, position.
                report.Print.Add(tile.name);
                report.Print.Add(tile.nrOfSpawns);
                report.Print.Add(tile.transform.position);
            }
        }
    }

    private static void CitadelStretchZones(Transform root, float[] bands, float dH,
        float rootY, CitadelReport report)
    {
        var strides = new System.Collections.Generic.List<string>();
        var ward = root.Find("Gloom Temple/SpecialDay Temple");
        // The zone is handled only if both the transform and its SpecialDayZone exist.
        var zoneClip = ward != null ? ward.GetComponent<SpecialDayZone>() : null;
        if (zoneClip != null)
        {
            // The bounds are centred on the ward, so the ward's height serves as the zone centre.
            float from = ward.position.y - rootY;
            ZoneSpan(bands, dH, from, zoneClip.bounds.size.y, out float move, out float grow);
            // MoveKeepChildren moves the zone but leaves its children where they are in the world.
            MoveKeepChildren(ward, move);
            // The bounds are re-centred on the moved ward and grown only in height. The outer
            // bounds add blendSize on every axis.
            zoneClip.bounds = new Bounds(ward.position, zoneClip.bounds.size + new Vector3(0f, grow, 0f));
            zoneClip.outerBounds = new Bounds(ward.position, zoneClip.bounds.size + Vector3.one * zoneClip.blendSize);
            // Invariant culture keeps '.' as the decimal separator in the report whatever the
            // locale.
            strides.Add(string.Format(CultureInfo.InvariantCulture, "mood {0:0.0}-{1:0.0}",
                from + move - zoneClip.bounds.size.y * 0.5f, from + move + zoneClip.bounds.size.y * 0.5f));
            report.Print.Add(zoneClip.bounds.size);
        }
        var room = root.Find(CitadelReverbPath);
        var zoneSound = room != null ? room.GetComponent<ReverbCapZone>() : null;
        if (zoneSound != null)
        {
            // The reverb centre includes centerOffset.y. extents.y is passed as the full height,
            // so the zone reaches from the centre minus half of extents.y to the centre plus half,
            // which matches the range logged below.
            float from = room.position.y + zoneSound.centerOffset.y - rootY;
            ZoneSpan(bands, dH, from, zoneSound.extents.y, out float move, out float grow);
            MoveKeepChildren(room, move);
            zoneSound.extents += new Vector3(0f, grow, 0f);
            strides.Add(string.Format(CultureInfo.InvariantCulture, "reverb {0:0.0}-{1:0.0}",
                from + move - zoneSound.extents.y * 0.5f, from + move + zoneSound.extents.y * 0.5f));
            report.Print.Add(zoneSound.extents);
        }
        // With neither zone present, Zones reads "zones none".
        report.Zones = strides.Count > 0 ? "zones " + string.Join(", ", strides) : "zones none";
    }

    internal static void ZoneSpan(float[] bands, float dH, float centre, float size,
        out float move, out float grow)
    {
        float floor = centre - size * 0.5f;
        float top = centre + size * 0.5f;
        // Here up is the mapped bottom and down is the mapped top.
        float up = DomeRaise(bands, dH, floor), down = DomeRaise(bands, dH, top);
        move = (up + down) * 0.5f - centre;             // where the centre stands now
        // Example: centre 10 and size 4 give ends 8 and 12. If these map to 8 and 16, move is 2
        // and grow is 4.
        grow = (down - up) - size;
    }

    private static void MoveKeepChildren(Transform zone, float move)
    {
        if (move == 0f) return;
        zone.position += new Vector3(0f, move, 0f);
        // Each direct child is moved back by the same amount so it keeps its world position;
        // grandchildren follow their own parents.
        for (int I = 0; I < zone.childCount; I++) zone.GetChild(I).position -= new Vector3(0f, move, 0f);
    }

    private static void CitadelFollowMarker(Transform root, float dH, CitadelReport report)
    {
        var marker = root.Find(CitadelMarkerPath);
        // Without a CitadelAmbience on the marker, nothing is added.
        if (marker == null || marker.GetComponent<CitadelAmbience>() == null)
        {
            report.Marker = "marker none";
            return;
        }
        var follower = marker.GetComponent<FinalAscentCitadelReach>();
        // An existing follower is reused, so repeated calls never add a second one.
        if (follower == null) follower = marker.gameObject.AddComponent<FinalAscentCitadelReach>();
        // Home is the marker's local position at the time of this call, and Rise is the full dH.
        follower.Home = marker.localPosition;
        follower.Rise = dH;
        report.Marker = string.Format(CultureInfo.InvariantCulture, "marker climbs {0:0.0}", dH);
    }

    internal static bool HullBent(float[] bands, float a, float b)
    {
        float lo = Mathf.Min(a, b), hi = Mathf.Max(a, b);
        // True only if some band boundary lies strictly inside the span, with a 1e-4 margin, so
        // the order of a and b does not matter. Example: with bands [5, 9], a = 3 and b = 7 give
        // true, while a = 5 and b = 9 give false.
        for (int I = 0; I < bands.Length; I++) if (bands[I] > lo + 1e-4f && bands[I] < hi - 1e-4f) return true;
        return false;
    }

    private static Vector3Int HullCellOf(Vector3 p, float cell)
    {
        // Floor rounds negative coordinates down, so x = -0.5 with a cell of 2 falls in cell -1.
        return new Vector3Int(Mathf.FloorToInt(p.x / cell), Mathf.FloorToInt(p.y / cell),
            Mathf.FloorToInt(p.z / cell));
    }

    private static Vector3Int HullKey(Vector3 p)
    {
        // Points that round to the same key are treated as one vertex, even across parts.
        return new Vector3Int(Mathf.RoundToInt(p.x * TongueLoose), Mathf.RoundToInt(p.y * TongueLoose),
            Mathf.RoundToInt(p.z * TongueLoose));
    }

    // Tee, don't snap: every hull point lying on an edge that crosses a band
    // is recorded on that edge, so the seal can split the edge there.
    internal static List<HullTee> HullTees(IList<HullPart> parts, HullFrame frame, float[] bands)
    {
        // This version bends an edge by its heights in the frame and uses HullTeeReach as the
        // reach and a cell of 2.
        return HullTees(parts, (a, b) => HullBent(bands, frame.Y(a), frame.Y(b)), HullTeeReach, 2f);
    }

    internal static List<HullTee> HullTees(IList<HullPart> parts, System.Func<Vector3, Vector3, bool> bent,
        float reach, float cell)
    {
        var grid = new Dictionary<Vector3Int, List<Vector3>>();
        var seen = new HashSet<Vector3Int>();
        foreach (var part in parts)
        {
            foreach (var p in part.Pos)
            {
                // Duplicate points are bucketed only once.
                if (!seen.Add(HullKey(p))) continue;
                var at = HullCellOf(p, cell);
                if (!grid.TryGetValue(at, out var bucket)) grid[at] = bucket = new List<Vector3>();
                bucket.Add(p);
            }
        }
        var result = new List<HullTee>();
        var visited = new HashSet<Vector3Int>();
        var taken = new HashSet<Vector3Int>();
        var onEdge = new List<HullTee>();
        // Every edge of every triangle is walked. taken is cleared for each edge, so an edge
        // shared by two triangles records its tees once for each triangle, and each triangle can
        // then be sealed on its own.
        for (int I = 0; I < parts.Count; I++)
        {
            var P = parts[I].Pos;
            for (int S = 0; S < parts[I].Subs.Length; S++)
            {
                var t = parts[I].Subs[S];
                for (int O = 0; O + 2 < t.Length; O += 3)
                {
                    for (int E = 0; E < 3; E++)
                    {
                        var A = P[t[O + E]];
                        var B = P[t[O + (E + 1) % 3]];
                        if (!bent(A, B)) continue;
                        var d = B - A;
                        float len2 = d.sqrMagnitude;
                        // Edges of near-zero length are skipped, which also keeps the division by
                        // len2 away from zero.
                        if (len2 < 1e-8f) continue;
                        // Samples are at most one cell apart. Example: length 5 and cell 2 give
                        // steps = 3 + 1 = 4, so five samples are taken for K = 0..4.
                        int steps = Mathf.CeilToInt(Mathf.Sqrt(len2) / cell) + 1;
                        visited.Clear();
                        taken.Clear();
                        onEdge.Clear();
                        for (int K = 0; K <= steps; K++)
                        {
                            var centre = HullCellOf(A + d * ((float)K / steps), cell);
                            for (int X = -1; X <= 1; X++)
                            for (int Y = -1; Y <= 1; Y++)
                            for (int Z = -1; Z <= 1; Z++)
                            {
                                var near = new Vector3Int(centre.x + X, centre.y + Y, centre.z + Z);
                                // Each sample scans its 3×3×3 block of cells; visited stops a cell
                                // from being scanned twice for the same edge.
                                if (!visited.Add(near) || !grid.TryGetValue(near, out var bucket)) continue;
                                foreach (var q in bucket)
                                {
                                    float u = Vector3.Dot(q - A, d) / len2;
                                    // u is the point's projection along the edge; points at or
                                    // next to either endpoint are excluded.
                                    if (u <= 1e-4f || u >= 0.9999f) continue;
                                    // The point must lie within reach of the edge line.
                                    if ((A + d * u - q).sqrMagnitude > reach * reach) continue;
                                    if (taken.Add(HullKey(q)))
                                        onEdge.Add(new HullTee { Part = I, Sub = S, Tri = O, Edge = E, U = u, Point = q });
                                }
                            }
                        }
                        // The tees are sorted by U so they run from A to B, the order the seal
                        // walks its rim.
                        onEdge.Sort((x, y) => x.U.CompareTo(y.U));
                        result.AddRange(onEdge);
                    }
                }
            }
        }
        return result;
    }

    internal static List<HullSealed> HullSeal(IList<HullPart> parts, HullFrame frame, float[] bands, out int tees)
    {
        return HullSeal(parts, HullTees(parts, frame, bands), out tees);
    }

    // Each triangle holding tees becomes a fan around a new centre point,
    // its rim walking the corners and the tees in edge order.
    internal static List<HullSealed> HullSeal(IList<HullPart> parts, List<HullTee> found, out int tees)
    {
        tees = found.Count;
        var byTriangle = new Dictionary<long, List<HullTee>>();
        foreach (var tee in found)
        {
            // The key packs part, sub-mesh and triangle offset; the same packing is rebuilt when
            // looking up the key, so the two must agree.
            long key = (long)tee.Part << ShelfTries | (long)tee.Sub << 32 | (uint)tee.Tri;
            if (!byTriangle.TryGetValue(key, out var list)) byTriangle[key] = list = new List<HullTee>();
            list.Add(tee);
        }
        var result = new List<HullSealed>();
        var rim = new List<int>();
        for (int I = 0; I < parts.Count; I++)
        {
            var done = new HullSealed { Subs = new int[parts[I].Subs.Length][] };
            // New vertex indices continue past the existing positions, one per edge tee and then
            // one per centre, in the order of Adds. Applying Adds in that same order has to
            // produce these indices.
            int next = parts[I].Pos.Length;
            for (int S = 0; S < parts[I].Subs.Length; S++)
            {
                var t = parts[I].Subs[S];
                var kept = new List<int>(t.Length);
                for (int O = 0; O + 2 < t.Length; O += 3)
                {
                    long key = (long)I << ShelfTries | (long)S << 32 | (uint)O;
                    if (!byTriangle.TryGetValue(key, out var hosted))
                    {
                        // Triangles without tees are copied unchanged.
                        kept.Add(t[O]); kept.Add(t[O + 1]); kept.Add(t[O + 2]);
                        continue;
                    }
                    done.Hosts++;
                    rim.Clear();
                    for (int E = 0; E < 3; E++)
                    {
                        // The rim takes corner E and then that edge's tees in U order, which keeps
                        // the rim going round in the triangle's own winding.
                        rim.Add(t[O + E]);
                        foreach (var tee in hosted)
                        {
                            if (tee.Edge != E) continue;
                            done.Adds.Add(new HullAdd { A = t[O + E], B = t[O + (E + 1) % 3], C = -1, U = tee.U, Point = tee.Point });
                            rim.Add(next++);
                        }
                    }
                    int centre = next++;
                    // A HullAdd with C set marks the centre of the three corners.
                    done.Adds.Add(new HullAdd { A = t[O], B = t[O + 1], C = t[O + 2] });
                    for (int K = 0; K < rim.Count; K++)
                    {
                        // The fan has one triangle per rim vertex. Example: one tee on one edge
                        // gives a rim of 4, so 4 triangles replace 1.
                        kept.Add(centre); kept.Add(rim[K]); kept.Add(rim[(K + 1) % rim.Count]);
                    }
                }
                done.Subs[S] = kept.ToArray();
            }
            result.Add(done);
        }
        return result;
    }

    /// <summary>
    /// Each vertex gets the area-weighted mean stretch of the triangles that touch it, with
    /// positions merged by HullKey so vertices shared across parts agree.
    /// </summary>
    internal static List<float[]> HullFactors(System.Collections.Generic.IList<Vector3[]> positions,
        System.Collections.Generic.IList<int[][]> triangles, HullFrame frame, float[] bands, float dH)
    {
        var sum = new System.Collections.Generic.Dictionary<Vector3Int, Vector2>();
        for (int I = 0; I < positions.Count; I++)
        {
            var P = positions[I];
            for (int S = 0; S < triangles[I].Length; S++)
            {
                var t = triangles[I][S];
                for (int O = 0; O + 2 < t.Length; O += 3)
                {
                    var A = P[t[O]];
                    var B = P[t[O + 1]];
                    var C = P[t[O + 2]];
                    float lo = Mathf.Min(frame.Y(A), Mathf.Min(frame.Y(B), frame.Y(C)));
                    float hi = Mathf.Max(frame.Y(A), Mathf.Max(frame.Y(B), frame.Y(C)));
                    float f = HullStretch(bands, dH, lo, hi);
                    // The small bias keeps zero-area triangles from giving a zero weight.
                    float area = Vector3.Cross(B - A, C - A).magnitude * 0.5f + 1e-6f;
                    for (int T = 0; T < 3; T++)
                    {
                        var key = HullKey(P[t[O + T]]);
                        sum.TryGetValue(key, out var s0);
                        sum[key] = new Vector2(s0.x + area * f, s0.y + area);
                    }
                }
            }
        }
        var result = new List<float[]>();
        foreach (var P in positions)
        {
            var f = new float[P.Length];
            for (int I = 0; I < P.Length; I++)
            {
                var key = HullKey(P[I]);
                // Vertices that belong to no triangle keep a factor of 1.
                f[I] = sum.TryGetValue(key, out var s) && s.y > 0f ? s.x / s.y : 1f;
            }
            result.Add(f);
        }
        return result;
    }

    internal static float HullStretch(float[] bands, float dH, float low, float high)
    {
        // Triangles no taller than HullTeeReach, or of NaN height, are not stretched.
        if (!(high - low > HullTeeReach)) return 1f;
        float CitadelRungBand = 0f;
        for (int K = 0; K + 1 < bands.Length; K += 2)
            CitadelRungBand += Mathf.Max(0f, Mathf.Min(high, bands[K + 1]) - Mathf.Max(low, bands[K]));
        // Example: bands [0, 10], dH 5 and a BandLength of 10; a triangle from 0 to 4 overlaps 4
        // of its 4, giving 1 + 0.5 × 1 = 1.5.
        return 1f + dH / BandLength(bands) * CitadelRungBand / (high - low);
    }

    internal static KilnHull CitadelHullCore(List<KilnPart> parts, HullFrame frame, float[] bands, float dH,
        bool keep = false)
    {
        var hull = new KilnHull { Parts = parts };
        var hullParts = new List<HullPart>();
        foreach (var F in parts)
        {
            // Copies of the positions are taken, so tees and seal read the geometry before part.P
            // is changed.
            hullParts.Add(new HullPart { Pos = F.P.ToArray(), Subs = F.Subs });
            foreach (var t in F.Subs) hull.TrianglesBefore += t.Length / 3;
        }
        hull.Open = HullTees(hullParts, frame, bands);
        var sealed0 = HullSeal(hullParts, hull.Open, out int teeCount);
        hull.Tees = teeCount;
        CitadelRows(bands, dH, out var rows, out var steps, out var ids);
        foreach (int t in rows) hull.Rows += t;
        var matrix = Matrix4x4.identity;
        // The second row of the matrix turns a point p into Up·p + Y0.
        matrix.SetRow(1, new Vector4(frame.Up.x, frame.Up.y, frame.Up.z, frame.Y0));
        var cut = new KilnFrame(matrix, Matrix4x4.identity);
        var sets = new List<Vector3[]>();
        var triangleSets = new List<int[][]>();
        for (int I = 0; I < parts.Count; I++)
        {
            var part = parts[I];
            var S = sealed0[I];
            hull.Hosts += S.Hosts;
            foreach (var add in S.Adds)
            {
                if (add.C < 0)
                {
                    int at = part.Lerp(add.A, add.B, add.U);
                    // The vertex made by Lerp is overwritten with the exact tee point, so it
                    // matches the neighbour's vertex it was found from.
                    part.P[at] = add.Point;
                }
                else part.Centre(add.A, add.B, add.C);
            }
            part.Subs = S.Subs;
            CitadelTessellate(part, cut, bands, rows, steps, ids, ref hull.TrianglesAfter);
            // These copies are taken after tessellation but before raising, so the factors and
            // prints see unraised positions.
            sets.Add(part.P.ToArray());
            triangleSets.Add(part.Subs);
        }
        if (keep) hull.Tessellated.AddRange(sets);
        var each = HullFactors(sets, triangleSets, frame, bands, dH);
        var up = frame.Lift.normalized;
        for (int I = 0; I < parts.Count; I++)
        {
            // The print is taken before CitadelMapPart overwrites part.P.
            hull.Prints.Add(HullPrint(sets[I], frame, bands, dH));
            parts[I].Changed = CitadelMapPart(parts[I], sets[I], each[I], frame, up, bands, dH);
        }
        return hull;
    }

    internal static void CitadelRows(float[] bands, float dH, out int[] rows, out float[] steps,
        out int[] ids)
    {
        var n = bands.Length / 2;
        rows = new int[n];
        steps = new float[n];
        ids = new int[n];
        // Example: one band from 0 to 30 with stretch 2 and metres 10 gives 6 rows, a step of 5,
        // an id of 2 and a total of 8.
        float stretch = 1f + dH / BandLength(bands);
        float metres = 10f;
        for (int I = 0; I < 8; I++)
        {
            var total = bands.Length;
            for (int B = 0; B < n; B++)
            {
                float span = bands[2 * B + 1] - bands[2 * B];
                rows[B] = Mathf.Max(1, Mathf.CeilToInt(span * stretch / metres));
                steps[B] = span / rows[B];
                // Ids start after the bands.Length boundary ids and follow on band after band.
                ids[B] = total;
                total += rows[B];
            }
            // Whenever the total reaches 1000, the row length doubles; after eight tries the last
            // values stand.
            if (total < 1000) return;
            metres *= 2f;
        }
    }

    private static void CitadelTessellate(KilnPart part, KilnFrame cut, float[] bands,
        int[] rows, float[] steps, int[] ids, ref int triangles)
    {
        var bottom = new int[bands.Length];
        // The band boundaries use ids 0 to bands.Length - 1.
        for (int I = 0; I < bands.Length; I++) bottom[I] = I;
        var rings = new float[rows.Length][];
        var ringIds = new int[rows.Length][];
        for (int I = 0; I < rows.Length; I++)
        {
            // A band with a single row has no inner rings.
            rings[I] = new float[rows[I] - 1];
            ringIds[I] = new int[rows[I] - 1];
            for (int J = 1; J < rows[I]; J++)
            {
                rings[I][J - 1] = bands[2 * I] + J * steps[I];
                ringIds[I][J - 1] = ids[I] + J;
            }
        }
        var cuts = new Dictionary<long, int>();
        var tri = new List<int>(3);
        var slabs = new List<KeyValuePair<int, List<int>>>();
        var caps = new List<KeyValuePair<int, List<int>>>();
        for (int S = 0; S < part.Subs.Length; S++)
        {
            var t = part.Subs[S];
            var kept = new List<int>(t.Length);
            for (int F = 0; F + 2 < t.Length; F += 3)
            {
                int A = t[F], B = t[F + 1], C = t[F + 2];
                float loy = Mathf.Min(cut.Y(part.P[A]), Mathf.Min(cut.Y(part.P[B]), cut.Y(part.P[C])));
                float hiy = Mathf.Max(cut.Y(part.P[A]), Mathf.Max(cut.Y(part.P[B]), cut.Y(part.P[C])));
                // Triangles entirely below the first boundary or above the last, touching
                // included, are kept whole.
                if (hiy <= bands[0] || loy >= bands[bands.Length - 1])
                {
                    kept.Add(A); kept.Add(B); kept.Add(C);
                    continue;
                }
                tri.Clear();
                tri.Add(A); tri.Add(B); tri.Add(C);
                // Slab key B is the region between plane B-1 and plane B, so odd keys lie inside
                // band key/2 and even keys lie in gaps.
                CitadelSlabs(part, cut, tri, bands, bottom, cuts, slabs);
                foreach (var slab in slabs)
                {
                    // Gap slabs, and bands with no rings, are fanned as they are; band slabs are
                    // cut again along their rings. A single cuts map is shared across all
                    // triangles and both passes.
                    if ((slab.Key & 1) == 0 || rings[slab.Key / 2].Length == 0)
                    {
                        CitadelFan(kept, slab.Value);
                        continue;
                    }
                    CitadelSlabs(part, cut, slab.Value, rings[slab.Key / 2], ringIds[slab.Key / 2],
                        cuts, caps);
                    foreach (var cap in caps) CitadelFan(kept, cap.Value);
                }
            }
            part.Subs[S] = kept.ToArray();
            triangles += kept.Count / 3;
        }
    }

    private static void CitadelSlabs(KilnPart part, KilnFrame cut, List<int> loop, float[] planes,
        int[] ids, Dictionary<long, int> cuts, List<KeyValuePair<int, List<int>>> slabs)
    {
        slabs.Clear();
        int n = loop.Count;
        var level = new int[n];
        int low = int.MaxValue, high = int.MinValue;
        for (int J = 0; J < n; J++)
        {
            level[J] = CitadelLevel(cut.Y(part.P[loop[J]]), planes);
            low = System.Math.Min(low, level[J]);
            high = System.Math.Max(high, level[J]);
        }
        // Example: levels from 0 to 4 give slabs 0 to 2; levels all equal to 2 give bLo = bHi = 1,
        // and the loop is returned whole.
        int bLo = (low + 1) / 2, bHi = high / 2;
        if (bLo >= bHi)
        {
            slabs.Add(new KeyValuePair<int, List<int>>(System.Math.Min(bLo, bHi),
                new List<int>(loop)));
            return;
        }
        var loops = new List<int>(n + 8);
        var cross = new List<int>(n + 8);
        for (int S = 0; S < n; S++)
        {
            int A = loop[S], B = loop[(S + 1) % n], la = level[S], lb = level[(S + 1) % n];
            loops.Add(A); cross.Add(la);
            if (la < lb)
            {
                // For each plane the edge strictly crosses (an odd level), a cut vertex is
                // inserted in the direction of travel.
                for (int J = la + 1; J < lb; J++)
                    if ((J & 1) == 1)
                    {
                        loops.Add(KilnEdgeCut(part, cut, A, B, planes[J / 2], ids[J / 2], cuts));
                        cross.Add(J);
                    }
            }
            else
            {
                for (int J = la - 1; J > lb; J--)
                    if ((J & 1) == 1)
                    {
                        loops.Add(KilnEdgeCut(part, cut, A, B, planes[J / 2], ids[J / 2], cuts));
                        cross.Add(J);
                    }
            }
        }
        for (int B = bLo; B <= bHi; B++)
        {
            var capb = new List<int>();
            for (int S = 0; S < loops.Count; S++)
                if (cross[S] >= 2 * B - 1 && cross[S] <= 2 * B + 1) capb.Add(loops[S]);
            if (capb.Count >= 3) slabs.Add(new KeyValuePair<int, List<int>>(B, capb));
        }
    }

    private static int CitadelLevel(float y, float[] planes)
    {
        int closed = 0;
        for (int I = 0; I < planes.Length; I++)
        {
            // Planes must be ascending. Example: planes [5, 9] give y = 7 level 2, y = 9.003 level
            // 3 and y = 12 level 4.
            if (Mathf.Abs(y - planes[I]) <= 0.005f) return 2 * I + 1;
            if (planes[I] < y) closed = I + 1;
        }
        return 2 * closed;
    }

    private static void CitadelFan(List<int> kept, List<int> poly)
    {
        // Fanning from the first vertex works because a triangle cut by parallel planes stays
        // convex.
        for (int J = 1; J + 1 < poly.Count; J++) KilnKeep(kept, poly[0], poly[J], poly[J + 1]);
    }

    private static bool CitadelMapPart(KilnPart part, Vector3[] positions, float[] factors,
        HullFrame frame, Vector3 up, float[] bands, float dH)
    {
        bool changed = false;
        for (int I = 0; I < positions.Length; I++)
        {
            var P = HullRaise(positions[I], frame, bands, dH);
            changed |= !P.Equals(positions[I]);
            part.P[I] = P;
            float f = factors[I];
            if (f != 1f)
            {
                if (part.N != null)
                {
                    var N = part.N[I];
                    // A stretch by f along up scales normals by 1/f along up and tangents by f, so
                    // both stay true to the surface.
                    part.N[I] = (N + up * ((1f / f - 1f) * Vector3.Dot(N, up))).normalized;
                }
                if (part.T != null)
                {
                    var T = part.T[I];
                    var TS = new Vector3(T.x, T.y, T.z);
                    TS = (TS + up * ((f - 1f) * Vector3.Dot(TS, up))).normalized;
                    // w is kept unchanged.
                    part.T[I] = new Vector4(TS.x, TS.y, TS.z, T.w);
                }
            }
        }
        return changed;
    }

    internal static Vector3 HullRaise(Vector3 p, HullFrame frame, float[] bands, float dH)
    {
        float y = frame.Y(p), dY = DomeRaise(bands, dH, y) - y;
        // A point that does not move is returned as it is.
        return dY == 0f ? p : p + frame.Lift * dY;
    }

    private static uint HullPrint(Vector3[] positions, HullFrame frame, float[] bands, float dH)
    {
        uint result = 2166136261u;
        foreach (var p in positions)
            result = FinalAscentSummitScree.Fold(result,
                Mathf.RoundToInt(frame.Y(HullRaise(p, frame, bands, dH)) * 16f));
        return result;
    }
}
