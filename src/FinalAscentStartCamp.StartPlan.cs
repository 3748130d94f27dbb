/*
 * Builds the start plateau of a placement and the plans it rests on. Place takes the received
 * spec, or measures one (falling back to flat ground), and decodes it into a Field. PlanField then
 * fills that Field with the join, path, ponds, landmarks, kit and mounds. The ground is shaped
 * from it, and each placer adds pieces under its own group inside a holder that stays inactive
 * until building ends. Static state links the steps: the keep-out list on the Field, PathPlans,
 * _water, the _mark* fields, Camp0Plans, Footprint, Holder and _line. A StartPrint collects
 * quantized heights and style values into a fingerprint, which is stored with the line and
 * compared against a received one.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentStartCamp
    {
        /// <summary>Builds the start spot for the placement: takes the received line or
        /// measures (falling back to flat ground at the predecessor's camp), shapes and lays
        /// the plateau, places kit, path, landmarks, layers, scatter and vines under one
        /// holder, then wakes it and returns the log line with the fingerprint.</summary>
        private static string Place(ChainInstance place)
        {
            FinalAscentStartBudget.Begin();
            // Pushes pending transform changes into the physics scene so the raycasts and overlaps
            // used while measuring see current positions.
            Physics.SyncTransforms();
            Vector3 entry = FinalAscentChain.StartEntry();
            char letter = FinalAscentChain.LetterOf(place.Kind);
            string source = "from the package";
            // A received spec comes from the package; when it is null this machine measures the
            // spot itself.
            string spec = _received;
            if (spec == null)
            {
                if (FinalAscentDelivery.ClientMode)
                    Plugin.Log.LogWarning(Tag + " Start spot: no measuring field in the package - this machine measures itself, the spot may differ from the host.");
                string measured = null;
                string fallbackWhy = "";
                try { measured = Measure(place, entry, letter, out fallbackWhy); }
                catch (Exception e)
                {
                    measured = null;
                    fallbackWhy = "measuring failed: " + e.Message;
                    Plugin.Log.LogError(Tag + " Start spot: measuring failed: " + e);
                }
                finally { PlateRoots.Clear(); }
                source = measured != null ? "measured" : "flat at the predecessor's camp (" + fallbackWhy + ")";
                // A spec this machine made itself gets the divergence part "-", meaning there is
                // no received print to keep.
                spec = (measured ?? Flat(entry, letter)) + "|-";
            }
            // Splits at the last '|': "L|P" gives line "L" and divergence "P". With no '|', or a
            // '|' only at index 0, the whole spec becomes the line and the divergence is "-".
            int cut = spec.LastIndexOf('|');
            string line = cut > 0 ? spec.Substring(0, cut) : spec;
            string div = cut > 0 ? spec.Substring(cut + 1) : "-";
            Field f = Decode(line, letter);
            // An unreadable line, or one for another biome, is replaced by the flat line at the
            // entry and decoded again.
            if (f == null)
            {
                Plugin.Log.LogWarning(Tag + " Start spot: measuring field unreadable or for another biome - flat at the predecessor's camp.");
                line = Flat(entry, letter);
                div = "-";
                source = "flat (line unreadable)";
                f = Decode(line, letter);
            }
            FinalAscentStartPool.Check(f.Tail);
            FinalAscentSpawnZero.SetZero(f.Anchor.y, "start spot (" + source + ")");
            // Fills every plan on the Field and returns the placement seed, which Shape, Scatter
            // and the spawn points also use so they all draw from one stream.
            uint seed = PlanField(f, place);
            System.Diagnostics.Stopwatch built = System.Diagnostics.Stopwatch.StartNew();
            Form m = Shape(f, seed);
            PlateauPlot plot = f.Plot;
            plot.M = m;
            var print = new StartPrint();
            // Folds the shaped ground into the print column by column. Each defined corner height
            // is stored in sixteenths of a metre (12.34 gives round(197.44) = 197). The front z is
            // added when the column is snapped or banked, and the bank end only when banked. NaN
            // corners are skipped, so unlaid ground adds nothing.
            for (int i = 0; i <= f.Nx; i++)
            {
                for (int k = 0; k <= f.Nz; k++)
                    if (!float.IsNaN(m.Corner[i, k])) print.Add('g', Mathf.RoundToInt(m.Corner[i, k] * 16f));
                // A BankEnd of negative infinity marks a column without a shore bank.
                bool bank = !float.IsNegativeInfinity(m.BankEnd[i]);
                if (m.Snap[i] >= 0 || bank) print.Add('g', Mathf.RoundToInt(m.FrontZ[i] * 16f));
                if (bank) print.Add('g', Mathf.RoundToInt(m.BankEnd[i] * 16f));
            }
            GameObject ground = GroundOf(place);
            // The dome's own start ground first; otherwise the terrain layer's ground, on stone
            // the map layer's first, the sand last.
            Material look = DomeGround(place);
            if (look == null)
            {
                Material terrainLook = FinalAscentGapFill.GroundMaterial(place.Terrain, TerrainLayer)
                    ?? FinalAscentGapFill.GroundMaterial(ground, TerrainLayer);
                Material mapLook = FinalAscentGapFill.GroundMaterial(place.Terrain, MapLayer)
                    ?? FinalAscentGapFill.GroundMaterial(ground, MapLayer);
                // Stone ground prefers the map layer's material and other ground prefers the
                // terrain layer's; each falls back to the other, and the sand comes last.
                look = (f.Stone ? mapLook ?? terrainLook : terrainLook ?? mapLook) ?? _sand;
            }
            // Style values go into the print after the heights, so the fingerprint depends on this
            // order.
            FoldStyle(print, f, look);
            var hold = new GameObject("FA_StartCamp");
            // Kept inactive while children are added, so their components do not run Awake or
            // OnEnable on a half-built spot.
            hold.SetActive(false);
            hold.transform.SetParent(place.Terrain.transform, worldPositionStays: true);
            Holder = hold.transform;
            Vector3 anchor = f.Anchor;
            // Moves everything laid out for the vanilla bed (wreck, photographs, hull boxes, spawn
            // points) to the new anchor.
            Vector3 shift = anchor - VanillaBed;
            int repaired = 0, planted = 0, rocks = 0, plants = 0;
            string apron = "", lips = "", covered = "";
            // A failure anywhere in here is logged and the build goes on with whatever was already
            // placed; the holder is still activated below.
            try
            {
                var kitGroup = NewGroup(hold.transform, "FA_StartKit");
                if (_wreck != null)
                {
                    _wreck.SetParent(hold.transform, worldPositionStays: true);
                    _wreck.position += shift;
                    // The count returned here is reported as the wobble parts adjusted.
                    repaired = ShiftPhotographs(_wreck, shift);
                }
                else NewGroup(hold.transform, "FA_NoWreck");
                var groundGroup = NewGroup(hold.transform, "FA_StartGround");
                var landmarkGroup = NewGroup(hold.transform, "FA_StartLandmarks");
                var lakeGroup = NewGroup(hold.transform, "FA_StartLayers");
                var scatterGroup = NewGroup(hold.transform, "FA_StartScatter");
                var styleGroup = NewGroup(hold.transform, "FA_StartStyle");
                NewGroup(hold.transform, ModGroupName);
                var vineGroup = NewGroup(hold.transform, "FA_StartVines");
                // The plot gets the holder, an empty spot set and the shared print before any
                // placer runs.
                plot.Holder = hold.transform;
                plot.Spots = new FinalAscentStartSpots();
                plot.Print = print;
                // Cleared before the ground is laid and filled again after activation below.
                Footprint.Clear();
                // Without any material no triangles, apron or edges are laid, but water still is.
                planted = look != null ? Lay(f, m, groundGroup, look) : 0;
                apron = f.Stone && look != null ? LavaApron(f, ground, groundGroup, look) : "";
                if (look != null) LayEdges(f, m, groundGroup, look);
                LayWater(f, m, groundGroup);
                WreckBox(shift, out plot.HullMin, out plot.HullMax);
                plot.HullParts = HullOf(shift);
                // The planned keep-out spots become hard spots of the plot.
                foreach (Spot spot in f.KeepOut)
                {
                    Spot hard = spot;
                    hard.Hard = true;
                    plot.Spots.Add(hard);
                }
                // Group is switched before each placer so its objects land under their own child.
                // The order is kit, path, landmarks, layers, style features, scatter, style
                // dressing, then vines.
                plot.Group = kitGroup;
                PlaceKit(plot);
                plot.Group = scatterGroup;
                PlacePath(plot);
                plot.Group = landmarkGroup;
                PlaceLandmarks(plot);
                plot.Group = lakeGroup;
                bool ledge = false;
                // PlaceLayers reports a ledge through this flag, and Scatter takes it as input.
                PlaceLayers(plot, ref ledge);
                plot.Group = styleGroup;
                f.Style.Features(plot);
                rocks = Scatter(f, m, place, scatterGroup, seed, plot.Spots, print, ledge,
                    out plants, out lips, out covered);
                plot.Group = styleGroup;
                f.Style.Dress(plot);
                plot.Group = vineGroup;
                // A vine planning failure is logged on its own so it does not stop the shading and
                // log line after it.
                try { FinalAscentStartVines.Place(plot); }
                catch (Exception e)
                {
                    Plugin.Log.LogError(Tag + " Start spot: planning the vines failed: " + e);
                }
                FinalAscentStartBudget.Shade(plot, 72f);
                Plugin.Log.LogInfo(Tag + " " + FinalAscentStartCopy.Line());
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(Tag + " Start spot: building the plateau failed, finishing with what stands: " + e);
            }
            // Activation happens even after a build failure, and the waking steps below need an
            // active holder.
            hold.SetActive(true);
            try { FinalAscentStartVines.Wake(); } catch (Exception e)
            { Plugin.Log.LogError(Tag + " Start spot: stringing the vines failed: " + e.Message); }
            try { WakeWater(plot); WakeLandmarks(plot); }
            catch (Exception e) { Plugin.Log.LogError(Tag + " Start spot: waking water and landmarks failed: " + e.Message); }
            // The parking object is destroyed once the spot stands, and the reference is cleared
            // so this never runs twice on it.
            if (_parking != null) { Object.Destroy(_parking); _parking = null; }
            // Syncs again so the newly active colliders are visible to the spawn point placement.
            Physics.SyncTransforms();
            Anchor = anchor;
            // The footprint's four corners: the near edge at Z0 sits at floor plus lift, the far
            // edge at Zf at the floor. The crest points are added after them.
            Footprint.Add(new Vector3(f.X0, f.Floor + f.Lift, f.Z0));
            Footprint.Add(new Vector3(f.Right, f.Floor + f.Lift, f.Z0));
            Footprint.Add(new Vector3(f.X0, f.Floor, f.Zf));
            Footprint.Add(new Vector3(f.Right, f.Floor, f.Zf));
            CrestFootprint(f, Footprint);
            // Set before the spawn points and ambience, which run after the spot counts as active.
            _active = true;
            int points = 0;
            // Points stays 0 when placing throws, and the log line reports that.
            try { points = PlaceSpawnPoints(f, shift, seed, hold.transform, print); }
            catch (Exception e) { Plugin.Log.LogError(Tag + " Start spot: placing the spawn points failed: " + e); }
            string ambience;
            try
            {
                AudioSource steam = null;
                // May hand back a landmark's steam source, which the ambience then uses.
                LandmarkSound(plot, ref steam);
                ambience = FinalAscentStartAmbience.Lend(place, hold.transform, anchor, steam);
            }
            catch (Exception e)
            {
                ambience = "ambience not lent (" + e.Message + ")";
            }
            hold.AddComponent<FinalAscentStartFrames>();
            try { AddStartMood(place, hold, f.Zf); }
            catch (Exception e) { Plugin.Log.LogError(Tag + " Start spot: adding the start mood failed: " + e); }
            Plugin.Log.LogInfo(Tag + " " + FinalAscentStartBudget.Line(built.Elapsed.TotalSeconds));
            Plugin.Log.LogInfo(Tag + " " + FinalAscentStartPool.ScaleLine());
            // The line keeps a received divergence part; a measured one ("-") carries this build's print.
            string shaped = print.Text();
            // A received divergence part is kept as is; "-" is replaced by this build's print.
            // Received "P" gives "line|P", and measured gives "line|" plus the new fingerprint.
            _line = line + "|" + (div == "-" ? shaped : div);
            string compare = StartPrint.Compare(div, shaped);
            // The result is the log line for the caller. The KB figure uses integer division, so a
            // 1500-character line shows as 1.
            return source + ", " +
                String.Format("floor {0:F1} (camp before {1:F1})", f.Floor, entry.y) +
                (f.LiftQ > 0 ? String.Format(", start {0:F1} higher above lava/Gloom fog, descent {1:F0} m", f.Lift, f.Run) : "") +
                GloomNote(f, m, place) +
                string.Format(", first ground row z {0} (camp z {1:F0}), ", f.Zf, entry.z) +
                String.Format("plateau x {0}..{1:F0} z {2}..{3}, {4} cells ({5} of {6} columns on the biome ground, ", f.X0, f.Right, f.Z0, f.Zf, m.Cells, m.Joined, f.Nx + 1) +
                String.Format("{0} on the measured edge{1}), ", m.Rimmed, f.Plates ? ", on the slab table" : "") +
                (float.IsNaN(f.WaterTop) ? "" : String.Format("water y {0:F1} from z {1:F1}, shore bank on {2} columns, ", f.WaterTop, f.WaterNear, m.Banked)) +
                String.Format("{0} triangles ({1}){2}, {3} mounds, {4} rocks and ", planted, look != null ? look.name : "no material", apron, f.Mounds.Length, rocks) +
                String.Format("{0} plants from {1}{2}{3}, ", plants, lips, covered, ModNote(place)) +
                String.Format("wreck moved by {0}, {1} wobble parts adjusted, {2} spawn points, ", FinalAscentBuilder.Fmt(shift), repaired, points) +
                String.Format("anchor {0}, {1}, line {2} KB, fingerprint {3}{4}.",
                    FinalAscentBuilder.Fmt(anchor), ambience, _line.Length / 1024, shaped, compare);
        }

        /// <summary>
        /// Fills the Field in a fixed order and returns the seed. The plot is created first because
        /// PlanWater and PlanLandmarks read f.Plot and stop early when it is null.
        /// </summary>
        private static uint PlanField(Field f, ChainInstance place)
        {
            f.Kind = place.Kind;
            f.Style = StartStyleOf(place);
            f.GloomLine = GloomLineOf(place);
            f.SpawnGroup = _spawnGroup;
            // The path ends at the center unless PlanJoin moves it, and PlanPath reads this value
            // as its End.
            f.PathEnd = f.Cx;
            f.FanCount = 0;
            uint seed = SeedOf(place);
            f.Plot = new PlateauPlot(f, seed, place);
            PlanJoin(f, seed);       // the path's end on the nearest smooth run
            PlanPath(f, seed);       // the hiker path over the band
            PlanWater(f, seed);      // ponds
            PlanLandmarks(f, seed);  // landmark slot and side grove
            PlanKit(f, seed);        // the fan and camp 0
            f.Mounds = MoundsOf(f, seed);
            return seed;
        }

        /// <summary>The start ground named by the first dome's solo data, found under the
        /// placement's root; null otherwise.</summary>
        private static Material DomeGround(ChainInstance place)
        {
            // Only the first dome of a placement whose solo data names a start ground gets one;
            // every other case returns null.
            string root = FinalAscentSolo.FirstDome(place) ? FinalAscentSolo.Of(place.Kind).StartGround : null;
            if (root == null) return null;
            Material m = FinalAscentSolo.MaterialUnder(place.Root, root);
            if (m == null) Plugin.Log.LogWarning(Tag + " Start spot: ground '" + root + "' of the " + place.Kind + " start not found under its root - usual ground lookup.");
            return m;
        }

        /// <summary>The planned gloom level of a citadel first dome: its start front, offset
        /// with the placement, 6 m down; NaN elsewhere.</summary>
        private static float GloomLineOf(ChainInstance place)
        {
            if (!FinalAscentSolo.FirstDome(place) || place.Kind != ChainKind.Citadel) return float.NaN;
            Vector3? front = FinalAscentSolo.Of(place.Kind).StartFront;
            if (!front.HasValue) return float.NaN;
            // Example: a start front at y 40 and a placement offset of y 10 give a gloom line at
            // 44.
            return front.Value.y + place.Offset.y - 6f;
        }

        /// <summary>
        /// Adds a note only when a gloom line is planned. It gives the gloom's current level (or
        /// "?" if it cannot be found), the planned line, and the lowest corner of any laid cell;
        /// with no laid cell that lowest stays positive infinity.
        /// </summary>
        private static string GloomNote(Field f, Form m, ChainInstance place)
        {
            if (float.IsNaN(f.GloomLine)) return "";
            float lowest = float.PositiveInfinity;
            for (int i = 0; i < f.Nx; i++)
            {
                for (int k = 0; k < f.Nz; k++)
                {
                    if (m.Laid[i, k])
                        lowest = Mathf.Min(lowest, Mathf.Min(Mathf.Min(m.Corner[i, k], m.Corner[i + 1, k]), Mathf.Min(m.Corner[i, k + 1], m.Corner[i + 1, k + 1])));
                }
            }
            Transform gloom = place.Root != null ? place.Root.transform.Find(RisingGloomPath) : null;
            LavaRising rising = gloom != null ? gloom.GetComponent<LavaRising>() : null;
            float level = rising != null && rising.lava != null ? rising.lava.transform.position.y : float.NaN;
            // Warns only when the gloom already sits more than 0.5 m over the plan, counting the
            // defined corners below it. Example: plan 44 and level 45 warn, level 44.3 does not.
            if (!float.IsNaN(level) && level > f.GloomLine + 0.5f)
            {
                int under = 0;
                for (int i = 0; i <= f.Nx; i++)
                {
                    for (int k = 0; k <= f.Nz; k++)
                        if (!float.IsNaN(m.Corner[i, k]) && m.Corner[i, k] < level) under++;
                }
                Plugin.Log.LogWarning(String.Format("{0} Start gloom: the rising gloom waits at y {1:F1}, {2:F1} over the planned {3:F1} - {4} plateau corner(s) lie under it.",
                    Tag, level, level - f.GloomLine, f.GloomLine, under));
            }
            return String.Format(", gloom waits at y {0} (planned {1:F1}), lowest ground y {2:F1}",
                float.IsNaN(level) ? "?" : level.ToString("F1"), f.GloomLine, lowest);
        }

        private static uint SeedOf(ChainInstance place)
        {
            // The key is built from the kind and the mod id when there is one, so the seed depends
            // only on the global seed, the kind and the mod id.
            string key = "start|" + place.Kind + (place.ModId != null ? "|" + place.ModId : "");
            return (uint)(FinalAscent.Seed ^ FinalAscentGeneration.StableHash(key));
        }

        private static float PathX(Field f, float z)
        {
            // Starts at the center, and the path's offset at this z is added to it.
            float x = f.Cx;
            PathOffset(f, z, ref x);
            return x;
        }

        /// <summary>The wreck parts' x/z boxes moved by the shift.</summary>
        private static Vector4[] HullOf(Vector3 shift)
        {
            var hull = new Vector4[WreckParts.Length];
            for (int i = 0; i < hull.Length; i++)
            {
                Vector4 part = WreckParts[i];
                // Each box keeps x values in components x and z and z values in y and w, so x gets
                // shift.x and y gets shift.z.
                hull[i] = new Vector4(part.x + shift.x, part.y + shift.z, part.z + shift.x, part.w + shift.z);
            }
            return hull;
        }

        private static Transform NewGroup(Transform holder, string name)
        {
            var group = new GameObject(name);
            // Passing false keeps the local pose, so each group sits at the holder's origin.
            group.transform.SetParent(holder, false);
            return group.transform;
        }

        /// <summary>Folds the biome, its relief, the style, the pool hashes, the ground
        /// material and the gloom line into the print.</summary>
        private static void FoldStyle(StartPrint print, Field f, Material look)
        {
            StartRelief relief = f.Relief;
            print.Add('y', (byte)f.Kind);
            foreach (float value in new float[] { relief.Hill, relief.Rough, relief.MoundMax, relief.RiseMin, relief.RiseMax, relief.RockMul })
                print.Add('y', Mathf.RoundToInt(value * 1000f));
            print.Add('y', relief.Mounds);
            print.Add('y', (byte)f.Style.Sides);
            print.Add('y', (int)FinalAscentStartPool.Hash);
            print.Add('y', (int)FinalAscentStartPool.PaintHash);
            // " (Instance)" is removed so an instanced copy hashes the same as its shared
            // material; no material hashes "-".
            print.Add('y', FinalAscentGeneration.StableHash(look != null ? look.name.Replace(" (Instance)", "") : "-"));
            // Added only when a gloom line exists, so prints from places without gloom do not
            // differ by a NaN.
            if (!float.IsNaN(f.GloomLine)) print.At('y', f.GloomLine);
        }

        /// <summary>The box the start spot may reach around its entry.</summary>
        internal static void Reach(Vector3 entry, float lowX, float highX, out Vector3 min, out Vector3 max)
        {
            // The x range is fixed around 0 and widened by lowX and highX, not taken relative to
            // entry.x. The z range runs from 124 m before the entry to 36 m past it, and y from
            // the lowest planned drop to the landmark height above the entry.
            min = new Vector3(-155.4f + lowX, entry.y - PlanDrop - SkirtStone, entry.z - 124f);
            max = new Vector3(155.4f + highX, entry.y + LandmarkTall, entry.z + 36f);
        }

        /// <summary>Logs the CheckReached prefix order once.</summary>
        private static void LogPatchOrder()
        {
            // The flag is set before reading, so even a failed read is logged only once.
            if (_orderLogged) return;
            _orderLogged = true;
            try
            {
                MethodBase target = AccessTools.Method(typeof(MountainProgressHandler), "CheckReached");
                Patches info = target != null ? Harmony.GetPatchInfo(target) : null;
                var prefixes = info != null && info.Prefixes != null ? new List<Patch>(info.Prefixes) : new List<Patch>();
                // Sorted by higher priority first, then by lower index on equal priority.
                prefixes.Sort((a, b) => a.priority != b.priority ? b.priority.CompareTo(a.priority) : a.index.CompareTo(b.index));
                var names = new List<string>();
                foreach (Patch patch in prefixes)
                {
                    Type owner = patch.PatchMethod != null ? patch.PatchMethod.DeclaringType : null;
                    // Uses the patch method's declaring type name, or the owner id when there is
                    // none.
                    names.Add(owner != null ? owner.Name : patch.owner);
                }
                Plugin.Log.LogInfo(Tag + " Harmony order CheckReached: " + (names.Count > 0 ? string.Join(", ", names) : "not patched") + ".");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(Tag + " Harmony order CheckReached unreadable: " + e.Message);
            }
        }

        /// <summary>Picks the smooth run of at least five columns nearest the center (ties by
        /// roll) and ends the path at the center when it lies well inside, else mid-run.</summary>
        private static void PlanJoin(Field f, uint seed)
        {
            bool[] smooth = SmoothPlan(f, seed);
            _runFrom = float.NaN;
            _runTo = float.NaN;
            float best = float.PositiveInfinity;
            int ties = 0;
            for (int i = 0; i <= f.Nx; i++)
            {
                // Starts a run only at its first smooth column, then extends end while the next
                // column is smooth.
                if (!smooth[i] || (i > 0 && smooth[i - 1])) continue;
                int end = i;
                while (end < f.Nx && smooth[end + 1]) end++;
                // A run counts only when end - i is at least 5, for example columns 3 to 8.
                if (end - i < 5) continue;
                float from = f.CornerX(i);
                float to = f.CornerX(end);
                // The gap is zero when the center lies inside the run, and otherwise its distance
                // to the nearer end.
                float gap = f.Cx < from ? from - f.Cx : f.Cx > to ? f.Cx - to : 0f;
                // A run at an equal gap replaces the best with a roll below 0.5. The tie counter
                // only advances on equal gaps, so each tie draws a fresh roll.
                if (gap < best || (gap == best && FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(seed, RunSalt, (uint)ties++), 0) < 0.5f))
                {
                    best = gap;
                    _runFrom = from;
                    _runTo = to;
                }
            }
            if (float.IsNaN(_runFrom))
            {
                f.PathEnd = f.Cx;
                return;
            }
            // The center counts as well inside with 16 m on both sides. Example: run x 10..40 with
            // center 20 has only 10 m on the left, so the path ends at 25.
            bool inside = f.Cx - _runFrom >= 16f && _runTo - f.Cx >= 16f;
            f.PathEnd = inside ? f.Cx : (_runFrom + _runTo) * 0.5f;
        }

        /// <summary>Plans the meandering path, its crest steps and gate, and keeps its line
        /// and gate posts free.</summary>
        private static void PlanPath(Field f, uint seed)
        {
            var plan = new PathPlan
            {
                From = f.Anchor.z + 20f,
                To = f.Zf - 24f,
                Start = f.Cx,
                End = f.PathEnd,
                Wave = seed ^ SaltMeander,
                CrestWave = seed ^ SaltCrest
            };
            uint meander = FinalAscentSummitScree.Mix(seed, SaltMeander, 0u);
            plan.Direction = FinalAscentStartRelief.Pick(FinalAscentSummitScree.Roll(meander, 0));
            plan.Ox = SkirtStone * FinalAscentSummitScree.Roll(meander, 1);
            plan.Oz = SkirtStone * FinalAscentSummitScree.Roll(meander, 2);
            // Two or three crest steps. CrestLow is max(9, 2.5 × (steps + 1)), which gives 9 for
            // two steps and 10 for three.
            plan.Steps = FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(seed, SaltCrest, 0u), 0) < 0.5f ? 2 : 3;
            plan.CrestLow = Mathf.Max(9f, 2.5f * (plan.Steps + 1));
            plan.CrestHigh = Mathf.Min(CrestMax, CrestRiserMax * (plan.Steps + 1));
            StartLandmark mark = f.Style != null ? f.Style.Landmark : null;
            // A gate is planned unless a paired landmark will stand, meaning one exists, is
            // paired, and landmarks are on for this kind.
            plan.Gate = mark == null || !mark.Pair || !FinalAscentStartStyles.LandmarksOn.Contains(f.Kind);
            // Any older plan for this field is replaced before the keep-out spots are computed
            // with PathX.
            PathPlans.Remove(f);
            PathPlans.Add(f, plan);
            _pathField = f;
            _pathLast = plan;
            // KeepFrom and KeepTo bracket this path's spots in the keep-out list.
            plan.KeepFrom = f.KeepOut.Count;
            // A hard spot of radius 4 every 3 m along the path, up to the first ground row, keeps
            // the line free.
            for (int i = 0; plan.From + i * 3f <= f.Zf; i++)
            {
                float z = plan.From + i * 3f;
                f.KeepOut.Add(new Spot { X = PathX(f, z), Z = z, R = 4f, Rock = false, Hard = true });
            }
            if (plan.Gate)
            {
                uint gate = FinalAscentSummitScree.Mix(seed, SaltGate, 0u);
                plan.GateZ = f.Zf - 20f;
                // Each gate post stands 7 to 10 m to its side of the path at GateZ and keeps a 5 m
                // radius free.
                plan.GateLeft = 7f + 3f * FinalAscentSummitScree.Roll(gate, 0);
                plan.GateRight = 7f + 3f * FinalAscentSummitScree.Roll(gate, 1);
                float x = PathX(f, plan.GateZ);
                f.KeepOut.Add(new Spot { X = x - plan.GateLeft, Z = plan.GateZ, R = 5f, Rock = true, Hard = true });
                f.KeepOut.Add(new Spot { X = x + plan.GateRight, Z = plan.GateZ, R = 5f, Rock = true, Hard = true });
            }
            plan.KeepTo = f.KeepOut.Count;
        }

        private static void PathOffset(Field f, float z, ref float x)
        {
            PathPlan plan = PathOf(f);
            // Short of From there is no offset, and past To the full shift End − Start applies.
            if (plan == null || z <= plan.From) return;
            if (z >= plan.To)
            {
                x += plan.End - plan.Start;
                return;
            }
            // Example: From 20, To 100 and z 60 give t 0.5, and noise is sampled 2.5 units along
            // the chosen direction.
            float t = (z - plan.From) / (plan.To - plan.From);
            float along = (z - plan.From) / 16f;
            float noise = FinalAscentSummitScree.Noise(plan.Ox + FinalAscentStartRelief.DirX(plan.Direction) * along,
                plan.Oz + FinalAscentStartRelief.DirZ(plan.Direction) * along, plan.Wave);
            // The swing is clamped to ±1, so the meander adds at most 6 m times its envelope on
            // top of the eased shift.
            float swing = Mathf.Clamp(1.5f * (2f * noise - 1f), -1f, 1f);
            x += (plan.End - plan.Start) * FinalAscentSummitScree.Smooth(t)
                + 6f * swing * FinalAscentSummitScree.Smooth(2f * t) * FinalAscentSummitScree.Smooth(2f - 2f * t);
        }

        /// <summary>Reads the water planes and band, then plans the style's ponds (none on mod
        /// ground that runs in the frame's own style).</summary>
        private static void PlanWater(Field f, uint seed)
        {
            var plan = new WaterPlan { Of = f };
            // Stored before the early returns, so the planes and band are always read even when no
            // ponds are planned.
            _water = plan;
            WaterReadPlanes(f, plan);
            WaterReadBand(f, plan);
            StartPond ponds = f.Style != null ? f.Style.Ponds : null;
            PlateauPlot plot = f.Plot;
            if (ponds == null || plot == null || ponds.Max < 1) return;
            if (plot.Place != null && plot.Place.ModId != null && object.ReferenceEquals(f.Style, FinalAscentStartStyles.Of(f.Style.Kind)))
            {
                plan.Why = "mod ground in the frame's style";
                return;
            }
            // A style salt of zero is replaced by one of two defaults chosen by the ice flag.
            uint salt = ponds.Salt != 0u ? ponds.Salt : ponds.Ice ? 24322u : 24321u;
            int max = Mathf.Min(ponds.Max, 3);
            int min = Mathf.Clamp(ponds.Min, 0, max);
            // Picks a count between min and max, capped at 3. Example: min 1, max 3 and roll 0.9
            // give 1 + min(2, 2) = 3, and the Min keeps a roll of 1 from going past max.
            plan.Wanted = min + Mathf.Min((int)(plot.Roll(salt, 0, 0) * (max - min + 1)), max - min);
            for (int i = 0; i < plan.Wanted; i++)
                PlanPond(f, plot, plan, ponds, salt, i, seed);
        }

        /// <summary>Picks the landmark side and slot, keeps scanned discs free and plans the
        /// landmark (or its fallback near a twin) and the side grove.</summary>
        private static void PlanLandmarks(Field f, uint seed)
        {
            _markField = f;
            // All landmark state is reset, so nothing carries over from an earlier field.
            MarkSlots.Clear();
            MarkPads.Clear();
            MarkPlaced.Clear();
            MarkOwn.Clear();
            _markScan = MarkReadScan(f.Tail);
            _markHeld = false;
            _markTwin = false;
            _markSlotText = null;
            PlateauPlot plot = f.Plot;
            FinalAscentStartStyle style = f.Style;
            _markMod = false;
            if (plot == null || style == null) return;
            // Rolls the side of the landmark: -1 for left, 1 for right. The side grove goes on the
            // other side.
            _markSide = plot.Roll(MarkSaltSide, 0, 0) < 0.5f ? -1 : 1;
            if (_markScan != null)
            {
                // Each scanned disc carries x, z and radius in x, y and z.
                foreach (Vector3 disc in _markScan.Discs)
                    f.KeepOut.Add(new Spot { X = disc.x, Z = disc.y, R = disc.z, Hard = true });
            }
            _markMod = plot.Place != null && plot.Place.ModId != null && object.ReferenceEquals(style, FinalAscentStartStyles.Of(style.Kind));
            // Mod ground in the frame's own style gets no landmark or grove, but its scanned discs
            // still stay free.
            if (_markMod) return;
            StartLandmark mark = style.Landmark ?? (MarkTestOn ? MarkTest : null);
            if (mark != null && mark.Twin != null && _markScan != null)
            {
                int near = mark.Twin == "oasis" ? _markScan.Oasis : mark.Twin == "onsen" ? _markScan.Onsen : -1;
                // When the scan finds the twin nearer than MarkTwinNear, the fallback mark is used
                // and the twin flag is set.
                if (near >= 0 && near < MarkTwinNear)
                {
                    mark = mark.Fallback;
                    _markTwin = true;
                }
            }
            // A landmark is held back for kinds where landmarks are off, but its slot is still
            // computed for the log text.
            if (mark != null && !FinalAscentStartStyles.LandmarksOn.Contains(f.Kind))
            {
                mark = null;
                _markHeld = true;
            }
            // The slot range comes from the planned mark or, when it is held back, from the
            // style's landmark.
            StartLandmark ranged = mark ?? style.Landmark;
            float inner, outer, zLow, zHigh, zBase;
            MarkRanges(f, ranged, false, out inner, out outer, out zLow, out zHigh, out zBase);
            float midZ = zBase + (zLow + zHigh) * 0.5f;
            float x = ranged != null && ranged.FromAnchor ? f.Cx : PathX(f, midZ);
            float innerX = x + _markSide * inner;
            float outerX = x + _markSide * outer;
            _markSlotText = String.Format("{0}, x {1}..{2} z {3}..{4}",
                _markSide < 0 ? "left" : "right",
                Mathf.RoundToInt(Mathf.Min(innerX, outerX)), Mathf.RoundToInt(Mathf.Max(innerX, outerX)),
                Mathf.RoundToInt(zBase + zLow), Mathf.RoundToInt(zBase + zHigh));
            if (mark != null) MarkPlan(f, plot, mark, false, _markSide);
            if (style.SideGrove != null) MarkPlan(f, plot, style.SideGrove, true, -_markSide);
        }

        private static void PlanKit(Field f, uint seed)
        {
            // The fan is planned before camp 0.
            PlanFan(f);
            PlanCamp0(f, seed);
        }

        /// <summary>Places camp 0 (luggage, climbing practice, supplies) from its plan and
        /// logs the tally.</summary>
        private static void PlaceKit(FinalAscentStartPlot p)
        {
            var plot = p as PlateauPlot;
            // Only a plateau plot with a group can take the kit; any other input places nothing.
            if (plot == null || plot.Group == null) return;
            Camp0Bags.Clear();
            Camp0Plan plan;
            // Without a camp 0 plan for this field, nothing is placed and no supplies component is
            // added.
            if (!Camp0Plans.TryGetValue(plot.F, out plan))
            {
                Plugin.Log.LogWarning(Tag + " Start camp 0: no plan for this field - nothing placed.");
                return;
            }
            var placed = new List<Spot>();
            var tally = new Camp0Tally();
            Camp0Try("luggage", () => Camp0Luggage(plot, plan, placed, tally));
            Camp0Try("practice", () => Camp0Climb(plot, plan, placed, tally));
            Camp0Try("supplies", () => Camp0Supplies(plot, plan, placed, tally));
            // The supplies component gets the shared print and the bush and item counts from the
            // tally.
            FinalAscentStartSupplies supplies = plot.Group.gameObject.AddComponent<FinalAscentStartSupplies>();
            supplies.Print = plot.Print;
            supplies.Own = tally.Bushes + " bushes and " + tally.Items + " items";
            Plugin.Log.LogInfo(String.Format("{0} Start camp 0: {1} sleeping + {2} cloned kit/climb bags ({3} missing), ",
                Tag, tally.Sleepers, tally.Clones, tally.Missing) + tally.Practice + "; supplies " + tally.Supplies + ".");
        }
    }
}
