using HarmonyLib;
using Peak;
using System.Collections.Generic;

namespace TrueFinalAscent
{
    /// Gives delete() a stack to empty when none was ever made.
    [HarmonyPatch(typeof(TowerStacker), nameof(TowerStacker.delete))]
    static class FinalAscentTowerStackerClearPatch
    {
        static void Prefix(TowerStacker __instance)
        {
            // delete empties the stack, which may still be null when Execute never ran.
            if (__instance.stack == null) __instance.stack = new List<UnityEngine.GameObject>();
        }
    }
}
