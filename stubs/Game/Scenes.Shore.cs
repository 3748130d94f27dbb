// Stand-in of the game's island scene "WilIsland" (Assembly-CSharp), its Shore part and its vanilla sea: the plain
// objects the mod's flat Shore build (src/FinalAscentGrow.Flat.cs) and its mid-chain Shore (src/FinalAscentShoreMid.cs)
// look up, written from those callers. No art: the ground, the wall chunks and the sea are plain flat squares and
// boxes with blank materials.
using UnityEngine;
using UnityEngine.StandIn;

internal static partial class StandInScenes
{
    private static GameObject[] shoreProps;

    private static void BuildShore(Transform beach)
    {
        // The beach's ground on the terrain layer, and the cliff's wall chunks under the wall and over the camp.
        GameObject ground = Place("Terrain", beach, beach.position);
        ground.layer = LayerMask.NameToLayer("Terrain");
        ground.AddComponent<MeshFilter>().sharedMesh = Frustum(Vector3.zero, 0f, 0f, 0f, 200f, 4, 1);
        ground.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Sand" };
        Blank("WallChunk", Place("WallBottom", Place("Wall", beach, beach.position).transform, beach.position).transform, new Vector3(200f, 100f, 20f))
            .transform.position = beach.position + new Vector3(0f, 40f, 60f);
        Transform camp = beach.Find("Beach_Campfire");
        Blank("WallChunk", Place("WallTop", camp, camp.position).transform, new Vector3(200f, 20f, 20f)).transform.position = camp.position;

        // The segment's own water, and the default kit's sea shells and plateau rocks, each a spawner of one plain prop
        // (the sea floor's looks are read from them).
        Transform segment = beach.Find("Segment_Biome_Derelict");
        Blank("Water", Place("Water (1)", segment, segment.position).transform, new Vector3(400f, 0f, 400f));
        Transform kit = segment.Find("Default");
        string[] paths = { "PlateauProps/SeaShells", "PlateauRocks/RocksSmall", "PlateauRocks/RocksBig", "PlateauRocks/BassaltClusters", "PlateauRocks/Rocks Flat" };
        if (shoreProps == null)
        {
            shoreProps = new GameObject[paths.Length];
            for (int i = 0; i < paths.Length; i++)
            {
                string name = paths[i].Substring(paths[i].IndexOf('/') + 1);
                shoreProps[i] = new GameObject(name);
                Host.AddResource(name, shoreProps[i]);
                Blank(i == 0 ? "Shell" : "Rock", shoreProps[i].transform, Vector3.one);
            }
        }
        for (int i = 0; i < paths.Length; i++)
        {
            PlacePath(kit, paths[i], kit.position).AddComponent<PropSpawner>().props = new[] { shoreProps[i] };
        }

        // The vanilla sea: its mesh, its body and its wade zone under Misc.
        GameObject misc = Place("Misc", null, Vector3.zero);
        Blank("Sea", Place("WaterMesh", misc.transform, Vector3.zero).transform, new Vector3(2000f, 0f, 2000f));
        Place("Water", misc.transform, Vector3.zero).AddComponent<WaterZone>();
    }
}
