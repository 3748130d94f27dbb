using UnityEngine;

namespace TrueFinalAscent;

// What a sandstorm sounds like: wind beds carrying most of it, with a higher whistle over
// the top. The records come from the game's own install and loop.
internal static class FinalAscentSandVoice
{
    private const string Tag = "[FinalAscent]";

    // The whistle is doubled, a little off unison.
    private static readonly string[] Names =
    {
        "Au_Wind_Loop",
        "Au_Ambience_WindMedium",
        "Au_Ambience_WindRough",
        "Au_SpinLoop",
        "Au_SpinLoop",
    };
    // How loud each track gets at full strength.
    private static readonly float[] Loudest = { 0.50f, 0.40f, 0.45f, 0.06f, 0.06f };

    // How late each track rises: the higher the power, the longer it stays quiet.
    private static readonly float[] Late = { 1f, 1.5f, 1.9f, 2.8f, 3.2f };

    // Pitch of each track; the doubled pair is pulled a hair apart.
    private static readonly float[] Tone = { 1f, 1f, 1f, 0.94f, 1.11f };
    private static AudioSource[] _tracks;
    private static bool _told;

    // Muffles the storm when it is heard from under water.
    private static AudioLowPassFilter _dull;
    private static GameObject _home;

    internal static void Drive(float strength)
    {
        float want = Mathf.Clamp01(strength);
        if (_tracks == null)
        {
            if (want <= 0f)
            {
                return;
            }
            FinalAscentSandVoice.Build();
        }
        // Build can leave every slot empty when no clip is found. The array still exists, so it is
        // not rebuilt.
        if (_tracks == null)
        {
            return;
        }

        // Faded by what lies between the ear and the storm (FinalAscentFlood.WeatherHeard).
        float heard = FinalAscentFlood.WeatherHeard;
        for (int i = 0; i < _tracks.Length; i++)
        {
            if (_tracks[i] != null)
            {
                // Each track rises as strength raised to its own power. At half strength the first
                // bed sits at 0.25, while a whistle at power 2.8 is under 0.01.
                _tracks[i].volume = Loudest[i] * Mathf.Pow(want, Late[i]) * heard;
            }
        }
        if (FinalAscentSandVoice._dull != null)
        {
            FinalAscentSandVoice._dull.cutoffFrequency = FinalAscentFlood.WeatherCut;
        }
    }

    // Adds the muffling filter once the voice exists.
    internal static void Dive()
    {
        if (FinalAscentSandVoice._dull == null && _home != null)
        {
            FinalAscentSandVoice._dull = _home.AddComponent<AudioLowPassFilter>();
            // At 22,000 Hz the sound stays unmuffled until Drive sets the real cutoff.
            FinalAscentSandVoice._dull.cutoffFrequency = 22000f;
        }
    }

    private static void Build()
    {
        GameObject host = new GameObject("FA_SandVoice");
        UnityEngine.Object.DontDestroyOnLoad(host);
        FinalAscentSandVoice._home = host;
        _tracks = new AudioSource[Names.Length];
        int found = 0;
        for (int i = 0; i < Names.Length; i++)
        {
            AudioClip clip = FinalAscentLarder.Sound(Names[i]);
            if (clip == null)
            {
                continue;
            }
            AudioSource source = host.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = true;
            source.playOnAwake = false;
            source.pitch = FinalAscentSandVoice.Tone[i];
            source.spatialBlend = 0f;
            source.volume = 0f;

            // Through the game's own mixer.
            source.outputAudioMixerGroup = FinalAscentLarder.Bus();
            // The start offset is set after Play. It stays at least 0.05 seconds short of the
            // clip's end, with a floor of 0.01 so very short clips still give a valid range.
            source.Play();

            // Started at different places on the record, so the doubled loops never line up.
            source.time = Random.Range(0f, Mathf.Max(0.01f, clip.length - 0.05f));
            _tracks[i] = source;
            found++;
        }
        // Logged only once, on the first build.
        if (!_told)
        {
            _told = true;
            Plugin.Log.LogInfo(
                $"{Tag} Sandstorm sound: {found} of {Names.Length} tracks found " +
                $"({string.Join(", ", Names)}), started staggered.");
        }
    }
}
