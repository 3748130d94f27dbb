using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    // Whether a character may pick up an item: the item must be at the size the character
    // wants. While an item is handed over by the game itself, Granting is above zero and
    // the check is skipped.
    internal static class FinalAscentMiniReach
    {
        /// <summary>
        /// A counter, not a flag, so nested grants each release only their own hold.
        /// </summary>
        internal static int Granting;

        internal static bool Fits(Character who, Item item)
        {
            // Special modes never refuse a pickup.
            if (FinalAscentSize.Special != FinalAscentSize.Mode.None)
            {
                return true;
            }

            float w = FinalAscentSize.Wants(who);
            // A packed item counts at its backpack's size.
            float size = item.itemState == ItemState.Backpack && item.backpackReference.IsSome
                ? FinalAscentSizeMark.Sized(item.backpackReference.Value.Item2)
                : FinalAscentSizeMark.Sized(item);
            // Same is the shared tolerance compare, so small float drift does not refuse a pickup.
            return FinalAscentSizeMark.Same(w, size);
        }
    }

    // The pickup is refused both in Interact and in the prompt, so the player is not shown
    // an interaction that does nothing.
    [HarmonyPatch(typeof(Item), nameof(Item.Interact))]
    internal static class FinalAscentMiniPickup
    {
        private static bool Prefix(Item __instance, Character interactor)
        {
            // Only the local player is checked; other clients' interactions pass so the owner's
            // view stays authoritative here.
            return interactor == null || !interactor.IsLocal ||
                   FinalAscentMiniReach.Granting > 0 ||
                   FinalAscentMiniReach.Fits(interactor, __instance);
        }
    }

    [HarmonyPatch(typeof(Item), nameof(Item.IsInteractible))]
    internal static class FinalAscentMiniPrompt
    {
        private static void Postfix(Item __instance, Character interactor, ref bool __result)
        {
            if (__result && interactor != null && interactor.IsLocal &&
                !FinalAscentMiniReach.Fits(interactor, __instance))
            {
                __result = false;
            }
        }
    }

    // Items the game places straight into a hand are never refused.
    [HarmonyPatch(typeof(GameUtils), nameof(GameUtils.InstantiateAndGrabRPC))]
    internal static class FinalAscentMiniGrantGrab
    {
        private static void Prefix()
        {
            FinalAscentMiniReach.Granting++;
        }

        /// <summary>
        /// The finalizer runs also when the original throws, so Granting always returns to its
        /// previous value.
        /// </summary>
        private static System.Exception Finalizer(System.Exception __exception)
        {
            FinalAscentMiniReach.Granting--;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.RPC_SpawnItemInHandMaster))]
    internal static class FinalAscentMiniGrantHand
    {
        private static void Prefix()
        {
            FinalAscentMiniReach.Granting++;
        }

        private static System.Exception Finalizer(System.Exception __exception)
        {
            FinalAscentMiniReach.Granting--;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RegainItems))]
    internal static class FinalAscentMiniGrantRegain
    {
        private static void Prefix()
        {
            FinalAscentMiniReach.Granting++;
        }

        private static System.Exception Finalizer(System.Exception __exception)
        {
            FinalAscentMiniReach.Granting--;
            return __exception;
        }
    }

    // Another character's worn backpack can only be opened by someone at that character's size.
    // Special modes leave this untouched.
    [HarmonyPatch(typeof(BackpackOnBackVisuals), nameof(BackpackOnBackVisuals.IsInteractible))]
    internal static class FinalAscentMiniBackPrompt
    {
        private static void Postfix(BackpackOnBackVisuals __instance, Character interactor, ref bool __result)
        {
            // Compares wanted sizes of both characters, not the backpack item's own mark.
            if (__result && interactor != null && interactor.IsLocal &&
                FinalAscentSize.Special == FinalAscentSize.Mode.None &&
                !FinalAscentSizeMark.Same(FinalAscentSize.Wants(interactor),
                    FinalAscentSize.Wants(__instance.character)))
            {
                __result = false;
            }
        }
    }

    // The backpack wheel only opens for a backpack at the local character's size.
    [HarmonyPatch(typeof(GUIManager), nameof(GUIManager.OpenBackpackWheel))]
    internal static class FinalAscentMiniWheel
    {
        private static bool Prefix(BackpackReference backpackReference)
        {
            // Returning false skips the original, so the wheel never opens.
            return FinalAscentSize.Special != FinalAscentSize.Mode.None ||
                   FinalAscentSizeMark.Same(FinalAscentSize.Wants(Character.localCharacter),
                       FinalAscentSizeMark.Sized(backpackReference));
        }
    }
}
