namespace TrueFinalAscent
{
    /// <summary>The sea-life house's species numbers, as the shore's fish schools carry them.</summary>
    internal static class FinalAscentHouse
    {
        /// <summary>The puffer: kept alone, one to a school.</summary>
        internal const int Puffer = FinalAscentShoreFlat.SpeciesPuffer;
    }
}
