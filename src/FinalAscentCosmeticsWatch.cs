using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// The catalogue is extended before the game corrects the customisation values, so an added skin
/// index is not taken for out of range.
/// </summary>
[HarmonyPatch(typeof(CharacterCustomizationData), nameof(CharacterCustomizationData.CorrectValues))]
internal static class FinalAscentCosmeticsCorrect
{
    /// <summary>
    /// Without this the game would clamp a saved index above its own list length back to a default.
    /// </summary>
    private static void Prefix() => FinalAscentCosmetics.Ensure();
}

/// <summary>Every other door to the lists too (skin, mouth, accessory - set and index).</summary>
[HarmonyPatch]
internal static class FinalAscentCosmeticsAccess
{
    /// <summary>
    /// Methods missing in this game build are skipped rather than failing the whole patch.
    /// </summary>
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        foreach (string name in new[] { "SetCharacterSkinColor", "GetSkinIndex", "SetCharacterMouth", "GetMouthIndex",
                                        "SetCharacterAccessory", "GetAccessoryIndex" })
        {
            var method = AccessTools.Method(typeof(CharacterCustomization), name);
            if (method != null) yield return method;
        }
    }

    private static void Prefix() => FinalAscentCosmetics.Ensure();
}

/// <summary>
/// The player colour of a patterned skin is its ink, not the skin colour.
/// </summary>
[HarmonyPatch(typeof(CharacterCustomization), nameof(CharacterCustomization.PlayerColor), MethodType.Getter)]
internal static class FinalAscentCosmeticsPlayerColor
{
    private static void Prefix() => FinalAscentCosmetics.Ensure();
    /// <summary>
    /// Ensure runs first so the added skins have options whose colours Ink can match against.
    /// </summary>
    private static void Postfix(ref Color __result) => __result = FinalAscentCosmetics.Ink(__result);
}

/// <summary>
/// The skin's pattern sits on the body - AFTER the game's own dress, so the game's update cannot override it.
/// </summary>
[HarmonyPatch(typeof(CharacterCustomization), nameof(CharacterCustomization.OnPlayerDataChange))]
internal static class FinalAscentCosmeticsDress
{
    /// <summary>
    /// The owner is read from a private field; a scoutmaster character keeps its own look.
    /// </summary>
    private static readonly AccessTools.FieldRef<CharacterCustomization, Character> Owner =
        AccessTools.FieldRefAccess<CharacterCustomization, Character>("_character");

    private static void Postfix(CharacterCustomization __instance, PersistentPlayerData playerData)
    {
        try
        {
            Character owner = Owner(__instance);
            // Cosmetics-ignoring customisations and a missing first renderer mean there is no body
            // to paint.
            if (__instance.refs == null || __instance.refs.PlayerRenderers == null || __instance.refs.PlayerRenderers.Length == 0
                || __instance.refs.PlayerRenderers[0] == null || __instance.ignorePlayerCosmetics
                || (owner != null && owner.data != null && owner.data.isScoutmaster) || playerData == null)
                return;
            FinalAscentCosmetics.Dress(__instance.refs, CharacterCustomization.GetSkinIndex(playerData));
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[FinalAscent] Cosmetics: skin pattern not applied ({ex.Message})."); }
    }
}

/// <summary>
/// The camp doll gets the same pattern.
/// </summary>
[HarmonyPatch(typeof(PlayerCustomizationDummy), nameof(PlayerCustomizationDummy.SetPlayerColor))]
internal static class FinalAscentCosmeticsDummy
{
    /// <summary>
    /// The doll gets the index directly, so the same Dress code paints or restores it.
    /// </summary>
    private static void Postfix(PlayerCustomizationDummy __instance, int index) =>
        FinalAscentCosmetics.Dress(__instance.refs, index);
}

/// <summary>
/// The passport tile of a skin with its own hand picture shows the picture untinted.
/// </summary>
[HarmonyPatch(typeof(PassportButton), nameof(PassportButton.SetButton))]
internal static class FinalAscentCosmeticsButton
{
    private static void Postfix(PassportButton __instance, CustomizationOption option)
    {
        // The game tints tiles with the skin colour; a picture of its own would look wrong tinted.
        if (option != null && __instance.icon != null && FinalAscentCosmetics.Patterned(option))
            __instance.icon.color = Color.white;
    }
}

/// <summary>
/// The unlocked list is built from the extended set - corrected before the list is built.
/// </summary>
[HarmonyPatch(typeof(Customization), nameof(Customization.TryGetUnlockedCosmetics))]
internal static class FinalAscentCosmeticsUnlocked
{
    private static void Prefix() => FinalAscentCosmetics.Ensure();
}

internal sealed class FinalAscentCosmeticsWatch : MonoBehaviour
{
    private float _next;

    private void Update()
    {
        // Unscaled time keeps the once-per-second check running while the game is paused.
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 1f;
        // An exception is logged and swallowed so one bad renderer does not stop the watch for
        // good.
        try { FinalAscentCosmetics.Watch(); }
        catch (Exception ex) { Plugin.Log.LogWarning($"[FinalAscent] Cosmetics watch: {ex.Message}"); }
    }
}
