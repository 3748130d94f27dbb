/*
 * Runs a fixed set of geometry checks on the ledge that grows out of a wall and returns the
 * collected lines. It builds small rock soups from quads and boxes and fits ledges to them with
 * TongueFit at chosen grades, lengths and wall zones. It then meshes the results and measures
 * them: reach, closure, slopes, pond depth, outline, repeatability, refusals, area parts, box
 * overlap, winding and spawn margins. Every result goes to RestCheck together with the shared
 * TongueRun, passed by ref. Some helpers also take that run by ref, so its wall quad, last grade
 * and shell fields are filled in before those helpers are called. If the first fit on the plane
 * wall fails, the method returns after that one check.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        /// <summary>
        /// Returns run.lines. The checks run in a fixed order and share one TongueRun value,
        /// because later checks reuse its layout, wall quad, last grade and shell parts.
        /// </summary>
        internal static List<string> RestTongueSelfTest()
        {
            // run starts as default. Its fields are filled in before the first check and before
            // any helper that takes it by ref.
            TongueRun run = default;
            // Builds a bar transform for the box test near the end. The four rotation entries turn
            // local x to (0.707, 0, -0.707), a 45-degree turn about y, and ang sets only the x
            // translation.
            Matrix4x4 Bar(float ang)
            {
                Matrix4x4 any = Matrix4x4.identity;
                any.m00 = 0.70710677f;
                any.m02 = 0.70710677f;
                any.m20 = -0.70710677f;
                any.m22 = 0.70710677f;
                any.m03 = ang;
                return any;
            }
            run.lines = new List<string>();
            run.inv = System.Globalization.CultureInfo.InvariantCulture;
            run.layout = TongueLayout(true);
            // The reference wall is a 400 by 400 quad at z = 0 spanning y 800 to 1200 with normal
            // Vector3.back. A ledge therefore grows toward -z, and -v.z below means distance out
            // from the face.
            RestSoup wall = TongueSoup(new[] { TongueQuad(new Vector3(-200f, 800f, 0f), new Vector3(200f, 800f, 0f),
                new Vector3(200f, 1200f, 0f), new Vector3(-200f, 1200f, 0f), Vector3.back) });
            Vector3 origin = new Vector3(0f, TongueLoose, 0f);
            // Every fit below keeps the same seed and layout and varies the other arguments. The
            // later checks show how: the int is the highest grade tried (2 here, run.last
            // elsewhere), 50f is the asked reach, 8f is the wall zone, and NaN is swapped for a
            // measured front depth in the landing and ice cases.
            bool fits = TongueFit(wall, origin, Vector3.back, 1400f, run.layout, 24301, out RestTongue r, out string fit,
                float.NaN, 2, 50f, 8f, 3f);
            RestCheck("tongue on a plane wall fits", fits, fit, ref run);
            // The remaining checks read r, so a failed base fit ends the run with just this one
            // line.
            if (!fits)
            {
                return run.lines;
            }
            GrowMesh roof = RestTongueMesh(r, default, out int tris);
            // tipOut collects the farthest point out, topUp the highest point, and root the most
            // negative distance out, which is the deepest point behind the face.
            float tipOut = float.MinValue;
            float topUp = float.MinValue;
            float root = float.MaxValue;
            foreach (Vector3 v in roof.V)
            {
                tipOut = Mathf.Max(tipOut, -v.z);
                topUp = Mathf.Max(topUp, v.y);
                root = Mathf.Min(root, -v.z);
            }
            // root + r.Back near zero means the mesh reaches exactly r.Back behind the face. For
            // example, Back 6 with the deepest vertex at z = 6 gives root -6 and a sum of 0.
            RestCheck(string.Format(run.inv, "tongue on a plane wall reaches 50 m (tip {0:0.0}, nothing below), root {1:0.0} behind the face (embed {2:0.0})",
                tipOut, -root, r.Back), r.Reach == 50f
                && Mathf.Abs(tipOut - 50f) < 0.6f && Mathf.Abs(root + r.Back) < HullTeeReach && r.Back >= 5.99f, null, ref run);
            int open = RestOpenEdges(roof);
            int inward = TongueInward(r, roof);
            RestCheck(string.Format(run.inv, "tongue mesh closed and wound outward ({0} triangles, {1} open edges, {2} inward)",
                roof.Triangles, open, inward), open == 0 && inward == 0, null, ref run);
            // The pond is placed only to build this second mesh. Its lengthwise position is the
            // site distance plus the layout's Onsen offset, and it is cleared again so that later
            // calls taking r see no pond.
            r.Pond = new Vector2(run.layout.Onsen.Value.x, TongueSiteS(r) + run.layout.Onsen.Value.y);
            GrowMesh basin = RestTongueMesh(r, default, out int basinTris);
            Vector3 pondMid = TonguePoint(r, r.Pond.Value.y, r.Pond.Value.x, TongueLoose);
            r.Pond = null;
            float deep = 0f;
            float stray = 0f;
            int[] tt = basin.Sub[0];
            // Scans submesh 0. d is how far a vertex sits below 999.85. Vertices within RestPondIn
            // of the pond centre set the deepest dip, and vertices beyond RestPondOut (except the
            // last 9 m of reach) may not sink more than 1.2 below that level. Example: a far
            // vertex at 998.5 gives d = 1.35, so stray = 0.15 and the check fails.
            for (int i = 0; i < basinTris * 3; i++)
            {
                Vector3 v = basin.V[tt[i]];
                Vector2 c = new Vector2(v.x - pondMid.x, v.z - pondMid.z);
                float away = c.magnitude;
                float d = 999.85f - v.y;
                // The ternaries keep the old maximum when the vertex is outside the band, so an
                // empty band leaves deep at 0 and the check fails.
                deep = (away <= RestPondIn) ? Mathf.Max(deep, d) : deep;
                stray = (away >= RestPondOut && -v.z <= r.Reach - 9f) ? Mathf.Max(stray, d - 1.2f) : stray;
            }
            int hole = RestOpenEdges(basin);
            RestCheck(string.Format(run.inv, "tongue pond dip: {0:0.00} deep under the basin, closed ({1} open edges, {2} triangles), nothing lower past {3:0.0} m",
                deep, hole, basin.Triangles, RestPondOut), hole == 0 && deep >= 1.14f && stray <= 1e-3f,
                string.Format("inward {0}, stray {1:0.000}", TongueInward(r, basin), stray), ref run);
            float lip = 0f;
            int[] top = roof.Sub[0];
            // Only the first tris triangles of submesh 0 are taken here as the candidate top, and
            // the underside loop below scans the rest. A triangle counts as top only if all three
            // corners lie within 0.151 of TongueLoose and short of the last 9 m.
            for (int i = 0; i < tris * 3; i += 3)
            {
                Vector3 a = roof.V[top[i]];
                Vector3 b = roof.V[top[i + 1]];
                Vector3 c = roof.V[top[i + 2]];
                bool onTop = true;
                foreach (Vector3 v in new[] { a, b, c })
                {
                    onTop &= Mathf.Abs(v.y - TongueLoose) <= 0.15100001f && -v.z <= r.Reach - 9f;
                }
                if (onTop)
                {
                    // The angle between up and the face normal is the slope. Any flat-top triangle
                    // tilted 10 degrees or more fails the walkable check.
                    Vector3 n = Vector3.Cross(b - a, c - a).normalized;
                    lip = Mathf.Max(lip, Vector3.Angle(Vector3.up, n));
                }
            }
            RestCheck(string.Format(run.inv, "tongue top walkable (steepest {0:0.0} deg on the flat part), highest point {1:0.00} over the top",
                lip, topUp - TongueLoose), lip < 10f && topUp - TongueLoose <= 0.15100001f, null, ref run);
            float under = 0f;
            for (int i = tris * 3; i < top.Length; i += 3)
            {
                Vector3 a = roof.V[top[i]];
                Vector3 b = roof.V[top[i + 1]];
                Vector3 c = roof.V[top[i + 2]];
                // Skips triangles that touch the first half metre at the face or pass the last 9 m
                // of reach. This leaves the body of the underside for the overhang measure.
                if (Mathf.Min(-a.z, Mathf.Min(-b.z, -c.z)) < 0.5f || Mathf.Max(-a.z, Mathf.Max(-b.z, -c.z)) > r.Reach - 9f)
                {
                    continue;
                }
                Vector3 n = Vector3.Cross(b - a, c - a).normalized;
                // Subtracting RestBeamHeight from the angle gives the overhang the check limits to
                // 60 degrees.
                under = Mathf.Max(under, Vector3.Angle(Vector3.up, n) - RestBeamHeight);
            }
            // The keel must be at least TongueShellMost deep at the root and no more than 4.5 at
            // the tip.
            float keel = TongueDepth(r, 0f);
            RestCheck(string.Format(run.inv, "tongue underside climbable (steepest overhang {0:0.0} deg past vertical), keel {1:0.0} at the root, {2:0.0} at the tip",
                under, keel, TongueDepth(r, r.Reach)), under <= 60f
                && keel >= TongueShellMost && TongueDepth(r, r.Reach) <= 4.5f, null, ref run);
            // Both layout variants must fit. Because && short-circuits, spots carries the first
            // call's message if that call fails, and otherwise the second call's message.
            RestCheck("tongue: statue, luggage, spring and flags on the flat top",
                TongueSpotsFit(r, TongueLayout(true), out string spots)
                && TongueSpotsFit(r, TongueLayout(false), out spots), spots, ref run);
            // Refits with identical inputs to show the result does not change between calls. The
            // vertex count and every vertex must match, and Unity's Vector3 == treats vectors
            // within a tiny distance as equal.
            TongueFit(wall, origin, Vector3.back, 1400f, run.layout, 24301, out RestTongue again, out string _,
                float.NaN, 2, 50f, 8f, 3f);
            GrowMesh roof2 = RestTongueMesh(again, default, out int _);
            bool same = roof2.V.Length == roof.V.Length;
            for (int i = 0; same && i < roof.V.Length; i++)
            {
                same = roof.V[i] == roof2.V[i];
            }
            RestCheck(string.Format("tongue deterministic ({0} vertices, print {1:x8})", roof.V.Length,
                Print(roof.V.Length, r.Back, keel)), same, null, ref run);
            // The same quad is kept on run before the first TongueSlotSoup call, which receives
            // run by ref. It also opens every later bed built here.
            run.wallQuad = TongueQuad(new Vector3(-200f, 800f, 0f), new Vector3(200f, 800f, 0f),
                new Vector3(200f, 1200f, 0f), new Vector3(-200f, 1200f, 0f), Vector3.back);
            bool slotted = TongueFit(TongueSlotSoup(996f, ref run), origin, Vector3.back, 1400f, TongueLayout(true),
                24301, out RestTongue slot, out string slotWhy, float.NaN, 2, 50f, 8f, 3f);
            bool kept = slotted;
            float widest = 0f;
            // Walks section indices 0 to Sections inclusive and ignores the first 1.5 m and the
            // last 9 m. Both half-widths must stay within AlpineColourJitter of the planned
            // outline, and the fit must land at grade 0.
            for (int i = 0; slotted && i <= slot.Sections; i++)
            {
                float s = slot.S(i);
                if (s < 1.5f || s > slot.Reach - 9f)
                {
                    continue;
                }
                float left = TongueHalf(slot, i, -1);
                float right = TongueHalf(slot, i, 1);
                widest = Mathf.Max(widest, Mathf.Max(left, right));
                kept &= Mathf.Abs(left - TonguePlanned(slot, s, -1)) < AlpineColourJitter
                    && Mathf.Abs(right - TonguePlanned(slot, s, 1)) < AlpineColourJitter;
            }
            RestCheck(string.Format(run.inv, "tongue in a slot 18 wide, walls 4 under the top: top keeps its planned outline over them (widest half {0:0.0}), area free",
                widest), kept && slot.Grade == 0, slotWhy, ref run);
            List<Vector3[]> bed = new List<Vector3[]> { run.wallQuad };
            // Adds a thin post 2 by 2 wide, from y 980 to 999, about 30 m out and a few metres to
            // one side of the centre line, so the outline on that side is cut.
            bed.AddRange(TongueBlock(new Vector3(-5f, 980f, -31f), new Vector3(-3f, 999f, -29f)));
            bool shaped = TongueShape(TongueSoup(bed), origin, Vector3.back, run.layout, 24301, 0f, 50f,
                out RestTongue post, out string postWhy);
            float waist = float.MaxValue;
            float change = 0f;
            // Compares each section with the next, so index i + 1 reaches Sections. change is the
            // slope of the cut. Example: a cut of 1.0 at s = 10 and 1.8 at s = 12 gives 0.4 per
            // metre. The test allows up to 0.45.
            for (int i = 0; shaped && i < post.Sections; i++)
            {
                waist = Mathf.Min(waist, TongueHalf(post, i, 1));
                float cutHere = TonguePlanned(post, post.S(i), 1) - TongueHalf(post, i, 1);
                float cutNext = TonguePlanned(post, post.S(i + 1), 1) - TongueHalf(post, i + 1, 1);
                change = Mathf.Max(change, Mathf.Abs(cutNext - cutHere) / (post.S(i + 1) - post.S(i)));
            }
            RestCheck(string.Format(run.inv, "tongue beside a post: waist half {0:0.0}, the cut changes at most {1:0.00} per metre (limit {2:0.00})",
                waist, change, 0.4f), shaped && waist <= 6.1f && change <= 0.45000002f, postWhy, ref run);
            List<Vector3[]> gapped = new List<Vector3[]> { run.wallQuad };
            // Two full-height fins at x 25..27 and -27..-25 run 100 m out, leaving a bay 50 wide
            // in front of the wall.
            gapped.AddRange(TongueBlock(new Vector3(25f, 800f, -100f), new Vector3(27f, 1200f, 0f)));
            gapped.AddRange(TongueBlock(new Vector3(-27f, 800f, -100f), new Vector3(-25f, 1200f, 0f)));
            bool plain = TongueFit(wall, origin, Vector3.back, 1400f, run.layout, 24301, out RestTongue plane, out string _,
                float.NaN, 2, 50f, 8f, 3f);
            // If the plane fit fails, flat = 1 and gapc = 0, so the openness comparison also
            // fails.
            float flat = plain ? TongueClosed(wall, plane) : 1f;
            float gapc = plain ? TongueClosed(TongueSoup(gapped), plane) : 0f;
            RestCheck(string.Format(run.inv, "tongue openness: plane wall {0:0.00}, bay 50 wide {1:0.00} (a bay pays up to {2:0} score)",
                flat, gapc, 30f), plain && flat < 0.2f && gapc > flat + 0.2f, null, ref run);
            // The landing is a level quad 13 deep at y 999, facing up. depth is its front depth
            // measured from the origin.
            RestSoup beach = TongueSoup(new List<Vector3[]> { run.wallQuad, TongueQuad(new Vector3(-200f, 999f, 0f), new Vector3(200f, 999f, 0f),
                new Vector3(200f, 999f, -13f), new Vector3(-200f, 999f, -13f), Vector3.up) });
            float depth = TongueFront(beach, origin, Vector3.back, 10f);
            // The first fit uses the measured depth and the highest grade. It must return false,
            // so refused has to be false. The second fit uses a wall zone of Round16(depth + 2)
            // and must land at grade 0.
            bool refused = TongueFit(beach, origin, Vector3.back, 1400f, run.layout, 24301, out _, out string whyNo,
                depth, TongueGrades.Length - 1, 50f, 8f, 3f);
            bool landed = TongueFit(beach, origin, Vector3.back, 1400f, run.layout, 24301, out RestTongue above, out string whyOk,
                depth, 2, 50f, Round16(depth + 2f), 3f);
            RestCheck(string.Format(run.inv, "tongue out of a landing 13 deep: refused while the landing is in the pause band ({0}), seated with it as the wall zone ({1:0} deep) at grade {2}",
                whyNo, landed ? above.Wall : 0f, landed ? above.Grade : -1), !refused && landed && above.Grade == 0, whyOk, ref run);
            bool branchedBare = TongueFit(TongueSlotSoup(1200f, ref run), origin, Vector3.back, 1400f,
                TongueLayout(true), 24301, out _, out string whyBare, float.NaN, 2, 50f, 8f, 3f);
            List<Vector3[]> arched = new List<Vector3[]> { run.wallQuad };
            arched.AddRange(TongueBlock(new Vector3(-5f, 900f, -80f), new Vector3(5f, 1100f, -75f)));
            RestSoup pillar = TongueSoup(arched);
            // run.last is set before the slot soup is built and is then passed as the highest
            // grade. This fit and the grade-2 one before it must both fail.
            run.last = TongueGrades.Length - 1;
            bool nowhere = TongueFit(TongueSlotSoup(1200f, ref run), origin, Vector3.back, 1400f,
                TongueLayout(true), 24301, out _, out string _, float.NaN, run.last, 50f, 8f, 3f);
            // The pillar stands 75 to 80 m out, 10 wide, from y 900 to 1100. It must block the fit
            // up to grade 2 and allow it at run.last, landing exactly at grade 3.
            bool low = TongueFit(pillar, origin, Vector3.back, 1400f, run.layout, 24301, out _, out string whyRoom,
                float.NaN, 2, 50f, 8f, 3f);
            bool thin = TongueFit(pillar, origin, Vector3.back, 1400f, run.layout, 24301, out RestTongue grown,
                out string _, float.NaN, run.last, 50f, 8f, 3f);
            RestCheck(string.Concat(string.Format("tongue refused in a towering slot at every grade ({0}); behind a pillar refused up to grade {1} ",
                whyBare, 2), string.Format("({0}), taken at the next grade (r {1:0})", whyRoom, thin ? grown.Radius : 0f)),
                !branchedBare && !nowhere && !low && thin && grown.Grade == 3, null, ref run);
            List<Vector3[]> squeezed = new List<Vector3[]> { run.wallQuad };
            // The boulder spans x 21..29, y 995..1008, about 24 to 34 m out. The fit must stay at
            // grade 0, pass TongueFree at the first grade, and push its reach past the asked 50.
            squeezed.AddRange(TongueBlock(new Vector3(21f, 995f, -34f), new Vector3(29f, 1008f, -24f)));
            bool seated = TongueFit(TongueSoup(squeezed), origin, Vector3.back, 1400f, run.layout, 24301, out RestTongue pushed, out string whyPushed,
                float.NaN, 2, 50f, 8f, 3f);
            bool clear = seated && TongueFree(TongueSoup(squeezed), pushed, TongueGrades[0], out string _);
            RestCheck(string.Format(run.inv, "tongue beside a boulder: pushed out to {0:0} (grade {1}), site {2:0} out",
                seated ? pushed.Reach : 0f, seated ? pushed.Grade : -1, seated ? TongueSiteS(pushed) : 0f), seated && pushed.Grade == 0
                && clear && pushed.Reach > 50f, whyPushed, ref run);
            List<Vector3[]> narrow = new List<Vector3[]> { run.wallQuad };
            // A thin fin 2 wide at x 22..24 runs 200 m out. Here grade 1 is expected, with a
            // radius under 22, a recorded Touch, the full 50 reach, and a score between
            // TongueLoose and 2000.
            narrow.AddRange(TongueBlock(new Vector3(22f, 800f, -200f), new Vector3(24f, 1200f, 0f)));
            bool beside = TongueFit(TongueSoup(narrow), origin, Vector3.back, 1400f, run.layout,
                24301, out RestTongue nearFin, out string whyFin, float.NaN, 2, 50f, 8f, 3f);
            float near = beside ? TongueScore(nearFin, 0f, 0f) : 0f;
            RestCheck(string.Concat(string.Format("tongue beside a fin wall: grade {0} with pause r {1:0} ({2}), ",
                beside ? nearFin.Grade : -1, beside ? nearFin.Radius : 0f, beside ? nearFin.Touch : whyFin), string.Format("score {0:0}", near)),
                beside && nearFin.Grade == 1 && nearFin.Radius < 22f && nearFin.Touch != null
                && nearFin.Reach == 50f && near >= TongueLoose && near < 2000f, null, ref run);
            // An upward-facing ledge at y 990 runs 96 m out. It must refuse at grade 2 and lay the
            // full 50 at grade 3 when run.last is allowed.
            List<Vector3[]> roofedBack = new List<Vector3[]> { run.wallQuad, TongueQuad(new Vector3(-200f, 990f, 0f), new Vector3(200f, 990f, 0f),
                new Vector3(200f, 990f, -96f), new Vector3(-200f, 990f, -96f), Vector3.up) };
            bool roofed = TongueFit(TongueSoup(roofedBack), origin, Vector3.back, 1400f, run.layout, 24301, out _, out string whyRoofed,
                float.NaN, 2, 50f, 8f, 3f);
            bool through = TongueFit(TongueSoup(roofedBack), origin, Vector3.back, 1400f, run.layout, 24301,
                out RestTongue past, out string whyThrough, float.NaN, run.last, 50f, 8f, 3f);
            RestCheck(string.Format("tongue over a long ledge: refused with the length rule ({0}), the first grade without it lays {1:0} over it",
                whyRoofed, through ? past.Reach : 0f), !roofed && through && past.Grade == 3 && past.Reach == 50f,
                whyThrough, ref run);
            Bounds off = new Bounds(Vector3.zero, new Vector3(10f, 10f, 10f));
            Bounds beam = new Bounds(Vector3.zero, new Vector3(20f, 2f, 2f));
            // off is a 10 cube centred at the origin, and beam is a 20 by 2 by 2 bar. At x = 12
            // the bar axis lies √2 (about 1.41) from the cube corner (5, 5), more than the
            // half-thickness of 1, so it misses. Yet its world axis box spans x 4.2..19.8 and
            // overlaps the cube. At x = 10 the axis passes through that corner.
            bool missed = !RestBoxHits(Bar(12f), beam, off);
            bool hit = RestBoxHits(Bar(10f), beam, off);
            bool far = !RestBoxHits(Bar(40f), beam, off);
            Bounds axis = RestWorldBounds(Bar(12f), beam);
            bool trap = axis.Intersects(off);
            RestCheck(string.Format("rest area box test: bar past the corner misses ({0}, its axis box would meet it: {1}), nearer meets ({2}), far misses ({3})",
                missed, trap, hit, far), missed && hit && far && trap, null, ref run);
            // run.parts and run.site are stored for TongueAreaCovered, which reads run by ref.
            // reach here is the walk start, not r.Reach.
            run.parts = TongueAreaParts(r, run.layout);
            Bounds keepOff = TongueKeepBox(r, run.layout);
            run.site = TongueSiteS(r);
            float reach = TongueWalk(r);
            bool cover = true;
            // Samples every 2 m from just past the walk start to 1 m short of the tip. On each
            // side, points 0.2 inside the edge, near the floor and just under layout.Above, plus a
            // centre point at height 2, must all be covered.
            for (float s = reach + 0.5f; s <= r.Reach - 1f; s += 2f)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    float x = side * (TongueHalfAt(r, s, side) - 0.2f);
                    cover &= TongueAreaCovered(x, 0.5f, s, ref run)
                        && TongueAreaCovered(x, run.layout.Above - 0.5f, s, ref run) && TongueAreaCovered(0f, 2f, s, ref run);
                }
            }
            // gap is 3 m past the widest half. Points beside the ledge, behind the walk start,
            // over the root, 40 to one side and below the site must all stay uncovered.
            float gap = TongueWidest(r) + 3f;
            bool clean = !TongueAreaCovered(gap, 5f, run.site, ref run) && !TongueAreaCovered(-gap, 2f, reach + 2f, ref run)
                && !TongueAreaCovered(gap, 10f, 1f, ref run) && !TongueAreaCovered(0f, 5f, reach - 1f, ref run)
                && !TongueAreaCovered(0f, 30f, reach - 1f, ref run) && !TongueAreaCovered(0f, 41f, run.site, ref run)
                && !TongueAreaCovered(gap, 30f, run.site, ref run) && !TongueAreaCovered(0f, -3f, run.site, ref run)
                && !TongueAreaCovered(40f, 0f, run.site, ref run) && !TongueAreaCovered(0f, FlatApronDecorEnd, 4f, ref run);
            bool seen = TongueAreaCovered(0f, run.layout.Above + 4f, run.site, ref run) && TongueAreaCovered(0f, 39f, reach + 1f, ref run)
                && TongueAreaCovered(0f, 30f, r.Reach - 2f, ref run);
            // The keep-off box is bounded by the widest half plus 1.01 sideways, a z start no
            // earlier than the walk start minus the site, and heights from -1.51 to Above + 3.01.
            bool ever = keepOff.max.x <= TongueWidest(r) + 1.01f && keepOff.min.z >= reach - run.site - HullTeeReach
                && keepOff.max.y <= run.layout.Above + 3.01f && keepOff.min.y >= -1.51f;
            RestTongue far75 = new RestTongue { Reach = 75f, Wall = 8f, Props = 30f };
            RestTongue far50 = new RestTongue { Reach = 50f, Wall = 8f, Props = 40f };
            // For far75, max(8, 30) = 30 is returned unclamped. For far50, max(8, 40) = 40 is
            // expected to come back as 6, so the spring-side clamp must apply. For r, the exact
            // min/max rule is checked.
            bool start = TongueWalk(far75) == 30f && TongueWalk(far50) == 6f && TongueWalk(r) == Mathf.Min(Mathf.Max(r.Wall, r.Props), TongueSiteS(r) - 22f);
            // facet is recorded by its own check a few lines below.
            bool facet = Mathf.Abs(TongueScaleTop(0.5f, 2f, 1f) * TongueScaleTop(1f, 1.5f, 2f) - 6f) < 1e-4f
                && TongueScaleTop(3f, 1f, 1f) == 3f && TongueScaleTop(1f, 2f, -1f) == 0f;
            RestCheck(string.Format(run.inv, "tongue area parts ({0}): walkable top and the sky over it covered ({1}, {8}), wall beside and behind, sky over the root, body and 40 aside free ({2}); keep-off box on the walkable top only (x {3:0}..{4:0}, from {5:0} out); walkable start at the rock front 30 ({6:0}), clamped short of the spring ({7:0})",
                run.parts.Count, cover, clean, keepOff.min.x, keepOff.max.x, keepOff.min.z + run.site,
                TongueWalk(far75), TongueWalk(far50), seen), cover && clean && ever && start && seen, null, ref run);
            RestCheck("tongue wall rock front: stacked random scales multiply their largest ends", facet, null, ref run);
            // Walk starts are checked against TongueFrontMost and TongueShellMost, and the capped
            // reach must leave room for TonguePush[1] within 110.
            RestTongue loft = new RestTongue { Reach = 68f, Wall = 8f, Props = TongueFrontMost };
            RestTongue cap = new RestTongue { Reach = 80f, Wall = TongueShellMost, Props = TongueShellMost };
            RestCheck(string.Format(run.inv, "tongue lengths at the capped rock front: wall kinds {0:0} (walkable from {1:0}), Mesa {2:0} (from {3:0})",
                loft.Reach, TongueWalk(loft), cap.Reach, TongueWalk(cap)),
                Mathf.Abs(loft.Reach - 68f) <= 1f && Mathf.Abs(cap.Reach - 80f) <= 1f
                && TongueWalk(loft) == TongueFrontMost && TongueWalk(cap) == TongueShellMost && cap.Reach <= 110f - TonguePush[1],
                null, ref run);
            List<Vector3[]> reef = new List<Vector3[]> { run.wallQuad };
            // Builds ReefShells steps, each 13 deep and 4 lower than the one before it. For
            // example, step 0 sits at TongueLoose - 4 from z 0 to -13, and step 1 at TongueLoose -
            // 8 from -13 to -26.
            for (int i = 0; i < ReefShells; i++)
            {
                float dip = TongueLoose - 4f * (i + 1);
                reef.Add(TongueQuad(new Vector3(-200f, dip, -13f * i), new Vector3(200f, dip, -13f * i),
                    new Vector3(200f, dip, -13f * (i + 1)), new Vector3(-200f, dip, -13f * (i + 1)), Vector3.up));
            }
            RestSoup ice = TongueSoup(reef);
            bool usual = TongueFit(ice, origin, Vector3.back, 1400f, run.layout, 24301, out _, out string whyIce,
                float.NaN, 2, 50f, 8f, 3f);
            float frontIce = TongueFront(ice, origin, Vector3.back, 10f);
            // The same ice soup that fails with NaN must fit at grade 0 once its measured front is
            // passed, with reach no more than 50 + TonguePush[1].
            bool staired = TongueFit(ice, origin, Vector3.back, 1400f, run.layout, 24301,
                out RestTongue ladder, out string whyStair, frontIce, 2, 50f, 8f, 3f);
            RestCheck(string.Format(run.inv, "tongue on an ice fall: usual ground rule refuses ({0}), stair rule (ground {1:0} under the top) lays {2:0} out at grade {3}",
                whyIce, 10f, staired ? ladder.Reach : 0f, staired ? ladder.Grade : -1),
                !usual && staired && ladder.Grade == 0 && ladder.Reach <= 50f + TonguePush[1], whyStair, ref run);
            int hardTip = TongueFunnelGrade(0f, 3f, out string hardFrom, ref run);
            int hardSeat = TongueFunnelGrade(0f, 0.5f, out string hardSeatFrom, ref run);
            int softTip = TongueFunnelGrade(8f, 3f, out string softFrom, ref run);
            int softSeat = TongueFunnelGrade(8f, 0.5f, out string softSeatFrom, ref run);
            // A negative grade means no fit. The seat case with the second argument at 0.5 must
            // fit no later than the 3 case. For the 0 offset, that seat grade must also be 0 or 1.
            bool funnel = hardSeat >= 0 && hardSeat <= 1 && (hardTip < 0 || hardTip > hardSeat)
                && softSeat >= 0 && (softTip < 0 || softTip > softSeat);
            RestCheck(string.Concat("tongue on an Alpine funnel landing: tip 3 m flush [", hardFrom, "], seat flush [", hardSeatFrom,
                "]; 8 aside [", softFrom, "], [", softSeatFrom, "]"), funnel, null, ref run);
            // m00 = -1 mirrors x. This flips the handedness of the quad's triangles, so the index
            // order alone would give the opposite facing.
            Matrix4x4 mirror = Matrix4x4.identity;
            mirror.m00 = -1f;
            Vector3[] tri = TongueQuad(new Vector3(-50f, 950f, 0f), new Vector3(50f, 950f, 0f),
                new Vector3(50f, 1050f, 0f), new Vector3(-50f, 1050f, 0f), Vector3.back);
            Vector3[] mirrored = new Vector3[tri.Length];
            for (int i = 0; i < tri.Length; i++)
            {
                mirrored[i] = mirror.MultiplyPoint3x4(tri[i]);
            }
            // undone is the plain index order for the two triangles. RestWinding produces the
            // rendered (false) and raw (true) windings from it for the same mirrored vertices.
            int[] undone = new int[] { 0, 1, 2, 3, 4, 5 };
            RestSoup rendered = new RestSoup();
            RestSoup raw = new RestSoup();
            rendered.Add(mirrored, RestWinding(undone, mirror, false), -1e5f, 1e5f);
            raw.Add(mirrored, RestWinding(undone, mirror, true), -1e5f, 1e5f);
            Vector3 openSide = new Vector3(0f, TongueLoose, -5f);
            Vector3 insideSolid = new Vector3(0f, TongueLoose, 5f);
            // The probe at z = -5 is on the side the quad faces, and z = +5 is behind it. With the
            // rendered winding, the forward cast must miss and the open point must read as rock.
            // With the raw winding, the cast must hit and only the point behind must read as rock.
            bool looksSolid = !rendered.Cast(openSide, Vector3.forward, 20f, out float _, out Vector3 _, true)
                && TongueInRock(rendered, openSide, Vector3.forward);
            bool keepsOpen = raw.Cast(openSide, Vector3.forward, 20f, out float _, out Vector3 _, true)
                && !TongueInRock(raw, openSide, Vector3.forward)
                && TongueInRock(raw, insideSolid, Vector3.back)
                && RestWinding(undone, Matrix4x4.identity, true) == undone;
            RestCheck("rest soup under a mirrored wall: raw winding reads the open side as rock, the rendered winding does not",
                looksSolid && keepsOpen, null, ref run);
            // A fit asking reach 85 and wall zone 40 is stored on run with its parts, for
            // TongueShellCovered to read. Points at distances 20 and ClampOpenMax must stay
            // uncovered, and 41 and the site must be covered.
            bool behind = TongueFit(wall, origin, Vector3.back, 1400f, run.layout, 24301, out run.shell, out string whyBig,
                float.NaN, 2, 85f, 40f, 3f);
            run.shellParts = behind ? TongueAreaParts(run.shell, run.layout) : new List<Bounds>();
            RestCheck(string.Format(run.inv, "tongue past a rock shell 40 deep: reach {0:0}, wall zone {1:0}, shell rocks on the top inside it kept, walkable top past it clear",
                behind ? run.shell.Reach : 0f, behind ? run.shell.Wall : 0f), behind && run.shell.Reach >= 85f
                && run.shell.Wall == 40f && !TongueShellCovered(5f, 20f, ref run) && !TongueShellCovered(5f, ClampOpenMax, ref run)
                && TongueShellCovered(5f, 41f, ref run) && TongueShellCovered(5f, TongueSiteS(run.shell), ref run), whyBig, ref run);
            // A 90-degree turn about y. The box half-size (5, 1, 2) has length √30 ≈ 5.477, which
            // a rotation does not change, and the expected reach matches it.
            Matrix4x4 turned = Matrix4x4.identity;
            turned.m00 = 0f;
            turned.m02 = 1f;
            turned.m20 = -1f;
            turned.m22 = 0f;
            float spot = RestBoxReach(turned, new Bounds(Vector3.zero, new Vector3(10f, 2f, 4f)));
            RestCheck(string.Format(run.inv, "rest shell reach of a turned box: {0:0.00} (want 5.48)", spot),
                Mathf.Abs(spot - 5.477f) < HullTeeReach, null, ref run);
            // The upper face starts at y 990. Below it, a downward ceiling leads 9 back to a lower
            // face at z = 9. A Back of at least 14.99 is the 9 recess plus the usual 6 embed.
            bool recessed = TongueFit(TongueSoup(new[] { TongueQuad(new Vector3(-200f, 990f, 0f), new Vector3(200f, 990f, 0f),
                    new Vector3(200f, 1200f, 0f), new Vector3(-200f, 1200f, 0f), Vector3.back),
                    TongueQuad(new Vector3(-200f, 990f, 9f), new Vector3(-200f, 990f, 0f), new Vector3(200f, 990f, 0f), new Vector3(200f, 990f, 9f), Vector3.down),
                    TongueQuad(new Vector3(-200f, 800f, 9f), new Vector3(200f, 800f, 9f), new Vector3(200f, 990f, 9f), new Vector3(-200f, 990f, 9f), Vector3.back) }),
                    origin, Vector3.back, 1400f, run.layout, 24301, out RestTongue recess, out string recessWhy,
                    float.NaN, 2, 50f, 8f, 3f);
            RestCheck(string.Format(run.inv, "tongue on a recessed wall: root {0:0.0} deep (recess 9 + embed)", recessed ? recess.Back : 0f),
                recessed && recess.Back >= 14.99f, recessWhy, ref run);
            // Three refusals. A wall with no face between y 950 and 975, an overhang quad at 1005
            // covering 60 by 30, and a ceiling argument of 1009 in place of 1400 must each fail to
            // fit.
            bool gapFit = TongueFit(TongueSoup(new[] { TongueQuad(new Vector3(-200f, 975f, 0f), new Vector3(200f, 975f, 0f),
                    new Vector3(200f, 1200f, 0f), new Vector3(-200f, 1200f, 0f), Vector3.back),
                    TongueQuad(new Vector3(-200f, 800f, 0f), new Vector3(200f, 800f, 0f),
                    new Vector3(200f, 950f, 0f), new Vector3(-200f, 950f, 0f), Vector3.back) }), origin,
                    Vector3.back, 1400f, run.layout, 24301, out _, out string whyGap, float.NaN, 2, 50f, 8f, 3f);
            bool lowFit = TongueFit(TongueSoup(new[] { TongueQuad(new Vector3(-200f, 800f, 0f), new Vector3(200f, 800f, 0f),
                    new Vector3(200f, 1200f, 0f), new Vector3(-200f, 1200f, 0f), Vector3.back),
                    TongueQuad(new Vector3(-30f, 1005f, 0f), new Vector3(30f, 1005f, 0f), new Vector3(30f, 1005f, -30f),
                    new Vector3(-30f, 1005f, -30f), Vector3.down) }), origin, Vector3.back, 1400f,
                    run.layout, 24301, out _, out string whyLow, float.NaN, 2, 50f, 8f, 3f);
            bool brimFit = TongueFit(wall, origin, Vector3.back, 1009f,
                    run.layout, 24301, out _, out string whyBrim, float.NaN, 2, 50f, 8f, 3f);
            RestCheck(string.Concat("tongue refused at a gap (", whyGap, "), under an overhang (", whyLow, ") and near the biome top (", whyBrim, ")"),
                !gapFit && !lowFit && !brimFit, null, ref run);
            // Takes the magnitude of the last TongueTryY entry as the largest offset. This holds
            // because the outward-order check below verifies that the list grows in magnitude.
            float longestTry = TongueTryY[TongueTryY.Length - 1];
            longestTry = longestTry < 0f ? -longestTry : longestTry;
            bool inside = true;
            string heights = "";
            ChainKind[] kinds = new ChainKind[] { ChainKind.Shore, ChainKind.Tropics, ChainKind.Roots, ChainKind.Alpine, ChainKind.Mesa };
            for (int k = 0; k < kinds.Length; k++)
            {
                ChainKind kind = kinds[k];
                PlanRow row = PlanOf(kind);
                foreach (int code in new[] { RestFrom, 500 })
                {
                    // Example: From 0, Whole 1000, up 0, a middle of 500 and offsets of 40 give
                    // 540 < 990 and 400 > 0. Both growth codes of every kind must clear this 10
                    // margin above and 60 below.
                    float up = row.Growth[code].y;
                    float middle = RestMidY(kind, up);
                    float over = row.From + row.Whole + up;
                    inside &= middle + longestTry < over - 10f && middle - longestTry - 60f > row.From;
                    heights += string.Format(run.inv, " {0}{1} {2:0}/{3:0}", FinalAscentChain.LetterOf(kind), code, middle, over);
                }
            }
            RestCheck(string.Concat(string.Format("tongue heights: route middle (+-{0:0} candidates, keel) inside every wall kind:", longestTry), heights),
                inside, null, ref run);
            // {0, 8, -4} must be rejected because -4 is closer to zero than the 8 before it.
            RestCheck("tongue search: every candidate offset list runs outward (the early exit holds)",
                TongueOutward(TongueTryX) && TongueOutward(TongueTryY) && TongueOutward(TongueFarX) && TongueOutward(TongueFarY)
                && !TongueOutward(new float[] { 0f, 8f, -4f }), null, ref run);
            Bounds gardenUnit = new Bounds(Vector3.zero, Vector3.one);
            // An untransformed unit box has half-size 0.5, so its core is 0.5. Shifting it 0.8
            // sideways moves the pivot outside and gives 0, and lifting it 0.3 leaves 0.2.
            float whole = RestBoxCore(Matrix4x4.identity, gardenUnit);
            Matrix4x4 tilted = Matrix4x4.identity;
            tilted.SetColumn(0, new Vector4(GardenPitch, 0f, -2.4f, 0f));
            tilted.SetColumn(1, new Vector4(0f, 2f, 0f, 0f));
            tilted.SetColumn(2, new Vector4(3.6000001f, 0f, 4.8f, 0f));
            tilted.SetColumn(3, new Vector4(5f, -3f, 7f, 1f));
            float partial = RestBoxCore(tilted, new Bounds(new Vector3(0.05f, 1.5f, -1.4333334f), Vector3.one));
            float aside = RestBoxCore(Matrix4x4.Translate(new Vector3(0.8f, 0f, 0f)), gardenUnit);
            float high = RestBoxCore(Matrix4x4.Translate(new Vector3(0f, 0.3f, 0f)), gardenUnit);
            Bounds piece = default;
            piece.SetMinMax(new Vector3(-20f, -6f, -30f), new Vector3(20f, 40f, 25f));
            // The expected margins are 1.5 for 3, 2 for 40 and 0 for 0: half the size, capped at
            // 2.
            float margin = RestMarginOf(3f);
            // piece spans x ±20 and y -6..40. A point just inside 20 + margin is refused and one
            // just outside is not. The centre is refused at zero margin, and a point 0.1 below the
            // bottom is not.
            bool refuses = RestAreaRefuses(piece, margin, new Vector3(20f + margin - HullTeeReach, 0f, 0f))
                && !RestAreaRefuses(piece, margin, new Vector3(20f + margin + HullTeeReach, 0f, 0f))
                && RestAreaRefuses(piece, 0f, Vector3.zero) && !RestAreaRefuses(piece, 0f, new Vector3(0f, -6.1f, 0f));
            RestCheck("rest spawn point check: prop core around the pivot (centre, scaled, outside, off-centre), margin half of it capped, points inside the grown box refused",
                Mathf.Abs(whole - 0.5f) < 1e-5f && Mathf.Abs(partial - 1f) < 1e-4f && aside == 0f
                && Mathf.Abs(high - 0.2f) < 1e-5f && Mathf.Abs(margin - 1.5f) < 1e-5f
                && RestMarginOf(40f) == 2f && RestMarginOf(0f) == 0f && refuses,
                string.Format(run.inv, "core {0:0.00} scaled {1:0.00} aside {2:0.00} lower {3:0.00} margin {4:0.00}", whole, partial, aside, high, margin),
                ref run);
            // Every check that ran has gone to RestCheck by this point, and run.lines is handed
            // back.
            return run.lines;
        }
    }
}
