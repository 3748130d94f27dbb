/*
 * Stages a fake victory and fills fake weather statistics. Show opens the end screen with the
 * local character marked as won and sets Running, which FinalAscentRehearsalQuiet reads to skip
 * time achievement checks. Watch, when polled, undoes both once one second of unscaled time has
 * passed. Fill separately writes tally and harm values for every entry of Weathers through
 * FinalAscentWeatherTally.Fake and Spread. Spread divides each value between the weather key and
 * the two Guests entries. _dice is created by Fill and read by Plausible, which only Fill calls.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TrueFinalAscent
{
    internal static class FinalAscentRehearsal
    {
        private const string Tag = "[FinalAscent]";
        internal const bool Wanted = false;
        private const Key ShowKey = Key.DownArrow;

        /// <summary>
        /// True from Show until Undo; FinalAscentRehearsalQuiet reads it to suppress
        /// TestTimeAchievements while the staged screen is up.
        /// </summary>
        internal static bool Running;
        private static bool _shown;
        /// <summary>
        /// Unscaled time at which Watch calls Undo; 0 means no undo is pending, and Undo restores 0
        /// so it fires only once.
        /// </summary>
        private static float _undo;
        /// <summary>
        /// Recreated with the same seed on every Fill, so each Fill produces the same sequence of
        /// values.
        /// </summary>
        private static System.Random _dice;

        internal static void Watch()
        {
            // Unscaled time keeps the one-second delay running even when the time scale is 0; the
            // undo happens only if Watch keeps being called.
            if (_undo > 0f && Time.unscaledTime >= _undo)
            {
                Undo();
            }
        }

        private static void Fill()
        {
            // A fresh generator with a fixed seed on each call makes every Fill draw identical
            // numbers in identical order, so a rehearsal is repeatable.
            _dice = new System.Random(1337);
            // Empties FinalAscentWeatherHarm.Guests before any new fake values are added.
            FinalAscentWeatherHarm.Guests.Clear();
            int filled = 0;
            foreach (string weather in Weathers)
            {
                // System.Random.Next excludes its upper bound, so first is 0 to 2 and second is 0
                // or 1. The same draws go into the tally and, when above 0, into slots 225 and
                // 226.
                int first = _dice.Next(0, 3);
                int second = _dice.Next(0, 2);
                FinalAscentWeatherTally.Fake(weather, _dice.Next(1, 4), first, second, _dice.Next(45, 300));
                if (first > 0)
                {
                    Spread(weather, 225, first);
                }
                if (second > 0)
                {
                    Spread(weather, 226, second);
                }
                foreach (CharacterAfflictions.STATUSTYPE status in FinalAscentWeatherHarm.Can(weather))
                {
                    Spread(weather, (int)status, _dice.Next(40, 320));
                    // filled counts only values from harm statuses, drains, heals and deeds; the
                    // 225 and 226 spreads above are not counted.
                    filled++;
                }
                if (FinalAscentWeatherHarm.Drains(weather))
                {
                    Spread(weather, 90, _dice.Next(40, 250));
                    filled++;
                }
                if (FinalAscentWeatherHarm.Heals(weather))
                {
                    // Moon uses the 14-entry MoonHeals list, and any other healing weather uses
                    // the 9-entry WispHeals list. Each status is stored at its numeric value plus
                    // 100, so status 5 lands in slot 105.
                    foreach (CharacterAfflictions.STATUSTYPE status in weather == "moon" ? MoonHeals : WispHeals)
                    {
                        Spread(weather, (int)status + 100, _dice.Next(30, 180));
                        filled++;
                    }
                }
                // Deeds returns an empty array for keys it does not list, such as sand, quake,
                // moon and sun, so those weathers get no deed values.
                foreach (int slot in Deeds(weather))
                {
                    Spread(weather, slot, Plausible(slot));
                    filled++;
                }
            }
            Plugin.Log.LogInfo(string.Format("{0} Rehearsal: {1} weathers filled with {2} values.", Tag, Weathers.Length, filled));
        }

        /// <summary>
        /// Maps a weather key to the slots its deed values go into. Keys can share slots (dark and
        /// watch both include 206), and a new array is built on every call.
        /// </summary>
        internal static int[] Deeds(string key)
        {
            switch (key)
            {
                case "rain":
                    return new int[] { 200 };
                case "storm":
                    return new int[] { 215 };
                case "snow":
                    return new int[] { 213 };
                case "sleepfog":
                    return new int[] { 212 };
                case "spores":
                    return new int[] { 201 };
                case "poison":
                    return new int[] { 202 };
                case "wisps":
                    return new int[] { 208, 209 };
                case "antigrav":
                    return new int[] { 216 };
                case "shroomrain":
                    return new int[] { 203, 217, 211, 210 };
                case "dark":
                    return new int[] { 205, 206 };
                case "blood":
                    return new int[] { 204, 220, 221, 222, 223, 224 };
                case "petrify":
                    return new int[] { 214 };
                case "thunder":
                    return new int[] { 227, 228 };
                case "icefog":
                    return new int[] { 229 };
                case "watch":
                    return new int[] { 206 };
                case "flood":
                    return new int[] { 230, 231 };
                case "tsunami":
                    return new int[] { 232 };
                case "avalanche":
                    return new int[] { 233, 234 };
                case "volcano":
                    return new int[] { 235 };
                case "cactusrain":
                    return new int[] { 236, 237, 238 };
                case "foodfrenzy":
                    return new int[] { 239 };
                case "floorlava":
                    return new int[] { 240 };
                default:
                    return new int[0];
            }
        }

        /// <summary>
        /// Picks a random value whose range depends on the slot, with the upper bound exclusive:
        /// slot 240 gives 3 to 39, slot 230 gives 40 to 399, and any unlisted slot gives 1 to 15.
        /// </summary>
        private static float Plausible(int slot)
        {
            if (slot == 205 || slot == 211 || slot == 229)
            {
                return _dice.Next(35, 150);
            }
            if (slot == 240)
            {
                return _dice.Next(3, 40);
            }
            if (slot == 215 || slot == 216 || slot == 217)
            {
                return _dice.Next(7, 45);
            }
            if (slot == 230)
            {
                return _dice.Next(40, 400);
            }
            if (slot == 232)
            {
                return _dice.Next(30, 180);
            }
            if (slot == 233)
            {
                return _dice.Next(5, 40);
            }
            if (slot == 213 || slot == 214)
            {
                return _dice.Next(35, 96);
            }
            return _dice.Next(1, 16);
        }

        /// <summary>
        /// Where Peak is true, each holder gets a whole value: 100 gives 100 to the key, then
        /// Mathf.Round results of 82 and 54 to the first and second Guests. Otherwise the parts sum
        /// back to the value: 100 gives 33 and 22 to the guests and 45 to the key.
        /// </summary>
        private static void Spread(string key, int slot, float value)
        {
            if (FinalAscentWeatherHarm.Peak(slot))
            {
                FinalAscentWeatherHarm.Fake(key, slot, value);
                FinalAscentWeatherHarm.Fake(Guests[0], key, slot, Mathf.Round(value * 0.82f));
                FinalAscentWeatherHarm.Fake(Guests[1], key, slot, Mathf.Round(value * 0.54f));
                return;
            }
            // Floor keeps small values entirely with the key: a value of 2 gives shares of 0 and
            // 0, so both guest fakes are skipped and the key keeps 2.
            float firstShare = Mathf.Floor(value * 0.33f);
            float secondShare = Mathf.Floor(value * 0.22f);
            FinalAscentWeatherHarm.Fake(key, slot, value - firstShare - secondShare);
            if (firstShare > 0f)
            {
                FinalAscentWeatherHarm.Fake(Guests[0], key, slot, firstShare);
            }
            if (secondShare > 0f)
            {
                FinalAscentWeatherHarm.Fake(Guests[1], key, slot, secondShare);
            }
        }

        private static void Show()
        {
            // Stops with a warning when there is no GUIManager instance or it has no end screen.
            EndScreen endScreen = GUIManager.instance != null ? GUIManager.instance.endScreen : null;
            if (endScreen == null)
            {
                Plugin.Log.LogWarning("[FinalAscent] Rehearsal: no end screen found in the UI.");
                return;
            }
            // Returns when the screen is already active and open, so a second Show neither sets
            // won again nor reschedules the undo.
            if (endScreen.gameObject.activeSelf && endScreen.isOpen)
            {
                return;
            }
            if (Character.localCharacter != null && Character.localCharacter.refs != null && Character.localCharacter.refs.stats != null)
            {
                // Sets won only when the whole chain from the local character to its stats exists;
                // Undo clears the same field through the same checks.
                Character.localCharacter.refs.stats.won = true;
            }
            Running = true;
            endScreen.gameObject.SetActive(true);
            if (!endScreen.isOpen)
            {
                // MenuWindow.Open is looked up by name and invoked on the end screen. If the
                // lookup returns null, the null-conditional skips the call and the screen is only
                // activated.
                AccessTools.Method(typeof(MenuWindow), "Open")?.Invoke(endScreen, null);
            }
            // Schedules the undo one second of unscaled time later; Watch carries it out.
            _undo = Time.unscaledTime + 1f;
            Plugin.Log.LogWarning("[FinalAscent] Rehearsal: victory screen opened (down arrow). This is a tool - remove before release.");
        }

        private static void Undo()
        {
            // Clearing _undo first keeps Watch from calling Undo again on its next poll.
            _undo = 0f;
            Running = false;
            Character character = Character.localCharacter;
            if (character != null && character.refs != null && character.refs.stats != null)
            {
                character.refs.stats.won = false;
            }
        }

        /// <summary>
        /// The order of this array sets the order of draws from _dice, so reordering or inserting
        /// entries changes every generated value after that point.
        /// </summary>
        private static readonly string[] Weathers = new string[]
        {
            "storm", "rain", "snow", "sand", "sleepfog", "spores", "poison", "wisps", "antigrav", "shroomrain", "dark", "quake", "blood",
            "moon", "petrify", "sun", "thunder", "icefog", "watch", "flood", "tsunami", "avalanche", "volcano", "cactusrain", "foodfrenzy", "floorlava"
        };

        private static readonly CharacterAfflictions.STATUSTYPE[] MoonHeals = new CharacterAfflictions.STATUSTYPE[]
        {
            (CharacterAfflictions.STATUSTYPE)5, (CharacterAfflictions.STATUSTYPE)0, (CharacterAfflictions.STATUSTYPE)10, (CharacterAfflictions.STATUSTYPE)3,
            (CharacterAfflictions.STATUSTYPE)8, (CharacterAfflictions.STATUSTYPE)2, (CharacterAfflictions.STATUSTYPE)6, (CharacterAfflictions.STATUSTYPE)13,
            (CharacterAfflictions.STATUSTYPE)1, (CharacterAfflictions.STATUSTYPE)9, (CharacterAfflictions.STATUSTYPE)11, (CharacterAfflictions.STATUSTYPE)14,
            (CharacterAfflictions.STATUSTYPE)12, (CharacterAfflictions.STATUSTYPE)4
        };

        private static readonly CharacterAfflictions.STATUSTYPE[] WispHeals = new CharacterAfflictions.STATUSTYPE[]
        {
            (CharacterAfflictions.STATUSTYPE)5, (CharacterAfflictions.STATUSTYPE)0, (CharacterAfflictions.STATUSTYPE)10, (CharacterAfflictions.STATUSTYPE)3,
            (CharacterAfflictions.STATUSTYPE)8, (CharacterAfflictions.STATUSTYPE)2, (CharacterAfflictions.STATUSTYPE)6, (CharacterAfflictions.STATUSTYPE)13,
            (CharacterAfflictions.STATUSTYPE)1
        };

        /// <summary>
        /// Index 0 receives the larger share in Spread and index 1 the smaller.
        /// </summary>
        private static readonly string[] Guests = new string[] { "Testscout", "Bergfex" };
    }
}
