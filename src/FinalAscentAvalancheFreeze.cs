/*
 * Postfix on CharacterInput.Sample that, while FinalAscentAvalanche.Frozen is set, wipes the local
 * character's input after Sample has filled it, so the frame acts on nothing.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    // While the avalanche freeze holds, the local character's sampled input is cleared
    // every frame. A jump press is reported to the avalanche before the reset.
    [HarmonyPatch(typeof(CharacterInput), "Sample")]
    internal static class FinalAscentAvalancheFreeze
    {
        /// <summary>
        /// Looked up once by reflection and called through Invoke; if the method is not found,
        /// Reset is null and only the fields below are cleared.
        /// </summary>
        private static readonly MethodInfo Reset = AccessTools.Method(typeof(CharacterInput), "ResetInput");

        private static void Postfix(CharacterInput __instance)
        {
            if (!FinalAscentAvalanche.Frozen) return;

            Character me = Character.localCharacter;
            if (me == null || me.input != __instance) return;

            // Read before the reset so the press is not lost when the input is cleared.
            if (__instance.jumpWasPressed) FinalAscentAvalanche.Pressed();
            Reset?.Invoke(__instance, null);
            // These fields are cleared by hand in addition to whatever ResetInput clears.
            __instance.scrollInput = 0f;
            __instance.pingWasPressed = false;
            __instance.selectSlotForwardWasPressed = false;
            __instance.selectSlotBackwardWasPressed = false;
            __instance.unselectSlotWasPressed = false;
            __instance.selectBackpackWasPressed = false;
            __instance.scrollBackwardWasPressed = false;
            __instance.scrollForwardWasPressed = false;
            __instance.scrollBackwardIsPressed = false;
            __instance.scrollForwardIsPressed = false;
        }
    }
}
