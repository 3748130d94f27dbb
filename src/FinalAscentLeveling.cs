using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent;

// === TrueFinalAscent: the Leveling mod and the Final Ascent ===
// Leveling guards its awards by scene name, and our scene is the vanilla WilIsland - so a prefix on its AddExperience lets the awards through in a Final Ascent run.
// Awards during a descent stage count half; the run-end award is scaled by the distance climbed and by the share of it spent going down.
internal static class FinalAscentLeveling
{
    private const string Tag = "[FinalAscent]";
    private const float DescentShare = 0.5f;     // descent stages earn this share
    private const float LevelingCap = 2000f;     // the run-end award never goes above this
    private const double WinShortBelow = 2000d;  // a run shorter than this ...
    private const float WinShort = 0.5f;         // ... earns this factor
    private const double WinFrom = 3000d;        // every full step past this ...
    private const double WinStep = 1000d;
    private const float WinStepBonus = 0.25f;    // ... adds this much

    internal static void Install(Harmony harmony)
    {
        try
        {
            Type api = FinalAscentModProbe.Find("Leveling.LevelingAPI");
            MethodInfo add = api != null ? AccessTools.Method(api, "AddExperience") : null;
            if (add == null)
            {
                Plugin.Detail(Tag + " Leveling mod not found - nothing to hook.");
                return;
            }
            harmony.Patch(add, prefix: new HarmonyMethod(typeof(FinalAscentLeveling), nameof(LetItThrough)));
            Plugin.Log.LogInfo(Tag + " Leveling mod found: experience is credited in the Final Ascent. Its guard hangs on the scene name, and our scene is called 'WilIsland' - hence this workaround.");
        }
        catch (Exception e) { Plugin.Log.LogWarning(Tag + " Leveling compatibility failed: " + e.Message); }
    }

    /// <summary>
    /// Harmony binds these parameters by name to AddExperience's own. Because this prefix returns
    /// void, the original always runs.
    /// </summary>
    private static void LetItThrough(ref float amount, bool applyAscentMultiplier, ref bool allowAwardInAirport)
    {
        if (!FinalAscent.Active || SceneManager.GetActiveScene().name != "WilIsland") return;
        // Set even for zero or negative amounts, so the guard never blocks one in a run.
        allowAwardInAirport = true;
        if (amount <= 0f) return;
        // Awards with the ascent multiplier are treated as stage awards. The rest are treated as
        // the run-end award.
        if (applyAscentMultiplier)
        {
            if (FinalAscentDescent.IsDown(FinalAscentSegments.CurrentStage)) amount = amount * DescentShare;
            return;
        }
        float factor;
        string why;
        try { factor = WinFactor(out why); }
        catch (Exception e)
        {
            Plugin.Log.LogWarning(Tag + " Leveling: run-end factor failed, award stays as it is: " + e.Message);
            return;
        }
        if (factor != 1f)
        {
            float before = amount;
            // The cap is applied only when the factor is not 1, and only after scaling.
            amount = Mathf.Min(amount * factor, LevelingCap);
            Plugin.Log.LogInfo(string.Format("{0} Leveling: run-end award {1:0.#} XP x{2:0.###} ({3})", Tag, before, factor, why)
                + (amount < before * factor ? string.Format(", capped at {0:0} XP.", LevelingCap) : "."));
        }
    }

    // Length factor times descent factor over the run's climb profile; 1 when there is no profile.
    private static float WinFactor(out string why)
    {
        why = "";
        // Without a chained build there is no profile, and the factor stays 1.
        List<FinalAscentApoRun.Slope> slopes = FinalAscentBuilder.ChainBuild ? FinalAscentClimbProfile.Build(true) : null;
        if (slopes == null || slopes.Count == 0) return 1f;
        double climbed = 0d;
        double descent = 0d;
        foreach (FinalAscentApoRun.Slope s in slopes)
        {
            climbed += s.climbed;
            descent += s.descent;
        }
        // Only whole kilometres past 3000 m count. 5500 m gives 2 steps and a length factor of
        // 1.5. Anything from 2000 m to 3999 m gives 1, and under 2000 m gives 0.5.
        int steps = climbed > WinFrom ? (int)Math.Floor((climbed - WinFrom) / WinStep) : 0;
        float length = climbed < WinShortBelow ? WinShort : 1f + steps * WinStepBonus;
        double share = climbed > 0d ? descent / climbed : 0d;
        // 40 % descent gives 0.75, so 5500 m with 40 % down returns 1.5 × 0.75 = 1.125.
        float downhill = share >= 0.6 ? 0.5f : share >= 0.3 ? 0.75f : 1f;
        why = climbed < WinShortBelow
            ? string.Format("distance {0:0} m, shorter than {1:0} m, descent {2:0} %", climbed, WinShortBelow, share * 100d)
            : string.Format("distance {0:0} m, {1} km past {2:0} m, descent {3:0} %", climbed, steps, WinFrom, share * 100d);
        return length * downhill;
    }
}
