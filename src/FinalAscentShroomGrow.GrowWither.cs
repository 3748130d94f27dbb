/*
 * Grows an object from zero to its authored scale over 1.4 s with smoothstep, then disables
 * itself. Wither reverses the animation and destroys the object. When
 * FinalAscentCatchUp.JustArrived is set, the object appears at full size at once.
 */
using UnityEngine;

namespace TrueFinalAscent
{
    internal sealed class FinalAscentShroomGrow : MonoBehaviour
    {
        private const float Beat = 1.4f;

        private Vector3 _full;
        private float _began;
        private bool _withering;
        private float _from;

        private void Awake()
        {
            _full = transform.localScale;
            _began = Time.time;
            if (FinalAscentCatchUp.JustArrived)
            {
                enabled = false;
                return;
            }
            transform.localScale = Vector3.zero;
        }

        /// <summary>
        /// When the animation is idle the new scale is applied directly; while it runs, Update
        /// picks the new _full up on the next frame.
        /// </summary>
        internal void Shrink(float factor)
        {
            _full *= factor;
            if (!enabled)
            {
                transform.localScale = _full;
            }
        }

        internal void Wither()
        {
            if (_withering)
            {
                return;
            }
            // Withering starts from the progress reached so far. Example: Wither 0.7 s after spawn
            // gives _from 0.5, so the object shrinks away over 0.7 s.
            _from = Mathf.Clamp01((Time.time - _began) / Beat);
            _began = Time.time;
            _withering = true;
            enabled = true;
        }

        private void Update()
        {
            float t = (Time.time - _began) / Beat;
            if (_withering)
            {
                float left = _from - t;
                if (left <= 0f)
                {
                    enabled = false;
                    Object.Destroy(gameObject);
                    return;
                }
                transform.localScale = _full * Mathf.SmoothStep(0f, 1f, left);
                return;
            }
            if (t >= 1f)
            {
                transform.localScale = _full;
                enabled = false;
                return;
            }
            transform.localScale = _full * Mathf.SmoothStep(0f, 1f, t);
        }
    }
}
