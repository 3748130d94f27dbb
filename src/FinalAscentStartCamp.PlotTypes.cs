/*
 * Defines the placement data types for a start camp and the layer routines that scatter pieces
 * over it. Skyline builds a staggered grid of candidate points and Members scatters extra pieces
 * around a centre, and both call Place for each point. Place picks a look, derives its scale and
 * footprint, screens the point through Stands, ground slope and crowding, lowers and tilts the
 * piece, creates it through the plot, records a Spot and updates shared counters. A negative
 * result from Place means the budget refused the piece; Halt then sets the shared _halt flag so
 * every loop stops. PlateauPlot (4-unit cells) and IslandPlot (2-unit cells) supply the ground
 * queries that Place and Stands use.
 */
using System;
using System.Collections.Generic;
using TrueFinalAscent.Api;
using UnityEngine;

namespace TrueFinalAscent
{
	internal static partial class FinalAscentStartCamp
	{
		private sealed partial class LayerPass
		{
			/// <summary>
			/// Mutable state for one layer's pass. Place adds one to Stand, Slope, Crowd or Budget
			/// for each rejection reason, and to Placed and Decor for each success.
			/// </summary>
			private sealed class LayerRun
			{
				internal StartLayer L;

				internal int Index;

				internal string Label;

				internal string Kind;

				internal char Section;

				internal List<FinalAscentSummitScree.Look> Looks;

				/// <summary>
				/// Mixed with the plot seed and Index in AttemptSeed, so each layer draws its own
				/// random stream.
				/// </summary>
				internal uint Salt;

				/// <summary>
				/// Bit set of category indices. Stands rejects a point whose CatOf category bit is
				/// clear here.
				/// </summary>
				internal int Mask;

				/// <summary>
				/// Cap that Skyline uses to thin its candidate list; zero or less keeps every
				/// candidate.
				/// </summary>
				internal int Most;

				internal int Count;

				internal int Placed;

				internal int Decor;

				internal bool Skyline;

				internal bool Grove;

				internal bool Cover;

				internal bool Rock;

				internal bool ByUnit;

				/// <summary>
				/// When set, Place passes false for Pick's two allowance flags once _heavy reaches
				/// 28 or _big reaches 22.
				/// </summary>
				internal bool Limited;

				internal bool ShadowBig;

				/// <summary>
				/// Minimum HullGap a point needs in Stands; layers that are not cover add half the
				/// piece radius to it.
				/// </summary>
				internal float HullNeed;

				/// <summary>
				/// Starts at float.MaxValue, so Stands applies no far z limit unless this is
				/// lowered.
				/// </summary>
				internal float ZMax = float.MaxValue;

				internal int Stand;

				internal int Slope;

				internal int Crowd;

				internal int Budget;

				internal float[] Density = new float[10];

				internal readonly List<Vector2> Centres = new List<Vector2>();
			}

			/// <summary>
			/// Adds a group's extra pieces inside a disc of radius reach around (cx, cz). The loop
			/// starts at i = 1, so num2 − 1 pieces are tried here.
			/// </summary>
			private void Members(LayerRun run, uint s, float cx, float cz, float reach)
			{
				StartLayer l = run.L;
				int num = Mathf.Max(1, l.GroupMin);
				// Group size is GroupMin (at least 1) plus the scaled roll, capped at GroupMax.
				// For example, GroupMin 2, GroupMax 5 and roll 0.5 give 2 + (int)(0.5 × 4) = 4, so
				// members 1 to 3 are tried.
				int num2 = Mathf.Min(l.GroupMax, num + (int)(FinalAscentSummitScree.Roll(s, 3) * (float)(l.GroupMax - num + 1)));
				for (int i = 1; i < num2 && !_halt; i++)
				{
					// Up to four tries per member. A try stops as soon as Place returns a nonzero
					// result, whether it placed a piece or was refused.
					for (int j = 0; j < 4; j++)
					{
						// The input i × 8 + j, with j below 4, keeps each member and try pair on
						// its own seed.
						uint s2 = FinalAscentSummitScree.Mix(s, (uint)(i * 8 + j), 41342u);
						float num3 = (FinalAscentSummitScree.Roll(s2, 0) * 2f - 1f) * reach;
						float num4 = (FinalAscentSummitScree.Roll(s2, 1) * 2f - 1f) * reach;
						// Draws a point in the square and skips it when it falls outside the disc,
						// so accepted offsets lie within the circle.
						if (num3 * num3 + num4 * num4 > reach * reach)
						{
							continue;
						}
						int num5 = Place(run, s2, cx + num3, cz + num4);
						if (num5 < 0)
						{
							// Reports the members not yet placed. The nonzero result then ends the
							// try loop, and _halt ends the outer loop.
							Halt(run, num2 - i);
						}
						if (num5 != 0)
						{
							break;
						}
					}
				}
			}

			/// <summary>
			/// Lays staggered rows of candidate points and places a piece at each kept one. In the
			/// Overlook zone the rows run across the width, and the zone is skipped entirely when
			/// the plot has NoBack. In other zones the rows become two columns, one inset from each
			/// side, running toward the front.
			/// </summary>
			private void Skyline(LayerRun run)
			{
				StartLayer l = run.L;
				if (_p.NoBack && l.Zone == StartZone.Overlook)
				{
					return;
				}
				float spacing = l.Spacing;
				int num = Mathf.Max(1, l.Rows);
				List<Vector2> list = new List<Vector2>();
				for (int num2 = 0; num2 < num; num2++)
				{
					// Odd rows shift by half the spacing so that neighbouring rows stagger.
					float num3 = (((num2 & 1) == 1) ? (spacing * 0.5f) : 0f);
					if (l.Zone == StartZone.Overlook)
					{
						// Row depth beyond Z0. With GroupReach set, rows start at GroupReach and
						// step by spacing. Otherwise they share an 18-unit band starting 14 in;
						// for example, two rows sit at 18.5 and 27.5.
						float y = _p.Z0 + ((l.GroupReach > 0f) ? (l.GroupReach + (float)num2 * spacing) : (14f + ((float)num2 + 0.5f) * 18f / (float)num));
						// Points start 18 inside the left edge (14 plus 4, plus the stagger) and
						// stop 18 inside the right edge.
						float num4 = _p.Left + 14f + 4f + num3;
						for (int k = 0; num4 + (float)k * spacing <= _p.Right - 14f - 4f; k++)
						{
							list.Add(new Vector2(num4 + (float)k * spacing, y));
						}
					}
					else
					{
						// Inset of the column from each side. Without GroupReach, two rows give 4
						// + 0.5 × 11 = 9.5 and 4 + 1.5 × 11 = 20.5.
						float num5 = ((l.GroupReach > 0f) ? (l.GroupReach + (float)num2 * spacing) : (4f + ((float)num2 + 0.5f) * 22f / (float)num));
						for (int n = 0; n < 2; n++)
						{
							float num6 = ((n == 0) ? (_p.Left + 14f + num5) : (_p.Right - 14f - num5));
							// Columns start 36 past Z0 and end 8 short of the front line at that
							// column's x.
							float num7 = _p.Z0 + 36f + num3;
							for (int m = 0; num7 + (float)m * spacing <= _p.FrontAt(num6) - 8f; m++)
							{
								list.Add(new Vector2(num6, num7 + (float)m * spacing));
							}
						}
					}
				}
				int count = list.Count;
				for (int num15 = 0; num15 < count && !_halt; num15++)
				{
					// When Most is below the count, keeps index i only if (i+1)·Most/count and
					// i·Most/count floor to different values, which keeps exactly Most spread-out
					// entries. For count 10 and Most 4 the kept indices are 2, 4, 7 and 9. The
					// long casts stop the products overflowing.
					if (run.Most <= 0 || count <= run.Most || (long)(num15 + 1) * (long)run.Most / count != (long)num15 * (long)run.Most / count)
					{
						Tick();
						uint s = AttemptSeed(run, num15);
						// Jitters each point on both axes by (roll − 0.5) × 0.4 × spacing.
						if (Place(run, s, list[num15].x + (FinalAscentSummitScree.Roll(s, 1) - 0.5f) * 0.4f * spacing, list[num15].y + (FinalAscentSummitScree.Roll(s, 2) - 0.5f) * 0.4f * spacing) < 0)
						{
							// Reports every remaining candidate index as missing, including those
							// the thinning would skip.
							Halt(run, count - num15);
						}
					}
				}
			}

			/// <summary>
			/// Deterministic per plot seed, layer salt and attempt number. Index × 1000000 keeps
			/// the attempt values of different layers apart while t stays below a million.
			/// </summary>
			private uint AttemptSeed(LayerRun run, int t)
			{
				return FinalAscentSummitScree.Mix(_p.Seed, run.Salt, (uint)(run.Index * 1000000 + t));
			}

			/// <summary>
			/// Sets the shared stop flag checked by the Members and Skyline loops, and reports the
			/// shortfall to the budget under the layer's Kind.
			/// </summary>
			private void Halt(LayerRun run, int missing)
			{
				_halt = true;
				FinalAscentStartBudget.Refused(run.Kind, missing);
			}

			private void Tick()
			{
				int num = _tick + 1;
				_tick = num;
				// The 0x3F mask is zero on every 64th tick, so the keep-alive call runs once per
				// 64 attempts.
				if ((num & 0x3F) == 0)
				{
					FinalAscentKeepAlive.Tick();
				}
			}

			/// <summary>
			/// Returns 1 when a piece is placed, 0 when the point is rejected (counted in Stand,
			/// Slope, Crowd or Budget), and −1 when the budget for Kind refuses. The checks run
			/// cheapest first, before any object is created.
			/// </summary>
			private int Place(LayerRun run, uint s, float x, float z)
			{
				StartLayer l = run.L;
				if (!FinalAscentStartBudget.Fits(run.Kind))
				{
					run.Budget++;
					return -1;
				}
				// The allowance flags turn false for limited layers once the shared heavy or big
				// counters reach their caps; a null pick counts as a Stand rejection.
				FinalAscentSummitScree.Look look = FinalAscentSummitScree.Pick(run.Looks, s, !run.Limited || _heavy < 28, !run.Limited || _big < 22);
				if (look == null)
				{
					run.Stand++;
					return 0;
				}
				// Rock layers that are not upright use a tumbled face, whose Low, Tall, Radius and
				// Turn replace those of the look.
				FinalAscentStartPool.Face face = ((run.Rock && !l.Upright) ? FinalAscentStartPool.Tumbled(look, FinalAscentSummitScree.Roll(s, 11)) : null);
				float low = ((face != null) ? face.Low : look.Low);
				float tall = ((face != null) ? face.Tall : look.Tall);
				float radius = ((face != null) ? face.Radius : look.Radius);
				// Unit sizes at or below 0.001 are treated as 1, so the divisions below never
				// divide by near zero.
				float x2 = ((look.Unit.x > 0.001f) ? look.Unit.x : 1f);
				float z2 = ((look.Unit.y > 0.001f) ? look.Unit.y : 1f);
				float num;
				// Height mode turns a target world height into a scale. For example, HeightMin 4,
				// HeightMax 8 and a skew of 0.5 give a height of 6; with unit height 1 and Tall 2
				// the scale is 3. A missing HeightMin falls back to HeightMax.
				if (l.HeightMax > 0f && tall > 0.01f)
				{
					float num2 = Mathf.Min((l.HeightMin > 0f) ? l.HeightMin : l.HeightMax, l.HeightMax);
					num = (num2 + (l.HeightMax - num2) * StartLayer.Skew(FinalAscentSummitScree.Roll(s, 10), l.Pow)) * z2 / tall;
				}
				else
				{
					// Scale mode draws between ScaleMin and ScaleMax, or uses 1 when ScaleMax is
					// unset; ByUnit then multiplies by the unit width.
					float num3 = ((l.ScaleMax > 0f) ? (l.ScaleMin + (l.ScaleMax - l.ScaleMin) * StartLayer.Skew(FinalAscentSummitScree.Roll(s, 4), l.Pow)) : 1f);
					num = (run.ByUnit ? (x2 * num3) : num3);
				}
				num = Mathf.Max(num, 0.01f);
				// World height and radius, found by dividing the look's sizes by its unit and
				// multiplying by the scale. Crown widens the clearance reach used in the checks.
				float num4 = tall / z2 * num;
				float num5 = radius / x2 * num;
				float reach = ((l.Crown > 0f) ? (num5 * l.Crown) : num5);
				if (!Stands(run, s, x, z, num4, reach))
				{
					run.Stand++;
					return 0;
				}
				// True beyond the plot's front line. Such points use the Fill samplers in place of
				// the plateau ones.
				bool flag = z > _p.FrontAt(x);
				float yawDeg = FinalAscentSummitScree.Roll(s, 5) * 360f;
				Vector3 vector = FinalAscentStartPool.Centre(look) * num;
				if (face != null)
				{
					vector = face.Turn * vector;
				}
				float num6 = x;
				float num7 = z;
				// When the pivot sits more than a quarter radius from the centre (0.0625 = 0.25²),
				// the ground is sampled at the yawed centre, and that point must also be on laid
				// ground or free fill.
				if (!l.OnPivot && vector.x * vector.x + vector.z * vector.z > 0.0625f * num5 * num5)
				{
					Yawed(yawDeg, vector.x, vector.z, out var x3, out var z3);
					num6 = x + x3;
					num7 = z + z3;
					if (!(flag ? _p.FillFree(num6, num7, 0f) : _p.Laid(num6, num7)))
					{
						run.Stand++;
						return 0;
					}
				}
				float num8 = (flag ? _p.FillMesh(num6, num7, out var normal) : _p.MeshHeight(num6, num7, out normal));
				if (flag && float.IsNaN(num8))
				{
					run.Stand++;
					return 0;
				}
				// Rejects steep ground. Skyline or tall pieces (over 6) accept a normal whose y is
				// 0.6 or more; other pieces need 0.82.
				if (normal.y < (((run.Skyline || num4 > 6f) ? 0.6f : 0.82f)))
				{
					run.Slope++;
					return 0;
				}
				// Clearance factor for IsFree: 0.4 of reach for skyline, 0.5 for cover, otherwise
				// the full reach. It is reused below for the Spot radius.
				float num9 = ((run.Skyline ? 0.4f : (run.Cover ? 0.5f : 1f)));
				if (!_p.IsFree(x, z, reach * num9, run.Rock))
				{
					run.Crowd++;
					return 0;
				}
				// Wide pieces that are not cover drop to the lowest ground under their foot so
				// that no edge floats. With Level set, the drop is limited; for example, a centre
				// of 10.0 and a lowest point of 9.2 give 0.8, which fails a Level of 0.5.
				if (reach > 1.5f && !run.Cover)
				{
					float num10 = num8;
					float radius2 = ((l.Foot > 0f) ? (l.Foot * num5) : (0.5f * reach));
					float num11 = (flag ? _p.FillLowest(num6, num7, radius2) : _p.Lowest(num6, num7, radius2));
					num8 = (float.IsNaN(num11) ? num8 : Mathf.Min(num8, num11));
					if (l.Level > 0f && num10 - num8 > l.Level)
					{
						run.Slope++;
						return 0;
					}
				}
				float num12 = ((l.SinkMax > 0f) ? (l.SinkMin + (l.SinkMax - l.SinkMin) * FinalAscentSummitScree.Roll(s, 9)) : 0f);
				// Flat-lying looks sit 0.05 above the ground. Other pieces sink 0.15, plus the
				// sink fraction of their height, plus the scaled Low unless placed on the pivot.
				// For example, ground 10, sink 0.1, height 3 and low 0.2 give 9.35.
				float y = ((!_style.LiesFlat(look.Name)) ? (num8 - 0.15f - num12 * num4 - (l.OnPivot ? 0f : (low / z2 * num))) : (num8 + 0.05f));
				float yawDeg2 = 0f;
				Vector3 axis = Vector3.right;
				// Pieces that are not rocks and have a positive UpToNormal lean to match the
				// ground normal. Otherwise a layer that is not upright gets a random tilt up to
				// TiltMax about a horizontal axis, and a near-zero axis falls back to right.
				if (!l.Upright && !run.Rock && FinalAscentStartPool.UpToNormal(look) > 0f)
				{
					yawDeg2 = _p.NormalTilt(look, normal, out axis);
				}
				else if (!l.Upright && l.TiltMax > 0f)
				{
					yawDeg2 = l.TiltMax * FinalAscentSummitScree.Roll(s, 6);
					axis = new Vector3(FinalAscentSummitScree.Roll(s, 7) * 2f - 1f, 0f, FinalAscentSummitScree.Roll(s, 8) * 2f - 1f);
					axis = ((axis.sqrMagnitude > 0.01f) ? axis.normalized : Vector3.right);
				}
				bool shadow = (run.ShadowBig ? look.Big : (l.Shadow && !run.Cover));
				GameObject gameObject = _p.Put(look.Source, run.Rock ? "FA_StartRock" : ("FA_StartLayer_" + look.Name), new Vector3(x, y, z), yawDeg, yawDeg2, axis, (face?.Turn) ?? Quaternion.identity, num, l.Keep, l.Solid, shadow, l.Material, run.Kind, run.Section);
				// A failed Put counts against the budget. Fits is checked again so that a
				// now-exhausted budget halts the layer with −1 rather than just rejecting the
				// point.
				if (gameObject == null)
				{
					run.Budget++;
					if (!FinalAscentStartBudget.Fits(run.Kind))
					{
						return -1;
					}
					return 0;
				}
				if (_p.Spots != null)
				{
					// Solid pieces that are not cover and have a canopy, or are skyline or tall
					// non-rock pieces, leave a hard spot. Its radius is Canopy, or 0.3, times the
					// piece radius; other pieces use the clearance factor.
					bool flag2 = l.Solid && !run.Cover && (l.Canopy > 0f || (!run.Rock && (run.Skyline || num4 >= 6f)));
					float num13 = ((!flag2) ? num9 : ((l.Canopy > 0f) ? l.Canopy : 0.3f));
					_p.Spots.Add(new Spot
					{
						X = x,
						Z = z,
						R = num5 * num13,
						Rock = run.Rock,
						Hard = flag2
					});
				}
				if (l.Decor != null)
				{
					run.Decor += FinalAscentStartDecor.Replay(_p, gameObject, look.Source, l.Decor, new Vector3(x, y, z), yawDeg, yawDeg2, axis, (face?.Turn) ?? Quaternion.identity, num, s, run.Section, "plant");
				}
				if (l.VineHold && !flag)
				{
					FinalAscentStartDecor.Hold(gameObject, look.Name, new Vector3(x, y, z), num8, num4, num5, num, yawDeg, s);
				}
				// Clamps a negative category to index 0; Stands has already rejected negative
				// categories for this point.
				_placedCat[Mathf.Max(0, CatOf(x, z))]++;
				run.Placed++;
				// A missing kind leaves value at 0, so the first placement stores 1.
				_kinds.TryGetValue(run.Kind, out var value);
				_kinds[run.Kind] = value + 1;
				_copies++;
				_heavy += (look.Heavy ? 1 : 0);
				_big += (look.Big ? 1 : 0);
				return 1;
			}

			/// <summary>
			/// Position rules checked before any ground sampling. The tall-piece cone, path and fan
			/// rules use the world height and radius computed in Place.
			/// </summary>
			private bool Stands(LayerRun run, uint s, float x, float z, float height, float radius)
			{
				// True beyond the front line. There a point needs at least 15 from each side and
				// free fill within radius. On the plateau it also needs to be 8 past Z0, keep its
				// half-radius span between DiveZ and 3 short of the front, and land on a laid
				// cell.
				bool num = z > _p.FrontAt(x);
				if (num)
				{
					if (x < _p.Left + 14f + 1f || x > _p.Right - 14f - 1f || !_p.FillFree(x, z, radius))
					{
						return false;
					}
				}
				else if (x < _p.Left + 14f + 1f || x > _p.Right - 14f - 1f || z < _p.Z0 + 8f || z - 0.5f * radius < _p.DiveZ || z + 0.5f * radius > _p.FrontAt(x) - 3f || !_p.Laid(x, z))
				{
					return false;
				}
				int num2 = CatOf(x, z);
				// The category must exist and be enabled in the layer's Mask.
				if (num2 < 0 || (run.Mask & (1 << num2)) == 0)
				{
					return false;
				}
				if (z > run.ZMax)
				{
					return false;
				}
				// Keeps HullNeed of gap, plus half the radius for layers that are not cover.
				if (run.HullNeed > 0f && HullGap(x, z) < run.HullNeed + ((!run.Cover) ? (0.5f * radius) : 0f))
				{
					return false;
				}
				if (!run.Cover && _p.InFanSector(x, z, radius, 26f))
				{
					return false;
				}
				// Path clearance applies from 20 past the anchor's z up to Zf, and also past Zf
				// when the point is in the fill.
				if (z >= _p.Anchor.z + 20f && z <= (float)_p.Zf | num)
				{
					float num3 = Mathf.Abs(x - _p.PathX(z));
					// Clearance grows with height: any piece needs 4 from the path, pieces over
					// 1.5 need 12, and pieces over 6 need 18. For example, at 10 from the path
					// only pieces up to 1.5 tall stay.
					if (num3 < 4f || (num3 < 12f && height > 1.5f) || (num3 < 18f && height > 6f))
					{
						return false;
					}
				}
				if (height > 6f && InCone(x, z, radius))
				{
					return false;
				}
				// Tall pieces in the fill survive only when roll 13 is at most FillOpen, so their
				// density follows the sight-based openness.
				return !num || height <= 6f || FinalAscentSummitScree.Roll(s, 13) <= FillOpen(x, z);
			}

			/// <summary>
			/// Non-plateau plots have no sight axis and return full openness.
			/// </summary>
			private float FillOpen(float x, float z)
			{
				if (!(_p is PlateauPlot plateauPlot))
				{
					return 1f;
				}
				return FillOpenAt(plateauPlot.F, x, z);
			}

			/// <summary>
			/// Measures how far a point lies off the sight axis. The lateral offset is divided by
			/// the forward distance times SightTan, and the result is 0.3 + 0.7 × Smooth((ratio −
			/// 0.4) / 1.2). A point with no axis, or behind the axis centre, returns 1.
			/// </summary>
			private static float FillOpenAt(Field f, float x, float z)
			{
				if (!SightAxis(f, out var cx, out var cz, out var nx, out var nz, out var _))
				{
					return 1f;
				}
				float num = x - cx;
				float num2 = z - cz;
				float num3 = num * nx + num2 * nz;
				if (num3 <= 0f)
				{
					return 1f;
				}
				float num4 = Mathf.Abs(num * nz - num2 * nx) / (num3 * SightTan);
				return 0.3f + 0.7f * FinalAscentSummitScree.Smooth((num4 - 0.4f) / 1.2f);
			}
		}

		private readonly struct TopGroup
		{
			internal readonly Vector2 Anchor;

			internal readonly Vector2 Ref;

			internal readonly Vector2 At;

			internal readonly float Yaw;

			internal readonly float Lift;

			/// <summary>
			/// Ref defaults to the anchor when no from point is given.
			/// </summary>
			internal TopGroup(Vector2 anchor, Vector2 at, float yaw, float lift, Vector2? from = null)
			{
				Anchor = anchor;
				Ref = from ?? anchor;
				At = at;
				Yaw = yaw;
				Lift = lift;
			}
		}

		private struct TopPose
		{
			internal Vector3 From;

			internal Vector3 To;

			internal Quaternion Turn;

			/// <summary>
			/// Rigid move: the offset from From is rotated by Turn and then added to To.
			/// </summary>
			internal Vector3 Move(Vector3 beach)
			{
				return To + Turn * (beach - From);
			}
		}

		private struct TopBox
		{
			internal Vector3 O;

			internal Vector3[] Edge;

			internal Vector3[] Axis;

			internal float[] Length;

			/// <summary>
			/// Oriented box test. The offset from O is projected on each of the three axes, and
			/// each projection must lie within [−margin, Length + margin].
			/// </summary>
			internal bool Holds(Vector3 p, float margin)
			{
				Vector3 vector = p - O;
				for (int i = 0; i < 3; i++)
				{
					float num = Vector3.Dot(vector, Axis[i]);
					if (num < 0f - margin || num > Length[i] + margin)
					{
						return false;
					}
				}
				return true;
			}

			/// <summary>
			/// Box middle: O plus half the sum of the three edge vectors.
			/// </summary>
			internal Vector3 Centre => O + (Edge[0] + Edge[1] + Edge[2]) * 0.5f;
		}

		private sealed class PathPlan
		{
			internal float From;

			internal float To;

			internal float Start;

			internal float End;

			internal int Direction;

			internal float Ox;

			internal float Oz;

			internal uint Wave;

			internal int KeepFrom;

			internal int KeepTo;

			internal bool Gate;

			internal float GateZ;

			internal float GateLeft;

			internal float GateRight;

			internal int Steps;

			internal float CrestLow;

			internal float CrestHigh;

			internal uint CrestWave;

			internal int Rocks;

			internal float RockLow;

			internal float RockHigh;

			internal string RockNote;
		}

		private sealed class ScatterTally
		{
			internal int Rocks;

			internal int Plants;

			internal int Blocked;

			internal int Refused;

			internal int Inside;
		}

		private sealed class FanTally
		{
			internal int Rejected;

			internal int Refilled;

			internal readonly int[] Why = new int[4];

			internal float Gap;

			/// <summary>
			/// Joins "name count" for each nonzero Why entry, with names from FanKeepName at the
			/// same index. For example, Why {0, 3, 0, 1} yields the second and fourth names with 3
			/// and 1. Returns "none" when every entry is zero.
			/// </summary>
			internal string Reasons()
			{
				List<string> list = new List<string>();
				for (int i = 0; i < Why.Length; i++)
				{
					if (Why[i] > 0)
					{
						list.Add(FanKeepName[i] + " " + Why[i]);
					}
				}
				if (list.Count <= 0)
				{
					return "none";
				}
				return string.Join(", ", list);
			}
		}

		/// <summary>
		/// Plateau grid of 4-unit cells starting at (X0, Z0). Heights are kept as Base plus a count
		/// of sixteenths.
		/// </summary>
		internal sealed class Field
		{
			internal int Base;

			internal int X0;

			internal int Z0;

			internal int Nx;

			internal int Nz;

			internal int Cx;

			internal int Zf;

			internal int FloorQ;

			internal int WallL;

			internal int WallR;

			internal bool Stone;

			internal bool Plates;

			internal float[,] Own;

			internal int LiftQ;

			internal float WaterNear;

			internal float WaterLeft;

			internal float WaterRight;

			internal float WaterTop = float.NaN;

			internal ChainKind Kind;

			internal FinalAscentStartStyle Style;

			internal readonly List<Spot> KeepOut = new List<Spot>();

			internal float[] EdgeZ;

			internal float[] EdgeY;

			internal int RidgeNz;

			internal float[,] Ridge;

			internal Vector4[] Mounds;

			internal float[] Soft;

			internal float GloomLine = float.NaN;

			internal SortedDictionary<string, string> Tail;

			internal float PathEnd;

			internal int FanCount;

			internal Transform SpawnGroup;

			internal PlateauPlot Plot;

			internal bool AtFoot;

			internal float CampX;

			internal float CampZ;

			internal bool SeaFoot;

			internal float EdgeAhead;

			internal float EdgeDrop;

			internal StartRelief Relief
			{
				get
				{
					if (Style != null)
					{
						return Style.Relief;
					}
					return FinalAscentStartStyles.PlainRelief;
				}
			}

			/// <summary>
			/// For example, Base 100 and FloorQ 24 give 100 + 24/16 = 101.5.
			/// </summary>
			internal float Floor => (float)Base + (float)FloorQ / 16f;

			internal float Lift => (float)LiftQ / 16f;

			/// <summary>
			/// Zero at the foot; otherwise Zf − Z0 − Depth.
			/// </summary>
			internal float Run => AtFoot ? 0f : (((float)Zf - (float)Z0 - (float)Depth));

			/// <summary>
			/// Centre of cell x; CornerX gives its lower edge.
			/// </summary>
			internal float X(int x)
			{
				return (float)X0 + ((float)x + 0.5f) * 4f;
			}

			internal float Z(int z)
			{
				return (float)Z0 + ((float)z + 0.5f) * 4f;
			}

			internal float CornerX(int x)
			{
				return (float)X0 + (float)x * 4f;
			}

			internal float CornerZ(int z)
			{
				return (float)Z0 + (float)z * 4f;
			}

			internal float Right => (float)X0 + (float)Nx * 4f;

			/// <summary>
			/// Ridge rows start 24 before Zf, on the same 4-unit step.
			/// </summary>
			internal float RidgeZ(int z)
			{
				return (float)(Zf - 24) + ((float)z + 0.5f) * 4f;
			}

			/// <summary>
			/// A foot camp uses its camp coordinates. Otherwise the anchor is at column Cx, 64
			/// short of Z0 + Depth, at Floor plus Lift.
			/// </summary>
			internal Vector3 Anchor => AtFoot ? new Vector3(CampX, Floor + Lift, CampZ) : new Vector3(Cx, Floor + Lift, Z0 + Depth - 64);
		}

		/// <summary>
		/// Shaped ground that the PlateauPlot samplers need. FillStart reads BankEnd at column and
		/// column+1, so it holds Nx + 1 entries.
		/// </summary>
		internal sealed class Form
		{
			internal float[,] Corner;

			internal bool[,] Deep;

			internal bool[,] Laid;

			internal bool[,] Hidden;

			internal float[] FrontZ;

			internal int[] Snap;

			internal float[] BankEnd;

			internal int Cells;

			internal int Joined;

			internal int Rimmed;

			internal int Banked;
		}

		/// <summary>
		/// Island grid of 2-unit cells; Ground holds one height per cell.
		/// </summary>
		internal sealed class Island
		{
			internal int Base;

			internal int X0;

			internal int Z0;

			internal int Nx;

			internal int Nz;

			internal float[,] Ground;

			internal SortedDictionary<string, string> Tail;

			internal float X(int x)
			{
				return (float)X0 + ((float)x + 0.5f) * 2f;
			}

			internal float Z(int z)
			{
				return (float)Z0 + ((float)z + 0.5f) * 2f;
			}
		}

		internal sealed class StartProbe
		{
			internal ChainInstance Place;

			internal Field F;

			internal Vector3 Offset;

			internal int Mask;

			internal float Base;

			internal uint Seed;
		}

		private sealed class WaterPond
		{
			internal int Index;

			internal float X;

			internal float Z;

			internal float R;

			internal float Shelf;

			internal float Reach;

			internal float Top;

			internal float Level;

			internal float Depth;

			internal float Drop;

			internal bool Ice;

			internal StartPond Def;

			internal int Vertices;

			internal int Lilies;

			internal int RimCount;

			internal MeshRenderer Plane;

			internal WaterZone Zone;

			internal Vector3 ZoneAt;
		}

		private sealed class BankColumn
		{
			internal bool On;

			internal float Z;

			internal float Y;

			internal float Slope;
		}

		private sealed class WaterPlan
		{
			internal Field Of;

			internal int Wanted;

			internal string Why;

			internal bool Banded;

			internal float BandLow;

			internal float BandHigh;

			internal bool ZoneLogged;

			internal Form Shaped;

			internal int[] Front;

			internal BankColumn[] Columns;

			internal int ExtraBanked;

			internal readonly List<WaterPond> Ponds = new List<WaterPond>();

			internal readonly List<WaterPlane> Extras = new List<WaterPlane>();
		}

		internal sealed class ModRun
		{
			internal string Id;

			internal TfaBiome Biome;

			internal PlateauPlot Plot;

			internal bool Measuring;

			internal bool Open;

			internal Transform DressGroup;

			internal ulong Seed;

			internal Vector3 Landmark = new Vector3(float.NaN, float.NaN, float.NaN);

			internal string Measured;

			internal Bounds Bounds;

			internal readonly List<Spot> Pending = new List<Spot>();

			internal readonly ModTally Tally = new ModTally();
		}

		internal sealed class ModTally
		{
			internal int Copies;

			internal int Rejected;

			internal int Views;

			internal int Items;

			internal int Bodies;

			internal int Joints;

			internal int Particles;

			internal int Animators;

			internal int Scripts;

			internal int Holders;

			internal int Stuck;

			internal int Fan;

			internal int Wreck;

			internal int Path;

			internal int Spots;

			internal int Budget;

			internal int Lights;

			internal int Sounds;
		}

		/// <summary>
		/// Copies the Field's extent, floor and anchor into the base plot. Ground samplers throw
		/// until M is assigned, but FrontAt works earlier from the planned front.
		/// </summary>
		internal sealed class PlateauPlot : FinalAscentStartPlot
		{
			internal readonly Field F;

			internal Form M;

			private float[] _planned;

			internal PlateauPlot(Field f, uint seed, ChainInstance place)
			{
				F = f;
				Seed = seed;
				Place = place;
				Style = f.Style;
				Anchor = f.Anchor;
				Floor = f.Floor;
				Zf = f.Zf;
				Z0 = f.Z0;
				Left = f.X0;
				Right = f.Right;
				NoBack = f.AtFoot;
				AtFoot = f.AtFoot;
				DiveZ = FinalAscentStartCamp.FootDiveZ(f);
			}

			internal override float Height(float x, float z)
			{
				return FinalAscentStartCamp.Ground(F, Shaped(), x, z, Seed);
			}

			internal override float MeshHeight(float x, float z, out Vector3 normal)
			{
				return FinalAscentStartCamp.MeshHeight(F, Shaped(), x, z, Seed, out normal);
			}

			internal override float Lowest(float x, float z, float r)
			{
				return FinalAscentStartCamp.Lowest(F, Shaped(), x, z, r, Seed);
			}

			internal override bool Laid(float x, float z)
			{
				Form form = Shaped();
				int num = Mathf.FloorToInt((x - (float)F.X0) / 4f);
				int num2 = Mathf.FloorToInt((z - (float)F.Z0) / 4f);
				// False outside the grid, on a cell that is not laid, or before DiveZ.
				return num >= 0 && num2 >= 0 && num < F.Nx && num2 < F.Nz && form.Laid[num, num2] && z >= DiveZ;
			}

			/// <summary>
			/// The column index is clamped to the grid. The front is taken from the shape once M
			/// exists; before that it comes from a cached planned front, taking the nearer of the
			/// column's two corners and capping at Zf.
			/// </summary>
			internal override float FrontAt(float x)
			{
				int num = Mathf.Clamp(Mathf.FloorToInt((x - (float)F.X0) / 4f), 0, F.Nx - 1);
				if (M != null)
				{
					return FinalAscentStartCamp.Front(F, M, num);
				}
				_planned = _planned ?? FinalAscentStartCamp.PlannedFront(F, Seed);
				return Mathf.Min(Mathf.Min(_planned[num], _planned[num + 1]), (float)F.Zf);
			}

			internal override float FillHeight(float x, float z)
			{
				// Looks up the nearest ridge cell; NaN when there is no ridge or the point is
				// outside it.
				if (F.Ridge == null || F.RidgeNz == 0)
				{
					return float.NaN;
				}
				int num = Mathf.FloorToInt((x - (float)F.X0) / 4f);
				int num2 = Mathf.FloorToInt((z - (float)(F.Zf - 24)) / 4f);
				if (num >= 0 && num2 >= 0 && num < F.Nx && num2 < F.RidgeNz)
				{
					return F.Ridge[num, num2];
				}
				return float.NaN;
			}

			/// <summary>
			/// The fill starts 2 past the greater of the front line and the column's two bank ends.
			/// </summary>
			internal override float FillStart(float x)
			{
				int num = Mathf.Clamp(Mathf.FloorToInt((x - (float)F.X0) / 4f), 0, F.Nx - 1);
				if (M == null)
				{
					return FrontAt(x) + 2f;
				}
				return Mathf.Max(FinalAscentStartCamp.Front(F, M, num), Mathf.Max(M.BankEnd[num], M.BankEnd[num + 1])) + 2f;
			}

			/// <summary>
			/// Central differences over ±2 give slopes per 4 units, and the normal is (−dx, 4, −dz)
			/// normalized. Flat ground gives straight up. NaN, with an up normal, when the ridge is
			/// missing or the point is off it.
			/// </summary>
			internal override float FillMesh(float x, float z, out Vector3 normal)
			{
				if (F.Ridge == null || F.RidgeNz < 2 || float.IsNaN(FillHeight(x, z)))
				{
					normal = Vector3.up;
					return float.NaN;
				}
				float num = FinalAscentStartCamp.RidgeGround(F, x + 2f, z) - FinalAscentStartCamp.RidgeGround(F, x - 2f, z);
				float num2 = FinalAscentStartCamp.RidgeGround(F, x, z + 2f) - FinalAscentStartCamp.RidgeGround(F, x, z - 2f);
				float num3 = Mathf.Sqrt(num * num + 16f + num2 * num2);
				normal = new Vector3((0f - num) / num3, 4f / num3, (0f - num2) / num3);
				return FinalAscentStartCamp.RidgeGround(F, x, z);
			}

			internal override float FillLowest(float x, float z, float r)
			{
				if (F.Ridge == null || F.RidgeNz < 2)
				{
					return float.NaN;
				}
				return FinalAscentStartCamp.RidgeLowest(F, x, z, r);
			}

			/// <summary>
			/// Needs at least two ridge rows, a point at or past FillStart, and a free ridge within
			/// r.
			/// </summary>
			internal override bool FillFree(float x, float z, float r)
			{
				return F.Ridge != null && F.RidgeNz >= 2 && z >= FillStart(x) && FinalAscentStartCamp.RidgeFree(F, x, z, r);
			}

			internal override float PathX(float z)
			{
				return FinalAscentStartCamp.PathX(F, z);
			}

			/// <summary>
			/// Throws until the Form has been assigned, so shape-dependent sampling cannot run on a
			/// plot that is only planned.
			/// </summary>
			private Form Shaped()
			{
				if (M == null)
				{
					throw new InvalidOperationException("plot ground samplers need the shape (not in Terrain or a plan slot)");
				}
				return M;
			}
		}

		/// <summary>
		/// Island plot on 2-unit cells. Zf and Right come from the cell counts, and the front is
		/// Zf, so no point within the grid falls on the fill side.
		/// </summary>
		internal sealed class IslandPlot : FinalAscentStartPlot
		{
			internal readonly Island F;

			internal IslandPlot(Island f, Vector3 anchor, uint seed, ChainInstance place, Transform holder, FinalAscentStartSpots spots, StartPrint print)
			{
				F = f;
				Seed = seed;
				Place = place;
				Holder = holder;
				Style = FinalAscentStartStyles.Of(place);
				Anchor = anchor;
				Floor = anchor.y;
				Z0 = f.Z0;
				Zf = f.Z0 + f.Nz * 2f;
				Left = f.X0;
				Right = f.X0 + f.Nx * 2f;
				Spots = spots;
				Print = print;
			}

			/// <summary>
			/// Off-grid points return the anchor floor.
			/// </summary>
			internal override float Height(float x, float z)
			{
				float num = Cell(x, z);
				if (!float.IsNaN(num))
				{
					return num;
				}
				return Floor;
			}

			/// <summary>
			/// The island has no mesh slope here, so the normal is always straight up.
			/// </summary>
			internal override float MeshHeight(float x, float z, out Vector3 normal)
			{
				normal = Vector3.up;
				return Height(x, z);
			}

			internal override float Lowest(float x, float z, float r)
			{
				// Lowest of five samples: the centre and four points at distance r along x and z.
				return Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(Height(x, z), Height(x - r, z)), Height(x + r, z)), Height(x, z - r)), Height(x, z + r));
			}

			internal override bool Laid(float x, float z)
			{
				return !float.IsNaN(Cell(x, z));
			}

			internal override float FrontAt(float x)
			{
				return Zf;
			}

			internal override float FillHeight(float x, float z)
			{
				return float.NaN;
			}

			private float Cell(float x, float z)
			{
				int num = Mathf.FloorToInt((x - (float)F.X0) / 2f);
				int num2 = Mathf.FloorToInt((z - (float)F.Z0) / 2f);
				if (num >= 0 && num2 >= 0 && num < F.Nx && num2 < F.Nz)
				{
					return F.Ground[num, num2];
				}
				return float.NaN;
			}
		}

		internal struct DriftWall
		{
			internal Vector3 A;

			internal Vector3 B;

			internal float Floor;
		}

		private struct FootJoin
		{
			internal float Ramp;

			internal bool Apron;

			internal float Start;

			internal float End;

			internal float Aim;

			internal float Fall;
		}

		private struct Join
		{
			internal int Col;

			internal bool Rim;

			internal bool Bank;

			internal float Z;

			internal float Y;

			internal float Raw;

			internal bool Far;

			internal float Slope;
		}

		private struct ModCell
		{
			internal float X;

			internal float Z;

			internal TfaStartZone Zone;
		}

		/// <summary>
		/// Footprint written by Place with radius R; Hard marks solid tall or canopy pieces.
		/// </summary>
		internal struct Spot
		{
			internal float X;

			internal float Z;

			internal float R;

			internal bool Rock;

			internal bool Hard;
		}

		private struct TopStray
		{
			internal Transform Part;

			internal int Cell;
		}

		internal struct WaterPlane
		{
			internal float Top;

			internal float Near;

			internal float Far;

			internal float Left;

			internal float Right;
		}
	}
}
