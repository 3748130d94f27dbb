/*
 * Builds the decorative sea floor of one flat shore segment. A coroutine runs its stages (reef
 * beds, coral heads and cells, rock gardens and ruins, finds, then spawner rules with nests) as
 * timed slices, with a yield between them so the work spreads over several frames. Each slice runs
 * through FlatFloorSlice, which logs a throw; the coroutine then stops without writing the run's
 * summary. Positions, sizes, tilts and choices come from Roll over seeds mixed from the layout, so
 * the same plan rebuilds the same scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent;

internal static partial class FinalAscentGrow
{
    /// <summary>
    /// Dresses the finds of one shore place and returns a one-line summary of counts. It first
    /// drapes and animates the rigs kept for this place, then walks plan.Finds for clam banks and
    /// bottles, scatters sand dollars and urchin tests, and last puts shells and starfish on top of
    /// each kept piece. Without a shell material nothing is built, because every tinted material
    /// here is derived from it.
    /// </summary>
    private static string FlatFindsDecor(ChainInstance place, FinalAscentShoreFlat.Layout plan, Vector3 o, FlatCells cells, FinalAscentSeaFloorLook look, List<FinalAscentFloorKit.Template> small)
    {
        FlatFindsBuilt rigs;
        // TryGetValue leaves rigs null when nothing was kept for this place index, and the null
        // checks below handle that.
        FlatFindsKept.TryGetValue(place.Index, out rigs);
        Material shell = rigs != null ? rigs.Shell : null;
        if (shell == null) return "finds: no shell material - no find scenery";
        int hinges = 0, nets = 0, bank = 0, bottles = 0, wash = 0;
        if (rigs != null)
        {
            // Transforms moved this frame are synced before the drape code queries physics, so it
            // does not see stale collider positions.
            Physics.SyncTransforms();
            // Each rock with a net is draped separately; a throw is logged as a warning and the
            // loop goes on with the next net.
            foreach (KeyValuePair<GameObject, FinalAscentShoreFlat.SeaFind> drape in rigs.NetRocks)
                try { FlatNetDrape(plan, drape.Value, drape.Key, o, cells, shell, rigs); }
                catch (Exception e) { Plugin.Log.LogWarning(Tag + " Flat Shore net drape failed: " + e.Message); }
            foreach (KeyValuePair<Transform, Vector3> lid in rigs.Lids)
            {
                // Each lid becomes a hinge whose three angles are carried in the stored vector's
                // x, y and z.
                look.AddHinge(lid.Key, lid.Value.x, lid.Value.y, lid.Value.z);
                hinges++;
            }
            foreach (Transform net in rigs.Nets)
            {
                // Nets share one sway speed but take a phase from their instance id, so
                // neighbouring nets do not move in step; 6.2832 is one turn in radians.
                look.AddSway(net, 1.2f, 6.2832f * FinalAscentSummitScree.Roll((uint)net.GetInstanceID(), 1));
                look.AddShade(net != null ? net.GetComponent<Renderer>() : null);
                nets++;
            }
            for (int i = 0; i < rigs.NetKelp.Count; i++)
            {
                // Kelp on nets sways faster, and its phase steps by 1.7 radians per index, so the
                // third strand starts at 3.4.
                look.AddSway(rigs.NetKelp[i], 7f, 1.7f * i);
                look.AddShade(rigs.NetKelp[i] != null ? rigs.NetKelp[i].GetComponent<Renderer>() : null);
            }
            if (rigs != null && rigs.Glow != null) look.AddGlow(rigs.Glow, FindGlowTint);
            if (rigs != null && rigs.SnapGlow != null) look.AddGlow(rigs.SnapGlow, FindSnapGlowTint);
        }

        int dollarFields = 0;
        foreach (FinalAscentShoreFlat.SeaFind one in plan.Finds)
        {
            // Kind 4 finds become clam banks and kind 5 finds become bottles; other kinds are not
            // dressed here.
            if (one.Kind == 4)
            {
                bank += FlatClamBank(plan, one, o, cells, shell);
            }
            else if (one.Kind == 5)
            {
                float floor = FinalAscentShoreFlat.Height(plan, one.X, one.Z);
                Vector3 tilt = FinalAscentShoreFlat.Compass(one.Dir);
                Vector3 cross = Vector3.Cross(tilt, Vector3.up);
                // The bottle lies on its side: forward runs across the compass direction, and up
                // is that direction tipped 8 degrees about the cross axis.
                Quaternion rest = Quaternion.LookRotation(cross, Quaternion.AngleAxis(-8f, cross) * tilt);
                var template = new FinalAscentFloorKit.Template { Mesh = FinalAscentFindKit.Bottle(), Local = Matrix4x4.identity };
                // The bottle sits 0.035 above the floor height and is pulled 0.17 back along its
                // direction; glass and cork use material keys 940 and 941.
                FlatVisual(cells.Small(one.X, one.Z), "TFA_FindBottle", template, new[] { FlatTinted(shell, FindBottle, 940), FlatTinted(shell, FindCork, 941) }, o + new Vector3(one.X, floor + 0.035f, one.Z) - tilt * 0.17f, rest, 1f);
                bottles++;
            }
        }

        var disc = new FinalAscentFloorKit.Template { Mesh = FinalAscentFindKit.SandDollar(), Local = Matrix4x4.identity };
        var url = new FinalAscentFloorKit.Template { Mesh = FinalAscentFindKit.UrchinTest(), Local = Matrix4x4.identity };
        var discLooks = new[] { FlatTinted(shell, FindDollar, 950), FlatTinted(shell, FindDollarPetal, 951) };
        var testLooks = new[] { FlatTinted(shell, FindUrchinTest, 952) };
        foreach (FinalAscentShoreFlat.FloorSpot one in plan.Dollars)
        {
            // Each dollar spot holds a small group; for a roll of 0.6 the group has 1 + floor(2.4)
            // = 3 pieces.
            int together = 1 + Mathf.FloorToInt(FinalAscentSummitScree.Roll(one.Seed, 1) * 4f);
            for (int second = 0; second < together; second++)
            {
                uint pick = FinalAscentSummitScree.Mix(one.Seed, 3329u, (uint)second);
                // The first piece sits on the spot's centre; the others sit at a rolled distance
                // up to the spot radius, on a rolled bearing.
                float reach = second == 0 ? 0f : one.R * FinalAscentSummitScree.Roll(pick, 1);
                float bearing = 6.2832f * FinalAscentSummitScree.Roll(pick, 2);
                float fx = one.X + reach * Mathf.Cos(bearing), fz = one.Z + reach * Mathf.Sin(bearing);
                float floor = FinalAscentShoreFlat.Height(plan, fx, fz);
                // Spots with Look 1 are mostly urchin tests, for rolls under 0.75; other spots get
                // one only for rolls under 0.12.
                bool horse = one.Look == 1 ? FinalAscentSummitScree.Roll(pick, 3) < 0.75f : FinalAscentSummitScree.Roll(pick, 3) < 0.12f;
                Quaternion rest = Quaternion.Euler(Mathf.Lerp(-6f, 6f, FinalAscentSummitScree.Roll(pick, 4)), 360f * FinalAscentSummitScree.Roll(pick, 5), Mathf.Lerp(-6f, 6f, FinalAscentSummitScree.Roll(pick, 6)));
                // lower is the uniform scale passed to FlatVisual; urchin tests sink by a quarter
                // of it, while sand dollars sink by HullTeeReach.
                float lower = horse ? Mathf.Lerp(AlpineColourJitter, 0.12f, FinalAscentSummitScree.Roll(pick, 7)) : Mathf.Lerp(AlpineColourJitter, 0.11f, FinalAscentSummitScree.Roll(pick, 7));
                FlatVisual(cells.Small(fx, fz), horse ? "TFA_FindUrchinTest" : "TFA_FindSandDollar", horse ? url : disc, horse ? testLooks : discLooks,
                    o + new Vector3(fx, floor - (horse ? 0.25f * lower : HullTeeReach), fz), rest, lower);
                dollarFields++;
            }
        }

        // Shells go only on kept pieces, and they need a non-empty template list to pick from.
        if (rigs != null && small != null && small.Count > 0 && rigs.Pieces.Count > 0)
        {
            // Synced again so the surface probes against the pieces see their current transforms.
            Physics.SyncTransforms();
            FinalAscentFloorKit.Template starfish = new FinalAscentFloorKit.Template { Mesh = FinalAscentFloorKit.StarMesh(), Local = Matrix4x4.identity };
            for (int i = 0; i < rigs.Pieces.Count; i++)
            {
                GameObject made = rigs.Pieces[i];
                if (made == null) continue;
                Bounds box;
                if (!FlatBounds(made, out box)) continue;
                // Mixing the layout seed with the piece index keeps each piece's dots the same
                // from build to build.
                uint pick = FinalAscentSummitScree.Mix(plan.Seed, 2981u, (uint)i);
                // The dot count is the roll scaled by GardenPitch and floored, so a piece can get
                // none.
                int dots = Mathf.FloorToInt(FinalAscentSummitScree.Roll(pick, 1) * GardenPitch);
                for (int dot = 0; dot < dots; dot++)
                {
                    // Each dot starts half a metre above the piece's top, inside CoralMute of its
                    // horizontal extents. Rolls 2, 3 and 4 plus three per dot give every dot its
                    // own x, z and turn.
                    Vector3 point = new Vector3(box.center.x + CoralMute * box.extents.x * (2f * FinalAscentSummitScree.Roll(pick, 2 + 3 * dot) - 1f), box.max.y + 0.5f, box.center.z + CoralMute * box.extents.z * (2f * FinalAscentSummitScree.Roll(pick, 3 + 3 * dot) - 1f));
                    Vector3 hit;
                    // The probe reaches down the box height plus one metre; a miss skips that dot.
                    if (!FlatTopOf(made, point, box.size.y + 1f, out hit)) continue;
                    Quaternion rest = Quaternion.Euler(0f, 360f * FinalAscentSummitScree.Roll(pick, 4 + 3 * dot), 0f);
                    if (dot == 2) // the third dot is a starfish
                    {
                        // Min clamps the palette index in case the roll times the array length
                        // reaches the length.
                        int colour = Mathf.Min(FlatStarColours.Length - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(pick, 15) * FlatStarColours.Length));
                        // Starfish tints use material keys from GiantFrom upward, one per colour.
                        FlatVisual(cells.Small(hit.x - o.x, hit.z - o.z), "TFA_Starfish", starfish, new[] { FlatTinted(shell, FlatStarColours[colour], GiantFrom + colour) }, hit, rest, 0.3f);
                        wash++;
                        continue;
                    }
                    // The template roll is offset by RestStepTemplates plus the dot index, and Min
                    // again clamps to the last template.
                    FinalAscentFloorKit.Template lid = small[Mathf.Min(small.Count - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(pick, RestStepTemplates + dot) * small.Count))];
                    // Shells are set 0.02 into the surface at the hit point.
                    FlatVisual(cells.Small(hit.x - o.x, hit.z - o.z), "TFA_Shell", lid, lid.Looks, hit - Vector3.up * 0.02f, rest, 0.9f);
                    wash++;
                }
            }
        }

        // The arguments follow the text: wash counts the shells and starfish on pieces, and hinges
        // counts the clam lids.
        return string.Format(CultureInfo.InvariantCulture, "finds scenery: {0} bank clams, {1} bottle(s), {2} sand dollars and urchin tests, {3} shells on barrels, {4} clam lid(s), {5} net(s) swaying", bank, bottles, dollarFields, wash, hinges, nets);
    }

    /// <summary>
    /// Scatters clams over the disc of one bank find and returns how many were placed. Item -1 is
    /// one guaranteed mantled clam at the find's loot spot, made only when Look is 1. Items from 0
    /// are random tries, and tries on high or occupied floor are dropped, so the result can be
    /// below the try count.
    /// </summary>
    private static int FlatClamBank(FinalAscentShoreFlat.Layout plan, FinalAscentShoreFlat.SeaFind one, Vector3 o, FlatCells cells, Material shell)
    {
        var clam = new FinalAscentFloorKit.Template { Mesh = FinalAscentFindKit.SmallClam(false), Local = Matrix4x4.identity };
        var mantle = new FinalAscentFloorKit.Template { Mesh = FinalAscentFindKit.SmallClam(true), Local = Matrix4x4.identity };
        // The try count grows with the bank radius: a radius of 2.5 gives 18 + 20 = 38 tries.
        int bankCount = 18 + Mathf.RoundToInt(8f * one.R);
        int holding = 0;
        for (int item = -1; item < bankCount; item++)
        {
            // The guaranteed clam mixes with key 0 and try n with n + 1, so no two items share a
            // roll stream.
            uint pick = item < 0 ? FinalAscentSummitScree.Mix(one.Seed, 3098u, 0u) : FinalAscentSummitScree.Mix(one.Seed, 3098u, (uint)(item + 1));
            float px, pz, size;
            bool mantled;
            if (item < 0)
            {
                if (one.Look != 1) continue;
                Vector3 at = FinalAscentShoreFlat.FindLootSpot(plan, one);
                px = at.x; pz = at.z; size = 0.32f; mantled = true; // the guaranteed one keeps its sign
            }
            else
            {
                // Square-rooting the roll spreads clams evenly over the disc area instead of
                // bunching them at the centre.
                float reach = one.R * Mathf.Sqrt(FinalAscentSummitScree.Roll(pick, 1));
                float heading = 6.2832f * FinalAscentSummitScree.Roll(pick, 2);
                px = one.X + reach * Mathf.Cos(heading);
                pz = one.Z + reach * Mathf.Sin(heading);
                size = Mathf.Lerp(0.13f, 0.26f, FinalAscentSummitScree.Roll(pick, 3));
                // Random clams carry a mantle for rolls under 0.30.
                mantled = FinalAscentSummitScree.Roll(pick, 4) < 0.30f;
                // Tries above height 5.75, or where FloorFree rejects a 0.10 clearance, are
                // skipped before any object is made.
                if (FinalAscentShoreFlat.Height(plan, px, pz) > 5.75f || !FinalAscentShoreFlat.FloorFree(plan, px, pz, 0.10f, false)) continue;
            }
            float floor = FinalAscentShoreFlat.Height(plan, px, pz);
            // Min keeps the palette indices in range if a roll times the length reaches the
            // length.
            int material = Mathf.Min(FindSmallClams.Length - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(pick, 5) * FindSmallClams.Length));
            int mantleMaterial = Mathf.Min(FindSmallMantles.Length - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(pick, 6) * FindSmallMantles.Length));
            float tilt1 = Mathf.Lerp(-10f, 10f, FinalAscentSummitScree.Roll(pick, 7)), tilt2 = 360f * FinalAscentSummitScree.Roll(pick, 8), tilt3 = Mathf.Lerp(-10f, 10f, FinalAscentSummitScree.Roll(pick, 9));
            Quaternion rest = Quaternion.Euler(tilt1, tilt2, tilt3);
            // Mantled clams take two materials, shell then mantle, keyed from 960 and 970 by
            // palette index.
            Material[] looks = mantled ? new[] { FlatTinted(shell, FindSmallClams[material], 960 + material), FlatTinted(shell, FindSmallMantles[mantleMaterial], 970 + mantleMaterial) } : new[] { FlatTinted(shell, FindSmallClams[material], 960 + material) };
            // Each clam sinks a fifth of its size into the floor.
            FlatVisual(cells.Small(px, pz), "TFA_FindBankClam", mantled ? mantle : clam, looks, o + new Vector3(px, floor - 0.2f * size, pz), rest, size);
            holding++;
        }
        return holding;
    }

    /// <summary>
    /// Coroutine for one place's sea floor. Each stage runs inside FlatFloorSlice, and a yield
    /// follows so the next stage starts on a fresh frame. A failed slice ends the coroutine and
    /// leaves run.Said unset; a finished run writes a six-part summary there.
    /// </summary>
    private static IEnumerator FlatSeaFloorParts(ChainInstance place, FinalAscentShoreFlat.Layout plan, Vector3 o, Transform segment, List<PropSpawner> plateau, FlatFloorRun run)
    {
        FlatFloorBuilt fb = null;
        List<GameObject> rocks = null, clusters = null, big = null, flats = null;
        FlatCoralWork coral = null;
        long ms = 0L;
        // The bed slice creates the FlatFloorBuilt and registers it under the place index before
        // any later stage uses fb.
        bool beds = FlatFloorSlice(place, "sea floor beds", delegate
        {
            FinalAscentFloorKit.Preload(); fb = new FlatFloorBuilt(); FlatFloorKept[place.Index] = fb;
            // The water material comes from a child named "Water (1)" when present; otherwise it
            // stays null.
            Transform water = segment.Find("Water (1)");
            Renderer wr = water != null ? water.GetComponentInChildren<Renderer>(true) : null;
            fb.Water = wr != null ? wr.sharedMaterial : null;
            var go = new GameObject(FlatReefName);
            // The reef parent goes last among the segment's children, and garden stones are later
            // copied under it.
            go.transform.SetParent(segment, false); go.transform.SetAsLastSibling();
            fb.Reef = go.transform;
            // RocksBig is listed in rocks too, so big is a subset that later stages prefer,
            // falling back to rocks when it is empty.
            rocks = FlatPropsOf(segment, "Default/PlateauRocks/RocksSmall", "Default/PlateauRocks/RocksBig");
            clusters = FlatPropsOf(segment, "Default/PlateauRocks/BassaltClusters");
            big = FlatPropsOf(segment, "Default/PlateauRocks/RocksBig");
            flats = FlatPropsOf(segment, "Default/PlateauRocks/Rocks Flat");
            coral = FlatCoralsBegin(plan, o, fb, segment, rocks, clusters, ref run.Print);
        }, ref ms);
        FlatTimes.Add("sea floor beds " + ms.ToString(CultureInfo.InvariantCulture));
        if (!beds) yield break;
        // When coral.Done is null, heads and then cells are built here over several frames.
        if (coral.Done == null)
        {
            ms = 0L;
            while (!coral.HeadsDone)
            {
                yield return null;
                // Each heads slice gets FlatFloorSliceMs as its budget, and the loop repeats until
                // HeadsDone; ms sums the time of every slice in the stage.
                if (!FlatFloorSlice(place, "coral heads", delegate { FlatCoralHeads(coral, plan, o, fb, rocks, clusters, ref run.Print, FlatFloorSliceMs); }, ref ms)) yield break;
            }
            FlatTimes.Add("coral heads " + ms.ToString(CultureInfo.InvariantCulture));
            ms = 0L;
            while (!coral.CellsDone)
            {
                yield return null;
                // Cells follow the same pattern, running slice by slice until CellsDone.
                if (!FlatFloorSlice(place, "coral cells", delegate { FlatCoralCells(coral, o, fb, FlatFloorSliceMs); }, ref ms)) yield break;
            }
            FlatTimes.Add("coral cells " + ms.ToString(CultureInfo.InvariantCulture));
        }
        string corals = FlatCoralSummary(coral, plan);
        string gardens = null, ruins = null, finds = null, rest = null;
        yield return null;
        ms = 0L;
        bool grown = FlatFloorSlice(place, "gardens and ruins", delegate
        {
            // KeepAlive ticks between the two heavy calls of this slice.
            gardens = FlatGardens(plan, o, fb, big.Count > 0 ? big : rocks, flats, ref run.Print);
            FinalAscentKeepAlive.Tick();
            ruins = FlatRuins(plan, o, fb, ref run.Print);
        }, ref ms);
        FlatTimes.Add("gardens and ruins " + ms.ToString(CultureInfo.InvariantCulture));
        if (!grown) yield break;
        yield return null;
        ms = 0L;
        bool found = FlatFloorSlice(place, "finds", delegate { finds = FlatFinds(place, plan, o, segment, fb, plateau, big.Count > 0 ? big : rocks, flats, ref run.Print); }, ref ms);
        FlatTimes.Add("finds " + ms.ToString(CultureInfo.InvariantCulture));
        if (!found) yield break;
        yield return null;
        ms = 0L;
        // Runs FlatSeaFloorRules, which adjusts spawners and adds the nests.
        bool ruled = FlatFloorSlice(place, "nests", delegate { rest = FlatSeaFloorRules(place, plan, o, segment, plateau, ref run.Print); }, ref ms);
        FlatTimes.Add("nests " + ms.ToString(CultureInfo.InvariantCulture));
        if (!ruled) yield break;
        // The summary order is corals, gardens, ruins, rules with nests, floor summary, then
        // finds.
        run.Said = string.Format(CultureInfo.InvariantCulture, "{0}; {1}; {2}; {3}; {4}; {5}", corals, gardens, ruins, rest, FinalAscentShoreFlat.FloorSummary(plan), finds);
    }

    /// <summary>
    /// Adjusts plateau spawners, adds nests, and returns a summary. Urchin hazard spawners gain a
    /// seat modifier once. Spawners present before nesting get coral keep rules, and those appended
    /// by FlatNests get both coral keep rules and a find keep constraint.
    /// </summary>
    private static string FlatSeaFloorRules(ChainInstance place, FinalAscentShoreFlat.Layout plan, Vector3 o, Transform segment, List<PropSpawner> plateau, ref uint print)
    {
        int urchins = 0;
        // FlatShrinks stops a spawner that already has a shrink or seat modifier from getting a
        // second one.
        foreach (PropSpawner spawner in plateau) if (spawner != null && FlatHazard(spawner) && FinalAscentNames.Plain(spawner.name).StartsWith("Urchins", StringComparison.Ordinal) && !FlatShrinks(spawner))
        {
            // The modifier list is created when missing, so the Add below cannot hit null.
            spawner.modifiers = spawner.modifiers ?? new List<PropSpawnerMod>();
            spawner.modifiers.Add(new FinalAscentFlatUrchinSeat { Factor = 0.5f, OffSandOnly = true });
            urchins++;
        }

        FinalAscentKeepAlive.Tick();
        int keepOff = FlatCoralKeep(plan, o, plateau, 0, false);
        // idFrom marks where the spawners appended by FlatNests begin, so the two FlatCoralKeep
        // calls cover old and new spawners separately.
        int idFrom = plateau.Count;
        string nests = FlatNests(place, plan, o, segment, plateau, ref print);
        keepOff += FlatCoralKeep(plan, o, plateau, idFrom, true);
        // the spawners the nests added keep off the finds as well
        float[] discs = FlatFindDiscs(plan);
        for (int i = idFrom; i < plateau.Count; i++)
        {
            PropSpawner added = plateau[i];
            if (added == null) continue;
            added.constraints = added.constraints ?? new List<PropSpawnerConstraint>();
            // Any earlier find keep is removed first, so repeated runs do not stack constraints on
            // one spawner.
            added.constraints.RemoveAll(c => c is FinalAscentFlatFindKeep);
            // Every new spawner shares the same disc array and the segment origin.
            added.constraints.Add(new FinalAscentFlatFindKeep { Origin = o, Discs = discs });
        }
        return string.Format(CultureInfo.InvariantCulture, "{0} urchin tile(s) shrink off the sand; {1} tile(s) keep out of coral heads; {2}", urchins, keepOff, nests);
    }

    // One slice of one floor build, with its own stopwatch; reported false when the slice threw.
    private static bool FlatFloorSlice(ChainInstance place, string what, Action slice, ref long ms)
    {
        Stopwatch look = Stopwatch.StartNew();
        // A throw is logged with the stage name and a one-based slot number, and the slice reports
        // false.
        try { slice(); return true; }
        catch (Exception e) { Plugin.Log.LogError(string.Format("{0} Grow Shore slot {1}: flat {2} failed: {3}", Tag, place.Index + 1, what, e)); return false; }
        finally
        {
            // finally runs both on success and on a throw, so the stage time and the keep-alive
            // tick happen either way.
            ms += look.ElapsedMilliseconds;
            FinalAscentKeepAlive.Tick();
        }
    }

    /// <summary>
    /// Collects the distinct prop prefabs of the spawners at the given paths, using the override
    /// list when overrideProps is set. Only props with a mesh and without a PhotonView or Item are
    /// kept, so networked objects and items are left out; paths with no spawner add nothing.
    /// </summary>
    private static List<GameObject> FlatPropsOf(Transform segment, params string[] paths)
    {
        var found = new List<GameObject>();
        foreach (string path in paths)
        {
            Transform at = ShoreFind(segment, path);
            PropSpawner spawner = at != null ? at.GetComponent<PropSpawner>() : null;
            if (spawner == null) continue;
            GameObject[] list = spawner.overrideProps && spawner.overridePropsList != null ? spawner.overridePropsList.gameObjects : spawner.props;
            // A null prop list is treated as empty.
            if (list == null) list = new GameObject[0];
            foreach (GameObject prop in list) if (prop != null && !found.Contains(prop) && prop.GetComponentInChildren<MeshFilter>(true) != null && prop.GetComponentInChildren<PhotonView>(true) == null && prop.GetComponentInChildren<Item>(true) == null) found.Add(prop);
        }
        return found;
    }

    /// <summary>
    /// True when a spawner already carries a flat shrink or urchin seat modifier; a null modifier
    /// list counts as none.
    /// </summary>
    private static bool FlatShrinks(PropSpawner spawner)
    {
        if (spawner.modifiers == null) return false;
        foreach (PropSpawnerMod modifier in spawner.modifiers) if (modifier is FinalAscentFlatShrink || modifier is FinalAscentFlatUrchinSeat) return true;
        return false;
    }

    // No shadows, and every collider off the terrain map mask moves to the "Map" layer.
    private static void FlatSolid(GameObject made)
    {
        // NameToLayer returns -1 for a missing layer, and then no collider is moved.
        int map = LayerMask.NameToLayer("Map");
        foreach (Renderer one in made.GetComponentsInChildren<Renderer>(true)) one.shadowCastingMode = ShadowCastingMode.Off;
        // Colliders already on a layer inside terrainMapMask keep their layer.
        foreach (Collider cut in made.GetComponentsInChildren<Collider>(true))
            if (map >= 0 && (HelperFunctions.terrainMapMask.value & (1 << cut.gameObject.layer)) == 0) cut.gameObject.layer = map;
    }

    /// <summary>
    /// Places boulder copies in every planned garden ring and returns a summary. Each ring samples
    /// candidates in its bounding square. A candidate must lie in the circle, above a noise
    /// threshold, clear of other stones in the ring and of other floor discs, and no higher than
    /// 2.6. Stones are scaled to a rolled footprint and sunk into the sand.
    /// </summary>
    private static string FlatGardens(FinalAscentShoreFlat.Layout plan, Vector3 o, FlatFloorBuilt fb, List<GameObject> big, List<GameObject> flats, ref uint print)
    {
        // Returns early for an empty plan or no prefabs, with a message that tells which.
        if (plan.Gardens.Count == 0 || big.Count + flats.Count == 0) return plan.Gardens.Count != 0 ? "no boulder prefab - no rock gardens" : "no rock gardens planned";
        float top = 2.6f;
        for (int g = 0; g < plan.Gardens.Count; g++)
        {
            FinalAscentShoreFlat.FloorSpot ring = plan.Gardens[g];
            List<Vector3> placed = new List<Vector3>(); // x, z, size
            // Tries match the ring area in pitch squares: a radius of three pitches gives ceil(9π)
            // = 29 tries, and a ring stops at 40 placed stones.
            for (int roll = Mathf.CeilToInt(Mathf.PI * ring.R * ring.R / (GardenPitch * GardenPitch)), i = 0; i < roll && placed.Count < 40; i++)
            {
                uint pick = FinalAscentSummitScree.Mix(ring.Seed, 1700u, (uint)i);
                // Positions are snapped by Round16 before any test, so the tested and placed
                // coordinates agree.
                float x = Round16(ring.X + ring.R * (2f * FinalAscentSummitScree.Roll(pick, 1) - 1f)), z = Round16(ring.Z + ring.R * (2f * FinalAscentSummitScree.Roll(pick, 2) - 1f));
                float along = x - ring.X, across = z - ring.Z, reach = Mathf.Sqrt(along * along + across * across) / ring.R;
                // The noise is sampled at x/9, z/9 with the ring seed, and points below GardenGap
                // stay empty.
                if (reach > 1f || FinalAscentExitLip.Signed(x / 9f, z / 9f, ring.Seed) < GardenGap) continue;
                // the edge of the ring thins outward
                if (reach > 0.75f && FinalAscentSummitScree.Roll(pick, 3) > (1 - reach) * 4f) continue;
                // With both lists present, rolls under 0.4 pick a flat stone; an empty list forces
                // the other one.
                bool flat = flats.Count > 0 && (big.Count == 0 || FinalAscentSummitScree.Roll(pick, 4) < 0.4f);
                float cone = flat ? Mathf.Lerp(1.6f, 3f, FinalAscentSummitScree.Roll(pick, 5)) : Mathf.Lerp(0.9f, 2.6f, FinalAscentSummitScree.Roll(pick, 5));
                bool touching = false;
                foreach (Vector3 other in placed)
                {
                    // placed stores x, z and size in a Vector3's x, y and z; two stones clash when
                    // closer than 0.55 times their summed widths.
                    float dx = x - other.x, dz = z - other.y, gap = 0.55f * (cone + other.z);
                    touching |= dx * dx + dz * dz < gap * gap;
                }
                float floor = FinalAscentShoreFlat.Height(plan, x, z);
                // A candidate is also dropped when its floor is above top, or when FlatOffDiscs
                // finds another disc within half its width plus the margin.
                if (touching || floor > top || !FlatOffDiscs(plan, x, z, 0.5f * cone, g)) continue;
                List<GameObject> prefabs = flat ? flats : big;
                GameObject copy = FinalAscentSummitScree.Copy(prefabs[Mathf.Min(prefabs.Count - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(pick, 6) * prefabs.Count))], fb.Reef, "TFA_Garden" + (g + 1).ToString(CultureInfo.InvariantCulture) + "_" + (placed.Count + 1).ToString(CultureInfo.InvariantCulture));
                if (!copy.activeSelf) copy.SetActive(true);
                Bounds box;
                // A copy without usable bounds is destroyed at once, so nothing stray stays under
                // the reef.
                if (!FlatLocalBounds(copy, out box)) { UnityEngine.Object.DestroyImmediate(copy); continue; }
                // Scale brings the larger horizontal side to cone; the 0.001 floor guards against
                // a zero size.
                float scale = cone / Mathf.Max(0.001f, Mathf.Max(box.size.x, box.size.z));
                // the part above the sand stays under RestPondOut
                float sink = Mathf.Lerp(0.2f, 0.4f, FinalAscentSummitScree.Roll(pick, 7));
                float seat = (1f - sink) * box.size.y * scale, rise = RestPondOut - floor;
                // A stone whose above-sand part is taller than the room under RestPondOut is
                // shrunk to fit, but by no less than a factor of 0.3. For example, seat 3 with
                // rise 1.5 halves the scale.
                if (seat > rise) scale *= Mathf.Max(0.3f, rise / Mathf.Max(0.001f, seat));
                // The buried depth is taken after any shrink, so the stone sinks by its rolled
                // fraction of its final height.
                float half = sink * box.size.y * scale;
                // Angles are whole degrees: tilts of about ±8 and any heading.
                Quaternion rest = Quaternion.Euler(Mathf.Round(16f * FinalAscentSummitScree.Roll(pick, 8) - 8f), Mathf.Round(360f * FinalAscentSummitScree.Roll(pick, 9)), Mathf.Round(16f * FinalAscentSummitScree.Roll(pick, ReefShells) - 8f));
                // Only a stone that FlatPlace accepts is made solid, recorded in Stones and
                // counted toward the ring.
                if (FlatPlace(copy, rest, scale, o, x, z, o.y + floor - half, false))
                {
                    FlatSolid(copy);
                    fb.Stones.Add(copy);
                    placed.Add(new Vector3(x, z, cone));
                    // print folds each stone's name and its offset from the origin into the
                    // running value.
                    print = Print(print, copy.name, copy.transform.position - o);
                }
            }
        }
        return string.Format(CultureInfo.InvariantCulture, "{0} rock garden(s) of {1} stones", plan.Gardens.Count, fb.Stones.Count);
    }

    // A garden stone keeps half a metre off every floor disc but its own ring's.
    private static bool FlatOffDiscs(FinalAscentShoreFlat.Layout plan, float x, float z, float r, int own)
    {
        // The ring's own disc is recognised by exact equality of centre and radius with the garden
        // spot, so only an identical entry is skipped.
        FinalAscentShoreFlat.FloorSpot mine = plan.Gardens[own];
        foreach (Vector3 disc in plan.FloorDiscs)
        {
            if (disc.x == mine.X && disc.y == mine.Z && disc.z == mine.R) continue;
            float dx = x - disc.x, dz = z - disc.y, gap = disc.z + r + 0.5f;
            if (dx * dx + dz * dz < gap * gap) return false;
        }
        return true;
    }
}
