/*
 * Keeps a TextMeshPro label in step with the apocalypse, challenge and chain settings. Attach
 * stores the label's own text and colour, and Apply rebuilds the text and colour from them.
 * LateUpdate calls Apply again only when a watched value changes. A pause-menu postfix also builds
 * the ascent overview panel.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TrueFinalAscent;

// Labels carrying their co-op colour (and Normal its own) say so everywhere.
internal sealed class FinalAscentApocalypseLabel : MonoBehaviour
{
    private TMP_Text _text;
    private string _base;
    private Color _color;
    private bool _apo;
    private bool _final;
    private bool _chain;
    private ApoLevel _shown;

    /// <summary>
    /// Reuses an existing component rather than adding a second one, and re-captures the current
    /// text and colour as the base that Apply builds from.
    /// </summary>
    internal static void Attach(TMP_Text text)
    {
        FinalAscentApocalypseLabel label = text.GetComponent<FinalAscentApocalypseLabel>();
        if (label == null)
        {
            label = text.gameObject.AddComponent<FinalAscentApocalypseLabel>();
        }
        label._text = text;
        label._base = text.text;
        label._color = text.color;
        label.Apply();
    }

    private void LateUpdate()
    {
        // Compares the cached copies of the four values so the label is rewritten only on a
        // change, not every frame.
        if (_text != null && (FinalAscentApocalypse.Active != _apo || FinalAscent.Active != _final || FinalAscentApoLevel.Shown != _shown || FinalAscentBuilder.ChainBuild != _chain))
        {
            Apply();
        }
    }

    private void Apply()
    {
        _apo = FinalAscentApocalypse.Active;
        _final = FinalAscent.Active;
        _chain = FinalAscentBuilder.ChainBuild;
        _shown = FinalAscentApoLevel.Shown;
        string text = _base;
        if (_apo)
        {
            // Custom EXPEDITION numbers the run itself, not Ascents.
            if (string.IsNullOrEmpty(text) && !RunSettings.IsCustomRun)
            {
                // An empty base falls back to the ascent title at index currentAscent + 2; for
                // example, currentAscent 1 reads entry 3.
                text = Zorro.Core.SingletonAsset<AscentData>.Instance.ascents[Ascents.currentAscent + 2].localizedTitle;
            }
            if (FinalAscentSpecialModes.ActiveModified)
            {
                text += "*";
            }
        }
        // The challenge adds its name; its level restyle comes from the colour.
        if (_final)
        {
            // The mode name goes on its own line at 75% size, or stands alone when the text is
            // empty.
            text = (string.IsNullOrEmpty(text) ? "" : text + "\n") + "<size=75%>" + FinalAscentText.Get(_chain ? "chain.hud" : "mode.title") + "</size>";
        }
        _text.text = text;
        _text.color = _apo ? FinalAscentApoLevel.ColorOf(FinalAscentApoLevel.Shown) : _color;
        // Night ink gets callbacks, so it reads the live state later instead of the values at this
        // moment.
        FinalAscentNightInk.Attach(_text, () => FinalAscentApocalypse.Active && FinalAscentApoLevel.Shown == ApoLevel.Nightmare, () => FinalAscentApocalypse.Active ? FinalAscentApoLevel.ColorOf(FinalAscentApoLevel.Shown) : _color);
    }
}

[HarmonyPatch(typeof(PauseMenuHandler), "OnEnable")]
internal static class AscentOverviewPatch
{
    private static void Postfix(PauseMenuHandler __instance)
    {
        AscentOverviewPanel.EnsureCreated(__instance.transform);
    }
}
