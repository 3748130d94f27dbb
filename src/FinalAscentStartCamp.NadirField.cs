/*
 * Builds the Nadir start camp and holds the probe helpers it and the other start fields use.
 * PlaceNadir takes a field line from the package, measures a 26 x 26 grid of 2 m cells with
 * downward rays when there is none, or falls back to an empty field at the fixed Nadir origin. It
 * then marks free cells, seats the spawn spots, moves the wreck onto the field, places the kit and
 * walls, and records an anchor, a footprint and a fingerprint line. The casts share the Hits and
 * Around buffers, so each caller reads its results before the next cast. OnPlate only sees the
 * PlateRoots list that FindPlates last filled.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    // The playable start spot: the Nadir start field, its spawn points, the wreck moved onto it and the camp kit.
    internal static partial class FinalAscentStartCamp
    {
        // ---- The dam ----------------------------------------------------------------

        // Row-minimum crest over 25 rows up the column from zf; the cut sits 4 m under the lower of crest and hazard.
        // Returns the row where the dam sits, or -1 when no row reaches the cut (or, with rise, the crest stays low).
        static int DamAt(Transform root, int mask, int cx, int zf, float level, float hazard, float top, float reach, float low, float high, int need, int x0, int nx, bool rise, out float crest) {
            // Rows are 2 m apart in z from zf, so the 25 rows cover zf to zf + 48; each row takes
            // 25 probes 4 m apart across cx ± 48.
            const int rows = 25;
            float[] rowMin = new float[rows];
            var scratch = new List<float>();
            crest = float.NegativeInfinity;
            for (int j = 0; j < rows; j++)
            {
                scratch.Clear();
                for (int h = cx - 48; h <= cx + 48; h += 4)
                {
                    float y = OwnAt(root, mask, new Vector3(h, top, zf + 2 * j), reach, low, high);
                    if (!float.IsNaN(y)) scratch.Add(y);
                }
                scratch.Sort();
                // After the ascending sort this picks the need-th highest probe, so at least
                // `need` probes in the row reach that height; a row with fewer hits than `need`
                // cannot set the crest.
                rowMin[j] = scratch.Count >= need ? scratch[scratch.Count - need] : float.NegativeInfinity;
                crest = Mathf.Max(crest, rowMin[j]);
            }
            if (float.IsNegativeInfinity(crest) || (rise && crest < level + 12f)) return -1;
            // Example: crest 30 and hazard 26 give a cut of 22, so the hazard caps how high the
            // dam can be asked to reach.
            float cut = Mathf.Min(crest, hazard) - 4f;
            int zs = -1;
            // zs is the first row, going up the column, whose height clears the cut.
            for (int j = 0; j < rows && zs < 0; j++) if (rowMin[j] >= cut) zs = zf + 2 * j;
            if (zs < 0) return -1;
            int zn = zs;
            // For each of the nx field columns of 4 m, this finds the first row that clears the
            // cut and keeps the farthest such row in zn; zn never drops below zs.
            for (int k = 0; k < nx; k++)
            {
                float x = x0 + (k + 0.5f) * 4f;
                for (int j = 0; j < rows; j++)
                {
                    float y = OwnAt(root, mask, new Vector3(x, top, zf + 2 * j), reach, low, high);
                    if (!float.IsNaN(y) && y >= cut) { zn = Mathf.Max(zn, zf + 2 * j); break; }
                }
            }
            // The dam sits 8 m short of the farthest clearing row, kept between zs and zs + 24.
            // Example: zs = zf + 6 and zn = zf + 20 give zf + 12.
            return Mathf.Clamp(zn + 4 - 12, zs, zs + 24);
        }

        // The median probed floor over the band, clamped to at most 8 m under the crest; crest - 4 when nothing is hit.
        static float PlateFloor(Transform root, int mask, int cx, int zf, float crest, float top, float reach, float low, float high) {
            var ys = new List<float>();
            // Six rows 4 m apart, from zf to zf + 20, each with 25 probes across cx ± 48.
            for (int z = zf; z < zf + 24; z += 4)
                for (int x = cx - 48; x <= cx + 48; x += 4)
                {
                    float y = OwnAt(root, mask, new Vector3(x, top, z), reach, low, high);
                    if (!float.IsNaN(y)) ys.Add(y);
                }
            if (ys.Count == 0) return crest - 4f;
            ys.Sort();
            // For an even count this takes the upper of the two middle values. Example: a median
            // of crest - 10 is raised to crest - 8.
            return Mathf.Clamp(ys[ys.Count / 2], crest - 8f, crest);
        }
        // The active plate tables under the plateau's terrain segment.
        static int FindPlates(Transform root) {
            // PlateRoots is shared state, so each call replaces the last result; OnPlate must run
            // after this to see the current plates.
            PlateRoots.Clear();
            Transform seg = FinalAscentBuilder.DeepFindPublic(root, PlateSegment);
            for (int i = 0; seg != null && i < seg.childCount; i++)
            {
                Transform v = seg.GetChild(i);
                // Only the segment's grandchildren are checked as plate tables, and inactive ones
                // are left out; a missing segment yields 0.
                for (int j = 0; j < v.childCount; j++)
                {
                    Transform t = v.GetChild(j);
                    if (FinalAscentNames.Plain(t.name) == PlateTable && t.gameObject.activeInHierarchy) PlateRoots.Add(t);
                }
            }
            return PlateRoots.Count;
        }
        // True for a part that is a plate slab or lies under one within its plate table.
        static bool OnPlate(Transform part) {
            foreach (Transform pr in PlateRoots)
            {
                if (pr == null || !part.IsChildOf(pr)) continue;
                // The first plate table that contains the part decides the answer. The walk stops
                // below the table itself, so the table's own name never counts as a slab.
                for (Transform t = part; t != null && t != pr; t = t.parent)
                    if (FinalAscentNames.Plain(t.name).StartsWith(PlateSlab, StringComparison.Ordinal)) return true;
                // A part inside this table but under no slab is off the plate, and the remaining
                // tables are not checked.
                return false;
            }
            return false;
        }
        // Flat, wide water skins whose footprint overlaps the field's band.
        static List<WaterPlane> WaterFrontPlanes(Transform root, int zf, int x0, int nx, float low) {
            var set = new List<WaterPlane>();
            foreach (MeshRenderer r in root.GetComponentsInChildren<MeshRenderer>(false))
            {
                if (!r.enabled || !Watery(r.transform)) continue;
                Bounds b = r.bounds;
                // Flat means under 0.1 m thick and wide means over 20 m across x; a skin whose top
                // lies below `low` is dropped.
                if (b.size.y >= 0.1f || b.size.x <= 20f || b.max.y < low) continue;
                // The z band starts 48 m in front of zf and reaches Ahead past it; the x band
                // spans the nx columns of 4 m from x0.
                if (!Overlaps(b.min.x, b.max.x, b.min.z, b.max.z, x0, x0 + nx * 4f, zf - 24f - 24f, zf + Ahead)) continue;
                set.Add(new WaterPlane { Top = b.max.y, Near = b.min.z, Far = b.max.z, Left = b.min.x, Right = b.max.x });
            }
            return set;
        }
        // The highest skin, first in order among ties.
        static int WaterPrimary(List<WaterPlane> planes) {
            int best = -1;
            // The strict comparison keeps the earlier plane on equal tops; an empty list gives -1.
            for (int i = 0; i < planes.Count; i++) if (best < 0 || planes[i].Top > planes[best].Top) best = i;
            return best;
        }
        // The other distinct skins, up to four, highest first, in 1/16 m units.
        static string WaterExtraText(List<WaterPlane> planes, int primary, int baseY, int zf) {
            // Null means no second skin to write; this also covers the case where every other
            // plane matches the primary, further down.
            if (primary < 0 || planes.Count < 2) return null;
            var extra = new List<WaterPlane>();
            for (int i = 0; i < planes.Count; i++)
            {
                // Each plane is dropped when it matches the primary or a plane already kept, so
                // near-copies of one surface are written once.
                if (i == primary || WaterSamePlane(planes[i], planes[primary])) continue;
                bool dup = false;
                foreach (WaterPlane a in extra) dup |= WaterSamePlane(planes[i], a);
                if (!dup) extra.Add(planes[i]);
            }
            // The order is highest top first, then nearest, leftmost and rightmost, so the text
            // does not depend on renderer order.
            extra.Sort((a, b) => {
                int c = b.Top.CompareTo(a.Top);
                c = c != 0 ? c : a.Near.CompareTo(b.Near);
                c = c != 0 ? c : a.Left.CompareTo(b.Left);
                return c != 0 ? c : a.Right.CompareTo(b.Right);
            });
            if (extra.Count == 0) return null;
            var parts = new List<string>();
            for (int i = 0; i < extra.Count && i < 4; i++)
            {
                WaterPlane w = extra[i];
                // Top is relative to baseY and near is relative to zf, both rounded. Left is
                // floored and right is ceiled in absolute 1/16 m. Example: Top = baseY + 1.5 gives
                // 24; Left 10.03 gives 160; Right 30.01 gives 481. The far edge is not written.
                parts.Add(N(Mathf.RoundToInt((w.Top - baseY) * 16f)) + "," + N(Mathf.RoundToInt((w.Near - zf) * 16f))
                    + "," + N(Mathf.FloorToInt(w.Left * 16f)) + "," + N(Mathf.CeilToInt(w.Right * 16f)));
            }
            return string.Join(";", parts);
        }
        static bool WaterSamePlane(WaterPlane a, WaterPlane b) {
            // All five edges must lie within 1 m for two planes to count as one surface.
            return Mathf.Abs(a.Top - b.Top) <= 1f && Mathf.Abs(a.Near - b.Near) <= 1f && Mathf.Abs(a.Far - b.Far) <= 1f
                && Mathf.Abs(a.Left - b.Left) <= 1f && Mathf.Abs(a.Right - b.Right) <= 1f;
        }
        // The highest water collider of the root's map layer below the point, not under `low`; NaN when none.
        static float WaterAt(Transform root, Vector3 from, float length, float low) {
            // Only the map layer is cast here, and trigger colliders are included.
            int n = Physics.RaycastNonAlloc(from, Vector3.down, Hits, length, 1 << MapLayer, QueryTriggerInteraction.Collide);
            float best = float.NaN;
            for (int i = 0; i < n; i++)
            {
                Collider c = Hits[i].collider;
                float y = Hits[i].point.y;
                if (c == null || y < low) continue;
                if (!c.transform.IsChildOf(root)) continue;
                if (!Watery(c.transform)) continue;
                // The hits of a cast come unsorted, so every hit is compared and the highest is
                // kept.
                if (float.IsNaN(best) || y > best) best = y;
            }
            return best;
        }
        /// <summary>
        /// Matches a case-sensitive "Water" in the part's own name or its direct parent's name
        /// only.
        /// </summary>
        static bool Watery(Transform part) { return part.name.Contains("Water") || (part.parent != null && part.parent.name.Contains("Water")); }

        // A map collider or a wall (water and plate slabs aside) in the box 15.6 m above the ground.
        static bool Busy(Transform root, Vector3 ground) {
            // The box is 4 m square in x and z; its height comes from DiveLobeScale.
            Vector3 halfExtents = new Vector3(2f, DiveLobeScale, 2f);
            int hits = Physics.OverlapBoxNonAlloc(ground + Vector3.up * 15.6f, halfExtents, Around, Quaternion.identity, (1 << TerrainLayer) | (1 << MapLayer), QueryTriggerInteraction.Ignore);
            if (hits >= Around.Length) return true; // a full buffer is an unknown answer: treat it as busy
            for (int i = 0; i < hits; i++)
            {
                Collider c = Around[i];
                if (c == null) continue;
                Transform t = c.transform;
                if (!t.IsChildOf(root) || Watery(t) || OnPlate(t)) continue;
                // A map-layer collider always counts; a terrain-layer collider counts only when
                // its name holds "Wall".
                if (c.gameObject.layer == MapLayer || t.name.Contains("Wall")) return true;
            }
            return false;
        }
        // Any non-water, non-wall collider of the root within 14 m above the ground.
        static bool Roofed(Transform root, int mask, float ground, Vector3 from) {
            // The ray starts 0.6 m above the ground, so the ground surface lies below the ray's
            // start and does not count as a roof; the ray reaches 14.6 m above the ground.
            int n = Physics.RaycastNonAlloc(new Vector3(from.x, ground + 0.6f, from.z), Vector3.up, Hits, 14f, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = Hits[i].collider;
                if (c != null && c.transform.IsChildOf(root) && !Watery(c.transform) && !c.transform.name.Contains("Wall")) return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a field line with no measured ground, laid out from an entry point and the wall
        /// columns.
        /// </summary>
        static string Flat(Vector3 entry, char letter) {
            int baseY = Mathf.RoundToInt(entry.y);
            // The field's front row sits 10 m past the entry, and the encoded grid starts Depth
            // metres before that.
            int zf = Mathf.RoundToInt(entry.z) + 10;
            Walls(out int core, out int foot);
            // The columns are 4 m wide and span the walls with WallMargin added on each side.
            // Example: core 100, foot 130 and a margin of 6 give x0 = 94 and nx = ceil(42 / 4) =
            // 11.
            int x0 = core - WallMargin, nx = Mathf.CeilToInt((foot + WallMargin - x0) / 4f);
            int nz = 40;
            // The entry height is written 0.3 m lower, in 1/16 m relative to baseY. Example:
            // entry.y 50.8 gives baseY 51 and a value of -8.
            return Encode(letter, baseY, x0, zf - Depth, nx, nz, Mathf.RoundToInt(entry.x), zf, Mathf.RoundToInt((entry.y - 0.3f - baseY) * 16f),
                          core, foot, '0', FinalAscentSummitScree.Empty(nx, nz), 0, FinalAscentSummitScree.Empty(nx + 1, 1), FinalAscentSummitScree.Empty(nx + 1, 1), null, "-", null);
        }

        // The start mood, only on the run's first dome when that dome is the Citadel.
        static void AddStartMood(ChainInstance place, GameObject holder, float front)
        {
            if (!FinalAscentSolo.FirstDome(place) || place.Kind != ChainKind.Citadel) return; // only when this chain IS the run's first dome
            var mood = holder.AddComponent<FinalAscentStartMood>();
            // The front is never set nearer than the gloom camp line moved by this place's offset.
            mood.Front = Mathf.Max(front, GloomCampZ + place.Offset.z);
        }

        /// <summary>
        /// This adds only the wreck shift to PlaneCentre, not the place offset that PlaceNadir
        /// adds.
        /// </summary>
        internal static Vector3 NadirWreckCentre { get { return PlaneCentre + NadirWreckShift; } }
        // Builds the Nadir start from the package's field, or from a field measured on this machine when there is none.
        static string PlaceNadir(ChainInstance place) {
            // Applies pending transform changes to the physics scene so the casts below see the
            // copy where it now stands.
            Physics.SyncTransforms();
            Vector3 offset = place.Offset;
            char letter = FinalAscentChain.LetterOf(place.Kind);
            string where = "from the package"; string text = _received;
            if (text == null)
            {
                if (FinalAscentDelivery.ClientMode) Plugin.Log.LogWarning($"{Tag} Start spot: no Nadir field in the package - this machine measures itself, the spawn points may differ from the host.");
                // A measured field has no kit part, so "-" is appended. A failed measurement
                // leaves an empty line, which leads to the fallback below.
                try { text = MeasureNadir(place, offset, letter) + "|-"; }
                catch (Exception e) { text = ""; Plugin.Log.LogError($"{Tag} Start spot: measuring the Nadir field failed: {e}"); }
                where = "measured";
            }
            int cut = text.LastIndexOf('|');
            // The split uses the last '|' and needs it past the first character; without one, the
            // whole text is the field and the kit is "-".
            string p = cut > 0 ? text.Substring(0, cut) : text, kit = cut > 0 ? text.Substring(cut + 1) : "-";
            Island field = DecodeNadir(p, letter);
            if (field == null)
            {
                Plugin.Log.LogWarning($"{Tag} Start spot: Nadir field unreadable or for another biome - vanilla's four void spawn points only.");
                // The fallback is an empty 26 x 26 field at the fixed Nadir origin moved by the
                // offset, so the spots keep vanilla's positions.
                p = EncodeNadir(letter, Mathf.RoundToInt(NadirSeaY + offset.y), Mathf.RoundToInt(NadirX0 + offset.x), Mathf.RoundToInt(NadirZ0 + offset.z),
                                FinalAscentSummitScree.Empty(26, 26), null);
                kit = "-"; where = "without field (line unreadable)";
                field = DecodeNadir(p, letter);
            }
            Vector3 shift = NadirWreckShift + offset;
            bool mega = FanIsMega;
            // titled counts the cells that passed every other test but lie near the start title.
            bool[,] free = NadirFree(field, shift, out int titled);
            Vector3[] wanted = VoidSpawns(place, offset);
            bool Blocked(float px, float pz) { return InWreck(px, pz, shift); }
            // Unlike the cell search, the wreck test for a wanted spot uses its exact position;
            // the cells were already screened in NadirFree.
            List<Vector3> spots = NadirSpots(field, free, wanted, Blocked, mega, out int liftP);
            Vector3 campFront = NadirCentre(spots);
            // With the mega fan, the normal-fan set is also worked out, so the kit sees both
            // seatings: deck holds the normal set first, then the mega set.
            List<Vector3> front = mega ? NadirSpots(field, free, wanted, Blocked, false, out _) : spots;
            var deck = new List<Vector3>(front);
            deck.AddRange(mega ? spots : NadirSpots(field, free, wanted, Blocked, true, out _));
            // The kit cells are chosen around the normal-fan centre and kept off every spot in
            // deck.
            int[] scatter = NadirKitCells(field, free, deck, NadirCentre(front));
            var label = new StartPrint();
            // The fingerprint takes every dry cell height in grid order, then each spot's x, y and
            // z, all in 1/16 m. The same field and spots give the same sequence.
            for (int ix = 0; ix < field.Nx; ix++) for (int iz = 0; iz < field.Nz; iz++) if (!float.IsNaN(field.Ground[ix, iz])) label.Add('s', Mathf.RoundToInt(field.Ground[ix, iz] * 16f));
            foreach (Vector3 spot in spots) { label.Add('s', Mathf.RoundToInt(spot.x * 16f)); label.Add('s', Mathf.RoundToInt(spot.y * 16f)); label.Add('s', Mathf.RoundToInt(spot.z * 16f)); }
            // The holder stays inactive while the wreck and kit are put under it, so none of their
            // components start until it is switched on below.
            GameObject holder = new GameObject("FA_StartCamp"); holder.SetActive(false);
            holder.transform.SetParent(place.Terrain.transform, true);
            Holder = holder.transform;
            int moved = 0, liftW = 0;
            var built = new List<GameObject>(); var built_names = new List<string>(); int edge = 0;
            try
            {
                Transform inKit = NewGroup(holder.transform, "FA_StartKit");
                if (_wreck != null)
                {
                    // With worldPositionStays true the wreck keeps its world place when
                    // reparented, then moves by the full shift including the place offset.
                    _wreck.SetParent(holder.transform, true); _wreck.position += shift;
                    moved = ShiftPhotographs(_wreck, shift);
                    liftW = NadirLiftBags(_wreck);
                }
                else NewGroup(holder.transform, "FA_NoWreck");
                built_names = PlaceNadirKit(field, inKit, scatter, SeedOf(place), label, built);
                edge = PlaceNadirEdge(holder.transform, offset);
            }
            catch (Exception e) { Plugin.Log.LogError($"{Tag} Start spot: building the Nadir start failed, finishing with what stands: {e}"); }
            holder.SetActive(true);
            if (_parking != null) { UnityEngine.Object.Destroy(_parking); _parking = null; }
            Physics.SyncTransforms();
            NadirKitLine(built, built_names); // rays run against colliders; this is where their transforms are true
            // Spots stand 0.6 m above their ground, so this puts the anchor at ground level under
            // the first four spots.
            Anchor = campFront - Vector3.up * 0.6f;
            FinalAscentSpawnZero.SetZero(NadirCentre(front).y - 0.6f, "Nadir start (" + where + ")");
            Footprint.Clear();
            // The footprint holds the field's four corners (Nx and Nz cells of 2 m) and the moved
            // wreck box's four corners, all at anchor height.
            Footprint.Add(new Vector3(field.X0, Anchor.y, field.Z0));
            Footprint.Add(new Vector3(field.X0 + field.Nx * 2f, Anchor.y, field.Z0));
            Footprint.Add(new Vector3(field.X0, Anchor.y, field.Z0 + field.Nz * 2f));
            Footprint.Add(new Vector3(field.X0 + field.Nx * 2f, Anchor.y, field.Z0 + field.Nz * 2f));
            WreckBox(shift, out Vector2 wlo, out Vector2 whi);
            Footprint.Add(new Vector3(wlo.x, Anchor.y, wlo.y)); Footprint.Add(new Vector3(whi.x, Anchor.y, wlo.y));
            Footprint.Add(new Vector3(wlo.x, Anchor.y, whi.y)); Footprint.Add(new Vector3(whi.x, Anchor.y, whi.y));
            // The start counts as active before the spawn points are placed, so a failure there
            // still leaves it set.
            _active = true;
            int spawned = 0;
            try { spawned = PlaceNadirSpawns(spots, holder.transform, wanted.Length, mega, titled); }
            catch (Exception e) { Plugin.Log.LogError($"{Tag} Start spot: placing the Nadir spawn points failed: {e}"); }
            string amb;
            try { amb = FinalAscentStartAmbience.Lend(place, holder.transform, Anchor); }
            catch (Exception e) { amb = "ambience not lent (" + e.Message + ")"; }
            holder.AddComponent<FinalAscentStartFrames>();
            int dry = 0;
            // Counts measured cells only; the free mask is not consulted here.
            for (int ix = 0; ix < field.Nx; ix++) for (int iz = 0; iz < field.Nz; iz++) dry += float.IsNaN(field.Ground[ix, iz]) ? 0 : 1;
            int wn = NadirSupport(field, shift, out int carried);
            string fp = label.Text();
            // The stored line keeps the received kit part, or the local fingerprint when there was
            // none.
            _line = p + "|" + (kit == "-" ? fp : kit);
            // Compares the received kit part with the fingerprint this machine built.
            string mark = StartPrint.Compare(kit, fp);
            return where + $", field x {field.X0}..{field.X0 + field.Nx * 2f:F0} z {field.Z0}..{field.Z0 + field.Nz * 2f:F0} ({dry} of "
                + $"{field.Nx * field.Nz} cells dry and free), wreck moved by {FinalAscentBuilder.Fmt(shift)}, {moved} wobble parts adjusted, "
                + $"{liftW} wreck bags lifted for their ground cast, wreck support: {carried} of {wn} part probe points over dry cells, "
                + $"{spawned} spawn points ({liftP} of vanilla's four moved off wreck or props), {built.Count} kit bags, "
                + $"{edge} edge walls, anchor {FinalAscentBuilder.Fmt(Anchor)}, {amb}, fingerprint {fp}{mark}.";
        }

        // Vanilla's spawn points from the copy, or the stored ones shifted by the offset when the copy lacks them.
        static Vector3[] VoidSpawns(ChainInstance place, Vector3 offset) {
            Transform src = place.Root != null ? place.Root.transform.Find(NadirSpawnPath) : null;
            var outp = new Vector3[NadirSpawns.Length];
            // The live points are used only when the found node has at least as many children as
            // the stored list; the first children are taken in order. Otherwise every point comes
            // from the stored list.
            bool live = src != null && src.childCount >= outp.Length;
            for (int i = 0; i < outp.Length; i++) outp[i] = live ? src.GetChild(i).position : NadirSpawns[i] + offset;
            if (!live) Plugin.Log.LogWarning($"{Tag} Start spot: '{NadirSpawnPath}' missing in the Nadir copy - level4 spots used (PEAK update?).");
            return outp;
        }

        // A 26 x 26 grid of 2 m cells, each probed from 40 m above the sea.
        static string MeasureNadir(ChainInstance place, Vector3 offset, char letter) {
            Transform root = place.Root.transform;
            float sea = NadirSeaY + offset.y;
            int baseY = Mathf.RoundToInt(sea);
            int x0 = Mathf.RoundToInt(NadirX0 + offset.x), z0 = Mathf.RoundToInt(NadirZ0 + offset.z);
            int mask = (1 << TerrainLayer) | (1 << MapLayer);
            var ground = FinalAscentSummitScree.Empty(26, 26);
            // Cell centres sit at x0 + 1 through x0 + 51, a 52 m square. Rays start 40 m above the
            // sea and, at 50 m long, reach 10 m below it.
            for (int ix = 0; ix < 26; ix++) for (int iz = 0; iz < 26; iz++)
            {
                var from = new Vector3(x0 + (ix + 0.5f) * 2f, sea + 40f, z0 + (iz + 0.5f) * 2f);
                ground[ix, iz] = IslandAt(root, mask, from, sea);
            }
            return EncodeNadir(letter, baseY, x0, z0, ground, null);
        }

        // The highest terrain hit under the column, at least 0.5 m above the sea and with free headroom; NaN otherwise.
        static float IslandAt(Transform root, int mask, Vector3 from, float sea) {
            int hits = Physics.RaycastNonAlloc(from, Vector3.down, Hits, 50f, mask, QueryTriggerInteraction.Ignore);
            Collider best = null;
            float bestY = float.NaN;
            for (int i = 0; i < hits; i++)
            {
                Collider c = Hits[i].collider;
                // Spawn zone colliders are skipped, so they neither hide the ground nor block the
                // headroom.
                if (c == null || !c.transform.IsChildOf(root) || Watery(c.transform) || c.GetComponent<Peak.SpawnZone>() != null) continue;
                if (best == null || Hits[i].point.y > bestY) { best = c; bestY = Hits[i].point.y; } // a cast's hits are unsorted
            }
            // The top hit must be on the terrain layer; a map-layer object lying over the ground
            // rules the cell out rather than being looked through.
            if (best == null || best.gameObject.layer != TerrainLayer || bestY < sea + 0.5f) return float.NaN; // no dry terrain surface here
            // Any other collider in the headroom box above the surface rules the cell out.
            var o = new Vector3(from.x, bestY + 0.5f + 1.2f, from.z);
            // The box spans 0.5 to 2.9 m above the surface and is 1.8 m square. The surface's own
            // collider is excluded so a sloped terrain mesh does not block itself.
            var half = new Vector3(0.9f, 1.2f, 0.9f);
            int hits2 = Physics.OverlapBoxNonAlloc(o, half, Around, Quaternion.identity, mask, QueryTriggerInteraction.Ignore);
            if (hits2 >= Around.Length) return float.NaN; // full buffer = unknown
            for (int i = 0; i < hits2; i++)
            {
                Collider c = Around[i];
                if (c != null && c != best && c.transform.IsChildOf(root) && !Watery(c.transform) && c.GetComponent<Peak.SpawnZone>() == null) return float.NaN;
            }
            return bestY;
        }

        /// <summary>
        /// A cell is free when it is measured, outside the wreck rectangles with their 1 m margin,
        /// not uneven, and more than 3 m from the start title.
        /// </summary>
        static bool[,] NadirFree(Island f, Vector3 shift, out int titled) {
            titled = 0;
            var free = new bool[f.Nx, f.Nz];
            for (int ix = 0; ix < f.Nx; ix++) for (int iz = 0; iz < f.Nz; iz++)
            {
                if (float.IsNaN(f.Ground[ix, iz]) || InWreck(f.X(ix), f.Z(iz), shift) || Uneven(f, ix, iz)) continue;
                // Cells removed only for the title are counted here.
                if (FinalAscentNadirBlock.InStartTitle(new Vector3(f.X(ix), f.Ground[ix, iz], f.Z(iz)), 3f)) { titled++; continue; }
                free[ix, iz] = true;
            }
            return free;
        }

        // Every wanted spot keeps its place when it stands on a free cell, clear of the wreck and apart from the others;
        // otherwise it moves to the nearest free cell. The fan seats are then added around the spots' centre.
        static List<Vector3> NadirSpots(Island f, bool[,] free, Vector3[] wanted, Func<float, float, bool> blocked, bool mega, out int moved) {
            moved = 0;
            // Spots are kept at least 3.2 m apart with the mega fan and 2.5 m apart otherwise,
            // measured flat in x and z.
            float gap = mega ? 3.2f : 2.5f;
            var cells = new List<int>();
            // Free cells are packed as iz * Nx + ix; n % Nx and n / Nx undo it. Example: Nx 26 and
            // n 57 give ix 5, iz 2.
            for (int ix = 0; ix < f.Nx; ix++) for (int iz = 0; iz < f.Nz; iz++) if (free[ix, iz]) cells.Add(iz * f.Nx + ix);
            var keep = new List<Vector3>();
            foreach (Vector3 w in wanted)
            {
                int ix = Mathf.FloorToInt((w.x - f.X0) / 2f), iz = Mathf.FloorToInt((w.z - f.Z0) / 2f);
                if (ix >= 0 && iz >= 0 && ix < f.Nx && iz < f.Nz && free[ix, iz] && !blocked(w.x, w.z) && Apart(keep, w.x, w.z, gap))
                    { keep.Add(new Vector3(w.x, f.Ground[ix, iz] + 0.6f, w.z)); continue; }
                int n = Nearest(f, cells, keep, w.x, w.z, gap);
                if (n >= 0) { keep.Add(new Vector3(f.X(n % f.Nx), f.Ground[n % f.Nx, n / f.Nx] + 0.6f, f.Z(n / f.Nx))); moved++; }
                else keep.Add(w);
            }
            float cx = 0, cz = 0;
            // The centre is the mean of the seated wanted spots only, before any fan seats are
            // added.
            foreach (Vector3 p in keep) { cx += p.x / keep.Count; cz += p.z / keep.Count; }
            int want = keep.Count + (mega ? 16 : FanNormal);
            while (keep.Count < want)
            {
                // Each fan seat takes the free cell nearest the centre that is apart from every
                // seat so far, so the fan grows outward. It stops early when no cell qualifies.
                int n = Nearest(f, cells, keep, cx, cz, gap);
                if (n < 0) break;
                keep.Add(new Vector3(f.X(n % f.Nx), f.Ground[n % f.Nx, n / f.Nx] + 0.6f, f.Z(n / f.Nx)));
            }
            return keep;
        }

        // The mean of the first four spots.
        static Vector3 NadirCentre(List<Vector3> spots) {
            Vector3 s = Vector3.zero;
            // Each of the first four spots is divided by the count before adding. An empty list
            // gives the zero vector.
            for (int i = 0, n = Mathf.Min(4, spots.Count); i < n; i++) s += spots[i] / n;
            return s;
        }

        /// <summary>
        /// Returns the packed index of the closest free cell at least gap from every spot, by
        /// squared distance; ties go to the earliest cell, lowest iz then ix. Returns -1 when none
        /// qualifies.
        /// </summary>
        static int Nearest(Island f, List<int> cells, List<Vector3> spots, float px, float pz, float gap) {
            int best = -1; float score = float.MaxValue;
            foreach (int c in cells)
            {
                float dx = f.X(c % f.Nx), dz = f.Z(c / f.Nx);
                if (!Apart(spots, dx, dz, gap)) continue;
                float s = (dx - px) * (dx - px) + (dz - pz) * (dz - pz);
                if (s < score) { score = s; best = c; }
            }
            return best;
        }

        static bool Apart(List<Vector3> spots, float px, float pz, float gap) {
            // A distance of exactly gap still counts as apart.
            foreach (Vector3 p in spots) if ((p.x - px) * (p.x - px) + (p.z - pz) * (p.z - pz) < gap * gap) return false;
            return true;
        }

        // A cell with a measured neighbour more than 1.6 m from its own level.
        static bool Uneven(Island f, int x, int z) {
            float g = f.Ground[x, z];
            for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
            {
                int nx = x + dx, nz = z + dz;
                // Missing neighbours and neighbours outside the grid are skipped, so a lone
                // measured cell counts as even.
                if ((dx != 0 || dz != 0) && nx >= 0 && nz >= 0 && nx < f.Nx && nz < f.Nz
                    && !float.IsNaN(f.Ground[nx, nz]) && Mathf.Abs(f.Ground[nx, nz] - g) > 1.6f) return true;
            }
            return false;
        }

        /// <summary>
        /// Each part rectangle is (min x, min z, max x, max z) moved by the shift and grown by 1 m
        /// on each side. Example: part (0, 0, 4, 6) with shift (10, 0, 20) covers x 9..15 and z
        /// 19..27.
        /// </summary>
        static bool InWreck(float px, float pz, Vector3 shift) {
            foreach (Vector4 b in WreckParts)
                if (px >= b.x + shift.x - 1f && px <= b.z + shift.x + 1f && pz >= b.y + shift.z - 1f && pz <= b.w + shift.z + 1f) return true;
            return false;
        }

        // Counts the wreck parts' probe points (about 2 m apart) and how many of them land on dry cells of the field.
        static int NadirSupport(Island f, Vector3 shift, out int carried) {
            carried = 0;
            int n = 0;
            foreach (Vector4 b in WreckParts)
            {
                float wx = b.x + shift.x, wz = b.y + shift.z;
                // A part gets one probe per 2 m of width, at least one, spaced evenly at the slice
                // centres. Example: 5 m wide gives 3 probes at about 0.83, 2.5 and 4.17 m.
                int probeX = Mathf.Max(1, Mathf.CeilToInt((b.z - b.x) / 2f));
                int probeZ = Mathf.Max(1, Mathf.CeilToInt((b.w - b.y) / 2f));
                for (int a = 0; a < probeX; a++) for (int d = 0; d < probeZ; d++)
                {
                    int ix = Mathf.FloorToInt((wx + (a + 0.5f) * (b.z - b.x) / probeX - f.X0) / 2f);
                    int iz = Mathf.FloorToInt((wz + (d + 0.5f) * (b.w - b.y) / probeZ - f.Z0) / 2f);
                    n++;
                    // A probe counts as carried when NadirCellY returns a number for its cell.
                    carried += float.IsNaN(NadirCellY(f, ix, iz)) ? 0 : 1;
                }
            }
            return n;
        }

        static void WreckBox(Vector3 shift, out Vector2 low, out Vector2 high) {
            // With no wreck parts, low stays at float.MaxValue and high at float.MinValue;
            // otherwise they bound the union of the shifted rectangles without margin.
            low = new Vector2(float.MaxValue, float.MaxValue); high = new Vector2(float.MinValue, float.MinValue);
            foreach (Vector4 b in WreckParts)
            {
                low = Vector2.Min(low, new Vector2(b.x + shift.x, b.y + shift.z));
                high = Vector2.Max(high, new Vector2(b.z + shift.x, b.w + shift.z));
            }
        }
    }
}
