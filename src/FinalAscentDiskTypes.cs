using System.Collections.Generic;

namespace TrueFinalAscent
{
    /// <summary>
    /// The class blueprints the disk reader walks, by class id: one row per node,
    /// "depth|type|name|size|align" (see <see cref="FinalAscentDiskNode"/>). No blueprint is carried yet,
    /// so a class asked for is reported as in no blueprint.
    /// </summary>
    internal static class FinalAscentDiskTypes
    {
        internal static readonly Dictionary<int, string> Trees = new Dictionary<int, string>();
    }
}
