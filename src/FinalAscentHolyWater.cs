using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// When a Cure-All explodes while cooking, the local player within eight metres is cursed
    /// at once. Five seconds later any petrification is cleared and the curse wears off by a
    /// twentieth each second.
    /// </summary>
    [HarmonyPatch]
    internal static class HolyWaterCureAllPatch
    {
        private const string DonorItemNameFragment = "Cure-All";
        private const float SplashRadius = 8f;

        // A whole curse at once, then a slow decay.
        private const float CurseInstant = 1f;
        private const float CurseDecayPerTick = 0.05f;
        // The wait before the recovery starts.
        private const float RecoveryDelay = 5f;

        private static System.Reflection.MethodBase TargetMethod()
        {
            // The first name is tried first and the RPC name is the fallback, so the patch still
            // finds its target if only one of them exists.
            return AccessTools.Method(typeof(ItemCooking), "CookingExplodeImpl") ??
                   AccessTools.Method(typeof(ItemCooking), "RPC_CookingExplode");
        }

        private static bool Prepare()
        {
            // Returning false from Prepare makes Harmony skip this patch entirely rather than fail
            // on a null target.
            if (TargetMethod() != null) return true;
            Plugin.Log.LogWarning("[FinalAscent] Cure-All splash: neither CookingExplodeImpl nor RPC_CookingExplode found - the game reworked the cooking logic again. Only vanilla's plain explosion remains.");
            return false;
        }

        private static void Prefix(ItemCooking __instance)
        {
            if (Plugin.CureAllBurstOn != null && !Plugin.CureAllBurstOn.Value) return;
            if (FinalAscentDailyRun.Ranked) return;
            if (__instance == null || __instance.item == null) return;
            // The match ignores case and only needs the fragment somewhere in the name, so clone
            // suffixes still match.
            if (__instance.item.name.IndexOf(DonorItemNameFragment, System.StringComparison.OrdinalIgnoreCase) < 0) return;

            Character local = Character.localCharacter;
            // An unconscious player is never cursed.
            if (local == null || !local.data.fullyConscious) return;
            // Only a local player close to the explosion.
            if (Vector3.Distance(local.Center, __instance.transform.position) > SplashRadius) return;

            FinalAscentBadges.Earn("underworldmedicine");

            // The coroutine runs on the character, so it stops if that object is destroyed.
            local.StartCoroutine(SplashRoutine(local));
        }

        private static IEnumerator SplashRoutine(Character local)
        {
            CharacterAfflictions afflictions = local.refs.afflictions;
            afflictions.AddStatus(
                CharacterAfflictions.STATUSTYPE.Curse, CurseInstant,
                false, true, true, false, false);

            yield return new WaitForSeconds(RecoveryDelay);
            // Petrification goes first, then the curse decays for at most forty seconds.
            if (local.data.petrifyAmount > 0) local.data.SetPetrify(0);
            // Forty ticks of 0.05 can remove up to 2.0 curse, more than the full 1.0 added; the
            // loop also ends early once the curse is gone.
            for (int i = 0;
                 i < 40
                 && afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Curse) > 0f;
                 i++)
            {
                afflictions.SubtractStatus(
                    CharacterAfflictions.STATUSTYPE.Curse, CurseDecayPerTick,
                    false, false);
                yield return new WaitForSeconds(1f);
            }
        }
    }
    // EvaluateGroundChecks reads the height of one ground sample's point; that read becomes
    // Floor(): 0 outside a chained Final Ascent run, negative infinity inside it.
    [HarmonyPatch(typeof(CharacterMovement), nameof(CharacterMovement.EvaluateGroundChecks))]
    internal static class FinalAscentGroundFloor
    {
        internal static float Floor()
        {
            // Outside a chained run the read is replaced by 0 rather than left as it was.
            if (!FinalAscent.Active || !FinalAscentChain.Active) return 0f;
            // Negative infinity replaces the sample's height inside a chained run.
            return float.NegativeInfinity;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var list = new List<CodeInstruction>(code);
            int hits = 0;
            int at = -1;
            // The pattern is a local load, a load of the point field, then a read of y: three
            // instructions, so the scan stops two short of the end.
            for (int i = 0; i + 2 < list.Count; i++)
            {
                if (FinalAscentIl.IsLdloc(list[i])
                    && list[i + 1].opcode == System.Reflection.Emit.OpCodes.Ldfld
                    && Equals(list[i + 1].operand, Point)
                    && FinalAscentIl.IsY(list[i + 2]))
                {
                    hits++;
                    at = i;
                }
            }
            // Only a single unambiguous match is patched; none or several leave the method as
            // vanilla.
            if (hits != 1 || Point == null)
            {
                Plugin.Log.LogWarning("[FinalAscent] Ground floor: EvaluateGroundChecks has " + hits +
                    " matching places (expected 1) - left as vanilla; ground below y 0 stays weak.");
                return list;
            }
            // The three instructions become one call and two nops.
            list[at].opcode = System.Reflection.Emit.OpCodes.Call;
            list[at].operand = AccessTools.Method(typeof(FinalAscentGroundFloor), nameof(Floor));
            list[at + 1].opcode = System.Reflection.Emit.OpCodes.Nop;
            list[at + 1].operand = null;
            list[at + 2].opcode = System.Reflection.Emit.OpCodes.Nop;
            list[at + 2].operand = null;
            return list;
        }

        /// <summary>
        /// If the field is missing, Point is null and the match count above stays zero.
        /// </summary>
        private static readonly System.Reflection.FieldInfo Point =
            AccessTools.Field(typeof(CharacterMovement.PlayerGroundSample), "point");
    }
    // The pickable-item safety net. Item.Update sends a loose item above y 4000 back, but
    // 4000 is below the top of a chained run. So that one literal is swapped for our own
    // ceiling; if Item.Update holds it other than exactly once, nothing is touched.
    [HarmonyPatch(typeof(Item), "Update")]
    internal static class FinalAscentItemCeiling
    {
        private const string Tag = "[FinalAscent]";
        private const float Vanilla = 4000f;
        private const float Headroom = 500f;
        private const float VanillaPeakTop = 1300f;

        private static int _frame = -1;
        private static float _top = Vanilla;

        private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction>
            Transpiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> code)
        {
            var list = new System.Collections.Generic.List<HarmonyLib.CodeInstruction>(code);
            Swap(list, Vanilla, nameof(Top));
            return list;
        }

        private static void Swap(System.Collections.Generic.List<HarmonyLib.CodeInstruction> list,
                                 float limit, string getter)
        {
            int found = 0;
            foreach (var ins in list)
                if (Is(ins, limit)) found++;
            if (found != 1)
            {
                Plugin.Log.LogWarning(Tag + " Item ceiling: Item.Update holds " + found +
                    " y " + limit.ToString("0") + " limits (expected 1) - left untouched.");
                return;
            }
            foreach (var ins in list)
            {
                if (Is(ins, limit))
                {
                    ins.opcode = System.Reflection.Emit.OpCodes.Call;
                    ins.operand = AccessTools.Method(typeof(FinalAscentItemCeiling), getter);
                }
            }
        }

        private static bool Is(HarmonyLib.CodeInstruction i, float limit)
        {
            // The comparison with the float literal is exact, so only a literal of exactly 4000 is
            // swapped.
            return i.opcode == System.Reflection.Emit.OpCodes.Ldc_R4 && i.operand is float f && f == limit;
        }

        // Never below the vanilla 4000; otherwise 500 above the highest point.
        private static float CeilingFor(float top)
        {
            return Mathf.Max(Vanilla, top + Headroom);
        }

        // The vanilla 4000 outside a chained build; inside it, worked out once per frame.
        private static float Top()
        {
            if (!FinalAscentBuilder.ChainBuild) return Vanilla;
            int frame = Time.frameCount;
            // The chain top is computed at most once per frame, however many items call Update.
            if (frame != _frame) { _frame = frame; _top = CeilingFor(ChainTop()); }
            return _top;
        }

        // The highest point of the chain: the peak's offset plus the vanilla peak top, or
        // any instance's exit if that lies higher.
        private static float ChainTop()
        {
            // The peak offset plus 1300 is the starting value; any instance exit above it raises
            // the top.
            float top = FinalAscentChain.PeakOffset.y + VanillaPeakTop;
            var instances = FinalAscentChain.Instances;
            for (int i = 0; i < instances.Count; i++)
                top = Mathf.Max(top, instances[i].Exit.y);
            return top;
        }
    }
}
