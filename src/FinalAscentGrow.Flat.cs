/*
 * Builds a flat shore in two passes. GrowShoreFlat runs at build time: it lowers the cliff, clears
 * the arrival front, samples the height field and lays ground chunks, marches the canyon in
 * parallel if one is planned, then runs the island, rest, statue, canyon, sea floor, paint and
 * own-ground steps in that order, and stores a FlatBuilt record in FlatKept under the slot index.
 * AfterGenerationShoreFlat reads that record back, but only for the same place instance. It then
 * adds landmarks, decor, sea floor scenery, caves, wreck, bridges and canyon work, and on the host
 * runs the ray probe. Each stage's time goes into the shared FlatTimes list through FlatMark.
 * Ground meshes made here are collected in FlatBedMeshes, and FlatForgetMeshes, registered as
 * ForgetFlatMeshes, destroys them later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    /// <summary>
    /// The Flat Shore build: the rest island, the cleared arrival front, the field scenery,
    /// the wreck, the bridges and the host's calibration probe.
    /// </summary>
    internal static partial class FinalAscentGrow
    {
        /// <summary>
        /// The Flat Shore build: the cliff moved down and back, the arrival front cleared, the field's
        /// ground laid on the terrain layer, then the canyon, the island tiles, the rest, the statue and
        /// caves, the canyon's air and decor, the sea floor and the paint, each as one step; the build
        /// is kept for after generation.
        /// </summary>
        private static void GrowShoreFlat(ChainInstance place)
        {
            // The layout can be null. That case is caught by the check below, together with the
            // other required parts.
            var plan = FinalAscentShoreFlat.LayoutFor(place);
            Transform root = place.Root.transform;
            Transform segment = FinalAscentBuilder.DeepFindPublic(root, ShoreSegmentName);
            Transform terrain = place.Terrain != null ? place.Terrain.transform : null;
            Transform camp = place.Campfire != null ? place.Campfire.transform : null;
            // The ground is the terrain's own child on the terrain layer.
            Transform ground = null;
            // The loop condition also guards a null terrain. If several children are on the
            // terrain layer, the last one wins, because each match overwrites ground.
            for (int c = 0; terrain != null && c < terrain.childCount; c++)
                if (terrain.GetChild(c).gameObject.layer == TerrainLayer) ground = terrain.GetChild(c);
            // All four parts are needed. If any is missing, the method logs which are present and
            // returns before the try. Nothing is changed, FlatTimes is not cleared and
            // FlatBuildEnd does not run.
            if (plan == null || segment == null || camp == null || ground == null)
            {
                Plugin.Log.LogError(Tag + " Grow Shore slot " + (place.Index + 1) + ": flat parts missing (plan " + (plan != null)
                    + ", segment " + (segment != null) + ", camp " + (camp != null) + ", ground " + (ground != null) + ") - left as built.");
                return;
            }
            // Registers the destroyer for the ground meshes that FlatGround records, so they can
            // be freed when the run ends.
            ForgetFlatMeshes = FlatForgetMeshes;
            // Cleared so the closing "build ms" line lists only this build's stages, not entries
            // left from an earlier build or after-generation pass.
            FlatTimes.Clear();
            // The slot is shown 1-based and the percent padded to three digits: index 0 at percent
            // 7 gives "slot 1 p007".
            string say = Tag + " Grow Shore slot " + (place.Index + 1) + " p" + place.Percent.ToString("000") + ": flat ";
            try
            {
                Vector3 o = root.position;
                Transform bottom = FinalAscentBuilder.DeepFindPublic(root, "WallBottom");
                Transform top = FinalAscentBuilder.DeepFindPublic(root, "WallTop");
                Material sand = FinalAscentGapFill.GroundMaterial(ground.gameObject, TerrainLayer);
                MeshRenderer chunk = bottom != null ? bottom.GetComponentInChildren<MeshRenderer>(true) : null;
                // Stone comes from the first renderer under WallBottom. Without one it falls back
                // to the sand material, so the canyon step always gets a material.
                Material stone = chunk != null ? chunk.sharedMaterial : sand;
                var sands = new List<Transform>();
                var rocks = new List<Transform>();
                // A running print value seeded from the percent and the grow depth. The field,
                // canyon and later steps fold their own values into it, and it is logged at the
                // end with LogPrint.
                uint print = Print("flat", place.Percent, place.Grow.z);
                // The segment's spawners where they stand, and the plateau's among them.
                var before = new Dictionary<PropSpawner, Vector3>();
                var plateau = new List<PropSpawner>();
                // Positions are taken before any step runs. FlatDropFront later quiets only
                // spawners still at these positions, so any spawner that the cliff step moved
                // keeps spawning. The plateau list is picked by the immediate parent's name.
                foreach (PropSpawner spawner in segment.GetComponentsInChildren<PropSpawner>(true))
                {
                    before[spawner] = spawner.transform.position;
                    string group = spawner.transform.parent.name;
                    if (group == "PlateauProps" || group == "PlateauRocks") plateau.Add(spawner);
                }
                // The wash height, 13 above the root. It goes to the cliff's squash map and to the
                // island tile dressing.
                float wash = o.y + 13f;
                Plugin.Log.LogInfo(say + "cliff: " + FlatStep(place, "cliff", () =>
                {
                    List<MeshFilter> bottomChunks = bottom != null ? ShoreChunks(bottom) : new List<MeshFilter>();
                    List<MeshFilter> topChunks = top != null ? ShoreChunks(top) : new List<MeshFilter>();
                    // A negative drop moves the cliff down. The squash map carries the plan's
                    // shift as the run, which is how the cliff also moves back.
                    ShoreLower(place, place.Percent, -FinalAscentShoreFlat.CliffDrop, segment, camp, bottomChunks, topChunks, null, 0,
                        new List<ShoreJob>(), TileCountOf(place), new ShoreSquashMap { F = FinalAscentShoreFlat.Cliff, Run = plan.Shift, Wall = bottom != null ? bottom.parent : null, Wash = wash });
                    return "moved down " + FinalAscentShoreFlat.CliffDrop.ToString("0.##", Inv) + " and back " + plan.Shift.ToString("0.##", Inv);
                }) + ".");
                // Must run after the cliff step and before the field. The ground it empties and
                // deactivates is the old beach, and the new field ground is laid afterwards.
                Plugin.Log.LogInfo(say + "front: " + FlatStep(place, "front", () => FlatDropFront(place, root, ground, before)) + ".");
                // Both variables are assigned inside the field step's lambda, so the canyon step
                // and the checks after it can read them. They stay null if that step never sets
                // them.
                FinalAscentExitLip.Field f = null;
                FlatCanyonMarch march = null;
                Plugin.Log.LogInfo(say + "field: " + FlatStep(place, "field", () =>
                {
                    // The grid starts at x -200 with 100 columns. Its rows run from FrontZ to
                    // FieldEnd in Cell steps, rounded up: a 205 span with a Cell of 2 gives 103
                    // rows. Inside always returns true, so the profile itself excludes no cell.
                    f = FinalAscentExitLip.Sample(new FinalAscentExitLip.Profile
                    {
                        X0 = -200f, Z0 = FinalAscentShoreFlat.FrontZ, Nx = 100,
                        Nz = Mathf.CeilToInt((plan.FieldEnd - FinalAscentShoreFlat.FrontZ) / FinalAscentExitLip.Cell),
                        Height = (x, z) => FinalAscentShoreFlat.Height(plan, x, z), Inside = (x, z) => true
                    });
                    // Kept per slot for other code. AfterGenerationShoreFlat removes it again.
                    FlatFields[place.Index] = f;
                    FlatCavesReady = FlatCaveAheadOf(plan, f);
                    if (plan.Canyon != null)
                    {
                        var watch = Stopwatch.StartNew();
                        // Fine is allocated at the field's full size. Hole comes from the canyon's
                        // carve over the sampled field, and the regions are derived from those
                        // holes.
                        march = new FlatCanyonMarch { Hole = FinalAscentShoreFlat.CanyonHoles(plan, f), Fine = new bool[f.Shape.Nx, f.Shape.Nz] };
                        march.Regions = FinalAscentShoreFlat.CanyonRegionsOf(plan, f, march.Hole);
                        march.Pieces = new FinalAscentShoreFlat.CanyonPiece[march.Regions.Count];
                        march.Far = new FinalAscentShoreFlat.CanyonPiece[march.Regions.Count];
                        // Each region marches on its own, as the canyon's self-test marches them; a tile, not a
                        // detail box, gets its coarser far twin.
                        System.Threading.Tasks.Parallel.For(0, march.Regions.Count, k =>
                        {
                            march.Pieces[k] = FinalAscentShoreFlat.CanyonPieceOf(plan, f, march.Hole, march.Regions[k]);
                            if (!march.Regions[k].Box)
                                march.Far[k] = FinalAscentShoreFlat.CanyonPieceOf(plan, f, march.Hole, FinalAscentShoreFlat.CanyonFarRegionOf(march.Regions[k]));
                        });
                        march.Ms = watch.ElapsedMilliseconds;
                        // Marks this slot as marched. AfterGenerationShoreFlat removes the mark
                        // when the root is finished.
                        FlatCanyonMarched.Add(place.Index);
                    }
                    print = Print(print, FinalAscentExitLip.Print(f));
                    // With a march, the canyon's hole cells are left out of the ground. Without
                    // one, hole is null and only the caves are cut.
                    return FlatGround(plan, f, march != null ? march.Hole : null, o, segment, sand, sands);
                }) + ".");
                if (march != null)
                {
                    Plugin.Log.LogInfo(say + "canyon: " + FlatStep(place, "canyon", () =>
                    {
                        // The canyon rock is added to rocks so the paint step hands it to wall
                        // painters. The floor object is not used here.
                        string laid = FlatCanyonLay(place, plan, march, o, segment, sand, stone, sands, ref print, out GameObject rock, out GameObject floor);
                        rocks.Add(rock.transform);
                        return laid + ", " + FlatGrowthStart(place, plan);
                    }) + ".");
                }
                Plugin.Log.LogInfo(say + "island tiles: " + FlatStep(place, "island tiles", () => FlatDressTiles(place, plan, o, segment, wash, plateau, ref print)) + ".");
                // The rest step runs only when the plan holds a rest island.
                if (plan.Rest != null)
                    Plugin.Log.LogInfo(say + "rest: " + FlatStep(place, "rest", () => FlatRest(place, plan, o, segment, sand, sands, plateau, ref print)) + ".");
                Plugin.Log.LogInfo(say + "statue and caves: " + FlatStep(place, "statue and caves", () => FlatStatueAndCaves(place, plan, o, segment, sand, stone, sands, plateau, ref print)) + ".");
                if (plan.Canyon != null)
                {
                    // Unlike the neighbouring steps, the canyon hooks' text is logged directly
                    // rather than through FlatStep.
                    Plugin.Log.LogInfo(say + "canyon hooks: " + FlatCanyonHooks(place, plan, o, segment, ref print) + ".");
                    Plugin.Log.LogInfo(say + "canyon decor: " + FlatStep(place, "canyon decor", () => FlatCanyonDecor(place, plan, o, segment, CanyonOxyOf(place.Index), ref print)) + ".");
                }
                // The sea floor parts are an iterator, and C# iterators cannot take ref
                // parameters. The print therefore travels in and out through this run object.
                var run = new FlatFloorRun { Print = print };
                IEnumerator floorParts = FlatSeaFloorParts(place, plan, o, segment, plateau, run);
                // Drives every part to the end here in one go. FlatNextPart returns false when the
                // parts are finished.
                while (FlatNextPart(place, "sea floor", floorParts)) { }
                Plugin.Log.LogInfo(say + "sea floor: " + run.Said + ".");
                // Paint runs after every sand and rock piece has been collected, so the painters
                // receive all of them.
                Plugin.Log.LogInfo(say + "paint: " + FlatStep(place, "paint", () => FlatPaint(segment, ground, new[] { bottom, top }, sands, rocks) + " painters") + ".");
                Plugin.Log.LogInfo(say + "own ground: " + FlatStep(place, "own ground", () => FlatOwnGround(place) + " spawners") + ".");
                // The record is stored only when every step returned without throwing. Without it,
                // AfterGenerationShoreFlat does nothing for this slot.
                FlatKept[place.Index] = new FlatBuilt { Place = place, Plan = plan, Segment = segment };
                LogPrint(place, "flat build", run.Print);
            }
            finally
            {
                // Runs whether the steps finish or throw, and the per-stage timing line is logged
                // either way.
                FlatBuildEnd();
                Plugin.Log.LogInfo(say + "build ms: " + FlatTimesOf() + ".");
            }
        }

        /// <summary>The field's ground: its laid cells off the canyon and the caves, in chunks of 16 by 16 cells
        /// on the terrain layer, each with its collider; the chunks join the sands.</summary>
        private static string FlatGround(FinalAscentShoreFlat.Layout plan, FinalAscentExitLip.Field f, bool[,] hole, Vector3 o,
            Transform segment, Material sand, List<Transform> sands)
        {
            // Cells under the caves are cut from the ground, just like canyon holes.
            bool[,] caves = FlatCaveHoles(plan, f);
            int nx = f.Shape.Nx, nz = f.Shape.Nz, chunks = 0, cells = 0, triangles = 0;
            // Chunks are 16 by 16 cells: 100 columns give chunks starting at 0, 16 and so on up to
            // 96, so seven across, with the last one 4 cells wide.
            for (int cx = 0; cx < nx; cx += 16)
                for (int cz = 0; cz < nz; cz += 16)
                {
                    // Each part keeps the whole field's shape, corner and a full-size In array,
                    // with only its own cells set. Every chunk is therefore laid in the same grid
                    // coordinates and the chunks line up.
                    var part = new FinalAscentExitLip.Field { Shape = f.Shape, Corner = f.Corner, In = new bool[nx, nz] };
                    for (int i = cx; i < Mathf.Min(nx, cx + 16); i++)
                        for (int j = cz; j < Mathf.Min(nz, cz + 16); j++)
                            part.In[i, j] = f.In[i, j] && (hole == null || !hole[i, j]) && !caves[i, j];
                    GameObject go = FinalAscentExitLip.Lay(part, segment, FlatFieldName + " " + chunks.ToString(Inv), Vector3.zero, sand,
                        null, null, out int laid, out int tris);
                    // A chunk for which Lay returns nothing is skipped. It adds no mesh and no
                    // count, and its name number goes to the next chunk that is laid.
                    if (go == null) continue;
                    // Laid at zero offset, then moved to the root's position.
                    go.transform.position = o;
                    go.layer = TerrainLayer;
                    // Recorded so FlatForgetMeshes can destroy the mesh when the run ends.
                    FlatBedMeshes.Add(go.GetComponent<MeshFilter>().sharedMesh);
                    sands.Add(go.transform);
                    chunks++;
                    cells += laid;
                    triangles += tris;
                }
            return string.Format(Inv, "{0} x {1} cells sampled, ground {2} chunks, {3} cells, {4} triangles", nx, nz, chunks, cells, triangles);
        }

        /// <summary>Destroys the flats' own meshes at the run's end; returns how many.</summary>
        private static int FlatForgetMeshes()
        {
            // Counts only meshes still present. The list is cleared, so a second call destroys
            // nothing and returns 0.
            int gone = 0;
            foreach (Mesh mesh in FlatBedMeshes)
                if (mesh != null) { UnityEngine.Object.Destroy(mesh); gone++; }
            FlatBedMeshes.Clear();
            return gone;
        }

        /// <summary>
        /// Lays the rest island rock and dresses it as a rest site, starting from the Gloom layout
        /// with its centre, ground, radius and clearing replaced by the island's. It then masks the
        /// plateau spawners around the island and folds the rock's hash and position into the
        /// print.
        /// </summary>
        private static string FlatRest(ChainInstance place, FinalAscentShoreFlat.Layout plan,
            Vector3 o, Transform segment, Material sand, List<Transform> sands,
            List<PropSpawner> plateau, ref uint print)
        {
            var rest = plan.Rest;
            var rockGo = LayRestIsland(rest, segment, FlatRestName, o, sand, out var rockHash, out var rockWounds);
            // Moved last among the segment's children.
            rockGo.transform.SetAsLastSibling();
            sands.Add(rockGo.transform);
            var site = RestLayout(ChainKind.Gloom);
            site.Centre = o + new Vector3(rest.X, rest.Top, rest.Z);
            site.Ground = RestIslandGround(rest, o);
            site.Island = rest;
            site.Radius = rest.Reach;
            site.KeepRadius = rest.Reach;
            // KeepRadius equals the island's reach. The 30 below bounds how far down the keep zone
            // reaches.
            site.KeepBelow = 30f;
            site.Clear = RestIslandClear(rest.Least);
            // Reports the top minus 0.5: a Top of 12.5 reads "12.0 over the floor".
            site.How = "on an island over the flats (" + (rest.Top - 0.5f).ToString("0.0", Inv) + " over the floor)";
            string how = RestDress(place, site, segment, RestSourcesOf(place), ref print, out var made);
            Plugin.Log.LogInfo(Tag + " Grow Shore slot " + (place.Index + 1) + " p" + place.Percent.ToString("000") + ": "
                + how + ".");

            // Each plateau spawner is masked within the island's reach.
            foreach (var peak in plateau) RestMask(peak, o, rest, rest.Reach);

            print = Print(print, rockHash, rest.X, rest.Z, rest.Top);
            return "rest island x " + rest.X.ToString("0.0", Inv) + " z " + rest.Z.ToString("0", Inv)
                + " top " + rest.Top.ToString("0.0", Inv) + ", " + rockWounds + " triangles";
        }

        /// <summary>
        /// Adds the sand pieces to every rock painter that paints the ground, and the rock pieces
        /// to every painter that paints one of the walls; returns how many painters changed.
        /// </summary>
        private static int FlatPaint(Transform segment, Transform ground, Transform[] walls,
            List<Transform> sands, List<Transform> rocks)
        {
            int painted = 0;
            // Includes inactive painters. One without a parents array is skipped entirely.
            foreach (var swapper in segment.GetComponentsInChildren<RockMaterialSwapper>(true))
            {
                if (swapper.parents == null) continue;
                bool touched = false;
                // A painter that lists the old ground gets every sand piece: the field chunks, the
                // rest rock and the others collected in sands.
                if (Array.IndexOf(swapper.parents, ground) >= 0)
                    foreach (var sand in sands) touched |= FlatAddParent(swapper, sand);
                foreach (var wall in walls)
                    if (wall != null && Array.IndexOf(swapper.parents, wall) >= 0)
                    {
                        // The break stops after the first matching wall, so a painter that lists
                        // both walls is only handed the rocks once.
                        foreach (var rk in rocks) touched |= FlatAddParent(swapper, rk);
                        break;
                    }
                // Each painter counts once, however many pieces it gained.
                if (touched) painted++;
            }
            return painted;
        }

        /// <summary>AddParent's guards, here at the call: duplicates and transform-less slots refused.</summary>
        private static bool FlatAddParent(RockMaterialSwapper painter, Transform part)
        {
            // Returns false for a null piece or one the painter already lists, so touched reflects
            // only real additions.
            if (part == null || Array.IndexOf(painter.parents, part) >= 0) return false;
            painter.AddParent(part);
            return true;
        }

        /// <summary>The arrival shore's front scenery, gone: the ground emptied (meshes and colliders), the
        /// listed parts destroyed, the wade zones off, the beach spawners quiet, and in slot 1
        /// the vanilla sea hidden as well.</summary>
        private static string FlatDropFront(ChainInstance place, Transform root, Transform ground,
            Dictionary<PropSpawner, Vector3> before)
        {
            int emptied = 0;
            // Meshes are nulled and renderers turned off before the object is deactivated.
            // DestroyImmediate removes the colliders at once, so ray queries later in the same
            // build no longer hit the old beach.
            foreach (var mesh in ground.GetComponentsInChildren<MeshFilter>(true)) { mesh.sharedMesh = null; emptied++; }
            foreach (var rend in ground.GetComponentsInChildren<Renderer>(true)) rend.enabled = false;
            foreach (var col in ground.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(col);
            ground.gameObject.SetActive(false);
            int dropped = 0;
            // Names that are not found are skipped and not counted.
            foreach (var name in FlatFrontParts)
            {
                var part = ShoreFind(root, name);
                if (part == null) continue;
                UnityEngine.Object.DestroyImmediate(part.gameObject);
                dropped++;
            }
            int zones = 0;
            // Includes inactive zones, which are counted even if they were already off.
            foreach (var zone in root.GetComponentsInChildren<WaterZone>(true))
            { zone.gameObject.SetActive(false); zones++; }

            // The recorded beach spawners that still stand where they were and still spawn: quiet.
            int spawnersOff = 0;
            foreach (var s in before)
            {
                // Skips spawners destroyed above with the front parts (Unity reports them as
                // null), those the cliff step moved away from their recorded position, and those
                // that already spawn nothing.
                if (s.Key == null || s.Key.transform.position != s.Value || s.Key.nrOfSpawns <= 0) continue;
                SetCount(s.Key, 0);
                spawnersOff++;
            }

            // Only slot 1 hides the vanilla sea; later slots lie far above it.
            string sea = place.Index == 0 ? FlatHideVanillaSea() : "vanilla sea far below";
            return "beach ground emptied (" + emptied + " meshes, no colliders), "
                + dropped + " front parts and " + zones.ToString(Inv) + " water zones removed, "
                + spawnersOff + " beach spawners quiet, " + sea;
        }

        /// <summary>
        /// Shuts off the vanilla sea: the Misc water objects and every wade zone directly under Misc.
        /// </summary>
        private static string FlatHideVanillaSea()
        {
            var gone = new List<string>();
            // GameObject.Find only returns active objects, so pieces already off are not listed.
            foreach (var path in new[] { "Misc/WaterMesh", "Misc/Water" })
            {
                var go = GameObject.Find(path);
                if (go != null) { go.SetActive(false); gone.Add(path); }
            }
            // This overload returns only active zones. Of those, only direct children of an object
            // named Misc are turned off.
            foreach (var zone in UnityEngine.Object.FindObjectsByType<WaterZone>(FindObjectsSortMode.InstanceID))
            {
                if (zone == null || zone.transform.parent == null || zone.transform.parent.name != "Misc") continue;
                zone.gameObject.SetActive(false);
                gone.Add("Misc wade zone");
            }
            // The text lists each path and one entry per zone turned off.
            return gone.Count > 0
                ? "vanilla sea off (" + string.Join(", ", gone) + ")"
                : "no vanilla sea found";
        }

        /// <summary>
        /// Runs after generation for a slot that GrowShoreFlat finished. Its stages run in a fixed
        /// order and each is timed with FlatMark. Most stages catch their own exception and log a
        /// warning, so one failure leaves the later stages running.
        /// </summary>
        private static void AfterGenerationShoreFlat(ChainInstance place)
        {
            // Acts only on a record made for this very place instance, while its root and segment
            // still exist (a destroyed segment reads as null).
            if (!FlatKept.TryGetValue(place.Index, out var built) || built.Place != place
                || place.Root == null || built.Segment == null)
                return;
            FlatFields.Remove(place.Index);

            // A kept root can be rebuilt. Its terrain is new, so the old reachability truth cannot
            // describe it.
            FlatCanyonMarched.Remove(place.Index);

            // Landmarks before the decor, which keeps clear of them; bridges last, stage times after.
            FlatTimes.Clear();
            // One stopwatch serves every stage. FlatMark restarts it, so each logged time is that
            // stage's own.
            var watch = Stopwatch.StartNew();
            Transform landmarks = null;
            try
            {
                // If landmarks throw, the variable stays null and the decor runs without existing
                // marks to keep clear of.
                landmarks = FlatLandmarks(place, built, out string note);
                Plugin.Log.LogInfo(Tag + " Grow Shore slot " + (place.Index + 1) + " p" + place.Percent.ToString("000")
                    + ": flat landmarks: " + note + ".");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(Tag + " Grow Shore slot " + (place.Index + 1)
                    + ": flat landmarks failed - the islands stand without them: " + ex);
            }
            FlatMark(watch, "landmarks");
            // The decor has no catch. If it throws, the finally still reactivates the landmarks
            // and records the time, then the exception leaves this method and the later stages do
            // not run.
            try
            {
                Plugin.Log.LogInfo(Tag + " Grow Shore slot " + (place.Index + 1) + " p" + place.Percent.ToString("000")
                    + ": flat decor on " + FlatDecor(place, built, landmarks) + ".");
            }
            finally
            {
                // The landmarks holder is set active here after the decor, whatever state it was
                // left in.
                if (landmarks != null) landmarks.gameObject.SetActive(true);
                FlatMark(watch, "decor");
            }
            try
            {
                Plugin.Log.LogInfo(Tag + " Grow Shore slot " + (place.Index + 1) + " p" + place.Percent.ToString("000")
                    + ": flat sea floor scenery: " + FlatSeaFloorDecor(place, built) + ".");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(Tag + " Grow Shore slot " + (place.Index + 1)
                    + ": flat sea floor scenery failed - the floor stays bare: " + ex);
            }
            FlatMark(watch, "sea floor");
            try
            {
                Plugin.Log.LogInfo(Tag + " Grow Shore slot " + (place.Index + 1) + " p" + place.Percent.ToString("000")
                    + ": flat statue and caves after generation: " + FlatCavesAfter(place, built) + ".");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(Tag + " Grow Shore slot " + (place.Index + 1)
                    + ": flat statue and caves after generation failed: " + ex);
            }
            FlatMark(watch, "caves");
            try
            {
                // The wreck's print is seeded from the plan's piece count and logged with the
                // wreck's text.
                var table = Print("flat wreck", built.Plan.Pieces.Count);
                string how = FlatWreck(place, built.Plan, place.Root.transform.position, built.Segment, ref table);
                LogPrint(place, "flat wreck: " + how, table);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(Tag + " Grow Shore slot " + (place.Index + 1)
                    + ": flat wreck failed - the trail stays empty: " + ex);
            }
            FlatMark(watch, "wreck");
            try
            {
                Plugin.Log.LogInfo(Tag + " Grow Shore slot " + (place.Index + 1) + " p" + place.Percent.ToString("000")
                    + ": flat bridges: " + FlatBridges(place, built) + ".");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(Tag + " Grow Shore slot " + (place.Index + 1)
                    + ": flat bridges failed - the islands stand without them: " + ex);
            }
            FlatMark(watch, "bridges");

            // The canyon's after-generation work is not wrapped in a try.
            FlatCanyonAfter(place, built);
            FlatMark(watch, "canyon");

            // Host only: the planned luggage, the own-ground report and the calibration probe.
            if (!FinalAscentDelivery.ClientMode)
            {
                Plugin.Log.LogInfo(Tag + " Grow Shore slot " + (place.Index + 1) + " p" + place.Percent.ToString("000")
                    + ": flat planned luggage: " + FlatBagTruth(built.Segment) + ".");
                Plugin.Log.LogInfo(Tag + " Grow Shore slot " + (place.Index + 1) + " p" + place.Percent.ToString("000")
                    + ": flat own-ground rule: " + FinalAscentFlatOwnGround.RefusedFor(place.Index)
                    + " landing(s) on other blocks refused.");
                try
                {
                    Plugin.Log.LogInfo(Tag + " Flat Shore calibration slot " + (place.Index + 1)
                        + " (host rays): " + FlatProbe(place, built) + ".");
                }
                catch (Exception ex)
                {
                    // Only the exception's message is logged, not the stack.
                    Plugin.Log.LogWarning(Tag + " Flat Shore calibration slot " + (place.Index + 1)
                        + " failed: " + ex.Message);
                }
                FlatMark(watch, "probe");
            }
            Plugin.Log.LogInfo(Tag + " Grow Shore slot " + (place.Index + 1) + " p" + place.Percent.ToString("000")
                + ": flat after generation ms: " + FlatTimesOf() + ".");
        }

        /// <summary>One Flat Shore stage time, appended in ms since the previous take.</summary>
        private static void FlatMark(Stopwatch watch, string what)
        {
            // The milliseconds since the previous restart, or since the watch started for the
            // first stage.
            FlatTimes.Add(what + " " + watch.ElapsedMilliseconds.ToString(Inv));
            // Ticks the keep-alive between stages.
            FinalAscentKeepAlive.Tick();
            watch.Restart();
        }

        /// <summary>
        /// The field scenery under a fresh last segment child: every island with a kit filled (at
        /// most 140), then the apron; only dry, gentle ground clear of the rest island and the
        /// plan's keep-off circles is used. Returns the number of fills.
        /// </summary>
        private static int FlatDecor(ChainInstance place, FlatBuilt built, Transform marks)
        {
            // Fills every island that has a kit, up to 140, then the apron. Candidate points pass
            // the free test: dry and gentle ground, off the rest island and outside the plan's
            // keep-off circles, within the apron's end.
            var plan = built.Plan;
            var holder = new GameObject(FlatDecorName);
            holder.transform.SetParent(built.Segment, false);
            holder.transform.SetAsLastSibling();
            var o = place.Root.transform.position;
            // Plan heights under 14 count as too wet for decor.
            float dry = 14f;
            var rest = plan.Rest;
            Func<float, float, float> height = (x, z) => FinalAscentShoreFlat.Height(plan, x, z);
            Func<float, float, float, bool> free = (x, z, r) =>
            {
                // A spot of radius r is free only if its centre and the four points r away along x
                // and z all stand at 14 or more, and the slope at the centre is at most 0.6.
                if (height(x, z) < dry || height(x + r, z) < dry || height(x - r, z) < dry
                    || height(x, z + r) < dry || height(x, z - r) < dry
                    || FinalAscentExitLip.Steepness(height, x, z) > 0.6f)
                    return false;
                if (rest != null)
                {
                    float dx = x - rest.X;
                    float dz = z - rest.Z;
                    // With a reach of 10 and r of 2, the spot must be 15 or more from the island's
                    // centre, so a point 14 away is refused.
                    float keep = rest.Reach + 3f + r;
                    if (dx * dx + dz * dz < keep * keep) return false;
                }
                // Each keep-off entry gives a circle: x and y are its centre's x and z, and z is
                // its radius, widened by r.
                foreach (var off in plan.KeepOff)
                {
                    float dx = x - off.x;
                    float dz = z - off.y;
                    float keep = off.z + r;
                    if (dx * dx + dz * dz < keep * keep) return false;
                }
                // The spot, measured in unshifted plan z, must end r before the apron's decor end.
                return z - plan.Shift < FlatApronDecorEnd - r;
            };
            int fills = 0;
            // The scan cache is on only for these fills. The finally turns it off even if a fill
            // throws.
            FinalAscentLipDecor.CacheScans(true);
            try
            {
                for (int i = 0; i < plan.Islands.Count; i++)
                {
                    var island = plan.Islands[i];
                    // Islands beyond the kits array, or with kit 0, are skipped and not counted.
                    int kit = plan.Kits != null && i < plan.Kits.Length ? plan.Kits[i] : 0;
                    if (kit == 0) continue;
                    // The cap counts filled islands only. The apron is always filled after the
                    // loop.
                    if (fills >= 140) break;
                    FlatFill(place, holder.transform, "flat island " + i.ToString(Inv), o,
                        island.X - island.Reach, island.X + island.Reach, island.Z - island.Reach, island.Z + island.Reach,
                        height, free, kit, FinalAscentShoreFlat.KitWeightsOf(plan, i), marks);
                    fills++;
                }
                // The apron spans x -90 to 90 and z from 104 before the shift to the apron decor
                // end. It uses mask -1 and no kit weights.
                float apronStart = plan.Shift + -104f;
                FlatFill(place, holder.transform, "flat apron", o, -90f, 90f, apronStart, plan.Shift + FlatApronDecorEnd,
                    height, free, -1, null, marks);
            }
            finally
            {
                FinalAscentLipDecor.CacheScans(false);
            }
            Plugin.Log.LogInfo(Tag + " Grow Shore slot " + (place.Index + 1) + " p" + place.Percent.ToString("000")
                + ": flat island fruit: " + FlatSupplyGates(holder.transform, false) + ".");
            // The island fills plus one for the apron.
            return fills + 1;
        }

        /// <summary>
        /// The planned bridges under a fresh last segment child, copied from the variant's own
        /// bridge (or, on black sand, chain) prefab and strung between their ends.
        /// </summary>
        private static string FlatBridges(ChainInstance place, FlatBuilt built)
        {
            var plan = built.Plan;
            // No bridges planned means no prefab lookup and no holder.
            if (plan.Bridges.Count == 0) return "none planned";
            string variant = ActiveVariantOf(place) ?? "Default";
            // Only the BlackSand variant uses chains. Any other variant, or none, uses bridges.
            bool chain = variant == "BlackSand";
            var prefab = FlatBridgePrefab(built.Segment, variant, chain, out string from);
            // Without a prefab, no holder is made and nothing is placed.
            if (prefab == null)
                return "no " + (chain ? "chain" : "bridge") + " prefab under '" + variant + "' or Default";
            var group = new GameObject(FlatBridgeName);
            group.transform.SetParent(built.Segment, false);
            group.transform.SetAsLastSibling();
            var o = place.Root.transform.position;
            uint print = Print("flat bridges", prefab.name, plan.Bridges.Count);
            int strung = 0;
            int asleep = 0;
            int failed = 0;
            string firstError = null;
            for (int i = 0; i < plan.Bridges.Count; i++)
            {
                var bridge = plan.Bridges[i];
                GameObject made = null;
                try
                {
                    // made is set through ref as soon as the copy exists, so the catch can destroy
                    // a copy that failed part way.
                    var vine = FlatBridgeMake(prefab, group.transform, "TFA_FlatBridge" + (i + 1).ToString(Inv),
                        o + bridge.From, o + bridge.To, ref made);
                    // A copy whose root has no JungleVine counts as a failure and is removed in
                    // the catch.
                    if (vine == null) throw new InvalidOperationException("copy without a JungleVine");
                    // A false result counts the bridge as asleep rather than failed. It stays in
                    // the group.
                    if (RestLinkString(vine, o + bridge.From, o + bridge.To, bridge.Hang, o + bridge.Mid)) strung++;
                    else asleep++;
                    // Only bridges that got this far fold their ends and hang into the print.
                    print = Print(print, bridge.From, bridge.To, bridge.Hang);
                }
                catch (Exception ex)
                {
                    failed++;
                    firstError = firstError ?? ex.GetType().Name + ": " + ex.Message;
                    if (made != null) UnityEngine.Object.DestroyImmediate(made);
                }
            }
            var shown = new List<string>();
            // Reports every vine left in the group with its renderer's centre. Failed copies were
            // removed, so they do not appear.
            foreach (var vine in group.GetComponentsInChildren<JungleVine>(true))
            {
                var rend = vine.GetComponentInChildren<Renderer>(true);
                // No renderer is marked as such. A disabled or inactive renderer reads as hidden.
                string state = rend == null ? " (no renderer)"
                    : rend.enabled && rend.gameObject.activeInHierarchy ? "" : " (hidden)";
                shown.Add(vine.name + " " + FinalAscentBuilder.Fmt(rend != null ? rend.bounds.center : vine.transform.position) + state);
            }
            return string.Format(Inv, "{0} {1}(s) '{2}' from {3} (variant {4}), {5} strung{6}{7} at {8}, print {9:x8}",
                plan.Bridges.Count, chain ? "chain" : "bridge", prefab.name, from, variant, strung,
                asleep > 0 ? ", " + asleep + " asleep (strung when they wake)" : "",
                failed > 0 ? ", " + failed + " FAILED and removed (" + firstError + ")" : "",
                string.Join(", ", shown), print);
        }

        /// <summary>
        /// The bridge or chain prefab: first from the variant's wall props, then (chains only) a
        /// lava vine anywhere on the map, and last the Default bridge.
        /// </summary>
        private static GameObject FlatBridgePrefab(Transform segment, string variant, bool chain, out string from)
        {
            // Searches the variant's Bridges holder, then its whole WallProps, then Default's
            // Bridges. The first vine of the asked kind wins.
            foreach (var path in new[] { variant + "/WallProps/Bridges", variant + "/WallProps", "Default/WallProps/Bridges" })
            {
                var holder = ShoreFind(segment, path);
                if (holder == null) continue;
                // Chains never come from Default. They fall to the map search and the Default
                // bridge below instead.
                if (chain && path.StartsWith("Default/", StringComparison.Ordinal)) continue;
                foreach (var spawner in holder.GetComponentsInChildren<PropSpawner>(true))
                {
                    var vine = FlatVineOf(spawner, chain);
                    if (vine != null)
                    {
                        from = "'" + path + "'";
                        return vine;
                    }
                }
            }
            // Chains only: the first vine on the map whose plain name starts with LavaVine.
            var map = Singleton<MapHandler>.Instance;
            if (chain && map != null)
            {
                foreach (var spawner in map.GetComponentsInChildren<PropSpawner>(true))
                {
                    var vine = FlatVineOf(spawner, true);
                    if (vine != null && FinalAscentNames.Plain(vine.name).StartsWith("LavaVine", StringComparison.Ordinal))
                    {
                        from = "the map's '" + FinalAscentNames.Plain(spawner.name) + "'";
                        return vine;
                    }
                }
            }
            // With no chain found, the lookup repeats for Default bridges. The recursive call sets
            // from, or null if nothing turns up there either.
            if (chain) return FlatBridgePrefab(segment, "Default", false, out from);
            from = null;
            return null;
        }

        /// <summary>The spawner's first vine prop of the asked kind that carries a Mesh child.</summary>
        private static GameObject FlatVineOf(PropSpawner spawner, bool chain)
        {
            // The override list is used only when the flag is set and the list exists. A null prop
            // array counts as empty.
            var props = spawner.overrideProps && spawner.overridePropsList != null
                ? spawner.overridePropsList.gameObjects
                : spawner.props;
            if (props == null) props = new GameObject[0];
            foreach (var prop in props)
            {
                var vine = prop != null ? prop.GetComponent<JungleVine>() : null;
                // A vine whose collider type is the enum's default value counts as a chain and any
                // other as a bridge. Either way, it must have a child named Mesh.
                if (vine != null && (vine.colliderType == default(JungleVine.ColliderType)) == chain
                    && prop.transform.Find("Mesh") != null)
                    return prop;
            }
            return null;
        }

        /// <summary>
        /// One bridge copy: fresh view ids, no breaking, sound, berries or child colliders,
        /// placed at its start with its end cap moved to the far end.
        /// </summary>
        private static JungleVine FlatBridgeMake(GameObject prefab, Transform group, string name,
            Vector3 at, Vector3 to, ref GameObject made)
        {
            // The copy is made under Cradle() and only later moved into the group.
            made = UnityEngine.Object.Instantiate(prefab, Cradle(), false);
            made.name = name;
            FinalAscentSegments.FreshViewIDs(made);
            bool breakable = false;
            // Noted so the material fix below applies only to copies that had a breakable part.
            foreach (var part in made.GetComponentsInChildren<BreakableBridge>(true))
            {
                UnityEngine.Object.DestroyImmediate(part);
                breakable = true;
            }
            foreach (var sound in made.GetComponentsInChildren<AudioSource>(true))
                UnityEngine.Object.DestroyImmediate(sound);
            foreach (var berries in made.GetComponentsInChildren<BerryVine>(true))
                UnityEngine.Object.DestroyImmediate(berries);
            // Removes the whole child object of every collider below the root. Colliders on the
            // root itself stay.
            foreach (var col in made.GetComponentsInChildren<Collider>(true))
                if (col != null && col.gameObject != made)
                    UnityEngine.Object.DestroyImmediate(col.gameObject);
            var rend = made.GetComponentInChildren<Renderer>(true);
            if (breakable && rend != null)
            {
                // rend.material gives the renderer its own material instance, so the prefab's
                // shared material is left unchanged.
                rend.material.SetFloat("_JitterAmount", 0f);
                rend.material.SetFloat("_AlphaClip", 0.01f);
            }
            made.transform.SetParent(group, false);
            // Placed at the start end with no rotation. The start point and end cap are then
            // turned to face up.
            made.transform.SetPositionAndRotation(at, Quaternion.identity);
            var vine = made.GetComponent<JungleVine>();
            if (vine != null && vine.startPoint != null)
                vine.startPoint.transform.forward = Vector3.up;
            if (vine != null && vine.endcap != null)
            {
                // The end cap is moved to the far end.
                vine.endcap.transform.position = to;
                vine.endcap.transform.forward = Vector3.up;
            }
            return vine;
        }

        /// <summary>One decor fill of a rectangle, under its own named holder.</summary>
        private static void FlatFill(ChainInstance place, Transform under, string name, Vector3 shift,
            float x0, float x1, float z0, float z1, Func<float, float, float> height,
            Func<float, float, float, bool> free, int mask, float[] boost, Transform existing)
        {
            // Each fill gets its own child holder named after the fill, under the decor holder.
            var holder = new GameObject(name);
            holder.transform.SetParent(under, false);
            FinalAscentLipDecor.Fill(new FinalAscentLipDecor.FillSurface
            {
                Name = name,
                Place = place,
                From = place,
                Shift = shift,
                XMin = x0,
                XMax = x1,
                ZMin = z0,
                ZMax = z1,
                Height = height,
                Free = free,
                Holder = holder.transform,
                Existing = existing,
                ShoreMask = mask,
                ShoreBoost = boost,
                Supplies = true
            });
        }

        /// <summary>
        /// The host's calibration rays: the basin floor, the first dam's crest, the arrival lip,
        /// the moved cliff face, the previous exit, the camp floor and the apron, each against the plan.
        /// </summary>
        private static string FlatProbe(ChainInstance place, FlatBuilt built)
        {
            var plan = built.Plan;
            // Makes this frame's transform changes visible to the ray casts below.
            Physics.SyncTransforms();
            var at = place.Root.transform.position;
            // Only the terrain layer is hit, so all heights read terrain colliders.
            int mask = 1 << FinalAscentGapFill.TerrainLayer;

            // Casts from 600 above the root down 1200. It returns the hit height relative to the
            // root, or NaN on a miss.
            float Down(float x, float z)
            {
                if (!Physics.Raycast(at + new Vector3(x, 600f, z), Vector3.down, out var hit, 1200f, mask,
                        QueryTriggerInteraction.Ignore))
                    return float.NaN;
                return hit.point.y - at.y;
            }

            // Gives the path of the collider hit by the same ray, or "-" on a miss.
            string What(float x, float z)
            {
                if (!Physics.Raycast(at + new Vector3(x, 600f, z), Vector3.down, out var hit, 1200f, mask,
                        QueryTriggerInteraction.Ignore))
                    return "-";
                return FinalAscentGeneration.PathOf(hit.collider.transform);
            }

            var notes = new List<string>();
            float lowest = float.PositiveInfinity;
            // The basin's midpoint: with BasinEnd 325 it is 245, so rows 20 apart cover z 165 to
            // 325 over three columns at x -40, 0 and 40.
            float basinMid = (165f + plan.BasinEnd) * 0.5f;
            for (int row = -4; row <= 4; row++)
            {
                for (int col = -1; col <= 1; col++)
                {
                    float y = Down(col * 40f, basinMid + row * 20f);
                    // Misses are ignored. If every ray misses, the floor reads as positive
                    // infinity.
                    if (!float.IsNaN(y)) lowest = Mathf.Min(lowest, y);
                }
            }
            notes.Add(string.Format(Inv, "floor lowest {0:0.##} (plan {1:0.##})", lowest, 0.5f));
            if (plan.Dams.Count > 0)
            {
                var dam = plan.Dams[0];
                // Samples the first dam at the middle of its point arrays.
                int mid = dam.X.Length / 2;
                notes.Add(string.Format(Inv, "dam 1 crest {0:0.##} at x {1:0.#} z {2:0.#} (plan {3:0.##}, low tide {4:0.##})",
                    Down(dam.X[mid], dam.Z[mid]), dam.X[mid], dam.Z[mid], dam.Crest[mid], 6.75f));
            }
            var lip = new List<string>();
            var face = new List<string>();
            foreach (float x in new[] { -60f, 0f, 60f })
            {
                float y = Down(x, 5f);
                lip.Add(float.IsNaN(y) ? "-" : y.ToString("0.#", Inv));
                // The cliff rays start 64 before the shift (104 minus 40), 3 above the plan
                // height, and run forward along z for up to 300.
                float z = plan.Shift + -104f + 40f;
                float from = FinalAscentShoreFlat.Height(plan, x, z) + 3f;
                bool hit = Physics.Raycast(at + new Vector3(x, from, z), Vector3.forward, out var wall, 300f, mask);
                face.Add(hit
                    ? (wall.point.z - at.z - plan.Shift).ToString("0.#", Inv) + "@" + (wall.point.y - at.y).ToString("0.#", Inv)
                    : "-");
            }
            notes.Add(string.Format("arrival lip y {0} for x -60/0/60 (plan {1:0.##})",
                string.Join("/", lip), FinalAscentShoreFlat.Arrival.y));
            notes.Add(string.Format("moved cliff face z' {0} (level4 foot {1:0}..-27)",
                string.Join("/", face), FlatCliffFootZ));
            // Only slot 2 and later have a previous exit to compare with this arrival.
            if (place.Index > 0)
            {
                var previous = FinalAscentChain.ExitAt(place.Index - 1);
                notes.Add(string.Format(Inv, "previous exit {0} against the arrival {1}",
                    FinalAscentBuilder.Fmt(previous), FinalAscentBuilder.Fmt(at + FinalAscentShoreFlat.Arrival)));
            }
            var exit = place.Exit;
            float exitX = exit.x - at.x;
            float exitZ = exit.z - at.z;
            var camp = new List<string>();
            // Four samples 4 away from the planned exit along x and z, plus the exit itself with
            // the collider it hits.
            foreach (var step in new[] { new Vector2(4f, 0f), new Vector2(-4f, 0f), new Vector2(0f, 4f), new Vector2(0f, -4f) })
            {
                float y = Down(exitX + step.x, exitZ + step.y);
                camp.Add(float.IsNaN(y) ? "-" : y.ToString("0.##", Inv));
            }
            notes.Add(string.Format(Inv, "camp floor {0} 4 beside the planned exit (plan {1:0.##}; at the exit itself {2:0.##} on '{3}')",
                string.Join("/", camp), exit.y - at.y, Down(exitX, exitZ), What(exitX, exitZ)));
            // Four past the cliff ray's start, so it reads -60 in unshifted z.
            float apronZ = plan.Shift + -104f + 40f + 4f;
            notes.Add(string.Format(Inv, "apron x 0 z' {0:0}: {1:0.##} (plan {2:0.##})",
                apronZ - plan.Shift, Down(0f, apronZ), FinalAscentShoreFlat.Height(plan, 0f, apronZ)));
            return string.Join("; ", notes);
        }

        /// <summary>The distinct variants of the place's shore rows, default-class rows left out.</summary>
        private static List<string> FlatVariants(ChainInstance place)
        {
            // Distinct variants in first-seen order. Rows whose Class is the default value are
            // left out.
            var variants = new List<string>();
            foreach (var row in ShoreRowsFor(place.Pick))
                if (row.Class != default && !variants.Contains(row.Variant))
                    variants.Add(row.Variant);
            return variants;
        }
    }
}
