/*
 * Finds and builds rest stops for grown chain places. It locates revive-statue, luggage and grill
 * sources among the map's prop spawners, lays a floating stone slab for Nadir or a soil island in
 * the Gloom swamp, and fills a RestSite with its centre, ground sampler, clear box and layout.
 * Spawner lookups go through RestPick, which prefers a live, unhidden match and otherwise takes
 * the first match it saw. Named revive spawners and the grill prefab are searched once and cached,
 * misses included. The self-test methods report shape, plan and ray-cast results through a
 * caller's check callback, which takes a label, a pass flag and an optional detail.
 */
namespace TrueFinalAscent;

using System;
using System.Collections.Generic;
using System.Globalization;
using Peak;
using UnityEngine;
using Zorro.Core;
using Object = UnityEngine.Object;

internal static partial class FinalAscentGrow
{
    /// <summary>
    /// Searches the whole map for the revive spawner whose plain name equals name. The result, null
    /// included, is stored in NamedRevives, so later calls for that name skip both the search and
    /// the log line.
    /// </summary>
    private static PropSpawner RestNamedRevive(string name)
    {
        if (name == null)
        {
            return null;
        }
        if (!NamedRevives.TryGetValue(name, out PropSpawner spawner))
        {
            MapHandler map = Singleton<MapHandler>.Instance;
            // With no MapHandler instance the null result is cached too, so a later call with the
            // map present does not search again.
            spawner = map != null
                ? RestPick(map.transform, s => RestRevives(s) && FinalAscentNames.Plain(s.name) == name)
                : null;
            NamedRevives[name] = spawner;
            Plugin.Log.LogInfo(spawner != null
                ? Tag + " Rest: '" + name + "' statues from '" + RestPathOf(spawner.transform) + "'."
                : Tag + " Rest: no '" + name + "' spawner under the map.");
        }
        return spawner;
    }

    /// <summary>
    /// Chooses the statue look from RestLookKind over this place and the one below it. Kinds that
    /// RestBakedLook rejects return null, and so does a failed capture. from always receives a
    /// description of where the look came from, for logging.
    /// </summary>
    internal static RestLook RestStatueLookOf(ChainInstance place, out string from)
    {
        ChainInstance below = RestBelowOf(place);
        ChainKind look = RestLookKind(place.Kind, below?.Kind);
        from = string.Format("look of the {0} camp statue", look);
        if (!RestBakedLook(look))
        {
            return null;
        }
        // A Nadir place copies the statue of the place below it. Every other kind copies its own.
        ChainInstance owner = place.Kind == ChainKind.Nadir ? below : place;
        Transform root = owner != null && owner.Root != null ? owner.Root.transform : null;
        // Tries the named statue child first: the Caldera one for Caldera, the Gloom one for any
        // other baked kind.
        Transform named = root != null ? root.Find(look == ChainKind.Caldera ? RestCalderaStatue : RestGloomStatue) : null;
        RespawnChest chest = named != null ? named.GetComponentInChildren<RespawnChest>(true) : null;
        if (chest == null && root != null)
        {
            // Fallback: take a RespawnChest under the root that is not a "(Clone)" instance and
            // not a rest part as IsRestPart judges it. The chest == null test keeps the first such
            // chest, because the loop never breaks.
            foreach (RespawnChest other in root.GetComponentsInChildren<RespawnChest>(true))
            {
                if (chest == null && other.name.IndexOf("(Clone)", StringComparison.Ordinal) < 0 && !IsRestPart(other.transform))
                {
                    chest = other;
                }
            }
        }
        RestLook captured = chest != null ? RestCaptureLook(chest) : null;
        if (captured == null)
        {
            from = string.Format("no baked {0} camp statue - Alpine look", look);
            return null;
        }
        from = string.Format("look of the {0} camp statue '{1}', {2} part(s) {3:0.0} high",
            look, RestPathOf(chest.transform), captured.Parts.Count, captured.Height);
        return captured;
    }

    /// <summary>
    /// Returns the statue spawner under a transform: the RestPick choice among spawners that
    /// RestRevives accepts.
    /// </summary>
    private static PropSpawner RestStatueOf(Transform under)
    {
        return RestPick(under, RestRevives);
    }

    /// <summary>
    /// A spawner counts as a revive source only if all of these hold: it is not an amulet statue
    /// spawner, it has a props list, its plain name starts with "Respawn", and at least one prop
    /// has a RespawnChest, inactive children included.
    /// </summary>
    private static bool RestRevives(PropSpawner s)
    {
        if (s is PropSpawner_AmuletStatues || s.props == null
            || !FinalAscentNames.Plain(s.name).StartsWith("Respawn", StringComparison.Ordinal))
        {
            return false;
        }
        foreach (GameObject prop in s.props)
        {
            if (prop != null && prop.GetComponentInChildren<RespawnChest>(true) != null)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Loads the grill prefab from Resources once. After the first call, _grillSought makes every
    /// call return the cached result, null included, without loading again.
    /// </summary>
    internal static GameObject RestGrillPrefab()
    {
        if (_grillSought)
        {
            return _grill;
        }
        _grillSought = true;
        _grill = Resources.Load<GameObject>(RestGrillName);
        Campfire fire = _grill != null ? _grill.GetComponentInChildren<Campfire>(true) : null;
        // A prefab without a Campfire anywhere in it is dropped and cached as null.
        if (fire == null)
        {
            Plugin.Log.LogWarning(Tag + " Rest: no '" + RestGrillName + "' with a Campfire in Resources - rests stand without a grill.");
            _grill = null;
            return null;
        }
        // Collects the grill's component type names, leaving out transforms. They are used only in
        // the log line, beside the campfire's burn time, radius, segment and forceLit.
        var parts = new List<string>();
        foreach (Component part in _grill.GetComponentsInChildren<Component>(true))
        {
            if (part != null && !(part is Transform))
            {
                parts.Add(part.GetType().Name);
            }
        }
        Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
            "{0} Rest: grill '{1}' burns {2:0} s, radius {3:0.0}, segment {4}, forceLit {5}; parts {6}.",
            Tag, RestGrillName, fire.burnsFor, fire.moraleBoostRadius, fire.advanceToSegment, fire.forceLit, string.Join(" ", parts)));
        return _grill;
    }

    private static PropSpawner RestLuggageOf(Transform under)
    {
        // A luggage spawner has "Luggage" in its plain name, is not a line spawner, and faces
        // steeply downward (forward.y below -0.7). No transform on its path up to under may be
        // named with "Campfire".
        Func<PropSpawner, bool> luggage = s => FinalAscentNames.Plain(s.name).Contains("Luggage")
            && !(s is PropSpawner_Line)
            && s.transform.forward.y < -0.7f
            && !RestPathHas(s.transform, under, "Campfire");
        // A match with "Plat" on its path is preferred. The ?? falls back to any luggage match.
        return RestPick(under, s => luggage(s) && RestPathHas(s.transform, under, "Plat")) ?? RestPick(under, luggage);
    }

    /// <summary>
    /// Shared search over every PropSpawner under under, inactive ones included, skipping names
    /// that contain '~' and spawners that fail rule. The first match that RestLive accepts and
    /// FinalAscentSolo.UnderHidden does not hide returns at once. Otherwise the first match seen is
    /// returned. A null under, or no match, gives null.
    /// </summary>
    private static PropSpawner RestPick(Transform under, Func<PropSpawner, bool> rule)
    {
        if (under == null)
        {
            return null;
        }
        PropSpawner fallback = null;
        foreach (PropSpawner spawner in under.GetComponentsInChildren<PropSpawner>(true))
        {
            if (spawner == null || spawner.name.IndexOf('~') >= 0 || !rule(spawner))
            {
                continue;
            }
            if (RestLive(spawner.transform, under) && !FinalAscentSolo.UnderHidden(spawner.transform))
            {
                return spawner;
            }
            fallback = fallback ?? spawner;
        }
        return fallback;
    }

    /// <summary>
    /// Checks part and each ancestor below top. top itself is never tested. If top is not an
    /// ancestor, the walk runs to the scene root.
    /// </summary>
    private static bool RestPathHas(Transform part, Transform top, string word)
    {
        for (Transform at = part; at != null && at != top; at = at.parent)
        {
            if (at.name.Contains(word))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the first known segment path found under the place root, in the listed order, or the
    /// root itself when none exists.
    /// </summary>
    private static Transform RestSegmentOf(ChainInstance place)
    {
        Transform root = place.Root.transform;
        foreach (string path in new[] { NadirSegment, "Jungle_Segment", "Roots Segment", AlpineSegment, "Desert_Segment", "Swamp_Segment", KilnSegmentPath, CitadelSegmentPath })
        {
            Transform segment = root.Find(path);
            if (segment != null)
            {
                return segment;
            }
        }
        return root;
    }

    /// <summary>
    /// Builds the Nadir rest. It finds the live spine line by exact name, centres a lens slab on
    /// the route at the point RestNadirPoint gives, and lays the mesh under the Nadir segment. On
    /// failure it returns null with why set and parent left null. print folds in the centre offset
    /// from the root and the triangle count.
    /// </summary>
    private static RestSite RestNadirIsland(ChainInstance place, out Transform parent, ref uint print, out string ground, out string why)
    {
        parent = null;
        ground = "";
        Transform root = place.Root.transform;
        Transform segment = root.Find(NadirSegment);
        PropSpawner_Line spine = null;
        // A missing segment yields an empty array, so the loop finds no spine and the method stops
        // with a reason.
        foreach (PropSpawner_Line line in segment != null ? segment.GetComponentsInChildren<PropSpawner_Line>(true) : new PropSpawner_Line[0])
        {
            if (line.name == NadirSpine && RestLive(line.transform, segment))
            {
                spine = line;
                break;
            }
        }
        if (spine == null)
        {
            why = "no spine line '" + NadirSpine + "'";
            return null;
        }
        Vector3 centre = RestNadirPoint(spine.transform.position, spine.transform.up, place.Grow);
        parent = segment;
        // Uses the Nadir stone, or else the map layer's ground material. Both can be null; the
        // mesh is still laid, and the ground text notes the missing material.
        Material stone = FinalAscentNadirBlock.StoneOf(place.Root) ?? FinalAscentGapFill.GroundMaterial(place.Root, FinalAscentGapFill.MapLayer);
        uint seed = SaltOf(place, "rest");
        // The slab is square, with both halves RestRoofPondOut, along world x and z.
        // RestShapeSelfTest builds the same lens and expects it to be 7 to 10 deep at the centre
        // and under 2.5 at the rim.
        var slab = new RestSlab { Centre = centre, Along = Vector3.right, Out = Vector3.forward, HalfAlong = RestRoofPondOut, HalfOut = RestRoofPondOut,
            Lip = SilhouetteLeast, Belly = 7f, Deepest = 10f, Seed = seed };
        GrowMesh mesh = RestSlabMesh(slab);
        GameObject laid = LayRestMesh(mesh, parent, RestGroundName, stone, null);
        print = Print(new object[] { print, centre - root.position, mesh.Triangles });
        // An unlaid mesh is reported in preference to a missing material.
        ground = string.Format(CultureInfo.InvariantCulture, "floating island r 11, {0} triangles{1}", mesh.Triangles,
            laid == null ? " (NOT LAID)" : stone == null ? " (no stone material)" : "");
        why = null;
        RestSite site = RestLayout(ChainKind.Nadir);
        site.Centre = centre;
        site.Ground = RestSlabGround(slab, mesh);
        // The clear box reaches 9 to each side of the centre in x and z.
        site.Clear = RestIslandClear(9f);
        site.How = string.Format(CultureInfo.InvariantCulture, "on the route axis at y {0:0} (route middle)", centre.y - root.position.y);
        return site;
    }

    /// <summary>
    /// Slides along the spine's up axis to y 863.8, adds half the growth, then rounds with
    /// NadirRound16. If |up.y| is 0.001 or less, along is 0 and the spine point is used as it
    /// stands. Example: spine y 870, up (0, 0.6, 0.8) gives along = -6.2 / 0.6 = -10.33, which
    /// moves 6.2 down and 8.27 back in z before growth is added.
    /// </summary>
    internal static Vector3 RestNadirPoint(Vector3 spine, Vector3 up, Vector3 growth)
    {
        float middle = 863.8f;
        float along = Mathf.Abs(up.y) > 0.001f ? (middle - spine.y) / up.y : 0f;
        return NadirRound16(spine + up * along + growth * 0.5f);
    }

    /// <summary>
    /// Builds the Gloom rest. It needs both the swamp water and Swamp_Segment. It reads water and
    /// sleep-field heights relative to the root, plans the island from them, and lays it in soil
    /// under the segment. It returns null with why set when the water, the segment or any ground
    /// material is missing.
    /// </summary>
    private static RestSite RestGloomIsland(ChainInstance place, out Transform parent, ref uint print, out string ground, out string why)
    {
        parent = null;
        ground = "";
        Transform root = place.Root.transform;
        Transform water = root.Find(GloomWaterPath);
        Transform segment = root.Find("Swamp_Segment");
        if (water == null || segment == null)
        {
            why = "no swamp water";
            return null;
        }
        uint seed = SaltOf(place, "rest");
        float waterY = water.position.y - root.position.y;
        Transform fog = root.Find(GloomSleepPath);
        bool fogFound = fog != null && fog.GetComponent<StatusFieldBounds>() != null;
        // Without a StatusFieldBounds on the sleep field, the field top is assumed to be
        // GloomSleepOverWater above the water. The ground text then marks that height as assumed.
        float fogY = fogFound ? fog.position.y - root.position.y : waterY + GloomSleepOverWater;
        RestIsland island = RestGloomPlan(place.Grow.z, waterY, fogY, seed);
        // Prefers the terrain-layer material, taken from place.Terrain when present and otherwise
        // from the root, then falls back to the map layer.
        Material soil = FinalAscentGapFill.GroundMaterial(place.Terrain != null ? place.Terrain : place.Root, TerrainLayer)
            ?? FinalAscentGapFill.GroundMaterial(place.Root, FinalAscentGapFill.MapLayer);
        if (soil == null)
        {
            why = "no ground material";
            return null;
        }
        // SetAsLastSibling moves the laid ground to the end of the segment's children.
        LayRestIsland(island, segment, RestGroundName, root.position, soil, out uint laidPrint, out int triangles).transform.SetAsLastSibling();
        parent = segment;
        print = Print(new object[] { print, laidPrint, island.X, island.Z, island.Top, island.Flank });
        ground = string.Format(CultureInfo.InvariantCulture,
            "island r {0:0} top {1:0.0} ({2:0.00} over the water, {3:0.00} over the sleep field top {4:0.0}{5}), {6} triangles",
            island.Radius, island.Top, island.Top - waterY, island.Top - fogY, fogY, fogFound ? "" : " assumed", triangles);
        why = null;
        RestSite site = RestLayout(ChainKind.Gloom);
        // The island's X, Top and Z are relative to the root, so the world centre adds the root
        // position.
        site.Centre = root.position + new Vector3(island.X, island.Top, island.Z);
        site.Ground = RestIslandGround(island, root.position);
        site.Island = island;
        site.Radius = island.Reach;
        site.Below = island.Top - waterY;
        // The keep zone is 2 wider than the island's reach and reaches 25 below its top.
        site.KeepRadius = island.Reach + 2f;
        site.KeepBelow = 25f;
        site.Clear = RestIslandClear(island.Least);
        // x is reported against 8, the same centre that RestGloomPlan scatters around.
        site.How = string.Format(CultureInfo.InvariantCulture, "in the middle of the walk (z {0:0}, x {1:+0.0;-0.0} off the corridor centre)",
            island.Z, island.X - 8f);
        return site;
    }

    /// <summary>
    /// Plans the island in root-relative coordinates. z is halfway along 3266 plus growth. x is 8 +
    /// 25·(2·roll − 1), which the plan self-test expects within 25 of 8. top is the higher of water
    /// + GloomRestAbove and fog + 6. The foot lies at least 18 under the top and 4 under the water.
    /// Everything passes through Round16. Example: water 780 and fog 787.65 give fog + 6 = 793.65,
    /// unless GloomRestAbove exceeds 13.65, and a foot of min(775.65, 776) = 775.65, both before
    /// rounding.
    /// </summary>
    internal static RestIsland RestGloomPlan(float growth, float water, float fog, uint seed)
    {
        float z = Round16((3266f + growth) * 0.5f);
        float x = Round16(8f + 25f * (2f * FinalAscentSummitScree.Roll(seed, 1) - 1f));
        float top = Round16(Mathf.Max(water + GloomRestAbove, fog + 6f));
        return new RestIsland { X = x, Z = z, Top = top, Foot = Round16(Mathf.Min(top - 18f, water - 4f)), Radius = GloomRestRadius, Flank = 14f, Seed = seed };
    }

    /// <summary>
    /// Box centred on zero in x and z, spanning -least to least across, and 0.5 below to 9 above in
    /// y.
    /// </summary>
    internal static Bounds RestIslandClear(float least)
    {
        var clear = default(Bounds);
        clear.SetMinMax(new Vector3(-least, -0.5f, -least), new Vector3(least, 9f, least));
        return clear;
    }

    internal static void RestShapeSelfTest(Action<string, bool, string> check)
    {
        var inv = CultureInfo.InvariantCulture;

        // RestDir index 6 points along +y and index 18 along -y, and it wraps at RestLinkSamples.
        // The loop checks that every step has unit length and turns by the cosine of 15 degrees.
        bool rays = RestDir(6) == new Vector2(0f, 1f)
                 && RestDir(18) == new Vector2(0f, -1f)
                 && RestDir(RestLinkSamples) == RestDir(0);
        for (int i = 0; i < RestLinkSamples; i++)
        {
            rays &= Mathf.Abs(RestDir(i).magnitude - 1f) < 1e-5f
                 && Mathf.Abs(Vector2.Dot(RestDir(i), RestDir(i + 1)) - 0.9659258f) < 1e-5f;
        }
        check("rest directions: 24 unit steps of 15 degrees without trigonometry", rays, null);

        // Corbel case with Slope 1. The front lip must be under 2.2 deep and the wall side at
        // least 20.
        var slab = new RestSlab { Centre = new Vector3(5f, 800f, -3f), Along = Vector3.right, Out = Vector3.forward,
            HalfAlong = 15f, HalfOut = 12f, Lip = 1.4f, Slope = 1f, Deepest = 30f, Seed = 7u };
        bool corbel = RestSlabShape(slab, out string corbelShape);
        float rampFront = RestSlabDepth(slab, slab.Centre + Vector3.forward * 12f, 1f);
        float rampWall = RestSlabDepth(slab, slab.Centre - Vector3.forward * 12f, 1f);
        check("rest corbel: closed, wound outward, flat top over the underside (" + corbelShape + "), lip " + rampFront.ToString("F1", inv)
                + " at the front, " + rampWall.ToString("F1", inv) + " at the wall",
            corbel && rampFront < 2.2f && rampWall >= 20f, null);
        var lens = new RestSlab { Centre = new Vector3(0f, 1200f, 0f), HalfAlong = RestRoofPondOut, HalfOut = RestRoofPondOut, Lip = SilhouetteLeast,
            Belly = 7f, Deepest = 10f, Seed = 9u };
        bool lensShape = RestSlabShape(lens, out string lensDetail);
        float above = RestSlabDepth(lens, lens.Centre, 0f);
        float rim = RestSlabDepth(lens, lens.Centre + Vector3.right * RestRoofPondOut, 1f);
        check("rest lens: closed, wound outward (" + lensDetail + "), belly " + above.ToString("F1", inv) + ", rim " + rim.ToString("F1", inv), lensShape && above >= 7f && above <= 10f && rim < 2.5f, null);

        var mesh = RestSlabMesh(lens);
        Func<Vector3, float> ground = RestSlabGround(lens, mesh);
        // The ground under the centre must equal vertex 0's height, which makes vertex 0 the top
        // centre. A point 14 off the centre, beyond the lens, must give NaN.
        bool laid = Mathf.Abs(ground(lens.Centre) - mesh.V[0].y) < 0.001f && float.IsNaN(ground(lens.Centre + Vector3.right * 14f));
        float worst = 0f;
        // Samples 24 directions at radii 0.5 to 7.1 in steps of 1.1, each shifted by (0.13,
        // -0.07). Any NaN sets worst to float.MaxValue, which fails the check.
        for (int i = 0; i < RestLinkSamples; i++)
        {
            for (float r = 0.5f; r <= 7.238f; r += 1.1f)
            {
                Vector2 at = RestDir(i) * r;
                float y = ground(lens.Centre + new Vector3(at.x + 0.13f, 0f, at.y - 0.07f));
                worst = float.IsNaN(y) ? float.MaxValue : Mathf.Max(worst, Mathf.Abs(y - lens.Centre.y));
            }
        }
        check("rest lens ground: the laid top under the centre, within its relief on the flat part, none off the lens", laid && worst <= 0.121f, worst.ToString("F3", inv));

        bool fit = true;
        // RestSpotsFit must place the Nadir layout on the slab for each of the three seeds.
        foreach (uint seed in new[] { 13u, 119u, 48879u })
        {
            fit &= RestSpotsFit(new RestSlab { HalfAlong = RestRoofPondOut, HalfOut = RestRoofPondOut, Seed = seed }, RestLayout(ChainKind.Nadir), 0f);
        }
        check("rest Nadir: supply and camp on the island's flat top, flags and roof posts within its bevel", fit, null);

        // For Gloom with radius 14 and Caldera with GloomRestRadius, each footprint's distance
        // from the centre plus its half size must stay within island.Least.
        foreach ((ChainKind kind, float least) check2 in new[] { (ChainKind.Gloom, 14f), (ChainKind.Caldera, GloomRestRadius) })
        {
            var island = new RestIsland { Radius = check2.least };
            bool inside = true;
            foreach (RestFoot foot in RestFootprints(RestLayout(check2.kind)))
            {
                RestFoot f = foot;
                inside &= f.At.magnitude + f.Half <= island.Least;
            }
            check($"rest {check2.kind}: every spot on the island top (least radius {island.Least.ToString("F1", inv)})", inside, null);
        }

        bool kinds = true;
        foreach (ChainKind kind in new[] { ChainKind.Shore, ChainKind.Tropics, ChainKind.Roots, ChainKind.Alpine, ChainKind.Mesa })
        {
            RestSite site = RestLayout(kind);
            // Only Alpine and Mesa may have a hot spring, and its y must be at least 9 from the
            // statue's. Without a spring, the default y of -100 keeps the gap test passing.
            kinds &= site.Onsen.HasValue == (kind == ChainKind.Alpine || kind == ChainKind.Mesa)
                  && Mathf.Abs(site.Statue.y - site.Onsen.GetValueOrDefault(new Vector2(0f, -100f)).y) >= 9f;
        }
        check("rest wall kinds: tongue layout, hot spring only in Alpine and Mesa and clear of the statue", kinds, null);
    }

    /// <summary>
    /// Builds the slab mesh and checks it. The triangle count must be 2·heading +
    /// 2·RestLinkSamples, with outward winding and no open edges. Rings with RestRings up to 0.75
    /// must lie within 0.121 of the centre height, and the underside must sit at least 0.4 below
    /// the top everywhere. The first rim vertices are the top, and the next rim vertices are the
    /// underside in the same order.
    /// </summary>
    private static bool RestSlabShape(RestSlab s, out string got)
    {
        var m = RestSlabMesh(s);
        int[] tris = m.Sub[0];
        int heading = RestLinkSamples * ((2 * (RestRings.Length - 2)) + 1);
        bool count = tris.Length / 3 == 2 * heading + 2 * RestLinkSamples && RestWound(m);
        int open = RestOpenEdges(m);
        int rim = 1 + (RestLinkSamples * (RestRings.Length - 1));
        float top = 0f, under = float.MaxValue;
        for (int i = 0; i < rim; i++)
        {
            // Vertex i above 0 belongs to ring 1 + ((i − 1) mod (RestRings.Length − 1)), so each
            // direction's rings are consecutive. With four rings, i = 1, 2, 3 map to rings 1, 2,
            // 3, and i = 4 starts ring 1 again.
            int ring = i == 0 ? 0 : 1 + ((i - 1) % (RestRings.Length - 1));
            if (RestRings[ring] <= 0.75f) top = Mathf.Max(top, Mathf.Abs(m.V[i].y - s.Centre.y));
            under = Mathf.Min(under, m.V[i].y - m.V[i + rim].y);
        }
        got = string.Format(CultureInfo.InvariantCulture, "{0} triangles, {1} open edges, top within {2:0.00}, underside {3:0.0} below", tris.Length / 3, open, top, under);
        return count && open == 0 && top <= 0.121f && under >= 0.4f;
    }

    /// <summary>Counts the undirected edges that are not shared by exactly two triangles.</summary>
    private static int RestOpenEdges(GrowMesh m)
    {
        // Edges are keyed by rounded positions, so coincident vertices with different indices
        // count as one point. Ordering the two endpoint keys gives both directions of an edge the
        // same key. A closed mesh returns 0.
        var lo = new Dictionary<string, int>();
        int[] tris = m.Sub[0];
        for (int i = 0; i + 2 < tris.Length; i += 3)
        {
            for (int k = 0; k < 3; k++)
            {
                string a = RestKey(m.V[tris[i + k]]), b = RestKey(m.V[tris[i + ((k + 1) % 3)]]);
                string key = string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;
                lo.TryGetValue(key, out int n);
                lo[key] = n + 1;
            }
        }
        int bad = 0;
        foreach (int n in lo.Values)
        {
            bad += n == 2 ? 0 : 1;
        }
        return bad;
    }

    /// <summary>A key of a point for edge counting, to three decimals.</summary>
    private static string RestKey(Vector3 p)
    {
        CultureInfo i = CultureInfo.InvariantCulture;
        return p.x.ToString("F3", i) + "," + p.y.ToString("F3", i) + "," + p.z.ToString("F3", i);
    }

    /// <summary>True when every non-degenerate triangle faces away from the centroid of the vertices.</summary>
    private static bool RestWound(GrowMesh m)
    {
        var centre = Vector3.zero;
        foreach (Vector3 v in m.V)
        {
            centre += v;
        }
        // Max(1, …) keeps an empty vertex array from dividing by zero.
        centre /= Mathf.Max(1, m.V.Length);
        int[] tris = m.Sub[0];
        int wrong = 0;
        for (int i = 0; i + 2 < tris.Length; i += 3)
        {
            Vector3 a = m.V[tris[i]], b = m.V[tris[i + 1]], c = m.V[tris[i + 2]];
            Vector3 n = Vector3.Cross(b - a, c - a);
            // Near-degenerate triangles have no reliable normal and are skipped.
            if (n.sqrMagnitude < 1e-12f)
            {
                continue;
            }
            if (Vector3.Dot(n, ((a + b + c) / 3f) - centre) < 0f)
            {
                wrong++;
            }
        }
        return wrong == 0;
    }

    internal static void RestPlanSelfTest(Action<string, bool, string> check)
    {
        var inv = CultureInfo.InvariantCulture;
        // Runs the plan checks at RestFrom and at 500 percent growth.
        foreach (int at in new[] { RestFrom, 500 })
        {
            Vector3 growth = PlanOf(ChainKind.Nadir).Growth[at];
            var spine = new Vector3(0f, 870f, 1500f);
            Vector3 up = new Vector3(0f, NadirAxisY, NadirAxisZ).normalized;
            Vector3 o = RestNadirPoint(spine, up, growth);
            // The island height must land on NadirFloor plus half of NadirWhole plus half the
            // growth's y.
            float middle = NadirFloor + ((NadirWhole + growth.y) * 0.5f);
            check(string.Format("rest Nadir {0} %: island at y {1} = middle of the grown route {2}", at, o.ToString("F1", inv), middle.ToString("F1", inv)),
                Mathf.Abs(o.y - middle) < 0.07f && Mathf.Abs(o.x) < 1e-3f, null);

            float gloomGrowth = PlanOf(ChainKind.Gloom).Growth[at].z;
            float sleep = 787.65f;
            RestIsland island = RestGloomPlan(gloomGrowth, 780f, sleep, 43981u);
            // With a sleep field at 770, below the water, the water rule sets the top, so top −
            // 780 must equal GloomRestAbove.
            RestIsland low = RestGloomPlan(gloomGrowth, 780f, 770f, 43981u);
            float walkMiddle = (3266f + gloomGrowth) * 0.5f;
            check(string.Format("rest Gloom {0} %: island z {1} mid-walk, x {2}, top ", at, island.Z.ToString("F0", inv), island.X.ToString("F1", inv))
                    + (island.Top - sleep).ToString("F2", inv) + " over the sleep field and " + (island.Top - 780f).ToString("F2", inv) + " over the water, foot under the water",
                Mathf.Abs(island.Z - walkMiddle) < 0.07f && Mathf.Abs(island.X - 8f) <= 25.07f
                && island.Top >= sleep + 6f - 0.07f && island.Top >= 783.18f && island.Foot < 778f
                && Mathf.Abs(low.Top - 780f - GloomRestAbove) < 0.07f, null);
        }

        // A 100-high tube of radius 40 with open ends. The ray from the origin must hit near 40.
        // The ray from x = 100 must hit the near wall at 60 when two-sided, and pass over it to
        // the far wall at 140 when the last argument is true.
        var soup = RestTube(40f, RestLinkSamples);
        bool outside = soup.Cast(new Vector3(0f, 50f, 0f), Vector3.right, 100f, out float dOut, out Vector3 nOut, false);
        bool fromInside = soup.Cast(new Vector3(100f, 50f, 0f), Vector3.left, 200f, out float dIn, out _, false);
        bool back = soup.Cast(new Vector3(100f, 50f, 0f), Vector3.left, 200f, out float dBack, out _, true);
        check("rest soup: two-sided rays hit the tube from inside and outside, normals turned to the origin, front-only skips back faces",
            outside && Mathf.Abs(dOut - 40f) < 0.6f && nOut.x < -0.9f
            && fromInside && Mathf.Abs(dIn - 60f) < 0.6f
            && back && Mathf.Abs(dBack - 140f) < 0.6f, null);
    }

    private static RestSoup RestTube(float r, int sides)
    {
        var v = new List<Vector3>();
        var t = new List<int>();
        for (int i = 0; i < sides; i++)
        {
            // Each corner lies on the bisector between two RestDir steps, scaled to r, so the flat
            // faces sit slightly inside radius 40. This is why the tests allow 0.6.
            Vector2 a = (RestDir(i) + RestDir(i + 1)).normalized * r;
            Vector2 b = (RestDir(i + 1) + RestDir(i + 2)).normalized * r;
            int at = v.Count;
            v.Add(new Vector3(a.x, 0f, a.y));
            v.Add(new Vector3(b.x, 0f, b.y));
            v.Add(new Vector3(b.x, 100f, b.y));
            v.Add(new Vector3(a.x, 100f, a.y));
            t.AddRange(new[] { at, at + 1, at + 2, at, at + 2, at + 3 });
        }
        var soup = new RestSoup();
        soup.Add(v.ToArray(), t.ToArray(), -10f, 110f);
        return soup;
    }

    /// <summary>
    /// Clear is always pause + 0.5. Caldera sets the floor from a statue top that lies
    /// CalderaRestAbove(heat) under the island top, plus 6.299988, 0.3·heat and rule.Body, with
    /// spans 6 to 45 and reach pause + 43. Every other kind sets the floor 5 under the island top,
    /// with spans 8 to 50 and reach pause + 40. For example, a top of 800 gives Round16(795).
    /// </summary>
    internal static RestLinkRule RestLinkRuleOf(ChainKind kind, RestIsland island, float pause, float heat)
    {
        var rule = new RestLinkRule { Clear = pause + 0.5f };
        if (kind == ChainKind.Caldera)
        {
            float statueTop = island.Top - CalderaRestAbove(heat);
            float throwFloor = statueTop + 6.299988f;
            rule.MinSpan = 6f;
            rule.MaxSpan = 45f;
            rule.Reach = pause + 45f - 2f;
            rule.Floor = Round16(throwFloor + (0.3f * heat) + rule.Body);
            rule.SagShare = 0.1f;
            rule.SagMin = 0.6f;
            rule.SagMax = 5f;
            rule.Rise = 10f;
        }
        else
        {
            float foot = island.Top - 6f;
            rule.MinSpan = 8f;
            rule.MaxSpan = 50f;
            rule.Reach = pause + 40f;
            rule.Floor = Round16(foot + 1f);
            rule.SagShare = 0.12f;
            rule.SagMin = 0.8f;
            rule.SagMax = 6f;
            rule.Rise = 12f;
        }
        return rule;
    }
}
