/*
 * Grows the Gloom swamp section of a chain along world z. Pure planners turn a growth length into
 * fence piece counts and offsets, spawn counts, a statue rectangle and field tiles, and
 * GloomSelfTest checks them on fixed numbers. Scene helpers act on a placed section's root: they
 * find nodes by path, add each path they cannot find to a caller's missing list, and move or scale
 * planes, water zones, fences, spawners and the statue. GloomStretchFloor registers a
 * GloomFloorJob per SwampMeshGen in GloomFloors, tied to the current _grownPlan. GloomFloor later
 * reads that job to raycast and build a longer heightmap, and GloomFloorLaid undoes the centre
 * shift or retiles UVs once a floor exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Photon.Pun;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent;

internal static partial class FinalAscentGrow
{
    /// <summary>
    /// Splits a positive growth into equal filler pieces no longer than pitch. The count is rounded
    /// up, so the pieces overlap by pitch - step. Example: growth 100 and pitch 30 give count 4,
    /// step 25 and overlap 5. When growth or pitch is not positive, no pieces are made and overlap
    /// reports how much a shrink removes, so -231 gives overlap 231 and 0 gives 0.
    /// </summary>
    internal static void GloomFencePlan(float growth, float pitch, out int count, out float step, out float overlap)
    {
        if (growth > 0f && pitch > 0f)
        {
            count = Mathf.CeilToInt(growth / pitch);
            step = growth / count;
            overlap = pitch - step;
        }
        else
        {
            count = 0;
            step = 0f;
            overlap = growth < 0f ? -growth : 0f;
        }
    }

    /// <summary>
    /// Maps two values in [0, 1) to outward offsets of 0.4 + h, which lie in [0.4, 1.4). For
    /// example, h0 0 gives start 0.4, and h1 0.5 gives end 0.9.
    /// </summary>
    internal static void GloomFenceSetOff(float h0, float h1, out float start, out float end)
    {
        start = 0.9f + 0.5f * (2f * h0 - 1f);
        end = 0.9f + 0.5f * (2f * h1 - 1f);
    }

    /// <summary>
    /// For positive growth, the result scales with growth alone, not with count plus growth, and is
    /// not capped. The self-test expects 8 for seven fires at +770. For shrinking, count is scaled
    /// by the remaining share of GloomWalk. Fires are lifted to at least 5, the result is never
    /// below shrunk, and it is never above count. For example, (3, -231, fires, 1) lifts the walk
    /// to 5 and is then capped back to 3.
    /// </summary>
    internal static int GloomRunCount(int count, float growth, bool fires, int shrunk)
    {
        if (growth > 0f)
        {
            return Mathf.RoundToInt(count * growth / GloomWalk);
        }

        int walk = Mathf.RoundToInt(count * (GloomWalk + growth) / GloomWalk);
        if (fires)
        {
            walk = Mathf.Max(walk, 5);
        }

        return Mathf.Min(count, Mathf.Max(shrunk, walk));
    }

    /// <summary>
    /// Returns the scale factor that makes a length cover length + growth, so 200 with growth 100
    /// gives 1.5. A zero, negative or NaN length yields 1, so nothing is scaled.
    /// </summary>
    internal static float GloomStretchRatio(float length, float growth)
    {
        if (!(length > 0f))
        {
            return 1f;
        }

        return (length + growth) / length;
    }

    /// <summary>
    /// Shrinking ignores the input and uses the fixed low rectangle. Otherwise the rectangle keeps
    /// its length and its centre moves by the full growth. The self-test's 1505-1753 becomes centre
    /// 1629 + growth and length 248.
    /// </summary>
    internal static void GloomStatueRect(float from, float to, float growth, out float centre, out float length)
    {
        if (growth < 0f)
        {
            centre = GloomStatueLowCentre;
            length = GloomStatueLowLength;
            return;
        }

        centre = (from + to) * 0.5f + growth;
        length = to - from;
    }

    /// <summary>
    /// Growth goes to FieldPlan. Shrinking adds at most one shrink tile, and only when
    /// GloomShrinkLoss reports a positive loss. Otherwise the list stays empty.
    /// </summary>
    internal static List<LineTile> GloomFieldPlan(float from, float to, float growth, int count)
    {
        if (growth > 0f)
        {
            return FieldPlan(from, to, growth, count);
        }

        List<LineTile> tiles = [];
        float loss = GloomShrinkLoss(from, to, GloomCut, growth);
        if (loss > 0f)
        {
            tiles.Add(FieldShrinkPlan(from, to, loss, count));
        }

        return tiles;
    }

    /// <summary>
    /// Each check adds one line that starts with "ok   " or "FAIL ". The fence, statue and blur
    /// checks are each folded into a single bool, so one failing case marks the whole line.
    /// </summary>
    internal static List<string> GloomSelfTest()
    {
        List<string> lines = [];
        void Check(string what, bool ok) => lines.Add((ok ? "ok   " : "FAIL ") + what);

        bool fences = true;
        // For every sampled level, the pieces must add up to the growth within HullTeeReach, and
        // the overlap must stay in [0, pitch).
        foreach (int level in new[] { GiantFrom, 300, RestFrom, 500 })
        {
            float growth = PlanOf(ChainKind.Gloom).Growth[level].z;
            GloomFencePlan(growth, GloomFencePitch, out int count, out float step, out float overlap);
            fences &= count >= 1 && Mathf.Abs(count * step - growth) < HullTeeReach && overlap >= 0f && overlap < GloomFencePitch && step > 0f;
        }

        GloomFencePlan(-231f, GloomFencePitch, out int shrunkCount, out _, out float shrunkOverlap);
        fences &= shrunkCount == 0 && shrunkOverlap == 231f;
        // Sweeps mirrored h0 and h1 pairs across [0, 1) to confirm both offsets stay outward and
        // bounded.
        for (float s = 0f; s < 1f; s += HullTeeReach)
        {
            GloomFenceSetOff(s, 1f - s, out float start, out float end);
            fences &= start > 0.3f && end > 0.3f && start <= 1.4f && end <= 1.4f;
        }

        Check("Gloom fences unscaled: fillers cover the growth, joins overlap less than a piece, set-off always outward", fences);
        // Each case traces GloomRunCount by hand. For example, (4, -231, false, 4) returns 4
        // because shrunk wins over the smaller walk and count caps it.
        Check("Gloom run counts: 7 spirit fires keep 5 at 70 %, +8 per +100 %; supply follows the walk, never above vanilla", GloomRunCount(7, -231f, true, 3) == 5 && GloomRunCount(7, 770f, true, 0) == 8 && GloomRunCount(4, -231f, false, 1) == 3 && GloomRunCount(4, -231f, false, 4) == 4 && GloomRunCount(3, -231f, true, 1) == 3 && GloomRunCount(10, 3080f, false, 0) == 44);

        bool statue = true;
        foreach (int level in new[] { GiantFrom, 300, RestFrom, 500 })
        {
            float growth = PlanOf(ChainKind.Gloom).Growth[level].z;
            GloomStatueRect(1505f, 1753f, growth, out float centre, out float length);
            // The statue's far edge must keep the same 225.6 gap to the swamp end, which is 1978.6
            // plus the growth.
            statue &= growth > 0f && Mathf.Abs(centre - (1629f + growth)) < HullTeeReach && length == 248f && Mathf.Abs(1978.6f + growth - (centre + length * 0.5f) - 225.59998f) < HullTeeReach;
        }

        GloomStatueRect(1505f, 1753f, -231f, out float lowCentre, out float lowLength);
        Check("Gloom statue rectangle keeps vanilla's distance to the grown swamp's end, 70 % keeps its fixed spot", statue && lowCentre == GloomStatueLowCentre && lowLength == GloomStatueLowLength);

        // The flat field must stay flat after two blur passes. A 25 spike blurred once with radius
        // 1 spreads evenly as 25 / 9 over its 3 x 3 neighbourhood, and cells two rows away stay 0.
        float[,] flat = new float[7, 4];
        float[,] spike = new float[9, 5];
        for (int i = 0; i < 7; i++)
        {
            for (int j = 0; j < 4; j++)
            {
                flat[i, j] = TongueProbeStep;
            }
        }

        spike[4, 2] = 25f;
        GloomBlur(flat, 1, 2);
        GloomBlur(spike, 1, 1);
        bool blur = Mathf.Abs(flat[0, 0] - TongueProbeStep) < 1e-05f && Mathf.Abs(flat[6, 3] - TongueProbeStep) < 1e-05f && Mathf.Abs(spike[4, 2] - 2.7777777f) < 1e-05f && Mathf.Abs(spike[3, 1] - 2.7777777f) < 1e-05f && spike[2, 2] == 0f;
        Check("Gloom floor blur (vanilla's box blur) keeps flat ground and spreads a peak over 3 x 3 on rectangles", blur);
        return lines;
    }

    /// <summary>
    /// Returns null when either the node or the component is absent, and records the path in
    /// missing in both cases.
    /// </summary>
    private static T GloomFind<T>(Transform root, string path, List<string> missing) where T : Component
    {
        Transform node = root.Find(path);
        T found = node != null ? node.GetComponent<T>() : null;
        if (found == null)
        {
            missing.Add(path);
        }

        return found;
    }

    /// <summary>
    /// Projects the spawner's local area onto world z, using both of its axes so a rotated area
    /// still measures correctly. Example: area (10, 40) with up along z gives a half of 20, so the
    /// result is position.z ± 20. The result is (near z, far z).
    /// </summary>
    private static Vector2 GloomRectOf(PropSpawner spawner)
    {
        Transform t = spawner.transform;
        float half = 0.5f * (spawner.area.y * Mathf.Abs(t.up.z) + spawner.area.x * Mathf.Abs(t.right.z));
        return new Vector2(t.position.z - half, t.position.z + half);
    }

    /// <summary>
    /// Prepares a grown floor without building it. The generator's transform is moved by the centre
    /// shift, and the collider gets a flat quad spanning the placeholder half plus shift either
    /// side of the moved centre; GloomFloorBuild later replaces that quad with the generated mesh.
    /// The job is stored for GloomFloor to find.
    /// </summary>
    private static string GloomStretchFloor(ChainInstance place, Transform root, float growth, List<string> missing, ref uint print)
    {
        SwampMeshGen gen = GloomFind<SwampMeshGen>(root, GloomGroundPath, missing);
        if (gen == null)
        {
            return "no floor";
        }

        int rows = GloomFloorRows(gen.resolution, gen.cellSize, growth);
        float shift = GloomFloorShift(gen.resolution, rows, gen.cellSize);
        gen.transform.position += new Vector3(0f, 0f, shift);
        MeshCollider col = gen.GetComponent<MeshCollider>();
        if (col != null)
        {
            col.sharedMesh = GloomPlaceholder(GloomPlaceholderHalf, GloomPlaceholderHalf + shift, GloomPlaceholderY);
        }
        else
        {
            missing.Add(GloomGroundPath + " collider");
        }

        int printInt = FinalAscentGeneration.StableHash(root.name + "|floor");
        // Two 10-bit fields of a stable hash of the root name become the Perlin offset, so the
        // same root name always gets the same floor bumps.
        Vector2 noise = new(((printInt & 1023) * 0.731f), (((printInt >> 10) & 1023) * 0.731f));
        List<SwampMeshGen> prune = [];
        // Entries whose generator was destroyed, or that belong to an older plan, are collected
        // first and removed afterwards. Removing them inside the foreach would invalidate the
        // dictionary enumerator.
        foreach (KeyValuePair<SwampMeshGen, GloomFloorJob> pair in GloomFloors)
        {
            if (pair.Key == null || !ReferenceEquals(pair.Value.Plan, _grownPlan))
            {
                prune.Add(pair.Key);
            }
        }

        foreach (SwampMeshGen dead in prune)
        {
            GloomFloors.Remove(dead);
        }

        GloomFloors[gen] = new GloomFloorJob { Plan = _grownPlan, Place = place, Rows = rows, Noise = noise, Shift = shift };
        print = Print(print, rows, gen.resolution, shift);
        return string.Format("floor {0} x {1} rows (centre {2:+0.00;-0.00})", rows, gen.resolution, shift);
    }

    /// <summary>
    /// Builds a four-vertex, two-triangle flat quad at height y, centred on the local origin.
    /// </summary>
    private static Mesh GloomPlaceholder(float halfX, float halfZ, float y)
    {
        Mesh mesh = new() { name = "TFA_GloomFloorPlaceholder" };
        mesh.vertices = [new Vector3(-halfX, y, -halfZ), new Vector3(halfX, y, -halfZ), new Vector3(-halfX, y, halfZ), new Vector3(halfX, y, halfZ)];
        mesh.triangles = [0, 2, 1, 1, 2, 3];
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// The plane length is taken as ten units times the world z scale, the size of Unity's built-in
    /// plane. The centre moves forward by half the growth and the z scale grows by the ratio, so
    /// the near end stays and the far end moves by growth. Example: position 1000, length 200 and
    /// growth 100 give a new centre of 1050, a ratio of 1.5 and a returned far end of 1200. NaN
    /// signals a missing plane or zero length.
    /// </summary>
    private static float GloomExtendPlane(Transform root, string path, float growth, bool water, List<string> missing)
    {
        Transform plane = root.Find(path);
        if (plane == null)
        {
            missing.Add(path);
            return float.NaN;
        }

        float length = Mathf.Abs(plane.lossyScale.z) * 10f;
        if (!(length > 0f))
        {
            return float.NaN;
        }

        float div = GloomStretchRatio(length, growth);
        plane.position += new Vector3(0f, 0f, growth * 0.5f);
        plane.localScale = new Vector3(plane.localScale.x, plane.localScale.y, plane.localScale.z * div);
        if (water)
        {
            // Water bounds are scaled in size only, by the same ratio, and their centres are left
            // as they were.
            foreach (WaterZone zone in plane.GetComponentsInChildren<WaterZone>(includeInactive: true))
            {
                Bounds b = zone.zoneBounds;
                b.size = new Vector3(b.size.x, b.size.y, b.size.z * div);
                zone.zoneBounds = b;
            }
        }

        float printed = plane.position.z + (length + growth) * 0.5f;
        return printed;
    }

    /// <summary>
    /// The copy goes under the same parent at the end of the sibling list. Its name carries "~j",
    /// which GloomListUnclassified skips. It sits ahead of the front piece in z and then gets its
    /// own outward offset and yaw.
    /// </summary>
    private static void GloomFenceCopy(Transform root, Transform front, int j, float ahead, float length)
    {
        GameObject copy = UnityEngine.Object.Instantiate(front.gameObject, front.parent, false);
        copy.name = "TFA_GloomFence~" + j.ToString(CultureInfo.InvariantCulture);
        copy.transform.SetAsLastSibling();
        copy.transform.position = front.position + new Vector3(0f, 0f, ahead);
        copy.transform.localScale = front.localScale;
        GloomFenceSetOff(root, copy.transform, j, length);

        // Clear is called on every LevelGenStep in the copy, including inactive ones.
        foreach (LevelGenStep step in copy.GetComponentsInChildren<LevelGenStep>(true))
        {
            step.Clear();
        }

        // Zeroing sceneViewId keeps the copies from carrying the front piece's PUN scene view IDs.
        foreach (PhotonView view in copy.GetComponentsInChildren<PhotonView>(true))
        {
            view.sceneViewId = 0;
        }
    }

    /// <summary>
    /// Pieces at least 8 units right of the root in x go to +x and all others go to -x. Two 16-bit
    /// slices of a hash of the parent name and j pick the offsets, so a given piece index always
    /// gets the same set-off.
    /// </summary>
    private static void GloomFenceSetOff(Transform root, Transform piece, int j, float length)
    {
        float side = piece.position.x - root.position.x >= 8f ? 1f : -1f;
        int h = FinalAscentGeneration.StableHash(piece.parent.name + "|fence|" + j.ToString(CultureInfo.InvariantCulture));
        GloomFenceSetOff((h & 0xFFFF) / 65536f, ((h >> RestStepTemplates) & 0xFFFF) / 65536f, out float start, out float end);
        piece.position += new Vector3(side * start, 0f, 0f);
        // Turns the change in offset along the piece into a yaw, treating (end - start) / length
        // as radians. Example: start 0.5, end 1.0 and length 20 give 0.025 rad, about 1.43
        // degrees. Premultiplying applies the yaw about world up.
        float rot = side * (end - start) / length * Mathf.Rad2Deg;
        piece.rotation = Quaternion.AngleAxis(rot, Vector3.up) * piece.rotation;
    }

    private static bool GloomRunField(Transform root, PropSpawner spawner, out bool fires)
    {
        // fires is set regardless of the return value, so it is true for the fires spawner even if
        // that spawner is not in GloomRunFields.
        fires = spawner.transform == root.Find(GloomFiresPath);
        foreach (string candidate in GloomRunFields)
        {
            if (spawner.transform == root.Find(candidate))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Each tile gets the difference of the rounded running totals, so the parts always add up to
    /// total. Example: total 5 over 3 tiles gives cumulative 2, 3 and 5, so the tiles get 2, 1 and
    /// 2. An empty list sets nothing.
    /// </summary>
    private static void GloomRunTiles(List<PropSpawner> made, int total)
    {
        for (int j = 1; j <= made.Count; j++)
        {
            int part = Mathf.RoundToInt(total * (float)j / made.Count) - Mathf.RoundToInt(total * (float)(j - 1) / made.Count);
            SetCount(made[j - 1], part);
        }
    }

    private static int GloomSum(List<PropSpawner> made)
    {
        int sum = 0;
        foreach (PropSpawner tile in made)
        {
            sum += tile.nrOfSpawns;
        }

        return sum;
    }

    /// <summary>
    /// DestroyImmediate removes every FogSafeZoneManager on the tile at once, and the return value
    /// tells the caller how many were removed.
    /// </summary>
    private static int GloomStripSafeZones(PropSpawner tile)
    {
        int count = 0;
        foreach (Peak.FogSafeZoneManager dense in tile.GetComponents<Peak.FogSafeZoneManager>())
        {
            UnityEngine.Object.DestroyImmediate(dense);
            count++;
        }

        return count;
    }

    /// <summary>
    /// The world rectangle is made relative to the root before planning and made absolute again
    /// when the statue is moved. The spawn area's y is divided by axisZ only when the statue's up
    /// axis mostly points along z; otherwise the length is used unchanged.
    /// </summary>
    private static string GloomStretchStatue(ChainInstance place, PropSpawner statue, Vector2 rect, float rootZ, float growth, ref uint print)
    {
        if (statue == null)
        {
            return "no statue";
        }

        GloomStatueRect(rect.x - rootZ, rect.y - rootZ, growth, out float centre, out float length);
        float axisZ = Mathf.Abs(statue.transform.up.z);
        Move(place, statue.transform, new Vector3(0f, 0f, rootZ + centre - statue.transform.position.z), true);
        statue.area = new Vector2(statue.area.x, axisZ > 0.5f ? length / axisZ : length);
        print = Print(print, centre, length);
        return string.Format("statue {0:F0}-{1:F0}", centre - length * 0.5f, centre + length * 0.5f);
    }

    /// <summary>
    /// Finds the farthest world z reached by the ramp and final rock meshes. All eight bounds
    /// corners of each MeshFilter, inactive ones included, are transformed, so rotation and scale
    /// count. The far edge of the small-rock spawner is then included as well. The result is
    /// float.MinValue when none of these nodes or meshes exist.
    /// </summary>
    private static float GloomMeasureFront(Transform root)
    {
        float ramp = float.MinValue;
        List<Transform> statics = [];
        foreach (string path in new[] { "Swamp_Segment/Ramp In", "Swamp_Segment/RockFinalSmall" })
        {
            Transform node = root.Find(path);
            if (node != null)
            {
                statics.Add(node);
            }
        }

        foreach (Transform node in statics)
        {
            foreach (MeshFilter filter in node.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null)
                {
                    continue;
                }

                Bounds b = filter.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    ramp = Mathf.Max(ramp, filter.transform.TransformPoint(corner).z);
                }
            }
        }

        Transform bag = root.Find("Swamp_Segment/Small Rocks (1)");
        PropSpawner small = bag != null ? bag.GetComponent<PropSpawner>() : null;
        return small != null ? Mathf.Max(ramp, GloomRectOf(small).y) : ramp;
    }

    /// <summary>
    /// Only direct children of the root and of four sub-parents are checked, so deeper nodes are
    /// never reported. Names containing '~' or starting with FA_ or TFA_ are treated as already
    /// handled. Unknown paths are only logged at detail level.
    /// </summary>
    private static void GloomListUnclassified(ChainInstance place, Transform root)
    {
        HashSet<string> known = new(GloomBackParts);
        known.UnionWith(GloomFields);
        known.UnionWith(GloomFenceSides);
        known.UnionWith(new[] { "Swamp_Segment", GloomStatuePath, GloomGroundPath, GloomSleepPath, GloomReverbPath, "Swamp_Segment/Misc", "Swamp_Segment/Props", "Swamp_Segment/Rocks", "Swamp_Segment/Ramp In", "Swamp_Segment/RockFinalSmall", "Swamp_Segment/Small Rocks (1)", "Swamp_Segment/Raven Particles", "Swamp_Segment/Props/Mangrove (1)", "Swamp_Segment/Props/Walls", "Swamp_Segment/Props/Lights", GloomWaterPath, GloomPlanePath, GloomGhostBallPath });
        List<string> unknown = [];
        foreach (string parentPath in new[] { "", "Swamp_Segment", "Swamp_Segment/Props", "Swamp_Segment/Rocks", "Swamp_Segment/Misc" })
        {
            Transform parent = parentPath.Length == 0 ? root : root.Find(parentPath);
            if (parent == null)
            {
                continue;
            }

            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                string path = parentPath.Length == 0 ? child.name : parentPath + "/" + child.name;
                if (!known.Contains(path) && child.name.IndexOf('~') < 0 && !child.name.StartsWith("FA_", StringComparison.Ordinal) && !child.name.StartsWith("TFA_", StringComparison.Ordinal))
                {
                    unknown.Add(path);
                }
            }
        }

        if (unknown.Count > 0)
        {
            Plugin.Detail(string.Format("{0}   Grow Gloom slot {1}: unclassified (front) - {2}.", Tag, place.Index + 1, string.Join(", ", unknown)));
        }
    }

    /// <summary>
    /// Builds the grown floor for a generator that has a job under the current plan. False is
    /// returned when there is no such job, when the HeightmapMesh is absent, when the resolution is
    /// below 2, or when the build throws; the error logs call that case the vanilla square floor. A
    /// caught exception is logged in full and never propagates.
    /// </summary>
    internal static bool GloomFloor(SwampMeshGen gen)
    {
        if (gen == null || GloomFloors.Count == 0 || _grownPlan == null || !GloomFloors.TryGetValue(gen, out GloomFloorJob job) || !ReferenceEquals(job.Plan, _grownPlan))
        {
            return false;
        }

        HeightmapMesh mesh = gen.GetComponent<HeightmapMesh>();
        if (mesh == null || gen.resolution < 2)
        {
            Plugin.Log.LogError(string.Format("{0} Grow Gloom slot {1}: floor generator incomplete (mesh {2}, resolution {3}) - vanilla square floor.", Tag, job.Place.Index + 1, mesh != null, gen.resolution));
            return false;
        }

        try
        {
            GloomFloorBuild(gen, mesh, job);
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError(string.Format("{0} Grow Gloom slot {1}: floor generator failed - vanilla square floor: {2}", Tag, job.Place.Index + 1, e));
            return false;
        }
    }

    /// <summary>
    /// Separable box blur done in place with clamp-to-edge sampling. Each iteration blurs rows into
    /// tmp and then columns back into data. Sliding sums make each pass cost linear time in the
    /// grid size, whatever the radius. Radius 0 leaves the data unchanged.
    /// </summary>
    internal static void GloomBlur(float[,] data, int radius, int iterations)
    {
        int n = data.GetLength(0);
        int m = data.GetLength(1);
        float[,] tmp = new float[n, m];
        int diameter = 2 * radius + 1;
        for (int it = 0; it < iterations; it++)
        {
            for (int i = 0; i < n; i++)
            {
                float sum = 0f;
                // Seeds the window centred on column 0, where clamping repeats the first column
                // for offsets below zero.
                for (int x = -radius; x <= radius; x++)
                {
                    sum += data[i, Mathf.Clamp(x, 0, m - 1)];
                }

                for (int j = 0; j < m; j++)
                {
                    tmp[i, j] = sum / diameter;
                    int lo = j - radius;
                    int hi = j + radius + 1;
                    // Sliding the window subtracts the value leaving on the left and adds the
                    // value entering on the right. Indices past either edge read the edge value,
                    // matching the clamped seed.
                    sum -= lo >= 0 && lo < m ? data[i, lo] : (lo >= 0 ? data[i, m - 1] : data[i, 0]);
                    sum += hi >= 0 && hi < m ? data[i, hi] : (hi >= 0 ? data[i, m - 1] : data[i, 0]);
                }
            }

            for (int j = 0; j < m; j++)
            {
                float sum = 0f;
                for (int y = -radius; y <= radius; y++)
                {
                    sum += tmp[Mathf.Clamp(y, 0, n - 1), j];
                }

                for (int i = 0; i < n; i++)
                {
                    data[i, j] = sum / diameter;
                    int lo = i - radius;
                    int hi = i + radius + 1;
                    sum -= lo >= 0 && lo < n ? tmp[lo, j] : (lo >= 0 ? tmp[n - 1, j] : tmp[0, j]);
                    sum += hi >= 0 && hi < n ? tmp[hi, j] : (hi >= 0 ? tmp[n - 1, j] : tmp[0, j]);
                }
            }
        }
    }

    /// <summary>
    /// Runs after a floor of rows x cols exists. If a square floor was laid for a grown job that
    /// expected a different row count, the centre shift is undone once, and the Restored flag stops
    /// it from being undone twice. UVs are only retiled for non-square grids whose vertex count
    /// matches rows x cols.
    /// </summary>
    internal static void GloomFloorLaid(SwampMeshGen gen, HeightmapMesh mesh, int rows, int cols)
    {
        GloomFloors.TryGetValue(gen, out GloomFloorJob job);
        bool grown = job != null && ReferenceEquals(job.Plan, _grownPlan);
        if (grown && rows == cols && job.Rows != rows && !job.Restored)
        {
            job.Restored = true;
            gen.transform.position -= new Vector3(0f, 0f, job.Shift);
            Plugin.Log.LogWarning(string.Format("{0} Grow Gloom slot {1}: a square floor was laid instead of {2} rows - centre moved back by {3:F1}, the extension has no swamp floor.", Tag, job.Place.Index + 1, job.Rows, job.Shift));
        }

        if (rows == cols || cols < 2 || rows < 2)
        {
            return;
        }

        MeshFilter filter = mesh.GetComponent<MeshFilter>();
        Mesh m = filter != null ? filter.sharedMesh : null;
        Renderer ren = mesh.GetComponent<Renderer>();
        Material mat = ren != null ? ren.sharedMaterial : null;
        if (m == null || m.vertexCount != rows * cols || mat == null)
        {
            return;
        }

        // Each material is checked once and cached. UVs tile only when no texture clamps in V,
        // because with a clamped texture the repeated V past 1 would smear the edge texels.
        if (!GloomUvTiles.TryGetValue(mat, out bool tiles))
        {
            string blocking = null;
            foreach (int id in mat.GetTexturePropertyNameIDs())
            {
                Texture tex = mat.GetTexture(id);
                if (tex != null && tex.wrapModeV != TextureWrapMode.Repeat && tex.wrapModeV != TextureWrapMode.Mirror)
                {
                    blocking = tex.name;
                    break;
                }
            }

            tiles = blocking == null;
            GloomUvTiles[mat] = tiles;
            Plugin.Log.LogInfo("[FinalAscent] Grow Gloom floor material '" + mat.name + "' (shader '" + (mat.shader != null ? mat.shader.name : "?") + "'): " + (tiles ? "UV per cell along the length." : "texture '" + blocking + "' clamps - UV stays stretched over the length."));
        }

        if (!tiles)
        {
            return;
        }

        // Cells use the same UV step in both directions, so V runs past 1 along the length.
        // Example: 50 columns and 150 rows give a step of 1/49 and a final V of 149/49, about
        // 3.04. Vertices are taken to be in row-major order.
        Vector2[] uv = new Vector2[rows * cols];
        float step = 1f / (cols - 1);
        for (int i = 0; i < rows; i++)
        {
            for (int j = 0; j < cols; j++)
            {
                uv[i * cols + j] = new Vector2(j * step, i * step);
            }
        }

        m.SetUVs(0, uv);
    }

    /// <summary>
    /// Rebuilds the heightmap with job.Rows rows and the generator's column count. The steps run in
    /// order: raycast, optional clamp, seeded Perlin, blur, then unseeded post-Perlin, offset and
    /// scale. Noise added before the blur is smoothed by it, and noise added afterwards is not.
    /// </summary>
    private static void GloomFloorBuild(SwampMeshGen gen, HeightmapMesh mesh, GloomFloorJob job)
    {
        int cols = gen.resolution;
        int rows = job.Rows;
        float cell = gen.cellSize;
        mesh.cellSize = cell;
        mesh.center = gen.center;
        float[,] heights = new float[rows, cols];
        // With center set, the grid is centred on the transform in both x and z; otherwise it
        // starts at the transform.
        Vector3 origin = gen.center ? new Vector3(-(cols - 1) * cell * 0.5f, 0f, -(rows - 1) * cell * 0.5f) : Vector3.zero;
        Vector3 position = gen.transform.position;
        for (int i = 0; i < rows; i++)
        {
            for (int j = 0; j < cols; j++)
            {
                Vector3 from = position + origin + new Vector3(j * cell, 0f, i * cell);
                // Heights are relative to the transform's y. A ray that hits nothing gets
                // -maxRaycastLength.
                heights[i, j] = Physics.Raycast(new Ray(from, Vector3.down), out RaycastHit hit, gen.maxRaycastLength, gen.layerMask, gen.triggerInteraction) ? hit.point.y - position.y : -gen.maxRaycastLength;
            }
        }

        if (gen.clampHeights)
        {
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    heights[i, j] = Mathf.Clamp(heights[i, j], gen.minHeight, gen.maxHeight);
                }
            }
        }

        for (int i = 0; i < rows; i++)
        {
            for (int j = 0; j < cols; j++)
            {
                heights[i, j] += Mathf.PerlinNoise(j * gen.perlinScale + job.Noise.x, i * gen.perlinScale + job.Noise.y) * gen.perlinAmount - gen.perlinAmount / 2f;
            }
        }

        if (gen.blurIterations > 0 && gen.blurRadius > 0)
        {
            GloomBlur(heights, gen.blurRadius, gen.blurIterations);
        }

        for (int i = 0; i < rows; i++)
        {
            for (int j = 0; j < cols; j++)
            {
                heights[i, j] += Mathf.PerlinNoise(j * gen.postPerlinScale, i * gen.postPerlinScale) * gen.postPerlinAmount - gen.postPerlinAmount / 2f;
                heights[i, j] += gen.heightOffset;
                heights[i, j] *= gen.heightScale;
            }
        }

        mesh.Generate(heights);
        MeshFilter filter = gen.GetComponent<MeshFilter>();
        MeshCollider col = gen.GetComponent<MeshCollider>();
        if (col != null && filter != null)
        {
            // Clearing the collider first makes the assignment count as a change even when the
            // filter still holds the same Mesh object.
            col.sharedMesh = null;
            col.sharedMesh = filter.sharedMesh;
        }

        // The logged z range is the grid's near and far edge, which coincide when the grid is not
        // centred.
        Plugin.Log.LogInfo(string.Format("{0} Grow Gloom slot {1} host floor: generated {2} x {3}, z {4:F1}-{5:F1}.", Tag, job.Place.Index + 1, rows, cols, position.z + origin.z, position.z - origin.z));
    }

    /// <summary>
    /// Calls KilnPairFalls only for Kiln places that are not solo, have positive Grow.y, have a
    /// root, and have no ModId.
    /// </summary>
    internal static void KilnHostBeforePack()
    {
        foreach (ChainInstance place in FinalAscentChain.Instances)
        {
            if (place.Kind == ChainKind.Kiln && !place.Solo && place.Grow.y > 0f && place.Root != null && place.ModId == null)
            {
                FinalAscentSolo.KilnPairFalls(place);
            }
        }
    }

    /// <summary>
    /// The salt depends only on the place's index, so the same slot always gets the same salt.
    /// </summary>
    private static uint KilnSalt(ChainInstance place)
    {
        return FinalAscentSummitScree.Mix(KilnReliefSalt, (uint)place.Index, 2654435769u);
    }
}
