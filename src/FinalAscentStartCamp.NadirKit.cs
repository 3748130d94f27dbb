/*
 * Builds the descending Nadir start on the summit slab. PlaceNadirTop maps the slab and walkway
 * onto a grid of 2 m cells, encodes that grid, and works out where the wreck groups go and which
 * cells stay free. It then finds kit cells, seat cells and spawn spots, and lays out the wreck,
 * stray spawners and kit bags under an inactive camp holder before switching the holder on. After
 * that it sets the anchor, footprint, spawn zero, spawn points and ambience. A StartPrint collects
 * grid heights, spawn spots and kit placements, and its text is compared with a received print.
 * The remaining methods are helpers for placement, slopes, canonical/world conversion and oriented
 * wreck boxes.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentStartCamp
    {
        /// Moves the vanilla spawn points onto the first spots and makes new ones for the rest;
        /// vanilla points keep their numbers 1..4, new ones continue from 5. Returns the point total.
        private static int PlaceNadirSpawns(
            List<Vector3> spots, Transform fallback,
            int vanillaSeats, bool mega, int titled)
        {
            // The vanilla points and their parent group come back together; the number of points
            // DropForeign removes from the list is only reported in the log.
            List<SpawnPoint> vanilla = VanillaSpawns(_spawnGroup, out Transform group);
            int pruned = DropForeign(vanilla);
            Plugin.Log.LogInfo($"{Tag} Spawn group: '{(group != null ? SpawnPathOf(group) : "none")}' ({vanilla.Count} vanilla), "
                + $"{pruned} foreign points removed.");
            // Only as many vanilla points move as there are spots. For example, 4 vanilla points
            // and 10 spots move 4 and create 6 new ones numbered 5..10. If there are fewer spots
            // than vanilla points, the extra vanilla points stay where they were.
            int moved = Mathf.Min(vanilla.Count, spots.Count);
            for (int i = 0; i < moved; i++)
                vanilla[i].transform.position = spots[i];
            // New points go under the vanilla group when it exists, otherwise under the caller's
            // fallback transform.
            Transform holder = group != null ? group : fallback;
            for (int i = moved; i < spots.Count; i++)
                MakeSpawn(holder, i + 1, spots[i]);
            if (vanilla.Count < 4)
                Plugin.Log.LogWarning($"{Tag} Start spot: only {vanilla.Count} of 4 vanilla spawn points found.");
            // Extras are the spots beyond the vanilla seats, clamped at zero: 4 seats and 9 spots
            // give 5 extras, checked against 16 in mega mode or FanNormal otherwise.
            int wanted = mega ? 16 : FanNormal;
            int placed = Mathf.Max(0, spots.Count - vanillaSeats);
            Plugin.Log.LogInfo($"{Tag} Spawn fan (Nadir start): {placed} extras on free island cells{(mega ? " (Mega from APOSB)" : "")}, "
                + $"spacing {(mega ? 3.2f : 2.5f):F1} m, {titled} cells by the title box left out, {spots.Count} points "
                + $"numbered 1..{spots.Count}.");
            if (placed < wanted)
                Plugin.Log.LogWarning($"{Tag} Spawn fan (Nadir start): only {placed} of {wanted} extras found room - seats beyond "
                    + $"{spots.Count} share points.");
            return spots.Count;
        }

        /// Plateau side walls: 1 m thick colliders along each shore edge, set just inside it.
        /// Returns the wall count.
        private static int PlaceNadirEdge(Transform holder, Vector3 offset)
        {
            Transform group = NewGroup(holder, "FA_StartEdge");
            int colliders = 0;
            // Each wall reaches from 2 m below to 8 m above the shifted shore height, so it is 10
            // m tall with its centre 3 m above the shore.
            float bottom = NadirShoreY + offset.y - 2f, top = NadirShoreY + offset.y + 8f;
            // NadirShore holds x in .x and z in .y. Consecutive pairs form the edges, so n points
            // give at most n-1 walls, and no wall joins the last point back to the first.
            for (int e = 0; e + 1 < NadirShore.Length; e++)
            {
                Vector3 a = new Vector3(NadirShore[e].x + offset.x, 0f, NadirShore[e].y + offset.z);
                Vector3 b = new Vector3(NadirShore[e + 1].x + offset.x, 0f, NadirShore[e + 1].y + offset.z);
                Vector3 side = b - a;
                float length = side.magnitude;
                // An edge shorter than 1 cm cannot be normalised and gets no wall.
                if (length < 0.01f)
                    continue;
                side /= length;
                Vector3 mid = (a + b) * 0.5f;
                // This is the edge direction turned by 90 degrees in XZ. After the sign test, its
                // dot product with (mid - NadirInside) is never negative, so it points to the side
                // of the edge away from NadirInside. The 0.5 m shift below then puts one face of
                // the 1 m box on the shore line.
                Vector3 inward = new Vector3(side.z, 0f, -side.x);
                if (inward.x * (mid.x - NadirInside.x - offset.x) + inward.z * (mid.z - NadirInside.y - offset.z) < 0f)
                    inward = -inward;
                GameObject bar = new GameObject("FA_StartEdgeWall") { layer = EdgeLayer };
                bar.transform.SetParent(group, false);
                // LookRotation aligns the box's local z with the edge, so size.z covers the edge
                // length and size.x the 1 m thickness.
                bar.transform.SetPositionAndRotation(new Vector3(mid.x, (bottom + top) * 0.5f, mid.z) + inward * 0.5f,
                    Quaternion.LookRotation(side, Vector3.up));
                var col = bar.AddComponent<BoxCollider>();
                col.size = new Vector3(1f, top - bottom, length + 1f); // 0.5 m overlap at each joint
                colliders++;
            }
            return colliders;
        }

        /// One cell per kit bag: the free cell nearest a target 10 m west or east of the centre and
        /// 3 m behind it, at least 3 m from every spawn spot and 4 m from the bags before it.
        private static int[] NadirKitCells(
            Island f, bool[,] free, List<Vector3> spots, Vector3 centre)
        {
            // Each entry is a cell index iz*Nx+ix, or -1 when no cell passes every test.
            int[] cells = new int[FinalAscentStartNadir.KitBags.Length];
            for (int b = 0; b < cells.Length; b++)
            {
                // Even-indexed bags aim at -x and odd-indexed bags at +x. Every grid cell is
                // scanned for each bag, and ties keep the first cell in row order because the
                // comparison is strict.
                float tx = centre.x + (b % 2 == 0 ? -10f : 10f);
                float tz = centre.z + 3f;
                int best = -1;
                float bestD = float.MaxValue;
                for (int iz = 0; iz < f.Nz; iz++)
                    for (int ix = 0; ix < f.Nx; ix++)
                    {
                        float px = f.X(ix), pz = f.Z(iz);
                        // NadirKitApart only checks bags with a lower index, so earlier bags claim
                        // their space first and later ones must avoid them.
                        if (!free[ix, iz] || !Apart(spots, px, pz, 3f) || !NadirKitApart(f, cells, b, px, pz))
                            continue;
                        // Squared distance is enough to rank candidates and saves a square root
                        // per cell.
                        float d = (px - tx) * (px - tx) + (pz - tz) * (pz - tz);
                        if (d < bestD)
                        {
                            bestD = d;
                            // NadirKitApart and PlaceNadirKit decode this index back with % Nx and
                            // / Nx.
                            best = iz * f.Nx + ix; // row stride
                        }
                    }
                cells[b] = best;
            }
            return cells;
        }

        private static bool NadirKitApart(Island f, int[] cells, int before, float px, float pz)
        {
            // Bags that found no cell (-1) take no space.
            for (int j = 0; j < before; j++)
            {
                if (cells[j] < 0)
                    continue;
                float dx = f.X(cells[j] % f.Nx) - px, dz = f.Z(cells[j] / f.Nx) - pz;
                // 16 is 4 m squared, compared against the squared distance between cell points.
                if (dx * dx + dz * dz < 16f) // 4 m between bags
                    return false;
            }

            return true;
        }

        /// Puts every kit bag as a child of the camp's kit group on its cell, turned by a seeded yaw,
        /// and adds each to the print. Returns what could not be placed.
        private static List<string> PlaceNadirKit(
            Island f, Transform kit, int[] cells, uint seed, StartPrint print, List<GameObject> bags)
        {
            var missing = new List<string>();
            string[] names = FinalAscentStartNadir.KitBags;
            for (int b = 0; b < names.Length; b++)
            {
                // A bag without a cell is recorded as missing and the next bag is tried; the wreck
                // is not searched for it.
                if (cells[b] < 0)
                {
                    missing.Add($"'{names[b]}' found no free cell and sleeps in the wreck");
                    continue;
                }
                // An inactive wreck bag with the exact plain name is preferred. Otherwise the
                // first wreck luggage of the same family is cloned, and the clone is already
                // parented under the kit group.
                Transform bag = (_wreck != null ? NadirSleeper(_wreck, names[b]) : null);
                if (bag == null)
                {
                    Transform donor = (_wreck != null ? NadirDonor(_wreck, names[b]) : null);
                    bag = donor != null ? NadirClone(donor, kit) : null;
                }
                if (bag == null)
                {
                    missing.Add($"'{names[b]}' and its family not in the wreck");
                    continue;
                }
                int cell = cells[b];
                int px = cell % f.Nx;
                int pz = cell / f.Nx;
                Vector3 at = new Vector3(f.X(px), f.Ground[px, pz], f.Z(pz));
                // The yaw depends only on the seed, NadirKitSalt and the bag index, so the same
                // seed always gives each bag the same turn.
                float yaw = FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(seed, NadirKitSalt, (uint)b), 0) * 360f;
                bag.SetParent(kit, true);
                FinalAscentSegments.FromPool(bag.gameObject, SpawnPool.Random);
                NadirSetDown(bag, at, NadirNormal(f, px, pz), yaw);
                // castOnStart is cleared on every CastToGround in the bag, including inactive
                // children. This also keeps these bags out of NadirLiftBags, which only lifts bags
                // whose root still has castOnStart set.
                foreach (var cast in bag.GetComponentsInChildren<CastToGround>(true))
                    cast.castOnStart = false;
                bag.gameObject.SetActive(true);
                bags.Add(bag.gameObject);
                // Each placed bag adds seven 'k' entries in a fixed order: hash, pool, x, y, z,
                // yaw in quarter degrees and flags.
                print.Add('k', (int)StartPrint.HashOf(bag.gameObject));
                print.Add('k', (int)SpawnPool.Random);
                print.At('k', at.x);
                print.At('k', at.y);
                print.At('k', at.z);
                print.Add('k', Mathf.RoundToInt(yaw * 4f)); // quarter degrees keeps float noise away from the print
                print.Add('k', StartPrint.Flags(bag.gameObject));
            }
            return missing;
        }

        /// Lifts every active wreck bag that still casts itself to the ground on start by 4 m.
        /// Returns the count.
        private static int NadirLiftBags(Transform wreck)
        {
            int lifted = 0;
            for (int c = 0; c < wreck.childCount; c++)
            {
                Transform k = wreck.GetChild(c);
                var cast = k.GetComponent<CastToGround>();
                // Only direct, self-active children are considered, and only those with Luggage
                // plus a CastToGround whose castOnStart is still true.
                if (!k.gameObject.activeSelf || k.GetComponent<Luggage>() == null || cast == null || !cast.castOnStart)
                    continue;
                k.position += Vector3.up * 4f;
                lifted++;
            }
            return lifted;
        }

        /// First inactive wreck bag whose plain name is the given one.
        private static Transform NadirSleeper(Transform wreck, string name)
        {
            for (int c = 0; c < wreck.childCount; c++)
            {
                Transform k = wreck.GetChild(c);
                // Only inactive direct children with Luggage match, and the first one in child
                // order wins.
                if (!k.gameObject.activeSelf && FinalAscentNames.Plain(k.name) == name && k.GetComponent<Luggage>() != null)
                    return k;
            }
            return null;
        }

        /// First wreck bag of the same family: its plain name starts with the given name up to " (".
        private static Transform NadirDonor(Transform wreck, string name)
        {
            // The family is the name up to " ("; for example "Bag (2)" gives "Bag". A name that
            // begins with " (" keeps the whole name, because cut must be above 0.
            int cut = name.IndexOf(" (", System.StringComparison.Ordinal);
            string family = cut > 0 ? name.Substring(0, cut) : name;
            for (int c = 0; c < wreck.childCount; c++)
            {
                Transform k = wreck.GetChild(c);
                // The match is a prefix test on the plain name, with null treated as empty. Active
                // or inactive luggage both qualify, and any name that starts with the family text
                // counts.
                if ((FinalAscentNames.Plain(k.name) ?? "").StartsWith(family, System.StringComparison.Ordinal)
                    && k.GetComponent<Luggage>() != null)
                    return k;
            }
            return null;
        }

        /// Copy of a donor bag under the kit group, with fresh view IDs and without its brand.
        private static Transform NadirClone(Transform donor, Transform kit)
        {
            // Instantiate with worldPositionStays true keeps the donor's world pose, and
            // NadirSetDown replaces that pose later.
            GameObject copy = Object.Instantiate(donor.gameObject, kit, true);
            FinalAscentSegments.FreshViewIDs(copy);
            FinalAscentNames.Unbrand(copy);
            copy.name = "FA_StartKitBag";
            return copy.transform;
        }

        /// Ground normal of a cell from its slopes along x and z.
        private static Vector3 NadirNormal(Island f, int x, int z)
        {
            float slopeX = NadirSlope(f, x, z, 1, 0);
            float slopeZ = NadirSlope(f, x, z, 0, 1);
            // For a height field y = h(x,z), the upward normal is (-dh/dx, 1, -dh/dz) normalised.
            // For example, a slope of 0.5 along x gives roughly (-0.447, 0.894, 0). Its y part is
            // always positive, which NadirSetDown relies on when it divides by it.
            return new Vector3(-slopeX, 1f, -slopeZ).normalized;
        }

        /// Rise per metre along one axis: over both neighbours where there are two, one-sided at an
        /// edge, flat without a neighbour.
        private static float NadirSlope(Island f, int x, int z, int dx, int dz)
        {
            float here = f.Ground[x, z];
            float ahead = NadirCellY(f, x + dx, z + dz);
            float behind = NadirCellY(f, x - dx, z - dz);
            // A neighbour counts as missing when it is off the grid or its height is NaN. With
            // both neighbours present, the difference spans two 2 m cells: ahead 11 and behind 9
            // give (11 - 9) / 4 = 0.5. With one neighbour, the step is a single 2 m cell.
            if (!float.IsNaN(ahead) && !float.IsNaN(behind))
                return (ahead - behind) / 4f;
            if (!float.IsNaN(ahead))
                return (ahead - here) / 2f;
            if (!float.IsNaN(behind))
                return (here - behind) / 2f;
            return 0f;
        }

        private static float NadirCellY(Island f, int x, int z)
        {
            return x >= 0 && z >= 0 && x < f.Nx && z < f.Nz ? f.Ground[x, z] : float.NaN;
        }

        /// Measures the bag's mesh renderers and slides it so their lowest world corner is level with
        /// the given point, after a tilt toward the given normal.
        private static void NadirSetDown(Transform bag, Vector3 at, Vector3 up, float yaw)
        {
            // The yaw turns the bag's current rotation about world up first, and the tilt toward
            // the normal is applied on top of it.
            bag.rotation = Quaternion.Euler(0f, yaw, 0f) * bag.rotation;
            bag.rotation = FinalAscentSegments.CrateTurn(bag.gameObject, up) * bag.rotation;
            // The bag is put on the point before measuring, so the corners below are world
            // positions for the final rotation.
            bag.position = at;
            var corners = new List<Vector3>();
            foreach (MeshFilter mf in bag.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null)
                    continue;
                Bounds b = mf.sharedMesh.bounds;
                // Bits 0, 1 and 2 of i choose the minus or plus extent along x, y and z, giving
                // the 8 corners of each mesh's local bounds. Meshes under inactive children count
                // as well.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f);
                    corners.Add(mf.transform.TransformPoint(b.center + Vector3.Scale(b.extents, corner)));
                }
            }
            // A bag without any mesh keeps its rotation and stays exactly on the point.
            if (corners.Count == 0)
                return;
            Vector3 lo = corners[0], hi = corners[0];
            foreach (Vector3 c in corners)
            {
                lo = Vector3.Min(lo, c);
                hi = Vector3.Max(hi, c);
            }
            // centre on the cell first, then lift by the deepest corner below the ground plane
            Vector3 centre = new Vector3(at.x - (lo.x + hi.x) * 0.5f, 0f, at.z - (lo.z + hi.z) * 0.5f);
            // For every corner shifted over the cell, this finds how far it sits below the tilted
            // ground plane. Lifting by the largest gap puts the deepest corner on the plane, and 5
            // cm less lets it sink slightly. On flat ground, a corner 0.3 m below the point gives
            // a net lift of 0.25 m.
            float need = float.NegativeInfinity;
            foreach (Vector3 w in corners)
            {
                Vector3 c = w + centre;
                // The plane through the point with normal up is solved for y. up.y is positive for
                // normals from NadirNormal.
                float plane = at.y - (up.x * (c.x - at.x) + up.z * (c.z - at.z)) / up.y; // ground plane through the point
                need = Mathf.Max(need, plane - c.y);
            }
            bag.position += centre + Vector3.up * (need - 0.05f);
        }

        private static void NadirKitLine(List<GameObject> bags, List<string> missing)
        {
            // wobbly is set for any bag with no PhotonView, a view ID that is zero or differs from
            // the scene ID, or an unreadable scene ID. wobbly or any missing bag turns the line
            // into a warning.
            var parts = new List<string>();
            bool wobbly = false;
            foreach (GameObject go in bags)
            {
                var pv = go.GetComponent<PhotonView>();
                // the scene id that Photon itself matches with its view IDs
                int sceneId = pv != null && NadirSceneView != null && NadirSceneView.GetValue(pv) is int value ? value : 0;
                string id;
                if (pv == null)
                {
                    id = "without view";
                    wobbly = true;
                }
                else if (pv.ViewID != 0 && pv.ViewID == sceneId)
                    id = $"view {pv.ViewID} = sceneViewId";
                else
                {
                    id = NadirSceneView == null ? $"view {pv.ViewID} (scene ID unreadable)"
                        : sceneId == 0 ? "fallback clone, path view after the wiring"
                        : $"view {pv.ViewID} (sceneViewId {sceneId})";
                    wobbly = true;
                }
                parts.Add($"{go.name} {id}, pool {SpawnPool.Random} at {FinalAscentBuilder.Fmt(go.transform.position)}");
            }
            parts.AddRange(missing);
            // Missing-bag notes follow the placed bags in the same list, and "none" appears only
            // when both are empty.
            string line = $"{Tag} Start kit (Nadir): " + (parts.Count > 0 ? string.Join("; ", parts) : "none")
                + "; wreck luggage as vanilla, no climbing practice.";
            if (wobbly || missing.Count > 0)
                Plugin.Log.LogWarning(line);
            else
                Plugin.Log.LogInfo(line);
        }

        /// World point of a canonical top offset, with the chain's stretch applied.
        private static Vector3 TopAt(ChainInstance place, float x, float z)
        {
            // Grow is added in canonical space before ToWorld, so TopLevel4 has to subtract it
            // after reversing the turn.
            return place.ToWorld(new Vector3(x, FinalAscentChain.NadirCamp.y, z) + place.Grow);
        }

        /// Whether a canonical point lies on the slab or on the walkway band.
        private static bool OnTop(float x, float z)
        {
            // The slab is x -1..17 from z 411 back to BackOf(x). The walkway band x 7..9 runs from
            // TopSlabZ1 to z 454, so both shapes meet along TopSlabZ1.
            bool walkway = x >= 7f && x <= 9f && z >= TopSlabZ1 && z <= 454f;
            return (x >= -1f && x <= 17f && z >= 411f && z <= BackOf(x)) || walkway;
        }

        private static bool OnSlab(float x, float z)
        {
            return x >= -1f && x <= 17f && z >= 411f && z <= BackOf(x);
        }

        private static float BackOf(float x)
        {
            // Within the walkway's x range, the slab's back edge moves to TopSlabZ1; everywhere
            // else, for example at x = 3, it stays at 429.
            return x >= 7f && x <= 9f ? TopSlabZ1 : 429f;
        }

        /// Wider coverage test with margins: whether a canonical point is over the slab or the walkway.
        private static bool OverTop(float x, float z)
        {
            // The slab and walkway bounds here come from the margin constants, not the exact
            // shapes in OnTop, which is why wreck meshes close to an edge still count as over the
            // top.
            bool slab = x >= TopEdgeX0 && x <= TopEdgeX1 && z >= TopSlabZ0 && z <= TopSlabZ1;
            bool walkway = x >= 5.5f && x <= TopWalkEdgeX1 && z >= TopSlabZ1 && z <= TopWalkEdgeZ1;
            return slab || walkway;
        }

        /// Canonical point of a world point: the chain's turn reversed and its stretch removed.
        private static Vector3 TopLevel4(ChainInstance place, Vector3 world)
        {
            // This is the reverse of TopAt: the turn is undone, then Grow is subtracted.
            return FinalAscentChain.TurnedLevel4(world, place.Offset, place.Pivot) - place.Grow;
        }

        private static string PlaceNadirTop(ChainInstance place)
        {
            // This brings physics up to date with transform changes made before the call, ahead of
            // the box, free-cell and stray queries below.
            Physics.SyncTransforms();
            char letter = FinalAscentChain.LetterOf(place.Kind);
            string received = "-";
            // The received print is the text after the last '|'. For example, "abc|123" gives
            // "123". No '|', or a '|' at index 0, leaves "-".
            if (_received != null)
            {
                int cut = _received.LastIndexOf('|');
                received = cut > 0 ? _received.Substring(cut + 1) : "-";
            }
            // The two field corners are mapped to world space and then ordered with min and max,
            // because the chain's turn can swap or flip the axes.
            Vector3 centre = TopAt(place, 8f, 420f);
            Vector3 cell = TopAt(place, -2f, TopSlabZ0); // field corners with margin
            Vector3 cell2 = TopAt(place, 18f, TopWalkZ1);
            // The origin is floored to whole metres, and the counts round up over 2 m cells. For
            // example, x from 101.3 to 121.3 gives base 101 and nx = ceil(20.3 / 2) = 11.
            int base0 = Mathf.FloorToInt(Mathf.Min(cell.x, cell2.x));
            int base1 = Mathf.FloorToInt(Mathf.Min(cell.z, cell2.z));
            int nx = Mathf.CeilToInt((Mathf.Max(cell.x, cell2.x) - base0) / 2f);
            int nz = Mathf.CeilToInt((Mathf.Max(cell.z, cell2.z) - base1) / 2f);
            int baseY = Mathf.FloorToInt(centre.y) - 2;
            float[,] ground = FinalAscentSummitScree.Empty(nx, nz);
            var island = new Island { Base = baseY, X0 = base0, Z0 = base1, Nx = nx, Nz = nz, Ground = ground };
            // Each cell's world point is mapped back to canonical space. Cells on the slab or
            // walkway get the flat slab height, and the others keep the value Empty gave them,
            // which later loops skip through IsNaN checks.
            for (int ix = 0; ix < nx; ix++)
                for (int iz = 0; iz < nz; iz++)
                {
                    Vector3 w = TopLevel4(place, new Vector3(island.X(ix), centre.y, island.Z(iz)));
                    if (OnTop(w.x, w.z))
                        ground[ix, iz] = centre.y;
                }
            // The ordinal SortedDictionary keeps the keys in a fixed order whatever order they are
            // inserted in.
            var pairs = new SortedDictionary<string, string>(System.StringComparer.Ordinal) { ["top"] = "1" };
            string line = EncodeNadir(letter, baseY, base0, base1, ground, pairs);
            // The order of these calls matters. Boxes need the kept bags, free cells need the
            // boxes, strays need the free cells, and seat cells need both the kit cells and the
            // strays.
            TopPose[] poses = TopPoses(place);
            HashSet<Transform> kept = TopKeptBags(_wreck, poses, place);
            List<TopBox> boxes = TopBoxes(_wreck, poses, kept);
            bool mega = FanIsMega;
            bool[,] free = TopFree(island, place, boxes, centre.y, out int titled);
            List<TopStray> strays = TopStrays(_wreck, poses, place, island, free);
            int[] kitCells = TopKitCells(island, free, place);
            bool[,] seatFree = TopSeatFree(island, free, kitCells, strays);
            // The closure captures boxes and the slab height, so NadirSpots can test any point
            // against the laid wreck.
            System.Func<float, float, bool> blocked = (px, pz) => TopBlocked(boxes, px, pz, centre.y);
            // the four seats in a row across the slab, 3 m apart
            Vector3 axis = TopAt(place, 8f, 418f);
            // sign follows the direction canonical +x takes along world x. The seats sit at -4.5,
            // -1.5, 1.5 and 4.5 m from the axis along world x only, 0.6 m above it.
            float sign = Mathf.Sign(TopAt(place, 9f, 418f).x - axis.x);
            Vector3[] seats = new Vector3[4];
            for (int r = 0; r < seats.Length; r++)
                seats[r] = axis + new Vector3(sign * (r - 1.5f) * 3f, 0.6f, 0f);
            List<Vector3> spots = NadirSpots(island, seatFree, seats, blocked, mega, out int extrasPlaced);
            Vector3 centre2 = NadirCentre(spots);
            // In mega mode, a second non-mega spot set is computed only to derive the spawn zero
            // height; otherwise both lists are the same.
            List<Vector3> claimSpots = mega ? NadirSpots(island, seatFree, seats, blocked, false, out _) : spots;
            var print = new StartPrint();
            // Ground heights enter the print in 1/16 m steps; for example, 12.34 becomes 197.
            print.Add('s', 2);
            foreach (TopStray st in strays)
                print.Add('s', st.Cell);
            for (int ix = 0; ix < island.Nx; ix++)
                for (int iz = 0; iz < island.Nz; iz++)
                    if (!float.IsNaN(island.Ground[ix, iz]))
                        print.Add('s', Mathf.RoundToInt(island.Ground[ix, iz] * 16f));
            foreach (Vector3 sp in spots)
            {
                print.At('s', sp.x);
                print.At('s', sp.y);
                print.At('s', sp.z);
            }

            // The holder stays inactive while wreck, strays and kit are placed under it, and is
            // switched on only after the build, even when the build failed.
            var holder = new GameObject("FA_StartCamp");
            holder.SetActive(false);
            holder.transform.SetParent(place.Terrain.transform, true);
            Holder = holder.transform;
            int laid = 0, wobbled = 0, moved = 0;
            var taken = new int[TopGroups.Length];
            var bags = new List<GameObject>();
            var missing = new List<string>();
            // Any exception ends the build early. Its parts that already stand stay, and bags
            // keeps what PlaceNadirKit added before the failure.
            try
            {
                Transform kit = NewGroup(holder.transform, "FA_StartKit");
                if (_wreck != null)
                {
                    // The wreck is moved under the holder while keeping its world pose, before its
                    // groups are laid out on the slab.
                    _wreck.SetParent(holder.transform, true);
                    laid = LayTopWreck(_wreck, poses, taken);
                    moved = PlaceTopStrays(strays, island, centre.y);
                    wobbled = SettleTopBags(_wreck, kept, centre.y);
                }
                else
                    NewGroup(holder.transform, "FA_NoWreck");
                missing = PlaceNadirKit(island, kit, kitCells, SeedOf(place), print, bags);
            }
            catch (System.Exception ex)
            {
                // a clean end with what stands instead of a broken scene
                Plugin.Log.LogError($"{Tag} Start spot: building the descending Nadir start failed, finishing with what stands: {ex}");
            }
            holder.SetActive(true);
            // The parking object is destroyed only after the holder is active.
            if (_parking != null)
            {
                Object.Destroy(_parking);
                _parking = null;
            }
            // Physics is synced again so the logged bag positions and later placement work on the
            // activated camp.
            Physics.SyncTransforms();
            NadirKitLine(bags, missing);
            // Subtracting 0.6 m undoes the seat lift above the slab. Spawn zero uses the claim
            // spots, which in mega mode means the non-mega set.
            Anchor = centre2 - Vector3.up * 0.6f;
            Vector3 out3 = NadirCentre(claimSpots);
            FinalAscentSpawnZero.SetZero(out3.y - 0.6f, "descending Nadir start (summit slab)");
            Footprint.Clear();
            // The footprint holds the four corners of the grid (Nx and Nz cells of 2 m), plus the
            // four corners of the wreck outline when TopOutline finds one.
            Footprint.Add(new Vector3(island.X0, Anchor.y, island.Z0));
            Footprint.Add(new Vector3(island.X0 + island.Nx * 2f, Anchor.y, island.Z0));
            Footprint.Add(new Vector3(island.X0, Anchor.y, island.Z0 + island.Nz * 2f));
            Footprint.Add(new Vector3(island.X0 + island.Nx * 2f, Anchor.y, island.Z0 + island.Nz * 2f));
            if (TopOutline(boxes, out Vector2 blo, out Vector2 bhi))
            {
                Footprint.Add(new Vector3(blo.x, Anchor.y, blo.y));
                Footprint.Add(new Vector3(bhi.x, Anchor.y, blo.y));
                Footprint.Add(new Vector3(blo.x, Anchor.y, bhi.y));
                Footprint.Add(new Vector3(bhi.x, Anchor.y, bhi.y));
            }
            _look = TopAt(place, 8f, TopSlabZ0); // front edge of the slab
            _lookSet = true;
            _active = true;
            int placedNS = 0;
            // Spawn points and ambience each have their own try, so a failure in one still lets
            // the other run and the frames component get added.
            try
            {
                placedNS = PlaceNadirSpawns(spots, holder.transform, seats.Length, mega, titled);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"{Tag} Start spot: placing the descending Nadir spawn points failed: {ex}");
            }
            string amb;
            try
            {
                amb = FinalAscentStartAmbience.Lend(place, holder.transform, Anchor);
            }
            catch (System.Exception ex)
            {
                amb = $"ambience not lent ({ex.Message})";
            }
            holder.AddComponent<FinalAscentStartFrames>();
            // walkCells and mainOver are only used in the returned summary.
            int walkCells = 0;
            for (int ix = 0; ix < island.Nx; ix++)
                for (int iz = 0; iz < island.Nz; iz++)
                    walkCells += free[ix, iz] ? 1 : 0;
            int mainOver = 0;
            foreach (TopBox b in boxes)
            {
                Vector3 c = TopLevel4(place, b.Centre);
                mainOver += OverTop(c.x, c.z) ? 1 : 0;
            }
            string prints = print.Text();
            // _line stores the encoded grid plus either the received print, when there is one, or
            // this build's own print.
            _line = line + "|" + (received == "-" ? prints : received);
            string status = StartPrint.Compare(received, prints);
            return $"summit slab at {FinalAscentBuilder.Fmt(centre)}, field x {island.X0}..{island.X0 + island.Nx * 2f:F0} z {island.Z0}..{island.Z0 + island.Nz * 2f:F0} "
                + $"({walkCells} free slab cells), wreck laid in groups (back half {taken[0]}, front half {taken[1]}, fire wing "
                + $"{taken[2]} parts; {mainOver} of {boxes.Count} meshes centred over slab or walkway), {laid} wobble parts "
                + $"turned, {moved} spawners moved onto the slab, {kept.Count} wreck suitcase(s) seated, {wobbled} switched off, "
                + $"{placedNS} spawn points ({extrasPlaced} of the four seats moved off wreck or edge), {bags.Count} kit bags, no edge walls, "
                + $"anchor {FinalAscentBuilder.Fmt(Anchor)}, {amb}, fingerprint {prints}{status}.";
        }

        /// Move of each wreck group: from its spot on the vanilla beach slope onto the slab, turned
        /// by the slab's yaw and tilted level.
        private static TopPose[] TopPoses(ChainInstance place)
        {
            // The axis runs from the slab's back edge to its front. Atan2(x, z) gives its heading
            // from +z toward +x; an axis pointing along +x gives 90 degrees.
            Vector3 axis = TopAt(place, 8f, TopSlabZ0) - TopAt(place, 8f, TopSlabZ1);
            float beachYaw = Mathf.Atan2(axis.x, axis.z) * Mathf.Rad2Deg;
            // The tilt turns the normal of the vanilla bed plane, whose slopes are BedSlopeX and
            // BedSlopeZ, onto world up, which levels the wreck.
            Quaternion tilt = Quaternion.FromToRotation(
                new Vector3(-BedSlopeX, 1f, -BedSlopeZ).normalized, Vector3.up);
            var poses = new TopPose[TopGroups.Length];
            for (int i = 0; i < poses.Length; i++)
            {
                TopGroup g = TopGroups[i];
                // The source point lies on the bed plane: y = bed.y + BedSlopeX * x + BedSlopeZ *
                // z, with the group reference offset taken in XZ.
                poses[i].From = new Vector3(VanillaBed.x + g.Ref.x,
                    VanillaBed.y + BedSlopeX * g.Ref.x + BedSlopeZ * g.Ref.y, VanillaBed.z + g.Ref.y);
                Vector3 beach = TopAt(place, g.At.x, g.At.y) + Vector3.up * g.Lift;
                poses[i].To = beach;
                // Quaternion products apply right to left, so the tilt levels the group first and
                // the yaw turns it afterwards.
                poses[i].Turn = Quaternion.Euler(0f, beachYaw + g.Yaw, 0f) * tilt;
            }
            
            return poses;
        }

        /// Index of the wreck group whose anchor lies nearest a vanilla beach position.
        private static int TopGroupOf(Vector3 beach)
        {
            // Only XZ offsets from VanillaBed are compared with each group's Anchor. Ties keep the
            // lower index, and an empty TopGroups returns 0.
            float dx = beach.x - VanillaBed.x, dz = beach.z - VanillaBed.z;
            int best = 0;
            float dist = float.MaxValue;
            for (int i = 0; i < TopGroups.Length; i++)
            {
                float d2 = (TopGroups[i].Anchor.x - dx) * (TopGroups[i].Anchor.x - dx)
                    + (TopGroups[i].Anchor.y - dz) * (TopGroups[i].Anchor.y - dz);
                if (d2 < dist) { dist = d2; best = i; }
            }
            
            return best;
        }

        /// Whether every transform from the part up to, not including, the root is active itself.
        private static bool OnUnder(Transform part, Transform root)
        {
            // The root's own active state is never checked. If root is not an ancestor, every
            // transform up to the scene root is tested.
            for (Transform t = part; t != null && t != root; t = t.parent)
                if (!t.gameObject.activeSelf)
                    return false;
            
            return true;
        }

        /// One oriented box per active wreck mesh, moved and turned with its group's pose; bags that
        /// are not kept are left out.
        private static List<TopBox> TopBoxes(Transform wreck, TopPose[] poses, HashSet<Transform> kept)
        {
            var boxes = new List<TopBox>();
            if (wreck == null)
                return boxes;
            
            for (int c = 0; c < wreck.childCount; c++)
            {
                Transform k = wreck.GetChild(c);
                if (!k.gameObject.activeSelf)
                    continue;
                // Each direct child takes the pose of the group nearest its own world position,
                // and all of its meshes use that pose.
                TopPose pose = poses[TopGroupOf(k.position)];
                if (TopBag(k) && !kept.Contains(k))
                    continue; // spawner: survives as a spawn point, not as furniture
                
                foreach (MeshFilter mf in k.GetComponentsInChildren<MeshFilter>(true))
                {
                    // Meshes below an inactive transform inside the wreck are skipped, even if the
                    // child itself is active.
                    if (mf.sharedMesh == null || !OnUnder(mf.transform, wreck))
                        continue;
                    Bounds b = mf.sharedMesh.bounds;
                    Matrix4x4 m = mf.transform.localToWorldMatrix;
                    // The box starts at the world position of the mesh bounds' min corner, moved
                    // by the pose. Its three edges are the bounds sizes along local axes, carried
                    // into world space with scale and then turned.
                    var box = new TopBox { O = pose.Move(m.MultiplyPoint3x4(b.min)),
                        Edge = new Vector3[3], Axis = new Vector3[3], Length = new float[3] };
                    box.Edge[0] = pose.Turn * m.MultiplyVector(new Vector3(b.size.x, 0f, 0f));
                    box.Edge[1] = pose.Turn * m.MultiplyVector(new Vector3(0f, b.size.y, 0f));
                    box.Edge[2] = pose.Turn * m.MultiplyVector(new Vector3(0f, 0f, b.size.z));
                    // flat holds the index of the first degenerate edge; a second one sets it to
                    // 3. For example, a quad with zero height gives flat = 1, and its axis becomes
                    // the cross product of edges 2 and 0.
                    int flat = -1;
                    for (int e = 0; e < 3; e++)
                    {
                        box.Length[e] = box.Edge[e].magnitude;
                        if (box.Length[e] < 0.001f)
                            flat = flat < 0 ? e : 3;
                        else
                            box.Axis[e] = box.Edge[e] / box.Length[e];
                    }
                    
                    if (flat == 3)
                        continue; // two or more flat edges: no box at all
                    if (flat >= 0)
                    {
                        // one flat edge: its axis is the normal of the other two
                        box.Axis[flat] = Vector3.Cross(box.Edge[(flat + 1) % 3], box.Edge[(flat + 2) % 3]).normalized;
                        box.Length[flat] = 0f;
                    }
                    
                    boxes.Add(box);
                }
            }
            
            return boxes;
        }
    }
}
