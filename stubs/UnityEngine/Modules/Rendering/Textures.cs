// Stand-in of Texture, Texture2D, Texture3D, RenderTexture, Sprite, ImageConversion and ScreenCapture (UnityEngine),
// written from the mod's callers in src/. Textures hold their pixels in memory as data; PNG files are decoded and
// encoded for real (ImageConversion), nothing reaches a GPU.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        R8 = 63,
        RHalf = 15,
        RGHalf = 16,
        RGBAHalf = 17,
        RFloat = 18,
        RGFloat = 19,
        RGBAFloat = 20,
        BGRA32 = 14,
        DXT1 = 10,
        DXT5 = 12
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Default = 7,
        ARGBFloat = 11,
        RFloat = 14,
        RHalf = 15,
        R8 = 16
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1
    }

    public enum ColorSpace
    {
        Uninitialized = -1,
        Gamma = 0,
        Linear = 1
    }

    public abstract class Texture : Object
    {
        private TextureWrapMode _wrapU, _wrapV, _wrapW;

        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public virtual bool isReadable => false;
        public uint updateCount { get; protected set; }
        public int mipmapCount { get; protected set; } = 1;

        public TextureWrapMode wrapMode
        {
            get => _wrapU;
            set
            {
                _wrapU = value;
                _wrapV = value;
                _wrapW = value;
            }
        }

        public TextureWrapMode wrapModeU { get => _wrapU; set => _wrapU = value; }
        public TextureWrapMode wrapModeV { get => _wrapV; set => _wrapV = value; }

        public void IncrementUpdateCount() => updateCount++;

        internal virtual Color[] PixelsForCopy() => null;
    }

    // Pixel formats as bytes: shared by Texture2D, Texture3D and raw data calls.
    internal static class PixelFormat
    {
        public static int BytesPerPixel(TextureFormat f)
        {
            switch (f)
            {
                case TextureFormat.Alpha8:
                case TextureFormat.R8:
                    return 1;
                case TextureFormat.RHalf:
                    return 2;
                case TextureFormat.RGB24:
                    return 3;
                case TextureFormat.RGBA32:
                case TextureFormat.ARGB32:
                case TextureFormat.BGRA32:
                case TextureFormat.RFloat:
                case TextureFormat.RGHalf:
                    return 4;
                case TextureFormat.RGBAHalf:
                case TextureFormat.RGFloat:
                    return 8;
                case TextureFormat.RGBAFloat:
                    return 16;
                // DXT1, DXT5 and any other format not listed fall back to 4 bytes a pixel and are
                // stored as plain RGBA bytes. In Unity, DXT1 and DXT5 are block-compressed, at 8
                // and 16 bytes for each 4x4 block.
                default:
                    return 4;
            }
        }

        public static TextureFormat FromGraphics(GraphicsFormat g)
        {
            switch (g)
            {
                case GraphicsFormat.R16G16B16A16_SFloat:
                    return TextureFormat.RGBAHalf;
                case GraphicsFormat.R32G32B32A32_SFloat:
                    return TextureFormat.RGBAFloat;
                case GraphicsFormat.R32_SFloat:
                    return TextureFormat.RFloat;
                default:
                    return TextureFormat.RGBA32;
            }
        }

        private static byte B(float v) => (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);

        public static byte[] Encode(Color[] px, TextureFormat f)
        {
            int bpp = BytesPerPixel(f);
            var b = new byte[px.Length * bpp];
            for (int i = 0; i < px.Length; i++)
            {
                var c = px[i];
                int o = i * bpp;
                switch (f)
                {
                    case TextureFormat.Alpha8:
                        b[o] = B(c.a);
                        break;
                    case TextureFormat.R8:
                        b[o] = B(c.r);
                        break;
                    case TextureFormat.RGB24:
                        b[o] = B(c.r); b[o + 1] = B(c.g); b[o + 2] = B(c.b);
                        break;
                    case TextureFormat.ARGB32:
                        b[o] = B(c.a); b[o + 1] = B(c.r); b[o + 2] = B(c.g); b[o + 3] = B(c.b);
                        break;
                    case TextureFormat.BGRA32:
                        b[o] = B(c.b); b[o + 1] = B(c.g); b[o + 2] = B(c.r); b[o + 3] = B(c.a);
                        break;
                    case TextureFormat.RHalf:
                        WriteHalf(b, o, c.r);
                        break;
                    case TextureFormat.RGHalf:
                        WriteHalf(b, o, c.r); WriteHalf(b, o + 2, c.g);
                        break;
                    case TextureFormat.RGBAHalf:
                        WriteHalf(b, o, c.r); WriteHalf(b, o + 2, c.g); WriteHalf(b, o + 4, c.b); WriteHalf(b, o + 6, c.a);
                        break;
                    case TextureFormat.RFloat:
                        WriteFloat(b, o, c.r);
                        break;
                    case TextureFormat.RGFloat:
                        WriteFloat(b, o, c.r); WriteFloat(b, o + 4, c.g);
                        break;
                    case TextureFormat.RGBAFloat:
                        WriteFloat(b, o, c.r); WriteFloat(b, o + 4, c.g); WriteFloat(b, o + 8, c.b); WriteFloat(b, o + 12, c.a);
                        break;
                    default:
                        b[o] = B(c.r); b[o + 1] = B(c.g); b[o + 2] = B(c.b); b[o + 3] = B(c.a);
                        break;
                }
            }
            return b;
        }

        public static void Decode(byte[] b, int byteStart, Color[] into, int count, TextureFormat f)
        {
            int bpp = BytesPerPixel(f);
            for (int i = 0; i < count && byteStart + (i + 1) * bpp <= b.Length; i++)
            {
                int o = byteStart + i * bpp;
                Color c;
                switch (f)
                {
                    case TextureFormat.Alpha8:
                        c = new Color(1f, 1f, 1f, b[o] / 255f);
                        break;
                    case TextureFormat.R8:
                        c = new Color(b[o] / 255f, 0f, 0f, 1f);
                        break;
                    case TextureFormat.RGB24:
                        c = new Color(b[o] / 255f, b[o + 1] / 255f, b[o + 2] / 255f, 1f);
                        break;
                    case TextureFormat.ARGB32:
                        c = new Color(b[o + 1] / 255f, b[o + 2] / 255f, b[o + 3] / 255f, b[o] / 255f);
                        break;
                    case TextureFormat.BGRA32:
                        c = new Color(b[o + 2] / 255f, b[o + 1] / 255f, b[o] / 255f, b[o + 3] / 255f);
                        break;
                    case TextureFormat.RHalf:
                        c = new Color(ReadHalf(b, o), 0f, 0f, 1f);
                        break;
                    case TextureFormat.RGHalf:
                        c = new Color(ReadHalf(b, o), ReadHalf(b, o + 2), 0f, 1f);
                        break;
                    case TextureFormat.RGBAHalf:
                        c = new Color(ReadHalf(b, o), ReadHalf(b, o + 2), ReadHalf(b, o + 4), ReadHalf(b, o + 6));
                        break;
                    case TextureFormat.RFloat:
                        c = new Color(BitConverter.ToSingle(b, o), 0f, 0f, 1f);
                        break;
                    case TextureFormat.RGFloat:
                        c = new Color(BitConverter.ToSingle(b, o), BitConverter.ToSingle(b, o + 4), 0f, 1f);
                        break;
                    case TextureFormat.RGBAFloat:
                        c = new Color(BitConverter.ToSingle(b, o), BitConverter.ToSingle(b, o + 4), BitConverter.ToSingle(b, o + 8), BitConverter.ToSingle(b, o + 12));
                        break;
                    default:
                        c = new Color(b[o] / 255f, b[o + 1] / 255f, b[o + 2] / 255f, b[o + 3] / 255f);
                        break;
                }
                into[i] = c;
            }
        }

        private static void WriteFloat(byte[] b, int o, float v)
        {
            var x = BitConverter.GetBytes(v);
            Buffer.BlockCopy(x, 0, b, o, 4);
        }

        private static void WriteHalf(byte[] b, int o, float v)
        {
            ushort h = FloatToHalf(v);
            b[o] = (byte)h;
            b[o + 1] = (byte)(h >> 8);
        }

        private static float ReadHalf(byte[] b, int o) => HalfToFloat((ushort)(b[o] | (b[o + 1] << 8)));

        public static ushort FloatToHalf(float value)
        {
            int i = BitConverter.ToInt32(BitConverter.GetBytes(value), 0);
            int s = (i >> 16) & 0x8000;
            int e = ((i >> 23) & 0xff) - 127 + 15;
            int m = i & 0x7fffff;
            if (e <= 0)
            {
                if (e < -10)
                {
                    return (ushort)s;
                }
                m = (m | 0x800000) >> (1 - e);
                return (ushort)(s | ((m + 0x1000) >> 13));
            }
            if (e == 0xff - 127 + 15)
            {
                return (ushort)(s | 0x7c00 | (m != 0 ? 0x200 : 0));
            }
            m += 0x1000;
            if ((m & 0x800000) != 0)
            {
                m = 0;
                e++;
            }
            if (e > 30)
            {
                return (ushort)(s | 0x7c00);
            }
            return (ushort)(s | (e << 10) | (m >> 13));
        }

        public static float HalfToFloat(ushort h)
        {
            int s = (h >> 15) & 1;
            int e = (h >> 10) & 0x1f;
            int m = h & 0x3ff;
            float v;
            if (e == 0)
            {
                v = m / 1024f * (float)Math.Pow(2, -14);
            }
            else if (e == 31)
            {
                v = m == 0 ? float.PositiveInfinity : float.NaN;
            }
            else
            {
                v = (1f + m / 1024f) * (float)Math.Pow(2, e - 15);
            }
            return s == 1 ? -v : v;
        }
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;
        private bool _readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Init(width, height, textureFormat);
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) : 1;
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
        {
            Init(width, height, textureFormat);
            mipmapCount = Math.Max(1, mipCount);
        }

        public Texture2D(int width, int height, GraphicsFormat format, TextureCreationFlags flags)
        {
            // The flags are ignored, so TextureCreationFlags.MipChain still leaves mipmapCount at
            // 1. Unity gives a full mip chain for that flag.
            Init(width, height, PixelFormat.FromGraphics(format));
        }

        private void Init(int w, int h, TextureFormat f)
        {
            base.width = w;
            base.height = h;
            format = f;
            _pixels = new Color[Math.Max(0, w * h)];
        }

        public TextureFormat format { get; private set; }
        public override bool isReadable => _readable;
        public override int width { get => base.width; set => throw new InvalidOperationException("Texture2D width is read-only; use Reinitialize."); }
        public override int height { get => base.height; set => throw new InvalidOperationException("Texture2D height is read-only; use Reinitialize."); }

        private static Texture2D _white, _black, _gray, _clear;
        public static Texture2D whiteTexture => _white != null ? _white : (_white = Solid("UnityWhite", new Color(1f, 1f, 1f, 1f)));
        public static Texture2D blackTexture => _black != null ? _black : (_black = Solid("UnityBlack", new Color(0f, 0f, 0f, 1f)));
        public static Texture2D grayTexture => _gray != null ? _gray : (_gray = Solid("UnityGrey", new Color(0.5f, 0.5f, 0.5f, 1f)));

        private static Texture2D Solid(string name, Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            for (int i = 0; i < t._pixels.Length; i++)
            {
                t._pixels[i] = c;
            }
            return t;
        }

        private void CheckReadable()
        {
            if (!_readable)
            {
                throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
            }
        }

        internal override Color[] PixelsForCopy() => _pixels;

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            IncrementUpdateCount();
            if (makeNoLongerReadable)
            {
                _readable = false;
            }
        }

        private int Wrap(int v, int size, TextureWrapMode mode)
        {
            if (size <= 0)
            {
                return 0;
            }
            switch (mode)
            {
                case TextureWrapMode.Clamp:
                    return Math.Min(Math.Max(v, 0), size - 1);
                // MirrorOnce is handled like Mirror here and keeps repeating the mirrored image.
                // In Unity, MirrorOnce mirrors once around zero and then clamps to the edge
                // pixels.
                case TextureWrapMode.Mirror:
                case TextureWrapMode.MirrorOnce:
                {
                    int p = ((v % (2 * size)) + 2 * size) % (2 * size);
                    return p < size ? p : 2 * size - 1 - p;
                }
                default:
                    return ((v % size) + size) % size;
            }
        }

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            if (_pixels.Length == 0)
            {
                return default;
            }
            return _pixels[Wrap(y, height, wrapModeV) * width + Wrap(x, width, wrapModeU)];
        }

        /// <summary>
        /// All mip levels share the one full-size pixel array. The mip argument here and in the
        /// other mip overloads is ignored, so every level reads and writes the top image. In Unity
        /// each level has its own smaller pixels.
        /// </summary>
        public Color GetPixel(int x, int y, int mipLevel) => GetPixel(x, y);

        public Color GetPixelBilinear(float u, float v)
        {
            CheckReadable();
            float fx = u * width - 0.5f, fy = v * height - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color a = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), tx);
            Color b = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), tx);
            return Color.Lerp(a, b, ty);
        }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            // Coordinates out of range are dropped here. Unity's SetPixel instead clamps or
            // repeats them according to the wrap mode, as GetPixel does in this stub.
            if (x < 0 || y < 0 || x >= width || y >= height)
            {
                return;
            }
            _pixels[y * width + x] = color;
        }

        public void SetPixel(int x, int y, Color color, int mipLevel) => SetPixel(x, y, color);

        public Color32[] GetPixels32()
        {
            CheckReadable();
            var r = new Color32[_pixels.Length];
            for (int i = 0; i < r.Length; i++)
            {
                r[i] = _pixels[i];
            }
            return r;
        }

        public Color32[] GetPixels32(int miplevel) => GetPixels32();

        public void SetPixels(Color[] colors) => SetPixels(colors, 0);

        public void SetPixels(Color[] colors, int miplevel)
        {
            CheckReadable();
            if (colors == null || colors.Length != _pixels.Length)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            Array.Copy(colors, _pixels, _pixels.Length);
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors) => SetPixels(x, y, blockWidth, blockHeight, colors, 0);

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel)
        {
            CheckReadable();
            for (int j = 0; j < blockHeight; j++)
            {
                for (int i = 0; i < blockWidth; i++)
                {
                    int px = x + i, py = y + j;
                    if (px >= 0 && py >= 0 && px < width && py < height)
                    {
                        _pixels[py * width + px] = colors[j * blockWidth + i];
                    }
                }
            }
        }

        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);

        public void SetPixels32(Color32[] colors, int miplevel)
        {
            CheckReadable();
            if (colors == null || colors.Length != _pixels.Length)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            for (int i = 0; i < _pixels.Length; i++)
            {
                _pixels[i] = colors[i];
            }
        }

        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors, int miplevel = 0)
        {
            var c = new Color[colors.Length];
            for (int i = 0; i < c.Length; i++)
            {
                c[i] = colors[i];
            }
            SetPixels(x, y, blockWidth, blockHeight, c, miplevel);
        }

        /// <summary>
        /// Only the top level is encoded, whatever mipmapCount says, and LoadRawTextureData below
        /// checks only that size. Unity's raw data holds every mip level, one after another.
        /// </summary>
        public byte[] GetRawTextureData()
        {
            CheckReadable();
            return PixelFormat.Encode(_pixels, format);
        }

        /// <summary>
        /// The NativeArray is a copy, so writing to it leaves the texture unchanged. Unity's
        /// generic GetRawTextureData returns a view of the texture's own memory, and writes to it
        /// show after Apply.
        /// </summary>
        public NativeArray<T> GetRawTextureData<T>() where T : struct
        {
            var bytes = GetRawTextureData();
            int size = System.Runtime.InteropServices.Marshal.SizeOf<T>();
            var arr = new T[bytes.Length / size];
            System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(bytes.AsSpan(0, arr.Length * size)).CopyTo(arr);
            return new NativeArray<T>(arr, Allocator.None);
        }

        public void LoadRawTextureData(byte[] data)
        {
            CheckReadable();
            if (data == null || data.Length < _pixels.Length * PixelFormat.BytesPerPixel(format))
            {
                throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            }
            PixelFormat.Decode(data, 0, _pixels, _pixels.Length, format);
        }

        public void LoadRawTextureData<T>(NativeArray<T> data) where T : struct
        {
            LoadRawTextureData(GraphicsBuffer.ToBytes(data.ToArray(), 0, data.Length));
        }

        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            CheckReadable();
            var bytes = GraphicsBuffer.ToBytes(data, 0, data.Length);
            int elem = bytes.Length / Math.Max(1, data.Length);
            PixelFormat.Decode(bytes, sourceDataStartIndex * elem, _pixels, _pixels.Length, format);
        }

        /// <summary>
        /// Returns a copy of the top level, as above, not a view of the requested level's memory as
        /// in Unity.
        /// </summary>
        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct => GetRawTextureData<T>();

        // Reads from RenderTexture.active, as Unity does.
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckReadable();
            var rt = RenderTexture.active;
            // With no active render texture nothing is copied and the texture keeps its pixels.
            // Unity reads from the screen in that case.
            if (rt == null)
            {
                return;
            }
            var src = rt.PixelsForCopy();
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int j = 0; j < h; j++)
            {
                for (int i = 0; i < w; i++)
                {
                    int x = sx + i, y = sy + j, dx = destX + i, dy = destY + j;
                    if (x < 0 || y < 0 || x >= rt.width || y >= rt.height || dx < 0 || dy < 0 || dx >= width || dy >= height)
                    {
                        continue;
                    }
                    _pixels[dy * width + dx] = src[y * rt.width + x];
                }
            }
        }

        public byte[] EncodeToPNG()
        {
            CheckReadable();
            return ImageConversion.EncodeToPNG(this);
        }

        public bool LoadImage(byte[] data) => ImageConversion.LoadImage(this, data, false);
        public bool LoadImage(byte[] data, bool markNonReadable) => ImageConversion.LoadImage(this, data, markNonReadable);

        internal void LoadDecoded(int w, int h, Color[] px, bool markNonReadable)
        {
            base.width = w;
            base.height = h;
            _pixels = px;
            _readable = true;
            if (format != TextureFormat.RGB24 && format != TextureFormat.RGBA32 && format != TextureFormat.ARGB32)
            {
                format = TextureFormat.RGBA32;
            }
            IncrementUpdateCount();
            if (markNonReadable)
            {
                _readable = false;
            }
        }
    }

    public sealed class Texture3D : Texture
    {
        private Color[] _pixels;
        private bool _readable = true;

        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            // mipChain is ignored here, so mipmapCount stays 1 even when a chain is asked for.
            Init(width, height, depth, textureFormat);
        }

        public Texture3D(int width, int height, int depth, GraphicsFormat format, TextureCreationFlags flags)
        {
            Init(width, height, depth, PixelFormat.FromGraphics(format));
        }

        private void Init(int w, int h, int d, TextureFormat f)
        {
            base.width = w;
            base.height = h;
            depth = d;
            format = f;
            _pixels = new Color[Math.Max(0, w * h * d)];
        }

        public int depth { get; private set; }
        public TextureFormat format { get; private set; }
        public override bool isReadable => _readable;

        internal override Color[] PixelsForCopy() => _pixels;

        private void CheckReadable()
        {
            if (!_readable)
            {
                throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
            }
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            IncrementUpdateCount();
            if (makeNoLongerReadable)
            {
                _readable = false;
            }
        }

        public Color GetPixel(int x, int y, int z)
        {
            CheckReadable();
            return _pixels[(z * height + y) * width + x];
        }

        public void SetPixel(int x, int y, int z, Color color)
        {
            CheckReadable();
            _pixels[(z * height + y) * width + x] = color;
        }

        public void SetPixels(Color[] colors) => SetPixels(colors, 0);

        public void SetPixels(Color[] colors, int miplevel)
        {
            CheckReadable();
            if (colors == null || colors.Length != _pixels.Length)
            {
                throw new ArgumentException("Array size must be at least width*height*depth");
            }
            Array.Copy(colors, _pixels, _pixels.Length);
        }

        public Color32[] GetPixels32()
        {
            // Unlike the other accessors in this class, this one does not check readability. Unity
            // throws for a texture that is not readable.
            var r = new Color32[_pixels.Length];
            for (int i = 0; i < r.Length; i++)
            {
                r[i] = _pixels[i];
            }
            return r;
        }

        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);

        public void SetPixels32(Color32[] colors, int miplevel)
        {
            CheckReadable();
            if (colors == null || colors.Length != _pixels.Length)
            {
                throw new ArgumentException("Array size must be at least width*height*depth");
            }
            for (int i = 0; i < _pixels.Length; i++)
            {
                _pixels[i] = colors[i];
            }
        }

        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            CheckReadable();
            var bytes = GraphicsBuffer.ToBytes(data, 0, data.Length);
            int elem = bytes.Length / Math.Max(1, data.Length);
            PixelFormat.Decode(bytes, sourceDataStartIndex * elem, _pixels, _pixels.Length, format);
        }

        public void SetPixelData<T>(NativeArray<T> data, int mipLevel, int sourceDataStartIndex = 0) where T : struct => SetPixelData(data.ToArray(), mipLevel, sourceDataStartIndex);

        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct
        {
            CheckReadable();
            var bytes = PixelFormat.Encode(_pixels, format);
            int size = System.Runtime.InteropServices.Marshal.SizeOf<T>();
            var arr = new T[bytes.Length / size];
            System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(bytes.AsSpan(0, arr.Length * size)).CopyTo(arr);
            return new NativeArray<T>(arr, Allocator.None);
        }
    }

    public class RenderTexture : Texture
    {
        private Color[] _pixels;
        private static readonly List<RenderTexture> Pool = new List<RenderTexture>();

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            base.width = width;
            base.height = height;
            this.depth = depth;
            this.format = format;
            _pixels = new Color[Math.Max(0, width * height)];
        }

        public static RenderTexture active { get; set; }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool isCreated { get; private set; }

        public override int width
        {
            get => base.width;
            set
            {
                base.width = value;
                _pixels = new Color[Math.Max(0, value * height)];
            }
        }

        public override int height
        {
            get => base.height;
            set
            {
                base.height = value;
                _pixels = new Color[Math.Max(0, width * value)];
            }
        }

        internal override Color[] PixelsForCopy() => _pixels;

        public bool Create()
        {
            isCreated = true;
            return true;
        }

        public void Release()
        {
            isCreated = false;
        }

        public bool IsCreated() => isCreated;

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            // Reuse matches only width, height, format and depth, ignoring readWrite. Released
            // textures stay pooled for good. Unity also matches the other descriptor settings and
            // frees temporaries that go unused for a few frames.
            for (int i = 0; i < Pool.Count; i++)
            {
                var rt = Pool[i];
                if (rt != null && rt.width == width && rt.height == height && rt.format == format && rt.depth == depthBuffer)
                {
                    Pool.RemoveAt(i);
                    return rt;
                }
            }
            return new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer" };
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !Pool.Contains(temp))
            {
                Pool.Add(temp);
            }
        }

        // Copies pixels from another texture, nearest sample when sizes differ; Graphics.Blit uses it.
        internal void CopyFrom(Texture source)
        {
            var src = source?.PixelsForCopy();
            if (src == null || source.width <= 0 || source.height <= 0)
            {
                return;
            }
            for (int y = 0; y < height; y++)
            {
                int sy = Math.Min(source.height - 1, y * source.height / Math.Max(1, height));
                for (int x = 0; x < width; x++)
                {
                    int sx = Math.Min(source.width - 1, x * source.width / Math.Max(1, width));
                    _pixels[y * width + x] = src[sy * source.width + sx];
                }
            }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public Bounds bounds => new Bounds(new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null)
            {
                return null;
            }
            // pivot is given relative to the rect (0..1) and stored in pixels, as Unity does
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                border = border,
                name = ""
            };
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null)
            {
                throw new ArgumentNullException(nameof(tex));
            }
            if (data == null || data.Length == 0)
            {
                return false;
            }
            try
            {
                // Only PNG data is decoded, so JPG data, which Unity's LoadImage also accepts,
                // makes this return false.
                if (!Png.TryDecode(data, out int w, out int h, out Color[] px))
                {
                    return false;
                }
                tex.LoadDecoded(w, h, px, markNonReadable);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            // This path skips the readability check that Texture2D.EncodeToPNG makes. Unity
            // requires a readable texture here too.
            return Png.Encode(tex.width, tex.height, tex.PixelsForCopy());
        }
    }

    public static class ScreenCapture
    {
        // Nothing is rendered, so the screen is empty: the target keeps its pixels.
        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture)
        {
        }
    }

    // PNG reader and writer (8-bit gray, gray+alpha, RGB, RGBA and palette images; 16-bit channels read as their high byte).
    internal static class Png
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static bool TryDecode(byte[] data, out int width, out int height, out Color[] pixels)
        {
            width = height = 0;
            pixels = null;
            if (data.Length < 8)
            {
                return false;
            }
            for (int i = 0; i < 8; i++)
            {
                if (data[i] != Signature[i])
                {
                    return false;
                }
            }
            int pos = 8, bitDepth = 0, colorType = 0, interlace = 0;
            byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            while (pos + 8 <= data.Length)
            {
                int len = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int body = pos + 8;
                if (type == "IHDR")
                {
                    width = (data[body] << 24) | (data[body + 1] << 16) | (data[body + 2] << 8) | data[body + 3];
                    height = (data[body + 4] << 24) | (data[body + 5] << 16) | (data[body + 6] << 8) | data[body + 7];
                    bitDepth = data[body + 8];
                    colorType = data[body + 9];
                    interlace = data[body + 12];
                }
                else if (type == "PLTE")
                {
                    palette = new byte[len];
                    Array.Copy(data, body, palette, 0, len);
                }
                else if (type == "tRNS")
                {
                    trns = new byte[len];
                    Array.Copy(data, body, trns, 0, len);
                }
                else if (type == "IDAT")
                {
                    idat.Write(data, body, len);
                }
                else if (type == "IEND")
                {
                    break;
                }
                pos = body + len + 4;
            }
            // Interlaced PNGs are rejected, so LoadImage returns false for them, while Unity loads
            // them.
            if (width <= 0 || height <= 0 || interlace != 0)
            {
                return false;
            }
            int channels;
            switch (colorType)
            {
                case 0: channels = 1; break;
                case 2: channels = 3; break;
                case 3: channels = 1; break;
                case 4: channels = 2; break;
                case 6: channels = 4; break;
                default: return false;
            }
            int bitsPerPixel = channels * bitDepth;
            int stride = (width * bitsPerPixel + 7) / 8;
            int bpp = Math.Max(1, bitsPerPixel / 8);
            byte[] raw;
            idat.Position = 2; // zlib header
            using (var z = new DeflateStream(idat, CompressionMode.Decompress))
            using (var outS = new MemoryStream())
            {
                z.CopyTo(outS);
                raw = outS.ToArray();
            }
            var cur = new byte[stride];
            var prev = new byte[stride];
            pixels = new Color[width * height];
            int rp = 0;
            for (int y = 0; y < height; y++)
            {
                if (rp + 1 + stride > raw.Length)
                {
                    return false;
                }
                int filter = raw[rp++];
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? cur[i - bpp] : 0;
                    int b = prev[i];
                    int c = i >= bpp ? prev[i - bpp] : 0;
                    int x = raw[rp + i];
                    switch (filter)
                    {
                        case 1: x += a; break;
                        case 2: x += b; break;
                        case 3: x += (a + b) / 2; break;
                        case 4:
                        {
                            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                            x += pa <= pb && pa <= pc ? a : (pb <= pc ? b : c);
                            break;
                        }
                    }
                    cur[i] = (byte)x;
                }
                rp += stride;
                // PNG rows go top-down; Unity textures start at the bottom row.
                int row = height - 1 - y;
                for (int px = 0; px < width; px++)
                {
                    pixels[row * width + px] = Sample(cur, px, colorType, bitDepth, channels, palette, trns);
                }
                var t = prev;
                prev = cur;
                cur = t;
            }
            return true;
        }

        private static int Chan(byte[] row, int px, int ch, int channels, int bitDepth)
        {
            if (bitDepth == 8)
            {
                return row[px * channels + ch];
            }
            if (bitDepth == 16)
            {
                return row[(px * channels + ch) * 2];
            }
            int bit = (px * channels + ch) * bitDepth;
            int v = (row[bit / 8] >> (8 - bitDepth - bit % 8)) & ((1 << bitDepth) - 1);
            return v;
        }

        private static Color Sample(byte[] row, int px, int colorType, int bitDepth, int channels, byte[] palette, byte[] trns)
        {
            float scale = bitDepth < 8 ? 255f / ((1 << bitDepth) - 1) : 1f;
            switch (colorType)
            {
                case 0:
                {
                    float g = Chan(row, px, 0, 1, bitDepth) * scale / 255f;
                    return new Color(g, g, g, 1f);
                }
                case 2:
                    return new Color(Chan(row, px, 0, 3, bitDepth) / 255f, Chan(row, px, 1, 3, bitDepth) / 255f, Chan(row, px, 2, 3, bitDepth) / 255f, 1f);
                case 3:
                {
                    int i = Chan(row, px, 0, 1, bitDepth);
                    if (palette == null || i * 3 + 2 >= palette.Length)
                    {
                        return new Color(0f, 0f, 0f, 1f);
                    }
                    float a = trns != null && i < trns.Length ? trns[i] / 255f : 1f;
                    return new Color(palette[i * 3] / 255f, palette[i * 3 + 1] / 255f, palette[i * 3 + 2] / 255f, a);
                }
                case 4:
                {
                    float g = Chan(row, px, 0, 2, bitDepth) / 255f;
                    return new Color(g, g, g, Chan(row, px, 1, 2, bitDepth) / 255f);
                }
                default:
                    return new Color(Chan(row, px, 0, 4, bitDepth) / 255f, Chan(row, px, 1, 4, bitDepth) / 255f, Chan(row, px, 2, 4, bitDepth) / 255f, Chan(row, px, 3, 4, bitDepth) / 255f);
            }
        }

        public static byte[] Encode(int width, int height, Color[] pixels)
        {
            var raw = new byte[height * (1 + width * 4)];
            int o = 0;
            for (int y = height - 1; y >= 0; y--)
            {
                raw[o++] = 0;
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[y * width + x];
                    raw[o++] = c.r;
                    raw[o++] = c.g;
                    raw[o++] = c.b;
                    raw[o++] = c.a;
                }
            }
            var z = new MemoryStream();
            z.WriteByte(0x78);
            z.WriteByte(0x9C);
            using (var d = new DeflateStream(z, CompressionMode.Compress, true))
            {
                d.Write(raw, 0, raw.Length);
            }
            uint adler = Adler32(raw);
            z.WriteByte((byte)(adler >> 24));
            z.WriteByte((byte)(adler >> 16));
            z.WriteByte((byte)(adler >> 8));
            z.WriteByte((byte)adler);

            var png = new MemoryStream();
            png.Write(Signature, 0, 8);
            var ihdr = new byte[13];
            Be(ihdr, 0, (uint)width);
            Be(ihdr, 4, (uint)height);
            ihdr[8] = 8;
            ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Be(byte[] b, int o, uint v)
        {
            b[o] = (byte)(v >> 24);
            b[o + 1] = (byte)(v >> 16);
            b[o + 2] = (byte)(v >> 8);
            b[o + 3] = (byte)v;
        }

        private static void Chunk(Stream s, string type, byte[] body)
        {
            var head = new byte[8];
            Be(head, 0, (uint)body.Length);
            var t = System.Text.Encoding.ASCII.GetBytes(type);
            Array.Copy(t, 0, head, 4, 4);
            s.Write(head, 0, 8);
            s.Write(body, 0, body.Length);
            var crcData = new byte[4 + body.Length];
            Array.Copy(t, crcData, 4);
            Array.Copy(body, 0, crcData, 4, body.Length);
            var crc = new byte[4];
            Be(crc, 0, Crc32(crcData));
            s.Write(crc, 0, 4);
        }

        private static uint[] _crcTable;

        private static uint Crc32(byte[] data)
        {
            if (_crcTable == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++)
                    {
                        c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    }
                    t[n] = c;
                }
                _crcTable = t;
            }
            uint crc = 0xFFFFFFFFu;
            foreach (var b in data)
            {
                crc = _crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            return crc ^ 0xFFFFFFFFu;
        }

        private static uint Adler32(byte[] data)
        {
            uint a = 1, b = 0;
            foreach (var x in data)
            {
                a = (a + x) % 65521;
                b = (b + a) % 65521;
            }
            return (b << 16) | a;
        }
    }
}
