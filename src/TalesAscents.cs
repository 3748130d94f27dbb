using System;
using System.Collections.Generic;
using Photon.Pun;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent {
    /// <summary>
    /// The Rainbow color, awarded from the end-game click when the local
    /// player wins the FINAL ASCENT personally: alive at the goal, not in a
    /// custom run, not in the TFA Builder, and on PEAK or above.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.RPCEndGame))]
    internal static class AscentFinalWinPatch {
        /// <summary>
        /// A finalizer runs even if RPCEndGame throws. It returns the original exception so this
        /// check never swallows or replaces the game's error.
        /// </summary>
        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception) {
            Check();
            return __exception;
        }

        private static void Check() {
            try {
                // Leaving early once FinalDone is set keeps the Rainbow from being marked twice.
                if (!FinalAscent.Active || AscentTitle.FinalDone) return;

                Character c = Character.localCharacter;
                if (c == null) return;

                // Taken across by someone else: never the local player's win.
                if (c.data != null && c.data.dead) {
                    Plugin.Log.LogInfo("[FinalAscent] Final Ascent won - but not by this player: dead at the goal. No Rainbow.");
                    return;
                }
                if (!Character.CheckWinCondition(c)) return;

                // Custom runs and the TFA Builder do not count.
                if (RunSettings.IsCustomRun) {
                    Plugin.Log.LogInfo("[FinalAscent] Final Ascent cleared - but as a custom run. No Rainbow.");
                    return;
                }
                if (FinalAscentChain.Active) {
                    Plugin.Log.LogInfo($"[FinalAscent] Final Ascent cleared - but in the TFA Builder ({FinalAscentChain.Token}). No Rainbow.");
                    return;
                }

                // Only ascents from PEAK up count.
                if (Ascents.currentAscent < 0) {
                    Plugin.Log.LogInfo($"[FinalAscent] Final Ascent cleared - but on {FinalAscentDifficulty.TitleOf(Ascents.currentAscent)}. The Rainbow is awarded from PEAK up, not on Tenderfoot.");
                    return;
                }

                AscentTitle.MarkFinalDone();
            } catch (Exception err) {
                Plugin.Log.LogWarning("[FinalAscent] Win check for the Rainbow: " + err.Message);
            }
        }
    }

    /// <summary>
    /// The Apocalypse color, plus the Scoutmaster and Thunderstorm colors that
    /// share its conditions: checked on the end-game click while Apocalypse
    /// applies. Every missing condition is logged; each color latches once.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.RPCEndGame))]
    internal static class AscentApocalypseWinPatch {
        private const string Tag = "[FinalAscent]";

        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception) {
            Check();
            return __exception;
        }

        private static void Check() {
            try {
                Character c = Character.localCharacter;
                if (c == null) return;

                if (!FinalAscentApocalypse.Active) {
                    Plugin.Log.LogInfo($"{Tag} Apocalypse color: not counted - in this run Apocalypse did not apply.");
                    return;
                }

                // All failures are collected rather than returning at the first one, so the log
                // lists every missing condition in one line.
                List<string> missing = new List<string>();
                if (c.data != null && c.data.dead) {
                    // Being brought over the goal is not your own climb.
                    missing.Add("alive at the goal (was dead)");
                } else if (!Character.CheckWinCondition(c)) {
                    missing.Add("won personally (not at the goal)");
                }

                // Every weather in the book must be enabled.
                List<string> unset = new List<string>();
                foreach (WeatherEntry e in FinalAscentWeatherBook.All)
                    if (!FinalAscentApoPicks.Enabled(e.Key)) unset.Add(e.Key);
                if (unset.Count > 0)
                    missing.Add("all weather on (off: " + string.Join(", ", unset.ToArray()) + ")");

                // No run modifications.
                if (FinalAscentApoLevel.Manual)
                    missing.Add("no manual mode");
                FinalAscentSize.Mode apoSpecial = FinalAscentSize.Special;
                if (apoSpecial != FinalAscentSize.Mode.None)
                    missing.Add($"no permanent mode (was {apoSpecial})");
                else if (FinalAscentSize.BallRun)
                    missing.Add("no permanent mode (was Cactus Ball)");
                if (FinalAscentPerma.Active)
                    missing.Add($"no perma weather (was '{FinalAscentPerma.Key}')");
                if (FinalAscentChaos.Active)
                    Plugin.Log.LogInfo($"{Tag} Apocalypse color: Chaos was on - does not count as a modification.");
                if (RunSettings.IsCustomRun)
                    missing.Add("no custom run (was Custom Run)");
                if (FinalAscentChain.Active)
                    missing.Add($"classic FINAL ASCENT (was TFA Builder {FinalAscentChain.Token})");

                // Scout and Storm copy this shared list before adding their own conditions. They
                // must run after the common checks and before the level check below, because that
                // level check applies only to the Apocalypse color.
                Scout(missing);
                Storm(missing);

                // The level as chosen.
                ApoLevel apoLevel = FinalAscentApoLevel.Base;
                // The cast compares the enum's underlying value, so the order of ApoLevel members
                // decides what counts as Normal or above.
                if ((int)apoLevel < 2)
                    missing.Add($"Apocalypse level at least Normal (was {apoLevel})");

                if (missing.Count > 0) {
                    Plugin.Log.LogInfo($"{Tag} Apocalypse color: not unlocked - missing: " +
                        string.Join("; ", missing.ToArray()) + ".");
                    return;
                }
                // The already-unlocked case is tested only after every condition passes, so a
                // repeat win is logged as met, not missing.
                if (AscentTitle.ApocalypseDone) {
                    Plugin.Log.LogInfo($"{Tag} Apocalypse color: all conditions met - was already unlocked.");
                    return;
                }
                Plugin.Log.LogInfo($"{Tag} Apocalypse color: all conditions met (level " +
                    $"{apoLevel}, {FinalAscentDifficulty.TitleOf(Ascents.currentAscent)}, " +
                    $"{FinalAscentWeatherBook.All.Count} weathers on).");
                AscentTitle.MarkApocalypseDone();
            } catch (Exception err) {
                Plugin.Log.LogWarning("[FinalAscent] Win check for the Apocalypse color: " + err.Message);
            }
        }

        /// <summary>The Scoutmaster's own condition list, checked on the same click.</summary>
        private static void Scout(List<string> common) {
            // This works on a copy so that its own conditions do not leak into the Apocalypse or
            // Thunderstorm lists.
            List<string> missing = new List<string>(common);
            if (!FinalAscent.Active)
                missing.Add("in the FINAL ASCENT");
            if (FinalAscentChain.Active)
                missing.Add($"classic FINAL ASCENT (was TFA Builder {FinalAscentChain.Token})");
            // Read from the place the level was chosen.
            if (FinalAscentApoLevel.Rules(FinalAscentApoLevel.Base) != ApoLevel.Impossible)
                missing.Add($"Apocalypse level Brutal (was {FinalAscentApoLevel.Base})");

            if (missing.Count > 0) {
                Plugin.Log.LogInfo($"{Tag} Scoutmaster color: not unlocked - missing: " + string.Join("; ", missing.ToArray()) + ".");
                return;
            }
            if (AscentTitle.ScoutmasterDone) {
                Plugin.Log.LogInfo($"{Tag} Scoutmaster color: all conditions met - was already unlocked.");
                return;
            }
            AscentTitle.MarkScoutmasterDone();
        }

        /// <summary>The Thunderstorm's own condition list: Nightmare, read from where it was chosen.</summary>
        private static void Storm(List<string> common) {
            List<string> missing = new List<string>(common);
            if (!FinalAscentApoLevel.NightmareRun)
                missing.Add($"Apocalypse level Nightmare (was {FinalAscentApoLevel.Base})");

            if (missing.Count > 0) {
                Plugin.Log.LogInfo($"{Tag} Thunderstorm color: not unlocked - missing: " + string.Join("; ", missing.ToArray()) + ".");
                return;
            }
            if (AscentTitle.ThunderstormDone) {
                Plugin.Log.LogInfo($"{Tag} Thunderstorm color: all conditions met - was already unlocked.");
                return;
            }
            AscentTitle.MarkThunderstormDone();
        }
    }

    /// <summary>
    /// Draws the player's name above the character in the ascent color that
    /// player qualifies for.
    /// </summary>
    [HarmonyPatch(typeof(UIPlayerNames), nameof(UIPlayerNames.UpdateName))]
    internal static class AscentNameColorPatch {
        private static void Postfix(UIPlayerNames __instance, int index, bool visible) {
            if (!visible || __instance.playerNameText == null) return;
            // The index is checked against the array because UpdateName can be called for a slot
            // that has no name row.
            if (index < 0 || index >= __instance.playerNameText.Length) return;

            PlayerName row = __instance.playerNameText[index];
            if (row == null || row.text == null || row.characterInteractable == null) return;

            Character who = row.characterInteractable.character;
            if (who == null) return;

            // This repaints in live mode on every UpdateName call.
            AscentNameColor.Apply(row.text, who, true);
        }
    }

    [HarmonyPatch(typeof(AudioLevelSlider), nameof(AudioLevelSlider.Init))]
    internal static class AscentAudioSliderColorPatch {
        private static void Postfix(AudioLevelSlider __instance) {
            if (__instance == null || __instance.player == null || __instance.playerName == null) return;
            Character who = PlayerHandler.GetPlayerCharacter(__instance.player);
            if (who == null) return;

            AscentNameColor.Apply(__instance.playerName, who);
            // The pause slider keeps repainting only while the pause menu is open.
            AscentNameLive.Keep(__instance.playerName, who, false);
        }
    }

    [HarmonyPatch(typeof(EndScreenScoutWindow), nameof(EndScreenScoutWindow.Init), new Type[] { typeof(Character) })]
    internal static class AscentEndScreenNamePatch {
        private static void Postfix(EndScreenScoutWindow __instance, Character character) {
            if (character == null || __instance.scoutName == null) return;
            AscentNameColor.Apply(__instance.scoutName, character);
            AscentNameLive.Keep(__instance.scoutName, character, true);
        }
    }

    /// <summary>
    /// Windows that can stay open (pause sliders, end screen) repaint their
    /// name while open.
    /// </summary>
    internal sealed class AscentNameLive : MonoBehaviour {
        private TMPro.TMP_Text _text;
        private Character _who;
        private bool _endScreen;

        internal static void Keep(TMPro.TMP_Text text, Character who, bool endScreen) {
            if (text == null || who == null) return;
            // The existing component is reused, so repeated Init calls retarget one component
            // instead of stacking several.
            AscentNameLive live = text.GetComponent<AscentNameLive>() ?? text.gameObject.AddComponent<AscentNameLive>();
            live._text = text; live._who = who; live._endScreen = endScreen;
        }

        private void LateUpdate() {
            // Repainting happens in LateUpdate so it runs after the game's own updates to the text
            // that frame.
            if (_text != null && _who != null && Shown())
                AscentNameColor.Apply(_text, _who, true);
        }

        private bool Shown() =>
            _endScreen ? EndScreen.instance != null && EndScreen.instance.isOpen
                       : GUIManager.InPauseMenu;
    }

    internal static class AscentNameColor {
        private const float FontSizeMultiplier = 1.15f;
        private static readonly System.Collections.Generic.Dictionary<TMPro.TMP_Text, float> ConfiguredTexts =
            new System.Collections.Generic.Dictionary<TMPro.TMP_Text, float>();

        // Destroyed texts are dropped on every scene load so the dictionary
        // does not grow for the whole session.
        static AscentNameColor() {
            // Subscribing in the static constructor happens once, on first use of this class.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (scene, mode) => Forget();
        }
        private static readonly System.Collections.Generic.List<TMPro.TMP_Text> Gone =
            new System.Collections.Generic.List<TMPro.TMP_Text>();
        private static void Forget() {
            Gone.Clear();
            // Unity's overloaded == makes destroyed texts compare equal to null, so dead keys are
            // found here. They are collected first because removing while enumerating the keys
            // would throw.
            foreach (TMPro.TMP_Text t in ConfiguredTexts.Keys) if (t == null) Gone.Add(t);
            for (int i = 0; i < Gone.Count; i++) ConfiguredTexts.Remove(Gone[i]);
            Gone.Clear();
        }

        // The per-player cleared count comes from the synced AscentSync component.
        private static int ClearedOf(AscentSync sync) =>
            UnityEngine.Mathf.Clamp(sync != null ? sync.Cleared : 0, 0, 8);

        /// <summary>
        /// Presentation style of a character, resolved from its synced
        /// style, cleared count and unlocked colors.
        /// </summary>
        internal static NameStyle StyleOf(Character character) {
            AscentSync s = character != null ? character.GetComponent<AscentSync>() : null;
            // Without a synced style nothing is chosen: Auto, which Resolve reads as "no color fixed".
            return AscentTitle.Resolve(s != null ? s.Style : NameStyle.Auto,
                ClearedOf(s), s != null && s.FinalDone, s != null && s.ApocalypseDone,
                s != null && s.ScoutmasterDone, s != null && s.ThunderstormDone,
                s != null && s.CherryDone);
        }

        internal static void Apply(TMPro.TMP_Text text, Character character, bool live = false) {
            EnsureBaseSetup(text);
            NameStyle style = StyleOf(character);
            if (live) AscentTitle.PaintLive(text, style);
            else AscentTitle.Paint(text, style);
        }

        private static void EnsureBaseSetup(TMPro.TMP_Text text) {
            // The original size is stored once per text, so the 1.15 enlargement is never
            // compounded on repeated paints. A 20 pt name becomes 23 pt.
            if (ConfiguredTexts.ContainsKey(text)) return;

            float originalSize = text.fontSize;
            ConfiguredTexts[text] = originalSize;
            text.fontSize = originalSize * FontSizeMultiplier;
        }
    }

    /// <summary>
    /// The Scoutmaster's stars: period glyphs - drawn with the font's own
    /// atlas glyph - that rise from the deepest ink spots of the letters and
    /// fade again, each slot on its own phase. Pure vertex work on TMP's own
    /// mesh arrays: extra quads appended to material 0.
    /// </summary>
    internal static class AscentStarDust {
        private static readonly Color StarColor = new Color(0.95f, 0.97f, 1f, 1f);

        // Up to eight spots per letter are ranked by ink depth, so the
        // deepest parts of each letter are where the stars start.
        private const float Size = 0.09f;
        private const float PerLetter = 1f;     // stars per letter
        private const int SpotsPerLetter = 8;
        private const float Shine = 0.5f;       // cycle fraction dedicated to ONE flight

        private static readonly System.Collections.Generic.Dictionary<TMPro.TMP_Text, Layout> Layouts =
            new System.Collections.Generic.Dictionary<TMPro.TMP_Text, Layout>();

        // Readable copies of font atlases: GetPixel needs a CPU-readable
        // texture. A null copy remembers that reading failed.
        private static readonly System.Collections.Generic.Dictionary<UnityEngine.Texture2D, UnityEngine.Texture2D>
            Readables = new System.Collections.Generic.Dictionary<UnityEngine.Texture2D, UnityEngine.Texture2D>();
        private static readonly System.Collections.Generic.Dictionary<UnityEngine.Texture2D, uint> ReadAt =
            new System.Collections.Generic.Dictionary<UnityEngine.Texture2D, uint>();
        private const float Inside = 0.5f;   // the ink depth a spot must reach

        private static bool _told;

        internal static bool Sprinkle(TMPro.TMP_Text text, TMPro.TMP_TextInfo info) {
            if (text == null || info == null || info.characterCount == 0
                || info.meshInfo == null || info.meshInfo.Length == 0
                || text.font == null) return false;
            TMPro.TMP_FontAsset asset = text.font;
            TMPro.TMP_Character glyph;
            // Code point 46 is the period. Without it in the main font's table no star can be
            // drawn.
            if (!asset.characterLookupTable.TryGetValue(46u, out glyph) || glyph.glyph == null) {
                Tell("font '" + asset.name + "' has no period glyph");
                return false;
            }

            // The reference character gives scale/pixel and the effect data;
            // the stars themselves always come from material 0's own atlas.
            int reference = ReferenceAny(info);
            if (reference < 0) {
                Tell("no visible character");
                return false;
            }
            Layout layout = LayoutOf(text, info, asset);
            if (layout.Spots.Count == 0 || layout.Slots == 0) return false;

            int baseQuads = info.meshInfo[0].vertexCount / 4;
            // Stars are appended after the text's own quads, so the buffer must hold both; it only
            // grows here and is never shrunk. TMP's vertexCount is left unchanged, so the extra
            // quads rely on the caller uploading the full arrays.
            int all = baseQuads + layout.Slots;
            if (info.meshInfo[0].vertices.Length / 4 < all) info.meshInfo[0].ResizeMeshInfo(all);
            TMPro.TMP_MeshInfo m = info.meshInfo[0];
            float pixel, sharp;
            UnityEngine.Vector2 effect;
            if (!Scale(info, reference, asset, out pixel, out sharp, out effect)) {
                Tell("scale of the reference character is 0");
                return false;
            }

            // The period's own ink box inside its atlas cell.
            UnityEngine.TextCore.GlyphRect r = glyph.glyph.glyphRect;
            float pad = asset.atlasPadding;
            // The UVs include the atlas padding on every side so the SDF falloff around the
            // period's ink is not clipped; hw and hh add the same padding.
            float u0 = (r.x - pad) / asset.atlasWidth;
            float v0 = (r.y - pad) / asset.atlasHeight;
            float u1 = (r.x + r.width + pad) / asset.atlasWidth;
            float v1 = (r.y + r.height + pad) / asset.atlasHeight;

            float now = UnityEngine.Time.unscaledTime;
            for (int s = 0; s < layout.Slots; s++) {
                // Cycle length: 1.6-3.2 s per slot, own phase per slot.
                float period = 1.6f + 1.6f * Frac(s * 0.618f + (layout.Key & 1023) * 0.001f);
                // The phase offset is a fixed fraction of the slot's period, so slots with equal
                // periods still peak at different times. Unscaled time keeps stars moving while
                // the game is paused.
                float cycle = (now + period * Frac(s * 0.371f + 0.13f)) / period;
                int index = UnityEngine.Mathf.FloorToInt(cycle);
                float local = cycle - index;       // position within the cycle, 0 to 1
                float gate = Shine;                // fraction of the cycle: ONE flight, then nothing
                // The sine runs from 0 up to 1 and back to 0 over the first half of the cycle and
                // stays 0 for the rest. With Shine 0.5 and a 2 s period, a star is visible for 1 s
                // and hidden for 1 s.
                float rise = local < gate ? UnityEngine.Mathf.Sin(UnityEngine.Mathf.PI * local / gate) : 0f;
                float arc = rise * rise * rise;
                float sway = rise;

                // A zero lift collapses the quad to a point, which hides the star without removing
                // its vertices. At the peak the size is Line * 0.09 * 1.4; at the edges of a
                // flight it is Line * 0.09 * 0.6.
                float lift = rise > 0f ? layout.Line * Size * (0.6f + 0.8f * arc) : 0f;

                // The spot is rehashed once per cycle index, so each flight starts from a new spot
                // while staying the same within one flight. The layout key keeps the choice stable
                // for a given text and position.
                int sp = (int)(Mix((uint)layout.Key, (uint)s, (uint)index) % (uint)layout.Spots.Count);

                // w maps atlas pixels of the period to world units; the Max guards against a
                // zero-width glyph rect.
                float w = lift / UnityEngine.Mathf.Max(1f, (float)r.width);
                float hw = (r.width + 2f * pad) * w * 0.5f, hh = (r.height + 2f * pad) * w * 0.5f;
                // The SDF scale is rescaled from the reference character's pixel size to the
                // star's, so edge sharpness matches the star's actual size.
                float scale = sharp * w / pixel;
                int v = baseQuads * 4 + s * 4;
                UnityEngine.Vector3 c = layout.Spots[sp];
                m.vertices[v]     = c + new UnityEngine.Vector3(-hw, -hh, 0f);
                m.vertices[v + 1] = c + new UnityEngine.Vector3(-hw,  hh, 0f);
                m.vertices[v + 2] = c + new UnityEngine.Vector3( hw,  hh, 0f);
                m.vertices[v + 3] = c + new UnityEngine.Vector3( hw, -hh, 0f);
                m.uvs0[v]     = new UnityEngine.Vector4(u0, v0, 0f, scale);
                m.uvs0[v + 1] = new UnityEngine.Vector4(u0, v1, 0f, scale);
                m.uvs0[v + 2] = new UnityEngine.Vector4(u1, v1, 0f, scale);
                m.uvs0[v + 3] = new UnityEngine.Vector4(u1, v0, 0f, scale);
                // Alpha follows the rise, so the star fades in and out with its flight instead of
                // popping.
                UnityEngine.Color32 tint = new UnityEngine.Color(StarColor.r, StarColor.g, StarColor.b, sway);
                for (int i = 0; i < 4; i++) {
                    m.uvs2[v + i] = effect;
                    m.colors32[v + i] = tint;
                }
            }
            return true;
        }

        internal static float Frac(float x) { return x - UnityEngine.Mathf.Floor(x); }

        internal static uint Mix(uint a, uint b, uint c) {
            // xorshift-multiply hash
            uint h = a * 0x9E3779B1u ^ b * 0x85EBCA77u ^ c * 0xC2B2AE3Du;
            uint x = (h ^ (h >> 15)) * 0x2C1B3C6Du;
            return x ^ (x >> 12);
        }

        internal static int Reference(TMPro.TMP_TextInfo info) {
            for (int i = 0; i < info.characterCount; i++) {
                TMPro.TMP_CharacterInfo c = info.characterInfo[i];
                if (c.isVisible && c.materialReferenceIndex == 0 && c.elementType == TMPro.TMP_TextElementType.Character) return i;
            }
            return -1;
        }

        /// <summary>
        /// Material 0 is preferred so that scale and effect data come from the same atlas as the
        /// stars; any visible character is the fallback.
        /// </summary>
        internal static int ReferenceAny(TMPro.TMP_TextInfo info) {
            int first = Reference(info);
            if (first >= 0) return first;
            for (int i = 0; i < info.characterCount; i++) {
                TMPro.TMP_CharacterInfo c = info.characterInfo[i];
                if (c.isVisible && c.elementType == TMPro.TMP_TextElementType.Character) return i;
            }
            return -1;
        }

        /// <summary>
        /// World units per atlas pixel for this character, plus its
        /// SDF scale (the .w of vertex uv0) and its uv2 effect data.
        /// </summary>
        internal static bool Scale(TMPro.TMP_TextInfo info, int reference, TMPro.TMP_FontAsset main, out float pixel, out float sharp, out UnityEngine.Vector2 uv2) {
            TMPro.TMP_CharacterInfo c = info.characterInfo[reference];
            TMPro.TMP_MeshInfo m = info.meshInfo[c.materialReferenceIndex];
            // Glyphs on material 0 use the text's main font, and glyphs on other materials use
            // their own font asset, falling back to the main font when it is null.
            TMPro.TMP_FontAsset asset = c.materialReferenceIndex == 0 || c.fontAsset == null ? main : c.fontAsset;
            int v = c.vertexIndex;
            float u0 = m.uvs0[v + 2].x - m.uvs0[v].x;
            // Pixel size is quad width divided by UV width in pixels. A 20-unit quad spanning 40
            // atlas pixels gives 0.5. A zero UV span or atlas width yields 0, which the caller
            // treats as failure.
            pixel = u0 > 0f && asset.atlasWidth > 0 ? (m.vertices[v + 2].x - m.vertices[v].x) / (u0 * asset.atlasWidth) : 0f;
            // Abs is applied because TMP may store a negative scale in uv0.w for some glyph
            // styles.
            sharp = UnityEngine.Mathf.Abs(m.uvs0[v].w);
            uv2 = m.uvs2[v];
            return pixel > 0f;
        }

        /// <summary>
        /// Where the stars may start and how many fly at once: the deepest
        /// ink spots of each letter, up to SpotsPerLetter each, computed once
        /// per text content and position and cached.
        /// </summary>
        internal static Layout LayoutOf(TMPro.TMP_Text text, TMPro.TMP_TextInfo info, TMPro.TMP_FontAsset font) {
            // Keyed on the text and its position: a text keeps its instance
            // while its box moves under it.
            UnityEngine.Vector3 at = info.characterInfo[0].bottomLeft;
            // The key mixes the text content, character count and the first character's
            // bottom-left. Any change to one of these rebuilds the spots, and an unchanged text
            // reuses them.
            int key = (text.text ?? "").GetHashCode() * 31 + info.characterCount;
            key = key * 31 + at.GetHashCode();
            Layout hit;
            if (Layouts.TryGetValue(text, out hit) && hit.Key == key) return hit;
            // Destroyed texts are purged only once the cache passes 64 entries. Live texts are
            // never evicted.
            if (Layouts.Count > 64) Purge();
            Layout layout = new Layout { Key = key };
            // The layout is stored before it is filled, so an early return below still caches the
            // empty or fallback result for this key.
            Layouts[text] = layout;

            // Line height from the visible characters on material 0.
            float bottom = float.MaxValue, top = float.MinValue;
            TMPro.TMP_MeshInfo main = info.meshInfo[0];
            for (int i = 0; i < info.characterCount; i++) {
                TMPro.TMP_CharacterInfo c = info.characterInfo[i];
                if (!c.isVisible || c.materialReferenceIndex != 0) continue;
                int v = c.vertexIndex;
                bottom = UnityEngine.Mathf.Min(bottom, UnityEngine.Mathf.Min(main.vertices[v].y, main.vertices[v + 3].y));
                top = UnityEngine.Mathf.Max(top, UnityEngine.Mathf.Max(main.vertices[v + 1].y, main.vertices[v + 2].y));
            }
            // This path is taken when material 0 shows nothing, for example when every glyph comes
            // from a fallback font. Spots then come from fixed box fractions rather than ink
            // depth.
            if (top - bottom <= 0f) {
                // Nothing visible on material 0: every visible character on
                // any material contributes the fixed fallback spots.
                int theme = 0;
                for (int i = 0; i < info.characterCount; i++) {
                    TMPro.TMP_CharacterInfo c = info.characterInfo[i];
                    if (!c.isVisible || c.elementType != TMPro.TMP_TextElementType.Character) continue;
                    UnityEngine.Vector3[] vs = info.meshInfo[c.materialReferenceIndex].vertices;
                    int v = c.vertexIndex;
                    bottom = UnityEngine.Mathf.Min(bottom, UnityEngine.Mathf.Min(vs[v].y, vs[v + 3].y));
                    top = UnityEngine.Mathf.Max(top, UnityEngine.Mathf.Max(vs[v + 1].y, vs[v + 2].y));
                    for (int j = 0; j < FallbackSpots.Length; j++)
                        layout.Spots.Add(new UnityEngine.Vector3(
                            UnityEngine.Mathf.Lerp(vs[v].x, vs[v + 2].x, FallbackSpots[j].x),
                            UnityEngine.Mathf.Lerp(vs[v].y, vs[v + 1].y, FallbackSpots[j].y), vs[v].z));
                    theme++;
                }
                layout.Line = top - bottom;
                // A zero line height would give zero-sized stars, so the spots are dropped and
                // Sprinkle returns false.
                if (layout.Line <= 0f) { layout.Spots.Clear(); return layout; }
                // The quota equals the character count.
                layout.Slots = layout.Spots.Count > 0 ? UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(theme * PerLetter), 2, 24) : 0;
                return layout;
            }
            layout.Line = top - bottom;
            UnityEngine.Texture2D atlas = Readable(font.atlasTexture);
            // Which channel to read the ink from: red when the atlas corner
            // is opaque, alpha otherwise.
            bool red = atlas != null && atlas.GetPixel(0, 0).a > 0.5f;

            // Seeding with the layout key makes the 48 sample positions repeat for the same text,
            // so rebuilding the layout yields the same spots.
            System.Random rnd = new System.Random(key);
            float deepest = -1f;
            int chars = 0;
            for (int c = 0; c < info.characterCount; c++) {
                TMPro.TMP_CharacterInfo ch = info.characterInfo[c];
                if (!ch.isVisible || ch.materialReferenceIndex != 0 || ch.elementType != TMPro.TMP_TextElementType.Character) continue;
                chars++;
                int v = ch.vertexIndex;
                UnityEngine.Vector3 a = main.vertices[v], b = main.vertices[v + 1];
                UnityEngine.Vector3 d = main.vertices[v + 2];
                UnityEngine.Vector4 ca = main.uvs0[v], cb = main.uvs0[v + 2];
                float w = d.x - a.x, h = b.y - a.y;
                if (w <= 0f || h <= 0f) continue;
                if (atlas == null) {
                    // No depth data: the center spot.
                    layout.Spots.Add(new UnityEngine.Vector3(a.x + w * 0.5f, a.y + h * 0.5f, a.z));
                    continue;
                }
                System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<float, UnityEngine.Vector3>> ranked =
                    new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<float, UnityEngine.Vector3>>();
                for (int i = 0; i < 48; i++) {
                    // Samples stay within the inner 80% of the box on both axes, away from the
                    // padded cell edges.
                    float fx = 0.1f + 0.8f * (float)rnd.NextDouble(), fy = 0.1f + 0.8f * (float)rnd.NextDouble();
                    float depth = Depth(atlas, red, UnityEngine.Mathf.Lerp(ca.x, cb.x, fx), UnityEngine.Mathf.Lerp(ca.y, cb.y, fy));
                    if (depth > deepest) deepest = depth;
                    // Every sample that reaches the depth bar is a candidate.
                    if (depth >= Inside) ranked.Add(new System.Collections.Generic.KeyValuePair<float, UnityEngine.Vector3>(depth, new UnityEngine.Vector3(a.x + w * fx, a.y + h * fy, a.z)));
                }
                // The sort is descending by depth, so the first SpotsPerLetter entries are the
                // deepest. A letter with no sample reaching Inside adds no spots but still counts
                // toward chars.
                ranked.Sort((x, y) => y.Key.CompareTo(x.Key));
                for (int i = 0; i < ranked.Count && i < SpotsPerLetter; i++) layout.Spots.Add(ranked[i].Value);
            }
            // Quota = visible character count.
            layout.Slots = layout.Spots.Count > 0 ? UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(chars * PerLetter), 2, 24) : 0;
            // The flag is shared with Tell, so only the first layout built, or the first failure,
            // is ever logged.
            if (!_told) {
                _told = true;
                Plugin.Detail($"[FinalAscent] Scoutmaster stars: {layout.Slots} in flight, {layout.Spots.Count} spots on {chars} letters, font '{font.name}', " +
                    "atlas " + (font.atlasTexture != null ? font.atlasTexture.format.ToString() : "-") + " " +
                    (atlas == null ? "unreadable" : atlas == font.atlasTexture ? "readable" : "copied") +
                    $", channel {(red ? "red" : "alpha")}, deepest ink {deepest:0.00}.");
            }
            return layout;
        }

        /// <summary>Logs once why no stars are drawn.</summary>
        private static void Tell(string why) {
            if (!_told) { _told = true; Plugin.Detail("[FinalAscent] Scoutmaster stars: none - " + why + "."); }
        }

        /// <summary>
        /// A CPU-readable font atlas: readable textures pass through, others
        /// get one GPU blit into a cached, readable copy per atlas update.
        /// </summary>
        private static UnityEngine.Texture2D Readable(UnityEngine.Texture2D atlas) {
            if (atlas == null) return null;
            if (atlas.isReadable) return atlas;
            UnityEngine.Texture2D copy;
            uint at;
            // The copy is reused only while the atlas updateCount matches. Dynamic atlases that
            // gain glyphs bump this count and force a new blit.
            if (Readables.TryGetValue(atlas, out copy) && copy != null && ReadAt.TryGetValue(atlas, out at) && at == atlas.updateCount)
                return copy;
            try {
                UnityEngine.RenderTexture rt = UnityEngine.RenderTexture.GetTemporary(atlas.width, atlas.height, 0, UnityEngine.RenderTextureFormat.ARGB32, UnityEngine.RenderTextureReadWrite.Linear);
                UnityEngine.Graphics.Blit(atlas, rt);
                UnityEngine.RenderTexture prev = UnityEngine.RenderTexture.active;
                UnityEngine.RenderTexture.active = rt;
                // An existing copy of the same size is refilled in place rather than reallocated.
                // The copy is linear RGBA32 so that channel values are read without a color
                // conversion.
                UnityEngine.Texture2D read = copy != null && copy.width == atlas.width && copy.height == atlas.height
                    ? copy : new UnityEngine.Texture2D(atlas.width, atlas.height, UnityEngine.TextureFormat.RGBA32, false, true);
                read.ReadPixels(new UnityEngine.Rect(0, 0, atlas.width, atlas.height), 0, 0);
                read.Apply(false);
                // The previous active render target is restored before the temporary is released.
                UnityEngine.RenderTexture.active = prev;
                UnityEngine.RenderTexture.ReleaseTemporary(rt);
                Readables[atlas] = read;
                ReadAt[atlas] = atlas.updateCount;
                return read;
            } catch (System.Exception e) {
                Plugin.Log.LogWarning("[FinalAscent] Stars: font atlas unreadable (" + e.Message + ") - stars centered.");
                // A failed read is cached as null together with the current updateCount. Later
                // calls then skip the cached copy and retry the blit.
                Readables[atlas] = null;
                ReadAt[atlas] = atlas.updateCount;
                return null;
            }
        }

        private static float Depth(UnityEngine.Texture2D atlas, bool useRed, float u, float v) {
            UnityEngine.Color c = atlas.GetPixelBilinear(u, v);
            return useRed ? c.r : c.a;
        }

        /// <summary>Forgets layouts of texts PEAK's UI has already destroyed.</summary>
        private static void Purge() {
            System.Collections.Generic.List<TMPro.TMP_Text> gone = new System.Collections.Generic.List<TMPro.TMP_Text>();
            // Destroyed texts compare equal to null under Unity's ==. They are collected first so
            // the dictionary is not modified during enumeration.
            foreach (TMPro.TMP_Text key in Layouts.Keys) if (key == null) gone.Add(key);
            foreach (TMPro.TMP_Text key in gone) Layouts.Remove(key);
        }

        // Spots in character-box fractions; every fallback character gets all five.
        private static readonly UnityEngine.Vector2[] FallbackSpots = {
            new UnityEngine.Vector2(0.5f, 0.5f), new UnityEngine.Vector2(0.38f, 0.42f),
            new UnityEngine.Vector2(0.62f, 0.58f), new UnityEngine.Vector2(0.42f, 0.64f),
            new UnityEngine.Vector2(0.6f, 0.36f) };

        internal sealed class Layout {
            internal int Key;
            internal float Line;
            internal int Slots;
            internal readonly System.Collections.Generic.List<UnityEngine.Vector3> Spots = new System.Collections.Generic.List<UnityEngine.Vector3>();
        }
    }
}
