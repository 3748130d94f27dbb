/*
 * Drives the Burning Sun weather in two parts. A Harmony patch on DayNightManager.UpdateCycle
 * eases a shared Lift value between 0 and 1, and uses it to brighten the sun and tint the sun and
 * sky orange. A singleton MonoBehaviour, kept across scene loads, reads that Lift to decide
 * whether to keep adding sun heat to the local player, and it also fades a looping roar in and
 * out. The sun weather's Set callback sets FinalAscentHotSunSky.Wanted and
 * FinalAscentHotSun.Weather, then calls Run, which creates the singleton on first use and resets
 * its timers. Each frame the component checks that the player is alive, in strong sunlight and not
 * under cover before its timer adds heat.
 */
using Peak.Afflictions;
using UnityEngine;
using UnityEngine.Audio;

namespace TrueFinalAscent;

/// <summary>
/// Burning Sun sky: while the weather is wanted during the day, the sun
/// fades up toward full strength and the sun and sky are tinted toward
/// a hot orange. It fades back out when the weather ends or night falls.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(DayNightManager), "UpdateCycle")]
internal static class FinalAscentHotSunSky
{
    // Sun intensity the light is raised toward at full lift.
    private const float Blazing = 6f;
    /// <summary>
    /// Each UpdateCycle call moves Lift by deltaTime / FadeSeconds, so when it runs once per frame
    /// a full swing from 0 to 1 or back takes six seconds.
    /// </summary>
    private const float FadeSeconds = 6f;

    /// <summary>
    /// Set by the sun weather's toggle. Lift keeps easing after this turns false, so the effects
    /// fade out rather than stop.
    /// </summary>
    internal static bool Wanted;
    /// <summary>
    /// Shared fade factor in [0, 1]. FinalAscentHotSun.Update reads it so heat continues while the
    /// sky is still fading out.
    /// </summary>
    internal static float Lift;

    // Warm tints for the sun glare and the three sky bands.
    private static readonly Color Glare = new Color(1.00f, 0.50f, 0.18f, 1f);
    private static readonly Color SkyHigh = new Color(0.74f, 0.40f, 0.20f, 1f);
    private static readonly Color SkyMid = new Color(0.96f, 0.54f, 0.24f, 1f);
    private static readonly Color SkyLow = new Color(1.00f, 0.68f, 0.34f, 1f);
    /// <summary>
    /// At full Lift the sun colour moves 88% of the way to Glare and each sky band 85% of the way
    /// to its tint, on every UpdateCycle.
    /// </summary>
    private const float GlareShare = 0.88f;
    private const float SkyShare = 0.85f;

    /// <summary>
    /// Global shader property IDs for the three sky bands, looked up once and reused with
    /// Shader.GetGlobalColor and SetGlobalColor.
    /// </summary>
    private static readonly int TopKey = Shader.PropertyToID("SkyTopColor");
    private static readonly int MidKey = Shader.PropertyToID("SkyMidColor");
    private static readonly int LowKey = Shader.PropertyToID("SkyBottomColor");

    private static void Prefix(DayNightManager __instance)
    {
        // Night (isDay below 0.5) counts as not wanted, so the sun fades out at dusk even while
        // the weather stays on.
        var want = Wanted && __instance.isDay >= 0.5f;
        Lift = Mathf.MoveTowards(Lift, want ? 1f : 0f, Time.deltaTime / FadeSeconds);
    }

    private static void Postfix(DayNightManager __instance)
    {
        // At zero Lift the sun and sky values are left untouched.
        if (Lift <= 0f || __instance.sun == null)
        {
            return;
        }

        // Blends toward Blazing but only ever raises: with intensity 2 and Lift 0.5 the boost is 4
        // and is applied. With a sun already at 8 the lerp would lower it, so it is skipped.
        var boost = Mathf.Lerp(__instance.sun.intensity, Blazing, Lift);
        if (boost > __instance.sun.intensity)
        {
            __instance.sun.intensity = boost;
        }

        __instance.sun.color = Color.Lerp(
            __instance.sun.color, Glare, GlareShare * Lift);

        // Each band is blended from its current global value, so the tint builds on whatever the
        // sky already shows.
        var skyShare = SkyShare * Lift;
        Shader.SetGlobalColor(TopKey, Color.Lerp(
            Shader.GetGlobalColor(TopKey), SkyHigh, skyShare));
        Shader.SetGlobalColor(MidKey, Color.Lerp(
            Shader.GetGlobalColor(MidKey), SkyMid, skyShare));
        Shader.SetGlobalColor(LowKey, Color.Lerp(
            Shader.GetGlobalColor(LowKey), SkyLow, skyShare));
    }
}

/// <summary>
/// Singleton created by Run. It is not destroyed when the weather turns off, so Update also runs
/// through the fade-out.
/// </summary>
internal sealed class FinalAscentHotSun : MonoBehaviour
{
    /// <summary>
    /// Tick interval in seconds, used only at Relaxed; the other levels use the constants below.
    /// </summary>
    internal float rate = 3f;
    /// <summary>
    /// Heat per tick. Impossible doubles it, so 0.025 becomes 0.05.
    /// </summary>
    internal float amount = 0.025f;

    // Seconds between heat ticks per level; Relaxed uses the rate field.
    private const float RateNormal = 2f;
    private const float RateExtreme = 1.5f;
    private const float RateImpossible = 1.5f;
    private const float RateNightmare = 0.75f;

    private const string Key = "sun";
    private float counter;
    private bool _told;

    private const float Reach = 1000f;

    /// <summary>
    /// A cube one million units wide centred on the origin; heat applies only while the player's
    /// centre is inside it.
    /// </summary>
    internal Bounds bounds = new(
        Vector3.zero, new Vector3(1e6f, 1e6f, 1e6f));
    internal static bool Weather;
    /// <summary>
    /// When set, Nightmare no longer forces RateNightmare, and every interval is cut to two thirds;
    /// the burn log labels this the Mesa permanent sun.
    /// </summary>
    internal static bool Faster;
    /// <summary>
    /// Static and passed by ref to OpenAirport, so the airport message is logged once per Run.
    /// </summary>
    private static bool _roofTold;

    internal static void Run(bool on)
    {
        // Only turning on creates the object; turning off with no instance returns just below.
        if (on && Instance == null)
        {
            var go = new GameObject("FA_HotSun");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<FinalAscentHotSun>();
        }

        if (Instance == null)
        {
            return;
        }

        // Both on and off reset these, so a new spell starts with a fresh timer and fresh one-time
        // log lines.
        Instance.counter = 0f;
        Instance._told = false;
        _roofTold = false;
        if (on)
        {
            Instance.Adopt();
        }
    }

    private static bool _compared;

    private static FinalAscentHotSun Instance;

    private void Adopt()
    {
        // Runs at most once per process, and only in diagnosing mode.
        if (_compared || !Plugin.Diagnosing)
        {
            return;
        }
        _compared = true;
        // Resources rather than FindObjectOfType, so inactive suns are
        // found too; objects outside a scene are skipped.
        foreach (var sun in Resources.FindObjectsOfTypeAll<HotSun>())
        {
            if (sun == null || !sun.gameObject.scene.IsValid())
            {
                continue;
            }
            // Only the first in-scene HotSun is reported. The rate > 0 guard avoids dividing by
            // zero in the per-second figure.
            Plugin.Log.LogInfo(
                $"[FinalAscent] For comparison: real HotSun '{sun.name}' on this " +
                $"map is set to {sun.amount:0.###} per {sun.rate:0.##}s " +
                $"(= {(sun.rate > 0f ? sun.amount / sun.rate : 0f):0.###} per second). " +
                $"We stay at {AmountNow():0.###} per " +
                $"{RateNow():0.##}s.");
            return;
        }
        Plugin.Log.LogInfo(
            $"[FinalAscent] Burning Sun: {AmountNow():0.###} per " +
            $"{RateNow():0.##}s " +
            $"(= {AmountNow() / RateNow():0.###} per second). No real HotSun on this " +
            "map for comparison.");
    }

    private float RateNow()
    {
        // Nightmare uses a fixed 0.75 s unless Faster is set, in which case it falls through to
        // the level switch.
        if (FinalAscentWeatherApi.Nightmare(Key) && !Faster)
        {
            return FinalAscentWeatherApi.F(Key, "every", RateNightmare);
        }

        float interval;
        switch (FinalAscentWeatherApi.Level(Key))
        {
            // Any level not listed here, Normal included, uses RateNormal.
            case ApoLevel.Relaxed: interval = rate; break;
            case ApoLevel.Extreme: interval = RateExtreme; break;
            case ApoLevel.Impossible: interval = RateImpossible; break;
            default: interval = RateNormal; break;
        }
        // Faster trims the interval to two thirds, so Normal's 2 s becomes about 1.33 s and
        // Extreme's 1.5 s becomes 1 s. The result goes through FinalAscentWeatherApi.F under the
        // name "every".
        return FinalAscentWeatherApi.F(Key, "every",
            Faster ? interval * (2f / 3f) : interval);
    }

    private float AmountNow() => FinalAscentWeatherApi.F(Key, "amount",
        FinalAscentWeatherApi.Impossible(Key) ? amount * 2f : amount);

    // In the airport there is no shelter check under its roof.
    internal static bool OpenAirport(string key, ref bool told)
    {
        // Returns true only in the airport, which tells both sun weathers to skip their shelter
        // ray. Each caller's ref flag makes the message log once.
        if (!FinalAscentPlace.AtAirport())
        {
            return false;
        }
        if (!told)
        {
            told = true;
            Plugin.Log.LogInfo(
                "[FinalAscent] Mod weather '" + key +
                "' in the airport: no shelter check under its roof.");
        }
        return true;
    }

    private void Update()
    {
        // The roar is updated every frame before any early return, so it fades on its own schedule
        // apart from the heat.
        Roar();
        // Keeps running while the sky is still fading out, even after the weather is switched off.
        if (!FinalAscentHotSunSky.Wanted && FinalAscentHotSunSky.Lift <= 0f)
        {
            return;
        }

        var me = Character.localCharacter;
        var day = DayNightManager.instance;
        // Heat needs a living local player inside bounds and a sun at intensity 5 or more. With a
        // base intensity of 1, the sky patch reaches 5 once Lift hits 0.8, about 4.8 s into the
        // fade-in.
        if (me == null || me.data == null || me.data.dead
            || day == null || day.sun == null
            || !bounds.Contains(me.Center) || day.sun.intensity < 5f)
        {
            return;
        }

        if (FinalAscentWeatherApi.Spares(me, Key))
        {
            return;
        }

        var sun = day.sun.transform;
        if (!FinalAscentHotSun.OpenAirport(Key, ref _roofTold))
        {
            // Casts from 1000 units back along the sun's direction to the player's centre.
            // Anything hit that is not in the player's own hierarchy counts as shelter.
            var hit = FinalAscentSunShelter.LineCheck(
                me.Center + sun.forward * -1000f,
                me.Center,
                HelperFunctions.LayerType.AllPhysical, 0f,
                QueryTriggerInteraction.Ignore);
            if (hit.transform != null && hit.transform.root
                != me.transform.root)
            {
                // Returning here leaves counter as it was, so time under cover neither advances
                // nor resets the heat timer.
                return;
            }
        }
        // The interval is re-read every frame, so a change of level or Faster affects the very
        // next tick.
        counter += Time.deltaTime;
        if (counter > RateNow())
        {
            counter = 0f;
            // The heat is added inside the disposable scope returned by FinalAscentWeatherApi.From
            // for this key.
            using (FinalAscentWeatherApi.From(Key))
            {
                me.refs.afflictions.AddSunHeat(AmountNow());
            }
            // Logged once per Run, on the first tick that actually burns.
            if (!_told)
            {
                _told = true;
                Plugin.Log.LogInfo(
                    $"[FinalAscent] Burning Sun burning: time of day " +
                    $"{day.timeOfDay:0.0}, sun intensity {day.sun.intensity:0.0}, " +
                    $"{AmountNow():0.###} per {RateNow():0.##} s" +
                    $"{(Faster ? " (Mesa permanent sun)" : "")}, level {FinalAscentWeatherApi.Level(Key)}.");
            }
        }
    }

    /// <summary>
    /// Roar volume factor in [0, 1]; at RoarFade 4 it takes four seconds to go from silent to full.
    /// </summary>
    private float _roarLevel;
    private const float RoarFade = 4f;
    private UnityEngine.AudioSource[] _roar;

    private static bool Roaring()
    {
        // No roar while the weather is off, or while FinalAscentPerma reports the sun key.
        if (!Weather || FinalAscentPerma.Is(Key))
        {
            return false;
        }
        // On Mesa the roar plays only when FinalAscentWeatherApi.Owns the key. Elsewhere it plays
        // unless the key is muted.
        return FinalAscentPlace.Current() != Place.Mesa
            || FinalAscentWeatherApi.Owns(Key)
            ? !FinalAscentWeatherApi.Muted(Key) : false;
    }

    private void Roar()
    {
        _roarLevel = Mathf.MoveTowards(
            _roarLevel, Roaring() ? 1f : 0f, Time.deltaTime / RoarFade);
        // Sources are built by Hum only while the level is above zero. If no clip loads, Hum
        // returns false and the attempt repeats next frame.
        if (_roar == null && (_roarLevel <= 0f || !Hum()))
        {
            return;
        }
        // Slots for clips that failed to load stay null and are skipped.
        for (var i = 0; i < _roar.Length; i++)
        {
            if (_roar[i] != null)
            {
                _roar[i].volume = RoarLayers[i].Gain * _roarLevel;
            }
        }
        // Once fully faded, the child objects are destroyed and the array cleared, so the next
        // rise rebuilds them.
        if (_roarLevel <= 0f)
        {
            foreach (var layer in _roar)
            {
                if (layer != null)
                {
                    Destroy(layer.gameObject);
                }
            }
            _roar = null;
        }
    }

    /// <summary>
    /// Per layer: clip name, pitch, gain, and low-pass and high-pass cutoffs in Hz. A cutoff of 0
    /// adds no filter, as in the second layer.
    /// </summary>
    private static readonly Layer[] RoarLayers =
    {
        new("Au_RumbleLoop", 0.5f, 0.305f, lowPass: 250f, highPass: 50f),
        new("Au_Ambience_Cavern", 2f, 0.256f, 0f, 0f),
    };

    private struct Layer
    {
        internal readonly string Clip;
        internal readonly float Pitch, Gain, LowPass, HighPass;

        internal Layer(
            string clip, float pitch, float gain, float lowPass, float highPass)
        {
            Clip = clip;
            Pitch = pitch;
            Gain = gain;
            LowPass = lowPass;
            HighPass = highPass;
        }
    }

    private bool Hum()
    {
        // All clips are looked up first, so nothing is created when none of them can be found.
        var clips = new AudioClip[RoarLayers.Length];
        var any = false;
        for (var i = 0; i < RoarLayers.Length; i++)
        {
            clips[i] = FinalAscentLarder.Sound(RoarLayers[i].Clip);
            any |= clips[i] != null;
        }

        if (!any)
        {
            return false;
        }

        // One slot per layer keeps indices aligned with RoarLayers for the volume loop in Roar.
        _roar = new AudioSource[RoarLayers.Length];
        for (var i = 0; i < RoarLayers.Length; i++)
        {
            if (clips[i] == null)
            {
                continue;
            }
            var slot = new GameObject("Roar " + RoarLayers[i].Clip);
            slot.transform.SetParent(transform, false);
            var source = slot.AddComponent<AudioSource>();
            if (RoarLayers[i].LowPass > 0f)
            {
                slot.AddComponent<AudioLowPassFilter>().cutoffFrequency
                    = RoarLayers[i].LowPass;
            }
            if (RoarLayers[i].HighPass > 0f)
            {
                slot.AddComponent<AudioHighPassFilter>().cutoffFrequency
                    = RoarLayers[i].HighPass;
            }
            source.clip = clips[i];
            source.loop = true;
            source.pitch = RoarLayers[i].Pitch;
            // Non-spatial and starting silent; Roar sets the real volume right after Hum returns.
            source.spatialBlend = 0f;
            source.volume = 0f;
            source.outputAudioMixerGroup = FinalAscentLarder.Bus();
            source.Play();
            _roar[i] = source;
        }
        return true;
    }
}
