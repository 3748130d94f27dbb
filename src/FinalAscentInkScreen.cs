using System;
using UnityEngine;
using UnityEngine.UI;

namespace TrueFinalAscent
{
    /// <summary>
    /// Squid ink covering the player's screen for a while: a dark veil plus a spread of ink
    /// blots that splash in, trickle down and fade out. Purely visual and entirely local.
    /// </summary>
    internal sealed class FinalAscentInkScreen : MonoBehaviour
    {
        const int Blots = 22, Variants = 4, BlotSize = 192;
        const float SplashIn = 0.30f, FadeMost = 4f, VeilMost = 0.70f, BlotMost = 0.97f;

        static readonly Texture2D[] Textures = new Texture2D[Variants];
        static FinalAscentInkScreen _one;
        static int _made;

        UnityEngine.UI.RawImage _veil;
        UnityEngine.UI.RawImage[] _blots;
        Vector2[] _at;
        float[] _scale, _drip, _delay;
        float _from, _until;
        int _watched;

        /// <summary>Builds one blot texture per call, so the work can be spread out before the first splash.</summary>
        internal static void Warm() { if (_made < Variants) { Textures[_made] = BlotTexture(_made); _made++; } }

        internal static void Splash(float seconds, int watchedView = 0)
        {
            while (_made < Variants) Warm();
            if (_one == null)
            {
                var go = new GameObject("FA_InkScreen");
                DontDestroyOnLoad(go);
                _one = go.AddComponent<FinalAscentInkScreen>();
                _one.Build();
            }
            // Zero is the local player, anything else the photon view id of the spectated character
            _one._watched = watchedView;
            _one.Begin(seconds);
        }

        // ---------------------------------------------------------------- the blot textures, built once
        static Texture2D BlotTexture(int variant)
        {
            // The fixed seed per variant gives the same blot shapes on every run.
            var r = new System.Random(423 + variant * 7919);
            float ox = (float)r.NextDouble() * 100f, oy = (float)r.NextDouble() * 100f;
            // Round puffs around the rim, so the edge is lumpy instead of one plain circle
            int puffs = 10 + r.Next(7);
            var lobes = new Vector3[puffs];
            for (int i = 0; i < puffs; i++)
            {
                float ang = (float)(r.NextDouble() * Math.PI * 2.0), rad = 0.28f + 0.18f * (float)r.NextDouble();
                // Puff centres sit 0.28 to 0.46 from the centre (0.5, 0.56), and z holds a radius
                // of 0.008 to 0.030.
                lobes[i] = new Vector3(0.5f + rad * Mathf.Cos(ang), 0.56f + rad * Mathf.Sin(ang),
                                       0.008f + 0.022f * (float)r.NextDouble());
            }
            int streaks = 2 + r.Next(3);
            var streakAt = new Vector4[streaks];                //  U, start V, half-width
            for (int i = 0; i < streaks; i++)
                streakAt[i] = new Vector4(0.5f + 0.32f * ((float)r.NextDouble() - 0.5f),
                                          0.04f + 0.22f * (float)r.NextDouble(), 0.010f + 0.014f * (float)r.NextDouble(), 0f);
            var colours = new Color[BlotSize * BlotSize];
            for (int py = 0; py < BlotSize; py++)
            {
                float v = (py + 0.5f) / BlotSize;
                for (int px = 0; px < BlotSize; px++)
                {
                    float u = (px + 0.5f) / BlotSize, dx = u - 0.5f, dy = v - 0.56f;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // These are the cosine and sine of the direction, and the guard avoids
                    // dividing by zero at the centre.
                    float angle = dist > 1e-5f ? dx / dist : 1f, up = dist > 1e-5f ? dy / dist : 0f;
                    // The body's radius wanders with the direction, driven by two layers of noise
                    float top = Mathf.Clamp01((0.22f + 0.14f * (Mathf.PerlinNoise(ox + angle * 1.6f, oy + up * 1.6f) - 0.5f)
                                           + 0.55f * Mathf.Max(0f, Mathf.PerlinNoise(ox + 40f + angle * 4.5f, oy + 40f + up * 4.5f) - 0.58f)
                                           - dist) / (0.5f / 64f) + 0.5f);
                    // Each shape's cover is its signed distance inside the edge divided by 1/128
                    // plus 0.5, clamped, so alpha climbs from 0 to 1 across 1/128 of the texture
                    // (1.5 pixels at 192) and edges come out smooth. The loops stop once a pixel
                    // is fully covered.
                    for (int i = 0; i < puffs && top < 1f; i++)
                        top = Mathf.Max(top, Mathf.Clamp01((lobes[i].z - Mathf.Sqrt(
                            (u - lobes[i].x) * (u - lobes[i].x) + (v - lobes[i].y) * (v - lobes[i].y))) / (0.5f / 64f) + 0.5f));
                    // A streak widens from its start down to the centre line and has a round cap at its start
                    for (int s = 0; s < streaks && top < 1f; s++)
                    {
                        // SetPixels fills from the bottom row, so low v is the bottom of the blot
                        // and streaks hang below the body as drips. Their half-width grows from
                        // 0.70 times (VeilMost) at the start to 1.00 times (VeilMost + SplashIn)
                        // at v 0.56. The start lies between 0.04 and 0.26, and the Max keeps the
                        // division finite.
                        if (v >= streakAt[s][1] && v <= 0.56f)
                            top = Mathf.Max(top, Mathf.Clamp01((streakAt[s][2] * (VeilMost + SplashIn * (v - streakAt[s][1]) / Mathf.Max(0.56f - streakAt[s][1], 0.001f))
                                                                - Mathf.Abs(u - streakAt[s][0])) / (0.5f / 64f) + 0.5f));
                        float sdx = u - streakAt[s][0], sdy = v - streakAt[s][1];
                        // The cap's radius is 1.4 times the half-width.
                        top = Mathf.Max(top, Mathf.Clamp01((1.4f * streakAt[s][2] - Mathf.Sqrt(sdx * sdx + sdy * sdy)) / (0.5f / 64f) + 0.5f));
                    }
                    float gloss = Mathf.PerlinNoise(ox + 80f + u * 7f, oy + 80f + v * 7f);
                    // Gloss only lifts the colour partway, at most 0.8 of the way, toward the
                    // lighter shade.
                    var c = Color.Lerp(new Color(0.012f, 0.012f, 0.025f), new Color(0.08f, 0.08f, 0.12f), gloss * gloss * 0.8f);
                    c.a = top;
                    colours[py * BlotSize + px] = c;
                }
            }
            var tex = new Texture2D(BlotSize, BlotSize, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = "FA_InkBlot" + variant;
            tex.SetPixels(colours);
            // Making the texture non-readable frees its CPU copy, so its pixels cannot be set
            // again.
            tex.Apply(false, true);
            // HideAndDontSave keeps the cached static textures from being unloaded as unused
            // assets between scenes.
            tex.hideFlags = HideFlags.HideAndDontSave;
            return tex;
        }

        // ---------------------------------------------------------------- the overlay
        void Build()
        {
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = -18;
            _veil = Image("Veil", null);
            _veil.rectTransform.anchorMin = Vector2.zero;
            _veil.rectTransform.anchorMax = Vector2.one;
            _veil.rectTransform.offsetMin = _veil.rectTransform.offsetMax = Vector2.zero;
            _blots = new UnityEngine.UI.RawImage[Blots];
            _at = new Vector2[Blots]; _scale = new float[Blots]; _drip = new float[Blots]; _delay = new float[Blots];
            for (int i = 0; i < Blots; i++) _blots[i] = Image("Blot" + i, Textures[i % Variants]);
            Hide();
        }

        UnityEngine.UI.RawImage Image(string name, Texture2D tex)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var img = go.AddComponent<UnityEngine.UI.RawImage>();
            // The ink must not swallow clicks meant for the UI underneath.
            img.raycastTarget = false;
            img.texture = tex;
            // Everything starts fully transparent, and LateUpdate sets the real alpha.
            img.color = tex == null ? new Color(0.015f, 0.015f, 0.030f, 0f) : new Color(1f, 1f, 1f, 0f);
            return img;
        }

        void Begin(float seconds)
        {
            float now = Time.time;
            // A new splash can lengthen the cover but never shorten it, while _from restarts so
            // the splash-in replays.
            _until = Mathf.Max(_until, now + seconds);
            _from = now;
            // Floors keep placement sane if the screen reports zero size.
            float w = Mathf.Max(Screen.width, 320), h = Mathf.Max(Screen.height, 240);
            for (int i = 0; i < Blots; i++)
            {
                var blot = _blots[i];
                blot.texture = Textures[UnityEngine.Random.Range(0, Variants)];
                // The first 15 go into a jittered 5 by 3 grid so the screen is never left empty by an
                // unlucky run of spawns on one side; the rest fall anywhere
                UnityEngine.Vector2 p = i < 15 ? new Vector2((i % 5 + UnityEngine.Random.Range(0.10f, 0.9f)) / 5f,
                                                  (i / 5 + UnityEngine.Random.Range(0.10f, 0.9f)) / 3f)
                                    : new Vector2(UnityEngine.Random.value, UnityEngine.Random.value);
                _at[i] = new Vector2((p.x - 0.5f) * w, (p.y - 0.5f) * h);
                // A blot is 70 to 120 per cent of the screen's height across, which is what makes the
                // veil look like one fall of ink
                _scale[i] = h * UnityEngine.Random.Range(0.70f, 1.2f);
                // 0.4 to 1.4 per cent of the height per second, 4 to 15 pixels per second at 1080.
                _drip[i] = h * UnityEngine.Random.Range(0.004f, 0.014f);
                _delay[i] = UnityEngine.Random.Range(0f, 0.18f);
                var rt = blot.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.localRotation = Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(-25f, 25f));
                blot.gameObject.SetActive(true);
            }
            _veil.gameObject.SetActive(true);
            enabled = true;
            Plugin.Log.LogInfo($"[FinalAscent] Squid ink: screen covered for {_until - now:0.0} s.");
        }

        void Hide()
        {
            if (_veil != null) _veil.gameObject.SetActive(false);
            if (_blots != null) foreach (var b in _blots) b.gameObject.SetActive(false);
            enabled = false;
        }

        void LateUpdate()
        {
            float now = Time.time;
            // A dead local player ends the ink shortly
            var me = Character.localCharacter;
            // A spectator's ink belongs to the character they are watching; once that character is
            // gone or no longer the one watched, the ink ends shortly
            if (_watched != 0)
            {
                var seen = FinalAscentFlood.Spectated;
                // Min keeps the deadline from moving later on each frame the condition holds.
                if (seen == null || seen.photonView == null || seen.photonView.ViewID != _watched)
                    _until = Mathf.Min(_until, now + 0.5f);
            }
            else if (me == null || me.data == null || me.data.dead)
                _until = Mathf.Min(_until, now + 0.5f);
            // Hide disables this component, so LateUpdate stops until the next Begin.
            if (now >= _until) { Hide(); return; }

            // The fade takes 30 per cent of the whole cover, treated as at least 1 s and capped at
            // FadeMost: 10 s gives a 3 s fade, 20 s gives 4 s, 2 s gives 0.6 s.
            float remaining = Mathf.Min(FadeMost, SplashIn * Mathf.Max(_until - _from, 1f));
            // Fade out over the last stretch of the cover, at most FadeMost seconds
            float calm = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_until - now) / remaining));
            float elapsed = now - _from;
            _veil.color = new Color(0.015f, 0.015f, 0.030f, VeilMost * calm * Mathf.Clamp01(elapsed / SplashIn));
            for (int i = 0; i < Blots; i++)
            {
                // Blots fall in across SplashIn then hold, trickling a fraction lower every second so
                // the screen looks wet rather than a frozen stamp
                float t = Mathf.Clamp01((elapsed - _delay[i]) / SplashIn);
                // This is an ease-out, and the blot grows from 60 to 100 per cent of its size.
                float bounce = 1f - (1f - t) * (1f - t);
                float s = _scale[i] * Mathf.Lerp(0.6f, 1f, bounce);
                var rt = _blots[i].rectTransform;
                rt.sizeDelta = new Vector2(s, s);
                // Dripping counts from _from, so a delayed blot has already slid slightly when it
                // appears.
                rt.anchoredPosition = _at[i] - new Vector2(0f, _drip[i] * elapsed);
                _blots[i].color = new Color(1f, 1f, 1f, BlotMost * t * calm);
            }
        }
    }
}
