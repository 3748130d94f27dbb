// Stand-in of the game's scene "WilIsland" (Assembly-CSharp): the Shore's beach, written from the mod's callers in src/
// (the weathers that stand a climber on the ground and cast their rays at it). No art: a plain flat square.
using UnityEngine;

internal static partial class StandInScenes
{
    // The beach where the climbers spawn: a flat square on the terrain layer, facing up, with its collider and a
    // blank material, as the Alpine has.
    private static void Beach(Transform beach)
    {
        Ground(beach, beach.position + new Vector3(0f, 2f, 0f), 400f, "Sand");
    }

    // A plain flat ground: a square of the half width round the point on the terrain layer, facing up, with its
    // collider and a blank material.
    private static GameObject Ground(Transform parent, Vector3 at, float half, string material)
    {
        GameObject ground = Place("Terrain", parent, at);
        ground.layer = LayerMask.NameToLayer("Terrain");
        var square = new Mesh { name = "Terrain" };
        square.vertices = new[] { new Vector3(-half, 0f, -half), new Vector3(half, 0f, -half), new Vector3(half, 0f, half), new Vector3(-half, 0f, half) };
        square.triangles = new[] { 0, 2, 1, 0, 3, 2 };
        ground.AddComponent<MeshCollider>().sharedMesh = ground.AddComponent<MeshFilter>().sharedMesh = square;
        ground.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = material };
        return ground;
    }
}
