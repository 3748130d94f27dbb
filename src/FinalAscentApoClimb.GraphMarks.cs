using HarmonyLib;

namespace TrueFinalAscent
{
    /// <summary>
    /// Where the hiker fainted: recorded as the character passes out, so the climb graph
    /// can mark where it happened.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPCA_PassOut")]
    internal static class FinalAscentApoClimbPassOut
    {
        private static void Prefix(Character __instance, out bool __state)
        {
            // A faint is counted only for a character that was conscious and alive before the RPC,
            // so repeat pass-out calls add nothing.
            __state = __instance != null && __instance.data != null && !__instance.data.passedOut && !__instance.data.dead;
        }

        private static void Postfix(Character __instance, bool __state)
        {
            if (!__state)
            {
                return;
            }

            // Errors are logged, not thrown, so the game's RPC finishes.
            try
            {
                FinalAscentApoClimb.Fainted(__instance);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[FinalAscent] Climb graph: faint not recorded (" + e.Message + ").");
            }
        }
    }

    /// <summary>
    /// A fire being lit, recorded when it was not burning already, so the climb graphs
    /// can mark where the campfires were lit.
    /// </summary>
    [HarmonyPatch(typeof(Campfire), "Light_Rpc")]
    internal static class FinalAscentApoClimbCampfire
    {
        private static void Prefix(Campfire __instance, out bool __state)
        {
            // Already lit means this call lights nothing new, so the postfix skips it.
            __state = __instance != null && __instance.state == Campfire.FireState.Lit;
        }

        private static void Postfix(Campfire __instance, float burningFor, bool __state)
        {
            if (__state)
            {
                return;
            }

            // The two graphs have separate try blocks, so a failure in one still lets the other
            // record.
            try
            {
                FinalAscentApoClimb.Lit(__instance, burningFor);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[FinalAscent] Apocalypse climb graph: campfire not recorded (" + e.Message + ").");
            }

            // The summit's climb graph records the same lighting.
            try
            {
                FinalAscentSummitClimb.Lit(__instance, burningFor);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[FinalAscent] Summit-fire climb graph: campfire not recorded (" + e.Message + ").");
            }
        }
    }
}
