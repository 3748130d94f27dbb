/*
 * Builds and dresses rest stops: it lays a rest island's ground mesh, checks and lists the
 * footprints of a rest's spots, and clones prop spawners so each drops one prop at a fixed spot
 * under a per-rest holder. RestDress is the main path: it makes the holder and pause area, creates
 * spawners through RestSupply, links them to a shared decor plan through modifiers, adds flags and
 * a glow, queues the holder in RestPending and RestBuilt, folds the layout into a running print
 * and returns a one-line report. The flag template is searched for once and cached in _flagSought
 * and _flagSource. The slab helpers at the end test whether a rest's spots fit on a slab and how
 * deep its stone reaches, and RestRefused keeps per-place refusal counts for RestRefusals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent;

internal static partial class FinalAscentGrow
{
    /// <summary>
    /// Samples a square height grid around the island, hashes it into print, then lays it as a
    /// mesh. The grid reaches 4 m past the island radius and has ceil(2 * reach / 4) samples per
    /// side: Reach 10 gives reach 14 and a 7 x 7 grid. Corners are rounded through Round16.
    /// </summary>
    internal static GameObject LayRestIsland(RestIsland island, Transform parent, string name, Vector3 shift, Material ground,
        out uint print, out int triangles)
    {
        var reach = island.Reach + 4f;
        var side = Mathf.CeilToInt(2f * reach / 4f);
        var profile = new FinalAscentExitLip.Profile
        {
            X0 = Round16(island.X - reach),
            Z0 = Round16(island.Z - reach),
            Nx = side,
            Nz = side,
            Height = (x, z) => RestHeight(island, x, z),
            Inside = (x, z) =>
            {
                var dx = x - island.X;
                var dz = z - island.Z;
                // The inside test uses the bare Reach, not the padded reach, so the outer ring of
                // samples falls outside the island.
                return dx * dx + dz * dz <= island.Reach * island.Reach;
            },
        };
        var field = FinalAscentExitLip.Sample(profile);
        // The print comes from the sampled field before any mesh exists, so it depends only on the
        // island's shape and height, not on parent or shift.
        print = FinalAscentExitLip.Print(field);
        // No outside callback is given, and every interior edge gets the same downward skirt of
        // NudgeRise.
        var lay = FinalAscentExitLip.Lay(field, parent, name, shift, ground, outside: null,
            interior: (_, _, _, _) => FinalAscentExitLip.Skirt.Down(NudgeRise), out _, out triangles);
        return lay;
    }

    /// <summary>
    /// A candidate post spot is refused if it comes within a fixed spot's half size plus 1 m (0.4 +
    /// 0.6), or within 7.64 m of the spring. The statue, half 1.8, keeps posts 2.8 m away. Squared
    /// distances avoid a square root. Other posts are not checked.
    /// </summary>
    internal static bool RestPostClear(RestSite site, Vector2 at)
    {
        foreach (var foot in RestSpotFeet(site))
        {
            var keep = foot.Half + 0.4f + 0.6f;
            if ((at - foot.At).sqrMagnitude < keep * keep) return false;
        }

        if (site.Onsen != null)
        {
            var keep = 7.64f;
            if ((at - site.Onsen.Value).sqrMagnitude < keep * keep) return false;
        }

        return true;
    }

    /// <summary>
    /// The six fixed spots with their half sizes; the Edge flag, set only for flags, makes
    /// RestSpotsFit test them against 0.9 of the slab edge instead of 0.75.
    /// </summary>
    internal static List<RestFoot> RestSpotFeet(RestSite site) =>
        new()
        {
            new RestFoot(site.Statue, 1.8f, false, "statue"),
            new RestFoot(site.Bag1, 1f, false, "luggage"),
            new RestFoot(site.Bag2, 1f, false, "luggage"),
            new RestFoot(site.Camp, 1.2f, false, "camp"),
            new RestFoot(site.FlagA, 0.4f, true, "flag"),
            new RestFoot(site.FlagB, 0.4f, true, "flag"),
        };

    /// <summary>
    /// Returns a new list on each call, with every post added as an edge footprint of half 0.4
    /// after the six fixed spots.
    /// </summary>
    internal static List<RestFoot> RestFootprints(RestSite site)
    {
        var feet = RestSpotFeet(site);
        foreach (var post in site.Posts())
            feet.Add(new RestFoot(post, 0.4f, true, "post"));
        return feet;
    }

    /// <summary>
    /// Keeps only the FinalAscentRestBand that RestSupply added and empties the post constraints; a
    /// null spawner is ignored, so callers can pass an absent spring.
    /// </summary>
    private static void RestSpringRules(PropSpawner tile)
    {
        if (tile == null) return;
        tile.constraints.RemoveAll(constraint => constraint is not FinalAscentRestBand);
        tile.postConstraints?.Clear();
    }

    /// <summary>
    /// Reads the override list when the spawner is set to use it, else its own props. Returns null
    /// for an empty list or one with any null entry, and callers treat null as no usable props.
    /// </summary>
    private static GameObject[] RestPropsOf(PropSpawner source)
    {
        var props = source.overrideProps && source.overridePropsList != null
            ? source.overridePropsList.gameObjects
            : source.props;
        return props is { Length: > 0 } && Array.TrueForAll(props, p => p != null) ? props : null;
    }

    /// <summary>
    /// A dune variant never sinks; otherwise only prefabs whose plain name starts with
    /// RestOasisPool or "Capybara" do, compared ordinally.
    /// </summary>
    internal static bool RestSpringSinks(string prefab, bool dune)
    {
        return !dune && (prefab.StartsWith(RestOasisPool, StringComparison.Ordinal)
                         || prefab.StartsWith("Capybara", StringComparison.Ordinal));
    }

    internal static bool RestEnclosed(ChainKind kind) =>
        kind == ChainKind.Kiln || kind == ChainKind.Citadel;

    /// <summary>
    /// Constraint types that RestSupply strips from a cloned spawner; any other type stays.
    /// </summary>
    private static bool RestDrops(PropSpawnerConstraint c)
    {
        switch (c)
        {
            case PSC_Height: case PSC_Perlin: case PSC_Perlin3D: case PSC_CircleMask:
            case PSC_VolumeLight: case PSC_RequiredMaterial: case PSC_BannedMaterial:
            case PSC_SurfaceRestrictions: case PSC_SpawnZone: case PSC_NearObject:
            case PSC_SameTypeDistance: case PSC_Embedded:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Clones the given spawner into a single-prop spawner at one spot. The clone points straight
    /// down with its up axis along the flattened along direction, sits 6 m above the ground point,
    /// rays down RestRoofPondOut, and keeps a square area of the given side. Returns null when
    /// there is no source.
    /// </summary>
    internal static PropSpawner RestSupply(ChainInstance place, PropSpawner original, Transform holder,
        Vector3 ground, Vector3 along, string suffix, float area = 2.5f)
    {
        if (original == null) return null;
        var going = MakeTile(place, original, suffix).GetComponent<PropSpawner>();
        if (holder != null && going.transform.parent != holder)
        {
            // World pose is kept so reparenting under the holder does not move the clone.
            going.transform.SetParent(holder, worldPositionStays: true);
            going.transform.SetAsLastSibling();
        }

        var flat = new Vector3(along.x, 0f, along.z);
        // When along is nearly vertical its flattened form is near zero, so world forward is used
        // as the up reference instead.
        going.transform.rotation = Quaternion.LookRotation(Vector3.down, flat.sqrMagnitude > 1e-6f ? flat.normalized : Vector3.forward);
        var at = ground + Vector3.up * 6f;
        // Moves by the offset from the clone's current position to the target, rounded through
        // NadirRound16.
        Move(place, going.transform, NadirRound16(at - going.transform.position), false);
        if (going.constraints == null) going.constraints = new List<PropSpawnerConstraint>();
        // Earlier keep-off and band constraints are removed too, so cloning an already cloned
        // spawner does not stack them.
        going.constraints.RemoveAll(c => c == null || RestDrops(c) || c is FinalAscentRestKeepOff or FinalAscentRestBand);
        going.postConstraints?.RemoveAll(p => p == null || p is PSCP_LateConstraintCheck or FinalAscentRestKeepOut);
        // The only placement constraint left apart from unlisted types is this band of -9 to -3.
        going.constraints.Add(new FinalAscentRestBand { Low = -9f, High = -3f });
        going.area = new Vector2(area, area);
        going.rayLength = RestRoofPondOut;
        going.rayNearCutoff = 0f;
        going.raycastPosition = true;
        going.chanceToUseSpawner = 1f;
        going.randomSpawns = false;
        // Fixed count of one with random spawns off and full chance, so each clone places exactly
        // one prop.
        SetCount(going, 1);
        going.gameObject.SetActive(true);
        return going;
    }

    /// <summary>
    /// Same as the full overload, with the list of created spawners discarded.
    /// </summary>
    internal static string RestDress(ChainInstance place, RestSite site, Transform parent, RestSources sources,
        ref uint print)
    {
        return RestDress(place, site, parent, sources, ref print, out _);
    }

    /// <summary>Dresses an already placed rest and returns the spawners it placed.</summary>
    internal static string RestDress(ChainInstance place, RestSite site, Transform parent, RestSources sources,
        ref uint print, out List<PropSpawner> own)
    {
        var root = place.Root.transform;
        // Everything for this rest is parented under this holder, which RestKeepOff uses to exempt
        // the rest's own spawners. It sits at the site centre facing Out.
        var holder = new GameObject(RestHolderName);
        holder.transform.SetParent(parent, worldPositionStays: false);
        holder.transform.position = site.Centre;
        holder.transform.rotation = Quaternion.LookRotation(site.Out, Vector3.up);
        holder.transform.SetAsLastSibling();
        // The pause area copies the site's radius and height span, labels itself with a 1-based
        // slot number and is registered at once.
        var area = holder.AddComponent<FinalAscentRestArea>();
        area.Radius = site.Radius;
        area.Below = site.Below;
        area.Above = site.Above;
        area.Label = $"{place.Kind} slot {place.Index + 1}";
        area.Place = place.Index;
        FinalAscentRestPause.Register(area);

        own = new List<PropSpawner>();
        var statue = RestSupply(place, sources.Statue, holder.transform, site.At(site.Statue), site.Along,
            "rest", 2.5f);
        // The statue keeps no post constraints at all, unlike the other clones.
        statue?.postConstraints?.Clear();
        var bag1 = RestSupply(place, sources.Luggage, holder.transform, site.At(site.Bag1), site.Along,
            "rest", 2.5f);
        // The second bag reuses the luggage source with a different suffix so its clone is
        // distinct from the first.
        var bag2 = RestSupply(place, sources.Luggage, holder.transform, site.At(site.Bag2), site.Along,
            "rest2", 2.5f);
        var onsen = site.Onsen != null ? RestSupply(place, sources.Onsen, holder.transform, site.At(site.Onsen.Value), site.Along,
            "rest", 0.5f) : null;
        // The spring keeps only its band constraint; this is null-safe when the site has no spring
        // or no spring source.
        RestSpringRules(onsen);
        // A twin of the spring that spawns the stand-in props.
        var inPool = onsen != null && sources.StandIn != null && RestPropsOf(sources.StandIn) != null
            ? RestSupply(place, sources.Onsen, holder.transform, site.At(site.Onsen.Value), site.Along,
                "rest2", 0.5f)
            : null;
        if (inPool != null)
        {
            inPool.props = RestPropsOf(sources.StandIn);
            inPool.overrideProps = false;
            inPool.modifiers = new List<PropSpawnerMod>(sources.StandIn.modifiers ?? new List<PropSpawnerMod>());
            inPool.postSpawnBehaviors = new List<PostSpawnBehavior>();
            RestSpringRules(inPool);
            inPool.constraints.Add(new FinalAscentRestStandIn { Pool = onsen });
        }
        // A grill pinned at the camp spot.
        var grill = sources.Grill != null
            ? RestSupply(place, sources.Luggage, holder.transform, site.At(site.Camp), site.Along,
                "grill", 0.4f)
            : null;
        // The grill is built from the luggage spawner with its props replaced by the grill and a
        // single FinalAscentRestCold modifier, on a 0.4 m area at the camp spot.
        if (grill != null)
        {
            grill.props = new[] { sources.Grill };
            grill.overrideProps = false;
            grill.modifiers = new List<PropSpawnerMod> { new FinalAscentRestCold() };
            grill.postConstraints?.Clear();
            grill.postSpawnBehaviors?.Clear();
        }
        // Created spawners are collected in a fixed order, skipping any that were not made.
        foreach (var spawner in new[] { statue, bag1, bag2, onsen, inPool, grill })
            if (spawner != null) own.Add(spawner);

        // The glow hangs 4 m above the centre; Kiln and Citadel rests get a dimmer 1.2 light of
        // radius 12, others 3.6 with RestGlowRadius.
        var glowObject = new GameObject("TFA_RestGlow");
        glowObject.transform.SetParent(holder.transform, worldPositionStays: false);
        glowObject.transform.position = site.Centre + Vector3.up * 4f;
        var glow = glowObject.AddComponent<BakedVolumeLight>();
        var enclosed = RestEnclosed(place.Kind);
        glow.color = RestGlowTint;
        glow.intensity = enclosed ? 1.2f : 3.6f;
        glow.radius = enclosed ? 12f : RestGlowRadius;

        var flags = RestFlags(holder.transform, site);

        // The pending entry pairs the place with its holder and site.
        RestPending.Add(new KeyValuePair<ChainInstance, KeyValuePair<Transform, RestSite>>(place,
            new KeyValuePair<Transform, RestSite>(holder.transform, site)));

        // The decor plan is shared: it goes into RestBuilt and into the statue's
        // FinalAscentRestStand modifier, and its look note feeds the report.
        var decor = RestPlanDecor(place, holder.transform, site);
        decor.Look = RestStatueLookOf(place, out var statueNote);
        RestBuilt.Add(decor);
        if (statue != null)
        {
            statue.modifiers = statue.modifiers ?? new List<PropSpawnerMod>();
            statue.modifiers.Add(new FinalAscentRestStand { Plan = decor });
        }

        // Pool modifiers go to the twin when it exists, otherwise to the spring.
        var pool = inPool ?? onsen;
        foreach (var candidate in new[] { onsen, inPool })
        {
            // Each spring clone is judged by its first prop: a sinking prefab without a
            // RestOasisDune child gets a 1 m sink modifier.
            var sample = candidate != null && RestPropsOf(candidate) != null ? RestPropsOf(candidate)[0] : null;
            if (sample != null && RestSpringSinks(FinalAscentNames.Plain(sample.name), sample.transform.Find(RestOasisDune) != null))
            {
                candidate.modifiers = candidate.modifiers ?? new List<PropSpawnerMod>();
                candidate.modifiers.Add(new FinalAscentRestSink { Depth = 1f });
            }
        }
        // The pool rock is stored on the shared plan and on the pool spawner's look modifier.
        if (pool != null && sources.PoolRock != null)
        {
            decor.PoolRock = sources.PoolRock;
            pool.modifiers = pool.modifiers ?? new List<PropSpawnerMod>();
            pool.modifiers.Add(new FinalAscentRestPoolLook { Rock = sources.PoolRock });
        }

        // Positions are folded relative to the root, and a missing spring or keep box enters as
        // zero. The spawner and flag counts are folded too, so a missing spawner or flag changes
        // the print.
        print = Print(print, site.Centre - root.position, site.Along, site.Out, site.Statue, site.Bag1, site.Bag2,
            site.Onsen ?? Vector2.zero, site.Radius, site.KeepRadius, own.Count, flags, site.Camp, site.Roof, site.RoofRadius, site.RoofOut,
            site.KeepBox?.min ?? Vector3.zero, site.KeepBox?.max ?? Vector3.zero);
        // Box sizes print in x, z, y order; without a box the radius and the below and above reach
        // are printed.
        var keepOff = site.KeepBox != null
            ? string.Format(CultureInfo.InvariantCulture, "keep-off box {0:0} x {1:0} x {2:0}",
                site.KeepBox.Value.size.x, site.KeepBox.Value.size.z, site.KeepBox.Value.size.y)
            : string.Format(CultureInfo.InvariantCulture, "keep-off r {0:0} (-{1:0}/+{2:0})", site.KeepRadius, site.KeepBelow, site.KeepAbove);
        // Missing statue, spring or grill are written in capitals so they stand out in the log.
        return string.Format(CultureInfo.InvariantCulture,
            "rest at ({0:0.0}, {1:0.0}, {2:0.0}) {3}: {4} ({5}), {6} luggage{7}, {8} at the camp, glow r {9:0}, {10} flag(s), roof {11:0} x {12:0} over the {13}, {14}, pause area r {15:0}",
            site.Centre.x - root.position.x, site.Centre.y - root.position.y, site.Centre.z - root.position.z,
            site.How, statue != null ? "revive statue" : "NO REVIVE STATUE", statueNote,
            (bag1 != null ? 1 : 0) + (bag2 != null ? 1 : 0),
            site.Onsen != null ? (onsen != null ? ", hot spring" : ", NO HOT SPRING") : "",
            grill != null ? "grill" : "NO GRILL",
            glow.radius, flags, 2f * site.RoofRadius, 2f * site.RoofOut, site.Onsen != null ? "spring" : "statue", keepOff, site.Radius);
    }

    // Plants a copy of the summit flag at each of the rest's two flag spots and returns how many were planted.
    private static int RestFlags(Transform holder, RestSite site)
    {
        var source = RestFlagSource();
        if (source == null) return 0;
        var planted = 0;
        var serial = 0;
        foreach (var spot in new[] { site.FlagA, site.FlagB })
        {
            serial++;
            // The copy is made under Cradle() and then reparented with world pose kept; copies are
            // numbered 1 and 2.
            var copy = UnityEngine.Object.Instantiate(source.gameObject, Cradle(), true);
            copy.name = RestFlagName + " " + serial.ToString(CultureInfo.InvariantCulture);
            copy.transform.SetParent(holder, worldPositionStays: true);
            // The turn carries the source's flattened forward onto the site's along direction; a
            // source facing almost straight up or down keeps its own rotation.
            var towards = source.rotation * Vector3.forward;
            towards.y = 0f;
            var turn = towards.sqrMagnitude > 1e-4f ? Quaternion.FromToRotation(towards.normalized, site.Along) : Quaternion.identity;
            var at = site.At(spot);
            // Without a Ground function the height is NaN and the spot's own y is kept; each flag
            // is then sunk 0.3 m.
            var height = site.Ground != null ? site.Ground(at) : float.NaN;
            if (!float.IsNaN(height)) at.y = height;
            copy.transform.SetPositionAndRotation(at + Vector3.down * 0.3f,
                turn * source.rotation);
            copy.SetActive(true);
            planted++;
        }
        return planted;
    }

    /// <summary>The vanilla summit flag to copy, looked up once: the known summit paths first, then any
    /// '0_SummitAssets_ChecklistASCENT' flag under the map, then any loaded scene. The found flag is
    /// copied and stripped into a template; without one, rests stand without flags.</summary>
    private static Transform RestFlagSource()
    {
        // The sought flag is set before searching, so a failed search is not repeated and every
        // later call returns the cached null.
        if (_flagSought) return _flagSource;
        _flagSought = true;
        var summit = Singleton<MapHandler>.Instance;
        Transform found = null;
        // The first path that resolves wins; later paths are still visited but cannot overwrite
        // it.
        foreach (var path in RestFlagPaths)
            found ??= summit != null ? summit.transform.Find(path) : null;
        found ??= summit != null ? RestFlagIn(summit.transform) : null;
        // Scenes are walked only while nothing has been found, and unloaded scenes are skipped.
        for (var loaded = 0; found == null && loaded < UnityEngine.SceneManagement.SceneManager.sceneCount; loaded++)
        {
            var scene = UnityEngine.SceneManagement.SceneManager.GetSceneAt(loaded);
            if (!scene.isLoaded) continue;
            foreach (var root in scene.GetRootGameObjects())
                found ??= RestFlagIn(root.transform);
        }
        if (found == null)
        {
            Plugin.Log.LogWarning("[FinalAscent] Rest: no vanilla summit flag '" + RestFlagObject
                + "' in the scene - rests stand without flags.");
            return null;
        }
        // The template is a stripped copy, so flags planted from it never carry the vanilla flag's
        // sound or scripts.
        var copy = UnityEngine.Object.Instantiate(found.gameObject, Cradle(), true);
        copy.name = RestFlagName;
        RestStrip(copy);
        _flagSource = copy.transform;
        Plugin.Log.LogInfo("[FinalAscent] Rest: flag template from '" + RestPathOf(found) + "'.");
        return _flagSource;
    }

    /// <summary>The vanilla flag under a root. A flag with 'Cutscene' in its parent path is used only
    /// when no other flag exists.</summary>
    private static Transform RestFlagIn(Transform under)
    {
        // The first cutscene flag is kept as fallback while the search goes on for a flag with no
        // 'Cutscene' ancestor.
        Transform fallback = null;
        foreach (var candidate in under.GetComponentsInChildren<Transform>(true))
        {
            if (candidate.name != RestFlagObject) continue;
            var cutscene = false;
            for (var up = candidate.parent; up != null && !cutscene; up = up.parent)
                cutscene = up.name.IndexOf("Cutscene", StringComparison.Ordinal) >= 0;
            if (!cutscene) return candidate;
            fallback ??= candidate;
        }
        return fallback;
    }

    private static string RestPathOf(Transform one)
    {
        // Prepends each ancestor's name, giving a root-first path joined by slashes.
        var path = one.name;
        for (var up = one.parent; up != null; up = up.parent) path = up.name + "/" + path;
        return path;
    }

    // A copy must be inert: its audio sources and behaviours are removed.
    private static void RestStrip(GameObject copy)
    {
        // Audio on the copy's root removes only the component, since destroying the object would
        // destroy the copy; audio on a child removes that whole child. Immediate destruction makes
        // the removal take effect before the copy is used.
        foreach (var audio in copy.GetComponentsInChildren<AudioSource>(true))
            if (audio != null) UnityEngine.Object.DestroyImmediate(audio.gameObject == copy ? (UnityEngine.Object)audio : audio.gameObject);
        foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
            if (behaviour != null) UnityEngine.Object.DestroyImmediate(behaviour);
    }

    /// <summary>
    /// Counts are lazily created per place; kind must be 0 (points), 1 (area check) or 2
    /// (keep-out), matching RestRefusals.
    /// </summary>
    internal static void RestRefuse(int place, int kind)
    {
        if (!RestRefused.TryGetValue(place, out var counts)) RestRefused[place] = counts = new int[3];
        counts[kind]++;
    }

    internal static string RestRefusals(int place)
    {
        return RestRefused.TryGetValue(place, out var counts)
            ? string.Format(CultureInfo.InvariantCulture, "spawn refusals: {0} point(s), {1} prop(s) by the area check, {2} by the keep-out",
                counts[0], counts[1], counts[2])
            : "no spawn refusals";
    }

    /// <summary>Bars every spawner under the root, outside the rest itself, from the rest's keep-off
    /// zone. Foundation spawners get only the keep-out check (when the site has a clear top and no
    /// area test); all others also get the keep-off constraint. Returns how many got the keep-off.</summary>
    private static int RestKeepOff(Transform root, Transform holder, RestSite site, int place, bool area)
    {
        // Spawners under the holder are skipped so the rest's own props are not barred from their
        // own spot.
        var count = 0;
        foreach (var spawner in root.GetComponentsInChildren<PropSpawner>(true))
        {
            if (spawner == null || spawner.transform.IsChildOf(holder)) continue;
            var floor = FinalAscentNames.Plain(spawner.name).StartsWith("Foundation", StringComparison.Ordinal);
            // The keep-out post check is added only when the site has a clear top and the caller's
            // area flag is off; it tells foundation spawners apart through Floor.
            if (site.Clear != null && !area)
            {
                spawner.postConstraints ??= new List<PropSpawnerConstraintPost>();
                spawner.postConstraints.Add(new FinalAscentRestKeepOut
                {
                    Centre = holder,
                    Top = site.Clear.Value,
                    Radius = site.Radius,
                    Above = site.Above,
                    Floor = floor,
                    Place = place,
                });
            }
            // Foundation spawners get no keep-off and are not counted.
            if (floor) continue;
            spawner.constraints ??= new List<PropSpawnerConstraint>();
            spawner.constraints.Add(new FinalAscentRestKeepOff
            {
                Centre = holder,
                Radius = site.KeepRadius,
                Below = site.KeepBelow,
                Above = site.KeepAbove,
                Place = place,
                Box = site.KeepBox != null,
                Min = site.KeepBox?.min ?? Vector3.zero,
                Max = site.KeepBox?.max ?? Vector3.zero,
            });
            count++;
        }
        return count;
    }

    /// <summary>
    /// Moves the world-space mesh into the parent's local space. Returns null when no mesh results;
    /// the second material is used only when one is given and the mesh has exactly two submeshes.
    /// The collider shares the render mesh.
    /// </summary>
    internal static GameObject LayRestMesh(GrowMesh world, Transform parent, string name, Material material,
        Material rest = null)
    {
        var mesh = ToMesh(Transformed(world, parent.worldToLocalMatrix), name, out var split);
        if (mesh == null) return null;
        mesh.RecalculateBounds();
        var terrain = new GameObject(name) { layer = TerrainLayer };
        terrain.transform.SetParent(parent, false);
        terrain.transform.SetAsLastSibling();
        terrain.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = terrain.AddComponent<MeshRenderer>();
        if (rest != null && mesh.subMeshCount == 2) renderer.sharedMaterials = new[] { material, rest };
        else renderer.sharedMaterial = material;
        terrain.AddComponent<MeshCollider>().sharedMesh = mesh;
        return terrain;
    }

    /// <summary>A unit direction for one of the fixed link rays.</summary>
    internal static Vector2 RestDir(int i)
    {
        // Wraps any index, negatives included, into range: -1 becomes RestLinkSamples - 1. Each
        // block of six indices turns the first block by a further quarter turn: (c, s), (-s, c),
        // (-c, -s), (s, -c).
        i = ((i % RestLinkSamples) + RestLinkSamples) % RestLinkSamples;
        var c = RestCos[i % 6];
        var s = RestCos[6 - (i % 6)];
        switch (i / 6)
        {
            case 0: return new Vector2(c, s);
            case 1: return new Vector2(-s, c);
            case 2: return new Vector2(-c, -s);
            default: return new Vector2(s, -c);
        }
    }

    /// <summary>
    /// Radius of the slab's ellipse in the given direction, with half axes no smaller than 0.5,
    /// times 1 + 0.06 of a seeded signed noise. Half axes 4 and 2 with direction (1, 0) give 4
    /// times that factor.
    /// </summary>
    internal static float RestSlabEdge(RestSlab s, Vector2 dir)
    {
        var along = Mathf.Max(0.5f, s.HalfAlong);
        var across = Mathf.Max(0.5f, s.HalfOut);
        return 1f / Mathf.Sqrt(dir.x * dir.x / (along * along) + dir.y * dir.y / (across * across)) *
               (1f + 0.06f * FinalAscentExitLip.Signed(dir.x * 1.7f + 3.1f, dir.y * 1.7f + 5.3f, s.Seed));
    }

    /// <summary>Whether a point in slab space sits on the slab with the given margin, measured against
    /// three quarters of the slab edge in that direction.</summary>
    internal static bool RestOnTop(RestSlab s, Vector2 spot, float margin) =>
        RestWithin(s, spot, margin, 0.75f);

    /// <summary>Whether the slab edge in the point's direction, scaled by `ring`, lies at or past the
    ///  point plus the margin.</summary>
    internal static bool RestWithin(RestSlab s, Vector2 spot, float margin, float ring)
    {
        // At the centre there is no direction, so the +x edge is used and the test becomes whether
        // that scaled edge exceeds the margin.
        var r = spot.magnitude;
        if (r < 1e-4f) return RestSlabEdge(s, new Vector2(1f, 0f)) * ring > margin;
        var dir = spot / r;
        return r + margin <= RestSlabEdge(s, dir) * ring;
    }

    /// <summary>Whether every spot keeps room on the slab after the slab centre shifts forward by
    ///  <paramref name="shift"/> metres: all footprints, plus the spring's centre and four ring
    ///  points.</summary>
    internal static bool RestSpotsFit(RestSlab s, RestSite site, float shift)
    {
        foreach (var foot in RestFootprints(site))
        {
            // The shift moves spots forward along slab-space y.
            var spot = new Vector2(foot.At.x, foot.At.y + shift);
            // Flags and posts only need 0.9 of the edge; other spots must sit within 0.75.
            if (foot.Edge ? !RestWithin(s, spot, foot.Half, 0.9f) : !RestOnTop(s, spot, foot.Half))
                return false;
        }

        if (site.Onsen != null)
        {
            var spring = site.Onsen.Value + new Vector2(0f, shift);
            // The spring's centre and the points 4.5 m away on each axis must each stay on top
            // with a 0.3 m margin.
            foreach (var direction in new[] { Vector2.zero, Vector2.right, Vector2.left, Vector2.up, Vector2.down })
                if (!RestOnTop(s, spring + direction * 4.5f, 0.3f)) return false;
        }
        return true;
    }

    /// <summary>
    /// Top surface offset by edge fraction f: up to 0.75 a small seeded ripple scaled by 0.12, 0.75
    /// to 1 a 0.15 m drop, at 1 or more a 0.5 m drop.
    /// </summary>
    private static float RestTopOffset(RestSlab s, Vector3 p, float f)
    {
        if (f <= 0.75f) return 0.12f * FinalAscentExitLip.Signed(p.x * 0.27f, p.z * 0.27f, s.Seed ^ 0x51u);
        if (f >= 1f) return -0.5f;
        return -0.15f;
    }

    /// <summary>How far below the natural surface the slab stone reaches at this point: the lip, lifted
    ///  by the slope toward the outer side, a belly that closes at the slab edge, and a little natural
    ///  warp, clamped between a share of the lip and the deepest allowed.</summary>
    internal static float RestSlabDepth(RestSlab s, Vector3 p, float f)
    {
        // across is the signed distance along Out, so the slope term is zero at the outer half
        // width and grows by Slope per metre inward. Lip 1, Slope 0.2, HalfOut 5, Belly 2 at the
        // centre with f = 0 gives 1 + 1 + 2 + 0 = 4, then clamped. The noise weight ramps from 0
        // to 0.6 as f goes from 0 to 0.5.
        var across = Vector3.Dot(p - s.Centre, s.Out);
        return Mathf.Clamp(s.Lip + s.Slope * Mathf.Max(0f, s.HalfOut - across) +
                           s.Belly * (1f - f * f) + 0.6f *
                           Mathf.Min(1f, 2f * f) * FinalAscentExitLip.Signed(p.x * 0.19f, p.z * 0.19f, s.Seed ^ 0xA7u),
            s.Lip * RestOasisCapyLeast, s.Deepest);
    }
}
