namespace TrueFinalAscent
{
    // What a mod's weather order means for a climber and for the extreme versions.
    internal static partial class FinalAscentWeatherApi
    {
        /// <summary>The climber's head is under water: the water weathers aside, no weather reaches it.</summary>
        internal static bool HeadUnder(Character who) => who != null && FinalAscentFlood.Covers(who.Head);

        /// <summary>A mod's order for this weather runs its extreme version: its level reaches Extreme.</summary>
        internal static bool ExtremeOf(string key)
        {
            Order order = Snap(key);
            return order != null && order.Running && AtLeast(key, ApoLevel.Extreme);
        }
    }
}
