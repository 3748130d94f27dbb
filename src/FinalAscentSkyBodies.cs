using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Shrinks and dims the sky bodies under the day cycle's earth frame, and lowers the
    /// sun disc the skybox material draws, as the darkness comes in. Both are put back to
    /// what was read once the darkness lifts.
    /// </summary>
    internal static class FinalAscentSkyBodies
    {
        private const string Tag = "[FinalAscent]";
        // How small the bodies become when the sky is gone.
        private const float Shrink = 0.05f;

        internal const float NightFloor = 0.004f;

        private static MaterialPropertyBlock _block;
        private static bool _looked;
        private static bool _held;

        // The sun disc is drawn by the skybox material itself, so scaling a renderer
        // cannot reach it; its intensity on the material is lowered instead.
        private static Material _sky;
        private static float _sunWas;
        private static float _sizeWas;
        private static bool _skyKept;
        private static bool _skyHeld;

        private static readonly int Colour = Shader.PropertyToID("_Color");
        private static readonly int BaseColour = Shader.PropertyToID("_BaseColor");
        private static readonly int Tint = Shader.PropertyToID("_TintColor");
        private static readonly int SunLit = Shader.PropertyToID("_SunIntensity");
        private static readonly int SunSize = Shader.PropertyToID("_SunSize");
        private static readonly int SunPower = Shader.PropertyToID("_SunPower");
        private static readonly List<Renderer> Bodies = new List<Renderer>();
        private static readonly List<Vector3> Sizes = new List<Vector3>();

        private static bool _swollen;
        private const float Swollen = 0.98f;

        /// <summary>
        /// Keeps the bodies shrinking down to the default floor of 0.05 of their read size.
        /// </summary>
        internal static void Fade(DayNightManager cycle, float rain)
        {
            Fade(cycle, rain, Shrink);
        }

        /// <summary>
        /// Rain runs from 0 to 1: at 0 the read sizes and colours come back, at 1 the bodies reach
        /// the floor; with floor 0.05 and rain 0.5 they sit at 0.525 of their size.
        /// </summary>
        internal static void Fade(DayNightManager cycle, float rain, float floor)
        {
            Look(cycle);
            Discs(rain);
            // The skybox sun is handled before this, so it still dims when the earth frame holds
            // no renderers.
            if (Bodies.Count == 0) return;

            if (rain <= 0f)
            {
                // Only the first call after darkness restores; later calls at zero leave the
                // renderers alone, so other code may change them meanwhile.
                if (!_held) return;
                _held = false;
                Restore();
                return;
            }

            _held = true;
            if (_block == null) _block = new MaterialPropertyBlock();
            // The same factor scales the size and sets the colour alpha, so size and fade move
            // together.
            float left = Mathf.Lerp(1f, floor, rain);
            for (int i = 0; i < Bodies.Count; i++)
            {
                Renderer one = Bodies[i];
                // A body destroyed since the read is skipped; Sizes stays index-aligned with
                // Bodies because nothing is removed.
                if (one == null) continue;
                one.transform.localScale = Sizes[i] * left;

                // Scale alone does not dim the drawn colour, so the alpha of each colour
                // property is set to the same factor.
                one.GetPropertyBlock(_block);
                // On the first frame the block is empty, so it takes the material's colours first.
                Material shared = one.sharedMaterial;
                if (_block.isEmpty && shared != null)
                    foreach (int key in new[] { Colour, BaseColour, Tint })
                        if (shared.HasProperty(key)) _block.SetColor(key, shared.GetColor(key));
                Fade(_block, Colour, left);
                Fade(_block, BaseColour, left);
                Fade(_block, Tint, left);
                one.SetPropertyBlock(_block);
            }
        }

        private static void Discs(float rain)
        {
            Material sky = RenderSettings.skybox;
            if (sky == null) return;
            Keep(sky);

            if (rain <= 0f)
            {
                // The stored values are written back once only, on the first call at zero after
                // darkness.
                if (!_skyHeld) return;
                _skyHeld = false;
                Put(sky, SunLit, _sunWas);
                Put(sky, SunSize, _sizeWas);
                return;
            }

            _skyHeld = true;
            // A missing intensity was stored as -1, and Put skips negative values, so an absent
            // property is never written.
            Put(sky, SunLit, _sunWas * (1f - rain));

            // Sun size moves toward 1 as rain grows; from 0.04 at rain 0.5 it becomes 0.52.
            if (_sizeWas >= 0f) Put(sky, SunSize, Mathf.Lerp(_sizeWas, 1f, rain));
        }

        private static void Keep(Material sky)
        {
            // Values are read again only when the skybox material is swapped; otherwise the first
            // read is kept so the dimmed values are never taken as the originals.
            if (_skyKept && sky == _sky) return;

            _sky = sky;
            _skyKept = true;
            _sunWas = sky.HasProperty(SunLit) ? sky.GetFloat(SunLit) : -1f;
            _sizeWas = sky.HasProperty(SunSize) ? sky.GetFloat(SunSize) : -1f;
            Plugin.Log.LogInfo($"{Tag} Sky discs remembered: brightness {_sunWas:0.###}, " +
                $"size {_sizeWas:0.###}, sharpness {(sky.HasProperty(SunPower) ? sky.GetFloat(SunPower) : -1f):0.###}.");
        }

        internal static void Swell(float amount)
        {
            Material sky = RenderSettings.skybox;
            // Swelling does nothing while the darkness holds the sun disc, so the two never write
            // the size at once.
            if (sky == null || _skyHeld) return;
            Keep(sky);

            if (amount <= 0f)
            {
                if (_swollen)
                {
                    _swollen = false;
                    Put(sky, SunSize, _sizeWas);
                }
                return;
            }

            _swollen = true;
            // Mathf.Min means the size never grows past its read value; it can only shrink toward
            // 0.98 when the read size is above that.
            if (_sizeWas >= 0f) Put(sky, SunSize, Mathf.Lerp(_sizeWas, Mathf.Min(_sizeWas, Swollen), amount));
        }

        private static void Put(Material sky, int key, float value)
        {
            // Negative values stand for a property that was not there when read, and are never
            // written.
            if (value >= 0f && sky.HasProperty(key)) sky.SetFloat(key, value);
        }

        private static void Fade(MaterialPropertyBlock block, int key, float left)
        {
            // Reads from the block, which hands back a colour with alpha already lowered after the
            // first frame, so only the alpha is touched and the RGB stays as it was.
            Color colour = block.GetColor(key);
            block.SetColor(key, new Color(colour.r, colour.g, colour.b, left));
        }

        private static void Restore()
        {
            for (int i = 0; i < Bodies.Count; i++)
            {
                if (Bodies[i] == null) continue;
                Bodies[i].transform.localScale = Sizes[i];
                // Clearing the block drops every override at once, taking the colours back to the
                // shared material.
                Bodies[i].SetPropertyBlock(null);
            }
        }

        // The bodies are the renderers under the cycle's earth frame. Logs the names once,
        // so a build that changed them shows up in the log.
        private static void Look(DayNightManager cycle)
        {
            // The renderer list is built once for the process; bodies added under the frame later
            // are not picked up.
            if (_looked || cycle == null) return;
            _looked = true;
            if (cycle.earth != null)
                foreach (Renderer one in cycle.earth.GetComponentsInChildren<Renderer>(true))
                {
                    if (one == null) continue;
                    Bodies.Add(one);
                    Sizes.Add(one.transform.localScale);

                    Material material = one.sharedMaterial;
                    Plugin.Log.LogInfo($"{Tag} Sky body found: '{one.name}' under " +
                        $"'{one.transform.parent}', material " +
                        $"'{(material != null ? material.name : "none")}', shader '" +
                        $"{(material != null && material.shader != null ? material.shader.name : "none")}'.");
                }

            Plugin.Log.LogInfo($"{Tag} Found at the sky: {Bodies.Count} mesh(es) under the frame " +
                $"'{(cycle.earth != null ? cycle.earth.name : "none")}'.");

            Sky();
        }

        // Logs the properties the skybox material's shader declares, once.
        private static void Sky()
        {
            Material sky = RenderSettings.skybox;
            if (sky == null || sky.shader == null)
            {
                Plugin.Log.LogInfo($"{Tag} No sky material set.");
                return;
            }

            var names = new System.Text.StringBuilder();
            int count = sky.shader.GetPropertyCount();
            for (int i = 0; i < count; i++)
            {
                if (names.Length > 0) names.Append(", ");
                names.Append(sky.shader.GetPropertyName(i));
            }
            Plugin.Log.LogInfo($"{Tag} Sky material '{sky.name}' / '{sky.shader.name}' - properties: {names}.");
        }
    }
}
