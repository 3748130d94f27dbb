using HarmonyLib;
using UnityEngine;


namespace TrueFinalAscent
{
    // Climbing: a body that is not normal size is held closer to (or, grown, farther from) the wall, by 0.4 times the change in size.
    [HarmonyPatch(typeof(CharacterClimbing), "GetVisualClimberPos")]
    internal static class FinalAscentMiniClimbDistance
    {
        private static void Postfix(CharacterClimbing __instance, Vector3 sampleNormal, ref Vector3 __result)
        {
            if (!FinalAscentSizeBody.Any) return;
            float f = FinalAscentSizeBody.FactorOf(__instance.GetComponent<Character>());
            // For example, f = 0.5 moves the position 0.2 toward the wall, and f = 2 moves it 0.4
            // away from it.
            if (!Mathf.Approximately(f, 1f)) __result -= sampleNormal * (0.4f * (1f - f));
        }
    }

    // The climb's own probe point is moved the same way, along the climb normal.
    [HarmonyPatch(typeof(CharacterClimbing), "RaycastPos")]
    internal static class FinalAscentMiniClimbProbe
    {
        private static void Postfix(CharacterClimbing __instance, ref Vector3 __result)
        {
            if (!FinalAscentSizeBody.Any) return;
            Character who = __instance.GetComponent<Character>();
            float f = FinalAscentSizeBody.FactorOf(who);
            if (!Mathf.Approximately(f, 1f)) __result -= who.data.climbNormal * (0.4f * (1f - f));
        }
    }

    // Starting a wall climb: the reach of the search for a wall scales with the body.
    [HarmonyPatch(typeof(CharacterClimbing), "TryToStartWallClimb")]
    internal static class FinalAscentMiniClimbReach
    {
        private static void Prefix(CharacterClimbing __instance, ref float raycastDistance)
        {
            if (!FinalAscentSizeBody.Any) return;
            // Half size gives half the reach, and double size gives double the reach.
            raycastDistance *= FinalAscentSizeBody.FactorOf(__instance.GetComponent<Character>());
        }
    }

    // The rope: the grip point moves along the rope's normal by 0.5 times the change in size.
    [HarmonyPatch(typeof(CharacterRopeHandling), "GetPosition")]
    internal static class FinalAscentMiniRope
    {
        private static void Postfix(CharacterRopeHandling __instance, ref Vector3 __result)
        {
            if (!FinalAscentSizeBody.Any) return;
            Character who = __instance.GetComponent<Character>();
            float f = FinalAscentSizeBody.FactorOf(who);
            // For example, f = 0.5 moves the grip 0.25 along the negative rope normal.
            if (!Mathf.Approximately(f, 1f)) __result -= who.data.ropeClimbWorldNormal * (0.5f * (1f - f));
        }
    }

    // The vine: every ragdoll part gets an upward acceleration scaled by the change in size and the vine's climb force.
    [HarmonyPatch(typeof(CharacterVineClimbing), "Climbing")]
    internal static class FinalAscentMiniVine
    {
        private static void Postfix(CharacterVineClimbing __instance)
        {
            if (!FinalAscentSizeBody.Any) return;
            Character who = __instance.GetComponent<Character>();
            float f = FinalAscentSizeBody.FactorOf(who);
            if (Mathf.Approximately(f, 1f)) return;

            // For a shrunk body this acceleration points up. For a grown one, with f above 1, it
            // points down.
            Vector3 force = Vector3.up * ((1f - f) * __instance.climbForce);
            foreach (Bodypart part in who.refs.ragdoll.partList)
            {
                part.AddForce(force, ForceMode.Acceleration);
            }
        }
    }
}
