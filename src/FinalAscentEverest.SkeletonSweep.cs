using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// When the Everest mod is installed, its skeleton objects are placed for the
/// game's own maps and are only in the way here, so they are removed once they
/// appear. Its death reports are also held back while Final Ascent is running.
/// </summary>
internal static class FinalAscentEverest
{
    /// <summary>
    /// Prefixed to every log line from this class, so its messages can be told apart in the shared
    /// log.
    /// </summary>
    private const string Tag = "[FinalAscent]";

    private static readonly string[] Theirs = { "Skeleton Manager", "Skeleton UI Controller" };

    private const float Watch = 30f;
    private const float Beat = 0.5f;   // the look interval for the first seconds
    private const float Settle = 6f;
    private const float SlowBeat = 2f; // the look interval after that

    /// <summary>
    /// Set on the first StepAside call, so the type lookup runs once per session however many runs
    /// start.
    /// </summary>
    private static bool _looked;
    private static bool _there;

    private static bool _told;

    private static void LookOnce()
    {
        if (_looked) return;
        _looked = true;
        // Found by type name alone, so nothing in this mod has to reference Everest at compile
        // time.
        _there = FinalAscentModProbe.Find("Everest.Core.SkeletonManager") != null;
        Plugin.Log.LogInfo(_there
            ? $"{Tag} Everest found - its skeletons stay out of Final Ascent."
            : $"{Tag} No Everest installed - nothing to set aside.");
    }

    internal static void StepAside()
    {
        LookOnce();
        // The sweep needs a live MonoBehaviour to run on; without Everest, or before the plugin
        // exists, nothing is started.
        if (!_there || !Plugin.Instance) return;
        Plugin.Instance.StartCoroutine(Sweep());
    }

    private static IEnumerator Sweep()
    {
        // One flag per name in Theirs, so an object already destroyed is not searched for again on
        // later beats.
        bool[] removed = new bool[Theirs.Length];
        float waited = 0f;
        // Watching stops after about 30 seconds, even if some object never turns up.
        while (waited < Watch)
        {
            if (Clear(removed)) yield break;
            // Half-second looks for the first 6 seconds, then every 2 seconds: 12 quick looks,
            // then 12 slow ones, up to 30.
            float beat = waited < Settle ? Beat : SlowBeat;
            waited += beat;
            yield return new WaitForSeconds(beat);
        }
    }

    /// <summary>True once every named object has been found and destroyed.</summary>
    private static bool Clear(bool[] removed)
    {
        bool all = true;
        for (int i = 0; i < Theirs.Length; i++)
        {
            if (removed[i]) continue;
            GameObject found = GameObject.Find(Theirs[i]);
            if (!found) { all = false; continue; } // not built yet
            removed[i] = true;
            UnityEngine.Object.Destroy(found);
            // Only the first removal is logged, even across several runs.
            if (!_told)
            {
                _told = true;
                Plugin.Log.LogInfo(
                    $"{Tag} Everest set aside: '{Theirs[i]}' removed. Its skeletons are placed at world coordinates of a baked map - here they would only be in the way.");
            }
        }
        return all;
    }

    /// <summary>
    /// Patches Everest's death report so that it is skipped while Final Ascent
    /// is running; outside a run it goes through untouched.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        // Without Everest's client type, nothing is patched and its reports are never touched.
        if (FinalAscentModProbe.Find("Everest.Api.EverestClient") == null) return;
        var submit = AccessTools.Method("Everest.Api.EverestClient:SubmitDeathAsync");
        if (submit == null) return;
        // A failed patch is logged and skipped, so the rest of the mod still loads.
        try { harmony.Patch(submit, prefix: new HarmonyMethod(typeof(Mute), "Prefix")); }
        catch (Exception ex) { Plugin.Log.LogWarning($"{Tag} Everest: report block not applied - {ex.Message}"); }
    }

    internal static class Mute
    {
        private static bool Prefix()
        {
            // Returning false skips Everest's method; true lets it run as normal.
            if (!FinalAscentPlace.InRun()) return true;
            Plugin.Log.LogInfo($"{Tag} Everest: death spot not reported - this mountain is runtime-built.");
            return false;
        }
    }
}
