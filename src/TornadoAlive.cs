/*
 * Harmony patches that hand the game's Tornado behaviour over to FinalAscentTornado for the
 * tornadoes it has registered. Start registers each new tornado. The Update, LetTargetGo and
 * RPCA_ThrowPlayer prefixes check IsOurs, and for a match they run the replacement and skip the
 * original, while other tornadoes run unchanged. FixedUpdate gets Shield before it and Unshield
 * after it. Most replacement errors go to Broke with a stage label.
 */
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

[HarmonyPatch(typeof(Tornado), "Start")]
internal static class FinalAscentTornadoBorn
{
    private static void Postfix(Tornado __instance)
    {
        try
        {
            FinalAscentTornado.Register(__instance);
        }
        catch (System.Exception ex)
        {
            FinalAscentTornado.Broke("start", ex);
        }
    }
}

[HarmonyPatch(typeof(Tornado), "Update")]
internal static class FinalAscentTornadoSteer
{
    private static bool Prefix(Tornado __instance)
    {
        if (!FinalAscentTornado.IsOurs(__instance, out var key)) return true;

        try
        {
            FinalAscentTornado.Steer(__instance, key);
        }
        catch (System.Exception ex)
        {
            FinalAscentTornado.Broke("steer", ex);
        }

        // Returns false even when Steer threw, so the original Update never runs for a registered
        // tornado.
        return false;
    }
}

[HarmonyPatch(typeof(Tornado), "LetTargetGo")]
internal static class FinalAscentTornadoLetGo
{
    private static bool Prefix(Tornado __instance, Character target, Vector3 orbitSpot, ref bool __result)
    {
        // A null target falls back to the game's own LetTargetGo; otherwise LetGo's answer becomes
        // the original method's return value.
        if (!FinalAscentTornado.IsOurs(__instance, out _) || target == null) return true;
        __result = FinalAscentTornado.LetGo(__instance, target, orbitSpot);
        return false;
    }
}

[HarmonyPatch(typeof(Tornado), "RPCA_ThrowPlayer")]
internal static class FinalAscentTornadoThrow
{
    private static bool Prefix(Tornado __instance, int targetView)
    {
        if (!FinalAscentTornado.IsOurs(__instance, out _)) return true;

        try
        {
            FinalAscentTornado.Throw(__instance, targetView);
        }
        catch (System.Exception ex)
        {
            FinalAscentTornado.Broke("throw", ex);
        }

        return false;
    }
}

[HarmonyPatch(typeof(Tornado), "FixedUpdate")]
internal static class FinalAscentTornadoCover
{
    private static void Prefix(Tornado __instance)
    {
        if (!FinalAscentTornado.IsOurs(__instance, out _)) return;

        try
        {
            FinalAscentTornado.Shield(__instance);
        }
        catch (System.Exception ex)
        {
            FinalAscentTornado.Broke("cover", ex);
        }
    }

    /// <summary>
    /// Runs after FixedUpdate for every tornado, registered or not, and even when FixedUpdate
    /// throws.
    /// </summary>
    private static void Finalizer(Tornado __instance)
    {
        try
        {
            FinalAscentTornado.Unshield(__instance);
        }
        catch (System.Exception ex)
        {
            FinalAscentTornado.Broke("uncover", ex);
        }
    }
}
