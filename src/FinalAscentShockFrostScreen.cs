/*
 * Draws the local player's Flash Freeze effects each LateUpdate while the freeze is on. When Begin
 * asked for a flash, an envelope based on FinalAscentShockFrost.Since feeds Apply. Apply scales it
 * for photosensitivity, sets the rime sheet through Sheet, and drives the game's cold volume
 * weight and cold vignette. Pane separately shows a frosted overlay scaled by freeze strength,
 * shatter and the flood's Under value. Both overlays are full-screen RawImages on their own
 * screen-space canvases, created on first use, and their textures are generated once and shared
 * statically. RimeStep can build the rime texture a few rows at a time ahead of need, and Stop
 * zeroes every effect and disables the component.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TrueFinalAscent
{
    // The player's view of the freeze: an opening flash through the game's cold volume and
    // vignette plus a rime sheet, and a frosted pane while the freeze holds. Runs in
    // LateUpdate and only while enabled.
    internal sealed class FinalAscentShockFrostScreen : MonoBehaviour
    {
        // The flash rises over Rise seconds, holds, then settles out over Settle seconds.
        const float Rise = 0.5f;
        /// <summary>
        /// The hold ends at 4 s, set by a local constant in LateUpdate.
        /// </summary>
        const float Settle = 2f;
        bool _flash;
        /// <summary>
        /// Records whether the last Apply showed any cold, so that idle passes are skipped but one
        /// pass still runs to zero the volume and vignette.
        /// </summary>
        bool _shown;
        /// <summary>
        /// Set only when this component switched the vignette on, so that it never switches off a
        /// vignette the game turned on.
        /// </summary>
        bool _veilOn;

        const int RimeSize = 256;
        static Texture2D _rimeTexture;
        static Color[] _rimePixels;
        /// <summary>
        /// Progress of the incremental rime build; _ox and _oy are its noise offsets, drawn once
        /// per build.
        /// </summary>
        static int _rimeRow;
        static float _ox;
        static float _oy;

        // Tint toward the flood's view brightness while under it.
        static float Wet(float share)
        {
            // Mathf.Lerp clamps Under to [0, 1]. For example, share 0.8 with ViewBright 0.5 gives
            // 1 at Under 0 and 0.4 at Under 1.
            return Mathf.Lerp(1f, FinalAscentFlood.ViewBright * share, FinalAscentFlood.Under);
        }

        internal void Begin(bool flash)
        {
            _flash = flash;
            // LateUpdate runs only while the component is enabled.
            enabled = true;
        }
        internal void Stop()
        {
            // This hides the sheet and, if cold was shown, zeroes the volume and vignette; Pane(0)
            // then hides the pane.
            Apply(0f, 0);
            Pane(0f);
            enabled = false;
        }

        void LateUpdate()
        {
            // While the freeze is off, the last applied state is left as it is.
            if (!FinalAscentShockFrost.On)
            {
                return;
            }
            // 0-0.5 s rises, holds until 4 s, then settles out over 2 s.
            var flash = 0f;
            if (_flash)
            {
                var t = FinalAscentShockFrost.Since;
                const float held = 4f;
                // For example, t 0.25 gives 0.5, t 2 gives 1, t 5 gives 0.5, and any t from 6 on
                // gives 0.
                flash = t < Rise ? t / Rise : t < held ? 1f : 1f - Mathf.Clamp01((t - held) / Settle);
            }
            Apply(flash, flash * RimeMost);
            // The Under factor keeps the pane at zero unless the view is under the flood.
            Pane(FinalAscentShockFrost.Strength01 * (1f - FinalAscentShockFrost.Shatter01) * FinalAscentFlood.Under);
        }

        // The frosted pane behind the rime, halved under photosensitivity.
        const int PaneSize = 256;
        const int PaneCells = 26;
        const float PaneShare = 0.6f;
        const float PaneLight = 0.8f;
        RawImage _pane;
        static Texture2D _paneTexture;
        void Pane(float strength)
        {
            var gui = GUIManager.instance;
            if (gui != null && gui.photosensitivity)
            {
                strength *= 0.5f;
            }
            // The threshold is checked after halving, so a faint pane is hidden instead of drawn.
            if (strength <= 0.001f)
            {
                if (_pane != null && _pane.gameObject.activeSelf)
                {
                    _pane.gameObject.SetActive(false);
                }
                return;
            }
            if (_pane == null)
            {
                var go = new GameObject("FA_ShockFrostPane");
                go.transform.SetParent(transform, false);
                var c = go.AddComponent<Canvas>();
                c.renderMode = RenderMode.ScreenSpaceOverlay;
                // Just above the rime sheet's canvas.
                c.sortingOrder = -19;
                var cell = new GameObject("Pane");
                cell.transform.SetParent(go.transform, false);
                _pane = cell.AddComponent<RawImage>();
                _pane.raycastTarget = false;
                _pane.texture = PaneTexture();
                var pr = _pane.rectTransform;
                pr.anchorMin = Vector2.zero;
                pr.anchorMax = Vector2.one;
                pr.offsetMin = Vector2.zero;
                pr.offsetMax = Vector2.zero;
            }
            if (!_pane.gameObject.activeSelf)
            {
                _pane.gameObject.SetActive(true);
            }
            var paneLight = Wet(PaneLight);
            // For example, strength 1 gives alpha 0.6.
            _pane.color = new Color(paneLight, paneLight, paneLight, strength * PaneShare);
        }

        // Distance to the nearest of PaneCells random points, over a noise-warped domain, is
        // the petal field; petal boundaries get a soft ridge.
        static Texture2D PaneTexture()
        {
            if (_paneTexture != null)
            {
                return _paneTexture;
            }
            // The generator is unseeded, so each run produces its own pattern.
            var rnd = new System.Random();
            var cells = new Vector2[PaneCells];
            for (var i = 0; i < PaneCells; i++)
            {
                cells[i] = new Vector2((float)rnd.NextDouble(), (float)rnd.NextDouble());
            }
            var wx = (float)rnd.NextDouble() * 100f;
            var wy = (float)rnd.NextDouble() * 100f;
            var petalLight = new Color(0.84f, 0.92f, 1f);
            var petalShadow = new Color(0.97f, 0.99f, 1f);
            var pixels = new Color[PaneSize * PaneSize];
            for (var y = 0; y < PaneSize; y++)
            {
                var v = y / (float)PaneSize;
                for (var x = 0; x < PaneSize; x++)
                {
                    var u = x / (float)PaneSize;
                    // The Perlin offsets warp each lookup by at most ±0.03, which makes the cell
                    // edges wobble.
                    var wvx = u + (Mathf.PerlinNoise(wx + u * 6f, wy + v * 6f) - 0.5f) * 0.06f;
                    var wvy = v + (Mathf.PerlinNoise(wy + 9f + u * 6f, wx + v * 6f) - 0.5f) * 0.06f;
                    // 9 is larger than any distance within the unit square, which is at most about
                    // 1.41.
                    var best = 9f;
                    var second = 9f;
                    for (var c = 0; c < PaneCells; c++)
                    {
                        var dx = wvx - cells[c].x;
                        var dy = wvy - cells[c].y;
                        var d = Mathf.Sqrt(dx * dx + dy * dy);
                        if (d < best)
                        {
                            second = best;
                            best = d;
                        }
                        else if (d < second)
                        {
                            second = d;
                        }
                    }
                    // The gap between the nearest and second-nearest distances is zero on a cell
                    // boundary, where ridge is 1, and ridge reaches 0 once the gap is 0.014 or
                    // more.
                    var edge = second - best;
                    var ridge = 1f - Mathf.SmoothStep(0f, 0.014f, edge);
                    var thin = Mathf.PerlinNoise(wx + 30f + u * 5f, wy + 30f + v * 5f);
                    var mottle = Mathf.PerlinNoise(wx + 60f + u * 40f, wy + 60f + v * 40f);
                    // Base opacity runs from 0.16 to 0.37, and a ridge adds up to 0.45 more,
                    // clamped to 1.
                    var opacity = 0.16f + 0.16f * thin + 0.05f * mottle;
                    var shade = Color.Lerp(petalLight, petalShadow, Mathf.Clamp01(ridge + mottle * 0.2f));
                    shade.a = Mathf.Clamp01(opacity + ridge * 0.45f);
                    pixels[y * PaneSize + x] = shade;
                }
            }
            var tex = new Texture2D(PaneSize, PaneSize, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels(pixels);
            // Dropping the CPU-side copy saves memory, and HideAndDontSave keeps the shared
            // texture out of the scene and out of unused-asset unloading.
            tex.Apply(false, makeNoLongerReadable: true);
            tex.hideFlags = HideFlags.HideAndDontSave;
            _paneTexture = tex;
            return tex;
        }

        // Drives the game's cold volume and cold screen vignette, halved under photosensitivity.
        void Apply(float cold, float rime)
        {
            var gui = GUIManager.instance;
            if (gui == null)
            {
                return;
            }
            var photo = gui.photosensitivity ? 0.5f : 1f;
            cold *= photo;
            rime *= photo;

            // The sheet is updated before the idle check, so it hides even when cold is zero.
            Sheet(rime);

            if (cold <= 0f && !_shown)
            {
                return;
            }
            if (gui.coldVolume != null)
            {
                // Max keeps a stronger weight already set on the volume during the flash. For
                // example, a weight of 0.7 stays 0.7 against cold 0.3, and it is reset to 0 once
                // cold is gone.
                gui.coldVolume.weight = cold > 0f ? Mathf.Max(gui.coldVolume.weight, cold) : 0f;
            }

            // The vignette is switched on here only if it was off, and switched off again only
            // if this pass switched it on.
            var veil = gui.coldSVFX;
            if (veil != null && veil.renderer != null)
            {
                if (cold > 0f && !veil.gameObject.activeSelf)
                {
                    veil.gameObject.SetActive(true);
                    _veilOn = true;
                }
                // The intensity is written on every pass that reaches here, including zero on the
                // final one.
                veil.renderer.material.SetFloat(Intensity, cold * VeilMost);
                if (cold <= 0f && _veilOn)
                {
                    veil.gameObject.SetActive(false);
                    _veilOn = false;
                }
            }
            _shown = cold > 0f;
        }

        const float RimeMost = 0.9f;
        const float VeilMost = 0.85f;
        static readonly int Intensity = Shader.PropertyToID("_Intensity");

        RawImage _rime;
        void Sheet(float strength)
        {
            // A zero strength only hides the sheet; the canvas is kept for reuse.
            if (strength <= 0f)
            {
                if (_rime != null && _rime.gameObject.activeSelf)
                {
                    _rime.gameObject.SetActive(false);
                }
                return;
            }
            if (_rime == null)
            {
                // Its own canvas, lowest in the overlay stack.
                var go = new GameObject("FA_ShockFrostRime");
                go.transform.SetParent(transform, false);
                var c = go.AddComponent<Canvas>();
                c.renderMode = RenderMode.ScreenSpaceOverlay;
                c.sortingOrder = -20;
                var cell = new GameObject("Sheet");
                cell.transform.SetParent(go.transform, false);
                _rime = cell.AddComponent<RawImage>();
                _rime.raycastTarget = false;
                _rime.texture = RimeTexture();
                var r = _rime.rectTransform;
                r.anchorMin = Vector2.zero;
                r.anchorMax = Vector2.one;
                r.offsetMin = Vector2.zero;
                r.offsetMax = Vector2.zero;
            }
            if (!_rime.gameObject.activeSelf)
            {
                _rime.gameObject.SetActive(true);
            }
            var sheetLight = Wet(1f);
            _rime.color = new Color(sheetLight, sheetLight, sheetLight, strength);
        }

        // Builds the rime texture a few rows per call. True while rows remain; false once the
        // texture exists.
        internal static bool RimeStep(int rows)
        {
            // Once the texture exists, every call returns false without work.
            if (_rimeTexture != null)
            {
                return false;
            }
            // The first call draws the noise offsets and allocates the pixel buffer.
            if (_rimePixels == null)
            {
                var rnd = new System.Random();
                _ox = (float)rnd.NextDouble() * 100f;
                _oy = (float)rnd.NextDouble() * 100f;
                _rimePixels = new Color[RimeSize * RimeSize];
                _rimeRow = 0;
            }
            // For example, with 16 rows per call, the sixteenth call finishes row 255, builds the
            // texture and returns false.
            var end = Mathf.Min(RimeSize, _rimeRow + rows);
            while (_rimeRow < end)
            {
                RimeRow(_rimeRow);
                _rimeRow++;
            }
            if (_rimeRow < RimeSize)
            {
                return true;
            }
            var tex = new Texture2D(RimeSize, RimeSize, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels(_rimePixels);
            tex.Apply(false, makeNoLongerReadable: true);
            tex.hideFlags = HideFlags.HideAndDontSave;
            _rimeTexture = tex;
            // The buffer is released because the texture check above now short-circuits every
            // later call.
            _rimePixels = null;
            return false;
        }

        // Frost that thickens toward the screen edges, with a noise-broken soft boundary.
        static void RimeRow(int y)
        {
            var dark = new Color(0.78f, 0.86f, 0.96f);
            var light = new Color(0.95f, 0.98f, 1f);
            var v = y / (float)RimeSize;
            for (var x = 0; x < RimeSize; x++)
            {
                var u = x / (float)RimeSize;

                var detail = Mathf.PerlinNoise(_ox + u * 3f, _oy + v * 3f) * 0.65f
                           + Mathf.PerlinNoise(_ox + 17f + u * 8f, _oy + v * 8f) * 0.35f;
                var mottle = Mathf.PerlinNoise(_ox + 41f + u * 23f, _oy + 9f + v * 23f);

                // radial is 0 at the centre, 1 at the edge midpoints and about 1.41 at the
                // corners. Noise shifts it by up to ±0.275 before it is mapped between 0.55 and
                // 1.25, so the frost fades in irregularly toward the edges.
                var radial = new Vector2(u - 0.5f, v - 0.5f).magnitude * 2f;
                var decay = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 1.25f, radial + (detail - 0.5f) * 0.55f));

                // Mottle weighs into the colour by PaneShare (0.6), and the alpha follows decay,
                // with up to ±0.1 of mottle.
                var shade = Color.Lerp(dark, light, Mathf.Clamp01(decay * 0.7f + (mottle - 0.5f) * PaneShare + 0.15f));
                shade.a = Mathf.Clamp01(decay * (0.92f + (mottle - 0.5f) * 0.2f));
                _rimePixels[y * RimeSize + x] = shade;
            }
        }

        static Texture2D RimeTexture()
        {
            // Finishes whatever rows are still missing.
            RimeStep(RimeSize);
            return _rimeTexture;
        }
    }
}
