/*
 * Harmony patches that let oxygen gear block incoming statuses and that tag where a status comes
 * from. A prefix on AddStatus asks FinalAscentOxygen.Shields whether to refuse a positive amount.
 * The other tagging patches raise the shared counters FinalAscentOxygen.OwnFault and FromAir
 * before chosen game methods run, and lower them in a finalizer, so the counters describe the
 * current call stack when AddStatus is reached. Two more patches rename items that carry a
 * FinalAscentOxygenTank and now and then slip the oxygen template into luggage spawns.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Peak.Afflictions;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>Refuses a positive status add that the oxygen gear shields the character from.</summary>
    [HarmonyPatch(typeof(CharacterAfflictions), "AddStatus")]
    [HarmonyPriority(Priority.First)]
    internal static class FinalAscentOxygenShield
    {
        /// <summary>
        /// Runs before every other AddStatus prefix. Zero or negative amounts always reach the game
        /// method; for a positive amount Shields decides, given the Character found on the same
        /// object.
        /// </summary>
        private static bool Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, float amount, ref bool __result)
        {
            if (amount <= 0f || !FinalAscentOxygen.Shields(__instance.GetComponent<Character>(), statusType))
            {
                return true;
            }
            // Reporting false and returning false skips the game's AddStatus entirely, so the
            // status is not raised.
            __result = false;
            return false;
        }
    }

    /// <summary>Marks every status that comes from a creature, an item or a surface as the player's own
    /// fault while the method that applies it runs, so the gear does not shield against it.</summary>
    [HarmonyPatch]
    internal static class FinalAscentOxygenOwnFault
    {
        /// <summary>
        /// AccessTools.Method yields null for a method it cannot find, so such entries are dropped
        /// and only the methods that were found are handed to Harmony.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            MethodBase[] candidates =
            {
                AccessTools.Method(typeof(Scorpion), "InflictAttack"),
                AccessTools.Method(typeof(Affliction_PoisonOverTime), "UpdateEffect"),
                AccessTools.Method(typeof(MushroomZombieBiteCollider), "OnTriggerEnter"),
                AccessTools.Method(typeof(Affliction_ZombieBite), "UpdateEffect"),
                AccessTools.Method(typeof(Action_ModifyStatus), "RunAction"),
                AccessTools.Method(typeof(Action_RandomMushroomEffect), "RunAction"),
                AccessTools.Method(typeof(CollisionModifier), "Collide"),
                AccessTools.Method(typeof(ClimbModifierSurface), "OnClimb"),
                AccessTools.Method(typeof(StatusTrigger), "OnTriggerEnter"),
                AccessTools.Method(typeof(Character), "RPCA_Stick"),
                AccessTools.Method(typeof(ThornOnMe), "OnPulledOut"),
                AccessTools.Method(typeof(Spider), "UpdateAttack"),
                AccessTools.Method(typeof(VenusFlyTrap), "UpdateAttack"),
                AccessTools.Method(typeof(SlipperyJellyfish), "Trigger"),
                AccessTools.Method(typeof(Bugfix), "LateUpdate")
            };
            foreach (MethodBase method in candidates)
            {
                if (method != null)
                {
                    yield return method;
                }
            }
        }

        /// <summary>
        /// A counter rather than a flag, so nested or repeated calls among these methods stack;
        /// each increment is matched by the finalizer.
        /// </summary>
        private static void Prefix()
        {
            FinalAscentOxygen.OwnFault++;
        }

        /// <summary>
        /// Finalizers run whether or not the original throws, which keeps OwnFault balanced;
        /// returning the exception unchanged lets it propagate as before.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            FinalAscentOxygen.OwnFault--;
            return __exception;
        }
    }

    /// <summary>A status field counts as air, unless it belongs to a bee swarm - then it is the player's own fault.</summary>
    [HarmonyPatch(typeof(Peak.StatusFieldBase), "Update")]
    internal static class FinalAscentOxygenFog
    {
        /// <summary>
        /// Caches, per field instance ID, whether the field sits under a BeeSwarm, so the parent
        /// search runs once per field; entries are never removed.
        /// </summary>
        private static readonly Dictionary<int, bool> Bees = new Dictionary<int, bool>();

        /// <summary>
        /// __state carries the bee decision to the finalizer so it lowers the same counter it
        /// raised. A null instance counts as air.
        /// </summary>
        private static void Prefix(Peak.StatusFieldBase __instance, out bool __state)
        {
            __state = false;
            if (__instance != null)
            {
                int id = __instance.GetInstanceID();
                if (!Bees.TryGetValue(id, out __state))
                {
                    __state = __instance.GetComponentInParent<BeeSwarm>() != null;
                    Bees[id] = __state;
                }
            }
            if (__state)
            {
                FinalAscentOxygen.OwnFault++;
                return;
            }
            FinalAscentOxygen.FromAir++;
        }

        private static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state)
            {
                FinalAscentOxygen.OwnFault--;
            }
            else
            {
                FinalAscentOxygen.FromAir--;
            }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Item), "GetName")]
    internal static class FinalAscentOxygenName
    {
        private static void Postfix(Item __instance, ref string __result)
        {
            if (__instance != null && __instance.GetComponent<FinalAscentOxygenTank>() != null)
            {
                __result = FinalAscentText.Get("item.oxygen").ToUpperInvariant();
            }
        }
    }

    /// <summary>Now and then swaps one item of an opened piece of luggage for an oxygen tank.</summary>
    [HarmonyPatch(typeof(Spawner), "GetObjectsToSpawn")]
    [HarmonyAfter(new[] { "com.github.ExampleModder.UnnamedProducts" })]
    internal static class FinalAscentOxygenLuggage
    {
        // Only plain luggage, not respawn chests, with a non-empty result gets a roll, and only
        // while the apocalypse is active, without a supply mark and with a spawn pool that shares
        // no bit with the mask. The roll is 3.5%: Random.value below 0.035 passes.
        private static void Postfix(Spawner __instance, ref List<GameObject> __result)
        {
            if (!(__instance is Luggage) || __instance is RespawnChest || __result == null || __result.Count == 0 ||
                !FinalAscentApocalypse.Active || __instance.GetComponent<FinalAscentSupplyMark>() != null ||
                ((int)__instance.spawnPool & 0x40018000) != 0 || UnityEngine.Random.value >= 0.035f)
            {
                return;
            }
            GameObject template = FinalAscentOxygen.Template;
            if (template == null)
            {
                return;
            }
            // The list is copied first so the list returned by the game or by earlier postfixes is
            // not changed in place; Range with int bounds excludes Count, so any slot from 0 to
            // Count - 1 can be replaced.
            __result = new List<GameObject>(__result);
            __result[UnityEngine.Random.Range(0, __result.Count)] = template;
        }
    }
}
