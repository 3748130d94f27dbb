using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    // The climbing spike has its own reach. It is checked in two places:
    //  * can the piton be hooked in at all?
    //  * is its preview shown in the range?
    // The distances are read from the spike and multiplied by the holder's reach,
    // plus how far the eyes sit behind the body, for both the grounded and the
    // climbing constants. The preview shape is then fitted to the size.

    internal static class FinalAscentMiniPiton
    {
        /// <summary>
        /// Each reference reads a private field of the game's CharacterItems by name; a renamed
        /// field fails when the class is first used, not at the call site.
        /// </summary>
        internal static readonly AccessTools.FieldRef<CharacterItems, Character> Who =
            AccessTools.FieldRefAccess<CharacterItems, Character>("character");

        internal static readonly AccessTools.FieldRef<CharacterItems, ClimbingSpikeComponent> Spike =
            AccessTools.FieldRefAccess<CharacterItems, ClimbingSpikeComponent>("currentClimbingSpikeComponent");

        internal static readonly AccessTools.FieldRef<CharacterItems, GameObject> Preview =
            AccessTools.FieldRefAccess<CharacterItems, GameObject>("currentClimbingSpikePreview");

        // The last hit of the spike ray.
        internal static readonly AccessTools.FieldRef<CharacterItems, RaycastHit> Hit =
            AccessTools.FieldRefAccess<CharacterItems, RaycastHit>("climbingSpikeHit");
    }

    [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.RaycastClimbingSpikeStart))]
    internal static class FinalAscentMiniPitonReach
    {
        private static bool Prefix(CharacterItems __instance, ref bool __result)
        {
            Character who = FinalAscentMiniPiton.Who(__instance);
            float size = FinalAscentSizeRange.Reach(who);
            float back = FinalAscentBallBody.EyeBackOf(who);
            ClimbingSpikeComponent spike = FinalAscentMiniPiton.Spike(__instance);

            // With normal reach and no eye offset the source runs unchanged, and it also runs when
            // the spike or camera is missing, since the replacement needs both.
            if (Mathf.Approximately(size, 1f) && back <= 0f
                || spike == null || MainCamera.instance == null)
            {
                return true;
            }

            // The distance read follows the climbing state, so switching between wall and ground
            // changes the reach at once. For example, 2 times a reach of 0.5 plus 0.3 back gives
            // 1.3.
            float near = (who.data.isClimbingAnything
                ? spike.climbingSpikeStartDistance
                : spike.climbingSpikeStartDistanceGrounded) * size + back;

            Transform cam = MainCamera.instance.transform;
            // Only the terrain map mask is hit, as in the check this replaces, and the hit is
            // written back because later placement reads it from that field.
            __result = Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, near,
                HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap));
            FinalAscentMiniPiton.Hit(__instance) = hit;
            // Returning false skips the source check so that its unscaled distance does not decide
            // the result.
            return false;
        }
    }

    [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.WithinClimbingSpikePreviewRange))]
    internal static class FinalAscentMiniPitonHold
    {
        private static bool Prefix(CharacterItems __instance, ref bool __result)
        {
            Character who = FinalAscentMiniPiton.Who(__instance);
            float size = FinalAscentSizeRange.Reach(who);
            float back = FinalAscentBallBody.EyeBackOf(who);
            ClimbingSpikeComponent spike = FinalAscentMiniPiton.Spike(__instance);
            GameObject preview = FinalAscentMiniPiton.Preview(__instance);

            if (Mathf.Approximately(size, 1f) && back <= 0f
                || spike == null || preview == null || MainCamera.instance == null)
            {
                return true;
            }

            // The preview stays shown while the camera is within this scaled distance of it; past
            // that, the source hides it.
            float stay = (who.data.isClimbingAnything
                ? spike.climbingSpikePreviewDisableDistance
                : spike.climbingSpikePreviewDisableDistanceGrounded) * size + back;

            __result = Vector3.Distance(
                MainCamera.instance.transform.position, preview.transform.position) <= stay;
            return false;
        }
    }

    // The preview shape itself: once it is created, it is fitted to the holder's size.
    [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.InstantiateClimbingSpikePreview))]
    internal static class FinalAscentMiniPitonPreview
    {
        private static void Postfix(CharacterItems __instance)
        {
            // The shape follows the plain size and not the reach, so a character with normal size
            // but an eye offset gets an unchanged preview.
            float size = FinalAscentSizeRange.Of(FinalAscentMiniPiton.Who(__instance));
            ClimbingSpikeComponent spike = FinalAscentMiniPiton.Spike(__instance);

            if (!Mathf.Approximately(size, 1f)
                && spike != null
                && spike.climbingSpikePreviewPrefab != null)
            {
                FinalAscentSizePreview.Fit(
                    FinalAscentMiniPiton.Preview(__instance),
                    spike.climbingSpikePreviewPrefab.transform, size);
            }
        }
    }
}
