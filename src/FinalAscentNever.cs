namespace TrueFinalAscent
{
    internal static class FinalAscentNever
    {
        /// <summary>
        /// Unshifted thresholds at or beyond ±9000 count as closed caps.
        /// </summary>
        private const float Mark = 9000f;

        /// <summary>What a closed cap must say: a height no player can
        /// reach, so every trigger below it keeps working - only
        /// absolute checks (ride-out, cleared marks) lose meaning.
        /// Infinity, not a number in between: displacement added above
        /// the cap must not turn it into a reachable height.</summary>
        internal const float Value = float.PositiveInfinity;
        internal static bool Above(float unshifted) => unshifted >= Mark;
        internal static bool Below(float unshifted) => unshifted <= -Mark;
        /// <summary>
        /// Infinity is always closed. On non-chain days any threshold of 9000 or more is also
        /// treated as closed.
        /// </summary>
        internal static bool Fog(float threshold)
            => float.IsPositiveInfinity(threshold)
                || (!FinalAscentBuilder.ChainBuild && Above(threshold));
    }
}
