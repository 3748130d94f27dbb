/*
 * Keeps marshmallows and hot dogs lying at campfires in line with the room's player count, acting
 * only on the master client while FinalAscent is active. EnsureFood tops a fire up from its food
 * BerryBush spawners until enough visible food is present, and WatchUntilLit calls it when an
 * unlit fire turns on or a player comes near. Build, segment, join and stocking events go through
 * Later, which starts a delayed Wait that trims surplus with Trim and, for all-fire checks, clears
 * food at fires registered by NoteDoused. The Sweep coroutine adds a periodic check every 30
 * seconds. Items destroyed during a pass are removed from the shared Food list so later steps skip
 * them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Peak;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    // Keeps the campfire food (marshmallows and hot dogs) at each fire at one per player,
    // removes any surplus and clears food left at fires that were switched off.
    internal static class FinalAscentCampfireFood
    {
        private const string Tag = "[FinalAscent]";

        private const ushort Marshmallow = 46;
        private const ushort HotDog = 154;

        // Radius around a fire within which food counts as belonging to it.
        private const float Reach = 8f;

        /// <summary>
        /// Set once and never cleared here, so AfterBuild starts the endless Sweep loop only on its
        /// first qualifying call.
        /// </summary>
        private static bool _sweeping;

        /// <summary>
        /// Reason string that marks sweep-driven checks; Later and Wait compare against it to
        /// decide whether the doused-fire window is extended and whether doused food is cleared.
        /// </summary>
        private const string Periodic = "during the check";

        // How long after a non-periodic check the food at switched-off fires is still cleared.
        private const float DousedWindow = 60f;
        /// <summary>
        /// Time.time until which periodic checks still run ClearDoused; it only moves forward
        /// because Later takes the maximum.
        /// </summary>
        private static float _clearUntil;

        // Box around a fire in which food counts as visible: horizontal radius, depth below, height above.
        private const float Side = 4f;
        private const float Below = 1.5f;
        private const float Above = 2.5f;
        // Distance at which an approaching player triggers stocking.
        private const float Near = 25f;
        // How far below the item's position terrain may be hit before it counts as covered.
        private const float Sunk = 0.15f;

        /// <summary>
        /// Spawn pool a BerryBush must carry to count as a food spawner here, and the pool LootData
        /// picks the spawned prefab from.
        /// </summary>
        private const SpawnPool FoodPool = (SpawnPool)0x02000000;

        /// <summary>
        /// Transforms of switched-off fires collected by NoteDoused; entries stay until
        /// ForgetDoused, and destroyed ones are skipped in ClearDoused.
        /// </summary>
        private static readonly List<Transform> Doused = new List<Transform>();

        internal static void AfterBuild()
        {
            // Passing null makes the delayed check cover every fire of the current and later
            // stages rather than one fire.
            Later(5f, "after the build", null);
            if (Plugin.Instance != null && !_sweeping)
            {
                _sweeping = true;
                Plugin.Instance.StartCoroutine(Sweep());
            }
        }

        internal static void AfterSegment()
        {
            Later(15f, "after the segment change", null);
        }

        private static IEnumerator Sweep()
        {
            while (true)
            {
                // The wait comes first, so the first periodic check happens 30 seconds after the
                // sweep starts; a round whose conditions fail is simply skipped and the loop goes
                // on.
                yield return new WaitForSeconds(30f);
                if (FinalAscent.Active && PhotonNetwork.IsMasterClient && FinalAscentPlace.InRun()
                    && !FinalAscentBuilder.Building)
                {
                    Later(0f, Periodic, null);
                }
            }
        }

        internal static void AfterStock(Campfire fire)
        {
            Later(3f, "after stocking", fire);
        }

        internal static void AfterJoin()
        {
            Later(3f, "after a join", null);
        }

        /// <summary>
        /// Event-driven calls push _clearUntil to their own due time plus the window: at Time.time
        /// 100, Later(5, ...) yields at least 165, so periodic sweeps until then still clear doused
        /// fires.
        /// </summary>
        private static void Later(float seconds, string why, Campfire only)
        {
            if (!FinalAscent.Active || !PhotonNetwork.IsMasterClient || Plugin.Instance == null)
                return;

            if (why != Periodic)
                _clearUntil = Mathf.Max(_clearUntil, Time.time + seconds + DousedWindow);

            Plugin.Instance.StartCoroutine(Wait(seconds, why, only));
        }

        private static IEnumerator Wait(float seconds, string why, Campfire only)
        {
            // Master status and the active flag are checked again because either can change during
            // the delay.
            yield return new WaitForSeconds(seconds);
            if (!FinalAscent.Active || !PhotonNetwork.IsMasterClient)
                yield break;

            List<Item> all = Food();
            // A single-fire check, as scheduled by AfterStock, trims only that fire and leaves
            // doused fires alone.
            if (only != null)
            {
                Trim(only, why, all);
                yield break;
            }

            int current = FinalAscentRoom.Stage;
            foreach (FinalAscentStage stage in FinalAscentSegments.AllStages())
            {
                // Stages whose key is below the room's current stage are skipped, so fires already
                // left behind keep their food.
                if (stage.Campfire == null || FinalAscentSegments.KeyOf(stage) < current)
                    continue;
                foreach (Campfire fire in stage.Campfire.GetComponentsInChildren<Campfire>(true))
                    Trim(fire, why, all);
            }

            // Event checks reaching this point clear doused fires; periodic ones do so only until
            // _clearUntil passes.
            if (why != Periodic || Time.time < _clearUntil)
                ClearDoused(why, all);
        }

        internal static void NoteDoused(Transform fire)
        {
            if (fire != null && !Doused.Contains(fire))
                Doused.Add(fire);
        }

        internal static void ForgetDoused()
        {
            Doused.Clear();
        }

        private static void ClearDoused(string why, List<Item> all)
        {
            int removed = 0;
            foreach (Transform fire in Doused)
            {
                if (fire == null)
                    continue;
                Vector3 at = fire.position;
                // Iterates backwards so RemoveAt does not skip the next item; removing from the
                // shared list keeps a second nearby doused fire from destroying the same item
                // again.
                for (int i = all.Count - 1; i >= 0; i--)
                {
                    Item item = all[i];
                    if (item == null || item.photonView == null)
                        continue;
                    if ((item.transform.position - at).sqrMagnitude > Reach * Reach)
                        continue;
                    all.RemoveAt(i);
                    PhotonNetwork.Destroy(item.photonView);
                    removed++;
                }
            }

            if (removed > 0)
                Plugin.Log.LogInfo(string.Format("{0} Campfire food at switched-off fires {1}: {2} removed.", Tag, why, removed));
        }

        /// <summary>
        /// Returns false only when the fire object is inactive, so WatchUntilLit retries later;
        /// every other outcome, including not being master or having no Campfire, returns true.
        /// </summary>
        internal static bool EnsureFood(GameObject camp, string why)
        {
            string name = camp != null ? camp.name : "-";
            if (!FinalAscent.Active || !PhotonNetwork.IsMasterClient)
                return true;

            Campfire fire = camp != null ? camp.GetComponentInChildren<Campfire>(true) : null;
            if (fire == null)
            {
                Plugin.Log.LogInfo(Tag + " Campfire food '" + name + "' (" + why + "): no Campfire component.");
                return true;
            }

            if (!fire.gameObject.activeInHierarchy)
            {
                Plugin.Log.LogInfo(Tag + " Campfire food '" + name + "' (" + why + "): fire off (by '" + OffBy(fire.transform) + "') - later.");
                return false;
            }

            List<Item> all = Food();
            int visible = 0;
            foreach (Item item in all)
            {
                if (Visible(item, fire))
                    visible++;
            }

            // One food per player, at least one: three players in the room want 3, no room wants
            // 1.
            int wanted = Mathf.Max(1, PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.PlayerCount : 1);
            int added = 0;
            int spawners = 0;

            if (visible < wanted)
            {
                var bushes = new List<BerryBush>();
                foreach (BerryBush bush in camp.GetComponentsInChildren<BerryBush>(true))
                {
                    // Only food-pool spawners whose player requirement the current player list
                    // meets are used; sorting by requirement fills the lowest-requirement spawners
                    // first.
                    if (bush.spawnPool == FoodPool && bush.playersInRoomRequirement <= PhotonNetwork.PlayerList.Length)
                        bushes.Add(bush);
                }
                spawners = bushes.Count;
                bushes.Sort((a, b) => a.playersInRoomRequirement.CompareTo(b.playersInRoomRequirement));

                foreach (BerryBush bush in bushes)
                {
                    if (visible + added >= wanted)
                        break;

                    // Uses the first spawn spot when present, else the bush itself; spots that
                    // Taken reports as holding food are skipped, so each bush adds at most one
                    // item.
                    Transform spot = bush.spawnSpots != null && bush.spawnSpots.Count > 0 && bush.spawnSpots[0] != null
                        ? bush.spawnSpots[0]
                        : bush.transform;
                    if (Taken(spot.position, all))
                        continue;

                    GameObject prefab = LootData.GetRandomItem(FoodPool, false);
                    // OnFloor lifts the position onto terrain so the item does not spawn inside
                    // the ground; a missing prefab or Item component skips the bush without
                    // counting it.
                    GameObject spawned = prefab != null
                        ? PhotonNetwork.InstantiateItemRoom(prefab.name, OnFloor(spot.position, fire.transform), Quaternion.identity, true)
                        : null;
                    Item item = spawned != null ? spawned.GetComponent<Item>() : null;
                    if (item == null)
                        continue;

                    // Buffered so players joining later also receive the kinematic state and
                    // position.
                    item.photonView.RPC("SetKinematicRPC", RpcTarget.AllBuffered, true, item.transform.position, item.transform.rotation);
                    // Registers the item with the bush's tracker, which gives it the spawn history
                    // that ReportStock counts as used up.
                    Track(bush, item);
                    added++;
                }
            }

            Plugin.Log.LogInfo(string.Format("{0} Campfire food '{1}' ({2}): {3} visible of {4}, {5} added, ", Tag, name, why, visible, wanted, added)
                + string.Format("{0} food spawners; surroundings: {1}.", spawners, Describe(fire, all)));

            // A follow-up single-fire Trim three seconds later removes any surplus if other food
            // arrived meanwhile.
            if (added > 0)
                AfterStock(fire);
            return true;
        }

        /// <summary>
        /// Polls every 2 seconds for up to 1800 real-time seconds, or until the fire is lit, master
        /// status is lost or FinalAscent stops. While the fire is off, pending is set; once it is
        /// back on, EnsureFood runs each poll until it succeeds. Otherwise EnsureFood runs once,
        /// the first time a living player comes within Near.
        /// </summary>
        internal static IEnumerator WatchUntilLit(GameObject camp, bool pending)
        {
            Campfire fire = camp != null ? camp.GetComponentInChildren<Campfire>(true) : null;
            bool near = false;
            float until = Time.realtimeSinceStartup + 1800f;

            while (fire != null && !fire.Lit && FinalAscent.Active && PhotonNetwork.IsMasterClient
                   && Time.realtimeSinceStartup < until)
            {
                yield return new WaitForSeconds(2f);
                if (fire == null || !fire.gameObject.activeInHierarchy)
                {
                    pending = true;
                }
                else if (pending)
                {
                    pending = !EnsureFood(camp, "fire now on");
                }
                else if (!near && PlayerNear(fire.transform.position))
                {
                    near = true;
                    EnsureFood(camp, "player approaching");
                }
            }
        }

        /// <summary>
        /// Logging only: counts food-pool spawners under root, how many are active and how many
        /// already have spawn history, with a description of the food around the fire.
        /// </summary>
        internal static void ReportStock(GameObject root, bool after)
        {
            if (!PhotonNetwork.IsMasterClient || root == null)
                return;

            int total = 0;
            int active = 0;
            int used = 0;
            foreach (BerryBush bush in root.GetComponentsInChildren<BerryBush>(true))
            {
                if (bush.spawnPool != FoodPool)
                    continue;
                total++;
                active += bush.gameObject.activeInHierarchy ? 1 : 0;
                used += bush.TryGetComponent(out SpawnedItemTracker tracker) && tracker.HasSpawnHistory ? 1 : 0;
            }

            Campfire fire = root.GetComponentInChildren<Campfire>(true);
            Plugin.Log.LogInfo(string.Format("{0} Vanilla stocking '{1}' ({2}): active={3} ", Tag, root.name, after ? "after" : "before", root.activeInHierarchy)
                + string.Format("(off by '{0}'), food spawners {1}/{2} active, {3} used up; ", OffBy(root.transform), active, total, used)
                + "surroundings: " + (fire != null ? Describe(fire, Food()) : "-") + ".");
        }

        /// <summary>
        /// Visible means inside a vertical cylinder around the fire and not under terrain: an
        /// offset of (3, 1, 3) gives 18 &gt; 16 on the horizontal test and fails.
        /// </summary>
        private static bool Visible(Item item, Campfire fire)
        {
            Vector3 position = item.transform.position;
            Vector3 offset = position - fire.transform.position;
            return offset.y >= -Below && offset.y <= Above
                && offset.x * offset.x + offset.z * offset.z <= Side * Side
                && !Covered(position, fire.transform);
        }

        /// <summary>
        /// Casts from 1.2 above the item down 1.05 units, ending 0.15 above it; any terrain-mask
        /// collider in that span that is not part of the fire itself counts as covering.
        /// </summary>
        private static bool Covered(Vector3 at, Transform own)
        {
            foreach (RaycastHit hit in Physics.RaycastAll(at + Vector3.up * 1.2f, Vector3.down, 1.2f - Sunk,
                         HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider != null && !hit.collider.transform.IsChildOf(own))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Casts from 1.2 above down 2.4, covering 1.2 either side, and raises y to the highest hit
        /// plus 0.02 but never lowers it: spot y 10 with ground at 10.5 gives 10.52, ground at 9.5
        /// leaves 10.
        /// </summary>
        private static Vector3 OnFloor(Vector3 spot, Transform own)
        {
            float y = spot.y;
            foreach (RaycastHit hit in Physics.RaycastAll(spot + Vector3.up * 1.2f, Vector3.down, 2.4f,
                         HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider != null && !hit.collider.transform.IsChildOf(own) && hit.point.y + 0.02f > y)
                    y = hit.point.y + 0.02f;
            }
            return new Vector3(spot.x, y, spot.z);
        }

        /// <summary>
        /// Occupied when an item lies within 0.5 horizontally (0.25 squared) and less than Below
        /// vertically.
        /// </summary>
        private static bool Taken(Vector3 spot, List<Item> all)
        {
            foreach (Item item in all)
            {
                Vector3 offset = item.transform.position - spot;
                if (offset.x * offset.x + offset.z * offset.z < 0.25f && Mathf.Abs(offset.y) < Below)
                    return true;
            }
            return false;
        }

        private static void Track(BerryBush bush, Item item)
        {
            // Tracker failures are logged and swallowed, so the spawned item still counts as
            // added.
            try
            {
                if (bush.TryGetComponent(out SpawnedItemTracker tracker))
                    tracker.TrackSpawnedItems(new List<PhotonView> { item.photonView });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(Tag + "   Spawn counter at '" + bush.name + "' accepts nothing: " + e.Message);
            }
        }

        private static bool PlayerNear(Vector3 at)
        {
            foreach (Character character in PlayerHandler.GetAllPlayerCharacters())
            {
                if (character == null || character.data == null || character.data.dead)
                    continue;
                if ((character.Center - at).sqrMagnitude <= Near * Near)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the name of the nearest object, starting with t itself, whose own active flag is
        /// off, or "-" when there is none.
        /// </summary>
        private static string OffBy(Transform t)
        {
            for (Transform current = t; current != null; current = current.parent)
            {
                if (!current.gameObject.activeSelf)
                    return current.name;
            }
            return "-";
        }

        private static string Describe(Campfire fire, List<Item> all)
        {
            var parts = new List<string>();
            foreach (Item item in all)
            {
                Vector3 offset = item.transform.position - fire.transform.position;
                // 1600 is 40 squared, so items within 40 units are listed with distance, height
                // offset and a marker when not visible.
                if (offset.sqrMagnitude <= 1600f)
                    parts.Add(string.Format("{0}@{1:F1}/dy{2:F1}{3}", item.itemID, offset.magnitude, offset.y, Visible(item, fire) ? "" : " covered"));
            }
            return parts.Count != 0 ? string.Join(", ", parts) : "keins";
        }

        /// <summary>
        /// Only marshmallows and hot dogs in the ground state on active objects count; items in any
        /// other state are ignored.
        /// </summary>
        private static List<Item> Food()
        {
            var food = new List<Item>();
            foreach (Item item in Item.ALL_ITEMS)
            {
                if (item == null)
                    continue;
                if (item.itemID != Marshmallow && item.itemID != HotDog)
                    continue;
                if (item.itemState == ItemState.Ground && item.gameObject.activeInHierarchy)
                    food.Add(item);
            }
            return food;
        }

        private static void Trim(Campfire fire, string why, List<Item> all)
        {
            if (fire == null)
                return;

            Vector3 at = fire.transform.position;
            var near = new List<Item>();
            foreach (Item item in all)
            {
                if (item != null && (item.transform.position - at).sqrMagnitude <= Reach * Reach)
                    near.Add(item);
            }

            // Same per-player target as EnsureFood; near items are sorted by Rank, and every item
            // after the first wanted is destroyed unless it lacks a PhotonView.
            int wanted = Mathf.Max(1, PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.PlayerCount : 1);
            if (near.Count <= wanted)
                return;

            near.Sort((a, b) => Rank(a, fire).CompareTo(Rank(b, fire)));
            int removed = 0;
            for (int i = wanted; i < near.Count; i++)
            {
                PhotonView view = near[i].photonView;
                if (view == null)
                    continue;
                all.Remove(near[i]);
                PhotonNetwork.Destroy(view);
                removed++;
            }

            Plugin.Log.LogInfo(string.Format("{0} Campfire food at '{1}' {2}: {3} instead of {4} - {5} removed.", Tag, fire.name, why, near.Count, wanted, removed));
        }

        /// <summary>
        /// Squared distance plus 10000 when not visible; since Reach squared is 64, every visible
        /// item outranks every hidden one: visible at 7 units ranks 49, hidden at 1 unit ranks
        /// 10001.
        /// </summary>
        private static float Rank(Item item, Campfire fire)
        {
            return (item.transform.position - fire.transform.position).sqrMagnitude + (Visible(item, fire) ? 0f : 10000f);
        }
    }
}
