/*
 * Runs the underwater canyon's air and hot-spring effects around the camera and the given
 * character. Kelp stalks sway, and the character can pop their air bladders for air. Scheduled
 * giant bubbles rise from air cracks and burst, small fizz motes are emitted, and short positional
 * sounds play from a small pool of voices. The hot springs get lights, camera-facing glow discs,
 * bubble columns and a cold-or-warm effect on the character. Popped bladders are recorded in
 * BladderOwn and BladderHidden, and BladderSend publishes BladderOwn as a Photon player property
 * whenever its content or the room changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent
{
    internal sealed partial class FinalAscentFlood : MonoBehaviour
    {
        /// <summary>
        /// Syncs each bladder's visibility with BladderHidden, then sways the stalks within 70 m of
        /// the camera and carries their bladders along. The sway is a yaw of 5 ± 3.5 degrees about
        /// the flow axis, times a 2-degree nod about x, each driven by a sine of time offset by the
        /// stalk's phase.
        /// </summary>
        private void BladderLook(int place, FinalAscentShoreFlat.Layout lay, Vector3 cam)
        {
            FinalAscentGrow.CanyonOxyBuilt built = FinalAscentGrow.CanyonOxyOf(place);
            if (built == null || built.Kelp == null)
                return;
            for (int i = 0; i < built.Bladders.Length; i++)
            {
                Transform t = built.Bladders[i];
                bool shown = !BladderHidden.Contains(
                    FinalAscentShoreFlat.BladderKey(place, built.BladderIds[i]));
                if (t != null && t.gameObject.activeSelf != shown)
                    t.gameObject.SetActive(shown);
            }
            // The raw weather clock is wrapped to one hour to keep the float small, e.g. a raw
            // value of 7265.2 becomes 65.2.
            float time = (float)(FinalAscentWeatherCycle.Raw() % 3600.0);
            // The yaw axis lies along z, with its sign and length taken from the negated FlowDir.
            Vector3 axisY = new Vector3(0f, 0f, (float)(-lay.Canyon.FlowDir));
            // These buffers only ever grow and are reused for every place, so a smaller canyon
            // runs on the larger arrays.
            if (_stalkSway.Length < built.Stalks.Length)
            {
                _stalkSway = new Quaternion[built.Stalks.Length];
                _stalkNear = new bool[built.Stalks.Length];
            }
            Quaternion[] sway = _stalkSway;
            bool[] near = _stalkNear;
            for (int s = 0; s < built.Stalks.Length; s++)
            {
                Vector3 rel = built.StalkFoot[s] - cam;
                // A stalk beyond 70 m keeps its last rotation, and its sway entry goes stale. The
                // bladder loop below checks near[s] for that reason.
                near[s] = rel.sqrMagnitude < 70f * 70f && built.Stalks[s] != null;
                if (!near[s])
                    continue;
                float a = 5f + 3.5f * Mathf.Sin(0.8f * time + built.StalkPhase[s]);
                sway[s] = Quaternion.AngleAxis(a, axisY)
                          * Quaternion.AngleAxis(2f * Mathf.Sin(0.53f * time + 1.7f * built.StalkPhase[s]), Vector3.right);
                // The rotation is set from StalkRest each time rather than added to the current
                // one, so it cannot drift.
                built.Stalks[s].rotation = sway[s] * built.StalkRest[s];
            }
            for (int i = 0; i < built.Bladders.Length; i++)
            {
                // BladderStalk maps a bladder to its stalk; a negative or out-of-range index
                // leaves the bladder where it is.
                int s = built.BladderStalk[i];
                if (s < 0 || s >= built.Stalks.Length || !near[s] || built.Bladders[i] == null
                    || !built.Bladders[i].gameObject.activeSelf)
                    continue;
                // The bladder's rest offset from the stalk foot is turned by the same sway, so it
                // swings on an arc around the foot, e.g. a bladder 1 m up moves with the stalk's
                // 5-degree lean.
                built.Bladders[i].position = built.StalkFoot[s]
                    + sway[s] * (built.BladderRest[i] - built.StalkFoot[s]);
            }
        }

        /// <summary>
        /// Pops at most one bladder per call: the first active one whose distance to the head is
        /// within 1.2 m (1.44 squared). It only acts while the character is not fully passed out
        /// and the air place is set and equals the drawn place.
        /// </summary>
        private void BladderGrab(Character me)
        {
            if (me.data.fullyPassedOut || _oxyPlace < 0 || _oxyPlace != _drawPlace)
                return;
            FinalAscentGrow.CanyonOxyBuilt built = FinalAscentGrow.CanyonOxyOf(_oxyPlace);
            if (built == null || built.Kelp == null || built.Bladders.Length == 0)
                return;
            Vector3 head = me.Head;
            for (int i = 0; i < built.Bladders.Length; i++)
            {
                Transform p = built.Bladders[i];
                if (p == null || !p.gameObject.activeSelf
                    || (p.position - head).sqrMagnitude > 1.44f)
                    continue;
                // The key combines the place and the bladder id, and the bucket comes from the
                // current weather clock. Both go into the same BladderOwn collection that
                // BladderSend publishes, while only the key hides the bladder.
                int key = FinalAscentShoreFlat.BladderKey(_oxyPlace, built.BladderIds[i]);
                int bucket = FinalAscentShoreFlat.BladderBucketOf(FinalAscentWeatherCycle.Raw());
                BladderOwn.Add(key);
                BladderOwn.Add(bucket);
                BladderHidden.Add(key);
                p.gameObject.SetActive(false);
                // The air is added to _airBack rather than given at once, as the log line says.
                _airBack += AirMax * PocketShare;
                OxyPlay(p.position, FinalAscentLarder.Sound(PlopSound), 0.8f, 0.55f, 1.2f);
                Fizz(p.position, built.Origin.y, 10, 0.25f, 1.5f);
                Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                    "{0} Canyon air: bladder {1} popped (bucket {2}) - +{3:0.0} s air on its way.",
                    Tag, built.BladderIds[i], bucket, AirMax * PocketShare));
                // Stops after one pop even if more bladders are in reach; the next call handles
                // them.
                break;
            }
        }

        /// <summary>
        /// Publishes BladderOwn as an int array under BladderProp on the local Photon player,
        /// skipping the send when the room name and a content hash match the last send. The hash
        /// starts at the count and folds in each key as h*31+key in enumeration order, e.g. keys 5
        /// then 9 give (2*31+5)*31+9 = 2086.
        /// </summary>
        private static void BladderSend()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || PhotonNetwork.LocalPlayer == null)
            {
                // Forgetting the room makes the first send after joining any room, even the same
                // one, count as a new room.
                _bladderSentRoom = null;
                return;
            }
            int hash = BladderOwn.Count;
            foreach (int key in BladderOwn)
                hash = hash * 31 + key;
            string room = PhotonNetwork.CurrentRoom.Name;
            if (room == _bladderSentRoom && hash == _bladderSentHash)
                return;
            bool newRoom = room != _bladderSentRoom;
            _bladderSentRoom = room;
            _bladderSentHash = hash;
            // In a new room an empty BladderOwn is only sent when the stored property holds a
            // non-empty int array.
            if (newRoom && BladderOwn.Count == 0)
            {
                // In a new room an empty list is only sent when it clears a
                // non-empty list this player still carries.
                object theirs;
                if (PhotonNetwork.LocalPlayer.CustomProperties == null
                    || !PhotonNetwork.LocalPlayer.CustomProperties.TryGetValue(BladderProp, out theirs)
                    || !(theirs is int[] mine) || mine.Length == 0)
                    return;
            }
            // Hashtable here is the Photon client's Hashtable from ExitGames.Client.Photon.
            PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { BladderProp, BladderOwn.ToArray() } });
        }

        /// <summary>
        /// For each air crack c and each entry t of BubbleTurns, BubbleOf gives the bubble's
        /// release number, age, life, centre and burst point. It derives them from the tide phase
        /// and a 60-second cycle. Per-pair state is stored under c*2+t, which stays unique while
        /// BubbleTurns has at most two entries.
        /// </summary>
        private void GiantBubbles(FinalAscentShoreFlat.Layout lay, Vector3 origin, Vector3 cam)
        {
            float[] turns = BubbleTurns;
            // The cycle number is only re-derived while the tide phase is within 0.05 of
            // Running(_tideShift), e.g. raw 3725 with shift 5 gives floor(3720/60) = 62. Otherwise
            // the last value stays.
            if (Mathf.Abs(_tidePhase - Running(_tideShift)) < 0.05f)
                _bubbleCycle = (long)Math.Floor((FinalAscentWeatherCycle.Raw() - _tideShift) / 60d);

            // n counts the particles written into _giantParts and never exceeds its length.
            int n = 0;
            for (int c = 0; c < _oxyCracks.Count; c++)
            {
                FinalAscentShoreFlat.CanyonSlot slot = _oxyCracks[c];
                Vector3 at = origin + slot.At;
                bool near = (at - cam).sqrMagnitude < 150f * 150f;
                for (int t = 0; t < turns.Length; t++)
                {
                    FinalAscentShoreFlat.CanyonBubble b = FinalAscentShoreFlat.BubbleOf(slot, c, t,
                        _tidePhase, _bubbleCycle, turns, 60f);
                    int key = c * 2 + t;

                    // A fizz once per release, in the two seconds before it appears.
                    if (b.Age >= -2f && b.Age < 0f
                        && (!_bubbleFizzed.TryGetValue(key, out long fizzed) || fizzed != b.Release))
                    {
                        _bubbleFizzed[key] = b.Release;
                        if (near)
                            Fizz(at + Vector3.up * 0.3f, origin.y, PuffBubbles, 0.8f, 1f);
                    }
                    // A bubble is drawn only within 150 m and only while 0 <= age < life.
                    if (near && b.Age >= 0f && b.Age < b.Life && n < _giantParts.Length)
                        _giantParts[n++] = GiantPart(origin + b.Centre, origin.y, b.Age);

                    // Burst detection: a bubble of the same release last seen
                    // below its life and now past it has reached the ceiling.
                    if (_bubbleRelease.TryGetValue(key, out long rel) && rel == b.Release
                        && _bubbleAge.TryGetValue(key, out float last)
                        && last < b.Life && b.Age >= b.Life
                        && b.Age - last < 1.5f)
                        Burst(origin + b.Burst, origin.y, near);
                    // Stored after the test so the next call compares against this one.
                    _bubbleRelease[key] = b.Release;
                    _bubbleAge[key] = b.Age;
                }
            }
            // The test preview bubble is appended after the scheduled ones, in the same buffer and
            // count.
            n = TestBubble(origin, n);
            ParticleSystem gb = GiantSystem();
            if (gb != null)
                gb.SetParticles(_giantParts, n);
            // Ambient crack fizz is throttled to one round every 0.6 s: two motes per crack within
            // 70 m.
            if (Time.time >= _fizzAt)
            {
                _fizzAt = Time.time + 0.6f;
                foreach (FinalAscentShoreFlat.CanyonSlot slot in _oxyCracks)
                {
                    Vector3 at = origin + slot.At;
                    if ((at - cam).sqrMagnitude < 70f * 70f)
                        Fizz(at + Vector3.up * 0.2f, origin.y, 2, 0.5f, 0.6f);
                }
            }
        }

        // The test menu's preview bubble rises from below the own head,
        // apart from the real schedules.
        private int TestBubble(Vector3 origin, int n)
        {
            // A request is consumed even when there is no character, and it is then dropped. A
            // running preview starts 4.5 m below the head and rises 3 m/s. With a still head it
            // reaches head height after 1.5 s. It bursts when it reaches the head's current height
            // or after 3 s.
            Character me = Character.localCharacter;
            if (_testBubbleWant)
            {
                _testBubbleWant = false;
                if (me != null)
                {
                    _testBubbleAt = Time.time;
                    _testBubbleFrom = me.Head + Vector3.down * 4.5f;
                }
            }
            // A negative start time means no preview is running.
            if (_testBubbleAt < 0f || me == null)
                return n;
            float age = Time.time - _testBubbleAt;
            Vector3 at = _testBubbleFrom + Vector3.up * (3f * age);
            if (at.y >= me.Head.y || age > 3f)
            {
                _testBubbleAt = -1f;
                Burst(at, origin.y, true);
                return n;
            }
            if (n < _giantParts.Length)
                _giantParts[n++] = GiantPart(at, origin.y, age);
            return n;
        }

        /// <summary>
        /// _canyonBursts entries hold position in xyz and time in w. Old entries are only pruned
        /// here, when a new burst arrives, or cleared in GiantBubblesOff. The burst's fizz and
        /// sounds happen only when near, each clip in BurstSounds at a random pitch of 0.35 to
        /// 0.45.
        /// </summary>
        private void Burst(Vector3 centre, float originY, bool near)
        {
            // Every burst is remembered for half a second, near or far.
            float now = Time.time;
            _canyonBursts.RemoveAll(one => now - one.w > 0.5f);
            _canyonBursts.Add(new Vector4(centre.x, centre.y, centre.z, now));
            if (!near)
                return;
            Fizz(centre, originY, 45, 1f, 2.2f);
            foreach (string clip in BurstSounds)
                OxyPlay(centre, FinalAscentLarder.Sound(clip), 1f, UnityEngine.Random.Range(0.35f, 0.45f), 1.5f);
        }

        /// <summary>
        /// Builds one giant-bubble particle: 2 m across, wobbling by ±6% with age at 5.3 rad/s. Its
        /// colour is scaled by CanyonLight at its depth below the origin. Zero velocity and a
        /// one-second remaining lifetime keep it in place until the next SetParticles rewrites it.
        /// </summary>
        private static ParticleSystem.Particle GiantPart(Vector3 at, float originY, float age)
        {
            float light = FinalAscentShoreFlat.CanyonLight(at.y - originY);
            return new ParticleSystem.Particle
            {
                position = at, velocity = Vector3.zero,
                startSize = 2f * (1f + 0.06f * Mathf.Sin(5.3f * age)),
                startColor = new Color(LapPitchHigh * light, 0.95f * light, light, 0.9f),
                startLifetime = 1f, remainingLifetime = 1f, randomSeed = 1u,
            };
        }

        /// <summary>
        /// Builds the giant-bubble system once, and only after _bubbleShader exists; until then it
        /// returns null and nothing is drawn. Emission and shape are off, so particles come only
        /// from SetParticles in world coordinates. maxParticles matches the buffer so a full buffer
        /// fits.
        /// </summary>
        private ParticleSystem GiantSystem()
        {
            if (_giantBubbles != null || _bubbleShader == null)
                return _giantBubbles;
            GameObject go = new GameObject("FA_CanyonGiantBubbles");
            go.transform.SetParent(transform, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stops and clears the freshly added component before its modules are configured.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = _giantParts.Length;
            main.startLifetime = 1f;
            main.startSpeed = 0f;
            main.gravityModifier = 0f;
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = false;
            ParticleSystemRenderer pr = go.GetComponent<ParticleSystemRenderer>();
            // One new material per system, created only here when the system is first built.
            pr.sharedMaterial = new Material(_bubbleShader);
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.shadowCastingMode = ShadowCastingMode.Off;
            pr.receiveShadows = false;
            pr.maxParticleSize = 4f;
            ps.Play();
            _giantBubbles = ps;
            return ps;
        }

        /// <summary>
        /// Writing zero particles hides every giant bubble; remembered bursts are dropped too.
        /// </summary>
        private void GiantBubblesOff()
        {
            if (_giantBubbles != null)
                _giantBubbles.SetParticles(_giantParts, 0);
            _canyonBursts.Clear();
        }

        /// <summary>
        /// Throttled to every 0.35 s. Each cave leak within 70 m gets one or two motes, since the
        /// integer Random.Range excludes its upper bound. Each bell rim point within 70 m gets one
        /// mote with a 30% chance. That point is the bell centre's x and z, 0.1 above Y0, pushed
        /// out along Out by Inner.
        /// </summary>
        private void Leaks(FinalAscentShoreFlat.Layout lay, Vector3 origin, Vector3 cam)
        {
            if (Time.time < _leakAt)
                return;
            _leakAt = Time.time + 0.35f;
            foreach (FinalAscentShoreFlat.CanyonCave cave in lay.Canyon.Caves)
            {
                Vector3 at = origin + cave.Leak;
                if ((at - cam).sqrMagnitude < 70f * 70f)
                    Fizz(at, origin.y, UnityEngine.Random.Range(1, 3), 0.15f, 0.4f);
            }
            foreach (FinalAscentShoreFlat.CanyonBell bell in lay.Canyon.Bells)
            {
                Vector3 at = origin + new Vector3(bell.C.x, bell.Y0 + 0.1f, bell.C.z)
                             + bell.Out * bell.Inner;
                if ((at - cam).sqrMagnitude < 70f * 70f && UnityEngine.Random.value < 0.3f)
                    Fizz(at, origin.y, 1, 0.1f, 0.3f);
            }
        }

        /// <summary>
        /// Emits count small motes around a point, tinted by depth light, each with an upward speed
        /// of 0.9 to 1.4 plus a random kick of up to burst. Nothing happens when the mote system is
        /// missing.
        /// </summary>
        private void Fizz(Vector3 at, float originY, int count, float spread, float burst)
        {
            if (_bubbles == null)
                return;
            float light = FinalAscentShoreFlat.CanyonLight(at.y - originY);
            Color tone = new Color(0.85f * light, 0.97f * light, light, 0.9f);
            for (int i = 0; i < count; i++)
            {
                Vector3 p = at + UnityEngine.Random.insideUnitSphere * spread;
                float speed = UnityEngine.Random.Range(0.9f, 1.4f);
                // box is the water above the mote. Its lifetime is that rise, capped at MoteBox,
                // over its speed, kept between 0.3 and 12 s, e.g. 3 m at 1.2 m/s gives 2.5 s when
                // MoteBox is larger. A NaN surface counts as 6 m, and a mote above the surface
                // gets 0.3 s.
                float box = SurfaceAt(p) - p.y;
                ParticleSystem.EmitParams ep = new ParticleSystem.EmitParams
                {
                    position = p,
                    velocity = UnityEngine.Random.onUnitSphere * (burst * UnityEngine.Random.Range(0.3f, 1f))
                             + Vector3.up * speed,
                    // Lives until the surface above, at most MoteBox of rise.
                    startLifetime = Mathf.Clamp(Mathf.Min(float.IsNaN(box) ? 6f : box, MoteBox) / speed, 0.3f, 12f),
                    startSize = UnityEngine.Random.Range(0.04f, 0.14f),
                    startColor = tone,
                };
                _bubbles.Emit(ep, 1);
            }
        }

        /// <summary>
        /// Plays a clip on a pool of three 3D voices, created on the first call, taking them in
        /// turn. A fourth sound within their play time stops the oldest one. length sets an end
        /// time that OxyVoicesTick enforces, cutting longer clips short.
        /// </summary>
        private void OxyPlay(Vector3 at, AudioClip clip, float volume, float pitch, float length)
        {
            if (clip == null)
                return;
            if (_oxyVoices == null)
            {
                _oxyVoices = new AudioSource[3];
                _oxyVoiceEnd = new float[3];
                for (int i = 0; i < _oxyVoices.Length; i++)
                {
                    GameObject go = new GameObject("FA_CanyonAirVoice");
                    go.transform.SetParent(transform, false);
                    AudioSource src = go.AddComponent<AudioSource>();
                    src.playOnAwake = false;
                    src.spatialBlend = 1f;
                    src.rolloffMode = AudioRolloffMode.Linear;
                    src.minDistance = 4f;
                    src.maxDistance = 70f;
                    src.dopplerLevel = 0f;
                    src.outputAudioMixerGroup = FinalAscentLarder.Bus();
                    _oxyVoices[i] = src;
                }
            }
            // Clip data is loaded first if it is still unloaded.
            if (clip.loadState == AudioDataLoadState.Unloaded)
                clip.LoadAudioData();
            int slot = _oxyVoice;
            // The turn advances even when that voice's source is gone, so that sound is simply
            // skipped.
            _oxyVoice = (_oxyVoice + 1) % _oxyVoices.Length;
            AudioSource source = _oxyVoices[slot];
            if (source == null)
                return;
            source.Stop();
            source.transform.position = at;
            source.clip = clip;
            source.pitch = pitch;
            source.volume = volume;
            source.Play();
            _oxyVoiceEnd[slot] = Time.time + length;
        }

        /// <summary>
        /// Stops every voice past its end time; OxyPlay's length only takes effect through this.
        /// </summary>
        private void OxyVoicesTick()
        {
            if (_oxyVoices == null)
                return;
            for (int i = 0; i < _oxyVoices.Length; i++)
            {
                if (_oxyVoices[i] != null && _oxyVoices[i].isPlaying && Time.time >= _oxyVoiceEnd[i])
                    _oxyVoices[i].Stop();
            }
        }

        // Static entry points for the test menu.
        internal static void ToolCanyonBubble()
        {
            // Only raises the flag, which TestBubble consumes on its next run. Without a live
            // instance nothing happens and nothing is logged.
            if (_instance != null)
            {
                _instance._testBubbleWant = true;
                Plugin.Log.LogInfo("[FinalAscent] Test menu: a local giant bubble rises to the own head.");
            }
        }

        // Puts every popped bladder back on this machine; pops up to the
        // current bucket are ignored from now on.
        internal static void ToolCanyonRegrow()
        {
            // After clearing, BladderSend publishes the empty collection when its hash differs
            // from the last one sent.
            _bladderIgnoreUpTo = FinalAscentShoreFlat.BladderBucketOf(FinalAscentWeatherCycle.Raw());
            BladderOwn.Clear();
            BladderHidden.Clear();
            if (_instance != null)
                _instance._bladderReadAt = 0f;
            BladderSend();
            Plugin.Log.LogInfo(Tag + " Test menu: canyon bladders regrown on this machine (pops up to bucket "
                               + _bladderIgnoreUpTo + " ignored).");
        }

        /// <summary>
        /// Reports the built air pockets for the tool's place, with each Vector4 read as a centre
        /// in xyz and a radius in w. It also gives the wreck and tank spawner positions, the
        /// bladder counts, and whether the head is in a pocket.
        /// </summary>
        internal static string ToolCanyonPockets()
        {
            int place = ToolPlace;
            FinalAscentGrow.CanyonOxyBuilt built = place >= 0 ? FinalAscentGrow.CanyonOxyOf(place) : null;
            if (built == null)
                return "no canyon air built here";
            CultureInfo inv = CultureInfo.InvariantCulture;
            List<string> spheres = new List<string>();
            foreach (Vector4 pocket in built.Pockets)
                spheres.Add(string.Format(inv, "{0} r {1:0.##}", FinalAscentBuilder.Fmt((Vector3)pocket), pocket.w));
            Character me = Character.localCharacter;
            string inside = me != null
                ? (InAirPocket(me.Head) ? "the own head is in a pocket" : "the own head is in no pocket")
                : "no scout";
            return string.Format(inv, "key {0}: {1} pocket(s) [{2}]; wreck {3}, tank spawner {4}; {5} bladders ({6} hidden); {7}",
                FinalAscentShoreFlat.CanyonPocketKey(place), built.Pockets.Count,
                string.Join("; ", spheres), built.Wreck ? FinalAscentBuilder.Fmt(built.WreckAt) : "none",
                built.Tank ? FinalAscentBuilder.Fmt(built.TankAt) : "none",
                built.Bladders.Length, BladderHidden.Count, inside);
        }

        // ------------------- the canyon's hot springs -----------------

        private bool CanyonPlayPlace()
        {
            // Re-reads the layout when the drawn place changes or every 2 s. Vents are rebuilt and
            // arrival is logged only when a canyon appears or the place changed while one is
            // present, not on every 2-second recheck.
            if (_cpPlace != _drawPlace || Time.time >= _cpRecheck)
            {
                bool had = _cpHas;
                int last = _cpPlace;
                _cpPlace = _drawPlace;
                _cpRecheck = Time.time + 2f;
                _cpHas = CanyonDrawn(out _cpLay, out _cpOrigin);
                if (_cpHas && (!had || last != _cpPlace))
                {
                    CanyonVents();
                    CanyonLogSoon("arrived at the canyon", 3f);
                }
            }
            return _cpHas;
        }

        /// <summary>
        /// Resets all hot-spring state: the flags, the cold timer, the lights, the puffs and the
        /// three vent lists.
        /// </summary>
        private void CanyonPlayQuiet()
        {
            _cpDeep = false;
            _cpWarm = false;
            _cpCold = 0f;
            CanyonLightsOff();
            SpringPuffsOff();
            _cpVents.Clear();
            _cpVentDue.Clear();
            _cpVentSeed.Clear();
            ResetAnglers(false);
        }

        // Below the cold line the water adds 0.05 Cold every 3.08 s. Inside
        // a hot spring's hall it warms instead.
        private void CanyonCold(Character me)
        {
            // rel and wet are false or zero without a usable, living character. _cpWarm needs wet,
            // so me and its afflictions are non-null in the warm branch. _cpDeep also needs
            // TideOnly, CanyonDeep on the height, and InCanyon called with 2f.
            bool haveCold = me != null && me.data != null && me.refs != null
                            && me.refs.afflictions != null && !me.data.dead;
            Vector3 rel = haveCold ? me.Center - _cpOrigin : Vector3.zero;
            bool wet = haveCold && Wet(me.Center);
            _cpWarm = wet && FinalAscentShoreFlat.CanyonWarm(_cpLay, rel);
            _cpDeep = wet && TideOnly && FinalAscentShoreFlat.CanyonDeep(rel.y)
                      && FinalAscentShoreFlat.InCanyon(_cpLay, rel.x, rel.z, 2f);
            // The test-menu request is consumed even when no character can be chilled.
            if (_cpAskCold)
            {
                _cpAskCold = false;
                if (haveCold)
                    CanyonChill(me, "test menu");
            }
            // Warmth wins over depth: it zeroes the cold timer and removes 0.0175 Cold every 0.5
            // s, but only while Cold is above zero.
            if (_cpWarm)
            {
                _cpCold = 0f;
                if (Time.time >= _cpWarmAt)
                {
                    _cpWarmAt = Time.time + 0.5f;
                    if (me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold) > 0f)
                        me.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Cold, 0.0175f, false, false);
                }
                return;
            }
            // While NightChills returns true the canyon adds no cold and its timer restarts.
            if (!_cpDeep || NightChills(me))
            {
                _cpCold = 0f;
                return;
            }
            // The timer keeps its remainder, so ticks average one per 3.08 s. With 0.02 s frames a
            // chill comes after 154 frames. A single 7 s frame gives one chill now and leaves 3.92
            // s, which gives another on the next call.
            _cpCold += Time.deltaTime;
            if (_cpCold < 3.08f)
                return;
            _cpCold -= 3.08f;
            CanyonChill(me, null);
        }

        /// <summary>
        /// OwnCold stays set around the status change and is cleared in finally even if it throws.
        /// With _weather the cold goes through the weather API under WaterKey. Otherwise it is
        /// added directly, with TideDrowse set, unless FinalAscentRestPause.Spares the character.
        /// The tick counter grows either way.
        /// </summary>
        private void CanyonChill(Character me, string why)
        {
            OwnCold = true;
            try
            {
                if (_weather)
                {
                    FinalAscentWeatherApi.AddStatus(WaterKey, me.refs.afflictions,
                        CharacterAfflictions.STATUSTYPE.Cold, 0.05f);
                }
                else if (!FinalAscentRestPause.Spares(me))
                {
                    TideDrowse = true;
                    try
                    {
                        me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Cold, 0.05f, false, true, true, false, false);
                    }
                    finally
                    {
                        TideDrowse = false;
                    }
                }
            }
            finally
            {
                OwnCold = false;
            }
            _cpTicks++;
            // Logs test chills, the first chill and every 15th.
            if (why != null || _cpTicks == 1 || _cpTicks % 15 == 0)
                Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                    "{0} Canyon: deep cold +{1:0.00} ({2}, {3} ticks this run, root y {4:0.#}).",
                    Tag, 0.05f, why ?? "below the cold line", _cpTicks, (me.Center - _cpOrigin).y));
        }

        /// <summary>
        /// Builds one vent per hot-spring slot, 0.6 m above its floor. The floor is the rebuilt
        /// foot at the same index when there is one, else the slot position. The three lists stay
        /// parallel by index. A random start of 0 to 1 in each countdown keeps the vents from
        /// puffing in step.
        /// </summary>
        private void CanyonVents()
        {
            _cpVents.Clear();
            _cpVentDue.Clear();
            _cpVentSeed.Clear();
            List<Vector3> rebuilt;
            FinalAscentGrow.CanyonSpringFeet.TryGetValue(_cpPlace, out rebuilt);
            int v = 0;
            foreach (FinalAscentShoreFlat.CanyonSlot slot in FinalAscentShoreFlat.CanyonSlotsOf(
                _cpLay, FinalAscentShoreFlat.CanyonSlotKind.HotSpring))
            {
                Vector3 floor = _cpOrigin + (rebuilt != null && v < rebuilt.Count ? rebuilt[v] : slot.At);
                _cpVents.Add(floor + Vector3.up * 0.6f);
                _cpVentDue.Add(UnityEngine.Random.value);
                _cpVentSeed.Add(slot.Seed);
                v++;
            }
        }

        // The springs' whole frame: lights first, then the rim pulse, then
        // sky-glow pucks and strips, then the bubble columns - all against the eye.
        private void CanyonSprings()
        {
            // show rises as a half sine over tide phase 20 to 30, unless the tide is frozen, e.g.
            // 22.5 gives sin(pi/4) ≈ 0.71 and 25 gives 1. Glows fade over the last 25 m before 150
            // m, e.g. 140 m gives near = 0.4. Each glow or strip takes the next index n, so each
            // draw gets its own property block.
            Camera cam = Eye();
            if (cam == null || _cpVents.Count == 0)
                return;
            Vector3 camPos = cam.transform.position;
            if (Time.time >= _cpLightsAt)
            {
                _cpLightsAt = Time.time + 0.5f;
                CanyonSpringLights(camPos);
            }
            float show = _tidePhase >= 20f && _tidePhase < 30f && !TideFrozen
                ? Mathf.Sin(Mathf.PI * (_tidePhase - 20f) / 10f)
                : 0f;
            float burst = CanyonSpringBurst * show;
            SpringRimPulse(show);
            SpringPuffs(camPos);
            int n = 0;
            for (int v = 0; v < _cpVents.Count; v++)
            {
                Vector3 vent = _cpVents[v];
                float d2 = (vent - camPos).sqrMagnitude;
                if (d2 < 150f * 150f)
                {
                    float d = Mathf.Sqrt(d2);
                    float near = Mathf.Clamp01((150f - d) / 25f);
                    float glow = 0.85f + 0.1f * Mathf.Sin(2.3f * Time.time + v)
                                 + 0.05f * Mathf.Sin(7.1f * Time.time + 2f * v);
                    Vector3 core = vent + Vector3.up * 0.46999997f;
                    float k = glow * near;
                    CanyonGlow(n++, core + Vector3.up * SpringBeaconUp, 1.7f + 0.3f * show,
                        (1.5f + 0.4f * show) * k, camPos, SpringCore);
                    CanyonGlow(n++, core + Vector3.up * SpringHaloUp, 6f + 1f * show,
                        (0.55f + 0.2f * show) * k, camPos, SpringHalo);
                    SpringStrip(n++, true, core, (1.1f + 0.4f * show) * near, camPos);
                    if (d < 60f)
                        SpringStrip(n++, false, core, 0.5f * near, camPos);
                }

                // Bubble columns use the same squared distance but only reach 80 m.
                if (_bubbles == null || d2 > 80f * 80f)
                    continue;
                Vector3 at = vent + Vector3.up * 0.24999997f;
                float box = SurfaceAt(at) - at.y;
                if (box < 0.3f)
                    continue; // a vent with its head out is a surface pool already
                // The countdown falls at rate burst and each emit adds 0.7 to 1.3, so a vent gives
                // about burst bubbles per second, at most six per call. With show at 0, burst is 0
                // and the vents stay still.
                _cpVentDue[v] -= Time.deltaTime * burst;
                for (int g = 0; _cpVentDue[v] <= 0f && g < 6; g++)
                {
                    _cpVentDue[v] += 1f + UnityEngine.Random.Range(-0.3f, 0.3f);
                    Emit(at + new Vector3(UnityEngine.Random.Range(-0.15f, 0.15f), 0.1f,
                            UnityEngine.Random.Range(-0.15f, 0.15f)),
                        box - 0.1f, UnityEngine.Random.value < 0.6f, false);
                }
            }
        }

        // Keeps the nearest four spring lights within 70 m on; the rest stay
        // disabled. A light's enabled state is only written when it changes.
        private void CanyonSpringLights(Vector3 cam)
        {
            // Switching place first turns off the previous place's lights. A place with no light
            // list leaves _cpLitCount at 0 and changes nothing.
            if (_cpLitPlace != _cpPlace)
            {
                CanyonLightsOff();
                _cpLitPlace = _cpPlace;
            }
            _cpLitCount = 0;
            List<Light> lights;
            if (!FinalAscentGrow.CanyonSpringLights.TryGetValue(_cpPlace, out lights))
                return;
            _cpLitBuf.Clear();
            foreach (Light light in lights)
            {
                if (light == null)
                    continue;
                Vector3 rel = light.transform.position - cam;
                if (rel.sqrMagnitude < 70f * 70f)
                    _cpLitBuf.Add(light);
            }
            _cpLitBuf.Sort((Light a, Light b) =>
            {
                float da = (a.transform.position - cam).sqrMagnitude;
                return da.CompareTo((b.transform.position - cam).sqrMagnitude);
            });
            foreach (Light light in lights)
            {
                if (light == null)
                    continue;
                // A light outside the 70 m buffer gets rank -1 and is switched off.
                int rank = _cpLitBuf.IndexOf(light);
                bool on = rank >= 0 && rank < 4;
                _cpLitCount += on ? 1 : 0;
                if (light.enabled != on)
                    light.enabled = on;
            }
        }

        // Lazily built.
        private Material SpringGlowLook()
        {
            if (_cpGlowLook == null)
                _cpGlowLook = GlowMaterial("TFA_SpringGlow", 0.7f);
            return _cpGlowLook;
        }

        // One HaloDisc facing the camera. Tinting goes through a shared
        // material's per-draw property block, never a per-instance material.
        private void CanyonGlow(int index, Vector3 at, float radius, float k, Vector3 cam, Color tone)
        {
            // A glow at or below LampTone strength is not drawn at all.
            Material look = k > LampTone ? SpringGlowLook() : null;
            if (look == null)
                return;
            if (_cpGlow == null)
                _cpGlow = HaloDisc(UnityEngine.Color.white);
            // Property blocks grow to the highest index used and are reused on later calls.
            while (_cpGlowProps.Count <= index)
                _cpGlowProps.Add(new MaterialPropertyBlock());
            MaterialPropertyBlock props = _cpGlowProps[index];
            // A material with HaloTintId gets the tone scaled by HaloHalf with HaloHalf alpha.
            // Otherwise HaloColorId gets the tone scaled by k at full alpha.
            if (look.HasProperty(HaloTintId))
                props.SetColor(HaloTintId, new Color(HaloHalf * k * tone.r, HaloHalf * k * tone.g,
                    HaloHalf * k * tone.b, HaloHalf));
            else
                props.SetColor(HaloColorId, new Color(k * tone.r, k * tone.g, k * tone.b, 1f));

            RenderParams rp = new RenderParams(look)
            {
                layer = 0,
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = false,
                lightProbeUsage = LightProbeUsage.Off,
                reflectionProbeUsage = ReflectionProbeUsage.Off,
                matProps = props,
            };
            // The disc's local up is turned toward the camera; when the camera sits within TinyUp
            // of the point, no rotation is used. The scale stretches x and z by radius and leaves
            // y at 1.
            Vector3 up = cam - at;
            Quaternion face = up.sqrMagnitude > TinyUp * TinyUp
                ? Quaternion.FromToRotation(Vector3.up, up.normalized) : Quaternion.identity;
            Graphics.RenderMesh(ref rp, _cpGlow, 0, Matrix4x4.TRS(at, face, new Vector3(radius, 1f, radius)));
        }
    }
}
