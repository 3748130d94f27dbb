/*
 * Tracks a timed window, opened or extended by Mark, during which Share gives 2/8 = 0.25, or 3/8 =
 * 0.375 once a nightmare mark has fallen inside it.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Photon.Pun;

namespace TrueFinalAscent
{
    internal static class FinalAscentBoneHarm
    {
        private const float Vanilla = 8f;
        private const float Factor = 2f;

        private const float NightmareFactor = 3f;

        internal const float Hit = 1f;

        private static bool _nightmare;

        internal static void Mark(float seconds) { Mark(seconds, FinalAscentApoLevel.Nightmare); }
        internal static void Mark(float seconds, bool nightmare)
        {
            // While the window is open a nightmare mark sticks; after it closes, the next mark
            // replaces it.
            _nightmare = Open ? _nightmare | nightmare : nightmare;
            _until = Mathf.Max(_until, Time.time + seconds);
        }

        internal static bool Open => Time.time < _until;

        internal static float Share => (_nightmare ? NightmareFactor : Factor) / Vanilla;

        private static float _until = -1f;
    }
}
