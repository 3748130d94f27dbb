using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// The register of moved roots: every block, camp or piece the builder shifts is registered with the
    /// offset it was moved by, so world queries made by the game's steps can be computed back to where the
    /// piece was authored. A registered root turned away from upright (a descending copy, half turned) puts
    /// everything under it "under a turn".
    /// </summary>
    internal static class FinalAscentWorld
    {
        /// <summary>The registered roots and the offsets they were moved by.</summary>
        private static readonly Dictionary<Transform, Vector3> Offsets = new Dictionary<Transform, Vector3>();

        /// <summary>Memo of the nearest registered root above a transform (null: none).</summary>
        private static readonly Dictionary<Transform, Transform> Nearest = new Dictionary<Transform, Transform>();

        /// <summary>Registers (or re-registers) a root with the offset it was moved by.</summary>
        internal static void Register(Transform root, Vector3 offset)
        {
            if (root == null) return;
            Offsets[root] = offset;
            // A new root may now be the nearest one for parts already looked up.
            Nearest.Clear();
        }

        /// <summary>Forgets every registered root.</summary>
        internal static void Clear()
        {
            Offsets.Clear();
            Nearest.Clear();
        }

        /// <summary>Drops the nearest-root memo; returns how many entries it held.</summary>
        internal static int TrimCache()
        {
            int count = Nearest.Count;
            Nearest.Clear();
            return count;
        }

        /// <summary>The offset registered for exactly this transform.</summary>
        internal static bool TryOwn(Transform t, out Vector3 offset)
        {
            offset = Vector3.zero;
            return t != null && Offsets.TryGetValue(t, out offset);
        }

        /// <summary>The offset of the nearest registered root at or above this transform.</summary>
        internal static bool TryNearest(Transform t, out Vector3 offset)
        {
            Transform root = RootOf(t);
            if (root != null && Offsets.TryGetValue(root, out offset)) return true;
            offset = Vector3.zero;
            return false;
        }

        /// <summary>Adds a shift to every root registered below a part (the part itself not included).</summary>
        internal static void ShiftBelow(Transform part, Vector3 shift)
        {
            if (part == null || shift == Vector3.zero) return;
            var below = new List<Transform>();
            foreach (KeyValuePair<Transform, Vector3> pair in Offsets)
                if (pair.Key != null && pair.Key != part && pair.Key.IsChildOf(part)) below.Add(pair.Key);
            foreach (Transform t in below) Offsets[t] += shift;
        }

        /// <summary>Whether any registered root stands turned away from upright.</summary>
        internal static bool AnyTurned
        {
            get
            {
                foreach (Transform root in Offsets.Keys)
                    if (Turned(root)) return true;
                return false;
            }
        }

        /// <summary>Whether the nearest registered root at or above this transform stands turned.</summary>
        internal static bool UnderTurn(Transform t)
        {
            return Turned(RootOf(t));
        }

        private static bool Turned(Transform root)
        {
            if (root == null) return false;
            Vector3 up = root.rotation * Vector3.up;
            Vector3 forward = root.rotation * Vector3.forward;
            // Upright and facing +z as authored; a half turn about y faces -z.
            return up.y < 0.999f || forward.z < 0.999f;
        }

        private static Transform RootOf(Transform t)
        {
            if (t == null) return null;
            if (Nearest.TryGetValue(t, out Transform known) && (known == null || Offsets.ContainsKey(known))) return known;
            Transform found = null;
            for (Transform at = t; at != null; at = at.parent)
            {
                if (Offsets.ContainsKey(at))
                {
                    found = at;
                    break;
                }
            }
            Nearest[t] = found;
            return found;
        }
    }
}
