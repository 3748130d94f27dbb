/*
 * Supplies the kiln wall's relief and the mesh plumbing used to grow it. KilnRelief turns a wall
 * point, given as an angle and a height, into a stone shade built from seeded lobes, noise rings
 * and per-ridge hit terms. Its per-ridge queries all start from RidgeAt, which interpolates the
 * private ridge sample arrays. KilnFrame carries matrices into and out of kiln axis space.
 * KilnPart copies a Mesh into lists, appends vertices with Lerp, Mid or Centre while keeping every
 * present attribute list in step with the positions, and rebuilds a Mesh with ToMesh. KilnHull and
 * KilnRockKit only hold data.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent;

internal static partial class FinalAscentGrow
{
    /// <summary>
    /// The kiln flank's relief: ridges travelling up the wall, the lobes, and
    /// the vein grooves along the ridges.
    /// </summary>
    internal sealed partial class KilnRelief
    {
        /// <summary>
        /// Indexed by the same r as the _centre and _envelope arrays read in RidgeAt; VeinHalf,
        /// VeinSide and ArcFrom take each ridge's Seed and Half from this list.
        /// </summary>
        internal readonly List<KilnRidge> Ridges = new();

        // The lobes: seeded raised bumps on a grid of LobeCells cells per turn
        // and LobeRow-high rows.
        private float Lobes(float theta, float y)
        {
            float a = theta * 10.185916f;   // LobeCells per full turn
            float b = y / LobeRow;
            // a counts cells around the wall and b counts rows up it; ia and ib are the cell the
            // point falls in.
            int ia = Mathf.FloorToInt(a), ib = Mathf.FloorToInt(b);
            float best = 0f;
            // The 3x3 search is needed because a lobe's centre sits 0.2 to 0.8 into its own cell
            // and its half width can carry it across into the neighbouring cell. The result is the
            // tallest lobe reaching the point, not a sum of lobes.
            for (int da = -1; da <= 1; da++)
                for (int db = -1; db <= 1; db++)
                {
                    int ca = ia + da, cb = ib + db;
                    // Wraps the column into 0..LobeCells-1 even when ca is negative, so lobes join
                    // up where theta wraps round; rows are not wrapped. With ca = -1, -1 %
                    // LobeCells is -1, adding LobeCells and taking the remainder again gives
                    // LobeCells-1.
                    int wa = ((ca % LobeCells) + LobeCells) % LobeCells;
                    uint h = FinalAscentSummitScree.Mix(Salt ^ 0x10BEu, (uint)wa, (uint)cb);
                    // Cells whose first roll is above 0.9 carry no lobe.
                    if (FinalAscentSummitScree.Roll(h, 0) > .9f)
                        continue;
                    // ca0 and cb0 are the point's offsets, in cells and in rows, from this cell's
                    // lobe centre, which is placed 0.2 plus 0.6 times a roll into the cell.
                    float ca0 = a - (ca + .2f + .6f * FinalAscentSummitScree.Roll(h, 1));
                    float half = 0.3f + 0.2f * FinalAscentSummitScree.Roll(h, 2);
                    float thick = 0.6f + RestOasisCapyLeast * FinalAscentSummitScree.Roll(h, 3);
                    float amp = 2.8f + 2f * FinalAscentSummitScree.Roll(h, 4);
                    float cb0 = b - (cb + .2f + .6f * FinalAscentSummitScree.Roll(h, 5));
                    // Shears the lobe across in proportion to its height within it, with a seeded
                    // sign and strength, so lobes lean instead of standing straight.
                    ca0 -= .12f * half * (cb0 / thick) * (FinalAscentSummitScree.Roll(h, 6) * 2f - 1f);
                    // d is an elliptical cross profile: 1 at the centre and 0 at ca0 = ±half, with
                    // no contribution beyond that. For example, half 0.4 and ca0 0.2 give d =
                    // 0.75, so the height factor is sqrt(0.75), about 0.87.
                    float d = 1f - ca0 * ca0 / (half * half);
                    if (d <= 0f)
                        continue;
                    // fr ramps the lobe in from its lower edge (cb0 = -thick/2) over 60 height
                    // units, after converting rows back to height with LobeRow. vt ramps it out
                    // toward the upper edge over 0.6 of its thickness.
                    float fr = FinalAscentSummitScree.Smooth((cb0 + .5f * thick) * LobeRow / 60f);
                    float vt = FinalAscentSummitScree.Smooth((.5f * thick - cb0) / (.6f * thick));
                    best = Mathf.Max(best, amp * Mathf.Sqrt(d) * fr * vt);
                }
            return best;
        }

        /// <summary>
        /// The stone's value at a wall vertex.  Unit where no ridge reaches.
        /// </summary>
        internal float Shade(float theta, float y)
        {
            // Outside the open span Y0..Y1 the wall keeps its full value of 1.
            if (y <= Y0 || y >= Y1)
                return 1f;
            // The relief fades in over the 60 units above Y0 and out over the 40 units below Y1.
            float falloff = FinalAscentSummitScree.Smooth((y - Y0) / 60f) * FinalAscentSummitScree.Smooth((Y1 - y) / 40f);
            // With zero falloff the blend at the end would also give 1, so this return only skips
            // the noise work, and it also stops a negative falloff from extrapolating.
            if (falloff <= 0f)
                return 1f;
            float lava = LavaShare(theta, y);
            Ribs(theta, y, lava, out float riverHit);
            Detail(theta, y, lava, out float patrolHit);
            // On the back side, BackHold scales the crack, patrol and river darkening below by
            // angle; elsewhere those terms apply in full.
            float muted = Back ? BackHold(theta) : 1f;
            // gT and gY are the point warped by two low-frequency rings, so the crack and grain
            // rings below follow wavy lines rather than straight ones.
            float gT = theta + .035f * Ring(theta, y / KilnRimInner, Salt ^ 0x15, 14);
            float gY = y + 7f * Ring(theta, y / 55f, Salt ^ 0x16, 18);
            // crack is 1 where the ring crosses zero. Cubing it below keeps only thin lines near
            // that crossing: a ring value of 0.1 gives crack 0.9 and a cube of 0.73, while 0.5
            // gives 0.125.
            float crack = 1f - Mathf.Abs(Ring(gT, gY / 64f, Salt ^ 0x29, 44));
            float stone = AlpineColourJitter * Ring(gT, gY / 26f, Salt ^ 0x33, ShelfTries) + .05f * Ring(gT, gY / 22f, Salt ^ 0x34, TongueNearFits);
            float station = .06f * Ring(theta, y / FloorHigh, Salt ^ 0x35, 90);
            // Starts from 0.9 and adds grain and banding. It subtracts cracks, which weaken as
            // lava rises, then lava-weighted patrol hits plus a flat 0.06 lava darkening, then
            // river hits.
            float inner = 0.9f + stone
                - 0.2f * (1f - lava) * crack * crack * crack * muted
                - lava * (0.16f * patrolHit * muted + 0.06f)
                - 0.18f * riverHit * muted
                + station;
            inner = Mathf.Clamp(inner, RestStatueSink, 1f);
            // Blends toward 1 by falloff, so the relief fades out at the span ends; falloff 0.5
            // with inner 0.7 gives 0.85.
            return 1f + (inner - 1f) * falloff;
        }

        /// <summary>
        /// A ridge's centre and envelope at a height, interpolated between its
        /// samples 2 m apart.
        /// </summary>
        internal void RidgeAt(int r, float y, out float centre, out float envelope)
        {
            // Samples lie every 2 height units from Y0, so at is a fractional sample index. For y
            // = Y0 + 5, at is 2.5, i is 2 and t is 0.5, halfway between samples 2 and 3. The clamp
            // to Length - 1.001 keeps i + 1 inside the array past the top, which requires at least
            // two samples per ridge.
            float at = Mathf.Clamp((y - Y0) / 2f, 0f, _centre[r].Length - 1.001f);
            int i = Mathf.FloorToInt(at);
            float t = at - i;
            centre = _centre[r][i] + (_centre[r][i + 1] - _centre[r][i]) * t;
            envelope = _envelope[r][i] + (_envelope[r][i + 1] - _envelope[r][i]) * t;
        }

        /// <summary>
        /// Half width of a ridge's vein at a height; negative where there is none.
        /// </summary>
        internal float VeinHalf(int r, float y)
        {
            // No vein within 30 units of either end of the span; -1 means none.
            if (y <= Y0 + 30f || y >= Y1 - 30f)
                return -1f;
            RidgeAt(r, y, out float centre, out float envelope);
            var ridge = Ridges[r];
            float lava = LavaShare(centre, y);
            float gate = FinalAscentSummitScree.Noise(y / KilnRimInner, 0.5f, ridge.Seed ^ 0xFE1Eu);
            float width = FinalAscentSummitScree.Noise(y / TongueFrontMost, TongueProbeStep, ridge.Seed ^ 0x51DEu);
            float muted = Back ? BackHold(centre) : 1f;
            // Width grows with the width noise and the lava share, then two smooth steps gate it
            // off: gate noise below about 0.3 and an envelope below 0.4. Because 0.6 is added
            // before the gates and subtracted after them, a fully gated or fully muted vein comes
            // out at -0.6, which is negative and so means no vein.
            return ((0.6f + 1.8f * width) * (BackRibFloor + 0.65f * lava) + 0.6f)
                * FinalAscentSummitScree.Smooth((gate - 0.3f) / 0.15f)
                * FinalAscentSummitScree.Smooth((envelope - 0.4f) / 0.3f) * muted - 0.6f;
        }

        /// <summary>
        /// Which side of a ridge a wall point lies on: 1, -1, or 0 on the ridge.
        /// </summary>
        internal int VeinSide(int r, float theta, float y)
        {
            RidgeAt(r, y, out float centre, out _);
            // Turns the wrapped angle gap into wall distance with the same factor of 170 used by
            // ArcFrom.
            float across = KilnWrap(theta - centre) * 170f;
            // The on-ridge band is 0.34 of Half plus 3 on each side; with Half 10 that band runs
            // from -6.4 to 6.4.
            float half = Ridges[r].Half * 0.34f;
            if (across - half > 3f)
                return 1;
            if (across + half < -3f)
                return -1;
            return 0;
        }

        /// <summary>
        /// Distance along the wall from a ridge's swaying centre line.
        /// </summary>
        internal float ArcFrom(int r, float theta, float y)
        {
            RidgeAt(r, y, out float centre, out _);
            var ridge = Ridges[r];
            // sway is ridge.Half times 0.33 times the height noise remapped by *2-1, so the
            // ridge's centre line wanders with height. Subtracting it gives the signed distance
            // from that wandering line.
            float sway = ridge.Half * 0.33f * (FinalAscentSummitScree.Noise(y / 45f, 7.5f, ridge.Seed ^ 0x3EA7u) * 2f - 1f);
            return KilnWrap(theta - centre) * 170f - sway;
        }
    }

    /// <summary>The kiln axis frame: to and from axis space, and the axis scale.</summary>
    internal struct KilnFrame
    {
        internal Matrix4x4 ToAxis, FromAxis;
        internal float Scale;
        internal KilnFrame(Matrix4x4 to, Matrix4x4 from)
        {
            ToAxis = to; FromAxis = from;
            // Scale is the length of the to-axis matrix's first column, which is the scale it
            // applies along x.
            Scale = new Vector3(to.m00, to.m10, to.m20).magnitude;
        }
        /// <summary>
        /// Height in axis space, taken from only the second row of ToAxis.
        /// </summary>
        internal float Y(Vector3 p) => ToAxis.m10 * p.x + ToAxis.m11 * p.y + ToAxis.m12 * p.z + ToAxis.m13;
    }

    /// <summary>
    /// A mesh's vertex attributes and sub-mesh triangles, read out into lists
    /// so they can be grown and written back as a new mesh.  The lists keep
    /// normals, tangents, all eight uv channels and colours.
    /// </summary>
    internal sealed class KilnPart
    {
        internal List<Vector3> P, N;
        internal List<Vector4> T;
        internal List<Vector4>[] Uv = new List<Vector4>[8];
        internal int[] UvSize = new int[8];
        internal List<Color> C;
        internal int[][] Subs;
        internal IndexFormat Format;
        internal bool Changed;

        internal static KilnPart Read(Mesh mesh)
        {
            var part = new KilnPart { P = new List<Vector3>(mesh.vertices), Subs = new int[mesh.subMeshCount][], Format = mesh.indexFormat };
            var normals = mesh.normals;
            // Normals and tangents are kept only when their count matches the vertex count.
            // Otherwise they stay null, and the growth methods and ToMesh skip them.
            part.N = normals != null && normals.Length == part.P.Count ? new List<Vector3>(normals) : null;
            var tangents = mesh.tangents;
            part.T = tangents != null && tangents.Length == part.P.Count ? new List<Vector4>(tangents) : null;
            // Each present uv channel is read as Vector4, and its true dimension is stored so
            // ToMesh can write it back at that size.
            for (int u = 0; u < 8; u++)
                if (mesh.HasVertexAttribute(VertexAttribute.TexCoord0 + u))
                {
                    part.Uv[u] = new List<Vector4>();
                    mesh.GetUVs(u, part.Uv[u]);
                    part.UvSize[u] = mesh.GetVertexAttributeDimension(VertexAttribute.TexCoord0 + u);
                }
            if (mesh.HasVertexAttribute(VertexAttribute.Color))
            {
                part.C = new List<Color>();
                mesh.GetColors(part.C);
            }
            for (int s = 0; s < part.Subs.Length; s++)
                part.Subs[s] = mesh.GetTriangles(s);
            return part;
        }

        internal Mesh ToMesh(string name)
        {
            var mesh = new Mesh { name = name };
            // Moves to 32-bit indices once growth takes the vertex count past 65535, the most a
            // 16-bit index can address, and keeps 32-bit if the source mesh used it.
            mesh.indexFormat = P.Count > 65535 || Format == IndexFormat.UInt32 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(P);
            if (N != null) mesh.SetNormals(N);
            if (T != null) mesh.SetTangents(T);
            for (int u = 0; u < 8; u++)
                if (Uv[u] != null)
                    FinalAscentGrow.SetUvs(mesh, u, Uv[u], UvSize[u]);
            if (C != null) mesh.SetColors(C);
            mesh.subMeshCount = Subs.Length;
            for (int s = 0; s < Subs.Length; s++)
                mesh.SetTriangles(Subs[s], s, false);
            mesh.RecalculateBounds();
            return mesh;
        }
        /// <summary>
        /// Appends a vertex at fraction t from a to b across every present attribute and returns
        /// its index. Normals and tangent directions are renormalised, and the tangent keeps a's w
        /// sign. Adding to each non-null list together keeps them all as long as P, which the Mesh
        /// setters in ToMesh require.
        /// </summary>
        internal int Lerp(int a, int b, float t)
        {
            P.Add(P[a] + (P[b] - P[a]) * t);
            if (N != null) N.Add((N[a] + (N[b] - N[a]) * t).normalized);
            if (T != null)
            {
                var ta = T[a]; var tb = T[b];
                var d = new Vector3(ta.x + (tb.x - ta.x) * t, ta.y + (tb.y - ta.y) * t, ta.z + (tb.z - ta.z) * t).normalized;
                T.Add(new Vector4(d.x, d.y, d.z, ta.w));
            }
            for (int u = 0; u < 8; u++) if (Uv[u] != null) Uv[u].Add(Uv[u][a] + (Uv[u][b] - Uv[u][a]) * t);
            if (C != null) C.Add(C[a] + (C[b] - C[a]) * t);
            return P.Count - 1;
        }
        /// <summary>
        /// Appends the centroid of a, b and c in the same way. The normal and tangent directions
        /// are the normalised sums, and w is taken from a.
        /// </summary>
        internal int Centre(int a, int b, int c)
        {
            P.Add((P[a] + P[b] + P[c]) / 3f);
            if (N != null) N.Add((N[a] + N[b] + N[c]).normalized);
            if (T != null)
            {
                var s = T[a] + T[b] + T[c];
                var d = new Vector3(s.x, s.y, s.z).normalized;
                T.Add(new Vector4(d.x, d.y, d.z, T[a].w));
            }
            for (int u = 0; u < 8; u++) if (Uv[u] != null) Uv[u].Add((Uv[u][a] + Uv[u][b] + Uv[u][c]) / 3f);
            if (C != null) C.Add((C[a] + C[b] + C[c]) / 3f);
            return P.Count - 1;
        }
        /// <summary>
        /// Appends the midpoint, which matches Lerp at t = 0.5, since normalising a sum gives the
        /// same direction as normalising the average.
        /// </summary>
        internal int Mid(int a, int b)
        {
            P.Add((P[a] + P[b]) * .5f);
            if (N != null) N.Add((N[a] + N[b]).normalized);
            if (T != null)
            {
                var ta = T[a]; var tb = T[b];
                var d = new Vector3(ta.x + tb.x, ta.y + tb.y, ta.z + tb.z).normalized;
                T.Add(new Vector4(d.x, d.y, d.z, ta.w));
            }
            for (int u = 0; u < 8; u++) if (Uv[u] != null) Uv[u].Add((Uv[u][a] + Uv[u][b]) * .5f);
            if (C != null) C.Add((C[a] + C[b]) * .5f);
            return P.Count - 1;
        }
    }

    internal sealed class KilnHull
    {
        internal List<KilnPart> Parts;
        internal List<HullTee> Open;
        internal List<uint> Prints = new();
        /// <summary>
        /// Start at opposite infinities so the first recorded value sets both.
        /// </summary>
        internal float MinD = float.PositiveInfinity, MaxD = float.NegativeInfinity;
        internal int Tees, Hosts;
        internal int TrianglesBefore, TrianglesAfter;
        internal int Rows, Welded;
        internal List<Vector3[]> Tessellated = new();
    }

    private sealed class KilnRockKit
    {
        internal GameObject Prefab;
        internal Bounds Box;
    }
}
