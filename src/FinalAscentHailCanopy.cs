/*
 * Keeps a list of leafy renderers near the player for hail shelter tests. Frame must be called
 * every frame to drive it. It starts a rescan on a timer or after a long move, then hands the
 * renderer array to Slice, which filters a few hundred renderers per call. The filter keeps
 * renderers within a horizontal radius whose material name looks like foliage. When a scan
 * completes, the result replaces Near and its bounds are copied into Boxes. Covers answers from
 * Near's live bounds, while Reach answers from the Boxes snapshot. Clear empties everything and
 * forces a fresh scan on the next Frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Foliage near the player that can shelter from hail.
    /// <para>
    /// The pass collects the leafy renderers within reach of the player, answers the cover and falling tests from that
    /// subset, and rescans in slices.
    /// </para>
    /// </summary>
    internal static class FinalAscentHailCanopy
    {
        private static readonly string[] LeafNames = { "leaves", "leaf", "needle", "pine", "canopy", "frond", "palm" };
        private static readonly string[] Not = { "grass", "flower", "mushroom" };

        /// <summary>
        /// Leafy's answers, keyed by material instance ID, persist across scans until Clear.
        /// </summary>
        private static readonly Dictionary<int, bool> Memo = new Dictionary<int, bool>();
        private static readonly List<Renderer> Near = new List<Renderer>();
        /// <summary>
        /// The scan in progress collects here, so Covers and Reach keep using the previous Near
        /// until the new list is whole.
        /// </summary>
        private static readonly List<Renderer> Building = new List<Renderer>();
        /// <summary>
        /// Bounds snapshot taken when a scan finishes; unlike Covers, Reach does not see later
        /// changes to the renderers.
        /// </summary>
        private static readonly List<Bounds> Boxes = new List<Bounds>();
        /// <summary>
        /// Distinct material IDs among kept renderers, used only for the log line.
        /// </summary>
        private static readonly HashSet<int> Seen = new HashSet<int>();
        private static Renderer[] _all;
        private static int _cursor;
        private static Vector3 _center;
        private static Vector3 _scanAt;
        private static float _nextAt;

        private const float Keep = 45f;
        private const float RescanEvery = 15f;

        private const float RescanMin = 4f;

        private const float Moved = 20f;
        private const int PerFrame = 300;
        private const float Inner = 0.75f;
        private const float Below = 1f;

        /// <summary>
        /// A rescan starts when its interval is up, or earlier once the player has moved far; it is taken a few hundred
        /// renderers at a time and the answers keep using the old list until the new one is whole.
        /// </summary>
        internal static void Frame(Vector3 at)
        {
            if (_all != null)
            {
                Slice();
                return;
            }
            float now = Time.unscaledTime;
            Vector3 d = at - _scanAt;
            d.y = 0f;
            // A move of over 20 m horizontally can start a scan early, but no sooner than
            // RescanMin after the last one. With _nextAt 15 s after completion, the early window
            // opens at _nextAt − 11, i.e. 4 s after completion. At start _nextAt is 0, so the
            // first call scans.
            if (now >= _nextAt || (now >= _nextAt - (RescanEvery - RescanMin) && d.sqrMagnitude > Moved * Moved))
            {
                _center = at;
                _all = UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None);
                _cursor = 0;
                Building.Clear();
                Seen.Clear();
            }
        }

        private static void Slice()
        {
            // At 300 per call, 3,000 renderers finish after ten calls.
            int to = Mathf.Min(_cursor + PerFrame, _all.Length);
            while (_cursor < to)
            {
                Renderer r = _all[_cursor];
                if (r != null && r.enabled)
                {
                    Vector3 c = r.bounds.center;
                    float dx = c.x - _center.x, dz = c.z - _center.z;
                    // The distance is horizontal only and measured from the scan's starting
                    // center; only the first shared material is tested.
                    if (dx * dx + dz * dz <= Keep * Keep && Leafy(r.sharedMaterial))
                    {
                        Building.Add(r);
                        Seen.Add(r.sharedMaterial.GetInstanceID());
                    }
                }
                _cursor++;
            }
            if (_cursor < _all.Length)
            {
                return;
            }
            Near.Clear();
            Near.AddRange(Building);
            Building.Clear();
            Boxes.Clear();
            foreach (Renderer r in Near)
            {
                Boxes.Add(r.bounds);
            }
            Plugin.Log.LogInfo($"[FinalAscent] Hailstorm canopy: {Near.Count} foliage renderers, {Seen.Count} materials " +
                               $"within {Keep:0} m.");
            // Nulling _all ends the scan; the next rescan's timer and movement check then count
            // from this scan's center.
            _all = null;
            _scanAt = _center;
            _nextAt = Time.unscaledTime + RescanEvery;
        }

        private static bool Leafy(Material m)
        {
            if (m == null)
            {
                return false;
            }
            int id = m.GetInstanceID();
            if (Memo.TryGetValue(id, out bool v))
            {
                return v;
            }
            string n = m.name;
            // Matching is case-insensitive substring: "PineBranch" is leafy, while "PalmGrass" is
            // rejected by the exclusion list.
            v = Has(n, LeafNames) && !Has(n, Not);
            Memo[id] = v;
            return v;
        }

        private static bool Has(string name, string[] parts)
        {
            foreach (string p in parts)
            {
                if (name.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool Covers(Vector3 head)
        {
            // Walking backwards lets destroyed renderers be removed from Near in place without
            // skipping an entry.
            for (int i = Near.Count - 1; i >= 0; i--)
            {
                Renderer r = Near[i];
                if (r == null)
                {
                    Near.RemoveAt(i);
                    continue;
                }
                if (!r.enabled)
                {
                    continue;
                }
                Bounds b = r.bounds;
                // The head must sit at least Below (1 m) under the bounds' top; with the top at 12
                // m, a head at 11 m qualifies but one at 11.5 m does not.
                if (head.y > b.max.y - Below) continue;

                // Only the inner 75% of each half-extent counts. With extents.x of 4, the head
                // must be within 3 m of the center on x, and likewise on z.
                if (Mathf.Abs(head.x - b.center.x) < b.extents.x * Inner &&
                    Mathf.Abs(head.z - b.center.z) < b.extents.z * Inner)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The time after which the falling stone first reaches a foliage box, or float.MaxValue if it reaches none.
        /// </summary>
        internal static float Reach(Vector3 from, Vector3 v, float g)
        {
            float t = float.MaxValue;
            float d = -v.y;
            g = Mathf.Max(g, 0.1f);
            for (int i = 0; i < Boxes.Count; i++)
            {
                Bounds b = Boxes[i];
                float under = from.y - (b.max.y - Below);
                // Solves from.y + v.y·s − g·s²/2 = top − Below for the later root. For example, d
                // = 0, g = 10 and under = 5 give s = √100 / 10 = 1 s. A stone already at or below
                // that level gets s = 0 and is tested where it is. g is floored at 0.1 to avoid
                // dividing by zero.
                float s = under <= 0f ? 0f : (Mathf.Sqrt(d * d + 2f * g * under) - d) / g;
                // A box reached no sooner than the best time so far cannot lower the result.
                if (s >= t) continue;

                // Horizontal position moves linearly with the current x and z velocity and is
                // tested against the same inner footprint as Covers.
                if (Mathf.Abs(from.x + v.x * s - b.center.x) < b.extents.x * Inner &&
                    Mathf.Abs(from.z + v.z * s - b.center.z) < b.extents.z * Inner)
                {
                    t = s;
                }
            }
            return t;
        }

        internal static void Clear()
        {
            // _nextAt = 0 makes the next Frame start a scan at once, which also resets the cursor
            // and Seen.
            Near.Clear(); Building.Clear(); Boxes.Clear(); Memo.Clear();
            _all = null; _nextAt = 0f; _scanAt = Vector3.zero;
        }
    }
}
