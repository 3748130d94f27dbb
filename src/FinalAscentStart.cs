/*
 * Adjusts level setup for the final ascent. A Harmony prefix stops Peak.SpawnZone.Start while
 * FinalAscent.Active is set. FinalAscentWaterfallStubs.Clear destroys spawned 'Waterfall' props
 * whose lava river course falls less than MinDrop and removes them from their spawner's spawn
 * data. A postfix on LavaRiver.Apply copies the mesh held by the river's SplineExtrude onto its
 * MeshFilter. The spline types and private fields are looked up by reflection, and the parts that
 * use them skip their work when a lookup fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

[HarmonyPatch(typeof(Peak.SpawnZone), "Start")]
internal static class FinalAscentSpawnZonePatch
{
    /// <summary>
    /// Returning false makes Harmony skip the original Start, so spawn zones do not start while the
    /// ascent is active.
    /// </summary>
    private static bool Prefix()
    {
        return !FinalAscent.Active;
    }
}

internal static class FinalAscentWaterfallStubs
{
    private const string Tag = "[FinalAscent]";

    /// <summary>
    /// Least spread of the frames' y positions for a waterfall to stay.
    /// </summary>
    private const float MinDrop = 10f;

    private const string Prefix = "Waterfall";

    private static readonly System.Reflection.FieldInfo SpawnData = AccessTools.Field(typeof(PropSpawner), "_propSpawnData");

    internal static void Clear()
    {
        List<string> hidden = new List<string>();
        int kept = 0;

        foreach (LavaRiver river in UnityEngine.Object.FindObjectsByType<LavaRiver>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            PropSpawner spawner = river != null ? river.GetComponentInParent<PropSpawner>(true) : null;
            // The prop is the spawner's direct child that contains the river; rivers not under a
            // spawner, or under props not named 'Waterfall', are left alone.
            Transform prop = spawner != null ? PropOf(river.transform, spawner.transform) : null;

            if (prop == null || !prop.name.StartsWith(Prefix, StringComparison.Ordinal))
            {
                continue;
            }

            // Example: frames at heights 102, 97 and 95 give a drop of 7, under 10, so the prop is
            // removed; a river with fewer than two frames counts as 0.
            float drop = Drop(river.frames);

            if (drop >= MinDrop)
            {
                kept++;
                continue;
            }

            hidden.Add(string.Format(
                "{0} ({1:0.#} m, {2} points)",
                FinalAscentBuilder.Fmt(prop.position),
                drop,
                river.frames?.Count ?? 0));

            // Forget runs before DestroyImmediate, so the spawner's entry is removed while the
            // prop object still exists.
            Forget(spawner, prop.gameObject);
            UnityEngine.Object.DestroyImmediate(prop.gameObject);
        }

        if (hidden.Count == 0)
        {
            Plugin.Log.LogInfo(string.Format("{0} Waterfalls: all {1} drop at least {2:0} m.", Tag, kept, MinDrop));
            return;
        }

        Plugin.Log.LogInfo(
            string.Format("{0} Waterfall stubs cleared: {1} of {2} - their water got stuck after a few ", Tag, hidden.Count, hidden.Count + kept)
            + "meters: " + string.Join(", ", hidden) + ".");
    }

    private static Transform PropOf(Transform at, Transform spawner)
    {
        for (Transform current = at; current != null; current = current.parent)
        {
            if (current.parent == spawner)
            {
                return current;
            }
        }

        return null;
    }

    private static float Drop(List<LavaRiver.LavaRiverFrame> frames)
    {
        if (frames == null || frames.Count < 2)
        {
            return 0f;
        }

        float low = float.MaxValue;
        float high = float.MinValue;

        foreach (LavaRiver.LavaRiverFrame point in frames)
        {
            low = Mathf.Min(low, point.position.y);
            high = Mathf.Max(high, point.position.y);
        }

        return high - low;
    }

    /// <summary>
    /// Removes the prop from the 'Dict' dictionary of the private _propSpawnData field by
    /// reflection; if either lookup fails, it returns quietly, and any exception only goes to the
    /// detail log.
    /// </summary>
    internal static void Forget(PropSpawner spawner, GameObject prop)
    {
        try
        {
            object data = SpawnData?.GetValue(spawner);
            System.Collections.IDictionary dictionary = data != null
                ? AccessTools.Property(data.GetType(), "Dict")?.GetValue(data) as System.Collections.IDictionary
                : null;

            if (dictionary == null)
            {
                return;
            }

            dictionary.Remove(prop);
        }
        catch (Exception e)
        {
            Plugin.Detail("[FinalAscent]   Spawn data of '" + spawner.name + "' not cleaned up: " + e.Message);
        }
    }
}

[HarmonyPatch(typeof(LavaRiver), "Apply")]
internal static class FinalAscentRiverMeshPatch
{
    private const string Tag = "[FinalAscent]";

    private static readonly System.Type ContainerType = System.Type.GetType("UnityEngine.Splines.SplineContainer, Unity.Splines");

    private static readonly System.Type ExtrudeType = System.Type.GetType("UnityEngine.Splines.SplineExtrude, Unity.Splines");

    private static readonly System.Reflection.FieldInfo MeshField = ExtrudeType != null ? AccessTools.Field(ExtrudeType, "m_Mesh") : null;

    private static bool _told;

    /// <summary>
    /// Returning false makes Harmony leave this patch out when the container type or the m_Mesh
    /// field cannot be found.
    /// </summary>
    private static bool Prepare()
    {
        if (ContainerType != null && MeshField != null)
        {
            return true;
        }

        Plugin.Log.LogWarning("[FinalAscent] SplineExtrude.m_Mesh not found - lava rivers applied while awake stay invisible.");
        return false;
    }

    private static void Postfix(LavaRiver __instance)
    {
        Component container = __instance.GetComponentInChildren(ContainerType);
        Component extrude = container != null ? container.GetComponent(ExtrudeType) : null;
        Mesh mesh = extrude != null ? MeshField.GetValue(extrude) as Mesh : null;

        if (mesh == null)
        {
            return;
        }

        MeshFilter filter = extrude.GetComponent<MeshFilter>();
        Mesh previous = filter != null ? filter.sharedMesh : null;

        // Nothing to do when there is no filter or it already shows the extruded mesh.
        if (filter == null || previous == mesh)
        {
            return;
        }

        filter.sharedMesh = mesh;

        // An empty mesh left on the filter is no longer referenced and is destroyed.
        if (previous != null && previous.vertexCount == 0)
        {
            UnityEngine.Object.Destroy(previous);
        }

        // _told limits the info message to the first river handled.
        if (!_told)
        {
            _told = true;
            Plugin.Log.LogInfo(Tag + " Lava river '" + __instance.name + "' applied while awake: extruded course handed to its renderer (further ones silent).");
        }
    }
}
