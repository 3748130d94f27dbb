/*
 * Raises a Kiln chain instance by dH, with DomeRaise(bands, dH, y) turning a height y above the
 * root into its raised height. Each stage takes the root, the band heights and the root height,
 * and works on its own subtree. KilnStretchHull reshapes the hull tiles and recooks their
 * colliders. Other stages lift or tile prop spawners, move the smoke, stretch summit meshes and
 * day zones, and attach a sound follower. Every stage adds counts and values to the shared
 * KilnReport. The static _kilnCoreOnMain flag persists across calls: once an off-thread hull
 * computation throws, later hulls are computed on the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Profiling;

namespace TrueFinalAscent;

internal static partial class FinalAscentGrow
{
	/// <summary>
	/// Collects the hull tiles whose vertices can be read and that sit at the model's own origin.
	/// It computes the stretched hull on a worker thread or the calling thread, then writes back
	/// only the changed meshes. The model's single collider is replaced by one collider per tile,
	/// the surface is built, and each stage's time and allocation go into report.Cook.
	/// </summary>
	private static void KilnStretchHull(ChainInstance place, Transform root, float[] bands, float dH, float rootY, KilnRelief relief, KilnReport report)
	{
		var cone = root.Find(KilnConePath);
		var model = root.Find(KilnModelPath);
		var coned = cone != null && model != null;
		if (!coned)
		{Plugin.Log.LogWarning($"{Tag} Grow Kiln: 'VolcanoModel/VolcanoModel' missing - hull not stretched (PEAK update?).");
			return;
		}
		// A cone more than 0.5 off the expected pivot height only triggers a warning; the stretch
		// still runs with the measured position.
		if (Mathf.Abs(cone.position.y - rootY - KilnConePivot.y) > 0.5f)
		{
			Plugin.Log.LogWarning($"{Tag} Grow Kiln: cone pivot at root y {cone.position.y - rootY:F2}, expected {KilnConePivot.y:F2} - " +
				"the bands may miss the mantle.");
		}
		// The second component of KilnAxis is used as a z offset. The pivot's y is rootY, so
		// heights in the frame are measured from the root.
		var pivot = new Vector3(cone.position.x + KilnAxis.x - KilnConePivot.x, rootY, cone.position.z + KilnAxis.y - KilnConePivot.z);
		var tiles = new List<MeshFilter>();
		var frozen = new List<string>();
		for (var w = 0; w < model.childCount; w++)
		{
			var tile = model.GetChild(w).GetComponent<MeshFilter>();
			if (tile == null || tile.sharedMesh == null) continue;
			report.Tiles++;
			if (!tile.sharedMesh.isReadable)
			{
				frozen.Add(((UnityEngine.Object)tile).name);
				continue;
			}
			// Tiles with their own local pose are skipped because the frame below maps model space
			// and treats each mesh's vertices as model-local; an offset tile would be stretched at
			// the wrong heights.
			if (tile.transform.localPosition.sqrMagnitude > 1e-06f
					|| tile.transform.localRotation != Quaternion.identity
					|| tile.transform.localScale != Vector3.one)
			{
				frozen.Add($"{((UnityEngine.Object)tile).name} (own pose)");
				continue;
			}
			tiles.Add(tile);
		}
		report.Unreadable = frozen.Count;
		if (frozen.Count > 0)
		{
			Plugin.Log.LogWarning($"{Tag} Grow Kiln: tiles left as they are: {string.Join(", ", frozen)}.");
		}
		if (tiles.Count == 0)
		{
			return;
		}
		// Maps model-local vertices into world space and then relative to the pivot. For example,
		// a vertex at world (pivot.x+3, rootY+40, pivot.z) becomes (3, 40, 0).
		var toFrame = Matrix4x4.Translate(-pivot) * model.localToWorldMatrix;
		var frame = new KilnFrame(toFrame, toFrame.inverse);
		var allocBefore = Profiler.GetTotalAllocatedMemoryLong();
		// The stopwatch is never reset, so each stage time below is the difference between two
		// cumulative readings.
		var sw = Stopwatch.StartNew();
		var parts = new List<KilnPart>();
		foreach (var tile in tiles) parts.Add(KilnPart.Read(tile.sharedMesh));
		KilnHull hull = null;
		if (!_kilnCoreOnMain)
		{
			try
			{
				hull = KilnHullOffMain(parts, frame, bands, dH, relief, FinalAscentKeepAlive.Tick);
			}
			catch (Exception exc)
			{
				// The flag is static and is never cleared here, so every later hull skips the
				// worker thread. The parts are read again so the main-thread run starts from fresh
				// data.
				_kilnCoreOnMain = true;
				Plugin.Log.LogWarning($"{Tag} Grow Kiln: hull core off the main thread failed ({exc.GetBaseException().Message}) - computed on the main thread from now on.");
				parts.Clear();
				foreach (var tile in tiles) parts.Add(KilnPart.Read(tile.sharedMesh));
			}
		}
		// hull is still null either when the flag was already set or after the worker failed.
		hull ??= KilnHullCore(parts, frame, bands, dH, relief, false);
		var coreMs = sw.ElapsedMilliseconds;
		report.Tees = hull.Tees;
		report.Hosts = hull.Hosts;
		report.TrianglesBefore = hull.TrianglesBefore;
		report.TrianglesAfter = hull.TrianglesAfter;
		report.Rows = hull.Rows;
		var cut = new List<Mesh>();
		for (var i = 0; i < tiles.Count; i++)
		{
			// hull.Parts follows tile order because parts were added in that order. Unchanged
			// tiles keep their original mesh but still receive a collider.
			var part = hull.Parts[i];
			report.VerticesAfter += part.P.Count;
			var mesh = tiles[i].sharedMesh;
			if (part.Changed)
			{
				mesh = part.ToMesh(((UnityEngine.Object)tiles[i].sharedMesh).name);
				tiles[i].sharedMesh = mesh;
				report.Changed++;
			}
			cut.Add(mesh);
			report.Print.Add(part.P.Count);
			report.Print.Add(hull.Prints[i]);
		}
		var meshesMs = sw.ElapsedMilliseconds;
		var wall = model.GetComponent<MeshCollider>();
		// Material and cooking options come from the model's collider when there is one; otherwise
		// a fixed default set of options is used.
		var hullMaterial = wall != null ? wall.sharedMaterial : null;
		var cooking = wall != null
			? wall.cookingOptions
			: MeshColliderCookingOptions.CookForFasterSimulation | MeshColliderCookingOptions.EnableMeshCleaning
				| MeshColliderCookingOptions.WeldColocatedVertices | MeshColliderCookingOptions.UseFastMidphase;
		var dropped = DropCollider(model.gameObject);
		// Meshes are pre-baked with the same cooking options that are set on the tile colliders
		// below; the options must match for the baked data to be reused when sharedMesh is
		// assigned.
		var backgroundCook = KilnBake(cut, cooking);
		var colliderMs = sw.ElapsedMilliseconds;
		for (var i = 0; i < tiles.Count; i++)
		{
			var collider = tiles[i].GetComponent<MeshCollider>();
			if (collider == null) collider = tiles[i].gameObject.AddComponent<MeshCollider>();
			collider.convex = false;
			collider.cookingOptions = cooking;
			collider.sharedMaterial = hullMaterial;
			// Clearing sharedMesh first makes the collider take the mesh again even when cut[i] is
			// the same object it already held.
			collider.sharedMesh = null;
			collider.sharedMesh = cut[i];
			report.Colliders++;
		}
		KilnSurfaceBuild(root, cone, model, pivot, frame, hull, relief, report);
		var surfaceMs = sw.ElapsedMilliseconds;
		var allocMb = (Profiler.GetTotalAllocatedMemoryLong() - allocBefore) / 1048576f;
		// Stage times come from differences of the cumulative stopwatch readings; allocation is
		// reported in MB (bytes / 1048576).
		report.Cook = FormattableString.Invariant($"Pipe off {dropped}, core {coreMs} ms, meshes {meshesMs - coreMs} ms, cook {colliderMs - meshesMs} ms {backgroundCook}, colliders and surface {surfaceMs - colliderMs} ms, +{allocMb:0.0} MB");
	}

	/// <summary>
	/// Blocks the calling thread while KilnHullCore runs on the thread pool. The wait is split into
	/// 100 ms slices, and beat is invoked between slices; exceptions from beat are ignored.
	/// </summary>
	internal static KilnHull KilnHullOffMain(List<KilnPart> parts, KilnFrame frame, float[] bands, float dH, KilnRelief relief, Action beat, bool keep = false)
	{
		var core = Task.Run(() => KilnHullCore(parts, frame, bands, dH, relief, keep));
		try
		{
			while (!core.Wait(100))
			{
				try
				{
					beat?.Invoke();
				}
				catch (Exception)
				{
				}
			}
		}
		catch (AggregateException)
		{
		}
		// GetResult rethrows the task's exception without the AggregateException wrapper, so the
		// caller's catch sees the core's own error.
		return core.GetAwaiter().GetResult();
	}

	/// <summary>
	/// Instance ids are read on the calling thread before the parallel loop, since Physics.BakeMesh
	/// takes ids. If the parallel pass throws, every mesh is baked again one at a time. The
	/// returned label goes into the cook report.
	/// </summary>
	private static string KilnBake(List<Mesh> meshes, MeshColliderCookingOptions cooking)
	{
		var ids = new int[meshes.Count];
		for (var i = 0; i < ids.Length; i++) ids[i] = ((UnityEngine.Object)meshes[i]).GetInstanceID();
		try
		{
			Parallel.For(0, ids.Length, i => Physics.BakeMesh(ids[i], false, cooking));
			return "parallel";
		}
		catch (Exception exc)
		{
			Plugin.Log.LogWarning($"{Tag} Grow Kiln: parallel collider cooking failed ({exc.GetBaseException().Message}) - cooked one by one.");
			foreach (var id in ids) Physics.BakeMesh(id, false, cooking);
			return "sequential";
		}
	}

	/// <summary>
	/// Lifts each non-line spawner in the segment by PivotLift. Spawners inside the summit,
	/// spawners whose name has '~' and spawners nested under another spawner are skipped.
	/// </summary>
	private static void KilnLiftParts(ChainInstance place, Transform root, float[] bands, float dH, float rootY, KilnReport report)
	{
		var segment = root.Find(KilnSegmentPath);
		var peak = segment?.Find(KilnSummitName);
		if (segment == null)
		{Plugin.Log.LogWarning($"{Tag} Grow Kiln: 'Volcano/Volcano_Segment' missing - shaft parts not lifted (PEAK update?).");
			return;
		}
		var spawners = segment.GetComponentsInChildren<PropSpawner>(true);
		foreach (var spawner in spawners)
		{
			if (spawner is PropSpawner_Line) continue;
			if (peak != null && spawner.transform.IsChildOf(peak)) continue;
			// A nested spawner moves with its parent spawner's transform, so lifting it as well
			// would move it twice.
			if (((UnityEngine.Object)spawner).name.IndexOf('~') >= 0 || UnderSpawner(spawner.transform, segment)) continue;
			LiftKilnPart(place, spawner.transform, PivotLift(spawner.transform, bands, dH, rootY), report);
		}
	}

	/// <summary>
	/// Walks the ancestors from the parent up to stop, excluding stop. If stop is not an ancestor,
	/// the walk runs to the scene root.
	/// </summary>
	private static bool UnderSpawner(Transform part, Transform stop)
	{
		for (var at = part.parent; at != null && at != stop; at = at.parent)
		{
			if (at.GetComponent<PropSpawner>() != null) return true;
		}
		return false;
	}

	private static void LiftKilnPart(ChainInstance place, Transform part, float lift, KilnReport report)
	{
		// A zero lift leaves the part unmoved and uncounted.
		if (lift == 0f) return;
		// The same rounded value is used for the move and for Print, so the two agree.
		Move(place, part, new Vector3(0f, Round16(lift), 0f), true);
		report.Lifted++;
		report.Print.Add(part.name);
		report.Print.Add(Round16(lift));
	}

	/// <summary>
	/// Finds active, upright line spawners in the segment and raises both ends of each line through
	/// DomeRaise. The lengthened part of the line is filled with tile copies taken from StackPlan.
	/// </summary>
	private static void KilnTileLines(ChainInstance place, Transform root, float[] bands, float dH, float rootY, KilnReport report)
	{
		var segment = root.Find(KilnSegmentPath);
		if (segment == null)
		{
			return;
		}
		var peak = segment.Find(KilnSummitName);
		var lines = new List<PropSpawner_Line>();
		foreach (var spawner in segment.GetComponentsInChildren<PropSpawner_Line>(true))
		{
			if (((UnityEngine.Object)spawner).name.IndexOf('~') >= 0) continue;
			if (peak != null && spawner.transform.IsChildOf(peak)) continue;
			if (!ActiveUnder(spawner.transform, segment)) continue;
			lines.Add(spawner);
		}
		foreach (var spawner in lines)
		{
			var point = spawner.transform.position;
			var lower = point.y - rootY;
			// An up.y below 0.999 means a tilt of more than about 2.6 degrees. The negated
			// comparison also rejects a NaN height. Lines centered below bands[0] are skipped
			// without a warning.
			if (Mathf.Abs(spawner.transform.up.y) < 0.999f || !(spawner.height > 0f))
			{
				if (lower >= bands[0])
					Plugin.Log.LogWarning($"{Tag} Grow Kiln: line '{((UnityEngine.Object)spawner).name}' is not upright - not tiled.");
				continue;
			}
			// A line centered at 30 with height 10 spans 25 to 35. If DomeRaise keeps 25 and maps
			// 35 to 55, the line moves nothing and needs 55 - 25 - 10 = 20 of extra length.
			var segmentLow = lower - spawner.height * 0.5f;
			var segmentHigh = lower + spawner.height * 0.5f;
			var newLow = DomeRaise(bands, dH, segmentLow);
			var newHigh = DomeRaise(bands, dH, segmentHigh);
			if (newLow == segmentLow && newHigh == segmentHigh) continue;
			report.Lines++;
			Remap(spawner.transform, l => DomeRaise(bands, dH, l));
			if (newLow != segmentLow) Move(place, spawner.transform, new Vector3(0f, Round16(newLow - segmentLow), 0f), false);
				// Each plan entry with a positive Count becomes a copy made by MakeTile. The copy
				// is shifted by Shift, given its share of the line height, its spawn count and a
				// noise seed from its index.
				foreach (var tile in StackPlan(spawner.height, newHigh - newLow - spawner.height, spawner.nrOfSpawns))
				{
					if (tile.Count <= 0) continue;
					var child = MakeTile(place, spawner, null);
					var conditions = child.GetComponent<PropSpawner>();
					Move(place, conditions.transform, new Vector3(0f, tile.Shift, 0f), false);
					Extend(conditions, StackExtent.LineHeight, tile.Share);
					SetCount(conditions, tile.Count);
					Noise(conditions, tile.Index, 0f, 0f);
					report.LineTiles++;
					report.Print.Add(conditions.name);
					report.Print.Add(conditions.nrOfSpawns);
					report.Print.Add(conditions.transform.position);
				}
		}
	}

	/// <summary>
	/// Tiles each active direct child spawner of the falls (excluding lines and names with '~')
	/// along world up over its vertical extent. Falls of 1 unit or less, or NaN, are skipped.
	/// </summary>
	private static void KilnTileFalls(ChainInstance place, Transform root, float dH, KilnReport report)
	{
		var falls = root.Find(KilnFallsPath);
		if (falls == null)
		{
			Plugin.Log.LogWarning($"{Tag} Grow Kiln: 'Volcano/Caldera_Segment/LavaRivers' missing - no fall tiles (PEAK update?).");
			return;
		}
		var spawns = new List<PropSpawner>();
		for (var i = 0; i < falls.childCount; i++)
		{
			var spawner = falls.GetChild(i).GetComponent<PropSpawner>();
			if (spawner == null || spawner is PropSpawner_Line) continue;
			if (((UnityEngine.Object)spawner).name.IndexOf('~') >= 0 || !spawner.gameObject.activeSelf) continue;
			spawns.Add(spawner);
		}
		foreach (var spawner in spawns)
		{
			var height = KilnRectHeight(spawner.transform.right, spawner.transform.up, spawner.area);
			if (!(height > 1f))
			{
				continue;
			}
			foreach (var tile in TileStack(place, spawner, Vector3.up, Round16(height), dH, StackExtent.None, 0f, 0f))
			{
				report.FallTiles++;
				report.Print.Add(((UnityEngine.Object)tile).name);
				report.Print.Add(tile.nrOfSpawns);
			}
		}
	}

	/// <summary>
	/// Vertical extent of a rectangle whose sides run along right and up. For right (1,0,0), up
	/// (0,0.6,0.8) and area (4,10), the height is 0*4 + 0.6*10 = 6.
	/// </summary>
	internal static float KilnRectHeight(Vector3 right, Vector3 up, Vector2 area) => Mathf.Abs(right.y) * area.x + Mathf.Abs(up.y) * area.y;

	private static void KilnLiftSmoke(ChainInstance place, Transform root, float dH, KilnReport report)
	{
		Transform smoke =root.Find(KilnSmokePath);
		if (smoke == null)
		{
			report.Smoke = "smoke missing";
			return;
		}
		// The smoke rises by the full dH with no band mapping.
		Move(place, smoke, new Vector3(0f, dH, 0f), true);
		report.Smoke = FormattableString.Invariant($"smoke +{dH:0}");
		report.Print.Add(smoke.position.y - root.position.y);
	}

	/// <summary>
	/// Returns a summit only for the last chain instance, and only when it is a Kiln. A summit
	/// inside the root is preferred. Otherwise the carried PeakCap is used when its PeakHandler's
	/// plain name matches KilnSummitName; then already is set to place.Grow.y, the rise the cap
	/// already has.
	/// </summary>
	private static Transform KilnCap(ChainInstance place, Transform root, out float already)
	{
		already = 0f;
		if (place.Index != FinalAscentChain.Instances.Count - 1 || place.Kind != ChainKind.Kiln) return null;
		var above = root.Find("Volcano/Volcano_Segment/Peak_Kiln Variant");
		if (above != null) return above;
		var carried = FinalAscentBuilder.PeakCap;
		var handler = carried != null ? carried.GetComponentInChildren<PeakHandler>(true) : null;
		if (handler == null || FinalAscentNames.Plain(((UnityEngine.Object)handler).name) != KilnSummitName)
		{
			return null;
		}
		already = place.Grow.y;
		return handler.transform;
	}

	private static void KilnSummit(ChainInstance place, Transform cap, float[] bands, float dH, float rootY, float already, KilnReport report)
	{
		var moved = 0;
		var stretched = 0;
		var opaque = new List<string>();
		// A carried cap measures heights from PeakOffset.y instead of the root.
		var baseY = already != 0f ? FinalAscentChain.PeakOffset.y : rootY;
		var roots = new List<Transform>();
		for (var i = 0; i < cap.childCount; i++) roots.Add(cap.GetChild(i));
		foreach (var summitRoot in roots)
		{
			if (!summitRoot.gameObject.activeSelf)
			{
				// Inactive children are moved whole so their net rise is dH: with dH 40 and
				// already 40 they stay put; with already 0 they move 40.
				if (already - dH != 0f)
				{
					KilnShiftSummit(place, summitRoot, dH - already, !(already == 0f));
					moved++;
				}
				continue;
			}
			KilnSummitPart(place, summitRoot, bands, dH, baseY, already, ref moved, ref stretched, opaque);
		}
		report.Summit = $"summit {(already != 0f ? "cap on the rim" : "under the root")}: {moved} moved, {stretched} meshes stretched" +
			(opaque.Count > 0 ? ", unreadable kept: " + string.Join(", ", opaque) : "");
		report.Print.Add(moved);
		report.Print.Add(stretched);
	}

	/// <summary>
	/// Measures the part's subtree span. A subtree wholly above the top band shifts to a net dH,
	/// and one wholly below the bottom band is returned by already. A subtree crossing the bands
	/// stretches its own meshes and colliders, then recurses into its children.
	/// </summary>
	private static void KilnSummitPart(ChainInstance place, Transform part, float[] bands, float dH, float baseY, float already, ref int moved, ref int stretched, List<string> kept)
	{
		var low = float.PositiveInfinity;
		var high = float.NegativeInfinity;
		KilnSpan(part, baseY, ref low, ref high);
		var bottom = bands[0];
		var top = bands[bands.Length - 1];
		// A low exactly at the top band counts as above; a high exactly at the bottom band counts
		// as below.
		if (low >= top || high <= bottom)
		{
			var shift = (low >= top ? dH : 0f) - already;
			if (shift != 0f)
			{
				KilnShiftSummit(place, part, shift, !(already == 0f));
				moved++;
			}
			return;
		}
		// The whole subtree is checked before any stretching, so a part with any unusable mesh is
		// left entirely unchanged.
		if (!KilnReadable(part))
		{
			Plugin.Log.LogWarning($"{Tag} Grow Kiln: summit part '{part.name}' crosses the band but has meshes neither readable nor on disk - kept at vanilla height, the summit shows a gap there.");
			kept.Add(part.name);
			return;
		}
		var meshed = false;
		foreach (var filter in part.GetComponents<MeshFilter>())
		{
			meshed = true;
			if (!KilnStretchMesh(filter.transform, filter.sharedMesh, m => filter.sharedMesh = m, bands, dH, baseY, already))
			{
				kept.Add(part.name);
			}
			else
			{
				stretched++;
			}
		}
		foreach (var wall in part.GetComponents<MeshCollider>())
		{
			meshed = true;
			var shape = wall.sharedMesh;
			var own = part.GetComponent<MeshFilter>();
			// The stretched filter copy keeps the original name, so a collider using the original
			// mesh matches by name and vertex count but not by reference; it then reuses the
			// stretched render mesh instead of stretching again.
			if (own != null && shape != null && own.sharedMesh != null && own.sharedMesh.name == shape.name
					&& own.sharedMesh != shape && own.sharedMesh.vertexCount == shape.vertexCount)
			{
				wall.sharedMesh = null;
				wall.sharedMesh = own.sharedMesh;
			}
			else if (!KilnStretchMesh(wall.transform, shape, m =>
					{
						wall.sharedMesh = null;
						wall.sharedMesh = m;
					}, bands, dH, baseY, already))
			{
				kept.Add(part.name + " collider");
			}
		}
		// A leaf with no meshes is shifted by the raise of its pivot height alone.
		if (part.childCount == 0 && !meshed)
		{
			var y = part.position.y - baseY;
			var shift = DomeRaise(bands, dH, y) - y - already;
			if (shift != 0f)
			{
				KilnShiftSummit(place, part, shift, !(already == 0f));
				moved++;
			}
			return;
		}
		for (var i = 0; i < part.childCount; i++)
		{
			KilnSummitPart(place, part.GetChild(i), bands, dH, baseY, already, ref moved, ref stretched, kept);
		}
	}

	/// <summary>
	/// A detached part is moved directly in world space instead of through Move.
	/// </summary>
	private static void KilnShiftSummit(ChainInstance place, Transform part, float lift, bool detached)
	{
		if (detached)
		{
			part.position += new Vector3(0f, lift, 0f);
			return;
		}
		Move(place, part, new Vector3(0f, lift, 0f), true);
	}

	/// <summary>
	/// Collects the world heights above baseY of each mesh's bounding-box corners across the
	/// subtree, including inactive children. A transform without a mesh adds its pivot height
	/// instead.
	/// </summary>
	private static void KilnSpan(Transform part, float baseY, ref float low, ref float high)
	{
		var meshed = false;
		foreach (var filter in part.GetComponents<MeshFilter>())
		{
			if (filter.sharedMesh == null) continue;
			meshed = true;
			KilnBox(filter.transform.localToWorldMatrix, filter.sharedMesh.bounds, baseY, ref low, ref high);
		}
		if (!meshed)
		{
			var y = part.position.y - baseY;
			low = Mathf.Min(low, y);
			high = Mathf.Max(high, y);
		}
		for (var i = 0; i < part.childCount; i++)
		{
			KilnSpan(part.GetChild(i), baseY, ref low, ref high);
		}
	}

	private static bool KilnReadable(Transform part)
	{
		foreach (var filter in part.GetComponentsInChildren<MeshFilter>(true))
		{
			if (filter.sharedMesh != null && KilnVertices(filter.sharedMesh) == null) return false;
		}
		foreach (var wall in part.GetComponentsInChildren<MeshCollider>(true))
		{
			if (wall.sharedMesh != null && KilnVertices(wall.sharedMesh) == null) return false;
		}
		return true;
	}

	/// <summary>
	/// A readable mesh returns the KilnReadableMark sentinel, which callers compare by reference;
	/// it holds no data. Other meshes use disk data only if its vertex count matches, it has
	/// submeshes, and both bounding corners lie within the squared distance HullTeeReach of the
	/// mesh bounds.
	/// </summary>
	private static TreeMesh KilnVertices(Mesh mesh)
	{
		if (mesh.isReadable) return KilnReadableMark;
		var disk = DiskTree(mesh.name, mesh.name == KilnPillarMesh ? KilnPillarId : 0L);
		if (disk?.V == null || disk.V.Length != mesh.vertexCount || disk.Sub.Count == 0) return null;
		var min = disk.V[0];
		var max = disk.V[0];
		foreach (var vertex in disk.V)
		{
			min = Vector3.Min(min, vertex);
			max = Vector3.Max(max, vertex);
		}
		var bounds = mesh.bounds;
		if (!((min - bounds.min).sqrMagnitude < HullTeeReach) || !((max - bounds.max).sqrMagnitude < HullTeeReach)) return null;
		return disk;
	}

	private static void KilnBox(Matrix4x4 world, Bounds box, float baseY, ref float low, ref float high)
	{
		// Bits 0, 1 and 2 of corner choose the x, y and z signs; corner 5 (binary 101) is (+x, -y,
		// +z).
		for (var corner = 0; corner < 8; corner++)
		{
			var point = box.center + Vector3.Scale(box.extents, new Vector3(
				(corner & 1) == 0 ? -1f : 1f,
				(corner & 2) == 0 ? -1f : 1f,
				(corner & 4) == 0 ? -1f : 1f));
			var y = world.MultiplyPoint3x4(point).y - baseY;
			low = Mathf.Min(low, y);
			high = Mathf.Max(high, y);
		}
	}

	/// <summary>
	/// Never edits the given mesh. It works on an instantiated copy of a readable mesh, or rebuilds
	/// one from disk vertices. Each vertex is lifted by its raise minus already and then passed to
	/// assign. It returns false when no vertex source or rebuilt mesh is available.
	/// </summary>
	private static bool KilnStretchMesh(Transform at, Mesh mesh, Action<Mesh> assign, float[] bands, float dH, float baseY, float already)
	{
		var source = mesh != null ? KilnVertices(mesh) : null;
		if (source == null) return false;
		var toWorld = at.localToWorldMatrix;
		var toLocal = at.worldToLocalMatrix;
		Vector3[] vertices;
		Mesh copy = null;
		if (ReferenceEquals(source, KilnReadableMark))
		{
			copy = UnityEngine.Object.Instantiate(mesh);
			copy.name = mesh.name;
			vertices = copy.vertices;
		}
		else
		{
			vertices = (Vector3[])source.V.Clone();
		}
		for (var i = 0; i < vertices.Length; i++)
		{
			var y = toWorld.MultiplyPoint3x4(vertices[i]).y - baseY;
			var lift = DomeRaise(bands, dH, y) - y - already;
			if (lift != 0f)
			{
				// MultiplyVector ignores translation and undoes rotation and scale; with a y scale
				// of 2, a world lift of 10 becomes a local lift of 5.
				vertices[i] += toLocal.MultiplyVector(new Vector3(0f, lift, 0f));
			}
		}
		if (copy == null)
		{
			var tree = new TreeMesh { Name = source.Name, V = vertices, N = source.N, T = source.T, C = source.C };
			for (var channel = 0; channel < 4; channel++) tree.Uv[channel] = source.Uv[channel];
			tree.Sub.AddRange(source.Sub);
			copy = ToTreeMesh(tree, mesh.name);
			if (copy == null) return false;
			assign(copy);
			return true;
		}
		copy.vertices = vertices;
		copy.RecalculateBounds();
		assign(copy);
		return true;
	}

	/// <summary>
	/// Moves and grows each day zone with the prefix, except the shaft and dome zones, by the shift
	/// and growth from ZoneSpan. The zone is moved without its children, and its bounds are
	/// re-centered on the moved transform.
	/// </summary>
	private static void KilnStretchZones(Transform root, float[] bands, float dH, float rootY, KilnReport report)
	{
		var zoneRoot = root.Find(KilnDayZonePath);
		var zones = new List<string>();
		if (zoneRoot != null)
		{
			foreach (var zone in zoneRoot.GetComponentsInChildren<SpecialDayZone>(true))
			{
				if (!zone.name.StartsWith(KilnDayZonePrefix, StringComparison.Ordinal)
						|| zone.name == "SpecialDay Volcano Shaft"
						|| zone.name == "SpecialDay Volcano Dome") continue;
				var at = zone.transform;
				var y = at.position.y - rootY;
				ZoneSpan(bands, dH, y, zone.bounds.size.y, out var shift, out var grow);
				if (shift == 0f && grow == 0f) continue;
				MoveKeepChildren(at, shift);
				zone.bounds = new Bounds(at.position, zone.bounds.size + new Vector3(0f, grow, 0f));
				// The outer bounds pad the new size by blendSize on every axis.
				zone.outerBounds = new Bounds(at.position, zone.bounds.size + Vector3.one * zone.blendSize);
				zones.Add(string.Format(CultureInfo.InvariantCulture, "'{0}' {1:0.0}-{2:0.0}", zone.name,
					y + shift - zone.bounds.size.y * 0.5f, y + shift + zone.bounds.size.y * 0.5f));
				report.Print.Add(zone.bounds.size);
			}
		}
		report.Zones = zones.Count > 0 ? "zones " + string.Join(", ", zones) : "zones none";
	}

	/// <summary>
	/// Returns NaN outside a chain build, for a transform under no Kiln root, or when that dome is
	/// not grown. Otherwise it returns the root's world y plus the raised level4Y.
	/// </summary>
	internal static float KilnZoneY(Transform under, float level4Y)
	{
		if (!FinalAscentBuilder.ChainBuild) return float.NaN;
		foreach (var place in FinalAscentChain.Instances)
		{
			if (place.Kind == ChainKind.Kiln && place.Root != null && under != null && under.IsChildOf(place.Root.transform))
			{
				return IsGrownDome(place) ? place.Root.transform.position.y + DomeRaise(place, level4Y) : float.NaN;
			}
		}
		return float.NaN;
	}

	/// <summary>
	/// Reuses or creates the KilnReachName child under the cone and its follower component, so
	/// repeated calls keep a single follower whose Rise is overwritten with dH.
	/// </summary>
	private static void KilnFollowSound(Transform root, float dH, KilnReport report)
	{
		var cone = root.Find(KilnConePath);
		if (cone == null)
		{
			report.Sound = "sound none";
			return;
		}
		var reach = cone.Find(KilnReachName);
		if (reach == null)
		{
			reach = new GameObject(KilnReachName).transform;
			reach.SetParent(cone, false);
		}
		var follower = reach.GetComponent<FinalAscentKilnReach>();
		if (follower == null) follower = reach.gameObject.AddComponent<FinalAscentKilnReach>();
		follower.Rise = dH;
		report.Sound = string.Format(CultureInfo.InvariantCulture, "sound climbs {0:0.0}", dH);
	}
}
