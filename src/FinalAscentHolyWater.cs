using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    // EvaluateGroundChecks reads the height of one ground sample's point; that read goes through
    // Floor(): left as it was outside a chained Final Ascent run, negative infinity inside it.
    [HarmonyPatch(typeof(CharacterMovement), nameof(CharacterMovement.EvaluateGroundChecks))]
    internal static class FinalAscentGroundFloor
    {
        internal static float Floor(float height)
        {
            // Outside a chained run the read is left as it was.
            if (!FinalAscent.Active || !FinalAscentChain.Active) return height;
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
            // The three instructions read the height as before; a call to Floor follows them.
            list.Insert(at + 3, new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                AccessTools.Method(typeof(FinalAscentGroundFloor), nameof(Floor))));
            return list;
        }

        /// <summary>
        /// If the field is missing, Point is null and the match count above stays zero.
        /// </summary>
        private static readonly System.Reflection.FieldInfo Point =
            AccessTools.Field(typeof(CharacterMovement.PlayerGroundSample), "point");
    }
}
