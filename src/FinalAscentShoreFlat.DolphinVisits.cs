/*
 * Places dolphins frame by frame, scripts their visits to a point, tests that behaviour and the
 * dolphin mesh, and dresses the islands of a layout. DolphinPose turns a plan and a time into a
 * position on a wavy loop with dives and leaps. DolphinVisit takes that loop position and hands it
 * through DolphinEntry, DolphinCircle and DolphinFlight for an approach, a circling stay and an
 * escape. Dressing assigns island roles and landmarks, then calls TropicsOf before JunglesOf,
 * because JunglesOf, TropicAt, TropicTop and TropicGreen all read the lay.Tropic flags that
 * TropicsOf fills.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentShoreFlat
    {
        /// <summary>
        /// Clamps depth between a floor 0.8 above the seabed and a ceiling just under the surface.
        /// Only a leap may rise above the surface, and `air` reports that.
        /// </summary>
        internal static Vector3 DolphinPose(Layout lay, DolphinPlan p, double tau, float level, bool frozen, bool jumps, out float speed, out bool air)
        {
            double along = DolphinTravel(p, tau, out speed, out float jumpWeight);
            // Wraps the travelled distance onto the loop with a floored modulo, so the result
            // stays in [0, Length) even for negative input: Length 300, along 750 gives 150.
            float onLoop = (float)(along - Math.Floor(along / p.Length) * p.Length);
            LoopAt(p, onLoop, out float px, out float pz, out float nx, out float nz, out float room);
            // calm is 1 at speed 4.2 or below and 0 at 8 or above. The sway amplitude therefore
            // runs from 2.2 down to 0.88 times room: speed 6.1 gives calm 0.5 and an amplitude of
            // 1.54 × room.
            float calm = Mathf.InverseLerp(8f, 4.2f, speed);
            // along × π/10 gives one full side-to-side sway every 20 units of travel, offset per
            // plan by P1.
            float sway = 2.2f * Mathf.Lerp(0.4f, 1f, calm) * room * Mathf.Sin(Wrap(along * 0.314159265 + p.P1));
            float x = px + nx * sway;
            float z = pz + nz * sway;
            float ground = DolphinGround(lay, x, z);
            // If the swayed point lies over ground higher than 4.75, the sway is dropped and the
            // dolphin stays on the loop line itself.
            if (ground > 4.75f)
            {
                x = px;
                z = pz;
                ground = DolphinGround(lay, px, pz);
            }
            // Under ice the ceiling sits 0.8 below the surface level, otherwise 0.1 below.
            float ceiling = frozen ? level - 0.8f : level - 0.1f;
            float floor = ground + 0.8f;
            // bob runs 0–1 with a period of 26π (about 81.7) units of travel. dive keeps only the
            // positive half of a slower wave, and cubing it makes deep dives brief.
            float bob = 0.5f + 0.5f * Mathf.Sin(Wrap(along / 13d + p.P2));
            float dive = Mathf.Max(0f, Mathf.Sin(Wrap(along / 47d + p.P3)));
            // Depth below the surface ranges from 0.15 (bob 0, dive 0) to 3.65 (bob 1, dive 1).
            float y = level - (0.15f + 1.1f * bob + 2.4f * dive * dive * dive);
            // A leap needs a jump phase from DolphinTravel, jumps enabled, open water, at least 3
            // units of depth and no bridge within 6 units.
            bool leap = jumpWeight > 0f && jumps && !frozen && level - ground >= 3f && !NearBridge(lay, x, z);
            if (leap)
            {
                double cycle = along + p.JumpShift;
                // Each 24-unit jump cycle spends 7.5 units on an arc up to 1.3 above the surface,
                // then 16.5 units dipping to 1.6 below it. At t = 3.75 the arc peaks at level +
                // 1.3.
                float t = (float)(cycle - Math.Floor(cycle / 24d) * 24d);
                float arc = t < 7.5f
                    ? level + 1.3f * Mathf.Sin(Mathf.PI * t / 7.5f)
                    : level - 1.6f * Mathf.Sin(Mathf.PI * (t - 7.5f) / 16.5f);
                // jumpWeight blends the arc into the normal swim, so a leap fades in and out
                // instead of snapping.
                y = Mathf.Lerp(y, arc, jumpWeight);
                // Only the floor applies during a leap, which is what lets y pass the surface.
                y = Mathf.Max(y, floor);
            }
            else
            {
                // Where the water is too shallow for floor < ceiling, the ceiling wins, and y may
                // then sit closer than 0.8 to the ground.
                y = floor < ceiling ? Mathf.Clamp(y, floor, ceiling) : ceiling;
            }
            // Outside a leap y is at most the ceiling, which is below level, so air can only be
            // true on the leap path.
            air = y > level;
            return new Vector3(x, y, z);
        }

        /// <summary>
        /// Compares the point's x/z position, ignoring height, with each bridge's From–To pair
        /// through SegmentDistance. A distance under 6 counts as near.
        /// </summary>
        private static bool NearBridge(Layout lay, float x, float z)
        {
            foreach (Bridge b in lay.Bridges)
            {
                if (SegmentDistance(new Vector2(x, z), new Vector2(b.From.x, b.From.z), new Vector2(b.To.x, b.To.z)) < 6f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Total length of a visit. DolphinVisit reports stage 3 once `since` passes this sum.
        /// </summary>
        internal static float DolphinVisitFor(float approach, float stay, float back) => approach + stay + back;

        /// <summary>
        /// Picks an escape heading by scoring 16 headings spaced π/8 apart around the full circle,
        /// starting straight away from the centre.
        /// </summary>
        internal static float DolphinFleeAngle(Layout lay, Vector3 exit, Vector3 centre, float level)
        {
            float away = Mathf.Atan2(exit.z - centre.z, exit.x - centre.x);
            float best = float.NegativeInfinity;
            float bestAngle = away;
            const float reach = 56f;
            for (int k = 0; k < 16; k++)
            {
                float angle = away + k * 0.3926991f;
                float shallowest = float.PositiveInfinity;
                // Samples six points out to 56 units. A point beyond ±FishHalf in x scores −10,
                // which rules that heading out next to any in-band heading.
                for (int step = 1; step <= 6; step++)
                {
                    float dist = reach * step / 6f;
                    float x = exit.x + Mathf.Cos(angle) * dist;
                    float z = exit.z + Mathf.Sin(angle) * dist;
                    shallowest = Mathf.Min(shallowest, Mathf.Abs(x) > FishHalf ? -10f : level - DolphinGround(lay, x, z));
                }
                // Depth is capped at 4, so once every heading is deep enough the cosine term
                // decides: depth 4 straight away scores 4.6, depth 4 directly back scores 3.4.
                // With the strict > below, the earlier heading keeps a tie.
                float score = Mathf.Min(shallowest, 4f) + 0.6f * Mathf.Cos(angle - away);
                if (score > best)
                {
                    best = score;
                    bestAngle = angle;
                }
            }
            return bestAngle;
        }

        /// <summary>
        /// Finds the ring point at angle a by trying radius, 0.75, 0.5 and 0.25 times radius (4, 3,
        /// 2, 1 by default). It takes the first point with at least 1.2 of water and takes the
        /// innermost point regardless.
        /// </summary>
        internal static Vector3 DolphinCircle(Layout lay, Vector3 centre, float a, float level, bool frozen, float radius = 4f)
        {
            float cos = Mathf.Cos(a);
            float sin = Mathf.Sin(a);
            float x = centre.x;
            float z = centre.z;
            float ground = DolphinGround(lay, x, z);
            for (int k = 0; k < 4; k++)
            {
                float r = radius * (1f - 0.25f * k);
                float cx = centre.x + cos * r;
                float cz = centre.z + sin * r;
                float g = DolphinGround(lay, cx, cz);
                if (level - g >= 1.2f || k == 3)
                {
                    x = cx;
                    z = cz;
                    ground = g;
                    break;
                }
            }
            float ceiling = frozen ? level - 0.8f : level - 0.1f;
            float floor = ground + 0.8f;
            // Adds a ±0.35 vertical ripple that repeats twice per lap, then applies the same floor
            // and ceiling rule as DolphinPose.
            float y = centre.y + 0.35f * Mathf.Sin(2f * a);
            y = floor < ceiling ? Mathf.Clamp(y, floor, ceiling) : ceiling;
            return new Vector3(x, y, z);
        }

        /// <summary>
        /// Angle from the centre to the dolphin, pushed 1.2 radians ahead in the spin direction so
        /// the dolphin joins the ring ahead of where it was heading.
        /// </summary>
        internal static float DolphinEntry(Vector3 from, Vector3 centre, int spin)
        {
            return Mathf.Atan2(from.z - centre.z, from.x - centre.x) + spin * 1.2f;
        }

        /// <summary>
        /// The loop pose is taken once at tau0 and then held, so the visit starts from a fixed
        /// point. Stages: 0 approach, 1 circling, 2 fleeing, 3 done.
        /// </summary>
        internal static Vector3 DolphinVisit(Layout lay, DolphinPlan p, double tau0, float since, float approach, float stay, float back, int spin, Vector3 centre, float level, bool frozen, bool jumps, float flee, out int stage)
        {
            Vector3 onLoop = DolphinPose(lay, p, tau0, level, frozen, jumps, out _, out _);
            float entry = DolphinEntry(onLoop, centre, spin);
            if (since < approach)
            {
                stage = 0;
                Vector3 ring = DolphinCircle(lay, centre, entry, level, frozen, 4f);
                // Blends from the loop pose to the entry ring point. At since 0 it returns the
                // loop pose exactly, and Max(…, 0.001) keeps a zero approach from dividing by
                // zero.
                return Vector3.Lerp(onLoop, ring, Mathf.Clamp01(since / Mathf.Max(approach, 0.001f)));
            }
            if (since < approach + stay)
            {
                stage = 1;
                // The angle advances by spin × 4π per 7 time units, i.e. two laps every 7. After
                // 3.5 the dolphin has gone once round.
                float turns = (since - approach) / 7f;
                return DolphinCircle(lay, centre, entry + spin * 4f * Mathf.PI * turns, level, frozen, 4f);
            }
            // The exit point uses the same angle formula at stay/7, matching the last circling
            // position, so the handover at approach + stay is continuous.
            Vector3 exit = DolphinCircle(lay, centre, entry + spin * 4f * Mathf.PI * (stay / 7f), level, frozen, 4f);
            stage = since < approach + stay + back ? 2 : 3;
            // s clamps to 1, so after the flight ends (stage 3) the dolphin holds at the final
            // flight position.
            return DolphinFlight(lay, exit, centre, flee, Mathf.Clamp01((since - approach - stay) / Mathf.Max(back, 0.001f)), back, level, frozen);
        }

        /// <summary>
        /// A NaN heading falls back to straight away from the centre. The dolphin covers 8 × back
        /// units over s in 0–1 (56 for back 7) while sinking 3 units, then clamps to floor and
        /// ceiling.
        /// </summary>
        internal static Vector3 DolphinFlight(Layout lay, Vector3 exit, Vector3 centre, float flee, float s, float back, float level, bool frozen)
        {
            float angle = float.IsNaN(flee) ? Mathf.Atan2(exit.z - centre.z, exit.x - centre.x) : flee;
            float x = exit.x + Mathf.Cos(angle) * 8f * back * s;
            float z = exit.z + Mathf.Sin(angle) * 8f * back * s;
            float floor = DolphinGround(lay, x, z) + 0.8f;
            float ceiling = frozen ? level - 0.8f : level - 0.1f;
            float y = Mathf.Lerp(exit.y, exit.y - 3f, s);
            y = floor < ceiling ? Mathf.Clamp(y, floor, ceiling) : ceiling;
            return new Vector3(x, y, z);
        }

        /// <summary>
        /// Runs the dolphin checks at 100 % and 500 % sizes, then checks the dolphin mesh. Each
        /// result goes to `check` as name, pass and detail.
        /// </summary>
        internal static void DolphinSelfTest(Action<string, bool, string> check)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            float wideBasin = FinalAscentGrow.Round16(4f * FinalAscentGrow.FlatWhole);
            foreach (int percent in new[] { 100, 500 })
            {
                float basin = percent == 100 ? 0f : wideBasin;
                uint seed = (uint)(12648430 + percent);
                // Steps the seed by 7919 up to 64 times until a layout has at least one dolphin,
                // then builds that layout twice to test determinism.
                for (int tries = 0; tries < 64 && DolphinCount(LayoutOf(percent, basin, seed, percent >= 400)) == 0; tries++)
                    seed += 7919u;
                Layout lay = LayoutOf(percent, basin, seed, percent >= 400);
                Layout twin = LayoutOf(percent, basin, seed, percent >= 400);
                List<DolphinPlan> plans = DolphinsOf(lay);
                List<DolphinPlan> twins = DolphinsOf(twin);
                string tag = "flat dolphin p" + percent.ToString(inv) + ": ";
                float share = lay.Basin / FinalAscentGrow.Round16(FinalAscentGrow.FlatWhole);
                // Allows one dolphin per started basin share, with at least one: share 2.3 allows
                // ceil(2.299) = 3, share 0 allows 1.
                check(tag + "at most one per started 100 % basin", plans.Count <= Mathf.Max(1, Mathf.CeilToInt(share - 0.001f)), string.Format(inv, "{0} dolphins, basin share {1:0.00}", plans.Count, share));
                if (plans.Count == 0)
                    continue;

                Stopwatch watch = Stopwatch.StartNew();
                int slices = 0;
                foreach (DolphinPlan plan in plans)
                {
                    // Builds each plan with a budget of 200 per call and counts every call that
                    // returns false as a slice. The twin is built with no limit, and the two
                    // results must match.
                    while (!DolphinBuild(lay, plan, 200))
                        slices++;
                }
                double ms = watch.Elapsed.TotalMilliseconds;
                foreach (DolphinPlan plan in twins)
                    DolphinBuild(twin, plan, int.MaxValue);

                bool same = plans.Count == twins.Count;
                bool allLoop = true, deep = true, inBand = true, posesRepeat = true, underSurface = true, offGround = true, smooth = true;
                float minSpeed = float.MaxValue, maxSpeed = 0f, speedSum = 0f, longest = 0f, highest = 0f, shortest = float.MaxValue;
                int samples = 0, airborne = 0, shallow = 0, smoothed = 0, marks = 0, kept = 0, tooLow = 0, tooHigh = 0;
                float worstStep = 0f;
                float deepShare = 1f;

                for (int n = 0; n < plans.Count; n++)
                {
                    DolphinPlan plan = plans[n];
                    if (n < twins.Count)
                    {
                        DolphinPlan other = twins[n];
                        same &= plan.State == other.State && plan.Length == other.Length && SameFloats(plan.PX, other.PX) && SameFloats(plan.PZ, other.PZ) && SameFloats(plan.Speed, other.Speed) && plan.Start == other.Start;
                    }
                    allLoop &= plan.State == 1;
                    if (plan.State != 1)
                        continue;

                    shallow += plan.Shallow;
                    marks += plan.Marks;
                    kept += plan.Kept;
                    deepShare = Mathf.Min(deepShare, plan.DeepShare);
                    smoothed += plan.Smoothed ? 1 : 0;
                    longest = Mathf.Max(longest, plan.Length);
                    shortest = Mathf.Min(shortest, plan.Length);
                    for (int w = 0; w < plan.PX.Length; w++)
                    {
                        // Every loop point must sit over ground no higher than 6.375, and within
                        // 120.01 of x = 0.
                        deep &= DolphinGround(lay, plan.PX[w], plan.PZ[w]) <= 6.375f;
                        inBand &= Mathf.Abs(plan.PX[w]) <= 120.01f;
                    }

                    // Poses are sampled at two water levels, 6.75 and 13. The smoothness, speed
                    // and air statistics come only from the higher one.
                    float low = 6.75f, high = 13f;
                    Vector3 last = Vector3.zero;
                    for (int step = 0; step < 3000; step++)
                    {
                        // 3000 steps of 0.2 time units, with each dolphin offset by 977 so
                        // different dolphins sample different stretches.
                        double tau = 1234.5 + step * 0.2 + n * 977d;
                        foreach (float level in new[] { low, high })
                        {
                            Vector3 pose = DolphinPose(lay, plan, tau, level, false, true, out float speed, out bool air);
                            Vector3 again = DolphinPose(lay, plan, tau, level, false, true, out _, out _);
                            posesRepeat &= pose == again && !float.IsNaN(pose.x + pose.y + pose.z);
                            float ground = DolphinGround(lay, pose.x, pose.z);
                            // Ground clearance is waived where the water is under 1 deep, since
                            // the ceiling then overrides the floor.
                            bool aboveGround = pose.y >= ground + 0.8f - 0.01f || level - ground < 1f;
                            // An airborne pose may reach the 1.3 arc peak. Otherwise it must stay
                            // at the surface or below it. The frozen pose must never be airborne
                            // and must stay 0.8 under.
                            bool belowTop = air ? pose.y <= level + 1.3f + 0.01f : pose.y <= level + 0.001f;
                            Vector3 iced = DolphinPose(lay, plan, tau, level, true, true, out _, out bool icedAir);
                            belowTop &= !icedAir && iced.y <= level - 0.8f + 0.001f;
                            offGround &= aboveGround;
                            underSurface &= belowTop;
                            tooLow += aboveGround ? 0 : 1;
                            tooHigh += belowTop ? 0 : 1;
                            if (level == high)
                            {
                                if (step > 0)
                                {
                                    Vector3 move = pose - last;
                                    move.y = 0f;
                                    // The allowed horizontal step between samples grows with
                                    // speed, plus a fixed 2.5 margin. Any excess is recorded as
                                    // worstStep.
                                    float over = move.magnitude - (speed * 0.2f * 1.6911504f + 2.2f + 0.3f);
                                    smooth &= over <= 0f;
                                    worstStep = Mathf.Max(worstStep, over);
                                }
                                last = pose;
                                minSpeed = Mathf.Min(minSpeed, speed);
                                maxSpeed = Mathf.Max(maxSpeed, speed);
                                speedSum += speed;
                                samples++;
                                airborne += air ? 1 : 0;
                                highest = Mathf.Max(highest, pose.y - level);
                            }
                        }
                    }
                }

                check(tag + "plans repeat and build in slices", same && slices > 0, string.Format(inv, "{0:0} ms for {1} slices", ms, slices));
                check(tag + "every dolphin finds a loop", allLoop, string.Format(inv, "loops {0:0}-{1:0} u, {2} of {3} smoothed, {4} of {5} waypoints kept, deep share from {6:0.00}", shortest, longest, smoothed, plans.Count, kept, marks, deepShare));
                check(tag + "loop over deep open water inside the clear band", deep && inBand && shallow == 0, shallow.ToString() + " shallow points");
                check(tag + "poses repeat, keep off the ground, under the surface and the ice", posesRepeat && offGround && underSurface, string.Format(inv, "{0} too low, {1} too high", tooLow, tooHigh));
                check(tag + "moves smoothly along the loop", smooth, string.Format(inv, "worst step over the allowance {0:0.00} u", worstStep));
                check(tag + "calm and sprint phases, clearly faster than the shark", minSpeed < 4.21f && maxSpeed >= 8f && samples > 0 && speedSum / samples > 3.9f, string.Format(inv, "{0:0.0}-{1:0.0} u/s, mean {2:0.0} u/s", minSpeed, maxSpeed, samples > 0 ? speedSum / samples : 0f));
                check(tag + "jumps out of the water now and then", airborne > 0 && highest <= 1.31f, string.Format(inv, "{0:0.0}% airborne, highest {1:0.00} u", 100f * airborne / Mathf.Max(1, samples), highest));

                bool visits = true;
                float largestStep = 0f;
                DolphinPlan first = plans[0];
                if (first.State == 1)
                {
                    const float sea = 13f;
                    for (int k = 0; k < 20; k++)
                    {
                        double tau = 500d + 37.3 * k;
                        Vector3 onLoop = DolphinPose(lay, first, tau, sea, false, true, out _, out _);
                        // Uses a centre 6 and 5 units off the loop pose, 1 below the surface,
                        // alternating spin by k.
                        Vector3 centre = onLoop + new Vector3(6f, 0f, 5f);
                        centre.y = sea - 1f;
                        int spin = k % 2 == 0 ? 1 : -1;
                        float approach = 1.2f;
                        float stay = 20f + k;
                        float back = 7f;
                        // Every third visit passes NaN to exercise DolphinFlight's straight-away
                        // fallback.
                        float flee = k % 3 == 0 ? float.NaN : DolphinFleeAngle(lay, onLoop, centre, sea);
                        Vector3 start = DolphinVisit(lay, first, tau, 0f, approach, stay, back, spin, centre, sea, false, true, flee, out int startStage);
                        DolphinVisit(lay, first, tau, DolphinVisitFor(approach, stay, back) + 0.1f, approach, stay, back, spin, centre, sea, false, true, flee, out int endStage);
                        float jump = 0f;
                        // Samples 0.001 either side of both stage boundaries. Positions must
                        // differ by under 0.1 there.
                        foreach (float edge in new[] { approach, approach + stay })
                        {
                            Vector3 before = DolphinVisit(lay, first, tau, edge - 0.001f, approach, stay, back, spin, centre, sea, false, true, flee, out _);
                            Vector3 after = DolphinVisit(lay, first, tau, edge + 0.001f, approach, stay, back, spin, centre, sea, false, true, flee, out _);
                            jump = Mathf.Max(jump, Vector3.Distance(before, after));
                        }
                        Vector3 circling = DolphinVisit(lay, first, tau, approach + 0.5f * stay, approach, stay, back, spin, centre, sea, false, true, flee, out int circleStage);
                        Vector3 leaving = DolphinVisit(lay, first, tau, approach + stay + 0.95f * back, approach, stay, back, spin, centre, sea, false, true, flee, out int leaveStage);
                        Vector2 fromCentre = new Vector2(circling.x - centre.x, circling.z - centre.z);
                        Vector2 gone = new Vector2(leaving.x - centre.x, leaving.z - centre.z);
                        largestStep = Mathf.Max(largestStep, jump);
                        // The visit must start exactly on the loop, report the four stages in
                        // order, circle within about 4 of the centre and end up more than 24 away.
                        visits &= Vector3.Distance(start, onLoop) < 0.001f && startStage == 0 && circleStage == 1 && leaveStage == 2 && endStage == 3 && jump < 0.1f && fromCentre.magnitude <= 4.01f && fromCentre.magnitude <= 6f && gone.magnitude > 24f;
                    }
                }
                check(tag + "visit leaves the loop, stays with the group and flees without a jump", visits, string.Format(inv, "largest step {0:0.000} u", largestStep));
            }

            FinalAscentSeaLife.Builder mesh = FinalAscentSeaLife.Dolphin();
            // Triangle indices must come in threes and stay in range, and per-vertex lists C, W
            // and G must match V in count. The mesh is allowed at most 1100 triangles.
            bool valid = mesh.T.Count % 3 == 0 && mesh.C.Count == mesh.V.Count && mesh.W.Count == mesh.V.Count && mesh.G.Count == mesh.V.Count && mesh.T.Count / 3 <= 1100;
            foreach (int index in mesh.T)
                valid &= index >= 0 && index < mesh.V.Count;
            float nose = float.NegativeInfinity;
            float fin = float.NegativeInfinity;
            float tail = float.PositiveInfinity;
            float tailFlap = 0f;
            float headFlap = 0f;
            for (int k = 0; k < mesh.V.Count; k++)
            {
                Vector3 v = mesh.V[k];
                Vector2 w = mesh.W[k];
                valid &= !float.IsNaN(v.x + v.y + v.z) && w.x >= 0f && w.x <= 1f && w.y >= 0f && w.y <= 1f;
                nose = Mathf.Max(nose, v.z);
                fin = Mathf.Max(fin, v.y);
                // Records W.y at the rearmost vertex and the largest W.y among vertices with z >
                // 0. The check then wants the tail above 0.9 and the front at exactly 0.
                if (v.z < tail)
                {
                    tail = v.z;
                    tailFlap = w.y;
                }
                if (v.z > 0f)
                    headFlap = Mathf.Max(headFlap, w.y);
            }
            foreach (Vector3 normal in mesh.Normals())
                valid &= Mathf.Abs(normal.magnitude - 1f) < 0.01f;
            check("dolphin mesh valid, in budget, flukes flap, head still", valid && Mathf.Abs(fin - 0.34f) < 0.02f && nose > 0.95f && tail < -0.95f && tailFlap > 0.9f && headFlap == 0f, string.Format(inv, "{0} tris, nose {1:0.00}, fin {2:0.00}, tail {3:0.00}, {4:0.0} m long", mesh.T.Count / 3, nose, fin, tail, (nose - tail) * 0.8f * CharacterStats.unitsToMeters));
        }

        /// <summary>
        /// Sizes Kits and Roles to the island count, then assigns roles in a fixed order with
        /// distinct salts 1–5.
        /// </summary>
        private static void Dressing(Layout lay)
        {
            int count = lay.Islands.Count;
            lay.Kits = new int[count];
            lay.Roles = new IslandRole[count];
            uint seed = lay.Seed ^ 888405u;
            // Size beyond CanyonFromPercent adds groves and castaways. An excess of 450 gives 1 +
            // 2 = 3 groves and 1 + 1 = 2 castaways.
            int extra = Mathf.Max(0, lay.Percent - CanyonFromPercent);
            Assign(lay, seed, 1, IslandRole.Grove, 1 + Mathf.FloorToInt(extra / 200f), i => GroveFits(lay.Islands[i]));
            Assign(lay, seed, 2, IslandRole.Castaway, 1 + Mathf.FloorToInt(extra / 250f), i => CastawayFits(lay.Islands[i]));
            if (CoveRolled(lay.Seed, lay.Percent))
                Assign(lay, seed, 3, IslandRole.Cove, 1, i => CoveFits(lay.Islands[i]));
            // Reef count is Percent/100 rounded, at least 1: 500 % gives 5.
            Assign(lay, seed, 4, IslandRole.Reef, Mathf.Max(1, Mathf.RoundToInt(1f * lay.Percent / 100f)), i => ReefFits(lay, i));
            Assign(lay, seed, 5, IslandRole.Mole, 1, i => MoleFits(lay.Islands[i]));

            // Turns roles into island state. The Reef flag is set here, before TropicsOf runs, so
            // TropicFits can exclude reef islands. If several islands held Mole or Cove, the last
            // index wins.
            for (int i = 0; i < count; i++)
            {
                IslandRole role = lay.Roles[i];
                if (role == IslandRole.Reef)
                {
                    Island island = lay.Islands[i];
                    island.Reef = true;
                    // The island is read, changed and stored back into the list.
                    lay.Islands[i] = island;
                }
                else if (role == IslandRole.Mole)
                {
                    lay.Mole = i;
                }
                else if (role == IslandRole.Cove)
                {
                    lay.Cove = i;
                }
                lay.Kits[i] = KitMaskOf(lay.Islands[i], role, FinalAscentSummitScree.Mix(seed, 1047u, (uint)i));
            }

            for (int i = 0; i < count; i++)
            {
                // A second per-island hash, salted differently from the kit hash, drives landmark
                // placement.
                uint roll = FinalAscentSummitScree.Mix(seed, 51771u, (uint)i);
                switch (lay.Roles[i])
                {
                    case IslandRole.Grove:
                        // A grove gets a camp on half the rolls, and only when FlatSpotOn finds a
                        // spot. KeepOff stores x, z and 4.5 in its third component.
                        if (FinalAscentSummitScree.Roll(roll, 1) < 0.5f && FlatSpotOn(lay, i, roll, 0.35f, out Landmark camp))
                        {
                            lay.Camps.Add(camp);
                            lay.KeepOff.Add(new Vector3(camp.X, camp.Z, 4.5f));
                        }
                        break;
                    case IslandRole.Castaway:
                        if (FlatSpotOn(lay, i, roll, 0.3f, out Landmark shelter))
                        {
                            lay.Shelters.Add(shelter);
                            lay.KeepOff.Add(new Vector3(shelter.X, shelter.Z, 5f));
                            // (−DirZ, DirX) is the shelter direction turned 90°, so the two bags
                            // sit 3 units to either side of the shelter, rounded with Round16.
                            float sideX = -DirZ[shelter.Dir];
                            float sideZ = DirX[shelter.Dir];
                            foreach (float side in new[] { -1f, 1f })
                                lay.CastawayBags.Add(new Vector2(FinalAscentGrow.Round16(shelter.X + sideX * side * 3f), FinalAscentGrow.Round16(shelter.Z + sideZ * side * 3f)));
                        }
                        break;
                    case IslandRole.Cove:
                        CoveSpots(lay, i, roll);
                        break;
                }
            }
            // These run after roles and flags are set. TropicsOf must come before JunglesOf, which
            // reads lay.Tropic.
            ArchesOf(lay, seed);
            SerpentsOf(lay, seed);
            TropicsOf(lay, seed);
            JunglesOf(lay, seed);
        }

        /// <summary>
        /// Tall (top ≥ 14) organ, stack or skerry islands that are not refuge, wreck or reef.
        /// </summary>
        private static bool TropicFits(Island c)
        {
            return (c.Kind == IslandKind.Organ || c.Kind == IslandKind.Stack || c.Kind == IslandKind.Skerry)
                && !c.Refuge && !c.Wreck && !c.Reef && c.Top >= 14f;
        }

        /// <summary>
        /// Groups fitting islands with a union-find and makes whole groups tropic, guaranteeing at
        /// least one group when any island fits.
        /// </summary>
        private static void TropicsOf(Layout lay, uint seed)
        {
            int count = lay.Islands.Count;
            lay.Tropic = new bool[count];
            // root[i] = −1 marks an island that does not fit. Find follows parents to the root
            // without compressing the path.
            int[] root = new int[count];
            int Find(int s)
            {
                while (root[s] != s)
                    s = root[s];
                return s;
            }

            for (int i = 0; i < count; i++)
                root[i] = TropicFits(lay.Islands[i]) ? i : -1;

            for (int g = 0; g < count; g++)
            {
                for (int h = g + 1; h < count && root[g] >= 0; h++)
                {
                    if (root[h] < 0)
                        continue;
                    Island a = lay.Islands[g];
                    Island b = lay.Islands[h];
                    float dx = a.X - b.X;
                    float dz = a.Z - b.Z;
                    float reach = a.Radius + b.Radius + 8f;
                    // Islands join when their circles come within 8 units of each other. The
                    // larger root is pointed at the smaller, so every group's root stays its
                    // lowest index.
                    if (dx * dx + dz * dz < reach * reach)
                    {
                        int ra = Find(g);
                        int rb = Find(h);
                        root[Mathf.Max(ra, rb)] = Mathf.Min(ra, rb);
                    }
                }
            }

            int lowest = -1;
            float lowestRoll = 2f;
            bool any = false;
            for (int o = 0; o < count; o++)
            {
                if (root[o] != o)
                    continue;
                // Each group rolls once. A roll under 0.5 makes every member tropic, and the
                // lowest roll is remembered as a fallback.
                float roll = FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(seed, 31244u, (uint)o), 1);
                if (roll < 0.5f)
                {
                    any = true;
                    for (int q = 0; q < count; q++)
                        lay.Tropic[q] |= root[q] >= 0 && Find(q) == o;
                }
                if (roll < lowestRoll)
                {
                    lowestRoll = roll;
                    lowest = o;
                }
            }
            // If no group rolled under 0.5, the group with the lowest roll becomes tropic anyway:
            // rolls 0.7 and 0.9 select the 0.7 group.
            if (!any && lowest >= 0)
            {
                for (int r = 0; r < count; r++)
                    lay.Tropic[r] = root[r] >= 0 && Find(r) == lowest;
            }
        }

        /// <summary>
        /// Looks only in the z bucket containing the point. Missing arrays or an out-of-range
        /// bucket mean false, and a tropic island counts only where its height there exceeds 1.5.
        /// </summary>
        internal static bool TropicAt(Layout lay, float x, float z)
        {
            if (lay.Tropic == null || lay.Buckets == null || lay.Buckets.Length == 0)
                return false;
            int bucket = Mathf.FloorToInt((z - FrontZ) / Bucket);
            if (bucket < 0 || bucket >= lay.Buckets.Length || lay.Buckets[bucket] == null)
                return false;
            foreach (int i in lay.Buckets[bucket])
            {
                if (lay.Tropic[i] && IslandHeight(lay.Islands[i], x, z, 0.5f) > 1.5f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Highest tropic island height at the point within its z bucket, or negative infinity when
        /// there is none.
        /// </summary>
        internal static float TropicTop(Layout lay, float x, float z)
        {
            float top = float.NegativeInfinity;
            if (lay.Tropic == null || lay.Buckets == null || lay.Buckets.Length == 0)
                return top;
            int bucket = Mathf.FloorToInt((z - FrontZ) / Bucket);
            if (bucket < 0 || bucket >= lay.Buckets.Length || lay.Buckets[bucket] == null)
                return top;
            foreach (int i in lay.Buckets[bucket])
            {
                if (lay.Tropic[i])
                    top = Mathf.Max(top, IslandHeight(lay.Islands[i], x, z, 0.5f));
            }
            return top;
        }

        /// <summary>
        /// A signed margin that is positive only when h is above a wobbly line near 13.5 and below
        /// the tropic top plus 0.6. With no wobble, h 15 and top 16 give min(1.5, 1.6) = 1.5. With
        /// no tropic island it is −2.
        /// </summary>
        internal static float TropicGreen(Layout lay, float x, float z, float h)
        {
            float top = TropicTop(lay, x, z);
            if (float.IsNegativeInfinity(top))
                return -2f;
            float wobble = 1.4f * (0.65f * FinalAscentExitLip.Signed(x * 0.17f, z * 0.17f, lay.Seed ^ 27166u) + 0.35f * FinalAscentExitLip.Signed(x * 0.53f, z * 0.53f, lay.Seed ^ 27182u));
            float aboveLine = h - 13.5f + wobble;
            float belowTop = top - h + 0.6f + 0.4f * wobble;
            return Mathf.Min(aboveLine, belowTop);
        }

        /// <summary>
        /// Scatters jungle plants on a 2.3-unit grid over each tropic island's reach square,
        /// jittering each cell's point by up to ±0.4 of a cell.
        /// </summary>
        private static void JunglesOf(Layout lay, uint seed)
        {
            float total = 0f;
            foreach (float w in JungleWeight)
                total += w;
            const float minHeight = 14f;
            Func<float, float, float> height = (px, pz) => Height(lay, px, pz);
            // A cell key packs gx into the high 32 bits and gz into the low ones, so a cell
            // accepted for one island is skipped for any overlapping island.
            var taken = new HashSet<long>();
            for (int i = 0; i < lay.Islands.Count; i++)
            {
                Island island = lay.Islands[i];
                // Depends on lay.Tropic from TropicsOf, which Dressing calls first.
                if (!lay.Tropic[i])
                    continue;
                int x0 = Mathf.FloorToInt((island.X - island.Reach) / 2.3f);
                int x1 = Mathf.CeilToInt((island.X + island.Reach) / 2.3f);
                int z0 = Mathf.FloorToInt((island.Z - island.Reach) / 2.3f);
                int z1 = Mathf.CeilToInt((island.Z + island.Reach) / 2.3f);
                int planted = 0;
                for (int gx = x0; gx <= x1 && planted < JungleMost; gx++)
                {
                    for (int gz = z0; gz <= z1 && planted < JungleMost; gz++)
                    {
                        long key = ((long)gx << 32) ^ (uint)gz;
                        if (taken.Contains(key))
                            continue;
                        // Adding 8192 shifts grid coordinates so negative cells hash as unsigned
                        // values. The hash depends only on the cell, so results repeat for a seed.
                        uint r = FinalAscentSummitScree.Mix(seed ^ 28870u, (uint)(gx + 8192), (uint)(gz + 8192));
                        float x = FinalAscentGrow.Round16((gx + 0.5f + (FinalAscentSummitScree.Roll(r, 2) - 0.5f) * 0.8f) * 2.3f);
                        float z = FinalAscentGrow.Round16((gz + 0.5f + (FinalAscentSummitScree.Roll(r, 3) - 0.5f) * 0.8f) * 2.3f);
                        float density = 0.4f + 1.2f * (0.5f + 0.5f * FinalAscentExitLip.Signed(x / 11f, z / 11f, seed ^ 39548u));
                        float y = Height(lay, x, z);
                        // Keeps a point only if it passes the density roll, lies on a tropic
                        // island, stands at height 14 or more, has at least 0.6 green margin, is
                        // not too steep and passes JungleClear.
                        if (FinalAscentSummitScree.Roll(r, 1) >= 0.55f * density
                            || !TropicAt(lay, x, z)
                            || y < minHeight
                            || TropicGreen(lay, x, z, y) < 0.6f
                            || FinalAscentExitLip.Steepness(height, x, z) > 0.85f
                            || !JungleClear(lay, x, z))
                            continue;
                        taken.Add(key);
                        // A weighted pick: with weights 2, 1, 1 (total 4), a pick of 2.5 passes
                        // kind 0, leaving 0.5, and stops at kind 1. The last kind takes any
                        // remainder.
                        float pick = FinalAscentSummitScree.Roll(r, 4) * total;
                        int kind = 0;
                        while (kind < JungleWeight.Length - 1 && pick >= JungleWeight[kind])
                        {
                            pick -= JungleWeight[kind];
                            kind++;
                        }
                        lay.Jungle.Add(new JunglePlant
                        {
                            X = x,
                            Z = z,
                            Kind = kind,
                            Yaw = FinalAscentSummitScree.Roll(r, 5) * 360f,
                            Size = FinalAscentSummitScree.Roll(r, 6),
                            Island = i
                        });
                        // Counts plants per island, and the loops stop once JungleMost is reached.
                        planted++;
                    }
                }
            }
        }
    }
}
