using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TrueFinalAscent
{
    /// <summary>
    /// A small panel in the menu corner: pick a recorded session and save its logs as one package, open the bug
    /// tracker, and choose whether to go online and join the daily board.
    /// </summary>
    internal static class FinalAscentLogPanel
    {
        const string Tag = "[FinalAscent]";

        const float Wide = 300f;
        const float High = 58f;
        const float ListWide = 236f;

        static GameObject _root;
        static TextMeshProUGUI _title;
        static TMP_Dropdown _pick;
        static Button _save;
        static TextMeshProUGUI _status;
        static Button _tracker;
        static Toggle _online;
        static Toggle _board;

        static readonly Color Slate = new Color(0.13f, 0.13f, 0.145f, 1f);
        static readonly Color TickInk = new Color(0.55f, 1f, 0.55f, 1f);

        const string TrackerUrl = "https://github.com/example-user/TrueFinalAscent-Issues/issues/new/choose";

        /// <summary>Set once the package is written or has failed, picked up by the watcher.</summary>
        static string _report;
        static bool _busy;

        internal static void EnsureCreated(Transform parent)
        {
            // The panel is built once and kept. Every later call only refills the list and the
            // tick boxes.
            if (_root == null) Build(parent);
            Fill();
        }

        static void Build(Transform parent)
        {
            _root = FinalAscentUiKit.Node("TellaVel_LogPanel", parent);
            var rect = FinalAscentUiKit.Rect(_root);
            // The panel is pinned to the parent's bottom-right corner and sits 32 px in from each
            // edge.
            rect.anchorMax = new Vector2(1f, 0f);
            rect.anchorMin = new Vector2(1f, 0f);
            rect.pivot = new Vector2(1f, 0f);
            rect.anchoredPosition = new Vector2(-32f, 32f);
            rect.sizeDelta = new Vector2(Wide, 150f);

            // Copy the look off an existing label instead of inventing one.
            var sample = Sample(parent);

            _title = FinalAscentUiKit.Label(_root.transform, FinalAscentText.Get("log.title"), 34f,
                TextAlignmentOptions.Left, FinalAscentUiKit.Chalk);
            FinalAscentUiKit.Place(_title.gameObject, 0f, 50f, Wide, 40f);
            // Switched off so the title never catches clicks meant for what lies under it.
            _title.raycastTarget = false;
            Wear(_title, sample, 20f, 34f);

            _pick = FinalAscentUiKit.Drop(_root.transform, -32f, 0f, ListWide, High);
            Darken(_pick);
            Upward(_pick);
            foreach (var text in _pick.GetComponentsInChildren<TMP_Text>(true))
                Wear(text, sample, 16f, 30f);
            FinalAscentTip.Attach(_pick.gameObject, "tip.log.pick");

            _save = Knob(121f, 0f);
            _save.onClick.AddListener(Save);
            FinalAscentTip.Attach(_save.gameObject, "tip.log.save");

            _status = FinalAscentUiKit.Label(_root.transform, "", 24f,
                TextAlignmentOptions.Left, FinalAscentUiKit.ChalkDim);
            FinalAscentUiKit.Place(_status.gameObject, 0f, -50f, Wide, 28f);
            _status.raycastTarget = false;
            Wear(_status, sample, 14f, 24f);

            // A quiet plain line out to the bug tracker.
            _tracker = Link(sample, -80f, FinalAscentText.Get("log.tracker"));
            _tracker.onClick.AddListener(OpenTracker);
            FinalAscentTip.Attach(_tracker.gameObject, "tip.log.tracker");

            FinalAscentUiKit.SampleScene();
            _online = Tickbox(sample, 138f, FinalAscentText.Get("daily.online"), "tip.daily.online");
            _online.onValueChanged.AddListener(on =>
            {
                FinalAscentScoreboard.ChooseOnline(on);
                // Usable runs after ChooseOnline so the board box reflects the new Allowed value.
                // Unticking online greys the board box out.
                Usable();
            });
            _board = Tickbox(sample, 100f, FinalAscentText.Get("daily.board"), "tip.daily.board");
            _board.onValueChanged.AddListener(on => FinalAscentScoreboard.Choose(on));

            // The Watcher lives on the panel root, so reports are picked up only while the panel
            // object exists.
            _root.AddComponent<Watcher>();
        }

        /// <summary>One of the two tick boxes, with its caption wearing the panel's font.</summary>
        static Toggle Tickbox(TMP_Text sample, float y, string caption, string tip)
        {
            var toggle = FinalAscentUiKit.Check(_root.transform, 0f, y, Wide, 34f, caption, 20f, FinalAscentUiKit.Chalk);

            // The dark box with a faint edge and a green tick.
            if (toggle.targetGraphic is Image box)
            {
                box.color = Slate;
                foreach (var image in box.GetComponentsInChildren<Image>(true))
                {
                    var name = image.gameObject.name;
                    // These names match children created by FinalAscentUiKit.Check. If a name
                    // there changes, that part silently keeps its default colour.
                    if (name == "Edge") image.color = new Color(1f, 1f, 1f, 0.25f);
                    else if (name == "Mark" || name == "Short" || name == "Long") image.color = TickInk;
                }
            }

            foreach (var text in toggle.GetComponentsInChildren<TMP_Text>(true))
                Wear(text, sample, 14f, 20f);
            FinalAscentTip.Attach(toggle.gameObject, tip);
            return toggle;
        }

        /// <summary>The board tick box works only while going online is allowed.</summary>
        static void Usable()
        {
            bool ok = FinalAscentScoreboard.Allowed;
            _board.interactable = ok;
            foreach (var text in _board.GetComponentsInChildren<TMP_Text>(true))
                text.alpha = ok ? 1f : 0.4f;
        }

        /// <summary>A plain square save button with an edge and the save mark.</summary>
        static Button Knob(float x, float y)
        {
            var node = FinalAscentUiKit.Node("Save", _root.transform);
            FinalAscentUiKit.Place(node, x, y, High, High);

            var image = FinalAscentUiKit.Box(node, Slate, null);
            FinalAscentUiKit.Edge(node.transform, 4f);
            Mark(node.transform);

            var button = node.AddComponent<Button>();
            button.targetGraphic = image;
            var colors = ColorBlock.defaultColorBlock;
            colors.normalColor = Color.white;
            // ColorBlock tints multiply the graphic's own colour, so factors above 1 brighten the
            // dark Slate fill. For example, 0.13 × 1.7 ≈ 0.22 on hover, and 0.13 × 2.3 ≈ 0.30 when
            // pressed.
            colors.highlightedColor = new Color(1.7f, 1.7f, 1.8f, 1f);
            colors.selectedColor = colors.highlightedColor;
            colors.pressedColor = new Color(2.3f, 2.3f, 2.4f, 1f);
            colors.disabledColor = new Color(0.7f, 0.7f, 0.75f, 1f);
            colors.colorMultiplier = 1f;
            colors.fadeDuration = 0.08f;
            button.colors = colors;
            FinalAscentClickSound.Attach(node);
            return button;
        }

        /// <summary>A line of plain text that is a button: still text in the same voice as the rest of the panel, just clickable.</summary>
        static Button Link(TMP_Text sample, float y, string caption)
        {
            var text = FinalAscentUiKit.Label(_root.transform, caption, 20f,
                TextAlignmentOptions.Left, FinalAscentUiKit.ChalkDim);
            FinalAscentUiKit.Place(text.gameObject, 0f, y, Wide, 26f);
            Wear(text, sample, 14f, 20f);
            // Using |= keeps the style copied from the sample and adds the underline. It has to
            // come after Wear, because Wear overwrites fontStyle.
            text.fontStyle |= FontStyles.Underline;
            // Clicks need a raycast target, unlike the panel's other labels, which switch it off
            // so they don't block clicks.
            text.raycastTarget = true;

            var button = text.gameObject.AddComponent<Button>();
            button.targetGraphic = text;
            var colors = ColorBlock.defaultColorBlock;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1.5f, 1.5f, 1.5f, 1f);
            colors.selectedColor = Color.white;
            colors.pressedColor = new Color(1.8f, 1.8f, 1.8f, 1f);
            colors.colorMultiplier = 1f;
            colors.fadeDuration = 0.08f;
            button.colors = colors;
            FinalAscentClickSound.Attach(text.gameObject);
            return button;
        }

        static void OpenTracker()
        {
            // The link is logged before opening, so a failed browser launch still leaves a trace
            // in the log.
            Plugin.Log.LogInfo($"{Tag} Opening the bug tracker: {TrackerUrl}");
            Application.OpenURL(TrackerUrl);
        }

        /// <summary>The small save mark: a stem, a bar under it and an arrow head.</summary>
        internal static void Mark(Transform parent)
        {
            var icon = FinalAscentUiKit.Node("Mark", parent);
            FinalAscentUiKit.Place(icon, 0f, 0f, 26f, 26f);

            Bar(icon.transform, 0f, 7f, 4f, 10f);    // the stem
            Bar(icon.transform, 0f, -9f, 22f, 4f);   // the bar at the bottom

            var head = FinalAscentUiKit.Node("Head", icon.transform);
            FinalAscentUiKit.Place(head, 0f, -1f, 14f, 9f);
            var mark = head.AddComponent<Image>();
            mark.sprite = FinalAscentUiKit.DropArrowSprite();
            mark.color = FinalAscentUiKit.Chalk;
            mark.raycastTarget = false;
        }

        static void Bar(Transform parent, float x, float y, float w, float h)
        {
            var part = FinalAscentUiKit.Node("Part", parent);
            FinalAscentUiKit.Place(part, x, y, w, h);
            var pixel = FinalAscentUiKit.Box(part, FinalAscentUiKit.Chalk, null);
            pixel.raycastTarget = false;
        }

        // ----- wearing the game's own text -------------------------------------

        static TMP_Text Sample(Transform parent)
        {
            if (parent != null)
            {
                // Prefer a slider's player name label, then any label under the parent.
                foreach (var slider in parent.GetComponentsInChildren<AudioLevelSlider>(true))
                    if (slider != null && slider.playerName != null) return slider.playerName;
                // This falls back to any label under the parent, including inactive ones.
                var any = parent.GetComponentInChildren<TMP_Text>(true);
                if (any != null) return any;
            }
            // The last resort searches the whole scene and may find nothing. Wear then keeps the
            // default font and only sets the size range.
            return UnityEngine.Object.FindFirstObjectByType<TMP_Text>();
        }

        static void Wear(TMP_Text text, TMP_Text sample, float min, float max)
        {
            if (text == null) return;

            // Font, material and style are copied together. The font is used only with its
            // matching material.
            if (sample != null && sample.font != null)
            {
                // The game's own material as well as its font, so the glyphs render the same way.
                text.font = sample.font;
                text.fontSharedMaterial = sample.fontSharedMaterial;
                text.fontStyle = sample.fontStyle;
            }
            // Auto-sizing between min and max lets longer captions shrink to fit instead of
            // overflowing the fixed widths.
            text.enableAutoSizing = true;
            text.fontSizeMin = min;
            text.fontSizeMax = max;
        }

        // ----- things to offer -------------------------------------------------

        /// <summary>The sessions shown in the list, in list order.</summary>
        static readonly List<FinalAscentBlackBox.Note> Offered = new List<FinalAscentBlackBox.Note>();

        static void Fill()
        {
            // The boxes are set from the scoreboard's current state each time the panel is filled.
            FinalAscentUiKit.SetCheck(_online, FinalAscentScoreboard.Allowed);
            // Joined is compared with true, so any value other than true leaves the box unticked.
            FinalAscentUiKit.SetCheck(_board, FinalAscentScoreboard.Joined == true);
            // Usable runs again because Allowed may have changed since the panel was last shown.
            Usable();

            Offered.Clear();
            Offered.AddRange(FinalAscentBlackBox.Sessions());

            var options = new List<TMP_Dropdown.OptionData>();
            foreach (var note in Offered)
            {
                // Marked on the line itself, so the running session and crashed ones stand apart.
                string tag = note.Running ? " - " + FinalAscentText.Get("log.now")
                           : note.Crashed ? " - " + FinalAscentText.Get("log.crash") : "";
                // The "dd.MM. HH:mm" format turns, for example, 7 March at 14:05 into "07.03.
                // 14:05". No year is shown.
                options.Add(new TMP_Dropdown.OptionData(note.When.ToString("dd.MM. HH:mm") + tag));
            }
            // With no sessions, a placeholder line keeps the dropdown from showing blank. Offered
            // stays empty.
            if (options.Count == 0) options.Add(new TMP_Dropdown.OptionData(FinalAscentText.Get("log.none")));

            _pick.ClearOptions();
            _pick.AddOptions(options);
            // SetValueWithoutNotify resets the list to the first entry without raising
            // onValueChanged.
            _pick.SetValueWithoutNotify(0);
            _pick.RefreshShownValue();
            _pick.interactable = Offered.Count > 0;

            // During a pending save, refilling must not re-enable the button or wipe the "working"
            // text. The Watcher finishes both once the report arrives.
            _save.interactable = Offered.Count > 0 && !_busy;
            if (!_busy) _status.text = "";
        }

        static void Save()
        {
            // Guards against a second click while a package is pending. It also covers the empty
            // case: with no sessions the list shows a single placeholder line at index 0, but
            // Offered is empty, so nothing is packed.
            if (_busy || _pick.value < 0 || _pick.value >= Offered.Count) return;

            var note = Offered[_pick.value];
            _busy = true;
            _save.interactable = false;
            _status.text = FinalAscentText.Get("log.working");
            // Flush comes before Pack so that lines still waiting to be written end up in the
            // package.
            FinalAscentBlackBox.Flush();

            string path;
            try
            {
                path = FinalAscentBlackBox.Pack(note);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"{Tag} Could not bundle the log package: {e.Message}");
                // Returning here leaves _busy set on purpose. The Watcher clears it on the next
                // frame, when it picks up the report, and only then re-enables the button.
                _report = "log.failed";
                return;
            }

            Plugin.Log.LogInfo($"{Tag} Log package saved: {path}");
            FinalAscentStore.ShowSaved();
            _report = "log.saved";
        }

        /// <summary>Darkens the dropdown, its list and its arrow to match the panel.</summary>
        static void Darken(TMP_Dropdown drop)
        {
            var image = drop.GetComponent<Image>();
            // Each part is recoloured only if present, so a dropdown built without a template or
            // an image still works.
            if (image != null) image.color = Slate;

            if (drop.template != null)
            {
                var box = drop.template.GetComponent<Image>();
                if (box != null) box.color = Slate;
            }
            foreach (var text in drop.GetComponentsInChildren<TMP_Text>(true))
                text.color = FinalAscentUiKit.Chalk;
            // Only the child named "Arrow" gets the lighter grey. All other images keep their
            // colours.
            foreach (var image2 in drop.GetComponentsInChildren<Image>(true))
                if (image2 != null && image2.gameObject.name == "Arrow")
                    image2.color = new Color(0.78f, 0.78f, 0.8f, 1f);
        }

        /// <summary>Makes the opened list go up from the dropdown instead of down.</summary>
        static void Upward(TMP_Dropdown drop)
        {
            if (drop.template == null) return;

            // Anchored to the dropdown's own top edge, growing upward from it.
            var rect = drop.template;
            // The anchors sit at the dropdown's top edge and the pivot sits at the list's bottom,
            // so the list grows upward. The 2 px y offset leaves a small gap above the dropdown.
            // This keeps the list on screen, since the panel sits in the bottom corner.
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.anchoredPosition = new Vector2(0f, 2f);
        }

        /// <summary>Shows the outcome of a save on the panel and frees the button again.</summary>
        sealed class Watcher : MonoBehaviour
        {
            void Update()
            {
                // The report is read once into a local and then cleared. Each outcome is therefore
                // shown exactly once, and a frame with nothing to show costs only a null check.
                string report = _report;
                if (report == null) return;

                _report = null;
                _busy = false;
                _status.text = FinalAscentText.Get(report);
                // The button comes back only if there is still something to save. Fill may have
                // emptied the list while the save was pending.
                _save.interactable = Offered.Count > 0;
            }
        }
    }
}
