using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentBounceShrooms
    {
        /// <summary>
        /// Master only: a bounce shroom sprouts right under a standing character, on the ground
        /// found straight below its centre, unless the spot is crowded. True when one was planted
        /// (broadcast, or planted here when the broadcast did not go out).
        /// </summary>
        internal static bool UnderFoot(Character who)
        {
            if (who == null || !PhotonNetwork.IsMasterClient || !Look()) return false;
            List<GameObject> seeds = Seeds();
            if (seeds.Count == 0) return false;
            byte kind = (byte)Random.Range(0, seeds.Count);
            GameObject seed = seeds[kind];
            if (seed == null) return false;
            // The ray starts half a metre over the centre and reaches 4 m down (guess).
            if (!Floor(who.Center + Vector3.up * 0.5f, 4f, out RaycastHit hit)) return false;
            Vector3 spot = hit.point;
            if (Crowded(spot)) return false;
            float yaw = Random.Range(0f, 360f);
            float size = Size(seed.name);
            int id = FinalAscentShroomKingdom.NewId();
            int stage = FinalAscentShroomReaper.StageKey();
            if (!FinalAscentShroomReaper.Broadcast("RPC_FinalAscentShroom", new object[] { spot.x, spot.y, spot.z, kind, yaw, size, id, stage }))
            {
                Plant(spot, kind, yaw, size, id, stage);
            }
            return true;
        }

        /// <summary>
        /// Floor with a choice: anyMap lets every map-layer collider count as ground (not only
        /// the ones Rock accepts), so a caller can see what it would stand on, props included.
        /// Water still ends the search.
        /// </summary>
        internal static bool Floor(Vector3 from, float length, out RaycastHit hit, bool anyMap)
        {
            if (!anyMap) return Floor(from, length, out hit);
            int mask = HelperFunctions.terrainMapMask.value | WaterMask;
            for (int hop = 0; hop < 5 && length > 0f; hop++)
            {
                if (!Physics.Raycast(from, Vector3.down, out hit, length, mask, QueryTriggerInteraction.Ignore)) return false;
                if (Wet(hit.collider)) return false;
                int layer = 1 << hit.collider.gameObject.layer;
                if (0 != ((HelperFunctions.terrainMask.value | HelperFunctions.MapMask.value) & layer)) return true;
                float pass = hit.distance + 0.05f;
                from += Vector3.down * pass;
                length -= pass;
            }
            hit = default(RaycastHit);
            return false;
        }

        /// <summary>Whether a point lies within keep of any campfire.</summary>
        internal static bool ByFire(Vector3 at, float keep)
        {
            List<Campfire> fires = Fires();
            if (fires == null) return false;
            foreach (Campfire fire in fires)
            {
                if (fire != null && (fire.transform.position - at).sqrMagnitude < keep * keep) return true;
            }
            return false;
        }
    }
}
