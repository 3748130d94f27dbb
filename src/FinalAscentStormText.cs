using TMPro;
using UnityEngine;

namespace TrueFinalAscent
{
    // The stormy dress of a warning banner's text (the extreme warning): capitals, wide letters
    // and a bright edge, so it reads as a storm warning and not as the game's own banner.
    internal static class FinalAscentStormText
    {
        private static readonly Color Edge = new Color(0.05f, 0.02f, 0.02f, 1f);

        internal static void Dress(GameObject banner)
        {
            if (banner == null) return;
            foreach (TMP_Text text in banner.GetComponentsInChildren<TMP_Text>(true))
            {
                if (text == null) continue;
                text.text = (text.text ?? "").ToUpperInvariant();
                text.characterSpacing = 12f;
                text.fontStyle |= FontStyles.Bold;
                text.outlineColor = Edge;
                text.outlineWidth = 0.2f;
            }
        }
    }
}
