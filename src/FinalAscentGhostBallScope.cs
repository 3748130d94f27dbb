using HarmonyLib;
using Peak;
using UnityEngine;

namespace TrueFinalAscent
{
    // Brackets the ghost's movement update so the lit-by-others postfix skips it.
    [HarmonyPatch(typeof(GhostBall), nameof(GhostBall.UpdateMovement))]
    internal static class FinalAscentGhostBallScope
    {
        internal static bool Inside;
        private static void Prefix() { Inside = true; }
        /// <summary>
        /// A Finalizer runs even if UpdateMovement throws, so Inside cannot stay stuck at true.
        /// </summary>
        private static void Finalizer() { Inside = false; }
    }
}
