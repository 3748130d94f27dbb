/*
 * Removes props that end up buried under a solo, unmodded Caldera lip slot, seats its food spots
 * and scatters its rock and pillar dressing. ClearUnderCalderaLip takes the other slots' roots and
 * the summit cap as holders and tests each prop under their spawners against the lip shape built
 * by CalderaShapeOf. Props of the next slot that stick out past the back edge are kept.
 * CalderaClearPerched then removes props standing on removed ones, and only after that are the
 * buried props destroyed. Every geometry test first subtracts the slot's frame shift, so positions
 * are compared with the shape's columns in slot-local coordinates. The per-slot seed from
 * CalderaSeed drives the shape and also the join that CalderaJoinOf hands to a following solo
 * Citadel.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentSolo
{
    /// <summary>
    /// Bit 25 of the spawn pool flags; CalderaSeatFood only moves berry bushes whose pool equals
    /// exactly this value.
    /// </summary>
    private const SpawnPool CalderaFoodPool = (SpawnPool)(1 << 25);

    /// <summary>
    /// Returns null unless place is a solo, unmodded Caldera with a live root. Otherwise it
    /// destroys the buried props and returns a one-line report of what went and what stayed.
    /// </summary>
    internal static string ClearUnderCalderaLip(ChainInstance place, GameObject cap)
    {
        if (place == null || place.Kind != ChainKind.Caldera || !place.Solo || place.ModId != null || place.Root == null)
        {
            return null;
        }
        var run = FinalAscentChain.Instances;
        var shape = CalderaShapeOf(place);
        // shift is subtracted from every world position below, so props and the shape's columns
        // share one frame.
        var shift = FinalAscentGrow.Frame(place);
        var after = place.Index + 1 < run.Count ? run[place.Index + 1] : null;
        // Set only when the next slot is an unmodded Alpine that does not descend. Its props can
        // be spared by the reach-out test.
        var eastHolder = after != null && after.ModId == null && after.Root != null && ArrivesOnRamp(after.Kind) && !after.Down ? after.Root : null;
        // Any unmodded, descending next slot. Its props are tested with CalderaOverDescent instead
        // of CalderaBuried.
        var tunnelHolder = after != null && after.ModId == null && after.Root != null && after.Down ? after.Root : null;
        // Set only for a climbing, unmodded Mesa. Props whose own spawner transform is this ridge
        // child get the same reach-out test as eastHolder props.
        var mesaRidge = after != null && after.Kind == ChainKind.Mesa && after.ModId == null && after.Root != null && !after.Down ? after.Root.transform.Find(CalderaMesaRidgePath) : null;
        var reach = 0; // pieces of the next slot that reach out from under the back edge and stay
        // Roots in own never become holders. Holders are the place root, plus the next root when
        // the shape has a ramp. Because HashSet.Add returns false on repeats, duplicate roots and
        // a cap already counted are dropped as well.
        var own = new HashSet<GameObject> { place.Root };
        if (shape.Ramp && run[place.Index + 1].Root != null)
        {
            own.Add(run[place.Index + 1].Root);
        }
        var holders = new List<KeyValuePair<string, GameObject>>();
        foreach (var sibling in run)
        {
            if (sibling.Root != null && sibling.ModId == null && own.Add(sibling.Root))
            {
                // The label is 1-based, matching the report text.
                holders.Add(new KeyValuePair<string, GameObject>($"slot {sibling.Index + 1} ({sibling.Kind})", sibling.Root));
            }
        }
        if (cap != null && own.Add(cap))
        {
            holders.Add(new KeyValuePair<string, GameObject>("summit cap", cap));
        }
        // The z window spans the lowest first bound and the highest last bound over all columns,
        // padded by 20. Columns spanning 1750–1900 and 1760–1950 give 1730–1970.
        var zMin = float.MaxValue;
        var zMax = float.MinValue;
        foreach (var x in shape.Columns())
        {
            var column = shape.Column(x);
            zMin = Mathf.Min(zMin, column.Bound[0]);
            zMax = Mathf.Max(zMax, column.Bound[column.Bound.Length - 1]);
        }
        zMin -= 20f;
        zMax += 20f;
        // This x gate is wider than the 252 limit that the column tests accept, so some scanned
        // props fail those tests and simply stay.
        const float halfWidth = 272f;
        var doomed = new List<KeyValuePair<PropSpawner, GameObject>>();
        var detail = new List<string>();
        var scanned = 0;
        foreach (var holder in holders)
        {
            var names = new SortedDictionary<string, int>(StringComparer.Ordinal);
            var before = doomed.Count;
            // Only active spawners are searched, and only their direct children count as props.
            foreach (var spawner in holder.Value.GetComponentsInChildren<PropSpawner>(false))
            {
                var parent = spawner.transform;
                for (var i = 0; i < parent.childCount; i++)
                {
                    var prop = parent.GetChild(i).gameObject;
                    var pivot = prop.transform.position - shift;
                    // Anything with a LavaRiver anywhere below it is skipped, including inactive
                    // children, so lava pieces are never removed here.
                    if (!prop.activeInHierarchy || Mathf.Abs(pivot.x) > halfWidth || pivot.z < zMin || pivot.z > zMax || prop.GetComponentInChildren<LavaRiver>(true) != null)
                    {
                        continue;
                    }
                    // scanned counts the props that passed the box gate. It is the denominator in
                    // the report.
                    scanned++;
                    // Passing from 0 makes CalderaBuried test the whole column, starting at
                    // Bound[0].
                    var under = holder.Value == tunnelHolder ? CalderaOverDescent(shape, prop, shift) : CalderaBuried(shape, prop, shift, 0);
                    if (!under)
                    {
                        continue;
                    }
                    // A buried prop is kept only if it belongs to the Alpine next slot or sits on
                    // the Mesa ridge, and CalderaReachesOut holds.
                    if ((holder.Value == eastHolder || mesaRidge != null && parent == mesaRidge) && CalderaReachesOut(shape, prop, shift))
                    {
                        reach++;
                        continue;
                    }
                    doomed.Add(new KeyValuePair<PropSpawner, GameObject>(spawner, prop));
                    // The tally is per spawner name. It is sorted ordinally so the report order is
                    // stable.
                    names[spawner.name] = (names.TryGetValue(spawner.name, out var count) ? count : 0) + 1;
                }
            }
            if (doomed.Count > before)
            {
                var parts = new List<string>();
                foreach (var entry in names)
                {
                    parts.Add($"{entry.Key} {entry.Value}");
                }
                detail.Add($"{holder.Key} {doomed.Count - before} ({string.Join(", ", parts)})");
            }
        }
        // This must run before the destroy loop, because it reads the transforms of the doomed
        // props and their spawners.
        var perched = CalderaClearPerched(place, after, holders, doomed);
        foreach (var entry in doomed)
        {
            // Forget is called while the object still exists. DestroyImmediate removes the prop at
            // once rather than at frame end.
            FinalAscentWaterfallStubs.Forget(entry.Key, entry.Value);
            UnityEngine.Object.DestroyImmediate(entry.Value);
        }
        return $"Solo Caldera slot {place.Index + 1}: {doomed.Count} of {scanned} props of other blocks and the cap in the lip's range "
            + "lay under the lip and went" + (detail.Count > 0 ? ": " + string.Join("; ", detail) : "")
            + (eastHolder != null || mesaRidge != null ? $"; {reach} pieces of slot {place.Index + 2} ({after.Kind}) reach out from under the back edge and stay" : "")
            + "; " + perched + ".";
    }

    /// <summary>
    /// Removes props that stood on removed ones, but only inside holders that lost something or
    /// inside the next slot. Returns a report fragment.
    /// </summary>
    private static string CalderaClearPerched(ChainInstance place, ChainInstance after, List<KeyValuePair<string, GameObject>> holders, List<KeyValuePair<PropSpawner, GameObject>> doomed)
    {
        var going = new HashSet<Transform>();
        var struck = new HashSet<GameObject>();
        foreach (var entry in doomed)
        {
            going.Add(entry.Value.transform);
            foreach (var holder in holders)
            {
                // Each doomed prop marks the first holder containing its spawner. The break stops
                // it from marking more than one holder.
                if (entry.Key.transform.IsChildOf(holder.Value.transform))
                {
                    struck.Add(holder.Value);
                    break;
                }
            }
        }
        var own = place.Root.transform;
        // The next slot's root is scanned even when none of its props were removed, because its
        // props may stand on the Caldera's own parts.
        var next = after != null && after.ModId == null ? after.Root : null;
        var detail = new List<string>();
        var total = 0;
        foreach (var holder in holders)
        {
            var isNext = holder.Value == next;
            if (!isNext && !struck.Contains(holder.Value))
            {
                continue;
            }
            // A support counts as gone if it is a doomed prop or lies beneath one. For the next
            // slot only, it also counts as gone if it lies under the Caldera root.
            var cleared = FinalAscentBuilder.ClearSupported(holder.Value, true, null, under => CalderaAmong(under, going) || isNext && under.IsChildOf(own), out var seen, out var names, false, going);
            if (cleared > 0)
            {
                total += cleared;
                detail.Add($"{holder.Key} {cleared} of {seen} ({names})");
            }
        }
        if (total != 0)
        {
            return $"{total} props on them or on Caldera parts that move or hide went too: {string.Join("; ", detail)}";
        }
        return "nothing stood on them or on Caldera parts that move or hide";
    }

    /// <summary>
    /// Walks from part up through its parents. Part itself counts, so a doomed prop matches, and so
    /// does any child of one.
    /// </summary>
    private static bool CalderaAmong(Transform part, HashSet<Transform> set)
    {
        for (var at = part; at != null; at = at.parent)
        {
            if (set.Contains(at))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only Alpine arrives on the ramp.
    /// </summary>
    private static bool ArrivesOnRamp(ChainKind kind)
    {
        return kind == ChainKind.Alpine;
    }

    /// <summary>
    /// Plan-time check on ChainBlock data, before instances exist. It needs a following block, so
    /// the last index gives false.
    /// </summary>
    internal static bool CalderaBeforeRamp(IList<ChainBlock> run, int i)
    {
        return run != null && i >= 0 && i + 1 < run.Count && run[i].Kind == ChainKind.Caldera && run[i].Mod == null && FinalAscentChain.IsSolo(run, i)
            && ArrivesOnRamp(run[i + 1].Kind) && run[i + 1].Mod == null && !run[i + 1].Down;
    }

    internal static bool CalderaBeforeMesa(IList<ChainBlock> run, int i)
    {
        return run != null && i >= 0 && i + 1 < run.Count && run[i].Kind == ChainKind.Caldera && run[i].Mod == null && FinalAscentChain.IsSolo(run, i)
            && run[i + 1].Kind == ChainKind.Mesa && run[i + 1].Mod == null && !run[i + 1].Down;
    }

    private static bool CalderaOverDescent(CalderaShape shape, GameObject prop, Vector3 shift)
    {
        var pivot = prop.transform.position - shift;
        // The lip helpers share this x window; pivots outside it are never judged.
        if (pivot.x < CalderaLipX0 || pivot.x > 252f)
        {
            return false;
        }
        var column = shape.Column(pivot.x);
        // Only pivots with z in (Bound[0], Bound[5]] are tested.
        if (pivot.z <= column.Bound[0] || pivot.z > column.Bound[5])
        {
            return false;
        }
        // This is the surface height minus the pivot height. A surface at 20 over a pivot at 5
        // gives depth 15, which counts. A pivot at 19.6 gives 0.4, which does not.
        var depth = column.At(pivot.z) - pivot.y;
        return depth > 0.5f && depth <= 42f;
    }

    private static bool CalderaReachesOut(CalderaShape shape, GameObject prop, Vector3 shift)
    {
        var pivot = prop.transform.position - shift;
        if (pivot.x < CalderaLipX0 || pivot.x > 252f)
        {
            return false;
        }
        // The far z and top come from the renderer box, not the pivot, so long pieces are judged
        // by their back end.
        var box = CalderaBox(prop);
        var farZ = box.max.z - shift.z;
        var top = box.max.y - shift.y;
        var column = shape.Column(pivot.x);
        // If the back end stays within Bound[6] and its top is more than 0.5 below the surface
        // there, the prop is fully under and does not reach out.
        if (farZ <= column.Bound[6] && top < column.At(farZ) - 0.5f)
        {
            return false;
        }
        // Otherwise the prop counts as reaching out if its pivot lies beyond Bound[5] or its top
        // is no higher than the lip edge.
        return pivot.z > column.Bound[5] || top <= CalderaLipEdge;
    }

    /// <summary>
    /// True when a pivot stands more than 0.5 above both ground and water, behind Bound[2], and
    /// inside the footprint of a hide box.
    /// </summary>
    private static bool CalderaOnHidden(CalderaShape shape, Vector3 pivot, List<Bounds> hides, float water)
    {
        if (pivot.x < CalderaLipX0 || pivot.x > 252f)
        {
            return false;
        }
        var column = shape.Column(pivot.x);
        if (pivot.z <= column.Bound[2] || pivot.z > column.Bound[column.Bound.Length - 1] || pivot.y - Mathf.Max(column.At(pivot.z), water) <= 0.5f)
        {
            return false;
        }
        foreach (var hide in hides)
        {
            // The pivot must be inside the box's x and z span and at most 1 above its top.
            if (pivot.x >= hide.min.x && pivot.x <= hide.max.x && pivot.z >= hide.min.z && pivot.z <= hide.max.z && pivot.y <= hide.max.y + 1f)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Builds one slot-frame box per hide path that exists. Missing paths and parts without meshes
    /// add no box, so there can be fewer boxes than paths.
    /// </summary>
    private static List<Bounds> CalderaRampHideBoxes(GameObject next, Vector3 shift)
    {
        var boxes = new List<Bounds>();
        foreach (var path in CalderaRampHides)
        {
            var part = next.transform.Find(path);
            if (part == null)
            {
                continue;
            }
            var any = false;
            var box = default(Bounds);
            foreach (var filter in part.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null)
                {
                    continue;
                }
                var local = filter.sharedMesh.bounds;
                var toWorld = filter.transform.localToWorldMatrix;
                for (var corner = 0; corner < 8; corner++)
                {
                    // Bits 0, 1 and 2 of corner pick the sign on x, y and z, so the eight values
                    // cover every corner of the mesh bounds.
                    var sign = new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f);
                    var point = toWorld.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, sign)) - shift;
                    // The first corner seeds the box, so the default zero-size Bounds at the
                    // origin never gets encapsulated.
                    if (!any)
                    {
                        box = new Bounds(point, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        box.Encapsulate(point);
                    }
                }
            }
            if (any)
            {
                boxes.Add(box);
            }
        }
        return boxes;
    }

    private static float CalderaSwampWater(GameObject next, Vector3 shift)
    {
        // Returns the swamp water height in the slot frame. If the next root or that child is
        // missing, it falls back to a fixed height.
        var water = next != null ? next.transform.Find("Swamp_Segment/Misc/WaterHazard_Swamp") : null;
        if (water == null)
        {
            return 743f;
        }
        return water.position.y - shift.y;
    }

    private static string CalderaHideUnderRamp(ChainInstance place)
    {
        var run = FinalAscentChain.Instances;
        // Hides each ramp path under the next slot's root and reports how many of them were found
        // and hidden.
        var next = place.Index + 1 < run.Count ? run[place.Index + 1].Root : null;
        if (next == null)
        {
            return "next root missing - arrival rock and entry slope stay";
        }
        var hidden = 0;
        foreach (var path in CalderaRampHides)
        {
            if (HidePart(next, path) != null)
            {
                hidden++;
            }
        }
        return $"{hidden}/{CalderaRampHides.Length} parts of slot {place.Index + 2} under the ramp hidden";
    }

    /// <summary>
    /// A prop counts as buried when the pivot or one of its box corners lies inside the lip columns
    /// with the surface more than 0.5 above the pivot.
    /// </summary>
    private static bool CalderaBuried(CalderaShape shape, GameObject prop, Vector3 shift, int from = 2)
    {
        var pivot = prop.transform.position - shift;
        var box = CalderaBox(prop);
        if (shape.Apron && pivot.x >= CalderaLipX0 && pivot.x <= 252f)
        {
            var column = shape.Column(pivot.x);
            // On an apron, past Bound[6], only the renderer box top matters. The prop must lie
            // within the last bound and sit fully below the surface.
            if (pivot.z > column.Bound[6])
            {
                return pivot.z <= column.Bound[column.Bound.Length - 1] && box.max.y - shift.y < column.At(pivot.z);
            }
        }
        var xs = new[] { pivot.x, box.min.x - shift.x, box.max.x - shift.x };
        var zs = new[] { pivot.z, box.min.z - shift.z, box.max.z - shift.z };
        for (var xi = 0; xi < xs.Length; xi++)
        {
            for (var zi = 0; zi < zs.Length; zi++)
            {
                // The pivot itself, or one of the box's four corners.
                if ((xi == 0) != (zi == 0))
                {
                    continue;
                }
                var x = xs[xi];
                var z = zs[zi];
                if (x < CalderaLipX0 || x > 252f)
                {
                    continue;
                }
                var column = shape.Column(x);
                // Corners are compared against the pivot height, not their own. With the surface
                // at 10, a pivot at 9.4 is buried, since 0.6 > 0.5.
                if (z > column.Bound[from] && z <= column.Bound[6] && column.At(z) - pivot.y > 0.5f)
                {
                    return true;
                }
            }
        }
        return false;
    }

    private static Bounds CalderaBox(GameObject prop)
    {
        // The box starts at the pivot, so a prop with no active renderer gets a zero-size box
        // there.
        var box = new Bounds(prop.transform.position, Vector3.zero);
        foreach (var renderer in prop.GetComponentsInChildren<Renderer>(false))
        {
            box.Encapsulate(renderer.bounds);
        }
        return box;
    }

    /// <summary>
    /// The lip shape depends on what follows it. With nothing after, or a modded slot, it is plain.
    /// </summary>
    private static CalderaShape CalderaShapeOf(ChainInstance place)
    {
        var run = FinalAscentChain.Instances;
        var after = place.Index + 1 < run.Count ? run[place.Index + 1] : null;
        var seed = CalderaSeed(place);
        if (after == null || after.ModId != null)
        {
            return new CalderaShape(seed, false, false);
        }
        if (after.Kind == ChainKind.Caldera)
        {
            // A Caldera after a Caldera gets an apron tail. Its length is the offset gap minus how
            // far this slot grows back.
            return new CalderaShape(seed, CalderaTail.Apron, after.Offset - place.Offset - FinalAscentGrow.Back(place), false);
        }
        if (after.Kind == ChainKind.Nadir && !after.Down)
        {
            // A climbing Nadir uses the same gap, passed through Snap first.
            return new CalderaShape(seed, CalderaTail.Nadir, FinalAscentExitLip.Snap(after.Offset - place.Offset - FinalAscentGrow.Back(place)), false);
        }
        // The second flag is set for a Gloom next slot. The third is set for a solo, climbing
        // Citadel.
        return new CalderaShape(seed, after.Kind == ChainKind.Gloom, after.Kind == ChainKind.Citadel && after.Solo && !after.Down);
    }

    private static uint CalderaSeed(ChainInstance place)
    {
        // The seed combines the run seed with a hash of a key built from the slot index, so each
        // index gets its own repeatable value.
        return (uint)(FinalAscent.Seed ^ FinalAscentGeneration.StableHash("lip|" + place.Index + "|Caldera"));
    }

    /// <summary>
    /// Returns null unless a solo, unmodded, climbing Citadel follows a solo, unmodded Caldera
    /// whose shape has Footing.
    /// </summary>
    internal static CalderaJoin CalderaJoinOf(ChainInstance citadel)
    {
        var run = FinalAscentChain.Instances;
        if (citadel == null || citadel.Kind != ChainKind.Citadel || !citadel.Solo || citadel.ModId != null || citadel.Down || citadel.Index <= 0 || citadel.Index >= run.Count)
        {
            return null;
        }
        var before = run[citadel.Index - 1];
        if (before.Kind != ChainKind.Caldera || !before.Solo || before.ModId != null || !CalderaShapeOf(before).Footing)
        {
            return null;
        }
        // The join uses the Caldera's own seed, so both slots derive it from the same value.
        return CalderaJoinFor(CalderaSeed(before));
    }

    /// <summary>
    /// Returns the offset that lands the Citadel arrival on the lip deck at CalderaCitadelZ, after
    /// accounting for the exit-minus-entry offset. With the deck at 100, arrival y at 5 and the
    /// exit 30 above the entry, y is 65.
    /// </summary>
    internal static Vector3 CitadelOnCalderaSeam(Vector3 exit)
    {
        var entry = Of(ChainKind.Citadel).Entry;
        var arrival = FinalAscentCitadelFooting.Arrival;
        return new Vector3(0f, CalderaLipDeck - arrival.y - (exit.y - entry.y), CalderaCitadelZ - arrival.z - (exit.z - entry.z));
    }

    private static bool CalderaLavaish(Material material)
    {
        // This is a case-insensitive substring match on the material name.
        return material.name.IndexOf("lava", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Drops each food spot inside the x window onto the deck, or onto a camp collider above it. It
    /// reports the old height range relative to the deck.
    /// </summary>
    private static string CalderaSeatFood(ChainInstance place, CalderaShape shape, Vector3 shift)
    {
        var camp = place.Campfire;
        if (camp == null)
        {
            return "No food spots.";
        }
        var spots = new List<Transform>();
        foreach (var bush in camp.GetComponentsInChildren<BerryBush>(true))
        {
            if (bush.spawnPool != CalderaFoodPool)
            {
                continue;
            }
            var before = spots.Count;
            if (bush.spawnSpots != null)
            {
                foreach (var spot in bush.spawnSpots)
                {
                    if (spot != null && !spots.Contains(spot))
                    {
                        spots.Add(spot);
                    }
                }
            }
            // A bush that added no new spot is seated by its own transform.
            if (spots.Count == before)
            {
                spots.Add(bush.transform);
            }
        }
        // Shallower transforms come first, so a parent moves before a child's position is read.
        spots.Sort((a, b) => CalderaDepthOf(a).CompareTo(CalderaDepthOf(b)));
        // This makes collider raycasts see the current transforms.
        Physics.SyncTransforms();
        var parts = new List<Collider>();
        foreach (var part in camp.GetComponentsInChildren<Collider>(false))
        {
            if (part.enabled && !part.isTrigger)
            {
                parts.Add(part);
            }
        }
        var lowest = float.MaxValue;
        var highest = float.MinValue;
        var seated = 0;
        var onCamp = 0;
        foreach (var spot in spots)
        {
            var at = spot.position - shift;
            if (at.x < CalderaLipX0 || at.x > 252f)
            {
                continue;
            }
            var deck = shape.Height(at.x, at.z) + 0.02f;
            var rest = CalderaShellRest(parts, spot, shift.y + deck) - shift.y;
            // A spot counts as on the camp when a collider held it above the deck.
            onCamp += rest > deck ? 1 : 0;
            lowest = Mathf.Min(lowest, at.y - deck);
            highest = Mathf.Max(highest, at.y - deck);
            // Only y changes; x and z keep their values.
            spot.position = new Vector3(spot.position.x, shift.y + rest, spot.position.z);
            seated++;
        }
        if (seated != 0)
        {
            return $"{seated} food spots seated on the deck (were {lowest:F2} to {highest:F2} over it), {onCamp} of them on parts of the camp.";
        }
        return "No food spots.";
    }

    /// <summary>
    /// Casts down from CalderaLedgeFall above the spot (or the floor, if higher) to 0.02 below the
    /// floor. It returns the highest hit plus 0.02, capped at that start height, and never lower
    /// than the floor.
    /// </summary>
    private static float CalderaShellRest(List<Collider> parts, Transform spot, float floor)
    {
        var top = Mathf.Max(spot.position.y, floor);
        var ray = new Ray(new Vector3(spot.position.x, top + CalderaLedgeFall, spot.position.z), Vector3.down);
        var length = top + CalderaLedgeFall - floor + 0.02f;
        var rest = floor;
        foreach (var part in parts)
        {
            // Colliders under the spot itself are ignored, so a spot cannot rest on its own parts.
            if (part != null && !part.transform.IsChildOf(spot) && part.Raycast(ray, out var hit, length))
            {
                // With floor 10, spot 12 and a hit at 11, rest becomes 11.02. A hit at 13 is
                // capped to 12.
                rest = Mathf.Max(rest, Mathf.Min(hit.point.y + 0.02f, top));
            }
        }
        return rest;
    }

    /// <summary>
    /// Counts ancestors; a root transform has depth 0.
    /// </summary>
    private static int CalderaDepthOf(Transform t)
    {
        var depth = 0;
        for (var at = t.parent; at != null; at = at.parent)
        {
            depth++;
        }
        return depth;
    }

    private static Vector3 CalderaFire()
    {
        return CalderaTunnelFire + CalderaExitShift;
    }

    /// <summary>
    /// Scatters gate pillars, then rocks and pillars in a fixed order. Because print is passed by
    /// ref through every call, reordering the calls changes what each one receives.
    /// </summary>
    private static string CalderaDress(ChainInstance place, CalderaShape shape, Func<float, float, float> height, Transform rim, Transform deck, Vector3 shift, List<FinalAscentExitLip.Spot> taken, ref uint print)
    {
        var rocks = FinalAscentSummitScree.Rocks(place);
        var pillars = FinalAscentSummitScree.Decor(place, new[] { "LavaPillar", "LavaPillar2" }, false);
        var tallPillars = FinalAscentSummitScree.Decor(place, new[] { "LavaPillar_Tall" }, false);
        var seed = shape.Seed;
        // The dressing goes under sleeping holders, which are only switched on after every scatter
        // has run.
        var rimHold = FinalAscentExitLip.Asleep(rim, "Dressing");
        var deckHold = FinalAscentExitLip.Asleep(deck, "Dressing");
        // Points on the deck go under the deck holder; all others go under the rim holder.
        Func<float, float, Transform> holdAt = (x, z) => shape.OnDeck(x, z) ? deckHold : rimHold;
        var free = CalderaFree(shape);
        var fire = CalderaFire();
        var gatePillars = 0;
        for (var side = -1; side <= 1; side += 2)
        {
            // There is one tall pillar each at x = −16 and x = +16 on the gate line, with
            // different salts.
            var gateX = side * 16f;
            gatePillars += FinalAscentExitLip.Place(height, holdAt, shift, tallPillars, new FinalAscentExitLip.Scatter
            {
                Name = "FA_LipGate", Salt = side < 0 ? 436192u : 436193u, Want = 1,
                XMin = gateX, XMax = gateX, ZMin = CalderaGateZ, ZMax = CalderaGateZ,
                Allow = (x, z, r) => true,
                Rock = false, RMin = 1f, RMax = 1f, SinkMin = 1f, SinkMax = 1f,
            }, seed, taken, ref print);
        }
        // 2026 applies only when the ramp scatter runs, since that scatter is skipped without a
        // ramp.
        var rampEnd = shape.Ramp ? 2026f : CalderaLipBack;
        var crest = FinalAscentExitLip.Place(height, holdAt, shift, rocks, new FinalAscentExitLip.Scatter
        {
            Name = "FA_LipRock", Salt = 790103u, Want = 20,
            XMin = -250f, XMax = 250f, ZMin = 1754f, ZMax = CalderaLipBack,
            Allow = (x, z, r) => CalderaIn(shape, x, z, 0, CalderaKnollHigh, 2, 0.4f) && Mathf.Abs(x) - r >= 18f && free(x, z, r),
            Rock = true, RMin = 6f, RMax = 14f, SinkMin = 0.35f, SinkMax = 0.55f,
        }, seed, taken, ref print);
        var face = FinalAscentExitLip.Place(height, holdAt, shift, rocks, new FinalAscentExitLip.Scatter
        {
            Name = "FA_LipRock", Salt = 64206u, Want = 26,
            XMin = -250f, XMax = 250f, ZMin = 1754f, ZMax = CalderaLipBack,
            Allow = (x, z, r) => CalderaIn(shape, x, z, 0, 0.2f, 0, CalderaKnollHigh) && free(x, z, r),
            Rock = true, RMin = 2.5f, RMax = 7f, SinkMin = 0.45f, SinkMax = 0.6f,
        }, seed, taken, ref print);
        var talus = FinalAscentExitLip.Place(height, holdAt, shift, rocks, new FinalAscentExitLip.Scatter
        {
            Name = "FA_LipTalus", Salt = 500213u, Want = 14,
            XMin = -250f, XMax = 250f, ZMin = 1754f, ZMax = CalderaLipBack,
            Allow = (x, z, r) => CalderaIn(shape, x, z, 0, 0f, 0, 0.18f) && free(x, z, r),
            Rock = true, RMin = 3f, RMax = 9f, SinkMin = 0.4f, SinkMax = 0.6f,
        }, seed, taken, ref print);
        var pillarCount = FinalAscentExitLip.Place(height, holdAt, shift, pillars, new FinalAscentExitLip.Scatter
        {
            Name = "FA_LipPillar", Salt = 989774u, Want = 5,
            XMin = -140f, XMax = 140f, ZMin = 1800f, ZMax = 1868f,
            Allow = (x, z, r) => Mathf.Abs(x) >= 40f && Mathf.Abs(x - fire.x) - r > 44f && CalderaIn(shape, x, z, 2, 0.5f, 3, 1f) && free(x, z, r) && FinalAscentExitLip.Steepness(height, x, z) <= 0.35f,
            Rock = false, RMin = 0.85f, RMax = 1.15f, SinkMin = 0.5f, SinkMax = 1.5f,
        }, seed, taken, ref print);
        var ramp = !shape.Ramp ? 0 : FinalAscentExitLip.Place(height, holdAt, shift, rocks, new FinalAscentExitLip.Scatter
        {
            Name = "FA_LipRock", Salt = 10811u, Want = 18,
            XMin = -150f, XMax = 150f, ZMin = 1862f, ZMax = rampEnd,
            Allow = (x, z, r) => Mathf.Abs(x - fire.x) - r >= 10f && CalderaIn(shape, x, z, 4, 0.1f, 4, CalderaKnollHigh) && free(x, z, r),
            Rock = true, RMin = 2f, RMax = 5.5f, SinkMin = 0.35f, SinkMax = 0.55f,
        }, seed, taken, ref print);
        // The ledge, scree and apron scatters run only when the shape has an apron and report 0
        // otherwise.
        var ledge = !shape.Apron ? 0 : FinalAscentExitLip.Place(height, holdAt, shift, rocks, new FinalAscentExitLip.Scatter
        {
            Name = "FA_LipTalus", Salt = 43491u, Want = 16,
            XMin = -250f, XMax = 250f, ZMin = 1887f, ZMax = shape.LakeFront,
            Allow = (x, z, r) => CalderaIn(shape, x, z, 5, CalderaBluffAt, 5, 0.6f) && free(x, z, r) && FinalAscentExitLip.Steepness(height, x, z) <= 0.7f,
            Rock = true, RMin = 1f, RMax = 2.6f, SinkMin = 0.3f, SinkMax = 0.45f,
        }, seed, taken, ref print);
        var scree = !shape.Apron ? 0 : FinalAscentExitLip.Place(height, holdAt, shift, rocks, new FinalAscentExitLip.Scatter
        {
            Name = "FA_LipTalus", Salt = 43489u, Want = 34,
            XMin = -250f, XMax = 250f, ZMin = 1887f, ZMax = shape.LakeFront + 40f,
            Allow = (x, z, r) => CalderaIn(shape, x, z, 5, 0.6f, 6, 0.3f) && free(x, z, r),
            Rock = true, RMin = 1.5f, RMax = 6.5f, SinkMin = 0.35f, SinkMax = 0.55f,
        }, seed, taken, ref print);
        var apron = !shape.Apron ? 0 : FinalAscentExitLip.Place(height, holdAt, shift, rocks, new FinalAscentExitLip.Scatter
        {
            Name = "FA_LipRock", Salt = 43490u, Want = 12,
            XMin = -250f, XMax = 250f, ZMin = CalderaLipBack, ZMax = shape.LakeFront + 40f + 12f,
            Allow = (x, z, r) => CalderaIn(shape, x, z, 6, 0.3f, 6, 0.95f) && free(x, z, r),
            Rock = true, RMin = 1.5f, RMax = 4f, SinkMin = 0.35f, SinkMax = 0.55f,
        }, seed, taken, ref print);
        // The holders are activated last, so everything placed under them wakes together.
        rimHold.gameObject.SetActive(true);
        deckHold.gameObject.SetActive(true);
        return $"{crest} crest, {face} face, {talus} talus{(shape.Ramp ? $" and {ramp} ramp" : "")}"
            + (shape.Apron ? $", {ledge} ledge, {scree} scree and {apron} apron" : "")
            + " rocks from " + $"{FinalAscentExitLip.Names(rocks)}, {pillarCount} pillars, {gatePillars} gate pillars";
    }
}
