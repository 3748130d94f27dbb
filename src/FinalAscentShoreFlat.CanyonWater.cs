/*
 * Places keep-clear boxes and floor landmarks in a canyon, builds the underwater light and fog
 * settings for it, and checks the surface tint. CanyonFloorLandmarks picks the whale, the second
 * hull half and the pillars in turn; each accepted spot joins a shared marks list and a taken
 * list, so later pieces keep clear of earlier ones. CanyonWaterOf fills a CanyonWater from
 * CanyonWaterPlain, and CanyonBrightness reads it through CanyonShade and the murk and fog-shade
 * curves to get the floor-to-flat brightness ratios. CanyonTintBandOf builds a plan rectangle once
 * per canyon, which CanyonTintAt and CanyonStreakShare then query by signed distance. The
 * self-test sweeps several canyon sizes to check these tint rules.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentShoreFlat
    {
        // Keeps clutter out of the space around the hoop, the bells and the hanging chain.
        private static void CanyonLandmarkCalm(Canyon c)
        {
            if (c.Hoop != null)
            {
                // The hoop box spans Major+Minor+3 each side of the centre in x and Minor+3 above
                // and below it; with Major 10 and Minor 2 that is ±15 across and ±5 up and down.
                float reach = c.Hoop.Major + c.Hoop.Minor + 3f;
                c.Calm.Add(new CanyonCalm
                {
                    Wall = c.Hoop.Wall,
                    X0 = c.Hoop.Centre.x - reach,
                    X1 = c.Hoop.Centre.x + reach,
                    Y0 = c.Hoop.Centre.y - c.Hoop.Minor - 3f,
                    Y1 = c.Hoop.Centre.y + c.Hoop.Minor + 3f
                });
            }
            // Each bell adds its own box, so n bells add n entries.
            foreach (CanyonBell bell in c.Bells)
            {
                c.Calm.Add(CanyonBellCalm(bell));
            }
            if (c.Chain != null)
            {
                float half = CaveBulbMax;
                // The bottom sits two anchor-ring heights below the chain's depth, and the box
                // runs from 3 under that up to 2 above the lip, so the whole hanging length stays
                // clear.
                float low = YOf(c.Chain.Depth) - 2f * FinalAscentFindKit.AnchorRing.y;
                c.Calm.Add(new CanyonCalm
                {
                    Wall = c.Chain.Wall,
                    X0 = c.Chain.X - half,
                    X1 = c.Chain.X + half,
                    Y0 = low - 3f,
                    Y1 = c.LipY + 2f
                });
            }
        }

        private static CanyonCalm CanyonBellCalm(CanyonBell b)
        {
            // The box reaches Outer+2 either side of the bell's centre x and runs from 3 below its
            // base to Outer+2 above the outer dome.
            float reach = b.Outer + 2f;
            return new CanyonCalm
            {
                Wall = b.Wall,
                X0 = b.C.x - reach,
                X1 = b.C.x + reach,
                Y0 = b.Y0 - 3f,
                Y1 = b.OuterDome + b.Outer + 2f
            };
        }

        private static bool LandmarkClear(List<Vector4> marks, float x, float z, float keep)
        {
            // Each mark holds a position in xyz and a radius in w; the spot fails as soon as Near
            // reports it within that radius plus keep of any mark, and an empty list always
            // passes.
            foreach (Vector4 mark in marks)
            {
                if (Near(x, z, mark.x, mark.z, mark.w + keep))
                {
                    return false;
                }
            }
            return true;
        }

        // The whale, the second half of the wreck and the pillars on the canyon floor, in that order.
        private static void CanyonFloorLandmarks(Canyon c, List<Vector3> placed, List<Vector3> feet, List<Vector3> anglers)
        {
            // Landmarks placed here go into marks with their radius in w, so the hull keeps clear
            // of the whale and each pillar keeps clear of everything before it.
            var marks = new List<Vector4>();
            // Anglers count as landmarks of fixed radius 10.
            var fish = new List<Vector4>();
            foreach (Vector3 angler in anglers)
            {
                fish.Add(new Vector4(angler.x, angler.y, angler.z, 10f));
            }
            // Whale and pillars stay at least 30 inside the near and far ends of the canyon.
            float z0 = c.Zn + 30f;
            float z1 = c.Zf - 30f;
            // Working copy: positions added here steer later FloorPick calls without changing the
            // caller's list.
            var taken = new List<Vector3>(placed);

            uint sw = FinalAscentSummitScree.Mix(c.Seed, 14878u, 0u);
            // The whale's length is rolled between 22 and 28 and rounded; half of it serves as the
            // whale's clearance radius in every test below.
            float length = FinalAscentGrow.Round16(Mathf.Lerp(22f, 28f, FinalAscentSummitScree.Roll(sw, 1)));
            float half = 0.5f * length;
            // Each candidate gets the attempt index k and a relax factor that scales every
            // clearance; returning null rejects the attempt, and FloorPick turns the accepted x
            // and z into the returned position.
            Vector3? whale = FloorPick(c, sw, taken, feet, (k, relax) =>
            {
                uint roll = FinalAscentSummitScree.Mix(sw, 1u, (uint)k);
                float x = Mathf.Lerp(-80f + half, 80f - half, FinalAscentSummitScree.Roll(roll, 1));
                float z = Mathf.Lerp(z0, z1, FinalAscentSummitScree.Roll(roll, 2));
                // CanyonD is negative inside the drop, so the whale must lie at least lean+12+half
                // inside the edge; with half 12 and lean 5 it needs d ≤ -29.
                if (CanyonD(c, x, z) <= -(CanyonLeanAt(c, x) + 12f + half) &&
                    FloorClear(placed, x, z, (half + 14f) * relax) &&
                    FloorClear(feet, x, z, (half + 12f) * relax) &&
                    LandmarkClear(fish, x, z, half * relax))
                {
                    return new Vector2(x, z);
                }
                return null;
            });
            // If no attempt passes, no whale is set and nothing is marked.
            if (whale.HasValue)
            {
                c.Whale = new CanyonWhale
                {
                    Mid = whale.Value,
                    Yaw = Mathf.Round(360f * FinalAscentSummitScree.Roll(sw, 2)),
                    Length = length,
                    Seed = FinalAscentSummitScree.Mix(sw, 2u, 0u)
                };
                // The whale's clearance radius is half its length.
                marks.Add(new Vector4(whale.Value.x, whale.Value.y, whale.Value.z, half));
                taken.Add(whale.Value);
                AddSlot(c, CanyonSlotKind.Whale, -1, 3, whale.Value, Vector3.up, length, 0);
            }

            // The other part of the wreck lies on the ledge under the opposite wall.
            if (c.Wreck != null)
            {
                // Its own seed stream; walls are indexed 0 and 1, so 1 minus the wreck's wall is
                // the opposite one.
                uint sh = FinalAscentSummitScree.Mix(c.Seed, 16401u, 0u);
                int wall = 1 - c.Wreck.Wall;
                Vector3? hull = FloorPick(c, sh, taken, feet, (k, relax) =>
                {
                    uint roll = FinalAscentSummitScree.Mix(sh, 1u, (uint)k);
                    float x = Mathf.Lerp(-71f, 71f, FinalAscentSummitScree.Roll(roll, 1));
                    // The spot lies back from the wall's lean by 14 up to CanyonLeadMax, and
                    // CanyonWallZ turns that into z.
                    float back = Mathf.Lerp(14f, CanyonLeadMax, FinalAscentSummitScree.Roll(roll, 2));
                    float z = CanyonWallZ(c, wall, x, -CanyonLeanAt(c, x) - back);
                    // Keeps DamWaveLength from placed items, 19 from feet and from the whale's
                    // mark, and 9 from anglers, each scaled by relax.
                    if (FloorClear(placed, x, z, DamWaveLength * relax) &&
                        FloorClear(feet, x, z, 19f * relax) &&
                        LandmarkClear(marks, x, z, 19f * relax) &&
                        LandmarkClear(fish, x, z, 9f * relax))
                    {
                        return new Vector2(x, z);
                    }
                    return null;
                });
                if (hull.HasValue)
                {
                    c.Hull = new CanyonHull
                    {
                        Part = 1 - c.Wreck.Part,
                        At = hull.Value,
                        Yaw = Mathf.Round(360f * FinalAscentSummitScree.Roll(sh, 2)),
                        Lean = Mathf.Round(Mathf.Lerp(4f, 14f, FinalAscentSummitScree.Roll(sh, 3))),
                        LeanAxis = Mathf.Round(360f * FinalAscentSummitScree.Roll(sh, 4)),
                        Reach = 9f,
                        Seed = FinalAscentSummitScree.Mix(sh, 2u, 0u)
                    };
                    // The mark radius matches the hull's Reach of 9.
                    marks.Add(new Vector4(hull.Value.x, hull.Value.y, hull.Value.z, 9f));
                    taken.Add(hull.Value);
                    AddSlot(c, CanyonSlotKind.Hull, wall, 3, hull.Value, Vector3.up, 9f, 0);
                }
            }

            // The pillar count depends only on width past 60; a failed pick skips that pillar, so
            // the count is an upper bound.
            int count = CanyonPillarsOf(176f * (c.Width - 60f));
            for (int i = 0; i < count; i++)
            {
                // Each pillar has its own seed, so one failure does not shift the rolls of the
                // rest.
                uint sp = FinalAscentSummitScree.Mix(c.Seed, 37137u, (uint)i);
                float r0 = FinalAscentGrow.Round16(Mathf.Lerp(5f, 7f, FinalAscentSummitScree.Roll(sp, 1)));
                // Bit 1 is set if any mark lies at x < 0, bit 2 if any lies at x ≥ 0. It is
                // rebuilt per pillar because marks gains each new pillar.
                int sides = 0;
                foreach (Vector4 mark in marks)
                {
                    sides |= mark.x < 0f ? 1 : 2;
                }
                Vector3? at = FloorPick(c, sp, taken, feet, (k, relax) =>
                {
                    uint roll = FinalAscentSummitScree.Mix(sp, 1u, (uint)k);
                    float x = Mathf.Lerp(-82f + r0, 82f - r0, FinalAscentSummitScree.Roll(roll, 1));
                    // Until the wide attempts run out, a pillar stands on the side no landmark holds yet.
                    if (k < CanyonCandidatesWide)
                    {
                        // With only the left side held (1) x is flipped positive, with only the
                        // right (2) negative; 0 or 3 leaves the rolled x.
                        if (sides == 1)
                        {
                            x = Mathf.Abs(x);
                        }
                        else if (sides == 2)
                        {
                            x = -Mathf.Abs(x);
                        }
                    }
                    float z = Mathf.Lerp(z0, z1, FinalAscentSummitScree.Roll(roll, 2));
                    // Pillars need a deeper margin than the whale, 16 plus their radius, and keep
                    // r0+14 from every earlier landmark.
                    if (CanyonD(c, x, z) <= -(CanyonLeanAt(c, x) + 16f + r0) &&
                        FloorClear(placed, x, z, (r0 + 14f) * relax) &&
                        FloorClear(feet, x, z, (r0 + 12f) * relax) &&
                        LandmarkClear(marks, x, z, (r0 + 14f) * relax) &&
                        LandmarkClear(fish, x, z, r0 * relax))
                    {
                        return new Vector2(x, z);
                    }
                    return null;
                });
                if (!at.HasValue)
                {
                    continue;
                }
                // The foot sinks to the lowest floor under its rim.
                float low = at.Value.y;
                // Samples eight rim points at radius r0 along with the centre and keeps the lowest
                // floor height.
                for (int r = 0; r < 8; r++)
                {
                    Vector3 dir = Heading(r / 8f);
                    low = Mathf.Min(low, CanyonFloorAt(c, at.Value.x + r0 * dir.x, at.Value.z + r0 * dir.z));
                }
                // Height adds back the drop to the lowest rim and the 1.5 sink, so the top stays
                // the rolled 28 to 50 above the centre floor; centre y -40, low -43, roll 30 gives
                // foot -44.5, height 34.5, top -10.
                var pillar = new CanyonPillar
                {
                    Foot = new Vector3(at.Value.x, FinalAscentGrow.Round16(low - 1.5f), at.Value.z),
                    Height = FinalAscentGrow.Round16(Mathf.Lerp(28f, 50f, FinalAscentSummitScree.Roll(sp, 2)) + (at.Value.y - low) + 1.5f),
                    R0 = r0,
                    R1 = FinalAscentGrow.Round16(r0 * Mathf.Lerp(0.5f, 0.62f, FinalAscentSummitScree.Roll(sp, 3))),
                    Seed = FinalAscentSummitScree.Mix(sp, 2u, 0u)
                };
                c.Pillars.Add(pillar);
                marks.Add(new Vector4(at.Value.x, at.Value.y, at.Value.z, r0));
                taken.Add(at.Value);
                // The slot records the pillar's index in c.Pillars.
                AddSlot(c, CanyonSlotKind.Pillar, -1, 3, at.Value, Vector3.up, pillar.Height, c.Pillars.Count - 1);
            }
        }

        /// <summary>
        /// Settings with no canyon: light darkening from 3.1 to 25, no deep dark or hue shift, and
        /// a camera depth cap so high it never binds.
        /// </summary>
        internal static CanyonWater CanyonWaterPlain()
        {
            return new CanyonWater
            {
                On = false,
                DarkFrom = 3.1f,
                DarkAt = 25f,
                DarkBy = 0.1f,
                DeepDark = Vector4.zero,
                CamDepthMax = 1e6f,
                HueFrom = 0f,
                HueSpan = CanyonDepth,
                HueWeight = 0f,
                Abyss = 0f,
                RayDepth = 6f,
                Streaks = 0f
            };
        }

        // The water below the flats darkens from the lip down to the floor of the canyon.
        internal static CanyonWater CanyonWaterOf(Canyon c, float surface, bool old = false)
        {
            if (c == null)
            {
                return CanyonWaterPlain();
            }
            // flat is 0.5 under the surface but at least PuffPoint, and floor is kept at least 1
            // below flat, so the span below is never under 1.
            float flat = Mathf.Max(surface - 0.5f, PuffPoint);
            float floor = Mathf.Max(surface - c.FloorBottom, flat + 1f);
            CanyonWater water = CanyonWaterPlain();
            water.On = true;
            water.DarkBy = 0.3f;
            // The old look starts the deep darkening 25 lower, clamped to at most 1 above the
            // floor. DeepDark packs start, end, strength and flat in x, y, z and w.
            float delay = old ? 25f : 0f;
            // With surface 10 and a floor at 80, flat is 9.5; the old start is min(34.5, 79) =
            // 34.5 and the new one is 9.5.
            water.DeepDark = new Vector4(Mathf.Min(flat + delay, floor - 1f), floor, old ? CanyonDeepByOld : 0.45f, flat);
            water.CamDepthMax = flat;
            water.HueFrom = flat;
            water.HueSpan = floor - flat;
            water.HueWeight = old ? 0.6f : 0.7f;
            water.Abyss = 1f;
            water.Streaks = 0.8f;
            // Only the new look sets Murk, which is what makes CanyonBrightness add murk density
            // and fog shade.
            water.Murk = !old;
            water.Flat = flat;
            water.Span = floor - flat;
            return water;
        }

        internal static float CanyonMurkExtra(float below, float span)
        {
            // Share runs linearly from CanyonMurkFrom below the flat to the floor; with a power of
            // 1 the extra is simply CanyonMurkFloorExtra × share.
            float share = Mathf.Clamp01((below - CanyonMurkFrom) / Mathf.Max(span - CanyonMurkFrom, 1f));
            return CanyonMurkFloorExtra * (1f - Mathf.Pow(1f - share, 1f));
        }

        internal static float CanyonMurkFloorExtra
        {
            get { return 0.052262265f; }
        }

        internal static float CanyonMurkPlan(float d)
        {
            // Weight 1 at d ≤ 0, easing to 0 by d = 12.
            return 1f - SmoothStep(0f, 12f, d);
        }

        internal static float CanyonFogShade(float below, float span)
        {
            // Eases from the lip shade to the floor shade with exponent 2.6, then the knee darkens
            // the lower half by up to 65 %.
            float share = Mathf.Clamp01(below / Mathf.Max(span, 1f));
            float shade = Mathf.Lerp(CanyonFogShadeLip, CanyonFogShadeFloor, 1f - Mathf.Pow(1f - share, 2.6f));
            shade *= 1f - 0.65f * CanyonKnee(share);
            // Above the flat the shade blends back to 1: full shade at below ≥ 0, none at below ≤
            // -6.
            return Mathf.Lerp(1f, shade, SmoothStep(-6f, 0f, below));
        }

        internal static float CanyonKnee(float x)
        {
            // Zero up to the midpoint, then quadratic to 1: x 0.75 gives 0.25.
            return Mathf.Pow(Mathf.Clamp01((x - 0.5f) / 0.5f), 2f);
        }

        // Distance at which half the light is gone.
        internal static float CanyonHalfSight(float below, float span, float plan)
        {
            // ln 2 over the total density, so doubling the density halves the distance.
            return 0.6931472f / (LookDensity + plan * CanyonMurkExtra(below, span));
        }

        internal static float CanyonLookLight(float below)
        {
            float share = Mathf.Clamp01(below / CanyonDepth);
            float floor = 0.35000002f;
            // Light falls from 0.85 toward 0.35 along an eased curve, and the knee takes another
            // 0.15, leaving 0.2 at the very floor.
            float light = 0.85f - (0.85f - floor) * (1f - Mathf.Pow(1f - share, 2f)) - 0.15f * CanyonKnee(share);
            return Mathf.Lerp(1f, light, SmoothStep(-6f, 0f, below));
        }

        internal static float CanyonShade(CanyonWater w, float below)
        {
            // The shallow darkening uses depth capped at the flat, so it stops growing below the
            // flats; the deep term uses the full depth. Each range is widened to at least
            // PuffPoint.
            float shallow = w.DeepDark.w > 0f ? Mathf.Min(below, w.DeepDark.w) : below;
            return (1f - w.DarkBy * SmoothStep(w.DarkFrom, Mathf.Max(w.DarkAt, w.DarkFrom + PuffPoint), shallow)) *
                (1f - w.DeepDark.z * SmoothStep(w.DeepDark.x, Mathf.Max(w.DeepDark.y, w.DeepDark.x + PuffPoint), below));
        }

        internal static float CanyonAbyssShare(float column)
        {
            // 0 up to a 22 column, 1 from 45.
            return SmoothStep(22f, 45f, column);
        }

        // Light rays reach deeper near the canyon and close to the surface.
        internal static float CanyonRayDepth(Canyon c, Vector3 cam, float depth)
        {
            // With no canyon or a camera at or above the surface, rays keep the plain 6.
            if (c == null || depth <= 0f)
            {
                return 6f;
            }
            float off = Mathf.Abs(CanyonD(c, cam.x, cam.z));
            // Smooth gets ramps that reach 1 fifteen units past 30 off the edge and 35 deep; the
            // product picks a depth between 6 and 30.
            float near = 1f - FinalAscentExitLip.Smooth((off - 30f) / 15f);
            float shallow = 1f - FinalAscentExitLip.Smooth((depth - 35f) / 15f);
            return Mathf.Lerp(6f, 30f, near * shallow);
        }

        internal static CanyonTintBand CanyonTintBandOf(Canyon c)
        {
            if (c == null)
            {
                return default(CanyonTintBand);
            }
            // The band's x ends come from where the canyon's middle z line leaves the drop.
            float left = CanyonTintEnd(c, -1f);
            float right = CanyonTintEnd(c, 1f);
            float lead = float.MaxValue;
            float crest = 0f;
            // Lead is the smallest CanyonLead just outside both ends, sampled every 5 over ±100,
            // less the largest edge distance found on those lines, and never under 4.
            for (float x = -100f; x <= 100f; x += 5f)
            {
                lead = Mathf.Min(lead, Mathf.Min(CanyonLead(c, x, c.Zn - 1f), CanyonLead(c, x, c.Zf + 1f)));
                crest = Mathf.Max(crest, Mathf.Max(Mathf.Abs(CanyonD(c, x, c.Zn)), Mathf.Abs(CanyonD(c, x, c.Zf))));
            }
            return new CanyonTintBand
            {
                On = true,
                Z0 = c.Zn,
                Z1 = c.Zf,
                XMid = 0.5f * (left + right),
                XHalf = 0.5f * (right - left),
                Lead = Mathf.Max(4f, lead - crest)
            };
        }

        // Walks out from the middle to the first point at the canyon's middle z that is no longer below the flats.
        private static float CanyonTintEnd(Canyon c, float side)
        {
            // Steps out 2 at a time to the first point no longer below the flats, then 12
            // bisections narrow it to 2/4096. If none is found within 600, bisection is skipped
            // and 598 comes back.
            float inside = 0f;
            float outside = 600f;
            for (float x = 2f; x <= 600f; x += 2f)
            {
                if (CanyonD(c, side * x, c.Zc) >= 0f)
                {
                    outside = x;
                    break;
                }
                inside = x;
            }
            for (int i = 0; i < 12 && outside < 600f; i++)
            {
                float mid = 0.5f * (inside + outside);
                if (CanyonD(c, side * mid, c.Zc) < 0f)
                {
                    inside = mid;
                }
                else
                {
                    outside = mid;
                }
            }
            return side * inside;
        }

        // Signed distance from the band's rectangle in plan.
        internal static float CanyonTintPlan(CanyonTintBand b, float x, float z)
        {
            // Box signed distance: positive outside, Euclidean to the nearest corner or edge, and
            // negative inside, by the depth to the nearest edge.
            float dx = Mathf.Abs(x - b.XMid) - b.XHalf;
            float dz = Mathf.Abs(z - 0.5f * (b.Z0 + b.Z1)) - 0.5f * (b.Z1 - b.Z0);
            float ox = Mathf.Max(dx, 0f);
            float oz = Mathf.Max(dz, 0f);
            return Mathf.Sqrt(ox * ox + oz * oz) + Mathf.Min(Mathf.Max(dx, dz), 0f);
        }

        internal static float CanyonTintOf(CanyonTintBand b, float d)
        {
            if (!b.On)
            {
                return 0f;
            }
            // Two ramps: lead falls from 1 at the edge to 0 at Lead out, and lip runs from 1 at 15
            // inside to 0 at 10 out. Each is smoothstepped and mixed 70 % lip, 30 % lead; at d = 0
            // that gives 0.352·0.7 + 0.3 ≈ 0.55.
            float lead = Mathf.Clamp01(1f - d / Mathf.Max(b.Lead, PuffPoint));
            float lip = Mathf.Clamp01((10f - d) / Mathf.Max(25f, PuffPoint));
            return Mathf.Lerp(lip * lip * (3f - 2f * lip), lead * lead * (3f - 2f * lead), 0.3f);
        }

        internal static float CanyonTintAt(CanyonTintBand b, float x, float z)
        {
            if (!b.On)
            {
                return 0f;
            }
            return CanyonTintOf(b, CanyonTintPlan(b, x, z));
        }

        internal static float CanyonStreakShare(CanyonTintBand b, float x, float z)
        {
            if (!b.On)
            {
                return 0f;
            }
            // Full streaks from 8 inside the edge, none from half the lead outside, smoothstepped
            // between.
            float share = Mathf.Clamp01((0.5f * b.Lead - CanyonTintPlan(b, x, z)) / (0.5f * b.Lead + 8f));
            return share * share * (3f - 2f * share);
        }

        internal static Vector3 CanyonTintTone(Vector3 under, float light, float share)
        {
            Vector3 abyss = new Vector3(CanyonAbyss.r, CanyonAbyss.g, CanyonAbyss.b) * light;
            // A non-positive share returns the input itself, so exact comparisons in the self-test
            // hold.
            if (share <= 0f)
            {
                return under;
            }
            return Vector3.Lerp(under, abyss, share);
        }

        internal static float LookBodyDeep(float column)
        {
            // Column depth 1.9 to 15.6 maps to 0..1, then an exponential curve normalised to end
            // at 1 rises fastest early.
            float share = Mathf.Clamp01((column - 1.9f) / 13.700001f);
            return (1f - Mathf.Exp(-1.6f * share)) / (1f - Mathf.Exp(-1.6f));
        }

        private static float SmoothStep(float a, float b, float x)
        {
            // Cubic smoothstep on the clamped fraction.
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        // Mean luminance the eye sees at a depth: the fog itself plus the ground through each view distance.
        internal static float CanyonBrightness(LookHue h, CanyonWater w, float cam, float ground, float plan = 1f)
        {
            // Rec. 601 luma weights.
            Vector3 luma = new Vector3(0.299f, 0.587f, 0.114f);
            // The brightest shallow channel tilts the ground colour 20 % toward the shallow hue.
            float peak = Mathf.Max(h.Shallow.x, Mathf.Max(h.Shallow.y, h.Shallow.z));
            // The camera's own depth adds a quarter-weight light path, capped at CamDepthMax.
            float camPath = Mathf.Min(cam, w.CamDepthMax) * 0.25f;
            float deepShare = Mathf.Clamp01(cam / 25f);
            float density = LookDensity;
            float fogShade = 1f;
            // Murk thickens the fog and darkens its colour, both weighted by plan, so plan 0 gives
            // the plain-water result.
            if (w.Murk && plan > 0f)
            {
                density += plan * CanyonMurkExtra(cam - w.Flat, w.Span);
                fogShade = Mathf.Lerp(1f, CanyonFogShade(cam - w.Flat, w.Span), plan);
            }
            // The fog hue moves from shallow to deep over the first 25 of camera depth.
            Vector3 fog = Vector3.Lerp(h.Shallow, h.Deep, deepShare) * (1.075f * CanyonShade(w, cam) * fogShade);
            float sum = Vector3.Dot(fog, luma);
            float groundShade = CanyonShade(w, ground);
            // For each view distance, lit ground absorbed per channel along the path is hazed
            // toward the fog; the fog term itself counts once more in the average, hence Length+1.
            foreach (float view in LookViews)
            {
                float haze = 1f - Mathf.Exp(-view * density);
                float path = Mathf.Min(view, 60f) + camPath;
                Vector3 seen = Vector3.zero;
                for (int ch = 0; ch < 3; ch++)
                {
                    float tilt = 1f + (h.Shallow[ch] / peak - 1f) * 0.2f;
                    float lit = 0.4f * Mathf.Exp(-h.Absorb[ch] * path) * groundShade * tilt;
                    seen[ch] = lit + (fog[ch] - lit) * haze;
                }
                sum += Vector3.Dot(seen, luma);
            }
            return sum / (LookViews.Length + 1);
        }

        internal static float CanyonFloorRatio(Canyon c, LookHue h, float surface)
        {
            // Brightness with the camera 1.6 above the canyon floor in full murk, over brightness
            // halfway down to the flats with no murk.
            CanyonWater water = CanyonWaterOf(c, surface, false);
            float flat = surface - 0.5f;
            float floor = surface - c.FloorBottom;
            return CanyonBrightness(h, water, floor - 1.6f, floor, 1f) / CanyonBrightness(h, water, 0.5f * flat, flat, 0f);
        }

        internal static float CanyonRatioAt(Canyon c, LookHue h, float surface, float below)
        {
            CanyonWater water = CanyonWaterOf(c, surface, false);
            float flat = surface - 0.5f;
            // The ground sits below under the flat, and the camera hangs at most 1.6 above it.
            float ground = flat + below;
            return CanyonBrightness(h, water, ground - Mathf.Min(1.6f, below), ground, 1f) / CanyonBrightness(h, water, 0.5f * flat, flat, 0f);
        }

        internal static List<AirSchool> CanyonAirSchools(Layout lay)
        {
            var schools = new List<AirSchool>();
            // Without a layout or canyon the list is empty, never null.
            if (lay == null || lay.Canyon == null)
            {
                return schools;
            }
            List<Vector4> sources = CanyonAirSources(lay);
            // At most 64 schools, one per source in order.
            for (int i = 0; i < sources.Count && schools.Count < 64; i++)
            {
                uint seed = FinalAscentSummitScree.Mix(lay.Canyon.Seed, 23616u, (uint)i);
                Vector4 source = sources[i];
                schools.Add(new AirSchool
                {
                    Source = new Vector3(source.x, source.y, source.z),
                    Radius = Mathf.Max(2f, source.w),
                    Count = 8 + Mathf.Min(6, (int)(FinalAscentSummitScree.Roll(seed, 1) * 7f)),
                    Turn = FinalAscentSummitScree.Roll(seed, 2) < 0.5f ? -1 : 1,
                    Seed = seed
                });
            }
            return schools;
        }

        // Each fish circles its school's source on the wall clock, bobbing gently up and down.
        internal static void AirFishAt(AirSchool s, int k, double t, out Vector3 pos, out Vector3 fwd, out float size)
        {
            uint roll = FinalAscentSummitScree.Mix(s.Seed, 241u, (uint)k);
            // Fit scales every fish's ring radius.
            float radius = Mathf.Lerp(0.72f, 1.08f, FinalAscentSummitScree.Roll(roll, 1)) * s.Radius * s.Fit;
            float speed = 1.7f * Mathf.Lerp(0.9f, 1.1f, FinalAscentSummitScree.Roll(roll, 2));
            // Fish start evenly around the ring, each jittered by up to 0.6 of a slot.
            float start = 2f * Mathf.PI * (k + 0.6f * FinalAscentSummitScree.Roll(roll, 3)) / s.Count;
            // Laps travelled are computed in double and only the fraction is kept, so the float
            // angle stays precise for large t; the radius is clamped to 0.5 for the circumference.
            double laps = t * speed / (2.0 * Math.PI * Mathf.Max(radius, 0.5f));
            float angle = start + s.Turn * 2f * Mathf.PI * (float)(laps - Math.Floor(laps));
            float lift = (2f * FinalAscentSummitScree.Roll(roll, 4) - 1f) * 2.4f;
            // The bob phase is wrapped in double and offset by fish index.
            float bob = (float)((t * 0.7 + k * 1.3) % (2.0 * Math.PI));
            float sway = 0.6f * Mathf.Sin(bob);
            float cos = Mathf.Cos(angle);
            float sin = Mathf.Sin(angle);
            pos = s.Source + s.Shift + new Vector3(cos * radius, lift + sway, sin * radius);
            // The forward direction is the tangent in the turn direction, with the vertical slope
            // of the bob.
            fwd = new Vector3(-sin * s.Turn, 0.25f * Mathf.Cos(bob), cos * s.Turn).normalized;
            size = Mathf.Lerp(0.85f, CritterFootNear, FinalAscentSummitScree.Roll(roll, 5));
        }

        // Walks the blue from surface to floor.
        private static void CanyonTintSelfTest(Action<string, bool, string> check)
        {
            var inv = CultureInfo.InvariantCulture;
            // One shape per canyon percent, two seeds each, so the checks see the bed both at the ledge and in the deep
            // part past it and a change that flattens one side of the cut cannot hide behind the other.
            int[] lines = { FinalAscentShoreFlat.CanyonFromPercent, 200, 300, 500 };
            for (int i = 0; i < lines.Length; i++)
            {
                for (uint v = 0; v < 2; v++)
                {
                    Canyon cn = CanyonTestLayout(lines[i], 0x71A7u + v * 977u + (uint)(i * 31)).Canyon;
                    FinalAscentShoreFlat.CanyonTintBand b = CanyonTintBandOf(cn);
                    string where = string.Format("{0} % seed {1}", lines[i], v);
                    if (cn == null || !b.On)
                    {
                        check("look: tint band at " + where, false, "no canyon");
                        continue;
                    }
                    // The lead-in reaches the cliff top whatever width the crack was rolled at.
                    float crest = 0f;
                    for (float x = -100f; x <= 100f; x += 5f)
                    {
                        crest = Mathf.Max(crest, Mathf.Max(Mathf.Abs(CanyonD(cn, x, cn.Zn)), Mathf.Abs(CanyonD(cn, x, cn.Zf))));
                    }
                    // The tint fans out around each lip in plan. It must be continuous in both directions, measured
                    // per unit of travel along z and along x.
                    float steep = 0f;
                    // Slopes are sampled every 0.25 along z across many x lines and then along x
                    // on six z lines; the steepest must stay ≤ 0.07 per unit.
                    for (float x = -155f; x <= SideFogEnd; x += 5f)
                    {
                        float prev = CanyonTintAt(b, x, cn.Zn - 70f);
                        for (float z = cn.Zn - 70f + 0.25f; z <= cn.Zf + 70f; z += 0.25f)
                        {
                            float t = CanyonTintAt(b, x, z);
                            steep = Mathf.Max(steep, Mathf.Abs(t - prev) / 0.25f);
                            prev = t;
                        }
                    }
                    foreach (float z0 in new[] { cn.Zn - 0.5f * b.Lead, cn.Zn, cn.Zn + 10f, cn.Zc, cn.Zf - 3f, cn.Zf + 0.5f * b.Lead })
                    {
                        float prev = CanyonTintAt(b, -260f, z0);
                        for (float x = -259.75f; x <= 260f; x += 0.25f)
                        {
                            float t = CanyonTintAt(b, x, z0);
                            steep = Mathf.Max(steep, Mathf.Abs(t - prev) / 0.25f);
                            prev = t;
                        }
                    }
                    check("look: surface tint continuous across the lips at " + where, steep <= 0.07f, "steepest " + steep.ToString("0.0000", inv) + " per u");
                    // What the eye is handed: today's colour walking the level floor out to the wall, the blue where
                    // there is a drop to look into, part of the drop always draws on the blue, and the lit colour never
                    // leaks through the blue.
                    bool flats = true, deep = true, drift = true;
                    int nFlat = 0, nDrop = 0;
                    string odd = "";
                    // A sample under colour that must pass through unchanged wherever tint is
                    // zero.
                    Vector3 under = new Vector3(0.21f, 0.47f, 0.52f);
                    for (float x = -155f; x <= SideFogEnd; x += 4f)
                    {
                        for (float z = cn.Zn - 80f; z <= cn.Zf + 80f; z += 2f)
                        {
                            float d = CanyonD(cn, x, z);
                            float tint = CanyonTintAt(b, x, z);
                            // Points outside the drop with infinite CanyonGround count as flats
                            // and must show no tint, no tone change and no streaks.
                            if (d > 0f && float.IsInfinity(CanyonGround(cn, x, z)))
                            {
                                nFlat++;
                                bool same = (tint == 0f) && (CanyonTintTone(under, 0.8f, tint) == under) && (CanyonStreakShare(b, x, z) == 0f);
                                if (!same && odd.Length == 0)
                                {
                                    odd = ", first at x " + x.ToString("0", inv) + " z-Zn " + (z - cn.Zn).ToString("0", inv) +
                                        " d " + d.ToString("0.0", inv) + " tint " + tint.ToString("0.000", inv);
                                }
                                flats &= same;
                            }
                            // Points deeper than CanyonTintTo past the crest need full blue, and
                            // streaks are required once more than 8 past the crest.
                            if (d <= CanyonTintTo - crest - 1f)
                            {
                                nDrop++;
                                deep &= tint >= 0.999f;
                                drift &= (d > -8f - crest - 1f) || (CanyonStreakShare(b, x, z) >= 0.999f);
                            }
                        }
                    }
                    check("look: flats beyond the lead-in keep today's colour, no streaks at " + where, flats && nFlat > 0, string.Format("{0} points{1}", nFlat, odd));
                    check("look: full abyss blue over the drop at " + where, deep && nDrop > 0, string.Format("{0} points", nDrop));
                    check("look: current streaks over the whole drop at " + where, drift, "");
                    // Walking towards the crack the tint never falls back, and at the lip it is part way to full blue.
                    bool monotone = true;
                    float lipShare = 0f;
                    // At nine x positions the tint is traced from 60 before the near edge to 30
                    // past it; it must never drop, and the largest value at the edge must sit
                    // between 0.4 and 0.7.
                    foreach (float bz in new[] { -80f, -60f, -40f, -20f, 0f, 20f, 40f, 60f, 80f })
                    {
                        float prev = -1f;
                        for (float g = cn.Zn - 60f; g <= cn.Zn + 30f; g += 0.25f)
                        {
                            float now = CanyonTintAt(b, bz, g);
                            monotone &= now >= prev - 1e-6f;
                            prev = now;
                        }
                        lipShare = Mathf.Max(lipShare, CanyonTintAt(b, bz, cn.Zn));
                    }
                    check("look: lead-in turns bluer steadily, lip at 40-70 % at " + where, monotone && lipShare >= 0.4f && lipShare <= 0.7f, "lip " + lipShare.ToString("0.000", inv));
                }
            }
            // No canyon keeps today's exact colour, and 75 % builds no canyon at all.
            FinalAscentShoreFlat.CanyonTintBand none = CanyonTintBandOf(null);
            Vector3 sample = new Vector3(0.3f, 0.6f, 0.7f);
            check("look: no canyon keeps today's surface colour", !none.On && CanyonTintAt(none, 0f, 500f) == 0f &&
                CanyonStreakShare(none, 0f, 500f) == 0f && CanyonTintTone(sample, 1f, CanyonTintAt(none, 0f, 500f)) == sample, "");
            // At 75 % no canyon is built, so the band must be off.
            check("look: 75 % has no tint band", !CanyonTintBandOf(CanyonTestLayout(75, 0x71A7u).Canyon).On, "");
        }
    }
}
