namespace TrueFinalAscent
{
    /// <summary>
    /// The start style of a Tropics block. It keeps every default of <see cref="FinalAscentStartStyle"/>
    /// (plain relief, grown sides, no extra layers), so the camp is laid from the block's own templates.
    /// </summary>
    internal sealed class FinalAscentStartTropics : FinalAscentStartStyle
    {
        internal override ChainKind Kind { get { return ChainKind.Tropics; } }
    }
}
