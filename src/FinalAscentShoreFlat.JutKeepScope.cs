using System.Collections.Generic;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentShoreFlat
    {
        /// <summary>State shared by ref with a canyon helper. The canyon jut keep-outs being gathered.</summary>
        private struct JutKeepScope
        {
            internal List<CanyonJutKeep> keep;
        }
    }
}
