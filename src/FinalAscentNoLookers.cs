using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// After the build, the copies of the map's pieces may carry cameras and audio listeners of
/// their originals: extra eyes that render the map again and extra ears that fight the
/// player's. Every one inside the mod's copies is switched off.
/// </summary>
internal static class FinalAscentNoLookers
{
    private const string Tag = "[FinalAscent]";

    internal static void SilenceAll()
    {
        int eyes = 0;
        int ears = 0;
        foreach (Camera camera in Object.FindObjectsByType<Camera>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (camera == null || !camera.enabled || camera == Camera.main || !InCopy(camera.transform)) continue;
            camera.enabled = false;
            eyes++;
        }
        foreach (AudioListener ear in Object.FindObjectsByType<AudioListener>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (ear == null || !ear.enabled || !InCopy(ear.transform)) continue;
            ear.enabled = false;
            ears++;
        }
        Plugin.Log.LogInfo($"{Tag} Lookers: {eyes} camera(s) and {ears} audio listener(s) in copies switched off.");
    }

    /// <summary>True when the transform belongs to one of the mod's copies: a branded name on the way up, or a root of the mod's own.</summary>
    internal static bool InCopy(Transform t)
    {
        for (Transform at = t; at != null; at = at.parent)
        {
            string name = at.name ?? "";
            if (FinalAscentNames.Plain(name) != name) return true;
            if (at.parent == null && (name.StartsWith("FA_", System.StringComparison.Ordinal) || name.StartsWith("TFA_", System.StringComparison.Ordinal))) return true;
        }
        return false;
    }
}
