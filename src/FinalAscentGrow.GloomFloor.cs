using System;
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentGrow
{
	/// <summary>
	/// Runs fixed-number checks on the pure Gloom helpers and returns one line per check, prefixed
	/// "ok   " or "FAIL ".
	/// </summary>
	internal static List<string> GloomSelfTest()
	{
		List<string> lines = new List<string>();
		void Check(string what, bool ok)
		{
			lines.Add((ok ? "ok   " : "FAIL ") + what);
		}
		bool formulas = true;
		int n;
		// At four plan indices the fence plan must give at least one filler, cover the growth
		// within HullTeeReach, and keep the leftover step inside one pitch.
		foreach (int check in new int[4] { GiantFrom, 300, RestFrom, 500 })
		{
			float length = PlanOf(ChainKind.Gloom).Growth[check].z;
			GloomFencePlan(length, GloomFencePitch, out n, out var piece, out var step);
			formulas = formulas && n >= 1 && Mathf.Abs(n * piece - length) < HullTeeReach && step >= 0f && step < GloomFencePitch && piece > 0f;
		}
		// A negative growth (a shrunk segment) must give no fillers, with the whole 231 left as
		// the step.
		GloomFencePlan(-231f, GloomFencePitch, out var shrunk, out _, out var keep);
		formulas = formulas && shrunk == 0 && keep == 231f;
		// Sweeps the two set-off fractions as complements of each other in HullTeeReach steps;
		// both offsets must stay above 0.3 and at most 1.4.
		for (float overlap = 0f; overlap < 1f; overlap += HullTeeReach)
		{
			GloomFenceSetOff(overlap, 1f - overlap, out var a, out var b);
			formulas = formulas && a > 0.3f && b > 0.3f && a <= 1.4f && b <= 1.4f;
		}
		Check("Gloom fences unscaled: fillers cover the growth, joins overlap less than a piece, set-off always outward", formulas);
		Check("Gloom run counts: 7 spirit fires keep 5 at 70 %, +8 per +100 %; supply follows the walk, never above vanilla", GloomRunCount(7, -231f, fires: true, 3) == 5 && GloomRunCount(7, 770f, fires: true, 0) == 8 && GloomRunCount(4, -231f, fires: false, 1) == 3 && GloomRunCount(4, -231f, fires: false, 4) == 4 && GloomRunCount(3, -231f, fires: true, 1) == 3 && GloomRunCount(ReefShells, 3080f, fires: false, 0) == 44);
		bool statues = true;
		foreach (int check2 in new int[4] { GiantFrom, 300, RestFrom, 500 })
		{
			float growth = PlanOf(ChainKind.Gloom).Growth[check2].z;
			GloomStatueRect(1505f, 1753f, growth, out var c, out var length2);
			// For a 1505–1753 rectangle the centre must be 1629 + growth and the length stay 248.
			// The far end then lies at 1753 + growth, so it stays 225.6 short of 1978.6 + growth.
			statues = statues && growth > 0f && Mathf.Abs(c - (1629f + growth)) < HullTeeReach && length2 == 248f && Mathf.Abs(1978.6f + growth - (c + length2 * 0.5f) - 225.59998f) < HullTeeReach;
		}
		GloomStatueRect(1505f, 1753f, -231f, out var vanillaCentre, out var vanillaLength);
		Check("Gloom statue rectangle keeps vanilla's distance to the grown swamp's end, 70 % keeps its fixed spot", statues && vanillaCentre == GloomStatueLowCentre && vanillaLength == GloomStatueLowLength);
		// Blur check: a 7 x 4 field of one constant must stay constant after two passes of radius
		// 1. A single 25 in a 9 x 5 field must spread to 25/9 ≈ 2.78 on its own cell and its
		// diagonal neighbour, and stay 0 two rows away.
		float[,] flat = new float[7, 4];
		float[,] spike = new float[9, 5];
		for (int row = 0; row < 7; row++)
		{
			for (int column = 0; column < 4; column++)
			{
				flat[row, column] = TongueProbeStep;
			}
		}
		spike[4, 2] = 25f;
		GloomBlur(flat, 1, 2);
		GloomBlur(spike, 1, 1);
		bool blur = Mathf.Abs(flat[0, 0] - TongueProbeStep) < 1E-05f && Mathf.Abs(flat[6, 3] - TongueProbeStep) < 1E-05f && Mathf.Abs(spike[4, 2] - 2.7777777f) < 1E-05f && Mathf.Abs(spike[3, 1] - 2.7777777f) < 1E-05f && spike[2, 2] == 0f;
		Check("Gloom floor blur (vanilla's box blur) keeps flat ground and spreads a peak over 3 x 3 on rectangles", blur);
		return lines;
	}

	/// <summary>
	/// Returns the component T on the transform at path under root, or null. The path goes into
	/// missing whether the transform or the component is absent.
	/// </summary>
	private static T GloomFind<T>(Transform root, string path, List<string> missing) where T : Component
	{
		Transform transform = root.Find(path);
		T val;
		if (!(transform != null))
		{
			T val2;
			val = (val2 = null);
			val = val2;
		}
		else
		{
			val = transform.GetComponent<T>();
		}
		T val3 = val;
		if (val3 == null)
		{
			missing.Add(path);
		}
		return val3;
	}

	/// <summary>A spawner's footprint along world z: its area rotated onto the z axis.</summary>
	private static Vector2 GloomRectOf(PropSpawner spawner)
	{
		Transform transform = spawner.transform;
		// Half the area's extent along world z: area.y lies along the local up axis and area.x
		// along the local right axis, each weighted by the absolute z part of that axis. With up
		// along z, zArm is area.y / 2. The result holds the low z in x and the high z in y.
		float zArm = 0.5f * (spawner.area.y * Mathf.Abs(transform.up.z) + spawner.area.x * Mathf.Abs(transform.right.z));
		return new Vector2(transform.position.z - zArm, transform.position.z + zArm);
	}

	/// <summary>
	/// Prepares vanilla's swamp floor generator for the extension: shifts it forward, records the
	/// extra rows <see cref="GloomFloor"/> lays later, and gives its collider a flat placeholder
	/// until then.
	/// </summary>
	private static string GloomStretchFloor(ChainInstance place, Transform root, float growth, List<string> missing, ref uint print)
	{
		SwampMeshGen generator = GloomFind<SwampMeshGen>(root, "Swamp_Segment/SwampGround", missing);
		if (generator == null)
		{
			return "no floor";
		}
		// The row count and the forward shift come from the generator's resolution and cell size
		// and the growth. The rows themselves are only laid later by GloomFloor.
		int rows = GloomFloorRows(generator.resolution, generator.cellSize, growth);
		float shift = GloomFloorShift(generator.resolution, rows, generator.cellSize);
		generator.transform.position += new Vector3(0f, 0f, shift);
		MeshCollider meshCollider = generator.GetComponent<MeshCollider>();
		if (meshCollider != null)
		{
			meshCollider.sharedMesh = GloomPlaceholder(GloomPlaceholderHalf, GloomPlaceholderHalf + shift, GloomPlaceholderY);
		}
		else
		{
			missing.Add("Swamp_Segment/SwampGround collider");
		}
		// Two 10-bit fields of the root-name hash (bits 0–9 and 10–19), each scaled by 0.731, give
		// perlin offsets from 0 to about 748. The same root name gives the same offset.
		int noise = FinalAscentGeneration.StableHash(root.name + "|floor");
		Vector2 noiseOffset = new Vector2((noise & 0x3FF) * 0.731f, (noise >> 10 & 0x3FF) * 0.731f);
		List<SwampMeshGen> stale = new List<SwampMeshGen>();
		// Drops jobs whose generator has been destroyed or that belong to an older plan. They are
		// gathered first because a Dictionary cannot be changed while it is enumerated.
		foreach (KeyValuePair<SwampMeshGen, GloomFloorJob> job in GloomFloors)
		{
			if (job.Key == null || job.Value.Plan != _grownPlan)
			{
				stale.Add(job.Key);
			}
		}
		foreach (SwampMeshGen key in stale)
		{
			GloomFloors.Remove(key);
		}
		// Replaces any earlier job for this generator, so a second stretch in the same plan keeps
		// only the latest rows and shift.
		GloomFloors[generator] = new GloomFloorJob
		{
			Plan = _grownPlan,
			Place = place,
			Rows = rows,
			Noise = noiseOffset,
			Shift = shift
		};
		print = Print(print, rows, generator.resolution, shift);
		return $"floor {rows} x {generator.resolution} rows (centre {shift:+0.00;-0.00})";
	}

	/// <summary>Flat stand-in ground: four corners, two triangles.</summary>
	private static Mesh GloomPlaceholder(float halfX, float halfZ, float y)
	{
		Mesh mesh = new Mesh
		{
			name = "TFA_GloomFloorPlaceholder"
		};
		mesh.vertices = new Vector3[4]
		{
			new Vector3(0f - halfX, y, 0f - halfZ),
			new Vector3(halfX, y, 0f - halfZ),
			new Vector3(0f - halfX, y, halfZ),
			new Vector3(halfX, y, halfZ)
		};
		// This winding makes both triangles face up (+y), so RecalculateNormals gives upward
		// normals and the collider's surface faces upward.
		mesh.triangles = new int[6] { 0, 2, 1, 1, 2, 3 };
		mesh.RecalculateNormals();
		mesh.RecalculateBounds();
		return mesh;
	}

	/// <summary>
	/// Stretches a swamp plane over the growth: moves it forward by half the growth and scales its
	/// length, and for water also its WaterZone bounds. Returns the plane's new far end, NaN when
	/// it is missing or has no length.
	/// </summary>
	private static float GloomExtendPlane(Transform root, string path, float growth, bool water, List<string> missing)
	{
		Transform transform = root.Find(path);
		if (transform == null)
		{
			missing.Add(path);
			return float.NaN;
		}
		// Length taken as ten times the absolute world z scale. A zero or NaN length fails the
		// next test, because !(x > 0) is also true for NaN.
		float native = Mathf.Abs(transform.lossyScale.z) * 10f;
		if (!(native > 0f))
		{
			return float.NaN;
		}
		float stretch = GloomStretchRatio(native, growth);
		// Moving the centre by half the growth keeps the back edge fixed while the far end moves
		// by the whole growth. For example, with native 100 and growth 50 the centre moves 25 and
		// the far end moves from centre + 50 to centre + 100.
		transform.position += new Vector3(0f, 0f, growth * 0.5f);
		transform.localScale = new Vector3(transform.localScale.x, transform.localScale.y, transform.localScale.z * stretch);
		if (water)
		{
			WaterZone[] componentsInChildren = transform.GetComponentsInChildren<WaterZone>(includeInactive: true);
			foreach (WaterZone waterZone in componentsInChildren)
			{
				Bounds zoneBounds = waterZone.zoneBounds;
				// Only the z size of each WaterZone's bounds is scaled, by the same ratio as the
				// plane. The bounds' centre is left as it was.
				zoneBounds.size = new Vector3(zoneBounds.size.x, zoneBounds.size.y, zoneBounds.size.z * stretch);
				waterZone.zoneBounds = zoneBounds;
			}
		}
		return transform.position.z + (native + growth) * 0.5f;
	}

	/// <summary>
	/// Clones a fence piece the given distance ahead, sets it off sideways and clears its
	/// generation steps and scene view ids.
	/// </summary>
	private static void GloomFenceCopy(Transform root, Transform front, int j, float ahead, float length)
	{
		// The copy goes under the same parent without keeping world pose. Its world position and
		// local scale are set from the front piece right after.
		GameObject obj = UnityEngine.Object.Instantiate(front.gameObject, front.parent, worldPositionStays: false);
		obj.name = "TFA_GloomFence~" + j.ToString(CultureInfo.InvariantCulture);
		obj.transform.SetAsLastSibling();
		obj.transform.position = front.position + new Vector3(0f, 0f, ahead);
		obj.transform.localScale = front.localScale;
		// The set-off is applied before the generation steps are cleared, so its hash reads the
		// copy's parent name and index j.
		GloomFenceSetOff(root, obj.transform, j, length);
		LevelGenStep[] componentsInChildren = obj.GetComponentsInChildren<LevelGenStep>(includeInactive: true);
		foreach (LevelGenStep levelGenStep in componentsInChildren)
		{
			// Clears every LevelGenStep in the copy, inactive children included.
			levelGenStep.Clear();
		}
		PhotonView[] componentsInChildren2 = obj.GetComponentsInChildren<PhotonView>(includeInactive: true);
		foreach (PhotonView photonView in componentsInChildren2)
		{
			// A zero scene view id keeps each cloned PhotonView from carrying the same scene id as
			// its source.
			photonView.sceneViewId = 0;
		}
	}

	/// <summary>
	/// Moves a fence piece outward from the segment by a stable per-piece offset and turns it so
	/// its far end gets its own offset.
	/// </summary>
	private static void GloomFenceSetOff(Transform root, Transform piece, int j, float length)
	{
		// Pieces at least 8 units to the +x side of the root move further +x; all others move -x.
		float sign = ((!(piece.position.x - root.position.x < 8f)) ? 1f : (-1f));
		// The low and high 16 bits of a hash of parent name and j become two fractions in [0, 1).
		// These feed the two offsets, so each piece index gets the same set-off every time.
		int set = FinalAscentGeneration.StableHash(piece.parent.name + "|fence|" + j.ToString(CultureInfo.InvariantCulture));
		GloomFenceSetOff((float)(set & 0xFFFF) / 65536f, (float)(set >> 16 & 0xFFFF) / 65536f, out var toward, out var ahead);
		piece.position += new Vector3(sign * toward, 0f, 0f);
		// The far end should sit ahead - toward further out than the near end. That difference
		// over the piece length is used as an angle in radians and converted to degrees. For
		// example, toward 0.5, ahead 1.0 and length 10 give 0.05 rad, about 2.9°, signed to the
		// side.
		float turn = sign * (ahead - toward) / length * 57.29578f;
		// Pre-multiplying applies the turn about world up, on top of the piece's current rotation.
		piece.rotation = Quaternion.AngleAxis(turn, Vector3.up) * piece.rotation;
	}

	private static bool GloomRunField(Transform root, PropSpawner spawner, out bool fires)
	{
		// fires is set whether or not the spawner turns out to be a run field. It is true only for
		// the Ghost Fires spawner.
		fires = spawner.transform == root.Find("Swamp_Segment/Props/Ghost Fires");
		string[] gloomRunFields = GloomRunFields;
		foreach (string text in gloomRunFields)
		{
			if (spawner.transform == root.Find(text))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Shares a run's total evenly over its tiles.
	/// </summary>
	private static void GloomRunTiles(List<PropSpawner> made, int total)
	{
		// Each tile gets the difference of rounded cumulative shares, so the counts add up to
		// exactly total. For example, 5 over 3 tiles gives 2, 3, 5 cumulatively, so 2, 1, 2. An
		// empty list does nothing.
		for (int j = 1; j <= made.Count; j++)
		{
			SetCount(made[j - 1], Mathf.RoundToInt((float)total * (float)j / (float)made.Count) - Mathf.RoundToInt((float)total * (float)(j - 1) / (float)made.Count));
		}
	}

	/// <summary>
	/// Total nrOfSpawns over the tiles; 0 for an empty list.
	/// </summary>
	private static int GloomSum(List<PropSpawner> made)
	{
		int num = 0;
		foreach (PropSpawner item in made)
		{
			num += item.nrOfSpawns;
		}
		return num;
	}

	/// <summary>
	/// Removes the FogSafeZoneManager components a spawner carries and returns how many.
	/// </summary>
	private static int GloomStripSafeZones(PropSpawner tile)
	{
		int n = 0;
		// Only components on the tile's own GameObject are taken, not on its children.
		// DestroyImmediate removes them at once, not at the end of the frame.
		Peak.FogSafeZoneManager[] componentsInChildren = tile.GetComponents<Peak.FogSafeZoneManager>();
		foreach (Peak.FogSafeZoneManager mgr in componentsInChildren)
		{
			UnityEngine.Object.DestroyImmediate(mgr);
			n++;
		}
		return n;
	}

	/// <summary>
	/// Moves vanilla's statue spawner to the grown rectangle (see <see cref="GloomStatueRect"/>)
	/// and sets its area length to match.
	/// </summary>
	private static string GloomStretchStatue(ChainInstance place, PropSpawner statue, Vector2 rect, float rootZ, float growth, ref uint print)
	{
		if (statue == null)
		{
			return "no statue";
		}
		// The rectangle is made relative to the root's z before GloomStatueRect, and the result is
		// turned back to world z by adding rootZ.
		GloomStatueRect(rect.x - rootZ, rect.y - rootZ, growth, out var centre, out var length);
		float turn = Mathf.Abs(statue.transform.up.z);
		Move(place, statue.transform, new Vector3(0f, 0f, rootZ + centre - statue.transform.position.z), true);
		// When the spawner's up axis points more than half along z, area.y is divided by that
		// share so its z projection equals the length. For example, up.z 0.8 with length 248 gives
		// area.y 310. Otherwise the length is used as it stands.
		statue.area = new Vector2(statue.area.x, (turn > 0.5f) ? (length / turn) : length);
		print = Print(print, centre, length);
		return $"statue {centre - length * 0.5f:F0}-{centre + length * 0.5f:F0}";
	}

	/// <summary>
	/// Front of Gloom: the furthest z of the ramp's and the small final rock's meshes and of the
	/// first small rocks spawner's footprint.
	/// </summary>
	private static float GloomMeasureFront(Transform root)
	{
		// Starts at float.MinValue, which is returned unchanged when no mesh, rock or spawner is
		// found.
		float front = float.MinValue;
		List<Transform> list = new List<Transform>();
		string[] array = new string[2] { "Swamp_Segment/Ramp In", "Swamp_Segment/RockFinalSmall" };
		Transform transform;
		foreach (string path in array)
		{
			transform = root.Find(path);
			if (transform != null)
			{
				list.Add(transform);
			}
		}
		foreach (Transform item in list)
		{
			MeshFilter[] componentsInChildren = item.GetComponentsInChildren<MeshFilter>(includeInactive: true);
			foreach (MeshFilter meshFilter in componentsInChildren)
			{
				if (!(meshFilter.sharedMesh == null))
				{
					Bounds bounds = meshFilter.sharedMesh.bounds;
					// The three low bits of k pick each of the eight local-bounds corners. Each
					// corner is transformed to world space, so rotated or scaled meshes still give
					// their true furthest z.
					for (int k = 0; k < 8; k++)
					{
						Vector3 point = bounds.center + Vector3.Scale(bounds.extents, new Vector3(((k & 1) != 0) ? 1f : (-1f), ((k & 2) != 0) ? 1f : (-1f), ((k & 4) != 0) ? 1f : (-1f)));
						front = Mathf.Max(front, meshFilter.transform.TransformPoint(point).z);
					}
				}
			}
		}
		transform = root.Find("Swamp_Segment/Small Rocks (1)");
		PropSpawner val = ((transform != null) ? transform.GetComponent<PropSpawner>() : null);
		if (val != null)
		{
			// The spawner's footprint counts through its high z end, from GloomRectOf.
			front = Mathf.Max(front, GloomRectOf(val).y);
		}
		return front;
	}

	/// <summary>
	/// Logs every child of the root and of the segment, props, rocks and misc groups that no list
	/// names and that is not one of the mod's own copies.
	/// </summary>
	private static void GloomListUnclassified(ChainInstance place, Transform root)
	{
		// Collects every path the Gloom lists or this method know. Children are checked against it
		// as root-relative paths.
		HashSet<string> hashSet = new HashSet<string>(GloomBackParts);
		hashSet.UnionWith(GloomFields);
		hashSet.UnionWith(GloomFenceSides);
		hashSet.UnionWith(new string[]
		{
			"Swamp_Segment", GloomStatuePath, GloomGroundPath, GloomSleepPath, GloomReverbPath, "Swamp_Segment/Misc", "Swamp_Segment/Props", "Swamp_Segment/Rocks", "Swamp_Segment/Ramp In",
			"Swamp_Segment/RockFinalSmall", "Swamp_Segment/Small Rocks (1)", "Swamp_Segment/Raven Particles", "Swamp_Segment/Props/Mangrove (1)", "Swamp_Segment/Props/Walls", "Swamp_Segment/Props/Lights", "Swamp_Segment/Misc/WaterHazard_Swamp", "Swamp_Segment/Misc/Plane", GloomGhostBallPath
		});
		List<string> list = new List<string>();
		string[] array = new string[5] { "", "Swamp_Segment", "Swamp_Segment/Props", "Swamp_Segment/Rocks", "Swamp_Segment/Misc" };
		foreach (string text in array)
		{
			Transform transform = ((text.Length == 0) ? root : root.Find(text));
			if (transform == null)
			{
				continue;
			}
			for (int j = 0; j < transform.childCount; j++)
			{
				string item = ((text.Length == 0) ? transform.GetChild(j).name : (text + "/" + transform.GetChild(j).name));
				// Names containing '~' or starting with FA_ or TFA_ are the mod's own copies, such
				// as the TFA_GloomFence~j clones, and are never reported.
				if (!hashSet.Contains(item) && transform.GetChild(j).name.IndexOf('~') < 0 && !transform.GetChild(j).name.StartsWith("FA_", StringComparison.Ordinal) && !transform.GetChild(j).name.StartsWith("TFA_", StringComparison.Ordinal))
				{
					list.Add(item);
				}
			}
		}
		if (list.Count > 0)
		{
			Plugin.Detail($"{Tag}   Grow Gloom slot {place.Index + 1}: unclassified (front) - {string.Join(", ", list)}.");
		}
	}

	/// <summary>
	/// Lays the stretched swamp floor for a generator prepared by <see cref="GloomStretchFloor"/>.
	/// Returns false when the generator has no job for the current plan or the floor could not be
	/// laid, leaving vanilla's square floor.
	/// </summary>
	internal static bool GloomFloor(SwampMeshGen gen)
	{
		// Without a job filed for this generator under the current _grownPlan, the caller keeps
		// vanilla's floor.
		if (gen == null || GloomFloors.Count == 0 || _grownPlan == null || !GloomFloors.TryGetValue(gen, out GloomFloorJob job) || job.Plan != _grownPlan)
		{
			return false;
		}
		// Restored means GloomFloorLaid moved the generator back after a square floor. The shift
		// is applied again so the stretched rows start where GloomStretchFloor planned.
		if (job.Restored)
		{
			job.Restored = false;
			gen.transform.position += new Vector3(0f, 0f, job.Shift);
			Plugin.Log.LogWarning($"{Tag} Grow Gloom slot {job.Place.Index + 1}: floor centre moved forward again by {job.Shift:F1}.");
		}
		HeightmapMesh mesh = gen.GetComponent<HeightmapMesh>();
		// Fewer than two columns cannot form a grid cell.
		if (mesh == null || gen.resolution < 2)
		{
			Plugin.Log.LogError($"{Tag} Grow Gloom slot {job.Place.Index + 1}: floor generator incomplete (mesh {mesh != null}, resolution {gen.resolution}) - vanilla square floor.");
			return false;
		}
		// Any exception while building falls back to vanilla's floor, with the error logged.
		try
		{
			GloomFloorBuild(gen, mesh, job);
			return true;
		}
		catch (Exception ex)
		{
			Plugin.Log.LogError($"{Tag} Grow Gloom slot {job.Place.Index + 1}: floor generator failed - vanilla square floor: {ex}");
			return false;
		}
	}

	/// <summary>Box blur over rows, then columns, with edges clamped; repeated per iteration.</summary>
	internal static void GloomBlur(float[,] data, int radius, int iterations)
	{
		int rows = data.GetLength(0);
		int cols = data.GetLength(1);
		float[,] pass = new float[rows, cols];
		// Window width of a radius-r box: r = 1 gives 3 cells. Radius 0 gives width 1 and leaves
		// data unchanged.
		int width = radius * 2 + 1;
		for (int iteration = 0; iteration < iterations; iteration++)
		{
			for (int row = 0; row < rows; row++)
			{
				float sum = 0f;
				// Clamped indices repeat the edge value for the window around column 0, so edges
				// are averaged with copies of themselves rather than with zeros.
				for (int k = -radius; k <= radius; k++)
				{
					sum += data[row, Mathf.Clamp(k, 0, cols - 1)];
				}
				for (int col = 0; col < cols; col++)
				{
					pass[row, col] = sum / width;
					// Slides the window one column: the value leaving on the left is subtracted
					// and the one entering on the right is added, each index clamped to the grid.
					sum -= data[row, Mathf.Clamp(col - radius, 0, cols - 1)];
					sum += data[row, Mathf.Clamp(col + radius + 1, 0, cols - 1)];
				}
			}
			// The column pass reads the row-pass results in pass and writes back into data, so
			// each iteration blurs the previous one.
			for (int col = 0; col < cols; col++)
			{
				float sum = 0f;
				for (int k = -radius; k <= radius; k++)
				{
					sum += pass[Mathf.Clamp(k, 0, rows - 1), col];
				}
				for (int row = 0; row < rows; row++)
				{
					data[row, col] = sum / width;
					sum -= pass[Mathf.Clamp(row - radius, 0, rows - 1), col];
					sum += pass[Mathf.Clamp(row + radius + 1, 0, rows - 1), col];
				}
			}
		}
	}

	/// <summary>
	/// Empties the per-material tiling cache and returns how many materials it held.
	/// </summary>
	internal static int ForgetGloomUv()
	{
		int count = GloomUvTiles.Count;
		GloomUvTiles.Clear();
		return count;
	}

	/// <summary>
	/// Called after a floor mesh is laid. A square floor laid where stretched rows were expected
	/// moves the generator back by its shift; a stretched floor gets UVs per cell along its length
	/// when its material's textures repeat.
	/// </summary>
	internal static void GloomFloorLaid(SwampMeshGen gen, HeightmapMesh mesh, int rows, int cols)
	{
		// A square grid where the job expected a different row count means vanilla laid its own
		// floor. The generator is moved back once, unless GloomClearing is set or the move was
		// already undone.
		if (GloomFloors.TryGetValue(gen, out GloomFloorJob job) && job.Plan == _grownPlan && rows == cols && job.Rows != rows && !job.Restored && !GloomClearing)
		{
			job.Restored = true;
			gen.transform.position -= new Vector3(0f, 0f, job.Shift);
			Plugin.Log.LogWarning($"{Tag} Grow Gloom slot {job.Place.Index + 1}: a square floor was laid instead of {job.Rows} rows - centre moved back by {job.Shift:F1}, the extension has no swamp floor.");
		}
		// Only non-square grids of at least 2 x 2 get per-cell UVs.
		if (rows == cols || cols < 2 || rows < 2)
		{
			return;
		}
		MeshFilter meshFilter = mesh.GetComponent<MeshFilter>();
		Mesh shared = ((meshFilter != null) ? meshFilter.sharedMesh : null);
		Renderer renderer = mesh.GetComponent<Renderer>();
		Material material = ((renderer != null) ? renderer.sharedMaterial : null);
		// Vertex count must equal rows * cols for the grid indexing below to match the mesh.
		if (shared == null || shared.vertexCount != rows * cols || material == null)
		{
			return;
		}
		// Whether a material tiles is decided once and cached in GloomUvTiles until ForgetGloomUv.
		if (!GloomUvTiles.TryGetValue(material, out bool tiles))
		{
			string clamped = null;
			foreach (int id in material.GetTexturePropertyNameIDs())
			{
				Texture texture = material.GetTexture(id);
				// Any texture whose V wrap is neither Repeat nor Mirror stops tiling, and the
				// first such texture's name goes into the log.
				if (texture != null && texture.wrapModeV != TextureWrapMode.Repeat && texture.wrapModeV != TextureWrapMode.Mirror)
				{
					clamped = texture.name;
					break;
				}
			}
			tiles = clamped == null;
			GloomUvTiles[material] = tiles;
			Plugin.Log.LogInfo(Tag + " Grow Gloom floor material '" + material.name + "' (shader '" + ((material.shader != null) ? material.shader.name : "?") + "'): " + (tiles ? "UV per cell along the length." : ("texture '" + clamped + "' clamps - UV stays stretched over the length.")));
		}
		if (!tiles)
		{
			return;
		}
		Vector2[] uvs = new Vector2[rows * cols];
		// One step per column spans u from 0 to 1 across the width. v grows by the same step per
		// row, so for 65 rows by 33 columns v runs to 2 and the texture repeats twice along the
		// length.
		float step = 1f / (float)(cols - 1);
		for (int row = 0; row < rows; row++)
		{
			for (int col = 0; col < cols; col++)
			{
				uvs[row * cols + col] = new Vector2((float)col * step, (float)row * step);
			}
		}
		shared.SetUVs(0, uvs);
	}

	/// <summary>
	/// Vanilla's heightmap floor with the job's row count: ground raycasts, clamping, perlin
	/// noise, box blur, post noise, offset and scale, then the mesh and its collider.
	/// </summary>
	private static void GloomFloorBuild(SwampMeshGen gen, HeightmapMesh mesh, GloomFloorJob job)
	{
		int cols = gen.resolution;
		int rows = job.Rows;
		float cell = gen.cellSize;
		mesh.cellSize = cell;
		mesh.center = gen.center;
		float[,] heights = new float[rows, cols];
		// With gen.center the grid is centred on the generator. For example, 33 columns at cell 2
		// span x from -32 to 32.
		Vector3 corner = (gen.center ? new Vector3((float)(-(cols - 1)) * cell * 0.5f, 0f, (float)(-(rows - 1)) * cell * 0.5f) : Vector3.zero);
		Vector3 origin = gen.transform.position;
		for (int row = 0; row < rows; row++)
		{
			for (int col = 0; col < cols; col++)
			{
				Vector3 from = origin + corner + new Vector3((float)col * cell, 0f, (float)row * cell);
				// Heights are measured down from the generator's own height and stored relative to
				// it. A miss gives -maxRaycastLength.
				heights[row, col] = (Physics.Raycast(new Ray(from, Vector3.down), out RaycastHit hit, gen.maxRaycastLength, gen.layerMask, gen.triggerInteraction) ? (hit.point.y - origin.y) : (0f - gen.maxRaycastLength));
			}
		}
		if (gen.clampHeights)
		{
			for (int row = 0; row < rows; row++)
			{
				for (int col = 0; col < cols; col++)
				{
					heights[row, col] = Mathf.Clamp(heights[row, col], gen.minHeight, gen.maxHeight);
				}
			}
		}
		for (int row = 0; row < rows; row++)
		{
			for (int col = 0; col < cols; col++)
			{
				// Noise uses the job's per-root offset, and subtracting half the amount centres it
				// around zero.
				heights[row, col] += Mathf.PerlinNoise((float)col * gen.perlinScale + job.Noise.x, (float)row * gen.perlinScale + job.Noise.y) * gen.perlinAmount - gen.perlinAmount / 2f;
			}
		}
		if (gen.blurIterations > 0 && gen.blurRadius > 0)
		{
			GloomBlur(heights, gen.blurRadius, gen.blurIterations);
		}
		for (int row = 0; row < rows; row++)
		{
			for (int col = 0; col < cols; col++)
			{
				// Post noise takes no job offset. Offset is added before scaling, so the result is
				// (h + heightOffset) * heightScale.
				heights[row, col] += Mathf.PerlinNoise((float)col * gen.postPerlinScale, (float)row * gen.postPerlinScale) * gen.postPerlinAmount - gen.postPerlinAmount / 2f;
				heights[row, col] += gen.heightOffset;
				heights[row, col] *= gen.heightScale;
			}
		}
		mesh.Generate(heights);
		MeshFilter meshFilter = gen.GetComponent<MeshFilter>();
		MeshCollider meshCollider = gen.GetComponent<MeshCollider>();
		if (meshCollider != null && meshFilter != null)
		{
			// Assigning null first makes the collider take the mesh again even if the filter still
			// holds the same mesh object.
			meshCollider.sharedMesh = null;
			meshCollider.sharedMesh = meshFilter.sharedMesh;
		}
		Plugin.Log.LogInfo($"{Tag} Grow Gloom slot {job.Place.Index + 1} host floor: generated {rows} x {cols}, z {origin.z + corner.z:F1}-{origin.z - corner.z:F1}.");
	}

	internal static void KilnHostBeforePack()
	{
		// Calls KilnPairFalls for each Kiln instance that is not solo, grows in y, has a root and
		// has a null ModId.
		foreach (ChainInstance kilnPlace in FinalAscentChain.Instances)
		{
			if (kilnPlace.Kind == ChainKind.Kiln && !kilnPlace.Solo && kilnPlace.Grow.y > 0f && !(kilnPlace.Root == null) && kilnPlace.ModId == null)
			{
				FinalAscentSolo.KilnPairFalls(kilnPlace);
			}
		}
	}

	private static uint KilnSalt(ChainInstance place)
	{
		// Mixes KilnReliefSalt with the slot index, so each Kiln slot gets its own salt.
		return FinalAscentSummitScree.Mix(KilnReliefSalt, (uint)place.Index, 2654435769u);
	}
}
