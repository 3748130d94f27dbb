/*
 * Lowers resting map items onto the ground under them. Settle walks every ground-state Item that
 * has a parent and a kinematic Rigidbody, skipping names from the hanging list. Gap measures the
 * distance from the item's lowest collider to the first non-item surface below, and Settle moves
 * the item down when that gap lies between 0.03 and 2. Physics is then synced once and a count per
 * item type is logged.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    /// Set kinematic map items down onto the surface below them, then SyncTransforms.
    internal static class FinalAscentPropItems
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Largest gap that is closed; items floating higher than 2 units stay put.
        /// </summary>
        private const float Reach = 2f;

        // Anything below this already rests on its surface; leave it.
        private const float Least = 0.03f;

        internal static void Settle()
        {
            int examined = 0, moved = 0;
            float biggest = 0f;
            Dictionary<string, int> who = new();

            foreach (Item item in Object.FindObjectsByType<Item>(FindObjectsSortMode.None))
            {
                if (item == null || item.transform.parent == null || item.itemState != ItemState.Ground) continue;
                Rigidbody body = item.GetComponent<Rigidbody>();
                if (body == null || !body.isKinematic || IsHanging(item.name)) continue;
                examined++;

                float gap = Gap(item);
                if (gap < Least || gap > Reach) continue;

                item.transform.position += Vector3.down * gap;
                // The kinematic body gets the new position too, so physics matches the transform.
                body.position = item.transform.position;
                moved++;
                biggest = Mathf.Max(biggest, gap);
                // Clones of one prefab are tallied under the same name.
                string type = item.name.Replace("(Clone)", "").Trim();
                who.TryGetValue(type, out int had);
                who[type] = had + 1;
            }

            Physics.SyncTransforms();
            List<string> tally = new();
            foreach (KeyValuePair<string, int> row in who) tally.Add(row.Value + "x " + row.Key);
            Plugin.Log.LogInfo($"{Tag} Map items set down: {moved} of {examined} (largest gap {biggest:0.00} m)" + (tally.Count > 0 ? ": " + string.Join(", ", tally) : "."));
        }

        // Items that hang from or grow out of a surface stay where they are.
        private static readonly string[] Hanging = { "Beehive", "ShelfShroom", "MagicBean", "HealingPuffShroom", "WarpFungus" };

        private static bool IsHanging(string name)
        {
            for (int i = 0; i < Hanging.Length; i++)
                if (name.IndexOf(Hanging[i], System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// Raycasts downward with Item colliders skipped, so an item never settles onto another item.
        private static float Gap(Item item)
        {
            float bottom = float.MaxValue;
            foreach (Collider part in item.GetComponentsInChildren<Collider>())
                if (part.enabled && !part.isTrigger) bottom = Mathf.Min(bottom, part.bounds.min.y);
            // -1 means no enabled solid collider; Settle treats it as below Least and skips the
            // item.
            if (bottom == float.MaxValue) return -1f;

            Vector3 p = item.transform.position;
            // The ray starts 0.1 above the item's lowest point, so a surface already touching it
            // is still hit.
            RaycastHit[] hits = Physics.RaycastAll(new Vector3(p.x, bottom + 0.1f, p.z), Vector3.down, Reach + 0.2f, HelperFunctions.AllPhysicalExceptCharacter, QueryTriggerInteraction.Ignore);
            float surface = float.MaxValue;
            foreach (RaycastHit hit in hits) if (!Item.TryGetItemFromCollider(hit.collider, out _)) surface = Mathf.Min(surface, hit.distance);
            // Example: lowest point at y 5 and surface at 4.5; the ray starts at 5.1, hits at
            // distance 0.6, and the gap is 0.5.
            return surface == float.MaxValue ? -1f : surface - 0.1f;
        }
    }
}
