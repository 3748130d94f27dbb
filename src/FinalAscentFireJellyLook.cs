/*
 * Builds low-poly meshes for five jelly kinds (two bells, two thread bundles and one strand) and
 * draws them instanced. Raw picks a builder by kind, and MeshOf finishes each builder once and
 * caches the mesh. Every vertex carries a (bend, flap) weight pair alongside a per-kind Motion
 * from MotionOf. Batch packs three Vector4s per instance for each kind into one array and one
 * GraphicsBuffer, then issues one draw per kind with that kind's instance offset. SelfTest
 * rebuilds every kind and checks it against a per-kind triangle budget.
 */
using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace TrueFinalAscent;

/// Fire jellies: a bell, a bundle of threads and a single strand, each in red-orange tones,
/// plus blue variants of the bell and bundle. Bells run paler at the top and redder at the
/// rim, with stripes down the sides.
internal static class FinalAscentFireJellyLook
{
    /// <summary>
    /// Must equal the number of Kind values, because enum values 0..4 index Meshes, the SelfTest
    /// budget and every Batch array.
    /// </summary>
    internal const int Kinds = 5;
    private static readonly Color BellTop = new Color(1f, 0.62f, 0.22f);
    private static readonly Color BellStripe = new Color(0.86f, 0.16f, 0.07f);
    private static readonly Color BellRim = new Color(1f, 0.30f, 0.10f);
    private static readonly Color BellInner = new Color(0.70f, 0.12f, 0.08f);
    private static readonly Color TailRoot = new Color(1f, 0.36f, 0.12f);
    private static readonly Color TailTip = new Color(1f, 0.70f, 0.42f);
    private static readonly Color ArmColor = new Color(0.95f, 0.22f, 0.10f);
    /// The blue variants - same builders, only the colours change.
    private static readonly Color BlueTop = new Color(0.62f, 0.90f, 1f);
    private static readonly Color BlueStripe = new Color(0.22f, 0.50f, 1f);
    private static readonly Color BlueRim = new Color(0.40f, 0.78f, 1f);
    private static readonly Color BlueInner = new Color(0.18f, 0.36f, 0.85f);
    private static readonly Color BlueTailRoot = new Color(0.45f, 0.75f, 1f);
    private static readonly Color BlueTailTip = new Color(0.80f, 0.95f, 1f);
    private static readonly Color BlueArm = new Color(0.30f, 0.60f, 1f);

    /// <summary>
    /// Bells get only a flap amount, while bundles and the default case (Strand) get a bend amount
    /// and a WaveK value.
    /// </summary>
    private static FinalAscentSeaLife.Motion MotionOf(Kind kind) =>
        kind switch
        {
            Kind.Bell => new FinalAscentSeaLife.Motion { Flap = 0.12f, FlapLag = 0 },
            Kind.Bundle => new FinalAscentSeaLife.Motion { Bend = 0.14f, WaveK = 9 },
            Kind.BlueBell => new FinalAscentSeaLife.Motion { Flap = 0.08f, FlapLag = 0 },
            Kind.BlueBundle => new FinalAscentSeaLife.Motion { Bend = 0.09f, WaveK = 4 },
            _ => new FinalAscentSeaLife.Motion { Bend = 0.16f, WaveK = 7 },
        };

    private static readonly Mesh[] Meshes = new Mesh[Kinds];

    internal static Mesh MeshOf(Kind kind)
    {
        int i = (int)kind;
        // Raw builds fresh geometry on every call, so Done runs at most once per kind and the mesh
        // is kept from then on.
        if (Meshes[i] == null) Meshes[i] = Raw(kind).Done();
        return Meshes[i];
    }

    internal static FinalAscentSeaLife.Builder Raw(Kind kind) => kind switch
    {
        Kind.Bell => Bell("FA_FireJelly_Bell", BellTop, BellStripe, BellRim, BellInner),
        Kind.Bundle => Bundle(),
        Kind.BlueBell => Bell("FA_BlueJelly_Bell", BlueTop, BlueStripe, BlueRim, BlueInner),
        Kind.BlueBundle => BlueBundle(),
        _ => Strand(),
    };

    /// <summary>
    /// An apex vertex, five rings of 16 vertices, and an inner point whose fan closes the
    /// underside.
    /// </summary>
    private static FinalAscentSeaLife.Builder Bell(string name, Color topColor, Color stripeColor, Color rimColor, Color innerColor)
    {
        var b = new FinalAscentSeaLife.Builder { Name = name, BendFrom = 0, Tail = -1 };
        // Entries are angles in radians. Ring radius is sin(h) and height comes from cos(h), so
        // h=0.35 gives r≈0.343 and y=0.62*(0.939-1)≈-0.038. The last two values pass π/2, so the
        // lowest rings bulge and then hang.
        float[] h = { 0, 0.35f, 0.7f, 1.05f, 1.38f, 1.62f };
        int top = b.Add(new Vector3(0, 0, 0), topColor);
        Weight(b, top, 0, 0);
        int start = b.V.Count;
        for (int k = 1; k < h.Length; k++)
        {
            // Flap stiffness is 0 for rings at or above h=0.7 and 1 at the rim. For h=1.38 it is
            // 0.68/0.92≈0.74, which squares to a flap weight of about 0.55.
            float stiff = Mathf.InverseLerp(0.7f, h[^1], h[k]);
            for (int j = 0; j < 16; j++)
            {
                float az = 2 * Mathf.PI * j / 16;
                // Only the rim ring gets eight lobes of ±8% and is then pulled in to 94%.
                float flare = k == h.Length - 1 ? 1f + 0.08f * Mathf.Cos(8 * az) : 1f;
                float r = Mathf.Sin(h[k]) * flare * (k == h.Length - 1 ? 0.94f : 1f);
                // Past π/2 the cosine term is clamped at y=-0.62 and a further 0.25 per radian
                // drop is added. For h=1.62, y≈-0.632, within the [-1, 0] range SelfTest demands
                // of bells.
                float y = 0.62f * (Mathf.Cos(Mathf.Min(h[k], 1.5708f)) - 1f)
                          - (h[k] > 1.5708f ? 0.25f * (h[k] - 1.5708f) : 0f);
                // Even azimuths from the second ring down take the stripe colour, which gives
                // eight stripes.
                bool stripe = j % 2 == 0 && k >= 2;
                var c = Color.Lerp(topColor, stripe ? stripeColor : rimColor,
                    Mathf.Clamp01(h[k] / 1.20f));
                int v = b.Add(new Vector3(r * Mathf.Sin(az), y, r * Mathf.Cos(az)), c);
                Weight(b, v, 0, stiff * stiff);
            }
        }
        for (int j = 0; j < 16; j++) b.Tri(top, start + j, start + (j + 1) % 16);
        // The loop joins ring k to ring k+1 for four bands of 32 triangles. With the 16-triangle
        // cap and the 16-triangle inner fan, a bell has 160 triangles.
        for (int k = 0; k + 2 < h.Length; k++)
        {
            int a = start + k * 16, c2 = a + 16;
            for (int j = 0; j < 16; j++)
            {
                int j1 = (j + 1) % 16;
                b.Tri(a + j, c2 + j, a + j1);
                b.Tri(a + j1, c2 + j, c2 + j1);
            }
        }
        int inner = b.Add(new Vector3(0, -0.30f, 0), innerColor);
        Weight(b, inner, 0, 0);
        // Start of the fourth ring (h=1.38), not the rim. The fan below winds the opposite way
        // from the apex cap.
        int last = start + (h.Length - 3) * 16;
        for (int j = 0; j < 16; j++) b.Tri(inner, last + (j + 1) % 16, last + j);
        return b;
    }

    /// <summary>
    /// Eight threads of 9 steps give 57 triangles each (6 per step plus a 3-triangle tip), and
    /// three arms of 6 steps give 39 each. That is 573 triangles in total.
    /// </summary>
    private static FinalAscentSeaLife.Builder Bundle()
    {
        var b = new FinalAscentSeaLife.Builder { Name = "FA_FireJelly_Bundle", BendFrom = 0, Tail = -1 };
        for (int a = 0; a < 8; a++)
        {
            float ang = 2f * Mathf.PI * (a + 0.5f) / 8;
            // Lengths range from 0.72 to 1.0. Thread 0 gets 0.72+0.28*sin(1)≈0.96.
            float len = 0.72f + 0.28f * Mathf.Abs(Mathf.Sin(3.7f * a + 1f));
            Tube(b, new Vector3(0.12f * Mathf.Sin(ang), 0, 0.12f * Mathf.Cos(ang)), Vector3.down, len,
                0.0085f, 0.003f, 9, TailRoot, TailTip, 0.05f * Mathf.Sin(2.3f * a));
        }
        for (int p = 0; p < 3; p++)
        {
            float ang = 2f * Mathf.PI * p / 3;
            Tube(b, new Vector3(0.03f * Mathf.Sin(ang), 0, 0.03f * Mathf.Cos(ang)), Vector3.down, 0.38f,
                0.026f, 0.008f, 6, ArmColor, BellRim, 0.06f);
        }
        return b;
    }

    /// The blue bundle - twelve threads and four arms, in blue.
    private static FinalAscentSeaLife.Builder BlueBundle()
    {
        // Twelve threads of 8 steps (51 triangles each) plus four arms of 6 steps (39 each) make
        // 768 triangles.
        var b = new FinalAscentSeaLife.Builder { Name = "FA_BlueJelly_Bundle", BendFrom = 0, Tail = -1 };
        for (int a = 0; a < 12; a++)
        {
            float ang = 2f * Mathf.PI * (a + 0.5f) / 12;
            float len = 0.75f + 0.25f * Mathf.Abs(Mathf.Sin(2.9f * a + 0.4f));
            Tube(b, new Vector3(0.14f * Mathf.Sin(ang), 0, 0.14f * Mathf.Cos(ang)), Vector3.down, len,
                0.007f, 0.0025f, 8, BlueTailRoot, BlueTailTip, 0.04f * Mathf.Sin(1.7f * a));
        }
        for (int p = 0; p < 4; p++)
        {
            float ang = 2f * Mathf.PI * (p + 0.25f) / 4;
            Tube(b, new Vector3(0.035f * Mathf.Sin(ang), 0, 0.035f * Mathf.Cos(ang)), Vector3.down, 0.45f,
                0.028f, 0.009f, 6, BlueArm, BlueRim, 0.07f);
        }
        return b;
    }

    private static FinalAscentSeaLife.Builder Strand()
    {
        // A single forward-pointing tube of 10 steps gives 63 triangles.
        var b = new FinalAscentSeaLife.Builder { Name = "FA_FireJelly_Strand", BendFrom = 0, Tail = 1 };
        Tube(b, Vector3.zero, Vector3.forward, 1f, 0.030f, 0.008f, 10, TailRoot, TailTip, 0.05f);
        return b;
    }

    private static void Tube(FinalAscentSeaLife.Builder b, Vector3 from, Vector3 dir, float length, float r0, float r1,
        int steps, Color root, Color tip, float curl)
    {
        // Every caller here passes an axis direction, so the chosen side axis is already
        // perpendicular to dir. For down, side is right and top works out to +z.
        var side = Mathf.Abs(dir.y) > 0.5f ? Vector3.right : Vector3.up;
        var top = Vector3.Cross(dir, side).normalized;
        int start = b.V.Count;
        for (int i = 0; i <= steps; i++)
        {
            float t = (float)i / steps;
            // The curl offset is zero at the root and grows as sin(3t)*t, reaching about 0.14*curl
            // at the tip.
            var c = from + dir * (length * t) + side * (curl * Mathf.Sin(3 * t) * t);
            float r = Mathf.Lerp(r0, r1, t);
            var col = Color.Lerp(root, tip, t);
            for (int j = 0; j < 3; j++)
            {
                float az = 2f * Mathf.PI * j / 3;
                int v = b.Add(c + (side * Mathf.Cos(az) + top * Mathf.Sin(az)) * r, col);
                // Bend weight rises from 0 at the root to 1 at the tip, and tubes never flap.
                Weight(b, v, Mathf.Pow(t, 1.3f), 0);
            }
        }
        for (int i = 0; i < steps; i++)
        {
            int a = start + i * 3, c = a + 3;
            for (int j = 0; j < 3; j++)
            {
                int j1 = (j + 1) % 3;
                b.Tri(a + j, c + j, a + j1);
                b.Tri(a + j1, c + j, c + j1);
            }
        }
        // The tip point lies on the straight axis 2% past the length, without the curl offset. It
        // caps the last triangle ring.
        int tipV = b.Add(from + dir * (length * 1.02f), tip);
        Weight(b, tipV, 1, 0);
        int last = start + steps * 3;
        for (int j = 0; j < 3; j++) b.Tri(tipV, last + (j + 1) % 3, last + j);
    }

    private static void Weight(FinalAscentSeaLife.Builder b, int v, float bend, float flap)
    {
        // x is the bend weight and y is the flap weight. SelfTest requires both to stay within [0,
        // 1].
        b.W[v] = new Vector2(bend, flap);
    }

    /// Every kind within its triangle budget, with valid indices, weights and normals.
    internal static void SelfTest(Action<string, bool, string> check)
    {
        var ci = CultureInfo.InvariantCulture;
        // Indexed by enum value: Bell, Bundle, Strand, BlueBell, BlueBundle.
        int[] budget = { 220, 640, 80, 220, 820 };
        bool ok = true;
        var sb = new StringBuilder();
        for (int k = 0; k < Kinds; k++)
        {
            var b = Raw((Kind)k);
            int tris = b.T.Count / 3;
            // Also checks that triangle indices come in threes and that colours and weights run
            // parallel to vertices.
            bool good = tris <= budget[k] && b.T.Count % 3 == 0 && b.C.Count == b.V.Count && b.W.Count == b.V.Count;
            foreach (int i in b.T) good &= i >= 0 && i < b.V.Count;
            foreach (var w in b.W) good &= w.x >= 0 && w.x <= 1 && w.y >= 0 && w.y <= 1;
            foreach (var n in b.Normals()) good &= Mathf.Abs(n.magnitude - 1) < 0.01f;
            if (k == 0 || k == 3)
                foreach (var v in b.V) good &= v.y <= 0.0001f && v.y >= -1f;
            ok &= good;
            // Uses invariant culture. Each entry reads like "Bell 160 t", with " (bad)" appended
            // when that kind fails.
            sb.Append(string.Format(ci, "{0}{1} {2} t{3}", sb.Length > 0 ? ", " : "", (Kind)k, tris, good ? "" : " (bad)"));
        }
        check("fire and blue jelly meshes valid and in budget", ok, sb.ToString());
    }

    /// Collects fire jellies per kind into one shared buffer and draws each kind in one call.
    internal sealed class Batch
    {
        /// <summary>
        /// Per kind, each instance takes three Vector4s: position plus size, forward plus phase,
        /// and tint plus strength.
        /// </summary>
        private readonly Vector4[][] _kinds = new Vector4[Kinds][];
        private readonly int[] _count = new int[Kinds];
        private readonly int[] _near = new int[Kinds];
        private readonly Bounds[] _nearBox = new Bounds[Kinds];
        private Vector4[] _all = Array.Empty<Vector4>();
        /// Property blocks, two per kind, handed to the draw.
        private readonly MaterialPropertyBlock[] _props = new MaterialPropertyBlock[2 * Kinds];
        private GraphicsBuffer _buffer;

        internal int Total { get; private set; }

        internal void Clear()
        {
            // Only counts are reset, so the arrays keep their capacity between frames.
            Array.Clear(_count, 0, Kinds);
            Total = 0;
        }

        internal void Add(Kind kind, Vector3 pos, float size, Vector3 fwd, float phase, Color tint, float strength)
        {
            int k = (int)kind;
            var list = _kinds[k];
            int n = _count[k];
            if (list == null || list.Length < (n + 1) * 3)
            {
                // Grows to room for twice the new count, with 48 Vector4s (16 instances) as the
                // minimum.
                Array.Resize(ref list, Mathf.Max(48, (n + 1) * 6));
                _kinds[k] = list;
            }
            list[n * 3] = new Vector4(pos.x, pos.y, pos.z, size);
            list[n * 3 + 1] = new Vector4(fwd.x, fwd.y, fwd.z, phase);
            list[n * 3 + 2] = new Vector4(tint.r, tint.g, tint.b, strength);
            _count[k] = n + 1;
            Total++;
        }

        internal void Draw(Camera eye, Material look, Bounds box)
        {
            if (Total == 0 || look == null || eye == null) return;
            // Counts Vector4s, not floats: three per instance.
            int floats = Total * 3;
            // Grows to a power of two, which keeps later buffer reallocations rare.
            if (_all.Length < floats) _all = new Vector4[Mathf.NextPowerOfTwo(floats)];
            // When the material casts shadows, near bodies are sorted first per kind,
            // except for the strand.
            bool casts = FinalAscentSeaLife.CastsShadows(look);
            var camPos = eye.transform.position;
            int total = 0;
            for (int k = 0; k < Kinds; k++)
            {
                _near[k] = 0;
                if (_count[k] > 0)
                {
                    if (casts && k != (int)Kind.Strand)
                        _near[k] = FinalAscentSeaLife.NearFirst(_kinds[k], _count[k], camPos, out _nearBox[k]);
                    // Kinds are packed back to back in enum order, and the instance offsets passed
                    // to DrawKind follow that same order.
                    Array.Copy(_kinds[k], 0, _all, total, _count[k] * 3);
                    total += _count[k] * 3;
                }
            }
            if (_buffer == null || _buffer.count < _all.Length)
            {
                _buffer?.Release();
                // Stride 16 is one Vector4. The buffer is sized to _all, so it also grows only in
                // powers of two.
                _buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, _all.Length, 16);
            }
            _buffer.SetData(_all, 0, 0, floats);
            // Instance offset (not Vector4 offset) of the current kind within the shared buffer.
            int s = 0;
            for (int k = 0; k < Kinds; k++)
            {
                int c = _count[k];
                if (c == 0) continue;
                FinalAscentSeaLife.DrawKind(eye, look, MeshOf((Kind)k), _buffer, MotionOf((Kind)k), s, c,
                    _near[k], box, _nearBox[k], _props, 2 * k);
                s += c;
            }
        }

        internal void Release()
        {
            // The batch stays usable after this, since Draw recreates the buffer when it is
            // missing.
            _buffer?.Release();
            _buffer = null;
            Clear();
        }
    }

    /// <summary>
    /// The values double as array indices, and their order matches the SelfTest budget.
    /// </summary>
    internal enum Kind
    {
        Bell = 0,
        Bundle = 1,
        Strand = 2,
        BlueBell = 3,
        BlueBundle = 4,
    }
}
