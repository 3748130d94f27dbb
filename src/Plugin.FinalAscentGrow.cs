/*
 * Builds the canyon of a flat shore segment into the scene and runs the steps that follow it.
 * Marched canyon pieces become rock and sand meshes, each paired with an optional far twin,
 * grouped under LOD groups and given cooked mesh colliders. FlatCanyonLay stores the built walls
 * in FlatCanyonKept by slot index. FlatCanyonDecor, FlatGrowthStart and FlatCanyonAfter read that
 * record for the rock material, the ground meshes and repainting, and FlatCanyonAfter removes it.
 * Growth planning can run ahead on a worker task kept in FlatGrowthAhead; when it is missing or
 * faulted, FlatGrowthTake returns null and planning happens on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        /// <summary>
        /// Makes two holders under the segment at origin o, one for rock and one for floor, then
        /// builds every piece's rock and sand mesh plus any far twin. It sorts the renderers into
        /// near and far lists per LOD group and grows each group's bounds. Colliders, the stored
        /// wall record and the LOD groups come only after the loop, once every mesh exists. Returns
        /// a one-line summary for the log.
        /// </summary>
        private static string FlatCanyonLay(
            ChainInstance place, FinalAscentShoreFlat.Layout plan, FlatCanyonMarch m,
            Vector3 o, Transform segment, Material sand, Material stone, List<Transform> sands, ref uint print,
            out GameObject rock, out GameObject floor)
        {
            // Times only the laying; the march time arrives from m.Ms and both appear in the
            // summary.
            Stopwatch clock = Stopwatch.StartNew();
            List<FinalAscentShoreFlat.CanyonRegion> regions = m.Regions;
            FinalAscentShoreFlat.CanyonPiece[] pieces = m.Pieces;
            bool[,] hole = m.Hole;
            long march = m.Ms;
            rock = new GameObject(FlatCanyonName);
            rock.transform.SetParent(segment, false);
            rock.transform.SetPositionAndRotation(o, Quaternion.identity);
            rock.transform.SetAsLastSibling();
            floor = new GameObject(FlatCanyonFloorName);
            floor.transform.SetParent(segment, false);
            floor.transform.SetPositionAndRotation(o, Quaternion.identity);
            floor.transform.SetAsLastSibling();
            // The floor holder is appended to the caller's sands list, so it can find the sand
            // meshes.
            sands.Add(floor.transform);
            // Walls and Strata are always added together, so Walls[k] and Strata[k] describe the
            // same renderer.
            FlatCaveBuilt walls = new FlatCaveBuilt { Holder = rock.transform, Floors = floor.transform };
            int rockTris = 0, sandTris = 0, boxes = 0, built = 0, shy = 0, far = 0;
            List<MeshFilter> parts = new List<MeshFilter>();
            // Rock whose region reaches up to 40 units below the lip or higher may cast shadows
            // (see echo below).
            float bottomLip = plan.Canyon.LipY - 40f;
            // groups is read here by piece index i, giving the LOD group of each piece. The count
            // is the largest index plus one: groups {0, 2, 1} gives three groups, and an empty
            // array gives none.
            int[] groups = FinalAscentShoreFlat.CanyonLodGroups(regions);
            int lodGroups = 0;
            foreach (int g in groups) lodGroups = Mathf.Max(lodGroups, g + 1);
            List<Renderer>[] near = new List<Renderer>[lodGroups];
            List<Renderer>[] farWalls = new List<Renderer>[lodGroups];
            // Nullable bounds, so the first piece of a group sets its span and later pieces only
            // enlarge it.
            Bounds?[] spans = new Bounds?[lodGroups];
            for (int g = 0; g < lodGroups; g++)
            {
                near[g] = new List<Renderer>();
                farWalls[g] = new List<Renderer>();
            }
            for (int i = 0; i < pieces.Length; i++)
            {
                FinalAscentShoreFlat.CanyonPiece p = pieces[i];
                FinalAscentShoreFlat.CanyonRegion region = p.Region;
                // Box regions are named by piece index, others by tile coordinates: Tx 3 and Tz -2
                // give "3_-2". The invariant culture keeps the digits and minus sign the same on
                // every machine.
                string name = region.Box
                    ? "box" + i.ToString(CultureInfo.InvariantCulture)
                    : region.Tx.ToString(CultureInfo.InvariantCulture) + "_" + region.Tz.ToString(CultureInfo.InvariantCulture);
                if (region.Box) boxes++;
                MeshRenderer wall = FlatCaveMesh(
                    rock.transform, "TFA_CanyonRock " + name, p.Rock, stone, true, out int[] strata, false);
                if (wall != null)
                {
                    // Shadows stay on only for rock whose region overlaps x between -100 and 100
                    // and whose top reaches bottomLip. Example: Min.x -50, Max.x 200, Max.y at
                    // LipY - 30 casts shadows. Min.x 120 does not, and is counted in shy.
                    bool echo = region.Min.x < 100f && region.Max.x > -100f && region.Max.y >= bottomLip;
                    wall.shadowCastingMode = echo ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
                    if (!echo) shy++;
                    walls.Walls.Add(wall);
                    walls.Strata.Add(strata);
                    // Only near meshes go into parts, so only they get mesh colliders; far twins
                    // stay visual only.
                    parts.Add(wall.GetComponent<MeshFilter>());
                    near[groups[i]].Add(wall);
                    built++;
                }
                MeshRenderer grass = FlatCaveMesh(
                    floor.transform, "TFA_CanyonSand " + name, p.Sand, sand, false, out _, false);
                if (grass != null)
                {
                    parts.Add(grass.GetComponent<MeshFilter>());
                    near[groups[i]].Add(grass);
                    built++;
                }
                // Triangles are counted from the index lists even when FlatCaveMesh returned no
                // renderer.
                rockTris += p.Rock.T.Count / 3;
                sandTris += p.Sand.T.Count / 3;
                // The running print value is threaded through each piece's name, vertex counts and
                // region bounds.
                print = Print(print, name, p.Rock.V.Count, p.Sand.V.Count, region.Min, region.Max);
                Bounds span = new Bounds();
                span.SetMinMax(region.Min, region.Max);
                // m.Far is optional and may be shorter than pieces; a missing or null entry simply
                // means no far twin and no extra span.
                FinalAscentShoreFlat.CanyonPiece outer = m.Far != null && i < m.Far.Length ? m.Far[i] : null;
                if (outer != null)
                {
                    span.Encapsulate(outer.Region.Min);
                    span.Encapsulate(outer.Region.Max);
                    MeshRenderer farWall = FlatCaveMesh(
                        rock.transform, "TFA_CanyonRockFar " + name, outer.Rock, stone, true, out int[] farStrata, false);
                    if (farWall != null)
                    {
                        // Far walls still join the wall record with their strata, so repainting
                        // reaches them as well.
                        FlatCanyonFarLook(farWall);
                        walls.Walls.Add(farWall);
                        walls.Strata.Add(farStrata);
                        farWalls[groups[i]].Add(farWall);
                    }
                    MeshRenderer farSand = FlatCaveMesh(
                        floor.transform, "TFA_CanyonSandFar " + name, outer.Sand, sand, false, out _, false);
                    if (farSand != null)
                    {
                        FlatCanyonFarLook(farSand);
                        farWalls[groups[i]].Add(farSand);
                    }
                    far += outer.Triangles;
                }
                // Merges this piece's span into its group's bounds, which FlatCanyonLods uses for
                // placement and size.
                if (spans[groups[i]].HasValue)
                {
                    Bounds joined = spans[groups[i]].Value;
                    joined.Encapsulate(span);
                    spans[groups[i]] = joined;
                }
                else
                {
                    spans[groups[i]] = span;
                }
            }
            // Returns "parallel" or "on the main thread", which goes into the summary.
            string collision = FlatCanyonColliders(parts);
            // Kept per slot so the later decor, growth and repaint steps can find these walls.
            FlatCanyonKept[place.Index] = walls;
            int lods = FlatCanyonLods(rock.transform, o, near, farWalls, spans);
            int udder = 0;
            // Counts the true cells of the hole grid for the summary.
            foreach (bool open in hole) if (open) udder++;
            return string.Format(CultureInfo.InvariantCulture,
                "canyon walls: {0} regions ({1} detail boxes), {2} meshes ({9} rock without shadows), {3} rock + {4} sand triangles, {5} hole cells, marched in {6} ms, laid in {7} ms (colliders cooked {8}); {10} LOD groups, far twins {11} triangles (detail to {12:0} u, culled past {13:0} u)",
                regions.Count, boxes, built, rockTris, sandTris, udder, march, clock.ElapsedMilliseconds, collision, shy, lods,
                far, 300f, FlatCanyonLodFar);
        }

        /// <summary>
        /// Sets up a far twin: no shadows, tagged "DoNotBake", and its mesh data uploaded with the
        /// CPU copy released. The mesh is no longer readable afterwards, which FlatGrowthGround's
        /// isReadable check then skips.
        /// </summary>
        private static void FlatCanyonFarLook(MeshRenderer face)
        {
            face.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            face.gameObject.tag = "DoNotBake";
            face.GetComponent<MeshFilter>().sharedMesh.UploadMeshData(true);
        }

        /// <summary>
        /// Makes one LODGroup per group that has bounds and at least one renderer, placed at the
        /// group's bounds centre. Thresholds are screen heights for a 70° vertical view: 0.5 * size
        /// / (distance * tan 35°). Example: size 200 gives about 100 / (300 * 0.7002) ≈ 0.476, so
        /// detail shows until roughly 300 units away. With far twins, the near meshes give way to
        /// the far meshes at that point, and everything is culled at FlatCanyonLodFar. Without
        /// them, the near meshes stay until the cull distance. Returns how many groups were made.
        /// </summary>
        private static int FlatCanyonLods(
            Transform holder, Vector3 o, List<Renderer>[] near, List<Renderer>[] far, Bounds?[] span)
        {
            float lodTangent = Mathf.Tan(0.5f * 70f * Mathf.Deg2Rad);
            int groups = 0;
            for (int g = 0; g < near.Length; g++)
            {
                if (!span[g].HasValue || near[g].Count + far[g].Count == 0) continue;
                Bounds b = span[g].Value;
                // Uses the largest extent, and group.size is set to the same value so the
                // thresholds above match Unity's own size test.
                float size = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
                float near0 = 0.5f * size / (300f * lodTangent);
                float far1 = 0.5f * size / (FlatCanyonLodFar * lodTangent);
                GameObject lodHolder = new GameObject("TFA_CanyonLod " + g.ToString(CultureInfo.InvariantCulture));
                lodHolder.transform.SetParent(holder, false);
                // Region bounds are offsets from o, so the holder sits at o plus the bounds centre
                // and the reference point is its own origin.
                lodHolder.transform.SetPositionAndRotation(o + b.center, Quaternion.identity);
                LODGroup group = lodHolder.AddComponent<LODGroup>();
                // No cross-fade: renderers switch outright at each threshold.
                group.fadeMode = LODFadeMode.None;
                group.localReferencePoint = Vector3.zero;
                group.size = size;
                group.SetLODs(far[g].Count > 0
                    ? (new[] { new LOD(near0, near[g].ToArray()), new LOD(far1, far[g].ToArray()) })
                    : (new[] { new LOD(far1, near[g].ToArray()) }));
                groups++;
            }
            return groups;
        }

        /// <summary>
        /// Bakes collider data for all parts at once with Physics.BakeMesh on worker threads. It
        /// then adds MeshColliders with the same cooking options, so the assignment can reuse the
        /// baked data. If the parallel bake throws, the warning is logged and each collider is
        /// cooked when its mesh is assigned. Colliders are added in both cases.
        /// </summary>
        private static string FlatCanyonColliders(List<MeshFilter> parts)
        {
            const MeshColliderCookingOptions cooking = MeshColliderCookingOptions.CookForFasterSimulation
                                                       | MeshColliderCookingOptions.EnableMeshCleaning
                                                       | MeshColliderCookingOptions.WeldColocatedVertices
                                                       | MeshColliderCookingOptions.UseFastMidphase;
            int[] ids = new int[parts.Count];
            // Instance IDs are read here on the main thread; only these ints are used inside the
            // parallel loop.
            for (int i = 0; i < ids.Length; i++) ids[i] = parts[i].sharedMesh.GetInstanceID();
            string how = "parallel";
            try
            {
                System.Threading.Tasks.Parallel.For(0, ids.Length, i =>
                {
                    Physics.BakeMesh(ids[i], false, cooking);
                });
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(Tag + " Grow Shore canyon: parallel collider cooking failed ("
                                      + ex.GetBaseException().Message + ") - the colliders cook one by one.");
                how = "on the main thread";
            }
            foreach (MeshFilter part in parts)
            {
                MeshCollider c = part.gameObject.AddComponent<MeshCollider>();
                c.cookingOptions = cooking;
                c.sharedMesh = part.sharedMesh;
            }
            return how;
        }

        /// <summary>
        /// Runs the hazard step and then the air step through FlatStep. A lambda cannot capture a
        /// ref parameter, so print is copied into before, threaded through both steps and written
        /// back afterwards. The return joins both step results.
        /// </summary>
        private static string FlatCanyonHooks(
            ChainInstance place, FinalAscentShoreFlat.Layout plan, Vector3 o, Transform segment, ref uint print)
        {
            uint before = print;
            string hazards = FlatStep(place, "canyon hazards", () =>
            {
                FlatCanyonPlay(place, plan, o, segment, ref before);
                return "hazards";
            });
            string air = FlatStep(place, "canyon air", () =>
            {
                FlatCanyonOxy(place, plan, o, segment, ref before);
                return "air";
            });
            print = before;
            return hazards + ", " + air;
        }

        /// <summary>
        /// Runs after generation for a slot with a canyon: repaint, growth, hazard and air
        /// follow-ups, then a host-only probe. Each has its own try, so one failure is only logged
        /// and the rest still run. The wall record is removed from FlatCanyonKept before painting,
        /// so later lookups for this slot find no walls.
        /// </summary>
        private static void FlatCanyonAfter(ChainInstance place, FlatBuilt built)
        {
            if (built.Plan.Canyon == null) return;
            try
            {
                if (FlatCanyonKept.TryGetValue(place.Index, out FlatCaveBuilt walls) && walls != null)
                {
                    FlatCanyonKept.Remove(place.Index);
                    // Slots are logged one-based, and Percent is padded to three digits: 7 prints
                    // as p007.
                    Plugin.Log.LogInfo(string.Format(
                        "{0} Grow Shore slot {1} p{2:000}: flat canyon look: {3}.",
                        Tag, place.Index + 1, place.Percent, FlatCavePaint(built.Segment, walls)));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(Tag + " Grow Shore slot " + (place.Index + 1)
                                      + ": flat canyon look failed - the walls keep their first look: " + e);
            }
            Vector3 o = place.Root.transform.position;
            try
            {
                Plugin.Log.LogInfo(Tag + " Grow Shore slot " + (place.Index + 1) + ": flat canyon growth: "
                                   + FlatCanyonGrowth(place, built.Plan, o, built.Segment) + ".");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(Tag + " Grow Shore slot " + (place.Index + 1) + ": flat canyon growth failed: " + e);
            }
            try { FlatCanyonPlayAfter(place, built.Plan, o, built.Segment); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(Tag + " Grow Shore slot " + (place.Index + 1)
                                      + ": flat canyon hazards after generation failed: " + e);
            }
            try { FlatCanyonOxyAfter(place, built.Plan, o, built.Segment); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(Tag + " Grow Shore slot " + (place.Index + 1)
                                      + ": flat canyon air after generation failed: " + e);
            }
            // The ray probe runs only when not in client mode.
            if (!FinalAscentDelivery.ClientMode)
            {
                try
                {
                    Plugin.Log.LogInfo(Tag + " Flat Shore calibration slot " + (place.Index + 1)
                                       + " canyon (host rays): " + FlatCanyonProbe(place, built) + ".");
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning(Tag + " Flat Shore calibration slot " + (place.Index + 1)
                                          + " canyon failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Checks the built canyon against the plan by casting rays down onto the terrain layer at
        /// a few known spots. It logs each hit height relative to the root next to the planned
        /// height. It also lists colliders of other chain slots inside the canyon volume. Lines are
        /// joined with "; ".
        /// </summary>
        private static string FlatCanyonProbe(ChainInstance place, FlatBuilt built)
        {
            FinalAscentShoreFlat.Canyon c = built.Plan.Canyon;
            // Pushes freshly moved transforms to physics so the rays see colliders created this
            // frame.
            Physics.SyncTransforms();
            Vector3 at = place.Root.transform.position;
            int mask = 1 << FinalAscentGapFill.TerrainLayer;
            // Casts from the given offset straight down for up to 400 units. A hit at root.y +
            // 12.3 against a plan of 12.5 reads "12.3 (plan 12.5, 'name')".
            string Down(float x, float y, float z, float plan)
            {
                if (!Physics.Raycast(at + new Vector3(x, y, z), Vector3.down, out RaycastHit hit,
                                     400f, mask, QueryTriggerInteraction.Ignore))
                    return "no hit";
                return string.Format(CultureInfo.InvariantCulture, "{0:0.##} (plan {1:0.##}, '{2}')",
                                     hit.point.y - at.y, plan, hit.collider.name);
            }
            List<string> lines = new List<string>
            {
                "floor middle " + Down(0f, 20.5f, c.Zc, FinalAscentShoreFlat.CanyonFloorAt(c, 0f, c.Zc)),
            };
            // Only the first ledge marked Route is probed, from 2.5 units above its top.
            foreach (var ledge in c.Ledges)
            {
                var l = ledge;
                if (l.Route)
                {
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "ledge T{0} wall {1} ", l.Tier, l.Wall)
                              + Down(l.Mid.x, l.Top + 2.5f, l.Mid.z, l.Top));
                    break;
                }
            }
            // Only the first cave is probed, from one unit above its chamber point.
            if (c.Caves.Count > 0)
            {
                var cave = c.Caves[0];
                lines.Add("cave chamber floor "
                          + Down(cave.Chamber.x, cave.Chamber.y + 1f, cave.Chamber.z, cave.FloorY));
            }
            float zCap = c.Zc, len = GloomStatueLowLength;
            lines.Add(string.Format(CultureInfo.InvariantCulture, "end cap x {0:0} ", len)
                      + Down(len, 20.5f, zCap, FinalAscentShoreFlat.CanyonFloorAt(c, len, zCap)));
            // The volume spans x from -196 to 196 and y from FloorLow - 4 to 0.5, with z widened
            // by AlpineFlankFoot past both canyon sides. OverlapBox takes a centre and half
            // extents, hence the half sum and half difference.
            Vector3 blockBox0 = at + new Vector3(-196f, c.FloorLow - 4f, c.Zn - AlpineFlankFoot);
            Vector3 blockBox1 = at + new Vector3(196f, 0.5f, c.Zf + AlpineFlankFoot);
            List<string> others = new List<string>();
            List<ChainInstance> insts = FinalAscentChain.Instances;
            HashSet<int> seen = new HashSet<int>();
            Transform mine = place.Root.transform;
            foreach (Collider hit in Physics.OverlapBox(
                         0.5f * (blockBox0 + blockBox1), 0.5f * (blockBox1 - blockBox0),
                         Quaternion.identity, ~0, QueryTriggerInteraction.Ignore))
            {
                // Colliders under this slot's own root are skipped.
                if (hit == null || hit.transform.IsChildOf(mine)) continue;
                for (int i = 0; i < insts.Count; i++)
                {
                    if (i == place.Index || insts[i] == null || insts[i].Root == null
                        || !hit.transform.IsChildOf(insts[i].Root.transform)) continue;
                    // seen keeps each other slot to one entry, named by the first of its colliders
                    // found.
                    if (!seen.Add(i)) break;
                    others.Add("slot " + (i + 1).ToString(CultureInfo.InvariantCulture)
                               + " '" + hit.name + "'");
                    break;
                }
            }
            lines.Add(others.Count > 0
                ? "OTHER BLOCKS IN THE CANYON VOLUME: " + string.Join(", ", others)
                : "no other block in the canyon volume");
            return string.Join("; ", lines);
        }

        /// <summary>
        /// Returns the decor record stored for the slot, or null when none was made.
        /// </summary>
        internal static CanyonDecorBuilt CanyonDecorOf(int place)
        {
            return FlatCanyonDecorKept.TryGetValue(place, out var stones) ? stones : null;
        }

        /// <summary>
        /// Builds the canyon landmarks under a new rock holder. The decor record and its growth are
        /// stored first, so they exist even when no rock material is found. Growth comes from the
        /// ahead-of-time worker when available, otherwise it is planned now. Each landmark runs
        /// through Part, so a failing one is logged and the others still build. print travels
        /// through a local copy because the lambdas cannot capture the ref parameter.
        /// </summary>
        private static string FlatCanyonDecor(
            ChainInstance place, FinalAscentShoreFlat.Layout plan, Vector3 o, Transform segment,
            CanyonOxyBuilt oxy, ref uint print)
        {
            FinalAscentShoreFlat.Canyon c = plan.Canyon;
            CanyonDecorBuilt built = new CanyonDecorBuilt { Origin = o };
            FlatCanyonDecorKept[place.Index] = built;
            FlatCanyonKept.TryGetValue(place.Index, out FlatCaveBuilt walls);
            built.Growth = FlatGrowthTake(place) ?? FinalAscentShoreFlat.CanyonGrowthOf(plan, FlatGrowthGround(place, walls));
            Material stone = FlatCanyonStone(segment, walls);
            // Returns early with the decor record already stored and its growth set.
            if (stone == null) return "no canyon rock look - no canyon landmarks";
            GameObject holder = new GameObject(FlatCanyonRocksName);
            holder.transform.SetParent(segment, false);
            holder.transform.SetPositionAndRotation(o, Quaternion.identity);
            holder.transform.SetAsLastSibling();
            List<string> lines = new List<string>();
            uint before = print;
            lines.Add(Part("pillars", () => FlatCanyonPillars(
                c, o, holder.transform, stone, walls, built, ref before)));
            lines.Add(Part("air bells", () => FlatCanyonBells(
                c, o, holder.transform, stone, walls, built, oxy, ref before)));
            lines.Add(Part("boulders", () => FlatCanyonBoulders(
                c, o, holder.transform, stone, walls, built)));
            lines.Add(Part("whale", () => FlatCanyonWhale(
                place, c, o, holder.transform, stone, built, ref before)));
            lines.Add(Part("hull half", () => FlatCanyonHull(
                plan, o, segment, built, ref before)));
            lines.Add(Part("anchor chain", () => FlatCanyonChain(
                c, o, holder.transform, stone, built, ref before)));
            lines.Add(Part("luggage", () => FlatCanyonBags(
                place, plan, o, segment, holder.transform, ref before)));
            print = before;
            FinalAscentShoreFlat.CanyonGrowth grow = built.Growth;
            return string.Format(CultureInfo.InvariantCulture,
                "{0}; growth planned in {1} ms: {2} pieces ({3} wall, {4} floor), {5} snapped onto the mesh (most {6:0.##} u), {7} dropped",
                string.Join("; ", lines), grow.Ms, grow.Items.Count, grow.WallItems, grow.FloorItems,
                grow.Snapped, grow.Moved, grow.Dropped);
        }

        /// <summary>
        /// Drops any earlier task for the slot without waiting for it. It gathers the ground meshes
        /// here on the main thread, then plans growth on the thread pool. FlatGrowthTake later
        /// collects the result.
        /// </summary>
        private static string FlatGrowthStart(ChainInstance place, FinalAscentShoreFlat.Layout plan)
        {
            FlatGrowthAhead.Remove(place.Index);
            FlatCanyonKept.TryGetValue(place.Index, out FlatCaveBuilt walls);
            FinalAscentShoreFlat.GrowthGround ground = FlatGrowthGround(place, walls);
            FlatGrowthAhead[place.Index] = Task.Run(
                () => FinalAscentShoreFlat.CanyonGrowthOf(plan, ground));
            return "growth";
        }

        /// <summary>
        /// True only while a task exists for the slot and has not finished.
        /// </summary>
        private static bool FlatGrowthPending(ChainInstance place)
        {
            return FlatGrowthAhead.TryGetValue(place.Index, out Task<FinalAscentShoreFlat.CanyonGrowth> task)
                   && !task.IsCompleted;
        }

        /// <summary>
        /// Removes the task and waits on its result if it is still running. If the task faulted,
        /// the warning is logged and null is returned, so the caller plans on the main thread.
        /// </summary>
        private static FinalAscentShoreFlat.CanyonGrowth FlatGrowthTake(ChainInstance place)
        {
            if (!FlatGrowthAhead.TryGetValue(place.Index, out Task<FinalAscentShoreFlat.CanyonGrowth> task))
                return null;
            FlatGrowthAhead.Remove(place.Index);
            try { return task.Result; }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(Tag + " Grow Shore canyon growth worker failed, planning on the main thread: "
                                      + ex.GetBaseException().Message);
                return null;
            }
        }

        /// <summary>
        /// Collects vertices and triangles from the readable near rock and sand meshes. The
        /// prefixes end in a space, so "TFA_CanyonRockFar …" twins and pillar or bell meshes are
        /// left out. The slot's field is attached when FlatFields has one. Returns null when there
        /// are no walls or when A stays empty.
        /// </summary>
        private static FinalAscentShoreFlat.GrowthGround FlatGrowthGround(
            ChainInstance place, FlatCaveBuilt walls)
        {
            if (walls == null) return null;
            FinalAscentShoreFlat.GrowthGround ground = new FinalAscentShoreFlat.GrowthGround();
            FlatFields.TryGetValue(place.Index, out ground.Field);
            foreach (Transform holder in new[] { walls.Holder, walls.Floors })
            {
                if (holder == null) continue;
                foreach (MeshFilter filter in holder.GetComponentsInChildren<MeshFilter>(true))
                {
                    Mesh m = filter != null ? filter.sharedMesh : null;
                    if (filter == null
                        || (!filter.name.StartsWith("TFA_CanyonRock ", StringComparison.Ordinal)
                            && !filter.name.StartsWith("TFA_CanyonSand ", StringComparison.Ordinal))
                        || m == null || !m.isReadable) continue;
                    ground.Add(m.vertices, m.triangles);
                }
            }
            return ground.A.Count > 0 ? ground : null;
        }

        /// <summary>
        /// Runs one named step and turns any exception into a logged warning plus a "&lt;what&gt;
        /// failed" line.
        /// </summary>
        private static string Part(string what, Func<string> run)
        {
            try { return run(); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(Tag + " Grow Shore canyon " + what + " failed: " + e);
                return what + " failed";
            }
        }

        /// <summary>
        /// Takes the material of the first wall renderer that has one, and falls back to
        /// FlatCanyonRockLook when no wall supplies it.
        /// </summary>
        private static Material FlatCanyonStone(Transform segment, FlatCaveBuilt walls)
        {
            if (walls != null)
                foreach (MeshRenderer wall in walls.Walls)
                    if (wall != null && wall.sharedMaterial != null) return wall.sharedMaterial;
            return FlatCanyonRockLook(segment);
        }

        /// <summary>
        /// Builds a rock mesh, sets its shadows from shade and, when a wall record exists, adds it
        /// with its strata so repainting covers it.
        /// </summary>
        private static MeshRenderer FlatCanyonRock(
            Transform holder, string name, FinalAscentShoreFlat.CavePart part, Material stone,
            FlatCaveBuilt walls, bool collide, bool shade)
        {
            MeshRenderer r = FlatCaveMesh(holder, name, part, stone, true, out int[] strata, collide);
            if (r == null) return null;
            r.shadowCastingMode = shade ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            if (walls != null)
            {
                walls.Walls.Add(r);
                walls.Strata.Add(strata);
            }
            return r;
        }

        /// <summary>
        /// Builds each pillar as a near mesh with a collider and a far twin without one, both
        /// without shadows, under a LODGroup at the pillar's mid-height. Size is the larger of
        /// diameter and height: R0 6 and height 40 give 40, so detail gives way at 20 / (300 *
        /// 0.7002) ≈ 0.095 of screen height. Only pillars whose near mesh exists are recorded and
        /// counted.
        /// </summary>
        private static string FlatCanyonPillars(
            FinalAscentShoreFlat.Canyon c, Vector3 o, Transform holder, Material stone,
            FlatCaveBuilt walls, CanyonDecorBuilt built, ref uint print)
        {
            int pillars = 0, tris = 0;
            float zoom = Mathf.Tan(0.5f * 70f * Mathf.Deg2Rad);
            for (int i = 0; i < c.Pillars.Count; i++)
            {
                FinalAscentShoreFlat.CanyonPillar p = c.Pillars[i];
                string tag = (i + 1).ToString(CultureInfo.InvariantCulture);
                FinalAscentShoreFlat.CavePart detail = FinalAscentShoreFlat.CanyonPillarPart(c, p, false);
                FinalAscentShoreFlat.CavePart outer = FinalAscentShoreFlat.CanyonPillarPart(c, p, true);
                MeshRenderer near = FlatCanyonRock(
                    holder, "TFA_CanyonPillar" + tag, detail, stone, walls, true, false);
                MeshRenderer far = FlatCanyonRock(
                    holder, "TFA_CanyonPillarFar" + tag, outer, stone, walls, false, false);
                if (near == null) continue;
                if (far != null) FlatCanyonFarLook(far);
                float size = Mathf.Max(2f * p.R0, p.Height);
                GameObject lodHolder = new GameObject("TFA_CanyonPillarLod" + tag);
                lodHolder.transform.SetParent(holder, false);
                lodHolder.transform.SetPositionAndRotation(o + p.Foot + Vector3.up * (0.5f * p.Height), Quaternion.identity);
                LODGroup group = lodHolder.AddComponent<LODGroup>();
                group.fadeMode = LODFadeMode.None;
                group.localReferencePoint = Vector3.zero;
                group.size = size;
                group.SetLODs(far != null
                    ? (new[] { new LOD(0.5f * size / (300f * zoom), new Renderer[] { near }),
                               new LOD(0.5f * size / (FlatCanyonLodFar * zoom), new Renderer[] { far }) })
                    : (new[] { new LOD(0.5f * size / (FlatCanyonLodFar * zoom), new Renderer[] { near }) }));
                // Pillar feet are stored in world space, offset by the origin.
                built.Pillars.Add(o + p.Foot);
                tris += detail.T.Count / 3;
                pillars++;
                print = Print(print, "TFA_CanyonPillar" + tag, detail.V.Count, p.Foot, p.Height);
            }
            built.RockTris += tris;
            return string.Format(CultureInfo.InvariantCulture,
                "{0} pillar(s) with far twins, {1} tris", pillars, tris);
        }

        /// <summary>
        /// For each bell, the pocket (xyz offset by the origin, w unchanged) is added to the air
        /// record and the decor record before the hood is built. The pocket therefore stays even if
        /// the hood mesh fails. Hoods cast shadows only when Y0 lies above LipY - 40. The summary
        /// lists every pocket's w joined by "/", such as "3/4.5".
        /// </summary>
        private static string FlatCanyonBells(
            FinalAscentShoreFlat.Canyon c, Vector3 o, Transform holder, Material stone,
            FlatCaveBuilt walls, CanyonDecorBuilt built, CanyonOxyBuilt oxy, ref uint print)
        {
            int hoods = 0;
            for (int i = 0; i < c.Bells.Count; i++)
            {
                FinalAscentShoreFlat.CanyonBell b = c.Bells[i];
                string tag = (i + 1).ToString(CultureInfo.InvariantCulture);
                Vector4 pocket = new Vector4(o.x + b.Pocket.x, o.y + b.Pocket.y, o.z + b.Pocket.z, b.Pocket.w);
                oxy.Pockets.Add(pocket);
                built.Bells.Add(pocket);
                FinalAscentShoreFlat.CavePart part = FinalAscentShoreFlat.CanyonBellPart(c, b);
                if (FlatCanyonRock(holder, "TFA_CanyonBell" + tag, part, stone, walls, true, b.Y0 > c.LipY - 40f) != null)
                {
                    hoods++;
                    built.RockTris += part.T.Count / 3;
                }
                FlatPocketSurface(holder, "TFA_CanyonBellPocket" + tag,
                                  new Vector3(pocket.x, pocket.y, pocket.z), pocket.w);
                print = Print(print, "TFA_CanyonBell" + tag, b.C, b.Inner, b.Pocket);
            }
            return string.Format(CultureInfo.InvariantCulture,
                "{0} air bell hood(s), {1} bell pocket(s) (radius {2})", hoods, c.Bells.Count,
                string.Join("/", c.Bells.ConvertAll(b => b.Pocket.w.ToString("0.##", CultureInfo.InvariantCulture))));
        }
    }
}
