namespace TrueFinalAscent
{
    internal static partial class FinalAscentShoreFlat
    {
        /// <summary>State shared by ref with a canyon helper. Whether decor may stand: stays true only while every spot clears.</summary>
        private struct DecorVerdict
        {
            internal bool decor;
        }
    }
}
