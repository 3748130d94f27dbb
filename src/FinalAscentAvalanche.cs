/*
 * Runs a repeating avalanche event for the local player. It schedules each slide from a shared
 * seed and weather clock, then picks a source point: a campfire, a stage top, a spot published by
 * the host, or ground ahead of the group. A FinalAscentAvalancheFlow measures and spreads cells
 * from that source, and a FinalAscentAvalancheLook draws them. Update drives preparation, cell
 * tracking, camera shake and layered sound. FixedUpdate decides once per slide whether the
 * character is reached, then throws, holds, settles, buries or dusts them. Room and player custom
 * properties keep the source, water state and burial in step across clients, and the looping
 * sounds are synthesized from seeded noise built in steps by Prepare.
 */
using System;
using System.Collections.Generic;
using Zorro.Core;
using Photon.Pun;
using Photon.Realtime;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace TrueFinalAscent
{
    /// <summary>
    /// One instance, created by Run and kept across scene loads, holds all state. Static members
    /// let other code ask about burial and sliding, and the static clip caches survive that
    /// instance.
    /// </summary>
    internal sealed class FinalAscentAvalanche : MonoBehaviour
    {
        internal const string Key = "avalanche";
        /// <summary>
        /// Player custom property holding a bool burial flag. Publish writes it for the local
        /// player, and Buried reads it for remote characters.
        /// </summary>
        internal const string PlayerKey = "APOAV";
        private const string Tag = "[FinalAscent]";
        private const float AboveFire = 30f;
        /// <summary>
        /// Room property holding { seq, number, x, y, z } as floats. The host writes it, and
        /// clients accept it only when seq and number match their own slide.
        /// </summary>
        internal const string SourceKey = "APOAVS";
        /// <summary>
        /// Seconds a client waits for the host's source or water state before falling back to its
        /// own.
        /// </summary>
        private const float SourceWait = 4f;
        /// <summary>
        /// Room property holding { seq, number, weather level, tide rise }. A NaN level is sent as
        /// NoWater so it survives as a number.
        /// </summary>
        internal const string WaterKey = "APOAVW";
        /// <summary>
        /// Sentinel for a NaN water value. ReadWater turns anything at or below -5e29 back into
        /// NaN, so rounding of the sentinel does not matter.
        /// </summary>
        private const float NoWater = -1e30f;
        private const float AirportLevel = 8f;
        private const float NearAhead = 5f;
        private const float RumbleAt = 1f;
        /// <summary>
        /// Seconds after a slide's launch moment: the rumble starts at 1 s and the wall is released
        /// at 9 s. LaunchAt also adds ReleaseAt into every gap between slides.
        /// </summary>
        private const float ReleaseAt = 9f;
        /// <summary>
        /// Range of the random extra gap between repeating slides, in seconds. The X pair replaces
        /// it when the weather runs at extreme.
        /// </summary>
        private const float PermaMin = 90f;
        private const float PermaMax = 300f;
        private const float PermaMinX = 150f;
        private const float PermaMaxX = 360f;
        /// <summary>
        /// Throw parameters: horizontal speed along the flow, upward speed, how long velocity is
        /// forced, and the approach rate Carry uses.
        /// </summary>
        private const float ThrowAway = 16f;
        private const float ThrowLift = 5f;
        private const float ThrowFor = 0.7f;
        private const float ThrowCatch = 7f;
        /// <summary>
        /// Dust lasts 19 s at full share, and while it lasts 0.5 is subtracted from the movement
        /// modifier.
        /// </summary>
        private const float DustFor = 19f;
        private const float DustSlow = 0.5f;
        /// <summary>
        /// Wobble pushes last 0.45 s at 3.6 speed, with a new push every 0.4 to 0.9 s chosen at
        /// random.
        /// </summary>
        private const float WobbleSpeed = 3.6f;
        private const float WobbleFor = 0.45f;
        private const float WobbleLeast = 0.4f;
        private const float WobbleMost = 0.9f;
        private const float DustInjury = 0.15f;
        private const float ExtremeFling = 1.5f;
        private const float ImpossibleDust = 2f;
        /// <summary>
        /// While the character is inside the wall, Fall is issued again every 0.5 s, each time for
        /// 1.5 s.
        /// </summary>
        private const float HoldEvery = 0.5f;
        private const float HoldFall = 1.5f;
        /// <summary>
        /// Seconds the hold goes on after the character leaves the wall, before holding stops and
        /// dust begins.
        /// </summary>
        private const float AfterOut = 3f;
        private const float SnowInjury = 0.15f;
        private const float SnowCold = 0.3f;
        private const float SnowColdExtreme = 0.4f;
        private const float SnowColdImpossible = 0.6f;
        /// <summary>
        /// A buried character who stays passed out this many seconds is freed.
        /// </summary>
        private const float FaintFree = 10f;
        /// <summary>
        /// Each accepted press removes 0.05 cold, and presses count at most once per second.
        /// </summary>
        private const float PressCold = 0.05f;
        private const float PressEvery = 1f;
        private const float SettleMost = 4f;
        private const float IceFall = 6f;
        private const float HoldCatch = 45f;
        /// <summary>
        /// Ray lengths for the roof and wall checks in Cover. HalfHits is how many ray hits make
        /// the hit count as half.
        /// </summary>
        private const float RoofReach = 14f;
        private const float WallReach = 4f;
        private const int HalfHits = 2;
        /// <summary>
        /// Clip name played through Shot on a hit and preloaded in Prepare step 10.
        /// </summary>
        private const string Boom = "Au_Debris1";
        /// <summary>
        /// Crackle plays only while the nearest active cell is within 80 m. Spot samples six random
        /// active cells.
        /// </summary>
        private const float CrackleReach = 80f;
        private const int CrackleVoices = 6;
        private const float RumbleLoud = 0.7f;
        /// <summary>
        /// HearFar is the max distance of the looping voices. The low-pass opens fully at HearNear
        /// and is fully closed at MuffleFar.
        /// </summary>
        private const float HearFar = 3000f;
        private const float HearNear = 40f;
        private const float MuffleFar = 800f;
        private const float FadeAway = 160f;
        /// <summary>
        /// Shake is sent every 0.15 s. ShakeReach is where nearness starts, and ShakePassed is how
        /// far the gap must grow past its minimum to count the wall as passed.
        /// </summary>
        private const float ShakeTick = 0.15f;
        private const float ShakePace = 11f;
        private const float ShakeRumble = 0.6f;
        private const float ShakeJolt = 1.5f;
        private const float ShakeRelease = 0.9f;
        private const float ShakeMost = 2.05f;
        private const float ShakeReach = 260f;
        private const float ShakePassed = 40f;
        /// <summary>
        /// Upper bound of the random jitter handed to the flow.
        /// </summary>
        private const float CampNear = 100f;
        private const float DustFade = 6f;
        private const int SplashesPerFrame = 3;
        private const float SplashReach = 160f;
        private const float SplashStrength = 0.8f;
        /// <summary>
        /// Synthesis rates: full, half and quarter. Control curves in the clip builders run at 100
        /// points per second, so blocks are 441, 220 and 110 samples.
        /// </summary>
        internal const int Rate = 44100;
        internal const int HalfRate = 22050;
        internal const int DeepRate = 11025;
        private const int ChunkCount = 4;
        /// <summary>
        /// The wavetable bank has 16 band-passed tables starting at 90 Hz, each a factor 1.2599 (a
        /// third of an octave) higher, so band 15 sits near 2880 Hz. Table lengths are powers of
        /// two because Play and Lap wrap indexes with a mask.
        /// </summary>
        internal const int BankBands = 16;
        private const float BankLowest = 90f;
        private const float BankStep = 1.2599f;
        private const int BankLength = 8192;
        internal const int DeepLength = 16384;
        /// <summary>
        /// Indexes into Deep(). Index 5 has no name and is reached as DeepSet + 1 through
        /// dice.Next(2) in Impact.
        /// </summary>
        internal const int DeepDark = 0;
        internal const int DeepMid = 1;
        internal const int DeepLight = 2;
        internal const int DeepPress = 3;
        internal const int DeepSet = 4;
        internal const int DeepPuff = 6;

        /// <summary>
        /// The single live component. Run creates it, and the static properties read it.
        /// </summary>
        private static FinalAscentAvalanche _instance;
        private Slide _slide;
        /// <summary>
        /// _count is the number of the next slide and rises in Launch. _dueFor records the count
        /// that the cached _due was computed for.
        /// </summary>
        private bool _active; private int _count = 0; private int _dueFor = -1;
        /// <summary>
        /// _dueBegan and _dueRun are the other inputs of the cached due time. _retryAt limits
        /// Perma's launch attempts to one per second.
        /// </summary>
        private double _dueBegan; private float _dueRun; private double _due; private float _retryAt;
        /// <summary>
        /// _waitFrom holds the launch time while a client waits for the host's source (-1 means not
        /// waiting), and _waitSince is when that wait began.
        /// </summary>
        private float _waitFrom = -1f; private float _waitSince; private float _shakeAt; private float _crackleAt;
        private AudioSource _crack; private AudioLowPassFilter _crackMuffle; private int _bit;
        /// <summary>
        /// _decided makes the reach check run once per slide. _struck is set on a hit or a spare,
        /// and the end-of-slide deed is granted only when it stays false.
        /// </summary>
        private bool _decided; private bool _struck;
        private bool _flying; private float _flightUntil; private Vector3 _flightLast;
        private float _flightMeters; private bool _half; private float _throwUntil;
        private Vector3 _throwVel;
        /// <summary>
        /// Snow hits settle until the body rests, then apply _coldDue. _doomed marks a dust hit
        /// that kills on landing, and _iced marks a snow hit that freezes instead of burying.
        /// </summary>
        private bool _settling; private float _settleUntil;
        private float _coldDue;
        private bool _doomed;
        private bool _iced;
        /// <summary>
        /// Dust window in game time. Setting _dustUntil to float.MaxValue means the window waits
        /// for Hold to start it.
        /// </summary>
        private float _dustUntil; private float _dustFrom; private float _dustLength;
        private bool _holding; private float _holdAt; private float _outSince;
        private float _wobbleNext; private float _wobbleUntil; private Vector3 _wobbleDir;
        /// <summary>
        /// The amount subtracted from the movement modifier of _brakedOn, kept so Dusty can give
        /// back exactly that amount.
        /// </summary>
        private float _braked; private CharacterMovement _brakedOn;
        /// <summary>
        /// _thawing is true only around this class's own cold subtraction, so ColdLocked lets those
        /// changes through.
        /// </summary>
        private bool _buried; private bool _thawing; private float _nextPress;
        private bool _pressed;
        private float _frost; private bool _frostShown; private float _sight;
        private RawImage _grime; private RawImage _rime;
        private float _loud; private float _rolling;
        private AudioSource _near;
        private GameObject _hud;
        /// <summary>
        /// Static step counter for Prepare, so warm-up work spreads over calls and is not repeated
        /// when the instance is recreated.
        /// </summary>
        private static int _prepared;
        /// <summary>
        /// Weather-clock time at which the event began. LaunchAt counts the slide schedule from
        /// here.
        /// </summary>
        private double _began;
        /// <summary>
        /// True when spike boots held the character. This skips the throw and every Fall call.
        /// </summary>
        private bool _anchored;
        private float _faintSince = -1f;
        private readonly FinalAscentAvalancheLook _look = new FinalAscentAvalancheLook();
        private readonly List<AudioSource> _bits = new List<AudioSource>();
        private readonly List<Layer> _layers = new List<Layer>();

        private static Texture2D _grimeTexture;
        private static Texture2D _frostTexture;
        private static AudioClip _rumble;
        private static AudioClip _roar;
        private static AudioClip _impact;
        private static AudioClip _rubble;
        private static AudioClip _crackClip;
        private static AudioClip _powder;
        private static AudioClip _settle;
        private static AudioClip _snowCrack;
        /// <summary>
        /// Shared noise tables used only while clips are synthesized. Release drops them, and Bank
        /// and Deep rebuild them lazily if another clip needs them later.
        /// </summary>
        private static float[][] _bank;
        private static float[][] _deep;

        /// <summary>
        /// Distances ahead along the uphill direction that Around tries in order, farthest first.
        /// </summary>
        private static readonly float[] MountainAhead = { 250f, 150f, 80f, 40f, 15f };
        private static readonly float[] AirportAhead = { 60f, 45f, 30f, 15f };
        /// <summary>
        /// Fetched by reflection. Kill returns without effect when it is null.
        /// </summary>
        private static readonly System.Reflection.MethodInfo Die = AccessTools.Method(typeof(Character), "DieInstantly");
        private static readonly Color Dust = new Color(0.66f, 0.58f, 0.47f, 1f);
        private static readonly BodypartType[] Wobbled = { BodypartType.Hip, BodypartType.Mid, BodypartType.Torso };
        private static readonly int Intensity = Shader.PropertyToID("_Intensity");
        private static readonly AudioClip[] Chunks = new AudioClip[ChunkCount];

        /// <summary>
        /// Per-slide state. Next walks Flow.Order, Active holds cells whose arrival has passed and
        /// whose tail has not, Gap is the current distance to the nearest such cell, and Closest is
        /// the smallest Gap so far.
        /// </summary>
        private sealed class Slide
        {
            internal float RumbleAt;
            internal float ReleaseAt;
            internal bool Late;
            internal bool Api;
            internal FinalAscentAvalancheFlow Flow;
            internal bool Snowy;
            internal Place Place;
            internal uint Salt;
            internal int Seq;
            internal int Number;
            internal bool WaterKnown;
            internal float WaterBy;
            internal int Next;
            internal Vector3 Front;
            internal bool Passed;
            internal bool Released;
            internal bool Cracked;
            internal bool Jolted;
            internal bool Done;
            /// <summary>
            /// NaN until the water state is known from the host or a local snapshot.
            /// </summary>
            internal float WaterLevel = float.NaN;
            internal float TideRise = float.NaN;
            internal readonly List<int> Active = new List<int>();
            internal float Gap = float.MaxValue;
            internal float Closest = float.MaxValue;
        }

        /// <summary>
        /// Runs its LateUpdate after components with lower execution order, so the avalanche is
        /// drawn late in the frame.
        /// </summary>
        [DefaultExecutionOrder(1000)]
        private sealed class Painter : MonoBehaviour
        {
            internal FinalAscentAvalanche Owner;
            private void LateUpdate()
            {
                if (Owner != null) Owner.Paint();
            }
        }

        /// <summary>
        /// One looping sound layer and the parameters Sound uses each frame for distance falloff
        /// and muffling.
        /// </summary>
        private sealed class Layer
        {
            internal AudioSource Voice; internal AudioLowPassFilter Muffle;
            internal float Loud, Near, Half, Power, Low, High;
            internal bool Rolling;
        }

        internal static bool Frozen { get { return _instance != null && _instance._buried; } }
        /// <summary>
        /// Slides owned by the weather API are excluded, so this is true only for a running slide
        /// launched by this class's own logic.
        /// </summary>
        internal static bool Sliding { get { return _instance != null && _instance._slide != null
                                                       && !_instance._slide.Done && !_instance._slide.Api; } }

        /// <summary>
        /// Turning on creates the host object on the first call and always runs Begin again, which
        /// recomputes the schedule. Turning off cancels any pending wait, and ends a running slide
        /// only when the campfire pause is fresh.
        /// </summary>
        internal static void Run(bool on)
        {
            if (on)
            {
                if (_instance == null)
                {
                    GameObject host = new GameObject("FA_Avalanche");
                    DontDestroyOnLoad(host);
                    _instance = host.AddComponent<FinalAscentAvalanche>();
                    host.AddComponent<Painter>().Owner = _instance;
                }
                _instance._active = true;
                _instance.Begin();
                return;
            }
            if (_instance != null)
            {
                _instance._active = false;
                _instance._waitFrom = -1f;
                if (Sliding && FinalAscentCampfirePause.PausedFresh) _instance.Stop();
            }
        }

        /// <summary>
        /// Marks the slide done and ends its look. Update then stops advancing it, and Sound fades
        /// the voices out.
        /// </summary>
        private void Stop()
        {
            Slide sent = _slide;
            if (sent == null || sent.Done) return;
            sent.Done = true;
            Plugin.Log.LogInfo($"{Tag} Avalanche #{_count} stopped at a lit campfire "
                + "(" + (Clock(sent) >= 0f ? "while sliding" : "during the rumble") + "; " + _look.Stats() + ").");
            _look.End();
        }

        /// <summary>
        /// Does one warm-up step per call so the work spreads over frames. Step 11 repeats until
        /// the first look warm-up reports success. Step 9 builds the last clip that needs the
        /// tables and then releases them.
        /// </summary>
        internal static void Prepare()
        {
            switch (_prepared)
            {
                case 0: RumbleClip(); break;
                case 1: RoarClip(); break;
                case 2: ImpactClip(); break;
                case 3: Bank(); break;
                case 4: RubbleClip(); break;
                case 5: CrackClip(); break;
                case 6: for (int which = 0; which < ChunkCount; which++) ChunkClip(which); break;
                case 7: PowderClip(); break;
                case 8: SettleClip(); break;
                // Every clip that reads Bank or Deep has been built by this step, so the tables
                // can be dropped.
                case 9: SnowCrackClip(); Release(); break;
                case 10: Warm(Boom); break;
                case 11: if (!FinalAscentAvalancheLook.Warm(0)) return; break;
                case 12: FinalAscentAvalancheLook.Warm(1); break;
                case 13: FinalAscentAvalancheLook.Warm(2); break;
                case 14: FinalAscentAvalancheLook.Warm(3); break;
                case 15: GrimeTexture(); break;
                case 16: FrostTexture(); break;
                default: return;
            }
            _prepared++;
        }

        /// <summary>
        /// True once step 16 has run and the counter has reached 17.
        /// </summary>
        internal static bool Prepared { get { return _prepared > 16; } }

        internal static void Release()
        {
            _bank = null;
            _deep = null;
        }

        /// <summary>
        /// Loads the audio data of a named clip ahead of time, only when it is not loaded yet.
        /// </summary>
        private static void Warm(string clipName)
        {
            AudioClip clip = FinalAscentLarder.Sound(clipName);
            if (clip != null && clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
        }

        /// <summary>
        /// Sums the gaps before slide k, starting from _began. Each gap is ReleaseAt plus the run
        /// cap plus a random share of the perma range, seeded by slide index, so every client with
        /// the same RunSeed gets the same times. For example, with a cap of 60 and a draw of 0.5 at
        /// normal level, one gap is 9 + 60 + 195 = 264 s.
        /// </summary>
        private double LaunchAt(int k)
        {
            double at = _began;
            float cap = RunCap;
            bool extreme = FinalAscentWeather.RunsExtreme(Key);
            float least = extreme ? PermaMinX : PermaMin;
            float most = extreme ? PermaMaxX : PermaMax;
            for (int i = 1; i <= k; i++)
            {
                // A fresh generator per index keeps the result for slide i the same however many
                // slides are summed.
                System.Random dice = new System.Random(RunSeed * 37 + i * 7919);
                at += ReleaseAt + cap + Mathf.Lerp(least, most, (float)dice.NextDouble());
            }
            return at;
        }

        /// <summary>
        /// The longest run time over all growth depths, so slide spacing does not depend on where
        /// the player is.
        /// </summary>
        private static float RunCap { get { return FinalAscentAvalancheFlow.RunFor(DeepestGrowth()); } }

        /// <summary>
        /// Finds how deep and long the grown terrain is near the source. Inside a stage it uses
        /// that stage's chain entry. Otherwise it takes the first chain whose campfire is within
        /// 100 m (squared distance 10000), or falls back to FinalAscentGrow with length 0. Only
        /// entries with no ModId and positive Grow.y count, and length is clamped to 0–1000.
        /// </summary>
        private static void StageGrowth(Vector3 source, out float depth, out float length)
        {
            depth = 0f;
            length = 0f;
            if (!FinalAscentBuilder.ChainBuild) return;
            if (FinalAscentDescentRules.InStage)
            {
                ChainInstance stage = FinalAscentChain.Instances[FinalAscentSegments.CurrentStage.Ordinal];
                if (stage.ModId == null && stage.Grow.y > 0f)
                {
                    depth = stage.Grow.y;
                    length = Mathf.Clamp(stage.Grow.z, 0f, 1000f);
                }
                return;
            }
            foreach (ChainInstance chain in FinalAscentChain.Instances)
            {
                if (chain.ModId == null && chain.Campfire != null && chain.Grow.y > 0f
                    && (chain.Campfire.transform.position - source).sqrMagnitude <= 10000f)
                {
                    depth = chain.Grow.y;
                    length = Mathf.Clamp(chain.Grow.z, 0f, 1000f);
                    return;
                }
            }
            depth = FinalAscentGrow.AvalancheDepth(source);
        }

        private static float DeepestGrowth()
        {
            float deepest = 0f;
            if (FinalAscentBuilder.ChainBuild)
                foreach (ChainInstance chain in FinalAscentChain.Instances)
                    if (chain.ModId == null) deepest = Mathf.Max(deepest, chain.Grow.y);
            return deepest;
        }

        /// <summary>
        /// Rebuilds the schedule for a player who joins while the event is already running. With
        /// perma on, it steps k forward while slide k has fully run and slide k+1 has already
        /// launched. If slide k is also over, no slide is launched for this player.
        /// </summary>
        private void Begin()
        {
            double running = FinalAscentWeatherApi.RunningFor(Key);
            double now = FinalAscentWeatherCycle.Now();
            _began = now - Math.Max(0d, running);
            int k = 0;
            float cap = RunCap;
            if (running > 0.5 && FinalAscentPerma.Is(Key))
                while (k < 1000 && now > LaunchAt(k) + ReleaseAt + cap && now > LaunchAt(k + 1)) k++;
            _count = k;
            double at = LaunchAt(k);
            if (running > 0.5 && now > at + ReleaseAt + cap)
            {
                _count = k + 1;
                Plugin.Log.LogInfo($"{Tag} Avalanche: #{k + 1} is already over for the others - none for the late joiner.");
                return;
            }
            // Converts the weather-clock launch time to local time. A slide that launched in the
            // past gets an earlier from, so its rumble and release are already under way.
            Launch(Time.time - (float)(now - at));
        }

        /// <summary>
        /// Picks a source, builds the slide and flow, and resets the per-slide flags. A client
        /// waiting for the host's source returns early and is called again from Update with the
        /// same from until the source arrives or SourceWait runs out.
        /// </summary>
        private void Launch(float from)
        {
            bool api = FinalAscentWeatherApi.Owns(Key);
            // When the weather API owns the event at the airport, the campfire is ignored and the
            // spot near the players is used instead.
            Campfire fire = api && FinalAscentPlace.AtAirport() ? null : FinalAscentFlood.Target();
            // While waiting, the request time is when the wait began, so the Late check measures
            // against the first attempt.
            float asked = _waitFrom >= 0f ? _waitSince : Time.time;
            bool descent = FinalAscentDescentRules.StageTop(out Vector3 top);
            Vector3 source;
            // On a descent stage the slide starts 30 m past the stage top. Otherwise it starts at
            // the campfire, shifted forward unless the next section goes down.
            if (fire != null && descent)
                source = top + Vector3.forward * AboveFire;
            else if (fire != null)
                source = fire.transform.position + Vector3.forward * (FinalAscentDescentRules.NextDown ? 0f : AboveFire);
            else if (api)
            {
                int seq = FinalAscentWeatherApi.SeqOf(Key);
                // The host chooses the spot and publishes it, and the others read it keyed by the
                // API sequence and slide number.
                if (Host)
                {
                    source = Around();
                    PublishSource(seq, _count, source);
                }
                else if (!ReadSource(seq, _count, out source))
                {
                    // First miss: remember the launch time and wait. Later misses return until
                    // SourceWait seconds have passed, then fall back to a local spot.
                    if (_waitFrom < 0f)
                    {
                        _waitFrom = from;
                        _waitSince = Time.time;
                        return;
                    }
                    if (Time.time < _waitSince + SourceWait) return;
                    source = Around();
                    Plugin.Log.LogWarning($"{Tag} Avalanche: no source from the host after {SourceWait:0} s - using an own one.");
                }
            }
            else
            {
                Character me = Character.localCharacter;
                if (me == null)
                {
                    Plugin.Log.LogWarning($"{Tag} Avalanche: no campfire and no character - no avalanche.");
                    return;
                }
                // Without a campfire and without the API, the source is 60 m above and 250 m
                // uphill of the local character.
                source = me.Center + new Vector3(0f, 60f, 250f * FinalAscentDescentRules.UphillZ);
            }
            Place place = FinalAscentPlace.Current();
            // Mixes the run seed, the API sequence and the slide number, so each slide differs
            // while all clients agree. The same seed also becomes the look's Salt.
            int seed = RunSeed * 17 + FinalAscentWeatherApi.SeqOf(Key) * 7907 + _count * 104729;
            System.Random dice = new System.Random(seed);
            float jitter = (float)dice.NextDouble() * CampNear;
            // An API override named "snow" wins. Otherwise chaos mode flips a coin and normal play
            // makes only alpine places snowy.
            bool snowy = FinalAscentWeatherApi.B(Key, "snow", FinalAscentChaos.Active ? dice.NextDouble() < 0.5 : place == Place.Alpine);
            _look.End();
            StageGrowth(source, out float depth, out float length);
            bool mega = FinalAscentWeather.RunsExtreme(Key);
            // Rumble and release are 1 s and 9 s after from. Late means from lies more than 0.5 s
            // before the request, so the slide joins a shared timeline and its release is not
            // pushed back in Prepare.
            _slide = new Slide
            {
                RumbleAt = from + RumbleAt, ReleaseAt = from + ReleaseAt, Late = from < asked - 0.5f, Api = api,
                Flow = new FinalAscentAvalancheFlow(source, jitter, depth, length, descent, mega),
                Snowy = snowy, Place = place, Salt = (uint)seed, Front = source,
                Seq = FinalAscentWeatherApi.SeqOf(Key), Number = _count, WaterBy = Time.time + SourceWait
            };
            // The host takes the water state itself and shares it. Clients wait for it in
            // AwaitWater until WaterBy.
            if (Host)
            {
                FinalAscentFlood.Snapshot(out _slide.WaterLevel, out _slide.TideRise);
                _slide.WaterKnown = true;
                PublishWater(_slide.Seq, _slide.Number, _slide.WaterLevel, _slide.TideRise);
            }
            _decided = false;
            _struck = false;
            _doomed = false;
            _iced = false;
            // Raised after the slide is built, so Number is this slide's 0-based index and the log
            // shows it 1-based.
            _count++;
            _waitFrom = -1f;
            Plugin.Log.LogInfo($"{Tag} Avalanche #{_count} ({(_slide.Snowy ? "Snow" : "Dust")}{(mega ? ", Mega Avalanche" : "")}) from {source}"
                + (descent ? ", descent: flows +Z" : "") + ".");
        }

        /// <summary>
        /// Offline play counts as host.
        /// </summary>
        private static bool Host { get { return !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient; } }

        /// <summary>
        /// When the weather API owns the event outside an active run, every client uses 0 so
        /// schedules and seeds still match.
        /// </summary>
        private static int RunSeed
        {
            get
            {
                if (FinalAscent.Active || !FinalAscentWeatherApi.Owns(Key)) return FinalAscent.Seed;
                return 0;
            }
        }

        /// <summary>
        /// Averages the centers of living non-bot characters, or uses the local character if there
        /// are none. It then casts down from 400 m above each distance ahead in the uphill
        /// direction and returns the first ground hit. At the airport a hit must lie within 8 m of
        /// the group's height. If nothing is hit, it returns a point 5 m ahead.
        /// </summary>
        private static Vector3 Around()
        {
            Vector3 middle = Vector3.zero;
            int counted = 0;
            foreach (Character who in Character.AllCharacters)
            {
                if (who != null && who.data != null && !who.data.dead && !who.isBot)
                {
                    middle += who.Center;
                    counted++;
                }
            }
            if (counted > 0) middle /= counted;
            else if (Character.localCharacter != null) middle = Character.localCharacter.Center;
            bool airport = FinalAscentPlace.AtAirport();
            float uphill = FinalAscentDescentRules.UphillZ;
            foreach (float ahead in airport ? AirportAhead : MountainAhead)
            {
                if (Physics.Raycast(new Vector3(middle.x, middle.y + 400f, middle.z + ahead * uphill), Vector3.down, out RaycastHit hit, 1200f,
                        HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)
                    && (!airport || Mathf.Abs(hit.point.y - middle.y) < AirportLevel))
                    return new Vector3(middle.x, hit.point.y, middle.z + ahead * uphill);
            }
            return middle + Vector3.forward * (NearAhead * uphill);
        }

        /// <summary>
        /// Seq and number travel as floats and are rounded again when read.
        /// </summary>
        private static void PublishSource(int seq, int number, Vector3 at)
        {
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
                PhotonNetwork.CurrentRoom.SetCustomProperties(
                    new Hashtable { { SourceKey, new float[] { seq, number, at.x, at.y, at.z } } }, null, null);
        }

        private static void PublishWater(int seq, int number, float weather, float tide)
        {
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
                PhotonNetwork.CurrentRoom.SetCustomProperties(
                    new Hashtable { { WaterKey, new float[] { seq, number, float.IsNaN(weather) ? NoWater : weather, float.IsNaN(tide) ? NoWater : tide } } },
                    null, null);
        }

        /// <summary>
        /// Returns false when the property is missing, malformed, or belongs to another slide.
        /// Sentinel or NaN values come back as NaN.
        /// </summary>
        private static bool ReadWater(int seq, int number, out float weather, out float tide)
        {
            weather = float.NaN;
            tide = float.NaN;
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null
                || !PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(WaterKey, out object raw)) return false;
            float[] values = raw as float[];
            if (values == null || values.Length < 4 || Mathf.RoundToInt(values[0]) != seq || Mathf.RoundToInt(values[1]) != number) return false;
            weather = values[2] <= -5e29f || float.IsNaN(values[2]) ? float.NaN : values[2];
            tide = values[3] <= -5e29f || float.IsNaN(values[3]) ? float.NaN : values[3];
            return true;
        }

        /// <summary>
        /// Returns true while the caller must keep waiting for the water state. Once the state is
        /// known, from the host or from a local snapshot after WaterBy, it soaks the flow with it
        /// and returns false.
        /// </summary>
        private static bool AwaitWater(Slide slide)
        {
            if (slide.Flow.Soaked) return false;
            if (!slide.WaterKnown)
            {
                if (ReadWater(slide.Seq, slide.Number, out slide.WaterLevel, out slide.TideRise))
                    slide.WaterKnown = true;
                else
                {
                    if (Time.time < slide.WaterBy) return true;
                    FinalAscentFlood.Snapshot(out slide.WaterLevel, out slide.TideRise);
                    slide.WaterKnown = true;
                    Plugin.Log.LogWarning($"{Tag} Avalanche: no water state from the host after {SourceWait:0} s - using the own one.");
                }
            }
            slide.Flow.Soak(slide.WaterLevel, slide.TideRise);
            return false;
        }

        private static bool ReadSource(int seq, int number, out Vector3 at)
        {
            at = Vector3.zero;
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null
                || !PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(SourceKey, out object raw)) return false;
            float[] values = raw as float[];
            if (values == null || values.Length < 5 || Mathf.RoundToInt(values[0]) != seq || Mathf.RoundToInt(values[1]) != number) return false;
            at = new Vector3(values[2], values[3], values[4]);
            return true;
        }

        /// <summary>
        /// The event counts only inside a run, or at the airport when the weather API owns it.
        /// </summary>
        private static bool Here()
        {
            return FinalAscentPlace.InRun() || FinalAscentPlace.AtAirport() && FinalAscentWeatherApi.Owns(Key);
        }

        /// <summary>
        /// Leaving the run area drops the slide, the dust and the hold, and frees a buried
        /// character. Then the pending launch is retried, the live slide advances, and sound, dust
        /// and thaw are updated every frame.
        /// </summary>
        private void Update()
        {
            if (!Here())
            {
                _waitFrom = -1f; if (_slide != null) _look.Clear(); _slide = null;
                _dustUntil = 0; _dustFrom = 0; _holding = false; Unbury(Character.localCharacter, "run over");
            }
            // A launch held for the host's source is retried every frame while the event is on,
            // and dropped when it is off.
            if (_waitFrom >= 0f)
            {
                if (_active) Launch(_waitFrom);
                else _waitFrom = -1f;
            }
            Slide sent = _slide;
            if (sent != null && !sent.Done)
            {
                Prepare(sent);
                Track(sent);
                Shake(sent);
                // The slide ends once the flow is ready and more than its last cell time has
                // passed since release.
                if (sent.Flow.Ready && Time.time - sent.ReleaseAt > sent.Flow.Last)
                {
                    sent.Done = true;
                    Character idol = Character.localCharacter;
                    // A living character who was never struck or spared earns deed 234.
                    if (!_struck && idol != null && idol.data != null && !idol.data.dead)
                        FinalAscentWeatherApi.Deed(Key, 234, 1f);
                    Plugin.Log.LogInfo($"{Tag} Avalanche #{_count} is over ({_look.Stats()}).");
                    _look.End();
                }
            }
            else Perma();
            Sound(sent);
            Dusty();
            Thaw();
        }

        private void OnDestroy()
        {
            _look.Release();
        }

        /// <summary>
        /// Called from Painter late in the frame. Rumble runs from 0 to 1 between RumbleAt and
        /// ReleaseAt, and nothing is drawn before the rumble starts.
        /// </summary>
        private void Paint()
        {
            Slide sent = _slide;
            if (sent == null || sent.Done || Time.time < sent.RumbleAt) return;
            float rumble = Mathf.Clamp01((Time.time - sent.RumbleAt) / (sent.ReleaseAt - sent.RumbleAt));
            _look.Draw(Clock(sent), rumble, Eye());
        }

        /// <summary>
        /// Advances the flow across frames. It measures up to 7200 units per call until Cast, then
        /// waits for water, then spreads with a budget of 2 per call until done, then begins the
        /// look. Once the flow is ready, it steps the look until it is built.
        /// </summary>
        private void Prepare(Slide slide)
        {
            FinalAscentAvalancheFlow flow = slide.Flow;
            if (flow.Ready)
            {
                if (!_look.Built) _look.Step();
                return;
            }
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            if (!flow.Cast)
            {
                if (flow.Measure(7200))
                    Plugin.Log.LogInfo($"{Tag} Avalanche: {flow.Ground.Length} cells measured ({watch.ElapsedMilliseconds} ms in the last frame).");
                return;
            }
            if (AwaitWater(slide)) return;
            if (!flow.Spread(2d)) return;
            // Clock stays -1 until the flow is ready. Pushing an on-time release to now makes the
            // wall start at 0 s instead of jumping ahead by the build time, while late slides keep
            // the shared release.
            if (!slide.Late) slide.ReleaseAt = Mathf.Max(slide.ReleaseAt, Time.time);
            slide.Front = flow.Source;
            _look.Begin(transform, flow, slide.Place, slide.Snowy, slide.Salt);
            Plugin.Log.LogInfo($"{Tag} Avalanche: {flow.Order.Length} cells reached, "
                + $"runs {flow.Last:0} s ({watch.ElapsedMilliseconds} ms in the last frame).");
        }

        /// <summary>
        /// Seconds since release, or -1 while the flow is still being built, even after ReleaseAt
        /// has passed.
        /// </summary>
        private static float Clock(Slide slide)
        {
            if (!slide.Flow.Ready) return -1f;
            return Time.time - slide.ReleaseAt;
        }

        /// <summary>
        /// Launches repeating slides. The due time is recomputed only when the slide count, start
        /// time or run cap changes. Once the weather clock reaches it, the slide launches with from
        /// set back by how long ago it was due.
        /// </summary>
        private void Perma()
        {
            if (!_active || !FinalAscentPerma.Is(Key) || _waitFrom >= 0f || !Here()) return;
            float cap = RunCap;
            if (_dueFor != _count || _dueBegan != _began || _dueRun != cap)
            {
                _dueFor = _count;
                _dueBegan = _began;
                _dueRun = cap;
                _due = LaunchAt(_count);
            }
            if (Time.time >= _retryAt && FinalAscentWeatherCycle.Reached(_due))
            {
                _retryAt = Time.time + 1f;
                Launch(Time.time - (float)FinalAscentWeatherCycle.Elapsed(_due));
            }
        }

        /// <summary>
        /// Order matters: the reach check may start a hit that Hold, Flight and Carry use in the
        /// same step. A buried body is pinned after the throw or settle, and wobble comes last.
        /// </summary>
        private void FixedUpdate()
        {
            Character me = Character.localCharacter;
            if (me == null || me.data == null || me.refs == null || me.refs.ragdoll == null) return;
            Decide(me);
            Hold(me);
            Flight(me);
            if (Time.time < _throwUntil) Carry(me, _throwVel, ThrowCatch);
            else if (_settling) Settle(me);
            if (_buried) Carry(me, Vector3.zero, HoldCatch);
            Wobble(me);
        }

        /// <summary>
        /// Runs once per slide, after release and outside calm weather, when the flow first reaches
        /// the character. A spare sets _struck, and a roof returns before Hit. In both cases
        /// _decided stays set, so the slide cannot strike later.
        /// </summary>
        private void Decide(Character me)
        {
            Slide sent = _slide;
            float age = sent != null ? Clock(sent) : -1f;
            if (sent == null || sent.Done || _decided || age < 0f || me.data.dead || FinalAscentWeatherCalm.Now) return;
            int cell = FinalAscentMegaAvalanche.Reach(sent.Flow, me, age);
            if (cell < 0) return;
            _decided = true;
            if (FinalAscentWeatherApi.Spares(me, Key))
            {
                _struck = true;
                Plugin.Log.LogInfo($"{Tag} Avalanche: character spared (underwater or Harm off).");
                return;
            }
            // Logs only. It shows how long after the wall front and at what height the character
            // was caught.
            if (sent.Flow.SampleAt(me.Center, out float arrive, out float tail, out float ground, out float edge) >= 0)
                Plugin.Log.LogInfo($"{Tag} Avalanche reaches the character {age - arrive:0.00} s after the wall, "
                    + $"{me.Center.y - ground:0.0} m above ground, below the {edge - ground:0.0} m top edge.");
            // Two or more blocked rays (HalfHits) halve the hit. All four upward rays blocked
            // counts as a roof.
            int cover = Cover(me, sent.Flow.Sign, out bool roofed);
            if (roofed)
            {
                Plugin.Log.LogInfo($"{Tag} Avalanche: under a roof - spared.");
                return;
            }
            Hit(me, sent, cover >= HalfHits, sent.Flow.Dir(cell));
        }

        /// <summary>
        /// Casts four rays from 0.2 above the head: straight up, one tilted 35° about X mirrored by
        /// the flow sign, and two tilted ±30° about Z. It also casts two rays from center and head
        /// along the mirrored Z, tilted 10° upward, over WallReach. The result counts the hits, for
        /// example one up and one wall gives 2, a half hit.
        /// </summary>
        private static int Cover(Character me, float sign, out bool roofed)
        {
            Vector3 head = me.Head + Vector3.up * 0.2f;
            Vector3 mirror = new Vector3(sign, 1f, sign);
            Vector3[] above =
            {
                Vector3.up,
                Vector3.Scale(Quaternion.AngleAxis(35f, Vector3.right) * Vector3.up, mirror),
                Quaternion.AngleAxis(30f, Vector3.forward) * Vector3.up,
                Quaternion.AngleAxis(-30f, Vector3.forward) * Vector3.up
            };
            int covered = 0;
            foreach (Vector3 dir in above)
                if (Physics.Raycast(head, dir, RoofReach, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)) covered++;
            roofed = covered == above.Length;
            Vector3 ahead = Vector3.Scale(Quaternion.AngleAxis(-10f, Vector3.right) * Vector3.forward, mirror);
            int walled = 0;
            foreach (Vector3 from in new[] { me.Center, head })
                if (Physics.Raycast(from, ahead, WallReach, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)) walled++;
            return covered + walled;
        }

        /// <summary>
        /// Applies one hit. A half hit scales the throw, injury, cold and dust by 0.5. Spike boots
        /// cancel the throw and falls but not the damage. Snow leads to settling and burial, while
        /// dust starts a hold and then a dust window. The thrown velocity is flow × 16 plus up × 5,
        /// times share and fling, so an extreme, non-mega, full hit with flow (0,0,1) gives (0,
        /// 7.5, 24).
        /// </summary>
        private void Hit(Character me, Slide slide, bool half, Vector3 flow)
        {
            float share = half ? 0.5f : 1f;
            _half = half;
            _struck = true;
            _flying = true;
            _flightLast = me.Center;
            _flightMeters = 0f;
            // Flight tracking ends by this time even if the character never lands.
            _flightUntil = Time.time + 8f;
            _anchored = FinalAscentSpikeBoots.Protect(me, 15f, Key, 0);
            if (me.refs.climbing != null && !_anchored) me.refs.climbing.StopAnyClimbing();
            float throwFor = _anchored ? 0f : ThrowFor * Mathf.Lerp(0.7f, 1f, share);
            if (!_anchored) Fall(me, throwFor + HoldFall);
            _throwUntil = Time.time + throwFor;
            // Tells the weather API how long this avalanche keeps the character busy: throw,
            // settle, fall and afterglow.
            FinalAscentWeatherApi.Mark(Key, throwFor + SettleMost + HoldFall + AfterOut);
            float mega = slide.Flow.Mega ? 2f : 1f;
            float fling = (FinalAscentWeatherApi.AtLeast(Key, ApoLevel.Extreme) ? ExtremeFling : 1f) * mega;
            _throwVel = (flow * ThrowAway + Vector3.up * ThrowLift) * (share * fling);
            _holding = true;
            _holdAt = Time.time + HoldEvery;
            _outSince = Time.time;
            Shot(Boom, slide.Snowy ? 0.55f : 0.75f, 1f);
            if (slide.Snowy)
            {
                // The longer fall covers the settle time, and fall damage is capped to 0 for that
                // span plus 2 s.
                if (!_anchored) Fall(me, throwFor + SettleMost + HoldFall);
                if (me.refs.movement != null) me.refs.movement.CapFallDamage(0f, throwFor + SettleMost + 2f);
                float injury = InjuryNow(SnowInjury) * mega;
                if (me.refs.afflictions != null && injury > 0f)
                    FinalAscentWeatherApi.AddStatus(Key, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Injury, injury * share);
                float cold = FinalAscentWeatherApi.F(Key, "cold", FinalAscentWeatherApi.Impossible(Key) ? SnowColdImpossible
                    : FinalAscentWeatherApi.AtLeast(Key, ApoLevel.Extreme) ? SnowColdExtreme : SnowCold);
                // Mega doubles the cold but caps it at 0.6. For example 0.4 at extreme with a full
                // share becomes 0.8, then 0.6.
                _coldDue = slide.Flow.Mega ? Mathf.Min(cold * share * mega, 0.6f) : cold * share;
                _settling = true;
                _settleUntil = _throwUntil + SettleMost;
                _frost = 1f;
                // At nightmare level the snow freezes the character instead of burying them.
                _iced = FinalAscentWeatherApi.Nightmare(Key);
            }
            else
            {
                float injury = InjuryNow(DustInjury) * mega;
                if (injury > 0f && me.refs.afflictions != null)
                    FinalAscentWeatherApi.AddStatus(Key, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Injury, injury * share);
                // At nightmare level a dust hit kills on landing unless the character is shielded.
                _doomed = FinalAscentWeatherApi.Nightmare(Key) && !FinalAscentThunder.Shielded(me);
                // For example a half hit at impossible level lasts 19 × 0.5 × 2 = 19 s.
                _dustLength = DustFor * share * (FinalAscentWeatherApi.Impossible(Key) ? ImpossibleDust : 1f);
                // The window stays open-ended until Hold sets its real start. Dusty already shows
                // full grime and the brake during the hold.
                _dustFrom = float.MaxValue;
                _dustUntil = float.MaxValue;
            }
            Plugin.Log.LogInfo($"{Tag} Avalanche ({(slide.Snowy ? "Snow" : "Dust")}): hit, {(half ? "partly covered - half" : "uncovered - full")}"
                + $", level {FinalAscentWeatherApi.Level(Key)}{(slide.Flow.Mega ? ", Mega Avalanche x" + mega.ToString("0.#") : "")}.");
        }

        /// <summary>
        /// Relaxed level has no injury, and an API value named "injury" overrides the default.
        /// </summary>
        private static float InjuryNow(float normal)
        {
            return FinalAscentWeatherApi.F(Key, "injury", FinalAscentWeatherApi.Relaxed(Key) ? 0f : normal);
        }

        /// <summary>
        /// While the throw lasts or the flow still reaches the character, the out-timer is
        /// refreshed and Fall repeats every 0.5 s. After 3 s clear of the wall, or on death,
        /// holding stops and a pending dust window starts.
        /// </summary>
        private void Hold(Character me)
        {
            if (!_holding) return;
            Slide sent = _slide;
            float age = sent != null && !sent.Done ? Clock(sent) : -1f;
            if (!me.data.dead && (Time.time < _throwUntil || age >= 0 && FinalAscentMegaAvalanche.Reach(sent.Flow, me, age) >= 0))
            { _outSince = Time.time; if (Time.time >= _holdAt && !_anchored) { _holdAt = Time.time + HoldEvery; Fall(me, HoldFall); } return; }
            // a little longer after the wall has been left
            if (me.data.dead || Time.time - _outSince >= AfterOut) { _holding = false;
                if (_dustUntil == float.MaxValue) { _dustFrom = Time.time; _dustUntil = Time.time + _dustLength; } }
        }

        /// <summary>
        /// Adds up the distance the body travels in meters. Flight ends on the first landing 0.2 s
        /// after the throw, on death, or at the 8 s cap. Deed 233 gets the distance, and a doomed
        /// hit then kills.
        /// </summary>
        private void Flight(Character me)
        {
            if (!_flying) return;
            Vector3 here = me.Center;
            _flightMeters += Vector3.Distance(here, _flightLast) * CharacterStats.unitsToMeters;
            _flightLast = here;
            if (Time.time > _throwUntil + 0.2f && me.data.isGrounded || me.data.dead || Time.time > _flightUntil)
            {
                _flying = false;
                FinalAscentWeatherApi.Deed(Key, 233, _flightMeters);
                if (_doomed) { _doomed = false; Kill(me); }
            }
        }

        private static void Kill(Character me)
        {
            // Acts only on a living local character, and only when the reflected method was found.
            if (Die == null || !me.IsLocal || me.data.dead) return;
            if (FinalAscentThunder.Shielded(me))
            { Plugin.Log.LogInfo($"{Tag} Avalanche (Nightmare): impact in the rubble - invulnerable, survives."); return; }
            Plugin.Log.LogInfo($"{Tag} Avalanche (Nightmare): impact in the rubble - dead.");
            Die.Invoke(me, null);
        }

        /// <summary>
        /// Moves every non-kinematic ragdoll body's velocity toward want with gain 1 −
        /// e^(−rate·dt). For example, rate 7 at a 0.02 s step gives about 0.13 per step. A rolled
        /// ball body is steered instead.
        /// </summary>
        private static void Carry(Character me, Vector3 want, float rate)
        {
            float gain = 1f - Mathf.Exp(-rate * Time.fixedDeltaTime);
            FinalAscentBallBody ball = FinalAscentBallBody.Rolled(me);
            if (ball != null) { ball.Sweep(want, gain, false); return; }
            foreach (Bodypart part in me.refs.ragdoll.partList)
            {
                Rigidbody body = part != null ? part.Rig : null;
                if (body != null && !body.isKinematic) body.linearVelocity = Vector3.Lerp(body.linearVelocity, want, gain);
            }
        }

        private static void Fall(Character me, float seconds)
        {
            // In a room the fall is sent as an RPC to everyone, so remote copies ragdoll too.
            // Offline a local helper runs it.
            if (PhotonNetwork.InRoom && me.refs.view != null)
            {
                me.refs.view.RPC("RPCA_Fall", RpcTarget.All, seconds, 0f);
                return;
            }
            FinalAscentRpcCompat.Fall(me, seconds, 0f);
        }

        /// <summary>
        /// Settling ends early on death, or on passing out unless a freeze is due. Otherwise it
        /// waits until the body is grounded and slower than 1.5, or until the settle time runs out.
        /// Then it applies the cold and either freezes or buries with a 600 s fall, publishing the
        /// burial.
        /// </summary>
        private void Settle(Character me)
        {
            if (me.data.dead || me.data.passedOut && !_iced)
            { _settling = false; return; }
            Rigidbody chest = me.refs.hip != null ? me.refs.hip.Rig : null;
            // a body rolling as a ball is judged on the ball's own body
            Vector3 walk = FinalAscentBallBody.IsBall(me) ? FinalAscentBallBody.Pace(me) : chest != null ? chest.linearVelocity : Vector3.zero;
            if (!(me.data.isGrounded && walk.magnitude < 1.5f) && Time.time < _settleUntil) return;
            _settling = false;
            if (me.refs.afflictions != null)
                FinalAscentWeatherApi.Inflict(Key, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Cold, _coldDue);
            if (_iced) { Freeze(me); return; }
            _buried = true;
            _faintSince = -1f;
            _nextPress = Time.time + PressEvery;
            Fall(me, 600f);
            Publish(true);
            Plugin.Log.LogInfo($"{Tag} Avalanche: buried ({_coldDue * 100f:0} cold).");
        }

        private void Freeze(Character me)
        {
            _iced = false;
            FinalAscentAvalancheIce.Send(me);
            Fall(me, IceFall);
            me.data.SetPetrify(100);
            Plugin.Log.LogInfo($"{Tag} Avalanche (Nightmare): frozen ({_coldDue * 100f:0} cold) - shatters.");
        }

        /// <summary>
        /// Flags a press from outside. Thaw consumes it on the next Update, even when no one is
        /// buried.
        /// </summary>
        internal static void Pressed() { if (_instance != null) _instance._pressed = true; }

        /// <summary>
        /// Each frame while buried: free a dead character. Hide the prompt while passed out and
        /// free them after 10 s. Otherwise show the prompt and let a press remove 0.05 cold, at
        /// most once a second. Burial ends when cold drops to 0.001 or below, so 0.3 cold takes
        /// about 6 presses.
        /// </summary>
        private void Thaw()
        {
            bool pressed = _pressed;
            _pressed = false;
            if (!_buried) { Prompt(false); return; }
            Character me = Character.localCharacter;
            if (me == null || me.data == null || me.refs == null || me.refs.afflictions == null || me.data.dead)
            { Unbury(me, "tot"); return; }
            if (me.data.passedOut || me.data.fullyPassedOut)
            {
                Prompt(false);
                if (_faintSince < 0f) { _faintSince = Time.time; return; }
                if (Time.time - _faintSince >= FaintFree) Unbury(me, "Ohnmacht");
                return;
            }
            _faintSince = -1f;
            Prompt(true);
            if (pressed && Time.time >= _nextPress)
            {
                _nextPress = Time.time + PressEvery;
                _thawing = true;
                me.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Cold, PressCold, false, false);
                _thawing = false;
            }
            if (me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold) <= 0.001f)
                Unbury(me, "freigekaempft");
        }

        /// <summary>
        /// Another character frees the local one. All remaining cold plus 0.01 is removed inside
        /// the _thawing window so ColdLocked lets it pass.
        /// </summary>
        internal static void Rescued(Character helper)
        {
            if (_instance == null || !_instance._buried) return;
            Character me = Character.localCharacter;
            if (me != null && me.refs != null && me.refs.afflictions != null)
            {
                float left = me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold);
                _instance._thawing = true;
                me.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Cold, left + 0.01f, false, false);
                _instance._thawing = false;
            }
            _instance.Unbury(me, "freed by " + (helper != null && helper.characterName != null ? helper.characterName : "?"));
        }

        /// <summary>
        /// Does nothing unless buried. Unfall is sent only for a living character with a view,
        /// while prompt and property are cleared either way.
        /// </summary>
        private void Unbury(Character who, string why)
        {
            if (_buried)
            {
                _buried = false; Prompt(false); Publish(false);
                if (who != null && who.refs != null && who.refs.view != null && who.data != null && !who.data.dead)
                {
                    if (PhotonNetwork.InRoom) who.refs.view.RPC("RPCA_UnFall", RpcTarget.All);
                    else FinalAscentRpcCompat.UnFall(who);
                }
                Plugin.Log.LogInfo($"{Tag} Avalanche: free again ({why}).");
            }
        }

        private static void Publish(bool buried)
        {
            if (PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null)
                PhotonNetwork.LocalPlayer.SetCustomProperties(
                    new Hashtable { { PlayerKey, buried } }, null, null);
        }

        /// <summary>
        /// True only for the local character's afflictions while buried and not inside this class's
        /// own thaw.
        /// </summary>
        internal static bool ColdLocked(CharacterAfflictions who)
        { return _instance != null && _instance._buried && !_instance._thawing
                 && who != null && who.character != null && who.character.IsLocal; }

        /// <summary>
        /// The local character answers from its own state. Remote ones read the bool their owner
        /// published under PlayerKey.
        /// </summary>
        internal static bool Buried(Character who)
        {
            if (who == null) return false;
            if (who.IsLocal) return Frozen;
            Photon.Realtime.Player owner = who.refs == null || who.refs.view == null ? null : who.refs.view.Owner;
            return owner != null && owner.CustomProperties != null && owner.CustomProperties.TryGetValue(PlayerKey, out object buried) && buried is bool && (bool)buried;
        }

        /// <summary>
        /// Sight equals 1 until the last 6 s of dust, then fades linearly, to 0.5 with 3 s left,
        /// and is capped at 0.75 for a half hit. The brake is subtracted once and given back when
        /// dust ends or the movement component changes, so the modifier is never lowered twice.
        /// </summary>
        private void Dusty()
        {
            Character me = Character.localCharacter;
            float left = _dustUntil - Time.time;
            bool dusty = left > 0f && me != null && me.data != null && !me.data.dead;
            _sight = dusty ? Mathf.Clamp01(left / DustFade) * (_half ? 0.75f : 1f) : 0f;
            Grime(_sight);
            CharacterMovement movement = dusty ? me.refs.movement : null;
            float brake = dusty ? DustSlow : 0f;
            if (_brakedOn != null && (_brakedOn != movement || brake == 0f))
            {
                _brakedOn.movementModifier += _braked;
                _braked = 0f;
                _brakedOn = null;
            }
            if (movement != null && _brakedOn == null)
            {
                movement.movementModifier -= brake;
                _braked = brake;
                _brakedOn = movement;
            }
        }

        private void Grime(float strength)
        {
            Sheet(ref _grime, "FA_AvalancheGrime", strength > 0f ? GrimeTexture() : null, strength);
        }

        private void Rime(float strength)
        {
            Sheet(ref _rime, "FA_AvalancheRime", strength > 0f ? FrostTexture() : null, strength);
        }

        /// <summary>
        /// Builds a full-screen overlay canvas lazily at sorting order −20 and only sets its alpha
        /// afterwards. The texture is assigned only when the canvas is created, and strength zero
        /// or below hides it.
        /// </summary>
        private void Sheet(ref RawImage image, string name, Texture2D texture, float strength)
        {
            if (strength <= 0f)
            {
                if (image != null && image.gameObject.activeSelf) image.gameObject.SetActive(false);
                return;
            }
            if (image == null)
            {
                GameObject root = new GameObject(name);
                root.transform.SetParent(transform, false);
                Canvas canvas = root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = -20;
                GameObject sheet = new GameObject("Sheet");
                sheet.transform.SetParent(root.transform, false);
                image = sheet.AddComponent<RawImage>();
                image.raycastTarget = false;
                image.texture = texture;
                RectTransform rect = image.rectTransform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
            }
            if (!image.gameObject.activeSelf) image.gameObject.SetActive(true);
            image.color = new Color(1f, 1f, 1f, strength);
        }

        /// <summary>
        /// Makes a 256×256 dust overlay once per session with random noise offsets. Three Perlin
        /// octaves are weighted 0.55, 0.3 and 0.15, and alpha grows toward the edges through the
        /// rim term, so the center stays slightly clearer.
        /// </summary>
        private static Texture2D GrimeTexture()
        {
            if (_grimeTexture != null) return _grimeTexture;
            Texture2D texture = new Texture2D(256, 256, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            float seedX = UnityEngine.Random.Range(0f, 100f);
            float seedY = UnityEngine.Random.Range(0f, 100f);
            Color[] pixels = new Color[256 * 256];
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    float u = x / 256f;
                    float v = y / 256f;
                    float noise = Mathf.PerlinNoise(seedX + u * 4f, seedY + v * 4f) * 0.55f
                                + Mathf.PerlinNoise(seedX + u * 11f, seedY + v * 11f) * 0.3f
                                + Mathf.PerlinNoise(seedX + u * 29f, seedY + v * 29f) * 0.15f;
                    // Distance from the center scaled by 1.6, so the rim term reaches 1 at about
                    // 0.625 from the center, inside the corners.
                    float rim = Mathf.Clamp01(new Vector2(u - 0.5f, v - 0.5f).magnitude * 1.6f);
                    float alpha = Mathf.Clamp01(0.62f + 0.33f * rim + (noise - 0.5f) * 0.7f);
                    Color color = Dust * (0.28f + 0.22f * noise);
                    color.a = alpha;
                    pixels[y * 256 + x] = color;
                }
            }
            texture.SetPixels(pixels);
            texture.Apply(false, true);
            texture.hideFlags = HideFlags.HideAndDontSave;
            _grimeTexture = texture;
            return texture;
        }

        /// <summary>
        /// Makes a 256×256 frost overlay once. A smoothstep edge from radius 0.45 to 1.1, warped by
        /// cloud noise, makes the border whiter and more opaque than the middle, with crystal noise
        /// adding grain.
        /// </summary>
        private static Texture2D FrostTexture()
        {
            if (_frostTexture != null) return _frostTexture;
            Texture2D texture = new Texture2D(256, 256, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            float seedX = UnityEngine.Random.Range(0f, 100f);
            float seedY = UnityEngine.Random.Range(0f, 100f);
            Color deep = new Color(0.78f, 0.86f, 0.96f, 1f);
            Color light = new Color(0.95f, 0.98f, 1f, 1f);
            Color[] pixels = new Color[256 * 256];
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    float u = x / 256f;
                    float v = y / 256f;
                    float cloud = Mathf.PerlinNoise(seedX + u * 3f, seedY + v * 3f) * 0.65f
                                + Mathf.PerlinNoise(seedX + 17f + u * 8f, seedY + v * 8f) * 0.35f;
                    float crystals = Mathf.PerlinNoise(seedX + 41f + u * 23f, seedY + 9f + v * 23f);
                    float radius = new Vector2(u - 0.5f, v - 0.5f).magnitude * 2f;
                    float edge = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 1.1f, radius + (cloud - 0.5f) * 0.5f));
                    Color color = Color.Lerp(deep, light, Mathf.Clamp01(edge * 0.7f + (crystals - 0.5f) * 0.6f + 0.15f));
                    color.a = Mathf.Clamp01(0.48f + 0.5f * edge + (cloud - 0.5f) * 0.12f + (crystals - 0.5f) * 0.08f * edge);
                    pixels[y * 256 + x] = color;
                }
            }
            texture.SetPixels(pixels);
            texture.Apply(false, true);
            texture.hideFlags = HideFlags.HideAndDontSave;
            _frostTexture = texture;
            return texture;
        }

        /// <summary>
        /// Runs only inside a started dust window, after the throw, while grounded, not climbing
        /// and not passed out. Every 0.4–0.9 s it picks a random flat direction and adds a small
        /// camera shake. For 0.45 s it then steers hip, mid and torso horizontal velocity toward
        /// 3.6 in that direction, keeping vertical speed.
        /// </summary>
        private void Wobble(Character me)
        {
            if (Time.time >= _dustUntil || Time.time < _dustFrom || Time.time < _throwUntil || me.data.dead
                || me.data.passedOut || me.data.isClimbingAnything || !me.data.isGrounded) return;
            if (Time.time >= _wobbleNext)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                _wobbleDir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                _wobbleUntil = Time.time + WobbleFor;
                _wobbleNext = Time.time + UnityEngine.Random.Range(WobbleLeast, WobbleMost);
                GamefeelHandler feel = GamefeelHandler.instance;
                if (feel != null) feel.AddPerlinShake(0.95f, 0.6f, 3f);
            }
            if (Time.time >= _wobbleUntil) return;
            float gain = 1f - Mathf.Exp(-10f * Time.fixedDeltaTime);
            FinalAscentBallBody ball = FinalAscentBallBody.Rolled(me);
            if (ball != null) { ball.Sweep(_wobbleDir * WobbleSpeed, gain, true); return; }
            foreach (BodypartType type in Wobbled)
            {
                if (me.refs.ragdoll.partDict.TryGetValue(type, out Bodypart part) && part != null && part.Rig != null && !part.Rig.isKinematic)
                {
                    Vector3 velocity = part.Rig.linearVelocity;
                    Vector3 flat = Vector3.Lerp(new Vector3(velocity.x, 0f, velocity.z), _wobbleDir * WobbleSpeed, gain);
                    part.Rig.linearVelocity = new Vector3(flat.x, velocity.y, flat.z);
                }
            }
        }

        private void LateUpdate()
        {
            GUIManager gui = GUIManager.instance;
            if (gui == null) return;
            // Frost is full while buried or settling and then falls by 1 per second. Once it is
            // zero the screen effects are written one more time and then left alone.
            bool frozen = _buried || _settling;
            _frost = frozen ? 1f : Mathf.MoveTowards(_frost, 0f, Time.deltaTime);
            Rime(_frost);
            if (_frost <= 0f && !_frostShown) return;
            if (gui.coldVolume != null)
                gui.coldVolume.weight = _frost > 0f ? Mathf.Max(gui.coldVolume.weight, _frost) : 0f;
            ScreenVFX cold = gui.coldSVFX;
            if (cold != null && cold.renderer != null)
            {
                if (_frost > 0f && !cold.gameObject.activeSelf) cold.gameObject.SetActive(true);
                cold.renderer.material.SetFloat(Intensity, _frost);
            }
            _frostShown = _frost > 0f;
        }

        /// <summary>
        /// Before release it only measures the distance to the front. After release it adds cells
        /// whose arrival time has passed, walking Order and stopping at the first that has not
        /// arrived. It drops cells whose tail has passed and makes the nearest active cell the new
        /// front.
        /// </summary>
        private void Track(Slide slide)
        {
            if (Time.time < slide.RumbleAt) return;
            Camera eye = Eye();
            Character local = Character.localCharacter;
            Vector3 ear = eye != null ? eye.transform.position : local != null ? local.Center : slide.Front;
            FinalAscentAvalancheFlow flow = slide.Flow;
            float clock = Clock(slide);
            if (clock < 0f) { slide.Gap = Vector3.Distance(ear, slide.Front); return; }
            slide.Released = true;
            int summons = SplashesPerFrame;
            while (slide.Next < flow.Order.Length && flow.Arrive[flow.Order[slide.Next]] <= clock)
            {
                int cell = flow.Order[slide.Next++];
                slide.Active.Add(cell);
                // At most three splashes per frame. Each needs an entry cell that arrived within
                // the last second and lies within 160 m of the listener.
                if (flow.Entry(cell) && summons > 0 && flow.Arrive[cell] > clock - 1f && Vector3.Distance(flow.Point(cell), ear) < SplashReach)
                {
                    summons--; FinalAscentFlood.Plunge(flow.Point(cell), SplashStrength);
                }
            }
            float nearest = float.MaxValue;
            for (int i = slide.Active.Count - 1; i >= 0; i--)
            {
                int cell = slide.Active[i];
                // Swap-remove keeps the removal constant time, and the loop runs backward so the
                // swapped-in cell is visited.
                if (flow.Tail[cell] < clock) { slide.Active[i] = slide.Active[slide.Active.Count - 1]; slide.Active.RemoveAt(slide.Active.Count - 1); continue; }
                float reach = Vector3.Distance(flow.Point(cell), ear);
                if (reach < nearest) { nearest = reach; slide.Front = flow.Point(cell); }
            }
            slide.Gap = slide.Active.Count > 0 ? nearest : float.MaxValue;
            slide.Closest = Mathf.Min(slide.Closest, slide.Gap);
            // Counts as passed once the wall came within 260 m and the gap has since grown 40 m
            // past its minimum.
            if (!slide.Passed && slide.Closest < ShakeReach && slide.Gap > slide.Closest + ShakePassed)
            { slide.Passed = true; Plugin.Log.LogInfo($"{Tag} Avalanche: passed - next spot {slide.Gap:0} m away again."); }
        }

        /// <summary>
        /// Sends shake every 0.15 s, and never while buried or settling. During the rumble it rises
        /// with the square of progress up to 0.6. After release there is one jolt, then strength is
        /// 2.05 × nearness^1.6 with a 0.9 floor until passed. For example, a 130 m gap gives
        /// nearness 0.5 and 0.68, so the floor of 0.9 applies.
        /// </summary>
        private void Shake(Slide slide)
        {
            if (Time.time < slide.RumbleAt || Time.time < _shakeAt) return;
            _shakeAt = Time.time + ShakeTick;
            GamefeelHandler feel = GamefeelHandler.instance;
            if (feel == null || _buried || _settling) return;
            float near = Mathf.InverseLerp(ShakeReach, 0f, slide.Gap);
            float strength;
            if (Clock(slide) < 0f)
            {
                float rolling = Mathf.Clamp01((Time.time - slide.RumbleAt) / (slide.ReleaseAt - slide.RumbleAt));
                strength = ShakeRumble * rolling * rolling;
            }
            else
            {
                if (!slide.Jolted) { slide.Jolted = true; feel.AddPerlinShake(ShakeJolt, 1.2f, ShakePace); }
                strength = Mathf.Max(ShakeMost * Mathf.Pow(near, 1.6f), slide.Passed ? 0f : ShakeRelease);
            }
            if (slide.Flow.Mega) strength *= 1.4f;
            if (strength > 0.05f)
                feel.AddPerlinShake(strength, 0.375f, ShakePace);
        }

        private void Sound(Slide slide)
        {
            bool mute = FinalAscentWeatherApi.Muted(Key);
            // Layers are built once, when the rumble starts and sound is not muted. Add's
            // arguments are loudness, near, half distance, falloff power, far cutoff, near cutoff,
            // pitch, and whether the layer follows release.
            if (_layers.Count == 0 && !mute && slide != null && !slide.Done && Time.time >= slide.RumbleAt)
            {
                _rolling = 0;
                if (slide.Snowy)
                {
                    Add(RumbleClip(), 0.36f, 20f, 300f, 1.2f, 180f, 2400f, 1.04f);
                    Add(PowderClip(), 0.6f, 25f, 90, 1.4f, 300f, 7000f, 1f);
                    Add(SettleClip(), 0.15f, 15f, 70f, 1.6f, 150f, 1200f, 1f, true);
                }
                else
                {
                    Add(RumbleClip(), 0.39f, 20f, 320f, 1.2f, 200f, 3500f, 1f);
                    Add(RoarClip(), 0.26f, 25f, 70f, 1.5f, 300f, 7000f, 1f);
                    Add(ImpactClip(), 0.37f, 15f, 80f, 1.5f, 150f, 1500f, 1f, true);
                    Add(RubbleClip(), 0.22f, 15f, 70f, 1.6f, 250f, 4500f, 0.8f, true);
                    Add(RubbleClip(), 0.19f, 8f, 40f, 1.8f, 300f, 7000f, 1.06f, true);
                }
            }
            if (_layers.Count == 0) return;
            Camera eye = Eye();
            Vector3 ear = eye != null ? eye.transform.position : Vector3.zero;
            bool ended = slide == null || slide.Done;
            if (!ended)
            {
                foreach (Layer layer in _layers) layer.Voice.transform.position = slide.Front + Vector3.up * 2f;
                Crackle(slide, ear);
                if (slide.Released && !slide.Cracked) { slide.Cracked = true; Crack(slide); }
            }
            // The target rises to 0.7 during the rumble, then is 1 minus Gone after release, and
            // is 0 once ended or muted. _loud moves toward it at 0.4 per second.
            float target = ended || mute ? 0f
                : Clock(slide) >= 0f ? 1f - Gone(slide)
                : RumbleLoud * Mathf.Clamp01((Time.time - slide.RumbleAt) / (slide.ReleaseAt - slide.RumbleAt));
            _loud = Mathf.MoveTowards(_loud, target, Time.deltaTime * 0.4f);
            _rolling = Mathf.MoveTowards(_rolling, !ended && Clock(slide) >= 0 ? 1f : 0f, Time.deltaTime * 0.7f);
            float distance = Vector3.Distance(ear, _layers[0].Voice.transform.position);
            float far = Mathf.InverseLerp(MuffleFar, HearNear, distance);
            foreach (Layer layer in _layers)
            {
                // For example, 320 m from a layer with near 20, half 300 and power 1.2 gives
                // (300/300)^1.2 = 1, so falloff is 0.5.
                float falloff = 1f / (1f + Mathf.Pow(Mathf.Max(0f, distance - layer.Near) / layer.Half, layer.Power));
                layer.Voice.volume = _loud * layer.Loud * falloff * (layer.Rolling ? _rolling : 1f);
                // The cutoff sweeps geometrically from Low at 800 m to High at 40 m, squared so it
                // opens late, for example 180 Hz to 2400 Hz for the snow rumble.
                layer.Muffle.cutoffFrequency = layer.Low * Mathf.Pow(layer.High / layer.Low, far * far);
            }
            // After the fade-out reaches zero, the voices are destroyed and the layers cleared, so
            // a later slide builds fresh ones.
            if ((ended || mute) && _loud <= 0f)
            {
                foreach (Layer layer in _layers) if (layer.Voice != null) Destroy(layer.Voice.gameObject);
                _layers.Clear();
            }
        }

        /// <summary>
        /// Smoothstep of how far the gap has grown beyond its minimum, ignoring the first 40 m and
        /// spreading over 160 m. For example, closest 50 and gap 170 gives 0.5, so 0.5. It is 0
        /// before anything is tracked and 1 once no cell is active.
        /// </summary>
        private static float Gone(Slide slide)
        {
            if (slide.Closest == float.MaxValue) return 0;
            float passed = slide.Gap == float.MaxValue ? 1f : Mathf.Clamp01((slide.Gap - slide.Closest - 40f) / 160f);
            return passed * passed * (3f - 2f * passed);
        }

        /// <summary>
        /// Plays once per slide at release from the source point, on a single source built lazily.
        /// The cutoff is 500 × 24^(far²), so 500 Hz at 800 m and 12000 Hz at 40 m.
        /// </summary>
        private void Crack(Slide slide)
        {
            if (FinalAscentWeatherApi.Muted(Key)) return;
            AudioClip clip = slide.Snowy ? SnowCrackClip() : CrackClip();
            if (clip == null) return;
            if (_crack == null)
            {
                GameObject host = new GameObject("FA_AvalancheCrack");
                host.transform.SetParent(transform, false);
                _crack = host.AddComponent<AudioSource>();
                _crack.spatialBlend = 1f; _crack.rolloffMode = AudioRolloffMode.Logarithmic;
                _crack.minDistance = 200f; _crack.maxDistance = 2500f; _crack.dopplerLevel = 0;
                _crack.playOnAwake = false;
                _crack.outputAudioMixerGroup = FinalAscentLarder.Bus();
                _crackMuffle = host.AddComponent<AudioLowPassFilter>();
            }
            Vector3 at = slide.Flow.Source + Vector3.up * 3f;
            _crack.transform.position = at;
            Camera ear = Eye();
            float distance = ear != null ? Vector3.Distance(ear.transform.position, at) : MuffleFar;
            float far = Mathf.InverseLerp(MuffleFar, HearNear, distance);
            _crackMuffle.cutoffFrequency = 500f * Mathf.Pow(24f, far * far);
            _crack.pitch = slide.Snowy ? 1f : 0.95f;
            _crack.PlayOneShot(clip, 0.5f);
        }

        /// <summary>
        /// Dust slides only, within 80 m. The next crackle comes after 0.5–1.2 s, stretched up to
        /// three times as the gap nears 80 m.
        /// </summary>
        private void Crackle(Slide slide, Vector3 ear)
        {
            if (slide.Snowy || Time.time < _crackleAt || slide.Active.Count == 0) return;
            if (slide.Gap > CrackleReach || FinalAscentWeatherApi.Muted(Key)) return;
            _crackleAt = Time.time + UnityEngine.Random.Range(0.5f, 1.2f) * Mathf.Lerp(1f, 3f, slide.Gap / CrackleReach);
            Bit(ChunkClip(UnityEngine.Random.Range(0, Chunks.Length)), Spot(slide, ear, CrackleVoices), 10f, UnityEngine.Random.Range(0.8f, 1.1f), UnityEngine.Random.Range(0.12f, 0.2f));
        }

        /// <summary>
        /// Keeps the nearest of several random active cells. Callers must make sure Active is not
        /// empty.
        /// </summary>
        private static Vector3 Spot(Slide slide, Vector3 ear, int tries)
        {
            int best = -1; float nearest = float.MaxValue;
            for (int i = 0; i < tries; i++)
            {
                int cell = slide.Active[UnityEngine.Random.Range(0, slide.Active.Count)];
                float reach = Vector3.Distance(slide.Flow.Point(cell), ear);
                if (reach < nearest) { nearest = reach; best = cell; }
            }
            return slide.Flow.Point(best) + Vector3.up;
        }

        /// <summary>
        /// Keeps up to six sources and reuses them in turn, so overlapping bits cut off the oldest.
        /// </summary>
        private void Bit(AudioClip clip, Vector3 at, float minDistance, float pitch, float loud)
        {
            if (clip == null) return;
            if (_bits.Count < 6)
            {
                GameObject host = new GameObject("FA_AvalancheBit");
                host.transform.SetParent(transform, false);
                AudioSource voice = host.AddComponent<AudioSource>();
                voice.spatialBlend = 1f;
                voice.rolloffMode = AudioRolloffMode.Logarithmic;
                voice.maxDistance = 160f;
                voice.dopplerLevel = 0f;
                voice.playOnAwake = false;
                voice.outputAudioMixerGroup = FinalAscentLarder.Bus();
                _bits.Add(voice);
            }
            AudioSource next = _bits[_bit++ % _bits.Count];
            next.transform.position = at;
            next.minDistance = minDistance;
            next.pitch = pitch;
            next.PlayOneShot(clip, loud);
        }

        /// <summary>
        /// Builds a 34 s loop at 11025 Hz, plus 5512 extra samples that Fold blends into the start.
        /// Control curves are linearly interpolated over 110-sample blocks. Band-limited noise
        /// layers come from differences of one-pole lowpasses, pass through soft clipping and
        /// two-pole smoothing, get a crack band added and DC removed, and are scaled by the swell
        /// curve.
        /// </summary>
        private static AudioClip RumbleClip()
        {
            if (_rumble != null) return _rumble;
            System.Random dice = new System.Random(61);
            uint noise = 1597334677u;
            int length = 374850;
            float[] raw = new float[length + 5512];
            float seconds = raw.Length / 11025f + 0.1f;
            float[] swell = Drift(dice, seconds, 0.35f, 1f, 1.2f, 3.5f);
            float[] grit = Drift(dice, seconds, 0.5f, 1f, 0.2f, 0.8f);
            float[] hiss = Drift(dice, seconds, 0.5f, 1f, 0.15f, 0.6f);
            float leak = Mathf.Exp(-0.022796137f);
            float brownPole = Pole(65f, 11025f);
            float lowTop = Pole(150f, 11025f);
            float lowFloor = Pole(65f, 11025f);
            float midTop = Pole(400f, 11025f);
            float midFloor = Pole(170f, 11025f);
            float crackTop = Pole(1000f, 11025f);
            float crackFloor = Pole(450f, 11025f);
            float soft = Pole(1200f, 11025f);
            float dcPole = Pole(40f, 11025f);
            float brown = 0f, brownLow = 0f, low1 = 0f, low2 = 0f, mid1 = 0f, mid2 = 0f;
            float crack1 = 0f, crack2 = 0f, smooth1 = 0f, smooth2 = 0f, dc = 0f;
            for (int block = 0; block * 110 < raw.Length; block++)
            {
                float swellNow = swell[block];
                float gritNow = grit[block];
                float hissNow = hiss[block];
                float swellStep = (swell[block + 1] - swellNow) / 110f;
                float gritStep = (grit[block + 1] - gritNow) / 110f;
                float hissStep = (hiss[block + 1] - hissNow) / 110f;
                int end = Mathf.Min(raw.Length, (block + 1) * 110);
                for (int i = block * 110; i < end; i++)
                {
                    // One xorshift32 step advances the noise state.
                    noise ^= noise << 13;
                    noise ^= noise >> 17;
                    noise ^= noise << 5;
                    // Scaling by about 2⁻³¹ maps the signed 32-bit state into roughly −1 to 1. A
                    // rotation and a multiply derive two more streams from the same state.
                    float first = (int)noise * 4.656613e-10f;
                    float second = (int)(noise << 16 | noise >> 16) * 4.656613e-10f;
                    float third = (int)(noise * 2654435761u) * 4.656613e-10f;
                    brown = brown * leak + first * 0.1414f;
                    brownLow += (brown - brownLow) * brownPole;
                    low1 += (first - low1) * lowTop;
                    low2 += (first - low2) * lowFloor;
                    mid1 += (second - mid1) * midTop;
                    mid2 += (second - mid2) * midFloor;
                    // Each band is the difference of a higher and a lower lowpass, so it is a
                    // band-pass. Grit and hiss gate the upper bands.
                    float body = ((brown - brownLow) * 0.55f + (low1 - low2) * 0.75f * gritNow + (mid1 - mid2) * 1.5f * hissNow) * 1.4f * (0.5f + swellNow);
                    // x / (1 + |x|) softly limits the body to below ±1 before smoothing.
                    float bent = body / (1f + (body > 0f ? body : -body));
                    smooth1 += (bent - smooth1) * soft;
                    smooth2 += (smooth1 - smooth2) * soft;
                    crack1 += (third - crack1) * crackTop;
                    crack2 += (third - crack2) * crackFloor;
                    float mixed = smooth2 + (crack1 - crack2) * 0.085f * swellNow * swellNow;
                    // Tracks the mean with a 40 Hz pole and subtracts it, removing the offset left
                    // by brown noise.
                    dc += (mixed - dc) * dcPole;
                    raw[i] = (mixed - dc) * swellNow;
                    swellNow += swellStep;
                    gritNow += gritStep;
                    hissNow += hissStep;
                }
            }
            float[] folded = Fold(raw, length);
            RideNoise(folded, DeepRate, 2.8f);
            _rumble = Clip("FA_AvalancheTosen", folded, DeepRate);
            return _rumble;
        }

        /// <summary>
        /// Builds a 19 s loop at 22050 Hz. The body band comes from two-stage lowpass differences
        /// between 70 and 260 Hz. An air band between 400 and 2600 Hz follows the body's envelope,
        /// so hiss rises with the roar.
        /// </summary>
        private static AudioClip RoarClip()
        {
            if (_roar != null) return _roar;
            System.Random dice = new System.Random(23);
            uint noise = 2463534242u;
            int length = 418950;
            float[] raw = new float[length + 11025];
            float seconds = raw.Length / 22050f + 0.1f;
            float[] swell = Drift(dice, seconds, 0.35f, 1f, 0.5f, 2.2f);
            float[] hissBase = Drift(dice, seconds, 0.35f, 1f, 0.03f, 0.2f);
            float[] hissSwing = Drift(dice, seconds, 0.35f, 1f, 0.05f, 0.3f);
            float bodyTop = Pole(260f, 22050f);
            float bodyFloor = Pole(70f, 22050f);
            float airTop = Pole(2600f, 22050f);
            float airFloor = Pole(400f, 22050f);
            float follow = Pole(20f, 22050f);
            float b1 = 0f, b2 = 0f, b3 = 0f, b4 = 0f, a1 = 0f, a2 = 0f, a3 = 0f, a4 = 0f, envelope = 0f;
            for (int block = 0; block * 220 < raw.Length; block++)
            {
                float loud = swell[block];
                float hiss = hissBase[block] + hissSwing[block];
                float loudStep = (swell[block + 1] - loud) / 220f;
                float hissStep = (hissBase[block + 1] + hissSwing[block + 1] - hiss) / 220f;
                int end = Mathf.Min(raw.Length, (block + 1) * 220);
                for (int i = block * 220; i < end; i++)
                {
                    noise ^= noise << 13;
                    noise ^= noise >> 17;
                    noise ^= noise << 5;
                    float first = (int)noise * 4.656613e-10f;
                    float second = (int)(noise << 16 | noise >> 16) * 4.656613e-10f;
                    b1 += (first - b1) * bodyTop;
                    b2 += (b1 - b2) * bodyTop;
                    b3 += (b2 - b3) * bodyFloor;
                    b4 += (b3 - b4) * bodyFloor;
                    float body = (b2 - b4) * 9f;
                    a1 += (second - a1) * airTop;
                    a2 += (a1 - a2) * airTop;
                    a3 += (a2 - a3) * airFloor;
                    a4 += (a3 - a4) * airFloor;
                    // A 20 Hz envelope follower on the body's magnitude, used to couple the air
                    // band to it.
                    envelope += ((body > 0f ? body : -body) - envelope) * follow;
                    float air = (a2 - a4) * 1.6f * hiss * (0.3f + envelope);
                    raw[i] = (body * 0.7f + air) * loud;
                    loud += loudStep;
                    hiss += hissStep;
                }
            }
            float[] folded = Fold(raw, length);
            RideNoise(folded, HalfRate, 2.8f);
            _roar = Clip("FA_AvalancheBrausen", folded, HalfRate);
            return _roar;
        }

        /// <summary>
        /// Builds a 17 s loop at 11025 Hz. Hits arrive as a random process of about 2.6 per second,
        /// scaled by a pace curve, and 30% get a softer echo. A brown-noise floor is ducked by the
        /// hit envelope, so it drops under each hit.
        /// </summary>
        private static AudioClip ImpactClip()
        {
            if (_impact != null) return _impact;
            System.Random dice = new System.Random(60);
            uint noise = 3266489917u;
            int length = 187425;
            float[] raw = new float[length + 5512];
            float[] hits = new float[raw.Length];
            float seconds = raw.Length / 11025f;
            float[] pace = Drift(dice, seconds, 0.4f, 1.6f, 0.6f, 3f);
            float[] rumble = Drift(dice, seconds, 0.5f, 1f, 0.8f, 2.5f);
            float at = Next(dice, 2.6f);
            while (at < seconds)
            {
                float roll = (float)dice.NextDouble();
                float size = roll * roll;
                float loud = 0.65f + 0.35f * size;
                int start = (int)(at * 11025f);
                Impact(hits, start, size, loud, dice, ref noise);
                if (dice.NextDouble() < 0.3)
                {
                    start += (int)(11025f * (0.06f + 0.16f * (float)dice.NextDouble()));
                    Impact(hits, start, size * 0.7f, loud * (0.5f + 0.3f * (float)dice.NextDouble()), dice, ref noise);
                }
                // The pace curve holds 100 points per second plus 2, so indexing by at × 100 stays
                // in range while at is below seconds.
                at += Next(dice, 2.6f * pace[(int)(at * 100f)]);
            }
            float lowPole = Pole(150f, 11025f);
            float floorPole = Pole(55f, 11025f);
            float attack = 1f - Mathf.Exp(-0.01814059f);
            float release = 1f - Mathf.Exp(-0.00060468627f);
            float brown = 0f, low = 0f, floor = 0f, envelope = 0f;
            for (int i = 0; i < raw.Length; i++)
            {
                brown = brown * 0.92f + White(ref noise) * 0.1f;
                low += (brown - low) * lowPole;
                floor += (low - floor) * floorPole;
                float hit = hits[i];
                float level = hit > 0f ? hit : -hit;
                envelope += (level - envelope) * (level > envelope ? attack : release);
                // i × 100 / DeepRate turns the sample index into a control-curve index. The floor
                // is divided by 1 + 4 × envelope, so a hit envelope of 0.5 cuts it to a third.
                raw[i] = (low - floor) * 1.5f * rumble[i * 100 / DeepRate] / (1f + envelope * 4f) + hit;
            }
            float[] folded = Fold(raw, length);
            Ride(folded, DeepRate, 2.7f, 0, folded.Length);
            _impact = Clip("FA_AvalancheWucht", folded, DeepRate);
            return _impact;
        }

        /// <summary>
        /// Picks a body table by jittered size: above 0.45 dark, above 0.15 mid, otherwise light.
        /// It adds a press layer scaled with size and a short set layer from index 4 or 5.
        /// </summary>
        private static void Impact(float[] into, int at, float size, float loud, System.Random dice, ref uint noise)
        {
            float[][] deep = Deep();
            float pick = size + 0.3f * ((float)dice.NextDouble() - 0.5f);
            float[] body = pick > 0.45f ? deep[DeepDark] : pick > 0.15f ? deep[DeepMid] : deep[DeepLight];
            Play(into, at, body, 0.005f + 0.005f * size, 0.05f + 0.11f * size, loud, DeepRate, ref noise);
            Play(into, at, deep[DeepPress], 0.015f + 0.02f * size, 0.1f + 0.15f * size, loud * (0.3f + 0.5f * size), DeepRate, ref noise);
            Play(into, at, deep[DeepSet + dice.Next(2)], 0.004f + 0.002f * (float)dice.NextDouble(), 0.018f + 0.017f * (float)dice.NextDouble(), loud * 0.3f, DeepRate, ref noise);
        }

        /// <summary>
        /// Builds a 17 s loop at 44100 Hz. Four random event streams overlap, all modulated by a
        /// density curve: chips at 100 per second, lumps at 12, sprays at 5 and cascades at 0.6.
        /// </summary>
        private static AudioClip RubbleClip()
        {
            if (_rubble != null) return _rubble;
            System.Random dice = new System.Random(68);
            uint noise = 2246822519u;
            int length = 749700;
            float[] raw = new float[length + 22050];
            float seconds = raw.Length / 44100f;
            float[] density = Drift(dice, seconds, 0.3f, 1.5f, 0.5f, 2.5f);
            float chipAt = Next(dice, 100f);
            while (chipAt < seconds)
            {
                float roll = (float)dice.NextDouble();
                Chip(raw, (int)(chipAt * 44100f), 0.1f + 0.4f * roll * roll, 1.8f, dice, ref noise);
                chipAt += Next(dice, 100f * density[(int)(chipAt * 100f)]);
            }
            float lumpAt = Next(dice, 12f);
            while (lumpAt < seconds)
            {
                float roll = (float)dice.NextDouble();
                Lump(raw, (int)(lumpAt * 44100f), 0.3f + 0.6f * roll, dice, ref noise);
                lumpAt += Next(dice, 12f * density[(int)(lumpAt * 100f)]);
            }
            float sprayAt = Next(dice, 5f);
            while (sprayAt < seconds)
            {
                float roll = (float)dice.NextDouble();
                Spray(raw, sprayAt, 0.2f + 0.6f * roll * roll, 3 + dice.Next(8), 0.01f + 0.05f * (float)dice.NextDouble(), dice, ref noise);
                sprayAt += Next(dice, 5f * density[(int)(sprayAt * 100f)]);
            }
            float cascadeAt = Next(dice, 0.6f);
            while (cascadeAt < seconds)
            {
                Cascade(raw, cascadeAt, 0.45f + 0.35f * (float)dice.NextDouble(), dice, ref noise);
                cascadeAt += Next(dice, 0.6f * density[(int)(cascadeAt * 100f)]);
            }
            float[] folded = Fold(raw, length);
            Ride(folded, Rate, 2.5f, 0, folded.Length);
            _rubble = Clip("FA_AvalancheGeroell", folded, Rate);
            return _rubble;
        }

        /// <summary>
        /// Builds a 2.5 s one-shot at 44100 Hz. Two blows each start a cascade, the second
        /// 0.25–0.55 s in, and then ever sparser, quieter chips follow until 2.3 s. Limiting covers
        /// only the first half second, and the last 0.1 s fades out.
        /// </summary>
        private static AudioClip ChunkClip(int which)
        {
            if (Chunks[which] != null) return Chunks[which];
            System.Random dice = new System.Random(89 + 13 * which);
            uint noise = (uint)(1013904223 + which * -1640531535);
            float[] raw = new float[110250];
            float size = 0.8f + 0.2f * (float)dice.NextDouble();
            Blow(raw, 441, 0.45f, dice, ref noise);
            Cascade(raw, 0.01f, size, dice, ref noise);
            float second = 0.25f + 0.3f * (float)dice.NextDouble();
            Blow(raw, (int)(second * 44100f), 0.25f, dice, ref noise);
            Cascade(raw, second, size * 0.6f, dice, ref noise);
            float at = 0.05f;
            while (at < 2.3f)
            {
                float roll = (float)dice.NextDouble();
                Chip(raw, (int)(at * 44100f), 0.3f * roll * roll, 1f - at / 2.4f, dice, ref noise);
                at += Next(dice, 60f * (1f - at / 2.4f) + 4f);
            }
            Ride(raw, Rate, 3f, 0, HalfRate);
            Taper(raw, 4410);
            Chunks[which] = Clip("FA_AvalancheBrocken" + which, raw, Rate);
            return Chunks[which];
        }

        /// <summary>
        /// Builds a 4.5 s one-shot. Three grains mark the onset, then eight splinters follow with
        /// widening gaps, each 20% quieter. Two thumps, a chip stream that swells and fades, and
        /// three cascades come next. Noise bands add a snap, a hiss and a low roll.
        /// </summary>
        private static AudioClip CrackClip()
        {
            if (_crackClip != null) return _crackClip;
            System.Random dice = new System.Random(31);
            uint noise = 362436069u;
            float[] raw = new float[198450];
            int start = 441;
            Grain(raw, start, 2600f, 0.0008f, 0.004f, 1.6f, ref noise);
            Grain(raw, start, 1100f, 0.001f, 0.012f, 1.3f, ref noise);
            Grain(raw, start, 420f, 0.002f, 0.03f, 1.2f, ref noise);
            float splinterAt = 0.01f;
            float splinterLoud = 1f;
            for (int i = 0; i < 8; i++)
            {
                splinterAt += (0.012f + 0.05f * (float)dice.NextDouble()) * (1f + 0.35f * i);
                Grain(raw, (int)(splinterAt * 44100f), 700f + 2300f * (float)dice.NextDouble(), 0.0008f, 0.004f + 0.01f * (float)dice.NextDouble(), splinterLoud, ref noise);
                splinterLoud *= 0.8f;
            }
            Thump(raw, start + 441, 85f, 0.025f, 0.35f, 1.2f, ref noise);
            Thump(raw, start + 11025, 70f, 0.04f, 0.45f, 0.7f, ref noise);
            float chipAt = 0.15f;
            while (chipAt < 4.3f)
            {
                float roll = (float)dice.NextDouble();
                float swell = Mathf.Clamp01((chipAt - 0.15f) / 1.2f) * Mathf.Clamp01((4.3f - chipAt) / 1.8f);
                Chip(raw, (int)(chipAt * 44100f), 0.15f + 0.55f * roll * roll, swell, dice, ref noise);
                if (dice.NextDouble() < 0.15) Lump(raw, (int)(chipAt * 44100f), swell, dice, ref noise);
                chipAt += Next(dice, 15f + 100f * Mathf.Clamp01((chipAt - 0.15f) / 1.5f));
            }
            Cascade(raw, 0.35f, 0.7f, dice, ref noise);
            Cascade(raw, 0.9f, 0.8f, dice, ref noise);
            Cascade(raw, 1.7f, 0.65f, dice, ref noise);
            float[] hissSwing = Drift(dice, 4.6f, 0.25f, 1f, 0.05f, 0.3f);
            float snapTop = Pole(120f, 44100f);
            float snapFloor = Pole(28f, 44100f);
            float hissPole = Pole(320f, 44100f);
            float rollTop = Pole(90f, 44100f);
            float rollFloor = Pole(35f, 44100f);
            float snapFade = Mathf.Exp(-1.7442875e-05f);
            float hissFade = Mathf.Exp(-1.2597631e-05f);
            float snapEnv = 1f, hissEnv = 1f;
            float s1 = 0f, s2 = 0f, s3 = 0f, h1 = 0f, h2 = 0f, brown = 0f, r1 = 0f, r2 = 0f;
            for (int i = 0; i < raw.Length; i++)
            {
                float time = i / 44100f;
                float white = White(ref noise);
                s1 += (white - s1) * snapTop;
                s2 += (s1 - s2) * snapTop;
                s3 += (s2 - s3) * snapFloor;
                h1 += (white - h1) * hissPole;
                h2 += (h1 - h2) * hissPole;
                brown = brown * 0.995f + white * 0.1f;
                r1 += (brown - r1) * rollTop;
                r2 += (r1 - r2) * rollFloor;
                float snap;
                // time² / 0.0144 reaches 1 at 0.12 s, after which the snap decays exponentially.
                if (time < 0.12f) snap = time * time / 0.0144f;
                else { snapEnv *= snapFade; snap = snapEnv; }
                float hiss;
                if (time < 0.3f) hiss = time / 0.3f;
                else { hissEnv *= hissFade; hiss = hissEnv; }
                raw[i] += (s2 - s3) * 9f * snap + h2 * 4f * hiss * hissSwing[(int)(time * 100f)]
                        + (r1 - r2) * 0.8f * Mathf.Clamp01((time - 0.2f) / 1.3f) * Mathf.Clamp01((4.4f - time) / 2.5f);
            }
            Ride(raw, Rate, 4f, 0, Rate);
            Taper(raw, 2205);
            _crackClip = Clip("FA_AvalancheCrack", raw, Rate);
            return _crackClip;
        }

        /// <summary>
        /// Builds a 21 s loop at 22050 Hz. White noise goes through two 150 Hz high-passes, then a
        /// swept lowpass whose cutoff follows swell, 1500 × 2^((swell − 0.5) × 2), so 1500 Hz at
        /// 0.5 and 3000 Hz at 1. A fixed 450 Hz lowpass is added on top.
        /// </summary>
        private static AudioClip PowderClip()
        {
            if (_powder != null) return _powder;
            System.Random dice = new System.Random(97);
            uint noise = 1103515245u;
            int length = 463050;
            float[] raw = new float[length + 11025];
            float seconds = raw.Length / 22050f + 0.1f;
            float[] swell = Drift(dice, seconds, 0.5f, 1f, 1.2f, 4f);
            float[] gust = Drift(dice, seconds, 0.7f, 1f, 4f, 9f);
            float highPass = Pole(150f, 22050f);
            float wide = Pole(450f, 22050f);
            float hp1 = 0f, hp2 = 0f, sweep1 = 0f, sweep2 = 0f, wide1 = 0f, wide2 = 0f;
            for (int block = 0; block * 220 < raw.Length; block++)
            {
                float loud = swell[block] * gust[block];
                float loudStep = (swell[block + 1] * gust[block + 1] - loud) / 220f;
                float sweep = Pole(1500f * Mathf.Pow(2f, (swell[block] - 0.5f) * 2f), 22050f);
                int end = Mathf.Min(raw.Length, (block + 1) * 220);
                for (int i = block * 220; i < end; i++)
                {
                    float white = White(ref noise);
                    hp1 += (white - hp1) * highPass;
                    // Subtracting the lowpassed signal from its input turns each stage into a
                    // high-pass.
                    float first = white - hp1;
                    hp2 += (first - hp2) * highPass;
                    float second = first - hp2;
                    sweep1 += (second - sweep1) * sweep;
                    sweep2 += (sweep1 - sweep2) * sweep;
                    wide1 += (second - wide1) * wide;
                    wide2 += (wide1 - wide2) * wide;
                    raw[i] = (sweep2 * 0.5f + wide2 * 1.4f) * loud;
                    loud += loudStep;
                }
            }
            float[] folded = Fold(raw, length);
            RideNoise(folded, HalfRate, 2.8f);
            _powder = Clip("FA_AvalanchePulver", folded, HalfRate);
            return _powder;
        }

        /// <summary>
        /// Builds a 19 s loop at 11025 Hz. Soft thumps arrive at about 0.45 per second, scaled by
        /// pace, and 40% repeat once at 0.55 of the level. A low brown-noise band between 50 and
        /// 110 Hz follows the same pace.
        /// </summary>
        private static AudioClip SettleClip()
        {
            if (_settle != null) return _settle;
            System.Random dice = new System.Random(73);
            uint noise = 2891336453u;
            int length = 209475;
            float[] raw = new float[length + 5512];
            float seconds = raw.Length / 11025f;
            float[] pace = Drift(dice, seconds, 0.5f, 1.5f, 1f, 4f);
            float[][] deep = Deep();
            float at = Next(dice, 0.45f);
            while (at < seconds)
            {
                float roll = (float)dice.NextDouble();
                float loud = 0.5f + 0.5f * roll;
                int start = (int)(at * 11025f);
                for (int left = dice.NextDouble() < 0.4 ? 2 : 1; left > 0; left--)
                {
                    Play(raw, start, deep[roll > 0.5f ? DeepPress : DeepDark], 0.02f + 0.02f * roll, 0.15f + 0.2f * roll, loud, DeepRate, ref noise);
                    Play(raw, start, deep[DeepPuff], 0.015f + 0.01f * (float)dice.NextDouble(), 0.05f + 0.04f * (float)dice.NextDouble(), loud * 0.25f, DeepRate, ref noise);
                    start += (int)(11025f * (0.15f + 0.25f * (float)dice.NextDouble()));
                    loud *= 0.55f;
                }
                at += Next(dice, 0.45f * pace[(int)(at * 100f)]);
            }
            float lowPole = Pole(110f, 11025f);
            float floorPole = Pole(50f, 11025f);
            float brown = 0f, low = 0f, floor = 0f;
            for (int i = 0; i < raw.Length; i++)
            {
                brown = brown * 0.92f + White(ref noise) * 0.1f;
                low += (brown - low) * lowPole;
                floor += (low - floor) * floorPole;
                raw[i] += (low - floor) * 0.6f * pace[i * 100 / DeepRate];
            }
            float[] folded = Fold(raw, length);
            Ride(folded, DeepRate, 2.7f, 0, folded.Length);
            _settle = Clip("FA_AvalancheSetzen", folded, DeepRate);
            return _settle;
        }

        /// <summary>
        /// Builds a 4 s one-shot. Grains and three jittered thumps lie near 0.6, 1.2 and 1.9 s. A
        /// low crack band starts at the onset with a 0.07 s smooth rise, then decays. A sliding
        /// hiss band swells from 0.3 to 1.8 s and fades out by 4 s.
        /// </summary>
        private static AudioClip SnowCrackClip()
        {
            if (_snowCrack != null) return _snowCrack;
            System.Random dice = new System.Random(41);
            uint noise = 521288629u;
            float[] raw = new float[176400];
            int start = 441;
            Grain(raw, start, 2400f, 0.001f, 0.005f, 1f, ref noise);
            Grain(raw, start, 1400f, 0.001f, 0.009f, 0.8f, ref noise);
            Grain(raw, start, 700f, 0.0015f, 0.016f, 0.6f, ref noise);
            Grain(raw, start + 793, 1800f + 1200f * (float)dice.NextDouble(), 0.001f, 0.004f, 0.4f, ref noise);
            Grain(raw, start + 1984, 1800f + 1200f * (float)dice.NextDouble(), 0.001f, 0.004f, 0.25f, ref noise);
            Grain(raw, start + 882, 250f, 0.04f, 0.15f, 0.5f, ref noise);
            foreach (float at in new[] { 0.6f, 1.2f, 1.9f })
                Thump(raw, (int)((at + 0.1f * (float)dice.NextDouble()) * 44100f), 80f, 0.025f, 0.2f, 0.35f, ref noise);
            float crackTop = Pole(70f, 44100f);
            float crackFloor = Pole(25f, 44100f);
            float hissLow = Pole(200f, 44100f);
            float hissTop = Pole(1800f, 44100f);
            float fade = Mathf.Exp(-5.0390525e-05f);
            float envelope = 1f;
            float c1 = 0f, c2 = 0f, c3 = 0f, l1 = 0f, l2 = 0f, h1 = 0f, h2 = 0f;
            int onset = start + 661;
            for (int i = 0; i < raw.Length; i++)
            {
                float time = (i - onset) / 44100f;
                float white = White(ref noise);
                c1 += (white - c1) * crackTop;
                c2 += (c1 - c2) * crackTop;
                c3 += (c2 - c3) * crackFloor;
                l1 += (white - l1) * hissLow;
                l2 += (l1 - l2) * hissLow;
                h1 += (white - l2 - h1) * hissTop;
                h2 += (h1 - h2) * hissTop;
                float crack;
                if (time < 0f) crack = 0f;
                else if (time < 0.07f) crack = Smooth(time / 0.07f);
                else { envelope *= fade; crack = envelope; }
                // Zero until 0.3 s, smooth rise until 1.8 s, then a linear fall reaching 0 at 4 s.
                float slide = time < 0.3f ? 0f : time < 1.8f ? Smooth((time - 0.3f) / 1.5f) : Mathf.Clamp01((4f - time) / 2.2f);
                raw[i] += (c2 - c3) * 12f * crack + h2 * 0.5f * slide;
            }
            Ride(raw, Rate, 4f, 0, Rate);
            Taper(raw, 2205);
            _snowCrack = Clip("FA_AvalancheSnowCrack", raw, Rate);
            return _snowCrack;
        }

        /// <summary>
        /// A short low thump with a grain layered at the same moment, with random pitch and length.
        /// </summary>
        internal static void Blow(float[] into, int at, float loud, System.Random dice, ref uint noise)
        {
            Thump(into, at, 90f + 90f * (float)dice.NextDouble(), 0.005f + 0.004f * (float)dice.NextDouble(), 0.06f + 0.1f * (float)dice.NextDouble(), loud, ref noise);
            Grain(into, at, 160f + 160f * (float)dice.NextDouble(), 0.004f + 0.002f * (float)dice.NextDouble(), 0.015f + 0.02f * (float)dice.NextDouble(), loud * 0.8f, ref noise);
        }

        /// <summary>
        /// Lays down 3–8 sprays. Gaps grow by 1.15–1.55 each time, size shrinks to 0.62–0.87 of
        /// itself, and chip count roughly halves but never falls below 1. The first count is 6 + 10
        /// × size, for example 14 at size 0.8.
        /// </summary>
        internal static void Cascade(float[] into, float at, float size, System.Random dice, ref uint noise)
        {
            float gap = 0.04f + 0.08f * (float)dice.NextDouble();
            int count = 6 + (int)(10f * size);
            int bursts = 3 + dice.Next(6);
            for (int i = 0; i < bursts; i++)
            {
                Spray(into, at, size, count, 0.015f + 0.04f * (float)dice.NextDouble(), dice, ref noise);
                at += gap * (0.6f + 0.8f * (float)dice.NextDouble());
                gap *= 1.15f + 0.4f * (float)dice.NextDouble();
                size *= 0.62f + 0.25f * (float)dice.NextDouble();
                count = Mathf.Max(1, (int)(count * (0.5f + 0.25f * (float)dice.NextDouble())));
            }
        }

        /// <summary>
        /// The first chip sits exactly at the start at full level, and the others spread up to
        /// spread seconds later. Squaring the roll packs them toward the start. Sizes above 0.45
        /// add a lump within 220 samples.
        /// </summary>
        internal static void Spray(float[] into, float at, float size, int count, float spread, System.Random dice, ref uint noise)
        {
            int start = (int)(at * 44100f);
            Chip(into, start, size, 1f, dice, ref noise);
            for (int i = 1; i < count; i++)
            {
                float roll = (float)dice.NextDouble();
                Chip(into, start + (int)(roll * roll * spread * 44100f), size * (0.25f + 0.75f * (float)dice.NextDouble()), 0.75f, dice, ref noise);
            }
            if (size > 0.45f) Lump(into, start + dice.Next(220), size * 1.1f, dice, ref noise);
        }

        /// <summary>
        /// Pitch falls from 450 Hz down to 450 × 0.29 ≈ 130 Hz as the random value grows.
        /// </summary>
        internal static void Lump(float[] into, int at, float loud, System.Random dice, ref uint noise)
        {
            float hz = 450f * Mathf.Pow(0.29f, (float)dice.NextDouble());
            float rise = 0.003f + 0.003f * (float)dice.NextDouble();
            float decay = 0.01f + 0.018f * (float)dice.NextDouble();
            Grain(into, at, hz, rise, decay, loud, ref noise);
        }

        /// <summary>
        /// Larger chips sound lower and ring longer: pitch 2600 × 0.1^p runs from 2600 to 260 Hz,
        /// and decay 0.003 × 8.3^r runs from 3 ms to about 25 ms. Above 1300 Hz loudness is scaled
        /// by √(1300/hz), so 2600 Hz plays at about 0.71.
        /// </summary>
        internal static void Chip(float[] into, int at, float size, float level, System.Random dice, ref uint noise)
        {
            float pitch = Mathf.Clamp01(0.65f * size + 0.35f * (float)dice.NextDouble());
            float hz = 2600f * Mathf.Pow(0.1f, pitch);
            float ring = Mathf.Clamp01(0.75f * size + 0.25f * (float)dice.NextDouble());
            float decay = 0.003f * Mathf.Pow(8.3f, ring);
            float rise = 0.0006f + 0.003f * size + 0.0006f * (float)dice.NextDouble();
            float loud = level * (0.25f + 0.75f * size) * (0.6f + 0.4f * (float)dice.NextDouble());
            Grain(into, at, hz, rise, decay, hz > 1300f ? loud * Mathf.Sqrt(1300f / hz) : loud, ref noise);
        }

        /// <summary>
        /// Turns a frequency into a fractional band index, log base 1.2599 of hz / 90. It rounds up
        /// at random with a chance equal to the fraction, spreading energy between neighboring
        /// tables. For example, 1000 Hz gives about 10.4, so band 11 about 40% of the time. The
        /// index is clamped to 0–15.
        /// </summary>
        internal static void Grain(float[] into, int at, float hz, float rise, float decay, float loud, ref uint noise)
        {
            float band = Mathf.Log(hz / BankLowest) / Mathf.Log(BankStep);
            int index = (int)band;
            noise ^= noise << 13;
            noise ^= noise >> 17;
            noise ^= noise << 5;
            // The top 24 bits times 2⁻²⁴ give a uniform value in [0, 1).
            if ((noise >> 8) * 5.9604645e-08f < band - index) index++;
            index = index < 0 ? 0 : index >= BankBands ? BankBands - 1 : index;
            Play(into, at, Bank()[index], rise, decay, loud * 0.15f, Rate, ref noise);
        }

        /// <summary>
        /// Uses the two extra low tables at the end of the bank: the 100 Hz one below 130 Hz,
        /// otherwise the 170 Hz one.
        /// </summary>
        internal static void Thump(float[] into, int at, float hz, float rise, float decay, float loud, ref uint noise)
        {
            Play(into, at, Bank()[hz < 130f ? BankBands : BankBands + 1], rise, decay, loud * 0.6f, Rate, ref noise);
        }

        /// <summary>
        /// Adds a burst of table noise into the buffer, reading from a random start and wrapping
        /// with the mask. Table length must be a power of two. The burst has a smoothstep rise over
        /// rise × rate samples, then an exponential decay cut off after four time constants, about
        /// 1.8% of the peak. Everything is clipped to the buffer end, so a start past it adds
        /// nothing.
        /// </summary>
        internal static void Play(float[] into, int at, float[] table, float rise, float decay, float loud, int rate, ref uint noise)
        {
            noise ^= noise << 13;
            noise ^= noise >> 17;
            noise ^= noise << 5;
            int mask = table.Length - 1;
            int read = (int)noise & mask;
            int riseLength = Mathf.Max(1, (int)(rise * rate));
            int peak = Mathf.Min(into.Length, at + riseLength);
            int end = Mathf.Min(into.Length, peak + (int)(decay * rate * 4f));
            float step = 1f / riseLength;
            // Per-sample decay factor. After decay × rate samples the level has fallen to 1/e.
            float fall = Mathf.Exp(-1f / (decay * rate));
            float ramp = 0f;
            for (int i = at; i < peak; i++)
            {
                ramp += step;
                into[i] += table[read] * loud * ramp * ramp * (3f - 2f * ramp);
                read = (read + 1) & mask;
            }
            float level = loud;
            for (int i = peak; i < end; i++)
            {
                level *= fall;
                into[i] += table[read] * level;
                read = (read + 1) & mask;
            }
        }

        private static float Smooth(float u)
        {
            return u * u * (3f - 2f * u);
        }

        /// <summary>
        /// Eighteen tables from a fixed seed, so every build is identical. Bands 0–15 are 8192
        /// samples of band-passed noise. The last two are 32768 samples filtered by Steep at 100
        /// and 170 Hz tops over a 40 Hz floor. Each table is normalized to an RMS of 1.
        /// </summary>
        internal static float[][] Bank()
        {
            if (_bank != null) return _bank;
            float[][] bank = new float[BankBands + 2][];
            uint noise = 2891336453u;
            for (int band = 0; band < bank.Length; band++)
            {
                float[] table = new float[band < BankBands ? BankLength : 32768];
                for (int i = 0; i < table.Length; i++) table[i] = White(ref noise);
                if (band < BankBands) Lap(table, 2, BankLowest * Mathf.Pow(BankStep, band), 1f, Rate);
                else Steep(table, band == BankBands ? 100f : 170f, 40f, Rate);
                bank[band] = Level(table);
            }
            _bank = bank;
            return bank;
        }

        /// <summary>
        /// Seven 16384-sample tables at 11025 Hz. The first four are Steep bands with matching top
        /// and floor values. The last three are band-passes at 220, 330 and 350 Hz, and the puff
        /// uses a wider Q of 0.7.
        /// </summary>
        internal static float[][] Deep()
        {
            if (_deep != null) return _deep;
            float[] tops = { 100f, 140f, 190f, 90f, 220f, 330f, 350f };
            float[] floors = { 50f, 60f, 70f, 50f };
            float[][] deep = new float[tops.Length][];
            uint noise = 2654435769u;
            for (int kind = 0; kind < deep.Length; kind++)
            {
                float[] table = new float[DeepLength];
                for (int i = 0; i < table.Length; i++) table[i] = White(ref noise);
                if (kind < floors.Length) Steep(table, tops[kind], floors[kind], DeepRate);
                else Lap(table, 2, tops[kind], kind == DeepPuff ? 0.7f : 1f, DeepRate);
                deep[kind] = Level(table);
            }
            _deep = deep;
            return deep;
        }

        /// <summary>
        /// Two lowpass stages with Q 0.5412 and 1.3066 form a fourth-order Butterworth lowpass at
        /// top, and a second-order high-pass removes content below floor.
        /// </summary>
        internal static void Steep(float[] table, float top, float floor, int rate)
        {
            Lap(table, 0, top, 0.5412f, rate);
            Lap(table, 0, top, 1.3066f, rate);
            Lap(table, 1, floor, 0.7071f, rate);
        }

        /// <summary>
        /// Filters the table in place with a standard biquad: kind 0 is lowpass, 1 is high-pass, 2
        /// is band-pass. It runs over the table twice and writes only in the second pass, so the
        /// filter state has settled and the table still loops without a click.
        /// </summary>
        internal static void Lap(float[] table, int kind, float hz, float q, int rate)
        {
            float omega = Mathf.PI * 2f * hz / rate;
            float alpha = Mathf.Sin(omega) / (2f * q);
            float cos = Mathf.Cos(omega);
            float a0 = 1f + alpha;
            float b0 = kind == 1 ? (1f + cos) / 2f : kind == 0 ? (1f - cos) / 2f : alpha;
            float b1 = kind == 1 ? -(1f + cos) : kind == 0 ? 1f - cos : 0f;
            float b2 = kind == 2 ? -alpha : b0;
            b0 /= a0;
            b1 /= a0;
            b2 /= a0;
            float a1 = -2f * cos / a0;
            float a2 = (1f - alpha) / a0;
            int mask = table.Length - 1;
            float x1 = 0f, x2 = 0f, y1 = 0f, y2 = 0f;
            for (int i = 0; i < 2 * table.Length; i++)
            {
                float x = table[i & mask];
                float y = b0 * x + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
                x2 = x1;
                x1 = x;
                y2 = y1;
                y1 = y;
                if (i > mask) table[i & mask] = y;
            }
        }

        /// <summary>
        /// Scales to unit RMS. The 1e-12 term keeps an all-zero table from dividing by zero.
        /// </summary>
        internal static float[] Level(float[] table)
        {
            double energy = 0d;
            for (int i = 0; i < table.Length; i++) energy += table[i] * table[i];
            float gain = 1f / (float)Math.Sqrt(energy / table.Length + 1e-12);
            for (int i = 0; i < table.Length; i++) table[i] *= gain;
            return table;
        }

        /// <summary>
        /// Coefficient of a one-pole smoother with the given corner frequency. For example, 65 Hz
        /// at 11025 Hz gives about 0.036.
        /// </summary>
        internal static float Pole(float hz, float rate)
        {
            return 1f - Mathf.Exp(-Mathf.PI * 2f * hz / rate);
        }

        internal static float White(ref uint state)
        {
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            return (int)state * 4.656613e-10f;
        }

        /// <summary>
        /// Waiting time of a random process with the given rate, mean 1 / perSecond. The 0.9999
        /// factor keeps the log argument above zero, and rates are floored at 0.01.
        /// </summary>
        internal static float Next(System.Random dice, float perSecond)
        {
            return -Mathf.Log(1f - (float)dice.NextDouble() * 0.9999f) / Mathf.Max(0.01f, perSecond);
        }

        /// <summary>
        /// Makes a control curve with 100 points per second. It glides by raised cosine between
        /// random targets in [low, high], each glide lasting least to most seconds. Two extra
        /// points let block loops read one point ahead.
        /// </summary>
        internal static float[] Drift(System.Random dice, float seconds, float low, float high, float least, float most)
        {
            float[] curve = new float[(int)(seconds * 100f) + 2];
            float from = low + (high - low) * (float)dice.NextDouble();
            float to = from;
            int span = 1;
            int left = 0;
            for (int i = 0; i < curve.Length; i++)
            {
                if (left <= 0)
                {
                    from = to;
                    to = low + (high - low) * (float)dice.NextDouble();
                    span = left = Mathf.Max(1, (int)(100f * (least + (most - least) * (float)dice.NextDouble())));
                }
                float progress = 1f - (float)left / span;
                curve[i] = from + (to - from) * (0.5f - 0.5f * Mathf.Cos(Mathf.PI * progress));
                left--;
            }
            return curve;
        }

        /// <summary>
        /// Peak limiter over blocks of rate / 400 samples, 110 at 44100 Hz. The ceiling is crest
        /// times the RMS of the from–to range, and any block whose peak exceeds it is turned down.
        /// A second pass recomputes the RMS with those gains, since lowering peaks lowers it. Ease
        /// smooths the gains before they are applied.
        /// </summary>
        internal static void Ride(float[] raw, int rate, float crest, int from, int to)
        {
            int block = rate / 400;
            int blocks = raw.Length / block + 1;
            float[] peak = new float[blocks];
            float[] energy = new float[blocks];
            Scan(raw, block, peak, energy);
            float[] gain = new float[blocks + 1];
            for (int i = 0; i <= blocks; i++) gain[i] = 1f;
            int first = from / block;
            int last = Mathf.Min(blocks, (to + block - 1) / block);
            for (int pass = 0; pass < 2; pass++)
            {
                double sum = 0d;
                for (int i = first; i < last; i++) sum += energy[i] * gain[i] * gain[i];
                float ceiling = crest * (float)Math.Sqrt(sum / ((last - first) * block));
                for (int i = 0; i < blocks; i++)
                    if (peak[i] * gain[i] > ceiling) gain[i] = ceiling / peak[i];
                Ease(gain, block, rate);
            }
            Apply(raw, block, gain);
        }

        /// <summary>
        /// Like Ride but with a local ceiling: the RMS comes from 50 blocks on each side, so loud
        /// and quiet stretches are limited against their own level.
        /// </summary>
        private static void RideNoise(float[] raw, int rate, float crest)
        {
            int block = rate / 400;
            int blocks = raw.Length / block + 1;
            float[] peak = new float[blocks];
            float[] energy = new float[blocks];
            Scan(raw, block, peak, energy);
            double[] sums = new double[blocks + 1];
            for (int i = 0; i < blocks; i++) sums[i + 1] = sums[i] + energy[i];
            float[] gain = new float[blocks + 1];
            gain[blocks] = 1f;
            for (int i = 0; i < blocks; i++)
            {
                int low = Mathf.Max(0, i - 50);
                int high = Mathf.Min(blocks, i + 51);
                float ceiling = crest * (float)Math.Sqrt((sums[high] - sums[low]) / ((high - low) * block));
                gain[i] = peak[i] > ceiling ? ceiling / peak[i] : 1f;
            }
            Ease(gain, block, rate);
            Apply(raw, block, gain);
        }

        private static void Scan(float[] raw, int block, float[] peak, float[] energy)
        {
            for (int b = 0; b < peak.Length; b++)
            {
                float top = 0f;
                float sum = 0f;
                int end = Mathf.Min(raw.Length, (b + 1) * block);
                for (int i = b * block; i < end; i++)
                {
                    float sample = raw[i];
                    sum += sample * sample;
                    if (sample > top) top = sample;
                    else if (-sample > top) top = -sample;
                }
                peak[b] = top;
                energy[b] = sum;
            }
        }

        /// <summary>
        /// The forward pass lets gain recover toward 1 with a 0.1 s time constant, about 0.025 per
        /// block at 110 samples and 44100 Hz. The backward pass pulls gain down ahead of a dip by
        /// 40% per block. The last entry is pinned to 1.
        /// </summary>
        private static void Ease(float[] gain, int block, int rate)
        {
            int last = gain.Length - 1;
            gain[last] = 1f;
            float recover = 1f - Mathf.Exp(-block / (0.1f * rate));
            for (int i = 1; i <= last; i++)
                gain[i] = Mathf.Min(gain[i], gain[i - 1] + (1f - gain[i - 1]) * recover);
            for (int i = last - 1; i >= 0; i--)
                gain[i] = Mathf.Min(gain[i], gain[i + 1] + (1f - gain[i + 1]) * 0.4f);
        }

        /// <summary>
        /// Ramps linearly within each block from the previous level to the smaller of this gain and
        /// the next. Blocks that start and end at unity are left untouched.
        /// </summary>
        private static void Apply(float[] raw, int block, float[] gain)
        {
            int last = gain.Length - 1;
            float from = gain[0];
            for (int b = 0; b < last; b++)
            {
                float to = Mathf.Min(gain[b], gain[b + 1]);
                if (from < 1f || to < 1f)
                {
                    int start = b * block;
                    int end = Mathf.Min(raw.Length, start + block);
                    float step = (to - from) / block;
                    float level = from;
                    for (int i = start; i < end; i++)
                    {
                        level += step;
                        raw[i] *= level;
                    }
                }
                from = to;
            }
        }

        /// <summary>
        /// Crossfades the extra tail of raw onto the start of the loop with an equal-power sine and
        /// cosine pair, so the end of the loop leads straight into its start. A rotation recurrence
        /// steps the pair without per-sample trigonometry. Raw must be longer than length.
        /// </summary>
        private static float[] Fold(float[] raw, int length)
        {
            int overlap = raw.Length - length;
            float[] folded = new float[length];
            float step = Mathf.PI / 2f / overlap;
            float cos = Mathf.Cos(step);
            float sin = Mathf.Sin(step);
            float rise = 0f;
            float fall = 1f;
            for (int i = 0; i < overlap; i++)
            {
                // The rise fades the loop start in while the fall fades the tail out; their
                // squares always sum to 1.
                folded[i] = raw[i] * rise + raw[length + i] * fall;
                float next = rise * cos + fall * sin;
                fall = fall * cos - rise * sin;
                rise = next;
            }
            Array.Copy(raw, overlap, folded, overlap, length - overlap);
            return folded;
        }

        /// <summary>
        /// Fades the last fade samples linearly to zero, for example 2205 samples, 50 ms at 44100
        /// Hz.
        /// </summary>
        internal static void Taper(float[] raw, int fade)
        {
            for (int i = 0; i < fade; i++)
                raw[raw.Length - 1 - i] *= (float)i / fade;
        }

        /// <summary>
        /// Normalizes the peak to 0.9 and makes a mono, non-streamed clip. A peak floor of 0.0001
        /// keeps silence from dividing by zero.
        /// </summary>
        internal static AudioClip Clip(string name, float[] data, int rate)
        {
            float peak = 0.0001f;
            for (int i = 0; i < data.Length; i++)
            {
                float sample = data[i];
                if (sample > peak) peak = sample;
                else if (-sample > peak) peak = -sample;
            }
            float gain = 0.9f / peak;
            for (int i = 0; i < data.Length; i++) data[i] *= gain;
            AudioClip clip = AudioClip.Create(name, data.Length, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// Creates one looping 3D voice and records its parameters. A flat custom rolloff leaves
        /// loudness entirely to the falloff computed in Sound. A random start within the first 90%
        /// keeps layers that share a clip out of phase.
        /// </summary>
        private void Add(AudioClip clip, float loud, float near, float half, float power, float low, float high, float pitch, bool rolling = false)
        {
            if (clip == null) return;
            GameObject host = new GameObject("FA_AvalancheVoice");
            host.transform.SetParent(transform, false);
            AudioSource voice = host.AddComponent<AudioSource>();
            voice.clip = clip;
            voice.loop = true;
            voice.volume = 0f;
            voice.spatialBlend = 1f;
            voice.spread = 90f;
            voice.rolloffMode = AudioRolloffMode.Custom;
            voice.SetCustomCurve(AudioSourceCurveType.CustomRolloff, AnimationCurve.Constant(0f, 1f, 1f));
            voice.maxDistance = HearFar;
            voice.dopplerLevel = 0f;
            voice.playOnAwake = false;
            voice.outputAudioMixerGroup = FinalAscentLarder.Bus();
            AudioLowPassFilter muffle = host.AddComponent<AudioLowPassFilter>();
            muffle.cutoffFrequency = low;
            voice.pitch = pitch;
            voice.time = UnityEngine.Random.Range(0f, clip.length * 0.9f);
            voice.Play();
            _layers.Add(new Layer { Voice = voice, Muffle = muffle, Loud = loud, Near = near, Half = half, Power = power, Low = low, High = high, Rolling = rolling });
        }

        /// <summary>
        /// A non-spatial one-shot for the hit itself, on a source built on first use.
        /// </summary>
        private void Shot(string clipName, float pitch, float loud)
        {
            if (FinalAscentWeatherApi.Muted(Key)) return;
            AudioClip clip = FinalAscentLarder.Sound(clipName);
            if (clip == null) return;
            if (_near == null)
            {
                GameObject host = new GameObject("FA_AvalancheHit");
                host.transform.SetParent(transform, false);
                _near = host.AddComponent<AudioSource>();
                _near.spatialBlend = 0f;
                _near.playOnAwake = false;
                _near.outputAudioMixerGroup = FinalAscentLarder.Bus();
            }
            _near.pitch = pitch;
            _near.PlayOneShot(clip, loud);
        }

        /// <summary>
        /// Returns the first keyboard binding of the Jump action, or the space key path when there
        /// is none.
        /// </summary>
        private static string JumpKeyPath()
        {
            InputAction jump = InputSystem.actions?.FindAction("Jump");
            if (jump != null)
                foreach (InputBinding binding in jump.bindings)
                {
                    string path = binding.effectivePath;
                    if (!string.IsNullOrEmpty(path) && path.Contains("<Keyboard>")) return path;
                }
            return "<Keyboard>/space";
        }

        /// <summary>
        /// Builds the prompt once under the HUD canvas, copying the interact prompt's font when
        /// there is one. It tries to show the key as a sprite tag and keeps "[Space]" if that
        /// fails. The text is set only at creation, and later calls just show or hide it.
        /// </summary>
        private void Prompt(bool show)
        {
            if (!show)
            {
                if (_hud != null && _hud.activeSelf) _hud.SetActive(false);
                return;
            }
            GUIManager gui = GUIManager.instance;
            if (_hud == null)
            {
                if (gui == null || gui.hudCanvas == null) return;
                _hud = FinalAscentUiKit.Node("FA_AvalanchePrompt", gui.hudCanvas.transform);
                TextMeshProUGUI text = _hud.AddComponent<TextMeshProUGUI>();
                TextMeshProUGUI model = gui.interactPromptText;
                if (model != null)
                {
                    text.font = model.font;
                    text.fontSharedMaterial = model.fontSharedMaterial;
                }
                else if (FinalAscentUiKit.Font != null)
                {
                    text.font = FinalAscentUiKit.Font;
                    text.fontSharedMaterial = FinalAscentUiKit.FontMaterial;
                }
                string key = "[Space]";
                try
                {
                    InputSpriteData sprites = SingletonAsset<InputSpriteData>.Instance;
                    if (sprites != null && sprites.keyboardSprites != null)
                    {
                        text.spriteAsset = sprites.keyboardSprites;
                        string tag = sprites.GetSpriteTagFromInputPathKeyboard(JumpKeyPath());
                        if (!string.IsNullOrEmpty(tag)) key = tag;
                    }
                }
                catch (Exception)
                {
                }
                text.text = key + " " + FinalAscentText.Get("avalanche.free");
                text.fontSize = 26f;
                text.alignment = TextAlignmentOptions.Center;
                text.raycastTarget = false;
                text.color = FinalAscentUiKit.Chalk;
                RectTransform rect = FinalAscentUiKit.Rect(_hud);
                rect.anchorMin = new Vector2(0.5f, 0f);
                rect.anchorMax = new Vector2(0.5f, 0f);
                rect.pivot = new Vector2(0.5f, 0f);
                rect.sizeDelta = new Vector2(520f, 34f);
                rect.anchoredPosition = new Vector2(0f, 54f);
            }
            if (!_hud.activeSelf) _hud.SetActive(true);
        }

        /// <summary>
        /// Prefers the main camera component and falls back to Camera.main. It returns null when
        /// neither exists, and callers then use other positions.
        /// </summary>
        private static Camera Eye()
        {
            Camera camera = MainCamera.instance != null ? MainCamera.instance.GetComponent<Camera>() : null;
            return camera != null ? camera : Camera.main;
        }
    }
}
