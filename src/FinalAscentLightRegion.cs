/*
 * Describes one region as a box of cells on a uniform lattice. It holds the integer origin Cell
 * and the size Res at a given Spacing, and derives a world offset, centre and bounds from them. It
 * also holds packed byte segments and a volatile Broken flag, both checked by Ready.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>One region's placement on the light grid, and its packed levels.</summary>
internal sealed class FinalAscentLightRegion
{
    internal int Block;
    internal ChainKind Kind;
    internal bool Fine;
    internal float Spacing;
    internal Unity.Mathematics.int3 Cell;
    internal Unity.Mathematics.int3 Res;
    internal ArraySegment<byte>[]? Rgba, Alpha;
    internal byte[]? Opacity;
    /// <summary>The packing job.</summary>
    internal Task? Job;
    internal volatile bool Broken;

    /// <summary>
    /// Block in invariant digits, then Kind's letter, then "5" when Fine.
    /// </summary>
    internal string Key => Block.ToString(CultureInfo.InvariantCulture) +
                           FinalAscentChain.LetterOf(Kind) + (Fine ? "5" : "");
    /// <summary>This placement's own cell count.</summary>
    internal long Cells => (long)Res.x * Res.y * Res.z;
    /// <summary>
    /// Eight bytes per cell: a 10×10×10 region is 8000 bytes.
    /// </summary>
    internal long RawBytes => Cells * 8;
    internal Vector3 Offset => new Vector3(Cell.x, Cell.y, Cell.z) * Spacing;
    internal Vector3 Center => Offset + 0.5f * Spacing * new Vector3(Res.x, Res.y, Res.z);
    internal Bounds Box => new Bounds(Center, Spacing * new Vector3(Res.x, Res.y, Res.z));
    /// <summary>True once the levels are held (and the pack has not broken).</summary>
    internal bool Ready => Rgba != null && Opacity != null && !Broken;
    internal long PackedBytes => (Rgba?.Sum(s => (long)s.Count) ?? 0) + (Alpha?.Sum(s => (long)s.Count) ?? 0);

    /// <summary>
    /// Spacing is compared within 0.0001, all other fields exactly.
    /// </summary>
    internal bool Same(FinalAscentLightRegion other) =>
        other != null && Fine == other.Fine && Block == other.Block && Kind == other.Kind &&
        Mathf.Abs(Spacing - other.Spacing) < 0.0001f && Cell.Equals(other.Cell) && Res.Equals(other.Res);

    /// <summary>A point's cell, or -1.</summary>
    internal long IndexOf(Vector3 at)
    {
        // Rounds to the nearest lattice point, then shifts by the origin: with Spacing 2, at.x 5.2
        // gives floor(3.1) = 3, minus Cell.x.
        int x = Mathf.FloorToInt(at.x / Spacing + 0.5f) - Cell.x;
        int y = Mathf.FloorToInt(at.y / Spacing + 0.5f) - Cell.y;
        int z = Mathf.FloorToInt(at.z / Spacing + 0.5f) - Cell.z;
        if (x < 0 || y < 0 || z < 0 || x >= Res.x || y >= Res.y || z >= Res.z) return -1;
        // x varies fastest; long arithmetic keeps large grids from overflowing int.
        return ((long)z * Res.y + y) * Res.x + x;
    }
}
