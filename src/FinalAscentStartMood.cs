using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// The start mood of a run whose first dome is the Citadel: while the local player is still in front
    /// of <see cref="Front"/> (z below it) the chain's start mood is held; once the player has passed it,
    /// the component removes itself.
    /// </summary>
    internal sealed class FinalAscentStartMood : MonoBehaviour
    {
        /// <summary>The z the start area ends at, in world space.</summary>
        internal float Front;

        private float _next;
        private bool _applied;

        private void Update()
        {
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.5f;
            Character me = Character.localCharacter;
            if (me == null) return;
            if (me.Center.z >= Front)
            {
                Destroy(this);
                return;
            }
            if (_applied) return;
            _applied = true;
            FinalAscentSegments.ApplyStartMood();
        }
    }
}
