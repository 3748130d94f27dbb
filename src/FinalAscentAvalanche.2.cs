using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

namespace TrueFinalAscent
{
    /// <summary>
    /// The avalanche weather: a mass announces itself with dust and rumble, then slides down the slope once per run
    /// (again and again in permanent mode). A character the mass reaches is flung along with it. A snow mass buries
    /// the character under cold that has to be pressed off with the jump key or cleared by a helper; under
    /// "Nightmare" the character freezes instead. A dust mass blinds and slows for a while; under "Nightmare" the
    /// impact at the end of the flight kills. All sounds of the mass are synthesised here from filtered noise tables.
    /// </summary>
    internal sealed class FinalAscentAvalanche : MonoBehaviour
    {
        /// <summary>
        /// Identifier passed to the weather API, the permanent-mode check and the option lookups,
        /// so the levels, options, ownership and running time read here are this weather's.
        /// </summary>
        internal const string Key = "avalanche";
        // Per-player "buried" flag in the player's custom properties (read by Buried).
        internal const string PlayerKey = "APOAV";
        private const string Tag = "[FinalAscent]";

        /// <summary>
        /// Distance along world +Z from the target campfire to the point where Launch starts the
        /// mass.
        /// </summary>
        private const float AboveFire = 30f;

        // Room property with the host's source of the current mass.
        internal const string SourceKey = "APOAVS";
        /// <summary>
        /// Seconds a non-host client waits for the host's source before Launch falls back to
        /// computing its own with Around.
        /// </summary>
        private const float SourceWait = 4f;

        /// <summary>
        /// At the airport a downward ray hit is accepted only within this height of the characters'
        /// average centre, so only ground at about their own level is used.
        /// </summary>
        private const float AirportLevel = 8f;
        /// <summary>
        /// Forward offset used when no ray ahead of the characters finds usable ground.
        /// </summary>
        private const float NearAhead = 5f;
        /// <summary>
        /// Seconds after a mass's launch time when the rumble, shaking and sound begin.
        /// </summary>
        private const float RumbleAt = 1f;
        /// <summary>
        /// Seconds after launch when the flow clock starts and cells begin to move; with RumbleAt
        /// this gives an eight-second warning.
        /// </summary>
        private const float ReleaseAt = 9f;
        /// <summary>
        /// Bounds in seconds of the seeded pause LaunchAt inserts after one mass's full run before
        /// the next mass in permanent mode.
        /// </summary>
        private const float PermaMin = 90f;
        private const float PermaMax = 300f;

        /// <summary>
        /// State of one mass from launch until its flow has run out; Launch replaces it wholesale,
        /// and Update, FixedUpdate and Paint all read the same instance.
        /// </summary>
        private sealed class Slide
        {
            /// <summary>
            /// Both times are on Time.time; Clock measures the flow clock from ReleaseAt, so cells
            /// start moving only once Time.time passes it.
            /// </summary>
            internal float RumbleAt;
            internal float ReleaseAt;
            /// <summary>
            /// True when the launch moment lies more than half a second before the first launch
            /// attempt, as for a late joiner; such a mass keeps its release time instead of waiting
            /// for the flow to be built.
            /// </summary>
            internal bool Late;
            internal FinalAscentAvalancheFlow Flow;
            internal bool Snowy;
            internal Place Place;
            /// <summary>
            /// The launch salt, passed on to the look when it begins.
            /// </summary>
            internal uint Salt;
            /// <summary>
            /// Cells that have started moving and not yet passed their tail time; Track adds them
            /// in arrival order and drops them with a swap-remove.
            /// </summary>
            internal readonly List<int> Active = new List<int>();
            /// <summary>
            /// Index into the flow's Order of the next cell not yet added to Active.
            /// </summary>
            internal int Next;
            /// <summary>
            /// Position the sounds come from: the source before release, afterwards the active cell
            /// nearest the listener.
            /// </summary>
            internal Vector3 Front;
            /// <summary>
            /// Set once the mass came within ShakeReach and then drew ShakePassed further away than
            /// its closest approach; from then on the release shake floor is dropped.
            /// </summary>
            internal bool Passed;
            /// <summary>
            /// One-shot flags: Released is set on the first tracked frame after release, Cracked
            /// once the crack sound has played, Jolted once the release jolt has shaken the camera.
            /// </summary>
            internal bool Released;
            internal bool Cracked;
            internal bool Jolted;
            /// <summary>
            /// Distance from the listener to Front, float.MaxValue when nothing is moving; Closest
            /// keeps its smallest value so far.
            /// </summary>
            internal float Gap = float.MaxValue;
            internal float Closest = float.MaxValue;
            /// <summary>
            /// Set when the flow clock passes the flow's last time; Update then stops advancing
            /// this mass and lets Perma look for the next one.
            /// </summary>
            internal bool Done;
        }

        /// <summary>
        /// Order 1000 makes this LateUpdate run after scripts with the default order, so Paint
        /// draws after the frame's ordinary LateUpdate calls.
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
        /// One looping voice of the mass with its own loudness, distance falloff and muffling
        /// range, all applied by Sound each frame.
        /// </summary>
        private sealed class Layer
        {
            internal AudioSource Voice;
            internal AudioLowPassFilter Muffle;
            internal float Loud;
            /// <summary>
            /// Falloff is 1 within Near, 0.5 at Near plus Half, and drops off more sharply past
            /// that the larger Power is.
            /// </summary>
            internal float Near;
            internal float Half;
            internal float Power;
            /// <summary>
            /// Low-pass cutoff in Hz when the listener is MuffleFar or more away, rising to High at
            /// HearNear.
            /// </summary>
            internal float Low;
            internal float High;
            /// <summary>
            /// Rolling voices stay silent until the release, then fade in with _rolling.
            /// </summary>
            internal bool Rolling;
        }

        /// <summary>
        /// Output sample rates; DeepRate clips hold a quarter as many samples per second as Rate
        /// ones.
        /// </summary>
        internal const int Rate = 44100;
        internal const int HalfRate = Rate / 2;
        internal const int DeepRate = Rate / 4;
        private const int ChunkCount = 4;
        /// <summary>
        /// Sixteen bands, the first at 90 Hz and each 1.2599 times the last, so band 15 sits near
        /// 90 × 32 ≈ 2880 Hz.
        /// </summary>
        internal const int BankBands = 16;
        private const float BankLowest = 90f;
        private const float BankStep = 1.2599f;
        /// <summary>
        /// Table lengths must be powers of two, because Lap and Play wrap their read position with
        /// length minus one as a mask.
        /// </summary>
        private const int BankLength = 8192;
        internal const int DeepLength = 16384;
        /// <summary>
        /// Indices into the Deep tables: 0 to 3 are steep low-pass tables, 4 to 6 band-pass ones;
        /// DeepSet and DeepSet + 1 form a pair picked at random.
        /// </summary>
        internal const int DeepDark = 0;
        internal const int DeepMid = 1;
        internal const int DeepLight = 2;
        internal const int DeepPress = 3;
        internal const int DeepSet = 4;
        internal const int DeepPuff = 6;

        /// <summary>
        /// Each built once on first request and kept for the session; every clip method returns its
        /// cached clip when present.
        /// </summary>
        private static AudioClip _rumble, _roar, _impact, _rubble, _crackClip, _powder, _settle, _snowCrack;
        /// <summary>
        /// Noise tables used while building clips; Release drops them, and Bank or Deep rebuild
        /// them from their fixed seeds if a clip is built later.
        /// </summary>
        private static float[][] _bank;
        private static float[][] _deep;

        /// <summary>
        /// Throw on impact: horizontal speed along the flow direction and upward speed, held for
        /// ThrowFor seconds at blend rate ThrowCatch; a full hit at Extreme level gives 24
        /// horizontal and 7.5 upward.
        /// </summary>
        private const float ThrowAway = 16f;
        private const float ThrowLift = 5f;
        private const float ThrowFor = 0.7f;
        private const float ThrowCatch = 7f;
        /// <summary>
        /// Seconds of dust blindness for a full hit, and the amount taken off the movement modifier
        /// while it lasts.
        /// </summary>
        private const float DustFor = 19f;
        private const float DustSlow = 0.5f;
        /// <summary>
        /// Stumbling in dust: speed of each push, how long it lasts, and the random gap between new
        /// directions.
        /// </summary>
        private const float WobbleSpeed = 3.6f;
        private const float WobbleFor = 0.45f;
        private const float WobbleLeast = 0.4f;
        private const float WobbleMost = 0.9f;
        private const float DustInjury = 0.15f;
        /// <summary>
        /// Multiplier on the throw velocity at Extreme level or above.
        /// </summary>
        private const float ExtremeFling = 1.5f;
        /// <summary>
        /// Multiplier on dust length at the Impossible level.
        /// </summary>
        private const float ImpossibleDust = 2f;
        /// <summary>
        /// While held, a new fall of HoldFall seconds is issued every HoldEvery seconds, so the
        /// falls overlap and never run out in between.
        /// </summary>
        private const float HoldEvery = 0.5f;
        private const float HoldFall = 1.5f;
        /// <summary>
        /// Seconds the character must stay out of the mass before holding ends.
        /// </summary>
        private const float AfterOut = 3f;
        private const float SnowInjury = 0.15f;
        /// <summary>
        /// Default cold for a snow hit by level, before the share for partial cover; the "cold"
        /// option can replace it.
        /// </summary>
        private const float SnowCold = 0.3f;
        private const float SnowColdExtreme = 0.4f;
        private const float SnowColdImpossible = 0.6f;
        /// <summary>
        /// Seconds a buried character may stay passed out before being freed.
        /// </summary>
        private const float FaintFree = 10f;
        /// <summary>
        /// Cold removed per accepted key press, and the least time between two accepted presses.
        /// </summary>
        private const float PressCold = 0.05f;
        private const float PressEvery = 1f;
        /// <summary>
        /// Longest wait after the throw for a snow-hit character to come to rest before the cold is
        /// applied anyway.
        /// </summary>
        private const float SettleMost = 4f;
        /// <summary>
        /// Length of the fall issued when a character is frozen.
        /// </summary>
        private const float IceFall = 6f;
        /// <summary>
        /// Blend rate that holds a buried body in place; much stronger than ThrowCatch.
        /// </summary>
        private const float HoldCatch = 45f;
        /// <summary>
        /// Length of the upward rays Cover casts; WallReach is the length of its forward rays.
        /// </summary>
        private const float RoofReach = 14f;
        private const float WallReach = 4f;
        /// <summary>
        /// Cover rays that must hit for a hit to count as half.
        /// </summary>
        private const int HalfHits = 2;
        /// <summary>
        /// Name of a game sound fetched through FinalAscentLarder, loaded early by Prepare and
        /// played by Shot on a hit.
        /// </summary>
        private const string Boom = "Au_Debris1";
        /// <summary>
        /// Crackling plays only while the moving mass is within this distance, from a pool of at
        /// most CrackleVoices sources.
        /// </summary>
        private const float CrackleReach = 80f;
        private const int CrackleVoices = 6;
        /// <summary>
        /// Target volume of the sound at the moment of release, reached linearly from the rumble
        /// start.
        /// </summary>
        private const float RumbleLoud = 0.7f;
        /// <summary>
        /// HearFar is the audio sources' maximum distance; between MuffleFar and HearNear the
        /// muffling cutoff opens from each layer's Low to High.
        /// </summary>
        private const float HearFar = 3000f;
        private const float HearNear = 40f;
        private const float MuffleFar = 800f;
        /// <summary>
        /// Distance past the closest approach plus ShakePassed over which the volume fades out
        /// after the mass has gone by.
        /// </summary>
        private const float FadeAway = 160f;
        /// <summary>
        /// Camera shake: interval between shake calls, shake speed, the warning maximum, the
        /// release jolt, the floor until passed, the near maximum, and the distance where nearness
        /// starts.
        /// </summary>
        private const float ShakeTick = 0.15f;
        private const float ShakePace = 11f;
        private const float ShakeRumble = 0.6f;
        private const float ShakeJolt = 1.5f;
        private const float ShakeRelease = 0.9f;
        private const float ShakeMost = 2.05f;
        private const float ShakeReach = 260f;
        private const float ShakePassed = 40f;
        private const float CampNear = 100f;
        /// <summary>
        /// Seconds before dust ends over which the grime overlay fades out.
        /// </summary>
        private const float DustFade = 6f;

        /// <summary>
        /// Forward offsets tried in order by Around, farthest first, so the source sits on the
        /// first ground found ahead of the group.
        /// </summary>
        private static readonly float[] MountainAhead = { 250f, 150f, 80f, 40f, 15f };
        private static readonly float[] AirportAhead = { 60f, 45f, 30f, 15f };
        /// <summary>
        /// Looked up by reflection; Kill does nothing when the lookup found no such method.
        /// </summary>
        private static readonly MethodInfo Die = AccessTools.Method(typeof(Character), "DieInstantly");
        private static readonly Color Dust = new Color(0.66f, 0.58f, 0.47f, 1f);
        /// <summary>
        /// Only these parts are pushed while stumbling.
        /// </summary>
        private static readonly BodypartType[] Wobbled = { BodypartType.Hip, BodypartType.Mid, BodypartType.Torso };
        private static readonly int Intensity = Shader.PropertyToID("_Intensity");
        /// <summary>
        /// One lazily built clip per chunk variant, filled by ChunkClip.
        /// </summary>
        private static readonly AudioClip[] Chunks = new AudioClip[ChunkCount];

        /// <summary>
        /// Single component created by Run; the static members reach the live state through it.
        /// </summary>
        private static FinalAscentAvalanche _instance;
        /// <summary>
        /// Next Prepare step to run; values above 16 mean all steps are done.
        /// </summary>
        private static int _prepared;
        private static Texture2D _grimeTexture;
        private static Texture2D _frostTexture;

        /// <summary>
        /// The current or last mass; null before the first launch and after leaving the run.
        /// </summary>
        private Slide _slide;
        /// <summary>
        /// Whether the weather is on; it only gates new launches, a mass already running plays out.
        /// </summary>
        private bool _active;
        /// <summary>
        /// Masses launched or skipped so far in this run; it picks the schedule slot and the salt
        /// of the next one.
        /// </summary>
        private int _count;
        /// <summary>
        /// _due caches LaunchAt(_count) and is recomputed only when the count, the run start or the
        /// run length it was based on changes.
        /// </summary>
        private int _dueFor = -1;
        private double _dueBegan;
        private float _dueRun;
        private double _due;
        /// <summary>
        /// Earliest Time.time for Perma to try again; a launch that returns without a mass is
        /// retried once per second.
        /// </summary>
        private float _retryAt;
        /// <summary>
        /// Launch time kept while waiting for the host's source, and the Time.time when the wait
        /// began; -1 means no wait.
        /// </summary>
        private float _waitFrom = -1f;
        private float _waitSince;
        /// <summary>
        /// Next Time.time at which Shake adds camera shake; _crackleAt does the same for Crackle.
        /// </summary>
        private float _shakeAt;
        private float _crackleAt;
        private AudioSource _crack;
        private AudioLowPassFilter _crackMuffle;
        /// <summary>
        /// Crackle sources, created up to CrackleVoices and then reused in turn through _bit.
        /// </summary>
        private readonly List<AudioSource> _bits = new List<AudioSource>();
        private int _bit;
        /// <summary>
        /// _decided makes the inside test run once per mass; _struck marks a hit or a spare and
        /// blocks the end-of-mass deed.
        /// </summary>
        private bool _decided;
        private bool _struck;
        /// <summary>
        /// Flight tracking for the distance deed: end time, last position and metres so far.
        /// </summary>
        private bool _flying;
        private float _flightUntil;
        private Vector3 _flightLast;
        private float _flightMeters;
        /// <summary>
        /// Whether the last hit was a half hit; it also dims the dust overlay.
        /// </summary>
        private bool _half;
        /// <summary>
        /// End of the throw phase and the velocity the body is drawn toward until then.
        /// </summary>
        private float _throwUntil;
        private Vector3 _throwVel;
        /// <summary>
        /// Snow hits wait for the body to come to rest before cold and burial, at most until
        /// _settleUntil.
        /// </summary>
        private bool _settling;
        private float _settleUntil;
        /// <summary>
        /// Cold to inflict when settling ends, already scaled by the hit share.
        /// </summary>
        private float _coldDue;
        /// <summary>
        /// Dust hit under Nightmare: the landing at the end of the flight kills.
        /// </summary>
        private bool _doomed;
        /// <summary>
        /// Snow hit under Nightmare: settling ends in a freeze instead of a burial.
        /// </summary>
        private bool _iced;
        /// <summary>
        /// Dust phase times; both are float.MaxValue from the hit until Hold starts the real timer.
        /// </summary>
        private float _dustUntil;
        private float _dustFrom;
        private float _dustLength;
        /// <summary>
        /// Whether Hold keeps the character down; _holdAt is the next refresh and _outSince the
        /// last moment inside the mass.
        /// </summary>
        private bool _holding;
        private float _holdAt;
        private float _outSince;
        private float _wobbleNext;
        private float _wobbleUntil;
        private Vector3 _wobbleDir;
        /// <summary>
        /// Amount subtracted from the movement modifier and the component it was taken from, so
        /// exactly that amount is given back.
        /// </summary>
        private float _braked;
        private CharacterMovement _brakedOn;
        /// <summary>
        /// Local character buried in snow; _thawing is true only around this class's own cold
        /// subtractions.
        /// </summary>
        private bool _buried;
        private bool _thawing;
        /// <summary>
        /// Next time a press counts, and whether a press arrived since the last Update.
        /// </summary>
        private float _nextPress;
        private bool _pressed;
        /// <summary>
        /// When the buried character passed out, -1 while awake.
        /// </summary>
        private float _faintSince = -1f;
        /// <summary>
        /// Frost overlay strength 0 to 1; _frostShown remembers whether the game's cold effects
        /// were set last frame.
        /// </summary>
        private float _frost;
        private bool _frostShown;
        /// <summary>
        /// Dust overlay strength last applied.
        /// </summary>
        private float _sight;
        private RawImage _grime;
        private RawImage _rime;
        /// <summary>
        /// Overall volume and the release fade of rolling layers, both eased toward their targets
        /// in Sound.
        /// </summary>
        private float _loud;
        private float _rolling;
        private readonly List<Layer> _layers = new List<Layer>();
        private AudioSource _near;
        private GameObject _hud;
        /// <summary>
        /// Weather-clock time at which this run's first mass was due.
        /// </summary>
        private double _began;
        private readonly FinalAscentAvalancheLook _look = new FinalAscentAvalancheLook();

        /// <summary>
        /// True only while the local character is buried, not while settling or frozen.
        /// </summary>
        internal static bool Frozen => _instance != null && _instance._buried;

        /// <summary>
        /// Turning on creates the component on first use and runs Begin to find the mass due now;
        /// turning off only stops further launches, including one waiting for the host, while a
        /// running mass plays out.
        /// </summary>
        internal static void Run(bool on)
        {
            if (on)
            {
                if (_instance == null)
                {
                    GameObject root = new GameObject("FA_Avalanche");
                    // Kept across scene loads, so one instance serves every run; Here and Update
                    // decide when it acts.
                    DontDestroyOnLoad(root);
                    _instance = root.AddComponent<FinalAscentAvalanche>();
                    root.AddComponent<Painter>().Owner = _instance;
                }
                _instance._active = true;
                _instance.Begin();
            }
            else if (_instance != null)
            {
                _instance._active = false;
                _instance._waitFrom = -1f;
            }
        }

        // Builds one piece of the sounds and looks per call, so the work spreads over several frames.
        internal static void Prepare()
        {
            // Each call does one step and advances the counter; call it repeatedly until Prepared
            // is true.
            switch (_prepared)
            {
                case 0: RumbleClip(); break;
                case 1: RoarClip(); break;
                case 2: ImpactClip(); break;
                case 3: Bank(); break;
                case 4: RubbleClip(); break;
                case 5: CrackClip(); break;
                case 6: for (int k = 0; k < ChunkCount; k++) ChunkClip(k); break;
                case 7: PowderClip(); break;
                case 8: SettleClip(); break;
                // After the last synthesised clip the noise tables are no longer needed and are
                // dropped.
                case 9: SnowCrackClip(); Release(); break;
                case 10: Warm(Boom); break;
                // When the look's first warm step reports false, the counter stays and the same
                // step runs again on the next call.
                case 11: if (!FinalAscentAvalancheLook.Warm(0)) return; break;
                case 12: FinalAscentAvalancheLook.Warm(1); break;
                case 13: FinalAscentAvalancheLook.Warm(2); break;
                case 14: FinalAscentAvalancheLook.Warm(3); break;
                case 15: GrimeTexture(); break;
                case 16: FrostTexture(); break;
                // Once every step is done, further calls do nothing.
                default: return;
            }
            _prepared++;
        }

        /// <summary>
        /// True after step 16 has run, when all clips, look warm steps and overlay textures exist.
        /// </summary>
        internal static bool Prepared => _prepared > 16;

        /// <summary>
        /// Frees the noise tables only; clips already built stay cached.
        /// </summary>
        internal static void Release()
        {
            _bank = null;
            _deep = null;
        }

        /// <summary>
        /// Starts loading the named game clip's audio data if it is still unloaded, so its first
        /// play does not have to wait.
        /// </summary>
        private static void Warm(string clipName)
        {
            AudioClip clip = FinalAscentLarder.Sound(clipName);
            if (clip != null && clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
        }

        // Seconds on the weather clock at which mass k starts (mass 0 at the run's own start).
        private double LaunchAt(int k)
        {
            double at = _began;
            float cap = RunCap;
            // Each gap is the warning time, the run length and a pause of 90 to 300 s drawn from a
            // Random seeded by the run seed and the mass index, so clients with the same seed get
            // the same schedule; with a 60 s run and a draw of 0.5, mass 1 starts 9 + 60 + 195 =
            // 264 s after mass 0.
            for (int i = 1; i <= k; i++)
            {
                System.Random dice = new System.Random(RunSeed * 37 + i * 7919);
                at += ReleaseAt + cap + Mathf.Lerp(PermaMin, PermaMax, (float)dice.NextDouble());
            }
            return at;
        }

        /// <summary>
        /// Run length the flow computes for the deepest growth of any chain without a ModId.
        /// </summary>
        private static float RunCap => FinalAscentAvalancheFlow.RunFor(DeepestGrowth());

        /// <summary>
        /// Depth and length come from the first chain without ModId, with a campfire and positive
        /// growth, whose campfire lies within 100 units of the source; otherwise the depth comes
        /// from FinalAscentGrow and the length stays 0. With chain building off both stay 0.
        /// </summary>
        private static void StageGrowth(Vector3 source, out float depth, out float length)
        {
            depth = 0f;
            length = 0f;
            if (!FinalAscentBuilder.ChainBuild) return;
            foreach (ChainInstance chain in FinalAscentChain.Instances)
            {
                if (chain.ModId != null || chain.Campfire == null || chain.Grow.y <= 0f) continue;
                if ((chain.Campfire.transform.position - source).sqrMagnitude <= 10000f)
                {
                    depth = chain.Grow.y;
                    // Length is clamped to 0..1000.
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
            {
                foreach (ChainInstance chain in FinalAscentChain.Instances)
                {
                    if (chain.ModId == null) deepest = Mathf.Max(deepest, chain.Grow.y);
                }
            }
            return deepest;
        }

        /// <summary>
        /// Rebuilds the run's timing from the shared weather clock, so a client joining late starts
        /// at the same mass and the same point in it as the others.
        /// </summary>
        private void Begin()
        {
            double running = FinalAscentWeatherApi.RunningFor(Key);
            double now = FinalAscentWeatherCycle.Now();
            // _began is the weather-clock moment the weather started; a negative running time
            // counts as just started.
            _began = now - Math.Max(0d, running);
            int number = 0;
            float cap = RunCap;
            // In permanent mode, skips each mass whose run is over once the next one has begun;
            // the 1000 cap bounds the search.
            if (running > 0.5 && FinalAscentPerma.Is(Key))
            {
                while (number < 1000 && now > LaunchAt(number) + ReleaseAt + cap && now > LaunchAt(number + 1)) number++;
            }
            _count = number;
            double launch = LaunchAt(number);
            // A mass already fully over is counted as done and nothing launches now; in permanent
            // mode Perma then waits for the following slot.
            if (running > 0.5 && now > launch + ReleaseAt + cap)
            {
                _count = number + 1;
                Plugin.Log.LogInfo(string.Format("{0} Avalanche: #{1} is already over for the others - none for the late joiner.", Tag, number + 1));
                return;
            }
            // Maps the weather-clock launch onto Time.time: a mass launched 5 s ago gets from =
            // Time.time − 5, so its rumble has begun and it releases in 4 s.
            Launch(Time.time - (float)(now - launch));
        }

        /// <summary>
        /// Picks the source, builds the Slide and resets the per-mass hit state; from is the launch
        /// moment on Time.time and may lie in the past.
        /// </summary>
        private void Launch(float from)
        {
            bool owned = FinalAscentWeatherApi.Owns(Key);
            // A target campfire is used unless this weather is owned and the players are at the
            // airport.
            Campfire fire = owned && FinalAscentPlace.AtAirport() ? null : FinalAscentFlood.Target();
            Vector3 source;
            // When already waiting for the host, the first attempt's time counts as announced, so
            // the wait itself does not make the mass late.
            float announced = _waitFrom >= 0f ? _waitSince : Time.time;
            if (fire != null)
            {
                source = fire.transform.position + Vector3.forward * AboveFire;
            }
            else if (owned)
            {
                int seq = FinalAscentWeatherApi.SeqOf(Key);
                // The host computes the source from the players and publishes it with the weather
                // sequence and the mass number.
                if (Host)
                {
                    source = Around();
                    PublishSource(seq, _count, source);
                }
                else if (!ReadSource(seq, _count, out source))
                {
                    // First failed read: remember the launch and return; while active, Update
                    // calls Launch again each frame with the same from until the source appears or
                    // SourceWait runs out.
                    if (_waitFrom < 0f)
                    {
                        _waitFrom = from;
                        _waitSince = Time.time;
                        return;
                    }
                    if (Time.time < _waitSince + SourceWait) return;
                    // After SourceWait the client uses its own source, which may differ from the
                    // host's.
                    source = Around();
                    Plugin.Log.LogWarning(string.Format("{0} Avalanche: no source from the host after {1:0} s - using an own one.", Tag, SourceWait));
                }
            }
            else
            {
                Character me = Character.localCharacter;
                if (me == null)
                {
                    Plugin.Log.LogWarning("[FinalAscent] Avalanche: no campfire and no character - no avalanche.");
                    return;
                }
                // Without campfire and ownership the mass starts 60 up and 250 along +Z from the
                // local character.
                source = me.Center + new Vector3(0f, 60f, 250f);
            }
            Place place = FinalAscentPlace.Current();
            // The salt mixes run seed, weather sequence and the mass number before the increment
            // below, so the offset and the snow draw come out the same for every client with those
            // values.
            int salt = RunSeed * 17 + FinalAscentWeatherApi.SeqOf(Key) * 7907 + _count * 104729;
            System.Random dice = new System.Random(salt);
            float offset = (float)dice.NextDouble() * 100f;
            // The "snow" option decides if set; otherwise chaos mode flips a seeded coin and
            // normal play uses snow only in the Alpine place.
            bool snowy = FinalAscentWeatherApi.B(Key, "snow", FinalAscentChaos.Active ? dice.NextDouble() < 0.5 : place == Place.Alpine);
            // Ends the previous mass's look before the new Slide replaces it.
            _look.End();
            StageGrowth(source, out float depth, out float length);
            // Late needs the launch moment more than 0.5 s before it was first announced.
            _slide = new Slide
            {
                RumbleAt = from + RumbleAt,
                ReleaseAt = from + ReleaseAt,
                Late = from < announced - 0.5f,
                Flow = new FinalAscentAvalancheFlow(source, offset, depth, length),
                Snowy = snowy,
                Place = place,
                Salt = (uint)salt,
                Front = source
            };
            // Reset once per mass so the inside test and the hit outcomes start fresh; dust, hold
            // and burial left from an earlier hit keep running.
            _decided = false;
            _struck = false;
            _doomed = false;
            _iced = false;
            // Incremented after the salt and the published number used the old value; the log and
            // the next schedule slot use the new one.
            _count++;
            _waitFrom = -1f;
            Plugin.Log.LogInfo(string.Format("{0} Avalanche #{1} ({2}) from {3}.", Tag, _count, _slide.Snowy ? "Snow" : "Dust", source));
        }

        /// <summary>
        /// True offline or for the room's master client.
        /// </summary>
        private static bool Host => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

        /// <summary>
        /// The run seed applies when FinalAscent is active or the weather is not owned; otherwise
        /// 0, so schedule and salts then depend only on sequence and count.
        /// </summary>
        private static int RunSeed => FinalAscent.Active || !FinalAscentWeatherApi.Owns(Key) ? FinalAscent.Seed : 0;

        // Where the characters are, then the first ground ahead of them.
        private static Vector3 Around()
        {
            Vector3 center = Vector3.zero;
            int count = 0;
            foreach (Character character in Character.AllCharacters)
            {
                // Bots and dead characters do not pull the centre.
                if (character != null && character.data != null && !character.data.dead && !character.isBot)
                {
                    center += character.Center;
                    count++;
                }
            }
            // With no living character the local one is used, and with none at all the centre
            // stays at the origin.
            if (count > 0) center /= count;
            else if (Character.localCharacter != null) center = Character.localCharacter.Center;

            bool airport = FinalAscentPlace.AtAirport();
            foreach (float ahead in airport ? AirportAhead : MountainAhead)
            {
                // Rays start 400 above the centre and reach 1200 down, so ground up to 800 below
                // the centre is found.
                if (Physics.Raycast(new Vector3(center.x, center.y + 400f, center.z + ahead), Vector3.down, out RaycastHit hit, 1200f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                {
                    // At the airport a hit more than AirportLevel above or below the centre is
                    // skipped in favour of the next, nearer offset.
                    if (!airport || Mathf.Abs(hit.point.y - center.y) < AirportLevel)
                        return new Vector3(center.x, hit.point.y, center.z + ahead);
                }
            }
            return center + Vector3.forward * NearAhead;
        }

        /// <summary>
        /// Only in a room; offline nobody else needs the value.
        /// </summary>
        private static void PublishSource(int seq, int number, Vector3 at)
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;
            ExitGames.Client.Photon.Hashtable props = new ExitGames.Client.Photon.Hashtable();
            // Integers travel as floats; they stay exact while below 2^24, and ReadSource rounds
            // them back.
            props.Add(SourceKey, new float[] { seq, number, at.x, at.y, at.z });
            PhotonNetwork.CurrentRoom.SetCustomProperties(props);
        }

        private static bool ReadSource(int seq, int number, out Vector3 at)
        {
            at = Vector3.zero;
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null
                || !PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(SourceKey, out object value))
                return false;
            float[] data = value as float[];
            // A stored value from an earlier mass or sequence does not match and is treated as not
            // yet published.
            if (data == null || data.Length < 5 || Mathf.RoundToInt(data[0]) != seq || Mathf.RoundToInt(data[1]) != number) return false;
            at = new Vector3(data[2], data[3], data[4]);
            return true;
        }

        /// <summary>
        /// The avalanche acts inside a run, or at the airport only when this weather is owned.
        /// </summary>
        private static bool Here()
        {
            return FinalAscentPlace.InRun() || FinalAscentPlace.AtAirport() && FinalAscentWeatherApi.Owns(Key);
        }

        /// <summary>
        /// Order per frame: leave-run cleanup, pending host wait, then either advance the current
        /// mass or schedule the next, then sound, dust and thaw, which also run between masses.
        /// </summary>
        private void Update()
        {
            if (!Here())
            {
                _waitFrom = -1f;
                if (_slide != null) _look.Clear();
                _slide = null;
                _dustUntil = 0f;
                _dustFrom = 0f;
                _holding = false;
                Unbury(Character.localCharacter, "run over");
            }
            if (_waitFrom >= 0f)
            {
                // While inactive a pending wait is dropped instead of retried.
                if (_active) Launch(_waitFrom);
                else _waitFrom = -1f;
            }
            Slide slide = _slide;
            if (slide != null && !slide.Done)
            {
                Prepare(slide);
                Track(slide);
                Shake(slide);
                // The mass ends when the flow is ready and its clock passed Last; for a living
                // character not marked struck, deed 234 is recorded.
                if (slide.Flow.Ready && Time.time - slide.ReleaseAt > slide.Flow.Last)
                {
                    slide.Done = true;
                    Character me = Character.localCharacter;
                    if (!_struck && me != null && me.data != null && !me.data.dead)
                        FinalAscentWeatherApi.Deed(Key, 234, 1f);
                    Plugin.Log.LogInfo(string.Format("{0} Avalanche #{1} is over ({2}).", Tag, _count, _look.Stats()));
                    _look.End();
                }
            }
            else
            {
                // Only between masses can the next permanent one be launched.
                Perma();
            }
            Sound(slide);
            Dusty();
            Thaw();
        }

        private void OnDestroy()
        {
            _look.Release();
        }

        /// <summary>
        /// Called from the Painter; draws from rumble start until the mass is done, with the
        /// warning fraction 0..1 and the flow clock.
        /// </summary>
        private void Paint()
        {
            Slide slide = _slide;
            if (slide == null || slide.Done || Time.time < slide.RumbleAt) return;
            float telegraph = Mathf.Clamp01((Time.time - slide.RumbleAt) / (slide.ReleaseAt - slide.RumbleAt));
            _look.Draw(Clock(slide), telegraph, Eye());
        }

        /// <summary>
        /// Builds the flow over several frames: measuring until cast, then spreading, then stepping
        /// the look until built; Clock stays -1 until the flow is ready, so nothing moves before
        /// that.
        /// </summary>
        private void Prepare(Slide slide)
        {
            FinalAscentAvalancheFlow flow = slide.Flow;
            if (flow.Ready)
            {
                if (!_look.Built) _look.Step();
                return;
            }
            Stopwatch watch = Stopwatch.StartNew();
            if (!flow.Cast)
            {
                // Measure is called with the same argument each frame until it returns true; the
                // log reports only the last frame's cost.
                if (flow.Measure(7200))
                    Plugin.Log.LogInfo(string.Format("{0} Avalanche: {1} cells measured ({2} ms in the last frame).", Tag, flow.Ground.Length, watch.ElapsedMilliseconds));
                return;
            }
            // Spread runs each frame until it reports completion.
            if (!flow.Spread(2d)) return;
            // A release that would fall before the flow is ready moves to now, so the flow clock
            // starts near zero; late masses keep their time to stay in step with the others.
            if (!slide.Late) slide.ReleaseAt = Mathf.Max(slide.ReleaseAt, Time.time);
            // Front moves to the flow's own source, which sound and Gap use until release.
            slide.Front = flow.Source;
            _look.Begin(transform, flow, slide.Place, slide.Snowy, slide.Salt);
            Plugin.Log.LogInfo(string.Format("{0} Avalanche: {1} cells reached, ", Tag, flow.Order.Length)
                + string.Format("runs {0:0} s ({1} ms in the last frame).", flow.Last, watch.ElapsedMilliseconds));
        }

        /// <summary>
        /// Negative before release and -1 while the flow is not ready, so callers test clock &lt; 0
        /// for "not moving yet".
        /// </summary>
        private static float Clock(Slide slide)
        {
            return slide.Flow.Ready ? Time.time - slide.ReleaseAt : -1f;
        }

        /// <summary>
        /// Launches permanent-mode masses when the weather clock reaches the next slot; skipped
        /// while inactive, waiting for the host or outside the run.
        /// </summary>
        private void Perma()
        {
            if (!_active || !FinalAscentPerma.Is(Key) || _waitFrom >= 0f || !Here()) return;
            float cap = RunCap;
            // Recomputes the slot only when its inputs changed, since LaunchAt loops over every
            // earlier mass.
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
                // from lies as far before now as the weather clock is past _due, so a late check
                // still starts the mass in step.
                Launch(Time.time - (float)FinalAscentWeatherCycle.Elapsed(_due));
            }
        }

        /// <summary>
        /// Runs the local character's hit physics in a fixed order; throw carry and settling
        /// exclude each other, and the burial hold and stumbling apply on top.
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
        /// Tests at most once per mass, after release, whether the local character's centre is
        /// inside a moving cell; calm weather only postpones the test.
        /// </summary>
        private void Decide(Character me)
        {
            Slide slide = _slide;
            float clock = slide != null ? Clock(slide) : -1f;
            if (slide == null || slide.Done || _decided || clock < 0f || me.data.dead || FinalAscentWeatherCalm.Now) return;
            // A negative index means outside; the test repeats each fixed step while the mass
            // runs.
            int cell = slide.Flow.Inside(me.Center, clock);
            if (cell < 0) return;
            _decided = true;
            // Spared characters count as struck, so the end-of-mass deed is not recorded for them.
            if (FinalAscentWeatherApi.Spares(me, Key))
            {
                _struck = true;
                Plugin.Log.LogInfo("[FinalAscent] Avalanche: character spared (underwater or Harm off).");
                return;
            }
            if (slide.Flow.SampleAt(me.Center, out float arrive, out float tail, out float ground, out float top) >= 0)
            {
                Plugin.Log.LogInfo(string.Format("{0} Avalanche reaches the character {1:0.00} s after the wall, ", Tag, clock - arrive)
                    + string.Format("{0:0.0} m above ground, below the {1:0.0} m top edge.", me.Center.y - ground, top - ground));
            }
            // A roof on all four upward rays spares the character without marking it struck.
            int hits = Cover(me, out bool roofed);
            if (roofed)
            {
                Plugin.Log.LogInfo("[FinalAscent] Avalanche: under a roof - spared.");
                return;
            }
            // Two or more cover hits give a half hit along the cell's flow direction.
            Hit(me, slide, hits >= HalfHits, slide.Flow.Dir(cell));
        }

        /// <summary>
        /// Casts four upward rays from just above the head and two forward rays; roofed needs all
        /// four upward rays to hit, and the result counts every hit.
        /// </summary>
        private static int Cover(Character me, out bool roofed)
        {
            Vector3 head = me.Head + Vector3.up * 0.2f;
            // Straight up, tilted 35° about the x axis, and tilted 30° each way about the z axis.
            Vector3[] ups =
            {
                Vector3.up,
                Quaternion.AngleAxis(35f, Vector3.right) * Vector3.up,
                Quaternion.AngleAxis(30f, Vector3.forward) * Vector3.up,
                Quaternion.AngleAxis(-30f, Vector3.forward) * Vector3.up
            };
            int roofs = 0;
            foreach (Vector3 up in ups)
            {
                if (Physics.Raycast(head, up, RoofReach, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)) roofs++;
            }
            roofed = roofs == ups.Length;
            // World +Z tilted 10° upward, the side on which Launch places the source; the rays
            // start at the centre and at the head.
            Vector3 ahead = Quaternion.AngleAxis(-10f, Vector3.right) * Vector3.forward;
            int walls = 0;
            foreach (Vector3 from in new[] { me.Center, head })
            {
                if (Physics.Raycast(from, ahead, WallReach, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)) walls++;
            }
            // With roofed cases already spared, a hit sees at most 3 + 2 = 5; e.g. one roof and
            // one wall give 2, a half hit.
            return roofs + walls;
        }

        /// <summary>
        /// Applies a hit: throw along the flow, flight tracking, injury, then either the snow path
        /// (cold, settling, optional freeze) or the dust path (blind timer, optional deadly
        /// landing).
        /// </summary>
        private void Hit(Character me, Slide slide, bool half, Vector3 flow)
        {
            // A half hit scales throw, injury, cold and dust by 0.5 and shortens the throw from
            // 0.7 s to 0.7 × 0.85 = 0.595 s.
            float share = half ? 0.5f : 1f;
            _half = half;
            _struck = true;
            _flying = true;
            _flightLast = me.Center;
            _flightMeters = 0f;
            // The flight ends after eight seconds at most even if the character never lands.
            _flightUntil = Time.time + 8f;
            if (me.refs.climbing != null) me.refs.climbing.StopAnyClimbing();
            float throwFor = ThrowFor * Mathf.Lerp(0.7f, 1f, share);
            Fall(me, throwFor + HoldFall);
            _throwUntil = Time.time + throwFor;
            // Marked for the throw, the longest settle, one hold fall and AfterOut; for a full hit
            // 0.7 + 4 + 1.5 + 3 = 9.2 s.
            FinalAscentWeatherApi.Mark(Key, throwFor + SettleMost + HoldFall + AfterOut);
            float fling = FinalAscentWeatherApi.AtLeast(Key, ApoLevel.Extreme) ? ExtremeFling : 1f;
            // Full hit: 16 along the flow and 5 up; a half hit at Extreme gives 12 and 3.75.
            _throwVel = (flow * ThrowAway + Vector3.up * ThrowLift) * (share * fling);
            _holding = true;
            _holdAt = Time.time + HoldEvery;
            _outSince = Time.time;
            Shot(Boom, slide.Snowy ? 0.55f : 0.75f, 1f);
            if (slide.Snowy)
            {
                // The longer fall covers the settling time, and CapFallDamage gets 0 for the
                // throw, the settle and two more seconds.
                Fall(me, throwFor + SettleMost + HoldFall);
                if (me.refs.movement != null) me.refs.movement.CapFallDamage(0f, throwFor + SettleMost + 2f);
                float injury = InjuryNow(SnowInjury);
                if (me.refs.afflictions != null && injury > 0f)
                    FinalAscentWeatherApi.AddStatus(Key, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Injury, injury * share);
                // The "cold" option replaces the level default; Impossible is checked before
                // Extreme.
                float cold = FinalAscentWeatherApi.F(Key, "cold", FinalAscentWeatherApi.Impossible(Key) ? SnowColdImpossible
                    : FinalAscentWeatherApi.AtLeast(Key, ApoLevel.Extreme) ? SnowColdExtreme : SnowCold);
                _coldDue = cold * share;
                _settling = true;
                // Settling may end earlier once the body rests; the frost overlay shows at once.
                _settleUntil = _throwUntil + SettleMost;
                _frost = 1f;
                _iced = FinalAscentWeatherApi.Nightmare(Key);
            }
            else
            {
                float injury = InjuryNow(DustInjury);
                if (injury > 0f && me.refs.afflictions != null)
                    FinalAscentWeatherApi.AddStatus(Key, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Injury, injury * share);
                // Shielded characters are not doomed; Kill checks the shield again at the landing.
                _doomed = FinalAscentWeatherApi.Nightmare(Key) && !FinalAscentThunder.Shielded(me);
                // Full hit 19 s, half 9.5 s, doubled at Impossible.
                _dustLength = DustFor * share * (FinalAscentWeatherApi.Impossible(Key) ? ImpossibleDust : 1f);
                // MaxValue marks dust as pending: the overlay shows at full or, for a half hit,
                // three-quarter strength and movement is slowed, but stumbling waits until Hold
                // sets the real times.
                _dustFrom = float.MaxValue;
                _dustUntil = float.MaxValue;
            }
            Plugin.Log.LogInfo("[FinalAscent] Avalanche (" + (slide.Snowy ? "Snow" : "Dust") + "): hit, "
                + (half ? "partly covered - half" : "uncovered - full")
                + string.Format(", level {0}.", FinalAscentWeatherApi.Level(Key)));
        }

        /// <summary>
        /// The "injury" option replaces the default, which is 0 at the Relaxed level.
        /// </summary>
        private static float InjuryNow(float normal)
        {
            return FinalAscentWeatherApi.F(Key, "injury", FinalAscentWeatherApi.Relaxed(Key) ? 0f : normal);
        }

        // Keeps the character down while it is in the mass, then starts the dust time once it is out.
        private void Hold(Character me)
        {
            if (!_holding) return;
            Slide slide = _slide;
            float clock = slide != null && !slide.Done ? Clock(slide) : -1f;
            bool dead = me.data.dead;
            // A living character still being thrown or inside a moving cell refreshes the hold,
            // with the fall renewed every HoldEvery.
            if (!dead && (Time.time < _throwUntil || clock >= 0f && slide.Flow.Inside(me.Center, clock) >= 0))
            {
                _outSince = Time.time;
                if (Time.time >= _holdAt)
                {
                    _holdAt = Time.time + HoldEvery;
                    Fall(me, HoldFall);
                }
                return;
            }
            // Dead characters release at once; living ones wait AfterOut seconds outside.
            if (!dead && Time.time - _outSince < AfterOut) return;
            _holding = false;
            // Only a pending dust hit starts its timer here; snow hits never set the marker.
            if (_dustUntil == float.MaxValue)
            {
                _dustFrom = Time.time;
                _dustUntil = Time.time + _dustLength;
            }
        }

        /// <summary>
        /// Measures how far the thrown character travels and ends the flight on landing, death or
        /// timeout.
        /// </summary>
        private void Flight(Character me)
        {
            if (!_flying) return;
            Vector3 center = me.Center;
            // Distance accumulates between fixed steps and is converted to metres.
            _flightMeters += Vector3.Distance(center, _flightLast) * CharacterStats.unitsToMeters;
            _flightLast = center;
            // Landing counts only from 0.2 s after the throw phase ends.
            if (Time.time > _throwUntil + 0.2f && me.data.isGrounded || me.data.dead || Time.time > _flightUntil)
            {
                _flying = false;
                FinalAscentWeatherApi.Deed(Key, 233, _flightMeters);
                if (_doomed)
                {
                    _doomed = false;
                    Kill(me);
                }
            }
        }

        /// <summary>
        /// Acts only on the local, living character; a shield at the moment of landing saves it.
        /// </summary>
        private static void Kill(Character me)
        {
            if (Die == null || !me.IsLocal || me.data.dead) return;
            if (FinalAscentThunder.Shielded(me))
            {
                Plugin.Log.LogInfo("[FinalAscent] Avalanche (Nightmare): impact in the rubble - invulnerable, survives.");
                return;
            }
            Plugin.Log.LogInfo("[FinalAscent] Avalanche (Nightmare): impact in the rubble - dead.");
            Die.Invoke(me, null);
        }

        /// <summary>
        /// Eases each non-kinematic ragdoll part's velocity toward want with an exponential blend;
        /// with a 0.02 s step ThrowCatch moves about 13 % of the way per step, HoldCatch about 59
        /// %.
        /// </summary>
        private static void Carry(Character me, Vector3 want, float rate)
        {
            float blend = 1f - Mathf.Exp(-rate * Time.fixedDeltaTime);
            // A rolled ball body is swept as a whole instead of part by part.
            FinalAscentBallBody ball = FinalAscentBallBody.Rolled(me);
            if (ball != null)
            {
                ball.Sweep(want, blend, false);
                return;
            }
            foreach (Bodypart part in me.refs.ragdoll.partList)
            {
                Rigidbody rig = part != null ? part.Rig : null;
                if (rig != null && !rig.isKinematic) rig.linearVelocity = Vector3.Lerp(rig.linearVelocity, want, blend);
            }
        }

        /// <summary>
        /// In a room the fall is sent to all clients by RPC; offline the compat helper applies it
        /// locally.
        /// </summary>
        private static void Fall(Character me, float seconds)
        {
            if (PhotonNetwork.InRoom && me.refs.view != null)
            {
                me.refs.view.RPC("RPCA_Fall", RpcTarget.All, seconds, 0f);
                return;
            }
            FinalAscentRpcCompat.Fall(me, seconds, 0f);
        }

        /// <summary>
        /// Waits for the snow-hit body to rest, then applies the cold and either freezes or buries
        /// the character.
        /// </summary>
        private void Settle(Character me)
        {
            // Death always cancels settling without cold; fainting cancels it too, except on the
            // freeze path.
            if (me.data.dead || me.data.passedOut && !_iced)
            {
                _settling = false;
                return;
            }
            Rigidbody hip = me.refs.hip != null ? me.refs.hip.Rig : null;
            Vector3 pace = FinalAscentBallBody.IsBall(me) ? FinalAscentBallBody.Pace(me) : hip != null ? hip.linearVelocity : Vector3.zero;
            // Resting means grounded and slower than 1.5; after _settleUntil the step goes on
            // regardless.
            if (!(me.data.isGrounded && pace.magnitude < 1.5f) && Time.time < _settleUntil) return;
            _settling = false;
            if (me.refs.afflictions != null)
                FinalAscentWeatherApi.Inflict(Key, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Cold, _coldDue);
            if (_iced)
            {
                Freeze(me);
                return;
            }
            _buried = true;
            _faintSince = -1f;
            _nextPress = Time.time + PressEvery;
            // A 600 s fall keeps the body down; Unbury lifts it with UnFall.
            Fall(me, 600f);
            Publish(true);
            Plugin.Log.LogInfo(string.Format("{0} Avalanche: buried ({1:0} cold).", Tag, _coldDue * 100f));
        }

        /// <summary>
        /// Clears the flag first so the freeze happens once per hit, then sends the ice effect,
        /// drops the character and petrifies it.
        /// </summary>
        private void Freeze(Character me)
        {
            _iced = false;
            FinalAscentAvalancheIce.Send(me);
            Fall(me, IceFall);
            me.data.SetPetrify(100);
            Plugin.Log.LogInfo(string.Format("{0} Avalanche (Nightmare): frozen ({1:0} cold) - shatters.", Tag, _coldDue * 100f));
        }

        /// <summary>
        /// Only records the press; Thaw handles it on the next Update.
        /// </summary>
        internal static void Pressed()
        {
            if (_instance != null) _instance._pressed = true;
        }

        /// <summary>
        /// Runs every frame: consumes the press flag, frees on death, long fainting or cleared
        /// cold, and shows the prompt while the buried character is awake.
        /// </summary>
        private void Thaw()
        {
            // The flag is cleared even when not buried, so a press before burial never counts
            // afterwards.
            bool pressed = _pressed;
            _pressed = false;
            if (!_buried)
            {
                Prompt(false);
                return;
            }
            Character me = Character.localCharacter;
            if (me == null || me.data == null || me.refs == null || me.refs.afflictions == null || me.data.dead)
            {
                Unbury(me, "tot");
                return;
            }
            if (me.data.passedOut || me.data.fullyPassedOut)
            {
                Prompt(false);
                // The first frame passed out starts the timer; if still passed out FaintFree
                // seconds later, the character is freed.
                if (_faintSince < 0f)
                {
                    _faintSince = Time.time;
                    return;
                }
                if (Time.time - _faintSince >= FaintFree) Unbury(me, "Ohnmacht");
                return;
            }
            _faintSince = -1f;
            Prompt(true);
            // Presses count at most once per PressEvery; a cold status of 0.3 takes six accepted
            // presses, the last no sooner than six seconds after burial.
            if (pressed && Time.time >= _nextPress)
            {
                _nextPress = Time.time + PressEvery;
                // _thawing lets ColdLocked allow this one subtraction.
                _thawing = true;
                me.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Cold, PressCold, false, false);
                _thawing = false;
            }
            // Freed once the cold status is practically zero, whether by presses or any other
            // change.
            if (me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold) <= 0.001f) Unbury(me, "freigekaempft");
        }

        /// <summary>
        /// Frees the buried local character for a helper: removes all cold plus a small margin,
        /// then unburies with the helper's name in the log.
        /// </summary>
        internal static void Rescued(Character helper)
        {
            if (_instance == null || !_instance._buried) return;
            Character me = Character.localCharacter;
            if (me != null && me.refs != null && me.refs.afflictions != null)
            {
                float cold = me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold);
                _instance._thawing = true;
                me.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Cold, cold + 0.01f, false, false);
                _instance._thawing = false;
            }
            _instance.Unbury(me, "freed by " + (helper != null && helper.characterName != null ? helper.characterName : "?"));
        }

        /// <summary>
        /// Does nothing unless buried, so it can be called every frame; clears the flag, prompt and
        /// player property, and lifts the fall of a living character.
        /// </summary>
        private void Unbury(Character me, string why)
        {
            if (!_buried) return;
            _buried = false;
            Prompt(false);
            Publish(false);
            if (me != null && me.refs != null && me.refs.view != null && me.data != null && !me.data.dead)
            {
                if (PhotonNetwork.InRoom) me.refs.view.RPC("RPCA_UnFall", RpcTarget.All);
                else FinalAscentRpcCompat.UnFall(me);
            }
            Plugin.Log.LogInfo("[FinalAscent] Avalanche: free again (" + why + ").");
        }

        /// <summary>
        /// Shares the local buried flag through the player's custom properties, which Buried reads
        /// on other clients.
        /// </summary>
        private static void Publish(bool buried)
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null) return;
            ExitGames.Client.Photon.Hashtable props = new ExitGames.Client.Photon.Hashtable();
            props.Add(PlayerKey, buried);
            PhotonNetwork.LocalPlayer.SetCustomProperties(props);
        }

        /// <summary>
        /// True only for the local character's afflictions while buried and not inside one of this
        /// class's own cold subtractions.
        /// </summary>
        internal static bool ColdLocked(CharacterAfflictions who)
        {
            return _instance != null && _instance._buried && !_instance._thawing
                && who != null && who.character != null && who.character.IsLocal;
        }

        /// <summary>
        /// The local character answers from Frozen; others from their owner's published flag, false
        /// when it is absent.
        /// </summary>
        internal static bool Buried(Character who)
        {
            if (who == null) return false;
            if (who.IsLocal) return Frozen;
            Photon.Realtime.Player owner = who.refs != null && who.refs.view != null ? who.refs.view.Owner : null;
            return owner != null && owner.CustomProperties != null
                && owner.CustomProperties.TryGetValue(PlayerKey, out object value) && value is bool buried && buried;
        }

        /// <summary>
        /// Applies dust blindness each frame: overlay strength from the time left, and a movement
        /// slowdown applied and handed back exactly once.
        /// </summary>
        private void Dusty()
        {
            Character me = Character.localCharacter;
            float left = _dustUntil - Time.time;
            bool dusty = left > 0f && me != null && me.data != null && !me.data.dead;
            // Full strength until the last DustFade seconds; 3 s left gives 0.5, or 0.375 after a
            // half hit.
            _sight = dusty ? Mathf.Clamp01(left / DustFade) * (_half ? 0.75f : 1f) : 0f;
            Grime(_sight);
            CharacterMovement movement = dusty ? me.refs.movement : null;
            float slow = dusty ? DustSlow : 0f;
            // The slowdown is handed back when dust ends or the movement component changed, before
            // anything is subtracted again.
            if (_brakedOn != null && (_brakedOn != movement || slow == 0f))
            {
                _brakedOn.movementModifier += _braked;
                _braked = 0f;
                _brakedOn = null;
            }
            // Subtracts only when nothing is currently taken, so the modifier never drops twice.
            if (movement != null && _brakedOn == null)
            {
                movement.movementModifier -= slow;
                _braked = slow;
                _brakedOn = movement;
            }
        }

        /// <summary>
        /// Grime and Rime share Sheet; the texture is requested only for a positive strength, so it
        /// is built on first use.
        /// </summary>
        private void Grime(float strength)
        {
            Sheet(ref _grime, "FA_AvalancheGrime", strength > 0f ? GrimeTexture() : null, strength);
        }

        private void Rime(float strength)
        {
            Sheet(ref _rime, "FA_AvalancheRime", strength > 0f ? FrostTexture() : null, strength);
        }

        /// <summary>
        /// Keeps one full-screen overlay per field: strength 0 or less hides it, otherwise it is
        /// created on first need and its alpha set to the strength.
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
                // Screen-space overlay with sorting order -20.
                canvas.sortingOrder = -20;
                GameObject sheet = new GameObject("Sheet");
                sheet.transform.SetParent(root.transform, false);
                image = sheet.AddComponent<RawImage>();
                image.raycastTarget = false;
                // The texture is set only when the overlay is created.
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
        /// Builds the dust overlay once: three octaves of Perlin noise, weighted 0.55, 0.3 and
        /// 0.15, shade a darkened dust colour with more opacity toward the edges.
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
                    // Edge grows with distance from the centre and reaches 1 before the corners,
                    // where distance × 1.6 ≈ 1.13.
                    float edge = Mathf.Clamp01(new Vector2(u - 0.5f, v - 0.5f).magnitude * 1.6f);
                    // About 0.62 opaque at the centre and 0.95 at the edges before the noise
                    // shifts it.
                    float alpha = Mathf.Clamp01(0.62f + 0.33f * edge + (noise - 0.5f) * 0.7f);
                    Color color = Dust * (0.28f + 0.22f * noise);
                    color.a = alpha;
                    pixels[y * 256 + x] = color;
                }
            }
            texture.SetPixels(pixels);
            texture.Apply(false, true);
            // HideAndDontSave keeps the texture out of scene cleanup; Apply above marked it no
            // longer readable, so its CPU copy can be freed.
            texture.hideFlags = HideFlags.HideAndDontSave;
            _grimeTexture = texture;
            return texture;
        }

        /// <summary>
        /// Builds the frost overlay once: a lighter centre, a frosted rim broken up by cloud noise,
        /// and crystal noise mixing pale blue with near white.
        /// </summary>
        private static Texture2D FrostTexture()
        {
            if (_frostTexture != null) return _frostTexture;
            Texture2D texture = new Texture2D(256, 256, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            float seedX = UnityEngine.Random.Range(0f, 100f);
            float seedY = UnityEngine.Random.Range(0f, 100f);
            Color deep = new Color(0.78f, 0.86f, 0.96f, 1f);
            Color bright = new Color(0.95f, 0.98f, 1f, 1f);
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
                    // Radius is 0 at the centre, 1 at the edge midpoints and about 1.41 in the
                    // corners.
                    float radius = new Vector2(u - 0.5f, v - 0.5f).magnitude * 2f;
                    // The rim rises smoothly from radius 0.45 to 1.1, with the cloud noise pushing
                    // its border in or out.
                    float rim = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 1.1f, radius + (cloud - 0.5f) * 0.5f));
                    Color color = Color.Lerp(deep, bright, Mathf.Clamp01(rim * 0.7f + (crystals - 0.5f) * 0.6f + 0.15f));
                    // About 0.48 opaque in the middle and close to 1 at the rim.
                    color.a = Mathf.Clamp01(0.48f + 0.5f * rim + (cloud - 0.5f) * 0.12f + (crystals - 0.5f) * 0.08f * rim);
                    pixels[y * 256 + x] = color;
                }
            }
            texture.SetPixels(pixels);
            texture.Apply(false, true);
            texture.hideFlags = HideFlags.HideAndDontSave;
            _frostTexture = texture;
            return texture;
        }

        // While blinded by dust, the standing character stumbles in random directions.
        private void Wobble(Character me)
        {
            // Stumbles only during the active dust time, after the throw, and while standing,
            // awake and not climbing.
            if (Time.time >= _dustUntil || Time.time < _dustFrom || Time.time < _throwUntil || me.data.dead || me.data.passedOut
                || me.data.isClimbingAnything || !me.data.isGrounded)
                return;
            // A new random direction starts every 0.4 to 0.9 s with a small camera shake; each
            // push lasts 0.45 s, so a push can be cut short by the next.
            if (Time.time >= _wobbleNext)
            {
                float angle = UnityEngine.Random.Range(0f, 2f * Mathf.PI);
                _wobbleDir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                _wobbleUntil = Time.time + WobbleFor;
                _wobbleNext = Time.time + UnityEngine.Random.Range(WobbleLeast, WobbleMost);
                GamefeelHandler feel = GamefeelHandler.instance;
                if (feel != null) feel.AddPerlinShake(0.95f, 0.6f, 3f);
            }
            if (Time.time >= _wobbleUntil) return;
            // About 18 % of the way toward the push velocity per step at a 0.02 s step.
            float blend = 1f - Mathf.Exp(-10f * Time.fixedDeltaTime);
            FinalAscentBallBody ball = FinalAscentBallBody.Rolled(me);
            if (ball != null)
            {
                ball.Sweep(_wobbleDir * WobbleSpeed, blend, true);
                return;
            }
            foreach (BodypartType type in Wobbled)
            {
                if (me.refs.ragdoll.partDict.TryGetValue(type, out Bodypart part) && part != null && part.Rig != null && !part.Rig.isKinematic)
                {
                    Vector3 velocity = part.Rig.linearVelocity;
                    // Only horizontal velocity changes, so jumps and falls keep their vertical
                    // speed.
                    Vector3 flat = Vector3.Lerp(new Vector3(velocity.x, 0f, velocity.z), _wobbleDir * WobbleSpeed, blend);
                    part.Rig.linearVelocity = new Vector3(flat.x, velocity.y, flat.z);
                }
            }
        }

        /// <summary>
        /// Drives the frost overlay and the game's cold screen effects from _frost, which is full
        /// while settling or buried and falls to 0 within a second afterwards.
        /// </summary>
        private void LateUpdate()
        {
            GUIManager gui = GUIManager.instance;
            if (gui == null) return;
            bool frozen = _buried || _settling;
            _frost = frozen ? 1f : Mathf.MoveTowards(_frost, 0f, Time.deltaTime);
            Rime(_frost);
            // Once frost is 0 and the effects were reset, nothing is touched, leaving them to the
            // game.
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

        // Follows the cells that are moving now and keeps the one closest to the listener as the front.
        private void Track(Slide slide)
        {
            if (Time.time < slide.RumbleAt) return;
            Camera eye = Eye();
            Character me = Character.localCharacter;
            Vector3 ear = eye != null ? eye.transform.position : me != null ? me.Center : slide.Front;
            FinalAscentAvalancheFlow flow = slide.Flow;
            float clock = Clock(slide);
            // Before release the distance is measured to the source, where Front stays.
            if (clock < 0f)
            {
                slide.Gap = Vector3.Distance(ear, slide.Front);
                return;
            }
            slide.Released = true;
            // Order is taken in sequence up to the first cell whose arrival is still ahead, so it
            // is relied on to be sorted by arrival time.
            while (slide.Next < flow.Order.Length && flow.Arrive[flow.Order[slide.Next]] <= clock)
                slide.Active.Add(flow.Order[slide.Next++]);
            float nearest = float.MaxValue;
            for (int i = slide.Active.Count - 1; i >= 0; i--)
            {
                int cell = slide.Active[i];
                // Passed cells are removed by moving the last one into their slot; walking
                // backwards means the moved cell was already checked this frame.
                if (flow.Tail[cell] < clock)
                {
                    slide.Active[i] = slide.Active[slide.Active.Count - 1];
                    slide.Active.RemoveAt(slide.Active.Count - 1);
                }
                else
                {
                    float distance = Vector3.Distance(flow.Point(cell), ear);
                    if (distance < nearest)
                    {
                        nearest = distance;
                        slide.Front = flow.Point(cell);
                    }
                }
            }
            // No active cell gives MaxValue, which Gone reads as fully gone.
            slide.Gap = slide.Active.Count > 0 ? nearest : float.MaxValue;
            slide.Closest = Mathf.Min(slide.Closest, slide.Gap);
            // E.g. a closest approach of 30 m and a gap now of 75 m marks the mass as passed.
            if (!slide.Passed && slide.Closest < ShakeReach && slide.Gap > slide.Closest + ShakePassed)
            {
                slide.Passed = true;
                Plugin.Log.LogInfo(string.Format("{0} Avalanche: passed - next spot {1:0} m away again.", Tag, slide.Gap));
            }
        }

        /// <summary>
        /// Adds camera shake every ShakeTick while the mass runs, none while settling or buried.
        /// </summary>
        private void Shake(Slide slide)
        {
            if (Time.time < slide.RumbleAt || Time.time < _shakeAt) return;
            _shakeAt = Time.time + ShakeTick;
            GamefeelHandler feel = GamefeelHandler.instance;
            if (feel == null || _buried || _settling) return;
            // 0 at ShakeReach or farther, 1 at the mass.
            float nearness = Mathf.InverseLerp(ShakeReach, 0f, slide.Gap);
            float strength;
            if (Clock(slide) < 0f)
            {
                float telegraph = Mathf.Clamp01((Time.time - slide.RumbleAt) / (slide.ReleaseAt - slide.RumbleAt));
                // Grows with the square of the warning fraction: halfway gives 0.6 × 0.25 = 0.15.
                strength = ShakeRumble * telegraph * telegraph;
            }
            else
            {
                if (!slide.Jolted)
                {
                    slide.Jolted = true;
                    feel.AddPerlinShake(ShakeJolt, 1.2f, ShakePace);
                }
                // At a gap of 130, nearness 0.5 gives about 2.05 × 0.33 ≈ 0.68, so the 0.9 floor
                // applies until the mass is passed.
                strength = Mathf.Max(ShakeMost * Mathf.Pow(nearness, 1.6f), slide.Passed ? 0f : ShakeRelease);
            }
            if (strength > 0.05f) feel.AddPerlinShake(strength, 0.375f, ShakePace);
        }

        /// <summary>
        /// Builds the looping layers once per mass at rumble start, places them at the front and
        /// sets volume and muffling from distance; after the mass ends or sound is muted they fade
        /// out and are destroyed.
        /// </summary>
        private void Sound(Slide slide)
        {
            bool muted = FinalAscentWeatherApi.Muted(Key);
            if (_layers.Count == 0 && !muted && slide != null && !slide.Done && Time.time >= slide.RumbleAt)
            {
                _rolling = 0f;
                if (slide.Snowy)
                {
                    // Snow uses rumble, powder and a rolling settle layer; dust uses rumble, roar,
                    // rolling impacts and two rolling rubble layers at different pitch.
                    Add(RumbleClip(), 0.36f, 20f, 300f, 1.2f, 180f, 2400f, 1.04f);
                    Add(PowderClip(), 0.6f, 25f, 90f, 1.4f, 300f, 7000f, 1f);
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
            bool over = slide == null || slide.Done;
            if (!over)
            {
                // All layers share one position, so layer 0's distance stands for all of them.
                foreach (Layer layer in _layers) layer.Voice.transform.position = slide.Front + Vector3.up * 2f;
                Crackle(slide, ear);
                if (slide.Released && !slide.Cracked)
                {
                    slide.Cracked = true;
                    Crack(slide);
                }
            }
            // Before release the target rises to RumbleLoud; after it, it falls as the mass draws
            // away past its closest approach.
            float target = over || muted ? 0f
                : Clock(slide) >= 0f ? 1f - Gone(slide)
                : RumbleLoud * Mathf.Clamp01((Time.time - slide.RumbleAt) / (slide.ReleaseAt - slide.RumbleAt));
            // 0.4 per second, so a full fade takes 2.5 s.
            _loud = Mathf.MoveTowards(_loud, target, Time.deltaTime * 0.4f);
            _rolling = Mathf.MoveTowards(_rolling, !over && Clock(slide) >= 0f ? 1f : 0f, Time.deltaTime * 0.7f);
            float distance = Vector3.Distance(ear, _layers[0].Voice.transform.position);
            float nearness = Mathf.InverseLerp(MuffleFar, HearNear, distance);
            foreach (Layer layer in _layers)
            {
                // E.g. the snow rumble (Near 20, Half 300) is at half volume at 320.
                float falloff = 1f / (1f + Mathf.Pow(Mathf.Max(0f, distance - layer.Near) / layer.Half, layer.Power));
                layer.Voice.volume = _loud * layer.Loud * falloff * (layer.Rolling ? _rolling : 1f);
                // The cutoff rises with nearness squared: the snow rumble's 180..2400 Hz range
                // gives about 344 Hz at nearness 0.5.
                layer.Muffle.cutoffFrequency = layer.Low * Mathf.Pow(layer.High / layer.Low, nearness * nearness);
            }
            // Layers are removed only once the volume reached 0, so the next mass builds fresh
            // ones.
            if ((over || muted) && _loud <= 0f)
            {
                foreach (Layer layer in _layers)
                {
                    if (layer.Voice != null) Destroy(layer.Voice.gameObject);
                }
                _layers.Clear();
            }
        }

        /// <summary>
        /// Smoothstep of how far the gap exceeds the closest approach plus ShakePassed, over
        /// FadeAway; closest 20 and gap 140 give (140 − 20 − 40) / 160 = 0.5 and thus 0.5.
        /// </summary>
        private static float Gone(Slide slide)
        {
            // No approach yet means nothing has gone.
            if (slide.Closest == float.MaxValue) return 0f;
            float gone = slide.Gap == float.MaxValue ? 1f : Mathf.Clamp01((slide.Gap - slide.Closest - ShakePassed) / FadeAway);
            return gone * gone * (3f - 2f * gone);
        }

        /// <summary>
        /// Plays the crack once per mass at release from just above the source, on one reused
        /// source muffled by distance.
        /// </summary>
        private void Crack(Slide slide)
        {
            if (FinalAscentWeatherApi.Muted(Key)) return;
            AudioClip clip = slide.Snowy ? SnowCrackClip() : CrackClip();
            if (clip == null) return;
            if (_crack == null)
            {
                GameObject voice = new GameObject("FA_AvalancheCrack");
                voice.transform.SetParent(transform, false);
                _crack = voice.AddComponent<AudioSource>();
                _crack.spatialBlend = 1f;
                _crack.rolloffMode = AudioRolloffMode.Logarithmic;
                _crack.minDistance = 200f;
                _crack.maxDistance = 2500f;
                _crack.dopplerLevel = 0f;
                _crack.playOnAwake = false;
                _crack.outputAudioMixerGroup = FinalAscentLarder.Bus();
                _crackMuffle = voice.AddComponent<AudioLowPassFilter>();
            }
            Vector3 at = slide.Flow.Source + Vector3.up * 3f;
            _crack.transform.position = at;
            Camera eye = Eye();
            float distance = eye != null ? Vector3.Distance(eye.transform.position, at) : MuffleFar;
            float nearness = Mathf.InverseLerp(MuffleFar, HearNear, distance);
            // 500 Hz far away, up to 500 × 24 = 12000 Hz close by.
            _crackMuffle.cutoffFrequency = 500f * Mathf.Pow(24f, nearness * nearness);
            _crack.pitch = slide.Snowy ? 1f : 0.95f;
            _crack.PlayOneShot(clip, 0.5f);
        }

        /// <summary>
        /// Dust only: while cells move within CrackleReach, plays a random chunk at one of them,
        /// more often the nearer the mass is.
        /// </summary>
        private void Crackle(Slide slide, Vector3 ear)
        {
            if (slide.Snowy || Time.time < _crackleAt || slide.Active.Count == 0 || slide.Gap > CrackleReach || FinalAscentWeatherApi.Muted(Key)) return;
            // Interval of 0.5..1.2 s scaled from 1 to 3 by distance; at 40 m it is 1 to 2.4 s.
            _crackleAt = Time.time + UnityEngine.Random.Range(0.5f, 1.2f) * Mathf.Lerp(1f, 3f, slide.Gap / CrackleReach);
            Bit(ChunkClip(UnityEngine.Random.Range(0, ChunkCount)), Spot(slide, ear, 6), 10f, UnityEngine.Random.Range(0.8f, 1.1f), UnityEngine.Random.Range(0.12f, 0.2f));
        }

        /// <summary>
        /// Takes the nearest of a few random active cells, favouring near ones without scanning
        /// them all; Active must not be empty.
        /// </summary>
        private static Vector3 Spot(Slide slide, Vector3 ear, int tries)
        {
            int best = -1;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < tries; i++)
            {
                int cell = slide.Active[UnityEngine.Random.Range(0, slide.Active.Count)];
                float distance = Vector3.Distance(slide.Flow.Point(cell), ear);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = cell;
                }
            }
            return slide.Flow.Point(best) + Vector3.up;
        }

        /// <summary>
        /// Creates sources up to CrackleVoices, then cycles through them; moving a reused source
        /// also moves any sound it is still playing.
        /// </summary>
        private void Bit(AudioClip clip, Vector3 at, float minDistance, float pitch, float loud)
        {
            if (clip == null) return;
            if (_bits.Count < CrackleVoices)
            {
                GameObject voice = new GameObject("FA_AvalancheBit");
                voice.transform.SetParent(transform, false);
                AudioSource source = voice.AddComponent<AudioSource>();
                source.spatialBlend = 1f;
                source.rolloffMode = AudioRolloffMode.Logarithmic;
                source.maxDistance = 160f;
                source.dopplerLevel = 0f;
                source.playOnAwake = false;
                source.outputAudioMixerGroup = FinalAscentLarder.Bus();
                _bits.Add(source);
            }
            AudioSource bit = _bits[_bit++ % _bits.Count];
            bit.transform.position = at;
            bit.minDistance = minDistance;
            bit.pitch = pitch;
            bit.PlayOneShot(clip, loud);
        }

        /// <summary>
        /// A 34 s loop at DeepRate: three noise streams from one xorshift state feed a high-passed
        /// brown rumble, a 65–150 Hz band and a 170–400 Hz band, soft-clipped and smoothed, with a
        /// little hiss, all shaped by slowly drifting curves.
        /// </summary>
        private static AudioClip RumbleClip()
        {
            if (_rumble != null) return _rumble;
            System.Random dice = new System.Random(61);
            uint noise = 1597334677u;
            // length is the loop; the extra 5512 samples, half a second, are folded over its
            // start.
            int length = 374850;
            float[] raw = new float[length + 5512];
            // The 0.1 s pad keeps swell[block + 1] in range: blocks of 110 samples are slightly
            // shorter than the 110.25 a hundredth of a second takes, which here adds about eight
            // blocks.
            float seconds = raw.Length / 11025f + 0.1f;
            float[] swell = Drift(dice, seconds, 0.35f, 1f, 1.2f, 3.5f);
            float[] growl = Drift(dice, seconds, 0.5f, 1f, 0.2f, 0.8f);
            float[] grind = Drift(dice, seconds, 0.5f, 1f, 0.15f, 0.6f);
            float leak = Mathf.Exp(-0.022796137f);
            float brownCut = Pole(65f, 11025f);
            float lowTop = Pole(150f, 11025f);
            float lowFloor = Pole(65f, 11025f);
            float midTop = Pole(400f, 11025f);
            float midFloor = Pole(170f, 11025f);
            float hissTop = Pole(1000f, 11025f);
            float hissFloor = Pole(450f, 11025f);
            float soften = Pole(1200f, 11025f);
            float dcCut = Pole(40f, 11025f);
            float brown = 0f, brownLow = 0f, low1 = 0f, low2 = 0f, mid1 = 0f, mid2 = 0f;
            float hiss1 = 0f, hiss2 = 0f, soft1 = 0f, soft2 = 0f, dc = 0f;
            for (int block = 0; block * 110 < raw.Length; block++)
            {
                float sw = swell[block];
                float gr = growl[block];
                float gd = grind[block];
                float swStep = (swell[block + 1] - sw) / 110f;
                float grStep = (growl[block + 1] - gr) / 110f;
                float gdStep = (grind[block + 1] - gd) / 110f;
                // The drift values are stepped linearly across each block.
                for (int end = Mathf.Min(raw.Length, (block + 1) * 110), i = block * 110; i < end; i++)
                {
                    noise ^= noise << 13;
                    noise ^= noise >> 17;
                    noise ^= noise << 5;
                    // Scales the signed 32-bit value to about −1..1; the second and third whites
                    // rotate and multiply the same state to get further values from one step.
                    float white1 = (int)noise * 4.656613e-10f;
                    float white2 = (int)(noise << 16 | noise >> 16) * 4.656613e-10f;
                    float white3 = (int)(noise * 2654435761u) * 4.656613e-10f;
                    // Leaky sum of white noise; subtracting its 65 Hz low-pass below keeps out
                    // slow drift.
                    brown = brown * leak + white1 * 0.1414f;
                    brownLow += (brown - brownLow) * brownCut;
                    low1 += (white1 - low1) * lowTop;
                    low2 += (white1 - low2) * lowFloor;
                    mid1 += (white2 - mid1) * midTop;
                    mid2 += (white2 - mid2) * midFloor;
                    // The difference of two one-pole low-passes passes the band between their
                    // cutoffs.
                    float body = ((brown - brownLow) * 0.55f + (low1 - low2) * 0.75f * gr + (mid1 - mid2) * 1.5f * gd) * 1.4f * (0.5f + sw);
                    // x / (1 + |x|) soft-limits loud peaks toward ±1.
                    float soft = body / (1f + (body > 0f ? body : -body));
                    soft1 += (soft - soft1) * soften;
                    soft2 += (soft1 - soft2) * soften;
                    hiss1 += (white3 - hiss1) * hissTop;
                    hiss2 += (white3 - hiss2) * hissFloor;
                    float mix = soft2 + (hiss1 - hiss2) * 0.085f * sw * sw;
                    // Subtracting a 40 Hz low-pass removes any DC offset.
                    dc += (mix - dc) * dcCut;
                    raw[i] = (mix - dc) * sw;
                    sw += swStep;
                    gr += grStep;
                    gd += gdStep;
                }
            }
            // Fold makes the loop seamless, RideNoise tames peaks, and Clip normalises the peak to
            // 0.9.
            float[] folded = Fold(raw, length);
            RideNoise(folded, DeepRate, 2.8f);
            _rumble = Clip("FA_AvalancheTosen", folded, DeepRate);
            return _rumble;
        }

        /// <summary>
        /// A 19 s loop at HalfRate: a doubly filtered 70–260 Hz band plus a bright 400–2600 Hz grit
        /// whose level follows the low band's envelope and two drifting curves.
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
            float[] rattle = Drift(dice, seconds, 0.35f, 1f, 0.03f, 0.2f);
            float[] flutter = Drift(dice, seconds, 0.35f, 1f, 0.05f, 0.3f);
            float lowTop = Pole(260f, 22050f);
            float lowFloor = Pole(70f, 22050f);
            float highTop = Pole(2600f, 22050f);
            float highFloor = Pole(400f, 22050f);
            float follow = Pole(20f, 22050f);
            float low1 = 0f, low2 = 0f, low3 = 0f, low4 = 0f;
            float high1 = 0f, high2 = 0f, high3 = 0f, high4 = 0f, envelope = 0f;
            for (int block = 0; block * 220 < raw.Length; block++)
            {
                float sw = swell[block];
                float grit = rattle[block] + flutter[block];
                float swStep = (swell[block + 1] - sw) / 220f;
                float gritStep = (rattle[block + 1] + flutter[block + 1] - grit) / 220f;
                for (int end = Mathf.Min(raw.Length, (block + 1) * 220), i = block * 220; i < end; i++)
                {
                    noise ^= noise << 13;
                    noise ^= noise >> 17;
                    noise ^= noise << 5;
                    float white1 = (int)noise * 4.656613e-10f;
                    float white2 = (int)(noise << 16 | noise >> 16) * 4.656613e-10f;
                    low1 += (white1 - low1) * lowTop;
                    low2 += (low1 - low2) * lowTop;
                    low3 += (low2 - low3) * lowFloor;
                    low4 += (low3 - low4) * lowFloor;
                    // Two stacked low-passes minus two more at a lower cutoff give a steeper band
                    // than one pair.
                    float low = (low2 - low4) * 9f;
                    high1 += (white2 - high1) * highTop;
                    high2 += (high1 - high2) * highTop;
                    high3 += (high2 - high3) * highFloor;
                    high4 += (high3 - high4) * highFloor;
                    // Envelope follower at 20 Hz; the grit is louder where the low band is.
                    envelope += ((low > 0f ? low : -low) - envelope) * follow;
                    float high = (high2 - high4) * 1.6f * grit * (0.3f + envelope);
                    raw[i] = (low * 0.7f + high) * sw;
                    sw += swStep;
                    grit += gritStep;
                }
            }
            float[] folded = Fold(raw, length);
            RideNoise(folded, HalfRate, 2.8f);
            _roar = Clip("FA_AvalancheBrausen", folded, HalfRate);
            return _roar;
        }

        /// <summary>
        /// A 17 s loop at DeepRate: impacts at random times with drifting density over a filtered
        /// brown bed that ducks under each hit.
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
            float[] rate = Drift(dice, seconds, 0.4f, 1.6f, 0.6f, 3f);
            float[] bed = Drift(dice, seconds, 0.5f, 1f, 0.8f, 2.5f);
            // Exponential gaps give on average 2.6 hits per second, scaled by the rate curve.
            float at = Next(dice, 2.6f);
            while (at < seconds)
            {
                float pick = (float)dice.NextDouble();
                // Squaring makes small impacts common and large ones rare.
                float size = pick * pick;
                float loud = 0.65f + 0.35f * size;
                int sample = (int)(at * 11025f);
                Impact(hits, sample, size, loud, dice, ref noise);
                // 30 % of impacts get a weaker echo 60 to 220 ms later.
                if (dice.NextDouble() < 0.3)
                {
                    sample += (int)(11025f * (0.06f + 0.16f * (float)dice.NextDouble()));
                    Impact(hits, sample, size * 0.7f, loud * (0.5f + 0.3f * (float)dice.NextDouble()), dice, ref noise);
                }
                at += Next(dice, 2.6f * rate[(int)(at * 100f)]);
            }
            float bedTop = Pole(150f, 11025f);
            float bedFloor = Pole(55f, 11025f);
            // The attack coefficient is much larger than the release one, so the envelope jumps
            // with a hit and falls back slowly; an envelope of 1 cuts the bed to 1 / (1 + 4) = a
            // fifth.
            float attack = 1f - Mathf.Exp(-0.01814059f);
            float release = 1f - Mathf.Exp(-0.00060468627f);
            float brown = 0f, bed1 = 0f, bed2 = 0f, envelope = 0f;
            for (int i = 0; i < raw.Length; i++)
            {
                brown = brown * 0.92f + White(ref noise) * 0.1f;
                bed1 += (brown - bed1) * bedTop;
                bed2 += (bed1 - bed2) * bedFloor;
                float hit = hits[i];
                float level = hit > 0f ? hit : -hit;
                envelope += (level - envelope) * (level > envelope ? attack : release);
                // bed is indexed at 100 values per second.
                raw[i] = (bed1 - bed2) * 1.5f * bed[i * 100 / 11025] / (1f + envelope * 4f) + hit;
            }
            float[] folded = Fold(raw, length);
            Ride(folded, DeepRate, 2.7f, 0, folded.Length);
            _impact = Clip("FA_AvalancheWucht", folded, DeepRate);
            return _impact;
        }

        /// <summary>
        /// One impact from three tables: the main body chosen by jittered size, a press layer
        /// longer for bigger hits, and a short click from the DeepSet pair.
        /// </summary>
        private static void Impact(float[] into, int at, float size, float loud, System.Random dice, ref uint noise)
        {
            float[][] deep = Deep();
            float weight = size + 0.3f * ((float)dice.NextDouble() - 0.5f);
            // Weight above 0.45 uses the dark table, above 0.15 the mid one, else the light one.
            float[] table = weight > 0.45f ? deep[DeepDark] : weight > 0.15f ? deep[DeepMid] : deep[DeepLight];
            Play(into, at, table, 0.005f + 0.005f * size, 0.05f + 0.11f * size, loud, DeepRate, ref noise);
            Play(into, at, deep[DeepPress], 0.015f + 0.02f * size, 0.1f + 0.15f * size, loud * (0.3f + 0.5f * size), DeepRate, ref noise);
            Play(into, at, deep[DeepSet + dice.Next(2)], 0.004f + 0.002f * (float)dice.NextDouble(), 0.018f + 0.017f * (float)dice.NextDouble(), loud * 0.3f, DeepRate, ref noise);
        }

        /// <summary>
        /// A 17 s loop at Rate: four random event streams, chips about 100/s, lumps 12/s, sprays
        /// 5/s and cascades 0.6/s, share one drifting rate curve, so all thin out and thicken
        /// together.
        /// </summary>
        private static AudioClip RubbleClip()
        {
            if (_rubble != null) return _rubble;
            System.Random dice = new System.Random(68);
            uint noise = 2246822519u;
            int length = 749700;
            float[] raw = new float[length + 22050];
            float seconds = raw.Length / 44100f;
            float[] rate = Drift(dice, seconds, 0.3f, 1.5f, 0.5f, 2.5f);
            float chipAt = Next(dice, 100f);
            while (chipAt < seconds)
            {
                float pick = (float)dice.NextDouble();
                Chip(raw, (int)(chipAt * 44100f), 0.1f + 0.4f * pick * pick, 1.8f, dice, ref noise);
                chipAt += Next(dice, 100f * rate[(int)(chipAt * 100f)]);
            }
            float lumpAt = Next(dice, 12f);
            while (lumpAt < seconds)
            {
                float pick = (float)dice.NextDouble();
                Lump(raw, (int)(lumpAt * 44100f), 0.3f + 0.6f * pick, dice, ref noise);
                lumpAt += Next(dice, 12f * rate[(int)(lumpAt * 100f)]);
            }
            float sprayAt = Next(dice, 5f);
            while (sprayAt < seconds)
            {
                float pick = (float)dice.NextDouble();
                Spray(raw, sprayAt, 0.2f + 0.6f * pick * pick, 3 + dice.Next(8), 0.01f + 0.05f * (float)dice.NextDouble(), dice, ref noise);
                sprayAt += Next(dice, 5f * rate[(int)(sprayAt * 100f)]);
            }
            float cascadeAt = Next(dice, 0.6f);
            while (cascadeAt < seconds)
            {
                Cascade(raw, cascadeAt, 0.45f + 0.35f * (float)dice.NextDouble(), dice, ref noise);
                cascadeAt += Next(dice, 0.6f * rate[(int)(cascadeAt * 100f)]);
            }
            float[] folded = Fold(raw, length);
            // Peaks are limited against the RMS of the whole clip.
            Ride(folded, Rate, 2.5f, 0, folded.Length);
            _rubble = Clip("FA_AvalancheGeroell", folded, Rate);
            return _rubble;
        }

        /// <summary>
        /// A 2.5 s one-shot per variant: a blow and cascade, a second weaker pair 0.25–0.55 s
        /// later, then chips that thin out and fade toward 2.4 s.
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
                float pick = (float)dice.NextDouble();
                Chip(raw, (int)(at * 44100f), 0.3f * pick * pick, 1f - at / 2.4f, dice, ref noise);
                // From about 63 chips per second at the start down to about 6 near the end, each
                // quieter as time passes.
                at += Next(dice, 60f * (1f - at / 2.4f) + 4f);
            }
            // The ceiling is set from the first half second, the loud start, before a 0.1 s fade
            // at the end.
            Ride(raw, Rate, 3f, 0, 22050);
            Taper(raw, 4410);
            Chunks[which] = Clip("FA_AvalancheBrocken" + which.ToString(), raw, Rate);
            return Chunks[which];
        }

        /// <summary>
        /// A 4.5 s one-shot at Rate: sharp grains, a run of eight crackles with growing gaps, two
        /// low thumps, a crumble of chips and cascades, then filtered noise layers for crack, hiss
        /// and bed.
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
            float at = 0.01f;
            float loud = 1f;
            // Each crackle is 0.8 times as loud as the one before, the eighth about 0.21.
            for (int i = 0; i < 8; i++)
            {
                at += (0.012f + 0.05f * (float)dice.NextDouble()) * (1f + 0.35f * i);
                Grain(raw, (int)(at * 44100f), 700f + 2300f * (float)dice.NextDouble(), 0.0008f, 0.004f + 0.01f * (float)dice.NextDouble(), loud, ref noise);
                loud *= 0.8f;
            }
            Thump(raw, start + 441, 85f, 0.025f, 0.35f, 1.2f, ref noise);
            Thump(raw, start + 11025, 70f, 0.04f, 0.45f, 0.7f, ref noise);
            float chipAt = 0.15f;
            while (chipAt < 4.3f)
            {
                float pick = (float)dice.NextDouble();
                // Fades in over 1.2 s after 0.15 s and out over the last 1.8 s before 4.3 s.
                float level = Mathf.Clamp01((chipAt - 0.15f) / 1.2f) * Mathf.Clamp01((4.3f - chipAt) / 1.8f);
                Chip(raw, (int)(chipAt * 44100f), 0.15f + 0.55f * pick * pick, level, dice, ref noise);
                if (dice.NextDouble() < 0.15) Lump(raw, (int)(chipAt * 44100f), level, dice, ref noise);
                // The chip rate climbs from 15 to 115 per second over the first 1.5 s.
                chipAt += Next(dice, 15f + 100f * Mathf.Clamp01((chipAt - 0.15f) / 1.5f));
            }
            Cascade(raw, 0.35f, 0.7f, dice, ref noise);
            Cascade(raw, 0.9f, 0.8f, dice, ref noise);
            Cascade(raw, 1.7f, 0.65f, dice, ref noise);
            float[] hissSwell = Drift(dice, 4.6f, 0.25f, 1f, 0.05f, 0.3f);
            float crackTop = Pole(120f, 44100f);
            float crackFloor = Pole(28f, 44100f);
            float hissCut = Pole(320f, 44100f);
            float bedTop = Pole(90f, 44100f);
            float bedFloor = Pole(35f, 44100f);
            float crackFade = Mathf.Exp(-1.7442875e-05f);
            float hissFade = Mathf.Exp(-1.2597631e-05f);
            float crackDecay = 1f, hissDecay = 1f;
            float crack1 = 0f, crack2 = 0f, crack3 = 0f, hiss1 = 0f, hiss2 = 0f, brown = 0f, bed1 = 0f, bed2 = 0f;
            for (int i = 0; i < raw.Length; i++)
            {
                float t = i / 44100f;
                float white = White(ref noise);
                crack1 += (white - crack1) * crackTop;
                crack2 += (crack1 - crack2) * crackTop;
                crack3 += (crack2 - crack3) * crackFloor;
                hiss1 += (white - hiss1) * hissCut;
                hiss2 += (hiss1 - hiss2) * hissCut;
                brown = brown * 0.995f + white * 0.1f;
                bed1 += (brown - bed1) * bedTop;
                bed2 += (bed1 - bed2) * bedFloor;
                float crackEnvelope;
                // Rises as t² to exactly 1 at 0.12 s, since 0.12² = 0.0144, then decays
                // exponentially per sample.
                if (t < 0.12f) crackEnvelope = t * t / 0.0144f;
                else
                {
                    crackDecay *= crackFade;
                    crackEnvelope = crackDecay;
                }
                float hissEnvelope;
                if (t < 0.3f) hissEnvelope = t / 0.3f;
                else
                {
                    hissDecay *= hissFade;
                    hissEnvelope = hissDecay;
                }
                // The bed enters from 0.2 s over 1.3 s and fades over 2.5 s toward 4.4 s.
                raw[i] += (crack2 - crack3) * 9f * crackEnvelope
                    + hiss2 * 4f * hissEnvelope * hissSwell[(int)(t * 100f)]
                    + (bed1 - bed2) * 0.8f * Mathf.Clamp01((t - 0.2f) / 1.3f) * Mathf.Clamp01((4.4f - t) / 2.5f);
            }
            // Ceiling from the RMS of the first second.
            Ride(raw, Rate, 4f, 0, Rate);
            Taper(raw, 2205);
            _crackClip = Clip("FA_AvalancheCrack", raw, Rate);
            return _crackClip;
        }

        /// <summary>
        /// A 21 s loop at HalfRate: white noise high-passed twice at 150 Hz, then split into a tone
        /// band whose cutoff follows the swell and a 450 Hz body, shaped by swell times gusts.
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
            float[] gusts = Drift(dice, seconds, 0.7f, 1f, 4f, 9f);
            float lowCut = Pole(150f, 22050f);
            float bodyCut = Pole(450f, 22050f);
            float low1 = 0f, low2 = 0f, tone1 = 0f, tone2 = 0f, body1 = 0f, body2 = 0f;
            for (int block = 0; block * 220 < raw.Length; block++)
            {
                float level = swell[block] * gusts[block];
                float levelStep = (swell[block + 1] * gusts[block + 1] - level) / 220f;
                // Swell 0.5 gives a 1500 Hz cutoff and swell 1 gives 3000 Hz.
                float toneCut = Pole(1500f * Mathf.Pow(2f, (swell[block] - 0.5f) * 2f), 22050f);
                for (int end = Mathf.Min(raw.Length, (block + 1) * 220), i = block * 220; i < end; i++)
                {
                    float white = White(ref noise);
                    low1 += (white - low1) * lowCut;
                    float high1 = white - low1;
                    low2 += (high1 - low2) * lowCut;
                    float high2 = high1 - low2;
                    tone1 += (high2 - tone1) * toneCut;
                    tone2 += (tone1 - tone2) * toneCut;
                    body1 += (high2 - body1) * bodyCut;
                    body2 += (body1 - body2) * bodyCut;
                    raw[i] = (tone2 * 0.5f + body2 * 1.4f) * level;
                    level += levelStep;
                }
            }
            float[] folded = Fold(raw, length);
            RideNoise(folded, HalfRate, 2.8f);
            _powder = Clip("FA_AvalanchePulver", folded, HalfRate);
            return _powder;
        }

        /// <summary>
        /// A 19 s loop at DeepRate: settling thumps at about 0.45 per second with drifting density,
        /// 40 % with a quieter echo, over a low filtered bed that follows the same curve.
        /// </summary>
        private static AudioClip SettleClip()
        {
            if (_settle != null) return _settle;
            System.Random dice = new System.Random(73);
            uint noise = 2891336453u;
            int length = 209475;
            float[] raw = new float[length + 5512];
            float seconds = raw.Length / 11025f;
            float[] rate = Drift(dice, seconds, 0.5f, 1.5f, 1f, 4f);
            float[][] deep = Deep();
            float at = Next(dice, 0.45f);
            while (at < seconds)
            {
                float pick = (float)dice.NextDouble();
                float loud = 0.5f + 0.5f * pick;
                int sample = (int)(at * 11025f);
                // Each echo comes 0.15–0.4 s later at 0.55 times the loudness.
                for (int echoes = dice.NextDouble() < 0.4 ? 2 : 1; echoes > 0; echoes--)
                {
                    Play(raw, sample, deep[pick > 0.5f ? DeepPress : DeepDark], 0.02f + 0.02f * pick, 0.15f + 0.2f * pick, loud, DeepRate, ref noise);
                    Play(raw, sample, deep[DeepPuff], 0.015f + 0.01f * (float)dice.NextDouble(), 0.05f + 0.04f * (float)dice.NextDouble(), loud * 0.25f, DeepRate, ref noise);
                    sample += (int)(11025f * (0.15f + 0.25f * (float)dice.NextDouble()));
                    loud *= 0.55f;
                }
                at += Next(dice, 0.45f * rate[(int)(at * 100f)]);
            }
            float bedTop = Pole(110f, 11025f);
            float bedFloor = Pole(50f, 11025f);
            float brown = 0f, bed1 = 0f, bed2 = 0f;
            for (int i = 0; i < raw.Length; i++)
            {
                brown = brown * 0.92f + White(ref noise) * 0.1f;
                bed1 += (brown - bed1) * bedTop;
                bed2 += (bed1 - bed2) * bedFloor;
                raw[i] += (bed1 - bed2) * 0.6f * rate[i * 100 / 11025];
            }
            float[] folded = Fold(raw, length);
            Ride(folded, DeepRate, 2.7f, 0, folded.Length);
            _settle = Clip("FA_AvalancheSetzen", folded, DeepRate);
            return _settle;
        }

        /// <summary>
        /// A 4 s one-shot at Rate: a bright snap of grains, a low grain and three soft thumps, then
        /// a 25–70 Hz thud and a band of hiss that swells in and fades out.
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
            float thudTop = Pole(70f, 44100f);
            float thudFloor = Pole(25f, 44100f);
            float lowCut = Pole(200f, 44100f);
            float hissCut = Pole(1800f, 44100f);
            float fade = Mathf.Exp(-5.0390525e-05f);
            float decay = 1f;
            float thud1 = 0f, thud2 = 0f, thud3 = 0f, low1 = 0f, low2 = 0f, hiss1 = 0f, hiss2 = 0f;
            // The thud starts 441 + 661 = 1102 samples, 25 ms, into the clip.
            int thudStart = start + 661;
            for (int i = 0; i < raw.Length; i++)
            {
                float t = (i - thudStart) / 44100f;
                float white = White(ref noise);
                thud1 += (white - thud1) * thudTop;
                thud2 += (thud1 - thud2) * thudTop;
                thud3 += (thud2 - thud3) * thudFloor;
                low1 += (white - low1) * lowCut;
                low2 += (low1 - low2) * lowCut;
                // Subtracting the 200 Hz low-pass makes a high-pass, and the 1800 Hz low-pass
                // closes the band.
                hiss1 += (white - low2 - hiss1) * hissCut;
                hiss2 += (hiss1 - hiss2) * hissCut;
                float thudEnvelope;
                if (t < 0f) thudEnvelope = 0f;
                else if (t < 0.07f) thudEnvelope = Smooth(t / 0.07f);
                else
                {
                    decay *= fade;
                    thudEnvelope = decay;
                }
                // Measured from the thud start: silent until 0.3 s, rising smoothly until 1.8 s,
                // then falling linearly to 0 at 4 s.
                float hissEnvelope = t < 0.3f ? 0f : t < 1.8f ? Smooth((t - 0.3f) / 1.5f) : Mathf.Clamp01((4f - t) / 2.2f);
                raw[i] += (thud2 - thud3) * 12f * thudEnvelope + hiss2 * 0.5f * hissEnvelope;
            }
            Ride(raw, Rate, 4f, 0, Rate);
            Taper(raw, 2205);
            _snowCrack = Clip("FA_AvalancheSnowCrack", raw, Rate);
            return _snowCrack;
        }

        /// <summary>
        /// A low thump with a short grain on top, both randomised in pitch and shape.
        /// </summary>
        internal static void Blow(float[] into, int at, float loud, System.Random dice, ref uint noise)
        {
            Thump(into, at, 90f + 90f * (float)dice.NextDouble(), 0.005f + 0.004f * (float)dice.NextDouble(), 0.06f + 0.1f * (float)dice.NextDouble(), loud, ref noise);
            Grain(into, at, 160f + 160f * (float)dice.NextDouble(), 0.004f + 0.002f * (float)dice.NextDouble(), 0.015f + 0.02f * (float)dice.NextDouble(), loud * 0.8f, ref noise);
        }

        /// <summary>
        /// Sprays 3 to 8 bursts; each later one comes after a growing gap, smaller and with fewer
        /// chips, at least one.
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
        /// One full chip at the start and count − 1 quieter ones within spread seconds, bunched
        /// toward the start; sizes above 0.45 add a lump.
        /// </summary>
        internal static void Spray(float[] into, float at, float size, int count, float spread, System.Random dice, ref uint noise)
        {
            int start = (int)(at * 44100f);
            Chip(into, start, size, 1f, dice, ref noise);
            for (int i = 1; i < count; i++)
            {
                float pick = (float)dice.NextDouble();
                Chip(into, start + (int)(pick * pick * spread * 44100f), size * (0.25f + 0.75f * (float)dice.NextDouble()), 0.75f, dice, ref noise);
            }
            if (size > 0.45f) Lump(into, start + dice.Next(220), size * 1.1f, dice, ref noise);
        }

        /// <summary>
        /// A low grain between 130.5 and 450 Hz.
        /// </summary>
        internal static void Lump(float[] into, int at, float loud, System.Random dice, ref uint noise)
        {
            float hz = 450f * Mathf.Pow(0.29f, (float)dice.NextDouble());
            float rise = 0.003f + 0.003f * (float)dice.NextDouble();
            float decay = 0.01f + 0.018f * (float)dice.NextDouble();
            Grain(into, at, hz, rise, decay, loud, ref noise);
        }

        /// <summary>
        /// Bigger chips are lower, longer and louder: depth sets 2600 Hz down to 260 Hz, length
        /// sets the decay from 3 ms to about 25 ms, and above 1300 Hz loudness drops, to 0.71 at
        /// 2600 Hz.
        /// </summary>
        internal static void Chip(float[] into, int at, float size, float level, System.Random dice, ref uint noise)
        {
            float depth = Mathf.Clamp01(0.65f * size + 0.35f * (float)dice.NextDouble());
            float hz = 2600f * Mathf.Pow(0.1f, depth);
            float length = Mathf.Clamp01(0.75f * size + 0.25f * (float)dice.NextDouble());
            float decay = 0.003f * Mathf.Pow(8.3f, length);
            float rise = 0.0006f + 0.003f * size + 0.0006f * (float)dice.NextDouble();
            float loud = level * (0.25f + 0.75f * size) * (0.6f + 0.4f * (float)dice.NextDouble());
            Grain(into, at, hz, rise, decay, hz > 1300f ? loud * Mathf.Sqrt(1300f / hz) : loud, ref noise);
        }

        // One noise grain from the band nearest to hz, dithered between the two neighbouring bands.
        internal static void Grain(float[] into, int at, float hz, float rise, float decay, float loud, ref uint noise)
        {
            // E.g. 400 Hz gives band 6.46, so band 6 with a 46 % chance of band 7.
            float band = Mathf.Log(hz / BankLowest) / Mathf.Log(BankStep);
            int index = (int)band;
            noise ^= noise << 13;
            noise ^= noise >> 17;
            noise ^= noise << 5;
            // The top 24 bits of the state give a uniform value in [0, 1) for the dither.
            if ((noise >> 8) * 5.9604645e-08f < band - index) index++;
            index = index < 0 ? 0 : index >= BankBands ? BankBands - 1 : index;
            // Grains are added at 0.15 of the given loudness.
            Play(into, at, Bank()[index], rise, decay, loud * 0.15f, Rate, ref noise);
        }

        /// <summary>
        /// The pitch only picks the table: below 130 Hz the 100 Hz thump table, else the 170 Hz
        /// one, added at 0.6 loudness.
        /// </summary>
        internal static void Thump(float[] into, int at, float hz, float rise, float decay, float loud, ref uint noise)
        {
            Play(into, at, Bank()[hz < 130f ? BankBands : BankBands + 1], rise, decay, loud * 0.6f, Rate, ref noise);
        }

        /// <summary>
        /// Adds one enveloped burst from a looping table at a random start: smoothstep rise over
        /// rise seconds, then exponential decay with time constant decay, cut after four constants
        /// (about 1.8 %); writes stop at the buffer end.
        /// </summary>
        internal static void Play(float[] into, int at, float[] table, float rise, float decay, float loud, int rate, ref uint noise)
        {
            noise ^= noise << 13;
            noise ^= noise >> 17;
            noise ^= noise << 5;
            // The table length must be a power of two for this mask.
            int mask = table.Length - 1;
            int read = (int)noise & mask;
            int riseSamples = Mathf.Max(1, (int)(rise * rate));
            int peak = Mathf.Min(into.Length, at + riseSamples);
            int end = Mathf.Min(into.Length, peak + (int)(decay * rate * 4f));
            float step = 1f / riseSamples;
            float fade = Mathf.Exp(-1f / (decay * rate));
            float ramp = 0f;
            for (int i = at; i < peak; i++)
            {
                ramp += step;
                into[i] += table[read] * loud * ramp * ramp * (3f - 2f * ramp);
                read = read + 1 & mask;
            }
            float level = loud;
            for (int i = peak; i < end; i++)
            {
                level *= fade;
                into[i] += table[read] * level;
                read = read + 1 & mask;
            }
        }

        /// <summary>
        /// Smoothstep of u, for u in 0..1.
        /// </summary>
        private static float Smooth(float u)
        {
            return u * u * (3f - 2f * u);
        }

        // Noise tables: BankBands band-passed bands a third apart, then two low-passed thump tables.
        internal static float[][] Bank()
        {
            // Fixed seed, so a rebuild after Release gives identical tables.
            if (_bank != null) return _bank;
            float[][] bank = new float[BankBands + 2][];
            uint noise = 2891336453u;
            for (int band = 0; band < bank.Length; band++)
            {
                float[] table = new float[band < BankBands ? BankLength : 32768];
                for (int i = 0; i < table.Length; i++) table[i] = White(ref noise);
                // Bands are band-passed at q 1; the two thump tables get a steep low-pass at 100
                // and 170 Hz above a 40 Hz high-pass. Each table is then scaled to RMS 1.
                if (band < BankBands) Lap(table, 2, BankLowest * Mathf.Pow(BankStep, band), 1f, Rate);
                else Steep(table, band == BankBands ? 100f : 170f, 40f, Rate);
                bank[band] = Level(table);
            }
            _bank = bank;
            return bank;
        }

        /// <summary>
        /// Seven tables at DeepRate from a fixed seed: the first four steep low-pass, the last
        /// three band-pass, the last of them wider.
        /// </summary>
        internal static float[][] Deep()
        {
            if (_deep != null) return _deep;
            float[] tops = { 100f, 140f, 190f, 90f, 220f, 330f, 350f };
            float[] floors = { 50f, 60f, 70f, 50f };
            float[][] deep = new float[tops.Length][];
            uint noise = 2654435769u;
            for (int band = 0; band < deep.Length; band++)
            {
                float[] table = new float[DeepLength];
                for (int i = 0; i < table.Length; i++) table[i] = White(ref noise);
                if (band < floors.Length) Steep(table, tops[band], floors[band], DeepRate);
                else Lap(table, 2, tops[band], band == DeepPuff ? 0.7f : 1f, DeepRate);
                deep[band] = Level(table);
            }
            _deep = deep;
            return deep;
        }

        /// <summary>
        /// Two low-pass stages with q 0.5412 and 1.3066 form a fourth-order Butterworth low-pass,
        /// followed by a second-order Butterworth high-pass at floor.
        /// </summary>
        internal static void Steep(float[] table, float top, float floor, int rate)
        {
            Lap(table, 0, top, 0.5412f, rate);
            Lap(table, 0, top, 1.3066f, rate);
            Lap(table, 1, floor, 0.7071f, rate);
        }

        // Biquad over a looping table (kind 0 low-pass, 1 high-pass, 2 band-pass); the first lap only warms the filter.
        internal static void Lap(float[] table, int kind, float hz, float q, int rate)
        {
            float omega = 2f * Mathf.PI * hz / rate;
            float alpha = Mathf.Sin(omega) / (2f * q);
            float cos = Mathf.Cos(omega);
            float a0 = 1f + alpha;
            float b0, b1;
            if (kind == 0)
            {
                b0 = (1f - cos) / 2f;
                b1 = 1f - cos;
            }
            else if (kind == 1)
            {
                b0 = (1f + cos) / 2f;
                b1 = -(1f + cos);
            }
            else
            {
                b0 = alpha;
                b1 = 0f;
            }
            // For the band-pass b2 is −alpha; for the other kinds it equals b0.
            float b2 = kind == 2 ? -alpha : b0;
            b0 /= a0;
            b1 /= a0;
            b2 /= a0;
            float a1 = -2f * cos / a0;
            float a2 = (1f - alpha) / a0;
            int mask = table.Length - 1;
            float x1 = 0f, x2 = 0f, y1 = 0f, y2 = 0f;
            // Output is written only in the second lap, so the samples after the wrap are filtered
            // with state from the table's own end and the loop joins without a step.
            for (int n = 0; n < 2 * table.Length; n++)
            {
                float x = table[n & mask];
                float y = b0 * x + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
                x2 = x1;
                x1 = x;
                y2 = y1;
                y1 = y;
                if (n > mask) table[n & mask] = y;
            }
        }

        /// <summary>
        /// Scales the table to RMS 1 in place; the tiny constant avoids dividing by zero for a
        /// silent table.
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
        /// Coefficient of a one-pole low-pass; 65 Hz at 11025 Hz gives about 0.0364.
        /// </summary>
        internal static float Pole(float hz, float rate)
        {
            return 1f - Mathf.Exp(-2f * Mathf.PI * hz / rate);
        }

        /// <summary>
        /// One xorshift step (13, 17, 5) on the state; the signed result is scaled to about −1..1.
        /// </summary>
        internal static float White(ref uint state)
        {
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            return (int)state * 4.656613e-10f;
        }

        /// <summary>
        /// Exponential gap with mean 1/perSecond for random event times; the 0.9999 factor caps a
        /// gap at about 9.2/perSecond, and perSecond is floored at 0.01.
        /// </summary>
        internal static float Next(System.Random dice, float perSecond)
        {
            return -Mathf.Log(1f - (float)dice.NextDouble() * 0.9999f) / Mathf.Max(0.01f, perSecond);
        }

        // A slowly wandering curve with 100 values per second between low and high.
        internal static float[] Drift(System.Random dice, float seconds, float low, float high, float least, float most)
        {
            // Two spare entries beyond the seconds let callers read one index past a block.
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
                // Raised-cosine ease from the old to the new random target over each segment of
                // least..most seconds.
                curve[i] = from + (to - from) * (0.5f - 0.5f * Mathf.Cos(Mathf.PI * progress));
                left--;
            }
            return curve;
        }

        // Limits peaks to crest times the RMS of the span from..to.
        internal static void Ride(float[] raw, int rate, float crest, int from, int to)
        {
            // Blocks of rate/400 samples: 110 at Rate, 27 at DeepRate.
            int block = rate / 400;
            int blocks = raw.Length / block + 1;
            float[] peak = new float[blocks];
            float[] energy = new float[blocks];
            Scan(raw, block, peak, energy);
            float[] gain = new float[blocks + 1];
            for (int i = 0; i <= blocks; i++) gain[i] = 1f;
            int first = from / block;
            int last = Mathf.Min(blocks, (to + block - 1) / block);
            // Limiting lowers the RMS, so the ceiling is measured again from the limited gains in
            // a second pass.
            for (int pass = 0; pass < 2; pass++)
            {
                double sum = 0d;
                for (int i = first; i < last; i++) sum += energy[i] * gain[i] * gain[i];
                float ceiling = crest * (float)Math.Sqrt(sum / ((last - first) * block));
                for (int i = 0; i < blocks; i++)
                {
                    if (peak[i] * gain[i] > ceiling) gain[i] = ceiling / peak[i];
                }
                Ease(gain, block, rate);
            }
            Apply(raw, block, gain);
        }

        // Limits peaks to crest times the RMS of the surrounding quarter second.
        private static void RideNoise(float[] raw, int rate, float crest)
        {
            int block = rate / 400;
            int blocks = raw.Length / block + 1;
            float[] peak = new float[blocks];
            float[] energy = new float[blocks];
            Scan(raw, block, peak, energy);
            // Prefix sums give each block's ±50-block window energy in constant time.
            double[] sums = new double[blocks + 1];
            for (int i = 0; i < blocks; i++) sums[i + 1] = sums[i] + energy[i];
            float[] gain = new float[blocks + 1];
            gain[blocks] = 1f;
            for (int i = 0; i < blocks; i++)
            {
                int from = Mathf.Max(0, i - 50);
                int to = Mathf.Min(blocks, i + 51);
                float ceiling = crest * (float)Math.Sqrt((sums[to] - sums[from]) / ((to - from) * block));
                gain[i] = peak[i] > ceiling ? ceiling / peak[i] : 1f;
            }
            Ease(gain, block, rate);
            Apply(raw, block, gain);
        }

        /// <summary>
        /// Per block: the peak absolute value and the sum of squares.
        /// </summary>
        private static void Scan(float[] raw, int block, float[] peak, float[] energy)
        {
            for (int b = 0; b < peak.Length; b++)
            {
                float top = 0f;
                float sum = 0f;
                for (int end = Mathf.Min(raw.Length, (b + 1) * block), i = b * block; i < end; i++)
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
        /// Only lowers gains: forward, a reduced gain recovers toward 1 with a 0.1 s time constant;
        /// backward, blocks before a reduction drop toward it, so limiting starts slightly ahead of
        /// a peak.
        /// </summary>
        private static void Ease(float[] gain, int block, int rate)
        {
            int last = gain.Length - 1;
            gain[last] = 1f;
            // At Rate one block recovers about 2.5 % of the distance to 1.
            float recover = 1f - Mathf.Exp(-block / (0.1f * rate));
            for (int i = 1; i <= last; i++)
                gain[i] = Mathf.Min(gain[i], gain[i - 1] + (1f - gain[i - 1]) * recover);
            for (int i = last - 1; i >= 0; i--)
                gain[i] = Mathf.Min(gain[i], gain[i + 1] + (1f - gain[i + 1]) * 0.4f);
        }

        private static void Apply(float[] raw, int block, float[] gain)
        {
            int last = gain.Length - 1;
            float current = gain[0];
            for (int b = 0; b < last; b++)
            {
                // Each block ramps linearly from the previous value to the smaller of its own and
                // the next gain; blocks at 1 on both sides are skipped.
                float next = Mathf.Min(gain[b], gain[b + 1]);
                if (current < 1f || next < 1f)
                {
                    int start = b * block;
                    int end = Mathf.Min(raw.Length, start + block);
                    float step = (next - current) / block;
                    float value = current;
                    for (int i = start; i < end; i++)
                    {
                        value += step;
                        raw[i] *= value;
                    }
                }
                current = next;
            }
        }

        // Cross-fades the tail over the head with equal power so the clip loops seamlessly.
        private static float[] Fold(float[] raw, int length)
        {
            int overlap = raw.Length - length;
            float[] folded = new float[length];
            // fadeIn and fadeOut are rotated by this angle each sample, tracing sine and cosine,
            // so their squares always sum to 1.
            float angle = Mathf.PI / 2f / overlap;
            float cos = Mathf.Cos(angle);
            float sin = Mathf.Sin(angle);
            float fadeIn = 0f;
            float fadeOut = 1f;
            for (int i = 0; i < overlap; i++)
            {
                folded[i] = raw[i] * fadeIn + raw[length + i] * fadeOut;
                float nextIn = fadeIn * cos + fadeOut * sin;
                fadeOut = fadeOut * cos - fadeIn * sin;
                fadeIn = nextIn;
            }
            // The rest is copied as is; the loop then wraps from raw's last loop sample into a
            // start that is mostly raw's own continuation.
            Array.Copy(raw, overlap, folded, overlap, length - overlap);
            return folded;
        }

        /// <summary>
        /// Linear fade to silence over the last fade samples; the final sample becomes 0.
        /// </summary>
        internal static void Taper(float[] raw, int fade)
        {
            for (int i = 0; i < fade; i++) raw[raw.Length - 1 - i] *= (float)i / fade;
        }

        /// <summary>
        /// Normalises the peak to 0.9 in place and creates a mono, non-streamed clip; the 0.0001
        /// floor avoids dividing by zero on silence.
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
        /// Adds a looping 3D voice whose distance attenuation is left to Sound, since the custom
        /// rolloff curve is a constant 1.
        /// </summary>
        private void Add(AudioClip clip, float loud, float near, float half, float power, float low, float high, float pitch, bool rolling = false)
        {
            if (clip == null) return;
            GameObject voice = new GameObject("FA_AvalancheVoice");
            voice.transform.SetParent(transform, false);
            AudioSource source = voice.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = true;
            source.volume = 0f;
            source.spatialBlend = 1f;
            source.spread = 90f;
            source.rolloffMode = AudioRolloffMode.Custom;
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, AnimationCurve.Constant(0f, 1f, 1f));
            source.maxDistance = HearFar;
            source.dopplerLevel = 0f;
            source.playOnAwake = false;
            source.outputAudioMixerGroup = FinalAscentLarder.Bus();
            AudioLowPassFilter muffle = voice.AddComponent<AudioLowPassFilter>();
            muffle.cutoffFrequency = low;
            source.pitch = pitch;
            // Random start within the first 90 %, so layers sharing a clip, like the two rubble
            // layers, do not start in step.
            source.time = UnityEngine.Random.Range(0f, clip.length * 0.9f);
            source.Play();
            _layers.Add(new Layer { Voice = source, Muffle = muffle, Loud = loud, Near = near, Half = half, Power = power, Low = low, High = high, Rolling = rolling });
        }

        /// <summary>
        /// Plays a named game sound on one reused 2D source, heard the same wherever the listener
        /// is.
        /// </summary>
        private void Shot(string clipName, float pitch, float loud)
        {
            if (FinalAscentWeatherApi.Muted(Key)) return;
            AudioClip clip = FinalAscentLarder.Sound(clipName);
            if (clip == null) return;
            if (_near == null)
            {
                GameObject voice = new GameObject("FA_AvalancheHit");
                voice.transform.SetParent(transform, false);
                _near = voice.AddComponent<AudioSource>();
                _near.spatialBlend = 0f;
                _near.playOnAwake = false;
                _near.outputAudioMixerGroup = FinalAscentLarder.Bus();
            }
            _near.pitch = pitch;
            _near.PlayOneShot(clip, loud);
        }

        /// <summary>
        /// Path of the first keyboard binding of the Jump action, or the space key when none is
        /// found.
        /// </summary>
        private static string JumpKeyPath()
        {
            UnityEngine.InputSystem.InputAction jump = UnityEngine.InputSystem.InputSystem.actions?.FindAction("Jump", false);
            if (jump != null)
            {
                foreach (UnityEngine.InputSystem.InputBinding binding in jump.bindings)
                {
                    string path = binding.effectivePath;
                    if (!string.IsNullOrEmpty(path) && path.Contains("<Keyboard>")) return path;
                }
            }
            return "<Keyboard>/space";
        }

        /// <summary>
        /// Creates the bottom-centre prompt on first show with the interact prompt's font and the
        /// jump key's sprite tag; later calls only toggle it.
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
                // Any failure while resolving the sprite keeps the plain "[Space]" text.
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
        /// The main camera's Camera, else Camera.main; may be null.
        /// </summary>
        private static Camera Eye()
        {
            Camera camera = MainCamera.instance != null ? MainCamera.instance.GetComponent<Camera>() : null;
            return camera != null ? camera : Camera.main;
        }

        public FinalAscentAvalanche() { }
    }
}
