using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace TrueFinalAscent;

internal static partial class FinalAscentSegments
{
    /// If the player is already in the first stage of the chain, wake its camp & exit now;
    /// nobody would trigger the segment event for it.
    private static void WakeFirstStage()
    {
        // Only a chain whose first stage has ordinal 0 is woken here.
        FinalAscentStage first = FirstOf(0);
        if (first == null || first.Ordinal != 0) return;
        List<string> up = new List<string>();
        bool soloNadirDome = FinalAscentChain.Instances.Count > 0 &&
                             FinalAscentSolo.FirstDome(FinalAscentChain.Instances[0]);
        // A nadir stage without a camp of its own ahead wakes its camp here.
        bool nadirWake = first.Kind == ChainKind.Nadir && !first.NextOwnCamp;
        // The same for a descent stage without a camp of its own ahead.
        bool downWake = FinalAscentDescent.IsDown(first) && !first.NextOwnCamp;
        // The stage right before a descent dome with its own camp wakes its camp too.
        bool downDomeCampAhead = first.NextOwnCamp &&
                                 FinalAscentChain.DownDomeAt(first.Ordinal + 1);
        // The camp is woken only under one of these four cases. The exit and walls below come up
        // in every case.
        if ((soloNadirDome || nadirWake || downWake || downDomeCampAhead) &&
            first.Campfire != null && !first.Campfire.activeSelf)
        {
            first.Campfire.SetActive(true);
            up.Add($"camp '{first.Campfire.name}' on");
        }
        if (first.Dressing != null && !first.Dressing.activeSelf)
        {
            first.Dressing.SetActive(true);
            up.Add($"exit '{first.Dressing.name}' on");
        }
        if (first.WallKey >= 0)
        {
            FinalAscentBuilder.StageWallsOnSegmentEnter(first.WallKey);
            up.Add($"wall pair {first.WallKey} up");
        }
        if (up.Count > 0)
            Plugin.Log.LogInfo($"{Tag} Chain start: first stage {first.Kind}: {string.Join(", ", up)}.");
        // The exit watch starts even when nothing needed waking.
        WatchExit(first);
    }

    /// Light the vanilla exit of a stage after all - for when nothing lights it in time.
    internal static void ShowDressing(FinalAscentStage stage)
    {
        if (stage?.Dressing != null && !stage.Dressing.activeSelf &&
            !FinalAscentSolo.HeldBehind(stage.Dressing)) // a wall never flips on a card ahead
        {
            stage.Dressing.SetActive(true);
            Plugin.Detail($"{Tag}   Exit '{stage.Dressing.name}' of {stage.Kind} slot {stage.Ordinal + 1} on.");
        }
    }

    /// Watch the exit of a stage the player may walk away from. Always the newest stage wins:
    /// a fresh watch starts and the calming only fires while it is the newest one.
    internal static void WatchExit(FinalAscentStage stage)
    {
        // Bumping the counter ends every earlier watch at its next poll, because ExitWatch loops
        // only while its token equals the counter. This holds even when no new coroutine starts
        // below.
        int watch = ++_exitWatch;
        Campfire spot = Watched(stage) ? stage.Dressing.GetComponentInChildren<Campfire>(true) : null;
        if (spot != null && Plugin.Instance != null)
            Plugin.Instance.StartCoroutine(ExitWatch(stage, spot, watch));
    }

    private static bool Watched(FinalAscentStage stage)
    {
        return stage != null && stage.NextOwnCamp && stage.Dressing != null &&
               (stage.Stays != null || stage.Kind == ChainKind.Kiln || stage.Kind == ChainKind.Nadir);
    }

    /// Once the group is at the exit - or the room already says so - the stage calms itself.
    /// Until then the watch polls every half second.
    private static IEnumerator ExitWatch(FinalAscentStage stage, Campfire spot, int token)
    {
        WaitForSeconds poll = new(0.5f);
        // The watch also ends once the campfire or the stage root is destroyed.
        while (token == _exitWatch && spot != null && stage.Root != null)
        {
            // The room may already know that the group is at the exit - then calm right away.
            bool agreed = QuietInRoom(stage);
            // && binds tighter than ||, so a room agreement alone is enough. Otherwise at least
            // one character must be inside the morale radius as well as EveryoneInRange.
            if (agreed ||
                spot.PlayerCharactersInRadius(spot.moraleBoostRadius).Count > 0 && spot.EveryoneInRange())
            {
                Quieten(stage, spot, agreed
                    ? "the room says its exit is quiet"
                    : "everyone at its exit");
                // Only a calming found locally is published. One read from the room is not written
                // back.
                if (!agreed)
                    // Store the calming in the room for the late clients.
                    Guard("store the quiet exit", () => PublishQuiet(stage));
                yield break;
            }
            yield return poll;
        }
    }

    private static void Quieten(FinalAscentStage stage, Campfire spot, string why)
    {
        // Guarded: a failure in the calming sweep must not abort the watch coroutine.
        string done = "nothing stopped";
        // The lambda writes done, so a throw inside QuietExit leaves "nothing stopped" in the log
        // line.
        Guard("quiet the passed block", () => done = QuietExit(stage, spot));
        Plugin.Log.LogInfo(
            $"{Tag} Builder: {stage.Kind} slot {stage.Ordinal + 1}, {why} - {done}.");
    }

    /// Whether the room already declared this stage's exit calm.
    private static bool QuietInRoom(FinalAscentStage stage)
    {
        Hashtable table = PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
            ? PhotonNetwork.CurrentRoom.CustomProperties : null;
        // The stored value must be a boxed int equal to this stage's key. Any other type counts as
        // not calm.
        return stage != null && table != null &&
               table.TryGetValue(QuietKey, out object calm) && calm is int index &&
               index == KeyOf(stage);
    }

    /// Store the calming of this stage's exit for the room (master client only).
    /// A newer stage always overrides an older one.
    private static void PublishQuiet(FinalAscentStage stage)
    {
        if (!PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom ||
            PhotonNetwork.CurrentRoom == null) return;
        int index = KeyOf(stage);
        Hashtable table = PhotonNetwork.CurrentRoom.CustomProperties;
        // The stored index only ever grows. An older or equal stage never overwrites a newer one,
        // and an equal value is not sent again.
        if (table != null && table.TryGetValue(QuietKey, out object calm) && calm is int old && old >= index) return;
        // Only this key is sent, and the room's other custom properties are left as they are.
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { QuietKey, index } });
        Plugin.Log.LogInfo(
            $"{Tag} Builder: quiet exit of stage {index} stored in the room ({QuietKey}).");
    }

    /// The room already knows that the group is at the exit of this stage: the stage
    /// under the given root gets its calming now.
    internal static void QuietFromRoom(GameObject root)
    {
        foreach (FinalAscentStage stage in AllStages())
        {
            if (stage.Root != root || !Watched(stage) || !QuietInRoom(stage)) continue;
            Campfire spot = stage.Dressing.GetComponentInChildren<Campfire>(true);
            if (spot != null)
                Quieten(stage, spot, "late release and the room says its exit is quiet");
            // Only the first stage under this root is handled, whether or not it had a campfire.
            return;
        }
    }

    /// What an exit being at rest changes: a standing stage is calmed by its presentation,
    /// otherwise the rising lava stops, and in a Kiln stage the lava screen effect ends at the exit.
    private static string QuietExit(FinalAscentStage stage, Campfire spot)
    {
        if (stage.Stays != null)
        {
            QuietStanding(stage);
            return "its gloom is quiet";
        }
        long t0 = Stopwatch.GetTimestamp();
        string result = StillRising(stage);
        if (stage.Kind == ChainKind.Kiln)
            result += "; " + EndLavaViewAt(stage, spot.transform);
        // Elapsed milliseconds come from the stopwatch ticks: ticks * 1000 / Frequency.
        double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
        return result + $" ({ms:0.0} ms)";
    }

    /// Pause the running rising fields of the stage's kind and remember them as frozen.
    private static string StillRising(FinalAscentStage stage)
    {
        // A Nadir stage pauses Nadir fields. Every other kind pauses Standard fields.
        LavaRising.RisingFieldType wanted = stage.Kind == ChainKind.Nadir
            ? LavaRising.RisingFieldType.Nadir
            : LavaRising.RisingFieldType.Standard;
        List<string> paused = new();
        foreach (LavaRising one in stage.Root.GetComponentsInChildren<LavaRising>(true))
        {
            // Fields that are already paused are skipped, so a second sweep adds nothing to
            // Frozen.
            if (one == null || one.risingFieldType != wanted || !one.enabled) continue;
            one.enabled = false;
            Frozen.Add(one);
            paused.Add(one.lava
                ? one.lava.transform.position.y.ToString("F1", CultureInfo.InvariantCulture) : "?");
        }
        string what = stage.Kind == ChainKind.Nadir ? "ghosts" : "rising lava";
        return paused.Count > 0
            ? $"its {what} stop(s) at y {string.Join("; ", paused)}"
            : $"no running {what} to stop";
    }

    /// Let every lava post of the stage end its screen effect at the given exit.
    private static string EndLavaViewAt(FinalAscentStage stage, Transform exit)
    {
        int ended = 0;
        foreach (LavaPost one in stage.Root.GetComponentsInChildren<LavaPost>(true))
        {
            if (FinalAscentSolo.UnderHidden(one.transform)) continue; // never the record on top
            FinalAscentLavaPost.EndAtExit(one, exit);
            ended++;
        }
        return $"lava screen effect ({ended}) ends past z " +
               exit.position.z.ToString("F1", CultureInfo.InvariantCulture);
    }

    /// At the chain start, blend in the light mood of the first stage unless it is a Shore
    /// stage or the mood is already current or coming.
    private static void BlendFirstMood()
    {
        FinalAscentStage first = null;
        // Only the first stage enumerated is used.
        foreach (FinalAscentStage one in AllStages()) { first = one; break; }
        DayNightManager day = DayNightManager.instance;
        // Nothing is blended when the first stage is a Shore stage, when it has no profile, or
        // when its profile is already current or coming.
        if (first == null || first.Kind == ChainKind.Shore || first.Profile == null ||
            day == null || day.currentProfile == first.Profile || day.newProfile == first.Profile) return;
        Plugin.Log.LogInfo(
            $"{Tag} Chain start: light mood of {first.Type} blended in ('{first.Profile.name}').");
        ApplyProfile(first);
        RecheckProfile(first);
    }

    /// Any camp fire except the one that was lit most recently goes off.
    private static void RetireOlderCampfires(FinalAscentStage current)
    {
        // The current fire is added before keep is counted. If it was already listed at an earlier
        // slot, the == check below still spares it.
        if (current.Campfire != null && !ReparentedCampfires.Contains(current.Campfire))
            ReparentedCampfires.Add(current.Campfire);
        // Only the last list entry survives besides the current fire. With 4 fires, keep is 3, so
        // entries 0 to 2 go off. With 0 or 1 fires, keep is 0 and nothing goes off.
        int keep = Mathf.Max(0, ReparentedCampfires.Count - 1);
        for (int i = 0; i < ReparentedCampfires.Count; i++)
        {
            GameObject fire = ReparentedCampfires[i];
            if (fire == null || fire == current.Campfire || i >= keep) continue;
            fire.SetActive(false);
            Plugin.Detail($"{Tag}   Old campfire '{fire.name}' switched off.");
        }
    }

    /// Run one step of a stage change; a failure is logged and does not stop the rest.
    private static void Guard(string what, Action action)
    {
        // Every exception is logged and swallowed, so the caller always continues.
        try
        {
            action();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"{Tag} ERROR during stage change ({what}): {e}");
        }
    }

    /// Make sure the fog sphere object of the handler is active.
    private static void EnsureSphereVisible(OrbFogHandler fog)
    {
        // The private field is read by reflection. If the field or the value is missing, nothing
        // is switched on.
        Component sphere = AccessTools.Field(typeof(OrbFogHandler), "sphere")?.GetValue(fog) as Component;
        if ((object)sphere != null)
            sphere.gameObject.SetActive(true);
    }

    // ------------------------------------------------------------------
    // Fake shore fog:
    // The game has exactly one such fog (OrbFogHandler): a sphere of gloom that rises from
    // a saved origin and moves on to the next origin once its thresholds are passed.
    // Every time a stage is lit, a new origin is placed at the camp of the stage ahead,
    // sized to cover the whole stage and started right away.
    internal static void MoveFogToStage(Campfire litCampfire, FinalAscentStage next, bool restore = false)
    {
        OrbFogHandler fog = Singleton<OrbFogHandler>.Instance;
        if (fog == null || litCampfire == null) return;
        Vector3 here = litCampfire.transform.position;
        Vector3 ahead = next?.Campfire != null
            ? FinalAscentBuilder.ChainBuild ? FireOf(next.Campfire).Value : next.Campfire.transform.position
            : here + new Vector3(0f, 300f, 400f);
        float travel = Vector3.Distance(here, ahead);

        // Destroy takes effect at the end of the frame, so GetComponent still finds the origin.
        // Its growth entry is removed first so GrownFog keeps no key for a destroyed origin.
        if (_fogOrigin != null)
        {
            // A retired origin's growth record drops with it.
            if (GrownFog.Count > 0) GrownFog.Remove(_fogOrigin.GetComponent<FogSphereOrigin>());
            UnityEngine.Object.Destroy(_fogOrigin);
        }
        GameObject body = new GameObject($"FA_FogOrigin_{(next != null ? next.Type.ToString() : "?")}");
        _fogOrigin = body;
        body.transform.position = ahead;
        FogSphereOrigin origin = body.AddComponent<FogSphereOrigin>();
        // Passing -1 when there is no next stage makes VanillaOriginSize return 750.
        float vanilla = VanillaOriginSize(fog, next == null ? -1
            : FinalAscentBuilder.ChainBuild ? FinalAscentChain.Slot(next.Kind) : next.SegmentIndex);
        // The stage never shrinks below the vanilla size. For example, a travel of 507 against a
        // vanilla size of 750 keeps 750, while a travel of 1000 gives max(750, 1280) = 1280.
        origin.size = Mathf.Max(vanilla, travel > vanilla ? RadiusForStage(travel) : 0f);
        // Worked example with here at the origin and ahead at (0, 279.25, 423.125): the height
        // threshold is 0 - 0.07 * 279.25 = -19.55, so it lies below the lit camp. The forward
        // threshold is 0 + 0.18 * 423.125 = 76.16.
        origin.moveOnHeight = here.y - 0.07f * (ahead.y - here.y);
        origin.moveOnForward = here.z + 0.18f * (ahead.z - here.z);
        // A stage with still fog: both thresholds turn never, so no new sphere comes up mid-stage.
        if (FinalAscentStillFog.Holds(next)) { origin.moveOnHeight = float.PositiveInfinity;
            origin.moveOnForward = float.PositiveInfinity; }
        Vector3 ahead_g = next?.Campfire != null && !FinalAscentStillFog.Holds(next)
            ? FinalAscentGrow.GrowthOfStage(next) : Vector3.zero;
        // A shrunk stage counts only when it actually has growth.
        bool ahead_h = ahead_g != Vector3.zero && FinalAscentGrow.ShrunkStage(next);
        float ahead_f = 1f;
        if (ahead_g != Vector3.zero)
        {
            origin.size = GrownFogRadius(here, ahead, ahead_g, vanilla, ahead_h,
                out float headHeight, out float headForward, out ahead_f);
            origin.moveOnHeight = headHeight;
            origin.moveOnForward = headForward;
            NoteGrownFog(origin, ahead_g, ahead_h);
        }
        // A descent stage's sphere always moves on in height.
        if (FinalAscentDescent.IsDown(next) && !FinalAscentStillFog.Holds(next))
            origin.moveOnHeight = float.NegativeInfinity;
        // This lead is used only in the log line below.
        float lead = origin.moveOnForward - here.z;

        // The arrival flag is cleared before the new sphere starts from this origin.
        fog.hasArrived = false;
        // The last argument is false only for a restore on a non-master client.
        FinalAscentStillFog.Prime(fog, next, restore ? "restore" : "stage change",
            !restore || PhotonNetwork.IsMasterClient);
        // The sphere object is switched on before InitNewSphere starts the new sphere.
        EnsureSphereVisible(fog);
        fog.InitNewSphere(origin);

        Plugin.Detail($"{Tag}   Fog origin at {FinalAscentBuilder.Fmt(ahead)}, radius {origin.size:F0} " +
                      $"(vanilla {vanilla:F0}) for {travel:F0} units of stage, " +
                      $"rise threshold y={origin.moveOnHeight:F0} z={origin.moveOnForward:F0} " +
                      $"({lead:F0} lead).");
        if (ahead_g != Vector3.zero)
            Plugin.Log.LogInfo(
                $"{Tag} Fog origin for {next.Kind} slot {next.Ordinal + 1} grown {FinalAscentBuilder.Fmt(ahead_g)} " +
                $"factor {ahead_f:F3}: radius {origin.size:F0}, thresholds {(ahead_h ? "shrunk" : "at 100 %")} " +
                $"y={origin.moveOnHeight:F0} z={origin.moveOnForward:F0}.");
    }

    /// Remember whether a fog origin's body is a grown one and how far it grew.
    internal static void NoteGrownFog(FogSphereOrigin origin, Vector3 growth, bool shrunk)
    {
        if (origin == null) return;
        // Zero growth and shrunk bodies are not recorded, so GrownFogOf reports false for them.
        if (growth == Vector3.zero || shrunk) GrownFog.Remove(origin);
        else GrownFog[origin] = growth;
    }

    internal static void ForgetGrownFog() => GrownFog.Clear();

    internal static bool GrownFogOf(FogSphereOrigin origin, out Vector3 growth)
    {
        growth = Vector3.zero;
        return GrownFog.Count > 0 && origin != null && GrownFog.TryGetValue(origin, out growth);
    }

    /// A grown stage's fog body: the radius of the ungrown stage scaled by the ratio of the
    /// grown to the ungrown travel ('factor', 1.000 at zero growth). The thresholds follow
    /// the grown exit when the stage is shrunk, otherwise the ungrown one.
    internal static float GrownFogRadius(Vector3 here, Vector3 ahead, Vector3 growth,
        float vanilla, bool shrunk, out float height, out float forward, out float factor)
    {
        // The baseline is the exit as it would be without growth. The ungrown radius is measured
        // to it.
        Vector3 baseline = ahead - growth;
        float headTravel = Vector3.Distance(here, ahead);
        float attachedTravel = Vector3.Distance(here, baseline);
        float radius = Mathf.Max(vanilla, attachedTravel > vanilla ? RadiusForStage(attachedTravel) : 0f);
        // Growth is the ratio of the grown travel to the ungrown travel. An ungrown travel of 1
        // unit or less gives a factor of 1, which keeps the division away from a near-zero length.
        factor = attachedTravel > 1f ? headTravel / attachedTravel : 1f;
        // A shrunk stage takes its thresholds from the grown exit. Otherwise they come from the
        // ungrown exit, and only the radius grows.
        Vector3 rule = shrunk ? ahead : baseline;
        height = here.y - 0.07f * (rule.y - here.y);
        forward = here.z + 0.18f * (rule.z - here.z);
        return radius * factor;
    }

    /// A whole group's fog body from its entry to a grown exit: the vanilla radius scaled by
    /// the growth factor; a shrunk group also moves its thresholds, unless they are never.
    internal static float GroupFogRadius(Vector3 entry, Vector3 exit, Vector3 growth,
        float vanilla, bool shrunk, ref float height, ref float forward, out float factor)
    {
        Vector3 baseline = exit - growth;
        float headTravel = Vector3.Distance(entry, baseline);
        // With zero growth, or an ungrown travel of 1 unit or less, the factor is 1 and the radius
        // stays at the vanilla size.
        factor = growth != Vector3.zero && headTravel > 1f
            ? Vector3.Distance(entry, exit) / headTravel : 1f;
        // Thresholds that FinalAscentNever.Fog reports as never, such as the infinite ones in the
        // self-test, are left untouched.
        if (shrunk && growth != Vector3.zero && !FinalAscentNever.Fog(height))
        {
            height = ShrinkAxis(entry.y, baseline.y, exit.y, height);
            forward = ShrinkAxis(entry.z, baseline.z, exit.z, forward);
        }
        return vanilla * factor;
    }

    /// Shift a nominal axis threshold by the ratio of the shrunk to the whole travel on
    /// that axis (clamped to 0..2); a too short whole travel leaves the threshold as it is.
    internal static float ShrinkAxis(float entry, float whole, float exit, float threshold)
    {
        float span = whole - entry;
        // A whole span shorter than DescentTopRockKeep on this axis would make the ratio unstable,
        // so the threshold is kept as it is.
        if (Mathf.Abs(span) < DescentTopRockKeep) return threshold;
        // Worked example: entry 0, whole 10, exit 5, threshold 8. The ratio is 0.5, so the result
        // is 0 + 0.5 * 8 = 4. A ratio below 0 or above 2 is clamped, and the threshold then stays
        // or moves at most twice as far from the entry.
        return entry + Mathf.Clamp((exit - entry) / span, 0f, 2f) * (threshold - entry);
    }

    /// Self-test of the grown fog maths on fixed numbers for several growth scales.
    internal static List<string> FogSelfTest()
    {
        List<string> lines = new List<string>();
        int[] tests = { 50, 100, 200, 300, 400, 500 };
        float[] expectedLength = { 436f, 507f, 826f, 1162f, 1509f, 1863f };
        float[] expectedRadius = { 644f, 750f, 1222f, 1719f, 2233f, 2756f };
        float[] expectedHead = { 11.6f, 13.5f, 22f, 30.9f, 40.2f, 49.6f };
        Vector3 entry = Vector3.zero;
        Vector3 exit = new Vector3(0f, 279.25f, 423.125f);
        for (int i = 0; i < tests.Length; i++)
        {
            Vector3 growth = FinalAscentGrow.GrowthOf(new ChainBlock(ChainKind.Kiln, 0).WithScale(tests[i]));
            Vector3 ahead = exit + growth;
            // Scales below 100 % count as shrunk, so only the 50 % case uses the grown exit for
            // its thresholds.
            bool shrunk = tests[i] < 100;
            float head = Vector3.Distance(entry, ahead);
            float radius = GrownFogRadius(entry, ahead, growth, 750f, shrunk, out float height,
                out float forward, out float factor);
            // Head start in minutes is (radius - length) / 0.3 / 60. At 100 %, this gives (750 -
            // 507) / 0.3 / 60 = 13.5.
            float headstart = (radius - head) / 0.3f / 60f;
            Vector3 rule = shrunk ? ahead : exit;
            float ruleHeight = entry.y - 0.07f * (rule.y - entry.y);
            float ruleForward = entry.z + 0.18f * (rule.z - entry.z);
            bool ok = Mathf.Abs(head - expectedLength[i]) < 1.5f &&
                      Mathf.Abs(radius - expectedRadius[i]) < 1.5f &&
                      Mathf.Abs(headstart - expectedHead[i]) < 0.15f &&
                      Mathf.Abs(height - ruleHeight) < 0.01f && Mathf.Abs(forward - ruleForward) < 0.01f;
            // At 100 %, growth is zero, and the radius must equal the plain stage rule. The length
            // 507 is below 750, so the radius is 750.
            if (tests[i] == 100) // the unscaled stage stays vanilla
                ok &= growth == Vector3.zero &&
                      Mathf.Abs(radius - Mathf.Max(750f, head > 750f ? RadiusForStage(head) : 0f)) < 0.01f;
            lines.Add((ok ? "ok   " : "FAIL ") + $"fog Tropics {tests[i]} %: length {head:F0}, radius {radius:F0}, " +
                      $"factor {factor:F3}, head start {headstart:F1} min, threshold y={height:F0} z={forward:F0}");
        }
        FirstShoreFogSelfTest(lines);
        ShrunkGroupFogSelfTest(lines);
        return lines;
    }

    /// First Shore group fog: radius per growth scale, the thresholds and the crash site
    /// staying well inside the sphere.
    private static void FirstShoreFogSelfTest(List<string> lines)
    {
        Vector3 entry = FinalAscentGrow.ShoreCrashSite;
        Vector3 exit = new Vector3(-12.6f, 285.3f, 100.5f);
        Vector3 crash = new Vector3(-14.7f, 302.8f, 101.3f);
        int[] tests = { 50, 100, 200, 500 };
        float[] expectedRadius = { 583.3f, 650f, 932.5f, 1909.6f };
        // Only the shrunk 50 % case moves the height threshold away from 70. The forward threshold
        // must stay at -200 for every scale.
        float[] expectedHeight = { 36.11f, 70f, 70f, 70f };
        for (int i = 0; i < tests.Length; i++)
        {
            Vector3 growth = FinalAscentGrow.GrowthOf(new ChainBlock(ChainKind.Shore, 0).WithScale(tests[i]));
            float height = 70f, forward = -200f;
            float radius = GroupFogRadius(entry, exit + growth, growth, 650f,
                tests[i] < 100, ref height, ref forward, out float factor);
            // The grown crash site must lie more than 50 units inside the sphere.
            float enter = radius - Vector3.Distance(entry, crash + growth);
            bool ok = Mathf.Abs(radius - expectedRadius[i]) < 1f &&
                      Mathf.Abs(height - expectedHeight[i]) < 0.05f &&
                      Mathf.Abs(forward + 200f) < 0.01f && enter > 50f &&
                      (tests[i] == 100) == (growth == Vector3.zero);
            lines.Add((ok ? "ok   " : "FAIL ") + $"fog first Shore {tests[i]} %: centre y={(crash.y + growth.y):F0} " +
                      $"z={(crash.z + growth.z):F0}, radius {radius:F0}, factor {factor:F3}, " +
                      $"crash site margin {enter:F0}, threshold y={height:F1} z={forward:F0}");
        }
    }

    /// Shrunk group bodies: the group rule must land on the stage rule's thresholds and
    /// factor, and a group whose thresholds are already never keeps them.
    private static void ShrunkGroupFogSelfTest(List<string> lines)
    {
        Vector3 entry = Vector3.zero;
        Vector3 exit = new Vector3(0f, 279.25f, 423.125f);
        Vector3 growth = FinalAscentGrow.GrowthOf(new ChainBlock(ChainKind.Kiln, 0).WithScale(50));
        Vector3 ahead = exit + growth;
        float height = entry.y - 0.07f * (exit.y - entry.y);
        float forward = entry.z + 0.18f * (exit.z - entry.z);
        float radius = GroupFogRadius(entry, ahead, growth, 750f, true, ref height, ref forward,
            out float factor);
        GrownFogRadius(entry, ahead, growth, 750f, true, out float refHeight, out float refForward,
            out float refFactor);
        // The group rule and the stage rule must agree on thresholds and factor for the same
        // shrunk stage, and the factor must be below 1.
        bool ok = growth != Vector3.zero && Mathf.Abs(height - refHeight) < 0.01f &&
                  Mathf.Abs(forward - refForward) < 0.01f && Mathf.Abs(factor - refFactor) < 0.0001f &&
                  factor < 1f && Mathf.Abs(radius - 750f * factor) < 0.01f;
        lines.Add((ok ? "ok   " : "FAIL ") + $"fog shrunk group Tropics 50 %: radius {radius:F0}, factor {factor:F3}, " +
                  $"threshold y={height:F1} z={forward:F1} (stage rule y={refHeight:F1} z={refForward:F1})");
        // Thresholds already at never stay never while the radius scales with the factor.
        Vector3 exit2 = new Vector3(0f, 0f, 751.1f);
        Vector3 caldera = FinalAscentGrow.GrowthOf(new ChainBlock(ChainKind.Caldera, 0).WithScale(75));
        Vector3 ahead2 = exit2 + caldera;
        // Infinite thresholds test the never case. Only the radius should scale.
        float h2 = float.PositiveInfinity, f2 = float.PositiveInfinity;
        float radius2 = GroupFogRadius(entry, ahead2, caldera, 10000f, true,
            ref h2, ref f2, out float factor2);
        bool ok2 = caldera != Vector3.zero && FinalAscentNever.Fog(h2) && FinalAscentNever.Fog(f2) &&
                   factor2 < 1f && Mathf.Abs(radius2 - 10000f * factor2) < 0.5f;
        lines.Add((ok2 ? "ok   " : "FAIL ") + $"fog shrunk still Caldera 75 %: radius {radius2:F0}, " +
                  $"factor {factor2:F3}, thresholds stay never");
    }

    /// Which vanilla sphere size the stage keeps: in a chain build the builder's size for
    /// the slot, otherwise the game's own origin for the segment, else 750.
    private static float VanillaOriginSize(OrbFogHandler fog, int segmentIndex)
    {
        // In a chain build, a positive builder size wins. Otherwise the game's origins array is
        // read by reflection.
        if (FinalAscentBuilder.ChainBuild && segmentIndex >= 0)
        {
            float wanted = FinalAscentBuilder.VanillaFogSize(segmentIndex);
            if (wanted > 0f) return wanted;
        }
        FogSphereOrigin[] origins = AccessTools.Field(typeof(OrbFogHandler), "origins")
            ?.GetValue(fog) as FogSphereOrigin[];
        // A missing field, an index out of range, or an empty slot gives 750.
        return origins != null && segmentIndex >= 0 && segmentIndex < origins.Length &&
               origins[segmentIndex] != null
            ? origins[segmentIndex].size : 750f;
    }

    /// A foggy radius for a stretched piece: never below 650, and big enough that
    /// climbing the stage does not switch on a blank sky.
    internal static float RadiusForStage(float stageLength)
        => Mathf.Max(650f, stageLength * 1.2f + 80f);

    // ------------------------------------------------------------------
    // Standing calm: a passed stage is calmed by its own presentation - its blocks except
    // the terrain are hidden, its lava, fog and gloom sources switched off.
    private static void QuietStanding(FinalAscentStage stage)
    {
        if (stage.Root == null) return;
        long t0 = Stopwatch.GetTimestamp();
        int switched = 0;
        Transform record = stage.Root.transform;
        bool standingDescentDome = FinalAscentChain.DownDomeAt(stage.Ordinal);
        bool standingDescentNadir = FinalAscentChain.DownNadirAt(stage.Ordinal) &&
                                    stage.Terrain != null; // the knoll only, not the rabbits
        if (standingDescentDome) FinalAscentSummitScree.LeaveDown(stage.Ordinal);
        // A standing descent nadir must be seen: its terrain and everything above it comes up.
        if (standingDescentNadir)
            for (Transform above = stage.Terrain.transform; above != null; above = above == record ? null : above.parent)
                if (!above.gameObject.activeSelf) above.gameObject.SetActive(true);
        // A descent dome keeps all its blocks; otherwise the terrain, the temple and the sea stay.
        for (int i = 0; i < record.childCount; i++)
        {
            GameObject one = record.GetChild(i).gameObject;
            if (standingDescentDome || (stage.Terrain != null && one == stage.Terrain)
                || one.name is "Temple_Segment" or "Gloom Temple"
                || (standingDescentNadir && stage.Terrain.transform.IsChildOf(one.transform))
                || one.name == "FA_ShoreSea") continue; // vanilla sea stays
            if (!one.activeSelf) continue;
            one.SetActive(false);
            switched++;
        }
        // Lava, fog height and gloom sources of the stage go off.
        List<GameObject> standing = new List<GameObject>();
        foreach (LavaRising one in record.GetComponentsInChildren<LavaRising>(true))
            standing.Add(one.gameObject);
        foreach (Peak.ForceFogShaderHeight one in record.GetComponentsInChildren<Peak.ForceFogShaderHeight>(true))
            standing.Add(one.gameObject);
        foreach (Peak.StatusFieldGloom one in record.GetComponentsInChildren<Peak.StatusFieldGloom>(true))
            standing.Add(one.gameObject);
        foreach (SpecialDayZone one in record.GetComponentsInChildren<SpecialDayZone>(true))
            standing.Add(one.gameObject);
        Transform water1 = standingDescentNadir ? stage.Terrain.transform.Find("Water (1)") : null;
        if (water1 != null) standing.Add(water1.gameObject);
        // The terrain's own ancestors are dropped from the list. Its "Water (1)" child still goes
        // off.
        if (standingDescentNadir) // nothing above the nadir terrain goes off
            standing.RemoveAll(one => one != null && stage.Terrain.transform.IsChildOf(one.transform));

        foreach (var item in standing)
        {
            if (item != null && item.activeSelf)
            {
                item.SetActive(false);
                switched++;
            }
        }

        // These are global shader values, so they change every material, not only this stage's.
        // They are reset after the sources are off.
        Shader.SetGlobalFloat("HeightFogAmount", 0f);
        Shader.SetGlobalFloat("GloomSoften", 0f);
        double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
        // Nothing is logged when nothing was switched and the sweep took under 5 ms.
        if (switched > 0 || ms >= 5)
            Plugin.Log.LogInfo(
                $"{Tag} Builder: {stage.Type} stays up, Gloom effect off ({switched} parts, {ms:0.0} ms).");
        // This starts only after the stage's parts and shader values are settled.
        FinalAscentStandingThin.Begin(stage);
    }

    // ------------------------------------------------------------------
    // Retire camp fires behind us: any camp fire of the stages two or more behind goes off,
    // except the previous stage's, the next stage's and the segment's own campfire.
    private static void RetireBehind(FinalAscentStage next)
    {
        List<FinalAscentStage> all = new List<FinalAscentStage>(AllStages());
        int index = all.IndexOf(next);
        MapHandler map = Singleton<MapHandler>.Instance;
        // A segment index past the map's segments gives no tower, and then no campfire is spared
        // for it.
        GameObject tower = map != null && next.SegmentIndex < map.segments.Length
            ? SegmentCampfireField.GetValue(map.segments[next.SegmentIndex]) as GameObject
            : null;
        // Only stages at least two places behind are touched. If next is not in the list, index is
        // -1 and the loop does not run, so all[index - 1] is read only when index >= 2.
        for (int i = 0; i <= index - 2; i++)
        {
            GameObject old = all[i].Campfire;
            if (old == null || old == all[index - 1].Campfire || old == next.Campfire || old == tower ||
                !old.activeSelf) continue;
            old.SetActive(false);
            Plugin.Detail($"{Tag}   Old campfire '{old.name}' switched off.");
        }
    }

    /// After the group entered a stage (master client only): hold the old loot and run the
    /// rest of the stage change as a coroutine.
    internal static void AfterGroupEntered(FinalAscentStage entering, Segment s)
    {
        // Only the master client runs the stage change. A null stage or a missing plugin instance
        // stops it here.
        if (entering == null || !PhotonNetwork.IsMasterClient || Plugin.Instance == null) return;
        // Holding the loot is guarded, so a failure there still lets the coroutine start.
        Guard("hold old loot", HoldGroupLoot);
        Plugin.Instance.StartCoroutine(AfterGroupRoutine(entering, s));
    }
}
