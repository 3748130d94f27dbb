/*
 * Builds the solo chain places' own pieces and routes the chain's build and stage events to the
 * per-kind handlers. It makes the caldera's walkable exit-lip surface, hides camp parts on the
 * caldera footing, starts the Citadel's rising gloom lower, and places one seeded luggage in the
 * Citadel hall. It also builds and caches each kind's Spec and turns the revisions into a layout
 * stamp. The Hidden set is shared state: HidePart, MarkHidden and Douse add to it, UnderHidden
 * reads it and ResetHidden empties it. Each dispatcher walks Places() with a try/catch per place,
 * so a failing place is reported through Fail and the others still run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace TrueFinalAscent;

static partial class FinalAscentSolo
{
    /// <summary>The walkable surface of a caldera's exit lip: its band, its height, where it may be walked
    ///  and which part (rim or deck) a spot belongs to.</summary>
    static FinalAscentExitLip.Surface CalderaSurface(ChainInstance place, CalderaShape shape, Func<float, float, float> height,
        Transform rim, Transform deck, Vector3 shift, List<FinalAscentExitLip.Spot> taken)
    {
        // The free area is worked out once from the shape, and the surface then carries it.
        var free = CalderaFree(shape);
        // ZMax depends on the shape: 2034 with a ramp, LakeFront + 64 with an apron (LakeFront
        // 1900 gives 1964), otherwise 1978.76. Walkable is a lambda that is evaluated later for
        // each spot. It requires the spot to be inside the caldera, behind the join front when
        // there is a footing, and at a steepness of 0.84 or less. Part sends spots on the deck to
        // the deck transform and all others to the rim.
        return new FinalAscentExitLip.Surface
        {
            Place = place,
            Shift = shift,
            XMin = CalderaLipX0,
            XMax = 252f,
            ZMin = 1754f,
            ZMax = shape.Ramp ? 2034f : shape.Apron ? shape.LakeFront + 40f + 12f + 6f + 6f : 1978.76f,
            Height = height,
            Walkable = (x, z) => CalderaIn(shape, x, z, 1, 0f, 4, 1f)
                && (!shape.Footing || z <= shape.JoinFront(x))
                && FinalAscentExitLip.Steepness(height, x, z) <= 0.84f,
            Free = free,
            Part = (x, z) => shape.OnDeck(x, z) ? deck : rim,
            Seed = shape.Seed,
            Taken = taken,
        };
    }

    /// <summary>Hides the camp's active parts that stand on the footing; the parts in front of it stay.</summary>
    static void CalderaClearCamp(ChainInstance place, GameObject camp, CalderaShape shape)
    {
        // Camp positions are made local by subtracting the place's frame, so they can be compared
        // with the shape's JoinFront, which works in place coordinates.
        var frame = FinalAscentGrow.Frame(place);
        int hidden = 0;
        var kept = new List<string>();
        foreach (Transform part in camp.transform)
        {
            // Parts that are already inactive are skipped: they are neither counted, logged nor
            // marked again.
            if (!part.gameObject.activeSelf) continue;
            bool measured = false;
            var bounds = default(Bounds);
            // Only active renderers count (the false argument), and their world bounds are merged
            // into one box whose centre stands for the part.
            foreach (var renderer in part.GetComponentsInChildren<Renderer>(false))
            {
                if (!measured) { bounds = renderer.bounds; measured = true; }
                else bounds.Encapsulate(renderer.bounds);
            }
            // A part with no active renderer is judged by its pivot position instead.
            var local = (measured ? bounds.center : part.position) - frame;
            // A part whose centre lies in front of the footing's front line at its x is kept. For
            // example, with JoinFront(x) = 1900, a centre at z 1890 stays and one at 1910 is
            // hidden.
            if (local.z < shape.JoinFront(local.x))
            {
                kept.Add("'" + part.name + "' " + FinalAscentBuilder.Fmt(local));
                continue;
            }
            part.gameObject.SetActive(false);
            // Recording the part in Hidden lets UnderHidden later report it and everything below
            // it.
            MarkHidden(part.gameObject);
            hidden++;
        }
        Plugin.Log.LogInfo($"{Tag} Solo Caldera slot {place.Index + 1}: camp '{camp.name}' cleared for the Citadel's stairs ({hidden} part(s) on the footing off"
            + (kept.Count > 0 ? ", kept in front of it (level4): " + string.Join(", ", kept) : "") + "); it still carries the deck.");
    }

    /// <summary>Starts the Citadel's rising gloom below its ground, keeping its top and its minimum height
    ///  where they were and shortening its travel time by the added rise.</summary>
    static void LowerCitadelGloom(ChainInstance place)
    {
        LavaRising rising = null;
        // The holder is looked up by a path under the place's root. If either the holder or its
        // LavaRising is missing, the gloom is left unchanged and only a warning is logged.
        var holder = place.Root.transform.Find("Temple_Segment/RisingGloom");
        if (holder != null)
            rising = holder.GetComponent<LavaRising>();
        if (rising == null || rising.lava == null)
        {
            Plugin.Log.LogWarning($"{Tag} Solo Citadel slot {place.Index + 1}: rising gloom not found - it starts as in vanilla.");
            return;
        }
        var lava = rising.lava.transform;
        var top = rising.topTransform;
        var minimum = rising.heightMinimumTransform;
        // The top and minimum world positions are captured before the lava moves and written back
        // afterwards, so they stay where they were whatever moving the lava does to them.
        Vector3? topAt = top != null ? top.position : (Vector3?)null;
        Vector3? minimumAt = minimum != null ? minimum.position : (Vector3?)null;
        // A negative shift moves the lava down. With GroundLow 900, a place that is not the first
        // dome (1 below) and CitadelGloomTop 905, the shift is 900 - 1 - 905 = -6, so the lava
        // starts 6 lower at level 899.
        float shift = FinalAscentCitadelFooting.GroundLow(place) - (FirstDome(place) ? 6f : 1f) - CitadelGloomTop;
        float startY = lava.position.y;
        lava.position = lava.position + Vector3.up * shift;
        if (topAt.HasValue)
        {
            top.position = topAt.Value;
            // The rise is measured from the lava's starting height before the move to the kept
            // top.
            float rise = topAt.Value.y - startY;
            // Travel time is scaled by the new distance over the old one, rise - shift over rise.
            // With rise 100 and shift -6 that is 106 / 100, so a 50 s travel becomes 53 s. The
            // guard skips the scaling when the rise is 1 or less, which would make the ratio blow
            // up.
            if (rise > 1f)
                rising.travelTime *= (rise - shift) / rise;
        }
        if (minimumAt.HasValue)
            minimum.position = minimumAt.Value;
        Plugin.Log.LogInfo($"{Tag} Solo Citadel slot {place.Index + 1}: rising gloom starts {-shift:F1} lower (level4 "
            + $"{CitadelGloomTop + shift:F1}), travel {rising.travelTime:F1}s, trigger at level4 {CitadelGloomGate:F1} (vanilla, above the hall).");
    }

    /// <summary>Places one curse-free luggage, picked by the run's seed, on the hall floor at the statue.</summary>
    static void HallLuggage(ChainInstance place, GameObject statue)
    {
        // The hall is taken to be the statue's parent, so a missing statue or a parentless one
        // gives no luggage.
        var hall = statue != null ? statue.transform.parent : null;
        if (hall == null)
        {
            Plugin.Log.LogWarning($"{Tag} Solo Citadel slot {place.Index + 1}: no hall statue spot - no hall luggage.");
            return;
        }
        // The roll mixes the run seed with a stable hash of the slot index, so the same seed and
        // slot always pick the same bag and yaw. The next two lines mix the bits further.
        uint roll = (uint)(FinalAscent.Seed ^ FinalAscentGeneration.StableHash("hallbag|" + place.Index.ToString() + "|Citadel"));
        roll = (roll ^ roll >> 15) * 2246822519u;
        roll ^= roll >> 13;
        var template = HallLuggagePick(roll, out int count, out int index, out string source);
        if (template == null)
        {
            Plugin.Log.LogWarning($"{Tag} Solo Citadel slot {place.Index + 1}: no curse-free luggage in the camp list - no hall luggage.");
            return;
        }
        var stage = new GameObject("FA_HallLuggageStage");
        // The staging parent starts inactive, so the clone is created inactive in the hierarchy
        // and its components do not start until the bag is set up and placed.
        stage.SetActive(false);
        var bag = Object.Instantiate(template, stage.transform);
        FinalAscentSegments.FreshViewIDs(bag);
        FinalAscentNames.Unbrand(bag);
        bag.name = FinalAscentNames.Plain(template.name) + "(Clone)";
        // Turning off the cast on start on every CastToGround underneath leaves the height set by
        // the placement below.
        foreach (var cast in bag.GetComponentsInChildren<CastToGround>(true))
            cast.castOnStart = false;
        var pool = FinalAscentChain.LuggagePool(ChainKind.Citadel);
        FinalAscentSegments.FromPool(bag, pool);
        // The yaw uses 16 bits of the roll, bits 5 to 20, scaled to [0, 360). A value of 32768
        // gives 180°.
        float yaw = (roll >> 5 & 65535u) / 65536f * 360f;
        float floor = statue.transform.position.y + CitadelHallFloorOverStatue;
        var spot = statue.transform.position;
        bag.transform.SetPositionAndRotation(new Vector3(spot.x, floor, spot.z), Quaternion.Euler(0f, yaw, 0f));
        string note = "";
        // The measured box centres the bag on the statue spot and sets its lowest mesh point
        // on the floor; without a mesh the bag's origin stays on the floor.
        if (HallBagBox(bag.transform, out var box))
            bag.transform.position += new Vector3(spot.x - box.center.x, floor - box.min.y, spot.z - box.center.z);
        else
            note = ", no mesh to measure (origin on the floor)";
        // Passing true keeps the world placement while the bag moves under the hall.
        bag.transform.SetParent(hall, true);
        // The bag is switched on only after it has been placed and re-parented; the staging object
        // is empty by then and is destroyed.
        bag.SetActive(true);
        Object.Destroy(stage);
        Plugin.Log.LogInfo($"{Tag} Solo Citadel slot {place.Index + 1}: hall luggage {bag.name} (pick {index + 1} of {count} from '{source}', "
            + $"roll {roll:X8}), pool {pool}, at {FinalAscentBuilder.Fmt(bag.transform.position)} on the hall floor {floor:F2}, yaw {yaw:F0}{note}.");
    }

    /// <summary>The luggage list of a campfire's luggage spawner (curse-free ones first, then by path),
    ///  or the camp luggage list; of it the non-cursed, non-trap, non-clown props sorted by name,
    ///  one picked by the roll.</summary>
    static GameObject HallLuggagePick(uint roll, out int count, out int index, out string source)
    {
        count = 0;
        index = 0;
        source = "-";
        PropSpawner best = null;
        string bestKey = null;
        bool bestClean = false;
        // Inactive spawners are included, and the result order is unsorted, which is why the
        // choice below does not depend on it.
        foreach (var spawner in Object.FindObjectsByType<PropSpawner>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            var at = spawner != null ? spawner.transform : null;
            if (at == null || at.parent == null)
                continue;
            // Only spawners in a valid scene, named LuggageSpawner… and sitting under a parent
            // named …_Campfire are considered.
            if (!at.gameObject.scene.IsValid()
                || !FinalAscentNames.Plain(at.name).StartsWith("LuggageSpawner", StringComparison.Ordinal)
                || !FinalAscentNames.Plain(at.parent.name).EndsWith("_Campfire", StringComparison.Ordinal))
                continue;
            // Spawners with no Luggage underneath are skipped, so they can never be the best one.
            var bags = at.GetComponentsInChildren<Luggage>(true);
            if (bags.Length == 0)
                continue;
            bool clean = Array.TrueForAll(bags, one => one is not LuggageCursed);
            string key = FinalAscentViewIDs.PathKey(at);
            // A spawner with no cursed luggage beats one that has cursed luggage. Between two of
            // equal cleanliness, the lower ordinal path key wins, which makes the choice the same
            // on every run.
            if (best == null || clean && !bestClean || clean == bestClean && string.CompareOrdinal(key, bestKey) < 0)
            {
                best = spawner;
                bestKey = key;
                bestClean = clean;
            }
        }
        // If no campfire spawner qualifies, the camp luggage list is used; if that is null too,
        // nothing is picked.
        if (best == null)
            best = FinalAscentSegments.CampLuggageList();
        if (best == null)
            return null;
        // The override list is used only when the override is on and its list exists; otherwise
        // the spawner's own props are used.
        var props = best.overrideProps && best.overridePropsList != null ? best.overridePropsList.gameObjects : best.props;
        var picks = new List<GameObject>();
        if (props == null)
            props = new GameObject[0];
        foreach (var prop in props)
        {
            var luggage = prop != null ? prop.GetComponent<Luggage>() : null;
            // A prop is kept only if it has a Luggage that is not cursed, is not tagged Trap, and
            // has no "Clown" in its name, ignoring case.
            if (luggage != null && luggage is not LuggageCursed && !prop.CompareTag("Trap")
                && prop.name.IndexOf("Clown", StringComparison.OrdinalIgnoreCase) < 0)
                picks.Add(prop);
        }
        if (picks.Count == 0)
            return null;
        // Sorting by name makes the index independent of the list's order. With 3 picks and a roll
        // of 10, the index is 10 % 3 = 1, the second name.
        picks.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
        count = picks.Count;
        index = (int)(roll % (uint)picks.Count);
        // The source string is only used for the log line.
        source = best.transform.parent.name + "/" + best.name;
        return picks[index];
    }

    /// <summary>The world box of the active meshes under the root, from their mesh bounds' corners.</summary>
    static bool HallBagBox(Transform root, out Bounds box)
    {
        box = default;
        bool found = false;
        foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter.sharedMesh == null)
                continue;
            bool active = true;
            // The walk checks activeSelf from the mesh up to the root and stops there.
            // activeInHierarchy would be false for everything under the inactive stage, so it
            // cannot be used here.
            for (var up = filter.transform; up != null && active; up = up.parent)
            {
                active = up.gameObject.activeSelf;
                if (up == root)
                    break;
            }
            if (!active)
                continue;
            var local = filter.sharedMesh.bounds;
            // Each of the 8 corners takes its signs from the bits of its number; corner 5 (bits 1
            // and 4) is (+x, -y, +z). The corners are transformed to world space, so rotation and
            // scale are included in the world-aligned box.
            for (int corner = 0; corner < 8; corner++)
            {
                var offset = Vector3.Scale(local.extents, new Vector3(
                    (corner & 1) == 0 ? -1f : 1f,
                    (corner & 2) == 0 ? -1f : 1f,
                    (corner & 4) == 0 ? -1f : 1f));
                var point = filter.transform.TransformPoint(local.center + offset);
                if (!found)
                {
                    // The first corner starts a box of zero size, and every later corner widens
                    // it.
                    box = new Bounds(point, Vector3.zero);
                    found = true;
                }
                else
                    box.Encapsulate(point);
            }
        }
        return found;
    }

    /// <summary>
    /// Builds a kind's Spec on first request and caches it. Later calls return the same object, so
    /// changes made to it persist.
    /// </summary>
    internal static Spec Of(ChainKind kind)
    {
        if (Specs.TryGetValue(kind, out var spec))
            return spec;
        spec = new Spec();
        // Kiln and Citadel first get shared entry, start and depth values. Their Fill methods then
        // set their own values on top.
        if (kind == ChainKind.Kiln || kind == ChainKind.Citadel)
        {
            spec.Entry = new Vector3(0f, 861.8f, 1208.2f);
            spec.Start = KilnStart;
            spec.Depth = kind == ChainKind.Kiln ? KilnDepth : CalderaGullyWave;
        }
        switch (kind)
        {
            case ChainKind.Caldera: FillCaldera(spec); break;
            case ChainKind.Kiln: FillKiln(spec); break;
            case ChainKind.Gloom: FillGloom(spec); break;
            case ChainKind.Citadel: FillCitadel(spec); break;
        }
        Specs[kind] = spec;
        return spec;
    }

    /// <summary>
    /// A caldera place that has a Mod gets NaN as its wall-behind distance; every other place gets
    /// its kind's WallBehind.
    /// </summary>
    internal static float WallBehindOf(ChainInstance place) => place.Kind == ChainKind.Caldera && place.Mod != null
        ? float.NaN : Of(place.Kind).WallBehind;

    internal static string LayoutSuffix(IList<ChainBlock> run) => SoloStamp(run) + FinalAscentChain.NadirSeamStamp(run);

    /// <summary>The solo revisions of the caldera, kiln, gloom and Citadel; a run without solos keeps its old stamp.</summary>
    static string SoloStamp(IList<ChainBlock> run)
    {
        // A run without solo places gets an empty stamp, so its layout suffix is just the nadir
        // seam stamp.
        if (!FinalAscentChain.HasSolo(run))
            return "";
        string stamp = "s" + Of(ChainKind.Caldera).Rev + "." + Of(ChainKind.Kiln).Rev + "." + Of(ChainKind.Gloom).Rev + "." + Of(ChainKind.Citadel).Rev;
        if (FinalAscentChain.DomeFirst(run))
            stamp += "f" + Of(run[0].Kind).FirstRev;
        if (FinalAscentChain.HasCitadelThenKiln(run))
            stamp += "k" + Of(ChainKind.Kiln).SeamRev;
        // The break adds "a1" at most once, however many calderas come before a ramp.
        for (int i = 0; i < run.Count; i++)
            if (CalderaBeforeRamp(run, i)) { stamp += "a" + 1; break; }
        return stamp;
    }

    /// <summary>The opener: a dome place that is the block path's first.</summary>
    internal static bool FirstDome(ChainInstance place) =>
        FinalAscentBuilder.ChainBuild && place != null && place.Index == 0 && FinalAscentChain.IsDome(place.Kind);

    /// <summary>The first shared material under the root with that name, inactive renderers included.</summary>
    internal static Material MaterialUnder(GameObject root, string name)
    {
        // A null root or null name returns null rather than searching.
        if (root == null || name == null)
            return null;
        // Renderers are searched in hierarchy order, inactive ones included, and the first
        // material with that exact name is returned.
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            foreach (var material in renderer.sharedMaterials)
                if (material != null && material.name == name)
                    return material;
        return null;
    }

    static void FillCaldera(Spec spec)
    {
        spec.Open = true;
        spec.Rev = 8;
        spec.ExitShift = CalderaExitShift;
        spec.EdgeAhead = CalderaEdgeAhead;
        spec.EdgeDrop = 23f;
        spec.NadirNext = CalderaNadirNext;
        spec.WallAhead = 60f;
        spec.WallBehind = CalderaWallBehind;
        spec.BoundsMax = CalderaBoundsMax;
        spec.ViewIds = CalderaViewIds;
    }

    static void FillKiln(Spec spec)
    {
        spec.Open = true;
        spec.Rev = 13;
        spec.Start = KilnStart;
        spec.Depth = KilnDepth;
        // The kiln's entry sits 50 behind the kiln lip, raised by the kiln depth.
        spec.Entry = KilnLip + new Vector3(0f, KilnDepth, -50f);
        spec.DomeGaps[ChainKind.Kiln] = -8f;
        spec.DomeDrops[ChainKind.Kiln] = 20f;
        spec.DomeGaps[ChainKind.Citadel] = 132f;
        spec.SeamRev = 1;
        spec.BoundsMin = KilnBoundsMin;
        spec.BoundsMax = KilnBoundsMax;
        spec.ViewIds = KilnViewIds;
        spec.FirstOpen = true;
        spec.StartFront = KilnStartFront;
        spec.StartReach = 40f;
        spec.StartGround = KilnStartGround;
        spec.FirstRev = 4;
    }

    static void FillGloom(Spec spec)
    {
        spec.Open = true;
        spec.Rev = 10;
        spec.ExitShift = GloomExitShift;
        spec.EdgeAhead = GloomEdgeAhead;
        spec.EdgeDrop = 18f;
        spec.NadirNext = GloomNadirNext;
        spec.WallBehind = GloomWallBehind;
    }

    static void FillCitadel(Spec spec)
    {
        spec.Open = true;
        spec.Rev = 10;
        spec.Start = KilnStart;
        spec.Depth = CalderaGullyWave;
        // The Citadel's entry is the footing's arrival point, raised by the depth less 10 and
        // moved back by the start distance.
        spec.Entry = FinalAscentCitadelFooting.Arrival + new Vector3(0f, spec.Depth - 10f, -spec.Start);
        spec.DomeGaps[ChainKind.Kiln] = -8f;
        spec.DomeGaps[ChainKind.Citadel] = CitadelAfterCitadel;
        spec.DomeDrops[ChainKind.Citadel] = 5f;
        spec.BoundsMin = new Vector3(-194f, 640f, 1800f);
        spec.BoundsMax = new Vector3(208f, 1260f, 2300f);
        spec.FineMin = new Vector3(-160f, GloomEndLow, 1960f);
        spec.FineMax = new Vector3(170f, 1260f, 2230f);
        spec.ViewIds = 622;
        spec.FirstOpen = true;
        spec.StartFront = FinalAscentCitadelFooting.Front;
        spec.StartGround = "M_SwampRock_Swampy";
        spec.FirstRev = 4;
    }

    /// <summary>
    /// Clears the Hidden set together with the remembered lava ends, doused fires and title gate,
    /// so nothing from an earlier build carries over.
    /// </summary>
    internal static void ResetHidden()
    {
        Hidden.Clear();
        FinalAscentLavaPost.ForgetEnds();
        FinalAscentCampfireFood.ForgetDoused();
        _titleGate = float.NaN;
    }

    /// <summary>Hides the part at the path under the root and remembers it as hidden.</summary>
    internal static GameObject HidePart(GameObject root, string path)
    {
        // The path is relative to the root. If it is not found, a warning is logged, null is
        // returned and nothing changes. Using root.name further down is only reached when root is
        // non-null.
        var part = root != null ? root.transform.Find(path) : null;
        if (part == null)
        {
            Plugin.Log.LogWarning($"{Tag} Solo: '{path}' not found under '{(root != null ? root.name : "null")}' - stays as it is.");
            return null;
        }
        part.gameObject.SetActive(false);
        Hidden.Add(part);
        Plugin.Detail($"{Tag} Solo: '{root.name}/{path}' hidden.");
        return part.gameObject;
    }

    internal static void MarkHidden(GameObject part)
    {
        if (part != null)
            Hidden.Add(part.transform);
    }

    /// <summary>Whether the part or one of its parents was hidden here.</summary>
    internal static bool UnderHidden(Transform part)
    {
        // An empty set answers at once, without walking up the parents.
        if (Hidden.Count == 0)
            return false;
        // Each ancestor is checked, so a part counts as hidden when any parent above it was
        // hidden.
        for (var up = part; up != null; up = up.parent)
            if (Hidden.Contains(up))
                return true;
        return false;
    }

    internal static void Trim()
    {
        // The gloom template is forgotten once, before any place is trimmed.
        GloomForgetTemplate();
        foreach (var place in Places()) try
        {
            switch (place.Kind)
            {
                case ChainKind.Caldera: TrimCaldera(place); break;
                case ChainKind.Kiln: TrimKiln(place); break;
                case ChainKind.Gloom: TrimGloom(place); break;
                case ChainKind.Citadel: TrimCitadel(place); break;
            }
        }	catch (Exception e) { Fail("Trim", place, e); }
    }

    internal static void HostBeforePack()
    {
        foreach (var place in Places()) try
        {
            switch (place.Kind)
            {
                case ChainKind.Caldera: HostBeforePackCaldera(place); break;
                case ChainKind.Kiln: HostBeforePackKiln(place); break;
                case ChainKind.Gloom: HostBeforePackGloom(place); break;
                case ChainKind.Citadel: break;    // nothing under the pass of the Citadel yet
            }
        }	catch (Exception e) { Fail("HostBeforePack", place, e); }
    }

    internal static bool CapEdge(out Vector3 edge, out string what)
    {
        edge = Vector3.zero;
        what = null;
        var run = FinalAscentChain.Instances;
        // There is only a cap edge when the chain is being built, the run is not empty and its
        // last place is solo.
        if (!FinalAscentBuilder.ChainBuild || run.Count == 0 || !run[^1].Solo)
            return false;
        var place = run[^1];
        Vector3? found = null;
        try
        {
            switch (place.Kind)
            {
                case ChainKind.Caldera: CapEdgeCaldera(place, ref found); break;
                case ChainKind.Gloom: CapEdgeGloom(place, ref found); break;
                case ChainKind.Citadel: break;
            }
        }	catch (Exception e) { Fail("CapEdge", place, e); return false; }
        // Kinds without an edge handler, and handlers that find nothing, leave found null, and the
        // result is false. A thrown error also gives false.
        if (found == null)
            return false;
        edge = found.Value;
        what = $"placed at the edge of the single {place.Kind} {FinalAscentBuilder.Fmt(edge)}";
        return true;
    }

    /// <returns>The camp that ends the solo place's slot - the incoming one unless the gloom names its own.</returns>
    internal static GameObject ExitCamp(int i, GameObject camp, MapHandler map)
    {
        // A slot that is not solo keeps the incoming camp; only the gloom handler can replace it,
        // through the ref.
        if (!FinalAscentChain.SoloAt(i))
            return camp;
        var place = FinalAscentChain.Instances[i];
        try
        {
            switch (place.Kind)
            {
                case ChainKind.Gloom: ExitCampGloom(place, map, ref camp); break;
                case ChainKind.Caldera: break;
                case ChainKind.Kiln: break;
                case ChainKind.Citadel: break;
            }
        }	catch (Exception e) { Fail("ExitCamp", place, e); }
        return camp;
    }

    internal static void AfterGeneration()
    {
        foreach (var place in Places()) try
        {
            switch (place.Kind)
            {
                case ChainKind.Caldera: AfterGenerationCaldera(place); break;
                case ChainKind.Gloom: AfterGenerationGloom(place); break;
                case ChainKind.Citadel: break;    // nothing under the 622 of the Citadel yet
            }
        }	catch (Exception e) { Fail("AfterGeneration", place, e); }
    }

    internal static void AfterModBiomes()
    {
        foreach (var place in Places()) try
        {
            switch (place.Kind)
            {
                case ChainKind.Kiln: AfterModBiomesKiln(place); break;
                case ChainKind.Citadel: AfterModBiomesCitadel(place); break;
                case ChainKind.Caldera: break;    // nothing under the roll of the caldera yet
            }
        }	catch (Exception e) { Fail("AfterModBiomes", place, e); }
    }

    internal static void AfterStages(FinalAscentStage[] stages)
    {
        foreach (var place in Places())
        {
            var stage = StageAt(stages, place.Index);
            try
            {
                switch (place.Kind)
                {
                    case ChainKind.Caldera: AfterStagesCaldera(place, stage); break;
                    case ChainKind.Kiln:    break;
                    case ChainKind.Gloom:   break;        // nothing under the wire of the gloom yet
                    case ChainKind.Citadel: break;        // nothing under the wire of the Citadel yet
                }
            }	catch (Exception e) { Fail("AfterStages", place, e); }
        }
    }

    internal static void AfterWire(FinalAscentStage[] stages)
    {
        foreach (var place in Places())
        {
            var stage = StageAt(stages, place.Index);
            try
            {
                switch (place.Kind)
                {
                    case ChainKind.Kiln:    AfterWireKiln(place, stage); break;
                    case ChainKind.Citadel: AfterWireCitadel(place, stage); break;
                    case ChainKind.Caldera: break;        // nothing after the wire of the caldera yet
                }
            }	catch (Exception e) { Fail("AfterWire", place, e); }
        }
    }

    internal static void OnEnterStage(FinalAscentStage stage)
    {
        if (stage == null) return;
        // The flags record whether the run has any place of each kind, not whether this stage is
        // one. Both handlers share one try, so a kiln failure skips the Citadel handler.
        bool caldera = false, kiln = false, gloom = false, citadel = false;
        foreach (var p in Places()) { caldera |= p.Kind == ChainKind.Caldera; kiln |= p.Kind == ChainKind.Kiln; gloom |= p.Kind == ChainKind.Gloom; citadel |= p.Kind == ChainKind.Citadel; }
        try
        {
            if (kiln)    OnEnterStageKiln(stage);
            if (citadel) OnEnterStageCitadel(stage);
        }	catch (Exception e) { Plugin.Log.LogError($"{Tag} Solo: OnEnterStage failed at slot {stage.Ordinal + 1}: {e}"); }
    }

    internal static void OnLeaveStage(FinalAscentStage stage)
    {
        // Nothing happens unless the stage's slot holds a solo place.
        if (stage == null || !FinalAscentChain.SoloAt(stage.Ordinal))
            return;
        var place = FinalAscentChain.Instances[stage.Ordinal];
        try
        {
            switch (place.Kind)
            {
                case ChainKind.Gloom: OnLeaveStageGloom(stage); break;
                case ChainKind.Caldera: break;         // nothing on leaving the caldera yet
                case ChainKind.Kiln: break;            // nothing on leaving the kiln yet
                case ChainKind.Citadel: break;         // nothing on leaving the Citadel yet
            }
        }	catch (Exception e) { Fail("OnLeaveStage", place, e); }
    }

    /// <summary>A solo dome place's own head camp, when it carries a campfire under the place's root.</summary>
    internal static GameObject OwnEntryCamp(int i)
    {
        // Slot 0 never has its own entry camp.
        if (i <= 0 || !FinalAscentChain.SoloAt(i))
            return null;
        var place = FinalAscentChain.Instances[i];
        // The head camp counts only if the place is a dome, the camp sits under the place's root
        // and it has a Campfire somewhere below it, inactive ones included.
        if (!FinalAscentChain.IsDome(place.Kind) || place.Root == null || place.HeadCamp == null
            || !place.HeadCamp.transform.IsChildOf(place.Root.transform) || place.HeadCamp.GetComponentInChildren<Campfire>(true) == null)
            return null;
        return place.HeadCamp;
    }

    internal static bool EntersAtOwnCamp(int i) => OwnEntryCamp(i) != null;

    /// <summary>The exit's own camp belongs into a holder named after itself.</summary>
    internal static void OwnHolder(GameObject camp)
    {
        var outer = camp != null ? camp.transform.parent : null;
        // A camp already inside a holder named after it is left alone, so repeated calls do not
        // nest holders.
        if (outer == null || outer.name == camp.name + HolderSuffix) return;
        var holder = new GameObject(camp.name + HolderSuffix);
        holder.transform.SetParent(outer, false);
        holder.transform.SetAsLastSibling();
        // Passing true keeps the camp's world position while it moves into the holder, which sits
        // last among its new siblings.
        camp.transform.SetParent(holder.transform, true);
    }

    /// <summary>Douses a place's exit camp: its own fire is snuffed, the other fires and the campfire
    ///  food under it are hidden.</summary>
    internal static void Douse(GameObject camp, int i)
    {
        if (camp == null) return;
        int fires = 0, beds = 0;
        // Every campfire is noted as doused, including inactive ones. The campfire on the camp
        // object itself is snuffed and stays active; every other fire is hidden and recorded.
        foreach (var fire in camp.GetComponentsInChildren<Campfire>(true))
        {
            FinalAscentCampfireFood.NoteDoused(fire.transform);
            if (fire.gameObject == camp) { Snuff(fire, camp); fires++; continue; }
            fire.gameObject.SetActive(false);
            MarkHidden(fire.gameObject); fires++;
        }
        // Only berry bushes of the campfire food pool are hidden, and never the camp object
        // itself.
        foreach (var bed in camp.GetComponentsInChildren<BerryBush>(true))
            if (bed.spawnPool == SpawnPool.CampfireFood && bed.gameObject != camp)
            {
                bed.gameObject.SetActive(false);
                MarkHidden(bed.gameObject); beds++;
            }
        Plugin.Log.LogInfo($"{Tag} Solo: exit '{camp.name}' of slot {i + 1} without fire ({fires}) and campfire food ({beds}); the next block's own camp ends the stage.");
    }
}
