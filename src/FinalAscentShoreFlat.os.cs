using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentShoreFlat
    {
        /// <summary>
        /// The state of one reef being laid out: its seed, centre and reach, the discs it must keep clear
        /// of, the gathering of those discs and the seeded order of its lobes.
        /// </summary>
        internal sealed class os
        {
            /// <summary>The reef's seed.</summary>
            internal uint rs;
            /// <summary>The reef's centre (x, z).</summary>
            internal Vector2 c;
            /// <summary>The reef's reach from its centre.</summary>
            internal float reach;
            /// <summary>The discs (x, z, radius) the reef keeps clear of.</summary>
            internal List<Vector3> clear;

            /// <summary>Adds a disc to keep clear of, when it comes within the reef's reach.</summary>
            internal void dds(float x, float z, float r)
            {
                if (clear == null) clear = new List<Vector3>();
                float dx = x - c.x, dz = z - c.y, within = reach + r;
                if (dx * dx + dz * dz < within * within) clear.Add(new Vector3(x, z, r));
            }

            /// <summary>Orders two lobes by the reef's seeded roll for each; ties by lobe number, so every client sorts alike.</summary>
            internal int ddr(int a, int b)
            {
                int order = FinalAscentSummitScree.Roll(rs, 100 + a).CompareTo(FinalAscentSummitScree.Roll(rs, 100 + b));
                return order != 0 ? order : a.CompareTo(b);
            }
        }
    }
}
