using HarmonyLib;
using UnityEngine;


namespace TrueFinalAscent
{
    // Every character gets a size component when it wakes, local and remote alike.
    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class FinalAscentMiniAttach
    {
        private static void Postfix(Character __instance)
        {
            // This check keeps a character from ever getting a second size component.
            if (__instance == null || __instance.GetComponent<FinalAscentSizeBody>() != null) return;

            // Born is set while the component is added, so it knows it is being created along with the character.
            FinalAscentSizeBody.Born = true;
            try
            {
                __instance.gameObject.AddComponent<FinalAscentSizeBody>();
            }
            finally
            {
                // Born is reset in finally, so a failing AddComponent cannot leave later
                // components believing they were born with a character.
                FinalAscentSizeBody.Born = false;
            }
        }
    }
}
