/*
 * Builds small icon sprites at runtime from point-in-shape tests instead of image assets. Each
 * accessor passes Draw a cache key and a predicate over normalized coordinates (0 to 1, origin
 * bottom-left). Draw samples the predicate 16 times per pixel of a 96x96 texture to get
 * anti-aliased alpha, then wraps the texture in a sprite and caches it by key. Shapes are combined
 * with boolean operators from a few primitives: boxes, discs, rounded strokes and triangles. The
 * cache is a plain static dictionary, and Texture2D and Sprite creation belong on Unity's main
 * thread.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent;

// Vector glyphs rendered to small white alpha textures.
internal static class FinalAscentGlyphs
{
    private const int Size = 96;
    /// <summary>
    /// Cache keyed by the string given to Draw. Keys must differ per shape, because a repeated key
    /// returns whichever shape was drawn first under it.
    /// </summary>
    private static readonly Dictionary<string, Sprite> Made = new();

    internal static Sprite Gear() => Draw("gear", GearShape);
    internal static Sprite Map() => Draw("map", MapShape);
    /// <summary>
    /// Export and Import share the same tray and differ only in arrow direction.
    /// </summary>
    internal static Sprite Export() => Draw("export", p => Tray(p) || Arrow(p, true));
    internal static Sprite Import() => Draw("import", p => Tray(p) || Arrow(p, false));
    internal static Sprite Folder() => Draw("folder", FolderShape);
    internal static Sprite Trash() => Draw("trash", TrashShape);
    internal static Sprite Bulb() => Draw("bulb", BulbShape);
    internal static Sprite Warn() => Draw("warn", WarnShape);
    internal static Sprite Refresh() => Draw("refresh", RefreshShape);
    /// <summary>
    /// Crescent: the main disc minus a smaller disc shifted up and to the right.
    /// </summary>
    internal static Sprite Moon() => Draw("moon", p => Disc(p, 0.50f, 0.50f, 0.36f) && !Disc(p, 0.66f, 0.64f, 0.30f));
    internal static Sprite Sun() => Draw("sun", SunShape);
    internal static Sprite Star() => Draw("star", p => StarShape(p, 0.44f));
    /// <summary>
    /// Ring outline: the full star minus a concentric star of radius 0.29, so the band's thickness
    /// follows from 0.44 - 0.29.
    /// </summary>
    internal static Sprite StarOutline() => Draw("star-outline", p => StarShape(p, 0.44f) && !StarShape(p, 0.29f));
    internal static Sprite Check() => Draw("check", p => Stroke(p, new Vector2(0.16f, 0.52f), new Vector2(0.40f, 0.27f), 0.09f) || Stroke(p, new Vector2(0.40f, 0.27f), new Vector2(0.85f, 0.75f), 0.09f));
    internal static Sprite Calendar() => Draw("calendar", CalendarShape);
    internal static Sprite Pen() => Draw("pen", p => Stroke(p, new Vector2(0.30f, 0.30f), new Vector2(0.78f, 0.78f), 0.10f) || Triangle(p, new Vector2(0.14f, 0.14f), new Vector2(0.30f, 0.20f), new Vector2(0.20f, 0.30f)));
    internal static Sprite UpDown() => Draw("updown", p => Box(p, 0.44f, 0.20f, 0.56f, 0.80f) || Triangle(p, new Vector2(0.20f, 0.62f), new Vector2(0.80f, 0.62f), new Vector2(0.50f, 0.92f)) || Triangle(p, new Vector2(0.20f, 0.38f), new Vector2(0.80f, 0.38f), new Vector2(0.50f, 0.08f)));
    internal static Sprite Height() => Draw("height", HeightShape);
    /// <summary>
    /// Swapping x and y mirrors the height glyph across the diagonal, so its vertical bars and
    /// arrows become horizontal.
    /// </summary>
    internal static Sprite Length() => Draw("length", p => HeightShape(new Vector2(p.y, p.x)));
    private static bool HeightShape(Vector2 p) => Box(p, 0.20f, 0.86f, 0.80f, 0.94f) || Box(p, 0.20f, 0.06f, 0.80f, 0.14f) || Box(p, 0.46f, 0.30f, 0.54f, 0.70f) || Triangle(p, new Vector2(0.30f, 0.62f), new Vector2(0.70f, 0.62f), new Vector2(0.50f, 0.82f)) || Triangle(p, new Vector2(0.30f, 0.38f), new Vector2(0.70f, 0.38f), new Vector2(0.50f, 0.18f));
    internal static Sprite Mountain() => Draw("mountain", p => Triangle(p, new Vector2(0.04f, 0.16f), new Vector2(0.66f, 0.16f), new Vector2(0.35f, 0.84f)) || Triangle(p, new Vector2(0.36f, 0.16f), new Vector2(0.96f, 0.16f), new Vector2(0.67f, 0.60f)));
    internal static Sprite Blocks() => Draw("blocks", p => Box(p, 0.10f, 0.12f, 0.90f, 0.32f) || Box(p, 0.20f, 0.38f, 0.80f, 0.58f) || Box(p, 0.30f, 0.64f, 0.70f, 0.84f));
    internal static Sprite Plus() => Draw("plus", p => Box(p, 0.44f, 0.18f, 0.56f, 0.82f) || Box(p, 0.18f, 0.44f, 0.82f, 0.56f));
    internal static Sprite Cross() => Draw("cross", p => Stroke(p, new Vector2(0.24f, 0.24f), new Vector2(0.76f, 0.76f), 0.08f) || Stroke(p, new Vector2(0.24f, 0.76f), new Vector2(0.76f, 0.24f), 0.08f));
    internal static Sprite Copy() => Draw("copy", CopyShape);
    internal static Sprite Paste() => Draw("paste", PasteShape);

    private static Sprite Draw(string key, System.Func<Vector2, bool> inside)
    {
        // Unity's overloaded null check treats a destroyed sprite as null, so a destroyed entry is
        // redrawn and replaced.
        if (Made.TryGetValue(key, out var sprite) && sprite != null) return sprite;
        // HideAndDontSave keeps the texture out of the hierarchy, out of scene saves and out of
        // unused-asset unloading.
        var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
        var pixels = new Color32[Size * Size];
        const int supersample = 4;
        const float step = 1f / supersample;
        for (var y = 0; y < Size; y++)
        {
            for (var x = 0; x < Size; x++)
            {
                var count = 0;
                for (var i = 0; i < supersample * supersample; i++)
                {
                    // Column i % 4 and row i / 4 place a 4x4 grid inside the pixel, and step / 2
                    // centres each sample in its cell. For pixel x = 0 the sample x values are
                    // 0.125/96, 0.375/96, 0.625/96 and 0.875/96.
                    var p = new Vector2((x + step / 2f + step * (i % supersample)) / Size, (y + step / 2f + step * (i / supersample)) / Size);
                    if (inside(p)) count++;
                }
                // Alpha is the covered fraction of samples, with integer division truncating. 16
                // hits give 255 and 8 hits give 8*255/16 = 127. The colour stays white so callers
                // can tint it.
                pixels[y * Size + x] = new Color32(255, 255, 255, (byte)(count * 255 / (supersample * supersample)));
            }
        }
        tex.SetPixels32(pixels);
        // Builds no mipmaps and marks the texture no longer readable, which frees its CPU copy, so
        // pixels cannot be read back afterwards.
        tex.Apply(false, true);
        // Covers the whole texture with a centred pivot at 100 pixels per unit.
        sprite = Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
        sprite.hideFlags = HideFlags.HideAndDontSave;
        Made[key] = sprite;
        return sprite;
    }

    private static bool Box(Vector2 p, float x0, float y0, float x1, float y1) => p.x >= x0 && p.x <= x1 && p.y >= y0 && p.y <= y1;
    private static bool Disc(Vector2 p, float cx, float cy, float r) { var dx = p.x - cx; var dy = p.y - cy; return dx * dx + dy * dy <= r * r; }
    private static bool Stroke(Vector2 p, Vector2 a, Vector2 b, float r)
    {
        var ab = b - a;
        // t is p's projection onto the segment, clamped to [0,1], so points past either end
        // measure to the endpoint. This gives the stroke round caps of radius r.
        var t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
        return (p - (a + ab * t)).sqrMagnitude <= r * r;
    }
    private static bool Triangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
    {
        var d1 = Side(p, a, b); var d2 = Side(p, b, c); var d3 = Side(p, c, a);
        // p is inside when no two edge tests have opposite signs. A zero (a point on an edge)
        // counts as inside, and either vertex winding works.
        var neg = d1 < 0 || d2 < 0 || d3 < 0; var pos = d1 > 0 || d2 > 0 || d3 > 0;
        return !(neg && pos);
    }
    /// <summary>
    /// 2D cross product: its sign tells which side of the line through a and b the point p lies on.
    /// </summary>
    private static float Side(Vector2 p, Vector2 a, Vector2 b) => (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);
    private static bool Tray(Vector2 p) => Box(p, 0.12f, 0.12f, 0.88f, 0.22f) || Box(p, 0.12f, 0.12f, 0.22f, 0.44f) || Box(p, 0.78f, 0.12f, 0.88f, 0.44f);
    private static bool Arrow(Vector2 p, bool up) => up
        ? Box(p, 0.44f, 0.30f, 0.56f, 0.66f) || Triangle(p, new Vector2(0.26f, 0.60f), new Vector2(0.74f, 0.60f), new Vector2(0.50f, 0.90f))
        : Box(p, 0.44f, 0.58f, 0.56f, 0.92f) || Triangle(p, new Vector2(0.26f, 0.62f), new Vector2(0.74f, 0.62f), new Vector2(0.50f, 0.30f));

    private static bool GearShape(Vector2 p)
    {
        var dx = p.x - 0.5f; var dy = p.y - 0.5f; var r = Mathf.Sqrt(dx * dx + dy * dy);
        // Hole up to radius 0.13, solid hub to 0.30, teeth only between 0.30 and 0.43.
        if (r < 0.13f) return false; if (r <= 0.30f) return true;
        // a measures the angle in eighths of a turn, and f is its fractional part. f below 0.2 or
        // above 0.8 gives 8 teeth, each 40% of its 45-degree sector, centred on multiples of 45
        // degrees.
        var a = Mathf.Atan2(dy, dx) / (Mathf.PI * 2f) * 8f; var f = a - Mathf.Floor(a);
        return r <= 0.43f && (f < 0.20f || f > 0.80f);
    }
    private static bool MapShape(Vector2 p) => Panel(p, 0.10f, 0.36f, 0.22f, 0.14f) || Panel(p, 0.38f, 0.62f, 0.14f, 0.22f) || Panel(p, 0.64f, 0.90f, 0.22f, 0.14f);
    /// <summary>
    /// A column whose bottom edge runs linearly from b0 at x0 to b1 at x1, with a fixed height of
    /// 0.64. MapShape alternates the slopes to suggest folds.
    /// </summary>
    private static bool Panel(Vector2 p, float x0, float x1, float b0, float b1)
    {
        if (p.x < x0 || p.x > x1) return false;
        var bottom = Mathf.Lerp(b0, b1, (p.x - x0) / (x1 - x0));
        return p.y >= bottom && p.y <= bottom + 0.64f;
    }
    private static bool CalendarShape(Vector2 p)
    {
        var frame = Box(p, 0.14f, 0.12f, 0.86f, 0.80f) && !Box(p, 0.22f, 0.20f, 0.78f, 0.62f);
        var hooks = Box(p, 0.30f, 0.72f, 0.38f, 0.90f) || Box(p, 0.62f, 0.72f, 0.70f, 0.90f);
        var check = Box(p, 0.54f, 0.28f, 0.70f, 0.44f);
        // Two notches are cut from the frame where the hooks cross its top edge, leaving a gap
        // around each hook.
        return (frame && !Box(p, 0.28f, 0.66f, 0.40f, 0.76f) && !Box(p, 0.60f, 0.66f, 0.72f, 0.76f)) || hooks || check;
    }
    private static bool CopyShape(Vector2 p)
    {
        var back = Box(p, 0.36f, 0.12f, 0.86f, 0.68f) && !Box(p, 0.44f, 0.20f, 0.78f, 0.60f);
        // The front sheet's outline is erased wherever it falls inside a margin around the other
        // sheet. The two outlines stay separated by a gap instead of crossing.
        var front = Box(p, 0.14f, 0.32f, 0.64f, 0.88f) && !Box(p, 0.22f, 0.40f, 0.56f, 0.80f) && !Box(p, 0.30f, 0.06f, 0.92f, 0.74f);
        return back || front;
    }
    private static bool PasteShape(Vector2 p)
    {
        var clip = Box(p, 0.16f, 0.08f, 0.84f, 0.80f) && !Box(p, 0.24f, 0.16f, 0.76f, 0.72f);
        var handle = Box(p, 0.34f, 0.72f, 0.66f, 0.90f);
        var mark = Box(p, 0.34f, 0.50f, 0.66f, 0.56f) || Box(p, 0.34f, 0.32f, 0.58f, 0.38f);
        return clip || handle || mark;
    }
    private static bool FolderShape(Vector2 p) => Box(p, 0.10f, 0.18f, 0.90f, 0.70f) || Box(p, 0.10f, 0.70f, 0.42f, 0.80f);
    private static bool TrashShape(Vector2 p)
    {
        var lid = Box(p, 0.16f, 0.72f, 0.84f, 0.8f) || Box(p, 0.38f, 0.8f, 0.62f, 0.88f);
        var can = Triangle(p, new(0.22f, 0.66f), new(0.78f, 0.66f), new(0.72f, 0.12f)) || Triangle(p, new(0.22f, 0.66f), new(0.72f, 0.12f), new(0.28f, 0.12f));
        var slots = Box(p, 0.37f, 0.22f, 0.43f, 0.56f) || Box(p, 0.57f, 0.22f, 0.63f, 0.56f);
        // The slots are subtracted only from the can, never from the lid.
        return lid || (can && !slots);
    }
    private static bool BulbShape(Vector2 p) => Disc(p, 0.50f, 0.62f, 0.27f) || Box(p, 0.37f, 0.36f, 0.63f, 0.50f) || Box(p, 0.37f, 0.25f, 0.63f, 0.31f) || Box(p, 0.42f, 0.14f, 0.58f, 0.20f);
    /// <summary>
    /// Filled triangle with an exclamation bar and dot cut out of it.
    /// </summary>
    private static bool WarnShape(Vector2 p) => Triangle(p, new Vector2(0.08f, 0.12f), new Vector2(0.92f, 0.12f), new Vector2(0.50f, 0.90f)) && !(Box(p, 0.455f, 0.38f, 0.545f, 0.70f) || Disc(p, 0.50f, 0.26f, 0.055f));
    private static bool StarShape(Vector2 p, float r)
    {
        var c = new Vector2(0.5f, 0.47f);
        // Fan of ten triangles from the centre between consecutive points. i + 1 = 10 lands on the
        // same angle as i = 0 plus a full turn, which closes the star.
        for (var i = 0; i < 10; i++)
        {
            var a = StarPoint(c, r, i);
            var b = StarPoint(c, r, i + 1);
            if (Triangle(p, c, a, b)) return true;
        }
        return false;
    }
    private static Vector2 StarPoint(Vector2 c, float r, int i)
    {
        var angle = Mathf.PI / 2f + i * Mathf.PI / 5f;
        // Even indices are outer tips at r, and odd ones are inner corners at 0.42 r. Index 0
        // points straight up (pi/2).
        var radius = (i & 1) == 0 ? r : r * 0.42f;
        return c + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
    }
    private static bool SunShape(Vector2 p)
    {
        var dx = p.x - 0.5f; var dy = p.y - 0.5f; var r = Mathf.Sqrt(dx * dx + dy * dy);
        if (r <= 0.20f) return true; if (r < 0.28f || r > 0.44f) return false;
        var a = Mathf.Atan2(dy, dx); var step = Mathf.PI / 4f;
        // The nearest ray axis is a multiple of 45 degrees, and sin(offset) * r is the
        // perpendicular distance from that axis. This makes rays a constant 0.08 wide between
        // radii 0.28 and 0.44. At 10 degrees off-axis and r = 0.3 the distance is about 0.052, so
        // that point is empty.
        return Mathf.Abs(Mathf.Sin(a - Mathf.Round(a / step) * step)) * r < 0.04f;
    }
    private static bool RefreshShape(Vector2 p)
    {
        var dx = p.x - 0.5f; var dy = p.y - 0.5f; var r = Mathf.Sqrt(dx * dx + dy * dy);
        // The angle is folded into 0..360 counterclockwise from +x. The arc covers 55 to 360
        // degrees, leaving the gap near 0 where the triangle adds the arrowhead at the arc's end.
        var a = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg; if (a < 0f) a += 360f;
        return (r >= 0.25f && r <= 0.36f && a >= 55f) || Triangle(p, new Vector2(0.805f, 0.69f), new Vector2(0.655f, 0.45f), new Vector2(0.955f, 0.45f));
    }
}
