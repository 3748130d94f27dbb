namespace TrueFinalAscent
{
    /// <summary>
    /// Named only by the `using static` of FinalAscentShoreFlat.CanyonChecks.cs; every name that file uses unqualified resolves to
    /// another type (its own partial class, FinalAscentBuilder), so this holder has no members.
    /// </summary>
    internal static class FinalAscentShore
    {
    }
}
