/*
 * Checks whether the central shaft of each volcano segment lets a falling sphere through, and if
 * not, destroys spawned props in a tube along the shaft and checks again. KeepOpen picks one
 * spawner line per segment as the axis. KeepOpenAt builds a Shaft from that axis: center,
 * direction, half height extended by '~' tiles, a floor found by raycast, and wall colliders to
 * ignore. Pour then runs a top-down flood fill of sphere probes. An open or unclear first result
 * is only logged, while a closed one leads to Drill and a second Pour. Heights are distances along
 * the axis from the shaft center.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent;

internal static class FinalAscentKilnShaft
{
    private const string Tag = "[FinalAscent]";

    private const string Segment = "Volcano_Segment";

    /// <summary>
    /// Radius of the drill capsule in world units; unlike the drop sizes, it is not converted from
    /// meters.
    /// </summary>
    private const float Radius = 2.5f;

    /// <summary>
    /// Least clearance Bottom keeps above the floor, so probes and drilling stop short of it.
    /// </summary>
    private const float FloorKeep = 6f;

    /// <summary>
    /// Drop radius in meters used for the open/closed verdict; Pour converts it to units.
    /// </summary>
    private const float DropMeters = 3f;

    /// <summary>
    /// Resolution and upper limit, in meters, of Widest's search over drop radii.
    /// </summary>
    private const float MeasureStep = 0.5f;

    private const float MeasureMost = 12f;

    /// <summary>
    /// Grid spacing of the flood fill in units, both sideways and between levels.
    /// </summary>
    private const float Step = 2f;

    /// <summary>
    /// Sideways limit of the grid: 70 / 2 gives 35 cells each way, a 71 by 71 layer.
    /// </summary>
    private const float Reach = 70f;

    /// <summary>
    /// Radius of the starting disc on the top level: 20 / 2 gives 10 cells.
    /// </summary>
    private const float PourReach = 20f;

    /// <summary>
    /// Radius around the axis on the lowest level that counts as arriving (25 cells); also the
    /// extra downward length of the floor raycast.
    /// </summary>
    private const float GoalReach = 50f;

    /// <summary>
    /// Probes between calls to FinalAscentKeepAlive.Tick during a long fill.
    /// </summary>
    private const int KeepAliveProbes = 16384;

    /// <summary>
    /// Default probe limit per Pour; Grown scales it up for extended shafts.
    /// </summary>
    internal const int Budget = 400000;

    internal static void KeepOpen(PropGrouper grouper)
    {
        List<PropSpawner_Line> axes = Axes(grouper);

        if (axes.Count == 0)
        {
            Plugin.Log.LogWarning(Tag + " Kiln shaft: no axis found - not checked.");
            return;
        }

        foreach (PropSpawner_Line axis in axes)
        {
            KeepOpenAt(axis);
        }
    }

    private static void KeepOpenAt(PropSpawner_Line axis)
    {
        // The axis line's parent, the 'Middle' object: only props spawned under it can be drilled,
        // and the floor raycast ignores them.
        Transform middle = axis.transform.parent;
        Shaft shaft = new Shaft
        {
            Center = axis.transform.position,
            Up = axis.transform.up,
            Half = axis.height * 0.5f,
            Walls = Walls(),
        };

        // Grown must run before Floor, because it may move the center and enlarge the half height
        // the floor raycast starts from.
        string axisSize = Grown(axis, shaft);
        shaft.Floor = Floor(shaft.Center, shaft.Up, shaft.Half, middle, out string floorHit);
        string region = string.Format("axis '{0}'{1}, floor at {2:0} ('{3}'), top at {4:0} ", axis.name, axisSize, shaft.Floor, floorHit, shaft.Half)
            + "(heights from shaft center)";
        // The stopwatch covers the optional Widest search, and when drilling, both pours and the
        // drilling, so the logged time is the whole check.
        Stopwatch watch = Stopwatch.StartNew();

        bool? before = Pour(shaft, DropMeters, out int before2, out float beforeStuck);

        if (before == true)
        {
            // Widest runs several more pours, so it is only done while diagnosing.
            string tower = Plugin.Diagnosing ? Widest(shaft) + " " : "";

            Plugin.Log.LogInfo(
                string.Format("{0} Kiln shaft open: drop {1:0.#} m arrived at the bottom after {2} probes - {3}. ", Tag, DropMeters, before2, region)
                + string.Format("{0}({1} ms). Nothing drilled.", tower, watch.ElapsedMilliseconds));
            return;
        }

        if (before == null)
        {
            Plugin.Log.LogWarning(
                string.Format("{0} Kiln shaft unclear: probe budget exhausted ({1}) - {2}. Nothing drilled.", Tag, before2, region));
            return;
        }

        // Drilling starts at the bottom a Radius-sized drop would use, so the floor clearance is
        // kept; Bottom clamps it to the shaft's lower end.
        float bottom = Bottom(shaft, Radius);
        int drilled = Drill(shaft.Center, shaft.Up, bottom, shaft.Half, middle, out string remaining);

        // The second Pour reuses the same Shaft, including its budget and wall set.
        bool? after = Pour(shaft, DropMeters, out int after2, out float stuck);
        string verdict = after == true ? "now open" : after == false ? string.Format("STILL CLOSED (stuck at {0:0})", stuck) : "unclear afterwards";
        string message = string.Format("{0} Kiln shaft was closed: drop {1:0.#} m got stuck after {2} probes at height ", Tag, DropMeters, before2)
            + string.Format(
                "{0:0} - {1}. Drilled from {2:0}: {3} rock(s) {4}. Probe afterwards: {5} ",
                beforeStuck,
                region,
                bottom,
                drilled,
                remaining,
                verdict)
            + string.Format("({0} probes, {1} ms).", after2, watch.ElapsedMilliseconds);

        if (after == true)
        {
            Plugin.Log.LogInfo(message);
        }
        else
        {
            Plugin.Log.LogWarning(message);
        }
    }

    /// <summary>
    /// Per-axis state shared by all pours of one check; every height is measured along Up from
    /// Center.
    /// </summary>
    private sealed class Shaft
    {
        internal Vector3 Center;

        internal Vector3 Up;

        internal float Half;

        internal float Floor;

        /// <summary>
        /// Colliders of the segment walls, which probes may overlap without being blocked.
        /// </summary>
        internal HashSet<Collider> Walls;

        /// <summary>
        /// Probe limit per Pour, raised by Grown.
        /// </summary>
        internal int Budget = FinalAscentKilnShaft.Budget;
    }

    private static string Grown(PropSpawner_Line axis, Shaft shaft)
    {
        // Sibling lines named '<axis>~...' extend the shaft; the probe budget grows with it.
        float low = -shaft.Half;
        float high = shaft.Half;
        int pieces = 0;

        foreach (Transform child in axis.transform.parent)
        {
            PropSpawner_Line other = child.GetComponent<PropSpawner_Line>();

            if (other == null || other == axis || !other.name.StartsWith(axis.name + "~", StringComparison.Ordinal))
            {
                continue;
            }

            // Position of the tile's center along the axis, relative to the axis line's own
            // center.
            float along = Vector3.Dot(other.transform.position - axis.transform.position, shaft.Up);

            low = Mathf.Min(low, along - other.height * 0.5f);
            high = Mathf.Max(high, along + other.height * 0.5f);
            pieces++;
        }

        if (pieces == 0)
        {
            return "";
        }

        float half = (high - low) * 0.5f;

        // Example: an axis of height 100 (Half 50) and one tile centered 100 higher with height
        // 100 give low -50 and high 150. That makes half 100, budget 800000, and moves the center
        // 50 up.
        shaft.Budget = Mathf.CeilToInt(Budget * Mathf.Max(1f, half / shaft.Half));
        shaft.Center = axis.transform.position + shaft.Up * ((low + high) * 0.5f);
        shaft.Half = half;
        return string.Format(" with {0} tile(s) over {1:0} (budget {2})", pieces, high - low, shaft.Budget);
    }

    private static string Widest(Shaft shaft)
    {
        // Binary search over the drop radius for the narrowest point of the shaft.
        if (Pour(shaft, MeasureMost, out int _, out float _) == true)
        {
            return string.Format("Narrowest point: even drops of {0:0} m radius get through", MeasureMost);
        }

        float lowMeters = DropMeters;
        float highMeters = MeasureMost;
        float limit = float.NaN;
        bool ran = false;

        // Stops once the bracket is one step wide; the midpoint is snapped to a multiple of
        // MeasureStep, so 3 and 12 give 7.5.
        while (highMeters - lowMeters > MeasureStep + 0.01f)
        {
            float meters = Mathf.Round((lowMeters + highMeters) * 0.5f / MeasureStep) * MeasureStep;

            // Guards against a snapped midpoint landing on a bound, which would not narrow the
            // bracket.
            if (meters <= lowMeters || meters >= highMeters)
            {
                break;
            }

            bool? got = Pour(shaft, meters, out int _, out float block);

            if (got == true)
            {
                lowMeters = meters;
            }
            else
            {
                highMeters = meters;
                limit = block;
                // A null result counts as not getting through, but is flagged in the text.
                ran |= got == null;
            }
        }

        return string.Format("Narrowest point: drops up to {0:0.#} m radius get through, from {1:0.#} m they don't", lowMeters, highMeters)
            + (float.IsNaN(limit) ? "" : string.Format(" (stuck at height {0:0})", limit))
            + (ran ? ", budget partly exhausted" : "");
    }

    // OverlapSphereNonAlloc only counts the colliders that actually fit into the buffer, so a
    // request coming back full may be missing any number of them.
    private static readonly Collider[] Touch = new Collider[32];

    /// <summary>
    /// Lowest height for probes or drilling: max(6, drop + 2) above the floor, but not below the
    /// shaft's lower end. Example: floor -80, half 60, drop 1 gives max(-74, -60) = -60.
    /// </summary>
    private static float Bottom(Shaft shaft, float drop)
    {
        return Mathf.Max(shaft.Floor + Mathf.Max(FloorKeep, drop + 2f), -shaft.Half);
    }

    /// <summary>
    /// Only lines whose parent is named 'Middle' under a Volcano_Segment object count, skipping
    /// hidden segments and '~' tiles; rooms keep the order in which they were first met.
    /// </summary>
    private static List<PropSpawner_Line> Axes(PropGrouper grouper)
    {
        Dictionary<Transform, PropSpawner_Line> best = new Dictionary<Transform, PropSpawner_Line>();
        List<Transform> order = new List<Transform>();

        foreach (PropSpawner_Line line in grouper.GetComponentsInChildren<PropSpawner_Line>(true))
        {
            Transform segment = line != null ? line.transform.parent : null;

            if (segment == null || segment.name != "Middle" || segment.parent == null || segment.parent.name != Segment || FinalAscentSolo.UnderHidden(segment) || line.name.IndexOf('~') >= 0)
            {
                continue;
            }

            // The tallest line of each segment is taken as its axis.
            Transform room = segment.parent;
            if (!best.TryGetValue(room, out PropSpawner_Line tallest))
            {
                order.Add(room);
                best[room] = line;
            }
            else if (line.height > tallest.height)
            {
                best[room] = line;
            }
        }
        List<PropSpawner_Line> axes = new List<PropSpawner_Line>();

        foreach (Transform room in order)
        {
            axes.Add(best[room]);
        }
        return axes;
    }

    /// <summary>
    /// Casts down from the center over all layers and returns the negated distance of the nearest
    /// hit that is not a prop spawned under middle, i.e. a height below the center. With no hit, it
    /// falls back to the shaft's lower end.
    /// </summary>
    private static float Floor(Vector3 center, Vector3 up, float half, Transform middle, out string name)
    {
        foreach (RaycastHit ray in Physics.RaycastAll(center, -up, half + GoalReach, -1, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
        {
            if (ray.collider != null && PropOf(ray.collider.transform, middle) == null)
            {
                name = ray.collider.name;
                return -ray.distance;
            }
        }

        name = "no hit";
        return -half;
    }

    /// <summary>
    /// Highest probe level: if terrain lies above the center within Half, the drop plus 2 more
    /// units stay below that hit; otherwise the drop stays below the top end.
    /// </summary>
    private static float Top(Shaft shaft, float drop)
    {
        if (Physics.Raycast(shaft.Center, shaft.Up, out RaycastHit hit, shaft.Half, HelperFunctions.terrainMask, QueryTriggerInteraction.Ignore))
        {
            return hit.distance - drop - 2f;
        }

        return shaft.Half - drop;
    }

    // Null: no verdict - either the column is too short for the drop or the probe budget ran out.
    private static bool? Pour(Shaft shaft, float meters, out int probes, out float stuck)
    {
        // Drop sizes are given in meters and converted to world units with
        // CharacterStats.unitsToMeters.
        float drop = meters / CharacterStats.unitsToMeters;
        float top = Top(shaft, drop);
        float bottom = Bottom(shaft, drop);

        // A column less than two steps tall has too few levels for a verdict.
        if (top - bottom < Step * 2f)
        {
            probes = 0;
            stuck = top;
            return null;
        }

        return Flows(shaft, drop, top, bottom, out probes, out stuck);
    }

    // The colliders of the segment walls, which do not count as blocking the shaft.
    private static HashSet<Collider> Walls()
    {
        HashSet<Collider> walls = new HashSet<Collider>();
        MapHandler handler = Singleton<MapHandler>.Instance;

        if (handler == null)
        {
            return walls;
        }

        // Both regular and variant segments are scanned, and inactive wall children are included.
        foreach (MapHandler.MapSegment[] segments in new[] { handler.segments, handler.variantSegments })
        {
            if (segments == null)
            {
                continue;
            }

            foreach (MapHandler.MapSegment segment in segments)
            {
                foreach (GameObject wall in new[] { segment != null ? segment.wallPrevious : null, segment != null ? segment.wallNext : null })
                {
                    if (wall != null)
                    {
                        walls.UnionWith(wall.GetComponentsInChildren<Collider>(true));
                    }
                }
            }
        }

        return walls;
    }

    // Flood fill over a grid of sphere probes, starting in a disc at the top and moving sideways
    // or down; true once a free cell on the lowest level lies within the goal radius.
    private static bool? Flows(Shaft shaft, float drop, float top, float bottom, out int probes, out float stuck)
    {
        Vector3 center = shaft.Center;
        Vector3 up = shaft.Up;
        HashSet<Collider> walls = shaft.Walls;
        // Builds two directions perpendicular to up, seeded with world up unless up is nearly
        // vertical, where world right keeps the projection from collapsing.
        Vector3 right = Vector3.ProjectOnPlane(Mathf.Abs(up.y) < 0.9f ? Vector3.up : Vector3.right, up).normalized;
        Vector3 forward = Vector3.Cross(up, right);
        int span = Mathf.CeilToInt(Reach / Step);
        int width = (2 * span) + 1;
        // Level 0 is at top and levels go down by Step; top 40 and bottom -30 give floor(70 / 2) +
        // 1 = 36 levels.
        int levels = Mathf.FloorToInt((top - bottom) / Step) + 1;
        // One flag per cell, indexed ((level * width) + row + span) * width + column + span; every
        // probed cell is marked, so none is probed twice.
        bool[] seen = new bool[width * width * levels];
        var frontier = new Stack<int>();

        probes = 0;
        int lastKept = 0;
        // stuck follows the deepest level of any free cell taken from the stack, starting at the
        // top.
        stuck = top;
        int air = Mathf.CeilToInt(PourReach / Step);

        // Seeds the fill with the free cells of a disc on the top level; these probes count toward
        // the budget too.
        for (int i = -air; i <= air; i++)
        {
            for (int j = -air; j <= air; j++)
            {
                if (i * i + j * j > air * air)
                {
                    continue;
                }

                int cell = ((i + span) * width) + (j + span);

                seen[cell] = true;
                probes++;

                if (Free(At(center, up, right, forward, top, 0, i, j), walls, drop))
                {
                    frontier.Push(cell);
                }
            }
        }

        int goal = Mathf.CeilToInt(GoalReach / Step);
        int lastTick = 0;

        while (frontier.Count > 0)
        {
            // Running out of budget gives no verdict rather than a closed one.
            if (probes >= shaft.Budget)
            {
                return null;
            }

            if (probes - lastTick >= KeepAliveProbes)
            {
                lastTick = probes;
                FinalAscentKeepAlive.Tick();
            }

            int cell = frontier.Pop();
            // Decodes the index back into column, row and level relative to the axis.
            int column = cell % width - span;
            int row = cell / width % width - span;
            int level = cell / (width * width);

            if (level > lastKept)
            {
                lastKept = level;
                stuck = top - (lastKept * Step);
            }

            if (level == levels - 1 && column * column + row * row <= goal * goal)
            {
                return true;
            }

            // Neighbours are the four sideways cells and the one below; the fill never moves up,
            // so a drop must find a path without climbing.
            for (int step = 0; step < 5; step++)
            {
                int i = row + (step == 0 ? 1 : step == 1 ? -1 : 0);
                int j = column + (step == 2 ? 1 : step == 3 ? -1 : 0);
                int k = level + (step == 4 ? 1 : 0);

                // Cells below the lowest level or outside the Reach circle are skipped.
                if (k >= levels || (i * i) + (j * j) > span * span)
                {
                    continue;
                }

                int next = ((k * width) + (i + span)) * width + (j + span);

                if (seen[next])
                {
                    continue;
                }

                seen[next] = true;
                probes++;

                if (Free(At(center, up, right, forward, top, k, i, j), walls, drop))
                {
                    frontier.Push(next);
                }
            }
        }

        // The stack emptied without reaching the goal area, so the shaft is closed.
        return false;
    }

    private static Vector3 At(Vector3 center, Vector3 up, Vector3 right, Vector3 forward, float top, int level, int i, int j)
    {
        return center + (up * (top - (level * Step))) + (right * (i * Step)) + (forward * (j * Step));
    }

    // A cell is free when no collider other than a segment wall overlaps the probe sphere; a
    // full buffer counts as blocked.
    private static bool Free(Vector3 at, HashSet<Collider> walls, float drop)
    {
        // Only terrain and map layers are tested, triggers are ignored, and results go into the
        // shared Touch buffer.
        int count = Physics.OverlapSphereNonAlloc(at, drop, Touch, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);

        if (count >= Touch.Length)
        {
            return false;
        }

        for (int i = 0; i < count; i++)
        {
            if (Touch[i] != null && !walls.Contains(Touch[i]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Collects every prop under middle touched by a capsule of Radius from bottom to the top end,
    /// except kept ones. It destroys them from lowest to highest and returns how many; the out text
    /// lists counts per spawner and each prop's height and distance from the axis.
    /// </summary>
    private static int Drill(Vector3 center, Vector3 up, float bottom, float half, Transform middle, out string drilled)
    {
        HashSet<Transform> hit = new HashSet<Transform>();
        Vector3 lower = center + (up * (bottom + Radius));
        Vector3 upper = center + (up * (half - Radius));

        foreach (Collider block in Physics.OverlapCapsule(lower, upper, Radius, -1, QueryTriggerInteraction.Ignore))
        {
            Transform found = PropOf(block.transform, middle);

            if (found != null && !Kept(found))
            {
                hit.Add(found);
            }
        }

        Dictionary<string, int> count = new Dictionary<string, int>();
        List<string> offsets = new List<string>();

        foreach (Transform prop in hit.OrderBy(p => Vector3.Dot(p.position - center, up)))
        {
            Vector3 offset = prop.position - center;

            offsets.Add(string.Format("{0:0}/{1:0.0}", Vector3.Dot(offset, up), Vector3.ProjectOnPlane(offset, up).magnitude));
            count.TryGetValue(prop.parent.name, out int seen);
            count[prop.parent.name] = seen + 1;
            UnityEngine.Object.DestroyImmediate(prop.gameObject);
        }

        // Brings the physics scene up to date before the following Pour probes the tube.
        Physics.SyncTransforms();

        drilled = hit.Count == 0
            ? "(nothing in the tube)"
            : "(" + string.Join(", ", count.Select(s => s.Value + "x " + s.Key))
                + "; centers height/distance from the axis: " + string.Join("  ", offsets) + ")";
        return hit.Count;
    }

    private static Transform PropOf(Transform from, Transform middle)
    {
        // The prop is the child of the nearest spawner above; only spawners under 'middle' count.
        for (Transform current = from; current != null && current.parent != null; current = current.parent)
        {
            if (current.parent.GetComponent<PropSpawner>() == null)
            {
                continue;
            }

            // IsChildOf also holds when the spawner is middle itself.
            return current.parent.IsChildOf(middle) ? current : null;
        }

        return null;
    }

    /// <summary>
    /// Props whose own or spawner name contains 'Bridge', and props named starting with 'Luggage',
    /// are never drilled.
    /// </summary>
    private static bool Kept(Transform prop)
    {
        return prop.name.Contains("Bridge") || prop.parent.name.Contains("Bridge") || prop.name.StartsWith("Luggage");
    }
}
