/*
 * Hooks Mini rules into another mod's dynamite and scout cannon, but only when those types can be
 * found. Install looks each method up by name, then adds a prefix to the explosion RPC and a
 * transpiler to the launch method. If neither method exists, nothing is patched. Any exception
 * while patching is caught and logged as a warning, so the plugin keeps loading.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static class FinalAscentUnnamedSize
    {
        private const string Tag = "[FinalAscent]";

        internal static void Install(Harmony harmony)
        {
            MethodBase explode = Declared("UnnamedProducts.Behaviours.Item.UnnamedDynamite", "RPC_Explode");
            MethodBase launch = Declared("UnnamedProducts.Behaviours.Item.UnnamedScoutCannon", "LaunchItems");
            // If only one of the two methods is found, only that one is patched.
            if (explode == null && launch == null) return;

            try
            {
                if (explode != null)
                    harmony.Patch(explode, prefix: new HarmonyMethod(typeof(FinalAscentUnnamedSize), nameof(Explode)));
                if (launch != null)
                    harmony.Patch(launch,
                        transpiler: new HarmonyMethod(typeof(FinalAscentUnnamedSize), nameof(Launch)));
                Plugin.Log.LogInfo($"{Tag} UnnamedProducts detected: Mini rules hooked in for its dynamite and cannon.");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"{Tag} UnnamedProducts: Mini rules not hooked in ({e.Message}).");
            }
        }

        private static MethodBase Declared(string typeName, string method)
        {
            System.Type type = FinalAscentModProbe.Find(typeName);
            // DeclaredMethod finds only a method declared on this type itself, not one it
            // inherits.
            return type != null ? AccessTools.DeclaredMethod(type, method) : null;
        }

        /// <summary>
        /// The prefix returns void, so the mod's own explosion still runs after the Mini blast.
        /// </summary>
        private static void Explode(Dynamite __instance)
        {
            FinalAscentMiniRules.Blast(__instance.explosionPrefab, __instance.transform.position,
                __instance.transform.rotation);
        }

        // UnnamedScoutCannon launches over a fixed range; the range is scaled by the size of the cannon's builder.
        private static IEnumerable<CodeInstruction> Launch(IEnumerable<CodeInstruction> code)
        {
            // The matcher picks out loads of the constant 1f; ldarg.0 and
            // FinalAscentMiniCannonGrab.Size are handed to After to use there, with the last
            // string labelling this spot.
            return FinalAscentSizeIL.After(code,
                (l, i) => FinalAscentSizeIL.Loads(l, i, 1f),
                1, OpCodes.Ldarg_0, typeof(FinalAscentMiniCannonGrab), nameof(FinalAscentMiniCannonGrab.Size),
                "item range of the Unnamed cannon");
        }
    }
}
