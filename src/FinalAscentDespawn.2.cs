using System.Collections;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using PhotonHashtable = ExitGames.Client.Photon.Hashtable;

namespace TrueFinalAscent
{
    /// <summary>
    /// DestroyBasedOnPlayerCount decides thinning with the local player count, so two machines can keep different branches.
    /// The decision therefore follows the master instead of the local count: the master's PlayerList.Length is published per
    /// biome as a room property once, and every machine compares against THIS number instead of its own.
    /// The master tears a doomed branch down for everyone with PhotonNetwork.Destroy; every other machine removes it locally.
    /// </summary>
    [HarmonyPatch(typeof(DestroyBasedOnPlayerCount), "Start")]
    internal static class FinalAscentDespawn
    {
        private const string Tag = "[FinalAscent]";

        /// <summary>
        /// Room-property prefix of a biome's count.
        /// </summary>
        internal const string RoomPrefix = "FAdc";

        /// <summary>How long a machine waits for the master's count before falling back to the live count.</summary>
        private const float Patience = 15f;

        /// <summary>The oldest master version that publishes counts: an older master is not waited on.</summary>
        private const string Since = "3.0.0";

        /// <summary>Local removals on this machine - logged periodically.</summary>
        private static int _removed;

        /// <summary>Master-side teardowns - same purpose as _removed.</summary>
        private static int _tornDown;

        /// <summary>Per biome key: the count every machine compares against.</summary>
        private static readonly Dictionary<string, int> Fixed = new Dictionary<string, int>();

        /// <summary>
        /// Memoizes a biome's room key by the Biome's instance id; branches with no Biome above
        /// them share id 0 and so one key.
        /// </summary>
        private static readonly Dictionary<int, string> BiomeKeys = new Dictionary<int, string>();

        private static float _lastReport;

        /// <summary>Run start and run end: stale entries would otherwise decide with the previous run's count.</summary>
        internal static void Forget()
        {
            // Both caches go together: a key computed in one run must not map an instance id that
            // a later run reuses.
            Fixed.Clear();
            BiomeKeys.Clear();
        }

        /// <summary>
        /// Harmony prefix on a coroutine Start: returning false skips vanilla, and the replacement
        /// enumerator becomes the one Unity runs.
        /// </summary>
        private static bool Prefix(DestroyBasedOnPlayerCount __instance, ref IEnumerator __result)
        {
            if (!FinalAscent.Active) return true;
            __result = Decide(__instance);
            return false;
        }

        /// <summary>
        /// Waits for a room first, since neither the master role nor the room properties exist
        /// before it.
        /// </summary>
        private static IEnumerator Decide(DestroyBasedOnPlayerCount one)
        {
            while (!PhotonNetwork.InRoom) yield return null;

            // The branch can be destroyed during the room wait; a destroyed Unity object compares
            // equal to null.
            if (one == null) yield break;
            string key = BiomeKey(one.transform);
            float waited = 0f;
            int count;
            for (;;)
            {
                // The master is checked again on every pass, so a client promoted during the wait
                // fixes the count itself rather than waiting.
                if (PhotonNetwork.IsMasterClient) { count = FixAsMaster(key); break; }
                if (TryRoom(key, out count)) break;
                // Stops waiting when the room is left, when the master is too old to ever publish,
                // or after Patience seconds. Time spent while the builder runs is not counted.
                if (!PhotonNetwork.InRoom || !FinalAscentVersions.AtLeast(PhotonNetwork.MasterClient, Since) || (!FinalAscentBuilder.Building && waited >= Patience))
                {
                    count = PhotonNetwork.PlayerList.Length;
                    if (Plugin.Diagnosing)
                        Plugin.Detail($"{Tag} Player-count thinning: no count from the master for '{key}' - live count {count}.");
                    break;
                }
                // Unscaled time, so a paused or slowed game still runs out the 15 s wait.
                if (!FinalAscentBuilder.Building) waited += Time.unscaledDeltaTime;
                yield return null;
                if (one == null) yield break; // the object was removed while waiting
            }

            // The same test vanilla uses: a count of 3 against a threshold of 4 removes the
            // branch, a count of 4 keeps it.
            if (count >= one.destroyIfPlayerCountIsLessThan)
                yield break; // branch kept - exactly like vanilla with more players

            if (Plugin.Diagnosing)
                Plugin.Detail($"{Tag}   Thinned out (under {one.destroyIfPlayerCountIsLessThan} players, count {count}): " + PathOf(one.transform));
            bool master = PhotonNetwork.IsMasterClient;
            // The master role is read again after the wait, because it may have changed while this
            // coroutine was suspended.
            if (master)
            {
                // Vanilla's own mechanism: the master tears the branch down for EVERYONE.
                PhotonNetwork.Destroy(one.photonView);
                _tornDown++;
            }
            else
            {
                // A client only removes its own copy, since it sends no network destroy.
                Object.Destroy(one.gameObject);
                _removed++;
            }
            // Throttled to one line per 3 seconds, because many branches finish in the same frame.
            // The totals still count every removal.
            if (Time.realtimeSinceStartup - _lastReport > 3f)
            {
                _lastReport = Time.realtimeSinceStartup;
                Plugin.Log.LogInfo(master
                    ? $"{Tag} Player-count thinning: {_tornDown} objects torn down (vanilla's way, as master; count {count})."
                    : $"{Tag} Player-count thinning: {_removed} objects removed (count {count}, as on the master) - " +
                      "no transmission.");
            }
        }

        /// <summary>
        /// The master fixes the decision count once per biome: PlayerList.Length decays as people leave, and a branch that
        /// would have stood would otherwise become doomed with a single leaver.
        /// </summary>
        private static int FixAsMaster(string key)
        {
            // The local cache wins over the room and the live list, so a later branch of the same
            // biome gets the same number even after players leave.
            if (Fixed.TryGetValue(key, out int v)) return v;
            // A count already in the room is reused, for example one set by a previous master
            // before a handover.
            if (TryRoom(key, out v)) return v;
            v = PhotonNetwork.PlayerList.Length;
            Fixed[key] = v;
            if (PhotonNetwork.CurrentRoom != null)
                PhotonNetwork.CurrentRoom.SetCustomProperties(new PhotonHashtable { { key, v } });
            Plugin.Log.LogInfo($"{Tag} Player-count thinning: count {v} fixed for '{key}' - every machine compares against it.");
            return v;
        }

        /// <summary>
        /// The master's count for a biome - local cache first, otherwise read from the room properties.
        /// </summary>
        private static bool TryRoom(string key, out int count)
        {
            if (Fixed.TryGetValue(key, out count)) return true;
            PhotonHashtable room = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.CustomProperties : null;
            // Only an int is accepted; any other value type counts as absent.
            if (room != null && room.TryGetValue(key, out object o) && o is int roomCount)
            {
                // Cached on first read, so a later change to the property cannot flip decisions
                // made after it.
                Fixed[key] = roomCount; // reading it once keeps the decision stable
                count = roomCount;
                return true;
            }
            count = 0;
            return false;
        }

        /// <summary>
        /// The room key of the branch's biome - an FNV hash of the biome's scene path, computed once per biome and memoized.
        /// </summary>
        private static string BiomeKey(Transform at)
        {
            Biome biome = at.GetComponentInParent<Biome>(true);
            // A branch with no Biome above it hashes the empty path, so all such branches share
            // one key.
            int id = biome != null ? biome.GetInstanceID() : 0;
            if (BiomeKeys.TryGetValue(id, out string key)) return key;
            string scene = biome != null ? FinalAscentDelivery.ScenePathOf(biome.transform) : "";
            // 32-bit FNV-1a over the UTF-16 chars; the unchecked multiply wraps on overflow.
            // Hashing the scene path gives the same key on every machine, which an instance id
            // would not.
            uint h = 2166136261;
            foreach (char c in scene) h = unchecked((h ^ c) * 16777619);
            // Gives the prefix plus 8 lowercase hex digits, for example "FAdc" followed by
            // "0a1b2c3d".
            key = FinalAscentDespawn.RoomPrefix + h.ToString("x8");
            BiomeKeys[id] = key;
            return key;
        }

        /// <summary>
        /// Only ever runs while diagnosing - plain names for the paths.
        /// </summary>
        private static string PathOf(Transform leaf)
        {
            var sb = new StringBuilder(FinalAscentNames.Plain(leaf.name));
            // Walks to the root and prepends each parent, giving "root/.../leaf".
            for (Transform t = leaf.parent; t != null; t = t.parent) sb.Insert(0, '/').Insert(0, FinalAscentNames.Plain(t.name));
            return sb.ToString();
        }
    }
}
