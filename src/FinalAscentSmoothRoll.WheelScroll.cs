/*
 * Replaces the ScrollRect's built-in wheel scrolling with an eased glide: Install turns off the
 * built-in wheel response and attaches this handler, OnScroll moves a target offset, and
 * LateUpdate eases the content toward that target on unscaled time.
 */
using BepInEx;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TrueFinalAscent;

/// <summary>
/// Smooth wheel scrolling for the settings list: each wheel notch moves the target
/// position by a fixed step, and the content glides toward it every frame.
/// </summary>
internal sealed class FinalAscentSmoothRoll : MonoBehaviour, IScrollHandler
{
    private const float Step = 26f;

    private const float Speed = 16f;

    private ScrollRect _scroll;

    private float _want;

    private float _last;

    internal static void Install(ScrollRect scroll)
    {
        if (scroll == null)
        {
            return;
        }

        // With zero sensitivity, ScrollRect no longer moves on the wheel, so only this component
        // does.
        scroll.scrollSensitivity = 0f;
        scroll.gameObject.AddComponent<FinalAscentSmoothRoll>()._scroll = scroll;
    }

    public void OnScroll(PointerEventData data)
    {
        if (_scroll == null || _scroll.content == null)
        {
            return;
        }

        // One notch per event, whatever delta the device reports; wheel up lowers the target.
        float notch = Mathf.Clamp(data.scrollDelta.y, -1f, 1f);
        _want = Mathf.Clamp(_want - (notch * Step), 0f, Room());
    }

    private float Room()
    {
        RectTransform view = _scroll.viewport != null ? _scroll.viewport : _scroll.transform as RectTransform;
        float height = view != null ? view.rect.height : 0f;
        // Content height minus viewport height, never below zero: 800 in 500 gives 0..300.
        return Mathf.Max(0f, _scroll.content.rect.height - height);
    }

    private void LateUpdate()
    {
        if (_scroll == null || _scroll.content == null)
        {
            return;
        }

        Vector2 pos = _scroll.content.anchoredPosition;
        // A jump since the last frame means a drag or scrollbar moved the content, so the target
        // follows it.
        if (Mathf.Abs(pos.y - _last) > 0.5f)
        {
            _want = Mathf.Clamp(pos.y, 0f, Room());
        }

        // At 1/60 s this covers 1 − e^(−16/60) ≈ 23% of the remaining gap each frame.
        float next = Mathf.Lerp(pos.y, _want, 1f - Mathf.Exp(-Speed * Time.unscaledDeltaTime));
        if (Mathf.Abs(next - _want) < 0.25f)
        {
            next = _want;
        }

        _scroll.content.anchoredPosition = new Vector2(pos.x, next);
        _last = next;
    }
}
