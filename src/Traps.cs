/*
 * Skips the Update of saw blades and swinging axes while no one is near, and undoes that when
 * someone returns. Each prefix asks FinalAscentThriftTraps whether its trap is idle and skips the
 * vanilla Update only on a yes. An exception goes to FinalAscentThrift.Fail and lets the vanilla
 * Update run. Per-trap state lives in dictionaries keyed by instance, created on first sight and
 * re-sampled every 120 frames while awake. Ready registers Restore, Purge and Census with
 * FinalAscentThrift so the shared part can unfreeze everything, drop destroyed traps and report
 * counters.
 */
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    [HarmonyPatch(typeof(Peak.MovingSawBlade), "Update")]
    internal static class FinalAscentThriftSaw
    {
        /// <summary>
        /// Harmony calls Prepare once with a null original and then for each target. The capability
        /// and readiness check runs only on the null call, because &amp;&amp; binds before ||.
        /// </summary>
        private static bool Prepare(MethodBase original) => original != null || FinalAscentThrift.Can("saws", typeof(Peak.MovingSawBlade), "Update") && FinalAscentThriftTraps.Ready();

        private static bool Prefix(Peak.MovingSawBlade __instance)
        {
            try
            {
                // Returning false skips the vanilla Update for this frame.
                return !FinalAscentThriftTraps.SawIdle(__instance);
            }
            catch (System.Exception e)
            {
                FinalAscentThrift.Fail(FinalAscentThriftTraps.Fix, e);
                // After a failure the vanilla Update still runs.
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(SwingingAxe), "Update")]
    internal static class FinalAscentThriftAxe
    {
        /// <summary>
        /// soundB and cycleOffset are named here because WakeAxe reads and writes them.
        /// </summary>
        private static bool Prepare(MethodBase original) => original != null || FinalAscentThrift.Can("axes", typeof(SwingingAxe), "Update", "soundB", "cycleOffset") && FinalAscentThriftTraps.Ready();

        private static bool Prefix(SwingingAxe __instance)
        {
            try
            {
                return !FinalAscentThriftTraps.AxeIdle(__instance);
            }
            catch (System.Exception e)
            {
                FinalAscentThrift.Fail(FinalAscentThriftTraps.Fix, e);
                return true;
            }
        }
    }

    // Saws and swinging axes with nobody near stop updating: a frozen saw
    // pauses its sparks and parks its quiet loops, a frozen axe's rigidbody
    // turns kinematic until someone comes back within range.
    internal static class FinalAscentThriftTraps
    {
        private const string Name = "traps";
        /// <summary>
        /// This gap gives hysteresis: a frozen trap wakes within 200, but a running one freezes
        /// only when nobody is within 210, so someone hovering at 205 does not toggle it every
        /// frame.
        /// </summary>
        private const float Wake = 200f;
        private const float Leave = 210f;
        /// <summary>
        /// Cached position and spline state are re-sampled after this many frames.
        /// </summary>
        private const int RefreshFrames = 120;
        /// <summary>
        /// Margin added to each source's maxDistance in Quiet.
        /// </summary>
        private const float EarSlack = 30f;
        /// <summary>
        /// Reflection handles to the saw's Animate field and its IsPlaying property; either may be
        /// null.
        /// </summary>
        private static System.Reflection.FieldInfo _splineField;
        private static System.Reflection.PropertyInfo _splinePlaying;
        private const float SparkRadius = 3f;
        /// <summary>
        /// Passed to InView only while the sparks were shown at the last check; a hidden saw is
        /// checked with 0.
        /// </summary>
        private const float KeepDeg = 5f;
        /// <summary>
        /// Counters for Census, kept in step with the per-trap flags and Parked lists.
        /// </summary>
        private static int _sawsFrozen, _sparksPaused, _parked, _axesFrozen, _voicesFreed;
        internal static FinalAscentThrift.Part Fix;

        /// <summary>
        /// Resolution and registration happen only while Fix is null; the method returns true
        /// either way.
        /// </summary>
        internal static bool Ready()
        {
            if (Fix == null)
            {
                _splineField = AccessTools.Field(typeof(Peak.MovingSawBlade), "Animate");
                _splinePlaying = _splineField != null ? AccessTools.Property(_splineField.FieldType, "IsPlaying") : null;
                Fix = FinalAscentThrift.Join(Name, Restore, null, Purge, Census, null, true);
            }
            return true;
        }

        /// <summary>
        /// Never marks a saw whose spline is playing and must keep updating; Parked holds the
        /// components ParkLoops disabled.
        /// </summary>
        class Saw
        {
            internal Vector3 Position;
            internal int RefreshAt;
            internal bool Never, Frozen;
            internal ParticleSystem[] Sparks;
            internal bool Shown = true, SparksPaused;
            internal AudioLoop[] Loops;
            internal Peak.EnvironmentLoopHelper[] Helpers;
            internal readonly List<Behaviour> Parked = new List<Behaviour>();
        }

        /// <summary>
        /// WasKinematic keeps the rigidbody state from before freezing so waking restores it.
        /// </summary>
        class Axe { internal Vector3 Position; internal int RefreshAt; internal bool Frozen, WasKinematic; }

        static readonly Dictionary<Peak.MovingSawBlade, Saw> Saws = new Dictionary<Peak.MovingSawBlade, Saw>();
        static readonly Dictionary<SwingingAxe, Axe> Axes = new Dictionary<SwingingAxe, Axe>();
        /// <summary>
        /// Reused lists, because dictionary entries cannot be removed while the dictionary is
        /// enumerated.
        /// </summary>
        static readonly List<Peak.MovingSawBlade> DeadSaws = new List<Peak.MovingSawBlade>();
        static readonly List<SwingingAxe> DeadAxes = new List<SwingingAxe>();

        internal static bool SawIdle(Peak.MovingSawBlade saw)
        {
            // When the part is not live, the vanilla Update always runs.
            if (!FinalAscentThrift.Live(Fix)) return false;
            if (!Saws.TryGetValue(saw, out Saw state))
            {
                state = Register(saw);
                Saws[saw] = state;
            }
            int frame = FinalAscentThrift.FrameNo;
            // A new Saw has RefreshAt 0, so its first call samples at once.
            if (frame >= state.RefreshAt)
            {
                state.RefreshAt = frame + RefreshFrames;
                state.Position = saw.transform.position;
                state.Never = SplinePlaying(saw);
            }
            // A saw moving along a playing spline is never frozen, and its sparks are kept
            // running.
            if (state.Never)
            {
                WakeSaw(state);
                ResumeSparks(state);
                return false;
            }
            // Spark visibility is handled on every call, whether or not the saw itself freezes.
            state.Shown = FinalAscentThriftView.InView(state.Position, SparkRadius, state.Shown ? KeepDeg : 0f);
            if (state.Shown && FinalAscentThriftView.Gap(state.Position, SparkRadius) <= Wake) ResumeSparks(state);
            else PauseSparks(state);
            // The radius depends on state: 200 to wake a frozen saw, 210 to keep a running one.
            if (FinalAscentThriftWorld.AnyWithin(state.Position, state.Frozen ? Wake : Leave))
            {
                WakeSaw(state);
                return false;
            }
            if (!state.Frozen)
            {
                state.Frozen = true;
                _sawsFrozen++;
                ParkLoops(state);
            }
            return true;
        }

        /// <summary>
        /// Components are collected once, including inactive children.
        /// </summary>
        static Saw Register(Peak.MovingSawBlade saw)
        {
            return new Saw
            {
                    Sparks = saw.GetComponentsInChildren<ParticleSystem>(true),
                    Loops = saw.GetComponentsInChildren<AudioLoop>(true),
                    Helpers = saw.GetComponentsInChildren<Peak.EnvironmentLoopHelper>(true)
                };
        }

        static bool SplinePlaying(Peak.MovingSawBlade saw)
        {
            if (_splineField == null) return false;
            Behaviour spline = _splineField.GetValue(saw) as Behaviour;
            if (spline == null || !spline.isActiveAndEnabled) return false;
            // A missing property or a non-bool value counts as playing, so an active spline with
            // unreadable state keeps the saw awake.
            return _splinePlaying == null || _splinePlaying.GetValue(spline) is not bool b || b;
        }

        /// <summary>
        /// Only parts still present and disabled are re-enabled; the counter drops by the whole
        /// list.
        /// </summary>
        static void WakeSaw(Saw state)
        {
            if (!state.Frozen) return;
            state.Frozen = false;
            _sawsFrozen--;
            foreach (Behaviour part in state.Parked)
                if (part != null && !part.enabled) part.enabled = true;
            _parked -= state.Parked.Count;
            state.Parked.Clear();
        }

        /// <summary>
        /// An AudioLoop is parked only when its loop source already matches its own volume and
        /// pitch values.
        /// </summary>
        static void ParkLoops(Saw state)
        {
            foreach (AudioLoop clip in state.Loops)
            {
                if (clip == null || !clip.enabled || clip.loop == null) continue;
                if (!Mathf.Approximately(clip.loop.volume, clip.volume) || !Mathf.Approximately(clip.loop.pitch, clip.pitch)) continue;
                clip.enabled = false;
                state.Parked.Add(clip);
            }
            // StopPaused runs only when the saw has helpers and FinalAscentGrow.AnyGrown holds.
            bool growing = state.Helpers.Length != 0 && FinalAscentGrow.AnyGrown;
            foreach (Peak.EnvironmentLoopHelper helper in state.Helpers)
            {
                if (helper == null || !helper.enabled || !Quiet(helper)) continue;
                helper.enabled = false;
                state.Parked.Add(helper);
                if (growing) StopPaused(helper);
            }
            _parked += state.Parked.Count;
        }

        // Stops sources of a parked helper that are no longer playing but
        // still hold a playback position.
        static void StopPaused(Peak.EnvironmentLoopHelper helper)
        {
            foreach (AudioSource source in helper.loops)
            {
                // A source that is active but not playing, yet holds a position above zero, is
                // stopped and counted.
                if (source == null || !source.isActiveAndEnabled || source.isPlaying || source.timeSamples <= 0) continue;
                source.Stop();
                _voicesFreed++;
            }
        }

        // A helper is quiet when none of its sources plays and the camera is
        // well beyond every source's reach.
        static bool Quiet(Peak.EnvironmentLoopHelper helper)
        {
            // With no camera or no loop list, the helper counts as audible and stays enabled.
            if (MainCamera.instance == null || helper.loops == null) return false;
            float gap = Vector3.Distance(MainCamera.instance.transform.position, helper.transform.position);
            foreach (AudioSource source in helper.loops)
            {
                // With maxDistance 50 the reach is 80, so the camera must be beyond 80. A source
                // with maxDistance 175 reaches 205, at least 200, so its helper is never parked.
                if (source == null || source.isPlaying || source.maxDistance + EarSlack >= Wake || gap <= source.maxDistance + EarSlack) return false;
            }
            return true;
        }

        static void PauseSparks(Saw state)
        {
            // The flag keeps the pause and the counter from applying twice.
            if (state.SparksPaused) return;
            bool any = false;
            foreach (ParticleSystem one in state.Sparks)
                if (one != null && one.isPlaying) { any = true; break; }
            // If nothing is playing, the flag stays false, so ResumeSparks will not start systems
            // that were already stopped.
            if (!any) return;
            foreach (ParticleSystem one in state.Sparks)
                if (one != null && one.isPlaying) one.Pause(false);
            state.SparksPaused = true;
            _sparksPaused++;
        }

        static void ResumeSparks(Saw state)
        {
            if (!state.SparksPaused) return;
            foreach (ParticleSystem one in state.Sparks)
                if (one != null && one.isPaused) one.Play(false);
            state.SparksPaused = false;
            _sparksPaused--;
        }

        internal static bool AxeIdle(SwingingAxe axe)
        {
            // An axe without a rigidbody is never frozen.
            if (!FinalAscentThrift.Live(Fix) || axe.rb == null) return false;
            if (!Axes.TryGetValue(axe, out Axe state))
            {
                state = new Axe();
                Axes[axe] = state;
            }
            // A frozen axe keeps its last sampled position.
            if (FinalAscentThrift.FrameNo >= state.RefreshAt && !state.Frozen)
            {
                state.RefreshAt = FinalAscentThrift.FrameNo + RefreshFrames;
                state.Position = axe.transform.position;
            }
            if (FinalAscentThriftWorld.AnyWithin(state.Position, state.Frozen ? Wake : Leave))
            {
                WakeAxe(axe, state);
                return false;
            }
            if (!state.Frozen)
            {
                state.Frozen = true;
                state.WasKinematic = axe.rb.isKinematic;
                axe.rb.isKinematic = true;
                _axesFrozen++;
            }
            return true;
        }

        static void WakeAxe(SwingingAxe axe, Axe state)
        {
            if (!state.Frozen) return;
            state.Frozen = false;
            _axesFrozen--;
            if (axe == null) return;
            if (axe.rb != null) axe.rb.isKinematic = state.WasKinematic;
            // Put the sound side back where the swing stands now.
            RunManager run = RunManager.Instance;
            if (run != null)
            {
                // The sign of this cosine sets soundB; phase 0 gives 1, so soundB becomes true. An
                // exact zero leaves it unchanged.
                float sine = Mathf.Cos(run.TimeSinceRunStarted * axe.swingSpeed + axe.cycleOffset * 2f * Mathf.PI);
                if (sine > 0f) axe.soundB = true;
                else if (sine < 0f) axe.soundB = false;
            }
        }

        /// <summary>
        /// Wakes every trap and resumes all sparks, then zeroes the counters; _voicesFreed stays
        /// cumulative.
        /// </summary>
        static void Restore()
        {
            foreach (Saw state in Saws.Values)
            {
                WakeSaw(state);
                ResumeSparks(state);
            }
            foreach (KeyValuePair<SwingingAxe, Axe> one in Axes) WakeAxe(one.Key, one.Value);
            _sawsFrozen = _sparksPaused = _parked = _axesFrozen = 0;
        }

        /// <summary>
        /// Destroyed Unity objects compare equal to null. Their frozen, paused and parked counts
        /// are taken off the counters before the entries are removed.
        /// </summary>
        static void Purge()
        {
            DeadSaws.Clear();
            foreach (KeyValuePair<Peak.MovingSawBlade, Saw> one in Saws)
                if (one.Key == null) { DeadSaws.Add(one.Key); _sawsFrozen -= one.Value.Frozen ? 1 : 0; _sparksPaused -= one.Value.SparksPaused ? 1 : 0; _parked -= one.Value.Parked.Count; }
            foreach (Peak.MovingSawBlade key in DeadSaws) Saws.Remove(key);
            DeadSaws.Clear();
            DeadAxes.Clear();
            foreach (KeyValuePair<SwingingAxe, Axe> one in Axes)
                if (one.Key == null) { DeadAxes.Add(one.Key); _axesFrozen -= one.Value.Frozen ? 1 : 0; }
            foreach (SwingingAxe key in DeadAxes) Axes.Remove(key);
            DeadAxes.Clear();
        }

        static string Census(float seconds) =>
            "saws frozen " + _sawsFrozen + "/" + Saws.Count + " (sparks paused " + _sparksPaused + ", loops parked " + _parked + "), axes frozen " +
            _axesFrozen + "/" + Axes.Count + ", paused loops stopped " + _voicesFreed;
    }
}
