using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    // The book of weathers the Apocalypse cycle rolls from: every weather's cluster, run time,
    // warning and clock, and the rules of where and when it may come.
    internal static class FinalAscentWeatherBook
    {
        private static readonly Color Calm = new Color(0.55f, 0.8f, 1f, 1f);
        private static readonly Color Rare = new Color(1f, 0.62f, 0.1f, 1f);
        private static readonly Color Dire = new Color(0.9f, 0.1f, 0.15f, 1f);

        private static WeatherEntry E(string key, WeatherCluster cluster, float min, float max, bool warns,
            ClockRule clock = ClockRule.None, float lead = 0f)
        {
            Color ink = cluster == WeatherCluster.Normal ? Calm : cluster == WeatherCluster.Rare ? Rare : Dire;
            return new WeatherEntry
            {
                Key = key, Cluster = cluster, MinSeconds = min, MaxSeconds = max, Warns = warns,
                WarnKey = warns ? "warn." + key : null, WarnColor = ink, Clock = clock, Lead = lead,
            };
        }

        private static readonly List<WeatherEntry> Entries = new List<WeatherEntry>
        {
            E("storm", WeatherCluster.Normal, 90f, 180f, false),
            E("rain", WeatherCluster.Normal, 90f, 180f, false),
            E("snow", WeatherCluster.Normal, 90f, 180f, false, ClockRule.NightUnlessSnow),
            E("sand", WeatherCluster.Normal, 90f, 180f, false),
            E("sun", WeatherCluster.Normal, 90f, 180f, false, ClockRule.Day),
            E("sleepfog", WeatherCluster.Normal, 90f, 150f, true),
            E("spores", WeatherCluster.Normal, 90f, 150f, false),
            E("poison", WeatherCluster.Normal, 90f, 150f, true),
            E("icefog", WeatherCluster.Normal, 90f, 150f, false),
            E("hayfever", WeatherCluster.Normal, 90f, 150f, false),
            E("wisps", WeatherCluster.Normal, 90f, 150f, false, ClockRule.Night),
            E("shroomrain", WeatherCluster.Rare, 60f, 120f, true),
            E("cactusrain", WeatherCluster.Rare, 60f, 120f, true),
            E("foodfrenzy", WeatherCluster.Rare, 60f, 120f, true),
            E("floorlava", WeatherCluster.Rare, 60f, 120f, true),
            E("shockfrost", WeatherCluster.Rare, 60f, 120f, true),
            E("dark", WeatherCluster.Rare, 90f, 150f, true, ClockRule.NightUnlessSnow),
            E("antigrav", WeatherCluster.Rare, 60f, 120f, true),
            E("quake", WeatherCluster.Rare, 60f, 120f, true),
            E("thunder", WeatherCluster.Rare, 90f, 150f, true),
            E("watch", WeatherCluster.Rare, 90f, 150f, false),
            E("blood", WeatherCluster.Special, 90f, 150f, true, ClockRule.Night, 10f),
            E("moon", WeatherCluster.Special, 90f, 150f, true, ClockRule.Night, 10f),
            E("petrify", WeatherCluster.Special, 90f, 150f, true, ClockRule.Day, 10f),
            E("flood", WeatherCluster.Special, 120f, 180f, true),
            E("tsunami", WeatherCluster.Special, 60f, 120f, true),
            E("avalanche", WeatherCluster.Special, 60f, 120f, true),
            E("volcano", WeatherCluster.Special, 90f, 150f, true),
        };

        static FinalAscentWeatherBook()
        {
            Of("shroomrain").WaitsForSize = true;
            Of("cactusrain").WaitsForBalls = true;
            // The floor lava's warning wears the curse colours when its extreme is coming.
            Of("floorlava").WarnRamp = () => FinalAscentCursedFloor.Upcoming() ? FinalAscentCursedFloor.Ramp() : null;
            Of("floorlava").WarnDress = banner => { if (FinalAscentCursedFloor.Upcoming()) FinalAscentCursedFloor.DressWarn(banner); };
        }

        /// <summary>Every weather, in the order the menus list them.</summary>
        internal static IReadOnlyList<WeatherEntry> All => Entries;

        /// <summary>The weather of that key, or null.</summary>
        internal static WeatherEntry Of(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            foreach (WeatherEntry entry in Entries)
                if (entry.Key == key) return entry;
            return null;
        }

        // --- time -----------------------------------------------------------------------

        /// <summary>Seconds the sky takes to turn before the weather of that key bites.</summary>
        internal static float LeadOf(string key) => Of(key)?.Lead ?? 0f;

        /// <summary>A span with the weather's lead-in added; 0 (until switched off) stays 0.</summary>
        internal static float WithLead(string key, float span) => span > 0f ? span + LeadOf(key) : span;

        /// <summary>The run time at a level: shorter when relaxed, longer from Extreme on.</summary>
        internal static void SpanAt(WeatherEntry entry, ApoLevel level, out float least, out float most)
        {
            if (entry == null) { least = most = 0f; return; }
            float factor;
            switch (FinalAscentApoLevel.Rules(level))
            {
                case ApoLevel.Relaxed: factor = 0.75f; break;
                case ApoLevel.Extreme: factor = 1.25f; break;
                case ApoLevel.Impossible: factor = 1.5f; break;
                default: factor = 1f; break;
            }
            least = entry.MinSeconds * factor;
            most = Mathf.Max(least, entry.MaxSeconds * factor);
        }

        /// <summary>The run time at the room's level.</summary>
        internal static void SpanOf(WeatherEntry entry, out float least, out float most) =>
            SpanAt(entry, FinalAscentApoLevel.Shown, out least, out most);

        /// <summary>"m:ss" for a number of seconds.</summary>
        internal static string Seconds(float seconds)
        {
            int whole = Mathf.Max(0, Mathf.RoundToInt(seconds));
            return (whole / 60) + ":" + (whole % 60).ToString("00");
        }

        // --- warnings ---------------------------------------------------------------------

        /// <summary>Whether the weather is announced at a level: Nightmare gives no warning.</summary>
        internal static bool WarnsAt(WeatherEntry entry, ApoLevel level) =>
            entry != null && entry.Warns && level != ApoLevel.Nightmare;

        /// <summary>Whether the weather is announced at the room's level.</summary>
        internal static bool WarnsNow(WeatherEntry entry) => WarnsAt(entry, FinalAscentApoLevel.Shown);

        // --- clusters -----------------------------------------------------------------------

        /// <summary>The dice weights of the clusters Normal, Rare and Special: 60/30/10 at every level;
        /// under Chaos all three are equally likely.</summary>
        internal static int[] ClusterWeightsNow => FinalAscentChaos.Active ? new[] { 1, 1, 1 } : new[] { 6, 3, 1 };

        internal static string ClusterKey(WeatherCluster cluster)
        {
            switch (cluster)
            {
                case WeatherCluster.Rare: return "rare";
                case WeatherCluster.Special: return "special";
                default: return "normal";
            }
        }

        internal static string ClusterName(WeatherCluster cluster) => FinalAscentText.Get("cluster." + ClusterKey(cluster));

        /// <summary>The cluster a weather counts in at a place.</summary>
        internal static WeatherCluster ClusterAt(WeatherEntry entry, Place place) => entry.Cluster;

        /// <summary>The weather's weight at a place: a mod biome's stage sets its own, 0 leaves it out.
        /// Chaos lifts the place rules: every weather in every biome, even the Nadir.</summary>
        internal static int WeightAt(WeatherEntry entry, Place place, ModStageRules mod)
        {
            if (entry == null || BarredHere(entry)) return 0;
            if (FinalAscentChaos.Active) return 1;
            if (KeptOut(entry, place)) return 0;
            if (mod != null && mod.Weathers != null)
            {
                int weight = mod.WeightOf(entry.Key, out bool listed);
                return listed ? Mathf.Max(0, weight) : 0;
            }
            return 1;
        }

        /// <summary>A mod biome's stage that lists its weathers forbids the ones it leaves out or weighs 0.</summary>
        internal static bool ModForbids(WeatherEntry entry, ModStageRules mod)
        {
            if (entry == null || mod == null || mod.Weathers == null) return false;
            return mod.WeightOf(entry.Key, out bool listed) <= 0 || !listed;
        }

        /// <summary>The weather may come now: night weathers at night, day weathers by day.</summary>
        internal static bool ConditionMet(WeatherEntry entry, Place place, bool day)
        {
            if (entry == null) return false;
            switch (entry.Clock)
            {
                case ClockRule.Night: return !day;
                case ClockRule.Day: return day;
                case ClockRule.NightUnlessSnow: return !day || place == Place.Alpine;
                default: return true;
            }
        }

        /// <summary>The weather holds the day clock where it runs (eternal night or day); the
        /// night-unless-snow ones leave the clock alone in the snow.</summary>
        internal static bool HoldsClock(string key, Place place)
        {
            WeatherEntry entry = Of(key);
            if (entry == null || entry.Clock == ClockRule.None) return false;
            return entry.Clock != ClockRule.NightUnlessSnow || place != Place.Alpine;
        }

        // --- places where a weather cannot come -------------------------------------------

        /// <summary>The places that keep a weather out: the Scout Watch's off-limits places
        /// (FinalAscentScoutWatch.Excluded), where he would only sleep.</summary>
        internal static bool KeptOut(WeatherEntry entry, Place place) =>
            entry.Key == "watch" && (place == Place.Kiln || place == Place.Gloom || place == Place.Citadel || place == Place.Nadir);

        /// <summary>The weather cannot run where the group is now.</summary>
        internal static bool BarredHere(WeatherEntry entry) =>
            entry != null && (NoVolcanoHere(entry) || NoFloodHere(entry.Key));

        /// <summary>The volcano needs ground below the sky: none at the peak or off the map.</summary>
        internal static bool NoVolcanoHere(WeatherEntry entry)
        {
            if (entry == null || entry.Key != "volcano") return false;
            Place place = FinalAscentPlace.Current();
            return place == Place.Peak || place == Place.Unknown;
        }

        /// <summary>No flood or tsunami while a climber is in a lagoon.</summary>
        internal static bool NoFloodHere(string key)
        {
            if (key != "flood" && key != "tsunami") return false;
            foreach (Character one in Character.AllCharacters)
                if (one != null && !one.isBot && FinalAscentScoutmasterSafe.InLagoon(one.Center)) return true;
            return false;
        }

        /// <summary>A perma flood weather pauses while the group is in a lagoon.</summary>
        internal static bool PermaFloodBarred(string key) => NoFloodHere(key);
    }
}
