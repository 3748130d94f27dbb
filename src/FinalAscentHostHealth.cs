using System.Collections;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// After this client became host: sweeps dead view IDs for a while and logs how the host is coping,
/// so that an overloaded host can be told apart from load caused by this mod.
/// </summary>
internal static class FinalAscentHostHealth
{
    private const string Tag = "[FinalAscent]";
    private const float SweepEvery = 10f;
    /// <summary>
    /// The watch runs at most 600 s, that is about 60 sweeps at 10 s each, and ends early once this
    /// client is no longer host.
    /// </summary>
    private const float SweepFor = 600f;

    private static Coroutine _running;

    internal static void Begin()
    {
        if (Plugin.Instance == null)
        {
            return;
        }
        // A second call replaces the first watch.
        if (_running != null)
        {
            Plugin.Instance.StopCoroutine(_running);
        }
        _running = Plugin.Instance.StartCoroutine(Watch());
    }

    private static IEnumerator Watch()
    {
        float start = Time.unscaledTime;
        int report = 0; // readings for the log at 30 s, 1.5 min and 3 min
        int frames = Time.frameCount;
        float since = start;
        while (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && Time.unscaledTime - start < SweepFor)
        {
            yield return new WaitForSecondsRealtime(SweepEvery);
            FinalAscentViewIDs.SweepDead("after host switch");
            float age = Time.unscaledTime - start;
            // At most one report per sweep. Because sweeps fall every 10 s, a report is due at the
            // first sweep at or past 30, 90 and 180 s.
            if (report < ReportAt.Length && age >= ReportAt[report])
            {
                // The fps is the average since the last report, not since the last sweep. The 0.01
                // floor keeps the division away from zero.
                float fps = (Time.frameCount - frames) / Mathf.Max(0.01f, Time.unscaledTime - since);
                frames = Time.frameCount;
                since = Time.unscaledTime;
                Report(age, fps);
                report++;
            }
        }
        // Cleared only when the loop ends by itself; Begin stops a running watch before it starts
        // a new one.
        _running = null;
    }

    /// <summary>What the host is now actually doing: the views and items he answers for, and the scoutmasters present.</summary>
    private static void Report(float age, float fps)
    {
        int views = 0;
        foreach (PhotonView view in PhotonNetwork.PhotonViewCollection)
        {
            if (view != null && view.IsMine && view.isActiveAndEnabled)
            {
                views++;
            }
        }
        int ownItems = 0, awake = 0;
        foreach (Item item in Item.ALL_ITEMS)
        {
            if (item == null || item.photonView == null || !item.photonView.IsMine)
            {
                continue;
            }
            ownItems++;
            if (item.rig != null && !item.rig.isKinematic && !item.rig.IsSleeping())
            {
                awake++;
            }
        }
        int scoutmasters = 0;
        foreach (Character person in Character.AllCharacters)
        {
            if (person != null && person.data != null && person.data.isScoutmaster)
            {
                scoutmasters++;
            }
        }
        Plugin.Log.LogInfo($"{Tag} Host for {age:0} s: {fps:0} fps, {views} own active views, {ownItems} own items "
            + $"({awake} awake), {scoutmasters} scoutmasters.");
    }

    private static readonly float[] ReportAt = { 30f, 90f, 180f };
}
