namespace TrueFinalAscent {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using UnityEngine;
    using Object = UnityEngine.Object;

    internal static partial class FinalAscentStartCamp {
        private static void PlacePath(FinalAscentStartPlot p) {
            PlateauPlot plot = p as PlateauPlot;
            PathPlan path = plot != null ? PathOf(plot.F) : null;
            if (path == null) {
                return;
            }
            Field field = plot.F;
            List<FinalAscentSummitScree.Look> rocks = FinalAscentStartPool.Rocks(p.Place, p.Style);
            FinalAscentSummitScree.Look stone = PathFlattest(p.Place, rocks, p.Style.StepStones);
            int skipped = 0;
            int stones = stone != null ? PlaceStones(p, field, path, stone, ref skipped) : 0;
            string gate = path.Gate ? PlaceGate(p, field, path, rocks) : "gate replaced by the landmark pair";
            Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                "{0} Start path: trough {1:F1} m from z {2:F0} to {3:F0}, meander +-{4:F0} m (direction {5} of 16), end x {6:F1}, {7} stepping stones{8}{9}, {10}.",
                Tag, 0.3f, path.From, path.To, 6f, path.Direction, path.End, stones,
                stone != null ? " (" + stone.Name + ")" : " (no rock template)",
                skipped > 0 ? ", " + skipped.ToString() + " skipped" : "",
                gate));
            // Crest rock failures are noted on the path, so CrestFootprint can report them later.
            try {
                PlaceCrestRocks(p, field, path);
            } catch (Exception ex) {
                path.RockNote = "failed (" + ex.Message + ")";
                Plugin.Log.LogWarning(Tag + " Start back crest: wall rocks failed (" + ex.Message + ") - the rocks placed so far stay.");
            }
        }

        private static void PlaceLandmarks(FinalAscentStartPlot p) {
            PlateauPlot plot = p as PlateauPlot;
            if (plot == null || plot.F != _markField) {
                return;
            }
            Plugin.Log.LogInfo(Tag + " " + MarkScanText(plot.F));
            // The print records whether a scan exists, and then the scan values, so the two cases
            // cannot match.
            p.Print.Add('l', _markScan != null ? 1 : 0);
            if (_markScan != null) {
                p.Print.Add('l', _markScan.Oasis);
                p.Print.Add('l', _markScan.Onsen);
                foreach (Vector3 disc in _markScan.Discs) {
                    p.Print.Add('l', Mathf.RoundToInt(disc.x));
                    p.Print.Add('l', Mathf.RoundToInt(disc.y));
                    p.Print.Add('l', Mathf.RoundToInt(disc.z));
                }
            }
            p.Print.Add('l', _markSide);
            string state = _markMod ? "mod ground in the frame's style, no frame landmark or glow"
                : _markHeld ? string.Format("{0} held (LandmarksOn)", plot.F.Kind)
                : _markTwin ? "replaced by its fallback, vanilla twin close"
                : MarkSlots.Count == 0 ? "no landmark in the style"
                : string.Format("{0} released (LandmarksOn)", plot.F.Kind);
            Plugin.Log.LogInfo(Tag + " Start landmark slot: " + (_markSlotText ?? "-") + " (" + state + ").");
            int placed = 0;
            foreach (MarkSlot slot in MarkSlots) {
                try {
                    placed += MarkPlace(p, plot, slot);
                } catch (Exception ex) {
                    Plugin.Log.LogWarning(Tag + " Start " + (slot.Grove ? "side grove" : "landmark") + " failed (" + ex.Message + ") - skipped.");
                }
            }
            int glows = 0;
            try {
                glows = _markMod ? 0 : MarkGlows(p, plot);
            } catch (Exception ex) {
                Plugin.Log.LogWarning(Tag + " Start glow failed (" + ex.Message + ") - skipped.");
            }
            p.Print.Add('l', placed);
            p.Print.Add('l', glows);
        }

        private static void PlaceLayers(FinalAscentStartPlot p, ref bool decorDone) {
            _layerFill = 0;
            FinalAscentStartDecor.ClearHolds();
            if (p == null || p.Style == null || p.Place == null) {
                return;
            }
            FinalAscentStartBudget.RockLimits(p.Style.RockYield, p.Style.RockMost);
            LayerPass pass = new LayerPass(p);
            try {
                pass.Execute();
            } catch (Exception ex) {
                Plugin.Log.LogError(string.Format("{0} Start layers {1}: failed ({2}) - the copies placed so far stay.", Tag, p.Style.Kind, ex.Message));
            }
            // Decor counts as done only when plants were placed, even after an exception part way
            // through.
            decorDone = pass.PlantsPlaced > 0;
            _layerFill = pass.FillPlaced;
            pass.Report();
        }

        private static void WakeWater(FinalAscentStartPlot p) {
            PlateauPlot plot = p as PlateauPlot;
            WaterPlan water = plot != null ? WaterPlanOf(plot.F) : null;
            if (water == null || water.Ponds.Count == 0) {
                return;
            }
            try {
                CultureInfo inv = CultureInfo.InvariantCulture;
                List<string> radii = new List<string>();
                List<string> levels = new List<string>();
                List<string> distances = new List<string>();
                float topGap = float.NaN;
                int zones = 0;
                int lilies = 0;
                int rims = 0;
                int iced = 0;
                foreach (WaterPond pond in water.Ponds) {
                    if (pond.Plane == null) {
                        continue;
                    }
                    radii.Add(pond.R.ToString("0.0", inv));
                    levels.Add(pond.Level.ToString("0.0", inv));
                    float dx = pond.X - plot.Anchor.x;
                    float dz = pond.Z - plot.Anchor.z;
                    distances.Add(Mathf.Sqrt(dx * dx + dz * dz).ToString("0", inv));
                    lilies += pond.Lilies;
                    rims += pond.RimCount;
                    iced += pond.Ice ? 1 : 0;
                    if (pond.Zone != null) {
                        zones++;
                        // A positive gap means the zone reaches above the pond surface. The
                        // smallest gap over all ponds is reported.
                        float gap = pond.Zone.zoneBounds.max.y - pond.Plane.bounds.max.y;
                        topGap = float.IsNaN(topGap) ? gap : Mathf.Min(topGap, gap);
                        FinalAscentStartPondWatch watch = pond.Zone.gameObject.AddComponent<FinalAscentStartPondWatch>();
                        watch.Zone = pond.Zone;
                        watch.Plane = pond.Plane;
                        watch.Number = pond.Index + 1;
                        watch.Expected = pond.ZoneAt;
                        watch.Frames = PondWatchFrames;
                    }
                }
                if (radii.Count == 0) {
                    return;
                }
                // Depth, Near and Material are taken from the first pond only.
                StartPond def = water.Ponds[0].Def;
                Plugin.Log.LogInfo(string.Format("{0} Start ponds: {1} ({2}, r {3}, ", Tag, radii.Count, iced > 0 ? "ice" : "water", string.Join(" / ", radii))
                    + (iced > 0 ? "floor" : "water") + " y " + string.Join(" / ", levels)
                    + ", depth " + def.Depth.ToString("0.0", inv) + ", " + string.Join(" / ", distances) + " m from the anchor"
                    + (def.Near > 0f ? ", first beside it" : "") + ")"
                    + (zones > 0 ? string.Format(", {0} zone(s) fitted (top {1}{2} on waking)", zones, topGap >= 0f ? "+" : "", topGap.ToString("0.00", inv)) : "")
                    + string.Format(", {0} lilypads, {1} rim plants.", lilies, rims));
                // The flood check runs only for swamp-material ponds that have zones.
                if (zones > 0 && def.Material != null && def.Material.IndexOf("swamp", StringComparison.OrdinalIgnoreCase) >= 0) {
                    FloodCheck(water);
                }
            } catch (Exception ex) {
                Plugin.Log.LogWarning(Tag + " Start ponds wake check failed (" + ex.Message + ").");
            }
        }

        private static void WakeLandmarks(FinalAscentStartPlot p) {
            if (_markField != (p as PlateauPlot)?.F) {
                return;
            }
            try {
                MarkWake(p);
            } catch (Exception ex) {
                Plugin.Log.LogWarning(Tag + " Start landmark wake failed (" + ex.Message + ") - zones and glow cap not applied.");
            }
        }

        private static void LandmarkSound(FinalAscentStartPlot p, ref AudioSource own) {
            own = null;
            foreach (MarkMade made in MarkPlaced) {
                if (made.Root == null || !made.Main) {
                    continue;
                }
                foreach (AudioSource source in made.Root.GetComponentsInChildren<AudioSource>(true)) {
                    // Only an enabled looping source with a clip that reaches at least
                    // MarkSoundReach counts. The first match among the main landmarks wins, and
                    // own stays null if none is found.
                    if (source.enabled && source.loop && source.clip != null && source.maxDistance >= MarkSoundReach) {
                        own = source;
                        Plugin.Log.LogInfo(Tag + " Start sound: own source '" + source.name + "' of '" + made.Root.name + "' (" + source.clip.name + ", "
                            + string.Format("{0:F0}-{1:F0} m).", source.minDistance, source.maxDistance));
                        return;
                    }
                }
            }
        }

        private static void CrestFootprint(Field f, List<Vector3> points) {
            PathPlan path = PathOf(f);
            if (path == null) {
                return;
            }
            // Adds corners at both field sides for an 8 m strip from Z0. The highest crest is
            // sampled every 4 m.
            int before = points.Count;
            float floor = f.Floor + f.Lift;
            float highest = 0f;
            foreach (float x in new float[] { f.X0, f.Right }) {
                float crest = CrestHeight(path, x);
                points.Add(new Vector3(x, floor + crest, f.Z0));
                points.Add(new Vector3(x, floor + crest, f.Z0 + 8f));
            }
            for (float x = f.X0; x <= f.Right; x += 4f) {
                highest = Mathf.Max(highest, CrestHeight(path, x));
            }
            float fogWall = f.Anchor.z - WallBehind;
            string rocks = path.Rocks > 0
                ? string.Format(CultureInfo.InvariantCulture, "{0} wall rocks ({1:F0}-{2:F0} m)", path.Rocks, path.RockLow, path.RockHigh)
                : "no wall rocks";
            string line = string.Format(CultureInfo.InvariantCulture,
                "{0} Start back crest: {1} steps to {2:F1} m (z {3:F0}..{4:F0}), {5}{6}, footprint +{7} points, fog wall at anchor -{8:F0}.",
                Tag, path.Steps, highest, f.Z0, f.Z0 + 8f, rocks,
                path.RockNote != null ? " [" + path.RockNote + "]" : "",
                points.Count - before, WallBehind);
            // A fog wall beyond Z0 would hide the crest, so it is logged as a warning.
            if (fogWall > f.Z0) {
                Plugin.Log.LogWarning(line + " The fog wall stands in front of the crest strip.");
            } else {
                Plugin.Log.LogInfo(line);
            }
            try {
                Plugin.Log.LogInfo(CrestRimLine(f, path));
            } catch (Exception ex) {
                Plugin.Log.LogWarning(Tag + " Start back rim rocks: count failed (" + ex.Message + ").");
            }
        }

        private static void PlaceShoreFan() {
            try {
                ShoreFan();
            } catch (Exception ex) {
                Plugin.Log.LogWarning(Tag + " Spawn fan (Shore start) failed: " + ex.Message + " - vanilla's points stay.");
            }
        }

        private static int LayerOf(string name, int fallback) {
            int layer = LayerMask.NameToLayer(name);
            return layer < 0 ? fallback : layer;
        }

        private static float Clamp01(float t) {
            if (t < 0f) {
                return 0f;
            }
            return t > 1f ? 1f : t;
        }

        private static string N(int value) {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static int Int(string text) {
            return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A column counts as smooth when its join height stays near a bowl rising with 16 × side².
        /// The window is 18 m either way. Soft non-bank joins also need a drop of no more than 6 m
        /// from the raw height. Hard joins need a value within 2 m of the clamp, and banks always
        /// count.
        /// </summary>
        private static bool[] SmoothPlan(Field f, uint seed) {
            int[] front = FrontCells(f);
            bool[] smooth = new bool[f.Nx + 1];
            bool soft = SoftJoins(f);
            for (int x = 0; x <= f.Nx; x++) {
                Join join = JoinAt(f, front, x, seed);
                if (join.Col < 0) {
                    continue;
                }
                float side = SideOf(f, f.CornerX(x));
                float bowl = f.Floor + 16f * side * side;
                if (soft && !join.Bank) {
                    smooth[x] = join.Raw - join.Y <= 6f && Mathf.Abs(join.Y - bowl) <= 18f;
                } else {
                    float clamped = Mathf.Clamp(join.Y, bowl - 18f, bowl + 18f);
                    smooth[x] = join.Bank || Mathf.Abs(join.Y - clamped) <= 2f;
                }
            }
            return smooth;
        }

        /// <summary>
        /// Closes gaps of exactly one open column between two closed columns that both have edge
        /// rows. Wider gaps are left alone. The closed column is linearly blended from its
        /// neighbours. For example, with left at 3 and right at 5, column 4 gets t = 0.5.
        /// </summary>
        private static void FillLoneColumns(Field f, Form m, EdgePlan plan) {
            for (int x = 1; x < f.Nx; x++) {
                if (!plan.Open[x] || plan.Open[x - 1]) {
                    continue;
                }
                int last = x;
                while (last < f.Nx && plan.Open[last + 1]) {
                    last++;
                }
                int left = x - 1;
                int right = last + 1;
                if (last - x + 1 >= 2 || right > f.Nx || plan.Row[left] < 0 || plan.Row[right] < 0) {
                    continue;
                }
                bool sameSnap = m.Snap[left] >= 0 && m.Snap[left] == m.Snap[right];
                bool soft = SoftJoins(f);
                // Only rows within 24 m, or 48 m on soft joins, in front of the nearer front are
                // rebuilt.
                float fromZ = Mathf.Min(m.FrontZ[left], m.FrontZ[right]) - (soft ? 48f : 24f);
                for (int col = x; col <= last; col++) {
                    float t = (float)(col - left) / (float)(right - left);
                    for (int k = 0; k <= f.Nz; k++) {
                        if (f.CornerZ(k) < fromZ) {
                            continue;
                        }
                        float l = m.Corner[left, k];
                        float r = m.Corner[right, k];
                        float line = float.IsNaN(l) ? r : float.IsNaN(r) ? l : l + (r - l) * t;
                        float own = OwnNear(f.Own, f.Nx, f.Nz, col, k);
                        bool both = !float.IsNaN(line) && !float.IsNaN(own);
                        // Own ground more than 6 m over the blended line is flagged deep on hard
                        // joins. Ground within the band from 3 m below to 6 m above the line pulls
                        // the corner 0.4 m under it, so the ground still shows.
                        m.Deep[col, k] = !soft && both && own > line + 6f;
                        m.Corner[col, k] = both && own <= line + 6f && own > line - 3f ? Mathf.Min(line, own - 0.4f) : line;
                    }
                    m.Snap[col] = sameSnap ? m.Snap[left] : -1;
                    m.FrontZ[col] = m.FrontZ[left] + (m.FrontZ[right] - m.FrontZ[left]) * t;
                    plan.Open[col] = false;
                    plan.Lip[col] = plan.Lip[left] && plan.Lip[right];
                    plan.Row[col] = Mathf.Min(plan.Row[left], plan.Row[right]);
                    plan.End[col] = plan.End[left] + (plan.End[right] - plan.End[left]) * t;
                    plan.Filled++;
                }
            }
        }

        private static int OpenEndRow(Field f) {
            // Capped at Nz, so the row stays inside the grid.
            return Mathf.Min(Mathf.RoundToInt((f.Zf - f.Z0) / 4f), f.Nz);
        }

        /// <summary>
        /// The row 8 m in front of Zf, on the 4 m grid.
        /// </summary>
        private static int OpenNoiseRow(Field f) {
            return Mathf.RoundToInt((f.Zf - 4f - 4f - f.Z0) / 4f);
        }

        private static float OpenNoisyEnd(Field f, float px, int noiseRow, uint seed) {
            float end = f.Zf - 4f - 8f * FinalAscentSummitScree.Noise(px / 24f, 0.5f, seed ^ NoiseSalt);
            // The noisy end stays within 3.5 m of the noise row's corner.
            return Mathf.Clamp(end, f.CornerZ(noiseRow) - 3.5f, f.CornerZ(noiseRow) + 3.5f);
        }

        /// <summary>
        /// Marks scree columns along the open plateau edge. Every per-column array is reset first,
        /// so stale values never survive a run. If the lava cannot be read, no scree is planned at
        /// all.
        /// </summary>
        private static void PlanScree(Field f, Form m, EdgePlan plan) {
            int cols = f.Nx;
            plan.Scree = new bool[cols + 1];
            plan.Dive = new bool[cols + 1];
            plan.Term = new bool[cols + 1];
            plan.Top = new int[cols + 1];
            plan.Foot = new float[cols + 1];
            plan.Tan = new float[cols + 1];
            plan.LavaTop = new float[cols + 1];
            plan.LavaFace = new float[cols + 1];
            for (int x = 0; x <= cols; x++) {
                plan.Top[x] = -1;
                plan.Foot[x] = float.NaN;
                plan.Tan[x] = ScreeTan;
                plan.LavaTop[x] = float.NaN;
                plan.LavaFace[x] = float.NaN;
            }
            plan.Below = ScreeBelow(f);
            try {
                plan.LavaRead = ScreeLavaTops(f, plan);
            } catch (Exception ex) {
                Plugin.Log.LogWarning(Tag + " Start scree: lava unreadable (" + ex.Message + ") - no scree.");
                plan.LavaRead = false;
            }
            if (!plan.LavaRead) {
                return;
            }
            bool[] take = new bool[cols + 1];
            bool[] overLava = new bool[cols + 1];
            for (int x = 0; x <= cols; x++) {
                int row = plan.Row[x];
                float below = plan.Below != null ? plan.Below[x] : float.NaN;
                if (!plan.Open[x] || row < 0 || float.IsNaN(below) || float.IsNaN(m.Corner[x, row])) {
                    continue;
                }
                float px = f.CornerX(x);
                float drop = m.Corner[x, row] - below;
                // A column takes scree only inside the walls and for a drop of 3 to 70.56 m to the
                // ground below.
                if (px < f.WallL || px > f.WallR || drop < 3f || drop > 70.56f) {
                    continue;
                }
                // Ground more than 2 m over the lava top takes ordinary scree. Ground below that
                // counts as over lava and is reconsidered in the next step.
                take[x] = float.IsNaN(plan.LavaTop[x]) || below > plan.LavaTop[x] + 2f;
                overLava[x] = !take[x];
                plan.Foot[x] = below;
            }
            // Checks against a copy, so that a newly filled gap cannot let its neighbour be filled
            // too. An over-lava column joins only when both neighbours were taken in the first
            // pass.
            bool[] taken = (bool[])take.Clone();
            for (int x = 1; x < cols; x++) {
                take[x] |= overLava[x] && taken[x - 1] && taken[x + 1];
            }
            for (int x = 0; x <= cols; x++) {
                int row = plan.Row[x];
                float px = f.CornerX(x);
                // Columns still left may dive straight into the lava at the steeper 1.43 slope.
                // This is allowed up to 4 m past the walls and for a height of 3 to 120.12 m,
                // which is 1.43 × 84.
                if (take[x] || !plan.Open[x] || row < 0 || float.IsNaN(m.Corner[x, row]) || float.IsNaN(plan.LavaFace[x])
                    || px < f.WallL - 4f || px > f.WallR + 4f) {
                    continue;
                }
                Vector3 top = Point(f, m, x, row);
                float foot = DiveFoot(f, plan, x, row, top);
                if (top.y - foot >= 3f && top.y - foot <= 120.119995f) {
                    take[x] = true;
                    plan.Foot[x] = foot;
                    plan.Tan[x] = 1.43f;
                    plan.Dive[x] = true;
                }
            }
            for (int x = 0; x <= cols; x++) {
                if (!take[x] || (x > 0 && take[x - 1])) {
                    continue;
                }
                int last = x;
                while (last < cols && take[last + 1]) {
                    last++;
                }
                // Single columns are dropped, so scree always comes in runs of at least two. Only
                // run members lose their lip and get Top set to their edge row.
                if (last - x + 1 < 2) {
                    continue;
                }
                for (int col = x; col <= last; col++) {
                    plan.Scree[col] = true;
                    plan.Lip[col] = false;
                    plan.Top[col] = plan.Row[col];
                }
            }
            // Columns that did not end up as scree get their default foot, slope and dive flag
            // back, so later steps only see scree data on scree columns.
            for (int x = 0; x <= cols; x++) {
                if (!plan.Scree[x]) {
                    plan.Dive[x] = false;
                    plan.Foot[x] = float.NaN;
                    plan.Tan[x] = ScreeTan;
                }
            }
        }

        /// <summary>
        /// Cliff fronts are planned only on stone fields with hard joins, and only after lava was
        /// read. A candidate is a closed, non-scree edge column with no bank end. When its edge is
        /// not a cliff, the front moves down to the last filled row of that column.
        /// </summary>
        private static void PlanFronts(Field f, Form m, EdgePlan plan) {
            if (!f.Stone || SoftJoins(f) || !plan.LavaRead) {
                return;
            }
            int cols = f.Nx;
            bool[] want = new bool[cols + 1];
            bool[] cliffs = new bool[cols + 1];
            for (int x = 1; x < cols; x++) {
                float px = f.CornerX(x);
                if (plan.Open[x] || plan.Scree[x] || plan.Row[x] < 0 || !float.IsNegativeInfinity(m.BankEnd[x])
                    || px < f.WallL - 4f || px > f.WallR + 4f) {
                    continue;
                }
                int row = plan.Row[x];
                bool cliff = Cliff(f, m, x, row);
                if (!cliff) {
                    while (row < f.Nz && !float.IsNaN(m.Corner[x, row + 1])) {
                        row++;
                    }
                }
                if (row >= f.Nz || float.IsNaN(m.Corner[x, row])) {
                    continue;
                }
                float ownLeft = f.Own[x - 1, row];
                float ownRight = f.Own[x, row];
                // A front is tried on a cliff, when a neighbouring cell is NaN, or when the own
                // ground lies more than 1.5 m under the edge point.
                if (cliff || float.IsNaN(ownLeft) || float.IsNaN(ownRight) || Mathf.Min(ownLeft, ownRight) < Point(f, m, x, row).y - 1.5f) {
                    want[x] = HangFront(f, m, plan, x, row);
                    cliffs[x] = cliff;
                }
            }
            for (int x = 1; x < cols; x++) {
                // A front is kept only when it sits next to scree or to another front, so lone
                // fronts are left to PlanLoneFronts.
                plan.Term[x] = want[x] && (plan.Scree[x - 1] || want[x - 1] || plan.Scree[x + 1] || want[x + 1]);
            }
            PlanLoneFronts(f, m, plan, want);
            for (int x = 1; x < cols; x++) {
                if (plan.Term[x]) {
                    plan.Scree[x] = true;
                    plan.Cliffs += cliffs[x] ? 1 : 0;
                    // Corners past a kept front's top row are cleared, so the surface stops where
                    // the front hangs down.
                    for (int k = plan.Top[x] + 1; k <= f.Nz; k++) {
                        m.Corner[x, k] = float.NaN;
                        m.Deep[x, k] = false;
                    }
                } else if (want[x]) {
                    plan.Top[x] = -1;
                    plan.Foot[x] = float.NaN;
                    plan.Tan[x] = ScreeTan;
                    plan.Dive[x] = false;
                }
            }
        }

        /// <summary>
        /// Writes Top, Foot, Tan and Dive only on success. Inside the walls it prefers a cool
        /// landing at ScreeTan. Otherwise it dives at 1.43, and only where a lava face is known.
        /// The drop must be at least 3 m and at most 84 times the slope.
        /// </summary>
        private static bool HangFront(Field f, Form m, EdgePlan plan, int x, int row) {
            float px = f.CornerX(x);
            Vector3 top = Point(f, m, x, row);
            float foot = px >= f.WallL && px <= f.WallR ? CoolLanding(f, plan, x, row, top) : float.NaN;
            bool dive = float.IsNaN(foot);
            if (dive) {
                foot = float.IsNaN(plan.LavaFace[x]) ? float.NaN : DiveFoot(f, plan, x, row, top);
            } else {
                // Keeps a cool landing at least 3 m under the top, so the front is never flat.
                foot = Mathf.Min(foot, top.y - 3f);
            }
            float tan = dive ? 1.43f : ScreeTan;
            if (float.IsNaN(foot) || top.y - foot < 3f || top.y - foot > tan * 84f) {
                return false;
            }
            plan.Top[x] = row;
            plan.Foot[x] = foot;
            plan.Tan[x] = tan;
            plan.Dive[x] = dive;
            return true;
        }

        /// <summary>
        /// Fills a single-column gap between two flush fronts, meaning fronts whose top is on their
        /// edge row. This is done only where the gap column still has a lip.
        /// </summary>
        private static void PlanLoneFronts(Field f, Form m, EdgePlan plan, bool[] want) {
            bool[] flush = new bool[f.Nx + 1];
            for (int x = 0; x <= f.Nx; x++) {
                flush[x] = plan.Term[x] && plan.Top[x] == plan.Row[x];
            }
            for (int x = 1; x < f.Nx; x++) {
                float px = f.CornerX(x);
                int row = plan.Row[x];
                if (!want[x] && flush[x - 1] && flush[x + 1] && plan.Lip[x] && !plan.Open[x] && !plan.Scree[x]
                    && row >= 0 && row < f.Nz && !float.IsNaN(m.Corner[x, row]) && float.IsNegativeInfinity(m.BankEnd[x])
                    && !(px < f.WallL - 4f) && !(px > f.WallR + 4f) && HangFront(f, m, plan, x, row)) {
                    want[x] = true;
                    plan.Term[x] = true;
                    plan.LoneFronts++;
                }
            }
        }

        /// <summary>
        /// A cliff means the step down to the next row is steeper than 1.43 in height per metre of
        /// z.
        /// </summary>
        private static bool Cliff(Field f, Form m, int x, int row) {
            if (row < 0 || row >= f.Nz || float.IsNaN(m.Corner[x, row]) || float.IsNaN(m.Corner[x, row + 1])) {
                return false;
            }
            Vector3 upper = Point(f, m, x, row);
            Vector3 lower = Point(f, m, x, row + 1);
            return upper.y - lower.y > 1.43f * (lower.z - upper.z);
        }

        /// <summary>
        /// A non-diving scree column between two diving columns is turned into a dive as well, so
        /// the slope does not break in the middle of a run.
        /// </summary>
        private static void PlanLoneDives(Field f, Form m, EdgePlan plan) {
            if (plan.Scree == null) {
                return;
            }
            bool[] dives = new bool[f.Nx + 1];
            for (int x = 0; x <= f.Nx; x++) {
                dives[x] = plan.Scree[x] && plan.Dive[x];
            }
            for (int x = 1; x < f.Nx; x++) {
                if (!plan.Scree[x] || dives[x] || !dives[x - 1] || !dives[x + 1] || plan.Top[x] < 0 || float.IsNaN(plan.LavaFace[x])) {
                    continue;
                }
                Vector3 top = Point(f, m, x, plan.Top[x]);
                float foot = DiveFoot(f, plan, x, plan.Top[x], top);
                if (top.y - foot >= 3f && top.y - foot <= 120.119995f) {
                    plan.Foot[x] = foot;
                    plan.Tan[x] = 1.43f;
                    plan.Dive[x] = true;
                }
            }
        }

        /// <summary>
        /// Finds where a 1.43 slope dropped from the top point first meets ground, walking rows
        /// away from the edge until the run exceeds BelowReach. If the slope leaves the ground
        /// again, the foot resets, so only the last continuous contact counts. With no contact at
        /// all it falls back to 3 m under the lava face.
        /// </summary>
        private static float DiveFoot(Field f, EdgePlan plan, int x, int row, Vector3 top) {
            float lava = plan.LavaFace[x];
            float foot = float.NaN;
            bool wasInside = false;
            for (int k = Mathf.Max(0, row); k < f.Nz; k++) {
                float run = f.Z(k) - top.z;
                if (run > BelowReach) {
                    break;
                }
                float own = LowerOwn(f, x, k, lava);
                float slope = top.y - 1.43f * run;
                bool inside = !float.IsNaN(own) && own >= slope;
                if (inside && !wasInside) {
                    // The foot sinks 3 m under ground that sits at or below the lava face, and 1 m
                    // otherwise. The deeper bury keeps the foot of a dive from showing above the
                    // lava.
                    foot = Mathf.Min(slope, own - (own <= lava ? 3f : 1f));
                }
                foot = inside ? foot : float.NaN;
                wasInside = inside;
            }
            return float.IsNaN(foot) ? lava - 3f : foot;
        }

        /// <summary>
        /// Unlike DiveFoot, this keeps the first row where the ScreeTan slope stays inside ground
        /// for two rows running, and that ground must also be more than 2 m over the lava top. NaN
        /// means there is no such landing, and the caller then tries a dive into lava.
        /// </summary>
        private static float CoolLanding(Field f, EdgePlan plan, int x, int row, Vector3 top) {
            float above = float.IsNaN(plan.LavaTop[x]) ? float.NegativeInfinity : plan.LavaTop[x] + 2f;
            float landing = float.NaN;
            for (int k = row; k < f.Nz; k++) {
                float run = f.Z(k) - top.z;
                if (run > BelowReach) {
                    break;
                }
                float own = LowerOwn(f, x, k, plan.LavaFace[x]);
                float slope = top.y - ScreeTan * run;
                bool inside = !float.IsNaN(own) && own >= slope && own > above;
                if (inside && !float.IsNaN(landing)) {
                    return landing;
                }
                landing = inside ? Mathf.Min(slope, own - 1f) : float.NaN;
            }
            return float.NaN;
        }

        /// <summary>
        /// Takes the lower of the two cells beside corner x. A NaN cell counts as the lava face,
        /// but if the lava face is NaN too, the whole result is NaN. Columns outside 0..Nx-1 are
        /// skipped, so edge corners read a single cell.
        /// </summary>
        private static float LowerOwn(Field f, int x, int k, float lava) {
            float lowest = float.NaN;
            for (int col = x - 1; col <= x; col++) {
                if (col < 0 || col >= f.Nx) {
                    continue;
                }
                float own = f.Own[col, k];
                if (float.IsNaN(own)) {
                    if (float.IsNaN(lava)) {
                        return float.NaN;
                    }
                    own = lava;
                }
                lowest = float.IsNaN(lowest) ? own : Mathf.Min(lowest, own);
            }
            return lowest;
        }

        /// <summary>
        /// Returns null when the tail has no value or the value does not parse. Parse errors are
        /// logged through TailUnreadable and not thrown.
        /// </summary>
        private static float[] ScreeBelow(Field f) {
            string text = TailValue(f.Tail, BelowKey);
            if (text == null) {
                return null;
            }
            float[,] read = null;
            try {
                read = FinalAscentSummitScree.Read(text, f.Nx + 1, 1, f.Base);
            } catch (FormatException) {
            } catch (OverflowException) {
            }
            if (read == null) {
                TailUnreadable(BelowKey);
                return null;
            }
            float[] below = new float[f.Nx + 1];
            for (int x = 0; x <= f.Nx; x++) {
                below[x] = read[x, 0];
            }
            return below;
        }

        /// <summary>
        /// Returns false only when there is no ground. With ground but no lava it returns true and
        /// leaves the tops NaN. On the first dome, lava under hidden parts is ignored.
        /// </summary>
        private static bool ScreeLavaTops(Field f, EdgePlan plan) {
            ChainInstance place = f.Plot != null ? f.Plot.Place : null;
            GameObject ground = place != null ? GroundOf(place) : null;
            if (ground == null) {
                return false;
            }
            bool firstDome = FinalAscentSolo.FirstDome(place);
            foreach (Lava lava in ground.GetComponentsInChildren<Lava>(true)) {
                if (firstDome && FinalAscentSolo.UnderHidden(lava.transform)) {
                    continue;
                }
                MeshRenderer mesh = lava.isKiln ? null : lava.GetComponentInChildren<MeshRenderer>(true);
                if (mesh == null) {
                    continue;
                }
                Bounds bounds = mesh.bounds;
                if (bounds.size.x <= 0f) {
                    continue;
                }
                float face = bounds.max.y;
                // The top is the higher of the mesh top and the lava's height above its pivot.
                float topY = Mathf.Max(bounds.max.y, lava.transform.position.y + lava.height);
                // Tidal lava is measured at low tide, so the plan does not depend on the tide at
                // load time.
                if (lava.GetComponent<LavaTides>() != null) {
                    float lift = TideLift(lava.transform);
                    face = FinalAscentExitLip.Snap(face - lift);
                    topY = FinalAscentExitLip.Snap(topY - lift);
                }
                for (int x = 0; x <= f.Nx; x++) {
                    float px = f.CornerX(x);
                    // A lava piece counts for a column when it overlaps 4 m either side of the
                    // column and reaches from 4 m before the edge end up to BelowReach beyond it.
                    if (plan.Row[x] < 0 || !Overlaps(bounds.min.x, bounds.max.x, bounds.min.z, bounds.max.z, px - 4f, px + 4f, plan.End[x] - 4f, plan.End[x] + BelowReach)) {
                        continue;
                    }
                    plan.LavaTop[x] = float.IsNaN(plan.LavaTop[x]) ? topY : Mathf.Max(plan.LavaTop[x], topY);
                    // Only thin sheets of at most 1 m height give a face. The lowest such face is
                    // kept, while the top keeps the highest.
                    if (bounds.size.y <= 1f) {
                        plan.LavaFace[x] = float.IsNaN(plan.LavaFace[x]) ? face : Mathf.Min(plan.LavaFace[x], face);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Gives how far the lake stands above where it would be at RiverLowTide in its parent's
        /// space. Without a parent the lift is 0.
        /// </summary>
        internal static float TideLift(Transform lake) {
            if (lake.parent == null) {
                return 0f;
            }
            Vector3 local = lake.localPosition;
            return lake.position.y - lake.parent.TransformPoint(new Vector3(local.x, RiverLowTide, local.z)).y;
        }
    }
}
