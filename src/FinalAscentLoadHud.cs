namespace TrueFinalAscent
{
   using System;
   using System.Collections;
   using System.Collections.Generic;
   using System.Text;
   using HarmonyLib;
   using UnityEngine;
   using UnityEngine.UI;
   using TMPro;

    // The load screen overlay: the current phase, a step list with a share per unit, and the light bake.
    // Rows come in the order the build announces them.
    internal static class FinalAscentLoadHud
    {
        private const string Tag = "[FinalAscent]";

        // The card's lines, each its own GameObject.
        private static GameObject _root;    // our own overlay canvas, above the game's UI
        private static TMP_Text _mainLabel;   // the phase and its dots
        private static TMP_Text _stripLabel;  // the unit list, one "name N%" per unit
        private static TMP_Text _keyLabel;    // the phase key in diagnosing, otherwise hidden
        private static TMP_Text _detailLabel; // what is being done in diagnosing, otherwise hidden
        private static TMP_Text _bakeLabel;   // the CPU light bake, own colour, only while it runs

       internal static bool Up { get { return _root != null; } }

        // The light bake line's own colour.
        private static readonly Color BakeYellow = new Color(1f, 0.82f, 0.29f);

        // Cached text behind Show and the ticker.
        private static string _main = string.Empty;
        private static string _key = string.Empty;
        private static bool _dots = true;           // the animated "." - off once loading is done
        private static string _detail = string.Empty;
        private static readonly List<string> _biomeOrder = new List<string>();  // place keys - NOT biome names, which repeat across places
        private static readonly Dictionary<string, int> _biomeTotal = new Dictionary<string, int>();
        private static readonly Dictionary<string, int> _biomeDone = new Dictionary<string, int>();
        private static readonly Dictionary<string, int> _biomeTimes = new Dictionary<string, int>();

        // Transform to place key: the root of every place that builds itself, and for a linked place
        // the parts it counts as its own. KeyOf walks up from a member; without a match it counts
        // under its biome type.
        private static readonly Dictionary<Transform, string> _rootKeys = new Dictionary<Transform, string>();
        private const string KilnKey = "Kiln";
        private const string CitadelKey = "Citadel";

        // Parts of a linked place that count as its own rather than its partner's.
        private static readonly string[] KilnShares = { "Volcano/Caldera_Segment/LavaRivers", "Volcano/SpecialDay Volcano" };
        private static readonly string[] CitadelShares = { "Gloom Temple/Treasure Room Spawners", "Gloom Temple/Temple Interior Details", "Gloom Temple/SpecialDay Temple" };
        // One strip entry for one or more units, with their summed share; a null Key is the hidden places' entry.
        private sealed class Masked { internal string Key; internal readonly List<string> Keys = new List<string>(); }
        private static readonly List<Masked> _masked = new List<Masked>();
        private static int _maskedRows;

        // The unit being worked right now, with its live share (BiomeBegin/Progress/Step).
        // Both reset at the end of every unit, so a stale step never survives.
        private static float _biomeFraction;
        private static string _biomeUnit = string.Empty;

        // What the strip draws as mid-build, and the span one unit must stay on
        // before the strip can follow whatever came after it.
        private static string _activeBiome = string.Empty;
        private static float _activeUntil;
        // The weight of the running unit, credited in full when its step ends.
        private static int _biomeWeight = 1;
        private const float ActiveHold = 0.5f;

        private const string StripEntryGap = "<color=#4A4A4A>   </color>";

        // The tick drawn next to a finished unit: the token, the sprite asset behind it when it is
        // an image, and which way was taken, for the log.
        private static TMP_SpriteAsset _tickSprites;
        private static string _tick = string.Empty;     // the token itself - empty when there is none
        private static string _tickHow = "keiner";      // which method won, for the log and for a bug report

       internal static void Show()
        {
            // Only one overlay at a time; a second call while it is up does nothing and keeps the
            // current state.
            if (_root != null) return;

            _root = new GameObject("FA_LoadHud");
            // Kept across scene loads, because the loading screen changes scenes while the card
            // must stay on.
            UnityEngine.Object.DontDestroyOnLoad(_root);
            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 32767;                          // above the game's own loading UI
            CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // Scaled by height, so the 1280-wide card keeps its size next to the fixed 1080
            // reference height.
            scaler.matchWidthOrHeight = 1f;

            // The card, anchored to the bottom centre.
            GameObject box = new GameObject("Box");
            box.transform.SetParent(_root.transform, false);
            Graphic backing = box.AddComponent<Image>();
            backing.color = new Color(0f, 0f, 0f, 0.93f);
            backing.raycastTarget = false;
            RectTransform brt = box.GetComponent<RectTransform>();
            brt.anchorMin = new Vector2(0.5f, 0f);
            brt.anchorMax = new Vector2(0.5f, 0f);
            brt.pivot = new Vector2(0.5f, 0f);
            brt.sizeDelta = new Vector2(1280f, 0f);               // width fixed, height fits the text
            brt.anchoredPosition = new Vector2(0f, 80f);
            VerticalLayoutGroup layout = box.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(28, 28, 16, 16);
            layout.spacing = 6f;
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            ContentSizeFitter fit = box.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            TMP_FontAsset font = FindFont();

            _mainLabel = MakeLine(box, font, 32f, Color.white);
            _stripLabel = MakeLine(box, font, 22f, Color.white);
            _bakeLabel = MakeLine(box, font, 20f, BakeYellow);
            _bakeLabel.gameObject.SetActive(false);               // shown only while a bake is actually running
            _keyLabel = MakeLine(box, font, 16f, new Color(0.498f, 0.698f, 1f));
            _detailLabel = MakeLine(box, font, 16f, new Color(0.604f, 0.604f, 0.604f));
            // Must run after the strip label exists; the sprite asset is set on the label only
            // when the image tick was chosen.
            PickTick(font, _stripLabel);
            if (_tickSprites != null) _stripLabel.spriteAsset = _tickSprites;
            _keyLabel.gameObject.SetActive(Plugin.Diagnosing);
            _detailLabel.gameObject.SetActive(Plugin.Diagnosing);

            _root.AddComponent<FinalAscentLoadHudTicker>();

            // All cached state is reset here, since Hide clears only the text and the transform
            // map, not the unit lists.
            _main = string.Empty;
            _key = string.Empty;
            _detail = string.Empty;
            _biomeOrder.Clear();
            _biomeTotal.Clear();
            _biomeDone.Clear();
            _masked.Clear();
            _rootKeys.Clear();
            _biomeUnit = string.Empty;
            _biomeFraction = 0f;
            _biomeWeight = 1;
            _activeBiome = string.Empty;
            _activeUntil = 0f;
            // Sets the first phase, and the ticker's first Redraw shows it.
            Phase("load.prepare", "Preparing the mountain");

            Plugin.Log.LogInfo($"{Tag} Loading HUD is up" + (font != null ? $" (font '{font.name}'" : " (no custom font") + $", tick: {_tickHow})" + ".");
        }

        // One line of the card, as its own GameObject: centred, wrapping, never clipped.
        private static TMP_Text MakeLine(GameObject parent, TMP_FontAsset font, float size, Color color)
        {
            GameObject line = new GameObject("Line");
            line.transform.SetParent(parent.transform, false);
            TextMeshProUGUI text = line.AddComponent<TextMeshProUGUI>();
            text.alignment = TextAlignmentOptions.Center;
            text.richText = true;
            text.color = color;
            text.fontSize = size;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.overflowMode = TextOverflowModes.Overflow;
            text.raycastTarget = false;
            if (font != null)
            {
                text.font = font;
                if (FinalAscentUiKit.FontMaterial != null)
                    text.fontSharedMaterial = FinalAscentUiKit.FontMaterial;
            }
            return text;
        }

        // The tick, first that works: a check glyph inside the font, then the game's own check image
        // as a one-glyph sprite asset on the strip label. Otherwise there is no tick at all.
        static void PickTick(TMP_FontAsset font, TMP_Text sample)
        {
            _tick = string.Empty;
            _tickHow = "keiner";

            if (font != null)
                foreach (char c in new[] { '✓', '✔', '√' })
                {
                    // A glyph counts only if the font itself has it, searching fallbacks too,
                    // since a missing glyph would draw as a box.
                    if (!font.HasCharacter(c, true, true))
                        continue;
                    _tick = " " + c;
                    _tickHow = "glyph from the font";
                    return;
                }

            TMP_SpriteAsset sprite = BuildTickSprite();
            if (sprite != null && sample != null)
            {
                _tickSprites = sprite;
                _tick = " <sprite name=\"check\">";
                _tickHow = "image from the game";
                return;
            }

            return;
        }

        // The check as a one-glyph TMP sprite asset on the source sprite's own texture, drawn with
        // TMP's sprite shader. A cached asset is kept while it still points at the same sprite.
        static TMP_SpriteAsset BuildTickSprite()
        {
            Sprite source = FinalAscentUiKit.CheckSprite;
            if (source == null || source.texture == null)
                return null;

            // A cached asset is reused only while its material, texture and first glyph still
            // match the current check sprite; otherwise its material and the asset are destroyed
            // before a new one is built.
            if (_tickSprites != null)
            {
                var spriteMaterial = _tickSprites.material;
                bool still = spriteMaterial != null
                    && _tickSprites.spriteSheet == source.texture
                    && _tickSprites.spriteGlyphTable.Count > 0
                    && _tickSprites.spriteGlyphTable[0].sprite == source;
                if (still) return _tickSprites;
                if (spriteMaterial != null)
                    UnityEngine.Object.Destroy(spriteMaterial);
                UnityEngine.Object.Destroy(_tickSprites);
                _tickSprites = null;
            }

            Shader shader = Shader.Find("TextMeshPro/Sprite");
            if (shader == null)
            {
                Plugin.Log.LogInfo($"{Tag} No TMP sprite shader available - the tick stays off.");
                return null;
            }

            try
            {
                var asset = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
                asset.name = "FA_Tick";
                asset.spriteSheet = source.texture;
                asset.material = new Material(shader);
                asset.material.SetTexture("_MainTex", source.texture);

                var rect = source.rect;
                var glyph = new TMP_SpriteGlyph
                {
                    index = 0,
                    sprite = source,
                    scale = 1f,
                    glyphRect = new UnityEngine.TextCore.GlyphRect((int)rect.x, (int)rect.y, (int)rect.width, (int)rect.height),
                    metrics = new UnityEngine.TextCore.GlyphMetrics(rect.width, rect.height, 0f, rect.height * 0.8f, rect.width)
                };
                asset.spriteGlyphTable.Add(glyph);
                var ch = new TMP_SpriteCharacter(0, glyph) { name = "check", scale = 1f };
                asset.spriteCharacterTable.Add(ch);
                // Lookup tables must be refreshed after filling the tables by hand, or the name
                // "check" would not resolve in the <sprite> tag.
                asset.UpdateLookupTables();
                return asset;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{Tag} Could not build the tick: " + e.Message);
                return null;
            }
        }

        // A font the loading scene actually has: ours first, otherwise the first loaded font that
        // is not Liberation Sans, then Liberation Sans.
        static TMP_FontAsset FindFont()
        {
            if (FinalAscentUiKit.Font != null) return FinalAscentUiKit.Font;
            TMP_FontAsset fallback = null;
            foreach (TMP_FontAsset f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (f == null) continue;
                // The first Liberation font is kept as the fallback, and any other font is
                // returned at once.
                if (f.name.IndexOf("Liberation", StringComparison.OrdinalIgnoreCase) >= 0) { fallback = fallback ?? f; continue; }
                return f;
            }
            return fallback;
        }

        // The main line: the localised text for the key, or the fallback when there is none.
        internal static void Phase(string key, string fallback, bool dots = true)
        {
            string localised = string.IsNullOrEmpty(key) ? null : FinalAscentText.Get(key);
            // An empty localised text counts as missing, so the fallback shows instead of a blank
            // line.
            _main = !string.IsNullOrEmpty(localised) ? localised : (fallback ?? string.Empty);
            _key = key ?? string.Empty;
            // In diagnosing the detail line shows the untranslated fallback next to the key.
            _detail = fallback ?? string.Empty;
            _dots = dots;
        }

        internal static void Detail(string what)
        {
            _detail = what ?? string.Empty;
        }

        internal static void DetailBiome(string biomeKey, string stepName)
        {
            _detail = string.IsNullOrEmpty(stepName) ? biomeKey : biomeKey + " / " + stepName;
        }

        internal static string PlaceKey(ChainInstance place)
        {
            switch (place.Kind)
            {
                case ChainKind.Kiln:
                    return KilnKey;
                case ChainKind.Citadel:
                    return CitadelKey;
                default:
                    return FinalAscentChain.RootType(place.Kind).ToString();
            }
        }

        // The place keys of the chain in order, and the transform map KeyOf reads.
        internal static List<string> MapPlaces()
        {
            _rootKeys.Clear();
            var keys = new List<string>();
            if (!FinalAscentBuilder.ChainBuild)
                return keys;

            foreach (ChainInstance place in FinalAscentChain.Instances)
            {
                string key = PlaceKey(place);
                // The key list keeps each key once, in first-seen order, even when a kind repeats.
                if (!keys.Contains(key))
                    keys.Add(key);
                if (place.Root == null)
                    continue;
                // A place that owns its build maps its whole root; a linked one builds inside its
                // partner and maps only its share parts.
                if (place.Owner == place.Index)
                    _rootKeys[place.Root.transform] = key;
                else
                    MapShare(place, key);
            }
            return keys;
        }

        // A linked place builds inside its partner: only its own terrain and its share paths count for it.
        private static void MapShare(ChainInstance place, string key)
        {
            Transform root = place.Root.transform;
            var linked = new List<string>();

            // The terrain is mapped only when it lies below the root and is not the root itself,
            // so the partner's root keeps its own key.
            if (place.Terrain != null && place.Terrain.transform != root && place.Terrain.transform.IsChildOf(root))
            {
                _rootKeys[place.Terrain.transform] = key;
                linked.Add(place.Terrain.name);
            }

            foreach (string path in place.Kind == ChainKind.Kiln ? KilnShares : CitadelShares)
            {
                Transform part = root.Find(path);
                if (part == null)
                    continue;
                _rootKeys[part] = key;
                linked.Add(part.name);
            }

            Plugin.Log.LogInfo($"{Tag} Loading strip: linked {place.Kind} at slot {place.Index + 1} counts "
                + (linked.Count > 0 ? string.Join(", ", linked) : "nothing - its steps stay with the partner") + ".");
        }

        internal static string KeyOf(Transform member, string biomeType)
        {
            // With no map built, such as outside a chain build, every member counts under its
            // biome type.
            if (_rootKeys.Count == 0)
                return biomeType;

            // The nearest mapped ancestor wins, so a linked place's share part is claimed before
            // its partner's root further up.
            for (Transform current = member; current != null; current = current.parent)
            {
                string key;
                if (_rootKeys.TryGetValue(current, out key))
                    return key;
            }
            return biomeType;
        }

        // The units of this build with their step counts, in the order the build meets them.
        internal static void Biomes(List<KeyValuePair<string, int>> counted)
        {
            _biomeOrder.Clear();
            _biomeTotal.Clear();
            _biomeDone.Clear();
            _biomeTimes.Clear();
            _masked.Clear();
            _maskedRows = 0;

            if (FinalAscentBuilder.ChainBuild)
            {
                // Counts how often each place key occurs in the chain; NameOf draws a name with a
                // count when it is above 1.
                foreach (ChainInstance place in FinalAscentChain.Instances)
                {
                    string key = PlaceKey(place);
                    int times;
                    _biomeTimes.TryGetValue(key, out times);
                    _biomeTimes[key] = times + 1;
                }
            }

            if (counted == null)
                return;

            foreach (KeyValuePair<string, int> unit in counted)
            {
                // Units with no steps or a key already seen are dropped, so a duplicate key keeps
                // its first count and position and every listed key has entries in both
                // _biomeTotal and _biomeDone, which Strip reads without a guard.
                if (unit.Value <= 0 || _biomeTotal.ContainsKey(unit.Key))
                    continue;
                _biomeOrder.Add(unit.Key);
                _biomeTotal[unit.Key] = unit.Value;
                _biomeDone[unit.Key] = 0;
            }

            if (FinalAscentBuilder.ChainBuild)
                Mask(FinalAscentChain.HiddenPlaces);
        }

        // Folds the hidden places into one entry, so the strip does not name what the player should not know yet.
        private static void Mask(HashSet<int> hidden)
        {
            // Without hidden places _masked stays empty and Strip falls back to one entry per unit
            // in build order.
            if (hidden.Count == 0)
                return;

            var shown = new Dictionary<string, int>();
            var hiddenKeys = new List<string>();
            Masked hiddenEntry = null;

            foreach (ChainInstance place in FinalAscentChain.Instances)
            {
                string key = PlaceKey(place);
                if (hidden.Contains(place.Index))
                {
                    // Only places that own their build add a row, so a linked place hidden
                    // together with its partner counts once in the "N hidden" name.
                    if (place.Owner == place.Index)
                        _maskedRows++;
                    if (!hiddenKeys.Contains(key))
                        hiddenKeys.Add(key);
                    if (hiddenEntry == null)
                    {
                        hiddenEntry = new Masked();
                        _masked.Add(hiddenEntry);
                    }
                    continue;
                }

                int count;
                shown.TryGetValue(key, out count);
                shown[key] = count + 1;
                // A shown key gets at most one entry, in chain order, however many shown places
                // share it.
                if (_biomeTotal.ContainsKey(key) && !_masked.Exists(m => m.Key == key))
                {
                    var entry = new Masked { Key = key };
                    entry.Keys.Add(key);
                    _masked.Add(entry);
                }
            }

            if (hiddenEntry == null)
                return;

            // A key goes into the hidden entry only if no shown place uses it, so a biome that is
            // also visible elsewhere is not folded away.
            foreach (string key in hiddenKeys)
            {
                if (!shown.ContainsKey(key) && _biomeTotal.ContainsKey(key))
                    hiddenEntry.Keys.Add(key);
            }
            // When every hidden key is also shown, the hidden entry sums all units, so it still
            // has a total and is not drawn as done at 0 of 0.
            if (hiddenEntry.Keys.Count == 0)
                hiddenEntry.Keys.AddRange(_biomeOrder);

            // Units not tied to any chain place still get their own entry after the place entries.
            foreach (string key in _biomeOrder)
            {
                if (hiddenKeys.Contains(key) || shown.ContainsKey(key))
                    continue;
                var entry = new Masked { Key = key };
                entry.Keys.Add(key);
                _masked.Add(entry);
            }

            // The repeat counts are rebuilt from the shown places only, so NameOf's "N times"
            // never counts hidden places.
            _biomeTimes.Clear();
            foreach (KeyValuePair<string, int> pair in shown)
                _biomeTimes[pair.Key] = pair.Value;
        }

        internal static void BiomeBegin(string biome, int weight = 1)
        {
            _biomeUnit = biome ?? string.Empty;
            _biomeFraction = 0f;
            // A weight of zero or less is taken as 1, so every unit credits at least one step.
            _biomeWeight = weight > 0 ? weight : 1;
        }

        internal static void BiomeProgress(float part)
        {
            // The share only grows within a unit: a lower report is ignored and anything above 1
            // is held at 1.
            if (part <= _biomeFraction)
                return;
            _biomeFraction = part > 1f ? 1f : part;
        }

        internal static void BiomeStep(string biome)
        {
            // The weight is read before the reset, because the reset puts it back to 1 and the
            // step would then be credited as one.
            int weight = _biomeWeight;
            _biomeUnit = string.Empty;
            _biomeFraction = 0f;
            _biomeWeight = 1;
            // The live unit is cleared even for an unknown or empty key, so a stale share never
            // lingers on the strip.
            if (string.IsNullOrEmpty(biome) || !_biomeDone.ContainsKey(biome))
                return;
            _biomeDone[biome] += weight;
        }

        internal static void BiomeCredit(string biome, int weight)
        {
            if (weight <= 0 || string.IsNullOrEmpty(biome) || !_biomeDone.ContainsKey(biome))
                return;
            _biomeDone[biome] += weight;
        }

        internal static void BiomesFull()
        {
            foreach (string key in _biomeOrder)
                _biomeDone[key] = _biomeTotal[key];
            _biomeUnit = string.Empty;
            _biomeFraction = 0f;
            _biomeWeight = 1;
            _activeBiome = string.Empty;
        }

        private static void TrackActive()
        {
            // The strip follows a new unit only after the current one has shown for ActiveHold
            // seconds, so units that finish within a frame or two do not make it flicker.
            if (_biomeUnit.Length == 0 || _biomeUnit == _activeBiome)
                return;
            // Real time is used, so the hold still runs while the game's time scale is paused
            // during loading.
            float now = Time.realtimeSinceStartup;
            if (now < _activeUntil)
                return;
            _activeBiome = _biomeUnit;
            _activeUntil = now + ActiveHold;
        }

        private static string Strip()
        {
            if (_biomeOrder.Count == 0)
                return string.Empty;

            var line = new StringBuilder();
            if (_masked.Count > 0)
            {
                foreach (Masked entry in _masked)
                {
                    int done = 0;
                    int total = 0;
                    float running = 0f;
                    bool working = false;
                    foreach (string key in entry.Keys)
                    {
                        done += _biomeDone[key];
                        total += _biomeTotal[key];
                        if (key == _biomeUnit)
                            running += _biomeFraction * _biomeWeight;
                        if (key == _activeBiome)
                            working = true;
                    }

                    string name;
                    if (entry.Key != null)
                        name = NameOf(entry.Key);
                    else if (_maskedRows > 1)
                        name = FinalAscentText.Format("load.count", new object[] { _maskedRows, FinalAscentText.Get("load.hidden") });
                    else
                        name = FinalAscentText.Get("load.hidden");
                    Entry(line, name, done, total, done + running, working);
                }
                return line.ToString();
            }

            foreach (string key in _biomeOrder)
            {
                int done = _biomeDone[key];
                // Example: done 4 of total 10, running unit at 0.5 with weight 2 reaches 5, drawn
                // as 50%.
                float running = key == _biomeUnit ? _biomeFraction * _biomeWeight : 0f;
                Entry(line, NameOf(key), done, _biomeTotal[key], done + running, key == _activeBiome);
            }
            return line.ToString();
        }

        private static string ChainName(string key)
        {
            switch (key)
            {
                case KilnKey:
                    return FinalAscentChain.TitleOf(ChainKind.Kiln);
                case CitadelKey:
                    return FinalAscentChain.TitleOf(ChainKind.Citadel);
                default:
                    return null;
            }
        }

        private static string NameOf(string key)
        {
            string name = ChainName(key);
            if (name == null)
            {
                // In a chain build the cave biome is named as a place rather than a biome.
                if (FinalAscentBuilder.ChainBuild && key == Biome.BiomeType.CaveBiome.ToString())
                    name = FinalAscentText.Get("place.nadir");
                else
                    name = FinalAscentModBiomes.LoadName(key) ?? FinalAscentText.Get("biome." + key);
            }
            // The raw key is the last resort, so an entry never has an empty name.
            if (string.IsNullOrEmpty(name))
                name = key;

            int times;
            if (_biomeTimes.TryGetValue(key, out times) && times > 1)
                name = FinalAscentText.Format("load.count", new object[] { times, name });
            return name;
        }

        // One entry of the unit list: green with the tick when done, white while worked,
        // grey once started, dark before that.
        private static void Entry(StringBuilder line, string name, int done, int total, float reached, bool working)
        {
            if (line.Length > 0)
                line.Append(StripEntryGap);

            // In a chain build each entry stays on one line, so a long name with its share never
            // wraps in the middle.
            bool keepWhole = FinalAscentBuilder.ChainBuild;
            if (keepWhole)
                line.Append("<nobr>");

            if (done >= total)
            {
                line.Append("<color=#78D97A>").Append(name).Append(_tick).Append("</color>");
            }
            else if (working || done > 0)
            {
                // Capped at 99 so an entry never reads 100% before done reaches total; only the
                // done branch shows completion, with the tick. A zero total shows 0% rather than
                // dividing by zero.
                int percent = total > 0 ? (int)(reached * 100f / total) : 0;
                if (percent > 99) percent = 99;
                line.Append(working ? "<color=#FFFFFF>" : "<color=#6E6E6E>")
                    .Append(name).Append(' ')
                    .Append(FinalAscentText.Format("unit.percent", new object[] { percent }))
                    .Append("</color>");
            }
            else
            {
                line.Append("<color=#4F4F4F>").Append(name).Append("</color>");
            }

            if (keepWhole)
                line.Append("</nobr>");
        }

        internal static void Redraw()
        {
            if (_mainLabel == null)
                return;

            TrackActive();
            // Zero to three dots, one more every half second.
            int dots = _dots ? (int)(Time.realtimeSinceStartup * 2f) % 4 : 0;
            Set(_mainLabel, _main + new string('.', dots));
            Set(_stripLabel, Strip());

            if (_bakeLabel != null)
            {
                bool baking = FinalAscentLightBake.Busy;
                // The active flag changes only when the bake state changes, which avoids a layout
                // rebuild every frame.
                if (_bakeLabel.gameObject.activeSelf != baking)
                    _bakeLabel.gameObject.SetActive(baking);
                if (baking)
                {
                    int percent = (int)(FinalAscentLightBake.Fraction * 100f);
                    if (percent > 99) percent = 99;
                    Set(_bakeLabel, FinalAscentText.Get("load.cpulight") + " " + FinalAscentText.Format("unit.percent", new object[] { percent }));
                }
            }

            if (Plugin.Diagnosing)
            {
                Set(_keyLabel, _key.Length > 0 ? _key : "-");
                Set(_detailLabel, _detail);
            }
        }

        private static void Set(TMP_Text label, string text)
        {
            // The text is written only when it changes, so TextMeshPro does not rebuild the mesh
            // every frame.
            if (label == null || label.text == text)
                return;
            label.text = text;
        }

        internal static void Hide()
        {
            if (_root == null)
                return;

            // Destroying the root also removes the ticker, so Redraw stops with it; the labels are
            // nulled so any later Redraw returns at once.
            UnityEngine.Object.Destroy(_root);
            _root = null;
            _mainLabel = null;
            _stripLabel = null;
            _bakeLabel = null;
            _keyLabel = null;
            _detailLabel = null;
            _main = string.Empty;
            _key = string.Empty;
            _detail = string.Empty;
            _rootKeys.Clear();
        }
    }

    #region Runtime load screen maintenance
    internal sealed class FinalAscentLoadHudTicker : MonoBehaviour
    {
        private void Update()
        {
            // Redraws the card every frame while it is up.
            FinalAscentLoadHud.Redraw();
        }
    }
    #endregion

    #region Harmony patches
    // Appends our wait to every loading-screen batch, for the queued and the direct load alike,
    // so the screen stays up until the mountain is built.
    [HarmonyPatch]
    internal static class FinalAscentLoadScreenPatch
    {
        private const string Tag = "[FinalAscent]";

        [HarmonyPatch(typeof(LoadingScreenHandler), "Load")]
        [HarmonyPrefix]
        static void BeforeLoad(ref IEnumerator[] processes)
        {
            Append(ref processes);
        }

        [HarmonyPatch(typeof(LoadingScreenHandler), "LoadWithoutDisablingQueue")]
        [HarmonyPrefix]
        static void BeforeLoadOpen(ref IEnumerator[] processes)
        {
            Append(ref processes);
        }

        static void Append(ref IEnumerator[] processes)
        {
            // A null batch becomes a batch holding just our wait; the wait always runs last, after
            // the game's own processes.
            var next = new IEnumerator[(processes?.Length ?? 0) + 1];
            processes?.CopyTo(next, 0);
            next[next.Length - 1] = WaitForMountain();
            processes = next;
        }

        static IEnumerator WaitForMountain()
        {
            if (!FinalAscent.Active)
            {
                yield break;
            }

            // At a main menu there's no map to build and nothing holding the screen open.
            if (UnityEngine.Object.FindFirstObjectByType<LevelGeneration>() == null)
            {
                yield break;
            }

            // The build may start a little after the load; give it up to 30 s to show up.
            float waited = 0f;
            // Unscaled time, so a paused time scale during loading does not stretch the 30-second
            // wait.
            while (!FinalAscentBuilder.Building && !FinalAscentBuilder.Ready && waited < 30f)
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }

            if (!FinalAscentBuilder.Building && !FinalAscentBuilder.Ready)
            {
                Plugin.Log.LogInfo($"{Tag} Loading screen: no mountain build in sight - continuing.");
                // The overlay is removed here as well, or the card would stay on screen after the
                // load ends.
                FinalAscentLoadHud.Hide();
                yield break;
            }

            Plugin.Log.LogInfo($"{Tag} Loading screen waiting for the mountain.");

            // Hold the screen until the mountain is ready, for at most thirty minutes.
            float held = 0f;
            // The 1800-second cap keeps a stuck build from holding the loading screen forever.
            while (!FinalAscentBuilder.Ready && held < 1800f)
            {
                held += Time.unscaledDeltaTime;
                yield return null;
            }

            if (!FinalAscentBuilder.Ready)
            {
                Plugin.Log.LogError($"{Tag} The mountain still isn't up after thirty minutes. The loading screen continues anyway - a broken run beats a game that never comes back.");
            }
            else
            {
                Plugin.Log.LogInfo($"{Tag} Loading screen held: waited {held:F1}s for the mountain.");
            }

            // Every step shows as done.
            FinalAscentLoadHud.Phase("load.done", "Done", false);
            FinalAscentLoadHud.BiomesFull();

            // A short beat on the finished card, then out of the way.
            yield return new WaitForSecondsRealtime(1.0f);
            FinalAscentLoadHud.Hide();
        }
    }
    #endregion

    // Puts the mod's log panel into the pause menu.
    [HarmonyPatch(typeof(PauseMenuHandler), "OnEnable")]
    internal static class FinalAscentLogPanelPatch
    {
        static void Postfix(PauseMenuHandler __instance)
        {
            // Runs each time the pause menu is enabled; EnsureCreated is called every time, so it
            // must not add a second panel.
            FinalAscentLogPanel.EnsureCreated(__instance.transform);
        }
    }
}
