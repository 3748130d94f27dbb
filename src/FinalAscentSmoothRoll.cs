/*
 * Replaces the pause-menu list's wheel scrolling with a glide. Each wheel event moves a target by
 * a fixed step, and LateUpdate eases the content toward that target every frame. _last lets
 * LateUpdate notice moves made by anything else and adopt them as the new target.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace TrueFinalAscent
{
    /// <summary>Smooth trackpad scroll for the PauseMenu requirement list (arrow keys stay the vanilla 30 px steps).
    /// Vanilla wheel scroll moves a fixed 30 px per tick and jumps between positions on microscrolling.
    /// Each wheel tick adds a fixed 26 px to a target, which you then glide to. The fixed step makes
    /// delta speed irrelevant (a light flick and a hard one move the same).</summary>
    internal sealed class FinalAscentSmoothRoll : MonoBehaviour, IScrollHandler
    {
        private const float Step  = 26f;
        /// <summary>
        /// Easing rate per second. Each frame closes 1 - e^(-16·dt) of the gap, about 23% at 60
        /// fps, regardless of frame rate.
        /// </summary>
        private const float Speed = 16f;
        private ScrollRect _scroll;
        private float _want, _last;

        internal static void Install(ScrollRect scroll)
        {
            if (scroll == null) return;
            scroll.scrollSensitivity = 0f;                          // vanilla 30 px per wheel tick off
            scroll.gameObject.AddComponent<FinalAscentSmoothRoll>()._scroll = scroll;
        }

        public void OnScroll(PointerEventData data)
        {
            if (_scroll == null || _scroll.content == null) return;
            // Only the sign counts, up to one unit, so a delta of -3 acts like -1 and raises the
            // target by 26.
            float dir = Mathf.Clamp(data.scrollDelta.y, -1f, 1f);
            _want = Mathf.Clamp(_want - dir * Step, 0f, Room());
        }

        /// <summary>
        /// Scrollable height is content height minus viewport height, never negative, so 900 - 400
        /// = 500. The ScrollRect's own rect is used when no viewport is set.
        /// </summary>
        private float Room()
        {
            RectTransform vp = _scroll.viewport != null ? _scroll.viewport : _scroll.transform as RectTransform;
            float h = vp != null ? vp.rect.height : 0f;
            return Mathf.Max(0f, _scroll.content.rect.height - h);
        }

        private void LateUpdate()
        {
            if (_scroll == null || _scroll.content == null) return;
            Vector2 pos = _scroll.content.anchoredPosition;
            // A jump of more than half a pixel since the last frame means something else moved the
            // content.
            if (Mathf.Abs(pos.y - _last) > 0.5f) _want = Mathf.Clamp(pos.y, 0f, Room());   // arrow keys or list rebuild
            float y = Mathf.Lerp(pos.y, _want, 1f - Mathf.Exp(-Speed * Time.unscaledDeltaTime));
            // Snaps the final quarter pixel so the exponential easing ends exactly on target.
            if (Mathf.Abs(y - _want) < 0.25f) y = _want;
            _scroll.content.anchoredPosition = new Vector2(pos.x, y);
            _last = y;
        }
    }
}
