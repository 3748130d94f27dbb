using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        /// <summary>
        /// The state of one lattice mesh build, shared by ref: the lattice and its green split, the
        /// vertex and cut caches, the mesh lists, the clip scratch and which side (green or plain) is kept.
        /// </summary>
        private struct LatticeBuild
        {
            internal FlatLattice lat;
            internal FlatGreenSplit split;
            internal bool green;
            internal Dictionary<long, int> at;
            internal Dictionary<ValueTuple<long, long>, int> cuts;
            internal List<Vector3> verts;
            internal List<Vector3> normals;
            internal List<Vector2> uv;
            internal List<int> tris;
            internal List<int> poly;
            internal int[] ci;
            internal int[] cj;
        }
    }
}
