/*
 * Two helpers for conjured creatures. A postfix on Skelleton.SpawnSkelly caps how many skeletons
 * made for bots stay in the world while the final ascent or the blood or spore weather is in
 * force. FinalAscentSpot picks random points in a ring around a hub, either on the terrain below a
 * point or on any floor reachable in a straight line.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Keeps only the newest skeletons spawned for bots while an apostle is active.
    /// </summary>
    [HarmonyPatch(typeof(Skelleton), nameof(Skelleton.SpawnSkelly))]
    internal static class FinalAscentSkeletonCap
    {
        private const int Keep = 30;
        /// <summary>
        /// Static list, oldest first, shared by every capped skeleton spawn.
        /// </summary>
        private static readonly List<GameObject> Bones = new List<GameObject>();

        private const string SporeKey = "spores";

        private static void Postfix(Skelleton __instance, Character target)
        {
            if (!(FinalAscent.Active || FinalAscentWeatherApi.Owns("blood") || FinalAscentWeatherApi.Owns(SporeKey)) || __instance == null || target == null || !target.isBot) return;
            // Destroyed skeletons compare equal to null in Unity and are dropped first, so they do
            // not count toward the cap.
            Bones.RemoveAll(g => g == null);
            Bones.Add(__instance.gameObject);
            // Trims oldest first: with 30 kept, the 31st spawn destroys the one at index 0.
            while (Bones.Count > Keep)
            {
                UnityEngine.Object.Destroy(Bones[0]);
                Bones.RemoveAt(0);
            }
        }
    }

    /// <summary>Where a conjured mob appears: on the ground near the host.</summary>
    internal static class FinalAscentSpot
    {
        private const float FromAbove = 40f;
        private const float Clearance = 0.5f;
        private const float FloorBelow = 6f;

        internal static bool OnGround(Vector3 hub, float nearest, float furthest, int tries, out Vector3 where)
        {
            // A zero heading makes Toward draw angles from the whole circle.
            return Toward(hub, Vector3.zero, 180f, nearest, furthest, tries, out where);
        }

        internal static bool InRoom(Vector3 hub, float nearest, float furthest, int tries, out Vector3 where)
        {
            int mask = HelperFunctions.AllPhysicalExceptCharacter.value;
            for (int i = 0; i < tries; i++)
            {
                float angle = UnityEngine.Random.value * Mathf.PI * 2f;
                float dist = UnityEngine.Random.Range(nearest, furthest);
                var point = hub + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * dist;
                // A point is rejected if anything solid other than characters lies on the straight
                // line from the hub to it; a floor must then be found within 6 m below it.
                if (Physics.Linecast(hub, point, mask, QueryTriggerInteraction.Ignore)) continue;
                if (Physics.Raycast(point, Vector3.down, out var hit, FloorBelow, mask, QueryTriggerInteraction.Ignore))
                {
                    where = hit.point + Vector3.up * Clearance;
                    return true;
                }
            }
            where = hub;
            // When every try fails, the hub is returned together with false.
            return false;
        }

        /// <remarks>
        /// The cone around HEADING decides the range (0..180, 180 = all around);
        /// no heading falls back to all around.
        /// </remarks>
        internal static bool Toward(Vector3 hub, Vector3 heading, float arc, float nearest, float furthest, int tries, out Vector3 where)
        {
            var flat = new Vector3(heading.x, 0f, heading.z);
            // Headings whose flat length is 0.1 or less count as undirected.
            bool directed = flat.sqrMagnitude > 0.01f;
            if (directed) flat.Normalize();
            float aim = directed ? Mathf.Atan2(flat.z, flat.x) : 0f;
            // arc is clamped to 1..180 degrees and used as a half-angle on each side of aim, e.g.
            // 45 gives a 90 degree cone and 180 the full circle.
            float spread = Mathf.Clamp(arc, 1f, 180f) * Mathf.Deg2Rad;
            for (int i = 0; i < tries; i++)
            {
                float angle = directed ? aim + UnityEngine.Random.Range(-spread, spread) : UnityEngine.Random.value * Mathf.PI * 2f;
                float dist = UnityEngine.Random.Range(nearest, furthest);
                var point = hub + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * dist;
                // Casts down from 40 m above the point onto terrain; a miss leaves hit.transform
                // null and uses up that try.
                var hit = HelperFunctions.GetGroundPosRaycast(point + Vector3.up * FromAbove, HelperFunctions.LayerType.TerrainMap, 0f);
                if (hit.transform == null) continue;
                where = hit.point + Vector3.up * Clearance;
                return true;
            }
            where = hub;
            return false;
        }
    }
}
