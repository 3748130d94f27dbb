/*
 * Builds extra citadel geometry from a captured skin: copies of the drum's own courses set at new
 * heights as rings, and outer feature slices. Both are planned band by band from seeded rolls.
 * CitadelCourses plans each band with CitadelRingPlan and reshapes each chosen course to the
 * skin's face radius at its new height through FaceRadius and CitadelRing. CitadelBreak can cut a
 * damaged patch out of a ring, and the height spans each ring uses are recorded in taken.
 * CitadelFeatures then plans slices around those spans with CitadelFeaturePlan and
 * CitadelFeatureFit, and merges each band's slices into one mesh. Both defer their collider
 * meshes, bake them in one CitadelBake batch, and assign them afterwards.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        /// <summary>
        /// Rotates d by the angle whose cosine and sine are given; cos 0 and sin 1 turn (1,0) into
        /// (0,1).
        /// </summary>
        private static Vector2 CitadelTurned(Vector2 d, float cos, float sin)
        {
            return new Vector2(cos * d.x - sin * d.y, sin * d.x + cos * d.y);
        }

        /// <summary>
        /// Checks both endpoints of every chord and returns the shortest endpoint distance among
        /// those that qualify, or PositiveInfinity when none does. An endpoint qualifies when it
        /// lies ahead of axis, its cross product with axis over its length falls in from..to, and
        /// it is at least floor long. With a unit axis, that quotient is the sine of the angle from
        /// axis to the endpoint.
        /// </summary>
        private static float CutCorners(List<Vector4> cut, Vector2 axis, float from, float to, float floor)
        {
            float best = float.PositiveInfinity;
            foreach (var c in cut)
                for (int k = 0; k < 2; k++)
                {
                    Vector2 end = k == 0 ? new Vector2(c.x, c.y) : new Vector2(c.z, c.w);
                    float len = Mathf.Sqrt(end.x * end.x + end.y * end.y);
                    // A zero-length endpoint would divide by zero below, and endpoints behind or
                    // square to axis are skipped.
                    if (len <= 0f || axis.x * end.x + axis.y * end.y <= 0f) continue;
                    float angle = (axis.x * end.y - axis.y * end.x) / len;
                    if (angle >= from && angle <= to && len >= floor) best = Mathf.Min(best, len);
                }
            return best;
        }

        // Every face of the skin that crosses the plane through y, as (x0, z0, x1, z1)
        // at turn 0; zero off the skin's y-range.
        private static List<Vector4> FaceCut(CitadelSkin skin, float y)
        {
            var cut = new List<Vector4>();
            var f = skin.Faces;
            // Faces is a flat triangle list with three points per face; a trailing partial triple
            // is ignored.
            for (int t = 0; t + 2 < f.Count; t += 3)
            {
                int at = 0;
                Vector2 first = Vector2.zero;
                for (int k = 0; k < 3; k++)
                {
                    Vector3 p = f[t + k], q = f[t + (k + 1) % 3];
                    // Only edges whose ends lie strictly on opposite sides count. An edge touching
                    // the plane gives a product of zero, so a triangle with a vertex exactly at y
                    // adds no chord.
                    if ((p.y - y) * (q.y - y) >= 0f) continue;
                    // Linear interpolation: p.y 0, q.y 4 and y 1 give the point a quarter of the
                    // way from p to q.
                    Vector3 hit = p + (q - p) * ((y - p.y) / (q.y - p.y));
                    // A triangle has at most two strictly crossing edges, so the second hit closes
                    // the chord started by the first.
                    if (at++ == 0) first = new Vector2(hit.x, hit.z);
                    else cut.Add(new Vector4(first.x, first.y, hit.x, hit.z));
                }
            }
            return cut;
        }

        /// <summary>
        /// Casts a ray from the origin along dir against every chord and returns the farthest hit,
        /// so the outermost wall wins; returns fallback when no chord is hit. It solves r·dir = A +
        /// s·(B − A) by Cramer's rule, where r is the ray distance and s the position along the
        /// chord.
        /// </summary>
        private static float CutRadius(List<Vector4> cut, Vector2 dir, float fallback)
        {
            float best = float.NaN;
            foreach (var p in cut)
            {
                float abx = p.z - p.x, abz = p.w - p.y;
                float det = dir.x * abz - dir.y * abx;
                if (Mathf.Abs(det) < 1e-9f) continue; // parallel to the edge
                float r = (p.x * abz - p.y * abx) / det;
                float s = (p.x * dir.y - p.y * dir.x) / det;
                if (s < 0f || s > 1f || r <= 0f) continue; // away from the chord, or back along the ray
                if (float.IsNaN(best) || r > best) best = r;
            }
            return float.IsNaN(best) ? fallback : best;
        }

        /// <summary>
        /// Union-find root lookup with path halving: each step points v at its grandparent,
        /// shortening later lookups. up[v] == v marks a root.
        /// </summary>
        private static int PieceRoot(int[] up, int v)
        {
            while (up[v] != v) v = up[v] = up[up[v]];
            return v;
        }

        /// <summary>
        /// Merges the two sets and always keeps the smaller root index as the root, so the result
        /// does not depend on argument order. Joining two members of one set does nothing.
        /// </summary>
        private static void PieceJoin(int[] up, int a, int b)
        {
            int ra = PieceRoot(up, a), rb = PieceRoot(up, b);
            if (ra < rb) up[rb] = ra;
            else if (rb < ra) up[ra] = rb;
        }

        /// <summary>
        /// Horizontal distance of p from the local y axis, ignoring height.
        /// </summary>
        private static float Flat(Vector3 p) { return Mathf.Sqrt(p.x * p.x + p.z * p.z); }

        /// <summary>
        /// Returns the index of the first course whose Low..High contains low..high with 0.02 slack
        /// at both ends, or -1. A course 4..8 accepts 3.99..8.01 but not 3.9..8.
        /// </summary>
        private static int CourseOf(CitadelSkin skin, float low, float high)
        {
            for (int k = 0; k < skin.Courses.Count; k++)
                if (low >= skin.Courses[k].Low - 0.02f && high <= skin.Courses[k].High + 0.02f) return k;
            return -1;
        }

        /// <summary>
        /// bands holds (low, high) pairs. The test uses open intervals, so a span that only touches
        /// a pair's edge does not cross it. A trailing odd entry is ignored.
        /// </summary>
        private static bool CrossesBand(float[] bands, float low, float high)
        {
            for (int k = 0; k + 1 < bands.Length; k += 2)
                if (low < bands[k + 1] && high > bands[k]) return true;
            return false;
        }

        /// <summary>
        /// Copies one triangle of from into the course's own part, creating that part with from's
        /// channels on first use. Returns false and adds nothing when from's normal, tangent,
        /// colour or UV channels differ from the part's. Each material gets one submesh slot, in
        /// first-seen order. Passing the same remap across a run of triangles lets them share
        /// copied vertices.
        /// </summary>
        private static bool AddCourseTriangle(CitadelSkin skin, CitadelCourse course, ref Dictionary<int, int> remap,
            KilnPart from, Material material, int a, int b, int c)
        {
            if (course.Part == null) course.Part = CitadelEmptyLike(from);
            KilnPart to = course.Part;
            if ((to.N != null) != (from.N != null) || (to.T != null) != (from.T != null)
                || (to.C != null) != (from.C != null)) return false;
            for (int k = 0; k < 8; k++)
                if ((to.Uv[k] != null) != (from.Uv[k] != null)) return false;
            if (remap == null) remap = new Dictionary<int, int>();
            int slot = course.Materials.IndexOf(material);
            if (slot < 0)
            {
                slot = course.Materials.Count;
                course.Materials.Add(material);
                course.Subs.Add(new List<int>());
            }
            course.Subs[slot].Add(CourseVertex(to, from, remap, a));
            course.Subs[slot].Add(CourseVertex(to, from, remap, b));
            course.Subs[slot].Add(CourseVertex(to, from, remap, c));
            return true;
        }

        /// <summary>
        /// Returns the part index of source vertex v. On first sight it appends v's position and
        /// every channel the part carries and caches the new index; later calls reuse it.
        /// </summary>
        private static int CourseVertex(KilnPart to, KilnPart from, Dictionary<int, int> remap, int v)
        {
            int found;
            if (remap.TryGetValue(v, out found)) return found;
            int count = to.P.Count;
            to.P.Add(from.P[v]);
            if (to.N != null) to.N.Add(from.N[v]);
            if (to.T != null) to.T.Add(from.T[v]);
            if (to.C != null) to.C.Add(from.C[v]);
            for (int k = 0; k < 8; k++) if (to.Uv[k] != null) to.Uv[k].Add(from.Uv[k][v]);
            remap[v] = count;
            return count;
        }

        // The radius the skin has on the plane through local y: the middle of its
        // crossings. NaN off the skin.
        private static float FaceRadius(CitadelSkin skin, float y)
        {
            // Gathers the radius of every strict edge crossing at y across all faces before one is
            // chosen.
            var rs = new List<float>();
            var f = skin.Faces;
            for (int t = 0; t + 2 < f.Count; t += 3)
                for (int k = 0; k < 3; k++)
                {
                    Vector3 p = f[t + k], q = f[t + (k + 1) % 3];
                    if ((p.y - y) * (q.y - y) >= 0f) continue;
                    float a = (y - p.y) / (q.y - p.y);
                    rs.Add(Flat(p + (q - p) * a));
                }
            if (rs.Count == 0) return float.NaN;
            rs.Sort();
            // Takes the upper middle after sorting: radii 3.1, 3.2, 3.4 and 3.5 give 3.4.
            return rs[rs.Count / 2];
        }

        // The course slots one band gets.
        internal static List<CitadelRingSlot> CitadelRingPlan(float low, float high,
            float[] tall, uint salt)
        {
            // Draws up to 48 segments, each either one course or courses 0 and 1 stacked with a 9
            // to 16 m gap between them. Each segment gets a random 24 to 60 beat before it, and
            // one extra beat follows the last. The method keeps the segment count whose beats need
            // the least stretch to fill the free height and lays them out from low + 2. It returns
            // nothing when tall is empty or the band leaves 20 m or less.
            var slots = new List<CitadelRingSlot>();
            float gap = high - low - 4f; // the 2 m under the foot, the 2 m at the belt
            if (tall == null || tall.Length == 0 || gap <= 20f) return slots;
            int n = 0;
            var segs = new List<int[]>();
            var ends = new List<float[]>();
            var widths = new List<float>();
            var beats = new List<float>();
            // beats ends with one more entry than segments: beats[k] precedes segment k, and the
            // final beat trails the last placed segment.
            beats.Add(Mathf.Lerp(24f, 60f, FinalAscentSummitScree.Roll(salt, n++)));
            int pattern = -1;
            for (int k = 0; k < 48; k++)
            {
                // A pair needs two courses. Its second course starts tall[0] + gap2 above the
                // first, and its width spans both courses plus the gap.
                if (tall.Length > 1 && FinalAscentSummitScree.Roll(salt, n++) < .3f)
                {
                    float gap2 = Mathf.Lerp(9f, 16f, FinalAscentSummitScree.Roll(salt, n++));
                    segs.Add(new[] { 0, 1 });
                    ends.Add(new[] { 0f, tall[0] + gap2 });
                    widths.Add(tall[0] + gap2 + tall[1]);
                    pattern = -1;
                }
                else
                {
                    int c = tall.Length > 1 && FinalAscentSummitScree.Roll(salt, n++) >= .5f ? 1 : 0;
                    if (c == pattern && tall.Length > 1) c = 1 - c; // same course twice running reads as one
                    segs.Add(new[] { c });
                    ends.Add(new[] { 0f });
                    widths.Add(tall[c]);
                    pattern = c;
                }
                beats.Add(Mathf.Lerp(24f, 60f, FinalAscentSummitScree.Roll(salt, n++)));
            }
            int fit = 0;
            float scale = 0f;
            float err = float.PositiveInfinity, sum = 0f, sum2 = beats[0], min = beats[0];
            // For each prefix of k segments, ramp is the height left free and align the factor
            // that stretches the k + 1 beats to fill it. A prefix whose shortest scaled beat falls
            // under 10 is rejected, and max(align, 1/align) favours the least stretch either way.
            // Example: gap 100, widths 10 and 10, beats 30, 40, 50. One segment gives ramp 90 and
            // align 90/70 ≈ 1.29; two give ramp 80 and align 0.67, which scores 1.5. So one
            // segment is kept, with scale ≈ 1.29.
            for (int k = 1; k <= 48; k++)
            {
                sum += widths[k - 1]; sum2 += beats[k]; min = Mathf.Min(min, beats[k]);
                float ramp = gap - sum;
                // Once the segments alone fill the gap, longer prefixes cannot fit either, so the
                // search stops.
                if (ramp <= 0f) break;
                float align = ramp / sum2;
                if (align * min < 10f) continue; // No beat left for a ramp to end on.
                float e = align >= 1f ? align : 1f / align;
                if (e < err) { err = e; fit = k; scale = align; }
            }
            // Continuing the example with low 0: the segment sits at 2 + 30 × 1.29 ≈ 40.6 and ends
            // at 50.6. The trailing beat of 40 × 1.29 ≈ 51.4 then reaches 102, which is high − 2.
            float a = low + 2f;
            for (int k = 0; k < fit; k++)
            {
                a += beats[k] * scale;
                for (int j = 0; j < segs[k].Length; j++)
                {
                    // Damage rolls use indices from 1000 up, four per slot, past the at most 145
                    // indices the planning loop draws. A Cut of 2 is never exceeded by a dot of
                    // unit headings, so that ring stays whole. Otherwise Cut is a cosine threshold
                    // for CitadelBreak.
                    bool wide = FinalAscentSummitScree.Roll(salt, 1000 + 4 * slots.Count) < .3f;
                    slots.Add(new CitadelRingSlot { Course = segs[k][j], Base = Round16(a + ends[k][j]),
                        Pick = FinalAscentSummitScree.Roll(salt, 1001 + 4 * slots.Count),
                        Cut = wide ? Mathf.Lerp(CitadelDamageCosNarrow, CitadelDamageCosWide, FinalAscentSummitScree.Roll(salt, 1002 + 4 * slots.Count)) : 2f });
                }
                a += widths[k];
            }
            return slots;
        }

        internal static uint CitadelRingSaltOf(int place, int band)
        {
            // Combines CitadelRingSalt, the place and the band number into the salt that
            // CitadelRingPlan rolls from.
            return FinalAscentSummitScree.Mix(CitadelRingSalt, (uint)place, (uint)band);
        }

        private static void CitadelCourses(Transform root, float[] bands, float dH, CitadelSkin skin,
            int place, List<Vector2>[] taken, CitadelReport report)
        {
            Transform model = root.Find(CitadelModelPath);
            if (skin == null || model == null) return;
            // Only courses with geometry and both face radii are used. slot.Course indexes this
            // filtered list, and tall is built in the same order.
            var courses = new List<CitadelCourse>(); // the drum's own rounds
            foreach (var c in skin.Courses) if (c.Part != null && c.Part.P.Count > 0
                && !float.IsNaN(c.FaceLow) && !float.IsNaN(c.FaceHigh)) courses.Add(c);
            if (courses.Count == 0)
            {
                Plugin.Log.LogWarning("[FinalAscent] Grow Citadel: no drum course readable - no overlay rings (PEAK update?).");
                return;
            }
            var tall = new float[courses.Count];
            for (int k = 0; k < courses.Count; k++) tall[k] = courses[k].High - courses[k].Low;

            var walls = new List<KeyValuePair<MeshCollider, Mesh>>();
            int built = 0;
            // Each (low, high) pair in bands is one band. taken[band / 2] collects the spans used
            // in that band, so taken needs one list per pair.
            for (int band = 0; band + 1 < bands.Length; band += 2)
            {
                // Planning works in DomeRaise heights, while the skin's faces are sampled at the
                // DomeLower of each planned height.
                float low = DomeRaise(bands, dH, bands[band]);
                float high = DomeRaise(bands, dH, bands[band + 1]);
                foreach (var slot in CitadelRingPlan(low, high, tall, CitadelRingSaltOf(place, band / 2)))
                {
                    var course = courses[slot.Course];
                    float baseY = slot.Base;
                    // The radii at the new course's bottom and top set how the copy is reshaped.
                    float faceLow = FaceRadius(skin, DomeLower(bands, dH, baseY));
                    float faceHigh = FaceRadius(skin, DomeLower(bands, dH, baseY + tall[slot.Course]));
                    if (float.IsNaN(faceLow) || float.IsNaN(faceHigh)) continue; // No face to ring at this height.

                    int kept, broken;
                    var ring = CitadelRing(model, skin, course, baseY, faceLow, faceHigh, built, walls, slot, out kept, out broken);
                    // CitadelFeatures keeps its slices clear of the spans recorded here.
                    taken[band / 2].Add(new Vector2(baseY, baseY + tall[slot.Course]));
                    report.Courses++;
                    report.CourseTriangles += kept;
                    report.Broken += broken > 0 ? 1 : 0;
                    report.Print.Add(ring.name); report.Print.Add(baseY); report.Print.Add(faceLow); report.Print.Add(broken);
                    built++;
                }
            }
            // Colliders stay empty while rings are built; all meshes are baked in one CitadelBake
            // call and only then assigned.
            if (walls.Count == 0) return;
            CitadelBake(walls);
            foreach (var w in walls) w.Key.sharedMesh = w.Value;
        }

        private static GameObject CitadelRing(Transform model, CitadelSkin skin, CitadelCourse course,
            float baseY, float faceLow, float faceHigh, int index,
            List<KeyValuePair<MeshCollider, Mesh>> walls, CitadelRingSlot slot, out int kept, out int broken)
        {
            // Copies the course's vertices and lifts them by baseY − course.Low. Each vertex is
            // rescaled radially so the copy follows the skin's face at its new height. Broken
            // triangles are dropped, and the result goes under a new object beside the model.
            KilnPart from = course.Part;
            float span = course.High - course.Low;
            int[][] subs = CitadelBreak(skin, course, slot, out kept, out broken);
            var part = new List<Vector3>(from.P.Count);
            for (int k = 0; k < from.P.Count; k++)
            {
                Vector3 w = skin.ToWorld.MultiplyPoint3x4(from.P[k]);
                // t is the vertex's height fraction within the course, clamped to 0..1 so stray
                // vertices take an end radius.
                float t = Mathf.Clamp01((w.y - skin.RootY - course.Low) / span);
                float x = w.x - skin.Axis.x, z = w.z - skin.Axis.z;
                float ang = Mathf.Sqrt(x * x + z * z);
                // defect keeps each vertex's own relief off the course's original face line, so
                // ledges and grooves survive the move. Example: old face 5.0 to 4.8, new face 6.0
                // to 5.6, a vertex at t 0.5 with radius 5.2. Then defect is 5.2 − 4.9 = 0.3,
                // target is 5.8 + 0.3 + 0.15 = 6.25, and x and z scale by 6.25/5.2.
                float defect = ang - Mathf.Lerp(course.FaceLow, course.FaceHigh, t);
                // The extra 0.15 sets the copy that far outside the face line.
                float target = Mathf.Lerp(faceLow, faceHigh, t) + defect + 0.15f;
                // A vertex on the axis has no direction to scale along, so it keeps its horizontal
                // place.
                float s = ang > 0f ? target / ang : 1f;
                Vector3 out_ = new Vector3(skin.Axis.x + x * s, w.y + (baseY - course.Low), skin.Axis.z + z * s);
                part.Add(skin.ToLocal.MultiplyPoint3x4(out_));
            }

            // Normals, tangents, colours and UVs reuse the source lists as they are, which matches
            // because positions keep the source's count and order.
            var mesh = new KilnPart
            {
                P = part, N = from.N, T = from.T, C = from.C, Uv = from.Uv, UvSize = from.UvSize,
                Format = IndexFormat.UInt32, Subs = subs
            };
            string name = "FA_CitadelCourse_" + index;
            var built = mesh.ToMesh(name);

            var holder = new GameObject(name) { layer = skin.Layer };
            // Sitting beside the model with its local transform gives this mesh the model's
            // coordinate space.
            holder.transform.SetParent(model.parent, false);
            holder.transform.localPosition = model.localPosition;
            holder.transform.localRotation = model.localRotation;
            holder.transform.localScale = model.localScale;

            holder.AddComponent<MeshFilter>().sharedMesh = built;
            var render = holder.AddComponent<MeshRenderer>();
            render.sharedMaterials = course.Materials.ToArray();
            if (skin.Look != null)
            {
                render.shadowCastingMode = skin.Look.shadowCastingMode;
                render.receiveShadows = skin.Look.receiveShadows;
                render.lightProbeUsage = skin.Look.lightProbeUsage;
                render.reflectionProbeUsage = skin.Look.reflectionProbeUsage;
                render.renderingLayerMask = skin.Look.renderingLayerMask;
            }

            var collider = holder.AddComponent<MeshCollider>();
            if (skin.Wall != null)
            {
                collider.sharedMaterial = skin.Wall.sharedMaterial;
                collider.cookingOptions = skin.Wall.cookingOptions;
            }
            // Baked in one batch with the others once every ring is built.
            collider.sharedMesh = null;
            // The collider and its mesh are queued for the caller to bake and assign.
            walls.Add(new KeyValuePair<MeshCollider, Mesh>(collider, built));
            return holder;
        }

        private static int[][] CitadelBreak(CitadelSkin skin, CitadelCourse course, CitadelRingSlot slot, out int kept, out int broken)
        {
            // kept and broken count triangles kept and removed.
            kept = 0; broken = 0;
            int faces = 0;
            foreach (var s in course.Subs) faces += s.Count / 3;
            var head = Vector2.zero;
            // A Cut above 1 means undamaged, since no dot product of unit vectors exceeds 1.
            bool ends = slot.Cut <= 1f && faces > 0;
            if (ends)
            {
                // Pick in 0..1 selects a triangle across all submeshes in order, and the Min keeps
                // Pick 1 on the last one. Example: 10 faces split 4 and 6 with Pick 0.55 give 5,
                // which is triangle 1 of the second submesh.
                int pick = Mathf.Min(faces - 1, (int)(slot.Pick * faces));
                foreach (var s in course.Subs)
                {
                    int n = s.Count / 3;
                    if (pick < n) { head = CitadelHeading(skin, course.Part, s[3 * pick], s[3 * pick + 1], s[3 * pick + 2]); break; }
                    pick -= n;
                }
                // A picked triangle centred on the axis gives no heading, and the ring is then
                // left whole.
                ends = head != Vector2.zero;
            }
            var subs = new int[course.Subs.Count][];
            for (int s = 0; s < course.Subs.Count; s++)
            {
                var old = course.Subs[s];
                var kept_ = new List<int>(old.Count);
                for (int t = 0; t + 2 < old.Count; t += 3)
                {
                    // Triangles whose heading lies within arccos(Cut) of the picked one are
                    // dropped, the picked one too when Cut is under 1. Cut 0.9 removes about ±26°
                    // around it.
                    if (ends && Vector2.Dot(CitadelHeading(skin, course.Part, old[t], old[t + 1], old[t + 2]), head) > slot.Cut)
                    {
                        broken++;
                        continue;
                    }
                    kept_.Add(old[t]); kept_.Add(old[t + 1]); kept_.Add(old[t + 2]); kept++;
                }
                subs[s] = kept_.ToArray();
            }
            return subs;
        }

        private static Vector2 CitadelHeading(CitadelSkin skin, KilnPart part, int a, int b, int c)
        {
            // Returns the unit horizontal direction from the skin axis to the triangle's centroid
            // in world space, or zero when the centroid lies on the axis.
            Vector3 w = skin.ToWorld.MultiplyPoint3x4((part.P[a] + part.P[b] + part.P[c]) / 3f);
            var d = new Vector2(w.x - skin.Axis.x, w.z - skin.Axis.z);
            float len = Mathf.Sqrt(d.x * d.x + d.y * d.y);
            return len > 0f ? d / len : Vector2.zero;
        }

        internal static uint CitadelFeatureSaltOf(int place, int band)
        {
            // The feature counterpart of CitadelRingSaltOf, seeded from CitadelFeatureSalt.
            return FinalAscentSummitScree.Mix(CitadelFeatureSalt, (uint)place, (uint)band);
        }

        private static float CitadelGroupSpan(int group)
        {
            // Slices are stored four per group, so this is the height from a group's first slice
            // bottom to its fourth slice top. Group 1 runs from CitadelFeatureLow[4] to
            // CitadelFeatureHigh[7].
            return CitadelFeatureHigh[4 * (group + 1) - 1] - CitadelFeatureLow[4 * group];
        }

        // The series of slices one band gets, in column order.
        internal static List<CitadelFeatureSlot> CitadelFeaturePlan(float low, float high, List<Vector2> taken,
            float[] tall, uint salt)
        {
            // Alternates slice groups 0 and 1 up the band. Each group lays its present slices at
            // their original offsets, pushed clear of busy spans, and may add a plank (slice 8)
            // before the next group. Planning stops at the first slice that cannot fit under high
            // − 2, keeping what was placed.
            var slots = new List<CitadelFeatureSlot>();
            if (tall == null || tall.Length < CitadelFeatureLow.Length) return slots;
            const int plank = 8;
            float ceiling = high - 2f;

            // groups is the pitch from group 0's first slice to group 1's, used as the step
            // between consecutive groups.
            float groups = CitadelFeatureLow[4] - CitadelFeatureLow[0];
            // Working on a copy keeps spans added here out of the caller's list.
            var busy = taken != null ? new List<Vector2>(taken) : new List<Vector2>();
            int n = 0;
            int group = FinalAscentSummitScree.Roll(salt, n++) < .5f ? 0 : 1;
            // The first group starts 2 m above low, at a random point within the room that the
            // pitch leaves beyond this group's own span.
            float g = low + 2f + FinalAscentSummitScree.Roll(salt, n++) * (groups - CitadelGroupSpan(group));
            while (g < ceiling)
            {
                int turn = Mathf.Min(31, (int)(FinalAscentSummitScree.Roll(salt, n++) * 32f));
                // Drawn on every pass even when no plank is placed, so later rolls do not depend
                // on whether a plank fit.
                float roomRoll = FinalAscentSummitScree.Roll(salt, n++);
                float groupBase = float.NaN;
                float sliceLow = float.NaN;
                int sliceGroup = -1;
                float sliceTop = g;
                for (int q = 0; q < 4; q++)
                {
                    int slice = group * 4 + q;
                    // A zero height marks a slice that could not be read, so it is left out.
                    if (tall[slice] <= 0f) continue;
                    // The first present slice aims at g. Later ones aim at the previous placed
                    // base plus the difference of their original bottoms, keeping the group's
                    // spacing unless a busy span pushes them.
                    float b = CitadelFeatureFit(float.IsNaN(sliceLow) ? g : sliceLow + (CitadelFeatureLow[slice] - CitadelFeatureLow[sliceGroup]),
                        tall[slice], busy, ceiling);
                    // One slice that does not fit ends the whole plan, so a group can stop after
                    // only some of its slices.
                    if (float.IsNaN(b)) return slots;
                    slots.Add(new CitadelFeatureSlot { Slice = slice, Base = b, Turn = turn });
                    busy.Add(new Vector2(b, b + tall[slice]));
                    groupBase = float.IsNaN(groupBase) ? b : groupBase;
                    sliceLow = b;
                    sliceGroup = slice;
                    sliceTop = b + tall[slice];
                }
                // The next group starts a pitch above this group's base, or 3 m above its top if
                // pushing made it taller, so g moves up each pass.
                float end = Mathf.Max((float.IsNaN(groupBase) ? g : groupBase) + groups, sliceTop + 3f);
                // room is what remains between the slices' top and end after the plank and 3 m of
                // clearance on each side.
                float room = end - sliceTop - tall[plank] - 6f;
                if (tall[plank] > 0f && room > 0f)
                {
                    // The plank lands in the middle half of that room and must end 3 m below end
                    // and under the ceiling; a plank that does not fit is just skipped.
                    float b = CitadelFeatureFit(sliceTop + 3f + room * Mathf.Lerp(0.25f, 0.75f, roomRoll),
                        tall[plank], busy, Mathf.Min(ceiling, end - 3f));
                    if (!float.IsNaN(b))
                    {
                        slots.Add(new CitadelFeatureSlot { Slice = plank, Base = b, Turn = 0 });
                        busy.Add(new Vector2(b, b + tall[plank]));
                    }
                }
                g = end;
                group = 1 - group;
            }
            return slots;
        }

        private static float CitadelFeatureFit(float want, float tall, List<Vector2> busy, float limit)
        {
            // Moves want up until it sits 3 m clear of every busy span, then rounds it with
            // Round16. Returns NaN when the top would pass limit.
            float b = want;
            for (int pass = 0; pass <= busy.Count; pass++)
            {
                bool pushed = false;
                // An overlap within the 3 m margin pushes b to 3 m above that span's top. After a
                // push, b can meet a span already checked, so passes repeat until nothing pushes,
                // at most busy.Count + 1 times. Example: want 10, height 4, busy 12..20 then
                // 24..30. b goes to 23, then 33, and the second pass pushes nothing.
                foreach (var p in busy)
                    if (b < p.y + 3f && b + tall > p.x - 3f)
                    {
                        b = p.y + 3f;
                        pushed = true;
                    }
                if (!pushed) break;
            }
            // The limit check applies to the rounded base.
            b = Round16(b);
            return b + tall <= limit ? b : float.NaN;
        }

        internal static void CitadelTurn(int turn, out float cos, out float sin)
        {
            // Normalises turn into 0..31 for negatives too: -1 becomes 31.
            int k = ((turn % 32) + 32) % 32;
            // The tables are indexed by k % 8, and k / 8 adds whole quarter turns. Case 1 turns
            // the table pair (c, s) into (−s, c), and cases 2 and 3 add a half turn and three
            // quarter turns.
            float c = CitadelTurnCos[k % 8], s = CitadelTurnSin[k % 8];
            switch (k / 8)
            {
                case 1: cos = -s; sin = c; break;
                case 2: cos = -c; sin = -s; break;
                case 3: cos = s; sin = -c; break;
                default: cos = c; sin = s; break;
            }
        }

        // One heading, local in and local out.
        private static Vector3 CitadelTurnLocal(CitadelSkin skin, Vector3 v, float cos, float sin)
        {
            // Rotates a direction about the world y axis: it goes to world space, x and z are
            // turned, and it comes back to local. MultiplyVector ignores translation, so this
            // works for directions only.
            Vector3 w = skin.ToWorld.MultiplyVector(v);
            return skin.ToLocal.MultiplyVector(
                new Vector3(cos * w.x - sin * w.z, w.y, sin * w.x + cos * w.z));
        }

        private static KilnPart CitadelEmptyLike(KilnPart from)
        {
            // Creates an empty part with the same channels as from, UvSize copied per UV set and
            // 32-bit indices; it has no vertices or submeshes yet.
            var to = new KilnPart
            {
                P = new List<Vector3>(),
                N = from.N != null ? new List<Vector3>() : null,
                T = from.T != null ? new List<Vector4>() : null,
                C = from.C != null ? new List<Color>() : null,
                Format = IndexFormat.UInt32
            };
            for (int k = 0; k < 8; k++)
            {
                to.Uv[k] = from.Uv[k] != null ? new List<Vector4>() : null;
                to.UvSize[k] = from.UvSize[k];
            }
            return to;
        }

        private static bool CitadelSameLayout(KilnPart a, KilnPart b)
        {
            // Two parts can be merged only when they carry the same channels and each present UV
            // set has the same size.
            if ((a.N != null) != (b.N != null) || (a.T != null) != (b.T != null) || (a.C != null) != (b.C != null)) return false;
            for (int k = 0; k < 8; k++)
                if ((a.Uv[k] != null) != (b.Uv[k] != null) || (a.Uv[k] != null && a.UvSize[k] != b.UvSize[k])) return false;
            return true;
        }

        private static void CitadelFeatures(Transform root, float[] bands, float dH, CitadelSkin skin,
            int place, List<Vector2>[] taken, CitadelReport report)
        {
            Transform model = root.Find(CitadelModelPath);
            if (skin == null || model == null) return;
            // tall[k] stays 0 for a feature without geometry or face radii, or with Pieces set but
            // no Dirs; CitadelFeaturePlan then leaves it out.
            var tall = new float[skin.Features.Count];
            for (int k = 0; k < skin.Features.Count; k++)
            {
                var c = skin.Features[k];
                if (c.Part == null || c.Part.P.Count == 0 || float.IsNaN(c.FaceLow) || float.IsNaN(c.FaceHigh)) continue;
                if (c.Pieces && c.Dirs == null) continue;
                tall[k] = c.High - c.Low;
                report.FeatureSlices++;
            }
            if (report.FeatureSlices == 0)
            {
                Plugin.Log.LogWarning("[FinalAscent] Grow Citadel: no plank row or gold band readable - no outer features (PEAK update?).");
                return;
            }
            var walls = new List<KeyValuePair<MeshCollider, Mesh>>();
            for (int band = 0; band + 1 < bands.Length; band += 2)
            {
                float low = DomeRaise(bands, dH, bands[band]);
                float high = DomeRaise(bands, dH, bands[band + 1]);
                KilnPart merged = null;
                var materials = new List<Material>();
                var lists = new List<List<int>>();
                // Planned against the spans CitadelCourses recorded for this band, so features
                // avoid only rings built before this call.
                foreach (var slot in CitadelFeaturePlan(low, high, taken[band / 2], tall,
                    CitadelFeatureSaltOf(place, band / 2)))
                {
                    var c = skin.Features[slot.Slice];
                    float yLow = DomeLower(bands, dH, slot.Base);
                    float yHigh = DomeLower(bands, dH, slot.Base + tall[slot.Slice]);
                    float fLow = FaceRadius(skin, yLow), fHigh = FaceRadius(skin, yHigh);
                    // The first slot sets the merged layout. merged is created even if that slot
                    // is then skipped, which the empty check below allows for.
                    merged = merged ?? CitadelEmptyLike(c.Part);
                    // A slice with no face at its heights, or with a layout unlike the merged
                    // part, is counted as skipped.
                    if (float.IsNaN(fLow) || float.IsNaN(fHigh) || !CitadelSameLayout(merged, c.Part))
                    {
                        report.FeatureSkipped++;
                        continue;
                    }
                    // CitadelPlace adds the slice to merged, materials and lists, and returns the
                    // number of triangles kept.
                    int kept = CitadelPlace(skin, c, slot, yLow, yHigh, fLow, fHigh,
                        merged, materials, lists);
                    report.FeatureTriangles += kept;
                    report.Planks += c.Pieces ? 1 : 0;
                    report.Golds += c.Pieces ? 0 : 1;
                    report.Print.Add(slot.Slice); report.Print.Add(slot.Base); report.Print.Add(slot.Turn); report.Print.Add(fLow);
                }
                // A band where nothing was placed builds no object.
                if (merged == null || merged.P.Count == 0) continue;
                // Each collected index list becomes one submesh, in the order collected.
                merged.Subs = new int[lists.Count][];
                for (int k = 0; k < lists.Count; k++) merged.Subs[k] = lists[k].ToArray();

                string name = "FA_CitadelFeatures_" + (band / 2);
                var built = merged.ToMesh(name);
                var holder = new GameObject(name) { layer = skin.Layer };
                holder.transform.SetParent(model.parent, false);
                holder.transform.localPosition = model.localPosition;
                holder.transform.localRotation = model.localRotation;
                holder.transform.localScale = model.localScale;
                holder.AddComponent<MeshFilter>().sharedMesh = built;
                var render = holder.AddComponent<MeshRenderer>();
                render.sharedMaterials = materials.ToArray();
                if (skin.Look != null)
                {
                    render.shadowCastingMode = skin.Look.shadowCastingMode;
                    render.receiveShadows = skin.Look.receiveShadows;
                    render.lightProbeUsage = skin.Look.lightProbeUsage;
                    render.reflectionProbeUsage = skin.Look.reflectionProbeUsage;
                    render.renderingLayerMask = skin.Look.renderingLayerMask;
                }
                var collider = holder.AddComponent<MeshCollider>();
                if (skin.Wall != null)
                {
                    collider.sharedMaterial = skin.Wall.sharedMaterial;
                    collider.cookingOptions = skin.Wall.cookingOptions;
                }
                // The same deferral the course proxies take; see CitadelRing further up.
                collider.sharedMesh = null;
                walls.Add(new KeyValuePair<MeshCollider, Mesh>(collider, built));
                report.FeatureMeshes++;
                report.Print.Add(name); report.Print.Add(merged.P.Count);
            }
            // As with the rings, all collider meshes are baked together before being assigned.
            if (walls.Count == 0) return;
            CitadelBake(walls);
            foreach (var w in walls) w.Key.sharedMesh = w.Value;
        }
    }
}
