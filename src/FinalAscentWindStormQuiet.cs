using HarmonyLib;

namespace TrueFinalAscent
{
    /// <summary>
    /// <see cref="WindChillZone"/> decides on its own, every second, that a wind level is cold: it sets
    /// both the visual intensities and the cold force field. Our generator sets the same intensities
    /// and has to win. While it runs, every frame of that decision is skipped.
    /// </summary>
    [HarmonyPatch(typeof(WindChillZone))]
    internal static class FinalAscentWindStormQuiet
    {
        /// <summary>
        /// Any one of the three storm sources pausing the vanilla logic is enough; the cold
        /// decision resumes only when all are idle.
        /// </summary>
        private static bool Hushed => FinalAscentApocalypse.Active
            || FinalAscentWindStorm.Running
            || FinalAscentModBiomes.HoldsFrameWeather;

        /// <summary>
        /// A prefix returning false skips the original method, so each of these blocks vanilla for
        /// as long as the storm runs.
        /// </summary>
        [HarmonyPatch(nameof(WindChillZone.HandleTime)), HarmonyPrefix]
        private static bool NoClock() => !Hushed;

        [HarmonyPatch(nameof(WindChillZone.ApplyStatus)), HarmonyPrefix]
        private static bool NoStatus() => !Hushed;

        /// <summary>
        /// FixedUpdate applies the cold push; skipping it removes the force as well as the visuals.
        /// </summary>
        [HarmonyPatch(nameof(WindChillZone.FixedUpdate)), HarmonyPrefix]
        private static bool NoForce() => !Hushed;

        [HarmonyPatch(nameof(WindChillZone.Update)), HarmonyPrefix]
        private static bool NoOverwrite() => !Hushed;
    }
}
