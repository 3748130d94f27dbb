using System;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    // Three things decide whether a held building item can be placed, and all
    // three are the held item's own reach as the source has it set:
    //  * maxPreviewDistance     - how close the aim has to come before there is
    //                             a preview
    //  * maxConstructDistance   - ...and inside which it can be built
    //  * CollisionValid         - the room around the preview must be free
    // The ray that aims runs from the eyes, so how far they sit behind the body
    // is added to the reach - see FinalAscentBallBody.

    /// <summary>Scales the preview and build distances of a held building item
    /// for the duration of its update.</summary>
    [HarmonyPatch(typeof(Constructable), nameof(Constructable.Update))]
    internal static class FinalAscentMiniConstructReach
    {
        /// <summary>
        /// Both distances are stored once per instance, so each frame scales from the same values
        /// and they do not compound.
        /// </summary>
        private static void Prefix(Constructable __instance)
        {
            // Only while held.
            if (__instance.item == null || __instance.item.itemState != ItemState.Held)
            {
                return;
            }

            float reach = FinalAscentSizeRange.Reach(__instance.holderCharacter);
            float back = FinalAscentBallBody.EyeBackOf(__instance.holderCharacter);
            if (Mathf.Approximately(reach, 1f) && back <= 0f)
            {
                return;
            }

            // The first call records the values; after that the stored pair is returned, so orig
            // is never an already scaled value.
            float[] orig = FinalAscentSizeKeep<Constructable>.Of(__instance, c => new[] {
                c.maxPreviewDistance, c.maxConstructDistance });

            __instance.maxPreviewDistance = orig[0] * reach + back;
            __instance.maxConstructDistance = orig[1] * reach + back;
        }

        /// <summary>
        /// The finalizer runs even when Update throws, so the distances are always put back before
        /// other code reads them.
        /// </summary>
        private static Exception Finalizer(Constructable __instance, Exception __exception)
        {
            if (FinalAscentSizeKeep<Constructable>.Known(__instance, out float[] orig))
            {
                __instance.maxPreviewDistance = orig[0];
                __instance.maxConstructDistance = orig[1];
            }
            return __exception;
        }
    }

    // Scale and position in one: the source places a freshly spawned preview at
    // the mark, so it is fitted to the size afterwards.
    [HarmonyPatch(typeof(Constructable), nameof(Constructable.CreateOrMovePreview))]
    internal static class FinalAscentMiniConstructPreview
    {
        private static void Postfix(Constructable __instance)
        {
            // The building that will be placed decides its own size too.
            float size = FinalAscentSizeRange.Of(__instance.holderCharacter);
            // A placeable can override the holder's size with its own, so the preview matches the
            // building that will actually be placed.
            if (__instance.constructedPrefab != null)
            {
                size = FinalAscentSizePlace.Sized(__instance.constructedPrefab.name, size);
            }

            if (!Mathf.Approximately(size, 1f)
                && __instance.currentPreview != null
                && __instance.previewPrefab != null)
            {
                FinalAscentSizePreview.Fit(
                    __instance.currentPreview.gameObject, __instance.previewPrefab.transform, size);
            }
        }
    }

    /// <summary>Decides whether the room around a shrunken preview is free: the
    /// avoidance spheres are checked again, with their radius scaled to the
    /// preview's size and triggers ignored. Previews at full size or larger are
    /// left to the source.</summary>
    [HarmonyPatch(typeof(ConstructablePreview), nameof(ConstructablePreview.CollisionValid))]
    internal static class FinalAscentMiniConstructRoom
    {
        private static bool Prefix(ConstructablePreview __instance, ref bool __result)
        {
            FinalAscentSizePreview fit = __instance.GetComponent<FinalAscentSizePreview>();
            // Only shrunken previews take this path; at full size or larger, the source's own
            // spheres decide.
            if (fit == null || fit.Size >= 1f || __instance.avoidanceSpheres == null)
            {
                return true;
            }

            foreach (ConstructablePreview.ConstructablePreviewAvoidanceSphere sphere in
                     __instance.avoidanceSpheres)
            {
                // Triggers are ignored, so a shrunken preview is not blocked by trigger volumes.
                // Each sphere's radius shrinks with the preview, and one hit anywhere makes the
                // spot invalid.
                if (Physics.CheckSphere(__instance.transform.TransformPoint(sphere.position),
                        sphere.radius * fit.Size, HelperFunctions.GetMask(sphere.layerType),
                        QueryTriggerInteraction.Ignore))
                {
                    __result = false;
                    return false;
                }
            }

            __result = true;
            return false;
        }
    }

    /// <summary>The throw force follows the square root of the thrower's reach
    /// for the duration of the drop.</summary>
    [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.DropItemRpc))]
    internal static class FinalAscentMiniThrow
    {
        private static void Prefix(CharacterItems __instance)
        {
            float reach = FinalAscentSizeRange.Reach(__instance.GetComponent<Character>());
            if (Mathf.Approximately(reach, 1f))
            {
                return;
            }

            float[] orig = FinalAscentSizeKeep<CharacterItems>.Of(__instance, c => new[] {
                c.minThrowForce, c.maxThrowForce });

            // Using a square root softens the effect: a reach of 0.25 halves the force, and a
            // reach of 4 doubles it.
            float force = Mathf.Sqrt(reach);
            __instance.minThrowForce = orig[0] * force;
            __instance.maxThrowForce = orig[1] * force;
        }

        /// <summary>
        /// Restoring in a finalizer keeps the scaled forces from lasting past the drop, even if the
        /// RPC throws.
        /// </summary>
        private static Exception Finalizer(CharacterItems __instance, Exception __exception)
        {
            if (FinalAscentSizeKeep<CharacterItems>.Known(__instance, out float[] orig))
            {
                __instance.minThrowForce = orig[0];
                __instance.maxThrowForce = orig[1];
            }
            return __exception;
        }
    }
}
