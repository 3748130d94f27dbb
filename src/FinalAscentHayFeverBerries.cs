/*
 * Grows extra berries on bushes near living Scouts while the hay-fever hazard runs, on the master
 * client only. FinalAscentHayFever.Update calls Tick every frame. Tick acts every few seconds,
 * rescans the bushes now and then, and gives each Scout a chance to grow one. Grow picks the
 * nearest bush in range with a free spot, spawns the item for the room, pins it kinematic and
 * shows a puff through FinalAscentHayFever.Bloom. Reset clears the counts and the bush marks when
 * the hazard starts.
 */
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;

namespace TrueFinalAscent
{
    // Pollen Season: now and then a berry grows on a free spot of a bush near a Scout. Caps at three per Scout and one per
    // bush. The master client picks the bush and its free spot, and the berry comes from the host's room instantiate, which
    // every client creates.
    internal static class FinalAscentHayFeverBerries
    {
        private const string Tag = "[FinalAscent]";
        private const int PerScout = 3;
        // Search radius around the Scout in meters.
        private const float Range = 15f;
        /// <summary>
        /// Seconds between ticks; on each tick, each Scout under the cap grows a berry with
        /// probability Chance.
        /// </summary>
        private const float Every = 4f;
        private const float Chance = 0.4f;
        /// <summary>
        /// Seconds before the bush list is searched again.
        /// </summary>
        private const float Rescan = 15f;
        /// <summary>
        /// Berries grown so far, keyed by the owner's actor number.
        /// </summary>
        private static readonly Dictionary<int, int> Grown = new Dictionary<int, int>();
        /// <summary>
        /// Instance IDs of bushes that already grew one during this activation.
        /// </summary>
        private static readonly HashSet<int> Used = new HashSet<int>();
        private static BerryBush[] _bushes;
        private static float _scanAt;
        private static float _tickAt;
        /// <summary>
        /// Shared overlap buffer; only the first 16 hits at a spot are looked at.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[16];

        internal static void Reset()
        {
            Grown.Clear();
            Used.Clear();
            _bushes = null;
            // The first tick waits two seconds after a start, and the null list forces a fresh
            // scan then.
            _tickAt = Time.time + 2f;
        }

        internal static void Tick(float now)
        {
            if (now < _tickAt || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
            {
                return;
            }
            _tickAt = now + Every;
            if (_bushes == null || now >= _scanAt)
            {
                _bushes = Object.FindObjectsByType<BerryBush>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
                _scanAt = now + Rescan;
            }
            if (_bushes.Length == 0)
            {
                return;
            }
            foreach (Character character in Character.AllCharacters)
            {
                if (character == null || character.data == null || character.isBot || character.data.dead ||
                    character.data.isScoutmaster)
                {
                    continue;
                }
                int id = character.refs != null && character.refs.view != null ? character.refs.view.OwnerActorNr : 0;
                Grown.TryGetValue(id, out int done);
                // Each eligible Scout grows on about 40% of ticks, provided a bush is free.
                if (done >= PerScout || Random.value > Chance)
                {
                    continue;
                }
                if (Grow(character))
                {
                    // Only a berry that actually grew counts toward the cap.
                    Grown[id] = done + 1;
                }
            }
        }

        private static bool Grow(Character who)
        {
            float limit = Range / CharacterStats.unitsToMeters;
            // Distances are compared squared. Starting at the square of the range admits only
            // bushes within 15 m, and the nearest one with a free spot wins.
            float bestDist = limit * limit;
            BerryBush bush = null;
            Transform spot = null;
            Vector3 at = who.Center;
            foreach (BerryBush candidate in _bushes)
            {
                if (candidate == null || !candidate.isActiveAndEnabled || Used.Contains(candidate.GetInstanceID()))
                {
                    continue;
                }
                float dist = (candidate.transform.position - at).sqrMagnitude;
                // Spots are looked up only for bushes nearer than the best so far.
                if (dist >= bestDist)
                {
                    continue;
                }
                Transform free = FreeSpot(candidate);
                if (free == null)
                {
                    continue;
                }
                bestDist = dist;
                bush = candidate;
                spot = free;
            }
            if (bush == null)
            {
                return false;
            }
            // The bush is marked before spawning, so a failed or thrown spawn still uses it up for
            // this activation.
            Used.Add(bush.GetInstanceID());
            try
            {
                GameObject prefab = bush.spawnMode != Spawner.SpawnMode.Single
                    ? LootData.GetRandomItem(bush.spawnPool, false)
                    : bush.spawnedObjectPrefab;
                if (prefab == null)
                {
                    return false;
                }
                GameObject thrown = PhotonNetwork.InstantiateItemRoom(prefab.name, spot.position, Quaternion.identity);
                Item item = thrown != null ? thrown.GetComponent<Item>() : null;
                if (item == null)
                {
                    return false;
                }
                if (bush.spawnUpTowardsTarget != null)
                {
                    thrown.transform.up = (bush.spawnUpTowardsTarget.position - thrown.transform.position).normalized;
                    thrown.transform.Rotate(Vector3.up, Random.Range(0f, 360f));
                }
                if (bush.spawnTransformIsSpawnerTransform)
                {
                    thrown.transform.rotation = spot.rotation;
                    thrown.transform.Rotate(Vector3.up, Random.Range(0f, 360f));
                }
                // Holds the berry kinematic at its spawn pose.
                item.SetKinematicNetworked(true, thrown.transform.position, thrown.transform.rotation);
                FinalAscentHayFever.Bloom(spot.position);
                Plugin.Log.LogInfo($"{Tag} Pollen Season: {prefab.name} grew near {who.characterName}.");
                return true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"{Tag} Pollen Season: berry did not grow ({ex.Message}).");
                return false;
            }
        }

        private static Transform FreeSpot(BerryBush bush)
        {
            List<Transform> spots = bush.spawnSpots;
            if (spots == null || spots.Count == 0)
            {
                return null;
            }
            // Starting at a random index and wrapping around tries each spot once.
            int start = Random.Range(0, spots.Count);
            for (int k = 0; k < spots.Count; k++)
            {
                Transform spot = spots[(start + k) % spots.Count];
                if (spot != null && !Taken(spot.position))
                {
                    return spot;
                }
            }
            return null;
        }

        // What stands in the way is an item already: other fruit and props both carry one, a bush's own collider never does.
        private static bool Taken(Vector3 at)
        {
            // All layers and triggers are included, and the 0.2 radius decides what counts as
            // occupying a spot.
            int hits = Physics.OverlapSphereNonAlloc(at, 0.2f, Hits, ~0, QueryTriggerInteraction.Collide);
            for (int k = 0; k < hits; k++)
            {
                if (Hits[k] != null && Hits[k].GetComponentInParent<Item>() != null)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
