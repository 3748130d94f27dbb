/*
 * Keeps a window of final-ascent stages switched on around the current stage and deactivates
 * everything outside it, recording what it switched off per stage slot so that exactly those
 * objects can be switched back on later. Apply runs synchronously, while ApplyLater and
 * ApplyOverFrames run as coroutines, and all of them go through the same steps. Plan snapshots the
 * stage list and finds the current slot, Unpark reactivates slots that are back inside the window,
 * and Park deactivates what lies outside it. AfterApply then notifies the ambience, audio and
 * particle helpers. The parked state lives in static collections across calls until Reset clears
 * it, and Pick refuses any object that is or contains a keeper.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    /// <summary>
    /// The final ascent's stages are stacked on top of each other, so everyone past stage N
    /// runs on N stages worth of objects. Stage mode parks the stages outside a window around
    /// the current one (one behind, two ahead) by switching their roots, terrain, campfires and
    /// dressing off, and switches them back on once they come within reach again.
    ///
    /// Characters, the peak and map handlers, the summit keeper and the stages inside the
    /// window stay on, and so does anything that holds one of them. A lone dome's root two
    /// slots ahead is parked on its own while its hull stays shown.
    /// </summary>
    internal static class FinalAscentParking
    {
        private const string Tag = "[FinalAscent]";

        // The frame check runs this long after a park, over this many frames.
        private const float SampleAfter = 10f;
        /// <summary>
        /// Used by SampleThenLog, which averages frame times over these frames after waiting
        /// SampleAfter real seconds.
        /// </summary>
        private const int SampleFrames = 120;

        // How far ahead of the current stage objects stay on: the stage and two ahead.
        private const int Ahead = 2;

        // What each parked stage holds off, so unparking can wake exactly those.
        private static readonly Dictionary<int, List<GameObject>> Parked = new Dictionary<int, List<GameObject>>();
        /// <summary>
        /// Flat set of every object currently recorded in Parked, so IsParked and Pick can check
        /// membership without walking the per-slot lists.
        /// </summary>
        private static readonly HashSet<GameObject> ParkedAll = new HashSet<GameObject>();
        /// <summary>
        /// Objects already warned about in Pick, so each warning is logged once until Reset.
        /// </summary>
        private static readonly HashSet<GameObject> Told = new HashSet<GameObject>();

        private static bool Outside(int j, int k)
        {
            // With Ahead = 2 the window runs from slot k - 1 to slot k + 2. For k = 5, slots 4 to
            // 7 stay on, while slot 3 and below and slot 8 and above are outside.
            return j <= k - 2 || j > k + Ahead;
        }

        private static bool HullWaits(List<FinalAscentStage> all, int j, int k)
        {
            // The two bounds together accept only j equal to k + 2, and only when that slot
            // exists, is a lone dome and has a root.
            return j >= k + 2 && j <= k + 2 && j < all.Count && LoneDome(all[j]) && all[j].Root != null;
        }

        /// <summary>
        /// True when a parked object belongs off - outside the window, or the lone dome's root
        /// that is parked while its hull shows.
        /// </summary>
        private static bool StaysOff(List<FinalAscentStage> all, int j, int k, GameObject one)
        {
            // Unpark uses this to decide what stays in a slot's list, and Park uses it to switch
            // woken objects off again. Inside the window only the waiting lone-dome root itself
            // counts, not its terrain, campfire or dressing.
            return Outside(j, k) || (one != null && HullWaits(all, j, k) && one == all[j].Root);
        }

        private static bool LoneDome(FinalAscentStage stage)
        {
            // A lone dome is a Solo Kiln or Citadel stage with an ordinal above zero, and only
            // while a chain build is on.
            return FinalAscentBuilder.ChainBuild && stage != null && stage.Solo && stage.Ordinal > 0
                   && (stage.Kind == ChainKind.Kiln || stage.Kind == ChainKind.Citadel);
        }

        /// <summary>
        /// Drops the parked lists for a fresh run.
        /// </summary>
        internal static void Reset()
        {
            // Clearing Told as well means holder warnings are logged again in the new run.
            Parked.Clear();
            ParkedAll.Clear();
            Told.Clear();
            FinalAscentHullView.Reset();
            FinalAscentDomeAmbience.Reset();
        }

        /// <summary>
        /// Applies once the entering stage's terrain is active again - waiting at most thirty
        /// seconds for it, then three more frames - and only if that stage is still the current one.
        /// </summary>
        internal static void ApplyLater(FinalAscentStage entering, string why)
        {
            if (!FinalAscent.Active || entering == null)
            {
                return;
            }

            // Without the plugin behaviour there is nothing to run a coroutine on, so the whole
            // apply happens at once, within one frame.
            if (Plugin.Instance == null)
            {
                Apply(entering, why);
                return;
            }

            Plugin.Instance.StartCoroutine(WhenStanding(entering, why));
        }

        private static IEnumerator WhenStanding(FinalAscentStage entering, string why)
        {
            float until = Time.realtimeSinceStartup + 30f;
            // A null terrain ends the wait at once. Otherwise the loop polls every frame until the
            // terrain is active in the hierarchy or thirty real seconds pass, and the apply goes
            // ahead in both cases.
            while (Time.realtimeSinceStartup < until && entering.Terrain != null && !entering.Terrain.activeInHierarchy)
            {
                yield return null;
            }

            for (int i = 0; i < 3; i++)
            {
                yield return null;
            }

            // If another stage became current during the wait, this apply is dropped entirely,
            // including AfterApply.
            if (FinalAscentSegments.CurrentStage == entering)
            {
                yield return ApplyOverFrames(entering, why);
            }
        }

        internal static void Apply(FinalAscentStage current, string why)
        {
            if (!FinalAscent.Active || current == null)
            {
                return;
            }

            // A failure here is logged, but AfterApply still runs below so the follow-up helpers
            // hear about the stage change.
            try
            {
                FinalAscentHullView.Watch();
                Run(current, why);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(Tag + " Parking passed stages failed (" + why + "): " + e);
            }

            AfterApply(current, why);
        }

        /// <summary>
        /// Spreads an apply over frames: unparks what came within reach, waits a frame, parks
        /// what fell outside the window, waits another frame and then runs the follow-up work.
        /// Stops after the first frame if another build came in meanwhile.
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

            // Snapshot of the build generation, compared after the first yield to detect a rebuild
            // in between.
            int built = FinalAscentSegments.BuildGeneration;

            try
            {
                FinalAscentHullView.Watch();
                // When Plan returns false (a light bake is running, or the current stage is not in
                // the list), nothing is unparked or parked, but both frames still pass and
                // AfterApply still runs.
                planned = Plan(current, why, out all, out k);
                if (planned)
                {
                    back = Unpark(all, k);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(Tag + " Unparking stages failed (" + why + "): " + e);
            }

            yield return null;
            // After a rebuild, all and k may describe stale stages, so the method stops here and
            // skips both Park and AfterApply.
            if (built != FinalAscentSegments.BuildGeneration)
            {
                yield break;
            }

            try
            {
                if (planned)
                {
                    // back is Unpark's woken count, which Park uses only to choose its log line
                    // when nothing new gets parked.
                    Park(current, why, all, k, back);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(Tag + " Parking passed stages failed (" + why + "): " + e);
            }

            yield return null;
            AfterApply(current, why);
        }

        private static void AfterApply(FinalAscentStage current, string why)
        {
            // Kept in its own try so that an ambience failure does not stop the thrift helpers
            // below from being told.
            try
            {
                FinalAscentDomeAmbience.Watch();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(Tag + " Dome ambience watch failed (" + why + "): " + e);
            }

            try
            {
                FinalAscentAudioGovernor.StageChanged();
                FinalAscentThriftParticles.StageChanged();
                FinalAscentThriftExperiments.StageChanged(current, why);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(Tag + " Thrift stage change (" + why + ") failed: " + e.Message);
            }
        }

        internal static bool IsParked(GameObject one)
        {
            return one != null && ParkedAll.Contains(one);
        }

        private static void Run(FinalAscentStage current, string why)
        {
            // C# evaluates arguments left to right, so Unpark runs and returns its woken count
            // before Park's body starts, the same order ApplyOverFrames spreads over two frames.
            if (Plan(current, why, out List<FinalAscentStage> all, out int k))
            {
                Park(current, why, all, k, Unpark(all, k));
            }
        }

        private static bool Plan(FinalAscentStage current, string why, out List<FinalAscentStage> all, out int k)
        {
            all = null;
            k = -1;

            if (FinalAscentLight.Baking)
            {
                Plugin.Log.LogInfo(Tag + " Parking skipped (" + why + "): light bake still running.");
                return false;
            }

            // Copied into a list so that IndexOf and the indexed loops in Park and Unpark all work
            // on one fixed snapshot.
            all = new List<FinalAscentStage>(FinalAscentSegments.AllStages());
            k = all.IndexOf(current);
            return k >= 0;
        }

        private static void Park(FinalAscentStage current, string why, List<FinalAscentStage> all, int k, int back)
        {
            // Lone-dome roots two slots ahead: what sits under them does not become a keeper.
            List<GameObject> ahead = new List<GameObject>();
            // The loop runs exactly once, for p = k + 2, the only slot HullWaits accepts.
            for (int p = k + 2; p <= k + 2; p++)
            {
                if (HullWaits(all, p, k))
                {
                    ahead.Add(all[p].Root);
                }
            }

            HashSet<GameObject> aheadRoots = new HashSet<GameObject>();
            HashSet<GameObject> aheadFires = new HashSet<GameObject>();
            // Transforms that must stay on. Pick refuses any object that is one of these or
            // contains one.
            var keep = new List<Transform>();
            // The window clamped to the list. For k = 0 with 10 stages, lo = 0 and hi = 2.
            int lo = Mathf.Max(0, k - 1);
            int hi = Mathf.Min(all.Count - 1, k + Ahead);

            for (int j = lo; j <= hi; j++)
            {
                FinalAscentStage st = all[j];
                // Parts under a waiting lone-dome root, including the root itself because
                // IsChildOf counts a transform as its own child, are not added as keepers, so that
                // root can still be picked below.
                Keep(keep, st.Root, ahead);
                Keep(keep, st.Terrain, ahead);
                Keep(keep, st.Campfire, ahead);
                Keep(keep, st.Dressing, ahead);
                Keep(keep, st.Stays, ahead);

                // Window roots, other than a waiting one, that an outside slot sharing the same
                // root object must not park.
                if (st.Root != null && !ahead.Contains(st.Root))
                {
                    aheadRoots.Add(st.Root);
                }

                if (st.Campfire != null)
                {
                    aheadFires.Add(st.Campfire);
                }
            }

            // The peak handler, summit keeper, every character and the map handler are kept no
            // matter where they sit in the hierarchy.
            PeakHandler peak = Singleton<PeakHandler>.Instance;
            Keep(keep, peak != null ? peak.gameObject : null);
            Keep(keep, FinalAscentBuilder.SummitKeeper != null ? FinalAscentBuilder.SummitKeeper.gameObject : null);
            foreach (Character one in Character.AllCharacters)
            {
                Keep(keep, one != null ? one.gameObject : null);
            }

            MapHandler map = Singleton<MapHandler>.Instance;
            Keep(keep, map != null ? map.gameObject : null);
            // Campfire of the current stage's map segment. It is null when the map or its segments
            // are missing, or when the index lies past the array.
            GameObject waiting = map != null && map.segments != null && current.SegmentIndex < map.segments.Length
                ? FinalAscentSegments.CampfireOf(map.segments[current.SegmentIndex]) : null;

            int parkedStages = 0;
            int parkedObjects = 0;
            bool measure = Plugin.Diagnosing;
            var census = new Census();
            var stopwatch = Stopwatch.StartNew();

            // Parked objects that came back on while their slot still belongs off go off again.
            int reopened = 0;
            // Objects here are already recorded in Parked and ParkedAll, so they are only switched
            // off again and not re-added.
            foreach (KeyValuePair<int, List<GameObject>> entry in Parked)
            {
                foreach (GameObject one in entry.Value)
                {
                    if (one != null && one.activeSelf && StaysOff(all, entry.Key, k, one))
                    {
                        one.SetActive(false);
                        reopened++;
                    }
                }
            }

            for (int j = 0; j < all.Count; j++)
            {
                FinalAscentStage st = all[j];
                var picks = new List<GameObject>();
                // Inside the window, only a waiting lone-dome root is ever picked. Every other
                // stage in the window is skipped.
                if (!Outside(j, k))
                {
                    // Inside the window only a lone dome's root is parked, while its hull shows.
                    if (!HullWaits(all, j, k) || !Pick(picks, st.Root, keep))
                    {
                        continue;
                    }

                    Plugin.Log.LogInfo(Tag + " Parking: single " + st.Kind + " slot " + (j + 1)
                                       + " off while slot " + (k + 1) + " runs - its hull "
                                       + "shows from slot " + j + " on.");
                }
                else
                {
                    // A root parked in an earlier round already hides its children, so they need
                    // not be picked again.
                    bool nested = st.Root != null && ParkedAll.Contains(st.Root);

                    // A parked root already holds everything under it off.
                    if (st.Root != null && !aheadRoots.Contains(st.Root) && !nested)
                    {
                        // nested becomes true only if the root is actually picked. If a keeper
                        // blocks it, terrain, campfire and dressing are each considered on their
                        // own.
                        nested = Pick(picks, st.Root, keep);
                    }

                    // Parts under a parked root are skipped because deactivating the root already
                    // hides them, while parts outside the root's hierarchy are picked separately.
                    // A stage's Stays object is only ever a keeper and is never picked.
                    if (st.Terrain != null && (!nested || !Under(st.Terrain, st.Root)))
                    {
                        Pick(picks, st.Terrain, keep);
                    }

                    // The campfire the current segment waits at stays on.
                    if (st.Campfire != null && st.Campfire != waiting && !aheadFires.Contains(st.Campfire)
                        && (!nested || !Under(st.Campfire, st.Root)))
                    {
                        Pick(picks, st.Campfire, keep);
                    }

                    if (st.Dressing != null && (!nested || !Under(st.Dressing, st.Root)))
                    {
                        Pick(picks, st.Dressing, keep);
                    }
                }

                if (picks.Count == 0)
                {
                    continue;
                }

                // Lists accumulate per slot across rounds, so a slot parked over several calls
                // gains entries each time.
                if (!Parked.TryGetValue(j, out List<GameObject> list))
                {
                    list = new List<GameObject>();
                    Parked[j] = list;
                }

                foreach (GameObject one in picks)
                {
                    // The census runs before SetActive(false) because GetComponentsInChildren with
                    // false counts only objects active in the hierarchy, so counting afterwards
                    // would find nothing.
                    if (measure)
                    {
                        census.Add(one);
                    }

                    one.SetActive(false);
                    list.Add(one);
                    ParkedAll.Add(one);
                    parkedObjects++;
                }

                parkedStages++;
            }

            stopwatch.Stop();

            // When nothing new was parked, the early return also skips SyncTransforms and the
            // frame-time sample.
            if (parkedStages == 0)
            {
                if (reopened > 0)
                {
                    Plugin.Log.LogInfo(Tag + " Parking (" + why + "): stage " + (k + 1) + "/" + all.Count
                                       + ", " + reopened + " woken object(s) parked again.");
                }
                else if (back > 0)
                {
                    Plugin.Log.LogInfo(Tag + " Parking (" + why + "): stage " + (k + 1) + "/" + all.Count
                                       + ", nothing new to park.");
                }
                return;
            }

            // Flush the switch's transform changes to physics once, right here.
            Physics.SyncTransforms();

            // Component counts appear in the line only while diagnosing, since the census is
            // gathered only then.
            string tail = measure
                ? " - " + census.Transforms + " transforms, " + census.Renderers + " renderers, "
                + census.Colliders + " colliders, " + census.Lights + " lights, " + census.Particles
                + " particle systems, " + census.Audio + " audio sources (" + census.Playing + " playing)"
                : "";
            string line = Tag + " Parked (" + why + ") at stage " + (k + 1) + "/" + all.Count
                          + ": " + parkedStages + " stage(s) behind or ahead, "
                          + parkedObjects + " object(s) off" + tail + "; " + ParkedAll.Count + " parked in all"
                          + (reopened > 0 ? ", " + reopened + " woken one(s) again" : "")
                          + ", switch " + stopwatch.Elapsed.TotalMilliseconds.ToString("F0") + " ms";
            // The park line is logged from the coroutine about ten seconds later, with frame-time
            // figures appended.
            if (Plugin.Instance != null)
            {
                Plugin.Instance.StartCoroutine(SampleThenLog(line));
            }
            else
            {
                Plugin.Log.LogInfo(line + ".");
            }
        }

        private static int Unpark(List<FinalAscentStage> all, int k)
        {
            // Slots that are back inside the window get what they hold off switched on again.
            var above = new List<int>();
            // Keys are collected into a separate list first because Parked is modified below, and
            // changing a dictionary while enumerating its keys throws.
            foreach (int key in Parked.Keys)
            {
                if (!Outside(key, k))
                {
                    above.Add(key);
                }
            }
            // Sorted ascending so that firstAbove ends up as the lowest slot that changed.
            above.Sort();

            var stopwatch = Stopwatch.StartNew();
            int woken = 0;
            int changed = 0;
            int firstAbove = -1;
            foreach (int key in above)
            {
                List<GameObject> held = Parked[key];
                var kept = new List<GameObject>();
                foreach (GameObject one in held)
                {
                    // Every key here lies inside the window, so only a waiting lone-dome root can
                    // still stay off.
                    if (one != null && StaysOff(all, key, k, one))
                    {
                        kept.Add(one);
                        continue;
                    }

                    // Destroyed or null entries are not reactivated, and they drop out of the
                    // slot's list because they never reach kept.
                    if (one != null)
                    {
                        one.SetActive(true);
                        woken++;
                    }

                    ParkedAll.Remove(one);
                }

                // Nothing in this slot was woken or dropped, so its list stays as it is.
                if (kept.Count == held.Count)
                {
                    continue;
                }

                changed++;
                firstAbove = firstAbove < 0 ? key : firstAbove;
                if (kept.Count > 0)
                {
                    Parked[key] = kept;
                }
                else
                {
                    Parked.Remove(key);
                }
            }

            if (changed == 0)
            {
                return 0;
            }

            Physics.SyncTransforms();
            Plugin.Log.LogInfo(Tag + " Unparked at stage " + (k + 1) + ": " + changed + " stage(s) from "
                               + (firstAbove + 1) + " on, " + woken + " object(s) "
                               + "back on (coming within reach, or a restore behind the parked line), switch "
                               + stopwatch.Elapsed.TotalMilliseconds.ToString("F0") + " ms.");
            // Zero whenever no slot changed, which Park reads as there having been nothing to
            // unpark.
            return woken;
        }

        private static bool Pick(List<GameObject> picks, GameObject one, List<Transform> keep)
        {
            // Refuses null, already inactive, already parked or already picked objects, so nothing
            // gets recorded twice.
            if (one == null || !one.activeSelf || ParkedAll.Contains(one) || picks.Contains(one))
            {
                return false;
            }

            foreach (Transform k in keep)
            {
                // IsChildOf is also true when k is one's own transform, so a keeper is never
                // picked itself. A stage root holding a character stays on for the same reason.
                if (k.IsChildOf(one.transform))
                {
                    // Told.Add returns false for an object seen before, so each holder is warned
                    // about once per run.
                    if (Told.Add(one))
                    {
                        Plugin.Log.LogWarning(Tag + " Parking: '" + one.name + "' holds '" + k.name
                                              + "', still needed - stays on.");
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

        /// <summary>
        /// Adds a keeper unless it sits under one of the waiting lone-dome roots.
        /// </summary>
        private static void Keep(List<Transform> keep, GameObject one, List<GameObject> waiting)
        {
            if (one == null)
            {
                return;
            }

            foreach (GameObject w in waiting)
            {
                if (Under(one, w))
                {
                    return;
                }
            }

            keep.Add(one.transform);
        }

        private static bool Under(GameObject member, GameObject root)
        {
            // IsChildOf counts a transform as under itself, so Under(x, x) is true when x is not
            // null.
            return member != null && root != null && member.transform.IsChildOf(root.transform);
        }

        // --- frame times after a park ------------------------------------------------------------

        private static IEnumerator SampleThenLog(string line)
        {
            // A realtime wait, so pausing or a changed time scale does not stretch the delay.
            yield return new WaitForSecondsRealtime(SampleAfter);
            float total = 0f;
            float worst = 0f;
            for (int i = 0; i < SampleFrames; i++)
            {
                yield return null;
                // Unscaled frame time. For example, 120 frames totalling 2.4 s give a mean of 20.0
                // ms.
                total += Time.unscaledDeltaTime;
                worst = Mathf.Max(worst, Time.unscaledDeltaTime);
            }

            Plugin.Log.LogInfo(line + "; frame time " + SampleFrames + " frames " + SampleAfter.ToString("0")
                               + " s later: mean " + (total / SampleFrames * 1000f).ToString("F1")
                               + " ms, worst " + (worst * 1000f).ToString("F1") + " ms.");
        }

        // --- churn census ------------------------------------------------------------------------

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
                // Transform and particle-system counts include every active object under one, one
                // itself included. Renderers, colliders, lights and audio sources are counted only
                // when enabled.
                Transforms += one.GetComponentsInChildren<Transform>(false).Length;
                foreach (Renderer r in one.GetComponentsInChildren<Renderer>(false))
                {
                    Renderers += r.enabled ? 1 : 0;
                }

                foreach (Collider c in one.GetComponentsInChildren<Collider>(false))
                {
                    Colliders += c.enabled ? 1 : 0;
                }

                foreach (Light l in one.GetComponentsInChildren<Light>(false))
                {
                    Lights += l.enabled ? 1 : 0;
                }

                Particles += one.GetComponentsInChildren<ParticleSystem>(false).Length;
                foreach (AudioSource a in one.GetComponentsInChildren<AudioSource>(false))
                {
                    Audio += a.enabled ? 1 : 0;
                    Playing += a.isPlaying ? 1 : 0;
                }
            }
        }
    }
}
