/*
 * Dresses a flat shore segment: island tiles by role, castaway luggage, keep-clear masks, and
 * landmark rocks placed and painted from the segment's own prefab kits. FlatDressTiles loops over
 * every variant and planned island and copies family spawners into tiles through FlatIslandTile.
 * It then masks non-hazard props off the plan's keep-off points and hazards off the lagoons, and
 * appends the new tiles to the caller's plateau list. FlatLandmarks builds arches, serpents and
 * other landmarks under one holder. Both thread a running print value through Print and return a
 * readable summary string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;
using Shader = UnityEngine.Shader;
using Time = UnityEngine.Time;


namespace TrueFinalAscent;
internal static partial class FinalAscentGrow
{
static string FlatDressTiles(ChainInstance place, FinalAscentShoreFlat.Layout plan, Vector3 o, Transform segment,
                                    float wash, List<PropSpawner> plateau, ref uint print)
{
    // Heights of the dressing windows: top is half a metre over the origin, tidal is top + 6.5 and
    // jelly is top + 12. Reef tiles spawn only between tidal and jelly.
    float top    = o.y + 0.5f;
    float tidal  = top + 6.25f + 0.25f;
    float jelly  = top + 12.5f - 0.5f;
    var made     = new List<PropSpawner>();
    // Each counter goes up once per tile FlatIslandTile actually made, so a missing family lowers
    // it rather than failing.
    int islands = 0, castaways = 0, reefs = 0, molehills = 0;
    // 1. Every island is dressed by its role, once for each variant's kit.
    foreach (string variant in FlatVariants(place))
    for (int i = 0; i < plan.Islands.Count; i++)
    {
        FinalAscentShoreFlat.Island island = plan.Islands[i];
        // The side of the island's square tile, 1.7 times the radius. Reef tiles widen it to 2r
        // and mole tiles also use 2r.
        float half = 1.7f * island.Radius;
        IslandRole role = plan.Roles[i];
        if (role == IslandRole.Grove)
        {
            // palms, bushes and beach grass, counted from the island's footprint
            float footPrint = 2.0106194f * island.Radius * island.Radius;
            // Grove and castaway tiles take wash as their lower height bound and have no upper
            // bound.
            if (FlatIslandTile(place, segment, variant, "PlateauProps", "Palms", o, island.X, island.Z, half,
                               Mathf.Clamp(Mathf.RoundToInt(footPrint / 60f), 6, 18), wash, float.PositiveInfinity, 1f, made, ref print)) islands++;
            if (FlatIslandTile(place, segment, variant, "PlateauProps", "Bushes", o, island.X, island.Z, half,
                               Mathf.Clamp(Mathf.RoundToInt(footPrint / 150f), 3, 8), wash, float.PositiveInfinity, 1f, made, ref print)) islands++;
            if (FlatIslandTile(place, segment, variant, "PlateauProps", "BeachGrass", o, island.X, island.Z, half,
                               Mathf.Clamp(Mathf.RoundToInt(footPrint / 40f), 10, 30), wash, float.PositiveInfinity, 1f, made, ref print)) islands++;
        }
        else if (role == IslandRole.Castaway)
        {
            // a few bushes and shells, no palm
            if (FlatIslandTile(place, segment, variant, "PlateauProps", "Bushes", o, island.X, island.Z, half, 3, wash, float.PositiveInfinity, 1f, made, ref print)) castaways++;
            if (FlatIslandTile(place, segment, variant, "PlateauProps", "SeaShells", o, island.X, island.Z, half, 6, wash, float.PositiveInfinity, 1f, made, ref print)) castaways++;
        }
        else if (role == IslandRole.Reef)
        {
            // the reef is dressed only between the tidal floor and the jelly's top
            half = 2f * island.Radius;
            if (FlatIslandTile(place, segment, variant, "PlateauProps", "SeaShells", o, island.X, island.Z, half, ReefShells, tidal, jelly, 1f, made, ref print)) reefs++;
            if (FlatIslandTile(place, segment, variant, "PlateauRocks", "Rocks Flat", o, island.X, island.Z, half, 6, tidal, jelly, 1f, made, ref print)) reefs++;
            // A shrink below 1 routes the urchins through the seat modifier and gap constraint in
            // FlatIslandTile.
            if (FlatIslandTile(place, segment, variant, "PlateauProps", "Urchins", o, island.X, island.Z, half, 4, tidal, jelly, 0.5f, made, ref print)) reefs++; // a warning, not a capture
        }
        else if (role == IslandRole.Mole && variant == "BlackSand") // the existing dolo prefabs, no new shape
        {
            // Dolo tiles start at top + 6.25 and are made only in the BlackSand pass, so a mole
            // gets at most one tile however many variants are looped.
            if (FlatIslandTile(place, segment, variant, "PlateauRocks", "Dolo", o, island.X, island.Z, 2f * island.Radius, MoleDolo, top + 6.25f, float.PositiveInfinity, 1f, made, ref print)) molehills++;
        }
    }
    // Runs once, after every tile has been copied, so sources parked by FlatPark stay parked for
    // the whole loop.
    FlatUnparkAll();
    // The luggage sees both the existing plateau spawners and the new tiles.
    var strays = new List<PropSpawner>(plateau); strays.AddRange(made);
    string bags = FlatCastawayBags(place, plan, o, segment, strays, ref print);
    // 2. No non-hazard prop of the segment reaches a keep-off point of the plan.
    int degraded = 0;
    // Each keep-off entry packs a ground point and a radius as (x, radius, z). For example (10, 3,
    // -5) keeps props 3 m clear of x 10, z -5, measured from o.
    var waters = new List<PropSpawner>(plateau); waters.AddRange(made);
    foreach (Vector3 cay in plan.KeepOff)
        foreach (PropSpawner stray in waters)
            if (stray != null && !FlatHazard(stray) && FlatReaches(stray, o, cay.x, cay.y, cay.z))
            {
                // One inverted mask is added per spawner and point it reaches, so the same spawner
                // can collect several and be counted more than once.
                FlatKeepOff(stray, o, cay.x, cay.y, cay.z); degraded++;
            }
    // and the lagoons are kept free of the plateau's hazards
    int shut = 0;
    foreach (FinalAscentShoreFlat.Island island in plan.Islands)
        if (island.Kind == IslandKind.Lagoon)
        {
            // Counts every lagoon island, whether or not any hazard had to be masked there.
            shut++;
            // Only the plateau's own spawners are checked here, since the new tiles are appended
            // only afterwards. The mask radius is 0.95 of the lagoon's radius.
            foreach (PropSpawner pond in plateau) if (pond != null && FlatHazard(pond) && FlatReaches(pond, o, island.X, island.Z, island.Radius))
            {
                FlatKeepOff(pond, o, island.X, island.Z, island.Radius * 0.95f); degraded++;
            }
        }
    // The caller's list grows by the new tiles, so later steps that read it include them.
    plateau.AddRange(made);
    return string.Format(CultureInfo.InvariantCulture,
                         "{0} island tiles (grove {1}, castaway {2}, reef {3}, mole {4}), {5}, {6} keep-clear masks ({7} jelly-free lagoon(s)); {8}",
                         made.Count, islands, castaways, reefs, molehills, bags, degraded, shut, FinalAscentShoreFlat.DressSummary(plan));
}

// A tile for one island of one kind: a copy of the family's spawner, parked first, with its
// spawn points laid over the island's own square and its height window set to low..high.
static bool FlatIslandTile(ChainInstance place, Transform segment, string variant, string group, string family,
                                  Vector3 o, float x, float z, float size, int count,
                                  float low, float high, float shrink,
                                  List<PropSpawner> made, ref uint print)
{
    // Returns false without touching anything when the family is absent or the count is not
    // positive.
    PropSpawner from = FlatFamilyOf(segment, variant, group, family);
    if (from == null || count <= 0) return false;
    // The source is parked before copying and stays parked until FlatUnparkAll.
    FlatPark(from);
    PropSpawner tile = MakeTile(place, from, null).GetComponent<PropSpawner>();
    Vector3 w = tile.transform.position;
    // Only x and z are shifted, by the difference between the copy's position and o + (x, z), so
    // the tile keeps the source's height.
    Move(place, tile.transform, new Vector3(Round16(o.x + x - w.x), 0f, Round16(o.z + z - w.z)), true);
    tile.area                 = new Vector2(Round16(size), Round16(size));
    // randomSpawns is off and chance is 1, so the tile always fires and lays its points over the
    // whole square.
    SetCount(tile, count);
    tile.randomSpawns         = false;   // spawn points laid over the whole square
    tile.chanceToUseSpawner   = 1f;
    // The seed is the number of tiles made so far, so the same plan and order reproduce the same
    // layout.
    Noise(tile, made.Count, 0f, 0f);       // deterministic either way
    if (tile.constraints != null)
        tile.constraints.RemoveAll(static c => c is PSC_Height or PSC_Perlin or PSC_Perlin3D);
    Window(tile, low, high);
    if (shrink < 1f)
    {
        tile.modifiers = tile.modifiers ?? new List<PropSpawnerMod>();
        // Urchins get a seat modifier plus a gap constraint tied to this tile's transform. Any
        // other family given a shrink below 1 gets a plain shrink modifier.
        if (family.StartsWith("Urchins", StringComparison.Ordinal))
        {
            tile.modifiers.Add(new FinalAscentFlatUrchinSeat { Factor = shrink });
            tile.constraints = tile.constraints ?? new List<PropSpawnerConstraint>();
            tile.constraints.Add(new FinalAscentFlatUrchinGap { Owner = tile.transform });
        }
        else tile.modifiers.Add(new FinalAscentFlatShrink { Factor = shrink });
    }
    // the variant's own paint
    ShorePaint(segment, from.transform, tile.transform);
    made.Add(tile);
    // Folds the tile's name, count, position, size and shrink into the running print.
    print = Print(print, tile.name, count, x, z, size, shrink);
    return true;
}

// One family of one variant's kit: an active spawner with spawns whose plain name is the
// family, else the first whose plain name starts with it.
static PropSpawner FlatFamilyOf(Transform segment, string variant, string group, string family)
{
    // The kit is found at "variant/group" under the segment; a missing kit yields null.
    Transform kit = ShoreFind(segment, variant + "/" + group);
    if (kit == null) return null;
    PropSpawner best = null;
    for (int c = 0; c < kit.childCount; c++)
    {
        PropSpawner spawner = kit.GetChild(c).GetComponent<PropSpawner>();
        // Inactive spawners, spawners with no spawns and names containing '~' are never chosen.
        if (spawner == null || !spawner.gameObject.activeSelf || spawner.nrOfSpawns <= 0 || spawner.name.IndexOf('~') >= 0) continue;
        string plain = FinalAscentNames.Plain(spawner.name);
        // An exact plain-name match wins at once. Otherwise the first prefix match in child order
        // is kept, so for "Bushes" a child "Bushes" beats an earlier "Bushes Tall".
        if (plain == family) return spawner;                              // exact
        if (best == null && plain.StartsWith(family, StringComparison.Ordinal)) best = spawner;
    }
    return best;
}

// The castaways' luggage: one supply spawner per planned bag, under a holder of its own.
static string FlatCastawayBags(ChainInstance place, FinalAscentShoreFlat.Layout plan, Vector3 o,
                                      Transform segment, List<PropSpawner> plateau, ref uint print)
{
    // Each early return gives the reason in place of a count, and that text goes straight into the
    // caller's summary.
    if (plan.CastawayBags.Count == 0) return "no castaway luggage";
    PropSpawner bags = RestLuggageOf(segment);
    if (bags == null) return "no luggage spawner for the castaways";
    // The holder is made and put last among the segment's children even when every copy below
    // fails.
    var made = new GameObject(FlatCastawayName);
    made.transform.SetParent(segment, false);
    made.transform.SetAsLastSibling();
    int laid = 0;
    for (int i = 0; i < plan.CastawayBags.Count; i++)
    {
        Vector2 bag = plan.CastawayBags[i];
        // Each bag's plan x and z are lifted to the plan's floor height at that point, relative to
        // o.
        Vector3 at = o + new Vector3(bag.x, FinalAscentShoreFlat.Height(plan, bag.x, bag.y), bag.y);
        PropSpawner copy = RestSupply(place, bags, made.transform, at, Vector3.forward,
                                      "castaway" + (i + 1).ToString(CultureInfo.InvariantCulture), 2.5f);
        // A failed copy is skipped and not counted in laid.
        if (copy == null) continue;
        FlatBagSpot(copy, bag.x, bag.y, o, plateau);
        laid++;
        print = Print(print, copy.name, at - o);
    }
    return string.Format(CultureInfo.InvariantCulture,
                         "{0} castaway luggage from '{1}'", laid, FinalAscentNames.Plain(bags.name));
}

// True iff the spawner's area, projected on the ground, comes within the radius of the point
static bool FlatReaches(PropSpawner spawner, Vector3 o, float x, float z, float radius)
{
    Transform xf = spawner.transform;
    // Half-extents of the rotated area on world X and Z, with the area spanning the spawner's
    // right and up axes. The test is a box grown by the radius, not a circle, so points near a
    // corner also count. For area 20x10 with right on X and up on Z, halfX is 10 and halfZ 5, so a
    // point 13 m off in x with radius 4 reaches (13 ≤ 14).
    float halfX = 0.5f * (spawner.area.x * Mathf.Abs(xf.right.x) + spawner.area.y * Mathf.Abs(xf.up.x));
    float halfZ = 0.5f * (spawner.area.x * Mathf.Abs(xf.right.z) + spawner.area.y * Mathf.Abs(xf.up.z));
    float px = xf.position.x - o.x, pz = xf.position.z - o.z;
    return Mathf.Abs(x - px) <= halfX + radius && Mathf.Abs(z - pz) <= halfZ + radius;
}

// An inverted circle mask that keeps the spawner off the point
static void FlatKeepOff(PropSpawner spawner, Vector3 o, float x, float z, float radius)
{
    if (spawner.constraints == null) spawner.constraints = new List<PropSpawnerConstraint>();
    // The offset is the world-space difference from the spawner to o + (x, z), with rounded
    // components and zero height.
    Vector3 d = o + new Vector3(x, 0f, z) - spawner.transform.position;
    spawner.constraints.Add(new PSC_CircleMask
    {
        circleSize = Round16(radius),
        offset     = new Vector3(Round16(d.x), 0f, Round16(d.z)),
        inverted   = true,
        drawGizmos = false
    });
}

// The recorded floor band share of one prop by its plain name, zero when it has none
static float FlatFloorBandShareOf(PropSpawner spawner)
{
    string plain = FinalAscentNames.Plain(spawner.name);
    // Names and shares are parallel arrays read up to the shorter length. A name with no entry
    // gets zero.
    for (int i = 0; i < FlatFloorNames.Length && i < FlatFloorBandShare.Length; i++)
        if (plain == FlatFloorNames[i]) return FlatFloorBandShare[i];
    return 0f;
}

// The dolomite is halved; every other count stands
static int FlatTileCount(PropSpawner spawner, int count)
{
    // Mathf.RoundToInt rounds halves to even, so a Dolo count of 5 becomes 2 and 7 becomes 4.
    return FinalAscentNames.Plain(spawner.name) == "Dolo" ? Mathf.RoundToInt(count * 0.5f) : count;
}

// The share of the tile's area, sampled every four metres, whose recorded floor height lies
// in low..high; zero where the place has no recorded field
static float FlatBandShare(ChainInstance place, PropSpawner tile, Vector3 o, float low, float high)
{
    // A place without a recorded field, or with a null one, gives zero rather than failing.
    if (!FlatFields.TryGetValue(place.Index, out FinalAscentExitLip.Field field) || field == null) return 0f;
    Transform xf = tile.transform;
    Vector3 centre = xf.position, across = xf.right, along = xf.up;
    // One sample per started 4 m cell. An area of 10x6 gives 3 columns by 2 rows, six samples, and
    // three in band yields 0.5.
    int columns = Mathf.Max(1, Mathf.CeilToInt(tile.area.x / 4f));
    int rows    = Mathf.Max(1, Mathf.CeilToInt(tile.area.y / 4f));
    int width = field.Corner.GetLength(0), depth = field.Corner.GetLength(1);
    int inBand = 0;
    for (int row = 0; row < rows; row++)
        for (int column = 0; column < columns; column++)
        {
            Vector3 q = centre + across * (((column + 0.5f) / columns - 0.5f) * tile.area.x)
                               + along  * (((row + 0.5f) / rows - 0.5f) * tile.area.y);
            // Each sample snaps to the nearest field corner on the 4 m grid, offset by the field's
            // X0 and Z0 relative to o.
            int cx = Mathf.RoundToInt((q.x - o.x - field.Shape.X0) / 4f);
            int cz = Mathf.RoundToInt((q.z - o.z - field.Shape.Z0) / 4f);
            // Samples off the field are skipped but still count in the denominator, which lowers
            // the share.
            if (cx < 0 || cz < 0 || cx >= width || cz >= depth) continue;
            float floor = o.y + field.Corner[cx, cz];
            // The band is half-open: a floor exactly at high is out.
            if (floor >= low && floor < high) inBand++;
        }
    return (float)inBand / (columns * rows);
}

/// <summary>
/// Returns the landmark holder, or null with only the paint note in said when nothing is planned.
/// The tropic paint runs in both cases. Otherwise each builder adds its own summary part in order,
/// all sharing one print that starts from the variant, and said ends with the variant and the final
/// print in hex.
/// </summary>
static UnityEngine.Transform FlatLandmarks(ChainInstance place, FlatBuilt built, out string said)
{
    FinalAscentShoreFlat.Layout plan = built.Plan;
    // 3. The landmarks: arches, serpents, shelters, camps, capybaras and jungle, under one holder.
    string paint = FlatTropicPaint(built.Segment);
    said = "none planned; " + paint;
    if (plan.Arches.Count + plan.Serpents.Count + plan.Shelters.Count + plan.Camps.Count
        + plan.Capybaras.Count + plan.Jungle.Count == 0) return null;
    Transform holder = FinalAscentExitLip.Asleep(built.Segment, FlatDressName);
    Vector3 o = place.Root.transform.position;
    // Falls back to "Default" when the place reports no active variant.
    string variant = ActiveVariantOf(place) ?? "Default";
    Material salt = FinalAscentSolo.MaterialUnder(built.Segment.gameObject, "M_SaltRock");
    uint print = Print("flat dress", variant);
    var parts = new List<string> { paint };
    parts.Add(FlatArches(plan, o, built.Segment, holder, variant, salt, ref print));
    parts.Add(FlatSerpents(plan, o, built.Segment, holder, variant, salt, ref print));
    parts.Add(FlatShelters(plan, o, built.Segment, holder, variant, ref print));
    parts.Add(FlatCamps(place, plan, o, holder, ref print));
    parts.Add(FlatCapybaras(plan, o, holder, ref print));
    parts.Add(FlatJungle(plan, o, built.Segment, holder, ref print));
    said = string.Join("; ", parts) + string.Format(CultureInfo.InvariantCulture, " (variant {0}), print {1:x8}", variant, print);
    return holder;
}

// One ring rock per planned arch, its thin axis turned onto the plan's direction, scaled so
// its longer side spans twenty metres, and sunk a little under the floor.
static string FlatArches(FinalAscentShoreFlat.Layout plan, Vector3 o, Transform segment,
                                Transform holder, string variant, Material salt, ref uint print)
{
    if (plan.Arches.Count == 0) return "no arches";
    const string choice = "rock_Ring";
    // Paths are tried in order, the place's own variant first and then fixed fallbacks.
    // FlatRockPaint later repaints a prop found under another variant.
    GameObject kit = FlatPropOf(segment, new[] { variant + "/WallRocks/Rings", variant + "/WallRocks", "Default/WallRocks/Rings",
                                                 "JellyHell/WallRocks/Rings", "BlackSand/WallRocks/Rings", "Default/Start Rocks" },
                                choice, out PropSpawner from, out string fromPath);
    if (kit == null) return "no " + choice + " prefab - no arches";
    int seen = 0; string what = "";
    for (int i = 0; i < plan.Arches.Count; i++)
    {
        FinalAscentShoreFlat.Landmark arch = plan.Arches[i];
        GameObject made = FinalAscentSummitScree.Copy(kit, holder, "TFA_FlatArch" + (i + 1).ToString(CultureInfo.InvariantCulture));
        // A copy with no mesh bounds is destroyed and skipped.
        if (!FlatLocalBounds(made, out Bounds b)) { Object.DestroyImmediate(made); continue; }

        Vector3 size = b.size;
        // The thin axis is the smallest local dimension, with ties going to x and then y. The up
        // reference is z when y is thin and y otherwise.
        int thin = size.x <= size.y && size.x <= size.z ? 0 : size.y <= size.z ? 1 : 2;
        int axis = thin == 1 ? 2 : 1;
        float longest = Mathf.Max(size[(thin + 1) % 3], size[(thin + 2) % 3]);
        // For a mesh 2x8x5 the thin axis is x, the longest other side is 8, and the scale is 2.5,
        // so that side spans 20 m.
        float scale = longest > 0.001f ? 20f / longest : 1f;
        // the mesh's thin axis is turned onto the plan's direction
        Quaternion plane = Quaternion.LookRotation(FinalAscentShoreFlat.Compass(arch.Dir), Vector3.up)
                         * Quaternion.Inverse(Quaternion.LookRotation(FlatAxis(thin), FlatAxis(axis)));
        float at = o.y + FinalAscentShoreFlat.Height(plan, arch.X, arch.Z);
        // FlatPlace puts the bottom of the bounds 4.4 m under the plan's floor there. When it
        // fails it has already destroyed the copy.
        if (!FlatPlace(made, plane, scale, o, arch.X, arch.Z, at - 4.4f)) continue;
        FlatRockPaint(made, from, fromPath, variant, salt);
        seen++;
        // Only the last arch's mesh is described in the summary.
        what = string.Format(CultureInfo.InvariantCulture, "mesh {0:0.0}x{1:0.0}x{2:0.0} (thin axis {3}) x{4:0.00}",
                              size.x, size.y, size.z, thin, scale);
        print = Print(print, made.name, made.transform.position - o);
    }
    return string.Format(CultureInfo.InvariantCulture, "{0} arch(es) '{1}' from '{2}', {3}",
             seen, kit.name, fromPath, what);
}

static string FlatSerpents(FinalAscentShoreFlat.Layout plan, Vector3 o, Transform segment,
                                  Transform holder, string variant, Material salt, ref uint print)
{
    // On the SnakeBeach variant every serpent line is built; on any other only lines marked Common
    // are.
    bool serpentBeach = variant == "SnakeBeach";
    int common = 0;
    foreach (FinalAscentShoreFlat.Serpent serpent in plan.Serpents) if (serpentBeach || serpent.Common) common++;
    if (common == 0) return plan.Serpents.Count > 0
        ? string.Format("no serpent line on {0} ({1} Snake Beach only)", variant, plan.Serpents.Count) : "no serpents";
    const string choice = "rock_Snake";
    GameObject kit = FlatPropOf(segment, new[] { "SnakeBeach/PlateauRocks/Snake (2)", "SnakeBeach/WallRocks/Snake",
                                                 "SnakeBeach/WallRocks/Snake (1)", "SnakeBeach/WallRocks/Snake (2)",
                                                 "SnakeBeach/PlateauRocks" },
                                choice, out PropSpawner from, out string fromPath);
    if (kit == null) return "no " + choice + " prefab - no serpents";
    float crown = o.y + 0.5f + 12.5f + 1.5f;  // the height every hump's top reaches
    int humps = 0, lines = 0;
    float lowest = float.PositiveInfinity; string what = "";
    for (int i = 0; i < plan.Serpents.Count; i++)
    {
        FinalAscentShoreFlat.Serpent line = plan.Serpents[i];
        if (!serpentBeach && !line.Common) continue;
        lines++;
        Vector2 along = line.B - line.A;
        float length = along.magnitude;
        Vector3 flat = new Vector3(along.x / length, 0f, along.y / length);
        for (int h = 0; h < line.Humps; h++)
        {
            GameObject made = FinalAscentSummitScree.Copy(kit, holder, "TFA_FlatSerpent" + (i + 1).ToString(CultureInfo.InvariantCulture) + "_" + (h + 1).ToString(CultureInfo.InvariantCulture));
            if (!FlatLocalBounds(made, out Bounds b) || b.size.y < 0.001f) { Object.DestroyImmediate(made); continue; }

            // humps spaced evenly along the line, each turned the other way from the last
            Vector2 at = line.A + along * ((h + 0.5f) / line.Humps);
            float under = o.y + FinalAscentShoreFlat.Height(plan, at.x, at.y);
            int axis = b.size.x >= b.size.z ? 0 : 2;
            // With the bottom sunk by a quarter of the scaled height, three quarters stand above
            // the floor, so the top meets crown. For example, crown - under = 12 and height 4
            // gives scale 4.
            float scale = (crown - under) / (0.75f * b.size.y);              // a quarter rides under the floor
            // The scale is capped so a hump's long side spans at most 1.6 strides. With length 30,
            // three humps and a long side of 8 the cap is 2, so the top stops 6 m over the floor.
            scale = Mathf.Min(scale, 1.6f * length / line.Humps / Mathf.Max(0.001f, b.size[axis]));  // a modest lump under its own stride
            // Even humps face along A to B and odd humps face back, with the mesh's long
            // horizontal axis laid on the line.
            Quaternion lie = Quaternion.LookRotation((h & 1) == 0 ? flat : -flat, Vector3.up)
                           * Quaternion.Inverse(Quaternion.LookRotation(FlatAxis(axis), Vector3.up));
            if (!FlatPlace(made, lie, scale, o, at.x, at.y, under - 0.25f * scale * b.size.y)) continue;
            FlatRockPaint(made, from, fromPath, variant, salt);
            humps++;
            // Tracks the lowest hump top over top (o.y + 0.5), which falls below crown wherever
            // the stride cap applied.
            lowest = Mathf.Min(lowest, under + 0.75f * scale * b.size.y - (o.y + 0.5f));
            what = string.Format(CultureInfo.InvariantCulture, "mesh {0:0.0}x{1:0.0}x{2:0.0} x{3:0.00}",
                                 b.size.x, b.size.y, b.size.z, scale);
            print = Print(print, made.name, made.transform.position - o);
        }
    }
    return string.Format(CultureInfo.InvariantCulture, "{0} serpent line(s), {1} humps '{2}' from '{3}' ({4}, lowest top {5:0.0} over the floor)",
             lines, humps, kit.name, fromPath, what, lowest);
}

// The first plain prop with a mesh whose name starts with the prefix, from the spawners under
// the first of the paths that has one; a spawner's override list is read before its own props
static GameObject FlatPropOf(Transform segment, string[] paths, string prefix, out PropSpawner from, out string @where)
{
    foreach (string path in paths)
    {
        Transform kit = ShoreFind(segment, path);
        if (kit == null) continue;
        foreach (PropSpawner spawner in kit.GetComponentsInChildren<PropSpawner>(true))
        {
            // Spawners named with '~' are passed over, the same as in FlatFamilyOf.
            if (spawner.name.IndexOf('~') >= 0) continue;
            // The override list replaces the spawner's own props only when overrideProps is set
            // and the list is present.
            GameObject[] set = spawner.overrideProps && spawner.overridePropsList != null ? spawner.overridePropsList.gameObjects : spawner.props;
            foreach (GameObject prop in set ?? new GameObject[0])
            {
                // Networked props and items are never taken, nor any prop without a mesh filter
                // somewhere under it.
                if (prop == null || prop.GetComponent<PhotonView>() != null || prop.GetComponent<Item>() != null) continue;
                if (!FinalAscentStartPool.Plain(prop.name).StartsWith(prefix, StringComparison.Ordinal)) continue;
                if (prop.GetComponentInChildren<MeshFilter>(true) == null) continue;
                from = spawner; @where = path; return prop;
            }
        }
    }
    from = null; @where = null; return null;
}

// A prop is painted in its kit's own material; one taken from another variant's kit wears
// the segment's salt rock instead, when there is one
static void FlatRockPaint(GameObject made, PropSpawner from, string fromPath, string variant, Material salt)
{
    Material kit = FinalAscentLipDecor.PaintOf(from);
    // Foreign means the path is not under "variant/". For variant Default,
    // "JellyHell/WallRocks/Rings" is foreign and takes the salt material when it is non-null.
    bool foreign = fromPath != null && !fromPath.StartsWith(variant + "/", StringComparison.Ordinal);
    if (kit == null && !foreign) return;
    Material material = foreign && salt != null ? salt : kit;  // a foreign stone stands in the segment's own picture
    if (material == null) return;
    foreach (Renderer renderer in made.GetComponentsInChildren<Renderer>(true))
    {
        Material[] slots = renderer.sharedMaterials;
        // Every slot of every renderer, inactive ones included, gets the same single material.
        for (int s = 0; s < slots.Length; s++) slots[s] = material;
        renderer.sharedMaterials = slots;
    }
}

/// <summary>
/// Builds the bounds of every mesh under the copy from the eight corners of each mesh's own bounds,
/// mapped into the copy's local frame. The result excludes the copy's own transform, so scales
/// computed from it apply cleanly. It returns false when no mesh is found.
/// </summary>
static bool FlatLocalBounds(GameObject made, out Bounds bounds)
{
    bounds = default;
    bool any = false;
    Matrix4x4 toLocal = made.transform.worldToLocalMatrix;
    foreach (MeshFilter filter in made.GetComponentsInChildren<MeshFilter>(true))
    {
        if (filter.sharedMesh == null) continue;
        Bounds b = filter.sharedMesh.bounds;
        Matrix4x4 map = toLocal * filter.transform.localToWorldMatrix;
        for (int corner = 0; corner < 8; corner++)
        {
            Vector3 p = map.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                        new Vector3((corner & 1) != 0 ? 1f : -1f, (corner & 2) != 0 ? 1f : -1f, (corner & 4) != 0 ? 1f : -1f)));
            if (!any) { bounds = new Bounds(p, Vector3.zero); any = true; }
            else bounds.Encapsulate(p);
        }
    }
    return any;
}

/// <summary>
/// Maps 0 to right, 1 to up, and any other value to forward.
/// </summary>
static Vector3 FlatAxis(int a) { return a == 1 ? Vector3.up : a == 0 ? Vector3.right : Vector3.forward; }
/// <summary>
/// Sets the rotation and the world scale, dividing out the parent's lossy scale. It then reads the
/// bounds once the copy stands at o + (x, z) and shifts so their centre lies over that point. The
/// bottom, or the centre when centre is set, lands at height y. When no bounds are found the copy
/// is destroyed and false returned.
/// </summary>
static bool FlatPlace(GameObject made, Quaternion rotation, float scale, Vector3 o, float x, float z, float y, bool centre = false)
{
    made.transform.rotation = rotation;
    Vector3 parent = made.transform.parent != null ? made.transform.parent.lossyScale : Vector3.one;
    made.transform.localScale = new Vector3(scale / parent.x, scale / parent.y, scale / parent.z);
    made.transform.position = o + new Vector3(x, 0f, z);
    if (!FlatBounds(made, out Bounds b)) { Object.DestroyImmediate(made); return false; }
    Vector3 put = new Vector3(o.x + x - b.center.x, y - (centre ? b.center.y : b.min.y), o.z + z - b.center.z);
    made.transform.position = NadirRound16(made.transform.position + put);
    return true;
}
}
