/*
 * Builds the ground plateau at the foot of each chain slot and plans the props of start camp 0.
 * BuildFeet walks the slots. For each one, PlaceFoot moves the slot's root into its turned level4
 * frame, and BuildFoot decodes a received or measured field line, plans the Form with PlanFoot,
 * then lays ground, edges, water, path, layers, features and scatter into a new holder. If the
 * line does not fit, a flat line is tried; if no ground results at all, a bare pad is made
 * instead. PlanCamp0 appends hard spots to the shared f.KeepOut list and records their index
 * range, so later checks can tell the camp's own spots from the others.
 */
using System.Collections.Generic;
using UnityEngine;
namespace TrueFinalAscent
{
	internal static partial class FinalAscentStartCamp
	{
		/// <summary>True when any corner of the cell under (px, pz) holds a height.</summary>
		private static bool Built(Field f, Form m, float px, float pz)
		{
			// Cells are 4 units wide and the index is clamped to 0..Nx-1, so points outside the
			// field read the border cell; e.g. px = X0 + 9 gives cx = 2. Corners run one further,
			// to Nx, as PlanFoot's loops show.
			int cx = Mathf.Clamp(Mathf.FloorToInt((px - f.X0) / 4f), 0,
				f.Nx - 1);
			int cz = Mathf.Clamp(Mathf.FloorToInt((pz - f.Z0) / 4f), 0,
				f.Nz - 1);
			// NaN marks a corner with no height, so a single filled corner is enough to count the
			// cell as built.
			return !float.IsNaN(m.Corner[cx, cz])
				|| !float.IsNaN(m.Corner[cx + 1, cz])
				|| !float.IsNaN(m.Corner[cx, cz + 1])
				|| !float.IsNaN(m.Corner[cx + 1, cz + 1]);
		}
		/// <summary>The front edge of the camp pad's circle at this x, or negative
		/// infinity where the circle does not reach.</summary>
		private static float PadEdgeZ(Field f, float px)
		{
			// Radius 16 is the same as the "foot camp" reservation in BuildFoot.
			float r = 16f;
			float dx = px - f.CampX;
			if (Mathf.Abs(dx) >= r)
				return float.NegativeInfinity;
			// This is the far half of the circle: dx = 0 gives CampZ + 16, and dx = 12 gives CampZ
			// + sqrt(112), about CampZ + 10.6.
			return f.CampZ + Mathf.Sqrt(r * r - dx * dx);
		}
		/// <summary>True when the column stands on the foot camp's pad.</summary>
		private static bool OnFootPad(Field f, int x, int z)
		{
			if (!f.AtFoot)
				return false;
			// Radius 20 is wider than the pad circle of PadEdgeZ. The squared test avoids a root,
			// and the strict comparison leaves the exact boundary off the pad.
			float far = 20f;
			float px = f.X(x) - f.CampX;
			float pz = f.Z(z) - f.CampZ;
			return px * px + pz * pz < far * far;
		}
		/// <summary>How the plateau's front edge joins the ground ahead of it: the ramp
		/// length, and where the ground lies well above the edge, an apron that brings
		/// it down.</summary>
		private static FootJoin FootJoinAt(Field f, float px, float zFront, float yFront, uint seed)
		{
			// Ground height at the plateau's front edge; both the ramp and the apron are measured
			// against it.
			float ground = Surface(f, px, zFront, seed);
			// Keeps the front within 18 of the ground; e.g. yFront 50 over ground 20 becomes 38.
			float front = Mathf.Clamp(yFront, ground - 18f, ground + 18f);
			float stretch = 2f + 1.2f * FinalAscentSummitScree.Noise(px / 26f, 3.5f, seed ^ SaltFootRun);
			// Ramp run grows with the height step times the noisy stretch, bounded to
			// 24..FootRampMost; e.g. a step of 18 with a stretch of 2.5 gives 45.
			float run = Mathf.Clamp(Mathf.Abs(front - ground) * stretch, 24f, FootRampMost);
			float pad = PadEdgeZ(f, px);
			// Where the pad circle does not reach, pad is negative infinity, so zFront - pad is
			// infinite and the ramp clamps to the full run. Otherwise the ramp ends at the pad's
			// edge, but is never shorter than 4.
			FootJoin join = new FootJoin { Ramp = Mathf.Clamp(zFront - pad, 4f, run) };
			float fall = ground - front;
			// Only ground lying at least 1.5 above the front gets an apron; lower or level ground
			// keeps the plain ramp.
			if (fall < 1.5f)
				return join;
			float share = 0.35f + 0.4f * FinalAscentSummitScree.Noise(px / FootApronScale,
				CrestRiserMax, seed ^ SaltFootApron);
			// The apron starts a noisy share of the run before the front, but never before the
			// pad's edge.
			float start = Mathf.Max(zFront - run * (1f - share), pad);
			// The end is capped 16 short of Zf + Ahead.
			float end = Mathf.Min(start + run, f.Zf + Ahead - 4f - 12f);
			// A stretch under 4 long, or one that stops at or before the front, is not worth an
			// apron. This also guarantees a nonzero span for ApronAt's division.
			if (end - start < 4f || end <= zFront)
				return join;
			join.Apron = true;
			join.Start = start;
			join.End = end;
			// Aim sits one unit below the clamped front.
			join.Aim = front - 1f;
			join.Fall = fall;
			return join;
		}
		/// <summary>The apron's height at a point: eased from the surface down to its aim
		/// with a ragged middle, falling off past its end.</summary>
		private static float ApronAt(Field f, FootJoin join, float px, float pz, float s, float own,
			uint seed)
		{
			// t is the fraction of the way from Start to End; FootJoinAt keeps End - Start at 4 or
			// more.
			float t = (pz - join.Start) / (join.End - join.Start);
			// Before the apron starts, the surface is left as it is.
			if (t <= 0f)
				return s;
			// Past the end, the point is dropped when it is more than 12 beyond, or when the
			// column owns no height there.
			if (pz > join.End && (pz > join.End + 12f || float.IsNaN(own)))
				return float.NaN;
			float u = Mathf.Min(t, 1f);
			// The 4u(1-u) bump is 0 at both ends and 1 at u = 0.5. It is scaled by the fall and by
			// a centred noise term, so the middle is ragged while the joins stay smooth.
			float rough = FootApronRough * join.Fall * 4f * u * (1f - u)
				* (2f * FinalAscentSummitScree.Noise(px / 8f, pz / 8f, seed ^ SaltFootApronRough) - 1f);
			// Smoothstep u²(3-2u) eases from s to Aim; e.g. s = 30, Aim = 20, u = 0.5 gives 25
			// plus rough.
			float y = s + (join.Aim - s) * u * u * (3f - 2f * u) + rough;
			// Within 12 past the end the height keeps sinking 0.5 per unit; 6 beyond is 3 lower.
			if (pz > join.End)
				return y - 0.5f * (pz - join.End);
			return y;
		}
		/// <summary>Drops the owned heights that lie well below the floor.</summary>
		private static void FootPlates(Field f)
		{
			// Owned heights more than 4 below the floor become NaN, the same empty marker that
			// Built reads.
			float low = f.Floor - 4f;
			for (int x = 0; x < f.Nx; x++)
			{
				for (int z = 0; z < f.Nz; z++)
				{
					if (f.Own[x, z] < low)
						f.Own[x, z] = float.NaN;
				}
			}
		}
		private static Form PlanFoot(ChainInstance place, Field f, out uint seed,
			out StartPrint print, out Material look)
		{
			// Checks the pool with f.Tail before the field is planned.
			FinalAscentStartPool.Check(f.Tail);
			seed = PlanField(f, place);
			Form m = Shape(f, seed);
			// BuildFoot later reads f.Plot, so the form must be stored there before any laying.
			f.Plot.M = m;
			print = new StartPrint();
			// Builds the fingerprint from heights quantised to 1/16; e.g. 12.34 becomes 197. The
			// front z is added where a column snaps or has a bank, and the bank end is added where
			// there is a bank.
			for (int x = 0; x <= f.Nx; x++)
			{
				for (int z = 0; z <= f.Nz; z++)
					if (!float.IsNaN(m.Corner[x, z]))
						print.Add('g', Mathf.RoundToInt(m.Corner[x, z] * 16f));
				bool bank = !float.IsNegativeInfinity(m.BankEnd[x]);
				if (m.Snap[x] >= 0 || bank)
					print.Add('g', Mathf.RoundToInt(m.FrontZ[x] * 16f));
				if (bank)
					print.Add('g', Mathf.RoundToInt(m.BankEnd[x] * 16f));
			}
			GameObject build = GroundOf(place);
			Material ground = FinalAscentGapFill.GroundMaterial(place.Terrain, TerrainLayer)
				?? FinalAscentGapFill.GroundMaterial(build, TerrainLayer);
			Material map = FinalAscentGapFill.GroundMaterial(place.Terrain, MapLayer)
				?? FinalAscentGapFill.GroundMaterial(build, MapLayer);
			// Stone feet prefer the map layer's material and others prefer the terrain layer's;
			// _sand is the last fallback.
			look = (f.Stone ? map ?? ground : ground ?? map) ?? _sand;
			// On a sea foot the terrain's own ground material wins whenever one is found.
			if (f.SeaFoot)
				look = SeaBed(place) ?? look;
			FoldStyle(print, f, look);
			return m;
		}
		/// <summary>The material of the terrain's own "Ground" renderer on the terrain
		/// layer, for a foot on water.</summary>
		private static Material SeaBed(ChainInstance place)
		{
			if (place.Terrain == null)
				return null;
			// The true argument includes inactive children. The first renderer that matches is
			// used.
			foreach (MeshRenderer r in place.Terrain.GetComponentsInChildren<MeshRenderer>(true))
			{
				if (r.name == "Ground" && r.gameObject.layer == TerrainLayer && r.sharedMaterial != null)
					return r.sharedMaterial;
			}
			return null;
		}
		internal static System.Collections.IEnumerator BuildFeet()
		{
			List<ChainInstance> places = FinalAscentChain.Instances;
			for (int i = 0; i < places.Count; i++)
			{
				var start = places[i];
				// Skips slots with no foot plateau, no root, a ModId, or an owner other than
				// itself.
				if (!FinalAscentChain.FootPlateau(i) || start.Root == null
					|| start.ModId != null || start.Owner != start.Index)
					continue;
				FinalAscentKeepAlive.Tick();
				FootCtx ctx = FootAt(i);
				string src;
				// A failure is logged and recorded in the report line, and the loop goes on to the
				// next slot.
				try
				{
					src = PlaceFoot(start, ctx);
				}
				catch (System.Exception ex)
				{
					src = "FAILED (" + ex.Message + ")";
					Plugin.Log.LogError(string.Format("{0} Foot plateau of slot {1}: {2}",
						Tag, i + 1, ex));
				}
				// No plateau made the ground: a bare pad and drop instead.
				if (FinalAscentDescent.GroundOf(i) == null)
				{
					try
					{
						GameObject bare = FinalAscentDescent.BareFoot(i);
						ctx.Holder = bare != null ? bare.transform : null;
						src += bare != null ? "; bare pad and drop instead" : "; NO ground";
					}
					catch (System.Exception ex)
					{
						src += "; bare pad failed too";
						Plugin.Log.LogError(string.Format("{0} Bare foot pad of slot {1}: {2}",
							Tag, i + 1, ex));
					}
				}
				Plugin.Log.LogInfo(string.Format("{0} Builder: foot plateau of slot {1} {2}: {3}",
					Tag, i + 1, start.Kind, src));
				// One frame is yielded after each slot, with Hold before it and Resume and Mark
				// after it.
				FinalAscentFrames.Hold();
				yield return null;
				FinalAscentFrames.Resume();
				FinalAscentFrames.Mark();
			}
		}
		private static string PlaceFoot(ChainInstance place, FootCtx c)
		{
			int i = place.Index;
			// Camp position comes in the level4 frame, along with the Ahead and Drop values for
			// this slot.
			c.Camp = FinalAscentChain.FootPlateauLevel4(i, out c.Ahead, out c.Drop);
			Transform tr = place.Root.transform;
			Vector3 wp = tr.position;
			Quaternion wr = tr.rotation;
			GameObject build = null;
			// EnterFoot, the hidden sea and _foot are all undone in the finally block, even when
			// building throws.
			FinalAscentStartPool.EnterFoot(place);
			string src;
			GameObject shadow = FinalAscentShoreMid.HideSea(place);
			_foot = c;
			try
			{
				// The root is moved into the half-turned level4 frame, and physics is synced so
				// queries made during the build see it there.
				tr.SetPositionAndRotation(FinalAscentChain.TurnedLevel4(wp, place.Offset,
					place.Pivot), FinalAscentChain.HalfTurn * wr);
				Physics.SyncTransforms();
				src = BuildFoot(place, c, out build);
			}
			finally
			{
				// Puts the root back in its original pose before anything else is touched.
				tr.SetPositionAndRotation(wp, wr);
				if (shadow != null)
					shadow.SetActive(true);
				_foot = null;
				FinalAscentStartPool.LeaveFoot();
				Physics.SyncTransforms();
			}
			// Without a built holder there is nothing to place; the report text still explains
			// why.
			if (build == null)
				return src;
			Vector3 at;
			Quaternion rot;
			// The holder is built in the level4 frame, then moved to the foot frame, parented with
			// its world pose kept, and only now activated.
			FinalAscentChain.FootFrame(i, out at, out rot);
			build.transform.SetPositionAndRotation(at, rot);
			build.transform.SetParent(FinalAscentChain.AddOnParent(place), true);
			build.SetActive(true);
			Physics.SyncTransforms();
			c.Holder = build.transform;
			FinalAscentDescent.SetFootGround(i, build);
			return src;
		}
		private static string FootMismatch(Field f, FootCtx c)
		{
			// Splits the camp height into whole units plus sixteenths; e.g. 12.3 gives lvl 12 and
			// q 5. A height such as 12.7 rounds up, giving lvl 13 and q -5.
			int lvl = Mathf.RoundToInt(c.Camp.y);
			int q = Mathf.RoundToInt((c.Camp.y - lvl) * 16f);
			int back = FootZ0(c.Camp);
			int camp = Mathf.RoundToInt(c.Camp.x);
			// A null result means the line was made for this very foot; any difference in floor,
			// back row or camp x rejects it.
			if (f.Base != lvl || f.FloorQ != q || f.Z0 != back || f.Cx != camp)
				return string.Format("line for another foot plan (camp x {0}, floor {1:F2}, back row z {2}; here x {3}, "
					+ "floor {4:F2}, back row z {5}) - version skew?",
					f.Cx, f.Base + f.FloorQ / 16f, f.Z0, camp, lvl + q / 16f, back);
			return null;
		}
		private static string BuildFoot(ChainInstance place, FootCtx c, out GameObject holder)
		{
			holder = null;
			FinalAscentStartBudget.Begin();
			char letter = FinalAscentChain.LetterOf(place.Kind);
			string how = "from the package";
			string received = c.Received;
			// With no line in the package this machine measures for itself. If measuring fails it
			// falls back to a flat line at the planned floor.
			if (received == null)
			{
				if (FinalAscentDelivery.ClientMode)
					Plugin.Log.LogWarning(string.Format("{0} Foot spot slot {1}: no measuring field in the package - this machine measures ",
						Tag, c.Index + 1) + "itself, the foot may differ from the host.");
				string measured = null;
				string why = "";
				try
				{
					measured = Measure(place, c.Camp, letter, out why);
				}
				catch (System.Exception ex)
				{
					measured = null;
					why = "measuring failed: " + ex.Message;
					Plugin.Log.LogError(string.Format("{0} Foot spot: measuring failed: {1}", Tag, ex));
				}
				finally
				{
					// PlateRoots is cleared whether measuring worked or not.
					PlateRoots.Clear();
				}
				how = measured != null ? "measured" : "flat at the planned floor (" + why + ")";
				// "|-" marks that no fingerprint was sent with this line.
				received = (measured ?? FlatFoot(place, c.Camp, letter)) + "|-";
			}
			// The text after the last bar is the sender's fingerprint. With no bar, or a bar at
			// position 0, the whole text is the line and "-" is used.
			int bar = received.LastIndexOf('|');
			string line = bar > 0 ? received.Substring(0, bar) : received;
			string sent = bar > 0 ? received.Substring(bar + 1) : "-";
			System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
			Field f = null;
			Form m = null;
			uint seed = 0u;
			StartPrint print = null;
			Material look = null;
			// There are at most two attempts: the given line first, then a flat line. A mismatch
			// uses continue to reach the flat try, and if that also fails, m stays null.
			for (int attempt = 0; m == null && attempt < 2; attempt++)
			{
				try
				{
					if (attempt > 0)
					{
						line = FlatFoot(place, c.Camp, letter);
						sent = "-";
					}
					f = Decode(line, letter);
					string wrong = f == null ? "measuring field unreadable or for another biome"
						: FootMismatch(f, c);
					if (wrong != null)
					{
						Plugin.Log.LogWarning(string.Format("{0} Foot spot slot {1}: {2}", Tag, c.Index + 1, wrong)
							+ (attempt == 0 ? " - flat." : "."));
						how = "flat (" + wrong + ")";
						continue;
					}
					m = PlanFoot(place, f, out seed, out print, out look);
				}
				catch (System.Exception ex)
				{
					m = null;
					how = "flat (planning failed: " + ex.Message + ")";
					Plugin.Log.LogError(string.Format("{0} Foot spot slot {1}: planning the plateau failed{2}: {3}",
						Tag, c.Index + 1, attempt == 0 ? " - flat" : "", ex));
				}
			}
			if (m == null)
				return "FAILED (no plateau could be planned)";
			PlateauPlot plot = f.Plot;
			// The holder stays inactive until PlaceFoot has moved and parented it.
			GameObject root = new GameObject("FA_DescentFoot~" + (c.Index + 1));
			root.SetActive(false);
			holder = root;
			plot.HullParts = new Vector4[0];
			// Hull bounds start inverted, so the first part added sets both corners.
			plot.HullMin = new Vector2(float.MaxValue, float.MaxValue);
			plot.HullMax = new Vector2(float.MinValue, float.MinValue);
			int triangles = 0;
			int rocks = 0;
			int plants = 0;
			string from = "";
			string extra = "";
			// All laying shares one try block, so a failure part-way keeps whatever was already
			// built. Before each placing step, plot.Group is set to the step's target group.
			try
			{
				Transform ground = NewGroup(root.transform, "FA_StartGround");
				Transform layers = NewGroup(root.transform, "FA_StartLayers");
				Transform scatter = NewGroup(root.transform, "FA_StartScatter");
				Transform style = NewGroup(root.transform, "FA_StartStyle");
				plot.Holder = root.transform;
				plot.Spots = new FinalAscentStartSpots();
				plot.Print = print;
				triangles = look != null ? Lay(f, m, ground, look) : 0;
				if (look != null)
					LayEdges(f, m, ground, look);
				LayWater(f, m, ground);
				// Each field keep-out is copied as a hard spot, since Spot is changed through a
				// local copy.
				foreach (Spot keep in f.KeepOut)
				{
					Spot hard = keep;
					hard.Hard = true;
					plot.Spots.Add(hard);
				}
				plot.Reserve(f.CampX, f.CampZ, 16f, false, "foot camp");
				plot.Group = scatter;
				PlacePath(plot);
				plot.Group = layers;
				bool layered = false;
				PlaceLayers(plot, ref layered);
				plot.Group = style;
				f.Style.Features(plot);
				rocks = Scatter(f, m, place, scatter, seed, plot.Spots, print, layered,
					out plants, out from, out extra);
				plot.Group = style;
				f.Style.Dress(plot);
				FinalAscentStartBudget.Shade(plot, 72f);
				Plugin.Log.LogInfo(Tag + " " + FinalAscentStartCopy.Line());
			}
			catch (System.Exception ex)
			{
				Plugin.Log.LogError(string.Format("{0} Foot spot slot {1}: building the plateau failed, finishing with what stands: {2}",
					Tag, c.Index + 1, ex));
			}
			Plugin.Log.LogInfo(Tag + " " + FinalAscentStartBudget.Line(watch.Elapsed.TotalSeconds));
			// print is set here, because m is only non-null after PlanFoot has run.
			string printed = print.Text();
			// Stores the line with the sender's fingerprint, or with this machine's own when none
			// was sent.
			c.Line = line + "|" + (sent == "-" ? printed : sent);
			string compared = StartPrint.Compare(sent, printed);
			return string.Format("{0}, floor {1:F1} (level4 frame), camp z {2:F1}, drop {3:F0} m to {4:F0} before it, ",
					how, f.Floor, f.CampZ, f.EdgeDrop, f.EdgeAhead)
				+ string.Format("join row z {0}, plateau x {1}..{2:F0} z {3}..{4}, {5} cells ({6} of {7} columns on ",
					f.Zf, f.X0, f.Right, f.Z0, f.Zf, m.Cells, m.Joined, f.Nx + 1)
				+ string.Format("the block's ground, {0} on the measured edge{1}), {2} triangles ",
					m.Rimmed, f.Plates ? ", on the slab table" : "", triangles)
				+ string.Format("({0}), {1} mounds, {2} rocks and {3} plants from {4}{5}, ",
					look != null ? look.name : "no material", f.Mounds.Length, rocks, plants, from, extra)
				+ string.Format("{0} ridge part(s) razed, line {1} KB, fingerprint {2}{3}.",
					c.Razed.Count, c.Line.Length / 1024, printed, compared);
		}
		/// <summary>Plans the start camp's kit bags, rock stack, mushroom cap and supplies,
		/// keeping each chosen spot out of the field.</summary>
		private static void PlanCamp0(Field f, uint seed)
		{
			// Any earlier plan for this field is replaced.
			Camp0Plan plan = new Camp0Plan();
			Camp0Plans.Remove(f);
			Camp0Plans.Add(f, plan);
			// KeepFrom and KeepTo bracket the keep-outs added here; Camp0Clear with own false
			// ignores that range.
			plan.KeepFrom = f.KeepOut.Count;
			plan.Side = FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(seed, Camp0SaltBag, 0u), 0) < 0.5f
				? -1f : 1f;
			// Bag 0 goes on Side and the rest on the opposite side. Spots are tried in Camp0Spots
			// order, and the first clear one is kept.
			for (int bag = 0; bag < plan.BagT.Length; bag++)
			{
				float side = bag == 0 ? plan.Side : -plan.Side;
				for (int t = 0; t < Camp0Spots.Length; t++)
				{
					Vector2 at = Camp0BagAt(f, side, t);
					if (Camp0Clear(f, plan, null, true, -1, at.x, at.y, 1.5f, 14f))
					{
						plan.BagT[bag] = t;
						f.KeepOut.Add(new Spot { X = at.x, Z = at.y, R = 1.5f, Rock = false, Hard = true });
						break;
					}
				}
			}
			StartClimb climb = f.Style != null ? f.Style.Climb : null;
			if (climb != null && climb.Rocks != null && climb.Rocks.Length != 0)
			{
				// The loop stops at the first spot that passes, since StackT is then 0 or more.
				for (int t = 0; t < 10 && plan.StackT < 0; t++)
				{
					Vector2 at = Camp0StackAt(f, seed, t);
					if (Camp0StackOk(f, plan, null, true, at))
					{
						plan.StackT = t;
						plan.Stack = at;
						// The stack's keep-out index is kept so the cap check can skip it; the cap
						// is meant to sit near the stack.
						plan.StackKeep = f.KeepOut.Count;
						f.KeepOut.Add(new Spot { X = at.x, Z = at.y, R = 7f, Rock = true, Hard = true });
					}
				}
				// A cap is only tried when the climb bounces and a stack was placed.
				for (int t = 0; climb.Bounce && plan.StackT >= 0 && t < 10 && !plan.Cap; t++)
				{
					Vector2 at = Camp0MushAt(f, seed, plan.Stack, t);
					if (Camp0Clear(f, plan, null, true, plan.StackKeep, at.x, at.y, Camp0MushDisc, 14f))
					{
						plan.Cap = true;
						f.KeepOut.Add(new Spot { X = at.x, Z = at.y, R = Camp0MushDisc, Rock = false, Hard = true });
					}
				}
			}
			StartSupply[] supplies = f.Style != null ? f.Style.Supplies : null;
			for (int s = 0; supplies != null && s < supplies.Length; s++)
			{
				StartSupply def = supplies[s];
				if (def == null || (def.Template == null && def.Item == null))
					continue;
				// Item supplies reserve radius 1 and template supplies 2.5.
				float r = def.Item != null ? 1f : 2.5f;
				for (int j = 0; j < def.Count; j++)
				{
					// Each copy gets up to 12 tries; a copy with no clear spot is left out.
					for (int t = 0; t < 12; t++)
					{
						Vector2 at = Camp0SupplyAt(f, seed, plan.Side, def, s, j, t);
						if (Camp0Clear(f, plan, null, true, -1, at.x, at.y, r, 14f))
						{
							plan.Supplies.Add(new Camp0Supply { Def = s, Index = j, T = t, X = at.x, Z = at.y, R = r });
							f.KeepOut.Add(new Spot { X = at.x, Z = at.y, R = r, Rock = false, Hard = true });
							break;
						}
					}
				}
			}
			plan.KeepTo = f.KeepOut.Count;
		}
		private static Vector2 Camp0BagAt(Field f, float side, int t)
		{
			// t past the table's end reuses the last entry, and side mirrors the x offset.
			Vector2 spot = Camp0Spots[Mathf.Min(t, Camp0Spots.Length - 1)];
			return new Vector2(f.Anchor.x + side * spot.x, f.Anchor.z + spot.y);
		}
		private static Vector2 Camp0StackAt(Field f, uint seed, int t)
		{
			uint h = FinalAscentSummitScree.Mix(seed, Camp0SaltStack, (uint)(1 + t));
			// The base side comes from a fixed roll, and odd tries flip it, so the stack
			// alternates sides.
			float side = FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(seed, Camp0SaltStack, 0u), 0) < 0.5f
				? -1f : 1f;
			side = (t & 1) == 0 ? side : -side;
			// The stack lies 30 plus 16·roll across from the anchor and 4 plus 18·roll along it.
			float across = 30f + 16f * FinalAscentSummitScree.Roll(h, 0);
			float along = 4f + 18f * FinalAscentSummitScree.Roll(h, 1);
			return new Vector2(f.Anchor.x + side * across, f.Anchor.z + along);
		}
		private static Vector2 Camp0MushAt(Field f, uint seed, Vector2 stack, int t)
		{
			uint h = FinalAscentSummitScree.Mix(seed, Camp0SaltCap, (uint)(1 + t));
			float dx = f.Anchor.x - stack.x;
			float dz = f.Anchor.z - stack.y;
			float dist = Mathf.Sqrt(dx * dx + dz * dz);
			int best = 0;
			float bestDot = -2f;
			// Picks the one of 16 directions best aligned with the way from the stack to the
			// anchor. At near-zero distance every dot is 0 and direction 0 stays.
			for (int k = 0; k < 16; k++)
			{
				float dot = dist > 0.01f
					? (FinalAscentStartRelief.DirX(k) * dx + FinalAscentStartRelief.DirZ(k) * dz) / dist : 0f;
				if (dot > bestDot)
				{
					bestDot = dot;
					best = k;
				}
			}
			// (int)(roll·5) is capped at 4, then 2 is taken off; e.g. roll 0.5 gives 2, so shift
			// is 0.
			int shift = Mathf.Min((int)(FinalAscentSummitScree.Roll(h, 2) * 5f), 4) - 2;
			// The & 15 wraps the direction; best 15 with shift 2 becomes 1.
			int dir = (best + shift) & 15;
			float reach = 6f + 3f * FinalAscentSummitScree.Roll(h, 1);
			return new Vector2(stack.x + FinalAscentStartRelief.DirX(dir) * reach,
				stack.y + FinalAscentStartRelief.DirZ(dir) * reach);
		}
		private static Vector2 Camp0SupplyAt(Field f, uint seed, float kitSide, StartSupply def, int s, int j, int t)
		{
			// The hash key packs s, j and t in base 16; e.g. s 1, j 2, t 3 gives 291.
			uint h = FinalAscentSummitScree.Mix(seed, Camp0SaltSupply, (uint)((s * 16 + j) * 16 + t));
			// Side flips with the parity of j + t, so copies and retries alternate around the
			// path.
			float side = ((j + t) & 1) == 0 ? kitSide : -kitSide;
			float dz = def.DzMin + (def.DzMax - def.DzMin) * FinalAscentSummitScree.Roll(h, 0);
			float dx = def.DxMin + (def.DxMax - def.DxMin) * FinalAscentSummitScree.Roll(h, 1);
			float z = f.Anchor.z + dz;
			// The x offset is measured from the path's x at that z, not from the anchor.
			return new Vector2(PathX(f, z) + side * dx, z);
		}
		private static bool Camp0Clear(Field f, Camp0Plan plan, List<Spot> placed, bool own, int skip,
			float x, float z, float r, float edge)
		{
			// Keeps the spot an edge margin inside the sides and back, and 30 short of the front
			// row Zf.
			if (x < f.X0 + edge || x > f.Right - edge || z < f.Z0 + edge || z > f.Zf - 30f)
				return false;
			for (int k = 0; k < f.KeepOut.Count; k++)
			{
				if (k == skip)
					continue;
				// With own false and a plan given, the plan's own keep-outs are ignored.
				if (own || plan == null || k < plan.KeepFrom || k >= plan.KeepTo)
				{
					if (Camp0Touch(f.KeepOut[k], x, z, r))
						return false;
				}
			}
			if (placed != null)
			{
				foreach (Spot one in placed)
				{
					if (Camp0Touch(one, x, z, r))
						return false;
				}
			}
			return true;
		}
		private static bool Camp0Touch(Spot one, float x, float z, float r)
		{
			float dx = one.X - x;
			float dz = one.Z - z;
			// Adds a 0.3 gap between the radii; just touching counts as a clash.
			float reach = one.R + r + 0.3f;
			return dx * dx + dz * dz < reach * reach;
		}
		private static bool Camp0StackOk(Field f, Camp0Plan plan, List<Spot> placed, bool own, Vector2 at)
		{
			float dx = at.x - f.Anchor.x;
			float dz = at.y - f.Anchor.z;
			// 1156 is 34², so the stack stays at least 34 from the anchor. It also needs a 49 edge
			// margin and must stay out of the sight cone.
			if (dx * dx + dz * dz < 1156f || !Camp0Clear(f, plan, placed, own, -1, at.x, at.y, 7f, 49f)
				|| InSightCone(f, at.x, at.y, 7f))
				return false;
			// The path's x at z-7, z and z+7 must each lie at least 19 away from the stack.
			for (int k = -1; k <= 1; k++)
			{
				if (Mathf.Abs(at.x - PathX(f, at.y + k * 7f)) < 19f)
					return false;
			}
			return true;
		}
		private static void Camp0Try(string what, System.Action part)
		{
			// A failed camp part is logged as a warning and the other parts go on.
			try
			{
				part();
			}
			catch (System.Exception ex)
			{
				Plugin.Log.LogWarning(Tag + " Start camp 0 " + what + ": failed (" + ex.Message
					+ ") - the other parts stay.");
			}
		}
		private static void Camp0Luggage(PlateauPlot plot, Camp0Plan plan, List<Spot> placed, Camp0Tally tally)
		{
			Field f = plot.F;
			SpawnPool pool = FinalAscentChain.LuggagePool(f.Kind);
			for (int d = 0; d < Camp0KitBags.Length; d++)
			{
				float side = d == 0 ? plan.Side : -plan.Side;
				Vector2 at = default(Vector2);
				bool found = false;
				// Scans forward from the planned spot and takes the first one on laid ground. The
				// planned spot itself skips the clear test, since its keep-out is its own; later
				// spots must be clear of other keep-outs and of placed spots.
				for (int t = Mathf.Max(plan.BagT[d], 0); t < Camp0Spots.Length && !found; t++)
				{
					at = Camp0BagAt(f, side, t);
					found = plot.Laid(at.x, at.y)
						&& (t == plan.BagT[d] || Camp0Clear(f, plan, placed, false, -1, at.x, at.y, 1.5f, 14f));
				}
				if (!found)
				{
					tally.Missing++;
					Plugin.Log.LogWarning(Tag + " Start kit: no ground for the bag " + Camp0KitBags[d]
						+ " - left in the wreck.");
					continue;
				}
				bool sleeper;
				GameObject bag = Camp0TakeBag(plot.Group, Camp0KitBags[d], Camp0SmallFamily, out sleeper);
				if (bag == null)
				{
					tally.Missing++;
					Plugin.Log.LogWarning(Tag + " Start kit: bag " + Camp0KitBags[d]
						+ " not in the wreck - no kit luggage there.");
					continue;
				}
				// Rolls a turn from 0 to 360 per bag from the plot's seeded roll.
				float turn = plot.Roll(Camp0SaltBag, 1 + d, 0) * 360f;
				Vector3 normal;
				float y = plot.MeshHeight(at.x, at.y, out normal);
				Vector3 pose;
				float low;
				float high;
				// The pose sampler reads mesh height at any point. A failed pose is only warned
				// about, and the bag is still noted.
				if (!Camp0Pose(bag, at.x, at.y, turn, normal, (wx, wz) =>
					{
						Vector3 n;
						return plot.MeshHeight(wx, wz, out n);
					}, 0.05f, 2f, out pose, out low, out high, float.NaN))
					Plugin.Log.LogWarning(Tag + " Start kit: bag " + Camp0KitBags[d] + " has no mesh to lay down.");
				FinalAscentSegments.FromPool(bag, pool);
				Camp0Note(plot, bag, Camp0KitBags[d], sleeper, false, pool, pose, new Vector3(at.x, y, at.y), 0f, turn);
				tally.Sleepers += sleeper ? 1 : 0;
				tally.Clones += sleeper ? 0 : 1;
				// Reserved on the plot and added to placed, so later camp parts keep clear of it.
				plot.Reserve(at.x, at.y, 1.5f, false, "kit bag");
				placed.Add(new Spot { X = at.x, Z = at.y, R = 1.5f, Rock = false, Hard = true });
			}
		}
		/// <summary>Takes the wreck's own sleeping bag of that name onto the kit, or
		/// else a clone of it or of a bag of the family.</summary>
		private static GameObject Camp0TakeBag(Transform kit, string plain, string family, out bool sleeper)
		{
			sleeper = false;
			Transform wreck = _wreck;
			if (wreck == null)
				return null;
			// The wreck's own inactive bag is used unless ForceKitFallback is set; in that case it
			// only serves as the donor for a clone.
			GameObject own = Camp0Sleeper(wreck, plain);
			if (own != null && !ForceKitFallback)
			{
				own.transform.SetParent(kit, true);
				Camp0Quiet(own);
				own.SetActive(true);
				sleeper = true;
				return own;
			}
			GameObject donor = own ?? Camp0Donor(wreck, family);
			if (donor == null)
				return null;
			GameObject clone = Camp0Clone(donor, kit);
			Camp0Quiet(clone);
			clone.SetActive(true);
			return clone;
		}
		private static GameObject Camp0Sleeper(Transform wreck, string plain)
		{
			// Only direct, inactive children of the wreck that have Luggage can match.
			for (int k = 0; k < wreck.childCount; k++)
			{
				Transform child = wreck.GetChild(k);
				if (!child.gameObject.activeSelf && FinalAscentNames.Plain(child.name) == plain
					&& child.GetComponent<Luggage>() != null)
					return child.gameObject;
			}
			return null;
		}
		private static GameObject Camp0Donor(Transform wreck, string family)
		{
			for (int k = 0; k < wreck.childCount; k++)
			{
				Transform child = wreck.GetChild(k);
				// Any direct child with Luggage whose plain name starts with the family matches,
				// whether active or not. A null name reads as empty.
				if ((FinalAscentNames.Plain(child.name) ?? "").StartsWith(family, System.StringComparison.Ordinal)
					&& child.GetComponent<Luggage>() != null)
					return child.gameObject;
			}
			return null;
		}
	}
}
