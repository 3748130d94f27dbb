using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Mini-Modus fuer die Kamera: Nahclip-Plane wird skaliert
    /// </summary>
    internal static class FinalAscentMiniCamera
    {
        private static Camera _cam;

        /// <summary>
        /// f of 1 restores the saved original near plane; any other factor scales from the saved
        /// original, never from an already scaled value. The result never drops below 0.01.
        /// </summary>
        internal static void Apply(float f)
        {
            if (MainCamera.instance == null)
                return;
            if (_cam == null)
            {
                _cam = MainCamera.instance.GetComponent<Camera>();
                // A newly fetched camera discards the original saved from the previous camera.
                _near = -1f;
            }
            if (_cam == null)
                return;
            if (Mathf.Approximately(f, 1f))
            {
                if (_near > 0f)
                {
                    _cam.nearClipPlane = _near;
                    _near = -1f;
                }
                return;
            }

            if (_near < 0f)
                _near = _cam.nearClipPlane;
            _cam.nearClipPlane = Mathf.Max(0.01f, _near * f);
        }

        private static float _near = -1f;
    }

    /// <summary>
    /// Mini: beim Binden eines neuen Ballons wird vermerkt, ob die Figur
    /// verkleinert ist, damit der Ballon mitskaliert; der Finalizer setzt die
    /// Marke zurueck. Gilt fuer alle Spieler, nicht nur die eigene Figur.
    /// </summary>
    [HarmonyPatch(typeof(CharacterBalloons), "TieNewBalloon")]
    internal static class FinalAscentMiniBalloonTie
    {
        internal static readonly HarmonyLib.AccessTools.FieldRef<CharacterBalloons, Character> Who
            = HarmonyLib.AccessTools.FieldRefAccess<CharacterBalloons, Character>("character");

        private static void Prefix(CharacterBalloons __instance)
        {
            // Source is 1 for a shrunken character and 0 otherwise, for the duration of the tie
            // call.
            FinalAscentSizePlace.Source = FinalAscentSizeWorld.Odd(Who(__instance)) ? 1f : 0f;
        }

        /// <summary>
        /// Always runs, even when the tie throws, so Source returns to -1 and does not leak into
        /// later calls; the exception passes through unchanged.
        /// </summary>
        private static System.Exception Finalizer(System.Exception __exception)
        {
            FinalAscentSizePlace.Source = -1f;
            return __exception;
        }
    }

}
