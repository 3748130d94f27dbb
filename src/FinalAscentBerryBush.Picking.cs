/*
 * Turns a grown bush into one interaction target that stands for its hanging berries. Wrap gets
 * the plot's slot-to-berry dictionary by reference, so berries the garden removes drop out of
 * picking at once. It also adds a solid sphere that starts disabled; Update enables it after the
 * delay and then disables itself, and Soften keeps it off for good. Every interaction call goes
 * through Pick, which picks one berry per frame and caches it, so IsInteractible, Interact and
 * Center agree within a frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    // A grown bush with real berries on its spawn spots. Interacting with
    // it takes the berry being looked at. One broad sphere on the map
    // layer turns solid a moment after the bush is planted.
    internal sealed class FinalAscentBerryBush : MonoBehaviour, IInteractible
    {
        private const float Radius = 1.7f;
        private SphereCollider _hull;
        /// <summary>
        /// Slot index to berry, the same instance as the plot's Hanging; a destroyed berry reads as
        /// null and Pick skips it.
        /// </summary>
        private Dictionary<int, FinalAscentFood> _hanging;
        /// <summary>
        /// Time.time at which the hull turns solid; Soften sets float.MaxValue, so that time is
        /// never reached.
        /// </summary>
        private float _solidAt;

        /// <summary>
        /// Called once, right after the component is added; it moves the whole bush object, not
        /// only the hull, onto the Map layer.
        /// </summary>
        internal void Wrap(Dictionary<int, FinalAscentFood> hanging)
        {
            _hanging = hanging;
            _hull = gameObject.AddComponent<SphereCollider>();
            _hull.radius = Radius;
            _hull.center = Vector3.zero;
            _hull.isTrigger = false;
            // Starts disabled; Update turns it on 1.4 seconds after Wrap.
            _hull.enabled = false;
            gameObject.layer = LayerMask.NameToLayer("Map");
            _solidAt = Time.time + 1.4f;
        }

        /// <summary>
        /// Used when the plot is removed; raising _solidAt first stops a still-running Update from
        /// enabling the hull again.
        /// </summary>
        internal void Soften()
        {
            _solidAt = float.MaxValue;
            if (_hull != null)
            {
                _hull.enabled = false;
            }
        }

        /// <summary>
        /// Polls each frame until the delay passes, enables the hull once, then disables the
        /// component so Update stops running.
        /// </summary>
        private void Update()
        {
            if (Time.time < _solidAt)
            {
                return;
            }

            if (_hull != null)
            {
                _hull.enabled = true;
            }

            enabled = false;
        }

        /// <summary>
        /// -1 never equals a real frame count, so the first Pick always computes.
        /// </summary>
        private int _pickFrame = -1;
        private FinalAscentFood _pick;

        // The berry nearest the point the camera hits on the hull, or else
        // the one nearest the view direction; read once per frame.
        private FinalAscentFood Pick()
        {
            if (_pickFrame == Time.frameCount)
            {
                return _pick;
            }

            _pickFrame = Time.frameCount;
            _pick = null;
            if (_hanging == null || MainCamera.instance == null)
            {
                return null;
            }

            var camera = MainCamera.instance.transform;
            RaycastHit hit = default;
            // Only an enabled hull is hit-tested, within 6 units; before it turns solid or after
            // Soften the angle fallback is used.
            bool hovered = _hull != null && _hull.enabled &&
                           _hull.Raycast(
                               new Ray(camera.position, camera.forward),
                               out hit, 6f);
            Vector3 struck = hit.point;
            float best = float.MaxValue;
            foreach (var food in _hanging.Values)
            {
                if (food == null)
                {
                    continue;
                }

                Vector3 at = food.Middle();
                // The two scores are never mixed in one frame. With a hit, berries 0.3 and 0.5
                // units from the point score 0.09 and 0.25, so the first wins. Without one,
                // degrees off the view direction decide.
                float score = hovered
                    ? (at - struck).sqrMagnitude
                    : Vector3.Angle(camera.forward, at - camera.position);
                if (score < best)
                {
                    best = score;
                    _pick = food;
                }
            }

            return _pick;
        }

        public bool IsInteractible(Character interactor)
        {
            var food = Pick();
            return food != null && food.IsInteractible(interactor);
        }

        public void Interact(Character interactor)
        {
            var food = Pick();
            if (food != null)
            {
                food.Interact(interactor);
            }
        }

        public void HoverEnter()
        {
        }

        public void HoverExit()
        {
        }

        /// <summary>
        /// Falls back to the bush origin when nothing is left hanging.
        /// </summary>
        public Vector3 Center()
        {
            var food = Pick();
            return food != null ? food.Middle() : transform.position;
        }

        public Transform GetTransform()
        {
            return transform;
        }

        public string GetInteractionText()
        {
            return FinalAscentFoodLook.EatText();
        }

        public string GetName()
        {
            return "";
        }
    }
}
