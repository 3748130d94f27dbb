/*
 * A Harmony postfix on DestroyBasedOnPlayerCount.Start runs only while FinalAscent is active and
 * this client is the Photon master in a room. It counts each instance whose threshold exceeds the
 * room's player count. The static counter only grows and is logged at most once every three
 * seconds.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Spielerzahl-Ausduennung: der Master zaehlt, was Vanillas
    /// DestroyBasedOnPlayerCount bei zu wenigen Spielern abreisst,
    /// und meldet es hoechstens alle drei Sekunden.
    /// </summary>
    [HarmonyPatch(typeof(DestroyBasedOnPlayerCount), "Start")]
    internal static class FinalAscentDespawnCount
    {
        private const string Tag = "[FinalAscent]";
        private static int _removed;
        private static float _lastReport;

        private static void Postfix(DestroyBasedOnPlayerCount __instance)
        {
            if (!FinalAscent.Active)
                return;
            if (!PhotonNetwork.IsMasterClient || __instance == null)
                return;
            if (!PhotonNetwork.InRoom)
                return;
            // With 3 players and a threshold of 4, 3 >= 4 fails and the instance is counted. With
            // 4 players it is skipped.
            if (PhotonNetwork.PlayerList.Length >= __instance.destroyIfPlayerCountIsLessThan)
                return;
            _removed++;
            // Counts between reports are kept, and the next log shows the accumulated total.
            if (Time.realtimeSinceStartup - _lastReport > 3f)
            {
                _lastReport = Time.realtimeSinceStartup;
                Plugin.Log.LogInfo(string.Format(
                    "{0} Spielerzahl-Ausduennung: {1} Objekte abgerissen ", Tag, _removed)
                    + "(Vanillas Weg, als Master).");
            }
        }
    }
}
