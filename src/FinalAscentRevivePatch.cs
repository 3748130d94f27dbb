/*
 * Harmony prefix on RespawnChest.SpawnItems: on the master it attaches and initialises a
 * SpawnedItemTracker if the chest lacks one. Past segment 3, or during a chain build, it
 * overwrites the chest's SegmentNumber with the current segment. Each chest gets a single
 * ReviveUsed handler, which writes the statue's segment into MapHandler's private
 * _lastRevivedSegment field by reflection.
 */
using System.Collections.Generic;
using HarmonyLib;
using Peak;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    // Revive statues: makes sure each has an item tracker, stamps the current segment on it
    // and books that segment as the last revive when the statue is used.
    [HarmonyPatch(typeof(RespawnChest), "SpawnItems")]
    internal static class FinalAscentRevivePatch
    {
        private const string Tag = "[FinalAscent]";

        /// <summary>
        /// Prevents subscribing the handler again on repeated SpawnItems calls, which would book
        /// and log each revive twice; destroyed chests are pruned before each new entry.
        /// </summary>
        private static readonly HashSet<RespawnChest> Hooked = new HashSet<RespawnChest>();

        private static void EnsureTracker(RespawnChest chest)
        {
            if (!PhotonNetwork.IsMasterClient || chest.TryGetComponent(out SpawnedItemTracker _))
                return;

            chest.gameObject.AddComponent<SpawnedItemTracker>().Init();
            Plugin.Log.LogInfo(Tag + " Statue '" + chest.name + "' had no item tracker - attached one.");
        }

        private static void Prefix(RespawnChest __instance)
        {
            if (!FinalAscent.Active || __instance == null)
                return;

            EnsureTracker(__instance);

            if (Singleton<MapHandler>.Instance == null)
                return;
            // Segments up to 3 keep the number the game set, unless a chain build is running.
            if ((int)MapHandler.CurrentSegmentNumber <= 3 && !FinalAscentBuilder.ChainBuild)
                return;

            Segment segment = MapHandler.CurrentSegmentNumber;
            __instance.SegmentNumber = segment;

            if (Hooked.Contains(__instance))
                return;

            Hooked.RemoveWhere(chest => chest == null);
            Hooked.Add(__instance);
            __instance.ReviveUsed += statue =>
            {
                // The null-conditional call skips the write when the field cannot be found.
                AccessTools.Field(typeof(MapHandler), "_lastRevivedSegment")?.SetValue(Singleton<MapHandler>.Instance, (int)statue.SegmentNumber);
                Plugin.Log.LogInfo(string.Format("{0} Revived at '{1}' - stage {2} ", Tag, statue.name, statue.SegmentNumber)
                    + "booked. Without us it would read 'Beach' here.");
            };
        }
    }
}
