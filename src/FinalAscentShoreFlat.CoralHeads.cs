/*
 * Grows the coral on one reef floor spot. CoralHeadOf picks an anchor coral kind from the patch
 * theme's weights and may lay one or two raised bases with CoralAddBase. It then places the
 * anchor, satellite corals, reef fingers, a sand fallback and small anemones or stars, each
 * through CoralFit. CoralFit sizes a piece, pulls it inside the spot, stands it on sand or on a
 * base under a 5.1 height cap, and drops it when CoralInRock or CoralCrowded finds a clash with
 * this head or a head in near. Choices come from FinalAscentSummitScree.Roll on seeds from
 * CoralSlot; CoralPlanPrint hashes the result, and the self-tests add reef and bed statistics to a
 * CoralTestAcc.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentShoreFlat
{
	private static CoralHead CoralHeadOf(Layout lay, FloorSpot head, CoralPatch patch, int avoid, List<CoralHead> near, bool reef)
	{
		// Reef heads get a 1.3 growth factor that CoralFit multiplies into each wished scale.
		CoralHead coralHead = new CoralHead
		{
			Grow = (reef ? 1.3f : 1f)
		};
		float r = head.R;
		float num = 5.1f;
		uint s = CoralSlot(head, 0);
		// Vertical room between the lowest ground under the spot and the 5.1 cap; bases are only
		// tried when at least 1.4 of it is left.
		float num2 = num - CoralGroundMin(lay, head.X, head.Z, r);
		// Cloned so that zeroing weights below does not change the shared theme table.
		int[] array = (int[])CoralThemeWeights[(int)patch.Theme].Clone();
		// An avoid outside 0..6, such as -1, leaves every weight as it is.
		if (avoid >= 0 && avoid < 7)
		{
			array[avoid] = 0;
		}
		if (r < 2f)
		{
			array[3] = 0;
			array[4] = 0;
		}
		CoralKind kind = CoralPick(array, FinalAscentSummitScree.Roll(s, 1));
		coralHead.Anchor = (int)kind;
		// Non-reef heads always allow bases; reef heads allow them on 40% of rolls.
		bool flag = !reef || FinalAscentSummitScree.Roll(s, 33) < 0.4f;
		if (flag && num2 >= 1.4f && kind != CoralKind.Brain)
		{
			// First base sits near the centre (0 to 0.25 of R out) and spans 0.55 to 0.8 of R.
			CoralAddBase(lay, coralHead, head, s, 0, Mathf.Lerp(0.55f, 0.8f, FinalAscentSummitScree.Roll(s, 21)), Mathf.Lerp(0f, 0.25f, FinalAscentSummitScree.Roll(s, 22)), FinalAscentSummitScree.Roll(s, 23), FinalAscentSummitScree.Roll(s, 28), num2, near);
			// A second, smaller base further out (0.45 to 0.7 of R) is never added under a Table
			// anchor.
			if (kind != CoralKind.Table && FinalAscentSummitScree.Roll(s, 24) < 0.35f)
			{
				CoralAddBase(lay, coralHead, head, s, 1, Mathf.Lerp(0.35f, 0.5f, FinalAscentSummitScree.Roll(s, 25)), Mathf.Lerp(0.45f, 0.7f, FinalAscentSummitScree.Roll(s, 26)), FinalAscentSummitScree.Roll(s, 27), FinalAscentSummitScree.Roll(s, 29), num2, near);
			}
		}
		// One of 16 compass directions, also used to nudge the anchor off the first base's centre.
		int num3 = Mathf.FloorToInt(FinalAscentSummitScree.Roll(s, 3) * 16f) & 0xF;
		// The anchor stands near the first base's centre, offset by up to a quarter of its size,
		// so CoralFit can find that base within its lookup distance; Brain anchors and heads
		// without bases use the spot centre.
		if (kind != CoralKind.Brain && coralHead.Bases.Count > 0)
		{
			CoralBase coralBase = coralHead.Bases[0];
			float num4 = 0.25f * coralBase.Size * FinalAscentSummitScree.Roll(s, 4);
			CoralFit(lay, head, patch, coralHead, kind, s, new Vector2(coralBase.X + DirX[num3] * num4, coralBase.Z + DirZ[num3] * num4), num3, null, near);
		}
		else
		{
			CoralFit(lay, head, patch, coralHead, kind, s, new Vector2(head.X, head.Z), num3, null, near);
		}
		// Only the anchor can be in Pieces here, so num5 ends as the anchor's scaled radius when
		// it is massive and 0 otherwise, including when the anchor did not fit.
		float num5 = 0f;
		foreach (CoralPiece piece in coralHead.Pieces)
		{
			num5 = ((!CoralMassive(piece.Kind)) ? 0f : (FinalAscentCoralKit.Radius(piece.Kind, piece.Variant) * piece.Scale));
		}
		// A Brain anchor gets its base afterwards, on 40% of rolls, so the base can be kept clear
		// of the brain's known footprint.
		if (flag && num2 >= 1.4f && kind == CoralKind.Brain && FinalAscentSummitScree.Roll(s, 20) >= 0.6f)
		{
			// Example: r 3 and a brain radius 1.2 give footprint 0.45; a size roll of 0.4 stays
			// under 0.96 - 0.45, and the distance becomes max(0.6, 0.45 + 0.2) = 0.65 of R, so the
			// base's near edge lies outside the brain.
			float footprint = num5 / r + 0.05f;
			float num6 = Mathf.Min(Mathf.Lerp(0.35f, 0.5f, FinalAscentSummitScree.Roll(s, 21)), 0.96f - footprint);
			if (num6 >= 0.3f)
			{
				CoralAddBase(lay, coralHead, head, s, 0, num6, Mathf.Max(Mathf.Lerp(0.55f, 0.7f, FinalAscentSummitScree.Roll(s, 22)), footprint + 0.5f * num6), FinalAscentSummitScree.Roll(s, 23), FinalAscentSummitScree.Roll(s, 28), num2, near);
			}
		}
		// Satellite count grows with the spot radius: r 3 and roll 0.8 give 3 + floor(2.88) = 5,
		// clamped to 3..5 on reefs and 3..6 elsewhere.
		int num7 = Mathf.Clamp(3 + Mathf.FloorToInt(r * 1.2f * FinalAscentSummitScree.Roll(s, 30)), 3, reef ? 5 : 6);
		for (int k = 1; k <= num7; k++)
		{
			uint num8 = CoralSlot(head, k);
			int[] array2 = (int[])CoralThemeWeights[(int)patch.Theme].Clone();
			// Satellites use a stricter radius limit (2.4) than the anchor (2) for removing weight
			// entries 3 and 4.
			if (r < 2.4f)
			{
				array2[3] = 0;
				array2[4] = 0;
			}
			CoralKind coralKind = CoralPick(array2, FinalAscentSummitScree.Roll(num8, 1));
			// A single re-pick lowers repeats of the anchor kind, but the second pick may still
			// match.
			if (coralKind == kind)
			{
				coralKind = CoralPick(array2, FinalAscentSummitScree.Roll(num8, 12));
			}
			int x = Mathf.FloorToInt(FinalAscentSummitScree.Roll(num8, 3) * 16f) & 0xF;
			float fractal = FinalAscentSummitScree.Roll(num8, 4);
			float massive = num5;
			// Distance from the centre: starts just past a massive anchor's edge (or 0.35 r when
			// there is none) and moves toward 0.85 r minus half the footprint as fractal rises;
			// drift is not used here.
			Func<float, float, float> distOf = delegate(float footprint, float drift)
			{
				float num17 = ((massive > 0f) ? (massive + 0.5f * footprint) : (0.35f * r));
				return Mathf.Lerp(num17, Mathf.Max(num17, 0.85f * r - 0.5f * footprint), fractal);
			};
			// On failure the opposite direction (eight steps round the 16) is tried once with the
			// same seed.
			if (!CoralFit(lay, head, patch, coralHead, coralKind, num8, null, x, distOf, near))
			{
				CoralFit(lay, head, patch, coralHead, coralKind, num8, null, x + 8 & 0xF, distOf, near);
			}
		}
		// Reef heads add one or two Finger pieces in the outer band, 0.55 to 0.9 of r; other heads
		// add none. Slots 11 and 12 keep their seeds apart from the scenery slots below.
		int num9 = (reef ? (1 + ((FinalAscentSummitScree.Roll(s, 32) < 0.5f) ? 1 : 0)) : 0);
		for (int l = 0; l < num9; l++)
		{
			uint num10 = CoralSlot(head, 11 + l);
			int x2 = Mathf.FloorToInt(FinalAscentSummitScree.Roll(num10, 3) * 16f) & 0xF;
			float fractal2 = FinalAscentSummitScree.Roll(num10, 4);
			Func<float, float, float> distOf2 = (float footprint, float drift) => Mathf.Lerp(0.55f, 0.9f, fractal2) * r - 0.5f * footprint;
			if (!CoralFit(lay, head, patch, coralHead, CoralKind.Finger, num10, null, x2, distOf2, near))
			{
				CoralFit(lay, head, patch, coralHead, CoralKind.Finger, num10, null, x2 + 8 & 0xF, distOf2, near);
			}
		}
		// Fallback so a head ends with at least two pieces: Bush pieces on sand at half radius,
		// tried at the even directions in turn until the count reaches two or all eight are spent.
		// The same seed is reused, so only the position changes between tries.
		if (coralHead.Pieces.Count < 2)
		{
			uint s2 = CoralSlot(head, 7);
			for (int m = 0; m < 16; m += 2)
			{
				if (coralHead.Pieces.Count >= 2)
				{
					break;
				}
				CoralFit(lay, head, patch, coralHead, CoralKind.Bush, s2, new Vector2(head.X + DirX[m] * 0.5f * r, head.Z + DirZ[m] * 0.5f * r), m, null, near, sandOnly: true);
			}
		}
		float num11 = FinalAscentSummitScree.Roll(s, 31);
		// Scenery count: roll term 0 or 1, plus 2 for a Fans theme or 1 otherwise, plus 1 or 2 on
		// reefs, capped at 3 (5 on reefs).
		int num12 = Mathf.Min(reef ? 5 : 3, Mathf.FloorToInt(num11 * 2f) + ((patch.Theme == CoralTheme.Fans) ? 2 : 1) + (reef ? (1 + ((FinalAscentSummitScree.Roll(s, 34) < 0.15f) ? 1 : 0)) : 0));
		for (int n = 0; n < num12; n++)
		{
			// Slots 8, 9, 10, then 13 and 14, skipping 11 and 12 used by the reef fingers.
			uint num13 = CoralSlot(head, (n < 3) ? (8 + n) : (n + 10));
			CoralKind kind2 = ((FinalAscentSummitScree.Roll(num13, 1) < 0.4f) ? CoralKind.Anemone : CoralKind.Star);
			int x3 = Mathf.FloorToInt(FinalAscentSummitScree.Roll(num13, 3) * 16f) & 0xF;
			float roll = FinalAscentSummitScree.Roll(num13, 4);
			// Scenery sits near the rim, pulled in by its footprint and drift, and is not retried
			// in another direction.
			CoralFit(lay, head, patch, coralHead, kind2, num13, null, x3, (float footprint, float drift) => Mathf.Lerp(0.7f, 1f, roll) * r - footprint - drift, near);
		}
		return coralHead;
	}

	/// <summary>
	/// Adds a raised base to one unless it would overlap any piece or base of the heads in near;
	/// the head's own pieces are not checked. Size and position are rounded with Round16.
	/// </summary>
	private static void CoralAddBase(Layout lay, CoralHead one, FloorSpot head, uint s0, int b, float size, float dist, float dirRoll, float riseRoll, float room, List<CoralHead> near)
	{
		int num = Mathf.FloorToInt(dirRoll * 16f) & 0xF;
		float num2 = FinalAscentGrow.Round16(size * head.R);
		float num3 = FinalAscentGrow.Round16(head.X + DirX[num] * dist * head.R);
		float num4 = FinalAscentGrow.Round16(head.Z + DirZ[num] * dist * head.R);
		foreach (CoralHead item in near)
		{
			foreach (CoralPiece piece in item.Pieces)
			{
				if (Near(num3, num4, piece.X, piece.Z, 0.5f * num2 + 0.5f * FinalAscentCoralKit.Radius(piece.Kind, piece.Variant) * piece.Scale))
				{
					return;
				}
			}
			foreach (CoralBase @base in item.Bases)
			{
				if (Near(num3, num4, @base.X, @base.Z, 0.5f * (num2 + @base.Size)))
				{
					return;
				}
			}
		}
		// Rise is the smallest of a 0.3 to 0.7 roll, 0.45 of the base size and the room less 1;
		// e.g. size 1.8 with room 2 allows at most 0.81 and 1, so a roll of 0.5 is kept.
		float num5 = Mathf.Min(Mathf.Lerp(0.3f, 0.7f, riseRoll), Mathf.Min(0.45f * num2, room - 1f));
		if (!(num5 < 0.1f))
		{
			// Ground is the lowest ground under the base's half-size footprint, and the top is
			// then held to the 5.1 cap; a base left lower than 0.1 is dropped.
			float num6 = CoralGroundMin(lay, num3, num4, 0.5f * num2);
			if (num6 + num5 > 5.1f)
			{
				num5 = 5.1f - num6;
				if (num5 < 0.1f)
				{
					return;
				}
			}
			one.Bases.Add(new CoralBase
			{
				X = num3,
				Z = num4,
				Size = num2,
				Rise = num5,
				Ground = num6,
				Seed = FinalAscentSummitScree.Mix(s0, 47710u, (uint)b)
			});
		}
	}

	/// <summary>
	/// Places one piece of the given kind and returns whether it was added. The position comes from
	/// at when given, else from distOf(footprint, drift) along direction dir; the scale is shrunk
	/// to stay inside the spot and under the cap, and the piece is dropped if it ends below 60% of
	/// its wished scale or clashes.
	/// </summary>
	private static bool CoralFit(Layout lay, FloorSpot head, CoralPatch patch, CoralHead one, CoralKind kind, uint s, Vector2? at, int dir, Func<float, float, float> distOf, List<CoralHead> near, bool sandOnly = false)
	{
		float r = head.R;
		float num = 5.1f;
		// Reach limit: every piece must stay within R + 0.4 of the spot centre.
		float num2 = r + 0.4f;
		int num3 = CoralVariants(kind);
		// Clamped because a roll of exactly 1 would otherwise index one past the last variant.
		int num4 = Mathf.Min(num3 - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(s, 2) * (float)num3));
		float num5 = FinalAscentCoralKit.Radius(kind, num4);
		// Table scale is a wished world radius (0.7 to 1.4 times Grow, capped at 0.6 r) divided by
		// the variant's unit radius; other kinds use their per-kind wish range.
		float num6 = ((kind == CoralKind.Table) ? (Mathf.Min(one.Grow * Mathf.Lerp(0.7f, 1.4f, FinalAscentSummitScree.Roll(s, 5)), 0.6f * r) / num5) : (one.Grow * Mathf.Lerp(CoralWishMin[(int)kind], CoralWishMax[(int)kind], FinalAscentSummitScree.Roll(s, 5))));
		if (kind == CoralKind.Brain)
		{
			num6 = Mathf.Min(num6, 0.55f * r / num5);
		}
		else if (kind == CoralKind.Fan)
		{
			// A quarter of fans take a large 1.8 to 2.6 scale that skips Grow, still capped so the
			// radius stays within r.
			if (FinalAscentSummitScree.Roll(s, 13) < 0.25f)
			{
				num6 = Mathf.Lerp(1.8f, 2.6f, FinalAscentSummitScree.Roll(s, 5));
			}
			num6 = Mathf.Min(num6, r / num5);
		}
		// Wished scale before the tilt, reach and height limits, kept for the 60% test.
		float num7 = num6;
		int num8 = Mathf.RoundToInt(Mathf.Lerp(0f, (float)CoralTiltMost[(int)kind], FinalAscentSummitScree.Roll(s, 6)));
		int num9 = Mathf.FloorToInt(FinalAscentSummitScree.Roll(s, 7) * 16f) & 0xF;
		float num10 = CoralTheta(kind, num8);
		// Caps scale so that scale times (radius + theta) stays under the reach limit.
		num6 = Mathf.Min(num6, 0.999f * num2 / (num5 + num10));
		float num11 = 0f;
		float num12 = 0f;
		float num13 = 0f;
		float num14 = 0f;
		int num15 = -1;
		// Up to three passes: each recomputes footprint and position for the current scale, finds
		// the foot height, and shrinks the scale if the top would pass 5.1. A changed footprint
		// can move the position, so the pass repeats.
		for (int i = 0; i < 3; i++)
		{
			num14 = num5 * num6;
			float num16 = num6 * num10;
			Vector2 val;
			if (at.HasValue)
			{
				val = at.Value;
			}
			else
			{
				float num17 = Mathf.Max(0f, distOf(num14, num16));
				val = new Vector2(head.X + DirX[dir] * num17, head.Z + DirZ[dir] * num17);
			}
			float num18 = val.x - head.X;
			float num19 = val.y - head.Z;
			float num20 = Mathf.Sqrt(num18 * num18 + num19 * num19);
			// Positions beyond the reach limit minus footprint, drift and 0.05 are pulled straight
			// back toward the centre along the same line.
			float num21 = num2 - num14 - num16 - 0.05f;
			if (num20 > num21 && num20 > 0.0001f)
			{
				float num22 = Mathf.Max(0f, num21) / num20;
				val = new Vector2(head.X + num18 * num22, head.Z + num19 * num22);
			}
			num11 = FinalAscentGrow.Round16(val.x);
			num12 = FinalAscentGrow.Round16(val.y);
			num15 = -1;
			// Only non-scenery, non-Brain pieces outside sandOnly may stand on a base, and only
			// when within 0.25 of the base size plus 0.0625 of its centre.
			if (!sandOnly && kind != CoralKind.Brain && !CoralScenery(kind))
			{
				for (int j = 0; j < one.Bases.Count; j++)
				{
					CoralBase coralBase = one.Bases[j];
					float num23 = num11 - coralBase.X;
					float num24 = num12 - coralBase.Z;
					float num25 = 0.25f * coralBase.Size + 0.0625f;
					if (num23 * num23 + num24 * num24 <= num25 * num25)
					{
						num15 = j;
						break;
					}
				}
			}
			float num26 = num14 * num10;
			// The foot sinks below the surface: 0.1 under the lowest ground over the footprint on
			// sand, or 0.15 under the base top, less footprint times theta in both cases.
			num13 = ((num15 < 0) ? (CoralGroundMin(lay, num11, num12, num14) - 0.1f - num26) : (one.Bases[num15].Ground + one.Bases[num15].Rise - 0.15f - num26));
			if (num13 + num6 * (1f + num5 * num10) <= num)
			{
				break;
			}
			// Example: foot 4.0, unit radius 1, theta 0.2 give factor 1.2; scale 1.2 reaches 5.44,
			// so it drops to 1.1 / 1.2 ≈ 0.917, still above 60% of a 1.2 wish.
			num6 = Mathf.Max(0.01f, (num - num13) / (1f + num5 * num10));
			// On the last pass the foot is lowered instead, so the top meets the cap at the
			// clamped scale.
			if (i == 2)
			{
				num14 = num5 * num6;
				num13 = Mathf.Min(num13, num - num6 * (1f + num5 * num10));
			}
		}
		if (num6 < 0.6f * num7)
		{
			return false;
		}
		num14 = num5 * num6;
		// The piece's own base (num15) is exempt from the buried test in its own head; in
		// neighbouring heads no base is exempt.
		if (CoralInRock(one, kind, num11, num12, num14, num13 + num14 * num10, num15, 0.1f) || CoralCrowded(one, kind, num11, num12, num14))
		{
			return false;
		}
		foreach (CoralHead item in near ?? new List<CoralHead>())
		{
			if (CoralInRock(item, kind, num11, num12, num14, num13 + num14 * num10, -1, 0.1f) || CoralCrowded(item, kind, num11, num12, num14))
			{
				return false;
			}
		}
		// Rounding the foot can lift the top past the cap, so one 0.0625 step is taken off in that
		// case.
		float num27 = FinalAscentGrow.Round16(num13);
		if (num27 + num6 * (1f + num5 * num10) > num)
		{
			num27 -= 0.0625f;
		}
		// Fans face a yaw set by the patch current in 22.5-degree steps with up to 8 degrees of
		// whole-degree jitter; other kinds get any whole-degree yaw.
		float num28 = ((kind == CoralKind.Fan) ? (90f - 22.5f * (float)patch.Current + Mathf.Round(16f * FinalAscentSummitScree.Roll(s, 8) - 8f)) : Mathf.Round(360f * FinalAscentSummitScree.Roll(s, 8)));
		CoralColourOf(kind, head.Look, FinalAscentSummitScree.Roll(s, 9), FinalAscentSummitScree.Roll(s, 10), FinalAscentSummitScree.Roll(s, 11), out var colour, out var body, out var tips);
		one.Pieces.Add(new CoralPiece
		{
			Kind = kind,
			Variant = num4,
			X = num11,
			Y = num27,
			Z = num12,
			Yaw = num28,
			Tilt = num8,
			TiltDir = num9,
			Scale = num6,
			Colour = colour,
			Body = body,
			Tips = tips,
			OnBase = num15,
			Perch = CoralMassive(kind)
		});
		return true;
	}

	/// <summary>
	/// True when the footprint at (x, z) with radius fr comes too close to a piece of one. Two
	/// non-massive pieces need 0.45 of their summed radii (radii 1 and 1 need 0.9); if either is
	/// massive, the distance must clear that piece's radius plus 0.3 of the other's.
	/// </summary>
	private static bool CoralCrowded(CoralHead one, CoralKind kind, float x, float z, float fr)
	{
		foreach (CoralPiece piece in one.Pieces)
		{
			float num = FinalAscentCoralKit.Radius(piece.Kind, piece.Variant) * piece.Scale;
			float num2 = x - piece.X;
			float num3 = z - piece.Z;
			float num4 = num2 * num2 + num3 * num3;
			bool flag = CoralMassive(piece.Kind) || CoralMassive(kind);
			float num5 = (flag ? Mathf.Max(CoralMassive(piece.Kind) ? (num + 0.3f * fr) : 0f, CoralMassive(kind) ? (fr + 0.3f * num) : 0f) : (0.45f * (fr + num)));
			if (num4 < num5 * num5)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// True when a base other than onBase overlaps the footprint and its top, less 0.15, stands
	/// more than slack above foot. Massive kinds count their full radius in the overlap, others 0.3
	/// of it.
	/// </summary>
	internal static bool CoralInRock(CoralHead one, CoralKind kind, float x, float z, float fr, float foot, int onBase, float slack)
	{
		for (int i = 0; i < one.Bases.Count; i++)
		{
			CoralBase coralBase = one.Bases[i];
			float num = x - coralBase.X;
			float num2 = z - coralBase.Z;
			float num3 = 0.5f * coralBase.Size + (CoralMassive(kind) ? fr : (0.3f * fr));
			if (i != onBase && num * num + num2 * num2 < num3 * num3 && coralBase.Ground + coralBase.Rise - 0.15f > foot + slack)
			{
				return true;
			}
		}
		return false;
	}

	private static void CoralColourOf(CoralKind kind, int look, float pick, float index, float shade, out int colour, out int body, out int tips)
	{
		// look is clamped to 0..11 and kept as the colour unless a branch below swaps it.
		look = Mathf.Clamp(look, 0, 11);
		colour = look;
		switch (kind)
		{
		// Kinds not listed take a neighbouring hue on half of picks, the left or right one by
		// index.
		default:
			if (pick < 0.5f)
			{
				colour = CoralHueNeighbour(look, index < 0.5f);
			}
			break;
		// Branching kinds keep their look more often, switching hue only when pick is 0.75 or
		// more.
		case CoralKind.Staghorn:
		case CoralKind.Bush:
		case CoralKind.Finger:
			if (pick >= 0.75f)
			{
				colour = CoralHueNeighbour(look, index < 0.5f);
			}
			break;
		case CoralKind.Brain:
		case CoralKind.Table:
			if (pick < 0.5f)
			{
				// index picks an entry of CoralStony, clamped so an index of 1 still gives the
				// last entry.
				colour = CoralStony[Mathf.Min(CoralStony.Length - 1, Mathf.FloorToInt(index * (float)CoralStony.Length))];
			}
			break;
		}
		// Massive kinds use body 3 and tips 2; others choose between two shade pairs at 0.6.
		if (CoralMassive(kind))
		{
			body = 3;
			tips = 2;
		}
		else if (shade < 0.6f)
		{
			body = 1;
			tips = 0;
		}
		else
		{
			body = 2;
			tips = 1;
		}
	}

	/// <summary>
	/// Returns the hue one step left or right of look on CoralHueRing, wrapping at both ends; look
	/// 10 has fixed neighbours 9 and 3, and a look absent from the ring is returned unchanged.
	/// </summary>
	private static int CoralHueNeighbour(int look, bool left)
	{
		if (look == 10)
		{
			if (!left)
			{
				return 3;
			}
			return 9;
		}
		int num = Array.IndexOf(CoralHueRing, look);
		if (num < 0)
		{
			return look;
		}
		int num2 = CoralHueRing.Length;
		// Adding length - 1 steps one to the left without going negative; index 0 wraps to the
		// last entry.
		return CoralHueRing[(num + (left ? (num2 - 1) : 1)) % num2];
	}

	/// <summary>
	/// Fingerprints the coral plan: tufts, then each head's bases and pieces, with each list
	/// preceded by its count. Scale is quantised to 1/4096 and small fields are packed, e.g.
	/// kind*16 + variant and colour*16 + body*4 + tips. The array goes to FinalAscentGrow.Print.
	/// </summary>
	internal static uint CoralPlanPrint(Layout lay)
	{
		List<object> list = new List<object> { lay.ReefTufts.Count };
		foreach (CoralPiece reefTuft in lay.ReefTufts)
		{
			list.Add((int)reefTuft.Kind * 16 + reefTuft.Variant);
			list.Add(new Vector3(reefTuft.X, reefTuft.Y, reefTuft.Z));
			list.Add(Mathf.RoundToInt(reefTuft.Scale * 4096f));
			list.Add(reefTuft.Colour * 16 + reefTuft.Body * 4 + reefTuft.Tips);
		}
		foreach (CoralHead item in CoralHeadsOf(lay))
		{
			list.Add(item.Bases.Count);
			foreach (CoralBase @base in item.Bases)
			{
				list.Add(new Vector3(@base.X, @base.Rise, @base.Z));
				list.Add(@base.Size);
				list.Add(@base.Ground);
			}
			list.Add(item.Pieces.Count);
			foreach (CoralPiece piece in item.Pieces)
			{
				list.Add((int)piece.Kind);
				list.Add(piece.Variant);
				list.Add(new Vector3(piece.X, piece.Y, piece.Z));
				list.Add(Mathf.RoundToInt(piece.Scale * 4096f));
				list.Add(piece.Yaw);
				list.Add(piece.Tilt * 16 + piece.TiltDir);
				list.Add(piece.Colour * 16 + piece.Body * 4 + piece.Tips);
				list.Add(piece.OnBase);
			}
		}
		return FinalAscentGrow.Print(list.ToArray());
	}

	private static void ReefBedLookTest(Layout lay, CoralTestAcc acc)
	{
		// Builds the bed surface over every quad of the first reef's grid and checks its vertex
		// data; any failure clears BedLookOk for good through &=.
		BedGrid bedGrid = ReefBedGrid(lay, 0);
		List<Vector2Int> cells = ReefBedQuads(lay, 0, bedGrid, 0, bedGrid.W - 1, 0, bedGrid.D - 1);
		BedLookSet bedLookSet = new BedLookSet();
		ReefBedSurface(lay, lay.Reefs[0], bedGrid, cells, bedLookSet, 3);
		int num = 18;
		// Needs at least 18 looks per quad and three Tris entries for each look.
		acc.BedLookOk &= bedLookSet.Looks.Count >= num * cells.Count && bedLookSet.Tris.Count == 3 * bedLookSet.Looks.Count;
		int num2 = Mathf.FloorToInt(77.09829f);
		Dictionary<Vector3, Vector3> dictionary = new Dictionary<Vector3, Vector3>();
		for (int i = 0; i < bedLookSet.V.Count; i++)
		{
			// Each vertex needs an upward normal, red of at least 77 and a non-NaN height.
			acc.BedLookOk &= bedLookSet.N[i].y > 0f && bedLookSet.C[i].r >= (float)num2 && !float.IsNaN(bedLookSet.V[i].y);
			acc.BedUpLeast = Mathf.Min(acc.BedUpLeast, bedLookSet.N[i].y);
			acc.BedRedLeast = Mathf.Min(acc.BedRedLeast, (int)bedLookSet.C[i].r);
			// A position seen again with a different normal counts as a seam; the first normal
			// seen at a position is the one compared.
			if (dictionary.TryGetValue(bedLookSet.V[i], out var value))
			{
				if (value != bedLookSet.N[i])
				{
					acc.BedSeams++;
				}
			}
			else
			{
				dictionary[bedLookSet.V[i]] = bedLookSet.N[i];
			}
		}
		acc.BedShared += dictionary.Count;
		acc.BedVerts += bedLookSet.V.Count;
		foreach (int look in bedLookSet.Looks)
		{
			acc.BedColoured += ((look >= 0) ? 1 : 0);
		}
		acc.BedQuads += cells.Count;
		acc.BedTrisSeen += bedLookSet.Looks.Count;
		acc.BedMixed += bedLookSet.Splits;
	}

	/// <summary>
	/// Adds one layout's coral and reef statistics to acc. list and lay.Corals are indexed with the
	/// same head numbers, so the two must line up.
	/// </summary>
	private static void ReefSelfTestOne(Layout lay, CoralTestAcc acc)
	{
		acc.Hundreds += lay.Percent / 100f;
		acc.Loose += lay.Corals.Count - ReefHeadCount(lay);
		List<CoralHead> list = CoralHeadsOf(lay);
		// Upper limit for the reef bed height in the BedRange check.
		float num = 3.4620998f;
		if (lay.Reefs.Count > 0)
		{
			ReefBedLookTest(lay, acc);
		}
		foreach (CoralReef reef2 in lay.Reefs)
		{
			for (int i = reef2.FirstHead; i < reef2.FirstHead + reef2.Heads; i++)
			{
				foreach (CoralPiece piece in list[i].Pieces)
				{
					if (!CoralScenery(piece.Kind))
					{
						acc.ReefSolid++;
						acc.ReefFans += ((piece.Kind == CoralKind.Fan) ? 1 : 0);
						// The threshold sits just below 1.8, the low end of the large Fan scale
						// range in CoralFit.
						acc.BigFans += ((piece.Kind == CoralKind.Fan && piece.Scale >= 1.7989999f) ? 1 : 0);
					}
				}
			}
			float num4 = float.MaxValue;
			float num5 = 0f;
			acc.Bommies += ((reef2.Bommies != null) ? reef2.Bommies.Length : 0);
			// Samples the reef's square outline on a 2-unit grid.
			for (float num6 = reef2.X - reef2.Outline; num6 <= reef2.X + reef2.Outline; num6 += 2f)
			{
				for (float num7 = reef2.Z - reef2.Outline; num7 <= reef2.Z + reef2.Outline; num7 += 2f)
				{
					float num8 = Height(lay, num6, num7);
					float num9 = ReefBed(lay, num6, num7, num8);
					float num10 = ReefSigned(reef2, num6, num7);
					// Bed height must be 0..num, and a nonzero bed is allowed only inside this
					// reef or inside another reef.
					acc.BedRange &= num9 >= 0f && num9 <= num && (num10 > 0f || num9 == 0f || ReefBedOthers(lay, reef2, num6, num7));
					acc.BedTris += ((num10 > -1f) ? 72 : 0);
					// Inner samples are those at least 2.5 inside the reef outline on ground no
					// higher than 2.3.
					if (!(num10 < 2.5f) && !(num8 > 2.3f))
					{
						acc.BedInside++;
						acc.BedOn += ((num9 > 0.05f) ? 1 : 0);
						acc.ReliefInner++;
						acc.ReliefHigh += ((num9 > 0.8f) ? 1 : 0);
						acc.ReliefLow += ((num9 < 0.25f) ? 1 : 0);
						num4 = Mathf.Min(num4, num9);
						num5 = Mathf.Max(num5, num9);
						acc.ReliefMax = Mathf.Max(acc.ReliefMax, num9);
						acc.ReliefTop = Mathf.Max(acc.ReliefTop, num8 + num9);
						bool flag = false;
						for (int j = reef2.FirstHead; j < reef2.FirstHead + reef2.Heads && !flag; j++)
						{
							FloorSpot floorSpot = lay.Corals[j];
							// A quick spot-radius test skips heads too far away before their
							// pieces and bases are checked.
							if (!Near(num6, num7, floorSpot.X, floorSpot.Z, floorSpot.R + 2f))
							{
								continue;
							}
							foreach (CoralPiece piece2 in list[j].Pieces)
							{
								flag |= Near(num6, num7, piece2.X, piece2.Z, FinalAscentCoralKit.Radius(piece2.Kind, piece2.Variant) * piece2.Scale + 1.2f);
							}
							foreach (CoralBase @base in list[j].Bases)
							{
								flag |= Near(num6, num7, @base.X, @base.Z, 0.5f * @base.Size + 1.2f);
							}
						}
						foreach (CoralPiece reefTuft in lay.ReefTufts)
						{
							flag |= Near(num6, num7, reefTuft.X, reefTuft.Z, FinalAscentCoralKit.Radius(reefTuft.Kind, reefTuft.Variant) * reefTuft.Scale + 1.2f);
						}
						acc.BedDense += (flag ? 1 : 0);
					}
				}
			}
			acc.ReliefSpanLeast = Mathf.Min(acc.ReliefSpanLeast, num5 - num4);
			acc.Reefs++;
			acc.ReefHeads += reef2.Heads;
			float num11 = float.PositiveInfinity;
			foreach (Island island in lay.Islands)
			{
				float num12 = reef2.X - island.X;
				float num13 = reef2.Z - island.Z;
				// Distance from the reef centre to the nearest island edge; a reef within 0.8 R +
				// 0.5 of an edge counts as a shore reef.
				num11 = Mathf.Min(num11, Mathf.Sqrt(num12 * num12 + num13 * num13) - island.Reach);
			}
			acc.ShoreReefs += ((num11 <= 0.8f * reef2.R + 0.5f) ? 1 : 0);
			float num14 = 0f;
			HashSet<int> hashSet = new HashSet<int>();
			for (int k = reef2.FirstPatch; k < reef2.FirstPatch + reef2.Patches; k++)
			{
				// HashSet.Add returns false on a repeated patch colour, which clears Distinct.
				acc.Distinct &= hashSet.Add(lay.CoralPatches[k].Colour);
			}
			for (int l = reef2.FirstHead; l < reef2.FirstHead + reef2.Heads; l++)
			{
				FloorSpot floorSpot2 = lay.Corals[l];
				int num15 = lay.CoralPatches[floorSpot2.Patch].Colour;
				// A head must belong to one of its reef's patches and use that patch's colour or
				// one of its hue neighbours.
				acc.Families &= floorSpot2.Patch >= reef2.FirstPatch && floorSpot2.Patch < reef2.FirstPatch + reef2.Patches && (floorSpot2.Look == num15 || floorSpot2.Look == CoralHueNeighbour(num15, left: true) || floorSpot2.Look == CoralHueNeighbour(num15, left: false));
				int num16 = -1;
				float num17 = float.PositiveInfinity;
				for (int m = reef2.FirstHead; m < reef2.FirstHead + reef2.Heads; m++)
				{
					if (m == l)
					{
						continue;
					}
					float num18 = floorSpot2.X - lay.Corals[m].X;
					float num19 = floorSpot2.Z - lay.Corals[m].Z;
					float num20 = num18 * num18 + num19 * num19;
					// Span is the largest centre distance plus both radii over head pairs; a reef
					// with a single head keeps span 0.
					num14 = Mathf.Max(num14, Mathf.Sqrt(num20) + floorSpot2.R + lay.Corals[m].R);
					if (num20 < num17)
					{
						num17 = num20;
						num16 = m;
					}
				}
				if (num16 >= 0)
				{
					acc.NearAll++;
					acc.NearSame += ((lay.Corals[num16].Patch == floorSpot2.Patch) ? 1 : 0);
				}
			}
			acc.SpanLeast = Mathf.Min(acc.SpanLeast, num14);
			acc.SpanSum += num14;
		}
	}

	/// <summary>
	/// Other reefs are told apart by centre, so a reef sharing this one's centre is treated as the
	/// same reef.
	/// </summary>
	private static bool ReefBedOthers(Layout lay, CoralReef reef, float x, float z)
	{
		foreach (CoralReef reef2 in lay.Reefs)
		{
			if ((reef2.X != reef.X || reef2.Z != reef.Z) && ReefSigned(reef2, x, z) > 0f)
			{
				return true;
			}
		}
		return false;
	}
}
