using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// While the ice fog is drawing, the stock sphere is drawn with it for the frame. The
/// sphere's own point, size, enable and reveal values are put back afterwards, and then
/// it is tinted.
/// </summary>
[HarmonyPatch(typeof(FogSphere), "Update")]
internal static class FinalAscentIceFogSphere
{
    internal struct Kept
    {
        internal bool On;
        internal Vector3 Point;
        internal float Size;
        internal float Enable;
        internal float Reveal;
    }

    private static void Prefix(FogSphere __instance, out Kept __state)
    {
        // Default leaves On false, so the postfix restores nothing when the ice fog was not
        // drawing.
        __state = default;
        if (!FinalAscentIceFog.Drawing)
        {
            return;
        }

        __state = new Kept
        {
            On = true,
            Point = __instance.fogPoint,
            Size = __instance.currentSize,
            Enable = __instance.ENABLE,
            Reveal = __instance.REVEAL_AMOUNT,
        };
        // Values are kept before Draw changes them, so the stock update then runs on the ice fog's
        // values.
        FinalAscentIceFog.Draw(__instance);
    }

    private static void Postfix(FogSphere __instance, Kept __state)
    {
        if (!__state.On)
        {
            return;
        }

        // Restored after the stock update, so the sphere shows the ice fog for only this frame.
        __instance.fogPoint = __state.Point;
        __instance.currentSize = __state.Size;
        __instance.ENABLE = __state.Enable;
        __instance.REVEAL_AMOUNT = __state.Reveal;
        // Tint runs after the restore so the restore does not undo it.
        FinalAscentIceFog.Tint(__instance);
    }
}

/// <summary>
/// Skips the stock fog handler update while the ice fog is holding.
/// </summary>
[HarmonyPatch(typeof(OrbFogHandler), "Update")]
internal static class FinalAscentIceFogHold
{
    private static bool Prefix()
    {
        return !FinalAscentIceFog.Holding;
    }
}

/// <summary>
/// Tells the ice fog when the stock handler starts waiting for the fog to catch up.
/// </summary>
[HarmonyPatch(typeof(OrbFogHandler), "WaitForFogCatchUp")]
internal static class FinalAscentIceFogCurtain
{
    private static void Prefix()
    {
        FinalAscentIceFog.Curtained();
    }
}
