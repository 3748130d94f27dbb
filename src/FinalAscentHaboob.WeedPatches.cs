/*
 * Credits tumbleweed knockback, and the fall damage that follows it, to the sandstorm by running
 * the affected game methods inside a weather source scope tagged "x.sand". One prefix decides on
 * each tumbleweed collision whether it knocks a character. Another does the same on each fall
 * damage check, for both walking and climbing. A prefix opens the scope only when
 * FinalAscentHaboobWeeds says so, and the paired finalizer disposes it after the original method.
 * The scope passes from prefix to finalizer through Harmony's __state.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// A tumbleweed hit that knocks a character is credited to the sandstorm.
    /// </summary>
    [HarmonyPatch(typeof(TumbleWeed), "OnCollisionEnter")]
    [SuppressMessage("Performance", "CA1823:Unused field",
        Justification = "Private instance fields read via Harmony AccessTools.FieldRef")]
    internal static class FinalAscentHaboobWeedHit
    {
        private static readonly AccessTools.FieldRef<TumbleWeed, Rigidbody> Rig =
            AccessTools.FieldRefAccess<TumbleWeed, Rigidbody>("rig");

        private static readonly AccessTools.FieldRef<TumbleWeed, float> Scale =
            AccessTools.FieldRefAccess<TumbleWeed, float>("originalScale");

        private static readonly AccessTools.FieldRef<TumbleWeed, List<Character>> Ignored =
            AccessTools.FieldRefAccess<TumbleWeed, List<Character>>("ignored");

        /// <summary>
        /// Priority 800 is Harmony's First, so this prefix runs ahead of default-priority (400)
        /// prefixes on the same method.
        /// </summary>
        [HarmonyPriority(800)]
        private static void Prefix(TumbleWeed __instance, Collision collision, out FinalAscentWeatherApi.SourceScope __state)
        {
            // __state starts as default so the finalizer has a value to dispose when nothing
            // knocks; that default scope is disposed as well.
            __state = default;
            // The weed's private rigidbody, original scale and ignore list are read through the
            // field refs and passed with the collision, and Knocks' answer alone decides whether
            // the scope opens.
            if (__instance != null && FinalAscentHaboobWeeds.Knocks(
                __instance, collision, Rig(__instance), Scale(__instance), Ignored(__instance)))
            {
                __state = FinalAscentWeatherApi.From("x.sand");
            }
        }

        /// <summary>
        /// A Harmony finalizer runs after the original even when it throws, so an opened scope
        /// spans exactly this OnCollisionEnter call.
        /// </summary>
        private static void Finalizer(FinalAscentWeatherApi.SourceScope __state) => __state.Dispose();
    }

    /// <summary>
    /// Landing after being hit by a weed. Walking and climbing check fall damage in components of their own, so both are patched.
    /// </summary>
    [HarmonyPatch]
    [SuppressMessage("Performance", "CA1823:Unused field",
        Justification = "Private instance fields read via Harmony AccessTools.FieldRef")]
    internal static class FinalAscentHaboobWeedFall
    {
        private static readonly AccessTools.FieldRef<CharacterMovement, Character> Walker =
            AccessTools.FieldRefAccess<CharacterMovement, Character>("character");

        private static readonly AccessTools.FieldRef<CharacterClimbing, Character> Climber =
            AccessTools.FieldRefAccess<CharacterClimbing, Character>("character");

        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(CharacterMovement), "CheckFallDamage");
            // Both CheckFallDamage methods share the one prefix below, which tells them apart by
            // the instance's type.
            yield return AccessTools.Method(typeof(CharacterClimbing), "CheckFallDamage");
        }

        [HarmonyPriority(800)]
        private static void Prefix(object __instance, out FinalAscentWeatherApi.SourceScope __state)
        {
            __state = default;
            // Each component holds its character in a private field named "character"; an instance
            // of any other type leaves c null.
            Character c = __instance is CharacterMovement m ? Walker(m)
                : __instance is CharacterClimbing k ? Climber(k) : null;
            if (FinalAscentHaboobWeeds.Knocked(c))
            {
                __state = FinalAscentWeatherApi.From("x.sand");
            }
        }

        private static void Finalizer(FinalAscentWeatherApi.SourceScope __state) => __state.Dispose();
    }
}
