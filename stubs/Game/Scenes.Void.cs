// Stand-in of the game's scene "WilIsland" (Assembly-CSharp), its void and its Mesa's heights: the plain objects the mod
// finds there by name or type, written from the mod's callers in src/ (the Nadir's and the Mesa's grow steps, the
// void's search, the Nadir block's strip). No art: empty GameObjects with the game's components, plain boxes and flat
// squares with blank materials for the Mesa's wall, the Nadir's bridge, sea and kill plane.
using UnityEngine;

internal static partial class StandInScenes
{
    // The void (the Nadir) beside the map's biomes, from its entry (y 726.1) up to its camp (y 1001.5); and the Mesa's end
    // point, sun box, wall and a spawner of each kind its table names.
    private static void BuildVoid(Transform map, Transform mesa)
    {
        GameObject root = Place("VOID", map, Vector3.zero);
        root.AddComponent<Peak.VoidBiome>();
        Transform segment = PlacePath(root.transform, "Beach/Beach_Segment", new Vector3(4f, 726.1f, 143f)).transform;
        // The line groups, each line standing centred on its point: the spine up the whole wall, the content lines on it.
        PlacePath(segment, "Default/Base Rocks/NadirSpine", new Vector3(4f, 863.8f, 280f)).AddComponent<PropSpawner_Line>().height = 275f;
        string[] content = { "Trees/Berry Bush", "Trees/Palms", "Trees/mushrooms", "Props/Backpacks", "Props/Capybaras", "Props/Chess Pieces", "Props/Hands", "Props/Scout statues" };
        for (int i = 0; i < content.Length; i++)
        {
            PlacePath(segment, "Default/" + content[i], new Vector3(4f, 780f + 25f * i, 180f + 30f * i)).AddComponent<PropSpawner_Line>().height = 50f;
        }
        // The island's ground at the entry, a plain flat square with a blank material (the bank at its front takes it).
        GameObject ground = Place("Ground", segment, new Vector3(4f, 726.1f, 143f));
        ground.AddComponent<MeshFilter>().sharedMesh = Frustum(Vector3.zero, 0f, 0f, 0f, 100f, 4, 1);
        ground.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Ground" };
        // The tops, the plane's wreck up at the camp, the ambience in the middle of the wall.
        Place("Nadir Peak", segment, new Vector3(7f, 1001.5f, 440f));
        PlacePath(segment, "Default/Basalt final", new Vector3(0f, 990f, 420f));
        PlacePath(segment, "Default/Rock Tower", new Vector3(14f, 995f, 430f));
        PlacePath(segment, "Default/Props/Plane", new Vector3(-10f, 1001.5f, 410f));
        Place("NadirAmbience", segment, new Vector3(4f, 863.8f, 280f)).AddComponent<AudioSource>();
        // What the Nadir's copies strip or keep: the veil at the entry, the top's bridge (a plain box), flare and moon
        // gate, the soul statue with its pillar's stinger, music and release sound, the altar, the boat, the sea with its
        // surface (a flat square) and its zone, the beach's ambience.
        Place("VoidInvisWall", segment, new Vector3(4f, 726.1f, 160f)).AddComponent<VoidInvisWall>();
        Transform top = segment.Find("Nadir Peak");
        Blank("Peak Bridge.001", top, new Vector3(4f, 1f, 10f));
        Place("Flare", top, top.position);
        Place("Peak Gate Moon", top, top.position);
        GameObject soul = Place("Soul Statue", segment, new Vector3(3.7f, 742.7f, 199.5f));
        ScoutmasterSoulPillar pillar = soul.AddComponent<ScoutmasterSoulPillar>();
        pillar.music = Place("Music", soul.transform, soul.transform.position).AddComponent<AudioSource>();
        pillar.stinger = AudioClip.Create("Stinger", 1, 1, 44100, false);
        PlacePath(soul.transform, "Scoutmaster Ghost/SFX", soul.transform.position);
        PlacePath(segment, "Platform/Soul Spawner", new Vector3(3.7f, 742.7f, 205f));
        Place("Boat", segment, new Vector3(0f, 726.1f, 130f));
        Blank("Visual", Place("Water (1)", segment, new Vector3(4f, 720f, 143f)).transform, new Vector3(400f, 0f, 400f));
        Place("WaterZone (1)", segment, new Vector3(4f, 720f, 143f));
        Place("Ambience Beach", segment.parent, segment.position).AddComponent<AudioSource>();
        // The black sea's kill plane under the walk, a flat square with its renderer.
        Blank("KillPlane", segment, new Vector3(400f, 0f, 400f)).AddComponent<KillPlane>().transform.position = new Vector3(4f, 700f, 280f);
        // The void's mood over the walk, and a ghost: a rising field from the entry up to the camp.
        SpecialDayZone mood = Place("Void special day", segment, new Vector3(4f, 863.8f, 284.5f)).AddComponent<SpecialDayZone>();
        mood.bounds = new Bounds(mood.transform.position, new Vector3(200f, 300f, 300f));
        mood.outerBounds = new Bounds(mood.transform.position, mood.bounds.size + Vector3.one * mood.blendSize);
        LavaRising ghost = Place("Ghost", root.transform, new Vector3(4f, 726.1f, 280f)).AddComponent<LavaRising>();
        ghost.risingFieldType = LavaRising.RisingFieldType.Field;
        ghost.lava = Place("Body", ghost.transform, ghost.transform.position).transform;
        ghost.topTransform = Place("Top", ghost.transform, new Vector3(4f, 1001.5f, 280f)).transform;

        // The Mesa: its end point by the camp, its sun box over the wall, the wall as one plain box from its foot (y 565)
        // to its top (y 867), a ray spawner of its props and a standing spawner of its rocks.
        Transform desert = mesa.Find("Desert_Segment");
        PlacePath(desert, "Misc/End Point", new Vector3(0f, 867f, 1230f));
        Place("HotSun", desert, new Vector3(0f, 716f, 870f)).AddComponent<HotSun>().transform.localScale = new Vector3(300f, 302f, 694f);
        Blank("Mesa", PlacePath(desert, "Wall", desert.position).transform, new Vector3(300f, 302f, 600f)).transform.position = new Vector3(0f, 565f, 900f);
        PlacePath(desert, "Wall/Props/Cactus", new Vector3(0f, 700f, 880f)).AddComponent<PropSpawner>().area = new Vector2(100f, 200f);
        PropSpawner overhang = PlacePath(desert, "Wall/Rocks/Big_Overhang", new Vector3(0f, 700f, 900f)).AddComponent<PropSpawner>();
        overhang.area = new Vector2(50f, 120f);
        overhang.raycastPosition = false;
    }
}
