using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// The darkness for what the sky bodies do not cover: directional lights that are not
    /// the sun or moon, and the cloud ring and haze surfaces. They are found by scanning
    /// the scene, then dimmed and let out again with the darkness.
    ///
    /// The veils are picked by name, then by what their material carries: an opacity, or
    /// else a colour whose alpha is lowered. Their values are read from the material on the
    /// first look, and the restore clears the property block again.
    /// </summary>
    internal static class FinalAscentDarkCaldera
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Below this lift the darkness counts as gone and everything is restored.
        /// </summary>
        private const float LiftAt = 0.02f;
        /// <summary>
        /// At most three looks per stretch of darkness, six seconds apart, the first three seconds
        /// in.
        /// </summary>
        private const int Looks = 3;
        private const float Sweep = 6f;
        private const float FirstWait = 3f;
        private static readonly string[] SkyNames = { "Cloud Ring", "Haze" };
        private static readonly int OpacityKey = Shader.PropertyToID("_Opacity");
        private static readonly int Colour = Shader.PropertyToID("_Color");
        private static readonly int BaseColour = Shader.PropertyToID("_BaseColor");

        private static readonly System.Collections.Generic.Dictionary<Light, float> _suns =
            new System.Collections.Generic.Dictionary<Light, float>();

        private sealed class Veil
        {
            internal Renderer Skin;
            internal bool ByOpacity;   // has an opacity property
            internal float Opacity;
            internal int ColourKey;    // else: only the colour's alpha is lowered
            internal Color Was;        // the material's colour as read
        }

        private static readonly System.Collections.Generic.List<Veil> _veils =
            new System.Collections.Generic.List<Veil>();
        private static readonly System.Collections.Generic.HashSet<Renderer> _veiled =
            new System.Collections.Generic.HashSet<Renderer>();
        // Renderers that are not veils, remembered once looked at so later sweeps skip them.
        private static readonly System.Collections.Generic.HashSet<Renderer> _rejected =
            new System.Collections.Generic.HashSet<Renderer>();
        private static MaterialPropertyBlock _block;

        // Renderers looked at per frame during a sweep.
        private const int Chunk = 1500;
        private static Renderer[] _sweep;
        private static int _at;
        private static int _sweepSuns;
        private static int _sweepVeils;

        private static bool _on;
        private static int _looked = 0;
        private static float _nextSweep;
        private static bool _suned;
        private static int _passGen;

        internal static void Shade(float lift)
        {
            // Off the Summit: restore whatever was dimmed and forget what each veil was.
            if (lift < LiftAt)
            {
                if (_on) Clear();
                return;
            }

            if (!_on)
            {
                _on = true;
                _looked = 0;
                _suned = false;
                _nextSweep = Time.unscaledTime + FirstWait;
            }

            // Once begun, a look goes on every frame until its lights pass and the chunked
            // renderer sweep both finish.
            if (_sweep != null || _suned) Gather();
            else if (_looked < Looks && Time.unscaledTime >= _nextSweep && Begin())
                Gather();

            // Lights fade from the intensity read at the first look down to 0 as the lift reaches
            // 1.
            foreach (var sun in _suns)
                if (sun.Key != null)
                    sun.Key.intensity = Mathf.Lerp(sun.Value, 0f, lift);

            if (_veils.Count == 0) return;
            if (_block == null) _block = new MaterialPropertyBlock();

            float left = Mathf.Lerp(1f, 0f, lift);
            for (int i = 0; i < _veils.Count; i++)
            {
                Veil one = _veils[i];
                if (one.Skin == null) continue;
                one.Skin.GetPropertyBlock(_block);
                if (one.ByOpacity) _block.SetFloat(OpacityKey, one.Opacity * left);
                else
                {
                    Color c = one.Was;
                    // The veil's read colour is the base each frame, so the alpha never falls
                    // further from frame to frame.
                    _block.SetColor(one.ColourKey, new Color(c.r, c.g, c.b, c.a * left));
                }
                one.Skin.SetPropertyBlock(_block);
            }
        }

        // A new look is only taken once the scene scan has moved on to a new generation
        // and its lights are ready.
        private static bool Begin()
        {
            // A scan generation already swept still spends one of the three looks and delays the
            // next one.
            if (_looked > 0 && FinalAscentSceneScan.Generation == _passGen)
            {
                _looked++;
                _nextSweep = Time.unscaledTime + Sweep;
                return false;
            }
            if (!FinalAscentSceneScan.LightsReady) return false;

            _looked++;
            _nextSweep = Time.unscaledTime + Sweep;
            _passGen = FinalAscentSceneScan.Generation;
            return true;
        }

        private static bool Known(Renderer one)
        {
            return _veiled.Contains(one);
        }

        private static void Gather()
        {
            if (_sweep == null)
            {
                if (!_suned)
                {
                    DayNightManager cycle = DayNightManager.instance;
                    Light sun = cycle != null ? cycle.sun : null, moon = cycle != null ? cycle.moon : null;
                    _sweepSuns = 0;
                    foreach (Light one in FinalAscentSceneScan.Lights())
                    {
                        if (one == null || one.type != LightType.Directional || one == sun || one == moon) continue;
                        // Lights under roots named "FA_" are left alone and never dimmed.
                        if (one.transform.root != null && one.transform.root.name.StartsWith("FA_")) continue;
                        if (_suns.ContainsKey(one)) continue;
                        // The intensity is read only the first time a light is seen, so a light
                        // already dimmed is not read again.
                        _suns[one] = one.intensity;
                        _sweepSuns++;
                    }
                    _suned = true;
                    // Lights take the whole first frame; the renderer sweep starts on a later
                    // frame once the renderers are ready.
                    return;
                }
                if (!FinalAscentSceneScan.RenderersReady) return;
                _sweep = FinalAscentSceneScan.Renderers();
                _at = 0;
                _sweepVeils = 0;
                // Cleared so the next frame keeps going with the sweep and does not collect lights
                // again.
                _suned = false;
            }

            // Checks at most 1500 renderers each frame, so a large scene spreads the work over
            // several frames.
            int stop = Mathf.Min(_at + Chunk, _sweep.Length);
            for (int i = _at; i < stop; i++)
            {
                Renderer one = _sweep[i];
                if (one == null || Known(one) || _rejected.Contains(one)) continue;
                bool skyNamed = false;
                for (int n = 0; n < SkyNames.Length && !skyNamed; n++)
                    skyNamed = one.name.IndexOf(SkyNames[n], System.StringComparison.OrdinalIgnoreCase) >= 0;
                Material skin = skyNamed ? one.sharedMaterial : null;   // only on tagged renderers
                // Renderers without a sky name or material are kept in the rejected set, so later
                // sweeps skip them cheaply.
                if (skin == null) { _rejected.Add(one); continue; }
                var veil = new Veil { Skin = one };
                // Opacity wins over colour; BaseColor is tried before Color.
                if (skin.HasProperty(OpacityKey))
                {
                    veil.ByOpacity = true;
                    veil.Opacity = skin.GetFloat(OpacityKey);
                }
                else if (skin.HasProperty(BaseColour)) { veil.ColourKey = BaseColour; veil.Was = skin.GetColor(BaseColour); }
                else if (skin.HasProperty(Colour)) { veil.ColourKey = Colour; veil.Was = skin.GetColor(Colour); }
                else { _rejected.Add(one); continue; }
                _veils.Add(veil);
                _veiled.Add(one);
                _sweepVeils++;
            }

            _at = stop;
            if (_at < _sweep.Length) return;
            _sweep = null;
            _at = 0;
            if (_sweepSuns > 0 || _sweepVeils > 0)
                Plugin.Log.LogInfo($"{Tag} Darkness: {_sweepSuns} foreign directional light(s) dimmed " +
                    $"(sun and moon spared) and {_sweepVeils} haze/cloud surface(s) found - {_suns.Count} and {_veils.Count} in total.");
        }

        // Off the Summit: the lights go back to the intensity read, each veil loses its
        // property block.
        internal static void Clear()
        {
            foreach (var sun in _suns)
                if (sun.Key != null) sun.Key.intensity = sun.Value;
            // The block is created here even though the restore only clears blocks.
            if (_block == null) _block = new MaterialPropertyBlock();
            for (int i = 0; i < _veils.Count; i++)
                if (_veils[i].Skin != null) _veils[i].Skin.SetPropertyBlock(null);
            if (_suns.Count > 0 || _veils.Count > 0)
                Plugin.Log.LogInfo($"{Tag} Darkness: {_suns.Count} directional light(s) and " +
                    $"{_veils.Count} haze surface(s) restored.");
            _suns.Clear();
            _veils.Clear();
            // Forgetting rejections means the next darkness looks at every renderer again.
            _rejected.Clear();
            _veiled.Clear();
            _sweep = null;
            _at = 0;
            _suned = false;
            _on = false;
        }
    }
}
