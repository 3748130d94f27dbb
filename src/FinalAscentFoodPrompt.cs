/*
 * Runs after the game refreshes its interaction prompt and hides the name element while a food or
 * berry bush is the current target. It reads currentInteractable through its property getter and
 * does nothing if that getter is missing.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    [HarmonyPatch(typeof(GUIManager), nameof(GUIManager.RefreshInteractablePrompt))]
    internal static class FinalAscentFoodPrompt
    {
        private static readonly MethodInfo Current =
            AccessTools.PropertyGetter(typeof(GUIManager), "currentInteractable");

        private static void Postfix(GUIManager __instance)
        {
            object picked = Current?.Invoke(__instance, null);
            if (__instance.interactName != null &&
                (picked is FinalAscentFood || picked is FinalAscentBerryBush))
            {
                __instance.interactName.SetActive(false);
            }
        }
    }
}
