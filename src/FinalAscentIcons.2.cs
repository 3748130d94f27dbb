using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    /// <summary>
    /// Icons taken from the game's item sprites and asset files, or drawn here, cached per request
    /// and toning.
    /// May be null when the art is not to be found or cannot be read: the caller must not show the
    /// icon then.
    /// </summary>
    internal static class FinalAscentIcons
    {
        private const string Tag = "[FinalAscent]";

        /// <summary>The asset file holding the UI badge textures.</summary>
        private const string BadgeFile = "sharedassets3.assets";
        private const int TextureClass = 28;

        /// <summary>The smallest width a mip level may have to be used in place of the top level.</summary>
        private const int Enough = 128;

        /// <summary>The asset file holding the ghost texture.</summary>
        private const string GhostFile = "resources.assets";

        /// <summary>The texture used for the ruler icon.</summary>
        private const string LadderName = "Reticle_Ladder";

        /// <summary>The games item sprite of the named item, greyish. Null when no readable art is to be found.</summary>
        internal static Sprite Thing(string name, float gain = 1f, float grey = 0f)
        {
            return Cut("g:" + name, gain, grey, () => ThingFace(name));
        }

        /// <summary>The games UI badge of the named shelf texture, greyish. Null when none is to be found.</summary>
        internal static Sprite Badge(string name, float gain = 1f, float grey = 0f)
        {
            return Cut("a:" + name, gain, grey, () => BadgeFace(name));
        }

        /// <summary>The ghost texture, paled and turned upright.</summary>
        internal static Sprite Ghost()
        {
            return Cut("ghost", 1f, 0f, () => Upright(Pale(DiskFace(GhostFile, "ghost"))));
        }

        /// <summary>
        /// The ruler icon: the games ladder texture. sideways gives the art rotated by 90 degrees.
        /// </summary>
        internal static Sprite Ruler(bool sideways)
        {
            // Each orientation has its own cache key, so the two never share a sprite.
            return sideways
                ? Cut("ruler-side", 1f, 0f, () => Upright(DiskFace(BadgeFile, LadderName)))
                : Cut("ruler", 1f, 0f, () => DiskFace(BadgeFile, LadderName));
        }

        /// <summary>The games ScoutIcon badge.</summary>
        internal static Sprite Head()
        {
            return Badge("ScoutIcon");
        }

        /// <summary>A grey, brightened copy of the art (R=G=B), keeping its alpha.</summary>
        private static Texture2D Pale(Texture2D src)
        {
            if (src == null)
            {
                return null;
            }

            Color32[] dot = Readable(src).GetPixels32();
            for (int n = 0; n < dot.Length; n++)
            {
                Color32 d = dot[n];
                // Weighted brightness is raised by a quarter and clamped, so mid grey 128 becomes
                // 160 and anything above 204 becomes white.
                byte bright = (byte)Mathf.Clamp((0.299f * d.r + 0.587f * d.g + 0.114f * d.b) * 1.25f, 0f, 255f);
                dot[n] = new Color32(bright, bright, bright, d.a);
            }

            return Made(src.width, src.height, dot, src.name + " (hell)");
        }

        /// <summary>The same art about its centre by 90 degrees, clockwise on the screen.</summary>
        private static Texture2D Upright(Texture2D src)
        {
            if (src == null)
            {
                return null;
            }

            Color32[] from = Readable(src).GetPixels32();
            int wide = src.width;
            int high = src.height;
            Color32[] into = new Color32[from.Length];
            for (int y = 0; y < high; y++)
            {
                for (int x = 0; x < wide; x++)
                {
                    // Pixel (x, y) moves to column y, row wide-1-x, and the width and height swap.
                    // A 4x2 texture becomes 2x4, and its pixel (0,0) lands at (0,3).
                    into[(wide - 1 - x) * high + y] = from[y * wide + x];
                }
            }

            return Made(high, wide, into, src.name + " (aufrecht)");
        }

        /// <summary>A new texture of the given pixels.</summary>
        private static Texture2D Made(int w, int h, Color32[] dots, string name)
        {
            Texture2D made = new Texture2D(w, h, TextureFormat.RGBA32, false);
            made.name = name;
            made.hideFlags = HideFlags.HideAndDontSave;
            made.SetPixels32(dots);
            made.Apply(false, false);
            made.filterMode = FilterMode.Bilinear;
            made.wrapMode = TextureWrapMode.Clamp;
            return made;
        }

        /// <summary>The texture itself when it is uncompressed, else a readable copy.</summary>
        private static Texture2D Readable(Texture2D src)
        {
            // These formats are kept as they are; every other format goes through the
            // render-texture copy so that GetPixels32 can read it.
            return src.format == TextureFormat.RGBA32 || src.format == TextureFormat.ARGB32 ||
                src.format == TextureFormat.RGB24
                    ? src
                    : Tone(src, 1f, 0f);
        }

        /// <summary>A drawn glass bubble icon.</summary>
        internal static Sprite Bubble()
        {
            return Cut("d:bubble", 1f, 0f, BubbleFace);
        }

        /// <summary>Pale blue disc with a brighter rim and two highlights.</summary>
        private static Texture2D BubbleFace()
        {
            Texture2D made = new Texture2D(Enough, Enough, TextureFormat.RGBA32, false);
            Color[] dot = new Color[Enough * Enough];
            var pale = new Color(0.16f, 0.38f, 0.52f, 1f);
            var bright = new Color(0.55f, 0.86f, 0.98f, 1f);
            for (int y = 0; y < Enough; y++)
            {
                for (int x = 0; x < Enough; x++)
                {
                    // u and v run over -1..1 and are sampled at pixel centres, so the disc stays
                    // symmetric.
                    float u = (x + 0.5f) / Enough * 2f - 1f;
                    float v = (y + 0.5f) / Enough * 2f - 1f;
                    float radius = Mathf.Sqrt(u * u + v * v);
                    // The edge is faded over about two pixels: at 128 wide, alpha goes from 1 to 0
                    // as the radius goes from 1-2/128 to 1.
                    float glass = Mathf.Clamp01((1f - radius) * Enough * 0.5f);
                    if (glass <= 0f)
                    {
                        dot[y * Enough + x] = new Color(0f, 0f, 0f, 0f);
                        continue;
                    }

                    float ring = Step(0.7f, 0.9f, radius);
                    float sheen = Step(0.9f, 0.93f, radius);
                    float star = 1f - Step(0.08f, 0.26f, Mathf.Sqrt((u + 0.38f) * (u + 0.38f) + (v - 0.4f) * (v - 0.4f)));
                    float spot = 1f - Step(0.03f, 0.1f, Mathf.Sqrt((u - 0.3f) * (u - 0.3f) + (v + 0.42f) * (v + 0.42f)));
                    Color c = Color.Lerp(bright, Color.white, ring * 0.55f);
                    c = Color.Lerp(c, pale, sheen);
                    c = Color.Lerp(c, Color.white, Mathf.Clamp01(star + spot * 0.8f));
                    // The body is kept 35% opaque, and the rim and highlights lift the alpha to
                    // full.
                    c.a = Mathf.Clamp01(0.35f + ring * 0.65f + sheen + star + spot) * glass;
                    dot[y * Enough + x] = c;
                }
            }

            made.SetPixels(dot);
            made.Apply(false, false);
            return made;
        }

        /// <summary>The smooth step of the icon: 0 at from, 1 at to.</summary>
        private static float Step(float from, float to, float t)
        {
            // from must differ from to, or the division yields infinity or NaN.
            float x = Mathf.Clamp01((t - from) / (to - from));
            return x * x * (3f - 2f * x);
        }

        /// <summary>Keyed by the request and the toning.</summary>
        private static readonly Dictionary<string, Sprite> _made = new Dictionary<string, Sprite>(StringComparer.Ordinal);

        /// <summary>
        /// Cached, failures too (as null): the texture is fetched, toned when asked, and made into
        /// the icon.
        /// </summary>
        private static Sprite Cut(string key, float gain, float grey, Func<Texture2D> get)
        {
            // The key carries the toning rounded to two places, so "a:ScoutIcon" at gain 0.8, grey
            // 0.5 becomes "a:ScoutIcon|0.80|0.50"; gains that differ only past the second decimal
            // share one cached icon.
            key += "|" + gain.ToString("0.00") + "|" + grey.ToString("0.00");
            if (_made.TryGetValue(key, out Sprite cached))
            {
                return cached;
            }

            Sprite made = null;
            Texture2D face = null;
            // A throwing fetch is logged and then treated like missing art, so the null icon is
            // cached as well and the same failure is not retried or logged again.
            try
            {
                face = get();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(Tag + " Icon '" + key + "' unreadable (" + ex.Message + ").");
            }

            if (face != null)
            {
                // The neutral toning skips the render-texture copy, so an untoned icon uses the
                // fetched texture itself.
                if (gain != 1f || grey != 0f)
                {
                    face = Tone(face, gain, grey);
                }

                made = Sprite.Create(
                    face,
                    new Rect(0f, 0f, face.width, face.height),
                    new Vector2(0.5f, 0.5f));
                made.hideFlags = HideFlags.HideAndDontSave;
            }

            // Null is stored on purpose: a lookup that failed once keeps answering null from the
            // cache.
            _made[key] = made;
            return made;
        }

        private static Texture2D ThingFace(string name)
        {
            ItemDatabase database = SingletonAsset<ItemDatabase>.Instance;
            if (database == null || database.itemLookup == null)
            {
                return null;
            }

            // The first item whose object name matches, ignoring case, wins; the database order
            // decides between duplicates.
            foreach (KeyValuePair<ushort, Item> entry in database.itemLookup)
            {
                Item item = entry.Value;
                if (item == null || item.gameObject == null || item.UIData == null)
                {
                    continue;
                }

                if (string.Equals(item.gameObject.name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return item.UIData.icon;
                }
            }

            Plugin.Log.LogWarning(Tag + " Item '" + name + "' is not in the item database.");
            return null;
        }

        private static Texture2D BadgeFace(string name)
        {
            return DiskFace(BadgeFile, name);
        }

        /// <summary>
        /// Straight off the game&#x27;s files (FinalAscentDiskFile): the named texture object only, at
        /// the first mip level not narrower than Enough. The pixels ride in the file or in the
        /// stream file beside it.
        /// </summary>
        private static Texture2D DiskFace(string fileName, string name)
        {
            // The root is set again on every call, before any file is opened, so reads resolve
            // against the running game's data folder.
            FinalAscentDiskFile.Root = Application.dataPath;
            FinalAscentDiskFile file = FinalAscentDiskFile.Get(fileName);
            // Zero is the "not found" answer from Shelf, so an object id of 0 can never be loaded
            // here.
            long bytes = Shelf(fileName, file, name);
            if (bytes == 0L)
            {
                Plugin.Log.LogWarning(Tag + " Image '" + name + "' is not in " + fileName + ".");
                return null;
            }

            Dictionary<string, object> look = file.Read(bytes);
            int wide = FinalAscentDiskData.I(look, "m_Width");
            int high = FinalAscentDiskData.I(look, "m_Height");
            int kind = FinalAscentDiskData.I(look, "m_TextureFormat");
            int mips = FinalAscentDiskData.I(look, "m_MipCount");
            bool gamma = FinalAscentDiskData.I(look, "m_ColorSpace") == 0;
            int skip = 0;
            // Mip levels are dropped only while the next one is still at least Enough wide and its
            // format has a known size. With 256x256 and kind 12, the loop stops after one drop,
            // because the following level would be 64 wide: the result is 128x128.
            while (skip + 1 < mips && Cost(wide >> (skip + 1), high >> (skip + 1), kind) > 0 &&
                   (wide >> (skip + 1)) >= Enough)
            {
                skip++;
            }
            long shift = 0L;
            // The offset skips the bytes of every dropped level. In the 256x256 kind 12 case that
            // is one level of 64*64*16 = 65536 bytes.
            for (int m = 0; m < skip; m++)
            {
                shift += Cost(wide >> m, high >> m, kind);
            }

            long forAll = Cost(wide >> skip, high >> skip, kind);
            // An unknown format has no sizes, so the top level is read whole and the stream length
            // comes from the stored size.
            if (forAll <= 0L)
            {
                skip = 0;
                shift = 0L;
                forAll = 0L;
            }

            byte[] inside = FinalAscentDiskData.Bytes(look, "image data");
            // Empty inline data means the pixels live in the stream file beside the asset file, at
            // the recorded offset plus the dropped mip bytes.
            if (inside.Length == 0)
            {
                Dictionary<string, object> where = FinalAscentDiskData.Map(look, "m_StreamData");
                long at = FinalAscentDiskData.L(where, "offset");
                long size = FinalAscentDiskData.L(where, "size");
                inside = FinalAscentDiskFile.Stream(
                    FinalAscentDiskData.S(where, "path"), at + shift, forAll > 0L ? forAll : size - shift);
            }
            else if (shift > 0L)
            {
                byte[] top = new byte[forAll];
                Array.Copy(inside, shift, top, 0L, forAll);
                inside = top;
            }

            // The texture is built without mips because only one level's bytes are loaded. A
            // colour space of 0 in the file selects the linear flag here.
            Texture2D face = new Texture2D(wide >> skip, high >> skip, (TextureFormat)kind, false, gamma);
            face.name = "FinalAscent_" + name;
            face.hideFlags = HideFlags.HideAndDontSave;
            face.LoadRawTextureData(inside);
            face.Apply(false, false);
            face.filterMode = FilterMode.Bilinear;
            face.wrapMode = TextureWrapMode.Clamp;
            return face;
        }

        /// <summary>
        /// Per asset file: the texture names and their object ids.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, long>> _shelves =
            new Dictionary<string, Dictionary<string, long>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>One pass over the texture objects&#x27; names per file; 0 when the name is absent.</summary>
        private static long Shelf(string fileName, FinalAscentDiskFile file, string name)
        {
            // A file is scanned only once. The empty map is stored before the scan, so a scan that
            // ends early still counts as done.
            if (!_shelves.TryGetValue(fileName, out Dictionary<string, long> names))
            {
                names = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                _shelves[fileName] = names;
                foreach (KeyValuePair<long, FinalAscentDiskFile.Entry> were in file.Objects)
                {
                    // Only objects of the texture class are named. A later texture with the same
                    // name, ignoring case, replaces an earlier one.
                    if (were.Value.ClassId != TextureClass)
                    {
                        continue;
                    }

                    try
                    {
                        string given = FinalAscentDiskData.S(file.ReadHead(were.Key, "m_Name"), "m_Name");
                        if (!string.IsNullOrEmpty(given))
                        {
                            names[given] = were.Key;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return names.TryGetValue(name, out long hit) ? hit : 0L;
        }

        /// <summary>The byte size of one mip level in the texture formats this project reads; 0 for any other.</summary>
        private static long Cost(int wide, int high, int kind)
        {
            // Mip widths from a right shift can reach 0, and each level still takes at least one
            // pixel.
            wide = Mathf.Max(1, wide);
            high = Mathf.Max(1, high);
            switch (kind)
            {
                case 10:
                case 12:
                case 25:
                    // Block formats round up to whole 4x4 blocks, at 8 bytes a block for kind 10
                    // and 16 for kinds 12 and 25. For example, 130x66 in kind 12 gives 33*17*16 =
                    // 8976 bytes.
                    int w4 = (wide + 3) / 4;
                    int h4 = (high + 3) / 4;
                    return (long)w4 * h4 * (kind == 10 ? 8 : 16);
                // Kinds 3, 4 and 5 are stored uncompressed, at 3 or 4 bytes a pixel.
                case 3:
                    return (long)wide * high * 3;
                case 4:
                case 5:
                    return (long)wide * high * 4;
                default:
                    return 0L;
            }
        }

        /// <summary>Copy through a temporary render texture (the `ReadPixels` pattern), then gain and grey applied.</summary>
        private static Texture2D Tone(Texture2D src, float gain, float grey)
        {
            RenderTexture temp = RenderTexture.GetTemporary(
                src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The active render texture is saved and restored, because ReadPixels reads from
            // whatever is active.
            RenderTexture was = RenderTexture.active;
            // Blitting decodes any format, compressed ones too, into plain ARGB32 that the CPU can
            // read back.
            Graphics.Blit(src, temp);
            RenderTexture.active = temp;
            Texture2D copy = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
            copy.name = src.name + " (gedreht)";
            copy.hideFlags = HideFlags.HideAndDontSave;
            copy.ReadPixels(new Rect(0f, 0f, src.width, src.height), 0, 0);
            RenderTexture.active = was;
            RenderTexture.ReleaseTemporary(temp);

            Color32[] dot = copy.GetPixels32();
            for (int n = 0; n < dot.Length; n++)
            {
                Color32 d = dot[n];
                // Fully clear pixels are left as they are, so their colour is never toned.
                if (d.a == 0)
                {
                    continue;
                }

                float r = d.r;
                float g = d.g;
                float b = d.b;
                if (grey > 0f)
                {
                    float bright = (0.299f * r) + (0.587f * g) + (0.114f * b);
                    // grey blends each channel toward the weighted brightness: 0 keeps the colour,
                    // 1 gives R=G=B.
                    r += (bright - r) * grey;
                    g += (bright - g) * grey;
                    b += (bright - b) * grey;
                }

                // gain scales after the greying and is clamped to a byte: with gain 1.5, a 200
                // channel becomes 255.
                dot[n] = new Color32(
                    (byte)Mathf.Clamp(r * gain, 0f, 255f),
                    (byte)Mathf.Clamp(g * gain, 0f, 255f),
                    (byte)Mathf.Clamp(b * gain, 0f, 255f),
                    d.a);
            }

            copy.SetPixels32(dot);
            copy.Apply(false, false);
            copy.filterMode = FilterMode.Bilinear;
            copy.wrapMode = TextureWrapMode.Clamp;
            return copy;
        }
    }
}
