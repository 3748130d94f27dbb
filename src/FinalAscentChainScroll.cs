using Zorro.Core;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System;

namespace TrueFinalAscent;

internal sealed class FinalAscentChainScroll : MonoBehaviour, IScrollHandler
{
    private const float Speed = 14f;
    private const float Edge = 6f;

    private ScrollRect _scroll;
    private float _step;
    // The lift we are trying to reach, and the lift we saw last frame.
    private float _want;
    private float _last;
    private GameObject _seen;
    private readonly Vector3[] _corners = new Vector3[4];

    // When set, the wheel does nothing.
    internal bool Frozen;

    internal void Install(ScrollRect scroll, float step)
    {
        _scroll = scroll;
        _step = step;
        // We write the lift ourselves; a running inertial drift
        // would only fight that.
        scroll.scrollSensitivity = 0f;
    }

    /// <summary>
    /// Scrollable distance; zero when the content fits in the viewport, so every clamp pins the
    /// lift at zero.
    /// </summary>
    internal float Room => _scroll == null
        ? 0f
        : Mathf.Max(0f, _scroll.content.rect.height - _scroll.viewport.rect.height);

    /// <summary>
    /// Content moves down as its anchored y goes negative, so lift is the negated y and is zero at
    /// the top.
    /// </summary>
    private float Lift => -_scroll.content.anchoredPosition.y;

    private void SetLift(float lift)
    {
        Vector2 p = _scroll.content.anchoredPosition;
        _scroll.content.anchoredPosition = new Vector2(p.x, -lift);
        // Remember what we wrote so LateUpdate can tell our moves from anyone else's.
        _last = lift;
    }

    // Show a lift at once and travel no further.
    internal void Jump(float lift)
    {
        if (_scroll == null)
        {
            return;
        }
        _scroll.StopMovement();
        _want = Mathf.Clamp(lift, 0f, Room);
        SetLift(_want);
    }

    // Set the lift to glide towards.
    internal void Glide(float lift)
    {
        if (_scroll == null)
        {
            return;
        }
        _scroll.StopMovement();
        _want = Mathf.Clamp(lift, 0f, Room);
    }

    // Move the target lift just far enough that the item sits inside
    // the viewport, with a small margin at each edge.
    internal void Reveal(RectTransform target)
    {
        if (_scroll == null || target == null)
        {
            return;
        }
        RectTransform view = _scroll.viewport;
        target.GetWorldCorners(_corners);
        // Where each end of the item will sit once the glide that is
        // already under way has finished, so the glide and this call
        // agree on a single outcome rather than fighting for it.
        float ahead = _want - Lift;
        // Corner 0 is bottom-left and corner 1 top-left in world space; subtracting ahead shifts
        // both by the pending glide, e.g. want 120 with lift 100 moves an item top at 40 to 20.
        float bottom = view.InverseTransformPoint(_corners[0]).y - ahead;
        float top = view.InverseTransformPoint(_corners[1]).y - ahead;
        Rect rect = view.rect;
        if (top > rect.yMax - Edge)
        {
            _want += top - (rect.yMax - Edge);
        }
        else if (bottom < rect.yMin + Edge)
        {
            _want -= (rect.yMin + Edge) - bottom;
        }
        _want = Mathf.Clamp(_want, 0f, Room);
    }

    // Shift the target lift by an amount; the glide covers the distance.
    internal void Nudge(float by)
    {
        if (_scroll != null)
        {
            _want = Mathf.Clamp(_want + by, 0f, Room);
        }
    }

    // Scroll so a whole band of the content is in view, or as much of
    // it as fits.
    internal void RevealRange(float bottom, float top)
    {
        if (_scroll == null)
        {
            return;
        }
        float height = _scroll.viewport.rect.height;
        // The band is measured in lift units from the content top, so the window in view is want
        // to want plus viewport height.
        if (top > _want + height - Edge)
        {
            _want = top - height + Edge;
        }
        else if (bottom < _want + Edge)
        {
            _want = bottom - Edge;
        }
        _want = Mathf.Clamp(_want, 0f, Room);
    }

    // At most one notch per event, each worth one step.
    public void OnScroll(PointerEventData data)
    {
        if (_scroll == null || Frozen)
        {
            return;
        }
        // Large trackpad or fast-wheel deltas are capped, so one event never moves more than one
        // step.
        float notches = Mathf.Clamp(data.scrollDelta.y, -1f, 1f);
        _want = Mathf.Clamp(_want + notches * _step, 0f, Room);
    }

    private void LateUpdate()
    {
        if (_scroll == null)
        {
            return;
        }
        // Follow the selection when it moves to something in the list.
        EventSystem es = EventSystem.current;
        GameObject selected = es != null ? es.currentSelectedGameObject : null;
        if (selected != _seen)
        {
            _seen = selected;
            // A dropdown's own list is a panel of its own, not part
            // of this one.
            if (selected != null
                && selected.transform.IsChildOf(_scroll.content)
                && !InDropList(selected.transform))
            {
                Reveal(selected.transform as RectTransform);
            }
        }

        float lift = Lift;
        // A gap over half a unit from the lift we last wrote means another script or the drag
        // moved the content, so the target is taken from there instead of pulling back.
        if (Mathf.Abs(lift - _last) > 0.5f)
        {
            // Somebody else moved the list.
            _want = lift;
        }
        _want = Mathf.Clamp(_want, 0f, Room);

        // Exponential easing keyed to unscaled time, so the glide runs the same at any frame rate
        // and while the game is paused; at 60 fps each frame covers about a fifth of the rest.
        float next = Mathf.Lerp(lift, _want, 1f - Mathf.Exp(-Speed * Time.unscaledDeltaTime));
        // Snap when within a quarter unit, otherwise the lerp would approach the target forever.
        if (Mathf.Abs(next - _want) < 0.25f)
        {
            next = _want;
        }
        if (Mathf.Abs(next - lift) > 0.001f)
        {
            SetLift(next);
        }
        else
        {
            // No write this frame, so record the observed lift to keep the outside-move test
            // accurate.
            _last = lift;
        }
    }

    private static bool InDropList(Transform t)
    {
        for (Transform u = t; u != null; u = u.parent)
        {
            // Matched by object name, so a renamed list would no longer be excluded.
            if (u.name == "Dropdown List")
            {
                return true;
            }
        }
        return false;
    }
}

[HarmonyPatch(typeof(BoardingPass), "OnClose")]
internal static class FinalAscentSetupWindowPassClosePatch
{
    private static void Postfix()
    {
        FinalAscentSetupWindow.CloseWithPass();
    }
}

// Turns wheel notches into whole steps and consumes the scroll event.
internal sealed class FinalAscentWheelStep : MonoBehaviour, IScrollHandler
{
    internal Action<int> OnStep;
    private float _carry;

    public void OnScroll(PointerEventData data)
    {
        float notches = Mathf.Clamp(data.scrollDelta.y, -1f, 1f);
        // A reversal of direction drops any leftover fraction so the first notch the other way
        // steps at once; same-direction input accumulates, so two half-notches give one step.
        _carry = notches * _carry < 0f ? notches : _carry + notches;
        // The slightly-below-one bound lets float noise in a full notch still count as a step.
        while (Mathf.Abs(_carry) >= 0.999f)
        {
            int step = _carry > 0f ? 1 : -1;
            _carry -= step;
            OnStep?.Invoke(step);
        }
        // Consuming the event keeps it from also scrolling an enclosing list.
        data.Use();
    }
}

[HarmonyPatch(typeof(MenuWindow), "Update")]
internal static class FinalAscentSetupEscPatch
{
    private static void Prefix(MenuWindow __instance)
    {
        // Only while an overlay is open over the boarding pass.
        if (!FinalAscentSetupWindow.HasOverlay || __instance is not BoardingPass)
        {
            return;
        }

        // A pause or cancel press closes the top overlay. The flags are
        // spent so the boarding pass does not also react to them.
        Character character = Character.localCharacter;
        UIInputHandler input = Singleton<UIInputHandler>.Instance;
        bool outward = character != null && character.input.pauseWasPressed;
        bool home = input != null && input.cancelWasPressed;
        if (!outward && !home)
        {
            return;
        }

        FinalAscentSetupWindow.EndTopOverlay();
        // Each flag is cleared only if it was the one pressed, and only after the overlay has
        // closed.
        if (outward)
        {
            character.input.pauseWasPressed = false;
        }
        if (home)
        {
            input.cancelWasPressed = false;
        }
    }
}

[HarmonyPatch(typeof(PauseMenuHandler), "OnEnable")]
internal static class FinalAscentSummitPanelPatch
{
    private static void Postfix(PauseMenuHandler __instance)
    {
        FinalAscentSummitPanel.Ensure(__instance.transform);
    }
}
