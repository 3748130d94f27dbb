/*
 * The static class checks whether any chain place needs handling (a dome start or a lone vanilla
 * gloom) and creates one persistent driver, which each Watch call rewires. For a dome start the
 * driver probes every 0.2 s whether the camera is inside the hull box, moves a gain toward 0 or 1,
 * and pushes its eased level into a FinalAscentDomeGain filter on every collected bed; the filter
 * scales samples on the audio thread. Each lone gloom gets a FinalAscentGloomTail child that plays
 * a flat copy of its bed. Clear resets the driver's flags, gains and tails so the next Wire treats
 * the chain afresh.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// At a dome start (Kiln or Citadel as the chain's first, solo place) the dome's own looping beds are silenced while
    /// the view is outside the hull and fade in over two seconds once the view is inside it. Beds of the Kiln's plateau
    /// stay untouched. The lent start bed is faded with them when it plays one of the dome's clips. Once the start is
    /// left and the beds are back at full, the fades are removed. No network traffic.
    /// A lone vanilla gloom additionally gets a tail that carries its bed beyond its exit.
    /// </summary>
    internal static class FinalAscentDomeAmbience
    {
        private const string Tag = "[FinalAscent]";

        private static FinalAscentDomeAmbienceDriver _driver;

        internal static void Reset()
        {
            // Only the driver's state is cleared; its GameObject stays alive and is reused by the
            // next Watch.
            if (_driver != null) _driver.Clear();
        }

        internal static void Watch()
        {
            // Nothing happens outside chain builds or when no place needs a fade or a tail; the
            // driver is only created on first need.
            if (!FinalAscentBuilder.ChainBuild || !Needed()) return;
            if (_driver == null)
            {
                GameObject go = new GameObject("FA_DomeAmbience");
                // Kept across scene loads, together with the tail objects parented under it.
                Object.DontDestroyOnLoad(go);
                _driver = go.AddComponent<FinalAscentDomeAmbienceDriver>();
            }
            // Wire can run repeatedly: it wires the dome at most once per Clear and skips slots
            // that already have a tail.
            _driver.Wire();
        }

        private static bool Needed()
        {
            List<ChainInstance> places = FinalAscentChain.Instances;
            for (int n = 0; n < places.Count; n++)
                if (IsDomeStart(places[n]) || IsLoneGloom(places[n])) return true;
            return false;
        }

        internal static bool IsDomeStart(ChainInstance place)
        {
            // Only the first slot qualifies, and only when it is solo, vanilla (no ModId) and a
            // Kiln or Citadel.
            return place != null && place.Index == 0 && place.Solo && place.ModId == null
                && (place.Kind == ChainKind.Kiln || place.Kind == ChainKind.Citadel);
        }

        /// <summary>
        /// A vanilla gloom placed solo in the chain - its bed gets a tail.
        /// </summary>
        internal static bool IsLoneGloom(ChainInstance place)
        {
            // Unlike a dome start, a lone gloom may sit at any index.
            return place != null && place.Solo && place.ModId == null && place.Kind == ChainKind.Gloom;
        }

        internal static void Log(string line)
        {
            Plugin.Log.LogInfo($"{Tag} {line}");
        }
    }

    /// <summary>
    /// Survives scene loads; drives the dome bed fades and owns the gloom tails.
    /// </summary>
    internal sealed class FinalAscentDomeAmbienceDriver : MonoBehaviour
    {
        /// <summary>
        /// The dome beds' level while the view is outside the hull.
        /// </summary>
        private const float Quiet = 0f;
        /// <summary>
        /// Seconds for a full 0-to-1 swing of the gain, since each frame moves it by deltaTime /
        /// Fade.
        /// </summary>
        private const float Fade = 2f;
        /// <summary>
        /// The hull test and roof raycast run every 0.2 s, not every frame.
        /// </summary>
        private const float ProbeEvery = 0.2f;

        /// <summary>
        /// Level from which a bed counts as heard at the start camp (for the log).
        /// </summary>
        private const float MinHeard = 0.02f;

        /// <summary>
        /// The ear's height above the start camp's anchor.
        /// </summary>
        private const float Ear = 1.6f;

        /// <summary>
        /// How long to wait for the start holder before collecting without it.
        /// </summary>
        private const float HolderWait = 30f;

        /// <summary>
        /// How far upward the roof probe reaches.
        /// </summary>
        private const float RoofReach = 400f;

        /// <summary>
        /// The box that counts as inside the hull, in the dome's frame (Kiln: its shift, Citadel: its root position).
        /// Beyond the deep line the view is always inside; between front and deep line only under the dome's roof.
        /// </summary>
        private const float KilnFront = 1790f;
        private const float KilnDeep = 1865f;
        private const float KilnLeft = -326f;
        private const float KilnRight = 350f;
        private const float CitadelFront = 1912f;
        private const float CitadelDeep = 1940f;
        private const float CitadelLeft = -174f;
        private const float CitadelRight = 188f;

        /// <summary>
        /// Clips of the beds that fade and of the Kiln plateau beds that stay; BindCopy compares
        /// the lent start bed's clip against both.
        /// </summary>
        private readonly HashSet<AudioClip> _domeClips = new HashSet<AudioClip>();
        private readonly HashSet<AudioClip> _plateauClips = new HashSet<AudioClip>();
        private readonly List<FinalAscentDomeGain> _gains = new List<FinalAscentDomeGain>();

        private ChainInstance _dome;
        /// <summary>
        /// Set once the dome slot has been seen, even when _dome stays null because the start was
        /// already left.
        /// </summary>
        private bool _domeWired;
        private bool _collected;
        private bool _copyBound;
        private bool _copyLeft;
        private Transform _holder;
        private Vector3 _frame;
        /// <summary>
        /// Start of the HolderWait window for both the holder wait and the BindCopy retries.
        /// </summary>
        private float _wiredAt;
        /// <summary>
        /// Linear gain 0..1; beds hear it eased through Level().
        /// </summary>
        private float _gain;
        private bool _inside;
        private float _probeAt;
        /// <summary>
        /// Set by an exception in TickDome, which stops Update until the next Wire resets it.
        /// </summary>
        private bool _failed;

        /// <summary>
        /// Length along z over which a gloom tail fades out past its hold line.
        /// </summary>
        private const float TailFade = 20f;
        private const string GloomBedPath = "SleepyFog/GloomAmbience";
        /// <summary>
        /// Chain slot indices that already have a tail, so repeated Wire calls never stack tails.
        /// </summary>
        private readonly HashSet<int> _tailed = new HashSet<int>();
        private readonly List<GameObject> _tails = new List<GameObject>();

        internal void Wire()
        {
            _failed = false;
            List<ChainInstance> places = FinalAscentChain.Instances;
            // The dome is only adopted when no stage is known yet or the stage is the start; wired
            // later, the beds are never faded.
            if (!_domeWired && places.Count > 0 && FinalAscentDomeAmbience.IsDomeStart(places[0]) && places[0].Root != null)
            {
                _domeWired = true;
                FinalAscentStage here = MapHandler.Instance != null ? FinalAscentSegments.CurrentStage : null;
                // The gain starts at 0, so the dome's beds begin silent.
                if (here == null || here.Ordinal <= 0) { _dome = places[0]; _wiredAt = Time.unscaledTime; _gain = 0f; }
            }
            for (int n = 0; n < places.Count; n++)
            {
                ChainInstance place = places[n];
                if (_tailed.Contains(n)) continue;
                if (!FinalAscentDomeAmbience.IsLoneGloom(place) || place.Root == null) continue;
                _tailed.Add(n);
                AddTail(place);
            }
        }

        internal void Clear()
        {
            // Destroying the gain filters returns every bed to unscaled output before the flags
            // are reset.
            DropGains();
            _dome = null;
            _domeWired = false;
            _collected = false;
            _copyBound = false;
            _copyLeft = false;
            _domeClips.Clear();
            _plateauClips.Clear();
            _holder = null;
            _tailed.Clear();
            foreach (GameObject tail in _tails) if (tail != null) Destroy(tail);
            _tails.Clear();
        }

        private void Update()
        {
            if (_failed || _dome == null) return;
            // Any exception drops all gains and stops the fades, leaving the beds at full rather
            // than stuck silent.
            try { TickDome(); }
            catch (System.Exception e)
            {
                _failed = true;
                DropGains();
                _dome = null;
                Plugin.Log.LogError($"[FinalAscent] Dome ambience failed, beds back to full - {e}");
            }
        }

        private void TickDome()
        {
            // A destroyed dome root ends the fades.
            if (_dome.Root == null) { DropGains(); _dome = null; return; }
            // Outside a run the gain stays frozen where it is.
            if (!FinalAscentPlace.InRun()) return;
            FinalAscentStage here = FinalAscentSegments.CurrentStage;
            bool start = here == null || here.Ordinal <= 0;
            if (!_collected)
            {
                // Collection waits up to HolderWait seconds for the start holder so its beds can
                // be left out; after that it goes ahead without one.
                if (FinalAscentStartCamp.Holder == null && Time.unscaledTime - _wiredAt < HolderWait) return;
                Collect();
            }
            float now = Time.unscaledTime;
            if (now >= _probeAt)
            {
                _probeAt = now + ProbeEvery;
                // The lent start bed may appear later, so binding is retried on each probe inside
                // the window until it is bound or judged not a dome bed.
                if (!_copyBound && !_copyLeft && now - _wiredAt < HolderWait) BindCopy();
                _inside = Inside();
            }
            // Off the start the target is always full; at the start it is full only while the view
            // is inside the hull.
            float target = !start || _inside ? 1f : 0f;
            // At 60 fps the step is (1/60)/2 = 1/120, so the gain needs 120 frames, two seconds,
            // to cross from 0 to 1.
            _gain = Mathf.MoveTowards(_gain, target, Time.unscaledDeltaTime / Fade);
            float actual = Level();
            // Runs backwards so removing destroyed gains does not skip an entry.
            for (int n = _gains.Count - 1; n >= 0; n--)
            {
                if (_gains[n] == null) { _gains.RemoveAt(n); continue; }
                _gains[n].Level = actual;
                // Filters are disabled once the gain reaches 1, so full-level beds pass untouched,
                // and re-enabled when it drops.
                bool live = _gain < 1f;
                if (_gains[n].enabled != live) _gains[n].enabled = live;
            }
            // After the start is left and the beds are back at full, the gains are removed and
            // ticking stops for good.
            if (!start && _gain >= 1f)
            {
                FinalAscentDomeAmbience.Log($"Dome ambience: {_dome.Kind} start left, {_gains.Count} bed gain(s) removed.");
                DropGains();
                _dome = null;
            }
        }

        private float Level()
        {
            // Eases the fade: a gain of 0.25 gives 3(0.25)² − 2(0.25)³ = 0.15625, while 0.5 stays
            // 0.5.
            return Mathf.SmoothStep(0f, 1f, _gain);
        }

        private void Collect()
        {
            _collected = true;
            _holder = FinalAscentStartCamp.Holder;
            // The reference point that Inside subtracts from the camera position: the Kiln uses
            // its shift, the Citadel its root position.
            _frame = _dome.Kind == ChainKind.Kiln ? FinalAscentSolo.KilnShift(_dome) : _dome.Root.transform.position;
            List<Transform> plateaus = new List<Transform>();
            // Only the Kiln has plateau beds to keep.
            if (_dome.Kind == ChainKind.Kiln)
                foreach (string path in PlateauBeds)
                {
                    Transform t = _dome.Root.transform.Find(path);
                    if (t != null) plateaus.Add(t);
                }
            // The ear stands on the start camp's landing.
            Vector3 ear = FinalAscentStartCamp.Anchor + Vector3.up * Ear;
            int inRange = 0, heard = 0, kept = 0;
            // Inactive children are included, so beds that activate later are faded as well.
            foreach (AudioSource source in _dome.Root.GetComponentsInChildren<AudioSource>(true))
            {
                if (!source.loop || !FinalAscentStartAmbience.IsBed(source)) continue;
                // The start camp's own beds under the holder and beds under hidden parts are left
                // alone; plateau beds are only counted and their clips recorded.
                if (_holder != null && source.transform.IsChildOf(_holder)) continue;
                if (FinalAscentSolo.UnderHidden(source.transform)) continue;
                if (plateaus.Exists(p => source.transform.IsChildOf(p))) { kept++; if (source.clip != null) _plateauClips.Add(source.clip); continue; }
                // A source that already carries a gain is neither counted nor given a second one.
                if (!AddGain(source)) continue;
                inRange++;
                if (source.clip != null) _domeClips.Add(source.clip);
                // The heard count only feeds the log line.
                if (FinalAscentStartAmbience.Audible(source, ear) >= MinHeard) heard++;
            }
            // Runs after collection so _domeClips is filled when the lent bed's clip is compared.
            BindCopy();
            FinalAscentDomeAmbience.Log($"Dome ambience: {_dome.Kind} start, {inRange} bed(s) of the dome ({heard} heard at the wreck) off " +
                $"until the view is inside the hull" + (_copyBound ? ", lent start bed too" : "") +
                (kept > 0 ? $"; {kept} plateau bed(s) of the basin stay" : "") + (_holder != null ? "" : " (no start holder)") + ".");
        }

        private void BindCopy()
        {
            Transform holder = FinalAscentStartCamp.Holder;
            FinalAscentStartBed bed = holder != null ? holder.GetComponentInChildren<FinalAscentStartBed>(true) : null;
            AudioSource copy = bed != null ? bed.GetComponent<AudioSource>() : null;
            if (copy == null || copy.clip == null) return;
            // The lent bed fades only if it plays a dome clip that no plateau bed also uses;
            // otherwise it is logged once and left at full.
            if (_domeClips.Contains(copy.clip) && !_plateauClips.Contains(copy.clip))
            {
                _copyBound = true;
                AddGain(copy);
            }
            else if (!_copyLeft)
            {
                _copyLeft = true;
                FinalAscentDomeAmbience.Log($"Dome ambience: lent start bed plays '{copy.clip.name}', no dome bed - stays at full.");
            }
        }

        private bool AddGain(AudioSource source)
        {
            // One gain per source; a duplicate request returns false.
            if (source.GetComponent<FinalAscentDomeGain>() != null) return false;
            FinalAscentDomeGain gain = source.gameObject.AddComponent<FinalAscentDomeGain>();
            // A bed already playing starts its filter at 1 and ramps to the current level in the
            // first buffer, avoiding a sudden cut.
            gain.Begin(Level(), source.isPlaying);
            _gains.Add(gain);
            return true;
        }

        private void DropGains()
        {
            foreach (FinalAscentDomeGain gain in _gains) if (gain != null) Destroy(gain);
            _gains.Clear();
        }

        private bool Inside()
        {
            // MainCamera.instance is preferred with Camera.main as fallback; with no camera the
            // view counts as outside.
            Transform cam = MainCamera.instance != null ? MainCamera.instance.transform : (Camera.main != null ? Camera.main.transform : null);
            if (cam == null) return false;
            bool kiln = _dome.Kind == ChainKind.Kiln;
            Vector3 local = cam.position - _frame;
            if (local.x < (kiln ? KilnLeft : CitadelLeft) || local.x > (kiln ? KilnRight : CitadelRight) || local.z < (kiln ? KilnFront : CitadelFront)) return false;
            return local.z >= (kiln ? KilnDeep : CitadelDeep) || Roofed(cam.position);
        }

        private bool Roofed(Vector3 from)
        {
            Transform dome = _dome.Root.transform;
            // Upward ray over all layers, triggers ignored, up to 400 units; the shared static
            // buffer keeps at most 16 hits.
            int count = Physics.RaycastNonAlloc(from, Vector3.up, Hits, RoofReach, ~0, QueryTriggerInteraction.Ignore);
            for (int n = 0; n < count; n++)
            {
                Transform hit = Hits[n].collider != null ? Hits[n].collider.transform : null;
                if (hit == null) continue;
                // Only colliders under the dome root count as roof, and the start holder's own
                // colliders are excluded.
                if (!hit.IsChildOf(dome)) continue;
                if (_holder != null && hit.IsChildOf(_holder)) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gives a lone gloom's own bed a tail that keeps it heard past the gloom's exit and fades it out afterwards.
        /// </summary>
        private void AddTail(ChainInstance place)
        {
            Transform bed = FinalAscentStartCamp.PathUnder(place.Root.transform, GloomBedPath);
            AudioSource own = bed != null ? bed.GetComponent<AudioSource>() : null;
            // Without the bed at that path no tail is made and the gloom's bed ends as vanilla's
            // does.
            if (own == null) { FinalAscentDomeAmbience.Log($"Gloom tail: slot {place.Index + 1} has no '{GloomBedPath}' - its bed ends where vanilla's does."); return; }
            // Hold line is the gloom's exit z plus the ahead distance; the fade ends TailFade
            // further along z.
            float hold = place.Exit.z + FinalAscentSolo.GloomTailAhead(place);
            GameObject go = new GameObject("FA_GloomTail_" + (place.Index + 1));
            // Parented to the driver so the tail survives scene loads and Clear can destroy it.
            go.transform.SetParent(transform, false);
            FinalAscentGloomTail tail = go.AddComponent<FinalAscentGloomTail>();
            tail.Bind(own, hold, hold + TailFade);
            _tails.Add(go);
            FinalAscentDomeAmbience.Log($"Gloom tail: slot {place.Index + 1} keeps its bed ('{own.name}', range {own.maxDistance:F0}) " +
                $"up to z {hold:F0} and fades it by z {hold + TailFade:F0}.");
        }

        private static readonly string[] PlateauBeds = { "Volcano/Caldera_Segment/Ambience" };

        private static readonly RaycastHit[] Hits = new RaycastHit[16];
    }

    /// <summary>
    /// Scales ONE dome bed's samples by the dome level, ramped smoothly across each buffer.
    /// </summary>
    internal sealed class FinalAscentDomeGain : MonoBehaviour
    {
        /// <summary>
        /// Volatile because the main thread writes it while OnAudioFilterRead reads it on the audio
        /// thread.
        /// </summary>
        private volatile float _level = 1f;
        /// <summary>
        /// NaN marks that no buffer has been processed, so the first buffer starts straight at the
        /// target.
        /// </summary>
        private float _applied = float.NaN;

        internal float Level { set { _level = value; } }

        internal void Begin(float level, bool playing)
        {
            _level = level;
            _applied = playing ? 1f : float.NaN;
        }

        private void OnAudioFilterRead(float[] data, int channels)
        {
            float target = _level;
            float start = float.IsNaN(_applied) ? target : _applied;
            _applied = target;
            // When both ends are full the buffer is left untouched.
            if (start >= 1f && target >= 1f) return;
            // Zero channels gives zero frames, so the loop does nothing.
            int frames = channels > 0 ? data.Length / channels : 0;
            // Example: from 0 to 1 over 512 stereo frames the step is 1/512, so the first frame is
            // scaled by 1/512 and the last by 1.
            float step = frames > 0 ? (target - start) / frames : 0f;
            float gain = start;
            int index = 0;
            for (int n = 0; n < frames; n++)
            {
                gain += step;
                for (int m = 0; m < channels; m++) data[index++] *= gain;
            }
        }
    }

    /// <summary>
    /// A non-positional copy of a lone gloom's bed: past the bed, the copy makes up what the original no longer supplies by
    /// distance, at full up to the hold line and fading out to the end line. It pauses while silent.
    /// </summary>
    internal sealed class FinalAscentGloomTail : MonoBehaviour
    {
        private const float Settle = 2f;

        private AudioSource _bed;
        private AudioSource _copy;
        private AnimationCurve _curve;
        private float _hold;
        private float _end;
        private float _weight;

        internal void Bind(AudioSource bed, float hold, float end)
        {
            _bed = bed;
            _hold = hold;
            _end = end;
            // A custom rolloff curve is kept so the bed's audibility can be computed the same way
            // the engine would.
            _curve = bed.rolloffMode == AudioRolloffMode.Custom ? bed.GetCustomCurve(AudioSourceCurveType.CustomRolloff) : null;
            _copy = gameObject.AddComponent<AudioSource>();
            _copy.playOnAwake = false;
            _copy.loop = true;
            _copy.clip = bed.clip;
            _copy.outputAudioMixerGroup = bed.outputAudioMixerGroup;
            _copy.priority = bed.priority;
            _copy.bypassEffects = bed.bypassEffects;
            _copy.bypassListenerEffects = bed.bypassListenerEffects;
            _copy.bypassReverbZones = bed.bypassReverbZones;
            _copy.reverbZoneMix = bed.reverbZoneMix;
            // A flat 2D copy without doppler, silent until Update raises it.
            _copy.spatialBlend = 0f;
            _copy.dopplerLevel = 0f;
            _copy.volume = 0f;
        }

        private void Update()
        {
            // The tail destroys itself once its bed or copy is gone.
            if (_bed == null || _copy == null) { Destroy(gameObject); return; }
            float level = 0f;
            if (_bed.gameObject.activeInHierarchy && MainCamera.instance != null)
            {
                Vector3 pos = MainCamera.instance.transform.position;
                Vector3 bedPos = _bed.transform.position;
                // Only active between the bed's z and the end line, that is, ahead of the bed
                // along z.
                if (pos.z > bedPos.z && pos.z < _end)
                {
                    // Example: hold 100, end 120, camera at z 110 gives InverseLerp 0.5,
                    // SmoothStep 0.5, fade 0.5.
                    float fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(_hold, _end, pos.z));
                    float heard = FinalAscentStartAmbience.Audible(_bed.rolloffMode, _curve, _bed.minDistance,
                        _bed.maxDistance, _bed.spatialBlend, Vector3.Distance(bedPos, pos));
                    // The copy supplies what distance takes away: with the bed still heard at 0.3
                    // and fade 1, the copy plays at 0.7.
                    level = Mathf.Max(0f, fade - heard);
                }
            }
            // The weight changes by at most 2 per second, softening jumps in level.
            _weight = Mathf.MoveTowards(_weight, level, Time.deltaTime * 2f);
            float target = _bed.volume * _weight;
            _copy.volume = target;
            _copy.pitch = _bed.pitch;
            if (target > 0.001f)
            {
                if (!_copy.isPlaying)
                {
                    if (_copy.clip == null) _copy.clip = _bed.clip;
                    // On start the copy jumps to the bed's sample position, clamped to the clip
                    // length, so both play in step.
                    if (_copy.clip != null && _copy.clip == _bed.clip && _bed.isPlaying)
                        _copy.timeSamples = Mathf.Clamp(_bed.timeSamples, 0, Mathf.Max(0, _copy.clip.samples - 1));
                    _copy.Play();
                }
            }
            else if (_copy.isPlaying) _copy.Pause();
        }
    }
}
