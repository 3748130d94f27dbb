/*
 * Plays an earthquake weather that every machine runs in step. Only the master client counts down
 * _wait in Update, then sends one RPC that FinalAscentQuakeSync hands to Strike or StrikeShock on
 * every machine, master included. Herald starts the rumble and the warning, and Coming raises both
 * each frame. Burst then shakes the camera, decides once who is spared, drops everyone else,
 * throws them at the next fixed update and knocks items out of the local player's hands. The
 * static Spared and Steady sets are filled by Spare and read by Floor, Toss and Empty, so Spare
 * must run before them. On Extreme a Seismic Shock series replaces the lone quake: each step is
 * harder, longer and judged for staying awake, and a Harmony patch puts the RPC receiver on every
 * character's view.
 */
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Audio;
using Zorro.Core;

namespace TrueFinalAscent
{
    // Earthquake: a warning rumble, then the world shakes, and whoever is standing gets
    // thrown down like a doll.
    // The master client runs the clock and tells everyone at once; each machine shakes,
    // drops and naps for itself.
    internal sealed class FinalAscentQuake : MonoBehaviour
    {
        /// <summary>
        /// The weather's key, passed to every settings, level, mute and mark lookup in
        /// FinalAscentWeatherApi and to the cycle's Prolong.
        /// </summary>
        internal const string Key = "quake";
        private const string Tag = "[FinalAscent]";

        /// <summary>
        /// Seconds of real shaking for a lone quake, and the base that SecondsOf grows from in a
        /// series.
        /// </summary>
        private const float Seconds = 5f;
        /// <summary>
        /// Warning seconds below Extreme; Nightmare skips all of these and has no warning.
        /// </summary>
        private const float Warn = 7f;
        private const float WarnExtreme = 4f;
        private const float WarnImpossible = 4f;
        private const float ShoveExtreme = 2f;        // throw x2
        private const float ShoveImpossible = 3f;     // throw x3
        private const float ShoveNightmare = 4f;      // throw x4

        /// <summary>
        /// The warning tremble: every WarnTick seconds a Perlin shake of WarnShake times how far
        /// the warning has run, so it climbs from 0 to 4.5, times the series shake.
        /// </summary>
        private const float WarnShake = 4.5f;
        private const float WarnPace = 8f;
        private const float WarnTick = 0.25f;
        private const float WarnVolume = 0.4f;

        private const float Rumble = 15f;             // the quake itself
        private const float RumblePace = 13f;
        private const float Jolt = 34f;               // the cracking shock that opens it
        private const float JoltSeconds = 0.4f;
        private const float JoltPace = 22f;

        /// <summary>
        /// Impulses scaled by the shove multiplier and the series power: the hip takes the sideways
        /// push and the lift, the feet go half up, and the head is pushed the opposite way to the
        /// hip.
        /// </summary>
        private const float HipShove = 1200f;         // the push that makes you tumble
        private const float HipLift = 900f;
        private const float FootShove = 350f;
        private const float HeadShove = 350f;

        private const float WarnPitch = 1f;
        private const float QuakePitch = 0.7f;
        private const float BangPitch = 1.5f;
        private const float BangVolume = 1f;
        /// <summary>
        /// Besides the crack's timing, Scatter also uses this to space Nightmare's pocket drops
        /// 0.35 m apart in height.
        /// </summary>
        private const float BangHold = 0.35f;         // between drops on Nightmare
        private const float BangFade = 2f;

        private const float CalmLeast = 20f;          // quiet before the next one
        private const float CalmMost = 40f;
        private const float Volume = 1f;
        /// <summary>
        /// High casts Aloft + 0.1 down from 0.1 above the lowest foot, so only ground more than 3 m
        /// below spares someone.
        /// </summary>
        private const float Aloft = 3f;               // more than this off the ground keeps you
        /// <summary>
        /// Braced tries BraceRays directions, one every 45 degrees at BraceReach, and needs
        /// BraceHits of them to find ground.
        /// </summary>
        private const int BraceRays = 8;              // legs braced under you keep you still
        private const float BraceReach = 1f;
        private const float BraceDepth = 1.2f;
        private const int BraceHits = 6;

        // Seismic Shock reads these and falls back to the constants above, so the plain
        // quake is untouched.
        private const int ShockLeast = 2;
        /// <summary>
        /// Random.Range on ints leaves out its top, so Shock adds one: a series runs 2 to 5 quakes,
        /// or 2 to 4 on Nightmare.
        /// </summary>
        private const int ShockMost = 5;
        private const int ShockMostNightmare = 4;
        private const float GapLeast = 6f;            // ticking clock between the quakes
        private const float GapMost = 12f;
        private const float FollowWarn = 3f;          // the warning after the first, at most
        /// <summary>
        /// Added power per step, picked by FinalAscentFierce for the difficulty; with the 0.3 step,
        /// PowerOf(2) is 1 + 0.6 = 1.6.
        /// </summary>
        private const float PowerStep = 0.3f;
        private const float PowerStepHard = 0.25f;
        private const float PowerStepBrutal = 0.2f;
        private const float PowerStepNightmare = 0.15f;
        private const float ShakeStep = 0.1f;         // 1.0, 1.1, 1.2 ... on the same scale as alone
        private const float SecondsStep = 0.75f;
        private const float SeriesCalmLeast = 60f;    // quiet between series, so they keep coming
        private const float SeriesCalmMost = 120f;
        private const float ShockTail = 2f;           // a spell outlives its last strike

        /// <summary>
        /// Shock reads _series and _next only on the host, but StrikeShock keeps both current on
        /// every machine, so a machine that starts hosting carries on where the series stands.
        /// </summary>
        private bool _shock;
        private int _series;                          // how many this run
        private int _next;                            // the one that is due
        private const float SurviveAfter = 3f;
        private bool _seriesCall;              // this one is part of a Seismic Shock series
        /// <summary>
        /// The survival watch: _surviveAwake stays true only if the local player never lost
        /// consciousness between Burst and _surviveAt.
        /// </summary>
        private bool _surviveWatch;
        private bool _surviveAwake;
        private float _surviveAt;

        private bool _on;
        private float _wait;                          // until the host's next quake
        private float _warnLeft;                      // counting down to the shaking
        private float _warnFull;
        /// <summary>
        /// Counts down to the next warning tremble and is reset to WarnTick each time one fires.
        /// </summary>
        private float _warnClock;
        private float _quakeFor;                      // how long the shaking lasts
        private float _power = 1f, _shakeGrow = 1f;       // Seismic Shock steps, 1 each on the plain quake
        /// <summary>
        /// Shared by Spare, Floor, Toss and Empty; rebuilt at the start of every Burst, so they
        /// hold only the current quake's verdict.
        /// </summary>
        private static readonly HashSet<Character> Spared = new HashSet<Character>();
        private static readonly HashSet<Character> Steady = new HashSet<Character>();	// braced, but not spared: knocked down, not thrown
        /// <summary>
        /// The slots Scatter may empty, in this order; the one that matches the held slot is
        /// skipped.
        /// </summary>
        private static readonly byte[] Pockets = { 2, 1, 0, 250 };
        /// <summary>
        /// Reused by every Scatter and cleared first, so no slot carries over between quakes.
        /// </summary>
        private static readonly List<byte> Filled = new List<byte>();

        /// <summary>
        /// _left counts down from _full during the shaking, and Fade sets the rumble's volume from
        /// their ratio.
        /// </summary>
        private float _left;                          // shaking this machine has left
        private float _full;
        /// <summary>
        /// The host's random seed for this quake; Spin mixes it with each player's id to pick a
        /// throw direction.
        /// </summary>
        private int _seed;
        private float _bangLeft;

        private AudioSource _voice;                   // the rumble, which this one owns and hushes
        private AudioSource _bang;                    // the crack, on its own source
        private static FinalAscentQuake _instance;
        private static AudioClip _clip;
        /// <summary>
        /// True only once the first wished clip is found; until then Clip searches again on every
        /// call.
        /// </summary>
        private static bool _best;
        private static bool _warned;

        /// <summary>
        /// Makes the one quake object the first time and keeps it across scene loads; later calls
        /// return at once.
        /// </summary>
        private static void Wake()
        {
            if (_instance != null) return;
            GameObject host = new GameObject("FA_Quake");
            Object.DontDestroyOnLoad(host);
            _instance = host.AddComponent<FinalAscentQuake>();
        }

        // Turns the weather on or off on this machine; only the host runs the clock.
        internal static void Run(bool on)
        {
            // Only turning on makes the object; turning off when none exists returns here, since
            // nothing plays.
            if (on) Wake();
            if (_instance == null) return;
            _instance._on = on;
            if (on)
            {
                // The first quake can come a second after the weather starts, once the host's
                // clock runs down.
                _instance._wait = 1f;
                // Resets the series counters, and sets whether this run plays Seismic Shock
                // series.
                _instance.Arm(FinalAscentWeather.RunsExtreme(Key));   // Seismic Shock starts on Extreme
                Plugin.Log.LogInfo(Tag + " Earthquake level " + FinalAscentWeatherApi.Level(Key)
                    + ": warning " + WarnNow().ToString("0.#") + " s, "
                    + (Throws() ? "throw x" + ShoveNow().ToString("0.##") : "fall only, no throw")
                    + (_instance._shock ? ", Seismic Shock" : "") + ".");
            }
            else _instance.Hush();
        }

        // What the level sets, unless the run's settings say otherwise.
        private static float WarnNow() { return FinalAscentWeatherApi.F(Key, "warn", WarnOfLevel()); }
        private static float WarnOfLevel()
        {
            // A zero warning makes Herald call Burst at once, so the shaking starts as the RPC
            // arrives.
            if (FinalAscentWeatherApi.Nightmare(Key)) return 0f;	// no warning, only the seconds
            switch (FinalAscentWeatherApi.Level(Key))
            {
                case ApoLevel.Extreme: return WarnExtreme;
                case ApoLevel.Impossible: return WarnImpossible;
                default: return Warn;
            }
        }
        private static bool Throws()
        {
            // Without a run's own shove setting, every level throws except a relaxed one; with it,
            // only a positive multiplier throws.
            if (!FinalAscentWeatherApi.Has(Key, "shove")) return !FinalAscentWeatherApi.Relaxed(Key);
            return ShoveNow() > 0f;
        }
        private static float ShoveNow() { return FinalAscentWeatherApi.F(Key, "shove", ShoveOfLevel()); }
        private static float ShoveOfLevel()
        {
            if (FinalAscentWeatherApi.Nightmare(Key)) return ShoveNightmare;
            switch (FinalAscentWeatherApi.Level(Key))
            {
                case ApoLevel.Extreme: return ShoveExtreme;
                case ApoLevel.Impossible: return ShoveImpossible;
                // Below Extreme the throw keeps its base strength.
                default: return 1f;
            }
        }
        private static float CalmLeastNow { get { return FinalAscentWeatherApi.F(Key, "calm", CalmLeast); } }
        private static float CalmMostNow
        {
            // With a run's calm setting the quiet runs from it to twice it, for example 30 gives
            // 30 to 60 s; without it, 20 to 40 s.
            get { return FinalAscentWeatherApi.Has(Key, "calm") ? 2f * CalmLeastNow : CalmMost; }
        }
        private void Update()
        {
            // These run on every machine each frame: the crack's fade, the survival watch, then
            // either the warning or the rumble's fade, never both in one frame.
            Boom();
            ShockWatch();
            if (_warnLeft > 0f) Coming();
            else Fade();
            // Everything above runs on every machine; the clock only ever runs on the
            // one that is hosting.
            if (!_on || !PhotonNetwork.IsMasterClient || FinalAscentWeatherCalm.Now) return;
            _wait -= Time.deltaTime;
            if (_wait > 0f) return;
            Character me = Character.localCharacter;
            // With no local character or view yet there is nothing to send the RPC from, so the
            // host tries again in a second.
            if (me == null || me.refs == null || me.refs.view == null)
            {
                _wait = 1f;
                return;
            }
            if (_shock) { Shock(me); return; }
            float warn = WarnNow();
            // Warning, shaking and quiet together, for example 7 + 5 + 20 to 40 = 32 to 52 s until
            // the next quake.
            _wait = warn + Seconds + Random.Range(CalmLeastNow, CalmMostNow);
            // One seed drawn here goes to every machine, which is what lets Spin give them all the
            // same throw directions.
            me.refs.view.RPC("RPC_FinalAscentQuake", RpcTarget.All, warn, Seconds, Random.Range(int.MinValue, int.MaxValue));
        }

        // Every machine picks this up, master included, so the quake lands as one event.
        internal static void Strike(float warn, float seconds, int seed)
        {
            // While an Encore shows, the lone quake is ignored on this machine.
            if (FinalAscentWeatherEncore.Showing) return;       // an Encore has its quakes already
            Wake();
            if (_instance == null) return;
            _instance._seriesCall = false;                      // this one is never a Shock judgment
            // A lone quake has plain power and shake, and CalmLeastNow as its least quiet.
            _instance.Herald(warn, seconds, seed, 1f, 1f, CalmLeastNow);
        }

        // One quake from warning to throw. What the plain one does, tagged with the power of
        // the series; the quiet between is the last argument, and the caller sets the clock.
        private void Herald(float warn, float seconds, int seed, float power, float shake, float calm)
        {
            // Runs on every machine, so one that starts hosting mid-quake won't start another
            // before this one and its calm are over; Max keeps a longer wait the host has already
            // set.
            _wait = Mathf.Max(_wait, warn + seconds + calm);    // never close while one is ours
            _power = power;
            _shakeGrow = shake;
            _seed = seed;
            // ShakeStep doubles as the shortest shaking allowed, 0.1 s, so the Fade ratio never
            // divides by zero.
            _quakeFor = Mathf.Max(seconds, ShakeStep);
            _warnFull = Mathf.Max(warn, 0f);
            _warnLeft = _warnFull;
            _warnClock = 0f;
            _left = 0f;
            // The rumble starts silent here and must cover both the warning and the shaking.
            Roar(_warnFull + _quakeFor);
            if (_warnLeft <= 0f) Burst();                       // no warning: the first one comes at once
        }

        // The warning. The rumble climbs and the world trembles more and more, so the
        // throw is not a shock when it lands.
        private void Coming()
        {
            _warnLeft -= Time.deltaTime;
            // How far the warning has run: with 7 s in all and 3.5 s left, grow is 0.5, so the
            // rumble is at 0.2 and the tremble at 2.25.
            float grow = _warnFull > 0f ? 1f - Mathf.Clamp01(_warnLeft / _warnFull) : 1f;
            if (_voice != null) _voice.volume = WarnVolume * grow;
            _warnClock -= Time.deltaTime;
            if (_warnClock <= 0f)
            {
                _warnClock = WarnTick;
                GamefeelHandler hand = GamefeelHandler.instance;
                if (hand != null) hand.AddPerlinShake(WarnShake * grow * _shakeGrow, 0.4f, WarnPace);
            }
            if (_warnLeft <= 0f) Burst();
        }

        // The real shaking, and the spot where everyone is thrown at the same moment.
        private void Burst()
        {
            // Zeroing the warning is what makes Update call Fade from the next frame on.
            _warnLeft = 0f;
            _full = Mathf.Max(_quakeFor, ShakeStep);
            _left = _full;
            GamefeelHandler hand = GamefeelHandler.instance;
            if (hand != null)
            {
                hand.AddPerlinShake(Jolt * _shakeGrow, JoltSeconds, JoltPace);
                hand.AddPerlinShake(Rumble * _shakeGrow, _full, RumblePace);
            }
            // A stronger series shake plays the rumble lower: at 1.2 the pitch is 0.7 / 1.095,
            // about 0.64.
            if (_voice != null) { _voice.pitch = QuakePitch / Mathf.Sqrt(_shakeGrow); _voice.volume = Volume; }
            Bang();
            // The survival watch starts before Spare, with the local player's state as the shaking
            // begins.
            ShockArm(_full);
            Spare();           // decided once, here, so the rumble and the throw agree about who is safe
            // Everyone not spared falls for the whole shaking, the Steady included, since Floor
            // skips only Spared.
            Floor(_full);
            // Floor has already called Fall this frame; the push lands at the next fixed update.
            if (Throws()) StartCoroutine(Thrown());
            // Items are knocked loose even when the level does not throw.
            Empty();
        }

        private IEnumerator Thrown()
        {
            yield return new WaitForFixedUpdate();
            Toss();
        }

        // The crack as the shaking starts, on the same mixer as the rest so muting turns it
        // off too. Its own source, apart from the rumble.
        private void Bang()
        {
            // Muted quakes play no crack, and _bangLeft is not set, so Boom does nothing.
            if (FinalAscentWeatherApi.Muted(Key)) return;
            AudioClip c = Clip();
            if (c == null) return;
            if (_bang == null)
            {
                _bang = gameObject.AddComponent<AudioSource>();
                _bang.spatialBlend = 0f;
                _bang.loop = false;
                _bang.outputAudioMixerGroup = FinalAscentLarder.Bus();
            }
            _bang.clip = c;
            _bang.pitch = BangPitch;
            _bang.volume = BangVolume;
            _bang.time = 0f;
            _bang.Play();
            // 2.35 s in all: Boom keeps full volume for the first 0.35 s, then fades to nothing
            // over 2 s.
            _bangLeft = BangFade + BangHold;
        }

        // Lets the crack ring out past the rumble, then lets it go.
        private void Boom()
        {
            if (_bangLeft <= 0f) return;
            _bangLeft -= Time.deltaTime;
            if (_bang == null) return;
            if (_bangLeft <= 0f) { _bang.Stop(); return; }
            // The ratio is over 1 until the last 2 s; Clamp01 holds it at full volume till then.
            _bang.volume = BangVolume * Mathf.Clamp01(_bangLeft / BangFade);
        }

        // In a direction drawn per player, and up, off the feet, the hip and the head. Every
        // machine does this to its own copy.
        private void Toss()
        {
            // For example, Extreme's 2 times the third step's 1.6 power throws at 3.2 times the
            // base impulses.
            float mul = ShoveNow() * _power;   // a Seismic Shock quake lands harder
            List<Character> all = PlayerHandler.GetAllPlayerCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character one = all[i];
                if (one == null || one.data == null || one.data.dead || one.refs == null || one.refs.ragdoll == null) continue;
                if (Spared.Contains(one) || Steady.Contains(one)) continue;						// braced on the ground: knocked down, not thrown
                // The ViewID is the same on every machine, so Spin gives every copy of this player
                // the same angle.
                int id = one.refs.view != null ? one.refs.view.ViewID : one.GetInstanceID();
                float a = Spin(_seed, id);
                Vector3 back = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                Vector3 hit = (back * HipShove + Vector3.up * HipLift) * mul;
                Vector3 feet = (back + Vector3.up * 0.5f) * FootShove * mul;
                Vector3 head = -back * HeadShove * mul;
                // When the Ball Body takes the push, the four part pushes below are skipped.
                if (FinalAscentBallBody.Impulse(one, hit + feet * 2f + head))	// Ball Body: one push on the whole of the ball
                {
                    continue;
                }
                Push(one, BodypartType.Hip, hit);
                Push(one, BodypartType.Foot_L, feet);
                Push(one, BodypartType.Foot_R, feet);
                Push(one, BodypartType.Head, head);
            }
        }

        // One push on one part's rig.
        private static void Push(Character who, BodypartType part, Vector3 force)
        {
            Bodypart bp;
            // A missing part or rig is left alone, and the other pushes still land.
            if (!who.refs.ragdoll.partDict.TryGetValue(part, out bp) || bp == null || bp.Rig == null) return;
            bp.Rig.AddForce(force, ForceMode.Impulse);
        }

        // A direction around, by seed and by player rather than by clock, so every machine
        // draws the same one.
        private static float Spin(int seed, int id)
        {
            // The multiplies wrap as C# integer overflow does by default; the low 24 bits over
            // 2^24 give a fraction in [0, 1), turned into an angle from 0 to 2π.
            int hash = seed * 486187739 + id;
            int mix = (hash ^ (hash >> 13)) * 1274126177;
            return ((mix ^ (mix >> 16)) & 0xFFFFFF) / 16777216f * Mathf.PI * 2f;
        }

        private static void Floor(float seconds)
        {
            // Marks the weather for the shaking plus SurviveAfter, the same span the survival
            // watch covers.
            FinalAscentWeatherApi.Mark(Key, seconds + SurviveAfter);
            List<Character> all = PlayerHandler.GetAllPlayerCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character one = all[i];
                if (one == null || one.data == null || one.data.dead) continue;
                if (Spared.Contains(one)) continue;		// spared: they keep their feet
                FinalAscentRpcCompat.Fall(one, seconds, 0f);
            }
        }

        // Who keeps their feet for this quake: those the weather spares, those high off the
        // ground or gliding, those braced on solid ground below Impossible, and those whose
        // spike boots hold. Braced on Impossible, they are only knocked down, not thrown.
        private static void Spare()
        {
            // Cleared first, so last quake's verdict never carries over, not even for players gone
            // since.
            Spared.Clear();
            Steady.Clear();
            List<Character> all = PlayerHandler.GetAllPlayerCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character one = all[i];
                if (one == null || one.data == null || one.data.dead) continue;
                // Checked in order and the first that holds wins: weather spares or high, braced
                // below Impossible, spike boots, and last, braced on Impossible, which only goes
                // to Steady.
                if (FinalAscentWeatherApi.Spares(one, Key) || High(one)) Spared.Add(one);
				else if (!FinalAscentWeatherApi.Impossible(Key) && Braced(one)) Spared.Add(one);	// braced on solid ground below Impossible
				else if (FinalAscentSpikeBoots.Protect(one, Rumble, "earthquake", 0)) Spared.Add(one);	// spike boots hold
				else if (Braced(one)) Steady.Add(one);	// braced on Impossible: knocked down, not thrown
            }
            // The log speaks only of the local player.
            Character me = Character.localCharacter;
            if (me != null && Spared.Contains(me) && FinalAscentWeatherApi.Spares(me, Key))
                Plugin.Log.LogInfo(Tag + " Earthquake: underwater or Harm off - spared.");
            else if (me != null && Steady.Contains(me))
                Plugin.Log.LogInfo(Tag + " Earthquake: braced on solid ground - on Brutal only knocked down, not thrown.");
            else if (me != null && Spared.Contains(me))
                Plugin.Log.LogInfo(Tag + (Braced(me)
                    ? " Earthquake: braced on solid ground - spared."
                    : " Earthquake: airborne, more than " + Aloft.ToString("0") + " m above ground - spared."));
        }

        // Crouched on the ground and not climbing, with something found around the feet
        // in most of the directions tried.
        private static bool Braced(Character one)
        {
            // Only a grounded crouch that is not climbing can count as braced.
            if (!one.data.isCrouching || !one.data.isGrounded || one.data.isClimbingAnything) return false;
            // The rays start 0.3 m above the lowest foot.
            Vector3 feet = Foot(one) + Vector3.up * PowerStep;
            int level = Ground();
            int at = 0;
            for (int n = 0; n < BraceRays; n++)
            {
                float a = (float)n * Mathf.PI * 2f / BraceRays;
                Vector3 to = feet + new Vector3(Mathf.Cos(a) * BraceReach, 0f, Mathf.Sin(a) * BraceReach);
                // A direction counts when the ray out meets something, or when ground lies within
                // 1.5 m below its end.
                if (Physics.Linecast(feet, to, level, QueryTriggerInteraction.Ignore)
                    || Physics.Raycast(to, Vector3.down, 1.5f, level, QueryTriggerInteraction.Ignore)) at++;
            }
            return at >= BraceHits;
        }

        // The lower of the two feet, the ball's own bottom, or the centre when the feet
        // are missing.
        private static Vector3 Foot(Character one)
        {
            Vector3 bottom;
            // A ball body's bottom wins over the feet.
            if (FinalAscentBallBody.Bottom(one, out bottom)) return bottom;	// spherical body: its own bottom, not the filled box above it
            Bodypart left = null, right = null;
            if (one.refs != null && one.refs.ragdoll != null)
            {
                one.refs.ragdoll.partDict.TryGetValue(BodypartType.Foot_L, out left);
                one.refs.ragdoll.partDict.TryGetValue(BodypartType.Foot_R, out right);
            }
            // Both feet are needed; with either missing, the centre is used.
            if (left == null || right == null) return one.Center;
            return left.transform.position.y < right.transform.position.y
                ? left.transform.position : right.transform.position;
        }

        // Off the ground: gliding, or more than Aloft above it. Climbers are never spared
        // this way.
        private static bool High(Character one)
        {
            // Climbing, or a ball body clinging, is never high.
            if (one.data.isClimbingAnything || FinalAscentBallBody.Clings(one)) return false;
            if (!one.data.isGrounded && one.data.currentItem != null
                && one.data.currentItem.GetComponent<Glider>() != null) return true;
            Vector3 origin = Foot(one) + Vector3.up * 0.1f;
            // Nothing under the foot within 3.1 m means airborne enough to be spared.
            return !Physics.Raycast(origin, Vector3.down, Aloft + 0.1f, Ground(), QueryTriggerInteraction.Ignore);
        }

        // The map's terrain mask, or everything physical when there is no map.
        private static int Ground()
        {
            // Without a map there is no terrain mask, so every physical layer but characters
            // counts as ground.
            if (!MapHandler.Exists) return (int)HelperFunctions.AllPhysicalExceptCharacter;
            return (int)HelperFunctions.terrainMapMask;
        }

        // Knocks the held item out of the hands. On Impossible a pocket goes as well, and
        // on Nightmare all of them.
        private static void Empty()
        {
            Character me = Character.localCharacter;
            if (me == null || me.data == null || me.refs == null || me.refs.view == null || me.refs.items == null || me.player == null) return;
            // Only the local, owned, awake and unspared character loses items; every machine does
            // this for its own player only.
            if (!me.refs.view.IsMine || me.data.dead || me.data.fullyPassedOut || Spared.Contains(me)) return;
            bool hit = false;
            Optionable<byte> held = me.refs.items.currentSelectedSlot;
            if (held.IsSome && me.data.currentItem != null)
            {
                ItemSlot slot = me.player.GetItemSlot(held.Value);
                // A slot with no prefab counts as droppable.
                if (slot != null && (slot.prefab == null || slot.prefab.UIData.canDrop))
                {
                    // Drops the held item where it is, with no velocity, then empties the hands.
                    me.refs.view.RPC("DropItemRpc", RpcTarget.All, 0f, held.Value, me.data.currentItem.transform.position, Vector3.zero, me.data.currentItem.transform.rotation, slot.data, false);
                    me.refs.items.EquipSlot(Optionable<byte>.None);
                    hit = true;
                }
            }
            // With nothing held, 255 matches no slot in Pockets, so none is skipped.
            if (FinalAscentWeatherApi.Impossible(Key)) Scatter(me, hit, held.IsSome ? held.Value : (byte)255);
        }

        private static void Scatter(Character me, bool droppedHeld, byte heldSlot)
        {
            Transform hip = me.refs.hip != null ? me.refs.hip.transform : null;
            Vector3 forward = hip != null ? hip.forward : Vector3.up;
            // A hip facing down would put the drops below it, so it is flipped to face up.
            if (Vector3.Dot(forward, Vector3.up) < 0f) forward = -forward;
            Vector3 at = (hip != null ? hip.position : me.Center) + forward * 0.6f;
            // Above the held drop, so the two do not land in the same spot.
            if (droppedHeld) at += Vector3.up * 0.5f;
            Filled.Clear();
            for (int i = 0; i < Pockets.Length; i++)
            {
                if (Pockets[i] == heldSlot) continue;    // already went with the held drop
                ItemSlot slot = me.player.GetItemSlot(Pockets[i]);
                if (slot == null || slot.IsEmpty()) continue;
                if (slot.prefab != null && !slot.prefab.UIData.canDrop) continue;
                Filled.Add(Pockets[i]);
            }
            // With no droppable pockets nothing more drops.
            if (Filled.Count == 0) return;
            if (!FinalAscentWeatherApi.Nightmare(Key))   // one of them, at random
            {
                // Below Nightmare, one filled slot at random goes.
                me.refs.view.RPC("DropItemFromSlotRPC", RpcTarget.All, Filled[Random.Range(0, Filled.Count)], at);
                return;
            }
            for (int i = 0; i < Filled.Count; i++)       // all of them, close together so they read as one burst
                me.refs.view.RPC("DropItemFromSlotRPC", RpcTarget.All, Filled[i], at + Vector3.up * (BangHold * i));
        }

        private void Roar(float total)
        {
            // Muted quakes play nothing.
            if (FinalAscentWeatherApi.Muted(Key))
            {
                if (_voice != null) _voice.Stop();   // a run already on can still be muted mid-way
                return;
            }
            AudioClip clip = Clip();
            if (clip == null) return;
            if (_voice == null)
            {
                _voice = gameObject.AddComponent<AudioSource>();
                _voice.spatialBlend = 0f;
                _voice.outputAudioMixerGroup = FinalAscentLarder.Bus();
            }
            _voice.clip = clip;
            _voice.loop = clip.length < total;   // shorter than the whole quake: keep it rumbling under the shaking
            _voice.pitch = WarnPitch;
            _voice.volume = 0f;                  // the warning raises it, Coming does that
            _voice.time = 0f;
            _voice.Play();
        }

        private void Fade()
        {
            if (_left <= 0f) return;
            _left -= Time.deltaTime;
            if (_voice == null) return;
            // The rumble falls off in a straight line, for example to half volume with half the
            // shaking left, and stops at the end.
            if (_left <= 0f) _voice.Stop();
            else _voice.volume = Volume * (_left / _full);
        }

        /// <summary>
        /// Stops the sound and the countdowns only; _wait and the series state stay as they are.
        /// </summary>
        private void Hush()
        {
            _left = 0f;
            _warnLeft = 0f;
            _bangLeft = 0f;
            if (_voice != null && _voice.isPlaying) _voice.Stop();
            if (_bang != null && _bang.isPlaying) _bang.Stop();
        }

        // The rumble clips in order of preference; a fallback is used until the first one
        // is found.
        private static readonly string[] Wishes = { "Au_Earth_Rumble", "Au_RumbleLoop", "Rumble" };
        private static AudioClip Clip()
        {
            // Once the first wish is found it is kept; a fallback is kept only until then.
            if (_clip != null && _best) return _clip;
            for (int i = 0; i < Wishes.Length; i++)
            {
                AudioClip found = FinalAscentLarder.Sound(Wishes[i]);
                if (found == null) continue;
                if (found != _clip)
                    Plugin.Log.LogInfo(Tag + " Earthquake: rumble '" + found.name + "' (" + found.length.ToString("0.0")
                        + "s) adopted" + (i > 0 ? " - fallback, '" + Wishes[0] + "' still missing." : "."));
                _clip = found;
                // A later call can still swap a fallback for the first wish, and logs the change.
                _best = i == 0;
                return found;
            }
            // The missing-clip warning is logged only once a run of the game.
            if (!_warned) { _warned = true; Plugin.Log.LogWarning(Tag + " Earthquake: no rumble found - the quake is silent."); }
            return null;
        }

        // ---------- Seismic Shock ----------

        // On Extreme the lone quake becomes a series of them. Each machine holds it for
        // itself; only the hosting one acts on it.
        private void Arm(bool shock)
        {
            // Called by Run each time the weather starts, so every run begins a fresh series.
            _shock = shock;
            _series = 0;
            _next = 0;
        }

        private void ShockArm(float quake)
        {
            // A watch still open is judged now, before the new quake replaces it.
            if (_surviveWatch) ShockJudge();
            _surviveWatch = _seriesCall;
            _surviveAwake = Conscious(Character.localCharacter);
            // Judged SurviveAfter seconds after the shaking ends.
            _surviveAt = Time.time + quake + SurviveAfter;
        }

        private void ShockWatch()
        {
            if (!_surviveWatch) return;
            // One moment out cold fails the watch, even if the player comes round later.
            if (!Conscious(Character.localCharacter))
                _surviveAwake = false;
            if (Time.time >= _surviveAt) ShockJudge();
        }

        private void ShockJudge()
        {
            _surviveWatch = false;
            // Credited only when the player stayed conscious throughout and still is at the
            // deadline.
            if (_surviveAwake && Conscious(Character.localCharacter))
                FinalAscentWeatherApi.Deed("x.quake", 258, 1f);
        }

        private static bool Conscious(Character me)
        {
            // False for no character at all, dead, passed out or fully passed out.
            return me != null && me.data != null && !me.data.dead
                && !me.data.passedOut && !me.data.fullyPassedOut;
        }

        private static float PowerOf(int step)
        {
            return 1f + FinalAscentFierce.Pick(Key, PowerStep, PowerStepHard, PowerStepBrutal, PowerStepNightmare) * step;
        }

        private static float ShakeOf(int step)
        {
            return 1f + ShakeStep * step;
        }

        private static float SecondsOf(int step)
        {
            return Seconds + SecondsStep * step;
        }

        private static float WarnOf(int step)
        {
            // The first quake warns in full; later ones warn at most 3 s, so a 7 s warning becomes
            // 3 s.
            return step == 0 ? WarnNow() : Mathf.Min(WarnNow(), FollowWarn);
        }

        private void Shock(Character me)
        {
            // A new series draws its length and starts from the first quake.
            if (_series <= 0)
            {
                _series = Random.Range(ShockLeast, (FinalAscentFierce.NightmareOf(Key) ? ShockMostNightmare : ShockMost) + 1);
                _next = 0;
                Plugin.Log.LogInfo(Tag + " Seismic Shock: " + _series + " quakes in a row.");
            }
            if (_next >= _series)
            {
                // A permanent Extreme run starts a new series 60 to 120 s later; otherwise the
                // wait is parked so high the clock never runs down.
                if (FinalAscentPerma.Is(Key) && FinalAscentWeather.RunsExtreme(Key))
                {
                    _wait = Random.Range(SeriesCalmLeast, SeriesCalmMost);          // the ground keeps coming back to it
                    _series = 0;
                    _next = 0;
                    Plugin.Log.LogInfo(Tag + " Seismic Shock: series over, the next one in "
                        + _wait.ToString("0") + " s.");
                }
                else _wait = 1e9f;             // the series is over, and so is this weather, until the next go
                return;
            }
            int step = _next;
            float warn = WarnOf(step);
            float seconds = SecondsOf(step);
            float gap = Random.Range(GapLeast, GapMost);
            // The host's wait covers the warning, the shaking and a gap of 6 to 12 s before the
            // next step.
            _wait = warn + seconds + gap;
            // Hold is called before the RPC, so the weather is kept alive for the whole series.
            Hold(step, warn + seconds, gap);
            me.refs.view.RPC("RPC_FinalAscentQuakeX", RpcTarget.All, warn, seconds,
                Random.Range(int.MinValue, int.MaxValue), step, _series);
            // Set after the send; StrikeShock sets the same value, step + 1, so both agree.
            _next = step + 1;
        }

        private void Hold(int step, float quake, float gap)
        {
            // Time for the rest of the series: this quake plus its 2 s tail, then the drawn gap
            // before the next and the least gap after that. Three quakes from step 0 with a 7 s
            // warning and an 8 s gap: 14 + (8 + 3 + 5.75) + (6 + 3 + 6.5) = 46.25 s.
            float needed = quake + ShockTail;
            for (int i = step + 1; i < _series; i++)
                needed += (i == step + 1 ? gap : GapLeast) + WarnOf(i) + SecondsOf(i);
            double run = FinalAscentWeatherCycle.RunningFor();
            float span = FinalAscentWeather.Span;
            // With no running weather or no span there is nothing to stretch.
            if (run < 0.0 || span <= 0f) return;
            float left = span - (float)run;
            // Stretches the weather by what is missing plus half a second; with 30 s left that is
            // 16.75 + 0.5.
            if (left < needed) FinalAscentWeatherCycle.Prolong(Key, needed - left + 0.5f, needed);
        }

        // Master decided, every machine: this one is part of a series.
        internal static void StrikeShock(float warn, float seconds, int seed, int step, int count)
        {
            if (FinalAscentWeatherEncore.Showing) return;
            Wake();
            if (_instance == null) return;
            // Every machine takes the host's count, so a late joiner knows the series length too.
            _instance._series = count;
            // The first step starts a fresh count; later ones never move it back.
            _instance._next = step == 0 ? 1 : Mathf.Max(_instance._next, step + 1);   // a late joiner starts here
            _instance._seriesCall = true;                       // these are judged for surviving
            // GapLeast is the least wait this sets, the host having already set its drawn gap.
            _instance.Herald(warn, seconds, seed, PowerOf(step), ShakeOf(step), GapLeast);
            Plugin.Log.LogInfo(Tag + " Seismic Shock: quake " + (step + 1) + "/" + count + ", throw x"
                + (ShoveNow() * PowerOf(step)).ToString("0.##")
                + ", warning " + warn.ToString("0.#") + " s.");
        }
    }

    // The two calls the host sends to every player: a lone quake, and one quake of a
    // Seismic Shock series.
    public class FinalAscentQuakeSync : MonoBehaviour
    {
        [PunRPC]
        public void RPC_FinalAscentQuake(float warn, float seconds, int seed)
        {
            // Every machine runs this on the RPC, master included, through the static entry point.
            FinalAscentQuake.Strike(warn, seconds, seed);
        }

        [PunRPC]
        public void RPC_FinalAscentQuakeX(float warn, float seconds, int seed, int step, int count)
        {
            FinalAscentQuake.StrikeShock(warn, seconds, seed, step, count);
        }
    }

    // Every Character's view gets one as it spawns. PhotonView caches its RPC list, so the
    // cache is refreshed and the new MonoBehaviour is registered straight away.
    [HarmonyLib.HarmonyPatch(typeof(Character), "Awake")]
    internal static class FinalAscentQuakeAttach
    {
        /// <summary>
        /// Runs after each Character's Awake, on every machine, so every character's view can
        /// receive the quake RPCs.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            PhotonView view = __instance.GetComponentInParent<PhotonView>();
            // The view may be on a parent; a second Awake adds nothing when the receiver is
            // already there.
            if (view == null || view.GetComponent<FinalAscentQuakeSync>() != null) return;
            view.gameObject.AddComponent<FinalAscentQuakeSync>();
            view.RefreshRpcMonoBehaviourCache();
        }
    }
}
