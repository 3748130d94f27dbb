// Stand-in of the game's scenes "Airport" and "WilIsland" (Assembly-CSharp): on load they hold the plain objects the
// game's scenes always hold and the mod finds by type or by name, written from the mod's callers in src/. No art:
// empty GameObjects with the game's components, placed at the heights of the island's climb, and the local player's
// climber, spawned at the player's spawn point when a level loads in a room; where the mod reshapes a
// mesh of the island (the Kiln's hull) or measures a prop's mesh (the Kiln's rock, the camp fire's logs, the statue's
// figure, the camp bush), a plain shape stands for it; a flat square of ground lies under each camp and the airport's spawn.
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

// netstandard2.1 lacks the attribute; the compiler finds it by name (module initializers of the stand-ins' scenes and prefabs).
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

internal static partial class StandInScenes
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register()
    {
        Host.OnSceneLoad("Title", _ => BuildTitle());
        Host.OnSceneLoad("Airport", _ => { BuildAirport(); SpawnLocal(); });
        Host.OnSceneLoad("WilIsland", _ => { BuildIsland(); SpawnLocal(); });
    }

    // A level loaded in a room spawns the local player's climber from the "Character" prefab at the player's spawn point.
    private static void SpawnLocal()
    {
        if (!PhotonNetwork.InRoom)
        {
            return;
        }
        Transform at = SpawnPoint.LocalSpawnPoint.transform;
        Character.localCharacter = PhotonNetwork.Instantiate("Character", at.position, at.rotation).GetComponent<Character>();
    }

    private static int sceneViewIds;

    private static void BuildAirport()
    {
        sceneViewIds = 0;
        AirportCheckInKiosk kiosk = Place("AirportCheckInKiosk", null, Vector3.zero).AddComponent<AirportCheckInKiosk>();
        View(kiosk.gameObject);
        Place("SpawnPoint", null, Vector3.zero).AddComponent<SpawnPoint>();
        Ground(null, Vector3.zero, 50f, "Floor");
        var window = new GameObject("BoardingPass", typeof(RectTransform));
        BoardingPass pass = window.AddComponent<BoardingPass>();
        pass.kiosk = kiosk;
        pass.ascentTitle = Place("AscentTitle", window.transform, Vector3.zero).AddComponent<TMPro.TextMeshProUGUI>();
        pass.ascentDesc = Ui("AscentDesc", window.transform).AddComponent<TMPro.TextMeshProUGUI>();
        pass.customOptionsWindow = CustomOptions(pass);
        window.SetActive(false);
        // The passport's catalogue of looks: the game's pieces are art, so one blank skin stands for them.
        Customization looks = Place("Customization", null, Vector3.zero).AddComponent<Customization>();
        CustomizationOption skin = ScriptableObject.CreateInstance<CustomizationOption>();
        skin.texture = new Texture2D(2, 2);
        looks.skins = new[] { skin };
        // The player's record, which lives across scenes.
        if (Zorro.Core.Singleton<AchievementManager>.Instance == null)
        {
            UnityEngine.Object.DontDestroyOnLoad(Place("AchievementManager", null, Vector3.zero).AddComponent<AchievementManager>().gameObject);
        }
    }

    // One vanilla segment of the island: where its biome sits, its terrain and its campfire.
    private sealed class Part
    {
        internal string Selector;
        internal string Root;
        internal Biome.BiomeType Type;
        internal string Path;
        internal string Camp;
        internal float Y;
        internal float Z;
        internal float CampX;
        internal float CampY;
        internal float CampZ;
    }

    // Bottom to top; each selector's first option is the segment, the second its variant. Each segment stands at
    // its foot, where the climb comes in; the camps stand where the mod's table of the game's camps has them
    // (FinalAscentChain KnownExit, the Gloom's foot GloomVanillaFoot).
    private static readonly Part[] Parts =
    {
        new Part { Selector = "Biome_1", Root = "Beach", Type = Biome.BiomeType.Shore, Path = "Beach_Segment", Camp = "Beach_Campfire", Y = 0f, Z = 0f, CampX = -12.6f, CampY = 285.3f, CampZ = 100.5f },
        new Part { Selector = "Biome_2", Root = "Tropics", Type = Biome.BiomeType.Tropics, Path = "Jungle_Segment", Camp = "Jungle_Campfire", Y = 285.3f, Z = 100.5f, CampX = -13.3f, CampY = 565f, CampZ = 523.5f },
        new Part { Selector = "Biome_2", Root = "Roots", Type = Biome.BiomeType.Roots, Path = "Roots Segment", Camp = "Roots_Campfire", Y = 285.3f, Z = 100.5f, CampX = -14.7f, CampY = 569.9f, CampZ = 526f },
        new Part { Selector = "Biome_3", Root = "Alpine", Type = Biome.BiomeType.Alpine, Path = "Snow_Segment", Camp = "Snow_Campfire", Y = 565f, Z = 523.5f, CampX = 0f, CampY = 861.8f, CampZ = 1208.2f },
        new Part { Selector = "Biome_3", Root = "Mesa", Type = Biome.BiomeType.Mesa, Path = "Desert_Segment", Camp = "Desert_Campfire/Snow_Campfire", Y = 565f, Z = 523.5f, CampX = -2.8f, CampY = 867f, CampZ = 1217.3f },
        new Part { Selector = "Biome_4", Root = "Caldera", Type = Biome.BiomeType.Volcano, Path = "Volcano/Caldera_Segment", Camp = "Caldera_Campfire", Y = 861.8f, Z = 1208.2f, CampX = -1.5f, CampY = 860.8f, CampZ = 1959.3f },
        new Part { Selector = "Biome_4", Root = "Caldera", Type = Biome.BiomeType.Volcano, Path = "Volcano/Volcano_Segment", Camp = "Volcano_Campfire", Y = 860.8f, Z = 1959.3f, CampX = -1.8f, CampY = 1187.7f, CampZ = 2105.7f },
        new Part { Selector = "Biome_4", Root = "Gloom", Type = Biome.BiomeType.Gloom, Path = "Swamp_Segment", Camp = "Swamp_Campfire", Y = 836.7f, Z = 1216.9f, CampX = 6.8f, CampY = 805.9f, CampZ = 1978.6f },
        new Part { Selector = "Biome_4", Root = "Gloom", Type = Biome.BiomeType.Gloom, Path = "Temple_Segment", Camp = "Temple_Campfire", Y = 805.9f, Z = 1978.6f, CampX = 7f, CampY = 1182.8f, CampZ = 2141f },
    };

    private static readonly Vector3 Summit = new Vector3(9f, 1188f, 2105f);

    private static void BuildIsland()
    {
        sceneViewIds = 0;
        GameObject mapRoot = Place("Map", null, Vector3.zero);
        LevelGeneration levelGen = mapRoot.AddComponent<LevelGeneration>();
        mapRoot.AddComponent<PropGrouper>();

        var selectors = new Dictionary<string, BiomeSelector>();
        var roots = new Dictionary<string, Biome>();
        var segments = new List<MapHandler.MapSegment>();
        foreach (Part part in Parts)
        {
            if (!selectors.TryGetValue(part.Selector, out BiomeSelector selector))
            {
                selector = Place(part.Selector, mapRoot.transform, Vector3.zero).AddComponent<BiomeSelector>();
                selectors[part.Selector] = selector;
            }
            if (!roots.TryGetValue(part.Root, out Biome biome))
            {
                biome = Place(part.Root, selector.transform, Vector3.zero).AddComponent<Biome>();
                biome.biomeType = part.Type;
                roots[part.Root] = biome;
                selector.Biomes.Add(new BiomeSelector.BiomeOption { biomeParent = biome });
            }
            GameObject terrain = PlacePath(biome.transform, part.Path, new Vector3(0f, part.Y, part.Z));
            // A camp given by a path stands in its holder on the biome's root (the Mesa's in the Alpine's look).
            GameObject camp = part.Camp.Contains("/") ? PlacePath(biome.transform, part.Camp, new Vector3(part.CampX, part.CampY, part.CampZ))
                : Place(part.Camp, terrain.transform, new Vector3(part.CampX, part.CampY, part.CampZ));
            // The camp's fire and its scout statue, each placed by its spawner: the statue's respawn group beside the
            // fire (the Alpine-looking camps' is the Tundra's, as the mod's table of camp statues names it).
            Spawned(camp.transform, "Campfire", campfire ??= CampfirePrefab(), camp.transform.position);
            Spawned(camp.transform, "Respawn_" + (camp.name == "Snow_Campfire" ? "Tundra" : part.Camp.Replace("_Campfire", "")), statue ??= StatuePrefab(),
                camp.transform.position - new Vector3(0f, 0f, 20f));
            // The camp's ground, in its segment.
            Ground(terrain.transform, camp.transform.position, 25f, "Ground");
            segments.Add(Segment(terrain, camp, part.Type));
        }

        // The Shore: its crash site and its spawn group of the four vanilla seats, on the open beach before the wreck.
        Transform beach = roots["Beach"].transform.Find("Beach_Segment");
        Place("crashed plane", beach, new Vector3(0f, 2f, 20f));
        Beach(beach);
        GameObject spawns = Place("SpawnPoints", beach, new Vector3(0f, 2f, 0f));
        for (int i = 1; i <= 4; i++)
        {
            Place("SpawnPoint " + i, spawns.transform, new Vector3(i * 2f, 2f, 0f)).AddComponent<SpawnPoint>().index = i;
        }
        // Berry bushes along the shore, each with the spot its berry hangs from.
        for (int i = 1; i <= 4; i++)
        {
            BerryBush bush = Place("BerryBush", beach, new Vector3(i * 6f - 15f, 2f, 25f)).AddComponent<BerryBush>();
            bush.spawnSpots.Add(Place("SpawnSpot", bush.transform, bush.transform.position + Vector3.up).transform);
        }

        // The jungle camp's bushes, whose bush the rests' roofs copy for their leaves.
        Transform jungleCamp = roots["Tropics"].transform.Find("Jungle_Segment/Jungle_Campfire");
        PlacePath(jungleCamp, "Props/Bushes", jungleCamp.position).AddComponent<PropSpawner>().props = new[] { bush ??= BushPrefab() };

        // The variant sets the mod draws from by the seed, each under its holder in its segment.
        Variants(beach, "Segment_Biome_Derelict", false, "Default", "BlackSand", "BlueBeach", "JellyHell", "RedBeach", "SnakeBeach");
        BuildShore(beach);
        Variants(roots["Tropics"].transform.Find("Jungle_Segment"), "Segment_Biome_Jungle", false, "Bombs", "Ivy", "Lava", "Pillars", "SkyJungle", "Thorny");
        Variants(roots["Roots"].transform.Find("Roots Segment"), "Segment_Biome_Cave", true, "- Redwoods Default Variant", "- Cave Mania Variant",
            "- Deep Water variant", "- Redwood Clearcut Variant", "- redwoods deep woods Variant");
        Variants(roots["Mesa"].transform.Find("Desert_Segment"), "Segment_Biome_Mesa", false, "Default");
        Variants(roots["Caldera"].transform.Find("Volcano/Caldera_Segment"), "Segment_Biome_Caldera", false, "Default");

        // A bounce shroom of the Roots, its bouncing cap (a plain box) two levels under the plant.
        Transform redwoods = roots["Roots"].transform.Find("Roots Segment");
        GameObject cap = Blank("Cap", Place("BounceShroom", redwoods, redwoods.position).transform, new Vector3(3f, 3f, 3f));
        Place("Bounce", cap.transform, redwoods.position).AddComponent<MushroomBounceBadgeTracker>().gameObject.AddComponent<CollisionModifier>();

        // The volcano's lava-river spawners, each with its river prefab, the river it spawned, and its spawns placed in
        // its area, without rays.
        foreach (string at in new[] { "Volcano/Caldera_Segment", "Volcano/Volcano_Segment" })
        {
            Transform segment = roots["Caldera"].transform.Find(at);
            PropSpawner rivers = Place("LavaRivers", segment, segment.position).AddComponent<PropSpawner>();
            rivers.spawned.Add(Place("LavaRiver", rivers.transform, segment.position));
            if (river == null)
            {
                Host.AddResource("LavaRiver", river = new GameObject("LavaRiver"));
            }
            rivers.props = new[] { river };
            rivers.raycastPosition = false;
        }

        // The Kiln's cone: its hull model as one plain tile, a frustum round the Kiln's axis from under to over the
        // heights the mod stretches; and the rock the segment's edge spawner places.
        Transform caldera = roots["Caldera"].transform;
        GameObject cone = Place("VolcanoModel", caldera, new Vector3(0f, 884.69f, 2047f));
        Place("VolcanoModel_1", Place("VolcanoModel", cone.transform, cone.transform.position).transform, cone.transform.position)
            .AddComponent<MeshFilter>().sharedMesh = Frustum(new Vector3(3.1f, 0f, 4f), 15.3f, 200f, 265.3f, 110f, 60, 25);
        Transform edges = Place("Edges", caldera.Find("Volcano/Volcano_Segment"), caldera.Find("Volcano/Volcano_Segment").position).transform;
        Place("Rocks", edges, edges.position).AddComponent<PropSpawner>().props = new[] { rock ??= Rock() };

        // The swamp's water, and its ground "SwampGround": a flat heightmap square on the terrain layer, 800 m wide,
        // with its collider and a blank material, laid by its SwampMeshGen (no terrain under it, so its heights clamp
        // to its own level).
        Transform swamp = roots["Gloom"].transform.Find("Swamp_Segment");
        Place("WaterHazard_Swamp", Place("Misc", swamp, swamp.position).transform, swamp.position);
        GameObject ground = Place("SwampGround", swamp, swamp.position);
        ground.layer = LayerMask.NameToLayer("Terrain");
        ground.AddComponent<MeshFilter>();
        ground.AddComponent<MeshCollider>();
        ground.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Ground" };
        ground.AddComponent<HeightmapMesh>();
        SwampMeshGen swampGen = ground.AddComponent<SwampMeshGen>();
        swampGen.resolution = 9;
        swampGen.cellSize = 100f;
        swampGen.layerMask = LayerMask.GetMask("Terrain");
        swampGen.clampHeights = true;
        swampGen.Generate();

        // The Alpine's grass, a chunk of points with its renderer, and an editor gizmo left in the segment.
        Transform snow = roots["Alpine"].transform.Find("Snow_Segment");
        GameObject grass = Place("Grass", snow, snow.position);
        grass.AddComponent<GrassChunk>().GrassPoints.Add(new GrassPoint { position = snow.position, normal = Vector3.up });
        grass.AddComponent<GrassRenderer>();
        Place("Gizmo", snow, snow.position).AddComponent<LazyGizmo>();

        // A rock spawner of the Mesa's wall (the mod's Mesa table names it); no ground here for its rays to land on.
        Transform desert = roots["Mesa"].transform.Find("Desert_Segment");
        PlacePath(desert, "Wall/Rocks/Edge", desert.position).AddComponent<PropSpawner>();
        BuildVoid(mapRoot.transform, roots["Mesa"].transform);

        // The Alpine's ground, a plain flat square on the terrain layer, facing up, with its collider and a blank
        // material; its boulder spawner; and a boulder of its cliffs in the segment's ice.
        GameObject snowGround = Place("Terrain", snow, snow.position);
        snowGround.layer = LayerMask.NameToLayer("Terrain");
        snowGround.AddComponent<MeshCollider>().sharedMesh = snowGround.AddComponent<MeshFilter>().sharedMesh = Frustum(Vector3.zero, 0f, 400f, 0f, 0f, 4, 1);
        snowGround.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Snow" };
        if (boulder == null)
        {
            boulder = Rock("Bl_Rock39");
            boulder.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Rock" };
        }
        Place("Rocks", snow, snow.position).AddComponent<PropSpawner>().props = new[] { boulder };
        UnityEngine.Object.Instantiate(boulder, snow.position, Quaternion.identity, snow).GetComponent<MeshRenderer>().sharedMaterial =
            new Material(Shader.Find("Standard")) { name = "M_Rock_ice" };

        // The summits: the Kiln's, and the one on the Gloom's temple.
        GameObject kilnPeak = Place("Peak_Kiln Variant", roots["Caldera"].transform.Find("Volcano/Volcano_Segment"), Summit);
        kilnPeak.AddComponent<PeakHandler>();
        Place("Flag_planted_seagull", kilnPeak.transform, Summit);
        GameObject templePeak = Place("Peak", roots["Gloom"].transform.Find("Temple_Segment"), Summit);
        templePeak.AddComponent<PeakHandler>();
        Place("Flag_planted_seagull", templePeak.transform, Summit);
        Biome peak = Place("Peak", mapRoot.transform, Summit).AddComponent<Biome>();
        peak.biomeType = Biome.BiomeType.Peak;

        // Segments as the game numbers them; the variants as the mod reads them (Mesa, Roots, Gloom, Citadel).
        // The map's handler sits on the level's root, beside its generation and its prop grouper.
        MapHandler map = mapRoot.AddComponent<MapHandler>();
        map.segments = new[] { segments[0], segments[1], segments[3], segments[5], segments[6], Segment(peak.gameObject, null, Biome.BiomeType.Peak) };
        map.variantSegments = new[] { segments[4], segments[2], segments[7], segments[8] };
        map.respawnThePeak = peak.transform;
        foreach (Biome biome in roots.Values)
        {
            biome.mapHandler = map;
        }
        BuildIslandParts(mapRoot, map);

        MountainProgressHandler progress = Place("MountainProgressHandler", null, Vector3.zero).AddComponent<MountainProgressHandler>();
        string[] titles = { "SHORE", "TROPICS", "ALPINE", "CALDERA", "THE KILN", "PEAK" };
        progress.progressPoints = new MountainProgressHandler.ProgressPoint[map.segments.Length];
        for (int i = 0; i < map.segments.Length; i++)
        {
            progress.progressPoints[i] = new MountainProgressHandler.ProgressPoint
            {
                // Each point has a trigger of its own at the segment's foot, apart from the segment's terrain.
                transform = Place(titles[i], progress.transform, map.segments[i].segmentParent.transform.position).transform,
                title = titles[i],
                biome = map.segments[i].biome
            };
        }

        if (UnityEngine.Object.FindFirstObjectByType<LoadingScreenHandler>() == null)
        {
            Place("LoadingScreenHandler", null, Vector3.zero).AddComponent<LoadingScreenHandler>();
        }
        GameObject run = Place("RunManager", null, Vector3.zero);
        View(run);
        run.AddComponent<RunManager>();

        // The game camera, which follows the local character.
        GameObject eye = Place("MainCamera", null, Vector3.zero);
        eye.tag = "MainCamera";
        eye.AddComponent<Camera>();
        eye.AddComponent<MainCamera>();
        eye.AddComponent<MainCameraMovement>();

        GameObject sky = Place("DayNight", null, Vector3.zero);
        View(sky);
        DayNightManager dayNight = sky.AddComponent<DayNightManager>();
        dayNight.sun = Place("Sun", sky.transform, Vector3.zero).AddComponent<Light>();
        dayNight.sun.type = LightType.Directional;
        dayNight.moon = Place("Moon", sky.transform, Vector3.zero).AddComponent<Light>();
        dayNight.moon.type = LightType.Directional;

        // The fog: its sphere, and an origin at the foot of each segment.
        GameObject fog = Place("OrbFogHandler", null, Vector3.zero);
        FogSphere sphere = Place("FogSphere", fog.transform, Vector3.zero).AddComponent<FogSphere>();
        GameObject originRoot = Place("FogOrigins", null, Vector3.zero);
        string[] originNames = { "Beach", "Tropics", "Alpine", "Caldera", "Volcano", "Peak" };
        var origins = new FogSphereOrigin[originNames.Length];
        for (int i = 0; i < origins.Length; i++)
        {
            origins[i] = Place(originNames[i], originRoot.transform, map.segments[i].segmentParent.transform.position).AddComponent<FogSphereOrigin>();
        }
        OrbFogHandler fogHandler = fog.AddComponent<OrbFogHandler>();
        Set(fogHandler, "sphere", sphere);
        Set(fogHandler, "origins", origins);

        GameObject gui = Place("GAME", null, Vector3.zero);
        Canvas hud = Place("Canvas_HUD", gui.transform, Vector3.zero).AddComponent<Canvas>();
        var bar = new GameObject("BarGroup", typeof(RectTransform));
        bar.transform.SetParent(hud.transform, false);
        GUIManager guiManager = gui.AddComponent<GUIManager>();
        guiManager.hudCanvas = hud;
        guiManager.bar = bar.AddComponent<StaminaBar>();
        Hud(guiManager);
    }

    // The side of a frustum round a vertical axis: rings of n corners, m + 1 of them from the lower to the upper.
    private static Mesh Frustum(Vector3 axis, float y0, float r0, float y1, float r1, int n, int m)
    {
        var corners = new Vector3[(m + 1) * n];
        var triangles = new int[6 * n * m];
        for (int k = 0; k <= m; k++)
        {
            float r = Mathf.Lerp(r0, r1, (float)k / m);
            for (int i = 0; i < n; i++)
            {
                float a = 2f * Mathf.PI * i / n;
                corners[k * n + i] = axis + new Vector3(Mathf.Cos(a) * r, Mathf.Lerp(y0, y1, (float)k / m), Mathf.Sin(a) * r);
                if (k < m)
                {
                    int j = (i + 1) % n, low = k * n, high = low + n;
                    int[] quad = { low + i, high + i, low + j, low + j, high + i, high + j };
                    quad.CopyTo(triangles, 6 * (k * n + i));
                }
            }
        }
        return new Mesh { name = "VolcanoModel_1", vertices = corners, triangles = triangles };
    }

    private static GameObject rock;
    private static GameObject boulder;

    // A rock prefab: a plain box with its collider.
    private static GameObject Rock(string name = "Rock")
    {
        var go = new GameObject(name);
        Host.AddResource(name, go);
        var box = new Mesh { name = name };
        box.vertices = new[]
        {
            new Vector3(-1f, 0f, -1f), new Vector3(1f, 0f, -1f), new Vector3(1f, 0f, 1f), new Vector3(-1f, 0f, 1f),
            new Vector3(-1f, 2f, -1f), new Vector3(1f, 2f, -1f), new Vector3(1f, 2f, 1f), new Vector3(-1f, 2f, 1f),
        };
        box.triangles = new[] { 0, 1, 2, 0, 2, 3, 4, 6, 5, 4, 7, 6, 0, 4, 5, 0, 5, 1, 1, 5, 6, 1, 6, 2, 2, 6, 7, 2, 7, 3, 3, 7, 4, 3, 4, 0 };
        go.AddComponent<MeshFilter>().sharedMesh = box;
        go.AddComponent<MeshCollider>().sharedMesh = box;
        return go;
    }

    private static GameObject campfire;
    private static GameObject river;
    private static GameObject statue;
    private static GameObject bush;

    // A camp's fire prefab: the fire with its logs, a plain log-long box with a blank material.
    private static GameObject CampfirePrefab()
    {
        var go = new GameObject("Campfire");
        Host.AddResource("Campfire", go);
        go.AddComponent<PhotonView>();
        Campfire fire = go.AddComponent<Campfire>();
        fire.logRoot = Blank("Logs", go.transform, new Vector3(0.3f, 0.3f, 2f)).transform;
        return go;
    }

    // The scout statue prefab: the chest with its figure, a plain box.
    private static GameObject StatuePrefab()
    {
        var go = new GameObject("RespawnChest");
        Host.AddResource("RespawnChest", go);
        go.AddComponent<PhotonView>();
        go.AddComponent<RespawnChest>();
        Blank("Figure", go.transform, new Vector3(1f, 2f, 1f));
        return go;
    }

    // A bush prefab: a plain box.
    private static GameObject BushPrefab()
    {
        var go = new GameObject("Bush");
        Host.AddResource("Bush", go);
        Blank("Leaves", go.transform, new Vector3(2f, 1.5f, 2f));
        return go;
    }

    // A part of a prefab drawn as a plain box standing on its origin, with a blank material.
    private static GameObject Blank(string name, Transform prefab, Vector3 size)
    {
        GameObject go = Place(name, prefab, prefab.position);
        Vector3 h = new Vector3(size.x / 2f, size.y, size.z / 2f);
        var box = new Mesh { name = name };
        box.vertices = new[]
        {
            new Vector3(-h.x, 0f, -h.z), new Vector3(h.x, 0f, -h.z), new Vector3(h.x, 0f, h.z), new Vector3(-h.x, 0f, h.z),
            new Vector3(-h.x, h.y, -h.z), new Vector3(h.x, h.y, -h.z), new Vector3(h.x, h.y, h.z), new Vector3(-h.x, h.y, h.z),
        };
        box.triangles = new[] { 0, 1, 2, 0, 2, 3, 4, 6, 5, 4, 7, 6, 0, 4, 5, 0, 5, 1, 1, 5, 6, 1, 6, 2, 2, 6, 7, 2, 7, 3, 3, 7, 4, 3, 4, 0 };
        go.AddComponent<MeshFilter>().sharedMesh = box;
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
        return go;
    }

    // A spawner of the scene with the prop it placed under it, as the scene file holds them. It places its one
    // prop at its own point, as it did when the scene was made; a copy that casts its
    // rays reaches every physical layer (the mod copies the statue's spawner onto rest islands it lays on the
    // default layer).
    private static void Spawned(Transform parent, string name, GameObject prefab, Vector3 at)
    {
        PropSpawner spawner = Place(name, parent, at).AddComponent<PropSpawner>();
        spawner.props = new[] { prefab };
        spawner.nrOfSpawns = 1;
        spawner.area = Vector2.zero;
        spawner.raycastPosition = false;
        spawner.layerType = HelperFunctions.LayerType.AllPhysical;
        GameObject made = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity, spawner.transform);
        made.name = prefab.name;
        spawner.spawned.Add(made);
        View(made);
    }

    private static MapHandler.MapSegment Segment(GameObject terrain, GameObject camp, Biome.BiomeType biome)
    {
        var segment = new MapHandler.MapSegment();
        Set(segment, "_segmentParent", terrain);
        Set(segment, "_segmentCampfire", camp);
        Set(segment, "_biome", biome);
        return segment;
    }

    // A holder of a segment's variants: BiomeVariant on each (VariantObject where the variants are objects inside it).
    private static void Variants(Transform segment, string holder, bool objects, params string[] names)
    {
        Transform at = Place(holder, segment, segment.position).transform;
        foreach (string name in names)
        {
            GameObject one = Place(name, at, at.position);
            if (objects)
            {
                one.AddComponent<VariantObject>();
            }
            else
            {
                one.AddComponent<BiomeVariant>();
            }
        }
    }

    // The scene's serialized private fields, as the scene file sets them.
    private static void Set(object target, string field, object value)
    {
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
    }

    private static GameObject Place(string name, Transform parent, Vector3 position)
    {
        var go = new GameObject(name);
        if (parent != null)
        {
            go.transform.SetParent(parent, false);
        }
        go.transform.position = position;
        return go;
    }

    // Makes (or finds) each object of a slash path under the root; the last one stands at the position.
    private static GameObject PlacePath(Transform root, string path, Vector3 position)
    {
        Transform at = root;
        foreach (string name in path.Split('/'))
        {
            at = at.Find(name) ?? Place(name, at, position).transform;
        }
        return at.gameObject;
    }

    // A scene object's PhotonView with its scene view id.
    private static void View(GameObject go)
    {
        PhotonView view = go.GetComponent<PhotonView>() ?? go.AddComponent<PhotonView>();
        view.sceneViewId = ++sceneViewIds;
        view.ViewID = view.sceneViewId;
    }
}
