using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace TrueFinalAscent;

// ===========================================================================
//  Sleeping Fog (sleepfog): while the fog is wanted, its puffs make you
//  drowsy at a set rhythm. A lit lantern nearby spares you and wears the
//  drowsiness off; Flash Freeze turns the puffs into cold; Coma Fog doses
//  its own way and adds a dose per stretch sprinted.
// ===========================================================================
internal sealed class FinalAscentSleepFog : MonoBehaviour
{
    private const string Tag = "[FinalAscent]";
    /// <summary>
    /// Default rhythm; RateNow picks the tier and lets "every" override it.
    /// </summary>
    private const float Rate = 3.0f;         // s between puffs (every: n)
    private const float RateExtreme = 2.0f;
    private const float RateImpossible = 1.5f;
    private const float Amount = 0.025f;     // drowsiness fraction per puff (amount: n)
    internal const string Key = "sleepfog";

    private const float Warmup = 2.0f;
    private float _since;
    private const float Volume = 0.55f;      // the ambience at full fog
    private float _counter;
    private AudioSource _voice;
    private bool _told;   // one log line about what happened

    /// <summary>Flash Freeze cold banked from puffs until it is worth inflicting.</summary>
    private float _frostOwed;
    private bool _frostTold;

    private static FinalAscentSleepFog _instance;
    private float _sprint;   // time sprinted toward Coma Fog's next extra dose

    internal static void Run(bool on)
    {
        FinalAscentFogWorms.Run(on);
        // One instance for the whole session: it survives scene loads and its installs run only
        // once.
        if (on && _instance == null)
        {
            GameObject go = new GameObject("FA_SleepFog");
            Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<FinalAscentSleepFog>();
            FinalAscentGloomBand.Install();
            FinalAscentFogVoices.Install();
        }
        if (on)
            FinalAscentComaFog.Ensure();
        if (_instance == null)
            return;
        // Counters reset on every call, on or off, so a new run starts with a fresh warmup and
        // another info line.
        _instance._counter = 0f;
        _instance._since = 0f;
        _instance._sprint = 0f;
        _instance._told = false;
        if (on)
            Plugin.Log.LogInfo($"{Tag} Sleeping Fog level {FinalAscentWeatherApi.Level(Key)}: drowsiness " +
                               $"{FinalAscentWeatherApi.F(Key, "amount", Amount) * 100:0.#} every " +
                               $"{RateNow():0.#} s, " +
                               (FinalAscentComaFog.On && !FinalAscentComaFog.PermaWorms
                                   ? $"Coma Fog: no Early Worms, one more dose per {FinalAscentComaFog.SprintEvery:0.#} s sprinting."
                                   : $"one Early Worm per player every {FinalAscentFogWorms.EveryNow():0} s."));
    }

    /// <summary>level:every:n overrides the rhythm. Nightmare with Coma Fog
    /// doses every 1.25 s.</summary>
    private static float RateNow()
    {
        // Precedence: Nightmare with Coma Fog, then Impossible, then Extreme, then the base 3 s; a
        // configured "every" beats them all.
        float dflt = FinalAscentComaFog.On && FinalAscentFierce.NightmareOf(Key) ? 1.25f
            : FinalAscentWeatherApi.Impossible(Key) ? RateImpossible
            : FinalAscentWeatherApi.Extreme(Key) ? RateExtreme
            : Rate;
        return FinalAscentWeatherApi.F(Key, "every", dflt);
    }
    private static float AmountNow() => FinalAscentWeatherApi.F(Key, "amount", Amount);

    private void Update()
    {
        float lift = FinalAscentSleepFogSky.Lift;
        Sing(lift);   // ambient drone while the fog is thick
        // Leaving the fog resets warmup, timer and sprint, so the next fog starts at zero.
        if (!FinalAscentSleepFogSky.Wanted)
        {
            _since = 0f;
            _counter = 0f;
            _sprint = 0f;
            return;
        }
        _since += Time.deltaTime;
        // No dose until the fog has been wanted for 2 s in a row.
        if (_since < Warmup)
            return;
        Character me = Character.localCharacter;
        if (me == null || me.data == null || me.data.dead || me.refs == null || me.refs.afflictions == null)
            return;
        if (FinalAscentWeatherApi.Spares(me, Key))
            return;
        // Soothe and Sip both use this result.
        bool guarded = ByLantern(me.Center);   // once a frame, both jobs share it
        if (guarded)
            Soothe(me);
        if (me.data.isSprinting && FinalAscentComaFog.On)
        {
            // Coma Fog: one dose more per stretch sprinted.
            _sprint += Time.deltaTime;
            if (_sprint >= FinalAscentComaFog.SprintEvery)
            {
                // The surplus carries over: with SprintEvery 4, reaching 4.02 keeps 0.02 toward
                // the next dose.
                _sprint -= FinalAscentComaFog.SprintEvery;
                Sip(me, guarded);
            }
        }
        _counter += Time.deltaTime;
        // A puff fires on the first frame past the rate; resetting to 0 drops the overshoot, so
        // each gap runs up to one frame longer than the rate.
        if (_counter <= RateNow())
            return;
        _counter = 0f;
        Sip(me, guarded);
    }

    /// <summary>One puff from outside, under the same conditions as Update -
    /// false when none was given.</summary>
    internal static bool Breath(Character me)
    {
        FinalAscentSleepFog fog = _instance;
        if (fog == null || !FinalAscentSleepFogSky.Wanted || fog._since < Warmup
            || me == null || me.data == null || me.data.dead || me.refs == null || me.refs.afflictions == null
            || FinalAscentWeatherApi.Spares(me, Key))
            return false;
        return fog.Sip(me, ByLantern(me.Center));
    }

    /// <summary>One dosed puff - shared by Update's timer, the sprint doses
    /// and Breath: the lantern guard, the Gloom band, the safe zones, the
    /// Flash Freeze branch, the one info line.</summary>
    private bool Sip(Character me, bool guarded)
    {
        // Under a lantern Sip gives nothing, and Breath reports false.
        if (guarded)
            return false;   // (Soothe keeps watch)
        // The checks run in this order: real Gloom, then safe zones, then Flash Freeze, then the
        // drowsy dose.
        if (FinalAscentGloomBand.Drowning)
        {
            Tell("hands over to the real Gloom - its cold applies");
            return false;
        }
        if (Peak.GloomSafeZone.CharacterProtectedFromStatus(me, out var guard, out float distance))
        {
            Tell($"keeps away from '{(guard != null ? guard.name : "light")}' " +
                 $"({distance:0.#}m) - no drowsiness");
            return false;
        }
        // Flash Freeze gives cold instead of drowsiness.
        if (FinalAscentShockFrost.Effective)
        {
            // A spared character banks nothing; otherwise small puffs add up in _frostOwed until
            // Bank hands out a dose.
            float dose = FinalAscentShockFrost.Spared(me) ? 0f
                : FinalAscentShockFrost.Bank(ref _frostOwed, AmountNow() * FinalAscentShockFrost.Tier.GloomFactor);
            if (dose > 0f)
                FinalAscentWeatherApi.Inflict("shockfrost", me.refs.afflictions,
                    CharacterAfflictions.STATUSTYPE.Cold, dose);
            if (!_frostTold)
            {
                _frostTold = true;
                Plugin.Log.LogInfo($"{Tag} Sleeping Fog gives Flash Freeze cold instead: " +
                                   $"{AmountNow() * FinalAscentShockFrost.Tier.GloomFactor * 100:0.##} every {RateNow():0.#}s.");
            }
            return true;
        }
        // The banked cold is dropped only when Flash Freeze is off entirely.
        if (!FinalAscentShockFrost.On)
            _frostOwed = 0f;
        // The finally block lowers FromAir even when the dose throws, so the counter cannot stay
        // raised.
        FinalAscentOxygen.FromAir++;
        try
        {
            if (FinalAscentComaFog.On)
            {
                FinalAscentComaFog.Dose(me, AmountNow());
            }
            else
            {
                FinalAscentWeatherApi.AddStatus(Key, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Drowsy, AmountNow());
            }
        }
        finally { FinalAscentOxygen.FromAir--; }
        Tell($"makes drowsy: {AmountNow() * 100:0.#} every {RateNow():0.#}s");
        return true;
    }

    // --------------------------- lantern ------------------------------

    /// <summary>Within a lit lantern's reach the drowsiness wears off, a little
    /// each second.</summary>
    private void Soothe(Character me)
    {
        // At most one tick per second: 0.025 per tick clears 0.1 drowsiness in 4 s within reach.
        if (Time.time < _healAt)
            return;
        _healAt = Time.time + 1f;
        if (me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy) > 0f)
            me.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Drowsy, LanternHeal, false, false);
    }
    private const float LanternHeal = 0.025f;   // what a lantern undoes per tick
    private const float LanternReachFallback = 6f;   // when no faerie lantern can be read
    private float _healAt;

    /// <summary>The ambience clips tried first, in order.</summary>
    private static readonly string[] Wishes = new[] { "Au_Ambience_Cavern", "Au_Ambience_Night", "Au_Ambience_WindLow" };

    /// <summary>True when a lit safe zone that carries a Lantern is within the
    /// lantern's reach.</summary>
    private static bool ByLantern(Vector3 at)
    {
        float reach = LanternReach();
        var all = Peak.GloomSafeZone.ALL_GLOOM_SAFE_ZONES;
        for (int i = 0; i < all.Count; i++)
        {
            var zone = all[i];
            // The distance test runs before GetComponent, so far-off zones skip the component
            // lookup.
            if (zone != null && zone.isLit && Vector3.Distance(zone.transform.position, at) <= reach && zone.GetComponent<Lantern>() != null)
                return true;
        }
        return false;
    }

    private static float _lanternReach = -1f;

    /// <summary>The faerie lantern's reach, read once off its StatusField (or its
    /// safe zone's protection radius) in the item database.</summary>
    private static float LanternReach()
    {
        if (_lanternReach > 0f)
            return _lanternReach;
        ItemDatabase db = SingletonAsset<ItemDatabase>.Instance;
        // Without a database the fallback is returned but not cached, so the next call tries
        // again.
        if (db == null || db.itemLookup == null)
            return LanternReachFallback;
        // Once the database is read, the result is cached even if no faerie lantern is found.
        _lanternReach = LanternReachFallback;
        foreach (KeyValuePair<ushort, Item> pair in db.itemLookup)
        {
            Item item = pair.Value;
            if (item == null || FinalAscentNames.Plain(item.gameObject.name) != "Lantern_Faerie")
                continue;
            StatusField field = item.GetComponentInChildren<StatusField>(true);
            Peak.GloomSafeZone zone = item.GetComponentInChildren<Peak.GloomSafeZone>(true);
            float reach = field != null ? field.radius : zone != null ? zone.statusProtectionRadius : 0f;
            // Reaches of 0.5 or less are ignored and the fallback stays.
            if (reach > 0.5f)
                _lanternReach = reach;
            // Only the first faerie lantern in the database is read.
            break;
        }
        return _lanternReach;
    }

    private void Sing(float thick)
    {
        if (_voice == null)
        {
            // Nothing is borrowed or loaded until some fog is seen.
            if (thick <= 0f)
                return;   // no fog seen yet - nothing borrowed, nothing loaded
            AudioClip clip = Borrow(out bool own);
            if (clip == null)
                return;
            _voice = gameObject.AddComponent<AudioSource>();
            _voice.clip = clip;
            _voice.loop = true;
            _voice.spatialBlend = 0f;            // 2D: not bound to where this object happens to stand
            _voice.volume = 0f;                  // faded in below
            _voice.outputAudioMixerGroup = FinalAscentLarder.Bus();
            _voice.pitch = own ? 1f : 0.8f;      // a borrowed bed is pitched down
            _voice.Play();
        }
        // The volume follows Lift: at Lift 0.5 it is 0.275.
        _voice.volume = Volume * thick;
        // At zero Lift the source is removed entirely.
        if (thick <= 0f && _voice.isPlaying)
        {
            _voice.Stop();
            Object.Destroy(_voice);
            _voice = null;   // found again with the next fog
        }
    }

    private static AudioClip _borrowed;
    private static bool _borrowedOwn;
    private static int _borrowedScene;   // _borrowed verified in this scene only

    private static AudioClip Borrow(out bool own)
    {
        int scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
        // A clip is reused only within the scene it was found in; a destroyed clip compares equal
        // to null under Unity, so a new search runs.
        if (_borrowed != null && _borrowedScene == scene)
        {
            own = _borrowedOwn;
            return _borrowed;
        }
        AudioClip found = Search(out own);
        _borrowed = found;
        _borrowedOwn = own;
        _borrowedScene = scene;
        return found;
    }

    private static AudioClip Search(out bool own)
    {
        own = true;
        // 1) A Gloom sound source in the scene. 2) The wished ambience clips.
        // 3) Failing those, any loaded Au_Ambience clip, pitched down. 4) Any
        // looping bed longer than 10 s in the scene, pitched down.
        foreach (AudioSource src in Resources.FindObjectsOfTypeAll<AudioSource>())
        {
            if (src == null || src.clip == null || !src.gameObject.scene.IsValid())
                continue;   // prefabs hold audio too - only scene sources count
            if (src.gameObject.name.IndexOf("Gloom", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Plugin.Log.LogInfo($"{Tag} Sleeping Fog: ambience '{src.clip.name}' from '{src.gameObject.name}' borrowed.");
                return src.clip;
            }
        }
        // Gathered once, then used both for the log line and for step 3.
        AudioClip[] loaded = Resources.FindObjectsOfTypeAll<AudioClip>();   // every loaded clip
        string heard = "";
        foreach (AudioClip clip in loaded)
            if (clip != null && clip.name.StartsWith("Au_Ambience", StringComparison.OrdinalIgnoreCase))
                heard += (heard.Length > 0 ? ", " : "") + clip.name;
        Plugin.Log.LogInfo($"{Tag} Sleeping Fog: loaded ambience clips - {(heard.Length > 0 ? heard : "none")}.");
        foreach (string want in Wishes)
        {
            AudioClip clip = FinalAscentLarder.Sound(want);
            if (clip != null)
            {
                Plugin.Log.LogInfo($"{Tag} Sleeping Fog: ambience '{clip.name}'.");
                own = true;   // already in pitch
                return clip;
            }
        }
        foreach (AudioClip clip in loaded)
            if (clip != null && clip.name.StartsWith("Au_Ambience", StringComparison.OrdinalIgnoreCase))
            {
                own = false;
                Plugin.Log.LogInfo($"{Tag} Sleeping Fog: preferred clip not loaded - '{clip.name}' used and pitched down.");
                return clip;
            }
        foreach (AudioSource src in Resources.FindObjectsOfTypeAll<AudioSource>())
        {
            if (src == null || !src.gameObject.scene.IsValid() || src.clip == null)
                continue;   // prefabs hold audio too - only scene sources count
            if (src.loop && src.clip.length > 10f)
            {
                own = false;
                Plugin.Log.LogInfo($"{Tag} Sleeping Fog: ambient bed '{src.clip.name}' from '{src.gameObject.name}' borrowed and pitched down.");
                return src.clip;
            }
        }
        Plugin.Log.LogWarning($"{Tag} Sleeping Fog: no ambience found at all - it stays silent.");
        return null;
    }

    private void Tell(string what)
    {
        // One info line per run; Run clears _told.
        if (_told)
            return;
        _told = true;
        Plugin.Log.LogInfo($"{Tag} Sleeping Fog {what}.");
    }
}

/// <summary>Visibility: the fog on the eyes too. After the game's
/// AmbienceManager has set the global MAXFOG, it is pulled toward a fraction
/// of itself as far as the fog has lifted in.</summary>
[HarmonyPatch(typeof(AmbienceManager), "Update")]
internal static class FinalAscentSleepFogSight
{
    private static readonly int MaxFog = Shader.PropertyToID("MAXFOG");
    private const float Thick = 0.045f;

    private static void Postfix()
    {
        float lift = FinalAscentSleepFogSky.Lift;
        // At zero Lift the game's value is left as it is.
        if (lift <= 0f)
            return;
        float fog = Shader.GetGlobalFloat(MaxFog);
        // Lift 0 keeps MAXFOG, Lift 1 gives 4.5% of it; a MAXFOG of 200 at Lift 0.5 becomes 104.5.
        Shader.SetGlobalFloat(MaxFog, Mathf.Lerp(fog, fog * Thick, lift));
    }
}

/// <summary>How far the fog has come in: each day-night cycle update moves
/// Lift toward 1 while the fog is wanted and toward 0 otherwise.</summary>
[HarmonyPatch(typeof(DayNightManager), "UpdateCycle")]
internal static class FinalAscentSleepFogSky
{
    private const float FadeSeconds = 5f;   // seconds for a full fade
    internal static bool Wanted;
    internal static float Lift;

    private static void Prefix()
    {
        // Full fade in 5 s, e.g. 0 to 0.5 in 2.5 s; Lift only moves while
        // DayNightManager.UpdateCycle runs.
        Lift = Mathf.MoveTowards(Lift, Wanted ? 1f : 0f, Time.deltaTime / FadeSeconds);
    }
}
