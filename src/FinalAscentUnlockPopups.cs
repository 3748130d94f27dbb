using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// Queues extra unlock windows on the end screen. Each name style reached this run is shown
/// through the vanilla cosmetic unlock window once the badges are done. It also holds the title
/// and tint to use for other registered reward cosmetics.
/// </summary>
internal static class FinalAscentUnlockPopups
{
    internal sealed class Look
    {
        internal string Title;
        internal bool Name;
        internal NameStyle Style;
        internal Color? Tint;
        internal bool Light;
    }

    private const string Tag = "[FinalAscent]";

    /// <summary>customization type given to the made-up name color windows</summary>
    private const Customization.Type NameWindowType = (Customization.Type)50;

    private static readonly Look BadgeLook = new() { Title = "badge.popup" };

    private static readonly Dictionary<CustomizationOption, Look> Windows = new();

    /// <summary>every style a name color walked up to this run, in the order reached</summary>
    private static readonly List<NameStyle> Pending = new();

    /// <summary>clears on file before this run, or -1 until a run has been checked</summary>
    private static int _clearedAtStart = -1;

    private static readonly MethodInfo Routine =
        AccessTools.Method(typeof(EndScreen), "CosmeticUnlockRoutine");

    internal static void RunStarts()
    {
        Pending.Clear();
        _clearedAtStart = AchievementManager.GotStats ? AscentTitle.ClearedLocally() : -1;
    }

    internal static void Register(CustomizationOption cosmetic, string title, Color? tint, bool light)
    {
        if (cosmetic != null)
            Windows[cosmetic] = new Look { Title = title, Tint = tint, Light = light };
    }

    internal static void NameColor(NameStyle style)
    {
        // A style already queued is not added twice.
        if (!Pending.Contains(style)) Pending.Add(style);
    }

    /// <summary>
    /// Queues a name style for each clear count crossed since the last check.
    /// </summary>
    internal static void Collect()
    {
        // Skipped when RunStarts had no stats, since a -1 baseline would count every threshold as
        // newly crossed.
        if (_clearedAtStart < 0 || !AchievementManager.GotStats) return;
        var now = AscentTitle.ClearedLocally();
        Cross(NameStyle.Silver, 1, now);
        Cross(NameStyle.Gold, 4, now);
        Cross(NameStyle.Diamond, 8, now);
        // Moving the baseline forward means a second Collect in the same run queues nothing for
        // counts already crossed.
        _clearedAtStart = now;
    }

    private static void Cross(NameStyle style, int at, int now)
    {
        // Fires only when this check moves the count from below the threshold to at or above it.
        // Example: starting at 3 and ending at 8 queues Gold and Diamond but not Silver.
        if (_clearedAtStart < at && now >= at) NameColor(style);
    }

    internal static Look LookOf(CustomizationOption cosmetic)
    {
        if (cosmetic == null) return null;
        if (Windows.TryGetValue(cosmetic, out var look)) return look;
        // Cosmetics tied to a known badge achievement share one look; everything else gets no
        // custom look.
        if (FinalAscentBadges.Of(cosmetic.requiredAchievement) == null) return null;
        return BadgeLook;
    }

    private static CustomizationOption NameWindow(NameStyle style)
    {
        // Reuses a window already made for this style, so repeated runs do not create a new asset
        // each time.
        foreach (var pair in Windows)
            if (pair.Value.Name && pair.Value.Style == style && pair.Key != null) return pair.Key;

        var window = ScriptableObject.CreateInstance<CustomizationOption>();
        window.name = "FA_NameWindow_" + style;
        // Keeps the made-up asset from being unloaded while it is still a key in Windows.
        window.hideFlags = HideFlags.DontUnloadUnusedAsset;
        window.type = NameWindowType;
        Windows[window] = new Look { Title = "name.popup", Name = true, Style = style };
        return window;
    }

    internal static IEnumerator After(IEnumerator badges, EndScreen screen)
    {
        while (badges.MoveNext()) yield return badges.Current;

        // Runs only once the badge routine is exhausted, so name color windows always follow the
        // badges. Styles are taken in the order reached, and each is removed before its window
        // opens, so a failing window is not retried.
        while (Pending.Count > 0)
        {
            var style = Pending[0];
            Pending.RemoveAt(0);
            IEnumerator window = null;
            try { window = Routine?.Invoke(screen, new object[] { NameWindow(style) }) as IEnumerator; }
            catch (System.Exception e) { Plugin.Log.LogWarning($"{Tag} Name color window ({style}) not opened: {e.Message}"); }
            // Windows that failed to start are skipped without the pause.
            if (window != null) { yield return new WaitForSeconds(0.2f); yield return window; }
        }
    }
}

/// <summary>Checks for crossed clear counts when the end screen starts.</summary>
[HarmonyPatch(typeof(EndScreen), "Start")]
internal static class FinalAscentUnlockCollect
{
    private static void Prefix() => FinalAscentUnlockPopups.Collect();
}

/// <summary>Chains the name color windows after the badge routine.</summary>
[HarmonyPatch(typeof(EndScreen), "BadgeRoutine")]
internal static class FinalAscentUnlockAfterBadges
{
    private static void Postfix(EndScreen __instance, ref IEnumerator __result)
        => __result = FinalAscentUnlockPopups.After(__result, __instance);
}
