/*
 * Builds a small set of sea creatures as procedural meshes and draws them as GPU instances. MeshOf
 * builds each kind's mesh once: Raw picks a species function, which shapes a body with
 * Builder.Loft, lays spots, eyes and ribbons on the returned Hull, adds fins and slabs, and Done
 * uploads the result. Each frame a Batch collects instances per kind with Clear and Add, and Draw
 * packs them into one GraphicsBuffer and calls DrawKind. DrawKind splits a kind into a
 * shadow-casting near slice and a shadowless remainder. Light sets the material-wide sun
 * direction, tint and rim values, and Release frees the buffer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace TrueFinalAscent;

/// <summary>
/// Static holder for the mesh cache, the mesh builder, the species shapes, the instance batch and
/// the draw helpers. Its mesh cache and its cached shadow-pass check are static, so they are shared
/// by every Batch.
/// </summary>
internal static class FinalAscentSeaLife
{
    /// <summary>
    /// The numeric value of each kind indexes the mesh cache, the Batch streams and the
    /// property-block slots, so the order of members matters and their count must equal Kinds.
    /// </summary>
    internal enum Kind
    {
        Sardine,
        BlueTang,
        YellowTang,
        Clown,
        Parrot,
        Manta,
        Turtle,
        Shark,
        Puffer,
        PufferBall
    }

    /// <summary>
    /// Must equal the number of Kind members, ten here, because it sizes every per-kind array and
    /// bounds the Draw loops.
    /// </summary>
    internal const int Kinds = 10;
    internal const string ShaderName = "TrueFinalAscent/SeaLife";
    /// <summary>
    /// The Puffer body loft has 7 rings of 8 sides, which is 56 vertices, plus one nose and one
    /// tail vertex, giving 58. It is also the first loft in that builder, so these are its first 58
    /// vertices.
    /// </summary>
    internal const int PufferLoftVerts = 58;
    /// <summary>
    /// The PufferBall loft has 7 rings of 12 sides, which is 84 vertices, plus the two pole
    /// vertices, giving 86.
    /// </summary>
    internal const int PufferBallLoftVerts = 86;
    /// <summary>
    /// Radius of the PufferBall sphere. The rings are placed on it, the nose pole sits at +z of
    /// this value, and each spike's base sits at 0.96 of it.
    /// </summary>
    internal const float PufferBallRadius = 0.085f;
    /// <summary>
    /// World distance from the camera within which an instance joins the shadow-casting draw.
    /// NearFirst adds the instance's own size to it.
    /// </summary>
    internal const float ShadowNear = 50f;

    /// <summary>
    /// Animation constants for one kind. Submit copies Bend, WaveK, Flap and FlapLag into the
    /// shader properties _Bend, _WaveK, _Flap and _FlapLag. Rate is not sent by Submit and is read
    /// only through RateOf.
    /// </summary>
    internal struct Motion
    {
        internal float Bend;
        internal float WaveK;
        internal float Flap;
        internal float FlapLag;
        internal float Rate;
    }

    /// <summary>
    /// Shark has no arm of its own, so it and any unlisted value fall through to the default arm,
    /// which has the largest Bend (0.28). Turtle is the only kind with zero Bend and WaveK, and
    /// only Manta, Turtle and the two puffers set Flap.
    /// </summary>
    internal static Motion MotionOf(Kind kind)
    {
        return kind switch
        {
            Kind.Sardine => new Motion { Bend = 0.035f, WaveK = 22f, Rate = 15f },
            Kind.BlueTang => new Motion { Bend = 0.05f, WaveK = 13f, Rate = 9f },
            Kind.YellowTang => new Motion { Bend = 0.045f, WaveK = 15f, Rate = 9f },
            Kind.Clown => new Motion { Bend = 0.035f, WaveK = 22f, Rate = 11f },
            Kind.Parrot => new Motion { Bend = 0.07f, WaveK = 9f, Rate = 6f },
            Kind.Manta => new Motion { Bend = 0.05f, WaveK = 3f, Flap = 0.45f, FlapLag = 1.2f, Rate = 1.5f },
            Kind.Turtle => new Motion { Bend = 0f, WaveK = 0f, Flap = 0.22f, FlapLag = 2.0f, Rate = 1.8f },
            Kind.Puffer => new Motion { Bend = 0.025f, WaveK = 12f, Flap = 0.015f, FlapLag = 0f, Rate = 9f },
            Kind.PufferBall => new Motion { Bend = 0.012f, WaveK = 10f, Flap = 0.020f, FlapLag = 0f, Rate = 9f },
            _ => new Motion { Bend = 0.28f, WaveK = 2.2f, Rate = 3.2f },
        };
    }

    internal static float RateOf(Kind kind)
    {
        return MotionOf(kind).Rate;
    }

    // One mesh per kind, built on first use.
    private static readonly Mesh[] Meshes = new Mesh[Kinds];

    /// <summary>
    /// Builds a kind's mesh on first request and returns the same Mesh afterwards. Nothing here
    /// rebuilds or destroys it. A value outside 0..9 throws an index error on the array.
    /// </summary>
    internal static Mesh MeshOf(Kind kind)
    {
        int i = (int)kind;
        if (Meshes[i] == null) Meshes[i] = Build(kind);
        return Meshes[i];
    }

    // ----------------------------- the builder ----------------------------------------

    private static readonly Color EyeDark = Rgb(0.03f, 0.03f, 0.04f);
    /// <summary>
    /// Shared with the puffers' eye glints, which use it directly instead of their own shine
    /// colour.
    /// </summary>
    private static readonly Color EyeShine = Rgb(0.95f, 0.97f, 1f);

    /// <summary>
    /// Every vertex colour passes through this in Builder.Add. The species colours are therefore
    /// written as sRGB values and stored in linear space, while alpha is kept as is.
    /// </summary>
    private static Color Linear(Color c)
    {
        return new Color(ToLinear(c.r), ToLinear(c.g), ToLinear(c.b), c.a);
    }

    private static float ToLinear(float v)
    {
        // This is the standard sRGB-to-linear curve. For example, 0.5 gives ((0.5 + 0.055) /
        // 1.055)^2.4, about 0.214, and 0.02 falls on the linear branch and gives 0.02 / 12.92,
        // about 0.0015.
        return v <= 0.04045f ? v / 12.92f : (float)Math.Pow((v + 0.055f) / 1.055f, 2.4f);
    }

    private static Color Rgb(float r, float g, float b)
    {
        return new Color(r, g, b, 1f);
    }

    /// <summary>
    /// Done uploads the builder's lists and releases the mesh's CPU-side copy, so the cached mesh
    /// cannot be read back later.
    /// </summary>
    private static Mesh Build(Kind kind)
    {
        return Raw(kind).Done();
    }

    // The mesh as the builder holds it, before it is uploaded.
    internal static Builder Raw(Kind kind)
    {
        // Returns the un-uploaded builder, so its V, C, W, T and G lists can still be inspected.
        // The default arm repeats the Shark case, the same mesh that MotionOf's default arm
        // animates.
        switch (kind)
        {
            case Kind.Sardine: return Sardine();
            case Kind.BlueTang: return Tang(true);
            case Kind.YellowTang: return Tang(false);
            case Kind.Clown: return Clown();
            case Kind.Parrot: return Parrot();
            case Kind.Manta: return Manta();
            case Kind.Turtle: return Turtle();
            case Kind.Shark: return Shark();
            case Kind.Puffer: return Puffer();
            case Kind.PufferBall: return PufferBall();
            default: return Shark();
        }
    }

    // A point in the body's own frame: x across, y up, z from nose (+) to tail (-).
    private static Vector3 P(float x, float y, float z)
    {
        return new Vector3(x, y, z);
    }

    // A point on a hull: body z and the angle around it.
    private static Vector2 Q(float z, float a)
    {
        // Packs a hull coordinate as x = body z and y = angle in radians. Ribbon reads path points
        // in that order when it calls Hull.At.
        return new Vector2(z, a);
    }

    /// <summary>
    /// Colour callback for Loft. It receives the ring index, the side index and the side's angle,
    /// where angle 0 is the top and pi the bottom, because Loft puts cos(a) on the vertical. Its
    /// result replaces Loft's default blend of the ring's Back and Belly colours.
    /// </summary>
    internal delegate Color Paint(int ring, int side, float a);

    // Countershading: dorsal at a = 0, ventral at pi, gradation between.
    private static Color Counter(float a, Color top, Color side, Color belly,
                                  float high = 0.3f, float low = -0.35f)
    {
        // With the default thresholds: a = 0 gives d = 1 and pure top. At a = pi/2, d = 0 falls
        // between low and high and gives side. At a = pi, d = -1 clamps to pure belly. At d = -0.5
        // the belly blend is (-0.5 + 0.35) / -0.35, about 0.43.
        float d = Mathf.Cos(a);
        if (d >= high) return Color.Lerp(side, top, Mathf.InverseLerp(high, 1f, d));
        if (d >= low) return side;
        return Color.Lerp(side, belly, Mathf.InverseLerp(low, -0.7f, d));
    }

    /// <summary>
    /// One cross-section of a loft. Z is its position along the body, W its half-width, Up and Down
    /// its extents above and below the centre height Y. Back and Belly are used only by Loft's
    /// default colouring.
    /// </summary>
    internal struct Ring
    {
        internal float Z;
        internal float W;
        internal float Up;
        internal float Down;
        internal float Y;
        internal Color Back;
        internal Color Belly;

        internal Ring(float z, float w, float up, float down, float y, Color back, Color belly)
        {
            Z = z;
            W = w;
            Up = up;
            Down = down;
            Y = y;
            Back = back;
            Belly = belly;
        }
    }

    // The loft's surface as a function of body z and angle, so spots, eyes and ribbons
    // land on it.
    internal sealed class Hull
    {
        /// <summary>
        /// Each array holds the nose at index 0, the rings in order, and the tail at the last
        /// index. W, up and down stay zero at both ends, so the surface narrows to the nose and
        /// tail points.
        /// </summary>
        private readonly float[] _z;
        private readonly float[] _w;
        private readonly float[] _up;
        private readonly float[] _down;
        private readonly float[] _y;

        internal Hull(Ring[] rings, Vector3 nose, Vector3 tail)
        {
            // Two more entries than rings, for the nose and tail points. It relies on the rings
            // running from high z to low z, as every species lists them.
            int n = rings.Length + 2;
            _z = new float[n];
            _w = new float[n];
            _up = new float[n];
            _down = new float[n];
            _y = new float[n];
            _z[0] = nose.z;
            _y[0] = nose.y;
            for (int i = 0; i < rings.Length; i++)
            {
                _z[i + 1] = rings[i].Z;
                _w[i + 1] = rings[i].W;
                _up[i + 1] = rings[i].Up;
                _down[i + 1] = rings[i].Down;
                _y[i + 1] = rings[i].Y;
            }
            _z[n - 1] = tail.z;
            _y[n - 1] = tail.y;
        }

        // Section geometry at body z; it pinches to a point at either end.
        private void Section(float z, out float w, out float up, out float down, out float y)
        {
            // The starting values i = n - 2 and t = 1 select the tail point. They are used for any
            // z behind the tail or in a gap the search cannot place.
            int n = _z.Length;
            int i = n - 2;
            float t = 1f;
            // At or ahead of the nose the section is the nose itself: zero width, with height only
            // from the nose's y.
            if (z >= _z[0])
            {
                i = 0;
                t = 0f;
            }
            else
            {
                for (int j = 0; j + 1 < n; j++)
                    if (z <= _z[j] && z >= _z[j + 1] && _z[j] > _z[j + 1])
                    {
                        i = j;
                        t = (_z[j] - z) / (_z[j] - _z[j + 1]);
                        break;
                    }
            }
            w = Mathf.Lerp(_w[i], _w[i + 1], t);
            up = Mathf.Lerp(_up[i], _up[i + 1], t);
            down = Mathf.Lerp(_down[i], _down[i + 1], t);
            y = Mathf.Lerp(_y[i], _y[i + 1], t);
        }

        internal Vector3 At(float z, float a)
        {
            Section(z, out float w, out float up, out float down, out float y);
            float c = Mathf.Cos(a);
            // At a = 0 the point is at the top, at height y + up. At a = pi/2 it is x = w at
            // centre height, and at a = pi it is y - down. The upper and lower halves are
            // elliptical with separate heights.
            return new Vector3(Mathf.Sin(a) * w, y + (c >= 0f ? c * up : c * down), z);
        }

        internal Vector3 Normal(float z, float a)
        {
            // Central differences, 0.002 apart along z and along the angle, give two surface
            // tangents whose cross product is the surface normal.
            Vector3 n = Vector3.Cross(At(z + 0.002f, a) - At(z - 0.002f, a),
                                      At(z, a + 0.002f) - At(z, a - 0.002f));
            Section(z, out _, out float up, out float down, out float y);
            Vector3 p = At(z, a);
            // The normal is flipped to point away from the section's centre line (x = 0, y =
            // centre). This keeps it outward whatever direction the cross product happened to
            // give.
            if (Vector3.Dot(n, new Vector3(p.x, p.y - y, 0f)) < 0f) n = -n;
            float m = n.magnitude;
            // A degenerate point, such as the nose where the width is zero, has no usable normal,
            // so it falls back to straight up.
            return m > 1e-9f ? n / m : Vector3.up;
        }

        // How fast `a` and `z` move the surface there - so a round spot keeps its angle.
        internal void Rates(float z, float a, out float jz, out float ja)
        {
            // The surface distance moved per unit of z and per radian of angle, each floored at
            // 1e-3 so Spot and Eye can divide by them. For example, on the sardine's flank at a =
            // pi/2 with up about 0.037, ja is about 0.037, so a spot of radius 0.0042 spans about
            // 0.11 radians.
            jz = Mathf.Max((At(z + 0.002f, a) - At(z - 0.002f, a)).magnitude / 0.004f, 1e-3f);
            ja = Mathf.Max((At(z, a + 0.002f) - At(z, a - 0.002f)).magnitude / 0.004f, 1e-3f);
        }

        // How far a patch stands off the flesh.
        internal float Lift(float z)
        {
            Section(z, out float w, out float up, out float down, out _);
            // The offset is 2.5% of the larger of the half-width and the mean of up and down, plus
            // 1e-4. Patches placed on the exact hull can otherwise sink below the flat facets
            // between loft sides. At the sardine's z = 0.02 this is 0.025 × 0.036 + 0.0001, about
            // 0.001.
            return 0.025f * Mathf.Max(w, 0.5f * (up + down)) + 1e-4f;
        }
    }

    /// <summary>
    /// Holds one mesh under construction as parallel per-vertex lists: V positions, C linear
    /// colours, W bend and flap weights, and G loft groups, plus T as triangle indices. Every Add
    /// appends one entry to each per-vertex list, so they stay the same length. Done turns them
    /// into a Mesh.
    /// </summary>
    internal sealed class Builder
    {
        internal readonly List<Vector3> V = new List<Vector3>();
        internal readonly List<Color> C = new List<Color>();
        /// <summary>
        /// Written to UV channel 1 by Done: x is the bend weight from Add, y the flap weight.
        /// </summary>
        internal readonly List<Vector2> W = new List<Vector2>();
        internal readonly List<int> T = new List<int>();
        /// <summary>
        /// The loft group of each vertex, or -1. Normals smooths only vertices that share a group
        /// and a position.
        /// </summary>
        internal readonly List<int> G = new List<int>();
        /// <summary>
        /// Bend weight is 0 at or ahead of BendFrom and 1 at or behind Tail. Both must be set
        /// before the first Add, because Add bakes the weight into W immediately.
        /// </summary>
        internal float BendFrom;
        internal float Tail;
        internal string Name;
        /// <summary>
        /// _groups counts the lofts made so far. _group is the group given to new vertices, and it
        /// is -1 outside a Loft call.
        /// </summary>
        private int _groups;
        private int _group = -1;

        internal int Add(Vector3 p, Color c, float flap = 0f)
        {
            // Bend weight grows from BendFrom to Tail.
            float range = Mathf.Max(BendFrom - Tail, 1e-3f);
            // The clamped linear position between BendFrom and Tail, stored as b^1.5. For the
            // sardine (0.06 to -0.17, range 0.23), a vertex at z = -0.055 has b = 0.5 and a weight
            // of about 0.354. Without the 1e-3 floor, a builder with BendFrom equal to Tail would
            // divide by zero.
            float b = Mathf.Clamp01((BendFrom - p.z) / range);
            V.Add(p);
            C.Add(Linear(c));
            W.Add(new Vector2(b * Mathf.Sqrt(b), flap));
            G.Add(_group);
            // Returns the new vertex's index for use in Tri.
            return V.Count - 1;
        }

        /// <summary>
        /// Appends one triangle in the given winding order. Indices are not checked against V.
        /// </summary>
        internal void Tri(int a, int b, int c)
        {
            T.Add(a);
            T.Add(b);
            T.Add(c);
        }

        internal Hull Loft(Ring[] rings, int sides, Vector3 nose, Vector3 tail,
                           Color noseColor, Color tailColor)
        {
            // Same as the painted overload, with each vertex coloured by the default Back/Belly
            // blend.
            return Loft(rings, sides, nose, tail, noseColor, tailColor, null);
        }

        /// <summary>
        /// Lays the vertices out ring by ring, side by side: ring r, side s is at flesh + r * sides
        /// + s. QuadOf, QuadPatch and SpotAt depend on that layout. It needs at least one ring and,
        /// to form a tube, at least two. The returned Hull describes the same surface as a smooth
        /// function.
        /// </summary>
        internal Hull Loft(Ring[] rings, int sides, Vector3 nose, Vector3 tail,
                           Color noseColor, Color tailColor, Paint paint)
        {
            int flesh = V.Count;
            // One group for the whole loft, including its nose and tail, so Normals smooths within
            // it. A second loft gets a new group, so vertices where two lofts touch are not
            // merged.
            _group = _groups++;
            for (int ring = 0; ring < rings.Length; ring++)
            {
                Ring r = rings[ring];
                for (int s = 0; s < sides; s++)
                {
                    // Side 0 is the top (a = 0), and sides advance toward +x first, since x is
                    // sin(a) times the width.
                    float a = 2f * Mathf.PI * s / sides;
                    float across = Mathf.Sin(a);
                    float c = Mathf.Cos(a);
                    float up = r.Y + (c >= 0f ? c * r.Up : c * r.Down);
                    // The default colour ramps from belly to back. c = 1 gives 1.35, clamped to 1,
                    // which is pure Back. c = -0.5 gives 0, pure Belly. A side at c = 0 gives
                    // 0.45, which smoothsteps to about 0.43.
                    float d = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(c * 0.9f + 0.45f));
                    Add(new Vector3(across * r.W, up, r.Z),
                        paint != null ? paint(ring, s, a) : Color.Lerp(r.Belly, r.Back, d));
                }
            }
            // Each pair of neighbouring rings is joined by sides quads, each split into two
            // triangles. The (s + 1) % sides index closes the seam between the last side and the
            // first.
            for (int ring = 0; ring + 1 < rings.Length; ring++)
            {
                int first = flesh + ring * sides;
                int next = first + sides;
                for (int s = 0; s < sides; s++)
                {
                    int t = (s + 1) % sides;
                    Tri(first + s, next + s, first + t);
                    Tri(first + t, next + s, next + t);
                }
            }
            // The nose vertex is fanned to the first ring.
            int noseIx = Add(nose, noseColor);
            for (int s = 0; s < sides; s++) Tri(noseIx, flesh + s, flesh + (s + 1) % sides);
            int last = flesh + (rings.Length - 1) * sides;
            int tailIx = Add(tail, tailColor);
            // The tail fan uses the opposite winding to the nose fan, because it closes the tube
            // from the other end and must face outward there.
            for (int s = 0; s < sides; s++) Tri(tailIx, last + (s + 1) % sides, last + s);
            // Reset so fins, spots and ribbons added after this loft keep their own face normals.
            _group = -1;
            // The Hull interpolates between rings in z but uses the exact sin/cos section in
            // angle, so it is smoother than the 8-to-14-sided facets. Lift compensates for that
            // difference.
            return new Hull(rings, nose, tail);
        }

        /// <summary>
        /// Fills the outline as a fan from its first point, giving outline.Length - 2 triangles. A
        /// concave outline can therefore fold over itself. colors, and flap if given, need at least
        /// as many entries as outline.
        /// </summary>
        internal void Fin(Vector3[] outline, Color[] colors, float[] flap = null)
        {
            int b = V.Count;
            for (int i = 0; i < outline.Length; i++)
                Add(outline[i], colors[i], flap != null ? flap[i] : 0f);
            for (int i = 1; i + 1 < outline.Length; i++) Tri(b, b + i, b + i + 1);
        }

        // A fin fanned from a given centre, so a concave outline still fills.
        internal void FanFin(Vector3 centre, Color centreColor, Vector3[] outline,
                             Color[] colors)
        {
            // The hub is added before the outline, so the outline starts at hub + 1 and the n fan
            // triangles close back to the first outline point.
            int hub = Add(centre, centreColor);
            int b = V.Count;
            for (int i = 0; i < outline.Length; i++) Add(outline[i], colors[i]);
            for (int i = 0; i < outline.Length; i++)
                Tri(hub, b + i, b + (i + 1) % outline.Length);
        }

        // A colour edge needs its own verts - split the outline around a centre,
        // body-coloured on the inside, edge-coloured on the rim segments.
        internal void EdgedFin(Vector3[] outline, bool[] rim, float share, Color body,
                               Color edge, Vector3? centre = null)
        {
            // rim[i] marks the segment from outline point i to point i + 1. rim needs as many
            // entries as outline.
            int n = outline.Length;
            Vector3 c = Vector3.zero;
            for (int i = 0; i < n; i++) c += outline[i];
            // Without an explicit centre, the hub is the average of the outline points.
            Vector3 ctr = centre ?? c / n;
            Vector3[] ring = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                // A point is pulled inward if either segment touching it is a rim segment. With
                // share 0.14 it moves to 86% of its distance from the centre, leaving a band for
                // the edge colour.
                bool edged = rim[i] || rim[(i + n - 1) % n];
                ring[i] = edged ? ctr + (outline[i] - ctr) * (1f - share) : outline[i];
            }
            // The inner fan uses the pulled points in body colour. The loop below fills each
            // segment's gap between the outline and the pulled points.
            int h = Add(ctr, body);
            int b = V.Count;
            for (int i = 0; i < n; i++) Add(ring[i], body);
            for (int i = 0; i < n; i++) Tri(h, b + i, b + (i + 1) % n);
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                // A non-rim segment can still have a pulled end, where it meets a rim segment, so
                // its gap is filled with a body-coloured quad.
                if (!rim[i])
                {
                    // Neither end moved, so there is no gap to fill.
                    if (ring[i] == outline[i] && ring[j] == outline[j]) continue;
                    int p = Add(outline[i], body), q = Add(outline[j], body);
                    int jj = Add(ring[j], body), ii = Add(ring[i], body);
                    Tri(p, q, jj);
                    Tri(p, jj, ii);
                    continue;
                }
                // A rim segment gets its own four edge-coloured vertices. The colour change then
                // stays a sharp line instead of blending across shared vertices.
                int a = Add(outline[i], edge), d = Add(outline[j], edge);
                int jj2 = Add(ring[j], edge), ii2 = Add(ring[i], edge);
                Tri(a, d, jj2);
                Tri(a, jj2, ii2);
            }
        }

        // Something laid on the flesh: a small patch standing above the surface so it
        // cannot vanish into it.
        internal void Spot(Hull h, float z, float a, float rz, float ra, Color c,
                           int corners = 6, float lift = 1f, bool mirror = true)
        {
            // With mirror, a second copy is placed at angle -a, which is the same spot reflected
            // to x < 0, since x is sin(a) times the width.
            for (int side = 0; side < (mirror ? 2 : 1); side++)
            {
                float sign = side == 0 ? 1f : -1f;
                float angle = a * sign;
                h.Rates(z, angle, out float jz, out float ja);
                float lift1 = h.Lift(z) * lift;
                // The centre vertex sits on the hull at (z, angle), lifted along the hull normal
                // by Lift times the lift factor. Larger factors place later layers such as pupils
                // above earlier ones.
                int mid = Add(h.At(z, angle) + h.Normal(z, angle) * lift1, c);
                int first = V.Count;
                for (int i = 0; i < corners; i++)
                {
                    float v = 2f * Mathf.PI * i / corners;
                    // rz and ra are surface distances. Dividing by the local rates turns them into
                    // z and angle offsets, so a spot with rz == ra stays round on both narrow and
                    // wide sections. On the mirrored copy, sign reverses the angle offsets so the
                    // corners mirror too.
                    float pz = z + rz * Mathf.Cos(v) / jz;
                    float pa = angle + sign * ra * Mathf.Sin(v) / ja;
                    Add(h.At(pz, pa) + h.Normal(pz, pa) * lift1, c);
                }
                // A fan of corners triangles around the centre vertex.
                for (int i = 0; i < corners; i++) Tri(mid, first + i, first + (i + 1) % corners);
            }
        }

        // A fisheye: an iris dot, a dark pupil whose long axis is the slit's own, and a
        // specular glint.
        internal void Eye(Hull h, float z, float a, float r, Color iris, float slit = 1f)
        {
            // The rates are taken at the eye's centre and convert the glint's offset, given in
            // surface distance, into z and angle.
            h.Rates(z, a, out float jz, out float ja);
            Spot(h, z, a, r, r, iris, 8, 1f, true);
            // The pupil has 0.6 of the iris radius. Its z radius is further scaled by slit, so the
            // shark's 0.55 narrows it along the body. Lift factor 2 keeps it above the iris.
            Spot(h, z, a, 0.6f * r * slit, 0.6f * r, EyeDark, 6, 2f, true);
            // The glint sits 0.28 r forward and 0.3 r toward the top. Spot negates the whole angle
            // on the mirrored copy, so there too it moves toward a = 0. Lift factor 3 keeps it
            // above the pupil.
            Spot(h, z + 0.28f * r / jz, a - 0.3f * r / ja, 0.2f * r, 0.2f * r, EyeShine, 4, 3f, true);
        }

        // A ribbon laid on a body's own surface - stripes, lateral lines, mouths. The path
        // is walked in arc length, so its spacing is even wherever the body's curvature is not.
        internal void Ribbon(Hull h, Vector2[] path, float half, Color c, int steps,
                             bool taper = false, bool mirror = true, float lift = 1.5f)
        {
            // Arc length along the path.
            float[] len = new float[path.Length];
            // The cumulative length of straight chords between the hull points of the path. The
            // path needs at least two points.
            for (int i = 1; i < path.Length; i++)
                len[i] = len[i - 1] + (h.At(path[i].x, path[i].y) -
                                        h.At(path[i - 1].x, path[i - 1].y)).magnitude;
            // Floored so that a path whose points all coincide still divides safely.
            float total = Mathf.Max(len[path.Length - 1], 1e-6f);
            var mid = new Vector2[steps + 1];
            int s = 0;
            // Places steps + 1 samples at equal lengths along the path. For chord lengths 1 and 2
            // (len = 0, 1, 3) and steps = 3, the samples at 0, 1, 2 and 3 land on path[0],
            // path[1], halfway along the second chord, and path[2]. steps must be at least 1.
            for (int i = 0; i <= steps; i++)
            {
                float at = total * i / steps;
                while (s + 2 < path.Length && len[s + 1] < at) s++;
                // s only moves forward as the samples advance, and it stops at the last chord, so
                // s + 1 stays inside the path.
                float span = Mathf.Max(len[s + 1] - len[s], 1e-6f);
                mid[i] = Vector2.Lerp(path[s], path[s + 1], Mathf.Clamp01((at - len[s]) / span));
            }
            // Mirroring negates the angle of every sample, giving the reflected ribbon on the
            // other side.
            for (int side = 0; side < (mirror ? 2 : 1); side++)
            {
                float sign = side == 0 ? 1f : -1f;
                int first = V.Count;
                for (int i = 0; i <= steps; i++)
                {
                    Vector2 p = mid[i];
                    // The end samples use a one-sided neighbour, so the tangent at each end comes
                    // from the nearest sample only.
                    Vector2 prev = mid[Mathf.Max(i - 1, 0)];
                    Vector2 next = mid[Mathf.Min(i + 1, steps)];
                    Vector3 q = h.At(p.x, p.y * sign);
                    Vector3 n = h.Normal(p.x, p.y * sign);
                    Vector3 tangent = h.At(next.x, next.y * sign) - h.At(prev.x, prev.y * sign);
                    // With taper, the width grows from 0.3 of half at the ends to the full half at
                    // the middle, following sin(pi × i / steps).
                    float width = half * (taper ? Mathf.Lerp(0.3f, 1f, Mathf.Sin(Mathf.PI * i / steps)) : 1f);
                    // The cross of the normal and the tangent lies in the surface, across the
                    // path, so the strip's two edges sit at plus and minus width.
                    Vector3 across = Vector3.Cross(n, tangent).normalized * width;
                    Vector3 up = n * (h.Lift(p.x) * lift);
                    // Two vertices per sample: first the +across edge, then the -across edge. The
                    // strip's triangles depend on that even/odd order.
                    Add(q + across + up, c);
                    Add(q - across + up, c);
                }
                // Each consecutive pair of samples forms a quad from k, k + 1, k + 2 and k + 3,
                // split into two triangles.
                for (int i = 0; i < steps; i++)
                {
                    int k = first + 2 * i;
                    Tri(k, k + 1, k + 3);
                    Tri(k, k + 3, k + 2);
                }
            }
        }

        // Smooth normals: vertices at the same position within one loft share their summed
        // face normals; fins, spots and the rest keep their own.
        internal List<Vector3> Normals()
        {
            // Each triangle adds its unnormalised face cross product to its three vertices. The
            // cross product's length is twice the triangle's area, so larger faces weigh more.
            var area = new Vector3[V.Count];
            for (int k = 0; k + 2 < T.Count; k += 3)
            {
                int a = T[k], b = T[k + 1], c = T[k + 2];
                Vector3 face = Vector3.Cross(V[b] - V[a], V[c] - V[a]);
                area[a] += face;
                area[b] += face;
                area[c] += face;
            }
            // The key combines the position with the loft group, so only vertices of the same loft
            // at exactly the same coordinates are summed. For example, the tang's two rings at z =
            // -0.125 have the same geometry but different colours, so they share a normal and the
            // colour seam does not show as a crease.
            var sum = new Dictionary<Vector4, Vector3>();
            for (int i = 0; i < V.Count; i++)
            {
                // Vertices outside any loft are left out of the sums and keep their own
                // accumulated normal below.
                if (G[i] < 0) continue;
                var key = new Vector4(V[i].x, V[i].y, V[i].z, G[i]);
                sum.TryGetValue(key, out Vector3 got);
                sum[key] = got + area[i];
            }
            var normals = new List<Vector3>(V.Count);
            for (int i = 0; i < V.Count; i++)
            {
                Vector3 n = G[i] >= 0
                    ? sum[new Vector4(V[i].x, V[i].y, V[i].z, G[i])]
                    : area[i];
                float m = n.magnitude;
                // A vertex used by no triangle, or only by degenerate ones, gets straight up
                // instead of a division by zero.
                normals.Add(m > 1e-12f ? n / m : Vector3.up);
            }
            return normals;
        }

        /// <summary>
        /// The single-colour form of the fan fin above, with the same fan from the first point.
        /// </summary>
        internal void Fin(Vector3[] outline, Color c, float[] flap = null)
        {
            int b = V.Count;
            for (int i = 0; i < outline.Length; i++)
                Add(outline[i], c, flap != null ? flap[i] : 0f);
            for (int i = 1; i + 1 < outline.Length; i++) Tri(b, b + i, b + i + 1);
        }

        // Slabs drawn from the rows they were written as: x across, the two outline z
        // values, half depth, and the middle height, one entry per row.
        internal void Slab(float side, float[] x, float[] front, float[] back,
                           float[] thick, float y, Color top, Color bottom)
        {
            // Uses the same top and bottom colour on every row. With no lead colours, each
            // leading-edge vertex gets the midpoint of top and bottom.
            Slab(side, x, front, back, thick, y, Same(top, x.Length), Same(bottom, x.Length), null);
        }

        private static Color[] Same(Color c, int n)
        {
            var a = new Color[n];
            for (int i = 0; i < n; i++) a[i] = c;
            return a;
        }

        /// <summary>
        /// Each row is a cross-section at offset side × x[i]: a top and a bottom edge, each running
        /// from front[i] to back[i] in z, with half-depth thick[i] around height y, plus a
        /// leading-edge vertex at mid-height. Consecutive rows are joined into a closed strip,
        /// except at the first and last rows, which are left open.
        /// </summary>
        internal void Slab(float side, float[] x, float[] front, float[] back,
                           float[] thick, float y, Color[] top, Color[] bottom,
                           Color[] lead)
        {
            int n = x.Length;
            int first = V.Count;
            for (int i = 0; i < n; i++)
            {
                // Rows need at least two entries: with one, the division is 0 / 0. Flap weight is
                // f², so the five manta rows get 0, 0.0625, 0.25, 0.5625 and 1.
                float f = (float)i / (n - 1);
                float sway = f * f;
                float mid = 0.5f * (front[i] + back[i]);
                Add(new Vector3(side * x[i], y + thick[i], front[i]), top[i], sway);
                Add(new Vector3(side * x[i], y + thick[i], back[i]), top[i], sway);
                Add(new Vector3(side * x[i], y - thick[i], front[i]), bottom[i], sway);
                Add(new Vector3(side * x[i], y - thick[i], back[i]), bottom[i], sway);
                // The leading vertex sits 2% of the half-chord ahead of the front edge, making a
                // thin wedge at the front of each row.
                Add(new Vector3(side * x[i], y, front[i] + 0.02f * (front[i] - mid)),
                    lead != null ? lead[i] : Color.Lerp(top[i], bottom[i], 0.5f), sway);
            }
            for (int i = 0; i + 1 < n; i++)
            {
                // Five vertices per row: top-front, top-back, bottom-front, bottom-back and lead,
                // at offsets 0 to 4.
                int p = first + i * 5;
                int q = p + 5;
                // Top, bottom, leading faces and back edge - outward from the mirrored side.
                Quad(side, p, p + 1, q + 1, q);
                // The bottom face of the strip.
                Quad(side, p + 3, p + 2, q + 2, q + 3);
                // The two quads through the lead vertex close the front edge, one from the bottom
                // to the lead and one from the lead to the top.
                Quad(side, p + 2, p + 4, q + 4, q + 2);
                Quad(side, p + 4, p, q, q + 4);
                // The flat back edge joins top-back to bottom-back.
                Quad(side, p + 1, p + 3, q + 3, q + 1);
            }
        }

        /// <summary>
        /// Reflecting the geometry to the negative side reverses its handedness. The winding is
        /// swapped there, so both mirrored slabs face the same way relative to their own surfaces.
        /// </summary>
        private void Quad(float side, int a, int b, int c, int d)
        {
            if (side > 0f)
            {
                Tri(a, b, c);
                Tri(a, c, d);
            }
            else
            {
                Tri(a, c, b);
                Tri(a, d, c);
            }
        }

        // A small flat polygon around a point, lifted off the surface along its normal.
        internal void Patch(Vector3 at, Vector3 n, float r, Color c,
                            float lift = 0.002f, int corners = 4)
        {
            // The helper axis is chosen so it is never nearly parallel to n: forward normally, up
            // when n is close to the z axis.
            Vector3 across = Mathf.Abs(n.z) > 0.9f ? Vector3.up : Vector3.forward;
            Vector3 u = Vector3.Cross(n, across).normalized;
            // u and v span the plane at right angles to n. Their length is 1 when n has unit
            // length, as Normal and QuadOf return it.
            Vector3 v = Vector3.Cross(n, u);
            Vector3 centre = at + n * lift;
            int first = V.Count;
            for (int i = 0; i < corners; i++)
            {
                float a = 2f * Mathf.PI * i / corners;
                // The polygon has no centre vertex. Its corners lie on radius r, and they are
                // fanned from the first corner, giving corners - 2 triangles.
                Add(centre + (u * Mathf.Cos(a) + v * Mathf.Sin(a)) * r, c);
            }
            for (int i = 1; i + 1 < corners; i++) Tri(first, first + i, first + i + 1);
        }

        /// <summary>
        /// Reads one loft quad by the ring-major layout Loft wrote. a and d are on ring i, b and c
        /// on ring i + 1, and k + 1 wraps to side 0. first must be the loft's first vertex index, i
        /// must lie in 0..rings-2 and k in 0..sides-1.
        /// </summary>
        internal void QuadOf(int first, int sides, int i, int k, out Vector3 a, out Vector3 b,
                             out Vector3 c, out Vector3 d, out Vector3 n)
        {
            int l = (k + 1) % sides;
            a = V[first + i * sides + k];
            b = V[first + (i + 1) * sides + k];
            c = V[first + (i + 1) * sides + l];
            d = V[first + i * sides + l];
            // The normal is the cross product of the two diagonals. It is flipped to point away
            // from the z axis, using x and y only, not the ring's own centre height.
            n = Vector3.Cross(c - a, d - b).normalized;
            Vector3 mid = 0.25f * (a + b + c + d);
            if (Vector3.Dot(n, new Vector3(mid.x, mid.y, 0f)) < 0f) n = -n;
        }

        internal void QuadPatch(int first, int sides, int i, int k, float s, float t,
                                float r, Color col, float lift = 0.002f, int corners = 4)
        {
            QuadOf(first, sides, i, k, out Vector3 a, out Vector3 b, out Vector3 c, out Vector3 d,
                   out Vector3 n);
            // s moves from ring i toward ring i + 1, and t moves from side k toward side k + 1.
            // For example, s = 0.5 and t = 0.38 lands halfway along the body direction, a little
            // over a third of the way across the facet.
            Vector3 p = Vector3.Lerp(Vector3.Lerp(a, d, t), Vector3.Lerp(b, c, t), s);
            Patch(p, n, r, col, lift, corners);
        }

        /// <summary>
        /// Checks every quad of the loft, (rings - 1) × sides of them (48 for the puffer's 7 rings
        /// of 8), and keeps the one whose centre is nearest the target. On a tie the first quad
        /// found wins, because the test is strictly less than.
        /// </summary>
        internal void SpotAt(int first, int sides, int rings, Vector3 target, float r,
                             Color col, float lift = 0.002f, int corners = 4)
        {
            float best = float.PositiveInfinity;
            int bi = 0, bk = 0;
            for (int i = 0; i + 1 < rings; i++)
                for (int k = 0; k < sides; k++)
                {
                    QuadOf(first, sides, i, k, out Vector3 a, out Vector3 b, out Vector3 c, out Vector3 d,
                           out _);
                    Vector3 mid = 0.25f * (a + b + c + d);
                    Vector3 to = mid - target;
                    float m = to.sqrMagnitude;
                    if (m < best)
                    {
                        best = m;
                        bi = i;
                        bk = k;
                    }
                }
            QuadOf(first, sides, bi, bk, out Vector3 pa, out Vector3 pb, out Vector3 pc, out Vector3 pd,
                   out Vector3 n);
            Vector3 mid2 = 0.25f * (pa + pb + pc + pd);
            // Project the target onto the nearest facet's plane.
            Vector3 foot = target - n * Vector3.Dot(target - mid2, n);
            Patch(foot, n, r, col, lift, corners);
        }

        internal void Spike(Vector3 dir, float baseR, float length, float width, Color root, Color tip)
        {
            // The helper axis is forward when dir is close to vertical and up otherwise, so the
            // cross product below never degenerates.
            Vector3 across = Mathf.Abs(dir.y) > 0.9f ? Vector3.forward : Vector3.up;
            Vector3 u = Vector3.Cross(dir, across).normalized;
            Vector3 v = Vector3.Cross(dir, u);
            // Starts just below the wall, so its base is hidden inside the flesh.
            Vector3 below = dir * (baseR * 0.96f);
            int first = V.Count;
            for (int k = 0; k < 3; k++)
            {
                float a = 2f * Mathf.PI * k / 3f;
                Add(below + (u * Mathf.Cos(a) + v * Mathf.Sin(a)) * width, root);
            }
            // The apex is bent backward by adding -0.25 to z before normalising. For dir = (0, 1,
            // 0) with the ball's 0.085 + 0.032, it lands at about (0, 0.113, -0.028).
            int apex = Add((dir + new Vector3(0, 0, -0.25f)).normalized * (baseR + length), tip);
            // Only the three side faces are made. The base is left open inside the body.
            Tri(first, first + 1, apex);
            Tri(first + 1, first + 2, apex);
            Tri(first + 2, first, apex);
        }

        /// <summary>
        /// Normals come from Builder.Normals, not from the mesh's own recalculation, so loft groups
        /// smooth and fins stay faceted. W goes into UV channel 1 for the shader.
        /// UploadMeshData(true) frees the CPU copy, so the mesh can no longer be read or edited
        /// afterwards.
        /// </summary>
        internal Mesh Done()
        {
            var m = new Mesh { name = Name };
            m.SetVertices(V);
            m.SetColors(C);
            m.SetUVs(1, W);
            m.SetTriangles(T, 0);
            m.SetNormals(Normals());
            m.RecalculateBounds();
            m.UploadMeshData(true);
            return m;
        }
    }

    // ------------------------------ the fish -------------------------------------------

    // The rings run nose to tail in the body's own frame: x across, y up, z from nose
    // (+large) to tail (-large).

    // A small silver schooling fish: fusiform, dark above, silvery below, a row of dark
    // spots and a pale eye.
    private static Builder Sardine()
    {
        Color back = Rgb(0.10f, 0.24f, 0.42f);
        Color flank = Rgb(0.34f, 0.52f, 0.68f);
        Color stripe = Rgb(0.80f, 0.87f, 0.92f);  // iridescent flank
        Color belly = Rgb(0.94f, 0.95f, 0.97f);   // pearly white
        Color fin = Rgb(0.62f, 0.70f, 0.78f);
        Color tail = Rgb(0.24f, 0.34f, 0.50f);
        // Bend weight starts just behind the widest rings at z 0.06 and reaches 1 at -0.17, which
        // lies beyond the tail fin's tips at about -0.178.
        var b = new Builder { BendFrom = 0.06f, Tail = -0.17f };
        var rings = new[]
        {
            new Ring(0.112f, 0.011f, 0.014f, 0.013f, -0.002f, back, belly),
            new Ring(0.090f, 0.019f, 0.026f, 0.024f, 0f, back, belly),
            new Ring(0.060f, 0.025f, 0.034f, 0.032f, 0f, back, belly),
            new Ring(0.020f, 0.027f, 0.037f, 0.035f, 0f, back, belly),
            new Ring(-0.030f, 0.022f, 0.030f, 0.027f, 0f, back, belly),
            new Ring(-0.075f, 0.013f, 0.018f, 0.015f, 0.001f, back, belly),
            new Ring(-0.100f, 0.006f, 0.009f, 0.007f, 0.002f, back, belly)
        };
        // The loft has eight sides. The paint gives four bands by d = cos(a): back above 0.5,
        // blending to flank; then stripe to flank from 0.5 down to -0.3; then flat belly. At a =
        // pi/2, d = 0 gives pure stripe.
        Hull h = b.Loft(rings, 8, P(0, -0.003f, 0.128f), P(0, 0.002f, -0.107f), back, flank,
            (int ring, int s, float a) =>
            {
                float d = Mathf.Cos(a);
                if (d > 0.5f) return Color.Lerp(flank, back, (d - 0.5f) * 2f);
                if (d > -0.3f) return Color.Lerp(stripe, flank, Mathf.Clamp01(d * 2f));
                return belly;
            });
        // A thin dark line curving across the upper flank near z 0.065, from a = 0.5 down to 2.4,
        // mirrored to both sides.
        b.Ribbon(h, new[] { Q(0.070f, 0.5f), Q(0.063f, 1.1f), Q(0.063f, 1.8f), Q(0.072f, 2.4f) },
            0.0016f, Rgb(0.22f, 0.32f, 0.48f), 6, false, true, 1.5f);
        // Four dark dots at z 0.035, 0.011, -0.013 and -0.037 on the upper flank (a = 0.85). Each
        // has four corners and is mirrored.
        for (int i = 0; i < 4; i++)
            b.Spot(h, 0.035f - 0.024f * i, 0.85f, 0.0042f, 0.0042f, Rgb(0.08f, 0.14f, 0.28f), 4);
        b.Eye(h, 0.094f, 1.3f, 0.0085f, Rgb(0.82f, 0.80f, 0.62f));
        // A short dark stroke low near the nose, two steps long, on both sides.
        b.Ribbon(h, new[] { Q(0.122f, 1.75f), Q(0.104f, 1.95f) }, 0.0012f, Rgb(0.12f, 0.14f, 0.2f),
            2, false, true, 1.5f);
        // The caudal fin in the x = 0 plane, fanned from its upper root point. The two outer tips
        // take the darker tail colour.
        b.Fin(new[] { P(0, 0.008f, -0.100f), P(0, 0.056f, -0.178f), P(0, 0.000f, -0.138f),
            P(0, -0.052f, -0.176f), P(0, -0.008f, -0.100f) },
            new[] { fin, tail, fin, tail, fin });
        b.Fin(new[] { P(0, 0.034f, 0.026f), P(0, 0.068f, -0.002f), P(0, 0.058f, -0.014f),
            P(0, 0.030f, -0.030f) }, new[] { back, tail, tail, back });
        b.Fin(new[] { P(0, -0.022f, -0.050f), P(0, -0.036f, -0.073f), P(0, -0.014f, -0.084f) },
            new[] { fin, fin, fin });
        // side = -1 and then +1, which mirrors x for the pectoral and pelvic pairs.
        for (int side = -1; side <= 1; side += 2)
        {
            b.Fin(new[] { P(side * 0.021f, -0.010f, 0.055f), P(side * 0.044f, -0.022f, 0.028f),
                P(side * 0.037f, -0.027f, 0.024f), P(side * 0.019f, -0.019f, 0.050f) },
                new[] { fin, fin, fin, fin });
            b.Fin(new[] { P(side * 0.008f, -0.028f, -0.005f), P(side * 0.017f, -0.044f, -0.028f),
                P(side * 0.005f, -0.026f, -0.025f) }, new[] { fin, fin, fin });
        }
        b.Name = "FA_SeaLife_Sardine";
        return b;
    }

    // A flat deep-bodied reef fish - the blue tang with its dark markings and yellow tail,
    // or the all-yellow tang.
    private static Builder Tang(bool blue)
    {
        // The yellow one is a little longer and its fins flare taller.
        Color body = blue ? Rgb(0.08f, 0.30f, 0.95f) : Rgb(1f, 0.85f, 0.06f);
        Color back = blue ? Rgb(0.06f, 0.22f, 0.80f) : Rgb(0.97f, 0.76f, 0.04f);
        Color belly = blue ? Rgb(0.30f, 0.56f, 1f) : Rgb(1f, 0.93f, 0.40f);
        // The blue tang's tail is yellow, while the yellow tang's tail is just its body colour.
        Color tail = blue ? Rgb(1f, 0.84f, 0.08f) : body;
        Color dark = Rgb(0.03f, 0.04f, 0.12f);
        // The rim colour of the edged fins: dark on the blue fish, pale cream on the yellow one.
        Color slit = blue ? dark : Rgb(1f, 0.96f, 0.62f);
        // wide pushes the first ring and the nose forward (yellow: mouth = 0.195 + 0.042 = 0.237),
        // and flare scales the outer fin heights by 1.18.
        float wide = blue ? 0f : 0.03f;
        float flare = blue ? 1f : 1.18f;
        float mouth = 0.195f + wide * 1.4f;
        // Bend weight runs from the body's middle (z = 0) back to -0.22, which lies beyond the
        // tail ring at -0.148.
        var b = new Builder { BendFrom = 0f, Tail = -0.22f };
        // Rings 6 and 7 share z = -0.125 and the same geometry, differing only in colour. That
        // gives a hard body-to-tail colour change, while Hull.Section skips the zero-length
        // interval and Normals merges their normals.
        var rings = new[]
        {
            new Ring(0.160f + wide, 0.016f, 0.035f, 0.035f, blue ? -0.012f : -0.022f, body, belly),
            new Ring(0.120f, 0.034f, 0.09f, 0.085f, 0f, body, belly),
            new Ring(0.070f, 0.043f, 0.135f, 0.120f, 0f, body, belly),
            new Ring(0.020f, 0.046f, 0.152f, 0.132f, 0f, body, belly),
            new Ring(-0.040f, 0.042f, 0.140f, 0.118f, 0f, body, belly),
            new Ring(-0.090f, 0.032f, 0.105f, 0.088f, 0f, body, belly),
            new Ring(-0.125f, 0.018f, 0.052f, 0.044f, 0f, body, belly),
            new Ring(-0.125f, 0.018f, 0.052f, 0.044f, 0f, tail, tail),
            new Ring(-0.148f, 0.010f, 0.026f, 0.022f, 0f, tail, tail)
        };
        // Rings 7 and 8 are painted tail colour. Every other ring gets countershading with the
        // default thresholds.
        Hull body2 = b.Loft(rings, 12, P(0, blue ? -0.014f : -0.026f, mouth), P(0, 0f, -0.158f),
            body, tail, (int ring, int s, float a) => ring >= 7 ? tail : Counter(a, back, body, belly));
        if (blue)
        {
            // A broad tapered dark band along the upper flank. The second ribbon is a narrower
            // untapered loop that rises higher toward the back and joins it near the tail. Both
            // are mirrored.
            b.Ribbon(body2, new[]
            {
                Q(0.130f, 1.2f), Q(0.080f, 1.02f), Q(0.020f, 0.95f), Q(-0.040f, 0.98f),
                Q(-0.090f, 1.1f), Q(-0.122f, 1.35f)
            }, 0.018f, dark, 12, true, true, 1.5f);
            b.Ribbon(body2, new[]
            {
                Q(0.072f, 1.0f), Q(0.075f, 0.6f), Q(0.035f, 0.38f), Q(-0.030f, 0.37f),
                Q(-0.080f, 0.50f), Q(-0.11f, 0.9f), Q(-0.121f, 1.3f)
            }, 0.011f, dark, 14, false, true, 1.5f);
        }
        else
        {
            // The yellow tang gets a single short pale stroke near the tail ring instead of the
            // dark bands.
            b.Ribbon(body2, new[] { Q(-0.110f, 1.5f), Q(-0.124f, 1.6f) }, 0.004f, Rgb(1f, 1f, 0.96f),
                2, false, true, 2f);   // the pale tail band
        }
        b.Ribbon(body2, new[] { Q(0.105f, 0.7f), Q(0.098f, 1.3f), Q(0.1f, 1.9f), Q(0.11f, 2.4f) },
            0.0025f, blue ? Rgb(0.04f, 0.16f, 0.60f) : Rgb(0.88f, 0.64f, 0.03f), 8, false, true,
            2.5f);   // the lateral line
        // The stroke sits just behind the mouth point, which moves with the yellow variant's
        // longer snout.
        b.Ribbon(body2, new[] { Q(mouth - 0.008f, 1.85f), Q(mouth - 0.020f, 2.15f) }, 0.0025f,
            Rgb(0.10f, 0.08f, 0.10f), 2, false, true, 1.5f);   // the mouth
        // The eye is on the upper flank near the head (a = 1.15).
        b.Eye(body2, 0.135f, 1.15f, 0.014f, blue ? Rgb(0.16f, 0.20f, 0.38f) : Rgb(0.20f, 0.16f, 0.06f));
        // Dorsal and anal - one fin each, body-coloured with an edged rim.
        b.EdgedFin(new[]
        {
            P(0f, 0.100f, 0.11f), P(0f, 0.190f * flare, 0.05f), P(0f, 0.205f * flare, -0.02f),
            P(0f, 0.170f * flare, -0.1f), P(0f, 0.045f, -0.13f)
        }, new[] { true, true, true, true, false }, 0.14f, body, slit);
        // The anal fin has three rim segments. The fourth, from its rear root back to the front
        // root, lies along the body and stays body-coloured.
        b.EdgedFin(new[]
        {
            P(0f, -0.095f, 0.04f), P(0f, -0.17f * flare, -0.010f), P(0f, -0.155f * flare, -0.085f),
            P(0f, -0.040f, -0.13f)
        }, new[] { true, true, true, false }, 0.14f, body, slit);
        var tailF = new[]
        {
            P(0f, 0.022f, -0.148f), P(0f, 0.100f, -0.235f), P(0f, 0f, -0.212f),
            P(0f, -0.095f, -0.232f), P(0f, -0.020f, -0.148f)
        };
        // The blue tail rims segments 0 and 3, from each root out to its tip. The yellow tail rims
        // segments 1 and 2, from the upper tip through the notch to the lower tip.
        b.EdgedFin(tailF, blue ? new[] { true, false, false, true, false }
            : new[] { false, true, true, false, false }, 0.16f, tail, slit);
        Color tipC = blue ? Rgb(0.4f, 0.6f, 1f) : Rgb(1f, 0.9f, 0.30f);
        for (int side = -1; side <= 1; side += 2)
        {
            // The pectorals fade from body colour at the root to tipC at the two outer points.
            b.Fin(new[] { P(side * 0.038f, -0.005f, 0.080f), P(side * 0.088f, -0.025f, 0.020f),
                P(side * 0.078f, -0.055f, 0.025f), P(side * 0.036f, -0.035f, 0.070f) },
                new[] { body, tipC, tipC, body });
            b.Fin(new[] { P(side * 0.015f, -0.110f, 0.060f), P(side * 0.030f, -0.155f, 0.030f),
                P(side * 0.012f, -0.120f, 0.025f) }, new[] { body, body, body });
        }
        b.Name = blue ? "FA_SeaLife_BlueTang" : "FA_SeaLife_YellowTang";
        return b;
    }

    // A clown fish - deep compressed body and three white bands with black rims.
    private static Builder Clown()
    {
        Color orange = Rgb(1.00f, 0.42f, 0.04f);         // orange
        Color white = Rgb(0.98f, 0.98f, 0.96f);          // bandwhite
        Color black = Rgb(0.05f, 0.04f, 0.04f);          // bandedge
        var b = new Builder { BendFrom = 0f, Tail = -0.13f };
        var rings = new List<Ring>();
        // Each ring uses one colour for both Back and Belly, so Loft's default blend returns that
        // colour unchanged. Colours then blend only along z between rings. Placing each thin black
        // ring 0.004 ahead of a white one confines the black to a narrow rim.
        void Band(float z, float wd, float up, float down, Color c)
        {
            rings.Add(new Ring(z, wd, up, down, 0f, c, c));
        }
        // Orange anterior body.
        Band(0.090f, 0.022f, 0.030f, 0.028f, orange);
        Band(0.065f, 0.032f, 0.045f, 0.040f, orange);
        // Band 1 - with its black rim.
        Band(0.058f, 0.034f, 0.048f, 0.042f, black);
        Band(0.054f, 0.035f, 0.050f, 0.044f, white);
        Band(0.040f, 0.037f, 0.054f, 0.046f, white);
        Band(0.036f, 0.037f, 0.055f, 0.046f, black);
        // Orange between bands 1 and 2.
        Band(0.032f, 0.037f, 0.055f, 0.046f, orange);
        Band(0.010f, 0.036f, 0.054f, 0.045f, orange);
        // Band 2 - widest.
        Band(0.006f, 0.036f, 0.053f, 0.045f, black);
        Band(0.002f, 0.035f, 0.052f, 0.044f, white);
        Band(-0.018f, 0.032f, 0.047f, 0.040f, white);
        Band(-0.022f, 0.031f, 0.046f, 0.039f, black);
        // Orange between bands 2 and 3.
        Band(-0.026f, 0.030f, 0.045f, 0.038f, orange);
        Band(-0.060f, 0.020f, 0.030f, 0.026f, orange);
        // Band 3 - nearer the tail.
        Band(-0.064f, 0.019f, 0.028f, 0.025f, black);
        Band(-0.067f, 0.018f, 0.027f, 0.024f, white);
        Band(-0.078f, 0.014f, 0.020f, 0.018f, white);
        Band(-0.081f, 0.013f, 0.019f, 0.017f, orange);
        // There is no paint callback, so each ring shows the one colour Band gave it. Eight sides
        // keep the body coarse.
        Hull h = b.Loft(rings.ToArray(), 8, P(0, -0.004f, 0.110f), P(0, 0f, -0.086f), orange, orange);
        // Eye ahead of band 1.
        b.Eye(h, 0.075f, 1.20f, 0.011f, Rgb(0.85f, 0.42f, 0.05f));
        // A short dark stroke low on the snout (a from 1.8 to 2.15), two steps long, mirrored.
        b.Ribbon(h, new[] { Q(0.104f, 1.8f), Q(0.094f, 2.15f) }, 0.002f, Rgb(0.20f, 0.06f, 0.02f),
            2, false, true, 1.5f);
        // Tail - orange with a black rim.
        b.EdgedFin(new[]
        {
            P(0f, 0.012f, -0.082f), P(0f, 0.040f, -0.104f), P(0f, 0.042f, -0.128f),
            P(0f, 0.016f, -0.142f), P(0f, -0.016f, -0.142f), P(0f, -0.042f, -0.128f),
            P(0f, -0.040f, -0.104f), P(0f, -0.012f, -0.082f)
        }, new[] { true, true, true, true, true, true, true, false }, 0.20f, orange, black);
        // Dorsal and anal - black rims on each fin's own outline.
        b.EdgedFin(new[]
        {
            P(0f, 0.048f, 0.045f), P(0f, 0.074f, 0.030f), P(0f, 0.080f, 0.006f),
            P(0f, 0.066f, -0.010f), P(0f, 0.082f, -0.030f), P(0f, 0.072f, -0.056f),
            P(0f, 0.026f, -0.068f)
        }, new[] { true, true, true, true, true, true, false }, 0.20f, orange, black);
        // As with the dorsal and tail, the last segment, along the body, is left unrimmed.
        b.EdgedFin(new[]
        {
            P(0f, -0.042f, -0.010f), P(0f, -0.068f, -0.030f), P(0f, -0.062f, -0.056f),
            P(0f, -0.024f, -0.068f)
        }, new[] { true, true, true, false }, 0.22f, orange, black);
        for (int side = -1; side <= 1; side += 2)
        {
            // Pectorals plain orange, pelvics with a black rim.
            b.Fin(new[] { P(side * 0.032f, -0.008f, 0.045f), P(side * 0.068f, -0.020f, 0.018f),
                P(side * 0.060f, -0.038f, 0.016f), P(side * 0.031f, -0.026f, 0.035f) },
                new[] { orange, orange, orange, orange });
            // The pelvics rim their two outer segments with share 0.25, a wider black band than on
            // the other fins.
            b.EdgedFin(new[] { P(side * 0.012f, -0.040f, 0.035f), P(side * 0.028f, -0.072f, 0.012f),
                P(side * 0.010f, -0.048f, 0.008f) }, new[] { true, true, false }, 0.25f, orange, black);
        }
        b.Name = "FA_SeaLife_Clown";
        return b;
    }

    // A parrot fish - tall flat-sided body, a deep caudal, two banded pectorals by the
    // head, and a pale beak.
    private static Builder Parrot()
    {
        Color greenA = Rgb(0.04f, 0.50f, 0.42f);
        Color greenB = Rgb(0.10f, 0.70f, 0.56f);
        Color ventral = Rgb(0.50f, 0.84f, 0.74f);
        Color cheek = Rgb(0.96f, 0.50f, 0.62f);
        Color maw = Rgb(0.72f, 0.90f, 0.86f);
        Color anal = Rgb(1f, 0.60f, 0.45f);
        // Bend weight runs from just behind the head (0.05) to -0.34, behind the caudal fin's tips
        // at -0.35... or rather just short of them, so the fin tips share the full weight of 1
        // with everything behind -0.34.
        var b = new Builder { BendFrom = 0.05f, Tail = -0.34f };
        // Rings 1 and 2 share z = 0.235 and geometry, differing in colour. The beak colour
        // therefore stops sharply at the head, while the normals are merged across the seam.
        var rings = new[]
        {
            new Ring(0.255f, 0.035f, 0.042f, 0.042f, -0.012f, maw, maw),     // beak nose
            new Ring(0.235f, 0.050f, 0.065f, 0.060f, -0.006f, maw, maw),     // beak upper block
            new Ring(0.235f, 0.050f, 0.065f, 0.060f, -0.006f, greenA, ventral),   // head tall
            new Ring(0.180f, 0.072f, 0.100f, 0.088f, 0f, greenA, ventral),
            new Ring(0.100f, 0.087f, 0.123f, 0.104f, 0f, greenA, ventral),
            new Ring(0.020f, 0.090f, 0.130f, 0.110f, 0f, greenA, ventral),   // the widest body
            new Ring(-0.070f, 0.078f, 0.112f, 0.093f, 0f, greenA, ventral),
            new Ring(-0.150f, 0.052f, 0.074f, 0.062f, 0f, greenA, ventral),
            new Ring(-0.210f, 0.030f, 0.040f, 0.035f, 0.002f, greenA, ventral),
            new Ring(-0.235f, 0.024f, 0.030f, 0.027f, 0.003f, greenA, ventral)
        };
        Hull b2 = b.Loft(rings, 10, P(0, -0.014f, 0.285f), P(0, 0.003f, -0.248f), maw, greenA,
            (int ring, int s, float a) =>
            {
                // The two beak rings shade from the beak colour on top to a greyer blend on the
                // underside, following -cos(a).
                if (ring <= 1) return Color.Lerp(maw, Rgb(0.50f, 0.78f, 0.76f),
                    Mathf.Clamp01(-Mathf.Cos(a)));
                // Countershading with tighter thresholds (0.4 and -0.4). The following line tints
                // every other vertex in a checkerboard of ring and side 22% toward the cheek
                // colour, so the tint blends across each facet.
                Color flank = Counter(a, greenA, greenB, ventral, 0.4f, -0.4f);
                // Every other facet tinted rose.
                return (ring + s) % 2 == 1 ? Color.Lerp(flank, cheek, 0.22f) : flank;
            });
        // The face stripes, the lateral line and the mouth.
        b.Ribbon(b2, new[] { Q(0.232f, 1.55f), Q(0.205f, 1.25f), Q(0.175f, 0.85f), Q(0.15f, 0.5f) },
            0.006f, anal, 8, true, true, 1.5f);
        // A second tapered cheek stroke lower on the face (a about 2), mirrored like the other
        // ribbons.
        b.Ribbon(b2, new[] { Q(0.228f, 2.05f), Q(0.195f, 1.95f), Q(0.16f, 1.85f) }, 0.005f, cheek, 6,
            true, true, 1.5f);
        // This call uses Ribbon's defaults: no taper, mirrored, lift 1.5.
        b.Ribbon(b2, new[] { Q(0.14f, 0.6f), Q(0.128f, 1.2f), Q(0.128f, 1.9f), Q(0.142f, 2.45f) },
            0.0035f, cheek, 8);
        b.Ribbon(b2, new[] { Q(0.276f, 1.65f), Q(0.24f, 1.72f) }, 0.0025f, Rgb(0.2f, 0.4f, 0.4f), 2,
            false, true, 2f);
        b.Eye(b2, 0.19f, 1.15f, 0.018f, Rgb(0.98f, 0.6f, 0.2f));
        Color fin = Rgb(0.12f, 0.6f, 0.6f);
        // The caudal passes an explicit hub at z -0.255. The average of its outline would be about
        // -0.298, so the hub sits nearer the fin's root.
        b.EdgedFin(new[]
        {
            P(0f, 0.025f, -0.235f), P(0f, 0.130f, -0.350f), P(0f, 0.050f, -0.310f), P(0f, -0.050f, -0.310f),
            P(0f, -0.130f, -0.350f), P(0f, -0.025f, -0.235f)
        }, new[] { true, true, true, true, true, false }, 0.18f, fin, cheek, P(0, 0f, -0.255f));   // caudal
        b.EdgedFin(new[]
        {
            P(0f, 0.115f, 0.15f), P(0f, 0.165f, 0.10f), P(0f, 0.17f, -0.050f), P(0f, 0.145f, -0.17f),
            P(0f, 0.06f, -0.20f)
        }, new[] { true, true, true, true, false }, 0.16f, greenA, cheek);   // long dorsal
        b.EdgedFin(new[]
        {
            P(0f, -0.09f, -0.020f), P(0f, -0.14f, -0.070f), P(0f, -0.13f, -0.17f), P(0f, -0.05f, -0.20f)
        }, new[] { true, true, true, false }, 0.18f, greenB, cheek);         // anal
        // Each side gets a pectoral with cheek-coloured outer points and a small cheek-coloured
        // pelvic.
        for (int side = -1; side <= 1; side += 2)
        {
            b.Fin(new[] { P(side * 0.08f, -0.01f, 0.12f), P(side * 0.16f, -0.04f, 0.05f),
                P(side * 0.13f, -0.07f, 0.05f), P(side * 0.075f, -0.05f, 0.10f) },
                new[] { greenB, cheek, cheek, greenB });
            b.Fin(new[] { P(side * 0.030f, -0.09f, 0.080f), P(side * 0.050f, -0.145f, 0.040f),
                P(side * 0.025f, -0.10f, 0.030f) }, new[] { cheek, cheek, cheek });
        }
        b.Name = "FA_SeaLife_Parrot";
        return b;
    }

    // A manta - a wide flat winged body and a long whip tail at its centre - and a turtle,
    // whose carapace and plastron pinch to one shape at the head and tail.

    // A manta: one dark dorsal face, a white one, a spiracle and cephalic lobes.
    private static Builder Manta()
    {
        Color top = Rgb(0.08f, 0.09f, 0.11f);
        Color bottom = Rgb(0.92f, 0.92f, 0.90f);
        Color belly = Rgb(0.60f, 0.62f, 0.64f);
        Color spot = Rgb(0.42f, 0.44f, 0.48f);
        // Bend weight is zero over most of the disc and grows from -0.5 to -1.3, the tip of the
        // whip tail.
        var b = new Builder { BendFrom = -0.5f, Tail = -1.3f };
        var disc = new[]
        {
            new Ring(0.550f, 0.22f, 0.05f, 0.04f, 0f, top, bottom),
            new Ring(0.300f, 0.30f, 0.12f, 0.08f, 0f, top, bottom),
            new Ring(-0.100f, 0.28f, 0.11f, 0.07f, 0f, top, bottom),
            new Ring(-0.450f, 0.14f, 0.06f, 0.04f, 0f, top, bottom)
        };
        // With ten sides 36 degrees apart, cos(a) > -0.2 holds for sides 0, 1, 2, 8 and 9, since
        // cos 108° is about -0.31. The upper five take the top colour and the lower five the
        // bottom colour.
        Hull h = b.Loft(disc, 10, P(0, 0f, 0.600f), P(0, 0f, -0.550f), top, top,
            (int ring, int s, float a) => Mathf.Cos(a) > -0.2f ? top : bottom);
        // The wings: flat slabs, one per side.
        float[] z = { 0.250f, 0.550f, 0.850f, 1.150f, 1.420f };
        // front and back are the z of each row's leading and trailing edge. The array named z
        // holds the across offsets that Slab takes as x.
        float[] front = { 0.45f, 0.36f, 0.20f, 0f, -0.14f };
        float[] back = { -0.42f, -0.38f, -0.30f, -0.22f, -0.18f };
        float[] thick = { 0.050f, 0.040f, 0.028f, 0.016f, 0.006f };
        var lobeTop = new[] { top, top, top, top, top };
        var lobeBottom = new[] { bottom, bottom, bottom, Color.Lerp(bottom, spot, 0.5f), spot };
        // One slab per side at height 0. Its rows get flap weights 0, 0.0625, 0.25, 0.5625 and 1
        // toward the wing tip.
        b.Slab(1f, z, front, back, thick, 0f, lobeTop, lobeBottom, null);
        b.Slab(-1f, z, front, back, thick, 0f, lobeTop, lobeBottom, null);
        // A grey patch on the upper face of each wing, riding just above the slab and
        // flapping with it.
        float[][] patch =
        {
            new[] { 0.27f, 0.36f }, new[] { 0.50f, 0.31f }, new[] { 0.64f, 0.21f },
            new[] { 0.46f, 0.17f }, new[] { 0.27f, 0.20f }
        };
        for (int side = -1; side <= 1; side += 2)
        {
            int first = b.V.Count;
            foreach (float[] pt in patch)
            {
                // Converts a patch point's across offset into a row position, assuming the 0.3
                // spacing of the first rows. The 3.999 clamp keeps row + 1 a valid index. For
                // 0.50: u = 0.833, so row 0, t = 0.833.
                float u = Mathf.Clamp((pt[0] - z[0]) / (z[1] - z[0]), 0f, 3.999f);
                int row = (int)u;
                float t = u - row;
                float f0 = row / 4f;
                float f1 = (row + 1) / 4f;
                // It sits on the slab's top surface, 0.006 higher. At u = 0.833 that is 0.04 + ...
                // that is, lerp(0.05, 0.04, 0.833) + 0.006, about 0.048.
                float up = Mathf.Lerp(thick[row], thick[row + 1], t) + 0.006f;
                // The flap weight interpolates the slab's f² between rows, so the patch flaps with
                // the wing under it. At u = 0.833: lerp(0, 0.0625, 0.833), about 0.052.
                b.Add(P(side * pt[0], up, pt[1]), belly, Mathf.Lerp(f0 * f0, f1 * f1, t));
            }
            // Reversed on the side 1 wing, so the patch on each wing is wound as the Slab's top beneath it.
            for (int i = 1; i + 1 < patch.Length; i++)
                b.Tri(first, side > 0 ? first + i + 1 : first + i, side > 0 ? first + i : first + i + 1);
        }
        // A wide grey patch at the front of the disc's upper surface, mirrored to both sides.
        b.Spot(h, 0.3f, 0.75f, 0.080f, 0.100f, belly, 6, 1f, true);
        // Gill slits on the underside.
        for (int i = 0; i < 5; i++)
        {
            // Five short tapered slits on the underside, 0.045 apart in z from 0.33. They run from
            // pi - 0.75 to pi - 0.35, and mirroring puts a matching row on the other side.
            float gz = 0.33f - 0.045f * i;
            b.Ribbon(h, new[] { Q(gz, Mathf.PI - 0.75f), Q(gz - 0.01f, Mathf.PI - 0.35f) }, 0.006f,
                Rgb(0.32f, 0.33f, 0.37f), 2, true, true, 1.5f);
        }
        Color darkBelly = Rgb(0.25f, 0.26f, 0.30f);
        // Dark belly spots, unmirrored.
        b.Spot(h, 0.050f, Mathf.PI - 0.2f, 0.025f, 0.025f, darkBelly, 5, 1f, false);
        // These belly spots are placed individually with mirror off, so they are not symmetric.
        b.Spot(h, -0.060f, Mathf.PI + 0.45f, 0.020f, 0.020f, darkBelly, 5, 1f, false);
        b.Spot(h, -0.120f, Mathf.PI - 0.55f, 0.030f, 0.025f, darkBelly, 5, 1f, false);
        b.Spot(h, 0f, Mathf.PI + 0.15f, 0.015f, 0.015f, darkBelly, 5, 1f, false);
        // The mouth across the front of the underside.
        b.Ribbon(h, new[] { Q(0.578f, 1.95f), Q(0.586f, Mathf.PI),
            Q(0.578f, 2 * Mathf.PI - 1.95f) }, 0.010f, Rgb(0.03f, 0.03f, 0.04f), 8, true, false);
        // The eye sits low on the disc's side (a = 1.45) near the front.
        b.Eye(h, 0.500f, 1.45f, 0.022f, Rgb(0.25f, 0.18f, 0.12f));
        // The cephalic lobes - a dark outer face and a lighter fold on each side.
        Color fold = Rgb(0.32f, 0.33f, 0.36f);
        // Each side gets two quads sharing an edge: a dark outer face and a lighter inner fold.
        for (int side = -1; side <= 1; side += 2)
        {
            b.Fin(new[] { P(side * 0.25f, 0f, 0.52f), P(side * 0.245f, -0.005f, 0.77f),
                P(side * 0.205f, -0.035f, 0.78f), P(side * 0.20f, -0.040f, 0.53f) },
                new[] { top, top, top, top });
            b.Fin(new[] { P(side * 0.20f, -0.040f, 0.53f), P(side * 0.205f, -0.035f, 0.78f),
                P(side * 0.165f, 0.005f, 0.79f), P(side * 0.160f, 0.005f, 0.55f) },
                new[] { fold, fold, fold, fold });
        }
        b.Fin(new[] { P(0, 0.045f, -0.360f), P(0, 0.110f, -0.470f), P(0, 0.035f, -0.490f) },
            new[] { top, top, top });   // dorsal fin
        // A thin triangle reaching z -1.3, exactly the builder's Tail, so its tip carries the full
        // bend weight.
        b.Fin(new[] { P(0, 0.020f, -0.500f), P(0, 0.010f, -1.300f), P(0, -0.010f, -0.500f) },
            new[] { top, top, top });   // the whip tail
        b.Name = "FA_SeaLife_Manta";
        return b;
    }

    /// <summary>
    /// The turtle's carapace and head are two separate lofts, with scutes as layered spots. The
    /// flippers are mirrored slabs and the tail is a single fin.
    /// </summary>
    private static Builder Turtle()
    {
        Color shell = Rgb(0.26f, 0.19f, 0.09f);
        Color rim = Rgb(0.48f, 0.38f, 0.20f);
        Color plastron = Rgb(0.88f, 0.82f, 0.56f);
        Color scute = Rgb(0.52f, 0.38f, 0.17f);
        Color seam = Rgb(0.66f, 0.50f, 0.25f);
        Color head = Rgb(0.72f, 0.64f, 0.42f);
        Color headSpot = Rgb(0.34f, 0.28f, 0.16f);
        Color skin = Rgb(0.82f, 0.78f, 0.56f);
        Color flipper = Rgb(0.38f, 0.34f, 0.21f);
        Color dew = Rgb(0.8f, 0.74f, 0.5f);
        // BendFrom 1.0 and Tail 0 give every vertex at or behind z = 0 a full bend weight of 1,
        // with a ramp toward the head.
        var b = new Builder { BendFrom = 1.0f, Tail = 0f };
        // The carapace: low, long and arched; it pinches flat at the head and the tail.
        var shellRings = new[]
        {
            new Ring(0.360f, 0.16f, 0.06f, 0.03f, 0f, shell, plastron),
            new Ring(0.250f, 0.28f, 0.14f, 0.05f, 0f, shell, plastron),
            new Ring(0.050f, 0.33f, 0.18f, 0.06f, 0f, shell, plastron),
            new Ring(-0.150f, 0.30f, 0.16f, 0.055f, 0f, shell, plastron),
            new Ring(-0.320f, 0.18f, 0.08f, 0.04f, 0f, shell, plastron)
        };
        // With twelve sides, d = cos(a) at or below -0.35 paints the plastron, d up to 0.15 the
        // rim band, and anything higher the shell.
        Hull domed = b.Loft(shellRings, 12, P(0, 0.010f, 0.400f), P(0, 0f, -0.380f), shell, shell,
            (int ring, int s, float a) =>
            {
                float d = Mathf.Cos(a);
                if (d <= -0.35f) return plastron;
                if (d <= 0.15f) return rim;
                return shell;
            });
        // The scutes - a central row along the ridge and a mirrored row on each side, each
        // with a lighter centre standing proud of it.
        foreach (float row in new[] { 0.27f, 0.16f, 0.05f, -0.06f, -0.17f })
        {
            // Central scutes on the ridge (a = 0) are unmirrored, since the mirror of angle 0 is
            // the same spot. Each gets a smaller seam-coloured centre at lift factor 2, standing
            // above it.
            b.Spot(domed, row, 0f, 0.048f, 0.065f, scute, 6, 1f, false);
            b.Spot(domed, row, 0f, 0.020f, 0.025f, seam, 5, 2f, false);
        }
        foreach (float row in new[] { 0.22f, 0.1f, -0.03f, -0.15f })
        {
            // The side rows sit at a = 0.78 and are mirrored to both flanks, each with its own
            // raised lighter centre.
            b.Spot(domed, row, 0.78f, 0.052f, 0.075f, scute, 6, 1f, true);
            b.Spot(domed, row, 0.78f, 0.022f, 0.030f, seam, 5, 2f, true);
        }
        // The head - a tube from the snout back into the carapace.
        var neckRings = new[]
        {
            new Ring(0.500f, 0.06f, 0.05f, 0.04f, 0.020f, head, skin),
            new Ring(0.420f, 0.07f, 0.055f, 0.045f, 0.015f, head, skin),
            new Ring(0.340f, 0.065f, 0.05f, 0.04f, 0.010f, flipper, skin)
        };
        // A second loft in its own normal group, so the neck is not smoothed into the carapace
        // where they overlap. Its tail point at z 0.30 lies inside the shell.
        Hull neck = b.Loft(neckRings, 8, P(0, 0.015f, 0.560f), P(0, 0.010f, 0.300f), head, flipper);
        // Head scales - two on top, three mirrored pairs on the sides.
        b.Spot(neck, 0.505f, 0f, 0.026f, 0.026f, headSpot, 5, 1f, false);
        b.Spot(neck, 0.455f, 0f, 0.022f, 0.026f, headSpot, 5, 1f, false);
        // These mirrored pairs sit on the head's side at various angles, while the two before them
        // lie on the top line.
        b.Spot(neck, 0.475f, 0.65f, 0.022f, 0.020f, headSpot, 5, 1f, true);
        b.Spot(neck, 0.440f, 1.25f, 0.020f, 0.016f, headSpot, 5, 1f, true);
        b.Spot(neck, 0.410f, 0.6f, 0.018f, 0.020f, headSpot, 5, 1f, true);
        b.Eye(neck, 0.490f, 1.2f, 0.013f, Rgb(0.30f, 0.20f, 0.10f));
        b.Ribbon(neck, new[] { Q(0.553f, 1.8f), Q(0.520f, 1.95f), Q(0.490f, 2f) }, 0.0025f,
            Rgb(0.15f, 0.12f, 0.08f), 4, false, true, 2f);   // the mouth
        // The flippers - flat slabs the shader flaps off their far tips.
        var f = new[] { 0.26f, 0.45f, 0.62f, 0.78f };
        // frontX and backX are z values for the leading and trailing edges. The across offsets
        // come from f, which is passed as Slab's x.
        var frontX = new[] { 0.28f, 0.24f, 0.14f, 0.02f };
        var backX = new[] { 0.14f, 0.10f, 0.04f, -0.02f };
        var thick = new[] { 0.030f, 0.022f, 0.015f, 0.006f };
        var top = new[] { flipper, headSpot, flipper, headSpot };
        var lead = new[] { skin, skin, skin, skin };
        var tip = new[] { dew, dew, dew, dew };
        // The array named lead is passed as Slab's bottom colour and tip as its leading-edge
        // colour. With four rows, the flap weights are 0, 1/9, 4/9 and 1.
        b.Slab(1f, f, frontX, backX, thick, -0.010f, top, lead, tip);
        b.Slab(-1f, f, frontX, backX, thick, -0.010f, top, lead, tip);
        // The hind flippers - shorter, level with the shell's own tail-end.
        var hf = new[] { 0.18f, 0.30f, 0.40f };
        var hfrontX = new[] { -0.24f, -0.30f, -0.36f };
        var hbackX = new[] { -0.32f, -0.40f, -0.44f };
        var hThick = new[] { 0.020f, 0.014f, 0.006f };
        var hTop = new[] { flipper, headSpot, flipper };
        var hLead = new[] { skin, skin, skin };
        // Three rows give flap weights 0, 0.25 and 1. Without lead colours, the leading vertex
        // gets the midpoint of top and bottom.
        b.Slab(1f, hf, hfrontX, hbackX, hThick, -0.020f, hTop, hLead, null);
        b.Slab(-1f, hf, hfrontX, hbackX, hThick, -0.020f, hTop, hLead, null);
        // The tail stub.
        b.Fin(new[] { P(-0.030f, -0.010f, -0.34f), P(0, -0.015f, -0.44f), P(0.030f, -0.010f, -0.34f)},
            new[] { flipper, flipper, flipper });
        b.Name = "FA_SeaLife_Turtle";
        return b;
    }

    // A shark: grey-blue above, white below, gill slits, a dark mouth, a tall dorsal fin
    // and a long upper tail lobe.
    private static Builder Shark()
    {
        Color top = Rgb(0.32f, 0.38f, 0.46f);
        Color back = Rgb(0.40f, 0.46f, 0.54f);
        Color belly = Rgb(0.92f, 0.92f, 0.90f);
        Color fin = Rgb(0.36f, 0.42f, 0.50f);
        Color tip = Rgb(0.18f, 0.21f, 0.27f);
        Color gill = Rgb(0.20f, 0.24f, 0.30f);
        // Bend weight runs from z 0.5 back to -1.35, so the head stays rigid and the caudal tips
        // at -1.52 are fully weighted.
        var b = new Builder { BendFrom = 0.5f, Tail = -1.35f };
        // The last ring uses back for both colours, so the default blend would give no pale
        // underside at the tail stalk. The paint callback here ignores ring colours anyway.
        var rings = new[]
        {
            new Ring(1.18f, 0.07f, 0.055f, 0.045f, -0.02f, back, belly),
            new Ring(1.05f, 0.13f, 0.11f, 0.085f, -0.01f, back, belly),
            new Ring(0.85f, 0.19f, 0.18f, 0.14f, 0f, back, belly),
            new Ring(0.60f, 0.235f, 0.235f, 0.185f, 0f, back, belly),
            new Ring(0.30f, 0.25f, 0.255f, 0.20f, 0f, back, belly),
            new Ring(0f, 0.235f, 0.245f, 0.185f, 0f, back, belly),
            new Ring(-0.35f, 0.17f, 0.18f, 0.13f, 0.01f, back, belly),
            new Ring(-0.70f, 0.095f, 0.10f, 0.075f, 0.02f, back, belly),
            new Ring(-0.95f, 0.05f, 0.055f, 0.045f, 0.03f, back, belly),
            new Ring(-1.05f, 0.04f, 0.05f, 0.04f, 0.035f, back, back)
        };
        Hull h = b.Loft(rings, 12, P(0, -0.03f, 1.28f), P(0, 0.05f, -1.12f), back, back,
            (int ring, int s, float a) =>
            {
                // From d = 0.25 upward the colour darkens from back to top. Between -0.25 and 0.25
                // it blends from belly to back, and below -0.25 it is pure belly.
                float d = Mathf.Cos(a);
                if (d >= 0.25f) return Color.Lerp(back, top, Mathf.InverseLerp(0.25f, 1f, d));
                if (d >= -0.25f) return Color.Lerp(belly, back, Mathf.InverseLerp(-0.25f, 0.25f, d));
                return belly;
            });
        // Five gill slits on each side.
        for (int i = 0; i < 5; i++)
        {
            // Five mirrored, tapered slits 0.055 apart from z 0.74. Each bows slightly backward as
            // it runs from a = 1.05 down to 1.9.
            float gz = 0.74f - 0.055f * i;
            b.Ribbon(h, new[] { Q(gz, 1.05f), Q(gz - 0.012f, 1.45f), Q(gz - 0.025f, 1.9f) }, 0.007f,
                gill, 4, true, true, 1.5f);
        }
        // The mouth, one arc under the snout.
        b.Ribbon(h, new[] { Q(0.86f, 2.05f), Q(0.93f, 2.55f), Q(0.955f, Mathf.PI),
            Q(0.93f, 2 * Mathf.PI - 2.55f), Q(0.86f, 2 * Mathf.PI - 2.05f) }, 0.012f,
            Rgb(0.22f, 0.14f, 0.16f), 12, true, false, 1.5f);
        // Small mirrored dots near the snout tip, low on the side (a = 2.4).
        b.Spot(h, 1.16f, 2.4f, 0.014f, 0.008f, gill, 5, 1f, true);   // nostrils
        // slit 0.55 narrows the pupil along z to 0.55 of its height.
        b.Eye(h, 0.96f, 1.2f, 0.03f, Rgb(0.36f, 0.42f, 0.30f), 0.55f);
        // The first dorsal, dark at its tip.
        b.FanFin(P(0, 0.33f, -0.05f), fin, new[]
        {
            P(0f, 0.24f, 0.22f), P(0f, 0.40f, 0.08f), P(0f, 0.53f, -0.06f), P(0f, 0.62f, -0.15f),
            P(0f, 0.56f, -0.17f), P(0f, 0.42f, -0.16f), P(0f, 0.25f, -0.27f), P(0f, 0.20f, -0.20f)
        }, new[] { fin, fin, fin, tip, tip, fin, fin, fin });
        // The second dorsal and the anal fin.
        b.Fin(new[] { P(0f, 0.09f, -0.68f), P(0f, 0.17f, -0.76f), P(0f, 0.155f, -0.80f),
            P(0f, 0.10f, -0.82f), P(0f, 0.07f, -0.80f) }, new[] { fin, tip, tip, fin, fin });
        // The anal fin is fanned from its first point, as with Fin's other outlines.
        b.Fin(new[] { P(0f, -0.04f, -0.72f), P(0f, -0.13f, -0.80f), P(0f, -0.11f, -0.84f),
            P(0f, -0.03f, -0.84f) }, new[] { fin, tip, fin, fin });
        // The tail - a long upper lobe and a shorter lower one.
        b.FanFin(P(0, 0.06f, -1.15f), fin, new[]
        {
            P(0f, 0.06f, -1.00f), P(0f, 0.30f, -1.25f), P(0f, 0.52f, -1.42f), P(0f, 0.62f, -1.52f),
            P(0f, 0.52f, -1.52f), P(0f, 0.44f, -1.46f), P(0f, 0.25f, -1.34f), P(0f, 0.06f, -1.27f),
            P(0f, -0.18f, -1.36f), P(0f, -0.33f, -1.36f), P(0f, -0.20f, -1.22f), P(0f, -0.01f, -1.02f)
        }, new[] { fin, fin, fin, tip, tip, fin, fin, fin, fin, tip, fin, fin });
        // The pectorals - flat slabs, pale underneath.
        float[] x = { 0.20f, 0.42f, 0.62f, 0.80f };
        // Pectoral rows: front and rear are the z of each row's edges, and x holds the across
        // offsets.
        float[] front = { 0.58f, 0.42f, 0.22f, 0f };
        float[] rear = { 0.30f, 0.20f, 0.07f, -0.06f };
        float[] thick = { 0.040f, 0.028f, 0.016f, 0.006f };
        var upper = new[] { fin, fin, fin, tip };
        var lower = new[] { belly, belly, Rgb(0.75f, 0.76f, 0.78f), tip };
        // Mirrored slabs at height -0.12. The outermost row uses the tip colour top and bottom,
        // and its flap weight reaches 1 there.
        b.Slab(1f, x, front, rear, thick, -0.12f, upper, lower, null);
        b.Slab(-1f, x, front, rear, thick, -0.12f, upper, lower, null);
        // The pelvic fins.
        for (int side = -1; side <= 1; side += 2)
            b.Fin(new[] { P(side * 0.05f, -0.10f, -0.38f), P(side * 0.13f, -0.19f, -0.50f),
                P(side * 0.09f, -0.18f, -0.54f), P(side * 0.04f, -0.08f, -0.50f) },
                new[] { fin, tip, fin, fin });
        b.Name = "FA_SeaLife_Shark";
        return b;
    }

    // --------------------- the puffer - mesh, animation and placement -------------------

    // The puffer's colours: a warm pale ochre on the flank, a deeper ochre on the back,
    // and a near-white belly. The spots are a dark brown and the beak its own darker tan.
    // Every fin is the body's own colour.
    private static readonly Color PuffBack = Rgb(0.83f, 0.68f, 0.33f);      // deep ochre back
    private static readonly Color PuffFlank = Rgb(0.92f, 0.80f, 0.48f);     // pale ochre flank
    private static readonly Color PuffBelly = Rgb(0.97f, 0.94f, 0.82f);     // near-white belly
    private static readonly Color PuffSpot = Rgb(0.40f, 0.26f, 0.12f);      // dark brown spots
    private static readonly Color PuffFin = Rgb(0.88f, 0.74f, 0.42f);       // fins match body - no tip
    private static readonly Color PuffTail = Rgb(0.80f, 0.64f, 0.32f);      // tail matches body
    private static readonly Color PuffEyeRing = Rgb(0.95f, 0.85f, 0.35f);   // yellow iris ring
    private static readonly Color PuffPupil = Rgb(0.04f, 0.04f, 0.05f);     // black pupil
    private static readonly Color PuffMouth = Rgb(0.30f, 0.18f, 0.09f);     // mouth cavity
    private static readonly Color PuffSpikeTip = Rgb(0.55f, 0.40f, 0.22f);  // darker spike tip

    // A puffer - a round body, brown speckles, body-coloured fins, and a yellow-ringed
    // eye above a small beak.
    private static Builder Puffer()
    {
        // Bend weight runs from z 0 to -0.15, beyond the tail fin's end at -0.155... or rather
        // just short of it, so only the rear half of the body bends.
        var b = new Builder { BendFrom = 0f, Tail = -0.15f };   // puffer barely flexes - a near-round body
        // A shared mid colour 60% of the way from belly to flank, used as the belly colour of the
        // two widest rings.
        Color body = Color.Lerp(PuffBelly, PuffFlank, 0.6f);
        var bodyRings = new[]
        {
            new Ring(0.130f, 0.030f, 0.030f, 0.030f, 0f, PuffBack, PuffBelly),
            new Ring(0.100f, 0.055f, 0.058f, 0.056f, -0.003f, PuffBack, PuffBelly),
            new Ring(0.050f, 0.070f, 0.075f, 0.073f, -0.005f, PuffBack, body),
            new Ring(0.000f, 0.070f, 0.074f, 0.071f, -0.005f, PuffBack, body),
            new Ring(-0.050f, 0.055f, 0.058f, 0.052f, -0.003f, PuffBack, PuffBelly),
            new Ring(-0.085f, 0.030f, 0.033f, 0.030f, 0f, PuffBack, PuffBelly),
            new Ring(-0.105f, 0.018f, 0.020f, 0.018f, 0f, PuffTail, PuffTail)
        };
        // The mouth at the nose
        int bodyFirst = b.V.Count;   // the body hull's verts, from here on
        // The first loft in this builder, so its vertices start at index 0 and match
        // PufferLoftVerts. The returned Hull is not kept, because speckles and eyes are placed on
        // the loft's facets with QuadPatch and SpotAt.
        b.Loft(bodyRings, 8, new Vector3(0f, -0.008f, 0.150f), new Vector3(0f, 0f, -0.112f),
            PuffMouth, PuffTail);
        // The tail fin; the tail matches the body.
        b.Fin(new[]
        {
            new Vector3(0f, 0f, -0.100f), new Vector3(0f, 0.030f, -0.128f),
            new Vector3(0f, 0.040f, -0.145f), new Vector3(0f, 0f, -0.155f),
            new Vector3(0f, -0.040f, -0.145f), new Vector3(0f, -0.030f, -0.128f)
        }, new[] { PuffTail, PuffTail, PuffTail, PuffTail, PuffTail, PuffTail });
        // The dorsal and anal fins, both of the body's own colour.
        b.Fin(new[] { new Vector3(0f, 0.050f, -0.035f), new Vector3(0f, 0.100f, -0.060f),
            new Vector3(0f, 0.085f, -0.085f), new Vector3(0f, 0.028f, -0.090f) },
            new[] { PuffFin, PuffFin, PuffFin, PuffFin });
        b.Fin(new[] { new Vector3(0f, -0.046f, -0.035f), new Vector3(0f, -0.100f, -0.060f),
            new Vector3(0f, -0.085f, -0.085f), new Vector3(0f, -0.026f, -0.090f) },
            new[] { PuffFin, PuffFin, PuffFin, PuffFin });
        // The pectoral fins
        float[] plain = { 0f, 1f, 1f, 0f };   // flap weight at the outer edge
        // The plain weights give the two outer points a flap weight of 1 and the two root points
        // 0.
        for (int side = -1; side <= 1; side += 2) b.Fin(new[]
        {
            new Vector3(side * 0.064f, -0.008f, 0.062f), new Vector3(side * 0.085f, 0f, 0.064f),
            new Vector3(side * 0.085f, -0.022f, 0.036f), new Vector3(side * 0.062f, -0.026f, 0.040f)
        }, new[] { PuffFin, PuffFin, PuffFin, PuffFin }, plain);
        // Up to 16 speckles on the upper body quads, placed by a low-discrepancy sequence;
        // two quads near the head are skipped.
        int speckles = 0;
        // i covers quad rows 1 to 4, and k covers sides 6, 7, 0 and 1 around the top (side 0 is a
        // = 0). Tries 0, 12 and 16 hit the skipped row-1 quads, so 17 tries remain and the
        // 16-speckle limit ends the loop at try 19. Rows 2 to 4 on side 6 get two speckles each.
        for (int tries = 0; tries < 20 && speckles < 16; tries++)
        {
            int i = 1 + tries % 4, k = (6 + tries / 4 % 4) % 8;
            if (i == 1 && (k == 1 || k == 6)) continue;
            // Golden-ratio steps spread the speckle positions inside their quads. Speckle 0 sits
            // at s = 0.5, t = 0.38, with radius 0.008 + 0.005 × 0.755, about 0.0118.
            float s = 0.200f + 0.600f * Frac(0.5f + 0.618034f * speckles);
            float t = 0.200f + 0.600f * Frac(0.3f + 0.381966f * speckles);
            b.QuadPatch(bodyFirst, 8, i, k, s, t,
                0.008f + 0.005f * Frac(0.754877f * (speckles + 1)), PuffSpot, 0.002f, 4);
            speckles++;
        }
        // The eyes - a ring and a pupil at one target per side.
        for (int side = -1; side <= 1; side += 2)
        {
            // One target per side. Each eye layer snaps to the facet nearest the target and
            // projects onto it. The pupil's 0.0035 lift and the shine's 0.005 stack above the
            // ring's 0.002.
            Vector3 target = new Vector3(side * 0.058f, 0.028f, 0.085f);
            b.SpotAt(bodyFirst, 8, bodyRings.Length, target, 0.026f, PuffEyeRing, 0.002f, 6);
            b.SpotAt(bodyFirst, 8, bodyRings.Length, target, 0.017f, PuffPupil, 0.0035f, 6);
            // A white shine spot above and ahead of the pupil.
            b.SpotAt(bodyFirst, 8, bodyRings.Length, target + new Vector3(0f, 0.006f, 0.006f),
                0.0045f, EyeShine, 0.005f, 4);
        }
        // The beak at the nose, its own colour.
        b.Fin(new[] { new Vector3(-0.010f, -0.009f, 0.146f), new Vector3(0f, -0.001f, 0.148f),
            new Vector3(0.010f, -0.009f, 0.146f), new Vector3(0f, -0.017f, 0.146f) },
            new[] { PuffMouth, PuffMouth, PuffMouth, PuffMouth });
        b.Name = "FA_SeaLife_Puffer";
        return b;
    }

    private static float Frac(float x)
    {
        // The fractional part, always in [0, 1), including for negative x, because Floor rounds
        // down.
        return x - Mathf.Floor(x);
    }

    // The inflated puffer: a sphere dense with spikes, speckles, two eyes, fins and a beak.
    private static Builder PufferBall()
    {
        // Seven rings of twelve sides, at radius PufferBallRadius.
        var b = new Builder { BendFrom = -0.08f, Tail = -0.14f };
        // Seven rings at angles pi(i + 1)/8 from the nose pole, 22.5° to 157.5°. Ring 0 sits at z
        // = 0.085 cos 22.5°, about 0.0785, with half-width about 0.0325.
        var rings = new Ring[7];
        for (int i = 0; i < 7; i++)
        {
            float pitch = Mathf.PI * (i + 1) / 8f;
            float half = PufferBallRadius * Mathf.Sin(pitch);
            // Rings 2 and 3 get a belly blended halfway toward the flank. The rest use the plain
            // belly colour.
            Color belly = i == 2 || i == 3 ? Color.Lerp(PuffBelly, PuffFlank, 0.5f) : PuffBelly;
            rings[i] = new Ring(PufferBallRadius * Mathf.Cos(pitch), half, half, half, 0f, PuffBack, belly);
        }
        int bodyFirst = b.V.Count;
        // The nose pole at z = +radius and the tail point at -0.085, the same as -radius. The loft
        // starts at vertex 0 and spans PufferBallLoftVerts.
        b.Loft(rings, 12, new Vector3(0f, 0f, PufferBallRadius), new Vector3(0f, 0f, -0.085f),
            PuffMouth, PuffBack);
        // Both points lie about 0.086 from the origin, so they sit on the sphere.
        var eyes = new[] { new Vector3(0.058f, 0.026f, 0.058f), new Vector3(-0.058f, 0.026f, 0.058f) };
        int speckles = 0;
        // Up to 12 speckles on the sphere's quads, kept clear of the eyes.
        for (int tries = 0; tries < 36 && speckles < 12; tries++)
        {
            // i covers the six quad rows. k covers sides 9, 10, 11, 0, 1 and 2, an arc over the
            // top from -x to +x. The added tries / 6 shifts the side on each pass, so later passes
            // visit new pairs.
            int i = tries % 6, k = (9 + (tries / 6 + tries) % 6) % 12;
            b.QuadOf(bodyFirst, 12, i, k, out Vector3 qa, out Vector3 qb, out Vector3 qc, out Vector3 qd, out _);
            Vector3 mid = 0.25f * (qa + qb + qc + qd);
            // A quad whose centre lies within about 0.035 of either eye (squared 0.0012) is
            // skipped and does not count, so the loop may end with fewer than 12 speckles after 36
            // tries.
            if ((mid - eyes[0]).sqrMagnitude < 0.0012f || (mid - eyes[1]).sqrMagnitude < 0.0012f)
            {
                continue;
            }
            float s = 0.25f + 0.5f * Frac(0.5f + 0.618034f * speckles);
            float t = 0.25f + 0.5f * Frac(0.3f + 0.381966f * speckles);
            b.QuadPatch(bodyFirst, 12, i, k, s, t,
                0.010f + 0.004f * Frac(0.754877f * (speckles + 1)), PuffSpot, 0.002f, 4);
            speckles++;
        }
        // Eyes, each a yellow ring and a pupil, plus a tiny white shine dot.
        foreach (Vector3 at in eyes)
        {
            // Each eye is three stacked patches snapped to the nearest facet: a ring, a pupil and
            // a shine, lifted progressively higher.
            b.SpotAt(bodyFirst, 12, rings.Length, at, 0.022f, PuffEyeRing, 0.002f, 6);
            b.SpotAt(bodyFirst, 12, rings.Length, at, 0.014f, PuffPupil, 0.0035f, 6);
            b.SpotAt(bodyFirst, 12, rings.Length, at + new Vector3(0f, 0.005f, 0.005f),
                0.004f, EyeShine, 0.005f, 4);
        }
        // The spikes - pale at the root, darker at the tip. The poles and the eyes are kept
        // clear of them.
        var keepOut = new[] { eyes[0].normalized, eyes[1].normalized };
        // Seventy-two points on a golden-angle spiral. Here the y variable is placed in dir.z, so
        // the spiral runs from the nose pole to the tail pole.
        for (int i = 0; i < 72; i++)
        {
            // Golden-angle spiral from pole to pole.
            float y = 1f - 2f * (i + 0.5f) / 72f;
            // y > 0.72 drops i = 0..9 and y < -0.78 drops i = 64..71, leaving 54 spikes before the
            // eye check.
            if (y > 0.72f || y < -0.78f) continue;
            float half = Mathf.Sqrt(1f - y * y);
            // The golden angle in radians, about 137.5°, so successive points never line up in
            // rows.
            float a = i * 2.3999631f;
            var dir = new Vector3(half * Mathf.Cos(a), half * Mathf.Sin(a), y);
            // A dot product above 0.94 means within about 20° of an eye direction, so no spike
            // grows through the eyes.
            if (Vector3.Dot(dir, keepOut[0]) > 0.94f || Vector3.Dot(dir, keepOut[1]) > 0.94f)
            {
                continue;
            }
            // Each spike adds four vertices and three triangles, rooted inside the sphere and
            // 0.032 long beyond it.
            b.Spike(dir, PufferBallRadius, 0.032f, 0.009f, PuffBelly, PuffSpikeTip);
        }
        // The fins - tail, dorsal, anal and the two pectorals.
        b.Fin(new[]
        {
            new Vector3(0f, 0f, -0.070f), new Vector3(0f, 0.035f, -0.115f),
            new Vector3(0f, 0.040f, -0.135f), new Vector3(0f, 0f, -0.145f),
            new Vector3(0f, -0.040f, -0.135f), new Vector3(0f, -0.035f, -0.115f)
        }, new[] { PuffTail, PuffTail, PuffTail, PuffTail, PuffTail, PuffTail });   // pufferball tail
        b.Fin(new[] { new Vector3(0f, 0.07f, -0.030f), new Vector3(0f, 0.105f, -0.05f),
            new Vector3(0f, 0.095f, -0.075f), new Vector3(0f, 0.055f, -0.07f) },
            new[] { PuffFin, PuffFin, PuffFin, PuffFin });
        b.Fin(new[] { new Vector3(0f, -0.07f, -0.030f), new Vector3(0f, -0.105f, -0.05f),
            new Vector3(0f, -0.095f, -0.075f), new Vector3(0f, -0.055f, -0.07f) },
            new[] { PuffFin, PuffFin, PuffFin, PuffFin });
        // The outer two points of each pectoral flap fully and the root points do not, as on the
        // uninflated puffer.
        float[] plain = { 0f, 1f, 1f, 0f };
        for (int side = -1; side <= 1; side += 2) b.Fin(new[]
        {
            new Vector3(side * 0.075f, -0.004f, 0.035f), new Vector3(side * 0.100f, 0f, 0.040f),
            new Vector3(side * 0.102f, -0.018f, 0.015f), new Vector3(side * 0.074f, -0.022f, 0.012f)
        }, new[] { PuffFin, PuffFin, PuffFin, PuffFin }, plain);
        // The beak, just outside the skin at the front pole.
        b.Fin(new[] { new Vector3(-0.011f, -0.012f, 0.0845f), new Vector3(0f, -0.003f, 0.0855f),
            new Vector3(0.011f, -0.012f, 0.0845f), new Vector3(0f, -0.021f, 0.0835f) },
            new[] { PuffMouth, PuffMouth, PuffMouth, PuffMouth });
        // The beak points lie just outside the sphere at their height: at y = -0.012 the sphere's
        // z is about 0.0842, and the beak sits at 0.0845.
        b.Name = "FA_SeaLife_PufferBall";
        return b;
    }

    /// <summary>
    /// The dolphin is not one of the Kind values. It has its own cached mesh, built once on first
    /// call and never rebuilt here.
    /// </summary>
    internal static Mesh DolphinMesh()
    {
        if (_dolphinMesh == null) _dolphinMesh = Dolphin().Done();
        return _dolphinMesh;
    }

    private static Mesh _dolphinMesh;
    private const float DolphinFinTipY = 0.34f;

    /// <summary>
    /// Dolphin animation constants, kept outside MotionOf because the dolphin has no Kind.
    /// </summary>
    internal static readonly Motion DolphinMotion = new Motion
    {
        Bend = 0.020f, WaveK = 2f, Flap = 0.13f, FlapLag = 0.7f, Rate = 3.4f
    };

    // A bottlenose dolphin - blue-grey back, pale flank, white belly, a dark cape and a
    // swept-back dorsal fin.
    internal static Builder Dolphin()
    {
        Color cape = Rgb(0.29f, 0.37f, 0.46f);
        Color back = Rgb(0.41f, 0.49f, 0.58f);
        Color flank = Rgb(0.57f, 0.64f, 0.71f);
        Color belly = Rgb(0.90f, 0.91f, 0.93f);
        Color beak = Rgb(0.47f, 0.54f, 0.62f);
        Color fin = Rgb(0.33f, 0.41f, 0.50f);
        Color tip = Rgb(0.25f, 0.31f, 0.39f);
        // Bend weight runs from z -0.1 to -1.0, behind the fluke's rearmost point at -0.995.
        var b = new Builder { BendFrom = -0.1f, Tail = -1.0f };
        // Sixteen rings of fourteen sides give 226 loft vertices with the nose and tail. The first
        // four rings form the narrower, lower beak.
        var rings = new[]
        {
            new Ring(0.955f, 0.028f, 0.022f, 0.022f, -0.07f, beak, belly),
            new Ring(0.900f, 0.040f, 0.030f, 0.032f, -0.072f, beak, belly),
            new Ring(0.830f, 0.050f, 0.037f, 0.040f, -0.075f, beak, belly),
            new Ring(0.775f, 0.062f, 0.050f, 0.050f, -0.070f, beak, belly),
            new Ring(0.740f, 0.090f, 0.085f, 0.07f, -0.05f, back, belly),
            new Ring(0.700f, 0.120f, 0.13f, 0.10f, -0.025f, back, belly),
            new Ring(0.620f, 0.155f, 0.17f, 0.135f, -0.005f, back, belly),
            new Ring(0.500f, 0.190f, 0.20f, 0.165f, 0f, back, belly),
            new Ring(0.320f, 0.215f, 0.22f, 0.19f, 0f, back, belly),
            new Ring(0.120f, 0.215f, 0.218f, 0.190f, 0.005f, back, belly),
            new Ring(-0.080f, 0.195f, 0.20f, 0.175f, 0.01f, back, belly),
            new Ring(-0.280f, 0.150f, 0.165f, 0.140f, 0.015f, back, belly),
            new Ring(-0.480f, 0.095f, 0.115f, 0.095f, 0.02f, back, belly),
            new Ring(-0.640f, 0.055f, 0.075f, 0.060f, 0.022f, back, belly),
            new Ring(-0.760f, 0.035f, 0.045f, 0.035f, 0.020f, back, back),
            new Ring(-0.840f, 0.026f, 0.030f, 0.024f, 0.020f, back, back)
        };
        // Rings ahead of z 0.76 are the beak: beak colour where cos(a) > -0.2, belly below. The
        // rest are painted by the ridge rules that follow.
        Hull h = b.Loft(rings, 14, P(0, -0.07f, 1.00f), P(0, 0.02f, -0.88f), beak, back,
            (int ring, int s, float a) =>
            {
                float z = rings[ring].Z;
                float d = Mathf.Cos(a);
                if (z > 0.76f)
                    return d > -0.2f ? beak : belly;
                // The boundary where the back colour starts wanders with z. At z = 0.5 it is 0.30
                // + 0.12 sin(3.5), about 0.26.
                float ridge = 0.30f + 0.12f * Mathf.Sin(z * 5 + 1);
                // The darker cape is blended in above the ridge only between z -0.55 and 0.66.
                // Outside that span the upper body stays plain back.
                bool dorsal = z > -0.55f && z < 0.66f;
                if (d >= ridge) return dorsal ? Color.Lerp(back, cape, Mathf.InverseLerp(ridge, 0.85f, d)) : back;
                if (d >= -0.25f)
                    return Color.Lerp(flank, back, Mathf.InverseLerp(-0.25f, ridge, d));
                // Below d = -0.25 the flank fades to belly, reaching pure belly at d = -0.6.
                return Color.Lerp(flank, belly, Mathf.InverseLerp(-0.25f, -0.6f, d));
            });
        // Mouth line, throat stripe, eye and blowhole.
        b.Ribbon(h, new[] { Q(0.95f, 1.9f), Q(0.88f, 1.92f), Q(0.8f, 1.9f), Q(0.755f, 1.8f),
            Q(0.735f, 1.62f) }, 0.0045f, Rgb(0.20f, 0.23f, 0.28f), 8, true, true, 1.5f);
        // A wider, tapered, mirrored pale stripe low on the throat.
        b.Ribbon(h, new[] { Q(0.64f, 1.88f), Q(0.55f, 2.02f), Q(0.47f, 2.15f) }, 0.010f,
            Rgb(0.48f, 0.55f, 0.63f), 6, true, true, 1.5f);
        b.Eye(h, 0.68f, 1.78f, 0.021f, Rgb(0.20f, 0.13f, 0.08f));
        // A single unmirrored dark spot on the top line (a = 0), narrower along z than across.
        b.Spot(h, 0.56f, 0, 0.012f, 0.022f, Rgb(0.12f, 0.14f, 0.18f), 6, 1f, false);
        // Dorsal fin - rooted on the ridge and swept back, darker toward its tip.
        var top = new[]
        {
            P(0f, 0.205f, 0.15f), P(0f, 0.25f, 0.070f), P(0f, 0.290f, -0.020f),
            P(0f, 0.32f, -0.11f), P(0f, DolphinFinTipY, -0.21f), P(0f, 0.315f, -0.215f),
            P(0f, 0.280f, -0.19f), P(0f, 0.245f, -0.19f), P(0f, 0.200f, -0.24f),
            P(0f, 0.170f, -0.27f)
        };
        // Fanned from an inner hub so the swept-back, concave outline still fills. The three
        // outline points around the tip use the darker tip colour.
        b.FanFin(P(0, 0.22f, -0.08f), fin, top,
            new[] { fin, fin, fin, tip, tip, tip, fin, fin, fin, fin });
        // The pectorals, darker at the tip.
        for (int side = -1; side <= 1; side += 2)
            b.Fin(new[]
            {
                P(side * 0.14f, -0.090f, 0.47f), P(side * 0.24f, -0.150f, 0.42f),
                P(side * 0.33f, -0.21f, 0.33f), P(side * 0.36f, -0.240f, 0.27f),
                P(side * 0.31f, -0.215f, 0.27f), P(side * 0.22f, -0.160f, 0.31f),
                P(side * 0.14f, -0.10f, 0.35f)
            }, new[] { fin, fin, fin, tip, tip, fin, fin },
            null);
        // The fluke - a horizontal fan at the tail.
        float tailY = 0.020f;
        // Sixteen points in the horizontal plane at tailY, symmetric in x. Fanned from the hub at
        // z -0.88, they form the fluke's notched outline.
        var fluke = new[]
        {
            P(0f, tailY, -0.83f), P(0.07f, tailY, -0.860f), P(0.17f, tailY, -0.900f),
            P(0.26f, tailY, -0.960f), P(0.28f, tailY, -0.990f), P(0.22f, tailY, -0.995f),
            P(0.13f, tailY, -0.975f), P(0.05f, tailY, -0.990f), P(0f, tailY, -0.965f),
            P(-0.05f, tailY, -0.990f), P(-0.13f, tailY, -0.975f), P(-0.22f, tailY, -0.995f),
            P(-0.28f, tailY, -0.990f), P(-0.26f, tailY, -0.960f), P(-0.17f, tailY, -0.900f),
            P(-0.070f, tailY, -0.860f)
        };
        b.FanFin(P(0, tailY, -0.88f), fin, fluke,
            new[] { fin, fin, fin, fin, tip, tip, fin, fin, tip, fin, fin, tip, tip, fin, fin, fin });
        // Everything behind z = -0.2 also flaps, growing toward the fluke.
        for (int i = 0; i < b.V.Count; i++)
        {
            // Every vertex behind z -0.2, fins included, gains flap weight, reaching 1 at z
            // -0.995. At z -0.6 it is 0.503^1.5, about 0.357. Taking the max keeps any larger
            // weight already set.
            float d = Mathf.Clamp01((-0.2f - b.V[i].z) / 0.795f);
            b.W[i] = new Vector2(b.W[i].x, Mathf.Max(b.W[i].y, d * Mathf.Sqrt(d)));
        }
        b.Name = "FA_SeaLife_Dolphin";
        return b;
    }

    // ----------------------------- the batch ------------------------------------------

    // Every species is one instanced mesh, drawn from one shared buffer of instances.
    // When the material casts shadows, the instances within ShadowNear of the eye are
    // drawn in their own shadow-casting call; the rest are drawn without shadows.
    internal sealed class Batch
    {
        // The per-kind streams, and the one buffer of the whole batch.
        private Vector4[][] _kinds = new Vector4[Kinds][];
        /// <summary>
        /// _count is per kind and is reset by Clear. _near and _nearBox are written by Draw.
        /// </summary>
        private readonly int[] _count = new int[Kinds];        // until Draw
        private readonly int[] _near = new int[Kinds];         // shadow-casting slice of each kind
        private readonly Bounds[] _nearBox = new Bounds[Kinds];
        private Vector4[] _all = Array.Empty<Vector4>();
        private GraphicsBuffer _buffer;
        /// <summary>
        /// Two blocks per kind: slot 2k for the shadowless draw and 2k + 1 for the shadow-casting
        /// one. The two calls in one frame can then hold different offsets.
        /// </summary>
        private readonly MaterialPropertyBlock[] _props = new MaterialPropertyBlock[2 * Kinds];

        /// <summary>
        /// Instances added since the last Clear, across all kinds.
        /// </summary>
        internal int Total
        {
            get;
            private set;
        }

        /// <summary>
        /// Instances drawn with shadows in the last Draw. It is set to zero at the start of Draw.
        /// </summary>
        internal int Shadowed
        {
            get;
            private set;
        }

        /// <summary>
        /// Resets only the counts. The per-kind arrays and the GPU buffer are kept for the next
        /// frame.
        /// </summary>
        internal void Clear()
        {
            Array.Clear(_count, 0, Kinds);
            Total = 0;
        }

        // world = pos.xyz, size; data0 = facing.xyz, phase; data1 = tint.rgb, talk strength
        internal void Add(Kind kind, Vector3 pos, float size, Vector3 fwd, float phase, Color tint, float strength)
        {
            // Each instance takes three Vector4s: position and size, facing and phase, tint and
            // strength.
            int k = (int)kind;
            Vector4[] a = _kinds[k];
            int i = _count[k];
            if (a == null || a.Length < (i + 1) * 3)
            {
                // Grows to at least 48 Vector4s (16 instances), otherwise to double the instances
                // needed. When the 17th instance arrives, 51 > 48, so the array grows to 102
                // Vector4s, room for 34.
                Array.Resize(ref a, Mathf.Max(48, (i + 1) * 6));
                _kinds[k] = a;
            }
            a[i * 3] = new Vector4(pos.x, pos.y, pos.z, size);
            a[i * 3 + 1] = new Vector4(fwd.x, fwd.y, fwd.z, phase);
            a[i * 3 + 2] = new Vector4(tint.r, tint.g, tint.b, strength);
            _count[k] = i + 1;
            Total++;
        }

        internal void Draw(Camera eye, Material look, Bounds box)
        {
            Shadowed = 0;
            if (Total == 0 || look == null || eye == null) return;
            // Counts Vector4 elements, three per instance.
            int floats = Total * 3;
            // Grows to the next power of two. 100 instances need 300 elements, giving an array of
            // 512.
            if (_all.Length < floats) _all = new Vector4[Mathf.NextPowerOfTwo(floats)];
            // Only when the shader has a shadow pass are the near instances split off.
            bool shadowed = CastsShadows(look);
            Vector3 at = eye.transform.position;
            int o = 0;
            for (int k = 0; k < Kinds; k++)
            {
                _near[k] = 0;
                if (_count[k] == 0) continue;
                // NearFirst reorders this kind's stream so its near instances come first. The copy
                // below then carries that order into the buffer.
                if (shadowed) _near[k] = NearFirst(_kinds[k], _count[k], at, out _nearBox[k]);
                Shadowed += _near[k];
                // Kinds are packed one after another in enum order, which the first offsets in the
                // drawing loop rely on.
                Array.Copy(_kinds[k], 0, _all, o, _count[k] * 3);
                o += _count[k] * 3;
            }
            // The buffer is sized to _all's length, not to the current count, so it is replaced
            // only when _all has grown. The stride of 16 bytes is one Vector4.
            if (_buffer == null || _buffer.count < _all.Length)
            {
                _buffer?.Release();
                _buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, _all.Length, 16);
            }
            // Uploads only the elements this frame uses.
            _buffer.SetData(_all, 0, 0, floats);
            // first counts instances, not Vector4 elements, and advances by n per kind in the same
            // order as the packing loop.
            int first = 0;
            for (int k = 0; k < Kinds; k++)
            {
                int n = _count[k];
                if (n == 0) continue;
                Kind kind = (Kind)k;
                DrawKind(eye, look, MeshOf(kind), _buffer, MotionOf(kind),
                    first, n, _near[k], box, _nearBox[k], _props, 2 * k);
                first += n;
            }
        }

        /// <summary>
        /// Frees the GPU buffer and the counts. A later Draw creates a new buffer.
        /// </summary>
        internal void Release()
        {
            _buffer?.Release();
            _buffer = null;
            Clear();
        }
    }

    // Moves the instances within ShadowNear (plus their size) of the eye to the front of
    // the kind's list and boxes them as one; returns how many there are.
    internal static int NearFirst(Vector4[] list, int n, Vector3 eye, out Bounds box)
    {
        // Partitions the list in place: each near instance is swapped into the next front slot
        // with its three Vector4s. The near instances keep their relative order.
        int near = 0;
        Vector3 lo = Vector3.positiveInfinity;
        Vector3 hi = Vector3.negativeInfinity;
        for (int i = 0; i < n; i++)
        {
            var d = new Vector3(list[i * 3].x - eye.x, list[i * 3].y - eye.y, list[i * 3].z - eye.z);
            float shadow = ShadowNear + list[i * 3].w;
            // The threshold grows with the instance's size. An instance of size 2 is near within
            // 52 units.
            if (d.sqrMagnitude >= shadow * shadow) continue;
            if (i != near)
                for (int c = 0; c < 3; c++)
                {
                    Vector4 t = list[near * 3 + c];
                    list[near * 3 + c] = list[i * 3 + c];
                    list[i * 3 + c] = t;
                }
            // Each near instance adds a cube of half-size max(0.1, size) to the box.
            var half = Vector3.one * Mathf.Max(0.1f, list[near * 3].w);
            var p = new Vector3(list[near * 3].x, list[near * 3].y, list[near * 3].z);
            lo = Vector3.Min(lo, p - half);
            hi = Vector3.Max(hi, p + half);
            near++;
        }
        // With no near instances the box is the default empty Bounds. DrawKind then skips the
        // shadow call.
        box = near <= 0 ? default(Bounds) : new Bounds((lo + hi) * 0.5f, hi - lo);
        return near;
    }

    // Whether the material's shader has a ShadowCaster pass, cached per shader.
    private static Shader _shadowShader;
    /// <summary>
    /// Cached for one shader only. Alternating between materials with different shaders repeats the
    /// pass lookup on every switch.
    /// </summary>
    private static bool _shadowPass;

    internal static bool CastsShadows(Material look)
    {
        // A null material gives a null shader, so the result is false.
        Shader shader = look != null ? look.shader : null;
        if (shader != _shadowShader)
        {
            _shadowShader = shader;
            // The pass is looked up on the material by name, and the result is kept until the
            // material's shader changes.
            _shadowPass = shader != null && look.FindPass("ShadowCaster") >= 0;
        }
        return _shadowPass;
    }

    /// <summary>
    /// Property IDs computed once, when this nested class is first used, instead of string lookups
    /// on every set.
    /// </summary>
    private static class Ids
    {
        internal static readonly int LifeId = Shader.PropertyToID("_Life");
        internal static readonly int OffsetId = Shader.PropertyToID("_Offset");
        internal static readonly int BendId = Shader.PropertyToID("_Bend");
        internal static readonly int WaveKId = Shader.PropertyToID("_WaveK");
        internal static readonly int FlapId = Shader.PropertyToID("_Flap");
        internal static readonly int FlapLagId = Shader.PropertyToID("_FlapLag");
        internal static readonly int SunDirId = Shader.PropertyToID("_SunDir");
        internal static readonly int TintId = Shader.PropertyToID("_Tint");
        internal static readonly int SurfaceId = Shader.PropertyToID("_Surface");
        internal static readonly int RimId = Shader.PropertyToID("_RimAmt");
    }

    internal static Material MaterialOf(Shader shader, string tag)
    {
        var look = new Material(shader) { name = "FA_SeaLife" };
        // Queues above 2500 are moved to 2450, so the material draws with the opaque geometry.
        if (look.renderQueue > 2500) look.renderQueue = 2450;   // keep it in the opaque range
        Plugin.Log.LogInfo($"{tag} Sea life: shader '{shader.name}', queue {look.renderQueue}.");
        return look;
    }

    internal static void Light(Material look, float daylight, float surface)
    {
        DayNightManager d = DayNightManager.instance;
        Light sun = d != null ? d.sun : null;
        Light moon = d != null ? d.moon : null;
        // Uses the sun if it is enabled, then the moon if it is enabled. Otherwise it falls back
        // to the sun reference even when disabled, or null if there is no manager.
        Light key = sun != null && sun.enabled ? sun : (moon != null && moon.enabled ? moon : sun);
        // The material gets the direction toward the light, the negated forward. Without a light
        // it gets a fixed direction up and slightly to the side.
        Vector3 dir = key != null ? -key.transform.forward : new Vector3(0.3f, 0.8f, 0.2f).normalized;
        Color raw = key != null ? key.color.linear : Color.white;
        // The light's brightest channel, floored so a black light does not divide by zero.
        float norm = Mathf.Max(Mathf.Max(raw.r, raw.g), Mathf.Max(raw.b, 0.0001f));
        look.SetVector(Ids.SunDirId, new Vector4(dir.x, dir.y, dir.z, 0f));
        // Each channel is the light colour scaled so its brightest channel is 1, moved 40% of the
        // way from white toward it, and multiplied by daylight. A light of (1, 0.8, 0.6) gives
        // daylight × (1, 0.92, 0.84).
        look.SetVector(Ids.TintId, new Vector4(
            daylight * Mathf.Lerp(1f, raw.r / norm, 0.4f),
            daylight * Mathf.Lerp(1f, raw.g / norm, 0.4f),
            daylight * Mathf.Lerp(1f, raw.b / norm, 0.4f), 1f));
        // The rim amount is 0.25 at night and falls to 0.1 at full daylight. daylight is clamped
        // to 0..1 here only.
        look.SetFloat(Ids.RimId, Mathf.Lerp(0.25f, 0.1f, Mathf.Clamp01(daylight)));
        look.SetFloat(Ids.SurfaceId, surface);
    }

    /// <summary>
    /// Draws one kind's instances, which must already sit in the buffer starting at first, with the
    /// near ones first.
    /// </summary>
    internal static void DrawKind(Camera eye, Material look, Mesh mesh, GraphicsBuffer buffer,
        Motion motion, int first, int n, int near, Bounds box, Bounds nearBox,
        MaterialPropertyBlock[] props, int slot)
    {
        // The near slice uses its own box, shadow casting and property slot + 1.
        if (near > 0) Submit(eye, look, mesh, buffer, motion, first, near,
            nearBox, ShadowCastingMode.On, props, slot + 1);
        // The rest starts after the near slice and uses the whole scene box passed to Draw, with
        // no shadow casting.
        if (n > near) Submit(eye, look, mesh, buffer, motion, first + near, n - near,
            box, ShadowCastingMode.Off, props, slot);
    }

    private static void Submit(Camera eye, Material look, Mesh mesh, GraphicsBuffer buffer,
        Motion motion, int first, int n, Bounds box, ShadowCastingMode shadows,
        MaterialPropertyBlock[] props, int slot)
    {
        // Each slot's block is created once and refilled on every call.
        MaterialPropertyBlock p = props[slot] ?? (props[slot] = new MaterialPropertyBlock());
        p.SetBuffer(Ids.LifeId, buffer);
        p.SetFloat(Ids.OffsetId, first);
        p.SetFloat(Ids.BendId, motion.Bend);
        p.SetFloat(Ids.WaveKId, motion.WaveK);
        p.SetFloat(Ids.FlapId, motion.Flap);
        p.SetFloat(Ids.FlapLagId, motion.FlapLag);
        // The instances neither receive shadows nor use light or reflection probes. The material's
        // own lighting values come from Light.
        var rp = new RenderParams(look)
        {
            camera = eye,
            layer = 0,
            worldBounds = box,
            shadowCastingMode = shadows,
            receiveShadows = false,
            lightProbeUsage = LightProbeUsage.Off,
            reflectionProbeUsage = ReflectionProbeUsage.Off,
            motionVectorMode = MotionVectorGenerationMode.Camera,
            matProps = p
        };
        // Draws n instances of submesh 0 in one call. Only _Offset in the property block
        // distinguishes this slice from other slices sharing the buffer.
        Graphics.RenderMeshPrimitives(in rp, mesh, 0, n);
    }
}
