/*
 * Presents a cluster of hanging berries as one interactible and sends each query to a single berry
 * chosen by where the camera looks. Wrap adds a solid sphere hull that switches on after a delay
 * in Update, unless Soften turns it off for good. Pick caches its choice once per frame, so
 * IsInteractible, Interact and Center in the same frame agree on one berry.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    // One shared target for a bush cluster: it wraps the group and forwards every interaction
    // to the berry the eye actually lands nearest (Pick).
    internal sealed class FinalAscentBerryBush : MonoBehaviour, IInteractible
    {
        const float Radius = 1.7f; // covers the bush plus a wide berry
        SphereCollider _hull;
        Dictionary<int, FinalAscentFood> _hanging;
        float _solidAt;
        int _pickFrame = -1;
        FinalAscentFood _pick;

        internal void Wrap(Dictionary<int, FinalAscentFood> hanging)
        {
            _hanging = hanging;
            _hull = gameObject.AddComponent<SphereCollider>();
            _hull.radius = Radius;
            _hull.center = Vector3.zero;
            _hull.isTrigger = false;
            _hull.enabled = false;
            gameObject.layer = LayerMask.NameToLayer("Map"); // stand off it rather than through it
            // The hull stays off for 1.4 s. Once that time passes, Update enables it and then
            // disables itself, so the check stops running.
            _solidAt = Time.time + 1.4f;
        }

        internal void Soften()
        {
            // MaxValue means Update's time check never passes, so the hull stays off.
            _solidAt = float.MaxValue;
            if (_hull != null) _hull.enabled = false;
        }

        void Update()
        {
            if (Time.time < _solidAt) return;
            if (_hull != null) _hull.enabled = true;
            enabled = false;
        }

        // The berry nearest where the hull is struck - or, off the hull, where the look angles.
        FinalAscentFood Pick()
        {
            if (_pickFrame == Time.frameCount) return _pick;
            _pickFrame = Time.frameCount;
            _pick = null;
            if (_hanging == null || MainCamera.instance == null) return null;
            Transform eye = MainCamera.instance.transform;
            RaycastHit hit = default;
            // Only a live hull is raycast, reaching 6 units along the view. On a miss, berries are
            // ranked by view angle instead.
            bool struck = _hull != null && _hull.enabled && _hull.Raycast(new Ray(eye.position, eye.forward), out hit, 6f);
            Vector3 hitPoint = hit.point;
            float best = float.MaxValue;
            foreach (FinalAscentFood f in _hanging.Values)
            {
                if (f == null) continue;
                Vector3 m = f.Middle();
                // Squared distance and degrees are never compared with each other, since struck is
                // fixed for the whole loop.
                float d = struck ? (m - hitPoint).sqrMagnitude
                                 : Vector3.Angle(eye.forward, m - eye.position);
                if (d < best) { best = d; _pick = f; }
            }
            return _pick;
        }

        public bool IsInteractible(Character interactor)
        {
            FinalAscentFood f = Pick();
            return f != null && f.IsInteractible(interactor);
        }

        public void Interact(Character interactor)
        {
            FinalAscentFood f = Pick();
            if (f != null) f.Interact(interactor);
        }

        public void HoverEnter() { }
        public void HoverExit() { }
        /// <summary>
        /// Falls back to the bush's own position when no berry remains.
        /// </summary>
        public Vector3 Center() { FinalAscentFood f = Pick(); return f != null ? f.Middle() : transform.position; }
        public Transform GetTransform() { return transform; }
        public string GetInteractionText() { return FinalAscentFoodLook.EatText(); }
        public string GetName() { return ""; }
    }
}
