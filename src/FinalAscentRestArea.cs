using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Drives the rest pause once per frame.
    /// </summary>
    internal sealed class FinalAscentRestDriver : MonoBehaviour
    {
        private void Update()
        {
            // Only runs while this component is on an active object.
            FinalAscentRestPause.Tick();
        }
    }

    /// <summary>A held spot.</summary>
    internal sealed class FinalAscentRestArea : MonoBehaviour
    {
        /// <summary>Horizontal reach around the spot.</summary>
        internal float Radius = 12f;

        /// <summary>Vertical reach below and above the spot.</summary>
        internal float Below = 3f;
        /// <summary>
        /// The zone is asymmetric: 3 below and 9 above the spot by default.
        /// </summary>
        internal float Above = 9f;

        internal string Label = "";
        /// <summary>
        /// -1 is the default while no place has been assigned.
        /// </summary>
        internal int Place = -1;

        internal bool Holds(Vector3 at)
        {
            return FinalAscentRestPause.Inside(transform.position, Radius, Below, Above, at);
        }
    }
}
