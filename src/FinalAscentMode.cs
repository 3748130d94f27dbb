using System.Reflection;
using HarmonyLib;
using Zorro.Core;

namespace TrueFinalAscent;

internal static class FinalAscentMode
{
    // The highest difficulty offered: the mod's highest grade, but never beyond the
    // ascent the player has earned.
    internal static int HighestOffered() => UnityEngine.Mathf.Min(
        FinalAscentDifficulty.Highest,
        Singleton<AchievementManager>.Instance != null
            ? Singleton<AchievementManager>.Instance.GetMaxAscent() : 0);

    // Reruns the game's own label choice ('UpdateAscent' on the boarding pass).
    // Reflected because the method is not public.
    private static readonly MethodInfo UpdateAscentMethod =
        AccessTools.Method(typeof(BoardingPass), "UpdateAscent");

    /// <summary>
    /// When the method cannot be found, the refresh is skipped and no error is raised.
    /// </summary>
    internal static void Refresh(BoardingPass pass) => UpdateAscentMethod?.Invoke(pass, null);

    /// <summary>
    /// Whether this boarding pass carries the Final Ascent marker - the very test the arrival
    /// patch applies - and the run is not a custom run.
    /// </summary>
    internal static bool IsChosen(BoardingPass pass) =>
        pass != null && pass.ascentIndex == FinalAscent.AscentMarker && !RunSettings.IsCustomRun;
}
