/*
 * Lets a badge element be pinned to a fixed BadgeData and shows repeat counts and progress for the
 * mod's badges in the game's badge UI. FinalAscentBadgeSlot is the marker: the Init prefix swaps
 * in its Data while On is set, and the postfix sets or hides the element's RepetitionText child
 * using FinalAscentScoutBadger.CountFor. A setter postfix on selectedBadge appends a progress line
 * to the popup description of badges with a Goal.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

// Marks a badge element that shows a fixed entry instead of the one it is given.
internal sealed class FinalAscentBadgeSlot : MonoBehaviour
{
    internal bool On;
    internal BadgeData Data;
}

[HarmonyPatch(typeof(BadgeUI), "Init")]
internal static class FinalAscentBadgeSlotInit
{
    /// <summary>
    /// Replacing the ref argument means Init builds the element from the slot's Data, whatever the
    /// caller passed.
    /// </summary>
    private static void Prefix(BadgeUI __instance, ref BadgeData data)
    {
        FinalAscentBadgeSlot slot = __instance.GetComponent<FinalAscentBadgeSlot>();
        if (slot != null && slot.On)
        {
            data = slot.Data;
        }
    }

    // Runs after ScoutBadger's own patch and sets the repetition text of marked elements.
    [HarmonyAfter(new string[] { FinalAscentScoutBadger.Guid })]
    private static void Postfix(BadgeUI __instance, BadgeData data)
    {
        FinalAscentBadgeSlot slot = __instance.GetComponent<FinalAscentBadgeSlot>();
        // Elements without the marker are left as Init and other patches set them.
        Transform repetition = slot != null
            ? __instance.transform.Find("RepetitionText")
            : null;
        if (repetition == null)
        {
            return;
        }
        string count = FinalAscentScoutBadger.CountFor(__instance.data);
        TMPro.TMP_Text text = repetition.GetComponent<TMPro.TMP_Text>();
        if (count != null && text != null)
        {
            text.text = count;
            repetition.gameObject.SetActive(true);
            return;
        }
        // With no count, a pinned element hides its repetition text while an unpinned marked one
        // shows it.
        repetition.gameObject.SetActive(!slot.On);
    }
}

// A hovered progress badge gets its progress written under the popup description.
[HarmonyPatch(typeof(BadgeManager), "selectedBadge", MethodType.Setter)]
internal static class FinalAscentBadgeProgressLine
{
    private static void Postfix(BadgeManager __instance, BadgeUI value)
    {
        FinalAscentBadge badge = value != null && value.data != null
            ? FinalAscentBadges.Of(value.data.linkedAchievement)
            : null;
        if (badge == null || badge.Goal <= 0f || __instance.badgePopupDescription == null)
        {
            return;
        }
        // Capped at the goal, so crispy at 10010 of 10000 shows 10000 of 10000; an unsealed state
        // shows 0.
        float remaining = Mathf.Min(FinalAscentBadges.Progress(badge), badge.Goal);
        __instance.badgePopupDescription.text += "\n" + FinalAscentText.Format(
            "badge.progress", Mathf.FloorToInt(remaining), Mathf.FloorToInt(badge.Goal));
    }
}
