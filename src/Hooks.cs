using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent;

// -- You cannot carry this around, and nothing else takes it either. --

[HarmonyPatch(typeof(CharacterCarrying), nameof(CharacterCarrying.StartCarry))]
internal static class FinalAscentBallNoCarry
{
    private static bool Prefix(CharacterCarrying __instance)
    {
        return !FinalAscentBallRules.Ball(__instance);
    }
}

// A ball does not get the carry prompt either, so no greyed-out prompt is left on screen.
[HarmonyPatch(typeof(CharacterInteractible), nameof(CharacterInteractible.IsPrimaryInteractible))]
internal static class FinalAscentBallNoCarryPrompt
{
    private static void Postfix(CharacterInteractible __instance, Character interactor, ref bool __result)
    {
        Character held = __instance.character;
        // Only the carry prompt is hidden: the target is not cannibalizable, is not already
        // carried by the interactor, and the interactor is a ball.
        if (__result && held != null && !held.refs.customization.isCannibalizable
            && held.data.carrier != interactor && FinalAscentBallRules.Ball(interactor))
            __result = false;
    }
}

// Sticky items do not stick to a ball.
[HarmonyPatch(typeof(StickyItemComponent), nameof(StickyItemComponent.StickToCharacterLocal))]
internal static class FinalAscentBallNoStick
{
    private static bool Prefix(Character character)
    {
        return !FinalAscentBallRules.Ball(character);
    }
}

// Passing out as a ball: an overfull ball is killed, otherwise the pass-out value drains away
// instead of knocking the character out. Petrification is left to the game.
[HarmonyPatch(typeof(Character), "HandleLife")]
internal static class FinalAscentBallLife
{
    private static bool Prefix(Character __instance)
    {
        if (!__instance.IsLocal || !FinalAscentBallRules.Ball(__instance)
            || !__instance.refs.afflictions.shouldPassOut) return true;
        // An overfull ball dies; a petrifying one is left to the game; otherwise the pass-out
        // value falls by one per five seconds, so a full value drains in five seconds.
        if (FinalAscentBallRules.Overfull(__instance))
            FinalAscentBallRules.Kill(__instance);
        else if (__instance.data.shouldPetrify)
            return true;
        else
            __instance.data.passOutValue = Mathf.MoveTowards(__instance.data.passOutValue, 0f,
                Time.deltaTime / 5f);
        // Skipping HandleLife keeps the game from knocking the character out while it is a ball.
        return false;
    }
}

// A dying character leaves its ball first, before any other prefix runs.
[HarmonyPatch(typeof(Character), nameof(Character.RPCA_Die))]
internal static class FinalAscentBallDeath
{
    /// <summary>
    /// Running first means every later prefix on RPCA_Die sees a character already out of its ball.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix(Character __instance)
    {
        FinalAscentBallBody held = FinalAscentBallBody.Rolled(__instance);
        if (held != null) held.Exit(true, true, false);
    }
}

// -- The stamina is no limit at all. --

// A ball gains no stamina except through the mod's own calls.
[HarmonyPatch(typeof(Character), nameof(Character.AddStamina))]
internal static class FinalAscentBallStaminaAdd
{
    private static bool Prefix(Character __instance)
    {
        // Own is set around the mod's own calls, so only those can raise a ball's stamina.
        return FinalAscentBallRules.Own || !FinalAscentBallRules.Ball(__instance);
    }
}

// A ball spends no stamina, except through the mod's own calls and while gliding.
[HarmonyPatch(typeof(Character), nameof(Character.UseStamina))]
internal static class FinalAscentBallStaminaUse
{
    private static bool Prefix(Character __instance, ref bool __result)
    {
        // Outside those cases a ball's UseStamina reports false, meaning no stamina was spent.
        if (FinalAscentBallRules.Own || FinalAscentBallRules.Gliding
            || !FinalAscentBallRules.Ball(__instance)) return true;
        __result = false;
        return false;
    }
}

// -- Network sync. --

// The local ball's position and velocity are sent in place of the body's, with no walking, sprinting
// or climbing.
[HarmonyPatch(typeof(CharacterSyncer), nameof(CharacterSyncer.GetDataToWrite))]
internal static class FinalAscentBallSync
{
    private static void Postfix(CharacterSyncer __instance, ref CharacterSyncData __result)
    {
        FinalAscentBallBody ball = FinalAscentBallBody.Local;
        if (ball == null || ball.Who == null
            || ball.Who.gameObject != __instance.gameObject) return;
        // The ball's center stands in for the hip so remote clients place the ball, not the idle
        // body.
        __result.hipLocation = ball.Middle;
        __result.averageVelocity = ball.Velocity;
        __result.movementInput = Vector2.zero;
        __result.isSprinting = false;
        __result.isClimbing = false;
        __result.ropeClimbing = false;
    }
}

// A remote ball is told what its owner sent.
[HarmonyPatch(typeof(CharacterSyncer), nameof(CharacterSyncer.OnDataReceived))]
internal static class FinalAscentBallHeard
{
    private static void Postfix(CharacterSyncer __instance, CharacterSyncData data)
    {
        // AnyRolling is a cheap early exit that avoids a GetComponent on every received packet
        // when nobody is rolling.
        if (!FinalAscentBallBody.AnyRolling) return;
        FinalAscentBallBody held = __instance.GetComponent<FinalAscentBallBody>();
        if (held != null) held.Heard(data.hipLocation, data.averageVelocity, data.isGrounded);
    }
}

// The ground checks are corrected for the ball after the game has run its own.
[HarmonyPatch(typeof(CharacterMovement), nameof(CharacterMovement.EvaluateGroundChecks))]
internal static class FinalAscentBallGrounded
{
    private static void Postfix(CharacterMovement __instance)
    {
        FinalAscentBallBody.Ground(__instance);
    }
}

// -- Sounds. --

// Landing at speed makes a big thump. For a ball the landing sound is not run; its tracked height
// follows along and the stored fall speed is cleared.
[HarmonyPatch(typeof(LandImpactAudio), "Update")]
internal static class FinalAscentBallNoLandThud
{
    private static readonly AccessTools.FieldRef<LandImpactAudio, Character> Who =
        AccessTools.FieldRefAccess<LandImpactAudio, Character>("character");
    private static readonly AccessTools.FieldRef<LandImpactAudio, float> LastY =
        AccessTools.FieldRefAccess<LandImpactAudio, float>("prevY");
    private static readonly AccessTools.FieldRef<LandImpactAudio, float> Drop =
        AccessTools.FieldRefAccess<LandImpactAudio, float>("storeYVel");
    /// <summary>
    /// All three private fields must exist; otherwise the patch is skipped rather than reading
    /// fields that are not there.
    /// </summary>
    private static bool Prepare()
    {
        return AccessTools.Field(typeof(LandImpactAudio), "character") != null
            && AccessTools.Field(typeof(LandImpactAudio), "prevY") != null
            && AccessTools.Field(typeof(LandImpactAudio), "storeYVel") != null;
    }
    private static bool Prefix(LandImpactAudio __instance)
    {
        if (!FinalAscentBallBody.AnyRolling || !FinalAscentBallBody.IsBall(Who(__instance))) return true;
        // Keeping prevY current and the stored fall speed at zero means no built-up fall plays a
        // thump once the player stops being a ball.
        LastY(__instance) = __instance.transform.position.y;
        Drop(__instance) = 0f;
        return false;
    }
}

// No footsteps for a ball.
[HarmonyPatch(typeof(FootStepPlayer), "Update")]
internal static class FinalAscentBallNoSteps
{
    private static readonly AccessTools.FieldRef<FootStepPlayer, Character> Who =
        AccessTools.FieldRefAccess<FootStepPlayer, Character>("character");
    private static bool Prepare()
    {
        return AccessTools.Field(typeof(FootStepPlayer), "character") != null;
    }
    private static bool Prefix(FootStepPlayer __instance)
    {
        return !FinalAscentBallBody.AnyRolling || !FinalAscentBallBody.IsBall(Who(__instance));
    }
}

// A thrown item briefly ignores the thrower's ball hull, so it does not strike it on release.
[HarmonyPatch(typeof(Item), nameof(Item.RPC_SetThrownData))]
internal static class FinalAscentBallThrowFree
{
    private static void Postfix(Item __instance, int characterID)
    {
        if (GameUtils.instance == null || __instance == null || __instance.colliders == null) return;
        PhotonView view = PhotonNetwork.GetPhotonView(characterID);
        FinalAscentBallBody held = view != null ? FinalAscentBallBody.Of(view.GetComponent<Character>()) : null;
        Collider hull = held != null ? held.Hull : null;
        // The thrown item and the ball hull ignore each other for half a second.
        if (hull != null)
            GameUtils.instance.IgnoreCollisions(new[] { hull }, __instance.colliders, 0.5f);
    }
}

// A ball's rig positions are not interpolated by the game.
[HarmonyPatch(typeof(CharacterSyncer), nameof(CharacterSyncer.InterpolateRigPositions))]
internal static class FinalAscentBallNoInterpolate
{
    private static bool Prefix(CharacterSyncer __instance)
    {
        // The syncer's interpolation would move the rig over the ball's own placement.
        return !FinalAscentBallRules.Ball(__instance);
    }
}
