/*
 * Runs one timed preparation coroutine on a single hidden object that is kept across scene loads.
 * Three static entry points drive it: Begin starts it, and Cancel and Arrived end it early. Each
 * step and each shader warm-up is timed in Stopwatch ticks. The ticks are summed into total work
 * and a slowest warm-up, and one log line reports them however the run ends. Cancel and a run that
 * times out both call FinalAscentSceneScan.Forget, while Arrived does not.
 */
using System.Collections;
using System.Diagnostics;
using BepInEx;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Prepares the Darkness while its announcement plays. Seven steps run a fifth of a second
    /// apart, each once its scene scan is ready: the floor materials, the renderers, the lights,
    /// the night shader list, the click sound, the creepy clone and the Darkness prewarm. Then
    /// shader warm-ups are paid one at a time, every third frame, until four seconds in. The
    /// strand ends at PEAK's arrival, on cancellation, or after eight seconds.
    /// </summary>
    internal sealed class FinalAscentDarkPrep : MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";

        /// <summary>The prep strand's lifetime.</summary>
        private const float Window = 8.0f;

        /// <summary>
        /// The single component, created on the first Begin and reused by later runs.
        /// </summary>
        private static FinalAscentDarkPrep _instance;
        /// <summary>
        /// Set while Prepare runs and cleared when it finishes or is stopped, so Begin never starts
        /// a second run and Cancel or Arrived act only on a live one.
        /// </summary>
        private Coroutine _run;
        /// <summary>
        /// Unscaled start time, so every step's due time and the 4 s and 8 s limits ignore the
        /// game's time scale.
        /// </summary>
        private float _began;
        private int _steps;
        /// <summary>
        /// Stopwatch ticks spent inside steps and warm-ups, not the waiting between them.
        /// </summary>
        private long _work;
        private long _slowest;

        internal static void Begin()
        {
            // No prep starts while FinalAscentDarkSky reports Wanted or a positive Lift.
            if (FinalAscentDarkSky.Wanted || FinalAscentDarkSky.Lift > 0f)
            {
                return;
            }
            if (_instance == null)
            {
                GameObject go = new GameObject("FA_DarkPrep");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<FinalAscentDarkPrep>();
            }
            if (_instance._run == null)
            {
                // Counters are reset only when a new run starts, so a repeated Begin during a run
                // changes nothing.
                _instance._steps = 0;
                _instance._work = 0L;
                _instance._slowest = 0L;
                _instance._began = Time.unscaledTime;
                _instance._run = _instance.StartCoroutine(_instance.Prepare());
            }
        }

        /// <summary>The announcement was abandoned.</summary>
        internal static void Cancel()
        {
            if (_instance != null && _instance._run != null)
            {
                _instance.Stop("dropped, the announcement was cancelled");
                FinalAscentSceneScan.Forget();
            }
        }

        /// <summary>The Darkness arrived: the announcement takes over.</summary>
        internal static void Arrived()
        {
            if (_instance != null && _instance._run != null)
            {
                _instance.Stop("the Darkness began");
            }
        }

        private void Stop(string how)
        {
            StopCoroutine(_run);
            _run = null;
            Plugin.Log.LogInfo(
                $"{Tag} Darkness lead: {Summary()} over {Time.unscaledTime - _began:0.0} s - {how}.");
        }

        private string Summary()
        {
            // Ticks become milliseconds, for example 5,000,000 ticks at a 10,000,000 Hz frequency
            // gives 500 ms.
            double ms = _work * 1000d / Stopwatch.Frequency;
            // The slowest warm-up is named only when it reaches 1 ms, that is when _slowest times
            // 1000 is at least Frequency.
            string slowest = _slowest * 1000L < Stopwatch.Frequency ? "" :
                $" (slowest shader warm-up {_slowest * 1000.0 / Stopwatch.Frequency:0} ms)";
            return $"{_steps} step(s) done in {ms:0} ms of work" + slowest;
        }

        private IEnumerator Prepare()
        {
            for (int step = 0; step < 7; step++)
            {
                // Step n is due 0.1 + 0.2n seconds after the start, from step 0 at 0.1 s to step 6
                // at 1.3 s. Due times are fixed from _began, so a step that waits on Ready lets
                // later overdue steps run right after it.
                float due = _began + 0.1f + step * 0.2f;
                while (Time.unscaledTime < due)
                {
                    yield return null;
                }
                while (!Ready(step))
                {
                    yield return null;
                }

                long started = Stopwatch.GetTimestamp();
                Do(step);
                _work += Stopwatch.GetTimestamp() - started;
                _steps++;
            }

            float past = _began + 4f;
            while (Time.unscaledTime < past)
            {
                // On a frame of 30 ms or more the warm-up is skipped, but the three-frame wait
                // still follows.
                if (Time.unscaledDeltaTime < 0.03f)
                {
                    long started = Stopwatch.GetTimestamp();
                    bool more = FinalAscentNightShaders.WarmNext();
                    long spent = Stopwatch.GetTimestamp() - started;
                    _work += spent;
                    _slowest = spent > _slowest ? spent : _slowest;
                    // WarmNext returning false ends the warm-up phase before 4 s.
                    if (!more)
                    {
                        break;
                    }
                }
                // Three frames between payments.
                yield return null;
                yield return null;
                yield return null;
            }

            // The strand idles until 8 s, so Arrived or Cancel can still stop it and log.
            while (Time.unscaledTime < _began + Window)
            {
                yield return null;
            }

            // Reaching here means neither Cancel nor Arrived came within the window.
            _run = null;
            Plugin.Log.LogInfo(
                $"{Tag} Darkness lead: {Summary()} - no Darkness followed.");
            FinalAscentSceneScan.Forget();
        }

        /// <summary>Everything a step reads has to be ready.</summary>
        private static bool Ready(int step)
        {
            switch (step)
            {
                case 0:
                    return FinalAscentSceneScan.MaterialsReady;
                case 1:
                    return FinalAscentSceneScan.RenderersReady;
                case 2:
                    return FinalAscentSceneScan.LightsReady;
                // Steps 3, 4 and 6 read no scan, so they run as soon as they are due.
                case 5:
                    return FinalAscentSceneScan.Spare;
                default:
                    return true;
            }
        }

        private static void Do(int step)
        {
            switch (step)
            {
                case 0:
                    FinalAscentSceneScan.Materials(6.5f);
                    return;
                case 1:
                    FinalAscentSceneScan.Renderers();
                    return;
                case 2:
                    FinalAscentSceneScan.Lights();
                    return;
                case 3:
                    FinalAscentNightShaders.Prepare();
                    return;
                case 4:
                    Click();
                    return;
                case 5:
                    FinalAscentCreepy.Prepare();
                    FinalAscentSceneScan.Took();
                    return;
                case 6:
                    FinalAscentDarkness.Prewarm();
                    return;
            }
        }

        private static void Click()
        {
            AudioClip clip = FinalAscentLarder.Sound("Au_UI_Click2");
            // Audio data is requested only for a found clip that is still unloaded, so a clip
            // already loading or loaded is left alone.
            if (clip != null && clip.loadState == AudioDataLoadState.Unloaded)
            {
                clip.LoadAudioData();
            }
        }
    }
}
