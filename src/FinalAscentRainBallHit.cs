/*
 * Three Harmony patches on CactusBall make rain balls behave differently from ordinary ones. The
 * Start postfix attaches FinalAscentRainBall to balls carrying the rain's badge. The other two
 * patches and the host's settling in FinalAscentCactusRain use that component to tell rain balls
 * apart. The OnCollide postfix sticks a grounded rain ball to the local player through reflected
 * game members. The StickToCharacterLocal postfix reports a deed whenever such a stick holds.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    // A rain ball that sticks to the local player counts one deed for the rain.
    [HarmonyPatch(typeof(CactusBall), nameof(CactusBall.StickToCharacterLocal))]
    internal static class FinalAscentRainBallHit
    {
        private static void Postfix(CactusBall __instance, Character character)
        {
            // Harmony runs postfixes even when a prefix such as FinalAscentRainBallGuard skips the
            // original. So the stuckToCharacter check is what confirms the stick actually took
            // hold before a deed is counted.
            if (character == null || !character.IsLocal || __instance == null
                || ((StickyItemComponent)__instance).stuckToCharacter != character
                || __instance.GetComponentInParent<FinalAscentRainBall>() == null)
            {
                return;
            }
            FinalAscentWeatherApi.Deed(FinalAscentCactusRain.Key, 237, 1f);
        }
    }

    [HarmonyPatch(typeof(CactusBall), nameof(CactusBall.OnCollide))]
    internal static class FinalAscentRainBallThorns
    {
        /// <summary>
        /// These members are looked up once by reflection and may be null. Stick and Stuck are
        /// required; a missing Invincible, ThrownBy or ThrownAt only turns off its own check.
        /// </summary>
        private static readonly MethodInfo Stick = AccessTools.Method(
            typeof(StickyItemComponent), "StickToCharacterLocal", null, null);
        private static readonly FieldInfo Stuck = AccessTools.Field(typeof(StickyItemComponent), "stuck");
        private static readonly FieldInfo Invincible = AccessTools.Field(
            typeof(CharacterData), "isInvincible");
        private static readonly FieldInfo ThrownBy = AccessTools.Field(typeof(Item), "lastThrownCharacter");
        private static readonly FieldInfo ThrownAt = AccessTools.Field(typeof(Item), "lastThrownTime");

        // A rain ball lying on the ground that touches the local player sticks to them,
        // unless the ball is already stuck, the player is a skeleton or invincible, or the
        // player threw this ball within the last half second.
        private static void Postfix(CactusBall __instance, Character character, Bodypart bodypart)
        {
            // Beyond the null checks, this runs only on the local player's client, when the map
            // segment setting reads 0, when the weather API says this client owns the rain, and
            // when the ball has the rain component.
            if (Stick == null || Stuck == null || __instance == null || character == null
                || bodypart == null || character.data == null
                || !character.IsLocal
                || RunSettings.GetValue(RunSettings.SETTINGTYPE.Peak_MapSegment, false) != 0
                || !FinalAscentWeatherApi.Owns(FinalAscentCactusRain.Key)
                || __instance.GetComponentInParent<FinalAscentRainBall>() == null)
            {
                return;
            }
            Item item = __instance.item;
            if (item == null || item.itemState != ItemState.Ground
                || (bool)Stuck.GetValue(__instance) || character.data.isSkeleton
                || Invincible != null && (bool)Invincible.GetValue(character.data))
            {
                return;
            }
            // For example, a ball this player threw at 10.0 s that touches them at 10.3 s is
            // skipped, since 0.3 is under 0.5. At 10.6 s it sticks.
            bool recentThrow = ThrownBy != null && ThrownAt != null
                && ThrownBy.GetValue(item) as Character == character
                && Time.time - (float)ThrownAt.GetValue(item) < 0.5f;
            if (recentThrow)
            {
                return;
            }
            // The third argument is the ball's offset from the touched body part's position.
            Stick.Invoke(__instance, new object[]
                { character, bodypart, __instance.transform.position - bodypart.transform.position });
        }
    }

    // Every client: a CactusBall whose instantiation data carries the rain's badge gets
    // the rain ball component.
    [HarmonyPatch(typeof(CactusBall), nameof(CactusBall.Start))]
    internal static class FinalAscentRainBallMark
    {
        private static void Postfix(CactusBall __instance)
        {
            PhotonView view = __instance != null
                ? ((Component)__instance).GetComponentInParent<PhotonView>() : null;
            // Drop passes a one-element array holding the badge. Balls created without
            // instantiation data fail the null check and stay plain balls. The component check
            // keeps a ball from getting a second component.
            object[] data = view != null ? view.InstantiationData as object[] : null;
            if (data == null || data.Length == 0
                || !object.Equals(data[0], FinalAscentCactusRain.Badge)
                || ((Component)view).GetComponent<FinalAscentRainBall>() != null)
            {
                return;
            }
            ((Component)view).gameObject.AddComponent<FinalAscentRainBall>();
        }
    }
}
