/*
 * Closes the gaps where one biome place meets the one before it by casting a grid of downward rays
 * over the place's ground, growing that ground's own levels a few cells out into empty cells, and
 * turning the grown cells into one mesh with a collider. Run drives the pass: it fills each place
 * after the first against the exit or summit of the place before it, runs the shore descents,
 * syncs physics, lays the exit aprons and finally the nadir banks. Fill and Apron both read
 * heights into float grids, with NaN meaning no ground, and both hand their grids to BuildMesh.
 * All ray queries share one static hit buffer, so each Cast result is read fully before the next
 * Cast.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

// Closes the gaps at each biome start with a height-field mesh grown from the place's own ground, and lays aprons
// beyond the exit slopes.
internal static class FinalAscentGapFill
{
    const string Tag = "[FinalAscent]";
    /// <summary>
    /// Cells are 4 m squares, so the fill grid spans 2 × 240 m across and 40 m behind plus 160 m
    /// ahead of the entry: 120 by 50 cells.
    /// </summary>
    const float Cell = 4f;
    const float HalfWidth = 240f;
    const float Back = 40f;
    const float Ahead = 160f;
    const float Down = 40f;
    const float Up = 60f;
    const float SummitDown = 110f;
    /// <summary>
    /// Flood limits in cells: 10 steps reach 40 m out from existing ground, and 16 steps at a
    /// summit seam reach 64 m.
    /// </summary>
    const int Reach = 10;
    const int SummitReach = 16;
    const float Abut = 1f;
    const float Skirt = 12f;
    const float ApronFrom = 16f;
    const float ApronBand = 40f;
    const float ApronReach = 60f;
    const float ApronOpen = 30f;
    /// <summary>
    /// Half-width of the apron walls around the origin, widened by the most negative and most
    /// positive builder offsets.
    /// </summary>
    const float EdgeInner = 141.4f;

    internal static readonly int TerrainLayer = Layer("Terrain", 20);
    internal static readonly int MapLayer = Layer("Map", 21);

    static int Layer(string name, int fallback)
    {
        // NameToLayer gives -1 for an unknown layer name, and then the fixed index is used
        // instead.
        var index = LayerMask.NameToLayer(name);
        return index < 0 ? fallback : index;
    }
    /// <summary>
    /// Scratch buffer for Cast: every cast overwrites it, so a returned array is only good until
    /// the next call.
    /// </summary>
    static readonly RaycastHit[] HitBuffer = new RaycastHit[256];

    /// <summary>
    /// Runs the pass as a coroutine that yields one frame after each place that was attempted.
    /// </summary>
    internal static IEnumerator BuildSteps() => Run(true).GetEnumerator();

    /// <summary>
    /// With frames false it makes no frame breaks of its own and passes the same flag to the
    /// descents and aprons.
    /// </summary>
    static IEnumerable<object> Run(bool frames)
    {
        var places = FinalAscentChain.Instances;
        int filled = 0;
        var where = new List<string>();
        // Starts at 1 because each place is fitted against the exit or summit of the place before
        // it.
        for (int i = 1; i < places.Count; i++)
        {
            // -1 stands for skipped or failed; a throw is logged and the loop goes on to the next
            // place with no frame spent.
            int cells = -1;
            bool atSummit = false;
            bool onRock = false;
            string look = null;
            FinalAscentKeepAlive.Tick();
            try
            {
                cells = FillPlace(i, out atSummit, out onRock, out look);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"{Tag} Gap fill at slot {i} failed: {ex}");
            }

            if (cells > 0)
            {
                filled += cells;
                where.Add(places[i].Root.name + " " + cells + $" '{look}'" + (onRock ? " on rock" : "") + (atSummit ? " at the summit seam" : ""));
            }

            // Places that were skipped or threw cost no frame; a place that filled nothing still
            // gets one.
            if (frames && cells >= 0)
            {
                FinalAscentFrames.Hold();
                yield return null;
                FinalAscentFrames.Resume();
                FinalAscentFrames.Mark();
            }
        }

        foreach (var step in FinalAscentShoreMid.BuildDescents(frames))
            yield return step;

        // Pushes the new fill objects into physics before the apron pass casts its own rays over
        // the same ground.
        Physics.SyncTransforms();
        Plugin.Log.LogInfo($"{Tag} Builder: gaps at the biome start closed: {filled} cells" +
            (where.Count > 0 ? " (" + string.Join(", ", where) + ")." : "."));

        foreach (var step in BuildAprons(frames))
            yield return step;

        try
        {
            FinalAscentNadirBank.Build();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"{Tag} Nadir banks failed: {ex}");
        }
    }

    /// <summary>
    /// One biome start. Returns the cells it laid, -1 when it was skipped, and 0 if nothing was filled.
    /// </summary>
    static int FillPlace(int i, out bool atSummit, out bool onRock, out string look)
    {
        // The out values are set first because several early returns follow.
        atSummit = false;
        onRock = false;
        look = null;
        var instances = FinalAscentChain.Instances;
        var place = instances[i];
        // Skipped: places owned by another slot, places missing a root or terrain, nadirs, modded
        // places, places that make their own descent or their own footing.
        if (place.Owner != place.Index || place.Root == null || place.Terrain == null)
            return -1;
        if (place.Kind == ChainKind.Nadir)
            return -1;
        if (place.ModId != null)
            return -1;
        if (FinalAscentShoreMid.Descends(place))
            return -1;
        if (FinalAscentSolo.OwnFooting(i))
            return -1;
        // Ground is the largest-footprint terrain-layer material and rock the largest map-layer
        // one under the terrain object; only whichever was not found there is taken from a scan of
        // the whole root.
        Scan(place.Terrain, TerrainLayer, MapLayer, out var ground, out var rock);
        if (ground == null || rock == null)
        {
            Scan(place.Root, TerrainLayer, MapLayer, out var rootGround, out var rootRock);
            ground = ground ?? rootGround;
            rock = rock ?? rootRock;
        }
        // A kiln standing solo takes its ground look from the largest part under VolcanoModel,
        // unless that part's name contains Lava.
        if (place.Kind == ChainKind.Kiln && FinalAscentChain.SoloAt(i))
        {
            var otherVolcano = place.Root.transform.Find("VolcanoModel");
            var volcano = otherVolcano != null ? FinalAscentExitLip.Largest(otherVolcano.gameObject) : null;
            if (volcano != null && volcano.name.IndexOf("Lava", StringComparison.OrdinalIgnoreCase) < 0)
                ground = volcano;
        }
        if (ground == null && rock == null)
            return -1;
        var previous = instances[i - 1];
        // A kiln or citadel before this place means the entry is its summit, and its surface
        // bounds the fill.
        GameObject summit = previous.Kind == ChainKind.Kiln || previous.Kind == ChainKind.Citadel ? previous.Root : null;
        // When the summit scree already closes this seam, nothing is filled here.
        if (summit != null && FinalAscentSummitScree.Closed(i))
            return -1;
        atSummit = summit != null;
        return Fill(place.Root, FinalAscentChain.AddOnParent(place), summit, EntryOf(i), ground, rock, out onRock, out look);
    }

    /// <summary>
    /// Only these five kinds get an apron past their exit.
    /// </summary>
    static bool Sloped(ChainKind kind) => kind == ChainKind.Shore || kind == ChainKind.Tropics ||
        kind == ChainKind.Roots || kind == ChainKind.Alpine || kind == ChainKind.Mesa;

    static IEnumerable<object> BuildAprons(bool frames)
    {
        var places = FinalAscentChain.Instances;
        var where = new List<string>();
        // Both bounds start at 0, so walls never come closer than 141.4 m to the origin; offsets
        // from -300 to 500 put them at -441.4 and 641.4.
        float lowX = 0f, highX = 0f;
        foreach (var o in FinalAscentBuilder.AllOffsets())
        {
            lowX = Mathf.Min(lowX, o.x);
            highX = Mathf.Max(highX, o.x);
        }
        // The last place is left out because an apron is laid only where another place follows.
        for (int i = 0; i < places.Count - 1; i++)
        {
            int cells = -1;
            FinalAscentKeepAlive.Tick();
            try
            {
                cells = ApronPlace(i, lowX, highX);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"{Tag} Exit apron at slot {i} failed: {ex}");
            }

            if (cells > 0)
                where.Add(places[i].Kind + " " + cells);

            if (frames && cells >= 0)
            {
                FinalAscentFrames.Hold();
                yield return null;
                FinalAscentFrames.Resume();
                FinalAscentFrames.Mark();
            }
        }
        Physics.SyncTransforms();

        if (where.Count > 0)
            Plugin.Log.LogInfo($"{Tag} Builder: aprons beyond the exit slopes: " + string.Join(", ", where) + " cells.");
    }

    static int ApronPlace(int i, float lowX, float highX)
    {
        var instances = FinalAscentChain.Instances;
        var place = instances[i];
        if (place.Owner != place.Index || place.Root == null || place.Terrain == null || place.Campfire == null)
            return -1;
        if (place.ModId != null)
            return -1;
        // Reads as: not sloped, or the next place exists and lays its own footing.
        if (!Sloped(place.Kind) || i + 1 < FinalAscentChain.Instances.Count && FinalAscentSolo.OwnFooting(i + 1))
            return -1;
        var fire = FinalAscentSegments.FireOf(place.Campfire);
        var ground = GroundMaterial(place.Terrain, TerrainLayer) ?? GroundMaterial(place.Root, TerrainLayer);
        if (fire == null || ground == null)
            return -1;
        // The apron's reference level is the exit height raised by the kind's camp floor offset.
        float floor = FinalAscentChain.ExitAt(i).y + FinalAscentChain.CampFloorOf(place.Kind);
        return Apron(place, fire.Value, floor, -EdgeInner + lowX, EdgeInner + highX, ground);
    }

    static int Apron(ChainInstance place, Vector3 fire, float floor, float wallLeft, float wallRight, Material material)
    {
        // The strip is clamped to the walls: a fire at x 100 with the right wall at 141.4 gives
        // 281.4 m, which is 71 columns.
        float left = Mathf.Max(fire.x - HalfWidth, wallLeft), right = Mathf.Min(fire.x + HalfWidth, wallRight);
        float centreZ = fire.z;
        int nx = Mathf.Max(0, Mathf.CeilToInt((right - left) / Cell));
        // 49 rows reach 196 m from the fire along +z.
        int nz = Mathf.CeilToInt(196f / Cell);
        if (nx == 0)
            return 0;
        var own = new float[nx, nz];
        var comb = new float[nx, nz];
        int mask = (1 << TerrainLayer) | (1 << MapLayer);
        var root = place.Root.transform;
        for (int ix = 0; ix < nx; ix++)
        {
            for (int iz = 0; iz < nz; iz++)
            {
                own[ix, iz] = float.NaN;
                comb[ix, iz] = float.NaN;
                // Each ray starts 60 m over the floor and reaches 240 m under it.
                var hits = Cast(new Vector3(left + (ix + 0.5f) * Cell, floor + ApronReach, centreZ + (iz + 0.5f) * Cell), 300f, mask, out int found);
                for (int k = 0; k < found; k++)
                {
                    var col = hits[k].collider;
                    // Only the place's own ground counts: scree, built FA_ objects and anything
                    // under a campfire are passed over.
                    if (col == null || !col.transform.IsChildOf(root) || Scree(col.transform, root) ||
                        col.name.StartsWith("FA_", StringComparison.Ordinal) || col.GetComponentInParent<Campfire>() != null)
                        continue;
                    Higher(own, ix, iz, hits[k].point.y);
                }
            }
        }
        // An apron runs at most 15 cells (60 m) past its lip, and the lip is searched no nearer
        // than 4 cells (16 m) from the fire row.
        int cliff = Mathf.CeilToInt(ApronReach / Cell), low = Mathf.CeilToInt(ApronFrom / Cell);
        int direct = 0;
        for (int ix = 0; ix < nx; ix++)
        {
            int low1 = -1;
            // Searching from the far end finds the farthest cell per column whose ground is
            // between 40 m under and 3 m over the floor.
            for (int iz = nz - 1; iz >= low; iz--)
            {
                float level = own[ix, iz];
                if (!float.IsNaN(level) && level >= floor - ApronBand && level <= floor + 3f)
                {
                    low1 = iz;
                    break;
                }
            }
            if (low1 < 0)
                continue;
            float high = own[ix, low1];
            // Example: floor 100, lip at 98; following cells that are empty or at 68 or lower take
            // 98, and a cell at 70 stops the apron.
            for (int iz = low1 + 1; iz < nz && iz <= low1 + cliff; iz++)
            {
                float level = own[ix, iz];
                if (!float.IsNaN(level) && level > high - ApronOpen)
                    break;
                comb[ix, iz] = high;
                direct++;
            }
        }

        if (direct == 0)
            return 0;

        // Ground more than 44 m under the floor is dropped so it neither pulls mesh corners down
        // nor closes a skirt edge.
        for (int ix = 0; ix < nx; ix++)
            for (int iz = 0; iz < nz; iz++)
                if (own[ix, iz] < floor - ApronBand - Cell)
                    own[ix, iz] = float.NaN;

        // No apron cell counts as a wall, and rows start at the fire's z.
        BuildMesh(FinalAscentChain.AddOnParent(place), own, new bool[nx, nz], comb, nx, nz, left, centreZ, material, "FA_ExitApron");
        return direct;
    }

    static Vector3 EntryOf(int i) => FinalAscentChain.Instances[i - 1].Kind == ChainKind.Kiln ||
        FinalAscentChain.Instances[i - 1].Kind == ChainKind.Citadel
        ? FinalAscentBuilder.KilnSummit(i - 1)
        : FinalAscentChain.ExitAt(i - 1);

    internal static Material GroundMaterial(GameObject under, int layer)
    {
        // The other of the two known layers lets SolidPick fall back to it; any other layer is
        // scanned alone.
        int other = layer == TerrainLayer ? MapLayer : layer == MapLayer ? TerrainLayer : -1;
        Scan(under, layer, other, out var a, out _);
        return a;
    }

    static void Scan(GameObject under, int layerA, int layerB, out Material bestA, out Material bestB)
    {
        bestA = null;
        bestB = null;
        float areaA = 0f, areaB = 0f;
        Material solidA = null, solidB = null;
        float solidAreaA = 0f, solidAreaB = 0f;
        foreach (var mf in under.GetComponentsInChildren<MeshRenderer>(true))
        {
            int layer = mf.gameObject.layer;
            if (layer != layerA && layer != layerB)
                continue;
            var m = mf.sharedMaterial;
            if (m == null)
                continue;
            var s = mf.bounds.size;
            float area = s.x * s.z;
            // Cheap size check first: a renderer no larger than both best candidates of its layer
            // cannot win.
            if (layer == layerA ? area <= areaA && area <= solidAreaA : area <= areaB && area <= solidAreaB)
                continue;
            // Walls, shore descent parts, respawn chest parts and hidden parts never set the look.
            if (mf.name.Contains("Wall") || InDescent(mf.transform, under.transform) ||
                mf.GetComponentInParent<RespawnChest>(true) != null || FinalAscentSolo.UnderHidden(mf.transform))
                continue;
            if (layer == layerA)
            {
                if (area > areaA) { areaA = area; bestA = m; }
                if (area > solidAreaA && FinalAscentNadirLook.Solid(m)) { solidAreaA = area; solidA = m; }
            }
            else
            {
                if (area > areaB) { areaB = area; bestB = m; }
                if (area > solidAreaB && FinalAscentNadirLook.Solid(m)) { solidAreaB = area; solidB = m; }
            }
        }
        // Each layer keeps its largest material when solid, or else takes a solid one as SolidPick
        // orders them.
        bestA = SolidPick(bestA, solidA, solidB);
        bestB = SolidPick(bestB, solidB, solidA);
    }

    static Material SolidPick(Material largest, Material solid, Material other)
    {
        // A missing or solid largest material stands; otherwise the other layer's solid one is
        // tried, then this layer's, then the largest is kept.
        if (largest == null || FinalAscentNadirLook.Solid(largest))
            return largest;
        return other ?? solid ?? largest;
    }

    /// <summary>True where the transform is under the descent group, short of <paramref name="top"/>.</summary>
    static bool InDescent(Transform part, Transform top)
    {
        // Only ancestors under top are checked; top itself is not.
        for (Transform t = part; t != null && t != top; t = t.parent)
            if (t.name.StartsWith("FA_ShoreDescent", StringComparison.Ordinal))
                return true;
        return false;
    }

    /// <summary>
    /// The hits of a downward cast from <paramref name="top"/>, in <paramref name="found"/> entries: the scratch
    /// buffer when they fit, so no query allocates, and RaycastAll when a ray crosses more colliders than it holds.
    /// </summary>
    static RaycastHit[] Cast(Vector3 top, float length, int mask, out int found)
    {
        found = Physics.RaycastNonAlloc(top, Vector3.down, HitBuffer, length, mask, QueryTriggerInteraction.Ignore);
        // A full buffer may mean hits were cut off, so the ray is cast again with RaycastAll;
        // callers take the highest hit, so hit order does not matter.
        if (found < HitBuffer.Length)
            return HitBuffer;
        var all = Physics.RaycastAll(top, Vector3.down, length, mask, QueryTriggerInteraction.Ignore);
        found = all.Length;
        return all;
    }

    static int Fill(GameObject root, Transform parent, GameObject summit, Vector3 entry, Material ground, Material rock, out bool onRock, out string look)
    {
        look = null;
        // A summit seam allows a longer reach and a deeper seed band, as the ground there can sit
        // well under the summit entry.
        int reach = summit != null ? SummitReach : Reach;
        float down = summit != null ? SummitDown : Down;
        int nx = Mathf.CeilToInt(2f * HalfWidth / Cell), nz = Mathf.CeilToInt((Back + Ahead) / Cell);
        float left = entry.x - HalfWidth, back = entry.z - Back;

        var own = new float[nx, nz];   // terrain: what this place is made of
        var comb = new float[nx, nz];  // map
        var summitSurface = new float[nx, nz]; // the previous place's summit: never filled, only checked against
        var wallCell = new bool[nx, nz];

        int mask = (1 << TerrainLayer) | (1 << MapLayer);
        int terrainCells = 0;
        int mapCells = 0;

        for (int ix = 0; ix < nx; ix++)
        {
            for (int iz = 0; iz < nz; iz++)
            {
                own[ix, iz] = float.NaN;
                comb[ix, iz] = float.NaN;
                summitSurface[ix, iz] = float.NaN;

                // Rays start 150 m over the entry and reach 250 m under it.
                var top = new Vector3(left + (ix + 0.5f) * Cell, entry.y + 150f, back + (iz + 0.5f) * Cell);
                var hits = Cast(top, 400f, mask, out int found);
                for (int k = 0; k < found; k++)
                {
                    var hit = hits[k];
                    var col = hit.collider;
                    if (col == null) continue;
                    var t = col.transform;
                    // Summit colliders are tested first, so they only bound the fill and never
                    // count as this place's ground.
                    if (summit != null && t.IsChildOf(summit.transform))
                        Higher(summitSurface, ix, iz, hit.point.y);
                    else if (t.IsChildOf(root.transform) && !Scree(t, root.transform))
                    {
                        if (col.gameObject.layer == TerrainLayer)
                        {
                            // The wall flag follows whichever terrain hit is highest in the cell.
                            if (Higher(own, ix, iz, hit.point.y))
                                wallCell[ix, iz] = col.name.Contains("Wall");
                        }
                        else
                            Higher(comb, ix, iz, hit.point.y);
                    }
                }

                // Walls are left out of the terrain count, so a place walled in terrain can still
                // read as on rock.
                if (!float.IsNaN(own[ix, iz]) && !wallCell[ix, iz])
                    terrainCells++;
                if (!float.IsNaN(comb[ix, iz]))
                    mapCells++;
            }
        }

        // Where the map covers far more of the footprint than the terrain, the map is the surface; walls stay walls.
        onRock = terrainCells * 10 < mapCells;
        // Example: 40 open terrain cells against 500 map cells gives 400 < 500, so the map levels
        // become the surface.
        var cells = own;
        if (onRock)
        {
            cells = new float[nx, nz];
            for (int ix = 0; ix < nx; ix++)
                for (int iz = 0; iz < nz; iz++)
                    cells[ix, iz] = wallCell[ix, iz] ? own[ix, iz] : comb[ix, iz];
        }
        Material surface;
        // The material follows the surface chosen, falling back to the other one; with neither,
        // nothing is built.
        if (onRock)
            surface = rock ?? ground;
        else
            surface = ground ?? rock;
        if (surface == null)
            return 0;
        look = surface.name;

        // Each row's span of existing ground; a row with none borrows the nearest row that has one.
        var first = new int[nz];
        var last = new int[nz];
        // first and last hold each row's leftmost and rightmost column with ground, -1 when the
        // row has none.
        for (int iz = 0; iz < nz; iz++)
        {
            first[iz] = -1;
            last[iz] = -1;
            for (int ix = 0; ix < nx; ix++)
            {
                if (float.IsNaN(cells[ix, iz]))
                    continue;
                if (first[iz] < 0)
                    first[iz] = ix;
                last[iz] = ix;
            }
        }
        // A copy of the original spans, so a row only borrows from a row that had ground of its
        // own, never from one that borrowed.
        var real = (int[])first.Clone();
        for (int iz = 0; iz < nz; iz++)
        {
            if (real[iz] >= 0)
                continue;
            for (int step = 1; step < nz; step++)
            {
                // At equal distance the row further ahead is preferred over the one behind.
                int from = iz + step < nz && real[iz + step] >= 0 ? iz + step
                    : iz - step >= 0 && real[iz - step] >= 0 ? iz - step : -1;
                if (from >= 0)
                {
                    first[iz] = first[from];
                    last[iz] = last[from];
                    break;
                }
            }
        }

        // Grow the ground's own level outward into the empty cells, within the row spans and a few steps.
        var fill = new float[nx, nz];
        var steps = new int[nx, nz];
        var queue = new Queue<Vector2Int>();
        for (int ix = 0; ix < nx; ix++)
        {
            for (int iz = 0; iz < nz; iz++)
            {
                fill[ix, iz] = float.NaN;
                float level = cells[ix, iz];
                // Seeds are non-wall cells within 40 m under (110 m at a summit) and 60 m over the
                // entry height.
                if (!float.IsNaN(level) && !wallCell[ix, iz] && level >= entry.y - down && level <= entry.y + Up)
                    queue.Enqueue(new Vector2Int(ix, iz));
            }
        }

        int filled = 0;
        var directions = new[] { new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1) };
        while (queue.Count > 0)
        {
            var cell = queue.Dequeue();
            // A filled cell passes on the level it received, so every fill carries the height of
            // the seed it grew from.
            float level = float.IsNaN(fill[cell.x, cell.y]) ? cells[cell.x, cell.y] : fill[cell.x, cell.y];
            foreach (var direction in directions)
            {
                int x = cell.x + direction.x, z = cell.y + direction.y;
                // The flood stays in empty cells, inside the row span, and stops once the source
                // is reach steps from its seed.
                if (x < 0 || z < 0 || x >= nx || z >= nz || !float.IsNaN(cells[x, z]) || !float.IsNaN(fill[x, z]) ||
                    first[z] < 0 || x < first[z] || x > last[z] || steps[cell.x, cell.y] >= reach)
                    continue;
                // Without a summit, nothing is filled behind the entry line.
                if (summit == null && back + (z + 0.5f) * Cell < entry.z)
                    continue;
                // Under a summit, a cell is left empty where the summit surface reaches within 1 m
                // of the fill level or above it.
                if (!float.IsNaN(summitSurface[x, z]) && summitSurface[x, z] >= level - 1f)
                    continue;
                fill[x, z] = level;
                steps[x, z] = steps[cell.x, cell.y] + 1;
                filled++;
                queue.Enqueue(new Vector2Int(x, z));
            }
        }

        if (filled == 0)
            return 0;

        BuildMesh(parent, cells, wallCell, fill, nx, nz, left, back, surface, "FA_GapFill");
        return filled;
    }

    static bool Scree(Transform part, Transform root)
    {
        for (Transform t = part; t != null && t != root; t = t.parent)
            if (t.name.StartsWith("FA_SummitScree", StringComparison.Ordinal))
                return true;
        return false;
    }

    static bool Higher(float[,] grid, int ix, int iz, float y)
    {
        // Keeps the highest height per cell and reports whether this one replaced it.
        if (float.IsNaN(grid[ix, iz]) || y > grid[ix, iz])
        {
            grid[ix, iz] = y;
            return true;
        }
        return false;
    }

    /// <summary>
    /// One mesh and collider over the filled cells: each corner is the mean of the fill levels around it, or of the
    /// existing ground 0.4 below its level, with skirts hanging from the open edges.
    /// </summary>
    /// <param name="own">The existing ground's level under each cell, NaN as nothing.</param>
    /// <param name="wall">Where the own ground is an invisible wall meant to be seen through.</param>
    /// <param name="fill">The filled level, NaN as nothing.</param>
    internal static void BuildMesh(Transform parent, float[,] own, bool[,] wall, float[,] fill, int nx, int nz, float x0, float z0, Material material, string name = "FA_GapFill")
    {
        // Example: a corner between fills at 100 and 100 and ground at 102 and 102 gets (100 + 100
        // + 101.6 + 101.6) / 4 = 100.8.
        var corner = new float[nx + 1, nz + 1];
        for (int fx = 0; fx <= nx; fx++)
            for (int fz = 0; fz <= nz; fz++)
            {
                float sum = 0f;
                int count = 0;
                for (int cx = -1; cx <= 0; cx++)
                    for (int cz = -1; cz <= 0; cz++)
                    {
                        int ix = fx + cx, iz = fz + cz;
                        if (ix < 0 || iz < 0 || ix >= nx || iz >= nz)
                            continue;
                        if (!double.IsNaN(fill[ix, iz]))
                        {
                            sum += fill[ix, iz];
                            count++;
                        }
                        else if (!double.IsNaN(own[ix, iz]) && !wall[ix, iz])
                        {
                            sum += own[ix, iz] - 0.4f;
                            count++;
                        }
                    }
                corner[fx, fz] = count > 0 ? sum / count : float.NaN;
            }

        var verts = new List<Vector3>();
        var uv = new List<Vector2>();
        var tris = new List<int>();
        for (int ix = 0; ix < nx; ix++)
            for (int iz = 0; iz < nz; iz++)
            {
                // Only filled cells get faces; each of their corners includes the cell's own fill,
                // so it is never NaN.
                if (double.IsNaN(fill[ix, iz]))
                    continue;
                var a = Point(ix, iz, corner, x0, z0);
                var b = Point(ix + 1, iz, corner, x0, z0);
                var c = Point(ix + 1, iz + 1, corner, x0, z0);
                var d = Point(ix, iz + 1, corner, x0, z0);
                // Wound a, d, c, b so the top faces up under Unity's clockwise front-face rule.
                Quad(verts, uv, tris, a, d, c, b);
                // A skirt hangs from each side whose neighbour has neither ground nor fill; walls
                // in own count as ground, so no skirt is hung beside them.
                if (Open(ix - 1, iz, own, fill, nx, nz))
                    Hang(verts, uv, tris, d, a);
                if (Open(ix + 1, iz, own, fill, nx, nz))
                    Hang(verts, uv, tris, b, c);
                if (Open(ix, iz - 1, own, fill, nx, nz))
                    Hang(verts, uv, tris, a, b);
                if (Open(ix, iz + 1, own, fill, nx, nz))
                    Hang(verts, uv, tris, c, d);
            }

        // 32-bit indices are needed: up to 6000 cells at 4 corners plus 32 skirt corners each is
        // 216000 vertices, over the 65535 a 16-bit index holds.
        var mesh = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        mesh.SetVertices(verts);
        mesh.SetUVs(0, uv);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        // False keeps the mesh data readable after upload.
        mesh.UploadMeshData(false);

        var end = new UnityEngine.GameObject(name) { layer = TerrainLayer };
        var tf = end.transform;
        tf.SetParent(parent, false);
        // The vertices are world positions from the ray hits, so the object is put at the world
        // origin with no rotation.
        tf.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        end.AddComponent<MeshFilter>().sharedMesh = mesh;
        end.AddComponent<MeshRenderer>().sharedMaterial = material;
        end.AddComponent<MeshCollider>().sharedMesh = mesh;
    }

    static Vector3 Point(int cx, int cz, float[,] corner, float x0, float z0) =>
        new(x0 + cx * Cell, corner[cx, cz], z0 + cz * Cell);

    /// <summary>A cell off the grid, or with neither its own ground nor a fill in it, leaves the edge open.</summary>
    static bool Open(int ix, int iz, float[,] own, float[,] fill, int nx, int nz) =>
        ix < 0 || iz < 0 || ix >= nx || iz >= nz || (double.IsNaN(own[ix, iz]) && double.IsNaN(fill[ix, iz]));

    static void Quad(List<Vector3> verts, List<Vector2> uv, List<int> tris, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        int i = verts.Count;
        foreach (var p in new[] { a, b, c, d })
        {
            verts.Add(p);
            // UVs from world x and z tile every 10 m and run on across cells without seams.
            uv.Add(new Vector2(p.x, p.z) * 0.1f);
        }
        tris.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
    }

    /// <summary>A wall hanging the skirted depth below an edge, in both windings.</summary>
    static void Hang(List<Vector3> verts, List<Vector2> uv, List<int> tris, Vector3 from, Vector3 to)
    {
        // The skirt drops 12 m under the edge.
        var drop = Vector3.down * Skirt;
        Quad(verts, uv, tris, from, to, to + drop, from + drop);
        Quad(verts, uv, tris, to, from, from + drop, to + drop);
    }
}
