using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TrueFinalAscent;

/// <summary>
/// Settings window for the hardest-run mode. One instance lives on its own persistent overlay
/// canvas. Show builds it on first use and reuses it afterwards.
/// </summary>
internal sealed class FinalAscentApoWindow : MonoBehaviour
{
    private const float Width = 1240f;
    private const float Height = 920f;
    private const float Margin = 70f;

    /// <summary>
    /// Both statics are cleared together when the window is thrown away, so a null _instance always
    /// means the next Show builds from scratch.
    /// </summary>
    private static FinalAscentApoWindow _instance;
    private static Canvas _canvas;

    private GameObject _root;
    private TMP_Dropdown _level;
    private Toggle _manual;
    private Toggle _chaos;
    private Button _mini;
    private Button _mega;
    private Button _ball;
    private TMP_Dropdown _perma;
    private TextMeshProUGUI _permaHead;
    private TextMeshProUGUI _levelHead;
    private CanvasGroup _listGroup;
    private TextMeshProUGUI _hint;
    private bool _quiet;
    private readonly List<string> _permaKeys = new List<string>();
    private readonly Dictionary<string, Toggle> _checks = new Dictionary<string, Toggle>();
    private static Sprite _resetIcon;

    internal static void Show(BoardingPass pass)
    {
        // A language change rebuilds every localized string at once.
        if (_instance != null && FinalAscentText.Changed())
        {
            FinalAscentText.Load();
            // Destroying the canvas also takes the window with it. The window alone is destroyed
            // only if the canvas has already gone.
            Destroy(_canvas != null ? (Object)_canvas.gameObject : _instance.gameObject);
            _instance = null;
            _canvas = null;
        }
        if (_instance == null)
        {
            // Sampling from the pass must come before Build, since the kit's styling is taken from
            // it.
            FinalAscentUiKit.Sample(pass);
            GameObject canvasObject = new GameObject("FA_ApoWindowCanvas");
            // The canvas outlives scene loads, so the window is built once per language rather
            // than once per scene.
            DontDestroyOnLoad(canvasObject);
            _canvas = canvasObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            CanvasScaler scaler = canvasObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            canvasObject.AddComponent<GraphicRaycaster>();

            GameObject host = new GameObject("FA_ApoWindow", typeof(RectTransform));
            host.transform.SetParent(canvasObject.transform, false);
            _instance = host.AddComponent<FinalAscentApoWindow>();
            _instance.Build();
        }
        // Fill runs before the root is activated so the first visible frame already shows the
        // current settings.
        FinalAscentUiKit.PutOnTop(_canvas);
        _instance.Fill();
        _instance._root.SetActive(true);
    }

    /// <summary>
    /// Open means the root exists and is active. A destroyed root reads as closed rather than
    /// throwing.
    /// </summary>
    internal static bool IsOpen => _instance != null && _instance._root != null && _instance._root.activeSelf;

    internal static void CloseWithPass()
    {
        if (IsOpen)
        {
            _instance.Hide();
        }
    }

    private void Hide()
    {
        if (_root != null)
        {
            _root.SetActive(false);
        }
    }

    /// <summary>
    /// Builds the whole tree once. Text is read from FinalAscentText here, so a language change
    /// needs a full rebuild (see Show).
    /// </summary>
    private void Build()
    {
        _root = FinalAscentUiKit.Node("Window", transform);
        FinalAscentUiKit.Stretch(_root, 0, 0, 0, 0);
        FinalAscentUiKit.Stretch(gameObject, 0, 0, 0, 0);

        GameObject shade = FinalAscentUiKit.Node("Shade", _root.transform);
        FinalAscentUiKit.Stretch(shade, 0, 0, 0, 0);
        FinalAscentUiKit.Box(shade, new Color(0f, 0f, 0f, 0.78f));

        GameObject card = FinalAscentUiKit.Node("Card", _root.transform);
        FinalAscentUiKit.Place(card, 0f, 0f, Width, Height);
        FinalAscentUiKit.Box(card, FinalAscentUiKit.Card, FinalAscentUiKit.CardSprite);
        Transform span = card.transform;

        // Title block, rule, then the two columns.
        const float Left = -550f;
        const float Right = 550f;
        const float Band = 36f;
        // Left column centre: -550 + 320 = -230. The 640-wide list therefore spans -550 to 90.
        const float LeftX = Left + 320f;

        GameObject bandTop = FinalAscentUiKit.Node("BandTop", span);
        FinalAscentUiKit.Place(bandTop, 0f, Height / 2f - Band - 20f, Width, 112f);
        FinalAscentUiKit.Box(bandTop, FinalAscentUiKit.Band, FinalAscentUiKit.CardSprite);
        GameObject bandBottom = FinalAscentUiKit.Node("BandBottom", span);
        FinalAscentUiKit.Place(bandBottom, 0f, -Height / 2f + 36f, Width, Band * 2f);
        FinalAscentUiKit.Box(bandBottom, FinalAscentUiKit.Band, FinalAscentUiKit.CardSprite);

        FinalAscentUiKit.Place(FinalAscentUiKit.Label(span, FinalAscentText.Get("apo.config.title"), 66f, TextAlignmentOptions.Center, FinalAscentUiKit.Orange).gameObject, 0f, Height / 2f - 160f, 1100f, 74f);
        GameObject rule = FinalAscentUiKit.Node("Rule", span);
        FinalAscentUiKit.Place(rule, 0f, Height / 2f - 206f, 1100f, 3f);
        FinalAscentUiKit.Box(rule, FinalAscentUiKit.Rule);

        // Weather heading over the left list.
        var weatherCaption = FinalAscentUiKit.Label(span, FinalAscentText.Get("apo.config.weather"), 34f, TextAlignmentOptions.Left, FinalAscentUiKit.InkDim);
        FinalAscentUiKit.Place(weatherCaption.gameObject, LeftX, Height / 2f - 248f, 640f, 40f);
        FinalAscentTip.Attach(weatherCaption.gameObject, "tip.apo.weather");

        // The catalogue scrolls apart from the frame, with lit thumb and ridge.
        float listTop = Height / 2f - 276f;
        // With Height 920, listTop is 460 - 276 = 184 and the bottom edge is -460 + 120 = -340, so
        // listHeight is 524.
        float listHeight = listTop - (-Height / 2f + 120f);
        GameObject listGroup = FinalAscentUiKit.Node("ListGroup", span);
        // The group covers the whole card so its CanvasGroup can fade and lock the list, caption
        // and scrollbar together.
        FinalAscentUiKit.Place(listGroup, 0f, 0f, Width, Height);
        _listGroup = listGroup.AddComponent<CanvasGroup>();
        span = listGroup.transform;
        GameObject viewport = FinalAscentUiKit.Node("View", span);
        RectTransform viewRect = FinalAscentUiKit.Place(viewport, LeftX, listTop - listHeight * 0.5f, 640f, listHeight);
        viewport.AddComponent<RectMask2D>();
        // The invisible image gives the viewport something to raycast against, so drags on gaps
        // between rows still scroll.
        viewport.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0f);
        GameObject content = FinalAscentUiKit.Node("Content", viewport.transform);
        RectTransform contentRect = FinalAscentUiKit.Rect(content);
        contentRect.anchorMin = new Vector2(0f, 1f);
        contentRect.anchorMax = new Vector2(1f, 1f);
        contentRect.pivot = new Vector2(0.5f, 1f);
        contentRect.anchoredPosition = Vector2.zero;
        // Rows stack downward from the top. Each cluster takes 8 gap + 36 heading, then 48 per
        // weather. For example, one cluster with 3 weathers ends at -188.
        float contentY = 0f;

        foreach (WeatherCluster cluster in new[] { WeatherCluster.Normal, WeatherCluster.Rare, WeatherCluster.Special })
        {
            contentY -= 8f;
            var classHead = FinalAscentUiKit.Label(content.transform, FinalAscentWeatherBook.ClusterName(cluster), 26f, TextAlignmentOptions.Left, FinalAscentUiKit.Blue);
            RectTransform classHeadRect = FinalAscentUiKit.Rect(classHead.gameObject);
            classHeadRect.anchorMin = new Vector2(0f, 1f);
            classHeadRect.anchorMax = new Vector2(1f, 1f);
            classHeadRect.pivot = new Vector2(0.5f, 1f);
            classHeadRect.sizeDelta = new Vector2(-24f, 34f);
            classHeadRect.anchoredPosition = new Vector2(0f, contentY);
            FinalAscentTip.Attach(classHead.gameObject, "tip.cluster." + FinalAscentWeatherBook.ClusterKey(cluster));
            contentY -= 36f;
            foreach (WeatherEntry entry in FinalAscentWeatherBook.All)
            {
                if (entry.Cluster != cluster)
                {
                    continue;
                }
                var toggle = FinalAscentUiKit.Check(content.transform, 0f, 0f, 600f, 46f, FinalAscentText.Get("weather." + entry.Key), 30f);
                RectTransform toggleRect = FinalAscentUiKit.Rect(toggle.gameObject);
                toggleRect.anchorMin = new Vector2(0f, 1f);
                toggleRect.anchorMax = new Vector2(0f, 1f);
                toggleRect.pivot = new Vector2(0f, 1f);
                toggleRect.anchoredPosition = new Vector2(20f, contentY);
                string key = entry.Key;
                // The key is copied into a local so each listener keeps its own entry rather than
                // the loop variable.
                toggle.onValueChanged.AddListener((bool on) => Picked(key, on));
                FinalAscentTip.Attach(toggle.gameObject, "tip.weather." + key);
                // The dictionary is keyed by weather key. A repeated key keeps only the last
                // toggle, which is the one Fill updates.
                _checks[key] = toggle;
                contentY -= 48f;
            }
        }
        // Content height is the stacked extent plus an 8 bottom pad. In the -188 example this
        // gives 196.
        contentRect.sizeDelta = new Vector2(0f, -contentY + 8f);
        ScrollRect scroll = viewport.AddComponent<ScrollRect>();
        scroll.content = contentRect;
        scroll.viewport = viewRect;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        FinalAscentSmoothRoll.Install(scroll);
        GameObject bar = FinalAscentUiKit.Node("Scrollbar", span);
        // The scrollbar x is the list's right edge (-230 + 320 = 90) plus a 14 gap.
        FinalAscentUiKit.Place(bar, LeftX + 320f + 14f, listTop - listHeight * 0.5f, 16f, listHeight);
        FinalAscentUiKit.Box(bar, FinalAscentUiKit.InsetOff);
        FinalAscentUiKit.Edge(bar.transform, 2f);
        GameObject barArea = FinalAscentUiKit.Node("Sliding Area", bar.transform);
        FinalAscentUiKit.Stretch(barArea, 3f, 3f, 3f, 3f);
        GameObject barThumb = FinalAscentUiKit.Node("Handle", barArea.transform);
        RectTransform thumbRect = FinalAscentUiKit.Stretch(barThumb, 0f, 0f, 0f, 0f);
        var thumbImage = FinalAscentUiKit.Box(barThumb, FinalAscentUiKit.Blue);
        Scrollbar rail = bar.AddComponent<Scrollbar>();
        rail.handleRect = thumbRect;
        rail.targetGraphic = thumbImage;
        rail.direction = Scrollbar.Direction.BottomToTop;
        rail.colors = FinalAscentUiKit.Tint();
        scroll.verticalScrollbar = rail;
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
        // Later controls go back onto the card so they don't fade with the weather list.
        span = card.transform;

        float rightXR = Right - 190f;
        _levelHead = FinalAscentUiKit.Label(span, FinalAscentText.Get("apo.config.level"), 34f, TextAlignmentOptions.Left, FinalAscentUiKit.InkDim);
        FinalAscentUiKit.Place(_levelHead.gameObject, rightXR, Height / 2f - 248f, 380f, 40f);
        FinalAscentTip.Attach(_levelHead.gameObject, "tip.apo.level");
        _level = FinalAscentUiKit.Drop(span, rightXR, Height / 2f - 312f, 380f, 60f);
        List<string> levelNames = new List<string>();
        // This relies on the levels from Relaxed to Nightmare being consecutive values.
        for (ApoLevel level = ApoLevel.Relaxed; level <= ApoLevel.Nightmare; level++)
        {
            levelNames.Add(Tinted(level));
        }
        _level.ClearOptions();
        _level.AddOptions(levelNames);
        FinalAscentNightDrop.Attach(_level, 4, () => _level.interactable && FinalAscentApoLevel.Chosen == ApoLevel.Nightmare);
        FinalAscentTip.Attach(_level.gameObject, "tip.apo.level");
        FinalAscentTipBox.Options(_level, (i) =>
        {
            // Dropdown index i stands for level i + 1, so Relaxed has to be value 1. Fill applies
            // the reverse offset.
            ApoLevel picked = (ApoLevel)(i + 1);
            string line = FinalAscentTipBox.Lookup("tip.apo.level." + picked.ToString().ToLowerInvariant());
            return picked == ApoLevel.Nightmare ? FinalAscentGlitch.Mark(line) : line;
        });
        _level.onValueChanged.AddListener((int picked) =>
        {
            // The level is written straight away with no _quiet check. Fill uses
            // SetValueWithoutNotify, so it never reaches this listener.
            FinalAscentApoLevel.Chosen = (ApoLevel)(picked + 1);
            PaintLevel();
        });
        var specialHead = FinalAscentUiKit.Label(span, FinalAscentText.Get("apo.config.special"), 30f, TextAlignmentOptions.Left, FinalAscentUiKit.InkDim);
        FinalAscentUiKit.Place(specialHead.gameObject, rightXR, Height / 2f - 378f, 380f, 36f);
        FinalAscentTip.Attach(specialHead.gameObject, "tip.apo.special");
        // Manual settings toggles, above the size buttons.
        _manual = FinalAscentUiKit.Check(span, rightXR, Height / 2f - 418f, 380f, 48f, FinalAscentText.Get("apo.config.manual"), 21f);
        _manual.onValueChanged.AddListener((bool on) =>
        {
            // Fill sets isOn while _quiet is true. Without the guard, each refresh would write
            // back into the modes and call Fill again.
            if (!_quiet)
            {
                FinalAscentSpecialModes.SetManual(on);
                Fill();
            }
        });
        FinalAscentTip.Attach(_manual.gameObject, "tip.apo.manual");
        _chaos = FinalAscentUiKit.Check(span, rightXR, Height / 2f - 466f, 380f, 48f, FinalAscentText.Get("apo.config.chaos"), 21f);
        _chaos.onValueChanged.AddListener((bool on) =>
        {
            if (!_quiet)
            {
                FinalAscentSpecialModes.SetChaos(on);
                Fill();
            }
        });
        FinalAscentTip.Attach(_chaos.gameObject, "tip.apo.chaos");

        // Three 120-wide buttons centred on rightXR, with 10 gaps between them.
        float third = 120f;
        _mini = SizeButton(span, rightXR - third - 10f, Height / 2f - 514f, third, "apo.config.mini", "tip.apo.mini", FinalAscentSize.Mode.Mini);
        _mega = SizeButton(span, rightXR,               Height / 2f - 514f, third, "apo.config.mega", "tip.apo.mega", FinalAscentSize.Mode.Mega);
        _ball = SizeButton(span, rightXR + third + 10f, Height / 2f - 514f, third, "apo.config.ball", "tip.apo.ball", FinalAscentSize.Mode.Ball);

        // Weather apocalypse: exactly one held weather forces the day.
        _permaHead = FinalAscentUiKit.Label(span, FinalAscentText.Get("apo.config.perma"), 24f, TextAlignmentOptions.Left, FinalAscentUiKit.Ink);
        FinalAscentUiKit.Place(_permaHead.gameObject, rightXR, Height / 2f - 560f, 380f, 32f);
        FinalAscentTip.Attach(_permaHead.gameObject, "tip.apo.perma");
        _perma = FinalAscentUiKit.Drop(span, rightXR, Height / 2f - 606f, 380f, 52f);
        List<string> permaNames = new List<string> { FinalAscentText.Get("apo.config.perma.off") };
        _permaKeys.Clear();
        // Index 0 is the "off" entry with an empty key. An empty Perma string means no held
        // weather throughout this class.
        _permaKeys.Add("");
        // Same cluster order as the left list, so options match the order of the checkboxes.
        foreach (WeatherCluster cluster in new[] { WeatherCluster.Normal, WeatherCluster.Rare, WeatherCluster.Special })
        {
            foreach (WeatherEntry entry in FinalAscentWeatherBook.All)
            {
                if (entry.Cluster == cluster)
                {
                    permaNames.Add(FinalAscentText.Get("weather." + entry.Key));
                    _permaKeys.Add(entry.Key);
                }
            }
        }
        _perma.ClearOptions();
        _perma.AddOptions(permaNames);
        FinalAscentTip.Attach(_perma.gameObject, "tip.apo.perma");
        // Out-of-range indices get an empty tip rather than throwing.
        FinalAscentTipBox.Options(_perma, (i) => i < 0 || i >= _permaKeys.Count ? "" : FinalAscentTipBox.Lookup(_permaKeys[i].Length > 0 ? "tip.perma." + _permaKeys[i] : "tip.perma.off"));
        _perma.onValueChanged.AddListener((int picked) =>
        {
            // Indices outside the key list are ignored, so SetPerma only ever receives a listed
            // key or "".
            if (_quiet || picked < 0 || picked >= _permaKeys.Count)
            {
                return;
            }
            FinalAscentSpecialModes.SetPerma(_permaKeys[picked]);
            Fill();
        });
        _hint = FinalAscentUiKit.Label(span, FinalAscentText.Get("apo.config.hint"), 22f, TextAlignmentOptions.TopLeft, FinalAscentUiKit.InkDim);
        FinalAscentUiKit.Place(_hint.gameObject, rightXR, Height / 2f - 700f, 380f, 110f);

        Button close = FinalAscentUiKit.Push(span, Right - 130f, -Height / 2f + 120f, 260f, Margin, FinalAscentText.Get("button.close"), FinalAscentUiKit.Blue, Color.white, 34f);
        close.onClick.AddListener(Hide);
        FinalAscentTip.Attach(close.gameObject, "tip.apo.close");
        Button reset = FinalAscentUiKit.Push(span, Right - 305f, -Height / 2f + 120f, Margin, Margin, "", FinalAscentUiKit.Inset, FinalAscentUiKit.Ink, 30f);
        GameObject resetIcon = FinalAscentUiKit.Node("Icon", reset.transform);
        FinalAscentUiKit.Place(resetIcon, 0f, 0f, 44f, 44f);
        Image resetImage = resetIcon.AddComponent<Image>();
        resetImage.sprite = ResetIcon();
        resetImage.color = FinalAscentUiKit.Ink;
        resetImage.raycastTarget = false;
        reset.onClick.AddListener(() => { FinalAscentSpecialModes.Reset(); Fill(); });
        FinalAscentTip.Attach(reset.gameObject, "tip.apo.reset");
        // Placed just past the card's right edge, near the top.
        FinalAscentTheme.Switch(span, Right + 20f, Height / 2f - 56f, 62f, new Color(1f, 1f, 1f, 0.16f), Color.white);

        FinalAscentUiKit.Outline(_root.transform, Width, Height);
        FinalAscentAccent.Theme(_root.transform);
    }

    // A circular arrow for Reset, rendered once over a transparent disc.
    private static Sprite ResetIcon()
    {
        // The texture is built once per process and shared across rebuilds after a language
        // change.
        if (_resetIcon != null)
        {
            return _resetIcon;
        }
        Texture2D texture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
        texture.wrapMode = TextureWrapMode.Clamp;
        float centre = 64f;
        float radius = 39f;
        Vector2 tip = new Vector2(centre + radius, centre + 24f);
        Vector2 baseA = new Vector2(centre + radius - 19f, centre - 6f);
        Vector2 baseB = new Vector2(centre + radius + 19f, centre - 6f);
        Color32[] pixels = new Color32[128 * 128];
        // Each pixel is sampled at 4 points (2x2) for antialiasing. Alpha is hits * 255 / 4, so 2
        // hits give 127.
        for (int y = 0; y < 128; y++)
        {
            for (int x = 0; x < 128; x++)
            {
                int hits = 0;
                for (int sy = 0; sy < 2; sy++)
                {
                    for (int sx = 0; sx < 2; sx++)
                    {
                        float px = x + 0.25f + 0.5f * sx;
                        float py = y + 0.25f + 0.5f * sy;
                        float dx = px - centre;
                        float dy = py - centre;
                        float dist = Mathf.Sqrt(dx * dx + dy * dy);
                        float angle = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg;
                        if (angle < 0f)
                        {
                            angle += 360f;
                        }
                        // A ring 32–46 from the centre, leaving a gap below 55° (measured
                        // counter-clockwise from +x). The triangle is the arrowhead at the gap's
                        // end.
                        if ((dist >= 32f && dist <= 46f && angle >= 55f) || InTriangle(new Vector2(px, py), tip, baseA, baseB))
                        {
                            hits++;
                        }
                    }
                }
                pixels[y * 128 + x] = new Color32(255, 255, 255, (byte)(hits * 255 / 4));
            }
        }
        texture.SetPixels32(pixels);
        // Mipmaps aren't rebuilt, and the texture becomes non-readable, which frees the CPU-side
        // copy of the pixels.
        texture.Apply(false, true);
        _resetIcon = Sprite.Create(texture, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f), 100f);
        return _resetIcon;
    }

    /// <summary>
    /// Same-sign test on the three edge functions. It works for either winding, and points on an
    /// edge count as inside.
    /// </summary>
    private static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
    {
        float d1 = (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);
        float d2 = (p.x - c.x) * (b.y - c.y) - (b.x - c.x) * (p.y - c.y);
        float d3 = (p.x - a.x) * (c.y - a.y) - (c.x - a.x) * (p.y - a.y);
        bool hasNegative = d1 < 0f || d2 < 0f || d3 < 0f;
        bool hasPositive = d1 > 0f || d2 > 0f || d3 > 0f;
        return !(hasNegative && hasPositive);
    }

    private static string Tinted(ApoLevel level)
    {
        // Normal is left uncoloured so it keeps the dropdown's default text colour.
        if (level == ApoLevel.Normal)
        {
            return FinalAscentApoLevel.TitleOf(level);
        }
        return "<color=#" + ColorUtility.ToHtmlStringRGB(FinalAscentApoLevel.InkOf(level)) + ">" + FinalAscentApoLevel.TitleOf(level) + "</color>";
    }

    private void Fill()
    {
        // Modes are normalised before reading, so the controls never show a combination the modes
        // would not keep.
        FinalAscentSpecialModes.Normalize();
        bool manual = FinalAscentSpecialModes.Manual;
        FinalAscentSize.Mode mode = FinalAscentSpecialModes.Size;
        bool weatherHeld = FinalAscentSpecialModes.Perma.Length > 0;
        bool chaosOn = FinalAscentSpecialModes.Chaos;
        _quiet = true;
        foreach (var pair in _checks)
        {
            pair.Value.isOn = FinalAscentApoPicks.Wanted(pair.Key);
        }
        _manual.isOn = manual;
        _chaos.isOn = chaosOn;
        FinalAscentMapsPage.Paint(_mini, mode == FinalAscentSize.Mode.Mini);
        FinalAscentMapsPage.Paint(_mega, mode == FinalAscentSize.Mode.Mega);
        FinalAscentMapsPage.Paint(_ball, mode == FinalAscentSize.Mode.Ball);

        // IndexOf gives -1 for a key not in the list. Max clamps that to 0, which shows "off".
        int permaIndex = Mathf.Max(0, _permaKeys.IndexOf(FinalAscentPerma.Chosen));
        _perma.SetValueWithoutNotify(permaIndex);
        _perma.RefreshShownValue();
        // _quiet can be lowered here because the level is set without notify.
        _quiet = false;
        _level.SetValueWithoutNotify((int)FinalAscentApoLevel.Chosen - 1);
        _level.RefreshShownValue();
        // While one weather is held, the pick list is faded and locked, but it still catches
        // pointer events.
        _listGroup.alpha = weatherHeld ? 0.35f : 1f;
        _listGroup.interactable = !weatherHeld;
        _listGroup.blocksRaycasts = true;
        // Manual, chaos and a held weather exclude each other. Each control is usable only while
        // the other two are off.
        Dim(_manual.gameObject, !weatherHeld && !chaosOn);
        Dim(_chaos.gameObject, !manual && !weatherHeld);
        Dim(_perma.gameObject, !manual && !chaosOn);
        Dim(_permaHead.gameObject, !manual && !chaosOn);
        // Cactus rain is looked up by key and is usable only while the size mode isn't Ball. If
        // the key isn't in the catalogue, this step is skipped.
        if (_checks.TryGetValue("cactusrain", out Toggle cactusRain))
        {
            Dim(cactusRain.gameObject, mode != FinalAscentSize.Mode.Ball);
        }
        _level.interactable = !manual;
        _level.image.color = manual ? FinalAscentUiKit.InsetOff : FinalAscentUiKit.Inset;
        _levelHead.color = manual ? new Color(0.62f, 0.62f, 0.64f, 1f) : FinalAscentUiKit.InkDim;
        PaintLevel();
    }

    private void PaintLevel()
    {
        if (_level != null && _level.captionText != null)
        {
            // The caption uses the level colour only while selectable. Manual mode greys it out.
            _level.captionText.color = _level.interactable ? FinalAscentApoLevel.InkOf(FinalAscentApoLevel.Chosen) : FinalAscentUiKit.InkDim;
        }
    }

    private Button SizeButton(Transform parent, float x, float y, float width, string label, string tip, FinalAscentSize.Mode mode)
    {
        Button button = FinalAscentUiKit.Push(parent, x, y, width, 46f, FinalAscentText.Get(label), FinalAscentUiKit.Inset, FinalAscentUiKit.Ink, 21f);
        TextMeshProUGUI text = button.GetComponentInChildren<TextMeshProUGUI>();
        if (text != null)
        {
            text.enableAutoSizing = true;
            text.fontSizeMin = 14f;
            text.fontSizeMax = 21f;
        }
        button.onClick.AddListener(() => PickSize(mode));
        FinalAscentTip.Attach(button.gameObject, tip);
        return button;
    }

    private void PickSize(FinalAscentSize.Mode mode)
    {
        // Clicking the active size again switches sizes off.
        FinalAscentSpecialModes.SetSize(FinalAscentSpecialModes.Size == mode ? FinalAscentSize.Mode.None : mode);
        Fill();
    }

    private static void Dim(GameObject go, bool usable)
    {
        // An existing group is reused so repeated Fill calls don't stack CanvasGroups.
        CanvasGroup group = go.GetComponent<CanvasGroup>() ?? go.AddComponent<CanvasGroup>();
        group.alpha = usable ? 1f : 0.4f;
        group.interactable = usable;
        // Raycasts stay blocked even when dimmed, so the pointer doesn't fall through to what lies
        // below.
        group.blocksRaycasts = true;
    }

    private void Picked(string key, bool on)
    {
        if (_quiet)
        {
            return;
        }
        // When Set refuses the change, only the box is forced back on. This covers unchecking
        // being refused.
        if (!FinalAscentApoPicks.Set(key, on))
        {
            if (_checks.TryGetValue(key, out Toggle toggle))
            {
                _quiet = true;
                toggle.isOn = true;
                _quiet = false;
            }
        }
    }
}

/// <summary>
/// Closing the boarding pass also hides this window, so it is never left over the game.
/// </summary>
[HarmonyPatch(typeof(BoardingPass), "OnClose")]
internal static class FinalAscentApoWindowPassClosePatch
{
    private static void Postfix()
    {
        FinalAscentApoWindow.CloseWithPass();
    }
}
