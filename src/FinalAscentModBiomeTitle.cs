using HarmonyLib;

namespace TrueFinalAscent;

/// <summary>
/// Gives a mod's stage its own biome title: a postfix on the progress point's title getter replaces the
/// game's title whenever a mod title is known for the point.
/// </summary>
[HarmonyPatch(typeof(MountainProgressHandler.ProgressPoint), nameof(MountainProgressHandler.ProgressPoint.localizedTitle), MethodType.Getter)]
internal static class FinalAscentModBiomeTitle
{
    /// <summary>
    /// Running after other postfixes lets a known mod title override any title they set; with no
    /// mod title the game's result stands.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(MountainProgressHandler.ProgressPoint __instance, ref string __result)
    {
        string name = FinalAscentModBiomes.TitleFor(__instance);
        if (name != null)
            __result = name;
    }
}
