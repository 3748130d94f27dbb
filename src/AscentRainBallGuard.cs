using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// A rain ball never sticks to a player immune to the rain or spared by
    /// the rest pause: the prefix returning false skips the engine method.
    /// </summary>
    [HarmonyPatch(typeof(CactusBall), nameof(CactusBall.StickToCharacterLocal))]
    internal static class FinalAscentRainBallGuard
    {
        static bool Prefix(CactusBall __instance, Character character)
        {
            // True lets the engine method run. It is blocked only for a rain ball meeting a player
            // who is immune or spared; null arguments and ordinary cactus balls pass.
            return character == null || __instance == null
                || (!FinalAscentWeatherApi.Immune(character, "cactusrain")
                    && !FinalAscentRestPause.Spares(character))
                || __instance.GetComponentInParent<FinalAscentRainBall>() == null;
        }
    }

    /// <summary>
    /// A rain ball that has stuck to the local player scores its deed for
    /// the rain.
    /// </summary>
    [HarmonyPatch(typeof(CactusBall), nameof(CactusBall.StickToCharacterLocal))]
    internal static class FinalAscentRainBallHit
    {
        static void Postfix(CactusBall __instance, Character character)
        {
            // The deed counts only if the ball really ended up stuck, since the guard prefix may
            // have skipped the engine method.
            if (character != null && character.IsLocal && __instance != null
                && __instance.stuckToCharacter == character
                && __instance.GetComponentInParent<FinalAscentRainBall>() != null)
                FinalAscentWeatherApi.Deed("cactusrain", 237, 1f);
        }
    }

    /// <summary>
    /// A rain ball on the ground that touches the local player sticks to the
    /// touched body part, unless the run setting turns this off, the ball is
    /// already stuck, the player is a skeleton or invincible, or the player
    /// threw it within the last half second.
    /// </summary>
    [HarmonyPatch(typeof(CactusBall), nameof(CactusBall.OnCollide))]
    internal static class FinalAscentRainBallThorns
    {
        const RunSettings.SETTINGTYPE HurtSetting = (RunSettings.SETTINGTYPE)2200;
        /// <summary>
        /// Looked up once. Without Stick or Stuck the postfix does nothing; the invincible and
        /// throw checks are skipped when their fields are missing.
        /// </summary>
        static readonly System.Reflection.MethodInfo Stick = HarmonyLib.AccessTools.Method(
            typeof(StickyItemComponent), "StickToCharacterLocal");
        static readonly System.Reflection.FieldInfo Stuck = HarmonyLib.AccessTools.Field(
            typeof(StickyItemComponent), "stuck");
        static readonly System.Reflection.FieldInfo Invincible = HarmonyLib.AccessTools.Field(
            typeof(CharacterData), "isInvincible");
        static readonly System.Reflection.FieldInfo ThrownBy = HarmonyLib.AccessTools.Field(
            typeof(Item), "lastThrownCharacter");
        static readonly System.Reflection.FieldInfo ThrownAt = HarmonyLib.AccessTools.Field(
            typeof(Item), "lastThrownTime");

        static void Postfix(CactusBall __instance, Character character, Bodypart bodypart)
        {
            if (Stick == null || Stuck == null || __instance == null || character == null
                || bodypart == null || character.data == null || !character.IsLocal)
                return;
            // Any nonzero value of this run setting turns the sticking off.
            if (RunSettings.GetValue(HurtSetting, false) != 0)
                return;
            if (!FinalAscentWeatherApi.Owns("cactusrain")
                || __instance.GetComponentInParent<FinalAscentRainBall>() == null)
                return; // rain balls only
            var item = __instance.item;
            if (item == null || item.itemState != ItemState.Ground || (bool)Stuck.GetValue(__instance)
                || character.data.isSkeleton
                || (Invincible != null && (bool)Invincible.GetValue(character.data)))
                return; // a held or stuck ball never sticks
            // Half a second of grace after the local player threw the ball.
            if (ThrownBy != null && ThrownAt != null
                && ThrownBy.GetValue(item) as Character == character
                && Time.time - (float)ThrownAt.GetValue(item) < 0.5f)
                return; // an own fresh throw never sticks
            // The ball sticks at its offset from the touched body part.
            Stick.Invoke(__instance, new object[]
                {
                    character, bodypart,
                    __instance.transform.position - bodypart.transform.position,
                });
        }
    }

    /// <summary>
    /// Cactus balls spawned with the rain's badge "FA_CactusRain" get the
    /// rain-ball component when they start.
    /// </summary>
    [HarmonyPatch(typeof(CactusBall), nameof(CactusBall.Start))]
    internal static class FinalAscentRainBallMark
    {
        static void Postfix(CactusBall __instance)
        {
            Photon.Pun.PhotonView view = __instance != null
                ? __instance.GetComponentInParent<Photon.Pun.PhotonView>() : null;
            object[] data = view != null ? view.InstantiationData : null;
            // Only the first instantiation datum is checked, and only objects with a CactusBall
            // reach here. The component is never added twice.
            if (data != null && data.Length != 0 && object.Equals(data[0], "FA_CactusRain")
                && view.GetComponent<FinalAscentRainBall>() == null)
                // the shrink / land / fall-marker component
                view.gameObject.AddComponent<FinalAscentRainBall>();
        }
    }
}
