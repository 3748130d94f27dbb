using System;
using System.Collections.Generic;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent;

/// <summary>
/// The small pictures shown in the Ascent list, all of them read out of what the game already has
/// instead of more files of their own:
///   - the items come from the item database, by the name they have in game,
///   - the badges, the ladder, the ghost and the tumbleweed are read straight out of the game's own
///     asset files.
/// A picture that will not read comes back null.
/// </summary>
internal static class FinalAscentIcons
{
    private const string Tag = "[FinalAscent]";

    // every sprite made, by its key and tone; null for one that would not read
    private static readonly Dictionary<string, Sprite> _made = new(StringComparer.Ordinal);

    // one table of every file the shelves are, and in it everything in the file that is a picture
    private static readonly Dictionary<string, Dictionary<string, long>> _shelves =
        new(StringComparer.OrdinalIgnoreCase);

    private const string BadgeFile = "sharedassets3.assets";
    private const int TextureClass = 28;

    // The mip that is kept of the pictures read from disk: the smallest one not smaller than this, so the
    // card still takes it down further instead of it coming up soft.
    private const int Enough = 128;

    // The file the ghost and the tumbleweed are read from.
    private const string GhostFile = "resources.assets";

    // The ladder's picture in the badge file.
    private const string LadderName = "Reticle_Ladder";

    // ---- the game's own items --------------------------------------------------------------------

    internal static Sprite Thing(string name, float gain = 1f, float grey = 0f)
        { return Cut("g:" + name, gain, grey,
            delegate { return ThingFace(name); }); }

    // one of the game's own items (or of this mod's), with its picture cracked across it.
    // Null when the item is not in the game at all.
    internal static Sprite Cracked(string name)
        { return Cut("cracked:" + name, 1f, 0f,
            delegate { return CrackFace(ThingFace(name)); }); }

    // ---- the lines drawn over a picture ---------------------------------------------------------
    //
    // Five wobbly lines, the same five every time. Each is its width at the start, its width at the end,
    // and then the points it runs through. The lines are only where the picture itself has some, so the
    // clear part around it stays clear.

    private static readonly float[][] Cracks =
    {
        new[] { 0.02f, 0.008f, 0.58f, 0.4f, 0.48f, 0.28f, 0.42f, 0.17f, 0.36f, 0.1f },
        new[] { 0.018f, 0.008f, 0.58f, 0.4f, 0.7f, 0.36f, 0.8f, 0.3f },
        new[] { 0.02f, 0.008f, 0.58f, 0.4f, 0.55f, 0.54f, 0.62f, 0.66f, 0.58f, 0.8f },
        new[] { 0.018f, 0.007f, 0.58f, 0.4f, 0.44f, 0.47f, 0.3f, 0.46f, 0.2f, 0.52f },
        new[] { 0.012f, 0.006f, 0.55f, 0.54f, 0.46f, 0.62f, 0.4f, 0.7f },
    };

    private static readonly Color CrackInk = new Color(0.16f, 0.26f, 0.4f, 1f);

    private static Texture2D CrackFace(Texture2D src)
    {
        if (src == null) return null;
        // Compressed icons are first copied out through Tone so that their pixels can be read.
        var dots = Readable(src);
        var px = dots.GetPixels32();
        var w = dots.width; var h = dots.height;
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var i = y * w + x;
                if (px[i].a < 40) continue; // what is not there, the line is not over either
                // These are pixel centres. v is flipped because texture rows run from the bottom,
                // while the points in Cracks are measured from the top.
                var u = (x + 0.5f) / w; var v = 1f - (y + 0.5f) / h;
                var line = 0f;
                var highlight = 0f;
                foreach (var wire in Cracks)
                {
                    var half = wire[1];
                    // This is the number of points in the line: 10 floats give 4 points and so 3
                    // pieces.
                    var bite = (wire.Length - 2) / 2;
                    for (var s = 0; s < bite - 1; s++)
                    {
                        var ax = wire[2 + s * 2]; var ay = wire[3 + s * 2];
                        var bx = wire[4 + s * 2]; var by = wire[5 + s * 2];
                        var along = Along(u, v, ax, ay, bx, by);
                        var gone = ax + (bx - ax) * along - u; var drop = ay + (by - ay) * along - v;
                        var dist = Mathf.Sqrt(gone * gone + drop * drop);
                        // (s + along) / (bite - 1) runs from 0 to 1 over the whole line, so the
                        // width narrows from wire[0] at the first point to wire[1] at the last. It
                        // is halved because dist is measured from the middle of the line.
                        var width = Mathf.Lerp(wire[0], half, (s + along) / (bite - 1)) * 0.5f;
                        // The line, and a wider, lighter band around it on one side only, which is the
                        // light falling across it.
                        line = Mathf.Max(line, Mathf.Clamp01((width - dist) * w + 0.5f));
                        // Only pixels to the right of, or below, their nearest point on the piece
                        // get the light.
                        var shine = gone < 0f || drop < 0f ? 1f : 0f;
                        highlight = Mathf.Max(highlight, Mathf.Clamp01((width * 2.2f - dist) * w * 0.5f) * shine);
                    }
                }
                var c = (Color)px[i];
                // The highlight is taken back where the line itself is drawn, so the light stays
                // beside it.
                c = Color.Lerp(c, Color.white, highlight * 0.45f * (1f - line));
                c = Color.Lerp(c, CrackInk, line * 0.9f);
                // The source's alpha is put back, so the opaque ink never fills in a see-through
                // edge.
                c.a = px[i].a / 255f;
                px[i] = c;
            }
        return Made(w, h, px, src.name + " (cracked)");
    }

    private static float Along(float px, float py, float ax, float ay, float bx, float by)
    {
        var dx = bx - ax; var dy = by - ay;
        var len = dx * dx + dy * dy;
        // A piece of no length counts from its start point.
        if (len <= 0f) return 0f;
        // The clamp keeps the nearest point on the piece, not on the line through it.
        return Mathf.Clamp01(((px - ax) * dx + (py - ay) * dy) / len);
    }

    // ---- the unlocks' own pictures --------------------------------------------------------------

    // One unlock's badge, read out of the badge file and toned as asked.
    internal static Sprite Badge(string name, float gain = 1f, float grey = 0f)
        { return Cut("a:" + name, gain, grey,
            delegate { return BadgeFace(name); }); }

    // ---- the tumbleweed -------------------------------------------------------------------------

    // The tumbleweed, out of the game's resources.assets.
    internal static Sprite Tumbleweed()
        { return Cut("r:tumbleweed", 1f, 0f,
            delegate { return DiskFace(GhostFile, "tumbleweed"); }); }

    // One mod's own picture for its badge, for the ones that have one; null for the others.
    internal static Sprite Own(string key)
    {
        var b = FinalAscentBadges.Of(key);
        // With no image nothing is cached, so this check runs on every call.
        if (b == null || b.Image == null) return null;
        return Cut("o:" + key, 1f, 0f,
            delegate { return FinalAscentBadges.Picture(b.Image); });
    }

    // ---- the ghost ------------------------------------------------------------------------------

    // The ghost's picture out of resources.assets, with every colour taken out of it and stood upright.
    internal static Sprite Ghost()
        { return Cut("ghost", 1f, 0f,
            delegate { return Upright(Pale(DiskFace(GhostFile, "ghost"))); }); }

    // The ladder out of the badge file: as it is, or turned a quarter when sideways. Never toned.
    internal static Sprite Ruler(bool sideways)
    {
        if (!sideways) return Cut("ruler", 1f, 0f,
            delegate { return DiskFace(BadgeFile, LadderName); });
        // the side of the one this mod already has, which is nothing but a turn of its own file
        return Cut("ruler-side", 1f, 0f, delegate { return Upright(DiskFace(BadgeFile, LadderName)); });
    }

    // The scout's head badge.
    internal static Sprite Head() { return Badge("ScoutIcon"); }

    // A grey copy of a picture, a quarter brighter than it was.
    private static Texture2D Pale(Texture2D src)
    {
        if (src == null) return null;
        var c = Readable(src).GetPixels32();
        for (var i = 0; i < c.Length; i++)
        {
            var p = c[i];
            // Luma weights, raised by a quarter and clamped: pure red at 255 gives 95, and white
            // stays at 255.
            var grey = (byte)Mathf.Clamp((0.299f * p.r + 0.587f * p.g + 0.114f * p.b) * 1.25f, 0f, 255f);
            c[i] = new Color32(grey, grey, grey, p.a);
        }
        // A ghost is pale, not black: a picture drawn dark reads as a shadow.
        return Made(src.width, src.height, c, src.name + " (hell)");
    }

    // A copy of a picture turned a quarter: the width and the height are swapped once, here, and nowhere
    // else asks which way the picture points.
    private static Texture2D Upright(Texture2D src)
    {
        if (src == null) return null;
        var c = Readable(src).GetPixels32();
        var w = src.width; var h = src.height;
        var d = new Color32[c.Length];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
                d[(w - 1 - x) * h + y] = c[y * w + x];
        // The new picture is h wide and w high.
        return Made(h, w, d, src.name + " (aufrecht)");
    }

    private static Texture2D Made(int w, int h, Color32[] dots, string name)
    {
        var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name, hideFlags = HideFlags.HideAndDontSave };
        t.SetPixels32(dots);
        // Apply with makeNoLongerReadable false keeps the pixels readable. As RGBA32, the texture
        // then passes Readable as it is, so Pale and Upright can follow one another without
        // another copy.
        t.Apply(false, false);
        t.filterMode = FilterMode.Bilinear;
        t.wrapMode = TextureWrapMode.Clamp;
        return t;
    }

    // The picture itself when its pixels can be read as they are, otherwise a copy of it that can.
    private static Texture2D Readable(Texture2D src)
    {
        // These three formats are taken as they are. Every other format, the compressed ones among
        // them, gets a copy.
        if (src.format == TextureFormat.RGBA32 || src.format == TextureFormat.ARGB32 || src.format == TextureFormat.RGB24)
            return src;
        return Tone(src, 1f, 0f); // any other format is converted to RGBA32 by the same blit
    }

    // ---- the little bubble -----------------------------------------------------------------------
    // A small glass bubble in blue: a band of interference near its edge, a darker edge wire, one white
    // shine at the top left and a smaller one at the bottom right. Clear outside the disc.

    internal static Sprite Bubble() { return Cut("d:bubble", 1f, 0f, BubbleFace); }

    private static Texture2D BubbleFace()
    {
        var size = Enough;
        var pixels = new Texture2D(size, size, TextureFormat.RGBA32, false);
        var c = new Color[size * size];
        var deep = new Color(0.16f, 0.38f, 0.52f, 1f);  // the deep blue of the edge
        var light = new Color(0.55f, 0.86f, 0.98f, 1f); // the light blue of the body
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                // u and v run from -1 to 1 across the pixel centres.
                var u = (x + 0.5f) / size * 2f - 1f;
                var v = (y + 0.5f) / size * 2f - 1f;
                var dist = Mathf.Sqrt(u * u + v * v);
                // The disc's edge fades over about one pixel, since one pixel is 1/64 of dist
                // here.
                var disc = Mathf.Clamp01((1f - dist) * size * 0.5f);
                if (disc <= 0f) { c[y * size + x] = new Color(0f, 0f, 0f, 0f); continue; }
                var band = Step(0.70f, 0.90f, dist);     // band of interference
                var wire = Step(0.90f, 0.93f, dist);     // the edge wire
                // Texture rows run from the bottom, so v at 0.40 is near the top and u at -0.38 is
                // to the left.
                var shine = 1f - Step(0.08f, 0.26f, Mathf.Sqrt((u + 0.38f) * (u + 0.38f) + (v - 0.40f) * (v - 0.40f)));
                var inShine = 1f - Step(0.03f, 0.10f, Mathf.Sqrt((u - 0.30f) * (u - 0.30f) + (v + 0.42f) * (v + 0.42f)));
                var col = Color.Lerp(light, Color.white, band * 0.55f);
                col = Color.Lerp(col, deep, wire);
                col = Color.Lerp(col, Color.white, Mathf.Clamp01(shine + inShine * 0.8f));
                // The body is 0.35 opaque, and grows more opaque toward the band and the wire.
                col.a = Mathf.Clamp01(0.35f + band * 0.65f + wire + shine + inShine) * disc;
                c[y * size + x] = col;
            }
        pixels.SetPixels(c);
        pixels.Apply(false, false);
        return pixels;
    }

    // how far up the half of the smoothstep at 'from..to' the value is, for the rings above
    private static float Step(float from, float to, float t)
    {
        // Every call here gives from below to, so this never divides by zero.
        var x = Mathf.Clamp01((t - from) / (to - from));
        return x * x * (3f - 2f * x);
    }

    // ==================================================================================================
    // ---- the pictures themselves ----------------------------------------------------------------
    // ==================================================================================================

    // The one place a picture is read out of and kept for good. A picture that will not read comes back
    // null, and what a null picture is drawn as is decided where it is drawn.
    private static Sprite Cut(string key, float gain, float grey, Func<Texture2D> get)
    {
        // Tones are rounded to two places in the key, so a gain of 1.004 and a gain of 1 share one
        // entry. Thing("X", 0.6f) keys as "g:X|0.60|0.00".
        key = key + "|" + gain.ToString("0.00") + "|" + grey.ToString("0.00");
        if (_made.TryGetValue(key, out var cached)) return cached;
        Sprite made = null;
        Texture2D face = null;
        // A throw while reading is logged and ends as a null entry, like any other miss.
        try { face = get(); }
        catch (Exception e) { Plugin.Log.LogWarning(Tag + " Icon '" + key + "' unreadable (" + e.Message + ")."); }
        if (face != null)
        {
            if (gain != 1f || grey != 0f) face = Tone(face, gain, grey);
            made = Sprite.Create(face, new Rect(0f, 0f, face.width, face.height), new Vector2(0.5f, 0.5f));
            made.hideFlags = HideFlags.HideAndDontSave;
        }
        // A null is kept too, so a picture that would not read is not tried again, and its warning
        // is written once per key.
        _made[key] = made;
        return made;
    }

    // An item's own icon, by the name its object has in game, so a game change that renames one of them
    // shows up here.
    private static Texture2D ThingFace(string name)
    {
        var db = SingletonAsset<ItemDatabase>.Instance;
        if (db == null || db.itemLookup == null) return null;
        foreach (var kv in db.itemLookup)
        {
            var item = kv.Value;
            if (item == null || item.gameObject == null || item.UIData == null) continue;
            // Names match without case, and the first item that matches in the lookup's order
            // wins.
            if (!string.Equals(item.gameObject.name, name, StringComparison.OrdinalIgnoreCase)) continue;
            return item.UIData.icon;
        }
        Plugin.Log.LogWarning(Tag + " Item '" + name + "' is not in the item database.");
        return null;
    }

    // One badge, by its name in the badge file.
    private static Texture2D BadgeFace(string name) { return DiskFace(BadgeFile, name); }

    // One picture of a shelf file, as the texture the file holds it in, read out of the file itself.
    private static Texture2D DiskFace(string fileName, string name)
    {
        // Root is set before each read, so files are looked for under the game's data folder.
        FinalAscentDiskFile.Root = Application.dataPath;
        var file = FinalAscentDiskFile.Get(fileName);
        var path = Shelf(fileName, file, name);
        // Shelf gives 0 for a name it does not have.
        if (path == 0) { Plugin.Log.LogWarning(Tag + " Image '" + name + "' is not in " + fileName + "."); return null; }
        var dict = file.Read(path);
        int w = FinalAscentDiskData.I(dict, "m_Width"), h = FinalAscentDiskData.I(dict, "m_Height");
        var format = FinalAscentDiskData.I(dict, "m_TextureFormat");
        var mips = FinalAscentDiskData.I(dict, "m_MipCount");
        // The first mip that is not smaller than Enough, stepping down from the biggest.
        var at = 0;
        while (at + 1 < mips && Cost(w >> (at + 1), h >> (at + 1), format) > 0 && (w >> (at + 1)) >= Enough) at++;
        long skip = 0; // the mips missing from the front of what is there
        // For DXT5 at 512 by 512 that is 262144 and 65536 bytes, so skip is 327680, and the 128
        // mip after them is 16384 bytes long.
        for (var i = 0; i < at; i++) skip += Cost(w >> i, h >> i, format);
        var length = Cost(w >> at, h >> at, format);
        // A format whose size is not known here gets the whole texture at full size.
        if (length <= 0) { at = 0; skip = 0; length = 0; }
        var data = FinalAscentDiskData.Bytes(dict, "image data");
        // No bytes inside the asset means the pixels sit in a separate stream file. Only the
        // chosen mip is read from it, or the whole size when the format is unknown.
        if (data.Length == 0)
        {
            var sd = FinalAscentDiskData.Map(dict, "m_StreamData");
            var offset = FinalAscentDiskData.L(sd, "offset");
            var size = FinalAscentDiskData.L(sd, "size");
            data = FinalAscentDiskFile.Stream(FinalAscentDiskData.S(sd, "path"),
                offset + skip, length > 0 ? length : size - skip);
        }
        else if (skip > 0)
        {
            // Bytes held inside the asset are cut down to the one mip, because the texture below
            // is made without mips.
            var rest = new byte[length];
            Array.Copy(data, skip, rest, 0, length);
            data = rest;
        }
        // The size is the chosen mip's. An m_ColorSpace of 0 makes the texture linear, and any
        // other value makes it sRGB.
        var t = new Texture2D(w >> at, h >> at, (TextureFormat)format,
            false, FinalAscentDiskData.I(dict, "m_ColorSpace") == 0) { name = "FinalAscent_" + name, hideFlags = HideFlags.HideAndDontSave };
        t.LoadRawTextureData(data);
        t.Apply(false, false);
        t.filterMode = FilterMode.Bilinear;
        t.wrapMode = TextureWrapMode.Clamp;
        return t;
    }

    // The path id of one image in one shelf file, by its name: the table of each file's pictures, made once
    // and kept.
    private static long Shelf(string fileName, FinalAscentDiskFile file, string name)
    {
        // Each file's table is built the first time it is asked for and kept, even when empty.
        // Names match without case, and a name that appears twice keeps the last one.
        if (!_shelves.TryGetValue(fileName, out var table))
        {
            table = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            _shelves[fileName] = table;
            foreach (var kv in file.Objects)
            {
                // Only objects of TextureClass are indexed.
                if (kv.Value.ClassId != TextureClass) continue;
                try { var n = FinalAscentDiskData.S(file.ReadHead(kv.Key, "m_Name"), "m_Name");
                    if (!string.IsNullOrEmpty(n)) table[n] = kv.Key; }
                catch (Exception) { /* one picture that will not read is not the whole table */ }
            }
        }
        return table.TryGetValue(name, out var path) ? path : 0;
    }

    // The size of one level of a texture in the file, in the formats these pictures are in; 0 for any
    // other format.
    private static long Cost(int wide, int high, int kind)
    {
        // The smallest mips still count as one pixel, and so as one whole block.
        wide = Mathf.Max(1, wide); high = Mathf.Max(1, high);
        switch (kind)
        {
            // Blocks are 4 by 4 and rounded up, so DXT1 at 130 by 130 is 33 by 33 blocks, which is
            // 8712 bytes.
            case 10: return ((long)((wide + 3) / 4)) * ((high + 3) / 4) * 8; // DXT1
            case 12: case 25: return ((long)((wide + 3) / 4)) * ((high + 3) / 4) * 16; // DXT5 / BC7
            case 3: return (long)wide * high * 3;
            case 4: return (long)wide * high * 4;
            case 5: return (long)wide * high * 4;
            default: return 0;
        }
    }

    // A readable copy of a picture, toned: gain is how much brighter the picture gets, grey how much of
    // every colour is taken out of it.
    private static Texture2D Tone(Texture2D src, float gain, float grey)
    {
        var rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        var prev = RenderTexture.active;
        Graphics.Blit(src, rt);
        // ReadPixels reads from the active render texture, so this one is made active first and
        // the one before is put back after.
        RenderTexture.active = rt;
        var copy = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false) { name = src.name + " (gedreht)", hideFlags = HideFlags.HideAndDontSave };
        copy.ReadPixels(new Rect(0f, 0f, src.width, src.height), 0, 0);
        RenderTexture.active = prev;
        // Every GetTemporary needs its ReleaseTemporary, or the pool keeps the texture.
        RenderTexture.ReleaseTemporary(rt);
        var px = copy.GetPixels32();
        for (var i = 0; i < px.Length; i++)
        {
            var p = px[i];
            // Fully clear pixels are left as they are.
            if (p.a == 0f) continue;
            var r = (float)p.r; var g = (float)p.g; var b = (float)p.b;
            if (grey > 0f)
            {
                var gray = 0.299f * r + 0.587f * g + 0.114f * b;
                // A grey of 1 makes the pixel its luma, and 0.5 goes halfway there. After that, a
                // gain of 0.5 turns 200 into 100, and a gain of 2 clamps it at 255.
                r += (gray - r) * grey; g += (gray - g) * grey; b += (gray - b) * grey;
            }
            px[i] = new Color32((byte)Mathf.Clamp(r * gain, 0f, 255f), (byte)Mathf.Clamp(g * gain, 0f, 255f),
                (byte)Mathf.Clamp(b * gain, 0f, 255f), p.a);
        }
        copy.SetPixels32(px); copy.Apply(false, false);
        copy.filterMode = FilterMode.Bilinear; copy.wrapMode = TextureWrapMode.Clamp;
        return copy;
    }
}
