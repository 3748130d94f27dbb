using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Measures the first frames after the start camp is switched on (what the camp costs to draw) and
    /// logs their average and slowest frame once, then removes itself.
    /// </summary>
    internal sealed class FinalAscentStartFrames : MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>Frames measured.</summary>
        private const int Count = 120;

        private int _frames;
        private float _total;
        private float _slowest;

        private void Update()
        {
            float dt = Time.unscaledDeltaTime;
            // The first frame carries the build itself and is left out.
            if (_frames++ == 0) return;
            _total += dt;
            _slowest = Mathf.Max(_slowest, dt);
            if (_frames <= Count) return;
            Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture, "{0} Start camp: first {1} frames {2:F1} ms on average, slowest {3:F1} ms.",
                Tag, Count, 1000f * _total / Count, 1000f * _slowest));
            Destroy(this);
        }
    }
}
