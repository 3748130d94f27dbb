namespace TrueFinalAscent
{
    internal static partial class FinalAscentShoreFlat
    {
        /// <summary>State shared by ref with a canyon helper. The canyon the spots are measured against.</summary>
        private struct DecorCanyon
        {
            internal Canyon c;
        }
    }
}
