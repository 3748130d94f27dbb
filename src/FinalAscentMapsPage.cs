/*
 * Runs the Maps tab inside the setup window. On the left is a scrollable list of either the saved
 * maps or the import files; on the right is a detail panel for the picked entry. Build creates
 * every control once. Refresh then reloads the data, keeps or restores the selection, rebuilds the
 * rows through FillRows and redraws the panel through ShowDetail. Export and import run as tasks
 * held in two fields; while either is set the page counts as busy and its editing controls are
 * disabled, and Update polls both tasks each frame to report how they ended. Chain facts are
 * parsed once into a static cache that the rows and the detail panel share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TrueFinalAscent
{
    /// <summary>
    /// The Maps tab. "My maps" lists the modded games played on this device; "Import" lists the
    /// .taamap files waiting in the import folder. Everything sits inside the setup window.
    /// </summary>
    internal sealed class FinalAscentMapsPage : MonoBehaviour
    {
        /// <summary>
        /// Sets each card's vertical step in Row and the content height in FillRows. A card is
        /// drawn 6 units shorter than this step, which leaves the gap between cards.
        /// </summary>
        private const float RowHeight = 88f;
        /// <summary>
        /// The list spans x = -690 to 90 (ListLeft + ListWidth) and the detail panel spans 130 to
        /// 690, so a 40 unit gap separates them. Both are centred at Left + Width * 0.5, which puts
        /// the list at -300 and the panel at 410.
        /// </summary>
        private const float ListLeft  = -690f;
        private const float ListWidth = 780f;
        private const float DetailLeft  = 130f;
        private const float DetailWidth = 560f;
        /// <summary>
        /// Separator placed between the climb height and the chain words in a row, and before the
        /// rest count in the detail stats.
        /// </summary>
        private const string Dot = "  ·  ";
        private static readonly Color Gold = new Color(0.96f, 0.70f, 0.08f);
        private static readonly Color Green = new Color(0.16f, 0.6f, 0.24f, 1f);
        private static readonly Color Amber = new Color(0.82f, 0.56f, 0.04f, 1f);
        private static readonly Color Custom = new Color(0.55f, 0.32f, 0.85f);

        // The chain only has to be parsed and measured once per map: the list re-reads its rows
        // on every refresh. Keyed by the entry's contents rather than its print, so a map edited
        // on disk is read its own way again.
        private static readonly Dictionary<string, ChainFacts> Facts = new Dictionary<string, ChainFacts>();

        /// <summary>What a saved map's chain comes out as, for the list and the detail panel to share.</summary>
        private sealed class ChainFacts
        {
            /// <summary>
            /// Null when neither the Variants nor the Choices string holds a chain line that
            /// parses. In that case Shown stays null and Hidden stays empty.
            /// </summary>
            internal List<ChainBlock> Blocks;
            internal List<ChainBlock> Shown;                       // Blocks bar the hidden ones
            /// <summary>
            /// Holds block indexes into Blocks, not the blocks themselves. ChainText tests each
            /// position against it.
            /// </summary>
            internal HashSet<int> Hidden = new HashSet<int>();
            /// <summary>
            /// Stays -1 when the line does not build or measuring threw, so callers show a height
            /// only when it is 0 or more.
            /// </summary>
            internal int Meters = -1;
            internal bool Buildable;                               // the chain is buildable in this build
            internal int Rests;                                    // how many sections carry a rest
            internal bool Outdated;                                // this build has another height layout than the map
            internal bool Line;                                    // It IS a chain line - also true when it won't build
            /// <summary>
            /// Feeds the warning badge on both saved and offered rows. ShowDetail picks the
            /// matching warning text on its own.
            /// </summary>
            internal bool Warn => Outdated || (Line && !Buildable);
        }

        /// <summary>
        /// Chooses the status line colour in Say. Busy and Warn both map to amber.
        /// </summary>
        private enum Tone
        {
            Busy,
            Good,
            Warn,
            Bad
        }

        private FinalAscentSetupWindow _window;
        private TextMeshProUGUI _status;
        /// <summary>
        /// Decides which list _selected indexes: _offers in import mode, _saved otherwise.
        /// </summary>
        private bool _importMode;
        private Button _modeSaved;
        private Button _modeImport;
        private RectTransform _content;
        private ScrollRect _scroll;
        private TextMeshProUGUI _empty;
        private GameObject _detail;
        private TextMeshProUGUI _title;
        private TMP_InputField _name;
        private Button _star;
        private Image _starIcon;
        private TextMeshProUGUI _info;
        private GameObject _warnRow;
        private TextMeshProUGUI _warnText;
        private TextMeshProUGUI _hint;
        private Button _export;
        private Toggle _withLight;
        private Button _delete;
        private TextMeshProUGUI _deleteLabel;
        private Button _import;
        /// <summary>
        /// Row GameObjects in list order, so _rows[i] belongs to list index i. PaintRows relies on
        /// this to mark the picked one.
        /// </summary>
        private readonly List<GameObject> _rows = new List<GameObject>();
        private List<FinalAscentMapCache.Entry> _saved = new List<FinalAscentMapCache.Entry>();
        private List<FinalAscentMapTransfer.Offer> _offers = new List<FinalAscentMapTransfer.Offer>();
        /// <summary>
        /// -1 means nothing picked. Refresh clamps the index to the current list and falls back to
        /// 0 when the list is not empty.
        /// </summary>
        private int _selected = -1;
        /// <summary>
        /// Non-null from the start of a task until Update collects its result. Busy is derived from
        /// these two fields alone.
        /// </summary>
        private Task<string> _exporting;
        private Task<FinalAscentMapTransfer.Outcome> _importing;
        /// <summary>
        /// One-shot selection hint read by the next Refresh and then cleared. Delete sets it to the
        /// neighbouring map and a finished import sets it to the new map.
        /// </summary>
        private string _importedPrint;
        /// <summary>
        /// Unscaled time of the first delete click. Starting at -10 ensures that, at any time from
        /// zero on, the next click only arms the button.
        /// </summary>
        private float _deleteArmed = -10f;

        /// <summary>True when a saved map is picked and nothing is being exported or imported.</summary>
        private bool _builder;

        /// <summary>
        /// Whether the setup window is in builder mode (the maps are chain lines to build). A
        /// change re-lists the rows once the page is built, so their facts follow the mode.
        /// </summary>
        internal bool Builder
        {
            get { return _builder; }
            set
            {
                // Setting the same value again does nothing, so no needless rebuild of the rows
                // happens.
                if (_builder == value) return;
                _builder = value;
                // _content exists only after Build, so a value set earlier is just stored and
                // takes effect at the first Open.
                if (_content != null) Refresh();
            }
        }

        /// <summary>
        /// Reads as true only for a picked saved map while no task runs. Play repeats the same
        /// checks before launching.
        /// </summary>
        internal bool CanPlay => !_importMode && Selected != null && !Busy;

        private bool Busy => _exporting != null || _importing != null;

        /// <summary>
        /// Yields null in import mode whatever _selected holds, so the saved-map actions cannot act
        /// on an offer index.
        /// </summary>
        private FinalAscentMapCache.Entry Selected =>
            !_importMode && _selected >= 0 && _selected < _saved.Count ? _saved[_selected] : null;

        private FinalAscentMapTransfer.Offer SelectedOffer =>
            _importMode && _selected >= 0 && _selected < _offers.Count ? _offers[_selected] : null;

        // ---------------------------------------------------------------------- build / layout ---

        internal void Build(FinalAscentSetupWindow window, TextMeshProUGUI status, float top)
        {
            // Stores the window for FooterChanged and LaunchMap and the shared status label for
            // Say. Every position below is derived from top.
            _window = window;
            _status = status;
            var h = transform;
            // The tab row sits 272 below top. With top = 500 that gives tabY = 228, and the list
            // starts at 186.
            var tabY = top - 272f;
            _modeSaved = Pill(h, -580f, tabY, 220f, FinalAscentGlyphs.Map(), "maps.saved", "tip.maps.saved");
            _modeSaved.onClick.AddListener(() => SetMode(false));
            _modeImport = Pill(h, -350f, tabY, 220f, FinalAscentGlyphs.Import(), "maps.import", "tip.maps.import");
            _modeImport.onClick.AddListener(() => SetMode(true));
            var folder = IconButton(h, 0f, tabY, 56f, 52f, FinalAscentGlyphs.Folder(), null,
                FinalAscentUiKit.Inset, FinalAscentUiKit.Ink);
            folder.onClick.AddListener(OpenFolder);
            FinalAscentTip.Attach(folder.gameObject, "tip.maps.folder");
            var refresh = IconButton(h, 62f, tabY, 56f, 52f, FinalAscentGlyphs.Refresh(), null,
                FinalAscentUiKit.Inset, FinalAscentUiKit.Ink);
            refresh.onClick.AddListener(Refresh);
            FinalAscentTip.Attach(refresh.gameObject, "tip.maps.refresh");

            var listTop = tabY - 42f;
            // With top = 500, bottom is -286, so Place gets centre y = (186 + -286) / 2 = -50 and
            // height 472.
            var bottom = -top + 214f;
            var list = FinalAscentUiKit.Node("List", h);
            FinalAscentUiKit.Place(list, ListLeft + ListWidth * 0.5f, (listTop + bottom) * 0.5f, ListWidth, listTop - bottom);
            FinalAscentUiKit.Box(list, new Color(0f, 0f, 0f, 0.05f));

            // Rows are clipped, so a long list scrolls instead of running into the buttons below.
            var viewport = FinalAscentUiKit.Node("Viewport", list.transform);
            // The 6 unit inset keeps the rows off the list's tinted border. The rect returned here
            // becomes the ScrollRect's viewport.
            var window0 = FinalAscentUiKit.Stretch(viewport, 6f, 6f, 6f, 6f);
            viewport.AddComponent<RectMask2D>();
            // A fully transparent graphic that still takes raycasts, so a wheel or drag over the
            // empty space below the rows still reaches the ScrollRect.
            FinalAscentUiKit.Box(viewport, new Color(1f, 1f, 1f, 0f)).raycastTarget = true;   // scroll surface
            var content = FinalAscentUiKit.Node("Content", viewport.transform);
            _content = FinalAscentUiKit.Rect(content);
            // Top-stretched with a top pivot: the width follows the viewport, rows stack downward
            // from y = 0, and FillRows only has to set the height.
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            _content.anchoredPosition = Vector2.zero;
            _content.sizeDelta = new Vector2(0f, 0f);
            _scroll = list.AddComponent<ScrollRect>();
            _scroll.content = _content;
            _scroll.viewport = window0;
            _scroll.horizontal = false;
            // Clamped stops the list from being dragged past its ends. Vertical only, since rows
            // always fit the width.
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            _scroll.scrollSensitivity = 40f;
            // Covers the list area and shows a "nothing here" text. FillRows blanks it whenever
            // there are rows.
            _empty = FinalAscentUiKit.Label(list.transform, "", 28f, TextAlignmentOptions.Center, FinalAscentUiKit.InkDim);
            FinalAscentUiKit.Stretch(_empty.gameObject, 40f, 20f, 40f, 20f);

            // ---- detail panel ----
            _detail = FinalAscentUiKit.Node("Detail", h);
            FinalAscentUiKit.Stretch(_detail, 0f, 0f, 0f, 0f);
            var d = _detail.transform;
            var dx = DetailLeft + DetailWidth * 0.5f;
            // The title label and the name input share one spot. ShowDetail shows the label only
            // for offers and the input only for saved maps.
            _title = FinalAscentUiKit.Label(d, "", 38f, TextAlignmentOptions.MidlineLeft, FinalAscentUiKit.Ink);
            FinalAscentUiKit.Place(_title.gameObject, dx, tabY, DetailWidth, 66f);
            OneLine(_title);
            _name = FinalAscentUiKit.Input(d, dx - 34f, tabY, DetailWidth - 68f, 62f);
            _name.contentType = TMP_InputField.ContentType.Standard;
            _name.lineType = TMP_InputField.LineType.SingleLine;
            // Single line, at most 32 characters, no rich text, so a typed name cannot carry
            // formatting tags into the field.
            _name.characterLimit = 32;
            _name.textComponent.textWrappingMode = TextWrappingModes.NoWrap;
            _name.textComponent.richText = false;
            var namePlace = FinalAscentUiKit.Label(_name.textViewport, FinalAscentText.Get("maps.name.hint"),
                30f, TextAlignmentOptions.MidlineLeft, FinalAscentUiKit.InkDim);
            FinalAscentUiKit.Stretch(namePlace.gameObject, 0f, 0f, 0f, 0f);
            OneLine(namePlace);
            _name.placeholder = namePlace;
            // The rename is applied only when editing ends, not on every keystroke.
            _name.onEndEdit.AddListener(Rename);
            FinalAscentTip.Attach(_name.gameObject, "tip.maps.name");
            _star = IconButton(d, DetailLeft + 531f, tabY, 58f, 58f, FinalAscentGlyphs.StarOutline(),
                null, FinalAscentUiKit.Inset, FinalAscentUiKit.InkDim);
            // IconButton names its glyph child "Icon". That is how the star's image is found here
            // to swap outline and filled star later.
            var starIcon = _star.transform.Find("Icon");
            _starIcon = starIcon.GetComponent<Image>();
            _star.onClick.AddListener(ToggleStar);
            FinalAscentTip.Attach(_star.gameObject, "tip.maps.star");

            _info = FinalAscentUiKit.Label(d, "", 25f, TextAlignmentOptions.TopLeft, FinalAscentUiKit.Ink);
            _info.richText = true;
            var infoTop = tabY - 36f;
            // Ends 290 above the bottom, which leaves room for the warning row at 256 and the
            // button row at 206.
            var infoBottom = -top + 290f;
            FinalAscentUiKit.Place(_info.gameObject, dx, (infoTop + infoBottom) * 0.5f, DetailWidth, infoTop - infoBottom);

            _warnRow = FinalAscentUiKit.Node("Warn", d);
            // Hidden by ShowDetail on each pass and shown again by Warn only when there is
            // something to warn about.
            FinalAscentUiKit.Place(_warnRow, dx, -top + 256f, DetailWidth, 60f);
            var warnIcon = FinalAscentUiKit.Node("Icon", _warnRow.transform);
            FinalAscentUiKit.Place(warnIcon, -258f, 0f, 38f, 38f);
            var wi = warnIcon.AddComponent<Image>();
            wi.sprite = FinalAscentGlyphs.Warn();
            wi.color = FinalAscentUiKit.Orange;
            wi.raycastTarget = false;
            _warnText = FinalAscentUiKit.Label(_warnRow.transform, "", 21f, TextAlignmentOptions.MidlineLeft, FinalAscentUiKit.Ink);
            FinalAscentUiKit.Stretch(_warnText.gameObject, 54f, 0f, 0f, 0f);

            _hint = FinalAscentUiKit.Label(d, "", 28f, TextAlignmentOptions.Center, FinalAscentUiKit.InkDim);
            FinalAscentUiKit.Place(_hint.gameObject, dx, 0f, DetailWidth, 200f);

            // One row holds export, the light checkbox and delete for saved maps. The import
            // button takes the same row in import mode.
            var y = -top + 206f;
            _export = IconButton(d, DetailLeft + 110f, y, 220f, 58f, FinalAscentGlyphs.Export(),
                FinalAscentText.Get("maps.export"), FinalAscentUiKit.Blue, Color.white);
            _export.onClick.AddListener(StartExport);
            FinalAscentTip.Attach(_export.gameObject, "tip.maps.export");
            _withLight = FinalAscentUiKit.Check(d, DetailLeft + 360f, y, 250f, 46f, FinalAscentText.Get("maps.export.light"), 24f);
            FinalAscentUiKit.SetCheck(_withLight, false);
            FinalAscentTip.Attach(_withLight.gameObject, "tip.maps.export.light");
            _delete = IconButton(d, DetailLeft + 531f, y, 58f, 58f, FinalAscentGlyphs.Trash(), null,
                FinalAscentUiKit.Inset, FinalAscentUiKit.Accent);
            // The confirmation word is parented to the trash button and placed 110 units to its
            // left. ArmDelete only toggles its visibility.
            _deleteLabel = FinalAscentUiKit.Label(_delete.transform, FinalAscentText.Get("maps.delete.sure"),
                22f, TextAlignmentOptions.Right, FinalAscentUiKit.Accent);
            FinalAscentUiKit.Place(_deleteLabel.gameObject, -110f, 0f, 150f, 40f);
            _deleteLabel.gameObject.SetActive(false);
            _delete.onClick.AddListener(Delete);
            FinalAscentTip.Attach(_delete.gameObject, "tip.maps.delete");

            // Sits on the same row as export. ShowDetail never shows both, since one needs saved
            // mode and the other import mode.
            _import = IconButton(d, DetailLeft + 140f, y, 280f, 58f, FinalAscentGlyphs.Import(),
                FinalAscentText.Get("maps.import.do"), FinalAscentUiKit.Blue, Color.white);
            _import.onClick.AddListener(StartImport);
            FinalAscentTip.Attach(_import.gameObject, "tip.maps.import.do");
        }

        /// <summary>A push button with a glyph, and a caption beside it when one is given.</summary>
        internal static Button IconButton(Transform parent, float x, float y, float w, float h, Sprite glyph,
            string caption, Color face, Color ink)
        {
            // The caption font is 0.46 of the height and the glyph is 0.56 of it. A null caption
            // becomes "" so that Push receives a string.
            var button = FinalAscentUiKit.Push(parent, x, y, w, h, caption ?? "", face, ink, h * 0.46f);
            var size = h * 0.56f;
            var icon = FinalAscentUiKit.Node("Icon", button.transform);
            var image = icon.AddComponent<Image>();
            image.sprite = glyph;
            image.color = ink;
            image.raycastTarget = false;
            var label = button.GetComponentInChildren<TextMeshProUGUI>(true);
            if (string.IsNullOrEmpty(caption))
            {
                FinalAscentUiKit.Place(icon, 0f, 0f, size, size);
                label.gameObject.SetActive(false);
            }
            else
            {
                // With w = 220 and h = 58: size = 32.48 and the icon centre is at -110 + 11.6 +
                // 16.24 = -82.16. The label then starts 49.88 from the left and stops 11.6 from
                // the right.
                FinalAscentUiKit.Place(icon, -w * 0.5f + h * 0.2f + size * 0.5f, 0f, size, size);
                FinalAscentUiKit.Stretch(label.gameObject, h * 0.3f + size, 0f, h * 0.2f, 0f);
                OneLine(label);
            }
            return button;
        }

        private static Button Pill(Transform parent, float x, float y, float w, Sprite glyph, string key, string tip)
        {
            var button = IconButton(parent, x, y, w, 52f, glyph, FinalAscentText.Get(key),
                FinalAscentUiKit.Inset, FinalAscentUiKit.Ink);
            FinalAscentTip.Attach(button.gameObject, tip);
            return button;
        }

        /// <summary>
        /// Recolours a toggle-style button: the blue face and white ink show the active state. A
        /// null button is ignored.
        /// </summary>
        internal static void Paint(Button button, bool active)
        {
            if (button == null)
            {
                return;
            }
            var face = active ? FinalAscentUiKit.Blue : FinalAscentUiKit.Inset;
            var ink = active ? Color.white : FinalAscentUiKit.Ink;
            button.targetGraphic.color = face;
            foreach (var graphic in button.GetComponentsInChildren<Graphic>(true))
            {
                if (graphic == button.targetGraphic)
                {
                    continue;
                }
                // Only text and children named "Icon" take the ink colour. Any other graphic under
                // the button keeps its own colour.
                if (graphic is TextMeshProUGUI || graphic.name == "Icon")
                {
                    graphic.color = ink;
                }
            }
        }

        private static void OneLine(TextMeshProUGUI label)
        {
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
        }

        internal void Open()
        {
            Refresh();
        }

        /// <summary>
        /// The old index meant nothing in the other list, so the selection is cleared before
        /// Refresh picks again.
        /// </summary>
        private void SetMode(bool import)
        {
            if (_importMode == import)
            {
                return;
            }
            _importMode = import;
            _selected = -1;
            Refresh();
        }

        private void Refresh()
        {
            // Read before _saved is replaced, because Selected indexes the old list. A pending
            // _importedPrint wins over the current pick.
            var keepPrint = _importedPrint ?? (Selected != null ? Selected.Print : null);
            _importedPrint = null;
            if (_importMode)
            {
                _offers = FinalAscentMapTransfer.Offers();
            }
            else
            {
                _saved = FinalAscentMapCache.Entries();
                // Finds the remembered map by print even after the list order changed. If it is
                // gone the result is -1, and the first row is picked below. Offers keep their
                // plain index instead.
                _selected = keepPrint != null
                    ? _saved.FindIndex(e => e.Print == keepPrint) : _selected;
            }
            var count = _importMode ? _offers.Count : _saved.Count;
            // The list may have shrunk on disk. An index past its end is dropped, and a non-empty
            // list then falls back to row 0.
            if (_selected >= count)
            {
                _selected = -1;
            }
            if (_selected < 0 && count > 0)
            {
                _selected = 0;
            }
            Paint(_modeSaved, !_importMode);
            Paint(_modeImport, _importMode);
            FillRows();
            ShowDetail();
        }

        /// <summary>
        /// Every row is destroyed and rebuilt, so badges and texts always match the freshly read
        /// list.
        /// </summary>
        private void FillRows()
        {
            foreach (var old in _rows)
            {
                Destroy(old);
            }
            _rows.Clear();
            var count = _importMode ? _offers.Count : _saved.Count;
            for (var i = 0; i < count; i++)
            {
                _rows.Add(_importMode ? OfferRow(i, _offers[i]) : SavedRow(i, _saved[i]));
            }
            // Count times RowHeight: 5 rows make the content 440 tall, and the ScrollRect scrolls
            // only once that exceeds the viewport.
            _content.sizeDelta = new Vector2(0f, count * RowHeight);
            _empty.text = count > 0 ? ""
                : FinalAscentText.Get(_importMode ? "maps.empty.import" : "maps.empty.saved");
            PaintRows();
        }

        // -------------------------------------------------------------- rows & detail ----------

        private GameObject SavedRow(int index, FinalAscentMapCache.Entry entry)
        {
            // A saved row warns for a foreign map or when its chain facts warn. "imported" in
            // Origin adds the import badge, and a non-empty Custom adds the custom tag.
            var row = Row(index, Head(entry), Below(entry), When(entry.Date));
            Badges(row.transform, entry.HasLight, entry.Origin == "imported",
                entry.Foreign || FactsOf(entry).Warn, entry.Star, custom: entry.Custom.Length > 0);
            return row;
        }

        private GameObject OfferRow(int index, FinalAscentMapTransfer.Offer offer)
        {
            var name = Path.GetFileName(offer.Path);
            if (offer.Info == null)
            {
                // An unreadable file has no Info: the row shows its file name, the problem text
                // (or a generic format message) and no time, with only a warning badge.
                var bad = Row(index, name, FinalAscentText.Get(offer.Problem ?? "maps.bad.format"), "");
                Badges(bad.transform, false, false, true, false);
                return bad;
            }
            var row = Row(index, Head(offer.Info), Below(offer.Info), When(offer.Exported));
            // The offer row warns on any offer problem, a foreign map or a chain warning. It also
            // shows known and fresh flags, and the light badge when the file carries light bytes.
            Badges(row.transform, offer.LightBytes > 0, false,
                offer.Problem != null || offer.Info.Foreign
                || FactsOf(offer.Info).Warn, false, offer.Known, offer.Fresh, offer.Info.Custom.Length > 0);
            return row;
        }

        /// <summary>One map card: a panel with a bold title, a line under it and the
        /// time pinned at the right.</summary>
        private GameObject Row(int index, string head, string line, string when)
        {
            var row = FinalAscentUiKit.Node("Row", _content);
            var rect = FinalAscentUiKit.Rect(row);
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            // Card i starts i * 88 below the content top. Card 2, for example, spans -176 to -258.
            rect.anchoredPosition = new Vector2(0f, -index * RowHeight);
            rect.sizeDelta = new Vector2(0f, RowHeight - 6f);
            var back = FinalAscentUiKit.Box(row, FinalAscentUiKit.Inset);
            var button = row.AddComponent<Button>();
            button.targetGraphic = back;
            button.colors = FinalAscentUiKit.Tint();
            var picked = index;
            // Each card's click passes its own list index to Pick.
            button.onClick.AddListener(() => Pick(picked));
            FinalAscentClickSound.Attach(row);

            // The left edge band marks the picked row.
            var mark = FinalAscentUiKit.Node("Mark", row.transform);
            var markRect = FinalAscentUiKit.Rect(mark);
            markRect.anchorMin = new Vector2(0f, 0f);
            markRect.anchorMax = new Vector2(0f, 1f);
            markRect.pivot = new Vector2(0f, 0.5f);
            markRect.sizeDelta = new Vector2(8f, 0f);
            markRect.anchoredPosition = Vector2.zero;
            FinalAscentUiKit.Box(mark, FinalAscentUiKit.Blue).raycastTarget = false;
            mark.SetActive(false);

            var title = FinalAscentUiKit.Label(row.transform, head, 28f, TextAlignmentOptions.MidlineLeft, FinalAscentUiKit.Ink);
            // The title stops 200 short of the right edge and the stamp starts 400 from the left.
            // Both sit in the upper part of the card above the sub line.
            FinalAscentUiKit.Stretch(title.gameObject, 22f, 38f, 200f, 2f);
            OneLine(title);
            var stamp = FinalAscentUiKit.Label(row.transform, when, 22f, TextAlignmentOptions.MidlineRight, FinalAscentUiKit.InkDim);
            FinalAscentUiKit.Stretch(stamp.gameObject, 400f, 38f, 16f, 2f);
            OneLine(stamp);
            var sub = FinalAscentUiKit.Label(row.transform, line, 20f, TextAlignmentOptions.MidlineLeft, FinalAscentUiKit.InkDim);
            // The sub line stops DetailLeft (130) short of the right edge, which leaves the badge
            // strip along the bottom right clear.
            FinalAscentUiKit.Stretch(sub.gameObject, 22f, 2f, DetailLeft, 46f);
            OneLine(sub);
            return row;
        }

        private static string Head(FinalAscentMapCache.Entry entry)
        {
            // An untitled map is named by its seed instead.
            if (entry.Title.Length > 0)
            {
                return Name(entry.Title);
            }
            return FinalAscentText.Format("maps.seed", entry.Seed);
        }

        private static string Below(FinalAscentMapCache.Entry entry)
        {
            var facts = FactsOf(entry);
            // Without a parsed chain the line falls back to the picked variant labels. With one it
            // shows the height, when measured, followed by the folded chain.
            var chain = facts.Blocks == null
                ? Summary(entry.Choices, null)
                : FinalAscentText.Format("maps.chain",
                    (facts.Meters >= 0 ? FinalAscentText.Format("chain.height",
                        FinalAscentSetupWindow.Thousands(facts.Meters)) + Dot : "")
                    + ChainText(facts, ", "));
            // For an untitled map the head already names the seed, so the seed is not repeated
            // here.
            if (entry.Title.Length <= 0)
            {
                return chain;
            }
            return FinalAscentText.Format("maps.seed", entry.Seed) + "  -  " + chain;
        }

        private void Rename(string text)
        {
            var entry = Selected;
            if (entry == null)
            {
                return;
            }
            // The cleaned text is what gets compared and stored. A name that cleans to the current
            // title changes nothing.
            var title = FinalAscentMapTransfer.Clean(text);
            if (Busy || title == entry.Title)
            {
                // Puts the stored title back into the field without raising its events, which also
                // undoes edits typed while a task runs.
                _name.SetTextWithoutNotify(entry.Title);
                return;
            }
            FinalAscentMapCache.Rename(entry, title);
            Refresh();
        }

        private void ToggleStar()
        {
            var entry = Selected;
            if (entry == null || Busy)
            {
                return;
            }
            // Flips the stored star and then refreshes, so the row badge and the detail icon both
            // pick up the new state.
            FinalAscentMapCache.Mark(entry, !entry.Star);
            Refresh();
        }

        /// <summary>A row's badges, lined up from its right edge.</summary>
        private static void Badges(Transform row, bool light, bool imported, bool warn,
            bool star, bool known = false, bool fresh = false, bool custom = false)
        {
            // Starts 22 from the row's right edge and moves left as each badge is placed, so the
            // order of the checks is the order from right to left.
            float x = -22f;
            if (star) { Badge(row, ref x, FinalAscentGlyphs.Star(), Gold); }
            if (warn) { Badge(row, ref x, FinalAscentGlyphs.Warn(), FinalAscentUiKit.Orange); }
            if (known) { Badge(row, ref x, FinalAscentGlyphs.Check(), Green); }
            if (fresh) { NewTag(row, ref x); }
            if (custom) { CustomTag(row, ref x); }
            if (imported) { Badge(row, ref x, FinalAscentGlyphs.Import(), FinalAscentUiKit.InkDim); }
            if (light) { Badge(row, ref x, FinalAscentGlyphs.Bulb(), FinalAscentUiKit.InkDim); }
        }

        private static void Badge(Transform row, ref float x, Sprite glyph, Color ink)
        {
            var b = FinalAscentUiKit.Node("Badge", row);
            var rect = FinalAscentUiKit.Rect(b);
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(x, 24f);
            rect.sizeDelta = new Vector2(28f, 28f);
            var image = b.AddComponent<Image>();
            image.sprite = glyph;
            image.color = ink;
            image.raycastTarget = false;
            // Each glyph is 28 wide and the next one is placed 34 further left: star at -22,
            // warning at -56, and so on.
            x -= 34f;
        }

        /// <summary>A badge carrying the word, for readings a lone glyph is too easy to miss.</summary>
        private static void NewTag(Transform row, ref float x)
        {
            var tag = FinalAscentUiKit.Node("New", row);
            var rect = FinalAscentUiKit.Rect(tag);
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            const float w = 58f;
            // Centred at x + 14 - 29, so its right edge lands where a 28 unit glyph's right edge
            // would (x + 14). It then uses 58 plus a 6 unit gap.
            rect.anchoredPosition = new Vector2(x + 14f - 29f, 24f);
            rect.sizeDelta = new Vector2(w, 26f);
            FinalAscentUiKit.Box(tag, FinalAscentUiKit.Orange).raycastTarget = false;
            var label = FinalAscentUiKit.Label(tag.transform, FinalAscentText.Get("maps.new"), 17f,
                TextAlignmentOptions.Center, Color.white);
            label.fontStyle = FontStyles.Bold;
            FinalAscentUiKit.Stretch(label.gameObject, 0f, 0f, 0f, 0f);
            OneLine(label);
            x -= w + 6f;
        }

        private static void CustomTag(Transform row, ref float x)
        {
            var tag = FinalAscentUiKit.Node("Custom", row);
            var rect = FinalAscentUiKit.Rect(tag);
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            FinalAscentUiKit.Box(tag, Custom).raycastTarget = false;
            var label = FinalAscentUiKit.Label(tag.transform, FinalAscentText.Get("ascent.custom"), 17f,
                TextAlignmentOptions.Center, Color.white);
            label.fontStyle = FontStyles.Bold;
            FinalAscentUiKit.Stretch(label.gameObject, 0f, 0f, 0f, 0f);
            OneLine(label);
            // The width follows the measured text plus 16 of padding. It is centred the same
            // right-aligned way as NewTag and moves x by its width plus 6.
            var width = Mathf.Ceil(label.GetPreferredValues(label.text).x) + 16f;
            rect.anchoredPosition = new Vector2(x + 14f - width * 0.5f, 24f);
            rect.sizeDelta = new Vector2(width, 26f);
            x -= width + 6f;
        }

        private void Pick(int index)
        {
            _selected = index;
            // Picking any row disarms a pending delete, so a second click can never remove a
            // different map than the first one armed.
            _deleteArmed = -10f;
            PaintRows();
            ShowDetail();
        }

        private void PaintRows()
        {
            for (var i = 0; i < _rows.Count; i++)
            {
                var image = _rows[i].GetComponent<Image>();
                var picked = i == _selected;
                // The picked card gets a lighter grey face and its left band. Every other card
                // returns to the plain inset colour.
                image.color = picked ? new Color(0.74f, 0.74f, 0.76f, 1f) : FinalAscentUiKit.Inset;
                var mark = _rows[i].transform.Find("Mark");
                mark.gameObject.SetActive(picked);
            }
            FinalAscentAccent.Refresh();
        }

        private void ShowDetail()
        {
            // In import mode the map data comes from the offer's Info, which is null for an
            // unreadable file. "any" therefore tracks the offer there and the map entry elsewhere.
            var entry = _importMode ? SelectedOffer?.Info : Selected;
            var offer = SelectedOffer;
            var any = _importMode ? offer != null : entry != null;

            // Every control is set up for the current mode and selection before any text is
            // filled, so leftovers from the other mode are hidden.
            _title.gameObject.SetActive(any && _importMode);
            _name.gameObject.SetActive(any && !_importMode);
            _star.gameObject.SetActive(any && !_importMode);
            _info.gameObject.SetActive(any);
            _hint.gameObject.SetActive(!any);
            _hint.text = FinalAscentText.Get("maps.pick");

            _export.gameObject.SetActive(!_importMode && entry != null);
            _withLight.gameObject.SetActive(!_importMode && entry != null);
            _delete.gameObject.SetActive(!_importMode && entry != null);
            _import.gameObject.SetActive(_importMode && offer != null);
            // The warning row is reset here. At most one Warn call below turns it back on.
            _warnRow.SetActive(false);
            FinalAscentAccent.Refresh();

            if (!any)
            {
                _window.FooterChanged();
                return;
            }
            // Reached only for an offer that could not be read: it shows just the file name and
            // the problem, and import stays disabled.
            if (entry == null)
            {
                _title.text = Path.GetFileName(offer.Path);
                _info.text = "";
                Warn(FinalAscentText.Get(offer.Problem ?? "maps.bad.format"));
                _import.interactable = false;
                _window.FooterChanged();
                return;
            }
            _title.text = entry.Title.Length > 0 ? Name(entry.Title)
                : FinalAscentText.Format("maps.seed", entry.Seed);
            // Filled without events, so showing a map does not count as a rename.
            _name.SetTextWithoutNotify(entry.Title);
            _name.interactable = !Busy;
            _starIcon.sprite = entry.Star ? FinalAscentGlyphs.Star() : FinalAscentGlyphs.StarOutline();
            _starIcon.color = entry.Star ? Gold : FinalAscentUiKit.InkDim;
            _star.interactable = !Busy;

            var lines = new List<string>();
            // The first line joins the seed and where the map came from. An offer always reads as
            // coming from a file.
            lines.Add(Dim(FinalAscentText.Format("maps.seed", entry.Seed) + ", "
                + FinalAscentText.Get(_importMode ? "maps.origin.file" : OriginKey(entry.Origin))));
            if (entry.Maker.Length > 0)
            {
                lines.Add(FinalAscentText.Format("maps.maker", Name(entry.Maker)));
            }
            if (entry.From.Length > 0)
            {
                lines.Add(FinalAscentText.Format("maps.from", Name(entry.From)));
            }
            lines.Add(FinalAscentText.Format("maps.date", When(entry.Date)));
            var facts = FactsOf(entry);
            var chain = facts.Blocks;
            if (chain != null)
            {
                lines.Add(FinalAscentText.Format("maps.chain", ChainText(facts, " > ")));
                // The count, height and rests line appears only when the chain was measured, so an
                // unbuildable chain shows its blocks but no stats.
                if (facts.Meters >= 0)
                {
                    var stats = FinalAscentText.Format("maps.chain.facts", chain.Count,
                        FinalAscentSetupWindow.Thousands(facts.Meters));
                    if (facts.Rests > 0)
                    {
                        stats += Dot + FinalAscentText.Format("maps.chain.rests", facts.Rests);
                    }
                    lines.Add(Dim(stats));
                }
            }
            // Passing the visible blocks lists only the variants of biomes the chain actually
            // uses. With no chain, Shown is null and every picked variant appears.
            foreach (var variant in Variants(entry.Choices, facts.Shown))
            {
                lines.Add(Dim(variant.Key + ":") + " " + variant.Value);
            }
            // The text key may resolve to an empty string, in which case no light line is added.
            var light = FinalAscentText.Optional((_importMode ? offer.LightBytes > 0 : entry.HasLight)
                ? "maps.light.yes" : "maps.light.no");
            if (light.Length > 0)
            {
                lines.Add(light);
            }
            if (_importMode && offer.Known)
            {
                lines.Add(Dim(FinalAscentText.Get("maps.known")));
            }
            _info.text = string.Join("\n", lines);

            // Only the first matching warning is shown, in this order: a file problem, an
            // unbuildable chain, an outdated height layout, a map from another mod or game.
            if (_importMode && offer.Problem != null)
            {
                Warn(FinalAscentText.Get(offer.Problem));
            }
            else if (facts.Line && !facts.Buildable)
            {
                Warn(FinalAscentText.Get("maps.bad.chain"));
            }
            else if (facts.Outdated)
            {
                Warn(FinalAscentText.Get("swap.maplayout"));
            }
            else if (entry.Foreign)
            {
                Warn(FinalAscentText.Format("maps.foreign", Name(entry.Mod), Name(entry.Game),
                    "3.0.4", FinalAscentMapCache.GameStamp));
            }

            // An offer with a problem cannot be imported. A saved map without light forces the
            // light checkbox off and disabled.
            if (_importMode)
            {
                _import.interactable = offer.Problem == null && !Busy;
            }
            else
            {
                _export.interactable = !Busy;
                _withLight.interactable = entry.HasLight && !Busy;
                if (!entry.HasLight)
                {
                    FinalAscentUiKit.SetCheck(_withLight, false);
                }
                _delete.interactable = !Busy;
                // Any redraw of a saved map disarms delete, including the one right after export
                // or import starts.
                _deleteArmed = -10f;
                ArmDelete(false);
            }
            _window.FooterChanged();
        }

        private void Warn(string text)
        {
            _warnRow.SetActive(true);
            _warnText.text = text;
        }

        private static string OriginKey(string origin)
        {
            // Any origin other than "imported" or "guest" is treated as the player's own map.
            return origin == "imported" ? "maps.origin.imported"
                : origin == "guest" ? "maps.origin.guest" : "maps.origin.own";
        }

        /// <summary>A secondary detail line, dimmed so the map's own facts stand out.</summary>
        private static string Dim(string text)
        {
            return "<color=#77777D>" + text + "</color>";
        }

        private static string Name(string name)
        {
            // A name that cleans to nothing shows a generic unknown text instead of an empty gap.
            var clean = FinalAscentMapTransfer.Clean(name);
            if (clean.Length == 0)
            {
                return FinalAscentText.Get("maps.unknown");
            }
            // A stored name renders literally, never as rich text tags.
            return "<noparse>" + clean + "</noparse>";
        }

        private static string When(DateTime utc)
        {
            // Converted from UTC to local time and formatted with the invariant culture, so the
            // layout does not change with the player's locale. Two spaces separate the date from
            // the time.
            return utc.ToLocalTime().ToString("yyyy-MM-dd  HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>The chain line a map carries, parsed into blocks.</summary>
        private static List<ChainBlock> ChainOf(FinalAscentMapCache.Entry entry)
        {
            // The chain line is looked for in Variants first and then in Choices. The result is
            // null when neither holds one or parsing fails.
            var line = FinalAscentChain.InLine(entry.Variants) ?? FinalAscentChain.InLine(entry.Choices);
            List<ChainBlock> blocks;
            return line != null && FinalAscentChain.TryParse(line, out blocks) ? blocks : null;
        }

        /// <summary>A saved map's chain, parsed and measured once.</summary>
        private static ChainFacts FactsOf(FinalAscentMapCache.Entry entry)
        {
            // The key joins print, variants, choices and layout, so a change to any of them gives
            // a new key and a fresh parse.
            var key = entry.Print + "\n" + entry.Variants + "\n" + entry.Choices + "\n" + entry.Layout;
            if (Facts.TryGetValue(key, out var facts))
            {
                return facts;
            }
            facts = new ChainFacts { Blocks = ChainOf(entry) };
            if (facts.Blocks != null)
            {
                // Hidden blocks are kept in Blocks (ChainText shows them as hidden) but left out
                // of Shown, which filters the variant list.
                facts.Hidden = FinalAscentChain.HiddenIn(entry.Variants, facts.Blocks);
                facts.Shown = new List<ChainBlock>(facts.Blocks.Count);
                for (var b = 0; b < facts.Blocks.Count; b++)
                {
                    var block = facts.Blocks[b];
                    if (!facts.Hidden.Contains(b))
                    {
                        facts.Shown.Add(block);
                    }
                    // Rests count only built-in blocks (no Mod) with a non-zero Scale whose kind
                    // and percent carry a rest. Hidden blocks are counted too.
                    if (block.Mod == null && block.Scale != 0
                        && FinalAscentGrow.HasRest(block.Kind, block.Percent))
                    {
                        facts.Rests++;
                    }
                }
            }
            // Line depends on Variants alone, so a chain found only in Choices is listed but never
            // measured or flagged as unbuildable.
            facts.Line = FinalAscentChain.InLine(entry.Variants) != null;
            if (facts.Line)
            {
                try
                {
                    var chain = FinalAscentChain.FromLine(entry.Variants);
                    facts.Buildable = chain != null;
                    if (chain != null)
                    {
                        facts.Meters = FinalAscentChain.ClimbMetres(FinalAscentChain.CostOf(chain));
                        // Outdated compares this build's layout for the chain with the one stored
                        // in the entry. It is only worked out for a chain that builds.
                        facts.Outdated = FinalAscentMapCache.LayoutOf(chain) != entry.Layout;
                    }
                }
                catch (Exception error)
                {
                    // The failure is logged and the partly filled facts are still cached, so the
                    // same entry is not measured again until its key changes.
                    Plugin.Log.LogWarning($"[FinalAscent] Maps: chain of {Path.GetFileName(entry.Path ?? "")} not measured ({error.Message}).");
                }
            }
            // The cache is emptied once it holds more than 64 entries and then gains the new one,
            // so it never exceeds 65.
            if (Facts.Count > 64)
            {
                Facts.Clear();
            }
            Facts[key] = facts;
            return facts;
        }

        /// <summary>The chain as words, with runs of the same block folded into one repeat.</summary>
        private static string ChainText(ChainFacts facts, string separator)
        {
            var parts = new List<string>();
            string last = null;
            var times = 0;
            void Flush()
            {
                if (last != null)
                {
                    // A run of more than one block is folded into the repeat format. Blocks A, A,
                    // A, B give A repeated three times, then B.
                    parts.Add(times > 1 ? FinalAscentText.Format("maps.chain.repeat", last, times) : last);
                }
            }
            for (var b = 0; b < facts.Blocks.Count; b++)
            {
                var block = facts.Blocks[b];
                string word;
                // Every hidden block gets the same word, so a run of hidden blocks folds into one
                // repeat as well.
                if (facts.Hidden.Contains(b))
                {
                    word = FinalAscentText.Get("load.hidden");
                }
                else
                {
                    word = block.Mod != null
                        ? "<noparse>" + FinalAscentChain.BlockTitle(block) + "</noparse>"
                        : FinalAscentChain.TitleOf(block.Kind);
                    // A scaled block carries its percent in its word, so 50% A and 100% A are
                    // different words and never fold together.
                    if (block.Percent != 100)
                    {
                        word = FinalAscentText.Format("chain.scaled", word, block.Percent);
                    }
                }
                // Only neighbours are compared: A, B, A gives three separate parts.
                if (word == last)
                {
                    times++;
                }
                else
                {
                    Flush();
                    last = word;
                    times = 1;
                }
            }
            Flush();
            return string.Join(separator, parts);
        }

        /// <summary>The picked variants as (biome, label) pairs. With a chain given, only the
        /// biomes that appear in it are listed.</summary>
        internal static List<KeyValuePair<string, string>> Variants(string choices, List<ChainBlock> chain = null)
        {
            var picked = new Dictionary<string, string>();
            // Splits "key=value|key=value" pairs. A part with no '=' or nothing before it is
            // skipped, and a repeated key keeps its last value.
            foreach (var part in (choices ?? "").Split('|', StringSplitOptions.None))
            {
                var eq = part.IndexOf('=');
                if (eq > 0)
                {
                    picked[part.Substring(0, eq)] = part.Substring(eq + 1);
                }
            }
            var result = new List<KeyValuePair<string, string>>();
            foreach (var biome in FinalAscentSetup.Catalogue)
            {
                // The result follows catalogue order, not the order in the string. Catalogue
                // entries of kind None and biomes without a pick are left out.
                if (biome.Kind == FinalAscentSetup.Kind.None || !picked.TryGetValue(biome.Key, out var value))
                {
                    continue;
                }
                // With a chain given, a biome is listed only when some block maps to its catalogue
                // key.
                if (chain != null && !chain.Exists(block => FinalAscentChain.CatalogueKey(block.Kind) == biome.Key))
                {
                    continue;
                }
                // A value found in the biome's name list gets its translated label. Any other
                // value is cleaned and shown literally.
                var index = Array.IndexOf(biome.Names, value);
                var label = index >= 0
                    ? FinalAscentText.VariantLabel(biome, index)
                    : "<noparse>" + FinalAscentMapTransfer.Clean(value) + "</noparse>";
                result.Add(new KeyValuePair<string, string>(FinalAscentText.Get(biome.Key), label));
            }
            return result;
        }

        private static string Summary(string choices, List<ChainBlock> chain)
        {
            var labels = new List<string>();
            // Only the labels are kept, joined by commas. Below calls this with no chain, so every
            // picked variant appears.
            foreach (var variant in Variants(choices, chain))
            {
                labels.Add(variant.Value);
            }
            return string.Join(", ", labels);
        }

        internal void Play()
        {
            var entry = Selected;
            // Launches only a saved map, and never while a task runs.
            if (entry != null && !Busy)
            {
                _window.LaunchMap(entry);
            }
        }

        private void OpenFolder()
        {
            // The import folder is opened in import mode and the export folder otherwise.
            FinalAscentMapTransfer.Show(_importMode ? FinalAscentMapTransfer.ImportFolder : FinalAscentMapTransfer.ExportFolder);
        }

        private void StartExport()
        {
            var entry = Selected;
            if (entry == null || Busy)
            {
                return;
            }
            // Light is exported only when the box is ticked and the map actually has light.
            var withLight = _withLight.isOn && entry.HasLight;
            _exporting = FinalAscentMapTransfer.Export(entry, withLight, PhotonNetwork.NickName);
            // The status turns busy first, then ShowDetail runs with _exporting set and so
            // disables the editing controls.
            Say(FinalAscentText.Get("maps.working"), Tone.Busy);
            ShowDetail();
        }

        private void StartImport()
        {
            var offer = SelectedOffer;
            if (offer == null || offer.Problem != null || Busy)
            {
                return;
            }
            _importing = FinalAscentMapTransfer.Import(offer.Path);
            Say(FinalAscentText.Get("maps.working"), Tone.Busy);
            ShowDetail();
        }

        private void Delete()
        {
            var entry = Selected;
            if (entry == null || Busy)
            {
                return;
            }
            // A first click, or one more than 3 unscaled seconds after arming, only arms and shows
            // the confirmation. A second click inside that window deletes.
            if (Time.unscaledTime - _deleteArmed > 3f)
            {
                _deleteArmed = Time.unscaledTime;
                ArmDelete(true);
                return;
            }
            // Keeps the selection on the next map, or on the previous one when the last is
            // deleted. With 3 maps, deleting index 2 keeps index 1. Deleting the only map leaves
            // nothing to keep.
            var stay = _selected + 1 < _saved.Count ? _selected + 1 : _selected - 1;
            // Stored as a print because the indexes shift once the entry is gone. Refresh finds it
            // again by print.
            _importedPrint = stay >= 0 ? _saved[stay].Print : null;
            FinalAscentMapCache.Delete(entry);
            _deleteArmed = -10f;
            Refresh();
        }

        private void ArmDelete(bool armed)
        {
            _deleteLabel.gameObject.SetActive(armed);
        }

        private void Say(string text, Tone tone)
        {
            if (_status == null)
            {
                return;
            }
            _status.text = text;
            // Busy and Warn both show amber, success shows green and a failure uses the accent
            // colour.
            _status.color = tone == Tone.Busy ? Amber
                : tone == Tone.Good ? Green : tone == Tone.Warn ? Amber : FinalAscentUiKit.Accent;
            FinalAscentAccent.Refresh();
        }
        
        private void Update()
        {
            // The armed label hides itself 3 seconds after the first click even without another
            // click.
            if (_deleteLabel.gameObject.activeSelf && Time.unscaledTime - _deleteArmed > 3f)
            {
                ArmDelete(false);
            }
            // The tasks are polled here, so their results are applied during Update rather than
            // inside the tasks themselves.
            if (_exporting != null && _exporting.IsCompleted)
            {
                var finished = _exporting;
                _exporting = null;
                if (finished.Status == TaskStatus.RanToCompletion)
                {
                    Say(FinalAscentText.Format("maps.exported", Path.GetFileName(finished.Result)), Tone.Good);
                    FinalAscentMapTransfer.Show(FinalAscentMapTransfer.ExportFolder);
                }
                else
                {
                    // A cancelled task has no exception, so the message part is null and only the
                    // failure status shows.
                    Plugin.Log.LogWarning("[FinalAscent] Export failed: " + finished.Exception?.GetBaseException().Message);
                    Say(FinalAscentText.Get("maps.failed"), Tone.Bad);
                }
                ShowDetail();
            }
            if (_importing != null && _importing.IsCompleted)
            {
                var finished = _importing;
                _importing = null;
                // A faulted or cancelled import counts as having no outcome and is reported as a
                // generic failure.
                var outcome = finished.Status == TaskStatus.RanToCompletion ? finished.Result : null;
                if (outcome != null && outcome.Entry != null)
                {
                    Say(FinalAscentText.Get(outcome.LightDropped ? "maps.imported.nolight" : "maps.imported"),
                        outcome.LightDropped ? Tone.Warn : Tone.Good);
                    // After a good import the page switches to saved maps, and Refresh selects the
                    // new map by its print.
                    _importedPrint = outcome.Entry.Print;
                    _importMode = false;
                    Refresh();
                }
                else
                {
                    // An outcome without an entry reports its own problem key when it has one, and
                    // the page stays in import mode.
                    var problem = outcome != null ? outcome.Problem : null;
                    Say(FinalAscentText.Get(problem ?? "maps.failed"), Tone.Bad);
                    ShowDetail();
                }
            }
        }
    }
}
