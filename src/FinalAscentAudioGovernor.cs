/*
 * Manages looping 3D audio sources during the run, one sweep per second of unscaled time. Frame
 * picks its source list in one of two ways. When the thrift part is live it uses Registry, filled
 * by FullScan or RootScan; otherwise it uses Sources, refound every Rescan seconds. Each loop is
 * then moved between playing, Paused and Stopped by comparing its distance from the listener with
 * multiples of its maxDistance. HoldSleepers turns off play-on-awake for inactive loops under
 * chain roots, and StartHeld later starts them near the listener. Leaving the run calls ResumeAll,
 * which restores every source it touched and resets all shared state.
 */
using System.Collections.Generic;
using Peak;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    // Governs looping 3D sounds during the run: far loops are paused, very far ones are
    // stopped, and both come back when the listener returns within range.
    internal static class FinalAscentAudioGovernor
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Seconds of unscaled time between two sweeps.
        /// </summary>
        private const float Every = 1f;
        /// <summary>
        /// Seconds between full refinds of Sources on the non-registry path.
        /// </summary>
        private const float Rescan = 10f;
        // Pause radius: a loop beyond Leave x its max distance plus Margin is paused.
        private const float Leave = 1.15f;
        private const float Margin = 20f;
        // Resume radius, kept below the pause radius so a source on the boundary does not flicker.
        private const float Return = 1.05f;
        // Stop radius, as a multiple of the source's max distance.
        private const float Drop = 2f;

        /// <summary>
        /// Fallback list, rebuilt from active objects only, since FindObjectsByType without the
        /// inactive flag skips inactive ones.
        /// </summary>
        private static readonly List<AudioSource> Sources = new List<AudioSource>();
        /// <summary>
        /// Sources this governor paused itself; only members are ever unpaused by it, so pauses
        /// made by other code are left alone.
        /// </summary>
        private static readonly HashSet<AudioSource> Paused = new HashSet<AudioSource>();
        /// <summary>
        /// Sources stopped for being beyond the Drop radius; they are restarted through
        /// PlayFromHash once the listener is back within the resume radius.
        /// </summary>
        private static readonly HashSet<AudioSource> Stopped = new HashSet<AudioSource>();
        // Paused sources pulled to the lowest priority; original priority per source for the restore.
        private static readonly Dictionary<AudioSource, int> Raised = new Dictionary<AudioSource, int>();
        /// <summary>
        /// Sources listed by EnvironmentLoopHelper components, gathered only while the ground is
        /// grown; StopForeign checks these even when they are not playing.
        /// </summary>
        private static readonly HashSet<AudioSource> HelperLoops = new HashSet<AudioSource>();
        private static readonly List<EnvironmentLoopHelper> HelperScratch = new List<EnvironmentLoopHelper>();
        /// <summary>
        /// Collects entries to remove from Paused, since a HashSet cannot be changed while it is
        /// being enumerated.
        /// </summary>
        private static readonly List<AudioSource> HoldScratch = new List<AudioSource>();
        /// <summary>
        /// Unity priorities run from 0 (most important) to 256 (least), so this value puts a paused
        /// source last.
        /// </summary>
        private const int LowestPriority = 256;
        /// <summary>
        /// These four counters are reported by Census and reset to zero each time it runs.
        /// </summary>
        private static int _foreignStops;
        /// <summary>
        /// Copy of FinalAscentGrow.AnyGrown from the latest sweep, read by Hold, DropInactiveHolds,
        /// RootScan and ThriftOff.
        /// </summary>
        private static bool _grown;
        private static int _fullScans;
        private static int _rootScans;
        private static readonly List<GameObject> RootScratch = new List<GameObject>();
        private static readonly List<AudioSource> SourceScratch = new List<AudioSource>();
        // Built once so the removals do not allocate a delegate on every call.
        private static readonly System.Predicate<AudioSource> Gone = s => s == null;
        private static float _nextAt;
        private static float _scanAt;
        // Whether a source is owned by a script that plays it itself, cached per source.
        private static readonly Dictionary<AudioSource, bool> Scripted = new Dictionary<AudioSource, bool>();
        private static readonly List<AudioSource> ScriptedScratch = new List<AudioSource>();
        /// <summary>
        /// Starts true, and is set again by StageChanged and ResumeAll; the next registry sweep
        /// then runs FullScan instead of RootScan.
        /// </summary>
        private static bool _fullPending = true;
        /// <summary>
        /// Sleeping loops whose playOnAwake HoldSleepers switched off; Droppable counts them as
        /// self-starting even though the flag now reads false.
        /// </summary>
        private static readonly HashSet<AudioSource> Held = new HashSet<AudioSource>();
        /// <summary>
        /// Held loops already started or seen playing, so StartHeld does not start them again until
        /// they go inactive or StopForeign stops them.
        /// </summary>
        private static readonly HashSet<AudioSource> Woken = new HashSet<AudioSource>();
        /// <summary>
        /// Limits the info log to once per run; ResumeAll clears it.
        /// </summary>
        private static bool _told;
        private static AudioListener _listener;
        /// <summary>
        /// Handle of the active scene whose helper loops were read; -1 forces a reread, and the
        /// luggage field below works the same way.
        /// </summary>
        private static int _helpersScene = -1;
        private static int _luggageScene = -1;
        /// <summary>
        /// Caps the Play calls StartHeld makes in one sweep.
        /// </summary>
        private const int StartsPerSweep = 32;

        /// <summary>
        /// Null until the first StageChanged; FinalAscentThrift.Live(Fix) chooses the registry
        /// path, and Fail(Fix, ...) is used when a scan throws.
        /// </summary>
        internal static FinalAscentThrift.Part Fix;

        /// <summary>
        /// Each stage change requests a full rescan; the join happens only once and passes
        /// ThriftOff and Census as callbacks.
        /// </summary>
        internal static void StageChanged()
        {
            _fullPending = true;
            if (Fix == null)
                Fix = FinalAscentThrift.Join("audio", ThriftOff, null, null, Census, null, false);
        }

        internal static void Frame()
        {
            // Outside the run everything goes back to vanilla.
            if (!FinalAscent.Active || FinalAscentBuilder.Building || !FinalAscentPlace.InRun())
            {
                // Leftover state triggers a single ResumeAll; because that clears every collection
                // checked here, later frames outside the run return at once.
                if (Paused.Count > 0 || Stopped.Count > 0 || Sources.Count > 0 || Registry.Count > 0)
                    ResumeAll();
                return;
            }
            var now = Time.unscaledTime;
            // Frame is called per frame but sweeps at most once per Every second.
            if (now < _nextAt) return;
            _nextAt = now + Every;
            // A cached listener that was destroyed or disabled is replaced by the first one found.
            if (_listener == null || !_listener.isActiveAndEnabled)
                _listener = Object.FindFirstObjectByType<AudioListener>();
            var ear = _listener;
            if (ear == null) return;
            bool lean = FinalAscentThrift.Live(Fix);
            var grown = FinalAscentGrow.AnyGrown;
            _grown = grown;
            if (lean)
            {
                // A failing scan reports and retires the registry instead of breaking the update loop.
                try { if (_fullPending) FullScan(); else RootScan(); }
                catch (System.Exception problem) { FinalAscentThrift.Fail(Fix, problem); lean = false; }
            }
            List<AudioSource> all;
            if (lean)
                all = Registry;
            else
            {
                // A pause or stop made on this path lasts until the next refind at most Rescan
                // seconds later; after that the source is only visited again if it is still found.
                if (now >= _scanAt)
                {
                    _scanAt = now + Rescan;
                    Sources.Clear();
                    foreach (var one in Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
                        if (Loops(one)) Sources.Add(one);
                    DropInactiveHolds();
                    // Helpers are reread here because this path has no RootScan to add them.
                    ReadHelpers(grown);
                }
                all = Sources;
            }
            var here = ear.transform.position;
            int paused = 0, dropped = 0, resumed = 0, dead = 0;
            // Stopping at the Drop radius is allowed only on the registry path or while grown;
            // otherwise far loops are only paused.
            bool watch = lean || grown;
            for (int i = 0; i < all.Count; i++)
            {
                var one = all[i];
                // Destroyed Unity objects compare equal to null, so a source deleted since the
                // scan is counted and skipped here.
                if (one == null) { dead++; continue; }
                bool held = Paused.Contains(one);
                // A held source that went inactive while grown loses its hold and priority change
                // without being unpaused.
                if (held && grown && !one.isActiveAndEnabled)
                {
                    Paused.Remove(one);
                    Release(one);
                    continue;
                }
                // Paused is tested first, so a source counts as either held or stopped, never
                // both, in this sweep.
                bool stopped = !held && Stopped.Contains(one);
                // Loops this code did not pause or stop are left alone when silent, except a
                // helper loop far away with a nonzero playback position.
                if (!held && !stopped && !one.isPlaying)
                {
                    if (grown && HelperLoops.Contains(one) && StopForeign(one, here))
                        dropped++;
                    continue;
                }
                // Example: with maxDistance 100, a playing loop pauses beyond 135 (1.15×100+20),
                // resumes at 105 or less, and may be stopped beyond 200.
                var range = one.maxDistance;
                var away = Vector3.Distance(one.transform.position, here);
                if (stopped)
                {
                    // The listener came back: restart the loop from a hashed offset.
                    if (one.isPlaying || !one.isActiveAndEnabled || !one.loop) { Stopped.Remove(one); continue; }
                    if (away <= range * Return)
                    {
                        Stopped.Remove(one);
                        PlayFromHash(one);
                        resumed++;
                    }
                }
                else if (held)
                {
                    if (away <= range * Return)
                    {
                        Paused.Remove(one);
                        Release(one);
                        // UnPause is skipped for inactive sources; the hold is dropped either way.
                        if (one.isActiveAndEnabled && !one.isPlaying) one.UnPause();
                        resumed++;
                    }
                    else if (watch && away > range * Drop && one.isActiveAndEnabled && Droppable(one))
                    {
                        Paused.Remove(one);
                        Release(one);
                        one.Stop();
                        Stopped.Add(one);
                        dropped++;
                    }
                }
                else if (watch && away > range * Drop && Droppable(one))
                {
                    one.Stop();
                    Stopped.Add(one);
                    dropped++;
                }
                else if (away > range * Leave + Margin)
                {
                    Hold(one);
                    paused++;
                }
            }
            // Only the registry path prunes, because Sources is rebuilt on its own every Rescan
            // seconds.
            if (dead > 0 && lean)
                DropDead();
            int bugs = StartHeld(here);
            if (!_told && paused + dropped > 0)
            {
                _told = true;
                Plugin.Log.LogInfo($"{Tag} Audio governor: {paused + dropped} far looping sounds paused or stopped ({all.Count} " +
                    "looping 3D sources) - real voices stay free for effects.");
            }
            if (paused + resumed + bugs + dropped > 0)
                Plugin.Detail($"{Tag} Audio governor: {paused} paused, {dropped} stopped, {resumed} resumed, {Paused.Count} on hold, " +
                    $"{Stopped.Count} stopped in all, {bugs} woken loops started.");
        }

        private static bool Loops(AudioSource one)
        {
            // Returns true only for looping sources whose spatial blend is at least halfway to 3D;
            // null gives false.
            return one != null && one.loop && one.spatialBlend >= 0.5f;
        }

        // Only loops that start on their own (or were held asleep) and that no script drives may be stopped.
        private static bool Droppable(AudioSource one)
        {
            // Script-driven sources are never stopped, only paused, so the governor does not need
            // to restart what their own scripts play.
            return (one.playOnAwake || Held.Contains(one)) && !ScriptDriven(one);
        }

        /// <summary>
        /// Pauses the source and records it; while grown it also drops priority to LowestPriority,
        /// saving the original only the first time.
        /// </summary>
        private static void Hold(AudioSource one)
        {
            one.Pause();
            Paused.Add(one);
            if (_grown && one.priority < LowestPriority && !Raised.ContainsKey(one))
            {
                Raised[one] = one.priority;
                one.priority = LowestPriority;
            }
        }

        private static void Release(AudioSource one)
        {
            // The entry is removed in every case, but the old priority is written back only if the
            // value is still LowestPriority, so a priority set by other code meanwhile is kept.
            if (one != null && Raised.Remove(one, out var was) && one.priority == LowestPriority)
                one.priority = was;
        }

        /// <summary>
        /// Returns true only when it stops the source: active, playback position above zero, and
        /// farther than Drop times maxDistance. Removing it from Woken lets StartHeld start it
        /// again when the listener is near.
        /// </summary>
        private static bool StopForeign(AudioSource one, Vector3 ear)
        {
            if (!one.isActiveAndEnabled || one.timeSamples <= 0 || Vector3.Distance(one.transform.position, ear) <= one.maxDistance * Drop)
                return false;
            one.Stop();
            Woken.Remove(one);
            _foreignStops++;
            return true;
        }

        // Holds whose source was destroyed, or went inactive while the ground is grown, are let go.
        private static void DropInactiveHolds()
        {
            // Two passes: collect first, then remove and restore priority.
            HoldScratch.Clear();
            foreach (var one in Paused)
                if (one == null || (_grown && !one.isActiveAndEnabled))
                    HoldScratch.Add(one);
            foreach (var one in HoldScratch)
            {
                Paused.Remove(one);
                Release(one);
            }
            HoldScratch.Clear();
        }

        private static void ReadHelpers(bool grown)
        {
            // When not grown, helper loops are forgotten and the scene mark is cleared, so the
            // next grown read finds them again.
            if (!grown)
            {
                HelperLoops.Clear();
                _helpersScene = -1;
                return;
            }
            int scene = (int)SceneManager.GetActiveScene().handle;
            if (scene == _helpersScene)
            {
                // Same scene: only destroyed entries are pruned and no new search is made.
                HelperLoops.RemoveWhere(Gone);
                return;
            }
            _helpersScene = scene;
            HelperLoops.Clear();
            // Inactive helpers are included so their loops are known before they wake.
            foreach (var helper in Object.FindObjectsByType<EnvironmentLoopHelper>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                AddHelperLoops(helper);
        }

        private static void AddHelperLoops(EnvironmentLoopHelper helper)
        {
            if (helper == null || helper.loops == null) return;
            foreach (var one in helper.loops)
                if (one != null) HelperLoops.Add(one);
        }

        internal static bool IsHeld(AudioSource one)
        {
            return Paused.Contains(one);
        }

        /// <summary>
        /// Moves a source from Paused to Stopped without calling Stop on it; it does nothing unless
        /// the source was paused here.
        /// </summary>
        internal static void DebugStopped(AudioSource one)
        {
            if (one == null || !Paused.Remove(one)) return;
            Release(one);
            Stopped.Add(one);
        }

        /// <summary>
        /// The result is cached per source. The check searches parents, inactive ones included, for
        /// any of eight component types, and MarkLuggage can set the cache to true beforehand.
        /// </summary>
        private static bool ScriptDriven(AudioSource one)
        {
            if (Scripted.TryGetValue(one, out var known)) return known;
            bool scripted = one.GetComponentInParent<SFX_Player>(true) != null
                || one.GetComponentInParent<TrickLuggage>(true) != null
                || one.GetComponentInParent<BreakableBridge>(true) != null
                || one.GetComponentInParent<ScoutmasterSoulPillar>(true) != null
                || one.GetComponentInParent<MandrakeScreamFX>(true) != null
                || one.GetComponentInParent<Jetpack>(true) != null
                || one.GetComponentInParent<Action_Antizooka>(true) != null
                || one.GetComponentInParent<Action_AskBingBong>(true) != null;
            Scripted[one] = scripted;
            return scripted;
        }

        private static void DropDead()
        {
            // Removes destroyed sources from every collection the governor keeps.
            Registry.RemoveAll(Gone);
            Listed.RemoveWhere(Gone);
            Paused.RemoveWhere(Gone);
            Stopped.RemoveWhere(Gone);
            Held.RemoveWhere(Gone);
            Woken.RemoveWhere(Gone);
            HelperLoops.RemoveWhere(Gone);
            FinalAscentThrift.Purge(Scripted, ScriptedScratch);
            FinalAscentThrift.Purge(Raised, ScriptedScratch);
        }

        /// <summary>
        /// Restarts a loop partway through its clip; clips with 0 or 1 samples simply play from
        /// their current position.
        /// </summary>
        private static void PlayFromHash(AudioSource one)
        {
            var clip = one.clip;
            if (clip != null && clip.samples > 1)
            {
                // The instance ID is multiplied with int wrap-around, then XORed with the frame
                // count times 40503. Sources restarted in the same frame therefore get different
                // offsets.
                var spot = (uint)(one.GetInstanceID() * unchecked((int)0x9E3779B1) ^ Time.frameCount * 40503);
                // The offset modulo the sample count always falls between 0 and samples−1.
                one.timeSamples = (int)(spot % (uint)clip.samples);
            }
            one.Play();
        }

        // Full scan: marks every loaded root as seen and registers every looping source.
        private static void FullScan()
        {
            // Cleared before the work; if the scan throws, Frame reports it and uses the fallback
            // path for that sweep.
            _fullPending = false;
            _fullScans++;
            Registry.Clear();
            Listed.Clear();
            SeenRoots.Clear();
            ReadHelpers(_grown);
            // Records every loaded root so RootScan walks only roots that appear afterwards.
            for (int index = 0; index < SceneManager.sceneCount; index++)
            {
                var scene = SceneManager.GetSceneAt(index);
                if (!scene.isLoaded) continue;
                scene.GetRootGameObjects(RootScratch);
                foreach (var root in RootScratch)
                    if (root != null) SeenRoots.Add(root.GetInstanceID());
                RootScratch.Clear();
            }
            // Inactive sources are included; Listed keeps Registry free of duplicates.
            foreach (var one in Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (Loops(one) && Listed.Add(one))
                    Registry.Add(one);
            // Luggage loops are resolved once per active scene.
            int activeScene = (int)SceneManager.GetActiveScene().handle;
            if (activeScene != _luggageScene)
            {
                _luggageScene = activeScene;
                foreach (var luggage in Object.FindObjectsByType<TrickLuggage>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    MarkLuggage(luggage);
            }
            DropInactiveHolds();
            Stopped.RemoveWhere(Gone);
            FinalAscentThrift.Purge(Scripted, ScriptedScratch);
            FinalAscentThrift.Purge(Raised, ScriptedScratch);
        }

        // Incremental scan: walks only the roots not seen before.
        private static void RootScan()
        {
            // A loop added under a root already seen is not picked up until the next full scan,
            // because only new roots are walked.
            for (int index = 0; index < SceneManager.sceneCount; index++)
            {
                var scene = SceneManager.GetSceneAt(index);
                if (!scene.isLoaded) continue;
                scene.GetRootGameObjects(RootScratch);
                foreach (var root in RootScratch)
                {
                    if (root == null || !SeenRoots.Add(root.GetInstanceID())) continue;
                    _rootScans++;
                    root.GetComponentsInChildren(true, SourceScratch);
                    foreach (var one in SourceScratch)
                        if (Loops(one) && Listed.Add(one))
                            Registry.Add(one);
                    // Helpers under new roots are added only while grown, matching ReadHelpers.
                    if (_grown)
                    {
                        root.GetComponentsInChildren(true, HelperScratch);
                        foreach (var helper in HelperScratch)
                            AddHelperLoops(helper);
                        HelperScratch.Clear();
                    }
                }
                RootScratch.Clear();
            }
            SourceScratch.Clear();
        }

        /// <summary>
        /// When not grown, each stopped source that is active and silent is restarted at a hashed
        /// offset and at once paused, so the next sweep decides by distance whether it plays;
        /// Stopped is emptied either way.
        /// </summary>
        private static void ThriftOff()
        {
            if (_grown)
                return;
            foreach (var one in Stopped)
                if (one != null && one.isActiveAndEnabled && !one.isPlaying)
                {
                    PlayFromHash(one);
                    Hold(one);
                }
            Stopped.Clear();
        }

        internal static void MarkLuggage(TrickLuggage trick)
        {
            // Marks the luggage loop as script-driven ahead of any ScriptDriven lookup; this is
            // called by FullScan and by the TrickLuggage OnEnable patch.
            if (trick != null && trick.loopSFX != null) Scripted[trick.loopSFX] = true;
        }

        private static string Census(float seconds)
        {
            // Builds the report, then zeroes the counters, so the scan and stop counts cover only
            // the time since the previous report.
            string text = $"audio loops paused {Paused.Count} (lowest priority {Raised.Count}), stopped {Stopped.Count} of {Registry.Count} " +
                $"(helper loops stopped {_foreignStops}, full scans {_fullScans}, new roots {_rootScans})";
            _fullScans = 0;
            _rootScans = 0;
            _foreignStops = 0;
            return text;
        }

        // Sleeping looping sounds under the chain's roots no longer start on awake;
        // StartHeld starts them only once the listener is near.
        internal static void HoldSleepers()
        {
            // Loops held earlier get their play-on-awake back before the set is rebuilt.
            foreach (var one in Held)
                if (one != null) one.playOnAwake = true;
            // The scene marks are reset so helpers and luggage are reread on the next full scan.
            Held.Clear();
            Woken.Clear();
            _helpersScene = -1;
            _luggageScene = -1;
            // Outside the run or before anything is grown, Held stays empty.
            if (!FinalAscent.Active || !FinalAscentGrow.AnyGrown) return;
            var roots = new HashSet<Transform>();
            foreach (var instance in FinalAscentChain.Instances)
                if (instance.Root != null) roots.Add(instance.Root.transform);
            var clips = new Dictionary<string, int>();
            foreach (var one in Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (one == null) continue;
                // Only looping, mostly-3D, play-on-awake sources that are still inactive in the
                // hierarchy and sit under a chain root are held.
                if (one.loop && one.playOnAwake && one.spatialBlend >= 0.5f && !one.gameObject.activeInHierarchy && UnderAny(one.transform, roots))
                {
                    one.playOnAwake = false;
                    Held.Add(one);
                    var key = one.clip != null ? one.clip.name : "(no clip)";
                    clips[key] = clips.TryGetValue(key, out var seen) ? seen + 1 : 1;
                }
            }
            if (Held.Count > 0)
            {
                // Clip names are sorted by count, highest first, and at most six go into the log.
                var census = new List<KeyValuePair<string, int>>(clips);
                census.Sort((a, b) => b.Value.CompareTo(a.Value));
                var top = new List<string>();
                for (int clip = 0; clip < census.Count && clip < 6; clip++)
                    top.Add($"{census[clip].Key} x{census[clip].Value}");
                Plugin.Log.LogInfo($"{Tag} Audio governor: {Held.Count} sleeping looping sounds start only near the listener " +
                    "(top: " + string.Join(", ", top) + ").");
            }
        }

        private static bool UnderAny(Transform part, HashSet<Transform> roots)
        {
            // Walks from the part itself up through each parent to the scene root.
            for (var step = part; step != null; step = step.parent)
                if (roots.Contains(step)) return true;
            return false;
        }

        private static int StartHeld(Vector3 ear)
        {
            // Started loops are added to Woken; inactive ones are removed from it, so they can be
            // started again after they reactivate.
            if (Held.Count == 0) return 0;
            int started = 0;
            foreach (var one in Held)
            {
                if (one == null) continue;
                if (!one.isActiveAndEnabled)
                {
                    Woken.Remove(one);
                    continue;
                }
                if (one.isPlaying)
                {
                    Woken.Add(one);
                    continue;
                }
                // A loop is skipped when the cap is reached, when it was already woken, when the
                // governor holds it, or when it lies beyond the resume radius.
                if (started >= StartsPerSweep || Woken.Contains(one) || Paused.Contains(one) || Stopped.Contains(one)
                    || Vector3.Distance(one.transform.position, ear) > one.maxDistance * Return) continue;
                one.Play();
                Woken.Add(one);
                started++;
            }
            return started;
        }

        private static void ResumeAll()
        {
            foreach (var one in Paused)
            {
                Release(one);
                if (one != null && one.isActiveAndEnabled && !one.isPlaying) one.UnPause();
            }
            foreach (var one in Stopped)
                if (one != null && one.isActiveAndEnabled && !one.isPlaying) PlayFromHash(one);
            Paused.Clear();
            Raised.Clear();
            HelperLoops.Clear();
            _grown = false;
            Stopped.Clear();
            Sources.Clear();
            Registry.Clear();
            Listed.Clear();
            SeenRoots.Clear();
            Scripted.Clear();
            _fullPending = true;
            _told = false;
            _listener = null;
            _helpersScene = -1;
            _luggageScene = -1;
        }

        // Registered looping sources, read from the loaded scenes.
        private static readonly List<AudioSource> Registry = new List<AudioSource>();
        private static readonly HashSet<AudioSource> Listed = new HashSet<AudioSource>();
        private static readonly HashSet<int> SeenRoots = new HashSet<int>();
    }
}
