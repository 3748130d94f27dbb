namespace TrueFinalAscent
{
    /// <summary>
    /// The start style of a Nadir block, whose camp is the wreck's island: its kit bags are taken from the
    /// wreck (a sleeping bag of the exact name first, else a copy of one of its family) and laid on the
    /// island's top, even-numbered ones to the left of the lane and odd-numbered ones to the right.
    /// </summary>
    internal sealed class FinalAscentStartNadir : FinalAscentStartStyle
    {
        /// <summary>The kit bags of the camp, by their plain names in the wreck (as the plain start's two small bags).</summary>
        internal static readonly string[] KitBags = { "LuggageSmall", "LuggageSmall (2)" };

        internal override ChainKind Kind { get { return ChainKind.Nadir; } }
    }
}
