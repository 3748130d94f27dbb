using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TrueFinalAscent
{
    /// <summary>
    /// The Snowflake name style's winter: a snow picture for the letters' face (Tile), a slow
    /// drift of that picture (Animate) and icicles hanging under the letters (Icicles), drawn by
    /// an AscentIcicles graphic beside the text.
    /// </summary>
    internal static class AscentSnow
    {
        private const int Size = 64;
        private const string IcicleName = "FA_Icicles";

        /// <summary>Icicle length as a share of the letter's height, shortest and longest.</summary>
        private const float Shortest = 0.14f;
        private const float Longest = 0.34f;

        /// <summary>Icicle width as a share of the letter's width.</summary>
        private const float Width = 0.22f;

        /// <summary>How far the drift has moved the snow, in tiles; grows with unscaled time.</summary>
        internal static float Drift { get; private set; }

        private static Texture2D _tile;
        private static Material _plain;
        private static int _animatedFrame = -1;
        private static readonly List<UIVertex> Quads = new List<UIVertex>();

        private static readonly Color32 Ice = new Color32(214, 238, 255, 235);
        private static readonly Color32 Tip = new Color32(255, 255, 255, 160);

        /// <summary>
        /// The snow picture, made once: pale blue-white with brighter flakes, seamless so it can
        /// repeat over a line of text.
        /// </summary>
        internal static Texture2D Tile()
        {
            if (_tile != null) return _tile;
            var pixels = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    // Two octaves of wrapped value noise give soft drifts.
                    float n = 0.65f * Noise(x, y, 8) + 0.35f * Noise(x, y, 4);
                    byte r = (byte)(200 + 55 * n);
                    byte g = (byte)(222 + 33 * n);
                    pixels[y * Size + x] = new Color32(r, g, 255, 255);
                }
            }
            // Flakes: single bright pixels with a faint cross, placed by a hash so every start
            // paints the same picture.
            for (int i = 0; i < 40; i++)
            {
                uint h = Hash((uint)i * 7919u + 17u);
                int fx = (int)(h % Size);
                int fy = (int)((h >> 8) % Size);
                Flake(pixels, fx, fy);
            }
            _tile = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                name = "FA_SnowTile",
                wrapMode = TextureWrapMode.Repeat,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            _tile.SetPixels32(pixels);
            _tile.Apply();
            return _tile;
        }

        /// <summary>Moves the drift on, once a frame however many names ask.</summary>
        internal static void Animate()
        {
            if (_animatedFrame == Time.frameCount) return;
            _animatedFrame = Time.frameCount;
            Drift = Time.unscaledTime * 0.05f % 1f;
        }

        /// <summary>
        /// Hangs icicles under the visible letters of a text. Each letter gets one or two, their
        /// length set by the letter's place in the text, and they drip a little with the drift.
        /// </summary>
        internal static void Icicles(TMP_Text text, TMP_TextInfo info)
        {
            if (text == null || info == null || info.characterInfo == null) return;
            AscentIcicles graphic = GraphicOf(text);
            if (graphic == null) return;
            Quads.Clear();
            Animate();
            for (int i = 0; i < info.characterCount && i < info.characterInfo.Length; i++)
            {
                TMP_CharacterInfo character = info.characterInfo[i];
                if (!character.isVisible) continue;
                Vector3[] vertices = info.meshInfo[character.materialReferenceIndex].vertices;
                int vi = character.vertexIndex;
                if (vertices == null || vi + 3 >= vertices.Length) continue;
                Vector3 left = vertices[vi];
                Vector3 right = vertices[vi + 3];
                float height = vertices[vi + 1].y - left.y;
                float width = right.x - left.x;
                if (height <= 0f || width <= 0f) continue;
                uint h = Hash((uint)i * 2654435761u + 11u);
                int count = (h & 1u) == 0u ? 1 : 2;
                for (int k = 0; k < count; k++)
                {
                    float at = count == 1 ? 0.5f : 0.3f + 0.4f * k;
                    float share = Shortest + (Longest - Shortest) * ((h >> (4 + 8 * k)) & 0xFF) / 255f;
                    // The drip: the tip breathes a few percent with the drift.
                    share *= 1f + 0.06f * Mathf.Sin((Drift + at + i * 0.13f) * Mathf.PI * 2f);
                    Spike(Mathf.Lerp(left.x, right.x, at), Mathf.Lerp(left.y, right.y, at), width * Width, height * share);
                }
            }
            graphic.Feed(Quads, Plain(), Tile());
        }

        // One icicle: a quad whose lower two corners meet in the tip.
        private static void Spike(float x, float top, float width, float length)
        {
            float half = width * 0.5f;
            Quads.Add(Vertex(new Vector3(x - half, top, 0f), Ice, 0f, 1f));
            Quads.Add(Vertex(new Vector3(x + half, top, 0f), Ice, 1f, 1f));
            Quads.Add(Vertex(new Vector3(x, top - length, 0f), Tip, 0.5f, 0f));
            Quads.Add(Vertex(new Vector3(x, top - length, 0f), Tip, 0.5f, 0f));
        }

        private static UIVertex Vertex(Vector3 position, Color32 color, float u, float v)
        {
            UIVertex vertex = UIVertex.simpleVert;
            vertex.position = position;
            vertex.color = color;
            vertex.uv0 = new Vector4(u + Drift, v, 0f, 0f);
            return vertex;
        }

        private static AscentIcicles GraphicOf(TMP_Text text)
        {
            Transform at = text.transform.Find(IcicleName);
            if (at != null) return at.GetComponent<AscentIcicles>();
            var go = new GameObject(IcicleName, typeof(RectTransform));
            go.transform.SetParent(text.transform, false);
            AscentIcicles graphic = go.AddComponent<AscentIcicles>();
            graphic.raycastTarget = false;
            return graphic;
        }

        private static Material Plain()
        {
            if (_plain != null) return _plain;
            Shader shader = Shader.Find("UI/Default");
            if (shader == null) return null;
            _plain = new Material(shader) { name = "FA_IcicleMaterial", hideFlags = HideFlags.DontSave };
            return _plain;
        }

        private static void Flake(Color32[] pixels, int x, int y)
        {
            pixels[(y % Size) * Size + (x % Size)] = new Color32(255, 255, 255, 255);
            var soft = new Color32(240, 248, 255, 255);
            pixels[(y % Size) * Size + ((x + 1) % Size)] = soft;
            pixels[(y % Size) * Size + ((x + Size - 1) % Size)] = soft;
            pixels[((y + 1) % Size) * Size + (x % Size)] = soft;
            pixels[((y + Size - 1) % Size) * Size + (x % Size)] = soft;
        }

        // Value noise on a grid of `cells` cells that wraps at the tile's edge.
        private static float Noise(int x, int y, int cells)
        {
            float step = (float)Size / cells;
            float fx = x / step;
            float fy = y / step;
            int x0 = (int)fx;
            int y0 = (int)fy;
            float tx = fx - x0;
            float ty = fy - y0;
            tx = tx * tx * (3f - 2f * tx);
            ty = ty * ty * (3f - 2f * ty);
            float a = Corner(x0, y0, cells);
            float b = Corner(x0 + 1, y0, cells);
            float c = Corner(x0, y0 + 1, cells);
            float d = Corner(x0 + 1, y0 + 1, cells);
            return Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), ty);
        }

        private static float Corner(int x, int y, int cells) =>
            (Hash((uint)(x % cells) * 73856093u ^ (uint)(y % cells) * 19349663u ^ (uint)cells) & 0xFFFF) / 65535f;

        private static uint Hash(uint h)
        {
            h ^= h >> 16;
            h *= 0x7feb352du;
            h ^= h >> 15;
            h *= 0x846ca68bu;
            h ^= h >> 16;
            return h;
        }
    }
}
