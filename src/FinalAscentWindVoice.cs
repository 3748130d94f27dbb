using HarmonyLib;

namespace TrueFinalAscent
{
    /// <summary>
    /// The level does not name its own weather: <see cref="StormVisual.LateUpdate"/> picks the loudest
    /// wind zone in the whole scene and writes it onto <c>refs.animations.stormAudio.windVisual</c>,
    /// and the Wind tag is what makes <c>LocalStormAudio.Start</c> flip a wind level from its tracks to
    /// our generator. The picked zone already carries our intensity, so the voice follows the weather.
    /// </summary>
    [HarmonyPatch(typeof(StormVisual), nameof(StormVisual.LateUpdate))]
    internal static class FinalAscentWindVoice
    {
        /// <summary>
        /// The field is private, so it is read through a reference built once rather than by
        /// reflection each frame.
        /// </summary>
        private static readonly AccessTools.FieldRef<StormVisual, WindChillZone> ZoneOf =
            AccessTools.FieldRefAccess<StormVisual, WindChillZone>("zone");

        private static void Postfix(StormVisual __instance)
        {
            // Only the Wind-tagged visual can drive the generator voice; other storms keep their
            // own audio.
            if (!__instance.CompareTag("Wind"))
                return;

            WindChillZone zone = ZoneOf.Invoke(__instance);
            Character local = Character.observedCharacter;
            if (zone == null || !zone.observedCharacterInsideBounds
                || local == null || local.refs == null || local.refs.animations == null)
            {
                return;
            }

            StormAudio audio = local.refs.animations.stormAudio;
            if (audio == null || audio.windVisual == __instance)
                return;
            // A disabled visual already held is left in place, so a zone that switched off keeps
            // the voice until it is re-enabled.
            if (audio.windVisual != null && !audio.windVisual.enabled)
                return;

            // Writing only on change keeps the assignment out of every frame once the player
            // settles in one zone.
            audio.windVisual = __instance;
        }
    }
}
