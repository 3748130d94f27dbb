/*
 * Moves a wall of water that starts Start units to one side of the living players' mean position,
 * crosses them at a fixed speed and ends the same distance beyond, while FinalAscentFlood raises
 * flood water behind its front and later lets it ebb. Run and Begin set up one persistent host and
 * place the wave on the shared weather clock. Launch measures the group once and fixes the crest,
 * water, ground and bottom heights that Shape, BodyHeight, Churn and the flood curve all read
 * afterwards. Update moves the mesh, drives the flood front, spray, foam and sound, and ends the
 * wave. FixedUpdate gives the local player, locally owned bots and mobs one verdict per wave:
 * sheltered, or carried off. With permanent weather, LaunchAt derives every later due time from
 * the seed and Perma alternates the direction by wave count, so all clients, late joiners
 * included, share one schedule.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

namespace TrueFinalAscent;

/// <summary>
/// The tsunami weather: a wall of water that rolls across the group, floods the
/// ground behind it and carries off whoever it catches without cover. With the
/// weather made permanent, further waves follow on a seeded schedule that late
/// joiners share.
/// </summary>
internal sealed class FinalAscentTsunami : MonoBehaviour
{
    internal const string Key = "tsunami";
    private const string Tag = "[FinalAscent]";
    /// <summary>
    /// Heights are set relative to the target campfire and the lowest player: with a fire at y 100
    /// the crest is 115 and the water behind the wave is 60; with no fire the water is the crest
    /// less 55.
    /// </summary>
    private const float AboveFire = 15f;
    private const float BelowPlayers = 80f;
    private const float BelowFire = 40f;
    private const float NoMapWater = 2f;
    private const float EbbAfter = 10f;
    private const float EbbFor = 35f;
    /// <summary>
    /// Distance from the group centre where the front starts, and the distance past the centre
    /// where it finishes; Travel's 1060 is twice this, so a crossing at SpeedBase 32 takes 33.1 s.
    /// </summary>
    private const float Start = 530f;
    /// <summary>
    /// Half the wave's width along z; the mesh spans twice this and the front bends back Crescent
    /// units toward both edges.
    /// </summary>
    private const float HalfWidth = 450f;
    private const float Thickness = 35f;
    private const float Crescent = 30f;
    /// <summary>
    /// The lip is 20 % of crest-over-ground, clamped to 10..36, so a wave 66 units tall gets a lip
    /// of 13.2.
    /// </summary>
    private const float LipShare = 0.2f;
    private const float LipMin = 10f;
    private const float LipMax = 36f;
    /// <summary>
    /// The foot of the face runs ahead of the face top by half of crest-over-ground.
    /// </summary>
    private const float FaceReach = 0.5f;
    private const float SpeedBase = 32f;
    /// <summary>
    /// Seconds between a permanent wave coming due and its reference start, during which the
    /// warning shows; the rumble begins RumbleAt after that reference and the front moves WaveAt
    /// after it.
    /// </summary>
    private const float WarnLead = 3f;
    private const float RumbleAt = 5f;
    private const float WaveAt = 17f;
    private const float BuildLead = 1.5f;
    private const float FaceFoam = 0.45f;
    private const float ContactFoam = 13f;
    /// <summary>
    /// Range of the seeded pause between one permanent wave's crossing and the next wave's due
    /// time.
    /// </summary>
    private const float PermaMin = 90f;
    private const float PermaMax = 300f;
    /// <summary>
    /// Carry target velocity: 90 % of the wave speed along travel, CarryLift upward and CarryAway
    /// toward −z; CarryCatch sets how quickly bodies approach it.
    /// </summary>
    private const float CarryShare = 0.9f;
    private const float CarryAway = 12f;
    private const float CarryLift = 3.5f;
    private const float CarryCatch = 6f;
    /// <summary>
    /// Cover rays reach 5 units toward the oncoming wave, and the two side rays are turned 25° to
    /// either side.
    /// </summary>
    private const float ShelterReach = 5f;
    private const float ShelterSpread = 25f;
    private const string Fall = "Au_Waterfall_Middle";
    private const string Quake = "Au_Earth_Rumble";
    private const string Rush = "Au_Ambience_WindRough";
    private const string Boom = "Au_WaterExplosion";
    private const float RumbleLoud = 0.7f;
    /// <summary>
    /// The low-pass stays at MuffleLow beyond MuffleFar and opens fully within HearNear; underwater
    /// it closes toward UnderCut and the volume drops to UnderLoud.
    /// </summary>
    private const float HearNear = 40f;
    private const float HearFar = 3000f;
    private const float MuffleLow = 500f;
    private const float MuffleFar = 900f;
    private const float UnderCut = 320f;
    private const float UnderLoud = 0.55f;
    private const float FadeFor = 3f;
    private const float SideFade = 130f;
    /// <summary>
    /// Number of height samples up the face in BodyHeight; more samples give a finer surface
    /// crossing.
    /// </summary>
    private const int FaceSteps = 16;
    /// <summary>
    /// A point further ahead of the front than this is never inside the water; the largest forward
    /// shove Motion can make at the waterline, surge plus tongue, is 55.8, which stays within this
    /// margin.
    /// </summary>
    private const float ShoveMost = 70f;
    /// <summary>
    /// Churn tests six random spots per frame, with six steps behind the front at each, within 260
    /// of the camera along z.
    /// </summary>
    private const int ChurnSamples = 6;
    private const int ChurnSteps = 6;
    private const float ChurnSpan = 260f;
    private const float SprayRate = 160f;

    /// <summary>
    /// Per-tier tables indexed by Tier(): 0 relaxed, 1 default, 2 extreme, 3 impossible, 4
    /// nightmare; each table needs all five entries.
    /// </summary>
    private static readonly float[] CarryFor = { 3f, 3.5f, 4f, 5f, 10f };
    private static readonly float[] HitInjury = { 0f, 0.2f, 0.3f, 0.4f, 0.4f };
    private static readonly float[] HitCold = { 0.1f, 0.2f, 0.25f, 0.3f, 0.3f };
    private static readonly Color Deep = new Color(0.08f, 0.3f, 0.55f, 1f);
    private static readonly Color Foam = new Color(0.94f, 0.98f, 1f, 1f);
    /// <summary>
    /// Reflection handles for Mob's mobState property and its nested MobState enum; Decide uses
    /// them only when both were found.
    /// </summary>
    private static readonly PropertyInfo MobStateField = AccessTools.Property(typeof(Mob), "mobState");
    private static readonly Type MobStateType = AccessTools.Inner(typeof(Mob), "MobState");

    /// <summary>
    /// The single persistent host created by Run; Holds and Sweeping report false while it is null.
    /// </summary>
    private static FinalAscentTsunami? _instance;
    /// <summary>
    /// Progress through Prepare's warm-up steps.
    /// </summary>
    private static int _prepared;
    /// <summary>
    /// Triangle indices shared by every wave mesh, rebuilt only when the ring vertex count differs
    /// from _trisRing.
    /// </summary>
    private static int[]? _tris;
    private static int _trisRing;
    /// <summary>
    /// Render queue cached by AfterFog, valid while the scene handle and room stage still match
    /// _fogFor and _fogStage.
    /// </summary>
    private static int _fogQueue;
    /// <summary>
    /// Front speed of the current wave; it is static so the static Swept and Carry can read it, and
    /// Launch sets it to 64 in nightmare and to 32 otherwise.
    /// </summary>
    private static float _speed = SpeedBase;
    private static int _fogFor = int.MinValue;
    private static int _fogStage = int.MinValue;

    /// <summary>
    /// Per-wave verdicts for bots and mobs: the release time while carried, or −1 when spared;
    /// cleared at every Launch, so each one is judged once per wave.
    /// </summary>
    private readonly Dictionary<UnityEngine.Object, float> _swept = new Dictionary<UnityEngine.Object, float>();
    private readonly List<Mob> _mobs = new List<Mob>();
    private readonly List<Layer> _layers = new List<Layer>();
    /// <summary>
    /// Next time the mob list is rebuilt, which keeps refreshes to at most two per second.
    /// </summary>
    private float _mobsAt;
    private Wave? _wave;
    private bool _active;
    /// <summary>
    /// Fixed by Launch: crest height; ground is one unit under the lowest player and bottom is 80
    /// under; water is the flood level behind the wave.
    /// </summary>
    private float _top;
    private float _ground;
    private float _bottom;
    private float _water;
    /// <summary>
    /// Mean position of the living players at launch; the wave's path, width and end point are all
    /// measured from it.
    /// </summary>
    private Vector3 _center;
    private float _rumbleAt;
    /// <summary>
    /// Eased master volume of the sound layers; _under is the eased 0..1 underwater blend of the
    /// listener.
    /// </summary>
    private float _loud;
    private float _under;
    /// <summary>
    /// Time at which the flood starts ebbing, or 0 when no ebb is pending; Holds stays true while
    /// it is set.
    /// </summary>
    private float _ebbAt;
    /// <summary>
    /// Camera data whose depth option was forced on while a wave mesh exists, together with the
    /// option to restore afterwards.
    /// </summary>
    private UniversalAdditionalCameraData? _depthCam;
    private CameraOverrideOption _depthWas;
    /// <summary>
    /// Number of waves launched or skipped; its parity flips the direction and it is the index
    /// passed to LaunchAt.
    /// </summary>
    private int _count;
    /// <summary>
    /// Due time of wave _count on the weather clock, recomputed whenever _dueFor falls behind
    /// _count.
    /// </summary>
    private double _due;
    private int _dueFor = -1;
    /// <summary>
    /// Limits launch attempts to one per second, so that a Launch which found no players is tried
    /// again.
    /// </summary>
    private float _retryAt;
    private float _dir;
    private AudioSource? _near;
    /// <summary>
    /// Weather-clock time at which the weather began, back-dated by how long it had already been
    /// running.
    /// </summary>
    private double _began;
    /// <summary>
    /// Scene handle at launch; a different active scene drops the wave.
    /// </summary>
    private int _scene;
    private ParticleSystem? _churn;

    /// <summary>Whether a wave is rolling or its water has not yet ebbed.</summary>
    internal static bool Holds =>
        _instance != null && ((_instance._wave != null && !_instance._wave.Done) || _instance._ebbAt > 0f);

    /// <summary>Whether the local player is being carried by the current wave.</summary>
    internal static bool Sweeping
    {
        // True only after the wave has caught the local player without cover, and only until the
        // carry time runs out.
        get
        {
            Wave? wave = _instance != null ? _instance._wave : null;
            return wave != null && wave.Decided && !wave.Sheltered && Time.time < wave.CarryUntil;
        }
    }

    /// <summary>
    /// When true, the first wave has direction +1: it starts on the −x side of the group and
    /// travels toward +x.
    /// </summary>
    private static bool FromLeft =>
        FinalAscentWeatherApi.S(Key, "direction", FinalAscentWeather.BlowsLeft ? "left" : "right") == "left";

    /// <summary>
    /// Turning on creates the host once and restarts through Begin; turning off only clears
    /// _active, so Perma launches nothing new while a running wave still finishes and ebbs.
    /// </summary>
    internal static void Run(bool on)
    {
        if (on)
        {
            if (_instance == null)
            {
                // The host survives scene loads; Update drops the wave itself when the scene
                // changes.
                GameObject host = new GameObject("FA_Tsunami");
                DontDestroyOnLoad(host);
                _instance = host.AddComponent<FinalAscentTsunami>();
            }

            _instance.Begin();
            return;
        }

        if (_instance != null)
        {
            _instance._active = false;
        }
    }

    /// <summary>Warms one asset per call so the first wave does not stall.</summary>
    internal static void Prepare()
    {
        // Each call advances one step out of six (four audio clips, the wave shader, then a
        // LendWater call with no material); once past the last step, calls do nothing.
        switch (_prepared)
        {
            case 0:
                Warm(Fall);
                break;
            case 1:
                Warm(Quake);
                break;
            case 2:
                Warm(Rush);
                break;
            case 3:
                Warm(Boom);
                break;
            case 4:
                _ = FinalAscentFlood.WaveShader;
                break;
            case 5:
                FinalAscentFlood.LendWater(null, "_Noise", "_SeaNoise");
                break;
            default:
                return;
        }

        _prepared++;
    }

    /// <summary>
    /// Adds seeded gaps to _began. Each gap is the previous wave's warn lead (none before the first
    /// wave), its WaveAt delay, its crossing time and a 90–300 s pause drawn from a Random seeded
    /// by FinalAscent.Seed and the wave number, so every client computes the same times. At the
    /// default level, LaunchAt(0) = _began and LaunchAt(1) = _began + 17 + 33.125 + pause.
    /// </summary>
    private double LaunchAt(int index)
    {
        double at = _began;
        for (int wave = 1; wave <= index; wave++)
        {
            System.Random seeded = new System.Random(FinalAscent.Seed * 31 + wave * 7919);
            at += (wave > 1 ? WarnLead : 0f) + WaveAtNow() + Travel() + Mathf.Lerp(PermaMin, PermaMax, (float)seeded.NextDouble());
        }

        return at;
    }

    /// <summary>
    /// Seconds from a wave's reference start until its front moves: 11 in nightmare, 17 otherwise.
    /// </summary>
    private static float WaveAtNow() => FinalAscentWeatherApi.Nightmare(Key) ? 11f : WaveAt;

    /// <summary>
    /// Crossing time: 1060 units, twice Start, at 64 or 32 per second, which gives 16.6 s or 33.1
    /// s.
    /// </summary>
    private static float Travel() => 1060f / (FinalAscentWeatherApi.Nightmare(Key) ? 64f : SpeedBase);

    private void Begin()
    {
        _active = true;
        _dueFor = -1;
        // _began is the clock time at which the weather began; a negative running time counts as
        // just begun.
        double running = FinalAscentWeatherApi.RunningFor(Key);
        double now = FinalAscentWeatherCycle.Now();
        _began = now - Math.Max(0d, running);
        int passed = 0;
        // A late joiner to permanent weather skips each wave whose run and ebb are over and whose
        // successor is already due; the 1000 cap bounds the loop.
        if (running > 0.5 && FinalAscentPerma.Is(Key))
        {
            while (passed < 1000
                && now > LaunchAt(passed) + (passed > 0 ? WarnLead : 0f) + WaveAtNow() + Travel() + EbbAfter + EbbFor
                && now > LaunchAt(passed + 1))
            {
                passed++;
            }
        }

        _count = passed;
        // The direction alternates with the wave index using the same formula as Perma, so the
        // joiner's wave travels the way everyone else's does.
        _dir = (FromLeft ? 1f : -1f) * (passed % 2 == 0 ? 1f : -1f);
        // Reference start of wave passed: its due time, plus the warn lead from the second wave
        // on.
        double start = LaunchAt(passed) + (passed > 0 ? WarnLead : 0f);
        // If that wave has already crossed and ebbed, none is launched; _count moves past it so
        // that Perma waits for the next one.
        if (running > 0.5 && now > start + WaveAtNow() + Travel() + EbbAfter + EbbFor)
        {
            Plugin.Log.LogInfo($"{Tag} Tsunami: wave {passed + 1} has already passed and ebbed for the others - none for the late joiner.");
            _count = passed + 1;
            return;
        }

        // Maps the clock reference onto local Time.time, so a wave already under way resumes where
        // the others see it; no warning is shown.
        Launch(false, Time.time - (float)(now - start));
        if (running > 0.5)
        {
            Plugin.Log.LogInfo($"{Tag} Tsunami: late joiner joins wave {passed + 1} ({now - start:0} s after its start).");
        }
    }

    /// <summary>
    /// Clears any previous wave, fixes all heights from the living players and starts a Wave whose
    /// StartAt is from plus the WaveAt delay; with no living player it returns before _count is
    /// incremented.
    /// </summary>
    private void Launch(bool warn, float from)
    {
        Clean();
        float lowest = float.MaxValue;
        Vector3 sum = Vector3.zero;
        int players = 0;
        foreach (Character character in PlayerHandler.GetAllPlayerCharacters())
        {
            if (character != null && character.data != null && !character.data.dead)
            {
                lowest = Mathf.Min(lowest, character.Center.y);
                sum += character.Center;
                players++;
            }
        }

        if (players == 0)
        {
            Plugin.Log.LogWarning($"{Tag} Tsunami: no players - no wave.");
            return;
        }

        // The warning shows only while the reference start still lies ahead, which in Perma is the
        // WarnLead window.
        if (warn && from > Time.time)
        {
            FinalAscentWeatherWarn.Show(FinalAscentWeatherBook.Of(Key));
        }

        _center = sum / players;
        _top = Crest(_center);
        Campfire fire = FinalAscentFlood.Target();
        // The water behind the wave sits 40 under the campfire, or 55 under the crest when there
        // is no target fire.
        _water = fire != null ? fire.transform.position.y - BelowFire : _top - AboveFire - BelowFire;
        // A finite flood cap lowers the crest to 15 over (lowest player + cap) and the water to 55
        // under that crest: a fire at 100, lowest player at 50 and cap 20 give crest 85 instead of
        // 115 and water 30 instead of 60.
        float cap = FinalAscentFlood.GrownCap(out ChainKind kind);
        if (!float.IsInfinity(cap))
        {
            float crestWas = _top;
            _top = Mathf.Min(_top, lowest + cap + AboveFire);
            _water = Mathf.Min(_water, _top - AboveFire - BelowFire);
            Plugin.Log.LogInfo(string.Format("{0} Flood cap {1} {2:0}: tsunami crest {3:0} -> {4:0}, water {5:0}.", Tag, kind, cap, crestWas, _top, _water));
        }

        // With neither a fire nor a map, the water sits 2 over the lowest player.
        if (fire == null && !MapHandler.Exists)
        {
            _water = lowest + NoMapWater;
            Plugin.Log.LogInfo($"{Tag} Tsunami: no map - crest {_top:0}, water behind at {_water:0} (players).");
        }

        _scene = (int)SceneManager.GetActiveScene().handle;
        _ground = lowest - 1f;
        _bottom = lowest - BelowPlayers;
        _speed = FinalAscentWeatherApi.Nightmare(Key) ? 64f : SpeedBase;
        float waveAt = WaveAtNow();
        _rumbleAt = from + RumbleAt;
        // The mesh is built BuildLead seconds from now whatever from is, so a late joiner's wave
        // can reach StartAt before it is built; Update then builds it at once.
        _wave = new Wave { Dir = _dir, StartAt = from + waveAt, BuildAt = Time.time + BuildLead };
        _swept.Clear();
        _count++;
    }

    /// <summary>
    /// The crest is 15 over the target fire, or 30 over the group without one; in Kiln or Citadel a
    /// known summit (not NaN) can raise it further.
    /// </summary>
    private static float Crest(Vector3 group)
    {
        Campfire fire = FinalAscentFlood.Target();
        float crest = fire != null ? fire.transform.position.y + AboveFire : group.y + Crescent;
        Place place = FinalAscentPlace.Current();
        if (place == Place.Kiln || place == Place.Citadel)
        {
            float summit = FinalAscentFlood.Summit();
            if (!float.IsNaN(summit))
            {
                crest = Mathf.Max(crest, summit);
            }
        }

        return crest;
    }

    /// <summary>
    /// Loads the clip's audio data only while it is still unloaded.
    /// </summary>
    private static void Warm(string clipName)
    {
        AudioClip clip = FinalAscentLarder.Sound(clipName);
        if (clip != null && clip.loadState == AudioDataLoadState.Unloaded)
        {
            clip.LoadAudioData();
        }
    }

    /// <summary>
    /// Maps the level to a table index; nightmare overrides any level, and any level not listed
    /// uses 1.
    /// </summary>
    private static int Tier()
    {
        if (FinalAscentWeatherApi.Nightmare(Key))
        {
            return 4;
        }

        switch (FinalAscentWeatherApi.Level(Key))
        {
            case ApoLevel.Relaxed:
                return 0;
            case ApoLevel.Extreme:
                return 2;
            case ApoLevel.Impossible:
                return 3;
            default:
                return 1;
        }
    }

    private static float CarryNow(int tier) => FinalAscentWeatherApi.F(Key, "carry", CarryFor[tier]);

    /// <summary>
    /// Destroys the object after the delay, together with its FA_Tsunami* materials and the
    /// FA_TsunamiWave mesh, which are created in code and are not destroyed along with the object.
    /// </summary>
    private static void Shed(GameObject? go, float delay)
    {
        if (go == null)
        {
            return;
        }

        foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
        {
            Material? material = renderer != null ? renderer.sharedMaterial : null;
            if (material != null && material.name.StartsWith("FA_Tsunami"))
            {
                Destroy(material, delay);
            }
        }

        MeshFilter filter = go.GetComponent<MeshFilter>();
        if (filter != null && filter.sharedMesh != null && filter.sharedMesh.name == "FA_TsunamiWave")
        {
            Destroy(filter.sharedMesh, delay);
        }

        Destroy(go, delay);
    }

    /// <summary>
    /// Drops the current wave. If it was mid-flood, the flood is levelled, its curve removed and an
    /// ebb scheduled EbbAfter from now, so the water a discarded wave raised still recedes. Sound
    /// layers and the forced camera depth are released as well.
    /// </summary>
    private void Clean()
    {
        if (_wave != null && _wave.Flooding && !_wave.Done)
        {
            FinalAscentFlood.SwellEverywhere();
            FinalAscentFlood.Curve = null;
            _ebbAt = Time.time + EbbAfter;
            Plugin.Log.LogInfo($"{Tag} Tsunami: running wave discarded - its water ebbs.");
        }

        if (_wave != null && _wave.Look != null)
        {
            Shed(_wave.Look, 0f);
        }

        _wave = null;
        Silence();
        Depth(false);
    }

    /// <summary>
    /// With crest 115 and ground 49: (66 × 0.2) = 13.2, within the 10..36 clamp.
    /// </summary>
    private float Lip() => Mathf.Clamp((_top - _ground) * LipShare, LipMin, LipMax);

    private float Reach() => (_top - _ground) * FaceReach;

    /// <summary>
    /// How far the toe lies ahead of where the lip begins; the mesh is shifted back by this so the
    /// object's position is the toe. With crest 115 and ground 49: lip 13.2, reach 33, toe ahead
    /// 40.26.
    /// </summary>
    private float ToeAhead() => 0.55f * Lip() + Reach();

    /// <summary>
    /// Distance behind the front down to where the face meets the water level, plus 8. With crest
    /// 115, ground 49 and water 60, the face top is 83.32, share 0.68 and the result about 25.8.
    /// Churn searches this depth for the foot of the face.
    /// </summary>
    private float WaterBehind()
    {
        float faceTop = _top - 2.4f * Lip();
        float level = Level();
        float share = Mathf.Clamp01((faceTop - level) / Mathf.Max(faceTop - _ground, 1f));
        float atLevel = 0.55f * Lip() + Reach() * share * share;
        return ToeAhead() - atLevel + 8f;
    }

    private float Level() => _water;

    /// <summary>
    /// Distance behind the front where the flood swell starts: the toe offset plus Thickness, less
    /// 7.
    /// </summary>
    private float FloodFrom() => ToeAhead() + Thickness - 7f;

    /// <summary>Height of the wave's water surface over a point, or NaN where it is not.</summary>
    private float BodyHeight(Wave? wave, Vector3 at)
    {
        // The body exists only from StartAt on and within 385 of the group along z.
        if (wave == null || wave.Done || wave.Look == null || Time.time < wave.StartAt || Mathf.Abs(at.z - _center.z) > 385f)
        {
            return float.NaN;
        }

        // behind is how far the front has passed the point along the travel direction; a negative
        // value means the point is still ahead of it.
        float behind = (FrontX(wave, at.z) - at.x) * wave.Dir;
        // Behind the back slope, or more than ShoveMost ahead, there is no water.
        if (behind > ToeAhead() + Thickness || behind < -ShoveMost)
        {
            return float.NaN;
        }

        // Motion is sampled at the point's place along the front, signed by direction, and at the
        // wave's age, so the surface swells and leans alike for a given spot and time.
        Motion motion = new Motion((at.z - _center.z) * wave.Dir, Time.time - wave.StartAt);
        float level = Level();
        float faceTop = _top - 2.4f * Lip();
        float reach = Reach();
        float lastY = 0f;
        float lastGap = float.NaN;
        // Walks up the face from ground to face top. The unshoved face lies reach × (1 − depth²)
        // behind the toe and is pushed forward by the shove at that height. The first height where
        // the point is in front of the face bounds the surface, which is found by interpolating
        // the gap to zero between that sample and the one below.
        for (int step = 0; step <= FaceSteps; step++)
        {
            float y = Mathf.Lerp(_ground, faceTop, (float)step / FaceSteps);
            float depth = (faceTop - y) / Mathf.Max(faceTop - _ground, 1f);
            float gap = behind - (reach * (1f - depth * depth) - motion.Shove(Up(y, level)));
            if (gap < 0f)
            {
                // If even the ground sample is in front of the face, the point is dry.
                return float.IsNaN(lastGap) ? float.NaN : Mathf.Lerp(lastY, y, lastGap / (lastGap - gap));
            }

            lastY = y;
            lastGap = gap;
        }

        if (behind < reach - motion.Shove(Up(faceTop, level)))
        {
            return faceTop;
        }

        // Past the face, the height comes from the upper outline at the matching mesh x, raised by
        // the heave weighted toward the crest.
        float upper = Upper(ToeAhead() - behind, level);
        return upper + motion.Heave * Up(upper, level);
    }

    /// <summary>
    /// Piecewise-linear top outline matching the first five profile points in Shape, from the back
    /// foot over the crest to the lip; where segments overlap the highest is kept, and outside them
    /// the water level is returned.
    /// </summary>
    private float Upper(float x, float level)
    {
        float top = _top;
        float lip = Lip();
        Vector2[] profile =
        {
            new Vector2(-Thickness, level - 3f),
            new Vector2(-19.25f, level + (top - level) * 0.35f),
            new Vector2(-0.8f * lip, top - 0.35f * lip),
            new Vector2(0.4f * lip, top),
            new Vector2(1.4f * lip, top - LipShare * lip),
        };
        float best = float.NaN;
        for (int i = 0; i < profile.Length - 1; i++)
        {
            Vector2 from = profile[i];
            Vector2 to = profile[i + 1];
            if (x >= Mathf.Min(from.x, to.x) && x <= Mathf.Max(from.x, to.x))
            {
                float y = Mathf.Lerp(from.y, to.y, Mathf.Abs(to.x - from.x) < 0.01f ? 1f : (x - from.x) / (to.x - from.x));
                best = float.IsNaN(best) ? y : Mathf.Max(best, y);
            }
        }

        return float.IsNaN(best) ? level : best;
    }

    /// <summary>
    /// 0 at the water level, rising smoothly to 1 at the crest; Motion uses it to shift from base
    /// surge and tongue to top lean.
    /// </summary>
    private float Up(float y, float level) => Mathf.SmoothStep(0f, 1f, (y - level) / Mathf.Max(_top - level, 1f));

    /// <summary>
    /// Inverse of the unshoved face formula: 0 behind gives the ground and reach or more gives the
    /// face top; a quarter reach behind gives ground plus (1 − √0.75) ≈ 13 % of the face height.
    /// </summary>
    private float FaceAt(float behind)
    {
        float share = Mathf.Sqrt(Mathf.Clamp01(1f - behind / Mathf.Max(Reach(), 1f)));
        float faceTop = _top - 2.4f * Lip();
        return faceTop - (faceTop - _ground) * share;
    }

    /// <summary>
    /// Front x at a given z: it starts Start behind the group, advances speed × age and bends back
    /// Crescent × across² toward the edges. With dir 1, speed 32 and age 10: centre.x − 210 on the
    /// centre line and centre.x − 240 at either edge.
    /// </summary>
    private float FrontX(Wave wave, float z)
    {
        float across = Mathf.Clamp((z - _center.z) / HalfWidth, -1f, 1f);
        return _center.x - wave.Dir * Start + wave.Dir * (_speed * (Time.time - wave.StartAt) - Crescent * across * across);
    }

    private void Update()
    {
        // A scene change drops the wave without any ebb: the pending ebb is cleared and the froth
        // is removed at once.
        if (_wave != null && (int)SceneManager.GetActiveScene().handle != _scene)
        {
            Clean();
            _ebbAt = 0f;
            if (_churn != null)
            {
                Shed(_churn.gameObject, 0f);
                _churn = null;
            }

            Plugin.Log.LogInfo($"{Tag} Tsunami: scene changed - the wave is dropped.");
        }

        Sound();
        if (_ebbAt > 0f && Time.time >= _ebbAt)
        {
            _ebbAt = 0f;
            FinalAscentFlood.Ebb(EbbFor);
        }

        Wave? wave = _wave;
        // With no wave running, only the permanent schedule is checked.
        if (wave == null || wave.Done)
        {
            Perma();
            return;
        }

        // The mesh is built BuildLead after launch; Foresee runs one frame later, or at StartAt if
        // that comes first.
        if (wave.Look == null && Time.time >= wave.BuildAt)
        {
            Build(wave);
            wave.ForeseeFrame = Time.frameCount + 1;
        }

        if (wave.ForeseeFrame > 0 && (Time.frameCount >= wave.ForeseeFrame || Time.time >= wave.StartAt))
        {
            wave.ForeseeFrame = 0;
            FinalAscentFlood.Foresee(Level());
        }

        // Before StartAt the mesh waits on the starting line at y 0, since its vertices carry
        // absolute heights.
        if (Time.time < wave.StartAt)
        {
            if (wave.Look != null)
            {
                wave.Look.transform.position = new Vector3(_center.x - wave.Dir * Start, 0f, _center.z);
            }

            return;
        }

        if (wave.Look == null)
        {
            Build(wave);
            FinalAscentFlood.Foresee(Level());
        }

        // On the first frame of motion the flood swells to the water level behind a line FloodFrom
        // back from the front, and BodyHeight becomes the flood's height curve for this wave.
        if (!wave.Flooding)
        {
            wave.Flooding = true;
            _ebbAt = 0f;
            FinalAscentFlood.Swell(Level(), _bottom, wave.Dir, FrontX(wave, _center.z) - wave.Dir * FloodFrom(), _center);
            FinalAscentFlood.Curve = at => BodyHeight(wave, at);
        }

        float front = FrontX(wave, _center.z);
        wave.Look!.transform.position = new Vector3(front, 0f, _center.z);
        if (wave.Sheet != null)
        {
            wave.Sheet.SetFloat("_Light", FinalAscentFlood.DayLight);
            wave.Sheet.SetFloat("_Clock", Time.time - wave.StartAt);
        }

        Fade(wave, front);
        // The flood's front follows the wave every frame.
        FinalAscentFlood.SwellFront(front - wave.Dir * FloodFrom());
        Churn(wave);
        // The wave ends once the centre of the front is Start past the group, 1060 units from
        // where it began.
        if ((front - _center.x) * wave.Dir > Start)
        {
            wave.Done = true;
            FinalAscentFlood.SwellEverywhere();
            FinalAscentFlood.Curve = null;
            if (_churn != null)
            {
                Shed(_churn.gameObject, 3f);
                _churn = null;
            }

            // The spray is moved off the mesh so its live particles can fade for 3 s after the
            // mesh is destroyed.
            if (wave.Spray != null)
            {
                wave.Spray.transform.SetParent(transform, true);
                Shed(wave.Spray.gameObject, 3f);
                wave.Spray = null;
            }

            Shed(wave.Look, 0f);
            wave.Look = null;
            Depth(false);
            // late is how long after the nominal crossing the end came; the ebb delay shrinks by
            // that much, to no less than 0.1 s, so a late joiner ebbs with the others. Ending 4 s
            // late gives an ebb 6 s later.
            float late = Mathf.Max(0f, Time.time - wave.StartAt - Travel());
            _ebbAt = Time.time + Mathf.Max(0.1f, EbbAfter - late);
        }
    }

    /// <summary>
    /// Fades the wave in over its first 3 s and out over its last speed × 3 units (96 at speed 32);
    /// the two factors are multiplied, so either end can hold the fade down.
    /// </summary>
    private void Fade(Wave wave, float front)
    {
        float left = Start - (front - _center.x) * wave.Dir;
        float fade = Mathf.Clamp01((Time.time - wave.StartAt) / FadeFor) * Mathf.Clamp01(left / (_speed * FadeFor));
        Camera? eye = Eye();
        bool covered = eye != null && FinalAscentFlood.Covers(eye.transform.position);
        // Eases toward 1 at 3 per second while the camera is under the flood, and back toward 0
        // otherwise.
        wave.Inside = Mathf.MoveTowards(wave.Inside, covered ? 1f : 0f, Time.deltaTime * 3f);
        if (wave.Sheet != null)
        {
            wave.Sheet.SetFloat("_Fade", fade);
            wave.Sheet.SetFloat("_Inside", wave.Inside);
        }

        if (wave.Spray != null)
        {
            ParticleSystem.EmissionModule emission = wave.Spray.emission;
            // Spray emission follows the fade, up to 160 per second.
            emission.rateOverTime = SprayRate * fade;
        }
    }

    /// <summary>
    /// The due time for wave _count is computed once per count. When the clock reaches it, from is
    /// placed WarnLead after the due moment in local time, so the warning runs for those seconds
    /// and the front moves WaveAt later. Launch increments _count, so the following due time is
    /// derived after this wave ends; if Launch fails, _count stays put and the attempt repeats a
    /// second later.
    /// </summary>
    private void Perma()
    {
        if (!_active || !FinalAscentPerma.Is(Key))
        {
            return;
        }

        if (_dueFor != _count)
        {
            _dueFor = _count;
            _due = LaunchAt(_count);
        }

        if (Time.time >= _retryAt && FinalAscentWeatherCycle.Reached(_due))
        {
            _retryAt = Time.time + 1f;
            float from = Time.time - (float)FinalAscentWeatherCycle.Elapsed(_due) + WarnLead;
            _dir = (FromLeft ? 1f : -1f) * (_count % 2 == 0 ? 1f : -1f);
            Launch(true, from);
        }
    }

    /// <summary>
    /// Inside means below the surface height at that point and above _bottom.
    /// </summary>
    private bool Inside(Wave wave, Vector3 at)
    {
        float height = BodyHeight(wave, at);
        return !float.IsNaN(height) && at.y < height && at.y > _bottom;
    }

    private void FixedUpdate()
    {
        Wave? wave = _wave;
        if (wave == null || wave.Done || Time.time < wave.StartAt || wave.Look == null)
        {
            return;
        }

        // Bots and mobs are handled even while the local player is dead or missing.
        Creatures(wave);
        Character me = Character.localCharacter;
        if (me == null || me.data == null || me.data.dead || me.refs == null || me.refs.ragdoll == null)
        {
            return;
        }

        // The local verdict is taken once per wave, on the first physics step in which the
        // player's centre is inside the water.
        if (!wave.Decided && Inside(wave, me.Center))
        {
            wave.Decided = true;
            wave.Sheltered = FinalAscentWeatherApi.Spares(me, Key) || Shelter(me, wave.Dir);
            if (!wave.Sheltered)
            {
                Hit(me, wave);
            }
        }

        if (wave.Decided && !wave.Sheltered)
        {
            if (Time.time < wave.CarryUntil)
            {
                Carry(me, wave.Dir);
                return;
            }

            // Once the carry ends, the carried distance in metres goes through Deed once;
            // resetting CarryFrom to zero marks it as reported.
            if (wave.CarryFrom != Vector3.zero)
            {
                FinalAscentWeatherApi.Deed(Key, 232, Vector3.Distance(me.Center, wave.CarryFrom) * CharacterStats.unitsToMeters);
                wave.CarryFrom = Vector3.zero;
            }
        }
    }

    /// <summary>
    /// Applies the tier's carry time and injury. It marks the weather for carry + 4 s, stops
    /// climbing, sends RPCA_Fall with the carry time to all clients when in a room, passes carry +
    /// 4 to CapFallDamage, adds injury, and adds cold in the Alpine place. At Extreme (tier 2) that
    /// is carry 4 s, injury 0.3 and cold 0.25.
    /// </summary>
    private void Hit(Character me, Wave wave)
    {
        int tier = Tier();
        float carry = CarryNow(tier);
        float injury = FinalAscentWeatherApi.F(Key, "injury", HitInjury[tier]);
        FinalAscentWeatherApi.Mark(Key, carry + 4f);
        if (me.refs.climbing != null)
        {
            me.refs.climbing.StopAnyClimbing();
        }

        if (carry > 0f && me.photonView != null && PhotonNetwork.InRoom)
        {
            me.photonView.RPC("RPCA_Fall", RpcTarget.All, carry, 0f);
        }

        if (me.refs.movement != null)
        {
            me.refs.movement.CapFallDamage(0f, carry + 4f);
        }

        if (injury > 0f && me.refs.afflictions != null)
        {
            FinalAscentWeatherApi.AddStatus(Key, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Injury, injury);
        }

        if (FinalAscentPlace.Current() == Place.Alpine && me.refs.afflictions != null)
        {
            FinalAscentWeatherApi.AddStatus(Key, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Cold, HitCold[tier]);
        }

        wave.CarryUntil = Time.time + carry;
        wave.CarryFrom = me.Center;
        Shot(Boom, 0.6f, 1f);
    }

    private void Creatures(Wave wave)
    {
        // Only bots and mobs whose photon view is owned here are pushed, so each is moved by a
        // single client.
        foreach (Character bot in Character.AllBotCharacters)
        {
            if (bot != null && bot.data != null && !bot.data.dead && bot.photonView != null && bot.photonView.IsMine
                && bot.refs != null && bot.refs.ragdoll != null && Decide(bot, bot.Center, wave) > Time.time)
            {
                Carry(bot, wave.Dir);
            }
        }

        // The active mob list is rebuilt at most every half second rather than on each physics
        // step.
        if (Time.time >= _mobsAt)
        {
            _mobsAt = Time.time + 0.5f;
            _mobs.Clear();
            MobManager manager = MobManager.instance;
            if (manager != null)
            {
                foreach (Mob mob in manager.mobs)
                {
                    if (mob != null && mob.isActiveAndEnabled)
                    {
                        _mobs.Add(mob);
                    }
                }
            }
        }

        foreach (Mob mob in _mobs)
        {
            if (mob == null || mob.photonView == null || !mob.photonView.IsMine)
            {
                continue;
            }

            // Mobs are pulled toward the same carry velocity as characters, with the same
            // exponential blend.
            Rigidbody? body = Decide(mob, mob.transform.position, wave) > Time.time ? mob.GetComponent<Rigidbody>() : null;
            if (body != null)
            {
                body.linearVelocity = Vector3.Lerp(body.linearVelocity, Swept(wave.Dir), 1f - Mathf.Exp(-CarryCatch * Time.fixedDeltaTime));
            }
        }
    }

    /// <summary>When a bot or creature is let go again, or -1 if the wave spares it.</summary>
    private float Decide(UnityEngine.Object who, Vector3 at, Wave wave)
    {
        // A cached verdict, spared (−1) or a release time, stands for the rest of the wave.
        if (_swept.TryGetValue(who, out float until))
        {
            return until;
        }

        // Outside the water nothing is cached, so the check repeats each step until the creature
        // is inside.
        if (!Inside(wave, at))
        {
            return -1f;
        }

        Character? character = who as Character;
        bool spared = character != null
            ? FinalAscentWeatherApi.Spares(character, Key) || Shelter(character, wave.Dir)
            : FinalAscentWeatherApi.Harmless(Key) || ShelterAt(at, wave.Dir);
        float carry = CarryNow(Tier());
        until = spared ? -1f : Time.time + carry;
        _swept[who] = until;
        if (spared)
        {
            return until;
        }

        if (character != null)
        {
            if (character.refs.climbing != null)
            {
                character.refs.climbing.StopAnyClimbing();
            }

            if (carry > 0f && PhotonNetwork.InRoom)
            {
                character.photonView.RPC("RPCA_Fall", RpcTarget.All, carry, 0f);
            }
        }
        else if (who is Mob mob && MobStateField != null && MobStateType != null)
        {
            // Sets the mob's state to enum value 0 through reflection.
            MobStateField.SetValue(mob, Enum.ToObject(MobStateType, 0));
        }

        return until;
    }

    /// <summary>
    /// Cover for creatures: rays 0.3 and 1 unit above the point must both hit terrain within 5
    /// units toward the oncoming wave.
    /// </summary>
    private static bool ShelterAt(Vector3 at, float dir)
    {
        Vector3 toward = new Vector3(-dir, 0f, 0f);
        return Blocked(at + Vector3.up * 0.3f, toward) && Blocked(at + Vector3.up * 1f, toward);
    }

    /// <summary>
    /// Pulls the velocity of each non-kinematic ragdoll part toward Swept by 1 − e^(−6·dt) per
    /// step, about 11 % at dt 0.02, so the catch-up rate does not depend on the physics step; a
    /// rolled ball body is swept as a whole instead.
    /// </summary>
    private static void Carry(Character me, float dir)
    {
        Vector3 target = Swept(dir);
        float blend = 1f - Mathf.Exp(-CarryCatch * Time.fixedDeltaTime);
        FinalAscentBallBody ball = FinalAscentBallBody.Rolled(me);
        if (ball != null)
        {
            ball.Sweep(target, blend, false);
            return;
        }

        foreach (Bodypart part in me.refs.ragdoll.partList)
        {
            Rigidbody? rig = part != null ? part.Rig : null;
            if (rig != null && !rig.isKinematic)
            {
                rig.linearVelocity = Vector3.Lerp(rig.linearVelocity, target, blend);
            }
        }
    }

    /// <summary>
    /// At speed 32 this is (±28.8, 3.5, −12).
    /// </summary>
    private static Vector3 Swept(float dir) => new Vector3(dir * _speed * CarryShare, CarryLift, -CarryAway);

    /// <summary>
    /// Needs terrain within 5 units toward the wave from the centre, the head and 0.6 below the
    /// centre, and from the centre along both 25° side rays; a single miss means no cover. A ball
    /// body is tested 0.9 higher.
    /// </summary>
    private static bool Shelter(Character me, float dir)
    {
        Vector3 toward = new Vector3(-dir, 0f, 0f);
        Vector3 lift = FinalAscentBallBody.IsBall(me) ? Vector3.up * 0.9f : Vector3.zero;
        Vector3 center = me.Center + lift;
        foreach (Vector3 from in new[] { center, me.Head + lift, center + Vector3.down * 0.6f })
        {
            if (!Blocked(from, toward))
            {
                return false;
            }
        }

        return Blocked(center, Quaternion.Euler(0f, ShelterSpread, 0f) * toward)
            && Blocked(center, Quaternion.Euler(0f, -ShelterSpread, 0f) * toward);
    }

    /// <summary>
    /// Tests terrain only and ignores triggers.
    /// </summary>
    private static bool Blocked(Vector3 from, Vector3 toward) =>
        HelperFunctions.LineCheck(from, from + toward * ShelterReach, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore).transform != null;

    private void Sound()
    {
        Wave? wave = _wave;
        bool muted = FinalAscentWeatherApi.Muted(Key);
        // The voices are created once, when the rumble time arrives and no layers exist.
        if (_layers.Count == 0 && !muted && wave != null && !wave.Done && Time.time >= _rumbleAt)
        {
            Voices();
        }

        if (_layers.Count == 0)
        {
            return;
        }

        Camera? eye = Eye();
        Vector3 listener = eye != null ? eye.transform.position : _center;
        bool over = wave == null || wave.Done;
        Vector3 front = _layers[0].Voice.transform.position;
        if (!over)
        {
            // Before StartAt, ahead cancels FrontX's negative age, so the voices stay on the
            // starting line; z is clamped to the wave's width so the sound comes from its nearest
            // stretch.
            float ahead = Mathf.Max(0f, wave!.StartAt - Time.time) * _speed * wave.Dir;
            float z = Mathf.Clamp(listener.z, _center.z - HalfWidth, _center.z + HalfWidth);
            front = new Vector3(FrontX(wave, z) + ahead, Mathf.Min(listener.y, _top), z);
            foreach (Layer layer in _layers)
            {
                layer.Voice.transform.position = front;
            }
        }

        // Before StartAt the target grows with the square of progress from rumble to start, up to
        // RumbleLoud, and becomes 1 at StartAt; _loud moves at most 0.4 per second, so rising from
        // silence to full takes 2.5 s.
        float build = over ? 0f : Mathf.Clamp01((Time.time - _rumbleAt) / Mathf.Max(0.1f, wave!.StartAt - _rumbleAt));
        float goal = over || muted ? 0f : Time.time >= wave!.StartAt ? 1f : RumbleLoud * build * build;
        _loud = Mathf.MoveTowards(_loud, goal, Time.deltaTime * 0.4f);
        bool underwater = eye != null && FinalAscentFlood.Covers(listener);
        _under = Mathf.MoveTowards(_under, underwater ? 1f : 0f, Time.deltaTime * 4f);
        float distance = Vector3.Distance(listener, front);
        // Closeness is 0 beyond 900 and 1 within 40; the cutoff 500 × 44^(closeness²) runs from
        // 500 Hz to 22000 Hz and is about 1288 Hz at closeness 0.5.
        float closeness = Mathf.InverseLerp(MuffleFar, HearNear, distance);
        float cutoff = MuffleLow * Mathf.Pow(44f, closeness * closeness);
        foreach (Layer layer in _layers)
        {
            // Each layer falls off hyperbolically past its Near distance: the waterfall layer
            // (near 40, half 220) is at half volume at 260. The source's own rolloff curve is
            // flat, so only this falloff applies.
            float falloff = 1f / (1f + Mathf.Max(0f, distance - layer.Near) / layer.Half);
            layer.Voice.volume = _loud * layer.Loud * falloff * Mathf.Lerp(1f, UnderLoud, _under);
            // Layers not marked Open keep a fully open cutoff before the underwater blend.
            layer.Muffle.cutoffFrequency = Under(layer.Open ? cutoff : 22000f);
        }

        // Once faded to silence after the wave, or while muted, the sources are destroyed.
        if ((over || muted) && _loud <= 0f)
        {
            Silence();
        }
    }

    /// <summary>
    /// Blends the cutoff toward 320 Hz on a log scale by _under: 22000 Hz at half underwater gives
    /// about 2650 Hz.
    /// </summary>
    private float Under(float cut) => Mathf.Exp(Mathf.Lerp(Mathf.Log(cut), Mathf.Log(UnderCut), _under));

    private void Voices()
    {
        _loud = 0f;
        Add(Fall, 1f, HearNear, 220f, true);
        Add(Quake, 0.9f, 60f, 380f, false);
        Add(Rush, 0.5f, 20f, 110f, true);
    }

    private void Add(string clipName, float loud, float near, float half, bool open)
    {
        AudioClip clip = FinalAscentLarder.Sound(clipName);
        if (clip == null)
        {
            return;
        }

        GameObject host = new GameObject("FA_TsunamiVoice");
        host.transform.SetParent(transform, false);
        AudioSource voice = host.AddComponent<AudioSource>();
        voice.clip = clip;
        voice.loop = true;
        voice.volume = 0f;
        voice.spatialBlend = 1f;
        voice.spread = 60f;
        voice.rolloffMode = AudioRolloffMode.Custom;
        voice.SetCustomCurve(AudioSourceCurveType.CustomRolloff, AnimationCurve.Constant(0f, 1f, 1f));
        voice.maxDistance = HearFar;
        voice.dopplerLevel = 0f;
        voice.playOnAwake = false;
        voice.outputAudioMixerGroup = FinalAscentLarder.Bus();
        AudioLowPassFilter muffle = host.AddComponent<AudioLowPassFilter>();
        muffle.cutoffFrequency = MuffleLow;
        // Each layer starts at a random point within its first 90 %, so the loops do not line up.
        voice.time = Random.Range(0f, clip.length * 0.9f);
        voice.Play();
        _layers.Add(new Layer { Voice = voice, Muffle = muffle, Loud = loud, Open = open, Near = near, Half = half });
    }

    private void Silence()
    {
        foreach (Layer layer in _layers)
        {
            if (layer.Voice != null)
            {
                Destroy(layer.Voice.gameObject);
            }
        }

        _layers.Clear();
    }

    /// <summary>
    /// Forces the camera's depth texture on while a wave exists and records the earlier option
    /// once, taken from HeldDepth when it reports one; turning off hands the option back through
    /// InheritDepth or restores it directly.
    /// </summary>
    private void Depth(bool on)
    {
        if (on)
        {
            Camera? eye = Eye();
            UniversalAdditionalCameraData? data = eye != null ? eye.GetUniversalAdditionalCameraData() : null;
            if (data != null && _depthCam == null)
            {
                _depthCam = data;
                _depthWas = FinalAscentFlood.HeldDepth(data, out CameraOverrideOption held) ? held : data.requiresDepthOption;
                data.requiresDepthOption = CameraOverrideOption.On;
            }

            return;
        }

        if (_depthCam != null)
        {
            if (!FinalAscentFlood.InheritDepth(_depthCam, _depthWas))
            {
                _depthCam.requiresDepthOption = _depthWas;
            }

            _depthCam = null;
        }
    }

    private void Shot(string clipName, float pitch, float loud)
    {
        if (FinalAscentWeatherApi.Muted(Key))
        {
            return;
        }

        AudioClip clip = FinalAscentLarder.Sound(clipName);
        if (clip == null)
        {
            return;
        }

        // One non-spatial source is created on first use and reused; pitch is set per shot.
        if (_near == null)
        {
            GameObject host = new GameObject("FA_TsunamiHit");
            host.transform.SetParent(transform, false);
            _near = host.AddComponent<AudioSource>();
            _near.spatialBlend = 0f;
            _near.playOnAwake = false;
            _near.outputAudioMixerGroup = FinalAscentLarder.Bus();
        }

        _near.pitch = pitch;
        _near.PlayOneShot(clip, loud);
    }

    private void Build(Wave wave)
    {
        GameObject look = new GameObject("FA_TsunamiWave");
        look.transform.SetParent(transform, false);
        // Waves moving toward −x are turned 180°, so Shape's +x points along travel for both
        // directions.
        look.transform.rotation = wave.Dir > 0f ? Quaternion.identity : Quaternion.Euler(0f, 180f, 0f);
        look.AddComponent<MeshFilter>().sharedMesh = Shape(wave.Dir);
        Renderer renderer = look.AddComponent<MeshRenderer>();
        wave.Sheet = Sheet();
        wave.Sheet.renderQueue = AfterFog();
        renderer.sharedMaterial = wave.Sheet;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        wave.Spray = Spray(look);
        _churn = Froth();
        wave.Look = look;
        Depth(true);
    }

    /// <summary>
    /// Builds the wave's mesh: a cross-section profile (back slope, curling lip,
    /// face and toe) smoothed into a spline and swept along a bent front.
    /// </summary>
    private Mesh Shape(float dir)
    {
        float top = _top;
        float ground = _ground;
        float level = Level();
        float lip = Lip();
        float reach = Reach();
        // Cross-section with x growing along travel and y as world height: from the back foot
        // under the water level up to the crest, round the curling lip and back in under it.
        List<Vector2> profile = new List<Vector2>
        {
            new Vector2(-Thickness, level - 3f),
            new Vector2(-19.25f, level + (top - level) * 0.35f),
            new Vector2(-0.8f * lip, top - 0.35f * lip),
            new Vector2(0.4f * lip, top),
            new Vector2(1.4f * lip, top - LipShare * lip),
            new Vector2(2.1f * lip, top - 0.75f * lip),
            new Vector2(2.25f * lip, top - 1.35f * lip),
            new Vector2(1.7f * lip, top - 1.5f * lip),
            new Vector2(1.05f * lip, top - 1.35f * lip),
            new Vector2(0.7f * lip, top - 1.9f * lip),
        };
        // One foam value per profile point; x blends the vertex colour toward Foam, and both
        // components go to uv2.
        List<Vector2> foam = new List<Vector2>
        {
            new Vector2(0.6f, 0f),
            new Vector2(0.2f, 0f),
            new Vector2(0.35f, 0.5f),
            new Vector2(1f, 1f),
            new Vector2(1f, 1f),
            new Vector2(1f, 1f),
            new Vector2(0.9f, 0.9f),
            new Vector2(0.6f, 0.7f),
            new Vector2(0.3f, 0.45f),
            new Vector2(0.1f, 0.2f),
        };
        float faceTop = top - 2.4f * lip;
        // Seven face points follow x = 0.55·lip + reach·t², so the face is steep at its top and
        // runs out to the toe at t = 1.
        for (int step = 1; step <= 7; step++)
        {
            float t = step / 7f;
            profile.Add(new Vector2(0.55f * lip + reach * t * t, faceTop - (faceTop - ground) * t));
            foam.Add(new Vector2(0.45f * Mathf.Sin(Mathf.PI * Mathf.Clamp01((t - 0.15f) / 0.6f)), Mathf.Max(0f, 0.2f - t)));
        }

        // Two closing points drop below the ground and down to _bottom, so the face ends under the
        // terrain.
        profile.Add(new Vector2(0.55f * lip + reach + 4f, ground - 10f));
        foam.Add(Vector2.zero);
        profile.Add(new Vector2(0.55f * lip + reach, _bottom));
        foam.Add(Vector2.zero);

        Vector2[] points = profile.ToArray();
        Vector2[] foamPoints = foam.ToArray();
        List<Vector2> ring = new List<Vector2>();
        List<Vector2> ringFoam = new List<Vector2>();
        // Catmull-Rom spline through the profile with five samples per segment and the end points
        // repeated as neighbours; 19 points give 91 ring vertices, the final point included.
        for (int seg = 0; seg < points.Length - 1; seg++)
        {
            Vector2 before = points[Mathf.Max(seg - 1, 0)];
            Vector2 from = points[seg];
            Vector2 to = points[seg + 1];
            Vector2 after = points[Mathf.Min(seg + 2, points.Length - 1)];
            for (int sub = 0; sub < 5; sub++)
            {
                float t = sub / 5f;
                ring.Add(0.5f * (2f * from + (-before + to) * t
                    + (2f * before - 5f * from + 4f * to - after) * t * t
                    + (-before + 3f * from - 3f * to + after) * t * t * t));
                ringFoam.Add(Vector2.Lerp(foamPoints[seg], foamPoints[seg + 1], t));
            }
        }

        ring.Add(points[points.Length - 1]);
        ringFoam.Add(foamPoints[foamPoints.Length - 1]);

        // Cumulative arc length along the ring, used as uv.y so textures do not stretch around the
        // curl.
        float[] along = new float[ring.Count];
        for (int i = 1; i < ring.Count; i++)
        {
            along[i] = along[i - 1] + Vector2.Distance(ring[i - 1], ring[i]);
        }

        int ringSize = ring.Count;
        Vector3[] vertices = new Vector3[241 * ringSize];
        Vector2[] uv = new Vector2[vertices.Length];
        Vector2[] uv2 = new Vector2[vertices.Length];
        Color[] colors = new Color[vertices.Length];
        List<Vector2> uv3 = new List<Vector2>(vertices.Length);
        // 241 columns span the width; each column's profile is shifted back Crescent × across² to
        // match FrontX, and back by ToeAhead so the toe lands at local x 0.
        for (int column = 0; column <= 240; column++)
        {
            float z = -HalfWidth + 2f * HalfWidth * column / 240f;
            float across = z / HalfWidth;
            float bend = -Crescent * across * across;
            for (int i = 0; i < ringSize; i++)
            {
                // Vertex alpha rises from 0 at the water level to 1 at the crest.
                float alpha = Mathf.SmoothStep(0f, 1f, (ring[i].y - level) / Mathf.Max(top - level, 1f));
                int index = column * ringSize + i;
                vertices[index] = new Vector3(ring[i].x - ToeAhead() + bend, ring[i].y, z);
                uv[index] = new Vector2(z, along[i]);
                uv2[index] = ringFoam[i];
                Color color = Color.Lerp(Deep, Foam, ringFoam[i].x);
                color.a = alpha;
                colors[index] = color;
                // uv3.x ramps smoothly from the back-slope point at x −19.25 to the crest at
                // 0.4·lip.
                uv3.Add(new Vector2(Mathf.SmoothStep(0f, 1f, (ring[i].x + 19.25f) / (19.25f + 0.4f * lip)), 0f));
            }
        }

        // The indices depend only on ring size, so the static list is reused across waves.
        if (_tris == null || _trisRing != ringSize)
        {
            _trisRing = ringSize;
            _tris = new int[240 * (ringSize - 1) * 6];
            int cursor = 0;
            for (int column = 0; column < 240; column++)
            {
                for (int i = 0; i < ringSize - 1; i++)
                {
                    // Each quad between this column and the next, one step up the ring, is split
                    // into two triangles.
                    int here = column * ringSize + i;
                    int up = here + 1;
                    int next = here + ringSize;
                    int nextUp = next + 1;
                    _tris[cursor++] = here;
                    _tris[cursor++] = next;
                    _tris[cursor++] = up;
                    _tris[cursor++] = up;
                    _tris[cursor++] = next;
                    _tris[cursor++] = nextUp;
                }
            }
        }

        Mesh mesh = new Mesh { name = "FA_TsunamiWave" };
        mesh.indexFormat = IndexFormat.UInt32;
        mesh.vertices = vertices;
        mesh.uv = uv;
        mesh.uv2 = uv2;
        mesh.colors = colors;
        mesh.SetUVs(2, uv3);
        mesh.triangles = _tris;
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        // The bounds are widened by 40 along each axis beyond the vertices.
        mesh.bounds = new Bounds(mesh.bounds.center, mesh.bounds.size + Vector3.one * 40f);
        return mesh;
    }

    /// <summary>
    /// Cached per scene handle and room stage, so the fog scan runs only when one of them changes.
    /// </summary>
    private static int AfterFog()
    {
        int scene = (int)SceneManager.GetActiveScene().handle;
        int stage = FinalAscentRoom.Stage;
        if (_fogFor == scene && _fogStage == stage)
        {
            return _fogQueue;
        }

        _fogFor = scene;
        _fogStage = stage;
        _fogQueue = AfterFogNow();
        return _fogQueue;
    }

    /// <summary>
    /// Highest render queue among FogSphere materials, at least 2998, plus one so the wave draws
    /// after the fog: fog at 3000 gives 3001, and no fog gives 2999.
    /// </summary>
    private static int AfterFogNow()
    {
        int queue = 2998;
        foreach (FogSphere fog in FindObjectsByType<FogSphere>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            Renderer? renderer = fog != null ? fog.GetComponent<Renderer>() : null;
            if (renderer != null && renderer.sharedMaterial != null)
            {
                queue = Mathf.Max(queue, renderer.sharedMaterial.renderQueue);
            }
        }

        return queue + 1;
    }

    /// <summary>
    /// With the wave shader, the material receives borrowed noise and foam textures plus the wave's
    /// heights and width; without it, a fallback material gets white colours and black textures
    /// wherever those properties exist.
    /// </summary>
    private Material Sheet()
    {
        Shader shader = FinalAscentFlood.WaveShader;
        if (shader != null)
        {
            Material water = new Material(shader) { name = "FA_TsunamiWater" };
            FinalAscentFlood.LendWater(water, "_Noise", "_SeaNoise");
            FinalAscentFlood.LendWater(water, "_Noise2", "_SeaNoise1");
            FinalAscentFlood.LendWater(water, "_Foam", "_Foam");
            water.SetFloat("_Base", _ground);
            water.SetFloat("_Top", _top);
            water.SetFloat("_Half", HalfWidth);
            water.SetFloat("_SideFade", SideFade);
            water.SetFloat("_Fade", 0f);
            water.SetFloat("_Contact", ContactFoam);
            return water;
        }

        Material fallback = new Material(Shader.Find("W/Peak_Standard") ?? Shader.Find("Universal Render Pipeline/Lit")) { name = "FA_TsunamiWater" };
        foreach (string property in new[] { "_Tint", "_BaseColor", "_Color1", "_Color21", "_Color3" })
        {
            if (fallback.HasProperty(property))
            {
                fallback.SetColor(property, Color.white);
            }
        }

        foreach (string property in new[] { "_Texture1", "_Texture2", "_Texture3" })
        {
            if (fallback.HasProperty(property))
            {
                fallback.SetTexture(property, Texture2D.blackTexture);
            }
        }

        return fallback;
    }

    /// <summary>Puffs foam where the wave's face meets the ground near the camera.</summary>
    private void Churn(Wave wave)
    {
        Camera? eye = Eye();
        if (_churn == null || eye == null)
        {
            return;
        }

        float span = Mathf.Min(385f, ChurnSpan);
        float depth = WaterBehind();
        for (int sample = 0; sample < ChurnSamples; sample++)
        {
            // The sample z lies within 260 of the camera and is kept 65 inside each edge of the
            // wave.
            float z = Mathf.Clamp(eye.transform.position.z + Random.Range(-span, span), _center.z - HalfWidth + 65f, _center.z + HalfWidth - 65f);
            float front = FrontX(wave, z);
            float lastGap = float.NaN;
            // Steps from the front back to WaterBehind, raycasting down to terrain; the first
            // change of sign between face height and ground height marks where the face meets the
            // ground, and that spot gets one puff per sample.
            for (int step = 0; step <= ChurnSteps; step++)
            {
                float behind = depth * step / ChurnSteps;
                float x = front - wave.Dir * behind;
                float face = FaceAt(behind);
                RaycastHit hit = HelperFunctions.LineCheck(new Vector3(x, _top + 20f, z), new Vector3(x, _bottom, z), HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
                // Steps with no terrain below are skipped without resetting the last gap.
                if (hit.transform == null)
                {
                    continue;
                }

                float gap = face - hit.point.y;
                if (!float.IsNaN(lastGap) && gap > 0f != lastGap > 0f)
                {
                    Puff(new Vector3(x, Mathf.Min(face, hit.point.y) + 1f, z), wave.Dir);
                    break;
                }

                lastGap = gap;
            }
        }
    }

    /// <summary>
    /// Emits three particles near the point, moving along travel at 60–95 % of the wave speed with
    /// some lift.
    /// </summary>
    private void Puff(Vector3 at, float dir)
    {
        for (int i = 0; i < 3; i++)
        {
            ParticleSystem.EmitParams puff = new ParticleSystem.EmitParams
            {
                position = at + Random.insideUnitSphere * 3f,
                velocity = new Vector3(dir * _speed * Random.Range(0.6f, 0.95f), Random.Range(2f, 8f), Random.Range(-3f, 3f)),
                startSize = Random.Range(6f, 14f),
                startLifetime = Random.Range(1.2f, 2.4f),
                startColor = new Color(1f, 1f, 1f, Random.Range(0.6f, 0.9f)),
            };
            _churn!.Emit(puff, 1);
        }
    }

    /// <summary>
    /// World-space particle system with no emission rate of its own; Puff emits into it, and it
    /// sits apart from the mesh so it can outlive it.
    /// </summary>
    private ParticleSystem? Froth()
    {
        Shader shader = FinalAscentFlood.SprayShader;
        if (shader == null)
        {
            return null;
        }

        GameObject host = new GameObject("FA_TsunamiFroth");
        host.transform.SetParent(transform, false);
        ParticleSystem froth = host.AddComponent<ParticleSystem>();
        froth.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = froth.main;
        main.loop = true;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 3000;
        main.gravityModifier = 0.15f;
        ParticleSystem.EmissionModule emission = froth.emission;
        emission.rateOverTime = 0f;
        ParticleSystem.LimitVelocityOverLifetimeModule limit = froth.limitVelocityOverLifetime;
        limit.enabled = true;
        limit.dampen = 0.02f;
        limit.limit = 4f;
        ParticleSystem.ColorOverLifetimeModule colorOverLifetime = froth.colorOverLifetime;
        colorOverLifetime.enabled = true;
        Gradient gradient = new Gradient();
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f), new GradientAlphaKey(0f, 1f) });
        colorOverLifetime.color = gradient;
        ParticleSystem.SizeOverLifetimeModule size = froth.sizeOverLifetime;
        size.enabled = true;
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.8f));
        ParticleSystemRenderer renderer = host.GetComponent<ParticleSystemRenderer>();
        Material material = new Material(shader) { name = "FA_TsunamiFroth" };
        FinalAscentFlood.LendWater(material, "_Noise", "_SeaNoise");
        renderer.sharedMaterial = material;
        froth.Play();
        return froth;
    }

    /// <summary>
    /// A child of the mesh placed at the lip just past the crest, emitting from a box one lip wide
    /// and 640 long along z; Fade sets its rate.
    /// </summary>
    private ParticleSystem? Spray(GameObject wave)
    {
        Shader shader = FinalAscentFlood.SprayShader;
        if (shader == null)
        {
            return null;
        }

        float lip = Lip();
        GameObject host = new GameObject("FA_TsunamiSpray");
        host.transform.SetParent(wave.transform, false);
        host.transform.localPosition = new Vector3(0.9f * lip - ToeAhead(), _top, 0f);
        ParticleSystem spray = host.AddComponent<ParticleSystem>();
        spray.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = spray.main;
        main.loop = true;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 1500;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.4f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(4f, 11f);
        main.startSize = new ParticleSystem.MinMaxCurve(4f, 11f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 1f, 1f, 0.55f), new Color(0.85f, 0.95f, 1f, 0.8f));
        main.gravityModifier = 0.35f;
        ParticleSystem.EmissionModule emission = spray.emission;
        emission.rateOverTime = 0f;
        ParticleSystem.ShapeModule shape = spray.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = new Vector3(lip, 2f, 640f);
        shape.rotation = new Vector3(-90f, 0f, 0f);
        ParticleSystem.ColorOverLifetimeModule colorOverLifetime = spray.colorOverLifetime;
        colorOverLifetime.enabled = true;
        Gradient gradient = new Gradient();
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
        colorOverLifetime.color = gradient;
        ParticleSystem.SizeOverLifetimeModule size = spray.sizeOverLifetime;
        size.enabled = true;
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.7f, 1f, 1.6f));
        ParticleSystemRenderer renderer = host.GetComponent<ParticleSystemRenderer>();
        Material material = new Material(shader) { name = "FA_TsunamiSpray" };
        FinalAscentFlood.LendWater(material, "_Noise", "_SeaNoise");
        renderer.sharedMaterial = material;
        spray.Play();
        return spray;
    }

    /// <summary>
    /// Prefers the Camera on MainCamera.instance and falls back to Camera.main.
    /// </summary>
    private static Camera? Eye()
    {
        Camera? camera = MainCamera.instance != null ? MainCamera.instance.GetComponent<Camera>() : null;
        return camera != null ? camera : Camera.main;
    }

    private sealed class Wave
    {
        /// <summary>
        /// +1 or −1: the travel direction along x.
        /// </summary>
        internal float Dir;
        /// <summary>
        /// Local time the front starts moving; FrontX places earlier times behind the start line.
        /// </summary>
        internal float StartAt;
        internal float BuildAt;
        /// <summary>
        /// Set once the flood swell has begun, which tells Clean that the water must ebb.
        /// </summary>
        internal bool Flooding;
        internal GameObject? Look;
        internal Material? Sheet;
        internal ParticleSystem? Spray;
        /// <summary>
        /// Eased 0..1 amount the camera is underwater, passed to the shader.
        /// </summary>
        internal float Inside;
        /// <summary>
        /// Decided and Sheltered hold the local player's single verdict for this wave.
        /// </summary>
        internal bool Decided;
        internal bool Sheltered;
        internal float CarryUntil;
        /// <summary>
        /// Where the local player was caught; reset to zero once the carried distance is reported.
        /// </summary>
        internal Vector3 CarryFrom;
        internal bool Done;
        /// <summary>
        /// Frame on which Foresee is due, or 0 when none is pending.
        /// </summary>
        internal int ForeseeFrame;
    }

    /// <summary>The slow swell and lean of the wave's face at a point along it.</summary>
    private struct Motion
    {
        /// <summary>
        /// Heaves scales heave and lean, Surge the base sway, and Tongue the forward tongues near
        /// the water.
        /// </summary>
        private const float Heaves = 9f;
        private const float Surge = 12f;
        private const float Tongue = 18f;
        internal readonly float Heave;
        private readonly float _lean;
        private readonly float _surge;
        private readonly float _tongue;

        internal Motion(float x, float t)
        {
            // Sums of sines over position along the front and time, so swells drift along it;
            // heave stays within ±10.8.
            Heave = (Mathf.Sin(x * 0.011f + t * 0.35f) * 0.55f
                + Mathf.Sin(x * 0.027f - t * 0.52f + 1.7f) * 0.3f
                + Mathf.Sin(x * 0.006f + t * 0.21f + 4.1f) * 0.35f) * Heaves;
            _lean = (Mathf.Sin(x * 0.009f - t * 0.29f + 2.3f) * 0.55f
                + Mathf.Sin(x * 0.023f + t * 0.47f) * 0.3f) * Heaves * 0.8f;
            _surge = (Mathf.Sin(x * 0.017f + t * 0.45f) * 0.5f
                + Mathf.Sin(x * 0.041f - t * 0.6f + 0.8f) * 0.3f
                + Mathf.Sin(x * 0.008f - t * 0.25f + 3.3f) * 0.4f) * Surge;
            // The tongue uses sharpened non-negative peaks, so it only pushes forward, by at most
            // 41.4.
            _tongue = (Peak(x * 0.013f + t * 0.35f, 4f)
                + Peak(x * 0.031f - t * 0.5f + 2f, 6f) * 0.8f
                + Peak(x * 0.071f + t * 0.7f + 4.4f, 8f) * 0.5f) * Tongue;
        }

        /// <summary>
        /// Lean is weighted toward the crest and surge and squared tongue toward the water level;
        /// at the waterline the forward shove is at most 14.4 + 41.4 = 55.8.
        /// </summary>
        internal float Shove(float up)
        {
            float down = 1f - up;
            return _lean * up + _surge * down + _tongue * down * down;
        }

        /// <summary>
        /// Maps a sine to 0..1 and raises it to sharp, which narrows the peaks.
        /// </summary>
        private static float Peak(float phase, float sharp) =>
            Mathf.Pow(Mathf.Clamp01(Mathf.Sin(phase) * 0.5f + 0.5f), sharp);
    }

    /// <summary>
    /// Near is the distance before falloff starts and Half the further distance that halves the
    /// volume; Open lets the distance muffle apply.
    /// </summary>
    private sealed class Layer
    {
        internal AudioSource Voice = null!;
        internal AudioLowPassFilter Muffle = null!;
        internal float Loud;
        internal bool Open;
        internal float Near;
        internal float Half;
    }
}
