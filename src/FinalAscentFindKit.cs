/*
 * Builds the festival prop meshes procedurally, returning Unity Mesh objects. Each fixed prop is
 * built once on first request and kept in a static field, so later calls return that same Mesh;
 * Chain and Net depend on their inputs and build a new mesh on every call. Every builder feeds
 * shapes into a Build accumulator through its Grid, Lathe, Torus, Tube and Box helpers, choosing a
 * submesh index per part, then calls Finish once to turn the collected vertices, UVs and
 * per-submesh triangles into the Mesh. The clam builders share Valve, Mantle and Fold, so the lid,
 * lower valve and lesser clams meet at a common rim.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent;

// Generated meshes for the festival props: the anchor, hung chain, buoy-barrel, ritual crate, net,
// the great clam (lower valve, lid and glow), the lesser clams and the beach finds.
internal static class FinalAscentFindKit
{
    /// <summary>
    /// Resolution of each clam valve and mantle: ClampRings + 1 = 9 rings from centre to rim, each
    /// with 60 points around.
    /// </summary>
    private const int ClampRings = 8;
    private const int ClampAround = 60;

    internal const float BarrelRadius = 0.30f;
    internal const float BarrelHeight = 0.75f;

    internal const float ClamLong = 0.62f;      // outer rim z-fraction
    internal const float ClamDeep = 0.42f;
    internal const float ClamLidDeep = 0.3f;
    /// <summary>
    /// Centre of the anchor's ring, 0.2 above the top of the shank tube, which ends at y = 3.25.
    /// </summary>
    internal static readonly Vector3 AnchorRing = new Vector3(0, 3.45f, 0);
    /// <summary>
    /// Hinge point on the clam's back rim. The rim reaches z = -ClamLong = -0.62, so subtracting
    /// this moves that rim point to z ≈ -0.05, near the lid's local origin.
    /// </summary>
    internal static readonly Vector3 ClamHinge = new Vector3(0f, 0f, -0.5704f);
    internal static readonly Vector3 ClamPearl = new Vector3(0, -0.03f, 0.05f);
    /// <summary>
    /// Caches for the fixed props; each getter fills its field on first call and returns it
    /// afterwards.
    /// </summary>
    private static Mesh _anchor, _barrel, _crate, _clamLower, _clamLid, _clamGlow;
    private static Mesh _smallShut, _smallOpen;
    private static Mesh _bottle, _dollar, _urchinTest;

    // ---- small mesh builders ----

    internal static Mesh Anchor()
    {
        if (_anchor != null) return _anchor;
        Build m = new(1);
        m.Tube(new[] { new Vector3(0, -0.1f, 0), new Vector3(0, 1.6f, 0), new Vector3(0, 3.25f, 0) },
            new[] { 0.15f, 0.13f, 0.11f }, 8, 0);
        // Rotating the torus 90 degrees about x stands its ring upright in the xy plane, so it
        // hangs above the shank.
        m.Torus(Matrix4x4.TRS(AnchorRing, Quaternion.Euler(90, 0, 0), Vector3.one), 0.27f, 0.06f, 12, 5, 0);
        // The stock crosses the shank along z at y = 2.85, thickest at the middle; the two balls
        // below cap its ends.
        m.Tube(new[] { new Vector3(0, 2.85f, -1.2f), new Vector3(0, 2.85f, 0), new Vector3(0, 2.85f, 1.2f) },
            new[] { 0.08f, 0.1f, 0.08f }, 6, 0);
        foreach (float zz in new[] { -1.25f, 1.25f })
            m.Lathe(Sphere, 8, Matrix4x4.TRS(new Vector3(0, 2.85f, zz), Quaternion.identity, Vector3.one * 0.13f), 0);
        // flukes: an arm curving up on each side, tipped with a flattened blade.
        foreach (float side in new[] { -1f, 1f })
        {
            int n = 7;
            Vector3[] pts = new Vector3[n];
            float[] rad = new float[n];
            for (int i = 0; i < n; i++)
            {
                // Seven samples sweep from -90 to 20 degrees around a circle of radius 1.1 centred
                // at (0, 1.1). At -90 degrees the point is (0, 0), the foot of the shank. At 20
                // degrees it is about (±1.03, 1.48).
                float a = Mathf.Lerp(-90f, 20f, i / 6f) * Mathf.Deg2Rad;
                pts[i] = new Vector3(side * 1.1f * Mathf.Cos(a), 1.1f + 1.1f * Mathf.Sin(a), 0f);
                rad[i] = Mathf.Lerp(0.14f, 0.08f, i / 6f);
            }
            m.Tube(pts, rad, 7, 0);
            // fluke blade: a squashed sphere laid along the arm's own tangent at 5 degrees.
            float tA = 5f * Mathf.Deg2Rad;
            Vector3 center = new Vector3(side * 1.1f * Mathf.Cos(tA), 1.1f + 1.1f * Mathf.Sin(tA), 0f);
            // tan is the arm's direction of travel at 5 degrees, the derivative of the circle
            // point, and outDir is the outward radius.
            Vector3 tan = new Vector3(-side * Mathf.Sin(tA), Mathf.Cos(tA), 0f).normalized;
            Vector3 outDir = new Vector3(side * Mathf.Cos(tA), Mathf.Sin(tA), 0f);
            // Cross(outDir, tan).z is +1 on the right side and -1 on the left. Flipping z to match
            // keeps the blade's basis right-handed on both sides, so its triangles stay wound the
            // same way.
            Vector3 z = Vector3.Cross(outDir, tan).z >= 0f ? Vector3.forward : Vector3.back;
            // The unit sphere becomes a blade 0.09 thick outward, 0.55 long along the arm and 0.42
            // wide in z. It is pulled 0.05 inward to sit on the arm.
            m.Lathe(Sphere, 10, Basis(center - outDir * 0.05f, outDir * 0.09f, tan * 0.55f, z * ClamDeep), 0);
        }
        _anchor = m.Finish("TFA_Anchor");
        return _anchor;
    }

    // Hung chain: a link every 0.24 along the path, every other link turned a quarter about the path.
    // Returns null for fewer than two links; the link count comes back through `links`.
    internal static Mesh Chain(List<Vector3> path, Vector3 origin, out int links)
    {
        // links stays 0 whenever null is returned, including for paths with fewer than two points.
        links = 0;
        List<Vector3> pts = new(), dirs = new();
        // accum is the distance into the current segment at which the next link falls, carried
        // over from the previous segment so spacing stays 0.24 across joins.
        float step = 0.24f, accum = 0f;
        for (int i = 1; i < path.Count; i++)
        {
            Vector3 a = path[i - 1], b = path[i];
            float d = Vector3.Distance(a, b);
            float start = accum;
            for (float t = accum; t < d; t += step)
            {
                pts.Add(Vector3.Lerp(a, b, t / Mathf.Max(1e-4f, d)));
                dirs.Add((b - a).normalized);
                // Leftover for the next segment. With d = 0.5, links land at t = 0, 0.24 and 0.48,
                // so accum = 0.48 + 0.24 - 0.5 = 0.22.
                accum = t + step - d;
            }
            // A segment shorter than the carried offset gets no link and just uses up its length.
            // With accum 0.22 and d = 0.1, the next segment starts at 0.12.
            if (d <= start) accum -= d;
        }
        if (pts.Count < 2) return null;
        Build m = new(1);
        for (int i = 0; i < pts.Count; i++)
        {
            int n = i % 2;
            // For a vertical segment the cross product with up vanishes, so right stands in as the
            // side direction.
            Vector3 fwd = dirs[i], side = Vector3.Cross(fwd, Vector3.up).sqrMagnitude > 1e-4f ? Vector3.Cross(fwd, Vector3.up).normalized : Vector3.right;
            Vector3 normal = Vector3.Cross(side, fwd).normalized;
            // Alternating the ring's thickness axis between normal and side turns every other link
            // by 90 degrees about the path.
            Vector3 axis = n == 0 ? normal : side;
            Vector3 up = Vector3.Cross(fwd, axis);
            // The basis stretches the ring 1.6 times along the path. Its outer reach of (0.085 +
            // 0.028) × 1.6 ≈ 0.18 each way overlaps neighbours spaced 0.24 apart, and positions
            // are made relative to origin.
            m.Torus(Basis(pts[i] - origin, fwd * 1.6f, axis, up), 0.085f, 0.028f, 8, 4, 0);
        }
        links = pts.Count;
        return m.Finish("TFA_Chain");
    }

    // THE BUOY-BARREL: a lathed, bellied body with four bands, the outer pair drawn in tighter.
    internal static Mesh Barrel()
    {
        if (_barrel != null) return _barrel;
        // h is the half-height, so the body spans y = -0.375 to 0.375, widest (r) at y = 0.
        float r = BarrelRadius, h = BarrelHeight / 2f;
        Build m = new(2);
        m.Lathe(new[]
        {
            new Vector2(0f, -h),
            new Vector2(r*0.88f, -h), new Vector2(r*0.92f, -0.97f*h), new Vector2(r*0.95f, -0.7f*h), new Vector2(r*0.99f, -0.3f*h), new Vector2(r, 0f),
            new Vector2(r*0.99f, 0.3f*h), new Vector2(r*0.95f, 0.7f*h), new Vector2(r*0.92f, 0.97f*h), new Vector2(r*0.88f, h), new Vector2(0f, h),
        }, 14, Matrix4x4.identity, 0);
        foreach (float band in new[] { -0.85f, -0.4f, 0.4f, 0.85f })
        {
            // The band radii follow the profile. At ±0.85h the staves have narrowed to about
            // 0.935r, and at ±0.4h to about 0.985r. The 0.02 tube then stands proud of the
            // surface.
            float rr = Mathf.Abs(band) > 0.6f ? 0.935f * r : 0.985f * r;
            m.Torus(Matrix4x4.Translate(new Vector3(0, band * h, 0)), rr, 0.02f, 14, 3, 1);
        }
        _barrel = m.Finish("TFA_Barrel");
        return _barrel;
    }

    // the ritual crate: a cube with a bar along every edge and a diagonal brace on two faces.
    internal static Mesh Crate()
    {
        if (_crate != null) return _crate;
        Build m = new(2);
        float h = 0.48f;
        // The core cube is 0.96 on a side.
        m.Box(Matrix4x4.identity, Vector3.one * h, 0);
        for (int axis = 0; axis < 3; axis++)
            for (int k = 0; k < 4; k++)
            {
                // The two bits of k pick the ±0.47 offsets on the two other axes, giving four edge
                // bars per axis, twelve in all. With half-thickness 0.05 each bar stands 0.04
                // proud of the faces.
                float u = (k & 1) == 0 ? -0.47f : 0.47f, v = (k & 2) == 0 ? -0.47f : 0.47f;
                Vector3 along = axis == 0 ? new Vector3(0, u, v) : (axis == 1 ? new Vector3(u, 0, v) : new Vector3(u, v, 0));
                Vector3 extent = axis == 0 ? new Vector3(0.5f, 0.05f, 0.05f) : (axis == 1 ? new Vector3(0.05f, 0.5f, 0.05f) : new Vector3(0.05f, 0.05f, 0.5f));
                m.Box(Matrix4x4.Translate(along), extent, 1);
            }
        // Braces lie just outside the +z and +x faces, turned 45 degrees to run corner to corner.
        // Their half-length comes from ClamLong (0.62).
        m.Box(Matrix4x4.TRS(new Vector3(0, 0, 0.49f), Quaternion.Euler(0, 0, 45f), Vector3.one), new Vector3(ClamLong, 0.05f, 0.02f), 1);
        m.Box(Matrix4x4.TRS(new Vector3(0.49f, 0, 0), Quaternion.Euler(45, 0, 0), Vector3.one), new Vector3(0.02f, 0.05f, ClamLong), 1);
        _crate = m.Finish("TFA_Crate");
        return _crate;
    }

    // The net: strands strung along both grid directions, with a few knots along the border.
    // `origin` recentres the mesh onto the held pivot.
    internal static Mesh Net(Vector3[,] grid, Vector3 origin, uint seed)
    {
        // The grid is read as ng by ng, with ng taken from its first dimension; grid[i, j] for
        // every j below ng must exist.
        int ng = grid.GetLength(0);
        Build m = new(3);
        // each strand is two crossed two-sided ribbons.
        for (int g = 0; g < 2; g++) for (int i = 0; i < ng; i++)
        {
            Vector3[] pts = new Vector3[ng];
            for (int j = 0; j < ng; j++) pts[j] = (g == 0 ? grid[i, j] : grid[j, i]) - origin;
            // g = 0 strings row i and g = 1 column i. Each strand is a two-column, non-wrapping
            // grid emitted front and back, 0.06 wide.
            for (int ribbon = 0; ribbon < 2; ribbon++)
                m.Grid(ng, 2, false, (a, b) =>
                {
                    // Central difference for the strand direction, clamped to one-sided at the
                    // ends.
                    Vector3 fwd = (pts[Mathf.Min(ng - 1, a + 1)] - pts[Mathf.Max(0, a - 1)]).normalized;
                    Vector3 side = Vector3.Cross(fwd, Vector3.up); side = side.sqrMagnitude > 1e-4f ? side.normalized : Vector3.right;
                    Vector3 dir = ribbon == 0 ? side : Vector3.Cross(side, fwd).normalized;
                    float sRib = b == 0 ? -0.03f : 0.03f;
                    return pts[a] + dir * sRib;
                }, 0, true, true);
        }
        // knots along the border, at most six.
        int cells = 4 * (ng - 1), laid = 0;
        // Border slots are numbered 0 to 4(ng-1)-1, walking the four edges. At most six knots are
        // laid.
        for (int q = 0; q < cells && laid < 6; q++)
        {
            // A slot gets a knot only when its roll is at most 0.18. The roll is derived from seed
            // and the slot index q alone.
            if (FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(seed, 0xF10u, (uint)q), 1) > 0.18f) continue;
            // side is the edge (0 first row, 1 last row, 2 first column, 3 last column) and t the
            // position along it.
            int side = q / (ng - 1), t = q % (ng - 1);
            Vector3 at = side == 0 ? grid[0, t] : (side == 1 ? grid[ng - 1, t + 1] : (side == 2 ? grid[t + 1, 0] : grid[t, ng - 1]));
            // Knots sit 0.10 above the grid point and alternate between submeshes 1 and 2.
            m.Lathe(Sphere, 8, Matrix4x4.TRS(at - origin + Vector3.up * 0.10f, Quaternion.identity, new Vector3(0.13f, 0.10f, 0.13f)), 1 + (laid % 2));
            laid++;
        }
        // The fallbacks ensure at least two knots. With none laid, corners [0,0] (sub 1) and
        // [ng-1, ng-1] (sub 2) are added. With one laid (always sub 1), the far corner adds sub 2.
        // So submeshes 1 and 2 both receive triangles.
        if (laid == 0) m.Lathe(Sphere, 8, Matrix4x4.TRS(grid[0, 0] - origin + Vector3.up * 0.10f, Quaternion.identity, new Vector3(0.13f, 0.10f, 0.13f)), 1);
        if (laid < 2) m.Lathe(Sphere, 8, Matrix4x4.TRS(grid[ng - 1, ng - 1] - origin + Vector3.up * 0.10f, Quaternion.identity, new Vector3(0.13f, 0.10f, 0.13f)), 2);
        return m.Finish("TFA_Net");
    }

    // THE CLAM: two matched valves built as rim fans of sixty cells, with a fluted fold around the rim.
    private static float Fold(float rho, float phi) => Mathf.Pow(rho, 1.5f) * (0.11f * Mathf.Sin(6f * phi) + 0.018f * Mathf.Sin(30f * phi));

    /// <summary>
    /// One clam valve: an elliptical dish, 1 across in x and 0.62 in z, sampled on 9 rings by 60
    /// and drawn two-sided. Fold adds six broad flutes plus thirty fine ribs, scaled by rho^1.5 so
    /// they vanish at the centre and peak near 0.128 at the rim.
    /// </summary>
    private static void Valve(Build m, bool lid, Matrix4x4 at, int sub)
    {
        m.Grid(ClampRings + 1, ClampAround, true, (i, j) =>
        {
            // Clamping rho to 0.03 leaves a tiny ring at the centre instead of 60 vertices on one
            // point.
            float rho = Mathf.Max(0.03f, i / (float)ClampRings), phi = 6.2832f * j / ClampAround;
            float x = rho * Mathf.Cos(phi), z = rho * ClamLong * Mathf.Sin(phi);
            float bell = 1f - rho * rho; // bulge up on the lid, bowl below
            // At the rim rho = 1, so bell = 0 and both valves reduce to Fold(rho, phi). Lid and
            // bowl rims therefore coincide exactly when the lid is returned to its hinge
            // unrotated.
            float y = lid ? 0.3f * bell + Fold(rho, phi) : -0.42f * bell + Fold(rho, phi);
            Vector3 v = new(x, y, z);
            // the lid is offset so that its hinge sits at the local origin
            return at.MultiplyPoint3x4(lid ? v - ClamHinge : v);
        }, sub, true, true);
    }

    private static void Mantle(Build m, float lift, float reach, Matrix4x4 at, int sub)
    {
        m.Grid(ClampRings + 1, ClampAround, true, (i, j) =>
        {
            // reach (0.9 or 0.86) keeps the mantle inside the shell rim.
            float rho = Mathf.Max(0.03f, reach * i / (float)ClampRings), phi = 6.2832f * j / ClampAround;
            // a faint ripple that grows toward the rim
            float relief = 0.03f * rho * rho * Mathf.Sin(9f * phi);
            // The mantle follows 95% of the shell's fold. It sags 0.10 at the centre, rising to 0
            // at rho = 1, and lift raises it as a whole.
            float y = 0.95f * Fold(rho, phi) - 0.10f * (1f - rho * rho) + relief + lift; // hang under the shell bowl
            return at.MultiplyPoint3x4(new Vector3(rho * Mathf.Cos(phi), y, rho * ClamLong * Mathf.Sin(phi)));
        }, sub, false, true);
    }
    internal static Mesh ClamLower()
    {
        if (_clamLower != null) return _clamLower;
        Build m = new(2);
        Valve(m, false, Matrix4x4.identity, 0);
        Mantle(m, 0f, 0.9f, Matrix4x4.identity, 1); // sub 1: the mantle, its own tone between interior and shell
        _clamLower = m.Finish("TFA_ClamLower");
        return _clamLower;
    }

    internal static Mesh ClamLid()
    {
        if (_clamLid != null) return _clamLid;
        Build m = new(1);
        Valve(m, true, Matrix4x4.identity, 0);
        _clamLid = m.Finish("TFA_ClamLid");
        return _clamLid;
    }

    internal static Mesh ClamGlow()
    {
        if (_clamGlow != null) return _clamGlow;
        Build m = new(1);
        Mantle(m, 0.015f, 0.86f, Matrix4x4.identity, 0); // continuous yolk flush behind the open valves
        _clamGlow = m.Finish("TFA_ClamGlow");
        return _clamGlow;
    }

    // The lesser clams: both valves in one mesh; open ones swing the lid back 40 degrees about the hinge
    // and show the mantle.
    internal static Mesh SmallClam(bool open)
    {
        Mesh cached = open ? _smallOpen : _smallShut;
        if (cached != null) return cached;
        Build m = new(open ? 2 : 1);
        Valve(m, false, Matrix4x4.identity, 0);
        // Translating by ClamHinge undoes the hinge offset Valve subtracted, so the lid rotates
        // about the hinge. With 0 degrees it rests exactly on the lower valve. At -40 degrees
        // about x its front edge lifts.
        Matrix4x4 lidMatrix = Matrix4x4.TRS(ClamHinge, Quaternion.Euler(open ? -40f : 0f, 0f, 0f), Vector3.one);
        Valve(m, true, lidMatrix, 0);
        if (open) Mantle(m, 0f, 0.9f, Matrix4x4.identity, 1);
        cached = m.Finish(open ? "TFA_SmallClamOpen" : "TFA_SmallClam");
        // Open and shut versions are different meshes, so each is cached in its own field.
        if (open) _smallOpen = cached; else _smallShut = cached;
        return cached;
    }

    // ---- THE SEA COHORT'S SHAPES ----

    // THE MESSAGE IN A BOTTLE: a lathed glass body and a second part above the lip.
    internal static Mesh Bottle()
    {
        if (_bottle != null) return _bottle;
        Build m = new(2);
        // The profile runs from the bottom centre out and up to the top centre, closing both ends.
        // The body holds radius 0.064 to y = 0.17, then narrows to a 0.022 neck and a 0.028 lip.
        m.Lathe(new[] { new Vector2(0, 0), new Vector2(0.05f, 0), new Vector2(0.062f, 0.010f), new Vector2(0.064f, 0.030f),
            new Vector2(0.064f, 0.17f), new Vector2(0.058f, 0.20f), new Vector2(0.035f, 0.23f), new Vector2(0.024f, 0.25f),
            new Vector2(0.022f, 0.31f), new Vector2(0.028f, 0.315f), new Vector2(0.028f, 0.33f), new Vector2(0.016f, 0.335f), new Vector2(0, 0.33f) }, 14, Matrix4x4.identity, 0);
        m.Lathe(new[] { new Vector2(0, 0), new Vector2(0.020f, 0), new Vector2(0.022f, 0.020f), new Vector2(0.020f, 0.045f), new Vector2(0, 0.045f) }, 10,
            Matrix4x4.TRS(new Vector3(0, 0.37f, 0.09f), Quaternion.identity, Vector3.one), 1);
        _bottle = m.Finish("TFA_Bottle");
        return _bottle;
    }

    // THE SAND DOLLAR: a flat disc with five raised petals.
    internal static Mesh SandDollar()
    {
        if (_dollar != null) return _dollar;
        Build m = new(2);
        // The profile starts at the rim (radius 1, y = 0) and domes to 0.11 at the centre.
        m.Lathe(new[] { new Vector2(1, 0), new Vector2(0.97f, 0.03f), new Vector2(0.8f, 0.07f), new Vector2(0.45f, 0.10f), new Vector2(0, 0.11f) }, 18, Matrix4x4.identity, 0);
        for (int p = 0; p < 5; p++)
        {
            Quaternion rot = Quaternion.Euler(0, 72f * p, 0);
            // Each petal is rotated in both position and orientation, so its long axis (0.22)
            // points outward, centred 0.33 from the middle.
            m.Lathe(Sphere, 6, Matrix4x4.TRS(rot * new Vector3(0, 0.10f, 0.33f), rot, new Vector3(0.09f, 0.015f, 0.22f)), 1);
        }
        _dollar = m.Finish("TFA_SandDollar");
        return _dollar;
    }

    // THE SEA URCHIN TEST: an empty domed shell with ten faint ridges that fade toward the crown.
    internal static Mesh UrchinTest()
    {
        if (_urchinTest != null) return _urchinTest;
        Build m = new(1);
        m.Grid(7, 30, true, (i, j) =>
        {
            // th climbs from 0 at the base to π/2 at the crown in six steps, and phi gives thirty
            // columns.
            float th = Mathf.PI / 2f * i / 6f, phi = 6.2832f * j / 30f;
            // The ridge term is 6% of the radius at the base. Its extra cos(th) factor fades it to
            // nothing toward the crown, and cos(10 phi) gives ten ridges.
            float r = Mathf.Cos(th) * (1f + 0.06f * Mathf.Cos(10f * phi) * Mathf.Cos(th));
            return new Vector3(r * Mathf.Cos(phi), 0.72f * Mathf.Sin(th), r * Mathf.Sin(phi));
        }, 0, true, false);
        _urchinTest = m.Finish("TFA_UrchinTest");
        return _urchinTest;
    }

    // ---- shared shapes ----

    private static readonly Vector2[] Sphere =
    {
        new Vector2(0f, -1f), new Vector2(0.5f, -0.87f), new Vector2(0.87f, -0.5f), new Vector2(1f, 0f),
        new Vector2(0.87f, 0.5f), new Vector2(0.5f, 0.87f), new Vector2(0f, 1f),
    };

    /// <summary>
    /// Builds an affine matrix from three axis columns and a position, so MultiplyPoint3x4 maps (x,
    /// y, z) to at + x·X + y·Y + z·Z. The axes carry their own lengths as scale and need not be
    /// unit length.
    /// </summary>
    private static Matrix4x4 Basis(Vector3 at, Vector3 x, Vector3 y, Vector3 z)
    {
        Matrix4x4 b = Matrix4x4.identity;
        b.SetColumn(0, x);
        b.SetColumn(1, y);
        b.SetColumn(2, z);
        b.SetColumn(3, new Vector4(at.x, at.y, at.z, 1f));
        return b;
    }

    // ---- mesh core ----

    private sealed class Build
    {
        /// <summary>
        /// V and U grow in step, one UV per vertex. T holds one index list per submesh, and its
        /// count is fixed at construction, so every sub passed to a helper must be below it.
        /// </summary>
        internal readonly List<Vector3> V = new();
        internal readonly List<Vector2> U = new();
        internal readonly List<int>[] T;
        internal Build(int subs) { T = new List<int>[subs]; for (int i = 0; i < subs; i++) T[i] = new List<int>(); }

        internal void Grid(int rows, int cols, bool wrap, System.Func<int, int, Vector3> at, int sub, bool front = true, bool back = false)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                if (pass == 0 && !front) continue;
                if (pass == 1 && !back) continue;
                // Each pass appends its own copy of the vertices. The back face therefore keeps
                // separate normals from the front when Finish recalculates them.
                int baseIdx = V.Count;
                // v = i / (rows - 1) runs 0 to 1 across rows; Max guards a single-row grid against
                // dividing by zero.
                for (int i = 0; i < rows; i++) for (int j = 0; j < cols; j++) { V.Add(at(i, j)); U.Add(new Vector2((float)j / cols, (float)i / Mathf.Max(1, rows - 1))); }
                int wrapCols = wrap ? cols : cols - 1;
                for (int i = 0; i < rows - 1; i++) for (int j = 0; j < wrapCols; j++)
                {
                    // Each quad joins ring i to ring i+1. With wrap, (j + 1) % cols stitches the
                    // last column back to the first.
                    int a = baseIdx + i * cols + j, b = baseIdx + i * cols + (j + 1) % cols, c = a + cols, d = b + cols;
                    // The back pass uses the reverse winding, so the same quad faces the other
                    // way.
                    if (pass == 0) T[sub].AddRange(new[] { a, c, b, b, c, d }); else T[sub].AddRange(new[] { a, b, c, b, d, c });
                }
            }
        }

        /// <summary>
        /// profile.x is the radius and profile.y the height, swept around y in sides steps, then
        /// placed by m. It is front-faced only.
        /// </summary>
        internal void Lathe(Vector2[] profile, int sides, Matrix4x4 m, int sub)
            => Grid(profile.Length, sides, true, (i, j) => { float a = 6.2832f * j / sides; return m.MultiplyPoint3x4(new Vector3(profile[i].x * Mathf.Cos(a), profile[i].y, profile[i].x * Mathf.Sin(a))); }, sub);

        /// <summary>
        /// tube + 1 rows put the minor circle's start and end (0 and 2π) on separate rows. The ring
        /// lies in local xz, with thickness along y.
        /// </summary>
        internal void Torus(Matrix4x4 m, float major, float minor, int around, int tube, int sub)
            => Grid(tube + 1, around, true, (i, j) => { float a = 6.2832f * i / tube, b = 6.2832f * j / around; float rr = major + minor * Mathf.Cos(a); return m.MultiplyPoint3x4(new Vector3(rr * Mathf.Cos(b), minor * Mathf.Sin(a), rr * Mathf.Sin(b))); }, sub);

        internal void Tube(Vector3[] path, float[] radius, int sides, int sub)
        {
            Vector3[] nrm = new Vector3[path.Length], bin = new Vector3[path.Length];
            for (int i = 0; i < path.Length; i++)
            {
                // Each point gets its own frame. Up is the reference unless the direction is
                // nearly vertical (|y| ≥ 0.9), then right. radius must have one entry per path
                // point.
                Vector3 fwd = (path[Mathf.Min(path.Length - 1, i + 1)] - path[Mathf.Max(0, i - 1)]).normalized;
                Vector3 side = Mathf.Abs(fwd.y) < 0.9f ? Vector3.up : Vector3.right;
                bin[i] = Vector3.Cross(fwd, side).normalized; nrm[i] = Vector3.Cross(fwd, bin[i]);
            }
            Grid(path.Length, sides, true, (i, j) => { float a = 6.2832f * j / sides; return path[i] + radius[i] * (Mathf.Cos(a) * nrm[i] + Mathf.Sin(a) * bin[i]); }, sub);
        }

        internal void Box(Matrix4x4 m, Vector3 half, int sub)
        {
            Vector3[] faces = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (var n in faces)
            {
                // Every face emits its own four vertices, so recalculated normals stay flat per
                // face rather than being averaged at corners.
                Vector3 side = Mathf.Abs(n.y) > 0.5f ? Vector3.forward : Vector3.up;
                Vector3 tan = Vector3.Cross(n, side);
                Vector3 c = Vector3.Scale(n, half), du = Vector3.Scale(tan, half), dv = Vector3.Scale(side, half);
                int b = V.Count;
                V.Add(m.MultiplyPoint3x4(c - du - dv)); V.Add(m.MultiplyPoint3x4(c - du + dv));
                V.Add(m.MultiplyPoint3x4(c + du + dv)); V.Add(m.MultiplyPoint3x4(c + du - dv));
                U.Add(new Vector2(0, 0)); U.Add(new Vector2(0, 1)); U.Add(new Vector2(1, 1)); U.Add(new Vector2(1, 0));
                T[sub].AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
            }
        }

        internal Mesh Finish(string name)
        {
            Mesh mesh = new() { name = name };
            // Above 65000 vertices the mesh switches to 32-bit indices, since 16-bit indices reach
            // only 65535.
            if (V.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(V); mesh.SetUVs(0, U);
            mesh.subMeshCount = T.Length;
            for (int i = 0; i < T.Length; i++) mesh.SetTriangles(T[i], i);
            // Normals come first because Unity derives tangents from the normals and UVs.
            mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
            return mesh;
        }
    }
}
