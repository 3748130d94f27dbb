/*
 * Dims the scene while FinalAscentDarkSky reports a positive darkness lift, and puts everything
 * back once the lift is zero again. One persistent instance, created by Run or Prewarm, does the
 * work from LateUpdate. Step reads the lift each frame and passes it to Music, Blind and Ambient;
 * Ambient then calls Baked, Volume and several other Shade methods in a fixed order. Each piece
 * saves its original value the first time it changes it. At lift zero, Step calls Daylight every
 * frame until the night shaders and beacons stop reporting busy. A static probe, opened by each
 * Run(true) for 60 unscaled seconds, times the steps between Probe calls and logs frames of 100 ms
 * or more, together with stretches that other code reports through ProbeBegin and ProbeAdd.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Debug = UnityEngine.Debug;
namespace TrueFinalAscent;

/// <summary>
/// Darkness for the game's darkness level. While the level is dark this script:
///   - turns the biome music's own speakers down over ~1.5 s, or the music bus if none are found;
///   - puts its own exposure volume on top of PEAK's;
///   - lowers the scene's ambience and reflections, and LightVolume's ambience globals;
///   - swaps the lightmaps for a pitch-black one.
/// Everything is saved first and put back once the level is in daylight again.
/// </summary>
internal sealed class FinalAscentDarkness : MonoBehaviour
{
    private const string Tag = "[FinalAscent]";
    /// <summary>
    /// Exposed mixer parameter. Desk only accepts a mixer whose GetFloat succeeds for this name.
    /// </summary>
    private const string MusicKnob = "MusicVolume";
    /// <summary>
    /// -80 dB is the bottom of Unity's mixer range, so lerping the bus here mutes it at full fade.
    /// </summary>
    private const float Silence = -80f;
    private const float Blackout = -1f;
    /// <summary>
    /// Appears only in Shutter's log text; the exposure actually applied is read from
    /// FinalAscentLightKnobs.Stops.
    /// </summary>
    internal const float Stops = 1f;
    /// <summary>
    /// -1 means the LightVolume globals are not saved. Volume saves them while this is negative;
    /// Daylight restores them and sets it back to -1.
    /// </summary>
    private float _wasBright = -1f;
    /// <summary>
    /// Saved ambience globals, meaningful only while _wasBright is 0 or more.
    /// </summary>
    private float _wasAmb, _wasAmbMin;
    /// <summary>
    /// Created on demand by Shutter. Blind sets its weight to the lift each dark frame.
    /// </summary>
    private UnityEngine.Rendering.Volume _blind;
    private ColorAdjustments _crush;
    private Bloom _glare;
    private const float MusicFade = 1.5f;   // seconds to fade the bus instead of chopping it
    /// <summary>
    /// Fade progress from 0 to 1. Music moves it toward the lift by at most deltaTime / MusicFade
    /// per frame, so a full swing takes MusicFade seconds.
    /// </summary>
    private float _quiet;
    /// <summary>
    /// 0 means the biome rescan clock is not running. Music sets it to 1 when it starts the clock,
    /// and Daylight resets it so the next dark stretch restarts the clock.
    /// </summary>
    private float _nextBiome;
    private AudioMixer _desk;
    /// <summary>
    /// Set on the first lookup, so a failed search is not repeated and its warning is logged only
    /// once per instance.
    /// </summary>
    private bool _asked;
    private float _wasMusic;
    /// <summary>
    /// Tells Daylight that _wasMusic holds a real saved value that must be written back.
    /// </summary>
    private bool _tookMusic;
    private float _wasAmbient;
    /// <summary>
    /// Tells Daylight that the saved RenderSettings fields below must be written back.
    /// </summary>
    private bool _tookAmbient;
    /// <summary>
    /// Set by Survey on its first call. Nothing in this class clears it, so the measure line
    /// appears at most once per instance.
    /// </summary>
    private bool _saidMode;
    /// <summary>
    /// The component on the DontDestroyOnLoad object that Create builds.
    /// </summary>
    private static FinalAscentDarkness _instance;
    /// <summary>
    /// While false, Step keeps calling Daylight on every daylight frame; once true, Daylight is
    /// skipped until the next dark frame.
    /// </summary>
    private bool _daylit;   // everything has been given back since the last dark frame
    private bool _hadDark;  // a darkness lift ran before
    /// <summary>
    /// The window around a darkness onset in which slow frames are logged, with the parts of
    /// this script that took 5 ms or more.
    /// </summary>
    private const float ProbeFor = 60f;
    /// <summary>
    /// Frames whose unscaled length reaches this many milliseconds are logged.
    /// </summary>
    private const float ProbeSlow = 100f;
    /// <summary>
    /// Caps the slow-frame lines per probe window at 16.
    /// </summary>
    private const int ProbeLines = 16;
    /// <summary>
    /// End of the probe window in unscaled seconds. 0 means closed; ProbeEnd closes the window once
    /// the time has passed.
    /// </summary>
    private static float _probeUntil;
    private static float _probeFrom;
    private static int _probeNo;
    private static int _probeLines;
    /// <summary>
    /// Gen-0 GC count at the previous check. Any change between checks means a collection ran in
    /// the frame being reported.
    /// </summary>
    private static int _probeGc;
    /// <summary>
    /// Timestamp of the last Probe call or frame check. Probe measures from here.
    /// </summary>
    private static long _probeMark;
    /// <summary>
    /// This frame's own sections of 5 ms or more.
    /// </summary>
    private static readonly StringBuilder ProbeNow = new();
    /// <summary>
    /// The previous frame's sections, copied in ProbeEnd. ProbeCheck runs at the start of the next
    /// LateUpdate and reports on that frame.
    /// </summary>
    private static string _probeLast = "";
    /// <summary>
    /// ProbeAdd stretches for _sideFrame. The previous frame's text is kept in _sidePrev, so
    /// ProbeCheck can still find it after a newer frame has started its own list.
    /// </summary>
    private static readonly StringBuilder ProbeSide = new();
    private static int _sideFrame;
    private static string _sidePrev = "";
    private static int _sidePrevFrame = -1;
    /// <summary>
    /// Marks already logged in this window. ProbeStart clears it, so each onset logs each mark
    /// again.
    /// </summary>
    private static readonly List<string> ProbeMarked = new();

    /// <summary>
    /// Lerps the two ambience globals from their saved values toward saved × AmbientFloor. Example:
    /// saved 0.8, floor 0.25, lift 0.5 gives lerp(0.8, 0.2, 0.5) = 0.5. Brightness is only saved
    /// and later restored, never changed here.
    /// </summary>
    private void Volume(float lift)
    {
        if (_wasBright < 0f)
        {
            _wasBright = Shader.GetGlobalFloat(BrightKey);
            _wasAmb = Shader.GetGlobalFloat(AmbKey);
            _wasAmbMin = Shader.GetGlobalFloat(AmbMinKey);
            Plugin.Log.LogInfo($"{Tag} Darkness: LightVolume was at brightness {_wasBright:0.###}, " +
                $"ambience {_wasAmb:0.###}, minimum ambience {_wasAmbMin:0.###} - " +
                "ambience and minimum go to zero, brightness stays (baked lamps should stay).");
        }
        // Clamping keeps a floor above 1 from brightening and a negative floor from flipping the
        // sign.
        float f = Mathf.Clamp01(FinalAscentLightKnobs.AmbientFloor);
        Shader.SetGlobalFloat(AmbKey, Mathf.Lerp(_wasAmb, _wasAmb * f, lift));
        Shader.SetGlobalFloat(AmbMinKey, Mathf.Lerp(_wasAmbMin, _wasAmbMin * f, lift));
    }

    /// <summary>
    /// Pre-warm: builds the darkness object and its volume ahead of the first darkness run.
    /// </summary>
    internal static void Prewarm()
    {
        if (_instance == null) Create();
        // Shutter parents the volume under this instance, so the instance has to exist first.
        if (_instance._blind == null) _instance.Shutter();
    }
    /// <summary>
    /// Run(true) opens a probe window, creates the instance if needed and starts the helper
    /// systems. Flashlight and Scoutmaster run for both true and false. Run(false) leaves this
    /// component alone; the restore happens in Step once DarkSky's lift reaches zero.
    /// </summary>
    internal static void Run(bool on)
    {
        if (on) { ProbeStart(); FinalAscentDarkPrep.Arrived(); }
        // Times everything since ProbeStart set the mark, including Arrived.
        if (on && _instance == null) { Create(); Probe("Aufbau"); }
        // Re-reads the layer because Post looks up PEAK's volume again per scene, and the existing
        // volume should match its current layer.
        if (on && _instance != null && _instance._blind != null)
            Layer(_instance._blind.gameObject);
        if (on) { FinalAscentDarkLite.Begin(); Probe("Fassung"); }
        FinalAscentFlashlight.Run(on); Probe("Taschenlampe");
        FinalAscentScoutHunt.Run(on); Probe("Scoutmaster");
        if (on) Plugin.Log.LogInfo($"{Tag} Darkness level {FinalAscentWeatherApi.Level("dark")}: " +
            FinalAscentFlashlight.Plan() + "; " + FinalAscentScoutHunt.Plan() + ".");
    }
    private bool _dimmed;
    private Texture2D _soot;
    /// <summary>
    /// Parallel to _biomeWas: index i of each list belongs to the same speaker. Both are filled in
    /// Biome and cleared together in Daylight.
    /// </summary>
    private readonly List<AudioSource> _biome = new();
    private readonly List<float> _biomeWas = new();
    private readonly FinalAscentScanClock _biomeClock = new();
    /// <summary>
    /// LightVolume's global shader floats, read and written through Shader's global API.
    /// </summary>
    private static readonly int BrightKey = Shader.PropertyToID("_Brightness");
    private static readonly int AmbKey = Shader.PropertyToID("_AmbienceStrength");
    private static readonly int AmbMinKey = Shader.PropertyToID("_AmbienceMin");
    /// <summary>
    /// The object survives scene loads, and the helper Install calls run once each time an instance
    /// is created here.
    /// </summary>
    private static void Create()
    {
        var go = new GameObject("FA_Darkness");
        DontDestroyOnLoad(go);
        _instance = go.AddComponent<FinalAscentDarkness>();
        FinalAscentTorches.Install();
        FinalAscentDarkLamps.Install();
        FinalAscentDarkGlow.Install();
        FinalAscentShadowBudget.Install();
    }

    /// <summary>
    /// Resets all probe state for a new onset. A Run(true) during an open window starts a fresh 60
    /// s window with the next onset number.
    /// </summary>
    private static void ProbeStart()
    {
        _probeNo++;
        _probeFrom = UnityEngine.Time.unscaledTime;
        _probeUntil = _probeFrom + ProbeFor;
        _probeLines = 0;
        _probeGc = System.GC.CollectionCount(0);
        ProbeNow.Clear();
        ProbeSide.Clear();
        ProbeMarked.Clear();
        _sidePrev = "";
        _sidePrevFrame = -1;
        _sideFrame = 0;
        _probeLast = "";
        _probeMark = Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Start of a metered stretch for ProbeAdd - 0 outside the probe window.
    /// </summary>
    internal static long ProbeBegin()
    {
        // Returns 0 while the window is closed; ProbeAdd treats 0 as "not metering".
        if (!(_probeUntil > 0f)) return 0;
        return Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Adds a metered stretch of 5 ms or more to the current frame's part list.
    /// </summary>
    internal static void ProbeAdd(string part, long began)
    {
        if (began == 0) return;
        // Converts ticks to ms. Example: Frequency 10,000,000 and 70,000 elapsed ticks give 7 ms.
        double ms = (Stopwatch.GetTimestamp() - began) * 1000.0 / Stopwatch.Frequency;
        if (ms < 5) return;
        int f = UnityEngine.Time.frameCount;
        // On the first stretch of a new frame, the old frame's text is kept as the previous one
        // before the buffer is reused.
        if (f != _sideFrame) { _sidePrev = ProbeSide.ToString(); _sidePrevFrame = _sideFrame; ProbeSide.Clear(); _sideFrame = f; }
        // Invariant culture keeps the number format the same on every system locale.
        ProbeSide.Append(part).Append(' ').Append(ms.ToString("0", System.Globalization.CultureInfo.InvariantCulture)).Append(" ms, ");
    }

    /// <summary>
    /// The sun's and moon's shadow settings, logged once per run.
    /// </summary>
    private static bool _envTold;
    private static void ProbeEnv()
    {
        DayNightManager dnm = DayNightManager.instance;
        Plugin.Log.LogInfo($"{Tag} Darkness: sun shadows " + Shadows(dnm != null ? dnm.sun : null) +
            ", moon shadows " + Shadows(dnm != null ? dnm.moon : null) + ".");
    }

    /// <summary>
    /// Formats a light's shadow settings, for example "Soft (on, intensity 1.2)", or "n/a" when
    /// there is no light.
    /// </summary>
    private static string Shadows(Light one)
    {
        if (one == null) return "n/a";
        return $"{one.shadows} ({(one.enabled ? "on" : "off")}, intensity {one.intensity:0.##})";
    }

    /// <summary>
    /// Logs a mechanism once per probe window, not once per call.
    /// </summary>
    internal static void ProbeMark(string what)
    {
        // Does nothing while the window is closed or when this text was already logged in it.
        if (_probeUntil <= 0f || ProbeMarked.Contains(what)) return;
        ProbeMarked.Add(what);
        Plugin.Log.LogInfo($"{Tag} Darkness onset #{_probeNo} (+{UnityEngine.Time.unscaledTime - _probeFrom:0.0} s): {what}.");
    }

    /// <summary>
    /// Measures the time since the last mark and always moves the mark, so each labelled section is
    /// timed on its own even when it is too short to record.
    /// </summary>
    private static void Probe(string part)
    {
        if (_probeUntil <= 0f) return;
        long now = Stopwatch.GetTimestamp();
        double ms = (now - _probeMark) * 1000.0 / Stopwatch.Frequency;
        _probeMark = now;
        if (ms < 5) return;
        ProbeNow.Append(part).Append(' ').Append(ms.ToString("0", System.Globalization.CultureInfo.InvariantCulture)).Append(" ms, ");
    }

    /// <summary>
    /// Runs at the start of LateUpdate, when unscaledDeltaTime is the length of the previous frame.
    /// Example: 0.12 s is 120 ms, which is at least 100, so that frame is logged while fewer than
    /// 16 lines have been written.
    /// </summary>
    private static void ProbeCheck()
    {
        float ft = UnityEngine.Time.unscaledDeltaTime * 1000f;
        int g = System.GC.CollectionCount(0);
        bool gc = g != _probeGc;
        _probeGc = g;
        // The sun and moon shadow line is written after 5 s into the window.
        if (!_envTold && UnityEngine.Time.unscaledTime - _probeFrom >= 5f) { _envTold = true; ProbeEnv(); }
        if (ft >= ProbeSlow && _probeLines < ProbeLines)
        {
            _probeLines++;
            // ProbeAdd stored stretches under the frame they ran in, and the slow frame is the
            // previous one.
            int f = UnityEngine.Time.frameCount - 1;    // the previous frame
            // Uses the live buffer if it still belongs to that frame, else the saved previous
            // text, else nothing.
            string side = _sideFrame == f ? ProbeSide.ToString() : _sidePrevFrame == f ? _sidePrev : "";
            // Joins this script's sections from that frame with the outside stretches and trims
            // the trailing ", ".
            string waited = (_probeLast + side).TrimEnd(',', ' ');
            Plugin.Log.LogInfo($"{Tag} Darkness onset #{_probeNo} (+{UnityEngine.Time.unscaledTime - _probeFrom:0.0} s): frame {ft:0} ms, " +
                (gc ? "a GC ran in it" : "no GC") + ", of which control: " +
                (waited.Length > 0 ? waited : "nothing >= 5 ms") + "; " +
                FinalAscentThriftProbe.Timings() + ".");
        }
        // Restarts the mark so the first Probe in Step does not count the logging above.
        _probeMark = Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Hands this frame's sections to the next ProbeCheck, and closes the window once its end time
    /// has passed.
    /// </summary>
    private static void ProbeEnd()
    {
        _probeLast = ProbeNow.ToString();
        ProbeNow.Clear();
        if (UnityEngine.Time.unscaledTime >= _probeUntil) _probeUntil = 0f;
    }

    /// <summary>
    /// The weight equals the lift, so the overrides blend in step with the darkness. Exposure and
    /// bloom threshold are read from FinalAscentLightKnobs again each frame, so changed knob values
    /// take effect right away.
    /// </summary>
    private void Blind(float lift)
    {
        if (_blind == null) Shutter();
        if (_blind != null) _blind.weight = lift;
        // Post exposure is in stops: a knob of 2 gives -2, a quarter of the light.
        if (_crush != null) _crush.postExposure.value = -FinalAscentLightKnobs.Stops;
        if (_glare != null) _glare.threshold.value = FinalAscentLightKnobs.BloomFloor;
    }

    /// <summary>
    /// Own global volume on top with priority 1000: exposure lowered and bloom's threshold set,
    /// weighted by the darkness lift.
    /// </summary>
    private void Shutter()
    {
        var go = new GameObject("FA_Blackout");
        // As a child of the DontDestroyOnLoad object, the volume lasts across scene loads.
        go.transform.SetParent(transform, false);
        var profile = ScriptableObject.CreateInstance<VolumeProfile>();
        profile.name = "FA_Blackout";
        // The component is added with all overrides off; only the parameters given overrideState
        // below take part in blending.
        var crush = profile.Add<ColorAdjustments>(false);
        crush.postExposure.overrideState = true;
        crush.postExposure.value = -FinalAscentLightKnobs.Stops;
        _crush = crush;
        var glare = profile.Add<Bloom>(false);
        glare.threshold.overrideState = true;
        glare.threshold.value = FinalAscentLightKnobs.BloomFloor;
        _glare = glare;
        // The volume only affects the camera if its layer is in the camera's volume mask, so it
        // copies PEAK's layer.
        string src = Layer(go);
        var vol = go.AddComponent<UnityEngine.Rendering.Volume>();
        // A higher priority is blended after lower ones, so these overrides sit on top. Weight 0
        // keeps the volume inert until Blind sets it.
        vol.isGlobal = true; vol.priority = 1000f; vol.weight = 0f;
        vol.sharedProfile = profile;
        _blind = vol;
        Plugin.Log.LogInfo($"{Tag} Darkness: own exposure set ({-Stops:0.#} stops) " +
            $"in layer {go.layer} ({src}).");
    }

    private static int _postScene = -1;
    private static PostHandler _post;
    /// <summary>
    /// PEAK's PostHandler of the active scene, looked up again when the scene changes.
    /// </summary>
    private static PostHandler Post()
    {
        // The cached handler is kept only while the active scene handle matches and the cached
        // object is still alive.
        int scene = (int)UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
        if (_post == null || scene != _postScene)
        {
            _post = FindObjectOfType<PostHandler>();
            _postScene = scene;
        }
        return _post;
    }

    /// <summary>
    /// Picks the layer for go and returns the reason, which callers put in the log.
    /// </summary>
    private static string Layer(GameObject go)
    {
        PostHandler peak = Post();
        if (peak != null && peak.volume != null)
        {
            go.layer = peak.volume.gameObject.layer;
            return "taken from PEAK's volume";
        }
        // Fallback: the camera's first volume mask bit.
        Camera cam = Camera.main;
        var acd = cam != null ? cam.GetComponent<UniversalAdditionalCameraData>() : null;
        int mask = acd != null ? (int)acd.volumeLayerMask : 0;
        // Takes the lowest set bit; for example, mask 0b10100 gives layer 2.
        for (int i = 0; i < 32; i++)
            if ((mask & (1 << i)) != 0) { go.layer = i; return "PEAK's volume not found - first layer of the camera's volume mask"; }
        // go keeps the layer it already had.
        return "default - neither PEAK's volume nor a camera volume mask found";
    }

    /// <summary>
    /// The mixer that has the music knob: the one from the settings first, else the first
    /// mixer group's mixer that has it. Looked up once.
    /// </summary>
    private AudioMixer Desk()
    {
        // Uses the settings mixer if it exposes MusicKnob. Otherwise it takes the first
        // AudioMixerGroup whose mixer does.
        if (_desk != null || _asked) return _desk;
        _asked = true;
        var shelf = FinalAscentLarder.Mixer();
        if (shelf != null && shelf.GetFloat(MusicKnob, out _))
        {
            _desk = shelf;
            Plugin.Log.LogInfo($"{Tag} Darkness: mixer '{_desk.name}' from the settings.");
            return _desk;
        }
        // FindObjectsOfTypeAll also returns loaded assets that are not in a scene.
        var groups = Resources.FindObjectsOfTypeAll<AudioMixerGroup>();
        foreach (var g in groups)
        {
            if (g == null || g.audioMixer == null) continue;
            if (!g.audioMixer.GetFloat(MusicKnob, out _)) continue;
            _desk = g.audioMixer;
            Plugin.Log.LogInfo($"{Tag} Darkness: mixer '{_desk.name}' found via '{g.name}'.");
            return _desk;
        }
        Plugin.Log.LogWarning($"{Tag} Darkness: no mixer with '{MusicKnob}' found - the music keeps playing.");
        return null;
    }

    private void Music(float lift)
    {
        var desk = Desk();
        if (desk == null) return;
        // Saves the bus level once per dark stretch. If the read fails, nothing is changed and the
        // next frame tries again.
        if (!_tookMusic)
        {
            if (!desk.GetFloat(MusicKnob, out _wasMusic)) return;
            _tookMusic = true;
            Plugin.Log.LogInfo($"{Tag} Darkness: music was at {_wasMusic:0.#} dB - " +
                "saved and restored at the end.");
        }
        // Starts the rescan clock on the first call of a dark stretch.
        if (_nextBiome <= 0f)
        {
            _nextBiome = 1f;
            _biomeClock.Start(Time.unscaledTime, 0f);
        }
        // Biome is called whenever _biomeClock reports that it is due.
        if (_biomeClock.Due(Time.unscaledTime)) Biome();
        // This uses scaled deltaTime. Example: lift 1, _quiet 0 and deltaTime 0.02 give a step of
        // 0.0133, so about 75 frames to full silence; a timeScale of 0 holds the fade where it is.
        _quiet = Mathf.MoveTowards(_quiet, lift, Time.deltaTime / MusicFade);
        // With the biome music's own speakers found, only those go down and the bus stays open.
        if (_biome.Count > 0)
        {
            for (int i = 0; i < _biome.Count; i++)
            {
                var src = _biome[i];
                // Lerps from each speaker's saved volume to 0. Destroyed speakers are skipped
                // without removal, so the indices stay matched.
                if (src != null) src.volume = Mathf.Lerp(_biomeWas[i], 0f, _quiet);
            }
        }
        else desk.SetFloat(MusicKnob, Mathf.Lerp(_wasMusic, Silence, _quiet));
    }

    /// <summary>
    /// The biome music's own speakers: every AudioSource under each BiomeMusicCheck's regular
    /// and mesa music objects, each one only once, with its volume saved.
    /// </summary>
    private void Biome()
    {
        // Counts only speakers added in this call, for the log below.
        int found = 0;
        foreach (var check in FindObjectsByType<BiomeMusicCheck>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (check == null) continue;
            // Pass 0 reads regularMusic and pass 1 reads mesaMusic.
            for (int g = 0; g < 2; g++)
            {
                var part = g == 0 ? check.regularMusic : check.mesaMusic;
                if (part == null) continue;
                // Passing true includes inactive children.
                foreach (var src in part.GetComponentsInChildren<AudioSource>(true))
                {
                    // Skipping known speakers keeps an already dimmed volume from being saved as
                    // an original.
                    if (src == null || _biome.Contains(src)) continue;
                    _biome.Add(src);
                    _biomeWas.Add(src.volume);
                    found++;
                }
            }
        }
        if (found > 0)
            Plugin.Log.LogInfo($"{Tag} Darkness: found {found} audio source(s) of the biome music " +
                $"({_biome.Count} in total) - only those are turned down. The " +
                "bus stays open so the Scoutmaster's chase music stays audible.");
    }

    // Flat ambience, saved once and put back at the end like the music.
    private AmbientMode _wasMode;
    private Color _wasFlat;
    private float _wasMirror;
    private void Ambient(float lift)
    {
        // Runs before any RenderSettings change, so the measure line shows the scene's own values.
        Survey();
        // Saves the four settings once per dark stretch; Daylight writes them back.
        if (!_tookAmbient)
        {
            _tookAmbient = true;
            _wasAmbient = RenderSettings.ambientIntensity;
            _wasMode = RenderSettings.ambientMode;
            _wasFlat = RenderSettings.ambientLight;
            _wasMirror = RenderSettings.reflectionIntensity;
        }
        float f = Mathf.Clamp01(FinalAscentLightKnobs.AmbientFloor);
        // At a floor of about 1 nothing would dim, so the ambient mode is left as it is.
        if (f < 0.999f)
        {
            // Flat mode makes ambientLight the one ambient colour, which is then scaled. Example:
            // floor 0.2, lift 1 and colour (0.5, 0.5, 0.6) give (0.1, 0.1, 0.12), with alpha kept.
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientIntensity = Mathf.Lerp(_wasAmbient, _wasAmbient * f, lift);
            RenderSettings.ambientLight = Color.Lerp(_wasFlat,
                new Color(_wasFlat.r * f, _wasFlat.g * f, _wasFlat.b * f, _wasFlat.a), lift);
        }
        // Reflections are lerped toward saved × MirrorFloor on every dark frame, separately from
        // the ambience floor.
        RenderSettings.reflectionIntensity = Mathf.Lerp(_wasMirror,
            _wasMirror * Mathf.Clamp01(FinalAscentLightKnobs.MirrorFloor), lift);
        // The remaining dimmers follow in a fixed order, each timed by the Probe label after it.
        // Daylight calls the same Shade methods with 0.
        Probe("Umgebung");
        Baked(lift);
        Volume(lift);
        Probe("Lichtkarten");
        FinalAscentNightShaders.Shade(lift);
        Probe("Nachtshader");
        FinalAscentFlame.Shade(lift);
        Probe("Flammen");
        FinalAscentDarkCaldera.Shade(lift);
        Probe("Caldera");
        FinalAscentDarkGround.Shade(lift);
        Probe("Boden");
        FinalAscentCreepy.Shade(lift);
        Probe("Osterei");
        FinalAscentDarkShine.Shade(lift);
        Probe("Glanz");
        FinalAscentDarkBeacons.Shade(lift);
        Probe("Marken");
    }

    /// <summary>
    /// _wasBaked holds the shipped lightmaps for the way back.
    /// </summary>
    private LightmapData[] _wasBaked;
    private int _bakedScene;
    private void Baked(float lift)
    {
        // Lightmaps can't blend, so they switch at half lift: 0.5 or more is dark.
        bool on = lift >= 0.5f;
        int scene = (int)UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
        // A scene loaded since the swap brought its own lightmaps, so the saved set belongs to the
        // old scene and the new one has not been blacked out yet.
        if (_dimmed && scene != _bakedScene) { _dimmed = false; _wasBaked = null; }
        // Acts only on a change between dark and shipped.
        if (on == _dimmed) return;
        _bakedScene = scene;
        var shipped = LightmapSettings.lightmaps;
        // A scene without lightmaps only records the state; _wasBaked stays null, so the way back
        // has nothing to restore.
        if (shipped == null || shipped.Length == 0) { _dimmed = on; return; }
        if (on)
        {
            _wasBaked = shipped;
            if (_soot == null)
            {
                // One black texel serves every lightmap. HideAndDontSave keeps it out of scenes
                // and scene unloads.
                _soot = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _soot.SetPixel(0, 0, Color.black);
                _soot.Apply();
                _soot.hideFlags = HideFlags.HideAndDontSave;
            }
            // A new array leaves the saved entries untouched, because LightmapData is a class and
            // editing shipped[i] would change _wasBaked too.
            var sooted = new LightmapData[shipped.Length];
            for (int i = 0; i < shipped.Length; i++)
                sooted[i] = new LightmapData
                {
                    lightmapColor = _soot,
                    lightmapDir = shipped[i].lightmapDir,  // directionality keeps its own
                    shadowMask = shipped[i].shadowMask,
                };
            LightmapSettings.lightmaps = sooted;
            _dimmed = true;
            Plugin.Log.LogInfo($"{Tag} Darkness: {shipped.Length} lightmap(s) blacked out.");
        }
        else
        {
            _dimmed = false;
            // Null after a scene change or when the scene shipped no lightmaps, and then nothing
            // is written.
            if (_wasBaked != null)
            {
                LightmapSettings.lightmaps = _wasBaked;
                _wasBaked = null;
                Plugin.Log.LogInfo($"{Tag} Darkness: lightmaps restored.");
            }
        }
    }

    /// <summary>
    /// The camera's tonemapping and the components PEAK's volume carries, for the measure line.
    /// </summary>
    private static string Tone()
    {
        // Any exception becomes text, so the measure line is still logged.
        try
        {
            var sb = new StringBuilder();
            var stack = VolumeManager.instance.stack;
            var cam = Camera.main;
            if (cam != null)
            {
                var acd = cam.GetComponent<UniversalAdditionalCameraData>();
                // The camera's own volume stack is preferred over the global one when it has one.
                if (acd != null && acd.volumeStack != null) stack = acd.volumeStack;
            }
            var t = stack?.GetComponent<Tonemapping>();
            sb.Append(t != null && t.active ? $"Tonemapper {t.mode.value}" : "no tonemapper");
            var post = Post();
            if (post != null && post.volume != null && post.volume.profile != null)
            {
                sb.Append(", PEAK's volume carries [");
                bool first = true;
                foreach (var vc in post.volume.profile.components)
                {
                    if (vc == null) continue;
                    // Inactive components get the "(aus)" suffix.
                    sb.Append(first ? "" : ", ").Append(vc.GetType().Name).Append(vc.active ? "" : "(aus)");
                    first = false;
                }
                sb.Append("]");
            }
            return sb.ToString();
        }
        catch (System.Exception e) { return "Tonemapper unreadable (" + e.GetType().Name + ")"; }
    }

    /// <summary>
    /// What the renderer looks like right now - one line per run, only while diagnosing.
    /// </summary>
    private void Survey()
    {
        // The flag is set before the Diagnosing check, so switching diagnosing on later doesn't
        // bring the line back for this instance.
        if (_saidMode) return;
        _saidMode = true;
        if (!Plugin.Diagnosing) return;
        int lightmaps = LightmapSettings.lightmaps != null ? LightmapSettings.lightmaps.Length : 0;
        string cam = "no camera";
        var c = Camera.main;
        if (c != null)
        {
            var acd = c.GetComponent<UniversalAdditionalCameraData>();
            cam = acd != null
                ? "post-processing " + (acd.renderPostProcessing ? "yes" : "no") +
                  ", " + $"volume mask {acd.volumeLayerMask.value}"
                : "no URP data";
        }
        string toning = Tone();
        Plugin.Log.LogInfo($"{Tag} Darkness measures: {toning} | ambience '{RenderSettings.ambientMode}' " +
            $"(light {RenderSettings.ambientLight}, strength " +
            $"{RenderSettings.ambientIntensity:0.###}), reflection " +
            $"{RenderSettings.reflectionIntensity:0.##}, lightmaps {lightmaps} " +
            $"({LightmapSettings.lightmapsMode}), camera: {cam}, our volume in " +
            $"layer {(_blind != null ? _blind.gameObject.layer : -1)}.");
        Pipeline();
    }

    /// <summary>
    /// The render pipeline behind URP, and up to four enabled non-directional lights.
    /// </summary>
    private static void Pipeline()
    {
        try
        {
            var asset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (asset == null) { Plugin.Log.LogInfo($"{Tag} Pipeline measures: no URP asset active."); return; }
            string renderer = "?";
            string feats = "";
            try
            {
                // Reads the renderer data through reflection, including non-public members. If
                // they are missing, the renderer stays "?" and the feature list stays empty.
                var renderers = typeof(UniversalRenderPipelineAsset).GetProperty("scriptableRendererData",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                var data = renderers?.GetValue(asset);
                if (data != null)
                {
                    var mode = data.GetType().GetField("m_RenderingMode", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    // Prefers the rendering-mode field's value, else the renderer data's type
                    // name.
                    renderer = mode != null ? mode.GetValue(data).ToString() : data.GetType().Name;
                    var list = data.GetType().GetProperty("rendererFeatures")?.GetValue(data) as System.Collections.IEnumerable;
                    if (list != null) foreach (var f in list) feats += (feats.Length > 0 ? ", " : "") + (f?.GetType().Name ?? "null");
                }
            }
            catch (System.Exception e) { renderer = "reflection: " + e.GetType().Name; }
            Plugin.Log.LogInfo($"{Tag} Pipeline measures: renderer '{renderer}', additional lights " +
                $"'{asset.additionalLightsRenderingMode}' with at most " +
                $"{asset.maxAdditionalLightsCount} per object, main light " +
                $"'{asset.mainLightRenderingMode}', HDR {asset.supportsHDR}, " +
                $"additional-light shadows {asset.supportsAdditionalLightShadows}, " +
                $"mixed lighting {asset.supportsMixedLighting}, features [{feats}].");
            int noted = 0;
            var lights = FindObjectsByType<Light>(FindObjectsSortMode.None);
            foreach (var l in lights)
            {
                // Directional lights and disabled lights are not listed.
                if (l == null || l.type == LightType.Directional) continue;
                if (!l.enabled) continue;
                Plugin.Log.LogInfo($"{Tag} Pipeline measures light '{l.name}' under '{(l.transform.parent != null ? l.transform.parent.name : "-")}': " +
                    $"{l.type}, intensity {l.intensity:0.##}, range {l.range:0.#}, " +
                    $"mode {l.renderMode}, bake {l.bakingOutput.lightmapBakeType}/" +
                    $"{l.bakingOutput.mixedLightingMode}, shadows {l.shadows}, " +
                    $"layers {l.cullingMask}.");
                // Stops after the fourth light listed.
                if (++noted >= 4) break;
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"{Tag} Pipeline measurement failed: {e.Message}");
        }
    }

    private void LateUpdate()
    {
        // Read once, so the check and the end bracket the same Step even if the window state
        // changes in between.
        bool measuring = _probeUntil > 0f;
        if (measuring) ProbeCheck();
        Step();
        if (measuring) ProbeEnd();
    }

    private void Step()
    {
        // Drives DarkSky itself when nothing has done so this frame or last; for example,
        // DrivenFrame 100 at frame 102 triggers it.
        if (Time.frameCount - FinalAscentDarkSky.DrivenFrame > 1) FinalAscentDarkSky.Drive();
        float lift = FinalAscentDarkSky.Lift;
        if (lift <= 0f)
        {
            // Back in daylight: everything is put back until all of it has let go.
            if (!_daylit)
            {
                // Daylight repeats each daylight frame until its fades report finished. The scene
                // scan is then forgotten once per dark stretch.
                _daylit = Daylight();
                if (_daylit && _hadDark)
                {
                    _hadDark = false;
                    FinalAscentSceneScan.Forget();
                }
            }
            return;
        }
        // Any dark frame sets both flags again, so the next daylight runs the full restore.
        _daylit = false;
        _hadDark = true;
        FinalAscentDarkLite.Watch();
        Probe("Fassung");
        Music(lift);
        Probe("Musik");
        Blind(lift);
        Probe("Blende");
        Ambient(lift);
    }

    /// <summary>
    /// Gives back music, speakers, ambience, lightmaps, shadows, shaders and LightVolume's
    /// globals. True once nothing is still fading back.
    /// </summary>
    private bool Daylight()
    {
        if (_tookMusic)
        {
            var desk = Desk();
            // Writes the saved bus level back. _quiet returns to 0 so the next fade starts from
            // full volume.
            if (desk != null) desk.SetFloat(MusicKnob, _wasMusic);
            _tookMusic = false;
            _quiet = 0f;
        }
        // Restores each speaker's saved volume and empties both lists. Resetting _nextBiome makes
        // the next dark stretch restart the clock and rescan.
        if (_biome.Count > 0)
        {
            for (int i = 0; i < _biome.Count; i++)
                if (_biome[i] != null) _biome[i].volume = _biomeWas[i];
            Plugin.Log.LogInfo($"{Tag} Darkness: {_biome.Count} audio source(s) of the biome music " +
                "turned back up.");
            _biome.Clear();
            _biomeWas.Clear();
            _nextBiome = 0f;
        }
        if (_tookAmbient)
        {
            RenderSettings.ambientMode = _wasMode;
            RenderSettings.ambientIntensity = _wasAmbient;
            RenderSettings.ambientLight = _wasFlat;
            RenderSettings.reflectionIntensity = _wasMirror;
            _tookAmbient = false;
        }
        // Lift 0 makes Baked restore the shipped lightmaps if it blacked them out in this scene.
        Baked(0f);
        FinalAscentDarkSky.GiveBackShadows();
        // These run every frame until the busy flags below clear, letting their fades finish.
        FinalAscentNightShaders.Shade(0f);
        FinalAscentFlame.Shade(0f);
        FinalAscentDarkCaldera.Shade(0f);
        FinalAscentDarkGround.Shade(0f);
        FinalAscentCreepy.Shade(0f);
        FinalAscentDarkShine.Shade(0f);
        FinalAscentDarkBeacons.Shade(0f);
        // Restores LightVolume's globals once and marks them as unsaved again.
        if (_wasBright >= 0f)
        {
            Shader.SetGlobalFloat(BrightKey, _wasBright);
            Shader.SetGlobalFloat(AmbKey, _wasAmb);
            Shader.SetGlobalFloat(AmbMinKey, _wasAmbMin);
            _wasBright = -1f;
        }
        // True only when neither the night shaders nor the beacons are still fading back.
        return !FinalAscentNightShaders.Busy && !FinalAscentDarkBeacons.Busy;
    }
}
