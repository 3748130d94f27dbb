/*
 * Sends a joining remote player the current state of the world's changed parts and reports what
 * that join cost the host. A handler on character registration stamps the local arrival time, and
 * on the master client it starts a coroutine for each remote, non-bot character. That coroutine
 * waits two seconds, runs every subsystem's catch-up toward the player's owner, then logs the
 * counts and its own run time. Two Harmony patches add the time spent in vanilla's Item and
 * Spawner join callbacks into shared per-slot totals. Each catch-up report reads those totals and
 * clears them.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// When a remote player's character registers, the host sends it the current state of
/// the world's changed parts after a short settle time.
/// </summary>
internal static class FinalAscentCatchUp
{
    private const string Tag = "[FinalAscent]";
    /// <summary>
    /// Seconds the host waits after a remote character registers before sending anything.
    /// </summary>
    private const float Settle = 2f;
    private const float FreshFor = 6f;
    /// <summary>
    /// Starts at -100 so JustArrived is false once a local character exists but has never
    /// registered; at Time.time 5, 5 - (-100) = 105, which is not below 6.
    /// </summary>
    private static float _localAt = -100f;

    internal static void Install()
    {
        // Each subscription adds one more call per registration, so a second Install would send
        // each catch-up twice.
        PlayerHandler.CharacterRegistered += Arrived;
    }

    /// <summary>
    /// True while there is no local character, or for six seconds after it registered; registered
    /// at 40, this holds at 45.9 and not at 46.
    /// </summary>
    internal static bool JustArrived => Character.localCharacter == null || Time.time - _localAt < FreshFor;

    private static void Arrived(Character who)
    {
        if (who != null && who.IsLocal)
        {
            // The arrival time is stamped before the host checks, so clients also track their own
            // arrival.
            _localAt = Time.time;
        }
        // Only the master client in a room sends, and only to a remote, non-bot character with an
        // owner; Plugin.Instance is needed to host the coroutine.
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || who == null || who.IsLocal || who.isBot ||
            who.photonView == null || who.photonView.Owner == null || Plugin.Instance == null)
        {
            return;
        }
        Plugin.Instance.StartCoroutine(Send(who));
    }

    private static IEnumerator Send(Character who)
    {
        yield return new WaitForSeconds(Settle);
        var local = Character.localCharacter;
        // Checked again after the wait, because during those two seconds the player may have left
        // or the host role may have moved.
        if (who == null || who.photonView == null || who.photonView.Owner == null || !PhotonNetwork.IsMasterClient ||
            local == null || local.refs == null || local.refs.view == null)
        {
            yield break;
        }
        var owner = who.photonView.Owner;
        long started = Stopwatch.GetTimestamp();
        try
        {
            // The sends go through the local character's PhotonView, addressed to the joining
            // owner; each call returns how many things it sent.
            int shrooms = FinalAscentBounceShrooms.CatchUp(local.refs.view, owner);
            int cacti = FinalAscentCacti.CatchUp(local.refs.view, owner);
            int plants = FinalAscentFoodGarden.CatchUp(local.refs.view, owner);
            int bombs = FinalAscentShroomBombs.CatchUp(local.refs.view, owner);
            int wisps = FinalAscentWisps.CatchUp(local.refs.view, owner);
            int crates = FinalAscentSupplyDrop.CatchUp(local.refs.view, owner);
            // This call returns no count, so it never affects the sum below or the log line.
            FinalAscentScoutWatch.CatchUp(owner);
            int grills = FinalAscentRestGrill.CatchUp(owner);
            // The summary is logged only when at least one thing was sent.
            if (shrooms + cacti + plants + bombs + wisps + crates + grills > 0)
            {
                Plugin.Log.LogInfo($"{Tag} Sent to '{owner.NickName}': {shrooms} bounce shrooms, {cacti} cacti, {plants} Food Fiesta plants, " +
                    $"{bombs} shroom bombs, {wisps} Will-o'-Wisps, {crates} supply crates, {grills} burnt-out rest grills.");
            }
        }
        catch (Exception exception)
        {
            // An exception in one subsystem skips every later call in this order, and the counts
            // are not logged.
            Plugin.Log.LogWarning("[FinalAscent] Catch-up to '" + owner.NickName + "' failed: " + exception.Message);
        }
        // Converts ticks to milliseconds, e.g. 50,000 ticks at a 10,000,000 Hz frequency gives 5.0
        // ms. This is measured even when a send failed.
        double ms = (Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency;
        // Take also clears the join timing totals, so the next report covers only the callbacks
        // after this one.
        Plugin.Log.LogInfo($"{Tag} Join cost on the host for '{owner.NickName}': catch-up sends {ms:0.0} ms; vanilla join callbacks " +
            "since the last join: " + FinalAscentJoinTiming.Take() + ".");
    }
}

/// <summary>
/// Times vanilla's join callbacks on the host, per kind, until the next report.
/// </summary>
internal static class FinalAscentJoinTiming
{
    /// <summary>
    /// Index 0 is Item and index 1 is Spawner; the patches pass these same numbers to End.
    /// </summary>
    private static readonly string[] Names = { "Item", "Spawner" };
    private static readonly long[] Total = new long[2];
    private static readonly long[] Largest = new long[2];
    private static readonly int[] Calls = new int[2];

    /// <summary>
    /// Returns 0 when nothing should be timed, and End treats 0 as "skip".
    /// </summary>
    internal static long Begin()
    {
        if (!FinalAscentThrift.TfaRun || !PhotonNetwork.IsMasterClient)
        {
            return 0L;
        }
        return Stopwatch.GetTimestamp();
    }

    internal static void End(int slot, long began)
    {
        if (began == 0L)
        {
            return;
        }
        long took = Stopwatch.GetTimestamp() - began;
        Total[slot] += took;
        Largest[slot] = Math.Max(Largest[slot], took);
        Calls[slot]++;
    }

    /// <summary>
    /// Builds text such as "Item 3 calls 1.2 ms (largest 0.8 ms), Spawner 1 calls 0.4 ms (largest
    /// 0.4 ms)".
    /// </summary>
    internal static string Take()
    {
        var text = new StringBuilder();
        double toMs = 1000d / Stopwatch.Frequency;
        for (int i = 0; i < Names.Length; i++)
        {
            text.Append(i > 0 ? ", " : "").Append(Names[i]).Append(' ').Append(Calls[i]).Append(" calls ")
                .Append((Total[i] * toMs).ToString("0.0", CultureInfo.InvariantCulture))
                .Append(" ms (largest ")
                .Append((Largest[i] * toMs).ToString("0.0", CultureInfo.InvariantCulture))
                .Append(" ms)");
            // Totals, largest values and call counts all go back to zero after being read.
            Total[i] = Largest[i] = 0L;
            Calls[i] = 0;
        }
        return text.ToString();
    }
}

/// <summary>
/// Harmony passes the value that Prefix writes to __state on to Postfix, so each call is timed from
/// its own start.
/// </summary>
[HarmonyPatch(typeof(Item), "OnPlayerEnteredRoom")]
internal static class FinalAscentJoinItemTiming
{
    private static void Prefix(out long __state)
    {
        __state = FinalAscentJoinTiming.Begin();
    }

    private static void Postfix(long __state)
    {
        FinalAscentJoinTiming.End(0, __state);
    }
}

[HarmonyPatch(typeof(Spawner), "OnPlayerEnteredRoom")]
internal static class FinalAscentJoinSpawnerTiming
{
    private static void Prefix(out long __state)
    {
        __state = FinalAscentJoinTiming.Begin();
    }

    private static void Postfix(long __state)
    {
        FinalAscentJoinTiming.End(1, __state);
    }
}
