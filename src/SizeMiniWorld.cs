using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static class FinalAscentSizeWorld
    {
        // Bodies that have left 1x, whether from chosen mode or from their body factor.
        internal static bool Odd(Character who)
        {
            // Body factor only counts while some body is resized.
            return who != null && (!Mathf.Approximately(FinalAscentSize.Wants(who), 1f) ||
                                   FinalAscentSizeBody.Any && !Mathf.Approximately(FinalAscentSizeBody.FactorOf(who), 1f));
        }

        internal static bool Tiny(Character who)
        {
            if (who == null)
            {
                return false;
            }

            float mine = FinalAscentSize.Wants(who);
            // Approximately guards against a near 1 value counting as small.
            if (mine < 1f && !Mathf.Approximately(mine, 1f))
            {
                return true;
            }

            float body = FinalAscentSizeBody.Any ? FinalAscentSizeBody.FactorOf(who) : 1f;
            return body < 1f && !Mathf.Approximately(body, 1f);
        }

        // A resized body cannot open luggage; special modes leave it as the game has it.
        internal static bool Barred(Character who)
        {
            // Special modes keep the game's behaviour.
            return Odd(who) && FinalAscentSize.Special == FinalAscentSize.Mode.None;
        }

        // Whether one body is clearly smaller than another.
        internal static bool Smaller(Character who, Character than)
        {
            if (who == null || than == null || !FinalAscentSizeBody.Any)
            {
                return false;
            }

            // Needs a clear 0.05 gap, so bodies at almost the same factor can still help each
            // other.
            return FinalAscentSizeBody.FactorOf(who) < FinalAscentSizeBody.FactorOf(than) - 0.05f;
        }
    }

    // A small body does not break the bridge; the local character's touch is still stamped
    // while the bridge is not already breaking.
    [HarmonyPatch(typeof(BreakableBridge), nameof(BreakableBridge.OnBridgeCollision))]
    internal static class FinalAscentMiniBridge
    {
        private static readonly AccessTools.FieldRef<BreakableBridge, bool> Breaking =
            AccessTools.FieldRefAccess<BreakableBridge, bool>("isBreaking");

        private static bool Prefix(BreakableBridge __instance, Character character)
        {
            if (!FinalAscentSizeWorld.Tiny(character))
            {
                return true;
            }

            // Only the local character stamps its touch, and not while breaking, so a small body
            // still registers without starting a break.
            if (character == Character.localCharacter && !Breaking(__instance))
            {
                __instance.localTouchStamp = Time.time;
            }

            // Skipping the original means a small body never triggers the bridge collision logic.
            return false;
        }
    }

    // Luggage and respawn chests are neither offered to nor opened by a resized body.
    [HarmonyPatch]
    internal static class FinalAscentMiniLuggagePrompt
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Luggage), nameof(Luggage.IsInteractible));
            yield return AccessTools.Method(typeof(RespawnChest), nameof(RespawnChest.IsInteractible));
        }

        private static void Postfix(Character interactor, ref bool __result)
        {
            if (__result && FinalAscentSizeWorld.Barred(interactor))
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch]
    internal static class FinalAscentMiniLuggageOpen
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Luggage), "Interact_CastFinished");
            yield return AccessTools.Method(typeof(LuggageCursed), "Interact_CastFinished");
            yield return AccessTools.Method(typeof(RespawnChest), "Interact_CastFinished");
        }

        private static bool Prefix(Character interactor)
        {
            return !FinalAscentSizeWorld.Barred(interactor);
        }
    }

    // A smaller body cannot help a bigger one up.
    [HarmonyPatch(typeof(CharacterGrabbing), nameof(CharacterGrabbing.TargetCanBeHelped),
        typeof(Character), typeof(Character))]
    internal static class FinalAscentMiniNoHand
    {
        private static void Postfix(Character target, Character helper, ref bool __result)
        {
            if (__result && FinalAscentSizeWorld.Smaller(helper, target))
            {
                __result = false;
            }
        }
    }

    // A smaller body is not offered carrying a bigger one, unless the other can be eaten or
    // is already carried by this body.
    [HarmonyPatch(typeof(CharacterInteractible), nameof(CharacterInteractible.IsPrimaryInteractible))]
    internal static class FinalAscentMiniNoCarryPrompt
    {
        private static void Postfix(CharacterInteractible __instance, Character interactor, ref bool __result)
        {
            Character carried = __instance.character;
            if (__result && carried != null && FinalAscentSizeWorld.Smaller(interactor, carried) &&
                !carried.refs.customization.isCannibalizable && carried.data.carrier != interactor)
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(CharacterCarrying), nameof(CharacterCarrying.StartCarry))]
    internal static class FinalAscentMiniNoCarry
    {
        private static bool Prefix(CharacterCarrying __instance, Character target)
        {
            // Returning false stops the carry from starting even if the prompt was bypassed.
            return !FinalAscentSizeWorld.Smaller(__instance.GetComponent<Character>(), target);
        }
    }

    // Shared by the climbing transpilers.
    internal static class FinalAscentSizeIL
    {
        private const string Tag = "[FinalAscent]";

        internal static bool Loads(List<CodeInstruction> list, int i, float value)
        {
            return i >= 0 && i < list.Count && list[i].opcode == OpCodes.Ldc_R4 &&
                   list[i].operand is float f && Mathf.Abs(f - value) < 1e-5f;
        }

        internal static bool Stores(CodeInstruction one)
        {
            OpCode c = one.opcode;
            return c == OpCodes.Stloc_0 || c == OpCodes.Stloc_1 || c == OpCodes.Stloc_2 ||
                   c == OpCodes.Stloc_3 || c == OpCodes.Stloc_S || c == OpCodes.Stloc;
        }

        // After every matching instruction, loads the given argument and calls the fix method
        // on the value. A miscount leaves the method untouched rather than guessing.
        internal static List<CodeInstruction> After(IEnumerable<CodeInstruction> code,
            System.Func<List<CodeInstruction>, int, bool> match, int expected,
            OpCode arg, System.Type owner, string method, string what)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(code);
            MethodInfo fix = AccessTools.Method(owner, method);
            List<int> at = new List<int>();
            for (int i = 0; i < list.Count; i++)
            {
                if (match(list, i))
                {
                    at.Add(i);
                }
            }

            // A count other than expected means the game's IL changed; the method keeps its full
            // size behaviour.
            if (at.Count != expected || fix == null)
            {
                Plugin.Log.LogWarning($"{Tag} Mini: {what} - found {at.Count}x instead of {expected}x, stays at full size.");
                return list;
            }

            // Inserting from the last match backward keeps earlier indices valid.
            for (int k = at.Count - 1; k >= 0; k--)
            {
                list.Insert(at[k] + 1, new CodeInstruction(OpCodes.Call, fix));
                // Inserted before the call at the same index, so the argument load ends up first,
                // ahead of the call.
                list.Insert(at[k] + 1, new CodeInstruction(arg));
            }

            return list;
        }
    }

    // The hang offset on a climbing handle is scaled down for a body smaller than the handle;
    // full size and bigger bodies keep the game's offset.
    [HarmonyPatch(typeof(CharacterClimbing), nameof(CharacterClimbing.HandleClimbHandle))]
    internal static class FinalAscentMiniHandleHang
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            // Matches the vector built from the constants -0.7 and -0.3; exactly one such site is
            // expected.
            return FinalAscentSizeIL.After(code, (l, i) => l[i].opcode == OpCodes.Newobj &&
                    FinalAscentSizeIL.Loads(l, i - 2, -0.7f) && FinalAscentSizeIL.Loads(l, i - 1, -0.3f),
                1, OpCodes.Ldarg_0, typeof(FinalAscentMiniHandleHang), nameof(Hang), "hang point on the spike");
        }

        internal static Vector3 Hang(Vector3 offset, CharacterClimbing climbing)
        {
            Character me = climbing.GetComponent<Character>();
            float size = FinalAscentSizeRange.Of(me);
            // Full size bodies and moments with no handle keep the game's offset.
            if (Mathf.Approximately(size, 1f) || me.data.currentClimbHandle == null)
            {
                return offset;
            }

            float at = Mathf.Max(me.data.currentClimbHandle.transform.lossyScale.x, 0.01f);
            // Example: body 0.5 on a handle of scale 1 halves the offset; a body bigger than the
            // handle keeps it.
            return offset * Mathf.Min(1f, size / at);
        }
    }

    // The 1.5m body target below a climbing handle is scaled by the body's size.
    [HarmonyPatch(typeof(CharacterClimbing), nameof(CharacterClimbing.HandlePos))]
    internal static class FinalAscentMiniHandleDrop
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            // Exactly one load of 1.5 is expected in the method.
            return FinalAscentSizeIL.After(code, (l, i) => FinalAscentSizeIL.Loads(l, i, 1.5f),
                1, OpCodes.Ldarg_0, typeof(FinalAscentMiniHandleDrop), nameof(Drop), "body target under the spike");
        }

        internal static float Drop(float meters, CharacterClimbing climbing)
        {
            return meters * FinalAscentSizeRange.Of(climbing.GetComponent<Character>());
        }
    }
}
