using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// After <c>LavaRiver.Apply()</c>, the mesh the spline extruder produced (<c>m_Mesh</c>) is handed
/// to its MeshFilter when the filter still holds another mesh; an empty previous mesh is destroyed.
/// </summary>
[HarmonyPatch(typeof(LavaRiver), nameof(LavaRiver.Apply))]
internal static class FinalAscentRiverMeshPatch
{
    private const string Tag = "[FinalAscent]";

    /// <summary>
    /// Null when the Splines assembly is not loaded; Prepare then disables the patch.
    /// </summary>
    private static readonly Type ContainerType = Type.GetType("UnityEngine.Splines.SplineContainer, Unity.Splines");
    private static readonly Type ExtrudeType = Type.GetType("UnityEngine.Splines.SplineExtrude, Unity.Splines");
    private static readonly FieldInfo MeshField = ExtrudeType != null ? AccessTools.Field(ExtrudeType, "m_Mesh") : null;

    private static bool _told; // only the first one is logged

    private static bool Prepare()
    {
        // Returning false makes Harmony skip this patch entirely, so missing spline types cost one
        // warning and no per-river checks.
        if (ContainerType != null && MeshField != null) return true;
        Plugin.Log.LogWarning($"{Tag} SplineExtrude.m_Mesh not found - lava rivers applied while awake stay invisible.");
        return false;
    }

    /// <summary>Point the rendering component at the mesh the extruder produced.</summary>
    private static void Postfix(LavaRiver __instance)
    {
        var container = __instance.GetComponentInChildren(ContainerType);
        var extrude = container != null ? container.GetComponent(ExtrudeType) : null;
        var extruded = extrude != null ? MeshField.GetValue(extrude) as Mesh : null;
        if (extruded == null) return;
        var filter = extrude.GetComponent<MeshFilter>();
        var throwaway = filter != null ? filter.sharedMesh : null;
        // The filter already shows the extruded mesh, so there is nothing to hand over.
        if (filter == null || throwaway == extruded) return;
        filter.sharedMesh = extruded;
        // Only an empty previous mesh is destroyed; one with vertices is left alone.
        if (throwaway != null && throwaway.vertexCount == 0) UnityEngine.Object.Destroy(throwaway);
        if (!_told)
        {
            _told = true;
            Plugin.Log.LogInfo($"{Tag} Lava river '{__instance.name}' applied while awake: extruded course handed to its renderer (further ones silent).");
        }
    }
}
