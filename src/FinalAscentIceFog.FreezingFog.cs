using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Photon.Pun;
using Photon.Realtime;
using Zorro.Core;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using HarmonyLib;
using ExitGames.Client.Photon;

namespace TrueFinalAscent
{
    /// <summary>
    /// Freezing Fog.
    ///
    /// PEAK's own fog sphere does the real work: it swallows the jungle, the walls and the light.
    /// So ours is PEAK's sphere, driven from outside. One randomly picked living player carries a
    /// clear bubble of 15 m (25 m relaxed) around with them, with the fog lying beyond it.
    ///
    /// Stand in the fog and you freeze: 0.025 cold at every tick, unless the weather spares you.
    /// With a single player left alive, the bubble now and then closes down to nothing and opens
    /// back up.
    ///
    /// Both fog spheres are singletons PUN re-creates per scene, so the sphere is never touched
    /// until PEAK's own boot has finished using it.
    /// </summary>
    internal sealed class FinalAscentIceFog : MonoBehaviour
    {
        internal const string Key = "icefog";

        private const string Tag = "[FinalAscent]";
        private const string CarrierKey = "APOIC";
        private const string ShrunkKey = "APOIS";

        private const float Radius = 15f;
        private const float RadiusRelaxed = 25f;
        private const float RadiusSmooth = 1.3f;

        private const float HearFade = 1.5f;
        private const float FadeSeconds = 8f;
        private const float CurtainFade = 1.5f;
        private const float GlideSeconds = 3f;

        private static readonly Color IceInk = new Color(0.78f, 0.92f, 1f);

        private const float Cold = 0.025f;
        private const float ColdEvery = 3f;
        private const float ColdEveryExtreme = 2f;
        private const float ColdEveryImpossible = 1f;
        private const float ColdEveryNightmare = 0.5f;

        private const float OpenLeast = 10f, OpenMost = 20f;
        private const float ShutLeast = 12f, ShutMost = 30f;

        // The sound is filters' job: how many meters into the fog a sound has to be to be
        // fully smothered.
        private const float SoundDepth = 3f;

        // Impossible tier alone: the mute, decided from the sound's distance into the fog and
        // the listener's own, so the move is the same for whoever is heard.
        private const float DeepFrom = 7f;
        private const float DeepTo = 10f;

        internal const float VoiceQuiet = 0.5f;

        private const string SfxKnob = "SFXVolume";
        private const string MusicKnob = "MusicVolume";
        private const float SfxDrop = -8f;
        private const float Silence = -80f;
        private const float KnobDrift = 0.25f;
        private const float Muffled = 900f;
        private const float Enabled = 0.999f;

        private static FinalAscentIceFog _instance;
        private bool _wanted;
        private static float _own;
        private static float _curtainUntil;

        // What the sphere is being drawn at right now, for whoever is standing in it.
        private static Vector3 _drawCenter;
        private static float _drawSize;
        private static bool _drawn;

        // The fog's sphere. It is a pooled singleton PEAK re-creates at every scene boot, so it
        // is looked for rather than held.
        private static FogSphere _sphere;
        private static bool _weActivated;
        // Set while there is no working sphere and the bubble runs without it. Cleared on every
        // change of scene, because that is exactly when a freshly-born sphere could show up.
        private static bool _free;

        private Vector3 _center;
        private float _size;
        private float _sizeVelocity;
        private float _lookedAt = -10f;
        private int _scene = -1;
        private static float _heard;

        private int _carrier;
        private float _glideAt = -10f;
        private Vector3 _glideFrom;
        private float _pickedAt = -10f;
        private int _announced;

        private float _cold;
        private float _nextFlip;
        private int _localCarrier;
        private bool _localShrunk;

        private AudioMixer _desk;
        private bool _took;
        private float _wasSfx, _wasMusic, _putSfx, _putMusic;

        private readonly List<AudioLowPassFilter> _filters = new List<AudioLowPassFilter>();
        private readonly List<AudioSource> _sources = new List<AudioSource>();
        private readonly HashSet<AudioSource> _seen = new HashSet<AudioSource>();
        private readonly List<AudioSource> _queued = new List<AudioSource>();
        private float _cutoff = -1f;
        private float _nextScan;
        private AudioSource[] _scan;
        private int _scanAt;
        private int _wheel;

        // The ice injury's own sounds, which stay unmuffled, and each voice's eased fog and mute.
        private readonly HashSet<AudioClip> _chill = new HashSet<AudioClip>();
        private static readonly Dictionary<int, float> Spoken = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> Hushed = new Dictionary<int, float>();

        private const int ScanSlice = 200;
        private const int ScanMost = 60;
        private const int FiltersPerFrame = 8;
        private const int FilterPass = 64;

        private const float FrostMost = 0.8f;
        private const float VeilMost = 0.8f;
        private float _veil, _frost;
        private static readonly int Intensity = Shader.PropertyToID("_Intensity");

        private const float DimStops = 0.8f;
        private const float DimStopsNightmare = 1.6f;
        private Volume _blind;
        private ColorAdjustments _crush;
        private static readonly Color NightInk = new Color(0.32f, 0.36f, 0.42f);
        private static readonly int Recolor = Shader.PropertyToID("_Color3");
        private static readonly int Opacity = Shader.PropertyToID("_Opacity");

        private const float WallRate = 90f;

        // Our own emitter, for the close-up looking out through the fog from inside it.
        private ParticleSystem _wall;
        private ParticleSystemRenderer _wallSkin;
        private Material _wallCloth;
        private float _wallShow = 1f;
        private const float WallOpacity = 0.7f;
        private const float NightOpacity = 0.4f;

        // Colours the fog takes on as PEAK draws it, read off its own material's shader colour
        // properties the first time.
        private static List<KeyValuePair<int, Color>> _tints;
        private static MaterialPropertyBlock _block;
        private static bool _tinted;
        private const float TintShare = 0.6f;
        // How much of the fog's cold grey goes: most of the way toward icy, never all of it.

        internal static bool Drawing => _own > 0f && _sphere != null;
        internal static bool Holding => _own > 0f && !Curtain;
        internal static bool Sounding => _own > 0f && _drawn;

        /// <summary>
        /// Smoothstep of _own, so the fog eases in and out rather than ramping linearly. For
        /// example, _own 0.25 gives 0.15625 and 0.5 gives 0.5; it stays within 0..1 because _own
        /// does.
        /// </summary>
        private static float Ease => _own * _own * (3f - 2f * _own);
        private static bool Curtain => Time.unscaledTime < _curtainUntil;

        private static float Units(float meters) => meters / CharacterStats.unitsToMeters;
        private static bool Host => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

        // Whatever this fog's own knobs say, and the nominal reach where they say nothing.
        private static float RadiusUnits() =>
            FinalAscentWeatherApi.Has(Key, "radius") ? FinalAscentWeatherApi.F(Key, "radius", 0f) : NominalUnits();

        private static float NominalUnits() =>
            Units(FinalAscentWeatherApi.Relaxed(Key) ? RadiusRelaxed : Radius);

        internal static void Run(bool on)
        {
            if (_instance == null)
            {
                if (!on) return;
                var go = new GameObject("FA_IceFog");
                // Survives scene loads, so the weather keeps its state across scenes and Rescene
                // resets it instead.
                Object.DontDestroyOnLoad(go);
                _instance = go.AddComponent<FinalAscentIceFog>();
            }

            FinalAscentFogVoices.Install();
            _instance._wanted = on;
            FinalAscentFrostVeil.Run(on && FinalAscentWeather.RunsExtreme(Key));

            if (on)
            {
                // Start full-size, so the bubble is already around you when you look.
                _instance._size = RadiusUnits();
                _instance._sizeVelocity = 0f;
                _instance._nextFlip = 0f;
                _instance._announced = 0;
                // Only the host picks the carrier; everyone else reads the pick from the room
                // properties.
                if (Host) _instance.Pick(true);
            }
            else if (Host)
            {
                // Writing null deletes the room key in a room, and resets the plain field to 0
                // offline.
                _instance.Write(CarrierKey, null);
                _instance.Write(ShrunkKey, null);
            }
        }

        internal static void Curtained()
        {
            // For 14 seconds after a scene boot the fog holds off. It fades at CurtainFade, and
            // the sphere's switch is left alone.
            _curtainUntil = Time.unscaledTime + 14f;
            // Whatever was switched on before the curtain is no longer ours to switch off.
            _weActivated = false;
        }

        private void Update()
        {
            Find();
            Rescene();

            // The bubble runs free of the sphere only while there is no working one: none at
            // all, or one under a switched-off parent.
            if (_sphere != null && (_sphere.transform.parent == null || _sphere.transform.parent.gameObject.activeInHierarchy) || (!_wanted && _own <= 0f))
            {
                // A live sphere, or a fog that is fully gone and unwanted, ends the free-running
                // mode.
                _free = false;
            }
            else if (_wanted && FinalAscentWeatherApi.Owns(Key) && !_free)
            {
                _free = true;
                Plugin.Log.LogInfo("[FinalAscent] Freezing Fog: no working fog sphere here - the bubble runs without its fog.");
            }

            Character carrier = Carrier();
            bool held = carrier != null;

            if (_wanted && Host) Steer(carrier);

            float target = (_wanted && (_sphere != null || _free) && (!Curtain)) ? 1f : 0f;
            // The way out of the boot curtain is the fade's own rate: the blend turns back on
            // slowly, so the fog does not arrive over a loading screen.
            if (!_wanted || held || Curtain)
                _own = Mathf.MoveTowards(_own, target, Time.deltaTime / (Curtain ? CurtainFade : FadeSeconds));

            Follow(carrier);
            if (_free && _own > 0f) DrawFree();
            Announce(carrier);
            Hurt();
            Hear();
            Wall();
            Sphere();

            // Nothing standing in fog that ISN'T being drawn.
            if (_own <= 0f) _drawn = false;
        }

        // A change of scene starts the fog over.
        private void Rescene()
        {
            int scene = SceneManager.GetActiveScene().handle;
            if (scene == _scene) return;
            _scene = scene;
            _own = 0f;
            _drawn = false;
            _carrier = 0;
            _weActivated = false;
            _free = false;
        }

        // No sphere: ours alone, over the same ease the fog's own draw would have run.
        private void DrawFree()
        {
            _drawCenter = _center;
            // Grows in from 300 m, the same starting reach Draw uses for a fresh sphere.
            _drawSize = Mathf.Lerp(Units(300f), _size, Ease);
            _drawn = true;
        }

        private void Find()
        {
            // Looks at most every 2 seconds while no sphere is known.
            if (_sphere != null || Time.unscaledTime - _lookedAt < 2f) return;
            _lookedAt = Time.unscaledTime;
            // The handler's own sphere first, then any sphere in the scene, active or not.
            var handler = Singleton<OrbFogHandler>.Instance;
            if (handler != null) _sphere = AccessTools.Field(typeof(OrbFogHandler), "sphere")?.GetValue(handler) as FogSphere;
            if (_sphere == null) _sphere = Object.FindObjectOfType<FogSphere>(true);
        }

        // Switches the sphere on while the fog runs, and back off once it is gone if we were
        // the ones who switched it on.
        private void Sphere()
        {
            if (_sphere == null) return;

            // The switch is PEAK's own state flag.
            if (_own > 0f && !_sphere.gameObject.activeSelf && !Curtain)
            {
                _sphere.gameObject.SetActive(true);
                _weActivated = true;
            }
            if (_own <= 0f)
            {
                // Switches off only a sphere we switched on, never one PEAK turned on itself.
                // During the curtain it is left as it is.
                if (_weActivated && !Curtain) _sphere.gameObject.SetActive(false);
                _weActivated = false;
                Untint();
            }
        }

        internal static void Draw(FogSphere sphere)
        {
            if (_instance == null) return;

            float ease = Ease;
            // Centered on whoever carries it first, so the radius it grows to is THEIR radius about them.
            bool fresh = _weActivated || sphere.ENABLE < 0.01f;
            Vector3 from = fresh ? _instance._center : sphere.fogPoint;
            // Eased in too, from at least the whole island, so the edge is never seen jumping.
            float before = fresh ? Mathf.Max(sphere.currentSize, Units(300f)) : sphere.currentSize;
            sphere.fogPoint = Vector3.Lerp(from, _instance._center, ease);
            sphere.currentSize = Mathf.Lerp(before, _instance._size, ease);
            // Enabled is just under 1, so the blend never reaches full strength.
            sphere.ENABLE = Mathf.Lerp(fresh ? 0f : sphere.ENABLE, Enabled, ease);
            sphere.REVEAL_AMOUNT = Mathf.Lerp(sphere.REVEAL_AMOUNT, 0f, ease);

            _drawCenter = sphere.fogPoint;
            _drawSize = sphere.currentSize;
            _drawn = true;
        }

        // How far into the fog a point is, in meters: past the edge of what is drawn, plus
        // however much the drawn bubble falls short of the blessing's nominal reach.
        private static float Depth(Vector3 at)
        {
            if (!InFog(at)) return 0f;
            float nominal = NominalUnits();
            // Meters past the drawn edge plus how far the drawn bubble falls short of nominal. For
            // example, with a nominal 15 m, a bubble shrunk to 5 m and a point 8 m out: 3 + 10 =
            // 13 m deep. The sum is computed in units and converted back to meters.
            float out_distance = Mathf.Max(0f, Vector3.Distance(at, _drawCenter) - _drawSize);
            float nominal_edge = Mathf.Max(0f, nominal - _drawSize);
            return (out_distance + nominal_edge) * CharacterStats.unitsToMeters;
        }

        private static bool InFog(Vector3 at) =>
            _drawn && Ease >= 0.3f && (Vector3.Distance(at, _drawCenter) > _drawSize || _drawSize < Units(0.5f));

        private Character Carrier()
        {
            // Offline the carrier lives in a plain field, because there are no room properties to
            // hold it.
            int id = PhotonNetwork.InRoom ? Read(CarrierKey) : _localCarrier;
            if (id == 0) return null;
            var view = PhotonView.Find(id);
            return view != null ? view.GetComponent<Character>() : null;
        }

        private void Steer(Character carrier)
        {
            var alive = Alive();

            if (carrier == null || carrier.data == null || carrier.data.dead)
            {
                // Re-picks at most every 2 seconds, so the room property has time to come back
                // before another write.
                if (Time.time - _pickedAt > 2f) Pick(false);
            }

            bool shrunk = PhotonNetwork.InRoom ? Read(ShrunkKey) == 1 : _localShrunk;

            // More than one alive: keep it open, with the flip clock stopped.
            if (alive.Count > 1)
            {
                // Reopens a shut bubble as soon as a second player is alive.
                if (shrunk) Write(ShrunkKey, 0);
                _nextFlip = 0f;
                return;
            }

            // The first wait after the clock starts depends on the current state: shut 12 to 30 s,
            // open 10 to 20 s.
            if (_nextFlip <= 0f) _nextFlip = Time.time + (shrunk ? Random.Range(ShutLeast, ShutMost) : Random.Range(OpenLeast, OpenMost));
            if (Time.time >= _nextFlip)
            {
                // Flips the state. The next wait is for the new state, so it uses the opposite
                // range from the one above.
                Write(ShrunkKey, !shrunk ? 1 : 0);
                _nextFlip = Time.time + (shrunk ? Random.Range(OpenLeast, OpenMost) : Random.Range(ShutLeast, ShutMost));
            }
        }

        private void Pick(bool fresh)
        {
            var alive = Alive();
            // With nobody alive the old carrier key is left as it is.
            if (alive.Count == 0) return;
            Character pick = alive[Random.Range(0, alive.Count)];
            _pickedAt = Time.time;
            Write(CarrierKey, pick.photonView.ViewID);
            // Only a fresh run forces the bubble open. A re-pick after a death keeps whatever
            // state it had.
            if (fresh) Write(ShrunkKey, 0);
        }

        private static List<Character> Alive()
        {
            var list = new List<Character>();
            foreach (var c in Character.AllCharacters)
            {
                // Bots, zombies and the dead never carry. A character without a PhotonView is
                // skipped, because the pick is shared by ViewID.
                if (c == null || c.data == null || c.data.dead || c.isBot || c.isZombie || c.photonView == null) continue;
                list.Add(c);
            }
            return list;
        }

        private void Follow(Character carrier)
        {
            int id = carrier != null ? carrier.photonView.ViewID : 0;
            if (id != 0 && id != _carrier)
            {
                // Glide over to whoever carries it now rather than jumping there.
                _glideFrom = _carrier == 0 && carrier != null ? carrier.Center : _center;
                // A start time of -10 makes t reach 1 at once, so there is no glide.
                _glideAt = _carrier == 0 ? -10f : Time.time;
                _carrier = id;
            }

            if (carrier != null && carrier.data != null && !carrier.data.dead)
            {
                float t = Mathf.Clamp01((Time.time - _glideAt) / GlideSeconds);
                t = t * t * (3f - 2f * t);
                _center = Vector3.Lerp(_glideFrom, carrier.Center, t);
            }

            bool shrunk = PhotonNetwork.InRoom ? Read(ShrunkKey) == 1 : _localShrunk;
            float want = shrunk ? 0f : RadiusUnits();
            // Eased, not stepped: down to nothing and back is a change you SEE the whole way.
            _size = Mathf.Max(0f, Mathf.SmoothDamp(_size, want, ref _sizeVelocity, RadiusSmooth));

            // Once the fog is gone, forget the carrier, or a second run opens gliding from
            // whoever carried the first one.
            if (!_wanted && _own <= 0f) _carrier = 0;
        }

        private void Announce(Character carrier)
        {
            // The banner shows once per new carrier, only on the carrier's own machine.
            if (!_wanted || carrier == null || !carrier.IsLocal || _carrier == _announced || Curtain) return;
            _announced = _carrier;
            FinalAscentBanner.Show(FinalAscentText.Get("icefog.carrier"), IceInk);
        }

        // ROOM custom properties, like the weather's own pick. PUN hands values back exactly as
        // stored, so they are written and read as int.
        private int Read(string key)
        {
            return PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.CustomProperties != null
                && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(key, out object raw) && raw is int i ? i : 0;
        }

        // ROOM custom properties in a room, where null deletes the key; plain fields offline.
        private void Write(string key, object value)
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
            {
                // Offline, null and anything other than an int store 0.
                int v = value is int n ? n : 0;
                if (key == CarrierKey) _localCarrier = v; else _localShrunk = v == 1;
                return;
            }
            var room = PhotonNetwork.CurrentRoom;
            // Only the one key is sent, so other room properties are left untouched.
            var next = new Hashtable();

            next.Add(key, value);
            room.SetCustomProperties(next);
        }

        // The cold itself: a tick of cold every few seconds while standing in the fog.
        private void Hurt()
        {
            Character c = Character.localCharacter;
            if (c == null || c.data == null || c.data.dead || c.refs == null || Curtain || _own <= 0f || FinalAscentWeatherApi.Spares(c, Key))
                return;

            if (!InFog(c.Center))
            {
                // Standing clear of the fog at full strength counts toward deed 229, scaled by
                // frame time.
                if (_own >= 1f) FinalAscentWeatherApi.Deed(Key, 229, Time.deltaTime);
                return;
            }
            // Skeletons stay in the fog but take no cold.
            if (c.data.isSkeleton) return;

            _cold += Time.deltaTime;
            // The "every" knob overrides the interval. Otherwise the highest tier wins: nightmare
            // first, then impossible, then extreme.
            float every = FinalAscentWeatherApi.F(Key, "every", FinalAscentWeatherApi.Nightmare(Key) ? ColdEveryNightmare : FinalAscentWeatherApi.Impossible(Key) ? ColdEveryImpossible : FinalAscentWeatherApi.Extreme(Key) ? ColdEveryExtreme : ColdEvery);
            if (_cold >= every)
            {
                // The leftover time is kept, so long frames do not lose ticks. A 3.5 s frame at
                // every = 3 carries 0.5 s forward.
                _cold -= every;
                FinalAscentWeatherApi.AddStatus(Key, c.refs.afflictions, CharacterAfflictions.STATUSTYPE.Cold, Cold);
            }
        }

        /// <summary>
        /// Full muffle at SoundDepth meters in. A point 1.5 m deep gives 0.5 × Ease.
        /// </summary>
        private static float Fog(Vector3 at) => Ease * Mathf.Clamp01(Depth(at) / SoundDepth);

        // The ear: the viewed character while alive, else the main camera.
        private static Vector3 Ear()
        {
            var own = FinalAscentViewer.Viewer;
            if (own != null && own.data != null && !own.data.dead) return own.Center;
            return MainCamera.instance != null ? MainCamera.instance.transform.position : Vector3.zero;
        }

        // One voice's muffle: how far into the fog the speaker is, eased per speaker, and never
        // less than the listener's own.
        // <param name="speaker">The character whose voice is being asked about.</param>
        // <returns>How muffled that voice is, eased per speaker.</returns>
        internal static float VoiceFog(Character speaker)
        {
            if (speaker == null || speaker.photonView == null) return _heard;
            // A speaker is never clearer than the listener's own fog, because sound reaches the
            // listener through it.
            return Mathf.Max(Smooth(Spoken, speaker.photonView.ViewID, Fog(speaker.Center)), _heard);
        }

        // Impossible tier alone: a voice deep enough in the fog, on either end, is muted -
        // eased the same way VoiceFog is.
        internal static float VoiceMute(Character speaker)
        {
            if (!FinalAscentWeatherApi.Impossible(Key) || speaker == null || speaker.photonView == null) return 0f;
            float far = Mathf.Max(Depth(speaker.Center), Depth(Ear()));
            // This ramps from 7 m to 10 m into the fog. At 8.5 m, whichever end is deeper, the
            // mute is 0.5 × Ease.
            float want = Ease * Mathf.Clamp01((far - DeepFrom) / (DeepTo - DeepFrom));
            return Smooth(Hushed, speaker.photonView.ViewID, want);
        }

        private static float Smooth(Dictionary<int, float> kept, int id, float target)
        {
            // An unseen speaker starts from 0 and eases in over HearFade seconds.
            kept.TryGetValue(id, out float was);
            float now = Mathf.MoveTowards(was, target, Time.deltaTime / HearFade);
            kept[id] = now;
            return now;
        }

        private void Hear()
        {
            _heard = Mathf.MoveTowards(_heard, _own > 0f ? Fog(Ear()) : 0f, Time.deltaTime / HearFade);
            // Once the fog is gone, forget every voice it muffled.
            if (_own <= 0f && _heard <= 0f && Spoken.Count > 0) { Spoken.Clear(); Hushed.Clear(); }
            Knobs(_heard);
            Muffle(_heard);
        }

        private void LateUpdate()
        {
            Frost(_heard);
            Shade(_heard);
        }

        private void Knobs(float fog)
        {
            // The mixer is only touched while there is fog, or while our values still need handing
            // back.
            if (fog <= 0.001f && !_took) return;
            AudioMixer desk = Desk();
            if (desk == null) return;

            if (fog > 0.001f)
            {
                if (!_took)
                {
                    // A single & makes both GetFloat calls run. The baseline is taken only when
                    // both knobs read.
                    _took = desk.GetFloat(SfxKnob, out _wasSfx) & desk.GetFloat(MusicKnob, out _wasMusic);
                    if (!_took) return;
                    // The first frame treats the current values as ours, so Moved sees no drift.
                    _putSfx = _wasSfx; _putMusic = _wasMusic;
                }
                else
                {
                    // If the game has moved a knob since, its new value becomes the baseline the
                    // drop is applied to.
                    _wasSfx = Moved(desk, SfxKnob, _wasSfx, _putSfx);
                    _wasMusic = Moved(desk, MusicKnob, _wasMusic, _putMusic);
                }
                // Up to -8 dB on effects at full fog.
                _putSfx = Put(desk, SfxKnob, _wasSfx + SfxDrop * fog);
                // Music reaches silence at fog 2/3 and beyond, because of the 1.5 factor.
                _putMusic = Put(desk, MusicKnob, Mathf.Lerp(_wasMusic, Silence, Mathf.Clamp01(fog * 1.5f)));
            }
            else if (_took)
            {
                // Restores the saved baseline, or leaves the game's own value if it changed the
                // knob meanwhile.
                desk.SetFloat(SfxKnob, Moved(desk, SfxKnob, _wasSfx, _putSfx));
                desk.SetFloat(MusicKnob, Moved(desk, MusicKnob, _wasMusic, _putMusic));
                _took = false;
            }
        }

        // The knob we left, unless the game has since set one of its own.
        private static float Put(AudioMixer desk, string knob, float value)
        {
            desk.SetFloat(knob, value);
            // Returns what the mixer actually holds, so later drift checks compare against the
            // real value.
            return desk.GetFloat(knob, out float then) ? then : value;
        }

        private static float Moved(AudioMixer desk, string knob, float was, float put) =>
            desk.GetFloat(knob, out float now) && Mathf.Abs(now - put) > KnobDrift ? now : was;

        private AudioMixer Desk()
        {
            if (_desk == null) _desk = FinalAscentLarder.Mixer();
            return _desk;
        }

        private void Muffle(float fog)
        {
            if (_own <= 0f)
            {
                if (_filters.Count > 0)
                {
                    // Only filters this class added are destroyed. Sources that already had one
                    // were never touched.
                    foreach (var f in _filters) if (f != null) Object.Destroy(f);
                    _filters.Clear();
                    _sources.Clear();
                    _seen.Clear();
                    _cutoff = -1f;
                }
                _scan = null;
                _queued.Clear();
                return;
            }

            if (fog > 0.001f && _scan == null && Time.unscaledTime >= _nextScan)
            {
                _nextScan = Time.unscaledTime + 2f;
                // A full scan at most every 2 seconds, consumed in slices by Feed.
                _scan = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None);
                _scanAt = 0;
            }

            // 22 kHz leaves sound unfiltered. At fog 0.5 the cutoff is 11450 Hz, and at full fog
            // it is 900 Hz.
            _cutoff = Mathf.Lerp(22000f, Muffled, fog);
            Chill();
            Feed();

            int n = _filters.Count;
            // Up to 64 filters are all updated each frame. Above that, a sixth of them per frame
            // with at least 64. With 600 filters, 100 are updated per frame, so a full round takes
            // 6 frames.
            int share = n <= FilterPass ? n : Mathf.Max(FilterPass, (n + 5) / 6);
            if (_wheel >= n || _wheel < 0) _wheel = n - 1;
            for (int k = 0; k < share && _filters.Count > 0; k++)
            {
                int i = _wheel;
                // Walks backward, so RemoveAt on a dead entry never shifts an entry that has not
                // been visited yet.
                _wheel = i > 0 ? i - 1 : _filters.Count - 1;
                if (i >= _filters.Count) continue;

                var filter = _filters[i];
                var source = i < _sources.Count ? _sources[i] : null;
                if (filter == null || source == null)
                {
                    _filters.RemoveAt(i);
                    // _filters and _sources stay index-aligned, so both lists are pruned together.
                    if (i < _sources.Count) _sources.RemoveAt(i);
                    continue;
                }
                float wanted = source.clip != null && _chill.Contains(source.clip) ? 22000f : _cutoff;
                // Writes only on a change of more than 30 Hz, to skip tiny updates.
                if (Mathf.Abs(filter.cutoffFrequency - wanted) > 30f) filter.cutoffFrequency = wanted;
            }
        }

        // The ice injury's own sounds, which the fog leaves unmuffled.
        private void Chill()
        {
            // Filled once. An empty set means the clips are looked up again each frame.
            if (_chill.Count > 0) return;
            var c = Character.localCharacter;
            var rig = c != null && c.refs != null && c.refs.afflictions != null ? c.refs.afflictions.injuryIce : null;
            if (rig == null || rig.clips == null) return;
            foreach (var clip in rig.clips) if (clip != null) _chill.Add(clip);
        }

        // Spends this scan's budget: music and voice sources are turned away the moment they
        // turn up, and a few filters are added per frame.
        private void Feed()
        {
            if (_scan != null)
            {
                int end = Mathf.Min(_scan.Length, _scanAt + ScanSlice);
                while (_scanAt < end && _queued.Count < ScanMost)
                {
                    var source = _scan[_scanAt];
                    _scanAt++;
                    // _seen keeps a source from being queued twice across scans.
                    if (source == null || !_seen.Add(source)) continue;

                    string name = source.outputAudioMixerGroup != null ? source.outputAudioMixerGroup.name : "";
                    // Music is handled by its own knob, and a voice's muffle is its own job.
                    if (name.IndexOf("Music", System.StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (name.IndexOf("Voice", System.StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (source.GetComponent<CharacterVoiceHandler>() != null) continue;
                    // A source that already has a low-pass filter is left to its owner.
                    if (source.GetComponent<AudioLowPassFilter>() != null) continue;
                    _queued.Add(source);
                }
                // The scan stops when the queue holds 60. Sources not yet reached wait for the
                // next scan two seconds later.
                if (_scanAt >= _scan.Length || _queued.Count >= ScanMost) _scan = null;
            }

            int per = Mathf.Min(_queued.Count, FiltersPerFrame);
            for (int i = 0; i < per; i++)
            {
                var source = _queued[i];
                if (source == null || source.GetComponent<AudioLowPassFilter>() != null) continue;

                var filter = source.gameObject.AddComponent<AudioLowPassFilter>();
                // A cutoff below zero means none has been set yet, so the filter starts
                // unfiltered.
                filter.cutoffFrequency = _cutoff > 0f ? _cutoff : 22000f;
                _filters.Add(filter);
                _sources.Add(source);
            }
            if (per > 0) _queued.RemoveRange(0, per);
        }

        private void Frost(float fog)
        {
            var gui = GUIManager.instance;
            if (gui == null || gui.coldVolume == null) return;
            float want = fog * FrostMost * (gui.photosensitivity ? 0.5f : 1f);
            // Once both the wanted frost and the current frost are zero, the game's own cold
            // screen is left alone.
            if (want <= 0f && _frost <= 0f) return;

            _frost = Mathf.MoveTowards(_frost, want, Time.deltaTime * 1.5f);
            // Max keeps the game's own cold frost from being lowered by ours.
            gui.coldVolume.weight = Mathf.Max(gui.coldVolume.weight, _frost);
            // Zeroed only once our frost is fully gone.
            if (_frost <= 0f) gui.coldVolume.weight = 0f;

            // The vignette is the game's own cold screen effect, lit by fog instead.
            Veil(gui, fog);
        }

        private void Veil(GUIManager gui, float fog)
        {
            var svfx = gui.coldSVFX;
            if (svfx == null || svfx.renderer == null) return;

            float want = fog * VeilMost * (gui.photosensitivity ? 0.5f : 1f);
            if (want <= 0f && _veil <= 0f) return;
            // Switches the game's cold effect on when needed. It is never switched off here.
            if (want > 0f && !svfx.gameObject.activeSelf) svfx.gameObject.SetActive(true);

            svfx.renderer.material.SetFloat(Intensity, want);
            _veil = want;
        }

        private void Shade(float fog)
        {
            if (_blind == null)
            {
                if (fog <= 0f) return;

                var go = new GameObject("FA_IceFogDim");
                go.transform.SetParent(transform, false);
                var profile = ScriptableObject.CreateInstance<VolumeProfile>();
                profile.name = "FA_IceFogDim";
                _crush = profile.Add<ColorAdjustments>(false);
                _crush.postExposure.overrideState = true;

                var live = Object.FindObjectOfType<PostHandler>();
                if (live != null && live.volume != null) go.layer = live.volume.gameObject.layer;

                _blind = go.AddComponent<Volume>();
                _blind.isGlobal = true;
                // High priority, so the dim lands over the game's own global volumes.
                _blind.priority = 790f;
                _blind.sharedProfile = profile;
            }

            // Written every frame, so a tier change shows up at once.
            if (_crush != null) _crush.postExposure.value = -(FinalAscentWeatherApi.Nightmare(Key) ? DimStopsNightmare : DimStops);
            _blind.weight = fog;
            _blind.gameObject.SetActive(fog > 0f);
        }

        // The fog's own cloth on an emitter of ours: it runs while the fog does and while the
        // bubble is small, and its emission goes to zero otherwise.
        private void Wall()
        {
            bool want = _own > 0f && _drawn && _drawSize < Units(80f) && !Curtain;

            if (_wall == null)
            {
                if (!want) return;
                BuildWall();
                if (_wall == null) return;
            }

            var emission = _wall.emission;
            if (!want)
            {
                emission.rateOverTime = 0f;
                return;
            }

            float nominal = NominalUnits();
            _wall.transform.position = _drawCenter;
            // With the bubble near nothing and the ear at its center, the wall fades out, because
            // the view is already inside the fog.
            bool inside = _drawSize < Units(4f) && Vector3.Distance(Ear(), _drawCenter) < Units(6f);
            _wallShow = Mathf.MoveTowards(_wallShow, inside ? 0f : 1f, Time.deltaTime / HearFade);

            // Thinner and darker toward night.
            if (_wallCloth != null)
            {
                var tod = DayNightManager.instance;
                // The emitter thins to 40% of its opacity and darkens toward NightInk as night
                // comes.
                float dusk = tod != null ? 1f - Mathf.Clamp01(tod.isDay) : 0f;
                _wallCloth.SetFloat(Opacity, WallOpacity * _wallShow * Mathf.Lerp(1f, NightOpacity, dusk));
                _wallCloth.SetColor(Recolor, Color.Lerp(Color.white, NightInk, dusk));
            }
            // Hidden while faded out.
            if (_wallSkin != null) _wallSkin.enabled = _wallShow > 0.01f;

            var shape = _wall.shape;
            shape.radius = Mathf.Max(0.05f, _drawSize);
            // Emission follows the bubble's size relative to nominal, clamped to 0.4 to 2.5. A
            // bubble at half of nominal emits 90 × Ease × 0.5.
            float strength = Mathf.Clamp(_drawSize / nominal, 0.4f, 2.5f);
            emission.rateOverTime = WallRate * Ease * strength;
            if (!_wall.isPlaying) _wall.Play();
        }

        // Cloth out of the game's own puff scenes, same as the bubble's sphere belly.
        private void BuildWall()
        {
            var cloth = FinalAscentCloudWork.Puff(WallOpacity, "Irrlicht");
            if (cloth == null) return;
            _wallCloth = cloth;

            var go = new GameObject("FA_IceFogWall");
            // Survives scene loads, like the component that owns it.
            Object.DontDestroyOnLoad(go);
            _wall = go.AddComponent<ParticleSystem>();

            var main = _wall.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(3.5f, 5.5f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(2.5f, 5f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new Color(0.86f, 0.94f, 1f, 1f);
            main.gravityModifier = 0f;
            main.maxParticles = 1500;
            // Local space, so the puffs move with the bubble when it follows the carrier.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.playOnAwake = false;

            var shape = _wall.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            // A thickness of 0 emits from the sphere's surface only, which is the bubble's edge.
            shape.radiusThickness = 0f;

            var emission = _wall.emission;
            emission.enabled = true;
            emission.rateOverTime = 0f;

            var fade = new Gradient();
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.45f, 0.25f), new GradientAlphaKey(0.45f, 0.7f), new GradientAlphaKey(0f, 1f) });
            var color = _wall.colorOverLifetime;
            color.enabled = true;
            color.color = fade;

            var noise = _wall.noise;
            noise.enabled = true;
            noise.strength = 0.15f;
            noise.frequency = 0.4f;
            noise.scrollSpeed = 0.1f;
            noise.damping = true;

            var skin = go.GetComponent<ParticleSystemRenderer>();
            _wallSkin = skin;
            skin.renderMode = ParticleSystemRenderMode.Billboard;
            skin.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            skin.receiveShadows = false;
            skin.sharedMaterial = cloth;
        }

        // The tint: this is PEAK's own fog, and it reads off PEAK's own colours a touch colder.
        // Read off the game's material once; colour properties only, scalars are the effect's
        // own business.
        internal static void Tint(FogSphere sphere)
        {
            var render = sphere.GetComponent<Renderer>();
            if (render == null || render.sharedMaterial == null) return;

            if (_tints == null)
            {
                _tints = new List<KeyValuePair<int, Color>>();
                var m = render.sharedMaterial;
                var shader = m.shader;
                for (int i = 0; shader != null && i < shader.GetPropertyCount(); i++)
                    if (shader.GetPropertyType(i) == ShaderPropertyType.Color)
                    {
                        string name = shader.GetPropertyName(i);
                        Color colour = m.GetColor(name);
                        _tints.Add(new KeyValuePair<int, Color>(Shader.PropertyToID(name), colour));
                    }
            }
            // A shader with no colour properties is never tinted.
            if (_tints.Count == 0) return;

            if (_block == null) _block = new MaterialPropertyBlock();
            // Starts from the renderer's current block, so properties set elsewhere survive.
            render.GetPropertyBlock(_block);

            float take = Ease * TintShare;
            foreach (var pair in _tints)
            {
                Color c = pair.Value;
                float v = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                // Each colour is pushed toward a cold one of equal brightness. For example, (0.5,
                // 0.6, 0.7) has v = 0.7 and goes to (0.56, 0.651, 0.735). TintShare keeps the
                // blend at most 60% of the way.
                Color cold = new Color(v * 0.8f, v * 0.93f, v * 1.05f, c.a);
                _block.SetColor(pair.Key, Color.Lerp(c, cold, take));
            }
            render.SetPropertyBlock(_block);
            _tinted = true;
        }

        // Hands the sphere's renderer its own colours back.
        private static void Untint()
        {
            if (!_tinted || _sphere == null) return;
            _tinted = false;
            var render = _sphere.GetComponent<Renderer>();
            // A null block clears every override on the renderer.
            if (render != null) render.SetPropertyBlock(null);
        }
    }
}
