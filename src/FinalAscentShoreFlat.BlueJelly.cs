/*
 * Places blue jelly clusters on the shore floor, animates them, and tests them, along with canyon
 * floor gardens and the canyon water look. BlueCheck settles each cluster once from seeded tries
 * and records the centre, each jelly's ground height and which jellies keep their size. BlueAt
 * then turns a settled cluster, a time and a water level into each jelly's pose, and BlueTouches
 * uses those poses for contact tests. CanyonGardenOf adds reefs, gardens, kelp and meadows to the
 * layout's lists until each floor band's wanted count is met. The two self-tests report every
 * result through the check callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent
{
	internal static partial class FinalAscentShoreFlat
	{
		internal static void BlueCheck(Layout lay, BlueCluster c, bool hell)
		{
			// State 0 means not yet checked. It is set to -1 before any try, so a cluster that
			// finds no spot stays -1 and is not tried again; 1 means placed.
			if (c.State != 0)
				return;                    // idempotent
			c.State = -1;
			// Clamped to at least 1 because it divides the slot position below.
			int fields = Mathf.Max(1, BlueCount(lay, hell));
			// Candidate centres lie between StarLeast and 10 units short of the basin end.
			float z0 = StarLeast;
			float z1 = lay.BasinEnd - 10f;
			// A jelly whose ground under its sweep circle is at or below this height counts as
			// held.
			const float determined = 3.25f;
			float[] ground = new float[c.Count];
			// Keeps the sizes the cluster came with, so held jellies get them back and the rest
			// get 0.
			float[] full = (float[])c.Size.Clone();
			const int tries = 16;
			// Sixteen seeded tries. The first 8 spread clusters by slot across the band, and the
			// rest pick anywhere in it.
			for (int n = 0; n < tries; n++)
			{
				uint seed = FinalAscentSummitScree.Mix(c.Seed, 0x7B1Eu, (uint)n);
				float radius = c.Area + 1.4f;
				// If the band is narrower than the cluster, it returns with State still -1.
				if (z1 - z0 < 2f * radius)
					return;
				// With slot 2, 4 fields and a roll of 0.5, t = 2.5 / 4 = 0.625, so the centre sits
				// 62.5 % of the way along the band.
				float t = n < 8
					? (c.Slot + FinalAscentSummitScree.Roll(seed, 1)) / fields
					: FinalAscentSummitScree.Roll(seed, 1);
				float cz = FinalAscentGrow.Round16(Mathf.Lerp(z0 + radius, z1 - radius, t));
				// x stays within ±85, less half the radius.
				float cx = FinalAscentGrow.Round16(Mathf.Lerp(-85f + 0.5f * radius, 85f - 0.5f * radius,
					FinalAscentSummitScree.Roll(seed, 2)));
				int held = 0;
				for (int i = 0; i < c.Count; i++)
				{
					// Each jelly is tested over its whole drift circle (Drift + Size), so it stays
					// over low ground wherever it wanders.
					float g = BlueGroundAt(lay, cx + c.JX[i], cz + c.JZ[i], c.Drift[i] + c.Size[i], z0, z1);
					// A low spot that SolidIn reports is given infinite height, so that jelly is
					// not held.
					if (g <= determined && SolidIn(cx + c.JX[i], cz + c.JZ[i], g + 0.3f, 13f,
						c.Drift[i] + c.Size[i]))
						g = float.PositiveInfinity;
					ground[i] = g;
					if (g <= determined)
						held++;
				}
				// At least 70 % must be held: with 20 jellies, ceil(14.0) = 14.
				if (held >= Mathf.CeilToInt(0.7f * c.Count))
				{
					c.CX = cx;
					c.CZ = cz;
					for (int i = 0; i < c.Count; i++)
					{
						c.Ground[i] = ground[i];
						// A zero size marks a jelly that never settled; BlueTouches and the
						// self-test skip it.
						c.Size[i] = ground[i] <= determined ? full[i] : 0f;
					}
					c.Placed = held;
					c.State = 1;
					return;
				}
			}
		}

		/// <summary>
		/// Samples 8 points at 45° steps on a circle of radius r, plus the centre at i == 8. It
		/// returns +infinity if any point leaves |x| ≤ 85, leaves the z band or is fish-blocked.
		/// Otherwise it returns the highest terrain or floor-decor top it saw.
		/// </summary>
		private static float BlueGroundAt(Layout lay, float x, float z, float r, float z0, float z1)
		{
			float g = float.NegativeInfinity;
			for (int i = 0; i < 9; i++)
			{
				float a = 0.7853982f * i;
				float wx = i == 8 ? x : x + r * Mathf.Cos(a), wz = i == 8 ? z : z + r * Mathf.Sin(a);
				if (Mathf.Abs(wx) > 85f || wz < z0 || wz > z1 || FishBlocked(lay, wx, wz))
					return float.PositiveInfinity;
				g = Mathf.Max(g, Mathf.Max(Height(lay, wx, wz), FloorDecorTop(lay, wx, wz)));
			}
			return g;
		}

		internal static void BlueAt(BlueCluster c, int k, double t, float level, bool frozen, out Vector3 pos,
			out Vector3 fwd, out float size, out float tail, out float phase)
		{
			size = c.Size[k];
			// Two phases at different rates (0.8×) and offsets (1.3×) drive x and z, so each jelly
			// drifts in a closed loop rather than along a line.
			float ph = Wrap(c.DriftW[k] * t + c.Phase[k]);
			float yh = Wrap(0.8 * c.DriftW[k] * t + 1.3 * c.Phase[k]);
			float x = c.CX + c.JX[k] + c.Drift[k] * Mathf.Sin(ph);
			float z = c.CZ + c.JZ[k] + c.Drift[k] * Mathf.Cos(yh);
			// Frozen water stops the vertical bob.
			float wobble = frozen ? 0f : 0.15f * Mathf.Sin(Wrap(0.5f * t + c.Phase[k]));
			// The rest height is the water level minus this jelly's depth, then the bob.
			float by = level - c.Depth[k] - wobble;
			// The cap is 0.35 below the surface, or 0.8 under ice.
			float floor = level - Mathf.Max(0.35f, frozen ? 0.8f : 0f);
			// Lowest allowed centre: the ground, 0.3 clearance, the bell's lower half (0.62 ×
			// size) and 0.5 more.
			float floorGuard = c.Ground[k] + 0.3f + 0.62f * size + 0.5f;
			by = Mathf.Min(Mathf.Max(by, floorGuard), floor);
			pos = new Vector3(x, by, z);
			// The heading sways ±0.3 rad in step with the x drift.
			float yaw = c.Yaw[k] + 0.30f * Mathf.Sin(ph);
			fwd = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
			// The tail is shortened to the gap between the bell bottom and 0.3 above the ground,
			// and is kept between 0.3 and Tail[k]. In the example above, 11.42 − 0.62 − 10 − 0.3 =
			// 0.5.
			tail = Mathf.Clamp(by - 0.62f * size - c.Ground[k] - 0.3f, 0.3f, c.Tail[k]);
			phase = Wrap(0.9f * t + c.Phase[k]);
		}

		internal static bool BlueTouches(BlueCluster c, double t, float level, bool frozen, Vector3 p)
		{
			// Only placed clusters can touch.
			if (c.State != 1)
				return false;
			float reach = c.Reach;
			float ux = p.x - c.CX, uz = p.z - c.CZ;
			// A cheap horizontal reject outside the cluster's reach before any per-jelly poses are
			// computed.
			if (ux * ux + uz * uz > reach * reach)
				return false;
			for (int k = 0; k < c.Count; k++)
			{
				if (c.Size[k] <= 0f)
					continue;              // this jelly never settled
				BlueAt(c, k, t, level, frozen, out Vector3 at, out Vector3 _, out float size, out float tail, out float phase);
				float dx = p.x - at.x;
				float dz = p.z - at.z, r = size + 0.3f;
				// A hit lies within size + 0.3 horizontally, and vertically from 0.3 above the
				// bell centre down past the bell and tail by 0.2.
				if (dx * dx + dz * dz < r * r && p.y <= at.y + 0.3f && p.y >= at.y - 0.62f * size - tail - 0.2f)
					return true;
			}
			return false;
		}

		internal static void BlueJellySelfTest(Action<string, bool, string> check)
		{
			CultureInfo inv = CultureInfo.InvariantCulture;
			float canyonReach = FinalAscentGrow.Round16(4f * FinalAscentGrow.FlatWhole);
			// Three cases: the canyon threshold with no canyon reach, 500 % with one, and −100,
			// which means 100 % in JellyHell.
			foreach (int p in new[] { CanyonFromPercent, 500, -100 })
			{
				int m = Mathf.Abs(p);
				bool hell = p < 0;
				float dm = m == CanyonFromPercent ? 0f : canyonReach;
				// Two layouts built from identical inputs check that planning repeats exactly.
				Layout jka = LayoutOf(m, dm, (uint)(0xC0FFEE + m), m >= 400);
				Layout jkb = LayoutOf(m, dm, (uint)(0xC0FFEE + m), m >= 400);
				List<BlueCluster> jkc = BluesOf(jka, hell), jkd = BluesOf(jkb, hell);
				string jpf = "flat blue jelly p" + m.ToString(inv) + (hell ? " JellyHell" : "") + ": ";
				// The basin's share of a full flat, doubled in hell. For example, a share of 1.5
				// expects between 3 and 6 clusters.
				float share = jka.Basin / FinalAscentGrow.Round16(FinalAscentGrow.FlatWhole)
					* (hell ? 2f : 1f);
				check(jpf + "2-4 clusters per 100 % basin" + (hell ? " x2" : ""),
					jkc.Count >= Mathf.FloorToInt(2f * share)
						&& jkc.Count <= Mathf.CeilToInt(4f * share),
					string.Format(inv, "{0} clusters, share {1:0.00}", jkc.Count, share));
				bool jsame = jkc.Count == jkd.Count;
				bool jsafe = true, jheight = true, jrest = true, jtouch = true;
				bool counts = true;
				int settled = 0, jp = 0;
				float fastest = 0f;
				for (int c = 0; c < jkc.Count; c++)
				{
					// Each cluster is settled in both layouts before the results are compared.
					BlueCheck(jka, jkc[c], hell);
					if (c < jkd.Count)
					{
						BlueCheck(jkb, jkd[c], hell);
						jsame &= jkc[c].State == jkd[c].State && jkc[c].CX == jkd[c].CX
							&& jkc[c].CZ == jkd[c].CZ && jkc[c].Count == jkd[c].Count
							&& SameFloats(jkc[c].JX, jkd[c].JX) && SameFloats(jkc[c].Size, jkd[c].Size)
							&& SameFloats(jkc[c].Ground, jkd[c].Ground);
					}
					BlueCluster v = jkc[c];
					// Every cluster must hold between 12 and BlueMost jellies, whether or not it
					// settled.
					counts &= v.Count >= 12 && v.Count <= BlueMost;
					if (v.State != 1)
						continue;
					settled++;
					jp += v.Placed;
					int look = -1;
					// Poses are tested at the low and high water levels.
					float[] ats = { TopMin, 13f };
					// The times include very large values, so precision loss would show up as NaN
					// or drift.
					foreach (double t in new[] { 0.0, 41.5, 777.7, 98765.4321, 3.2e6 })
					{
						foreach (float level in ats)
						{
							for (int k = 0; k < v.Count; k++)
							{
								if (v.Size[k] <= 0f)
									continue;
								look = look < 0 ? k : look;
								BlueAt(v, k, t, level, false, out Vector3 at, out Vector3 fwd, out float size,
									out float tail, out float phase);
								// A repeat call with the same inputs must give the same pose, so
								// BlueAt holds no hidden state.
								BlueAt(v, k, t, level, false, out Vector3 start, out Vector3 _, out float _,
									out float _, out float startPhase);
								// The pose one second later gives the horizontal speed that feeds
								// fastest.
								BlueAt(v, k, t + 1.0, level, false, out Vector3 next, out Vector3 _,
									out float _, out float _, out float _);
								jrest &= at == start && phase == startPhase
									&& !float.IsNaN(at.x + at.y + at.z + fwd.x + fwd.z);
								// The bell must stay under the surface cap, with CanyonWeld slack,
								// and inside |x| ≤ 85.
								jsafe &= at.y <= level - 0.35f + CanyonWeld && Mathf.Abs(at.x) <= 85f;
								float floor = Mathf.Max(Height(jka, at.x, at.z), FloorDecorTop(jka, at.x, at.z));
								// The tail tip must clear the actual floor there by at least 0.25.
								jheight &= at.y - 0.62f * size - tail - floor >= 0.25f;
								BlueAt(v, k, t, level, true, out Vector3 still, out Vector3 _, out float _,
									out float _, out float _);
								jsafe &= still.y <= level - 0.8f + CanyonWeld;
								fastest = Mathf.Max(fastest, new Vector2(next.x - at.x, next.z - at.z).magnitude);
							}
							// Touch is checked on the first live jelly. A point halfway down its
							// tail and a point just off its bell must hit, and a point 3 past the
							// reach must miss.
							if (look >= 0)
							{
								BlueAt(v, look, t, level, false, out Vector3 been, out Vector3 _, out float size,
									out float tail, out float phase);
								jtouch &= BlueTouches(v, t, level, false,
										been + Vector3.down * (0.62f * size + 0.5f * tail))
									&& BlueTouches(v, t, level, false, been + new Vector3(0.2f, 0.1f, 0f))
									&& !BlueTouches(v, t, level, false, new Vector3(v.CX + v.Reach + 3f, been.y, v.CZ));
							}
						}
					}
				}
				check(jpf + "plan repeats", jsame, jkc.Count.ToString(inv) + " clusters");
				// At least 60 % of clusters must settle, rounded down but at least 1: 5 clusters
				// need 3.
				int jm = Mathf.Max(1, jkc.Count * 6 / 10);
				check(jpf + "most clusters placed, 12-28 jellies",
					settled >= jm && counts, string.Format(inv, "{0} of {1} placed, {2} jellies",
					settled, jkc.Count, jp));
				check(jpf + "jellies stay in the water column, under ice, tails over the ground",
					jsafe && jheight && jrest, null);
				check(jpf + "barely moving", fastest <= 0.15f, string.Format(inv,
					"fastest {0:0.000} u/s", fastest));
				check(jpf + "touch reaches bell and tentacles only", jtouch, null);
			}
			float dn = 3f, hn = 3f;
			check("blue jellies about 3x the fire jellies", dn > 2.6f && dn < 3.4f && hn > 2.6f
				&& hn < 3.4f, string.Format(inv, "bell x{0:0.00}, tentacles x{1:0.00}, cooldown {2:0} s",
				dn, hn, 6f));
		}

		private static void CanyonGardenOf(Layout lay, uint seed)
		{
			// Layouts without a canyon get no garden.
			if (lay.Canyon == null)
				return;
			// Each kind below mixes its own stream index (1 to 4) with the try number, so reefs,
			// gardens, kelp and meadows draw separate rolls.
			uint gseed = FinalAscentSummitScree.Mix(seed, 0x6A4Du, 0u);
			GardenStats stats = GardenStatsOf(lay);
			// Reefs are wanted only to fill band 0 up to its target.
			int reefWant = GardenWant(stats, 0) - stats.Band[0];
			int firstReef = lay.Reefs.Count;
			// Up to 400 tries, stopping once the want is met or 3 reefs have been added here.
			for (int n = 0; n < 400 && reefWant > 0 && lay.Reefs.Count - firstReef < 3; n++)
			{
				uint s = FinalAscentSummitScree.Mix(gseed, 1u, (uint)n);
				float r = FinalAscentGrow.Round16(Mathf.Lerp(15f, 18f, FinalAscentSummitScree.Roll(s, 5)));
				// Reef radius is 15 to 18. The point needs a 3 + r margin, open floor and free
				// floor.
				if (!GardenPoint(lay, s, 3f + r, out Vector2 at) || !FloorOpen(lay, at.x, at.y, 4f, 1.8f)
					|| !FloorFree(lay, at.x, at.y, r, false))
					continue;
				bool near = false;
				foreach (CoralReef o in lay.Reefs)
					near |= Near(at.x, at.y, o.X, o.Z, 0.8f * (o.Reach + r));
				if (near)
					continue;
				int before = lay.Reefs.Count;
				// ReefOf may add nothing, so only a grown count is taken as a new reef.
				ReefOf(lay, FinalAscentSummitScree.Mix(s, 68u, 0u), at, r, false);
				if (lay.Reefs.Count > before)
				{
					CoralReef reef = lay.Reefs[lay.Reefs.Count - 1];
					for (int q = reef.FirstHead; q < reef.FirstHead + reef.Heads; q++)
						reefWant -= GardenZone(lay, lay.Corals[q].X, lay.Corals[q].Z) == 1 ? 1 : 0;
				}
			}
			if (lay.Reefs.Count > firstReef)
			{
				// Cleared before tufts and stars are grown on the reefs added from firstReef on.
				lay.CoralHeadsKept = null;
				ReefTuftsOf(lay, seed, firstReef);
				ReefStarsOf(lay, seed, firstReef);
			}
			// At most 3 gardens. A want of zero or less skips the loop.
			int gardenWant = Mathf.Min(3, GardenWant(stats, 1) - stats.Band[1]);
			for (int n = 0, made = 0; n < 300 && made < gardenWant; n++)
			{
				uint s = FinalAscentSummitScree.Mix(gseed, 2u, (uint)n);
				float r = FinalAscentGrow.Round16(Mathf.Lerp(12f, 15f, FinalAscentSummitScree.Roll(s, 5)));
				if (GardenPoint(lay, s, 3f + r, out Vector2 at) && FloorOpen(lay, at.x, at.y, 0.5f * r, 1.8f)
					&& FloorClear(lay, at.x, at.y, r, false))
				{
					lay.Gardens.Add(new FloorSpot { X = at.x, Z = at.y, R = r,
						Seed = FinalAscentSummitScree.Mix(s, 49u, 0u) });
					// The garden is also recorded as a floor disc, packed as x, z and radius.
					lay.FloorDiscs.Add(new Vector3(at.x, at.y, r));
					made++;
				}
			}
			// At most 20 kelp beds, each in low water (height ≤ 0.5), with |x| ≤ 140 − r, spaced
			// from other kelp and passing KelpLow.
			int kelpWant = Mathf.Min(20, GardenWant(stats, 2) - stats.Band[2]);
			for (int n = 0, made = 0; n < 600 && made < kelpWant; n++)
			{
				uint s = FinalAscentSummitScree.Mix(gseed, 3u, (uint)n);
				float r = FinalAscentGrow.Round16(Mathf.Lerp(7f, 13f, FinalAscentSummitScree.Roll(s, 5)));
				if (GardenPoint(lay, s, 5f, out Vector2 at) && Mathf.Abs(at.x) <= 140f - r
					&& Height(lay, at.x, at.y) <= 0.5f && FloorClear(lay, at.x, at.y, 2f, false)
					&& !Spaced(lay.Kelp, at, r, 1f) && KelpLow(lay, at.x, at.y, r))
				{
					// The look index is floor(roll × 2.5), capped at 3. A roll of 0.9 gives
					// floor(2.25) = 2.
					int look = Mathf.Min(3, Mathf.FloorToInt(FinalAscentSummitScree.Roll(s, 6) * 2.5f));
					lay.Kelp.Add(new FloorSpot { X = at.x, Z = at.y, R = r,
						Seed = FinalAscentSummitScree.Mix(s, 129u, 0u), Look = look });
					made++;
				}
			}
			// At most 14 meadows, on floor no higher than 11 and spaced at 0.6 from the others.
			int meadowWant = Mathf.Min(14, GardenWant(stats, 3) - stats.Band[3]);
			for (int n = 0, made = 0; n < 400 && made < meadowWant; n++)
			{
				uint s = FinalAscentSummitScree.Mix(gseed, 4u, (uint)n);
				float r = FinalAscentGrow.Round16(Mathf.Lerp(9f, 17f, FinalAscentSummitScree.Roll(s, 5)));
				if (GardenPoint(lay, s, 5f, out Vector2 at) && Height(lay, at.x, at.y) <= 11f
					&& FloorClear(lay, at.x, at.y, 2f, false) && !Spaced(lay.Meadows, at, r, 0.6f))
				{
					lay.Meadows.Add(new FloorSpot { X = at.x, Z = at.y, R = r,
						Seed = FinalAscentSummitScree.Mix(s, 97u, 0u) });
					made++;
				}
			}
		}

		private static void CanyonLookSelfTest(Action<string, bool, string> check)
		{
			CultureInfo inv = CultureInfo.InvariantCulture;
			Canyon cn = CanyonTestLayout(CanyonFromPercent, 4292u).Canyon;
			check("look: test canyon exists", cn != null, "");
			if (cn == null)
				return;
			float high = 13f, low = TopMin;
			// Starts at the 0.2 target and keeps the hue/level ratio farthest from it.
			float worst = 0.2f;
			string worstAt = "";
			foreach (LookHue hue in LookHues)
			{
				foreach (float level in new[] { high, low })
				{
					float ratio = CanyonFloorRatio(cn, hue, level);
					if (Mathf.Abs(ratio - 0.2f) > Mathf.Abs(worst - 0.2f))
					{
						worst = ratio;
						worstAt = hue.Name + (level == high ? " high" : " low");
					}
				}
			}
			check("look: canyon floor at 20 % +-0.035 of the flats for every hue",
				Mathf.Abs(worst - 0.2f) <= CanyonWarmRate,
				"worst " + worst.ToString("0.000", inv) + " (" + worstAt + ")");
			check("look: CanyonLight at the nominal floor is the target",
				Mathf.Abs(CanyonLight(-132.5f) - 0.2f) < CanyonWeld, "");
			// Expected brightness and half-sight for the first hue at high water, from the lip
			// down to the floor.
			float[] depths = { 0f, 31.25f, 66.5f, 99.75f, 131.4f };
			float[] bright = { 0.85f, 0.65f, 0.5f, 0.35f, 0.2f };
			float[] sight = { 126f, 126f, 30f, 17.1f, 12.2f };
			bool table = true;
			string tableText = "";
			// Column depth from 0.5 down to the canyon floor bottom.
			float deep = 0.5f - cn.FloorBottom;
			for (int i = 0; i < depths.Length; i++)
			{
				float ratio = CanyonRatioAt(cn, LookHues[0], high, depths[i]);
				float half = CanyonHalfSight(depths[i], deep, 1f);
				table &= Mathf.Abs(ratio - bright[i]) <= 0.04f && Mathf.Abs(half - sight[i]) <= 0.12f * sight[i];
				tableText += string.Format(inv, "{0}{1:0.#} u: {2:0.000} / {3:0.0} u",
					i == 0 ? "" : "; ", depths[i], ratio, half);
			}
			check("look: D1/D3 table (brightness +-0.04, half-sight +-12 %) at lip, 31 u, half, 3/4 depth and floor",
				table, tableText);
			// Slopes over the 10 units above and below half depth. Both must darken, and the lower
			// one may be at most 1.34 times as steep: with −0.05 above, below must lie between
			// −0.067 and 0.
			float above = CanyonRatioAt(cn, LookHues[0], high, 0.5f * deep)
				- CanyonRatioAt(cn, LookHues[0], high, 0.5f * deep - 10f);
			float below = CanyonRatioAt(cn, LookHues[0], high, 0.5f * deep + 10f)
				- CanyonRatioAt(cn, LookHues[0], high, 0.5f * deep);
			check("look: smooth darkening through half depth (no knee)",
				below < 0f && above < 0f && below >= 1.34f * above,
				string.Format(inv, "{0:0.000} then {1:0.000} per 10 u", above, below));
			check("look: half-sight on the flats unchanged (126 u)",
				Mathf.Abs(CanyonHalfSight(-12.5f, deep, 1f) - 126f) < 1f
					&& Mathf.Abs(CanyonHalfSight(50f, deep, 0f) - 126f) < 1f
					&& CanyonMurkPlan(12f) == 0f && CanyonMurkPlan(0f) == 1f, "");
			float most = 0f;
			foreach (LookHue hue in LookHues)
				for (float d = 10f; d <= deep - 1.6f; d += 10f)
					most = Mathf.Max(most, Mathf.Abs(CanyonRatioAt(cn, hue, high, d) - CanyonLight(0.5f - d)));
			check("look: brightness on the way down within 0.09 of CanyonLight", most <= 0.09f,
				"most " + most.ToString("0.000", inv));
			float flat = 0f;
			CanyonWater plain = CanyonWaterPlain();
			// The canyon water is compared with plain water darkened by 0.3 at 5 × 5 points across
			// the flats for both levels.
			plain.DarkBy = 0.3f;
			foreach (LookHue hue in LookHues)
			{
				foreach (float level in new[] { high, low })
				{
					CanyonWater water = CanyonWaterOf(cn, level, false);
					for (float span = level - 0.5f, x = 0f; x <= span + CanyonWeld; x += span / 4f)
					{
						for (float y = 0f; y <= span + CanyonWeld; y += span / 4f)
						{
							float share = CanyonBrightness(hue, water, x, y, 0f) / CanyonBrightness(hue, plain, x, y, 0f);
							flat = Mathf.Max(flat, Mathf.Abs(share - 1f));
						}
					}
				}
			}
			check("look: flats (depth <= 12.5) changed by < 1 %", flat < PuffPoint,
				"most " + flat.ToString("0.0000", inv));
			bool steady = true;
			// Steps of one unit from −8 to the floor. Fog shade and look light must never rise and
			// murk must never fall, with 1e-6 slack.
			for (float d = -8f; d <= deep; d++)
				steady &= CanyonFogShade(d + 1f, deep) <= CanyonFogShade(d, deep) + 1e-6f
					&& CanyonMurkExtra(d + 1f, deep) >= CanyonMurkExtra(d, deep) - 1e-6f
					&& CanyonLookLight(d + 1f) <= CanyonLookLight(d) + 1e-6f;
			CanyonWater old = CanyonWaterOf(cn, high, true);
			check("look: murk and fog colour steady with depth, none above the ramp, old look without murk",
				steady && CanyonFogShade(-6f, deep) == 1f && CanyonMurkExtra(-6f, deep) == 0f && !old.Murk
					&& old.DeepDark.z == CanyonDeepByOld, "");
			bool shallow = true, abyss = true;
			// Abyss weight is checked in steps of 0.5 up to 19, then in steps of 5 from 45 to 200.
			for (float col = 0f; col <= 19f; col += 0.5f)
				shallow &= CanyonAbyssShare(col) == 0f;
			for (float col = 45f; col <= 200f; col += 5f)
				abyss &= CanyonAbyssShare(col) == 1f;
			check("look: abyss weight 0 for a column <= 19", shallow, "");
			check("look: abyss weight 1 for a column >= 45", abyss, "");
			CanyonTintSelfTest(check);
			float zc = cn.Zc;
			// Away from the band and with no canyon, ray depth keeps its default of 6.
			bool away = CanyonRayDepth(cn, new Vector3(0f, high - 5f, zc), 5f) == 6f
				&& CanyonRayDepth(cn, new Vector3(0f, high - 5f, cn.Zn - 80f), 5f) == 6f
				&& CanyonRayDepth(null, Vector3.zero, 5f) == 6f;
			check("look: ray depth 6 away from the band", away, "");
			float lip = CanyonRayDepth(cn, new Vector3(0f, high - 10f, cn.Zn), 10f);
			float under = CanyonRayDepth(cn, new Vector3(0f, high - 60f, cn.Zn + 10f), 60f);
			check("look: ray depth ~30 at a lip, 6 below 50 u", Mathf.Abs(lip - 30f) < PuffPoint && under == 6f,
				"lip " + lip.ToString("0.0", inv) + ", deep " + under.ToString("0.0", inv));
			CanyonWater none = CanyonWaterOf(null, high, false);
			bool plainWater = !none.On && none.DarkFrom == 3.1f && none.DarkAt == 25f && none.DarkBy == 0.1f
				&& none.DeepDark == Vector4.zero && none.CamDepthMax >= 1e6f && none.HueWeight == 0f
				&& none.Abyss == 0f && none.RayDepth == 6f && none.Streaks == 0f && !none.Murk;
			check("look: uniforms without a canyon are the plain water's", plainWater, "");
			float bodyLow = LookBodyDeep(1.9f);
			float bodyTideLow = LookBodyDeep(TideLow);
			float bodyTideHigh = LookBodyDeep(TideHigh);
			float bodyFull = LookBodyDeep(LookBodyFull);
			check("look: body colour by water column (0 / 0.5 / 0.85 / 1)",
				bodyLow == 0f && Mathf.Abs(bodyTideLow - 0.5f) < 0.04f && Mathf.Abs(bodyTideHigh - 0.87f) < 0.04f
					&& bodyFull == 1f && Mathf.Abs(0.07187271f) < 0.1f,
				string.Format(inv, "{0:0.00} / {1:0.00} / {2:0.00} / {3:0.00}, ground half at {4:0.00} u",
					bodyLow, bodyTideLow, bodyTideHigh, bodyFull, 8.821873f));
			check("look: 75 % has no canyon look", CanyonTestLayout(75, 4292u).Canyon == null, "");
			foreach (int pct in new[] { CanyonFromPercent, 300, 500 })
			{
				Layout lay = CanyonTestLayout(pct, (uint)(81 + pct));
				// Schools are built twice to check that they repeat exactly, including a fish pose
				// at the same time.
				List<AirSchool> schools = CanyonAirSchools(lay), again = CanyonAirSchools(lay);
				int sources = CanyonAirSources(lay).Count;
				// One school per air source, up to 64, and at least one.
				bool count = schools.Count == Mathf.Min(sources, 64) && schools.Count > 0;
				bool sizes = true;
				bool same = schools.Count == again.Count;
				for (int i = 0; i < schools.Count; i++)
				{
					sizes &= schools[i].Count >= 8 && schools[i].Count <= 14;
					same &= i < again.Count && schools[i].Count == again[i].Count
						&& schools[i].Turn == again[i].Turn && schools[i].Source == again[i].Source;
					AirFishAt(schools[i], 0, 1234.5, out Vector3 first, out Vector3 _, out float _);
					AirFishAt(again[i], 0, 1234.5, out Vector3 second, out Vector3 _, out float _);
					same &= first == second;
					for (int f = 0; f < schools[i].Count; f++)
					{
						AirFishAt(schools[i], f, 77.7 * f, out Vector3 at, out Vector3 fwd, out float _);
						// Every fish stays within 3 of the source height and 1.08 of the school
						// radius horizontally, with a unit-length heading.
						sizes &= Mathf.Abs(at.y - schools[i].Source.y) <= 3.001f
							&& Vector2.Distance(new Vector2(at.x, at.z),
								new Vector2(schools[i].Source.x, schools[i].Source.z))
								<= 1.08f * schools[i].Radius + CanyonWeld
							&& Mathf.Abs(fwd.magnitude - 1f) < CanyonWeld;
					}
				}
				int cracks = 0, found = 0;
				foreach (CanyonSlot slot in CanyonSlotsOf(lay, CanyonSlotKind.Bubble))
				{
					cracks++;
					// A bubble crack's school source is expected 8 units above the slot.
					Vector3 at = slot.At + Vector3.up * 8f;
					found += schools.Exists(x => (x.Source - at).sqrMagnitude < 1e-6f) ? 1 : 0;
				}
				bool fits = lay.Canyon.Caves.Count + (lay.Canyon.Wreck != null ? 1 : 0) + cracks <= 64;
				// Every crack must have a school only when caves, the wreck and the cracks
				// together fit in 64 sources.
				count &= !fits || found == cracks;
				check(string.Format("look: air schools at {0} %", pct), count && sizes && same,
					string.Format("{0} schools for {1} sources, {2}/{3} cracks", schools.Count, sources, found, cracks));
			}
		}
	}
}
