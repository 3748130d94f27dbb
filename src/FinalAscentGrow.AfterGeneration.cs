/*
 * Runs the per-kind passes that follow generation of a chain instance, and holds the height maths
 * they share. GrowCitadel drives the Citadel rebuild in a fixed order and folds each step's
 * numbers into a report, hashed to one print. The AfterGeneration methods mostly count or measure
 * what spawners placed and log it; Shore and Alpine also dress stair ledges, and Tropics and Roots
 * also plant trees. DomeRaise and DomeLower map heights between the un-grown and grown frame
 * through a kind's bands, GrowDome and RiseTravel lift rising hazards to match, and
 * VolcanoCutShift sums the back shifts of a Caldera or Gloom and its paired dome. DomeSelfTest
 * checks these against plan rows and fixed cases through a check callback, and the closing helpers
 * turn percents and salted hashes into giant and silhouette sizes, counts and spots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentGrow
{
    /// <summary>
    /// Grows a Citadel instance by its height growth: the hull, the floors,
    /// the lifted parts, the tile lines, the courses and features, the zones
    /// and the marker, then logs one report line with its print.
    /// </summary>
    private static void GrowCitadel(ChainInstance place, int percent)
    {
        // Only upward growth is handled: a zero or negative dH, or a Citadel spec with no bands,
        // logs a warning and leaves the instance untouched.
        float dH = place.Grow.y;
        float[] bands = Of(ChainKind.Citadel).Bands;
        if (dH <= 0f || bands == null)
        {
            Plugin.Log.LogWarning($"{Tag} Grow Citadel slot {place.Index + 1} p{percent:000}: no height growth - left as is.");
            return;
        }

        // campY is the root's world height; the band limits are compared against heights taken
        // relative to it.
        Transform seg = place.Root.transform;
        float campY = (float)seg.position.y;
        // The report collects counts from every step below, and its Print list is hashed at the
        // end, so percent and dH are its first two entries and any step that adds to it changes
        // the final print.
        CitadelReport report = new CitadelReport();
        report.Print.Add(percent);
        report.Print.Add(dH);

        // The order matters: each step gets the same dH and bands, and later steps read the
        // report's fields (such as Skin) that earlier ones fill in.
        CitadelStretchHull(seg, bands, dH, campY, report);
        CitadelStackFloors(seg, dH, report);
        CitadelLiftParts(place, seg, bands, dH, campY, report);
        CitadelTileLines(place, seg, bands, dH, campY, report);

        // One list of spots per band pair (bands hold lo/hi pairs), shared by CitadelCourses and
        // CitadelFeatures, so features can see where courses already placed things.
        List<Vector2>[] ownSpots = new List<Vector2>[bands.Length / 2];
        for (int band = 0; band < ownSpots.Length; band++)
        {
            ownSpots[band] = new List<Vector2>();
        }
        CitadelCourses(seg, bands, dH, report.Skin, place.Index, ownSpots, report);
        // A failure in the features step is caught so the zones and marker still follow; it is
        // recorded in the print, which then differs from a run where features succeeded.
        try
        {
            CitadelFeatures(seg, bands, dH, report.Skin, place.Index, ownSpots, report);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[FinalAscent] Grow Citadel: outer features failed ({e.GetBaseException().Message}) - left out.");
            report.Print.Add("features failed");
        }
        // Skin is only passed to the courses and features calls, so it is cleared once both are
        // done.
        report.Skin = null;
        CitadelStretchZones(seg, bands, dH, campY, report);
        CitadelFollowMarker(seg, dH, report);
        // The print is a single 32-bit hash of every value the steps added, logged as eight hex
        // digits so two runs can be compared by one number.
        uint print = Print(report.Print.ToArray());
        // The format indices are not in argument order: {15} to {29} come after {14}, so a new
        // field must take the next free index and keep its position in the argument list.
        Plugin.Log.LogInfo(string.Format(
            CultureInfo.InvariantCulture,
            "{0} Grow Citadel slot {1} p{2:000}: dY +{3:0.0}, hull {4} meshes {5} vertices, {6} T-junctions sealed in {7} triangles, {15} -> {16} triangles ({17} rows), {18} colliders (cook {19}), {8}, {9} parts lifted, {10} lines with {11} tiles ({20} wall lines all round), {21} overlay rings ({22} triangles, {23} broken), {24} plank rows and {25} gold bands from {26} slices in {27} band meshes ({28} triangles, {29} skipped), {12}, {13}, print {14:X8}",
            Tag, place.Index + 1, percent, dH, report.Meshes, report.Vertices, report.Tees, report.Hosts, report.Floors,
            report.Lifted, report.Lines, report.LineTiles, report.Zones, report.Marker, print,
            report.TrianglesBefore, report.TrianglesAfter, report.Rows, report.Colliders, report.Cook, report.Walls,
            report.Courses, report.CourseTriangles, report.Broken, report.Planks, report.Golds, report.FeatureSlices,
            report.FeatureMeshes, report.FeatureTriangles, report.FeatureSkipped));
    }

    /// <summary>
    /// Dresses the shore's stair ledges above 100 % and counts what the
    /// tiled prop spawners (names with a '~' suffix) and their originals placed.
    /// </summary>
    private static void AfterGenerationShore(ChainInstance place, int percent)
    {
        // Without a root or a shore segment under it, nothing is dressed or counted.
        Transform seg = place.Root != null ? ShoreFind(place.Root.transform, ShoreSegmentName) : null;
        if (seg == null)
        {
            return;
        }

        if (percent > 100)
        {
            Plugin.Log.LogInfo($"{Tag} Grow Shore slot {place.Index + 1} p{percent:000}: shore kit on {DressLedges(place, seg)} " +
                $"stair ledges.");
        }

        // Two passes over the active spawners: the first collects tiles, whose plain name holds a
        // '~' after at least one character, keyed by parent instance ID plus the name before the
        // '~'; the second sums the children of each original whose parent and full plain name
        // match such a key. For example, tiles "Rocks~1" and "Rocks~2" under one parent add one
        // key, and an original "Rocks" under that same parent is counted once.
        HashSet<string> woven = new HashSet<string>();
        int wovenPad = 0;
        int wovenProps = 0;
        foreach (PropSpawner pad in seg.GetComponentsInChildren<PropSpawner>(false))
        {
            string patchName = FinalAscentNames.Plain(pad.name);
            int cut = patchName.IndexOf('~');
            // cut > 0 skips names that start with '~', which would leave an empty prefix.
            if (cut > 0)
            {
                woven.Add(pad.transform.parent.GetInstanceID().ToString(CultureInfo.InvariantCulture) + "|" + patchName[..cut]);
                wovenPad++;
                wovenProps += pad.transform.childCount;
            }
        }

        int all = 0;
        foreach (PropSpawner pad in seg.GetComponentsInChildren<PropSpawner>(false))
        {
            string key = pad.transform.parent.GetInstanceID().ToString(CultureInfo.InvariantCulture) + "|" + FinalAscentNames.Plain(pad.name);
            if (woven.Contains(key))
            {
                all += pad.transform.childCount;
            }
        }

        // woven.Count counts distinct keys, so an original absent under that parent still adds to
        // it while placing nothing.
        Plugin.Log.LogInfo($"{Tag} Grow Shore slot {place.Index + 1} p{percent:000}: placed {all} by {woven.Count} " +
            $"tiled originals, {wovenProps} by {wovenPad} tiles.");
    }

    /// <summary>
    /// Reports the giants and plants the Tropics trees on a lowered instance.
    /// </summary>
    private static void AfterGenerationTropics(ChainInstance place, int percent)
    {
        GiantReport(place);
        // Trees are planted only when the instance was lowered; a grown or unchanged Tropics only
        // gets the giant report.
        if (place.Grow.y < 0f)
        {
            ForestTrees(place, Tropics, TropicsTrees);
        }
    }

    /// <summary>
    /// Reports the giants and plants the Roots trees unless the instance grew.
    /// </summary>
    private static void AfterGenerationRoots(ChainInstance place, int percent)
    {
        GiantReport(place);
        // A grown Roots instance stops here, so trees are planted only at zero or negative height
        // growth.
        if (place.Grow.y > 0f)
        {
            return;
        }
        ForestTrees(place, Roots, place.Grow.y > 0f ? RootsGrowTrees : RootsLowTrees);
    }

    /// <summary>
    /// Dresses the Alpine stair ledges above 100 %, the extra ledges first.
    /// </summary>
    private static void AfterGenerationAlpine(ChainInstance place, int percent)
    {
        if (percent <= 100 || place.Root == null)
        {
            return;
        }

        Transform seg = AlpineAt(place.Root.transform, AlpineSegment);
        if (seg == null)
        {
            return;
        }

        int tall = 0;
        // The extra ledges are taken out of AlpineLedgesMore before dressing, so a second call for
        // the same index dresses only the normal ledges.
        if (AlpineLedgesMore.TryGetValue(place.Index, out StairLedges extra))
        {
            AlpineLedgesMore.Remove(place.Index);
            // The normal ledges' Keep entries are appended to the extra set's Keep, so dressing
            // the extra ledges also sees the kept entries of the normal ones; the normal set
            // itself is not changed.
            if (Ledges.TryGetValue(place.Index, out StairLedges tile) && tile != null && extra != null)
            {
                extra.Keep.AddRange(tile.Keep);
            }

            // The extra ledges get their own object and label prefixes; the returned ledge counts
            // of both calls are summed into the logged total.
            tall += DressLedges(place, seg, extra, "TFA_StairDecor L", "stair ledge L ");
        }

        tall += DressLedges(place, seg);

        Plugin.Log.LogInfo($"{Tag} Grow Alpine slot {place.Index + 1} p{percent:000}: Alpine kit on {tall} stair ledges.");
    }

    /// <summary>
    /// Measures the Nadir spine end, the islands' top and the slab's bottom
    /// relative to the block's shift, logs the gap and runs the census.
    /// </summary>
    private static void AfterGenerationNadir(ChainInstance place, int percent)
    {
        // Only the first of NadirLineGroups is searched, and the pass stops when either that group
        // or the slab is missing.
        Transform seg = place.Root.transform.Find(NadirSegment);
        Transform lines = seg != null ? seg.Find(NadirLineGroups[0]) : null;
        Transform lid = seg != null ? seg.Find(NadirSlab) : null;
        if (lines == null || lid == null)
        {
            return;
        }

        // Every height below is taken relative to the block's shift, so the logged numbers stay
        // comparable with an unshifted block.
        float origin = FinalAscentNadirBlock.ShiftOf(place.Root).y;
        float top = float.NegativeInfinity;
        float spineEnd = float.NegativeInfinity;
        int island = 0;
        foreach (Transform child in lines)
        {
            string part = FinalAscentNames.Plain(child.name);
            PropSpawner_Line spawner = child.GetComponent<PropSpawner_Line>();
            if (spawner == null)
            {
                continue;
            }

            // The spine and every "Islands Bottom~" tile count: the spine end is the spawner's
            // centre plus half its height along its own up axis, and the island top is the highest
            // mesh span found under it.
            if (part == NadirSpine || part.StartsWith("Islands Bottom~", StringComparison.Ordinal))
            {
                spineEnd = Mathf.Max(spineEnd, (child.position + child.up * (spawner.height * 0.5f)).y - origin);
                foreach (MeshFilter mesh in child.GetComponentsInChildren<MeshFilter>(true))
                {
                    // The second out value of NadirMeshSpan is used as the top here, and the first
                    // as the slab's bottom below.
                    if (NadirMeshSpan(mesh, out _, out float span))
                    {
                        top = Mathf.Max(top, span - origin);
                    }
                }

                // The island count is the number of children under each counted spawner.
                island += child.childCount;
            }
        }

        MeshFilter slab = lid.GetComponent<MeshFilter>();
        // Without a mesh on the slab the bottom is NaN, and so is the logged gap; a negative gap
        // means the islands reach above the slab's bottom.
        float bottom = slab != null && NadirMeshSpan(slab, out float min, out _) ? min - origin : float.NaN;
        Plugin.Log.LogInfo(string.Format(
            CultureInfo.InvariantCulture,
            "{0} Grow Nadir slot {1} p{2:000}: spine end y {3:0.0}, {4} islands up to y {5:0.0}, slab bottom y {6:0.0}, gap {7:+0.0;-0.0} (vanilla frame)",
            Tag, place.Index + 1, percent, spineEnd, island, top, bottom, bottom - top));
        NadirCensus(place, seg, percent);
    }

    /// <summary>
    /// Logs the Caldera's tiled field spawners: placements against originals.
    /// </summary>
    private static void AfterGenerationCaldera(ChainInstance place, int percent)
    {
        // Only roots registered in CalderaTiles are reported; each entry pairs a spawner with its
        // originals' placement count.
        if (place.Root == null || !CalderaTiles.TryGetValue(place.Root, out List<KeyValuePair<PropSpawner, int>> sets))
        {
            return;
        }

        List<string> lines = new List<string>();
        int props = 0;
        int originals = 0;
        foreach (KeyValuePair<PropSpawner, int> set in sets)
        {
            // A destroyed spawner compares equal to null in Unity and is skipped, adding nothing
            // to either total.
            if (set.Key == null)
            {
                continue;
            }

            // A spawner's placements are its child count, logged as made/original, e.g. "Field
            // 42/40".
            int made = set.Key.transform.childCount;
            props += made;
            originals += set.Value;
            lines.Add($"{set.Key.name} {made}/{set.Value}");
        }

        Plugin.Log.LogInfo($"{Tag} Grow Caldera slot {place.Index + 1} p{percent:000}: " +
            $"field placements {props}/{originals}: {string.Join(", ", lines)}.");
    }

    /// <summary>
    /// Logs the Kiln shaft's tiled line spawners and the height range of its
    /// lava falls in the root frame.
    /// </summary>
    private static void AfterGenerationKiln(ChainInstance place, int percent)
    {
        Transform seg = place.Root.transform;
        Transform shaft = seg.Find(KilnSegmentPath);
        if (shaft == null)
        {
            return;
        }

        Dictionary<string, int[]> tiled = new Dictionary<string, int[]>();
        // Inactive spawners are included. Spawners are grouped by the raw name before the first
        // '~', so "Wall~3" joins "Wall" and a name without '~' is its own prefix; each pair holds
        // the spawner count and the summed child count.
        foreach (PropSpawner_Line line in shaft.GetComponentsInChildren<PropSpawner_Line>(true))
        {
            string name = line.name;
            int cut = name.IndexOf('~');
            string prefix = cut >= 0 ? name[..cut] : name;
            if (!tiled.TryGetValue(prefix, out int[] pair))
            {
                tiled[prefix] = pair = new int[2];
            }

            pair[0]++;
            pair[1] += line.transform.childCount;
        }

        List<string> measured = new List<string>();
        foreach (KeyValuePair<string, int[]> pair in tiled)
        {
            // Only prefixes with more than one spawner are reported, so a lone untiled spawner
            // does not appear.
            if (pair.Value[0] > 1)
            {
                measured.Add($"'{pair.Key}' {pair.Value[0]} spawners {pair.Value[1]} props");
            }
        }

        List<string> falls = new List<string>();
        foreach (string root in new[] { KilnFallsPath, "Volcano/Volcano_Segment/Lights" })
        {
            Transform tree = seg.Find(root);
            if (tree == null)
            {
                continue;
            }

            foreach (LavaRiver river in tree.GetComponentsInChildren<LavaRiver>(true))
            {
                if (river.frames == null || river.frames.Count == 0 || FinalAscentSolo.UnderHidden(river.transform))
                {
                    continue;  // A disabled branch's river spreads nothing at runtime.
                }

                // A river's range runs from its lowest to its highest frame y, logged relative to
                // the root; its parent's name, or "?", labels it.
                float crest = float.MinValue;
                float foot = float.MaxValue;
                foreach (LavaRiver.LavaRiverFrame frame in river.frames)
                {
                    crest = Mathf.Max(crest, (float)frame.position.y);
                    foot = Mathf.Min(foot, (float)frame.position.y);
                }
                falls.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} y {1:0}-{2:0} ({3} frames)",
                    river.transform.parent != null ? river.transform.parent.name : "?",
                    foot - seg.position.y,
                    crest - seg.position.y,
                    river.frames.Count));
            }
        }

        string report = $"{Tag} Grow Kiln slot {place.Index + 1} p{percent:000}: shaft " +
            (measured.Count > 0 ? string.Join(", ", measured) : "no tiled spawners") +
            "; lava falls " + (falls.Count > 0 ? string.Join(", ", falls) : "none") + " (root frame).";
        Plugin.Log.LogInfo(report);
    }

    /// <summary>
    /// Logs the Citadel tower stackers' floors, top floor height and plan
    /// print in the root frame, then the trap clearance check.
    /// </summary>
    private static void AfterGenerationCitadel(ChainInstance place, int percent)
    {
        // Without the Citadel segment nothing is logged, not even the trap check.
        Transform seg = place.Root.transform.Find(CitadelSegmentPath);
        if (seg == null)
        {
            return;
        }

        List<string> parts = new List<string>();
        foreach (string path in CitadelStackers)
        {
            Transform pile = seg.Find(path);
            Peak.TowerStacker stacker = pile != null ? pile.GetComponent<Peak.TowerStacker>() : null;
            if (stacker == null)
            {
                continue;
            }

            // Each stacker contributes its floor count, the root-relative height of its last floor
            // (NaN when the stack is empty or that floor is gone) and a hash of its plan string,
            // an empty plan when none is known.
            string plan = FinalAscentTowerStackerPatch.PlanOf(stacker) ?? "";
            int count = stacker.stack != null ? stacker.stack.Count : 0;
            float top = count > 0 && stacker.stack[count - 1] != null
                ? (float)stacker.stack[count - 1].transform.position.y - (float)place.Root.transform.position.y
                : float.NaN;
            parts.Add(string.Format(CultureInfo.InvariantCulture,
                "'{0}' {1} floors (first added {2}), top floor y {3:0.0}, plan {4:X8}",
                path, count, FinalAscentTowerStackerPatch.FirstAdded(stacker), top, Print(plan)));
        }

        Plugin.Log.LogInfo($"{Tag} Grow Citadel slot {place.Index + 1} p{percent:000}: tower " +
            (parts.Count > 0 ? string.Join(" / ", parts) : "stackers missing") + " (root frame).");

        // The trap check's result is logged as a warning when it flags anything, else as info; an
        // exception is reduced to one warning, so the after-generation pass still finishes.
        try
        {
            string clearance = CitadelTrapCheck(place.Root.transform, out int flagged);
            string report = $"{Tag} Grow Citadel slot {place.Index + 1} p{percent:000}: {clearance}.";
            if (flagged > 0)
            {
                Plugin.Log.LogWarning(report);
            }
            else
            {
                Plugin.Log.LogInfo(report);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[FinalAscent] Grow Citadel: trap clearance check failed ({e.GetBaseException().Message}).");
        }
    }

    /// <summary>
    /// Maps a height y through a grown dome: unchanged up to the first band,
    /// each band stretched by its share of dH, and +dH above the last band.
    /// </summary>
    internal static float DomeRaise(float[] bands, float dH, float y)
    {
        // Fewer than two entries or zero growth is the identity map.
        if (bands == null || bands.Length < 2 || dH == 0f)
        {
            return y;
        }

        // Bands are lo/hi pairs and each band gets dH in proportion to its own length over the
        // summed length. E.g. bands {10,20,30,50}, dH 30: length 30, band one gets 10 and band two
        // gets 20; y 5 stays 5, y 15 becomes 20, y 25 becomes 35, y 40 becomes 60 and y 60 becomes
        // 90.
        float length = BandLength(bands);
        float acc = 0f;  // grown height of everything below the cursor
        for (int i = 0; i + 1 < bands.Length; i += 2)
        {
            float lo = bands[i];
            float hi = bands[i + 1];
            if (y <= lo)
            {
                return y + acc;
            }

            float span = dH * (hi - lo) / length;
            // Inside a band the point moves by the growth of the bands below plus its linear share
            // of this band's growth.
            if (y < hi)
            {
                return y + acc + (y - lo) / (hi - lo) * span;
            }

            acc += span;
        }

        // A point above the last band, or beyond an odd trailing entry, moves by all of dH.
        return y + dH;
    }

    /// <summary>
    /// The inverse of DomeRaise, for reading back where a grown body sits on
    /// the un-grown frame.
    /// </summary>
    internal static float DomeLower(float[] bands, float dH, float y)
    {
        if (bands == null || bands.Length < 2 || dH == 0f)
        {
            return y;
        }

        // Walks the same bands in grown coordinates: gaps below each band end at lo + acc, and
        // each band spans up to hi + acc + span. With bands {10,20,30,50} and dH 30, y 20 maps
        // back to 15 and y 60 back to 40.
        float length = BandLength(bands);
        float acc = 0f;  // grown height of everything below the cursor
        for (int i = 0; i + 1 < bands.Length; i += 2)
        {
            float lo = bands[i];
            float hi = bands[i + 1];
            float span = dH * (hi - lo) / length;
            if (y <= lo + acc)
            {
                return y - acc;
            }

            if (y < hi + acc + span)
            {
                // The grown band of length (hi - lo + span) is squeezed back linearly onto [lo,
                // hi].
                return lo + (y - lo - acc) / (hi - lo + span) * (hi - lo);
            }

            acc += span;
        }

        return y - dH;
    }

    /// <summary>
    /// Total length of all lo/hi pairs; an odd trailing entry is ignored.
    /// </summary>
    private static float BandLength(float[] bands)
    {
        float sum = 0f;
        for (int i = 0; i + 1 < bands.Length; i += 2)
        {
            sum += bands[i + 1] - bands[i];
        }

        return sum;
    }

    /// <summary>
    /// Applies the band map only to a dome with non-zero height growth; any other instance keeps y.
    /// </summary>
    internal static float DomeRaise(ChainInstance place, float y)
    {
        return IsGrownDome(place) ? DomeRaise(Of(place.Kind).Bands, place.Grow.y, y) : y;
    }

    internal static float DomeLower(ChainInstance place, float y)
    {
        return IsGrownDome(place) ? DomeLower(Of(place.Kind).Bands, place.Grow.y, y) : y;
    }

    private static bool IsGrownDome(ChainInstance place)
    {
        return place != null && FinalAscentChain.IsDome(place.Kind) && place.Grow.y != 0f;
    }

    /// <summary>
    /// A rising hazard's travel time scaled with its lengthened way, so it
    /// keeps its speed; ways of 1 or less stay as they are.
    /// </summary>
    internal static float RiseTravel(float travel, float way, float dH)
    {
        // Keeps speed way/travel constant over the longer way. E.g. travel 1200 s over 315.4 with
        // dH 730 gives 1200 * 1045.4 / 315.4, about 3977 s.
        return way > 1f ? travel * (way + dH) / way : travel;
    }

    /// <summary>
    /// Raises the top of every rising hazard above the first band by dH,
    /// keeps its minimum height in place, scales its travel time and logs
    /// the result. Returns the number of hazards changed.
    /// </summary>
    private static int GrowDome(ChainInstance place)
    {
        float dH = place.Grow.y;
        float[] bands = Of(place.Kind).Bands;
        // A shrinking or unchanged dome, or a kind without bands, is left alone and reports zero
        // hazards.
        if (dH <= 0f || bands == null)
        {
            Plugin.Log.LogWarning($"{Tag} Grow {place.Kind} slot {place.Index + 1}: no height growth or bands - dome left as is.");
            return 0;
        }

        float campY = (float)place.Root.transform.position.y;
        List<string> hazards = new List<string>();
        foreach (LavaRising rising in place.Root.GetComponentsInChildren<LavaRising>(true))
        {
            // RisingField hazards, hazards missing a top or lava, and hazards whose top sits at or
            // below the first band relative to the camp are left unchanged.
            if (rising.risingFieldType == LavaRising.RisingFieldType.RisingField ||
                rising.topTransform == null || rising.lava == null ||
                (float)rising.topTransform.position.y - campY <= bands[0])
            {
                continue;
            }

            // The minimum-height transform's position is saved before the top moves and restored
            // after, so the top's move leaves the minimum height where it was.
            Transform goal = rising.heightMinimumTransform;
            Vector3? goalRest = goal != null ? goal.position : (Vector3?)null;
            // The way is measured from the lava up to the top before the top is raised, so
            // RiseTravel scales by the old length.
            float way = (float)rising.topTransform.position.y - (float)rising.lava.transform.position.y;
            float scaled = RiseTravel(rising.travelTime, way, dH);
            rising.topTransform.position += new Vector3(0f, dH, 0f);
            if (goalRest != null)
            {
                goal.position = goalRest.Value;
            }

            // The log line is built before travelTime is replaced, so it shows the old and new
            // travel time side by side.
            hazards.Add(string.Format(
                CultureInfo.InvariantCulture,
                "{0} top {1:0.0} travel {2:0.0}s -> {3:0.0}s",
                rising.risingFieldType,
                rising.topTransform.position.y - campY,
                rising.travelTime,
                scaled));
            rising.travelTime = scaled;
        }

        // Lead gives the partner's back set; it is named in the log only when it is non-zero.
        Plugin.Log.LogInfo($"{Tag} Grow {place.Kind} slot {place.Index + 1}: dome +{dH.ToString("0.0", CultureInfo.InvariantCulture)}" +
            (Lead(place) != Vector3.zero ? " on its partner's back set " + FinalAscentBuilder.Fmt(Lead(place)) : "") +
            ", " + (hazards.Count > 0 ? string.Join(" / ", hazards) :
                "no rising hazard above the bands") + ".");

        return hazards.Count;
    }

    /// <summary>
    /// The exclusion cutout's offset for a Caldera or Gloom instance: its own
    /// back shift, plus the shift of a dome paired right after it, whose
    /// height is returned as the lift.
    /// </summary>
    internal static Vector3 VolcanoCutShift(int i, out float lift)
    {
        // Uses the live instance list; the overload below takes any list so the self-test can pass
        // its own.
        return VolcanoCutShift(FinalAscentChain.Instances, i, out lift);
    }

    internal static Vector3 VolcanoCutShift(IList<ChainInstance> places, int i, out float lift)
    {
        lift = 0f;
        // Any index out of range or any other kind gives no shift and no lift.
        if (i < 0 || i >= places.Count || (places[i].Kind != ChainKind.Caldera && places[i].Kind != ChainKind.Gloom))
        {
            return Vector3.zero;
        }

        Vector3 shift = Back(places[i]);
        // The dome counts only when it comes right after this instance and is owned by it; its
        // whole back shift is added and its height becomes the lift.
        if (i + 1 < places.Count && places[i + 1].Owner == i && FinalAscentChain.IsDome(places[i + 1].Kind))
        {
            lift = Back(places[i + 1]).y;
            shift += Back(places[i + 1]);
        }

        return shift;
    }

    internal static void DomeSelfTest(Action<string, bool, string> check)
    {
        foreach (ChainKind kind in new[] { ChainKind.Kiln, ChainKind.Citadel })
        {
            PlanRow row = PlanOf(kind);
            float step = kind == ChainKind.Kiln ? KilnStep : CitadelStep;
            // Each dome kind must grow in height only, with a step within 0.5 of its whole height
            // and exactly four growth entries.
            bool ok = row.Axis == ScaleAxis.Height && Mathf.Abs(step - row.Whole) < 0.5f && row.Growth.Count == 4;
            foreach (int p in new[] { GiantFrom, 300, RestFrom, 500 })
            {
                // Each listed percent's growth must be step * (p - 100) / 100 in y and a whole
                // number of sixteenths, so the later equality checks on heights are exact.
                ok &= row.Growth.TryGetValue(p, out Vector3 growth) &&
                    growth.x == 0f && growth.z == 0f &&
                    growth.y == step * (p - 100) / 100f &&
                    growth.y * 16f == Mathf.Round(growth.y * 16f);
            }
            check($"{kind} grows {step:F0} per +100 % in y only, close to its whole height {row.Whole:F1}", ok, null);

            Spec spec = Of(kind);
            float[] bands = spec.Bands;
            bool sorted = bands != null && bands.Length >= 2 && bands.Length % 2 == 0;
            for (int i = 1; sorted && i < bands.Length; i++)
            {
                sorted = bands[i] > bands[i - 1];
            }
            // The rigid top is the camp height minus the last band's top, and must be at least
            // 100; the cut must also equal the first band's foot.
            float camp = FinalAscentChain.DomeCampY(kind);
            float rigid = camp - (sorted ? bands[bands.Length - 1] : 0f);
            check($"{kind} bands sorted, rigid top {rigid:F1} >= {100f:F0}",
                sorted && rigid >= 100f && spec.Cut == bands[0], null);
            check($"{kind} open above 100 %, no step below 100 %",
                OpenKinds.Contains(kind) && !LowOpenKinds.Contains(kind) && !spec.LowOpen && !HasLowStep(kind), null);

            bool band = sorted;
            // For every whole +100 % from GiantFrom to 500 %, heights from 600 to 1300 in half
            // steps must map without going down and must map back within HullTeeReach; the foot
            // and 7 below it must stay fixed, and the camp must rise by exactly dH.
            for (int p = GiantFrom; sorted && p <= 500; p += 100)
            {
                float dH = step * (p - 100) / 100f;
                float prev = float.MinValue;
                for (float y = 600f; y <= 1300f; y += 0.5f)
                {
                    float up = DomeRaise(bands, dH, y);
                    band &= up >= prev && Mathf.Abs(DomeLower(bands, dH, up) - y) < HullTeeReach;
                    prev = up;
                }

                band &= DomeRaise(bands, dH, bands[0]) == bands[0] && DomeRaise(bands, dH, bands[0] - 7f) == bands[0] - 7f;
                band &= DomeRaise(bands, dH, camp) == camp + dH && Mathf.Abs(DomeLower(bands, dH, camp + dH) - camp) < HullTeeReach;
                band &= Mathf.Abs(DomeRaise(bands, dH, bands[bands.Length - 1]) - (bands[bands.Length - 1] + dH)) < HullTeeReach;
            }
            // The last term checks that zero growth maps TongueLoose to itself.
            check($"{kind} band map monotone, round trip, foot fixed, top + growth", band && DomeRaise(bands, 0f, TongueLoose) == TongueLoose, null);
        }

        check("Kiln music trigger lies under its band", KilnStingerY < KilnBands[0], null);

        // A rising hazard on a lengthened way keeps its vanilla speed.
        const float vanillaRate = 0.26283333f;
        // 1045.4 is the original way of 315.4 plus the 730 growth, so the rate equals the vanilla
        // 315.4 / 1200; a way of 0.5 must keep its travel time.
        float rate = 1045.4f / RiseTravel(1200f, 315.4f, 730f);
        check("rising hazard keeps its speed", Mathf.Abs(rate - vanillaRate) < 1e-5f &&
            RiseTravel(1200f, 0.5f, 730f) == 1200f, RiseTravel(1200f, 315.4f, 730f).ToString("F1", CultureInfo.InvariantCulture));

        // Which instances grow, and that grown keys differ by slot and kind.
        ChainInstance caldera = new ChainInstance { Index = 0, Owner = 0, Kind = ChainKind.Caldera, Percent = 300 };
        ChainInstance dome = new ChainInstance { Index = 1, Owner = 0, Kind = ChainKind.Kiln, Percent = 300 };
        ChainInstance vanilla = new ChainInstance { Index = 1, Owner = 0, Kind = ChainKind.Kiln, Percent = 100 };
        ChainInstance kinLead = new ChainInstance { Index = 2, Owner = 2, Kind = ChainKind.Alpine, Percent = 300, ModId = "x" };
        check("a pair's grown dome grows on its partner's root, once per kind",
            Grows(caldera) && Grows(dome) && !Grows(vanilla) && !Grows(kinLead) &&
            GrownKey(7, ChainKind.Caldera) != GrownKey(7, ChainKind.Kiln) &&
            GrownKey(7, ChainKind.Kiln) != GrownKey(8, ChainKind.Kiln) &&
            GrownKey(-7, ChainKind.Kiln) != GrownKey(7, ChainKind.Kiln), null);

        // The cutout follows Caldera/Gloom and their paired dome.
        Vector3 calderaCut = PlanOf(ChainKind.Caldera).Growth[300];
        Vector3 gloomCut = PlanOf(ChainKind.Gloom).Growth[GiantFrom];
        Vector3 kilnGrow = PlanOf(ChainKind.Kiln).Growth[300];
        Vector3 citadelGrow = PlanOf(ChainKind.Citadel).Growth[GiantFrom];
        // Cases: no growth gives zero; only the head's growth; only the dome's growth, which also
        // becomes the lift; both summed when paired; the dome ignored when unpaired; and a Nadir
        // head, which never gets a cutout.
        bool cut = CutCase(ChainKind.Caldera, Vector3.zero, ChainKind.Kiln, Vector3.zero, true, Vector3.zero, 0f) &&
            CutCase(ChainKind.Caldera, calderaCut, ChainKind.Kiln, Vector3.zero, true, calderaCut, 0f) &&
            CutCase(ChainKind.Caldera, Vector3.zero, ChainKind.Kiln, kilnGrow, true, kilnGrow, kilnGrow.y) &&
            CutCase(ChainKind.Gloom, gloomCut, ChainKind.Citadel, citadelGrow, true, gloomCut + citadelGrow, citadelGrow.y) &&
            CutCase(ChainKind.Gloom, gloomCut, ChainKind.Citadel, citadelGrow, false, gloomCut, 0f) &&
            CutCase(ChainKind.Nadir, Vector3.zero, ChainKind.Citadel, citadelGrow, false, Vector3.zero, 0f);
        check("vanilla Volcano cutout follows Caldera/Gloom and their paired dome, unscaled stays", cut, null);

        CitadelSelfTest(check);
        KilnSelfTest(check);
    }

    private static bool CutCase(ChainKind head, Vector3 headGrow, ChainKind dome, Vector3 domeGrow, bool paired, Vector3 shift, float lift)
    {
        // The head is slot 0 and the dome slot 1, owned by the head only when paired.
        List<ChainInstance> places = new List<ChainInstance>
        {
            new ChainInstance { Index = 0, Owner = 0, Kind = head, Grow = headGrow },
            new ChainInstance { Index = 1, Owner = paired ? 0 : 1, Kind = dome, Grow = domeGrow },
        };
        // Slot 1 is a dome, not a Caldera or Gloom, so it must always give no shift and no lift.
        return VolcanoCutShift(places, 0, out float lift0) == shift && lift0 == lift &&
            VolcanoCutShift(places, 1, out float lift1) == Vector3.zero && lift1 == 0f;
    }

    /// <summary>
    /// The climb factor: 1 below GiantFrom, then 1 + 0.5 per +100 % above
    /// 100 %, capped at 3.
    /// </summary>
    internal static float ClimbFactor(int percent)
    {
        // Below GiantFrom no climb scaling applies.
        if (percent < GiantFrom)
        {
            return 1f;
        }

        // E.g. 300 % gives 2, 350 % gives 2.25, and 500 % or more gives the cap of 3.
        return Mathf.Min(3f, 1f + 0.5f * (percent - 100) / 100f);
    }

    /// <summary>
    /// One silhouette per full +100 % from GiantFrom on, none below.
    /// </summary>
    internal static int SilhouetteCount(int percent)
    {
        // Integer division drops partial steps: 350 % gives 2, 500 % gives 4.
        return percent >= GiantFrom ? (percent - 100) / 100 : 0;
    }

    /// <summary>
    /// A silhouette's scale: 1 below GiantFrom, else 2 plus 0.5 per +100 %
    /// above GiantFrom plus 0.5 u, kept between 2 and 4.
    /// </summary>
    internal static float SilhouetteFactor(int percent, float u)
    {
        if (percent < GiantFrom)
        {
            return 1f;
        }

        // The random part adds up to 0.5 for u in [0, 1). E.g. 200 % above GiantFrom with u 0.5
        // gives 2 + 1 + 0.25 = 3.25; the clamp to 4 holds for large percents.
        return Mathf.Clamp(2f + 0.5f * (percent - GiantFrom) / 100f + 0.5f * u, 2f, 4f);
    }

    /// <summary>
    /// The number of Tropics giants for a height growth: none without growth,
    /// else one per TropicsSpan, between 1 and 6.
    /// </summary>
    internal static int TropicsGiantCount(float dH)
    {
        // The negated test also returns zero for NaN.
        if (!(dH > 0f))
        {
            return 0;
        }

        // Rounded to the nearest whole span, and any positive growth gets at least one giant.
        return Mathf.Clamp(Mathf.RoundToInt(dH / TropicsSpan), 1, 6);
    }

    /// <summary>
    /// The top height of a Tropics giant slot, spread over the growth above the cut.
    /// </summary>
    internal static float TropicsTop(int slot, int count, float cut, float dH)
    {
        // Slots sit at three quarters of their own share of dH above the cut: with 2 giants, slot
        // 0 tops at cut + 0.375 dH and slot 1 at cut + 0.875 dH. Max(1, count) avoids division by
        // zero.
        return cut + dH * (slot + 0.75f) / Mathf.Max(1, count);
    }

    /// <summary>
    /// The gloom fog factor: 2.2 plus u.
    /// </summary>
    internal static float GloomFactor(float u)
    {
        return 2.2f + 1f * u;
    }

    /// <summary>
    /// Steps a climb factor down, at most ShelfTries times and not below 1.2,
    /// while the part's tip would reach above the camp or crowd its shelf.
    /// </summary>
    internal static float ClimbFit(float factor, float height, float reach, float baseY, float campY, float campDistance)
    {
        // A factor that already fits, or is 1.2 or less, is returned unchanged; each failed try
        // lowers it by TrunkKeep through Round16, floored at 1.2. The value after the last step is
        // returned without another test.
        float fit = factor;
        for (int i = 0; i < ShelfTries && fit > 1.2f; fit = Mathf.Max(1.2f, Round16(fit - TrunkKeep)), i++)
        {
            float tip = baseY + height * fit;
            // The tip is too high when it passes LandmarkOver above the camp, and it crowds the
            // shelf when it comes within 25 below the camp while the camp lies within reach * fit
            // + 40 of the part.
            bool over = tip > campY + LandmarkOver;
            bool shelf = tip > campY - 25f && campDistance < reach * fit + 40f;
            if (!over && !shelf)
            {
                break;
            }
        }

        return fit;
    }

    /// <summary>
    /// A salted hash of (a, b) mapped to [0, 1).
    /// </summary>
    internal static float GiantHash01(uint salt, int a, int b)
    {
        // The low 24 bits over 2^24 fit a float's mantissa exactly, so the result lies in [0, 1)
        // and never reaches 1.
        return (float)(FinalAscentSummitScree.Mix(salt, (uint)a, (uint)b) & 0xFFFFFF) / 16777216f;
    }

    /// <summary>
    /// Every flank spot on both sides, in an order shuffled by the salt.
    /// </summary>
    internal static List<Vector2> SilhouetteLattice(uint salt)
    {
        List<KeyValuePair<float, Vector2>> keyed = new List<KeyValuePair<float, Vector2>>();
        // Yields 2 * FlankX.Length * FlankZ.Length spots: surface 0 mirrors each row to negative
        // x, surface 1 keeps it positive, each row paired with every FlankZ band.
        for (int surface = 0; surface < 2; surface++)
        {
            for (int row = 0; row < FlankX.Length; row++)
            {
                for (int band = 0; band < FlankZ.Length; band++)
                {
                    // The hash is keyed by surface * 100 + row and band, so a given salt always
                    // gives the same order.
                    float key = GiantHash01(salt, surface * 100 + row, band);
                    keyed.Add(new KeyValuePair<float, Vector2>(key, new Vector2(surface == 0 ? -FlankX[row] : FlankX[row], FlankZ[band])));
                }
            }
        }

        // A strict total order: the key alone could tie two spots.
        keyed.Sort((p, q) =>
        {
            int c = p.Key.CompareTo(q.Key);
            // Ties in the key fall back to x, then y, so equal keys still sort the same way every
            // run.
            return c != 0 ? c : p.Value.x.CompareTo(q.Value.x) is int x && x != 0 ? x : p.Value.y.CompareTo(q.Value.y);
        });
        List<Vector2> spots = new List<Vector2>(keyed.Count);
        foreach (KeyValuePair<float, Vector2> pair in keyed)
        {
            spots.Add(pair.Value);
        }

        return spots;
    }
}
