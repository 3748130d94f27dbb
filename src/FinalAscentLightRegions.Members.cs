using System;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentLightRegions
    {
        /// <summary>The largest single z-plane of any batch, in bytes (8 per cell), as LargestBytes counts whole batches.</summary>
        internal static long LargestPlane
        {
            get
            {
                long largest = 0L;
                foreach (Batch batch in Batches())
                    largest = Math.Max(largest, (long)batch.Res.x * batch.Res.y * 8L);
                return largest;
            }
        }
    }
}
