using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    // Items lying on the ground are fitted to the size recorded in their instance data.
    [HarmonyPatch(typeof(Item), nameof(Item.SetItemInstanceDataRPC))]
    internal static class FinalAscentMiniLying
    {
        private static void Postfix(Item __instance)
        {
            // Off: any size mark left on an item is reset to 1, and ground items are refitted.
            if (FinalAscentSize.Wanted == 0 && FinalAscentSize.Special == FinalAscentSize.Mode.None)
            {
                // Has reads the recorded size; an unmarked item is expected to read as 1, so only
                // items that still carry a size are rewritten.
                if (!Mathf.Approximately(FinalAscentSizeMark.Has(__instance.data), 1f))
                {
                    FinalAscentSizeMark.Set(__instance.data, 1f);
                    // Held or packed items are not refitted here; only a ground item's transform
                    // is fitted directly.
                    if (__instance.itemState == ItemState.Ground)
                    {
                        FinalAscentSizeMark.Fit(__instance, 1f);
                    }
                }

                return;
            }

            // While sizes are in use, a ground item is fitted only when its mark differs from 1,
            // and Seen is raised so the other patches start doing work.
            float size = FinalAscentSizeMark.Has(__instance.data);
            if (__instance.itemState == ItemState.Ground && !Mathf.Approximately(size, 1f))
            {
                FinalAscentSizeMark.Fit(__instance, size);
                FinalAscentSizeMark.Seen = true;
            }
        }
    }

    // Multiplies the scale the syncer applies by the item's own size, or by its backpack's
    // size while it is packed.
    [HarmonyPatch(typeof(ItemScaleSyncer), "ApplyScale")]
    internal static class FinalAscentMiniGrowing
    {
        /// <summary>
        /// When the syncer writes straight to mesh and collider, the prefix leaves the scale alone.
        /// </summary>
        private static readonly AccessTools.FieldRef<ItemScaleSyncer, bool> Direct =
            AccessTools.FieldRefAccess<ItemScaleSyncer, bool>("_applyDirectlyToMeshAndCollider");

        private static void Prefix(ItemScaleSyncer __instance, ref float scale)
        {
            Item item = __instance.item;
            // Returns before any lookup while nothing sized has been seen and no body is resized,
            // which is the common case.
            if (item == null || !FinalAscentSizeMark.Seen && !FinalAscentSizeBody.Any || Direct(__instance))
            {
                return;
            }

            // Example: a packed item in a 0.5 backpack with a game scale of 0.8 ends at 0.4.
            scale *= item.itemState == ItemState.Backpack && item.backpackReference.IsSome
                ? FinalAscentSizeMark.Sized(item.backpackReference.Value.Item2)
                : FinalAscentSizeMark.SizeOf(item);
        }
    }

    // Items shown inside a backpack are drawn at half the backpack's size. Keeps running for a
    // short while after sizes are no longer in use so everything settles back.
    [HarmonyPatch(typeof(BackpackVisuals), "Update")]
    internal static class FinalAscentPackedSize
    {
        private const float Settle = 2f;

        /// <summary>
        /// Starts far in the past so the settle window is already over at load.
        /// </summary>
        private static float _lastSized = -100f;

        private static void Postfix(BackpackVisuals __instance)
        {
            if (FinalAscentSizeMark.Seen || FinalAscentSizeBody.Any)
            {
                // Each frame with sizes in use pushes the settle window forward; after the last
                // such frame visuals are corrected for Settle more seconds, then skipped.
                _lastSized = Time.time;
            }
            else if (Time.time - _lastSized > Settle)
            {
                return;
            }

            foreach (Item it in __instance.spawnedVisualItems.Values)
            {
                // Visual items with their own scale syncer are left to the ApplyScale prefix, so
                // the two do not fight.
                if (it == null || it.itemState != ItemState.Backpack || !it.backpackReference.IsSome
                    || it.GetComponent<ItemScaleSyncer>() != null)
                {
                    continue;
                }

                float size = 0.5f * FinalAscentSizeMark.Sized(it.backpackReference.Value.Item2);
                // Only writes when off by more than 0.001, to avoid touching the transform every
                // frame.
                if (Mathf.Abs(it.transform.localScale.x - size) > 0.001f)
                {
                    it.transform.localScale = Vector3.one * size;
                }
            }
        }
    }

    // A packed item in a resized backpack is placed on its slot with its center of mass
    // offset scaled to the backpack's size.
    [HarmonyPatch(typeof(Item), nameof(Item.Update))]
    internal static class FinalAscentPackedPlace
    {
        private static void Postfix(Item __instance)
        {
            if (__instance.itemState != ItemState.Backpack
                || (!FinalAscentSizeMark.Seen && !FinalAscentSizeBody.Any) || !__instance.backpackReference.IsSome)
            {
                return;
            }

            Transform slot = __instance.backpackSlotTransform;
            if (slot == null)
            {
                return;
            }

            float size = FinalAscentSizeMark.Sized(__instance.backpackReference.Value.Item2);
            // At size 1 the game's own placement is kept.
            if (Mathf.Approximately(size, 1f))
            {
                return;
            }

            Quaternion slot_rot = slot.rotation;
            // Example: a 0.5 backpack gives a factor of 0.25, so a center of mass 0.4 from the
            // pivot is offset by 0.1.
            __instance.transform.SetPositionAndRotation(
                slot.position - slot_rot * __instance.centerOfMass * (0.5f * size), slot_rot);
        }
    }
}
