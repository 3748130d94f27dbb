/*
 * Reshapes chunk meshes vertically through a height mapping, keeps each chunk's parked collider
 * objects in step with it, audits the seams that mapping opens between chunks, and plans and
 * builds the Caldera's extension. Squash reads each usable chunk mesh, maps its frames and
 * vertices, rebuilds the mesh, refits the parked colliders listed in the shared Colliders table
 * under the chunk's transform, and folds the new heights into a fingerprint. SquashSeams takes the
 * same kind of mapping and reports gaps and drops as text without changing anything.
 * CalderaLayoutOf turns a length delta into a plan that CalderaStatue, CalderaRest and CalderaRims
 * apply under the Caldera root, and CalderaStep turns a failing step into a logged message.
 */
namespace TrueFinalAscent;

/// <summary>
/// Growing Caldera for long peaks: squashing chunk meshes with their parked colliders, auditing
/// the seams that opens, and the Caldera's plan — new lava, statues, eruption windows, the rest
/// island and the crater rims.
/// </summary>
internal static partial class FinalAscentGrow
{
    // -----------------------------------------------------------------------------------------
    // Colliders.
    // -----------------------------------------------------------------------------------------

    /// <summary>Disables every enabled MeshCollider on a wall.  Returns the count disabled.</summary>
    internal static int DropCollider(UnityEngine.GameObject wall)
    {
        // Only colliders found directly on the wall and still enabled are counted, so a second
        // call on the same wall returns 0; a null wall also returns 0.
        var dropped = 0;
        if (wall == null)
        {
            return dropped;
        }

        foreach (var collider in wall.GetComponents<UnityEngine.MeshCollider>())
        {
            if (collider.enabled)
            {
                collider.enabled = false;
                dropped++;
            }
        }

        return dropped;
    }

    /// <summary>
    /// Hides the chunk and every parked collider object recorded under its transform; entries that
    /// compare equal to null are skipped, and a chunk with no entry is only deactivated.
    /// </summary>
    internal static void Deactivate(UnityEngine.GameObject chunk)
    {
        if (chunk == null)
        {
            return;
        }

        chunk.SetActive(false);

        // The parked colliders are switched off with their chunk.
        if (Colliders.TryGetValue(chunk.transform, out var parked))
        {
            foreach (var collider in parked)
            {
                if (collider != null)
                {
                    collider.SetActive(false);
                }
            }
        }
    }

    /// <summary>Shifts a transform and its parked colliders together (keeping their layout).</summary>
    internal static void ShiftWithColliders(UnityEngine.Transform near, UnityEngine.Vector3 shift)
    {
        if (near == null)
        {
            return;
        }

        // The same world-space shift goes to the transform and to each parked collider, so their
        // offsets from each other do not change; a transform with no parked entry just moves.
        near.position += shift;
        if (Colliders.TryGetValue(near, out var parked))
        {
            foreach (var collider in parked)
            {
                if (collider != null)
                {
                    collider.transform.position += shift;
                }
            }
        }
    }

    /// <summary>Points a piece's parked colliders at its new mesh; the MeshCollider's mesh is
    /// cleared first so it is baked again.</summary>
    internal static void Refit(UnityEngine.Transform near, UnityEngine.Mesh mesh)
    {
        // Without a parked list nothing happens; each parked object may carry a MeshFilter, a
        // MeshCollider, both or neither, and each one present is pointed at the mesh.
        if (near == null || !Colliders.TryGetValue(near, out var parked))
        {
            return;
        }

        foreach (var collider in parked)
        {
            if (collider == null)
            {
                continue;
            }

            var filter = collider.GetComponent<UnityEngine.MeshFilter>();
            if (filter != null)
            {
                filter.sharedMesh = mesh;
            }

            var meshCollider = collider.GetComponent<UnityEngine.MeshCollider>();
            if (meshCollider != null)
            {
                // The null step matters when the same Mesh object is passed again after its
                // vertices changed, since reassigning an identical reference alone might not
                // rebuild the collider.
                meshCollider.sharedMesh = null;
                meshCollider.sharedMesh = mesh;
            }
        }
    }

    /// <summary>Maps the heights of the given chunks' meshes through f (moving them by moveAfter
    /// afterwards), refits their parked colliders, and returns a fingerprint of the new heights.</summary>
    internal static uint Squash(
        System.Collections.Generic.IList<UnityEngine.MeshFilter> chunks,
        System.Func<float, float> f,
        UnityEngine.Vector3 moveAfter = default)
    {
        // The fingerprint starts from the 32-bit FNV offset basis and folds heights chunk by chunk
        // in list order, so reordering chunks changes it; skipped chunks add nothing, and an empty
        // list returns the seed unchanged.
        uint print = 0x811c9dc5;
        foreach (var host in chunks)
        {
            // Null hosts, batched hosts and meshes for which Read gives null are skipped, leaving
            // their mesh and colliders as they were.
            var source = host != null && !Batched(host) ? Read(host.sharedMesh) : null;
            if (source == null)
            {
                continue;
            }

            var l2w = host.transform.localToWorldMatrix;
            var w2l = host.transform.worldToLocalMatrix;
            // Frames are mapped while source.V still holds the original vertices; SquashCore
            // replaces V only afterwards.
            SquashFrames(source, l2w, w2l, f);
            source.V = SquashCore(source.V, l2w, w2l, f, moveAfter);
            // If ToMesh gives null the host keeps its old mesh and its colliders are not refitted.
            var mesh = ToMesh(source, host.sharedMesh.name + " squash", out var tris);
            if (mesh == null)
            {
                continue;
            }

            var shading = host.GetComponent<UnityEngine.MeshRenderer>();
            // When the count of triangle sets from ToMesh differs from the source's sub-mesh
            // count, Pick rebuilds the material list so the renderer matches the new mesh.
            if (shading != null && tris.Length != source.Sub.Count)
            {
                shading.sharedMaterials = Pick(shading.sharedMaterials, source);
            }

            host.sharedMesh = mesh;
            // The colliders are refitted after the filter takes the new mesh, so filter and
            // colliders share one mesh.
            Refit(host.transform, mesh);
            foreach (var p in source.V)
            {
                // Heights are quantised to sixteenths before folding: y = 12.34 gives 197.44,
                // which rounds to 197, so changes smaller than about 1/32 m usually leave the
                // print the same.
                print = Fold(print, UnityEngine.Mathf.RoundToInt(p.y * 16f));
            }
        }

        return print;
    }


    /// <summary>The seam audit: for each boundary end of the chunks that touches another chunk's
    /// boundary edge, the distance between the mapped end and the mapped edge — the worst gap and
    /// how many exceed the threshold — and, for ends that touch nothing above low, the worst drop
    /// the mapping opens under them.</summary>
    internal static string SquashSeams(
        System.Collections.Generic.IList<UnityEngine.MeshFilter> chunks,
        System.Func<float, float> f, float low)
    {
        // Map leaves x and z alone and sends only y through f, so gaps and drops are measured in
        // the mapped shape.
        UnityEngine.Vector3 Map(UnityEngine.Vector3 eb)
        {
            return new UnityEngine.Vector3(eb.x, Round16(f(eb.y)), eb.z);
        }

        // Each segment and end carries the index of its chunk, so an end is never matched against
        // a boundary of its own chunk.
        var segments = new System.Collections.Generic.List<(int owner, UnityEngine.Vector3 a, UnityEngine.Vector3 b)>();
        var ends = new System.Collections.Generic.List<(int owner, UnityEngine.Vector3 v)>();
        var skipped = 0;
        // ScreenPitch is the grid cell size, ScreenGap the touching tolerance before mapping,
        // ScreenMap the mapped gap above which a join counts as seamed, and ScreenDrop the margin
        // above low for an untouched end to count as open.
        const float ScreenPitch = 4f, ScreenGap = 0.02f, ScreenMap = 0.05f, ScreenDrop = 0.02f;
        for (var k = 0; k < chunks.Count; k++)
        {
            var host = chunks[k];
            var mesh = host != null && !Batched(host) ? host.sharedMesh : null;
            // Missing, batched or unreadable meshes are counted in skipped and add no segments or
            // ends.
            if (mesh == null || !mesh.isReadable)
            {
                skipped++;
                continue;
            }

            var vertices = mesh.vertices;
            var l2w = host.transform.localToWorldMatrix;

            // Weld coincident duplicates in world space (1/1024 m) so sub-mesh borders never
            // masquerade as boundary edges.
            var index = new System.Collections.Generic.Dictionary<(int, int, int), int>();
            var wv = new System.Collections.Generic.List<UnityEngine.Vector3>();
            var weld = new int[vertices.Length];
            for (var i = 0; i < vertices.Length; i++)
            {
                // Two vertices share a welded id when each world coordinate rounds to the same
                // multiple of 1/1024 m; x = 1.0004 gives 1024.41, which rounds to 1024.
                var wp = l2w.MultiplyPoint3x4(vertices[i]);
                var key = (UnityEngine.Mathf.RoundToInt(wp.x * 1024f),
                    UnityEngine.Mathf.RoundToInt(wp.y * 1024f),
                    UnityEngine.Mathf.RoundToInt(wp.z * 1024f));
                if (!index.TryGetValue(key, out var id))
                {
                    id = wv.Count;
                    index[key] = id;
                    wv.Add(wp);
                }

                // weld maps each mesh vertex index to its welded id, and wv holds one world point
                // per id.
                weld[i] = id;
            }

            // Count physical triangle edges by key: once = the boundary.
            var edges = new System.Collections.Generic.Dictionary<long, int>();
            for (var s = 0; s < mesh.subMeshCount; s++)
            {
                var tris = mesh.GetTriangles(s);
                // The i + 2 bound stops an incomplete trailing triple from being read.
                for (var i = 0; i + 2 < tris.Length; i += 3)
                {
                    for (var j = 0; j < 3; j++)
                    {
                        int a = weld[tris[i + j]], b = weld[tris[i + (j + 1) % 3]];
                        // An edge whose two corners weld to one point has no length and is not
                        // counted.
                        if (a == b)
                        {
                            continue;
                        }

                        // The smaller id goes in the high 32 bits and the larger in the low 32, so
                        // both directions of an edge share one key: ids 5 and 3 give (3 << 32) |
                        // 5.
                        var key = ((long)UnityEngine.Mathf.Min(a, b) << 32) | (uint)UnityEngine.Mathf.Max(a, b);
                        edges.TryGetValue(key, out var count);
                        edges[key] = count + 1;
                    }
                }
            }

            var ends_k = new System.Collections.Generic.HashSet<int>();
            foreach (var kv in edges)
            {
                // An edge used by exactly one triangle is a boundary; edges used by two or more
                // triangles are left out.
                if (kv.Value != 1)
                {
                    continue;
                }

                var a = (int)(kv.Key >> 32);
                var b = (int)(kv.Key & 0xFFFFFFFFL);
                segments.Add((k, wv[a], wv[b]));
                // A HashSet keeps a vertex that ends two boundary edges as a single end.
                ends_k.Add(a);
                ends_k.Add(b);
            }

            foreach (var v in ends_k)
            {
                ends.Add((k, wv[v]));
            }
        }

        // A 4 m grid of the boundary segments, each padded by the touching tolerance.
        var screen = new System.Collections.Generic.Dictionary<(int, int, int), System.Collections.Generic.List<int>>();
        for (var i = 0; i < segments.Count; i++)
        {
            // Each segment's box is padded by ScreenGap and its index is added to every 4 m cell
            // the box overlaps; a segment spanning x 3.99 to 4.01 pads to 3.97 to 4.03 and lands
            // in cells 0 and 1.
            var min = UnityEngine.Vector3.Min(segments[i].a, segments[i].b) - UnityEngine.Vector3.one * ScreenGap;
            var max = UnityEngine.Vector3.Max(segments[i].a, segments[i].b) + UnityEngine.Vector3.one * ScreenGap;
            for (var cx = UnityEngine.Mathf.FloorToInt(min.x / ScreenPitch);
                cx <= UnityEngine.Mathf.FloorToInt(max.x / ScreenPitch); cx++)
            {
                for (var cy = UnityEngine.Mathf.FloorToInt(min.y / ScreenPitch);
                    cy <= UnityEngine.Mathf.FloorToInt(max.y / ScreenPitch); cy++)
                {
                    for (var cz = UnityEngine.Mathf.FloorToInt(min.z / ScreenPitch);
                        cz <= UnityEngine.Mathf.FloorToInt(max.z / ScreenPitch); cz++)
                    {
                        if (!screen.TryGetValue((cx, cy, cz), out var bucket))
                        {
                            screen[(cx, cy, cz)] = bucket = new System.Collections.Generic.List<int>();
                        }

                        bucket.Add(i);
                    }
                }
            }
        }

        var joined = 0;
        var seamed = 0;
        var open = 0;
        var worstGap = 0f;
        var gapAt = UnityEngine.Vector3.zero;
        var worstDrop = 0f;
        var dropAt = UnityEngine.Vector3.zero;
        foreach (var end in ends)
        {
            // Whether an end could count as open is decided from its unmapped height against low.
            var drop = end.v.y > low + ScreenDrop;
            var gap = float.PositiveInfinity;
            var key = (UnityEngine.Mathf.FloorToInt(end.v.x / ScreenPitch),
                UnityEngine.Mathf.FloorToInt(end.v.y / ScreenPitch),
                UnityEngine.Mathf.FloorToInt(end.v.z / ScreenPitch));
            // Only the end's own cell is searched; the padding on each segment's box is what lets
            // a segment within ScreenGap be found there.
            if (screen.TryGetValue(key, out var bucket))
            {
                foreach (var s in bucket)
                {
                    if (segments[s].owner == end.owner)
                    {
                        continue;
                    }

                    var d = SegmentDistance(end.v, segments[s].a, segments[s].b);
                    // Touching is judged on unmapped positions; only touching segments are then
                    // measured again after mapping.
                    if (d > ScreenGap)
                    {
                        continue;
                    }

                    // Both ends mapped: the distance between the mapped end and the mapped edge.
                    gap = UnityEngine.Mathf.Min(gap,
                        SegmentDistance(Map(end.v), Map(segments[s].a), Map(segments[s].b)));
                }
            }

            // An infinite gap means no other chunk's edge touched this end; every touching end
            // counts as joined, and only those whose gap exceeds ScreenMap count as seamed.
            if (!float.IsInfinity(gap))
            {
                joined++;
                seamed += gap > ScreenMap ? 1 : 0;
                if (gap > worstGap)
                {
                    worstGap = gap;
                    gapAt = end.v;
                }
            }
            else if (drop)
            {
                open++;
                // The hole is positive when the mapping lowers the end; an end the mapping raises
                // gives a negative value and never beats the starting 0.
                var hole = end.v.y - Map(end.v).y;
                if (hole > worstDrop)
                {
                    worstDrop = hole;
                    dropAt = end.v;
                }
            }
        }

        // Invariant culture keeps decimal points fixed whatever the locale; the worst positions
        // stay at zero when no gap or drop was recorded.
        return string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "seams joins {0} gap max {1:F3} at ({2:F0}, {3:F0}, {4:F0}) over {5} {6}, open {7} (drop max {8:F1} at ({9:F0}, {10:F0}, {11:F0})), skipped {12}",
            joined, worstGap, gapAt.x, gapAt.y, gapAt.z, ScreenMap, seamed, open,
            worstDrop, dropAt.x, dropAt.y, dropAt.z, skipped);
    }

    private static float SegmentDistance(UnityEngine.Vector3 p, UnityEngine.Vector3 a, UnityEngine.Vector3 b)
    {
        var segment = b - a;
        var squared = segment.sqrMagnitude;
        // t is the projection of p onto the segment clamped to 0..1, so the nearest point stays on
        // it; for p (1,1,0), a (0,0,0), b (2,0,0), t is 0.5 and the distance is 1, and a
        // near-zero-length segment uses a.
        var t = squared > 1e-12f ? UnityEngine.Mathf.Clamp01(UnityEngine.Vector3.Dot(p - a, segment) / squared) : 0f;
        return UnityEngine.Vector3.Distance(p, a + segment * t);
    }


    /// <summary>A copy of a tree mesh whose trunk band (bandLow to bandHigh) is refitted by dH.</summary>
    internal static UnityEngine.Mesh Trunk(UnityEngine.Mesh tree, float bandLow, float bandHigh, float dH)
    {
        // Returns null when Read gives nothing; the refitted copy takes the tree's name with a
        // suffix.
        var g = Read(tree);
        if (g == null)
        {
            return null;
        }

        g.V = TrunkCore(g.V, bandLow, bandHigh, dH);

        UnityEngine.Mesh mesh = ToMesh(g, tree.name + " TFA_Trunk", out _);
        return mesh;
    }

    // -----------------------------------------------------------------------------------------
    // The Caldera's plan.
    // -----------------------------------------------------------------------------------------

    /// <summary>The Caldera's plan for a delta: the runs of new lava behind the River, the sound
    /// stops, the crater rims, the statue span, the rest island and the eruption windows.</summary>
    internal static CalderaLayout CalderaLayoutOf(float delta, int percent, uint seed)
    {
        // The plan splits on the sign of delta: growth adds lava runs, sound stops, rims and maybe
        // a rest island; shrinking shortens the lava and fits the statue into the smaller field;
        // zero keeps the stock statue span.
        var plan = new CalderaLayout { Delta = delta };
        if (delta > 0f)
        {
            // Runs are equal and never longer than CalderaLavaPitch: a delta of 2.5 pitches gives
            // 3 runs of about 0.83 pitch each, laid end to end from CalderaRiverBack.
            var runs = UnityEngine.Mathf.CeilToInt(delta / CalderaLavaPitch);
            var run = delta / runs;
            for (var r = 0; r < runs; r++)
            {
                plan.Lava.Add(new UnityEngine.Vector2(Round16(CalderaRiverBack + r * run),
                    Round16(CalderaRiverBack + (r + 1) * run)));
            }

            // A sound stop goes at each whole multiple of CalderaSoundPitch up to delta; a delta
            // shorter than one pitch gives none.
            for (var s = 1; s <= UnityEngine.Mathf.FloorToInt(delta / CalderaSoundPitch); s++)
            {
                plan.Sound.Add(s * CalderaSoundPitch);
            }

            plan.Rims = 2;
            // The statue span keeps its length and moves back by the whole delta.
            plan.Statue = new UnityEngine.Vector2(CalderaStatueFront + delta, CalderaStatueBack + delta);
            if (HasRest(percent))
            {
                // The island sits halfway along the field from CalderaFieldFront to the moved ruin
                // front; x is 30 times (2 Roll - 1), so a roll of 0.75 gives x = 15.
                var field = CalderaRuinFront + delta - CalderaFieldFront;
                var z = Round16(CalderaFieldFront + field * 0.5f);
                var x = Round16(30f * (2f * FinalAscentSummitScree.Roll(seed, 1) - 1f));
                plan.Rest = new RestIsland { X = x, Z = z, Radius = 14f, Seed = seed };
            }
        }
        else if (delta < 0f)
        {
            // With delta negative this single entry spans from the river front to the river back
            // pulled forward by delta.
            plan.Lava.Add(new UnityEngine.Vector2(CalderaRiverFront, Round16(CalderaRiverBack + delta)));
            var field = CalderaRuinFront + delta - CalderaFieldFront;
            // The statue length is the lesser of TropicsSpan and 80 percent of the shortened
            // field, centred in that field.
            var length = Round16(UnityEngine.Mathf.Min(TropicsSpan, 0.8f * field));
            var centre = CalderaFieldFront + field * 0.5f;
            plan.Statue = new UnityEngine.Vector2(Round16(centre - length * 0.5f), Round16(centre + length * 0.5f));
        }
        else
        {
            plan.Statue = new UnityEngine.Vector2(CalderaStatueFront, CalderaStatueBack);
        }

        // Eruption windows are laid in every case, over the span from CalderaEruptFront to the
        // back moved by delta, split evenly: 300 m in 3 windows gives 100 m each.
        var front = CalderaEruptFront;
        var back = CalderaEruptBack + delta;
        var windows = FinalAscentStartEruptions.WindowsOf(back - front);
        var width = (back - front) / windows;
        for (var w = 0; w < windows; w++)
        {
            plan.Windows.Add(new UnityEngine.Vector2(front + w * width, front + (w + 1) * width));
        }

        return plan;
    }

    /// <summary>How far the rest island's top stands over the low tide, for a lava heat height.</summary>
    internal static float CalderaRestAbove(float heat)
    {
        // The result is held between 14 and 48 whatever the heat height, so very hot or very cold
        // lava still gives an island in that range.
        return Round16(UnityEngine.Mathf.Clamp(heat + 6.299988f + 1.5f, 14f, 48f));
    }

    private static float CalderaLakeLow(UnityEngine.Transform river, UnityEngine.Vector3 origin)
    {
        var r = river.localPosition;
        var tide = CalderaLowTide;
        // The river's local x and z with CalderaLowTide as local y go through its parent to world
        // space, and the height is returned relative to origin; without a parent the river's own
        // world y is used.
        return Round16((river.parent != null ? river.parent.TransformPoint(new UnityEngine.Vector3(r.x, tide, r.z)).y : river.position.y) - origin.y);
    }

    private static string CalderaStep(ChainInstance place, string what, System.Func<string> step)
    {
        try
        {
            // A throwing step is logged with its 1-based slot and reported as "what failed", so
            // the caller still gets a message.
            return step();
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"{Tag} Grow Caldera slot {place.Index + 1}: {what} failed: {e}");
            return what + " failed";
        }
    }

    // The spawner rectangle's z extent relative to origin: half-span
    // 0.5 * (|up.z| * area.y + |right.z| * area.x) about the transform's position.
    private static UnityEngine.Vector2 CalderaSpanOf(PropSpawner spawner, UnityEngine.Vector3 origin)
    {
        var tr = spawner.transform;
        // Taking the absolute z parts makes the extent positive whichever way the spawner is
        // turned: with up along z and area (10, 40), half is 20 and the span is zc ± 20.
        var half = 0.5f * (spawner.area.y * UnityEngine.Mathf.Abs(tr.up.z) + spawner.area.x * UnityEngine.Mathf.Abs(tr.right.z));
        var zc = tr.position.z - origin.z;
        return new UnityEngine.Vector2(zc - half, zc + half);
    }

    internal static bool CalderaSignature(string path)
    {
        return System.Array.IndexOf(CalderaSignatures, path) >= 0;
    }

    internal static void CalderaClamp(float a, float b, int n, float cut, out float back, out int count)
    {
        // Keep at least 10 m of the run, and end it 15 m short of the ruins.
        back = UnityEngine.Mathf.Max(a + 10f, UnityEngine.Mathf.Min(b - cut, CalderaRuinFront - cut - 15f));
        back = Round16(back);
        // count scales with the length kept and is at least 1: a 0 to 100 run cut to 60 with n = 7
        // gives 0.6 and a count of 4; a run with b not above a keeps n.
        var frac = b > a ? (back - a) / (b - a) : 1f;
        count = System.Math.Max(1, UnityEngine.Mathf.RoundToInt(n * frac));
    }

    // Pull a run's back end in to back, scaling its area and spawn count to what is left.
    private static void CalderaEndAt(ChainInstance place, PropSpawner spawner, float a, float b, float back, int count)
    {
        // Nothing changes unless the run has positive length and back actually shortens it; NaN
        // values fail these tests as well.
        if (!(b > a) || !(back < b))
        {
            return;
        }

        // The centre moves back by half the cut and the area is scaled by the kept fraction, so
        // with the Y extent along z the front end stays put: b = 100, back = 60 moves it by -20
        // and scales area Y by 0.6.
        Move(place, spawner.transform, new UnityEngine.Vector3(0f, 0f, Round16((back - b) * 0.5f)), limits: true);
        Extend(spawner, StackExtent.AreaY, (back - a) / (b - a));
        SetCount(spawner, count);
    }

    // Move the statue rectangle onto the plan's statue span and stretch it to its length.
    private static string CalderaStatue(ChainInstance place, UnityEngine.Transform root,
        CalderaLayout plan)
    {
        var statue = root.Find(CalderaStatuePath);
        var spawner = statue != null ? statue.GetComponent<PropSpawner>() : null;
        if (spawner == null)
        {
            Plugin.Log.LogWarning($"{Tag} Grow Caldera slot {place.Index + 1}: statue spawner not found - not stretched.");
            return "statue spawner missing";
        }

        // The rectangle is centred on the plan's span and area Y scaled by new over old length: an
        // old span 20 to 60 and a plan 30 to 110 give a move of +30 and a doubled area Y.
        var span = CalderaSpanOf(spawner, root.position);
        var a = span.x;
        var b = span.y;
        if (!(b > a))
        {
            return "statue rectangle empty";
        }

        var to = plan.Statue.y - plan.Statue.x;
        var zc = Round16((plan.Statue.x + plan.Statue.y) * 0.5f - (a + b) * 0.5f);
        Move(place, spawner.transform, new UnityEngine.Vector3(0f, 0f, zc), limits: true);
        spawner.area = new UnityEngine.Vector2(spawner.area.x, spawner.area.y * to / (b - a));
        return $"statue z {plan.Statue.x:F0}-{plan.Statue.y:F0}";
    }

    // -----------------------------------------------------------------------------------------
    // The rest island over the lake.
    // -----------------------------------------------------------------------------------------

    /// <summary>Lays the plan's rest island over the lake, dresses it, and masks the field
    /// spawners around it.</summary>
    private static string CalderaRest(ChainInstance place, UnityEngine.Transform root, CalderaLayout plan,
        System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<PropSpawner>> byField,
        System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<PropSpawner, int>> made,
        ref uint print)
    {
        // Without a River or rock material the plan's rest island is cleared, so later steps see
        // no island.
        var river = root.Find(CalderaRiverPath);
        var heat = river != null ? river.GetComponent<Lava>() : null;
        var rock = CalderaRock(root);
        if (river == null || rock == null)
        {
            Plugin.Log.LogWarning($"{Tag} Grow Caldera slot {place.Index + 1}: no River or rock material - no rest island.");
            plan.Rest = null;
            return "no rest island";
        }

        var origin = root.position;
        var lava = CalderaLakeLow(river, origin);
        // 10 stands in for the heat height when the River has no Lava component.
        var above = CalderaRestAbove(heat != null ? heat.height : 10f);
        var island = plan.Rest;
        // The top stands the computed height over the lake's low level, and the foot 12 m below
        // that level.
        island.Top = Round16(lava + above);
        island.Foot = Round16(lava - 12f);
        // The island goes under the River's parent and is moved to the last sibling place.
        LayRestIsland(island, river.parent, CalderaRestName, origin, rock, out var islandPrint, out var tris)
            .transform.SetAsLastSibling();
        var luggage = root.Find(CalderaLuggagePath);
        var sources = new RestSources
        {
            Statue = RestReviveOf(place),
            Luggage = luggage != null ? luggage.GetComponent<PropSpawner>() : null,
            Grill = RestGrillPrefab(),
        };
        var site = RestLayout(ChainKind.Caldera);
        site.Centre = origin + new UnityEngine.Vector3(island.X, island.Top, island.Z);
        site.Ground = RestIslandGround(island, origin);
        site.Island = island;
        // Both the dressing radius and the keep radius use the island's reach, keeping anything up
        // to 30 m below.
        site.Radius = island.Reach;
        site.KeepRadius = island.Reach;
        site.KeepBelow = 30f;
        site.Clear = RestIslandClear(island.Least);
        site.How = string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "on an island over the lake ({0:0.0} over the low tide, heat height {1:0.0})",
            above, heat != null ? heat.height : float.NaN);
        var dressed = RestDress(place, site, river.parent, sources, ref print, out var spawned);
        Plugin.Log.LogInfo($"{Tag} Grow Caldera slot {place.Index + 1} p{place.Percent:000}: {dressed}.");
        var masked = 0;
        foreach (var field in byField)
        {
            // Fields named in CalderaLowFields are masked out to island.Least + 6, all others to
            // island.Reach, and every spawner masked is counted.
            var reach = System.Array.IndexOf(CalderaLowFields, field.Key) >= 0 ? island.Least + 6f : island.Reach;
            foreach (var spawner in field.Value)
            {
                RestMask(spawner, origin, island, reach);
                masked++;
            }
        }

        foreach (var spawner in spawned)
        {
            // Each spawner the dressing made is added to made with its spawn count.
            made.Add(new System.Collections.Generic.KeyValuePair<PropSpawner, int>(spawner, spawner.nrOfSpawns));
        }

        // The print takes the island's mesh print, position, top and masked count, so a change in
        // any of them changes it.
        print = Print(print, islandPrint, island.X, island.Z, island.Top, masked);
        return string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "rest island x {0:0.0} z {1:0} top {2:0.0}, {3} triangles, {4} field spawners masked; {5}",
            island.X, island.Z, island.Top, tris, masked, dressed);
    }

    /// <summary>The volcano rock material under the Caldera, or else the one its rock spawners
    /// set.</summary>
    private static UnityEngine.Material CalderaRock(UnityEngine.Transform root)
    {
        // The first choice is a material under the root found through KilnRockPaint; otherwise the
        // Pillars spawner, then Middle, is searched for a set-material modifier with a material,
        // and null is returned when none has one.
        var footing = FinalAscentSolo.MaterialUnder(root.gameObject, KilnRockPaint);
        if (footing != null)
        {
            return footing;
        }

        foreach (var path in new[]
                 {
                     "Volcano/Caldera_Segment/Rocks/Pillars",
                     "Volcano/Caldera_Segment/Rocks/Middle",
                 })
        {
            var shells = root.Find(path);
            var spawner = shells != null ? shells.GetComponent<PropSpawner>() : null;
            foreach (var mod in spawner != null && spawner.modifiers != null
                         ? spawner.modifiers
                         : new System.Collections.Generic.List<PropSpawnerMod>())
            {
                if (mod is PSM_SetMaterial set && set.mat != null)
                {
                    return set.mat;
                }
            }
        }

        return null;
    }

    // -----------------------------------------------------------------------------------------
    // The crater rims.
    // -----------------------------------------------------------------------------------------

    /// <summary>How much of the rim stands at z: full along the run, fading over 110 m at both
    /// ends.</summary>
    private static float CalderaRimTaperAt(float z, float delta)
    {
        // Each end's ramp runs over 110 m and the lesser of the two wins, so whichever end is
        // nearer sets the taper; 55 m past the front gives Smooth(0.5) from that end.
        var back = CalderaRimBack + delta;

        // Both ends close over 110 m (Smooth).
        var up = FinalAscentExitLip.Smooth((z - CalderaRimFront) / 110f);
        var down = FinalAscentExitLip.Smooth((back - z) / 110f);
        return UnityEngine.Mathf.Min(up, down);
    }

    /// <summary>The rim's crest height at z: a noisy swell over the lava plus a crag every
    /// CalderaCragPitch, alternating between the sides, tapered down to lava - 12 at the ends.</summary>
    internal static float CalderaRimCrest(float z, int side, float delta, float lava, uint seed)
    {
        // Each side gets its own salt, so the two rims' noise differs.
        var salt = seed ^ (uint)(side > 0 ? 0x2f1b : 0x93c5);
        var swell = 55f + 30f * FinalAscentSummitScree.Noise(z / 110f, 1.7f, salt)
                    + 15f * FinalAscentSummitScree.Noise(z / 27f, 4.3f, salt);
        const float CragBase = 1705f;
        // ordinal is the nearest crag number counted from CragBase: z at CragBase + 1.4 pitches
        // gives floor(1.9) = 1.
        var ordinal = UnityEngine.Mathf.FloorToInt((z - CragBase) / CalderaCragPitch + 0.5f);
        // The comparison reads ((ordinal & 1) == 0) == (side > 0): even crags stand on the right
        // side, odd ones on the left, and none before CragBase.
        if (ordinal >= 0 && (ordinal & 1) == 0 == side > 0)
        {
            // Each crag's centre is moved by up to CitadelColumnHall either way, by a roll keyed
            // on its ordinal.
            var center = CragBase + ordinal * CalderaCragPitch
                + CitadelColumnHall * (2f * FinalAscentSummitScree.Roll(seed, 100 + ordinal) - 1f);
            var dz = (z - center) / 60f;
            if (dz > -1f && dz < 1f)
            {
                // The bump is (1 - dz²)² over ±60 m, peaking at RestBeamHeight and reaching zero
                // at the edges; dz = 0.5 gives 0.5625 of the peak.
                var table = 1f - dz * dz;
                swell += RestBeamHeight * table * table;
            }
        }

        var foot = lava - 12f;
        // A taper of 0 puts the crest at lava - 12 and a taper of 1 at lava + swell, with values
        // between blended.
        return foot + (lava + swell - foot) * CalderaRimTaperAt(z, delta);
    }

    /// <summary>The rim's surface height at (x, z) on one side: below the foot behind the crest
    /// line, rising to the crest over the rise width, then falling away to lava - 30, with small
    /// ripples on the slope.</summary>
    internal static float CalderaRimHeight(int side, float x, float z,
        float delta, float lava, uint seed)
    {
        var salt = seed ^ (uint)(side > 0 ? 0x5a11 : 0xc3d7);
        var crest = side > 0 ? 236.1f : -218.5f;
        // depth is the distance outward past a crest line wobbled by up to 5 m of noise; for the
        // right side it grows with x, for the left as x falls.
        var depth = side * (x - crest) - 5f * FinalAscentExitLip.Signed(z / 45f, 3.1f, salt);
        var rise = NudgeRise + 7f * FinalAscentExitLip.Signed(z / KilnRimInner, 7.7f, salt);
        var bottom = lava - 12f;
        var span = CalderaRimCrest(z, side, delta, lava, seed);
        float summit;
        if (depth <= 0f)
        {
            // Behind the crest line: below the foot, by at most 10 m.
            summit = bottom - UnityEngine.Mathf.Min(10f, -depth);
        }
        else if (depth < rise)
        {
            // Inside the rise width the surface climbs from the foot to the crest along Rise.
            summit = bottom + (span - bottom) * FinalAscentExitLip.Rise(depth / rise);
        }
        else
        {
            // The fall runs over 60 m less the rise width, but never less than 8 m, ending at lava
            // - 30.
            var fan = (depth - rise) / UnityEngine.Mathf.Max(8f, 60f - rise);
            var foot = lava - 30f;
            summit = span - (span - foot) * FinalAscentExitLip.Smooth(fan);
        }

        if (depth > 0f && depth < 60f)
        {
            // ~6 metre ripples on the slope, tapered with the rim.
            summit += 2.5f * FinalAscentExitLip.Signed(x / 6f, z / 6f, salt ^ 0x77) * CalderaRimTaperAt(z, delta);
        }

        return summit;
    }

    /// <summary>Lays both crater rims along the Caldera, each as its own piece in the rock
    /// material, skirted 40 m down.</summary>
    private static string CalderaRims(ChainInstance place, UnityEngine.Transform root,
        CalderaLayout plan, out uint print)
    {
        // print stays 0 when the rims cannot be laid.
        print = 0;
        var river = root.Find(CalderaRiverPath);
        var rock = CalderaRock(root);
        if (river == null || rock == null)
        {
            Plugin.Log.LogWarning($"{Tag} Grow Caldera slot {place.Index + 1}: no River or rock material - no crater rim.");
            return "no crater rim";
        }

        var origin = root.position;
        var lava = CalderaLakeLow(river, origin);
        var salt = SaltOf(place, "rim");
        var beyond = CalderaRimBack + plan.Delta;
        // nz covers from CalderaRimFront to the moved back in 4 m steps, so the rims follow the
        // grown length.
        var nz = UnityEngine.Mathf.CeilToInt((beyond - CalderaRimFront) / 4f);
        var nx = UnityEngine.Mathf.CeilToInt(NudgeRise);
        var tris = 0;
        for (var side = -1; side <= 1; side += 2)
        {
            // s is copied because the for loop has one side variable for all its iterations, and
            // the Height lambda must keep its own side.
            var s = side;
            var crest = s > 0 ? 236.1f : -218.5f;
            // The right field starts 10 m short of its crest, the left 70 m beyond its crest in x.
            var x0 = s > 0 ? crest - 10f : crest - 60f - 10f;
            var profile = new FinalAscentExitLip.Profile
            {
                X0 = Round16(x0),
                Z0 = CalderaRimFront,
                Nx = nx,
                Nz = nz,
                Height = (x, z) => CalderaRimHeight(s, x, z, plan.Delta, lava, salt),
                Inside = (x, z) => true,
            };
            var field = FinalAscentExitLip.Sample(profile);
            print = Print(print, FinalAscentExitLip.Print(field));
            // Each side becomes its own piece named with L or R, skirted 40 m down on every edge,
            // and moved to the last sibling place.
            FinalAscentExitLip.Lay(field, river.parent, CalderaRimName + (s > 0 ? " R" : " L"),
                origin, rock, null, (x, z, edgeSide, past) => FinalAscentExitLip.Skirt.Down(40f), out _,
                out var count).transform.SetAsLastSibling();
            tris += count;
        }

        // The report gives the z range both rims cover, the triangles laid across both sides and
        // the crag spacing.
        return string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "crater rim z {0:0}-{1:0} both sides ({2} triangles, crags every {3:0})",
            CalderaRimFront, beyond, tris, CalderaCragPitch);
    }
}
