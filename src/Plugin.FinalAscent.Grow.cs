using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;

namespace TrueFinalAscent
{
    // The Caldera's part of the grow: the volcano's lava, statue, rest island and crater rims, and
    // the mesh and collider helpers they share.
    internal static partial class FinalAscentGrow
    {
        // Turn off a wall's own enabled mesh colliders; returns how many were turned off.
        internal static int DropCollider(GameObject wall)
        {
            int n = 0;
            if (wall == null) return n;
            // Only components on the wall itself count, not those on children; ones already off
            // are not counted.
            foreach (MeshCollider c in wall.GetComponents<MeshCollider>())
            {
                if (c.enabled)
                {
                    c.enabled = false;
                    n++;
                }
            }
            return n;
        }

        // Turn a chunk off together with the colliders registered for it.
        internal static void Deactivate(GameObject chunk)
        {
            if (chunk == null) return;
            chunk.SetActive(false);
            // Registered colliders are switched off one by one; a null entry is skipped.
            if (Colliders.TryGetValue(chunk.transform, out var own))
                foreach (var c in own)
                    if (c != null) c.SetActive(false);
        }

        // Move a chunk and the colliders registered for it by the same shift.
        internal static void ShiftWithColliders(Transform near, Vector3 shift)
        {
            if (near == null) return;
            // The shift is in world space, for the chunk and for each collider alike.
            near.position += shift;
            if (Colliders.TryGetValue(near, out var own))
                foreach (var c in own)
                    if (c != null) c.transform.position += shift;
        }

        // Point a chunk's own colliders at its new mesh. The collider's mesh is cleared first so
        // that it is rebuilt from the new one.
        internal static void Refit(Transform near, Mesh mesh)
        {
            if (near == null || !Colliders.TryGetValue(near, out var own)) return;
            foreach (var c in own)
            {
                if (c == null) continue;
                var f = c.GetComponent<MeshFilter>();
                if (f != null) f.sharedMesh = mesh;
                var m = c.GetComponent<MeshCollider>();
                if (m != null)
                {
                    m.sharedMesh = null;
                    m.sharedMesh = mesh;
                }
            }
        }

        // Squash every chunk's vertices in world height through f, give the chunk and its colliders
        // the squashed mesh, and drop the materials of submeshes that did not survive. Returns a
        // hash of the squashed heights.
        internal static uint Squash(
            IList<MeshFilter> chunks, Func<float, float> f,
            Vector3 moveAfter = default)
        {
            // Starts from the 32-bit FNV offset basis. Skipped chunks add nothing, and the result
            // depends on chunk and vertex order.
            uint hash = 2166136261u;
            foreach (var chunk in chunks)
            {
                // A null or batched chunk, or one Read returns nothing for, is left as it is.
                var g = chunk != null && !Batched(chunk) ? FinalAscentGrow.Read(chunk.sharedMesh) : null;
                if (g == null) continue;
                var localToWorld = chunk.transform.localToWorldMatrix;
                var worldToLocal = chunk.transform.worldToLocalMatrix;
                // This runs while g.V still holds the unsquashed vertices, since the next line
                // replaces them.
                SquashFrames(g, localToWorld, worldToLocal, f);
                g.V = FinalAscentGrow.SquashCore(g.V, localToWorld, worldToLocal, f, moveAfter);
                int[] keptSubs;
                var mesh = FinalAscentGrow.ToMesh(g, chunk.sharedMesh.name + " squash", out keptSubs);
                if (mesh == null) continue;
                var boxMaterial = chunk.GetComponent<MeshRenderer>();
                // Materials are only re-picked when some submesh was dropped, so renderer and mesh
                // keep the same submesh count.
                if (boxMaterial != null && keptSubs.Length != g.Sub.Count)
                    boxMaterial.sharedMaterials = FinalAscentGrow.Pick(boxMaterial.sharedMaterials, g);
                // The chunk gets the mesh before Refit, so the chunk and its colliders share one
                // instance.
                chunk.sharedMesh = mesh;
                FinalAscentGrow.Refit(chunk.transform, mesh);
                foreach (var v in g.V)
                    hash = Fold(hash, Mathf.RoundToInt(v.y * 16f));
            }
            return hash;
        }

        // Measure the seams a squash would leave: every boundary vertex that lies on another chunk's
        // boundary edge is a join, and its distance from that edge once squashed is its gap; a
        // boundary vertex above low that meets nothing is open, and its drop is how far f lowers it.
        // Read-only.
        internal static string SquashSeams(IList<MeshFilter> chunks, Func<float, float> f, float low)
        {
            Vector3 Map(Vector3 d) => new Vector3(d.x, Round16(f(d.y)), d.z);
            var edges = new List<(int chunk, Vector3 a, Vector3 b)>();
            var boundary = new List<(int chunk, Vector3 point)>();
            int skipped = 0;
            for (int ci = 0; ci < chunks.Count; ci++)
            {
                var chunk = chunks[ci];
                var m = chunk != null && !Batched(chunk) ? chunk.sharedMesh : null;
                if (m == null || !m.isReadable) { skipped++; continue; }
                var vertices = m.vertices;
                var toWorld = chunk.transform.localToWorldMatrix;
                // Vertices are welded on a 1/1024 m world grid, so copies split only for normals
                // or UVs count as one vertex and their seams are not taken for boundaries; 1.0004
                // and 1.0 both key to 1024.
                var cell = new Dictionary<(int, int, int), int>();
                var welded = new List<Vector3>();
                var collapse = new int[vertices.Length];
                for (int i = 0; i < vertices.Length; i++)
                {
                    var p = toWorld.MultiplyPoint3x4(vertices[i]);
                    var key = (Mathf.RoundToInt(p.x * 1024f), Mathf.RoundToInt(p.y * 1024f),
                               Mathf.RoundToInt(p.z * 1024f));
                    if (!cell.TryGetValue(key, out int w)) { w = welded.Count; cell[key] = w; welded.Add(p); }
                    collapse[i] = w;
                }
                var uses = new Dictionary<long, int>();
                for (int sub = 0; sub < m.subMeshCount; sub++)
                {
                    var tris = m.GetTriangles(sub);
                    for (int t = 0; t + 2 < tris.Length; t += 3)
                        for (int k = 0; k < 3; k++)
                        {
                            int a = collapse[tris[t + k]], b = collapse[tris[t + (k + 1) % 3]];
                            // Welding can fold both ends of an edge into one vertex; such an edge
                            // is dropped.
                            if (a == b) continue;
                            // The key packs the smaller welded index into the high 32 bits and the
                            // larger into the low bits, so an edge counts the same whichever way a
                            // triangle runs it.
                            var key = ((long)Mathf.Min(a, b) << 32) | (uint)Mathf.Max(a, b);
                            uses.TryGetValue(key, out int n);
                            uses[key] = n + 1;
                        }
                }
                var onBoundary = new HashSet<int>();
                foreach (var kv in uses)
                    if (kv.Value == 1)
                    {
                        int a = (int)(kv.Key >> 32), b = (int)(kv.Key & 0xFFFFFFFFL);
                        edges.Add((ci, welded[a], welded[b]));
                        onBoundary.Add(a); onBoundary.Add(b);
                    }
                foreach (int i in onBoundary)
                    boundary.Add((ci, welded[i]));
            }

            const float window = 4f;     // bucket size
            const float sample = 0.02f;  // how close a vertex must be to an edge to meet it
            var grid = new Dictionary<(int, int, int), List<int>>();
            // Each edge is filed in every 4 m cell its box, widened by sample, touches; an edge
            // from x 3.99 to 4.5 spans 3.97 to 4.52 and lands in cells 0 and 1. That is why a
            // vertex only needs to look in its own cell.
            for (int i = 0; i < edges.Count; i++)
            {
                var lo = Vector3.Min(edges[i].a, edges[i].b) - Vector3.one * sample;
                var hi = Vector3.Max(edges[i].a, edges[i].b) + Vector3.one * sample;
                for (int x = Mathf.FloorToInt(lo.x / window); x <= Mathf.FloorToInt(hi.x / window); x++)
                for (int y = Mathf.FloorToInt(lo.y / window); y <= Mathf.FloorToInt(hi.y / window); y++)
                for (int z = Mathf.FloorToInt(lo.z / window); z <= Mathf.FloorToInt(hi.z / window); z++)
                {
                    if (!grid.TryGetValue((x, y, z), out var list)) grid[(x, y, z)] = list = new List<int>();
                    list.Add(i);
                }
            }
            int joins = 0, gaps = 0, dropped = 0;
            float worst = 0f, worstDrop = 0f;
            var worstAt = Vector3.zero;
            var lowestAt = Vector3.zero;
            foreach (var (ci, d) in boundary)
            {
                float thin = float.PositiveInfinity;
                var cellOf = (Mathf.FloorToInt(d.x / window), Mathf.FloorToInt(d.y / window), Mathf.FloorToInt(d.z / window));
                if (grid.TryGetValue(cellOf, out var near))
                    foreach (int e in near)
                    {
                        // Joins are only counted between different chunks; a chunk's own edges
                        // never count.
                        if (edges[e].chunk == ci) continue;
                        // Whether two chunks meet is judged before the squash, and the gap is
                        // measured after Map moves both sides.
                        if (SegmentDistance(d, edges[e].a, edges[e].b) > sample) continue;
                        thin = Mathf.Min(thin, SegmentDistance(Map(d), Map(edges[e].a), Map(edges[e].b)));
                    }
                // Infinity means no other chunk's edge came within sample.
                if (!float.IsInfinity(thin))
                {
                    joins++;
                    if (thin > 0.05f) gaps++;
                    if (thin > worst) { worst = thin; worstAt = d; }
                }
                else if (d.y > low + sample)
                {
                    dropped++;
                    // Positive when f lowers the vertex.
                    float reached = d.y - Map(d).y;
                    if (reached > worstDrop) { worstDrop = reached; lowestAt = d; }
                }
            }
            return string.Format(CultureInfo.InvariantCulture,
                "seams joins {0} gap max {1:F3} at ({2:F0}, {3:F0}, {4:F0}) over {5} {6}, open {7} (drop max {8:F1} at ({9:F0}, {10:F0}, {11:F0})), skipped {12}",
                joins, worst, worstAt.x, worstAt.y, worstAt.z, 0.05f, gaps,
                dropped, worstDrop, lowestAt.x, lowestAt.y, lowestAt.z, skipped);
        }

        private static float SegmentDistance(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a;
            float m2 = ab.sqrMagnitude;
            // A segment of near-zero length is measured to a. h is clamped, so the distance is to
            // the segment, not to its line.
            float h = m2 > 1e-12f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / m2) : 0f;
            return Vector3.Distance(p, a + ab * h);
        }

        // A copy of a tree's mesh with its trunk grown by dH through the band.
        internal static Mesh Trunk(Mesh tree, float bandLow, float bandHigh, float dH)
        {
            var g = FinalAscentGrow.Read(tree);
            if (g == null) return null;
            g.V = FinalAscentGrow.TrunkCore(g.V, bandLow, bandHigh, dH);
            int[] kept;
            return FinalAscentGrow.ToMesh(g, tree.name + " TFA_Trunk", out kept);
        }


        // The Caldera's whole edit for a height change of delta, as data.
        internal static CalderaLayout CalderaLayoutOf(float delta, int percent, uint seed)
        {
            var p = new CalderaLayout { Delta = delta };
            if (delta > 0f)
            {
                // The lava's new stretch past the river's back, in pieces no longer than the pitch,
                // and a sound every sound pitch along it.
                int steps = Mathf.CeilToInt(delta / CalderaLavaPitch);
                // Equal pieces no longer than the pitch: with delta at 2.5 pitches, steps is 3 and
                // each piece is delta/3.
                float span = delta / steps;
                for (int i = 0; i < steps; i++)
                    p.Lava.Add(new Vector2(
                        Round16(CalderaRiverBack + i * span),
                        Round16(CalderaRiverBack + (i + 1) * span)));
                // These are distances along the new stretch, not world z. There are none when
                // delta is under one sound pitch.
                for (int i = 1; i <= Mathf.FloorToInt(delta / CalderaSoundPitch); i++)
                    p.Sound.Add(i * CalderaSoundPitch);
                // Crater rims are only laid when the route grows.
                p.Rims = 2;
                // On growth the statue moves whole by delta and keeps its length.
                p.Statue = new Vector2(CalderaStatueFront + delta, CalderaStatueBack + delta);
                // The rest sits halfway along the run from the field front to the moved ruin front,
                // drifted sideways by up to 30 m by the seed.
                if (HasRest(percent))
                {
                    float run = CalderaRuinFront + delta - CalderaFieldFront;
                    float at = Round16(CalderaFieldFront + run * 0.5f);
                    float drift = Round16(30f * (2f * FinalAscentSummitScree.Roll(seed, 1) - 1f));
                    p.Rest = new RestIsland
                    {
                        X = drift, Z = at, Radius = 14f, Seed = seed,
                    };
                }
            }
            else if (delta < 0f)
            {
                // The lava from the river's front to its shortened back.
                p.Lava.Add(new Vector2(
                    CalderaRiverFront,
                    Round16(CalderaRiverBack + delta)));

                // The statue: centred on the shortened run, at most the tropics span long and at
                // most four fifths of the run.
                float run = CalderaRuinFront + delta - CalderaFieldFront;
                // With a run of 100 m and a longer TropicsSpan, span is 80 and the statue covers
                // centre ± 40.
                float span = Round16(Mathf.Min(TropicsSpan, 0.8f * run));
                float centre = CalderaFieldFront + run * 0.5f;
                p.Statue = new Vector2(Round16(centre - 0.5f * span), Round16(centre + 0.5f * span));
            }
            else
                p.Statue = new Vector2(CalderaStatueFront, CalderaStatueBack);

            // The eruption windows, splitting the eruptions' stretch evenly.
            {
                // The front stays fixed and only the back moves with delta; windows are laid out
                // in every case.
                float front = CalderaEruptFront, back = CalderaEruptBack + delta;
                int windows = FinalAscentStartEruptions.WindowsOf(back - front);
                float span = (back - front) / windows;
                for (int i = 0; i < windows; i++)
                    p.Windows.Add(new Vector2(front + i * span, front + (i + 1) * span));
            }
            return p;
        }

        // The rest island's top above the low tide: the lava's heat height plus about 7.8 m, kept
        // between 14 and 48 m.
        internal static float CalderaRestAbove(float heat)
        {
            // The two addends total 7.799988. A heat of 10 gives 17.8, a heat of 3 clamps to 14,
            // and a heat of 45 clamps to 48.
            return Round16(Mathf.Clamp(heat + 6.299988f + 1.5f, 14f, 48f));
        }

        // The lake's low-tide height above the bowl's centre, from the placed River.
        private static float CalderaLakeLow(Transform river, Vector3 origin)
        {
            var l = river.localPosition;
            // With a parent, the low tide is CalderaLowTide at the River's local x and z, taken
            // through the parent. Without one, the River's own world height is used and
            // CalderaLowTide plays no part.
            float y = (river.parent != null
                ? river.parent.TransformPoint(new Vector3(l.x, CalderaLowTide, l.z)).y
                : river.position.y) - origin.y;
            return Round16(y);
        }

        // Run one step of the Caldera's edit; a failure is logged as an error and reported instead
        // of stopping the grow.
        private static string CalderaStep(ChainInstance place, string what, Func<string> step)
        {
            // Every exception is caught, so later steps still run, and the caller gets "<what>
            // failed" in place of the step's report.
            try
            {
                return step();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"{Tag} Grow Caldera slot {place.Index + 1}: {what} failed: {e}");
                return $"{what} failed";
            }
        }

        // A spawner's extent along z, relative to the origin: its centre plus or minus its area's
        // half-length projected onto z.
        private static Vector2 CalderaSpanOf(PropSpawner spawner, Vector3 origin)
        {
            var t = spawner.transform;
            // area.y runs along local up and area.x along local right. With area (10, 40) and up
            // along z, half is 20; tilted so up.z is 0.5 and right.z is 0.866, half is about 14.3.
            float half = 0.5f * (spawner.area.y * Mathf.Abs(t.up.z) + spawner.area.x * Mathf.Abs(t.right.z));
            float c = t.position.z - origin.z;
            return new Vector2(c - half, c + half);
        }

        // Whether a chunk path is one of the Caldera's signature chunks.
        internal static bool CalderaSignature(string path)
        {
            return Array.IndexOf(CalderaSignatures, path) >= 0;
        }

        // Where a spawner spanning a..b ends once cut by cut: at least 10 m past a and no further
        // than 15 m short of the cut ruin front, rounded; its count shrinks in proportion, never
        // below one.
        internal static void CalderaClamp(float a, float b, int n, float cut,
            out float back, out int count)
        {
            // With a 100, b 300, cut 50 and the cut ruin front at 270, back is min(250, 255) =
            // 250; share is 0.75, so a count of 8 becomes 6.
            back = Mathf.Max(a + 10f, Mathf.Min(b - cut, CalderaRuinFront - cut - 15f));
            back = Round16(back);
            // A zero or inverted span keeps the whole count.
            float share = b > a ? (back - a) / (b - a) : 1f;
            // Even a count of 0 comes out as 1.
            count = Math.Max(1, Mathf.RoundToInt(n * share));
        }

        // Cut a spawner back so it ends at back: it keeps its near end, moves by half the cut, and
        // its area and count shrink to match. Only ever shortens.
        private static void CalderaEndAt(ChainInstance place, PropSpawner spawner,
            float a, float b, float back, int count)
        {
            // The comparisons are negated so NaN also returns. A span that is not positive, or a
            // back that is not shorter, changes nothing.
            if (!(b > a) || !(back < b)) return;
            // The move is half the negative cut, so the near end stays put if the area shrinks
            // about its centre. Cutting 100..300 to 250 moves by -25, which puts the centre at 175
            // with a length of 150.
            Move(place, spawner.transform, new Vector3(0f, 0f,
                Round16((back - b) * 0.5f)), true);
            Extend(spawner, StackExtent.AreaY, (back - a) / (b - a));
            SetCount(spawner, count);
        }

        // The statue spawner: moved so its extent's centre lands on the planned band's, with its
        // area stretched to the band's length.
        private static string CalderaStatue(ChainInstance place, Transform root, CalderaLayout plan)
        {
            var statue = root.Find(CalderaStatuePath);
            var spawner = statue != null ? statue.GetComponent<PropSpawner>() : null;
            if (spawner == null)
            {
                Plugin.Log.LogWarning($"{Tag} Grow Caldera slot {place.Index + 1}: statue spawner " +
                    "not found - not stretched.");
                return "statue spawner missing";
            }
            var span = CalderaSpanOf(spawner, root.position);
            float oldW = span.y - span.x;
            // Also returns on NaN.
            if (!(oldW > 0f)) return "statue rectangle empty";
            float want = plan.Statue.y - plan.Statue.x;
            // The shift lines up the centres: an old 100..200 and a planned 130..250 give +40.
            float shift = Round16((plan.Statue.x + plan.Statue.y) * 0.5f - (span.x + span.y) * 0.5f);
            Move(place, spawner.transform, new Vector3(0f, 0f, shift), true);
            // Only area.y is scaled; area.x keeps its size.
            spawner.area = new Vector2(spawner.area.x, spawner.area.y * want / oldW);
            return $"statue z {plan.Statue.x:F0}-{plan.Statue.y:F0}";
        }

        // The rest island over the lake: laid at the lake's low tide plus CalderaRestAbove, dressed
        // as a rest (statue, luggage, grill), and the field spawners filed in byField masked off it.
        private static string CalderaRest(ChainInstance place, Transform root, CalderaLayout plan,
            Dictionary<string, List<PropSpawner>> byField, List<KeyValuePair<PropSpawner, int>> made,
            ref uint print)
        {
            var riverTf = root.Find(CalderaRiverPath);
            var river = riverTf != null ? riverTf.GetComponent<Lava>() : null;
            var rock = CalderaRock(root);
            if (riverTf == null || rock == null)
            {
                Plugin.Log.LogWarning($"{Tag} Grow Caldera slot {place.Index + 1}: no River or rock " +
                    "material - no rest island.");
                // plan.Rest is cleared so later steps see no island.
                plan.Rest = null;
                return "no rest island";
            }
            var origin = root.position;
            float low = CalderaLakeLow(riverTf, origin);
            // Falls back to a heat of 10 when the River has no Lava component.
            float heat = river != null ? river.height : 10f;
            float above = CalderaRestAbove(heat);
            // The foot sits 12 m below the low tide.
            var rest = plan.Rest; rest.Top = Round16(low + above); rest.Foot = Round16(low - 12f);
            var mesh = LayRestIsland(rest, riverTf.parent, CalderaRestName, origin, rock,
                out uint laid, out int tris);
            mesh.transform.SetAsLastSibling();

            var luggageTf = root.Find(CalderaLuggagePath);
            var sources = new RestSources
            {
                Statue = RestReviveOf(place),
                Luggage = luggageTf != null ? luggageTf.GetComponent<PropSpawner>() : null,
                Grill = RestGrillPrefab(),
            };
            var site = RestLayout(ChainKind.Caldera);
            site.Centre = origin + new Vector3(
                rest.X, rest.Top, rest.Z);
            site.Ground = RestIslandGround(rest, origin);
            site.Island = rest;
            site.Radius = rest.Reach;
            site.KeepRadius = rest.Reach;
            site.KeepBelow = 30f;
            site.Clear = RestIslandClear(rest.Least);
            site.How = string.Format(CultureInfo.InvariantCulture,
                "on an island over the lake ({0:0.0} over the low tide, heat height {1:0.0})", above,
                river != null ? river.height : float.NaN);
            var dressed = RestDress(place, site, riverTf.parent, sources, ref print,
                out var taken);

            // The field spawners: masked off the island, not deleted. The low fields are kept to the
            // island's lowest level plus 6 m, the others to its reach.
            Plugin.Log.LogInfo($"{Tag} Grow Caldera slot {place.Index + 1} p{place.Percent:000}: {dressed}.");
            int masked = 0;
            foreach (var entry in byField)
            {
                // Low fields are kept clear to the island's lowest level plus 6 m; every other
                // field is kept clear to its reach.
                float mask = Array.IndexOf(CalderaLowFields, entry.Key) >= 0 ? rest.Least + 6f : rest.Reach;
                foreach (var sp in entry.Value)
                {
                    RestMask(sp, origin, rest, mask);
                    masked++;
                }
            }
            // Spawners the dressing took are recorded with their spawn counts.
            foreach (var p in taken)
                made.Add(new KeyValuePair<PropSpawner, int>(p, p.nrOfSpawns));
            print = Print(print, laid, rest.X, rest.Z, rest.Top, masked);
            return string.Format(CultureInfo.InvariantCulture,
                "rest island x {0:0.0} z {1:0} top {2:0.0}, {3} triangles, {4} field spawners masked; {5}",
                rest.X, rest.Z, rest.Top, tris, masked, dressed);
        }

        // The rock material for the Caldera's new meshes: the volcano rock paint under the root, or
        // failing that the material the rock spawners set.
        private static Material CalderaRock(Transform root)
        {
            var owned = FinalAscentSolo.MaterialUnder(root.gameObject, KilnRockPaint);
            if (owned != null) return owned;
            // Pillars is tried before Middle, and the first SetMaterial modifier with a material
            // wins.
            foreach (string p in new[] { "Volcano/Caldera_Segment/Rocks/Pillars", "Volcano/Caldera_Segment/Rocks/Middle" })
            {
                var s = root.Find(p);
                var sp = s != null ? s.GetComponent<PropSpawner>() : null;
                foreach (var mod in sp != null && sp.modifiers != null ? sp.modifiers
                    : new List<PropSpawnerMod>())
                    if (mod is PSM_SetMaterial set && set.mat != null) return set.mat;
            }
            return null;
        }

        // The rim's fade: in over its first 110 m and out over its last 110 m, the smaller of the two.
        private static float CalderaRimTaperAt(float z, float delta)
        {
            const float back = 1860f;
            // Both fades run over 110 m. The far end is 1860 plus delta, so it moves with the
            // route.
            float fromBand = FinalAscentExitLip.Smooth((z - CalderaRimFront) / 110f);
            float toBand = FinalAscentExitLip.Smooth((back + delta - z) / 110f);
            return Mathf.Min(fromBand, toBand);
        }

        // The rim's crest height: noisy shoulders over the lava, with a beam raised on every other
        // crag cell (even cells on the right side, odd on the left), all faded in and out along the
        // rim from the dead level 12 m below the lava.
        internal static float CalderaRimCrest(float z, int side, float delta,
            float lava, uint seed)
        {
            // The salt differs by side, so the two walls do not mirror each other.
            var chnl = seed ^ (side > 0 ? 0x2F1Bu : 0x93C5u);
            float height = ShelterLean + 30f * FinalAscentSummitScree.Noise(z / 110f, 1.7f, chnl)
                + 15f * FinalAscentSummitScree.Noise(z / 27f, 4.3f, chnl);
            const float first = 1705f;
            // k is the nearest crag cell: a z of first plus 1.4 pitches gives k = 1.
            int k = Mathf.FloorToInt((z - first) / CalderaCragPitch + 0.5f);
            // Before the first cell, k is negative and there is no beam.
            bool shrine = k >= 0 && ((k & 1) == 0) == (side > 0);
            if (shrine)
            {
                // Each cell's centre is jittered by up to ±CitadelColumnHall, rolled per cell.
                float c = first + k * CalderaCragPitch
                    + CitadelColumnHall * (2f * FinalAscentSummitScree.Roll(seed, 100 + k) - 1f);
                float u = (z - c) / 60f;
                if (u > -1f && u < 1f)
                {
                    // The beam's profile is (1 − u²)² over ±60 m: at 30 m off centre, it carries
                    // 0.5625 of RestBeamHeight.
                    float w = 1f - u * u; height += RestBeamHeight * w * w;
                }
            }
            float dead = lava - 12f;
            // A taper of 0 leaves the dead level, lava − 12; a taper of 1 gives lava plus height.
            return dead + (lava + height - dead) * CalderaRimTaperAt(z, delta);
        }

        // The rim wall's height across its wandering foot line: inside the line it sinks up to 10 m
        // below the dead level, over a wandering width it rises to the crest, and past that it falls
        // to 30 m below the lava; the rising part carries a little faded noise.
        internal static float CalderaRimHeight(int side, float x, float z, float delta, float lava,
            uint seed)
        {
            var chnl = seed ^ (side > 0 ? 0x5A11u : 0xC3D7u);
            float mainX = side > 0 ? 236.1f : -218.5f;
            // Outward is measured away from the lava on each side, with the foot line wandering by
            // up to 5 m.
            float outward = side * (x - mainX) - 5f * FinalAscentExitLip.Signed(z / 45f, 3.1f, chnl);
            // The rise width is 20 m, give or take 7.
            float rise = 20f + 7f * FinalAscentExitLip.Signed(z / 70f, 7.7f, chnl);
            float dead = lava - 12f;
            float crest = CalderaRimCrest(z, side, delta, lava, seed);
            float y;
            if (outward <= 0f)
                y = dead - Mathf.Min(10f, -outward);
            else if (outward < rise)
                y = dead + (crest - dead) * FinalAscentExitLip.Rise(outward / rise);
            else
            {
                // The fall is max(8, 60 − rise) wide: a rise of 20 gives 40 m.
                float h = (outward - rise) / Mathf.Max(8f, 60f - rise);
                y = crest - (crest - (lava - 30f)) * FinalAscentExitLip.Smooth(h);
            }
            // The noise only applies within 60 m outward of the foot line.
            if (outward > 0f && outward < 60f)
                y += 2.5f * FinalAscentExitLip.Signed(x / 6f, z / 6f, chnl ^ 119u) * CalderaRimTaperAt(z, delta);
            return y;
        }

        // Lay the crater's two walls, one each side of the lava, from the rim's front to its
        // moved back.
        private static string CalderaRims(ChainInstance place, Transform root, CalderaLayout plan,
            out uint print)
        {
            print = 0u;
            var riverTf = root.Find(CalderaRiverPath);
            var rock = CalderaRock(root);
            if (riverTf == null || rock == null)
            {
                Plugin.Log.LogWarning($"{Tag} Grow Caldera slot {place.Index + 1}: no River or rock " +
                    "material - no crater rim.");
                return "no crater rim";
            }
            var origin = root.position;
            float lava = CalderaLakeLow(riverTf, origin);
            uint seed = SaltOf(place, "rim");
            float back = CalderaRimBack + plan.Delta;
            const float step = 4f;
            // Cells along z are 4 m; the count is rounded up so the grid reaches the moved back.
            int ns = Mathf.CeilToInt((back - CalderaRimFront) / step);
            int nx = Mathf.CeilToInt(20f);
            int tris = 0;
            for (int side = -1; side <= 1; side += 2)
            {
                int s = side;
                float mainX = s > 0 ? 236.1f : -218.5f;
                // The left wall's grid starts 60 m further out than the right one's, because its
                // outward side is toward lower x.
                float x0 = s > 0 ? mainX - 10f : mainX - 60f - 10f;
                // Height is a closure over s, a copy made each pass, rather than over the for
                // variable that both passes share.
                float Height(float x, float z) => CalderaRimHeight(s, x, z, plan.Delta, lava, seed);
                var field = FinalAscentExitLip.Sample(new FinalAscentExitLip.Profile
                {
                    X0 = Round16(x0),
                    Z0 = CalderaRimFront,
                    Nx = nx, Nz = ns,
                    Height = Height,
                    Inside = (x, z) => true
                });
                // Both walls fold into one print, left side first.
                print = Print(print, FinalAscentExitLip.Print(field));
                FinalAscentExitLip.Lay(field, riverTf.parent, CalderaRimName + (s > 0 ? " R" : " L"),
                    origin, rock, null,
                    new FinalAscentExitLip.SkirtRule((x, z, edgeSide, beyond) => FinalAscentExitLip.Skirt.Down(40f)),
                    out _, out int t).transform.SetAsLastSibling();
                tris += t;
            }
            return string.Format(CultureInfo.InvariantCulture,
                "crater rim z {0:0}-{1:0} both sides ({2} triangles, crags every {3:0})",
                CalderaRimFront, back, tris, CalderaCragPitch);
        }
    }
}
