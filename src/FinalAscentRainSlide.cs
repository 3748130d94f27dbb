using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// <c>CharacterClimbing.GetRequestedPostition</c> slips the cat down by 0.5 u/s whenever the hand
    /// and foot are out of reach - the wet rock of PEAK. That -0.5 is the one number our thunderstorm
    /// can answer for if it is left where vanilla wrote it, so it becomes <see cref="FinalAscentWindStorm.SlideFor"/>.
    /// </summary>
    [HarmonyPatch(typeof(CharacterClimbing), nameof(CharacterClimbing.GetRequestedPostition))]
    internal static class FinalAscentRainSlide
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(code);
            System.Reflection.MethodInfo rule = AccessTools.Method(
                typeof(FinalAscentWindStorm), nameof(FinalAscentWindStorm.SlideFor));

            int slide = -1;
            int found = 0;
            for (int i = 0; i < list.Count; i++)
            {
                // The literal is matched by exact float equality, which holds because the constant
                // is loaded verbatim from the IL.
                if (list[i].opcode == System.Reflection.Emit.OpCodes.Ldc_R4 && list[i].operand is float f && f == -0.5f)
                {
                    slide = i;
                    found++;
                }
            }

            // Zero or several matches mean the method's shape is not the one expected, so nothing
            // is rewritten rather than guessing which constant is the slide.
            if (found != 1 || rule == null)
            {
                Plugin.Log.LogWarning($"[FinalAscent] Rain: -0.5 in GetRequestedPostition {found}x instead of once - "
                    + "wet rock slips like vanilla on every level.");
                return list;
            }

            // Replace the -0.5f with SlideFor(this).
            list[slide].opcode = System.Reflection.Emit.OpCodes.Ldarg_0;
            // Ldarg_0 loads the CharacterClimbing instance, and the inserted call consumes it and
            // leaves a float where -0.5 stood, so the stack height is unchanged.
            list[slide].operand = null;
            list.Insert(slide + 1, new CodeInstruction(System.Reflection.Emit.OpCodes.Call, rule));
            return list;
        }
    }
}
