namespace TrueFinalAscent
{
    // The outcome of one roll of the weather cycle (FinalAscentWeatherCycle.Roll).
    internal sealed class WeatherRoll
    {
        /// <summary>The weather rolled; null when the roll is empty.</summary>
        internal WeatherEntry Entry;
        /// <summary>No valid weather in any cluster: the cycle rests.</summary>
        internal bool Empty;
        /// <summary>The id of the mod biome whose stage weighed the roll, or null.</summary>
        internal string Mod;
        /// <summary>The cluster the dice picked.</summary>
        internal WeatherCluster Rolled;
        /// <summary>The cluster the weather came from.</summary>
        internal WeatherCluster Used;
        /// <summary>The rolled cluster had nothing valid, so another one was used.</summary>
        internal bool Fallback => !Empty && Used != Rolled;
    }
}
