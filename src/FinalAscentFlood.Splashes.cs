/*
 * Turns the flood's state into splashes and sounds. Each frame Splashes compares every character's
 * height with the water surface against the previous frame's reading, stored in a Wade record per
 * character. When a character crosses the surface it emits droplets, rings, mist and an underwater
 * plume with bubbles. Entry sounds are layered on top. The particle systems are built lazily by
 * Splashers, which must run before any emit, and ClearSplashes tears them down so they can be
 * rebuilt. Plunges reported from outside are queued and played by PlungeSound through four
 * rotating voices; entry sounds use a separate pool of six. WatchSounds and WatchBreath compare
 * the spectated character against the previous call, keyed by view ID.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent
{
    internal sealed partial class FinalAscentFlood : MonoBehaviour
    {
        // The spectated character's seed count: a rise plays the sting, a
        // drop while alive plays the pull.

        private void WatchSounds()
        {
            // Key 0 stands for "nothing watched". Comparing view IDs means that switching to
            // another character only resets the baseline and does not fire a sound.
            var seen = Spectated;
            int key = seen != null && seen.photonView != null
            ? seen.photonView.ViewID
            : 0;
            var seeds = key != 0 ? SeedsOf(seen) : null;
            int count = seeds != null ? seeds.Length : 0;

            // Only a reading from the same view counts. For example, view 1001 with 2 seeds then
            // view 1001 with 3 plays the sting; switching to view 1002 with 0 seeds plays nothing.
            if (key != 0 && key == _watchView)
            {
                if (count > _watchJelly)
                {
                    PlaySeaSting();
                    Play(JellyStingSounds[ Random.Range(0, JellyStingSounds.Length) ],
                    0.5f);
                }
                else if (count < _watchJelly && Living(seen))
                {
                    Play(JellyPullSounds[ Random.Range(0, JellyPullSounds.Length) ],
                    0.7f);
                }
            }

            // Stored on every call, including key 0, so the next call always compares against this
            // call's reading.
            _watchView = key;
            _watchJelly = count;
        }

        private void WatchBreathOf(Character seen)
        {
            float share = 1f;
            // Requires air to be enabled, a view, and an entry in Airs. A failed TryGetValue
            // writes 0 into share, but WatchBreath is then given null and only forgets the
            // previous reading.
            bool mine = !NoAir
            && seen != null && seen.refs != null && seen.refs.view != null
            && Airs.TryGetValue(seen.refs.view.ViewID, out share);
            WatchBreath(mine ? seen : null, share);
        }

        // Air running out on the same living character plays Breathless.
        // Passing null just forgets the previous reading.
        private void WatchBreath(Character seen, float share)
        {
            // Key 0 when the character or its view is missing, which never matches a stored
            // reading.
            int key = seen != null && seen.refs != null
            && seen.refs.view != null
            ? seen.refs.view.ViewID
            : 0;
            // Fires only on the transition. For example, share 0.3 then 0 on the same living view
            // calls Breathless once; on the next call the stored share is 0, so it does not
            // repeat.
            if (key != 0 && key == _watchAirView && _watchAir > 0f
            && share <= 0f && Living(seen))
            {
                Breathless(seen);
            }
            // Recorded unconditionally so the next call sees this reading.
            _watchAirView = key;
            _watchAir = share;
        }

        // -- Splashes ---------------------------------------------------

        // The water level under a point, or NaN when there is no water.
        internal static float LevelAt(Vector3 at)
        {
            // Static entry point that reads through the single live instance; it answers NaN while
            // the flood is inactive or has no surface.
            var water = _instance;
            if (water == null || !water._active || water._surface == null)
            {
                return float.NaN;
            }
            float level = water.SurfaceAt(at);
            // SurfaceAt marks a point without water with a value below -1e30; that value is turned
            // into NaN so callers can test float.IsNaN.
            return level < -1e30f ? float.NaN : level;
        }

        // A single ripple ring; at most 48 of them a frame.
        internal static void Ring(Vector3 at, float size, float alpha,
        float life)
        {
            var water = _instance;
            if (water == null || !water._active || _splashShader == null
            || water.FrozenAt(at))
            {
                return;
            }
            // The budget resets on the first call of each frame. The 49th call within the same
            // frame returns without emitting.
            if (water._ringsFrame != Time.frameCount)
            {
                water._ringsFrame = Time.frameCount;
                water._ringsLeft = 48;
            }
            if (water._ringsLeft <= 0)
            {
                return;
            }
            water._ringsLeft--;
            // Makes sure the particle systems exist before EmitRing uses them.
            water.Splashers();
            water.EmitRing(at, size, alpha, life);
        }

        private void Splashes()
        {
            // Runs before the early return, so it runs even while splashes are switched off or the
            // shader is missing.
            OverWaterFrame();
            if (_splashShader == null || !Splits)
            {
                return;
            }

            var eye = Eye();
            // With no camera the position falls back to the origin; the per-character effects
            // below are skipped in that case anyway.
            var eyePos = eye != null ? eye.transform.position : Vector3.zero;
            // Droplets collide with a plane just under the surface, kept
            // beside the camera.
            if (_dropFloor != null)
            {
                // Droplets die on touching this plane (lifetime loss 1, no bounce, set up in
                // Splashers), so they vanish at the water rather than falling through it.
                _dropFloor.position = new Vector3(eyePos.x,
                _view - 0.05f, eyePos.z);
                // The light value is pushed to every splash material each frame. The plume
                // material only exists when the shader supports under-fog.
                float lit = Lit();
                _dropLook.SetFloat(LightId, lit);
                _ringLook.SetFloat(LightId, lit);
                _mistLook.SetFloat(LightId, lit);
                if (_plumeLook != null)
                {
                    _plumeLook.SetFloat(LightId, lit);
                }
            }

            // Floored at one millisecond so instVel never divides by zero.
            float step = Mathf.Max(Time.deltaTime, 1e-3f);
            foreach (var hiker in Character.AllCharacters)
            {
                if (hiker == null || hiker.data == null)
                {
                    continue;
                }

                var pos = hiker.Center;
                float surface = SurfaceAt(pos);
                // Larger characters count as in the water sooner.
                float size = FinalAscentSizeRange.Of(hiker);
                // Size above 1 lowers the threshold. At size 2 the allowance is 0.65, so a centre
                // 0.5 above the surface reads as -0.15, which counts as submerged. Sizes of 1 or
                // less get no allowance.
                float exposed = pos.y - surface - ((size > 1f ? (size - 1f) * 0.65f : 0f));

                // A character seen for the first time only records a baseline and never splashes,
                // including one that appears already under water.
                if (!_wading.TryGetValue(hiker, out var w))
                {
                    _wading[ hiker ] = new Wade
                    {
                        Off = exposed,
                        Y = pos.y,
                        High = pos.y,
                    };
                    continue;
                }

                // The previous exposure is kept before it is overwritten, because the entry and
                // exit tests need both values.
                float wasOff = w.Off;
                float dy = pos.y - w.Y;
                float instVel = dy / step;
                // Height lost since the top of the current fall. wasUnits converts it with
                // CharacterStats.unitsToMeters for the leap threshold.
                float drop = Mathf.Max(0f, w.High - pos.y);
                float wasUnits = drop * CharacterStats.unitsToMeters;

                w.Off = exposed;
                w.Y = pos.y;
                // Exponential smoothing that is independent of frame rate. At 60 fps (step ≈
                // 0.0167) the blend is 1 - e^-0.2 ≈ 0.18 per frame.
                w.Vy = Mathf.Lerp(w.Vy, instVel,
                1f - Mathf.Exp(-12f * step));
                bool grounded = hiker.data.isGrounded
                || hiker.data.isClimbing || hiker.data.isRopeClimbing
                || hiker.data.isVineClimbing;
                // High tracks the top of a fall; a step bigger than any
                // climb is a teleport and resets it.
                w.High = grounded || exposed <= 0f || w.Vy > -1f
                || Mathf.Abs(dy) > 6f
                ? pos.y
                : Mathf.Max(w.High, pos.y);

                // Tracking has already been updated above, so skipping here while frozen or
                // without a camera leaves the next frame's comparison correct.
                if (eye == null || FrozenAt(pos))
                {
                    continue;
                }
                // A jump of more than 6 units in one frame is treated as a teleport and makes no
                // splash or sound.
                if (Mathf.Abs(dy) > 6f)
                {
                    continue;
                }

                // Visual splashes only happen within 120 units of the camera. EntrySound applies
                // its own distance limit.
                bool near = (pos - eyePos).sqrMagnitude <= 120f * 120f;
                var level = new Vector3(pos.x, surface, pos.z);

                // Entering the water: a real drop or a fast fall splashes,
                // a slow wade does not.
                if (wasOff > 0f && exposed <= 0f)
                {
                    // && binds tighter than ||, so a leap is either a fall of at least 2.5 m while
                    // sinking at 3.5 or faster, or sinking at 7 or faster regardless of height.
                    bool leaped = wasUnits >= 2.5f && -instVel >= 3.5f
                    || -instVel >= 7f;
                    // A fast wade (sinking faster than 2) still splashes without counting as a
                    // leap.
                    if (leaped || instVel < -2f)
                    {
                        // For leaps, the entry speed is the larger of the measured speed and the
                        // free-fall speed sqrt(2gh) from the drop height. For example, drop 5 with
                        // g = 9.81 gives about 9.9.
                        float stance = leaped
                        ? Mathf.Max(-instVel, Mathf.Sqrt(2f
                        * Physics.gravity.magnitude * drop))
                        : -instVel;
                        // Leaps grow the splash from 1 to 1.6 as the entry speed goes from 10 to
                        // 18. A speed of 14 gives 1.3.
                        float grow = leaped
                        ? Mathf.Lerp(1f, 1.6f, Mathf.InverseLerp(10f, 18f, stance))
                        : 1f;

                        if (near)
                        {
                            // Strength is the entry speed mapped from 2..10 onto 0..1, so a speed
                            // of 6 gives 0.5. The splash is scaled by character size times grow
                            // and includes the underwater part.
                            Splash(level, Mathf
                            .InverseLerp(2f, 10f, stance), size * grow, true);
                        }

                        // Sound is played only for leaps, at most once per 0.8 s per character,
                        // and it does not depend on near.
                        if (leaped && Time.time - w.HeardAt >= 0.8f)
                        {
                            w.HeardAt = Time.time;
                            EntrySound(level, stance,
                            FinalAscentMegaRules.Blend(hiker));
                        }
                    }
                }
                // Leaving the water fast throws a small splash.
                else if (near && wasOff <= 0f && exposed > 0f && instVel > 3f)
                {
                    // Exits use a fixed strength of 0.15 and a size of at least 0.5, with no
                    // underwater part.
                    Splash(level, 0.15f,
                    Mathf.Max(size, 0.5f), false);
                }
            }

            // Destroyed characters leave stale keys.
            if (_wading.Count > 32)
            {
                // Keys are collected first, because removing from a dictionary while enumerating
                // it throws.
                List<Character> gone = null;
                foreach (var seen in _wading)
                {
                    if (seen.Key == null)
                    {
                        (gone ??= new List<Character>()).Add(seen.Key);
                    }
                }
                if (gone != null)
                {
                    foreach (var key in gone)
                    {
                        _wading.Remove(key);
                    }
                }
            }
        }

        // A dive into the flood: splash where the water is, and queue the
        // plunge sound.
        internal static bool Plunge(Vector3 at, float k)
        {
            var level = LevelAt(at);
            // Returns false when there is no water at the point, so the caller knows nothing was
            // shown.
            if (_instance == null || float.IsNaN(level))
            {
                return false;
            }
            k = Mathf.Clamp01(k);
            // The splash is placed at the surface height, not at the diver's own height.
            Vector3 placed = new Vector3(at.x, level, at.z);
            _instance.Splash(placed, k);
            _instance.QueuePlunge(placed, k);
            return true;
        }

        // Only the strongest plunge since the last cue is kept.
        private void QueuePlunge(Vector3 at, float k)
        {
            // The queue is -1 when empty, so any clamped k (even 0) is queued. Weaker or equal
            // plunges before the next cue are dropped.
            if (k <= _plungeK)
            {
                return;
            }
            _plungeK = k;
            _plungeAt = at;
        }

        // Plays the queued plunge: a heavy clip for strong plunges, rationed,
        // otherwise a lighter stroke.
        private void PlungeSound()
        {
            // While the 0.12 s cooldown runs, the queued plunge waits and can still be replaced by
            // a stronger one.
            if (_plungeK < 0f || Time.time < _plungeNext)
            {
                return;
            }
            float k = _plungeK;
            var at = _plungeAt;
            // The queue is consumed before the mute and distance checks, so a plunge beyond 90
            // units is discarded, not retried.
            _plungeK = -1f;
            var eye = Eye();
            if (WaterMuted || eye == null
            || (at - eye.transform.position).sqrMagnitude
            > 90f * 90f)
            {
                return;
            }

            // The heavy clip needs strength at least 0.5 and its own 0.35 s cooldown; a strong
            // plunge inside that window gets a stroke instead.
            bool thunder = k >= 0.5f
            && Time.time >= _plungeBigNext;
            var clip = FinalAscentLarder.Sound(thunder
            ? PlungeSounds[ Random.Range(0,
            PlungeSounds.Length) ]
            : StrokeSounds[ Random.Range(0,
            StrokeSounds.Length) ]);
            if (clip == null)
            {
                return;
            }

            var voice = PlungeVoice();
            voice.transform.position = at;
            voice.pitch = Random.Range(thunder
            ? 0.85f : 0.9f,
            thunder ? 1.05f : 1.1f);
            // The cutoff slides from 22000 Hz with Under at 0 to StrokeMuffled with Under at 1.
            float shut = Mathf.Lerp(22000f,
            StrokeMuffled, Under);
            // PlungeVoice has just advanced _plungeTurn, so this filter belongs to the voice
            // returned.
            _plungeDull[ _plungeTurn ].cutoffFrequency = shut;
            // Heavy clips play at volume 0.45..0.9 and strokes at 0.2..0.55, both rising with k.
            voice.PlayOneShot(clip, thunder
            ? Mathf.Lerp(0.45f, 0.9f, k)
            : Mathf.Lerp(0.2f, 0.55f, k));

            _plungeNext = Time.time + 0.12f;
            if (thunder)
            {
                _plungeBigNext = Time.time + 0.35f;
            }
        }

        // Four rotating spatial voices, each with its own low-pass filter.
        private AudioSource PlungeVoice()
        {
            // Built once on first use and parented to this object, so the voices follow its
            // lifetime.
            if (_plungeVoices == null)
            {
                _plungeVoices = new AudioSource[4];
                _plungeDull = new AudioLowPassFilter[4];
                for (int voice = 0; voice < 4; voice++)
                {
                    var source = new GameObject("FA_FloodPlunge");
                    source.transform.SetParent(transform, false);

                    var node = source.AddComponent<AudioSource>();
                    node.playOnAwake = false;
                    node.spatialBlend = 1f;
                    node.rolloffMode = AudioRolloffMode.Linear;
                    node.minDistance = 4f;
                    node.maxDistance = 90f;
                    node.dopplerLevel = 0f;
                    node.outputAudioMixerGroup = FinalAscentLarder.Bus();
                    _plungeVoices[ voice ] = node;
                    _plungeDull[ voice ] =
                    source.AddComponent<AudioLowPassFilter>();
                }
            }
            // Plain round-robin without checking whether a voice is busy; the first call returns
            // index 1.
            _plungeTurn = (_plungeTurn + 1) % 4;
            return _plungeVoices[ _plungeTurn ];
        }

        private void Splash(Vector3 at, float k, float scale = 1f,
        bool under = true)
        {
            if (_splashShader == null)
            {
                return;
            }
            Splashers();
            // span, clamped to 0.5..2.5, drives particle counts, while tall = sqrt(scale) drives
            // speeds and sizes. Doubling scale raises the throw by about 1.41.
            float span = Mathf.Clamp(scale, 0.5f, 2.5f);
            float tall = Mathf.Sqrt(scale);
            var white = Color.Lerp(_hue.Top, Color.white, 0.6f);

            // Droplets thrown up and out.
            var emit = new ParticleSystem.EmitParams();
            // For example, k = 1 and scale 1 give 60 droplets; scale 3 clamps span to 2.5 and
            // gives 150.
            int count = Mathf.RoundToInt(Mathf.Lerp(MoteBox, 60f, k)
            * span);
            float up = Mathf.Lerp(2.2f, 6.5f, k) * tall;
            float outward = Mathf.Lerp(1f, 3.2f, k)
            * tall;
            for (int mote = 0; mote < count; mote++)
            {
                var bearing = Random.insideUnitCircle.normalized;
                float spread = Random.Range(0.15f, 0.5f)
                * scale;
                emit.position = at + new Vector3(bearing.x * spread,
                0.05f, bearing.y * spread);
                emit.velocity = new Vector3(bearing.x, 0f, bearing.y) * outward
                * Random.Range(0.4f, 1.2f)
                + Vector3.up * up * Random.Range(0.5f, 1.15f);
                emit.startSize = Random.Range(0.035f, 0.09f)
                * Mathf.Lerp(1f, 1.6f, k) * tall;
                emit.startLifetime = Random.Range(0.7f, 1.4f)
                * Mathf.Max(1f, tall);
                emit.startColor = new Color(white.r, white.g, white.b,
                Random.Range(0.6f, 0.95f));
                // Each droplet is emitted singly so it keeps its own random parameters.
                _drops.Emit(emit, 1);
            }

            // The outer ring spans 2.2..4.5 times scale, and big splashes (tall > 1) live longer.
            EmitRing(at,
            Mathf.Lerp(2.2f, 4.5f, k) * scale,
            Mathf.Lerp(0.55f, 0.85f, k),
            Mathf.Lerp(1.4f, 2.2f, k) * Mathf.Max(1f, tall));

            // A second, smaller ring inside the first.
            EmitRing(at, Mathf.Lerp(1.2f, TiredSpeed, k) * scale,
            0.45f, Mathf.Lerp(0.9f, 1.4f, k));

            // A few puffs of mist.
            var foam = new ParticleSystem.EmitParams();
            // Between 2 and 7 puffs times span. For example, k = 0.5 at scale 1 gives round(4.5) =
            // 4.
            int cloud = Mathf.RoundToInt(Mathf.Lerp(2f, 7f, k)
            * span);
            for (int puff = 0; puff < cloud; puff++)
            {
                // The same unnormalised offset also sets the horizontal velocity, so puffs that
                // start further out drift outward faster.
                var bearing = Random.insideUnitCircle * 0.6f * scale;
                foam.position = at + new Vector3(bearing.x,
                Random.Range(0.1f, 0.5f) * scale,
                bearing.y);
                foam.velocity = new Vector3(bearing.x,
                Random.Range(0.6f, 1.6f) * (0.5f + k) * tall,
                bearing.y);
                foam.startSize = Random.Range(0.8f, 1.6f)
                * (0.6f + k) * scale;
                foam.startLifetime = Random.Range(0.6f, 1.1f);
                foam.startColor = new Color(0.95f, 0.99f,
                1f, Random.Range(0.25f, 0.45f));
                _mist.Emit(foam, 1);
            }

            // Exits pass false here, so only entries produce the underwater column.
            if (under)
            {
                Underside(at, k, scale);
            }
        }

        // Below the surface: a column pushed down under the diver, and
        // bubbles rising back up. At most four a frame, near the camera.
        private void Underside(Vector3 at, float k, float scale)
        {
            var eye = Eye();
            if (_plume == null || !Splits || eye == null
            || (at - eye.transform.position).sqrMagnitude
            > 80f * 80f)
            {
                return;
            }
            // The per-frame budget works like the ring budget: the fifth call in one frame returns
            // early.
            if (_plumesFrame != Time.frameCount)
            {
                _plumesFrame = Time.frameCount;
                _plumesLeft = 4;
            }
            if (_plumesLeft <= 0)
            {
                return;
            }
            _plumesLeft--;

            float span = Mathf.Clamp(scale, 0.5f, 2.5f);
            float tall = Mathf.Sqrt(scale);
            var froth = Color.Lerp(_hue.Top, Color.white, 0.85f);

            var plume = new ParticleSystem.EmitParams();
            // Between 4 and 12 column particles times span, pushed downward at 1.2..3.5 times
            // tall.
            int columns = Mathf.RoundToInt(Mathf.Lerp(
            4f, 12f, k) * span);
            float fall = Mathf.Lerp(1.2f, 3.5f, k)
            * tall;
            for (int column = 0; column < columns; column++)
            {
                var bearing = Random.insideUnitCircle * 0.25f * scale;
                plume.position = at + new Vector3(bearing.x,
                -Random.Range(0.05f, 0.3f) * scale, bearing.y);
                plume.velocity = new Vector3(bearing.x * 1.6f,
                -fall * Random.Range(0.6f, 1.1f), bearing.y * 1.6f);
                plume.startSize = Random.Range(0.5f, 1f)
                * Mathf.Lerp(0.8f, 1.4f, k) * scale;
                plume.startLifetime = Random.Range(0.7f, 1.3f)
                * Mathf.Max(1f, tall * 0.8f);
                plume.startColor = new Color(froth.r, froth.g, froth.b,
                Random.Range(0.45f, 0.7f));
                _plume.Emit(plume, 1);
            }

            // Bubbles are optional. The column above is still emitted without them.
            if (_bubbles == null)
            {
                return;
            }

            var bubble = new ParticleSystem.EmitParams();
            int count = Mathf.RoundToInt(Mathf.Lerp(8f, 30f, k) * span);
            float deepest = Mathf.Lerp(0.5f, 2f, k) * tall;
            for (int nth = 0; nth < count; nth++)
            {
                var bearing = Random.insideUnitCircle * 0.35f * scale;
                float depth = Random.Range(0.1f, deepest);
                float rise = Random.Range(0.8f, 1.6f);

                bubble.position = at + new Vector3(bearing.x, -depth,
                bearing.y);
                bubble.velocity = new Vector3(
                Random.Range(-0.15f, 0.15f), rise,
                Random.Range(-0.15f, 0.15f));
                // The lifetime is depth over rise speed, so a bubble expires about when it reaches
                // the surface. Depth 1 with rise 1.25 gives 0.8 s; the floor is 0.2 s.
                bubble.startLifetime = Mathf.Max(depth / rise, 0.2f);
                bubble.startSize = (Random.value < 0.6f
                ? Random.Range(0.02f, 0.05f)
                : Random.Range(0.05f, 0.11f)) * tall;
                _bubbles.Emit(bubble, 1);
            }
        }

        // The sound of a character falling into the water, layered by
        // entry speed and by how big the character is.
        private void EntrySound(Vector3 at, float speed, float mega)
        {
            var eye = Eye();
            if (WaterMuted || eye == null)
            {
                return;
            }

            // Bigger characters scale every distance. With mega 0.5, unit is 2: audible up to 200
            // and nearest within 10.
            float unit = 1f + 2f * mega;
            float toCamera = Vector3.Distance(at, eye.transform.position);
            if (toCamera > 100f * unit)
            {
                return;
            }

            // Entry speed mapped so that 3.5 gives 0 and 18 gives 1.
            float k = Mathf.InverseLerp(3.5f, 18f, speed);
            // Lowers the pitch for bigger characters, down to 0.62 times at mega 1.
            float duck = Mathf.Lerp(1f, 0.62f, mega);
            bool nearest = toCamera < 5f * unit;

            // Far entries always get the dive layer. Nearest ones only get it if more than 0.8 s
            // has passed since _diveHeardAt.
            if (!nearest || Time.time - _diveHeardAt > 0.8f)
            {
                EntryLayer(DiveSounds[
                Random.Range(0, DiveSounds.Length) ],
                at, unit,
                Mathf.Lerp(FloatHalfLength, 0.5f, k)
                + 0.15f * mega,
                Mathf.Lerp(1.05f, ColdPace, k) * duck
                * Random.Range(0.95f, 1.05f));
            }
            // The tail layer is added for fast entries (k above 0.5) or any noticeably big
            // character.
            if (k > 0.5f || mega > 0.1f)
            {
                EntryLayer(SurgeTail, at, unit,
                Mathf.Lerp(0.12f, 0.38f, k)
                + 0.3f * mega,
                Random.Range(0.9f, 1.05f) * duck);
            }
            // The surge layer is only for big characters, and its loudness scales with mega.
            if (mega > 0.1f)
            {
                EntryLayer(SurgeSound, at, unit,
                Mathf.Lerp(0.35f, ClamSeat, k) * mega,
                Mathf.Lerp(0.8f, 0.65f, k));
            }
            // The stamp read by DiveHeard to hold back repeated close entries.
            if (nearest)
            {
                _entryNearAt = Time.time;
            }
        }

        private void EntryLayer(string name, Vector3 at, float wide,
        float loud, float pitch)
        {
            var clip = FinalAscentLarder.Sound(name);
            if (clip == null)
            {
                return;
            }
            var voice = EntryVoice();
            voice.transform.position = at;
            // Rolloff distances scale with the character's size factor, so larger entries carry
            // further.
            voice.minDistance = 5f * wide;
            voice.maxDistance = 100f * wide;
            voice.pitch = pitch;
            // EntryVoice has just set _entryTurn, so this filter matches the voice being played.
            _entryDull[ _entryTurn ].cutoffFrequency =
            Mathf.Lerp(22000f, StrokeMuffled, Under);
            // Clamped because the mega terms can push the loudness past 1.
            voice.PlayOneShot(clip, Mathf.Clamp01(loud));
        }

        // Six rotating voices, preferring one that is not playing.
        private AudioSource EntryVoice()
        {
            if (_entryVoices == null)
            {
                _entryVoices = new AudioSource[6];
                _entryDull = new AudioLowPassFilter[6];
                for (int voice = 0; voice < 6; voice++)
                {
                    var source = new GameObject("FA_FloodEntry");
                    source.transform.SetParent(transform, false);
                    var node = source.AddComponent<AudioSource>();
                    node.playOnAwake = false;
                    node.spatialBlend = 1f;
                    node.rolloffMode = AudioRolloffMode.Linear;
                    node.dopplerLevel = 0f;
                    node.outputAudioMixerGroup = FinalAscentLarder.Bus();
                    _entryVoices[ voice ] = node;
                    _entryDull[ voice ] =
                    source.AddComponent<AudioLowPassFilter>();
                }
            }

            // Scans at most six slots, starting after the last one used, and takes the first that
            // is silent.
            for (int step = 0; step < 6; step++)
            {
                _entryTurn = (_entryTurn + 1) % 6;
                if (!_entryVoices[ _entryTurn ].isPlaying)
                {
                    return _entryVoices[ _entryTurn ];
                }
            }

            // When all six are busy, the next slot in turn is reused.
            _entryTurn = (_entryTurn + 1) % 6;
            return _entryVoices[ _entryTurn ];
        }

        /// <summary>
        /// Far entries always pass. A near entry within 0.8 s of the last near entry is refused,
        /// otherwise it stamps _diveHeardAt and passes.
        /// </summary>
        private bool DiveHeard(bool near)
        {
            if (!near)
            {
                return true;
            }

            if (Time.time - _entryNearAt <= 0.8f)
            {
                return false;
            }
            _diveHeardAt = Time.time;
            return true;
        }

        private void EmitRing(Vector3 at, float size, float alpha, float life)
        {
            Splashers();
            // The ring tint is blended from the water's top colour toward white by ClamSeat.
            var white = Color.Lerp(_hue.Top, Color.white, ClamSeat);
            var emit = new ParticleSystem.EmitParams
            {
                position = at + Vector3.up * 0.02f,
                velocity = Vector3.zero,
                startSize = size,
                startLifetime = life,
                startColor = new Color(white.r, white.g, white.b, alpha),
            };
            _rings.Emit(emit, 1);
        }

        // Created on demand, the first time anything splashes.
        private void Splashers()
        {
            // _drops is the only guard, and it is set before the under-fog check. When under-fog
            // is unsupported, the plume is never built until ClearSplashes resets everything.
            if (_drops != null)
            {
                return;
            }

            _dropLook = new Material(_splashShader);
            _dropLook.SetFloat(ModeId, 0f);
            _ringLook = new Material(_splashShader);
            _ringLook.SetFloat(ModeId, 1f);
            Lend(_ringLook, NoiseId, "_SeaNoise");

            // Droplets use full gravity and are drawn stretched along their velocity.
            _drops = Particles("FA_FloodDrops", _dropLook, 1500, 1f,
            ParticleSystemRenderMode.Stretch);
            var dropRig = _drops.GetComponent<ParticleSystemRenderer>();
            dropRig.velocityScale = 0.035f;
            dropRig.lengthScale = 1.2f;

            _dropFloor = new GameObject("FA_FloodDropFloor").transform;
            _dropFloor.SetParent(transform, false);
            _dropFloor.position = new Vector3(0f, _view - 0.05f, 0f);
            // Plane collision against _dropFloor. Particles that touch it lose all remaining
            // lifetime and do not bounce.
            var collision = _drops.collision;
            collision.enabled = true;
            collision.type = ParticleSystemCollisionType.Planes;
            collision.SetPlane(0, _dropFloor);
            collision.lifetimeLoss = 1f;
            collision.bounce = 0f;

            // Rings have no gravity and lie flat. The size curve grows each ring from 0.3 to 1
            // times its start size, quickly at first.
            _rings = Particles("FA_FloodRings", _ringLook, 400, 0f,
            ParticleSystemRenderMode.HorizontalBillboard);
            var grow = _rings.sizeOverLifetime;
            grow.enabled = true;
            grow.size = new ParticleSystem.MinMaxCurve(1f,
            new AnimationCurve(
                new Keyframe(0f, 0.3f, 0f, 2.2f),
                new Keyframe(1f, 1f, 0.2f, 0f)));
            Fade(_rings, 0.05f);

            // Mist uses the spray shader when it loaded, else the splash one.
            var sprayLook = _sprayShader != null
            ? _sprayShader : _splashShader;
            _mistLook = new Material(sprayLook);
            Lend(_mistLook, NoiseId, "_SeaNoise");
            // A slight negative gravity makes the mist drift upward.
            _mist = Particles("FA_FloodMist", _mistLook, 300, -0.05f,
            ParticleSystemRenderMode.Billboard);
            var puff = _mist.sizeOverLifetime;
            puff.enabled = true;
            puff.size = new ParticleSystem.MinMaxCurve(1f,
            AnimationCurve.Linear(0f, 0.6f, 1f, 1.4f));
            Fade(_mist, 0.15f);

            // Droplets start at full alpha and only fade out.
            Fade(_drops, 0f);

            OverWater(_mist.GetComponent<ParticleSystemRenderer>(), true);

            // The underwater pieces need a shader with under-fog support.
            if (!_dropLook.HasProperty(UnderFogId))
            {
                return;
            }

            _dropLook.SetFloat(UnderFogId, 1f);
            _ringLook.SetFloat(UnderFogId, 1f);

            _plumeLook = new Material(_splashShader)
            {
                name = "FA_FloodPlume",
            };
            _plumeLook.SetFloat(ModeId, 2f);
            _plumeLook.SetFloat(UnderFogId, 1f);
            Lend(_plumeLook, NoiseId, "_SeaNoise");
            _plume = Particles("FA_FloodPlume", _plumeLook, 600, 0f,
            ParticleSystemRenderMode.Billboard);

            // The per-axis velocities are zero, so only the speed modifier acts. It scales the
            // emitted velocity from 1 down to 0, bringing the column to rest.
            var surge = _plume.velocityOverLifetime;
            surge.enabled = true;
            surge.space = ParticleSystemSimulationSpace.World;
            surge.x = new ParticleSystem.MinMaxCurve(0f);
            surge.y = new ParticleSystem.MinMaxCurve(0f);
            surge.z = new ParticleSystem.MinMaxCurve(0f);
            surge.speedModifier = new ParticleSystem.MinMaxCurve(1f,
            new AnimationCurve(
                new Keyframe(0f, 1f, -2f, -2f),
                new Keyframe(1f, 0f, 0f, 0f)));

            var threads = _plume.sizeOverLifetime;
            threads.enabled = true;
            threads.size = new ParticleSystem.MinMaxCurve(1f,
            AnimationCurve.Linear(0f, 0.5f, 1f, 1.5f));
            // Fades in by the LapLoudHigh point of its lifetime.
            Fade(_plume, LapLoudHigh);
        }

        private ParticleSystem Particles(string name, Material look,
        int max, float gravity, ParticleSystemRenderMode mode)
        {
            var origin = new GameObject(name);
            origin.transform.SetParent(transform, false);

            var system = origin.AddComponent<ParticleSystem>();
            // AddComponent starts the effect immediately; halt before
            // configuring, then Play explicitly below.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            // Emission and shape are off, so particles appear only through explicit Emit calls in
            // world space.
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = max;
            main.gravityModifier = gravity;
            main.startSpeed = 0f;

            var emission = system.emission;
            emission.enabled = false;
            var shape = system.shape;
            shape.enabled = false;

            var rig = origin.GetComponent<ParticleSystemRenderer>();
            rig.sharedMaterial = look;
            rig.renderMode = mode;
            rig.shadowCastingMode = ShadowCastingMode.Off;
            rig.receiveShadows = false;

            system.Play();
            return system;
        }

        // Alpha over lifetime: with a rise, fade in to full by that point;
        // without one, start full. Both fade out at the end.
        private static void Fade(ParticleSystem ps, float rise)
        {
            var threads = ps.colorOverLifetime;
            threads.enabled = true;
            var curve = new Gradient();
            // With rise > 0, alpha goes 0 → 1 at rise → 0.6 at 60% → 0 at the end; rings use rise
            // 0.05. Without a rise it holds 1 until 70% and then fades to 0.
            curve.SetKeys(new[]
            {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(Color.white, 1f),
            }, rise > 0f
            ? new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(1f, rise),
                new GradientAlphaKey(0.6f, 0.6f),
                new GradientAlphaKey(0f, 1f),
            }
            : new[]
            {
                new GradientAlphaKey(1f, 0f),
                new GradientAlphaKey(1f, 0.7f),
                new GradientAlphaKey(0f, 1f),
            });
            threads.color = curve;
        }

        // Rebuilt later if the system is toggled back on.
        private void ClearSplashes()
        {
            // Destroys the systems and materials. The plunge and entry voices are left in place.
            foreach (var system in new[]
            {
                _drops, _rings, _mist, _plume,
            })
            {
                if (system != null)
                {
                    Destroy(system.gameObject);
                }
            }
            if (_dropFloor != null)
            {
                Destroy(_dropFloor.gameObject);
            }
            foreach (var look in new[]
            {
                _dropLook, _ringLook, _mistLook, _plumeLook,
            })
            {
                if (look != null)
                {
                    Destroy(look);
                }
            }

            // Nulling _drops is what lets Splashers rebuild everything on the next splash.
            _drops = null;
            _rings = null;
            _mist = null;
            _plume = null;
            _dropFloor = null;
            _dropLook = null;
            _ringLook = null;
            _mistLook = null;
            _plumeLook = null;
            _wading.Clear();
            // Empties the plunge queue so nothing stale plays after a rebuild.
            _plungeK = -1f;
        }

        // How far the tide stands past 7m above its floor, ramped over 3m;
        // zero while nothing is drawn.
        private float SpringSwellNow
        {
            get
            {
                // _drawPlace below zero means nothing is drawn.
                if (_drawPlace < 0)
                {
                    return 0f;
                }

                // For example, a tide 8.5 above its floor gives (8.5 - 7) / 3 = 0.5; at 10 or more
                // above it gives 1.
                return Mathf.Clamp01((_tideLevel - _tideFloor
                    - 7f) / 3f);
            }
        }
    }
}
