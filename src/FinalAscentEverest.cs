using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

// === TrueFinalAscent: Everest's skeletons stay out of the Final Ascent ===
// Everest places its skeletons at world coordinates of a baked map of the original mountain; on this mountain they would only be in the way.
// Its "Skeleton Manager" and "Skeleton UI Controller" are removed from the scene, and its death reports are not sent during a run.
internal static class FinalAscentEverest
{
    private const string Tag = "[FinalAscent]";
    private const float Watch = 30f;     // how long the sweep looks for Everest's objects
    private const float Beat = 0.5f;     // the sweep's pace at first ...
    private const float Settle = 6f;     // ... up to this point ...
    private const float SlowBeat = 2f;   // ... and after it

    /// <summary>
    /// _looked keeps the assembly scan and its log message to once per session.
    /// </summary>
    private static bool _looked, _there, _told;

    private static void LookOnce()
    {
        if (_looked) return;
        _looked = true;
        _there = FinalAscentModProbe.Find("Everest.Core.SkeletonManager") != null;
        Plugin.Log.LogInfo(_there
            ? Tag + " Everest found - its skeletons stay out of Final Ascent."
            : Tag + " No Everest installed - nothing to set aside.");
    }

    // Everest's scene objects may show up late, so a short sweep clears them when they arrive.
    internal static void StepAside()
    {
        LookOnce();
        if (!_there || Plugin.Instance == null) return;
        // Each call starts its own sweep with fresh flags.
        Plugin.Instance.StartCoroutine(Sweep());
    }

    private static readonly string[] Theirs = { "Skeleton Manager", "Skeleton UI Controller" };
    private static IEnumerator Sweep()
    {
        bool[] removed = new bool[Theirs.Length];
        float waited = 0f;
        // Checks at 0, 0.5 … 5.5 s, then at 6, 8 … 28 s: 24 checks at most. The sweep stops early
        // once both objects are gone.
        while (waited < Watch) { if (Clear(removed)) yield break; float step = waited < Settle ? Beat : SlowBeat; waited += step; yield return new WaitForSeconds(step); }
    }

    private static bool Clear(bool[] removed)
    {
        bool all = true;
        for (int i = 0; i < Theirs.Length; i++)
        {
            if (removed[i]) continue;
            // GameObject.Find sees only active objects, so an inactive one is looked for again on
            // the next beat.
            GameObject found = GameObject.Find(Theirs[i]);
            if (found == null) { all = false; continue; }
            // Marked at once so later beats skip it while the deferred destroy is pending.
            removed[i] = true;
            UnityEngine.Object.Destroy(found); // deferred, at the end of the frame
            if (!_told) { _told = true; Plugin.Log.LogInfo(Tag + " Everest set aside: '" + Theirs[i] + "' removed. Its skeletons are placed at world coordinates of a baked map - here they would only be in the way."); }
        }
        return all;
    }

    // A death in a Final Ascent run is not reported: its spot would belong to no map Everest knows.
    internal static class Mute
    {
        static bool Prefix()
        {
            // Outside a run the original is allowed to run. Returning false skips SubmitDeathAsync
            // entirely.
            if (!FinalAscentPlace.InRun()) return true;
            Plugin.Log.LogInfo(Tag + " Everest: death spot not reported - this mountain is runtime-built.");
            return false;
        }
    }

    internal static void Install(Harmony harmony)
    {
        // The type is checked first, so the method lookup is not attempted without Everest.
        MethodInfo post = FinalAscentModProbe.Find("Everest.Api.EverestClient") != null ? AccessTools.Method("Everest.Api.EverestClient:SubmitDeathAsync") : null;
        if (post == null) return;
        try { harmony.Patch(post, prefix: new HarmonyMethod(typeof(Mute), "Prefix")); }
        catch (Exception e) { Plugin.Log.LogWarning(Tag + " Everest: report block not applied - " + e.Message); }
    }
}
