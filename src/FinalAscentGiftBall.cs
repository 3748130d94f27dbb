using UnityEngine;

namespace TrueFinalAscent
{
    // Marks a cactus ball that was given to a player (a ghost vote's gift) rather than thrown by
    // the weather: while one is stuck anywhere, the stuck-items check only counts what sticks to the
    // local player (FinalAscentStuckToMe).
    internal sealed class FinalAscentGiftBall : MonoBehaviour
    {
        /// <summary>The player the ball was given to.</summary>
        internal Character For;
    }
}
