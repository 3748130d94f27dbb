/*
 * While a player spectates during an active flood, hands the camera transform to
 * FinalAscentFlood.SpectateDive after the game's own LateUpdate. It does nothing in god cam or
 * while MainCamera's private camOverride holds an object.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    [HarmonyPatch(typeof(MainCameraMovement), "LateUpdate")]
    internal static class FinalAscentFloodSpectateDive
    {
        private static readonly FieldInfo OverrideField = AccessTools.Field(typeof(MainCamera), "camOverride");

        private static void Postfix(MainCameraMovement __instance, bool ___isSpectating, bool ___isGodCam, MainCamera ___cam)
        {
            if (!___isSpectating || ___isGodCam || !FinalAscentFlood.Active) { return; }
            // The Unity null check treats a destroyed override as no override; if the field is not
            // found, the check is skipped.
            if (___cam != null && OverrideField != null && OverrideField.GetValue(___cam) is Object over && over != null) { return; }
            FinalAscentFlood.SpectateDive(__instance.transform);
        }
    }
}
