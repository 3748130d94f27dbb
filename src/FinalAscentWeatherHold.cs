namespace TrueFinalAscent
{
    // The weather cycle holds back for now: nothing rolls, warns or starts while the weather is
    // calm (the encore shows or the rest pause is on, FinalAscentWeatherCalm).
    internal static class FinalAscentWeatherHold
    {
        internal static bool Now => FinalAscentWeatherCalm.Now;
    }
}
