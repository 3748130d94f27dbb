/*
 * Harmony patches that, while FinalAscentSporeBloom.SelfZombie is set, restrict the local
 * character. Each input sample has its sprint, jump, secondary-use, drop and backpack flags
 * cleared before being handed to Steer. Jump and sprint checks report false unless Lunging is set,
 * and normal life handling is replaced by a slow pass-out decay. Equipping, item pickup, the
 * backpack wheel and climb reach are blocked or shortened, and positive status gains are refused
 * for characters IsZombie accepts. Mushroom zombies stop targeting such characters, while
 * DeathTick is forwarded from two hooks whenever the local character is fully passed out.
 */
namespace TrueFinalAscent;

using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

[HarmonyPatch(typeof(CharacterInput), nameof(CharacterInput.Sample))]
internal static class FinalAscentSporeBloomInput
{
    /// <summary>
    /// Priority.Last runs this postfix after other postfixes on Sample, so the cleared flags are
    /// what the rest of the frame sees.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(CharacterInput __instance)
    {
        Character character = Character.localCharacter;
        // Only the local character's own input object is altered; any other CharacterInput passes
        // through untouched.
        if (!FinalAscentSporeBloom.SelfZombie || character == null || character.input != __instance)
        {
            return;
        }

        // The secondary-use press is read before it is cleared, so Steer still receives it as the
        // talk flag.
        bool talk = __instance.useSecondaryWasPressed;
        __instance.sprintIsPressed = false;
        __instance.sprintWasPressed = false;
        __instance.sprintToggleIsPressed = false;
        __instance.sprintToggleWasPressed = false;
        __instance.jumpWasPressed = false;
        __instance.jumpIsPressed = false;
        __instance.useSecondaryWasPressed = false;
        __instance.useSecondaryIsPressed = false;
        __instance.useSecondaryWasReleased = false;
        __instance.dropWasPressed = false;
        __instance.dropIsPressed = false;
        __instance.dropWasReleased = false;
        __instance.selectBackpackWasPressed = false;
        FinalAscentSporeBloom.Steer(__instance, talk);
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.CheckJump))]
internal static class FinalAscentSporeBloomJump
{
    private static bool Prefix(Character __instance, ref bool __result)
    {
        // While Lunging is set the original check runs, so jumping and sprinting work again during
        // a lunge.
        if (!FinalAscentSporeBloom.SelfZombie || !__instance.IsLocal ||
            FinalAscentSporeBloom.Lunging)
        {
            return true;
        }

        // Returning false skips the original method, and __result false makes the caller treat the
        // check as failed.
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.CheckSprint))]
internal static class FinalAscentSporeBloomSprint
{
    private static bool Prefix(Character __instance, ref bool __result)
    {
        if (!FinalAscentSporeBloom.SelfZombie || !__instance.IsLocal ||
            FinalAscentSporeBloom.Lunging)
        {
            return true;
        }

        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.AddStatus))]
internal static class FinalAscentSporeBloomStatus
{
    private static bool Prefix(CharacterAfflictions __instance, float amount,
        ref bool __result)
    {
        // Only positive amounts are refused, and only on the owner's view; zero or negative
        // amounts still reach the original.
        if (amount <= 0f || !FinalAscentSporeBloom.IsZombie(__instance.character) ||
            !__instance.photonView.IsMine)
        {
            return true;
        }

        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.HandleLife))]
internal static class FinalAscentSporeBloomLife
{
    private static bool Prefix(Character __instance)
    {
        // When shouldPetrify is set the original life handling runs instead.
        if (!FinalAscentSporeBloom.SelfZombie || !__instance.IsLocal ||
            __instance.data.shouldPetrify)
        {
            return true;
        }

        // passOutValue falls toward 0 at one fifth per second, so a value of 1 reaches 0 after 5
        // seconds and never drops below 0.
        __instance.data.passOutValue = Mathf.MoveTowards(
            __instance.data.passOutValue, 0f, Time.deltaTime / 5f);
        return false;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.UpdateVariablesFixed))]
internal static class FinalAscentSporeBloomDeath
{
    private static void Postfix(Character __instance)
    {
        // There is no SelfZombie check here, so DeathTick runs on every fixed update while the
        // local character is fully passed out.
        if (__instance.IsLocal && __instance.data != null &&
            __instance.data.fullyPassedOut)
        {
            FinalAscentSporeBloom.DeathTick(__instance);
        }
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.HandlePassedOut))]
internal static class FinalAscentSporeBloomDeathCheck
{
    private static void Prefix(Character __instance)
    {
        if (__instance.IsLocal && __instance.data != null &&
            __instance.data.fullyPassedOut)
        {
            // DeathTick is reached from both this prefix and the fixed-update postfix, and here it
            // runs before HandlePassedOut's own body.
            FinalAscentSporeBloom.DeathTick(__instance);
        }
    }
}

[HarmonyPatch(typeof(CharacterItems), "EquipSlot")]
internal static class FinalAscentSporeBloomEquip
{
    private static bool Prefix(Character ___character, Optionable<byte> slotID)
    {
        // An empty slot ID always passes, so only selecting an actual slot is blocked.
        return !slotID.IsSome || !FinalAscentSporeBloom.SelfZombie ||
            ___character == null || !___character.IsLocal;
    }
}

[HarmonyPatch(typeof(Item), nameof(Item.IsInteractible))]
internal static class FinalAscentSporeBloomItemPrompt
{
    private static void Postfix(Character interactor, ref bool __result)
    {
        // Only a true result is turned false, hiding the interaction prompt for the local zombie.
        if (__result && FinalAscentSporeBloom.SelfZombie && interactor != null &&
            interactor.IsLocal)
        {
            __result = false;
        }
    }
}

[HarmonyPatch(typeof(Item), nameof(Item.Interact))]
internal static class FinalAscentSporeBloomItemTake
{
    private static bool Prefix(Character interactor)
    {
        // Skipping Interact stops the local zombie from taking items even if the prompt check is
        // bypassed.
        return !FinalAscentSporeBloom.SelfZombie || interactor == null ||
            !interactor.IsLocal;
    }
}

[HarmonyPatch(typeof(GUIManager), nameof(GUIManager.OpenBackpackWheel))]
internal static class FinalAscentSporeBloomPack
{
    /// <summary>
    /// This gate is not tied to a character: the wheel stays closed on this client while SelfZombie
    /// is set.
    /// </summary>
    private static bool Prefix() => !FinalAscentSporeBloom.SelfZombie;
}

[HarmonyPatch(typeof(CharacterClimbing), "GetRequestedPostition")]
internal static class FinalAscentSporeBloomClimb
{
    private static void Postfix(Character ___character, PhotonView ___view,
        ref Vector3 __result)
    {
        if (!FinalAscentSporeBloom.SelfZombie || ___view == null ||
            !___view.IsMine || ___character == null || !___character.IsLocal ||
            ___character.data == null)
        {
            return;
        }

        Vector3 anchor = ___character.data.climbPos;
        // Halves the distance from climbPos; an anchor at (0,0,0) and a request of (0,2,0) give
        // (0,1,0).
        __result = anchor + (__result - anchor) * 0.5f;
    }
}

[HarmonyPatch(typeof(MushroomZombie), nameof(MushroomZombie.TargetIsValid))]
internal static class FinalAscentSporeBloomPrey
{
    private static void Postfix(Character target, ref bool __result)
    {
        // This can only reject extra targets, never turn a false result into true.
        if (__result && FinalAscentSporeBloom.IsZombie(target))
        {
            __result = false;
        }
    }
}
