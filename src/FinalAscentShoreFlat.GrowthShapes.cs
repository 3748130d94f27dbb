/*
 * Builds low-poly meshes for seabed growths and canyon rock from rings of vertices. The growth
 * helpers append vertices and triangles into a GrowthProto and note p.V.Count first, because every
 * index they stitch assumes their rings were appended contiguously from that base. BuildProto
 * combines them per GrowthKind and variant, drawing sizes from a seed fixed by that pair. The rock
 * builders go through RockVertex and RockTri, so each CavePart vertex carries a shade and each
 * triangle a stratum band, and they pick each triangle's winding by testing its cross product
 * against a wanted direction. BoulderShape keeps lock-guarded caches of a sphere and its shaped
 * variants.
 */
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentShoreFlat
{
    /// <summary>
    /// Sweeps a profile of ring radii r at heights y around a vertical axis through at, with sides
    /// vertices per ring, so vertex (ring i, side s) sits at baseIdx + i*sides + s. y must have at
    /// least as many entries as r. Neighbouring rings are joined by two triangles per side. capTop
    /// adds a fan to an apex lifted 0.15 of the top radius above the top ring; for Bone's stump
    /// (top radius 0.11 at height 0.22) that apex sits at 0.2365.
    /// </summary>
    private static void Lathe(GrowthProto p, UnityEngine.Vector3 at, float[] r, float[] y, int sides,
                              bool second, bool capTop, float turn = 0f)
    {
        int baseIdx = p.V.Count;
        for (int i = 0; i < r.Length; i++)
        {
            // The slope uses the rings on either side, one-sided at the first and last ring, and a
            // flat step (dy not above 1e-5) leaves the tilt at zero instead of dividing by it. For
            // Tube's profile {0.85R, 1.05R, R} over {0, 0.55H, H}, ring 0 gets tilt -0.2R/0.55H,
            // tipping its normal down because the wall widens as it rises.
            int j0 = UnityEngine.Mathf.Max(0, i - 1);
            int j1 = UnityEngine.Mathf.Min(r.Length - 1, i + 1);
            float dy = y[j1] - y[j0];
            float tilt = dy > 1e-5f ? -(r[j1] - r[j0]) / dy : 0f;   // outward tangent at each ring
            for (int s = 0; s < sides; s++)
            {
                UnityEngine.Vector3 h = Heading(turn + s / (float)sides);
                // The texture's second coordinate is the raw height y[i], not a 0..1 fraction.
                p.Add(at + new UnityEngine.Vector3(h.x * r[i], y[i], h.z * r[i]),
                    new UnityEngine.Vector3(h.x, tilt, h.z), s / (float)sides, y[i]);
            }
        }
        for (int i = 0; i + 1 < r.Length; i++) for (int s = 0; s < sides; s++)
        {
            // a and b are neighbours on ring i, wrapping from the last side back to side 0; c and
            // d are the same two sides one ring up.
            int a = baseIdx + i * sides + s, b = baseIdx + i * sides + (s + 1) % sides;
            int c = a + sides, d = b + sides;
            // Summing the axis offsets of the diagonal corners a and d points roughly through the
            // quad's middle; zeroing y keeps the direction handed to TriOut horizontal, so even a
            // steeply tilted ring takes its facing from its position around the axis.
            UnityEngine.Vector3 outward = p.V[a] + p.V[d] - 2f * at;
            outward.y = 0f;
            p.TriOut(second, a, b, d, outward);
            p.TriOut(second, a, d, c, outward);
        }
        if (capTop)
        {
            int last = baseIdx + (r.Length - 1) * sides;
            int apex = p.Add(at + UnityEngine.Vector3.up * (y[y.Length - 1] + 0.15f * r[r.Length - 1]),
                UnityEngine.Vector3.up, 0.5f, 1f);
            for (int s = 0; s < sides; s++)
                p.TriOut(second, last + s, last + (s + 1) % sides, apex, UnityEngine.Vector3.up);
        }
    }

    /// <summary>
    /// Builds a slightly bulging wall with Lathe, then a crown that turns in over the lip and sinks
    /// to a centre point at 0.45 of the height. The crown adds three interleaved vertices per side:
    /// side s owns baseIdx+3s (rim), +1 (inner lip at 0.62 of radius) and +2 (the sunken ring). The
    /// crown triangles go to TriOut with second set to true, while the wall uses false.
    /// </summary>
    private static void Tube(GrowthProto p, UnityEngine.Vector3 at, float radius, float height, int sides, float turn)
    {
        Lathe(p, at, new[] { radius * 0.85f, radius * 1.05f, radius }, new[] { 0f, 0.55f * height, height },
            sides, false, false, turn);
        // the crown's pucker: an inner ring sinking to a low centre so the opening reads as a hollow
        int baseIdx = p.V.Count;
        float pike = radius * 0.62f;
        for (int s = 0; s < sides; s++)
        {
            UnityEngine.Vector3 h = Heading(turn + s / (float)sides);
            // These rim vertices repeat the positions of the Lathe top ring, since both use the
            // same turn and radius at full height. They carry an upward normal, so shading creases
            // at the lip instead of blending wall into crown.
            p.Add(at + new UnityEngine.Vector3(h.x * radius, height, h.z * radius), UnityEngine.Vector3.up, s / (float)sides, 1f);
            p.Add(at + new UnityEngine.Vector3(h.x * pike, height, h.z * pike), UnityEngine.Vector3.up, s / (float)sides, 0.9f);
            p.Add(at + new UnityEngine.Vector3(h.x * pike * 0.9f, 0.45f * height, h.z * pike * 0.9f),
                -new UnityEngine.Vector3(h.x, 0f, h.z), s / (float)sides, 0.4f);
        }
        int apex = p.Add(at + UnityEngine.Vector3.up * (0.45f * height), UnityEngine.Vector3.up, 0.5f, 0.3f);
        for (int s = 0; s < sides; s++)
        {
            // For each side, two triangles run flat from rim to inner lip facing up. Two more drop
            // from the lip to the sunken ring, facing the axis (at minus the lip vertex, y
            // removed). One fans from the sunken ring to the centre point.
            int a = baseIdx + 3 * s, b = baseIdx + 3 * ((s + 1) % sides);
            p.TriOut(true, a, b, b + 1, UnityEngine.Vector3.up);
            p.TriOut(true, a, b + 1, a + 1, UnityEngine.Vector3.up);
            UnityEngine.Vector3 inward = at - p.V[a + 1];
            inward.y = 0f;
            p.TriOut(true, a + 1, b + 1, b + 2, inward);
            p.TriOut(true, a + 1, b + 2, a + 2, inward);
            p.TriOut(true, a + 2, b + 2, apex, UnityEngine.Vector3.up);
        }
    }

    /// <summary>
    /// Lays a ribbon from root along dir. Its centreline bows by bend*f², so the tip moves by the
    /// full bend and the midpoint by a quarter of it. Its half-width shrinks linearly to a quarter
    /// at the tip, e.g. 0.11 at the root to 0.0275. Each of the segs+1 rows adds a left and a right
    /// vertex (even and odd offsets from start), both facing Cross(side, dir).
    /// </summary>
    private static void Blade(GrowthProto p, UnityEngine.Vector3 root, UnityEngine.Vector3 dir,
                              UnityEngine.Vector3 side, float length, float width, int segs, UnityEngine.Vector3 bend,
                              bool second)
    {
        UnityEngine.Vector3 face = UnityEngine.Vector3.Cross(side, dir).normalized;
        int start = p.V.Count;
        for (int i = 0; i <= segs; i++)
        {
            float f = i / (float)segs;
            UnityEngine.Vector3 c = root + dir * (length * f) + bend * (f * f);
            float w = width * (1f - 0.75f * f);
            p.Add(c - side * w, face, 0f, f);
            p.Add(c + side * w, face, 1f, f);
        }
        int mid = p.V.Count;
        // The whole front strip is copied with flipped normals and the same UVs so the ribbon
        // shows from both sides; the back triangles below use the reversed order and -face.
        for (int i = start; i < mid; i++) p.Add(p.V[i], -p.N[i], p.U[i].x, p.U[i].y);
        for (int i = 0; i < segs; i++)
        {
            int a = start + 2 * i;
            p.TriOut(second, a, a + 1, a + 3, face);
            p.TriOut(second, a, a + 3, a + 2, face);
            int b = mid + 2 * i;
            p.TriOut(second, b, b + 3, b + 1, -face);
            p.TriOut(second, b, b + 2, b + 3, -face);
        }
    }

    /// <summary>
    /// Builds a ring of sides vertices around at, in the plane across up, with normals leaning 0.4
    /// toward up. A positive open truncates the cone: a second ring at radius*(1-open) and
    /// height*open is joined to the base, no cap is added, and the method returns early. Otherwise
    /// the ring fans to an apex at height. For a Crust cup (w 0.1, height 0.12, open 0.55), the top
    /// ring has radius 0.045 at height 0.066.
    /// </summary>
    private static void Cone(GrowthProto p, UnityEngine.Vector3 at, UnityEngine.Vector3 up,
                             float radius, float height, int sides, bool second, float open)
    {
        UnityEngine.Vector3 u = Across(up, UnityEngine.Vector3.forward), w = UnityEngine.Vector3.Cross(up, u);
        int baseIdx = p.V.Count;
        for (int s = 0; s < sides; s++)
        {
            UnityEngine.Vector3 h = Heading(s / (float)sides);
            UnityEngine.Vector3 dir = u * h.x + w * h.z;
            p.Add(at + dir * radius, dir + up * 0.4f, s / (float)sides, 0f);
        }
        if (open > 0f)
        {
            for (int s = 0; s < sides; s++)
            {
                UnityEngine.Vector3 h = Heading(s / (float)sides);
                UnityEngine.Vector3 dir = u * h.x + w * h.z;
                p.Add(at + dir * (radius * (1f - open)) + up * (height * open), dir + up * 0.6f, s / (float)sides, 1f);
            }
            for (int s = 0; s < sides; s++)
            {
                int a = baseIdx + s, b = baseIdx + (s + 1) % sides;
                UnityEngine.Vector3 outward = p.V[a] - at;
                // b + sides and a + sides are the matching vertices of the upper ring, which was
                // appended right after the base ring.
                p.TriOut(second, a, b, b + sides, outward);
                p.TriOut(second, a, b + sides, a + sides, outward);
            }
            return;
        }
        int apex = p.Add(at + up * height, up, 0.5f, 1f);
        for (int s = 0; s < sides; s++)
        {
            int a = baseIdx + s, b = baseIdx + (s + 1) % sides;
            p.TriOut(second, a, b, apex, p.V[a] - at + up * 0.2f);
        }
    }

    /// <summary>
    /// Gives each of the six faces four vertices of its own, so normals stay flat across edges: 24
    /// vertices and 12 triangles. f/2 picks the axis and f%2 the sign (+x, -x, +y, -y, +z, -z), and
    /// the next two axes, taken cyclically, span the face. half holds half-extents, so Debris's
    /// slab (centre y 0.04, half 0.8, 0.04, 0.12) spans y 0 to 0.08 and 1.6 along x.
    /// </summary>
    private static void Box(GrowthProto p, UnityEngine.Vector3 centre, UnityEngine.Vector3 half, bool second)
    {
        UnityEngine.Vector3[] axis =
        {
            UnityEngine.Vector3.right, UnityEngine.Vector3.up, UnityEngine.Vector3.forward
        };
        for (int f = 0; f < 6; f++)
        {
            UnityEngine.Vector3 n = axis[f / 2] * (f % 2 == 0 ? 1f : -1f);
            UnityEngine.Vector3 u = axis[(f / 2 + 1) % 3], v = axis[(f / 2 + 2) % 3];
            UnityEngine.Vector3 c = centre + UnityEngine.Vector3.Scale(n, half);
            UnityEngine.Vector3 eu = UnityEngine.Vector3.Scale(u, half), ev = UnityEngine.Vector3.Scale(v, half);
            int a = p.Add(c - eu - ev, n, 0f, 0f), b = p.Add(c + eu - ev, n, 1f, 0f);
            int d = p.Add(c + eu + ev, n, 1f, 1f), e = p.Add(c - eu + ev, n, 0f, 1f);
            p.TriOut(second, a, b, d, n);
            p.TriOut(second, a, d, e, n);
        }
    }

    /// <summary>
    /// Sweeps rings of sides vertices along path, one radius per point, so radius needs at least
    /// path.Length entries. Each ring's frame is built on its own from the tangent through its
    /// neighbours, one-sided at the ends. The texture's second coordinate runs 0 to 1 along the
    /// path, which needs at least two points. Each quad's facing hint is measured from the midpoint
    /// of its own path segment.
    /// </summary>
    private static void PathTube(GrowthProto p, UnityEngine.Vector3[] path, float[] radius, int sides, bool second)
    {
        int baseIdx = p.V.Count;
        for (int i = 0; i < path.Length; i++)
        {
            UnityEngine.Vector3 t = (path[UnityEngine.Mathf.Min(path.Length - 1, i + 1)]
                - path[UnityEngine.Mathf.Max(0, i - 1)]).normalized;
            UnityEngine.Vector3 u = Across(t, UnityEngine.Vector3.up), w = UnityEngine.Vector3.Cross(t, u);
            for (int s = 0; s < sides; s++)
            {
                UnityEngine.Vector3 h = Heading(s / (float)sides);
                UnityEngine.Vector3 dir = u * h.x + w * h.z;
                p.Add(path[i] + dir * radius[i], dir, s / (float)sides, i / (float)(path.Length - 1));
            }
        }
        for (int i = 0; i + 1 < path.Length; i++) for (int s = 0; s < sides; s++)
        {
            int a = baseIdx + i * sides + s, b = baseIdx + i * sides + (s + 1) % sides;
            int c = a + sides, d = b + sides;
            UnityEngine.Vector3 mid = 0.5f * (path[i] + path[i + 1]);
            p.TriOut(second, a, b, d, p.V[a] + p.V[d] - 2f * mid);
            p.TriOut(second, a, d, c, p.V[a] + p.V[d] - 2f * mid);
        }
    }

    /// <summary>
    /// Returns a fresh mesh for one kind and variant; kinds without a case come back empty. Every
    /// random draw uses the one seed mixed from kind and variant. Each draw gets its own offset
    /// (i+1, i+11, i+21 and so on), so size, position and bend for the same index don't share a
    /// key.
    /// </summary>
    private static GrowthProto BuildProto(GrowthKind kind, int variant)
    {
        GrowthProto p = new GrowthProto();
        uint seed = FinalAscentSummitScree.Mix(0x6E0Fu, (uint)kind, (uint)variant);
        switch (kind)
        {
            case GrowthKind.Sponge:
                // one upright barrel (variant 0) or a cluster of smaller tubes
                for (int i = 0; i < variant + 1; i++)
                {
                    // For clusters (variant above 0), tubes sit 0.2 from the centre at evenly
                    // spaced headings, so variant 2 places three a third of a turn apart, each
                    // turned a further 0.05 turn than the last.
                    UnityEngine.Vector3 at = Heading(i / (float)(variant + 1) + 0.1f);
                    float r = variant == 0 ? 0.36f : UnityEngine.Mathf.Lerp(0.15f, 0.21f, FinalAscentSummitScree.Roll(seed, i + 1)),
                        h = variant == 0 ? 0.8f : UnityEngine.Mathf.Lerp(0.6f, 1f, FinalAscentSummitScree.Roll(seed, i + 11));
                    Tube(p, variant == 0 ? UnityEngine.Vector3.zero : at * 0.2f, r, h, variant == 0 ? 7 : 5, 0.05f * i);
                }
                break;
            case GrowthKind.Anemone:
                // a capped stalk with a ring of tentacle cones; variant 1 is taller with more,
                // shorter tentacles
                float tall = variant == 0 ? 0.25f : 0.4f;
                Lathe(p, UnityEngine.Vector3.zero, new[] { 0.2f, 0.16f, ReliefGullyWidth }, new[] { 0f, 0.6f * tall, tall },
                    6, false, true);
                // Tentacles stand on a circle of radius 0.13 just above the stalk top (tall +
                // 0.02). Each tilts outward by mixing up with 0.9 of its heading, and each is a
                // closed three-sided cone passed with second true.
                for (int s = 0, n = variant == 0 ? 9 : 12; s < n; s++)
                {
                    UnityEngine.Vector3 h = Heading(s / (float)n);
                    UnityEngine.Vector3 up = (UnityEngine.Vector3.up + h * 0.9f).normalized;
                    Cone(p, new UnityEngine.Vector3(h.x * 0.13f, tall + 0.02f, h.z * 0.13f), up, CanyonWarmRate,
                        variant == 0 ? 0.32f : 0.24f, 3, true, 0f);
                }
                break;
            case GrowthKind.Crust:
                // open cups (variant 0) or low four-sided mounds scattered over the floor
                for (int i = 0, n = variant == 0 ? 6 : 5; i < n; i++)
                {
                    UnityEngine.Vector3 h = Heading(FinalAscentSummitScree.Roll(seed, i + 1));
                    // The square root spreads draws outward: a roll of 0.25 lands at half of
                    // AnglerStalkLong.
                    float rad = AnglerStalkLong * UnityEngine.Mathf.Sqrt(FinalAscentSummitScree.Roll(seed, i + 21));
                    UnityEngine.Vector3 at = h * rad;
                    if (variant == 0)
                    {
                        float w = UnityEngine.Mathf.Lerp(0.1f, 0.16f, FinalAscentSummitScree.Roll(seed, i + 41));
                        Cone(p, at, UnityEngine.Vector3.up, w, 1.2f * w, 5, false, 0.55f);
                    }
                    else
                    {
                        // The variant 1 mound has a diamond base 0.4 long along a random heading t
                        // and 0.16 wide across it, raised 0.02. Four triangles meet at a peak 0.09
                        // up, each hinted by its two base directions plus up. There is no bottom
                        // face.
                        UnityEngine.Vector3 t = Heading(FinalAscentSummitScree.Roll(seed, i + 61));
                        UnityEngine.Vector3 u = new UnityEngine.Vector3(-t.z, 0f, t.x);
                        int a = p.Add(at + t * 0.2f, t, 1f, 0.5f), b = p.Add(at - t * 0.2f, -t, 0f, 0.5f);
                        int c = p.Add(at + u * 0.08f + UnityEngine.Vector3.up * 0.02f, u, 0.5f, 0f);
                        int d = p.Add(at - u * 0.08f + UnityEngine.Vector3.up * 0.02f, -u, 0.5f, 1f);
                        int e = p.Add(at + UnityEngine.Vector3.up * 0.09f, UnityEngine.Vector3.up, 0.5f, 0.5f);
                        p.TriOut(false, a, c, e, t + u + UnityEngine.Vector3.up);
                        p.TriOut(false, c, b, e, -t + u + UnityEngine.Vector3.up);
                        p.TriOut(false, b, d, e, -t - u + UnityEngine.Vector3.up);
                        p.TriOut(false, d, a, e, t - u + UnityEngine.Vector3.up);
                    }
                }
                break;
            case GrowthKind.Curtain:
                // a row of upright blades, each bent by a small random current
                for (int i = 0, n = 4 + variant; i < n; i++)
                {
                    // Blades are centred in n equal slots across -0.6 to 0.6; with n = 4 they
                    // stand at -0.45, -0.15, 0.15 and 0.45 along x.
                    float side = UnityEngine.Mathf.Lerp(-0.6f, 0.6f, (i + 0.5f) / n);
                    float len = UnityEngine.Mathf.Lerp(0.65f, 1f, FinalAscentSummitScree.Roll(seed, i + 1));
                    // The bend pushes every tip 0.12 along +z, and for rolls between 0 and 1 up to
                    // 0.05 either way along x.
                    UnityEngine.Vector3 cur = new UnityEngine.Vector3(0.1f * (FinalAscentSummitScree.Roll(seed, i + 11) - 0.5f), 0f, 0.12f);
                    Blade(p, new UnityEngine.Vector3(side, 0f, 0f), UnityEngine.Vector3.up, UnityEngine.Vector3.right, len, 0.11f, 4, cur, false);
                }
                break;
            case GrowthKind.Glow:
                // a raised point over a hexagon of pads
                int pole = p.Add(UnityEngine.Vector3.up * 0.35f, UnityEngine.Vector3.up, 0.5f, 0.5f);
                int pads = p.V.Count;
                for (int s = 0; s < 6; s++)
                {
                    UnityEngine.Vector3 h = Heading(s / 6f);
                    p.Add(h, h + UnityEngine.Vector3.up, h.x * 0.5f + 0.5f, h.z * 0.5f + 0.5f);
                }
                for (int s = 0; s < 6; s++)
                    p.TriOut(false, pads + s, pads + (s + 1) % 6, pole, UnityEngine.Vector3.up);
                break;
            case GrowthKind.Weed:
                // a tuft of blades leaning outward; variant 1 has more, narrower blades
                for (int s = 0, n = variant == 0 ? 5 : 7; s < n; s++)
                {
                    // Blades root 0.06 out from the centre and lean outward by 0.05 to 0.3 of
                    // their heading before normalising. Each then bows a further 0.12 outward,
                    // with side as the heading's horizontal perpendicular.
                    UnityEngine.Vector3 h = Heading(s / (float)n + 0.07f);
                    UnityEngine.Vector3 u = new UnityEngine.Vector3(-h.z, 0f, h.x);
                    float lean = UnityEngine.Mathf.Lerp(0.05f, 0.3f, FinalAscentSummitScree.Roll(seed, s + 1));
                    Blade(p, h * 0.06f, (UnityEngine.Vector3.up + h * lean).normalized, u,
                        UnityEngine.Mathf.Lerp(0.6f, 1f, FinalAscentSummitScree.Roll(seed, s + 11)),
                        variant == 0 ? 0.06f : 0.04f, 3, h * 0.12f, false);
                }
                break;
            case GrowthKind.SeaPen:
                // a thin stalk with three vanes
                Lathe(p, UnityEngine.Vector3.zero, new[] { CanyonWarmRate, 0.028f, 0.02f }, new[] { 0f, 0.5f, 1f }, 3, false, false);
                // The vanes start at 0.38 and are 0.62 long, so their tips end level with the
                // stalk's top ring at 1. Each spans the horizontal perpendicular of its heading,
                // bows 0.04 outward and is passed with second true.
                for (int b = 0; b < 3; b++)
                {
                    UnityEngine.Vector3 h = Heading(b / 3f);
                    Blade(p, new UnityEngine.Vector3(0f, 0.38f, 0f), UnityEngine.Vector3.up,
                        new UnityEngine.Vector3(-h.z, 0f, h.x), 0.62f, 0.13f, 2, h * 0.04f, true);
                }
                break;
            case GrowthKind.Bone:
                // a curved tapering tube along the floor (variant 0) or a short capped stump
                // with a slab through its foot (variant 1)
                if (variant == 0)
                {
                    UnityEngine.Vector3[] path = new UnityEngine.Vector3[5];
                    float[] width = new float[5];
                    for (int i = 0; i < 5; i++)
                    {
                        // Five points lie on an arc of radius 0.6 covering 0.3 of a turn from
                        // heading 0.06, at heights near 0.1. Radius blends from 0.05 at the first
                        // point to JellySwirlMin at the last.
                        UnityEngine.Vector3 h = Heading(0.06f + 0.3f * i / 4f);
                        path[i] = new UnityEngine.Vector3(h.x * 0.6f, 0.1f + 0.08f * Heading(i / 6.2831855f).z, h.z * 0.6f);
                        width[i] = UnityEngine.Mathf.Lerp(0.05f, JellySwirlMin, i / 4f);
                    }
                    PathTube(p, path, width, 5, false);
                }
                else
                {
                    // A capped six-sided stump 0.22 tall, crossed at height 0.12 by a box 0.64
                    // long along x and 0.08 deep in z.
                    Lathe(p, UnityEngine.Vector3.zero, new[] { 0.1f, 0.14f, 0.11f }, new[] { 0f, 0.1f, 0.22f }, 6, false, true);
                    Box(p, new UnityEngine.Vector3(0f, 0.12f, 0f), new UnityEngine.Vector3(0.32f, JellySwirlMin, 0.04f), false);
                }
                break;
            case GrowthKind.Debris:
                // a low slab (variant 0) or a crate with a thin plate on one face (variant 1)
                if (variant == 0)
                {
                    Box(p, new UnityEngine.Vector3(0f, 0.04f, 0f), new UnityEngine.Vector3(0.8f, 0.04f, 0.12f), false);
                }
                else
                {
                    // The crate is a 0.6 cube resting on the floor. The plate's half-depth of 0.01
                    // around z 0.31 places it between z 0.30 and 0.32, flush on the crate's +z
                    // face. It is 0.62 wide, 0.08 tall at mid height, and passed with second true.
                    Box(p, new UnityEngine.Vector3(0f, 0.25f, 0f), new UnityEngine.Vector3(0.3f, 0.25f, 0.3f), false);
                    Box(p, new UnityEngine.Vector3(0f, 0.25f, 0.31f), new UnityEngine.Vector3(0.31f, 0.04f, 0.01f), true);
                }
                break;
            case GrowthKind.BrittleStar:
                // a flat five-armed disc on the floor, each arm given a small random curl
                int disc = p.Add(UnityEngine.Vector3.up * JellySwirlMin, UnityEngine.Vector3.up, 0.5f, 0.5f);
                int ringIdx = p.V.Count;
                for (int s = 0; s < 5; s++)
                {
                    UnityEngine.Vector3 h = Heading(s / 5f);
                    p.Add(h * 0.08f + UnityEngine.Vector3.up * 0.015f, UnityEngine.Vector3.up, 0f, 0f);
                }
                for (int s = 0; s < 5; s++)
                {
                    p.TriOut(false, ringIdx + s, ringIdx + (s + 1) % 5, disc, UnityEngine.Vector3.up);
                    UnityEngine.Vector3 h = Heading(s / 5f + 0.1f);
                    UnityEngine.Vector3 u = new UnityEngine.Vector3(-h.z, 0f, h.x);
                    float curl = 0.15f * (FinalAscentSummitScree.Roll(seed, s + 1) - 0.5f);
                    Blade(p, h * 0.06f + UnityEngine.Vector3.up * 0.015f, h, u, 0.45f, JellySwirlMin, 3, u * curl, false);
                }
                break;
            case GrowthKind.Cucumber:
                // a slug-like tube lying on the floor with a slight sideways wave, thickest in the middle
                UnityEngine.Vector3[] slug = new UnityEngine.Vector3[6];
                // Points run from z -0.3 to 0.3 in 0.12 steps at height 0.08, with girth peaking
                // at 0.11 on the third point; the sideways x offset is scaled by JellySwirlMin.
                float[] girth = { JellySwirlMin, 0.09f, 0.11f, 0.1f, 0.07f, JellySwirlMin };
                for (int i = 0; i < 6; i++)
                    slug[i] = new UnityEngine.Vector3(JellySwirlMin * Heading(1.7f * i / 6.2831855f).z, 0.08f, -0.3f + 0.12f * i);
                PathTube(p, slug, girth, 5, false);
                break;
        }
        return p;
    }

    /// <summary>Adds a triangle and records the band of the lowest stratum among its corners.</summary>
    private static void RockTri(Canyon c, CavePart part, int a, int b, int d)
    {
        // One band is appended per triangle, so Band stays parallel to T taken in groups of three
        // indices.
        part.T.Add(a);
        part.T.Add(b);
        part.T.Add(d);
        float depth = UnityEngine.Mathf.Min(CanyonStratumAt(c, part.V[a]),
            UnityEngine.Mathf.Min(CanyonStratumAt(c, part.V[b]), CanyonStratumAt(c, part.V[d])));
        // The 1e-4 nudge keeps a depth a hair under a whole number from flooring one band short;
        // for example, 2.99995 becomes 3.
        part.Band.Add(CanyonBand(c, UnityEngine.Mathf.FloorToInt(depth + 1e-4f)));
    }

    /// <summary>Adds a wall vertex with its normalised normal, the wall UV and the canyon shade
    /// in the red channel; returns its index.</summary>
    private static int RockVertex(Canyon c, CavePart part, UnityEngine.Vector3 p, UnityEngine.Vector3 n)
    {
        part.V.Add(p);
        // A normal of near-zero length falls back to straight up instead of being normalised.
        n = n.sqrMagnitude > 1e-10f ? n.normalized : UnityEngine.Vector3.up;
        part.N.Add(n);
        part.U.Add(WallUv(p, n));
        part.C.Add(new UnityEngine.Color(CanyonShade(c, p), 1f, 1f, 1f));
        return part.V.Count - 1;
    }

    /// <summary>Builds a pillar: rings of side wall whose normals tilt with the radius slope,
    /// wound away from the foot, then a cap through an inner ring up to an apex.</summary>
    internal static CavePart CanyonPillarPart(Canyon c, CanyonPillar pl, bool far)
    {
        CavePart part = new CavePart();
        int sides = far ? 7 : 14;
        // Far parts use 7 sides and one ring per 6 units of height; near ones use 14 sides and one
        // ring per 2, never fewer than 2 rings. A near pillar 9 tall gets ceil(4.5) = 5 rings, so
        // 6 rows of 14 vertices. Ring vertices start at index 0 because the part is new, and the
        // quad indices below rely on that.
        int rings = UnityEngine.Mathf.Max(2, UnityEngine.Mathf.CeilToInt(pl.Height / (far ? 6f : 2f)));
        for (int i = 0; i <= rings; i++)
        {
            float v = i / (float)rings;
            for (int j = 0; j < sides; j++)
            {
                float u = j / (float)sides;
                UnityEngine.Vector3 pos = PillarSurface(pl, u, v);
                float vLo = UnityEngine.Mathf.Max(0f, v - 0.02f), vHi = UnityEngine.Mathf.Min(1f, v + 0.02f);
                // This is the radius change per unit of height over a ±0.02 window of v. The
                // window is clamped, so the first and last rows use half the span. A radius that
                // shrinks upward gives a positive tilt, tipping the normal up.
                float tilt = (PillarRadius(pl, u, vLo) - PillarRadius(pl, u, vHi)) / ((vHi - vLo) * pl.Height);
                UnityEngine.Vector3 d = Heading(u);
                RockVertex(c, part, pos, new UnityEngine.Vector3(d.x, tilt, d.z));
            }
        }
        for (int i = 0; i < rings; i++) for (int j = 0; j < sides; j++)
        {
            int a = i * sides + j, b = i * sides + (j + 1) % sides, d1 = a + sides, d2 = b + sides;
            // WoundOut tests one triangle of the quad, and the same choice is applied to both
            // halves so they agree.
            if (WoundOut(part, a, b, d2, pl.Foot, i)) { RockTri(c, part, a, b, d2); RockTri(c, part, a, d2, d1); }
            else { RockTri(c, part, a, d2, b); RockTri(c, part, a, d1, d2); }
        }
        // cap: an inner ring halfway toward the axis with normals tipped outward, then the apex
        int lastRing = rings * sides;
        int innerStart = part.V.Count;
        for (int j = 0; j < sides; j++)
        {
            UnityEngine.Vector3 rim = part.V[lastRing + j];
            UnityEngine.Vector3 foot = new UnityEngine.Vector3(pl.Foot.x, 0f, pl.Foot.z);
            // Each rim vertex is pulled horizontally halfway to the foot and set at PillarCapY(pl,
            // 0.5), with an upward normal tipped outward by a tenth of its horizontal offset. The
            // apex sits over the foot at PillarCapY(pl, 0).
            UnityEngine.Vector3 flat = UnityEngine.Vector3.Lerp(new UnityEngine.Vector3(rim.x, 0f, rim.z), foot, 0.5f);
            RockVertex(c, part, new UnityEngine.Vector3(flat.x, PillarCapY(pl, 0.5f), flat.z),
                UnityEngine.Vector3.up + (flat - foot) * 0.1f);
        }
        int apex = RockVertex(c, part, new UnityEngine.Vector3(pl.Foot.x, PillarCapY(pl, 0f), pl.Foot.z), UnityEngine.Vector3.up);
        for (int j = 0; j < sides; j++)
        {
            // outer and innerRow are neighbouring top-ring vertices, and innerCap and capInner the
            // matching inner-ring pair; AddUp winds all three triangles to face up.
            int outer = lastRing + j, innerRow = lastRing + (j + 1) % sides;
            int innerCap = innerStart + j, capInner = innerStart + (j + 1) % sides;
            AddUp(c, part, outer, innerRow, capInner);
            AddUp(c, part, outer, capInner, innerCap);
            AddUp(c, part, innerCap, capInner, apex);
        }
        return part;
    }

    /// <summary>True when the triangle's normal points away from the pillar's vertical axis
    /// through the foot.</summary>
    private static bool WoundOut(CavePart part, int a, int b, int d, UnityEngine.Vector3 foot, int k)
    {
        // The offset s runs from the axis to vertex a at a's own height, so it is purely
        // horizontal; a triangle exactly edge-on to it counts as outward.
        UnityEngine.Vector3 nrm = UnityEngine.Vector3.Cross(part.V[b] - part.V[a], part.V[d] - part.V[a]);
        UnityEngine.Vector3 s = part.V[a] - new UnityEngine.Vector3(foot.x, part.V[a].y, foot.z);
        return UnityEngine.Vector3.Dot(nrm, s) >= 0f;
    }

    private static void AddUp(Canyon c, CavePart part, int a, int b, int d)
    {
        // Keeps the given order when the normal's y is zero or above; otherwise it swaps b and d
        // so the triangle faces up.
        if (UnityEngine.Vector3.Cross(part.V[b] - part.V[a], part.V[d] - part.V[a]).y >= 0f)
            RockTri(c, part, a, b, d);
        else
            RockTri(c, part, a, d, b);
    }

    /// <summary>Builds a bell from an outer and an inner shell, joined by a strip between their
    /// base rings. The inner shell's faces point into the bowl.</summary>
    internal static CavePart CanyonBellPart(Canyon c, CanyonBell b)
    {
        // The outer shell is roughened by 0.18 and the inner by 0.08. Both have 16 sides on the
        // same headings, so base vertex j of one pairs with base vertex j of the other.
        CavePart part = new CavePart();
        var outerRing = BellShell(c, b, part, b.Outer, b.OuterDome, 0.18f, false);
        var innerRing = BellShell(c, b, part, b.Inner, b.InnerDome, 0.08f, true);
        for (int j = 0; j < 16; j++)
        {
            int o0 = outerRing[j], o1 = outerRing[(j + 1) % 16];
            int i0 = innerRing[j], i1 = innerRing[(j + 1) % 16];
            // The join strip is wound so its normal's y is at or below zero, facing the floor. The
            // base rings carry no wobble, so the strip joins two exact circles at Y0.
            if (UnityEngine.Vector3.Cross(part.V[o1] - part.V[o0], part.V[i1] - part.V[o0]).y <= 0f)
            {
                RockTri(c, part, o0, o1, i1);
                RockTri(c, part, o0, i1, i0);
            }
            else
            {
                RockTri(c, part, o0, i1, o1);
                RockTri(c, part, o0, i0, i1);
            }
        }
        return part;
    }

    /// <summary>One shell: three wall rings and four dome rings, roughened above the base ring,
    /// closed by a top cap; normals radial (inverted for the inside shell). Returns the base
    /// ring's vertex ids so the two shells can be joined.</summary>
    private static System.Collections.Generic.List<int> BellShell(Canyon c, CanyonBell b, CavePart part,
        float radius, float dome, float rough, bool inside)
    {
        System.Collections.Generic.List<float> ys = new System.Collections.Generic.List<float> { b.Y0, 0.5f * (b.Y0 + dome), dome };
        System.Collections.Generic.List<float> rs = new System.Collections.Generic.List<float> { radius, radius, radius };
        // Dome rings use angles of k tenths of π. Their height is dome plus radius times Trig's
        // first output, and their radius is radius times its second.
        for (int k = 1; k <= 4; k++)
        {
            FinalAscentCoralKit.Trig(1.5707964f * k / 5f, out double cos, out double sin);
            ys.Add(dome + radius * (float)cos);
            rs.Add(radius * (float)sin);
        }
        int baseIdx = part.V.Count;
        var baseIds = new System.Collections.Generic.List<int>();
        for (int i = 0; i < ys.Count; i++) for (int j = 0; j < 16; j++)
        {
            UnityEngine.Vector3 h = Heading(j / 16f);
            // The inside and outside shells use different seed bits, so their roughness differs.
            float wobble = i == 0 ? 0f : rough * FinalAscentExitLip.Signed(h.x * 2.3f + 1.1f, ys[i] * 0.7f + h.z * 2.3f, b.Seed ^ (inside ? 3041u : 3042u));
            float rr = rs[i] + wobble;
            UnityEngine.Vector3 p = new UnityEngine.Vector3(b.C.x + h.x * rr, ys[i], b.C.z + h.z * rr);
            // The normal is built from the unroughened radius, so the wobble does not bend it. It
            // gains a vertical part only above dome, and RockVertex normalises it.
            UnityEngine.Vector3 n = new UnityEngine.Vector3(h.x * rs[i], ys[i] > dome ? ys[i] - dome : 0f, h.z * rs[i]);
            int id = RockVertex(c, part, p, inside ? -n : n);
            if (i == 0) baseIds.Add(id);
        }
        int cap = RockVertex(c, part, new UnityEngine.Vector3(b.C.x, dome + radius, b.C.z),
            inside ? UnityEngine.Vector3.down : UnityEngine.Vector3.up);
        UnityEngine.Vector3 bulge = new UnityEngine.Vector3(b.C.x, 0f, b.C.z);
        for (int i = 0; i + 1 < ys.Count; i++) for (int j = 0; j < 16; j++)
        {
            int a = baseIdx + i * 16 + j, bb = baseIdx + i * 16 + (j + 1) % 16;
            int d1 = a + 16, d2 = bb + 16;
            UnityEngine.Vector3 mid = 0.25f * (part.V[a] + part.V[bb] + part.V[d2] + part.V[d1]);
            // Wall quads measure outward from the axis at their own height. Any quad touching a
            // ring above dome measures from the point over the centre at height dome, so dome
            // faces point away from it.
            UnityEngine.Vector3 outward = mid - new UnityEngine.Vector3(bulge.x, ys[i] > dome || ys[i + 1] > dome ? dome : mid.y, bulge.z);
            Facing(c, part, a, bb, d2, inside ? -outward : outward);
            Facing(c, part, a, d2, d1, inside ? -outward : outward);
        }
        // top is the last ring added, which the cap fan closes.
        int top = baseIdx + (ys.Count - 1) * 16;
        for (int j = 0; j < 16; j++)
            Facing(c, part, top + j, top + (j + 1) % 16, cap, inside ? UnityEngine.Vector3.down : UnityEngine.Vector3.up);
        return baseIds;
    }

    /// <summary>
    /// Keeps the order when the triangle's normal has a non-negative dot with want; otherwise it
    /// swaps b and d.
    /// </summary>
    private static void Facing(Canyon c, CavePart part, int a, int b, int d, UnityEngine.Vector3 want)
    {
        if (UnityEngine.Vector3.Dot(UnityEngine.Vector3.Cross(part.V[b] - part.V[a], part.V[d] - part.V[a]), want) >= 0f)
            RockTri(c, part, a, b, d);
        else
            RockTri(c, part, a, d, b);
    }

    /// <summary>The boulder hull: a shared icosphere, lobed by noise and flattened per variant,
    /// cached so each variant is built once and all share one triangle list.</summary>
    private static System.Collections.Generic.List<UnityEngine.Vector3> BoulderShape(
        int variant, out System.Collections.Generic.List<int> tris)
    {
        // The lock guards both caches. The first call builds the icosphere, keeps its index list
        // as the one shared triangle list, and stores its raw vertices under key -1, so asking for
        // variant -1 returns the unshaped sphere. The lists handed back are the cached instances
        // themselves, so any change a caller makes shows up in every later call.
        lock (BoulderLock)
        {
            if (_boulderTris == null)
            {
                var verts = new System.Collections.Generic.List<UnityEngine.Vector3>();
                var idx = new System.Collections.Generic.List<int>();
                IcoSphere(verts, idx);
                _boulderTris = idx;
                BoulderShapes[-1] = verts; // base
            }
            tris = _boulderTris;
            if (BoulderShapes.TryGetValue(variant, out var cached)) return cached;
            var baseVerts = BoulderShapes[-1];
            var shaped = new System.Collections.Generic.List<UnityEngine.Vector3>(baseVerts.Count);
            uint seed = FinalAscentSummitScree.Mix(0xB01Du, (uint)variant, 7u);
            foreach (UnityEngine.Vector3 v in baseVerts)
            {
                // Each vertex is scaled radially by 1 plus 0.18 of a noise value at its position,
                // so a noise value of 0.5 gives 1.09; y is then squashed to 0.72 of that.
                float lobe = 1f + 0.18f * FinalAscentExitLip.Signed(v.x * 1.3f + v.y * 0.7f + 2.1f,
                    v.z * 1.3f + v.y * 0.4f, seed);
                shaped.Add(new UnityEngine.Vector3(v.x * lobe, v.y * lobe * 0.72f, v.z * lobe));
            }
            BoulderShapes[variant] = shaped;
            return shaped;
        }
    }
}
