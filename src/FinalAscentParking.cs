/*
 * Deactivates the objects of stages outside a live window around the current stage and switches
 * them back on once the window covers them again. Parked maps each stage slot to what was switched
 * off there, and ParkedAll holds the same objects as one set for quick lookups. Apply does the
 * whole switch in one frame, while ApplyOverFrames spreads it over three; both go Plan, then
 * Unpark, then Park, then AfterApply. Hold and Release add single roots to the same bookkeeping or
 * take them out, and Reset empties all of it for a new run.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent;

/// <summary>
/// Parking for passed stages: builders of stages outside the live window around the current stage are deactivated,
/// and woken again once the window reaches them. Only the pack's own stage builders are parked, never the peak, the summit keeper,
/// the characters or the map handler.
/// </summary>
internal static class FinalAscentParking
{
    private const string Tag = "[FinalAscent]";
    /// <summary>
    /// Seconds of real time SampleThenLog waits after a switch before it measures frames, and the
    /// number of frames it averages.
    /// </summary>
    private const float SampleAfter = 10f;
    private const int SampleFrames = 120;

    private const int Ahead = 2;

    /// <summary>Parked builders by stage slot.</summary>
    private static readonly Dictionary<int, List<GameObject>> Parked = new Dictionary<int, List<GameObject>>();
    /// <summary>
    /// Every object in any Parked list, kept in step with Parked so IsParked, ParkedCount and Pick
    /// need no walk over the slots.
    /// </summary>
    private static readonly HashSet<GameObject> ParkedAll = new HashSet<GameObject>();
    /// <summary>
    /// Objects already warned about in Pick, so each warning is logged once until Reset.
    /// </summary>
    private static readonly HashSet<GameObject> Told = new HashSet<GameObject>();

    /// <summary>Whether the chain instance in this slot is a giant.</summary>
    internal static bool Giant(FinalAscentStage stage)
    {
        // Outside a chain build, or for a slot with no chain ordinal, no stage counts as a giant.
        if (!FinalAscentBuilder.ChainBuild || stage == null || stage.Ordinal < 0)
        {
            return false;
        }
        List<ChainInstance> world = FinalAscentChain.Instances;
        // The ordinal indexes FinalAscentChain.Instances; an ordinal past its end or an empty
        // entry gives false.
        return stage.Ordinal < world.Count && world[stage.Ordinal] != null && FinalAscentGiants.IsGiant(world[stage.Ordinal].Percent);
    }

    /// <summary>The last slot the window keeps live from slot k: one ahead when the next slot holds a giant, otherwise two.</summary>
    internal static int LastLive(List<FinalAscentStage> all, int k)
    {
        // Example: with ten slots and k = 3, the window reaches slot 4 if slot 4 is a giant,
        // otherwise slot 5. For the last slot, k + 1 is past the end, so the result is k + 2;
        // callers clamp it with Mathf.Min.
        return k + (k + 1 < all.Count && Giant(all[k + 1]) ? 1 : 2);
    }

    /// <summary>Whether only the camp of the stage behind slot k stays live: a giant without stays that is neither a descending dome nor a nadir.</summary>
    internal static bool CampOnly(List<FinalAscentStage> all, int k)
    {
        // k equal to all.Count is allowed, because only all[k - 1] is read.
        if (k < 1 || k > all.Count)
        {
            return false;
        }
        FinalAscentStage behind = all[k - 1];
        // Only a giant with no Stays object that is neither a descending dome nor a nadir hands
        // just its camp to the window.
        return Giant(behind) && behind.Stays == null && !FinalAscentChain.DownDomeAt(behind.Ordinal) && !FinalAscentChain.DownNadirAt(behind.Ordinal);
    }

    /// <summary>The first slot the window keeps live from slot k.</summary>
    internal static int FirstLive(List<FinalAscentStage> all, int k)
    {
        // For k = 0 this gives -1, which is why Park clamps it with Mathf.Max(0, ...).
        return CampOnly(all, k) ? k : k - 1;
    }

    private static bool Outside(List<FinalAscentStage> all, int j, int k)
    {
        // Example: with k = 3, nothing camp-only behind and no giant at slot 4, slots 2 to 5 are
        // live and every other slot is outside.
        return j < FirstLive(all, k) || j > LastLive(all, k);
    }

    /// <summary>Whether a lone dome inside the window ahead still waits for its hull to show.</summary>
    private static bool HullWaits(List<FinalAscentStage> all, int j, int k)
    {
        // Slots from k + 2 up to the last live slot only, and only a lone dome that has a root;
        // the slot right ahead goes through GateWaits instead.
        return (j >= k + 2 && j <= LastLive(all, k) && j < all.Count && LoneDome(all[j]) && all[j].Root != null) || GateWaits(all, j, k);
    }

    /// <summary>Whether the lone dome right ahead waits behind its hull gate.</summary>
    private static bool GateWaits(List<FinalAscentStage> all, int j, int k)
    {
        bool waits = j == k + 1 && j < all.Count && LoneDome(all[j]) && all[j].Root != null && FinalAscentSolo.HullGated(all[j].Ordinal);
        if (waits)
        {
            // Starts watching the hull gate every time the gate is found waiting, so each call of
            // HullWaits or GateWaits for that slot calls it again.
            FinalAscentSolo.WatchHullGate();
        }
        return waits;
    }

    /// <summary>Whether a parked object of slot j must stay off while slot k runs.</summary>
    private static bool StaysOff(List<FinalAscentStage> all, int j, int k, GameObject one)
    {
        // An object of the camp-only stage behind that holds its campfire or dressing comes back
        // on, although that slot lies outside the window.
        if (one != null && j == k - 1 && CampOnly(all, k) && HoldsCamp(all[j], one))
        {
            return false;
        }
        // Inside the window, only the root of a lone dome whose hull still waits stays off; its
        // terrain, campfire and dressing may wake.
        return Outside(all, j, k) || (one != null && HullWaits(all, j, k) && one == all[j].Root);
    }

    /// <summary>Whether a lone kiln or citadel dome owns this slot.</summary>
    private static bool LoneDome(FinalAscentStage stage)
    {
        // Ordinal 0 never counts as a lone dome.
        return FinalAscentBuilder.ChainBuild && stage != null && stage.Solo && stage.Ordinal > 0 && (stage.Kind == ChainKind.Kiln || stage.Kind == ChainKind.Citadel);
    }

    /// <summary>New run: forgets everything parked and resets the helpers.</summary>
    internal static void Reset()
    {
        Parked.Clear();
        ParkedAll.Clear();
        Told.Clear();
        // The helpers are reset here so they start from nothing together with the parking state.
        FinalAscentFarThin.Reset();
        FinalAscentHullView.Reset();
        FinalAscentDomeAmbience.Reset();
        FinalAscentSolo.ResetHullGate();
    }

    /// <summary>
    /// Parks a stage root that a late builder woke again.
    /// Anything belonging to the loaded stage, the peak or the summit keeper is left alone, and a root that is already off or no stage's changes nothing, so calling it is always safe.
    /// </summary>
    internal static void Hold(GameObject root, string why)
    {
        FinalAscentStage current = FinalAscentSegments.CurrentStage;
        // Each Under call checks whether a part of the current stage lies inside root, so a root
        // that contains the live stage is never switched off.
        if (root == null || !root.activeSelf || current == null || Under(current.Campfire, root) || Under(current.Dressing, root)
            || Under(current.Terrain, root) || Under(current.Root, root))
        {
            return;
        }
        PeakHandler peak = Singleton<PeakHandler>.Instance;
        if (Under(peak != null ? peak.gameObject : null, root) || Under(FinalAscentBuilder.SummitKeeper != null ? FinalAscentBuilder.SummitKeeper.gameObject : null, root))
        {
            return;
        }
        List<FinalAscentStage> all = new List<FinalAscentStage>(FinalAscentSegments.AllStages());
        // Only an object that is the Root of some stage is parked; any other object returns here
        // unchanged.
        int k = all.FindIndex(one => one.Root == root);
        if (k < 0)
        {
            return;
        }
        // If the slot already holds this root, it is not listed twice; ParkedAll is a set, so
        // adding it again is harmless.
        root.SetActive(false);
        if (!Parked.TryGetValue(k, out List<GameObject> list))
        {
            list = new List<GameObject>();
            Parked[k] = list;
        }
        if (!list.Contains(root))
        {
            list.Add(root);
        }
        ParkedAll.Add(root);
        // Pushes the changed transforms to physics at once, so colliders under the root stop
        // counting before the next physics step.
        Physics.SyncTransforms();
        Plugin.Log.LogInfo("[FinalAscent] Parking: '" + root.name + "' off (" + why + ").");
    }

    /// <summary>A parked builder woken again - never the pack's own business afterwards.</summary>
    internal static void Release(GameObject root)
    {
        if (root == null)
        {
            return;
        }
        // Emptied slot keys are collected first and removed afterwards, because changing a
        // Dictionary while a foreach runs over it throws.
        List<int> empty = new List<int>();
        foreach (KeyValuePair<int, List<GameObject>> park in Parked)
        {
            if (park.Value.Remove(root) && park.Value.Count == 0)
            {
                empty.Add(park.Key);
            }
        }
        foreach (int key in empty)
        {
            Parked.Remove(key);
        }
        ParkedAll.Remove(root);
        // The root is switched on only when it is off itself; an object that is off through a
        // parent stays so.
        if (!root.activeSelf)
        {
            root.SetActive(true);
        }
    }

    /// <summary>
    /// Parks around a newly entered stage once its terrain stands (waiting at most thirty seconds) and three more frames have passed,
    /// provided that stage is still the current one.
    /// </summary>
    internal static void ApplyLater(FinalAscentStage entering, string why)
    {
        if (!FinalAscent.Active || entering == null)
        {
            return;
        }
        // Without a plugin instance there is nothing to run a coroutine on, so the switch happens
        // at once and without the wait.
        if (Plugin.Instance == null)
        {
            Apply(entering, why);
            return;
        }
        Plugin.Instance.StartCoroutine(WhenStanding(entering, why));
    }

    private static IEnumerator WhenStanding(FinalAscentStage entering, string why)
    {
        // Real time, so a paused or slowed game clock does not stretch the thirty-second limit.
        float until = Time.realtimeSinceStartup + 30f;
        // The wait also ends at once if the stage has no terrain object.
        while (Time.realtimeSinceStartup < until && entering.Terrain != null && !entering.Terrain.activeInHierarchy)
        {
            yield return null;
        }
        for (int i = 0; i < 3; i++)
        {
            yield return null;
        }
        // If the player has moved on during the wait, this pass is dropped; the newer stage change
        // brings its own.
        if (FinalAscentSegments.CurrentStage == entering)
        {
            yield return ApplyOverFrames(entering, why);
        }
    }

    /// <summary>Unparks and parks around the current stage at once, then runs the follow-ups of a stage change.</summary>
    internal static void Apply(FinalAscentStage current, string why)
    {
        if (!FinalAscent.Active || current == null)
        {
            return;
        }
        // Run is guarded on its own, so AfterApply still runs when parking throws.
        try
        {
            FinalAscentHullView.Watch();
            Run(current, why);
        }
        catch (System.Exception error)
        {
            Plugin.Log.LogError($"{Tag} Parking passed stages failed ({why}): {error}");
        }
        AfterApply(current, why);
    }

    /// <summary>
    /// The same run with the work spread over frames: unparking first, parking a frame later unless a new build started meanwhile,
    /// and the follow-ups one frame after that.
    /// </summary>
    internal static IEnumerator ApplyOverFrames(FinalAscentStage current, string why)
    {
        if (!FinalAscent.Active || current == null)
        {
            yield break;
        }
        List<FinalAscentStage> all = null;
        int k = -1;
        int back = 0;
        bool planned = false;
        // Snapshot of the build counter; if it changes during the frame wait below, the stage list
        // captured in Plan may no longer match the world.
        int built = FinalAscentSegments.BuildGeneration;
        try
        {
            FinalAscentHullView.Watch();
            planned = Plan(current, why, out all, out k);
            if (planned)
            {
                back = Unpark(all, k);
            }
        }
        catch (System.Exception error)
        {
            Plugin.Log.LogError($"{Tag} Unparking stages failed ({why}): {error}");
        }
        // Unparking and parking happen in different frames, so one frame does not carry the cost
        // of both switches.
        yield return null;
        // Stopping here also skips AfterApply for this pass.
        if (built != FinalAscentSegments.BuildGeneration)
        {
            yield break;
        }
        try
        {
            if (planned)
            {
                Park(current, why, all, k, back);
            }
        }
        catch (System.Exception error)
        {
            Plugin.Log.LogError($"{Tag} Parking passed stages failed ({why}): {error}");
        }
        // The follow-ups come one more frame later, after the parked state has settled.
        yield return null;
        AfterApply(current, why);
    }

    /// <summary>Everything running once per segment change no matter how the window was applied - ambience, domes, audio, particles, far thinning.</summary>
    private static void AfterApply(FinalAscentStage current, string why)
    {
        try
        {
            FinalAscentDomeAmbience.Watch();
        }
        catch (System.Exception error)
        {
            Plugin.Log.LogError($"{Tag} Dome ambience watch failed ({why}): {error}");
        }
        // Each follow-up has its own try, so one failing does not stop the ones after it. The
        // three thrift calls share one, so a throw in the first skips the other two.
        try
        {
            FinalAscentSolo.BehindStageChanged(current);
        }
        catch (System.Exception error)
        {
            Plugin.Log.LogError($"{Tag} Hull behind a descending dome failed ({why}): {error}");
        }
        try
        {
            FinalAscentAudioGovernor.StageChanged();
            FinalAscentThriftParticles.StageChanged();
            FinalAscentThriftExperiments.StageChanged(current, why);
        }
        catch (System.Exception error)
        {
            Plugin.Log.LogWarning($"[FinalAscent] Thrift stage change ({why}) failed: {error.Message}");
        }
        try
        {
            FinalAscentFarThin.StageChanged(current, why);
        }
        catch (System.Exception error)
        {
            Plugin.Log.LogWarning($"[FinalAscent] Far thinning / stage frames ({why}) failed: {error.Message}");
        }
    }

    /// <summary>Builders currently parked.</summary>
    internal static int ParkedCount
    {
        get
        {
            return ParkedAll.Count;
        }
    }

    /// <summary>Whether one object is one this pack parked.</summary>
    internal static bool IsParked(GameObject one)
    {
        return one != null && ParkedAll.Contains(one);
    }

    private static void Run(FinalAscentStage current, string why)
    {
        if (!Plan(current, why, out List<FinalAscentStage> all, out int k))
        {
            return;
        }
        Park(current, why, all, k, Unpark(all, k));
    }

    private static bool Plan(FinalAscentStage current, string why, out List<FinalAscentStage> all, out int k)
    {
        all = null;
        k = -1;
        if (FinalAscentLight.Baking)
        {
            Plugin.Log.LogInfo("[FinalAscent] Parking skipped (" + why + "): light bake still running.");
            // Returns false so that neither Unpark nor Park runs while the bake is busy.
            return false;
        }
        // A fresh copy of the stage list, so the slot numbers stay fixed for this whole pass.
        all = new List<FinalAscentStage>(FinalAscentSegments.AllStages());
        k = all.IndexOf(current);
        // A stage that is not in the list gives k = -1, and the pass stops.
        return k >= 0;
    }

    /// <summary>Candidates picked, the stays - portals, the rescue beacon, the keeper - kept whole, then parked for real.</summary>
    private static void Park(FinalAscentStage current, string why, List<FinalAscentStage> all, int k, int back)
    {
        // waken collects roots that will stay off even though their slot is near: lone domes whose
        // hull waits, and lone domes just past the window. Their contents are kept out of keep, so
        // they never block their own root from being picked.
        int last = LastLive(all, k);
        List<GameObject> waken = new List<GameObject>();
        // The scan always covers at least two slots ahead, even when a giant shortens the window
        // to one. Example: k = 3 with a giant at slot 4 gives last = 4, so slot 5 is still checked
        // and a lone dome there joins waken.
        for (int j = k + 1; j <= Mathf.Max(last, k + 2) && j < all.Count; j++)
        {
            if (HullWaits(all, j, k) || (j > last && LoneDome(all[j]) && all[j].Root != null))
            {
                waken.Add(all[j].Root);
            }
        }
        // lit holds the roots of live slots and fire holds the campfires of live slots, so an
        // outside slot that shares one of them never switches it off.
        HashSet<GameObject> lit = new HashSet<GameObject>();
        HashSet<GameObject> fire = new HashSet<GameObject>();
        List<Transform> keep = new List<Transform>();

        // The camp-only stage behind keeps just its campfire and dressing live; the rest of that
        // stage is treated like any other outside slot.
        FinalAscentStage camp = CampOnly(all, k) ? all[k - 1] : null;
        if (camp != null)
        {
            Keep(keep, camp.Campfire);
            Keep(keep, camp.Dressing);
            if (camp.Campfire != null)
            {
                fire.Add(camp.Campfire);
            }
        }

        // Everything that belongs to a live slot goes into keep, so Pick refuses any outside
        // candidate that contains one of these objects.
        for (int j = Mathf.Max(0, FirstLive(all, k)); j <= Mathf.Min(all.Count - 1, last); j++)
        {
            FinalAscentStage one = all[j];
            Keep(keep, one.Root, waken);
            Keep(keep, one.Terrain, waken);
            Keep(keep, one.Campfire, waken);
            Keep(keep, one.Dressing, waken);
            Keep(keep, one.Stays, waken);
            if (one.Root != null && !waken.Contains(one.Root))
            {
                lit.Add(one.Root);
            }
            if (one.Campfire != null)
            {
                fire.Add(one.Campfire);
            }
        }
        PeakHandler peak = Singleton<PeakHandler>.Instance;
        // The peak, the summit keeper, every character and the map handler are always kept,
        // whatever slot they sit under.
        Keep(keep, peak != null ? peak.gameObject : null);
        Keep(keep, FinalAscentBuilder.SummitKeeper != null ? FinalAscentBuilder.SummitKeeper.gameObject : null);
        foreach (Character survivor in Character.AllCharacters)
        {
            Keep(keep, survivor != null ? survivor.gameObject : null);
        }
        MapHandler map = Singleton<MapHandler>.Instance;
        Keep(keep, map != null ? map.gameObject : null);
        // The campfire of the map segment the current stage points at is never picked, even when
        // its slot is outside the window.
        GameObject lockedPortal = map != null && map.segments != null && current.SegmentIndex < map.segments.Length ? FinalAscentSegments.CampfireOf(map.segments[current.SegmentIndex]) : null;

        int stages = 0;
        int parked = 0;
        bool counting = Plugin.Diagnosing;
        Census census = new Census();
        Stopwatch watch = Stopwatch.StartNew();
        int sent = 0;
        // Objects already listed as parked but switched on again by something else are switched
        // off here when they still belong off. They stay in their lists, and sent counts them.
        foreach (KeyValuePair<int, List<GameObject>> done in Parked)
        {
            foreach (GameObject one in done.Value)
            {
                if (one != null && one.activeSelf && StaysOff(all, done.Key, k, one))
                {
                    one.SetActive(false);
                    sent++;
                }
            }
        }
        // A new list per slot; a slot that yields no picks gets no entry in Parked.
        for (int j = 0; j < all.Count; j++)
        {
            FinalAscentStage one = all[j];
            List<GameObject> picks = new List<GameObject>();
            // Inside the window, only a lone dome root whose hull waits can be picked; any other
            // live slot is skipped.
            if (!Outside(all, j, k))
            {
                if (!HullWaits(all, j, k) || !Pick(picks, one.Root, keep))
                {
                    continue;
                }
                Plugin.Log.LogInfo(Tag + $" Parking: single {one.Kind} slot {j + 1} off while slot {k + 1} runs - its hull " + (GateWaits(all, j, k)
                    ? $"waits for the climb of slot {j}."
                    : $"shows from slot {j} on."));
            }
            else
            {
                bool camper = one == camp;
                // A root that is already parked counts as cleared, so parts lying under it are not
                // picked again on their own.
                bool cleared = one.Root != null && ParkedAll.Contains(one.Root);
                // The camp stage root is left on when it contains its campfire or dressing,
                // because those must stay live.
                if (one.Root != null && !lit.Contains(one.Root) && !cleared && !(camper && HoldsCamp(one, one.Root)))
                {
                    cleared = Pick(picks, one.Root, keep);
                }
                // Terrain is picked on its own only when the root does not already cover it, and
                // never when it holds the camp.
                if (one.Terrain != null && ((!cleared || !Under(one.Terrain, one.Root)) && !(camper && HoldsCamp(one, one.Terrain))))
                {
                    Pick(picks, one.Terrain, keep);
                }
                // The camp stage never loses its campfire or dressing here; for other slots the
                // campfire is also spared when it is the locked portal or a live slot's campfire.
                if (!camper && one.Campfire != null && one.Campfire != lockedPortal && !fire.Contains(one.Campfire) && (!cleared || !Under(one.Campfire, one.Root)))
                {
                    Pick(picks, one.Campfire, keep);
                }
                if (!camper && one.Dressing != null && (!cleared || !Under(one.Dressing, one.Root)))
                {
                    Pick(picks, one.Dressing, keep);
                }
            }
            if (picks.Count == 0)
            {
                continue;
            }
            if (!Parked.TryGetValue(j, out List<GameObject> list))
            {
                list = new List<GameObject>();
                Parked[j] = list;
            }
            foreach (GameObject pick in picks)
            {
                if (counting)
                {
                    census.Add(pick);
                }
                // Census reads the objects before they are switched off, since it counts only
                // active children.
                pick.SetActive(false);
                list.Add(pick);
                ParkedAll.Add(pick);
                parked++;
            }
            stages++;
        }
        watch.Stop();

        // With nothing newly parked, transforms are not synced and no frame sample is taken; a
        // short line is logged only if something was parked again or unparked.
        if (stages == 0)
        {
            if (sent > 0)
            {
                Plugin.Log.LogInfo($"{Tag} Parking ({why}): stage {k + 1}/{all.Count}, {sent} woken object(s) parked again.");
            }
            else if (back > 0)
            {
                Plugin.Log.LogInfo($"{Tag} Parking ({why}): stage {k + 1}/{all.Count}, nothing new to park.");
            }
            return;
        }
        Physics.SyncTransforms();
        string line = $"{Tag} Parked ({why}) at stage {k + 1}/{all.Count} (live {Mathf.Max(0, FirstLive(all, k)) + 1}-{Mathf.Min(all.Count - 1, LastLive(all, k)) + 1}"
            + $"{(camp != null ? $", stage {k} camp only" : "")}): {stages} stage(s) behind or ahead, {parked} object(s) off"
            + (counting ? $" - {census.Transforms} transforms, {census.Renderers} renderers, {census.Colliders} colliders, {census.Lights} lights, "
                + $"{census.Particles} particle systems, {census.Audio} audio sources ({census.Playing} playing)" : "")
            + $"; {ParkedAll.Count} parked in all" + (sent > 0 ? $", {sent} woken one(s) again" : "")
            + $", switch {watch.Elapsed.TotalMilliseconds:F0} ms";
        // The summary is logged only after the frame sample, so it also shows how smooth the game
        // ran after the switch.
        if (Plugin.Instance != null)
        {
            Plugin.Instance.StartCoroutine(SampleThenLog(line));
        }
        else
        {
            Plugin.Log.LogInfo(line + ".");
        }
    }

    /// <summary>
    /// Everything parked at stages the window covers again goes back on, except what must stay off there.
    /// The camp-only stage behind is handled the same way, so its camp wakes while the rest stays parked.
    /// </summary>
    private static int Unpark(List<FinalAscentStage> all, int k)
    {
        List<int> back = new List<int>();
        // Keys are collected first because Parked is changed while the chosen slots are handled.
        foreach (int key in Parked.Keys)
        {
            if (!Outside(all, key, k) || (key == k - 1 && CampOnly(all, k)))
            {
                back.Add(key);
            }
        }
        // Sorted so the first slot woken is the lowest one, which the log names.
        back.Sort();
        Stopwatch watch = Stopwatch.StartNew();
        int objects = 0;
        int stages = 0;
        int first = -1;
        foreach (int j in back)
        {
            List<GameObject> parkedOnes = Parked[j];
            List<GameObject> kept = new List<GameObject>();
            foreach (GameObject one in parkedOnes)
            {
                // What must still stay off goes into kept and remains parked under the same slot.
                if (one != null && StaysOff(all, j, k, one))
                {
                    kept.Add(one);
                    continue;
                }
                if (one != null)
                {
                    one.SetActive(true);
                    objects++;
                }
                // Destroyed entries fail the null checks above, are not added to kept and so drop
                // out of both lists.
                ParkedAll.Remove(one);
            }
            // A slot whose objects all stay off is left untouched; otherwise its list is replaced
            // by what stayed, or removed when nothing did.
            if (kept.Count != parkedOnes.Count)
            {
                stages++;
                first = first < 0 ? j : first;
                if (kept.Count > 0)
                {
                    Parked[j] = kept;
                }
                else
                {
                    Parked.Remove(j);
                }
            }
        }
        if (stages == 0)
        {
            return 0;
        }
        Physics.SyncTransforms();
        Plugin.Log.LogInfo(
            $"{Tag} Unparked at stage {k + 1}: {stages} stage(s) from {first + 1} on, {objects} object(s) "
            + $"back on (coming within reach, or a restore behind the parked line), switch {watch.Elapsed.TotalMilliseconds:F0} ms.");
        // Park uses this count only to choose its log line when it finds nothing new to park.
        return objects;
    }

    private static bool Pick(List<GameObject> picks, GameObject one, List<Transform> keep)
    {
        // Already off, already parked or already picked in this pass all mean there is nothing to
        // do.
        if (one == null || !one.activeSelf || ParkedAll.Contains(one) || picks.Contains(one))
        {
            return false;
        }
        // Candidates that contain any kept transform are refused, because switching them off would
        // also turn off something that must stay live.
        foreach (Transform lives in keep)
        {
            if (lives.IsChildOf(one.transform))
            {
                if (Told.Add(one))
                {
                    Plugin.Log.LogWarning("[FinalAscent] Parking: '" + one.name + "' holds '" + lives.name + "', still needed - stays on.");
                }
                return false;
            }
        }
        picks.Add(one);
        return true;
    }

    private static void Keep(List<Transform> keep, GameObject one)
    {
        if (one != null)
        {
            keep.Add(one.transform);
        }
    }

    /// <summary>An object lying under a root that waits parked is left out of the live list.</summary>
    private static void Keep(List<Transform> keep, GameObject one, List<GameObject> waiting)
    {
        if (one == null)
        {
            return;
        }
        foreach (GameObject held in waiting)
        {
            if (Under(one, held))
            {
                return;
            }
        }
        keep.Add(one.transform);
    }

    private static bool HoldsCamp(FinalAscentStage stage, GameObject one)
    {
        return Under(stage.Campfire, one) || Under(stage.Dressing, one);
    }

    private static bool Under(GameObject member, GameObject root)
    {
        // Unity's IsChildOf also counts the object itself, so an object is under itself, and
        // either side being null gives false.
        return member != null && root != null && member.transform.IsChildOf(root.transform);
    }

    private static IEnumerator SampleThenLog(string line)
    {
        // Example: if the 120 frames add up to 1.2 s, the log shows a mean of 10.0 ms.
        yield return new WaitForSecondsRealtime(SampleAfter);
        float total = 0f;
        float worst = 0f;
        for (int i = 0; i < SampleFrames; i++)
        {
            yield return null;
            // Unscaled time, so a changed time scale does not bend the measured frame times.
            total += Time.unscaledDeltaTime;
            worst = Mathf.Max(worst, Time.unscaledDeltaTime);
        }
        Plugin.Log.LogInfo(line + $"; frame time {SampleFrames} frames {SampleAfter:0} s later: mean "
            + $"{total / SampleFrames * 1000f:F1} ms, worst {worst * 1000f:F1} ms.");
    }

    /// <summary>Component tally of the objects parked in one pass, gathered only while diagnosing.</summary>
    private sealed class Census
    {
        internal int Transforms;
        internal int Renderers;
        internal int Colliders;
        internal int Lights;
        internal int Particles;
        internal int Audio;
        internal int Playing;

        internal void Add(GameObject one)
        {
            // Only active children are counted, passing false to GetComponentsInChildren.
            // Transforms and particle systems count whether enabled or not, while renderers,
            // colliders, lights and audio sources count only when enabled.
            Transforms += one.GetComponentsInChildren<Transform>(false).Length;
            foreach (Renderer renderer in one.GetComponentsInChildren<Renderer>(false))
            {
                Renderers += renderer.enabled ? 1 : 0;
            }
            foreach (Collider collider in one.GetComponentsInChildren<Collider>(false))
            {
                Colliders += collider.enabled ? 1 : 0;
            }
            foreach (Light light in one.GetComponentsInChildren<Light>(false))
            {
                Lights += light.enabled ? 1 : 0;
            }
            Particles += one.GetComponentsInChildren<ParticleSystem>(false).Length;
            foreach (AudioSource source in one.GetComponentsInChildren<AudioSource>(false))
            {
                Audio += source.enabled ? 1 : 0;
                Playing += source.isPlaying ? 1 : 0;
            }
        }
    }
}
