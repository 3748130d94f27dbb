/*
 * Builds 96-pixel white UI sprites whose alpha comes from testing points against geometric shapes,
 * and caches them. Each public accessor passes a cache key and an inside-test predicate to Draw.
 * Draw tests the predicate sixteen times per pixel, in 0..1 coordinates with y pointing up, and
 * turns the hit count into alpha. Predicates are built from boxes, discs, capsule strokes and
 * triangles, combined with or, and, and and-not to cut holes. The lagoon icon instead tests curves
 * sampled once at type initialization, in a 0..100 space with y pointing down. Made is the only
 * shared state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent;

internal static class FinalAscentGlyphs
{
    /// <summary>
    /// Sets both texture dimensions and the divisor that maps pixel positions into 0..1 shape
    /// coordinates.
    /// </summary>
    private const int Size = 96;

    // 96px white icons drawn by point-in-shape tests with 4x4 supersampling (antialiased edges), cached by key.
    private static readonly Dictionary<string, Sprite> Made = new();

    // Quadratic curves for the lagoon icon: start x/y, control x/y, end x/y, then start/middle/end radius.
    private static readonly float[][] LagoonCurves =
    {
        new[] { 45f, 64f, 45f, 44f, 56f, 29f, 4.6f, 3.6f, 3f },
        new[] { 56f, 28f, 37f, 9f, 17f, 30f, 2.6f, 5f, .9f },
        new[] { 56f, 28f, 38f, 22f, 29f, 49f, 2.4f, 4.4f, .9f },
        new[] { 56f, 28f, 75f, 9f, 94f, 28f, 2.6f, 5f, .9f },
        new[] { 56f, 28f, 77f, 22f, 83f, 48f, 2.4f, 4.4f, .9f },
        new[] { 56f, 28f, 54f, 10f, 38f, 5f, 2.4f, 4.2f, .9f },
        new[] { 56f, 28f, 62f, 12f, 77f, 6f, 2.4f, 4.2f, .9f },
    };

    /// <summary>
    /// Static initializers run in text order, so LagoonCurves is already filled when this runs;
    /// declaring this field above it would make LagoonSamples read a null array.
    /// </summary>
    private static readonly Vector3[][] LagoonLines = LagoonSamples();

    /// <summary>
    /// Each accessor needs its own key: a repeated key returns the sprite drawn earlier under that
    /// key, whatever shape is passed.
    /// </summary>
    internal static Sprite Gear() => Draw("gear", GearShape);
    internal static Sprite Map() => Draw("map", MapShape);
    internal static Sprite Export() => Draw("export", p => Tray(p) || Arrow(p, true));
    internal static Sprite Import() => Draw("import", p => Tray(p) || Arrow(p, false));
    internal static Sprite Folder() => Draw("folder", FolderShape);
    internal static Sprite Trash() => Draw("trash", TrashShape);
    internal static Sprite Bulb() => Draw("bulb", BulbShape);
    internal static Sprite Warn() => Draw("warn", WarnShape);
    internal static Sprite Refresh() => Draw("refresh", RefreshShape);
    /// <summary>
    /// A crescent: the disc minus a smaller disc shifted up and to the right.
    /// </summary>
    internal static Sprite Moon() => Draw("moon", p => Disc(p, .5f, .5f, .36f) && !Disc(p, .66f, .64f, .30f));
    internal static Sprite Sun() => Draw("sun", SunShape);
    internal static Sprite Star() => Draw("star", p => StarShape(p, .44f));
    /// <summary>
    /// Subtracting a star with a smaller radius leaves only a band along the star's edge.
    /// </summary>
    internal static Sprite StarOutline() => Draw("star-outline", p => StarShape(p, .44f) && !StarShape(p, .29f));
    /// <summary>
    /// Two capsules share the vertex (.4, .27), so the joint of the tick is rounded.
    /// </summary>
    internal static Sprite Check() => Draw("check", p => Stroke(p, new Vector2(.16f, .52f), new Vector2(.4f, .27f), .09f) || Stroke(p, new Vector2(.4f, .27f), new Vector2(.85f, .75f), .09f));
    internal static Sprite Calendar() => Draw("calendar", CalendarShape);
    internal static Sprite Pen() => Draw("pen", p => Stroke(p, new Vector2(.3f, .3f), new Vector2(.78f, .78f), .1f) || Triangle(p, new Vector2(.14f, .14f), new Vector2(.30f, .20f), new Vector2(.20f, .30f)));
    internal static Sprite UpDown() => Draw("updown", p => Box(p, .44f, .2f, .56f, .8f) || Triangle(p, new Vector2(.2f, .62f), new Vector2(.8f, .62f), new Vector2(.5f, .92f)) || Triangle(p, new Vector2(.2f, .38f), new Vector2(.8f, .38f), new Vector2(.5f, .08f)));
    internal static Sprite Height() => Draw("height", HeightShape);
    /// <summary>
    /// Swapping x and y mirrors the height glyph across the diagonal, so its bars and arrows lie
    /// horizontally.
    /// </summary>
    internal static Sprite Length() => Draw("length", p => HeightShape(new Vector2(p.y, p.x)));
    private static bool HeightShape(Vector2 p) => Box(p, .2f, .86f, .8f, .94f) || Box(p, .2f, .06f, .8f, .14f) || Box(p, .46f, .30f, .54f, .70f) || Triangle(p, new Vector2(.3f, .62f), new Vector2(.7f, .62f), new Vector2(.5f, .82f)) || Triangle(p, new Vector2(.3f, .38f), new Vector2(.7f, .38f), new Vector2(.5f, .18f));

    // Two overlapping peaks.
    internal static Sprite Mountain() => Draw("mountain", p => Triangle(p, new Vector2(.04f, .16f), new Vector2(.66f, .16f), new Vector2(.35f, .84f)) || Triangle(p, new Vector2(.36f, .16f), new Vector2(.96f, .16f), new Vector2(.67f, .60f)));

    // Three stacked blocks of decreasing width.
    internal static Sprite Blocks() => Draw("blocks", p => Box(p, .1f, .12f, .9f, .32f) || Box(p, .2f, .38f, .8f, .58f) || Box(p, .3f, .64f, .7f, .84f));

    // A downward arrow on a long shaft.
    internal static Sprite Down() => Draw("down", p => Box(p, .42f, .4f, .58f, .92f) || Triangle(p, new Vector2(.16f, .46f), new Vector2(.84f, .46f), new Vector2(.5f, .08f)));

    // Lagoon marker: a half ellipse of water with tapered curved strokes above it.
    internal static Sprite Lagoon() => Draw("lagoon", LagoonShape);

    // Samples each curve into 13 points (x, y, radius) and adds a wavy 25-point line.
    private static Vector3[][] LagoonSamples()
    {
        // One slot per curve, plus one final slot for the wavy line.
        var lines = new Vector3[LagoonCurves.Length + 1][];
        for (var i = 0; i < LagoonCurves.Length; i++)
        {
            var cp = LagoonCurves[i];
            lines[i] = new Vector3[13];
            for (var s = 0; s < 13; s++)
            {
                // Thirteen samples give t = 0, 1/12, ..., 1, so both curve ends are hit exactly.
                var t = s / 12f;
                var u = 1 - t;
                lines[i][s] = new Vector3(
                    u * u * cp[0] + 2 * u * t * cp[2] + t * t * cp[4],
                    u * u * cp[1] + 2 * u * t * cp[3] + t * t * cp[5],
                    u * u * cp[6] + 2 * u * t * (2 * cp[7] - .5f * (cp[6] + cp[8])) + t * t * cp[8]);
            }
        }

        var stalk = new Vector3[25];
        for (var s = 0; s < 25; s++)
            stalk[s] = new Vector3(9 + 82f * s / 24, 85 - 5.2f * Mathf.Sin(9.424778f * s / 24), 1.2f + 3 * Mathf.Min(1, 4.5f * Mathf.Min(s, 24 - s) / 24));
        lines[LagoonCurves.Length] = stalk;
        return lines;
    }

    // Inside the upper half of the ellipse, or within the interpolated radius of any sampled segment
    // (segments whose padded bounding box misses the point are skipped).
    private static bool LagoonShape(Vector2 p)
    {
        var px = 100 * p.x;
        // Flips y so that the curve data, which is written with y pointing down in 0..100, lines
        // up with the sprite's y-up coordinates.
        var py = 100 * (1 - p.y);
        var dx = (px - 50) / 37;
        var dy = (py - 71) / 14;
        // The ellipse is centred at (50, 71) with radii 37 and 14. The test py <= 71 keeps only
        // the half toward the top of the icon; for example, p = (.5, .29) maps to (50, 71) and is
        // inside.
        if (py <= 71 && dx * dx + dy * dy <= 1) return true;
        foreach (var ln in LagoonLines)
            for (var s = 0; s + 1 < ln.Length; s++)
            {
                var a = ln[s];
                var b = ln[s + 1];
                // Pads the bounding box by the larger end radius so the box covers the whole
                // tapered segment.
                var r = Mathf.Max(a.z, b.z);
                if (px < Mathf.Min(a.x, b.x) - r || px > Mathf.Max(a.x, b.x) + r
                    || py < Mathf.Min(a.y, b.y) - r || py > Mathf.Max(a.y, b.y) + r) continue;
                var ex = b.x - a.x;
                var ey = b.y - a.y;
                // sn is where the point's projection falls along the segment, clamped to 0..1 so
                // the ends are round caps.
                var sn = Mathf.Clamp01(((px - a.x) * ex + (py - a.y) * ey) / (ex * ex + ey * ey));
                var cx = px - a.x - ex * sn;
                var cy = py - a.y - ey * sn;
                // The allowed radius is interpolated by the same sn, which gives each segment its
                // taper between the two sample radii.
                if (cx * cx + cy * cy <= Mathf.Lerp(a.z, b.z, sn) * Mathf.Lerp(a.z, b.z, sn)) return true;
            }

        return false;
    }

    // Pointer: a large triangle with a smaller triangle cut out of its base.
    internal static Sprite Pointer() => Draw("pointer", p =>
    {
        // The cut-out triangle shares the outer triangle's two base corners and peaks at .36,
        // leaving a notched arrowhead whose tip is at .92.
        return Triangle(p, new Vector2(.5f, .92f), new Vector2(.18f, .10f), new Vector2(.82f, .10f))
               && !Triangle(p, new Vector2(.18f, .10f), new Vector2(.82f, .10f), new Vector2(.5f, .36f));
    });

    // Plus sign.
    internal static Sprite Plus() => Draw("plus", p => Box(p, .44f, .18f, .56f, .82f) || Box(p, .18f, .44f, .82f, .56f));

    // X mark.
    internal static Sprite Cross() => Draw("cross", p => Stroke(p, new Vector2(.24f, .24f), new Vector2(.76f, .76f), .08f)
                                                         || Stroke(p, new Vector2(.24f, .76f), new Vector2(.76f, .24f), .08f));

    // Copy: a back sheet peeking out at the top left behind a front sheet.
    internal static Sprite Copy() => Draw("copy", CopyShape);

    // Paste: a clipboard with its clip and two filled entry lines.
    internal static Sprite Paste() => Draw("paste", PasteShape);

    private static Sprite Draw(string key, Func<Vector2, bool> inside)
    {
        // Unity's overloaded null check is true for a destroyed sprite, so a destroyed cache entry
        // is drawn again and replaced.
        if (Made.TryGetValue(key, out var cached) && cached != null) return cached;

        var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        // DontSave keeps the texture out of scene saving and out of unused-asset unloading, so a
        // cached sprite is not freed while it is in use.
        tex.hideFlags = HideFlags.DontSave;

        var pixels = new Color32[Size * Size];
        for (var row = 0; row < Size; row++)
        for (var col = 0; col < Size; col++)
        {
            var hits = 0;
            for (var s = 0; s < 16; s++)
            {
                // s & 3 picks the sub-column and s >> 2 the sub-row, giving offsets .125, .375,
                // .625 and .875 within the pixel. Row 0 is the bottom row of the texture, so shape
                // y points up.
                var u = (col + .125f + .25f * (s & 3)) / Size;
                var v = (row + .125f + .25f * (s >> 2)) / Size;
                if (inside(new Vector2(u, v))) hits++;
            }

            // RGB stays white, so only alpha carries the shape. For example, 8 of 16 hits gives
            // 8*255/16 = 127.
            pixels[row * Size + col] = new Color32(255, 255, 255, (byte)(hits * 255 / 16));
        }

        tex.SetPixels32(pixels);
        // No mipmaps are generated, and the CPU copy of the pixels is released, so the texture can
        // no longer be read back.
        tex.Apply(false, true);
        // With 100 pixels per unit and a centre pivot, the sprite spans .96 world units.
        var sprite = Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(.5f, .5f), 100f);
        sprite.hideFlags = HideFlags.DontSave;
        Made[key] = sprite;
        return sprite;
    }

    private static bool Box(Vector2 p, float x0, float y0, float x1, float y1)
        => p.x >= x0 && p.x <= x1 && p.y >= y0 && p.y <= y1;

    private static bool Disc(Vector2 p, float cx, float cy, float r)
    {
        var (dx, dy) = (p.x - cx, p.y - cy);
        return dx * dx + dy * dy <= r * r;
    }

    private static bool Stroke(Vector2 p, Vector2 a, Vector2 b, float r)
    {
        var ab = b - a;
        // t is clamped to the segment, so points beyond the ends are measured to the endpoints,
        // giving round caps.
        var t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
        return (p - (a + ab * t)).sqrMagnitude <= r * r;
    }

    private static bool Triangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
    {
        var d1 = Side(p, a, b);
        var d2 = Side(p, b, c);
        var d3 = Side(p, c, a);
        // Inside unless the signs are mixed. This works for either winding order, and points
        // exactly on an edge count as inside.
        return !((d1 < 0 || d2 < 0 || d3 < 0) && (d1 > 0 || d2 > 0 || d3 > 0));
    }

    /// <summary>
    /// The sign of this cross product tells which side of the line through a and b the point lies
    /// on.
    /// </summary>
    private static float Side(Vector2 p, Vector2 a, Vector2 b) => (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);

    /// <summary>
    /// Tray: a bottom bar with two side walls; Export and Import draw their arrows over it.
    /// </summary>
    private static bool Tray(Vector2 p) => Box(p, .12f, .12f, .88f, .22f) || Box(p, .12f, .12f, .22f, .44f) || Box(p, .78f, .12f, .88f, .44f);

    private static bool Arrow(Vector2 p, bool up)
    {
        // The up arrow's shaft rises from .30 to a tip at .9. The down arrow's shaft hangs from
        // .92 to a tip at .3, pointing into the tray.
        return up
            ? Box(p, .44f, .30f, .56f, .66f) || Triangle(p, new Vector2(.26f, .6f), new Vector2(.74f, .6f), new Vector2(.5f, .9f))
            : Box(p, .44f, .58f, .56f, .92f) || Triangle(p, new Vector2(.26f, .62f), new Vector2(.74f, .62f), new Vector2(.5f, .3f));
    }

    private static bool GearShape(Vector2 p)
    {
        var (dx, dy) = (p.x - .5f, p.y - .5f);
        var r = Mathf.Sqrt(dx * dx + dy * dy);
        // Points closer than .13 form the centre hole, and the body ring reaches .30.
        if (r < .13f) return false;
        if (r <= .30f) return true;
        // Angle measured in eighths of a turn. A tooth covers f within .2 of a whole number: angle
        // 0 gives f = 0 (tooth), 22.5 degrees gives f = .5 (gap), and a negative t of -.1 floors
        // to f = .9 (tooth).
        var t = Mathf.Atan2(dy, dx) / (Mathf.PI * 2) * 8;
        var f = t - Mathf.Floor(t);
        return r <= .43f && (f < .20f || f > .80f);
    }

    private static bool MapShape(Vector2 p)
    {
        // Folded map: three slanted panels.
        return Panel(p, .1f, .36f, .22f, .14f) || Panel(p, .38f, .62f, .14f, .22f) || Panel(p, .64f, .90f, .22f, .14f);
    }

    private static bool Panel(Vector2 p, float x0, float x1, float b0, float b1)
    {
        if (p.x < x0 || p.x > x1) return false;
        // Despite its name, top is the lower edge of the panel, since y points up. Example: on the
        // first panel at x = .23, halfway across, the edge is .18 and the panel spans .18 to .82.
        var top = Mathf.Lerp(b0, b1, (p.x - x0) / (x1 - x0));
        return p.y >= top && p.y <= top + .64f;
    }

    private static bool CalendarShape(Vector2 p)
    {
        // Frame with a hollow centre; its top band runs from .62 to .80.
        var body = Box(p, .14f, .12f, .86f, .80f) && !Box(p, .22f, .20f, .78f, .62f);
        var hangers = Box(p, .30f, .72f, .38f, .90f) || Box(p, .62f, .72f, .70f, .90f);
        var check = Box(p, .54f, .28f, .70f, .44f);
        // The two notches cut from the top band are .02 wider on each side than the hangers that
        // sit in them, leaving a visible gap around each hanger.
        return (body && !Box(p, .28f, .66f, .40f, .76f) && !Box(p, .6f, .66f, .72f, .76f)) || hangers || check;
    }

    private static bool CopyShape(Vector2 p)
    {
        var front = Box(p, .36f, .12f, .86f, .68f) && !Box(p, .44f, .20f, .78f, .60f);
        // The last box is the front sheet grown by .06 on every side, so the back sheet is cut
        // away with a .06 gap around the front.
        var back = Box(p, .14f, .32f, .64f, .88f) && !Box(p, .22f, .40f, .56f, .80f) && !Box(p, .30f, .06f, .92f, .74f);
        return front || back;
    }

    private static bool PasteShape(Vector2 p)
    {
        var body = Box(p, .16f, .08f, .84f, .80f) && !Box(p, .24f, .16f, .76f, .72f);
        // The clip overlaps the body's top edge (.72 to .80) and rises above it to .90.
        var clip = Box(p, .34f, .72f, .66f, .90f);
        var lines = Box(p, .34f, .50f, .66f, .56f) || Box(p, .34f, .32f, .58f, .38f);
        return body || clip || lines;
    }

    private static bool FolderShape(Vector2 p)
        => Box(p, .1f, .18f, .9f, .7f) || Box(p, .1f, .7f, .42f, .8f);

    private static bool TrashShape(Vector2 p)
    {
        var lid = Box(p, .16f, .72f, .84f, .8f) || Box(p, .38f, .8f, .62f, .88f);
        // Two triangles form a trapezoid that is .56 wide at the top and narrows to .44 at the
        // bottom.
        var body = Triangle(p, new Vector2(.22f, .66f), new Vector2(.78f, .66f), new Vector2(.72f, .12f))
                   || Triangle(p, new Vector2(.22f, .66f), new Vector2(.72f, .12f), new Vector2(.28f, .12f));
        var cuts = Box(p, .37f, .22f, .43f, .56f) || Box(p, .57f, .22f, .63f, .56f);
        // The lid is tested separately, so the slot cuts only affect the body.
        return lid || (body && !cuts);
    }

    // Light bulb: round glass, neck and two base bands.
    private static bool BulbShape(Vector2 p)
        => Disc(p, .5f, .62f, .27f) || Box(p, .37f, .36f, .63f, .5f) || Box(p, .37f, .25f, .63f, .31f) || Box(p, .42f, .14f, .58f, .2f);

    // Warning indicator: triangle with the exclamation mark knocked out.
    private static bool WarnShape(Vector2 p)
    {
        var tri = Triangle(p, new Vector2(.08f, .12f), new Vector2(.92f, .12f), new Vector2(.5f, .9f));
        // A bar plus a dot, subtracted from the triangle.
        var mark = Box(p, .455f, .38f, .545f, .70f) || Disc(p, .5f, .26f, .055f);
        return tri && !mark;
    }

    private static bool StarShape(Vector2 p, float r)
    {
        var c = new Vector2(.5f, .47f);
        // Ten triangles fan out from the centre, each between consecutive outer and inner points.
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
        var angle = Mathf.PI / 2 + i * Mathf.PI / 5;
        // Even indices are the outer tips at radius r and odd ones are inner corners at .42r.
        // Index 0 points straight up, and each step turns 36 degrees.
        var len = (i & 1) == 0 ? r : r * .42f;
        return c + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * len;
    }

    private static bool SunShape(Vector2 p)
    {
        var (dx, dy) = (p.x - .5f, p.y - .5f);
        var r = Mathf.Sqrt(dx * dx + dy * dy);
        if (r <= .20f) return true;
        if (r < .28f || r > .44f) return false;
        var a = Mathf.Atan2(dy, dx);
        const float step = Mathf.PI / 4;
        // Compares the point's perpendicular distance from the nearest 45-degree ray line with
        // .04, giving eight rays of even width. For example, at r = .3, an angle of 5 degrees
        // gives .026 (in a ray) and 10 degrees gives .052 (a gap).
        return Mathf.Abs(Mathf.Sin(a - Mathf.Round(a / step) * step)) * r < .04f;
    }

    private static bool RefreshShape(Vector2 p)
    {
        var (dx, dy) = (p.x - .5f, p.y - .5f);
        var r = Mathf.Sqrt(dx * dx + dy * dy);
        var deg = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg;
        if (deg < 0f) deg += 360f;
        // Angles are normalized to 0..360; only angles of 55 degrees and above are kept, leaving a
        // gap from 0 to 55.
        var ring = r >= .25f && r <= .36f && deg >= 55f;
        // The base is centred at x = .805, which is .5 plus the ring's middle radius of .305, so
        // the upward tip sits over the ring's open end at 0 degrees.
        var tip = Triangle(p, new Vector2(.805f, .69f), new Vector2(.655f, .45f), new Vector2(.955f, .45f));
        return ring || tip;
    }
}
