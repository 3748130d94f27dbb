/*
 * Builds and shows a full-screen overlay window for setting up the challenge: which weathers are
 * picked, the Apo level, the special modes, the size, and a permanent weather with its EX switch.
 * It keeps one static instance on its own canvas that survives scene loads. Show builds the widget
 * tree once through Build, rebuilding it when FinalAscentText reports a change, then calls Fill to
 * copy the current state from FinalAscentSpecialModes, FinalAscentApoPicks, FinalAscentApoLevel
 * and FinalAscentPerma into the widgets. Each listener writes its change back to those static
 * holders and calls Fill again, so the widgets keep no state of their own. Fill sets _quiet while
 * it pushes values, so the listeners it triggers return early.
 */
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TrueFinalAscent;

// the configuration window for the challenge: pick the weathers, the level and
// the special modes.
internal sealed class FinalAscentApoWindow : MonoBehaviour
{
    /// <summary>
    /// can be called repeatedly: after the first build, a call only brings the window forward,
    /// refreshes it and activates it again.
    /// </summary>
    internal static void Show(BoardingPass pass)
    {
        // labels are built once with the strings loaded at that time, so when the text has changed
        // the whole canvas is destroyed and the next block builds it fresh. Destroying the canvas
        // also takes the child host with it.
        if (_instance != null && FinalAscentText.Changed())
        {
            FinalAscentText.Load();
            Object.Destroy(_canvas != null ? _canvas.gameObject : _instance.gameObject);
            _instance = null;
            _canvas = null;
        }

        if (_instance == null)
        {
            // the pass is used only here, handed to FinalAscentUiKit.Sample before any widget is
            // made.
            FinalAscentUiKit.Sample(pass);

            GameObject canvasObject = new GameObject("FA_ApoWindowCanvas");
            // the canvas lives across scene loads, so _instance and _canvas stay valid between
            // scenes.
            Object.DontDestroyOnLoad(canvasObject);
            _canvas = canvasObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            CanvasScaler scaler = canvasObject.AddComponent<CanvasScaler>();
            // with a 1920 by 1080 reference and a match of 0.5, width and height weigh equally, so
            // every position below is in reference pixels.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            // without a raycaster on the canvas, none of the buttons, checks or dropdowns would
            // receive clicks.
            canvasObject.AddComponent<GraphicRaycaster>();

            GameObject host = new GameObject("FA_ApoWindow", typeof(RectTransform));
            host.transform.SetParent(canvasObject.transform, false);
            _instance = host.AddComponent<FinalAscentApoWindow>();
            _instance.Build();
        }

        FinalAscentUiKit.PutOnTop(_canvas);
        // Fill runs before activation, so the first visible frame already shows the current state.
        _instance.Fill();
        _instance._root.SetActive(true);
    }

    /// <summary>
    /// this looks at _root, not the host object, and is false before the first Show.
    /// </summary>
    internal static bool IsOpen => _instance != null && _instance._root != null && _instance._root.activeSelf;

    internal static void CloseWithPass()
    {
        // does nothing when the window was never built or is already hidden.
        if (IsOpen) _instance.Hide();
    }

    private void Hide()
    {
        // only deactivates; every object stays alive, so Show can reuse it without a rebuild.
        if (_root != null) _root.SetActive(false);
    }

    private void Build()
    {
        // _root is the child that Show and Hide toggle; the host itself stays active.
        _root = FinalAscentUiKit.Node("Window", transform);
        FinalAscentUiKit.Stretch(_root, 0f, 0f, 0f, 0f);
        FinalAscentUiKit.Stretch(gameObject, 0f, 0f, 0f, 0f);

        GameObject shade = FinalAscentUiKit.Node("Shade", _root.transform);
        FinalAscentUiKit.Stretch(shade, 0f, 0f, 0f, 0f);
        FinalAscentUiKit.Box(shade, new Color(0f, 0f, 0f, 0.78f));

        GameObject card = FinalAscentUiKit.Node("Card", _root.transform);
        // the card is centred on the origin, so every later position is an offset from the card's
        // centre.
        FinalAscentUiKit.Place(card, 0f, 0f, Width, Height);
        FinalAscentUiKit.Box(card, FinalAscentUiKit.Card, FinalAscentUiKit.CardSprite);
        Transform pnl = card.transform;

        // mainX equals half the card height (460), so y = mainX - n lies n below the top edge and
        // -mainX + n lies n above the bottom. railX and panelX mark the left and right columns.
        float mainX = 460f;
        float railX = -550f;
        float panelX = 550f;

        // edge bands at the top and the bottom of the card.
        GameObject bandTop = FinalAscentUiKit.Node("BandTop", pnl);
        // the top band is centred at 404 with a height of 112, spanning 348 to 460 and sitting
        // flush with the top edge. The bottom band, centred at -424 and 72 high, spans -460 to
        // -388.
        FinalAscentUiKit.Place(bandTop, 0f, mainX - 56f, Width, 112f);
        FinalAscentUiKit.Box(bandTop, FinalAscentUiKit.Band, FinalAscentUiKit.CardSprite);
        GameObject bandBottom = FinalAscentUiKit.Node("BandBottom", pnl);
        FinalAscentUiKit.Place(bandBottom, 0f, -mainX + 36f, Width, 72f);
        FinalAscentUiKit.Box(bandBottom, FinalAscentUiKit.Band, FinalAscentUiKit.CardSprite);

        FinalAscentUiKit.Place(FinalAscentUiKit.Label(pnl, FinalAscentText.Get("apo.config.title"), 66f, TextAlignmentOptions.Center,
            FinalAscentUiKit.Orange).gameObject, 0f, mainX - 160f, 1100f, 74f);

        GameObject rule = FinalAscentUiKit.Node("Rule", pnl);
        FinalAscentUiKit.Place(rule, 0f, mainX - 206f, 1100f, 3f);
        FinalAscentUiKit.Box(rule, FinalAscentUiKit.Rule);

        // the weather picker with its header above it.
        float weatherX = railX + 320f;
        TextMeshProUGUI weatherHead = FinalAscentUiKit.Label(pnl, FinalAscentText.Get("apo.config.weather"), 34f,
            TextAlignmentOptions.Left, FinalAscentUiKit.InkDim);
        FinalAscentUiKit.Place(weatherHead.gameObject, weatherX, mainX - 248f, 640f, 40f);
        FinalAscentTip.Attach(weatherHead.gameObject, "tip.apo.weather");
        // viewTop is 184 and viewH is 184 - (-340) = 524, so the list runs from 184 down to -340,
        // the same line the close and reset buttons sit on.
        float viewTop = mainX - 276f;
        float viewH = viewTop - (-mainX + 120f);

        // the weather list runs down a scroll view inside its own group, so it can
        // be dimmed as a whole.
        GameObject group = FinalAscentUiKit.Node("ListGroup", pnl);
        // the group covers the whole card, so its children keep the card's coordinates. Only the
        // list and its scrollbar go in it, so a permanent weather dims just those.
        FinalAscentUiKit.Place(group, 0f, 0f, Width, Height);
        _listGroup = group.AddComponent<CanvasGroup>();
        pnl = group.transform;

        GameObject view = FinalAscentUiKit.Node("View", pnl);
        RectTransform viewRect = FinalAscentUiKit.Place(view, weatherX, viewTop - viewH * 0.5f, 640f, viewH);
        view.AddComponent<RectMask2D>();
        // the fully transparent image gives the view a raycast target, so drags and wheel scrolls
        // over empty space still reach the ScrollRect.
        view.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0f);

        GameObject content = FinalAscentUiKit.Node("Content", view.transform);
        RectTransform contentRect = FinalAscentUiKit.Rect(content);
        // the content is anchored to the top and stretched across the width with a top pivot, so
        // rows grow downward from y = 0 with negative offsets.
        contentRect.anchorMin = new Vector2(0f, 1f);
        contentRect.anchorMax = new Vector2(1f, 1f);
        contentRect.pivot = new Vector2(0.5f, 1f);
        contentRect.anchoredPosition = Vector2.zero;

        // cluster heads and rows are anchored to the content's top by hand.
        float y = 0f;
        foreach (WeatherCluster weatherCluster in new[] { WeatherCluster.Normal, WeatherCluster.Rare, WeatherCluster.Special })
        {
            y -= 8f;
            TextMeshProUGUI heading = FinalAscentUiKit.Label(content.transform, FinalAscentWeatherBook.ClusterName(weatherCluster), 26f,
                TextAlignmentOptions.Left, FinalAscentUiKit.Blue);
            RectTransform headingRect = FinalAscentUiKit.Rect(heading.gameObject);
            headingRect.anchorMin = new Vector2(0f, 1f);
            headingRect.anchorMax = new Vector2(1f, 1f);
            headingRect.pivot = new Vector2(0.5f, 1f);
            // the heading is 24 narrower than the content and 34 high.
            headingRect.sizeDelta = new Vector2(-24f, 34f);
            headingRect.anchoredPosition = new Vector2(0f, y);
            FinalAscentTip.Attach(heading.gameObject, "tip.cluster." + FinalAscentWeatherBook.ClusterKey(weatherCluster));
            y -= 36f;

            foreach (WeatherEntry entry in FinalAscentWeatherBook.All)
            {
                // entries keep the order of FinalAscentWeatherBook.All within each cluster. An
                // entry in none of the three clusters gets no row.
                if (entry.Cluster != weatherCluster) continue;
                Toggle toggle = FinalAscentUiKit.Check(content.transform, 0f, 0f, 600f, 46f,
                    FinalAscentText.Get("weather." + entry.Key), 30f);
                RectTransform rowRect = FinalAscentUiKit.Rect(toggle.gameObject);
                rowRect.anchorMin = new Vector2(0f, 1f);
                // each row is anchored to the top-left corner and indented 20 from the left edge.
                rowRect.anchorMax = new Vector2(0f, 1f);
                rowRect.pivot = new Vector2(0f, 1f);
                rowRect.anchoredPosition = new Vector2(20f, y);
                string key = entry.Key;
                // the listener captures the entry's key, which is also the key used in _checks,
                // Picked and tooltip lookups.
                toggle.onValueChanged.AddListener(on => Picked(key, on));
                FinalAscentTip.Attach(toggle.gameObject, "tip.weather." + key);
                // the indexer overwrites, so with a duplicate key both rows are built but only the
                // last toggle is kept in _checks and refreshed by Fill.
                _checks[key] = toggle;
                y -= 48f;
            }
        }

        // the content height is the cursor's depth plus 8. For example, one cluster with two rows
        // ends at y = -8 - 36 - 48 - 48 = -140, which gives a height of 148.
        contentRect.sizeDelta = new Vector2(0f, -y + 8f);
        ScrollRect scrollRect = view.AddComponent<ScrollRect>();
        scrollRect.content = contentRect;
        scrollRect.viewport = viewRect;
        scrollRect.horizontal = false;
        scrollRect.vertical = true;
        // Clamped stops the content at its ends instead of letting it overshoot and spring back.
        scrollRect.movementType = ScrollRect.MovementType.Clamped;
        FinalAscentSmoothRoll.Install(scrollRect);

        // the scrollbar next to the viewport.
        GameObject bar = FinalAscentUiKit.Node("Scrollbar", pnl);
        // weatherX + 320 is the right edge of the 640-wide view. With a 14 gap the bar is centred
        // at -230 + 334 = 104, at the same height as the view.
        FinalAscentUiKit.Place(bar, weatherX + 320f + 14f, viewTop - viewH * 0.5f, 16f, viewH);
        FinalAscentUiKit.Box(bar, FinalAscentUiKit.InsetOff);
        FinalAscentUiKit.Edge(bar.transform, 2f);
        GameObject area = FinalAscentUiKit.Node("Sliding Area", bar.transform);
        FinalAscentUiKit.Stretch(area, 3f, 3f, 3f, 3f);
        GameObject handleObject = FinalAscentUiKit.Node("Handle", area.transform);
        RectTransform handle = FinalAscentUiKit.Stretch(handleObject, 0f, 0f, 0f, 0f);
        Image handleImage = FinalAscentUiKit.Box(handleObject, FinalAscentUiKit.Blue);
        Scrollbar scrollbar = bar.AddComponent<Scrollbar>();
        scrollbar.handleRect = handle;
        scrollbar.targetGraphic = handleImage;
        // BottomToTop matches the ScrollRect's vertical position, where 1 is the top.
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        scrollbar.colors = FinalAscentUiKit.Tint();
        scrollRect.verticalScrollbar = scrollbar;
        // Permanent keeps the bar visible even when every row fits.
        scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;

        // the remaining widgets go back on the card, so the list group's dimming does not reach
        // them.
        pnl = card.transform;

        // the right column is 380 wide and centred at 360, spanning 170 to 550, where 550 is 70
        // inside the card's right edge at 620.
        float panel = panelX - 190f;

        _levelHead = FinalAscentUiKit.Label(pnl, FinalAscentText.Get("apo.config.level"), 34f,
            TextAlignmentOptions.Left, FinalAscentUiKit.InkDim);
        FinalAscentUiKit.Place(_levelHead.gameObject, panel, mainX - 248f, 380f, 40f);
        FinalAscentTip.Attach(_levelHead.gameObject, "tip.apo.level");
        _level = FinalAscentUiKit.Drop(pnl, panel, mainX - 312f, 380f, 60f);
        System.Collections.Generic.List<string> levelOptions = new System.Collections.Generic.List<string>();
        // option i stands for (ApoLevel)(i + 1) here, in the listener, in the tooltip callback and
        // in Fill, so the option order must follow the enum order from Relaxed to Nightmare.
        for (ApoLevel level = ApoLevel.Relaxed; level <= ApoLevel.Nightmare; level++) levelOptions.Add(Tinted(level));
        _level.ClearOptions();
        _level.AddOptions(levelOptions);
        // the Nightmare option gets its own look in the dropdown while it is picked
        // and the dropdown is usable.
        FinalAscentNightDrop.Attach(_level, 4,
            () => _level.interactable && FinalAscentApoLevel.Chosen == ApoLevel.Nightmare);
        FinalAscentTip.Attach(_level.gameObject, "tip.apo.level");
        FinalAscentTipBox.Options(_level, i =>
        {
            // the tooltip key is built from the lowercased enum name, for example
            // "tip.apo.level.nightmare". Only Nightmare's text is passed through
            // FinalAscentGlitch.Mark.
            ApoLevel shown = (ApoLevel)(i + 1);
            string text = FinalAscentTipBox.Lookup("tip.apo.level." + shown.ToString().ToLowerInvariant());
            return shown == ApoLevel.Nightmare ? FinalAscentGlitch.Mark(text) : text;
        });
        _level.onValueChanged.AddListener(picked =>
        {
            FinalAscentApoLevel.Chosen = (ApoLevel)(picked + 1);
            Fill();
        });

        // the special modes: manual, chaos and rapid fire.
        TextMeshProUGUI specialHead = FinalAscentUiKit.Label(pnl, FinalAscentText.Get("apo.config.special"), 30f,
            TextAlignmentOptions.Left, FinalAscentUiKit.InkDim);
        FinalAscentUiKit.Place(specialHead.gameObject, panel, mainX - 378f, 380f, 36f);
        FinalAscentTip.Attach(specialHead.gameObject, "tip.apo.special");
        _manual = FinalAscentUiKit.Check(pnl, panel, mainX - 418f, 380f, 48f,
            FinalAscentText.Get("apo.config.manual"), 21f);
        _manual.onValueChanged.AddListener(on =>
        {
            // Fill sets isOn, which raises onValueChanged. Without this check the listener would
            // write the value back and call Fill from inside Fill.
            if (_quiet) return;
            FinalAscentSpecialModes.SetManual(on);
            Fill();
        });
        FinalAscentTip.Attach(_manual.gameObject, "tip.apo.manual");
        // chaos and rapid fire share a row, half of it each, with a small gap
        // between them.
        float halfRow = 185f;
        // each half is 185 wide and centred 97.5 + 5 from the column centre, so the two inner
        // edges sit at panel ± 5 with a gap of 10.
        _chaos = FinalAscentUiKit.Check(pnl, panel - halfRow * 0.5f - 5f, mainX - 466f, halfRow, 48f,
            FinalAscentText.Get("apo.config.chaos"), 21f);
        Shrink(_chaos);
        _chaos.onValueChanged.AddListener(on =>
        {
            if (_quiet) return;
            FinalAscentSpecialModes.SetChaos(on);
            Fill();
        });
        FinalAscentTip.Attach(_chaos.gameObject, "tip.apo.chaos");
        _rapidfire = FinalAscentUiKit.Check(pnl, panel + halfRow * 0.5f + 5f, mainX - 466f, halfRow, 48f,
            FinalAscentText.Get("apo.config.rapidfire"), 21f);
        Shrink(_rapidfire);
        _rapidfire.onValueChanged.AddListener(on =>
        {
            if (_quiet) return;
            FinalAscentSpecialModes.SetRapidfire(on);
            Fill();
        });
        FinalAscentTip.Attach(_rapidfire.gameObject, "tip.apo.rapidfire");

        // the size buttons: a second click on the chosen one turns the size off.
        float sizeW = 120f;
        // three 120-wide buttons centred at panel - 130, panel and panel + 130 leave gaps of 10
        // between them.
        _mini = SizeButton(pnl, panel - sizeW - 10f, mainX - 514f, sizeW, "apo.config.mini", "tip.apo.mini",
            FinalAscentSize.Mode.Mini);
        _mega = SizeButton(pnl, panel, mainX - 514f, sizeW, "apo.config.mega", "tip.apo.mega", FinalAscentSize.Mode.Mega);
        _ball = SizeButton(pnl, panel + sizeW + 10f, mainX - 514f, sizeW, "apo.config.ball", "tip.apo.ball",
            FinalAscentSize.Mode.Ball);

        // the permanent weather picker.
        _permaHead = FinalAscentUiKit.Label(pnl, FinalAscentText.Get("apo.config.perma"), 24f,
            TextAlignmentOptions.Left, FinalAscentUiKit.Ink);
        FinalAscentUiKit.Place(_permaHead.gameObject, panel, mainX - 560f, 380f, 32f);
        FinalAscentTip.Attach(_permaHead.gameObject, "tip.apo.perma");
        // the EX switch sits to the picker's right, on the same line.
        _perma = FinalAscentUiKit.Drop(pnl, panel - 37f, mainX - 606f, 306f, 52f);
        System.Collections.Generic.List<string> permaOptions = new System.Collections.Generic.List<string> { FinalAscentText.Get("apo.config.perma.off") };
        _permaKeys.Clear();
        // _permaKeys runs parallel to the options, so option i stands for _permaKeys[i]. Index 0
        // holds the empty key, which means off, matching the Perma.Length > 0 test in Fill.
        _permaKeys.Add("");
        // the clusters come in the same order as the weather list, so both pickers list weathers
        // alike.
        foreach (WeatherCluster cluster in new[] { WeatherCluster.Normal, WeatherCluster.Rare, WeatherCluster.Special })
        foreach (WeatherEntry entry in FinalAscentWeatherBook.All)
        {
            if (entry.Cluster != cluster) continue;
            permaOptions.Add(FinalAscentText.Get("weather." + entry.Key));
            _permaKeys.Add(entry.Key);
        }
        _perma.ClearOptions();
        _perma.AddOptions(permaOptions);
        FinalAscentTip.Attach(_perma.gameObject, "tip.apo.perma");
        FinalAscentTipBox.Options(_perma, i =>
        {
            // an index outside the key list gets an empty tip.
            if (i < 0 || i >= _permaKeys.Count) return "";
            string key = _permaKeys[i];
            if (key.Length == 0) return FinalAscentTipBox.Lookup("tip.perma.off");
            // with EX shown and a versioned key, the "tip.perma.x." text is used; when it comes
            // back empty, the plain permanent-weather tip is used instead.
            string payload = ExShown() && FinalAscentFierce.Versioned(key) ? FinalAscentTipBox.Lookup("tip.perma.x." + key) : "";
            return payload.Length > 0 ? payload : FinalAscentTipBox.Lookup("tip.perma." + key);
        });
        _perma.onValueChanged.AddListener(picked =>
        {
            if (_quiet || picked < 0 || picked >= _permaKeys.Count) return;
            // a barred pick is never stored; Fill puts the picker back on the stored choice.
            if (Barred(_permaKeys[picked])) { Fill(); return; }
            FinalAscentSpecialModes.SetPerma(_permaKeys[picked]);
            Fill();
        });

        // the EX switch, usable at the extreme levels only.
        _ex = FinalAscentUiKit.Push(pnl, panelX - 32f, mainX - 606f, 64f, 52f, FinalAscentText.Get("apo.config.perma.ex"),
            Color.white, FinalAscentUiKit.Ink, 22f);
        _ex.onClick.AddListener(() =>
        {
            if (_quiet) return;
            // the flag flips at any level; Fill dims the button outside the extreme levels, and
            // ExShown ignores the flag there.
            FinalAscentPerma.ChosenExtreme = !FinalAscentPerma.ChosenExtreme;
            Fill();
        });
        FinalAscentTip.Attach(_ex.gameObject, "tip.perma.ex");

        _hint = FinalAscentUiKit.Label(pnl, FinalAscentText.Get("apo.config.hint"), 22f,
            TextAlignmentOptions.TopLeft, FinalAscentUiKit.InkDim);
        FinalAscentUiKit.Place(_hint.gameObject, panel, mainX - 700f, 380f, 110f);

        // the close button, centred at 420 and 260 wide, spans 290 to 550. Reset, centred at 245
        // and 70 wide, spans 210 to 280. Both sit on the list's bottom line at -340.
        Button close = FinalAscentUiKit.Push(pnl, panelX - 130f, -mainX + 120f, 260f, Margin, FinalAscentText.Get("button.close"),
            FinalAscentUiKit.Blue, Color.white, 34f);
        close.onClick.AddListener(Hide);
        FinalAscentTip.Attach(close.gameObject, "tip.apo.close");
        // reset, to the close button's left.
        Button reset = FinalAscentUiKit.Push(pnl, panelX - 305f, -mainX + 120f, Margin, Margin, "", FinalAscentUiKit.Inset, FinalAscentUiKit.Ink, 30f);
        GameObject icon = FinalAscentUiKit.Node("Icon", reset.transform);
        FinalAscentUiKit.Place(icon, 0f, 0f, 44f, 44f);
        Image iconImage = icon.AddComponent<Image>();
        iconImage.sprite = ResetIcon();
        iconImage.color = FinalAscentUiKit.Ink;
        // the icon takes no raycasts, so clicks on it reach the reset button beneath.
        iconImage.raycastTarget = false;
        reset.onClick.AddListener(() =>
        {
            // whatever Reset leaves behind is then shown by Fill.
            FinalAscentSpecialModes.Reset();
            Fill();
        });
        FinalAscentTip.Attach(reset.gameObject, "tip.apo.reset");
        FinalAscentTheme.Switch(pnl, panelX + 20f, mainX - 56f, 62f, new Color(1f, 1f, 1f, 0.16f), Color.white);

        // the outline and the accent theme are applied last, after every child exists.
        FinalAscentUiKit.Outline(_root.transform, Width, Height);
        FinalAscentAccent.Theme(_root.transform);
    }

    // the reset icon, an arrow on an open ring, drawn once with four samples per
    // pixel for soft edges.
    private static Sprite _resetIcon;

    /// <summary>
    /// the sprite is drawn on the first call and kept in a static field, so window rebuilds reuse
    /// it.
    /// </summary>
    private static Sprite ResetIcon()
    {
        if (_resetIcon != null) return _resetIcon;
        Texture2D texture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
        texture.wrapMode = TextureWrapMode.Clamp;
        float center = 64f;
        float ringRadius = 39f;
        // the arrowhead's tip is at (103, 88) and its base corners at (84, 58) and (122, 58). The
        // base straddles the ring's middle radius of 39 at angle 0, and the tip points up.
        Vector2 tip = new Vector2(center + ringRadius, center + 24f);
        Vector2 cornerLow = new Vector2(center + ringRadius - 19f, center - 6f);
        Vector2 cornerHigh = new Vector2(center + ringRadius + 19f, center - 6f);
        Color32[] pixels = new Color32[128 * 128];
        for (int row = 0; row < 128; row++)
        for (int col = 0; col < 128; col++)
        {
            int inside = 0;
            for (int sample = 0; sample < 4; sample++)
            {
                // bit 0 of the sample picks the x offset and bit 1 the y offset, giving the points
                // (0.25, 0.25), (0.75, 0.25), (0.25, 0.75) and (0.75, 0.75) inside the pixel.
                float px = col + 0.25f + 0.5f * (sample & 1);
                float py = row + 0.25f + 0.5f * (sample >> 1);
                float dx = px - center;
                float dy = py - center;
                float radius = Mathf.Sqrt(dx * dx + dy * dy);
                float angle = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg;
                if (angle < 0f) angle += 360f;
                // the ring is 14 wide (radius 32 to 46, centred on 39) and is left open from 0 to
                // 55 degrees, counter-clockwise from +x. The arrowhead sits at the 0 degree end of
                // that gap.
                bool ring = radius >= 32f && radius <= 46f && angle >= 55f;
                if (ring || InTriangle(new Vector2(px, py), tip, cornerLow, cornerHigh)) inside++;
            }
            // alpha is the share of covered samples: 0, 63, 127, 191 or 255. The pixels are white,
            // so Image.color does the tinting.
            pixels[row * 128 + col] = new Color32(255, 255, 255, (byte)(inside * 255 / 4));
        }
        texture.SetPixels32(pixels);
        // no mipmaps are built, and the CPU-side copy is dropped once the texture is uploaded.
        texture.Apply(false, true);
        _resetIcon = Sprite.Create(texture, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f), 100f);
        return _resetIcon;
    }

    private static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
    {
        // each d is the cross product of the point against one edge. The point counts as inside,
        // edges included, unless the signs are mixed, which works for either winding order.
        float d1 = (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);
        float d2 = (p.x - c.x) * (b.y - c.y) - (b.x - c.x) * (p.y - c.y);
        float d3 = (p.x - a.x) * (c.y - a.y) - (c.x - a.x) * (p.y - a.y);
        bool neg = (d1 < 0f) || (d2 < 0f) || (d3 < 0f);
        bool pos = (d1 > 0f) || (d2 > 0f) || (d3 > 0f);
        return !(neg && pos);
    }

    // every level but Normal shows in its own ink.
    private static string Tinted(ApoLevel level)
    {
        // other levels are wrapped in a TMP rich-text colour tag holding their ink as hex RGB.
        if (level == ApoLevel.Normal) return FinalAscentApoLevel.TitleOf(level);
        return "<color=#" + ColorUtility.ToHtmlStringRGB(FinalAscentApoLevel.InkOf(level)) + ">"
               + FinalAscentApoLevel.TitleOf(level) + "</color>";
    }

    // shows the current picks and dims whatever conflicts with a mode that is on.
    private void Fill()
    {
        // Normalize runs first, so the widgets show the state after it has adjusted the modes.
        FinalAscentSpecialModes.Normalize();
        bool manual = FinalAscentSpecialModes.Manual;
        FinalAscentSize.Mode size = FinalAscentSpecialModes.Size;
        bool permaOn = FinalAscentSpecialModes.Perma.Length > 0;
        bool chaos = FinalAscentSpecialModes.Chaos;
        bool rapid = FinalAscentSpecialModes.Rapidfire;
        _quiet = true;
        foreach (var pair in _checks) pair.Value.isOn = FinalAscentApoPicks.Wanted(pair.Key);
        _manual.isOn = manual;
        _chaos.isOn = chaos;
        _rapidfire.isOn = rapid;
        FinalAscentMapsPage.Paint(_mini, size == FinalAscentSize.Mode.Mini);
        FinalAscentMapsPage.Paint(_mega, size == FinalAscentSize.Mode.Mega);
        FinalAscentMapsPage.Paint(_ball, size == FinalAscentSize.Mode.Ball);
        // IndexOf gives -1 for a key not in the list, and Max maps that to 0, the off option.
        int shown = Mathf.Max(0, _permaKeys.IndexOf(FinalAscentPerma.Chosen));
        // option texts are repainted before the value is set, so RefreshShownValue copies the new
        // text into the caption.
        PaintPerma();
        _perma.SetValueWithoutNotify(shown);
        _perma.RefreshShownValue();
        // for a barred choice the caption shows the plain weather name instead of the grey fierce
        // title.
        if (Barred(FinalAscentPerma.Chosen)) _perma.captionText.text = FinalAscentText.Get("weather." + FinalAscentPerma.Chosen);
        _quiet = false;
        _level.SetValueWithoutNotify((int)FinalAscentApoLevel.Chosen - 1);
        _level.RefreshShownValue();

        // while a permanent weather is on, the list fades to 0.35 and stops taking input.
        // blocksRaycasts stays true, so the faded rows still catch the pointer.
        _listGroup.alpha = permaOn ? 0.35f : 1f;
        _listGroup.interactable = !permaOn;
        _listGroup.blocksRaycasts = true;
        // chaos and rapid fire may be on together, but each excludes manual and a permanent
        // weather. Manual excludes all three.
        Dim(_manual.gameObject, !permaOn && !chaos && !rapid);
        Dim(_chaos.gameObject, !manual && !permaOn);
        Dim(_rapidfire.gameObject, !manual && !permaOn);
        Dim(_perma.gameObject, !manual && !chaos && !rapid);
        Dim(_permaHead.gameObject, !manual && !chaos && !rapid);
        Dim(_ex.gameObject, !manual && !chaos && !rapid && FinalAscentPerma.ExtremeLevel(FinalAscentApoLevel.Chosen));
        // This check is not usable in the Ball size. If the book has no such key, nothing
        // happens.
        if (_checks.TryGetValue("cactusrain", out Toggle cactus))
            Dim(cactus.gameObject, size != FinalAscentSize.Mode.Ball);
        // manual mode locks the level picker and greys its box and header.
        _level.interactable = !manual;
        _level.image.color = manual ? FinalAscentUiKit.InsetOff : FinalAscentUiKit.Inset;
        _levelHead.color = manual ? new Color(0.62f, 0.62f, 0.64f, 1f) : FinalAscentUiKit.InkDim;
        PaintLevel();
    }

    // the EX switch counts only at the extreme levels.
    private static bool ExShown()
    {
        // true only when both the EX flag is set and the chosen level counts as extreme.
        return FinalAscentPerma.ChosenExtreme && FinalAscentPerma.ExtremeLevel(FinalAscentApoLevel.Chosen);
    }

    // a versioned permanent weather without a fierce copy cannot be picked while
    // EX is shown.
    private static bool Barred(string key)
    {
        // for example, with EX shown, a versioned key that has no fierce copy is refused by the
        // picker's listener.
        return ExShown() && FinalAscentFierce.Versioned(key) && !FinalAscentFierce.Has(key);
    }

    // with EX shown, versions that have a fierce copy show in its ink, the others
    // in grey.
    private void PaintPerma()
    {
        bool shown = ExShown();
        // the EX button's fill turns to the fierce ink while EX is shown, and its label turns
        // white.
        _ex.targetGraphic.color = shown ? FinalAscentFierce.Ink : Color.white;
        TextMeshProUGUI name = _ex.GetComponentInChildren<TextMeshProUGUI>(true);
        if (name != null) name.color = shown ? Color.white : FinalAscentUiKit.Ink;
        string gold = ColorUtility.ToHtmlStringRGB(FinalAscentFierce.Ink);
        string grey = ColorUtility.ToHtmlStringRGB(FinalAscentUiKit.InkDim);
        // the head option (index 0) is left as it is.
        for (int i = 1; i < _permaKeys.Count && i < _perma.options.Count; i++)
        {
            string key = _permaKeys[i];
            string title = FinalAscentText.Get("weather." + key);
            if (shown && FinalAscentFierce.Versioned(key))
            {
                string fierceTitle = FinalAscentFierce.Title(FinalAscentFierce.Of(key));
                // the grey titles are exactly the choices Barred refuses.
                title = FinalAscentFierce.Has(key) ? "<color=#" + gold + ">" + fierceTitle + "</color>" : "<color=#" + grey + ">" + fierceTitle + "</color>";
            }
            _perma.options[i].text = title;
        }
    }

    private void PaintLevel()
    {
        // the caption takes the chosen level's ink only while the picker is usable; Fill sets
        // interactable first.
        if (_level != null && _level.captionText != null)
            _level.captionText.color = _level.interactable ? FinalAscentApoLevel.InkOf(FinalAscentApoLevel.Chosen) : FinalAscentUiKit.InkDim;
    }

    /// <summary>
    /// filled in Build, with index 0 as the empty off key.
    /// </summary>
    private readonly System.Collections.Generic.List<string> _permaKeys = new System.Collections.Generic.List<string>();

    // a check whose name runs long sizes its text down to fit.
    private static void Shrink(Toggle toggle)
    {
        TextMeshProUGUI text = toggle.GetComponentInChildren<TextMeshProUGUI>();
        if (text == null) return;
        // auto-sizing lets the font shrink from 21 down to 14 to fit the half-width check.
        text.enableAutoSizing = true;
        text.fontSizeMin = 14f;
        text.fontSizeMax = 21f;
    }

    private Button SizeButton(Transform parent, float x, float y, float width, string label, string tip, FinalAscentSize.Mode mode)
    {
        // like Shrink, the label can shrink from 21 to 14 to fit the 120-wide button.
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
        // clicking the active size sets None; clicking another size switches straight to it.
        FinalAscentSpecialModes.SetSize(FinalAscentSpecialModes.Size == mode ? FinalAscentSize.Mode.None : mode);
        Fill();
    }

    private static void Dim(GameObject go, bool usable)
    {
        // a CanvasGroup is added on first use and reused after that. Dimmed items fade to 0.4 and
        // stop taking input but still block raycasts.
        CanvasGroup group = go.GetComponent<CanvasGroup>() ?? go.AddComponent<CanvasGroup>();
        group.alpha = usable ? 1f : 0.4f;
        group.interactable = usable;
        group.blocksRaycasts = true;
    }

    // a deselection the picks refuse puts the check back on.
    private void Picked(string key, bool on)
    {
        // Set returning true means the change was kept. Otherwise the toggle is put back on under
        // _quiet, so this method is not re-entered by the toggle's own event.
        if (_quiet) return;
        if (FinalAscentApoPicks.Set(key, on)) return;
        if (_checks.TryGetValue(key, out Toggle toggle)) { _quiet = true; toggle.isOn = true; _quiet = false; }
    }

    /// <summary>
    /// one window is shared process-wide; Show creates it and the text-change check replaces it.
    /// </summary>
    private static FinalAscentApoWindow _instance;
    private static Canvas _canvas;

    private const float Width = 1240f;
    private const float Height = 920f;
    /// <summary>
    /// Margin is used both as the height of the bottom buttons and as the reset button's width.
    /// </summary>
    private const float Margin = 70f;

    private GameObject _root;
    private TMP_Dropdown _level;
    private Toggle _manual;
    private Toggle _chaos;
    private Toggle _rapidfire;
    private Button _mini;
    private Button _mega;
    private Button _ball;
    private TMP_Dropdown _perma;
    private Button _ex;
    private TextMeshProUGUI _permaHead;
    private TextMeshProUGUI _levelHead;
    private CanvasGroup _listGroup;
    private TextMeshProUGUI _hint;
    /// <summary>
    /// set while Fill or Picked change widgets, so the listeners ignore those changes.
    /// </summary>
    private bool _quiet;
    /// <summary>
    /// maps each weather key to its row's toggle, filled in Build and read by Fill and Picked.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, Toggle> _checks = new System.Collections.Generic.Dictionary<string, Toggle>();
}
