/*
 * Brightens materials that use the fire particle shader while the darkness lift is at least 0.02,
 * and restores them when it drops below that. Shade is the driver. When the effect switches on, it
 * schedules up to three Gather sweeps: the first after 1.5 s and then one every 6 s, each run only
 * once FinalAscentSceneScan reports that materials are ready. Gather records each matching
 * material's original _Color and _Glow in _touched. Apply rescales those originals on every call,
 * and Clear writes them back and resets all state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static class FinalAscentFlame
    {
        private const string Tag = "[FinalAscent]";
        private const string FireShader = "GD/FireParticle";
        private const float LiftAt = 0.02f;
        private const int Looks = 3;
        private const float Sweep = 6f;
        private const float FirstWait = 1.5f;

        private static readonly int ColorKey = Shader.PropertyToID("_Color");
        private static readonly int GlowKey = Shader.PropertyToID("_Glow");
        /// <summary>
        /// Original values for each material. They are captured once and never read again, so
        /// repeated scaling never compounds.
        /// </summary>
        private static readonly Dictionary<Material, Was> _touched = new Dictionary<Material, Was>();
        /// <summary>
        /// Shader classification caches, so each shader's name is compared only once.
        /// </summary>
        private static readonly HashSet<Shader> _fire = new HashSet<Shader>();
        private static readonly HashSet<Shader> _notFire = new HashSet<Shader>();

        private static bool _on;
        private static int _looked;
        private static float _nextSweep;

        private const float FadeIn = 3f;

        /// <summary>
        /// HasColor and HasGlow record which properties exist. Wrote starts at -1, so the first
        /// Apply always writes.
        /// </summary>
        private sealed class Was
        {
            internal float Born;
            internal Color Color;
            internal bool HasColor;
            internal float Glow;
            internal bool HasGlow;
            internal float Wrote = -1f;
        }

        internal static void Shade(float lift)
        {
            if (lift < LiftAt)
            {
                if (_on)
                {
                    Clear();
                }
                return;
            }
            if (!_on)
            {
                _on = true;
                // Each new activation restarts the sweep count.
                _looked = 0;
                _nextSweep = Time.unscaledTime + FirstWait;
            }
            if (_looked < Looks && Time.unscaledTime >= _nextSweep && FinalAscentSceneScan.MaterialsReady)
            {
                _nextSweep = Time.unscaledTime + Sweep;
                _looked++;
                Gather();
            }
            Apply(lift);
        }

        private static void Gather()
        {
            int added = 0;
            foreach (Material mat in FinalAscentSceneScan.Materials(Sweep + 0.5f))
            {
                if (mat == null || _touched.ContainsKey(mat))
                {
                    continue;
                }
                Shader sh = mat.shader;
                if (sh == null || _notFire.Contains(sh))
                {
                    continue;
                }
                if (!_fire.Contains(sh))
                {
                    if (sh.name != FireShader)
                    {
                        _notFire.Add(sh);
                        continue;
                    }
                    _fire.Add(sh);
                }
                Was was = new Was { HasColor = mat.HasProperty(ColorKey), HasGlow = mat.HasProperty(GlowKey) };
                // Materials with neither property aren't recorded, so later sweeps check them
                // again; only their shader is cached.
                if (!was.HasColor && !was.HasGlow)
                {
                    continue;
                }
                if (was.HasColor)
                {
                    was.Color = mat.GetColor(ColorKey);
                }
                if (was.HasGlow)
                {
                    was.Glow = mat.GetFloat(GlowKey);
                }
                was.Born = Time.unscaledTime;
                _touched[mat] = was;
                added++;
            }
            if (added > 0)
            {
                Plugin.Log.LogInfo(Tag + string.Format(" Darkness: {0} flame material(s) found ", added)
                                   + string.Format("({0} total) - they now burn brighter.", _touched.Count));
            }
        }

        private static void Apply(float lift)
        {
            float now = Time.unscaledTime;
            foreach (KeyValuePair<Material, Was> kv in _touched)
            {
                if (kv.Key == null)
                {
                    continue;
                }
                // f is the smaller of the lift and a 3 s fade from capture. A lift of 0.9 on a
                // material captured 1.5 s ago gives 0.5.
                float f = Mathf.Min(Mathf.Clamp01(lift), Mathf.Clamp01((now - kv.Value.Born) / FadeIn));
                // A write happens only when f has moved by 0.002 or more, so settled materials
                // aren't set again every frame.
                if (Mathf.Abs(f - kv.Value.Wrote) < 0.002f)
                {
                    continue;
                }
                kv.Value.Wrote = f;
                // Knob values are floored at zero. f = 0 leaves the factors at 1 and f = 1 uses
                // the knob value. Only RGB is scaled; alpha is kept as it was.
                float c = Mathf.Lerp(1f, Mathf.Max(0f, FinalAscentLightKnobs.FlameColor), f);
                float g = Mathf.Lerp(1f, Mathf.Max(0f, FinalAscentLightKnobs.FlameGlow), f);
                if (kv.Value.HasColor)
                {
                    Color o = kv.Value.Color;
                    kv.Key.SetColor(ColorKey, new Color(o.r * c, o.g * c, o.b * c, o.a));
                }
                if (kv.Value.HasGlow)
                {
                    kv.Key.SetFloat(GlowKey, kv.Value.Glow * g);
                }
            }
        }

        /// <summary>
        /// Also runs from Shade when the effect switches off. The shader caches are emptied too, so
        /// the next activation classifies shaders again.
        /// </summary>
        internal static void Clear()
        {
            foreach (KeyValuePair<Material, Was> kv in _touched)
            {
                if (kv.Key == null)
                {
                    continue;
                }
                if (kv.Value.HasColor)
                {
                    kv.Key.SetColor(ColorKey, kv.Value.Color);
                }
                if (kv.Value.HasGlow)
                {
                    kv.Key.SetFloat(GlowKey, kv.Value.Glow);
                }
            }
            if (_touched.Count > 0)
            {
                Plugin.Log.LogInfo(Tag + string.Format(" Darkness: {0} flame material(s) restored.", _touched.Count));
                _touched.Clear();
            }
            _fire.Clear();
            _notFire.Clear();
            _on = false;
        }
    }
}
