/*
 * Builds a rock "tongue" and decides where and how long it can be, using rays cast against the
 * RestSoup. TongueFit picks a grade and a length: TongueShape sets the back depth and per-section
 * widths, TongueSpotsFit checks that the site's footprints stand on the flat top, and TongueFree
 * and TongueTipFree probe for rock. RestTongueMesh turns a chosen tongue into one triangle list,
 * top triangles first, and TongueTwoFaced can later split that list into two submeshes. The
 * remaining helpers give site-relative boxes, a score and an enclosure measure, and
 * TongueWalkParts reads the boxes kept in TongueAreas.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        /// <summary>
        /// Fans one grid cell next to a pond cell from its sunken centre, so the cell can meet the
        /// finer edge of the cut. The outline runs a→b→c→d on a 0..6 lattice over the cell. Each
        /// side always adds its first corner, and a flagged side also adds its five inner points.
        /// With only low set, the outline has 6+1+1+1 = 9 points and the fan has 9 triangles.
        /// </summary>
        private static void TonguePondFan(List<Vector3> v, List<Vector2> u, List<int> t, Vector3 a, Vector3 b,
            Vector3 c, Vector3 d, Vector3 pond, bool low, bool ahead, bool high, bool back)
        {
            List<Vector3> outline = new List<Vector3>();
            for (int i = 0; i < 6; i++) { if (i == 0 | low) outline.Add(TonguePondPoint(a, b, c, d, i, 0, pond)); }
            for (int j = 0; j < 6; j++) { if (j == 0 | ahead) outline.Add(TonguePondPoint(a, b, c, d, 6, j, pond)); }
            for (int k = 6; k > 0; k--) { if (k == 6 | high) outline.Add(TonguePondPoint(a, b, c, d, k, 6, pond)); }
            for (int l = 6; l > 0; l--) { if (l == 6 | back) outline.Add(TonguePondPoint(a, b, c, d, 0, l, pond)); }
            // The fan's centre: the middle of the cell, sunk by the pond's dip.
            Vector3 corner = a + (c - a) * 0.5f;
            // The dip depends only on the horizontal distance from the pond, so the centre sinks
            // the same way the cut cell does.
            corner.y -= TonguePondDip(new Vector2(corner.x - pond.x, corner.z - pond.z).magnitude);
            // The centre's index is taken before it is added, and the outline follows straight
            // after it, so the fan can use plain offsets.
            int center = v.Count;
            v.Add(corner);
            // UVs are world x,z scaled by TrunkKeep, the same mapping as the grid, so the texture
            // carries across the seam.
            u.Add(new Vector2(corner.x, corner.z) * TrunkKeep);
            int first = v.Count;
            foreach (Vector3 point in outline) { v.Add(point); u.Add(new Vector2(point.x, point.z) * TrunkKeep); }
            // The modulo joins the last outline point back to the first and closes the fan.
            for (int m = 0; m < outline.Count; m++) RestTri(v, t, center, first + m, first + (m + 1) % outline.Count, Vector3.up);
        }
        // ---------------------------------------------------------------- the tongue underside
        private static Vector3 TongueUnderVertex(RestTongue g, int k, int a)
        {
            // Places point a of section k's underside ring as an ellipse-like curve below the top.
            // RestDir(a).x picks the side and the half width, and a positive dir.y goes downward,
            // by up to depth below Top - 1.2.
            float s = g.S(k);
            Vector2 dir = RestDir(a);
            float half = TongueHalf(g, k, dir.x >= 0 ? 1 : -1);
            // The depth is floored at 1.7, so even a thin section keeps a visible underside.
            float depth = Mathf.Max(1.7f, TongueDepth(g, s) - 1.2f);
            Vector3 p = TonguePoint(g, s, half * dir.x, g.Top - 1.2f - depth * dir.y);
            if (dir.y > 0f) // the lower half gets a noisy bulge along the outline's normal
            {
                // This is the gradient of an ellipse with half-axes half and depth, which gives
                // the outward normal. half is floored at 1 so a very narrow section does not blow
                // up the x term.
                Vector2 toward = new Vector2(dir.x / Mathf.Max(1f, half), -dir.y / depth);
                float len = Mathf.Sqrt(toward.x * toward.x + toward.y * toward.y);
                // A near-zero length gives no direction, so no bulge is added instead of a NaN.
                toward = len > 1e-6f ? toward / len : Vector2.zero;
                // The amplitude ramps up with dir.y and is full from dir.y 0.5 onward. At dir.y
                // 0.25 it is at most 0.4. The seed is mixed with a constant so this noise is not
                // the one other uses of the seed give.
                float bulge = 0.8f * Mathf.Min(1f, 2f * dir.y)
                    * FinalAscentExitLip.Signed(p.x * 0.16f + p.y * 0.05f, p.z * 0.16f - p.y * 0.09f, g.Seed ^ 167u);
                p += (g.Along * toward.x + Vector3.up * toward.y) * bulge;
            }
            return p;
        }
        // The middle of the body at this s; the underside's normals point off it.
        private static Vector3 TongueCore(RestTongue g, float s)
        {
            // Sits on the axis at 45% of the depth below the top. Underside normals are taken as
            // pointing away from it.
            return TonguePoint(g, s, 0f, g.Top - 0.45f * TongueDepth(g, s));
        }
        // The tongue as one mesh: the top sheet, the underside hung below it, and a back panel against the rock.
        // Sub[0] holds every triangle; the first topTriangles of them are the top. A tint colours every vertex.
        internal static GrowMesh RestTongueMesh(RestTongue g, Color? tint, out int topTriangles)
        {
            // The top grid vertex of section i and column j is at i*m+j, so each section's row
            // holds m vertices.
            int n = g.Sections;
            int m = TongueTopQ.Length;
            List<Vector3> v = new List<Vector3>();
            List<Vector2> u = new List<Vector2>();
            List<int> t = new List<int>();
            // One tip point is shared in position by the top fan and the underside fan, but it is
            // added twice so each copy gets its own UV mapping.
            Vector3 tip = TonguePoint(g, g.Reach, 0f, g.Top - 1.8f);
            // --- top sheet: a grid over the sections, closed at the tip by a fan; cells at a pond are cut
            // into it, and their neighbours are fanned to meet the cut.
            for (int i = 0; i <= n; i++)
                for (int j = 0; j < m; j++)
                {
                    Vector3 p = TongueTopVertex(g, i, j);
                    v.Add(p); u.Add(new Vector2(p.x, p.z) * TrunkKeep);
                }
            int tipA = v.Count;
            v.Add(tip); u.Add(new Vector2(tip.x, tip.z) * TrunkKeep);
            // The pond's Vector2 is read as (across, s) and placed at height 0 relative to the
            // tongue. Without a pond it is unused, because the marking loop does not run.
            Vector3 pond = g.Pond.HasValue ? TonguePoint(g, g.Pond.Value.y, g.Pond.Value.x, 0f) : Vector3.zero;
            // Columns 0 and m-2 are never marked, so a pond cut never reaches the sheet's side
            // edges, and every marked cell has a neighbour on both sides within the grid.
            bool[,] pondCell = new bool[n, m - 1];
            for (int i = 0; i < n && g.Pond.HasValue; i++)
                for (int j = 1; j + 2 < m; j++)
                {
                    int a = i * m + j, b = (i + 1) * m + j;
                    pondCell[i, j] = TonguePondCellNear(v[a], v[b], v[b + 1], v[a + 1], pond);
                }
            for (int i = 0; i < n; i++)
                for (int j = 0; j + 1 < m; j++)
                {
                    int a = i * m + j, lowStep = (i + 1) * m + j;
                    // A pond cell is built by TonguePondCell, which adds its own vertices. It
                    // skips the two plain triangles.
                    if (pondCell[i, j]) { TonguePondCell(v, u, t, v[a], v[lowStep], v[lowStep + 1], v[a + 1], pond); continue; }
                    // The four flags are passed in the fan's side order: edge a–b borders column
                    // j-1, b–c borders section i+1, c–d borders column j+1, and d–a borders
                    // section i-1.
                    bool before = j > 0 && pondCell[i, j - 1];
                    bool after = j + 2 < m && pondCell[i, j + 1];
                    bool nearSide = i > 0 && pondCell[i - 1, j];
                    bool farSide = i + 1 < n && pondCell[i + 1, j];
                    if (before | after | nearSide | farSide) TonguePondFan(v, u, t, v[a], v[lowStep], v[lowStep + 1], v[a + 1], pond, before, farSide, after, nearSide);
                    else
                    {
                        // A plain cell is split along its a to lowStep+1 diagonal.
                        RestTri(v, t, a, lowStep, lowStep + 1, Vector3.up);
                        RestTri(v, t, a, lowStep + 1, a + 1, Vector3.up);
                    }
                }
            for (int j = 0; j + 1 < m; j++)
            {
                int a = n * m + j;
                // Joins the last section's row to the single tip point. The hint direction leans
                // outward to match the tip's slope.
                RestTri(v, t, a, a + 1, tipA, Vector3.up + g.Out); // facing up and out
            }
            // Only top-sheet triangles exist at this point, and TongueTwoFaced splits the list at
            // this count.
            topTriangles = t.Count / 3;
            // ---------------------------------------------------------------- underside + back panel
            int uc0 = v.Count; // per cross-section: TongueUnder points, one edge to the other, then the tip
            for (int k = 0; k <= n; k++)
                for (int a = 0; a < TongueUnder; a++)
                {
                    Vector3 p = TongueUnderVertex(g, k, a);
                    // The underside uses (x+z, y) as a side projection, because the top's x,z
                    // mapping would smear on near-vertical faces.
                    v.Add(p); u.Add(new Vector2(p.x + p.z, p.y) * TrunkKeep);
                }
            int tipB = v.Count;
            v.Add(tip); u.Add(new Vector2(tip.x + tip.z, tip.y) * TrunkKeep);
            for (int k = 0; k < n; k++)
            {
                // The core is taken at the middle of the strip between two sections, so the hint
                // points out from the body for the whole quad.
                Vector3 core = TongueCore(g, 0.5f * (g.S(k) + g.S(k + 1))); // the normals point away from this
                for (int a = 0; a + 1 < TongueUnder; a++)
                {
                    // l and r are the same ring point on neighbouring sections. l+1 and r+1 are
                    // the next ring point.
                    int l = uc0 + k * TongueUnder + a, r = uc0 + (k + 1) * TongueUnder + a;
                    Vector3 center = (v[l] + v[r + 1]) * 0.5f;
                    RestTri(v, t, l, r, r + 1, center - core);
                    RestTri(v, t, l, r + 1, l + 1, center - core);
                }
            }
            Vector3 coreTip = TongueCore(g, g.S(n));
            for (int a = 0; a + 1 < TongueUnder; a++)
            {
                int l = uc0 + n * TongueUnder + a;
                // The last ring is closed onto its own tip copy. Out is added to the hint so these
                // faces lean toward the tip.
                RestTri(v, t, l, l + 1, tipB, (v[l] + v[l + 1]) * 0.5f - coreTip + g.Out);
            }
            // the back panel: the first cross-section's top and underside points, fanned round their centre
            int fc = v.Count;
            Vector3 fsum = Vector3.zero;
            // The back panel copies its vertices instead of reusing them, so they can carry their
            // own UVs and facing.
            for (int a = 0; a < m; a++) { v.Add(v[a]); fsum += v[a]; } // first row of the top grid
            // The underside ring's first and last points are left out of the panel outline.
            for (int a = 1; a + 1 < TongueUnder; a++) { v.Add(v[uc0 + a]); fsum += v[uc0 + a]; } // first section's underside
            int fm = v.Count - fc;
            // fm is at least m, so the average is always over a non-empty set.
            fsum /= fm;
            int fcen = v.Count;
            v.Add(fsum);
            // The loop runs to fcen inclusive, so u gains one UV for each copied point and one for
            // the centre, and stays the same length as v.
            for (int f = fc; f <= fcen; f++) { Vector3 w = v[f]; u.Add(new Vector2(w.x + w.z, w.y) * TrunkKeep); }
            // The modulo closes the ring. The hint is -Out, so the panel faces the rock.
            for (int f = 0; f < fm; f++) RestTri(v, t, fc + f, fc + (f + 1) % fm, fcen, -g.Out); // facing back toward the rock
            GrowMesh mesh = new GrowMesh { V = v.ToArray(), U = u.ToArray() };
            // Without a tint, C is not set on the mesh.
            if (tint.HasValue)
            {
                mesh.C = new Color[mesh.V.Length];
                for (int i = 0; i < mesh.C.Length; i++) mesh.C[i] = tint.Value;
            }
            // A single submesh holds top, underside, tip and back panel, in that order.
            mesh.Sub.Add(t.ToArray());
            return mesh;
        }
        // --------------------------------------------------------------- choosing
        private static bool TongueInRock(RestSoup soup, Vector3 p, Vector3 outward)
        {
            float dist; bool inside;
            // True only when the sideways cast hits and also reports that it started inside rock.
            return soup.CastSide(p, outward, RestBeamHeight, out dist, out inside) & inside;
        }
        // How far out from the face the ground below still comes within reach.
        internal static float TongueFront(RestSoup soup, Vector3 face, Vector3 o, float below = 40f)
        {
            Vector3 side = Vector3.Cross(Vector3.up, o).normalized;
            float front = 0f;
            for (float d = 2f; d <= 110f; d += 2f)
                foreach (float x in new float[] { -6f, 0f, 6f })
                {
                    float hit; Vector3 normal;
                    // Each ray starts 0.5 above the face's height and reaches below metres under
                    // it.
                    if (soup.Cast(face + o * d + side * x + Vector3.up * 0.5f, Vector3.down, below + 0.5f, out hit, out normal, false))
                    {
                        front = d;
                        break;
                    }
                }
            return front;
        }
        // Tries the grades from the tightest allowed to worst and the lengths from least up; the first tongue
        // whose area is free wins, and a longer one is taken if its tip stands clear of the rock.
        internal static bool TongueFit(RestSoup soup, Vector3 face, Vector3 outward, float roof, RestSite site, uint seed,
            out RestTongue tongue, out string why, float knownFront = float.NaN, int worst = 2, float least = 50f, float wall = 8f)
        {
            // Outward is flattened to horizontal, so a sloped face still gives a level tongue.
            Vector3 o = new Vector3(outward.x, 0f, outward.z).normalized;
            tongue = new RestTongue { Root = face, Out = o, Seed = seed };
            if (face.y > roof - 10f)
            {
                why = "top too near the biome top";
                return false;
            }
            float front = float.IsNaN(knownFront) ? TongueFront(soup, face, o) : knownFront;
            tongue.Front = front;
            // far means a tongue 30 m past the ground would exceed the 110 m limit, that is, front
            // is over 80.
            bool far = front + 30f > 110f;
            int first = 0;
            while (far && first < TongueGrades.Length && TongueGrades[first].Length) first++;
            worst = Mathf.Min(worst, TongueGrades.Length - 1);
            if (first > worst)
            {
                why = string.Format("ground below reaches {0:F0} out", front);
                return false;
            }
            // The shortest length is at least 50. When not far it also clears the ground by 30:
            // front 40 gives at least 70 before Round16.
            least = Round16(far ? Mathf.Max(50f, least) : Mathf.Max(Mathf.Max(50f, least), front + 30f));
            RestTongue[] shaped = new RestTongue[TonguePush.Length];
            bool[] tried = new bool[TonguePush.Length];
            string shapeWhy = null;
            string freeWhy = null;
            // Grades run outer and lengths inner, so every length is tried at a strict grade
            // before any length at a looser one.
            for (int grade = first; grade <= worst; grade++)
                for (int k = 0; k < TonguePush.Length && least + TonguePush[k] <= 110f; k++)
                {
                    // Shapes depend only on length, so each one is built once and cached across
                    // grades. A failed shape is cached as null.
                    if (!tried[k])
                    {
                        tried[k] = true;
                        string shapeFail;
                        if (!TongueShape(soup, face, o, site, seed, front, least + TonguePush[k], out shaped[k], out shapeFail))
                        {
                            shaped[k] = null;
                            shapeWhy = shapeWhy ?? shapeFail;
                        }
                        else shaped[k].Wall = Mathf.Max(8f, wall);
                    }
                    RestTongue candidate = shaped[k];
                    if (candidate == null) continue;
                    string freeFail;
                    if (TongueFree(soup, candidate, TongueGrades[grade], out freeFail))
                    {
                        candidate.Grade = grade;
                        // Touch keeps the first free-test failure met before this win, or null if
                        // none was met.
                        candidate.Touch = freeWhy;
                        tongue = candidate;
                        // The loop condition re-tests the current tongue, so it stops as soon as a
                        // longer tongue with a clear tip and a free area is taken. Otherwise the
                        // first free one stays.
                        for (int longer = k + 1; !TongueTipFree(soup, tongue) && longer < TonguePush.Length && least + TonguePush[longer] <= 110f; longer++)
                        {
                            RestTongue next; string nextWhy;
                            if (!TongueShape(soup, face, o, site, seed, front, least + TonguePush[longer], out next, out nextWhy)) continue;
                            next.Wall = candidate.Wall;
                            if (TongueTipFree(soup, next) && TongueFree(soup, next, TongueGrades[grade], out nextWhy))
                            {
                                next.Grade = grade;
                                next.Touch = freeWhy;
                                tongue = next;
                            }
                        }
                        why = null;
                        return true;
                    }
                    freeWhy = freeWhy ?? freeFail;
                }
            // A free-test reason is preferred over a shape reason, since it came from a tongue
            // that could be shaped.
            why = freeWhy ?? shapeWhy ?? "no length fits";
            return false;
        }
        // Sets the back depth from the wall behind the root and the two side widths along the length, narrowed
        // where rock stands beside it; a gapped version steps off the nearer wall if the spots still fit.
        private static bool TongueShape(RestSoup soup, Vector3 face, Vector3 o, RestSite site, uint seed, float front, float reach,
            out RestTongue tongue, out string why)
        {
            tongue = new RestTongue { Root = face, Out = o, Seed = seed, Front = front, Reach = reach };
            Vector3 along = tongue.Along;
            // The back depth is 6 plus how far the wall sits behind the face, and never less than
            // 6.
            float back = 6f;
            float rootDepth = TongueDepth(tongue, 0f);
            // Probes the wall at depths from 1.5 down in 6 m steps, each kept at least 1 above the
            // root's underside, and at five points across the root's planned width.
            for (float down = 1.5f; down < rootDepth + 3f; down += 6f)
                foreach (float x in new float[] { -1f, -0.5f, 0f, 0.5f, 1f })
                {
                    float across = x * TonguePlanned(tongue, 0f, x < 0f ? -1 : 1);
                    // The probe starts 2 m out from the face, and is skipped if that point is
                    // inside rock.
                    Vector3 p = face + o * 2f + along * across + Vector3.down * Mathf.Min(down, rootDepth - 1f);
                    if (TongueInRock(soup, p, o)) continue;
                    float dist; bool inside;
                    if (!soup.CastSide(p, -o, 26f, out dist, out inside))
                    {
                        // A missing wall behind an inner probe fails the shape. A miss at either
                        // outer edge is tolerated.
                        if (Mathf.Abs(x) < 1f)
                        {
                            why = "gap in the wall behind the root";
                            return false;
                        }
                    }
                    else if (!inside) back = Mathf.Max(back, dist - 2f + 6f);
                }
            // back above 24 means the wall sits more than 18 behind the face, the figure the
            // message prints.
            if (back > 24f)
            {
                why = string.Format("wall recessed too deep behind the root ({0:F1})", back - 6f);
                return false;
            }
            tongue.Back = Round16(back);
            int n = tongue.Sections;
            float[] left = new float[n + 1];
            float[] right = new float[n + 1];
            float[] gapLeft = new float[n + 1];
            float[] gapRight = new float[n + 1];
            bool gapped = false;
            for (int k = 0; k <= n; k++)
            {
                float s = tongue.S(k);
                float nearLeft = float.MaxValue;
                float nearRight = float.MaxValue;
                for (int side = -1; side <= 1; side += 2)
                {
                    float planned = TonguePlanned(tongue, s, side);
                    float width = planned;
                    float near = float.MaxValue;
                    // Sections within 1 m of the face are not narrowed.
                    if (s > 1f)
                    {
                        float dist; bool inside;
                        if (soup.CastSide(face + o * s + Vector3.down * 1.5f, along * side, planned + 2f, out dist, out inside) && !inside)
                        {
                            // Rock from outside within planned+2 caps the width at 3 beyond the
                            // hit, and near records the hit distance for the gapped version.
                            width = Mathf.Min(width, dist + 3f);
                            near = Mathf.Min(near, dist);
                        }
                    }
                    (side < 0 ? left : right)[k] = Round16(width);
                    if (side < 0) nearLeft = near;
                    else nearRight = near;
                }
                gapLeft[k] = left[k];
                gapRight[k] = right[k];
                // With rock on both sides, the gapped widths pull the nearer side back to 5 short
                // of its rock, at least 1, leaving a gap to that wall.
                if (nearLeft < float.MaxValue && nearRight < float.MaxValue && s > 1f)
                {
                    gapped = true;
                    if (nearLeft <= nearRight) gapLeft[k] = Round16(Mathf.Max(1f, nearLeft - 5f));
                    else gapRight[k] = Round16(Mathf.Max(1f, nearRight - 5f));
                }
            }
            // Each array is smoothed against its own side's planned width.
            TongueSmooth(tongue, left, -1);
            TongueSmooth(tongue, gapLeft, -1);
            TongueSmooth(tongue, right, 1);
            TongueSmooth(tongue, gapRight, 1);
            tongue.Left = gapped ? gapLeft : left;
            tongue.Right = gapped ? gapRight : right;
            tongue.Gapped = gapped;
            string gapWhy;
            // If the gapped layout does not hold the site, the plain widths are used and the
            // tongue is marked Closed. The spot check below then decides on those.
            if (gapped && !TongueSpotsFit(tongue, site, out gapWhy))
            {
                tongue.Left = left;
                tongue.Right = right;
                tongue.Gapped = false;
                tongue.Closed = true;
            }
            if (!TongueSpotsFit(tongue, site, out why)) return false;
            why = null;
            return true;
        }
        // Spreads each narrowing along the length so the width changes at most 0.4 m per metre.
        internal static void TongueSmooth(RestTongue g, float[] w, int side)
        {
            float[] cut = new float[w.Length];
            for (int k = 0; k < w.Length; k++) cut[k] = Mathf.Max(0f, TonguePlanned(g, g.S(k), side) - w[k]);
            for (int k = 1; k < w.Length; k++) cut[k] = Mathf.Max(cut[k], cut[k - 1] - 0.4f * (g.S(k) - g.S(k - 1)));
            for (int k = w.Length - 2; k >= 0; k--) cut[k] = Mathf.Max(cut[k], cut[k + 1] - 0.4f * (g.S(k + 1) - g.S(k)));
            for (int k = 0; k < w.Length; k++) w[k] = Mathf.Min(w[k], Round16(Mathf.Max(1f, TonguePlanned(g, g.S(k), side) - cut[k])));
        }
        internal static bool TongueTipFree(RestSoup soup, RestTongue g)
        {
            // Casts from 2 m inside the tip and 2 m above the top, sideways both ways and
            // diagonally back toward the rock. The factor normalises each diagonal. Any hit within
            // 30 m means the tip is not free.
            Vector3 from = TonguePoint(g, g.Reach - 2f, 0f, g.Top + 2f);
            foreach (Vector3 dir in new Vector3[] { g.Along, -g.Along, (g.Along - g.Out) * 0.7071068f, (-g.Along - g.Out) * 0.7071068f })
            {
                float dist; bool inside;
                if (soup.CastSide(from, dir, 30f, out dist, out inside)) return false;
            }
            return true;
        }
        // How enclosed the rest area is, 0 open to 1 walled in, from rays sideways and up.
        internal static float TongueClosed(RestSoup soup, RestTongue g)
        {
            Vector3 centre = TonguePoint(g, TongueSiteS(g), 0f, g.Top + 3f);
            Vector3 tip = TonguePoint(g, g.Reach - 2f, 0f, g.Top + 3f);
            Vector3 d = g.Along;
            Vector3 e = g.Out;
            float sum = 0f;
            int rays = 0;
            void Ray(Vector3 from, Vector3 dir, float most)
            {
                rays++;
                float dist; bool inside;
                if (soup.CastSide(from, dir, most, out dist, out inside)) sum += 1f - dist / most;
            }
            foreach (Vector3 dir in new Vector3[] { d, -d, (d + e) * 0.7071068f, (-d + e) * 0.7071068f, (d - e) * 0.7071068f, (-d - e) * 0.7071068f })
                Ray(centre, dir, 60f);
            Ray(centre, Vector3.up, TongueOpenUp);
            Ray(tip, Vector3.up, TongueOpenUp);
            return sum / rays;
        }
        internal static bool TongueFree(RestSoup soup, RestTongue g, TongueGrade grade, out string why)
        {
            float radius = grade.Radius;
            float siteS = TongueSiteS(g);
            Vector3 centre = TonguePoint(g, siteS, 0f, g.Top);
            float dist; bool inside;
            if (soup.CastSide(centre + Vector3.up, Vector3.up, RestBeamHeight, out dist, out inside) & inside)
            {
                why = "rest area inside rock";
                return false;
            }
            float acrossMost = Mathf.Max(radius, TongueWidest(g) + grade.Side);
            // The probe grid runs from Wall out to whichever is farther, the site circle's far
            // edge or 4 past the tip, in TongueProbeStep steps.
            int outSteps = Mathf.FloorToInt((Mathf.Max(siteS + radius, g.Reach + 4f) - g.Wall) / TongueProbeStep);
            int acrossSteps = Mathf.FloorToInt(acrossMost / TongueProbeStep);
            for (int j = 0; j <= outSteps; j++)
            {
                float s = g.Wall + j * TongueProbeStep;
                for (int l = -acrossSteps; l <= acrossSteps; l++)
                {
                    float x = l * TongueProbeStep;
                    // A probe is taken over the top's width plus grade.Side, up to 4 past the tip,
                    // or inside the site circle of radius around the site centre.
                    bool onTop = s <= g.Reach + 4f && Mathf.Abs(x) <= TongueHalfAt(g, Mathf.Min(s, g.Reach), x < 0f ? -1 : 1) + grade.Side;
                    bool probe = onTop || (s - siteS) * (s - siteS) + x * x <= radius * radius;
                    // Each downward ray starts 40 above the top and reaches to 3 below it, so any
                    // rock over the top, or a bump up to 3 below, counts. The message gives the
                    // hit height as 40 - dist.
                    if (probe && soup.CastSide(TonguePoint(g, s, x, g.Top + 40f), Vector3.down, 43f, out dist, out inside))
                    {
                        why = string.Format("{0} not free at {1:+0;-0} across, {2:F0} out, {3:+0;-0} over the top", "rest area", x, s, 40f - dist);
                        return false;
                    }
                }
            }
            foreach (float over in new float[] { 1f, 5f, 9f })
                for (int j = 0; j <= outSteps; j++)
                {
                    float s = g.Wall + j * TongueProbeStep;
                    // Side rays are cast at 1, 5 and 9 above the top, out to each side's half
                    // width plus grade.Side, and only short of the tip.
                    for (int side = -1; side <= 1 && s < g.Reach; side += 2)
                        if (soup.CastSide(TonguePoint(g, s, 0f, g.Top + over), g.Along * side, TongueHalfAt(g, s, side) + grade.Side, out dist, out inside))
                        {
                            why = string.Format("wall beside the tongue top {0:F0} {1} of its axis, {2:F0} out", dist, side < 0 ? "left" : "right", s);
                            return false;
                        }
                }
            foreach (float over in new float[] { 1f, 5f, 9f })
                for (int k = 0; k < RestLinkSamples; k++)
                {
                    Vector2 dir = RestDir(k);
                    if (soup.CastSide(centre + Vector3.up * over, g.Along * dir.x + g.Out * dir.y, radius, out dist, out inside)
                        && siteS + dist * dir.y >= g.Wall)
                    {
                        why = string.Format("wall in the rest area {0:F0} from its centre, direction {1}", dist, k);
                        return false;
                    }
                }
            Vector3 tip = TonguePoint(g, g.Reach - 1f, 0f, g.Top + 1.5f);
            // Only the first grade.Views view directions are tested, each as a 40 m ray from just
            // inside the tip.
            for (int k = 0; k < grade.Views && k < TongueViewDirs.Length; k++)
                if (soup.CastSide(tip, g.Out * TongueViewDirs[k].x + g.Along * TongueViewDirs[k].y, 40f, out dist, out inside))
                {
                    why = string.Format("view past the tip blocked {0:F0} out", dist);
                    return false;
                }
            why = null;
            return true;
        }
        internal static float TongueSiteS(RestTongue g)
        {
            // The site centre sits 22 before the tip, and site offsets count along the axis from
            // there.
            return g.Reach - 22f;
        }
        // Every footprint of the site, and the onsen's corners, must stand on the flat part of the top.
        internal static bool TongueSpotsFit(RestTongue g, RestSite site, out string why)
        {
            // Each spot is a centre in site coordinates, x across and y along, paired with a half
            // size.
            List<KeyValuePair<Vector2, float>> spots = new List<KeyValuePair<Vector2, float>>();
            foreach (RestFoot foot in RestFootprints(site)) spots.Add(new KeyValuePair<Vector2, float>(foot.At, foot.Half));
            if (site.Onsen.HasValue)
                foreach (Vector2 corner in new Vector2[] { new Vector2(1f, 1f), new Vector2(-1f, 1f), new Vector2(1f, -1f), new Vector2(-1f, -1f) })
                    spots.Add(new KeyValuePair<Vector2, float>(site.Onsen.Value + corner * 4.5f, 0.3f));
            float siteS = TongueSiteS(g);
            foreach (KeyValuePair<Vector2, float> spot in spots)
            {
                float s = siteS + spot.Key.y;
                float x = spot.Key.x;
                // A spot must end at least 2 from the root and 3.6 short of the tip.
                if (s - spot.Value < 2f || s + spot.Value > g.Reach - 3.6000001f)
                {
                    why = string.Format("spot ({0:F1}, {1:F1}) off the tongue's length", x, s);
                    return false;
                }
                foreach (float ds in new float[] { -spot.Value, 0f, spot.Value })
                {
                    // The spot's own side's half width is checked at its near end, middle and far
                    // end. A centred spot uses the narrower side. With the spring layout, the
                    // onsen corner (4.5, -5.5) on a 50 m tongue is at s 22.5 and needs 4.8 ≤
                    // TongueFlat × half.
                    float half = x < 0f ? TongueHalfAt(g, s + ds, -1)
                        : x > 0f ? TongueHalfAt(g, s + ds, 1)
                        : Mathf.Min(TongueHalfAt(g, s + ds, -1), TongueHalfAt(g, s + ds, 1));
                    if (Mathf.Abs(x) + spot.Value > TongueFlat * half)
                    {
                        why = string.Format("spot ({0:F1}, {1:F1}) off the flat top (half width {2:F1})", x, s, half);
                        return false;
                    }
                }
            }
            why = null;
            return true;
        }
        internal static RestSite TongueLayout(bool spring)
        {
            // Site offsets are across and along the axis, positive toward the tip. The onsen is
            // set only when spring is true.
            return new RestSite
            {
                Statue = new Vector2(0f, 3f),
                Camp = new Vector2(0f, 13.5f),
                Onsen = spring ? new Vector2(0f, -10f) : default(Vector2?),
                FlagA = new Vector2(-5f, GloomRestRadius),
                FlagB = new Vector2(5f, GloomRestRadius),
                Radius = 26f,
                Below = 3f,
                Above = 9f
            }.Ringed().Roofed(7f);
        }
        internal static float TongueWalk(RestTongue g)
        {
            // The walkable start is the larger of Wall and Props, capped at 44 before the tip and
            // floored at 0. With Reach 50, Wall 8 and Props 4, that is min(8, 6) = 6.
            return Mathf.Max(0f, Mathf.Min(Mathf.Max(g.Wall, g.Props), TongueSiteS(g) - 22f));
        }
        internal static Bounds TongueKeepBox(RestTongue g, RestSite site)
        {
            // The box is site-relative: z runs from the walk start to 1 past the tip, x spans the
            // widest half plus 1, and y runs from 1.5 below to 3 above site.Above.
            float half = TongueWidest(g) + 1f;
            float siteS = TongueSiteS(g);
            Bounds box = new Bounds();
            box.SetMinMax(new Vector3(-half, -1.5f, TongueWalk(g) - siteS), new Vector3(half, site.Above + 3f, g.Reach - siteS + 1f));
            return box;
        }
        internal static Bounds TongueClearBox(RestTongue g, RestSite site)
        {
            // The clear box is the same box as the keep box.
            return TongueKeepBox(g, site);
        }
        // Six boxes along the walkable length, each as wide as the sections near it, relative to the site.
        internal static List<Bounds> TongueAreaParts(RestTongue g, RestSite site)
        {
            List<Bounds> parts = new List<Bounds>();
            float siteS = TongueSiteS(g);
            float start = TongueWalk(g);
            float end = g.Reach + 1f;
            // Splits walk start to 1 past the tip into six equal slices. Each slice is as wide as
            // the widest section within 2.5 of it, plus 1, and at least 40 high. A slice with no
            // section in that range is left out, so fewer than six can come back.
            for (int e = 0; e < 6; e++)
            {
                float lo = start + (end - start) * e / 6f;
                float hi = start + (end - start) * (e + 1) / 6f;
                float half = 0f;
                for (int k = 0; k <= g.Sections; k++)
                    if (g.S(k) >= lo - 2.5f && g.S(k) <= hi + 2.5f)
                        half = Mathf.Max(half, Mathf.Max(TongueHalf(g, k, -1), TongueHalf(g, k, 1)));
                if (half > 0f && hi > lo)
                {
                    Bounds part = new Bounds();
                    part.SetMinMax(new Vector3(-half - 1f, -1.5f, lo - siteS), new Vector3(half + 1f, Mathf.Max(site.Above + 3f, 40f), hi - siteS));
                    parts.Add(part);
                }
            }
            return parts;
        }
        internal static Bounds[] TongueWalkParts(ChainInstance place)
        {
            Bounds[] parts;
            // Returns null when there is no place or no stored parts for its index.
            if (place == null || !TongueAreas.TryGetValue(place.Index, out parts)) return null;
            return parts;
        }
        // True when the bounds of any mesh under the prop touch one of the parts; a missing filter or mesh is skipped.
        internal static bool RestMeetsParts(Transform prop, Matrix4x4 toHolder, Bounds[] parts)
        {
            // Inactive children are searched too. Each mesh's local bounds are mapped into holder
            // space by toHolder times its local-to-world matrix.
            foreach (MeshFilter f in prop.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f == null || f.sharedMesh == null) continue;
                Matrix4x4 m = toHolder * f.transform.localToWorldMatrix;
                foreach (Bounds part in parts)
                    if (RestBoxHits(m, f.sharedMesh.bounds, part)) return true;
            }
            return false;
        }
        // The one box around all the parts.
        internal static Bounds TongueEnvelope(List<Bounds> parts)
        {
            // Starts from the first part, so the list must hold at least one.
            Bounds env = parts[0];
            for (int i = 1; i < parts.Count; i++) env.Encapsulate(parts[i]);
            return env;
        }
        private static float TongueWidest(RestTongue g)
        {
            // The largest half width on either side over all sections.
            float w = 0f; for (int k = 0; k <= g.Sections; k++) w = Mathf.Max(w, Mathf.Max(TongueHalf(g, k, -1), TongueHalf(g, k, 1))); return w;
        }
        // Lower is better: a short reach and small offsets, open over closed; each looser grade costs TongueLoose.
        internal static float TongueScore(RestTongue g, float dx, float dy)
        {
            // Reach 62, dx 4, dy -2, closed, grade 1 gives 12 + 2 + 0.5 + 6 + TongueLoose.
            return g.Reach - 50f + 0.5f * Mathf.Abs(dx) + 0.25f * Mathf.Abs(dy)
                + (g.Closed ? 6f : 0f) + g.Grade * TongueLoose;
        }
        // Splits the single triangle list into the top (Sub[0]) and the rest (Sub[1]), sharing V and U.
        // With colours, the top's vertices are made white.
        internal static GrowMesh TongueTwoFaced(GrowMesh m, int topTriangles)
        {
            // The split relies on RestTongueMesh putting the top's triangles first and returning
            // their count.
            int[] ring = m.Sub[0];
            int[] front = new int[topTriangles * 3], back = new int[ring.Length - front.Length];
            Array.Copy(ring, front, front.Length); Array.Copy(ring, front.Length, back, 0, back.Length);
            // V and U are shared with the input mesh, while colours are cloned, so whitening the
            // top leaves m's colours as they were.
            GrowMesh two = new GrowMesh { V = m.V, U = m.U, C = m.C != null ? (Color[])m.C.Clone() : null };
            if (two.C != null) foreach (int i in front) two.C[i] = Color.white;
            two.Sub.Add(front); two.Sub.Add(back);
            return two;
        }
        private static float[] FarSteps(float step, float most)
        {
            // Returns 0, then ±step, ±2·step and so on up to most. The 1e-3 allows for float
            // drift, so step 2 and most 6 give {0, 2, -2, 4, -4, 6, -6}.
            List<float> steps = new List<float> { 0f };
            for (float a = step; a <= most + 1e-3f; a += step) { steps.Add(a); steps.Add(-a); }
            return steps.ToArray();
        }
    }
}
