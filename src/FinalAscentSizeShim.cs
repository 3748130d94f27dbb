using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// Scorpions only notice a Mini close by, and lose one that gets a little further off.
/// </summary>
[HarmonyPatch(typeof(Mob), "TargetValid")]
internal static class FinalAscentMiniUnseen
{
    internal const float Notice = 3f;
    internal const float Lose = 4.5f;

    static void Postfix(Mob __instance, Character target, ref bool __result)
    {
        // The original verdict is kept unless a scorpion is looking at a Mini it wasn't forced
        // onto.
        if (!__result || __instance is not Scorpion || !FinalAscentSize.Mini(target)
            || target == __instance.forcedCharacterTarget) return;
        // The current target keeps the wider 4.5 so the scorpion doesn't flicker between keeping
        // and dropping a Mini at about 3.
        if (Vector3.Distance(__instance.transform.position, target.Center) > (Target(__instance) == target ? Lose : Notice))
            __result = false;
    }

    internal static readonly AccessTools.FieldRef<Mob, Character> Target =
        AccessTools.FieldRefAccess<Mob, Character>("_targetChar");
}

/// <summary>
/// A scorpion chasing a Mini that got out of range drops it and may look for a target again right away.
/// </summary>
[HarmonyPatch(typeof(Mob), "Targeting")]
internal static class FinalAscentMiniShaken
{
    static void Prefix(Mob __instance)
    {
        // Without the targetChar setter, the drop can't be made through the game's own path.
        if (__instance is not Scorpion || SetTarget == null) return;
        var target = FinalAscentMiniUnseen.Target(__instance);
        // A scorpion in the middle of an attack keeps its target until the attack ends.
        if (target == null || !FinalAscentSize.Mini(target) || target == __instance.forcedCharacterTarget
            || Attacking(__instance)
            || Vector3.Distance(__instance.transform.position, target.Center) <= FinalAscentMiniUnseen.Lose) return;
        SetTarget.Invoke(__instance, new object[] { null });
        // Backdating both timers to -100 clears their cooldowns, so the next Targeting pass may
        // pick at once.
        Checked(__instance) = -100f;
        Switched(__instance) = -100f;
    }

    static readonly AccessTools.FieldRef<Mob, bool> Attacking = AccessTools.FieldRefAccess<Mob, bool>("attacking");
    static readonly AccessTools.FieldRef<Mob, float> Checked = AccessTools.FieldRefAccess<Mob, float>("_timeLastCheckedForTarget");
    static readonly AccessTools.FieldRef<Mob, float> Switched = AccessTools.FieldRefAccess<Mob, float>("_timeLastSwitchedTarget");
    static readonly MethodInfo SetTarget = AccessTools.PropertySetter(typeof(Mob), "targetChar");
}

/// <summary>
/// Scales a bounce shroom's push on a Mini so that, with its lighter gravity and drag, it rises as high as a
/// full-size character would. The push factor is found by bisection on a simulated rise and cached.
/// </summary>
[HarmonyPatch]
internal static class FinalAscentMiniBounce
{
    private const string Tag = "[FinalAscent]";
    private const float Higher = 1f;
    private static MethodInfo _routine;
    private static FieldInfo _who;
    private static FieldInfo _owner;

    static bool Prepare()
    {
        if (_routine != null) return true;
        foreach (var nested in typeof(CollisionModifier).GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public))
        {
            foreach (var method in nested.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic
                | BindingFlags.Public | BindingFlags.Static))
            {
                var parameters = method.GetParameters();
                // The routine's compiled nested type is found by name fragment and by its single
                // Vector3 parameter.
                if (method.Name.Contains("BounceRoutine") && parameters.Length == 1 && parameters[0].ParameterType == typeof(Vector3))
                {
                    _routine = method;
                    _who = nested.GetField("character", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    // The owner field may be absent; Prefix then falls back to a push of 7000.
                    _owner = nested.GetField("<>4__this", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                }
            }
        }
        if (_routine == null || _who == null)
        {
            Plugin.Log.LogWarning($"{Tag} Mini: bounce shroom push not found - Minis bounce normally.");
            return false;
        }
        return true;
    }

    static MethodBase TargetMethod() => _routine;

    static void Prefix(object __instance, ref Vector3 kb)
    {
        var who = _who.GetValue(__instance) as Character;
        // The Mini check comes first, so who is not null when refs is read.
        if (!FinalAscentSize.Mini(who) || who.refs.movement == null) return;
        var owner = _owner != null ? _owner.GetValue(__instance) as CollisionModifier : null;
        // Only the vertical part of the push sets the height that has to be matched.
        var push = kb.y * (owner != null ? owner.knockback : 7000f);
        var shrunk = FinalAscentSizeBody.Shrunk(who);
        // A fully shrunk body has 6% of normal gravity and 40% of the drag loss.
        var fall = Mathf.Lerp(1f, 0.06f, shrunk);
        var air = Mathf.Lerp(1f, 0.4f, shrunk);
        // Scaling the whole vector keeps the bounce's direction.
        kb *= Boost(who.refs.movement, push, fall, air);
    }

    // cached by rounded push, gravity and drag scale
    private static float Boost(CharacterMovement m, float push, float fall, float air)
    {
        // The key buckets push in 20-unit steps and fall and air in 0.02 steps. For example, push
        // 7000, fall 0.06, air 0.4 gives key 350 * 10000 + 3 * 100 + 20.
        var key = Mathf.RoundToInt(push / 20f) * 10000 + Mathf.RoundToInt(fall * 50f) * 100 + Mathf.RoundToInt(air * 50f);
        if (_known.TryGetValue(key, out var boost)) return boost;
        boost = Solve(m, push, fall, air);
        _known[key] = boost;
        return boost;
    }

    private static float Solve(CharacterMovement m, float push, float fall, float air)
    {
        var target = Rise(m, push, 1f, 1f);
        // A push that doesn't lift a full-size body leaves the factor at 1.
        if (target <= 0.01f) return 1f;
        var low = 0.1f;
        var high = 20f;
        // Thirty halvings of 0.1..20 resolve the factor far below a float's precision. A factor
        // above 20 clamps at 20.
        for (var i = 0; i < 30; i++)
        {
            var mid = (low + high) * 0.5f;
            if (Rise(m, push * mid, fall, air) < target * Higher) low = mid;
            else high = mid;
        }
        return (low + high) * 0.5f;
    }

    // the peak height of a simulated bounce: the push fades over its first second, gravity follows the jump curve
    private static float Rise(CharacterMovement m, float push, float fall, float air)
    {
        // keep is the velocity kept per step. air scales how much drag takes away, so less air
        // means less loss.
        var keep = 1f - (1f - m.drag) * air;
        var dt = Time.fixedDeltaTime;
        var velocity = 0f;
        var height = 0f;
        var peak = 0f;
        var airtime = 0f;
        // The loop is capped at 4000 steps in case the velocity never turns down.
        for (var i = 0; i < 4000; i++)
        {
            var t = i * dt;
            var pushing = t < 1f;
            // While the push lasts, airtime is held at 0.5 or below, so the gravity curve doesn't
            // advance yet.
            if (pushing) airtime = Mathf.Min(airtime, 0.5f);
            var curve = m.jumpGravityCurve != null ? m.jumpGravityCurve.Evaluate(airtime * m.gravityCurveSpeed) : 1f;
            var force = Mathf.Lerp(0f, m.maxGravity, curve) * fall;
            if (pushing) force += push * (1f - t) * dt;
            velocity = velocity * keep + force * dt;
            height += velocity * dt;
            peak = Mathf.Max(peak, height);
            airtime += dt;
            // The loop stops at the apex once the push is over; the rise is all that counts.
            if (!pushing && velocity <= 0f) break;
        }
        return peak;
    }

    private static readonly Dictionary<int, float> _known = new();
}

/// <summary>
/// Footsteps sized with their character: small ones quieter and higher, large ones louder, deeper and heard further.
/// </summary>
internal static class FinalAscentMiniSteps
{
    internal const float Quiet = 0.4f;
    internal const float Higher = 1.5f;
    internal const float Loud = 1.6f;
    internal const float Lower = 0.6f;

    // the size factor of the character whose step is playing, 1 when none
    internal static float Scope;

    /// <summary>The character's size factor when it lies outside 0.8-1.2, else 1.</summary>
    internal static float Of(Character who)
    {
        if (who is null || !FinalAscentSizeBody.Any) return 1f;
        var factor = FinalAscentSizeBody.FactorOf(who);
        // The deadband of 0.8 to 1.2 leaves near-normal sizes with the default sounds.
        return factor is < 0.8f or > 1.2f ? factor : 1f;
    }

    /// <summary>
    /// ENSURES: a copy of the settings pitched lower with twice the range, cached per source asset
    /// </summary>
    internal static SFX_Settings Deep(SFX_Settings s)
    {
        if (s is null) return null;
        // Copies are cached per settings asset, so each sound allocates only once. Assets are
        // never evicted.
        if (!_low.TryGetValue(s, out var low))
        {
            low = new SFX_Settings
            {
                volume = s.volume, volume_Variation = s.volume_Variation,
                pitch = s.pitch * Lower, pitch_Variation = s.pitch_Variation,
                spatialBlend = s.spatialBlend, dopplerLevel = s.dopplerLevel,
                range = s.range * 2f,
                cooldown = s.cooldown, maxInstances_NOT_IMPLEMENTED = s.maxInstances_NOT_IMPLEMENTED,
            };
            _low[s] = low;
        }
        return low;
    }

    /// <summary>
    /// ENSURES: a copy of the settings pitched higher, everything else untouched, cached per source asset
    /// </summary>
    internal static SFX_Settings High(SFX_Settings s)
    {
        if (s is null) return null;
        if (!_high.TryGetValue(s, out var high))
        {
            high = new SFX_Settings
            {
                volume = s.volume, volume_Variation = s.volume_Variation,
                pitch = s.pitch * Higher, pitch_Variation = s.pitch_Variation,
                spatialBlend = s.spatialBlend, dopplerLevel = s.dopplerLevel,
                range = s.range,
                cooldown = s.cooldown, maxInstances_NOT_IMPLEMENTED = s.maxInstances_NOT_IMPLEMENTED,
            };
            _high[s] = high;
        }
        return high;
    }

    private static readonly Dictionary<SFX_Settings, SFX_Settings> _high = new();
    private static readonly Dictionary<SFX_Settings, SFX_Settings> _low = new();
}

/// <summary>
/// Sets the step scope for the character whose footstep plays, for the duration of the step.
/// </summary>
[HarmonyPatch(typeof(FootStepPlayer), "PlayStep")]
internal static class FinalAscentMiniStepScope
{
    static readonly AccessTools.FieldRef<FootStepPlayer, Character> Who =
        AccessTools.FieldRefAccess<FootStepPlayer, Character>("character");

    static void Prefix(FootStepPlayer __instance)
    {
        var who = Who(__instance);
        // Scope must be reset in Postfix. Otherwise later unrelated sounds would keep the size.
        FinalAscentMiniSteps.Scope = FinalAscentMiniSteps.Of(who);
        if (FinalAscentMiniSteps.Scope > 1f)
            FinalAscentMegaRules.Step(who, __instance.transform.position);
    }

    static void Postfix()
    {
        FinalAscentMiniSteps.Scope = 1f;
    }
}

/// <summary>
/// Sets the step scope for one-shots under a character's footstep or landing audio; the owner is cached per emitter.
/// </summary>
[HarmonyPatch(typeof(SFX_PlayOneShot), "PlayOneShot")]
internal static class FinalAscentMiniGaitScope
{
    static readonly Dictionary<int, Character> _owner = new();
    internal static void Forget() => _owner.Clear();

    static void Prefix(SFX_PlayOneShot __instance)
    {
        if (!FinalAscentSizeBody.Any) return;
        var id = __instance.GetInstanceID();
        // Emitters with no step or landing owner cache null, which maps to 1 and leaves them
        // unchanged.
        if (!_owner.TryGetValue(id, out var who))
        {
            who = __instance.GetComponentInParent<FootStepPlayer>(true) != null
                  || __instance.GetComponentInParent<LandImpactAudio>(true) != null
                ? __instance.GetComponentInParent<Character>(true)
                : null;
            _owner[id] = who;
        }
        FinalAscentMiniSteps.Scope = FinalAscentMiniSteps.Of(who);
    }

    static void Postfix() => FinalAscentMiniSteps.Scope = 1f;
}

/// <summary>
/// Swaps in the sized settings and volume for sounds played inside a step scope.
/// </summary>
[HarmonyPatch(typeof(SFX_Player), "PlaySFX")]
internal static class FinalAscentMiniStepSound
{
    static void Prefix(SFX_Instance SFX, ref SFX_Settings overrideSettings, ref float volumeMultiplier)
    {
        // A missing instance or a normal size passes the sound through untouched.
        if (SFX == null || Mathf.Approximately(FinalAscentMiniSteps.Scope, 1f)) return;
        if (FinalAscentMiniSteps.Scope < 1f)
        {
            volumeMultiplier *= FinalAscentMiniSteps.Quiet;
            // When the caller gave no override, the sound's own settings are the base.
            overrideSettings = FinalAscentMiniSteps.High(overrideSettings ?? SFX.settings);
        }
        else
        {
            volumeMultiplier *= FinalAscentMiniSteps.Loud;
            overrideSettings = FinalAscentMiniSteps.Deep(overrideSettings ?? SFX.settings);
        }
    }
}
