using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace TrueFinalAscent;

/// <summary>
/// The field's own voice. The game's <c>BubbleEnter</c> and <c>BubbleExit</c>
/// sounds mark the field switching on and off. While it holds, the Nadir climb
/// music is looped, and the level's music is pulled down through the mixer for
/// as long as the field holds, then put straight back when it lets go.
/// </summary>
internal static class FinalAscentAntigravSound
{
    private const string Tag = "[FinalAscent]";

    // The game's bubble prefabs, found in its resources. Without them the
    // fallback is a 2D one-shot at 0.7 through the effects bus.
    private static SFX_Instance _in;
    private static SFX_Instance _out;

    // The bundled bubble recordings, same fallback shape.
    private static AudioClip _inClip;
    private static AudioClip _outClip;
    private static AudioSource _gate;
    private static bool _looked;

#nullable disable
    private static AudioSource _hum;
    private static AudioSource _tick;
#nullable restore

    private static AudioClip Pick()
    {
        // The bundled climb music first, else the game's own Nadir climb stinger.
        AudioClip mine = FinalAscentLarder.Sound("nadir-music");
        if (mine != null) return mine;
        AmbienceAudio amb = Object.FindAnyObjectByType<AmbienceAudio>();
        if (amb != null && amb.climbStingerNadir != null)
            return amb.climbStingerNadir;
        return FinalAscentLarder.Sound("Music Nadir Climb");
    }

    /// <summary>The effects bus every fallback source plays through.</summary>
    private static AudioMixerGroup Desk()
    {
        return FinalAscentLarder.Bus();
    }

    /// <summary>
    /// Finds the bubble sounds once - the game's prefabs by name, and the
    /// bundled recordings.
    /// </summary>
    private static void Look()
    {
        // Set before the search, so a search that finds nothing is not repeated every time a
        // bubble plays.
        if (_looked) return;
        _looked = true;
        foreach (SFX_Instance one in Resources.FindObjectsOfTypeAll<SFX_Instance>())
        {
            if (one == null || one.name == null) continue;
            // The first name match wins; later prefabs with the same substring are ignored.
            if (_in == null && one.name.IndexOf("BubbleEnter", System.StringComparison.OrdinalIgnoreCase) >= 0) _in = one;
            else if (_out == null && one.name.IndexOf("BubbleExit", System.StringComparison.OrdinalIgnoreCase) >= 0) _out = one;
        }
        _inClip = FinalAscentLarder.Sound("bubble ENTER");
        _outClip = FinalAscentLarder.Sound("bubble EXIT");
        if (_inClip == null && _outClip == null && _in == null && _out == null)
            Plugin.Log.LogWarning(Tag + " Antigravity: no bubble sounds found - the field turns on and off silently.");
    }

    /// <summary>Pulls the music mixer's MusicVolume down by <paramref name="much"/>
    /// of its way to silence.</summary>
    private const string MusicKnob = "MusicVolume";
    private const float Silence = -80f;
    private static bool _tookMusic;
    private static float _wasMusic;

    private static void Hush(float much)
    {
        much = Mathf.Clamp01(much);
        // Below the threshold the field is effectively gone; with nothing taken from the mixer yet
        // there is nothing to restore, so the mixer is not even looked up.
        if (much <= 0.001f && !_tookMusic) return; // nothing of the level's music touched yet
        AudioMixer mix = FinalAscentLarder.Mixer();
        if (mix == null) return;
        // The level's level is read only on the first real pull, so a later call never overwrites
        // the remembered value with an already lowered one.
        if (!_tookMusic)
        {
            // Nothing has been touched yet; what the level's music is at (an
            // option can move it, so it is read rather than assumed) is what
            // must come back when the field lets go. A mixer without the knob
            // is left alone.
            if (!mix.GetFloat(MusicKnob, out _wasMusic)) return;
            _tookMusic = true;
            Plugin.Log.LogInfo(Tag + string.Format(
                " Antigravity: music was at {0:0.#} dB - ", _wasMusic)
                + "remembered and restored at the end.");
        }
        // The restore runs once, at the first near-zero call after a pull, and clears the flag so
        // the next field reads the level afresh.
        if (much <= 0.001f)
        {
            // Nothing is left of the field - the music comes back to exactly
            // what it was.
            mix.SetFloat(MusicKnob, _wasMusic);
            _tookMusic = false;
            return;
        }
        // A linear blend in dB toward -80: with the music at 0 dB and much 0.5 the knob sits at
        // -40 dB.
        mix.SetFloat(MusicKnob, Mathf.Lerp(_wasMusic, Silence, much));
    }

    private static Vector3 Here()
    {
        return FinalAscentViewer.Ear;
    }

    private static void Play(SFX_Instance what, AudioClip fallback)
    {
        Look();
        // The game's player is preferred; the bundled clip only plays when the prefab or the
        // player is absent.
        if (what != null && SFX_Player.instance != null)
        {
            SFX_Player.instance.PlaySFX(what, Here(), null, null, 3f, false);
            return;
        }
        if (fallback == null) return;
        // One persistent 2D source is made lazily and kept across scene loads, so repeated
        // switches do not pile up objects.
        if (_gate == null)
        {
            GameObject go = new GameObject("FA_AntigravGate");
            Object.DontDestroyOnLoad(go);
            _gate = go.AddComponent<AudioSource>();
            _gate.spatialBlend = 0f;
            _gate.playOnAwake = false;
            _gate.outputAudioMixerGroup = Desk();
        }
        _gate.PlayOneShot(fallback, 0.7f);
    }

    internal static void On()
    {
        Play(_in, _inClip);
    }

    internal static void Off()
    {
        Play(_out, _outClip);
    }

    /// <summary>
    /// The switch-over flash: the compass warp sound at a slightly varied pitch.
    /// </summary>
    internal static void Blink()
    {
        // If the warp clip cannot be found no source is made, and the next call looks again.
        if (_tick == null)
        {
            AudioClip clip = FinalAscentLarder.Sound("Au_WarpCompass");
            if (clip == null) return;
            GameObject go = new GameObject("FA_AntigravTick");
            Object.DontDestroyOnLoad(go);
            _tick = go.AddComponent<AudioSource>();
            _tick.clip = clip;
            _tick.spatialBlend = 0f;
            _tick.volume = 0.25f;
            _tick.playOnAwake = false;
            _tick.outputAudioMixerGroup = Desk();
        }
        // Pitch is set per call, which also shifts any tick still sounding on the same source.
        _tick.pitch = Random.Range(0.9f, 1.15f);
        _tick.PlayOneShot(_tick.clip, 0.25f);
    }

    private const float Gate = 3f;
    /// <summary>The hum's loudest volume.</summary>
    private const float Loud = 0.7f;
    private const float Loudest = 0.7f;
    private const float Tick = 0.25f;
    private static float _loud;

    /// <summary>
    /// Fades the looped climb music toward how much of the field is held,
    /// pulling the level's music down alongside it.
    /// </summary>
    /// <param name="much">How much of the field is still held, 0..1.</param>
    internal static void Hold(float much)
    {
        // Eased down at the same time the music itself is, so neither switches
        // off sooner than the other.
        _loud = Mathf.MoveTowards(_loud, Mathf.Clamp01(much) * Loud, Time.deltaTime * 0.8f);
        // The level's music is lowered by the hum's eased share, not the raw field, so both move
        // together; 0.35 of 0.7 hushes halfway.
        Hush(_loud / Loud);

        // The hum stops without being destroyed, so the same source and clip are reused the next
        // time the field holds.
        if (_loud <= 0.001f)
        {
            if (_hum != null && _hum.isPlaying) _hum.Stop();
            return;
        }
        if (_hum == null)
        {
            AudioClip clip = Pick();
            // With no clip found nothing is created, and the lookup is retried on the next call.
            if (clip == null) return;
            Plugin.Log.LogInfo(Tag + " Antigravity: music '" + clip.name + "' "
                + string.Format("({0:0.0}s) at {1:0.00} of the effects volume.", clip.length, Loud));
            GameObject go = new GameObject("FA_AntigravHum");
            Object.DontDestroyOnLoad(go);
            _hum = go.AddComponent<AudioSource>();
            _hum.clip = clip;
            _hum.loop = true;
            _hum.spatialBlend = 0f;
            // Starts silent so the first frame does not jump above the eased volume set just
            // below.
            _hum.volume = 0f;
            _hum.outputAudioMixerGroup = Desk();
        }
        _hum.volume = _loud;
        if (!_hum.isPlaying) _hum.Play();
    }
}
