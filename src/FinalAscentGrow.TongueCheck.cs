using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        /// <summary>
        /// The state the rest tongue checks share by ref: the report lines, the test wall, the areas the
        /// tongue's parts and shell cover, the shell's offset and tongue, the layout and the worst grade.
        /// </summary>
        private struct TongueCheck
        {
            internal List<string> lines;
            internal Vector3[] wallQuad;
            internal List<Bounds> parts;
            internal float cs;
            internal List<Bounds> shellParts;
            internal RestTongue gm;
            internal RestSite layout;
            internal CultureInfo inv;
            internal int last;
        }
    }
}
