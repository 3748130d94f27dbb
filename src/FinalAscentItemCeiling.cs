using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    // Item.Update respawns any item above y = 4000 or below y = -2000. This patch replaces both
    // literals with getters. While the chain build is active, the limits follow the chain: the
    // ceiling sits 500 m above its highest point and the floor 2000 m below its lowest. Neither
    // limit is ever tighter than vanilla. Without the chain build, the getters return vanilla's
    // values.
    [HarmonyPatch(typeof(Item), "Update")]
    internal static class FinalAscentItemCeiling
    {
        private const string Tag = "[FinalAscent]";
        private const float Vanilla = 4000f;
        private const float VanillaFloor = -2000f;
        private const float Footroom = 2000f;
        private const float Headroom = 500f;
        private const float VanillaPeakTop = 1300f;

        /// <summary>
        /// The initial values equal vanilla's. _frame = -1 forces a recompute on the first call
        /// during the chain build.
        /// </summary>
        private static float _bottom = -2000f;
        private static int _frame = -1;
        private static float _top = 4000f;

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(code);
            // The two swaps are independent, so one can be applied while the other is refused.
            Swap(list, Vanilla, nameof(Top));
            Swap(list, VanillaFloor, nameof(Bottom));
            return list;
        }

        // Exactly one literal per limit must be found. Any other count leaves the method
        // untouched and logs a warning.
        private static void Swap(List<CodeInstruction> list, float limit, string getter)
        {
            int found = 0;
            foreach (CodeInstruction instruction in list)
            {
                if (Is(instruction, limit))
                {
                    found++;
                }
            }

            if (found != 1)
            {
                Plugin.Log.LogWarning(
                    string.Format("{0} Item ceiling: Item.Update holds {1} y {2:0} limits (expected 1) - left untouched.", Tag, found, limit));
                return;
            }

            foreach (CodeInstruction instruction in list)
            {
                if (Is(instruction, limit))
                {
                    // ldc.r4 pushes one float, and a call to a static float method with no
                    // arguments also pushes one float, so the stack shape is unchanged.
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(FinalAscentItemCeiling), getter);
                }
            }
        }

        // A float literal equal to the limit.
        private static bool Is(CodeInstruction one, float limit)
        {
            return one.opcode == System.Reflection.Emit.OpCodes.Ldc_R4 && one.operand is float value && value == limit;
        }

        private static float CeilingFor(float top)
        {
            // Example: a chain top of 9000 gives a ceiling of 9500. A top of 3000 gives 3500,
            // which is raised to 4000.
            return Mathf.Max(Vanilla, top + Headroom);
        }

        // Ceiling: above it the game respawns an item. Both limits are recomputed once per frame.
        private static float Top()
        {
            if (!FinalAscentBuilder.ChainBuild)
            {
                return Vanilla;
            }

            int frame = Time.frameCount;
            // Item.Update runs for every item, so the chain scan runs once per frame rather than
            // once per item.
            if (frame != _frame)
            {
                _frame = frame;
                _top = CeilingFor(ChainTop());
                // Example: a lowest point of 500 gives -1500, which stays at -2000. A lowest point
                // of -3000 gives -5000.
                _bottom = Mathf.Min(VanillaFloor, ChainBottom() - Footroom);
            }

            return _top;
        }

        // Floor: below it the game respawns an item.
        private static float Bottom()
        {
            if (!FinalAscentBuilder.ChainBuild)
            {
                return VanillaFloor;
            }

            // This refreshes the per-frame cache, since Bottom may be the first getter called in a
            // frame.
            Top();
            return _bottom;
        }

        // The lowest point of the peak and of every chain instance.
        private static float ChainBottom()
        {
            float y = FinalAscentChain.PeakOffset.y;
            List<ChainInstance> instances = FinalAscentChain.Instances;
            for (int i = 0; i < instances.Count; i++)
            {
                y = Mathf.Min(y, Mathf.Min(instances[i].Offset.y, Mathf.Min(instances[i].Exit.y, instances[i].Top.y)));
            }

            return y;
        }

        // The highest point of the peak and of every chain instance.
        private static float ChainTop()
        {
            // The peak counts up to its vanilla top, 1300 above its offset.
            float y = FinalAscentChain.PeakOffset.y + VanillaPeakTop;
            List<ChainInstance> instances = FinalAscentChain.Instances;
            for (int i = 0; i < instances.Count; i++)
            {
                y = Mathf.Max(y, Mathf.Max(instances[i].Exit.y, instances[i].Top.y));
            }

            return y;
        }
    }
}
