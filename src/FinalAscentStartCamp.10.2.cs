/*
 * Lays out the start area on a copied Nadir island. It measures ground heights on a 26 by 26 grid
 * of 2 m cells with downward raycasts, then keeps the cells that are clear of the wreck, steep
 * steps and the title box. From those cells it picks spawn spots and a fan of extras, moves or
 * creates spawn points there, and walls the shore with colliders. Kit bags are taken from or
 * cloned out of the wreck, set on the slope, recorded in a print and logged. It also judges when
 * the start has been overrun and where to go above it, and shapes a shallow trough along planned
 * paths. The raycast helpers reuse the shared Hits and Around buffers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentStartCamp
    {
        /// <summary>
        /// SpawnPool value made by a cast. It tags each start kit bag through FromPool and is
        /// written into the print and the kit log line.
        /// </summary>
        const SpawnPool StartKitPool = (SpawnPool)1024;

        /// <summary>
        /// Uses every child position of the copy's spawn group only when the group has at least as
        /// many children as NadirSpawns. Otherwise all spots come from NadirSpawns plus offset, so
        /// the two sources are never mixed. For example, three children against four needed spots
        /// means all four spots are fallbacks.
        /// </summary>
        static Vector3[] VoidSpawns(ChainInstance place, Vector3 offset)
        {
            Transform group = place.Root != null ? place.Root.transform.Find(NadirSpawnPath) : null;
            var spawns = new Vector3[NadirSpawns.Length];
            bool found = group != null && group.childCount >= spawns.Length;
            for (int i = 0; i < spawns.Length; i++)
                spawns[i] = found ? group.GetChild(i).position : NadirSpawns[i] + offset;
            if (!found)
                Plugin.Log.LogWarning($"{Tag} Start spot: '{NadirSpawnPath}' missing in the Nadir copy - level4 spots used (PEAK update?).");
            return spawns;
        }

        /// <summary>
        /// Samples ground for each of 26×26 cells, 2 m wide, from a corner rounded to whole metres.
        /// Each cell stores a height or NaN, and the grid is encoded with the letter, the rounded
        /// sea level and the corner. The cell centres run from x0+1 to x0+51, so the grid covers 52
        /// m on each axis.
        /// </summary>
        static string MeasureNadir(ChainInstance place, Vector3 offset, char letter)
        {
            Transform root = place.Root.transform;
            float sea = NadirSeaY + offset.y;
            int seaY = Mathf.RoundToInt(sea);
            int x0 = Mathf.RoundToInt(NadirX0 + offset.x);
            int z0 = Mathf.RoundToInt(NadirZ0 + offset.z);
            int mask = 1 << TerrainLayer | 1 << MapLayer;
            float[,] ground = FinalAscentSummitScree.Empty(26, 26);
            for (int x = 0; x < 26; x++)
            {
                for (int z = 0; z < 26; z++)
                {
                    // Each ray starts 40 m above sea level over the centre of its cell.
                    var from = new Vector3(x0 + (x + 0.5f) * 2f, sea + 40f, z0 + (z + 0.5f) * 2f);
                    ground[x, z] = IslandAt(root, mask, from, sea);
                }
            }
            return EncodeNadir(letter, seaY, x0, z0, ground, null);
        }

        /// <summary>
        /// Casts 50 m down, which reaches 10 m below the sea. Hits outside root, watery colliders
        /// and SpawnZone colliders are ignored, and the highest remaining hit wins. The cell is
        /// measured only if that hit is on the terrain layer, at least 0.5 m above the sea, and the
        /// space above it is clear.
        /// </summary>
        static float IslandAt(Transform root, int mask, Vector3 from, float sea)
        {
            int count = Physics.RaycastNonAlloc(from, Vector3.down, Hits, 50f, mask, QueryTriggerInteraction.Ignore);
            Collider top = null;
            float topY = float.NaN;
            for (int i = 0; i < count; i++)
            {
                Collider hit = Hits[i].collider;
                if (hit == null || !hit.transform.IsChildOf(root) || Watery(hit.transform) || hit.GetComponent<Peak.SpawnZone>() != null)
                    continue;
                if (top == null || Hits[i].point.y > topY)
                {
                    top = hit;
                    topY = Hits[i].point.y;
                }
            }
            // A map-layer collider on top blocks the cell rather than letting the terrain beneath
            // it count.
            if (top == null || top.gameObject.layer != TerrainLayer || topY < sea + 0.5f)
                return float.NaN;

            // The box spans from 0.5 m to 2.9 m above the ground and is 1.8 m wide, roughly a
            // standing player.
            var centre = new Vector3(from.x, topY + 0.5f + 1.2f, from.z);
            var half = new Vector3(0.9f, 1.2f, 0.9f);
            int near = Physics.OverlapBoxNonAlloc(centre, half, Around, Quaternion.identity, mask, QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped overlaps, so the cell is rejected rather than
            // trusted.
            if (near >= Around.Length)
                return float.NaN;
            for (int i = 0; i < near; i++)
            {
                Collider other = Around[i];
                if (other != null && other != top && other.transform.IsChildOf(root) && !Watery(other.transform) && other.GetComponent<Peak.SpawnZone>() == null)
                    return float.NaN;
            }
            return topY;
        }

        /// <summary>
        /// A cell is free when it is measured, outside the wreck margin, not uneven, and more than
        /// 3 m from the start title. Cells that fail only the title test are counted in titled
        /// instead of being marked free.
        /// </summary>
        static bool[,] NadirFree(Island f, Vector3 shift, out int titled)
        {
            titled = 0;
            var free = new bool[f.Nx, f.Nz];
            for (int x = 0; x < f.Nx; x++)
            {
                for (int z = 0; z < f.Nz; z++)
                {
                    if (float.IsNaN(f.Ground[x, z]) || InWreck(f.X(x), f.Z(z), shift) || Uneven(f, x, z))
                        continue;
                    if (FinalAscentNadirBlock.InStartTitle(new Vector3(f.X(x), f.Ground[x, z], f.Z(z)), 3f))
                        titled++;
                    else
                        free[x, z] = true;
                }
            }
            return free;
        }

        /// <summary>
        /// Each wanted seat is kept exactly when its cell is free, it lies outside the wreck, and
        /// it is at least gap from every earlier spot. Failing that, the seat moves to the nearest
        /// spaced free cell and counts in moved. If no such cell exists, the raw wanted position is
        /// kept. Extras are then added around the seats until the target is reached or no spaced
        /// cell remains. Spot heights are the ground plus 0.6 m.
        /// </summary>
        static List<Vector3> NadirSpots(Island f, bool[,] free, Vector3[] wanted, Vector3 shift, bool mega, out int moved)
        {
            moved = 0;
            float gap = mega ? NadirGapMega : 2.5f;
            var cells = new List<int>();
            for (int x = 0; x < f.Nx; x++)
                for (int z = 0; z < f.Nz; z++)
                    if (free[x, z])
                        cells.Add(z * f.Nx + x);

            var spots = new List<Vector3>();
            foreach (Vector3 want in wanted)
            {
                // Converts a world position to its 2 m cell. Positions outside the grid fail the
                // bounds test and go to the nearest-cell search.
                int x = Mathf.FloorToInt((want.x - f.X0) / 2f);
                int z = Mathf.FloorToInt((want.z - f.Z0) / 2f);
                if (x >= 0 && z >= 0 && x < f.Nx && z < f.Nz && free[x, z] && !InWreck(want.x, want.z, shift) && Apart(spots, want.x, want.z, gap))
                {
                    spots.Add(new Vector3(want.x, f.Ground[x, z] + 0.6f, want.z));
                    continue;
                }
                int cell = Nearest(f, cells, spots, want.x, want.z, gap);
                if (cell >= 0)
                {
                    int cx = cell % f.Nx, cz = cell / f.Nx;
                    spots.Add(new Vector3(f.X(cx), f.Ground[cx, cz] + 0.6f, f.Z(cz)));
                    moved++;
                }
                else
                {
                    // This fallback keeps the wanted height and may sit closer than gap to other
                    // spots.
                    spots.Add(want);
                }
            }

            // The mean of the seats is taken once, so every extra fans out from the same point.
            // With no wanted seats the loop never runs and the mean stays at 0,0.
            float midX = 0f, midZ = 0f;
            foreach (Vector3 spot in spots)
            {
                midX += spot.x / spots.Count;
                midZ += spot.z / spots.Count;
            }
            int target = spots.Count + (mega ? 16 : FanNormal);
            while (spots.Count < target)
            {
                int cell = Nearest(f, cells, spots, midX, midZ, gap);
                if (cell < 0)
                    break;
                int cx = cell % f.Nx, cz = cell / f.Nx;
                spots.Add(new Vector3(f.X(cx), f.Ground[cx, cz] + 0.6f, f.Z(cz)));
            }
            return spots;
        }

        /// <summary>
        /// Averages at most the first four spots, which are seats because extras are appended after
        /// them. An empty list gives Vector3.zero.
        /// </summary>
        static Vector3 NadirCentre(List<Vector3> spots)
        {
            Vector3 centre = Vector3.zero;
            int count = Mathf.Min(4, spots.Count);
            for (int i = 0; i < count; i++)
                centre += spots[i] / count;
            return centre;
        }

        /// <summary>
        /// Linear scan over the free cells that returns the packed index nearest to px,pz, or -1.
        /// Only cells at least gap from all spots qualify. On equal distance the earlier cell in
        /// the list is kept.
        /// </summary>
        static int Nearest(Island f, List<int> cells, List<Vector3> spots, float px, float pz, float gap)
        {
            int best = -1;
            float bestDist = float.MaxValue;
            foreach (int cell in cells)
            {
                float x = f.X(cell % f.Nx);
                float z = f.Z(cell / f.Nx);
                if (!Apart(spots, x, z, gap))
                    continue;
                float dist = (x - px) * (x - px) + (z - pz) * (z - pz);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = cell;
                }
            }
            return best;
        }

        /// <summary>
        /// Uses squared distances. A spot exactly gap away still counts as apart.
        /// </summary>
        static bool Apart(List<Vector3> spots, float px, float pz, float gap)
        {
            foreach (Vector3 spot in spots)
                if ((spot.x - px) * (spot.x - px) + (spot.z - pz) * (spot.z - pz) < gap * gap)
                    return false;
            return true;
        }

        /// <summary>
        /// Flags a cell when any measured neighbour among its eight differs by more than 1.6 m.
        /// Unmeasured and off-grid neighbours are ignored, so edge cells are judged only by the
        /// neighbours they have.
        /// </summary>
        static bool Uneven(Island f, int x, int z)
        {
            float y = f.Ground[x, z];
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (dx == 0 && dz == 0)
                        continue;
                    int nx = x + dx, nz = z + dz;
                    if (nx >= 0 && nz >= 0 && nx < f.Nx && nz < f.Nz && !float.IsNaN(f.Ground[nx, nz]) && Mathf.Abs(f.Ground[nx, nz] - y) > 1.6f)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each WreckParts entry is a rectangle (min x, min z, max x, max z) moved by shift. The
        /// test adds a 1 m margin on every side.
        /// </summary>
        static bool InWreck(float px, float pz, Vector3 shift)
        {
            foreach (Vector4 part in WreckParts)
            {
                if (px >= part.x + shift.x - 1f && px <= part.z + shift.x + 1f && pz >= part.y + shift.z - 1f && pz <= part.w + shift.z + 1f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Samples each wreck rectangle at about 2 m spacing, with at least one sample per axis. It
        /// returns the sample count and reports in carried how many samples land on measured cells.
        /// A part 5 m wide gets 3 columns spaced 5/3 m apart.
        /// </summary>
        static int NadirSupport(Island f, Vector3 shift, out int carried)
        {
            carried = 0;
            int samples = 0;
            foreach (Vector4 part in WreckParts)
            {
                float x0 = part.x + shift.x;
                float z0 = part.y + shift.z;
                float width = part.z - part.x;
                float depth = part.w - part.y;
                int nx = Mathf.Max(1, Mathf.CeilToInt(width / 2f));
                int nz = Mathf.Max(1, Mathf.CeilToInt(depth / 2f));
                for (int i = 0; i < nx; i++)
                {
                    for (int j = 0; j < nz; j++)
                    {
                        int x = Mathf.FloorToInt((x0 + (i + 0.5f) * width / nx - f.X0) / 2f);
                        int z = Mathf.FloorToInt((z0 + (j + 0.5f) * depth / nz - f.Z0) / 2f);
                        samples++;
                        if (!float.IsNaN(NadirCellY(f, x, z)))
                            carried++;
                    }
                }
            }
            return samples;
        }

        /// <summary>
        /// Bounding rectangle of all wreck parts after the shift. With no parts, low stays at
        /// MaxValue and high at MinValue.
        /// </summary>
        static void WreckBox(Vector3 shift, out Vector2 low, out Vector2 high)
        {
            low = new Vector2(float.MaxValue, float.MaxValue);
            high = new Vector2(float.MinValue, float.MinValue);
            foreach (Vector4 part in WreckParts)
            {
                low = Vector2.Min(low, new Vector2(part.x + shift.x, part.y + shift.z));
                high = Vector2.Max(high, new Vector2(part.z + shift.x, part.w + shift.z));
            }
        }

        /// <summary>
        /// Vanilla points, once foreign ones are removed, are moved onto the first spots in order.
        /// The remaining spots get new points numbered from reused+1, under the vanilla group or
        /// else under fallback. Vanilla points beyond the spot count stay where they are. Returns
        /// the number of spots.
        /// </summary>
        static int PlaceNadirSpawns(List<Vector3> spots, Transform fallback, int vanillaSeats, bool mega, int titled)
        {
            List<SpawnPoint> vanilla = VanillaSpawns(_spawnGroup, out Transform group);
            int foreign = DropForeign(vanilla);
            Plugin.Log.LogInfo($"{Tag} Spawn group: '{(group != null ? SpawnPathOf(group) : "none")}' ({vanilla.Count} vanilla), "
                + $"{foreign} foreign points removed.");

            int reused = Mathf.Min(vanilla.Count, spots.Count);
            for (int i = 0; i < reused; i++)
                vanilla[i].transform.position = spots[i];
            Transform parent = group != null ? group : fallback;
            for (int i = reused; i < spots.Count; i++)
                MakeSpawn(parent, i + 1, spots[i]);

            if (vanilla.Count < 4)
                Plugin.Log.LogWarning($"{Tag} Start spot: only {vanilla.Count} of 4 vanilla spawn points found.");

            int wantedExtras = mega ? 16 : FanNormal;
            // Extras are spots beyond the vanilla seats. For example, 14 spots with 4 seats gives
            // 10 extras, and the warning fires if fewer than the wanted count were placed.
            int extras = Mathf.Max(0, spots.Count - vanillaSeats);
            Plugin.Log.LogInfo($"{Tag} Spawn fan (Nadir start): {extras} extras on free island cells{(mega ? " (Mega from APOSB)" : "")}, "
                + $"spacing {(mega ? NadirGapMega : 2.5f):F1} m, {titled} cells by the title box left out, {spots.Count} points "
                + $"numbered 1..{spots.Count}.");
            if (extras < wantedExtras)
                Plugin.Log.LogWarning($"{Tag} Spawn fan (Nadir start): only {extras} of {wantedExtras} extras found room - seats beyond "
                    + $"{spots.Count} share points.");
            return spots.Count;
        }

        /// <summary>
        /// Builds one wall per pair of neighbouring shore points. The last point is not joined back
        /// to the first. Each wall is a 1 m thick box on EdgeLayer reaching from 2 m below to 8 m
        /// above the shore level. Segments shorter than 1 cm are skipped. Returns the wall count.
        /// </summary>
        static int PlaceNadirEdge(Transform holder, Vector3 offset)
        {
            Transform group = NewGroup(holder, "FA_StartEdge");
            int walls = 0;
            float bottom = NadirShoreY + offset.y - 2f;
            float top = NadirShoreY + offset.y + 8f;
            for (int i = 0; i + 1 < NadirShore.Length; i++)
            {
                var a = new Vector3(NadirShore[i].x + offset.x, 0f, NadirShore[i].y + offset.z);
                var b = new Vector3(NadirShore[i + 1].x + offset.x, 0f, NadirShore[i + 1].y + offset.z);
                Vector3 along = b - a;
                float length = along.magnitude;
                if (length < 0.01f)
                    continue;
                along /= length;
                Vector3 mid = (a + b) * 0.5f;
                // Perpendicular to the segment, flipped when it points toward NadirInside so that
                // the wall sits on the outer side.
                var outward = new Vector3(along.z, 0f, -along.x);
                if (outward.x * (mid.x - NadirInside.x - offset.x) + outward.z * (mid.z - NadirInside.y - offset.z) < 0f)
                    outward = -outward;

                var wall = new GameObject("FA_StartEdgeWall") { layer = EdgeLayer };
                wall.transform.SetParent(group, false);
                // LookRotation points the local z axis along the segment, so the box's z size is
                // the segment length. The extra 1 m lets neighbouring walls overlap at corners.
                wall.transform.SetPositionAndRotation(new Vector3(mid.x, (bottom + top) * 0.5f, mid.z) + outward * 0.5f, Quaternion.LookRotation(along, Vector3.up));
                wall.AddComponent<BoxCollider>().size = new Vector3(1f, top - bottom, length + 1f);
                walls++;
            }
            return walls;
        }

        /// <summary>
        /// Each bag aims 10 m to the left of centre on even indices and 10 m to the right on odd
        /// ones, 3 m forward in z. It takes the nearest free cell that is 3 m from every spot and 4
        /// m from earlier bags. Bags are placed in order, so later bags avoid earlier ones. -1
        /// means no cell was found.
        /// </summary>
        static int[] NadirKitCells(Island f, bool[,] free, List<Vector3> spots, Vector3 centre)
        {
            var cells = new int[FinalAscentStartNadir.KitBags.Length];
            for (int i = 0; i < cells.Length; i++)
            {
                float wantX = centre.x + (i % 2 == 0 ? -10f : 10f);
                float wantZ = centre.z + 3f;
                int best = -1;
                float bestDist = float.MaxValue;
                for (int z = 0; z < f.Nz; z++)
                {
                    for (int x = 0; x < f.Nx; x++)
                    {
                        float px = f.X(x);
                        float pz = f.Z(z);
                        if (!free[x, z] || !Apart(spots, px, pz, 3f) || !NadirKitApart(f, cells, i, px, pz))
                            continue;
                        float dist = (px - wantX) * (px - wantX) + (pz - wantZ) * (pz - wantZ);
                        if (dist < bestDist)
                        {
                            bestDist = dist;
                            best = z * f.Nx + x;
                        }
                    }
                }
                cells[i] = best;
            }
            return cells;
        }

        static bool NadirKitApart(Island f, int[] cells, int before, float px, float pz)
        {
            for (int i = 0; i < before; i++)
            {
                if (cells[i] < 0)
                    continue;
                float dx = f.X(cells[i] % f.Nx) - px;
                float dz = f.Z(cells[i] / f.Nx) - pz;
                // 16 is 4 m squared.
                if (dx * dx + dz * dz < 16f)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// For each bag name with a cell, the first choice is a sleeping wreck child of that name.
        /// Otherwise a member of its family is cloned into kit. The bag is reparented while keeping
        /// its world pose, tagged with the pool, set onto the slope with a seeded yaw, activated,
        /// and added to bags and the print. Bags that could not be placed return a reason in the
        /// list.
        /// </summary>
        static List<string> PlaceNadirKit(Island f, Transform kit, int[] cells, uint seed, StartPrint print, List<GameObject> bags)
        {
            var missing = new List<string>();
            string[] names = FinalAscentStartNadir.KitBags;
            for (int i = 0; i < names.Length; i++)
            {
                if (cells[i] < 0)
                {
                    missing.Add("'" + names[i] + "' found no free cell and sleeps in the wreck");
                    continue;
                }
                Transform bag = _wreck != null ? NadirSleeper(_wreck, names[i]) : null;
                if (bag == null)
                {
                    Transform donor = _wreck != null ? NadirDonor(_wreck, names[i]) : null;
                    bag = donor != null ? NadirClone(donor, kit) : null;
                }
                if (bag == null)
                {
                    missing.Add("'" + names[i] + "' and its family not in the wreck");
                    continue;
                }

                int x = cells[i] % f.Nx;
                int z = cells[i] / f.Nx;
                var at = new Vector3(f.X(x), f.Ground[x, z], f.Z(z));
                // The yaw depends only on seed, salt and index, so the same inputs always give the
                // same rotation.
                float yaw = FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(seed, NadirKitSalt, (uint)i), 0) * 360f;
                bag.SetParent(kit, true);
                FinalAscentSegments.FromPool(bag.gameObject, StartKitPool);
                NadirSetDown(bag, at, NadirNormal(f, x, z), yaw);
                // Cleared on every CastToGround, inactive children included, before the bag is
                // activated.
                foreach (CastToGround cast in bag.GetComponentsInChildren<CastToGround>(true))
                    cast.castOnStart = false;
                bag.gameObject.SetActive(true);
                bags.Add(bag.gameObject);

                // Each bag adds its hash, pool, position, yaw in quarter degrees and flags to the
                // print, in that order.
                print.Add('k', (int)StartPrint.HashOf(bag.gameObject));
                print.Add('k', (int)StartKitPool);
                print.At('k', at.x);
                print.At('k', at.y);
                print.At('k', at.z);
                print.Add('k', Mathf.RoundToInt(yaw * 4f));
                print.Add('k', StartPrint.Flags(bag.gameObject));
            }
            return missing;
        }

        /// <summary>
        /// Raises by 4 m each active direct child of the wreck that has Luggage and a CastToGround
        /// with castOnStart set. Returns how many were raised.
        /// </summary>
        static int NadirLiftBags(Transform wreck)
        {
            int lifted = 0;
            for (int i = 0; i < wreck.childCount; i++)
            {
                Transform child = wreck.GetChild(i);
                CastToGround cast = child.GetComponent<CastToGround>();
                if (child.gameObject.activeSelf && child.GetComponent<Luggage>() != null && cast != null && cast.castOnStart)
                {
                    child.position += Vector3.up * 4f;
                    lifted++;
                }
            }
            return lifted;
        }

        /// <summary>
        /// Returns the first inactive direct child with Luggage whose plain name equals name
        /// exactly.
        /// </summary>
        static Transform NadirSleeper(Transform wreck, string name)
        {
            for (int i = 0; i < wreck.childCount; i++)
            {
                Transform child = wreck.GetChild(i);
                if (!child.gameObject.activeSelf && FinalAscentNames.Plain(child.name) == name && child.GetComponent<Luggage>() != null)
                    return child;
            }
            return null;
        }

        /// <summary>
        /// The family is the name before " (", so "Bag (2)" gives "Bag". Any direct child with
        /// Luggage, active or not, whose plain name starts with the family matches. A null plain
        /// name is treated as empty.
        /// </summary>
        static Transform NadirDonor(Transform wreck, string name)
        {
            int cut = name.IndexOf(" (", StringComparison.Ordinal);
            string family = cut > 0 ? name.Substring(0, cut) : name;
            for (int i = 0; i < wreck.childCount; i++)
            {
                Transform child = wreck.GetChild(i);
                if ((FinalAscentNames.Plain(child.name) ?? "").StartsWith(family, StringComparison.Ordinal) && child.GetComponent<Luggage>() != null)
                    return child;
            }
            return null;
        }

        /// <summary>
        /// The copy keeps the donor's world pose under kit, gets fresh view IDs, is unbranded and
        /// is renamed.
        /// </summary>
        static Transform NadirClone(Transform donor, Transform kit)
        {
            GameObject clone = UnityEngine.Object.Instantiate(donor.gameObject, kit, true);
            FinalAscentSegments.FreshViewIDs(clone);
            FinalAscentNames.Unbrand(clone);
            clone.name = "FA_StartKitBag";
            return clone.transform;
        }

        /// <summary>
        /// Builds the normal from the slopes along x and z. Slopes of 0.5 and 0 give about (-0.447,
        /// 0.894, 0), and y stays positive.
        /// </summary>
        static Vector3 NadirNormal(Island f, int x, int z)
        {
            float slopeX = NadirSlope(f, x, z, 1, 0);
            float slopeZ = NadirSlope(f, x, z, 0, 1);
            return new Vector3(-slopeX, 1f, -slopeZ).normalized;
        }

        /// <summary>
        /// Uses a central difference across two 2 m steps (4 m) when both neighbours are measured.
        /// With one neighbour it falls back to a one-sided difference over 2 m, and with none it
        /// returns 0.
        /// </summary>
        static float NadirSlope(Island f, int x, int z, int dx, int dz)
        {
            float here = f.Ground[x, z];
            float ahead = NadirCellY(f, x + dx, z + dz);
            float behind = NadirCellY(f, x - dx, z - dz);
            if (!float.IsNaN(ahead) && !float.IsNaN(behind))
                return (ahead - behind) / 4f;
            if (!float.IsNaN(ahead))
                return (ahead - here) / 2f;
            if (!float.IsNaN(behind))
                return (here - behind) / 2f;
            return 0f;
        }

        /// <summary>
        /// Off-grid cells read as NaN, the same as unmeasured ones.
        /// </summary>
        static float NadirCellY(Island f, int x, int z)
        {
            if (x >= 0 && z >= 0 && x < f.Nx && z < f.Nz)
                return f.Ground[x, z];
            return float.NaN;
        }

        /// <summary>
        /// Applies the yaw about world up, then tilts the bag to the normal and puts its pivot at
        /// at. The bag is then centred horizontally on its mesh bounds and lifted so its lowest
        /// corner sits 5 cm below the tilted ground plane. A bag without meshes only gets the
        /// rotation and pivot placement.
        /// </summary>
        static void NadirSetDown(Transform bag, Vector3 at, Vector3 up, float yaw)
        {
            bag.rotation = Quaternion.Euler(0f, yaw, 0f) * bag.rotation;
            bag.rotation = FinalAscentSegments.CrateTurn(bag.gameObject, up) * bag.rotation;
            bag.position = at;

            var corners = new List<Vector3>();
            foreach (MeshFilter filter in bag.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null)
                    continue;
                Bounds bounds = filter.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0 to 2 of i pick the sign per axis, giving the eight corners of the
                    // local bounds.
                    var sign = new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f);
                    corners.Add(filter.transform.TransformPoint(bounds.center + Vector3.Scale(bounds.extents, sign)));
                }
            }
            if (corners.Count == 0)
                return;

            Vector3 low = corners[0], high = corners[0];
            foreach (Vector3 corner in corners)
            {
                low = Vector3.Min(low, corner);
                high = Vector3.Max(high, corner);
            }
            var shift = new Vector3(at.x - (low.x + high.x) * 0.5f, 0f, at.z - (low.z + high.z) * 0.5f);
            float lift = float.NegativeInfinity;
            foreach (Vector3 corner in corners)
            {
                Vector3 moved = corner + shift;
                // Height of the plane through at with normal up, at the moved corner. With up =
                // (0,1,0) this is simply at.y.
                float ground = at.y - (up.x * (moved.x - at.x) + up.z * (moved.z - at.z)) / up.y;
                lift = Mathf.Max(lift, ground - moved.y);
            }
            bag.position += shift + Vector3.up * (lift - 0.05f);
        }

        /// <summary>
        /// Writes one line per placed bag giving its view state, pool and position, followed by the
        /// missing reasons. The line is logged as a warning when any bag lacks a view or has a view
        /// ID that differs from its scene ID, or when anything is missing.
        /// </summary>
        static void NadirKitLine(List<GameObject> bags, List<string> missing)
        {
            var parts = new List<string>();
            bool odd = false;
            foreach (GameObject bag in bags)
            {
                PhotonView view = bag.GetComponent<PhotonView>();
                // Reads 0 when the view or reader is absent or the value is not an int.
                int sceneId = view != null && NadirSceneView != null && NadirSceneView.GetValue(view) is int id ? id : 0;
                string state;
                if (view == null)
                {
                    state = "without view";
                    odd = true;
                }
                else if (view.ViewID != 0 && view.ViewID == sceneId)
                {
                    state = $"view {view.ViewID} = sceneViewId";
                }
                else
                {
                    state = NadirSceneView == null ? $"view {view.ViewID} (scene ID unreadable)"
                        : sceneId == 0 ? "fallback clone, path view after the wiring"
                        : $"view {view.ViewID} (sceneViewId {sceneId})";
                    odd = true;
                }
                parts.Add($"{bag.name} {state}, pool {StartKitPool} at {FinalAscentBuilder.Fmt(bag.transform.position)}");
            }
            parts.AddRange(missing);
            string line = $"{Tag} Start kit (Nadir): " + (parts.Count > 0 ? string.Join("; ", parts) : "none")
                + "; wreck luggage as vanilla, no climbing practice.";
            if (odd || missing.Count > 0)
                Plugin.Log.LogWarning(line);
            else
                Plugin.Log.LogInfo(line);
        }

        /// <summary>
        /// Holds only while the mode is active with a Nadir start, the room stage is 0 or lower,
        /// and the start has been released.
        /// </summary>
        static bool Overran => Active && NadirStart && FinalAscentRoom.Stage <= 0 && FinalAscentNadirBlock.StartReleased;

        /// <summary>
        /// True when the position is below a level 3 m above the ghost top. False when no top is
        /// reported.
        /// </summary>
        internal static bool Overrun(Vector3 at)
        {
            return Overran && FinalAscentNadirBlock.StartGhostTop(out float top) && at.y < top + 3f;
        }

        /// <summary>
        /// Campfire under the first stage's exit object, or under its campfire object when it has
        /// no exit. Null when not overrun or when nothing is found.
        /// </summary>
        internal static Transform CampAboveGhosts()
        {
            if (!Overran)
                return null;
            FinalAscentStage stage = FinalAscentSegments.FirstOf(0);
            GameObject camp = stage == null ? null : stage.Exit != null ? stage.Exit : stage.Campfire;
            Campfire fire = camp != null ? camp.GetComponentInChildren<Campfire>(true) : null;
            return fire != null ? fire.transform : null;
        }

        /// <summary>
        /// Picks the nearest other character that is alive, not passed out, not a bot and above the
        /// floor, measured from the local player's centre or from Anchor. With no ghost top, any
        /// height counts. Without such a character it returns a spot beside the campfire, passing
        /// null when there is none.
        /// </summary>
        static Vector3? AboveGhosts()
        {
            float floor = FinalAscentNadirBlock.StartGhostTop(out float top) ? top + 3f : float.NegativeInfinity;
            Character local = Character.localCharacter;
            Vector3 from = local != null && FinalAscentWorldGuard.Plausible(local.Center) ? local.Center : Anchor;
            Vector3? best = null;
            float bestDist = float.MaxValue;
            foreach (Character other in Character.AllCharacters)
            {
                // The negated comparison also skips NaN heights.
                if (other == null || other == local || other.isBot || other.data == null || other.data.dead || other.data.fullyPassedOut || !(other.Center.y > floor))
                    continue;
                float dist = (other.Center - from).sqrMagnitude;
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = other.Center;
                }
            }
            if (best.HasValue)
                return best;
            Transform fire = CampAboveGhosts();
            return FinalAscentSoftLanding.BesideFire(fire != null ? fire.position : default(Vector3?));
        }

        /// <summary>
        /// One-entry cache keyed by reference. A lookup miss is cached as null too.
        /// </summary>
        static PathPlan PathOf(Field f)
        {
            if (ReferenceEquals(f, _pathField))
                return _pathLast;
            PathPlans.TryGetValue(f, out PathPlan plan);
            _pathField = f;
            _pathLast = plan;
            return plan;
        }

        /// <summary>
        /// Lowers the ground by up to 0.3 m within 4 m of the path line. The dip eases out sideways
        /// and eases in and out over 4 m past the path's ends. Outside that band, or when the field
        /// has no path, it returns 0.
        /// </summary>
        static float Trough(Field f, float x, float z)
        {
            PathPlan plan = PathOf(f);
            if (plan == null || z <= plan.From - 4f || z >= plan.To + 4f)
                return 0f;
            float off = Mathf.Abs(x - PathX(f, z));
            if (off >= 4f)
                return 0f;
            float ends = FinalAscentSummitScree.Smooth((z - (plan.From - 4f)) / 4f) * FinalAscentSummitScree.Smooth((plan.To + 4f - z) / 4f);
            return -0.3f * (1f - FinalAscentSummitScree.Smooth(off / 4f)) * ends;
        }

        /// <summary>
        /// Smallest sideways distance from x to the path, sampled every 4 m from z0 while below z1,
        /// plus at z1. For z0=0 and z1=10 it checks 0, 4, 8 and 10. When z0 is at or past z1, only
        /// z1 is checked.
        /// </summary>
        static float PathGap(Field f, float x, float z0, float z1)
        {
            float gap = Mathf.Abs(x - PathX(f, z1));
            for (int i = 0; z0 + i * 4f < z1; i++)
                gap = Mathf.Min(gap, Mathf.Abs(x - PathX(f, z0 + i * 4f)));
            return gap;
        }
    }
}
