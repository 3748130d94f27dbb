/* TrueFinalAscent - the mod's own stage rules.
 *
 * Each listing says what the island is, which parts of the frame it drops, its fog pace,
 * its place in the order of play, the weights of the weathers it may pick ("*" is the
 * fallback) and its convergence steering. */
using System.Collections.Generic;
using TrueFinalAscent.Api;

namespace TrueFinalAscent
{
    /// <summary>
    /// A listing of one stage's rules; a field left at its default declares nothing, as Plain
    /// checks.
    /// </summary>
    internal sealed class ModStageRules
    {
        internal TfaBiome Biome;
        internal string Where;
        internal TfaFrameParts Drop;
        internal float FogPace = 1f;
        /// <summary>
        /// -1 leaves the place in the order of play undeclared.
        /// </summary>
        internal int Place = -1;
        internal Dictionary<string, int> Weathers;   // "*" the fallback
        internal int Rise;

        /// <summary>
        /// True when any flag of part is among the dropped ones, so a combined mask matches on one
        /// shared bit.
        /// </summary>
        internal bool Drops(TfaFrameParts part) { return (this.Drop & part) != 0; }

        /* a listing with nothing to declare */
        internal bool Plain { get {
            return this.Drop == TfaFrameParts.None && this.FogPace == 1f
                && this.Weathers == null && this.Rise == 0;
        } }

        /* the weight the listing gives a menu key, with whether the listing HAS it; an
         * unknown key falls back to "*" when that is listed */
        internal int WeightOf(string key, out bool listed)
        {
            // A key missing from a listed menu with no "*" entry reports unlisted, the same as no
            // menu at all.
            if (this.Weathers != null)
            {
                // A null key skips the exact lookup and can still take the "*" weight.
                if (key != null && this.Weathers.TryGetValue(key, out int w)) { listed = true; return w; }
                if (this.Weathers.TryGetValue("*", out int fallback)) { listed = true; return fallback; }
            }
            listed = false; return 0;
        }
    }

    /* the mod's own titles for progress points */
    [HarmonyLib.HarmonyPatch(typeof(MountainProgressHandler.ProgressPoint),
        nameof(MountainProgressHandler.ProgressPoint.localizedTitle), HarmonyLib.MethodType.Getter)]
    internal static class FinalAscentModBiomeTitle
    {
        /// <summary>
        /// Runs after other postfixes so a mod title overrides their results; a null title leaves
        /// theirs.
        /// </summary>
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        private static void Postfix(MountainProgressHandler.ProgressPoint __instance, ref string __result)
        {
            string mine = FinalAscentModBiomes.TitleFor(__instance);
            if (mine != null) __result = mine;
        }
    }
}
