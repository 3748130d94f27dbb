/*
 * Grows the kiln mountain's mesh upward and outward, and places things on the grown surface.
 * Heights go through DomeRaise. Inside the band range and beyond radius 70 a KilnRelief radial
 * push is added, faded in by a rim weight. KilnHullCore drives the mesh path: it welds close
 * vertices, finds and seals T-junctions, then for each part replays the seal edits, slices
 * triangles at the band limits and row planes, maps vertices and bends normals and tangents by the
 * map's finite-difference Jacobian, and fingerprints the result. Parts run in parallel and are
 * merged in index order. KilnFallStart reuses the same relief to place a fall start, and
 * KilnSelfTest checks these pieces against fixed probes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using UnityEngine;

namespace TrueFinalAscent {
	internal static partial class FinalAscentGrow {
		/// <summary>
		/// Returns the child named KilnReachName under cone, or cone itself when that child is
		/// absent; a null cone gives null.
		/// </summary>
		internal static GameObject VolcanoReach(GameObject cone) {
			Transform t = cone != null ? cone.transform.Find(KilnReachName) : null;
			return t != null ? t.gameObject : cone;
		}

		/// <summary>
		/// True only when chain building is on and at least one kiln instance has positive vertical
		/// growth.
		/// </summary>
		internal static bool AnyGrownKiln {
			get {
				if (!FinalAscentBuilder.ChainBuild) {
					return false;
				}
				foreach (ChainInstance c in FinalAscentChain.Instances) {
					if (c.Kind == ChainKind.Kiln && c.Grow.y > 0f) {
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// The default result is the vanilla pose moved by shift. It is returned when growth is not
		/// positive (NaN counts as not positive), there are no bands, or there is no root. A null
		/// place gives zero growth, so place.Root is never read in that case. how receives a short
		/// note naming the branch that produced the pose.
		/// </summary>
		internal static Pose KilnFallStart(ChainInstance place, Pose vanilla, Vector3 shift, out string how) {
			how = null;
			Pose result = new Pose(vanilla.position + shift, vanilla.rotation);
			float dH = place != null ? place.Grow.y : 0f;
			float[] bands = Of(ChainKind.Kiln).Bands;
			if (!(dH > 0f) || bands == null || place.Root == null) {
				return result;
			}
			Transform model = place.Root.transform.Find(KilnModelPath);
			Transform cap = KilnCap(place, place.Root.transform, out float ignored);
			KilnRelief relief = KilnRelief.Of(bands, dH, KilnSalt(place), cap != null);
			// Horizontal offset from the kiln axis; KilnAxis holds the axis x and z in its x and
			// y.
			Vector2 dir = new Vector2(vanilla.position.x - KilnAxis.x, vanilla.position.z - KilnAxis.y);
			float vH = DomeRaise(bands, dH, vanilla.position.y);
			float psiV = KilnAtan2(dir.y, dir.x);
			// If the relief has a gully within 0.4 of the vanilla angle at the raised height, the
			// start swings onto it. KilnWrap keeps the swing the short way round: with gully -3.0
			// and psiV 3.0 the swing is about +0.28, not -6.0.
			float dPsi = relief.GullyNear(psiV, vH, 0.4f, out float gully) ? KilnWrap(gully - psiV) : 0f;
			float psi = psiV + dPsi;
			Vector3 outward = new Vector3(Mathf.Cos(psi), 0f, Mathf.Sin(psi));
			Vector3 centre = new Vector3(KilnAxis.x, vH, KilnAxis.y) + shift;
			// The yaw is negated because a positive turn about Unity's up axis lowers the atan2(z,
			// x) angle, so the held rotation follows the swing.
			Quaternion holdRot = Quaternion.AngleAxis(-dPsi * Mathf.Rad2Deg, Vector3.up) * vanilla.rotation;
			if (model != null) {
				RaycastHit best = default;
				bool havePoint = false;
				// Rays start 400 out from the axis at the raised height and run 400 inward. Only
				// hits on colliders under the model count, and the nearest one wins, which is the
				// outermost surface along the ray.
				foreach (RaycastHit h in Physics.RaycastAll(centre + outward * 400f, -outward, 400f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)) {
					if (h.collider != null && h.collider.transform.IsChildOf(model) && (!havePoint || h.distance < best.distance)) {
						best = h;
						havePoint = true;
					}
				}
				if (havePoint) {
					how = dPsi != 0f ? "gully " + (dPsi * Mathf.Rad2Deg).ToString("+0;-0") + " deg" : "no gully near";
					// Lifted 0.3 along the surface normal so the start sits just off the mantle.
					return new Pose(best.point + best.normal * 0.3f, holdRot);
				}
			}
			// With no mantle hit, the point is mapped in axis space with the vanilla height as y,
			// then the axis offset and shift are added back.
			how = "no mantle hit, mapped";
			Vector3 mapped = KilnMap(new Vector3(dir.x, vanilla.position.y, dir.y), bands, dH, relief);
			return new Pose(new Vector3(mapped.x + KilnAxis.x, mapped.y, mapped.z + KilnAxis.y) + shift, holdRot);
		}

		/// <summary>
		/// Wraps an angle into [-pi, pi). For a = 4, floor((4 + pi) / 2pi) = 1, so the result is 4
		/// - 2pi, about -2.28.
		/// </summary>
		internal static float KilnWrap(float a) {
			float full = Mathf.PI * 2f;
			return a - full * Mathf.Floor((a + Mathf.PI) / full);
		}

		/// <summary>
		/// Approximates atan2 with an odd polynomial in z = min/max of |x| and |y|, which lies in
		/// [0, 1]. The reflections below then move the result into the right octant and quadrant.
		/// The origin returns 0, and KilnSelfTest bounds the error at 2e-5 rad.
		/// </summary>
		internal static float KilnAtan2(float y, float x) {
			float ax = Mathf.Abs(x);
			float ay = Mathf.Abs(y);
			float hi = Mathf.Max(ax, ay);
			if (hi <= 0f) {
				return 0f;
			}
			float z = Mathf.Min(ax, ay) / hi;
			float z2 = z * z;
			float a = z * (0.99997723f + z2 * (-0.33262348f + z2 * (0.19354346f + z2 * (-0.11643287f + z2 * (0.05265332f + z2 * -0.0117212f)))));
			if (ay > ax) {
				a = Mathf.PI / 2f - a;
			}
			if (x < 0f) {
				a = Mathf.PI - a;
			}
			return y < 0f ? -a : a;
		}

		/// <summary>
		/// Rim weight by radius: the Smooth argument is 0 at r = 70 and 1 at r = 100, so the relief
		/// fades in across that ring.
		/// </summary>
		private static float KilnRim(float r) {
			return FinalAscentSummitScree.Smooth((r - 70f) / 30f);
		}

		/// <summary>
		/// p is in axis space, with x and z measured from the kiln axis, and y always goes through
		/// DomeRaise. Outside the open band range, or with no relief, x and z are kept. Otherwise
		/// the point moves radially by the relief at its angle and raised height, times the rim
		/// weight. For r = 100, weight 1 and relief 10, the scale is 1.1, so (60, y, 80) becomes
		/// (66, raise, 88).
		/// </summary>
		internal static Vector3 KilnMap(Vector3 p, float[] bands, float dH, KilnRelief relief) {
			float raise = DomeRaise(bands, dH, p.y);
			if (relief == null || p.y <= bands[0] || p.y >= bands[bands.Length - 1]) {
				return new Vector3(p.x, raise, p.z);
			}
			float r = Mathf.Sqrt(p.x * p.x + p.z * p.z);
			float strength = KilnRim(r);
			// r <= 0 also keeps the division below from running at the axis.
			if (strength <= 0f || r <= 0f) {
				return new Vector3(p.x, raise, p.z);
			}
			float psi = KilnAtan2(p.z, p.x);
			float push = relief.At(psi, raise) * strength;
			float scale = (r + push) / r;
			return new Vector3(p.x * scale, raise, p.z * scale);
		}

		/// <summary>
		/// keep stores each part's positions after tessellation and before mapping; serial forces a
		/// single thread.
		/// </summary>
		internal static KilnHull KilnHullCore(List<KilnPart> parts, KilnFrame frame, float[] bands, float dH, KilnRelief relief, bool keep = false, bool serial = false) {
			float b0 = bands[0];
			float b1 = bands[bands.Length - 1];
			KilnHull result = new KilnHull { Parts = parts };
			Stopwatch timer = Stopwatch.StartNew();
			// Welding first makes near-coincident vertices identical, so the T-junction search and
			// the position-ordered edge cuts treat shared edges alike.
			result.Welded = KilnWeld(parts, frame, bands);
			long weldMs = timer.ElapsedMilliseconds;
			List<HullPart> hullParts = new List<HullPart>();
			foreach (KilnPart part in parts) {
				// HullTees and HullSeal work on these copies; the parts change only when the seal
				// log is replayed below.
				hullParts.Add(new HullPart { Pos = part.P.ToArray(), Subs = part.Subs });
				foreach (int[] sub in part.Subs) {
					result.TrianglesBefore += sub.Length / 3;
				}
			}
			Func<Vector3, Vector3, bool> bentEdge = delegate(Vector3 a, Vector3 b) { return KilnBent(frame, bands, a, b); };
			result.Open = HullTees(hullParts, bentEdge, HullTeeReach / frame.Scale, 2f / frame.Scale, serial);
			long teeMs = timer.ElapsedMilliseconds;
			List<HullSealed> sealedParts = HullSeal(hullParts, result.Open, out int tees);
			result.Tees = tees;
			long sealMs = timer.ElapsedMilliseconds;
			float span = b1 - b0;
			// Rows are sized on the grown span, so rows = ceil((span + dH) / 8) and each row is
			// about 8 tall after growth, while step is the row height before growth. For span 300
			// and dH 100 this gives 50 rows and a step of 6.
			float rowStep = (span + dH) / span;
			int rows = Mathf.Max(1, Mathf.CeilToInt(span * rowStep / 8f));
			result.Rows = rows;
			float step = span / rows;
			var own = new KilnHull[parts.Count];
			var tessellated = new Vector3[parts.Count][];
			var prints = new uint[parts.Count];
			// Each call writes only parts[p] and slot p of the arrays, which lets Parallel.For run
			// it without locks.
			Action<int> done = delegate(int p) {
				KilnPart part = parts[p];
				HullSealed log = sealedParts[p];
				var local = new KilnHull { Hosts = log.Hosts };
				foreach (HullAdd a in log.Adds) {
					// C < 0 marks an edge point: a vertex is interpolated on edge A-B and then
					// overwritten with the exact seal point. Any other value adds a centre for
					// triangle A, B, C.
					if (a.C < 0) {
						int mid = part.Lerp(a.A, a.B, a.U);
						part.P[mid] = a.Point;
					} else {
						part.Centre(a.A, a.B, a.C);
					}
				}
				part.Subs = log.Subs;
				KilnTessellate(part, frame, b0, b1, rows, step, ref local.TrianglesAfter);
				if (keep) {
					tessellated[p] = part.P.ToArray();
				}
				part.Changed = KilnMapPart(part, frame, bands, dH, relief, local);
				prints[p] = KilnPrint(part, frame);
				own[p] = local;
			};
			if (serial || parts.Count < 2) {
				for (int p = 0; p < parts.Count; p++) {
					done(p);
				}
			} else {
				Parallel.For(0, parts.Count, done);
			}
			// Merging in index order keeps Tessellated and Prints in part order, whichever thread
			// finished first.
			for (int p = 0; p < parts.Count; p++) {
				result.Hosts += own[p].Hosts;
				result.TrianglesAfter += own[p].TrianglesAfter;
				result.MinD = Mathf.Min(result.MinD, own[p].MinD);
				result.MaxD = Mathf.Max(result.MaxD, own[p].MaxD);
				if (keep) {
					result.Tessellated.Add(tessellated[p]);
				}
				result.Prints.Add(prints[p]);
			}
			// Each phase's time is the difference between consecutive cumulative stopwatch
			// readings.
			result.Timing = FormattableString.Invariant($"weld {weldMs}, tees {teeMs - weldMs}, seal {sealMs - teeMs}, parts {timer.ElapsedMilliseconds - sealMs} ms {(serial ? "serial" : "parallel")}");
			return result;
		}

		/// <summary>
		/// Snaps each vertex that lies within eps of an earlier registered one, across all parts,
		/// to that earlier position, and returns how many vertices moved. Only vertices strictly
		/// between the first and last band and at least 60 from the axis take part. Cells are eps
		/// wide in part space, so the 3x3x3 neighbourhood covers every candidate. The first vertex
		/// of a cluster is kept. A snapped vertex is not registered, and an exact duplicate counts
		/// as a hit but not as a merge.
		/// </summary>
		private static int KilnWeld(List<KilnPart> parts, KilnFrame frame, float[] bands) {
			float eps = 0.005f / frame.Scale;
			var grid = new Dictionary<Vector3Int, List<Vector3>>();
			int merged = 0;
			foreach (KilnPart part in parts) {
				for (int i = 0; i < part.P.Count; i++) {
					Vector3 q = part.P[i];
					Vector3 a = frame.ToAxis.MultiplyPoint3x4(q);
					if (a.y <= bands[0] || a.y >= bands[bands.Length - 1] || a.x * a.x + a.z * a.z < 3600f) {
						continue;
					}
					var cell = new Vector3Int(Mathf.FloorToInt(q.x / eps), Mathf.FloorToInt(q.y / eps), Mathf.FloorToInt(q.z / eps));
					bool hit = false;
					for (int ox = -1; ox <= 1 && !hit; ox++) {
						for (int oy = -1; oy <= 1 && !hit; oy++) {
							for (int oz = -1; oz <= 1 && !hit; oz++) {
								if (grid.TryGetValue(new Vector3Int(cell.x + ox, cell.y + oy, cell.z + oz), out List<Vector3> list)) {
									foreach (Vector3 v in list) {
										if ((v - q).sqrMagnitude <= eps * eps) {
											if (!v.Equals(q)) {
												part.P[i] = v;
												merged++;
											}
											hit = true;
											break;
										}
									}
								}
							}
						}
					}
					if (!hit) {
						if (!grid.TryGetValue(cell, out List<Vector3> fresh)) {
							grid[cell] = fresh = new List<Vector3>();
						}
						fresh.Add(q);
					}
				}
			}
			return merged;
		}

		/// <summary>
		/// Marks edges for T-junction sealing: those HullBent flags from their heights, plus any
		/// edge reaching into the band range with an endpoint more than 60 from the axis.
		/// </summary>
		private static bool KilnBent(KilnFrame frame, float[] bands, Vector3 a, Vector3 b) {
			Vector3 aa = frame.ToAxis.MultiplyPoint3x4(a);
			Vector3 ab = frame.ToAxis.MultiplyPoint3x4(b);
			if (HullBent(bands, aa.y, ab.y)) {
				return true;
			}
			float lo = Mathf.Min(aa.y, ab.y);
			if (Mathf.Max(aa.y, ab.y) <= bands[0] || lo >= bands[bands.Length - 1]) {
				return false;
			}
			return Mathf.Max(aa.x * aa.x + aa.z * aa.z, ab.x * ab.x + ab.z * ab.z) > 3600f;
		}

		/// <summary>
		/// The cuts dictionary is shared by all submeshes of the part, so neighbouring triangles
		/// reuse the same new vertices and leave no cracks. Each submesh is replaced by its kept
		/// triangles, and their count is added to triangles.
		/// </summary>
		private static void KilnTessellate(KilnPart part, KilnFrame frame, float b0, float b1, int rows, float step, ref int triangles) {
			var cuts = new Dictionary<long, int>();
			var spare = new List<int>();
			var triLocal = new List<int>();
			for (int s = 0; s < part.Subs.Length; s++) {
				int[] tris = part.Subs[s];
				var kept = new List<int>(tris.Length);
				for (int t = 0; t + 2 < tris.Length; t += 3) {
					triLocal.Clear();
					triLocal.Add(tris[t]);
					triLocal.Add(tris[t + 1]);
					triLocal.Add(tris[t + 2]);
					// Slicing at the band limits first, with ids 0 and 1, keeps every piece either
					// inside or outside the band range.
					KilnCut(part, frame, triLocal, spare, b0, 0, cuts);
					KilnCut(part, frame, triLocal, spare, b1, 1, cuts);
					for (int k = 0; k + 2 < triLocal.Count; k += 3) {
						int a = triLocal[k];
						int b = triLocal[k + 1];
						int c = triLocal[k + 2];
						Vector3 centre = frame.ToAxis.MultiplyPoint3x4((part.P[a] + part.P[b] + part.P[c]) / 3f);
						// Pieces whose centroid lies outside the open band range, or whose corners
						// are all within 70 of the axis where the rim weight is zero, are kept
						// whole. Degenerate pieces are dropped.
						if (!(centre.y > b0 && centre.y < b1 && Mathf.Max(KilnR2(frame, part.P[a]), Mathf.Max(KilnR2(frame, part.P[b]), KilnR2(frame, part.P[c]))) >= 4900f)) {
							KilnKeep(kept, a, b, c);
							continue;
						}
						spare.Clear();
						spare.Add(a);
						spare.Add(b);
						spare.Add(c);
						for (int round = 0; round < 1; round++) {
							KilnSplit(part, spare, cuts);
						}
						var fine = new List<int>(spare);
						var inside = new List<int>();
						float lo = Mathf.Min(frame.Y(part.P[a]), Mathf.Min(frame.Y(part.P[b]), frame.Y(part.P[c])));
						float hi = Mathf.Max(frame.Y(part.P[a]), Mathf.Max(frame.Y(part.P[b]), frame.Y(part.P[c])));
						// Row indices are clamped to 1..rows-1 because rows 0 and rows are the
						// band limits already cut. A plane that misses the triangle leaves it
						// unchanged. Row ids 1 + i start at 2, apart from the limit ids.
						int first = Mathf.Max(1, Mathf.FloorToInt((lo - b0) / step));
						int last = Mathf.Min(rows - 1, Mathf.CeilToInt((hi - b0) / step));
						for (int i = first; i <= last; i++) {
							KilnCut(part, frame, fine, inside, b0 + i * step, 1 + i, cuts);
						}
						for (int j = 0; j + 2 < fine.Count; j += 3) {
							KilnKeep(kept, fine[j], fine[j + 1], fine[j + 2]);
						}
					}
				}
				part.Subs[s] = kept.ToArray();
				triangles += kept.Count / 3;
			}
		}

		private static float KilnR2(KilnFrame frame, Vector3 p) {
			Vector3 a = frame.ToAxis.MultiplyPoint3x4(p);
			return a.x * a.x + a.z * a.z;
		}

		private static void KilnKeep(List<int> kept, int a, int b, int c) {
			if (a == b || b == c || c == a) {
				return;
			}
			kept.Add(a);
			kept.Add(b);
			kept.Add(c);
		}

		/// <summary>
		/// Splits each triangle that straddles plane, measured by frame.Y, with spare as the output
		/// buffer. tris is replaced only if at least one triangle was cut. A vertex exactly at the
		/// plane counts as above it.
		/// </summary>
		private static void KilnCut(KilnPart part, KilnFrame frame, List<int> tris, List<int> spare, float plane, int id, Dictionary<long, int> cuts) {
			spare.Clear();
			bool cut = false;
			for (int t = 0; t + 2 < tris.Count; t += 3) {
				int a = tris[t];
				int b = tris[t + 1];
				int c = tris[t + 2];
				bool ao = frame.Y(part.P[a]) >= plane;
				bool bo = frame.Y(part.P[b]) >= plane;
				bool co = frame.Y(part.P[c]) >= plane;
				int above = (ao ? 1 : 0) + (bo ? 1 : 0) + (co ? 1 : 0);
				if (above == 0 || above == 3) {
					spare.Add(a);
					spare.Add(b);
					spare.Add(c);
					continue;
				}
				cut = true;
				// x is the vertex alone on its side, whether one is above or one is below. Taking
				// y and z by rotating a, b, c keeps the winding. The output is the tip (x, m1, m2)
				// and the quad m1, y, z, m2 as two triangles. When a cut snaps onto an endpoint
				// some of these are degenerate, and KilnKeep drops them.
				bool loneAbove = above == 1;
				int x, y, z;
				if (ao == loneAbove) {
					x = a;
					y = b;
					z = c;
				} else if (bo == loneAbove) {
					x = b;
					y = c;
					z = a;
				} else {
					x = c;
					y = a;
					z = b;
				}
				int m1 = KilnEdgeCut(part, frame, x, y, plane, id, cuts);
				int m2 = KilnEdgeCut(part, frame, x, z, plane, id, cuts);
				spare.Add(x);
				spare.Add(m1);
				spare.Add(m2);
				spare.Add(m1);
				spare.Add(y);
				spare.Add(z);
				spare.Add(m1);
				spare.Add(z);
				spare.Add(m2);
			}
			if (cut) {
				tris.Clear();
				tris.AddRange(spare);
			}
		}

		/// <summary>
		/// Cached per unordered edge and plane id. Ordering the endpoints by position rather than
		/// index makes the cut point depend only on the two positions. A cut within 0.005 of an
		/// endpoint's height reuses that endpoint. The edge straddles the plane, so ya and yb
		/// differ and the divisor is never zero.
		/// </summary>
		private static int KilnEdgeCut(KilnPart part, KilnFrame frame, int a, int b, float plane, int id, Dictionary<long, int> cuts) {
			long key = KilnKey(a, b, id);
			if (cuts.TryGetValue(key, out int found)) {
				return found;
			}
			if (KilnBefore(part.P[b], part.P[a])) {
				int s = a;
				a = b;
				b = s;
			}
			float ya = frame.Y(part.P[a]);
			float yb = frame.Y(part.P[b]);
			int made = Mathf.Abs(plane - ya) <= 0.005f ? a : Mathf.Abs(yb - plane) <= 0.005f ? b : part.Lerp(a, b, (plane - ya) / (yb - ya));
			cuts[key] = made;
			return made;
		}

		/// <summary>
		/// Midpoint subdivision into three corner triangles and a centre one, all in the source
		/// winding; midpoints are shared through cuts.
		/// </summary>
		private static void KilnSplit(KilnPart part, List<int> tris, Dictionary<long, int> cuts) {
			var next = new List<int>(tris.Count * 4);
			for (int t = 0; t + 2 < tris.Count; t += 3) {
				int a = tris[t];
				int b = tris[t + 1];
				int c = tris[t + 2];
				int ab = KilnMidOf(part, a, b, cuts);
				int bc = KilnMidOf(part, b, c, cuts);
				int ca = KilnMidOf(part, c, a, cuts);
				next.AddRange(new[] { a, ab, ca, ab, b, bc, ca, bc, c, ab, bc, ca });
			}
			tris.Clear();
			tris.AddRange(next);
		}

		/// <summary>
		/// Midpoints use id 1023 in the key, which keeps them apart from plane cuts on the same
		/// edge.
		/// </summary>
		private static int KilnMidOf(KilnPart part, int a, int b, Dictionary<long, int> cuts) {
			long key = KilnKey(a, b, 1023);
			if (!cuts.TryGetValue(key, out int mid)) {
				mid = part.Mid(a, b);
				cuts[key] = mid;
			}
			return mid;
		}

		/// <summary>
		/// Packs an unordered index pair and the low 10 bits of id into one key, so a-b and b-a
		/// give the same key.
		/// </summary>
		private static long KilnKey(int a, int b, int id) {
			long lo = System.Math.Min(a, b);
			long hi = System.Math.Max(a, b);
			return (lo << 34) | (hi << ReefShells) | (id & 1023);
		}

		/// <summary>
		/// Lexicographic order on x, then y, then z.
		/// </summary>
		private static bool KilnBefore(Vector3 a, Vector3 b) {
			return a.x < b.x || (a.x == b.x && (a.y < b.y || (a.y == b.y && a.z < b.z)));
		}

		/// <summary>
		/// Vertices the map leaves exactly in place are skipped entirely. Inside the open band
		/// range a vertex also records its radial change in hull.MinD and hull.MaxD, and a shade
		/// factor where the rim weight is positive.
		/// </summary>
		private static bool KilnMapPart(KilnPart part, KilnFrame frame, float[] bands, float dH, KilnRelief relief, KilnHull hull) {
			float b0 = bands[0];
			float b1 = bands[bands.Length - 1];
			bool changed = false;
			float[] shade = null;
			for (int i = 0; i < part.P.Count; i++) {
				Vector3 a = frame.ToAxis.MultiplyPoint3x4(part.P[i]);
				Vector3 mapped = KilnMap(a, bands, dH, relief);
				if (mapped == a) {
					continue;
				}
				changed = true;
				if (a.y > b0 && a.y < b1) {
					float r = Mathf.Sqrt(a.x * a.x + a.z * a.z);
					float dR = Mathf.Sqrt(mapped.x * mapped.x + mapped.z * mapped.z) - r;
					hull.MinD = Mathf.Min(hull.MinD, dR);
					hull.MaxD = Mathf.Max(hull.MaxD, dR);
					float strength = relief != null ? KilnRim(r) : 0f;
					if (strength > 0f) {
						shade = shade ?? new float[part.P.Count];
						// Shade is blended toward 1 by the rim weight: a relief shade of 0.6 at
						// weight 0.5 gives 0.8.
						shade[i] = 1f + (relief.Shade(KilnAtan2(mapped.z, mapped.x), mapped.y) - 1f) * strength;
					}
				}
				// Normals and tangents are bent up to one unit past each band limit, because the
				// Jacobian samples 0.5 to either side and can straddle a limit there.
				if (a.y > b0 - 1f && a.y < b1 + 1f) {
					if (part.N != null) {
						Vector3 n = frame.ToAxis.MultiplyVector(part.N[i]).normalized;
						Vector3 bent = KilnBendNormal(a, n, bands, dH, relief);
						part.N[i] = frame.FromAxis.MultiplyVector(bent).normalized;
					}
					if (part.T != null) {
						Vector4 t = part.T[i];
						Vector3 d = frame.ToAxis.MultiplyVector(new Vector3(t.x, t.y, t.z)).normalized;
						Vector3 jac = KilnJacobian(a, d, bands, dH, relief);
						Vector3 outD = frame.FromAxis.MultiplyVector(jac).normalized;
						part.T[i] = new Vector4(outD.x, outD.y, outD.z, t.w);
					}
				}
				// Only the displacement goes back through FromAxis and is added to the part-space
				// position.
				part.P[i] = part.P[i] + frame.FromAxis.MultiplyVector(mapped - a);
			}
			if (changed) {
				KilnShadePart(part, shade);
			}
			return changed;
		}

		/// <summary>
		/// Whenever mapping changed the part, it is given one colour per vertex, white by default.
		/// The red channel is then scaled by any shade strictly between 0 and 1; unset entries (0)
		/// and shades of 1 or more leave the colour unchanged.
		/// </summary>
		private static void KilnShadePart(KilnPart part, float[] shade) {
			if (part.C == null) {
				part.C = new List<Color>(part.P.Count);
				for (int i = 0; i < part.P.Count; i++) {
					part.C.Add(Color.white);
				}
			}
			if (shade == null) {
				return;
			}
			for (int i = 0; i < shade.Length; i++) {
				if (shade[i] > 0f && shade[i] < 1f) {
					Color c = part.C[i];
					part.C[i] = new Color(c.r * shade[i], c.g, c.b, c.a);
				}
			}
		}

		/// <summary>
		/// A central difference over a unit step; for a unit d this approximates the map's
		/// derivative along d.
		/// </summary>
		private static Vector3 KilnJacobian(Vector3 l, Vector3 d, float[] bands, float dH, KilnRelief relief) {
			Vector3 h = d * 0.5f;
			return (KilnMap(l + h, bands, dH, relief) - KilnMap(l - h, bands, dH, relief)) * 1f;
		}

		/// <summary>
		/// u and v are unit tangents perpendicular to n, and u cross v equals n, so under an
		/// identity map cross(J u, J v) returns n and the normal keeps its side. A vanishing result
		/// falls back to n.
		/// </summary>
		internal static Vector3 KilnBendNormal(Vector3 l, Vector3 n, float[] bands, float dH, KilnRelief relief) {
			Vector3 u = Vector3.Cross(n, Vector3.up);
			if (u.sqrMagnitude < 1e-06f) {
				u = Vector3.Cross(n, Vector3.right);
			}
			u = u.normalized;
			Vector3 v = Vector3.Cross(n, u);
			Vector3 grad = Vector3.Cross(KilnJacobian(l, u, bands, dH, relief), KilnJacobian(l, v, bands, dH, relief));
			return grad.sqrMagnitude > 1e-12f ? grad.normalized : n;
		}

		/// <summary>
		/// An order-dependent fingerprint of the axis-space positions quantized to 1/16, starting
		/// from the FNV-1a offset basis and folded with FinalAscentSummitScree.Fold.
		/// </summary>
		private static uint KilnPrint(KilnPart part, KilnFrame frame) {
			uint h = 2166136261u;
			foreach (Vector3 p in part.P) {
				Vector3 a = frame.ToAxis.MultiplyPoint3x4(p);
				h = FinalAscentSummitScree.Fold(h, Mathf.RoundToInt(a.x * 16f));
				h = FinalAscentSummitScree.Fold(h, Mathf.RoundToInt(a.y * 16f));
				h = FinalAscentSummitScree.Fold(h, Mathf.RoundToInt(a.z * 16f));
			}
			return h;
		}

		internal static void KilnSelfTest(Action<string, bool, string> check) {
			float[] bands = Of(ChainKind.Kiln).Bands;
			bool reliefPlain = true;
			string reliefNote = "";
			float minR = 0f;
			float maxR = 0f;
			// For each growth step from GiantFrom to 500 in steps of 100, the relief must match
			// itself for the same salt, contain no NaN, and change with another salt. It must also
			// be zero near 1.548107 when the cap is open, be zero at both ends of the height range
			// at angle 0.3, and have at least eight ridges.
			for (int g = GiantFrom; g <= 500; g += 100) {
				float dH = PlanOf(ChainKind.Kiln).Growth[g].y;
				KilnRelief a = KilnRelief.Of(bands, dH, 77u, false);
				KilnRelief b = KilnRelief.Of(bands, dH, 77u, false);
				KilnRelief other = KilnRelief.Of(bands, dH, 78u, false);
				KilnRelief capOpen = KilnRelief.Of(bands, dH, 77u, true);
				bool differs = false;
				for (float h = bands[0]; h <= bands[1] + dH; h += 7.3f) {
					for (float psi = -3.1f; psi < 3.14f; psi += AlpineColourJitter) {
						float z = a.At(psi, h);
						reliefPlain &= z == b.At(psi, h) && !float.IsNaN(z);
						differs |= z != other.At(psi, h);
						minR = Mathf.Min(minR, z);
						maxR = Mathf.Max(maxR, z);
						if (Mathf.Abs(KilnWrap(psi - 1.548107f)) < 0.43633232f && capOpen.At(psi, h) != 0f) {
							reliefPlain = false;
							reliefNote = string.Format("back {0:F2}/{1:F0}", psi, h);
						}
					}
				}
				reliefPlain &= differs && a.At(0.3f, bands[0]) == 0f && a.At(0.3f, bands[1] + dH) == 0f && !(a.Ridges.Count < 8);
				// The lower point must map exactly onto itself and the upper one must rise by
				// exactly dH with its normal unchanged. The point 25 from the axis must keep x and
				// z.
				Vector3 under = new Vector3(150f, 900f, 40f);
				Vector3 upper = new Vector3(-90f, 1150f, 70f);
				reliefPlain &= KilnMap(under, bands, dH, a) == under && KilnMap(upper, bands, dH, a) == new Vector3(upper.x, upper.y + dH, upper.z);
				Vector3 normal = new Vector3(0.6f, 0.2f, 0.77f).normalized;
				reliefPlain &= (KilnBendNormal(upper, normal, bands, dH, a) - normal).sqrMagnitude < 1e-06f;
				Vector3 tiny = new Vector3(20f, 1000f, -15f);
				Vector3 tinyMapped = KilnMap(tiny, bands, dH, a);
				reliefPlain &= tinyMapped.x == tiny.x && tinyMapped.z == tiny.z;
			}
			check("Kiln relief: deterministic, salt-dependent, zero at both ends and in the summit back, ridges 8+, foot fixed, top + growth, shaft plain", reliefPlain && minR >= -31f && maxR <= ClampOpenMin, FormattableString.Invariant($"relief {minR:0.0}..{maxR:0.0} m") + (reliefNote.Length > 0 ? " " + reliefNote : ""));
			float worstTrig = 0f;
			// Compares against sin and cos over nearly a full turn; the error is wrapped so the
			// ±pi seam does not count as a full-turn miss.
			for (float x = -3.1f; x < 3.14f; x += 0.01f) {
				float got = KilnAtan2(Mathf.Sin(x), Mathf.Cos(x));
				worstTrig = Mathf.Max(worstTrig, Mathf.Abs(KilnWrap(got - x)));
			}
			check("Kiln atan2 polynomial within 2e-5 rad", worstTrig < 0.00002f, worstTrig.ToString("E1", CultureInfo.InvariantCulture));
			float[,] probes = {
				{ 913.6f, 1143.6f, 330f },
				{ 848.6f, 1148.6f, TongueShellMost },
				{ 881.3f, 1101.3f, 10f },
				{ 783.3f, 1183.3f, 50f }
			};
			int lines = 0;
			bool linesComplete = true;
			float giantDH = PlanOf(ChainKind.Kiln).Growth[GiantFrom].y;
			// For each probe row (start height, end height, third column passed as perM), the
			// StackPlan tiles must reach the grown rise, rise plus addP, within 0.1.
			for (int i = 0; i < probes.GetLength(0); i++) {
				float h0 = probes[i, 0];
				float h1 = probes[i, 1];
				int perM = (int)probes[i, 2];
				float rise = h1 - h0;
				float r0 = DomeRaise(bands, giantDH, h0);
				float addP = DomeRaise(bands, giantDH, h1) - r0 - rise;
				float reach = 0f;
				foreach (LineTile t in StackPlan(rise, addP, perM)) {
					lines += t.Count;
					reach = Mathf.Max(reach, t.Shift + rise * t.Share * 0.5f + rise * 0.5f);
				}
				linesComplete &= Mathf.Abs(reach - rise - addP) < 0.1f;
			}
			Vector3 winchLeg = new Vector3(1f, 0f, 0f);
			Vector3 skew = new Vector3(0f, 0.866f, 0.5f);
			Vector2 sizeHint = new Vector2(150f, 450f);
			float totalRise = KilnRectHeight(winchLeg, skew, sizeHint);
			int props = 0;
			// Props are counted twice into lines. The total must be within PropsPer100 /
			// ReefShells of the table, and the leg height must come out near 389.7.
			foreach (LineTile t in StackPlan(Round16(totalRise), giantDH, 3)) {
				props += t.Count;
			}
			lines += 2 * props;
			check("Kiln tiles: shaft lines covered to the grown top, props per +100 % near the cost table", linesComplete && Mathf.Abs(totalRise - 389.7f) < 0.5f && !(Mathf.Abs(lines - PlanOf(ChainKind.Kiln).PropsPer100) > PlanOf(ChainKind.Kiln).PropsPer100 / ReefShells), FormattableString.Invariant($"{lines} props ({props} x 2 outer falls), table {PlanOf(ChainKind.Kiln).PropsPer100}"));
			// At growth 1460, ZoneSpan must keep the zone floor at 499.6 and put the top on
			// DomeRaise of 1019.6, both within HullTeeReach.
			ZoneSpan(bands, 1460f, 759.6f, 520f, out float lo, out float hi);
			check("Kiln mood zone: floor kept, top mapped through the band", Mathf.Abs(759.6f + lo - (520f + hi) * 0.5f - 499.6f) < HullTeeReach && Mathf.Abs(759.6f + lo + (520f + hi) * 0.5f - DomeRaise(bands, 1460f, 1019.6f)) < HullTeeReach, FormattableString.Invariant($"top {759.6f + lo + (520f + hi) * 0.5f:0.0}"));
		}
	}
}
