namespace TrueFinalAscent;

using System.Collections;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

// Poison Fog: a purple sky and cloud that rise with the season, and a
// drift of poison every few seconds while the player stands in it,
// faster while they crouch and again while they look down.
[HarmonyLib.HarmonyPatch(typeof(DayNightManager), "UpdateCycle")]
internal static class FinalAscentPoisonSky
{
    // Seconds to rise into the season and to break back into day.
    private const float FadeSeconds = 4f;

    // How dim the poison sky reads against the day's own brightness.
    private const float Gloom = 0.68f;

    // Purple overcast colours.
    private static readonly Color SkyHigh = new Color(0.13f, 0.05f, 0.19f, 1f);
    private static readonly Color SkyMid = new Color(0.23f, 0.09f, 0.31f, 1f);
    private static readonly Color SkyLow = new Color(0.34f, 0.13f, 0.42f, 1f);
    private static readonly Color Glow = new Color(0.86f, 0.58f, 0.98f, 1f);

    private static readonly int TopKey = Shader.PropertyToID("SkyTopColor");
    private static readonly int MidKey = Shader.PropertyToID("SkyMidColor");
    private static readonly int LowKey = Shader.PropertyToID("SkyBottomColor");
    internal static bool Wanted;

    // How much of the season is up: the one fraction the sky, the fog
    // and the cloud all follow, so they climb and break together.
    internal static float Lift;
    private static float Daylight = 1f;

    // Keeps the fog up while the bombs scatter (Settle).
    internal static bool Holding;
    /// <summary>
    /// Drift only starts once Lift reaches 1, a full FadeSeconds after the rise.
    /// </summary>
    internal static bool Full { get => Lift >= 1f; }

    private static float Lum(Color c) => c.r * 0.299f + c.g * 0.587f + c.b * 0.114f;

    // Every channel times the shade, alpha untouched.
    private static Color Dim(Color c, float by) => new Color(c.r * by, c.g * by, c.b * by, c.a);

    // Before the day is updated: move the lift toward its target.
    private static void Prefix()
    {
        // Holding keeps the target at 1 after Wanted drops, so the fog stays up through Settle.
        // The lift changes by deltaTime/4 per frame, 4 seconds end to end.
        bool wanted = Wanted || Holding;
        Lift = Mathf.MoveTowards(Lift, wanted ? 1f : 0f, Time.deltaTime / FadeSeconds);
    }

    // After the day is updated: blend the purple sky, dimmed to the
    // day's brightness, over the colours the cycle settled.
    private static void Postfix(DayNightManager __instance)
    {
        // At zero lift the cycle's colours and sun and moon stay untouched.
        if (Lift <= 0f)
        {
            return;
        }

        Color reading = Shader.GetGlobalColor(LowKey);
        float daylight = Lum(SkyLow);
        // The cycle's own bottom colour is measured against the poison low colour (luminance about
        // 0.226) and capped at 1. A reading of 0.113 gives 0.5 × 0.68 = 0.34, and a brighter day
        // stops at 0.68.
        Daylight = (daylight > 0.0001f ? Mathf.Clamp01(Lum(reading) / daylight) : 1f) * Gloom;
        Shader.SetGlobalColor(TopKey, Color.Lerp(Shader.GetGlobalColor(TopKey), Dim(SkyHigh, Daylight), Lift));
        Shader.SetGlobalColor(MidKey, Color.Lerp(Shader.GetGlobalColor(MidKey), Dim(SkyMid, Daylight), Lift));
        // Reuses the reading taken above, the cycle's value before this blend.
        Shader.SetGlobalColor(LowKey, Color.Lerp(reading, Dim(SkyLow, Daylight), Lift));
        Color glow = Dim(Glow, Daylight);
        if (__instance.sun != null)
        {
            __instance.sun.color = Color.Lerp(__instance.sun.color, glow, Lift);
        }
        if (__instance.moon != null)
        {
            __instance.moon.color = Color.Lerp(__instance.moon.color, glow, Lift);
        }
    }
}

// Thickens the fog with the season's lift.
[HarmonyLib.HarmonyPatch(typeof(AmbienceManager), "Update")]
internal static class FinalAscentPoisonSight
{
    private const float Thick = 0.22f;
    private static readonly int FogKey = Shader.PropertyToID("MAXFOG");

    private static void Postfix()
    {
        float lift = FinalAscentPoisonSky.Lift;
        if (lift <= 0f)
        {
            return;
        }

        float fog = Shader.GetGlobalFloat(FogKey);
        // At lift 1 the fog limit is 22% of the ambience value. At lift 0.5 it is 61%.
        Shader.SetGlobalFloat(FogKey, Mathf.Lerp(fog, fog * Thick, lift));
    }
}

// The purple particle cloud.
internal static class FinalAscentPoisonVisual
{
    private static readonly FinalAscentCloudWork.Recipe How =
        new FinalAscentCloudWork.Recipe
        {
            Handle = "FA_PoisonCloud",
            Label = "Giftwerk",
            Around = 26f,
            FullRate = 430f,
            Lifetime = 5f,

            Smallest = 3f,
            Biggest = 10f,
            Seed = new Color(0.86f, 0.72f, 1f, 1f),
            Recolor = new Color(0.62f, 0.12f, 1f, 0.502f),
            Density = 0.75f,

            // The cloud follows the season's lift.
            Thickness = () => FinalAscentPoisonSky.Lift,
        };

    private static FinalAscentCloudWork _work;
    internal static void Install()
    {
        _work = FinalAscentCloudWork.Install(_work, How);
    }
}

// The poison drift itself, and the bombs that scatter when the fog ends.
internal sealed class FinalAscentPoisonFog : MonoBehaviour
{
    private const string Tag = "[FinalAscent]";

    // Poison per drift and the seconds between drifts per difficulty.
    private const float Step = 0.025f;
    private const float EveryNormal = 2.5f;
    private const float EveryExtreme = 2f;
    private const float EveryImpossible = 1.25f;
    private const float EveryNightmare = 1f;

    // How much crouching and looking down shorten the interval.
    private const float Crouch = 0.5f;
    private const float LookDown = 0.25f;
    internal const string Key = "poison";

    // In relaxed mode the drift stops once poison reaches this level.
    private const float RelaxedCap = 0.4f;

    // Look direction height at or below which the player looks down.
    private const float Downward = -0.35f;

    // Seconds the fog holds after the bombs scatter.
    private const float Linger = 2f;

    private static FinalAscentPoisonFog _instance;

    // Whether the fog is up, and the scene it rose in.
    private static bool _up;
    private static int _upScene = -1;
    private float _clock;
    private float _beat;
    private bool _told;

    // Seconds between drifts, shorter while crouching and while looking down.
    private static float Every(bool crouched, bool lookingDown)
    {
        float every = FinalAscentWeatherApi.F(Key, "every",
            FinalAscentWeatherApi.Nightmare(Key) ? EveryNightmare :
            FinalAscentWeatherApi.Impossible(Key) ? EveryImpossible :
            FinalAscentWeatherApi.Extreme(Key) ? EveryExtreme : EveryNormal);
        // The two shares add to at most 0.75; their sum must stay below 1, or the division below
        // meets zero or flips sign.
        float damp = (crouched ? Crouch : 0f) + (lookingDown ? LookDown : 0f);
        return every / (1f - damp);
    }

    // Poison per drift.
    private static float StepNow => FinalAscentWeatherApi.F(Key, "amount", Step);

    // The season's one on/off. On: the helper is created, bombs get
    // watched and the fog rises. Off: the bombs scatter while the fog
    // holds, then it breaks.
    internal static void Run(bool on)
    {
        if (on && _instance == null)
        {
            GameObject go = new GameObject("FA_PoisonFog");
            // The helper outlives scene loads and is made only once.
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<FinalAscentPoisonFog>();
            FinalAscentPoisonVisual.Install();
            FinalAscentShroomBombs.Watch();
        }
        // Runs before the instance check, so sprouts hear every on and off, even with no helper.
        FinalAscentPoisonSprouts.Run(on);
        if (_instance == null)
        {
            return;
        }
        if (on)
        {
            // While sprouting, an on keeps the fog down.
            if (FinalAscentPoisonSprouts.Sprouting)
            {
                Quiet();
            }
            else
                Rise();
            return;
        }
        if (!_up)
        {
            return;
        }
        // Cleared before the scene check, so a second off does nothing.
        _up = false;
        // Bombs scatter only in play and in the same scene the fog rose in. Otherwise the fog just
        // breaks.
        if (!FinalAscentPlace.InPlay() ||
            SceneManager.GetActiveScene().handle != _upScene)
        {
            Plugin.Log.LogInfo($"{Tag} Poison Fog disperses outside the scene it rose in - nothing grows.");
            return;
        }
        // Set before the coroutine starts, so the lift cannot start falling before the bombs
        // scatter.
        FinalAscentPoisonSky.Holding = true;
        _instance.StartCoroutine(_instance.Settle());
    }

    // On: the fog rises in the current scene and the drift restarts.
    internal static void Rise()
    {
        if (_instance == null) return;

        FinalAscentPoisonSky.Wanted = true;
        _up = true;
        _upScene = SceneManager.GetActiveScene().handle;
        // A fresh rise starts the beat from zero, so the first drift comes one full interval after
        // full lift.
        _instance._clock = 0f;
        _instance._beat = 0f;
        // Lets the first drift of each rise log its rates again.
        _instance._told = false;
        FinalAscentPoisonSky.Holding = false;

        string act =
            $"{Tag} Poison Fog level {FinalAscentWeatherApi.Level(Key)}: " +
            $"poison {StepNow * 100f:0.#} every {Every(false, false):0.##} s " +
            $"(crouched and looking down {Every(true, true):0.##} s), " +
            $"{FinalAscentShroomBombs.ManyNow()} bomb shrooms grow on dispersal.";
        Plugin.Log.LogInfo(act);
    }

    // Off: the fog breaks and the drift falls quiet.
    internal static void Quiet()
    {
        FinalAscentPoisonSky.Wanted = false;
        FinalAscentPoisonSky.Holding = false;
        _up = false;
    }

    // One drift for the given character, when the fog is fully up and
    // the character is alive and not spared. True when it drifted the body.
    internal static bool Breath(Character me)
    {
        // Same gates as the local beat, plus the spared check, for any character.
        if (_instance == null || !FinalAscentPoisonSky.Wanted ||
            !FinalAscentPoisonSky.Full || me == null || me.data == null || me.refs == null || me.refs.afflictions == null || me.data.dead ||
            FinalAscentWeatherApi.Spares(me, Key))
        {
            return false;
        }
        return _instance.Sip(me);
    }

    // The local player's beat.
    private void Update()
    {
        if (!FinalAscentPoisonSky.Wanted || !FinalAscentPoisonSky.Full)
        {
            return;
        }
        Character me = Character.localCharacter;
        if (me == null || me.data == null || me.refs == null || me.refs.afflictions == null || me.data.dead)
        {
            return;
        }
        _clock += Time.deltaTime;
        // The remainder is kept so bombs are watched once per second. This ticks only while the
        // fog is full and the local player is alive.
        if (_clock >= 1f)
        {
            _clock -= 1f;

            // Once a second, keep watching the bombs.
            FinalAscentShroomBombs.Watch();
        }

        // Checked after the bomb watch, so bombs are still watched while the player is spared.
        if (FinalAscentWeatherApi.Spares(me, Key))
        {
            return;
        }

        // The beat gathers fractions of the current interval, so a change in crouch or gaze
        // mid-interval carries over. Keeping the overshoot after a drift holds the pace steady.
        _beat += Time.deltaTime / Every(Crouched(me), LookingDown(me));
        if (_beat < 1f)
        {
            return;
        }
        _beat -= 1f;
        Sip(me);
    }

    // One drift's worth of poison.
    private bool Sip(Character me)
    {
        // Relaxed: the drift no longer takes the player past the cap.
        if (FinalAscentWeatherApi.Relaxed(Key) &&
            me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison) >= RelaxedCap)
        {
            return false;
        }
        FinalAscentWeatherApi.AddStatus(Key, me.refs.afflictions,
            CharacterAfflictions.STATUSTYPE.Poison, StepNow);
        if (!_told)
        {
            _told = true;
            string how =
                $"{Tag} Poison Fog: {StepNow * 100f:0.#} " +
                $"poison every {Every(false, false):0.##} s, " +
                $"crouched and looking down every {Every(true, true):0.##} s.";
            Plugin.Log.LogInfo(how);
        }
        return true;
    }

    internal static bool Crouched(Character who) =>
        who != null && who.data != null && who.data.isCrouching;

    internal static bool LookingDown(Character who) =>
        who != null && who.data != null && who.data.lookDirection.y <= Downward;

    private System.Collections.IEnumerator Settle()
    {
        // The fog holds while the bombs scatter, then lingers (Linger).
        FinalAscentShroomBombs.Scatter();
        yield return new WaitForSeconds(Linger);
        FinalAscentPoisonSky.Holding = false;
    }
}
