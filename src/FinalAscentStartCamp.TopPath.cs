using System;
using System.Collections.Generic;
using System.Globalization;
using Peak.Afflictions;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentStartCamp
    {
        /// <summary>
        /// Whether any of the boxes holds a probe point at one of the probe heights above (x, floor, z).
        /// </summary>
        private static bool TopBlocked(List<TopBox> boxes, float x, float z, float floor)
        {
            foreach (TopBox b in boxes)
            {
                foreach (float e in TopProbeHeights)
                {
                    if (b.Holds(new Vector3(x, floor + e, z), 1f)) return true;
                }
            }
            return false;
        }

        private static bool TopOutline(List<TopBox> boxes, out Vector2 low, out Vector2 high)
        {
            low = new Vector2(float.MaxValue, float.MaxValue);
            high = new Vector2(float.MinValue, float.MinValue);
            foreach (TopBox b in boxes)
            {
                for (int c = 0; c < 8; c++)
                {
                    // Bits 0, 1 and 2 of c pick which edges are added, so the eight values of c
                    // give the eight corners; c = 5 is O + Edge[0] + Edge[2].
                    Vector3 v = b.O + ((c & 1) != 0 ? b.Edge[0] : Vector3.zero) + ((c & 2) != 0 ? b.Edge[1] : Vector3.zero) + ((c & 4) != 0 ? b.Edge[2] : Vector3.zero);
                    low = Vector2.Min(low, new Vector2(v.x, v.z));
                    high = Vector2.Max(high, new Vector2(v.x, v.z));
                }
            }
            // With no boxes, low stays at float.MaxValue and high at float.MinValue, so the
            // outline is meaningless when this returns false.
            return boxes.Count > 0;
        }

        private static bool[,] TopFree(Island f, ChainInstance place, List<TopBox> boxes, float floor, out int titled)
        {
            titled = 0;
            var free = new bool[f.Nx, f.Nz];
            for (int gz = 0; gz < f.Nz; gz++)
            {
                for (int gx = 0; gx < f.Nx; gx++)
                {
                    if (float.IsNaN(f.Ground[gx, gz])) continue;
                    Vector3 fl = TopLevel4(place, new Vector3(f.X(gx), floor, f.Z(gz)));
                    // The slab test uses the levelled position, the box test the world position.
                    if (!OnSlab(fl.x, fl.z) || TopBlocked(boxes, f.X(gx), f.Z(gz), floor)) continue;
                    // Cells near the start title are counted but never marked free.
                    if (FinalAscentNadirBlock.InStartTitle(new Vector3(f.X(gx), f.Ground[gx, gz], f.Z(gz)), 3f)) titled++;
                    else free[gx, gz] = true;
                }
            }
            return free;
        }

        /// <summary>
        /// One free cell per kit bag, the one nearest the bag's wanted spot on the slab that stays
        /// apart from the bags already seated.
        /// </summary>
        private static int[] TopKitCells(Island f, bool[,] free, ChainInstance place)
        {
            var cells = new int[FinalAscentStartNadir.KitBags.Length];
            for (int k = 0; k < cells.Length; k++)
            {
                // Even-numbered bags want level x 0 and odd-numbered bags x 16, both at z 415.
                Vector3 want = TopAt(place, 8f + (k % 2 == 0 ? -8f : 8f), 415f);
                int bestC = -1;
                float bestD = float.MaxValue;
                for (int gz = 0; gz < f.Nz; gz++)
                {
                    for (int gx = 0; gx < f.Nx; gx++)
                    {
                        float x = f.X(gx), z = f.Z(gz);
                        if (!free[gx, gz] || !NadirKitApart(f, cells, k, x, z)) continue;
                        float d = (x - want.x) * (x - want.x) + (z - want.z) * (z - want.z);
                        // Cells are encoded as gz * Nx + gx; TopSeatFree, TopStrays and
                        // PlaceTopStrays decode them with % Nx and / Nx.
                        if (d < bestD) { bestD = d; bestC = gz * f.Nx + gx; }
                    }
                }
                cells[k] = bestC; // -1 where the slab offers none
            }
            return cells;
        }

        /// <summary>
        /// The free cells left for seats: every cell within two and a half metres of a kit cell or a
        /// stray's cell is removed.
        /// </summary>
        private static bool[,] TopSeatFree(Island f, bool[,] free, int[] kitCells, List<TopStray> strays)
        {
            var taken = new List<int>(kitCells);
            foreach (TopStray s in strays) taken.Add(s.Cell);
            // Cloned, so the caller's free grid is left as it was.
            bool[,] seats = (bool[,])free.Clone();
            for (int gz = 0; gz < f.Nz; gz++)
            {
                for (int gx = 0; gx < f.Nx; gx++)
                {
                    foreach (int c in taken)
                    {
                        // A kit bag with no cell (-1) reserves nothing.
                        if (c < 0) continue;
                        float dx = f.X(c % f.Nx) - f.X(gx), dz = f.Z(c / f.Nx) - f.Z(gz);
                        // Compared squared: 6.25 is 2.5 m squared.
                        if (dx * dx + dz * dz < 2.5f * 2.5f) seats[gx, gz] = false;
                    }
                }
            }
            return seats;
        }

        /// <summary>
        /// Moves the wreck root by group 0's pose and every direct child by the pose of the group
        /// its old position falls in, counting parts per group into grouped. poses and grouped must
        /// cover every index TopGroupOf returns. Returns how many wobblers were re-anchored.
        /// </summary>
        private static int LayTopWreck(Transform wreck, TopPose[] poses, int[] grouped)
        {
            int n = wreck.childCount;
            var parts = new Transform[n];
            var pos = new Vector3[n];
            var rot = new Quaternion[n];
            // Every part's world pose is captured before the root moves on the next line, since
            // moving the root drags its children along. Each part is then set from its captured
            // pose, so only its own group's pose applies to it, and only once.
            for (int i = 0; i < n; i++) { parts[i] = wreck.GetChild(i); pos[i] = parts[i].position; rot[i] = parts[i].rotation; }
            wreck.SetPositionAndRotation(poses[0].Move(wreck.position), poses[0].Turn * wreck.rotation);
            int photos = 0;
            for (int i = 0; i < n; i++)
            {
                // The group is read from the position before the move; reading it after the move
                // could put a part in another group.
                int g = TopGroupOf(pos[i]);
                parts[i].SetPositionAndRotation(poses[g].Move(pos[i]), poses[g].Turn * rot[i]);
                photos += TopPhotographs(parts[i], poses[g]);
                grouped[g]++;
            }
            return photos;
        }

        /// <summary>
        /// Moves and turns the stored world-space start pose of every wobbling component under the part
        /// with the part's pose, so it wobbles about its new place; local-space wobblers are left alone.
        /// </summary>
        private static int TopPhotographs(Transform part, TopPose pose)
        {
            if (WobbleStartPos == null) return 0;
            int n = 0;
            WobbleSpinBounce[] all = part.GetComponentsInChildren<WobbleSpinBounce>(true);
            for (int k = 0; k < all.Length; k++)
            {
                WobbleSpinBounce w = all[k];
                // Local-space wobblers already move with their parent; only world-space start
                // poses need the part's pose applied.
                if (w.useLocalSpace) continue;
                WobbleStartPos.SetValue(w, pose.Move((Vector3)WobbleStartPos.GetValue(w)));
                if (WobbleStartRot != null)
                {
                    var e = (Vector3)WobbleStartRot.GetValue(w);
                    // The start rotation is stored as Euler angles, so it is turned as a
                    // quaternion and written back as angles.
                    WobbleStartRot.SetValue(w, (pose.Turn * Quaternion.Euler(e)).eulerAngles);
                }
                n++;
            }
            return n;
        }

        /// <summary>
        /// Whether the child is an active luggage piece that casts itself to the ground on start.
        /// </summary>
        private static bool TopBag(Transform child)
        {
            CastToGround cast = child.GetComponent<CastToGround>();
            return child.gameObject.activeSelf && child.GetComponent<Luggage>() != null
                && cast != null && cast.castOnStart;
        }

        /// <summary>
        /// Applies each part's group pose to its current position, so this must run while the wreck
        /// is still unmoved; after LayTopWreck the pose would be applied twice. Only big luggage
        /// whose moved spot lands on the slab is kept.
        /// </summary>
        private static HashSet<Transform> TopKeptBags(Transform wreck, TopPose[] poses, ChainInstance place)
        {
            var kept = new HashSet<Transform>();
            for (int i = 0; wreck != null && i < wreck.childCount; i++)
            {
                Transform c = wreck.GetChild(i);
                if (!TopBag(c) || FinalAscentNames.Plain(c.name) != "LuggageBig") continue;
                Vector3 t = TopLevel4(place, poses[TopGroupOf(c.position)].Move(c.position));
                if (OnSlab(t.x, t.z)) kept.Add(c);
            }
            return kept;
        }

        private static int SettleTopBags(Transform wreck, HashSet<Transform> kept, float floor)
        {
            foreach (Peak.SpawnZone zone in wreck.GetComponentsInChildren<Peak.SpawnZone>(true))
            {
                // Object.Destroy takes effect at the end of the frame, so these colliders still
                // exist for the rest of this one.
                foreach (Collider c in zone.GetComponents<Collider>()) UnityEngine.Object.Destroy(c);
            }
            int titled = 0;
            for (int i = 0; i < wreck.childCount; i++)
            {
                Transform child = wreck.GetChild(i);
                if (!TopBag(child)) continue;
                if (!kept.Contains(child))
                {
                    // Bags not kept are switched off and counted as titled.
                    child.gameObject.SetActive(false);
                    titled++;
                    continue;
                }
                // The yaw is read before the rotation is zeroed so NadirSetDown can restore the
                // bag's heading on a level base.
                var before = child.eulerAngles.y;
                // With castOnStart off, the bag does not cast itself down again on start and undo
                // this placement. It also makes TopBag false for this bag from now on, so any
                // later pass that filters with TopBag skips it.
                foreach (CastToGround cast in child.GetComponentsInChildren<CastToGround>(true)) cast.castOnStart = false;
                child.rotation = Quaternion.identity;
                NadirSetDown(child, new Vector3(child.position.x, floor, child.position.z), Vector3.up, before);
            }
            return titled;
        }

        /// <summary>
        /// The item spawners under the wreck's active parts whose moved place is off the top: each gets
        /// the free cell nearest its clamped wanted spot, or -1 where none is left.
        /// </summary>
        private static List<TopStray> TopStrays(Transform wreck, TopPose[] poses, ChainInstance place, Island f, bool[,] free)
        {
            var strays = new List<TopStray>();
            if (wreck == null) return strays;
            var subs = new List<TopStray>();
            for (int i = 0; i < wreck.childCount; i++)
            {
                Transform child = wreck.GetChild(i);
                if (!child.gameObject.activeSelf) continue;
                TopPose pose = poses[TopGroupOf(child.position)];
                subs.Clear();
                foreach (SingleItemSpawner s in child.GetComponentsInChildren<SingleItemSpawner>(true))
                {
                    if (OnUnder(s.transform, wreck)) subs.Add(new TopStray { Part = s.transform });
                }
                foreach (TopStray s in subs)
                {
                    // As in TopKeptBags, the pose is applied to the spawner's current position, so
                    // strays must be gathered before the wreck is laid. The pose is the parent
                    // part's, chosen by the part's position, so a spawner moves with its part.
                    Vector3 t = TopLevel4(place, pose.Move(s.Part.position));
                    if (OnTop(t.x, t.z)) continue;
                    // Example: a spawner at level (-5, 430) wants the slab spot (0, 428).
                    Vector3 want = TopAt(place, Mathf.Clamp(t.x, 0f, 16f), Mathf.Clamp(t.z, 412f, 428f));
                    int best = -1;
                    float bestD = float.MaxValue;
                    for (int gz = 0; gz < f.Nz; gz++)
                    {
                        for (int gx = 0; gx < f.Nx; gx++)
                        {
                            float d = (f.X(gx) - want.x) * (f.X(gx) - want.x) + (f.Z(gz) - want.z) * (f.Z(gz) - want.z);
                            if (free[gx, gz] && d < bestD) { bestD = d; best = gz * f.Nx + gx; }
                        }
                    }
                    // This writes into the caller's free array, so the strays' cells are gone from
                    // it afterwards.
                    if (best >= 0) free[best % f.Nx, best / f.Nx] = false; // taken, so two strays never share one
                    strays.Add(new TopStray { Part = s.Part, Cell = best });
                }
            }
            return strays;
        }

        private static int PlaceTopStrays(List<TopStray> strays, Island f, float floor)
        {
            int readier = 0;
            foreach (TopStray s in strays)
            {
                // Unity reports a destroyed part as null here, so parts gone since gathering are
                // skipped.
                if (s.Part == null) continue;
                if (s.Cell < 0)
                {
                    s.Part.gameObject.SetActive(false);
                    Plugin.Log.LogWarning(string.Format(CultureInfo.InvariantCulture,
                        "[FinalAscent] Start spot: '{0}' of the wreck lies over the void and found no free slab cell - switched off.", s.Part.name));
                    continue;
                }
                // The stray is set 0.25 m above the floor at its cell's centre.
                s.Part.position = new Vector3(f.X(s.Cell % f.Nx), floor + 0.25f, f.Z(s.Cell / f.Nx));
                readier++;
            }
            return readier;
        }

        private static bool Overran => Active && NadirStart && FinalAscentRoom.Stage <= 0 && FinalAscentNadirBlock.StartReleased;

        /// <summary>
        /// Whether a position lies below three metres above the start's ghost top once the start has
        /// been released; see <see cref="AboveGhosts"/> for where such bodies go instead.
        /// </summary>
        internal static bool Overrun(Vector3 at)
        {
            // Without a ghost top nothing counts as overrun.
            return Overran && FinalAscentNadirBlock.StartGhostTop(out float ghost) && at.y < ghost + 3f;
        }

        /// <summary>
        /// The campfire of the first stage - found under its exit if there is one, otherwise under its
        /// campfire object - while the start is overrun; null otherwise or when none exists.
        /// </summary>
        internal static Transform CampAboveGhosts()
        {
            if (!Overran) return null;
            FinalAscentStage camp = FinalAscentSegments.FirstOf(0);
            // The exit is preferred over the campfire object when both exist.
            GameObject scene = camp == null ? null : camp.Exit != null ? camp.Exit : camp.Campfire;
            Campfire fire = scene != null ? scene.GetComponentInChildren<Campfire>(true) : null;
            return fire != null ? fire.transform : null;
        }

        /// <summary>
        /// Where the overrun bodies belong: the nearest other living, awake, non-bot character standing
        /// above three metres over the ghost top, or else beside the first stage's campfire.
        /// </summary>
        private static Vector3? AboveGhosts()
        {
            // Without a ghost top every other character counts as standing above it.
            float rest = FinalAscentNadirBlock.StartGhostTop(out float ghost) ? ghost + 3f : float.NegativeInfinity;
            Character local = Character.localCharacter;
            // Nearness is measured from the local character when its position is plausible, otherwise
            // from the anchor.
            Vector3 anchor = local != null && FinalAscentWorldGuard.Plausible(local.Center) ? local.Center : Anchor;
            Vector3? best = null;
            float bestD = float.MaxValue;
            foreach (Character c in Character.AllCharacters)
            {
                if (c == null || c == local || c.isBot || c.data == null || c.data.dead || c.data.fullyPassedOut || c.Center.y <= rest) continue;
                float d = (c.Center - anchor).sqrMagnitude;
                if (d < bestD) { bestD = d; best = c.Center; }
            }
            if (best.HasValue) return best;
            Transform camp = CampAboveGhosts();
            return FinalAscentSoftLanding.BesideFire(camp != null ? (Vector3?)camp.position : null);
        }

        private static PathPlan PathOf(Field f)
        {
            // Only the last lookup is cached, by reference; a plan added or replaced for the same
            // field after its first lookup is not seen.
            if (!ReferenceEquals(f, _pathField))
            {
                // A field with no plan leaves _pathLast null, which callers take as no path.
                PathPlans.TryGetValue(f, out _pathLast);
                _pathField = f;
            }
            return _pathLast;
        }

        /// <summary>
        /// The run-up path's trough in the field: at most 0.3 m deep on the path's centreline, fading
        /// to nothing 4 m to either side and over 4 m beyond each end; zero where no path was planned.
        /// </summary>
        private static float Trough(Field f, float x, float z)
        {
            PathPlan pp = PathOf(f);
            if (pp == null || z <= pp.From - 4f || z >= pp.To + 4f) return 0f;
            float side = Mathf.Abs(x - PathX(f, z));
            if (side >= 4f) return 0f;
            float along = FinalAscentSummitScree.Smooth((z - (pp.From - 4f)) / 4f)
                * FinalAscentSummitScree.Smooth(((pp.To + 4f) - z) / 4f);
            return -0.3f * (1f - FinalAscentSummitScree.Smooth(side / 4f)) * along;
        }

        /// <summary>
        /// The closest the path's centreline comes to x between <paramref name="z0"/> and
        /// <paramref name="z1"/>, sampled every 4 m and at <paramref name="z1"/>.
        /// </summary>
        private static float PathGap(Field f, float x, float z0, float z1)
        {
            float gap = Mathf.Abs(x - PathX(f, z1));
            // Example: z0 0 and z1 10 sample at 0, 4, 8 and 10; with z0 at or past z1 only z1 is
            // tried.
            for (int i = 0; z0 + i * 4f < z1; i++) gap = Mathf.Min(gap, Mathf.Abs(x - PathX(f, z0 + i * 4f)));
            return gap;
        }

        private static int PlaceStones(FinalAscentStartPlot p, Field f, PathPlan plan, FinalAscentSummitScree.Look look, ref int skipped)
        {
            FinalAscentStartPool.Face shape = FinalAscentStartPool.Flattest(look);
            int laid = 0;
            int side = p.Roll(SaltStones, 0, 0) < 0.5f ? -1 : 1;
            float z = plan.From + 2f;
            for (int i = 1; i <= 40 && z <= f.Zf - 4f; i++)
            {
                float r = 0.7f + (1.1f - 0.7f) * p.Roll(SaltStones, i, 0); // 0.7-1.1 m radius
                float sx = PathX(f, z) + side * 2.5f;
                float sz = z;
                // The side flips for every slot, laid or skipped, so the stones keep alternating
                // by position along the path.
                side = -side;
                // z advances before the checks, so a skipped stone still uses up its stretch of
                // path.
                z += 5f + 2f * p.Roll(SaltStones, i, 1); // 5-7 m walk
                Vector3 n = Vector3.up;
                float h = p.Laid(sx, sz) ? p.MeshHeight(sx, sz, out n) : float.NaN;
                // A normal with y below 0.85 is a slope steeper than about 32 degrees.
                if (float.IsNaN(h) || n.y < 0.85f || !PathOthersFree(f, plan, sx, sz, r) || PathNearHull(p, sx, sz, r + 6f))
                {
                    skipped++;
                    continue;
                }
                float scale = r / shape.Radius;
                float lift = StoneLiftMin + 0.09f * p.Roll(SaltStones, i, 2); // 0.06-0.15 m above the slab
                // Capped at 0.15 m over the lowest of five mesh samples so the stone does not
                // stand proud over a dip under its rim.
                float y = Mathf.Min(h + lift, PathMeshLowest(p, sx, sz, r) + 0.15f);
                float yaw = p.Roll(SaltStones, i, 3) * 360f;
                // Offset by the shape's Low plus Tall, scaled, so that point of the shape lands at
                // y.
                var pos = new Vector3(sx, y - (shape.Low + shape.Tall) * scale, sz);
                if (p.Put(look.Source, "FA_StartStepStone", pos, yaw, 0f, Vector3.zero, shape.Turn, scale, StartKeep.None, true, false, p.Style.RockMaterial, "rock", 'r') == null)
                {
                    skipped++;
                    continue;
                }
                p.Reserve(sx, sz, r, true, "stepping stone");
                laid++;
            }
            return laid;
        }

        private static string PlaceGate(FinalAscentStartPlot p, Field f, PathPlan plan, List<FinalAscentSummitScree.Look> rocks)
        {
            List<FinalAscentSummitScree.Look> named = PathNamed(p.Place, rocks, p.Style.GateRocks);
            // Without named gate rocks, the most upright rock stands in.
            FinalAscentSummitScree.Look upright = PathUpright(rocks);
            float cx = PathX(f, plan.GateZ);
            var scale = new List<string>();
            for (int k = 0; k < 2; k++)
            {
                FinalAscentSummitScree.Look look = named.Count > 0
                    ? FinalAscentSummitScree.Pick(named, FinalAscentSummitScree.Mix(p.Seed, SaltGate, (uint)(k + 1)), true, true)
                    : upright;
                if (look == null) continue;
                FinalAscentStartPool.Face shape = FinalAscentStartPool.Tallest(look);
                float want = 6f + 6f * p.Roll(SaltGate, k + 1, 0); // 6-12 m
                // Beyond 18 m out the rock is capped at a 13.5 m radius.
                float radius = want / 0.75f / (shape.Tall / shape.Radius);
                // The rock's edge keeps at least 4.5 m clear of the path's centreline, beyond the
                // plan's own gap.
                float dx = Mathf.Max(k == 0 ? plan.GateLeft : plan.GateRight, radius + 4f + 0.5f);
                // 13.5 is 18 - 4.5, the largest radius that keeps that clearance at 18 m; want is
                // recomputed for the capped size.
                if (dx > 18f) { dx = 18f; radius = 13.5f; want = radius * (shape.Tall / shape.Radius) * 0.75f; }
                float x = cx + (k == 0 ? -dx : dx);
                float z = plan.GateZ;
                if (!p.Laid(x, z)) { scale.Add("off the ground"); continue; }
                float s = radius / shape.Radius;
                float y = p.Lowest(x, z, radius * 0.6f) - 0.25f * shape.Tall * s - shape.Low * s; // sunk a quarter of its height
                float yaw = p.Roll(SaltGate, k + 1, 1) * 360f;
                if (p.Put(look.Source, "FA_StartGateRock", new Vector3(x, y, z), yaw, 0f, Vector3.zero, shape.Turn, s, StartKeep.None, true, true, p.Style.RockMaterial, "rock", 'r') == null)
                {
                    scale.Add("refused");
                    continue;
                }
                p.Reserve(x, z, radius, true, "gate rock");
                scale.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1:F1} m high at dx {2:F1}", look.Name, want, dx));
            }
            // No rock template is reported only when neither rock found a look.
            return string.Format(CultureInfo.InvariantCulture, "gate at z {0:F0} ({1})", plan.GateZ, scale.Count > 0 ? string.Join(" / ", scale) : "no rock template");
        }

        private static FinalAscentSummitScree.Look PathFlattest(ChainInstance place, List<FinalAscentSummitScree.Look> rocks, string[] names)
        {
            List<FinalAscentSummitScree.Look> named = PathNamed(place, rocks, names);
            // A named rock wins outright, whatever its shape.
            if (named.Count > 0) return named[0];
            FinalAscentSummitScree.Look best = null;
            float bestPitch = float.MaxValue;
            foreach (FinalAscentSummitScree.Look look in rocks)
            {
                FinalAscentStartPool.Face shape = FinalAscentStartPool.Flattest(look);
                float pitch = shape.Tall / shape.Radius;
                if (best == null || pitch < bestPitch) { best = look; bestPitch = pitch; }
            }
            return best;
        }

        /// <summary>
        /// The rock whose tallest face stands highest for its radius.
        /// </summary>
        private static FinalAscentSummitScree.Look PathUpright(List<FinalAscentSummitScree.Look> rocks)
        {
            FinalAscentSummitScree.Look best = null;
            float most = float.MinValue;
            foreach (FinalAscentSummitScree.Look look in rocks)
            {
                FinalAscentStartPool.Face shape = FinalAscentStartPool.Tallest(look);
                float pitch = shape.Tall / shape.Radius;
                if (best == null || pitch > most) { best = look; most = pitch; }
            }
            return best;
        }

        private static List<FinalAscentSummitScree.Look> PathNamed(ChainInstance place, List<FinalAscentSummitScree.Look> rocks, string[] names)
        {
            // Null names give an empty list, so callers fall back to their whole pool.
            if (names == null) return new List<FinalAscentSummitScree.Look>();
            // The pool's own named rocks first; otherwise the names are matched among the given rocks,
            // a trailing * matching as a prefix.
            List<FinalAscentSummitScree.Look> hits = FinalAscentStartPool.Named(place, names);
            if (hits.Count > 0) return hits;
            foreach (string name in names)
            {
                bool prefix = name.EndsWith("*");
                string baseName = prefix ? name.Substring(0, name.Length - 1) : name;
                foreach (FinalAscentSummitScree.Look rock in rocks)
                {
                    if ((prefix ? rock.Name.StartsWith(baseName) : rock.Name == baseName) && !hits.Contains(rock)) hits.Add(rock);
                }
            }
            return hits;
        }

        /// <summary>
        /// Whether a stone of radius <paramref name="r"/> at (x, z) stays clear of every keep-out spot
        /// outside the plan's own range.
        /// </summary>
        private static bool PathOthersFree(Field f, PathPlan plan, float x, float z, float r)
        {
            for (int i = 0; i < f.KeepOut.Count; i++)
            {
                // The plan's own keep-out spots, from KeepFrom up to but not including KeepTo, are
                // ignored.
                if (i >= plan.KeepFrom && i < plan.KeepTo) continue;
                Spot o = f.KeepOut[i];
                float dx = o.X - x, dz = o.Z - z, gap = o.R + r;
                if (dx * dx + dz * dz < gap * gap) return false;
            }
            return true;
        }

        /// <summary>
        /// Whether (<paramref name="x"/>, <paramref name="z"/>) lies within <paramref name="margin"/> of
        /// the hull: measured against its parts when they are known, otherwise against its bounding box.
        /// </summary>
        private static bool PathNearHull(FinalAscentStartPlot p, float x, float z, float margin)
        {
            if (p.HullParts != null) return p.HullGap(x, z) < margin;
            // HullMin and HullMax carry z in their y.
            return x > p.HullMin.x - margin && x < p.HullMax.x + margin
                && z > p.HullMin.y - margin && z < p.HullMax.y + margin;
        }

        private static float PathMeshLowest(FinalAscentStartPlot p, float x, float z, float r)
        {
            return Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(p.MeshHeight(x, z, out _),
                p.MeshHeight(x - r, z, out _)), p.MeshHeight(x + r, z, out _)),
                p.MeshHeight(x, z - r, out _)), p.MeshHeight(x, z + r, out _));
        }

        // ---------- the wall of rocks atop the crest ----------

        private static float CrestHeight(PathPlan plan, float x)
        {
            // Noise of 0.5 gives the midpoint between CrestLow and CrestHigh; with the factor 1.6,
            // w clamps below 0.1875 and above 0.8125.
            float w = Clamp01(0.5f + 1.6f * (FinalAscentSummitScree.Noise(x / CrestScale, 0.5f, plan.CrestWave) - 0.5f));
            return plan.CrestLow + (plan.CrestHigh - plan.CrestLow) * w;
        }

        /// <summary>
        /// The crest's rise at (x, z): the full silhouette height over the field's last 8 m, stepped
        /// down in level decks with jittered edges across the next 28 m, and nothing from 36 m on.
        /// </summary>
        private static float CrestAt(Field f, float x, float z)
        {
            PathPlan plan = PathOf(f);
            if (plan == null)
            {
                // No plan: the plain back-fade.
                float r = BackFade(f, z);
                return 14f * r * r;
            }
            if (z - f.Z0 >= 36f) return 0f;
            float height = CrestHeight(plan, x);
            if (z - f.Z0 <= 8f) return height; // the last strand of travelled world
            // Example: height 12 with Steps 2 gives 3 levels of 4 m; riser is max(1.2, 12 / 25) =
            // 1.2, tread 3.33 m, and wade (28 - 10) / 4 = 4.5 m.
            int levels = plan.Steps + 1;
            const float Span = 28f;
            float step = height / levels;
            float riser = Mathf.Max(1.2f, height / (Span - (levels + 1) * 0.75f));
            float tread = step / riser;
            float wade = (Span - levels * tread) / (levels + 1);
            float wadeJ = Mathf.Min(3f, WadeSpan * wade);
            // run is measured back from the 36 m line, so level i climbs over one tread starting
            // at wade + i * (tread + wade) + jitter. In the example the last level is full from
            // run 23.5 plus jitter, inside the 28 m left at the 8 m line.
            float run = 36f - (z - f.Z0);
            float h = 0f;
            for (int i = 0; i < levels; i++)
            {
                float jitter = wadeJ * (2f * FinalAscentSummitScree.Noise(x / 34f, 0.5f + 3.7f * i, plan.CrestWave ^ (uint)(0x9E37 + i)) - 1f);
                h += step * Clamp01((run - (wade + i * (tread + wade) + jitter)) / tread);
            }
            return h;
        }

        private static void PlaceCrestRocks(FinalAscentStartPlot p, Field f, PathPlan plan)
        {
            List<FinalAscentSummitScree.Look> looks = FinalAscentStartPool.Rocks(p.Place, p.Style);
            List<FinalAscentSummitScree.Look> pool = PathNamed(p.Place, looks, p.Style.BackRocks);
            pool = pool.Count > 0 ? pool : looks;
            // RockLow stays at float.MaxValue when no rock is placed.
            plan.RockLow = float.MaxValue;
            plan.RockHigh = 0f;
            if (pool.Count == 0)
            {
                plan.RockNote = "no rock template";
                return;
            }
            // Twenty to thirty rocks, each tried in its own strip of the width.
            int count = 20 + (int)(p.Roll(SaltCrest, 0, 1) * 11f);
            // Rocks are kept 20 m in from either side.
            float lo = p.Left + 14f + 6f;
            float hi = p.Right - 14f - 6f;
            int skipped = 0;
            for (int i = 0; i < count; i++)
            {
                // A closed budget refuses the remaining crest rocks in bulk.
                if (!FinalAscentStartBudget.Fits("rock"))
                {
                    FinalAscentStartBudget.Refused("rock", count - i);
                    plan.RockNote = "budget closed after " + plan.Rocks;
                    break;
                }
                int placed = 0;
                // Seeds step by 16 per rock and the eight attempts use 0 to 7, so no two tries
                // share a seed. A -1 (closed budget) also ends the attempts and counts as skipped;
                // the next rock's Fits check then refuses the rest.
                for (int attempt = 0; attempt < 8 && placed == 0; attempt++) placed = CrestRock(p, f, plan, pool, (i + 1) * 16 + attempt, lo + (hi - lo) * i / count, (hi - lo) / count);
                if (placed != 1) skipped++;
            }
            if (plan.RockNote == null && skipped > 0) plan.RockNote = skipped + " did not fit";
        }
        /// <summary>
        /// Returns 1 when a rock is placed, 0 for a failed try that may be retried, and -1 when the
        /// budget has closed.
        /// </summary>
        private static int CrestRock(FinalAscentStartPlot p, Field f, PathPlan plan, List<FinalAscentSummitScree.Look> looks, int t, float strip, float width)
        {
            float want = 5f + 7.5f * p.Roll(SaltCrest, t, 2); // 5-12.5 m tall
            FinalAscentSummitScree.Look look = FinalAscentStartPool.PickBySize(looks, 0.5f * want, p.Seed ^ SaltCrest, t);
            if (look == null) return 0;
            FinalAscentStartPool.Face sizeShape = FinalAscentStartPool.Tumbled(look, p.Roll(SaltCrest, t, 9));
            if (sizeShape.Tall < 0.01f || sizeShape.Radius < 0.01f) return 0;
            float s = want / sizeShape.Tall;
            if (sizeShape.Radius * s > 9f) { s = 9f / sizeShape.Radius; want = sizeShape.Tall * s; } // at most a 9 m radius
            float r = sizeShape.Radius * s;
            // The front edge keeps clear of the flat 8 m strip by 0.8 r plus 1 m; the back stops 2
            // m inside the 36 m end.
            float headway = f.Z0 + 8f + 0.8f * r + 1f;
            float back = f.Z0 + 36f - 2f;
            // A want under 5 can come only from the radius cap.
            if (want < 5f || headway >= back) return 0;
            float x = strip + width * p.Roll(SaltCrest, t, 0);
            float z = headway + (back - headway) * p.Roll(SaltCrest, t, 1);
            if (!p.Laid(x, z) || PathNearHull(p, x, z, r + 6f)) return 0;
            // The lower of the centre height and the low point within 0.6 r, so the base does not
            // hang over the low side.
            float top = Mathf.Min(p.MeshHeight(x, z, out _), p.Lowest(x, z, 0.6f * r));
            float sink = 0.25f + FieldSeeds * p.Roll(SaltCrest, t, 4); // sunk a quarter to nearly half its height
            // The largest full height whose visible part, (1 - sink) of it, reaches no higher than
            // the mesh at Z0 + 4. Example: a 6 m rise with sink 0.4 allows 10 m.
            float realized = (p.MeshHeight(x, f.Z0 + 4f, out _) - top) / (1f - sink);
            if (realized < want)
            {
                if (realized < 5f) return 0;
                want = realized;
                s = want / sizeShape.Tall;
                r = sizeShape.Radius * s;
            }
            // Checked after any shrink, with the final radius.
            if (!p.IsFree(x, z, 0.8f * r, true)) return 0;
            float max = p.Style.RockTiltMax;
            float tx = (p.Roll(SaltCrest, t, 6) - 0.5f) * 2f * max;
            // Each axis tilts up to max, so the combined tilt reaches max times the square root of
            // 2 on the diagonals: 14.1 for a max of 10.
            float tz = (p.Roll(SaltCrest, t, 7) - 0.5f) * 2f * max;
            var pos = new Vector3(x, top - sink * want - sizeShape.Low * s, z);
            if (p.Put(look.Source, "FA_StartBackRock", pos, p.Roll(SaltCrest, t, 5) * 360f, Mathf.Sqrt(tx * tx + tz * tz), new Vector3(tx, 0f, tz), sizeShape.Turn, s, StartKeep.None, true, true, p.Style.RockMaterial, "rock", 'r') == null)
            {
                // A refused try is retried; a closed budget ends the crest.
                return FinalAscentStartBudget.Fits("rock") ? 0 : -1;
            }
            p.Reserve(x, z, 0.8f * r, true, "back rock");
            plan.Rocks++;
            plan.RockLow = Mathf.Min(plan.RockLow, want);
            plan.RockHigh = Mathf.Max(plan.RockHigh, want);
            return 1;
        }
    }
}
