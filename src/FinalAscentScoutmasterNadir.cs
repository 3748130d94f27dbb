using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace TrueFinalAscent
{
    /// <summary>
    /// The Scoutmaster's target checks reapply the raised aggro limit on
    /// every call; while the void biome is active the vanilla 825 holds.
    /// </summary>
    [HarmonyPatch]
    internal static class FinalAscentScoutmasterNadir
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Scoutmaster), "LookForTarget");
            yield return AccessTools.Method(typeof(Scoutmaster), "VerifyTarget");
        }

        private static void Prefix(ref float ___maxAggroHeight)
        {
            // A limit of 0 or less means Raise has not stored one, and the field keeps whatever
            // value it has.
            if (!FinalAscent.Active || FinalAscentScoutmaster.Raised <= 0f) return;
            // Written on every check, so the void biome's 825 and the raised limit switch without
            // keeping their own state.
            ___maxAggroHeight = Peak.VoidBiome.VoidBiomeActive
                ? 825f : FinalAscentScoutmaster.Raised;
        }
    }
}
