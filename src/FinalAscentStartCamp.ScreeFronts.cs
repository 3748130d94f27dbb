/*
 * Places and reports the start plateau's path, landmarks, decor layers and ponds, and plans the
 * scree and hanging fronts below the open edge. Placement methods cast the plot to PlateauPlot and
 * return quietly when it isn't one or when no plan exists for its field. Failing sub-steps are
 * caught and logged, so whatever was placed before the failure stays. Edge planning works column
 * by column over corners 0..Nx of an EdgePlan and Form. PlanScree allocates the scree arrays and
 * sets LavaRead, which PlanFronts and PlanLoneDives then read and refine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent
{
	internal static partial class FinalAscentStartCamp
	{
		/// <summary>
		/// The stepping stones use the flattest rock template from the pool; with no template no
		/// stones are placed. A foot camp gets no gate, and a path without a gate reports the
		/// landmark pair in its place.
		/// </summary>
		private static void PlacePath(FinalAscentStartPlot p) {
			PlateauPlot pp = p as PlateauPlot;
			PathPlan path = pp != null ? PathOf(pp.F) : null;
			if (path == null) {
				return;
			}
			Field f = pp.F;
			List<FinalAscentSummitScree.Look> rocks = FinalAscentStartPool.Rocks(p.Place, p.Style);
			FinalAscentSummitScree.Look wide = PathFlattest(p.Place, rocks, p.Style.StepStones);
			// PlaceStones fills this by reference with the number of stones it skipped, which the
			// log shows only when above zero.
			int left = 0;
			int stones = wide != null ? PlaceStones(p, f, path, wide, ref left) : 0;
			string gate = f.AtFoot ? "no gate at a foot camp"
				: !path.Gate ? "gate replaced by the landmark pair" : PlaceGate(p, f, path, rocks);
			Plugin.Log.LogInfo(string.Format(
				CultureInfo.InvariantCulture,
				"{0} Start path: trough {1:F1} m from z {2:F0} to {3:F0}, meander +-{4:F0} m (direction {5} of 16), end x {6:F1}, {7} stepping stones{8}{9}, {10}.",
				Tag,
				0.3f,
				path.From,
				path.To,
				6f,
				path.Direction,
				path.End,
				stones,
				wide != null ? " (" + wide.Name + ")" : " (no rock template)",
				left > 0 ? ", " + left + " skipped" : "",
				gate));
			// Foot camps stop here and get no crest rocks.
			if (f.AtFoot) {
				return;
			}
			try {
				PlaceCrestRocks(p, f, path);
			} catch (Exception ex) {
				// The note is kept on the path so CrestFootprint's log line can show that the wall
				// rocks failed.
				path.RockNote = "failed (" + ex.Message + ")";
				Plugin.Log.LogWarning("[FinalAscent] Start back crest: wall rocks failed (" + ex.Message + ") - the rocks placed so far stay.");
			}
		}

		/// <summary>
		/// Runs only for the field stored in _markField. It writes a fingerprint under 'l' into
		/// p.Print: a scan flag of 1 or 0, the oasis and onsen values, each disc position rounded
		/// to whole metres, the side, and finally the placed and glow counts.
		/// </summary>
		private static void PlaceLandmarks(FinalAscentStartPlot p) {
			PlateauPlot pp = p as PlateauPlot;
			if (pp == null || pp.F != _markField) {
				return;
			}
			Plugin.Log.LogInfo("[FinalAscent] " + MarkScanText(pp.F));
			p.Print.Add('l', _markScan != null ? 1 : 0);
			if (_markScan != null) {
				p.Print.Add('l', _markScan.Oasis);
				p.Print.Add('l', _markScan.Onsen);
				for (int i = 0; i < _markScan.Discs.Count; i++) {
					p.Print.Add('l', Mathf.RoundToInt(_markScan.Discs[i].x));
					p.Print.Add('l', Mathf.RoundToInt(_markScan.Discs[i].y));
					p.Print.Add('l', Mathf.RoundToInt(_markScan.Discs[i].z));
				}
			}
			p.Print.Add('l', _markSide);
			// The first matching case wins: mod ground, then held, then twin fallback, then a
			// style with no slots, otherwise released.
			string held = _markMod
				? "mod ground in the frame's style, no frame landmark or glow"
				: _markHeld
					? pp.F.Kind + " held (LandmarksOn)"
					: _markTwin
						? "replaced by its fallback, vanilla twin close"
						: MarkSlots.Count == 0
							? "no landmark in the style"
							: pp.F.Kind + " released (LandmarksOn)";
			Plugin.Log.LogInfo("[FinalAscent] Start landmark slot: " + (_markSlotText ?? "-") + " (" + held + ").");
			int placed = 0;
			foreach (MarkSlot slot in MarkSlots) {
				try {
					// Each slot has its own catch, so one failing landmark or grove does not stop
					// the rest, and placed counts only the slots that succeeded.
					placed += MarkPlace(p, pp, slot);
				} catch (Exception ex) {
					Plugin.Log.LogWarning("[FinalAscent] Start " + (slot.Grove ? "side grove" : "landmark") + " failed (" + ex.Message + ") - skipped.");
				}
			}
			int glows = 0;
			try {
				// Mod ground gets no glows; a failure leaves glows at 0.
				glows = _markMod ? 0 : MarkGlows(p, pp);
			} catch (Exception ex) {
				Plugin.Log.LogWarning("[FinalAscent] Start glow failed (" + ex.Message + ") - skipped.");
			}
			p.Print.Add('l', placed);
			p.Print.Add('l', glows);
		}

		/// <summary>
		/// The fill counter and decor holds are reset before the null check, so a plot that is
		/// skipped still leaves them cleared.
		/// </summary>
		private static void PlaceLayers(FinalAscentStartPlot p, ref bool decorDone) {
			_layerFill = 0;
			FinalAscentStartDecor.ClearHolds();
			if (p == null || p.Style == null || p.Place == null) {
				return;
			}
			// The rock budget is set from the style before the pass runs.
			FinalAscentStartBudget.RockLimits(p.Style.RockYield, p.Style.RockMost);
			LayerPass run = new LayerPass(p);
			try {
				run.Execute();
			} catch (Exception ex) {
				Plugin.Log.LogError(string.Format("{0} Start layers {1}: failed ({2}) - the copies placed so far stay.", Tag, p.Style.Kind, ex.Message));
			}
			// These counts are read even after a failed pass, so they describe only the copies
			// that were placed before it stopped.
			decorDone = run.PlantsPlaced > 0;
			_layerFill = run.FillPlaced;
			run.Report();
		}

		// Once the level is awake: the spawn ponds are reported and each fitted
		// zone gets a watcher that checks it against its water plane.
		private static void WakeWater(FinalAscentStartPlot p) {
			PlateauPlot pp = p as PlateauPlot;
			WaterPlan plan = pp != null ? WaterPlanOf(pp.F) : null;
			if (plan == null || plan.Ponds.Count == 0) {
				return;
			}
			try {
				IFormatProvider c = CultureInfo.InvariantCulture;
				List<string> radii = new List<string>();
				List<string> levels = new List<string>();
				List<string> spread = new List<string>();
				float slot = float.NaN;
				int zones = 0;
				int lilies = 0;
				int rings = 0;
				int ice = 0;
				// Ponds without a plane are left out of every list and count.
				foreach (WaterPond pond in plan.Ponds) {
					if (pond.Plane == null) {
						continue;
					}
					radii.Add(pond.R.ToString("0.0", c));
					levels.Add(pond.Level.ToString("0.0", c));
					// Horizontal distance from the anchor in x and z; for offsets of 3 and 4 m it
					// prints "5".
					spread.Add(Mathf.Sqrt((pond.X - pp.Anchor.x) * (pond.X - pp.Anchor.x) + (pond.Z - pp.Anchor.z) * (pond.Z - pp.Anchor.z)).ToString("0", c));
					lilies += pond.Lilies;
					rings += pond.RimCount;
					ice += pond.Ice ? 1 : 0;
					if (!(pond.Zone == null)) {
						zones++;
						float gap = pond.Zone.zoneBounds.max.y - pond.Plane.bounds.max.y;
						// slot stays NaN until the first zone and then keeps the smallest gap
						// between the zone top and the plane top. For gaps of 0.5 and -0.2 it ends
						// at -0.2 and prints "-0.20".
						slot = float.IsNaN(slot) ? gap : Mathf.Min(slot, gap);
						FinalAscentStartPondWatch watch = pond.Zone.gameObject.AddComponent<FinalAscentStartPondWatch>();
						watch.Zone = pond.Zone;
						watch.Plane = pond.Plane;
						// The watcher's number is 1-based.
						watch.Number = pond.Index + 1;
						watch.Expected = pond.ZoneAt;
						watch.Frames = PondWatchFrames;
					}
				}
				// When no pond had a plane, nothing is logged.
				if (radii.Count == 0) {
					return;
				}
				// Depth, Near and Material are taken from the first pond's definition, whether or
				// not that pond had a plane.
				StartPond def = plan.Ponds[0].Def;
				Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture, "{0} Start ponds: {1} ({2}, r {3}, {4} y {5}, depth {6:0.0}, {7} m from the anchor{8})",
					Tag, radii.Count, ice > 0 ? "ice" : "water",
					string.Join(" / ", radii.ToArray()), ice > 0 ? "floor" : "water", string.Join(" / ", levels.ToArray()),
					def.Depth, string.Join(" / ", spread.ToArray()), def.Near > 0f ? ", first beside it" : "")
					+ (zones > 0 ? string.Format(CultureInfo.InvariantCulture, ", {0} zone(s) fitted (top {1}{2} on waking)",
						zones, slot >= 0f ? "+" : "", slot.ToString("0.00", c)) : "")
					+ string.Format(CultureInfo.InvariantCulture, ", {0} lilypads, {1} rim plants.", lilies, rings));
				// The flood check runs only when a zone was fitted and the material contains
				// "swamp" in any letter case.
				if (zones > 0 && def.Material != null && def.Material.IndexOf("swamp", StringComparison.OrdinalIgnoreCase) >= 0) {
					FloodCheck(plan);
				}
			} catch (Exception ex) {
				Plugin.Log.LogWarning("[FinalAscent] Start ponds wake check failed (" + ex.Message + ").");
			}
		}

		private static void WakeLandmarks(FinalAscentStartPlot p) {
			// Compares the landmark field with the plot's field, which is null when the plot is
			// not a PlateauPlot.
			if (_markField != (p as PlateauPlot)?.F) {
				return;
			}
			try {
				MarkWake(p);
			} catch (Exception ex) {
				Plugin.Log.LogWarning("[FinalAscent] Start landmark wake failed (" + ex.Message + ") - zones and glow cap not applied.");
			}
		}

		// The placed main landmark's own looping source, if it carries one.
		private static void LandmarkSound(FinalAscentStartPlot p, ref AudioSource own) {
			// Reset first so it stays null when no source matches. The search covers inactive
			// children too and stops at the first enabled looping source with a clip whose max
			// distance reaches MarkSoundReach.
			own = null;
			foreach (MarkMade m in MarkPlaced) {
				if (m.Root != null && m.Main) {
					AudioSource[] sources = m.Root.GetComponentsInChildren<AudioSource>(true);
					foreach (AudioSource src in sources) {
						if (src.enabled && src.loop && src.clip != null && src.maxDistance >= MarkSoundReach) {
							own = src;
							Plugin.Log.LogInfo("[FinalAscent] Start sound: own source '" + src.name + "' of '" + m.Root.name + "' (" + src.clip.name + ", " + string.Format("{0:F0}-{1:F0} m).", src.minDistance, src.maxDistance));
							return;
						}
					}
				}
			}
		}

		/// <summary>
		/// Adds four points, at both field edges and at Z0 and Z0+8, each raised by the crest
		/// height at that edge above the deck.
		/// </summary>
		private static void CrestFootprint(Field f, List<Vector3> points) {
			PathPlan path = PathOf(f);
			if (path == null) {
				return;
			}
			int before = points.Count;
			float deck = f.Floor + f.Lift;
			float high = 0f;
			foreach (float edge in new float[] { f.X0, f.Right }) {
				float crest = CrestHeight(path, edge);
				points.Add(new Vector3(edge, deck + crest, f.Z0));
				points.Add(new Vector3(edge, deck + crest, f.Z0 + 8f));
			}
			// The crest is sampled every 4 m to find the peak for the log. With X0 at 0 and Right
			// at 10 the samples are 0, 4 and 8, so the right edge itself is not sampled.
			for (float side = f.X0; side <= f.Right; side += 4f) {
				high = Mathf.Max(high, CrestHeight(path, side));
			}
			float wallZ = f.Anchor.z - WallBehind;
			string rockNote = path.Rocks > 0
				? string.Format(CultureInfo.InvariantCulture, "{0} wall rocks ({1:F0}-{2:F0} m)", path.Rocks, path.RockLow, path.RockHigh)
				: "no wall rocks";
			string line = string.Format(
				CultureInfo.InvariantCulture,
				"{0} Start back crest: {1} steps to {2:F1} m (z {3:F0}..{4:F0}), {5}{6}, footprint +{7} points, fog wall at anchor -{8:F0}.",
				Tag,
				path.Steps,
				high,
				f.Z0,
				f.Z0 + 8f,
				rockNote,
				path.RockNote != null ? " [" + path.RockNote + "]" : "",
				points.Count - before,
				WallBehind);
			// A fog wall z beyond Z0 turns the summary into a warning.
			if (wallZ > f.Z0) {
				Plugin.Log.LogWarning(line + " The fog wall stands in front of the crest strip.");
			} else {
				Plugin.Log.LogInfo(line);
			}
			// The rim rock count has its own catch, so the summary above is logged even if it
			// fails.
			try {
				Plugin.Log.LogInfo(CrestRimLine(f, path));
			} catch (Exception ex) {
				Plugin.Log.LogWarning("[FinalAscent] Start back rim rocks: count failed (" + ex.Message + ").");
			}
		}

		private static void PlaceShoreFan() {
			try {
				ShoreFan();
			} catch (Exception ex) {
				Plugin.Log.LogWarning("[FinalAscent] Spawn fan (Shore start) failed: " + ex.Message + " - vanilla's points stay.");
			}
		}

		private static int LayerOf(string name, int fallback) {
			// Unity returns -1 for an unknown layer name, which falls back to the given layer.
			int layer = LayerMask.NameToLayer(name);
			if (layer < 0) {
				return fallback;
			}
			return layer;
		}

		/// <summary>
		/// NaN fails both tests and is returned unchanged.
		/// </summary>
		private static float Clamp01(float t) {
			if (t < 0f) {
				return 0f;
			}
			if (t > 1f) {
				return 1f;
			}
			return t;
		}

		/// <summary>
		/// Invariant culture keeps the digits free of locale formatting.
		/// </summary>
		private static string N(int value) {
			return value.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Throws on text that is not a plain integer or does not fit in an int.
		/// </summary>
		private static int Int(string text) {
			return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Marks which corner columns have a smooth join; columns whose join has no column stay
		/// false. mid rises with the square of side, so a side of 0.5 gives the floor plus 4 m.
		/// </summary>
		private static bool[] SmoothPlan(Field f, uint seed) {
			int[] front = FrontCells(f);
			bool[] smooth = new bool[f.Nx + 1];
			bool soft = SoftJoins(f);
			for (int i = 0; i <= f.Nx; i++) {
				Join join = JoinAt(f, front, i, seed);
				if (join.Col < 0) {
					continue;
				}
				float side = SideOf(f, f.CornerX(i));
				float mid = f.Floor + 16f * side * side;
				if (soft && !join.Bank) {
					// Soft joins: the join may sit at most 6 m under its raw height and must stay
					// within 18 m of mid.
					smooth[i] = join.Raw - join.Y <= 6f && Mathf.Abs(join.Y - mid) <= 18f;
				} else {
					// Otherwise banks always count as smooth, and other joins are smooth when they
					// lie at most 2 m outside mid ±18. With mid 100, Y 119 clamps to 118 and is
					// smooth, while Y 121 clamps to 118, is 3 m off, and is not.
					float held = Mathf.Clamp(join.Y, mid - 18f, mid + 18f);
					smooth[i] = join.Bank || Mathf.Abs(join.Y - held) <= 2f;
				}
			}
			return smooth;
		}

		// Short runs of open columns between two closed ones are filled by
		// interpolating the neighbours' corners.
		private static void FillLoneColumns(Field f, Form m, EdgePlan plan) {
			for (int i = 1; i < f.Nx; i++) {
				if (!plan.Open[i] || plan.Open[i - 1]) {
					continue;
				}
				int end = i;
				while (end < f.Nx && plan.Open[end + 1]) {
					end++;
				}
				int left = i - 1;
				int right = end + 1;
				int most = plan.Bridge != null ? 3 : 2;
				// Only runs shorter than most are filled: one column, or up to two when a bridge
				// plan exists. Runs reaching Nx and neighbours without a row are skipped.
				if (end - i + 1 >= most || right > f.Nx || plan.Row[left] < 0 || plan.Row[right] < 0) {
					continue;
				}
				bool sameSnap = m.Snap[left] >= 0 && m.Snap[left] == m.Snap[right];
				bool soft = SoftJoins(f);
				// Rows in front of `from` are left untouched; the margin is 48 m for soft joins,
				// FootRampMost at a non-sea foot camp, and 24 m otherwise.
				float from = Mathf.Min(m.FrontZ[left], m.FrontZ[right]) - (soft ? 48f : f.AtFoot && !f.SeaFoot ? FootRampMost : 24f);
				for (int x = i; x <= end; x++) {
					// With left 4 and right 7, column 5 gets t = 1/3.
					float t = (float)(x - left) / (right - left);
					for (int k = 0; k <= f.Nz; k++) {
						if (f.CornerZ(k) < from) {
							continue;
						}
						float a = m.Corner[left, k];
						float b = m.Corner[right, k];
						// When one neighbour corner is NaN, the other is used as it is.
						float y = float.IsNaN(a) ? b : float.IsNaN(b) ? a : a + (b - a) * t;
						float own = OwnNear(f.Own, f.Nx, f.Nz, x, k);
						bool both = !float.IsNaN(y) && !float.IsNaN(own);
						m.Deep[x, k] = !soft && both && own > y + 6f;
						// Ground lying 3 m below to 6 m above the interpolated corner pulls the
						// corner to 0.4 m under it. Ground more than 6 m above marks the cell
						// deep, except for soft joins.
						m.Corner[x, k] = both && own <= y + 6f && own > y - 3f ? Mathf.Min(y, own - 0.4f) : y;
					}
					m.Snap[x] = sameSnap ? m.Snap[left] : -1;
					m.FrontZ[x] = m.FrontZ[left] + (m.FrontZ[right] - m.FrontZ[left]) * t;
					plan.Open[x] = false;
					plan.Lip[x] = plan.Lip[left] && plan.Lip[right];
					plan.Row[x] = Mathf.Min(plan.Row[left], plan.Row[right]);
					plan.End[x] = plan.End[left] + (plan.End[right] - plan.End[left]) * t;
					plan.Filled++;
				}
			}
		}

		/// <summary>
		/// True at a foot camp or when TopFirst holds.
		/// </summary>
		private static bool NaturalHang(Field f) {
			return f.AtFoot || TopFirst(f);
		}

		/// <summary>
		/// Returns null unless TopFirst holds. Otherwise it marks open runs of one or two columns
		/// that follow a closed column and end before Nx: open columns 3 and 4 between closed 2 and
		/// 5 both become bridges.
		/// </summary>
		private static bool[] TopBridges(Field f, bool[] open) {
			if (!TopFirst(f)) {
				return null;
			}
			bool[] bridge = new bool[f.Nx + 1];
			for (int i = 1; i < f.Nx; i++) {
				if (open[i] && !open[i - 1]) {
					int end = i;
					while (end < f.Nx && open[end + 1]) {
						end++;
					}
					if (end < f.Nx && end - i + 1 < 3) {
						for (int x = i; x <= end; x++) {
							bridge[x] = true;
						}
					}
					// Jumps past the run so it is not scanned again.
					i = end;
				}
			}
			return bridge;
		}

		private static int OpenEndRow(Field f) {
			// Converts the distance to row steps of 4 m, capped at Nz; a distance of 31 m gives
			// 7.75, which rounds to row 8.
			return Mathf.Min(Mathf.RoundToInt((f.Zf - f.Z0) / 4f), f.Nz);
		}

		private static int OpenNoiseRow(Field f) {
			// The row 8 m short of Zf; with Zf 40 m past Z0 this is row 8.
			return Mathf.RoundToInt((f.Zf - 4f - 4f - f.Z0) / 4f);
		}

		private static float OpenNoisyEnd(Field f, float px, int noiseRow, uint seed) {
			// The end sits 4 m before Zf and moves back by 8 times the noise, but is held within
			// 3.5 m of the noise row's corner z.
			return Mathf.Clamp(
				f.Zf - 4f - 8f * FinalAscentSummitScree.Noise(px / 24f, 0.5f, seed ^ NoiseSalt),
				f.CornerZ(noiseRow) - 3.5f,
				f.CornerZ(noiseRow) + 3.5f);
		}

		// Scree below the open columns: onto the ground read below the edge, or
		// diving steeper down to the lava face; only runs of two or more stay.
		private static void PlanScree(Field f, Form m, EdgePlan plan) {
			int nx = f.Nx;
			// Every call rebuilds the arrays with their defaults (top -1, NaN feet and lava
			// values, ScreeTan slope), so when the lava can't be read no column has scree.
			plan.Scree = new bool[nx + 1];
			plan.Dive = new bool[nx + 1];
			plan.Term = new bool[nx + 1];
			plan.Top = new int[nx + 1];
			plan.Foot = new float[nx + 1];
			plan.Tan = new float[nx + 1];
			plan.LavaTop = new float[nx + 1];
			plan.LavaFace = new float[nx + 1];
			for (int i = 0; i <= nx; i++) {
				plan.Top[i] = -1;
				plan.Foot[i] = float.NaN;
				plan.Tan[i] = ScreeTan;
				plan.LavaTop[i] = float.NaN;
				plan.LavaFace[i] = float.NaN;
			}
			plan.Below = ScreeBelow(f);
			try {
				plan.LavaRead = ScreeLavaTops(f, plan);
			} catch (Exception ex) {
				Plugin.Log.LogWarning("[FinalAscent] Start scree: lava unreadable (" + ex.Message + ") - no scree.");
				plan.LavaRead = false;
			}
			if (!plan.LavaRead) {
				return;
			}
			bool[] want = new bool[nx + 1];
			bool[] under = new bool[nx + 1];
			for (int i = 0; i <= nx; i++) {
				int row = plan.Row[i];
				float below = plan.Below != null ? plan.Below[i] : float.NaN;
				if (!plan.Open[i] || (plan.Bridge != null && plan.Bridge[i])) {
					continue;
				}
				if (row < 0 || float.IsNaN(below) || float.IsNaN(m.Corner[i, row])) {
					continue;
				}
				float x = f.CornerX(i);
				float drop = m.Corner[i, row] - below;
				// The drop from the edge corner to the ground read below must be 3 to 70.56 m, and
				// the column must lie between the walls.
				if (x < f.WallL || x > f.WallR || drop < 3f || drop > 70.56f) {
					continue;
				}
				// Ground more than 2 m above the lava top is wanted. Lower ground is set aside as
				// under, with its foot still recorded.
				want[i] = float.IsNaN(plan.LavaTop[i]) || below > plan.LavaTop[i] + 2f;
				under[i] = !want[i];
				plan.Foot[i] = below;
			}
			bool[] first = (bool[])want.Clone();
			for (int i = 1; i < nx; i++) {
				// The first-pass copy is read so that an under column joins only when both of its
				// original neighbours were wanted, and the joining does not spread along a row.
				want[i] |= under[i] && first[i - 1] && first[i + 1];
			}
			for (int i = 0; i <= nx; i++) {
				int row = plan.Row[i];
				float x = f.CornerX(i);
				if (want[i] || !plan.Open[i] || (plan.Bridge != null && plan.Bridge[i])) {
					continue;
				}
				if (row < 0 || float.IsNaN(m.Corner[i, row]) || float.IsNaN(plan.LavaFace[i]) || x < f.WallL - 4f || x > f.WallR + 4f) {
					continue;
				}
				Vector3 top = Point(f, m, i, row);
				float foot = DiveFoot(f, plan, i, row, top);
				// 120.12 is 1.43 times 84, the same limit HangFront applies to a dive.
				if (top.y - foot >= 3f && top.y - foot <= 120.119995f) {
					want[i] = true;
					plan.Foot[i] = foot;
					plan.Tan[i] = 1.43f;
					plan.Dive[i] = true;
				}
			}
			for (int i = 0; i <= nx; i++) {
				if (!want[i] || (i > 0 && want[i - 1])) {
					continue;
				}
				int end = i;
				while (end < nx && want[end + 1]) {
					end++;
				}
				// Single wanted columns are dropped; only runs of two or more become scree.
				if (end - i + 1 < 2) {
					continue;
				}
				for (int x = i; x <= end; x++) {
					plan.Scree[x] = true;
					plan.Lip[x] = false;
					plan.Top[x] = plan.Row[x];
				}
			}
			// Columns that did not become scree lose any dive, foot or slope set above.
			for (int i = 0; i <= nx; i++) {
				if (!plan.Scree[i]) {
					plan.Dive[i] = false;
					plan.Foot[i] = float.NaN;
					plan.Tan[i] = ScreeTan;
				}
			}
			if (NaturalHang(f)) {
				SinkShallowFeet(plan);
			}
		}

		/// <summary>
		/// Each non-dive scree foot drops to the weighted mean of itself (weight 3) and up to two
		/// unbroken non-dive neighbours per side (weights 2 and 1), but never rises. For feet 10,
		/// 16 and 10 the middle becomes 88/7, about 12.6, and the first stays at 10. The clone
		/// keeps results from feeding each other.
		/// </summary>
		private static void SinkShallowFeet(EdgePlan plan) {
			int n = plan.Foot.Length;
			float[] foot = (float[])plan.Foot.Clone();
			for (int i = 0; i < n; i++) {
				if (!plan.Scree[i] || plan.Dive[i]) {
					continue;
				}
				float sum = 3f * foot[i];
				float weight = 3f;
				for (int dir = -1; dir <= 1; dir += 2) {
					for (int j = i + dir; Mathf.Abs(j - i) <= 2 && j >= 0 && j < n && plan.Scree[j] && !plan.Dive[j]; j += dir) {
						float w = 3 - Mathf.Abs(j - i);
						sum += w * foot[j];
						weight += w;
					}
				}
				plan.Foot[i] = Mathf.Min(foot[i], sum / weight);
			}
		}

		// Closed columns beside scree hang a front of their own down the slope.
		private static void PlanFronts(Field f, Form m, EdgePlan plan) {
			// Only stone fields without soft joins and with readable lava get fronts.
			if (!f.Stone || SoftJoins(f) || !plan.LavaRead) {
				return;
			}
			int nx = f.Nx;
			bool[] want = new bool[nx + 1];
			bool[] cliff = new bool[nx + 1];
			for (int i = 1; i < nx; i++) {
				float x = f.CornerX(i);
				// Candidates are inner closed columns that are not scree, have a row, have no bank
				// end, and lie within 4 m of the walls.
				if (plan.Open[i] || plan.Scree[i] || plan.Row[i] < 0 || !float.IsNegativeInfinity(m.BankEnd[i]) || x < f.WallL - 4f || x > f.WallR + 4f) {
					continue;
				}
				int row = plan.Row[i];
				bool steep = Cliff(f, m, i, row);
				// When the row is not a cliff, the walk goes down to the last row with a defined
				// corner; reaching Nz drops the column.
				while (!steep && row < f.Nz && !float.IsNaN(m.Corner[i, row + 1])) {
					row++;
				}
				if (row >= f.Nz || float.IsNaN(m.Corner[i, row])) {
					continue;
				}
				float ownLeft = f.Own[i - 1, row];
				float ownRight = f.Own[i, row];
				// A front hangs when the edge is a cliff, the ground is missing, or the ground
				// lies more than 1.5 m below the edge point.
				if (steep || float.IsNaN(ownLeft) || float.IsNaN(ownRight) || !(Mathf.Min(ownLeft, ownRight) >= Point(f, m, i, row).y - 1.5f)) {
					want[i] = HangFront(f, m, plan, i, row);
					cliff[i] = steep;
				}
			}
			for (int i = 1; i < nx; i++) {
				// A front is kept only beside scree or another wanted front.
				plan.Term[i] = want[i] && (plan.Scree[i - 1] || want[i - 1] || plan.Scree[i + 1] || want[i + 1]);
			}
			PlanLoneFronts(f, m, plan, want);
			for (int i = 1; i < nx; i++) {
				if (plan.Term[i]) {
					plan.Scree[i] = true;
					plan.Cliffs += cliff[i] ? 1 : 0;
					// Corners below the front's top are cleared so the front replaces that part of
					// the form.
					for (int k = plan.Top[i] + 1; k <= f.Nz; k++) {
						m.Corner[i, k] = float.NaN;
						m.Deep[i, k] = false;
					}
				} else if (want[i]) {
					// Wanted fronts that were not kept lose the values HangFront wrote.
					plan.Top[i] = -1;
					plan.Foot[i] = float.NaN;
					plan.Tan[i] = ScreeTan;
					plan.Dive[i] = false;
				}
			}
		}

		/// <summary>
		/// Inside the walls it first looks for a landing on the ScreeTan slope. Otherwise it dives
		/// at 1.43 onto the lava face, and with no face there is no foot. A drop under 3 m or over
		/// tan × 84 is rejected, and the plan is written only on success.
		/// </summary>
		private static bool HangFront(Field f, Form m, EdgePlan plan, int x, int row) {
			float px = f.CornerX(x);
			Vector3 top = Point(f, m, x, row);
			float foot = px >= f.WallL && px <= f.WallR ? CoolLanding(f, plan, x, row, top) : float.NaN;
			bool dive = float.IsNaN(foot);
			if (dive) {
				foot = float.IsNaN(plan.LavaFace[x]) ? float.NaN : DiveFoot(f, plan, x, row, top);
			} else {
				// A landed foot sits at least 3 m under the top.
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

		private static void PlanLoneFronts(Field f, Form m, EdgePlan plan, bool[] want) {
			bool[] held = new bool[f.Nx + 1];
			for (int i = 0; i <= f.Nx; i++) {
				// held is fixed before the loop, so fronts added below do not count as neighbours
				// for later columns.
				held[i] = plan.Term[i] && plan.Top[i] == plan.Row[i];
			}
			for (int i = 1; i < f.Nx; i++) {
				float x = f.CornerX(i);
				int row = plan.Row[i];
				// A lipped closed column between two held fronts gets a front of its own.
				if (!want[i] && held[i - 1] && held[i + 1] && plan.Lip[i] && !plan.Open[i] && !plan.Scree[i]
					&& row >= 0 && row < f.Nz && !float.IsNaN(m.Corner[i, row]) && float.IsNegativeInfinity(m.BankEnd[i])
					&& !(x < f.WallL - 4f) && !(x > f.WallR + 4f) && HangFront(f, m, plan, i, row)) {
					want[i] = true;
					plan.Term[i] = true;
					plan.LoneFronts++;
				}
			}
		}

		/// <summary>
		/// Steeper than 1.43 m of drop per metre of z; with points 4 m apart in z, a drop over 5.72
		/// m counts.
		/// </summary>
		private static bool Cliff(Field f, Form m, int x, int row) {
			if (row < 0 || row >= f.Nz || float.IsNaN(m.Corner[x, row]) || float.IsNaN(m.Corner[x, row + 1])) {
				return false;
			}
			Vector3 upper = Point(f, m, x, row);
			Vector3 lower = Point(f, m, x, row + 1);
			return upper.y - lower.y > 1.43f * (lower.z - upper.z);
		}

		private static void PlanLoneDives(Field f, Form m, EdgePlan plan) {
			if (plan.Scree == null) {
				return;
			}
			// A snapshot taken first, so a column switched to a dive here does not qualify its
			// neighbour.
			bool[] dives = new bool[f.Nx + 1];
			for (int i = 0; i <= f.Nx; i++) {
				dives[i] = plan.Scree[i] && plan.Dive[i];
			}
			for (int i = 1; i < f.Nx; i++) {
				if (!plan.Scree[i] || dives[i] || !dives[i - 1] || !dives[i + 1] || plan.Top[i] < 0 || float.IsNaN(plan.LavaFace[i])) {
					continue;
				}
				Vector3 top = Point(f, m, i, plan.Top[i]);
				float foot = DiveFoot(f, plan, i, plan.Top[i], top);
				if (top.y - foot >= 3f && top.y - foot <= 120.119995f) {
					plan.Foot[i] = foot;
					plan.Tan[i] = 1.43f;
					plan.Dive[i] = true;
				}
			}
		}

		/// <summary>
		/// Walks down-slope for up to 80 m and compares the ground, with gaps filled by lava,
		/// against the 1.43 line from the top. The foot is fixed where a stretch of contact begins,
		/// but it is reset whenever the ground drops under the line again. A stretch that lasts to
		/// the end of the walk keeps its foot; otherwise the foot is 3 m under the lava face.
		/// </summary>
		private static float DiveFoot(Field f, EdgePlan plan, int x, int row, Vector3 top) {
			float lava = plan.LavaFace[x];
			float foot = float.NaN;
			bool wasOn = false;
			for (int k = Mathf.Max(0, row); k < f.Nz; k++) {
				float run = f.Z(k) - top.z;
				if (run > 80f) {
					break;
				}
				float own = LowerOwn(f, x, k, lava);
				float slope = top.y - 1.43f * run;
				bool on = !float.IsNaN(own) && own >= slope;
				if (on && !wasOn) {
					// Ground at or under the lava gets 3 m of burial, other ground 1 m.
					foot = Mathf.Min(slope, own - (own <= lava ? 3f : 1f));
				}
				foot = on ? foot : float.NaN;
				wasOn = on;
			}
			if (!float.IsNaN(foot)) {
				return foot;
			}
			return lava - 3f;
		}

		/// <summary>
		/// Contact must hold on two rows in a row, on ground more than 2 m above the lava top; the
		/// foot from the first of the two is returned. Returns NaN when there is no such pair
		/// within 80 m.
		/// </summary>
		private static float CoolLanding(Field f, EdgePlan plan, int x, int row, Vector3 top) {
			float floor = float.IsNaN(plan.LavaTop[x]) ? float.NegativeInfinity : plan.LavaTop[x] + 2f;
			float landing = float.NaN;
			for (int k = row; k < f.Nz; k++) {
				float run = f.Z(k) - top.z;
				if (run > 80f) {
					break;
				}
				float own = LowerOwn(f, x, k, plan.LavaFace[x]);
				float slope = top.y - ScreeTan * run;
				bool on = !float.IsNaN(own) && own >= slope && own > floor;
				if (on && !float.IsNaN(landing)) {
					return landing;
				}
				landing = on ? Mathf.Min(slope, own - 1f) : float.NaN;
			}
			return float.NaN;
		}

		/// <summary>
		/// The lower ground height of cells x-1 and x, skipping cells out of range. A missing
		/// height takes the lava value, or gives NaN when there is none, and with neither cell in
		/// range the result is NaN.
		/// </summary>
		private static float LowerOwn(Field f, int x, int k, float lava) {
			float low = float.NaN;
			for (int i = x - 1; i <= x; i++) {
				if (i < 0 || i >= f.Nx) {
					continue;
				}
				float own = f.Own[i, k];
				if (float.IsNaN(own)) {
					if (float.IsNaN(lava)) {
						return float.NaN;
					}
					own = lava;
				}
				low = float.IsNaN(low) ? own : Mathf.Min(low, own);
			}
			return low;
		}

		/// <summary>
		/// Reads the tail value as one height per corner column; a missing key gives null.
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
			for (int i = 0; i <= f.Nx; i++) {
				below[i] = read[i, 0];
			}
			return below;
		}
	}
}
