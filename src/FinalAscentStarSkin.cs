/*
 * Animates a square texture of twinkling stars on the CPU for materials that show it as _Texture4.
 * Create builds the texture once, paints a first frame and spawns a persistent instance. Its
 * Update repaints every 0.05 s while at least one registered material still holds the texture.
 * Worn registers materials and Keep prunes them against a live set. Paint clears only the pixels
 * it wrote last time, then draws up to 80 stars, with optional cross sparkles, straight into the
 * texture's raw data and uploads the result.
 */
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent
{
    internal sealed class FinalAscentStarSkin : MonoBehaviour
    {
        /// <summary>
        /// Number of star slots; each slot shows a star during half of every cycle.
        /// </summary>
        private const int Slots = 80;
        private const float Every = 0.05f;
        private const float Shine = 0.5f;

        private static readonly Color32 StarColor = new Color32(244, 248, 255, 255);
        private static readonly Color32 Black = new Color32(0, 0, 0, 255);

        private static FinalAscentStarSkin _instance;
        private static Texture2D _tex;
        private static int _size;
        private static NativeArray<Color32> _raw;
        /// <summary>
        /// Pixel indices written by the last paint, so the next paint can blank just those.
        /// </summary>
        private static readonly List<int> Dirty = new List<int>(16384);
        private static float _paintedAt = -1f;
        private static readonly HashSet<Material> Wearers = new HashSet<Material>();
        private static readonly List<Material> Gone = new List<Material>();

        /// <summary>
        /// The first call fixes the size; later calls return the existing texture whatever size
        /// they pass. The hide flag keeps the texture from being unloaded as an unused asset.
        /// </summary>
        internal static Texture2D Create(int size)
        {
            if (_tex != null)
            {
                return _tex;
            }
            _size = size;
            _tex = new Texture2D(_size, _size, TextureFormat.RGBA32, false) { name = "FA_StarSkin", hideFlags = HideFlags.DontUnloadUnusedAsset };
            _tex.wrapMode = TextureWrapMode.Repeat;
            _tex.filterMode = FilterMode.Bilinear;

            Color32[] cleared = new Color32[size * size];
            for (int i = 0; i < cleared.Length; i++)
            {
                cleared[i] = Black;
            }
            _tex.SetPixels32(cleared);
            Dirty.Clear();

            Paint(Time.unscaledTime);

            if (_instance == null)
            {
                GameObject holder = new GameObject("FA_StarSkin");
                Object.DontDestroyOnLoad(holder);
                _instance = holder.AddComponent<FinalAscentStarSkin>();
            }
            return _tex;
        }

        internal static void Worn(Material material)
        {
            if (material != null)
            {
                Wearers.Add(material);
            }
        }

        /// <summary>
        /// Drops registered materials that are destroyed or absent from live; returns early when
        /// none are registered.
        /// </summary>
        internal static void Keep(HashSet<Material> live)
        {
            if (Wearers.Count == 0)
            {
                return;
            }
            Gone.Clear();
            foreach (Material m in Wearers)
            {
                if (m == null || !live.Contains(m))
                {
                    Gone.Add(m);
                }
            }
            foreach (Material m in Gone)
            {
                Wearers.Remove(m);
            }
        }

        private void Update()
        {
            float now = Time.unscaledTime;
            // Throttled to 20 paints a second on unscaled time, so the stars keep moving while the
            // game is paused.
            if (_tex == null || now - _paintedAt < Every)
            {
                return;
            }
            Gone.Clear();
            foreach (Material m in Wearers)
            {
                // A material that has since been given a different texture no longer counts as a
                // wearer.
                if (m == null || m.GetTexture("_Texture4") != _tex)
                {
                    Gone.Add(m);
                }
            }
            foreach (Material m in Gone)
            {
                Wearers.Remove(m);
            }
            if (Wearers.Count > 0)
            {
                Paint(now);
            }
        }

        private static void Paint(float now)
        {
            _paintedAt = now;
            // The raw data is a view of the texture's own memory, so writes change pixels directly
            // and Apply uploads them.
            _raw = _tex.GetRawTextureData<Color32>();

            for (int i = 0; i < Dirty.Count; i++)
            {
                _raw[Dirty[i]] = Black;
            }
            Dirty.Clear();

            // Scales star size to the resolution: at 1024 the stars are twice as many pixels
            // across as at 512.
            float scale = _size / 512f;
            for (int k = 0; k < Slots; k++)
            {
                // Each slot gets its own period and phase offset from k, so the slots don't pulse
                // together. t counts cycles, n is the cycle number and p is the position within
                // the cycle.
                float life = 1.6f + 1.6f * AscentStarDust.Frac(k * 0.618f);
                float t = (now + life * AscentStarDust.Frac(k * 0.371f + 0.13f)) / life;
                int n = Mathf.FloorToInt(t);
                float p = t - n;
                // A star shows only during the first half of its cycle: the sine rises from 0 to 1
                // at p = 0.25 and falls back to 0 at 0.5.
                float pulse = p < Shine ? Mathf.Sin(Mathf.PI * p / Shine) : 0f;
                if (pulse <= 0f)
                {
                    continue;
                }
                float bright = pulse * pulse * pulse;
                // The hash combines the slot and the cycle number, so each new cycle puts the star
                // in a new place. x comes from the hash modulo the size, y from the hash divided
                // by 2048, and brightness from bits 22 to 29 scaled to 0..1.
                uint cycle = AscentStarDust.Mix(23719u, (uint)k, (uint)n);
                int cx = (int)(cycle % (uint)_size);
                int cy = (int)((cycle / 2048u) % (uint)_size);
                float brightness = ((cycle >> 22) & 255U) / 255f;
                // At size 512 the radius runs from just over 1.5 px to 8.4 px, i.e. (2.5 + 3.5) ×
                // (0.6 + 0.8).
                float core = (2.5f + 3.5f * brightness) * (0.6f + 0.8f * bright) * scale;
                Stamp(cx, cy, core, pulse);
                // Only brighter stars near their peak get rays; bright values from 0.5 to 1 map to
                // a ray strength of 0 to 1.
                if (brightness > 0.55f && bright > 0.5f)
                {
                    Sparkle(cx, cy, core * 3.2f, (bright - 0.5f) * 2f);
                }
            }
            _tex.Apply(false);
        }

        /// <summary>
        /// Smoothstep falloff that reaches zero at radius + 0.75, scanned over a square of
        /// half-width radius + 1.
        /// </summary>
        private static void Stamp(int cx, int cy, float radius, float strength)
        {
            int reach = Mathf.CeilToInt(radius + 1f);
            for (int dy = -reach; dy <= reach; dy++)
            {
                for (int dx = -reach; dx <= reach; dx++)
                {
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float f = Mathf.Clamp01(1f - d / (radius + 0.75f));
                    if (f <= 0f)
                    {
                        continue;
                    }
                    Blend(cx + dx, cy + dy, f * f * (3f - 2f * f) * strength);
                }
            }
        }

        /// <summary>
        /// Four straight rays that fade linearly with distance; the loop stops once the strength is
        /// used up.
        /// </summary>
        private static void Sparkle(int cx, int cy, float length, float strength)
        {
            int reach = Mathf.CeilToInt(length);
            for (int d = 1; d <= reach; d++)
            {
                float a = (1f - (float)d / length) * strength * 0.85f;
                if (a <= 0f)
                {
                    break;
                }
                Blend(cx + d, cy, a);
                Blend(cx - d, cy, a);
                Blend(cx, cy + d, a);
                Blend(cx, cy - d, a);
            }
        }

        /// <summary>
        /// Wraps both coordinates, so a star crossing one edge continues on the opposite side,
        /// matching the Repeat wrap mode. The double modulo handles negatives: x = -3 at size 512
        /// becomes 509. An index recorded twice is simply blanked twice.
        /// </summary>
        private static void Blend(int x, int y, float a)
        {
            x = ((x % _size) + _size) % _size;
            y = ((y % _size) + _size) % _size;
            int i = y * _size + x;
            _raw[i] = Color32.Lerp(_raw[i], StarColor, a);
            Dirty.Add(i);
        }
    }
}
