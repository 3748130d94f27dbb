using System;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

// ApplyExtraDrag is the drag every character is slowed by; when it ignores the ragdoll, the local
// ball is damped by the same amount per step.
[HarmonyPatch(typeof(CharacterMovement), nameof(CharacterMovement.ApplyExtraDrag))]
internal static class FinalAscentBallDrag
{
    private static void Prefix(CharacterMovement __instance, float extraDrag, bool ignoreRagdoll)
    {
        // Only the local player's own ball is damped here; a remote ball follows what its owner
        // sends instead.
        FinalAscentBallBody ball = FinalAscentBallBody.Local;
        // Calls that include the ragdoll are skipped, so drag that already acts on the body's
        // parts does not also brake the ball.
        if (ignoreRagdoll && ball != null && ball.Who != null && ball.Who.refs.movement == __instance)
            ball.Damp(Mathf.Clamp01(FinalAscentBallRules.PerStep(extraDrag)));
    }
}

// The ordinary umbrellas: less sink and less drift, without the glider's forward pull.
[HarmonyPatch(typeof(CharacterMovement), nameof(CharacterMovement.ApplyParasolDrag))]
internal static class FinalAscentBallParasol
{
    private static void Prefix(CharacterMovement __instance, float extraDrag, float extraXZDrag)
    {
        // The false flag and zero forward force keep the ball from being pulled ahead like a
        // glider.
        FinalAscentBallBody ball = FinalAscentBallBody.Local;
        if (ball != null && ball.Who != null && ball.Who.refs.movement == __instance)
            ball.Chute(FinalAscentBallRules.PerStep(extraDrag), extraXZDrag, 0f, false);
    }
}

// The glider: same drag, plus the pull forward it normally gives.
[HarmonyPatch(typeof(CharacterMovement), nameof(CharacterMovement.ApplyGlider))]
internal static class FinalAscentBallGlider
{
    private static void Prefix(CharacterMovement __instance, float extraDrag, float extraXZDrag,
        float soarForwardForce)
    {
        // Both drag values go through the same conversion as for the umbrella, so the glider
        // differs only by its forward force.
        FinalAscentBallBody ball = FinalAscentBallBody.Local;
        if (ball != null && ball.Who != null && ball.Who.refs.movement == __instance)
            ball.Chute(FinalAscentBallRules.PerStep(extraDrag), extraXZDrag, soarForwardForce, true);
    }
}

// While the holder clings to a ball, the glider is kept shut: no sprint block and no glide sound.
// Otherwise the glide is flagged for the duration of FixedUpdate so its stamina use passes.
[HarmonyPatch(typeof(Glider), "FixedUpdate")]
internal static class FinalAscentBallGliderCost
{
    // Read with `ref`, so the openness can be closed in place. Null when the field is missing.
    private static readonly AccessTools.FieldRef<Glider, bool> Open = OpenField();

    // A game build without the openness field still gets the rest of the patch.
    private static AccessTools.FieldRef<Glider, bool> OpenField()
    {
        try { return AccessTools.FieldRefAccess<Glider, bool>("_gliding"); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Returning false skips the game's FixedUpdate, so neither the glide nor its stamina cost runs
    /// for a holder clinging to a ball.
    /// </summary>
    private static bool Prefix(Glider __instance)
    {
        Item item = __instance.item;
        if (item != null && FinalAscentBallBody.Clings(item.holderCharacter))
        {
            if (Open != null) Open(__instance) = false;   // `if`, not `?.`, so the value stays byref.
            item.blocksSprint = false;
            if (__instance.sfxLoop != null) __instance.sfxLoop.SetActive(false);
            return false;
        }
        // The flag lets UseStamina charge a ball while the glider updates; the finalizer clears it
        // again.
        FinalAscentBallRules.Gliding = true;
        return true;
    }

    /// <summary>
    /// A finalizer runs even when FixedUpdate throws, so Gliding is never left set past this call.
    /// </summary>
    private static Exception Finalizer(Exception __exception)
    {
        FinalAscentBallRules.Gliding = false;
        return __exception;
    }
}

// The jellyfish sting launches whoever it targets. The ball gets the same impulse, divided by its
// own mass like every other launch.
[HarmonyPatch(typeof(SlipperyJellyfish), nameof(SlipperyJellyfish.Trigger))]
internal static class FinalAscentBallJelly
{
    private static void Postfix(int targetID)
    {
        FinalAscentBallBody ball = FinalAscentBallBody.Local;
        if (ball == null || ball.Who == null || ball.Who.refs.view == null
            || ball.Who.refs.view.ViewID != targetID) return;
        // Dividing by Heft gives a heavier ball the smaller velocity change, as with any other
        // impulse.
        ball.Shove(FinalAscentSlipSync.SlipImpulse(ball.Who.data.lookDirection_Flat) / ball.Heft, false);
    }
}

// The wind is flagged for exactly the duration of the one call that would blow on a character.
[HarmonyPatch(typeof(WindChillZone), nameof(WindChillZone.AddWindForceToCharacter))]
internal static class FinalAscentBallGust
{
    /// <summary>
    /// The flag is cleared in the finalizer even on an exception, so it holds only for this one
    /// call.
    /// </summary>
    private static void Prefix() { FinalAscentBallRules.Gust = true; }
    private static Exception Finalizer(Exception __exception)
    {
        FinalAscentBallRules.Gust = false;
        return __exception;
    }
}
