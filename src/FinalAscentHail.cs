using System.Globalization;
using ExitGames.Client.Photon;
using Peak.Afflictions;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace TrueFinalAscent;

/// <summary>
/// Hailstorm: ice stones fall around the camera and, denser, around the own character;
/// they clink on the ground nearby and a rattle loop plays while the storm lasts.  A stone
/// that reaches the own character in the open adds cold, unless a held glider or an open
/// parasol catches it.  The master keeps a per-stage ground snow cover in a room property
/// that grows during the storm and melts while other weather is applied.
/// </summary>
internal sealed class FinalAscentHail : MonoBehaviour
{
    internal const string Key = "snow";
    private const string XKey = "x.snow";
    private const string Tag = "[FinalAscent]";

    private static FinalAscentHail _instance;
    private bool _storm;
    private bool _told;
    private int _hits;
    private int _glanced;
    private int _shrugged;
    private float _exposedFor;
    /// <summary>
    /// Sized to MostNear, so one GetParticles call can fetch the whole near system.
    /// </summary>
    private UnityEngine.ParticleSystem.Particle[] _grains = new UnityEngine.ParticleSystem.Particle[2000];

    internal static float Cover
    {
        get;
        private set;
    } // 0..1, ground snow cover on the current stage

    internal static void Install()
    {
        // Installs once; the host survives scene loads and each scene change resets per-stage
        // state.
        if (_instance)
        {
            return;
        }

        GameObject host = new("FA_Hail");
        DontDestroyOnLoad(host);
        _instance = host.AddComponent<FinalAscentHail>();
        SceneManager.activeSceneChanged += (_, _) => Forget();
    }

    private static void Forget()
    {
        // A new scene drops the echo window and cover so nothing leaks into the next stage.
        _pendingUntil = -1f;
        Cover = 0f;
        FinalAscentHailSnow.Clear();
        FinalAscentHailCanopy.Clear();
        if (_instance)
        {
            _instance.StopStones();
        }
    }

    // ======================================================================
    // Per frame: ground snow, stones, patter, strikes
    // ======================================================================

    private void Update()
    {
        // Read once so every step of this frame agrees on whether it hails.
        bool hailing = Hailing;
        // Unscaled time keeps the snow decision running when game time is slowed or paused.
        _decideClock += Time.unscaledDeltaTime;
        if (_decideClock >= DecideEvery)
        {
            _decideClock = 0f;
            Decide();
        }

        int stage = StageKey();
        Read(stage);
        Character me = Character.localCharacter;
        Tally(hailing);
        Stones(hailing, me);
        Patter(hailing);
        Clinks(hailing);
        if (hailing && Alive(me))
        {
            FinalAscentHailCanopy.Frame(me.Head);
        }

        Hits(me, hailing);
        // Ground snow stays active after the storm while cover remains, so it can melt visibly.
        FinalAscentHailSnow.Frame(Cover, stage, stage != NoStage && (hailing || Cover > 0f));
    }

    // True while the applied weather is this storm at its extreme setting.
    internal static bool Hailing
    {
        get
        {
            if (FinalAscentWeather.Applied == Key)
            {
                return FinalAscentWeather.AppliedExtreme;
            }

            return FinalAscentWeather.AppliedApi == Key && FinalAscentWeatherApi.ExtremeOf(Key);
        }
    }

    private const int NoStage = int.MinValue;
    private const int VanillaKeys = 100000;

    // In a run: the room's stage once the builder is ready.  Off a run: 100000 plus the
    // map segment.  NoStage when neither is known.
    private static int StageKey()
    {
        if (FinalAscent.Active)
        {
            // Unknown until the builder is ready, so no snow is kept for a stage that is still
            // being built.
            return FinalAscentBuilder.Ready ? FinalAscentRoom.Stage : NoStage;
        }

        MapHandler map = Singleton<MapHandler>.Instance;
        // Off a run the key is 100000 plus the segment number.
        return map
            ? VanillaKeys + (int)map.GetCurrentSegment()
            : NoStage;
    }

    // ======================================================================
    // Per-stage ground snow, shared through a room property
    // ======================================================================

    internal const string RoomKey = "APXEH"; // room property holding the ground snow state
    private const float FillSeconds = 30f;
    private const float MeltSeconds = 15f;
    private const float DecideEvery = 0.25f;
    private const float EchoWait = 3f;
    private static float _pendingUntil = -1f;

    private struct State
    {
        internal bool Any;
        internal int Stage;
        internal float Base;
        internal double Stamp;
        internal float Rate;

        internal float At(double now)
        {
            // Grows or melts linearly from the written base since the stamp, clamped to 0..1.
            // Example: base 0.2 at rate 1/30 gives 0.7 fifteen seconds later; base 0.7 at rate
            // -1/15 gives 0.3 after six seconds and 0 from about 10.5 s on.
            return !Any ? 0f : Mathf.Clamp01(Base + (Rate * (float)FinalAscentWeatherCycle.Gap(Stamp, now)));
        }
    }

    private static State _mine;
    private static string _rawSeen;
    private static State _roomSeen;
    private float _decideClock;

    private static bool Writer => PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null &&
                                  PhotonNetwork.IsMasterClient;

    // A master that just wrote answers from its own copy until the room property has
    // come back; everyone else reads the room.
    private static State Current()
    {
        // For 3 s after its own write the master trusts its local copy, so a stale room value
        // cannot undo a write that is still on its way back.
        if (_pendingUntil > Time.unscaledTime)
        {
            return _mine;
        }

        Hashtable props = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom?.CustomProperties : null;
        // A missing or non-text value reads as no snow.
        string raw = props != null && props.TryGetValue(RoomKey, out object toy) ? toy as string : null;
        // The text is parsed again only when it changes; the same text returns the cached state.
        if (raw == _rawSeen)
        {
            return _roomSeen;
        }

        _rawSeen = raw;
        _roomSeen = Parse(raw);
        return _roomSeen;
    }

    private static State Parse(string raw)
    {
        State parsed = default;
        if (string.IsNullOrEmpty(raw))
        {
            return parsed;
        }

        string[] parts = raw.Split('|');
        CultureInfo culture = CultureInfo.InvariantCulture;
        NumberStyles number = NumberStyles.Float;
        // Exactly four fields, all in invariant culture; any missing or unparsable field yields
        // the empty state, which reads as no snow.
        return parts.Length == 4 &&
               int.TryParse(parts[0], NumberStyles.Integer, culture, out parsed.Stage) &&
               float.TryParse(parts[1], number, culture, out parsed.Base) &&
               double.TryParse(parts[2], number, culture, out parsed.Stamp) &&
               float.TryParse(parts[3], number, culture, out parsed.Rate)
            ? new State { Any = true, Stage = parsed.Stage, Base = parsed.Base, Stamp = parsed.Stamp, Rate = parsed.Rate }
            : default;
    }

    private static void Read(int stage)
    {
        State fresh = Current();
        // Cover applies only in a run and only when the stored stage matches this one; otherwise
        // it reads 0.
        bool mine = fresh.Any && stage != NoStage && fresh.Stage == stage && FinalAscentPlace.InRun();
        Cover = mine ? fresh.At(FinalAscentWeatherCycle.Now()) : 0f;
    }

    private static void Decide()
    {
        if (!Writer)
        {
            // Reset so a client that stops being master reads the room at once instead of its last
            // local write.
            _pendingUntil = -1f; // not the writer: always read the room
            return;
        }

        int stage = StageKey();
        if (stage == NoStage)
        {
            return; // no stage known: nothing to keep
        }

        // Grows during the storm, melts while other weather is applied, holds otherwise.
        State old = Current();
        double now = FinalAscentWeatherCycle.Now();
        // Any applied weather other than the storm melts the snow; with none applied it holds.
        string stuck = FinalAscentWeather.Applied.Length > 0
            ? FinalAscentWeather.Applied
            : FinalAscentWeather.AppliedApi;
        bool storming = Hailing;
        // Snow from another stage is not carried over; a new stage starts from bare ground.
        float start = old.Any && old.Stage == stage ? old.At(now) : 0f;
        float slope = storming ? 1f / FillSeconds :
            stuck.Length > 0 ? -1f / MeltSeconds : 0f;
        // Nothing left and nothing growing: the property is cleared once instead of holding a zero
        // state.
        if (start <= 0f && slope <= 0f)
        {
            if (old.Any)
            {
                // The snow is gone: clear the property.
                Write(default);
                Plugin.Log.LogInfo($"{Tag} Hailstorm: ground snow gone (stage {stage}).");
            }

            return;
        }

        // At already extends a running slope, so a write is needed only when the stage or the rate
        // changes; this keeps property traffic to the moments the weather turns.
        if (old.Any && old.Stage == stage && Mathf.Approximately(old.Rate, slope))
        {
            return; // nothing changed: no new write
        }

        Write(new State { Any = true, Stage = stage, Base = start, Stamp = now, Rate = slope });
        Plugin.Log.LogInfo($"{Tag} Hailstorm: ground snow {start * 100f:0} % on stage {stage}, " +
                           $"{(slope > 0f ? "growing" : slope < 0f ? $"melting ({stuck})" : "holding")}.");
    }

    // Stage|base|stamp|rate, or null to clear the property.
    private static void Write(State s)
    {
        // The local copy and the echo window are set before the network call, so Current answers
        // with this state from the same frame.
        _mine = s;
        _pendingUntil = Time.unscaledTime + EchoWait;
        CultureInfo culture = CultureInfo.InvariantCulture;
        string after = s.Any
            ? s.Stage.ToString(culture) + "|" + s.Base.ToString("R", culture) + "|" +
              s.Stamp.ToString("R", culture) + "|" + s.Rate.ToString("R", culture)
            : null;
        Hashtable pin = new() { [RoomKey] = after };
        PhotonNetwork.CurrentRoom.SetCustomProperties(pin);
    }

    // Logs the start of a storm and, when it ends, a summary of its hits.
    private void Tally(bool hailing)
    {
        if (hailing == _storm)
        {
            return;
        }

        _storm = hailing;
        if (hailing)
        {
            _hits = 0;
            _glanced = 0;
            _shrugged = 0;
            _exposedFor = 0f;
            _told = false;
            Plugin.Log.LogInfo($"{Tag} Hailstorm: grains x{Density():0.##} ({FinalAscentWeatherApi.Shown(Key)}).");
        }
        else
        {
            // Example: 30 s in the open with 12 hits reads one every 2.5 s and 36 cold.
            string rate = _hits > 0 ? $"one every {_exposedFor / _hits:0.##} s" : "none";
            Plugin.Log.LogInfo($"{Tag} Hailstorm over: {_hits} hits ({_hits * ColdBite * 100f:0} cold), " +
                               $"{_glanced} caught by parasol/glider, {_shrugged} without harm; " +
                               $"{_exposedFor:0} s in the open, {rate}.");
        }
    }

    // Rates are per second, so the frame rate does not change the density.
    private const float StoneRate = 1100f; // stones/s around the camera at full density
    private const float Around = 22f; // half width of the stone box around the camera, m
    private const float NearRadius = 5f; // near disc radius, m
    private const float NearExtra = 2.2f; // near stones per m2 per second
    private const float SprintDense = 1.7f; // near rate factor while sprinting
    private const float SpawnAbove = 18f; // birth height above the camera, m
    private const float FallSpeed = 20f; // fall speed of the stones, m/s
    private const float StoneLife = 2.2f; // lifetime of a stone, s
    private const float StoneGravity = 1.4f; // gravity modifier of the stones
    private const float Slant = 0.18f; // horizontal share of the fall direction

    private const float StoneSmall = 0.09f;
    private const float StoneBig = 0.17f;
    private const int MostPerFrame = 200;
    private const int MostNear = 2000;

    private const float Show = 0.25f;

    private const float ColdBite = 0.03f; // cold added per hit
    private const float SprintShare = 0.6f;
    private const float BodyShare = 0.45f;
    private const float MinDown = 2f; // only grains clearly falling
    private const float UmbrellaAbove = 0.55f; // canopy height factor above the head
    private const float UmbrellaRadius = 0.95f; // canopy radius, m
    private const float SkyReach = 60f; // how far up the sky check looks, m
    private const float ProbeEvery = 0.25f;
    private const float HitLoud = 0.45f;
    private const float GlanceLoud = 0.25f;
    private const float GlanceGap = 0.06f; // shortest gap between glance clacks
    private const string ClinkSound = "Au_Stonehit5";
    private const float HitPitchLow = 0.8f;
    private const float HitPitchHigh = 1.15f;
    private const float GlancePitchLow = 1.15f;
    private const float GlancePitchHigh = 1.5f;
    private const float GroundPitchLow = 0.8f;
    private const float GroundPitchHigh = 1.5f;

    // Ground clinks around the camera.
    private const float ClinkRate = 4f;
    private const float ClinkLoud = 0.3f;
    private const float ClinkNear = 1.5f;
    private const float ClinkFar = 9f;
    private const float ClinkAbove = 6f;
    private const float ClinkBelow = 10f;
    private const int ClinkVoices = 6;
    private const float ClinkHeard = 16f;

    private const int BodyVoices = 6;
    private const float RattleLoud = 0.4f;
    private const float RattlePitch = 1.3f;
    private const float RattleCovered = 0.4f;
    private const float RattleCoveredCut = 1500f;
    private ParticleSystem _stones;
    private ParticleSystem _near;
    private Material _skin;
    private readonly AudioSource[] _voices = new AudioSource[BodyVoices];
    private int _voiceNext;
    private float _owed;
    private float _nearOwed;
    private float _probeClock;
    private bool _open;
    private bool _camOpen;
    private float _camProbe;
    private float _coolUntil;
    private float _clackAt;
    private AudioSource _rattle;
    private AudioLowPassFilter _rattleCut;
    private float _rattleTried = -100f;
    private float _rattleOpen; // 0 under cover, 1 in the open; eases the rattle between them

    private AudioSource[] _clinks;
    private AudioLowPassFilter[] _clinkCuts;
    private int _clinkNext;
    private float _clinkOwed;

    // Wind directions: mostly across the climb, tilted a little along it.
    private static readonly Vector3 LeftWard = Vector3.Lerp(Vector3.right, Vector3.forward, 0.2f).normalized;
    private static readonly Vector3 RightWard = Vector3.Lerp(Vector3.left, Vector3.forward, 0.2f).normalized;

    // The wind side follows the weather and is mirrored along the climb on a descent stage.
    private static Vector3 Wind => FinalAscentWeather.BlowsLeft
        ? FinalAscentDescentRules.InStage
            ? new Vector3(LeftWard.x, LeftWard.y, -LeftWard.z)
            : LeftWard
        : FinalAscentDescentRules.InStage
            ? new Vector3(RightWard.x, RightWard.y, -RightWard.z)
            : RightWard;

    private static Camera Eye()
    {
        Camera cam = MainCamera.instance ? MainCamera.instance.GetComponent<Camera>() : null;
        return cam ? cam : Camera.main;
    }

    private static float Density()
    {
        return FinalAscentWeatherApi.Shown(Key) switch
        {
            ApoLevel.Relaxed => 0.6f,
            ApoLevel.Extreme => 1.4f,
            ApoLevel.Impossible => 1.8f,
            ApoLevel.Nightmare => 2.3f,
            _ => 1f
        };
    }

    private static bool Sprinting(Character me)
    {
        return me && me.data && me.data.isSprinting;
    }

    private static bool Alive(Character me)
    {
        return me && me.data && !me.data.dead && me.refs != null && me.refs.hip;
    }

    // Emits stones over a box around the camera and, denser, over a disc the own character
    // will reach; stones that will land near the character go to the near system, which
    // Hits checks against the body.
    private void Stones(bool hailing, Character me)
    {
        float strength = hailing ? FinalAscentWindStorm.SnowStrength : 0f;
        if (strength < Show)
        {
            // Cleared below the visible strength so stones do not burst out in one frame when the
            // storm rises again.
            _owed = 0f;
            _nearOwed = 0f;
            return;
        }

        Camera cam = Eye();
        if (!cam)
        {
            return;
        }

        if (!_stones)
        {
            Build();
        }

        Vector3 at = cam.transform.position;
        _camProbe -= Time.deltaTime;
        if (_camProbe <= 0f)
        {
            _camProbe = ProbeEvery;
            _camOpen = FinalAscentWeather.UnderSky(at, SkyReach) && !FinalAscentHailCanopy.Covers(at);
        }

        float density = Density() * strength;
        Vector3 direction = (Vector3.down + Wind * Slant).normalized;
        float top = at.y + SpawnAbove;
        bool alive = Alive(me);
        Vector3 center = alive ? me.Center : Vector3.zero;
        Vector3 drift = alive
            ? Vector3.ClampMagnitude(new Vector3(me.data.avarageVelocity.x, 0f, me.data.avarageVelocity.z), 10f)
            : Vector3.zero;

        // Far rate: the box around the camera.
        _owed += StoneRate * density * Time.deltaTime;
        // Only the fractional part is carried over, so stones above the cap of 200 per frame are
        // dropped, not owed. Example: 1100 stones/s at density 1 and 16 ms gives 17.6, so 17 are
        // emitted and 0.6 is kept.
        int frame = Mathf.Min((int)_owed, MostPerFrame);
        _owed -= (int)_owed;
        ParticleSystem.EmitParams birth = default;
        for (int i = 0; i < frame; i++)
        {
            float x = at.x + Random.Range(-Around, Around);
            float z = at.z + Random.Range(-Around, Around);
            if (Open(x, z, top))
            {
                Born(ref birth, new Vector3(x, top, z), direction);
                if (Canopy(ref birth))
                {
                    (alive && Lands(birth.position, birth.velocity, center, drift) ? _near : _stones).Emit(birth, 1);
                }
            }
        }

        if (!alive)
        {
            _nearOwed = 0f;
            return;
        }

        // Near rate: a disc above where the own character will be when the stones land,
        // moved along its drift and back against the wind.
        _nearOwed += NearExtra * (Sprinting(me) ? SprintDense : 1f) * Mathf.PI * NearRadius * NearRadius * density *
                     Time.deltaTime;
        frame = Mathf.Min((int)_nearOwed, MostPerFrame);
        _nearOwed -= (int)_nearOwed;
        float down = FallSpeed * -direction.y;
        // The fall is timed from 3 m above the birth height, because Born lifts stones by up to 6
        // m along the fall.
        float fall = FallTime(top + 3f - center.y, down);
        // The disc is moved ahead by the character's drift and back against the wind's horizontal
        // travel, so slanted stones come down where the character will be.
        Vector3 stand = center + (drift * fall) - (new Vector3(direction.x, 0f, direction.z) * (FallSpeed * fall));
        for (int i = 0; i < frame; i++)
        {
            Vector2 dot = Random.insideUnitCircle * NearRadius;
            float x = stand.x + dot.x;
            float z = stand.z + dot.y;
            if (Open(x, z, top))
            {
                Born(ref birth, new Vector3(x, top, z), direction);
                if (Canopy(ref birth))
                {
                    _near.Emit(birth, 1);
                }
            }
        }
    }

    // Where the snow map knows the sky height, it must lie below the birth height;
    // elsewhere the camera's sky check decides.
    private bool Open(float x, float z, float top)
    {
        if (FinalAscentHailSnow.SkyAt(x, z, out float y))
        {
            // NaN sky counts as closed; the sky must sit at least 0.5 m below the birth height.
            return !float.IsNaN(y) && y <= top - 0.5f;
        }

        return _camOpen;
    }

    private static void Born(ref ParticleSystem.EmitParams birth, Vector3 at, Vector3 fall)
    {
        // Each stone starts up to 6 m back along its path, so births spread over height and do not
        // land as one sheet.
        birth.position = at - fall * Random.Range(0f, 6f);
        birth.velocity = fall * (FallSpeed * Random.Range(0.85f, 1.15f));
        birth.startSize = Random.Range(StoneSmall, StoneBig);
        birth.startLifetime = StoneLife;
    }

    // Shortens a stone's life to where it meets a canopy; false if it would end at once.
    private static bool Canopy(ref ParticleSystem.EmitParams birth)
    {
        float acceleration = -Physics.gravity.y * StoneGravity;
        float reach = FinalAscentHailCanopy.Reach(birth.position, birth.velocity, acceleration);
        if (reach >= birth.startLifetime)
        {
            return true;
        }

        // A stone that would reach a canopy within 0.02 s is not emitted at all.
        if (reach <= 0.02f)
        {
            return false;
        }

        birth.startLifetime = reach;
        return true;
    }

    // True when the stone lands within 5 m of where the drifting target will be.
    private static bool Lands(Vector3 pos, Vector3 vel, Vector3 target, Vector3 drift)
    {
        float lifetime = FallTime(pos.y - target.y, -vel.y);
        float dx = pos.x + (vel.x * lifetime) - (target.x + (drift.x * lifetime));
        float dz = pos.z + (vel.z * lifetime) - (target.z + (drift.z * lifetime));
        // 25 is the square of NearRadius: the stone must land within 5 m of the drifting target.
        return (dx * dx) + (dz * dz) < 25f;
    }

    // Time to fall `drop` metres starting at `down` m/s under the stones' gravity.
    private static float FallTime(float drop, float down)
    {
        if (drop <= 0f)
        {
            return 0f;
        }

        // Floor of 0.1 keeps the division finite when gravity is zero or points up.
        float pull = Mathf.Max(0.1f, -Physics.gravity.y * StoneGravity);
        // Solves drop = down·t + ½·pull·t² for t. Example: pull 9.81·1.4 ≈ 13.7, down 20 m/s, drop
        // 18 m gives (√(400 + 494) − 20) / 13.7 ≈ 0.72 s.
        return (Mathf.Sqrt((down * down) + (2f * pull * drop)) - down) / pull;
    }

    // Both particle systems, their material and the body voices.
    private void Build()
    {
        GameObject stonesHost = new("FA_HailStones");
        stonesHost.transform.SetParent(transform, false);
        _stones = stonesHost.AddComponent<ParticleSystem>();
        // Stopped and cleared before setup; Play follows only once the material is assigned.
        _stones.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystemRenderer stonesLook = stonesHost.GetComponent<ParticleSystemRenderer>();
        Setup(_stones, stonesLook, 6000);

        GameObject nearHost = new("FA_HailNear");
        nearHost.transform.SetParent(transform, false);
        _near = nearHost.AddComponent<ParticleSystem>();
        _near.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystemRenderer nearLook = nearHost.GetComponent<ParticleSystemRenderer>();
        Setup(_near, nearLook, MostNear);

        string source = "round white sprite";
        _skin = RoundSkin();
        if (!_skin)
        {
            Material borrowed = FinalAscentRainVisual.Borrow(out source, new[] { "Snowflake softy", "M_snow-UV" });
            if (borrowed)
            {
                _skin = new Material(borrowed) { name = borrowed.name + " (FA hail)" };
            }
            else
            {
                Shader plain = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
                _skin = plain ? new Material(plain) { name = "FA hail" } : null;
                source = "plain particles";
            }
        }

        stonesLook.sharedMaterial = _skin;
        nearLook.sharedMaterial = _skin;
        FinalAscentFlood.OverWater(stonesLook, _skin != null);
        FinalAscentFlood.OverWater(nearLook, _skin != null);
        _stones.Play();
        _near.Play();
        for (int i = 0; i < BodyVoices; i++)
        {
            AudioSource voice = gameObject.AddComponent<AudioSource>();
            voice.playOnAwake = false;
            voice.spatialBlend = 0f;
            voice.outputAudioMixerGroup = FinalAscentLarder.Bus();
            _voices[i] = voice;
        }

        AudioClip clink = FinalAscentLarder.Sound(ClinkSound);
        Plugin.Log.LogInfo($"{Tag} Hailstorm: stones built - material '{(_skin ? _skin.name : "none")}' from {source}, " +
                           $"{StoneRate:0}/s + {NearExtra:0.##}/m2/s near the own character at full storm (Normal), " +
                           $"fall {FallSpeed:0} m/s, size {StoneSmall:0.##}-{StoneBig:0.##} m, " +
                           $"clink '{(clink ? clink.name : "missing")}'.");
    }

    // A soft round white disc on the URP particle shader (or the sprite shader), drawn
    // transparent; null when neither shader is found.
    private static Material RoundSkin()
    {
        Shader hee = Shader.Find("Universal Render Pipeline/Particles/Simple Lit") ??
                     Shader.Find("Universal Render Pipeline/Particles/Lit");
        Shader shader = hee ? hee : Shader.Find("Sprites/Default");
        if (!shader)
        {
            return null;
        }

        Texture2D disc = new(32, 32, TextureFormat.RGBA32, false)
        {
            name = "FA_HailDisc"
        };
        disc.wrapMode = TextureWrapMode.Clamp;
        disc.filterMode = FilterMode.Bilinear;
        disc.hideFlags = HideFlags.HideAndDontSave;
        Color[] pixels = new Color[1024];
        // 15.5 is the middle between pixel centres 15 and 16, so the disc is symmetric on a
        // 32-pixel grid.
        const float centre = 15.5f;
        for (int row = 0; row < 32; row++)
        {
            for (int col = 0; col < 32; col++)
            {
                float d = Mathf.Sqrt((((col - centre) * (col - centre))) + (((row - centre) * (row - centre)))) /
                          16f;
                // Alpha is full out to 0.85 of the radius and fades to zero at 0.95; the corners,
                // near 1.37, stay clear.
                pixels[(row * 32) + col] = new Color(1f, 1f, 1f, Mathf.Clamp01((0.95f - d) * 10f));
            }
        }

        disc.SetPixels(pixels);
        // Second argument drops the CPU copy of the texture once it is uploaded.
        disc.Apply(false, true);
        Material visual = new(shader) { name = "FA hail", hideFlags = HideFlags.HideAndDontSave };
        visual.mainTexture = disc;
        if (hee)
        {
            visual.SetTexture("_BaseMap", disc);
            visual.SetColor("_BaseColor", Color.white);
            visual.SetFloat("_Surface", 1f);
            visual.SetFloat("_Blend", 0f);
            // Blend values 5 and 10 are SrcAlpha and OneMinusSrcAlpha; with _Surface 1, no depth
            // writes and queue 3000 the disc is drawn as a transparent particle.
            visual.SetFloat("_SrcBlend", 5f);
            visual.SetFloat("_DstBlend", 10f);
            visual.SetFloat("_ZWrite", 0f);
            visual.SetFloat("_Cull", 0f);
            visual.SetFloat("_Smoothness", 0f);
            visual.SetFloat("_SpecularHighlights", 0f);
            visual.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            visual.DisableKeyword("_ALPHATEST_ON");
            visual.DisableKeyword("_EMISSION");
            visual.SetOverrideTag("RenderType", "Transparent");
            visual.renderQueue = 3000;
        }

        return visual;
    }

    // Shared setup of both stone systems: emitted by hand only, no shadows, world
    // collisions that take life off each stone and end slow ones.
    private static void Setup(ParticleSystem ps, ParticleSystemRenderer rend, int most)
    {
        ParticleSystem.MainModule m = ps.main;
        // Start speed is zero because each stone's velocity comes from its EmitParams; emission
        // and shape are off since stones are only emitted by hand.
        m.startLifetime = StoneLife;
        m.startSpeed = 0f;
        m.startSize = new ParticleSystem.MinMaxCurve(StoneSmall, StoneBig);
        m.startColor = Color.white;
        m.gravityModifier = StoneGravity;
        m.maxParticles = most;
        // World space keeps emitted stones in place while the host object moves.
        m.simulationSpace = ParticleSystemSimulationSpace.World;
        m.playOnAwake = false;
        ParticleSystem.EmissionModule em = ps.emission;
        em.enabled = false;

        ParticleSystem.ShapeModule shape = ps.shape;
        shape.enabled = false;
        rend.renderMode = ParticleSystemRenderMode.Billboard;
        rend.shadowCastingMode = ShadowCastingMode.Off;
        rend.receiveShadows = false;
        ParticleSystem.CollisionModule col = ps.collision;
        col.enabled = true;
        col.type = ParticleSystemCollisionType.World;
        col.mode = ParticleSystemCollisionMode.Collision3D;
        col.quality = ParticleSystemCollisionQuality.Medium;
        col.collidesWith = FinalAscentWeather.TerrainMap;
        col.enableDynamicColliders = false;
        col.bounce = new ParticleSystem.MinMaxCurve(0.08f, 0.18f);
        col.dampen = new ParticleSystem.MinMaxCurve(UmbrellaAbove);
        col.lifetimeLoss = new ParticleSystem.MinMaxCurve(0.6f);
        col.minKillSpeed = 1.5f;
        col.sendCollisionMessages = false;
    }

    // ======================================================================
    // Cold bite and collision
    // ======================================================================

    // Shortest time between two hits, chosen through FinalAscentFierce.
    private static float HitCooldown => FinalAscentFierce.Pick(Key, 0.5f, 1f / 3f, 1f / 3f, 0.25f);

    // Checks the near stones against the own character: a held glider or open parasol
    // catches stones at its canopy, the rest that meet the line from hip to head strike.
    private void Hits(Character me, bool hailing)
    {
        if (!_near || !hailing || !Alive(me))
        {
            return;
        }

        // Sky check over the head a few times a second.
        Vector3 eyes = me.Head;
        _probeClock -= Time.deltaTime;
        if (_probeClock <= 0f)
        {
            _probeClock = ProbeEvery;
            _open = FinalAscentWeather.UnderSky(eyes + (Vector3.up * UmbrellaAbove), SkyReach) &&
                    !FinalAscentWeatherApi.HeadUnder(me) && !FinalAscentHailCanopy.Covers(eyes);
        }

        bool roofed = Umbrella(me);

        // Time spent in the open during the storm, for the summary.
        if (_open && !roofed && FinalAscentWindStorm.SnowStrength >= FinalAscentHail.Show)
        {
            _exposedFor += Time.deltaTime;
        }

        int count = _near.GetParticles(_grains);
        if (count == 0)
        {
            return; // storm but nothing near enough to matter
        }

        // The body line from hip to a little above the head.
        Vector3 hip = me.refs.hip.transform.position;
        Vector3 body = eyes - hip;
        float stretch = body.magnitude;
        // Floor keeps the division finite when hip and head coincide.
        float reach = Mathf.Max(stretch, 0.05f);
        // Slack sets how thick the body line is and how far it runs past the head. Example: a 0.8
        // m hip-to-head line gives slack 0.36, so the line ends 0.18 m above the head.
        float slack = Mathf.Clamp(stretch * 0.45f, 0.1f, 2f);
        Vector3 bodyMid = eyes + (body * (slack * 0.5f / reach));
        Vector3 bodyNow = (hip + bodyMid) * 0.5f;
        float frame = Mathf.Max(Time.deltaTime, 0.0001f);

        // Stones further away than this cannot reach the body or the canopy this frame.
        float bodyGroup = stretch * 0.5f + slack + UmbrellaRadius + UmbrellaAbove * 0.15f + (26f * frame);
        // Canopy plane above the head, scaled by body length; a 0.8 m body puts it 0.55 m over the
        // eyes.
        float roofline = eyes.y + (UmbrellaAbove * stretch / 0.8f);
        bool changed = false;
        for (int i = 0; i < count; i++)
        {
            ParticleSystem.Particle p = _grains[i];

            // Slow sideways flecks are not stones.
            if (p.velocity.y > -MinDown)
            {
                continue;
            }

            Vector3 now = p.position;
            Vector3 off = now - bodyNow;
            if (off.sqrMagnitude > bodyGroup * bodyGroup)
            {
                continue;
            }

            // The previous position is rebuilt from the current velocity, so each stone is tested
            // as a segment crossed this frame.
            Vector3 before = now - (p.velocity * frame);
            float radius = p.startSize * 0.5f;

            // Crossing the canopy: the stone glances off sideways and fades.
            if (roofed && before.y >= roofline && now.y < roofline)
            {
                // Where the path crosses the canopy plane; the fraction lies in (0, 1] because
                // before is on or above the plane and now below it.
                Vector3 land = Vector3.Lerp(before, now, (before.y - roofline) / (before.y - now.y));
                float dx = land.x - eyes.x;
                float dz = land.z - eyes.z;
                float cap = UmbrellaRadius + radius;
                if ((dx * dx) + (dz * dz) <= cap * cap)
                {
                    off = new Vector3(dx, 0f, dz);
                    Vector3 away = off.normalized * 1.5f;
                    p.position = land + (Vector3.up * 0.03f);
                    // Caught stones bounce up at a quarter of their fall speed, slide 1.5 m/s
                    // outward and live at most 0.2 s more.
                    p.velocity = new Vector3(p.velocity.x * 0.3f + away.x, -p.velocity.y * 0.25f,
                        p.velocity.z * 0.3f + away.z);
                    p.remainingLifetime = Mathf.Min(p.remainingLifetime, GlanceLoud * 0.8f);
                    _grains[i] = p;
                    changed = true;
                    _glanced++;
                    FinalAscentWeatherApi.Deed(XKey, 262);
                    // Glance clacks are spaced by at least GlanceGap; the stone still counts as
                    // caught.
                    if (!(Time.time >= _clackAt))
                    {
                        continue;
                    }

                    _clackAt = Time.time + GlanceGap;
                    Clack(GlanceLoud, GlancePitchLow, GlancePitchHigh);
                    continue;
                }
            }

            float touch = slack + radius;
            // Squared path-to-body distance against squared touch distance, so no square root is
            // taken.
            if (SegmentGap(before, now, hip, bodyMid) > touch * touch)
            {
                continue;
            }

            // The stone ends on the body.
            p.remainingLifetime = 0f;
            _grains[i] = p;
            changed = true;
            Strike(me);
        }

        // Particles are written back only if one was changed.
        if (changed)
        {
            _near.SetParticles(_grains, count);
        }
    }

    private void Strike(Character me)
    {
        // Under cover a stone does nothing.
        if (!_open)
        {
            return;
        }

        // Within the cooldown a stone is only counted.
        if (Time.time < _coolUntil)
        {
            _shrugged++;
            return;
        }

        // The cooldown starts before the guard check, so a guarded or refused stone also uses up
        // the gap; sprinting shortens it to 0.6 of the value.
        _coolUntil = Time.time + (HitCooldown * (Sprinting(me) ? SprintShare : 1f));
        if (Guarded(me) ||
            !FinalAscentWeatherApi.AddStatus(Key, me.refs.afflictions,
                CharacterAfflictions.STATUSTYPE.Cold, ColdBite))
        {
            _shrugged++;
            Clack(GlanceLoud, GlancePitchLow, GlancePitchHigh);
            return;
        }

        _hits++;
        FinalAscentWeatherApi.Deed(XKey, 261);
        Clack(HitLoud, HitPitchLow, HitPitchHigh);
        GamefeelHandler feel = GamefeelHandler.instance;
        if (feel)
        {
            feel.AddPerlinShake(1.2f, 0.2f, 25f);
        }

        if (_told)
        {
            return;
        }

        _told = true;
        Plugin.Log.LogInfo($"{Tag} Hailstorm: first grain on the own character.");
    }

    // One strike's sound on the next of the body voices, pitched within the given band.
    private void Clack(float loud, float low, float high)
    {
        AudioClip hit = FinalAscentLarder.Sound(ClinkSound);
        AudioSource voice = _voices[_voiceNext];
        if (!hit || !voice)
        {
            return;
        }

        // Six voices in turn, so a new clack cuts only the sixth one before it.
        _voiceNext = (_voiceNext + 1) % BodyVoices;
        voice.Stop();
        voice.clip = hit;
        voice.pitch = Random.Range(low, high);
        voice.volume = loud;
        voice.Play();
    }

    // A held glider or an open parasol shields the head.
    private static bool Umbrella(Character me)
    {
        Item held = me.data != null ? me?.data?.currentItem : null;
        return held &&
               (held.gliderHold || held.TryGetComponent(out Parasol parasol) &&
                   parasol.isOpen);
    }

    // Locked statuses or a warming affliction keep the cold off.
    private static bool Guarded(Character me)
    {
        if (me.statusesLocked)
        {
            return true;
        }

        CharacterAfflictions cuts = me?.refs?.afflictions;
        return cuts && (cuts.HasAfflictionType(Affliction.AfflictionType.Local_AshWarming, out _) ||
                        cuts.HasAfflictionType(Affliction.AfflictionType.Local_SockWoolWarming, out _));
    }

    // Squared closest distance of two segments: the stone's path this frame against the
    // body line.
    private static float SegmentGap(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
    {
        Vector3 a = q1 - p1;
        Vector3 b = q2 - p2;
        Vector3 r = p1 - p2;
        float dotA = Vector3.Dot(a, a);
        float dotB = Vector3.Dot(b, b);
        float mixed = Vector3.Dot(b, r);
        // Both segments collapsed to points: their plain distance.
        if (dotA <= 1e-8f && dotB <= 1e-8f)
        {
            return r.sqrMagnitude;
        }

        float fromA;
        float fromB;
        if (dotA <= 1e-8f)
        {
            fromA = 0f;
            fromB = Mathf.Clamp01(mixed / dotB);
        }
        else
        {
            float withA = Vector3.Dot(a, r);
            if (dotB <= 1e-8f)
            {
                fromB = 0f;
                fromA = Mathf.Clamp01(-withA / dotA);
            }
            else
            {
                float ab = Vector3.Dot(a, b);
                float folded = (dotA * dotB) - (ab * ab);
                // Parallel or nearly parallel lines have no unique closest pair; the stone path
                // then starts from its first point.
                fromA = folded > 1e-8f ? Mathf.Clamp01(((ab * mixed) - (withA * dotB)) / folded) : 0f;
                fromB = ((ab * fromA) + mixed) / dotB;
                // Clamping the body parameter to an end point requires the stone parameter to be
                // solved again against that end.
                if (fromB < 0f)
                {
                    fromB = 0f;
                    fromA = Mathf.Clamp01(-withA / dotA);
                }
                else if (fromB > 1f)
                {
                    fromB = 1f;
                    fromA = Mathf.Clamp01((ab - withA) / dotA);
                }
            }
        }

        return ((p1 + (a * fromA)) - (p2 + (b * fromB))).sqrMagnitude;
    }

    // ======================================================================
    // Sound
    // ======================================================================

    // Clears all stones and silences the storm.
    private void StopStones()
    {
        _owed = 0f;
        _nearOwed = 0f;
        if (_stones)
        {
            _stones.Clear(true);
        }

        if (_near)
        {
            _near.Clear(true);
        }

        if (_rattle)
        {
            _rattle.volume = 0f;
            _rattle.Stop();
        }

        _clinkOwed = 0f;
        // Clink voices are built on first use, so there may be none to stop.
        if (_clinks == null)
        {
            return;
        }

        foreach (AudioSource clink in _clinks)
        {
            clink.Stop();
        }
    }

    // The rattle loop: louder and brighter in the open, muffled under cover.
    private void Patter(bool hailing)
    {
        float level = hailing ? Mathf.Clamp01(FinalAscentWindStorm.SnowStrength) : 0f;
        // A loop whose clip was unloaded is rebuilt rather than played silent.
        if (_rattle && _rattle.clip == null)
        {
            // The clip was unloaded: build the rattle again.
            Destroy(_rattle.gameObject);
            _rattle = null;
        }

        if (!_rattle)
        {
            // A failed build is tried again at most every 2 s.
            if (level <= 0f || Time.unscaledTime - _rattleTried < 2f)
            {
                return;
            }

            _rattleTried = Time.unscaledTime;
            if (!BuildRattle())
            {
                return;
            }
        }

        // Moves between open and covered over half a second.
        _rattleOpen = Mathf.MoveTowards(_rattleOpen, _camOpen ? 1f : 0f, Time.deltaTime / 0.5f);
        float covered = Mathf.Lerp(RattleCovered, 1f, _rattleOpen);
        // Example: at full level and loudness factor 1 the rattle plays at 0.4 in the open and
        // 0.16 under full cover.
        float heard = RattleLoud * level * covered * FinalAscentFlood.WeatherHeard;
        _rattle.volume = heard;
        _rattleCut.cutoffFrequency = Mathf.Min(
            Mathf.Lerp(RattleCoveredCut, 22000f, _rattleOpen), FinalAscentFlood.WeatherCut);
        if (heard > 0f && !_rattle.isPlaying)
        {
            // Starting at a random point in the loop keeps each storm from opening the same way.
            _rattle.time = Random.Range(0f, _rattle.clip.length * 0.9f);
            _rattle.Play();
        }
        else if (heard <= 0f && _rattle.isPlaying)
        {
            _rattle.Stop();
        }
    }

    private bool BuildRattle()
    {
        // The heavy rain loop of the observed character's storm audio, else the loaded clip.
        Character eye = Character.observedCharacter ? Character.observedCharacter : Character.localCharacter;
        StormAudio audio = eye && eye.refs != null && eye.refs.animations
            ? eye.refs.animations.stormAudio
            : null;
        AudioClip clip = audio && audio.loopRainHeavy && audio.loopRainHeavy.loop
            ? audio.loopRainHeavy.loop.clip
            : null;
        if (!clip)
        {
            clip = FinalAscentLarder.Sound("Au_Ambience_Rain_Heavy");
        }

        if (!clip)
        {
            return false;
        }

        GameObject holder = new("FA_HailRattle");
        holder.transform.SetParent(transform, false);
        _rattle = holder.AddComponent<AudioSource>();
        _rattleCut = holder.AddComponent<AudioLowPassFilter>();
        _rattleCut.cutoffFrequency = 22000f;
        _rattle.clip = clip;
        _rattle.loop = true;
        _rattle.pitch = RattlePitch;
        _rattle.spatialBlend = 0f;
        _rattle.playOnAwake = false;
        _rattle.volume = 0f;
        _rattle.outputAudioMixerGroup = FinalAscentLarder.Bus();
        Plugin.Log.LogInfo(
            $"{Tag} Hailstorm: rattle on '{clip.name}' (pitch x{RattlePitch:0.##}).");
        return true;
    }

    // Single stone clinks on the ground in a ring around the camera, each on the next of
    // a few spatial voices with its own pitch.
    private void Clinks(bool hailing)
    {
        float level = hailing ? FinalAscentWindStorm.SnowStrength : 0f;
        if (level < Show || !_stones)
        {
            _clinkOwed = 0f;
            return;
        }

        _clinkOwed += ClinkRate * Density() * Mathf.Clamp01(level) * Time.deltaTime;
        if (_clinkOwed < 1f)
        {
            return;
        }

        // One clink per frame at most, and the debt is capped at one so a slow frame does not
        // queue a run of clinks. Example: 4 clinks/s at density 1 and full level is one about
        // every 15 frames at 60 fps.
        _clinkOwed = Mathf.Min(_clinkOwed - 1f, 1f);
        Camera cam = Eye();
        AudioClip stone = FinalAscentLarder.Sound(ClinkSound);
        if (!cam || !stone)
        {
            return;
        }

        float heard = ClinkLoud
            * Random.Range(0.5f, 1f)
            * (_camOpen ? 1f : 0.4f) * FinalAscentFlood.WeatherHeard;
        if (heard < 0.01f)
        {
            return;
        }

        Vector3 at = cam.transform.position;
        Vector2 dot = Random.insideUnitCircle;
        // A zero vector cannot be normalized; that draw is skipped.
        if (dot.sqrMagnitude < 0.0001f)
        {
            return;
        }

        dot = dot.normalized * Random.Range(ClinkNear, ClinkFar);
        float gx = at.x + dot.x;
        float gz = at.z + dot.y;

        // The ground height from the snow map, else a ray down when the camera is in the
        // open; a spot too far above or below the camera stays silent.
        if (!FinalAscentHailSnow.SkyAt(gx, gz, out float sky))
        {
            // The ray starts 6 m above the camera and reaches 16 m down, so it covers the whole
            // allowed height window.
            if (!_camOpen || !Physics.Raycast(new Vector3(gx, at.y + ClinkAbove, gz),
                    Vector3.down, out RaycastHit below, ClinkHeard,
                    FinalAscentWeather.TerrainMap, QueryTriggerInteraction.Ignore))
            {
                return;
            }

            sky = below.point.y;
        }

        // Spots more than 6 m above or 10 m below the camera stay silent.
        if (float.IsNaN(sky) || sky > at.y + ClinkAbove || sky < at.y - ClinkBelow)
        {
            return;
        }

        if (_clinks == null)
        {
            BuildClinks();
        }

        int voice = _clinkNext;
        _clinkNext = (_clinkNext + 1) % ClinkVoices;
        AudioSource clink = _clinks[voice];
        _clinkCuts[voice].cutoffFrequency = Mathf.Min(_camOpen ? 22000f : RattleCoveredCut,
            FinalAscentFlood.WeatherCut);
        clink.transform.position = new Vector3(gx, sky + 0.05f, gz);
        clink.Stop();
        clink.clip = stone;
        clink.pitch = Random.Range(GroundPitchLow, GroundPitchHigh);
        clink.volume = heard;
        clink.Play();
    }

    private void BuildClinks()
    {
        _clinks = new AudioSource[ClinkVoices];
        _clinkCuts = new AudioLowPassFilter[ClinkVoices];
        for (int i = 0; i < ClinkVoices; i++)
        {
            GameObject holder = new("FA_HailClink");
            holder.transform.SetParent(transform, false);
            AudioSource clink = holder.AddComponent<AudioSource>();
            clink.playOnAwake = false;
            clink.loop = false;
            clink.spatialBlend = 1f;
            clink.rolloffMode = AudioRolloffMode.Linear;
            clink.minDistance = 1.5f;
            clink.maxDistance = ClinkHeard;
            // Doppler is off because the voices jump to each new spot.
            clink.dopplerLevel = 0f;
            clink.outputAudioMixerGroup = FinalAscentLarder.Bus();
            _clinks[i] = clink;
            _clinkCuts[i] = holder.AddComponent<AudioLowPassFilter>();
            _clinkCuts[i].cutoffFrequency = 22000f;
        }
    }
}
