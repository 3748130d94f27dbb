/*
 * Lets the end screen, altitude recording and scoutmaster follow a mountain whose summit is not at
 * vanilla's 1200 units. Measure finds the summit from the progress points and the highest walkable
 * collider under the peak, then stores it. While FinalAscent.Active the getters return that value,
 * and vanilla's constants otherwise. Harmony transpilers replace the hard-coded 1200 and 1300 in
 * the game's stats and end-screen methods with calls to those getters. The scoutmaster's aggro
 * limit is scaled from the same summit, mushroom zombie spawners are thinned by a path hash, and
 * FinalAscentNever maps thresholds at or beyond ±9000 to an infinite value.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;


namespace TrueFinalAscent;

internal static class FinalAscentHeights
{
    private const string Tag = "[FinalAscent]";
    internal const float VanillaSummit = 1200f;
    private const float VanillaDrawCap = 1300f;
    private const float NadirCeiling = 1015f;
    private const float MinSummit = 100f;

    /// <summary>
    /// Stays at vanilla's height until Measure accepts a higher one; Reset puts it back.
    /// </summary>
    private static float _summit = VanillaSummit;

    internal static float Summit => FinalAscent.Active ? _summit : VanillaSummit;

    // On a chain build the end screen counts from the spawn instead of from zero.
    internal static float ShownSummit =>
        FinalAscentBuilder.ChainBuild ? Mathf.Max(Summit - FinalAscentSpawnZero.Zero, 10f) : Summit;

    /// <summary>
    /// Leaves 300 units of room above the summit but never drops below 1115: a summit of 1600 gives
    /// 1900, and a summit of 600 gives 1115.
    /// </summary>
    internal static float Cap => Mathf.Max(Summit + 300f, 1115f);

    internal static float RecordCap => FinalAscent.Active ? Cap : VanillaSummit;

    internal static float DrawCap => FinalAscent.Active ? Cap : VanillaDrawCap;

    internal static void Reset()
    {
        _summit = VanillaSummit;
    }

    internal static void Measure()
    {
        var handler = Singleton<MountainProgressHandler>.Instance;
        if (handler?.progressPoints == null)
        {
            Plugin.Log.LogWarning($"{Tag} No MountainProgressHandler - the end screen keeps using " +
                                  $"{VanillaSummit:F0} units.");
            return;
        }

        // Starting from 0 means progress points at or below zero never count.
        var highest = 0f;
        var title = "?";
        var chain = FinalAscentBuilder.ChainBuild;
        foreach (var point in handler.progressPoints)
        {
            if (point?.transform == null)
            {
                continue;
            }

            // On a chain build only Peak-biome points can set the summit.
            if (chain && point.biome != Biome.BiomeType.Peak)
            {
                continue;
            }

            var y = point.transform.position.y;
            if (y > highest)
            {
                highest = y;
                title = point.title;
            }
        }

        // A walkable collider above every progress point replaces it, and the fixed label below is
        // logged as its title.
        var foothold = HighestFoothold();
        if (foothold > highest)
        {
            Plugin.Log.LogInfo($"{Tag} Highest progress point '{title}' at {highest:F0}, highest " +
                               $"walkable point at {foothold:F0} - the walkable one wins.");
            highest = foothold;
            title = "Gipfelfels";
        }

        // A chain build needs more than 100 units, while otherwise the summit must beat 1200; on
        // rejection _summit keeps whatever value it already had.
        if (highest <= (chain ? MinSummit : VanillaSummit))
        {
            Plugin.Log.LogInfo($"{Tag} Summit at {highest:F0} units - " +
                               (chain
                                   ? "implausible, the end screen keeps using 1200."
                                   : "not higher than the daily map, the end screen stays as is."));
            return;
        }

        _summit = highest;
        var aboveSpawn = chain ? $", {ShownSummit * CharacterStats.unitsToMeters:F0} m above the spawn" : "";
        Plugin.Log.LogInfo($"{Tag} Summit '{title}' at {highest:F0} units ({highest * CharacterStats.unitsToMeters:F0} m{aboveSpawn}). " +
                           $"Vanilla uses {VanillaSummit:F0} ({VanillaSummit * CharacterStats.unitsToMeters:F0} m) - " +
                           "recording, curve and altitude meters now run to the top.");
    }

    // Replaces the one float constant in a method with a call to one of the getters above.
    private static IEnumerable<CodeInstruction> Swap(IEnumerable<CodeInstruction> instructions, float wanted,
        MethodInfo replacement, string where)
    {
        var codes = new List<CodeInstruction>(instructions);
        var swapped = 0;
        foreach (var code in codes)
        {
            // Only single-precision constant loads of exactly the wanted value match. Each becomes
            // a static call to a parameterless float getter, so the stack stays balanced.
            if (code.opcode == OpCodes.Ldc_R4 && code.operand is float value && value == wanted)
            {
                code.opcode = OpCodes.Call;
                code.operand = replacement;
                swapped++;
            }
        }

        // A count other than one is only warned about; every match has already been replaced.
        if (swapped != 1)
        {
            Plugin.Log.LogWarning($"{Tag} {where}: {wanted:F0} occurs {swapped}x, expected 1x. " +
                                  "The end screen may calculate wrongly as a result.");
        }

        return codes;
    }

    internal static float HighestFoothold()
    {
        var point = HighestFootholdPoint();
        return point.HasValue ? point.Value.y : 0f;
    }

    // The top of the highest solid collider under the peak, leaving out the inactive parts and the
    // cutscene and prop objects that are staged there.
    internal static Vector3? HighestFootholdPoint()
    {
        var peak = Singleton<PeakHandler>.Instance;
        if (peak == null)
        {
            return null;
        }

        // The cutscene and prop objects, plus those enabled for the final cutscene, are gathered
        // so colliders beneath them can be skipped.
        var staged = new HashSet<Transform>();
        foreach (var stagedObject in new GameObject[]
                 {
                     peak.peakSequence, peak.endCutscene, peak.endCutsceneFinal, peak.endCutsceneFinalSpecialDay,
                     peak.scoutmaster, peak.flareBox
                 })
        {
            if (stagedObject != null)
            {
                staged.Add(stagedObject.transform);
            }
        }

        if (peak.enableOnEndCutsceneFinal != null)
        {
            foreach (var stagedObject in peak.enableOnEndCutsceneFinal)
            {
                if (stagedObject != null)
                {
                    staged.Add(stagedObject.transform);
                }
            }
        }

        Vector3? best = null;
        // Includes inactive children; OnStage then drops those under an inactive or staged object.
        foreach (var collider in peak.GetComponentsInChildren<Collider>(true))
        {
            if (collider == null || collider.isTrigger || !OnStage(collider.transform, peak.transform, staged))
            {
                continue;
            }

            var bounds = collider.bounds;
            if (!best.HasValue || bounds.max.y > best.Value.y)
            {
                // Collider.bounds is the world-space box; the point takes its top height and its
                // centre in x and z.
                best = new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
            }
        }

        // A best height at or below zero is reported as no foothold, which HighestFoothold turns
        // into 0.
        return best.HasValue && best.Value.y > 0f ? best : null;
    }

    private static bool OnStage(Transform at, Transform root, HashSet<Transform> staged)
    {
        // Walks up from the collider toward the peak root; the root itself is not tested, so an
        // inactive PeakHandler object rules nothing out.
        for (; at != null && at != root; at = at.parent)
        {
            if (!at.gameObject.activeSelf || staged.Contains(at))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Resolved once by property name, so each transpiler splices the same getter method into the
    /// game code.
    /// </summary>
    private static readonly MethodInfo SummitGetter =
        AccessTools.PropertyGetter(typeof(FinalAscentHeights), "ShownSummit");

    private static readonly MethodInfo RecordCapGetter =
        AccessTools.PropertyGetter(typeof(FinalAscentHeights), "RecordCap");

    private static readonly MethodInfo DrawCapGetter =
        AccessTools.PropertyGetter(typeof(FinalAscentHeights), "DrawCap");

    [HarmonyPatch(typeof(CharacterStats), "Record")]
    internal static class RecordPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Record and UnitsToMeters use RecordCap: the raised cap while active and 1200
            // otherwise.
            return Swap(instructions, VanillaSummit, RecordCapGetter, "CharacterStats.Record");
        }
    }

    [HarmonyPatch(typeof(CharacterStats), "FixLastEntry")]
    internal static class FixLastEntryPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // FixLastEntry and DrawPip get ShownSummit, which on a chain build counts from the
            // spawn height.
            return Swap(instructions, VanillaSummit, SummitGetter, "CharacterStats.FixLastEntry");
        }
    }

    [HarmonyPatch(typeof(CharacterStats), "UnitsToMeters")]
    internal static class UnitsToMetersPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return Swap(instructions, VanillaSummit, RecordCapGetter, "CharacterStats.UnitsToMeters");
        }
    }

    [HarmonyPatch]
    internal static class TimelineRoutinePatch
    {
        private static MethodBase TargetMethod()
        {
            // TimelineRoutine is a coroutine, so the patch targets its enumerator's MoveNext,
            // where the body and its 1300 constant run.
            return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(EndScreen), "TimelineRoutine"));
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return Swap(instructions, VanillaDrawCap, DrawCapGetter, "EndScreen.TimelineRoutine");
        }
    }

    [HarmonyPatch(typeof(EndScreen), "DrawPip")]
    internal static class DrawPipPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return Swap(instructions, VanillaSummit, SummitGetter, "EndScreen.DrawPip");
        }
    }
}


internal static class FinalAscentNever
{
    // Thresholds at or beyond +-9000 count as "never" as well.
    private const float Mark = 9000f;

    // "Never" is +Infinity: every altitude comparison against it already gives the right answer.
    internal const float Value = float.PositiveInfinity;

    internal static bool Above(float unshifted)
    {
        return unshifted >= Mark;
    }

    internal static bool Below(float unshifted)
    {
        return unshifted <= -Mark;
    }

    internal static bool Fog(float threshold)
    {
        // An infinite threshold always counts; outside a chain build, a finite one at or above
        // 9000 counts too.
        return float.IsPositiveInfinity(threshold) || !FinalAscentBuilder.ChainBuild && Above(threshold);
    }
}


internal static class FinalAscentScoutmaster
{
    private const string Tag = "[FinalAscent]";
    private const float VanillaShare = 0.6875f; // 825 / 1200

    /// <summary>
    /// Zero until Raise runs, and FinalAscentScoutmasterNadir leaves the field alone while it is
    /// zero.
    /// </summary>
    public static float Raised;

    // Scales the scoutmaster's aggro limit with the summit, keeping vanilla's ratio.
    internal static void Raise()
    {
        var fieldInfo = AggroField;
        if (fieldInfo == null)
        {
            Plugin.Log.LogWarning($"{Tag} Scoutmaster: field 'maxAggroHeight' not found - " +
                                  "he stays stuck below 825 units and never shows up.");
            return;
        }

        // Keeps the vanilla ratio: a summit of 1600 gives 1100, and the vanilla 1200 gives 825.
        var value = FinalAscentHeights.Summit * VanillaShare;
        Raised = value;
        var raised = 0;
        // Only the last scoutmaster read is kept, so the log shows that one's previous value.
        var old = 0f;
        foreach (var scoutmaster in Object.FindObjectsByType<Scoutmaster>(
                     FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (scoutmaster == null)
            {
                continue;
            }

            try
            {
                old = (float)fieldInfo.GetValue(scoutmaster);
                // Values already within half a unit are left alone and not counted as raised.
                if (Mathf.Abs(old - value) < 0.5f)
                {
                    continue;
                }

                fieldInfo.SetValue(scoutmaster, value);
                raised++;
            }
            catch (System.Exception exception)
            {
                Plugin.Detail($"{Tag}   Scoutmaster '{scoutmaster.name}': {exception.Message}");
            }
        }

        Plugin.Log.LogInfo($"{Tag} Scoutmaster: aggro limit raised {raised}x from {old:F0} to " +
                           $"{value:F0} (summit {FinalAscentHeights.Summit:F0}, vanilla's " +
                           $"ratio 825/{1200f:F0}). Below it " +
                           "he hunts as usual, above it he gives up - just on our mountain instead of the daily map.");
    }

    private static readonly FieldInfo AggroField =
        AccessTools.Field(typeof(Scoutmaster), "maxAggroHeight");
}


[HarmonyPatch(typeof(MushroomZombieSpawner), "Start")]
internal static class FinalAscentZombieDice
{
    // Instead of the random cull, a hash of the spawner's scene path decides: about a third of the
    // spawners stay, the same ones on every seat.
    private static bool Prefix(MushroomZombieSpawner __instance, ref bool ___cullRandomly)
    {
        if (!FinalAscent.Active || __instance == null || !___cullRandomly)
        {
            return true;
        }

        var path = FinalAscentDelivery.ScenePathOf(__instance.transform);
        // Clearing the flag keeps vanilla Start from culling randomly when it runs for the
        // spawners that survive.
        ___cullRandomly = false;

        // FNV-1a over the path.
        var hash = 2166136261u;
        foreach (var character in path)
        {
            // The uint product wraps in C#'s default unchecked context, keeping the low 32 bits;
            // each char is widened to uint before the XOR.
            hash = (hash ^ character) * 16777619u;
        }

        // The last five decimal digits become a fraction in [0, 1). A hash ending in 12345 gives
        // 0.12345 and keeps the spawner; one ending in 50000 gives 0.5 and destroys it. Since the
        // path is the same on every seat, so is the choice.
        if (hash % 100000u / 100000f > 0.333f)
        {
            Object.Destroy(__instance.gameObject);
            // Returning false skips vanilla Start for the destroyed spawner.
            return false;
        }

        return true;
    }
}


// Sets the aggro limit before each target check: vanilla's 825 in the void biome, the raised one
// everywhere else.
[HarmonyPatch]
internal static class FinalAscentScoutmasterNadir
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(Scoutmaster), "LookForTarget");
        yield return AccessTools.Method(typeof(Scoutmaster), "VerifyTarget");
    }

    /// <summary>
    /// Runs before every call of both methods, so the field is set again even if something changed
    /// it in between.
    /// </summary>
    private static void Prefix(ref float ___maxAggroHeight)
    {
        if (!FinalAscent.Active || FinalAscentScoutmaster.Raised <= 0f)
        {
            return;
        }

        ___maxAggroHeight = Peak.VoidBiome.VoidBiomeActive ? 825f : FinalAscentScoutmaster.Raised;
    }
}
