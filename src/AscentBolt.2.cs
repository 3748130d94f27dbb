using TMPro;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// A single forked bolt over a title, written into the title's own text mesh: two strokes, a halo and a
    /// core, of five segments each, drawn as quads over the font's period glyph and lit for a moment now
    /// and then.
    /// </summary>
    internal static class AscentBolt
    {
        private const int Segments = 5;
        private const int Quads = 10;
        private const float Core = 0.05f;
        private const float Halo = 0.15f;
        private const float Swing = 0.2f;
        private const float Shown = 0.08f;
        private static bool _told;
        private const uint Chance = 40u;
        private const float Hold = 0.3f;
        private const float Last = 0.95f;

        /// <summary>
        /// A hash of the banner's characters, so that each text picks its own moments and glyphs.
        /// </summary>
        internal static uint KeyOf(TMP_TextInfo info, int first, int count)
        {
            // FNV-1a over the characters, starting from its offset basis and multiplying by its
            // prime each step; an empty or out-of-range window returns the basis unchanged.
            uint key = 2166136261U;
            // Clamped to the characters TextMeshPro counted, so a count running past the end only
            // hashes what is there.
            int end = Mathf.Min(first + count, info.characterCount);
            for (int a = Mathf.Max(0, first); a < end; a++)
            {
                key ^= info.characterInfo[a].character;
                key *= 16777619U;
            }
            return key;
        }

        /// <summary>
        /// What the mark does right now, 0..1. <paramref name="strike"/> is the hash of the strike in
        /// flight and <paramref name="bolt"/> how much of the fork is still held.
        /// </summary>
        internal static float Flash(uint key, float now, out uint strike, out float bolt)
        {
            strike = 0U;
            bolt = 0f;
            // The key shifts every text's clock by up to a second, so two banners shown together
            // do not flash on the same beat.
            float t = now + (key % 1000U) / 1000f;
            int frame = Mathf.FloorToInt(t);
            // The current second and the one before it may each carry a strike.
            for (int back = 0; back < 2; back++)
            {
                uint f = (uint)(frame - back);
                uint h = Mix(key, f, 77U);
                // Only the low byte decides: 40 of 256 values, about one second in six, carries a
                // strike.
                if ((h & 0xFFU) >= Chance) continue;

                // Each strike starts somewhere in the first 0.85 s of its second, so a strike
                // started late in the previous second can still be running now.
                float age = t - (frame - back) - 0.85f * ((Mix(key, f, 91U) % 1000U) / 1000f);
                // Ages past Last (0.95 s) are over; together with the 0.85 s start spread this
                // keeps a strike inside two seconds, which is why two are checked.
                if (age < 0f || age > Last) continue;

                strike = h;
                // Full until Hold and fully gone at Last.
                float fade = Mathf.Clamp01((age - Hold) / (Last - Hold));
                // Squared so the tail eases out; at age 0.625, halfway from Hold to Last, fade is
                // 0.5 and bolt is 0.25.
                bolt = (1f - fade) * (1f - fade);

                // An exponential flash, full on at the start and gone again in a fraction of a second.
                float flash = Mathf.Exp(-age * 9f);

                // And optionally the fork - a single pulse peaking at 0.75.
                float fork = 0f;
                // Bit 8 of the same hash gives half the strikes a second pulse.
                if ((h & 0x100U) != 0U)
                {
                    // Centred at Swing (0.2 s) with a width of 0.045 s, so the fork is near zero
                    // 0.1 s either side.
                    float lead = (age - Swing) / 0.045f;
                    fork = 0.75f * Mathf.Exp(-lead * lead);
                }

                return Mathf.Clamp01(Mathf.Max(flash, fork));
            }
            return 0f;
        }

        /// <summary>
        /// Runs the mark over a banner and reports whether it could.
        /// </summary>
        internal static bool Strike(TMP_Text text, TMP_TextInfo info)
        {
            if (text == null || info == null || info.characterCount == 0 || info.meshInfo == null
                || info.meshInfo.Length == 0 || text.font == null)
            {
                return false;
            }

            var font = text.font;
            // The strokes sample the period glyph's atlas area, so a font without one cannot draw
            // the bolt.
            if (!font.characterLookupTable.TryGetValue('.', out TMP_Character dot) || dot.glyph == null)
            {
                Tell("font '" + font.name + "' has no period glyph");
                return false;
            }

            int refIdx = AscentStarDust.ReferenceAny(info);
            if (refIdx < 0) { Tell("no visible character"); return false; }

            // Without a glyph on the base material, every visible glyph counts for the extents.
            bool anyMaterial = Reference(info) < 0;
            var mesh = info.meshInfo[0];
            float minX = float.MaxValue, maxX = float.MinValue, bottom = float.MaxValue, top = float.MinValue, z = 0f;
            for (int i = 0; i < info.characterCount; i++)
            {
                var c = info.characterInfo[i];
                // Normally only base-material glyphs are measured, because the quads go into
                // meshInfo[0] and must line up with that sub-mesh.
                if (!c.isVisible || (c.materialReferenceIndex != 0 && !anyMaterial)) continue;
                var verts = info.meshInfo[c.materialReferenceIndex].vertices;
                int vi = c.vertexIndex;
                minX = Mathf.Min(minX, verts[vi].x);
                maxX = Mathf.Max(maxX, verts[vi + 2].x);
                bottom = Mathf.Min(bottom, Mathf.Min(verts[vi].y, verts[vi + 3].y));
                top = Mathf.Max(top, Mathf.Max(verts[vi + 1].y, verts[vi + 2].y));
                // All glyphs on a line share one depth, so the last visible one is enough.
                z = verts[vi].z;
            }
            float height = top - bottom;
            if (height <= 0f || maxX <= minX) return false;

            int start = mesh.vertexCount;
            // Room for the existing quads plus the ten bolt quads, always written right after the
            // text's own vertices.
            int need = start / 4 + Quads;
            if (mesh.vertices.Length / 4 < need)
            {
                info.meshInfo[0].ResizeMeshInfo(need);
                // TMP_MeshInfo is a struct, so the local copy is taken again after the resize or
                // it would keep the old arrays.
                mesh = info.meshInfo[0];
            }

            if (!AscentStarDust.Scale(info, refIdx, font, out float size, out float sharp, out Vector2 paleUv))
            {
                Tell("scale of the reference character is 0");
                return false;
            }
            var rect = dot.glyph.glyphRect;
            float pad = font.atlasPadding;
            // A horizontal strip through the middle of the period glyph.
            float s = (rect.x - pad) / font.atlasWidth, t = (rect.x + rect.width + pad) / font.atlasWidth,
                u = (rect.y + rect.height * 0.5f) / font.atlasHeight;

            Flash(KeyOf(info, 0, info.characterCount), Time.unscaledTime, out uint strike, out float flash);
            // Below Shown (0.08) the strike is too faint to draw, and the quads are collapsed
            // instead.
            bool lit = flash > Shown;
            if (lit)
            {
                // The bolt lands between 15% and 85% of the text width, picked from bits 8 and up
                // of the strike.
                float centre = Mathf.Lerp(minX, maxX, Halo + 0.7f * ((strike >> 8) % 1000U) / 1000f);
                float lean = ((strike >> 18) & 1U) == 0U ? 1f : -1f;
                float from = top + height * Shown;
                float to = bottom - height * 0.04f;
                float length = 0f, x = 0f, sum = 0f;
                Points[0] = new Vector3(0f, 0f, z);
                for (int p = 1; p <= Segments; p++)
                {
                    float step = (Mix(strike, (uint)p, 31U) % 1000U) / 1000f;
                    float swing = (Mix(strike, (uint)p, 47U) % 1000U) / 1000f;
                    length += 0.6f + 0.8f * step;
                    x += (p % 2 == 1 ? 1f : -0.6f) * (0.06f + 0.12f * swing) * height * lean;
                    Points[p] = new Vector3(x, length, z);
                    // Points[0] sits at x 0, so the sum over all six points is their mean times
                    // six.
                    sum += x;
                }
                // Centre the zig-zag on the chosen spot and run it from above the title to below it.
                float shift = centre - sum / (Segments + 1);
                for (int p = 0; p <= Segments; p++)
                {
                    // Lengths are relative, so the zig-zag always runs from just above the top to
                    // just below the bottom whatever the random steps add up to.
                    Points[p] = new Vector3(Points[p].x + shift, Mathf.Lerp(from, to, Points[p].y / length), z);
                }
            }

            for (int stroke = 0; stroke < 2; stroke++)
            {
                bool halo = stroke == 0;
                // Halo is three times the core's width; dividing by the glyph width turns atlas
                // pixels into line units.
                float scale = (halo ? Halo : Core) * height / Mathf.Max(1f, rect.width);
                float half = (rect.width + 2f * pad) * scale * 0.5f;
                // The fourth UV channel carries the SDF sharpness, scaled with the quad so the
                // edge stays as soft as the text's.
                float pixel = sharp * scale / size;
                Color ink = halo ? HaloInk : CoreInk;
                var colour = (Color32)new Color(ink.r, ink.g, ink.b, lit ? ink.a * flash : 0f);
                for (int q = 0; q < Segments; q++)
                {
                    int v = start + (stroke * Segments + q) * 4;
                    // Unlit quads still get written, as zero-size and transparent, so the ten
                    // reserved quads never show stale geometry.
                    Vector3 a = lit ? Points[q] : Vector3.zero;
                    Vector3 b = lit ? Points[q + 1] : Vector3.zero;
                    Vector3 d = b - a;
                    // A zero-length segment would normalize to zero, so it falls back to straight
                    // down.
                    Vector3 dir = d.sqrMagnitude > 1e-8f ? d.normalized : Vector3.down;
                    Vector3 side = new Vector3(-dir.y, dir.x, 0f) * (lit ? half : 0f);
                    Vector3 cap = dir * (lit ? half * 0.4f : 0f);
                    mesh.vertices[v] = a - side - cap;
                    mesh.vertices[v + 1] = a + side - cap;
                    mesh.vertices[v + 2] = b + side + cap;
                    mesh.vertices[v + 3] = b - side + cap;
                    // Every corner samples the same row of the glyph, giving an even soft line
                    // across the stroke.
                    mesh.uvs0[v] = new Vector4(s, u, 0f, pixel);
                    mesh.uvs0[v + 1] = new Vector4(t, u, 0f, pixel);
                    mesh.uvs0[v + 2] = new Vector4(t, u, 0f, pixel);
                    mesh.uvs0[v + 3] = new Vector4(s, u, 0f, pixel);
                    for (int c = 0; c < 4; c++)
                    {
                        mesh.uvs2[v + c] = paleUv;
                        mesh.colors32[v + c] = colour;
                    }
                }
            }

            if (!_told)
            {
                _told = true;
                Plugin.Detail($"[FinalAscent] Thunderstorm bolt: {Quads} quads, font '{font.name}', " +
                              $"line {height:0.##}.");
            }
            return true;
        }
        private static int Reference(TMP_TextInfo info)
        {
            for (int i = 0; i < info.characterCount; i++)
            {
                var c = info.characterInfo[i];
                if (c.isVisible && c.materialReferenceIndex == 0 && c.elementType == TMP_TextElementType.Character)
                {
                    return i;
                }
            }
            return -1;
        }

        private static uint Mix(uint a, uint b, uint c)
        {
            // Multiplies by three odd constants and xors, then runs two xor-shift rounds so nearby
            // inputs spread over all bits.
            uint h = a * 2654435761U ^ b * 2246822519U ^ c * 3266489917U;
            h = (h ^ (h >> 15)) * 739982445U;
            return h ^ (h >> 12);
        }

        private static readonly Color CoreInk = new Color(1f, 1f, 1f, 1f);
        private static readonly Color HaloInk = new Color(0.66f, 0.80f, 1f, 0.35f);
        private static readonly Vector3[] Points = new Vector3[Segments + 1];

        private static void Tell(string why)
        {
            if (!_told) { _told = true; Plugin.Detail($"[FinalAscent] Thunderstorm bolt: none - {why}."); }
        }
    }
}
