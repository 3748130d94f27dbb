using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    // DayNightManager.Update advances timeOfDay. Restoring the value after the method
    // lets it decide for itself - so every transition of its own still runs, and only
    // the clock does not move.
    [HarmonyPatch(typeof(DayNightManager), "Update")]
    internal static class FinalAscentDayFreeze
    {
        private const string Tag = "[FinalAscent]";
        private static float _held;
        private static bool _holding;
        private static bool _told;

        private static void Prefix(DayNightManager __instance)
        {
            // && binds before ||. The weather and Perma conditions count only while the apocalypse
            // is active, but the API hold applies on its own.
            _holding = __instance != null &&
                       (FinalAscentApocalypse.Active &&
                        (FinalAscentWeather.HoldsClock && !SunAtHome() ||
                         FinalAscentPerma.Clock != 0 && FinalAscentPlace.InRun()) ||
                        FinalAscentWeatherApi.HoldsClock);
            if (!_holding)
            {
                if (_told)
                {
                    // Say once that the hold is over.
                    _told = false;
                    Plugin.Log.LogInfo(Tag + " The clock runs again.");
                }
                return;
            }
            // Held before Update runs, so the Postfix can put the clock back where it was.
            _held = __instance.timeOfDay;
            // _told makes the start and the end of a hold each log once, not every frame.
            if (!_told)
            {
                _told = true;
                // Name the chosen sky, or the one applied through the API when none is chosen.
                string what = FinalAscentWeather.Chosen.Length > 0
                    ? FinalAscentWeather.Chosen : FinalAscentWeather.AppliedApi;
                Plugin.Log.LogInfo(string.Format("{0} The clock stops at {1:0.0} while '{2}' runs.",
                    Tag, _held, what));
            }
        }

        // With the sun chosen at Mesa the chosen weather does not hold the clock.
        private static bool SunAtHome()
        {
            return FinalAscentWeather.Chosen == "sun" &&
                   FinalAscentPlace.Current() == Place.Mesa;
        }

        private static void Postfix(DayNightManager __instance)
        {
            // Only restores a value taken in this frame's Prefix. When not holding, whatever
            // Update wrote stays.
            if (_holding && __instance != null) __instance.timeOfDay = _held;
        }
    }
}
