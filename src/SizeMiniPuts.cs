using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    // Marks a placed object with the size it was laid at.
    internal sealed class FinalAscentSizeThing : MonoBehaviour
    {
        internal float Size = 1f;
    }

    // The size of a placed object travels as an extra string at the end of its
    // instantiation data, so every client can scale it the same way.
    [HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.NetworkInstantiate), typeof(InstantiateParameters),
        typeof(bool), typeof(bool))]
    internal static class FinalAscentSizePlace
    {
        /// <summary>
        /// Read back by Marked; both sides depend on this exact prefix.
        /// </summary>
        internal const string Marker = "TFA.Size:";
        /// <summary>
        /// Cannons below this size are raised to it, so no cannon is laid smaller.
        /// </summary>
        internal const float CannonLeast = 0.5f;

        private static readonly string[] Placeable =
        {
            "RopeDynamic", "RopeAnchor", "ChainShootable", "MagicBeanVine",
            "ClimbingSpikeHammered", "Flag_Planted_Checkpoint", "PortableStovetop_Placed",
            "ScoutCannon_Placed", "ShelfShroomSpawn", "BounceShroomSpawn", "CloudFungusPlaced",
        };

        private static readonly string[] Never =
        {
            "Helicopter", "Breakable",
        };

        /// <summary>
        /// -1 means no source; above 0 an object spawning another sets it. Zero counts as neither,
        /// so only the unsized 1 is used.
        /// </summary>
        internal static float Source = -1f;

        // A cannon is never laid smaller than CannonLeast.
        internal static float Sized(string prefab, float size)
        {
            // Example: a 0.25 body places a cannon at 0.5; a 2x body places it at 2.
            return size < CannonLeast && prefab != null && prefab.IndexOf("ScoutCannon", StringComparison.OrdinalIgnoreCase) >= 0
                ? CannonLeast
                : size;
        }

        // With a source set, its size is used for anything not excluded; otherwise placeable
        // prefabs take the local character's wanted size.
        private static void Prefix(ref InstantiateParameters parameters, bool instantiateEvent)
        {
            // Only the sending side adds the mark; the event path on receivers must not append a
            // second one.
            if (instantiateEvent)
            {
                return;
            }

            // With a source, excluded prefabs stay at 1; without one, only placeable prefabs take
            // the local wanted size.
            float size = Source > 0f ? Excluded(parameters.prefabName) ? 1f : Source
                : Source < 0f && Placed(parameters.prefabName)
                    ? Sized(parameters.prefabName, FinalAscentSize.Wants(Character.localCharacter))
                    : 1f;
            // Nothing is appended at size 1, so unsized spawns carry the game's data unchanged.
            if (Mathf.Approximately(size, 1f))
            {
                return;
            }

            object[] prev = parameters.data;
            int n = prev != null ? prev.Length : 0;
            object[] data = new object[n + 1];
            if (n > 0)
            {
                Array.Copy(prev, data, n);
            }

            // Invariant culture keeps the decimal point readable on every client; example: 0.5
            // travels as "TFA.Size:0.5".
            data[n] = Marker + size.ToString("0.###", CultureInfo.InvariantCulture);
            parameters.data = data;
        }

        private static bool Excluded(string prefab)
        {
            // A null or empty prefab name counts as excluded, so Placed never indexes into null.
            if (string.IsNullOrEmpty(prefab))
            {
                return true;
            }

            foreach (string f in Never)
            {
                if (prefab.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        internal static bool IsPlaceable(string name)
        {
            return Placed(name);
        }

        private static bool Placed(string prefab)
        {
            if (Excluded(prefab))
            {
                return false;
            }

            foreach (string f in Placeable)
            {
                // Matching is by substring and ignores case, so prefab variants with suffixes also
                // count.
                if (prefab.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        // Reads the size mark from the last instantiation argument; anything else reads as 1.
        internal static float Marked(PhotonView view)
        {
            object[] args = view != null ? (object[])view.InstantiationData : null;
            string mark = args != null && args.Length > 0 ? args[args.Length - 1] as string : null;
            // Sizes at or below 0.01, or unparsable text, read as 1, so a bad mark can never
            // collapse an object.
            return mark != null && mark.StartsWith(Marker, StringComparison.Ordinal) &&
                   float.TryParse(mark.Substring(Marker.Length), NumberStyles.Float,
                       CultureInfo.InvariantCulture, out float size) && size > 0.01f
                ? size
                : 1f;
        }
    }

    [HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.RegisterPhotonView))]
    internal static class FinalAscentSizePlaceShrink
    {
        private static void Postfix(PhotonView netView)
        {
            // Registration can run more than once per object, so the root is only sized once.
            float size = netView != null && netView.isRuntimeInstantiated ? FinalAscentSizePlace.Marked(netView) : 1f;
            // Only runtime instantiated views carry instantiation data; scene objects read as 1.
            if (Mathf.Approximately(size, 1f))
            {
                return;
            }

            Transform root = netView.transform.root;
            // The marker component is the guard against sizing the same root twice.
            if (root.GetComponent<FinalAscentSizeThing>() != null)
            {
                return;
            }

            // With sizes off locally, only placeable roots are still sized, so other marked
            // objects stay at 1.
            if (!FinalAscentSizePlace.IsPlaceable(root.name) && FinalAscentSize.Wanted == 0 && FinalAscentSize.Special == FinalAscentSize.Mode.None)
            {
                return;
            }

            FinalAscentSizeThing thing = root.gameObject.AddComponent<FinalAscentSizeThing>();
            thing.Size = size;
            FinalAscentSizeMark.Seen = true;

            // A chain scales every child except its mesh.
            if (root.name.IndexOf("ChainShootable", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                foreach (Transform part in root)
                {
                    if (part.name.IndexOf("Mesh", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        // Scaling the children instead of the root keeps the mesh at its own
                        // scale; return skips root scaling, puffs and line widths.
                        part.localScale *= size;
                    }
                }

                return;
            }

            root.localScale *= size;
            // False is passed on first application; the Puffs helper is not otherwise known here.
            FinalAscentSizePuffs.On(root).Apply(size, false);

            // World-space lines do not follow the transform scale, so their width is scaled here.
            foreach (LineRenderer line in root.GetComponentsInChildren<LineRenderer>(true))
            {
                if (line.useWorldSpace)
                {
                    line.widthMultiplier *= size;
                }
            }
        }
    }

    // Objects spawned by another object (a growing bean, a breaking shroom or breakable, a
    // cooked replacement) are laid at the size of the item that spawns them.
    [HarmonyPatch]
    internal static class FinalAscentMiniSource
    {
        /// <summary>
        /// The cooking behaviour keeps its item in a private field, read here by name.
        /// </summary>
        private static readonly AccessTools.FieldRef<AdditionalCookingBehavior, global::ItemCooking> CookingOf =
            AccessTools.FieldRefAccess<AdditionalCookingBehavior, global::ItemCooking>("itemCooking");

        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(MagicBean), "Update");
            yield return AccessTools.Method(typeof(ShelfShroom), "Break");
            yield return AccessTools.Method(typeof(CloudFungus), "Break");
            yield return AccessTools.Method(typeof(Breakable), "Break");
            yield return AccessTools.Method(typeof(CookingBehavior_ReplaceItem), "TriggerBehaviour");
        }

        private static void Prefix(object __instance)
        {
            Item it = null;
            if (__instance is ItemComponent comp)
            {
                it = comp.item;
            }
            else if (__instance is AdditionalCookingBehavior std)
            {
                global::ItemCooking cook = CookingOf(std);
                it = cook != null ? cook.item : null;
            }
            else if (__instance is Component unity)
            {
                it = unity.GetComponent<Item>();
            }

            // SizeOf on a null item is expected to give 1, which then yields unsized spawns.
            FinalAscentSizePlace.Source = FinalAscentSizeMark.SizeOf(it);
        }

        // Every exit resets the source, also when the original throws.
        private static Exception Finalizer(Exception __exception)
        {
            FinalAscentSizePlace.Source = -1f;
            return __exception;
        }
    }

    // A vine built under a sized object keeps its texture tiling and its collider thickness
    // at that object's size.
    [HarmonyPatch(typeof(JungleVine), "ForceBuildVine")]
    internal static class FinalAscentMiniChain
    {
        private static void Postfix(JungleVine __instance, Vector3 from, Vector3 to)
        {
            FinalAscentSizeThing thing = __instance.GetComponentInParent<FinalAscentSizeThing>();
            if (thing == null)
            {
                return;
            }

            // A mesh length of 0.01 or less counts as one segment, avoiding a divide by near zero.
            float length = __instance.meshLength > 0.01f ? Vector3.Distance(from, to) / __instance.meshLength : 1f;
            float unscaled = length / thing.Size;
            Renderer renderer = __instance.GetComponentInChildren<Renderer>();
            if (renderer != null)
            {
                // Example: 0.3 segments at size 0.5 is 0.6 unscaled, so tiling stays 1; at size 2
                // it is 0.15 and tiling is 0.3.
                renderer.material.SetFloat("_LengthScale", unscaled < 0.5f ? unscaled * 2f : 1f);
            }

            foreach (CapsuleCollider capsule in __instance.GetComponentsInChildren<CapsuleCollider>(true))
            {
                // Colliders are widened each build, so repeated builds on the same vine multiply
                // the radius again.
                capsule.radius *= thing.Size;
            }
        }
    }

    // Using a placed object (rope, vine, handle, stove, cannon) is only allowed at its size.
    internal static class FinalAscentSizeUse
    {
        // The size recorded on the object or one of its parents, or 1.
        internal static float Sized(Component thing)
        {
            return thing != null && thing.GetComponentInParent<FinalAscentSizeThing>() is { } own ? own.Size : 1f;
        }

        // Whether a piece is fit for one person's grip: it is at their size, or at full size,
        // or it is larger than full size and they are at full size.
        internal static bool Allowed(Component thing, Character who)
        {
            if (FinalAscentSize.Special != FinalAscentSize.Mode.None)
            {
                return true;
            }

            float size = Sized(thing);
            float body = FinalAscentSizeBody.FactorOf(who);
            // Example: a 0.5 body may use a 0.5 or 1 piece; a 1 body may also use a 2 piece but
            // not a 0.5 one.
            return FinalAscentSizeMark.Same(size, 1f) || FinalAscentSizeMark.Same(size, body) ||
                   (FinalAscentSizeMark.Same(body, 1f) && size > 1f);
        }

        internal static bool Refused(Component thing, Character who)
        {
            // Only the local character is checked; a null thing or character is never refused.
            return thing != null && who != null && who.IsLocal && !Allowed(thing, who);
        }

        internal static bool Refused(Component thing)
        {
            // Used where no character is passed; it checks the local character.
            return thing != null && !Allowed(thing, Character.localCharacter);
        }
    }

    [HarmonyPatch(typeof(RopeSegment), nameof(RopeSegment.IsInteractible))]
    internal static class FinalAscentMiniRopePrompt
    {
        private static void Postfix(RopeSegment __instance, Character interactor, ref bool __result)
        {
            __result = __result && !FinalAscentSizeUse.Refused(__instance, interactor);
        }
    }

    [HarmonyPatch(typeof(RopeSegment), nameof(RopeSegment.Interact))]
    internal static class FinalAscentMiniRopeGrab
    {
        private static bool Prefix(RopeSegment __instance, Character interactor)
        {
            return !FinalAscentSizeUse.Refused(__instance, interactor);
        }
    }

    [HarmonyPatch(typeof(JungleVine), nameof(JungleVine.IsInteractible))]
    internal static class FinalAscentMiniVinePrompt
    {
        private static void Postfix(JungleVine __instance, Character interactor, ref bool __result)
        {
            __result = __result && !FinalAscentSizeUse.Refused(__instance, interactor);
        }
    }

    [HarmonyPatch(typeof(JungleVine), nameof(JungleVine.Interact))]
    internal static class FinalAscentMiniVineGrab
    {
        private static bool Prefix(JungleVine __instance, Character interactor)
        {
            return !FinalAscentSizeUse.Refused(__instance, interactor);
        }
    }

    [HarmonyPatch(typeof(ClimbHandle), nameof(ClimbHandle.IsInteractible))]
    internal static class FinalAscentMiniHandlePrompt
    {
        private static void Postfix(ClimbHandle __instance, Character interactor, ref bool __result)
        {
            __result = __result && !FinalAscentSizeUse.Refused(__instance, interactor);
        }
    }

    [HarmonyPatch(typeof(ClimbHandle), nameof(ClimbHandle.Interact))]
    internal static class FinalAscentMiniHandleGrab
    {
        private static bool Prefix(ClimbHandle __instance, Character interactor)
        {
            return !FinalAscentSizeUse.Refused(__instance, interactor);
        }
    }

    [HarmonyPatch(typeof(Campfire), nameof(Campfire.IsInteractible))]
    internal static class FinalAscentMiniStovePrompt
    {
        private static void Postfix(Campfire __instance, Character interactor, ref bool __result)
        {
            __result = __result && !FinalAscentSizeUse.Refused(__instance, interactor);
        }
    }

    [HarmonyPatch(typeof(Campfire), nameof(Campfire.Interact))]
    internal static class FinalAscentMiniStoveUse
    {
        private static bool Prefix(Campfire __instance, Character interactor)
        {
            return !FinalAscentSizeUse.Refused(__instance, interactor);
        }
    }

    // The fuse is the one way a cannon fires.
    [HarmonyPatch(typeof(ScoutCannonFuse), nameof(ScoutCannonFuse.IsInteractible))]
    internal static class FinalAscentMiniCannonPrompt
    {
        private static void Postfix(ScoutCannonFuse __instance, Character interactor, ref bool __result)
        {
            __result = __result && !FinalAscentSizeUse.Refused(__instance, interactor);
        }
    }

    [HarmonyPatch(typeof(ScoutCannonFuse), nameof(ScoutCannonFuse.Interact))]
    internal static class FinalAscentMiniCannonLight
    {
        private static bool Prefix(ScoutCannonFuse __instance, Character interactor)
        {
            return !FinalAscentSizeUse.Refused(__instance, interactor);
        }
    }

    // A sized surface can only be stood on by a body it allows.
    [HarmonyPatch(typeof(CollisionModifier), nameof(CollisionModifier.CanStand))]
    internal static class FinalAscentMiniStand
    {
        private static void Postfix(CollisionModifier __instance, Character character, ref bool __result)
        {
            // Nothing sized has been seen this session: the common case, read every frame,
            // so it returns before any search.
            if (!FinalAscentSizeMark.Seen)
            {
                return;
            }

            if (__result && character != null && !FinalAscentSizeUse.Allowed(__instance, character))
            {
                __result = false;
            }
        }
    }
}
