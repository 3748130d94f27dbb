using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentBuilder
    {
        /// <summary>The holder the built copies hang under, null before one is made (or after it is cleared).</summary>
        internal static Transform CopyHolder => _copyHolder != null ? _copyHolder.transform : null;
    }
}
