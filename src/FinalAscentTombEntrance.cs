using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>The tomb entrances switched by the gates of this build, forgotten when a new build starts.</summary>
    internal static class FinalAscentTombEntrance
    {
        /// <summary>The entrances noted in this build, by room key.</summary>
        internal static readonly Dictionary<string, GameObject> Noted = new Dictionary<string, GameObject>();

        /// <summary>Forgets the entrances of the last build.</summary>
        internal static void Reset()
        {
            Noted.Clear();
        }
    }
}
