/*
 * Runs self-checks on the generated canyon and holds helpers for canyon spacing and mesh-distance
 * tests. CanyonShapeSelfTest builds canyon-only layouts for every test size and sixteen seeds
 * each, and checks the canyon's placement, floor, lead-ins, openings and water. CanyonKeepSelfTest
 * builds full layouts and checks that other features keep off the canyon band. It also compares
 * island density with a rebuild made while the shared _canyonOff flag is set. CanyonMarksOf,
 * LeastGap and CanyonSpringStats reduce canyon features to figures that can be compared, and
 * CanyonTriGrid with CanyonNearest answers nearest-triangle queries through 4-unit cells.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun; 
using Photon.Realtime; 
using Zorro.Core;

namespace TrueFinalAscent
{
	internal static partial class FinalAscentShoreFlat
	{
		/// <summary>
		/// Each flag starts true and is only ANDed, so one bad sample in any size or variant fails
		/// its check. The trackers start at opposite extremes and span all variants, so each report
		/// shows the worst value seen. Nothing is reported until both loops finish.
		/// </summary>
		private static void CanyonShapeSelfTest(Action<string, bool, string> check)
		{
			CultureInfo inv = CultureInfo.InvariantCulture;
			bool countOk = true;
			bool nearLipOk = true;
			bool widthOk = true;
			bool reliefOk = true;
			bool lipOk = true;
			bool leadWidthOk = true;
			bool leadDropOk = true;
			bool leadRiseOk = true;
			bool bandEndsOk = true;
			bool apronOk = true;
			bool repeatOk = true;
			bool convexOk = true;
			bool straightOk = true;
			bool openOk = true;
			bool waterOk = true;
			float reliefMin = float.MaxValue;
			float reliefMax = float.MinValue;
			float lipMin = float.MaxValue;
			float lipMax = float.MinValue;
			float mostRise = 0f;
			float dropMin = float.MaxValue;
			float dropMax = 0f;
			float leadMin = float.MaxValue;
			float leadMax = 0f;
			float apronGap = float.MaxValue;
			float outerFall = 0f;
			float lastQuarter = float.MaxValue;
			float nearLipOff = 0f;
			float spreadMin = float.MaxValue;
			float spreadMax = 0f;
			float ledgeRoom = float.MaxValue;
			float shallowTrough = float.MinValue;
			float lowKnoll = float.MaxValue;
			bool ruggedOk = true;
			List<string> apronNotes = new List<string>();
			SortedDictionary<int, string> widthNotes = new SortedDictionary<int, string>();
			foreach (int percent in CanyonTestSizes)
			{
				for (int variant = 0; variant < 16; variant++)
				{
					Layout layout = CanyonOnlyLayout(percent, CanyonTestSeed(percent, variant));
					Canyon canyon = layout.Canyon;
					// Sizes below CanyonFromPercent must produce no canyon. From that size on, a
					// missing canyon fails countOk and the rest of that variant is skipped.
					if (percent < CanyonFromPercent)
					{
						countOk &= canyon == null;
						continue;
					}
					if (canyon == null)
					{
						countOk = false;
						continue;
					}
					// The near span grows linearly past CanyonFromPercent. At CanyonFromPercent +
					// 200 it is CanyonNearSpan100 + 2 × CanyonNearSpanPer100.
					float nearSpan = CanyonNearSpan100 + CanyonNearSpanPer100 * (percent - CanyonFromPercent) / 100f;
					// The expected near lip is the point 0.7 into the basin, less half the span,
					// with Round16 applied twice. Zn must sit 40 beyond it, and Zc half a width
					// beyond the unrounded form, each within 0.07. nearLipOff keeps the worst miss
					// for the report.
					float nearLip = FinalAscentGrow.Round16(FinalAscentGrow.Round16(BasinFrom + 0.7f * layout.Basin) - 0.5f * nearSpan);
					nearLipOff = Mathf.Max(nearLipOff, Mathf.Abs(canyon.Zn - nearLip - 40f));
					nearLipOk &= Mathf.Abs(canyon.Zn - nearLip - 40f) < 0.07f
						&& Mathf.Abs(canyon.Zc - (BasinFrom + 0.7f * layout.Basin - 0.5f * nearSpan + 40f + 0.5f * canyon.Width)) < 0.07f;
					// The width must match four rules at once: BlueBellMin × nearSpan, the
					// CanyonWidth100 linear rule, Zf − Zn, and 0.8 × (168.3 + 84.15 per 100 %).
					// The last one equals the 134.64 + 67.32 quoted in the report.
					widthOk &= Mathf.Abs(canyon.Width - BlueBellMin * nearSpan) < 0.07f
						&& Mathf.Abs(canyon.Width - (CanyonWidth100 + CanyonWidthPer100 * (percent - CanyonFromPercent) / 100f)) < 0.07f
						&& Mathf.Abs(canyon.Zf - canyon.Zn - canyon.Width) < 0.07f
						&& Mathf.Abs(canyon.Width - 0.8f * (168.3f + 84.15f * (percent - CanyonFromPercent) / 100f)) < 0.07f;
					// Notes are keyed by percent in a SortedDictionary, so the report lists sizes
					// in ascending order and the last variant of each size wins.
					widthNotes[percent] = string.Format(inv, "p{0} {1:0.##} (z {2:0.#}..{3:0.#})", percent, canyon.Width, canyon.Zn, canyon.Zf);

					// Rebuilding with the same percent and seed and comparing the printed plans
					// checks that generation repeats exactly.
					Layout again = CanyonOnlyLayout(percent, CanyonTestSeed(percent, variant));
					List<object> printA = new List<object>();
					List<object> printB = new List<object>();
					PrintCanyon(layout, printA);
					PrintCanyon(again, printB);
					repeatOk &= FinalAscentGrow.Print(printA.ToArray()) == FinalAscentGrow.Print(printB.ToArray());

					List<float> relief = new List<float>();
					// Floor samples run on a 5.3 × 4.1 grid, one unit inside each rim. Every
					// sample must lie within FloorLow..FloorHigh widened by PuffPoint.
					for (float px = -150f; px <= 150f; px += 5.3f)
					{
						for (float pz = canyon.Zn + 1f; pz <= canyon.Zf - 1f; pz += 4.1f)
						{
							float floor = CanyonFloorAt(canyon, px, pz);
							reliefMin = Mathf.Min(reliefMin, floor - canyon.FloorBottom);
							reliefMax = Mathf.Max(reliefMax, floor - canyon.FloorBottom);
							reliefOk &= floor >= canyon.FloorLow - PuffPoint && floor <= canyon.FloorHigh + PuffPoint;
							// Only points within CanyonShowHalf in x, and at least 10 clear of the
							// leaning wall foot, count toward ruggedness.
							if (Mathf.Abs(px) <= CanyonShowHalf && -CanyonD(canyon, px, pz) - CanyonLeanAt(canyon, px) >= 10f)
							{
								relief.Add(floor - canyon.FloorBottom);
							}
						}
					}
					// After sorting, Count/20 entries are dropped from each end to give the 5..95
					// % spread. For example, with 200 samples low is relief[10] and high is
					// relief[189]. Sets of 20 or fewer samples are ignored. The raw extremes must
					// still reach −8 and +8.
					relief.Sort();
					if (relief.Count > 20)
					{
						float low = relief[relief.Count / 20];
						float high = relief[relief.Count - 1 - relief.Count / 20];
						spreadMin = Mathf.Min(spreadMin, high - low);
						spreadMax = Mathf.Max(spreadMax, high - low);
						ruggedOk &= high - low >= 14f && relief[0] <= -8f && relief[relief.Count - 1] >= 8f;
						shallowTrough = Mathf.Max(shallowTrough, relief[0]);
						lowKnoll = Mathf.Min(lowKnoll, relief[relief.Count - 1]);
					}

					// Each ledge is walked every 2 along its length, and outward from 2 behind its
					// face to 2 past its reach. At each point the clearance between the ledge
					// underside and the floor is measured. The 6-unit minimum is applied only at
					// report time.
					foreach (CanyonLedge ledge in canyon.Ledges)
					{
						for (float lx = ledge.X0; lx <= ledge.X1; lx += 2f)
						{
							for (float outward = -2f; outward <= ledge.Reach + 2f; outward += 2f)
							{
								Vector3 face, normal;
								CanyonFaceAt(canyon, ledge.Wall, lx, ledge.Top - ledge.Thick, out face, out normal);
								Vector3 under = face + normal * outward;
								float room = ledge.Top - ledge.Thick - CanyonFloorAt(canyon, under.x, under.z);
								ledgeRoom = Mathf.Min(ledgeRoom, room);
							}
						}
					}

					// Wall 0 is the near rim at Zn and wall 1 is the far rim at Zf. Each wall is
					// sampled every 10 from x −155 to SideFogEnd.
					for (int wall = 0; wall < 2; wall++)
					{
						float rimZ = wall == 0 ? canyon.Zn : canyon.Zf;
						for (float sx = -155f; sx <= SideFogEnd; sx += 10f)
						{
							float leadW = CanyonLead(canyon, sx, rimZ);
							leadMin = Mathf.Min(leadMin, leadW);
							leadMax = Mathf.Max(leadMax, leadW);
							leadWidthOk &= leadW >= 29.99f && leadW <= 34.01f;
							float lipZ = CanyonWallZ(canyon, wall, sx, 0.25f);
							float lipY = Height(layout, sx, lipZ);
							lipMin = Mathf.Min(lipMin, lipY);
							lipMax = Mathf.Max(lipMax, lipY);
							// The ground 0.25 in from the wall must stand at −19.5 ± 1.5.
							lipOk &= Mathf.Abs(lipY - -19.5f) <= 1.5f;
							// The walk runs from the outer edge of the lead-in inward in 0.5
							// steps, keeping the lowest ground so far. Any rise above that running
							// low feeds mostRise, so the lead-in may climb back by at most 1.5
							// anywhere.
							float outer = CanyonGround(canyon, sx, CanyonWallZ(canyon, wall, sx, leadW - 0.05f));
							float lowest = outer;
							for (float step = leadW - 0.5f; step >= 0f; step -= 0.5f)
							{
								float ground = CanyonGround(canyon, sx, CanyonWallZ(canyon, wall, sx, step));
								mostRise = Mathf.Max(mostRise, ground - lowest);
								lowest = Mathf.Min(lowest, ground);
							}
							// The drop is measured from the outer edge to PuffPoint in from the
							// wall. It must fall in 18.5..21.5.
							float drop = outer - CanyonGround(canyon, sx, CanyonWallZ(canyon, wall, sx, PuffPoint));
							dropMin = Mathf.Min(dropMin, drop);
							dropMax = Mathf.Max(dropMax, drop);
							// Convexity test: from the outer edge to half width the ground may
							// fall at most 8, while from the quarter point to the inner point it
							// must fall at least 5.75.
							float half = CanyonGround(canyon, sx, CanyonWallZ(canyon, wall, sx, 0.5f * leadW));
							float quarter = CanyonGround(canyon, sx, CanyonWallZ(canyon, wall, sx, 0.25f * leadW));
							float inner = CanyonGround(canyon, sx, CanyonWallZ(canyon, wall, sx, PuffPoint));
							outerFall = Mathf.Max(outerFall, outer - half);
							lastQuarter = Mathf.Min(lastQuarter, quarter - inner);
							convexOk &= outer - half <= 8f && quarter - inner >= 5.75f;
							// The rim must lie within 3.01 of the canyon surface, and the centre
							// line at each sampled x must count as inside the canyon with margin
							// −20.
							straightOk &= Mathf.Abs(CanyonD(canyon, sx, rimZ)) <= 3.01f && InCanyon(layout, sx, canyon.Zc, -20f);
						}
						// At x 186, past the side fog, the lead-in must narrow to exactly 10.
						float capWidth = CanyonLead(canyon, 186f, rimZ);
						leadWidthOk &= Mathf.Abs(capWidth - 10f) < 0.01f;
					}
					// dropMin, dropMax and mostRise are declared outside the loops, so these two
					// checks judge running extremes that include earlier variants.
					leadDropOk &= dropMin >= 18.5f && dropMax <= 21.5f;
					leadRiseOk &= mostRise <= 1.5f;

					// The sweep runs from 40 before Zn to 40 past Zf. The band must end before |x|
					// 196.25 and the canyon must be closed at |x| 185.25. Between the rims it must
					// be open at |x| 160 and hold tide water at x 160 and −185. There must be no
					// water at 154 or 197.
					for (float sz = canyon.Zn - 40f; sz <= canyon.Zf + 40f; sz += 6f)
					{
						bandEndsOk &= !InCanyonBand(layout, 196.25f, sz, 0f) && !InCanyonBand(layout, -196.25f, sz, 0f);
						bool inside = sz > canyon.Zn + 1f && sz < canyon.Zf - 1f;
						openOk &= !InCanyon(layout, 185.25f, sz, 0f) && !InCanyon(layout, -185.25f, sz, 0f);
						openOk &= !inside || InCanyon(layout, 160f, sz, 0f) && InCanyon(layout, -160f, sz, 0f);
						waterOk &= !inside || CanyonWaterBeyond(layout, 160f, sz) && CanyonWaterBeyond(layout, -185f, sz);
						waterOk &= !CanyonWaterBeyond(layout, 154f, sz) && !CanyonWaterBeyond(layout, 197f, sz);
					}
					// Points 4 past the widest lead-in on either side must be dry.
					waterOk &= !CanyonWaterBeyond(layout, 165f, canyon.Zn - CanyonLeadMax - 4f) && !CanyonWaterBeyond(layout, -165f, canyon.Zf + CanyonLeadMax + 4f);

					// The apron gap is the space between the end of the widest far lead-in and
					// BasinEnd. It must be at least 40; only variant 0 goes into the notes.
					float apron = layout.BasinEnd - (canyon.Zf + CanyonLeadMax);
					apronGap = Mathf.Min(apronGap, apron);
					apronOk &= apron >= 40f;
					if (variant == 0)
					{
						apronNotes.Add(string.Format(inv, "p{0} {1:0}", percent, apron));
					}
				}
			}
			check("canyon: none at 75 %, one from 100 % (every variant)", countOk, null);
			check("canyon: near lip 40 u behind where the 280.5 u canyon at 70 % had it, width 0.8x round 16 (134.64 + 67.32 per 100 %)", nearLipOk & widthOk,
				string.Format(inv, "near lip off by {0:0.###}; {1}", nearLipOff, string.Join(", ", new List<string>(widthNotes.Values).ToArray())));
			check("canyon: floor relief within -18..+16 of the bottom (133 u under the flats) everywhere", reliefOk,
				string.Format(inv, "{0:0.##}..{1:0.##}", reliefMin, reliefMax));
			// The 6-unit clearance under ledges is tested here against the least clearance found
			// across all canyons.
			check("canyon: open floor rugged (5..95 % spread at least 14 u, troughs under -8 and knolls over +8 in every canyon), 6 u under every ledge", ruggedOk && ledgeRoom >= 6f,
				string.Format(inv, "spread {0:0.#}..{1:0.#} u, shallowest trough {3:0.#}, lowest knoll {4:0.#}, least room under a ledge {2:0.##}", spreadMin, spreadMax, ledgeRoom, shallowTrough, lowKnoll));
			check("canyon: lip 20 u under the flats (+-1.5)", lipOk,
				string.Format(inv, "{0:0.##}..{1:0.##}", lipMin, lipMax));
			check("canyon: lead-in 30-34 u wide to the side fog (10 round the end caps), sinks 20 +-1.5, rises nowhere over 1.5", leadWidthOk & leadDropOk & leadRiseOk,
				string.Format(inv, "width {0:0.#}..{1:0.#}, drop {2:0.##}..{3:0.##}, most rise {4:0.##}", leadMin, leadMax, dropMin, dropMax, mostRise));
			check("canyon: lead-in convex (outer half falls at most a quarter, the last quarter at least 7/16, +-unevenness)", convexOk,
				string.Format(inv, "outer half falls at most {0:0.##}, last quarter at least {1:0.##}", outerFall, lastQuarter));
			check("canyon: straight and open through the tide box and the side fog, closed only past |x| 160 by the end caps, nothing beyond |x| 196", straightOk & openOk & bandEndsOk, null);
			check("canyon: tide water fills the band past the box sides up to the caps, nowhere else", waterOk, null);
			check("canyon: far lead-in at least 40 before the apron at every size, plan repeats", apronOk & repeatOk,
				string.Format(inv, "least apron gap {0:0.#} ({1})", apronGap, string.Join(", ", apronNotes.ToArray())));
		}

		/// <summary>
		/// Turns canyon features into per-wall rectangles: U runs along the wall in x and D runs in
		/// depth. This lets LeastGap compare features of different kinds. A ledge spans its length
		/// and Thick below its top, and ledges used for the wreck get the Wreck kind.
		/// </summary>
		private static List<CanyonMark> CanyonMarksOf(Canyon canyon)
		{
			List<CanyonMark> marks = new List<CanyonMark>();
			foreach (CanyonLedge ledge in canyon.Ledges)
			{
				marks.Add(new CanyonMark
				{
					Wall = ledge.Wall,
					U0 = ledge.X0,
					U1 = ledge.X1,
					D0 = DepthOf(ledge.Top),
					D1 = DepthOf(ledge.Top) + ledge.Thick,
					Kind = ledge.ForWreck ? CanyonSlotKind.Wreck : CanyonSlotKind.Ledge
				});
			}
			// Ropes form one mark per consecutive run that shares Wall and Group, so the result
			// depends on list order. A list A, A, B, A yields three marks. Each mark spans its
			// feet in x, from the first rope's TopY down to the lowest foot.
			int start = 0;
			while (start < canyon.Ropes.Count)
			{
				int end = start;
				float minX = float.MaxValue;
				float maxX = float.MinValue;
				float lowY = float.MaxValue;
				while (end < canyon.Ropes.Count && canyon.Ropes[end].Wall == canyon.Ropes[start].Wall && canyon.Ropes[end].Group == canyon.Ropes[start].Group)
				{
					minX = Mathf.Min(minX, canyon.Ropes[end].Foot.x);
					maxX = Mathf.Max(maxX, canyon.Ropes[end].Foot.x);
					lowY = Mathf.Min(lowY, canyon.Ropes[end].Foot.y);
					end++;
				}
				marks.Add(new CanyonMark
				{
					Wall = canyon.Ropes[start].Wall,
					U0 = minX,
					U1 = maxX,
					D0 = DepthOf(canyon.Ropes[start].TopY),
					D1 = DepthOf(lowY),
					Kind = CanyonSlotKind.Rope
				});
				// The inner loop always consumes at least the start rope, so end is past start and
				// the outer loop advances.
				start = end;
			}
			// The arch becomes a box padded by Minor in x and by Major + Minor in depth around its
			// centre depth.
			if (canyon.Arch != null)
			{
				float archDepth = DepthOf(canyon.Arch.Centre.y);
				marks.Add(new CanyonMark
				{
					Wall = canyon.Arch.Wall,
					U0 = canyon.Arch.Centre.x - canyon.Arch.Minor,
					U1 = canyon.Arch.Centre.x + canyon.Arch.Minor,
					D0 = archDepth - canyon.Arch.Major - canyon.Arch.Minor,
					D1 = archDepth + canyon.Arch.Major + canyon.Arch.Minor,
					Kind = CanyonSlotKind.Arch
				});
			}
			// A cave mark is 2 × 3.6 wide around the mouth and spans 22 depth units, ending 2.6
			// below the mouth's depth.
			foreach (CanyonCave cave in canyon.Caves)
			{
				float mouthDepth = DepthOf(cave.Mouth.y) + 2.6f;
				marks.Add(new CanyonMark
				{
					Wall = cave.Wall,
					U0 = cave.Mouth.x - 2.6f - 1f,
					U1 = cave.Mouth.x + 2.6f + 1f,
					D0 = mouthDepth - 22f,
					D1 = mouthDepth,
					Kind = CanyonSlotKind.Cave
				});
			}
			foreach (CanyonSlot slot in canyon.Slots)
			{
				// Only bladder kelp slots become marks, each a 2.5-unit square.
				if (slot.Kind == CanyonSlotKind.BladderKelp)
				{
					float slotDepth = DepthOf(slot.At.y);
					marks.Add(new CanyonMark
					{
						Wall = slot.Wall,
						U0 = slot.At.x - 1.25f,
						U1 = slot.At.x + 1.25f,
						D0 = slotDepth - 1.25f,
						D1 = slotDepth + 1.25f,
						Kind = slot.Kind
					});
				}
			}
			return marks;
		}

		/// <summary>
		/// Compares every ordered pair on the same wall where the first mark has kind and the
		/// second has one of the other kinds. The check i != j stops a mark pairing with itself
		/// when kind is also among the others. The result stays float.MaxValue if no pair
		/// qualifies.
		/// </summary>
		private static float LeastGap(List<CanyonMark> marks, CanyonSlotKind kind, params CanyonSlotKind[] others)
		{
			float least = float.MaxValue;
			for (int i = 0; i < marks.Count; i++)
			{
				for (int j = 0; j < marks.Count; j++)
				{
					if (i != j && marks[i].Kind == kind && Array.IndexOf(others, marks[j].Kind) >= 0 && marks[i].Wall == marks[j].Wall)
					{
						least = Mathf.Min(least, MarkGap(marks[i], marks[j]));
					}
				}
			}
			return least;
		}

		/// <summary>
		/// Gives the horizontal distance in the x–z plane; height is ignored.
		/// </summary>
		private static float PlanGap(Vector3 a, Vector3 b)
		{
			return Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
		}

		/// <summary>
		/// Folds one canyon's hot springs into st, which is shared across calls and keyed by the
		/// st.Percent the caller sets. Counts, least gaps and failures accumulate rather than
		/// reset.
		/// </summary>
		private static void CanyonSpringStats(Canyon canyon, SpringStats st)
		{
			CultureInfo inv = CultureInfo.InvariantCulture;
			List<Vector3> springs = new List<Vector3>();
			foreach (CanyonSlot slot in canyon.Slots)
			{
				if (slot.Kind == CanyonSlotKind.HotSpring)
				{
					springs.Add(slot.At);
				}
			}
			int count = springs.Count;
			Vector2Int range;
			// The first call for a percent stores (count, count), and later calls widen the stored
			// min/max. TryGetValue leaves range at its default when the key is missing, and
			// ContainsKey then chooses the fresh pair.
			st.Range.TryGetValue(st.Percent, out range);
			st.Range[st.Percent] = st.Range.ContainsKey(st.Percent)
				? new Vector2Int(Mathf.Min(range.x, count), Mathf.Max(range.y, count))
				: new Vector2Int(count, count);
			st.Fewest = Mathf.Min(st.Fewest, count);
			st.Relaxed += canyon.SpringRelaxed;
			// Six cells: three x-bands of width 170/3 starting at −CanyonShowHalf + 3, on the near
			// or far side of Zc. For example, a spring 60 into the band row lands in band 1 (60 /
			// 56.67 floors to 1), or cell 4 if z ≥ Zc. Clamping puts any x beyond the row into an
			// end band.
			bool[] cells = new bool[6];
			bool inChannel = false;
			bool offFoot = true;
			float least = float.MaxValue;
			float cellWidth = 170f / 3f;
			for (int i = 0; i < count; i++)
			{
				Vector3 spring = springs[i];
				cells[Mathf.Clamp(Mathf.FloorToInt((spring.x + CanyonShowHalf - 3f) / cellWidth), 0, 2) + (spring.z < canyon.Zc ? 0 : 3)] = true;
				// inChannel needs only one spring inside the channel. offFoot needs every spring
				// at least 13.9 from the leaning wall foot and within CanyonShowHalf.
				inChannel |= Mathf.Abs(spring.z - CanyonChannelZ(canyon, spring.x)) < CanyonChannelHalfAt(canyon, spring.x);
				offFoot &= -CanyonD(canyon, spring.x, spring.z) - CanyonLeanAt(canyon, spring.x) >= 13.9f && Mathf.Abs(spring.x) <= CanyonShowHalf;
				for (int j = i + 1; j < count; j++)
				{
					// The least pairwise plan gap stays float.MaxValue when there are fewer than
					// two springs.
					least = Mathf.Min(least, PlanGap(spring, springs[j]));
				}
			}
			st.Least = Mathf.Min(st.Least, least);
			float gap;
			st.Gap[st.Percent] = st.Gap.TryGetValue(st.Percent, out gap) ? Mathf.Min(gap, least) : least;
			st.NoChannel += inChannel ? 0 : 1;
			bool allCells = cells[0] && cells[1] && cells[2] && cells[3] && cells[4] && cells[5];
			// A canyon passes only with the expected spring count, all six cells filled, a spring
			// in the channel and every spring off the foot. Only the first failure's text is kept.
			bool ok = count == CanyonSpringsOf(canyon) && allCells && inChannel && offFoot;
			if (!ok && st.Fail == null)
			{
				st.Fail = string.Format(inv, "p{0}: {1} of {2} springs, cells {3}, channel {4}, off the foot {5}", st.Percent, count, CanyonSpringsOf(canyon), allCells, inChannel, offFoot);
			}
			st.Ok &= ok;
		}

		/// <summary>
		/// Covers CanyonFromPercent, 300 and 500 with three variants each. XOR with 20201 gives
		/// seeds that differ from the shape test's seeds for the same size and variant.
		/// </summary>
		private static void CanyonKeepSelfTest(Action<string, bool, string> check)
		{
			CultureInfo inv = CultureInfo.InvariantCulture;
			bool islandsOk = true;
			bool damsOk = true;
			bool bridgesOk = true;
			bool piecesOk = true;
			bool treasuresOk = true;
			bool driftOk = true;
			bool statueOk = true;
			bool cavesOk = true;
			bool decor = true;
			bool lifeOk = true;
			bool crittersOk = true;
			bool restOk = true;
			bool trailOk = true;
			double withCanyon = 0d;
			double withoutCanyon = 0d;
			int bridges100 = 0;
			int basins100 = 0;
			string firstHit = null;
			foreach (int percent in new int[] { CanyonFromPercent, 300, 500 })
			{
				for (int variant = 0; variant < 3; variant++)
				{
					uint seed = CanyonTestSeed(percent, variant) ^ 20201u;
					Layout layout = CanyonTestLayout(percent, seed);
					Canyon canyon = layout.Canyon;
					if (percent == CanyonFromPercent)
					{
						bridges100 += layout.Bridges.Count;
						basins100++;
					}
					foreach (Island island in layout.Islands)
					{
						Vector2 axisFrom, axisTo;
						Axis(island, out axisFrom, out axisTo);
						// Each island's axis segment must stay clear of the canyon by its larger
						// of body and reach, less PuffPoint. firstHit records only the first
						// island that fails.
						bool hit = CanyonNearSegment(layout, axisFrom, axisTo, Mathf.Max(BodyOf(island), island.Reach) - PuffPoint);
						islandsOk &= !hit;
						firstHit = firstHit ?? (hit ? string.Format(inv, "island at {0:0.#},{1:0.#} reach {2:0.#}", island.X, island.Z, island.Reach) : null);
					}
					foreach (Dam dam in layout.Dams)
					{
						for (int i = 0; i < dam.X.Length; i++)
						{
							// Every dam point must stay clear of the band by its half width plus
							// 7.
							damsOk &= !InCanyonBand(layout, dam.X[i], dam.Z[i], dam.Half + 7f - PuffPoint);
						}
					}
					foreach (Bridge bridge in layout.Bridges)
					{
						bridgesOk &= !CanyonNearSegment(layout, new Vector2(bridge.From.x, bridge.From.z), new Vector2(bridge.To.x, bridge.To.z), 5.99f);
					}
					foreach (Piece piece in layout.Pieces)
					{
						piecesOk &= !InCanyonBand(layout, piece.X, piece.Z, 9.99f);
					}
					foreach (Treasure treasure in layout.Treasures)
					{
						treasuresOk &= !InCanyonBand(layout, treasure.X, treasure.Z, 0f);
					}
					foreach (Vector3 drift in layout.Drift)
					{
						driftOk &= !InCanyonBand(layout, drift.x, drift.z, 9.99f);
					}
					statueOk &= !InCanyonBand(layout, layout.Statue.x, layout.Statue.y, 19.99f);
					foreach (Cave cave in layout.Caves)
					{
						cavesOk &= !CaveOnCanyon(layout, cave);
					}
					if (layout.Rest != null)
					{
						// A rest island, when present, must end at least 200 before the near
						// lead-in.
						restOk &= canyon.Zn - CanyonLeadMax - (layout.Rest.Z + layout.Rest.Reach) >= 200f;
					}
					HashSet<int> beside = new HashSet<int>(SmallPartsBeside(canyon.Wreck.Part));
					foreach (Piece piece in layout.Pieces)
					{
						// Every trail piece must use part 4 or above, and one listed as beside the
						// wall wreck's part.
						trailOk &= piece.Part >= 4 && beside.Contains(piece.Part);
					}
					DecorOffCanyon(layout.Corals, true, canyon, ref decor);
					DecorOffCanyon(layout.Gardens, true, canyon, ref decor);
					DecorOffCanyon(layout.Ruins, true, canyon, ref decor);
					DecorOffCanyon(layout.Meadows, false, canyon, ref decor);
					DecorOffCanyon(layout.Banks, true, canyon, ref decor);
					DecorOffCanyon(layout.Kelp, false, canyon, ref decor);
					DecorOffCanyon(layout.Springs, true, canyon, ref decor);
					DecorOffCanyon(layout.Stars, true, canyon, ref decor);
					DecorOffCanyon(layout.Dollars, false, canyon, ref decor);
					foreach (CoralReef reef in layout.Reefs)
					{
						decor &= CanyonD(canyon, reef.X, reef.Z) >= 3f + reef.Reach - PuffPoint;
					}
					foreach (SeaFind find in layout.Finds)
					{
						decor &= CanyonD(canyon, find.X, find.Z) >= 3f + find.R - PuffPoint;
					}
					// FishCheck runs before State is read. Each school with State 1 that is not a
					// statue school is sampled at 32 even points round its loop, and each point
					// must be 5.99 clear of the canyon.
					foreach (FishSchool school in SchoolsOf(layout))
					{
						FishCheck(layout, school);
						if (school.State == 1 && school.Role != FishRole.Statue)
						{
							for (int i = 0; i < 32; i++)
							{
								float lx, lz, ly, heading;
								LoopAt(school, null, 0f, i / 32f, out lx, out lz, out ly, out heading);
								lifeOk &= CanyonD(canyon, lx, lz) >= 5.99f;
							}
						}
					}
					foreach (JellySwarm jelly in JelliesOf(layout, false))
					{
						JellyCheck(layout, jelly);
						lifeOk &= jelly.State != 1 || CanyonD(canyon, jelly.CX, jelly.CZ) >= 6f;
					}
					foreach (BlueCluster blue in BluesOf(layout, false))
					{
						BlueCheck(layout, blue, false);
						lifeOk &= blue.State != 1 || CanyonD(canyon, blue.CX, blue.CZ) >= 6f;
					}
					List<Squid> squids = SquidsOf(layout);
					foreach (Squid squid in squids)
					{
						SquidCheck(layout, squid, squids.Count);
						lifeOk &= squid.State != 1 || CanyonD(canyon, squid.CX, squid.CZ) >= 6f;
					}
					foreach (EelGroup eels in EelsOf(layout))
					{
						for (int i = 0; eels.PX != null && i < eels.PX.Length; i++)
						{
							lifeOk &= CanyonD(canyon, eels.PX[i], eels.PZ[i]) >= 5.99f;
						}
					}
					foreach (DolphinPlan dolphins in DolphinsOf(layout))
					{
						// Dolphin paths are tested at every fourth point and may reach 2 units
						// past the canyon edge.
						DolphinBuild(layout, dolphins, int.MaxValue);
						for (int i = 0; dolphins.State == 1 && i < dolphins.PX.Length; i += 4)
						{
							lifeOk &= CanyonD(canyon, dolphins.PX[i], dolphins.PZ[i]) >= -2f;
						}
					}
					foreach (CritterGroup critters in CrittersOf(layout))
					{
						CritterCheck(layout, critters);
						for (int i = 0; critters.State == 1 && critters.PX != null && i < critters.PX.Length; i++)
						{
							crittersOk &= CanyonD(canyon, critters.PX[i], critters.PZ[i]) >= 11.99f;
						}
					}
					// Density is placed islands per unit of the 300-wide strip from z 195 to 30
					// before BasinEnd. With the canyon, that area excludes the band cut; the plain
					// rebuild uses the same seed and the full area.
					float from = 195f;
					float to = layout.BasinEnd - 30f;
					withCanyon += (double)(layout.PlacedLarge + layout.PlacedSmall) / (double)(300f * (to - from - CanyonBandCut(layout, from, to, 40f)));
					// finally clears _canyonOff even if the build throws, so later layouts still
					// get a canyon.
					_canyonOff = true;
					try
					{
						Layout plain = CanyonTestLayout(percent, seed);
						withoutCanyon += (double)(plain.PlacedLarge + plain.PlacedSmall) / (double)(300f * (to - from));
					}
					finally
					{
						_canyonOff = false;
					}
				}
			}
			// The ratio compares sums over all nine runs. A zero baseline gives 0, which fails the
			// 0.85..1.15 range.
			double ratio = withoutCanyon > 0d ? withCanyon / withoutCanyon : 0d;
			check("canyon keep-off: islands, dams, bridges, trail pieces, luggage, drift spots, statue and dive caves off the band",
				islandsOk & damsOk & bridgesOk & piecesOk & treasuresOk & driftOk & statueOk & cavesOk,
				firstHit ?? string.Format(inv, "islands {0} dams {1} bridges {2} pieces {3} treasures {4} drift {5} statue {6} caves {7}", islandsOk, damsOk, bridgesOk, piecesOk, treasuresOk, driftOk, statueOk, cavesOk));
			check("canyon keep-off: floor decor 3 u before the lip, sea life 6 u, critters off the hole cells", decor & lifeOk & crittersOk,
				string.Format(inv, "decor {0} life {1} critters {2}", decor, lifeOk, crittersOk));
			check("canyon keep-off: island density by the remaining area within 15 % of the same basins without a canyon", ratio >= 0.85 && ratio <= 1.15,
				string.Format(inv, "ratio {0:0.000}", ratio));
			check("canyon keep-off: rest island 200 u before the lead-in; trail keeps small parts beside the wall wreck; bridges still appear at 100 %", restOk && trailOk && bridges100 >= 1,
				string.Format(inv, "{0} bridges over {1} basins at 100 %", bridges100, basins100));
		}

		/// <summary>
		/// Samples terrain on a 4-unit grid across x −200..200 (100 columns). In z it runs from 24
		/// before the near lead-in to 24 past the far one, with floor and ceil snapping the ends
		/// outward to multiples of the cell from FrontZ. Every point counts as inside.
		/// </summary>
		private static FinalAscentExitLip.Field CanyonTestField(Layout lay)
		{
			Canyon canyon = lay.Canyon;
			float cell = 4f;
			int xFrom = 0;
			int xTo = Mathf.RoundToInt(400f / cell);
			int zFrom = Mathf.FloorToInt((canyon.Zn - CanyonLeadMax - 24f - FrontZ) / cell);
			int zTo = Mathf.CeilToInt((canyon.Zf + CanyonLeadMax + 24f - FrontZ) / cell);
			return FinalAscentExitLip.Sample(new FinalAscentExitLip.Profile
			{
				X0 = -200f + xFrom * cell,
				Z0 = FrontZ + zFrom * cell,
				Nx = xTo - xFrom,
				Nz = zTo - zFrom,
				Height = (x, z) => Height(lay, x, z),
				Inside = (x, z) => true
			});
		}

		/// <summary>
		/// Registers each triangle in every 4-unit x–z cell its bounding box touches, as a pair of
		/// piece index and offset of its first index. Large triangles appear in many cells, and
		/// height plays no part in the bucketing.
		/// </summary>
		private static Dictionary<long, List<Vector2Int>> CanyonTriGrid(CanyonPiece[] pieces)
		{
			Dictionary<long, List<Vector2Int>> grid = new Dictionary<long, List<Vector2Int>>();
			for (int p = 0; p < pieces.Length; p++)
			{
				List<Vector3> verts = pieces[p].V;
				List<int> tris = pieces[p].T;
				for (int t = 0; t < tris.Count; t += 3)
				{
					Vector3 v0 = verts[tris[t]];
					Vector3 v1 = verts[tris[t + 1]];
					Vector3 v2 = verts[tris[t + 2]];
					Vector3 min = Vector3.Min(v0, Vector3.Min(v1, v2));
					Vector3 max = Vector3.Max(v0, Vector3.Max(v1, v2));
					for (int cx = Mathf.FloorToInt(min.x / 4f); cx <= Mathf.FloorToInt(max.x / 4f); cx++)
					{
						for (int cz = Mathf.FloorToInt(min.z / 4f); cz <= Mathf.FloorToInt(max.z / 4f); cz++)
						{
							long key = CellKey(cx, cz);
							List<Vector2Int> list;
							if (!grid.TryGetValue(key, out list))
							{
								grid[key] = list = new List<Vector2Int>();
							}
							list.Add(new Vector2Int(p, t));
						}
					}
				}
			}
			return grid;
		}

		/// <summary>
		/// Checks only triangles in the (2·reach + 1)² cells around p, skipping those of piece
		/// skip. It returns float.MaxValue when none are found. A triangle listed in several cells
		/// is measured more than once, which does not change the minimum.
		/// </summary>
		private static float CanyonNearest(CanyonPiece[] pieces, Dictionary<long, List<Vector2Int>> grid, Vector3 p, int reach, int skip = -1)
		{
			float nearest = float.MaxValue;
			int cx = Mathf.FloorToInt(p.x / 4f);
			int cz = Mathf.FloorToInt(p.z / 4f);
			for (int x = cx - reach; x <= cx + reach; x++)
			{
				for (int z = cz - reach; z <= cz + reach; z++)
				{
					List<Vector2Int> list;
					if (!grid.TryGetValue(CellKey(x, z), out list))
					{
						continue;
					}
					foreach (Vector2Int entry in list)
					{
						if (entry.x == skip)
						{
							continue;
						}
						List<Vector3> verts = pieces[entry.x].V;
						List<int> tris = pieces[entry.x].T;
						float gap = CanyonTriGap(p, verts[tris[entry.y]], verts[tris[entry.y + 1]], verts[tris[entry.y + 2]]);
						nearest = gap < nearest ? gap : nearest;
					}
				}
			}
			return nearest;
		}
	}
}
