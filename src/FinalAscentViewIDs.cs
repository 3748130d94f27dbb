using System;
using System.Collections.Generic;
using System.Text;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent;

/// <summary>
/// View IDs ("Rufnummern") for the Photon views the map build copies. A copy arrives with its
/// scene view ID cleared, so it would not talk to the same object on the other clients. Once
/// the map is wired, every such view gets a number from its place in the hierarchy: the views
/// are ordered by path and numbered after the highest scene ID the scene already uses. Every
/// client builds the same map from the same seed, so every client hands out the same numbers.
/// </summary>
internal static class FinalAscentViewIDs
{
    private const string Tag = "[FinalAscent]";

    /// <summary>Scene views belong to nobody: their IDs stay below Photon's per-owner block.</summary>
    internal const int Ceiling = 999;

    /// <summary>The views numbered by the last Assign, by ID.</summary>
    internal static readonly Dictionary<int, PhotonView> Assigned = new Dictionary<int, PhotonView>();

    private static bool _installed;

    /// <summary>Forgets the numbers of the last map whenever a scene loads.</summary>
    internal static void Install()
    {
        if (_installed) return;
        _installed = true;
        SceneManager.sceneLoaded += (scene, mode) => Assigned.Clear();
    }

    /// <summary>
    /// Gives every copied view without an ID its number. Views that carry a scene ID or were
    /// created at run time are left alone.
    /// </summary>
    internal static void Assign()
    {
        var views = new List<KeyValuePair<string, PhotonView>>();
        int highest = 0;
        foreach (PhotonView view in UnityEngine.Object.FindObjectsByType<PhotonView>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (view == null || view.isRuntimeInstantiated) continue;
            if (view.sceneViewId > highest && view.sceneViewId <= Ceiling) highest = view.sceneViewId;
            if (view.ViewID != 0 || view.sceneViewId != 0) continue;
            views.Add(new KeyValuePair<string, PhotonView>(PathKey(view.transform), view));
        }
        // The path order is the same on every client; FindObjectsByType's order is not.
        views.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));

        int next = highest + 1;
        int over = 0;
        foreach (KeyValuePair<string, PhotonView> one in views)
        {
            int id = next++;
            if (id > Ceiling) over++;
            one.Value.sceneViewId = id;
            one.Value.ViewID = id;
            Assigned[id] = one.Value;
        }
        Plugin.Log.LogInfo($"{Tag} View IDs: {views.Count} copied views numbered from {highest + 1}.");
        if (over > 0)
        {
            Plugin.Log.LogWarning($"{Tag} View IDs: {over} numbers lie past {Ceiling} and may meet a player's own views.");
        }
    }

    /// <summary>
    /// A transform's place as one line, "Scene/Root/Child/…". A name that several siblings
    /// share carries its rank among them ("Rock#2"), so two copies never share a key.
    /// </summary>
    internal static string PathKey(Transform t)
    {
        if (t == null) return "";
        var parts = new List<string>();
        for (Transform at = t; at != null; at = at.parent)
        {
            parts.Add(Step(at));
        }
        parts.Reverse();
        var sb = new StringBuilder(t.gameObject.scene.name ?? "");
        foreach (string part in parts)
        {
            sb.Append('/').Append(part);
        }
        return sb.ToString();
    }

    private static string Step(Transform at)
    {
        string name = at.name ?? "";
        Transform parent = at.parent;
        if (parent == null) return name;
        int rank = 0;
        int same = 0;
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform sibling = parent.GetChild(i);
            if (sibling.name != name) continue;
            if (sibling == at) rank = same;
            same++;
        }
        return same > 1 ? name + "#" + rank : name;
    }

    /// <summary>
    /// Drops the numbers whose views are gone - destroyed with their object or left behind by a
    /// client that went away - and says how many. The reason goes into the log.
    /// </summary>
    internal static int SweepDead(string why)
    {
        var dead = new List<int>();
        foreach (KeyValuePair<int, PhotonView> one in Assigned)
        {
            if (one.Value == null || one.Value.ViewID != one.Key) dead.Add(one.Key);
        }
        foreach (int id in dead)
        {
            Assigned.Remove(id);
        }
        if (dead.Count > 0)
        {
            Plugin.Detail($"{Tag} View IDs: {dead.Count} dead numbers swept ({why}).");
        }
        return dead.Count;
    }
}
