namespace TrueFinalAscent;

// ============================================================================
//  REST PAUSE — THE RISING GROUPS
//
//  Rising fields are re-measured on every start, assigned to the
//  segment of the chain slot they belong to, and sped up by the rise
//  band while the climbers are far above them.
// ============================================================================

using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

/// <summary>
/// Re-measures every rising field in the scene.
/// </summary>
internal static class FinalAscentRises
{
    private const string Tag = "[FinalAscent]";

    /// <summary>
    /// Resets each field's start height to where its lava stands now,
    /// switches off fields hidden under a single block or outside the
    /// chain, gives chain fields their slot's segment and measures
    /// their rise band.
    /// </summary>
    internal static void Recalibrate()
    {
        // Inactive fields are included, so disabled hazards are re-measured too.
        var fields = Object.FindObjectsByType<LavaRising>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        // Bands and pause state are dropped before the scan, even when the scene has no rising
        // field, so nothing from an earlier scene lingers.
        FinalAscentRiseBand.Forget();
        FinalAscentRestPause.Forget();
        if (fields.Length == 0)
        {
            Plugin.Log.LogInfo($"{Tag} No rising hazards in the scene.");
            return;
        }

        foreach (var field in fields)
        {
            if (field == null || field.lava == null) continue;

            // The old start height is read only for the log below, which reports it when it
            // differed from the live height by more than 1.
            float depth = (float?)AccessTools.Field(typeof(LavaRising), "startHeight")
                                             ?.GetValue(field) ?? 0f;
            float live = field.lava.transform.position.y;
            AccessTools.Field(typeof(LavaRising), "startHeight")?.SetValue(field, live);

            // Hidden fields are switched off before any segment is assigned, so they never get a
            // band either.
            if (FinalAscentBuilder.ChainBuild && FinalAscentSolo.UnderHidden(field.transform))
            {
                field.enabled = false;
                Plugin.Log.LogInfo($"{Tag} {field.risingFieldType} '{field.name}': hidden with a single block - off.");
                continue;
            }

            // In a chain build every non-Nadir field is given its slot's segment, and a Nadir
            // field only when this holds it. Other Nadir fields keep theirs.
            bool conservationScrap = FinalAscentNadirBlock.Holds(field.transform);

            // A field outside the chain belongs to no stage and switches off.
            if (FinalAscentBuilder.ChainBuild
                && (field.risingFieldType != LavaRising.RisingFieldType.Nadir || conservationScrap))
            {
                var slot = OwnerOf(field);
                // A field with no owning slot is disabled and skips the band measurement.
                if (slot == null)
                {
                    field.enabled = false;
                    Plugin.Log.LogInfo($"{Tag} {field.risingFieldType} '{field.name}': block not in the chain - off.");
                    continue;
                }
                var wasSegment = field.requiredSegment;
                field.requiredSegment = (Segment)slot.SegmentIndex;
                Plugin.Log.LogInfo(
                    $"{Tag} {field.risingFieldType} '{field.name}' belongs to {slot.Kind} slot {slot.Ordinal + 1}: " +
                    $"required segment {(int)wasSegment} -> {(int)field.requiredSegment} (its group).");
            }

            // The live height is measured as the start, after the segment is set. Outside a chain
            // build Measure records nothing.
            FinalAscentRiseBand.Measure(field, live);

            float top = field.topTransform != null ? field.topTransform.position.y : float.NaN;
            string immediate = field.heightMinimumTransform != null
                ? $"from y={field.heightMinimumTransform.position.y:F0}"
                : "immediately (no height threshold)";
            Plugin.Detail(
                $"{Tag}   {field.risingFieldType} '{field.name}' in stage {field.requiredSegment}: " +
                $"travels from {live:F0} to {top:F0} in {field.travelTime:F0}s, " +
                $"lead time {field.initialWaitTime:F0}s, triggers {immediate}" +
                (Mathf.Abs(depth - live) > 1f
                    ? $" - start height was {depth:F0}, re-measured."
                    : "."));
        }
    }

    /// <summary>
    /// The chain slot a hazard belongs to: the slot whose terrain it sits
    /// under, else the slot of the matching kind whose root holds it.
    /// </summary>
    private static FinalAscentStage? OwnerOf(LavaRising field)
    {
        // Terrain is checked across every slot before any root, so a field under one slot's
        // terrain wins over another slot's root.
        foreach (var slot in FinalAscentSegments.AllStages())
        {
            if (slot.Terrain != null && field.transform.IsChildOf(slot.Terrain.transform))
                return slot;
        }
        // LavaStub maps to Kiln, Nadir to Nadir, and every other type to Gloom.
        var target = field.risingFieldType == LavaRising.RisingFieldType.LavaStub
            ? ChainKind.Kiln
            : field.risingFieldType == LavaRising.RisingFieldType.Nadir
                ? ChainKind.Nadir
                : ChainKind.Gloom;
        foreach (var slot in FinalAscentSegments.AllStages())
        {
            if (slot.Kind == target && slot.Root != null && field.transform.IsChildOf(slot.Root.transform))
                return slot;
        }
        return null;
    }
}

/// <summary>
/// Speeds up a banded rising field while the lowest living climber is
/// far above its surface. The host decides the pace in steps and
/// shares them through a room property; the others apply what the
/// room states.
/// </summary>
[HarmonyPatch(typeof(LavaRising), "Update")]
internal static class FinalAscentRiseBand
{
    private const string Tag = "[FinalAscent]";

    // The room property holding the host's steps, as view ID / step pairs.
    internal const string RoomKey = "FArb";
    // How far the climbers sit over the surface when the climb is
    // vanilla / how far when it is at the band's cap, and the
    // quantized levels over that distance.
    internal const float Near = 80f;
    internal const float Far = 400f;
    /// <summary>
    /// With 20 steps, each step is 5% of the share; at a cap of 3 a step adds 0.1 to the factor.
    /// </summary>
    internal const int   Steps = 20;
    /// <summary>
    /// Pull takes the share from 0 to 1 in 30 s; Brake takes it back in 8 s, so the pace drops
    /// faster than it rises.
    /// </summary>
    internal const float Pull = 1f / 30f;      // share per second, on
    internal const float Brake = 1f / 8f;      // share per second, off
    /// <summary>
    /// The target is recomputed every 0.5 s, while the easing still runs every frame.
    /// </summary>
    private const float Measuring = 0.5f;      // the gap's cadence, seconds
    /// <summary>
    /// The cadence is shared by all fields, since each write carries every field's step.
    /// </summary>
    private const float Publishing = 1f;       // the room write's cadence
    private const float SyncBanded = 5f;       // a banded field's resync threshold, seconds

    /// <summary>
    /// How much faster a rise of <c>way</c> metres must run to take the
    /// time of <c>way - dH</c>; 1 when there is nothing to make up.
    /// </summary>
    internal static float MaxOf(float way, float dH)
    {
        // Guards the division: with nothing to make up, or a remaining way of 1 or less, the
        // factor is 1. Example: 1775.4 m with 1460 m grown gives 1775.4 / 315.4 ≈ 5.63.
        if (dH <= 0f || way - dH <= 1f) return 1f;
        return way / (way - dH);
    }

    /// <summary>The wanted share for a gap: 0 up to Near, 1 from Far, smooth between.</summary>
    internal static float Target(float gap)
    {
        // Smoothstep over 80..400. A gap of 240 gives t = 0.5 and a share of 0.5; a gap of 160
        // gives 0.156.
        float t = Mathf.Clamp01((gap - Near) / (Far - Near));
        return t * t * (3f - 2f * t);
    }

    /// <summary>Moves the share towards its target, pulling up slowly and braking fast.</summary>
    internal static float Ease(float share, float target, float dt) =>
        Mathf.MoveTowards(share, target, (target > share ? Pull : Brake) * dt);

    /// <summary>
    /// 0.0245 × 20 = 0.49, which rounds to 0; shares above 1 clamp to 20.
    /// </summary>
    internal static int Quantize(float share) =>
        Mathf.Clamp(Mathf.RoundToInt(share * Steps), 0, Steps);

    /// <summary>The speed factor at a step: vanilla at 0, the cap at full.</summary>
    internal static float Factor(int steps, float max) =>
        1f + (max - 1f) * Mathf.Clamp(steps, 0, Steps) / (float)Steps;

    /// <summary>
    /// Only fields with an entry here are banded; Measure fills it.
    /// </summary>
    private static readonly Dictionary<LavaRising, float> Max = new();
    // The eased share and its target, per field.
    private static readonly Dictionary<LavaRising, float> Shares = new();
    private static readonly Dictionary<LavaRising, float> Targets = new();
    /// <summary>
    /// The time at which each field's target is next re-measured.
    /// </summary>
    private static readonly Dictionary<LavaRising, float> Due = new();

    // The host's decision, keyed by the field's view ID. The room
    // write is rate-limited to one a second.
    private static readonly Dictionary<int, int> Sent = new();
    /// <summary>
    /// Starts far in the past, so the first step change is published at once.
    /// </summary>
    private static float _publishedAt = -10f;

    /// <summary>
    /// The measure/curve/quantize arithmetic, one SelfTest line per check.
    /// </summary>
    internal static List<string> SelfTest()
    {
        var lines = new List<string>();
        void Check(string what, bool ok) => lines.Add((ok ? "ok   " : "FAIL ") + what);
        // 6754.5 s / 5.63 ≈ 1200 s, so a full band covers the stretch in vanilla time.
        float cap = MaxOf(1775.4f, 1460f);
        Check("rise band cap is the dome stretch (K*500 lava 1200 s -> 6754.5 s, full band fills it in vanilla time)",
              Mathf.Abs(6754.5f / cap - 1200f) < 1f
              && MaxOf(315.4f, 0f) == 1f && MaxOf(0.5f, 10f) == 1f);
        bool curveOk = Target(Near) == 0f && Target(0f) == 0f && Target(Far) == 1f && Target(1200f) == 1f;
        float last = 0f;
        for (float gap = Near; gap <= Far; gap += 1f)
        {
            float t = Target(gap);
            curveOk &= t >= last && t >= 0f && t <= 1f;
            last = t;
        }
        Check("rise band target 0 near the climbers, 1 far, monotone", curveOk);
        Check("rise band factor: vanilla at 0 steps, cap at full, 1 for an unscaled cap",
              Factor(0, cap) == 1f && Mathf.Abs(Factor(Steps, cap) - cap) < 0.0001f
              && Factor(Steps, 1f) == 1f && Factor(10, 3f) == 2f);
        float rose = 0f;
        // 300 frames of 0.1 s at Pull is 30 s, enough to reach 1; 80 frames at Brake is 8 s back
        // to 0.
        for (int i = 0; i < 300; i++) rose = Ease(rose, 1f, 0.1f);
        float down = rose;
        for (int i = 0; i < 80; i++) down = Ease(down, 0f, 0.1f);
        Check("rise band pulls over 30 s, brakes over 8 s, quantized into 20 steps",
              Quantize(rose) == Steps && Quantize(down) == 0 && Quantize(0.0245f) == 0 && Quantize(1.2f) == Steps);
        return lines;
    }

    // The room's copy of the host's steps, read at most once a frame.
    private static readonly Dictionary<int, int> Room = new();
    private static int _readFrame = -1;

    private static void ReadRoom()
    {
        // Later calls in the same frame reuse the parsed table.
        if (_readFrame == Time.frameCount) return;
        _readFrame = Time.frameCount;
        // Cleared before parsing, so being out of a room or a removed property reads as no steps.
        Room.Clear();
        // Only an int[] is accepted. A trailing odd element is ignored, and a repeated view ID
        // keeps its last step.
        if (PhotonNetwork.InRoom
            && PhotonNetwork.CurrentRoom.CustomProperties != null
            && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out var value)
            && value is int[] pairs)
            for (int i = 0; i + 1 < pairs.Length; i += 2)
                Room[pairs[i]] = pairs[i + 1];
    }

    private static readonly Dictionary<LavaRising, int> Logged = new();

    private static bool _wasHost;

    /// <summary>Drops every band and, on the host, the room property.</summary>
    internal static void Forget()
    {
        Max.Clear();
        Shares.Clear();
        Targets.Clear();
        Due.Clear();
        Sent.Clear();
        Room.Clear();
        _readFrame = -1;
        Logged.Clear();
        // Clearing _wasHost makes the next host frame reset its steering state.
        _wasHost = false;
        // Only the master client removes the room property; a null value deletes the key.
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient
            && PhotonNetwork.CurrentRoom.CustomProperties != null
            && PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey(RoomKey))
        {
            var room = PhotonNetwork.CurrentRoom;
            var hashtable = new ExitGames.Client.Photon.Hashtable();
            hashtable.Add(RoomKey, null);
            room.SetCustomProperties(hashtable, null, null);
        }
    }

    /// <summary>
    /// Records a field's band cap: the lift its chain instance grew,
    /// made up over the field's whole travel. Fields of an instance
    /// that did not grow past its first band get none.
    /// </summary>
    internal static void Measure(LavaRising field, float start)
    {
        // Nadir fields and non-chain builds never get a band.
        if (!FinalAscentBuilder.ChainBuild || field.topTransform == null
            || field.risingFieldType == LavaRising.RisingFieldType.Nadir) return;
        // LavaStub fields look for a Kiln instance, and every other type looks for a Citadel one.
        var slot = field.risingFieldType == LavaRising.RisingFieldType.LavaStub ? ChainKind.Kiln : ChainKind.Citadel;
        ChainInstance? owner = null;
        foreach (var candidate in FinalAscentChain.Instances)
        {
            if (candidate.Kind == slot && candidate.Root != null && candidate.Grow.y > 0f
                && field.transform.IsChildOf(candidate.Root.transform))
            { owner = candidate; break; }
        }
        if (owner == null) return;
        float lift = owner.Grow.y;
        var bands = FinalAscentGrow.Of(slot).Bands;
        float top = field.topTransform.position.y;
        // No band is set when the top, less the lift, sits no higher over the root than the first
        // band.
        if (bands == null || bands.Length == 0 || top - lift - owner.Root.transform.position.y <= bands[0])
            return;
        float way = MaxOf(top - start, lift);
        // A factor of 1.001 or less is not worth banding.
        if (way <= 1.001f) return;
        var view = field.photonView;
        // A view ID of 0 cannot be keyed in the room, so such a field gets no band.
        if (view == null || view.ViewID == 0) return;
        Max[field] = way;
        Plugin.Log.LogInfo($"{Tag} Rise band: {field.risingFieldType} '{field.name}' of {slot} slot {owner.Index + 1} speeds up to " +
            $"x{way.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)} while the lowest living climber is more than " +
            $"{Near:F0} over it (full from {Far:F0}), vanilla pace near it.");
    }

    private static void Prefix(LavaRising __instance)
    {
        // While paused, the field is held and the band is skipped entirely.
        if (FinalAscentRestPause.Paused) { FinalAscentRestPause.Hold(__instance); return; }
        if (Max.Count == 0 || !FinalAscent.Active) return;
        if (!Max.TryGetValue(__instance, out var band) || __instance.lava == null) return;
        var view = __instance.photonView;
        int id = view != null ? view.ViewID : 0;
        if (id == 0) return;
        bool host = PhotonNetwork.IsMasterClient;
        // When host status changes, the steering state starts over; a new host reseeds from the
        // room in Steer.
        if (host != _wasHost)
        {
            _wasHost = host;
            Sent.Clear();
            Shares.Clear();
            Targets.Clear();
            Due.Clear();
        }

        // Steer runs even before the start and after the end, so the share eases to 0 and the
        // retreat is published.
        if (host) Steer(__instance, id);
        if (!__instance.started || __instance.ended) return;

        int steps = Applied(id, host);
        if (steps > 0)
        {
            // Adds (factor − 1) × dt on top of the original's own travel, so at factor 2 a 0.02 s
            // frame gains another 0.02 s.
            __instance.timeTraveled += Time.deltaTime * (Factor(steps, band) - 1f);
            if (host) Hurry(__instance);
        }
        Note(__instance, steps, band);
    }

    /// <summary>What this machine applies: its own decision on the
    /// host — before the room write echoes back — else what the room
    /// states.</summary>
    private static int Applied(int id, bool host)
    {
        // The host uses its own Sent value, since the room only reflects a write once it echoes
        // back.
        if (host && Sent.TryGetValue(id, out var mine)) return mine;
        ReadRoom();
        if (!Room.TryGetValue(id, out var shared)) return 0;
        // Clamped because the room value comes from another client.
        return Mathf.Clamp(shared, 0, Steps);
    }

    /// <summary>The host's decision for one field: the eased share,
    /// its step, and — when the step changes — the room write.</summary>
    private static void Steer(LavaRising field, int id)
    {
        if (!Sent.ContainsKey(id))
        {
            // A new host starts from what the room already states.
            ReadRoom();
            int steps = Room.TryGetValue(id, out var shared) ? Mathf.Clamp(shared, 0, Steps) : 0;
            Sent[id] = steps;
            // A seeded step of 7 starts the share at 0.35, so easing continues from the shared
            // pace rather than from 0.
            Shares[field] = steps / (float)Steps;
        }

        float now = Time.time;
        // A field that has not started or has ended gets no band.
        if (!field.started || field.ended)
        {
            Shares[field] = 0f;
            Targets[field] = 0f;
        }
        else
        {
            if (!Due.TryGetValue(field, out var recheck) || now >= recheck)
            {
                Due[field] = now + Measuring;
                // The target stays 0 unless the map's current segment is the field's required
                // segment.
                Targets[field] = Singleton<MapHandler>.Instance != null
                    && Singleton<MapHandler>.Instance.GetCurrentSegment() == field.requiredSegment
                    ? Target(Gap(field)) : 0f;
            }
        }

        float share = Shares.TryGetValue(field, out var shown) ? shown : 0f;
        share = Ease(share, Targets.TryGetValue(field, out var goal) ? goal : 0f, Time.deltaTime);
        Shares[field] = share;

        int wanted = Quantize(share);
        // A held step change is retried every frame until the cadence allows it.
        if (wanted != Sent[id])
        {
            // A step change waits on the cadence; a retreat to zero never waits.
            if (now >= _publishedAt + Publishing || wanted == 0)
            {
                Sent[id] = wanted;
                Publish(now);
            }
        }
    }

    /// <summary>The lowest living climber's height over the field's surface; 0 when there is none.</summary>
    private static float Gap(LavaRising field)
    {
        float surface = field.lava.transform.position.y;
        float lowest = float.MaxValue;
        foreach (var character in Character.AllCharacters)
        {
            // Dead, bot, zombie and scoutmaster characters never count as climbers.
            if (character == null || character.data == null || character.data.dead
                || character.isBot || character.isZombie || character.isScoutmaster) continue;
            float over = character.Center.y - surface;
            // A climber more than 1 m under the surface is ignored.
            if (over > -1f && over < lowest) lowest = over;
        }
        // With no climber counted the gap is 0, so the target is 0 and the pace stays vanilla.
        return lowest != float.MaxValue ? lowest : 0f;
    }

    private static void Publish(float now)
    {
        // The cadence stamp is set even outside a room, so the next attempt still waits.
        _publishedAt = now;
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;
        var pairs = new List<int>();
        foreach (var sent in Sent)
        {
            // Only nonzero steps are written; a field missing from the array reads as step 0
            // everywhere.
            if (sent.Value > 0)
            {
                pairs.Add(sent.Key);
                pairs.Add(sent.Value);
            }
        }
        var room = PhotonNetwork.CurrentRoom;
        var hashtable = new ExitGames.Client.Photon.Hashtable();
        // Each write replaces the whole array for every field.
        hashtable.Add(RoomKey, pairs.ToArray());
        room.SetCustomProperties(hashtable, null, null);
    }

    // Pushes the field's sync clock past its window while it runs
    // banded, so guests resync at once.
    private static void Hurry(LavaRising field)
    {
        if (!_syncSought)
        {
            _syncSought = true;
            try { _syncTime = AccessTools.FieldRefAccess<LavaRising, float>("syncTime"); }
            catch (System.Exception ex)
            { Plugin.Log.LogWarning($"[FinalAscent] Rise band: LavaRising.syncTime not found ({ex.Message}) - guests resync every 15 s."); }
        }
        if (_syncTime == null) return;
        // Only a clock between 5 and 15 is pushed to 15; at 5 or below it is left to run.
        if (_syncTime(field) > SyncBanded && _syncTime(field) < 15f)
            _syncTime(field) = 15f;
    }

    private static void Note(LavaRising field, int steps, float way)
    {
        // Rounds steps up into buckets 0–4 (1–5 → 1, 6–10 → 2, 16–20 → 4), so a log line appears
        // only when the bucket changes.
        int eighths = (steps * 4 + Steps - 1) / Steps;
        if (Logged.TryGetValue(field, out var shown) && shown == eighths) return;
        Logged[field] = eighths;
        string gap = PhotonNetwork.IsMasterClient
            ? $", gap {Gap(field):F0} to the lowest living climber" : " (host's band)";
        Plugin.Log.LogInfo($"{Tag} Rise band: {field.risingFieldType} '{field.name}' at " +
            $"x{Factor(steps, way).ToString("0.00", CultureInfo.InvariantCulture)} ({steps}/{Steps}){gap}, " +
            $"surface {field.lava.transform.position.y:F0}.");
    }


    private static AccessTools.FieldRef<LavaRising, float>? _syncTime;
    private static bool _syncSought;
}

/// <summary>
/// Moving lava stands still while Final Ascent is active.
/// </summary>
[HarmonyPatch(typeof(MovingLava), "Update")]
internal static class FinalAscentStillLava
{
    /// <summary>
    /// While Final Ascent is active, the original Update never runs.
    /// </summary>
    private static bool Prefix() => !FinalAscent.Active;
}

/// <summary>
/// Outside a chain build, a gloom field in a run may only start when it
/// sits under the current stage's root.
/// </summary>
[HarmonyPatch(typeof(LavaRising), "ReadyToStart")]
internal static class FinalAscentClassicGloomStart
{
    private static void Postfix(LavaRising __instance, ref bool __result)
    {
        // Applies only to gloom fields in a run, outside chain builds, and only to a start the
        // original already allowed.
        if (!__result || !FinalAscent.Active || FinalAscentBuilder.ChainBuild
            || __instance.risingFieldType != LavaRising.RisingFieldType.Gloom
            || !FinalAscentPlace.InRun())
            return;
        var stage = FinalAscentSegments.CurrentStage;
        // With no current stage or root, the original's answer stands.
        if (stage != null && stage.Root != null && !__instance.transform.IsChildOf(stage.Root.transform))
            __result = false;
    }
}
