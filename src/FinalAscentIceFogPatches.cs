using HarmonyLib;
using UnityEngine;

// While Ice Fog is drawn, PEAK's own fog spheres are borrowed for its body:
// each sphere's state is kept before its Update, the cloud is drawn through
// it, and afterwards the state is put back and the sphere is tinted.

namespace TrueFinalAscent
{
    [HarmonyPatch(typeof(FogSphere), "Update")]
    internal static class FinalAscentIceFogSphere
    {
        internal struct Kept
        {
            internal bool   On;
            internal Vector3 Point;
            internal float  Size, Enable, Reveal;
        }

        /// <summary>
        /// Harmony hands __state from this Prefix to the Postfix of the same call, so the sphere's
        /// own values survive whatever Draw and the original Update write into it.
        /// </summary>
        static void Prefix(FogSphere __instance, out Kept __state)
        {
            // Left at default, On stays false and the Postfix does nothing for spheres updated
            // while the Ice Fog is not drawing.
            __state = default;
            if (!FinalAscentIceFog.Drawing) return;

            __state = new Kept
            {
                On     = true,
                Point  = __instance.fogPoint,
                Size   = __instance.currentSize,
                Enable = __instance.ENABLE,
                Reveal = __instance.REVEAL_AMOUNT
            };
            // Draw runs after the state is kept, so anything it changes on the sphere is undone in
            // the Postfix.
            FinalAscentIceFog.Draw(__instance);
        }

        static void Postfix(FogSphere __instance, Kept __state)
        {
            // On is the only marker that a Prefix actually kept state; without it the Postfix
            // would write zeroed values back.
            if (!__state.On) return;

            // Put the sphere's own state back.
            __instance.fogPoint       = __state.Point;
            __instance.currentSize    = __state.Size;
            __instance.ENABLE         = __state.Enable;
            __instance.REVEAL_AMOUNT  = __state.Reveal;

            // Tinting comes after the restore so it acts on the sphere's own state, not on the
            // borrowed one.
            FinalAscentIceFog.Tint(__instance);
        }
    }

    // The fog handler's Update is skipped while the Ice Fog holds it.
    [HarmonyPatch(typeof(OrbFogHandler), "Update")]
    internal static class FinalAscentIceFogHold
    {
        /// <summary>
        /// Returning false skips the original Update entirely for as long as Holding is true.
        /// </summary>
        static bool Prefix() => !FinalAscentIceFog.Holding;
    }

    // Tells the Ice Fog when the fog handler starts waiting for the fog to
    // catch up.
    [HarmonyPatch(typeof(OrbFogHandler), "WaitForFogCatchUp")]
    internal static class FinalAscentIceFogCurtain
    {
        static void Prefix() => FinalAscentIceFog.Curtained();
    }
}
