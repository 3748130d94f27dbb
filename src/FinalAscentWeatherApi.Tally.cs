namespace TrueFinalAscent
{
    // Harm and deeds booked under a tally name other than the weather's own key (the extreme
    // versions count as "x.<key>").
    internal static partial class FinalAscentWeatherApi
    {
        /// <summary>Harm from the weather key (its order decides who is spared), booked to tally.</summary>
        internal static void Inflict(string key, string tally, CharacterAfflictions who, CharacterAfflictions.STATUSTYPE type, float amount)
        {
            if (who == null || Spares(who.character, key)) return;
            using var source = From(string.IsNullOrEmpty(tally) ? key : tally);
            FinalAscentWeatherHarm.Inflict(who, type, amount);
        }

        /// <summary>One of the tally's own signature deed: the heat wave's cooked food.</summary>
        internal static void Deed(string tally)
        {
            switch (tally)
            {
                case "x.sun": Deed(tally, FinalAscentWeatherHarm.DeedSunCooked, 1f); return;
                default:
                    Plugin.Log.LogWarning("[FinalAscent] Weather deed '" + tally + "' has no slot of its own - not counted.");
                    return;
            }
        }
    }
}
