// Stand-in of the game's HelperFunctions (Assembly-CSharp), written from the mod's callers in src/.
using UnityEngine;

public static class HelperFunctions
{
    public enum LayerType
    {
        AllPhysical,
        TerrainMap,
        Terrain,
        TerrainProp,
        Map,
        Default,
        AllPhysicalExceptCharacter,
        AllPhysicalExceptDefault,
        Character,
        InteractableEnvironment,
    }

    // The masks follow the project's layer names, which the host may set after start-up.
    public static LayerMask AllPhysical => LayerMask.GetMask("Default", "Terrain", "Map", "Character");
    public static LayerMask AllPhysicalExceptCharacter => LayerMask.GetMask("Default", "Terrain", "Map");
    public static LayerMask AllPhysicalExceptDefault => LayerMask.GetMask("Terrain", "Map", "Character");
    public static LayerMask DefaultMask => LayerMask.GetMask("Default");
    public static LayerMask MapMask => LayerMask.GetMask("Map");
    public static LayerMask terrainMask => LayerMask.GetMask("Terrain");
    public static LayerMask terrainMapMask => LayerMask.GetMask("Terrain", "Map");
    public static LayerMask characterMask => LayerMask.GetMask("Character");
    public static LayerMask terrainPropMask => LayerMask.GetMask("Terrain", "Map", "Default");
    public static LayerMask interactableMask => LayerMask.GetMask("Default", "Map");

    public static LayerMask GetMask(LayerType layerType)
    {
        switch (layerType)
        {
            case LayerType.TerrainMap:
                return terrainMapMask;
            case LayerType.Terrain:
                return terrainMask;
            case LayerType.TerrainProp:
                return terrainPropMask;
            case LayerType.Map:
                return MapMask;
            case LayerType.Default:
                return DefaultMask;
            case LayerType.AllPhysicalExceptCharacter:
                return AllPhysicalExceptCharacter;
            case LayerType.AllPhysicalExceptDefault:
                return AllPhysicalExceptDefault;
            case LayerType.Character:
                return characterMask;
            case LayerType.InteractableEnvironment:
                return interactableMask;
            default:
                return AllPhysical;
        }
    }

    public static RaycastHit LineCheck(Vector3 from, Vector3 to, LayerType layerType, float radius = 0f, QueryTriggerInteraction triggerInteraction = QueryTriggerInteraction.Ignore)
    {
        RaycastHit hit;
        Vector3 dir = to - from;
        Physics.Raycast(from, dir.normalized, out hit, dir.magnitude, GetMask(layerType), triggerInteraction);
        return hit;
    }

    public static RaycastHit GetGroundPosRaycast(Vector3 pos, LayerType layerType, float radius = 0f)
    {
        return LineCheck(pos, pos + Vector3.down * 10000f, layerType, radius, QueryTriggerInteraction.Ignore);
    }
}
