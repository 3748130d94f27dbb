using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

[HarmonyPatch(typeof(CharacterBalloons), "FixedUpdate")]
internal static class FinalAscentAntigravFall
{
    /// <summary>
    /// While the field pulls, the climber's balloon float multiplier is held
    /// at zero. A submerged body in the flood that does not sink keeps the game's value.
    /// </summary>
    private static void Postfix(CharacterBalloons __instance)
    {
        // The same 0.01 threshold the balloon patch uses for the field being on.
        if (FinalAscentAntigrav.Pull() <= 0.01f || __instance == null) return;
        Character me = __instance.GetComponent<Character>();
        if (me == null || me.refs == null || me.refs.movement == null) return;
        if (FinalAscentAntigrav.Submerged(me) && FinalAscentFlood.Covers(me.Center) && !FinalAscentSizeWater.Sinks(me)) return;
        me.refs.movement.balloonFloatMultiplier = 0f;
    }
}

/// <summary>
/// While the field pulls, the climber's tied balloons lose their lift: each
/// one's float force is turned downward and its anchor is held just below the
/// climber. The float force is put back as found when the field lets go.
/// </summary>
[HarmonyPatch(typeof(CharacterBalloons), "FixedUpdate")]
internal static class FinalAscentAntigravBalloons
{
    /// <summary>How far below the climber the held balloons' anchor is put
    /// while the field holds.</summary>
    private const float Below = 0.6f;

    private static readonly System.Collections.Generic.Dictionary<TiedBalloon, float> _was
        = new System.Collections.Generic.Dictionary<TiedBalloon, float>();
    private static AccessTools.FieldRef<CharacterBalloons, System.Collections.Generic.List<TiedBalloon>> _list;
    private static bool _looked;

    private static void Postfix(CharacterBalloons __instance)
    {
        // The reflective lookup is tried once; if the field is missing the patch stays inert from
        // then on.
        if (!_looked)
        {
            _looked = true;
            try { _list = AccessTools.FieldRefAccess<CharacterBalloons, System.Collections.Generic.List<TiedBalloon>>("tiedBalloons"); }
            catch (System.Exception) { _list = null; }
        }
        if (_list == null || __instance == null) return;
        var balloons = _list(__instance);
        if (balloons == null || balloons.Count == 0) return;
        bool on = FinalAscentAntigrav.Pull() > 0.01f;
        // With the field off the balloons are put back as found.
        Character me = on ? __instance.GetComponent<Character>() : null;
        Vector3 moor = (me != null)
            ? me.Center - Vector3.up * Below
            : Vector3.zero;
        for (int i = 0; i < balloons.Count; i++)
        {
            TiedBalloon b = balloons[i];
            if (b == null) continue;
            if (on)
            {
                // The first value seen is kept, so later frames never record the already negated
                // force as the original.
                if (!_was.ContainsKey(b)) _was[b] = b.floatForce;
                // The balloon is pulled down instead of lifting.
                b.floatForce = -Mathf.Abs(_was[b]);
                // Without the climber's position the force is still turned, but the anchor is left
                // where it is.
                if (me != null && b.anchor != null)
                    b.anchor.position = moor;
            }
            else if (_was.ContainsKey(b))
            {
                b.floatForce = _was[b];
                _was.Remove(b);
            }
        }
    }

    /// <summary>
    /// Puts every held balloon's float force back as found.
    /// </summary>
    internal static void Restore()
    {
        // Balloons destroyed while held are skipped, but every entry, live or not, is cleared.
        foreach (System.Collections.Generic.KeyValuePair<TiedBalloon, float> one in _was)
            if (one.Key != null) one.Key.floatForce = one.Value;
        _was.Clear();
    }
}

/// <summary>
/// While the field carries a climber, the part of the requested climb
/// position that points down the slope is damped, so the climber does not
/// slide down against the lift; going upward or aside is untouched.
/// </summary>
[HarmonyPatch(typeof(CharacterClimbing), "GetRequestedPostition")]
internal static class FinalAscentAntigravClimbDown
{
    /// <summary>The share of the downward heading that is kept - never none
    /// of it, which would stall the climb against a wall.</summary>
    private const float Brake = 1f / 3f;

    private static void Postfix(CharacterClimbing __instance, ref Vector3 __result)
    {
        if (!FinalAscentAntigrav.Lifting) return;
        Character host = __instance != null ? __instance.GetComponentInParent<Character>() : null;
        if (host == null || !FinalAscentAntigrav.Carries(host)) return;
        // The uphill direction along the wall surface; into is negative when the request points
        // downhill.
        Vector3 slope = Vector3.ProjectOnPlane(Vector3.up, host.data.climbNormal).normalized;
        float into = Vector3.Dot(__result - host.data.climbPos, slope);
        if (into >= 0f) return;
        // Removes two thirds of the downhill part: a request 0.9 downhill becomes 0.3.
        __result -= slope * (into * (1f - Brake));
    }
}

[HarmonyPatch(typeof(CharacterClimbing), "Climbing")]
internal static class FinalAscentAntigravClimbLetGo
{
    /// <summary>One notice per burst of hanging on an empty grip: the climb
    /// ends either way, only the announcement is quieted.</summary>
    private const float Again = 1.5f;
    private static float _quiet;

    private static void Postfix(CharacterClimbing __instance)
    {
        if (!FinalAscentAntigrav.Lifting) return;
        Character host = __instance != null ? __instance.GetComponentInParent<Character>() : null;
        if (host == null || !host.data.isClimbing || !FinalAscentAntigrav.Carries(host)) return;
        // Nothing left of the grip, and nothing in any reserve.
        if (host.infiniteStam || host.data.currentStamina >= 0.005f
            || host.data.extraStamina >= 0.001f) return;

        // The local climber's notice: the empty stamina bar's pulse, and the
        // X reticle for a moment.
        if (host == Character.localCharacter && Time.time >= _quiet)
        {
            _quiet = Time.time + Again;
            if (GUIManager.instance != null && GUIManager.instance.bar != null)
                GUIManager.instance.bar.OutOfStaminaPulse();
            FinalAscentAntigravCross.Flash();
        }
        // Runs for every carried climber, not only the local one.
        __instance.StopClimbing();
    }
}

/// <summary>
/// A carried climber off the ground cannot sprint. Grounded sprinting is
/// untouched.
/// </summary>
[HarmonyPatch(typeof(Character), "CheckSprint")]
internal static class FinalAscentAntigravSprint
{
    private static bool Prefix(Character __instance, ref bool __result)
    {
        // Grounded or uncarried characters fall through to the game's own sprint check.
        if (__instance == null || __instance.data.isGrounded) return true;
        if (!FinalAscentAntigrav.Carries(__instance)) return true;
        __result = false;
        return false;
    }
}

/// <summary>
/// For a moment after the field takes an empty grip away, the X reticle is
/// shown in place of whatever the game picked.
/// </summary>
[HarmonyPatch(typeof(GUIManager), "SetReticle")]
internal static class FinalAscentAntigravCross
{
    private const float Hold = 1.2f;
    private static float _until;

    internal static void Flash() => _until = Time.time + Hold;

    private static void Prefix(GUIManager __instance, ref GameObject activeReticle)
    {
        if (__instance != null && Time.time <= _until && __instance.reticleX != null)
            activeReticle = __instance.reticleX;
    }
}

/// <summary>
/// Stamina does not regenerate while the field is wanted, unless the weather
/// is harmless, the character is immune or spared by the rest pause.
/// </summary>
[HarmonyPatch(typeof(Character), "CanRegenStamina")]
internal static class FinalAscentAntigravWinded
{
    private static bool Prefix(Character __instance, ref bool __result)
    {
        if (!FinalAscentAntigrav.Wanted) return true;
        if (FinalAscentWeatherApi.Harmless("antigrav")
            || FinalAscentWeatherApi.Immune(__instance, "antigrav")
            || FinalAscentRestPause.Spares(__instance))
            return true;
        __result = false;
        return false;
    }
}

/// <summary>
/// A carried climber does not stand up while the field lifts.
/// </summary>
[HarmonyPatch(typeof(CharacterMovement), "Stand")]
internal static class FinalAscentAntigravStand
{
    private static bool Prefix(CharacterMovement __instance)
    {
        if (!FinalAscentAntigrav.Lifting) return true;
        // A null character is passed on to Carries as is.
        return !FinalAscentAntigrav.Carries(__instance != null ? __instance.GetComponent<Character>() : null);
    }
}

/// <summary>
/// Climbing spends stamina twice as fast while the field is full, unless the
/// weather is harmless, the character is immune or spared by the rest pause.
/// </summary>
[HarmonyPatch(typeof(Character), "UseStamina")]
internal static class FinalAscentAntigravGrip
{
    internal const float Toll = 2f;

    private static void Prefix(Character __instance, ref float usage)
    {
        // Only climbing use is doubled here; when the extreme setting also applies, a carried
        // climber's climbing use is doubled by each prefix, four times in all.
        if (!FinalAscentAntigrav.Full || __instance == null || __instance.data == null) return;
        if (!__instance.data.isClimbing) return;
        if (FinalAscentWeatherApi.Harmless("antigrav")
            || FinalAscentWeatherApi.Immune(__instance, "antigrav")
            || FinalAscentRestPause.Spares(__instance))
            return;
        usage *= Toll;
    }
}

/// <summary>
/// On the extreme setting every stamina use of a carried climber costs
/// double, unless the weather is harmless or the rest pause spares them.
/// </summary>
[HarmonyPatch(typeof(Character), "UseStamina")]
internal static class FinalAscentAntigravStrain
{
    internal const float Strain = 2f;

    private static void Prefix(Character __instance, ref float usage)
    {
        if (!FinalAscentAntigrav.Carries(__instance)) return;
        if (!FinalAscentWeatherApi.Extreme("antigrav")) return;
        if (FinalAscentWeatherApi.Harmless("antigrav")
            || FinalAscentRestPause.Spares(__instance))
            return;
        usage *= Strain;
    }
}

/// <summary>
/// Counts the fall-damage checks in progress, so the injury they add can be
/// told apart from any other. The finalizer keeps the count right even when
/// the check throws.
/// </summary>
[HarmonyPatch]
internal static class FinalAscentAntigravSoftLanding
{
    private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(CharacterMovement), "CheckFallDamage");
        yield return AccessTools.Method(typeof(CharacterClimbing), "CheckFallDamage");
    }

    /// <summary>Fall-damage checks in progress.</summary>
    internal static int Landing;

    /// <summary>
    /// A counter rather than a flag, so nested or overlapping checks keep it above zero until the
    /// last one ends.
    /// </summary>
    private static void Prefix() { Landing += 1; }
    /// <summary>
    /// Runs whether or not the check throws, and hands back the exception unchanged.
    /// </summary>
    private static System.Exception Finalizer(System.Exception __exception) { Landing -= 1; return __exception; }
}

[HarmonyPatch(typeof(CharacterAfflictions), "AddStatus")]
internal static class FinalAscentAntigravSoftFall
{
    private static void Prefix(CharacterAfflictions.STATUSTYPE statusType, ref float amount)
    {
        // Only the injury added by a fall-damage check.
        if (FinalAscentAntigravSoftLanding.Landing <= 0
            || statusType != CharacterAfflictions.STATUSTYPE.Injury)
            return;
        // Only within the soft window after the field: halved when relaxed,
        // raised by half on nightmare.
        if (Time.time >= FinalAscentAntigrav.SoftUntil) return;
        if (FinalAscentWeatherApi.Relaxed("antigrav")) amount *= 0.5f;
        else if (FinalAscentWeatherApi.Nightmare("antigrav")) amount *= 1.5f;
    }
}

/// <summary>
/// While the field lifts, the sky's top, middle and bottom colours and the
/// sun and moon light are drawn toward a dim green, by how much the field
/// lifts. The dimming follows the level's own sky brightness, but never
/// goes under a floor scaled by the lift.
/// </summary>
[HarmonyPatch(typeof(DayNightManager), "UpdateCycle")]
internal static class FinalAscentAntigravSky
{
    /// <summary>The dimming applied to the green sky.</summary>
    private const float Gloom = 0.85f;

    /// <summary>The green sky's top, middle and bottom colours, and the light
    /// of sun and moon.</summary>
    private static readonly Color SkyHigh = new Color(0.09f, 0.30f, 0.13f, 1f);
    private static readonly Color SkyMid = new Color(0.14f, 0.45f, 0.19f, 1f);
    private static readonly Color SkyLow = new Color(0.22f, 0.62f, 0.26f, 1f);
    private static readonly Color Glow = new Color(0.58f, 1f, 0.62f, 1f);

    /// <summary>The least the dimming may be, scaled by the lift.</summary>
    private const float NightLeast = 0.7f;

    private static float Lum(Color c) => c.r * 0.299f + c.g * 0.587f + c.b * 0.114f;
    private static Color Dim(Color c, float by) => new Color(c.r * by, c.g * by, c.b * by, c.a);

    private static readonly int TopKey = Shader.PropertyToID("SkyTopColor");
    private static readonly int MidKey = Shader.PropertyToID("SkyMidColor");
    private static readonly int LowKey = Shader.PropertyToID("SkyBottomColor");

    private static void Postfix(DayNightManager __instance)
    {
        float lift = FinalAscentAntigrav.Lift;
        if (lift <= 0f) return;
        // Read before any write, so the level's own bottom colour drives the brightness below.
        Color low = Shader.GetGlobalColor(LowKey);
        // Brightness is taken from the level's own sky against the green's,
        // then held within the gloom and the floor.
        float have = Lum(SkyLow);
        // Ratio of the level's bottom sky brightness to the green's, capped at 1; a zero green
        // would divide by zero, so full brightness is used.
        float want = have > 0.0001f ? Mathf.Clamp01(Lum(low) / have) : 1f;
        // With a full lift the floor is 0.7; a dark level at ratio 0.2 gives 0.17, so 0.7 is used.
        float darken = Mathf.Max(want * Gloom, NightLeast * lift);
        // Each colour blends from what the game set this frame, so lift 0 leaves the sky untouched
        // and lift 1 replaces it.
        Shader.SetGlobalColor(TopKey, Color.Lerp(Shader.GetGlobalColor(TopKey), Dim(SkyHigh, darken), lift));
        Shader.SetGlobalColor(MidKey, Color.Lerp(Shader.GetGlobalColor(MidKey), Dim(SkyMid, darken), lift));
        Shader.SetGlobalColor(LowKey, Color.Lerp(low, Dim(SkyLow, darken), lift));

        Color light = Dim(Glow, darken);
        if (__instance.sun != null) __instance.sun.color = Color.Lerp(__instance.sun.color, light, lift);
        if (__instance.moon != null) __instance.moon.color = Color.Lerp(__instance.moon.color, light, lift);
    }
}
