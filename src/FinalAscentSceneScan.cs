using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    /// <summary>
    /// Whole scene scans (all materials, renderers and lights) are expensive. Once a scan's answer
    /// is known, it is served from the store for as long as the generation and the active scene
    /// are the same and the answer is fresh enough.
    /// </summary>
    internal static class FinalAscentSceneScan
    {
        private struct Stamp
        {
            internal float At;
            internal int Scene;
            internal int Gen;
        }

        /// <summary>
        /// Seconds of unscaled time a scan answer counts by default.
        /// </summary>
        private const float Fresh = 6.5f;

        // A scan answered while the new scene is still arriving can come out short of the finished
        // scene. After every scene change a short settling window follows: scans taken within it
        // count only until the window has passed, and are then taken again.
        private const float Settle = 2f;

        private static Material[] _materials;
        private static Stamp _materialsAt;
        private static Renderer[] _renderers;
        private static Stamp _renderersAt;
        private static Light[] _lights;
        private static Stamp _lightsAt;

        // Every invalidation starts a new generation; only scans of the current generation count.
        private static int _generation;
        private static float _settled;
        internal static int Generation => _generation;

        /// <summary>
        /// Called with the unscaled time so that it compares with the stamps' At values.
        /// </summary>
        internal static void Invalidate(float now)
        {
            _generation++;
            _settled = now + Settle;
        }

        /// <summary>
        /// True while no scene scan has been taken in this frame. A question asked in a frame that
        /// already took one is answered only from the store.
        /// </summary>
        internal static bool Spare => _queriedFrame != Time.frameCount;
        internal static void Took() => _queriedFrame = Time.frameCount;
        private static int _queriedFrame = -1;

        internal static bool MaterialsReady =>
            (_materials != null && Holds(_materialsAt)) || Spare;

        internal static bool RenderersReady =>
            (_renderers != null && Holds(_renderersAt)) || Spare;

        internal static bool LightsReady =>
            (_lights != null && Holds(_lightsAt)) || Spare;

        /// <summary>Same as <see cref="MaterialsReady"/>, with a given horizon for the answer's age.</summary>
        internal static bool MaterialsReadyWithin(float maxAge) =>
            (_materials != null && Holds(_materialsAt, maxAge)) || Spare;

        /// <summary>Drops all stored scan answers.</summary>
        internal static void Forget()
        {
            _materials = null;
            _renderers = null;
            _lights = null;
        }

        private static bool Holds(Stamp taken, float maxAge = Fresh)
        {
            var now = Time.unscaledTime;
            return taken.Gen == _generation && (SceneHandle)taken.Scene == SceneManager.GetActiveScene().handle
                && now - taken.At <= maxAge && (taken.At >= _settled || now < _settled);
        }

        private static Stamp Mark()
        {
            // Each fresh scan uses up this frame's allowance, so Spare becomes false for the rest
            // of the frame.
            _queriedFrame = Time.frameCount;
            return new Stamp
                { At = Time.unscaledTime, Scene = (int)SceneManager.GetActiveScene().handle, Gen = _generation };
        }

        /// <summary>All materials, from the store as long as the answer is no older than the given horizon.</summary>
        internal static Material[] Materials(float maxAge = Fresh)
        {
            if (_materials == null || !Holds(_materialsAt, maxAge))
            {
                _materials = Resources.FindObjectsOfTypeAll<Material>();
                _materialsAt = Mark();
            }

            return _materials;
        }

        internal static Renderer[] Renderers()
        {
            if (_renderers == null || !Holds(_renderersAt))
            {
                _renderers = Object.FindObjectsByType<Renderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
                _renderersAt = Mark();
            }

            return _renderers;
        }

        internal static Light[] Lights()
        {
            if (_lights == null || !Holds(_lightsAt))
            {
                _lights = Object.FindObjectsByType<Light>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
                _lightsAt = Mark();
            }

            return _lights;
        }
    }
}
