using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    // PEAK Class Mod's goblin sets its own body sizes and resets them again, which would write over
    // the Mini/Mega size. Those sizes are protected here.
    internal static class FinalAscentClassMod
    {
        private const string Tag = "[FinalAscent]";

        /// <summary>
        /// Set once the goblin handler type is found, even if a patch below later fails.
        /// </summary>
        internal static bool Present { get; private set; }

        internal static void Install(Harmony harmony)
        {
            // Without the goblin handler there is nothing to protect, so ResetAllFlags is left
            // alone too.
            System.Type handler = FinalAscentModProbe.Find("PeakClassMod.Handlers.GobelinSizeHandler");
            if (handler == null) return;
            Present = true;

            try
            {
                MethodInfo update = AccessTools.Method(handler, "Update");
                if (update != null)
                    harmony.Patch(update, prefix: new HarmonyMethod(typeof(FinalAscentClassMod), nameof(Hold)));

                System.Type manager = FinalAscentModProbe.Find("PeakClassMod.ClassManager");
                MethodInfo reset = manager != null ? AccessTools.Method(manager, "ResetAllFlags") : null;
                if (reset != null)
                    harmony.Patch(reset,
                        prefix: new HarmonyMethod(typeof(FinalAscentClassMod), nameof(Keep)),
                        postfix: new HarmonyMethod(typeof(FinalAscentClassMod), nameof(Give)));

                Plugin.Log.LogInfo($"{Tag} PEAK Class Mod found - Mini/Mega keep their size, the goblin waits meanwhile.");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"{Tag} PEAK Class Mod: size protection not set - {e.Message}");
            }
        }

        // Anyone under one of our rules keeps it; the goblin's own sizes still apply to everyone else.
        internal static bool Ours(Character who)
        {
            // A character counts as ours if either its current body factor or its wanted size
            // differs from 1, so a shrink still in progress is also protected.
            return who != null
                && (!Mathf.Approximately(FinalAscentSizeBody.FactorOf(who), 1f)
                    || !Mathf.Approximately(FinalAscentSize.Wants(who), 1f));
        }

        // The goblin's Update is skipped for those who keep their own size.
        private static bool Hold(MonoBehaviour __instance)
        {
            // A false return skips the original Update; a null instance lets it run.
            return __instance == null || !Ours(__instance.GetComponent<Character>());
        }

        // The local body's scale is remembered before ResetAllFlags and put back after it.
        private static void Keep(out Vector3 __state)
        {
            Character local = Character.localCharacter;
            // Vector3.zero marks that no local character existed, and Give then leaves the scale
            // alone.
            __state = local != null ? local.transform.localScale : Vector3.zero;
        }

        private static void Give(Vector3 __state)
        {
            Character local = Character.localCharacter;
            // The scale is only put back if the character is still under a rule after the reset.
            if (local != null && __state != Vector3.zero && Ours(local))
                local.transform.localScale = __state;
        }
    }
}
