/*
 * Gives each critter a pose at any time as a pure function of its group's arrays, checks critters,
 * meshes and layouts in self tests, and places the flat shore on the chain. LayoutOf builds a
 * Layout in a fixed order (canyon, creeks, island scatter, features); CrittersOf turns it into
 * groups, and CritterAt reads those groups each time it is asked. The self tests build every
 * layout twice from the same seed and require identical results. Places keeps a cached index list
 * that Refresh rebuilds from the chain's instances. Floor and FogReach derive world extents from
 * an instance's offset and shift.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// The flat shore section: its places, floor and fog reach, the island layout and the critters
/// that live around it, with their self tests.
/// </summary>
internal static partial class FinalAscentShoreFlat
{
	// ---- Critter poses: pure functions of the group and the time -----------------------------

	internal static void CritterAt(CritterGroup g, int k, double t, out Vector3 pos, out Vector3 fwd, out float stride, out float phase, out float claw, out float clawPhase)
	{
		// Roll is a per-member offset; times 6.2832 it moves each member's cycles by up to about a
		// full turn, so members of one group do not move in step.
		float roll = g.Roll[k];
		pos = new Vector3(g.PX[k], g.PY[k], g.PZ[k]);
		fwd = new Vector3(Mathf.Sin(g.Yaw[k]), 0f, Mathf.Cos(g.Yaw[k]));
		stride = 1f;
		claw = 0f;
		clawPhase = 0f;
		// Kinds that return without setting their own phase, such as Octopus and any unhandled
		// kind, keep this one-per-second phase.
		phase = Wrap(t + roll * 6.2832);
		switch (g.Kind)
		{
			case CritterKind.Crab:
			case CritterKind.Hermit:
				// Walk replaces pos and fwd entirely with a point on the member's stop loop, so
				// PX..PZ and Yaw are not used here for crabs and hermits. Crabs then cycle legs at
				// 16 rad/s and hermits at 11.
				Walk(g, k, t, ref pos, ref fwd, out stride, out claw);
				phase = Wrap(t * (g.Kind == CritterKind.Crab ? 16.0 : 11.0) + roll * 6.2832);
				clawPhase = Wrap(t * 5.0 + roll * 3.0);
				return;
			case CritterKind.Snail:
			{
				// a slow circle around home, following the sampled ground
				float radius = g.SX[k * 8];
				double speed = (roll < 0.5f ? 1.0 : -1.0) * 0.006 / radius;
				float angle = Wrap(roll * 6.2832 + t * speed);
				pos.x += radius * Mathf.Cos(angle);
				pos.z += radius * Mathf.Sin(angle);
				// The angle maps to 0..8 around the circle. For example, angle π/2 gives slot 2.0
				// (s0 2, s1 3), and slot 7.5 blends slots 7 and 0. The % 8 also folds slot 8,
				// which appears if the float angle rounds up to 2π.
				float slot = angle / (2f * Mathf.PI) * 8f;
				int s0 = Mathf.FloorToInt(slot) % 8;
				int s1 = (s0 + 1) % 8;
				// SY holds the ground height at 8 points around the circle, so the snail follows
				// the sampled ground instead of its home height.
				pos.y = Mathf.Lerp(g.SY[k * 8 + s0], g.SY[k * 8 + s1], slot - Mathf.Floor(slot));
				float turn = roll < 0.5f ? 1f : -1f;
				// The tangent of (cos, sin) is (-sin, cos). Turn flips it with the same sign as
				// speed, so fwd points along the direction of travel.
				fwd = new Vector3(-Mathf.Sin(angle) * turn, 0f, Mathf.Cos(angle) * turn);
				phase = Wrap(t * 1.2 + roll * 6.2832);
				return;
			}
			case CritterKind.Cucumber:
				phase = Wrap(t * 0.6 + roll * 6.2832);
				return;
			case CritterKind.Duster:
				phase = Wrap(t * 1.6 + roll * 6.2832);
				return;
			case CritterKind.Octopus:
				stride = 0.6f;
				return;
			case CritterKind.Ray:
				// The ray sinks slightly into the ground in proportion to its size.
				pos.y -= 0.02f * g.Size[k];
				stride = 0.06f;
				phase = Wrap(t * 1.5 + roll * 6.2832);
				return;
			case CritterKind.Seahorse:
			{
				float radius = g.SX[k * 8];
				// Same circle as the snail but about eight times faster (0.05/radius). Height is
				// not sampled: it bobs ±0.05 around home height.
				double speed = (roll < 0.5f ? 1.0 : -1.0) * 0.05 / radius;
				float angle = Wrap(roll * 6.2832 + t * speed);
				pos.x += radius * Mathf.Cos(angle);
				pos.z += radius * Mathf.Sin(angle);
				pos.y += 0.05f * Mathf.Sin(Wrap(t * 0.9 + roll * 4.0));
				float turn = roll < 0.5f ? 1f : -1f;
				fwd = new Vector3(-Mathf.Sin(angle) * turn, 0f, Mathf.Cos(angle) * turn);
				phase = Wrap(t * 20.0 + roll * 6.2832);
				return;
			}
			default:
				return;
		}
	}

	/// <summary>An angle in double precision folded into 0..2 pi, so large times stay exact.</summary>
	internal static float Wrap(double a)
	{
		// Example: a = 7 gives floor(7/6.2832) = 1 and a result of about 0.717. A negative a = -1
		// gives floor = -1 and about 5.283, so the result is always in 0..2π before the float
		// cast.
		return (float)(a - Math.Floor(a / (2.0 * Math.PI)) * (2.0 * Math.PI));
	}

	/// <summary>
	/// Time is cut into legs of one period each. Leg n walks from stop n to stop n+1, and the stops
	/// repeat every 4 legs.
	/// </summary>
	private static void Walk(CritterGroup g, int k, double t, ref Vector3 pos, ref Vector3 fwd, out float stride, out float claw)
	{
		bool crab = g.Kind == CritterKind.Crab;
		float roll = g.Roll[k];
		// For roll in 0..1, a crab leg lasts 8..13 s and a hermit leg 12..20 s. Adding roll*4 to s
		// shifts each member to a different leg.
		double period = crab ? 8.0 + 5.0 * roll : 12.0 + 8.0 * roll;
		double s = t / period + roll * 4.0;
		long leg = (long)Math.Floor(s);
		// u is the fraction of the current leg already passed, in 0..1.
		float u = (float)(s - leg);
		Vector3 from = Stop(g, k, leg);
		Vector3 to = Stop(g, k, leg + 1);
		// rest at the stop, then walk over to the next one
		float go = crab ? 0.45f : 0.35f;
		float arrive = crab ? 0.75f : 0.8f;
		// Crab example: up to u = 0.45 move is 0 (resting at from), from u = 0.75 it is 1 (at to),
		// and at u = 0.6 InverseLerp gives 0.5 and SmoothStep keeps 0.5, so the crab is halfway.
		float move = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(go, arrive, u));
		pos = Vector3.Lerp(from, to, move);
		float heading = Facing(g, k, leg);
		float before = Facing(g, k, leg - 1);
		// DeltaAngle gives the shortest signed difference in -180..180 degrees, so the body turns
		// the short way even across the ±π seam.
		float turn = Mathf.DeltaAngle(before * Mathf.Rad2Deg, heading * Mathf.Rad2Deg) * Mathf.Deg2Rad;
		// The turn from the previous leg's heading finishes within the first 15% of the leg, well
		// before walking starts at u 0.35 or 0.45.
		float yaw = before + turn * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(u / 0.15f));
		fwd = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
		bool moves = (to - from).sqrMagnitude > 0.0001f;
		// Stride ramps over 0.04 of a leg around each end of the walk. For a crab it is 0 up to u
		// 0.43, 0.5 at 0.45, 1 from 0.47 to 0.73, and 0 again from 0.77. A leg between coinciding
		// stops has no stride.
		stride = moves ? Mathf.Clamp01(Mathf.Min((u - go + 0.02f) / 0.04f, (arrive + 0.02f - u) / 0.04f)) : 0f;
		// legs also shuffle while turning on the spot
		stride = Mathf.Max(stride, Mathf.Abs(turn) > 0.3f ? 0.6f * Mathf.Clamp01(Mathf.Min(u / 0.03f, (0.17f - u) / 0.03f)) : 0f);
		claw = 0f;
		// Whether a crab waves on a leg comes from a hash of seed, member and leg, so it repeats
		// for the same time. The wave is one sine pulse from u 0.18 to 0.42, peaking at 0.30.
		if (crab && FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(g.Seed, (uint)k, (uint)leg), 7) < 0.4f)
			claw = Mathf.Sin(Mathf.PI * Mathf.Clamp01((u - 0.18f) / 0.24f));
	}

	private static Vector3 Stop(CritterGroup g, int k, long n)
	{
		// The double modulo keeps negative leg numbers in 0..3: n = -1 gives -1 % 4 = -1, then (3)
		// % 4 = 3. Facing asks for leg - 1, which can be negative near t = 0. Only the first 4 of
		// the member's 8 slots serve as stops.
		int slot = (int)((n % 4 + 4) % 4);
		int i = k * 8 + slot;
		return new Vector3(g.SX[i], g.SY[i], g.SZ[i]);
	}

	private static float Facing(CritterGroup g, int k, long n)
	{
		Vector3 d = Stop(g, k, n + 1) - Stop(g, k, n);
		// Stops that coincide horizontally (under 0.01 apart) give no direction, so the member's
		// own yaw is kept.
		if (d.x * d.x + d.z * d.z < 0.0001f)
			return g.Yaw[k];
		// Atan2(x, z) is the inverse of fwd = (sin yaw, 0, cos yaw) as built in CritterAt.
		float yaw = Mathf.Atan2(d.x, d.z);
		if (g.Kind != CritterKind.Crab)
			return yaw;
		// crabs walk sideways, to either side
		bool left = FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(g.Seed, (uint)(k + 256), (uint)n), 1) < 0.5f;
		return yaw + (left ? 0.5f : -0.5f) * Mathf.PI;
	}

	// ---- Critter self tests ------------------------------------------------------------------

	internal static void CritterSelfTest(Action<string, bool, string> check)
	{
		var inv = CultureInfo.InvariantCulture;
		// Growth of four FlatWhole units is applied only to the 500 % run; the 100 % run has none.
		float grown = FinalAscentGrow.Round16(4f * FinalAscentGrow.FlatWhole);
		foreach (int percent in new[] { 100, 500 })
		{
			float growthZ = percent == 100 ? 0f : grown;
			uint seed = (uint)(0xC0FFEE + percent);
			// Only the 500 % run gets the rest island, since the flag needs percent ≥ 400.
			var lay = LayoutOf(percent, growthZ, seed, percent >= 400);
			// A second build from the same seed proves the layout and critter plan are
			// deterministic.
			var again = LayoutOf(percent, growthZ, seed, percent >= 400);
			var groups = CrittersOf(lay);
			var groupsAgain = CrittersOf(again);
			string tag = "flat critters p" + percent.ToString(inv) + ": ";
			bool repeats = groups.Count == groupsAgain.Count;
			bool onGround = true;
			bool posesRepeat = true;
			bool nearHome = true;
			var kindGroups = new int[8];
			var kindMembers = new int[8];
			int placed = 0;
			int onRims = 0;
			int landMembers = 0;
			var watch = new Stopwatch();
			double worst = 0.0;
			for (int gi = 0; gi < groups.Count; gi++)
			{
				// The stopwatch accumulates across all groups for the mean. The tick difference
				// isolates this group's time for the worst case, in ms.
				long before = watch.ElapsedTicks;
				watch.Start();
				CritterCheck(lay, groups[gi]);
				watch.Stop();
				worst = Math.Max(worst, (watch.ElapsedTicks - before) * 1000.0 / Stopwatch.Frequency);
				// When the two plans differ in count, repeats is already false and the extra
				// groups are not compared.
				if (gi < groupsAgain.Count)
				{
					CritterCheck(again, groupsAgain[gi]);
					repeats &= groups[gi].State == groupsAgain[gi].State && groups[gi].Count == groupsAgain[gi].Count && groups[gi].Kind == groupsAgain[gi].Kind
						&& SameFloats(groups[gi].PX, groupsAgain[gi].PX) && SameFloats(groups[gi].PY, groupsAgain[gi].PY)
						&& SameFloats(groups[gi].SX, groupsAgain[gi].SX) && SameFloats(groups[gi].SY, groupsAgain[gi].SY);
				}
				var group = groups[gi];
				// Only groups in State 1 count as placed and have their members checked.
				if (group.State != 1)
					continue;
				placed++;
				onRims += group.Rim ? 1 : 0;
				kindGroups[(int)group.Kind]++;
				kindMembers[(int)group.Kind] += group.Count;
				for (int m = 0; m < group.Count; m++)
				{
					bool land = group.Home == CritterHome.Land;
					// Land members are measured against the height function, sea members against
					// the drawn mesh ground.
					float ground = land ? Height(lay, group.PX[m], group.PZ[m]) : MeshGround(lay, group.PX[m], group.PZ[m]);
					bool fit = land ? ground >= 13.299f : group.Rim || ground <= 5.9509997f;
					landMembers += land ? 1 : 0;
					// Seahorses must float more than 0.5 above ground without passing 5.951. Every
					// other kind must sit on the ground within 0.0001.
					bool height = group.Kind == CritterKind.Seahorse
						? group.PY[m] > ground + 0.5f && group.PY[m] <= 5.9509997f
						: Mathf.Abs(group.PY[m] - ground) < 0.0001f;
					onGround &= fit && height && FloorFree(lay, group.PX[m], group.PZ[m], 0f, true) && !CaveHoleAt(lay, group.PX[m], group.PZ[m]);
					// The large time exercises Wrap with phases far from zero.
					foreach (double time in new[] { 0.0, 77.7, 123456.789 })
					{
						CritterAt(group, m, time, out Vector3 pos, out Vector3 fwd, out float stride, out float phase, out float claw, out float clawPhase);
						CritterAt(group, m, time, out Vector3 pos2, out Vector3 fwd2, out float stride2, out float phase2, out float claw2, out float clawPhase2);
						posesRepeat &= pos == pos2 && fwd == fwd2 && stride == stride2 && phase == phase2 && claw == claw2 && clawPhase == clawPhase2
							&& !float.IsNaN(pos.x + pos.y + pos.z + fwd.x + fwd.z);
						float dx = pos.x - group.PX[m];
						float dz = pos.z - group.PZ[m];
						// 1.44 is 1.2 squared, so every pose stays within 1.2 units of home
						// horizontally, with a unit fwd and a phase in [0, 2π).
						nearHome &= dx * dx + dz * dz < 1.44f && Mathf.Abs(fwd.magnitude - 1f) < 0.001f && phase >= 0f && phase < 6.2833f;
					}
				}
			}
			int members = 0;
			var kinds = new StringBuilder();
			for (int kind = 0; kind < 8; kind++)
			{
				members += kindMembers[kind];
				kinds.Append(string.Format(inv, "{0}{1} {2}/{3}", kinds.Length > 0 ? ", " : "", (CritterKind)kind, kindGroups[kind], kindMembers[kind]));
			}
			// Members are normalised to 100 %: for example, 3000 members at 500 % is 600 per
			// hundred.
			float perHundred = members * 100f / percent;
			check(tag + "plan repeats", repeats, groups.Count.ToString(inv) + " groups");
			// Integer arithmetic: with 25 groups at least 15 must be placed.
			check(tag + "most groups find a place", placed >= groups.Count * 6 / 10,
				string.Format(inv, "{0} of {1} placed, {2} on island rims, {5} land members; check {3:0.000} ms mean, {4:0.00} ms worst",
					placed, groups.Count, onRims, watch.Elapsed.TotalMilliseconds / Mathf.Max(1, groups.Count), worst, landMembers));
			check(tag + "members on fit ground", onGround, null);
			check(tag + "land crabs and hermits on the dry islands", landMembers > 0, landMembers.ToString(inv) + " members");
			check(tag + "poses repeat and stay near home", posesRepeat && nearHome, null);
			// Kind indices 0–4 and 6 must occur; 5 and 7 are not required.
			check(tag + "every kind present (octopus may miss)",
				kindGroups[0] > 0 && kindGroups[1] > 0 && kindGroups[2] > 0 && kindGroups[3] > 0 && kindGroups[4] > 0 && kindGroups[6] > 0, kinds.ToString());
			check(tag + "critters per 100 % within 500..1600", perHundred >= 500f && perHundred <= 1600f, string.Format(inv, "{0:0} per 100 %", perHundred));
			float meet = CritterMeet(lay, groups, 25f, out int spots);
			check(tag + "a diver meets critters", meet >= 0.5f, string.Format(inv, "{0:0}% of {1} floor spots have a critter within 25 u", 100f * meet, spots));
			bool drawn = true;
			// 200 hashed points over x -199..199 and the basin's z span compare the drawn mesh
			// with the single-cell field sample.
			for (int i = 0; i < 200; i++)
			{
				uint h = FinalAscentSummitScree.Mix(1760u, (uint)i, (uint)percent);
				float x = Mathf.Lerp(-199f, 199f, FinalAscentSummitScree.Roll(h, 1));
				float z = Mathf.Lerp(BasinFrom, lay.BasinEnd, FinalAscentSummitScree.Roll(h, 2));
				drawn &= Mathf.Abs(FieldMesh(lay, x, z) - FieldGround(lay, x, z)) < 0.001f;
			}
			check(tag + "drawn ground matches the field's triangles", drawn, null);
			CaveCritterTest(check, lay, tag);
		}
		CritterMeshTest(check);
		SquidSelfTest(check);
	}

	/// <summary>The ground the sampled field gives at one point, from the single 4 m cell around it.</summary>
	private static float FieldGround(Layout lay, float x, float z)
	{
		// Cells are 4 m from x = -200 and z = FrontZ. For example, x = -197 gives cx 0, so X0 =
		// -200 and a 1×1 field covers just that cell.
		int cx = Mathf.FloorToInt((x + 200f) / 4f);
		int cz = Mathf.FloorToInt((z - FrontZ) / 4f);
		var field = FinalAscentExitLip.Sample(new FinalAscentExitLip.Profile
		{
			X0 = -200f + cx * 4f,
			Z0 = FrontZ + cz * 4f,
			Nx = 1,
			Nz = 1,
			Height = (px, pz) => Height(lay, px, pz),
			Inside = (px, pz) => true,
		});
		return FieldAt(field, x, z);
	}

	/// <summary>The share of open floor spots with a placed critter group within <paramref name="reach"/>.</summary>
	private static float CritterMeet(Layout lay, List<CritterGroup> plan, float reach, out int spots)
	{
		var homes = new List<Vector2>();
		foreach (var g in plan)
			if (g.State == 1)
				homes.Add(new Vector2(g.X, g.Z));
		int met = 0;
		spots = 0;
		// Spots lie on an 8 m grid, x -100..100 and z from 185 to 20 short of the basin's end.
		// Each spot counts once however many homes are near, and no spots gives 0.
		for (float z = 185f; z < lay.BasinEnd - 20f; z += 8f)
		{
			for (float x = -100f; x <= 100f; x += 8f)
			{
				// islands are not floor
				if (Height(lay, x, z) > 5.75f)
					continue;
				spots++;
				foreach (var home in homes)
				{
					if (Near2(x, z, home.x, home.y, reach))
					{
						met++;
						break;
					}
				}
			}
		}
		if (spots <= 0)
			return 0f;
		return (float)met / spots;
	}

	private static void CaveCritterTest(Action<string, bool, string> check, Layout lay, string tag)
	{
		var inv = CultureInfo.InvariantCulture;
		bool fine = true;
		bool repeats = true;
		int caves = 0;
		int groups = 0;
		int members = 0;
		foreach (var cave in lay.Caves)
		{
			const float cell = 4f;
			// The sampled box reaches 16 m past the cave on every side, and at least 10 m before
			// cave.Z on the near end. Indices are cells of the same 4 m grid from -200 and FrontZ.
			int x0 = Mathf.FloorToInt((cave.Min.x - 16f + 200f) / cell);
			int x1 = Mathf.CeilToInt((cave.Max.x + 16f + 200f) / cell);
			int z0 = Mathf.FloorToInt((Mathf.Min(cave.Min.z, cave.Z - 10f) - 16f - FrontZ) / cell);
			int z1 = Mathf.CeilToInt((cave.Max.z + 16f - FrontZ) / cell);
			var field = FinalAscentExitLip.Sample(new FinalAscentExitLip.Profile
			{
				X0 = -200f + x0 * cell,
				Z0 = FrontZ + z0 * cell,
				Nx = x1 - x0,
				Nz = z1 - z0,
				Height = (x, z) => Height(lay, x, z),
				Inside = (x, z) => true,
			});
			var surface = CaveSurfaceOf(cave, field);
			var found = CaveCucumbersOf(cave, surface);
			// A second call on the same surface must give the same groups.
			var foundAgain = CaveCucumbersOf(cave, surface);
			caves++;
			groups += found.Count;
			// Each cave must hold 2 to 9 cucumber groups.
			fine &= found.Count >= 2 && found.Count <= 9;
			repeats &= found.Count == foundAgain.Count;
			// A HashSet of Vector3 matches exact components, so each member must sit exactly on a
			// floor vertex.
			var floor = new HashSet<Vector3>(surface.Floor.V);
			for (int i = 0; i < found.Count; i++)
			{
				members += found[i].Count;
				repeats &= i < foundAgain.Count && SameFloats(found[i].PX, foundAgain[i].PX) && SameFloats(found[i].PY, foundAgain[i].PY);
				fine &= found[i].Halo != null && found[i].Count >= 1;
				for (int m = 0; m < found[i].Count; m++)
				{
					var p = new Vector3(found[i].PX[m], found[i].PY[m], found[i].PZ[m]);
					// The vertex must also lie more than 3.5 below the cave's ground level.
					fine &= floor.Contains(p) && p.y < cave.Ground - 2.5f - 1f;
				}
			}
		}
		// A layout with no caves passes this check.
		check(tag + "cave sea cucumbers on deep sand", caves == 0 || (fine && repeats),
			string.Format(inv, "{0} cave(s), {1} groups, {2} sea cucumbers", caves, groups, members));
	}

	private static void CritterMeshTest(Action<string, bool, string> check)
	{
		var inv = CultureInfo.InvariantCulture;
		// triangle budget per critter look
		int[] budget = { 400, 650, 160, 500, 360, 760, 360, 120, 300, 1300, 1300, 520, 300, 900, 900 };
		bool ok = budget.Length == 15;
		var report = new StringBuilder();
		for (int i = 0; i < 15 && ok; i++)
		{
			var kind = (FinalAscentCritterLook.Kind)i;
			FinalAscentSeaLife.Builder mesh = FinalAscentCritterLook.Raw(kind);
			int tris = mesh.T.Count / 3;
			// The colour and the W and G lists must each match the vertex count, and the index
			// list must hold whole triangles.
			bool good = tris <= budget[i] && mesh.T.Count % 3 == 0 && mesh.C.Count == mesh.V.Count && mesh.W.Count == mesh.V.Count && mesh.G.Count == mesh.V.Count;
			foreach (int t in mesh.T)
				good &= t >= 0 && t < mesh.V.Count;
			bool swimmer = FinalAscentCritterLook.Swimmer(kind);
			foreach (Vector3 v in mesh.V)
				good &= !float.IsNaN(v.x + v.y + v.z) && (swimmer || v.y > -0.03f);
			foreach (Vector3 n in mesh.Normals())
				good &= Mathf.Abs(n.magnitude - 1f) < 0.01f;
			ok &= good;
			report.Append(string.Format(inv, "{0}{1} {2} t{3}", report.Length > 0 ? ", " : "", kind, tris, good ? "" : " (bad)"));
		}
		check("critter meshes valid and in budget", ok, report.ToString());
	}

	// ---- Placement on the chain --------------------------------------------------------------

	internal static Vector3 Arrival
	{
		get { return new Vector3(0f, 63.375f, -20f); }
	}

	internal static Vector3 StartCampFloor
	{
		// The start camp floor lies 56 back in z from the arrival point, at the same height.
		get { return Arrival + new Vector3(0f, 0f, -56f); }
	}

	internal static float Cliff(float y)
	{
		return FinalAscentGrow.ShoreSquashWith(y, 0.25f, CliffSliceKeep);
	}

	internal static float CliffDrop
	{
		// The drop is how much squashing takes off height 262, rounded like other layout values.
		get { return FinalAscentGrow.Round16(262f - Cliff(262f)); }
	}

	internal static float BaseShift
	{
		get { return FinalAscentGrow.Round16(FinalAscentGrow.Round16(FinalAscentGrow.FlatWhole) + BasinFrom + 104f); }
	}

	internal static Vector3 ShiftOf(ChainBlock block)
	{
		if (!IsFlat(block))
			return Vector3.zero;
		// Only flat shore blocks without a mod are moved: down by the cliff drop and along z by
		// the base shift.
		return new Vector3(0f, -CliffDrop, BaseShift);
	}

	internal static bool IsFlat(ChainBlock block)
	{
		return block.Flat && block.Mod == null && block.Kind == ChainKind.Shore;
	}

	internal static float ShiftOf(ChainInstance place)
	{
		if (place == null)
			return 0f;
		// A null place has no shift. Otherwise the instance's growth in z is added to the base
		// shift.
		return FinalAscentGrow.Round16(BaseShift + place.Grow.z);
	}

	/// <summary>The flat shore places on the current chain. Recomputed only when the build flag,
	/// the first instance or the instance count changes.</summary>
	internal static IReadOnlyList<int> Places
	{
		get
		{
			Refresh();
			return _places;
		}
	}

	private static void Refresh()
	{
		var all = FinalAscentChain.Instances;
		bool build = FinalAscentBuilder.ChainBuild;
		var of = all.Count > 0 ? all[0] : null;
		if (build == _placesBuild && ReferenceEquals(of, _placesOf) && all.Count == _placesCount)
			return;
		_placesBuild = build;
		_placesOf = of;
		_placesCount = all.Count;
		// The list is cleared before the build check, so with chain build off Places is empty.
		_places.Clear();
		if (!build)
			return;
		// mod blocks and blocks owned by another place are left out
		for (int i = 0; i < all.Count; i++)
			if (FinalAscentChain.ShoreFlatAt(i) && all[i].ModId == null && all[i].Owner == i)
				_places.Add(i);
	}

	/// <summary>
	/// The plan's floor in world coordinates from the block's own offset. An inactive block
	/// answers nothing.
	/// </summary>
	internal static bool Floor(int place, out float floorY, out Vector2 xRange, out Vector2 zRange)
	{
		floorY = 0f;
		xRange = Vector2.zero;
		zRange = Vector2.zero;
		if (!FinalAscentBuilder.ChainBuild || !FinalAscentChain.ShoreFlatAt(place))
			return false;
		var p = FinalAscentChain.Instances[place];
		Vector3 o = p.Offset;
		// The floor sits half a unit above the block's offset.
		floorY = o.y + 0.5f;
		xRange = new Vector2(o.x - SideFogEnd, o.x + SideFogEnd);
		// The far z end is o.z - 50 + the place's shift (-104 + 54). The near end is o.z + 85.
		zRange = new Vector2(o.z + 85f, o.z - 104f + ShiftOf(p) + 54f);
		return true;
	}

	/// <summary>
	/// How far the fog must reach from <paramref name="centre"/>: the entry, the field's four
	/// corners and the canyon's ends, plus 60 m.
	/// </summary>
	internal static float FogReach(ChainInstance place, Vector3 centre, Vector3 entry)
	{
		Vector3 o = place.Offset;
		// m is the far z of the field: the shift plus the apron.
		float m = ShiftOf(place) + ApronEnd;
		float need = Vector3.Distance(centre, entry);
		// The four field corners are at x ±200 and z FrontZ or m, at floor height 0.5.
		foreach (float x in new[] { -200f, 200f })
			foreach (float z in new[] { FrontZ, m })
				need = Mathf.Max(need, Vector3.Distance(centre, o + new Vector3(x, 0.5f, z)));
		var lay = LayoutFor(place);
		if (lay != null && lay.Canyon != null)
		{
			foreach (float cx in new[] { -lay.Canyon.XEnd, lay.Canyon.XEnd })
				foreach (float cz in new[] { lay.Canyon.Zn, lay.Canyon.Zf })
					need = Mathf.Max(need, Vector3.Distance(centre, o + new Vector3(cx, lay.Canyon.FloorLow, cz)));
		}
		return need + 60f;
	}

	/// <summary>
	/// The layout of one place, with the expansion offset passed in so it can be rebuilt without
	/// any Unity call. <paramref name="rest"/> adds the rest island.
	/// </summary>
	internal static Layout LayoutOf(int percent, float growthZ, uint seed, bool rest)
	{
		var lay = new Layout();
		lay.Percent = percent;
		// BasinEnd moves with the shift: a shift of 300 puts it at z 196.
		lay.Shift = FinalAscentGrow.Round16(BaseShift + growthZ);
		lay.Seed = seed;
		lay.BasinEnd = -104f + lay.Shift;
		if (rest)
		{
			// The rest island's x is within ±30, chosen by the seed, and its z is midway along the
			// basin.
			float x = FinalAscentGrow.Round16(30f * (FinalAscentSummitScree.Roll(seed, 1) * 2f - 1f));
			float z = FinalAscentGrow.Round16((BasinFrom + lay.BasinEnd) * 0.5f);
			lay.Rest = new FinalAscentGrow.RestIsland
			{
				X = x, Z = z, Radius = 14f, Seed = seed ^ 0x5E57u,
				Top = FinalAscentGrow.Round16(16f), Foot = FinalAscentGrow.Round16(-1f),
			};
		}
		// The canyon is built first because Scatter reads it in CanyonBandCut, CanyonSkip and
		// Crowded.
		lay.Canyon = CanyonOf(lay);
		CreeksOf(lay);
		Scatter(lay);
		Features(lay);
		return lay;
	}

	private static void Scatter(Layout lay)
	{
		float half = 150f;
		float near = 195f;
		float far = lay.BasinEnd - 30f;
		// The negated test also sends NaN bounds to the empty case.
		if (!(far > near))
		{
			// shallow place: nowhere for islands
			lay.Buckets = new List<int>[0];
			return;
		}
		// The band is 300 wide and as deep as near..far less the canyon's share. The island counts
		// scale with this area, with at least one of each size.
		float area = half * 2f * (far - near - CanyonBandCut(lay, near, far, 40f));
		int large = Mathf.Max(1, Mathf.RoundToInt(area / LargeArea));
		int small = Mathf.Max(1, Mathf.RoundToInt(area / SmallArea));
		lay.WantLarge = large;
		lay.WantSmall = small;
		// large islands first, then the small ones
		int lagoons = 0;
		for (int pass = 0; pass < 2; pass++)
		{
			bool lake = pass == 0;
			int want = lake ? large : small;
			int placed = 0;
			// Each wanted island gets up to 30 tries. Rejected candidates are not retried; the
			// next n draws fresh rolls.
			for (int n = 0; n < want * 30 && placed < want; n++)
			{
				// The two passes use different salts, so large and small draws do not share
				// hashes.
				uint h = FinalAscentSummitScree.Mix(lay.Seed, lake ? 0x1A6Eu : 0x5A11u, (uint)n);
				IslandKind kind = KindOf(h, lake, lagoons);
				if (kind == IslandKind.Skerry)
				{
					// Skerries place their own count and skip the crowding check below.
					placed += Skerries(lay, h, n, -half, half, near, far);
					continue;
				}
				float radius = lake ? Mathf.Lerp(15f, 30f, FinalAscentSummitScree.Roll(h, 3)) : Mathf.Lerp(5f, 11f, FinalAscentSummitScree.Roll(h, 3));
				var one = new Island
				{
					Radius = FinalAscentGrow.Round16(radius),
					Flank = FinalAscentGrow.Round16(lake ? 0.45f * radius + 5f : 0.6f * radius + 3f),
					Seed = FinalAscentSummitScree.Mix(lay.Seed, 0x15u, (uint)(n * 2 + pass)),
					Large = lake,
				};
				float tr = FinalAscentSummitScree.Roll(h, 4);
				// 40% of the rolls give tops of 6.75..11.5 and the rest 14..24 (14..20 for small
				// islands), leaving 11.5..14 unused. For example, tr 0.2 gives 9.125.
				float topLoc = tr < 0.4f ? Mathf.Lerp(6.75f, 11.5f, tr / 0.4f) : Mathf.Lerp(14f, lake ? 24f : 20f, (tr - 0.4f) / 0.6f);
				one.Top = FinalAscentGrow.Round16(0.5f + topLoc);
				Shape(ref one, kind, h, lay);
				float reach = one.Reach;
				// Half the reach is kept inside ±150.
				one.X = FinalAscentGrow.Round16(Mathf.Lerp(-half + reach * 0.5f, half - reach * 0.5f, FinalAscentSummitScree.Roll(h, 1)));
				one.Z = FinalAscentGrow.Round16(CanyonSkip(lay, near, far, reach + 6f, FinalAscentSummitScree.Roll(h, 2)));
				// the whole reach stays clear of the basin's end
				one.Z = Mathf.Min(one.Z, FinalAscentGrow.Round16(lay.BasinEnd - 4f - reach - CoralOnBaseSlack));
				Settle(ref one);
				if (!Crowded(lay, one))
				{
					lay.Islands.Add(one);
					lagoons += kind == IslandKind.Lagoon ? 1 : 0;
					placed++;
				}
			}
			if (lake)
				lay.PlacedLarge = placed;
			else
				lay.PlacedSmall = placed;
		}
	}

	private static void BucketIslands(Layout lay)
	{
		// an island sits in every bucket its reach touches
		lay.Buckets = BucketsOf(lay, lay.Islands.Count, i => lay.Islands[i].Z - lay.Islands[i].Reach, i => lay.Islands[i].Z + lay.Islands[i].Reach);
	}

	private static List<int>[] BucketsOf(Layout lay, int count, Func<int, float> low, Func<int, float> high)
	{
		// Buckets span FrontZ to FieldEnd plus one spare. Spans outside are clamped into the end
		// buckets, and empty buckets stay null.
		int n = Mathf.CeilToInt((lay.FieldEnd - FrontZ) / Bucket) + 1;
		var buckets = new List<int>[n];
		for (int i = 0; i < count; i++)
		{
			int a = Mathf.Clamp(Mathf.FloorToInt((low(i) - FrontZ) / Bucket), 0, n - 1);
			int b = Mathf.Clamp(Mathf.FloorToInt((high(i) - FrontZ) / Bucket), 0, n - 1);
			for (int k = a; k <= b; k++)
			{
				if (buckets[k] == null)
					buckets[k] = new List<int>();
				buckets[k].Add(i);
			}
		}
		return buckets;
	}

	private static bool Crowded(Layout lay, Island one)
	{
		// Checks run from cheapest outward: the basin's end, then the canyon, then the rest
		// island, then each earlier island.
		if (one.Z + one.Reach > lay.BasinEnd - 4f)  // reaches past the basin's end
			return true;
		Vector2 a, b;
		// Islands are compared as segments along their axis widened by their body, not as circles.
		Axis(one, out a, out b);
		float body = BodyOf(one);
		if (lay.Canyon != null && CanyonNearSegment(lay, a, b, Mathf.Max(body, one.Reach) + 6f))
			return true;
		if (lay.Rest != null)
		{
			float keep = body + lay.Rest.Reach + 12f;
			var rest = new Vector2(lay.Rest.X, lay.Rest.Z);
			if (SegmentDistance(rest, a, b) < keep)
				return true;
		}
		foreach (var other in lay.Islands)
		{
			Vector2 c, d;
			Axis(other, out c, out d);
			// Example: bodies 10 and 20 need 0.8 × 30 + 6 = 30 between axes.
			float keep = 0.8f * (body + BodyOf(other)) + 6f;
			if (SegmentsDistance(a, b, c, d) < keep)
				return true;
		}
		return false;
	}
}
