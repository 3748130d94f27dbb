using HarmonyLib;
using Peak;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Standing inside another climber's lamp counts as being protected from
    /// the status, and the distance to the lamp is reported with it.
    /// </summary>
    [HarmonyPatch(typeof(GloomSafeZone), nameof(GloomSafeZone.CharacterProtectedFromStatus),
        new[] { typeof(Character), typeof(GloomSafeZone), typeof(float) },
        new[] { ArgumentType.Normal, ArgumentType.Out, ArgumentType.Out })]
    internal static class FinalAscentLitByOthersPatch
    {
        private static void Postfix(Character character, ref bool __result, ref float distanceFromZone)
        {
            // The postfix only upgrades a failed check; it never withdraws protection the game
            // already gave.
            if (__result || character == null
                || FinalAscentGhostBallScope.Inside || FinalAscentDarkSky.Lift <= 0f)
                return;
            // Distance reported is to the lamp's start point, replacing the zone distance.
            if (!FinalAscentTorches.LitBy(character.Center, out float away))
                return;
            __result = true;
            distanceFromZone = away;
        }
    }

    /// <summary>
    /// Marks the ghost ball's movement update, during which lamp light
    /// does not count as protection.
    /// </summary>
    [HarmonyPatch(typeof(GhostBall), nameof(GhostBall.UpdateMovement))]
    internal static class FinalAscentGhostBallScope
    {
        internal static bool Inside;

        /// <summary>
        /// The flag stays set for the whole movement update, so lamp checks made during it are
        /// ignored.
        /// </summary>
        private static void Prefix() => Inside = true;

        /// <summary>
        /// A finalizer runs even when UpdateMovement throws, so the flag cannot stay stuck on.
        /// </summary>
        private static void Finalizer() => Inside = false;
    }
}
