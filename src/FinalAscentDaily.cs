/*
 * Works out a daily map seed from a shifted UTC date and shares, through two room properties,
 * whether the host is running it. The result feeds room checks, lava rules and a title. It also
 * keeps a one-record local best time for that day. Harmony patches block quicksaves and their icon
 * while the daily run is on. When the end screen opens, one patch freezes the clock, records the
 * best time and triggers the report, route and Apocalypse hooks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrueFinalAscent
{
    // The daily map: one seed per day, derived from the date, which the host can agree to for the room.
    internal static class FinalAscentDaily
    {
        private const string Tag = "[FinalAscent]";

        /// <summary>
        /// Hour of the UTC day at which the daily map turns over; it pairs with the seven-hour
        /// shift in CurrentDay, since 17 + 7 = 24.
        /// </summary>
        internal const double ChangeHour = 17.0;

        // The day the host has agreed to.
        internal const string RoomKey = "FAday";
        /// <summary>
        /// Number of past days, beyond today, whose seeds Is still accepts.
        /// </summary>
        private const int Remembered = 30;

        /// <summary>
        /// UTC plus seven hours, cut to midnight, so the date rolls over at 17:00 UTC. At 18:00 UTC
        /// the shifted time is 01:00 on the next calendar day, and that day is current.
        /// </summary>
        internal static DateTime CurrentDay => DateTime.UtcNow.AddHours(7.0).Date;
        /// <summary>
        /// CurrentDay keeps the UTC kind, so this is 17:00 UTC on the current day's date, the
        /// moment the shifted clock reaches the following midnight.
        /// </summary>
        internal static DateTime NextChange => CurrentDay.AddHours(ChangeHour);

        internal static int Today => SeedOf(CurrentDay);

        // Whether the host's daily run comes with the Apocalypse on (room value, bool).
        internal const string ApocalypseKey = "FAdapo";

        /// <summary>
        /// Needs an open room; outside one nothing is set or cleared. Both keys are always written,
        /// so turning the daily run off also overwrites an earlier Apocalypse flag.
        /// </summary>
        internal static void Publish(bool daily, bool apocalypse = false)
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;

            Room room = PhotonNetwork.CurrentRoom;
            Hashtable properties = new Hashtable();
            properties.Add(RoomKey, daily);
            // The Apocalypse flag only stands beside a daily run.
            properties.Add(ApocalypseKey, daily && apocalypse);
            room.SetCustomProperties(properties, null, null);

            // Any stored daily clock is reset whenever the host changes the setting, whether it is
            // turned on or off.
            FinalAscentDailyRun.ClearClock();
            if (!daily) FinalAscentAllowList.ClearRoom();
        }

        internal static bool Running
        {
            get
            {
                object agreed;
                // The property must be a real bool true; a missing key, another type or false all
                // read as not running.
                return FinalAscent.Active
                    && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                    && PhotonNetwork.CurrentRoom.CustomProperties != null
                    && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out agreed)
                    && agreed is bool && (bool)agreed;
            }
        }

        /// <summary>A daily run the host started with the Apocalypse on.</summary>
        internal static bool WithApocalypse
        {
            get
            {
                object apo;
                // Checking Running first guarantees the room and its property table exist before
                // the second lookup.
                return Running
                    && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(ApocalypseKey, out apo)
                    && apo is bool && (bool)apo;
            }
        }

        // A seed with variants is never a daily map.
        internal static bool Is(int seed, string variants)
        {
            if (!string.IsNullOrEmpty(variants)) return false;
            DateTime day = CurrentDay;
            // back starts at -1, so tomorrow's seed also counts. Then today and the 30 days before
            // it are checked, 32 days in all.
            for (int back = -1; back <= Remembered; back++)
                if (SeedOf(day.AddDays(-back)) == seed) return true;
            return false;
        }

        internal static bool LavaFallsOn()
            => Plugin.KilnLavaFallsOn.Value || (FinalAscent.Active && Is(FinalAscent.Seed, FinalAscentMapCache.RoomVariants()));

        internal static int SeedOf(DateTime day)
        {
            // 32-bit FNV-1a over the UTF-16 characters of the date text, using the standard offset
            // basis and prime.
            uint hash = 2166136261;
            string text = "TFA daily " + Day(day);
            for (int i = 0; i < text.Length; i++)
            {
                hash = unchecked((hash ^ text[i]) * 16777619u);
            }
            // hash % 999998 lies in 0..999997, so the seed is always in 1..999998 and never 0.
            return 1 + (int)(hash % 999998u);
        }

        internal static string TitleFor(int seed, string variants)
        {
            if (!string.IsNullOrEmpty(variants)) return null;

            DateTime today = CurrentDay;
            // Only today and yesterday get a title, unlike Is, which reaches further back. A run
            // started just before the turnover keeps its name.
            foreach (DateTime day in new DateTime[] { today, today.AddDays(-1.0) })
                if (SeedOf(day) == seed)
                    return FinalAscentMapTransfer.Clean(FinalAscentText.Format("daily.title", Day(day)));
            return null;
        }

        // Invariant culture, so the same day gives the same text and therefore the same seed everywhere.
        private static string Day(DateTime day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        private static string BestPath => FinalAscentStore.State("TrueFinalAscent.Tageskarte.txt");

        /// <summary>
        /// Best time for one day: the day key, run seconds, ascent grade and the names of the other
        /// players who also reached the summit.
        /// </summary>
        internal sealed class Best
        {
            internal string Day;
            internal float Seconds;
            internal int Grade;
            internal List<string> With = new List<string>();
        }

        internal static Best TodaysBest()
        {
            Best best = ReadBest();
            return best != null && best.Day == Day(CurrentDay) ? best : null;
        }

        private static Best ReadBest()
        {
            try
            {
                // The file holds one record in key=value lines, the format that Record writes.
                if (!File.Exists(BestPath)) return null;

                Best best = new Best();
                foreach (string raw in File.ReadAllLines(BestPath))
                {
                    int cut = raw.IndexOf('=');
                    // Lines without '=' or with an empty name before it are skipped.
                    if (cut <= 0) continue;
                    string name = raw.Substring(0, cut), value = raw.Substring(cut + 1);
                    if (name == "day") best.Day = value;
                    else if (name == "time") float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out best.Seconds);
                    else if (name == "grade") int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out best.Grade);
                    else if (name == "with" && value.Length > 0) best.With.AddRange(value.Split('\t'));
                }
                // A failed or missing time parse leaves Seconds at 0, so such a record is treated
                // as absent.
                return best.Day != null && best.Seconds > 0f ? best : null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(Tag + " Daily map best time unreadable: " + e.Message);
                return null;
            }
        }

        // Only a summit reached by the local player counts, and only if it beats the stored time for that day.
        internal static void Record()
        {
            Character who = Character.localCharacter;
            if (!Running || who == null || who.refs == null || who.refs.stats == null || !who.refs.stats.won || RunManager.Instance == null)
                return;

            DateTime day = CurrentDay;
            // The run counts for today or, if it began before the turnover, for yesterday. Any
            // other seed records nothing.
            string key = SeedOf(day) == FinalAscent.Seed ? Day(day)
                : SeedOf(day.AddDays(-1.0)) == FinalAscent.Seed ? Day(day.AddDays(-1.0)) : null;
            if (key == null) return;

            // The daily run's own clock is used when it has a value; otherwise the game's time
            // since run start.
            float now = (float)(FinalAscentDailyRun.Seconds ?? RunManager.Instance.TimeSinceRunStarted);
            Best was = ReadBest();
            // A stored record for the same day that is equal or faster wins. A record for a
            // different day is overwritten, because the file keeps only one day.
            if (was != null && was.Day == key && was.Seconds <= now) return;

            List<string> heroes = new List<string>();
            foreach (Character other in Character.AllCharacters)
            {
                // Only other characters whose stats show a win are listed.
                if (other == null || other == who || other.refs == null || other.refs.stats == null || !other.refs.stats.won) continue;
                // Tabs are replaced because they separate names in the with line.
                string name = FinalAscentMapTransfer.Clean(other.characterName).Replace("\t", " ");
                if (name.Length > 0 && !heroes.Contains(name)) heroes.Add(name);
            }

            try
            {
                // "R" round-trip formatting lets ReadBest parse back the exact float.
                File.WriteAllLines(BestPath, new string[]
                {
                    "day=" + key,
                    "time=" + now.ToString("R", CultureInfo.InvariantCulture),
                    "grade=" + Ascents.currentAscent.ToString(CultureInfo.InvariantCulture),
                    "with=" + string.Join("\t", heroes.ToArray())
                });
                Plugin.Log.LogInfo(Tag + " Daily map " + key + ": new best time " + Clock(now) + " "
                    + "(" + FinalAscentDifficulty.TitleOf(Ascents.currentAscent) + ", with " + heroes.Count + " others).");
            }
            catch (Exception e) { Plugin.Log.LogWarning(Tag + " Daily map best time not saved: " + e.Message); }
        }

        internal static string Clock(float seconds) => FinalAscentDailyRun.Clock(seconds);
    }

    // No quicksave is kept while a daily map is running.
    [HarmonyPatch(typeof(Peak.Quicksave), "SaveNow")]
    internal static class FinalAscentDailyNoSave
    {
        /// <summary>
        /// Returning false skips the game's SaveNow. Any quicksave that already exists is deleted,
        /// so a daily run can't be resumed from one.
        /// </summary>
        private static bool Prefix()
        {
            if (!FinalAscentDaily.Running) return true;

            if (Peak.Quicksave.Exists) Peak.Quicksave.DestroySaveData();
            FinalAscentContinue.Drop();
            return false;
        }
    }

    [HarmonyPatch(typeof(GUIManager), "Quicksave")]
    internal static class FinalAscentDailyNoSaveIcon
    {
        /// <summary>
        /// Skips the quicksave icon on the GUI while the daily run is on, since nothing is saved
        /// then.
        /// </summary>
        private static bool Prefix() => !FinalAscentDaily.Running;
    }

    // When the end screen opens, the clock is stopped, the best time recorded and the reports built.
    [HarmonyPatch(typeof(MenuWindow), "Open")]
    internal static class FinalAscentDailyRecord
    {
        private static void Postfix(MenuWindow __instance)
        {
            // Any other window that opens is ignored.
            if (!(__instance is EndScreen)) return;

            // Each stage has its own try block, so a failure in one still lets the report, route
            // and chronicle steps run.
            try { FinalAscentRunClock.Freeze(); FinalAscentDaily.Record(); }
            catch (Exception e) { Plugin.Log.LogWarning("[FinalAscent] Daily map best time: " + e.Message); }

            try { FinalAscentDailyRun.Submit(); }
            catch (Exception e) { Plugin.Log.LogWarning("[FinalAscent] Daily map: report not built (" + e.Message + ")."); }

            try { FinalAscentTrace.Send(); }
            catch (Exception e) { Plugin.Log.LogWarning("[FinalAscent] Daily map: route not built (" + e.Message + ")."); }

            try
            {
                FinalAscentLive.EndScreenOpened();
                FinalAscentApoClimb.EndScreenOpened();
                FinalAscentApoRun.EndScreenOpened();
            }
            catch (Exception e) { Plugin.Log.LogWarning("[FinalAscent] Apocalypse chronicle: " + e.Message); }
        }
    }
}
