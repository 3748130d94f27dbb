using HarmonyLib;

namespace TrueFinalAscent;

/// <summary>
/// Makes the game's UsingMods getter report true. The getter is found by reflection.
/// If the type or its getter is missing, Prepare skips the patch. Ensure also sets the
/// property's backing field to true whenever it still reads false.
/// </summary>
[HarmonyPatch]
internal static class FinalAscentModFlag
{
    static readonly System.Type FinalAscentModUtility = FinalAscentModProbe.Find("Portningsbolaget.ModUtility");

    /// <summary>
    /// Returning false makes Harmony skip this patch when the type or its getter is absent.
    /// </summary>
    static bool Prepare()
    {
        return FinalAscentModUtility != null
            && AccessTools.PropertyGetter(FinalAscentModUtility, "UsingMods") != null;
    }

    static System.Reflection.MethodBase TargetMethod() =>
        AccessTools.PropertyGetter(FinalAscentModUtility, "UsingMods");

    /// <summary>
    /// Forces every read of the getter to return true, whatever the stored value.
    /// </summary>
    static void Postfix(ref bool __result) => __result = true;

    /// <summary>
    /// Stays null when the type or field is missing, and Ensure then does nothing.
    /// </summary>
    static readonly System.Reflection.FieldInfo ModdedBackingField = FinalAscentModUtility != null
        ? AccessTools.Field(FinalAscentModUtility, "<UsingMods>k__BackingField") : null;

    internal static void Ensure()
    {
        // Writes only when the field still reads false, so repeated calls make no extra writes.
        if (ModdedBackingField != null && !(bool)ModdedBackingField.GetValue(null))
            ModdedBackingField.SetValue(null, true);
    }
}
