/*
 * A fixed catalogue of tunable settings for named weather effects. Each row pairs an effect key
 * with a setting name, a value kind, an allowed range and the phase it applies to. Callers look up
 * rows by key and name, then pass candidate numbers through Clean to bring them into that row's
 * range and grid. Conflicts and BothSize compare two effect keys through a bit-flag group table.
 * All state is static and read-only, built once when the catalogue type is first used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TrueFinalAscent
{
    /// <summary>
    /// One tunable setting of one effect, addressed by the pair Key and Name.
    /// </summary>
    internal sealed class WeatherValue
    {
        internal string Key, Name;
        internal WeatherValueKind Kind;
        internal float Min, Max;
        internal bool ZeroOff;                // below the floor's bottom reads as the effect off
        internal WeatherValueWhen When;
        internal string[] Choices;            // for Kind == Choice
        internal float Step;                  // rounding grid (0 = none)
    }

    internal static class FinalAscentWeatherCatalogue
    {
        private const float Amount = 0.025f; // the amount ladder's step
        private const WeatherValueWhen Start = WeatherValueWhen.Start, End = WeatherValueWhen.End;
        /// <summary>
        /// Matches the name of the flood row's "Level" setting, the only row name written with a
        /// capital letter.
        /// </summary>
        internal const string LevelName = "Level";

        /// <summary>
        /// Builds a Float row, which by default is Live, has no zero-off floor and no rounding
        /// grid.
        /// </summary>
        private static WeatherValue N(string key, string name, float min, float max,
            WeatherValueWhen when = WeatherValueWhen.Live, bool zeroOff = false, float step = 0f) =>
            new WeatherValue { Key = key, Name = name, Kind = WeatherValueKind.Float,
                Min = min, Max = max, ZeroOff = zeroOff, When = when, Step = step };
        /// <summary>
        /// Builds an Int row; Clean rounds its values to whole numbers.
        /// </summary>
        private static WeatherValue Whole(string key, string name, int min, int max,
            WeatherValueWhen when = WeatherValueWhen.Live) =>
            new WeatherValue { Key = key, Name = name, Kind = WeatherValueKind.Int,
                Min = min, Max = max, When = when };
        /// <summary>
        /// A Bool row is stored as a number limited to the range 0 to 1.
        /// </summary>
        private static WeatherValue Flag(string key, string name, WeatherValueWhen when) =>
            new WeatherValue { Key = key, Name = name, Kind = WeatherValueKind.Bool,
                Min = 0f, Max = 1f, When = when };
        /// <summary>
        /// A Choice row carries its options in Choices and leaves Min and Max at zero.
        /// </summary>
        private static WeatherValue Pick(string key, string name, string[] choices, WeatherValueWhen when) =>
            new WeatherValue { Key = key, Name = name, Kind = WeatherValueKind.Choice,
                Choices = choices, When = when };

        /// <summary>
        /// A null key returns false before Keys is searched.
        /// </summary>
        internal static bool Known(string key) =>
            key != null && Array.IndexOf(Keys, key) >= 0;

        internal static bool HasSound(string key) =>
            Array.IndexOf(Sounding, key) >= 0;

        /// <summary>
        /// True for every key in Keys except those in HarmFixed; unknown keys give false.
        /// </summary>
        internal static bool HasHarm(string key) =>
            Known(key) && Array.IndexOf(HarmFixed, key) < 0;

        /// <summary>
        /// An exact name match returns at once. Otherwise the first row whose name matches ignoring
        /// case is kept and returned after the scan. For example, Find("flood", "level") returns
        /// the "Level" row. Null or empty input, or no match, gives null.
        /// </summary>
        internal static WeatherValue Find(string key, string name)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(name))
                return null;
            WeatherValue looseMatch = null;
            foreach (WeatherValue row in All)
            {
                if (row.Key != key)
                    continue;
                if (row.Name == name)
                    return row;
                if (looseMatch == null && string.Equals(row.Name, name, StringComparison.OrdinalIgnoreCase))
                    looseMatch = row;
            }
            return looseMatch;
        }

        /// <summary>
        /// Lazily yields the rows for one key in catalogue order. A null key yields nothing, since
        /// no row has a null key.
        /// </summary>
        internal static IEnumerable<WeatherValue> Of(string key)
        {
            foreach (WeatherValue row in All)
            {
                if (row.Key == key)
                    yield return row;
            }
        }

        /// <summary>
        /// The same key always conflicts with itself. Different keys conflict when they share any
        /// group bit. A key missing from Groups gets None and so conflicts only with itself. For
        /// example, "dark" and "icefog" share Mixer and FogBand, so they conflict; "watch" and
        /// "rain" share nothing, so they don't.
        /// </summary>
        internal static bool Conflicts(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
                return false;
            if (a == b)
                return true;
            Groups.TryGetValue(a, out Group groupA);
            Groups.TryGetValue(b, out Group groupB);
            return (groupA & groupB) != Group.None;
        }

        /// <summary>
        /// Null is looked up as an empty string, which is not in the table. Only cactusrain and
        /// shroomrain carry Size, so only pairs drawn from those two keys, including a key paired
        /// with itself, return true.
        /// </summary>
        internal static bool BothSize(string a, string b)
        {
            Groups.TryGetValue(a ?? "", out Group groupA);
            Groups.TryGetValue(b ?? "", out Group groupB);
            return (groupA & groupB & Group.Size) != Group.None;
        }

        /// <summary>
        /// Prints at most three decimals and drops trailing zeros, with '.' as the separator
        /// whatever the culture: 2.5 gives "2.5" and 0.025 gives "0.025".
        /// </summary>
        internal static string Number(float value) =>
            value.ToString("0.###", CultureInfo.InvariantCulture);

        internal static float Clean(WeatherValue row, float value, out bool clamped)
        {
            clamped = false;
            float result = value;
            // A zero-off row turns any value at or below zero into exactly 0, meaning the effect
            // is off, and raises values between 0 and Min up to Min. For sleepfog worms (Min 5):
            // -3 becomes 0 and counts as clamped, 0 stays 0 and is not clamped, 2 becomes 5 and is
            // clamped.
            if (row.ZeroOff && result < row.Min)
            {
                float snapped = result <= 0f ? 0f : row.Min;
                clamped = result != snapped;
                result = snapped;
            }
            else if (result < row.Min)
            {
                result = row.Min;
                clamped = true;
            }
            // The ceiling is applied after the floor, so it also caps a value that was just raised
            // to Min.
            if (result > row.Max)
            {
                result = row.Max;
                clamped = true;
            }
            // Int rows return here, so they skip the grid and the three-decimal step. Math.Round
            // rounds midpoints to even by default, so 2.5 becomes 2.
            if (row.Kind == WeatherValueKind.Int)
                return (float)Math.Round(result);
            // Snaps the value to the nearest multiple of Step. With the amount step of 0.025,
            // 0.137 / 0.025 = 5.48, which rounds to 5 and gives 0.125. Grid rounding does not set
            // clamped; only the range checks do.
            if (row.Step > 0f)
                result = (float)(Math.Round(result / row.Step) * row.Step);
            // Trims float noise from the grid step to three decimals, matching what Number prints.
            return (float)Math.Round(result, 3);
        }

        /// <summary>
        /// Known checks against this list, not against the rows in All.
        /// </summary>
        internal static readonly string[] Keys =
        {
            "storm", "rain", "snow", "sand", "sun", "sleepfog", "spores", "poison",
            "shroomrain", "cactusrain", "foodfrenzy", "floorlava", "shockfrost", "hayfever", "dark", "wisps",
            "antigrav", "quake", "blood", "moon", "petrify", "thunder", "icefog",
            "watch", "flood", "tsunami", "avalanche", "volcano",
        };
        /// <summary>
        /// Sides and Sizes must stay above All: static initializers run in textual order, so All
        /// would otherwise capture null arrays.
        /// </summary>
        private static readonly string[] Sides = { "left", "right" };
        private static readonly string[] Sizes = { "mini", "mega", "none" };
        /// <summary>
        /// Rows are kept together by key; Find and Of scan this array from the start each time they
        /// are called.
        /// </summary>
        internal static readonly WeatherValue[] All =
        {
            N("storm", "push", 0, 6),
            N("storm", "sight", 10, 1000),
            N("storm", "gloom", 0, 1),
            Pick("storm", "direction", Sides, WeatherValueWhen.Live),
            N("rain", "slip", 0, 1),
            N("rain", "slide", -2, 0),
            N("rain", "letgo", 0, 1),
            N("snow", "every", 0.1f, 30),
            Pick("snow", "direction", Sides, WeatherValueWhen.Live),
            N("sand", "blind", 0, 120),
            N("sand", "slow", 0, 0.9f),
            Pick("sand", "direction", Sides, WeatherValueWhen.Live),
            N("sun", "every", 0.25f, 30),
            N("sun", "amount", 0, 0.5f, step: Amount),
            N("sleepfog", "every", 0.25f, 30),
            N("sleepfog", "amount", 0, 0.5f, step: Amount),
            N("sleepfog", "worms", 5, 600, zeroOff: true),
            N("spores", "every", 0.25f, 30),
            N("spores", "amount", 0, 0.5f, step: Amount),
            Whole("spores", "zombies", 0, 6, WeatherValueWhen.End),
            N("poison", "every", 0.25f, 30),
            N("poison", "amount", 0, 0.5f, step: Amount),
            Whole("poison", "mushrooms", 0, 300, WeatherValueWhen.End),
            Pick("shroomrain", "size", Sizes, WeatherValueWhen.Start),
            N("shroomrain", "sprout", 0.25f, 30, zeroOff: true),
            N("cactusrain", "balls", 0, 8),
            N("cactusrain", "cacti", 0.2f, 30, zeroOff: true),
            N("cactusrain", "balltime", 10, 300, WeatherValueWhen.End, zeroOff: true),
            N("foodfrenzy", "hunger", 0, 0.2f),
            N("foodfrenzy", "bite", 0, 1),
            N("foodfrenzy", "food", 0, 6),
            N("floorlava", "heat", 0, 5),
            N("floorlava", "hold", 1, 120, WeatherValueWhen.Start),
            N("dark", "battery", 5, 3600, WeatherValueWhen.Start, zeroOff: true),
            N("dark", "gaze", 3, 300, zeroOff: true),
            Whole("wisps", "count", 0, 30, WeatherValueWhen.Start),
            N("antigrav", "rise", 0.2f, 5),
            N("quake", "warn", 0, 20),
            N("quake", "shove", 0, 6),
            N("quake", "calm", 5, 300),
            Whole("blood", "pack", 0, 10),
            Whole("blood", "cap", 0, 50),
            N("moon", "every", 0.25f, 30),
            N("moon", "amount", 0, 0.5f, step: Amount),
            N("petrify", "every", 0.25f, 30),
            N("petrify", "amount", 0, 0.5f, step: Amount),
            Whole("thunder", "rain", 0, 3),
            N("thunder", "spacing", 0.25f, 10),
            N("thunder", "aim", 0, 1),
            N("thunder", "injury", 0, 1),
            N("thunder", "mega", 0, 1),
            N("icefog", "radius", 0f, 60f),
            N("icefog", "every", 0.25f, 30),
            N("watch", "apart", 5, 200),
            N("watch", "grace", 0, 60),
            Flag("watch", "gift", End),
            N("flood", "Level", -30000f, 30000f),
            N("flood", "rise", 0, 120),
            N("flood", "drain", 0, 120),
            Flag("flood", "douse", Start),
            N("flood", "air", 5, 600, zeroOff: true),
            Pick("tsunami", "direction", Sides, WeatherValueWhen.Start),
            N("tsunami", "carry", 0, 15),
            N("tsunami", "injury", 0, 1),
            Flag("avalanche", "snow", Start),
            N("avalanche", "injury", 0, 1),
            N("avalanche", "cold", 0, 1),
            N("volcano", "rocks", 0, 5),
            N("volcano", "injury", 0, 1),
            N("volcano", "heat", 0, 1),
        };

        /// <summary>
        /// The keys HasSound reports as true.
        /// </summary>
        private static readonly string[] Sounding = { "sun", "quake", "flood", "tsunami", "avalanche", "volcano" };
        /// <summary>
        /// Known keys that HasHarm reports as false.
        /// </summary>
        private static readonly string[] HarmFixed = { "blood", "cactusrain" };

        /// <summary>
        /// Keys that are absent here belong to no group.
        /// </summary>
        private static readonly Dictionary<string, Group> Groups =
            new Dictionary<string, Group>
        {
            ["storm"] = Group.Wind,
            ["rain"] = Group.Wind,
            ["snow"] = Group.Wind,
            ["sand"] = Group.Wind,
            ["thunder"] = Group.Wind,
            ["cactusrain"] = Group.Wind | Group.Size,
            ["volcano"] = Group.Wind,
            ["avalanche"] = Group.Wind,
            ["flood"] = Group.Water,
            ["tsunami"] = Group.Water,
            ["antigrav"] = Group.Water | Group.Mixer,
            ["spores"] = Group.Clouds,
            ["poison"] = Group.Clouds,
            ["sun"] = Group.Sun,
            ["petrify"] = Group.Sun,
            ["dark"] = Group.Sun | Group.Moon | Group.Mixer | Group.Scout | Group.FogBand,
            ["blood"] = Group.Moon,
            ["moon"] = Group.Moon,
            ["icefog"] = Group.Mixer | Group.FogBand,
            ["watch"] = Group.Scout,
            ["sleepfog"] = Group.FogBand,
            ["shroomrain"] = Group.Size,
        };

        /// <summary>
        /// Each member is a single bit, so one effect can belong to several groups and Conflicts
        /// can test overlap with a bitwise AND.
        /// </summary>
        [Flags] private enum Group
        {
            None = 0, Wind = 1, Water = 2, Clouds = 4, Sun = 8, Moon = 16,
            Mixer = 32, Scout = 64, FogBand = 128, Size = 256,
        }
    }
}
