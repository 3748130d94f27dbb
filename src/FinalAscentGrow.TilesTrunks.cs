using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Grows the level by copying its generation tiles, widening its zones and stretching its trunk meshes.
    /// </summary>
    internal static partial class FinalAscentGrow
    {
        #region Grown copies
        /// <summary>
        /// One tile as a copy of <paramref name="original"/> under the same parent, named after it plus "~" and a suffix.
        /// Without a suffix the source's next family number (starting at 2) is used, so names never collide.
        /// The copy's generation steps are cleared and its photon views reset.
        /// </summary>
        internal static GameObject MakeTile(ChainInstance place, Component original, string suffix)
        {
            Transform source = original.transform;
            Transform parent = source.parent;
            string baseName = FinalAscentNames.Plain(source.name);
            // '#' and '/' are kept out of suffixes, since a '/' would split the name when it is
            // used as a path for Find.
            if (suffix != null && (suffix.Length == 0 || suffix.IndexOf('#') >= 0 || suffix.IndexOf('/') >= 0))
                throw new ArgumentException("Grow: tile suffix '" + suffix + "' must be non-empty without '#' or '/'.", "suffix");

            if (suffix == null)
            {
                // Each tile ends in the next family number on its source, starting at 2 - names never collide.
                string family = (parent != null ? parent.GetInstanceID() : 0).ToString(CultureInfo.InvariantCulture) + "|" + baseName;
                // A missing family reads as 0 and is raised to 2, so the first copy is ~2, the
                // next ~3, and so on.
                Families.TryGetValue(family, out int last);
                last = Math.Max(last, 2);       // 1 is the source's own number
                Families[family] = last + 1;
                suffix = last.ToString(CultureInfo.InvariantCulture);
            }
            string name = baseName + "~" + suffix;
            if (parent != null && parent.Find(name) != null)
                Plugin.Log.LogWarning("[FinalAscent] Grow: tile name '" + name + "' exists twice under '" + parent.name + "' - paths will collide.");

            // The source's steps are read before the copy is made.
            LevelGenStep[] sourceSteps = source.GetComponents<LevelGenStep>();
            if (sourceSteps.Length == 0)
                Plugin.Log.LogWarning("[FinalAscent] Grow: tile source '" + source.name + "' carries no generation step - its baked children are copied.");

            // The copy is made under Cradle() first and re-parented afterwards, with false keeping
            // local values in both moves.
            GameObject tile = UnityEngine.Object.Instantiate(source.gameObject, Cradle(), false);
            // All photon views on the whole copy, not just the tile's root, lose their scene view id.
            foreach (global::Photon.Pun.PhotonView view in tile.GetComponentsInChildren<global::Photon.Pun.PhotonView>(true))
                view.sceneViewId = 0;
            tile.transform.SetParent(parent, false);
            tile.name = name;
            // Copies go to the end of the sibling list, so they never shift the indices of
            // existing siblings.
            tile.transform.SetAsLastSibling();

            LevelGenStep[] tileSteps = tile.GetComponents<LevelGenStep>();
            foreach (LevelGenStep step in tileSteps) step.Clear();
            FinalAscentNames.Unbrand(tile);
            if (FinalAscentWorld.TryOwn(source, out Vector3 owner))
                FinalAscentWorld.Register(tile.transform, owner);
            // Pairing stops at the shorter of the two step arrays.
            for (int i = 0; i < sourceSteps.Length && i < tileSteps.Length; i++)
                RegisterTile(sourceSteps[i], tileSteps[i]);
            if (place != null)
            {
                TilesMade.TryGetValue(place.Index, out int made);
                TilesMade[place.Index] = made + 1;
            }
            return tile;
        }

        /// <summary>
        /// Moves a grown piece whole. The world register follows, and so does any height window written in that world's
        /// coordinates.
        /// </summary>
        internal static void Move(ChainInstance place, Transform part, Vector3 shift, bool limits = true)
        {
            if (part == null || shift == Vector3.zero) return;
            // The registered world origin is read before the move and stored again plus the shift,
            // so the register keeps step with the piece.
            Vector3 origin = FinalAscentWorld.TryNearest(part, out Vector3 registered)
                ? registered
                : place != null ? place.Offset : Vector3.zero;
            part.position += shift;
            // Pieces registered below this one are shifted as well.
            FinalAscentWorld.ShiftBelow(part, shift);   // what grew under it rides along
            // Height windows are written once, against the world they were computed in;
            // <paramref name="limits"/> false leaves them as they are.
            if (limits) FinalAscentBuilder.ShiftHeightConstraints(part.gameObject, shift.y);
            // Spawn pools are always shifted by z and y, even when limits is false.
            FinalAscentBuilder.ShiftSpawnPools(part.gameObject, shift.z, shift.y);
            FinalAscentWorld.Register(part, origin + shift);
        }

        /// <summary>Adds a height window to a tile.</summary>
        internal static void Window(PropSpawner tile, float min, float max)
        {
            if (tile == null) return;
            if (tile.constraints == null) tile.constraints = new List<PropSpawnerConstraint>();
            tile.constraints.Add(new PSC_Height { minHeight = min, maxHeight = max, drawGizmos = false });
        }

        /// <summary>Re-expresses a subtree's finite height windows in another coordinate frame.</summary>
        internal static int Remap(Transform part, Func<float, float> limit)
        {
            int n = 0;
            if (part == null || limit == null) return n;
            foreach (PropSpawner spawner in part.GetComponentsInChildren<PropSpawner>(true))
            {
                if (spawner.constraints == null) continue;
                foreach (PropSpawnerConstraint constraint in spawner.constraints)
                {
                    if (constraint is PSC_Height height)
                    {
                        // Infinite bounds and the never-values are open-ended, so they are left as
                        // they are; only finite limits are remapped and counted.
                        if (!float.IsInfinity(height.minHeight) && !FinalAscentNever.Below(height.minHeight)) { height.minHeight = Round16(limit(height.minHeight)); n++; }
                        if (!float.IsInfinity(height.maxHeight) && !FinalAscentNever.Above(height.maxHeight)) { height.maxHeight = Round16(limit(height.maxHeight)); n++; }
                    }
                }
            }
            return n;
        }

        /// <summary>Limit remap: past <paramref name="cut"/> the frame lifts by <paramref name="dH"/>; at or below it is untouched.</summary>
        internal static Func<float, float> Lift(float cut, float dH)
        {
            // A limit exactly at cut stays below it. Example: cut 100, dH 40 maps 100 to 100 and
            // 101 to 141.
            return l => l > cut ? l + dH : l;
        }

        /// <summary>
        /// Folds a tile's copy of <paramref name="k"/> into its Perlin phases, so two tiles of one original generate
        /// different acceptance noise. No-op for tiles without a Perlin constraint.
        /// </summary>
        internal static void Noise(PropSpawner tile, int k, float lean = 0f, float leanBase = 0f)
        {
            if (tile == null) return;
            // Hashed path phase plus a step per copy.
            float phase = (FinalAscentGeneration.StableHash(FinalAscentGeneration.PathOf(tile.transform)) & 1023) * 0.731f + 53f * k;
            if (tile.constraints != null)
            {
                foreach (PropSpawnerConstraint constraint in tile.constraints)
                {
                    if (constraint is PSC_Perlin p2) p2.perlinOffset += phase;
                    else if (constraint is PSC_Perlin3D p3) p3.perlinOffset += phase;
                }
            }
            if (lean != 0f) Leans[tile.transform] = new Vector2(lean, leanBase);
        }

        /// <summary>Sets a spawner's count, keeping its minimum at the original's ratio.</summary>
        internal static void SetCount(PropSpawner spawner, int count)
        {
            if (spawner == null) return;
            int before = spawner.nrOfSpawns;
            spawner.nrOfSpawns = Math.Max(0, count);
            // The minimum keeps its ratio to the count. Example: 10 of min 4 set to 5 gives min 2.
            // A zero starting count gives min 0.
            spawner.minSpawnCount = before > 0 ? Mathf.RoundToInt(spawner.minSpawnCount * (float)spawner.nrOfSpawns / before) : 0;
        }
        #endregion

        #region Growth by copying
        /// <summary>
        /// Widens a field zone along <paramref name="axis"/> by <paramref name="delta"/> m without moving its near edge.
        /// The zone's geometry is local to its transform, but the transform is an anchor - growing in place moves every
        /// actor registered on it. Static transforms in <paramref name="keepWorld"/> are shifted back.
        /// </summary>
        internal static int StretchZone(Transform zone, Vector3 axis, float delta, params Transform[] keepWorld)
        {
            if (zone == null || delta == 0f) return 0;
            // The size grows by delta on every axis where axis is non-zero, whatever its sign.
            Vector3 grow = new Vector3(Mathf.Abs(axis.x), Mathf.Abs(axis.y), Mathf.Abs(axis.z)) * delta;
            // The centre moves by half the growth toward the axis direction, which keeps the
            // opposite edge where it was.
            Vector3 half = axis * (delta * 0.5f);
            // A status field's bounds run from its transform down, so its top moves by the whole growth along y.
            Vector3 top = zone.GetComponent<Peak.StatusFieldBounds>() != null
                ? new Vector3(half.x, axis.y * delta, half.z)
                : half;
            zone.position += top;
            if (keepWorld != null)
                foreach (Transform kept in keepWorld)
                    if (kept != null) kept.position -= top;

            int n = 0;
            // Everything read off the transform is a copy; the components hold the value.
            foreach (WindChillZone wind in zone.GetComponents<WindChillZone>())
            { wind.windZoneBounds = Stretched(wind.windZoneBounds, half, grow); n++; }
            foreach (Peak.StatusFieldBounds field in zone.GetComponents<Peak.StatusFieldBounds>())
            { field.size += grow; n++; }
            foreach (SpecialDayZone day in zone.GetComponents<SpecialDayZone>())
            {
                day.bounds = Stretched(day.bounds, half, grow);
                // The outer bounds are rebuilt from the new bounds plus blendSize on every axis.
                day.outerBounds = new Bounds(day.bounds.center, day.bounds.size + Vector3.one * day.blendSize);
                n++;
            }
            foreach (PlayerTrackParticles track in zone.GetComponents<PlayerTrackParticles>())
            { track.bounds = Stretched(track.bounds, half, grow); n++; }
            foreach (BoxCollider box in zone.GetComponents<BoxCollider>())
            {
                // The box size is local, so the world growth is turned into the zone's local axes;
                // scale and rotation change the amount.
                Vector3 local = zone.InverseTransformVector(axis * delta);
                box.size += new Vector3(Mathf.Abs(local.x), Mathf.Abs(local.y), Mathf.Abs(local.z));
                n++;
            }
            return n;
        }

        private static Bounds Stretched(Bounds bounds, Vector3 half, Vector3 grow)
        {
            return new Bounds(bounds.center + half, bounds.size + grow);
        }

        /// <summary>
        /// Splits one tile's height band at the cut: the original keeps everything up to it, a new top tile takes the
        /// rest lifted by <paramref name="dH"/>, and every band of the plan gets a tile of its own with its own window,
        /// shift and count.
        /// </summary>
        internal static WindowTiles TileWindow(ChainInstance place, PropSpawner original, WindowSplit plan, float cut, float dH, float lean = 0f, StairPlan stairs = null)
        {
            WindowTiles tiles = new WindowTiles();
            if (original == null || plan == null) return tiles;
            Func<float, float> limit = Lift(cut, dH);
            // The top tile and band tiles are copied before any of them is moved, so every copy is
            // taken from the original's untouched state.
            if (plan.Top > 0)
                tiles.Top = MakeTile(place, original, "t").GetComponent<PropSpawner>();
            List<BandTile> made = new List<BandTile>();
            foreach (BandTile band in plan.Bands)
                if (band.Count > 0)
                {
                    tiles.Bands.Add(MakeTile(place, original, "b" + band.Index.ToString(CultureInfo.InvariantCulture)).GetComponent<PropSpawner>());
                    made.Add(band);
                }
            if (tiles.Top != null)
            {
                Move(place, tiles.Top.transform, new Vector3(0f, dH, stairs != null ? stairs.Run : 0f), limits: false);   // its window is set below as cut+dH..inf
                // Height windows are remapped by Lift, with the ones inherited from the original
                // lifted past the cut, before the new windows are added; the new ones are
                // therefore never remapped.
                Remap(tiles.Top.transform, limit);
                Window(tiles.Top, cut + dH, float.PositiveInfinity);
                SetCount(tiles.Top, plan.Top);
            }
            for (int i = 0; i < made.Count; i++)
            {
                PropSpawner tile = tiles.Bands[i];
                float z = stairs != null ? stairs.BandZ(made[i].Index) : 0f;
                Move(place, tile.transform, new Vector3(0f, made[i].Shift, z), limits: false); // the window is set below
                Remap(tile.transform, limit);
                Window(tile, made[i].Min, made[i].Max);
                SetCount(tile, made[i].Count);
                Noise(tile, made[i].Index, lean, cut);
            }
            // The original's window is set last, so none of the copies carry it.
            Window(original, float.NegativeInfinity, cut);
            SetCount(original, plan.Original);
            return tiles;
        }

        /// <summary>
        /// Copies one tile into a line of tiles along <paramref name="axis"/>, as the stack plan for
        /// <paramref name="pitch"/> and <paramref name="delta"/> lays them out. <paramref name="extent"/> picks what each
        /// tile's share scales; tiles with zero count are omitted and the returned list holds exactly what was made.
        /// </summary>
        internal static List<PropSpawner> TileStack(ChainInstance place, PropSpawner original, Vector3 axis, float pitch, float delta, StackExtent extent, float lean = 0f, float leanBase = 0f)
        {
            List<PropSpawner> result = new List<PropSpawner>();
            if (original == null) return result;
            foreach (LineTile line in StackPlan(pitch, delta, original.nrOfSpawns))
            {
                // Lines with zero count make no tile and take up no family number.
                if (line.Count <= 0) continue;
                PropSpawner tile = MakeTile(place, original, null).GetComponent<PropSpawner>();
                Move(place, tile.transform, axis * line.Shift);
                Extend(tile, extent, line.Share);
                SetCount(tile, line.Count);
                Noise(tile, line.Index, lean, leanBase);
                result.Add(tile);
            }
            return result;
        }

        /// <summary>
        /// Copies one field tile into spans along +Z, as the field plan for <paramref name="span"/> and
        /// <paramref name="step"/> lays them out; each tile's area depth follows its share.
        /// </summary>
        internal static List<PropSpawner> TileField(ChainInstance place, PropSpawner original, float span, float step, float delta)
        {
            List<PropSpawner> result = new List<PropSpawner>();
            if (original == null) return result;
            foreach (LineTile line in FieldPlan(span, step, delta, original.nrOfSpawns))
            {
                if (line.Count <= 0) continue;
                PropSpawner tile = MakeTile(place, original, null).GetComponent<PropSpawner>();
                Move(place, tile.transform, new Vector3(0f, 0f, line.Shift));
                Extend(tile, StackExtent.AreaY, line.Share);
                SetCount(tile, line.Count);
                Noise(tile, line.Index, 0f, 0f);
                result.Add(tile);
            }
            return result;
        }

        /// <summary>
        /// Shrinks an un-split field: the original moves along +Z and its area depth and count follow the shrink plan.
        /// </summary>
        internal static void ShrinkField(ChainInstance place, PropSpawner original, float span, float step, float cut)
        {
            // !(cut > 0) also rejects NaN.
            if (original == null || !(cut > 0f)) return;
            LineTile plan = FieldShrinkPlan(span, step, cut, original.nrOfSpawns);
            Move(place, original.transform, new Vector3(0f, 0f, plan.Shift));
            Extend(original, StackExtent.AreaY, plan.Share);
            SetCount(original, plan.Count);
        }

        private static void Extend(PropSpawner tile, StackExtent extent, float share)
        {
            // A share of exactly 1 leaves the tile unchanged.
            if (share == 1f) return;
            switch (extent)
            {
                case StackExtent.AreaY: tile.area = new Vector2(tile.area.x, tile.area.y * share); break;
                case StackExtent.LineHeight: if (tile is PropSpawner_Line line) line.height *= share; break;
            }
        }
        #endregion

        #region External mesh edit
        /// <summary>
        /// The probe file is read once, on first use. Its words name kinds or their letters; <c>low</c> also opens
        /// that kind's low sizes.
        /// </summary>
        internal static void Probe(ChainKind kind, Spec spec)
        {
            if (spec == null) return;
            if (!_probeRead)
            {
                _probeRead = true;
                try
                {
                    string folder = FinalAscentStore.Folder;
                    string path = folder != null ? Path.Combine(folder, ProbeFile) : null;
                    // A missing folder or file means no probe; the file is read only once per
                    // session, because _probeRead is set first.
                    _probe = path != null && File.Exists(path) ? File.ReadAllText(path) : null;
                }
                catch (Exception)
                {
                    _probe = null;   // an unreadable probe is an absent probe, not an error
                }
                if (_probe != null) Plugin.Log?.LogWarning(Tag + " Grow probe file found: '" + _probe.Trim() + "' - dev sizes open.");
            }
            if (_probe == null) return;
            bool bare = false, low = false;
            foreach (string word in _probe.Split(new[] { ' ', ',', ';', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (word.Equals("low", StringComparison.OrdinalIgnoreCase)) low = true;
                else if (word.Equals(kind.ToString(), StringComparison.OrdinalIgnoreCase)
                    || (word.Length == 1 && char.ToUpperInvariant(word[0]) == FinalAscentChain.LetterOf(kind))) bare = true;
            }
            // low takes effect only together with a matching kind word; LowOpen is only ever
            // turned on, never cleared here.
            if (bare) { spec.Open = true; spec.LowOpen |= low; }
        }

        /// <summary>
        /// Stretches the section of a trunk mesh between <paramref name="low"/> and <paramref name="high"/> along
        /// <paramref name="axis"/> so that everything above it rises by <paramref name="dH"/>. Normals and tangents of
        /// the stretched section follow the stretch. Returns the rise applied, 0 when nothing could be stretched.
        /// </summary>
        internal static float TrunkStretch(TreeMesh src, int axis, float low, float high, float dH, out TreeMesh result)
        {
            float length = high - low;
            result = null;
            if (!(length > 0f) || src?.V == null) return 0f;
            // A negative dH may shrink the section by at most 90%, so factor stays at least 0.1
            // and the division of normals below never hits zero. Example: length 4, dH -10 is
            // clamped to -3.6, factor 0.1.
            dH = Mathf.Max(dH, -0.9f * length);        // the section keeps at least a tenth of its length
            float factor = (length + dH) / length;
            TreeMesh copy = new TreeMesh { Name = src.Name, C = src.C, V = new Vector3[src.V.Length] };
            for (int u = 0; u < 4; u++) copy.Uv[u] = src.Uv[u];
            copy.Sub.AddRange(src.Sub);
            copy.N = src.N != null ? new Vector3[src.N.Length] : null;
            copy.T = src.T != null ? new Vector4[src.T.Length] : null;
            for (int i = 0; i < src.V.Length; i++)
            {
                Vector3 v = src.V[i];
                float c = v[axis];
                // Vertices exactly at low or high count as inside; at high, low + length * factor
                // equals high + dH, so the section and the part above meet without a gap.
                bool inside = c >= low && c <= high;
                if (c > high) v[axis] = c + dH;
                else if (inside) v[axis] = low + (c - low) * factor;
                copy.V[i] = v;
                // Only the stretched section's normals and tangents bend.
                if (copy.N != null && i < src.N.Length)
                {
                    Vector3 n = src.N[i];
                    // Normals are divided by the factor, not multiplied: a surface stretched along
                    // the axis tilts its normal away from that axis. Example: factor 2 halves the
                    // axis component before renormalising.
                    if (inside) { n[axis] /= factor; n = n.sqrMagnitude > 0f ? n.normalized : src.N[i]; }
                    copy.N[i] = n;
                }
                if (copy.T != null && i < src.T.Length)
                {
                    Vector4 t = src.T[i];
                    if (inside)
                    {
                        Vector3 d = new Vector3(t.x, t.y, t.z);
                        // Tangents lie along the surface, so they scale with the stretch itself,
                        // the opposite of the normals above.
                        d[axis] *= factor;
                        d = d.sqrMagnitude > 0f ? d.normalized : new Vector3(t.x, t.y, t.z);
                        t = new Vector4(d.x, d.y, d.z, t.w);
                    }
                    copy.T[i] = t;
                }
                // UVs are copied unchanged.
            }
            result = copy;
            // The clamped rise is returned, which can differ from the dH passed in when the shrink
            // was limited.
            return dH;
        }
        #endregion

        #region Diagnostics
        /// <summary>
        /// How far a tree standing <paramref name="baseY"/> above the root, <paramref name="height"/> tall, must grow
        /// so its top follows the squashed forest.
        /// </summary>
        internal static float TreeShift(float baseY, float height, float dH)
        {
            // The tree's base is unsquashed, its height is added, the top is squashed again, and
            // the shift is what moves that top. The result is rounded to sixteenths.
            return Round16(ForestSquash(ForestUnsquash(baseY, dH) + height, dH) - baseY - height);
        }

        /// <summary>A height delta in units, rounded to quarters; 0 when <paramref name="perUnit"/> is not positive.</summary>
        internal static float TrunkUnits(float worldShift, float perUnit)
        {
            if (!(perUnit > 0f)) return 0f;
            // Example: shift 1.3 at 0.5 per unit is 2.6 units, which rounds to 2.5.
            return Mathf.Round(worldShift / perUnit / 0.25f) * 0.25f;
        }

        /// <summary>Fingerprints a trunk mesh by its name, its vertex count and each vertex's position along the axis in sixteenths.</summary>
        internal static uint PrintOf(TreeMesh mesh, int axis)
        {
            uint hash = Print(new object[] { mesh?.Name ?? "", mesh?.V?.Length ?? 0 });
            if (mesh?.V != null)
                foreach (Vector3 v in mesh.V) hash = Fold(hash, Mathf.RoundToInt(v[axis] * 16f));
            return hash;
        }
        #endregion

        #region Disk mesh read
        /// <summary>
        /// A trunk mesh read by name from the game's shared asset file, cached. A failed read is retried until it has
        /// failed three times; after that the miss is cached too.
        /// </summary>
        internal static TreeMesh DiskTree(string name, long known)
        {
            if (DiskTrees.TryGetValue(name, out TreeMesh done)) return done;
            TreeMesh result = null;
            // The known id is used only if it names this mesh; otherwise the mesh is found by name.
            try
            {
                // Falls back to the game's data folder when no root is set, so the shared asset
                // file resolves relative to it.
                if (string.IsNullOrEmpty(FinalAscentDiskFile.Root)) FinalAscentDiskFile.Root = UnityEngine.Application.dataPath;
                FinalAscentDiskFile shared = FinalAscentDiskFile.Get(TreeFile);
                long pid = MeshNamed(shared, name, known);
                if (pid != 0) result = DecodeTree(shared, pid);
            }
            catch (Exception e)
            {
                // Attempts are counted, not latched: a transient failure must not lose the mesh for good.
                DiskFailed.TryGetValue(name, out int tries);
                DiskFailed[name] = ++tries;
                Plugin.Log?.LogWarning(string.Format("{0} Grow: trunk mesh '{1}' could not be read from disk ({2}/{3}): {4}", Tag, name, tries, 3, e.Message));
                // Below three failures nothing is cached, so the next call reads the disk again.
                // On the third failure the null result falls through and is cached for good.
                if (tries < 3) return null;  // transient - leave it uncached, the next tile retries
            }
            // A mesh that is not found or cannot be decoded is cached as null as well, so it is
            // never searched for again.
            DiskTrees[name] = result;
            return result;
        }

        private static long MeshNamed(FinalAscentDiskFile file, string name, long known)
        {
            // 43 is the Mesh class id.
            if (known != 0 && file.Objects.TryGetValue(known, out FinalAscentDiskFile.Entry issued)
                && issued.ClassId == 43
                && FinalAscentDiskData.S(file.ReadHead(known, "m_Name"), "m_Name") == name) return known;
            // The name map is built once, from the first file it is given, and reused on every
            // later call.
            if (_meshIds == null)
            {
                var map = new Dictionary<string, long>(StringComparer.Ordinal);
                var ids = new List<long>();
                foreach (KeyValuePair<long, FinalAscentDiskFile.Entry> pair in file.Objects)
                    if (pair.Value.ClassId == 43) ids.Add(pair.Key);
                // Ids are sorted so that when several meshes share a name, the lowest id wins on
                // every run.
                ids.Sort();
                foreach (long pid in ids)
                {
                    string meshName = FinalAscentDiskData.S(file.ReadHead(pid, "m_Name"), "m_Name");
                    if (meshName != null && !map.ContainsKey(meshName)) map[meshName] = pid;   // first carrier wins
                }
                _meshIds = map;
            }
            return _meshIds.TryGetValue(name, out long found) ? found : 0L;
        }

        private static TreeMesh DecodeTree(FinalAscentDiskFile file, long pid)
        {
            Dictionary<string, object> mesh = file.Read(pid);
            // Compressed meshes are not decoded; null means the trunk is left as it is.
            if (FinalAscentDiskData.I(mesh, "m_MeshCompression") != 0) return null;
            Dictionary<string, object> vd = FinalAscentDiskData.Map(mesh, "m_VertexData");
            int count = (int)FinalAscentDiskData.L(vd, "m_VertexCount");
            object[] channels = FinalAscentDiskData.List(vd, "m_Channels");
            byte[] data = FinalAscentDiskData.Bytes(vd, "m_DataSize");
            // An empty inline buffer means the vertex bytes live in the resource stream named by
            // m_StreamData, at its offset and size.
            if (data.Length == 0)   // stream-backed: the vertex data lives in a resource stream
            {
                Dictionary<string, object> stream = FinalAscentDiskData.Map(mesh, "m_StreamData");
                data = FinalAscentDiskFile.Stream(FinalAscentDiskData.S(stream, "path"), FinalAscentDiskData.L(stream, "offset"), FinalAscentDiskData.L(stream, "size"));
            }
            if (count == 0) return null;
            int streams = 0;
            foreach (object ch in channels)
                if ((FinalAscentDiskData.I(ch, "dimension") & 0xF) > 0) streams = Math.Max(streams, FinalAscentDiskData.I(ch, "stream") + 1);
            int[] stride = new int[streams], offset = new int[streams];
            int acc = 0;
            for (int s = 0; s < streams; s++)
            {
                // A stream's stride is the sum of its used channels' sizes; a channel whose low
                // four dimension bits are zero takes no space.
                foreach (object ch in channels) if ((FinalAscentDiskData.I(ch, "dimension") & 0xF) > 0 && FinalAscentDiskData.I(ch, "stream") == s) stride[s] += (FinalAscentDiskData.I(ch, "dimension") & 0xF) * FormatBytes[FinalAscentDiskData.I(ch, "format")];
                offset[s] = acc;
                acc += count * stride[s];
                // Each vertex stream starts on a 16-byte boundary. Example: 10 vertices at stride
                // 12 end at 120, so the next stream starts at 128.
                acc = (acc + 15) & ~15;
            }
            TreeMesh result = new TreeMesh { Name = FinalAscentDiskData.S(mesh, "m_Name") };
            // Channel order is fixed: 0 position, 1 normal, 2 tangent, 3 color, 4 and up UV sets.
            // At most 8 are read, so the UV index c - 4 stays within 0..3.
            for (int c = 0; c < channels.Length && c < 8; c++)
            {
                int dim = FinalAscentDiskData.I(channels[c], "dimension") & 0xF;
                if (dim == 0) continue;
                int s = FinalAscentDiskData.I(channels[c], "stream");
                float[] values = DecodeChannel(data, offset[s], stride[s], FinalAscentDiskData.I(channels[c], "offset"), FinalAscentDiskData.I(channels[c], "format"), dim, count);
                switch (c)
                {
                    case 0: result.V = Vectors3(values, dim, count); break;
                    case 1: result.N = Vectors3(values, dim, count); break;
                    case 2: result.T = Vectors4(values, dim, count); break;
                    case 3:
                        Vector4[] colors = Vectors4(values, dim, count);
                        result.C = new Color[count];
                        for (int i = 0; i < count; i++) result.C[i] = new Color(colors[i].x, colors[i].y, colors[i].z, colors[i].w);
                        break;
                    default:
                        Vector2[] uv = new Vector2[count];
                        for (int i = 0; i < count; i++) uv[i] = new Vector2(values[i * dim], dim > 1 ? values[i * dim + 1] : 0f);
                        result.Uv[c - 4] = uv;
                        break;
                }
            }
            if (result.V == null) return null;
            bool wide = FinalAscentDiskData.I(mesh, "m_IndexFormat") != 0;
            byte[] buffer = FinalAscentDiskData.Bytes(mesh, "m_IndexBuffer");
            int width = wide ? 4 : 2;
            foreach (object sub in FinalAscentDiskData.List(mesh, "m_SubMeshes"))
            {
                // Any submesh that is not a triangle list rejects the whole mesh, because the
                // stretched copy keeps only triangle indices.
                if (FinalAscentDiskData.I(sub, "topology") != 0) return null;      // triangle lists only
                // firstByte is a byte offset, turned here into an index position by dividing by
                // the index width of 2 or 4 bytes.
                int first = (int)(FinalAscentDiskData.L(sub, "firstByte") / width);
                int indexCount = (int)FinalAscentDiskData.L(sub, "indexCount");
                int baseVertex = (int)FinalAscentDiskData.L(sub, "baseVertex");
                int[] tris = new int[indexCount];
                for (int i = 0; i < indexCount; i++)
                {
                    int p = (first + i) * width;
                    // 16-bit indices are read unsigned so values above 32767 stay positive;
                    // baseVertex is added so each triangle addresses the shared vertex array
                    // directly.
                    tris[i] = (wide ? BitConverter.ToInt32(buffer, p) : BitConverter.ToUInt16(buffer, p)) + baseVertex;
                }
                result.Sub.Add(tris);
            }
            return result;
        }

        /// <summary>Decodes one vertex channel into floats by its vertex format.</summary>
        private static float[] DecodeChannel(byte[] data, int start, int stride, int offset, int format, int dim, int count)
        {
            float[] values = new float[count * dim];
            int bytes = FormatBytes[format];
            for (int i = 0; i < count; i++)
            {
                int at = start + i * stride + offset;
                for (int d = 0; d < dim; d++)
                {
                    int p = at + d * bytes;
                    float value;
                    switch (format)
                    {
                        case 0: value = BitConverter.ToSingle(data, p); break;
                        case 1: value = HalfToFloat(BitConverter.ToUInt16(data, p)); break;
                        case 2: value = data[p] / 255f; break;
                        // Signed normalised values clamp at -1, so both -128 and -127 decode to
                        // -1.
                        case 3: value = Math.Max((sbyte)data[p] / 127f, -1f); break;
                        case 4: value = BitConverter.ToUInt16(data, p) / 65535f; break;
                        // The same clamp for 16-bit signed normalised values: -32768 decodes to
                        // -1.
                        case 5: value = Math.Max(BitConverter.ToInt16(data, p) / 32767f, -1f); break;
                        // Formats 6 and up are integer formats, returned as raw values without
                        // normalising.
                        case 6: value = data[p]; break;
                        case 7: value = (sbyte)data[p]; break;
                        case 8: value = BitConverter.ToUInt16(data, p); break;
                        case 9: value = BitConverter.ToInt16(data, p); break;
                        case 10: value = BitConverter.ToUInt32(data, p); break;
                        default: value = BitConverter.ToInt32(data, p); break;
                    }
                    values[i * dim + d] = value;
                }
            }
            return values;
        }

        private static float HalfToFloat(ushort h)
        {
            int sign = (h >> 15) & 1, exponent = (h >> 10) & 0x1F, fraction = h & 0x3FF, bits;
            if (exponent == 0)
            {
                // A zero exponent with a zero fraction is signed zero.
                if (fraction == 0) bits = sign << 31;
                else
                {
                    // A subnormal half is normalised: the fraction shifts left until its hidden
                    // bit appears, and the exponent drops once per shift.
                    exponent = 1;
                    while ((fraction & 0x400) == 0) { fraction <<= 1; exponent--; }
                    fraction &= 0x3FF;
                    // 112 is the difference between the float bias 127 and the half bias 15.
                    bits = (sign << 31) | ((exponent + 112) << 23) | (fraction << 13);
                }
            }
            else if (exponent == 31) bits = (sign << 31) | 0x7F800000 | (fraction << 13);
            else bits = (sign << 31) | ((exponent + 112) << 23) | (fraction << 13);
            return BitConverter.ToSingle(BitConverter.GetBytes(bits), 0);
        }

        private static Vector3[] Vectors3(float[] v, int dim, int count)
        {
            Vector3[] result = new Vector3[count];
            for (int i = 0; i < count; i++)
                result[i] = new Vector3(v[i * dim], dim > 1 ? v[i * dim + 1] : 0f, dim > 2 ? v[i * dim + 2] : 0f);
            return result;
        }

        private static Vector4[] Vectors4(float[] v, int dim, int count)
        {
            Vector4[] result = new Vector4[count];
            for (int i = 0; i < count; i++)
                result[i] = new Vector4(v[i * dim], dim > 1 ? v[i * dim + 1] : 0f,
                    dim > 2 ? v[i * dim + 2] : 0f, dim > 3 ? v[i * dim + 3] : 1f);
            return result;
        }

        /// <summary>Stretches the trees under a layout's segment by the chain's growth and logs a fingerprint of the result.</summary>
        private static void ForestTrees(ChainInstance place, ForestLayout lay, string[] names)
        {
            float dH = place.Grow.y;
            Transform root = place.Root.transform;
            Transform segment = root.Find(lay.Segment);
            if (segment == null || dH == 0f) return;
            float anchor = root.position.y;
            var meshes = new Dictionary<string, Mesh>(StringComparer.Ordinal);
            int n = 0, trunks = 0, skipped = 0;
            uint print = Print(new object[] { lay.Kind, dH });
            // Active-gated: inactive spawners are left alone.
            foreach (PropSpawner spawner in segment.GetComponentsInChildren<PropSpawner>(true))
            {
                // Each spawner is checked up to the root, so a spawner is skipped when any
                // ancestor is inactive itself.
                if (!ActiveUnder(spawner.transform, root)) continue;
                if (!TreeSpawner(spawner.transform, names)) continue;
                foreach (Transform piece in spawner.transform)
                {
                    n++;
                    float shift;
                    // Growth moves every tree by dH; only shrinking uses TreeShift, which follows
                    // the squash.
                    if (dH > 0f) shift = dH;
                    else
                    {
                        float aboveBase = piece.position.y - anchor;
                        float height = TopOf(piece) - piece.position.y;
                        shift = TreeShift(aboveBase, height, dH);
                    }
                    if (shift == 0f) continue;
                    if (StretchTree(piece, shift, meshes, out uint fingerprint)) { trunks++; print = Print(new object[] { print, fingerprint }); }
                    else skipped++;
                }
            }
            LogPrint(place, string.Format("trees {0} trunks {1} skipped {2} meshes {3}", n, trunks, skipped, meshes.Count), print);
        }

        /// <summary>True while every object from <paramref name="part"/> up to, not including, <paramref name="root"/> is active itself.</summary>
        private static bool ActiveUnder(Transform part, Transform root)
        {
            // Only activeSelf is checked, and the walk stops at root without checking it.
            for (Transform t = part; t != null && t != root; t = t.parent)
                if (!t.gameObject.activeSelf) return false;
            return true;
        }

        /// <summary>True for a clone, a spawner piece, or a part carrying its own generation step.</summary>
        private static bool Packed(Transform part)
        {
            string plain = FinalAscentNames.Plain(part.name);
            // Name suffixes are matched after Plain, so a copy's "~n" does not hide them.
            return plain.EndsWith("(Clone)", StringComparison.Ordinal) || plain.EndsWith(" (spawner)", StringComparison.Ordinal)
                || part.GetComponent<LevelGenStep>() != null;
        }
        #endregion
    }
}
