/*
 * Replaces the start coroutine of every player-count-thinning object while the mod is active: each
 * object waits for a single player count for its biome and destroys itself when that count is
 * below its threshold. The master takes the count from its player list the first time a biome
 * asks, caches it and publishes it as an int room property under a key hashed from the biome's
 * scene path. Other machines read that property and cache it too. A client falls back to its own
 * live count if it leaves the room, if the master's version is older than Since, or once patience
 * runs out while no build is running.
 */
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace TrueFinalAscent
{
    using Player = Photon.Realtime.Player;
    // Player-count thinning: the count each biome compares against is fixed once by the master and
    // shared through the room properties, so every machine removes the same objects.
    [HarmonyPatch(typeof(DestroyBasedOnPlayerCount), "Start")]
    internal static class FinalAscentDespawn
    {
        private const string Tag = "[FinalAscent]";
        internal const string RoomPrefix = "FAdc";
        /// <summary>
        /// Seconds a client waits for the shared count; this clock only advances while no build is
        /// in progress.
        /// </summary>
        private const float Patience = 15f;
        /// <summary>
        /// The lowest version a master must report before a client waits for its shared count.
        /// </summary>
        private const string Since = "3.0.0";

        private static int _removed;
        private static int _tornDown;
        private static float _lastReport;

        /// <summary>
        /// Counts per room key, filled on the master when fixed and on clients when read, so later
        /// objects in the same biome skip the room lookup.
        /// </summary>
        private static readonly Dictionary<string, int> Fixed = new Dictionary<string, int>();
        /// <summary>
        /// Room keys per Biome instance id, with 0 for objects outside any biome, so each biome's
        /// path is hashed only once.
        /// </summary>
        private static readonly Dictionary<int, string> BiomeKeys = new Dictionary<int, string>();

        internal static void Forget()
        {
            Fixed.Clear();
            BiomeKeys.Clear();
        }

        /// <summary>
        /// Returning false skips the original Start, and the game runs the replacement coroutine
        /// handed back through __result.
        /// </summary>
        private static bool Prefix(DestroyBasedOnPlayerCount __instance, ref IEnumerator __result)
        {
            if (!FinalAscent.Active) return true;
            __result = Decide(__instance);
            return false;
        }

        private static IEnumerator Decide(DestroyBasedOnPlayerCount one)
        {
            while (!PhotonNetwork.InRoom) yield return null;
            // The object can be destroyed while the coroutine waits for the room, so it is checked
            // before use.
            if (one == null) yield break;
            string key = BiomeKey(one.transform);
            float waited = 0f;
            int count;
            while (true)
            {
                if (PhotonNetwork.IsMasterClient) { count = FixAsMaster(key); break; }
                // This also succeeds for a count already cached in Fixed, not only for one found
                // in the room properties.
                if (TryRoom(key, out count)) break;
                // No count to wait for: out of the room, a master without the shared count, or out of patience.
                if (!PhotonNetwork.InRoom || !FinalAscentVersions.AtLeast(PhotonNetwork.MasterClient, Since) || !FinalAscentBuilder.Building && waited >= Patience)
                {
                    count = PhotonNetwork.PlayerList.Length;
                    if (Plugin.Diagnosing) Plugin.Detail($"{Tag} Player-count thinning: no count from the master for '{key}' - live count {count}.");
                    break;
                }
                // A build pauses the patience clock, so a long build does not push a client onto
                // its live count.
                if (!FinalAscentBuilder.Building) waited += Time.unscaledDeltaTime;
                yield return null;
                // Yielding gives the engine a chance to destroy the object, so it is checked again
                // after every frame.
                if (one == null) yield break;
            }

            // For example, with a threshold of 3, a count of 4 keeps the object and a count of 2
            // removes it.
            if (count >= one.destroyIfPlayerCountIsLessThan) yield break;
            if (Plugin.Diagnosing) Plugin.Detail($"{Tag}   Thinned out (under {one.destroyIfPlayerCountIsLessThan} players, count {count}): " + PathOf(one.transform));
            bool master = PhotonNetwork.IsMasterClient;
            if (master)
            {
                // The master destroys through the network object so the removal reaches every
                // machine. A client destroys only its local copy and relies on the shared count to
                // reach the same result.
                PhotonNetwork.Destroy(one.photonView);
                _tornDown++;
            }
            else
            {
                Object.Destroy(one.gameObject);
                _removed++;
            }
            // At most one report every three seconds of real time, carrying the running totals.
            if (Time.realtimeSinceStartup - _lastReport > 3f)
            {
                _lastReport = Time.realtimeSinceStartup;
                Plugin.Log.LogInfo(master
                    ? $"{Tag} Player-count thinning: {_tornDown} objects torn down (vanilla's way, as master; count {count})."
                    : $"{Tag} Player-count thinning: {_removed} objects removed (count {count}, as on the master) - " + "no transmission.");
            }
        }

        private static int FixAsMaster(string key)
        {
            int count;
            // A count already taken, cached here or published by an earlier master, wins over the
            // live list, so a change of master does not change the count.
            if (Fixed.TryGetValue(key, out count)) return count;
            if (TryRoom(key, out count)) return count;
            count = PhotonNetwork.PlayerList.Length;
            Fixed[key] = count;
            if (PhotonNetwork.CurrentRoom != null)
            {
                Room room = PhotonNetwork.CurrentRoom;
                Hashtable props = new Hashtable();
                props.Add(key, count);
                room.SetCustomProperties(props);
            }
            Plugin.Log.LogInfo($"{Tag} Player-count thinning: count {count} fixed for '{key}' - every machine compares against it.");
            return count;
        }

        private static bool TryRoom(string key, out int count)
        {
            if (Fixed.TryGetValue(key, out count)) return true;
            Hashtable props = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.CustomProperties : null;
            // Only an int value counts; a key holding any other type is treated as absent.
            if (props != null && props.TryGetValue(key, out object value) && value is int shared)
            {
                Fixed[key] = shared;
                count = shared;
                return true;
            }
            count = 0;
            return false;
        }

        // A room key per biome: the prefix and an FNV-1a hash of the biome's scene path.
        private static string BiomeKey(Transform at)
        {
            Biome biome = at.GetComponentInParent<Biome>(true);
            int id = biome != null ? biome.GetInstanceID() : 0;
            if (BiomeKeys.TryGetValue(id, out string key)) return key;
            string path = biome != null ? FinalAscentDelivery.ScenePathOf(biome.transform) : "";
            // The 32-bit FNV-1a offset basis and prime; uint arithmetic wraps on overflow, and x8
            // gives eight lowercase hex digits after the prefix.
            uint hash = 2166136261u;
            foreach (char ch in path) hash = (hash ^ ch) * 16777619u;
            key = RoomPrefix + hash.ToString("x8");
            BiomeKeys[id] = key;
            return key;
        }

        private static string PathOf(Transform leaf)
        {
            // Builds the path from the root down to the leaf, with each name passed through Plain;
            // it is used only in the diagnostic line.
            StringBuilder path = new StringBuilder(FinalAscentNames.Plain(leaf.name));
            for (Transform t = leaf.parent; t != null; t = t.parent) path.Insert(0, '/').Insert(0, FinalAscentNames.Plain(t.name));
            return path.ToString();
        }
    }
}
