using TMPro;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// A line in the pause menu that says what is being climbed: the ascent, the Apocalypse level
/// in its colour and FINAL ASCENT or the custom mountain. The text itself is kept up to date by
/// FinalAscentApocalypseLabel; this only puts the line there, once per menu.
/// </summary>
internal static class AscentOverviewPanel
{
    internal const string Name = "FA_AscentOverview";

    /// <summary>Adds the line to a pause menu that does not have it yet; a second call finds it and does nothing.</summary>
    internal static void EnsureCreated(Transform menu)
    {
        if (menu == null || menu.Find(Name) != null) return;
        GameObject panel = FinalAscentUiKit.Node(Name, menu);
        RectTransform rect = FinalAscentUiKit.Rect(panel);
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(40f, -30f);
        rect.sizeDelta = new Vector2(700f, 90f);
        TextMeshProUGUI label = FinalAscentUiKit.Label(panel.transform, "", 30f, TextAlignmentOptions.TopLeft, Color.white);
        FinalAscentUiKit.Stretch(label.gameObject);
        label.raycastTarget = false;
        // An empty line: the label fills in the ascent itself while the Apocalypse is on, and
        // adds the mode line in the Final Ascent.
        FinalAscentApocalypseLabel.Attach(label);
    }
}
