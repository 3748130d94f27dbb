/*
 * Builds the start camp's spawn points and the ground heights they sit on. It finds the vanilla
 * spawn group and its points 1-4, deletes every other registered SpawnPoint, and re-seats the
 * vanilla points on the new ground. It then adds a fan of extra points around the field anchor, or
 * around the bed on a shore start, taken from fixed offset tables, and refills rejected slots from
 * a spare arc. Heights come from the laid plateau mesh when there is one, else from Surface, a
 * procedural sum that Ground also falls back on. PlaceSpawnPoints leaves a look target in
 * _look/_lookSet, which FaceTheWay reads when the local character spawns. PlanFan's keep-out
 * entries only steer MoundsOf if they are added before it runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Peak.Network.NetCode;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentStartCamp
    {
        /// <summary>
        /// A shore start needs all of these: _foot null, the first chain entry, going down or flat,
        /// of kind Shore and with no ModId. Anything else goes to FinalAscentStartStyles.Of. For a
        /// shore start, one FinalAscentStartShoreDown is cached in _shoreDown and rebuilt only when
        /// its For check rejects the place, so repeated calls for the same place return the same
        /// object.
        /// </summary>
        private static FinalAscentStartStyle StartStyleOf(ChainInstance place)
        {
            bool shoreStart = _foot == null && place != null && place.Index == 0
                              && (place.Down || place.Flat) && place.Kind == ChainKind.Shore
                              && place.ModId == null;
            if (!shoreStart)
            {
                return FinalAscentStartStyles.Of(place);
            }
            if (_shoreDown == null || !_shoreDown.For(place))
            {
                _shoreDown = new FinalAscentStartShoreDown(place);
            }
            return _shoreDown;
        }
        /// <summary>
        /// True when the size mode is Mega, which selects the 16-seat fan and the mega slot table.
        /// </summary>
        private static bool FanIsMega
        {
            get { return FinalAscentSize.Special == FinalAscentSize.Mode.Mega; }
        }

        // Moves the start position of every world-space WobbleSpinBounce under the wreck by
        // the shift. Returns the number moved.
        private static int ShiftPhotographs(Transform wreck, Vector3 shift)
        {
            // Without WobbleStartPos there is no way to read or write the stored start position,
            // so nothing moves and the count is 0.
            if (WobbleStartPos == null)
            {
                return 0;
            }
            int count = 0;
            // The true argument includes inactive children, so disabled wobbles under the wreck
            // are shifted too.
            foreach (WobbleSpinBounce wobble in wreck.GetComponentsInChildren<WobbleSpinBounce>(true))
            {
                // Only world-space start positions get the shift and are counted; local-space ones
                // are left as they are.
                if (!wobble.useLocalSpace)
                {
                    WobbleStartPos.SetValue(wobble, (Vector3)WobbleStartPos.GetValue(wobble) + shift);
                    count += 1;
                }
            }
            return count;
        }
        private static void PlanFan(Field f)
        {
            // Sets the fan size: 16 for mega, otherwise FanNormal. PlaceSpawnPoints later reads a
            // FanCount of 16 as mega.
            f.FanCount = FanIsMega ? 16 : FanNormal;
            Vector3 anchor = f.Anchor;
            // Every slot of all three tables is reserved, not just the table that will be used, so
            // MoundPlanned keeps mounds off any slot the fan might pick or refill from.
            foreach (Vector2[] set in new Vector2[][] { FanNormalSpots, FanMegaSpots, FanSpareSpots })
            {
                foreach (Vector2 spot in set)
                {
                    // The tables hold anchor-relative offsets as Vector2, so the y component is
                    // the world z offset; each slot reserves a hard circle of radius 3 m.
                    f.KeepOut.Add(new Spot
                    {
                        X = anchor.x + spot.x,
                        Z = anchor.z + spot.y,
                        R = 3f,
                        Rock = false,
                        Hard = true
                    });
                }
            }
        }

        // Which slots survive here, refilled from the spare arc. `ground` true if the land is
        // usable; null skips the ground check.
        private static List<Vector2> FanSpots(bool mega, Func<float, float, bool> ground, FanTally tally)
        {
            // The normal fan keeps refills at least 4 m from every kept slot, while the mega fan
            // uses FanGapMega.
            Vector2[] primary = mega ? FanMegaSpots : FanNormalSpots;
            float gap = mega ? FanGapMega : 4f;
            var candidates = new List<Vector2>(primary.Length);
            for (int i = 0; i < primary.Length; i++)
            {
                // A non-negative result is a reason index. The slot is dropped and counted in
                // Rejected and in Why[reason].
                int reason = FanBlock(primary[i].x, primary[i].y, ground);
                if (reason < 0)
                {
                    candidates.Add(primary[i]);
                    continue;
                }
                tally.Rejected++;
                tally.Why[reason] += 1;
            }
            // Spares are tried in table order, and only while the candidates are fewer than the
            // primary table, so the result never holds more slots than the primary table. For
            // example, three blocked primary slots allow at most three refills. A spare must pass
            // FanBlock and lie at least gap from every candidate already kept, earlier refills
            // included.
            for (int i = 0; i < FanSpareSpots.Length && candidates.Count < primary.Length; i++)
            {
                if (FanBlock(FanSpareSpots[i].x, FanSpareSpots[i].y, ground) < 0
                    && !FanCrowded(candidates, FanSpareSpots[i], gap))
                {
                    candidates.Add(FanSpareSpots[i]);
                    tally.Refilled++;
                }
            }

            // Smallest squared distance over all pairs of kept slots. For example, slots at (12,
            // 0) and (0, 12) give 288, which is logged as a spacing of 17.0. With fewer than two
            // slots the loop never runs and Gap stays 0.
            float nearest = float.MaxValue;
            for (int i = 0; i < candidates.Count; i++)
            {
                for (int j = i + 1; j < candidates.Count; j++)
                {
                    float dx = candidates[i].x - candidates[j].x;
                    float dz = candidates[i].y - candidates[j].y;
                    nearest = Mathf.Min(nearest, dx * dx + dz * dz);
                }
            }
            tally.Gap = nearest < float.MaxValue ? Mathf.Sqrt(nearest) : 0f;
            return candidates;
        }

        // -1 if a slot survives, else its rejection reason read against FanKeep.
        private static int FanBlock(float x, float z, Func<float, float, bool> ground)
        {
            // Each FanKeep entry is a rectangle in the same anchor-relative offsets, stored as
            // (minX, minZ, maxX, maxZ). dx and dz are the distances outside it on each axis, and 0
            // when inside. For example, x 2..6 with slot x = 8 gives dx = 2; with dz = 0 that is 4
            // < 9, so the slot is blocked.
            for (int i = 0; i < FanKeep.Length; i++)
            {
                Vector4 k = FanKeep[i];
                float dx = Mathf.Max(Mathf.Max(k.x - x, 0f), x - k.z);
                float dz = Mathf.Max(Mathf.Max(k.y - z, 0f), z - k.w);
                if (dx * dx + dz * dz < 9f) // 3 m clearance to prop body
                {
                    // The first rectangle within 3 m decides the reason, so the order of FanKeep
                    // matters when rectangles overlap.
                    return FanKeepKind[i];
                }
            }
            // Reason 3 means the ground predicate refused the slot. A null predicate accepts every
            // slot that clears the rectangles.
            return ground == null || ground(x, z) ? -1 : 3;
        }

        private static bool FanCrowded(List<Vector2> spots, Vector2 at, float gap)
        {
            foreach (Vector2 s in spots)
            {
                float dx = s.x - at.x, dz = s.y - at.y;
                // Compares squared distances, so no square root is needed; a spot exactly gap away
                // is not crowded.
                if (dx * dx + dz * dz < gap * gap)
                {
                    return true;
                }
            }
            return false;
        }

        // Points 1-4 move from the group children already found; 5+ are fresh children on the
        // same parent.
        private static int PlaceSpawnPoints(Field f, Vector3 shift, uint seed, Transform fallback, StartPrint print)
        {
            // Cleared first, so if this method throws before the end, FaceTheWay finds no target
            // instead of one from an earlier field.
            _lookSet = false;
            Vector3 anchor = f.Anchor;
            // A planned FanCount wins over the current size mode. A FanCount of 0, meaning PlanFan
            // did not run, falls back to FanIsMega.
            bool mega = f.FanCount > 0 ? f.FanCount == 16 : FanIsMega;
            Transform group;
            List<SpawnPoint> vanilla = VanillaSpawns(f.SpawnGroup, out group);
            // Runs before any fan point exists, so only the kept vanilla points survive, and the
            // points MakeSpawn adds below are never dropped.
            int foreign = DropForeign(vanilla);
            Plugin.Log.LogInfo(
                Tag + " Spawn group: '" + (group != null ? SpawnPathOf(group) : "none")
                + "' (" + vanilla.Count + " vanilla), " + foreign + " foreign points removed.");

            var placed = new List<KeyValuePair<int, Vector3>>();
            foreach (SpawnPoint spawn in vanilla)
            {
                // The shift is applied, then y is replaced by the ground height at the new x/z
                // plus 0.6 m, so shift.y and the old height are discarded.
                Vector3 moved = spawn.transform.position + shift;
                spawn.transform.position = new Vector3(
                    moved.x, SpawnGround(f, seed, moved.x, moved.z) + 0.6f, moved.z);
                placed.Add(new KeyValuePair<int, Vector3>(spawn.index, spawn.transform.position));
            }
            // Only a warning: the fan still goes ahead, and its numbering starts after however
            // many vanilla points were found.
            if (vanilla.Count < 4)
            {
                Plugin.Log.LogWarning(Tag + " Start spot: only " + vanilla.Count + " of 4 vanilla spawn points found.");
            }

            var tally = new FanTally();
            PlateauPlot plot = f.Plot;
            // With no laid plot mesh every slot counts as usable ground; otherwise Laid is asked
            // at the absolute position.
            List<Vector2> picked = FanSpots(mega, (dx, dz) =>
                plot == null || plot.M == null || plot.Laid(anchor.x + dx, anchor.z + dz), tally);
            // Extras go under the vanilla group, or under the fallback transform when no group was
            // found.
            Transform fanParent = group != null ? group : fallback;
            for (int i = 0; i < picked.Count; i++)
            {
                float x = anchor.x + picked[i].x, z = anchor.z + picked[i].y;
                // Indices continue from the vanilla ones. With 4 vanilla points the first extra is
                // 5; with 3 it is 4, so the numbering stays contiguous.
                int index = vanilla.Count + 1 + i;
                GameObject extra = MakeSpawn(fanParent, index,
                    new Vector3(x, SpawnGround(f, seed, x, z) + 0.6f, z));
                placed.Add(new KeyValuePair<int, Vector3>(index, extra.transform.position));
            }
            // FoldSpawns sorts placed in place before writing it into the print.
            FoldSpawns(print, placed);

            int seats = mega ? 16 : FanNormal;
            int points = vanilla.Count + picked.Count;
            // Shows just the count when every seat landed, else "n of seats", for example "10 of
            // 12".
            string landed = picked.Count == seats ? picked.Count.ToString(CultureInfo.InvariantCulture) : picked.Count + " of " + seats;
            string refill = tally.Rejected > 0 || tally.Refilled > 0
                ? ", " + tally.Refilled + " refilled from the spare arc (" + tally.Reasons() + ")"
                : "";
            string numbered = "" + points + " points numbered 1.." + points + ", title at anchor +" + 24f + ".";
            Plugin.Log.LogInfo(mega
                ? "[FinalAscent] Spawn fan: Mega (APOSB) - " + landed + " extras (spacing " + tally.Gap.ToString("F1", CultureInfo.InvariantCulture) + " m)" + refill + ", " + numbered
                : "[FinalAscent] Spawn fan: " + landed + " extras on arcs 12/16/20 m (+1 at 8 m)" + refill
                + ", spacing " + tally.Gap.ToString("F1", CultureInfo.InvariantCulture) + " m, " + numbered);
            if (picked.Count < seats)
            {
                Plugin.Log.LogWarning(Tag + " Spawn fan: only " + picked.Count + " of " + seats
                    + " extras found room - seats beyond " + points + " share points.");
            }

            // The look target is the path's x at f.Zf on the floor height; FaceTheWay turns
            // spawners toward it.
            float cabinX = PathX(f, f.Zf);
            _look = new Vector3(cabinX, f.Floor, f.Zf);
            _lookSet = true;
            // Total point count: the vanilla points plus the extras actually placed.
            return points;
        }

        private static float SpawnGround(Field f, uint seed, float x, float z)
        {
            PlateauPlot plot = f.Plot;
            // With a laid plot mesh its height wins and the hit point is discarded; otherwise the
            // procedural Surface gives the height.
            if (plot != null && plot.M != null)
            {
                Vector3 hit;
                return plot.MeshHeight(x, z, out hit);
            }
            return Surface(f, x, z, seed);
        }

        // Vanilla spawn points 1-4 of the start group, renumbered 1..n in index order. The hint
        // is their group when it still holds them.
        private static List<SpawnPoint> VanillaSpawns(Transform hint, out Transform group)
        {
            // The hint is used only while it still holds an active point indexed 1-4; otherwise
            // the group nearest the bed is searched for. A null group returns an empty list.
            group = (hint != null && HoldsVanilla(hint)) ? hint : NearestGroup();
            var found = new List<SpawnPoint>();
            if (group == null)
            {
                return found;
            }
            // The false argument leaves inactive spawn points out, matching HoldsVanilla.
            foreach (SpawnPoint spawn in group.GetComponentsInChildren<SpawnPoint>(false))
            {
                if (spawn.index >= 1 && spawn.index <= 4)
                {
                    found.Add(spawn);
                }
            }
            // Ties on index fall back to an ordinal name compare so the order is deterministic.
            // The renumbering then writes into the points themselves, so found indices 1, 3, 4
            // become 1, 2, 3.
            found.Sort((a, b) => a.index != b.index ? a.index.CompareTo(b.index)
                                                    : string.CompareOrdinal(a.name, b.name));
            for (int i = 0; i < found.Count; i++)
            {
                found[i].index = i + 1;
            }
            return found;
        }

        private static bool HoldsVanilla(Transform group)
        {
            // Uses the same filter as VanillaSpawns (active, index 1-4), so a group accepted here
            // yields at least one point there.
            foreach (SpawnPoint spawn in group.GetComponentsInChildren<SpawnPoint>(false))
            {
                if (spawn.index >= 1 && spawn.index <= 4)
                {
                    return true;
                }
            }
            return false;
        }

        // The spawn group nearest the bed that holds vanilla points.
        private static Transform NearestGroup()
        {
            Transform best = null;
            float bestDist = float.MaxValue;
            foreach (SpawnPoint spawn in SpawnPoint.allSpawnPoints)
            {
                // Skips destroyed entries, indices outside 1-4 and parentless points; the parent's
                // name must match SpawnGroupName after FinalAscentNames.Plain.
                if (spawn == null || spawn.index < 1 || spawn.index > 4 || spawn.transform.parent == null)
                {
                    continue;
                }
                if (FinalAscentNames.Plain(spawn.transform.parent.name) != SpawnGroupName)
                {
                    continue;
                }
                Vector3 a = spawn.transform.position, b = Bed;
                // Horizontal squared distance only, so height differences never decide the nearest
                // group. With no qualifying point the result stays null.
                float d = (a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = spawn.transform.parent;
                }
            }
            return best;
        }

        // Every registered spawn point the original group keeps is untouched; the rest are cut.
        private static int DropForeign(List<SpawnPoint> keep)
        {
            int dropped = 0;
            // Loops over a copy so the iteration does not depend on the registry while points are
            // being destroyed.
            foreach (SpawnPoint spawn in new List<SpawnPoint>(SpawnPoint.allSpawnPoints))
            {
                // Contains compares references; every point the caller keeps stays, and every
                // other registered point is removed.
                if (spawn == null || keep.Contains(spawn))
                {
                    continue;
                }
                Plugin.Log.LogInfo(Tag + " Spawn point '" + SpawnPathOf(spawn.transform)
                    + "' (index " + spawn.index + ") removed - not in the start group.");
                // Only the SpawnPoint component is destroyed; its GameObject stays in the scene.
                UnityEngine.Object.DestroyImmediate(spawn);
                dropped += 1;
            }
            return dropped;
        }

        private static GameObject MakeSpawn(Transform parent, int index, Vector3 at)
        {
            var go = new GameObject("FA_SpawnPoint (" + index + ")");
            // Parented with worldPositionStays false, then given an explicit world position, so
            // the parent's transform does not offset the point.
            go.transform.SetParent(parent, false);
            go.transform.SetPositionAndRotation(at, Quaternion.identity);
            SpawnPoint spawn = go.AddComponent<SpawnPoint>();
            spawn.index = index;
            // Fan points start passed out and are recorded in Extras with the objects this code
            // created.
            spawn.startPassedOut = true;
            Extras.Add(go);
            return go;
        }

        // Hierarchy names joined with '/'.
        private static string SpawnPathOf(Transform at)
        {
            string path = at.name;
            // Walks up to the root, prefixing each parent, so a point C under B under A gives
            // "A/B/C".
            for (Transform up = at.parent; up != null; up = up.parent)
            {
                path = up.name + "/" + path;
            }
            return path;
        }

        // Per point in index order: index, x, y, z; then the title z.
        private static void FoldSpawns(StartPrint print, List<KeyValuePair<int, Vector3>> points)
        {
            // Sorts by index, then by x, then by z, so the print does not depend on the order
            // points were placed; the caller's list is reordered.
            points.Sort((a, b) => a.Key == b.Key ? (a.Value.x == b.Value.x
                ? a.Value.z.CompareTo(b.Value.z)
                : a.Value.x.CompareTo(b.Value.x)) : a.Key.CompareTo(b.Key));
            foreach (KeyValuePair<int, Vector3> p in points)
            {
                print.Add('s', p.Key);
                print.At('s', p.Value.x);
                print.At('s', p.Value.y);
                print.At('s', p.Value.z);
            }
            // TitleZ is written once, after all the points.
            print.At('s', TitleZ);
        }

        private static void ShoreFan()
        {
            // The shore variant centres the fan on Bed and uses BeachGround for both the slot test
            // and the height. It neither shifts the vanilla points nor writes a print or a look
            // target.
            bool mega = FanIsMega;
            Plugin.Log.LogInfo("[FinalAscent] Spawn fan (Shore start): Mega "
                + (mega ? "on" : "off") + " from APOSB.");

            Transform group;
            List<SpawnPoint> vanilla = VanillaSpawns(_spawnGroup, out group);
            // Returns before DropForeign, so with no vanilla group every existing spawn point,
            // foreign ones included, stays.
            if (group == null || vanilla.Count == 0)
            {
                Plugin.Log.LogWarning(Tag + " Spawn fan (Shore start): no vanilla spawn group found - vanilla spawn stays.");
                return;
            }
            int foreign = DropForeign(vanilla);
            Plugin.Log.LogInfo(Tag + " Spawn group: '" + SpawnPathOf(group) + "' (" + vanilla.Count
                + " vanilla), " + foreign + " foreign points removed.");

            var tally = new FanTally();
            Vector3 bed = Bed;
            List<Vector2> picked = FanSpots(mega, (dx, dz) =>
            {
                // The predicate only needs the usable flag; the height is fetched again when the
                // point is built.
                float ignored;
                return BeachGround(bed.x + dx, bed.z + dz, out ignored);
            }, tally);
            for (int i = 0; i < picked.Count; i++)
            {
                float x = bed.x + picked[i].x, z = bed.z + picked[i].y;
                float y;
                // The bool is ignored because the slot already passed; if no hit qualifies, y
                // keeps the planned plane height.
                BeachGround(x, z, out y);
                MakeSpawn(group, vanilla.Count + 1 + i, new Vector3(x, y + 0.6f, z));
            }
            int points = vanilla.Count + picked.Count;
            Plugin.Log.LogInfo(Tag + " Spawn fan (Shore start): " + vanilla.Count + " vanilla + "
                + picked.Count + " extras, numbered 1.." + points + ".");
            Plugin.Log.LogInfo(Tag + " Spawn fan: " + tally.Refilled + " refilled from the spare arc ("
                + tally.Reasons() + "), spacing " + tally.Gap.ToString("F1", CultureInfo.InvariantCulture) + " m.");
            int seats = mega ? 16 : FanNormal;
            if (picked.Count < seats)
            {
                Plugin.Log.LogWarning(Tag + " Spawn fan (Shore start): only " + picked.Count + " of "
                    + seats + " extras found room.");
            }
        }

        private static bool BeachGround(float x, float z, out float y)
        {
            Vector3 bed = Bed;
            // The planned height lies on the bed plane tilted by the bed slopes. The ray starts 30
            // m above it and runs 60 m, so it covers planned ±30 m on the terrain layer only,
            // ignoring triggers.
            float planned = bed.y + BedSlopeX * (x - bed.x) + BedSlopeZ * (z - bed.z);
            int hits = Physics.RaycastNonAlloc(new Vector3(x, planned + 30f, z), Vector3.down,
                Hits, 60f, 1 << TerrainLayer, QueryTriggerInteraction.Ignore);
            y = planned;
            bool any = false;
            // Hits more than 6 m from the plane, or with a normal y below 0.7 (steeper than about
            // 45.6°), are skipped; among the rest the one closest to the plane wins.
            float best = 6f;
            for (int i = 0; i < hits; i++)
            {
                RaycastHit hit = Hits[i];
                float distance = Mathf.Abs(hit.point.y - planned);
                if (distance > best || hit.normal.y < 0.7f)
                {
                    continue;
                }
                best = distance;
                y = hit.point.y;
                any = true;
            }
            // Usable only when a terrain hit qualified and no map-layer collider touches a 0.6 m
            // sphere StoneRMax above the ground.
            return any && !Physics.CheckSphere(new Vector3(x, y + StoneRMax, z), 0.6f,
                1 << MapLayer, QueryTriggerInteraction.Ignore);
        }

        // Turns the local character toward the camp (or the nadir start's talk spot) on spawn.
        internal static void FaceTheWay(CharacterSpawner.SpawnFlavor flavor, Character me)
        {
            // Acts only for the local player's own character, only on the JoinInProgress flavor,
            // and only while both FinalAscent and this camp are active.
            if (!FinalAscent.Active || !Active
                || flavor != CharacterSpawner.SpawnFlavor.JoinInProgress
                || me == null || me.data == null || me.photonView == null || !me.photonView.IsMine)
            {
                return;
            }
            Transform spot = me.data.spawnPoint;
            SpawnPoint point = spot != null ? spot.GetComponent<SpawnPoint>() : null;
            Plugin.Log.LogInfo(Tag + " Spawn seat " + Session.SeatNumber + " -> point "
                + (point != null ? point.index : -1) + " of " + SpawnPoint.allSpawnPoints.Count + ".");
            // The seat log above is still written, but characters spawning after stage 0 or in a
            // late-joined room keep their facing.
            if (FinalAscentRoom.Stage > 0 || FinalAscentRoom.JoinedLate)
            {
                return;
            }
            Vector3 target;
            if (NadirStart)
            {
                if (!NadirLook(out target))
                {
                    return;
                }
            }
            else if (_lookSet)
            {
                target = _look;
            }
            else
            {
                return;
            }
            const float Pitch = -3f;
            // Measures from the assigned spawn point when there is one, otherwise from the
            // character's own position.
            Vector3 d = spot != null ? spot.position : me.transform.position;
            float dx = target.x - d.x, dz = target.z - d.z;
            // Closer than 1 m horizontally the direction is too unstable to use, so the facing is
            // left alone.
            if (dx * dx + dz * dz < 1f)
            {
                return;
            }
            // Atan2(dx, dz) gives 0° toward +z and 90° toward +x, so a target 10 m due east gives
            // yaw 90. The pitch is a fixed -3°.
            float yaw = Mathf.Atan2(dx, dz) * Mathf.Rad2Deg;
            me.data.lookValues = new Vector2(yaw, Pitch);
            Plugin.Log.LogInfo(Tag + " Spawn look: yaw " + yaw.ToString("F1", CultureInfo.InvariantCulture)
                + " deg toward (x " + target.x.ToString("F0", CultureInfo.InvariantCulture)
                + ", z " + target.z.ToString("F0", CultureInfo.InvariantCulture)
                + "), pitch " + Pitch.ToString("F0", CultureInfo.InvariantCulture) + ".");
        }

        // A nadir run faces the first hero-text trigger in the start block.
        private static bool NadirLook(out Vector3 target)
        {
            // Without a start root, or with no trigger under it (inactive ones included), there is
            // no target. The first trigger in hierarchy order is used, at its position plus
            // centerOffset.
            target = default(Vector3);
            GameObject booth = FinalAscentNadirBlock.StartRoot;
            Peak.ForceHeroTextTrigger[] talk = booth != null
                ? booth.GetComponentsInChildren<Peak.ForceHeroTextTrigger>(true)
                : new Peak.ForceHeroTextTrigger[0];
            if (talk.Length == 0)
            {
                return false;
            }
            target = talk[0].transform.position + talk[0].centerOffset;
            return true;
        }

        /// <summary>
        /// Sums the layers of the procedural height. survey follows the bed plane while the Smooth
        /// argument rises from 0 at radius 18 to 1 at 30. hold is seeded noise scaled by 0.6,
        /// weighted by an argument running 0..1 over radius 22-32. desk, rear and side damp the
        /// outer layers. The foot variant instead calms its layers with FootCalm and adds a berm, a
        /// drop and a trough.
        /// </summary>
        private static float Surface(Field f, float x, float z, uint seed)
        {
            Vector3 bed = f.Anchor;
            float dx = x - bed.x, dz = z - bed.z;
            float radius = Mathf.Sqrt(dx * dx + dz * dz);
            float survey = f.AtFoot ? 0f
                : (1f - FinalAscentSummitScree.Smooth((radius - 18f) / 12f))
                  * (BedSlopeX * dx + BedSlopeZ * dz);
            float hold = 0.6f * (2f * FinalAscentSummitScree.Noise(x / 10f, z / 10f, seed) - 1f)
                         * FinalAscentSummitScree.Smooth((radius - 22f) / 10f);
            float desk = 1f - FinalAscentSummitScree.Smooth((z - (f.Zf - 24f - f.Run - 20f)) / 20f);
            float side = SideOf(f, x);
            float rear = BackFade(f, z);
            StartRelief relief = f.Relief;
            float rolling = (relief.Hill * (2f * FinalAscentSummitScree.Noise(x / 36f, z / 36f, seed ^ 16657u) - 1f)
                             + relief.Rough * (2f * FinalAscentSummitScree.Noise(x / RoughScale, z / RoughScale, seed ^ 11015u) - 1f))
                            * FinalAscentSummitScree.Smooth((radius - 34f) / 20f) * desk
                            * (1f - FinalAscentSummitScree.Smooth(rear));
            // carry lifts the ground by Lift before the run; the Run > 0 guard keeps its Smooth
            // argument from dividing by zero.
            float carry = f.Run > 0f ? f.Lift * (1f - FinalAscentSummitScree.Smooth((z - (f.Zf - 24f - f.Run)) / f.Run)) : 0f;
            float mound = MoundAt(f, x, z) * (1f - Mathf.Max(side, rear));
            float h = f.AtFoot
                ? f.Floor + FootCalm(f, z) * (hold + rolling + mound + StyleTerrain(f, x, z)) + FootBerm(f, z) * 16f * side * side
                  + DropAt(f, x, z, seed) + Trough(f, x, z)
                : f.Floor + carry + survey + hold + rolling + mound + 16f * side * side
                  + CrestAt(f, x, z) - 0.3f * Cabin(dx, dz) + StyleTerrain(f, x, z) + Trough(f, x, z);
            // Order matters: ponds and pads reshape the summed height, and GloomFloor runs last,
            // so with a gloom line set the result never falls to GloomLine + 0.6 or below.
            ReliefWater(f, x, z, ref h);
            ReliefLandmarks(f, x, z, ref h);
            return GloomFloor(f, h);
        }

        private static float GloomFloor(Field f, float h)
        {
            // A NaN gloom line turns the floor off.
            if (float.IsNaN(f.GloomLine))
            {
                return h;
            }
            float floor = f.GloomLine + 0.6f;
            float relief = floor + 1.2f;
            // Heights at or above floor + 1.2 pass through; lower ones are squeezed toward floor.
            // With GloomLine 0: h = 0 gives 0.6 + 1.2/2.5 = 1.08, and h = -10 gives about 0.71.
            // The curve meets h at 1.8, so it stays continuous there.
            return h >= relief ? h : floor + 1.2f / (1f + (relief - h) / 1.2f);
        }

        private static void ReliefWater(Field f, float x, float z, ref float h)
        {
            WaterPlan water = _water;
            // Only the pond plan built for this very field applies.
            if (water == null || water.Ponds.Count == 0 || water.Of != f)
            {
                return;
            }
            for (int i = 0; i < water.Ponds.Count; i++)
            {
                WaterPond p = water.Ponds[i];
                float dx = x - p.X, dz = z - p.Z;
                float d2 = dx * dx + dz * dz;
                if (d2 >= p.Reach * p.Reach)
                {
                    continue;
                }
                float dist = Mathf.Sqrt(d2);
                // Blends h toward the pond's Top, fully inside Shelf and fading out by 1.5 ×
                // Shelf, then digs PondPit; overlapping ponds compound in list order.
                float shelf = h + (p.Top - h) * (1f - FinalAscentSummitScree.Smooth((dist - p.Shelf) / (p.Shelf * 0.5f)));
                h = shelf - PondPit(p, dist);
            }
        }

        private static void ReliefLandmarks(Field f, float x, float z, ref float h)
        {
            // Skipped while pads are being built, for other fields, and for fields without mounds.
            if (MarkPads.Count == 0 || _markPadBusy || f != _markField || f.Mounds == null)
            {
                return;
            }
            for (int i = 0; i < MarkPads.Count; i++)
            {
                MarkPad p = MarkPads[i];
                float dx = x - p.X, dz = z - p.Z;
                // A pad reaches out to the larger of its flattened ring (Flat + Rim) and its cut
                // radius.
                float at = Mathf.Max(p.Flat + p.Rim, p.CutRadius);
                float d2 = dx * dx + dz * dz;
                if (d2 >= at * at)
                {
                    continue;
                }
                float dist = Mathf.Sqrt(d2);
                if (p.Flat > 0f)
                {
                    float pad = MarkPadLevel(f, p);
                    if (!float.IsNaN(pad))
                    {
                        // Full pad level out to Flat, then blended back to h across Rim; a NaN
                        // level leaves h unchanged.
                        h = h + (pad - h) * (1f - FinalAscentSummitScree.Smooth((dist - p.Flat) / p.Rim));
                    }
                }
                if (p.CutRadius > 0f && p.CutDepth > 0f)
                {
                    float inner = 0.6f * p.CutRadius;
                    // The cut applies full depth inside 0.6 × CutRadius and fades to none at
                    // CutRadius.
                    h -= p.CutDepth * (1f - FinalAscentSummitScree.Smooth((dist - inner) / (p.CutRadius - inner)));
                }
            }
        }

        private static float StyleTerrain(Field f, float x, float z)
        {
            if (f.Style == null || f.Plot == null)
            {
                return 0f;
            }
            float value = f.Style.Terrain(f.Plot, x, z);
            // NaN or infinite style values become 0, so a bad style value cannot spread through
            // the Surface sum.
            return float.IsNaN(value) || float.IsInfinity(value) ? 0f : value;
        }

        // Cabin: 0 outside, 1 inside the roof footprint.
        private static float Cabin(float dx, float dz)
        {
            float best = 0f;
            for (int i = 0; i < Cabins.Length; i++)
            {
                float ex = dx - Cabins[i].x, ez = dz - Cabins[i].y;
                float dist = Mathf.Sqrt(ex * ex + ez * ez);
                // dx and dz are anchor-relative. Each cabin gives 1 inside its radius, fading to 0
                // within 3 m beyond it; the largest value wins.
                best = Mathf.Max(best, 1f - FinalAscentSummitScree.Smooth((dist - CabinRadius[i]) / 3f));
            }
            return best;
        }

        private static float MoundAt(Field f, float x, float z)
        {
            float h = 0f;
            if (f.Mounds == null)
            {
                return h;
            }
            // Mounds are stored as (x, z, radius, height). Taking the maximum means overlapping
            // mounds do not stack.
            foreach (Vector4 m in f.Mounds)
            {
                float dx = x - m.x, dz = z - m.y;
                float d2 = dx * dx + dz * dz;
                if (d2 >= m.z * m.z)
                {
                    continue;
                }
                h = Mathf.Max(h, m.w * (1f - FinalAscentSummitScree.Smooth(Mathf.Sqrt(d2) / m.z)));
            }
            return h;
        }

        private static Vector4[] MoundsOf(Field f, uint seed)
        {
            Vector3 bed = f.Anchor;
            float outBack = f.Zf - 24f - f.Run - 4f;
            var found = new List<Vector4>();
            StartRelief rp = f.Relief;
            // Makes up to Mounds × 12 seeded tries and stops early once Mounds are found, so the
            // same seed always gives the same mounds.
            for (int t = 0; t < rp.Mounds * 12 && found.Count < rp.Mounds; t++)
            {
                uint at = FinalAscentSummitScree.Mix(seed, 16560u, (uint)t);
                float roll = FinalAscentSummitScree.Roll(at, 2);
                // Squaring the roll biases radii toward 14 m. A roll of 0.5 with MoundMax 30 gives
                // 14 + 16 × 0.25 = 18.
                float radius = 14f + (rp.MoundMax - 14f) * roll * roll;
                float x = f.X0 + FinalAscentSummitScree.Roll(at, 0) * (f.Right - f.X0);
                float z = f.Z0 + FinalAscentSummitScree.Roll(at, 1) * (outBack - f.Z0);
                float dx = x - bed.x, dz = z - bed.z;
                // Rejects mounds reaching past outBack or closer than 36 m plus their radius to
                // the anchor.
                if (z + radius > outBack || dx * dx + dz * dz < (36f + radius) * (36f + radius))
                {
                    continue;
                }
                if (z + radius > bed.z - 10f && PathGap(f, x, z - radius, z + radius) < 12f + radius)
                {
                    continue;
                }
                // Rejects mounds over keep-out circles and, at the foot, mounds reaching within 12
                // m of the camp edge line.
                if (MoundPlanned(f, x, z, radius) || f.AtFoot && z - radius < f.CampZ - f.EdgeAhead + 12f)
                {
                    continue;
                }
                bool clear = true;
                foreach (Vector4 o in found)
                {
                    // Mounds may overlap slightly: centres must be at least 0.7 × the sum of the
                    // two radii apart.
                    float ox = o.x - x, oz = o.y - z, gap = 0.7f * (o.z + radius);
                    clear = clear && ox * ox + oz * oz >= gap * gap;
                }
                if (!clear)
                {
                    continue;
                }
                // Height is radius times a rise rolled between RiseMin and RiseMax.
                float rise = rp.RiseMin + (rp.RiseMax - rp.RiseMin) * FinalAscentSummitScree.Roll(at, 3);
                found.Add(new Vector4(x, z, radius, radius * rise));
            }
            return found.ToArray();
        }

        private static bool MoundPlanned(Field f, float x, float z, float r)
        {
            foreach (Spot s in f.KeepOut)
            {
                // True when the mound's circle overlaps any keep-out circle, such as the fan slots
                // PlanFan reserved.
                float dx = s.X - x, dz = s.Z - z, clear = s.R + r;
                if (dx * dx + dz * dz < clear * clear)
                {
                    return true;
                }
            }
            return false;
        }

        // 0-1 lateral band.
        private static float SideOf(Field f, float x)
        {
            // 0 more than 28 m inside both walls, rising to 1 once x has moved a further MarkDxMax
            // toward either wall; Surface uses 16 × side² as the wall rise.
            float outside = (f.WallL + 28f - x) / MarkDxMax;
            float other = (x - (f.WallR - 28f)) / MarkDxMax;
            return Clamp01(Mathf.Max(outside, other));
        }

        private static float BackFade(Field f, float z)
        {
            // 1 at Z0, fading linearly to 0 at Z0 + 40; for example, 10 m in gives 0.75. Always 0
            // at the foot.
            return f.AtFoot ? 0f : Clamp01((f.Z0 + 40f - z) / 40f);
        }

        private static float BackOf(Field f, float z)
        {
            if (f.AtFoot)
            {
                return 0f;
            }
            float back = z - f.Z0;
            // 0 within the first 8 m, then starts at 1 and falls linearly to 0 at 36 m behind Z0.
            return back < 8f ? 0f : Clamp01((36f - back) / 28f);
        }

        private static float Ground(Field f, Form m, float px, float pz, uint seed)
        {
            // Samples a grid of 4 m cells from X0/Z0. Cell indices are clamped to the edge cells
            // and tx/tz to 0..1, so points outside the grid take the edge values.
            float fx = (px - f.X0) / 4f, fz = (pz - f.Z0) / 4f;
            int cx = Mathf.Clamp(Mathf.FloorToInt(fx), 0, f.Nx - 1);
            int cz = Mathf.Clamp(Mathf.FloorToInt(fz), 0, f.Nz - 1);
            float tx = Clamp01(fx - cx), tz = Clamp01(fz - cz);
            float a = m.Corner[cx, cz], b = m.Corner[cx + 1, cz], c = m.Corner[cx, cz + 1], e = m.Corner[cx + 1, cz + 1];
            // A cell with NaN corners returns the mean of its valid corners, or the procedural
            // Surface when all four are NaN.
            if (float.IsNaN(a) || float.IsNaN(b) || float.IsNaN(c) || float.IsNaN(e))
            {
                float sum = 0f;
                int count = 0;
                foreach (float v in new float[] { a, b, c, e })
                {
                    if (!float.IsNaN(v))
                    {
                        sum += v;
                        count += 1;
                    }
                }
                return count > 0 ? sum / count : Surface(f, px, pz, seed);
            }
            // Bilinear blend: corners 0, 4, 0, 4 at tx 0.5 give 2.
            float top = a + (b - a) * tx, bottom = c + (e - c) * tx;
            return top + (bottom - top) * tz;
        }

        private static float Lowest(Field f, Form m, float px, float pz, float r, uint seed)
        {
            // A cheap lower bound over a footprint: the centre plus four points r away on the
            // axes, with no diagonal samples.
            return Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(
                Ground(f, m, px, pz, seed), Ground(f, m, px - r, pz, seed)),
                Ground(f, m, px + r, pz, seed)), Ground(f, m, px, pz - r, seed)), Ground(f, m, px, pz + r, seed));
        }

        private static float Steep(Form m, int x, int z)
        {
            float a = m.Corner[x, z], b = m.Corner[x + 1, z], c = m.Corner[x, z + 1], e = m.Corner[x + 1, z + 1];
            // The cell's corner height range divided by its 4 m size; corners 10, 10, 10, 12 give
            // 0.5.
            return (Mathf.Max(Mathf.Max(a, b), Mathf.Max(c, e)) - Mathf.Min(Mathf.Min(a, b), Mathf.Min(c, e))) / 4f;
        }
    }
}
