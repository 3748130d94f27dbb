using System;
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using Photon.Realtime;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

// Once the local climber has spawned, the start camp turns it to face the way.
[HarmonyPatch(typeof(CharacterSpawner), nameof(CharacterSpawner.SpawnMyPlayerCharacter))]
internal static class FinalAscentStartLook
{
    private const string Tag = "[FinalAscent]";

    /// <summary>
    /// Low priority lets other postfixes on the spawn run first, so the turn comes last.
    /// </summary>
    [HarmonyPriority(Priority.Low)]
    private static void Postfix(CharacterSpawner.SpawnFlavor spawnFlavor, Character __result)
    {
        try { FinalAscentStartCamp.FaceTheWay(spawnFlavor, __result); }
        catch (Exception e) { Plugin.Log.LogWarning($"{Tag} Spawn look: {e.Message}"); }
    }
}

// Guard on EruptionSpawner.Update: the master holds every eruption through the start's warm-up, and a spawner stretched over a
// range erupts window by window, only where a player is near.
[HarmonyPatch]
internal static class FinalAscentStartEruptions
{
    private const string Tag = "[FinalAscent]";
    private sealed class Span
    {
        internal float Front;
        internal float Length;
        internal float[] Counters;
        internal PhotonView View;
    }

    private static readonly Dictionary<EruptionSpawner, Span> Spans = new();
    private static readonly Dictionary<EruptionSpawner, Vector3> Quiet = new();
    internal const float WindowPitch = 280f;
    private const float SideReach = 155f;
    // How far in front of and behind a window a player keeps that window's counter running.
    private const float GateFront = 116.5f;
    private const float GateBack = 196.7f;
    private static bool _holding;
    private static float _held;

    private static System.Reflection.MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(EruptionSpawner), "Update");
    }

    private static bool Prepare()
    {
        bool found = TargetMethod() != null;
        Plugin.Log.LogInfo($"{Tag} Start guard: EruptionSpawner.Update {(found ? "patched." : "not found - vanilla.")}");
        return found;
    }

    // false skips the original Update
    private static bool Prefix(EruptionSpawner __instance)
    {
        try
        {
            if (Hold(__instance)) return false;
            if (Spans.Count > 0 && Spans.TryGetValue(__instance, out Span span)
                && Erupt(__instance, span)) return false;
        }
        catch (Exception e) { Plugin.Log.LogWarning($"{Tag} Start guard: {e.Message}"); }
        return true;
    }

    // A disc (x and z offset from the spawner, radius in z) that this spawner's eruptions are pushed out of.
    internal static void Hush(EruptionSpawner spawner, Vector3 disc)
    {
        if (spawner != null && disc.z > 0f) Quiet[spawner] = disc;
    }

    // A spot outside the disc stays; one inside it is moved sideways past the disc's edge.
    private static Vector3 Aside(Vector3 spot, Vector3 at, Vector3 disc)
    {
        // disc.y is the z offset; disc.z is the radius.
        float x = spot.x - (at.x + disc.x), z = spot.z - (at.z + disc.y);
        if (x * x + z * z >= disc.z * disc.z) return spot;
        // Only x moves, to the edge on the side the spot already lay on; z stays.
        return new Vector3(at.x + disc.x + (x >= 0f ? disc.z : -disc.z), spot.y, spot.z);
    }

    /// <summary>
    /// At least one window; a 700 long range gives round(2.5) = 2 windows, each 350 long.
    /// </summary>
    internal static int WindowsOf(float length) => Math.Max(1, Mathf.RoundToInt(length / WindowPitch));

    // Splits the range from front to back into windows of about one pitch, each with its own counter. Dead spawners and this
    // spawner's quiet disc are dropped.
    internal static int Stretch(EruptionSpawner spawner, float front, float back)
    {
        // The negated test also turns a NaN range away.
        if (spawner == null || !(back > front)) return 0;
        var gone = new List<EruptionSpawner>();
        foreach (EruptionSpawner old in Spans.Keys) if (old == null) gone.Add(old);
        foreach (EruptionSpawner old in gone) Spans.Remove(old);
        gone.Clear();
        foreach (EruptionSpawner old in Quiet.Keys) if (old == null || old == spawner) gone.Add(old);
        foreach (EruptionSpawner old in gone) Quiet.Remove(old);

        int windows = WindowsOf(back - front);
        var counters = new float[windows];
        for (int i = 0; i < windows; i++) counters[i] = WindowCycle;
        Spans[spawner] = new Span { Front = front, Length = (back - front) / windows, Counters = counters };
        return windows;
    }

    // Starting counter of every window.
    private const float WindowCycle = 10f;

    // On the master, counts down each window with a player near and sends an eruption when it runs out.
    private static bool Erupt(EruptionSpawner spawner, Span span)
    {
        if (!PhotonNetwork.IsMasterClient) return true;
        if (span.View == null)
        {
            span.View = spawner.GetComponent<PhotonView>();
            // Returning false would skip the vanilla Update; Prefix only checks for true to fall
            // through to it.
            if (span.View == null) return false; // retried next frame; meanwhile the vanilla Update runs
        }
        Vector3 at = spawner.transform.position;
        for (int i = 0; i < span.Counters.Length; i++)
        {
            float front = at.z + span.Front + i * span.Length, back = front + span.Length;
            // The gate reaches 116.5 before a window's front and 196.7 past its back along z.
            if (!AnyoneBetween(front - GateFront, back + GateBack)) continue;
            span.Counters[i] -= Time.deltaTime;
            if (span.Counters[i] >= 0f) continue;
            // The counter restarts between -5 and 15, scaled by window length over pitch, so
            // longer windows erupt less often.
            span.Counters[i] = UnityEngine.Random.Range(-5f, 2f * WindowCycle - 5f) * span.Length / WindowPitch;
            var spot = new Vector3(at.x + UnityEngine.Random.Range(-SideReach, SideReach), at.y, UnityEngine.Random.Range(front, back));
            if (Quiet.Count > 0 && Quiet.TryGetValue(spawner, out Vector3 disc))
                spot = Aside(spot, at, disc);
            span.View.RPC("RPCA_SpawnEruption", RpcTarget.All, spot);
        }
        return true;
    }

    // During the start's warm-up the master holds every eruption; the time players spent in range is logged once on release.
    private static bool Hold(EruptionSpawner spawner)
    {
        string cycle = PhotonNetwork.IsMasterClient && FinalAscent.Active && FinalAscentStartCamp.Active
                       && FinalAscentRoom.Stage <= 0 && FinalAscentApocalypse.Active
            ? FinalAscentWeatherCycle.PhaseName : "";
        // Any other phase, including the empty string off the master or outside the start,
        // releases the hold.
        if (cycle == "idle" || cycle == "warmup")
        {
            _holding = true;
            // Time players spend between the spawner's first two children during the hold.
            Transform t = spawner.transform;
            // This only measures time; the hold is the same either way.
            if (t.childCount >= 2 && AnyoneBetween(t.GetChild(0).position.z, t.GetChild(1).position.z)) _held += Time.deltaTime;
            return true;
        }
        if (_holding)
        {
            _holding = false;
            Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                "{0} Start guard: Caldera eruptions held during the warm-up ({1:F0} s with players in range), released at {2}.", Tag, _held,
                cycle.Length > 0 ? "phase " + cycle : "the end of the start stage"));
            _held = 0f;
        }
        return false;
    }

    private static bool AnyoneBetween(float low, float high)
    {
        foreach (Character hiker in Character.AllCharacters)
            if (hiker != null && !hiker.isBot && hiker.Center.z >= low && hiker.Center.z <= high) return true;
        return false;
    }
}
