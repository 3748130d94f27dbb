using UnityEngine;

namespace TrueFinalAscent
{
    // In the darkness nothing may shine by itself: the scene's reflections fade with the
    // darkness lift (0 = daylight, 1 = full dark) and come back as they were at 0.
    internal static class FinalAscentDarkShine
    {
        /// <summary>What is left of the reflections in full darkness.</summary>
        private const float Least = 0.05f;
        private static float _was = -1f;

        internal static void Shade(float lift)
        {
            if (lift <= 0f)
            {
                if (_was >= 0f) RenderSettings.reflectionIntensity = _was;
                _was = -1f;
                return;
            }
            if (_was < 0f) _was = RenderSettings.reflectionIntensity;
            RenderSettings.reflectionIntensity = Mathf.Lerp(_was, _was * Least, Mathf.Clamp01(lift));
        }
    }
}
