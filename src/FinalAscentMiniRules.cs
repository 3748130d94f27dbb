using System.Reflection;
using HarmonyLib;
using UnityEngine;


namespace TrueFinalAscent
{
    internal static class FinalAscentMiniRules
    {
        // The title's tag (Plugin): opens every line the mod logs, so a player knows which mod said it.
        private const string Tag = "[FinalAscent]";

        // Closes the backpack wheel if it is open.
        internal static void CloseWheel()
        {
            GUIManager gui = GUIManager.instance;
            if (gui != null && gui.backpackWheel != null && gui.backpackWheel.gameObject.activeSelf) gui.CloseBackpackWheel();
        }

        private static readonly MethodInfo Die =
            AccessTools.Method(typeof(Character), "DieInstantly");

        internal static void Kill(Character who, string why)
        {
            // Only the local player is killed here. If DieInstantly is not found, nothing happens.
            if (who == null || !who.IsLocal || who.data == null || who.data.dead || Die == null) return;
            Plugin.Log.LogInfo($"{Tag} Mini: {why} - dead instantly.");
            Die.Invoke(who, null);
        }

        // A thorny plant: anything tagged Thorn, a sticky cactus, a cactus ball or a sticky fake item.
        internal static bool Plant(CollisionModifier m)
        {
            return m != null && (m.CompareTag("Thorn")
                || m.GetComponent<StickyCactus>() != null
                || m.GetComponentInParent<CactusBall>() != null
                || m.GetComponentInParent<FakeItemSticky>() != null);
        }

        // An explosion kills the local mini if any of its AOEs reaches it. Where some of the AOEs carry a status, only those count.
        internal static void Blast(GameObject prefab, Vector3 at, Quaternion turn)
        {
            Character local = Character.localCharacter;
            if (prefab == null || !FinalAscentSize.Mini(local) || local.data.dead) return;

            AOE[] aoes = prefab.GetComponentsInChildren<AOE>(true);
            bool any = false;
            // This first pass finds whether any AOE carries a status, which decides which AOEs the
            // second pass counts.
            foreach (AOE a in aoes) any |= a != null && Mathf.Abs(a.statusAmount) > 0f;

            foreach (AOE a in aoes)
            {
                if (a == null || a.range <= 0f || (any && Mathf.Abs(a.statusAmount) <= 0f)) continue;

                // The AOE's position, with the prefab's own turn and scale put back on it.
                Vector3 local3 = prefab.transform.InverseTransformPoint(a.transform.position);
                // The position is rebuilt for where the blast is spawned, rather than where the
                // prefab itself sits.
                Vector3 world = at + turn * Vector3.Scale(local3, prefab.transform.lossyScale);

                float dist = Vector3.Distance(world, local.Center);
                if (dist > a.range) continue;
                // This is the falloff. For example, range 10, distance 5 and power 2 give 0.25,
                // which must reach minFactor to count.
                if ((a.ignoreFactor ? 1f : Mathf.Pow(1f - dist / a.range, a.factorPow)) < a.minFactor) continue;

                // Cover between the blast and the player shields them.
                if (a.requireLineOfSigh && HelperFunctions.LineCheck(world, local.Center,
                    HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore).transform != null) continue;
                Kill(local, "Dynamit");
                return;
            }
        }
    }

    // A scorpion's sting kills a mini outright.
    [HarmonyPatch(typeof(Scorpion), "InflictAttack")]
    internal static class FinalAscentMiniScorpion
    {
        private static bool Prefix(Character character)
        {
            if (character == null || !character.IsLocal || !FinalAscentSize.Mini(character) || character.data.dead) return true;
            FinalAscentMiniRules.Kill(character, "Skorpionstich");
            // Skipping the original means the mini never takes the ordinary sting.
            return false;
        }
    }

    // A dynamite going off.
    [HarmonyPatch(typeof(Dynamite), "RPC_Explode")]
    internal static class FinalAscentMiniDynamite
    {
        private static void Prefix(Dynamite __instance)
        {
            FinalAscentMiniRules.Blast(__instance.explosionPrefab, __instance.transform.position, __instance.transform.rotation);
        }
    }

    // A dynamite exploding from being cooked.
    [HarmonyPatch(typeof(ItemCooking), "CookingExplodeImpl")]
    internal static class FinalAscentMiniCookedDynamite
    {
        private static void Prefix(ItemCooking __instance)
        {
            if (__instance.GetComponent<Dynamite>() != null)
            {
                FinalAscentMiniRules.Blast(__instance.explosionPrefab, __instance.transform.position, __instance.transform.rotation);
            }
        }
    }

    // A fake item cannot be taken by a local player who is barred from it.
    [HarmonyPatch(typeof(FakeItem), "Interact")]
    internal static class FinalAscentMiniFakePickup
    {
        /// <summary>
        /// Only a local interactor can be barred; everyone else goes through to the original.
        /// </summary>
        private static bool Prefix(Character interactor) => interactor == null || !interactor.IsLocal || !FinalAscentSizeWorld.Barred(interactor);
    }

    // ...and does not offer the interaction prompt to them either.
    [HarmonyPatch(typeof(FakeItem), "IsInteractible")]
    internal static class FinalAscentMiniFakePrompt
    {
        private static void Postfix(Character interactor, ref bool __result)
        {
            if (__result && interactor != null && interactor.IsLocal && FinalAscentSizeWorld.Barred(interactor)) __result = false;
        }
    }

    // A mini takes no light thorns.
    [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.AddThorn), new[] { typeof(int), typeof(ushort), typeof(bool) })]
    internal static class FinalAscentMiniThorns
    {
        private static bool Prefix(CharacterAfflictions __instance, int type)
        {
            // Only light thorns are blocked for a mini; other thorn types still apply.
            return type != (int)CharacterAfflictions.THORNTYPE.lightThorn || !FinalAscentSize.Mini(__instance.character);
        }
    }

    // Touching things: a mini is not affected by thorny plants; otherwise the size rules decide.
    [HarmonyPatch(typeof(CollisionModifier), nameof(CollisionModifier.Collide))]
    internal static class FinalAscentMiniPlants
    {
        private static bool Prefix(CollisionModifier __instance, Character character)
        {
            // A mini skips the size rules entirely: plants are ignored and everything else
            // collides normally.
            if (FinalAscentSize.Mini(character)) return !FinalAscentMiniRules.Plant(__instance);

            // Until a size mark has been seen, every collision runs as normal.
            if (!FinalAscentSizeMark.Seen) return true;

            return !FinalAscentSizeUse.Refused(__instance, character)
                && !FinalAscentSizeMark.Odd(__instance.GetComponentInParent<Item>());
        }
    }
}
