using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentShoreFlat
    {
        /// <summary>State shared by ref with a canyon helper. The decor records binned by 32-unit cell: x, z, keep radius and top.</summary>
        private struct DecorGridScope
        {
            internal Dictionary<long, List<Vector4>> grid;
        }
    }
}
