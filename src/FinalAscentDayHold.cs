/*
 * Stops the day-night clock while the final ascent is active, the local player did not join late
 * and the builder is running. The Update prefix records timeOfDay and the postfix writes it back,
 * which undoes whatever Update advanced that frame. _holding carries the decision from the prefix
 * to the postfix of the same call, and _announced makes the start and the end of each hold log
 * only once.
 */
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    [HarmonyPatch(typeof(DayNightManager), "Update")]
    internal static class FinalAscentDayHold
    {
        private const string Tag = "[FinalAscent]";
        private static float _held;
        private static bool _holding;
        private static bool _announced;

        private static bool ShouldHold()
        {
            return FinalAscent.Active && !FinalAscentRoom.JoinedLate && FinalAscentBuilder.Building;
        }

        private static void Prefix(DayNightManager __instance)
        {
            _holding = ShouldHold();
            if (!_holding || __instance == null)
            {
                return;
            }
            _held = __instance.timeOfDay;
            if (!_announced)
            {
                _announced = true;
                Plugin.Log.LogInfo(Tag + " Time of day stands still while the mountain is built " +
                                   $"(at {_held:0.0} h). Late joiners do not hold it.");
            }
        }

        private static void Postfix(DayNightManager __instance)
        {
            if (__instance == null)
            {
                return;
            }
            // Writing back the value captured in Prefix cancels any advance Update made during
            // this call.
            if (_holding)
            {
                __instance.timeOfDay = _held;
                return;
            }
            // Lets you know once when the hold ends.
            if (_announced)
            {
                _announced = false;
                Plugin.Log.LogInfo(Tag + " The mountain stands - time of day runs again " +
                                   $"(at {__instance.timeOfDay:0.0} h).");
            }
        }
    }
}
