using UnityEngine;
using UnityEngine.TextCore;
using TMPro;

namespace TrueFinalAscent
{
    /// <summary>
    /// A jagged lightning bolt drawn into the title's own vertex stream. It is a
    /// vertical zigzag built from the font's period glyph, in two layers: a bright
    /// white core and a wider, pale blue halo. It flashes now and then, at moments
    /// derived from the text and the clock.
    /// </summary>
    internal static class AscentBolt
    {
        /// <summary>Zigzag segments per layer. The core and the halo each take this many quads.</summary>
        private const int Segments = 5;
        private const int Quads = Segments * 2;

        /// <summary>Width of the core bolt, as a fraction of the line's height.</summary>
        private const float Core = 0.05f;

        /// <summary>Width of the halo, as a fraction of the line's height.</summary>
        private const float Halo = 0.15f;

        /// <summary>Age in seconds at which the optional second beat peaks.</summary>
        private const float Swing = 0.2f;

        /// <summary>How far the bolt reaches above the line, in line heights. It is also the brightness below which no bolt is drawn.</summary>
        private const float Shown = 0.08f;

        private static bool _told;

        /// <summary>Out of 256: how likely a strike is in any one second.</summary>
        private const uint Chance = 40u;

        /// <summary>Seconds the bolt stays at full brightness before it starts to fade.</summary>
        private const float Hold = 0.3f;

        /// <summary>Seconds a strike lives.</summary>
        private const float Last = 0.95f;

        /// <summary>A hash of the given characters, so that each text gets its own strikes.</summary>
        internal static uint KeyOf(TMP_TextInfo info, int first, int count)
        {
            uint hash = 2166136261u; // FNV-1a
            int end = Mathf.Min(first + count, info.characterCount);
            for (int i = Mathf.Max(0, first); i < end; i++)
            {
                hash ^= info.characterInfo[i].character;
                hash *= 16777619u;
            }
            return hash;
        }

        /// <summary>
        /// How bright the flash is right now, from 0 to 1. <paramref name="bolt"/> receives
        /// the brightness of the bolt itself.
        ///
        /// A strike lives for <see cref="Last"/> seconds from its own second boundary.
        /// The previous second is checked too, so that a strike which began just inside it
        /// can still be in flight. The result comes from the clock alone; nothing is stored
        /// between frames.
        /// </summary>
        internal static float Flash(uint key, float now, out uint strike, out float bolt)
        {
            strike = 0u;
            bolt = 0f;
            // The last three digits of the key shift each text's clock by up to a second. With a
            // key ending in 250, second boundaries fall at now + 0.25.
            float t = now + (float)(key % 1000u) / 1000f;
            int second = Mathf.FloorToInt(t);
            for (int back = 0; back <= 1; back++)
            {
                uint index = (uint)(second - back);
                uint seed = Mix(key, index, 77u);
                // A second carries a strike when the low byte of its seed is below 40, which is
                // about 16% of seconds.
                if ((seed & 0xFFu) >= Chance)
                {
                    continue; // no strike in this second
                }
                // The start is delayed by up to 0.85 s into its second. With Last at 0.95 s, a
                // strike can run until 1.8 s past its boundary, which is why the previous second
                // is checked as well.
                float age = (t - (second - back)) - 0.85f * ((float)(Mix(key, index, 91u) % 1000u) / 1000f);
                if (age < 0f || age > Last)
                {
                    continue; // not started yet, or already over
                }
                strike = seed;
                // held bright, then a squared fade to the end of its life
                float u = Mathf.Clamp01((age - Hold) / (Last - Hold));
                // The bolt holds at 1 for 0.3 s and then falls as (1 - u)². At an age of 0.625 s,
                // u is 0.5 and the bolt is 0.25. It drops below Shown at about 0.77 s.
                bolt = (1f - u) * (1f - u);
                float flash = Mathf.Exp(-age * 9f);
                // optional second beat: a short pulse at Swing seconds, a bit dimmer
                float beat = 0f;
                if ((seed & 0x100u) != 0u)
                {
                    float pulse = (age - Swing) / 0.045f;
                    beat = 0.75f * Mathf.Exp(-pulse * pulse);
                }
                // The current second is checked first, so a strike in it wins over one still
                // running from the previous second.
                return Mathf.Clamp01(Mathf.Max(flash, beat));
            }
            return 0f;
        }

        /// <summary>
        /// Draws the bolt and returns whether anything was drawn. False means the caller
        /// must fall back to the plain colour cascade.
        /// </summary>
        internal static bool Strike(TMP_Text text, TMP_TextInfo info)
        {
            if (text == null || info == null || info.characterCount == 0
                || info.meshInfo == null || info.meshInfo.Length == 0 || text.font == null)
            {
                return false;
            }

            TMP_FontAsset font = text.font;
            TMP_Character dash;
            // Character code 46 is the period.
            if (!font.characterLookupTable.TryGetValue(46, out dash) || dash.glyph == null)
            {
                // Without a period glyph there is nothing to draw with.
                Tell("font '" + font.name + "' has no period glyph");
                return false;
            }

            int reference = AscentStarDust.ReferenceAny(info);
            if (reference < 0)
            {
                Tell("no visible character");
                return false;
            }
            // If no plain character sits on the base material, every visible character counts for
            // the bounds. Otherwise only base-material characters do.
            bool onBase = Reference(info) < 0;

            TMP_MeshInfo mesh0 = info.meshInfo[0];
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            float z = 0f;
            for (int i = 0; i < info.characterCount; i++)
            {
                TMP_CharacterInfo c = info.characterInfo[i];
                if (!c.isVisible || !(c.materialReferenceIndex == 0 || onBase))
                {
                    continue;
                }
                Vector3[] v = info.meshInfo[c.materialReferenceIndex].vertices;
                int vi = c.vertexIndex;
                // TMP quads run bottom-left, top-left, top-right, bottom-right. So x comes from
                // corners 0 and 2, and y from both bottoms and both tops.
                minX = Mathf.Min(minX, v[vi].x);
                maxX = Mathf.Max(maxX, v[vi + 2].x);
                minY = Mathf.Min(minY, Mathf.Min(v[vi].y, v[vi + 3].y));
                maxY = Mathf.Max(maxY, Mathf.Max(v[vi + 1].y, v[vi + 2].y));
                // The depth of the last counted character is used for the whole bolt.
                z = v[vi].z;
            }

            float lineHeight = maxY - minY;
            if (lineHeight <= 0f || maxX <= minX)
            {
                return false;
            }

            int baseVertex = mesh0.vertexCount;
            // Both layers go after the quads already in mesh 0, one slot per segment and layer.
            int slots = baseVertex / 4 + Quads;
            if (mesh0.vertices.Length / 4 < slots)
            {
                info.meshInfo[0].ResizeMeshInfo(slots);
                // TMP_MeshInfo is a struct, so the copy has to be taken again after the resize to
                // see the new arrays.
                mesh0 = info.meshInfo[0];
            }

            float dilate, gradient;
            Vector2 pale;
            if (!AscentStarDust.Scale(info, reference, font, out dilate, out gradient, out pale))
            {
                Tell("scale of the reference character is 0");
                return false;
            }

            GlyphRect r = dash.glyph.glyphRect;
            float padding = font.atlasPadding;
            float u0 = (r.x - padding) / font.atlasWidth;
            float u1 = (r.x + r.width + padding) / font.atlasWidth;
            float v2 = (r.y + r.height * 0.5f) / font.atlasHeight; // dead centre of a solid block

            // ---- the strike: when, where, and what shape --------------------
            uint key = KeyOf(info, 0, info.characterCount);
            uint strike;
            float bolt;
            Flash(key, UnityEngine.Time.unscaledTime, out strike, out bolt);
            bool burnt = bolt > Shown;

            if (burnt)
            {
                // The strike point is kept between 15% and 85% of the text's width, chosen from
                // bits 8 and up of the strike seed.
                float start = Mathf.Lerp(minX, maxX, Halo + (1f - 2f * Halo) * (float)((strike >> 8) % 1000u) / 1000f);
                // Bit 18 of the seed mirrors the zigzag left to right.
                float side = (strike >> 18 & 1u) == 0u ? 1f : -1f;
                float top = maxY + lineHeight * Shown;
                float bottom = minY - lineHeight * 0.04f;
                float centre = 0f, totalHeight = 0f, spread = 0f;
                Points[0] = new Vector3(0f, 0f, z);
                for (int i = 1; i <= Segments; i++)
                {
                    float lenA = (float)(Mix(strike, (uint)i, 31u) % 1000u) / 1000f;
                    float lenB = (float)(Mix(strike, (uint)i, 47u) % 1000u) / 1000f;
                    // Step heights of 0.6 to 1.4 are only relative. They are scaled to the span
                    // from top to bottom further down.
                    totalHeight += 0.6f + 0.8f * lenA;
                    // the steps swing hard to alternate sides: a bolt is jagged, not a smooth curl
                    centre += (i % 2 == 1 ? 1f : -0.6f) * (0.06f + 0.12f * lenB) * lineHeight * side;
                    Points[i] = new Vector3(centre, totalHeight, z);
                    spread += centre;
                }
                // spread sums the x of all six points, and the tip's x is 0. So the shift puts
                // their mean at start.
                float shift = start - spread / 6f;
                for (int i = 0; i <= Segments; i++)
                {
                    // Point 0 lands at top, above the line, and the last point at bottom, just
                    // below it.
                    Points[i] = new Vector3(Points[i].x + shift, Mathf.Lerp(top, bottom, Points[i].y / totalHeight), z);
                }
            }

            // The halo is written first, so the core's quads follow it in the stream.
            for (int layer = 0; layer < 2; layer++)
            {
                bool halo = layer == 0;
                float fraction = (halo ? Halo : Core) * lineHeight / Mathf.Max(1f, r.width);
                float quadWidth = (r.width + 2f * padding) * fraction * 0.5f;
                float gradV = gradient * fraction / dilate;
                Color ink = halo ? HaloInk : CoreInk;
                // the bolt's own alpha: it follows the flash and dies with it
                Color32 tint = (Color32)new Color(ink.r, ink.g, ink.b, burnt ? ink.a * bolt : 0f);
                for (int s = 0; s < Segments; s++)
                {
                    int v = baseVertex + (layer * 5 + s) * 4;
                    // Without a bolt the quads are still written, collapsed to one point with zero
                    // alpha, so every slot holds invisible geometry.
                    Vector3 a = burnt ? Points[s] : Vector3.zero;
                    Vector3 b = burnt ? Points[s + 1] : Vector3.zero;
                    Vector3 along = b - a;
                    // A zero-length segment, as on frames without a bolt, takes a fixed direction.
                    Vector3 dir = along.sqrMagnitude > 1e-8f ? along.normalized : Vector3.down;
                    Vector3 perp = new Vector3(-dir.y, dir.x, 0f) * (burnt ? quadWidth : 0f);
                    // Each segment reaches 0.4 of its half-width past both ends, so neighbouring
                    // segments overlap at the joints.
                    Vector3 back = dir * (burnt ? quadWidth * 0.4f : 0f);
                    mesh0.vertices[v] = a - perp - back;
                    mesh0.vertices[v + 1] = a + perp - back;
                    mesh0.vertices[v + 2] = b + perp + back;
                    mesh0.vertices[v + 3] = b - perp + back;
                    mesh0.uvs0[v] = new Vector4(u0, v2, 0f, gradV);
                    mesh0.uvs0[v + 1] = new Vector4(u1, v2, 0f, gradV);
                    mesh0.uvs0[v + 2] = new Vector4(u1, v2, 0f, gradV);
                    mesh0.uvs0[v + 3] = new Vector4(u0, v2, 0f, gradV);
                    for (int k = 0; k < 4; k++)
                    {
                        mesh0.uvs2[v + k] = pale;
                        mesh0.colors32[v + k] = tint;
                    }
                }
            }

            // _told is shared with Tell, so only the first success or failure is ever logged.
            if (!_told)
            {
                _told = true;
                Plugin.Detail(string.Format("[FinalAscent] Thunderstorm bolt: {0} quads, font '{1}', line {2:0.##}.", Quads, font.name, lineHeight));
            }
            return true;
        }

        /// <summary>The first visible plain character on the base material, or -1 if there is none.</summary>
        private static int Reference(TMP_TextInfo info)
        {
            for (int i = 0; i < info.characterCount; i++)
            {
                TMP_CharacterInfo c = info.characterInfo[i];
                if (c.isVisible && c.materialReferenceIndex == 0 && c.elementType == TMP_TextElementType.Character)
                {
                    return i;
                }
            }
            return -1;
        }

        private static uint Mix(uint a, uint b, uint c)
        {
            // a separate multiplier per argument, then a lowbias32-style finaliser
            uint h = a * 2654435761u ^ b * 2246822519u ^ c * 3266489917u;
            h = (h ^ (h >> 15)) * 739982445u;
            return h ^ (h >> 12);
        }

        private static void Tell(string why)
        {
            if (!_told)
            {
                _told = true;
                Plugin.Detail("[FinalAscent] Thunderstorm bolt: none - " + why + ".");
            }
        }

        // a white core and a pale blue halo around it
        private static readonly Color CoreInk = new Color(1f, 1f, 1f, 1f);
        private static readonly Color HaloInk = new Color(0.66f, 0.8f, 1f, 0.35f);

        /// <summary>The bolt's centre line: the tip, then one point per segment.</summary>
        private static readonly Vector3[] Points = new Vector3[Segments + 1];
    }
}
