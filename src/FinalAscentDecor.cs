namespace TrueFinalAscent
{
    /// <summary>
    /// Named only by the `using static` of FinalAscentGrow.RootsSilhouettes.cs; every name that file uses unqualified resolves to
    /// another type (its own partial class, FinalAscentBuilder, FinalAscentChain), so this holder has no members.
    /// </summary>
    internal static class FinalAscentDecor
    {
    }
}
