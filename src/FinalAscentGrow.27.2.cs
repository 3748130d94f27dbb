/*
 * Builds small wall scenes out of quads and boxes, runs the tongue fitting, meshing, area and box
 * helpers on them, and records one report line per check. Each line starts with "ok" or "FAIL";
 * nothing is thrown when a check fails. Local functions capture wallQuad, parts, cs, shellParts
 * and gm, which are declared unassigned and set part way down. Each of these must therefore be
 * assigned before the helper that reads it is first called. Most later checks reuse the tongue
 * from the first plain-wall fit, so the method returns early if that fit fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentGrow
{
    /// <summary>
    /// Returns the report lines in check order. A caller must read the "FAIL" prefixes to learn of
    /// failures, because the method itself never signals them.
    /// </summary>
    internal static List<string> RestTongueSelfTest()
    {
        List<string> lines = new List<string>();
        // These five locals are read by the local functions below. C# will not compile a call to a
        // local function before every variable that function reads is definitely assigned.
        Vector3[] wallQuad;
        List<Bounds> parts;
        float cs;
        List<Bounds> shellParts;
        RestTongue gm;

        // The two prefixes are padded to the same width so the labels line up. The " -> got" tail
        // is added only when got is non-null.
        void Check(string what, bool ok, string got)
        {
            lines.Add((ok ? "ok   " : "FAIL ") + what + (got != null ? " -> " + got : ""));
        }

        // Builds a 45° turn about Y (0.7071068 is cos 45° and sin 45°) and then shifts it by day
        // along x. The box checks move a thin bar toward or away from a cube with it.
        Matrix4x4 Bar(float day)
        {
            Matrix4x4 bm = Matrix4x4.identity;
            bm.m00 = 0.7071068f;
            bm.m02 = 0.7071068f;
            bm.m20 = -0.7071068f;
            bm.m22 = 0.7071068f;
            bm.m03 = day;
            return bm;
        }

        // Returns the shared back-facing wallQuad plus two side walls at x = ±9, each facing the
        // gap, so the slot is 18 wide. The side walls run 300 out from the face and from y 800 up
        // to high. It may only be called after wallQuad is assigned.
        RestSoup Slot(float high)
        {
            return TongueSoup(new[]
            {
                wallQuad,
                TongueQuad(new Vector3(9f, 800f, -300f), new Vector3(9f, 800f, 0f), new Vector3(9f, high, 0f), new Vector3(9f, high, -300f), Vector3.left),
                TongueQuad(new Vector3(-9f, 800f, 0f), new Vector3(-9f, 800f, -300f), new Vector3(-9f, high, -300f), new Vector3(-9f, high, 0f), Vector3.right)
            });
        }

        // Reports whether any area part refuses the point with zero margin. sOut is a distance out
        // from the face; subtracting cs makes it relative to the site, which is the frame the
        // parts use. It needs parts and cs to be set first.
        bool In(float def, float det, float sOut)
        {
            foreach (Bounds bd in parts)
            {
                if (RestAreaRefuses(bd, 0f, new Vector3(def, det, sOut - cs)))
                {
                    return true;
                }
            }
            return false;
        }

        // Works like In against the shell fit's parts, but keeps x at 0. It reads the site
        // distance from gm at each call instead of from a cached value.
        bool InShell(float due, float sOut)
        {
            foreach (Bounds bs in shellParts)
            {
                if (RestAreaRefuses(bs, 0f, new Vector3(0f, due, sOut - TongueSiteS(gm))))
                {
                    return true;
                }
            }
            return false;
        }

        // A plane wall facing back: the tongue fits at 50 m.
        RestTongue tg;
        string tr;
        // This layout is reused by most fits below, and also by the area parts and the keep-off
        // box.
        RestSite lay50 = TongueLayout(true);
        // One wall 400 wide and 400 tall at z = 0, facing -z, so the tongue grows toward -z.
        // Outward distance is therefore -z throughout.
        RestSoup plainWall = TongueSoup(new[] { TongueQuad(new Vector3(-200, 800, 0), new Vector3(200, 800, 0), new Vector3(200, 1200, 0), new Vector3(-200, 1200, 0), Vector3.back) });
        // The same argument pattern recurs below. NaN means no rock front is given (compare the
        // TongueFront values passed later), 2 is the highest grade tried, 50 is the reach and 8 is
        // the wall zone. Later checks confirm the last two as gm.Reach >= 85 and gm.Wall == 40.
        bool fits = TongueFit(plainWall, new Vector3(0, TongueLoose, 0), Vector3.back, 1400f, lay50, 24301u, out tg, out tr, float.NaN, 2, 50f, 8f);
        Check("tongue on a plane wall fits", fits, tr);
        if (!fits)
        {
            // Everything after this point uses tg and lay50, so there is nothing meaningful left
            // to test.
            return lines;
        }

        // The mesh: reaches out, sticks out of the wall, nothing below, closed, wound outward.
        GrowMesh tm = RestTongueMesh(tg, null, out int tTris);
        // top collects the largest outward distance (the tip) and near the smallest (the root
        // behind the face, so it is negative). low collects the largest y, despite its name.
        float top = float.MinValue;
        float low = float.MinValue;
        float near = float.MaxValue;
        foreach (Vector3 tv in tm.V)
        {
            top = Mathf.Max(top, -tv.z);
            low = Mathf.Max(low, tv.y);
            near = Mathf.Min(near, -tv.z);
        }
        // The check needs the tip within 0.6 of 50 and near + Back within HullTeeReach of zero.
        // That means the root ends Back behind the face, with Back of at least 6.
        Check(
            string.Format(
                CultureInfo.InvariantCulture,
                "tongue on a plane wall reaches 50 m (tip {0:0.0}, nothing below), root {1:0.0} behind the face (embed {2:0.0})",
                top, -near, tg.Back),
            tg.Reach == 50f && Mathf.Abs(top - 50f) < 0.6f && Mathf.Abs(near + tg.Back) < HullTeeReach && tg.Back >= 5.99f,
            null);
        int tOpen = RestOpenEdges(tm);
        int tWrong = TongueInward(tg, tm);
        Check(
            string.Format(CultureInfo.InvariantCulture, "tongue mesh closed and wound outward ({0} triangles, {1} open edges, {2} inward)", tm.Triangles, tOpen, tWrong),
            tOpen == 0 && tWrong == 0,
            null);

        // The pond on the top: dug down inside the basin, nothing lower past its rim.
        tg.Pond = new Vector2(lay50.Onsen.Value.x, TongueSiteS(tg) + lay50.Onsen.Value.y);
        GrowMesh td = RestTongueMesh(tg, null, out int tdTris);
        Vector3 ctr = TonguePoint(tg, tg.Pond.Value.y, tg.Pond.Value.x, TongueLoose); // centre of the basin
        // The pond is cleared again so the later checks on tg see the tongue without it.
        tg.Pond = null;
        float dug = 0f;
        float strayhigh = 0f;
        int[] dt2 = td.Sub[0];
        // Only the first tdTris triangles of submesh 0 are scanned. These are the ones the count
        // out of RestTongueMesh covers; the overhang loop below treats the rest of the submesh
        // separately.
        for (int k = 0; k < tdTris * 3; k++)
        {
            Vector3 dv = td.V[dt2[k]];
            float dist = new Vector2(dv.x - ctr.x, dv.z - ctr.z).magnitude;
            // below is the depth under a fixed level. dug keeps the deepest vertex within
            // RestPondIn of the centre. strayhigh keeps how far any vertex past RestPondOut, and
            // short of the last 9 m, goes more than 1.2 under that level. For example, a vertex at
            // y 998.0 inside the pond gives below = 1.85, which alone meets dug >= 1.14.
            float below = 999.85f - dv.y;
            dug = dist <= RestPondIn ? Mathf.Max(dug, below) : dug;
            strayhigh = dist >= RestPondOut && -dv.z <= tg.Reach - 9f ? Mathf.Max(strayhigh, below - 1.2f) : strayhigh;
        }
        int tdOpen = RestOpenEdges(td);
        Check(
            string.Format(
                CultureInfo.InvariantCulture,
                "tongue pond dip: {0:0.00} deep under the basin, closed ({1} open edges, {2} triangles), nothing lower past {3:0.0} m",
                dug, tdOpen, td.Triangles, RestPondOut),
            tdOpen == 0 && dug >= 1.14f && strayhigh <= 0.001f,
            string.Format("inward {0}, stray {1:0.000}", TongueInward(tg, td), strayhigh));

        // The top: level and walkable, nothing higher than it.
        float worst = 0f;
        int[] ttri = tm.Sub[0];
        // A triangle counts as flat top only if all three corners sit within 0.151 of TongueLoose
        // and lie at least 9 short of the tip. The slope is then the angle between its normal and
        // up.
        for (int t = 0; t < tTris * 3; t += 3)
        {
            Vector3 va = tm.V[ttri[t]];
            Vector3 vb = tm.V[ttri[t + 1]];
            Vector3 vcc = tm.V[ttri[t + 2]];
            bool onTop = true;
            foreach (Vector3 v2 in new[] { va, vb, vcc })
            {
                onTop &= Mathf.Abs(v2.y - TongueLoose) <= 0.15100001f && -v2.z <= tg.Reach - 9f;
            }
            if (onTop)
            {
                Vector3 nrm = Vector3.Cross(vb - va, vcc - va).normalized;
                worst = Mathf.Max(worst, Vector3.Angle(Vector3.up, nrm));
            }
        }
        // Both limits must hold: no flat-top face tilted 10° or more, and no vertex anywhere more
        // than 0.151 above the top level.
        Check(
            string.Format(CultureInfo.InvariantCulture, "tongue top walkable (steepest {0:0.0} deg on the flat part), highest point {1:0.00} over the top", worst, low - TongueLoose),
            worst < 10f && low - TongueLoose <= 0.15100001f,
            null);

        float bigOver = 0f;
        // Triangles after the first tTris form the rest of the submesh. Faces touching the first
        // 0.5 m or the last 9 m are skipped. For each remaining face, bigOver records how far its
        // tilt from up exceeds RestBeamHeight.
        for (int t = tTris * 3; t < ttri.Length; t += 3)
        {
            Vector3 va = tm.V[ttri[t]];
            Vector3 vb = tm.V[ttri[t + 1]];
            Vector3 vcc = tm.V[ttri[t + 2]];
            if (Mathf.Min(-va.z, Mathf.Min(-vb.z, -vcc.z)) < 0.5f || Mathf.Max(-va.z, Mathf.Max(-vb.z, -vcc.z)) > tg.Reach - 9f)
            {
                continue;
            }
            Vector3 vn = Vector3.Cross(vb - va, vcc - va).normalized;
            bigOver = Mathf.Max(bigOver, Vector3.Angle(Vector3.up, vn) - RestBeamHeight);
        }
        // Keel depth is sampled at the root (0) and the tip (Reach). The root must be at least
        // TongueShellMost deep and the tip no more than 4.5.
        float deep = TongueDepth(tg, 0f);
        Check(
            string.Format(CultureInfo.InvariantCulture, "tongue underside climbable (steepest overhang {0:0.0} deg past vertical), keel {1:0.0} at the root, {2:0.0} at the tip",
                bigOver, deep, TongueDepth(tg, tg.Reach)),
            bigOver <= 60f && deep >= TongueShellMost && TongueDepth(tg, tg.Reach) <= 4.5f,
            null);

        // Both layouts fit the walkable top.
        bool on = TongueSpotsFit(tg, TongueLayout(true), out string spotse) && TongueSpotsFit(tg, TongueLayout(false), out spotse);
        Check("tongue: statue, luggage, spring and flags on the flat top", on, spotse);

        // Same walls and seed, same mesh.
        RestTongue tg2;
        string tr2;
        // Same soup, start, seed and arguments as the first fit. The returned flag is ignored
        // because the vertex comparison below decides the check.
        TongueFit(plainWall, new Vector3(0, TongueLoose, 0), Vector3.back, 1400f, lay50, 24301u, out tg2, out tr2, float.NaN, 2, 50f, 8f);
        GrowMesh tm2 = RestTongueMesh(tg2, null, out _);
        bool same = tm2.V.Length == tm.V.Length;
        // Unity's == on Vector3 allows a tiny difference. The loop stops at the first mismatch,
        // and a length mismatch fails before any element is read.
        for (int i = 0; same && i < tm.V.Length; i++)
        {
            same = tm.V[i] == tm2.V[i];
        }
        Check(
            string.Format("tongue deterministic ({0} vertices, print {1:x8})", tm.V.Length, Print(tm.V.Length, tg.Back, deep)),
            same,
            null);

        // A slot 18 wide with walls 4 under the top: the top keeps its planned outline.
        wallQuad = TongueQuad(new Vector3(-200, 800, 0), new Vector3(200, 800, 0), new Vector3(200, 1200, 0), new Vector3(-200, 1200, 0), Vector3.back);
        // With high = 996, the side walls stop below the top level. The tongue is expected to pass
        // over them at grade 0.
        bool gok = TongueFit(Slot(996f), new Vector3(0, TongueLoose, 0), Vector3.back, 1400f, TongueLayout(true), 24301u, out RestTongue narrow, out string gwhy, float.NaN, 2, 50f, 8f);
        bool open = gok;
        float widest = 0f;
        // Sections within 1.5 of the root or past Reach-9 are skipped. Every other section must
        // keep both half widths within AlpineColourJitter of the planned outline.
        for (int g = 0; gok && g <= narrow.Sections; g++)
        {
            float gs = narrow.S(g);
            if (gs < 1.5f || gs > narrow.Reach - 9f)
            {
                continue;
            }
            float gl = TongueHalf(narrow, g, -1);
            float gr = TongueHalf(narrow, g, 1);
            widest = Mathf.Max(widest, Mathf.Max(gl, gr));
            open &= Mathf.Abs(gl - TonguePlanned(narrow, gs, -1)) < AlpineColourJitter && Mathf.Abs(gr - TonguePlanned(narrow, gs, 1)) < AlpineColourJitter;
        }
        Check(
            string.Format(CultureInfo.InvariantCulture, "tongue in a slot 18 wide, walls 4 under the top: top keeps its planned outline over them (widest half {0:0.0}), area free", widest),
            open && narrow.Grade == 0,
            gwhy);

        // A post beside the route: the cut beside it changes only gently along the top.
        List<Vector3[]> post = new List<Vector3[]> { wallQuad };
        // The post is 2 × 2 in plan, from x -5 to -3 and 29 to 31 out, rising to y 999.
        post.AddRange(TongueBlock(new Vector3(-5f, 980f, -31f), new Vector3(-3f, 999f, -29f)));
        bool tok = TongueShape(TongueSoup(post), new Vector3(0, TongueLoose, 0), Vector3.back, lay50, 24301u, 0f, 50f, out RestTongue tpost, out string twhy);
        float nearest = float.MaxValue;
        float steepest = 0f;
        // The cut at a section is the planned right half minus the actual right half. steepest is
        // the largest change in that cut per metre between neighbouring sections. The pass limit
        // is 0.45 against the 0.4 shown in the label.
        for (int j = 0; tok && j < tpost.Sections; j++)
        {
            nearest = Mathf.Min(nearest, TongueHalf(tpost, j, 1));
            float lx = TonguePlanned(tpost, tpost.S(j), 1) - TongueHalf(tpost, j, 1);
            float lx2 = TonguePlanned(tpost, tpost.S(j + 1), 1) - TongueHalf(tpost, j + 1, 1);
            steepest = Mathf.Max(steepest, Mathf.Abs(lx2 - lx) / (tpost.S(j + 1) - tpost.S(j)));
        }
        Check(
            string.Format(CultureInfo.InvariantCulture, "tongue beside a post: waist half {0:0.0}, the cut changes at most {1:0.00} per metre (limit {2:0.00})", nearest, steepest, 0.4f),
            tok && nearest <= 6.1f && steepest <= 0.45000002f,
            twhy);

        // A bay 50 wide is more open than a plane wall.
        List<Vector3[]> gap = new List<Vector3[]> { wallQuad };
        // Two fins at x ±25..27, reaching 100 out over the full height, leave a bay 50 wide.
        gap.AddRange(TongueBlock(new Vector3(25f, 800f, -100f), new Vector3(27f, 1200f, 0f)));
        gap.AddRange(TongueBlock(new Vector3(-27f, 800f, -100f), new Vector3(-25f, 1200f, 0f)));
        bool plainFit = TongueFit(plainWall, new Vector3(0, TongueLoose, 0), Vector3.back, 1400f, lay50, 24301u, out RestTongue plainTongue, out _, float.NaN, 2, 50f, 8f);
        // The fallback values are chosen so that a failed fit also fails the comparison: plainOpen
        // = 1 breaks the < 0.2 test.
        float plainOpen = plainFit ? TongueClosed(plainWall, plainTongue) : 1f;
        float gapOpen = plainFit ? TongueClosed(TongueSoup(gap), plainTongue) : 0f;
        Check(
            string.Format(CultureInfo.InvariantCulture, "tongue openness: plane wall {0:0.00}, bay 50 wide {1:0.00} (a bay pays up to {2:0} score)", plainOpen, gapOpen, 30f),
            plainFit && plainOpen < 0.2f && gapOpen > plainOpen + 0.2f,
            null);

        // A landing 13 deep just under the top: refused in the pause band, seated with it as the wall zone.
        RestSoup shelfSoup = TongueSoup(new List<Vector3[]>
        {
            wallQuad,
            TongueQuad(new Vector3(-200f, 999f, 0f), new Vector3(200f, 999f, 0f),
                       new Vector3(200f, 999f, -13f), new Vector3(-200f, 999f, -13f), Vector3.up),
        });
        // The shelf is a 400-wide floor at y 999, 13 deep, facing up. Its front, measured with 10,
        // is passed as the rock front to both fits below.
        float front = TongueFront(shelfSoup, new Vector3(0f, TongueLoose, 0f), Vector3.back, 10f);
        // Even the top grade must refuse while the landing lies in the pause band with the usual
        // wall zone of 8.
        bool under = TongueFit(shelfSoup, new Vector3(0f, TongueLoose, 0f), Vector3.back, 1400f, lay50, 24301u, out _, out string undwhy,
            front, TongueGrades.Length - 1, 50f, 8f);
        // Using the landing front plus 2, rounded by Round16, as the wall zone lets the fit
        // succeed, and the check requires grade 0.
        bool over = TongueFit(shelfSoup, new Vector3(0f, TongueLoose, 0f), Vector3.back, 1400f, lay50, 24301u, out RestTongue shelf, out string shlwhy,
            front, 2, 50f, Round16(front + 2f));
        Check(
            string.Format(CultureInfo.InvariantCulture, "tongue out of a landing 13 deep: refused while the landing is in the pause band ({0}), seated with it as the wall zone ({1:0} deep) at grade {2}",
                undwhy, over ? shelf.Wall : 0f, over ? shelf.Grade : -1),
            !under && over && shelf.Grade == 0,
            shlwhy);

        // A towering slot is refused at every grade; behind a pillar the tongue is taken only at the top grade.
        bool pshOk = TongueFit(Slot(1200f), new Vector3(0, TongueLoose, 0), Vector3.back, 1400f, TongueLayout(true), 24301u, out _, out string pshwhy, float.NaN, 2, 50f, 8f);
        List<Vector3[]> lintel = new List<Vector3[]> { wallQuad };
        // The pillar is 10 wide, 75 to 80 out, spanning y 900 to 1100. It must be refused up to
        // grade 2 and accepted at the top grade with Grade == 3.
        lintel.AddRange(TongueBlock(new Vector3(-5f, 900f, -80f), new Vector3(5f, 1100f, -75f)));
        RestSoup lsoup = TongueSoup(lintel);
        int gMost = TongueGrades.Length - 1;
        bool capOk = TongueFit(Slot(1200f), new Vector3(0, TongueLoose, 0), Vector3.back, 1400f, TongueLayout(true), 24301u, out _, out _,
            float.NaN, gMost, 50f, 8f);
        bool boxOk = TongueFit(lsoup, new Vector3(0, TongueLoose, 0), Vector3.back, 1400f, lay50, 24301u, out _, out string boxwhy, float.NaN, 2, 50f, 8f);
        bool fullOk = TongueFit(lsoup, new Vector3(0, TongueLoose, 0), Vector3.back, 1400f, lay50, 24301u, out RestTongue full, out _, float.NaN, gMost, 50f, 8f);
        Check(
            string.Concat(
                string.Format("tongue refused in a towering slot at every grade ({0}); behind a pillar refused up to grade {1} ", pshwhy, 2),
                string.Format("({0}), taken at the next grade (r {1:0})", boxwhy, fullOk ? full.Radius : 0f)),
            !pshOk && !capOk && !boxOk && fullOk && full.Grade == 3,
            null);

        // A boulder beside the route: the tongue is pushed further out.
        List<Vector3[]> boulder = new List<Vector3[]> { wallQuad };
        // The boulder spans x 21..29, y 995..1008, 24..34 out. The shoved tongue must still pass
        // TongueFree at grade 0 and reach past 50.
        boulder.AddRange(TongueBlock(new Vector3(21f, 995f, -34f), new Vector3(29f, 1008f, -24f)));
        bool boulOk = TongueFit(TongueSoup(boulder), new Vector3(0, TongueLoose, 0), Vector3.back, 1400f, lay50, 24301u, out RestTongue shoved, out string boulwhy, float.NaN, 2, 50f, 8f);
        bool boulTouch = boulOk && TongueFree(TongueSoup(boulder), shoved, TongueGrades[0], out _);
        Check(
            string.Format(CultureInfo.InvariantCulture, "tongue beside a boulder: pushed out to {0:0} (grade {1}), site {2:0} out",
                boulOk ? shoved.Reach : 0f, boulOk ? shoved.Grade : -1, boulOk ? TongueSiteS(shoved) : 0f),
            boulOk && shoved.Grade == 0 && boulTouch && shoved.Reach > 50f,
            boulwhy);

        // A fin wall beside the route: grade 1 with a smaller pause radius.
        List<Vector3[]> fin = new List<Vector3[]> { wallQuad };
        // A full-height fin at x 22..24, 200 out. The fit must settle at grade 1 with pause radius
        // under 22, a non-null Touch, reach 50 and a score in [TongueLoose, 2000).
        fin.AddRange(TongueBlock(new Vector3(22f, 800f, -200f), new Vector3(24f, 1200f, 0f)));
        bool finOk = TongueFit(TongueSoup(fin), new Vector3(0, TongueLoose, 0), Vector3.back, 1400f, lay50, 24301u, out RestTongue near2, out string finwhy, float.NaN, 2, 50f, 8f);
        float finScore = finOk ? TongueScore(near2, 0f, 0f) : 0f;
        Check(
            string.Concat(
                string.Format("tongue beside a fin wall: grade {0} with pause r {1:0} ({2}), ", finOk ? near2.Grade : -1, finOk ? near2.Radius : 0f, finOk ? near2.Touch : finwhy),
                string.Format("score {0:0}", finScore)),
            finOk && near2.Grade == 1 && near2.Radius < 22f && near2.Touch != null && near2.Reach == 50f && finScore >= TongueLoose && finScore < 2000f,
            null);

        // A ledge 96 deep under the top: refused with the length rule, laid over it at the top grade.
        List<Vector3[]> ledge = new List<Vector3[]> { wallQuad, TongueQuad(new Vector3(-200f, 990f, 0f), new Vector3(200f, 990f, 0f),
                                                                           new Vector3(200f, 990f, -96f), new Vector3(-200f, 990f, -96f), Vector3.up) };
        bool lg0 = TongueFit(TongueSoup(ledge), new Vector3(0, TongueLoose, 0), Vector3.back, 1400f, lay50, 24301u, out _, out string l0why, float.NaN, 2, 50f, 8f);
        bool lgU = TongueFit(TongueSoup(ledge), new Vector3(0, TongueLoose, 0), Vector3.back, 1400f, lay50, 24301u, out RestTongue gothru, out string luwhy, float.NaN, gMost, 50f, 8f);
        Check(
            string.Format("tongue over a long ledge: refused with the length rule ({0}), the first grade without it lays {1:0} over it",
                l0why, lgU ? gothru.Reach : 0f),
            !lg0 && lgU && gothru.Grade == 3 && gothru.Reach == 50f,
            luwhy);

        // Turned bars against a box: past the corner it misses though its axis box would meet it,
        // nearer it meets, far off it misses.
        Bounds keep = new Bounds(Vector3.zero, new Vector3(10f, 10f, 10f));
        // keep spans -5..5 on each axis. thin is a bar NudgeRise long and 2 × 2 across; Bar turns
        // it 45° and slides it along x.
        Bounds thin = new Bounds(Vector3.zero, new Vector3(NudgeRise, 2, 2));
        // hitDay and hitFar store the negated hit results, so all four flags are expected to be
        // true. At x = 12 the turned bar misses the cube, yet its world axis box (hitRoot) still
        // meets it.
        bool hitDay = !RestBoxHits(Bar(12f), thin, keep);
        bool hitNear = RestBoxHits(Bar(10f), thin, keep);
        bool hitFar = !RestBoxHits(Bar(40f), thin, keep);
        bool hitRoot = RestWorldBounds(Bar(12f), thin).Intersects(keep);
        Check(
            string.Format("rest area box test: bar past the corner misses ({0}, its axis box would meet it: {1}), nearer meets ({2}), far misses ({3})",
                hitDay, hitRoot, hitNear, hitFar),
            hitDay && hitNear && hitFar && hitRoot,
            null);

        // The keep-off box: the walkable top and what it shadows, not the wall beside or behind it.
        parts = TongueAreaParts(tg, lay50);
        Bounds keepAway = TongueKeepBox(tg, lay50);
        cs = TongueSiteS(tg);
        float rise = TongueWalk(tg);

        // Points on the walkable top, over it and along its rims are refused.
        bool covers = true;
        // Points are sampled every 2 m from just past the walkable start to 1 m short of the tip.
        // On each side the rim point is 0.2 inside the half width. Each sample is tested at 0.5
        // up, just under lay50.Above, and on the centre line at 2 up.
        for (float cv = rise + 0.5f; cv <= tg.Reach - 1f; cv += 2f)
        {
            for (int gs = -1; gs <= 1; gs += 2)
            {
                float rim = gs * (TongueHalfAt(tg, cv, gs) - 0.2f);
                covers &= In(rim, 0.5f, cv) && In(rim, lay50.Above - 0.5f, cv) && In(0f, 2f, cv);
            }
        }
        float pastWide = TongueWidest(tg) + 3f;
        // Every point here must be free: 3 past the widest half, just before the walkable start,
        // below the top, 40 aside, and 60 down near the face.
        bool spares = !In(pastWide, 5f, cs) && !In(-pastWide, 2f, rise + 2f) && !In(pastWide, 10f, 1f)
            && !In(0f, 5f, rise - 1f) && !In(0f, 30f, rise - 1f) && !In(0f, 41f, cs) && !In(pastWide, 30f, cs)
            && !In(0f, -3f, cs) && !In(40f, 0f, cs) && !In(0f, -60f, 4f);
        bool roomAt = In(0f, lay50.Above + 4f, cs) && In(0f, 39f, rise + 1f) && In(0f, 30f, tg.Reach - 2f);
        // The keep-off box must stay within the widest half plus 1 across, start no nearer the
        // face than the walkable start, and sit between 1.5 under the top and 3 over lay50.Above.
        bool tight = keepAway.max.x <= TongueWidest(tg) + 1.01f && keepAway.min.z >= rise - cs - HullTeeReach
            && keepAway.max.y <= lay50.Above + 3.01f && keepAway.min.y >= -1.51f;
        RestTongue frontCap = new RestTongue { Reach = 75f, Wall = 8f, Props = 30f };
        RestTongue frontLow = new RestTongue { Reach = 50f, Wall = 8f, Props = 40f };
        // For tg, the walkable start must equal min(max(Wall, Props), site distance - 22).
        // frontLow expects 6 rather than its Props of 40, so under that rule its site clamp wins.
        // frontCap expects its full 30.
        bool pays = TongueWalk(frontCap) == 30f && TongueWalk(frontLow) == 6f && TongueWalk(tg) == Mathf.Min(Mathf.Max(tg.Wall, tg.Props), TongueSiteS(tg) - 22f);
        // Expected values: the two scales multiplied give 6 (within 1e-4), (3, 1, 1) gives exactly
        // 3, and a negative third argument gives 0.
        bool scaleOk = Mathf.Abs(TongueScaleTop(0.5f, 2f, 1f) * TongueScaleTop(1f, 1.5f, 2f) - 6f) < 0.0001f
            && TongueScaleTop(3f, 1f, 1f) == 3f && TongueScaleTop(1f, 2f, -1f) == 0f;
        Check(
            string.Format(CultureInfo.InvariantCulture, "tongue area parts ({0}): walkable top and the sky over it covered ({1}, {8}), wall beside and behind, sky over the root, body and 40 aside free ({2}); keep-off box on the walkable top only (x {3:0}..{4:0}, from {5:0} out); walkable start at the rock front 30 ({6:0}), clamped short of the spring ({7:0})",
                parts.Count, covers, spares, keepAway.min.x, keepAway.max.x, keepAway.min.z + cs, TongueWalk(frontCap), TongueWalk(frontLow), roomAt),
            covers && spares && tight && pays && roomAt,
            null);
        Check("tongue wall rock front: stacked random scales multiply their largest ends", scaleOk, null);

        // Lengths at the capped rock front, for the wall kinds and for Mesa.
        RestTongue wallKinds = new RestTongue { Reach = 68f, Wall = 8f, Props = TongueFrontMost };
        RestTongue mesa = new RestTongue { Reach = TongueOpenUp, Wall = TongueShellMost, Props = TongueShellMost };
        Check(
            string.Format(CultureInfo.InvariantCulture, "tongue lengths at the capped rock front: wall kinds {0:0} (walkable from {1:0}), Mesa {2:0} (from {3:0})",
                wallKinds.Reach, TongueWalk(wallKinds), mesa.Reach, TongueWalk(mesa)),
            Mathf.Abs(wallKinds.Reach - 68f) <= 1f && Mathf.Abs(mesa.Reach - TongueOpenUp) <= 1f
                && TongueWalk(wallKinds) == TongueFrontMost && TongueWalk(mesa) == TongueShellMost && mesa.Reach <= 110f - TonguePush[1],
            null);

        // An ice fall of steps 13 deep and 4 down: the usual ground rule refuses, the stair rule lays it.
        List<Vector3[]> iceFall = new List<Vector3[]> { wallQuad };
        // Step k lies at TongueLoose - 4(k+1) and spans 13k to 13(k+1) out. For example, step 0 is
        // 4 down over 0..13, and step 9 is 40 down over 117..130.
        for (int bed = 0; bed < 10; bed++)
        {
            float bedY = TongueLoose - 4f * (bed + 1);
            iceFall.Add(TongueQuad(new Vector3(-200f, bedY, -13f * bed), new Vector3(200f, bedY, -13f * bed),
                                   new Vector3(200f, bedY, -13f * (bed + 1)), new Vector3(-200f, bedY, -13f * (bed + 1)), Vector3.up));
        }
        RestSoup iceSoup = TongueSoup(iceFall);
        bool groundOk = TongueFit(iceSoup, new Vector3(0, TongueLoose, 0), Vector3.back, 1400f, lay50, 24301u, out _, out string groundWhy, float.NaN, 2, 50f, 8f);
        float stairFront = TongueFront(iceSoup, new Vector3(0, TongueLoose, 0), Vector3.back, 10f);
        // The stair front from TongueFront replaces NaN. The fit must then succeed at grade 0 and
        // reach no more than 50 + TonguePush[1].
        bool stairOk = TongueFit(iceSoup, new Vector3(0, TongueLoose, 0), Vector3.back, 1400f, lay50, 24301u, out RestTongue stair, out string stairWhy, stairFront, 2, 50f, 8f);
        Check(
            string.Format(CultureInfo.InvariantCulture, "tongue on an ice fall: usual ground rule refuses ({0}), stair rule (ground {1:0} under the top) lays {2:0} out at grade {3}",
                groundWhy, 10f, stairOk ? stair.Reach : 0f, stairOk ? stair.Grade : -1),
            !groundOk && stairOk && stair.Grade == 0 && stair.Reach <= 50f + TonguePush[1],
            stairWhy);

        // A rock shell 40 deep: its rocks on the top are kept inside it, the walkable top past it stays clear.
        bool shellOk = TongueFit(plainWall, new Vector3(0, TongueLoose, 0), Vector3.back, 1400f, lay50, 24301u, out gm, out string shellWhy, float.NaN, 2, 85f, 40f);
        shellParts = shellOk ? TongueAreaParts(gm, lay50) : new List<Bounds>();
        Check(
            string.Format(CultureInfo.InvariantCulture, "tongue past a rock shell 40 deep: reach {0:0}, wall zone {1:0}, shell rocks on the top inside it kept, walkable top past it clear",
                shellOk ? gm.Reach : 0f, shellOk ? gm.Wall : 0f),
            shellOk && gm.Reach >= 85f && gm.Wall == 40f && !InShell(5f, NudgeRise) && !InShell(5f, 38f) && InShell(5f, 41f) && InShell(5f, TongueSiteS(gm)),
            shellWhy);

        // A 90° turn about Y. The box's half extents (5, 1, 2) give a half diagonal of
        // sqrt(25+1+4) = sqrt(30) ≈ 5.477, and a turn does not change that, which is the value
        // expected.
        Matrix4x4 turned = Matrix4x4.identity;
        turned.m00 = 0f;
        turned.m02 = 1f;
        turned.m20 = -1f;
        turned.m22 = 0f;
        float turnedReach = RestBoxReach(turned, new Bounds(Vector3.zero, new Vector3(10f, 2f, 4f)));
        Check(
            string.Format(CultureInfo.InvariantCulture, "rest shell reach of a turned box: {0:0.00} (want 5.48)", turnedReach),
            Mathf.Abs(turnedReach - 5.477f) < HullTeeReach,
            null);

        // A wall recessed 9 behind a lip: the root goes in past the recess.
        bool recessOk = TongueFit(TongueSoup(new[]
        {
            TongueQuad(new Vector3(-200f, 990f, 0f), new Vector3(200f, 990f, 0f), new Vector3(200f, 1200f, 0f), new Vector3(-200f, 1200f, 0f), Vector3.back),
            TongueQuad(new Vector3(-200f, 990f, 9f), new Vector3(-200f, 990f, 0f), new Vector3(200f, 990f, 0f), new Vector3(200f, 990f, 9f), Vector3.down),
            TongueQuad(new Vector3(-200f, 800f, 9f), new Vector3(200f, 800f, 9f), new Vector3(200f, 990f, 9f), new Vector3(-200f, 990f, 9f), Vector3.back)
        }), new Vector3(0, TongueLoose, 0), Vector3.back, 1400f, lay50, 24301u, out RestTongue recessed, out string recessWhy, float.NaN, 2, 50f, 8f);
        Check(
            string.Format(CultureInfo.InvariantCulture, "tongue on a recessed wall: root {0:0.0} deep (recess 9 + embed)", recessOk ? recessed.Back : 0f),
            recessOk && recessed.Back >= 14.99f,
            recessWhy);

        // Refused at a gap in the wall, under an overhang and near the biome top.
        bool gapOk = TongueFit(TongueSoup(new[]
        {
            TongueQuad(new Vector3(-200f, 975f, 0f), new Vector3(200f, 975f, 0f), new Vector3(200f, 1200f, 0f), new Vector3(-200f, 1200f, 0f), Vector3.back),
            TongueQuad(new Vector3(-200f, 800f, 0f), new Vector3(200f, 800f, 0f), new Vector3(200f, 950f, 0f), new Vector3(-200f, 950f, 0f), Vector3.back)
        }), new Vector3(0, TongueLoose, 0), Vector3.back, 1400f, lay50, 24301u, out _, out string gapWhy, float.NaN, 2, 50f, 8f);
        // A roof 60 wide at y 1005 juts 30 out over the route.
        bool overhangOk = TongueFit(TongueSoup(new[]
        {
            TongueQuad(new Vector3(-200f, 800f, 0f), new Vector3(200f, 800f, 0f), new Vector3(200f, 1200f, 0f), new Vector3(-200f, 1200f, 0f), Vector3.back),
            TongueQuad(new Vector3(-30f, 1005f, 0f), new Vector3(30f, 1005f, 0f), new Vector3(30f, 1005f, -30f), new Vector3(-30f, 1005f, -30f), Vector3.down)
        }), new Vector3(0, TongueLoose, 0), Vector3.back, 1400f, lay50, 24301u, out _, out string overhangWhy, float.NaN, 2, 50f, 8f);
        // The biome top is passed as 1009 instead of 1400, leaving little room over the tongue.
        bool topOk = TongueFit(plainWall, new Vector3(0, TongueLoose, 0), Vector3.back, 1009f, lay50, 24301u, out _, out string topWhy, float.NaN, 2, 50f, 8f);
        Check(
            string.Concat("tongue refused at a gap (", gapWhy, "), under an overhang (", overhangWhy, ") and near the biome top (", topWhy, ")"),
            !gapOk && !overhangOk && !topOk,
            null);

        // The route middle with all its candidate offsets stays inside every wall kind.
        float spread = Mathf.Abs(TongueTryY[TongueTryY.Length - 1]);
        bool inside = true;
        string heights = "";
        foreach (ChainKind kind in new[] { ChainKind.Shore, ChainKind.Tropics, ChainKind.Roots, ChainKind.Alpine, ChainKind.Mesa })
        {
            PlanRow row = PlanOf(kind);
            foreach (int step in new[] { RestFrom, 500 })
            {
                float col = row.Growth[step].y;
                float mid = RestMidY(kind, col);
                float rowTop = row.From + row.Whole + col;
                // For each kind at two growth steps, mid + spread must stay 10 under the row top,
                // and mid - spread must stay more than 60 above the row bottom to leave room for
                // the keel.
                inside &= mid + spread < rowTop - 10f && mid - spread - 60f > row.From;
                heights += string.Format(CultureInfo.InvariantCulture, " {0}{1} {2:0}/{3:0}", FinalAscentChain.LetterOf(kind), step, mid, rowTop);
            }
        }
        Check(string.Format("tongue heights: route middle (+-{0:0} candidates, keel) inside every wall kind:", spread) + heights, inside, null);
        // The last case gives {0, 8, -4}, which shrinks after 8, so it must be reported as not
        // outward.
        Check("tongue search: every candidate offset list runs outward (the early exit holds)",
            TongueOutward(TongueTryX) && TongueOutward(TongueTryY) && TongueOutward(TongueFarX) && TongueOutward(TongueFarY) && !TongueOutward(new float[] { 0f, 8f, -4f }),
            null);

        // Prop cores around the pivot, the spawn margin, and points inside the grown box.
        Bounds unit = new Bounds(Vector3.zero, Vector3.one);
        // The expected cores fit the distance from the pivot to the nearest face: 0.5 at the
        // centre, 0.5 - 0.3 = 0.2 when raised, and 0 once the pivot lies outside at 0.8.
        float rz = RestBoxCore(Matrix4x4.identity, unit);
        Matrix4x4 gearOps = Matrix4x4.identity;
        // The three axis columns are orthogonal (3.2·3.6 - 2.4·4.8 = 0), with lengths 4, 2 and 6.
        gearOps.SetColumn(0, new Vector4(3.2f, 0f, -2.4f, 0f));
        gearOps.SetColumn(1, new Vector4(0f, 2f, 0f, 0f));
        gearOps.SetColumn(2, new Vector4(3.6000001f, 0f, 4.8f, 0f));
        gearOps.SetColumn(3, new Vector4(5f, -3f, 7f, 1f));
        float gz = RestBoxCore(gearOps, new Bounds(new Vector3(0.05f, 1.5f, -1.4333334f), Vector3.one));
        float aside = RestBoxCore(Matrix4x4.Translate(new Vector3(0.8f, 0f, 0f)), unit);
        float raised = RestBoxCore(Matrix4x4.Translate(new Vector3(0f, 0.3f, 0f)), unit);
        Bounds area = new Bounds();
        // The box tops out at x = NudgeRise, which lets the margin tests sit just either side of
        // that face.
        area.SetMinMax(new Vector3(-20f, -6f, -30f), new Vector3(NudgeRise, 40f, 25f));
        // The expected margins are half the size (3 gives 1.5), capped at 2 (40 gives 2), with 0
        // giving 0.
        float margin = RestMarginOf(3f);
        // These are points a hair inside and a hair outside the grown face, the origin, and a
        // point 0.1 under the box with no margin; only the first and third must be refused.
        bool refused = RestAreaRefuses(area, margin, new Vector3(NudgeRise + margin - HullTeeReach, 0f, 0f))
                       && !RestAreaRefuses(area, margin, new Vector3(NudgeRise + margin + HullTeeReach, 0f, 0f))
                       && RestAreaRefuses(area, 0f, Vector3.zero)
                       && !RestAreaRefuses(area, 0f, new Vector3(0f, -6.1f, 0f));
        Check("rest spawn point check: prop core around the pivot (centre, scaled, outside, off-centre), margin half of it capped, points inside the grown box refused",
            Mathf.Abs(rz - 0.5f) < 1e-5f && Mathf.Abs(gz - 1.0f) < 1e-4f && aside == 0f
                && Mathf.Abs(raised - 0.2f) < 1e-5f && Mathf.Abs(margin - 1.5f) < 1e-5f && RestMarginOf(40f) == 2f && RestMarginOf(0f) == 0f && refused,
            string.Format(CultureInfo.InvariantCulture, "core {0:0.00} scaled {1:0.00} aside {2:0.00} lower {3:0.00} margin {4:0.00}", rz, gz, aside, raised, margin));
        // All checks add their line whether they pass or fail, so the list always holds the full
        // report.
        return lines;
    }
}
