/*
 * Adds overlay rings and outer features to a grown citadel by copying mesh pieces sampled from a
 * CitadelSkin onto new heights within each band. For rings, CitadelRingPlan lays out seeded course
 * slots per band, and CitadelCourses reads the skin's surface radius at each slot with FaceRadius.
 * CitadelRing then reshapes a copy of the course mesh to that radius, and CitadelBreak cuts a
 * wedge out of it for some slots. Ring height ranges are written into the per-band taken lists,
 * and CitadelFeaturePlan treats those as occupied when CitadelFeatures places feature slices and
 * merges each band's slices into one mesh. Both passes create colliders with no mesh, pass all
 * meshes to CitadelBake in one call, and only then assign them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        /// <summary>
        /// Slices the skin's triangle list (consecutive triples of Faces) with the horizontal plane
        /// at height y and returns each crossing as a segment packed as (x1, z1, x2, z2). Only
        /// edges whose ends lie strictly on opposite sides count, so a triangle with a vertex
        /// exactly on y may give a single crossing and then adds no segment.
        /// </summary>
        private static List<Vector4> FaceCut(CitadelSkin skin, float y)
        {
            List<Vector4> cut = new List<Vector4>();
            List<Vector3> faces = skin.Faces;
            // Trailing entries that don't make a full triple are ignored.
            for (int t = 0; t + 2 < faces.Count; t += 3)
            {
                int hits = 0; Vector2 first = Vector2.zero;
                for (int e = 0; e < 3; e++)
                {
                    Vector3 p = faces[t + e], q = faces[t + (e + 1) % 3];
                    if ((p.y - y) * (q.y - y) < 0f)
                    {
                        // Linear interpolation along the edge; the divisor is nonzero because the
                        // strict sign test means p.y and q.y differ.
                        Vector3 mid = p + (q - p) * ((y - p.y) / (q.y - p.y));
                        if (hits++ == 0) first = new Vector2(mid.x, mid.z);
                        else cut.Add(new Vector4(first.x, first.y, mid.x, mid.z));
                    }
                }
            }
            return cut;
        }

        /// <summary>
        /// Casts a ray from the (x, z) origin along dir and returns the farthest point where it
        /// meets any cut segment, measured in multiples of dir's length. Returns fallback if
        /// nothing is hit.
        /// </summary>
        private static float CutRadius(List<Vector4> cut, Vector2 dir, float fallback)
        {
            float best = float.NaN;
            foreach (Vector4 s in cut)
            {
                float sx = s.z - s.x, sy = s.w - s.y;
                // Cross product of the ray and segment directions; near zero means they are
                // parallel, and the segment is skipped rather than divided by almost nothing.
                float den = dir.x * sy - dir.y * sx;
                if (Mathf.Abs(den) < 1e-9f)
                    continue;
                // Cramer's rule on origin + radius*dir = start + at*(end - start): radius is how
                // far along the ray, at is where on the segment (0 at start, 1 at end).
                float radius = (s.x * sy - s.y * sx) / den, at = (s.x * dir.y - s.y * dir.x) / den;
                // best starts as NaN, so !(radius <= best) accepts the first valid hit and then
                // only larger ones. Hits behind the origin or beyond the segment ends are ignored.
                if (at >= 0f && at <= 1f && radius > 0f && !(radius <= best))
                    best = radius;
            }
            return float.IsNaN(best) ? fallback : best;
        }

        /// <summary>
        /// Union-find lookup with path halving: each step points v at its grandparent before moving
        /// there, which shortens later lookups. A root is an entry that points to itself.
        /// </summary>
        private static int PieceRoot(int[] up, int v)
        {
            while (up[v] != v)
                v = up[v] = up[up[v]];
            return v;
        }

        /// <summary>
        /// Merges the two sets by hanging the larger root under the smaller one, so every root
        /// stays the smallest index in its set. Joining two members of the same set does nothing.
        /// </summary>
        private static void PieceJoin(int[] up, int a, int b)
        {
            int x = PieceRoot(up, a), y = PieceRoot(up, b);
            if (x < y)
                up[y] = x;
            else if (y < x)
                up[x] = y;
        }

        /// <summary>
        /// Horizontal distance of p from the vertical line through x = 0, z = 0.
        /// </summary>
        private static float Flat(Vector3 p)
        {
            return Mathf.Sqrt(p.x * p.x + p.z * p.z);
        }

        /// <summary>
        /// Returns the first course whose height range contains [low, high], allowing 0.02 of slack
        /// at both ends, or -1 when none does.
        /// </summary>
        private static int CourseOf(CitadelSkin skin, float low, float high)
        {
            for (int k = 0; k < skin.Courses.Count; k++)
                if (low >= skin.Courses[k].Low - 0.02f && high <= skin.Courses[k].High + 0.02f)
                    return k;
            return -1;
        }

        /// <summary>
        /// bands holds consecutive (low, high) pairs. Returns true when [low, high] overlaps the
        /// open interior of any pair, so merely touching an edge doesn't count. An odd final entry
        /// is ignored.
        /// </summary>
        private static bool CrossesBand(float[] bands, float low, float high)
        {
            for (int b = 0; b + 1 < bands.Length; b += 2)
                if (low < bands[b + 1] && high > bands[b])
                    return true;
            return false;
        }

        /// <summary>
        /// Copies triangle (a, b, c) of from into the course's own part, filed under the submesh
        /// for material. The course part is created on first use with from's channel layout. A from
        /// whose normals, tangents, colours or any of the eight UV channels differ in presence is
        /// refused with false before any vertex is added.
        /// </summary>
        private static bool AddCourseTriangle(CitadelSkin skin, CitadelCourse course, ref Dictionary<int, int> remap,
            KilnPart from, Material material, int a, int b, int c)
        {
            if (course.Part == null)
                course.Part = CitadelEmptyLike(from);
            KilnPart to = course.Part;
            if (to.N != null != (from.N != null) || to.T != null != (from.T != null) || to.C != null != (from.C != null))
                return false;
            for (int ch = 0; ch < 8; ch++)
                if (to.Uv[ch] != null != (from.Uv[ch] != null))
                    return false;
            // remap translates from's vertex indices to the course part's indices, so a vertex
            // shared by several triangles is copied only once. It is keyed only by index in from,
            // so one map must not be reused across different source parts.
            remap ??= new Dictionary<int, int>();
            // Materials and Subs are parallel lists: a material's submesh sits at the same index
            // as the material, and a new material opens a new empty submesh.
            int m = course.Materials.IndexOf(material);
            if (m < 0)
            {
                m = course.Materials.Count;
                course.Materials.Add(material);
                course.Subs.Add(new List<int>());
            }
            course.Subs[m].Add(CourseVertex(to, from, remap, a));
            course.Subs[m].Add(CourseVertex(to, from, remap, b));
            course.Subs[m].Add(CourseVertex(to, from, remap, c));
            return true;
        }

        /// <summary>
        /// Returns the course-part index for source vertex v, appending its position and every
        /// channel the target carries the first time v is seen. The channel checks in
        /// AddCourseTriangle ensure from has each channel the target has.
        /// </summary>
        private static int CourseVertex(KilnPart to, KilnPart from, Dictionary<int, int> remap, int v)
        {
            if (remap.TryGetValue(v, out int index))
                return index;
            index = to.P.Count;
            to.P.Add(from.P[v]);
            to.N?.Add(from.N[v]);
            to.T?.Add(from.T[v]);
            to.C?.Add(from.C[v]);
            for (int ch = 0; ch < 8; ch++)
                to.Uv[ch]?.Add(from.Uv[ch][v]);
            remap[v] = index;
            return index;
        }

        /// <summary>
        /// Estimates the skin's horizontal radius at height y as the median Flat distance of every
        /// point where a triangle edge strictly crosses y. Returns NaN when nothing crosses. Using
        /// the median keeps a few far-off or near-axis crossings from moving the result.
        /// </summary>
        private static float FaceRadius(CitadelSkin skin, float y)
        {
            List<float> radii = new List<float>();
            List<Vector3> faces = skin.Faces;
            for (int t = 0; t + 2 < faces.Count; t += 3)
                for (int e = 0; e < 3; e++)
                {
                    Vector3 p = faces[t + e], q = faces[t + (e + 1) % 3];
                    if ((p.y - y) * (q.y - y) < 0f)
                    {
                        float f = (y - p.y) / (q.y - p.y);
                        radii.Add(Flat(p + (q - p) * f));
                    }
                }
            if (radii.Count == 0)
                return float.NaN;
            radii.Sort();
            // For an even count this takes the upper middle: radii 3, 5, 7, 9 give index 2, so the
            // result is 7.
            return radii[radii.Count / 2];
        }

        /// <summary>
        /// Lays out ring slots between low and high from a seeded sequence. It builds 48 candidate
        /// groups with random gaps, chooses how many fit with the gaps stretched least, then places
        /// them bottom up, each slot's Base being its course bottom. The plan is empty when there
        /// are no course heights or the span less 4 is not above NudgeRise.
        /// </summary>
        internal static List<CitadelRingSlot> CitadelRingPlan(float low, float high, float[] tall, uint salt)
        {
            List<CitadelRingSlot> plan = new List<CitadelRingSlot>();
            // Two units are kept clear at each end: placement starts at low + 2, and the last
            // stretched gap ends at high - 2.
            float room = high - low - 4f;
            if (tall == null || tall.Length == 0 || !(room > NudgeRise))
                return plan;
            int roll = 0;
            List<int[]> groups = new List<int[]>();
            List<float[]> offsets = new List<float[]>();
            List<float> heights = new List<float>();
            // gaps[0] sits below the first group and gaps[p + 1] above group p, each 24 to 60
            // units before stretching.
            List<float> gaps = new List<float> { Mathf.Lerp(24f, 60f, FinalAscentSummitScree.Roll(salt, roll++)) };
            int last = -1;
            for (int p = 0; p < 48; p++)
            {
                // With at least two courses, a 30% roll makes a stacked pair: course 0 at the
                // group base and course 1 above it after a 9 to 16 unit space. The group height
                // covers both courses.
                if (tall.Length > 1 && FinalAscentSummitScree.Roll(salt, roll++) < 0.3f)
                {
                    float between = Mathf.Lerp(9f, 16f, FinalAscentSummitScree.Roll(salt, roll++));
                    groups.Add(new[] { 0, 1 });
                    offsets.Add(new[] { 0f, tall[0] + between });
                    heights.Add(tall[0] + between + tall[1]);
                    // Resetting last after a pair lets the next single use either course.
                    last = -1;
                }
                else
                {
                    int course = tall.Length > 1 && FinalAscentSummitScree.Roll(salt, roll++) >= 0.5f ? 1 : 0;
                    // When two courses exist, two singles in a row never repeat a course, because
                    // a repeat is flipped to the other one.
                    if (course == last && tall.Length > 1)
                        course = 1 - course;
                    groups.Add(new[] { course });
                    offsets.Add(new float[1]);
                    heights.Add(tall[course]);
                    last = course;
                }
                gaps.Add(Mathf.Lerp(24f, 60f, FinalAscentSummitScree.Roll(salt, roll++)));
            }
            int count = 0;
            float scale = 0f, bestRatio = float.PositiveInfinity, used = 0f, gapSum = gaps[0], minGap = gaps[0];
            // Tries every count s: the first s groups use heights[0..s-1] and s+1 gaps,
            // gaps[0..s], all stretched by one factor so they exactly fill what the heights leave.
            // For example, room 300 with four groups of height 20 and gaps 30, 40, 50, 40, 40
            // gives 220 over 200, a stretch of 1.1. Three groups give 240 over 160, a stretch of
            // 1.5, so four wins.
            for (int s = 1; s <= 48; s++)
            {
                used += heights[s - 1];
                gapSum += gaps[s];
                minGap = Mathf.Min(minGap, gaps[s]);
                float left = room - used;
                // left never grows as s rises, so once the groups alone fill the room the search
                // stops.
                if (!(left > 0f))
                    break;
                float stretch = left / gapSum;
                // Counts whose smallest stretched gap would be under 10 units are passed over.
                if (stretch * minGap < 10f)
                    continue;
                // Squeezing and spreading are weighed alike: a stretch of 0.5 scores 2, the same
                // as a stretch of 2.
                float ratio = stretch >= 1f ? stretch : 1f / stretch;
                if (ratio < bestRatio)
                {
                    bestRatio = ratio;
                    count = s;
                    scale = stretch;
                }
            }
            // If no count qualified, count is 0 and the loop adds nothing. The gap above the last
            // placed group, gaps[count] * scale, is never walked; it is the space left up to high
            // - 2.
            float y = low + 2f;
            for (int w = 0; w < count; w++)
            {
                y += gaps[w] * scale;
                for (int x = 0; x < groups[w].Length; x++)
                {
                    // Per-slot rolls use indices 1000 + 4 * slot number, kept separate from the
                    // layout rolls, so a slot's damage values depend only on its position in the
                    // plan. 30% of slots get a cut threshold between CitadelDamageCosNarrow and
                    // CitadelDamageCosWide. The rest get 2, which no dot product of unit vectors
                    // can exceed, so CitadelBreak leaves them whole.
                    bool cut = FinalAscentSummitScree.Roll(salt, 1000 + 4 * plan.Count) < 0.3f;
                    plan.Add(new CitadelRingSlot
                    {
                        Course = groups[w][x],
                        Base = Round16(y + offsets[w][x]),
                        Pick = FinalAscentSummitScree.Roll(salt, 1001 + 4 * plan.Count),
                        Cut = cut
                            ? Mathf.Lerp(CitadelDamageCosNarrow, CitadelDamageCosWide, FinalAscentSummitScree.Roll(salt, 1002 + 4 * plan.Count))
                            : 2f
                    });
                }
                // Moves past the whole group, including the second course of a pair.
                y += heights[w];
            }
            return plan;
        }

        /// <summary>
        /// Seed for one band's ring plan at one place, mixed from CitadelRingSalt with both
        /// indices.
        /// </summary>
        internal static uint CitadelRingSaltOf(int place, int band)
        {
            return FinalAscentSummitScree.Mix(CitadelRingSalt, (uint)place, (uint)band);
        }

        /// <summary>
        /// Plans and builds overlay rings for every band pair in bands, and appends each placed
        /// ring's height range to taken[band index]. Slot course numbers index the filtered course
        /// list, not skin.Courses.
        /// </summary>
        private static void CitadelCourses(Transform root, float[] bands, float dH, CitadelSkin skin, int place,
            List<Vector2>[] taken, CitadelReport report)
        {
            Transform model = root.Find(CitadelModelPath);
            if (skin == null || model == null)
                return;
            List<CitadelCourse> courses = new List<CitadelCourse>();
            // Only courses with geometry and known face radii at both ends are used; tall[c] then
            // matches courses[c].
            foreach (CitadelCourse c in skin.Courses)
                if (c.Part != null && c.Part.P.Count > 0 && !float.IsNaN(c.FaceLow) && !float.IsNaN(c.FaceHigh))
                    courses.Add(c);
            if (courses.Count == 0)
            {
                Plugin.Log.LogWarning("[FinalAscent] Grow Citadel: no drum course readable - no overlay rings (PEAK update?).");
                return;
            }
            float[] tall = new float[courses.Count];
            for (int c = 0; c < courses.Count; c++)
                tall[c] = courses[c].High - courses[c].Low;
            List<KeyValuePair<MeshCollider, Mesh>> walls = new List<KeyValuePair<MeshCollider, Mesh>>();
            int index = 0;
            for (int i = 0; i + 1 < bands.Length; i += 2)
            {
                // Planning works in DomeRaise heights, while the skin is sampled at DomeLower of
                // each slot's bottom and top.
                float lowR = DomeRaise(bands, dH, bands[i]);
                float highR = DomeRaise(bands, dH, bands[i + 1]);
                foreach (CitadelRingSlot s in CitadelRingPlan(lowR, highR, tall, CitadelRingSaltOf(place, i / 2)))
                {
                    CitadelCourse course = courses[s.Course];
                    float baseY = s.Base;
                    float faceLow = FaceRadius(skin, DomeLower(bands, dH, baseY));
                    float faceHigh = FaceRadius(skin, DomeLower(bands, dH, baseY + tall[s.Course]));
                    // A slot where the skin has no surface crossing at either end is skipped, with
                    // no taken interval and no index consumed.
                    if (float.IsNaN(faceLow) || float.IsNaN(faceHigh))
                        continue;
                    GameObject g = CitadelRing(model, skin, course, baseY, faceLow, faceHigh, index, walls, s,
                        out int kept, out int broke);
                    // CitadelFeaturePlan treats these intervals as busy when it is handed the same
                    // list, which keeps features off the rings.
                    taken[i / 2].Add(new Vector2(baseY, baseY + tall[s.Course]));
                    report.Courses++;
                    report.CourseTriangles += kept;
                    report.Broken += broke > 0 ? 1 : 0;
                    // Four entries per ring: name, base height, lower face radius and broken
                    // triangle count.
                    report.Print.Add((object)g.name);
                    report.Print.Add((object)baseY);
                    report.Print.Add((object)faceLow);
                    report.Print.Add((object)broke);
                    index++;
                }
            }
            // Colliders were created with no mesh. All meshes go to CitadelBake in one call, and
            // only afterwards is each collider given its mesh.
            if (walls.Count > 0)
            {
                CitadelBake(walls);
                foreach (KeyValuePair<MeshCollider, Mesh> w in walls)
                    w.Key.sharedMesh = w.Value;
            }
        }

        /// <summary>
        /// Builds one ring object: a copy of the course mesh reshaped to a new radius and moved to
        /// baseY, with the triangles chosen by CitadelBreak dropped. kept and broken report the
        /// triangle counts. The new collider is added to walls with its mesh but left empty for the
        /// caller to fill.
        /// </summary>
        private static GameObject CitadelRing(Transform model, CitadelSkin skin, CitadelCourse course, float baseY, float faceLow,
            float faceHigh, int index, List<KeyValuePair<MeshCollider, Mesh>> walls, CitadelRingSlot slot,
            out int kept, out int broken)
        {
            KilnPart k = course.Part;
            float span = course.High - course.Low;
            int[][] subs = CitadelBreak(skin, course, slot, out kept, out broken);
            List<Vector3> points = new List<Vector3>(k.P.Count);
            for (int i = 0; i < k.P.Count; i++)
            {
                Vector3 w = skin.ToWorld.MultiplyPoint3x4(k.P[i]);
                // t is the vertex's height through the course, 0 at the bottom and 1 at the top,
                // clamped so vertices past either end use that end's radius.
                float t = Mathf.Clamp01((w.y - skin.RootY - course.Low) / span);
                float dx = w.x - skin.Axis.x, dz = w.z - skin.Axis.z;
                float r = Mathf.Sqrt(dx * dx + dz * dz);
                // off is how far the vertex stands out from the course's own face radius at that
                // height; reapplying it on the new face keeps the shape's relief.
                float off = r - Mathf.Lerp(course.FaceLow, course.FaceHigh, t);
                // The extra 0.15 lifts the ring slightly off the target surface. For example, with
                // a source face radius of 10, a vertex at r 10.4 and a new face radius of 12: off
                // is 0.4, want is 12.55 and scale is about 1.207.
                float want = Mathf.Lerp(faceLow, faceHigh, t) + off + 0.15f;
                // A vertex on the axis has no direction to scale along and keeps its horizontal
                // position.
                float scale = r > 0f ? want / r : 1f;
                points.Add(skin.ToLocal.MultiplyPoint3x4(
                    new Vector3(skin.Axis.x + dx * scale, w.y + (baseY - course.Low), skin.Axis.z + dz * scale)));
            }
            // Only positions are rebuilt; normals, tangents, colours and UVs are the source part's
            // lists. UInt32 indices lift the 65535-vertex limit of 16-bit indices.
            KilnPart ring = new KilnPart
            {
                P = points,
                N = k.N,
                T = k.T,
                C = k.C,
                Uv = k.Uv,
                UvSize = k.UvSize,
                Format = IndexFormat.UInt32,
                Subs = subs
            };
            string name = "FA_CitadelCourse_" + index;
            Mesh mesh = ring.ToMesh(name);
            GameObject g = new GameObject(name) { layer = skin.Layer };
            g.transform.SetParent(model.parent, false);
            g.transform.localPosition = model.localPosition;
            g.transform.localRotation = model.localRotation;
            g.transform.localScale = model.localScale;
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer look = g.AddComponent<MeshRenderer>();
            look.sharedMaterials = course.Materials.ToArray();
            // Shadow, probe and rendering-layer settings follow the skin's renderer when there is
            // one.
            if (skin.Look != null)
            {
                look.shadowCastingMode = skin.Look.shadowCastingMode;
                look.receiveShadows = skin.Look.receiveShadows;
                look.lightProbeUsage = skin.Look.lightProbeUsage;
                look.reflectionProbeUsage = skin.Look.reflectionProbeUsage;
                look.renderingLayerMask = skin.Look.renderingLayerMask;
            }
            MeshCollider wall = g.AddComponent<MeshCollider>();
            if (skin.Wall != null)
            {
                wall.sharedMaterial = skin.Wall.sharedMaterial;
                wall.cookingOptions = skin.Wall.cookingOptions;
            }
            // Left empty here; CitadelCourses assigns the mesh after CitadelBake.
            wall.sharedMesh = null;
            walls.Add(new KeyValuePair<MeshCollider, Mesh>(wall, mesh));
            return g;
        }

        /// <summary>
        /// Returns the course's submeshes with a wedge removed. One triangle is picked by slot.Pick
        /// across all submeshes in order, and every triangle whose horizontal direction from the
        /// axis has a dot product above slot.Cut with the picked one is dropped. A Cut of 0.9 drops
        /// everything within about 26 degrees either side. A Cut above 1, no triangles, or a picked
        /// triangle on the axis leaves the course whole.
        /// </summary>
        private static int[][] CitadelBreak(CitadelSkin skin, CitadelCourse course, CitadelRingSlot slot, out int kept, out int broken)
        {
            kept = 0;
            broken = 0;
            int total = 0;
            foreach (List<int> sub in course.Subs)
                total += sub.Count / 3;
            Vector2 heading = Vector2.zero;
            bool cut = slot.Cut <= 1f && total > 0;
            if (cut)
            {
                // Pick maps to a triangle number, and the clamp keeps a Pick of 1 on the last
                // triangle. For example, 10 triangles and Pick 0.37 give triangle 3.
                int pick = Mathf.Min(total - 1, (int)(slot.Pick * total));
                // Walks the submeshes, subtracting their triangle counts until the picked number
                // falls inside one.
                foreach (List<int> sub in course.Subs)
                {
                    if (pick < sub.Count / 3)
                    {
                        heading = CitadelHeading(skin, course.Part, sub[3 * pick], sub[3 * pick + 1], sub[3 * pick + 2]);
                        break;
                    }
                    pick -= sub.Count / 3;
                }
                cut = heading != Vector2.zero;
            }
            int[][] subs = new int[course.Subs.Count][];
            for (int i = 0; i < course.Subs.Count; i++)
            {
                List<int> sub = course.Subs[i];
                List<int> keep = new List<int>(sub.Count);
                for (int t = 0; t + 2 < sub.Count; t += 3)
                {
                    if (cut && Vector2.Dot(CitadelHeading(skin, course.Part, sub[t], sub[t + 1], sub[t + 2]), heading) > slot.Cut)
                        broken++;
                    else
                    {
                        keep.Add(sub[t]);
                        keep.Add(sub[t + 1]);
                        keep.Add(sub[t + 2]);
                        kept++;
                    }
                }
                subs[i] = keep.ToArray();
            }
            return subs;
        }

        /// <summary>
        /// Horizontal unit direction from the skin axis to the triangle's world-space centroid;
        /// zero when the centroid sits on the axis.
        /// </summary>
        private static Vector2 CitadelHeading(CitadelSkin skin, KilnPart part, int a, int b, int c)
        {
            Vector3 mid = skin.ToWorld.MultiplyPoint3x4((part.P[a] + part.P[b] + part.P[c]) / 3f);
            Vector2 dir = new Vector2(mid.x - skin.Axis.x, mid.z - skin.Axis.z);
            float len = Mathf.Sqrt(dir.x * dir.x + dir.y * dir.y);
            return len > 0f ? dir / len : Vector2.zero;
        }

        /// <summary>
        /// Seed for one band's feature plan, mixed from CitadelFeatureSalt with both indices.
        /// </summary>
        internal static uint CitadelFeatureSaltOf(int place, int band)
        {
            return FinalAscentSummitScree.Mix(CitadelFeatureSalt, (uint)place, (uint)band);
        }

        /// <summary>
        /// Feature slices come in groups of four; a group's span runs from the low of its first
        /// slice to the high of its fourth, so group 1 covers slices 4 to 7.
        /// </summary>
        private static float CitadelGroupSpan(int group)
        {
            return CitadelFeatureHigh[group * 4 + 3] - CitadelFeatureLow[group * 4];
        }

        /// <summary>
        /// Lays out feature slots from low + 2 up to high - 2 around the busy intervals in taken,
        /// which is copied and left untouched. Groups 0 and 1 alternate, each keeping its slices'
        /// spacing from CitadelFeatureLow and sharing one random turn. Between groups, a single
        /// slice 8 may sit in the space left. The plan ends as soon as a group slice no longer fits
        /// below the top.
        /// </summary>
        internal static List<CitadelFeatureSlot> CitadelFeaturePlan(float low, float high, List<Vector2> taken, float[] tall, uint salt)
        {
            const int Lone = 8;
            List<CitadelFeatureSlot> plan = new List<CitadelFeatureSlot>();
            // tall must cover every slice in CitadelFeatureLow; a slice whose tall is zero is left
            // out.
            if (tall == null || tall.Length < CitadelFeatureLow.Length)
                return plan;
            float top = high - 2f;
            // period is the offset between the starts of groups 0 and 1, and serves as the step
            // from one group to the next.
            float period = CitadelFeatureLow[4] - CitadelFeatureLow[0];
            List<Vector2> busy = taken != null ? new List<Vector2>(taken) : new List<Vector2>();
            int roll = 0;
            int group = FinalAscentSummitScree.Roll(salt, roll++) < 0.5f ? 0 : 1;
            // The first group starts at a random point within the first period, early enough that
            // the whole group ends inside that period.
            float start = low + 2f + FinalAscentSummitScree.Roll(salt, roll++) * (period - CitadelGroupSpan(group));
            while (start < top)
            {
                // turn runs from 0 to 31; the Min caps a roll of 1 at 31.
                int turn = Mathf.Min(31, (int)(FinalAscentSummitScree.Roll(salt, roll++) * 32f));
                float spot = FinalAscentSummitScree.Roll(salt, roll++);
                float first = float.NaN, prev = float.NaN, end = start;
                int prevSlice = -1;
                for (int q = 0; q < 4; q++)
                {
                    int slice = group * 4 + q;
                    if (tall[slice] > 0f)
                    {
                        // The first present slice aims at start. Each later slice aims at the
                        // previous placed base plus the original gap between the two slices, so a
                        // slice pushed up by a busy interval carries the rest of the group with
                        // it.
                        float at = CitadelFeatureFit(
                            float.IsNaN(prev) ? start : prev + (CitadelFeatureLow[slice] - CitadelFeatureLow[prevSlice]),
                            tall[slice], busy, top);
                        // Returning here ends the whole plan, not just this group; slots already
                        // added stay in it.
                        if (float.IsNaN(at))
                            return plan;
                        plan.Add(new CitadelFeatureSlot { Slice = slice, Base = at, Turn = turn });
                        busy.Add(new Vector2(at, at + tall[slice]));
                        if (float.IsNaN(first))
                            first = at;
                        prev = at;
                        prevSlice = slice;
                        end = at + tall[slice];
                    }
                }
                // The next group starts one period after this group's first slice, but never less
                // than 3 above its end. A group with no slices steps a full period, so the loop
                // always advances.
                float next = Mathf.Max((float.IsNaN(first) ? start : first) + period, end + 3f);
                // The space for the lone slice keeps 3 units clear on each side. For example, with
                // next 100, end 70 and tall 10, room is 14, and spot 0 aims at 73 + 3.5 = 76.5.
                float room = next - end - tall[Lone] - 6f;
                // A lone slice that doesn't fit is simply left out, and the plan goes on.
                if (tall[Lone] > 0f && room > 0f)
                {
                    float at = CitadelFeatureFit(end + 3f + room * Mathf.Lerp(0.25f, 0.75f, spot), tall[Lone], busy,
                        Mathf.Min(top, next - 3f));
                    if (!float.IsNaN(at))
                    {
                        plan.Add(new CitadelFeatureSlot { Slice = Lone, Base = at, Turn = 0 });
                        busy.Add(new Vector2(at, at + tall[Lone]));
                    }
                }
                start = next;
                group = 1 - group;
            }
            return plan;
        }

        /// <summary>
        /// Pushes want upward past every busy interval it comes within 3 units of, repeating until
        /// a pass moves nothing (at most busy.Count + 1 passes). It then rounds with Round16 and
        /// returns NaN if the top would exceed limit. For example, with busy (10, 20), tall 4 and
        /// want 15, the slot meets the padded interval, so at becomes 23, and the next pass finds
        /// no overlap.
        /// </summary>
        private static float CitadelFeatureFit(float want, float tall, List<Vector2> busy, float limit)
        {
            float at = want;
            for (int pass = 0; pass <= busy.Count; pass++)
            {
                bool moved = false;
                foreach (Vector2 b in busy)
                {
                    if (at < b.y + 3f && at + tall > b.x - 3f)
                    {
                        at = b.y + 3f;
                        moved = true;
                    }
                }
                if (!moved)
                    break;
            }
            at = Round16(at);
            return at + tall <= limit ? at : float.NaN;
        }

        /// <summary>
        /// Turns a step count into a cosine and sine over 32 steps per full turn, first wrapping
        /// any int into 0..31, so -1 becomes 31. The tables hold the eight steps of one quarter;
        /// step / 8 picks the quarter and rotates the table pair by that many right angles. For
        /// example, step 10 takes entry 2 turned once, giving (-s, c).
        /// </summary>
        internal static void CitadelTurn(int turn, out float cos, out float sin)
        {
            int step = (turn % 32 + 32) % 32;
            float c = CitadelTurnCos[step % 8];
            float s = CitadelTurnSin[step % 8];
            switch (step / 8)
            {
                case 1:
                    cos = -s;
                    sin = c;
                    return;
                case 2:
                    cos = -c;
                    sin = -s;
                    return;
                case 3:
                    cos = s;
                    sin = -c;
                    return;
                default:
                    cos = c;
                    sin = s;
                    return;
            }
        }

        /// <summary>
        /// Rotates a direction given in skin-local space about the world vertical axis by (cos,
        /// sin) and returns it in local space. MultiplyVector ignores translation, so only the
        /// orientation changes.
        /// </summary>
        private static Vector3 CitadelTurnLocal(CitadelSkin skin, Vector3 v, float cos, float sin)
        {
            Vector3 w = skin.ToWorld.MultiplyVector(v);
            return skin.ToLocal.MultiplyVector(new Vector3(cos * w.x - sin * w.z, w.y, sin * w.x + cos * w.z));
        }

        /// <summary>
        /// Creates an empty part with the same channel presence and UV sizes as from, so triangles
        /// copied from from fit into it.
        /// </summary>
        private static KilnPart CitadelEmptyLike(KilnPart from)
        {
            KilnPart part = new KilnPart
            {
                P = new List<Vector3>(),
                N = from.N != null ? new List<Vector3>() : null,
                T = from.T != null ? new List<Vector4>() : null,
                C = from.C != null ? new List<Color>() : null,
                Format = IndexFormat.UInt32
            };
            for (int ch = 0; ch < 8; ch++)
            {
                part.Uv[ch] = from.Uv[ch] != null ? new List<Vector4>() : null;
                part.UvSize[ch] = from.UvSize[ch];
            }
            return part;
        }

        /// <summary>
        /// Returns true when both parts carry the same channels and each present UV channel has the
        /// same size, so their vertices can share one mesh.
        /// </summary>
        private static bool CitadelSameLayout(KilnPart a, KilnPart b)
        {
            if (a.N != null != (b.N != null) || a.T != null != (b.T != null) || a.C != null != (b.C != null))
                return false;
            for (int ch = 0; ch < 8; ch++)
                if (a.Uv[ch] != null != (b.Uv[ch] != null) || a.Uv[ch] != null && a.UvSize[ch] != b.UvSize[ch])
                    return false;
            return true;
        }

        /// <summary>
        /// Plans and builds outer features for each band, merging each band's placed slices into
        /// one mesh and avoiding the ring intervals in taken[band].
        /// </summary>
        private static void CitadelFeatures(Transform root, float[] bands, float dH, CitadelSkin skin, int place,
            List<Vector2>[] taken, CitadelReport report)
        {
            Transform model = root.Find(CitadelModelPath);
            if (skin == null || model == null)
                return;
            float[] tall = new float[skin.Features.Count];
            // A feature counts only if it has geometry, known face radii and, for pieced features,
            // Dirs. Unreadable features keep tall 0, which makes the planner leave their slice
            // out.
            for (int d = 0; d < skin.Features.Count; d++)
            {
                CitadelCourse f = skin.Features[d];
                if (f.Part != null && f.Part.P.Count > 0 && !float.IsNaN(f.FaceLow) && !float.IsNaN(f.FaceHigh) &&
                    (!f.Pieces || f.Dirs != null))
                {
                    tall[d] = f.High - f.Low;
                    report.FeatureSlices++;
                }
            }
            if (report.FeatureSlices == 0)
            {
                Plugin.Log.LogWarning("[FinalAscent] Grow Citadel: no plank row or gold band readable - no outer features (PEAK update?).");
                return;
            }
            List<KeyValuePair<MeshCollider, Mesh>> walls = new List<KeyValuePair<MeshCollider, Mesh>>();
            for (int b = 0; b + 1 < bands.Length; b += 2)
            {
                float lowR = DomeRaise(bands, dH, bands[b]);
                float highR = DomeRaise(bands, dH, bands[b + 1]);
                KilnPart merged = null;
                List<Material> materials = new List<Material>();
                List<List<int>> subs = new List<List<int>>();
                foreach (CitadelFeatureSlot s in CitadelFeaturePlan(lowR, highR, taken[b / 2], tall, CitadelFeatureSaltOf(place, b / 2)))
                {
                    CitadelCourse feature = skin.Features[s.Slice];
                    float bottom = DomeLower(bands, dH, s.Base);
                    float top = DomeLower(bands, dH, s.Base + tall[s.Slice]);
                    float faceLow = FaceRadius(skin, bottom);
                    float faceHigh = FaceRadius(skin, top);
                    // The merged part takes the layout of the first planned feature; later
                    // features whose layout differs are counted as skipped rather than mixed in.
                    merged = merged ?? CitadelEmptyLike(feature.Part);
                    if (float.IsNaN(faceLow) || float.IsNaN(faceHigh) || !CitadelSameLayout(merged, feature.Part))
                    {
                        report.FeatureSkipped++;
                        continue;
                    }
                    // CitadelPlace appends the feature's geometry into merged, materials and subs,
                    // and returns its triangle count.
                    report.FeatureTriangles += CitadelPlace(skin, feature, s, bottom, top, faceLow, faceHigh, merged, materials, subs);
                    report.Planks += feature.Pieces ? 1 : 0;
                    report.Golds += !feature.Pieces ? 1 : 0;
                    // Four entries per feature: slice, base, turn and lower face radius.
                    report.Print.Add((object)s.Slice);
                    report.Print.Add((object)s.Base);
                    report.Print.Add((object)s.Turn);
                    report.Print.Add((object)faceLow);
                }
                // A band where nothing was placed produces no object.
                if (merged == null || merged.P.Count == 0)
                    continue;
                merged.Subs = new int[subs.Count][];
                for (int v = 0; v < subs.Count; v++)
                    merged.Subs[v] = subs[v].ToArray();
                string name = "FA_CitadelFeatures_" + (b / 2);
                Mesh mesh = merged.ToMesh(name);
                GameObject g = new GameObject(name) { layer = skin.Layer };
                g.transform.SetParent(model.parent, false);
                g.transform.localPosition = model.localPosition;
                g.transform.localRotation = model.localRotation;
                g.transform.localScale = model.localScale;
                g.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer look = g.AddComponent<MeshRenderer>();
                look.sharedMaterials = materials.ToArray();
                if (skin.Look != null)
                {
                    look.shadowCastingMode = skin.Look.shadowCastingMode;
                    look.receiveShadows = skin.Look.receiveShadows;
                    look.lightProbeUsage = skin.Look.lightProbeUsage;
                    look.reflectionProbeUsage = skin.Look.reflectionProbeUsage;
                    look.renderingLayerMask = skin.Look.renderingLayerMask;
                }
                MeshCollider wall = g.AddComponent<MeshCollider>();
                if (skin.Wall != null)
                {
                    wall.sharedMaterial = skin.Wall.sharedMaterial;
                    wall.cookingOptions = skin.Wall.cookingOptions;
                }
                // Left empty here; the loop at the end assigns the mesh after CitadelBake.
                wall.sharedMesh = null;
                walls.Add(new KeyValuePair<MeshCollider, Mesh>(wall, mesh));
                report.FeatureMeshes++;
                // Two entries per merged mesh: its name and vertex count.
                report.Print.Add((object)name);
                report.Print.Add((object)merged.P.Count);
            }
            // As in CitadelCourses, all meshes are baked together before any collider receives
            // one.
            if (walls.Count > 0)
            {
                CitadelBake(walls);
                foreach (KeyValuePair<MeshCollider, Mesh> w in walls)
                    w.Key.sharedMesh = w.Value;
            }
        }
    }
}
