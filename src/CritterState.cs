namespace TrueFinalAscent
{
    /// <summary>
    /// The states of a shore critter group, kept in its int State field: not built yet (0, the default),
    /// built and shown (1, which other code tests as State == 1), built and hidden (2).
    /// </summary>
    internal static class CritterState
    {
        internal const int Unbuilt = 0;
        internal const int On = 1;
        internal const int Off = 2;
    }
}
