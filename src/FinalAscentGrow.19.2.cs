/*
 * Decorates a rest spot from vanilla props. It reshapes a spring prop onto the ground and seats
 * its capybaras and berry bushes, stands bags upright, and rings the camp with log seats copied
 * from a vanilla campfire. It also roofs a canopy with leaf clumps copied from a camp bush and
 * tints them for the chain's kind. Lookups are cached in shared static state: spring poses by
 * instance ID, the campfire and bush sources (searched once), and tinted materials per source
 * material and kind. RestCanopySpots gives the positions that RestClumpLay fills, and
 * RestTintCanopy then only touches renderers under the clumps it named.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using Zorro.Core;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        // The local axis (0 x, 1 y, 2 z) that runs most along the world's up, and
        // whether it points up or down.
        private static int RestUpAxis(Transform t, out bool upright)
        {
            // Starting at x with bestUp at -1 means the first axis always wins at first; the
            // strict comparison keeps the lower axis on ties.
            int best = 0;
            float bestUp = -1f;
            upright = true;
            for (int axis = 0; axis < 3; axis++)
            {
                // The world y of each local axis tells how far it leans upward; its sign records
                // whether that axis points up or hangs down.
                float up = t.TransformDirection(RestAxis(axis)).y;
                if (Mathf.Abs(up) > bestUp)
                {
                    bestUp = Mathf.Abs(up);
                    best = axis;
                    upright = up > 0f;
                }
            }
            return best;
        }

        // The child's own axis that runs most along the given axis of its parent.
        private static int RestOwnAxis(Transform child, int parentAxis)
        {
            // Turning the parent's axis by the inverse local rotation expresses it in the child's
            // own frame; the largest component picks the axis, and ties prefer x, then y.
            Vector3 local = Quaternion.Inverse(child.localRotation) * RestAxis(parentAxis);
            if (Mathf.Abs(local.x) >= Mathf.Abs(local.y) && Mathf.Abs(local.x) >= Mathf.Abs(local.z))
                return 0;
            return Mathf.Abs(local.y) >= Mathf.Abs(local.z) ? 1 : 2;
        }

        /// <summary>
        /// Gives the factor by which a bowl is scaled along its up axis so its rim ends up rimOver
        /// - waterOver above the water. For example, gap 2, rimOver 1.4 and waterOver 0.6 give 0.8
        /// / 2 = 0.4, while gap 0.5 gives 1.6, which is clamped to 1. A gap at or below 0.001, or
        /// NaN, leaves the bowl at 1.
        /// </summary>
        internal static float RestSpringSquash(float gap, float rimOver, float waterOver)
        {
            if (!(gap > 0.001f))
                return 1f;
            return Mathf.Clamp(Mathf.Max(0.05f, rimOver - waterOver) / gap, 0.1f, 1f);
        }

        /// <summary>
        /// Returns a status line. The basin is the first child that both holds the water object and
        /// carries a mesh of its own, and the spring is left untouched when there is no such child
        /// or no ground function.
        /// </summary>
        private static string RestShapeSpring(RestDecorPlan plan, Transform spring)
        {
            Transform basin = null;
            Transform water = null;
            foreach (Transform part in spring)
            {
                Transform found = part.Find(RestOasisWater);
                MeshFilter partFilter = part.GetComponent<MeshFilter>();
                if (found != null && partFilter != null && partFilter.sharedMesh != null)
                {
                    basin = part;
                    water = found;
                    break;
                }
            }
            if (basin == null)
                return "spring kept as spawned (no basin with 'Water' under '" + spring.name + "')";
            if (plan.GroundAt == null)
                return "spring kept as spawned (no ground)";

            // The first call records the scales and positions of the basin's children and the
            // positions of all of the spring's children; later calls restore them first, so
            // reshaping again starts from the spawned pose instead of compounding.
            int id = spring.GetInstanceID();
            if (!RestSpringPoses.TryGetValue(id, out RestSpringPose pose))
            {
                pose = new RestSpringPose { Basin = basin.localScale };
                foreach (Transform inside in basin)
                {
                    pose.Inside.Add(inside.localScale);
                    pose.InsideAt.Add(inside.localPosition);
                }
                foreach (Transform part in spring)
                    pose.Capys.Add(part.localPosition);
                RestSpringPoses[id] = pose;
            }
            basin.localScale = pose.Basin;
            int index = 0;
            foreach (Transform inside in basin)
            {
                // Restored by child order; any child past the recorded count keeps its current
                // value.
                inside.localScale = index < pose.Inside.Count ? pose.Inside[index] : inside.localScale;
                inside.localPosition = index < pose.InsideAt.Count ? pose.InsideAt[index] : inside.localPosition;
                index++;
            }
            index = 0;
            foreach (Transform part in spring)
            {
                part.localPosition = index < pose.Capys.Count ? pose.Capys[index] : part.localPosition;
                index++;
            }

            Matrix4x4 toHolder = plan.Holder.worldToLocalMatrix;
            Mesh basinMesh = basin.GetComponent<MeshFilter>().sharedMesh;
            // The rim's height over the water is measured in holder space from the restored,
            // unsquashed basin: the top of its mesh bounds minus the height of the water's pivot.
            float rimOverWater = RestWorldBounds(toHolder * basin.localToWorldMatrix, basinMesh.bounds).max.y - toHolder.MultiplyPoint3x4(water.position).y;
            List<Transform> capybaras = new List<Transform>();
            foreach (Transform part in spring)
            {
                if (part.name.StartsWith("Capybara", StringComparison.Ordinal))
                    capybaras.Add(part);
            }

            int upAxis = RestUpAxis(basin, out bool upright);
            float floor = RestPondFloor(basinMesh.name);
            float axisScale = basin.TransformVector(RestAxis(upAxis)).magnitude;
            // A natural spring needs the bowl's up axis pointing up, a known pond floor for the
            // mesh name, and a non-zero world scale along that axis; only then does it keep its
            // full depth.
            bool natural = upright && !float.IsNaN(floor) && axisScale > 0.0001f;
            // Otherwise the bowl is flattened so its rim rises RestSpringRimOver - 0.6 over the
            // water.
            float squash = natural ? 1f : RestSpringSquash(rimOverWater, RestSpringRimOver, 0.6f);
            Vector3 scale = pose.Basin;
            scale[upAxis] *= squash;
            basin.localScale = scale;
            index = 0;
            foreach (Transform inside in basin)
            {
                if (index < pose.Inside.Count)
                {
                    Vector3 insideScale = pose.Inside[index];
                    // Dividing by the same factor along the child's axis that lines up with the
                    // bowl's up axis cancels the squash, so the contents keep their world size.
                    insideScale[RestOwnAxis(inside, upAxis)] /= squash;
                    inside.localScale = insideScale;
                }
                index++;
            }
            if (natural)
            {
                Vector3 waterAt = water.localPosition;
                // The floor is in basin-local units and axisScale converts them to world units, so
                // with axisScale 2 the water sits 0.4 local units, or 0.8 world units, above the
                // pond floor.
                waterAt[upAxis] = floor + 0.8f / axisScale;
                water.localPosition = waterAt;
            }

            MeshFilter waterFilter = water.GetComponent<MeshFilter>();
            // The water's mesh-bounds centre, or its pivot when it has no mesh, is taken into
            // holder space; this is the point that gets placed.
            Vector3 waterCentre = toHolder.MultiplyPoint3x4(water.TransformPoint(waterFilter != null && waterFilter.sharedMesh != null ? waterFilter.sharedMesh.bounds.center : Vector3.zero));
            Vector3 target = natural ? plan.SpringAt : waterCentre;
            float ground = plan.GroundAt(target.x, target.z);
            if (float.IsNaN(ground))
                return "spring kept at its height (no ground under the water)";
            float waterOver = natural ? -0.2f : 0.6f;
            // Moves the whole spring so the water centre lands on the target x and z, at the
            // ground plus waterOver: 0.2 below the ground in the dip for a natural spring, or 0.6
            // above it for a flattened one. The holder-space offset is converted to a world
            // vector.
            spring.position += plan.Holder.TransformVector(new Vector3(target.x - waterCentre.x, ground + waterOver - waterCentre.y, target.z - waterCentre.z));
            Vector3 surface = plan.Holder.TransformPoint(new Vector3(target.x, ground + waterOver, target.z));
            foreach (Transform capybara in capybaras)
                RestSeatCapy(capybara, surface, surface.y, natural ? 3.6f : 0.5f * rimOverWater);

            int bushes = 0;
            foreach (Transform part in spring)
            {
                MeshFilter bushFilter = part.GetComponent<MeshFilter>();
                // Only children whose names begin with berrybush, in any case, and that have a
                // mesh are grounded; a bush with no ground under its centre stays where it is.
                if (!part.name.StartsWith("berrybush", StringComparison.OrdinalIgnoreCase) || bushFilter == null || bushFilter.sharedMesh == null)
                    continue;
                Bounds bush = RestWorldBounds(plan.Holder.worldToLocalMatrix * part.localToWorldMatrix, bushFilter.sharedMesh.bounds);
                float bushGround = plan.GroundAt(bush.center.x, bush.center.z);
                if (float.IsNaN(bushGround))
                    continue;
                // Lowers the bush's bottom to 20% of its height below the ground. With ground 5.5,
                // a bottom at 5 and a height of 1, the bush moves up 0.3, leaving its bottom at
                // 5.3.
                part.position += plan.Holder.TransformVector(Vector3.up * (bushGround - 0.2f * bush.size.y - bush.min.y));
                bushes++;
            }

            // In the natural case, the rim figure is the mesh height above the pond floor in world
            // units, minus the 0.8 of water and the 0.2 dip, which gives the rim's height over the
            // ground.
            string shape = natural
                ? string.Format(CultureInfo.InvariantCulture, "natural, water {0:0.00} deep and {1:0.00} under the ground in the tongue's dip, rim up to {2:0.00} over the ground", 0.8f, 0.2f, (basinMesh.bounds.max[upAxis] - floor) * axisScale - 0.8f - 0.2f)
                : string.Format(CultureInfo.InvariantCulture, "flattened to x{0:0.00} (bowl unknown), water {1:0.00} over the ground", squash, 0.6f);
            return string.Format(CultureInfo.InvariantCulture, "capybara spring {0}, {1} berry bush(es) on the ground, {2} capybara(s) seated in the water", shape, bushes, capybaras.Count);
        }

        private static bool RestLayFlat(PropSpawner tile, Transform bag)
        {
            GameObject prefab = RestPrefabOf(tile, bag);
            // The prefab's world up, expressed in the prefab's own frame, is the local direction
            // that points up when the prop rests as authored; without a prefab, local up is used.
            Vector3 up = prefab != null ? Quaternion.Inverse(prefab.transform.rotation) * Vector3.up : Vector3.up;
            // A bag already within half a degree of upright is left alone and reports false.
            if (Vector3.Angle(bag.rotation * up, Vector3.up) < 0.5f)
                return false;
            Vector3 pivot = bag.position;
            // The pivot is the bounds centre of the first active mesh, so the visible body stays
            // in place while it turns; the bag's own position is used when there is no mesh.
            foreach (MeshFilter filter in bag.GetComponentsInChildren<MeshFilter>(false))
            {
                if (filter.sharedMesh != null)
                {
                    pivot = filter.transform.TransformPoint(filter.sharedMesh.bounds.center);
                    break;
                }
            }
            Quaternion was = bag.rotation;
            bag.rotation = RestUpright(was, up);
            // Rotates the bag's offset from the pivot by the same change as the rotation, which
            // keeps the pivot fixed in the world.
            bag.position = pivot + bag.rotation * Quaternion.Inverse(was) * (bag.position - pivot);
            return true;
        }

        private static GameObject RestCampSource(ChainInstance place)
        {
            // The place's own campfire is preferred. The map-wide search runs only once, and even
            // a null result is cached.
            GameObject own = place.Campfire != null ? RestCampIn(place.Campfire.transform) : null;
            if (own != null)
                return own;
            if (!_campSought)
            {
                _campSought = true;
                MapHandler map = Singleton<MapHandler>.Instance;
                _campSource = map != null ? RestCampIn(map.transform) : null;
            }
            return _campSource;
        }

        private static GameObject RestCampIn(Transform under)
        {
            foreach (PropSpawner spawner in under.GetComponentsInChildren<PropSpawner>(true))
            {
                // Inactive objects are searched too; the spawner's plain name must be Campfire,
                // and only its first prop is checked for a Campfire that has a log root.
                if (spawner == null || spawner.props == null || spawner.props.Length == 0 || FinalAscentNames.Plain(spawner.name) != "Campfire")
                    continue;
                GameObject prop = spawner.props[0];
                Campfire campfire = prop != null ? prop.GetComponentInChildren<Campfire>(true) : null;
                if (campfire != null && campfire.logRoot != null)
                    return prop;
            }
            return null;
        }

        private static bool RestLogLook(ChainInstance place, out Mesh mesh, out Material[] look)
        {
            GameObject source = RestCampSource(place);
            Campfire campfire = source != null ? source.GetComponentInChildren<Campfire>(true) : null;
            // The log mesh and materials come from the first MeshFilter under the campfire's log
            // root; the method succeeds only when both are found.
            MeshFilter filter = campfire != null && campfire.logRoot != null ? campfire.logRoot.GetComponentInChildren<MeshFilter>(true) : null;
            MeshRenderer renderer = filter != null ? filter.GetComponent<MeshRenderer>() : null;
            mesh = filter != null ? filter.sharedMesh : null;
            look = renderer != null ? renderer.sharedMaterials : null;
            return mesh != null && look != null;
        }

        private static string RestLayCamp(RestDecorPlan plan)
        {
            if (!RestLogLook(plan.Place, out Mesh mesh, out Material[] look))
                return "NO SEATS (no vanilla log)";
            int seats = 0;
            Vector2 camp = new Vector2(plan.Camp.x, plan.Camp.z);
            // The starting rotation comes from a seeded roll scaled by 8. RestSeatTurn then picks
            // the rotation that leaves the most seats clear, and the three seats use direction
            // indices 8 apart.
            int turn = RestSeatTurn(camp, plan.Avoid, (int)(FinalAscentSummitScree.Roll(plan.Seed, 2) * 8f), out int clear);
            for (int seat = 0; seat < 3; seat++)
            {
                // Each seat is checked again, and one blocked by a hazard is skipped rather than
                // moved.
                if (!RestSeatClear(camp, turn + 8 * seat, plan.Avoid))
                    continue;
                Vector3 outward = RestFlat(RestDir(turn + 8 * seat));
                Vector3 along = Vector3.Cross(Vector3.up, outward);
                Vector3 at = plan.Camp + outward * RestSeatRing;
                // The 0.225 is half the 0.45 log thickness, which rests the log on the lowest
                // ground under it; the further 0.12 sinks it slightly into the ground.
                at.y = RestSeatGround(plan.GroundAt, at, along, plan.Camp.y) + 0.225f - 0.12f;
                if (RestLog(plan.Holder, "TFA_RestSeat", mesh, look, at, along, 1.8f, 0.45f) != null)
                    seats++;
            }
            return string.Format("{0} seat(s) around the grill", seats);
        }

        /// <summary>
        /// Samples the ground at both ends (±0.9) and the middle of a 1.8-long log and returns the
        /// lowest height, so the log does not float over a dip. Heights of 3.1, NaN and 2.8 give
        /// 2.8.
        /// </summary>
        internal static float RestSeatGround(Func<float, float, float> ground, Vector3 at, Vector3 axis, float fallback)
        {
            if (ground == null)
                return fallback;
            float lowest = float.MaxValue;
            foreach (float share in new float[] { -0.5f, 0f, 0.5f })
            {
                Vector3 point = at + axis * (share * 1.8f);
                float height = ground(point.x, point.z);
                lowest = float.IsNaN(height) ? lowest : Mathf.Min(lowest, height);
            }
            // This holds when every sample was NaN, and the fallback is returned.
            if (!(lowest < float.MaxValue))
                return fallback;
            return lowest;
        }

        /// <summary>
        /// Tries the eight rotations start through start + 7 and counts the clear seats for each.
        /// Because clear begins at -1, the first rotation is always taken, and the strict
        /// comparison then keeps the earliest rotation among ties.
        /// </summary>
        internal static int RestSeatTurn(Vector2 camp, List<Vector3> avoid, int start, out int clear)
        {
            int best = start;
            clear = -1;
            for (int step = 0; step < 8; step++)
            {
                int turn = start + step;
                int free = 0;
                for (int seat = 0; seat < 3; seat++)
                    free += RestSeatClear(camp, turn + 8 * seat, avoid) ? 1 : 0;
                if (free > clear)
                {
                    clear = free;
                    best = turn;
                }
            }
            return best;
        }

        /// <summary>
        /// Each hazard is packed with its horizontal centre in x and y and its radius in z.
        /// </summary>
        internal static bool RestSeatClear(Vector2 camp, int dir, List<Vector3> avoid)
        {
            Vector2 outward = RestDir(dir);
            Vector2 along = new Vector2(-outward.y, outward.x);
            Vector2 seat = camp + outward * RestSeatRing;
            foreach (Vector3 hazard in avoid)
            {
                Vector2 centre = new Vector2(hazard.x, hazard.y);
                // The reach adds half the log thickness (0.225) and a 0.3 margin to the radius, so
                // a hazard of radius 1 blocks any log point within 1.525.
                float reach = hazard.z + 0.225f + 0.3f;
                foreach (float share in new float[] { -0.5f, 0f, 0.5f })
                {
                    // The log's two ends and its middle are tested, so a log that crosses a hazard
                    // only at one end is still rejected.
                    if ((seat + along * (share * 1.8f) - centre).sqrMagnitude < reach * reach)
                        return false;
                }
            }
            return true;
        }

        private static Vector3 RestFlat(Vector2 d)
        {
            return new Vector3(d.x, 0f, d.y);
        }

        /// <summary>
        /// Scales a mesh into a log: its longest bounds axis spans the given length and the other
        /// two span the thickness. A 2 × 0.5 × 0.5 mesh with length 1.8 and thickness 0.45 gets a
        /// scale of 0.9 on every axis. It returns null for a mesh that is flat along every axis.
        /// </summary>
        private static GameObject RestLog(Transform holder, string name, Mesh mesh, Material[] look, Vector3 at, Vector3 axis, float length, float thick)
        {
            Bounds bounds = mesh.bounds;
            int longest = bounds.size.x >= bounds.size.y && bounds.size.x >= bounds.size.z ? 0 : bounds.size.y >= bounds.size.z ? 1 : 2;
            if (bounds.size[longest] < 0.001f)
                return null;
            Vector3 scale = new Vector3(thick / Mathf.Max(0.001f, bounds.size.x), thick / Mathf.Max(0.001f, bounds.size.y), thick / Mathf.Max(0.001f, bounds.size.z));
            scale[longest] = length / bounds.size[longest];
            Vector3 meshAxis = Vector3.zero;
            meshAxis[longest] = 1f;
            // Turns the mesh's long axis onto the requested direction.
            Quaternion turn = Quaternion.FromToRotation(meshAxis, axis.normalized);
            GameObject log = new GameObject(name);
            log.transform.SetParent(holder, false);
            log.transform.localRotation = turn;
            log.transform.localScale = scale;
            // Subtracting the rotated, scaled bounds centre puts the mesh's centre, rather than
            // its pivot, at the requested holder-local point.
            log.transform.localPosition = at - turn * Vector3.Scale(scale, bounds.center);
            log.AddComponent<MeshFilter>().sharedMesh = mesh;
            log.AddComponent<MeshRenderer>().sharedMaterials = look;
            return log;
        }

        internal static float RestCanopyShare(RestCanopy c, float x, float z)
        {
            // Gives the elliptical distance from the canopy centre: 0 at the middle and 1 on the
            // edge. Half-extents are floored at 0.5, so with HalfX 4, a point 2 along x gives 0.5.
            Vector2 share = new Vector2((x - c.Centre.x) / Mathf.Max(0.5f, c.HalfX), (z - c.Centre.z) / Mathf.Max(0.5f, c.HalfZ));
            return share.magnitude;
        }

        internal static float RestCanopyUnder(RestCanopy c, float f)
        {
            // The underside is Centre.y + 7 + Lift + 0.6 at the middle and falls as f² grows, to
            // 0.9 below that base from f = 1 outward, a total drop of 1.5 toward the rim.
            float edge = Mathf.Min(1f, f * f);
            return c.Centre.y + 7f + c.Lift + 0.6f * (1f - edge) - 0.9f * edge;
        }

        internal static List<RestClump> RestCanopySpots(RestCanopy c)
        {
            List<RestClump> spots = new List<RestClump>();
            // Rows 2.598076 apart (3·sin 60°), with every odd row shifted by 1.5, make a
            // triangular lattice whose neighbours are 3 apart.
            float rowStep = 2.598076f;
            // The row and column counts reach one step past the half-extents so the edge is
            // covered before the ellipse test trims the grid.
            int rows = Mathf.CeilToInt(c.HalfZ / rowStep) + 1;
            int columns = Mathf.CeilToInt(c.HalfX / 3f) + 1;
            int count = 0;
            for (int row = -rows; row <= rows; row++)
            {
                // The bitwise test also marks negative odd rows, since -1 & 1 is 1.
                float offset = (row & 1) != 0 ? 1.5f : 0f;
                for (int column = -columns; column <= columns; column++)
                {
                    float x = column * 3f + offset;
                    float z = row * rowStep;
                    float shareX = x / (RestClumpInside * Mathf.Max(0.5f, c.HalfX));
                    float shareZ = z / (RestClumpInside * Mathf.Max(0.5f, c.HalfZ));
                    // Keeps only points inside the ellipse shrunk by RestClumpInside.
                    if (shareX * shareX + shareZ * shareZ > 1f)
                        continue;
                    count++;
                    // Each kept spot uses its own five roll indices (40 + 5n to 44 + 5n), so spots
                    // never share a random value. For a roll r, the jitter is 0.25(2r - 1).
                    float jitterX = 0.25f * (2f * FinalAscentSummitScree.Roll(c.Seed, 40 + 5 * count) - 1f);
                    float jitterZ = 0.25f * (2f * FinalAscentSummitScree.Roll(c.Seed, 41 + 5 * count) - 1f);
                    float spotX = c.Centre.x + x + jitterX;
                    float spotZ = c.Centre.z + z + jitterZ;
                    float spotY = RestCanopyUnder(c, RestCanopyShare(c, spotX, spotZ)) + 0.2f * (2f * FinalAscentSummitScree.Roll(c.Seed, 42 + 5 * count) - 1f);
                    spots.Add(new RestClump
                    {
                        Bottom = new Vector3(spotX, spotY, spotZ),
                        Size = 6f * (0.92f + 0.22f * FinalAscentSummitScree.Roll(c.Seed, 43 + 5 * count)),
                        Yaw = (int)(FinalAscentSummitScree.Roll(c.Seed, 44 + 5 * count) * 24f)
                    });
                }
            }
            return spots;
        }

        // The first camp's bush prop, the jungle camp's preferred.
        private static GameObject RestLeafSource()
        {
            // The search runs once; after that the cached result is returned, even when it is
            // null.
            if (_leafSought)
                return _leafSource;
            _leafSought = true;
            MapHandler map = Singleton<MapHandler>.Instance;
            if (map == null)
                return null;
            GameObject fallback = null;
            foreach (PropSpawner spawner in map.GetComponentsInChildren<PropSpawner>(true))
            {
                Transform props = spawner != null ? spawner.transform.parent : null;
                Transform camp = props != null ? props.parent : null;
                // Qualifies a spawner whose plain name starts with Bushes, whose parent is named
                // Props, whose grandparent's name ends in _Campfire, and whose first prop exists.
                if (camp == null || props.name != "Props" || !FinalAscentNames.Plain(spawner.name).StartsWith("Bushes", StringComparison.Ordinal)
                    || spawner.props == null || spawner.props.Length == 0 || spawner.props[0] == null || !camp.name.EndsWith("_Campfire", StringComparison.Ordinal))
                    continue;
                if (camp.name.StartsWith("Jungle", StringComparison.Ordinal))
                {
                    _leafSource = spawner.props[0];
                    break;
                }
                // A bush from another camp is kept only as a fallback; the first one found stays.
                fallback = fallback ?? spawner.props[0];
            }
            _leafSource = _leafSource ?? fallback;
            Plugin.Log.LogInfo(_leafSource != null
                ? "[FinalAscent] Rest: canopy clumps from the vanilla bush '" + _leafSource.name + "'."
                : "[FinalAscent] Rest: no camp bush for the canopy - roofs keep their posts and rafters.");
            return _leafSource;
        }

        private static void RestBare(GameObject copy)
        {
            // Particle objects are destroyed whole; the copy's root is spared, since destroying it
            // would destroy the copy.
            foreach (ParticleSystem particles in copy.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (particles != null && particles.gameObject != copy)
                    UnityEngine.Object.DestroyImmediate(particles.gameObject);
            }
            RestStrip(copy);
            foreach (Light light in copy.GetComponentsInChildren<Light>(true))
                UnityEngine.Object.DestroyImmediate(light);
            foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(collider);
        }

        private static bool RestClumpLay(Transform roof, GameObject source, RestClump spot)
        {
            // The copy is measured at identity under the cradle, so its bounds are in its own
            // frame.
            GameObject clump = UnityEngine.Object.Instantiate(source, Cradle(), false);
            clump.name = "TFA_RestLeaves";
            RestBare(clump);
            clump.transform.localPosition = Vector3.zero;
            clump.transform.localRotation = Quaternion.identity;
            clump.transform.localScale = Vector3.one;
            Matrix4x4 toClump = clump.transform.worldToLocalMatrix;
            Bounds bounds = default(Bounds);
            bool found = false;
            // The bounds cover every mesh with a renderer, including inactive ones, merged into
            // one box.
            foreach (MeshFilter filter in clump.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null || filter.GetComponent<MeshRenderer>() == null)
                    continue;
                Bounds part = RestWorldBounds(toClump * filter.transform.localToWorldMatrix, filter.sharedMesh.bounds);
                if (!found)
                {
                    bounds = part;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(part);
                }
            }
            float width = Mathf.Max(bounds.size.x, bounds.size.z);
            // A clump with no measurable mesh, or one flat in width or height, is destroyed and
            // reports false.
            if (!found || width < 0.01f || bounds.size.y < 0.01f)
            {
                UnityEngine.Object.DestroyImmediate(clump);
                return false;
            }
            float spread = spot.Size / width;
            // The height scale is half the width scale but capped so the clump stands at most 2.2
            // tall. A clump 2 wide and 1.5 tall with size 6 gets a spread of 3 and a height of
            // min(1.5, 1.467), ending up 6 wide and 2.2 tall.
            float height = Mathf.Min(0.5f * spread, 2.2f / bounds.size.y);
            Vector3 scale = new Vector3(spread, height, spread);
            Quaternion turn = Quaternion.LookRotation(RestFlat(RestDir(spot.Yaw)));
            clump.transform.SetParent(roof, false);
            clump.transform.localRotation = turn;
            clump.transform.localScale = scale;
            // Places the bottom centre of the bounds, not the pivot, at the spot.
            clump.transform.localPosition = spot.Bottom - turn * Vector3.Scale(scale, new Vector3(bounds.center.x, bounds.min.y, bounds.center.z));
            // Activation comes last, after the clump is stripped, scaled and placed.
            clump.SetActive(true);
            return true;
        }

        internal static Color RestCanopyColor(ChainKind kind)
        {
            switch (kind)
            {
                case ChainKind.Alpine:
                    return new Color(0.16f, 0.38f, 0.42f);
                case ChainKind.Mesa:
                    return new Color(0.34f, 0.2f, 0.08f);
                case ChainKind.Caldera:
                    return new Color(0.11f, 0.1f, 0.1f);
                case ChainKind.Gloom:
                    return new Color(0.22f, 0.09f, 0.36f);
                case ChainKind.Nadir:
                    return new Color(0.86f, 0.88f, 0.9f);
                default:
                    // Any chain kind not listed gets this default.
                    return new Color(0.15f, 0.34f, 0.16f);
            }
        }

        private static string RestTintCanopy(Transform roof, ChainKind kind)
        {
            Color tint = RestCanopyColor(kind);
            int renderers = 0;
            string shift = null;
            foreach (MeshRenderer renderer in roof.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Only renderers inside a leaf clump are tinted; the roof's other parts keep their
                // materials.
                if (!RestUnderLeaves(renderer.transform, roof))
                    continue;
                Material[] looks = renderer.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < looks.Length; i++)
                {
                    Material look = looks[i];
                    // Materials already tinted carry the TFA_RestLeaves name and are skipped, so
                    // tinting again does not stack.
                    if (look == null || look.name.StartsWith("TFA_RestLeaves", StringComparison.Ordinal))
                        continue;
                    string baseColour = look.HasProperty("_BaseColor") ? "_BaseColor" : look.HasProperty("_Color") ? "_Color" : null;
                    if (baseColour == null)
                        continue;
                    // The key packs the instance ID above the kind's byte, so each source material
                    // gets one tinted copy per kind, shared by every roof. ID 1000 with kind 3
                    // gives 256003.
                    long key = (long)look.GetInstanceID() << 8 | (byte)kind;
                    if (!RestCanopyLooks.TryGetValue(key, out Material tinted) || tinted == null)
                    {
                        RestLogLeafLook(look);
                        tinted = new Material(look) { name = "TFA_RestLeaves " + kind.ToString() };
                        int shifted = RestRecolor(tinted, look.GetColor(baseColour), tint);
                        // The status line reports only the first material that was newly tinted.
                        shift = shift ?? string.Format(CultureInfo.InvariantCulture, "{0} colour(s) shifted from {1} {2}", shifted, baseColour, RestRgb(look.GetColor(baseColour)));
                        RestCanopyLooks[key] = tinted;
                    }
                    looks[i] = tinted;
                    changed = true;
                }
                if (changed)
                {
                    // sharedMaterials returns a copy of the array, so the edited array must be
                    // assigned back.
                    renderer.sharedMaterials = looks;
                    renderers++;
                }
            }
            return string.Format(CultureInfo.InvariantCulture, "leaves {0} on {1} renderer(s){2}", RestRgb(tint), renderers, shift != null ? " (" + shift + ")" : "");
        }

        private static int RestRecolor(Material copy, Color oldBase, Color tint)
        {
            int shifted = 0;
            // Each listed colour property is recoloured only if it looks green, and the count of
            // changed properties is returned.
            foreach (string property in RestLeafColours)
            {
                if (copy.HasProperty(property) && RestGreenish(copy.GetColor(property)))
                {
                    copy.SetColor(property, RestShade(copy.GetColor(property), oldBase, tint));
                    shifted++;
                }
            }
            if (copy.HasProperty("_HueStr"))
                copy.SetFloat("_HueStr", Mathf.Min(copy.GetFloat("_HueStr"), 0.08f));
            return shifted;
        }

        internal static bool RestGreenish(Color c)
        {
            float max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            float min = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
            // A colour counts as green when its channels spread by more than 0.05 and green is
            // within 0.02 of the larger of red and blue. (0.3, 0.5, 0.2) passes; a grey (0.4, 0.4,
            // 0.4) fails.
            return max - min > 0.05f && c.g >= Mathf.Max(c.r, c.b) - 0.02f;
        }

        internal static Color RestShade(Color old, Color oldBase, Color tint)
        {
            // Uses luminance weights; the floor of 0.001 keeps a black base from dividing by zero.
            float baseLight = Mathf.Max(0.001f, 0.2126f * oldBase.r + 0.7152f * oldBase.g + 0.0722f * oldBase.b);
            float light = (0.2126f * old.r + 0.7152f * old.g + 0.0722f * old.b) / baseLight;
            // Carries the old colour's brightness relative to the base colour over onto the tint
            // and keeps its alpha. A base of luminance 0.4 and a colour of 0.2 give the tint at
            // half strength.
            return new Color(tint.r * light, tint.g * light, tint.b * light, old.a);
        }

        private static void RestLogLeafLook(Material look)
        {
            // The HashSet's Add fails for a name it already holds, so each material name is logged
            // only once.
            if (look == null || look.shader == null || !RestLeafLogged.Add(look.name))
                return;
            StringBuilder properties = new StringBuilder();
            Shader shader = look.shader;
            for (int count = shader.GetPropertyCount(), i = 0; i < count; i++)
            {
                string name = shader.GetPropertyName(i);
                ShaderPropertyType type = shader.GetPropertyType(i);
                if (type == ShaderPropertyType.Color || type == ShaderPropertyType.Vector)
                {
                    Vector4 value = look.GetVector(name);
                    properties.Append(string.Format(CultureInfo.InvariantCulture, " {0}=({1:0.###},{2:0.###},{3:0.###},{4:0.###})", name, value.x, value.y, value.z, value.w));
                }
                else if (type == ShaderPropertyType.Texture)
                {
                    Texture texture = look.GetTexture(name);
                    properties.Append(" " + name + "=" + (texture != null ? texture.name : "-"));
                }
            }
            Plugin.Log.LogInfo(string.Format("{0} Rest canopy leaf material '{1}' ({2}):{3}", Tag, look.name, shader.name, properties));
        }

        private static bool RestUnderLeaves(Transform part, Transform roof)
        {
            // Walks up from the part itself, stopping before the roof, and looks for any
            // clump-named ancestor.
            for (Transform t = part; t != null && t != roof; t = t.parent)
            {
                if (t.name.StartsWith("TFA_RestLeaves", StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        private static string RestRgb(Color c)
        {
            // The hex string has no alpha.
            return "#" + ColorUtility.ToHtmlStringRGB(c);
        }
    }
}
