using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Watches a start pond's water zone for its first <see cref="Frames"/> frames: when something moves
    /// the zone away from where the camp put it, it is put back and the move is logged once. Then the
    /// watch removes itself.
    /// </summary>
    internal sealed class FinalAscentStartPondWatch : MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";

        internal WaterZone Zone;
        internal MeshRenderer Plane;
        /// <summary>The pond's number (from 1), for the log.</summary>
        internal int Number;
        /// <summary>Where the camp put the zone.</summary>
        internal Vector3 Expected;
        /// <summary>How many frames to watch.</summary>
        internal int Frames;

        private int _seen;
        private bool _told;

        private void LateUpdate()
        {
            if (Zone == null || _seen++ >= Frames)
            {
                Destroy(this);
                return;
            }
            Vector3 at = Zone.transform.position;
            if ((at - Expected).sqrMagnitude <= 1e-4f) return;
            if (!_told)
            {
                _told = true;
                Plugin.Log.LogWarning(string.Format(CultureInfo.InvariantCulture,
                    "{0} Start pond {1}: water zone moved from {2} to {3} in frame {4} - put back.",
                    Tag, Number, FinalAscentBuilder.Fmt(Expected), FinalAscentBuilder.Fmt(at), _seen));
            }
            Zone.transform.position = Expected;
        }
    }
}
