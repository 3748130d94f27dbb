// Stand-in of the game's scene "WilIsland" (Assembly-CSharp): the Shore's beach, written from the mod's callers in src/
// (the weathers that stand a climber on the ground and cast their rays at it). No art: a plain flat square.
using UnityEngine;

internal static partial class StandInScenes
{
    // The beach where the climbers spawn: a flat square on the terrain layer, facing up, with its collider and a
    // blank material, as the swamp and the Alpine have.
    private static void Beach(Transform beach)
    {
        GameObject ground = Place("Terrain", beach, beach.position + new Vector3(0f, 2f, 0f));
        ground.layer = LayerMask.NameToLayer("Terrain");
        ground.AddComponent<MeshCollider>().sharedMesh = ground.AddComponent<MeshFilter>().sharedMesh = Frustum(Vector3.zero, 0f, 400f, 0f, 0f, 4, 1);
        ground.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Sand" };
    }
}
