/*
 * Makes the heights CharacterStats records count from the spawn floor during a chain build. Zero
 * is the planned start height from FinalAscentChain until SetZero fixes a measured floor, and
 * BuildStarts drops that measurement. StatsY subtracts Zero and clamps at zero. A transpiler
 * inserts it right after the HipPos().y read in CharacterStats.Update, and a prefix applies it to
 * override heights passed to Record. Outside chain builds, heights stay absolute.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace TrueFinalAscent
{
    internal static class FinalAscentSpawnZero
    {
        private const string Tag = "[FinalAscent]";

        private static float _zero;
        private static bool _zeroSet;

        /// <summary>
        /// This is the run list the cached plan height belongs to.
        /// </summary>
        private static List<ChainBlock> _zeroPlanOf;
        private static float _zeroPlan;

        internal static float Zero
        {
            get
            {
                if (!FinalAscentBuilder.ChainBuild)
                {
                    return 0f;
                }
                if (_zeroSet)
                {
                    return _zero;
                }
                var run = FinalAscentChain.Run;
                // The comparison is by reference, so edits inside the same list do not trigger a
                // recompute.
                if (!ReferenceEquals(run, _zeroPlanOf))
                {
                    _zeroPlanOf = run;
                    try
                    {
                        _zeroPlan = run != null && run.Count > 0
                            ? FinalAscentChain.StartPlanY(run) : 0f;
                    }
                    catch (System.Exception ex)
                    {
                        // A failure is cached as 0 for this run list, so the warning appears once
                        // per list.
                        _zeroPlan = 0f;
                        Plugin.Log?.LogWarning(Tag + " Builder heights: no planned spawn floor (" + ex.Message + ") - absolute until the start spot.");
                    }
                }
                return _zeroPlan;
            }
        }

        internal static void SetZero(float y, string what)
        {
            // Cleared first so that was reports the planned value rather than a previous measured
            // floor.
            _zeroSet = false;
            var was = Zero;
            _zero = y;
            _zeroSet = true;
            Plugin.Log.LogInfo(Tag + $" Builder heights count from the spawn: {what} floor at absolute y " +
                $"{_zero.ToString("F2", Inv)} = 0 m (plan said {was.ToString("F2", Inv)}).");
        }

        internal static void BuildStarts()
        {
            _zeroSet = false;
        }

        internal static float StatsY(float y)
        {
            // For example, with Zero at 12.5, y = 40 gives 27.5 and y = 10 gives 0.
            return FinalAscentBuilder.ChainBuild ? UnityEngine.Mathf.Max(0f, y - Zero) : y;
        }

        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    }

    internal static class FinalAscentIl
    {
        internal static bool IsY(HarmonyLib.CodeInstruction ins)
        {
            if (ins.opcode == System.Reflection.Emit.OpCodes.Ldfld)
            {
                var f = ins.operand as System.Reflection.FieldInfo;
                if (f != null && f.DeclaringType == typeof(UnityEngine.Vector3) && f.Name == "y")
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool IsLdloc(HarmonyLib.CodeInstruction ins)
        {
            var op = ins.opcode;
            return op == System.Reflection.Emit.OpCodes.Ldloc_0
                || op == System.Reflection.Emit.OpCodes.Ldloc_1
                || op == System.Reflection.Emit.OpCodes.Ldloc_2
                || op == System.Reflection.Emit.OpCodes.Ldloc_3
                || op == System.Reflection.Emit.OpCodes.Ldloc_S
                || op == System.Reflection.Emit.OpCodes.Ldloc;
        }
    }

    [HarmonyPatch(typeof(CharacterStats), "Update")]
    internal static class FinalAscentSpawnZeroHeight
    {
        private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> code)
        {
            var list = new System.Collections.Generic.List<HarmonyLib.CodeInstruction>(code);
            var hits = 0;
            var at = -1;
            // The bound leaves room for list[i + 1], which each match inspects.
            for (var i = 0; i + 1 < list.Count; i++)
            {
                if (list[i].opcode == System.Reflection.Emit.OpCodes.Callvirt
                    || list[i].opcode == System.Reflection.Emit.OpCodes.Call)
                {
                    var m = list[i].operand as System.Reflection.MethodInfo;
                    if (m != null && m.Name == nameof(Character.HipPos) && FinalAscentIl.IsY(list[i + 1]))
                    {
                        hits++;
                        // The insertion point lies after the ldfld, so the inserted call takes the
                        // y float off the stack and pushes the shifted value.
                        at = i + 2;
                    }
                }
            }
            // With no match or several, the method is left unchanged rather than patched at an
            // uncertain spot.
            if (hits != 1)
            {
                Plugin.Log.LogWarning($"[FinalAscent] Builder heights: CharacterStats.Update (HipPos().y) has {hits} matching places " +
                    "(expected 1) - left as vanilla; recorded heights stay absolute.");
                return list;
            }
            list.Insert(at, new HarmonyLib.CodeInstruction(
                System.Reflection.Emit.OpCodes.Call,
                HarmonyLib.AccessTools.Method(typeof(FinalAscentSpawnZero), nameof(FinalAscentSpawnZero.StatsY))));
            return list;
        }
    }

    [HarmonyPatch(typeof(CharacterStats), "Record")]
    internal static class FinalAscentSpawnZeroRecord
    {
        private static void Prefix(bool useOverridePosition, ref float overrideHeight)
        {
            // Only an override height is shifted; when the flag is false, the argument is left as
            // passed.
            if (useOverridePosition)
            {
                overrideHeight = FinalAscentSpawnZero.StatsY(overrideHeight);
            }
        }
    }
}
