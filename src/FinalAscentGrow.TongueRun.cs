using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        /// <summary>
        /// The state of the rest tongue self test, shared by ref with its helpers: the layout, the report
        /// lines and culture, the test wall, the site along the tongue, the shell tongue, the worst grade
        /// tried, and the areas the tongue's parts and shell cover.
        /// </summary>
        private struct TongueRun
        {
            internal RestSite layout;
            internal CultureInfo inv;
            internal Vector3[] wallQuad;
            internal float site;
            internal RestTongue shell;
            internal int last;
            internal List<string> lines;
            internal List<Bounds> parts;
            internal List<Bounds> shellParts;
        }
    }
}
