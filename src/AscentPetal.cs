/*
 * Draws falling petals into the first mesh of a TMP text, as extra quads written just past the
 * text's current vertex count. Drop checks its inputs and borrows the period glyph, a layout of
 * anchor spots and the reference character's scale from AscentStarDust. It grows mesh 0 if needed,
 * then has Petal fill each slot. Each petal's path comes only from the layout key, its slot number
 * and the unscaled clock, so nothing is stored between frames.
 */
using UnityEngine;
using UnityEngine.TextCore;
using TMPro;

namespace TrueFinalAscent
{
    /// <summary>
    /// Petals that fall beside the title. They rotate, drift and fade in and out, and
    /// they are drawn as quads in the TMP_Text's own vertex stream. Each petal is the
    /// font's period glyph, stretched and tinted.
    /// </summary>
    internal static class AscentPetal
    {
        /// <summary>
        /// Petal quads per frame; each slot owns four vertices after mesh 0's vertexCount.
        /// </summary>
        private const int Slots = 3;

        /// <summary>A pale blossom pink.</summary>
        private static readonly Color Tint = new Color(1f, 0.88f, 0.92f, 1f);

        /// <summary>
        /// Atlas data of the period glyph plus the ratio gradient/dilate, gathered once per Drop
        /// and reused by every petal.
        /// </summary>
        private struct Glyph
        {
            internal GlyphRect Rect;
            internal float Pad;
            internal int AtlasWidth;
            internal int AtlasHeight;
            internal float Sharp;
        }

        /// <summary>
        /// Petal length and width as fractions of line height; Wide also sets the sway amplitude
        /// and the span of phase over which a petal swells.
        /// </summary>
        private const float Long = 0.2f;
        private const float Wide = 0.12f;
        /// <summary>
        /// Length of one fall in seconds; it must stay below the shortest period of 4.5 s, or start
        /// in Petal turns negative.
        /// </summary>
        private const float FallSeconds = 3.6f;

        /// <summary>
        /// Draws the petals and returns whether anything was drawn. Every petal vertex
        /// gets <paramref name="paleUv"/> as its uv2.
        /// </summary>
        internal static bool Drop(TMP_Text text, TMP_TextInfo info, Vector2 paleUv)
        {
            if (text == null || info == null || info.characterCount == 0
                || info.meshInfo == null || info.meshInfo.Length == 0 || text.font == null)
            {
                return false;
            }

            TMP_FontAsset font = text.font;
            TMP_Character dash;
            if (!font.characterLookupTable.TryGetValue(46, out dash) || dash.glyph == null)
            {
                return false; // no period glyph
            }

            int reference = AscentStarDust.ReferenceAny(info);
            if (reference < 0)
            {
                return false;
            }

            AscentStarDust.Layout layout = AscentStarDust.LayoutOf(text, info, font);
            float line = layout.Line;

            if (layout.Spots.Count == 0 || line <= 0f)
            {
                return false;
            }

            int offset = info.meshInfo[0].vertexCount;
            // Example: a vertexCount of 40 is 10 quads, so the arrays need room for at least 13.
            if (info.meshInfo[0].vertices.Length / 4 < offset / 4 + Slots)
            {
                info.meshInfo[0].ResizeMeshInfo(offset / 4 + Slots);
            }

            TMP_MeshInfo mesh = info.meshInfo[0];
            float dilate, gradient;
            Vector2 pale;
            if (!AscentStarDust.Scale(info, reference, font, out dilate, out gradient, out pale))
            {
                return false;
            }

            var shape = new Glyph
            {
                Rect = dash.glyph.glyphRect,
                Pad = font.atlasPadding,
                AtlasWidth = font.atlasWidth,
                AtlasHeight = font.atlasHeight,
                Sharp = gradient / dilate
            };

            uint key = (uint)layout.Key;
            float now = Time.unscaledTime;
            for (int slot = 0; slot < Slots; slot++)
            {
                Petal(mesh, offset + slot * 4, layout, key, slot, now, line, shape, paleUv);
            }

            return true;
        }

        /// <summary>
        /// Lays out one petal in its slot. Outside its fall the petal collapses to a
        /// single transparent point.
        /// </summary>
        private static void Petal(TMP_MeshInfo mesh, int v, AscentStarDust.Layout layout,
            uint key, int slot, float now, float line, Glyph shape, Vector2 paleUv)
        {
            // Each slot's period is 4.5 to 6.5 s, set by key and slot, so the slots fall out of
            // step.
            float period = 4.5f + 2f * AscentStarDust.Frac((key & 1023u) * 0.0073f + slot * 0.37f);
            // t counts periods, not seconds, so second below is the index of the current period.
            float t = now / period + slot * 0.29f;
            int second = Mathf.FloorToInt(t);
            // unchecked lets the product wrap, giving each slot its own seed.
            uint seed = key ^ (uint)unchecked(slot * (int)2654435761L);
            uint instance = AscentStarDust.Mix(seed, (uint)second, 17u);
            // Start lies in the part of the period that leaves room for a whole fall: with a
            // period of 5 it is in [0, 1.4) s.
            float start = (instance % 1000u) / 1000f * (period - FallSeconds);
            // Example: period 5, fraction of t 0.5 gives 2.5 s; with start 1 the phase is 1.5 /
            // 3.6, about 0.42.
            float phase = ((t - second) * period - start) / FallSeconds;
            if (phase < 0f || phase >= 1f)
            {
                // The quad collapses onto the first spot with zero alpha, so the slot stays filled
                // but shows nothing.
                Vector3 spot = layout.Spots[0];
                var gone = new Color32(0, 0, 0, 0);
                for (int i = 0; i < 4; i++)
                {
                    mesh.vertices[v + i] = spot;
                    mesh.colors32[v + i] = gone;
                }
                return;
            }

            // A new anchor is picked for every period.
            Vector3 anchor = layout.Spots[(int)(AscentStarDust.Mix(seed, (uint)second, 29u) % (uint)layout.Spots.Count)];
            // Heading tilts up to about ±0.95 rad from straight down.
            float heading = (((instance >> 10) % 1000u) / 1000f - 0.5f) * 1.9f; // wobbling down
            var direction = new Vector2(Mathf.Sin(heading), -Mathf.Cos(heading));
            var across = new Vector2(-direction.y, direction.x);
            // Falls 1.4 to 2 line heights; 0.6p + 0.4p² starts slow and reaches exactly 1 at p =
            // 1.
            float fall = line * (1.4f + 0.6f * ((instance >> 20) % 1000u / 1000f)) * (0.6f * phase + 0.4f * phase * phase);
            float drift = (((instance >> 4) % 628u) / 100f); // sway phase, 0..2pi
            // The sway grows in over the first third of the fall.
            float lateral = Mathf.Sin(phase * 6.9f + drift) * Wide * line * Mathf.Min(1f, phase * 3f);
            Vector2 path = direction * fall + across * lateral;
            Vector3 centre = anchor + new Vector3(path.x, path.y, 0f);

            // Grows from 0.6 to full size over phase 0 to 0.12.
            float swell = Mathf.Lerp(0.6f, 1f, Mathf.SmoothStep(0f, 1f, phase / Wide));
            // Fades in over the first 6% of the fall and out over the last 35%.
            float fade = Mathf.SmoothStep(0f, 1f, phase / 0.06f) * (1f - Mathf.SmoothStep(0f, 1f, (phase - 0.65f) / 0.35f));
            // Spins half a turn over the fall, clockwise or not by bit 30 of instance.
            float angle = heading + drift + phase * 3.1416f * (((instance >> 30) & 1u) == 0u ? 1f : -1f);
            float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);

            GlyphRect r = shape.Rect;
            // Scales that stretch the glyph box to Long by Wide line heights.
            float sizeX = line * Long * swell / Mathf.Max(1f, r.width);
            float sizeY = line * Wide * swell / Mathf.Max(1f, r.height);
            float halfWidth = (r.width + 2f * shape.Pad) * sizeX * 0.5f;
            float halfHeight = (r.height + 2f * shape.Pad) * sizeY * 0.5f;
            // The sharpness follows the mean of both scales, since the stretch is uneven.
            float gradV = shape.Sharp * (sizeX + sizeY) * 0.5f;

            // UVs include the padding, matching the padded quad size.
            float u0 = (r.x - shape.Pad) / shape.AtlasWidth, v0 = (r.y - shape.Pad) / shape.AtlasHeight;
            float u1 = (r.x + r.width + shape.Pad) / shape.AtlasWidth, v1 = (r.y + r.height + shape.Pad) / shape.AtlasHeight;
            // the quad, turned by `angle`
            mesh.vertices[v + 0] = centre + Turn(-halfWidth, -halfHeight, cos, sin);
            mesh.vertices[v + 1] = centre + Turn(-halfWidth, halfHeight, cos, sin);
            mesh.vertices[v + 2] = centre + Turn(halfWidth, halfHeight, cos, sin);
            mesh.vertices[v + 3] = centre + Turn(halfWidth, -halfHeight, cos, sin);
            mesh.uvs0[v + 0] = new Vector4(u0, v0, 0f, gradV);
            mesh.uvs0[v + 1] = new Vector4(u0, v1, 0f, gradV);
            mesh.uvs0[v + 2] = new Vector4(u1, v1, 0f, gradV);
            mesh.uvs0[v + 3] = new Vector4(u1, v0, 0f, gradV);
            Color32 petal = (Color32)new Color(Tint.r, Tint.g, Tint.b, fade);
            for (int i = 0; i < 4; i++)
            {
                mesh.uvs2[v + i] = paleUv;
                mesh.colors32[v + i] = petal;
            }
        }

        /// <summary>
        /// Rotates (x, y) by the angle whose cosine and sine are given.
        /// </summary>
        private static Vector3 Turn(float x, float y, float cos, float sin)
        {
            return new Vector3(x * cos - y * sin, x * sin + y * cos, 0f);
        }
    }
}
