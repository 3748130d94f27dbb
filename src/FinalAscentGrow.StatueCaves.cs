/*
 * Moves the amulet statue spawner onto a flattened shore segment and builds that segment's dive
 * caves: wall and sand meshes, glow, lights, air-pocket discs, loot and landing rules.
 * FlatStatueAndCaves runs the statue step and then the cave step through FlatStep. It threads one
 * running print hash through both and records what they build in a FlatCaveBuilt kept under the
 * place index. FlatCaveAheadOf can precompute every cave's surface and glow in parallel, and
 * FlatCaves uses that set only when its length matches the layout's cave count. Otherwise
 * FlatCaves computes each cave on the spot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Peak;
using UnityEngine;
using UnityEngine.Rendering;
using Zorro.Core;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        private static string FlatStatueAndCaves(ChainInstance place, FinalAscentShoreFlat.Layout plan, Vector3 o, Transform segment, Material sand, Material stone, List<Transform> sands, List<PropSpawner> plateau, ref uint print)
        {
            // The record is stored before either step runs, so whatever the steps fill in can be
            // found by place index.
            FlatCaveBuilt built = new FlatCaveBuilt();
            FlatCaveKept[place.Index] = built;
            // A ref parameter cannot be captured by the lambdas below, so the hash goes through a
            // local and is copied back afterwards.
            uint running = print;
            // The statue step goes first, and the hash is chained through both steps, so swapping
            // them would change the final print value.
            string statueNote = FlatStep(place, "amulet statue", () => FlatStatue(place, plan, o, segment, plateau, built, ref running));
            string caveNote = FlatStep(place, "dive caves", () => FlatCaves(place, plan, o, segment, sand, stone, sands, plateau, built, ref running));
            print = running;
            return statueNote + "; " + caveNote + "; " + FinalAscentShoreFlat.CaveSummary(plan);
        }

        private static string FlatStatue(ChainInstance place, FinalAscentShoreFlat.Layout plan, Vector3 o, Transform segment, List<PropSpawner> plateau, FlatCaveBuilt built, ref uint print)
        {
            // If the spawner is missing, the step returns only a note and built.Statue stays null.
            Transform found = ShoreFind(segment, FlatStatuePath);
            PropSpawner_AmuletStatues statue = found != null ? found.GetComponent<PropSpawner_AmuletStatues>() : null;
            if (statue == null)
            {
                return "no amulet statue spawner - the statue stays at the cliff";
            }
            built.Statue = statue;
            PropSpawner spawner = statue;
            CultureInfo invariant = CultureInfo.InvariantCulture;

            // The spawner is lifted to 40.5 above the segment origin at the planned x/z, and the
            // 80-unit ray set below reaches well past that height. The move is the rounded
            // difference from the current position.
            Vector3 target = o + new Vector3(plan.Statue.x, 40.5f, plan.Statue.y);
            Move(place, statue.transform, NadirRound16(target - statue.transform.position), false);
            // A 90° turn about x points the transform's forward axis straight down.
            statue.transform.rotation = Quaternion.Euler(90f, 0f, 0f);

            // The old settings are captured before they are overwritten so that the report can
            // show them.
            string was = string.Format(invariant, "area {0:0.#}x{1:0.#}, ray {2:0} (near cut {3:0.##}), layer {4}",
                spawner.area.x, spawner.area.y, spawner.rayLength, spawner.rayNearCutoff, spawner.layerType);
            // The settings become a 1x1 area with no direction offset, an 80-unit ray, no near
            // cutoff, terrain only, raycast placement, chance 1 and no random spawns.
            spawner.area = new Vector2(1f, 1f);
            spawner.rayDirectionOffset = Vector3.zero;
            spawner.rayLength = 80f;
            spawner.rayNearCutoff = 0f;
            spawner.layerType = HelperFunctions.LayerType.Terrain;
            spawner.raycastPosition = true;
            spawner.chanceToUseSpawner = 1f;
            spawner.randomSpawns = false;
            spawner.constraints = spawner.constraints ?? new List<PropSpawnerConstraint>();

            // This collects names for the report only. Removal is decided separately by RestDrops
            // in the RemoveAll below.
            List<string> dropped = new List<string>();
            foreach (PropSpawnerConstraint constraint in spawner.constraints)
            {
                if (constraint is PSC_RequiredMaterial required)
                {
                    dropped.Add("PSC_RequiredMaterial [" + string.Join(", ", Array.ConvertAll(required.RequiredMaterial ?? new Material[0], m => m != null ? m.name : "null")) + "]");
                }
                else if (constraint != null && !(constraint is PSC_Height) && RestDrops(constraint))
                {
                    dropped.Add(constraint.GetType().Name);
                }
            }
            // Null constraints are cleared along with those RestDrops selects.
            spawner.constraints.RemoveAll(c => c == null || RestDrops(c));
            // Null post-constraints and every PSCP_LateConstraintCheck are removed, and the count
            // is kept for the report. A missing list counts as zero.
            int lateChecks = spawner.postConstraints != null
                ? spawner.postConstraints.RemoveAll(p => p == null || p is PSCP_LateConstraintCheck)
                : 0;
            if (lateChecks > 0)
            {
                dropped.Add("post PSCP_LateConstraintCheck x" + lateChecks.ToString(invariant));
            }
            // No lower limit is passed, and the upper limit works out to o.y + 6.25.
            Window(statue, float.NegativeInfinity, o.y + 0.5f + 6.25f - 0.5f);

            List<string> rules = new List<string>();
            foreach (PropSpawnerConstraint constraint in spawner.constraints)
            {
                // The angle window is widened: the minimum becomes -1 and the maximum is raised to
                // at least 25. For example, 10..20 becomes -1..25, while 10..40 becomes -1..40.
                if (constraint is PSC_Normal normal)
                {
                    rules.Add(string.Format(invariant, "PSC_Normal {0:0.#}..{1:0.#} -> -1..{2:0.#}", normal.minAngle, normal.maxAngle, Mathf.Max(normal.maxAngle, 25f)));
                    normal.minAngle = -1f;
                    normal.maxAngle = Mathf.Max(normal.maxAngle, 25f);
                }
                else if (constraint != null && !(constraint is PSC_Height))
                {
                    rules.Add(constraint.GetType().Name + (constraint.mute ? " (muted)" : ""));
                }
            }
            // This lists the modifiers and post-constraints as they stand, for the report. A null
            // list is treated as empty.
            foreach (PropSpawnerMod mod in spawner.modifiers ?? new List<PropSpawnerMod>())
            {
                if (mod is PSM_NormalOffset offset)
                {
                    string additives = offset.useAngleBasedAdditives
                        ? string.Format(invariant, " +up {0:0.##} side {1:0.##} down {2:0.##}", offset.angleBasedAdditiveUp, offset.angleBasedAdditiveSide, offset.angleBasedAdditiveDown)
                        : "";
                    rules.Add(string.Format(invariant, "PSM_NormalOffset {0:0.##}..{1:0.##}{2}", offset.minOffset, offset.maxOffset, additives));
                }
                else
                {
                    rules.Add(mod != null ? mod.GetType().Name : "null");
                }
            }
            foreach (PropSpawnerConstraintPost post in spawner.postConstraints ?? new List<PropSpawnerConstraintPost>())
            {
                rules.Add("post " + (post != null ? post.GetType().Name : "null"));
            }

            // The centre is taken at y 0 in segment space, and each plateau tile gets a keep
            // circle of radius 6 around the statue.
            Vector3 keepCentre = o + new Vector3(plan.Statue.x, 0f, plan.Statue.y);
            foreach (PropSpawner tile in plateau)
            {
                FlatKeepCircle(tile, keepCentre, 6f);
            }
            print = Print(new object[] { print, "statue", plan.Statue.x, plan.Statue.y });

            return string.Format(invariant,
                "amulet statue spawner re-aimed down at x {0:0.#} z {1:0} (ground {2:0.##}, low tide {3:0.##}); was {4}; material swap {5} (replace {6}); dropped: {7}; rules: {8}; {9}",
                new object[]
                {
                    plan.Statue.x,
                    plan.Statue.y,
                    FinalAscentShoreFlat.Height(plan, plan.Statue.x, plan.Statue.y),
                    6.75f,
                    was,
                    statue.ReplaceMaterial ? "on" : "off",
                    statue.replaceThis != null ? "'" + statue.replaceThis.name + "'" : "all slots",
                    dropped.Count > 0 ? string.Join(", ", dropped) : "none",
                    rules.Count > 0 ? string.Join(", ", rules) : "none",
                    FlatStatueGround(statue.transform.position)
                });
        }

        private static string FlatStatueGround(Vector3 from)
        {
            // The statue was just moved, so transforms are synced first; otherwise the raycast
            // would test stale collider positions.
            Physics.SyncTransforms();
            // The ray matches the spawner's 80-unit downward ray, hits only the Terrain layer and
            // ignores triggers.
            if (!Physics.Raycast(from, Vector3.down, out RaycastHit hit, 80f, 1 << FinalAscentGapFill.TerrainLayer, QueryTriggerInteraction.Ignore))
            {
                return "ray meets no Terrain collider";
            }
            MeshRenderer renderer = hit.transform.GetComponentInChildren<MeshRenderer>();
            return string.Format(CultureInfo.InvariantCulture, "ray meets '{0}' at y {1:0.##} (material '{2}')",
                hit.collider.name, hit.point.y,
                renderer != null && renderer.sharedMaterial != null ? renderer.sharedMaterial.name : "-");
        }

        /// <summary>
        /// The cells gathered from all caves are deduplicated in one set, so overlapping caves mark
        /// a grid cell only once.
        /// </summary>
        private static bool[,] FlatCaveHoles(FinalAscentShoreFlat.Layout plan, FinalAscentExitLip.Field f)
        {
            bool[,] holes = new bool[f.Shape.Nx, f.Shape.Nz];
            HashSet<long> cells = new HashSet<long>();
            foreach (FinalAscentShoreFlat.Cave cave in plan.Caves)
            {
                FinalAscentShoreFlat.CaveHoles(cave, f, cells);
            }
            foreach (long cell in cells)
            {
                // Each key packs x in the high 32 bits and z in the low 32 bits. For example, cell
                // (3, 5) is 3<<32 | 5.
                holes[(int)(cell >> 32), (int)(uint)cell] = true;
            }
            return holes;
        }

        /// <summary>
        /// When no field is given the count is zero, so both arrays are empty.
        /// </summary>
        private static FlatCaveAhead FlatCaveAheadOf(FinalAscentShoreFlat.Layout plan, FinalAscentExitLip.Field f)
        {
            int count = f != null ? plan.Caves.Count : 0;
            FlatCaveAhead all = new FlatCaveAhead
            {
                Surfaces = new FinalAscentShoreFlat.CaveSurface[count],
                Glows = new FinalAscentShoreFlat.CaveGlow[count]
            };
            // Each iteration writes only its own slot k, and the glow uses the surface computed in
            // the same iteration.
            Parallel.For(0, count, k =>
            {
                all.Surfaces[k] = FinalAscentShoreFlat.CaveSurfaceOf(plan.Caves[k], f);
                all.Glows[k] = FinalAscentShoreFlat.CaveGlowOf(plan.Caves[k], all.Surfaces[k]);
            });
            return all;
        }

        private static string FlatCaves(ChainInstance place, FinalAscentShoreFlat.Layout plan, Vector3 o, Transform segment, Material sand, Material stone, List<Transform> sands, List<PropSpawner> plateau, FlatCaveBuilt built, ref uint print)
        {
            // Old air pockets for this place are cleared first, so stale pockets do not survive
            // the early returns below.
            FinalAscentFlood.ClearAirPockets(place.Index);
            if (plan.Caves.Count == 0)
            {
                return "no dive caves";
            }
            if (!FlatFields.TryGetValue(place.Index, out FinalAscentExitLip.Field field) || field == null)
            {
                return "no field kept - no dive caves";
            }
            CultureInfo invariant = CultureInfo.InvariantCulture;

            // The cave and floor holders sit at the segment origin o, so mesh vertices stay in
            // segment-local space.
            GameObject caves = new GameObject(FlatCaveName);
            caves.transform.SetParent(segment, false);
            caves.transform.SetPositionAndRotation(o, Quaternion.identity);
            caves.transform.SetAsLastSibling();
            built.Holder = caves.transform;

            GameObject floors = new GameObject(FlatCaveFloorName);
            floors.transform.SetParent(segment, false);
            floors.transform.SetPositionAndRotation(o, Quaternion.identity);
            floors.transform.SetAsLastSibling();
            // The floor holder joins the caller's sands list, so the caves' sand floors are
            // handled like the other sand transforms.
            sands.Add(floors.transform);
            built.Floors = floors.transform;

            // The loot holder keeps a local zero position; loot is placed by world position later.
            GameObject loot = new GameObject(FlatCaveLootName);
            loot.transform.SetParent(segment, false);
            loot.transform.SetAsLastSibling();

            PropSpawner source = RestLuggageOf(segment);
            MapHandler map = Singleton<MapHandler>.Instance;
            // The bag prop comes from the first of these to succeed: a LuggageSmall under the
            // segment, then under the map, then any plain bag under the segment, then under the
            // map.
            GameObject bag = FlatBag(segment, "LuggageSmall")
                ?? (map != null ? FlatBag(map.transform, "LuggageSmall") : null)
                ?? FlatPlainBag(segment)
                ?? (map != null ? FlatPlainBag(map.transform) : null);
            GameObject ancient = FlatAncient(segment) ?? (map != null ? FlatAncient(map.transform) : null);

            List<string> notes = new List<string>();
            List<Vector4> pockets = new List<Vector4>();
            foreach (FinalAscentShoreFlat.Cave cave in plan.Caves)
            {
                foreach (Vector4 pocket in cave.Pockets)
                {
                    // Pocket centres are shifted into world space by o, and w, the radius, is kept
                    // unchanged.
                    pockets.Add(new Vector4(o.x + pocket.x, o.y + pocket.y, o.z + pocket.z, pocket.w));
                }
            }
            FinalAscentFlood.SetAirPockets(place.Index, pockets);

            int bagTiles = 0;
            int lights = 0;
            int pearls = 0;
            // The precomputed set is used only if it covers exactly this layout's cave count.
            FlatCaveAhead ahead = FlatCavesReady != null && FlatCavesReady.Surfaces.Length == plan.Caves.Count ? FlatCavesReady : null;
            List<MeshFilter> filters = new List<MeshFilter>();
            for (int v = 0; v < plan.Caves.Count; v++)
            {
                FinalAscentShoreFlat.Cave cave = plan.Caves[v];
                string id = (v + 1).ToString(invariant);
                FinalAscentShoreFlat.CaveSurface surface = ahead != null ? ahead.Surfaces[v] : FinalAscentShoreFlat.CaveSurfaceOf(cave, field);
                filters.Clear();
                // Both meshes are built with collide set to false; their colliders come from
                // FlatCanyonColliders over the collected filters. The wall is two-sided and
                // returns its strata.
                MeshRenderer wall = FlatCaveMesh(caves.transform, "TFA_CaveWall" + id, surface.Wall, stone, true, out int[] strata, false);
                MeshRenderer floor = FlatCaveMesh(floors.transform, "TFA_CaveFloor" + id, surface.Floor, sand, false, out _, false);
                foreach (MeshRenderer renderer in new[] { wall, floor })
                {
                    if (renderer != null)
                    {
                        MeshFilter filter = renderer.GetComponent<MeshFilter>();
                        filters.Add(filter);
                        // Mesh instance ids are recorded in FlatCaveMeshes.
                        FlatCaveMeshes.Add(filter.sharedMesh.GetInstanceID());
                    }
                }
                FlatCanyonColliders(filters);
                if (wall != null)
                {
                    built.Walls.Add(wall);
                    built.Strata.Add(strata);
                }
                FinalAscentShoreFlat.CaveGlow glow = ahead != null ? ahead.Glows[v] : FinalAscentShoreFlat.CaveGlowOf(cave, surface);
                string glowNote = FlatCaveGlowMesh(caves.transform, "TFA_CaveGlow" + id, glow);
                int cucumbers = FinalAscentShoreFlat.CaveCucumbers(plan, cave, surface);
                lights += FlatChamberLight(caves.transform, o + cave.Chamber.C, cave.Chamber.RH) ? 1 : 0;
                bagTiles += FlatCaveLoot(place, plan, cave, v, o, loot.transform, source, bag, ancient, id, ref print, ref pearls);
                for (int k = 0; k < cave.Pockets.Count; k++)
                {
                    Vector4 pocket = cave.Pockets[k];
                    // The first pocket of each cave is drawn with a fixed radius of 2.6, and later
                    // pockets use their own w.
                    FlatPocketSurface(caves.transform, "TFA_CavePocket" + id + "_" + k.ToString(invariant), o + (Vector3)pocket, k == 0 ? 2.6f : pocket.w);
                }
                notes.Add(string.Format(invariant,
                    "cave {0}: {1} wall ({2} strata) and {3} sand triangles, {4} hole cells, {5} rim rocks, glow {6}, {7} sea cucumbers",
                    new object[]
                    {
                        id, surface.Wall.T.Count / 3, strata != null ? strata.Length : 0, surface.Floor.T.Count / 3,
                        surface.Holes.Count, cave.Rocks.Count, glowNote, cucumbers
                    }));
                print = Print(new object[] { print, "cave", cave.X, cave.Z, surface.Holes.Count });
            }

            // Landing rules go onto the plateau tiles only after every cave is built.
            int kept = FlatCaveKeep(plan, o, plateau);
            return string.Format(invariant,
                "{0}; {1} grotto bag tile(s) ('{2}' and '{3}' from '{4}'), {8} cave pearl spot(s), {5} grotto light(s), {6} air pocket(s), landing rule on {7} tile(s)",
                new object[]
                {
                    string.Join(", ", notes),
                    bagTiles,
                    bag != null ? bag.name : "own list",
                    ancient != null ? ancient.name : "own list",
                    source != null ? FinalAscentNames.Plain(source.name) : "-",
                    lights,
                    pockets.Count,
                    kept,
                    pearls
                });
        }

        /// <summary>
        /// Draws a flat, fading disc that marks an air pocket. It uses one shared material cloned
        /// from the beam material, which is rebuilt only when the beam source changes.
        /// </summary>
        private static void FlatPocketSurface(Transform holder, string name, Vector3 centre, float radius)
        {
            Material beam = RestBeamMaterial();
            if (beam == null)
            {
                return;
            }
            if (_flatCavePocket == null || _flatCavePocketFrom != beam)
            {
                _flatCavePocket = new Material(beam) { name = "TFA_CavePocket", renderQueue = FlatCaveBeamQueue };
                _flatCavePocketFrom = beam;
                FlatGlowStrength(_flatCavePocket, 1f);
            }

            // The disc has a centre vertex plus 4 rings of 32 vertices, 129 in all, each ring at
            // radius·ring/4.
            List<Vector3> vertices = new List<Vector3> { Vector3.zero };
            List<Color> colors = new List<Color> { new Color(FlatPocketTint.r, FlatPocketTint.g, FlatPocketTint.b, 0.08f) };
            List<int> triangles = new List<int>();
            for (int ring = 1; ring <= 4; ring++)
            {
                float t = ring / 4f;
                // Alpha grows outward and drops to zero on the rim: the centre is 0.08, rings 1 to
                // 3 are about 0.089, 0.115 and 0.159, and ring 4 is 0.
                float alpha = ring == 4 ? 0f : Mathf.Lerp(0.08f, 0.22f, t * t);
                for (int i = 0; i < 32; i++)
                {
                    float angle = 6.2832f * i / 32f;
                    vertices.Add(new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (radius * t));
                    colors.Add(new Color(FlatPocketTint.r, FlatPocketTint.g, FlatPocketTint.b, alpha));
                }
            }
            // The fan links the centre to ring 1 with 32 triangles.
            for (int i = 0; i < 32; i++)
            {
                triangles.AddRange(new[] { 0, 1 + (i + 1) % 32, 1 + i });
            }
            // Each pair of neighbouring rings is joined by 64 triangles; ring r starts at index 1
            // + (r-1)·32.
            for (int ring = 1; ring < 4; ring++)
            {
                int inner = 1 + (ring - 1) * 32;
                int outer = 1 + ring * 32;
                for (int i = 0; i < 32; i++)
                {
                    int next = (i + 1) % 32;
                    triangles.AddRange(new[] { inner + i, inner + next, outer + next, inner + i, outer + next, outer + i });
                }
            }

            Mesh mesh = new Mesh { name = name };
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();

            // The piece is tagged DoNotBake and neither casts nor receives shadows.
            GameObject surface = new GameObject(name) { tag = "DoNotBake" };
            surface.transform.SetParent(holder, false);
            surface.transform.SetPositionAndRotation(centre, Quaternion.identity);
            surface.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = surface.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _flatCavePocket;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        /// <summary>
        /// Every non-null tile gets one cave keep constraint and one cave body post-constraint, all
        /// sharing the same cave data array. Returns the number of tiles changed.
        /// </summary>
        private static int FlatCaveKeep(FinalAscentShoreFlat.Layout plan, Vector3 o, IList<PropSpawner> tiles)
        {
            float[] caves = FinalAscentShoreFlat.CaveKeepData(plan);
            int count = 0;
            foreach (PropSpawner tile in tiles)
            {
                if (tile == null)
                {
                    continue;
                }
                tile.constraints = tile.constraints ?? new List<PropSpawnerConstraint>();
                // Earlier copies are removed first, so repeated builds do not stack the rules.
                tile.constraints.RemoveAll(c => c is FinalAscentFlatCaveKeep);
                tile.constraints.Add(new FinalAscentFlatCaveKeep { Origin = o, Caves = caves });
                tile.postConstraints = tile.postConstraints ?? new List<PropSpawnerConstraintPost>();
                tile.postConstraints.RemoveAll(c => c is FinalAscentFlatCaveBody);
                tile.postConstraints.Add(new FinalAscentFlatCaveBody { Origin = o, Caves = caves });
                count++;
            }
            return count;
        }

        /// <summary>
        /// Builds one cave mesh object on the Terrain layer. Returns null when there are no
        /// triangles or no material.
        /// </summary>
        private static MeshRenderer FlatCaveMesh(Transform holder, string name, FinalAscentShoreFlat.CavePart part, Material look, bool walls, out int[] strata, bool collide = true)
        {
            strata = null;
            if (part.T.Count == 0 || look == null)
            {
                return null;
            }
            // 32-bit indices let a cave part exceed 65535 vertices.
            Mesh mesh = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(part.V);
            mesh.SetNormals(part.N);
            mesh.SetUVs(0, part.U);
            // Colours are set only when there is one per vertex.
            if (part.C.Count == part.V.Count)
            {
                mesh.SetColors(part.C);
            }
            // With exactly one band per triangle, the triangles are split into submeshes by band,
            // clamped to 0..3. Only non-empty bands get a submesh, and strata maps each submesh to
            // its band. For example, bands {0,2,2,3} give strata [0,2,3], and submesh 1 holds the
            // two band-2 triangles.
            if (part.Band.Count * 3 == part.T.Count)
            {
                List<int>[] byBand = new List<int>[4];
                for (int t = 0; t < part.Band.Count; t++)
                {
                    int band = Mathf.Clamp(part.Band[t], 0, 3);
                    if (byBand[band] == null)
                    {
                        byBand[band] = new List<int>();
                    }
                    byBand[band].AddRange(new[] { part.T[3 * t], part.T[3 * t + 1], part.T[3 * t + 2] });
                }
                List<int> used = new List<int>();
                for (int band = 0; band < byBand.Length; band++)
                {
                    if (byBand[band] != null && byBand[band].Count > 0)
                    {
                        used.Add(band);
                    }
                }
                strata = used.ToArray();
                mesh.subMeshCount = strata.Length;
                for (int s = 0; s < strata.Length; s++)
                {
                    mesh.SetTriangles(byBand[strata[s]], s);
                }
            }
            else
            {
                // Without a band per triangle there is one submesh and strata stays null.
                mesh.SetTriangles(part.T, 0);
            }
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            // Passing false keeps the mesh readable on the CPU, which a MeshCollider built from it
            // needs.
            mesh.UploadMeshData(false);

            GameObject piece = new GameObject(name) { layer = FinalAscentGapFill.TerrainLayer };
            piece.transform.SetParent(holder, false);
            piece.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = piece.AddComponent<MeshRenderer>();
            // Every submesh gets the same material, with at least one slot.
            Material[] materials = new Material[Mathf.Max(1, mesh.subMeshCount)];
            for (int i = 0; i < materials.Length; i++)
            {
                materials[i] = look;
            }
            renderer.sharedMaterials = materials;
            // Walls cast two-sided shadows; floors cast normal ones.
            renderer.shadowCastingMode = walls ? ShadowCastingMode.TwoSided : ShadowCastingMode.On;
            if (collide)
            {
                piece.AddComponent<MeshCollider>().sharedMesh = mesh;
            }
            return renderer;
        }

        /// <summary>
        /// Places an optional pearl and up to two loot spawners in one cave. Returns the number of
        /// spawners placed; pearls are added through the ref counter.
        /// </summary>
        private static int FlatCaveLoot(ChainInstance place, FinalAscentShoreFlat.Layout plan, FinalAscentShoreFlat.Cave c, int index, Vector3 o, Transform holder, PropSpawner source, GameObject bag, GameObject ancient, string id, ref uint print, ref int pearls)
        {
            if (FinalAscentShoreFlat.CavePearlAt(place.Index, index))
            {
                GameObject pearl = new GameObject("TFA_CavePearl" + id);
                pearl.transform.SetParent(holder, false);
                pearl.transform.SetPositionAndRotation(NadirRound16(FlatCavePearlGround(c, o) + Vector3.up * 0.12f), Quaternion.identity);
                FinalAscentSeaFindLoot find = pearl.AddComponent<FinalAscentSeaFindLoot>();
                find.Kind = "TFA_GiantClam";
                find.Pearl = true;
                pearls++;
            }
            // With no source spawner, no bags are placed, but a pearl may already be in place.
            if (source == null)
            {
                return 0;
            }
            // The facing is taken flat from the chamber centre toward the first bag spot, so the
            // cave is expected to have at least one bag spot here.
            Vector3 facing = c.Bags[0] - c.Chamber.C;
            facing = new Vector3(facing.x, 0f, facing.z);
            int count = 0;
            for (int d = 0; d < c.Bags.Count && d < 2; d++)
            {
                Vector3 spot = o + c.Bags[d];
                PropSpawner supply = RestSupply(place, source, holder, spot, facing, "cave" + id + (d == 0 ? "a" : "b"), 0.6f);
                if (supply == null)
                {
                    continue;
                }
                // Each spawner is set 1.2 above its bag spot. Its constraints are replaced by a
                // single FinalAscentRestBand, and its post-constraints are cleared.
                Vector3 at = NadirRound16(spot + Vector3.up * 1.2f);
                Move(place, supply.transform, at - supply.transform.position, false);
                supply.rayLength = GardenPitch;
                supply.constraints = new List<PropSpawnerConstraint> { new FinalAscentRestBand { Low = -1.75f, High = -0.65000004f } };
                supply.postConstraints = new List<PropSpawnerConstraintPost>();
                // The first spot gets the small bag and the second gets the cursed one. If the
                // prop is null, the spawner keeps its own list.
                GameObject prop = d == 0 ? bag : ancient;
                if (prop != null)
                {
                    supply.overrideProps = false;
                    supply.props = new[] { prop };
                }
                print = Print(new object[] { print, supply.name, at - o });
                count++;
            }
            return count;
        }

        /// <summary>
        /// Finds the floor height under the cave's pearl spot and returns the spot at that height,
        /// in world space.
        /// </summary>
        private static Vector3 FlatCavePearlGround(FinalAscentShoreFlat.Cave c, Vector3 o)
        {
            Vector3 spot = o + c.PearlSpot;
            Physics.SyncTransforms();
            // The ray runs from 1.2 above the spot to 1.2 below it. A hit counts only if it lies
            // within 0.8 of the planned height.
            if (Physics.Raycast(spot + Vector3.up * 1.2f, Vector3.down, out RaycastHit hit, 2.4f, 1 << FinalAscentGapFill.TerrainLayer, QueryTriggerInteraction.Ignore)
                && Mathf.Abs(hit.point.y - spot.y) < 0.8f)
            {
                return new Vector3(spot.x, hit.point.y, spot.z);
            }
            // The fallback bisects the cave field over ±0.6 around the planned height, in layout
            // space. Heights where the field is positive are moved past as lying below, and 12
            // halvings narrow the 1.2 range to about 0.0003.
            float low = c.PearlSpot.y - 0.6f;
            float high = c.PearlSpot.y + 0.6f;
            for (int i = 0; i < 12; i++)
            {
                float mid = 0.5f * (low + high);
                if (FinalAscentShoreFlat.CaveField(c, c.PearlSpot.x, mid, c.PearlSpot.z) > 0f)
                {
                    low = mid;
                }
                else
                {
                    high = mid;
                }
            }
            return new Vector3(spot.x, o.y + high, spot.z);
        }

        /// <summary>
        /// Returns the first ordinary luggage prop among all spawners under the transform,
        /// including inactive ones. Respawn chests, cursed luggage and the Big, Epic and Clown bags
        /// are skipped.
        /// </summary>
        private static GameObject FlatPlainBag(Transform under)
        {
            foreach (PropSpawner spawner in under.GetComponentsInChildren<PropSpawner>(true))
            {
                // A spawner's override list replaces its props when that list is enabled and
                // present.
                GameObject[] props = spawner.overrideProps && spawner.overridePropsList != null ? spawner.overridePropsList.gameObjects : spawner.props;
                if (props == null)
                {
                    props = new GameObject[0];
                }
                foreach (GameObject prop in props)
                {
                    Luggage luggage = prop != null ? prop.GetComponentInChildren<Luggage>(true) : null;
                    if (luggage == null || luggage is RespawnChest || luggage is LuggageCursed)
                    {
                        continue;
                    }
                    string plain = FinalAscentNames.Plain(prop.name);
                    if (plain != "LuggageBig" && plain != "LuggageEpic" && plain != "LuggageClown")
                    {
                        return prop;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first prop, across all spawners under the transform including inactive ones,
        /// that carries a LuggageCursed.
        /// </summary>
        private static GameObject FlatAncient(Transform under)
        {
            foreach (PropSpawner spawner in under.GetComponentsInChildren<PropSpawner>(true))
            {
                GameObject[] props = spawner.overrideProps && spawner.overridePropsList != null ? spawner.overridePropsList.gameObjects : spawner.props;
                if (props == null)
                {
                    props = new GameObject[0];
                }
                foreach (GameObject prop in props)
                {
                    if (prop != null && prop.GetComponentInChildren<LuggageCursed>(true) != null)
                    {
                        return prop;
                    }
                }
            }
            return null;
        }
    }
}
