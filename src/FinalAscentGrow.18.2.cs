/*
 * Places and reshapes a rest area's decor. For the statue, the pedestal is switched off, the
 * figure is turned level and its feet are set on the plan's spot; optionally a look captured
 * earlier with RestCaptureLook is laid over it, and a trigger box is added if no live collider
 * remains. For spawned props, luggage is dropped onto the ground, spring basins are repainted, and
 * an oasis is sized to the solid ground round it with its water and capybaras seated. Shared state
 * includes the one-shot _statueLogged flag and the RestOasisPoses cache, which keeps each oasis's
 * first pose so repeated shaping starts from it rather than compounding scales. Each shaping step
 * returns a short note for the log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentGrow
{
    // The local box of a collider, in its own transform's space; false where the shape has none.
    private static bool RestColliderBox(Collider c, out Bounds local)
    {
        // The box is in the collider's own local space, before its transform is applied.
        switch (c)
        {
            case BoxCollider box:
                local = new Bounds(box.center, box.size);
                return true;
            case SphereCollider sphere:
                local = new Bounds(sphere.center, Vector3.one * (2f * sphere.radius));
                return true;
            // A capsule is a diameter wide on its two cross axes and its height long on the
            // direction axis, and never shorter than the diameter; for example radius 0.5, height
            // 3, direction 1 gives a size of (1, 3, 1).
            case CapsuleCollider capsule:
                Vector3 size = Vector3.one * (2f * capsule.radius);
                size[Mathf.Clamp(capsule.direction, 0, 2)] = Mathf.Max(capsule.height, 2f * capsule.radius);
                local = new Bounds(capsule.center, size);
                return true;
            // A mesh collider with no mesh falls through to the false case.
            case MeshCollider mesh when mesh.sharedMesh != null:
                local = mesh.sharedMesh.bounds;
                return true;
        }
        local = default;
        return false;
    }

    // The statue's figure as meshes and materials relative to its feet, so it can be laid again elsewhere.
    internal static RestLook RestCaptureLook(RespawnChest chest)
    {
        Transform container = RestStatueHolder(chest);
        RestFigureParts fig = RestFigure(container, chest);
        if (fig == null)
        {
            return null;
        }

        // Each part is stored as inverse(feet) * its world matrix, so RestOverlay can multiply by
        // a new feet frame and rebuild the same pose around feet placed somewhere else.
        Matrix4x4 feet = RestFeetFrame(container, fig.Box);
        Matrix4x4 toFeet = feet.inverse;
        // The height is the figure box's local height times the container's world y scale.
        var look = new RestLook { Height = fig.Box.size.y * container.lossyScale.y };
        foreach (MeshRenderer r in fig.Figure)
        {
            MeshFilter filter = r.GetComponent<MeshFilter>();
            look.Parts.Add(new RestLookPart { Mesh = filter.sharedMesh, Look = r.sharedMaterials, Rel = toFeet * r.transform.localToWorldMatrix });
        }
        return look;
    }

    // The frame at the bottom centre of the figure's box, turned level with the container's forward.
    private static Matrix4x4 RestFeetFrame(Transform container, Bounds box)
    {
        // The feet are the bottom centre of the box, which is in the container's local space,
        // carried into world space.
        Vector3 feet = container.TransformPoint(new Vector3(box.center.x, box.min.y, box.center.z));
        Vector3 forward = container.forward;
        forward.y = 0f;
        // If the container faces straight up or down, its flattened forward is near zero, so world
        // forward is used to keep LookRotation well defined.
        Quaternion turn = Quaternion.LookRotation(forward.sqrMagnitude > 1e-06f ? forward.normalized : Vector3.forward, Vector3.up);
        return Matrix4x4.TRS(feet, turn, Vector3.one);
    }

    private static string RestSetStatue(RestDecorPlan plan)
    {
        // The search includes inactive children.
        RespawnChest chest = plan.Holder.GetComponentInChildren<RespawnChest>(true);
        if (chest == null)
        {
            return "no statue to set";
        }

        Transform container = RestStatueHolder(chest);
        // The static flag limits the hierarchy dump to the first statue that is set.
        if (!_statueLogged)
        {
            _statueLogged = true;
            Plugin.Log.LogInfo("[FinalAscent] Rest statue '" + RestPathOf(container) + "' as spawned:\n" + RestHierarchy(container));
        }

        var off = new List<string>();
        // RestStand both records what it turns off into the list and moves the container, so the
        // feet frame taken after this call is the frame at the new position.
        RestFigureParts fig = RestStand(plan, chest, container, off);
        if (fig == null)
        {
            return "statue figure NOT FOUND - left as spawned";
        }

        string look = "own look";
        if (plan.Look != null)
        {
            // The overlay uses the feet frame after standing, so the captured parts land on the
            // moved figure.
            int laid = RestOverlay(plan, fig, RestFeetFrame(container, fig.Box));
            look = laid > 0 ? string.Format("baked look ({0} part(s))", laid) : "baked look NOT LAID";
        }
        string touch = RestTouchable(chest, container, fig) ? "" : ", touch collider added";
        // If this call turned nothing off, an inactive non-chest child is taken to mean that the
        // pedestal was already off when the statue spawned.
        string pedestal = off.Count > 0
            ? "pedestal off: " + string.Join(" + ", off)
            : RestPedestalGone(container, chest) ? "pedestal off at the spawn" : "NO PEDESTAL FOUND";
        return string.Format(CultureInfo.InvariantCulture, "statue on the ground ({0}, figure {1:0.0} high, {2}{3})",
            pedestal, fig.Box.size.y * container.lossyScale.y, look, touch);
    }

    // Takes the pedestal and its loose colliders away and stands the figure's feet on the plan's statue spot.
    internal static RestFigureParts RestStand(RestDecorPlan plan, RespawnChest chest, Transform container, List<string> off)
    {
        RestFigureParts fig = RestFigure(container, chest);
        if (fig == null)
        {
            return null;
        }

        // Pedestal pieces are deactivated as whole objects, while loose colliders are only
        // disabled; the off list is optional and may be null.
        foreach (GameObject piece in fig.Pedestal)
        {
            piece.SetActive(false);
            off?.Add(piece.name);
        }
        foreach (Collider loose in fig.Loose)
        {
            loose.enabled = false;
            off?.Add(loose.GetType().Name);
        }

        Vector3 forward = plan.Holder.forward;
        forward.y = 0f;
        // The rotation is set before the position because the feet point below is read through the
        // container's transform and moves with the turn.
        container.rotation = Quaternion.LookRotation(forward.sqrMagnitude > 1e-06f ? forward.normalized : Vector3.forward, Vector3.up);
        // The target is lowered by RestStatueSink along world down.
        Vector3 target = plan.Holder.TransformPoint(plan.Statue) + Vector3.down * RestStatueSink;
        // Shifting by target minus current feet puts the bottom centre of the figure box exactly
        // on the target, whatever the container's pivot.
        container.position += target - container.TransformPoint(new Vector3(fig.Box.center.x, fig.Box.min.y, fig.Box.center.z));
        return fig;
    }

    private static bool RestPedestalGone(Transform container, RespawnChest chest)
    {
        foreach (Transform child in container)
        {
            // The chest's own branch is excluded, so only an inactive sibling branch counts.
            if (!child.gameObject.activeSelf && !chest.transform.IsChildOf(child))
            {
                return true;
            }
        }
        return false;
    }

    // Hides the spawned figure and lays the captured look in its place; returns how many parts were laid.
    private static int RestOverlay(RestDecorPlan plan, RestFigureParts fig, Matrix4x4 feet)
    {
        foreach (MeshRenderer r in fig.Figure)
        {
            // The spawned renderers stay in the scene and are only hidden, so their transforms and
            // the chest remain intact.
            r.enabled = false;
        }

        // Any earlier overlay is destroyed immediately rather than at frame end, so it cannot
        // remain beside the new one or be found under the same name.
        Transform old = plan.Holder.Find("TFA_RestStatueLook");
        if (old != null)
        {
            UnityEngine.Object.DestroyImmediate(old.gameObject);
        }

        var holder = new GameObject("TFA_RestStatueLook");
        // Parenting with worldPositionStays false means the holder takes on plan.Holder's
        // transform.
        holder.transform.SetParent(plan.Holder, false);
        int laid = 0;
        foreach (RestLookPart part in plan.Look.Parts)
        {
            if (part.Mesh == null)
            {
                continue;
            }

            // The world matrix is the feet frame times the stored relative matrix.
            Matrix4x4 world = feet * part.Rel;
            var piece = new GameObject("TFA_RestStatuePart");
            piece.transform.SetParent(holder.transform, false);
            // Column 3 of the matrix is its translation.
            piece.transform.SetPositionAndRotation(world.GetColumn(3), world.rotation);
            Vector3 scale = world.lossyScale;
            Vector3 parentScale = holder.transform.lossyScale;
            // The world scale is divided by the holder's world scale so the piece keeps its
            // captured world size; the 0.0001 floor avoids dividing by zero on a collapsed axis.
            piece.transform.localScale = new Vector3(
                scale.x / Mathf.Max(0.0001f, parentScale.x),
                scale.y / Mathf.Max(0.0001f, parentScale.y),
                scale.z / Mathf.Max(0.0001f, parentScale.z));
            piece.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
            piece.AddComponent<MeshRenderer>().sharedMaterials = part.Look;
            // Only parts with a mesh are counted.
            laid++;
        }
        return laid;
    }

    // True when the statue still has a live collider; otherwise a trigger box the size of the figure is added.
    private static bool RestTouchable(RespawnChest chest, Transform container, RestFigureParts fig)
    {
        // Inactive children are included, so each collider is also checked to be enabled and
        // active up to the chest.
        foreach (Collider c in chest.GetComponentsInChildren<Collider>(true))
        {
            if (c.enabled && RestActiveUpTo(c.transform, chest.transform))
            {
                return true;
            }
        }

        // The figure box is mapped from container space into the chest's local space, because the
        // new collider is added to the chest.
        Bounds box = RestWorldBounds(chest.transform.worldToLocalMatrix * container.localToWorldMatrix, fig.Box);
        BoxCollider touch = chest.gameObject.AddComponent<BoxCollider>();
        touch.isTrigger = true;
        touch.center = box.center;
        touch.size = box.size;
        // False means no live collider was found and the trigger box was added.
        return false;
    }

    private static string RestHierarchy(Transform top)
    {
        var text = new StringBuilder();
        Matrix4x4 toTop = top.worldToLocalMatrix;
        foreach (Transform t in top.GetComponentsInChildren<Transform>(true))
        {
            int depth = 0;
            // The depth is the number of parent steps to the top, and the top itself is depth 0;
            // the null check ends the walk if t is not under top.
            for (Transform p = t; p != top && p != null; p = p.parent)
            {
                depth++;
            }
            // Indentation is 2 + 2 * depth spaces, and inactive objects are marked as off.
            text.Append(' ', 2 + 2 * depth).Append(t.name).Append(t.gameObject.activeSelf ? "" : " (off)").Append(':');
            foreach (Component component in t.GetComponents<Component>())
            {
                // A null component, such as one whose script is missing, is skipped, as is the
                // Transform every object has.
                if (component == null || component is Transform)
                {
                    continue;
                }

                text.Append(' ').Append(component.GetType().Name);
                switch (component)
                {
                    case MeshFilter filter:
                        if (filter.sharedMesh == null)
                        {
                            break;
                        }
                        // The mesh bounds are reported in the top transform's space, so the y
                        // ranges of all nodes can be compared directly.
                        Bounds box = RestWorldBounds(toTop * t.localToWorldMatrix, filter.sharedMesh.bounds);
                        text.Append(string.Format(CultureInfo.InvariantCulture, "[{0} y {1:0.00}..{2:0.00} w {3:0.0}]",
                            filter.sharedMesh.name, box.min.y, box.max.y, Mathf.Max(box.size.x, box.size.z)));
                        break;
                    case Collider collider:
                        text.Append(collider.enabled ? "" : "(off)").Append(collider.isTrigger ? "(trigger)" : "");
                        break;
                    case SpineCheck spine:
                        text.Append(string.Format(CultureInfo.InvariantCulture, "[{0} points, {1}]",
                            spine.spine != null ? spine.spine.childCount : 0, spine.layerType));
                        break;
                    case MultipleGroundPoints ground:
                        Transform points = t.Find("GroundPoints");
                        text.Append(string.Format(CultureInfo.InvariantCulture, "[{0} points, range {1:0.0}, height {2:0.0}, embed {3}, angle {4:0}, {5}]",
                            points != null ? points.childCount : 0, ground.checkRange, ground.checkHeight, ground.embedCheck, ground.maxAngle, ground.layerType));
                        break;
                }
            }
            text.Append('\n');
        }
        // Each line ends with a newline, so the last one is trimmed.
        return text.ToString().TrimEnd('\n');
    }

    // Swaps the spring's ice rock materials for the given one; returns how many slots were painted.
    internal static int RestPaintPool(Transform spring, Material rock)
    {
        int painted = 0;
        foreach (MeshRenderer r in spring.GetComponentsInChildren<MeshRenderer>(true))
        {
            // sharedMaterials returns an array that is edited and written back, and only when a
            // slot changed.
            Material[] materials = r.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < materials.Length; i++)
            {
                // Slots that already hold the rock material are skipped, so a second call paints
                // nothing and counts zero.
                if (materials[i] != null && materials[i] != rock && materials[i].name.StartsWith(RestSpringRockName, StringComparison.Ordinal))
                {
                    materials[i] = rock;
                    changed = true;
                    painted++;
                }
            }
            if (changed)
            {
                r.sharedMaterials = materials;
            }
        }
        return painted;
    }

    // The shortest turn that points the pose's lid axis straight up.
    internal static Quaternion RestUpright(Quaternion pose, Vector3 lid)
    {
        // This is the shortest-arc rotation from the lid direction to world up: the axis is
        // cross(from, up) and w is 1 + dot(from, up), normalized. For example, a lid along +x
        // gives axis (0, 0, 1) and w 1, which is a 90 degree turn about z.
        Vector3 from = (pose * lid).normalized;
        Vector3 axis = Vector3.Cross(from, Vector3.up);
        float w = 1f + from.y;
        // When the lid points almost straight down the cross product vanishes, so a half turn (w =
        // 0) is taken about an axis perpendicular to the lid, built from the pose's forward, or
        // world right if that is parallel too.
        if (w < 0.0001f)
        {
            axis = Vector3.Cross(from, pose * Vector3.forward);
            axis = axis.sqrMagnitude < 1e-08f ? Vector3.right : axis.normalized;
            w = 0f;
        }
        float length = Mathf.Sqrt(axis.sqrMagnitude + w * w);
        // Applying the turn on the left of the pose makes it a world-space rotation of the whole
        // pose.
        return new Quaternion(axis.x / length, axis.y / length, axis.z / length, w / length) * pose;
    }

    private static Quaternion RestTurn(Vector3 axis, float degrees)
    {
        // The angle is converted from degrees to radians and halved, which gives the axis-angle
        // quaternion (axis * sin(half), cos(half)); the axis is expected to be unit length.
        float half = degrees * 0.017453292f * 0.5f;
        Vector3 v = axis * Mathf.Sin(half);
        return new Quaternion(v.x, v.y, v.z, Mathf.Cos(half));
    }

    internal static float RestOasisScale(float dune, float room)
    {
        // A non-positive half-width leaves the oasis at full size.
        if (dune <= 0f)
        {
            return 1f;
        }
        // The usable radius is the solid room minus a 0.8 margin, held between 6 and 9. For
        // example, a half-width of 10 with a room of 9.5 gives 8.7 / 10 = 0.87; if the first ring
        // fails, the room is 5.5 and the result is min(1, 6 / half-width). The scale never grows
        // past 1.
        float fits = Mathf.Clamp(room - 0.8f, 6f, 9f);
        return Mathf.Min(1f, fits / dune);
    }

    // How far out from the centre the laid ground stays solid all the way round, probing sixteen directions.
    private static float RestOasisRoom(Transform spring, Vector3 centre, float level)
    {
        float room = 5.5f;
        // The rings are at 6, 6.5 and so on up to 9.5 (the next step, 10, passes 9.81), so the
        // result is 5.5 when the first ring fails, or else the last ring that was solid all round.
        for (float radius = 6f; radius <= 9.81f; radius += 0.5f)
        {
            for (int i = 0; i < RestStepTemplates; i++)
            {
                // The angle advances by pi/8 (22.5 degrees) per step.
                float angle = i * 3.1415927f / 8f;
                var from = new Vector3(centre.x + Mathf.Cos(angle) * radius, level + 3f, centre.z + Mathf.Sin(angle) * radius);
                bool solid = false;
                // Each ray starts 3 above the level and reaches 6 down. A hit counts only if it
                // belongs to ground-named terrain and lies within 1.5 of the level, so a ledge or
                // a drop ends the search.
                foreach (RaycastHit hit in Physics.RaycastAll(from, Vector3.down, 6f, (int)HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                {
                    if (hit.collider != null && RestIsGround(hit.collider.transform) && Mathf.Abs(hit.point.y - level) <= 1.5f)
                    {
                        solid = true;
                        break;
                    }
                }
                if (!solid)
                {
                    return room;
                }
            }
            room = radius;
        }
        return room;
    }

    private static bool RestIsGround(Transform t)
    {
        // The transform itself and at most three ancestors are checked for the ground name prefix.
        for (int i = 0; t != null && i < 4; i++, t = t.parent)
        {
            if (t.name.StartsWith(RestGroundName, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    internal static string RestPrefabName(string spawned)
    {
        string name = FinalAscentNames.Plain(spawned ?? "");
        // Repeated clone suffixes are all removed, so "X(Clone)(Clone)" becomes "X".
        while (name.EndsWith("(Clone)", StringComparison.Ordinal))
        {
            name = name.Substring(0, name.Length - "(Clone)".Length).TrimEnd();
        }
        return name;
    }

    private static GameObject RestPrefabOf(PropSpawner tile, Transform spawned)
    {
        GameObject[] props = RestPropsOf(tile);
        if (props == null)
        {
            return null;
        }

        string name = RestPrefabName(spawned.name);
        foreach (GameObject prop in props)
        {
            if (RestPrefabName(prop.name) == name)
            {
                return prop;
            }
        }
        // If no name matches, a tile with a single prop falls back to that prop; otherwise there
        // is no match.
        return props.Length != 1 ? null : props[0];
    }

    // Sizes the oasis to the solid ground round it, sets its water inside the rim and seats the capybaras in it.
    private static string RestShapeOasis(RestDecorPlan plan, PropSpawner tile, Transform oasis)
    {
        Transform palms = oasis.Find(RestOasisPalms);
        if (palms != null && palms.gameObject.activeSelf)
        {
            // The palms are hidden in every case, including when the other parts are missing.
            palms.gameObject.SetActive(false);
        }

        Transform dune = oasis.Find(RestOasisDune);
        Transform pool = oasis.Find(RestOasisPool);
        Transform water = pool != null ? pool.Find(RestOasisWater) : null;
        Transform capy = pool != null ? pool.Find(RestOasisCapy) : null;
        MeshFilter poolFilter = pool != null ? pool.GetComponent<MeshFilter>() : null;
        if (dune == null || water == null || capy == null || poolFilter == null || poolFilter.sharedMesh == null)
        {
            if (dune != null && dune.gameObject.activeSelf)
            {
                dune.gameObject.SetActive(false);
            }

            var missing = new List<string>();
            // Each entry is null unless that part is missing; water, capybara and mesh are
            // reported only when the pool exists, because they are looked up under it.
            foreach (string part in new[]
                     {
                         dune == null ? RestOasisDune : null,
                         pool == null ? RestOasisPool : null,
                         pool != null && water == null ? RestOasisWater : null,
                         pool != null && capy == null ? RestOasisCapy : null,
                         pool != null && (poolFilter == null || poolFilter.sharedMesh == null) ? "pool mesh" : null,
                     })
            {
                if (part != null)
                {
                    missing.Add(part);
                }
            }
            return "oasis parts missing (" + string.Join("/", missing) + " under '" + oasis.name + "'), palms and dune look off";
        }

        // The pose is cached by instance id, so later calls restore the same base scales and
        // positions before scaling, and the scales do not shrink again on each call.
        if (!RestOasisPoses.TryGetValue(oasis.GetInstanceID(), out RestOasisPose pose))
        {
            GameObject prefab = RestPrefabOf(tile, oasis);
            Transform prefabDune = prefab != null ? prefab.transform.Find(RestOasisDune) : null;
            Transform prefabPool = prefab != null ? prefab.transform.Find(RestOasisPool) : null;
            Transform prefabCapy = prefabPool != null ? prefabPool.Find(RestOasisCapy) : null;
            Transform prefabWater = prefabPool != null ? prefabPool.Find(RestOasisWater) : null;
            // If the prefab cannot be found or lacks parts, the pose as spawned is stored and
            // marked as not from a prefab.
            if (prefabDune == null || prefabCapy == null || prefabWater == null)
            {
                pose = new RestOasisPose
                {
                    Dune = dune.localScale,
                    Pool = pool.localScale,
                    Capy = capy.localScale,
                    CapyAt = capy.localPosition,
                    WaterAt = water.localPosition,
                };
            }
            else
            {
                pose = new RestOasisPose
                {
                    Dune = prefabDune.localScale,
                    Pool = prefabPool.localScale,
                    Capy = prefabCapy.localScale,
                    CapyAt = prefabCapy.localPosition,
                    WaterAt = prefabWater.localPosition,
                    Prefab = true,
                };
            }
            // The capybara child positions always come from the spawned object, in child order.
            foreach (Transform one in capy)
            {
                pose.Capys.Add(one.localPosition);
            }
            RestOasisPoses[oasis.GetInstanceID()] = pose;
        }

        dune.localScale = pose.Dune;
        pool.localScale = pose.Pool;
        capy.localScale = pose.Capy;
        capy.localPosition = pose.CapyAt;
        water.localPosition = pose.WaterAt;
        int index = 0;
        foreach (Transform one in capy)
        {
            // Children beyond the stored list keep their current position.
            one.localPosition = index < pose.Capys.Count ? pose.Capys[index] : one.localPosition;
            index++;
        }

        // half the pool's width, taken over the mesh axes that lie flat in the world
        Vector3 extents = poolFilter.sharedMesh.bounds.extents;
        float halfWidth = 0f;
        foreach (Vector3 axis in new[] { pool.TransformVector(extents.x, 0f, 0f), pool.TransformVector(0f, extents.y, 0f), pool.TransformVector(0f, 0f, extents.z) })
        {
            // An axis counts as flat when its vertical part is under half its length, which means
            // it is tilted less than 30 degrees from horizontal; the half-width is the longest
            // such axis measured horizontally.
            if (Mathf.Abs(axis.y) < 0.5f * axis.magnitude)
            {
                halfWidth = Mathf.Max(halfWidth, new Vector2(axis.x, axis.z).magnitude);
            }
        }

        // The water's position in holder space is used to sample the ground height under it.
        Vector3 local = plan.Holder.InverseTransformPoint(water.position);
        float ground = plan.GroundAt != null ? plan.GroundAt(local.x, local.z) : float.NaN;
        if (float.IsNaN(ground))
        {
            return "oasis kept (no ground under it)";
        }

        float level = plan.Holder.TransformPoint(new Vector3(local.x, ground, local.z)).y;
        float room = RestOasisRoom(oasis, water.position, level);
        // The half-width is measured at the cached base scale, so the scale fits the unscaled pool
        // into the room.
        float scale = RestOasisScale(halfWidth, room);
        dune.localScale = pose.Dune * scale;
        pool.localScale = pose.Pool * scale;
        // The capybara group is a child of the pool, so this factor cancels the pool's shrink
        // below RestOasisCapyLeast; their world scale becomes base * max(scale, least).
        capy.localScale = pose.Capy * (Mathf.Max(scale, RestOasisCapyLeast) / scale);

        int up = RestUpAxis(pool, out bool upright);
        float rimTop = poolFilter.sharedMesh.bounds.max[up];
        float floor = RestPondFloor(poolFilter.sharedMesh.name);
        float top = RestPondTop(poolFilter.sharedMesh.name, out float inner);
        float upScale = pool.TransformVector(RestAxis(up)).magnitude;
        float sideScale = pool.TransformVector(RestAxis((up + 1) % 3)).magnitude;
        // The bowl is known only if the pool's up axis is upright and the mesh name gives both a
        // floor and a top.
        bool bowlKnown = upright && !float.IsNaN(top) && !float.IsNaN(floor);
        if (bowlKnown)
        {
            Vector3 waterAt = pose.WaterAt;
            // The water's local position on the pool's up axis is set to the bowl's known top.
            waterAt[up] = top;
            water.localPosition = waterAt;
        }

        // With a known bowl, the rim stands (rimTop - top) * upScale above the water, so a lift of
        // RestOasisRimOver minus that puts the rim RestOasisRimOver above the ground; otherwise
        // the water is lifted by 1.
        float lift = bowlKnown ? RestOasisRimOver - (rimTop - top) * upScale : 1f;
        // The local position is read again because the water moved when it was rescaled and
        // raised.
        local = plan.Holder.InverseTransformPoint(water.position);
        oasis.position += plan.Holder.TransformVector(Vector3.up * (ground + lift - local.y));

        MeshFilter waterFilter = water.GetComponent<MeshFilter>();
        Vector3 middle = water.TransformPoint(waterFilter != null && waterFilter.sharedMesh != null ? waterFilter.sharedMesh.bounds.center : Vector3.zero);
        // The capybaras' room is the rim's inner radius in world units less 0.15 when the bowl is
        // known, or else 0.3 of the scaled half-width.
        float capyRoom = bowlKnown ? inner * sideScale - 0.15f : 0.3f * halfWidth * scale;
        int seated = 0;
        foreach (Transform one in capy)
        {
            if (one.name.StartsWith("Capybara", StringComparison.Ordinal))
            {
                RestSeatCapy(one, middle, water.position.y, capyRoom);
                seated++;
            }
        }

        string waterNote = bowlKnown
            ? string.Format(CultureInfo.InvariantCulture, "water {0:0.00} deep inside its own rim", (top - floor) * upScale)
            : "water on the vanilla level (bowl unknown)";
        return string.Format(CultureInfo.InvariantCulture,
            "oasis {0:0.0} m wide (x{1:0.00}, solid {2:0.0} m round it), {3}, {4:0.00} over the ground, {5} capybara(s) in a {6:0.0} m pool{7}",
            2f * halfWidth * scale, scale, room, waterNote, lift, seated, 2f * capyRoom, pose.Prefab ? "" : " (pose as spawned, no prefab)");
    }

    // Lays the spawned luggage on the ground nearest its bag spot and shapes the spring or oasis tiles.
    private static string RestGround(RestDecorPlan plan)
    {
        // Ground heights and bag spots are in holder space, so mesh bounds are mapped into it too.
        Matrix4x4 toHolder = plan.Holder.worldToLocalMatrix;
        int laid = 0;
        int stood = 0;
        int painted = 0;
        string oasisNote = null;
        string springNote = null;
        bool oasisMissing = false;
        foreach (PropSpawner tile in plan.Holder.GetComponentsInChildren<PropSpawner>(true))
        {
            foreach (Transform spawned in tile.transform)
            {
                // On spring tiles, a child with a dune is treated as the oasis; any other child is
                // a spring basin, which is repainted and shaped.
                if (RestSpringTile(tile))
                {
                    if (spawned.Find(RestOasisDune) != null)
                    {
                        oasisNote = "Mesa oasis: " + RestShapeOasis(plan, tile, spawned);
                    }
                    else
                    {
                        // An oasis tile name with no dune child marks the oasis as not spawned,
                        // and that note overrides any oasis note.
                        oasisMissing |= FinalAscentNames.Plain(tile.name).StartsWith(RestOasisName, StringComparison.Ordinal);
                        painted += plan.PoolRock != null ? RestPaintPool(spawned, plan.PoolRock) : 0;
                        springNote = RestShapeSpring(plan, spawned);
                    }
                    continue;
                }

                Luggage bag = spawned.GetComponentInChildren<Luggage>(true);
                // The respawn chest is a kind of luggage and is left to the statue code.
                if (bag == null || bag is RespawnChest || plan.Bags.Count == 0)
                {
                    continue;
                }

                stood += RestLayFlat(tile, spawned) ? 1 : 0;
                float lowest = float.MaxValue;
                // Only active meshes are taken into the lowest point.
                foreach (MeshFilter filter in spawned.GetComponentsInChildren<MeshFilter>(false))
                {
                    if (filter.sharedMesh != null)
                    {
                        lowest = Mathf.Min(lowest, RestWorldBounds(toHolder * filter.transform.localToWorldMatrix, filter.sharedMesh.bounds).min.y);
                    }
                }
                if (lowest == float.MaxValue)
                {
                    continue;
                }

                Vector3 at = toHolder.MultiplyPoint3x4(spawned.position);
                // The nearest spot is chosen by horizontal distance; its height is used only when
                // the ground query gives NaN or is absent.
                Vector3 nearest = plan.Bags[0];
                foreach (Vector3 spot in plan.Bags)
                {
                    nearest = new Vector2(spot.x - at.x, spot.z - at.z).sqrMagnitude < new Vector2(nearest.x - at.x, nearest.z - at.z).sqrMagnitude ? spot : nearest;
                }
                float ground = plan.GroundAt != null ? plan.GroundAt(at.x, at.z) : float.NaN;
                ground = float.IsNaN(ground) ? nearest.y : ground;
                // The luggage is moved so its lowest mesh point sits 0.04 below the ground, which
                // buries it slightly instead of leaving a gap.
                spawned.position += plan.Holder.TransformVector(Vector3.up * (ground - 0.04f - lowest));
                laid++;
            }
        }

        if (oasisMissing)
        {
            oasisNote = "Mesa oasis did not spawn - capybara spring stands in" + (painted > 0 ? string.Format(" with its basin in oasis sand ({0})", painted) : "");
        }
        else if (painted > 0)
        {
            oasisNote = string.Format("spring basin in oasis sand ({0})", painted);
        }
        return string.Format(CultureInfo.InvariantCulture, "{0} luggage laid on the ground ({1} stood upright){2}{3}",
            laid, stood, oasisNote != null ? ", " + oasisNote : "", springNote != null ? ", " + springNote : "");
    }

    // The water's floor in the pool mesh's up axis, where the bowl is known.
    internal static float RestPondFloor(string mesh)
    {
        // The values are in the pool mesh's local units; any mesh name not recognised gives NaN,
        // which means unknown.
        if (mesh == null)
        {
            return float.NaN;
        }
        if (mesh.StartsWith("Cliff", StringComparison.Ordinal))
        {
            return 0f;
        }
        return mesh.StartsWith("oasis", StringComparison.Ordinal) ? -0.12f : float.NaN;
    }

    // The water's top in the pool mesh's up axis and the inner radius of the rim, where the bowl is known.
    internal static float RestPondTop(string mesh, out float inner)
    {
        bool oasis = mesh != null && mesh.StartsWith("oasis", StringComparison.Ordinal);
        // The inner radius and the top are given only for oasis meshes.
        inner = oasis ? 4.75f : float.NaN;
        return oasis ? 0.9f : float.NaN;
    }

    internal static Vector2 RestPondClamp(Vector2 offset, float room)
    {
        room = Mathf.Max(0f, room);
        // A negative room is treated as 0, which pulls any non-zero offset to the middle. For
        // example, an offset of (3, 4) with a room of 2 becomes (1.2, 1.6).
        return offset.magnitude > room ? offset.normalized * room : offset;
    }

    // Sets a capybara on the water surface and pulls it inside the pool's room.
    private static void RestSeatCapy(Transform capy, Vector3 middle, float surface, float room)
    {
        MeshFilter body = null;
        foreach (MeshFilter filter in capy.GetComponentsInChildren<MeshFilter>(true))
        {
            // The body is the first filter with a mesh unless one named "Cube" appears, and the
            // last such "Cube" wins.
            if (filter.sharedMesh != null && (body == null || filter.name == "Cube"))
            {
                body = filter;
            }
        }
        if (body == null)
        {
            return;
        }

        Bounds box = RestWorldBounds(body.transform.localToWorldMatrix, body.sharedMesh.bounds);
        var offset = new Vector2(box.center.x - middle.x, box.center.z - middle.z);
        // The room is reduced by 0.6 of the body's larger horizontal half-extent so most of the
        // body stays inside the rim.
        Vector2 clamped = RestPondClamp(offset, room - 0.6f * Mathf.Max(box.extents.x, box.extents.z));
        // One move pulls the body's centre horizontally to the clamped offset and vertically onto
        // the water surface.
        capy.position += new Vector3(clamped.x - offset.x, surface - box.center.y, clamped.y - offset.y);
    }

    private static Vector3 RestAxis(int axis)
    {
        Vector3 unit = Vector3.zero;
        // The axis index must be 0, 1 or 2, which gives a unit x, y or z vector.
        unit[axis] = 1f;
        return unit;
    }
}
