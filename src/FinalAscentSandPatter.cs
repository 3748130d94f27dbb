using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// The storm made audible along the climb. While they hold the flank, sand is under way:
/// windblown grit across the loose at the base of the wall, chips knuckling off the rock
/// above, everything under a constant hiss that thickens as the flood comes over. Built
/// from the climber's own plates: the Au_SandLion_Dig set (short, busy, exactly how loose
/// sand sounds at a finger's height) is bursts, Au_Step_Sand is the tick before a rain,
/// Au_Ambience_WindRough is the bed, and a LowPassFilter heard over the loudspeakers
/// narrows it when they climb out.
///
/// Irregular, client-local, cosmetic only - nothing synced, nothing asserted into the
/// mixer's exposed parameters, silenced whenever the flood is not sounding.
///
/// The rhythm is the part that sells it: not a layer of noise but a rustle that slowly
/// becomes rushes, because the sounding itself accelerates into the other end.
/// </summary>
internal static class FinalAscentSandPatter {
    private const string Tag = "[FinalAscent]";
    private const string Bed = "Au_Ambience_WindRough";

    // The bed - the hiss under everything.
    private const float BedAway = 0.30f;
    private const float BedInto = 0.48f;

    // The bursts: how often they come, at the far end and at this one.
    private const float RushAwayRate = 0.8f;
    private const float RushIntoRate = 3.2f;
    private const float RushAwayLoud = 0.30f;
    private const float RushIntoLoud = 0.72f;

    // The little chips between them.
    private const float TickAwayRate = 3f;
    private const float TickIntoRate = 14f;
    private const float TickAwayLoud = 0.18f;
    private const float TickIntoLoud = 0.42f;

    private const int Voices = 16;

    static AudioSource _bed;
    static AudioSource[] _voices;
    static AudioClip[] _rush;
    static AudioClip[] _tick;
    static int _next;
    static float _rushDue;
    static float _tickDue;
    static float _bedLevel;
    static bool _told;
    static GameObject _home;
    static AudioLowPassFilter _dull;

    internal static bool Sounding => _bedLevel > 0f || (_bed != null && _bed.isPlaying);

    /// <summary>The flood no longer applies here - every source down, at once.</summary>
    internal static void Silence() {
        _bedLevel = 0f;
        _rushDue = 0f;
        _tickDue = 0f;
        if (_bed != null) {
            _bed.volume = 0f;
            if (_bed.isPlaying) _bed.Pause();
        }
    }

    /// <summary>One frame as the storm finds them. into: 0 front .. 1 far; exposure: 0 in the lee .. 1 in the path.</summary>
    internal static void Drive(float into, float exposure) {
        // If Build finds nothing, _voices stays null and Build runs again next frame. The warning
        // is still logged only once, through _told.
        if (_voices == null && !Build()) return;
        float heard = FinalAscentFlood.WeatherHeard;
        if (_dull != null) _dull.cutoffFrequency = FinalAscentFlood.WeatherCut;
        exposure = Mathf.Clamp01(exposure);
        // Maps into from -1..1 onto 0..1: -1 gives 0, 0 gives 0.5, 1 gives 1.
        float t = (Mathf.Clamp(into, -1f, 1f) + 1f) * 0.5f;
        // Squaring makes bursts and ticks crowd in late. At t = 0.5, u = 0.25, so the rush rate is
        // 0.8 + 0.25 × 2.4 = 1.4 per second.
        float u = t * t;

        float bedWant = Mathf.Lerp(BedAway, BedInto, t) * exposure;
        // The bed eases at 0.8 per second. Going from 0 to 0.48 takes 0.6 seconds, so shifts in
        // exposure never jump.
        _bedLevel = Mathf.MoveTowards(_bedLevel, bedWant, Time.deltaTime * 0.8f);
        if (_bed != null) {
            _bed.volume = _bedLevel * heard;
            // Below 0.005 the bed is paused rather than stopped, so the loop resumes where it left
            // off.
            if (_bedLevel > 0.005f && !_bed.isPlaying) _bed.Play();
            else if (_bedLevel <= 0.005f && _bed.isPlaying) _bed.Pause();
        }

        // In the lee, under cover, behind the corner: the bed alone, nothing falling around you.
        if (exposure <= 0.001f) {
            // Zeroing the timers means the first burst fires at once when exposure returns.
            _rushDue = 0f;
            _tickDue = 0f;
            return;
        }

        float rate = Mathf.Lerp(RushAwayRate, RushIntoRate, u) * exposure;
        float loud = Mathf.Lerp(RushAwayLoud, RushIntoLoud, u) * exposure * heard;
        _rushDue -= Time.deltaTime;
        // At most three rushes per frame, so a long frame can't fire a pile at once. _rushDue
        // keeps the leftover debt, so the average rate still follows elapsed time.
        for (int guard = 0; rate > 0.02f && _rushDue <= 0f && guard++ < 3; ) {
            Strike(_rush, loud * Random.Range(0.6f, 1f), Random.Range(1.15f, 1.55f));
            // Gaps run 0.5 to 1.6 over the rate, about 1.05 / rate on average, so the spacing
            // stays irregular.
            _rushDue += Random.Range(0.5f, 1.6f) / rate;
        }

        float tickRate = Mathf.Lerp(TickAwayRate, TickIntoRate, u) * exposure;
        float tickLoud = Mathf.Lerp(TickAwayLoud, TickIntoLoud, u) * exposure * heard;
        _tickDue -= Time.deltaTime;
        for (int guard = 0; tickRate > 0.02f && _tickDue <= 0f && guard++ < 6; ) {
            Strike(_tick, tickLoud * Random.Range(0.5f, 1f), Random.Range(1.3f, 2f));
            _tickDue += Random.Range(0.4f, 1.8f) / tickRate;
        }

        if (!_told) {
            _told = true;
            Plugin.Log.LogInfo(Tag + " Sand patter: bed '" + Bed + "', " + _rush.Length + " rushes, "
                + _tick.Length + " ticks on " + Voices + " sources. Back to front: "
                + "bed " + BedAway.ToString("0.00") + "-" + BedInto.ToString("0.00") + ", rushes "
                + RushAwayRate.ToString("0.0") + "-" + RushIntoRate.ToString("0.0") + "/s, ticks "
                + TickAwayRate.ToString("0") + "-" + TickIntoRate.ToString("0") + "/s. "
                + "Never fully silent while you stand in the open.");
        }
    }

    /// <summary>Adds a low-pass filter to the set, open at first, so it can be dulled from then on.</summary>
    internal static void Dive() {
        if (_dull == null && _home != null) {
            _dull = _home.AddComponent<AudioLowPassFilter>();
            // 22000 Hz leaves the sound effectively unfiltered until the cutoff is driven.
            _dull.cutoffFrequency = 22000f;
        }
    }

    static void Strike(AudioClip[] from, float loud, float pitch) {
        if (from == null || from.Length == 0 || loud <= 0.002f) return;
        var s = _voices[_next];
        // Voices are used round robin. Once all 16 are busy, the oldest is cut off.
        _next = (_next + 1) % _voices.Length;
        if (s == null) return;
        s.clip = from[Random.Range(0, from.Length)];
        s.pitch = pitch;
        s.volume = loud;
        s.Play();
    }

    static bool Build() {
        _rush = Gather(Rush);
        _tick = Gather(Ticks);
        var bed = FinalAscentLarder.Sound(Bed);
        // Building goes ahead if any one sound was found. Empty clip arrays are skipped in Strike.
        if (_rush.Length == 0 && _tick.Length == 0 && bed == null) {
            if (!_told) {
                _told = true;
                Plugin.Log.LogWarning(Tag + " Sand patter: none of the sounds found - the storm stays with wind and visuals.");
            }
            return false;
        }
        var root = new GameObject("FA_SandPatter");
        // Kept across scene loads so the sources and filter persist.
        Object.DontDestroyOnLoad(root);
        _home = root;
        _voices = new AudioSource[Voices];
        for (int i = 0; i < Voices; i++) {
            var a = root.AddComponent<AudioSource>();
            a.playOnAwake = false;
            a.loop = false;
            // Fully 2D, heard the same wherever the listener stands.
            a.spatialBlend = 0f;
            a.outputAudioMixerGroup = FinalAscentLarder.Bus();
            _voices[i] = a;
        }
        if (bed != null) {
            _bed = root.AddComponent<AudioSource>();
            _bed.playOnAwake = false;
            _bed.loop = true;
            _bed.spatialBlend = 0f;
            _bed.clip = bed;
            _bed.volume = 0f;
            _bed.pitch = 1.05f;
            _bed.outputAudioMixerGroup = FinalAscentLarder.Bus();
        }
        return true;
    }

    static AudioClip[] Gather(string[] names) {
        var got = new List<AudioClip>();
        foreach (var name in names) {
            var clip = FinalAscentLarder.Sound(name);
            if (clip != null) got.Add(clip);
        }
        return got.ToArray();
    }

    static readonly string[] Rush = {
        "Au_SandLion_Dig_Alt1", "Au_SandLion_Dig_Alt2", "Au_SandLion_Dig_Alt3", "Au_SandLion_Dig_Alt4",
    };

    static readonly string[] Ticks = {
        "Au_Step_Sand1", "Au_Step_Sand2",
    };
}
