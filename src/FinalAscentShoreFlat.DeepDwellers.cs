/*
 * Plans and animates the creatures that live on the canyon floor, all derived from the canyon's
 * seed. CanyonDeepPlan first lays tube-worm clumps around the hot springs through DeepTubes. It
 * then places each free kind with DeepPick, testing against the keep-off discs from DeepKeepOffs
 * and the discs already taken, and DeepMake rolls each creature's size, speed and lift. DeepPose
 * later turns a planned creature and a time into a position, heading, gait phase and stride, and
 * several kinds trace the figure-eight from DeepLoop. CanyonDeepSelfTest replans every test size
 * over four seeds and checks determinism, counts and placement.
 */
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.UI;

namespace TrueFinalAscent {
internal static partial class FinalAscentShoreFlat {
    /// <summary>
    /// The count is the kind's rate times the floor area in DeepAreaUnit units, rounded, but never
    /// below the kind's DeepLeast. For example, a product of 4.3 gives 4, unless that kind's
    /// minimum is higher.
    /// </summary>
    internal static int CanyonDeepCount(DeepKind kind, float area) =>
        Mathf.Max(DeepLeast[(int)kind],
            Mathf.RoundToInt(DeepRate[(int)kind] * area / DeepAreaUnit));

    /// <summary>The canyon floor's dwellers: tube worms in clumps around each hot spring, then
    ///   the free kinds one at a time, their counts scaled by the floor's area. Each free
    ///   dweller is placed clear of the keep-offs and of those already placed; the ground
    ///   kinds also need a gentle enough floor.</summary>
    internal static List<DeepDweller> CanyonDeepPlan(Layout lay) {
        List<DeepDweller> all = new List<DeepDweller>();
        // With no layout or no canyon the result is an empty list, which the self-test's emptyOk
        // check expects.
        Canyon c = lay != null ? lay.Canyon : null;
        if (c == null) return all;

        // The keep-offs are built once, while taken grows with each placed pick so that later
        // picks keep clear of earlier ones.
        List<Vector4> keep = DeepKeepOffs(lay);
        List<Vector4> taken = new List<Vector4>();
        float area = CanyonDeepArea(c);
        // s0 is the root that every further draw is mixed from, so the same canyon seed always
        // replays the same plan.
        uint s0 = FinalAscentSummitScree.Mix(c.Seed, 0xDEE9, 0);

        // Tubes in clumps around each spring first.
        DeepTubes(c, s0, all);

        // Free dwellers, one kind at a time.
        for (int kind = 0; kind < 6; kind++) {
            DeepKind dk = (DeepKind)kind;
            if (dk == DeepKind.TubeWorm) continue;
            int n = CanyonDeepCount(dk, area);
            for (int j = 0; j < n; j++) {
                // The seed depends only on the kind and the index, so a pick that fails does not
                // shift the draws of the picks after it.
                uint s = FinalAscentSummitScree.Mix(s0, (uint)(kind + 1), (uint)j);
                               float range = DeepRangeOf(dk, s);        // own clearance, kept so
                               // Kind 0 adds 2.2 to its clearance because that is the largest
                               // offset of a family member from the pick (off is at most 2.2). The
                               // whole family therefore sits inside the cleared disc.
                               float clear = kind == 0 ? range + 2.2f : range; // the kinds stay apart
                Vector2 at;
                // Jellies and dumbos hover, so only the other kinds pass ground = true and get the
                // floor-slope test.
                if (!DeepPick(c, s, clear, dk != DeepKind.Jelly && dk != DeepKind.Dumbo,
                        keep, taken, out at)) continue; // too tight: that one drops away
                               // Only x, z and the radius are read back by DeepPick; the 0 in y is
                               // never used.
                               taken.Add(new Vector4(at.x, 0f, at.y, clear)); // clear wide enough to keep the kinds apart
                if (kind == 0) {
                    // The family: two or three spread round the picked spot.
                    int ext = 2 + (FinalAscentSummitScree.Roll(s, 9) >= 0.5f ? 1 : 0);
                    for (int e = 0; e < ext; e++) {
                        uint se = FinalAscentSummitScree.Mix(s, 0x150, (uint)e);
                        // Members sit at evenly spaced sectors, each nudged by up to 0.4 of a
                        // sector. For example, with ext = 3, e = 1 and a roll of 0.5, the angle is
                        // 2π·1.2/3 = 0.8π.
                        float ang = Mathf.PI * 2f * (e + 0.4f * FinalAscentSummitScree.Roll(se, 1)) / ext;
                        float off = 2.2f * Mathf.Lerp(0.5f, 1f, FinalAscentSummitScree.Roll(se, 2));
                        Vector2 cat = at + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * off;
                        all.Add(DeepMake(c, dk, cat, se, range));
                    }
                } else {
                    all.Add(DeepMake(c, dk, at, s, range));
                }
            }
        }
        // Index follows list order, so the tube worms take the lowest indices, followed by the
        // free kinds in kind order.
        for (int i = 0; i < all.Count; i++) all[i].Index = i;
        return all;
    }

    /// <summary>
    /// Range is both a creature's clearance in DeepPick and the size of the loop it wanders in
    /// DeepPose. Tripods and any other kind fall to the fixed 0.6, and tripods never leave home.
    /// </summary>
    private static float DeepRangeOf(DeepKind kind, uint s) {
        float r = FinalAscentSummitScree.Roll(s, 3);
        switch (kind) {
            case DeepKind.Isopod: return Mathf.Lerp(2.5f, 4f, r);
            case DeepKind.Spider: return Mathf.Lerp(2f, 3.2f, r);
            case DeepKind.Dumbo: return Mathf.Lerp(3.5f, 5.5f, r);
            case DeepKind.Jelly: return Mathf.Lerp(3f, 6f, r);
            default: return 0.6f; // a nominal clearance
        }
    }

    private static DeepDweller DeepMake(Canyon c, DeepKind kind, Vector2 at, uint s, float range) {
        // Roll slots 4 to 8 are separate from slot 3, which DeepRangeOf uses, and from slot 11,
        // which DeepPose uses, so the traits do not correlate with range or phase.
        float r1 = FinalAscentSummitScree.Roll(s, 4), r2 = FinalAscentSummitScree.Roll(s, 5), r3 = FinalAscentSummitScree.Roll(s, 6);
        // Home sits on CanyonFloorAt at the spot. Hue is clamped with Min so that a roll of
        // exactly 1 still yields 2 and never 3.
        DeepDweller d = new DeepDweller {
            Kind = kind, Home = new Vector3(at.x, CanyonFloorAt(c, at.x, at.y), at.y),
            Seed = s, Range = range, Yaw = Mathf.PI * 2f * r1,
            Hue = Mathf.Min(2, (int)(3f * FinalAscentSummitScree.Roll(s, 7))),
        };
        switch (kind) {
            case DeepKind.Isopod:
                d.Size = Mathf.Lerp(0.85f, 1.2f, r2); d.Speed = Mathf.Lerp(0.1f, 0.16f, r3);
                break;
            case DeepKind.Spider:
                d.Size = Mathf.Lerp(0.85f, 1.15f, r2); d.Speed = Mathf.Lerp(0.12f, 0.2f, r3);
                break;
            // Tripods set no Speed, and none is needed because DeepPose keeps them fixed at Home.
            case DeepKind.Tripod:
                // Facing along the stream's axis, set by the flow direction.
                d.Size = Mathf.Lerp(0.85f, 1.15f, r2);
                // The base yaw is π when FlowDir is positive and 0 otherwise, plus up to ±0.44 rad
                // of spread.
                d.Yaw = ((c.FlowDir > 0 ? Mathf.PI : 0f)) + Mathf.Lerp(-0.44f, 0.44f, r1);
                break;
            case DeepKind.Dumbo:
                d.Size = Mathf.Lerp(0.9f, 1.25f, r2); d.Speed = Mathf.Lerp(0.18f, 0.28f, r3);
                d.Lift = Mathf.Lerp(1.4f, 2.6f, FinalAscentSummitScree.Roll(s, 8));
                break;
            case DeepKind.Jelly:
                d.Size = Mathf.Lerp(0.8f, 1.3f, r2); d.Speed = Mathf.Lerp(0.05f, 0.1f, r3);
                d.Lift = Mathf.Lerp(1.2f, 3.8f, FinalAscentSummitScree.Roll(s, 8));
                break;
        }
        return d;
    }

    // Tube worms: two or three clumps around each hot spring, each clump clear of the spring's
    // rocks, 4-7 tubes per clump with the middle one a touch taller, set on CanyonFloorAt.
    private static void DeepTubes(Canyon c, uint seed, List<DeepDweller> all) {
        // spring counts hot springs only, not slots, so each spring gets its own seed and a dense
        // Spring tag.
        int spring = 0;
        for (int k = 0; k < c.Slots.Count; k++) {
            CanyonSlot h = c.Slots[k];
            if (h.Kind != CanyonSlotKind.HotSpring) continue;
            List<Vector4> rocks = CanyonSpringRocks(h);
            uint s0 = FinalAscentSummitScree.Mix(seed, 0x70BE, (uint)spring);
            int clumps = 2 + (FinalAscentSummitScree.Roll(s0, 1) >= 0.5f ? 1 : 0);
            // yi rotates each spring's ring of clumps so that clumps at different springs are not
            // all at the same angles.
            float yi = Mathf.PI * 2f * FinalAscentSummitScree.Roll(s0, 2);
            for (int ci = 0; ci < clumps; ci++) {
                uint sc = FinalAscentSummitScree.Mix(s0, 0xC1, (uint)ci);
                Vector2 cat = Vector2.zero;
                bool clear = false;
                // Each of up to 8 tries picks the clump's own sector, jittered by up to half a
                // sector, at 2.75–3.4 from the spring's centre. A try is kept once it is at least
                // 0.95 from every rock.
                for (int i = 0; i < 8 && !clear; i++) { // clear of the rocks
                    uint t = FinalAscentSummitScree.Mix(sc, 7u, (uint)i);
                    float a = yi + Mathf.PI * 2f * (ci + 0.5f * FinalAscentSummitScree.Roll(t, 1)) / clumps;
                    float d = Mathf.Lerp(2.75f, 3.4f, FinalAscentSummitScree.Roll(t, 2));
                    cat = new Vector2(h.At.x + Mathf.Cos(a) * d, h.At.z + Mathf.Sin(a) * d);
                    clear = DeepClearOfRocks(rocks, cat, 0.95f);
                }
                // A dropped clump can leave a spring with fewer than 4 tubes, which the
                // self-test's tubes-per-spring check would report.
                if (!clear) continue; // everything drawn too close: drop this clump
                int n = 4 + (int)(4f * FinalAscentSummitScree.Roll(sc, 3));          // 4..7 per clump
                // The roll can reach 1, giving 4 + 4 = 8, so the cap holds the count at 7. A roll
                // of 0.6, for example, gives 6.
                n = Mathf.Min(n, 7);
                for (int j = 0; j < n; j++) {
                    uint s = FinalAscentSummitScree.Mix(sc, 0x7B0, (uint)j);
                    float a = Mathf.PI * 2f * FinalAscentSummitScree.Roll(s, 1);
                    // Tube 0 stands at the clump centre. The others use the square root of a roll,
                    // so they spread evenly over a disc of radius 0.45 instead of crowding the
                    // middle.
                    float d = j == 0 ? 0f : 0.45f * Mathf.Sqrt(FinalAscentSummitScree.Roll(s, 2));
                    Vector2 at = cat + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * d;
                    all.Add(new DeepDweller {
                        Kind = DeepKind.TubeWorm,
                        Home = new Vector3(at.x, CanyonFloorAt(c, at.x, at.y), at.y),
                        Size = Mathf.Lerp(0.7f, 1.25f, FinalAscentSummitScree.Roll(s, 3)) * (j == 0 ? 1.1f : 1f), // taller at the middle
                        Yaw = Mathf.PI * 2f * FinalAscentSummitScree.Roll(s, 4), Seed = s, Spring = spring,
                    });
                }
            }
            spring++;
        }
    }

    /// <summary>
    /// Squared distances avoid a square root. Only the rocks' x and z are read, against the one
    /// clearance passed in.
    /// </summary>
    private static bool DeepClearOfRocks(List<Vector4> rocks, Vector2 at, float clear) {
        foreach (Vector4 r in rocks) {
            float dx = r.x - at.x, dz = r.z - at.y;
            if (dx * dx + dz * dz < clear * clear) return false;
        }
        return true;
    }

    /// <summary>Keep-off discs (x, y, z, radius) the free dwellers must clear: hot springs,
    ///   wall-less or tier-3 slots (wider for whales and hulls by their size), the resident
    ///   anglers, the air sources that sit low over the floor, and the pillars, boulders and
    ///   spires.</summary>
    private static List<Vector4> DeepKeepOffs(Layout lay) {
        // Each disc's w is the radius a free dweller's spot must keep from its x, z, with the
        // dweller's own clearance added in DeepPick.
        Canyon c = lay.Canyon;
        List<Vector4> g = new List<Vector4>();
        for (int k = 0; k < c.Slots.Count; k++) {
            CanyonSlot s = c.Slots[k];
            if (s.Kind == CanyonSlotKind.HotSpring) {
                g.Add(new Vector4(s.At.x, s.At.y, s.At.z, 6f));
            } else if (s.Wall < 0 || s.Tier == 3) {
                // A hull's keep-off grows with its size.
                float big = s.Kind == CanyonSlotKind.Whale ? 0.6f * s.Size
                          : s.Kind == CanyonSlotKind.Hull ? s.Size : 0f;
                // For example, a hull of size 4 keeps 9, and a whale of the same size keeps 7.4;
                // any other open-wall or tier-3 slot keeps 5.
                g.Add(new Vector4(s.At.x, s.At.y, s.At.z, 5f + big));
            }
        }
        foreach (CanyonAngler a in CanyonAnglersOf(lay))
            g.Add(new Vector4(a.Home.x, a.Home.y, a.Home.z, 10f));
        foreach (Vector4 a in CanyonAirSources(lay))
            // Only air sources low enough over the floor.
            if (a.y - CanyonFloorAt(c, a.x, a.z) < 2f * a.w + 6f) g.Add(new Vector4(a.x, a.y, a.z, a.w + 6f));
        // Floor landmarks: pillars, boulders (to their widest), spires.
        foreach (var p in c.Pillars) g.Add(new Vector4(p.Foot.x, p.Foot.y, p.Foot.z, p.R0 + 3f));
        foreach (var b in c.Boulders) g.Add(new Vector4(b.C.x, b.C.y, b.C.z, Mathf.Max(b.R.x, b.R.z) + 2f));
        foreach (var sp in c.Spires) g.Add(new Vector4(sp.Foot.x, sp.Foot.y, sp.Foot.z, sp.R0 + 2f));
        return g;
    }

    private static bool DeepPick(Canyon c, uint s, float clear, bool ground,
            List<Vector4> keep, List<Vector4> taken, out Vector2 at) {
        // There are 48 draws. The first 24 use the full radii and a slope limit of 0.5, while the
        // last 24 scale every radius by 0.7 and allow slopes up to 0.5/0.7 ≈ 0.71.
        for (int a = 0; a < 48; a++) {
            uint t = FinalAscentSummitScree.Mix(s, 0x91C, (uint)a);
            float f = a < 24 ? 1f : 0.7f; // the last stretch draws tighter before it gives up
            // x stays at least the clearance inside ±CanyonShowHalf, and z spans Zn to Zf.
            float x = Mathf.Lerp(-CanyonShowHalf + clear, CanyonShowHalf - clear, FinalAscentSummitScree.Roll(t, 1));
            float z = Mathf.Lerp(c.Zn, c.Zf, FinalAscentSummitScree.Roll(t, 2));
            at = new Vector2(x, z);
            float leanMax = CanyonLeanAt(c, x) + 18f + clear; // nothing over the rim
            // The spot must lie deeper than the lean plus 18 plus the clearance into the floor by
            // CanyonD, which is the same form of test as DeepOnFloor.
            if (CanyonD(c, x, z) > -leanMax) continue; // afloat over a drop
            bool ok = true;
            foreach (Vector4 k in keep) { // the floor things it must clear
                float dx = k.x - x, dz = k.z - z, r = (k.w + clear) * f;
                if (dx * dx + dz * dz >= r * r) continue;
                ok = false; break;
            }
            foreach (Vector4 k in taken) { // a touch more than each kind keeps among its own
                // Between dwellers the gap is 7 more than the sum of both clearances. For example,
                // a taken disc of 4.2 and a new clearance of 3 need 14.2, or 9.94 on a late draw.
                float dx = k.x - x, dz = k.z - z, r = (7f + k.w + clear) * f;
                if (dx * dx + dz * dz < r * r) { ok = false; break; }
            }
            if (ok && ground) {
                // The floor under the spot and at six points round it, at the clearance.
                float smax = 0.5f / f; // the late draws accept a steeper floor
                ok = DeepSlope(c, x, z) <= smax;
                for (int u = 0; u < 6 && ok; u++) {
                    float ang = Mathf.PI * 2f * u / 6f;
                    // The six probes sit on the clearance circle, so the whole footprint, not just
                    // its centre, must be gentle.
                    ok = DeepSlope(c, x + Mathf.Cos(ang) * clear, z + Mathf.Sin(ang) * clear) <= smax;
                }
            }
            if (ok) return true;
        }
        // On failure the out value is zeroed, and callers skip the creature rather than use it.
        at = Vector2.zero;
        return false;
    }

    /// <summary>Slope of CanyonFloorAt, by central differences one metre each way.</summary>
    internal static float DeepSlope(Canyon c, float x, float z) {
        float dx = (CanyonFloorAt(c, x + 1f, z) - CanyonFloorAt(c, x - 1f, z)) * 0.5f;
        float dz = (CanyonFloorAt(c, x, z + 1f) - CanyonFloorAt(c, x, z - 1f)) * 0.5f;
        // The result is the gradient's magnitude, in metres of rise per metre; 0.5 means a 1-in-2
        // slope.
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>Where one dweller is at time t, its heading, the gait phase and the stride;
    ///   a pure function of the dweller and t.</summary>
    internal static void DeepPose(Canyon c, DeepDweller d, double t, out Vector3 pos, out Vector3 fwd,
            out float phase, out float stride) {
        // One per-creature offset shifts both the path and the gait, so creatures of a kind
        // neither walk nor step in unison.
        float ph = Mathf.PI * 2f * FinalAscentSummitScree.Roll(d.Seed, 11);
        switch (d.Kind) {
            case DeepKind.Isopod: {
                // A figure-eight round the home, on the floor.
                float s = Wrap(t * d.Speed / d.Range + ph);
                Vector2 p, dir;
                DeepLoop(d, s, 1f, out p, out dir);
                pos = new Vector3(p.x, CanyonFloorAt(c, p.x, p.y), p.y);
                fwd = new Vector3(dir.x, 0f, dir.y);
                phase = Wrap(t * 7.0 + ph);
                stride = 1f;
                break;
            }
            case DeepKind.Spider: {
                // Steps the other way round the loop: eased along for part of each cycle, then holds.
                const double hold = 0.6, hop = 5.0;
                double q = t / hop + ph;
                double cyc = Math.Floor(q);
                float frac = (float)(q - cyc);
                // Each 5 s cycle adds one unit to the parameter, eased over the first 60 %. Its
                // mean rate therefore matches hop·Speed/Range per second, like the continuous
                // walkers.
                float s01 = FinalAscentExitLip.Smooth(frac / (float)hold);
                float s = Wrap((cyc + s01) * hop * d.Speed / d.Range + ph);
                Vector2 p, dir;
                DeepLoop(d, s, -1f, out p, out dir);
                pos = new Vector3(p.x, CanyonFloorAt(c, p.x, p.y), p.y);
                fwd = new Vector3(dir.x, 0f, dir.y);
                bool moving = frac < hold;
                phase = Wrap(t * 4.0 + ph);
                // During the holding part of the cycle the stride drops to 0.12, so the gait
                // barely moves while the spider stands.
                stride = moving ? 1f : 0.12f;
                break;
            }
            case DeepKind.Tripod: {
                // Holds at home, the heading swaying slightly.
                pos = d.Home;
                // The sway adds at most ±0.08 rad to the rolled yaw; the tripod's position never
                // changes.
                float jit = 0.08f * Mathf.Sin(Wrap(t * 0.3695991352941177 + ph));
                fwd = new Vector3(Mathf.Cos(d.Yaw + jit), 0f, Mathf.Sin(d.Yaw + jit));
                phase = Wrap(t * 1.5 + ph);
                stride = 0.35f;
                break;
            }
            case DeepKind.Dumbo: {
                float s = Wrap(t * d.Speed / d.Range + ph);
                Vector2 p, dir;
                DeepLoop(d, s, 1f, out p, out dir);
                float bob = 0.3f * Mathf.Sin(Wrap(t * 1.1423973272727272 + ph));
                // Height is the floor at the current spot plus the rolled lift plus a ±0.3 bob, so
                // a dumbo follows the floor's shape.
                pos = new Vector3(p.x, CanyonFloorAt(c, p.x, p.y) + d.Lift + bob, p.y);
                fwd = new Vector3(dir.x, 0f, dir.y);
                phase = Wrap(t * 3.0 + ph);
                stride = 1f;
                break;
            }
            case DeepKind.Jelly: { // an ellipse round the home, the heading turning with it
                float s = Wrap(t * d.Speed / d.Range + ph);
                float cs = Mathf.Cos(s), sn = Mathf.Sin(s);
                float cy = Mathf.Cos(d.Yaw), si = Mathf.Sin(d.Yaw);
                // The ellipse's semi-axes are Range along the yaw and 0.6·Range across it, rotated
                // by Yaw and centred on Home.
                float lx = d.Range * cs, lz = 0.6f * d.Range * sn;
                float wx = d.Home.x + lx * cy - lz * si;
                float wz = d.Home.z + lx * si + lz * cy;
                float bob = 0.48000002f * Mathf.Sin(Wrap(t * 0.6981317 + ph));
                pos = new Vector3(wx, CanyonFloorAt(c, wx, wz) + d.Lift + bob, wz);
                // The heading is Yaw plus the ellipse parameter, so the jelly turns once per lap.
                fwd = new Vector3(Mathf.Cos(d.Yaw + s), 0f, Mathf.Sin(d.Yaw + s));
                phase = Wrap(t * 2.4166097307692307 + ph);
                stride = 1f;
                break;
            }
            default: { // tube worms stay at home
                pos = d.Home;
                fwd = new Vector3(Mathf.Cos(d.Yaw), 0f, Mathf.Sin(d.Yaw));
                phase = Wrap(t * 1.2 + ph);
                stride = 1f;
                break;
            }
        }
    }

    private static void DeepLoop(DeepDweller d, float s, float way,
            out Vector2 xz, out Vector2 dir) {
        // The local curve is x = R·cos s and z = 0.5·R·sin 2s, a figure-eight whose lobes reach ±R
        // along the yaw axis.
        float cs = Mathf.Cos(s), sn = Mathf.Sin(s);
        float c2 = Mathf.Cos(2f * s), s2 = Mathf.Sin(2f * s);
        float cy = Mathf.Cos(d.Yaw), si = Mathf.Sin(d.Yaw);
        float lx = d.Range * cs, lz = 0.5f * d.Range * s2;
        // These are the curve's derivatives; way = −1 reverses them, so the heading points along a
        // backwards traversal.
        float dlx = -d.Range * sn * way, dlz = d.Range * c2 * way;
        xz = new Vector2(d.Home.x + lx * cy - lz * si, d.Home.z + lx * si + lz * cy);
        Vector2 dd = new Vector2(dlx * cy - dlz * si, dlx * si + dlz * cy);
        // The tangent is rotated into the world like the position. If it is too short to
        // normalise, the heading falls back to the yaw direction.
        dir = dd.sqrMagnitude > 1e-8f ? dd.normalized : new Vector2(cy, si);
    }

    /// <summary>
    /// True when the spot lies deeper into the floor than the lean plus the margin, as CanyonD
    /// measures it.
    /// </summary>
    internal static bool DeepOnFloor(Canyon c, float x, float z, float margin) =>
        CanyonD(c, x, z) < -(CanyonLeanAt(c, x) + margin);

    internal static string CanyonDeepSummary(List<DeepDweller> plan) {
        int[] n = new int[6];
        // The labels assume enum order: isopod, tripod, spider, dumbo, tube worm, jelly.
        foreach (var d in plan) n[(int)d.Kind]++;
        return $"{n[0]} isopods, {n[1]} tripod fish, {n[2]} sea spiders, {n[3]} dumbo octopus, "
             + $"{n[4]} tube worms, {n[5]} deep jellies";
    }

    internal static void CanyonDeepSelfTest(Action<string, bool, string> check) {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        bool detOk = true, homesOk = true, groundOk = true, poseOk = true, bandOk = true, floatOk = true,
             pathOk = true, clearOk = true, springOk = true, countOk = true, emptyOk = true;
        string offDet = "", offHome = "", offBand = "", offFloat = "", offPath = "", offClear = "";
        string offSpring = "", offCount = "";
        float maxSlope = 0f, maxCost = 0f;
        var counts = new System.Text.StringBuilder();
        foreach (int size in DeepTestSizes) {
            var totals = new int[6];
            int have = 0;
            for (int seed = 0; seed < 4; seed++) {
                // Each size is tried with four seeds 7919 apart, starting at 0xDEE0.
                uint gs = 0xDEE0u + (uint)(seed * 7919);
                Layout lay = CanyonOnlyLayout(size, gs);
                Canyon deep = lay.Canyon;
                Stopwatch sw = Stopwatch.StartNew();
                List<DeepDweller> plan = CanyonDeepPlan(lay);
                // Only the first plan per seed is timed, and the slowest is reported.
                maxCost = Mathf.Max(maxCost, (float)sw.Elapsed.TotalMilliseconds);
                if (deep == null) { // no deep canyon: no inhabitants at all
                    emptyOk &= plan.Count == 0;
                    continue;
                }
                have++;
                // Determinism: a second pass from the same size and seed is the same life.
                List<DeepDweller> again = CanyonDeepPlan(CanyonOnlyLayout(size, gs));
                bool same = again.Count == plan.Count;
                for (int i = 0; same && i < plan.Count; i++) {
                    DeepDweller q = plan[i], r = again[i];
                    same = q.Kind == r.Kind && q.Home == r.Home && q.Size == r.Size && q.Yaw == r.Yaw
                        && q.Range == r.Range && q.Lift == r.Lift && q.Seed == r.Seed
                        && q.Spring == r.Spring && q.Hue == r.Hue;
                }
                if (!same && offDet.Length == 0) offDet = $"p{size} seed {seed}";
                detOk &= same;

                int[] nn = new int[6];
                foreach (var d in plan) nn[(int)d.Kind]++;
                float area = CanyonDeepArea(deep);
                int nsprings = 0;
                foreach (var h in deep.Slots)
                    if (h.Kind == CanyonSlotKind.HotSpring) nsprings++;
                for (int k = 0; k < 6; k++) {
                    totals[k] += nn[k];
                    DeepKind dk = (DeepKind)k;
                    if (dk == DeepKind.TubeWorm) continue;
                    // Isopods are asked for at twice their pick count, since each pick yields two
                    // or three. A kind passes with at least 80 % of the ask, rounded up, and at
                    // least one creature.
                    int asked = CanyonDeepCount(dk, area) * (dk == DeepKind.Isopod ? 2 : 1);
                    bool cok = nn[k] >= Mathf.CeilToInt(0.8f * asked) && nn[k] >= 1;
                    if (!cok && offCount.Length == 0)
                        offCount = $"p{size} seed {seed}: {nn[k]} {dk} of {asked}";
                    countOk &= cok;
                }
                bool wok = nn[4] >= 4 * nsprings;
                if (!wok && offSpring.Length == 0)
                    offSpring = $"p{size} seed {seed}: {nn[4]} tubes at {nsprings} springs";
                springOk &= wok;

                // The remaining per-creature checks run in DeepCheckPlan, which folds its results
                // into the shared flags and the first-failure strings.
                DeepCheckPlan(deep, lay, plan, size, inv, ref homesOk, ref groundOk, ref poseOk,
                    ref bandOk, ref floatOk, ref pathOk, ref clearOk, ref springOk,
                    ref offHome, ref offBand, ref offFloat, ref offPath, ref offClear, ref offSpring, ref maxSlope);
            }
            // For each size, the averages are taken over only the seeds that produced a canyon.
            if (have > 0)
                counts.Append(string.Format(inv,
                    "{0}p{1}: {2:0.#} iso {3:0.#} tri {4:0.#} spi {5:0.#} dum {6:0.#} tube {7:0.#} jel",
                    counts.Length > 0 ? "; " : "", size,
                    totals[0] / (float)have, totals[1] / (float)have, totals[2] / (float)have,
                    totals[3] / (float)have, totals[4] / (float)have, totals[5] / (float)have));
        }
        check("canyon deep life: none without a canyon, same plan from the same seed",
            emptyOk & detOk, offDet.Length > 0 ? $"differs at {offDet}"
            : string.Format(inv, "4 seeds per size, slowest plan {0:0.#} ms", maxCost));
        check("canyon deep life: counts scale with the floor (80 % of the plan placed), tube worms 4+ per spring",
            countOk & springOk, counts + (offCount.Length > 0 ? "; " + offCount : "")
            + (offSpring.Length > 0 ? "; " + offSpring : ""));
        check("canyon deep life: homes and ground poses on CanyonFloorAt, poses pure",
            groundOk & poseOk & homesOk, offHome);
        check("canyon deep life: every pose inside the floor band past the talus, paths within their range",
            bandOk & pathOk, string.Format(inv, "steepest floor on a ground path {0:0.##}", maxSlope)
            + (offBand.Length > 0 ? "; " + offBand : "") + (offPath.Length > 0 ? "; " + offPath : ""));
        check("canyon deep life: hovering kinds over the floor at their lift", floatOk, offFloat);
        check("canyon deep life: clear of anglers, air schools, springs and floor landmarks",
            clearOk, offClear);
        // The mesh checks run last and report through the same check callback.
        DeepMeshSelfTest(check, inv);
    }
}

} // namespace TrueFinalAscent
