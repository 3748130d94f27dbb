using System;
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using HarmonyLib;
using TMPro;
using UnityEngine.UI;
using Zorro.Core;
using Zorro.Settings;

namespace TrueFinalAscent
{
    // The difficulty picked for the mountain becomes PEAK's Ascent: -1 Tenderfoot, 0 Peak ...
    // 8 Nadir from the game itself, above that whatever entries an extension added to the ladder.
    internal static class FinalAscentDifficulty
    {
        private const string Tag = "[FinalAscent]";
        internal const int Lowest = -1;
        private const int VanillaTop = 8;
        // The top entry of the ladder the game got, or the vanilla top if it cannot be read.
        internal static int Highest
        {
            get
            {
                try
                {
                    var ladder = Ladder();
                    // The ladder holds two entries below grade 1 plus one past the top, so a count
                    // of 11 gives grade 8; fewer than three entries falls back to the vanilla top.
                    if (ladder != null && ladder.Count >= 3)
                    {
                        int top = ladder.Count - 3;
                        // _told starts at int.MinValue so the first read always logs.
                        if (top != _told) // one line when the ladder is first read, not once a second
                        {
                            _told = top;
                            Plugin.Log.LogInfo(Tag + $" Difficulty ladder: {ladder.Count} entries, " +
                                $"highest grade {top}. (Vanilla: 11 entries, grade 8 - " + "more means an extension lengthened it.)");
                        }
                        return top;
                    }
                }
                catch { }
                return VanillaTop;
            }
        }
        internal static int Chosen { get; set; }
        private static int _told = int.MinValue;

        // AscentData's real ladder - read per occasion, never cached.
        private static IList Ladder()
        {
            var data = AccessTools.TypeByName("AscentData");
            // Instance is looked up on the base type, the singleton base AscentData derives from.
            var instance = data != null ? AccessTools.Property(data.BaseType, "Instance") : null;
            var value = instance != null ? instance.GetValue(null) : null;
            return value == null ? null : AccessTools.Field(data, "ascents")?.GetValue(value) as IList;
        }

        // The ladder's own title for a grade above Nadir, or empty for a vanilla or an unknown grade.
        internal static string CustomTitle(int ascent)
        {
            return Extra(ascent, out string title, out _) ? title : "";
        }

        // A grade above Nadir with its title and text from the ladder, or false for a vanilla grade.
        internal static bool Extra(int ascent, out string title, out string description)
        {
            title = description = null;
            if (ascent <= VanillaTop) return false;
            try
            {
                var ladder = Ladder();
                // Grade n sits at ladder index n + 2, so grade -1 is entry 1.
                var entry = ladder != null && ascent + 2 < ladder.Count ? ladder[ascent + 2] : null;
                if (entry == null) return false;
                title = AccessTools.Field(entry.GetType(), "title")?.GetValue(entry) as string;
                description = AccessTools.Field(entry.GetType(), "description")?.GetValue(entry) as string;
                // An entry with no title counts as no extra grade.
                return !string.IsNullOrEmpty(title);
            }
            catch { return false; }
        }

        // Sets the grade and lets the mountain's statues follow it.
        [MethodImpl(MethodImplOptions.NoInlining)] internal static void Announce(int ascent) { Ascents.currentAscent = ascent; FinalAscentMoreAscents.RequeueStatues(); }

        // PEAK's own titles for the vanilla range: -1 Tenderfoot, 0 Peak, then numbered grades.
        internal static string TitleOf(int ascent)
        {
            if (ascent <= Lowest) return FinalAscentText.Get("ascent.tenderfoot");
            if (ascent == 0) return FinalAscentText.Get("ascent.peak");
            return Extra(ascent, out string title, out _) ? title : FinalAscentText.Get("ascent.n") + " " + ascent;
        }

        // The host stores the picked grade in the room, so everyone who loads the mountain
        // applies the same one.
        internal const string RoomKey = "FAasc";

        internal static void Publish(int ascent)
        {
            // Only the master client in a room writes the grade; everyone else reads it.
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || !PhotonNetwork.IsMasterClient) return;
            var room = PhotonNetwork.CurrentRoom;
            room.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { RoomKey, ascent } });
            Plugin.Log.LogInfo(Tag + $" Difficulty stored in the room: {TitleOf(ascent)} (Ascent {ascent}).");
        }

        // The grade stored in the room, or int.MinValue if there is none.
        internal static int FromRoom()
        {
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                && PhotonNetwork.CurrentRoom.CustomProperties != null && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out var value) && value is int grade)
                return grade;
            return int.MinValue;
        }

        // The Ascent the mountain plays with: the room's grade, clamped to the ladder, or the
        // current grade if the room holds none.
        internal static void Apply()
        {
            if (!FinalAscent.Active) return;
            var fromRoom = FromRoom();
            if (fromRoom == int.MinValue)
            {
                Plugin.Log.LogInfo(Tag + $" No grade stored in the room - stays at " +
                    $"{TitleOf(Ascents.currentAscent)} (Ascent {Ascents.currentAscent}), " + "as the load command brought it.");
                Announce(Ascents.currentAscent);
                Report();
                return;
            }
            int ascent = fromRoom;
            // A room grade is clamped to Lowest..Highest before use, so a ladder shorter than the
            // host's cannot get an out-of-range grade.
            if (ascent < Lowest) ascent = Lowest;
            int highest = Highest;
            if (ascent > highest) ascent = highest;
            int before = Ascents.currentAscent;
            if (before == ascent)
            {
                Plugin.Log.LogInfo(Tag + $" Difficulty already at {TitleOf(ascent)} (Ascent {ascent}).");
                Announce(ascent); // the mountain's statues follow the grade, also when it does not change
                Report();
                return;
            }
            Announce(ascent);
            Plugin.Log.LogInfo(Tag + $" Difficulty set: {TitleOf(ascent)} (Ascent {ascent}, " +
                $"before {before}). Fall damage, hunger, weight, flares, cold, " + "stamina and curse follow it from now on - all queries at runtime, so it applies on our mountain just the same.");
            Report();
        }

        // What the mountain now plays with: the grade and the modifiers it drives.
        internal static void Report()
        {
            try
            {
                bool custom = RunSettings.IsCustomRun;
                Plugin.Log.LogInfo(Tag + $" DIFFICULTY IN EFFECT: Ascent {Ascents.currentAscent} " +
                    "(" + TitleOf(Ascents.currentAscent) + "), custom run: " +
                    (custom ? "YES - then the run settings count and NOT the Ascent, that would be the cause" : "no") + ".");
                Plugin.Log.LogInfo(Tag + $"   Hunger x{Ascents.hungerRateMultiplier:F2} (from Ascent 2 = 1.60) | " +
                    $"Carry weight {Ascents.itemWeightModifier:+0;-0;0} (from Ascent 3 = +1) | " +
                    $"Fall damage x{Ascents.fallDamageMultiplier:F1} (from Ascent 1 = 2.0)");
                Plugin.Log.LogInfo(Tag + "   Cold night: " + (Ascents.isNightCold ? "on" : "off") +
                    " (from Ascent 5; lasts until the Mesa campfire and only at night) | Summit flares: " +
                    (Ascents.shouldSpawnFlare ? "yes" : "no") + " (gone from Ascent 4) | Fog: " + (Ascents.fogEnabled ? "on" : "off"));
                Plugin.Log.LogInfo(Tag + $"   Starting curse {Ascents.startingCurse:F2} (from Ascent 7 = 0.10) | " +
                    "Zombies: " + (Ascents.shouldSpawnZombie ? "yes" : "no") + " | Win only via Nadir: " +
                    (Ascents.shouldRequireNadir ? "yes" : "no") + " (from Ascent 8)");
            }
            catch (Exception exception) { Plugin.Log.LogWarning(Tag + " Difficulty report failed: " + exception.Message); }
        }
    }
}
