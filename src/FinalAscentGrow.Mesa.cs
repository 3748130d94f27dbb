using System.IO;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent;

internal static partial class FinalAscentGrow
{
    /// <summary>
    /// One spawner for the mesa's decorations: its path, where it stands and
    /// faces, its area and count.
    /// </summary>
    internal sealed class MesaSpawner
    {
        internal string Path;
        internal Vector3 Position, Up, Forward;
        internal Vector2 Area;
        internal int Count;
        internal bool Rays, Variant;
    }

    /// <summary>
    /// One mesa piece: its suffix, where it stands, how it is recentred,
    /// lifted and leant, and its limits.
    /// </summary>
    internal sealed class MesaPiece
    {
        internal string Suffix;
        internal bool Upright;
        /// <summary>
        /// Min and Max start unbounded, so a piece that sets neither has no limit.
        /// </summary>
        internal float AreaY = -1f, Min = float.NegativeInfinity, Max = float.PositiveInfinity;
        internal int Count = -1;
        internal int Noise = -1;
        internal Vector3 At, Recentre, Lift;
        internal float Lean;
    }

    /// <summary>
    /// Counts read off an assembled mesa slab.
    /// </summary>
    internal sealed class MesaSlabStats
    {
        internal int Columns, Rows, Welded, Vertices, Triangles;
        internal float Gap;
    }

    /// <summary>
    /// A row of a slab: its role, its X and the span from Low to High.
    /// </summary>
    private struct MesaRow
    {
        internal MesaRole Role;
        internal float X, Low, High;
        internal MesaRow(MesaRole role, float x, float low, float high) { Role = role; X = x; Low = low; High = high; }
    }
}
