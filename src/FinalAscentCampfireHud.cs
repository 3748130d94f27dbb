using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace TrueFinalAscent
{
    /// The weather-pause notice at a Campfire: a plate just above the World Travel bar,
    /// saying the island's weather is held until the player moves on. It is a HUD — it rides
    /// only GUIManager's own hudCanvas. The pause itself lives in FinalAscentCampfirePause.
    internal static class FinalAscentCampfireHud
    {
        private const float Gap = 10f;
        private const float PlateWide = 330f, PlateHigh = 62f;
        private const float TextLeft = 54f, TextRight = 10f;
        private const float TitleSize = 26f, LineSize = 19f;
        private const float PopFor = 0.35f;

        private static readonly Color Gold = new Color(1f, 0.839f, 0.349f, 1f);
        /// <summary>
        /// Reused buffer for GetWorldCorners so Follow allocates nothing per frame; it holds the
        /// four bar corners in world space.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        private static GameObject _root;
        private static RectTransform _plate;
        private static TextMeshProUGUI _title, _line;
        private static Canvas _canvas;
        private static float _popUntil;
        private static bool _shown;

        /// Run every frame. Shows the plate whenever the pause is held, hides it behind the
        /// pause menu or end screen, keeps it above World Travel, and pops it the once it appears.
        internal static void Tick()
        {
            GUIManager gui = GUIManager.instance;
            bool show = FinalAscentCampfirePause.Paused && !FinalAscentBuilder.Building
                && gui != null && gui.hudCanvas != null
                && gui.bar != null && gui.bar.fullBar != null
                && !GUIManager.InPauseMenu
                && !(EndScreen.instance != null && EndScreen.instance.isOpen);

            if (!show)
            {
                if (_root != null && _root.activeSelf) _root.SetActive(false);
                // Logs only on the shown-to-hidden change, not every hidden frame.
                if (_shown) Plugin.Log.LogInfo("[FinalAscent] Campfire HUD: hidden.");
                _shown = false;
                return;
            }

            // Rebuild when the HUD canvas is a different instance from the one built on, so the
            // plate never hangs off a destroyed canvas. Build clears _shown, so the pop replays.
            if (_root == null || _canvas != gui.hudCanvas) Build(gui.hudCanvas);

            if (!_shown)
            {
                _shown = true;
                _root.SetActive(true);
                _title.text = FinalAscentText.Get("campfire.hud.title");
                _line.text = FinalAscentText.Get("campfire.hud.paused");
                Fit(_title, TitleSize, 266f);
                Fit(_line, LineSize, 266f);
                // Unscaled time keeps the pop running even when the game's time scale is zero.
                _popUntil = Time.unscaledTime + PopFor;
                Plugin.Log.LogInfo("[FinalAscent] Campfire HUD: weather paused shown.");
            }

            Pop();
            Follow(gui.bar.fullBar);
        }

        /// One sine swell that dies away in PopFor.
        private static void Pop()
        {
            float left = _popUntil - Time.unscaledTime;
            // sin runs 0 → 1 → 0 over PopFor, so scale peaks at 1.12 at 0.175 s and ends at
            // exactly 1.
            float scale = left > 0f ? 1f + 0.12f * Mathf.Sin(left / PopFor * Mathf.PI) : 1f;
            if (_plate.localScale.x != scale) _plate.localScale = new Vector3(scale, scale, 1f);
        }

        private static void Fit(TMP_Text text, float most, float width)
        {
            text.fontSize = most;
            float wants = text.GetPreferredValues(text.text, float.PositiveInfinity, float.PositiveInfinity).x;
            // Shrinks in proportion, floored to a tenth, e.g. 26 × 266 / 300 = 23.05 → 23.0. The
            // 266 is PlateWide 330 minus TextLeft 54 and TextRight 10.
            if (wants > width) text.fontSize = Mathf.Floor(most * width / wants * 10f) / 10f;
        }

        private static void Build(Canvas canvas)
        {
            if (_root != null) Object.Destroy(_root);
            _canvas = canvas;
            _shown = false;

            _root = FinalAscentUiKit.Node("TellaVel_CampfirePlate", canvas.transform);
            FinalAscentUiKit.Stretch(_root, 0f, 0f, 0f, 0f);
            CanvasGroup group = _root.AddComponent<CanvasGroup>();
            // The plate never swallows clicks meant for the HUD underneath.
            group.blocksRaycasts = false;
            group.interactable = false;

            GameObject plate = FinalAscentUiKit.Node("Plate", _root.transform);
            _plate = FinalAscentUiKit.Rect(plate);
            // Bottom-left anchor and pivot make anchoredPosition the plate's bottom-left corner,
            // which Follow depends on.
            _plate.anchorMin = _plate.anchorMax = Vector2.zero;
            _plate.pivot = Vector2.zero;
            _plate.sizeDelta = new Vector2(PlateWide, PlateHigh);
            FinalAscentUiKit.Box(plate, new Color(0.05f, 0.05f, 0.07f, 0.72f), FinalAscentUiKit.CardSprite);

            // Gold accent on the edge, the campfire's colour.
            Graphic accent = FinalAscentUiKit.Node("Accent", plate.transform).AddComponent<Image>();
            RectTransform arect = accent.rectTransform;
            arect.anchorMin = new Vector2(0f, 0f);
            arect.anchorMax = new Vector2(0f, 1f);
            arect.pivot = new Vector2(0f, 0.5f);
            // With anchors stretched vertically, -12 insets the bar 6 px top and bottom.
            arect.sizeDelta = new Vector2(4f, -12f);
            arect.anchoredPosition = new Vector2(6f, 0f);
            accent.color = Gold;
            accent.raycastTarget = false;

            Sprite fire = FinalAscentSummitPanel.CampfireSprite();
            if (fire != null)
            {
                Image img = FinalAscentUiKit.Node("Fire", plate.transform).AddComponent<Image>();
                img.sprite = fire;
                img.preserveAspect = true;
                img.raycastTarget = false;
                RectTransform r = img.rectTransform;
                r.anchorMax = r.anchorMin = new Vector2(0f, 0.5f);
                r.pivot = new Vector2(0f, 0.5f);
                r.sizeDelta = new Vector2(32f, 32f);
                r.anchoredPosition = new Vector2(16f, 0f);
            }

            _title = Text(plate.transform, TitleSize, Gold, -5f, 28f);
            _line = Text(plate.transform, LineSize, Color.white, -33f, 24f);

            TMP_FontAsset peak = FinalAscentUiKit.PeakFont();
            if (peak != null)
            {
                _title.font = _line.font = peak;
                _title.fontSharedMaterial = _line.fontSharedMaterial = peak.material;
            }
        }

        /// A wrapping-off line anchored to a slice of the plate.
        private static TextMeshProUGUI Text(Transform parent, float size, Color color, float top, float height)
        {
            TextMeshProUGUI text = FinalAscentUiKit.Label(parent, "", size,
                TextAlignmentOptions.Left, color);
            RectTransform rect = text.rectTransform;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.offsetMin = new Vector2(TextLeft, top - height);
            rect.offsetMax = new Vector2(-TextRight, top);
            // One unwrapped line, so the preferred width Fit measures is the width drawn.
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            return text;
        }

        /// Sits the plate just above World Travel, its left edge on the bar's, lifted over
        /// any summit and rest plates standing there.
        private static void Follow(RectTransform bar)
        {
            bar.GetWorldCorners(Corners);
            RectTransform root = (RectTransform)_root.transform;

            // Bar corners are (BL, TL, TR, BR); the plate's bottom-left goes on the top-left one.
            Vector3 centre = root.InverseTransformPoint(Corners[1]);
            Rect rect = root.rect;
            Vector2 at = new Vector2(centre.x - rect.xMin, centre.y - rect.yMin + Gap
                + FinalAscentSummitHud.Lift + FinalAscentRestHud.Lift);
            if (_plate.anchoredPosition != at) _plate.anchoredPosition = at;
        }
    }
}
