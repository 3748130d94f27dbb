using System;
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    // The crash site is detached from Beach_Segment at build time and set aside under an
    // inactive parking object; after generation it lies in front of the chain's first biome.
    // The plateau's dressing lives here too: rocks and plants scattered over the raised start.
    internal static partial class FinalAscentStartCamp
    {
        // Diagnostic line: start rocks within 36 m of the back edge, split into the crest strip
        // (first 8 m) and the steps, and how many reach above the crest line.
        private static string CrestRimLine(Field f, PathPlan plan)
        {
            Transform group = f.Plot?.Holder;
            Transform scatter = group != null ? group.Find("FA_StartScatter") : null;
            int step = 0, strip = 0, raised = 0;
            // The start value of negative infinity is never printed, because the suffix only
            // appears when at least one rock was counted.
            float worst = float.NegativeInfinity;
            for (int i = 0; scatter != null && i < scatter.childCount; i++)
            {
                Transform rock = scatter.GetChild(i);
                if (rock.name != "FA_StartRock") continue;
                float depth = rock.position.z - f.Z0;
                // For example, a rock 10 m past Z0 counts on the steps and one 5 m past counts on
                // the crest strip. The 36 m window matches the depth where ScatterRocks applies
                // UnderCrest.
                if (depth < 0f || depth > 36f) continue;
                if (depth < 8f) strip++; else step++;
                // Starting from the pivot height means a rock without renderers is measured by its
                // pivot. Inactive renderers are included.
                float top = rock.position.y;
                foreach (Renderer box in rock.GetComponentsInChildren<Renderer>(true))
                    top = Mathf.Max(top, box.bounds.max.y);
                float over = top - (f.Floor + f.Lift + CrestHeight(plan, rock.position.x));
                if (over > 0f) raised++;
                worst = Mathf.Max(worst, over);
            }
            return string.Format(CultureInfo.InvariantCulture,
                "{0} Start back rim rocks: {1} on the steps, {2} on the crest strip, {3} above the crest line{4}.",
                Tag, step, strip, raised,
                step + strip > 0 ? string.Format(CultureInfo.InvariantCulture, " (highest top {0:+0.0;-0.0} m to the line)", worst) : "");
        }

        internal static PropDeleter ParkedDeleter
        {
            get
            {
                if (_parking == null || _wreck == null) return null;
                return _wreck.GetComponentInChildren<PropDeleter>(true);
            }
        }

        internal static Transform Wreck => _wreck;

        // Whether a finished object is one of the parked crash site's pieces.
        internal static bool Parks(Transform member)
        {
            return _parking != null && member != null && member.IsChildOf(_parking.transform);
        }

        // Records the beach spawn group; when the wreck is needed, also caches the start biome's
        // ground material and parks the crash site under an inactive object below the map handler.
        internal static void Detach(LevelGeneration levelGen)
        {
            _spawnGroup = SpawnGroupOf(levelGen);
            // The spawn group is recorded even when no wreck is needed.
            if (!NeedsWreck) return;

            MapHandler ex = Singleton<MapHandler>.Instance;
            GameObject start = FinalAscentBuilder.FindBiomeRoot(levelGen, Biome.BiomeType.Shore);
            _sand = start != null ? FinalAscentGapFill.GroundMaterial(start, TerrainLayer) : null;
            Transform src = start != null ? WreckUnder(start.transform) : null;

            // On this early return _parking and _wreck are left as they were, so Parks and
            // ParkedDeleter answer from that state.
            if (ex == null || src == null)
            {
                Plugin.Log.LogError("[FinalAscent] Builder: no wreck under Beach_Segment - the start stays " +
                                    "without a crash site.");
                return;
            }

            _parking = new GameObject("FA_Start");
            // The parking object is made inactive before anything is moved under it, so the wreck
            // goes inactive as soon as it is reparented. With worldPositionStays true, its world
            // position is kept.
            _parking.SetActive(false);
            _parking.transform.SetParent(ex.transform, true);
            src.SetParent(_parking.transform, true);
            _wreck = src;
            // Run must hold at least one entry here, or the indexing throws.
            Plugin.Log.LogInfo("[FinalAscent] Builder: crash site detached from Beach_Segment - after " +
                "generation it lies in front of " + $"{FinalAscentChain.Run[0].Kind}.");
        }

        // The build-time beach spawn points: either Misc/SpawnPoints, or a SpawnPoints child of
        // Beach_Segment in the start biome.
        private static Transform SpawnGroupOf(LevelGeneration levelGen)
        {
            GameObject biomeOuter = GameObject.Find("Misc/SpawnPoints");
            Transform group = biomeOuter != null ? biomeOuter.transform : null;
            // The fallback runs only when Misc/SpawnPoints is absent or holds no point with index
            // 1..4. A group without such points is never returned.
            if (BeachPoints(group) == 0)
            {
                GameObject start = FinalAscentBuilder.FindBiomeRoot(levelGen, Biome.BiomeType.Shore);
                Transform seg = start != null ? FinalAscentBuilder.DeepFindPublic(start.transform, "Beach_Segment") : null;
                group = null;
                for (int i = 0; seg != null && i < seg.childCount && group == null; i++)
                {
                    Transform candidate = seg.GetChild(i);
                    // Assigning on every pass resets group to null for non-matching children, and
                    // the loop ends at the first match.
                    group = FinalAscentNames.Plain(candidate.name) == SpawnGroupName && BeachPoints(candidate) > 0 ? candidate : null;
                }
            }
            int pts = BeachPoints(group);
            if (group == null)
                Plugin.Log.LogWarning("[FinalAscent] Builder: beach spawn group not found (Misc/SpawnPoints, Beach_Segment/SpawnPoints).");
            else
                Plugin.Log.LogInfo($"{Tag} Builder: beach spawn group '{HierarchyPath(group)}' with {pts} vanilla points.");
            return group;
        }

        // Counts the children carrying a spawn point with index 1..4.
        private static int BeachPoints(Transform group)
        {
            int n = 0;
            for (int i = 0; group != null && i < group.childCount; i++)
            {
                SpawnPoint p = group.GetChild(i).GetComponent<SpawnPoint>();
                // Points outside 1..4 are not counted. Duplicate indices each count.
                if (p != null && p.index >= 1 && p.index <= 4) n++;
            }
            return n;
        }

        // Full hierarchy path of a transform, for log lines.
        private static string HierarchyPath(Transform at)
        {
            string path = at.name;
            for (Transform up = at.parent; up != null; up = up.parent) path = up.name + "/" + path;
            return path;
        }

        private static Transform WreckUnder(Transform root)
        {
            Transform seg = FinalAscentBuilder.DeepFindPublic(root, "Beach_Segment");
            if (seg == null) return null;
            for (int i = 0; i < seg.childCount; i++)
                if (FinalAscentNames.Plain(seg.GetChild(i).name) == WreckName) return seg.GetChild(i);
            return null;
        }

        // Removes the swept rock ridges of the start biome and of the foot biomes. Removal is
        // fail-soft: a ridge holding a network view, or any member outside its band, stays
        // standing and is logged.
        internal static void ClearRidge()
        {
            ClearStartRidge();
            ClearFootRidges();
        }

        private static void ClearStartRidge()
        {
            if (!NeedsPlateau) return;
            ChainInstance first = FinalAscentChain.Instances.Count > 0 ? FinalAscentChain.Instances[0] : null;
            // Only a vanilla first instance that is neither a copy nor Down gets its start ridges
            // removed. Any other first instance keeps them.
            if (first == null || first.Root == null || first.ModId != null || first.Copy != 0 || first.Down) return;
            string[] ridges = FinalAscentStartStyles.Of(first).Ridges;
            if (ridges == null) return;

            Vector3 entry = FinalAscentChain.StartEntry();
            foreach (string path in ridges)
            {
                List<Transform> matches = PathsUnder(first.Root.transform, path);
                if (matches.Count == 0)
                {
                    Plugin.Log.LogWarning($"{Tag} Start ridge '{path}' in {first.Kind}: missing - left standing.");
                    continue;
                }
                List<string> unsafeMembers = new List<string>();
                foreach (Transform ridge in matches)
                {
                    string why = Unsafe(ridge, entry);
                    if (why != null) { unsafeMembers.Add($"'{ridge.name}' {why}"); continue; }
                    ridge.gameObject.SetActive(false);
                    // The same ridge can match more than one path, for example through "*". The
                    // check keeps it from being listed twice for Razed.
                    if (!RazedRidges.Contains(ridge)) RazedRidges.Add(ridge);
                }
                string found = matches.Count == 1 ? "1 match" : $"{matches.Count} matches";
                if (unsafeMembers.Count == 0)
                {
                    Plugin.Log.LogInfo($"{Tag} Start ridge '{path}' in {first.Kind}: removed ({found}).");
                    continue;
                }
                Plugin.Log.LogWarning($"{Tag} Start ridge '{path}' in {first.Kind}: removed {matches.Count - unsafeMembers.Count} of {found}, " +
                                      $"left standing: {string.Join("; ", unsafeMembers)}.");
            }
        }

        // A foot biome's swept ridges, tested in a band from 80 m behind to 160 m ahead of that
        // biome's own join. Fail-soft like the start: a refused ridge stays and is logged.
        private static void ClearFootRidges()
        {
            List<ChainInstance> run = FinalAscentChain.Instances;
            // With ChainBuild off, no foot ridge is touched.
            for (int i = 0; FinalAscentBuilder.ChainBuild && i < run.Count; i++)
            {
                ChainInstance instance = run[i];
                // Shore instances are skipped here, and so is any instance that does not own its
                // slot (Owner != Index). Each owner therefore clears its ridges once.
                if (!FinalAscentChain.FootPlateau(i) || instance.Kind == ChainKind.Shore ||
                    instance.Root == null || instance.ModId != null || instance.Owner != instance.Index) continue;
                string[] ridges = FinalAscentStartStyles.Of(instance).Ridges;
                if (ridges == null) continue;

                FootCtx foot = FootAt(i);
                float entryZ = FinalAscentChain.FootJoinLevel4(i).z;
                foreach (string path in ridges)
                {
                    List<Transform> matches = PathsUnder(instance.Root.transform, path);
                    List<string> unsafeMembers = new List<string>();
                    foreach (Transform ridge in matches)
                    {
                        // For example, a join at z 1200 tests members from 1120 to 1360.
                        string why = Unsafe(ridge, entryZ - 80f, entryZ + 160f);
                        if (why != null) { unsafeMembers.Add($"'{ridge.name}' {why}"); continue; }
                        ridge.gameObject.SetActive(false);
                        if (!foot.Razed.Contains(ridge)) foot.Razed.Add(ridge);
                    }
                    string line = $"{Tag} Foot ridge '{path}' in slot {i + 1} {instance.Kind}: " +
                        (matches.Count == 0
                            ? "missing."
                            : $"removed {matches.Count - unsafeMembers.Count} of {matches.Count}" +
                              (unsafeMembers.Count > 0 ? $", left standing: {string.Join("; ", unsafeMembers)}." : "."));
                    if (matches.Count == 0 || unsafeMembers.Count > 0) Plugin.Log.LogWarning(line);
                    else Plugin.Log.LogInfo(line);
                }
            }
        }

        // Every transform matching a '/'-separated path below root; the element "*" matches any
        // child. The result is ordered by each match's name path, ties by discovery order, so it
        // never follows the hierarchy's child order.
        internal static List<Transform> PathsUnder(Transform root, string path)
        {
            string[] split = path.Split('/');
            List<Transform> current = new List<Transform>();
            // Only the first deep match of the first element is searched from. Every later element
            // looks at direct children only, and "*" is honoured from the second element on.
            Transform first = FinalAscentBuilder.DeepFindPublic(root, split[0]);
            if (first != null) current.Add(first);
            // Once a level finds nothing, the loop stops and the result is empty.
            for (int s = 1; s < split.Length && current.Count > 0; s++)
            {
                List<Transform> next = new List<Transform>();
                foreach (Transform p in current)
                    for (int c = 0; c < p.childCount; c++)
                    {
                        Transform child = p.GetChild(c);
                        if (split[s] == "*" || FinalAscentNames.Plain(child.name) == split[s]) next.Add(child);
                    }
                current = next;
            }
            // Sort key: each match's names from the first element down, joined with '/'.
            string[] keys = new string[current.Count];
            int[] order = new int[current.Count];
            for (int n = 0; n < current.Count; n++)
            {
                string name = FinalAscentNames.Plain(current[n].name);
                // Keys are relative to the first element's match, so its own name is left off. A
                // single-element path (current[n] == first) keys by its own name only.
                for (Transform up = current[n].parent; up != null && up != first && current[n] != first; up = up.parent)
                    name = FinalAscentNames.Plain(up.name) + "/" + name;
                keys[n] = name;
                order[n] = n;
            }
            // Array.Sort is not stable, so equal keys fall back to discovery order. Repeated runs
            // over the same hierarchy then return the same order no matter how the sort visits the
            // elements.
            Array.Sort(order, (a, b) =>
            {
                if (a == b) return 0;
                return string.CompareOrdinal(keys[a], keys[b]) != 0
                    ? string.CompareOrdinal(keys[a], keys[b])
                    : a.CompareTo(b);
            });
            List<Transform> sorted = new List<Transform>(current.Count);
            foreach (int ix in order) sorted.Add(current[ix]);
            return sorted;
        }

        // First match of a '/'-separated path below root.
        internal static Transform PathUnder(Transform root, string path)
        {
            string[] split = path.Split('/');
            Transform current = FinalAscentBuilder.DeepFindPublic(root, split[0]);
            for (int s = 1; s < split.Length && current != null; s++)
            {
                Transform next = null;
                for (int c = 0; c < current.childCount && next == null; c++)
                    if (FinalAscentNames.Plain(current.GetChild(c).name) == split[s]) next = current.GetChild(c);
                current = next;
            }
            return current;
        }

        // Whether an object lies under a swept ridge of the start or of a foot biome.
        internal static bool Razed(Transform member)
        {
            foreach (Transform ridge in RazedRidges)
                if (ridge != null && member != null && member.IsChildOf(ridge)) return true;
            return FootRazed(member);
        }

        // A ridge is removed whole or not at all: a network view or any descendant outside the
        // band keeps it standing.
        private static string Unsafe(Transform ridge, Vector3 entry)
        {
            // For example, an entry at z 500 gives a band of 480 to 660. The start allows 20 m
            // behind its entry, the foot biomes 80 m.
            return Unsafe(ridge, entry.z - 20f, entry.z + 160f);
        }

        private static string Unsafe(Transform ridge, float zLow, float zHigh)
        {
            // A network view refuses the whole ridge before any position is checked, so a ridge
            // carrying one is never deactivated here.
            if (ridge.GetComponentInChildren<PhotonView>(true) != null)
                return "carries network objects";
            // The list includes the ridge's own transform, so the ridge root must lie inside the
            // band too.
            foreach (Transform t in ridge.GetComponentsInChildren<Transform>(true))
            {
                float z = t.position.z;
                if (z < zLow || z > zHigh)
                    return $"not at the biome start ('{t.name}' at z {z:F0})";
            }
            return null;
        }

        // One place's scatter: rim and field rocks, lip rocks, ground plants and, for vanilla
        // places with a front fill, the front fill; logs the sight-cone tally and the spot summary.
        private static int Scatter(Field f, Form m, ChainInstance place, Transform holder, uint seed, FinalAscentStartSpots taken, StartPrint print, bool decorDone, out int grown, out string names, out string ridge)
        {
            List<FinalAscentSummitScree.Look> rocks = FinalAscentStartPool.Rocks(place, f.Style);
            List<FinalAscentSummitScree.Look> plants = FinalAscentStartPool.Plants(place, f.Style);
            names = Names(rocks, plants);
            grown = 0;
            ridge = "";
            PlateauPlot plot = f.Plot;
            if (plot == null) return 0;
            // The plot's group is swapped to this place's holder for the passes and restored
            // before logging.
            Transform saved = plot.Group;
            plot.Group = holder;
            ScatterTally tally = new ScatterTally();
            int total = ScatterRocks(f, m, plot, rocks, seed, true, taken, tally)
                      + ScatterRocks(f, m, plot, rocks, seed, false, taken, tally)
                      + LipRocks(f, m, plot, rocks, seed, taken);
            // When decor is already done, no plants are added here and grown stays 0.
            grown = decorDone ? 0 : ScatterDecor(f, m, plot, plants, seed, taken, tally);
            bool front = place.ModId == null && f.Style.FrontFill;
            int stones = 0;
            int grows = front ? ScatterRidge(f, m, plot, rocks, plants, seed, taken, tally, f.Style.FillRocks, _layerFill == 0, out stones) : 0;
            if (f.RidgeNz > 0)
                ridge = front ? $", in the front fill {_layerFill} layer copies, {grows} rocks and {stones} plants" : ", front fill off";
            plot.Group = saved;
            Plugin.Log.LogInfo($"{Tag} Start sight cone: {tally.Rocks} rocks and {tally.Plants} plants moved out, {tally.Blocked} attempts " +
                               $"blocked, {(tally.Inside == 0 ? "none" : tally.Inside.ToString())} above {6f:F0} m inside (gate, landmarks, " +
                               "stepping stones exempt)" + (tally.Refused > 0 ? $", {tally.Refused} copies refused" : "") + ".");
            Plugin.Log.LogInfo($"[FinalAscent] {SafetyLine(f, taken)}");
            Plugin.Log.LogInfo($"[FinalAscent] {taken.Line()}");
            return total;
        }

        // Rocks for the start plateau: the rim pass fills the outer band, the field pass the
        // inner cells, its first share drawn as larger field rocks.
        private static int ScatterRocks(Field f, Form m, PlateauPlot plot, List<FinalAscentSummitScree.Look> looks, uint seed, bool rim, FinalAscentStartSpots taken, ScatterTally tally)
        {
            if (looks.Count == 0) return 0;
            PathPlan plan = f.AtFoot ? null : PathOf(f);
            // Candidate cells: the rim pass takes the outer band, the field pass the inner cells clear of the anchor.
            List<int> candidates = new List<int>();
            for (int x = 0; x < f.Nx; x++)
                for (int z = 0; z < f.Nz; z++)
                {
                    float pxn = f.X(x), pzn = f.Z(z);
                    // Cells with a side or back weight of 0.4 or more belong to the rim pass and
                    // the rest to the field pass, so no cell is used by both.
                    bool onStrip = Mathf.Max(SideOf(f, pxn), BackOf(f, pzn)) >= 0.4f;
                    // With a path plan, the first 8 m past the back edge are kept free as the
                    // ramp.
                    bool ramp = plan != null && pzn - f.Z0 < 8f;
                    if (!m.Laid[x, z] || ramp || onStrip != rim || pzn >= Front(f, m, x) - 10f) continue;
                    // Field cells must also clear the anchor by 38 m inside the fan sector and by
                    // 22 m elsewhere.
                    if (rim || Outside(f, pxn, pzn, 0f, 38f, 22f)) candidates.Add(x * f.Nz + z);
                }
            if (candidates.Count == 0) return 0;
            float scatterMul = rim ? Mathf.Min(f.Relief.RockMul, 1.25f) : f.Relief.RockMul;
            // For example, with RockMul 1, 300 rim cells give min(64, 30) = 30 rocks, and 480
            // field cells give min(40, 20) = 20. The rim multiplier is capped at 1.25 first.
            int toRock = Mathf.Min(Mathf.RoundToInt((rim ? 64 : 40) * scatterMul),
                                   Mathf.RoundToInt(candidates.Count * scatterMul / (rim ? 10 : 24)));
            float rMin = rim ? 6f : 1.5f;
            float rMax = rim ? 16f : Mathf.Max(rMin, f.Style.RockMax);
            float tiltMax = f.Style.RockTiltMax;
            int fieldRocks = rim ? 0 : Mathf.Max(1, Mathf.RoundToInt(toRock * FieldSeeds));  // wedged into the bank's inner half
            int placed = 0;
            for (int tries = 0; tries < toRock * (rim ? 10 : 16) && placed < toRock; tries++)
            {
                uint salt = FinalAscentSummitScree.Mix(seed, rim ? 0x51a7u : 0xf1e1u, (uint)tries);
                // The Min keeps the index in range should the roll reach 1. Cells are encoded as x
                // * Nz + z.
                int cell = candidates[Mathf.Min(candidates.Count - 1, (int)(FinalAscentSummitScree.Roll(salt, 0) * candidates.Count))];
                // The position is jittered by up to 2 m either way within the 4 m cell.
                float px = f.X(cell / f.Nz) + (FinalAscentSummitScree.Roll(salt, 1) - 0.5f) * 4f;
                float pz = f.Z(cell % f.Nz) + (FinalAscentSummitScree.Roll(salt, 2) - 0.5f) * 4f;
                float pick = FinalAscentSummitScree.Roll(salt, 3);
                bool underside = !rim && placed < fieldRocks;
                // The first field rocks take 40 to 100 percent of the size span. The others use
                // pick squared, which skews them small: on the rim, pick 0.5 gives 6 + 10 * 0.25 =
                // 8.5 m.
                float r = underside ? rMin + (rMax - rMin) * (0.4f + 0.6f * pick) : rMin + (rMax - rMin) * pick * pick;
                if (!rim && !underside)  // in the bank the rocks thin out away from other rocks and the front
                {
                    float stony = 0.5f * FinalAscentSummitScree.Smooth((pz - (f.Zf - 70f)) / 60f);
                    float deposited = Mathf.Max(0.3f + 0.7f * taken.RockNear(px, pz, 22f), stony);
                    // The roll must fall under the keep chance. That chance is at least 0.3 and
                    // rises near other rocks and toward the front band.
                    if (FinalAscentSummitScree.Roll(salt, 8) > deposited) continue;
                }
                if (!Free(f, px, pz, r, ClearWreck, 18f)) continue;
                if (taken.Crowded(px, pz, r, true)) continue;
                FinalAscentSummitScree.Look look = FinalAscentStartPool.PickBySize(looks, r, salt, 0);
                if (look == null) continue;
                FinalAscentStartPool.Face face = FinalAscentStartPool.Tumbled(look, FinalAscentSummitScree.Roll(salt, 9));
                float scale = r / face.Radius;
                float tall = face.Tall * scale;
                // Sighted may move px sideways, so the lambda re-checks plateau, clearance and
                // crowding at the new x.
                if (!Sighted(f, ref px, pz, r, tall, seed, tries, tally, true,
                        rx => OnPlateau(f, m, rx, pz, 10f) && Free(f, rx, pz, r, ClearWreck, 18f)
                              && !taken.Crowded(rx, pz, r, true))) continue;
                float share = 0.35f + FieldSeeds * FinalAscentSummitScree.Roll(salt, 4);  // buried share of the rock's height
                // UnderCrest may shrink scale and r here, so the height below uses the reduced
                // values.
                if (plan != null && pz - f.Z0 < 36f && !UnderCrest(f, m, plan, face, px, pz, share, tiltMax, rMin, seed, ref scale, ref r)) continue;
                // The rock is sunk from the lowest ground under 60 percent of its radius by its
                // buried share, with face.Low offsetting the pivot.
                float above = face.Tall * scale, poked = share * face.Tall * scale, y = Lowest(f, m, px, pz, r * 0.6f, seed) - poked - face.Low * scale;
                // A refused copy takes no spot and does not count toward placed.
                if (PutRock(f, plot, look, face, "FA_StartRock", new Vector3(px, y, pz), salt, scale, r, tiltMax) == null) { tally.Refused++; continue; }
                taken.Add(new Spot { X = px, Z = pz, R = r, Rock = true });
                tally.Inside += above > 6f && InSightCone(f, px, pz, r) ? 1 : 0;
                placed++;
            }
            return placed;
        }

        // Shrinks a rock near the crest so its exposed part, tilt included, stays under the crest
        // line; false when it would fall below rMin.
        private static bool UnderCrest(Field f, Form m, PathPlan plan, FinalAscentStartPool.Face face, float px, float pz, float share, float tiltMax, float rMin, uint seed, ref float scale, ref float r)
        {
            // PutRock tilts each axis by up to tiltMax, so the combined tilt reaches about 1.415
            // times tiltMax. For example, tiltMax 20 gives about 28.3 degrees and a pull of about
            // 0.47 of the radius.
            float pull = Mathf.Sin(Mathf.Min(90f, tiltMax * 1.415f) * Mathf.Deg2Rad);
            float border = f.Floor + f.Lift + CrestHeight(plan, px) - Ground(f, m, px, pz, seed);
            float sank = (face.Tall * (1f - share) + face.Radius * pull) * scale;
            if (sank <= border) return true;
            // For example, with a border of 2 m and an exposed height of 4 m, the scale halves and
            // so does r. A border at or below zero drives the scale to 0, which fails the rMin
            // test.
            scale *= Mathf.Max(0f, border) / sank;
            r = face.Radius * scale;
            return r >= rMin;
        }

        // Lays one rock copy with a random heading and a tilt within tiltMax.
        private static GameObject PutRock(Field f, PlateauPlot plot, FinalAscentSummitScree.Look look, FinalAscentStartPool.Face face, string name, Vector3 at, uint s, float scale, float r, float tiltMax)
        {
            float tx = (FinalAscentSummitScree.Roll(s, 5) - 0.5f) * 2f * tiltMax, tz = (FinalAscentSummitScree.Roll(s, 7) - 0.5f) * 2f * tiltMax;
            float heading = FinalAscentSummitScree.Roll(s, 6) * 360f;
            return plot.Put(look.Source, name, at, heading, Mathf.Sqrt(tx * tx + tz * tz), new Vector3(tx, 0f, tz), face.Turn, scale, StartKeep.Decor, true, r >= 1.2f, f.Style.RockMaterial, "rock", 'r');
        }

        // Ground plants on gentle plateau cells, denser toward the sides, the back, the front and
        // near rocks and groves; heavy and big looks are capped.
        private static int ScatterDecor(Field f, Form m, PlateauPlot plot, List<FinalAscentSummitScree.Look> looks, uint seed, FinalAscentStartSpots taken, ScatterTally tally)
        {
            if (looks.Count == 0) return 0;
            List<int> candidates = new List<int>();
            for (int x = 0; x < f.Nx; x++)
                for (int z = 0; z < f.Nz; z++)
                    if (m.Laid[x, z] && Steep(m, x, z) <= 0.7f && f.Z(z) < Front(f, m, x) - 2f && Free(f, f.X(x), f.Z(z), 0f, 30f, 30f)) candidates.Add(x * f.Nz + z);
            // At most one plant per eight candidate cells, and never more than MostDecor.
            int toGrow = Mathf.Min(MostDecor, candidates.Count / 8);
            int grown = 0, heavies = 0, bigs = 0;
            for (int tries = 0; tries < toGrow * 10 && grown < toGrow; tries++)
            {
                uint salt = FinalAscentSummitScree.Mix(seed, 0xdec0u, (uint)tries);
                int cell = candidates[Mathf.Min(candidates.Count - 1, (int)(FinalAscentSummitScree.Roll(salt, 0) * candidates.Count))];
                float px = f.X(cell / f.Nz) + (FinalAscentSummitScree.Roll(salt, 1) - 0.5f) * 4f, pz = f.Z(cell % f.Nz) + (FinalAscentSummitScree.Roll(salt, 2) - 0.5f) * 4f;
                float p = Mathf.Max(Mathf.Max(SideOf(f, px), BackOf(f, pz)),
                                    FinalAscentSummitScree.Smooth((pz - (f.Zf - 60f)) / 60f));
                p = Mathf.Max(p, taken.RockNear(px, pz, 12f));
                // Grove attraction applies only once eight plants stand, so the first ones seed
                // the groves.
                if (grown >= 8) p = Mathf.Max(p, 0.7f * taken.GroveNear(px, pz, 9f));
                // A plant is kept when the roll is at most FieldSeeds + 0.8 * p.
                if (FinalAscentSummitScree.Roll(salt, 3) > FieldSeeds + 0.8f * p) continue;
                // Heavy and big looks are offered only while their counts are under MostHeavy and
                // MostBig.
                FinalAscentSummitScree.Look look = FinalAscentSummitScree.Pick(looks, salt, heavies < MostHeavy, bigs < MostBig);
                if (look == null) continue;
                float k = 0.85f + 0.35f * FinalAscentSummitScree.Roll(salt, 4);   // per copy size
                float r = look.Radius * k;                      // full hull reach
                if (!Free(f, px, pz, r, 30f, 30f) || taken.Crowded(px, pz, r, false)) continue;
                float tall = look.Tall * k;
                if (!Sighted(f, ref px, pz, r, tall, seed, tries, tally, false, rx => OnPlateau(f, m, rx, pz, 2f) && Free(f, rx, pz, r, 30f, 30f) && !taken.Crowded(rx, pz, r, false))) continue;
                float y = Ground(f, m, px, pz, seed) - 0.15f;   // just below the ground
                if (PutPlant(plot, look, "FA_StartDecor_" + look.Name, new Vector3(px, y, pz), FinalAscentSummitScree.Roll(salt, 5) * 360f, k, r, tall) == null) { tally.Refused++; continue; }
                taken.Add(new Spot { X = px, Z = pz, R = r, Rock = false });
                tally.Inside += tall > 6f && InSightCone(f, px, pz, r) ? 1 : 0;
                heavies += look.Heavy ? 1 : 0;
                bigs += look.Big ? 1 : 0;
                grown++;
            }
            return grown;
        }

        // Lays one plant copy, scaled by the look's unit size; small ones count as ground cover.
        private static GameObject PutPlant(PlateauPlot plot, FinalAscentSummitScree.Look look, string name, Vector3 at, float yaw, float k, float r, float tall)
        {
            bool cover = tall <= 1.5f && r <= 1.5f;         // knee-high ground cover
            // A unit width at or below 0.001 falls back to 1, so a copy is never scaled to near
            // zero.
            float ux = look.Unit.x > 0.001f ? look.Unit.x : 1f;
            return plot.Put(look.Source, name, at, yaw, 0f, Vector3.zero, ux * k, StartKeep.Decor, !cover, look.Big, null, cover ? "cover" : "plant", 'd');
        }

        // The plateau's front edge at column x.
        private static float Front(Field f, Form m, int x)
        {
            // FrontZ is read at x and x + 1, so it needs Nx + 1 entries. The lower of the two
            // edges, capped at Zf, is used.
            return Mathf.Min(Mathf.Min(m.FrontZ[x], m.FrontZ[x + 1]), f.Zf);
        }

        // Behind the foot dive line, clear of the anchor, clear of the plot's hulls and, near the
        // anchor, clear of the path lane.
        private static bool Free(Field f, float px, float pz, float r, float clear, float side)
        {
            if (pz - r < FootDiveZ(f) || !Outside(f, px, pz, r, clear, side) || (f.Plot != null && f.Plot.HullGap(px, pz) < r + 4f))
                return false;
            Vector3 anchor = f.Anchor;
            // The lane test applies only when the footprint reaches within 10 m of the anchor's z.
            // There it must keep 12 m plus its radius from the path.
            return !(pz + r > anchor.z - 10f) || !(LaneGap(f, px, pz, r) < 12f + r);
        }

        private static bool Outside(Field f, float px, float pz, float r, float front, float side)
        {
            Vector3 anchor = f.Anchor;
            // The front clearance inside the plot's fan sector, the side clearance elsewhere.
            float cx = f.Plot == null || f.Plot.InFanSector(px, pz, r, front + 6f) ? front : side;
            float rx = px - anchor.x, rz = pz - anchor.z;
            return rx * rx + rz * rz >= (cx + r) * (cx + r);
        }

        // Smallest sideways distance to the path across the footprint's depth.
        private static float LaneGap(Field f, float px, float pz, float r)
        {
            // The path is sampled at the footprint's back, centre and front, and the nearest of
            // the three counts.
            return Mathf.Min(Mathf.Min(Mathf.Abs(px - PathX(f, pz)), Mathf.Abs(px - PathX(f, pz - r))), Mathf.Abs(px - PathX(f, pz + r)));
        }

        // Whether a point lies on a laid plateau cell, at least 'behind' back from the front edge
        // and not before the foot dive line.
        private static bool OnPlateau(Field f, Form m, float px, float pz, float behind)
        {
            // Cells are 4 m from X0 and Z0. FloorToInt sends points just before the origin to -1,
            // which the range test rejects.
            int ix = Mathf.FloorToInt((px - f.X0) / 4f), iz = Mathf.FloorToInt((pz - f.Z0) / 4f);
            return ix >= 0 && iz >= 0 && ix < f.Nx && iz < f.Nz && m.Laid[ix, iz] && pz < Front(f, m, ix) - behind && pz >= FootDiveZ(f);
        }

        // Anything taller than 6 m inside the sight cone is moved sideways out of it; if no spot
        // outside the cone fits, the placement is dropped and counted as blocked.
        private static bool Sighted(Field f, ref float px, float pz, float r, float tall, uint seed, int t, ScatterTally tally, bool rock, Func<float, bool> fits)
        {
            // Objects up to 6 m tall may stay in the cone.
            if (tall <= 6f || !InSightCone(f, px, pz, r)) return true;
            float clear = OutOfSightCone(f, px, pz, r, seed, t);
            // NaN means no spot outside the cone was found. A spot still in the cone, or one that
            // does not fit, also counts as blocked.
            if (float.IsNaN(clear) || InSightCone(f, clear, pz, r) || !fits(clear)) { tally.Blocked++; return false; }
            px = clear;
            if (rock) tally.Rocks++; else tally.Plants++;
            return true;
        }
    }
}
