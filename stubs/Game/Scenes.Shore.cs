// Stand-in of the game's island scene "WilIsland" (Assembly-CSharp), its Shore part and its vanilla sea: the plain
// objects the mod's flat Shore build (src/FinalAscentGrow.Flat.cs) and its mid-chain Shore (src/FinalAscentShoreMid.cs)
// look up, written from those callers. No art: the wall chunks and the sea are plain flat squares and
// boxes with blank materials; the wall chunks, the crash site's parts, the plateau rocks and the ring and
// snake rocks are solid on the map's layer.
using UnityEngine;
using UnityEngine.StandIn;

internal static partial class StandInScenes
{
    private static GameObject[] shoreProps;
    private static GameObject[][] landmarkProps;

    private static void BuildShore(Transform beach)
    {
        // The cliff's wall chunks under the wall and over the camp (the beach's ground is laid by Beach).
        Solid(Blank("WallChunk", Place("WallBottom", Place("Wall", beach, beach.position).transform, beach.position).transform, new Vector3(200f, 100f, 20f)))
            .transform.position = beach.position + new Vector3(0f, 40f, 60f);
        Transform camp = beach.Find("Beach_Campfire");
        Solid(Blank("WallChunk", Place("WallTop", camp, camp.position).transform, new Vector3(200f, 20f, 20f))).transform.position = camp.position;

        // The segment's own water, and the default kit's sea shells, plateau rocks and capybaras, each a spawner of one
        // plain prop (the sea floor's looks are read from them, the cove's capybaras copied).
        Transform segment = beach.Find("Segment_Biome_Derelict");
        Blank("Water", Place("Water (1)", segment, segment.position).transform, new Vector3(400f, 0f, 400f));
        Transform kit = segment.Find("Default");
        string[] paths = { "PlateauProps/SeaShells", "PlateauRocks/RocksSmall", "PlateauRocks/RocksBig", "PlateauRocks/BassaltClusters", "PlateauRocks/Rocks Flat", "Props/Capybaras" };
        if (shoreProps == null)
        {
            shoreProps = new GameObject[paths.Length];
            for (int i = 0; i < paths.Length; i++)
            {
                string name = paths[i].Substring(paths[i].IndexOf('/') + 1);
                shoreProps[i] = new GameObject(name);
                Host.AddResource(name, shoreProps[i]);
                GameObject look = Blank(i == 0 ? "Shell" : name == "Capybaras" ? "Cube" : "Rock", shoreProps[i].transform, Vector3.one);
                if (paths[i].StartsWith("PlateauRocks"))
                {
                    Solid(look);
                }
            }
        }
        for (int i = 0; i < paths.Length; i++)
        {
            PlacePath(kit, paths[i], kit.position).AddComponent<PropSpawner>().props = new[] { shoreProps[i] };
        }

        // The landmarks' kits, each a spawner of plain props under the game's names: the default wall's ring rock and
        // the snake beach's snake rock (solid), the wall's jungle plants and its palms (the lagoon's arches, serpents
        // and jungle copy them).
        string[] kits = { "Default/WallRocks/Rings", "SnakeBeach/WallRocks/Snake", "Default/WallProps/Bushes", "Default/WallProps/Trees" };
        string[][] names =
        {
            new[] { "rock_Ring" }, new[] { "rock_Snake" },
            new[] { "Jungle_Aleo", "Jungle_Monstera", "Jungle_Monstera_Thick", "Jungle_Tiny", "Jungle_Bush", "Jungle_Weed_Small", "Jungle_Weed_Big" },
            new[] { "Jungle_PalmTree_Thin", "Jungle_PalmTree_Crook" },
        };
        Vector3[] sizes = { new Vector3(2f, 8f, 8f), new Vector3(8f, 3f, 3f), Vector3.one, new Vector3(1f, 6f, 1f) };
        if (landmarkProps == null)
        {
            landmarkProps = new GameObject[kits.Length][];
            for (int i = 0; i < kits.Length; i++)
            {
                landmarkProps[i] = new GameObject[names[i].Length];
                for (int j = 0; j < names[i].Length; j++)
                {
                    landmarkProps[i][j] = new GameObject(names[i][j]);
                    Host.AddResource(names[i][j], landmarkProps[i][j]);
                    GameObject look = Blank(i < 2 ? "Rock" : "Leaves", landmarkProps[i][j].transform, sizes[i]);
                    if (i < 2)
                    {
                        Solid(look);
                    }
                }
            }
        }
        for (int i = 0; i < kits.Length; i++)
        {
            PlacePath(segment, kits[i], segment.position).AddComponent<PropSpawner>().props = landmarkProps[i];
        }

        // The crash site's two halves and their parts, whose copies the flats' wreck trail and canyon lay.
        Transform plane = beach.Find("crashed plane");
        Solid(Blank("front half", plane, new Vector3(4f, 3f, 8f))).transform.position = plane.position;
        Solid(Blank("Back Half", plane, new Vector3(4f, 3f, 8f))).transform.position = plane.position + new Vector3(0f, 0f, -8f);
        foreach (string part in new[] { "Back Half/Wings.001", "Back Half/Tail.001", "Back Half/ground.001", "Back Half/Wings.002", "Wings.003",
            "Back Half/Frame.001", "Back Half/Frame.002", "Back Half/Frame.003", "Back Half/Frame.004", "Back Half/Frame.005", "Back Half/Frame.006",
            "front half/Door", "front half/Door.001", "front half/Frame.007", "front half/Frame.008" })
        {
            int cut = part.LastIndexOf('/');
            Transform half = cut > 0 ? plane.Find(part.Substring(0, cut)) : plane;
            Solid(Blank(part.Substring(cut + 1), half, new Vector3(1f, 1f, 2f))).transform.position = half.position;
        }

        // The vanilla sea under Misc: its mesh, and its body, the wade zone with the sea floor's collision under it.
        GameObject misc = Place("Misc", null, Vector3.zero);
        Blank("Sea", Place("WaterMesh", misc.transform, Vector3.zero).transform, new Vector3(2000f, 0f, 2000f));
        GameObject water = Place("Water", misc.transform, Vector3.zero);
        water.AddComponent<WaterZone>();
        Place("Collision", water.transform, new Vector3(0f, -30f, 0f)).AddComponent<BoxCollider>().size = new Vector3(2000f, 1f, 2000f);
    }

    // A part of the map's rock or wreck: its box's collider on the map's layer, so it stands in rays and casts shade.
    private static GameObject Solid(GameObject part)
    {
        part.layer = LayerMask.NameToLayer("Map");
        part.AddComponent<MeshCollider>().sharedMesh = part.GetComponent<MeshFilter>().sharedMesh;
        return part;
    }
}
