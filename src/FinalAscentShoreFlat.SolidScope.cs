namespace TrueFinalAscent
{
    internal static partial class FinalAscentShoreFlat
    {
        /// <summary>State shared by ref with a canyon helper. The probe the solid value is read from.</summary>
        private struct SolidScope
        {
            internal CanyonProbe p;
        }
    }
}
