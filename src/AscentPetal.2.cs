using TMPro;
using UnityEngine;
using UnityEngine.TextCore;

namespace TrueFinalAscent
{
    /// <summary>
    /// Falling cherry blossom on a credits line, written into the text's own mesh as quads over the
    /// font's period glyph: three staggered slots, each dropping a petal from one of the line's spots.
    /// </summary>
    internal static class AscentPetal
    {
        private static readonly Color Tint = new Color(1.0f, 0.88f, 0.92f, 1f);
        private const int Slots = 3;
        private const float Long = 0.2f;   // of the line height
        private const float Wide = 0.12f;  // and its width, under the same scale
        private const float FallSeconds = 3.6f;

        /// One glyph of the font: where it sits on its atlas (with the atlas padding), and its sharpness
        /// relative to the reference scale.
        private struct Glyph { internal GlyphRect Rect; internal float Pad; internal int AtlasWidth; internal int AtlasHeight; internal float Sharp; }

        /// <summary>
        /// Adds the falling cherry blossom to a built (and still alive) banner. False when the banner could
        /// not be measured - it then simply has no petals.
        /// </summary>
        internal static bool Drop(TMP_Text text, TMP_TextInfo info, Vector2 paleUv)
        {
            if (text == null || info == null || info.characterCount == 0 || info.meshInfo == null
                || info.meshInfo.Length == 0 || text.font == null)
            {
                return false;
            }

            var font = text.font;
            if (!font.characterLookupTable.TryGetValue('.', out TMP_Character dot) || dot.glyph == null)
            {
                return false;
            }

            int refIdx = AscentStarDust.ReferenceAny(info);
            if (refIdx < 0)
            {
                return false;
            }

            var layout = AscentStarDust.LayoutOf(text, info, font);
            float line = layout.Line;
            if (layout.Spots.Count == 0 || line <= 0f)
            {
                return false;
            }

            int start = info.meshInfo[0].vertexCount;
            // Three quads are kept after the text's vertices, one per slot, and the mesh grows
            // when there is no room.
            if (info.meshInfo[0].vertices.Length / 4 < start / 4 + Slots)
            {
                info.meshInfo[0].ResizeMeshInfo(start / 4 + Slots);
            }

            // Read after the resize, because TMP_MeshInfo is a struct and an earlier copy would
            // keep the old arrays.
            var mesh = info.meshInfo[0];
            if (!AscentStarDust.Scale(info, refIdx, font, out float scale, out float sharp, out Vector2 refUv))
            {
                return false;
            }

            var shape = new Glyph
            {
                Rect = dot.glyph.glyphRect, Pad = font.atlasPadding,
                AtlasWidth = font.atlasWidth, AtlasHeight = font.atlasHeight,
                Sharp = sharp / scale,
            };
            uint lineKey = (uint)layout.Key;

            float now = Time.unscaledTime;
            for (int i = 0; i < Slots; i++)
            {
                Petal(mesh, start + i * 4, layout, lineKey, i, now, line, shape, paleUv);
            }
            return true;
        }

        private static void Petal(TMP_MeshInfo mesh, int v, AscentStarDust.Layout layout, uint key, int slot,
            float now, float line, Glyph shape, Vector2 paleUv)
        {
            // Continuous slots, 4.5-6.5 s long and out of phase.
            float span = 4.5f + 2f * AscentStarDust.Frac((key & 1023U) * 0.0073f + slot * 0.37f);
            float q = now / span + slot * 0.29f;
            int cycle = Mathf.FloorToInt(q);
            // Multiplied as a long, then truncated to uint, so slot 0 keeps the key as it is.
            uint h = key ^ (uint)(slot * 2654435761L);
            uint h2 = AscentStarDust.Mix(h, (uint)cycle, 17U);
            // The off time stays, so the slots' phases do not lock up into one rhythm
            float offTime = (h2 % 1000U) / 1000f * (span - FallSeconds);
            float f = ((q - cycle) * span - offTime) / FallSeconds;
            // Outside the fall the quad collapses onto a spot and turns transparent, so the slot
            // keeps its vertices written every frame.
            if (f < 0f || f >= 1f)
            {
                var start = layout.Spots[0];
                var none = new Color32(0, 0, 0, 0);
                for (int c = 0; c < 4; c++)
                {
                    mesh.vertices[v + c] = start;
                    mesh.colors32[v + c] = none;
                }
                return;
            }

            var origin = layout.Spots[(int)(AscentStarDust.Mix(h, (uint)cycle, 29U) % (uint)layout.Spots.Count)];
            // Down at an angle, accelerating, with a sideways sway that grows in over the first third.
            float angle = ((h2 >> 10) % 1000U) / 1000f * 1.9f - 0.95f;
            var along = new Vector2(Mathf.Sin(angle), -Mathf.Cos(angle));
            var across = new Vector2(-along.y, along.x);
            // The fall covers 1.4 to 2 line heights; 0.6f + 0.4f² reaches 1 at f = 1 and speeds up
            // over the way.
            float reach = line * (1.4f + 0.6f * (((h2 >> 20) % 1000U) / 1000f))
                          * (0.6f * f + 0.4f * f * f);
            // A phase from 0 to 6.27, close to a full turn.
            float phase = (h2 >> 4) % 628U / 100f;
            float side = Mathf.Sin(f * 6.9f + phase) * Wide * line * Mathf.Min(1f, f * 3f);
            var center = origin + new Vector3(along.x, along.y, 0f) * reach
                               + new Vector3(across.x, across.y, 0f) * side;

            // Growing in at the start; fading in until 6 % of the fall and gone again by 100 %.
            float scale = Mathf.Lerp(0.6f, 1f, Mathf.SmoothStep(0f, 1f, f / 0.12f));
            // Full from 6% until 65% of the fall, then easing out to zero at 100%.
            float alpha = Mathf.SmoothStep(0f, 1f, f / 0.06f) * (1f - Mathf.SmoothStep(0f, 1f, (f - 0.65f) / 0.35f));

            // The petal twists a little in flight.
            float twist = angle + phase + f * 3.1416f * ((h2 >> 30 & 1U) == 0 ? 1f : -1f);
            float twistCos = Mathf.Cos(twist), twistSin = Mathf.Sin(twist);

            var rect = shape.Rect;
            // The petal is the period glyph stretched to 20% of the line long and 12% wide, so its
            // shape comes from the glyph's own outline.
            float length = line * Long * scale / Mathf.Max(1f, rect.width);
            float wide = line * Wide * scale / Mathf.Max(1f, rect.height);
            float hw = (rect.width + 2f * shape.Pad) * length * 0.5f;
            float hh = (rect.height + 2f * shape.Pad) * wide * 0.5f;
            // Sharpness follows the mean of the two stretch factors, since the quad is scaled
            // unevenly.
            float pixel = shape.Sharp * (length + wide) * 0.5f;
            // The UVs cover the whole glyph with padding, unlike the bolt's single row, so the
            // full dot shape shows.
            float x0 = (rect.x - shape.Pad) / shape.AtlasWidth, y0 = (rect.y - shape.Pad) / shape.AtlasHeight;
            float x1 = (rect.x + rect.width + shape.Pad) / shape.AtlasWidth;
            float y1 = (rect.y + rect.height + shape.Pad) / shape.AtlasHeight;

            mesh.vertices[v]     = center + Turn(-hw, -hh, twistCos, twistSin);
            mesh.vertices[v + 1] = center + Turn(-hw,  hh, twistCos, twistSin);
            mesh.vertices[v + 2] = center + Turn( hw,  hh, twistCos, twistSin);
            mesh.vertices[v + 3] = center + Turn( hw, -hh, twistCos, twistSin);
            mesh.uvs0[v]     = new Vector4(x0, y0, 0f, pixel);
            mesh.uvs0[v + 1] = new Vector4(x0, y1, 0f, pixel);
            mesh.uvs0[v + 2] = new Vector4(x1, y1, 0f, pixel);
            mesh.uvs0[v + 3] = new Vector4(x1, y0, 0f, pixel);
            var color = (Color32)new Color(Tint.r, Tint.g, Tint.b, alpha);
            for (int c = 0; c < 4; c++)
            {
                mesh.uvs2[v + c] = paleUv;
                mesh.colors32[v + c] = color;
            }
        }

        private static Vector3 Turn(float x, float y, float cos, float sin)
        {
            return new Vector3(x * cos - y * sin, x * sin + y * cos, 0f);
        }
    }
}
