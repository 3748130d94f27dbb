using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using static TrueFinalAscent.FinalAscentChain;
using static TrueFinalAscent.FinalAscentBuilder;
using static TrueFinalAscent.FinalAscentDecor;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        /// <summary>Self-checks of the giant planning math: one line per check,
        /// "ok" or "FAIL" with the value that was read.</summary>
        internal static List<string> GiantsSelfTest()
        {
            List<string> lines = new List<string>();
            // Invariant culture keeps the decimal point the same in every locale.
            string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
            void Check(string what, bool ok, string got) =>
                lines.Add((ok ? "ok   " : "FAIL ") + what + (got != null ? " -> " + got : ""));

            bool rising = true;
            float last = 1f;
            // last starts at 1, so the factor at GiantFrom must already exceed 1. Each later
            // percent must rise strictly and stay at or under 3.
            foreach (int pct in new[] { GiantFrom, 300, RestFrom, 500 })
            {
                float factor = ClimbFactor(pct);
                rising &= factor > last && factor <= 3f;
                last = factor;
            }
            Check("giants climb factor rises 200-500 within bounds",
                rising && ClimbFactor(100) == 1f && ClimbFactor(50) == 1f,
                F(ClimbFactor(GiantFrom)) + "/" + F(ClimbFactor(500)));
            Check("giants silhouette count 0/0/1/4",
                SilhouetteCount(50) == 0 && SilhouetteCount(100) == 0 && SilhouetteCount(GiantFrom) == 1 && SilhouetteCount(500) == 4,
                SilhouetteCount(300).ToString(CultureInfo.InvariantCulture));
            // At 500 the smallest silhouette factor must not fall below the largest at GiantFrom,
            // within 0.0001.
            Check("giants silhouette factor within 2-4",
                SilhouetteFactor(GiantFrom, 0f) == 2f && SilhouetteFactor(500, 0.999f) <= 4f
                && SilhouetteFactor(500, 0f) > SilhouetteFactor(GiantFrom, 0.999f) - 0.0001f,
                F(SilhouetteFactor(500, 0.5f)));
            // A negative growth must give 0 giants.
            Check("giants tropics count 1/3/4/6",
                TropicsGiantCount(GloomPlaceholderHalf) == 1 && TropicsGiantCount(704f) == 3 && TropicsGiantCount(1056f) == 4
                && TropicsGiantCount(1408f) == 6 && TropicsGiantCount(-176f) == 0,
                TropicsGiantCount(704f).ToString(CultureInfo.InvariantCulture));

            bool staggered = true;
            for (int count = 1; count <= 6; count++)
            {
                float previous = float.NegativeInfinity;
                for (int index = 0; index < count; index++)
                {
                    float top = TropicsTop(index, count, 379f, 1408f);
                    // Tops must rise strictly with index and stay strictly inside (379, 379 + 1408
                    // = 1787).
                    staggered &= top > previous && top > 379f && top < 1787f;
                    previous = top;
                }
            }
            Check("giants tropics tops staggered inside the growth", staggered, F(TropicsTop(0, 6, 379f, 1408f)));
            Check("giants gloom factor 2.2-3.2", GloomFactor(0f) == 2.2f && GloomFactor(0.999f) < GardenPitch, null);

            // The arguments are factor, height, reach, foot y, camp y and horizontal distance to
            // the camp. With the camp 400 m away, a factor of 2 comes through unchanged.
            float freeCrown = ClimbFit(2f, 513f, 50f, 238f, 1268f, 400f);
            float clearCamp = ClimbFit(2.5f, 513f, 50f, 238f, 1268f, 30f);
            Check("giants climb fit keeps a free crown", freeCrown == 2f, F(freeCrown));
            // With the camp 30 m away the top must stay 25 m under it: 238 + 513·f ≤ 1243 gives f
            // ≤ 1.959. Otherwise the fit must land on its floor of 1.2.
            Check("giants climb fit clears the camp", clearCamp < 2.5f && (238f + 513f * clearCamp <= 1243f || clearCamp == 1.2f), F(clearCamp));
            // With the camp far off, the top is capped 150 m over the camp: (1066 − 238) / 513 ≈
            // 1.614.
            Check("giants climb fit caps the landmark",
                ClimbFit(3f, 513f, 50f, 238f, 916f, 2000f) * 513f + 238f <= 1066.001f,
                F(ClimbFit(3f, 513f, 50f, 238f, 916f, 2000f)));

            bool inRange = true;
            for (int n = 0; n < 256; n++)
            {
                float roll = GiantHash01(0xC0FFEEu, n, n * 7 + 3);
                inRange &= roll >= 0f && roll < 1f;
            }
            Check("giants hash in [0, 1)", inRange, null);

            List<Vector2> lattice = SilhouetteLattice(12345u);
            List<Vector2> latticeAgain = SilhouetteLattice(12345u);
            // The same salt must give the same list, 2·|FlankX|·|FlankZ| points long, with exactly
            // half of them at negative x.
            bool sameLattice = lattice.Count == latticeAgain.Count && lattice.Count == 2 * FlankX.Length * FlankZ.Length;
            int leftFlank = 0;
            for (int n = 0; sameLattice && n < lattice.Count; n++)
            {
                sameLattice &= lattice[n] == latticeAgain[n];
                leftFlank += lattice[n].x < 0f ? 1 : 0;
            }
            Check("giants lattice deterministic, both flanks",
                sameLattice && leftFlank == FlankX.Length * FlankZ.Length,
                lattice.Count > 0 ? lattice[0].ToString() : "empty");

            int shelfCount = ShelfCount(3076f, 3803f);
            List<ShelfPick> picks = ShelfScatter(3076f, 3803f, 26.4f, shelfCount, 0xBEEFu);
            List<ShelfPick> picksAgain = ShelfScatter(3076f, 3803f, 26.4f, shelfCount, 0xBEEFu);
            bool sameShelves = picks.Count == picksAgain.Count;
            for (int n = 0; sameShelves && n < picks.Count; n++)
            {
                sameShelves = picks[n].Height == picksAgain[n].Height && picks[n].Angle == picksAgain[n].Angle
                    && picks[n].Scale == picksAgain[n].Scale;
            }
            Check("giants shelf scatter deterministic", sameShelves, picks.Count.ToString(CultureInfo.InvariantCulture));
            // A 727 m span gives 52 shelves and a 5000 m span is capped at 140. An inverted span
            // gives 0.
            Check("giants shelf count like the old column, capped",
                shelfCount == 52 && picks.Count == shelfCount && ShelfCount(0f, 5000f) == 140 && ShelfCount(10f, 5f) == 0,
                picks.Count.ToString() + "/" + shelfCount.ToString());

            bool inSpan = true;
            bool keepGap = true;
            bool capped = true;
            int[] sizes = new int[6];
            for (int n = 0; n < picks.Count; n++)
            {
                ShelfPick pick = picks[n];
                inSpan &= pick.Height >= 3076f && pick.Height <= 3803f && pick.Angle >= 0f && pick.Angle < 6.2832f;
                // Scale indexes sizes[0..5], so a scale above 5 throws here.
                sizes[pick.Scale]++;
                capped &= pick.Scale <= ShelfCap(pick.Height, 3076f, 3803f);
                for (int o = 0; o < n; o++)
                {
                    float rise = pick.Height - picks[o].Height;
                    // The horizontal part is the chord between the two shelf directions on a trunk
                    // of radius 26.4. Together with the rise, this gives the straight-line
                    // distance between the shelves.
                    Vector2 across = (new Vector2(Mathf.Cos(pick.Angle), Mathf.Sin(pick.Angle))
                        - new Vector2(Mathf.Cos(picks[o].Angle), Mathf.Sin(picks[o].Angle))) * 26.4f;
                    keepGap &= Mathf.Sqrt(rise * rise + across.sqrMagnitude) >= ShelfNeed(pick.Scale, picks[o].Scale) - HullTeeReach;
                }
            }
            Check("giants shelf scatter inside the span", inSpan, null);
            Check("giants shelves keep their gap (6 m per mean size)", keepGap, null);
            Check("giants shelf sizes 1x to 5x all present, small ones most, 5x rare",
                sizes[1] > sizes[2] && sizes[2] > sizes[3] && sizes[3] > 0 && sizes[4] > 0 && sizes[5] > 0
                && sizes[1] + sizes[2] > 2 * (sizes[3] + sizes[4] + sizes[5]) && sizes[5] * ReefShells <= picks.Count,
                sizes[1].ToString() + "/" + sizes[2].ToString() + "/" + sizes[3].ToString() + "/" + sizes[4].ToString() + "/" + sizes[5].ToString());
            // The bands are [0, .5) for 1x, [.5, .76) for 2x, [.76, .9) for 3x, [.9, .96) for 4x
            // and [.96, 1) for 5x. ShelfThreeFrom and ShelfFiveFrom must stay on those edges.
            Check("giants shelf size bounds 50/26/14/6/4",
                ShelfScaleOf(0f) == 1 && ShelfScaleOf(0.499f) == 1 && ShelfScaleOf(0.5f) == 2 && ShelfScaleOf(0.759f) == 2
                && ShelfScaleOf(ShelfThreeFrom) == 3 && ShelfScaleOf(0.899f) == 3 && ShelfScaleOf(0.9f) == 4
                && ShelfScaleOf(0.959f) == 4 && ShelfScaleOf(ShelfFiveFrom) == 5 && ShelfScaleOf(0.999f) == 5, null);
            // At the span ends and outside it only 1x fits. 4 m in allows 3x, and 8 m in allows
            // 5x.
            Check("giants big shelves keep room to the span ends",
                capped && ShelfCap(10f, 10f, 700f) == 1 && ShelfCap(18f, 10f, 700f) == 5 && ShelfCap(14f, 10f, 700f) == 3
                && ShelfCap(699f, 10f, 700f) == 1 && ShelfCap(5000f, 10f, 700f) == 1, null);

            List<ShelfPick> byHeight = new List<ShelfPick>(picks);
            byHeight.Sort((p, q) => p.Height.CompareTo(q.Height));
            int flips = 0;
            int turns = 0;
            int lastTurn = 0;
            for (int n = 1; n < byHeight.Count; n++)
            {
                float delta = byHeight[n].Angle - byHeight[n - 1].Angle;
                // The wrap into [−π, π] keeps a step across 0 / 2π from reading as a turn the long
                // way round.
                delta -= 6.2831855f * Mathf.Round(delta / 6.2831855f);
                int turn = delta > 0f ? 1 : (delta < 0f ? -1 : 0);
                // Only consecutive non-zero turns count. At least a quarter of them must change
                // sign, so the shelves do not spiral one way up the trunk.
                if (turn != 0 && lastTurn != 0)
                {
                    turns++;
                    flips += turn != lastTurn ? 1 : 0;
                }
                lastTurn = turn != 0 ? turn : lastTurn;
            }
            Check("giants shelf scatter does not wind (>= 25 % turn changes)",
                turns > ReefShells && flips * 4 >= turns, flips.ToString() + "/" + turns.ToString());

            List<ShelfPick> thin = ShelfScatter(10f, 80f, 2f, ShelfCount(10f, 80f), 7u);
            bool thinApart = thin.Count > 0;
            for (int n = 0; n < thin.Count; n++)
            {
                for (int o = 0; o < n; o++)
                {
                    thinApart &= ShelfApart(thin[n], thin[o], 2f);
                }
            }
            Check("giants shelf scatter on a thin trunk stays apart", thinApart, thin.Count.ToString(CultureInfo.InvariantCulture));

            bool directions = true;
            for (int n = -40; n <= 40; n++)
            {
                float angle = 0.37f * n;
                directions &= (DirOf(angle) - new Vector2(Mathf.Cos(angle), Mathf.Sin(angle))).magnitude < 0.0001f;
            }
            Check("giants direction of an angle matches cos/sin", directions, DirOf(2f).ToString("F4"));

            // A null variant must be accepted, so a place whose variant cannot be read still gets
            // giants. The names below show that case differences are accepted.
            bool variants = !GiantVariantOk(ChainKind.Roots, "- Redwood Clearcut Variant") && GiantVariantOk(ChainKind.Roots, null)
                && GiantVariantOk(ChainKind.Gloom, null) && GiantVariantOk(ChainKind.Tropics, "Thorny");
            foreach (string variant in new[] { "- Redwoods Default Variant", "- Cave Mania Variant", "- Deep Water variant", "- redwoods deep woods Variant" })
            {
                variants &= GiantVariantOk(ChainKind.Roots, variant);
            }
            Check("giants only in Roots variants with standing plateau redwoods", variants, null);

            float step = GloomStep();
            // This is an exact float compare, so the step must come out as exactly 770.
            Check("giants gloom z growth per +100 % is 770", step == 770f, F(step));
            Check("giants gloom count 0/1/1/2/2/3",
                GloomGiantCount(-231f, step) == 0 && GloomGiantCount(770f, step) == 1 && GloomGiantCount(1155f, step) == 1
                && GloomGiantCount(1540f, step) == 2 && GloomGiantCount(2310f, step) == 2 && GloomGiantCount(3080f, step) == 3,
                GloomGiantCount(2310f, step).ToString(CultureInfo.InvariantCulture));

            bool windows = true;
            string gaps = null;
            foreach (int pct in new[] { GiantFrom, 300, RestFrom, 500 })
            {
                // The swamp length is the base 770.4 plus one step per 100 % above 100. At 300
                // that is 770.4 + 2·770 = 2310.4, with a growth of 1540 for 2 giants.
                float length = 770.4f + step * (pct - 100) / 100f;
                int count = GloomGiantCount(step * (pct - 100) / 100f, step);
                float[] targets = GloomTargets(7000f, 7000f + length, count, (uint)(24301 + pct));
                float[] targetsAgain = GloomTargets(7000f, 7000f + length, count, (uint)(24301 + pct));
                float half = GloomWindowOf(length, count);
                windows &= targets.Length == count && half > 0f && half <= 200f;
                for (int n = 0; n < targets.Length; n++)
                {
                    windows &= targets[n] == targetsAgain[n] && targets[n] - half >= 7000f && targets[n] + half <= 7000f + length;
                    // Each target must map back to its own slot, and a point 1 m past its window
                    // edge must not.
                    windows &= GloomSlotOf(targets[n], targets, half) == n && GloomSlotOf(targets[n] + half + 1f, targets, half) != n;
                    if (n > 0)
                    {
                        // The gap is measured between window edges, not between centres.
                        float gap = targets[n] - targets[n - 1] - 2f * half;
                        windows &= gap >= 600f;
                        gaps = (gaps != null ? gaps + " " : "") + pct.ToString() + ":" + F(gap);
                    }
                }
            }
            Check("giants gloom windows inside the swamp, deterministic, >= 600 m apart", windows, gaps);

            Vector2 turned = new Vector2(1f, 0f);
            float turnStep = CoralMute;
            for (int n = 0; n < 100; n++)
            {
                turned = Turn(turned, turnStep);
            }
            // After 100 repeated turns, drift must stay within 0.002 of the exact cos/sin, and the
            // length within 0.0001 of 1.
            float turnTotal = 100f * turnStep;
            Vector2 expected = new Vector2(Mathf.Cos(turnTotal), Mathf.Sin(turnTotal));
            List<Vector3> ringPoints = new List<Vector3>
            {
                new Vector3(10f, 5f, 0f), new Vector3(-10f, -5f, 0f), new Vector3(0f, 0f, 10f), new Vector3(0f, 0f, -10f),
            };
            // The y offsets of ±5 must not change the 10 m radius, and an empty list gives 0.
            Check("giants ring radius is horizontal",
                Mathf.Abs(RingRadius(ringPoints) - 10f) < 0.0001f && RingRadius(new List<Vector3>()) == 0f,
                F(RingRadius(ringPoints)));
            Check("giants turn stays a unit and tracks the angle",
                Mathf.Abs(turned.magnitude - 1f) < 0.0001f && (turned - expected).magnitude < 0.002f, turned.ToString("F4"));
            return lines;
        }

        /// <summary>A grown Roots, Tropics or Gloom place at Grow 200 and up,
        /// in a variant that lets giants stand.</summary>
        internal static bool GiantPlace(ChainInstance place)
        {
            if (place == null || place.Root == null || !Grows(place) || place.Percent < GiantFrom)
            {
                return false;
            }
            if (place.Kind != ChainKind.Roots && place.Kind != ChainKind.Tropics && place.Kind != ChainKind.Gloom)
            {
                return false;
            }
            return GiantVariantOk(place.Kind, ActiveVariantOf(place));
        }

        /// <summary>The variant whose props are standing now, null when none reads.</summary>
        private static string ActiveVariantOf(ChainInstance place)
        {
            FinalAscentSetup.BiomeVariants v = VariantsOf(place.Kind);
            if (v == null || v.Names == null || v.Names.Length == 0)
            {
                return null;
            }
            Transform root = place.Root.transform;
            Transform parent = DeepFindPublic(root, v.Segment);
            if (parent == null)
            {
                return null;
            }
            if (v.Kind == VariantObject.BiomeVariantKind.Default)
            {
                // Components are searched under inactive objects too. ActiveUnder keeps only the
                // standing one, and the first match wins.
                foreach (BiomeVariant bv in parent.GetComponentsInChildren<BiomeVariant>(true))
                {
                    if (Array.IndexOf(v.Names, bv.name) >= 0 && ActiveUnder(bv.transform, root))
                    {
                        return bv.name;
                    }
                }
            }
            else
            {
                foreach (VariantObject vo in parent.GetComponentsInChildren<VariantObject>(true))
                {
                    if (Array.IndexOf(v.Names, vo.name) >= 0 && ActiveUnder(vo.transform, root))
                    {
                        return vo.name;
                    }
                }
            }
            return null;
        }

        /// <summary>The places that get giants, rebuilt whenever the chain plan changes.</summary>
        private static bool GiantsReady()
        {
            List<ChainInstance> all = FinalAscentChain.Instances;
            ChainInstance first = all.Count > 0 ? all[0] : null;
            int root = first != null && first.Root != null ? first.Root.GetInstanceID() : 0;
            // The plan is keyed by the first instance's reference, the instance count and that
            // instance's root ID (0 without a root). Any change clears jobs, tallies and places
            // together, so no tally outlives the plan it was measured in.
            if (!ReferenceEquals(first, _giantPlan) || _giantCount != all.Count || _giantRoot != root)
            {
                _giantPlan = first;
                _giantCount = all.Count;
                _giantRoot = root;
                GiantJobs.Clear();
                GiantTallies.Clear();
                GiantPlaces.Clear();
                foreach (ChainInstance place in all)
                {
                    if (GiantPlace(place))
                    {
                        GiantPlaces.Add(place);
                    }
                }
            }
            return GiantPlaces.Count > 0;
        }

        /// <summary>One run's measured growth, kept per instance.</summary>
        private static GiantTally TallyOf(ChainInstance place)
        {
            if (!GiantTallies.TryGetValue(place.Index, out GiantTally tally))
            {
                tally = new GiantTally();
                GiantTallies[place.Index] = tally;
            }
            return tally;
        }

        private static GiantJob JobOf(PropSpawner spawner)
        {
            int key = spawner.GetInstanceID();
            if (GiantJobs.TryGetValue(key, out GiantJob cached))
            {
                return cached;
            }
            GiantJob job = null;
            Transform self = spawner.transform;
            foreach (ChainInstance place in GiantPlaces)
            {
                Transform root = place.Root.transform;
                if (!self.IsChildOf(root))
                {
                    continue;
                }
                string name = FinalAscentNames.Plain(self.name) ?? "";
                // The text after '~' is a slot. Roots takes only unslotted spawners. Tropics takes
                // none or 'b' plus an integer, as in "BigTree~b3".
                int cut = name.IndexOf('~');
                string baseName = (cut >= 0 ? name.Substring(0, cut) : name).Trim();
                string slot = cut >= 0 ? name.Substring(cut + 1) : null;
                string parent = self.parent != null ? (FinalAscentNames.Plain(self.parent.name) ?? "").Trim() : "";
                switch (place.Kind)
                {
                    case ChainKind.Roots:
                    {
                        Transform cSeg = root.Find(Roots.Segment);
                        if (slot == null && cSeg != null && self.IsChildOf(cSeg) && ForestKey(cSeg, self) == RootsGiantKey)
                        {
                            job = new GiantJob { Place = place, Role = GiantRole.Roots };
                        }
                        break;
                    }
                    case ChainKind.Tropics:
                    {
                        if (baseName == "BigTree" && parent == "Props_Wall"
                            && (slot == null
                                || (slot.Length > 1 && slot[0] == 'b'
                                    && int.TryParse(slot.Substring(1), NumberStyles.Integer,
                                        CultureInfo.InvariantCulture, out _))))
                        {
                            job = new GiantJob { Place = place, Role = GiantRole.Tropics };
                        }
                        break;
                    }
                    case ChainKind.Gloom:
                    {
                        if (baseName == "MangroveHuge" && parent == "Props")
                        {
                            job = new GiantJob { Place = place, Role = GiantRole.Gloom };
                        }
                        break;
                    }
                }
                // A spawner belongs to the first place whose root contains it. The scan stops
                // there even when no role matched.
                break;
            }
            // Null results are cached too, so a spawner that is not a giant spawner costs one
            // lookup per plan.
            GiantJobs[key] = job;
            return job;
        }

        /// <summary>Called after a spawner placed its props: grows the newest clone
        /// when the spawner is one of the giant spawners of a giant place.</summary>
        internal static void GiantPlaced(PropSpawner spawner, int before)
        {
            if (_giantsBroken || spawner == null || !FinalAscentBuilder.Building || !FinalAscentBuilder.ChainBuild)
            {
                return;
            }
            GiantJob job;
            Transform climb;
            try
            {
                job = GiantsReady() ? JobOf(spawner) : null;
            }
            catch (Exception e)
            {
                _giantsBroken = true;
                Plugin.Log.LogError($"{Tag} Grow giants: registry failed, giants off for this session: {e}");
                return;
            }
            if (job == null)
            {
                return;
            }
            climb = Newest(spawner.transform);
            if (climb == null)
            {
                return;
            }
            try
            {
                // A call with before == 0 starts a fresh run for this spawner. Its earlier marks,
                // slot claims and Roots totals are dropped so a respawn is not counted twice.
                if (before == 0)
                {
                    ForgetRun(job, spawner);
                }
                switch (job.Role)
                {
                    case GiantRole.Roots:
                        RootsGiant(job, spawner, climb);
                        break;
                    case GiantRole.Tropics:
                        TropicsGiant(job, spawner, climb);
                        break;
                    case GiantRole.Gloom:
                        GloomGiant(job, spawner, climb, before);
                        break;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"{Tag} Grow {job.Place.Kind} slot {job.Place.Index + 1}: giant at '{spawner.name}' failed: {e}");
            }
        }

        private static void ForgetRun(GiantJob job, PropSpawner spawner)
        {
            job.Made = 0;
            int key = spawner.GetInstanceID();
            if (!GiantTallies.TryGetValue(job.Place.Index, out GiantTally tally))
            {
                return;
            }
            tally.Marks.RemoveAll(m => m.Spawner == key);
            if (job.Role == GiantRole.Roots)
            {
                tally.Climb = 0;
                tally.Silhouettes = 0;
                tally.Shelves = 0;
                tally.ShelvesBig = 0;
            }
            if (tally.SlotOwners != null)
            {
                for (int i = 0; i < tally.SlotOwners.Length; i++)
                {
                    // Freed slots lower the Gloom or Tropics count by the job's role, so the
                    // counts follow the slots this spawner still owns.
                    if (tally.SlotOwners[i] == key)
                    {
                        tally.SlotOwners[i] = 0;
                        if (job.Role == GiantRole.Gloom)
                        {
                            tally.Gloom--;
                        }
                        else
                        {
                            tally.Tropics--;
                        }
                    }
                }
            }
        }

        private static Transform Newest(Transform spawner)
        {
            for (int i = spawner.childCount - 1; i >= 0; i--)
            {
                Transform c = spawner.GetChild(i);
                // Scanning from the last child finds the most recently added clone. Children
                // without the "(Clone)" suffix are skipped.
                if (c.name.EndsWith("(Clone)", StringComparison.Ordinal))
                {
                    return c;
                }
            }
            return null;
        }

        private static void GiantLog(ChainInstance place, string what)
        {
            Plugin.Log.LogInfo($"{Tag} Grow {place.Kind} slot {place.Index + 1} p{place.Percent:000}: {what}");
        }

        private static string G(float v) => v.ToString("F1", CultureInfo.InvariantCulture);

        private static uint GiantSalt(ChainInstance place, string what) =>
            FinalAscentSummitScree.Mix(SaltOf(place, what), (uint)FinalAscent.Seed, 27162u);

        private static void RootsGiant(GiantJob job, PropSpawner spawner, Transform tree)
        {
            ChainInstance place = job.Place;
            if (job.Made > 0)
            {
                return;
            }
            // Made is raised before the height check, so a heightless tree is not retried on the
            // next call of the same run.
            job.Made++;
            GiantTally tally = TallyOf(place);
            // The position and scale are read before scaling. Height, reach, radius and ring are
            // measured at vanilla size, and each later use multiplies by factor.
            Vector3 pos = tree.position, scale = tree.localScale;
            float height = TopOf(tree) - pos.y;
            float reach = ReachOf(tree, false);
            float radius = TrunkRadius(tree, pos.y + 0.3f * height, reach);
            List<Vector3> ring = RingOf(tree, height);
            bool hasCamp = CampOf(place, Roots.Camp, out Vector3 camp);
            // Written as !(height > 1f) so that NaN is refused as well.
            if (!(height > 1f))
            {
                GiantLog(place, "giant: Big Redwood without height - left vanilla.");
                return;
            }
            float factor = ClimbFactor(place.Percent);
            if (hasCamp)
            {
                factor = ClimbFit(factor, height, reach, pos.y, camp.y, GiantFlat(camp - pos));
            }
            tree.localScale = scale * factor;
            // Unwall, Settle and CrownBottom query physics, which sees the new scale only after
            // the sync.
            Physics.SyncTransforms();
            float nudge = Unwall(tree, height * factor, radius * factor);
            // The vanilla ring is scaled about the tree's current position, since Unwall may
            // already have moved it.
            float sink = Settle(tree, ScaledRing(ring, pos, tree.position, factor), height * factor, true);
            float top = tree.position.y + height * factor;
            float crown = CrownBottom(tree, tree.position.y + 0.55f * height * factor);
            // Shelves run from 10 m above the foot to 3 m under the crown bottom. CrownBottom
            // starts its search at 55 % of the grown height.
            int shelves = ShelvesOn(place, tree, tree.position.y + 10f, crown - 3f,
                reach * factor, radius * factor, out int shelvesBig);
            tally.Climb++;
            tally.ClimbFactor = factor;
            tally.Shelves = shelves;
            tally.ShelvesBig = shelvesBig;
            tally.Marks.Add(new GiantMark { Spawner = spawner.GetInstanceID(), Base = tree.position, Reach = reach * factor });
            GiantLog(place, "giant climbable Big Redwood x" + factor.ToString("F2", CultureInfo.InvariantCulture)
                + " at (" + G(tree.position.x) + ", " + G(tree.position.y) + ", " + G(tree.position.z) + ") height " + G(height * factor)
                + " top " + G(top)
                + (hasCamp ? " camp " + G(camp.y) : " no camp")
                + " crown from " + G(crown) + " reach " + G(reach * factor) + " trunk " + G(radius * factor) + " "
                + $"nudge {G(nudge)} sink {G(sink)} shelves {shelves} (2x and up {shelvesBig})");
            RootsSilhouettes(job, spawner, tree, scale, height, reach, radius, ring, pos, hasCamp, camp, tally);
        }

        /// <summary>Extra Redwoods on the silhouette lattice around the climb, each
        /// candidate tested for floor, size, crowding, trunk room and grounding;
        /// a refused candidate moves on to the next lattice point.</summary>
        private static void RootsSilhouettes(GiantJob job, PropSpawner spawner, Transform climb,
            Vector3 vanillaScale, float height, float reach, float radius, List<Vector3> ring,
            Vector3 vanillaFoot, bool hasCamp, Vector3 camp, GiantTally tally)
        {
            ChainInstance place = job.Place;
            int want = SilhouetteCount(place.Percent);
            tally.SilhouettesWanted = want;
            GameObject prefab = PrefabOf(spawner, climb.name);
            if (want <= 0 || prefab == null)
            {
                if (want > 0)
                {
                    GiantLog(place, "giant silhouettes: no Big Redwood prefab on the spawner - none.");
                }
                return;
            }
            Transform root = place.Root.transform;
            Quaternion stand = climb.rotation;
            uint salt = GiantSalt(place, "silhouettes");
            int made = 0;
            int nofloor = 0, crowded = 0, blocked = 0, small = 0, ungrounded = 0;
            int slot = 0;
            foreach (Vector2 at in SilhouetteLattice(salt))
            {
                if (made >= want)
                {
                    break;
                }
                // slot counts every lattice point, refused ones included. Rolls keyed by slot
                // therefore stay the same for a given salt, whatever gets refused.
                slot++;
                RaycastHit mound;
                // A floor counts only between 170 m above the place root and FloorHigh, on a slope
                // whose normal.y is at least RestOasisCapyLeast. The ray runs from FloorHigh + 60
                // down to 110 m above the root.
                if (!TerrainBelow(root.position + new Vector3(at.x, 0f, at.y),
                        root.position.y + FloorHigh + 60f,
                        root.position.y + 170f - 60f, null, out mound)
                    || mound.normal.y < RestOasisCapyLeast
                    || mound.point.y - root.position.y < 170f
                    || mound.point.y - root.position.y > FloorHigh)
                {
                    nofloor++;
                    continue;
                }
                float slotRoll = GiantHash01(salt, slot, 11);
                float factor = SilhouetteFactor(place.Percent, slotRoll);
                if (hasCamp)
                {
                    // The camp fit can shrink a silhouette below 1.6, and the next check then
                    // refuses it.
                    factor = ClimbFit(factor, height, reach, mound.point.y, camp.y,
                        GiantFlat(camp - mound.point));
                }
                if (factor < 1.6f)
                {
                    small++;
                    continue;
                }
                if (Crowded(tally, mound.point, reach * factor, 0.75f, 0f))
                {
                    crowded++;
                    continue;
                }
                // The trunk test uses 10 % more radius than the scaled trunk.
                if (!TrunkClear(mound.point, height * factor, radius * factor * 1.1f, null))
                {
                    blocked++;
                    continue;
                }
                // The ring holds world points of the vanilla trunk under the climb's yaw. Undoing
                // that yaw and applying a fresh random yaw gives the footprint the clone will have
                // with rotation lean * stand, so grounding is tested on the real shape.
                Quaternion lean = Quaternion.AngleAxis(360f * GiantHash01(salt, slot, 23), Vector3.up) * Quaternion.Inverse(Yaw(stand));
                List<Vector3> trunk = new List<Vector3>(ring.Count);
                foreach (Vector3 from in ring)
                {
                    trunk.Add(mound.point + lean * (from - vanillaFoot) * factor);
                }
                if (!Grounded(trunk, height * factor, null, out float sinkC))
                {
                    ungrounded++;
                    continue;
                }
                GameObject mine = UnityEngine.Object.Instantiate(prefab,
                    mound.point - new Vector3(0f, sinkC, 0f), lean * stand, spawner.transform);
                mine.transform.localScale = vanillaScale * factor;
                Physics.SyncTransforms();
                made++;
                tally.Silhouettes++;
                tally.Marks.Add(new GiantMark { Spawner = spawner.GetInstanceID(), Base = mine.transform.position, Reach = reach * factor });
                GiantLog(place, $"giant silhouette {made}/{want} x" + factor.ToString("F2", CultureInfo.InvariantCulture)
                    + " at (" + G(mine.transform.position.x) + ", " + G(mine.transform.position.y) + ", " + G(mine.transform.position.z)
                    + ") height " + G(height * factor) + " sink " + G(sinkC));
            }
            tally.Refused += nofloor + crowded + blocked + small + ungrounded;
            if (made < want)
            {
                GiantLog(place, $"giant silhouettes {made}/{want}: refused no floor {nofloor}, too small {small}, crowded {crowded}, "
                    + $"trunk blocked {blocked}, not grounded {ungrounded}.");
            }
        }

        /// <summary>Yaw-only quaternion: tilt off.</summary>
        private static Quaternion Yaw(Quaternion q)
        {
            Vector3 f = q * Vector3.forward;
            f.y = 0f;
            // When forward is near vertical, identity is returned. The !(... > ...) form also
            // sends NaN there.
            return !(f.sqrMagnitude > 1e-8f) ? Quaternion.identity : Quaternion.LookRotation(f.normalized, Vector3.up);
        }

        private static GameObject PrefabOf(PropSpawner spawner, string cloneName)
        {
            GameObject[] props = spawner.overrideProps && spawner.overridePropsList != null
                ? spawner.overridePropsList.gameObjects : spawner.props;
            if (props == null)
            {
                return null;
            }
            foreach (GameObject p in props)
            {
                // The match relies on Unity naming a clone as prefab name + "(Clone)". A renamed
                // clone matches no prefab.
                if (p != null && p.name + "(Clone)" == cloneName)
                {
                    return p;
                }
            }
            return null;
        }
    }
}
