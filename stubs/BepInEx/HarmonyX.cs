// Stand-in of the HarmonyX additions (0Harmony as the BepInEx loader ships it) that Lib.Harmony 2.4.3 lacks,
// written from the mod's callers in src/: extension methods that do the work through Lib.Harmony, and
// HarmonyX's rule that a class processor leaves a class without Harmony attributes alone (the mod hands
// every type of its assembly to CreateClassProcessor(type).Patch()).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch this Harmony instance applied (HarmonyX's Harmony.UnpatchSelf).</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }

    internal static class HarmonyXClassRule
    {
        private static bool _installed;

        /// <summary>Called by the loader before it starts plug-ins.</summary>
        internal static void Install()
        {
            if (_installed) return;
            _installed = true;
            var harmony = new Harmony("BepInEx.HarmonyX.ClassRule");
            harmony.Patch(AccessTools.Method(typeof(Harmony), nameof(Harmony.CreateClassProcessor), new[] { typeof(Type) }),
                prefix: new HarmonyMethod(typeof(HarmonyXClassRule), nameof(EmptyProcessor)));
            harmony.Patch(AccessTools.Method(typeof(PatchClassProcessor), nameof(PatchClassProcessor.Patch)),
                prefix: new HarmonyMethod(typeof(HarmonyXClassRule), nameof(SkipUnannotated)));
        }

        // The processor of a class without Harmony attributes looks at none of its methods.
        private static bool EmptyProcessor(Harmony __instance, Type type, ref PatchClassProcessor __result)
        {
            if (Annotated(type)) return true;
            __result = new PatchClassProcessor(__instance, typeof(Unannotated));
            return false;
        }

        private sealed class Unannotated
        {
        }

        private static bool SkipUnannotated(Type ___containerType, ref List<MethodInfo> __result)
        {
            if (Annotated(___containerType)) return true;
            __result = null;
            return false;
        }

        private static bool Annotated(Type type)
        {
            if (type == null) return false;
            if (type.GetCustomAttributes(true).OfType<HarmonyAttribute>().Any()) return true;
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            return type.GetMethods(all).Any(m => m.GetCustomAttributes(true).OfType<HarmonyPatch>().Any());
        }
    }
}
