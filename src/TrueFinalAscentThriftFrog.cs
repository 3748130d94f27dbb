using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

// Camera queries: the eye position, the view direction and a cone that covers the whole
// view frustum plus a margin.
internal static class FinalAscentThriftView
{
    private const float MarginDeg = 20f;
    internal const float Reach = 200f;

    // The Camera component is cached for as long as the MainCamera instance is unchanged.
    private static MainCamera _owner;
    private static Camera _camera;
    private static bool _seen;

    private static Vector3 _eye;
    private static Vector3 _ahead;
    private static float _half; // cone half-angle covering the frustum, plus the margin

    internal static bool Seen => _seen;
    internal static Vector3 Eye => _eye;

    internal static void Refresh()
    {
        MainCamera main = MainCamera.instance;
        if (main != _owner)
        {
            _owner = main;
            _camera = main != null ? main.GetComponent<Camera>() : null;
        }
        _seen = _camera != null;
        if (!_seen)
        {
            return;
        }
        Transform view = _camera.transform;
        _eye = view.position;
        _ahead = view.forward;
        // A corner is the frustum's widest direction, so the cone must reach the corners.
        float ty = Mathf.Tan(_camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        float tx = ty * _camera.aspect;
        // Example: a 60 degree field of view at 16:9 gives about 49.6 degrees to the corner, so
        // 69.6 with the margin. The cap below pi keeps the cone from covering the whole sphere.
        _half = Mathf.Min(
            Mathf.Atan(Mathf.Sqrt(ty * ty + tx * tx)) + MarginDeg * Mathf.Deg2Rad,
            Mathf.PI * 0.999f);
    }

    // The cone test covers the whole sphere, not just its centre: the sphere's own angular
    // radius is added to the cone.
    internal static bool InView(Vector3 centre, float radius, float extraDeg)
    {
        if (!_seen)
        {
            // With no camera, everything counts as in view, so nothing gets skipped.
            return true;
        }
        Vector3 to = centre - _eye;
        float distance = to.magnitude;
        // A very small distance would make the division below unstable, so it counts as inside.
        if (distance <= radius || distance < 1e-3f)
        {
            return true; // the eye is inside the sphere
        }
        float aim = Mathf.Acos(Mathf.Clamp(Vector3.Dot(_ahead, to) / distance, -1f, 1f));
        // The asin term adds the angle the sphere itself spans as seen from the eye.
        return aim <= _half + extraDeg * Mathf.Deg2Rad + Mathf.Asin(Mathf.Min(1f, radius / distance));
    }

    // Distance from the eye to the sphere's surface.
    internal static float Gap(Vector3 centre, float radius)
    {
        // With no camera the gap is 0, the nearest possible answer.
        return _seen ? Mathf.Max(0f, Vector3.Distance(centre, _eye) - radius) : 0f;
    }
}

// Character positions, read once per frame into a reused array. Anything unsure answers
// near, so the worst the list can do is let the vanilla code run.
internal static class FinalAscentThriftWorld
{
    // True when any character is within range of the point.
    internal static bool AnyWithin(Vector3 point, float range)
    {
        Refresh();
        if (_unsure)
        {
            return true;
        }
        // Compared squared, and the limit is inclusive: a character exactly at range counts as
        // within it.
        float limit = range * range;
        for (int i = 0; i < _count; i++)
        {
            if ((_at[i] - point).sqrMagnitude <= limit)
            {
                return true;
            }
        }
        return false;
    }

    private static Vector3[] _at = new Vector3[8];
    private static int _count;
    private static bool _unsure;
    private static int _frame = -1;

    private static void Refresh()
    {
        int frame = FinalAscentThrift.FrameNo;
        // Positions are read at most once per frame, however many frogs ask.
        if (frame == _frame)
        {
            return;
        }
        _frame = frame;
        _count = 0;
        _unsure = false;

        List<Character> all = Character.AllCharacters;
        for (int i = 0; i < all.Count; i++)
        {
            Character one = all[i];
            if (one == null)
            {
                continue;
            }
            try
            {
                if (_count == _at.Length)
                {
                    // Doubling keeps the number of resizes logarithmic as the character count
                    // grows.
                    Array.Resize(ref _at, _at.Length * 2);
                }
                _at[_count++] = one.Center;
            }
            catch (Exception)
            {
                // A position that cannot be read makes every answer this frame near.
                _unsure = true;
            }
        }
    }
}
