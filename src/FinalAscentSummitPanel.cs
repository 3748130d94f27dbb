/*
 * Builds a campfire button on the HUD and a window that shows and controls the state held by
 * FinalAscentSummitFire. Ensure builds everything once under a given transform, then hides the
 * window and calls Refresh so the button matches MenuShown. Build reads the game's campfire sprite
 * first, because the button, its tinted copies and the window's title icon all draw from it. A
 * Driver component on the root polls each frame: Flicker animates the button from whether a fire
 * exists, and Paint redraws the open window from one snapshot of FinalAscentSummitFire. Clicks and
 * toggles call straight into FinalAscentSummitFire, and all rounded shapes share one generated
 * sliced sprite cached in _round.
 */
using System;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace TrueFinalAscent
{
    // The Summit Fire menu: a campfire button on the HUD and the window it opens.
    internal static class FinalAscentSummitPanel
    {
        /// <summary>
        /// The button sits 350 units left of its parent's right edge and 82 up from its bottom, as
        /// a 98-unit square.
        /// </summary>
        private const float FireRight = 350f, FireBottom = 82f, FireSide = 98f;
        /// <summary>
        /// The rim behind the card is 6 units larger in each dimension, which leaves a 3-unit
        /// border on every side.
        /// </summary>
        private const float CardWide = 760f, CardHigh = 760f;
        /// <summary>
        /// Seconds after the first reroll click during which a second click confirms it.
        /// </summary>
        private const float ArmedFor = 4f;

        /// <summary>
        /// _root stays null until Build runs, and Ensure and Refresh use it to tell whether the UI
        /// exists.
        /// </summary>
        private static GameObject _root, _fire, _window;
        private static Image _glow, _fireImage, _fireShadow;
        private static Knob _fireKnob;
        private static RectTransform _fireIcon;
        private static Sprite _grayCampfire, _whiteCampfire;
        private static TMP_Text _status, _message;
        private static Knob _light, _copyCode, _copyLink, _together, _each, _reroll;
        private static Toggle _hud, _public;
        /// <summary>
        /// Slot i holds the i-th character of the fire's code, so there are exactly five tiles in
        /// both the build loop and Paint.
        /// </summary>
        private static readonly TMP_Text[] Tiles = new TMP_Text[5];
        private static readonly Image[] TileEdges = new Image[5];
        /// <summary>
        /// Unscaled time until which a second reroll click confirms. -10 is always in the past
        /// because unscaledTime starts at zero.
        /// </summary>
        private static float _rerollArmed = -10f;
        private static Sprite _round, _campfire;

        private static readonly Color Ember = Hex(0xF2610F), EmberEdge = Hex(0xFFC27A), EmberLip = Hex(0x73230A);
        private static readonly Color Paper = new Color(0.075f, 0.094f, 0.157f, 0.98f), Inset = Hex(0x1D2337), InsetHi = Hex(0x262E47);
        private static readonly Color Chalk = Hex(0xEEF0F6), Dim = Hex(0x9AA1B5), Amber = Hex(0xFFC98A), Bad = Hex(0xFF8A7A), Douse = Hex(0x5A1A12);
        private static readonly Color Shadow = new Color(0.380f, 0.110f, 0f, 0.55f);
        /// <summary>
        /// Drawn over the knob's face and enabled only while a fire exists.
        /// </summary>
        private static Image _litFace;
        private static readonly Color LitTop = Hex(0xFF9D33), LitBottom = Hex(0xC63A0B);

        /// <summary>
        /// Can be called repeatedly: only the first call builds, and every call closes the window.
        /// </summary>
        internal static void Ensure(Transform handler)
        {
            // Unity's overloaded == also counts a destroyed root as null, so a destroyed UI is
            // rebuilt here.
            if (_root == null) Build(handler);
            _window.SetActive(false);
            Refresh();
        }

        /// <summary>
        /// Keeps the button's visibility matching MenuShown and closes the window when the menu is
        /// hidden.
        /// </summary>
        internal static void Refresh()
        {
            if (_root == null) return;
            bool shown = FinalAscentSummitFire.MenuShown;
            // Compares before calling SetActive, so a call that would change nothing is skipped.
            if (_fire.activeSelf != shown) _fire.SetActive(shown);
            if (!shown && _window.activeSelf) _window.SetActive(false);
        }

        // -- Build ---------------------------------------------------------------------------------

        private static void Build(Transform handler)
        {
            _root = FinalAscentUiKit.Node("TellaVel_SummitFire", handler);
            FinalAscentUiKit.Stretch(_root, 0f, 0f, 0f, 0f);
            // Update on Driver runs only while the root is active, so hiding the root stops both
            // Flicker and Paint.
            _root.AddComponent<Driver>();
            // Read the campfire sprite before the tinted copies are made from it.
            _campfire = CampfireSprite();
            // The window is created after the button, so as the later sibling it draws over it.
            BuildFire();
            BuildWindow();
        }

        private static void BuildFire()
        {
            _fire = FinalAscentUiKit.Node("FireButton", _root.transform);
            RectTransform rt = FinalAscentUiKit.Rect(_fire);
            // Anchor and pivot both sit at the bottom-right corner, so the negative x moves the
            // button inward from the right edge.
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(1f, 0f);
            rt.anchoredPosition = new Vector2(-FireRight, FireBottom);
            rt.sizeDelta = new Vector2(FireSide, FireSide);

            // The glow, a child under the knob and wider than it.
            GameObject gl = FinalAscentUiKit.Node("Glow", _fire.transform);
            FinalAscentUiKit.Stretch(gl, -12f, -14f, -12f, -10f);
            // Starts fully transparent; Flicker raises its alpha only while lit.
            _glow = Rounded(gl, new Color(Ember.r, Ember.g, Ember.b, 0f), 24);
            // Without this the glow, which is larger than the knob, would catch clicks around it.
            _glow.raycastTarget = false;

            // Built as a non-primary knob and then stretched over the whole button; Flicker
            // recolours its edge, lip and labels every frame.
            _fireKnob = MakeKnob(_fire.transform, 0f, 0f, FireSide, FireSide, FinalAscentText.Get("summit.menu"), 15f, false);
            FinalAscentUiKit.Stretch(_fireKnob.Go, 0f, 0f, 0f, 0f);
            _fireKnob.Button.onClick.AddListener(Open);
            FinalAscentTip.Attach(_fireKnob.Go, "tip.summit.open");

            // The wordmark sits in a band along the bottom of the knob, under the campfire.
            foreach (TMP_Text t in new[] { _fireKnob.Label, _fireKnob.Under })
            {
                RectTransform tr = t.rectTransform;
                tr.anchorMin = new Vector2(0f, 0f);
                tr.anchorMax = new Vector2(1f, 0f);
                tr.pivot = new Vector2(0.5f, 0f);
                tr.offsetMin = new Vector2(4f, t == _fireKnob.Under ? 6f : 8f);
                tr.offsetMax = new Vector2(-4f, t == _fireKnob.Under ? 26f : 28f);
            }

            // The lit face, just above the knob's face, shown only while the fire burns.
            GameObject lf = FinalAscentUiKit.Node("LitFace", _fireKnob.Go.transform);
            FinalAscentUiKit.Stretch(lf, 2f, 2f, 2f, 2f);
            // Inserting right after the face puts the lit face above it but below the shadow label
            // and label that MakeKnob already added, so the text stays visible.
            lf.transform.SetSiblingIndex(_fireKnob.Face.transform.GetSiblingIndex() + 1);
            _litFace = lf.AddComponent<Image>();
            // A 188-pixel texture with 24-pixel corners; this Image is not sliced, so it stretches
            // to fill the knob.
            _litFace.sprite = LitSprite(188, 24);
            _litFace.raycastTarget = false;
            _litFace.enabled = false;

            // The campfire in the upper part of the knob.
            GameObject c = FinalAscentUiKit.Node("Campfire", _fireKnob.Go.transform);
            _fireIcon = FinalAscentUiKit.Rect(c);
            // Anchored to the knob's top centre with its pivot at the bottom, so the icon spans
            // from 66 to 12 units below the top, above the text band.
            _fireIcon.anchorMin = _fireIcon.anchorMax = new Vector2(0.5f, 1f);
            _fireIcon.pivot = new Vector2(0.5f, 0f);
            _fireIcon.anchoredPosition = new Vector2(0f, -66f);
            _fireIcon.sizeDelta = new Vector2(54f, 54f);

            // The flame on a hard-edged shadow of itself that only reaches down.
            _fireShadow = IconLayer(c.transform, "Shadow", -4f);
            _fireImage = IconLayer(c.transform, "Flame", 0f);

            // Grey from the original (150 + its grey * 0.4), and plain white.
            _grayCampfire = Tinted(_campfire, "TellaVel_GrayCampfire", p =>
            {
                // Standard luminance weights, compressed into 150 to 252. A white pixel gives 150
                // + 255 × 0.4 = 252, and a black one gives 150. Blue gets +6, capped at 255.
                byte g = (byte)Mathf.Clamp(150f + (0.30f * p.r + 0.59f * p.g + 0.11f * p.b) * 0.4f, 0f, 255f);
                return new Color32(g, g, (byte)Mathf.Min(255, g + 6), p.a);
            });
            // Keeps each pixel's alpha, so the silhouette still matches the art.
            _whiteCampfire = Tinted(_campfire, "TellaVel_WhiteCampfire", p => new Color32(255, 255, 255, p.a));
            _fireShadow.sprite = _whiteCampfire;
            // Image colour multiplies the sprite's, so the white copy becomes a flat silhouette in
            // this colour at 0.4 alpha.
            _fireShadow.color = new Color(0.376f, 0.110f, 0f, 0.4f);
        }

        // The campfire sprite of the game's own HUD bar: the first child image that has a sprite.
        internal static Sprite CampfireSprite()
        {
            // Returns null if the manager, its bar or the bar's campfire is missing.
            GUIManager g = GUIManager.instance;
            if (g == null || g.bar == null || g.bar.campfire == null) return null;
            // The search includes inactive objects and the campfire object's own Image.
            foreach (Image im in g.bar.campfire.GetComponentsInChildren<Image>(true))
            {
                if (im != null && im.sprite != null) return im.sprite;
            }
            return null;
        }

        /// <summary>
        /// A full-size child layer, shifted vertically by down (negative moves it lower), that
        /// shows the campfire sprite.
        /// </summary>
        private static Image IconLayer(Transform parent, string name, float down)
        {
            GameObject go = FinalAscentUiKit.Node(name, parent);
            FinalAscentUiKit.Stretch(go, 0f, 0f, 0f, 0f);
            ((RectTransform)go.transform).anchoredPosition = new Vector2(0f, down);
            Image img = go.AddComponent<Image>();
            img.preserveAspect = true;
            img.raycastTarget = false;
            img.sprite = _campfire;
            // An Image with no sprite would draw a solid rectangle, so it stays disabled when the
            // art is missing.
            img.enabled = _campfire != null;
            return img;
        }

        // A rounded square with a diagonal gradient from LitTop through Ember to LitBottom.
        private static Sprite LitSprite(int size, int radius)
        {
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "TellaVel_SummitLit" };
            t.wrapMode = TextureWrapMode.Clamp;
            float angle = Mathf.Deg2Rad * 160f;
            // At 160 degrees, dx ≈ 0.342 and dy ≈ 0.940. Dividing by |dx| + |dy| ≈ 1.282 maps the
            // extreme corners exactly to 0 and 1.
            float dx = Mathf.Sin(angle), dy = -Mathf.Cos(angle);
            float norm = Mathf.Abs(dx) + Mathf.Abs(dy);
            var px = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // u runs left to right and v runs from the top of the drawn image down, both
                    // within −0.5 to 0.5, because texture row 0 is the bottom row.
                    float u = (x + 0.5f) / size - 0.5f, v = 0.5f - (y + 0.5f) / size;
                    // The top-left corner (u = −0.5, v = −0.5) gives 0.5 − 0.5 = 0 and shows
                    // LitTop. The bottom-right corner gives 1 and shows LitBottom.
                    float proj = Mathf.Clamp01(0.5f + (u * dx + v * dy) / norm);
                    // LitTop blends to Ember over the first 55%, and Ember blends to LitBottom
                    // over the rest. For example, proj 0.275 is halfway between LitTop and Ember.
                    Color col = proj < 0.55f ? Color.Lerp(LitTop, Ember, proj / 0.55f) : Color.Lerp(Ember, LitBottom, (proj - 0.55f) / 0.45f);
                    // Clamping the pixel centre into the inner square finds the nearest point on
                    // it. d is then the signed distance to the rounded edge: negative inside,
                    // positive outside.
                    float cx = Mathf.Clamp(x + 0.5f, radius, size - radius), cy = Mathf.Clamp(y + 0.5f, radius, size - radius);
                    float d = Mathf.Sqrt((x + 0.5f - cx) * (x + 0.5f - cx) + (y + 0.5f - cy) * (y + 0.5f - cy)) - radius;
                    // Gives a one-pixel soft edge. A pixel centre exactly on the corner arc has d
                    // = 0, so alpha is 0.5.
                    col.a = Mathf.Clamp01(0.5f - d);
                    px[y * size + x] = col;
                }
            // No mipmaps, and the texture stops being CPU-readable once uploaded.
            t.SetPixels32(px); t.Apply(false, true);
            return Sprite.Create(t, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        }
    // -- Flicker ------------------------------------------------------------------------------
        // Lit: white flame with a perlin sway, shadow, glow pulse and lit face. Unlit: grey and still.
        private static void Flicker()
        {
            // The lit state comes fresh from Current() every frame, not from stored state.
            bool lit = FinalAscentSummitFire.Current() != null;
            float t = Time.unscaledTime;
            // Without the campfire art the icon part is skipped, but the glow and knob colours
            // below still update.
            if (_fireImage != null && _campfire != null)
            {
                // Falls back to the original sprite when a tinted copy could not be made.
                Sprite wanted = lit ? (_whiteCampfire ?? _campfire) : (_grayCampfire ?? _campfire);
                if (_fireImage.sprite != wanted) _fireImage.sprite = wanted;
                _fireShadow.enabled = lit && _whiteCampfire != null;
                if (lit)
                {
                    float nx = Mathf.PerlinNoise(t * 7f, 0.3f), nz = Mathf.PerlinNoise(0.7f, t * 5f) - 0.5f;
                    // Both noise values stay roughly in 0 to 1, and nz is shifted to about ±0.5.
                    // If the white copy is missing, the original is tinted instead, with green
                    // varying from 0.62 to 0.80.
                    _fireImage.color = _whiteCampfire != null ? Color.white : new Color(1f, 0.62f + 0.18f * nx, 0.30f + 0.12f * nx, 1f);
                    // The pivot is at the icon's base, so the height change from 0.94 to 1.06 and
                    // the tilt of about ±3 degrees sway the flame from the bottom.
                    _fireIcon.localScale = new Vector3(1f + 0.03f * nz, 0.94f + 0.12f * nx, 1f);
                    _fireIcon.localRotation = Quaternion.Euler(0f, 0f, nz * 6f);
                }
                else
                {
                    // With a grey copy, white shows it unchanged; without one, the original is
                    // dimmed and slightly desaturated by tint.
                    _fireImage.color = _grayCampfire != null ? Color.white : new Color(0.78f, 0.78f, 0.8f, 0.9f);
                    _fireIcon.localScale = Vector3.one;
                    _fireIcon.localRotation = Quaternion.identity;
                }
            }
            if (_glow != null)
            {
                // pulse rises from 0 to 1 and falls back smoothly, so the glow's alpha swings
                // between 0.28 and 0.55.
                float pulse = 0.5f - 0.5f * Mathf.Cos(t * 2.243995f);
                Color gc = _glow.color;
                gc.a = lit ? 0.28f + 0.27f * pulse : 0f;
                _glow.color = gc;
            }
            if (_fireKnob != null)
            {
                // _litFace is created together with _fireKnob in BuildFire, so this null check
                // covers both.
                _litFace.enabled = lit;
                _fireKnob.Edge.color = lit ? EmberEdge : new Color(Ember.r, Ember.g, Ember.b, 0.45f);
                _fireKnob.Lip.color = lit ? EmberLip : Hex(0x0B0E18);
                _fireKnob.Label.color = lit ? Color.white : Dim;
                // The shadow label shows only while lit, matching the filled style of Choice.
                _fireKnob.Under.enabled = lit;
            }
        }

        // A re-paint of the art's own colour pixels. A failure anywhere in it must not leave the menu
        // blank, so it logs and hands back null, and the original art is kept.
        private static Sprite Tinted(Sprite source, string name, Func<Color32, Color32> paint)
        {
            // Callers treat null as keep the original sprite.
            if (source == null || source.texture == null) return null;
            // The active render texture is restored in finally, even when an exception is thrown.
            RenderTexture prior = RenderTexture.active;
            RenderTexture staging = null;
            try
            {
                Texture2D tex = source.texture;
                Rect r = source.textureRect;
                // textureRect is the sprite's region within a texture that may be larger, such as
                // an atlas.
                int w = Mathf.FloorToInt(r.width), h = Mathf.FloorToInt(r.height);

                // A separate copy: the source texture itself is never written.
                staging = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
                // ReadPixels reads from the active render texture, so copying to the GPU first
                // lets the pixels be read whether or not the texture is CPU-readable.
                Graphics.Blit(tex, staging);
                RenderTexture.active = staging;
                var copy = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name };
                // Copies only the sprite's own region into the new texture's bottom-left corner.
                copy.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
                var px = copy.GetPixels32();
                for (int i = 0; i < px.Length; i++) px[i] = paint(px[i]);
                copy.SetPixels32(px);
                copy.Apply(false, true);
                // Uses the source's pixelsPerUnit, so the copy draws at the same size as the
                // original.
                return Sprite.Create(copy, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[FinalAscent] Summit Fire: " + name + " not created (" + ex.Message + ") - keeping the original.");
                return null;
            }
            finally
            {
                RenderTexture.active = prior;
                // Temporary render textures come from a shared pool and are handed back here.
                if (staging != null) RenderTexture.ReleaseTemporary(staging);
            }
        }

    // -- The window ---------------------------------------------------------------------------

        private static void BuildWindow()
        {
            _window = FinalAscentUiKit.Node("Window", _root.transform);
            FinalAscentUiKit.Stretch(_window, 0f, 0f, 0f, 0f);

            // A full-size raycast target that catches pointer clicks over its area while the
            // window is open, so controls behind it do not receive them.
            Image dim = _window.AddComponent<Image>();
            dim.color = new Color(0.016f, 0.031f, 0.090f, 0.72f);
            dim.raycastTarget = true;

            GameObject rim = FinalAscentUiKit.Node("Rim", _window.transform);
            FinalAscentUiKit.Place(rim, 0f, 0f, CardWide + 6f, CardHigh + 6f);
            // Not a raycast target; the card on top handles input.
            Rounded(rim, new Color(EmberEdge.r, EmberEdge.g, EmberEdge.b, 0.35f), 16).raycastTarget = false;

            GameObject card = FinalAscentUiKit.Node("Card", _window.transform);
            FinalAscentUiKit.Place(card, 0f, 0f, CardWide, CardHigh);
            Rounded(card, Paper, 16);
            Transform c = card.transform;

            // The campfire at the side of the title.
            if (_campfire != null) Icon(c, -320f, 320f, 60f);
            Text(c, FinalAscentText.Get("summit.title"), 46f, Ember, TextAlignmentOptions.Left, -10f, 322f, 560f, 64f, "Title");

            Knob x = MakeKnob(c, 335f, 327f, 52f, 52f, "X", 26f, false);
            // Close only hides the window; the Driver then stops calling Paint.
            x.Button.onClick.AddListener(Close);

            // Empty until Paint fills it.
            _status = Text(c, "", 24f, Dim, TextAlignmentOptions.Center, 0f, 262f, 680f, 34f, "Status");

            // Five code tiles.
            for (int i = 0; i < 5; i++)
            {
                // (i − 2) × 108 centres the row. i = 0 gives −216, i = 2 gives 0 and i = 4 gives
                // 216, so the 92-unit tiles have 16-unit gaps.
                float cx = (i - 2) * 108f;
                GameObject t = FinalAscentUiKit.Node("Tile" + i, c);
                FinalAscentUiKit.Place(t, cx, 170f, 92f, 112f);
                TileEdges[i] = Rounded(t, InsetHi, 16);
                GameObject inner = FinalAscentUiKit.Node("Inner", t.transform);
                // The inner fill is inset 3 units, so TileEdges shows as a 3-unit border that
                // Paint turns Ember while lit.
                FinalAscentUiKit.Stretch(inner, 3f, 3f, 3f, 3f);
                Rounded(inner, Inset, 16).raycastTarget = false;
                Tiles[i] = Text(t.transform, "-", 64f, Chalk, TextAlignmentOptions.Center, 0f, 0f, 92f, 112f, "Char");
            }

            // Two copy knobs, code and link, side by side under the tiles.
            _copyCode = MakeKnob(c, -131f, 65f, 250f, 54f, "", 22f, false);
            // Paint disables both copy knobs while no fire exists.
            _copyCode.Button.onClick.AddListener(FinalAscentSummitFire.CopyCode);
            _copyLink = MakeKnob(c, 131f, 65f, 250f, 54f, "", 22f, false);
            _copyLink.Button.onClick.AddListener(FinalAscentSummitFire.CopyLink);
            FinalAscentTip.Attach(_copyLink.Go, "tip.summit.link");

            // The only primary knob in the window, and the one Open selects for gamepads.
            _light = MakeKnob(c, 0f, -18f, 520f, 76f, "", 32f, true);
            _light.Button.onClick.AddListener(OnLight);

            GameObject rule = FinalAscentUiKit.Node("Rule", c);
            FinalAscentUiKit.Place(rule, 0f, -78f, 680f, 2f);
            FinalAscentUiKit.Box(rule, new Color(1f, 1f, 1f, 0.10f)).raycastTarget = false;
            Text(c, FinalAscentText.Get("summit.vote"), 26f, Chalk, TextAlignmentOptions.Left, -205f, -122f, 270f, 40f, "VoteLabel");
            _together = MakeKnob(c, 72f, -122f, 172f, 52f, "", 22f, false);
            // These mode strings must match the ones Paint compares against Mode.
            _together.Button.onClick.AddListener(() => FinalAscentSummitFire.SetMode("together"));
            _each = MakeKnob(c, 250f, -122f, 172f, 52f, "", 22f, false);
            _each.Button.onClick.AddListener(() => FinalAscentSummitFire.SetMode("each"));
            FinalAscentTip.Attach(_together.Go, "tip.summit.mode");
            FinalAscentTip.Attach(_each.Go, "tip.summit.mode");

            FinalAscentUiKit.SampleScene();
            // Darken restyles the toggle right after Check creates it, recolouring its box and
            // text.
            _hud = FinalAscentUiKit.Check(c, -10f, -182f, 660f, 40f, FinalAscentText.Get("summit.hud"), 22f, Chalk); Darken(_hud);
            _hud.onValueChanged.AddListener(FinalAscentSummitFire.SetHud);
            FinalAscentTip.Attach(_hud.gameObject, "tip.summit.hud");
            _public = FinalAscentUiKit.Check(c, -10f, -228f, 660f, 40f, FinalAscentText.Get("summit.public"), 22f, Chalk); Darken(_public);
            _public.onValueChanged.AddListener(FinalAscentSummitFire.SetListed);
            FinalAscentTip.Attach(_public.gameObject, "tip.summit.public");
            _reroll = MakeKnob(c, 0f, -284f, 340f, 50f, "", 20f, false);
            _reroll.Button.onClick.AddListener(OnReroll);
            FinalAscentTip.Attach(_reroll.Go, "tip.summit.reroll");
            _message = Text(c, "", 21f, Dim, TextAlignmentOptions.Center, 0f, -334f, 700f, 40f, "Message");

            // Hidden until Open.
            _window.SetActive(false);
        }

        // -- Behaviour -----------------------------------------------------------------------------

        private static void Open()
        {
            // Ignores clicks when the menu is switched off.
            if (!FinalAscentSummitFire.MenuShown) return;
            // Each opening starts with the reroll disarmed.
            _rerollArmed = -10f;
            // Loads the stored settings into the toggles before the window shows.
            FinalAscentUiKit.SetCheck(_hud, FinalAscentSummitFire.Hud);
            FinalAscentUiKit.SetCheck(_public, FinalAscentSummitFire.Listed);
            // Drawn over everything else under the same parent.
            _root.transform.SetAsLastSibling();
            _window.SetActive(true);
            // Paints once now, so the first visible frame already has captions and state, not
            // empty labels.
            Paint();
            // Focus the main button so a gamepad has something selected.
            if (UnityEngine.EventSystems.EventSystem.current != null) UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(_light.Go);
        }
        /// <summary>
        /// Guards against a call before the window has been built.
        /// </summary>
        private static void Close() { if (_window != null) _window.SetActive(false); }

        private static void OnLight()
        {
            // Toggles the fire: douses if one exists, otherwise lights. Paint only enables this
            // for a host who is not busy.
            if (FinalAscentSummitFire.Current() != null) FinalAscentSummitFire.Douse(); else FinalAscentSummitFire.Light();
        }

        // The first click arms the reroll for a few seconds, the second one within that time confirms it.
        private static void OnReroll()
        {
            // Example: a click at t = 10 arms until 14. A click at 12 confirms the reroll and
            // disarms it. A click at 15 instead re-arms until 19.
            if (Time.unscaledTime < _rerollArmed) { _rerollArmed = -10f; FinalAscentSummitFire.Reroll(); }
            else _rerollArmed = Time.unscaledTime + ArmedFor;
        }

        // Every frame while the window is open, off one snapshot of the fire.
        private static void Paint()
        {
            // Every part below reads this one snapshot, so the window never mixes two fire states
            // in one frame.
            FinalAscentSummitFire.Fire f = FinalAscentSummitFire.Current();
            bool host = FinalAscentSummitFire.Host, busy = FinalAscentSummitFire.Busy;
            bool lit = f != null;

            Set(_status, lit
                ? FinalAscentText.Get("summit.burning") + "  ·  " + FinalAscentText.Format("summit.viewers", FinalAscentSummitFire.Viewers.ToString())
                : FinalAscentText.Get("summit.off"));
            _status.color = lit ? Amber : Dim;

            for (int i = 0; i < 5; i++)
            {
                // Shows character i of the code, or "-" when the code is shorter. Only the first
                // five characters are ever shown.
                Set(Tiles[i], lit && f.Code.Length > i ? f.Code[i].ToString() : "-");
                // Unlit characters use the same colour as the tile edge, so the dashes are faint.
                Tiles[i].color = lit ? Chalk : InsetHi;
                TileEdges[i].color = lit ? Ember : InsetHi;
            }
            Set(_copyCode.Label, FinalAscentText.Get("summit.copycode"));
            Set(_copyLink.Label, FinalAscentText.Get("summit.copylink"));
            // Copying is possible only while a fire exists.
            Enable(_copyCode, lit);
            Enable(_copyLink, lit);

            // The big button: light, or douse once it burns.
            Set(_light.Label, FinalAscentText.Get(lit ? "summit.douse" : "summit.light"));
            // Lit, the big button switches to the douse colours.
            Paint(_light, lit ? Douse : Ember, lit ? Bad : EmberEdge, lit ? Hex(0x2A0A06) : EmberLip);

            // Only the host may light or douse, and not while busy.
            Enable(_light, host && !busy);

            // The vote, the chosen option filled.
            string mode = FinalAscentSummitFire.Mode;
            Set(_together.Label, FinalAscentText.Get("summit.vote.together"));
            Set(_each.Label, FinalAscentText.Get("summit.vote.each"));
            // A mode matching neither string leaves both options unfilled.
            Choice(_together, mode == "together");
            Choice(_each, mode == "each");
            // Non-hosts can see the vote but cannot change it.
            Enable(_together, host);
            Enable(_each, host);

            // The switches follow the stored settings; only the host may change the listing.
            if (_hud.isOn != FinalAscentSummitFire.Hud) FinalAscentUiKit.SetCheck(_hud, FinalAscentSummitFire.Hud);
            // The toggles are written only when they differ from the stored value, so they follow
            // changes made elsewhere.
            if (_public.isOn != FinalAscentSummitFire.Listed) FinalAscentUiKit.SetCheck(_public, FinalAscentSummitFire.Listed);
            // The HUD toggle stays usable for everyone; only the listing toggle depends on being
            // host.
            if (_public.interactable != host) _public.interactable = host;

            // Reroll: an outlined knob, filled while armed.
            bool armed = Time.unscaledTime < _rerollArmed;
            // The label and colours change while armed, so the second click's meaning is visible.
            Set(_reroll.Label, FinalAscentText.Get(armed ? "summit.reroll.sure" : "summit.reroll"));
            Paint(_reroll, armed ? Douse : Inset, armed ? Bad : new Color(Ember.r, Ember.g, Ember.b, 0.5f), Hex(0x0B0E18));

            // Rerolling needs a host, a lit fire and no pending work.
            Enable(_reroll, host && lit && !busy);

            // The line under the panel: the status, or why the host cannot act.
            string line = FinalAscentSummitFire.Status;
            bool warn = false;
            // A non-empty Status always takes priority. Otherwise a warning explains why the host
            // cannot act, or the line is left empty.
            if (line.Length == 0)
            {
                // Blocker returns a text key, empty when nothing blocks; it is looked up only for
                // an unlit fire.
                string blocked = FinalAscentSummitFire.Blocker();
                if (!host) { line = FinalAscentText.Get("summit.hostonly"); warn = true; }
                else if (!lit && blocked.Length > 0) { line = FinalAscentText.Get(blocked); warn = true; }
            }
            Set(_message, line);
            // Warnings are shown in Bad, and normal status lines in Amber.
            _message.color = warn ? Bad : Amber;
        }

        /// <summary>
        /// Chosen options are drawn filled like a primary knob, with the shadow label on; others
        /// are outlined and dim.
        /// </summary>
        private static void Choice(Knob knob, bool on)
        {
            Paint(knob, on ? Ember : Inset, on ? EmberEdge : new Color(Ember.r, Ember.g, Ember.b, 0.40f), on ? EmberLip : Hex(0x0B0E18));
            knob.Label.color = on ? Color.white : Dim;
            knob.Under.enabled = on;
        }

        private static void Paint(Knob knob, Color face, Color edge, Color lip)
        {
            knob.Face.color = face;
            knob.Edge.color = edge;
            knob.Lip.color = lip;
        }

        /// <summary>
        /// A CanvasGroup is added on first use and then reused, and its alpha dims the whole knob,
        /// labels included.
        /// </summary>
        private static void Enable(Knob knob, bool on)
        {
            if (knob.Button.interactable != on) knob.Button.interactable = on;
            // GetComponent is called every frame from Paint, but only the first call per knob adds
            // a component.
            CanvasGroup g = knob.Go.GetComponent<CanvasGroup>();
            if (g == null) g = knob.Go.AddComponent<CanvasGroup>();
            g.alpha = on ? 1f : 0.4f;
        }

        // Only write the text when it changes: the panel paints every frame, and re-assigning
        // text dirties the TextMeshPro mesh.
        private static void Set(TMP_Text text, string value)
        {
            if (text != null && text.text != value) text.text = value;
        }

        // A knob: a lip 4px under it, an edge, a face, an engraved shadow label and the label on top.
        private static Knob MakeKnob(Transform parent, float x, float y, float w, float h, string caption, float size, bool primary)
        {
            // Children are added back to front: lip, edge, face, shadow label and label, so later
            // ones draw on top.
            var k = new Knob { Go = FinalAscentUiKit.Node("Knob", parent) };
            FinalAscentUiKit.Place(k.Go, x, y, w, h);

            GameObject lip = FinalAscentUiKit.Node("Lip", k.Go.transform);
            // Shifted 4 units down, so the lip shows as a strip under the knob.
            FinalAscentUiKit.Stretch(lip, 0f, -4f, 0f, 4f);
            k.Lip = Rounded(lip, primary ? EmberLip : Hex(0x0B0E18));
            k.Lip.raycastTarget = false;
            GameObject edge = FinalAscentUiKit.Node("Edge", k.Go.transform);
            FinalAscentUiKit.Stretch(edge, 0f, 0f, 0f, 0f);
            // Also the button's target graphic, so hover and press tints show on this edge.
            k.Edge = Rounded(edge, primary ? EmberEdge : new Color(Ember.r, Ember.g, Ember.b, 0.50f));

            GameObject face = FinalAscentUiKit.Node("Face", k.Go.transform);
            // Inset 2 units, so the edge shows as a 2-unit ring around the face.
            FinalAscentUiKit.Stretch(face, 2f, 2f, 2f, 2f);
            k.Face = Rounded(face, primary ? Ember : Inset);

            k.Under = Text(k.Go.transform, caption, size, Shadow, TextAlignmentOptions.Center, 0f, -2f, w, h, "Shadow");
            // 2 units lower than the label, which gives the engraved shadow.
            FinalAscentUiKit.Stretch(k.Under.gameObject, 8f, -2f, 8f, 2f);
            k.Under.enabled = primary;
            k.Label = Text(k.Go.transform, caption, size, primary ? Color.white : Chalk, TextAlignmentOptions.Center, 0f, 0f, w, h, "Label");
            FinalAscentUiKit.Stretch(k.Label.gameObject, 8f, 0f, 8f, 0f);

            k.Button = k.Go.AddComponent<Button>();
            k.Button.targetGraphic = k.Edge;
            var cb = ColorBlock.defaultColorBlock;
            // Normal is 0.9, so hovering brightens to full white. Pressed is 0.75, and disabled is
            // 0.7 on top of the CanvasGroup's dimming.
            cb.normalColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            cb.highlightedColor = Color.white;
            cb.selectedColor = cb.normalColor;
            cb.pressedColor = new Color(0.75f, 0.75f, 0.75f, 1f);
            cb.disabledColor = new Color(0.7f, 0.7f, 0.7f, 1f);
            cb.fadeDuration = 0.08f;
            k.Button.colors = cb;
            FinalAscentClickSound.Attach(k.Go);
            return k;
        }

        // One layer of text in the game's font when there is one, auto-sized down to 55% to fit.
        private static TMP_Text Text(Transform parent, string text, float size, Color color, TextAlignmentOptions align, float x, float y, float w, float h, string name)
        {
            TextMeshProUGUI t = FinalAscentUiKit.Label(parent, text, size, align, color);
            t.gameObject.name = name;
            FinalAscentUiKit.Place(t.gameObject, x, y, w, h);

            TMP_FontAsset peak = FinalAscentUiKit.PeakFont();
            if (peak != null) { t.font = peak; t.fontSharedMaterial = peak.material; }

            // With no wrapping, auto-size shrinks long text instead. At size 46 the floor is 46 ×
            // 0.55 = 25.3.
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            t.enableAutoSizing = true;
            t.fontSizeMin = size * 0.55f;
            t.fontSizeMax = size;
            // Text never takes clicks, so the knob's images receive them.
            t.raycastTarget = false;
            return t;
        }

        // The game's own campfire sprite as a plain image.
        private static void Icon(Transform parent, float x, float y, float size)
        {
            GameObject go = FinalAscentUiKit.Node("Campfire", parent);
            FinalAscentUiKit.Place(go, x, y, size, size);
            Image img = go.AddComponent<Image>();
            img.sprite = _campfire;
            img.preserveAspect = true;
            img.raycastTarget = false;
        }

        // Restyles a toggle: dark box, ember edge and check mark, chalk text in the game's font.
        private static void Darken(Toggle toggle)
        {
            // Only child images named Edge, Mark, Short or Long are recoloured; other children
            // keep their colours.
            Image box = toggle.targetGraphic as Image;
            if (box != null)
            {
                box.color = Inset;
                foreach (Image i in box.GetComponentsInChildren<Image>(true))
                {
                    string nm = i.gameObject.name;
                    if (nm == "Edge") i.color = new Color(Ember.r, Ember.g, Ember.b, 0.60f);
                    else if (nm == "Mark" || nm == "Short" || nm == "Long") i.color = Ember;
                }
            }
            TMP_FontAsset peak = FinalAscentUiKit.PeakFont();
            foreach (TMP_Text t in toggle.GetComponentsInChildren<TMP_Text>(true))
            {
                // Falls back to the existing font when the game font is not found, but still
                // applies the chalk colour.
                if (peak != null) { t.font = peak; t.fontSharedMaterial = peak.material; }
                t.color = Chalk;
            }
        }

        // A sliced rounded rectangle; the radius scales the corner via pixelsPerUnitMultiplier.
        private static Image Rounded(GameObject go, Color color, int radius = 16)
        {
            Image img = go.AddComponent<Image>();
            img.sprite = Round();
            img.type = Image.Type.Sliced;
            // The sprite's 18-pixel border is scaled by this multiplier, which is 1.125 for radius
            // 16 and 0.75 for radius 24. Max guards against dividing by zero or a negative radius.
            img.pixelsPerUnitMultiplier = 18f / Mathf.Max(1, radius);

            img.color = color;
            return img;
        }

        private static Sprite Round()
        {
            // The 64-pixel texture is built once and shared by every rounded image.
            if (_round != null) return _round;
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.name = "TellaVel_Round";
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // The inner square is 18 to 46, so each corner has a radius of 18, which
                    // matches the slice border.
                    float cx = Mathf.Clamp(x + 0.5f, 18f, 46f), cy = Mathf.Clamp(y + 0.5f, 18f, 46f);
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx, cy));
                    // Alpha is full inside, zero beyond the arc, and about half exactly on it (d =
                    // 18).
                    byte a = (byte)Mathf.RoundToInt(Mathf.Clamp01(18f - d + 0.5f) * 255f);
                    px[y * 64 + x] = new Color32(255, 255, 255, a);
                }
            t.SetPixels32(px);
            t.Apply(false, true);
            // The 18-pixel borders keep the corners fixed while the 28-pixel middle stretches.
            _round = Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(18, 18, 18, 18));
            _round.name = "TellaVel_Round";
            return _round;
        }

        /// <summary>
        /// Splits 0xRRGGBB into channels with alpha 1. For example, 0xFF8000 gives (1, 0.502, 0).
        /// </summary>
        private static Color Hex(int rgb) => new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);

        /// <summary>
        /// Holds a knob's parts so Paint, Choice and Enable can restyle it without searching its
        /// children.
        /// </summary>
        private sealed class Knob
        {
            public GameObject Go;
            public Button Button;
            public Image Lip;
            public Image Edge;
            public Image Face;
            public TMP_Text Label;
            public TMP_Text Under;
        }

        // Animates the fire button and repaints the open window every frame.
        private sealed class Driver : MonoBehaviour
        {
            /// <summary>
            /// The two checks are independent, so the button keeps flickering while the window is
            /// open.
            /// </summary>
            private void Update()
            {
                if (_fire != null && _fire.activeSelf) Flicker();
                if (_window != null && _window.activeSelf) Paint();
            }
        }
    }
}
