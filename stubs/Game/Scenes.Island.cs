// Stand-in of parts of the game's scene "WilIsland" (Assembly-CSharp), written from the mod's callers in src/: the
// island's light volume, the jungle's spore shrooms, the level's GameUtils, the Kiln cone's rock material and where
// each camp's fire moves the map on, with the next segment's ground there and each variant's where its climb comes
// in. No art: plain boxes, blank materials and flat squares.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.StandIn;

internal static partial class StandInScenes
{
    private static GameObject poisonCloud;
    private static GameObject explosion;
    private static readonly Dictionary<global::Segment, GameObject> campfires = new Dictionary<global::Segment, GameObject>();

    private static void BuildIslandParts(GameObject mapRoot, MapHandler map)
    {
        // The baked light over the whole map (FinalAscentLight finds it by type), shaded by the map's layers.
        LightVolume light = Place("LightVolume", null, Vector3.zero).AddComponent<LightVolume>();
        light.sceneParent = mapRoot;
        light.occluderMask = HelperFunctions.terrainMapMask;

        // The jungle's spore shrooms: the poison one and the bomb one, each with its trigger and the cloud it spawns.
        Transform jungle = mapRoot.transform.Find("Biome_2/Tropics/Jungle_Segment");
        Shroom("Jungle_SporeMushroom", jungle, jungle.position + new Vector3(5f, 0f, 30f), poisonCloud ??= Cloud("PoisonCloud", CharacterAfflictions.STATUSTYPE.Poison));
        Shroom("Jungle_SporeMushroomExplo", jungle, jungle.position + new Vector3(-5f, 0f, 30f), explosion ??= Cloud("Explosion", CharacterAfflictions.STATUSTYPE.Injury));

        // The level's GameUtils (the mod fires a shroom's trigger only where it is).
        Place("GameUtils", null, Vector3.zero).AddComponent<GameUtils>();

        // The Kiln cone's hull tile in its rock.
        mapRoot.transform.Find("Biome_4/Caldera/VolcanoModel/VolcanoModel/VolcanoModel_1").gameObject.AddComponent<MeshRenderer>().sharedMaterial =
            new Material(Shader.Find("Standard")) { name = "Rock" };
        BuildContent(mapRoot.transform);

        // Each camp's fire moves the map on to the segment after its own (a variant's to the one after the segment
        // it stands for).
        for (int i = 0; i < map.segments.Length - 1; i++)
        {
            Advance(map.segments[i], (global::Segment)(i + 1));
            // The next segment's ground where its climb comes in, at the camp: it stays under the party when the
            // fire switches the camp's segment off (the Tropics' holds its spore shrooms too).
            Ground(map.segments[i + 1].segmentParent.transform, map.segments[i].segmentCampfire.transform.position, 40f, "Ground");
        }
        Advance(map.variantSegments[0], global::Segment.Caldera);
        Advance(map.variantSegments[1], global::Segment.Alpine);
        Advance(map.variantSegments[2], global::Segment.TheKiln);
        Advance(map.variantSegments[3], global::Segment.Peak);
        // Each variant's ground where its climb comes in, likewise: the Mesa's at the Tropics' camp, the Roots' at the
        // Shore's, the swamp's at the Alpine's, the temple's at the swamp's.
        MapHandler.MapSegment[] before = { map.segments[1], map.segments[0], map.segments[2], map.variantSegments[2] };
        for (int i = 0; i < map.variantSegments.Length; i++)
        {
            Ground(map.variantSegments[i].segmentParent.transform, before[i].segmentCampfire.transform.position, 40f, "Ground");
        }
    }

    // The camp's fire, and the fire prefab its spawner places again (one for each segment aimed at), aim at next.
    private static void Advance(MapHandler.MapSegment segment, global::Segment next)
    {
        Campfire fire = segment.segmentCampfire.GetComponentInChildren<Campfire>();
        if (!campfires.TryGetValue(next, out GameObject prefab))
        {
            campfires[next] = prefab = CampfirePrefab();
            prefab.GetComponent<Campfire>().advanceToSegment = next;
        }
        fire.advanceToSegment = next;
        fire.GetComponentInParent<PropSpawner>().props = new[] { prefab };
    }

    // A spore shroom: a plain box cap, its trigger and what it spawns when it goes off.
    private static void Shroom(string name, Transform parent, Vector3 at, GameObject spawns)
    {
        GameObject shroom = Place(name, parent, at);
        Blank("Cap", shroom.transform, new Vector3(0.6f, 0.9f, 0.6f)).transform.localPosition = Vector3.zero;
        shroom.AddComponent<SphereCollider>().isTrigger = true;
        shroom.AddComponent<TriggerEvent>();
        shroom.AddComponent<SpawnGameObject>().toSpawn = spawns;
    }

    // A shroom's cloud prefab: its particles and the status it gives around it once it appears.
    private static GameObject Cloud(string name, CharacterAfflictions.STATUSTYPE status)
    {
        var go = new GameObject(name);
        Host.AddResource(name, go);
        go.AddComponent<ParticleSystem>();
        AOE aoe = go.AddComponent<AOE>();
        aoe.statusType = status;
        aoe.statusAmount = 0.5f;
        aoe.explodeOnEnable = true;
        return go;
    }
}
