/*
 * Runs a one-time sky show inside the frost weather. While the weather holds, the local player's
 * climb is sampled ten times a second. After two seconds on a frozen fall, the run is marked in
 * the room and a random seed goes out, by RPC when the player's view has the sync component and
 * locally otherwise. Show then seeds the comet plans, brings up the night and asks for a song.
 * Each frame, ShowFrame turns the live slots into global shader arrays, two point lights and a
 * camera-attached sky quad, and Music fades the song in and out while lowering the game's own
 * music.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    // The galaxy egg: climb a frozen fall in the frost weather and comets fly
    // over a night sky to music, once per run, for everyone.
    internal static class FinalAscentShockFrostGalaxy
    {
        private const string Tag = "[FinalAscent] Flash Freeze:";

        /// <summary>
        /// Because Watch only samples every CheckEvery seconds, the show fires between 2.0 s and
        /// about 2.1 s after the climb is first seen.
        /// </summary>
        private const float ClimbFor = 2f;             // fall climbed this long to fire
        private const float CheckEvery = 0.1f;

        /// <summary>
        /// Used compares the stored value with the current run id, so a room keeps the lock only
        /// for the run whose id it holds.
        /// </summary>
        internal const string RoomKey = "APOSFG";      // room lock, once per visit
        /// <summary>
        /// The scene handle for which _shown is valid; -1 matches no scene, so the first call to
        /// Fresh always takes the current scene.
        /// </summary>
        private static int _flagScene = -1;
        /// <summary>
        /// -1 means no qualifying climb is being timed; otherwise it is the Time.time when the
        /// climb was first seen.
        /// </summary>
        private static float _climbSince = -1f;

        private const string MusicFile = "gusty-garden-remix-qumu.mp3";
        private const string MusicKnob = "MusicVolume"; // PEAK music slider = -80 dB when left
        private const string FogShaderName = "GD/ScreenFog";
        /// <summary>
        /// StartMusic compares the mixer's MusicVolume value in dB with this, and at -79 dB or
        /// below the song is neither loaded nor played.
        /// </summary>
        private const float Silent = -79f;              // at this, the slider IS the off switch
        /// <summary>
        /// The song's own source volume once fully faded in; Music moves toward it at MusicLevel /
        /// MusicIn per second, which takes 2 s from silence.
        /// </summary>
        private const float MusicLevel = 0.25f;         // we instead duck the game's music
        private const float MusicIn = 2f;               //   under it, so the two never pile up
        /// <summary>
        /// The fade-out rate comes from the volume when the fade began (_fadeFrom), so every
        /// fade-out lasts this long whatever level it starts from.
        /// </summary>
        private const float MusicOut = 3f;
        /// <summary>
        /// The game's music is multiplied by Lerp(1, DuckTo, _musicVol / MusicLevel): 0.35 with the
        /// song at full, about 0.675 with the song at half (0.125).
        /// </summary>
        private const float DuckTo = 0.35f;
        private const float EggTime = 30f;              // egg time past the weather end
        /// <summary>
        /// Used only as the first value of _songEnds; Play replaces it with the clip's real length
        /// once the song starts.
        /// </summary>
        private const float SongLength = 110f;          // the hard cap of the song
        /// <summary>
        /// ShowFrame starts the wind-down when Time.time reaches _songEnds minus 3 s.
        /// </summary>
        private static float _songEnds;
        /// <summary>
        /// The scene handle at Show; ShowFrame ends the show once the active scene differs from it.
        /// </summary>
        private static int _showScene;
        /// <summary>
        /// Set by StartMusic and consumed by Music once loading has finished, so a song asked for
        /// mid-load starts as soon as it is ready.
        /// </summary>
        private static bool _musicWanted;
        private static bool _musicOn;
        /// <summary>
        /// True while the song fades out; StopWhy and the wind-down code both check it so a fade is
        /// started only once.
        /// </summary>
        private static bool _fading;
        private static float _musicVol;
        /// <summary>
        /// The volume at the moment the fade began, which fixes the fade-out rate.
        /// </summary>
        private static float _fadeFrom;
        /// <summary>
        /// The scene handle where the song was asked for; StopWhy fades the song when it differs.
        /// </summary>
        private static int _musicScene;
        private static AudioSource _music;
        private static AudioClip _clip;
        /// <summary>
        /// Nothing in the shown code sets this back to 0, so StartLoad starts at most one load, and
        /// a ready or failed result stays for later shows.
        /// </summary>
        private static int _load;                       // 0 none, 1 loading, 2 ready, 3 failed
        /// <summary>
        /// Stays 1 unless the song falls back to the plain bus; then the slider's dB goes to linear
        /// as 10^(dB/20), so -6 dB gives about 0.5.
        /// </summary>
        private static float _musicGain = 1f;           // the mixer's own music volume, read once
        /// <summary>
        /// Filled by Play with the game's music sources and their volumes; Unduck restores them and
        /// clears the list.
        /// </summary>
        private static readonly List<Ducked> DuckedList = new List<Ducked>();

        // The night: fades in and out around the show.
        private const float NightIn = 2.5f;
        /// <summary>
        /// EndShow waits at least 3 s after the wind-down begins, so NightWeight has reached 0
        /// before Night is switched off.
        /// </summary>
        private const float NightOut = 3f;
        internal const float NightHour = 0f;

        // The picture: the trails AND the sky dome, in ONE pass, so one shader
        // sees every comet and nearer cores hide farther ones.
        // Max 48 × 64 B = 3 KB per pass.
        private const int Most = 48;
        /// <summary>
        /// _planAt starts here, and NextPlan adds a gap before using it, so the first comet is due
        /// 15.039 to 15.18 s after _beatAt.
        /// </summary>
        private const float CometFrom = 15f;            // first at fall + 15 s
        private const float CometLate = 1.5f;
        /// <summary>
        /// Gaps average about 0.11 s, roughly nine comets a second, so up to 48 slots are held by
        /// comets lasting 3 to 6.5 s.
        /// </summary>
        private const float CometGapMin = 0.039f;       // gap added per comet
        private const float CometGapMax = 0.18f;
        /// <summary>
        /// Each comet's closest approach sits this far above the camera, picked uniformly per
        /// comet.
        /// </summary>
        private const float LayerLow = 300f;            // a comet sits
        private const float LayerHigh = 380f;           //   this high above the camera
        /// <summary>
        /// Fill sets size = RefDist / distance: a head 680 m away gets 0.5, which the width and
        /// brightness clamps then limit.
        /// </summary>
        private const float RefDist = 340f;             // full size and brightness at this distance
        /// <summary>
        /// The flight spans the circle where a comet at its height stands at 18° elevation: for a
        /// height of 340 m, reach = 340 / tan 18° ≈ 1046 m.
        /// </summary>
        private const float SkyLow = 18f;               // lowest elevation (degrees) a comet is seen at
        /// <summary>
        /// The sideways offset is Height × tan(Lane): at 70° and 340 m that is about 934 m, capped
        /// at 0.95 of the reach.
        /// </summary>
        private const float LaneMost = 70f;
        private const float YawMax = 12f;
        private const float DipMin = 1f;                // flight direction dipped below the
        private const float DipMax = 3f;                //   horizon, so the sky can catch it
        /// <summary>
        /// Width and brightness scale by size clamped to these ranges, so near comets are not
        /// oversized and far ones stay visible.
        /// </summary>
        private const float WidthLeast = 0.7f;
        private const float WidthMost = 1.5f;
        private const float BrightLeast = 0.8f;
        private const float BrightMost = 1.15f;
        /// <summary>
        /// SkyQuad lerps the material's gain from 1 to this as FinalAscentFlood.Under rises.
        /// </summary>
        private const float UnderGain = 0.35f;

        /// <summary>
        /// One comet drawn from the seeded dice; every client that gets the same seed draws the
        /// same sequence of plans.
        /// </summary>
        private struct Plan
        {
            public float At, Life, MaxLen, Width, Bright, Lane, Height, Yaw, Dip, Seed;
            public bool Big;
            public Color Tint, Hue;
        }

        /// <summary>
        /// When null, SkyQuad returns early and no sky quad is made; the comets still feed the
        /// global arrays and the lamps.
        /// </summary>
        internal static Shader CometShader;
        /// <summary>
        /// Set true by Show and false by EndShow; how far the night has faded in at any moment
        /// comes from NightWeight.
        /// </summary>
        internal static bool Night;

        private static readonly int HeadId = Shader.PropertyToID("_TfaCometHead");
        private static readonly int TailId = Shader.PropertyToID("_TfaCometTail");
        private static readonly int ColorId = Shader.PropertyToID("_TfaCometColor");
        private static readonly int InfoId = Shader.PropertyToID("_TfaCometInfo");
        private static readonly int CountId = Shader.PropertyToID("_TfaCometCount");
        private static readonly int GainId = Shader.PropertyToID("_Gain");
        private static readonly int WaterBelowId = Shader.PropertyToID("_WaterBelow");
        /// <summary>
        /// Comet colours are multiplied by Lerp(1, UnderTint, Under), so under water they lose red
        /// and keep blue.
        /// </summary>
        private static readonly Vector3 UnderTint = new Vector3(0.45f, 0.9f, 1f);

        /// <summary>
        /// NextPlan picks one of these ten colours per comet by index from the dice.
        /// </summary>
        private static readonly Color[] Palette = new Color[]
        {
            new Color(1.00f, 0.42f, 0.72f), new Color(1.00f, 0.86f, 0.25f),
            new Color(0.30f, 0.88f, 1.00f), new Color(0.40f, 1.00f, 0.42f),
            new Color(0.68f, 0.42f, 1.00f), new Color(1.00f, 0.58f, 0.20f),
            new Color(0.32f, 0.52f, 1.00f), new Color(1.00f, 0.32f, 0.36f),
            new Color(0.40f, 1.00f, 0.82f), new Color(1.00f, 0.95f, 0.70f),
        };
        /// <summary>
        /// Index i of these four arrays describes Slots[i]; Fill zeroes the head of every dead
        /// slot, and EndShow clears all four.
        /// </summary>
        private static readonly Vector4[] Heads = new Vector4[Most];
        private static readonly Vector4[] Tails = new Vector4[Most];
        private static readonly Vector4[] Colors = new Vector4[Most];
        private static readonly Vector4[] Infos = new Vector4[Most];
        /// <summary>
        /// _watching follows the weather, _shown is the per-island lock, and _showing spans from
        /// Show to EndShow, including the wind-down.
        /// </summary>
        private static bool _listening, _watching, _shown, _showing;
        /// <summary>
        /// _beatAt is the time origin for plan times; Play moves it to the song's start when no
        /// comet has flown yet.
        /// </summary>
        private static float _nextCheck, _showAt, _beatAt;
        /// <summary>
        /// Hosts the coroutine, the lamps and the music source; it is kept across scene loads.
        /// </summary>
        private static FinalAscentShockFrostGalaxyDriver _driver;
        private static int _flown;
        /// <summary>
        /// -1 while the show runs; otherwise the time the wind-down began, after which Launch
        /// starts no comets.
        /// </summary>
        private static float _outAt = -1f;
        /// <summary>
        /// Seeded from the shared seed, so plans match between clients, while flight positions
        /// still depend on each client's own camera.
        /// </summary>
        private static System.Random _dice;
        /// <summary>
        /// The camera position from the last frame with a camera; Launch and Fill measure
        /// everything from it.
        /// </summary>
        private static Vector3 _cam;
        private static bool _toldNoShader;
        /// <summary>
        /// A live comet. Its position is the point on its flight line seen at the view angle Ang0 +
        /// Spin × age from the camera.
        /// </summary>
        private class Slot
        {
            public bool Live;
            public float Born, Life;
            public Vector3 Close;        // closest point of the flight line to the camera
            public Vector3 Dir;
            /// <summary>
            /// The distance from the camera to Close, at least 1, so Along never scales by zero.
            /// </summary>
            public float Near;
            /// <summary>
            /// Ang0 is the starting view angle in radians, Spin its constant rate, and TailArc the
            /// longest tail as an angle.
            /// </summary>
            public float Ang0, Spin, TailArc, Width, Bright;
            public Color Tint, Hue;
            /// <summary>
            /// The tint in linear space, boosted by 2.2 (2.6 for big comets), with the width in w.
            /// </summary>
            public Vector4 Linear;
            public float Seed;
            public bool Big;
        }
        /// <summary>
        /// A game music source being lowered: Base is its own level and Wrote is the last volume
        /// set here.
        /// </summary>
        private sealed class Ducked
        {
            public AudioSource Source;
            public float Base;
            /// <summary>
            /// -1 until Duck first writes, so the first Duck always takes the source's current
            /// volume as its base.
            /// </summary>
            public float Wrote = -1f;
        }
        /// <summary>
        /// Show creates all 48 slots; Launch, Fill and Glow index them without null checks.
        /// </summary>
        private static readonly Slot[] Slots = new Slot[Most];
        /// <summary>
        /// A drawn plan that is not yet due stays here between frames, so no plan from the dice
        /// sequence is lost while waiting.
        /// </summary>
        private static Plan _pending;
        private static bool _hasPending;
        /// <summary>
        /// The running plan time: each plan adds its gap to it, in seconds after _beatAt.
        /// </summary>
        private static float _planAt;
        /// <summary>
        /// A horizontal unit vector picked once per show by FlightAxis.
        /// </summary>
        private static Vector3 _flight = Vector3.forward;

        // Two lights shine the comets on YOU: even slots take light 0,
        // odd slots light 1.
        private static readonly Light[] Lamps = new Light[2];
        /// <summary>
        /// Kept between frames, so a lamp with no live comets stays where it last was instead of
        /// jumping.
        /// </summary>
        private static readonly Vector3[] LampDir = { Vector3.up, Vector3.up };
        /// <summary>
        /// Each lamp sits LightReach metres from the camera; intensity is LightPeak × min(energy,
        /// 2) × night, at most 16.
        /// </summary>
        private const float LightReach = 16f;
        private const float LightRange = 45f;
        private const float LightPeak = 8f;
        /// <summary>
        /// Each frame the lamp colour moves by deltaTime × 3 toward its brightest comet's hue,
        /// about a third of the gap per second of frames.
        /// </summary>
        private const float HueFollow = 3f;
        /// <summary>
        /// The summed linear light of both lamps times this becomes the global glow vector.
        /// </summary>
        private const float GlowShare = 0.0025f;
        private static readonly int GlowId = Shader.PropertyToID("_TfaCometGlow");
        /// <summary>
        /// The quad is destroyed by EndShow; the material is kept and reused by later shows.
        /// </summary>
        private static GameObject _sky;
        private static Material _skyMat;

        /// <summary>
        /// Guarded so the handler is added only once, however often it is called.
        /// </summary>
        internal static void Listen()
        {
            if (_listening) return;
            _listening = true;

            // The weather's phases switch the watch on and off; the show itself
            // starts by the climb.
            FinalAscentShockFrost.PhaseChanged += OnPhase;
        }

        /// <summary>
        /// True only before the wind-down starts; the night fading out and the last comets still
        /// count as showing, but not as active.
        /// </summary>
        internal static bool Active
        {
            get { return _showing && _outAt < 0f; }
        }

        /// <summary>
        /// The phases themselves are ignored: watching follows whether the weather holds now, and
        /// any phase change restarts the climb timer.
        /// </summary>
        private static void OnPhase(FrostPhase from, FrostPhase to)
        {
            _watching = FinalAscentShockFrost.Holds;
            _climbSince = -1f;
            if (_watching) Wake();
        }

        /// <summary>
        /// The driver object is made once and kept across scene loads; later calls only enable it
        /// again.
        /// </summary>
        private static void Wake()
        {
            if (_driver == null)
            {
                GameObject g = new GameObject("FA_ShockFrostGalaxy");
                UnityEngine.Object.DontDestroyOnLoad(g);
                _driver = g.AddComponent<FinalAscentShockFrostGalaxyDriver>();
            }
            _driver.enabled = true;
        }

        /// <summary>
        /// Compares the active scene handle with the one _shown belongs to; a new handle clears
        /// _shown, so each island can show once.
        /// </summary>
        private static void Fresh()
        {
            int scene = (int)SceneManager.GetActiveScene().handle;
            if (scene == _flagScene) return;
            _flagScene = scene;
            _shown = false;          // the shown flag is per island
        }

        // Once per run: the run's id is kept in the room's properties, so every
        // player sees that the egg was used.
        private static bool Used()
        {
            // The local flag answers first, so a client that has shown needs no room lookup.
            if (_shown) return true;
            string who = FinalAscentRunIdKeep.Text;
            // With no run id, no room or no properties, only the local flag counts.
            if (who.Length == 0 || !PhotonNetwork.InRoom ||
                PhotonNetwork.CurrentRoom?.CustomProperties == null) return false;
            object found;
            return PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out found) &&
                   found is string s && s == who;
        }

        /// <summary>
        /// Offline, or with no run id, nothing is written, and the lock is only the local _shown.
        /// </summary>
        private static void MarkUsed()
        {
            string who = FinalAscentRunIdKeep.Text;
            if (who.Length == 0 || !PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
                return;
            PhotonNetwork.CurrentRoom.SetCustomProperties(
                new ExitGames.Client.Photon.Hashtable { { RoomKey, who } }, null, null);
        }

        // The climb is watched every frame.
        internal static void Frame()
        {
            // Only while the weather holds does the climb get sampled.
            if (_watching) Watch();
        }

        // A new island: the egg may be found again; a running show and its
        // music end.
        internal static void Forget()
        {
            _shown = false;
            // Recording the current handle keeps Fresh from treating this scene as new a second
            // time.
            _flagScene = (int)SceneManager.GetActiveScene().handle;
            _climbSince = -1f;
            if (_showing) EndShow("new island");
            // The music fades rather than stops, and is not asked for again.
            if (_musicOn && !_fading) FadeMusic("new island");  // stop before the scene unloads
            _musicWanted = false;
        }

        // The comets fly every frame and every lamp glides between them.
        internal static void Late()
        {
            // ShowFrame runs before Music so a wind-down begun this frame starts the fade in the
            // same frame.
            if (_showing) ShowFrame();
            Music();
            FinalAscentShockFrostGalaxyHint.Tick();
            // While waiting for a climb the driver must stay on.
            if (_watching && !_shown) return;
            // Otherwise the driver is switched off once no show, song, pending start, load or leap
            // is in progress.
            if (_showing || _musicOn || _musicWanted || _load == 1 ||
                FinalAscentShockFrostGalaxyLeap.Flying ||
                _driver == null) return;
            FinalAscentShockFrostGalaxyHint.Hide();
            _driver.enabled = false;
        }

        // The leap of faith flies in the physics step.
        internal static void Physics()
        {
            FinalAscentShockFrostGalaxyLeap.Step();
        }

        private static void Watch()
        {
            // Samples ten times a second rather than every frame.
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckEvery;
            // Picks up a new island before Used reads _shown.
            Fresh();
            // During a show, outside the weather or after use, the timer is reset so a later climb
            // starts from zero.
            if (_showing || !FinalAscentShockFrost.Holds || Used())
            {
                _climbSince = -1f;
                return;
            }
            Character me = Character.localCharacter;
            CharacterData data = me != null ? me.data : null;
            // Counts only a live local character climbing a surface, not a rope or vine, and takes
            // the collider it clings to.
            Collider fall = data != null && !data.dead && data.isClimbing &&
                            !data.isRopeClimbing && !data.isVineClimbing
                ? data.climbHit.collider
                : null;
            // Leaving the fall for even one sample restarts the two seconds.
            if (fall == null || !FinalAscentShockFrostLava.OnWaterFall(fall))
            {
                _climbSince = -1f;
                return;
            }
            if (_climbSince < 0f)
            {
                _climbSince = Time.time;
                // Loading starts on the first sample, so the song may be ready by the time the
                // climb has lasted two seconds.
                StartLoad();
            }
            else if (Time.time - _climbSince >= ClimbFor)
            {
                Trigger(me, fall);
            }
        }

        private static void Trigger(Character me, Collider fall)
        {
            _climbSince = -1f;
            // The collider name only picks the word in the log line.
            string water = fall.gameObject.name == "FA_FrostFallSolid" ? "water" : "lava";
            Plugin.Log.LogInfo(Tag + " Galaxy egg: '" + me.characterName +
                               "' climbed a frozen " + water + " fall for " + ClimbFor +
                               " s.");
            // The room is marked before the seed is sent, so other players see the lock.
            MarkUsed();
            // UnityEngine.Random.Range with ints excludes the upper bound, so the seed is 1 to
            // int.MaxValue - 1.
            int seed = UnityEngine.Random.Range(1, int.MaxValue);
            PhotonView view = me.GetComponentInParent<PhotonView>();
            // With the sync component present, the RPC reaches every client, this one included;
            // otherwise Show runs only here.
            if (PhotonNetwork.InRoom && view != null &&
                view.GetComponent<FinalAscentShockFrostSync>() != null)
            {
                view.RPC("RPC_FinalAscentGalaxy", RpcTarget.All, seed);
            }
            else
            {
                Show(seed, me.characterName);
            }
        }

        internal static void Show(int seed, string by)
        {
            Fresh();
            // Repeated RPCs and late arrivals after a show on this island are logged and ignored.
            if (_shown || _showing)
            {
                Plugin.Log.LogInfo(Tag + " Galaxy egg from '" + by +
                                   "' skipped (already used this run).");
                return;
            }
            _shown = true;
            _showing = true;
            Night = true;             // the night wash comes up
            _showAt = Time.time;
            _beatAt = _showAt;
            _outAt = -1f;
            _songEnds = Time.time + SongLength;
            _showScene = (int)SceneManager.GetActiveScene().handle;
            _flown = 0;
            // Every slot is made if missing and marked dead, so no comet carries over from an
            // earlier show.
            for (int i = 0; i < Most; i++)
            {
                if (Slots[i] == null) Slots[i] = new Slot();
                Slots[i].Live = false;
            }
            // The same seed gives each client the same plan sequence and timing.
            _dice = new System.Random(seed);
            _planAt = CometFrom;
            // Picked once, so all comets of this show share the base direction.
            _flight = FlightAxis();            // the camera looks this way
            FinalAscentWeatherCycle.Prolong("shockfrost", EggTime, EggTime);
            _hasPending = false;
            Wake();
            // Asks for the song; it starts now if loaded, or once loading ends.
            StartMusic();
            DayNightManager d = DayNightManager.instance;
            Plugin.Log.LogInfo(
                Tag + " Galaxy egg starts for everyone (by '" + by + "', seed " +
                seed + ", time of day " +
                (d != null ? d.timeOfDay.ToString("0.0") : "none") +
                ", comet shader " + (CometShader != null ? "ok" : "MISSING") + ").");
        }

        /// <summary>
        /// The order of the draws is fixed, and changing it changes every comet drawn from a given
        /// seed.
        /// </summary>
        private static Plan NextPlan()
        {
            System.Random dice = _dice;
            Plan p = new Plan();
            // About 12% are big: they live longer, fly brighter and get a fixed tail arc.
            p.Big = dice.NextDouble() < 0.12;               // ~12%: longer, half again as bright
            // The gap is added first, so plan times always rise.
            _planAt += Range(dice, CometGapMin, CometGapMax);
            p.At = _planAt;
            p.Life = p.Big ? Range(dice, 5.2f, 6.5f)        // they fly up to 6.5 s
                          : Range(dice, 3.1f, 4.4f);
            p.MaxLen = p.Big ? Range(dice, 0.55f, 0.75f) : 0f;
            p.Width = p.Big ? Range(dice, 0.015f, 0.019f)   // small head (0.0065-0.0105): the BIG
                            : Range(dice, 0.0065f, 0.0105f);//   one is a little larger
            p.Bright = p.Big ? 1.50f : Range(dice, BrightLeast, BrightMost);
            p.Lane = Range(dice, -LaneMost, LaneMost);
            p.Height = Range(dice, LayerLow, LayerHigh);
            p.Yaw = Range(dice, -YawMax, YawMax);
            p.Dip = Range(dice, DipMin, DipMax);            // below the horizon, into the sky
            p.Seed = Range(dice, 0f, 100f);
            // The hue is kept pure for the lamps; half of the comets get a tint mixed 45% toward
            // white for their own colour.
            int k = dice.Next(0, Palette.Length);
            p.Hue = Palette[k];
            p.Tint = dice.NextDouble() < 0.5 ? Color.Lerp(p.Hue, Color.white, 0.45f) : p.Hue;
            return p;
        }

        /// <summary>
        /// A uniform value from 'from' up to, but not including, 'to', since NextDouble is below 1.
        /// </summary>
        private static float Range(System.Random dice, float from, float to)
        {
            return from + (to - from) * (float)dice.NextDouble();
        }

        // How fully the night is up RIGHT NOW (0 .. 1): fades in (2.5 s)
        // and out (3 s).
        internal static float NightWeight()
        {
            // Example: 1.25 s into the show Smooth(0.5) gives 0.5; 1.5 s into the wind-down that
            // is multiplied by 1 - Smooth(0.5) = 0.5.
            if (!_showing) return 0f;
            float weight = Smooth((Time.time - _showAt) / NightIn);
            if (_outAt >= 0f) weight *= 1f - Smooth((Time.time - _outAt) / NightOut);
            return weight;
        }

        /// <summary>
        /// Smoothstep 3x² - 2x³ on x clamped to 0..1: 0.25 gives 0.15625, 0.5 gives 0.5.
        /// </summary>
        private static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        private static void ShowFrame()
        {
            // A scene change ends the show at once, with no fade.
            if (SceneManager.GetActiveScene().handle != (SceneHandle)_showScene)
            {
                EndShow("scene change");
                return;
            }
            float now = Time.time;
            float t = now - _beatAt;
            // Without a camera, the depth hold, sky quad and camera position keep their last
            // state, and the comets are measured from the last _cam.
            Camera eye = Eye();
            if (eye != null)
            {
                HoldDepth(eye);
                SkyQuad(eye);
                _cam = eye.transform.position;
            }
            // Plan times are measured from _beatAt, not from _showAt.
            Launch(t);
            int count = Fill(now);
            Shader.SetGlobalVectorArray(HeadId, Heads);
            Shader.SetGlobalVectorArray(TailId, Tails);
            Shader.SetGlobalVectorArray(ColorId, Colors);
            Shader.SetGlobalVectorArray(InfoId, Infos);
            Shader.SetGlobalFloat(CountId, count);
            // The lamps read the Heads that Fill just wrote.
            Glow(eye, now);
            // Who decides the ending: the weather when IT ends; else the song
            // when IT ends (the shorter of the two); never past SongLength.
            if (_outAt < 0f)
            {
                // The weather ending takes precedence; otherwise the wind-down begins 3 s before
                // _songEnds, which Play sets to the clip length.
                string why = !FinalAscentShockFrost.Holds ? "weather ended" :
                             now >= _songEnds - 3f ? "song over" : null;
                if (why != null)
                {
                    _outAt = now;
                    Plugin.Log.LogInfo(Tag + " Galaxy egg winds down (" + why +
                                       ", " + _flown + " comets flown).");
                    if (_musicOn && !_fading) FadeMusic(why);
                }
            }
            // After at least 3 s of wind-down the show ends when no comet is live, and at 5 s in
            // any case.
            if (_outAt >= 0f && now - _outAt >= 3f && (count == 0 || now - _outAt >= 5f))
                EndShow("done");
        }

        // Catch-up safe: a comet more than 1.5 s late is dropped (the next comet
        // starts clean), so after a pause nothing piles up at one point.
        private static void Launch(float t)
        {
            // Drains every plan that is due this frame, and stops starting comets once the
            // wind-down has begun.
            while (_outAt < 0f)
            {
                if (!_hasPending)
                {
                    _pending = NextPlan();
                    _hasPending = true;
                }
                Plan plan = _pending;
                // t - plan.At > 1.5 drops this plan and draws the next, so after a long stall the
                // queue catches up without a burst.
                if (plan.At > t) return;                    // not due yet
                if (t - plan.At > CometLate) { _hasPending = false; continue; }   // long late: drop
                Slot slot = null;
                for (int i = 0; i < Most; i++)
                    if (!Slots[i].Live) { slot = Slots[i]; break; }
                // With all slots full, the plan stays pending and is retried next frame.
                if (slot == null) return;                   // full; try next frame
                _hasPending = false;
                _flown++;
                // The comet flies along its own yawed axis, dipped below the
                // horizon, past a point at its layer height beside the camera.
                Vector3 y = Quaternion.AngleAxis(plan.Yaw, Vector3.up) * _flight;
                Vector3 c = Vector3.Cross(Vector3.up, y).normalized;
                // The horizontal distance at which a point at this height stands at SkyLow
                // elevation: 340 m gives about 1046 m.
                float reach = plan.Height / Mathf.Tan(SkyLow * Mathf.Deg2Rad);
                // The sideways offset is capped at 0.95 × reach, so the root below stays positive.
                float H = Mathf.Min(plan.Height * Mathf.Tan(plan.Lane * Mathf.Deg2Rad), reach * 0.95f);
                // Despite its name this is the full chord of the reach circle at offset H; with H
                // = 0 and reach 1046 it is about 2092 m.
                float halfW = 2f * Mathf.Sqrt(reach * reach - H * H);
                // The middle of the chord, at the comet's height beside the camera.
                Vector3 near3 = _cam + c * H + Vector3.up * plan.Height;
                float dipRad = plan.Dip * Mathf.Deg2Rad;
                // The flight direction tilted Dip degrees below horizontal: over a 2092 m chord a
                // 2° dip drops about 73 m.
                Vector3 dir = (y * Mathf.Cos(dipRad) - Vector3.up * Mathf.Sin(dipRad)).normalized;
                // dN is the signed distance along dir from the chord middle to the point of the
                // line nearest the camera, O.
                float dN = Vector3.Dot(_cam - near3, dir);
                Vector3 O = near3 + dir * dN;
                float near = Mathf.Max((O - _cam).magnitude, 1f);
                // With Along = O + dir × near × tan(angle), this start angle puts the comet at
                // chord middle minus half the chord.
                float ang0 = Mathf.Atan2(-dN - halfW * 0.5f, near);
                // Spin sweeps to chord middle plus half the chord over Life at a steady angle, so
                // the comet moves at even apparent speed.
                float spin = (Mathf.Atan2(-dN + halfW * 0.5f, near) - ang0) / plan.Life;
                slot.Live = true;
                slot.Born = Time.time;
                slot.Life = plan.Life;
                slot.Close = O;
                slot.Near = near;
                slot.Ang0 = ang0;
                slot.Spin = spin;
                // Small comets get a tail arc of 0.9 × Spin clamped to 0.15..0.5 rad; big ones use
                // their plan's length.
                slot.TailArc = plan.Big ? plan.MaxLen : Mathf.Clamp(spin * 0.9f, 0.15f, 0.5f);
                slot.Width = plan.Width;
                slot.Bright = plan.Bright;
                slot.Big = plan.Big;
                slot.Seed = plan.Seed;
                slot.Dir = dir;
                slot.Tint = plan.Tint;
                slot.Hue = plan.Hue;
                // Big comets get a 2.6× boost, others 2.2×, taken in linear space.
                Color l = plan.Tint.linear * (plan.Big ? 2.6f : 2.2f);
                slot.Linear = new Vector4(l.r, l.g, l.b, plan.Width);
            }
        }

        // Horizontal flight direction: toward the summit, else the way the camera looks.
        private static Vector3 FlightAxis()
        {
            Vector3? spawn = null;
            foreach (SpawnPoint p in SpawnPoint.allSpawnPoints)
            {
                if (p != null) { spawn = p.transform.position; break; }
            }
            Transform summit = MapHandler.Exists ? MapHandler.Instance.respawnThePeak : null;
            if (!spawn.HasValue && MapHandler.Exists && MapHandler.Instance.segments != null &&
                MapHandler.Instance.segments.Length > 0 &&
                MapHandler.Instance.segments[0].reconnectSpawnPos != null)
            {
                spawn = MapHandler.Instance.segments[0].reconnectSpawnPos.position;
            }
            Vector3 to = Vector3.zero;
            if (summit != null && spawn.HasValue) to = summit.position - spawn.Value;
            else if (summit != null && Eye() != null) to = summit.position - Eye().transform.position;
            to.y = 0f;
            if (to.sqrMagnitude < 1f)
            {
                Camera eye = Eye();
                to = eye != null ? eye.transform.forward : Vector3.forward;
                to.y = 0f;
            }
            return to.sqrMagnitude > 1e-6f ? to.normalized : Vector3.forward;
        }

        /// <summary>
        /// Returns the highest live index plus one; dead slots below it have zero heads, which the
        /// shader can skip.
        /// </summary>
        private static int Fill(float now)
        {
            int count = 0;
            for (int i = 0; i < Most; i++)
            {
                Slot s = Slots[i];
                float age = now - s.Born;
                // Expiry happens here, which frees the slot for Launch next frame.
                if (s.Live && age >= s.Life) s.Live = false;
                if (!s.Live)
                {
                    Heads[i] = Vector4.zero;                // dark for the dome too
                    continue;
                }
                // The current view angle, and below it the tail angle, kept no farther back than
                // TailArc and just behind the start angle.
                float ang = s.Ang0 + s.Spin * age;
                // While young the tail grows with age (0.85 × Spin × age + 0.01) up to TailArc, so
                // a comet starts as a point.
                float tail = Mathf.Max(s.Ang0 - 0.01f,
                                       ang - Mathf.Min(s.TailArc, s.Spin * age * 0.85f + 0.01f));
                Vector3 p = Along(s, ang);
                Vector3 q = Along(s, tail);
                // len is at least 1, so the head direction never divides by zero.
                Vector3 hv = p - _cam;
                float len = Mathf.Max(hv.magnitude, 1f);
                Vector3 view = hv / len;
                Vector3 away = (q - _cam).normalized;
                // The tail direction is away projected square to view; if the tail lines up with
                // the view, the reversed flight direction is used, then a sideways vector.
                Vector3 tv = away - view * Vector3.Dot(away, view);
                if (tv.sqrMagnitude < 1e-10f) tv = -s.Dir - view * Vector3.Dot(-s.Dir, view);
                tv = tv.sqrMagnitude > 1e-10f ? tv.normalized : Vector3.Cross(view, Vector3.up).normalized;
                // The tail's angular length between head and tail directions, clamped into Acos's
                // range.
                float spread = Mathf.Acos(Mathf.Clamp(Vector3.Dot(view, away), -1f, 1f));
                float size = RefDist / len;
                // Fades in over 0.15 s and out over the last 0.5 s of life: at age 0.075 s the
                // first factor is 0.5.
                float fade = Smooth(age / 0.15f) *
                             (1f - Smooth((age - (s.Life - 0.5f)) / 0.5f));
                // Brightness times size clamped to 0.8..1.15, so the distance effect is mild.
                float shine = fade * s.Bright * Mathf.Clamp(size, BrightLeast, BrightMost);
                Heads[i] = new Vector4(view.x, view.y, view.z, shine);
                Tails[i] = new Vector4(tv.x, tv.y, tv.z, Mathf.Max(spread, 0.0001f));
                // Colours are tinted by how far under water the view is, each frame.
                Vector3 swim = Vector3.Lerp(Vector3.one, UnderTint, FinalAscentFlood.Under);
                Colors[i] = new Vector4(s.Linear.x * swim.x, s.Linear.y * swim.y,
                                        s.Linear.z * swim.z, s.Width * Mathf.Clamp(size, WidthLeast, 1.5f));
                // x is the angle travelled since the start point as seen from the camera; y is the
                // comet's seed.
                Vector3 aim = (Along(s, s.Ang0) - _cam).normalized;
                Infos[i] = new Vector4(Mathf.Acos(Mathf.Clamp(Vector3.Dot(aim, view), -1f, 1f)),
                                       s.Seed, 0f, 0f);
                count = i + 1;
            }
            return count;
        }

        /// <summary>
        /// The point on the flight line seen at view angle ang from the camera.
        /// </summary>
        private static Vector3 Along(Slot s, float ang)
        {
            return s.Close + s.Dir * (s.Near * Mathf.Tan(ang));
        }

        // Each lamp sits 16 m from the camera toward its own comets, weighted by
        // brightness, and takes the hue of its brightest one (softly, so a
        // passing comet fades rather than pops). Their light, scaled down, is
        // the sky's glow.
        private static void Glow(Camera eye, float now)
        {
            // Lamp strength follows the night fade, so the lamps go dark during the wind-down.
            float night = NightWeight();
            Vector3 skyglow = Vector3.zero;
            for (int li = 0; li < Lamps.Length; li++)
            {
                Vector3 sky = Vector3.zero;
                float energy = 0f, brightest = 0f;
                Color tint = Color.white;
                // Lamp 0 takes even slots, lamp 1 odd ones.
                for (int i = li; i < Most; i += 2)
                {
                    Slot s = Slots[i];
                    if (!s.Live) continue;
                    float age = now - s.Born;
                    Vector4 h = Heads[i];
                    // Energy is head shine (×1.8 if big) plus a flash that decays as e^(-5·age)
                    // (0.37 of it at 0.2 s), times 0.4 to 1 by height.
                    float e = (h.w * (s.Big ? 1.8f : 1f) + 0.9f * s.Bright * Mathf.Exp(-age * 5f)) *
                              (0.4f + 0.6f * Mathf.Clamp01(h.y * 2f));
                    sky += new Vector3(h.x, h.y, h.z) * e;
                    energy += e;
                    // The lamp heads for the hue of its single brightest comet this frame.
                    if (e > brightest) { brightest = e; tint = s.Hue; }
                }
                // Without a camera, lamps are neither made nor moved, and the glow is set to zero.
                if (eye == null) continue;
                Light lamp = Lamps[li];
                if (lamp == null)
                {
                    GameObject g = new GameObject("FA_GalaxyLight" + li);
                    // Lamps hang under the driver and are destroyed by EndShow.
                    g.transform.SetParent(_driver.transform, false);
                    lamp = g.AddComponent<Light>();
                    lamp.type = LightType.Point;
                    lamp.shadows = LightShadows.None;
                    lamp.range = LightRange;
                    lamp.intensity = 0f;
                    lamp.color = tint;
                    Lamps[li] = lamp;
                }
                if (energy > 0.001f)
                {
                    // The lamp direction is the energy-weighted mean of the head directions,
                    // lifted slightly upward; with no energy it keeps its last direction.
                    LampDir[li] = (sky / energy + Vector3.up * 0.3f).normalized;
                    lamp.color = Color.Lerp(lamp.color, tint,
                                            Mathf.Clamp01(Time.deltaTime * HueFollow));
                }
                // The lamp follows the camera at a fixed 16 m.
                lamp.transform.position = eye.transform.position + LampDir[li] * LightReach;
                lamp.intensity = LightPeak * Mathf.Min(energy, 2f) * night;
                Color l = lamp.color.linear * lamp.intensity;
                skyglow += new Vector3(l.r, l.g, l.b);
            }
            // Both lamps' summed linear light, scaled down, is sent to the shaders as the glow.
            skyglow *= GlowShare;           // SHARE of the picture light (the haze)
            Shader.SetGlobalVector(GlowId, new Vector4(skyglow.x, skyglow.y, skyglow.z, 0f));
        }

        // THE SKY, ONE PASS: the dome carries the trails AND every core, so they stack.
        private static void SkyQuad(Camera eye)
        {
            // The missing shader is logged once per process.
            if (CometShader == null)
            {
                if (!_toldNoShader)
                {
                    _toldNoShader = true;
                    Plugin.Log.LogWarning(Tag + " Galaxy comet shader missing - comets only in the ice and the light.");
                }
                return;
            }
            if (_sky == null)
            {
                if (_skyMat == null)
                {
                    _skyMat = new Material(CometShader);
                    _skyMat.name = "FA_GalaxyComets";
                    _skyMat.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }
                // Drawn after the screen fog veil (and never before the overlay queue).
                _skyMat.renderQueue = Mathf.Max(3500, FogQueue() + 1);
                _sky = GameObject.CreatePrimitive(PrimitiveType.Quad);
                _sky.name = "FA_GalaxySky";
                // The primitive's collider is removed, since the quad only draws.
                UnityEngine.Object.Destroy(_sky.GetComponent<Collider>());
                Renderer cloud = _sky.GetComponent<MeshRenderer>();
                cloud.sharedMaterial = _skyMat;
                cloud.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                cloud.receiveShadows = false;
                cloud.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                cloud.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            }
            // Under water the sky's gain falls toward UnderGain.
            _skyMat.SetFloat(GainId, Mathf.Lerp(1f, UnderGain, FinalAscentFlood.Under));
            Vector3 where = eye.transform.position;
            // 1 when the flood reports a level at the camera, 0 when it returns NaN.
            _skyMat.SetFloat(WaterBelowId,
                             float.IsNaN(FinalAscentFlood.LevelAt(where)) ? 0f : 1f);
            Transform t = _sky.transform;
            // Parenting and layer are redone only when the camera changes.
            if (t.parent != eye.transform)
            {
                t.SetParent(eye.transform, false);
                _sky.layer = Visible(eye);          // a layer the camera draws
            }
            // Just beyond the near plane, so the quad sits in front of everything.
            float d = eye.nearClipPlane + 0.02f;
            // The unit quad is scaled to 1.2 times the view's height (and its width by aspect) at
            // that distance, covering the screen with margin.
            float halfH = 2.4f * d * Mathf.Tan(eye.fieldOfView * 0.5f * Mathf.Deg2Rad);
            t.localPosition = new Vector3(0f, 0f, d);
            t.localRotation = Quaternion.identity;
            t.localScale = new Vector3(halfH * eye.aspect, halfH, 1f);
        }

        // The screen fog veil's highest queue ("GD/ScreenFog"), 0 when none:
        // the dome draws ON TOP of it.
        private static int FogQueue()
        {
            // Includes inactive quads; this scan runs only when the sky quad is made.
            int queue = 0;
            CameraQuad[] quads = UnityEngine.Object.FindObjectsByType<CameraQuad>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < quads.Length; i++)
            {
                Renderer r = quads[i] != null ? quads[i].GetComponent<Renderer>() : null;
                Material m = r != null ? r.sharedMaterial : null;
                if (m != null && m.shader != null && m.shader.name == FogShaderName)
                    queue = Mathf.Max(queue, m.renderQueue);
            }
            return queue;
        }

        // While the show runs the camera's depth texture is forced on;
        // GiveDepth hands back the setting it had.
        private static Camera _eye;
        private static UniversalAdditionalCameraData _eyeData;
        private static CameraOverrideOption _depthWas;
        private static bool _depthTaken;
        /// <summary>
        /// The prior depth option is saved only when it is changed, and a new camera first gets its
        /// own setting back.
        /// </summary>
        private static void HoldDepth(Camera eye)
        {
            if (eye != _eye)
            {
                GiveDepth();
                _eye = eye;
                _eyeData = eye.GetUniversalAdditionalCameraData();
            }
            // Re-applied each frame, so a later write that turns depth off is overridden while the
            // show runs.
            if (_eyeData != null && _eyeData.requiresDepthOption != CameraOverrideOption.On)
            {
                _depthWas = _eyeData.requiresDepthOption;
                _eyeData.requiresDepthOption = CameraOverrideOption.On;
                _depthTaken = true;
            }
        }

        private static void GiveDepth()
        {
            // The old value comes back only if the option is still On; if it was since changed,
            // that change stays.
            if (_depthTaken && _eyeData != null &&
                _eyeData.requiresDepthOption == CameraOverrideOption.On)
            {
                _eyeData.requiresDepthOption = _depthWas;
            }
            _depthTaken = false;
            _eyeData = null;
            _eye = null;
        }

        /// <summary>
        /// Also used on a scene change, so the song is not touched here; Music then fades it
        /// through StopWhy.
        /// </summary>
        private static void EndShow(string why)
        {
            _showing = false;
            Night = false;                    // the night wash goes DOWN
            FinalAscentShockFrostGalaxyNight.Unhook();
            // Zeroed arrays and count tell the shaders no comets remain.
            Array.Clear(Heads, 0, Most);
            Array.Clear(Tails, 0, Most);
            Array.Clear(Colors, 0, Most);
            Array.Clear(Infos, 0, Most);
            Shader.SetGlobalVectorArray(HeadId, Heads);
            Shader.SetGlobalVectorArray(TailId, Tails);
            Shader.SetGlobalVectorArray(ColorId, Colors);
            Shader.SetGlobalVectorArray(InfoId, Infos);
            Shader.SetGlobalFloat(CountId, 0f);
            Shader.SetGlobalVector(GlowId, Vector4.zero);
            for (int i = 0; i < Most; i++) if (Slots[i] != null) Slots[i].Live = false;
            for (int i = 0; i < Lamps.Length; i++)
            {
                if (Lamps[i] != null) UnityEngine.Object.Destroy(Lamps[i].gameObject);
                Lamps[i] = null;
                LampDir[i] = Vector3.up;
            }
            if (_sky != null)
            {
                UnityEngine.Object.Destroy(_sky);
                _sky = null;
            }
            // Hands the camera back its own depth setting.
            GiveDepth();
            Plugin.Log.LogInfo(Tag + " Galaxy sky show ends (" + why + ", " + _flown +
                               " comets flown).");
        }

        // MUSIC ======================================================
        private static void StartLoad()
        {
            // Needs the driver to run the coroutine; a second call while loading, ready or failed
            // does nothing.
            if (_load != 0 || _driver == null) return;
            _load = 1;
            _driver.StartCoroutine(LoadMusic());
        }

        private static IEnumerator LoadMusic()
        {
            // The song is read from Sounds/Galaxy beside this assembly.
            string dir = Path.GetDirectoryName(typeof(FinalAscentShockFrostGalaxy).Assembly.Location) ?? ".";
            string file = Path.Combine(dir, "Sounds", "Galaxy", MusicFile);
            if (!File.Exists(file))
            {
                _load = 3;
                Plugin.Log.LogWarning(Tag + " Galaxy music '" + MusicFile + "' is missing - the egg stays silent.");
                yield break;
            }
            // A file URI is fetched through UnityWebRequest to decode the MP3.
            using (UnityWebRequest ask = UnityWebRequestMultimedia.GetAudioClip(
                new Uri(file).AbsoluteUri, AudioType.MPEG))
            {
                DownloadHandlerAudioClip got = ask.downloadHandler as DownloadHandlerAudioClip;
                // A compressed clip is decoded while it plays rather than held as raw samples.
                if (got != null) got.compressed = true;     // kept compressed in memory
                yield return ask.SendWebRequest();
                // Failure leaves _load at 3 and the show runs without sound.
                AudioClip clip = ask.result == UnityWebRequest.Result.Success
                    ? DownloadHandlerAudioClip.GetContent(ask)
                    : null;
                if (clip == null)
                {
                    _load = 3;
                    Plugin.Log.LogWarning(Tag + " Galaxy music could not be loaded (" + ask.error + ").");
                    yield break;
                }
                clip.name = Path.GetFileNameWithoutExtension(file);
                _clip = clip;
                _load = 2;
            }
        }

        private static void StartMusic()
        {
            UnityEngine.Audio.AudioMixer box = FinalAscentLarder.Mixer();
            float knob;
            // If the mixer or its MusicVolume value is missing, the song is still asked for.
            if (box != null && box.GetFloat(MusicKnob, out knob) && knob <= Silent)
            {
                // Your music slider is all the way down: play nothing, and do not
                // even fetch it (nobody is listening).
                Plugin.Log.LogInfo(Tag + " Galaxy music skipped (music volume is 0).");
                return;
            }
            _musicWanted = true;
            _musicScene = (int)SceneManager.GetActiveScene().handle;
            StartLoad();
        }

        // Why this island's music must stop, or NULL to keep playing.
        private static string StopWhy()
        {
            // Checked in order: scene, weather, then a show that is over or winding down unless a
            // fade is already running.
            if (SceneManager.GetActiveScene().handle != (SceneHandle)_musicScene)
                return "left the run";
            if (!FinalAscentShockFrost.Holds) return "weather ended";
            if ((!_showing || _outAt >= 0f) && !_fading) return "show over";
            return null;
        }

        private static void Music()
        {
            // Consumed once: a finished load plays only if nothing has asked the song to stop; a
            // failed load is dropped quietly.
            if (_musicWanted && _load >= 2)
            {
                _musicWanted = false;
                string why = StopWhy();
                if (_load == 2 && why == null) Play();
                else if (_load == 2)
                    Plugin.Log.LogInfo(Tag + " Galaxy music not started (" + why +
                                       " while loading).");
            }
            if (!_musicOn) return;
            if (_music == null)
            {
                // The source was destroyed with its object, so state is reset and the ducked music
                // restored.
                MusicDone("source gone");
                return;
            }
            if (!_fading)
            {
                string why = StopWhy();
                if (why != null) FadeMusic(why);
                else if (!_music.isPlaying)         // the track itself is over
                {
                    MusicDone("played to the end");
                    // Bringing _songEnds to now makes ShowFrame start the wind-down on its next
                    // check.
                    _songEnds = Mathf.Min(_songEnds, Time.time);  // the show ends WITH it
                    return;
                }
            }
            // Fade-in climbs 0.125 per second; fade-out from 0.25 falls about 0.083 per second,
            // reaching 0 in 3 s.
            float step = Time.deltaTime *
                         (_fading ? Mathf.Max(_fadeFrom, 0.01f) / MusicOut : MusicLevel / MusicIn);
            _musicVol = Mathf.MoveTowards(_musicVol, _fading ? 0f : MusicLevel, step);
            _music.volume = _musicVol * _musicGain;
            // THE DUCK: the game's music slides down while the song is up,
            // back to its own level as the song fades out.
            Duck(Mathf.Lerp(1f, DuckTo, _musicVol / MusicLevel));
            // Reaching silence during a fade stops the source and restores the ducked sources.
            if (_fading && _musicVol <= 0f) MusicDone(null);
        }

        private static void Play()
        {
            if (_driver == null || _clip == null) return;
            // The source is made once on the driver and reused for later songs.
            if (_music == null)
            {
                _music = _driver.gameObject.AddComponent<AudioSource>();
                _music.playOnAwake = false;
                _music.loop = false;
                _music.spatialBlend = 0f;               // plain 2D, as PEAK's own music
                _music.priority = 0;
                _music.bypassReverbZones = true;
                Distance(_driver.gameObject);
            }
            // PEAK's own music and stinger play on the ambience's sources: the
            // song rides their bus and ducks them. Without one, the mixer's
            // "Music" group; failing that, the plain bus at the music slider's level.
            DuckedList.Clear();
            AudioMixerGroup landing = null;
            AmbienceAudio[] ambiences = UnityEngine.Object.FindObjectsByType<AmbienceAudio>(
                FindObjectsSortMode.None);
            for (int i = 0; i < ambiences.Length; i++)
            {
                AmbienceAudio amb = ambiences[i];
                if (amb == null) continue;
                if (landing == null && amb.mainMusic != null)
                    landing = amb.mainMusic.outputAudioMixerGroup;
                AddDuck(amb.mainMusic);
                AddDuck(amb.stingerSource);
            }
            // _musicGain falls back to 1 whenever a group is found; only the plain bus needs the
            // slider applied by hand.
            _musicGain = 1f;
            AudioMixer mixer = FinalAscentLarder.Mixer();
            if (landing == null && mixer != null)
            {
                AudioMixerGroup[] musics = mixer.FindMatchingGroups("Music");
                for (int i = 0; i < musics.Length; i++)
                {
                    if (musics[i] != null && musics[i].name == "Music")
                    {
                        landing = musics[i];
                        break;
                    }
                }
            }
            if (landing == null)
            {
                landing = FinalAscentLarder.Bus();
                float knob;
                if (mixer != null && mixer.GetFloat(MusicKnob, out knob))
                    _musicGain = UnityEngine.Mathf.Pow(10f, knob / 20f);
            }
            _music.outputAudioMixerGroup = landing;

            _music.clip = _clip;
            _music.time = 0f;
            // The volume starts from silence and climbs (never a pop).
            _musicVol = 0f;
            _music.volume = 0f;
            _music.Play();
            _musicOn = true;
            _fading = false;
            // The real clip length replaces the SongLength cap for the show's ending.
            _songEnds = Time.time + _clip.length;
            // Moving the time origin delays the first comet to 15 s after the song starts.
            if (_showing && _flown == 0) _beatAt = Time.time;   // first comet at the song's start
            Plugin.Log.LogInfo(Tag + " Galaxy music starts ('" + _clip.name + "', " +
                               _clip.length.ToString("0") + " s, bus '" +
                               (landing != null ? landing.name : "none") +
                               "', " + (MusicLevel * 100f).ToString("0") + "% x " +
                               _musicGain.ToString("0.##") + ", " + DuckedList.Count + " PEAK music sources ducked).");
        }

        // A soft, wide hall on the song: a gentle low-pass and a user reverb.
        private static void Distance(GameObject on)
        {
            // Components are reused if present, so repeated calls only set the values again.
            AudioLowPassFilter low = on.GetComponent<AudioLowPassFilter>();
            if (low == null) low = on.AddComponent<AudioLowPassFilter>();
            low.cutoffFrequency = 7000f;
            low.lowpassResonanceQ = 1f;
            AudioReverbFilter rv = on.GetComponent<AudioReverbFilter>();
            if (rv == null) rv = on.AddComponent<AudioReverbFilter>();
            rv.reverbPreset = AudioReverbPreset.User;
            // Reverb filter levels are in millibels: -250 is -2.5 dB dry.
            rv.dryLevel = -250f;
            rv.room = -900f;
            rv.roomHF = -1400f;
            rv.roomLF = 0f;
            rv.decayTime = 2.1f;
            rv.decayHFRatio = 0.55f;
            rv.reflectionsLevel = -1100f;
            rv.reflectionsDelay = 0.03f;
            rv.reverbLevel = -500f;
            rv.reverbDelay = 0.045f;
            rv.hfReference = 5000f;
            rv.lfReference = 250f;
            rv.diffusion = 100f;
            rv.density = 100f;
        }

        /// <summary>
        /// Saving the current volume fixes the fade-out rate in Music.
        /// </summary>
        private static void FadeMusic(string why)
        {
            _fading = true;
            _fadeFrom = _musicVol;
            Plugin.Log.LogInfo(Tag + " Galaxy music fades out (" + why + ").");
        }

        private static void MusicDone(string why)
        {
            if (_music != null)
            {
                _music.Stop();
                // The source drops the clip; _clip still holds it for a later show.
                _music.clip = null;         // let the clip go
            }
            _musicOn = false;
            _fading = false;
            _musicVol = 0f;
            Unduck();
            Plugin.Log.LogInfo(Tag + " Galaxy music stopped" +
                               (why != null ? " (" + why + ")" : "") + ".");
        }

        private static void AddDuck(AudioSource one)
        {
            // Null and duplicate sources are skipped.
            if (one == null) return;
            for (int i = 0; i < DuckedList.Count; i++)
                if (DuckedList[i].Source == one) return;
            DuckedList.Add(new Ducked { Source = one, Base = one.volume });
        }

        private static void Duck(float level)
        {
            for (int i = 0; i < DuckedList.Count; i++)
            {
                Ducked d = DuckedList[i];
                if (d.Source == null) continue;
                // Re-base when someone else changed the volume since our last write.
                if (d.Wrote < 0f || Mathf.Abs(d.Source.volume - d.Wrote) > 1e-4f)
                    d.Base = d.Source.volume;
                d.Source.volume = d.Base * level;
                d.Wrote = d.Source.volume;
            }
        }

        private static void Unduck()
        {
            for (int i = 0; i < DuckedList.Count; i++)
            {
                Ducked d = DuckedList[i];
                if (d.Source == null) continue;
                // A source changed by someone else since the last duck keeps that new value
                // instead of the old base.
                if (d.Wrote >= 0f && UnityEngine.Mathf.Abs(d.Source.volume - d.Wrote) > 1e-4f)
                    continue;           // someone else wrote since our last duck
                d.Source.volume = d.Base;
            }
            DuckedList.Clear();
        }

        private static Camera Eye()
        {
            // Prefers the game's main camera component, falling back to Camera.main.
            Camera cam = MainCamera.instance != null ? MainCamera.instance.GetComponent<Camera>() : null;
            return cam != null ? cam : Camera.main;
        }

        // The first layer the camera draws (Default when it draws that).
        private static int Visible(Camera eye)
        {
            // Layer 0 if the camera draws it, else the lowest layer in its mask, and 0 when the
            // mask is empty.
            if ((eye.cullingMask & 1) != 0) return 0;
            for (int layer = 0; layer < 32; layer++)
                if ((eye.cullingMask & (1 << layer)) != 0) return layer;
            return 0;
        }
    }
}
