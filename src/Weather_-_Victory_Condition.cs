using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    // The weather holds still while the encore shows or the rest pause is on.
    internal static class FinalAscentWeatherCalm
    {
        internal static bool Now { get { return FinalAscentWeatherEncore.Showing || FinalAscentRestPause.Paused; } }
    }

    // The encore: when the run ends, a won run keeps the weather as a backdrop behind the end screen;
    // a lost run turns it off.
    [HarmonyPatch(typeof(RunManager), "EndGame")]
    internal static class FinalAscentWeatherEncore
    {
        private const string Tag = "[FinalAscent]";

        internal static bool Showing { get; private set; }
        private static Camera _view;                                              // the end scene's camera, found once per run.
        private static float _nextLook;                                           // the search's throttle (see below).

        private static void Postfix()
        {
            bool won = false;
            // One character with the won flag makes the whole run count as won.
            foreach (Character character in Character.AllCharacters)
                if (character != null && character.refs != null && character.refs.stats != null && character.refs.stats.won)
                    won = true;
            Showing = won;
            Plugin.Log.LogInfo(Tag + " Run over (" + (won ? "won" : "lost") + ") - " + (won ? "the weather stays as backdrop." : "the weather goes off."));
            // Runs for both won and lost ends; Showing is already set before the cycle hears it.
            FinalAscentWeatherCycle.RunEnded(won);                                // the cycle hears the end either way.
        }

        // A new run clears the encore and the cached camera.
        internal static void Reset()
        {
            Showing = false;
            _view = null;
            _nextLook = 0;
        }

        internal static Camera ViewCamera()
        {
            if (!Showing) return null;
            // While the game's main camera is active, null is returned so that normal local
            // detection is used.
            if (MainCamera.instance != null && MainCamera.instance.gameObject.activeInHierarchy) return null;  // CR13 SC13-4: a live climber -> local detection
            if (_view != null && _view.isActiveAndEnabled) return _view;
            // Cached misses stay misses for a second.
            if (Time.unscaledTime < _nextLook) return null;
            _nextLook = Time.unscaledTime + 1f;

            // The end scene's own camera: a won run has no MainCamera behind it. The deepest camera that draws
            // to the screen - no target texture - wins.
            Camera best = null;
            foreach (Camera camera in Camera.allCameras)
                if (camera != null && camera.targetTexture == null && (best == null || camera.depth > best.depth)) best = camera;
            // Logs only when the chosen camera changes, not on every search.
            if (best != null && best != _view) Plugin.Log.LogInfo(Tag + " Encore: the weather follows the end-scene camera '" + best.name + "'.");
            return _view = best;
        }
    }

    // While the encore shows, no status is added to the characters.
    [HarmonyPatch(typeof(CharacterAfflictions), "AddStatus")]
    internal static class FinalAscentWeatherEncoreStatus
    {
        /// <summary>
        /// Returning false skips AddStatus entirely while the encore shows; at all other times the
        /// original runs.
        /// </summary>
        private static bool Prefix() { return !FinalAscentWeatherEncore.Showing; }
    }
}
