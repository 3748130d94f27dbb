/*
 * Computes terrain heights for a sequence of z bands in each x column, driven by seeded noise.
 * CalderaShape's helpers build masks around a lane centred on the x of CalderaTunnelFire +
 * CalderaExitShift, as well as gully and buttress masks. They also interpolate join and deck
 * values from columns sampled every 2 units of x. A CalderaColumn is built once per x: it fills
 * Bound with band edges, calls Order, derives per-column scalars and a cliff profile, then answers
 * height queries. Those queries run Own, then Graph (corridor cut), then Y (roughness), with Push
 * adding rock relief. CalderaJoin only carries delegates and limits.
 */
using System;
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentSolo
{
	private sealed partial class CalderaShape
	{
		/// <summary>
		/// Returns a weight for wild roughness at (x, z): 0 inside a noisy lane around the exit x,
		/// rising with distance outside it. Outside footing, a noisy disc around the exit point is
		/// also cleared. Ramp shapes add a lane-shift term and a RampLaneAt blend once z passes
		/// about 1840–1846.
		/// </summary>
		private float WildBare(float x, float z)
		{
			var v = CalderaTunnelFire + CalderaExitShift;
			var num = v.x;
			var num2 = num;
			if (Ramp)
			{
				// Past z 1840 the lane centre num2 wanders by up to 9 units times the signed
				// noise, so the cleared strip bends while num keeps the unshifted centre.
				num2 += 9f * Signed(z / CalderaCliffDeepest, 6.1f, CalderaLaneSalt) * FinalAscentExitLip.Smooth((z - 1840f) / 14f);
			}
			// Each side of the lane gets its own seed (1 left of num2, 2 otherwise), so the two
			// edges of the strip wander independently.
			var seed = Seed ^ CalderaWildSalt ^ (uint)((!(x < num2)) ? 2 : 1);
			var num3 = 10f + 3f * FinalAscentSummitScree.Noise(z / KilnDepth, 7.7f, seed) + 2f * FinalAscentSummitScree.Noise(z / CalderaPlateX, 3.1f, seed ^ 0x10u);
			// The Smooth argument is 0 at distance num3 from the lane centre and reaches 1 at num3
			// + 18.
			var num4 = FinalAscentExitLip.Smooth((Mathf.Abs(x - num2) - num3) / 18f);
			var num5 = 1f;
			if (!Footing)
			{
				// The disc radius is 14 plus up to 6 times the noise value, and the mask fades out
				// over the next 14 units of distance from (num, v.z).
				var num6 = 14f + 6f * FinalAscentSummitScree.Noise(x / 13f, z / 13f, Seed ^ CalderaWildSalt ^ 0x20u);
				num5 = FinalAscentExitLip.Smooth((new Vector2(x - num, z - v.z).magnitude - num6) / 14f);
			}
			// Far from the exit x (the argument reaches 1 at 90 units out) the factor is 1; near
			// it the factor falls toward GloomMoundHigh.
			var num7 = num4 * num5 * Mathf.Lerp(GloomMoundHigh, 1f, FinalAscentExitLip.Smooth((Mathf.Abs(x - num) - 30f) / 60f));
			if (!Ramp)
			{
				return num7;
			}
			return num7 * Mathf.Lerp(1f, RampLaneAt(x, z), FinalAscentExitLip.Smooth((z - 1846f) / 10f));
		}

		/// <summary>
		/// Gully and GullyFan threshold the same ridged field with the same seed, so every fan
		/// surrounds a gully. Gully starts at 0.62 and spans 0.38; GullyFan starts at 0.4 and spans
		/// CalderaLedgeShow.
		/// </summary>
		internal float Gully(float x)
		{
			return FinalAscentExitLip.Smooth((FinalAscentExitLip.Ridged(x / CalderaGullyWave, 3.7f, Seed ^ CalderaGullySalt) - 0.62f) / 0.38f);
		}

		internal float GullyFan(float x)
		{
			return FinalAscentExitLip.Smooth((FinalAscentExitLip.Ridged(x / CalderaGullyWave, 3.7f, Seed ^ CalderaGullySalt) - 0.4f) / CalderaLedgeShow);
		}

		internal float Buttress(float x)
		{
			return FinalAscentExitLip.Smooth((FinalAscentSummitScree.Noise(x / CalderaButtressWave, 4.9f, Seed ^ CalderaButtressSalt) - 0.3f) / GloomReliefFine);
		}

		/// <summary>
		/// Join z for footing shapes. It is pushed away from CalderaCitadelZ only off the lane
		/// (JoinOff), and is never less than deckFrom + 2, so the join stays behind the deck band
		/// edge passed in as Bound[3].
		/// </summary>
		internal float JoinLine(float x, float deckFrom)
		{
			return Mathf.Max(CalderaCitadelZ + JoinOff(x) * (14f + 4f * Signed(x / 23f, 7.3f, CalderaJoinSalt)), deckFrom + 2f);
		}

		/// <summary>
		/// Run length back from Join to JoinFrom: 16 in the lane, varying by up to 3 either way
		/// where JoinOff is 1.
		/// </summary>
		internal float JoinRun(float x)
		{
			return 16f + 3f * JoinOff(x) * Signed(x / KilnDepth, 2.9f, 28698u);
		}

		/// <summary>
		/// Static, so the constructor can call it without an instance. The argument is 0 at 14
		/// units from the exit x and grows over CalderaJoinLaneBlend.
		/// </summary>
		internal static float JoinOff(float x)
		{
			return FinalAscentExitLip.Smooth((Mathf.Abs(x - (CalderaTunnelFire + CalderaExitShift).x) - 14f) / CalderaJoinLaneBlend);
		}

		internal float JoinBack(float x)
		{
			return Between(x, what: 0);
		}

		internal float JoinFront(float x)
		{
			return Between(x, what: 1);
		}

		internal float JoinLevel(float x)
		{
			return Between(x, what: 2);
		}

		/// <summary>
		/// Linearly interpolates a column field between the two columns sampled on a 2-unit grid
		/// starting at CalderaLipX0. what selects the field: 0 gives Join, 1 gives JoinFrom, 2
		/// gives Deck. For example, x = CalderaLipX0 + 5 gives num 2.5 and index 2, so the columns
		/// at +4 and +6 are blended half and half. x is clamped to the range CalderaLipX0 to 252,
		/// and the index is clamped to 251 so that index + 1 stays on the grid.
		/// </summary>
		private float Between(float x, int what)
		{
			var num = (Mathf.Clamp(x, CalderaLipX0, 252f) - CalderaLipX0) / 2f;
			var num2 = Mathf.Clamp(Mathf.FloorToInt(num), 0, 251);
			var calderaColumn = Column(CalderaLipX0 + (float)num2 * 2f);
			var calderaColumn2 = Column(CalderaLipX0 + (float)(num2 + 1) * 2f);
			var num3 = ((what == 1) ? calderaColumn.JoinFrom : ((what == 0) ? calderaColumn.Join : calderaColumn.Deck));
			var num4 = ((what == 1) ? calderaColumn2.JoinFrom : ((what == 0) ? calderaColumn2.Join : calderaColumn2.Deck));
			return num3 + (num4 - num3) * Mathf.Clamp01(num - (float)num2);
		}

		/// <summary>
		/// Share of coarse relief added at the join. It is cut where Corridor applies and shaped by
		/// WildBare. The (1 - Horn)² falloff is relaxed toward 1 as grow goes from 0 to 1.
		/// </summary>
		internal float JoinShareAt(float x, float z, float grow)
		{
			var num = 1f - Horn(x);
			var num2 = 1f - Corridor(x, z, 0f);
			return num2 * WildBare(x, z) * Mathf.Lerp(num * num, 1f, grow);
		}

		internal float JoinTarget(float x, float z)
		{
			return JoinLevel(x) + JoinShareAt(x, z, 0f) * Coarse(x, z);
		}

		/// <summary>
		/// Mirrors the roll term subtracted in Own band 3 for footing columns. This version uses
		/// the interpolated JoinBack instead of a single column's Join, and it starts 2 units
		/// before that z.
		/// </summary>
		internal float JoinRoll(float x, float z)
		{
			return RollDepth(x) * FinalAscentExitLip.Smooth((z - JoinBack(x) + 2f) / 2f);
		}

		internal static float RollDepth(float x)
		{
			// With the Smooth term between 0 and 1, the depth runs from 0.4 up to 1.0 as |x|
			// passes CalderaHornFrom - 15.
			return 0.4f * (1f + 1.5f * FinalAscentExitLip.Smooth((Mathf.Abs(x) - CalderaHornFrom + 15f) / 25f));
		}
	}

	/// <summary>
	/// One x slice of the terrain. Bound holds the z edges of bands 0, 1, 2 and so on. A height is
	/// asked for as band k at fraction t between Bound[k] and Bound[k + 1]. Most of the noise is
	/// evaluated once in the constructor and kept in read-only fields.
	/// </summary>
	private sealed class CalderaColumn : FinalAscentExitLip.Column
	{
		private readonly CalderaShape _shape;

		private readonly bool _near;

		private readonly float _rampTo;

		private readonly float _crest;

		private readonly float _crestEnd;

		private readonly float _deck;

		private readonly float _deckEnd;

		private readonly float _edge;

		private readonly float _calm;

		private readonly float _far;

		private readonly float _lane;

		private readonly float _path;

		private readonly float _bump;

		private readonly float _band;

		private readonly float _drop;

		private int _cliffN;

		/// <summary>
		/// Cliff profile points written by CliffProfile: z offset past Bound[5], share of _drop
		/// reached, and kind of the segment ending there. A full profile writes exactly 12 points.
		/// </summary>
		private readonly float[] _cliffZ = new float[12];

		private readonly float[] _cliffS = new float[12];

		private readonly byte[] _cliffKind = new byte[12];

		private const byte CliffRoll = 0;

		private const byte CliffRiser = 1;

		private const byte CliffLedge = 2;

		private const byte CliffToe = 3;

		private readonly float _island;

		private readonly float _shore;

		private readonly float _cliffRun;

		private readonly float _tuck;

		internal readonly float Join;

		internal readonly float JoinFrom;

		private readonly float _fineRun;

		private readonly float _scarpAt;

		private readonly float _scarpRun;

		private readonly float _scarpBand;

		private readonly float _scarpK;

		private readonly float _bluff;

		private readonly float _bluffAt;

		private readonly float _bluffBand;

		private readonly float _apronStep;

		private readonly float _apronEnd;

		private readonly float _faceRock;

		private readonly float _top;

		/// <summary>
		/// Set from the gully bite before any cliff point is written. CliffPoint uses it to lean
		/// each stored point outward.
		/// </summary>
		private float _chute;

		internal float Deck => _deck;

		/// <summary>
		/// Fills Bound[0..5], copies Bound[5] into the remaining slots, and calls Order. Only then
		/// are values derived that read Bound through Own and Graph (_crestEnd, _deck, _deckEnd).
		/// Fields those calls depend on (_crest, _rampTo, _far, Join and _fineRun for footing) must
		/// already be set before this point.
		/// </summary>
		internal CalderaColumn(CalderaShape shape, float x)
			: base(x, shape.Rows.Length)
		{
			_shape = shape;
			var seed = shape.Seed;
			_near = Mathf.Abs(x) < 60f;
			_rampTo = CalderaRampTo - 5f * FinalAscentSummitScree.Noise(x / 9f, 3.3f, seed ^ CalderaCorridorSalt);
			_crest = shape.Crest(x);
			_calm = 1f - shape.Horn(x);
			_faceRock = FinalAscentExitLip.Smooth((Mathf.Abs(x) - 8f) / 6f);
			_band = CalderaLedgeShow * shape.Signed(x / 40f, 0.5f, CalderaBandSalt);
			var num = (CalderaTunnelFire + CalderaExitShift).x;
			_far = FinalAscentExitLip.Smooth((Mathf.Abs(x - num) - 30f) / 30f);
			_lane = FinalAscentExitLip.Smooth((Mathf.Abs(x - num) - 16f) / 16f);
			_path = (shape.Footing ? 0f : FinalAscentExitLip.Smooth((Mathf.Abs(x - num) - 6f) / 10f));
			_bump = FinalAscentExitLip.Smooth((Mathf.Abs(x - num) - 2f) / 6f) * (1f - _path);
			_scarpAt = 0.15f + 0.3f * FinalAscentSummitScree.Noise(x / 38f, 0.6f, seed ^ CalderaScarpAtSalt);
			_scarpRun = (1f - _scarpAt) * (0.55f + CalderaLedgeShow * FinalAscentSummitScree.Noise(x / GloomLastEdge, 2.2f, seed ^ CalderaScarpRunSalt));
			_scarpBand = 0.5f * FinalAscentSummitScree.Noise(x / KilnDepth, 1.1f, seed ^ CalderaScarpBandSalt);
			_scarpK = 0.5f + 0.4f * FinalAscentSummitScree.Noise(x / 17f, 2.9f, seed ^ CalderaScarpBandSalt ^ 1u);
			_bluff = FinalAscentExitLip.Smooth((FinalAscentSummitScree.Noise(x / CalderaCliffDeepest, 3.3f, seed ^ CalderaBluffSalt) - GloomGrain) / 0.3f);
			_bluffAt = CalderaBluffAt + 0.3f * FinalAscentSummitScree.Noise(x / 33f, 0.8f, seed ^ CalderaBluffAtSalt);
			_bluffBand = 0.6f * FinalAscentSummitScree.Noise(x / 29f, 1.9f, seed ^ CalderaBluffBandSalt);
			Bound[0] = shape.Front(x);
			Bound[1] = Bound[0] + shape.Width(x);
			Bound[2] = Bound[1] + 6f;
			Bound[3] = Bound[2] + 10f;
			_island = shape.Join(x, out var join, out var tunnel, out var toe, out var top);
			// Gully bite: zero for ramp and footing shapes, and faded off the lane and on islands.
			// Elsewhere it pulls Bound[5] in by 7 per unit, lowers _edge by 3.5, and leans and
			// lengthens the cliff.
			var num2 = ((shape.Ramp || shape.Footing) ? 0f : (_lane * shape.Gully(x) * (1f - _island)));
			if (shape.Footing)
			{
				Join = shape.JoinLine(x, Bound[3]);
				JoinFrom = Mathf.Max(Join - shape.JoinRun(x), Bound[2] + 1f);
				_fineRun = 6f + 2f * CalderaShape.JoinOff(x) * shape.Signed(x / CalderaButtressWave, 6.1f, 28697u);
				Bound[4] = Join;
				Bound[5] = Join + 8f;
			}
			else
			{
				Bound[4] = (shape.Ramp ? CalderaRampFrom : CalderaLipSlope);
				Bound[5] = (shape.Ramp ? shape.RampEnd(x) : (CalderaLipBack + _lane * 4f * (0.6f * shape.Signed(x / 37f, 5.3f, CalderaEdgeSalt) + 0.3f * shape.Signed(x / 13f, 2.2f, CalderaNotchSalt) + 0.1f * shape.Signed(x / 4.3f, 8.1f, 60780u)) - 7f * num2));
				if (shape.Nadir)
				{
					// On nadir shapes the back edge follows SeaBrink, which also writes _shore.
					// The value is then blended toward the join z by the island weight.
					var num3 = FinalAscentSolo.SeaBrink(shape.ToNadir, out _shore) + 2f * (0.6f * shape.Signed(x / 37f, 5.3f, CalderaEdgeSalt) + 0.4f * shape.Signed(x / 13f, 2.2f, CalderaNotchSalt));
					Bound[5] = Mathf.Lerp(num3, join, _island);
				}
			}
			for (var i = 6; i < Bound.Length; i++)
			{
				Bound[i] = Bound[5];
			}
			// Everything from here reads Bound as Order leaves it.
			Order();
			_top = 1f - shape.Horn(x);
			// Band 2 starts at the height where band 1 ends. Capping _deck at CalderaLipDeck means
			// band 2 can only stay level or descend.
			_crestEnd = Own(1, 1f);
			_deck = Mathf.Min(_crestEnd, CalderaLipDeck);
			_deckEnd = Graph(3, 1f);
			_edge = (shape.Footing ? (_deckEnd - 23f) : (Mathf.Min(CalderaLipEdge, _deckEnd) - (shape.Ramp ? 0f : (_lane * (2f * FinalAscentSummitScree.Noise(x / CalderaButtressWave, 4.1f, seed ^ CalderaNotchSalt) + 1.5f * FinalAscentSummitScree.Noise(x / 6f, CalderaCliffRib, seed ^ CalderaNotchSalt ^ 1u) + 3f * FinalAscentSummitScree.Noise(x / GloomWaterScale, 5.7f, seed ^ CalderaBrinkSalt)) + 3.5f * num2))));
			if (shape.Nadir)
			{
				_edge = Mathf.Lerp(_shore - 0.5f - 1.5f * FinalAscentSummitScree.Noise(x / 6f, CalderaCliffRib, seed ^ CalderaNotchSalt ^ 1u), tunnel, _island);
			}
			_tuck = tunnel - top;
			// Ramp columns build no cliff profile and leave _cliffN at 0. Band 5 for ramps uses
			// the linear ramp foot in Own, so CliffShare is never reached for them.
			if (shape.Ramp)
			{
				_drop = 0f;
				Bound[6] = Bound[5] + 8f;
				return;
			}
			// CliffProfile divides by _drop, so it must be set first. Apron columns clamp it to
			// the range 20 to CalderaCliffDeepest.
			_drop = (shape.Apron ? Mathf.Clamp(_edge - shape.ApronHeight(x, Bound[5] + 7f, Bound[5] + 7f), 20f, CalderaCliffDeepest) : CalderaCliffDrop * (CalderaKnollHigh + 0.3f * FinalAscentSummitScree.Noise(x / 47f, 0.4f, seed ^ CalderaDropSalt)));
			_cliffRun = CliffProfile(seed, num2);
			// The cliff band spans the profile length, blended toward the island's toe-to-join
			// distance.
			Bound[6] = Bound[5] + Mathf.Lerp(_cliffRun, toe - join, _island);
			if (shape.Apron)
			{
				Bound[7] = Mathf.Max(Bound[6] + 6f, shape.ApronEnd(x));
				Bound[8] = Bound[7] + 6f + 6f * FinalAscentSummitScree.Noise(x / 15f, 6.6f, seed ^ CalderaApronEndSalt);
				// Chosen so that band 6 starts at _edge - _drop, where the cliff ends. At
				// Bound[6], Own band 6 gives ApronHeight(X, Bound[6], Bound[6]) + _apronStep. The
				// cliff's last point has share 1.
				_apronStep = _edge - _drop - shape.ApronHeight(x, Bound[6], Bound[6]);
				_apronEnd = Graph(6, 1f);
			}
		}

		/// <summary>
		/// Builds the piecewise cliff: a roll over the brink, then four riser and ledge pairs, then
		/// a final riser and a toe. It records cumulative z (num7) and share of drop (num8), and
		/// returns the total run. Each riser's run is the share gained × _drop × num10. For
		/// example, 0.2 × 40 × 0.05 gives 0.4, so risers are near vertical while ledges add flat z.
		/// </summary>
		private float CliffProfile(uint seed, float bite)
		{
			var num = _shape.Gully(X);
			var num2 = 0.6f * _shape.Buttress(X);
			var num3 = 4f * (1f + FinalAscentExitLip.Smooth((FinalAscentSummitScree.Noise(X / 53f, 0.8f, seed ^ CalderaRollSalt ^ 2u) - 0.55f) / 0.3f));
			// Share used by the brink roll, never more than 0.25 even when _drop is small.
			var num4 = Mathf.Min((1.5f + num3 * FinalAscentSummitScree.Noise(X / CalderaPlateX, 1.3f, seed ^ CalderaRollSalt)) / _drop, 0.25f);
			// num5 is the share left for the toe. num6 is the share the risers must reach before
			// it.
			var num5 = 0.1f + 0.24f * (0.6f * FinalAscentSummitScree.Noise(X / 15f, 2.4f, seed ^ CalderaToeSalt) + 0.4f * _shape.GullyFan(X));
			var num6 = 1f - num5;
			var num7 = 0f;
			var num8 = 0f;
			_cliffN = 0;
			_chute = 5.25f * bite;
			CliffPoint(0f, 0f, 0);
			num7 += num4 * _drop * (0.6f + 0.6f * FinalAscentSummitScree.Noise(X / 23f, 2.6f, seed ^ CalderaRollSalt ^ 1u));
			num8 = num4;
			CliffPoint(num7, num8, 0);
			// Risers i = 0 to 3 aim at evenly spaced targets between num4 and num6, plus signed
			// jitter. i = 4 closes the gap to num6 and exits.
			for (var i = 0; i <= 4; i++)
			{
				var num9 = 0.5f * FinalAscentSummitScree.Noise(X / 13f, 2.1f + 1.9f * i, seed ^ CalderaRiserSalt) + 0.5f * FinalAscentSummitScree.Noise(X / 23f, 0.9f + 1.3f * i, seed ^ CalderaRiserSalt ^ 3u);
				var num10 = (0.02f + 0.1f * num9) * (1f + num2 * (0.3f + GloomReliefFine * num8));
				if (i == 4)
				{
					// Ledges can push num8 past num6, so the final riser adds no negative share.
					var num11 = Mathf.Max(num6 - num8, 0f);
					num7 += num11 * _drop * num10;
					num8 += num11;
					CliffPoint(num7, num8, 1);
					break;
				}
				var num12 = num4 + (num6 - num4) * (i + 1f) / 5f + 0.1f * FinalAscentExitLip.Signed(X / (KilnDepth + CalderaPlateX * i), 1.7f + GloomBands * i, seed ^ CalderaLedgeSalt) + 0.03f * FinalAscentExitLip.Signed(X / 9f, 0.6f + 2.9f * i, seed ^ CalderaLedgeSalt ^ 1u);
				// Targets are clamped to keep shares from decreasing and to stay 0.04 below num6
				// before the last riser.
				var num13 = Mathf.Clamp(num12, num8, Mathf.Max(num8, num6 - 0.04f));
				// Ledge strength: a noise threshold, cut in gullies, and faded out when the target
				// is within 0.02 of the current share or of num6 - 0.04.
				var num14 = FinalAscentExitLip.Smooth((FinalAscentSummitScree.Noise(X / (GloomLastEdge + 5f * i), GloomReliefFine + 1.9f * i, seed ^ CalderaLedgeShowSalt) - CalderaLedgeShow) / 0.2f) * (1f - num) * FinalAscentExitLip.Smooth((num12 - num8 - 0.02f) / CalderaLedgeFall) * FinalAscentExitLip.Smooth((num6 - 0.04f - num12) / CalderaLedgeFall);
				num7 += (num13 - num8) * _drop * num10;
				num8 = num13;
				CliffPoint(num7, num8, 1);
				var v = FinalAscentExitLip.Smooth(FinalAscentExitLip.Smooth(FinalAscentSummitScree.Noise(X / GloomLastEdge, 0.4f + 1.3f * i, seed ^ CalderaLedgeDeepSalt)));
				num7 += num14 * (0.3f + CalderaLedgeVar * v);
				num8 += num14 * CalderaLedgeFall * FinalAscentSummitScree.Noise(X / CalderaGullyWave, 3.1f + 1.7f * i, seed ^ CalderaLedgeDeepSalt ^ 2u);
				CliffPoint(num7, num8, 2);
			}
			// The toe covers the remaining share up to 1. The bite lengthens it by 2.1 per unit.
			num7 += (1f - num8) * _drop * (GloomReliefFine + 0.6f * FinalAscentSummitScree.Noise(X / 17f, 5.5f, seed ^ CalderaToeSalt ^ 1u)) + 2.1000001f * bite;
			CliffPoint(num7, 1f, 3);
			return _cliffZ[_cliffN - 1];
		}

		private void CliffPoint(float z, float share, byte kind)
		{
			// The offset share × (2 - share) is 0 at share 0 and 1 at share 1, and never decreases
			// in between. The stored z therefore leans out by up to _chute, while num7 keeps
			// accumulating without it.
			_cliffZ[_cliffN] = z + _chute * share * (2f - share);
			_cliffS[_cliffN] = share;
			_cliffKind[_cliffN++] = kind;
		}

		private static float Signed(float x, float z, uint seed)
		{
			return FinalAscentExitLip.Signed(x, z, seed);
		}

		/// <summary>
		/// Final height. Bands 1 to 4 get roughness added on top of Graph, weighted by _top, Wild
		/// and Fade. Other bands, or columns with _top of 0 or less, return Graph unchanged.
		/// </summary>
		internal override float Y(int k, float t)
		{
			var num = Graph(k, t);
			if (k < 1 || k > 4 || _top <= 0f)
			{
				return num;
			}
			var num2 = Bound[k] + (Bound[k + 1] - Bound[k]) * t;
			var num3 = _top * _shape.Wild(X, num2) * Fade(num2);
			if (num3 <= 0f)
			{
				return num;
			}
			if (_shape.Footing)
			{
				var num4 = _shape.Coarse(X, num2);
				if (k == 4)
				{
					return num + num3 * num4;
				}
				var z = _shape.Rough(X, num2) - num4;
				// In the footing case, fine roughness (Rough minus Coarse) is faded out by
				// JoinFine approaching Join. It fades 8 units earlier where the fine term is a
				// hollow.
				return num + num3 * (num4 + z * (1f - JoinFine(num2, z < 0f)));
			}
			if (k == 4)
			{
				num3 *= 1f - Settle(t);
			}
			return num + num3 * _shape.Rough(X, num2);
		}

		internal override float Spacing(int k, float t)
		{
			return Graph(k, t);
		}

		/// <summary>
		/// The Smooth argument is 0 at _fineRun before the reference z and 1 at it. The reference
		/// is Join, or Join - 8 for hollows.
		/// </summary>
		private float JoinFine(float z, bool hollow)
		{
			var num = (hollow ? (Join - 8f) : Join);
			return FinalAscentExitLip.Smooth((z - num + _fineRun) / _fineRun);
		}

		/// <summary>
		/// Fades roughness in over 3 units past Bound[1] and out across band 4. For a band 4 length
		/// of 20, ramps fade after Bound[4] over max(3, 1) = 3 units; other shapes fade before
		/// Bound[5] over max(11, 4) = 11 units.
		/// </summary>
		private float Fade(float z)
		{
			var num = FinalAscentExitLip.Smooth((z - Bound[1]) / 3f);
			var num2 = Bound[5] - Bound[4];
			if (_shape.Ramp)
			{
				return num * (1f - FinalAscentExitLip.Smooth((z - Bound[4]) / Mathf.Max(0.15f * num2, 1f)));
			}
			return num * FinalAscentExitLip.Smooth((Bound[5] - z) / Mathf.Max(0.55f * num2, 4f));
		}

		/// <summary>
		/// Amount of roughness removed on band 4. Off-ramp, this is _path after the scarp start
		/// (the argument runs from 0 at _scarpAt - CalderaBluffAt to 1 at _scarpAt). On ramps, it
		/// applies only where the slope Steep exceeds CalderaLedgeShow.
		/// </summary>
		private float Settle(float t)
		{
			if (!_shape.Ramp)
			{
				return _path * FinalAscentExitLip.Smooth((t - _scarpAt + CalderaBluffAt) / CalderaBluffAt);
			}
			var num = _shape.RampLaneAt(X, Bound[4] + (Bound[5] - Bound[4]) * t) * _bluff;
			if (!(num <= 0f))
			{
				return num * FinalAscentExitLip.Smooth((Steep(4, t) - CalderaLedgeShow) / GloomGrain);
			}
			return 0f;
		}

		/// <summary>
		/// Own height, pulled toward Cut by the Corridor weight for bands 0 to 3 in columns within
		/// 60 of x = 0. The height gap scaled by 1.6 is passed to Corridor.
		/// </summary>
		private float Graph(int k, float t)
		{
			var num = Own(k, t);
			if (!_near || k > 3)
			{
				return num;
			}
			var num2 = Bound[k] + (Bound[k + 1] - Bound[k]) * t;
			var num3 = Cut(k, t, num2);
			var num4 = _shape.Corridor(X, num2, 1.6f * Mathf.Abs(num - num3));
			if (!(num4 <= 0f))
			{
				return num + (num3 - num) * num4;
			}
			return num;
		}

		/// <summary>
		/// Corridor target heights: band 0 rises by Rise(t) from CalderaLipFoot. Other bands ease
		/// between CalderaBridgeEnd and this column's _rampTo.
		/// </summary>
		private float Cut(int k, float t, float z)
		{
			if (k == 0)
			{
				return CalderaLipFoot + 50.599976f * FinalAscentExitLip.Rise(t);
			}
			return 824.6f + 3.4000244f * FinalAscentExitLip.Smooth((z - CalderaBridgeEnd) / (_rampTo - CalderaBridgeEnd));
		}

		/// <summary>
		/// Smooth height per band before corridor blending and roughness. num is the z at fraction
		/// t. Cases 0 to 3 make the face, crest and deck. Case 4 is the back slope or the ramp.
		/// Case 5 is the cliff, case 6 the apron, and later bands descend to shape.Lava - 4.
		/// </summary>
		private float Own(int k, float t)
		{
			var num = Bound[k] + (Bound[k + 1] - Bound[k]) * t;
			switch (k)
			{
			case 0:
				return CalderaLipFoot + (_crest - CalderaLipFoot) * FaceShare(t);
			case 1:
				return _crest + 0.8f * _shape.Grain(X, num, CalderaGrainSalt) * FinalAscentExitLip.Smooth(t / 0.3f);
			case 2:
				return _crestEnd + (_deck - _crestEnd) * FinalAscentExitLip.Smooth(t);
			case 3:
				if (_shape.Footing)
				{
					return _deck + 2f * _shape.Grain(X, num, 38565u) * _far * FinalAscentExitLip.Smooth((num - Bound[3]) / 6f) * (1f - JoinFine(num, hollow: true)) - CalderaShape.RollDepth(X) * FinalAscentExitLip.Smooth((num - Join + 2f) / 2f);
				}
				return _deck + 2f * _shape.Grain(X, num, 38565u) * _far * FinalAscentExitLip.Smooth((num - Bound[3]) / 6f);
			case 4:
				if (!_shape.Ramp)
				{
					return BackY(t, num);
				}
				return RampY(t, num);
			case 5:
				if (_shape.Ramp)
				{
					return CalderaRampFoot - 6f * t;
				}
				// For islands, the cliff profile is stretched over the band by t, because Bound[6]
				// was blended toward toe - join. It is mixed with a straight drop of _tuck.
				if (!(_island <= 0f))
				{
					return _edge - Mathf.Lerp(_drop * CliffShare(_cliffRun * t, num), _tuck * t, _island);
				}
				return _edge - _drop * CliffShare(num - Bound[5], num);
			case 6:
				return _shape.ApronHeight(X, num, Bound[6]) + _apronStep * (1f - FinalAscentExitLip.Smooth((num - Bound[6]) / 4f));
			default:
				return _apronEnd + (_shape.Lava - 4f - _apronEnd) * FinalAscentExitLip.Smooth(t);
			}
		}

		/// <summary>
		/// Base-class hooks. Only non-ramp band 5, the cliff, is flagged as Level, gets Stretch 4,
		/// and a separate displacement branch in Push.
		/// </summary>
		internal override bool Level(int k)
		{
			return k == 5 && !_shape.Ramp;
		}

		internal override float Stretch(int k)
		{
			return ((k == 5 && !_shape.Ramp) ? 4f : 1f);
		}

		/// <summary>
		/// Rock relief for band 0 (face plates), band 4 (scarp or ramp bluffs), and non-ramp band 5
		/// (cliff ribs). Each branch returns 0 early, before building plates, when its weight is 0.
		/// </summary>
		internal override float Push(int k, float t, float z, float y)
		{
			if (k == 0)
			{
				// Fades in over the first 8% and out over the last 10%. _faceRock is 0 for |x| of
				// 8 or less.
				var num = FinalAscentExitLip.Smooth(t / 0.08f) * FinalAscentExitLip.Smooth((1f - t) / 0.1f) * _calm * _faceRock;
				if (num <= 0f)
				{
					return 0f;
				}
				var num2 = FinalAscentExitLip.Plate(X, y, _shape.Seed ^ CalderaPlateSalt, CalderaPlateX, 9f, 2.6f, CalderaPlateTilt, CalderaPlateSeam);
				var num3 = 1.8f * _shape.Signed(X / 12f, y / 20f, CalderaRibSalt);
				return num * (num2 + num3 + GloomReliefFine * _shape.Grain(X, y, 38567u));
			}
			if (k == 4)
			{
				// Only bands 4 longer than 8 units get relief, reaching full weight at 20 units.
				// The Steep factor below limits it to slopes over 0.8.
				var num4 = ((_shape.Ramp ? (_shape.RampLaneAt(X, z) * _bluff) : _path) * (1f - _shape.Horn(X)) * FinalAscentExitLip.Smooth((Bound[5] - Bound[4] - 8f) / 12f));
				if (num4 <= 0f)
				{
					return 0f;
				}
				var num5 = num4 * FinalAscentExitLip.Smooth((Steep(4, t) - 0.8f) / 0.8f) * FinalAscentExitLip.Smooth(t / CalderaLedgeFall) * FinalAscentExitLip.Smooth((1f - t) / (_shape.Ramp ? 0.1f : CalderaLedgeFall));
				if (num5 <= 0f)
				{
					return 0f;
				}
				var num6 = FinalAscentExitLip.Plate(X, y, _shape.Seed ^ (uint)(_shape.Ramp ? 45554 : 23724), 9f, 7f, 2.2f, 0.2f, CalderaPlateSeam);
				var num7 = CalderaCliffRib * _shape.Signed(X / 10f, y / 14f, CalderaScarpRibSalt);
				return num5 * (num6 + num7 + 0.6f * _shape.Grain(X, y, 38568u));
			}
			if (k == 5 && !_shape.Ramp)
			{
				// Cliff relief only where the drop per unit z exceeds 8, and never on islands.
				var num8 = FinalAscentExitLip.Smooth(t / 0.04f) * FinalAscentExitLip.Smooth((1f - t) / 0.04f) * FinalAscentExitLip.Smooth((Steep(5, t) - 8f) / 6f) * (1f - _island);
				if (num8 <= 0f)
				{
					return 0f;
				}
				var num9 = CalderaCliffRib * (0.6f * _shape.Signed(X / 6f, y / 7f, CalderaCliffRibSalt) + 0.4f * _shape.Signed(X / 17f, y / 13f, 49442u));
				var num10 = 1f * _shape.Signed(X / 5f, y / 6f, 49441u);
				var num11 = FinalAscentExitLip.Plate(X, y, _shape.Seed ^ CalderaCliffPlateSalt, 9f, 7f, 1.2f, 0.15f, 0.06f);
				return num8 * (num9 + num10 + num11 + 0.5f * _shape.Grain(X, y, 38566u));
			}
			return 0f;
		}

		/// <summary>
		/// Returns 0.06 for band 4 and ramp band 5, and 0 for all other bands.
		/// </summary>
		internal override float NormalSpan(int k)
		{
			if (k != 4 && (k != 5 || !_shape.Ramp))
			{
				return 0f;
			}
			return 0.06f;
		}

		/// <summary>
		/// Drop per unit z from a finite difference over t ± 0.01, clamped to 0 to 1. The result is
		/// positive when descending. A band of length 50 at t = 0.5 gives a z step of 1.
		/// Zero-length bands return 0.
		/// </summary>
		private float Steep(int k, float t)
		{
			var num = Mathf.Max(0f, t - 0.01f);
			var num2 = Mathf.Min(1f, t + 0.01f);
			var num3 = (Bound[k + 1] - Bound[k]) * (num2 - num);
			if (!(num3 > 0.001f))
			{
				return 0f;
			}
			return (Graph(k, num) - Graph(k, num2)) / num3;
		}

		/// <summary>
		/// num maps 0 to 0 and 1 to 1, since 1.25 - 0.25 = 1. For example, t = 0.5 gives 0.5625. A
		/// four-step terrace shifted by _band is blended in away from both ends, weighted by _calm.
		/// </summary>
		private float FaceShare(float t)
		{
			var num = t * (1.25f - 0.25f * t);
			var t2 = num * 4f + _band;
			var num2 = (FinalAscentExitLip.Terrace(t2, 0.8f) - _band) / 4f;
			var num3 = FinalAscentExitLip.Smooth(t / CalderaBluffAt) * FinalAscentExitLip.Smooth((1f - t) / 0.15f) * _calm;
			return num + (num2 - num) * num3;
		}

		/// <summary>
		/// Band 4 for non-ramp shapes: from _deckEnd to _edge. Footing columns use half linear and
		/// half smooth. Others add a mid-band bulge 4t(1−t) that peaks at 1 when t = 0.5, plus a
		/// path-only scarp profile mixed in by _path.
		/// </summary>
		private float BackY(float t, float z)
		{
			if (_shape.Footing)
			{
				return _deckEnd + (_edge - _deckEnd) * (0.5f * t + 0.5f * FinalAscentExitLip.Smooth(t));
			}
			var num = _deckEnd + (_edge - _deckEnd) * FinalAscentExitLip.Smooth(t) + 1.3f * _shape.Grain(X, z, 38564u) * _lane * 4f * t * (1f - t);
			if (_bump > 0f)
			{
				num += _bump * 4f * t * (1f - t) * FinalAscentExitLip.Plate(X, z, _shape.Seed ^ CalderaPathSalt, 7f, 5f, 0.6f, CalderaLedgeFall, 0.3f);
			}
			if (_path <= 0f)
			{
				return num;
			}
			// num2 keeps grain only before the scarp ends. num3 adds bench plates between the
			// scarp's end and the last 6% of the band.
			var num2 = 1f - FinalAscentExitLip.Smooth((t - _scarpAt) / _scarpRun);
			var num3 = FinalAscentExitLip.Smooth((t - _scarpAt - _scarpRun) / 0.04f) * FinalAscentExitLip.Smooth((1f - t) / 0.06f);
			var y = _deckEnd + (_edge - _deckEnd) * ScarpShare(t) + 1.2f * _shape.Grain(X, z, 38569u) * num2 * FinalAscentExitLip.Smooth(t / 0.2f) + num3 * FinalAscentExitLip.Plate(X, z, _shape.Seed ^ CalderaBenchSalt, 9f, 6f, 1f, 0.1f, CalderaBluffAt);
			return num + (y - num) * _path;
		}

		/// <summary>
		/// Splits the drop between the banded scarp and a smooth tail. For example, _scarpAt 0.3
		/// and _scarpRun 0.4 leave 0.3 after the scarp. The tail takes half of that (0.15), and the
		/// scarp supplies the other 0.85.
		/// </summary>
		private float ScarpShare(float t)
		{
			var num = 1f - _scarpAt - _scarpRun;
			var num2 = 0.5f * num;
			var num3 = Banded((t - _scarpAt) / _scarpRun, _scarpBand, _scarpK);
			var num4 = ((num > 0.001f) ? FinalAscentExitLip.Smooth((t - _scarpAt - _scarpRun) / num) : 0f);
			return (1f - num2) * num3 + num2 * num4;
		}

		/// <summary>
		/// Terraced smoothstep with three steps shifted by shift. The terracing is windowed away
		/// from u = 0 and u = 1, so the ends follow the plain smooth curve.
		/// </summary>
		private static float Banded(float u, float shift, float k)
		{
			var num = FinalAscentExitLip.Smooth(u);
			var num2 = (FinalAscentExitLip.Terrace(num * 3f + shift, k) - shift) / 3f;
			return num + (num2 - num) * FinalAscentExitLip.Smooth(u / CalderaBluffAt) * FinalAscentExitLip.Smooth((1f - u) / CalderaBluffAt);
		}

		/// <summary>
		/// Share of _drop at distance d past Bound[5]. Past the last point it returns that point's
		/// share. Negative d clamps to the first point. Segments are shaped by the kind of their
		/// end point. Zero-length segments jump straight to their end share.
		/// </summary>
		private float CliffShare(float d, float z)
		{
			var num = _cliffN - 1;
			if (d >= _cliffZ[num])
			{
				return _cliffS[num];
			}
			var num2 = 0;
			// Linear scan, stopping at the segment whose end lies at or beyond d.
			while (num2 < num - 1 && d > _cliffZ[num2 + 1])
			{
				num2++;
			}
			var num3 = _cliffZ[num2 + 1] - _cliffZ[num2];
			var num4 = ((num3 > 1E-05f) ? Mathf.Clamp01((d - _cliffZ[num2]) / num3) : 1f);
			var num5 = _cliffS[num2];
			var num6 = _cliffS[num2 + 1];
			switch (_cliffKind[num2 + 1])
			{
			// Rolls ease in (t²), risers bend by signed noise toward a smoothstep, and toes ease
			// out. Ledges are linear, minus a grain dip converted to share units by dividing by
			// the drop.
			case CliffRoll:
				return num5 + (num6 - num5) * num4 * num4;
			case CliffRiser:
			{
				var num8 = 0.6f * Signed(X / 29f, 0.9f + 1.7f * num2, _shape.Seed ^ CalderaRiserSalt ^ 5u);
				return num5 + (num6 - num5) * (num4 + num8 * (FinalAscentExitLip.Smooth(num4) - num4));
			}
			case CliffToe:
				return num5 + (num6 - num5) * (1f - (1f - num4) * (1f - num4));
			default:
			{
				var num7 = 0.5f * _shape.Grain(X, z, 38570u) * 4f * num4 * (1f - num4) * num3 / (num3 + 2f);
				return num5 + (num6 - num5) * num4 - num7 / Mathf.Max(_drop, 1f);
			}
			}
		}

		/// <summary>
		/// Band 4 for ramp shapes: from _deckEnd down to CalderaRampFoot. Inside the ramp lane, a
		/// banded bluff replaces part of the base curve, and windowed block and ridge noise is
		/// added.
		/// </summary>
		private float RampY(float t, float z)
		{
			var num = 0.24f;
			// Quadratic up to t = 0.24, then linear, normalised by 0.88 so t = 1 gives 1. Both
			// branches give 0.12 at t = 0.24, so the curve has no jump.
			var num2 = ((t < num) ? (t * t / (2f * num)) : (t - num * 0.5f)) / (1f - num * 0.5f);
			var num3 = num2;
			var num4 = _shape.RampLaneAt(X, z);
			if (num4 > 0f)
			{
				var num5 = num2 * num2 * (1.6f - 0.6f * num2);
				var num6 = 0.8f * Banded((t - _bluffAt) / CalderaBluffRun, _bluffBand, 0.75f) + 0.2f * FinalAscentExitLip.Smooth((t - _bluffAt - CalderaBluffRun) / (1f - _bluffAt - CalderaBluffRun));
				num3 += (num5 + (num6 - num5) * _bluff - num2) * num4;
			}
			var num7 = FinalAscentExitLip.Smooth(t / CalderaBluffAt) * FinalAscentExitLip.Smooth((1f - t) / 0.1f);
			var num8 = FinalAscentExitLip.Plate(X, z, _shape.Seed ^ CalderaBlockSalt, 26f, 16f, Mathf.Lerp(1.2f, 2.6f, num4), Mathf.Lerp(0.03f, CalderaBluffAt, num4), Mathf.Lerp(0.2f, 0.08f, num4));
			var num9 = 1f - 4f * Mathf.Abs(FinalAscentSummitScree.Noise(X / CalderaJoinLaneBlend, z / 150f, _shape.Seed ^ CalderaRidgeSalt) - 0.5f);
			var num10 = num8 + Mathf.Lerp(1f, 3.5f, num4) * num9 + Mathf.Lerp(1.2f, 3f, num4) * _shape.Signed(X / KilnStart, z / CalderaCliffDeepest, CalderaLobeSalt);
			return _deckEnd + (CalderaRampFoot - _deckEnd) * num3 + (num10 + 1.2f * _shape.Grain(X, z, 38562u)) * num7;
		}
	}

	/// <summary>
	/// Holds delegates and scalar limits assigned from outside. Nothing in the class computes
	/// values itself.
	/// </summary>
	internal sealed class CalderaJoin
	{
		internal Func<float, float, float> Lip;

		internal Func<float, float, float, float> LipLow;

		internal Func<float, float> Back;

		internal Func<float, float> Front;

		internal Func<float, float> Sink;

		internal Func<float, float, float, float> Coarse;

		internal Func<float, float, float, float> Fine;

		internal float Deck;

		internal float XMin;

		internal float XMax;

		internal float FrontMin;
	}
}
