/*
 * Dresses the rest ground after it spawns. The statue over the respawn chest loses its pedestal
 * and loose colliders and is stood on a planned spot. If a look was captured earlier with
 * RestCaptureLook, that look is laid over it, and the chest is kept touchable. RestGround walks
 * every PropSpawner tile under the holder. It hands spring tiles to spring or oasis shaping and
 * drops luggage onto the ground. RestShapeOasis records each oasis instance's first pose in
 * RestOasisPoses and restores it before every reshape, so repeated calls scale from the same base
 * instead of compounding. Look parts are stored relative to RestFeetFrame, so capture and overlay
 * must use that same frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentGrow
{
    // The top of what a part draws or collides with, walked through the given matrix
    private static bool RestPartTop(Transform part, Matrix4x4 into, out float top)
    {
        // Starting at MinValue lets the first Max take the real value; when nothing is found,
        // drawn stays false and top is meaningless.
        top = float.MinValue;
        bool drawn = false;
        foreach (MeshFilter mesh in part.GetComponentsInChildren<MeshFilter>(true))
        {
            if (mesh.sharedMesh == null)
                continue;
            // The mesh's local bounds go through its own transform and then the given matrix, so
            // top is measured in that matrix's target space.
            top = Mathf.Max(top, RestWorldBounds(into * mesh.transform.localToWorldMatrix, mesh.sharedMesh.bounds).max.y);
            drawn = true;
        }
        // Inactive children count too, so colliders on switched-off parts still raise the top.
        foreach (Collider c in part.GetComponentsInChildren<Collider>(true))
        {
            if (!RestColliderBox(c, out Bounds box))
                continue;
            top = Mathf.Max(top, RestWorldBounds(into * c.transform.localToWorldMatrix, box).max.y);
            drawn = true;
        }
        return drawn;
    }

    // What a collider covers, in its own transform's local space.
    private static bool RestColliderBox(Collider c, out Bounds local)
    {
        switch (c)
        {
            case BoxCollider box:
                local = new Bounds(box.center, box.size);
                return true;
            case SphereCollider s:
                // A sphere is boxed as a cube as wide as its diameter.
                local = new Bounds(s.center, Vector3.one * (2f * s.radius));
                return true;
            case CapsuleCollider cap:
                // A capsule starts as a cube of its diameter. The axis picked by direction (0 x, 1
                // y, 2 z) then takes the height, but never less than the diameter; radius 0.5 and
                // height 0.6 give 1 along that axis.
                Vector3 size = Vector3.one * (2f * cap.radius);
                // Clamp keeps the index inside the three components the Vector3 indexer accepts.
                size[Mathf.Clamp(cap.direction, 0, 2)] = Mathf.Max(cap.height, 2f * cap.radius);
                local = new Bounds(cap.center, size);
                return true;
            // Mesh colliders without a mesh, and any other collider type, fall through to the
            // false return.
            case MeshCollider mc when mc.sharedMesh != null:
                local = mc.sharedMesh.bounds;
                return true;
        }
        local = default;
        return false;
    }

    // A figure's parts measured relative to its feet, so the same look can be laid again
    // over another figure.
    internal static RestLook RestCaptureLook(RespawnChest chest)
    {
        Transform container = RestStatueHolder(chest);
        RestFigureParts fig = RestFigure(container, chest);
        if (fig == null)
            return null;

        // back undoes the feet frame, so back times a part's world matrix is the part's pose
        // relative to the feet. RestOverlay rebuilds it with feet times Rel.
        Matrix4x4 feet = RestFeetFrame(container, fig.Box);
        Matrix4x4 back = feet.inverse;
        // Height is the content box's local height times the container's world y scale.
        RestLook look = new() { Height = fig.Box.size.y * container.lossyScale.y };
        foreach (MeshRenderer part in fig.Figure)
        {
            MeshFilter mesh = part.GetComponent<MeshFilter>();
            look.Parts.Add(new RestLookPart { Mesh = mesh.sharedMesh, Look = part.sharedMaterials, Rel = back * part.transform.localToWorldMatrix });
        }
        return look;
    }

    private static Matrix4x4 RestFeetFrame(Transform container, Bounds box)
    // Feet at the content's centre on its floor, facing the way the container faces along the ground
    {
        // box is in the container's local space; this picks the bottom-centre point and carries it
        // into world space.
        Vector3 at = container.TransformPoint(new Vector3(box.center.x, box.min.y, box.center.z));

        Vector3 forward = container.forward;
        // Only the ground-plane heading matters. A container facing straight up or down has almost
        // no flat forward, so world forward is used instead.
        forward.y = 0f;
        Quaternion face = Quaternion.LookRotation(forward.sqrMagnitude > 1e-6f ? forward.normalized : Vector3.forward, Vector3.up);

        // Unit scale keeps each part's own scale inside Rel rather than in the frame.
        return Matrix4x4.TRS(at, face, Vector3.one);
    }

    // The statue on the rest ground: pedestal off, stood on the ground, the saved look laid over
    // the figure when there is one, and a touch collider when the chest has none left.
    private static string RestSetStatue(RestDecorPlan plan)
    {
        RespawnChest chest = plan.Holder.GetComponentInChildren<RespawnChest>(true);
        if (chest == null)
            return "no statue to set";

        Transform container = RestStatueHolder(chest);
        // The static flag limits the hierarchy dump to the first statue set per run.
        if (!_statueLogged)
        {
            _statueLogged = true;
            Plugin.Log.LogInfo("[FinalAscent] Rest statue '" + RestPathOf(container) + "' as spawned:\n" + RestHierarchy(container));
        }

        List<string> taken = new();
        // RestStand fills taken with the name of each pedestal object and collider type it
        // switched off.
        RestFigureParts fig = RestStand(plan, chest, container, taken);
        if (fig == null)
            return "statue figure NOT FOUND - left as spawned";

        string said = "own look";
        if (plan.Look != null)
        {
            // The feet frame is taken after RestStand has moved the container, so the look lands
            // on the figure's new spot.
            int said2 = RestOverlay(plan, fig, RestFeetFrame(container, fig.Box));
            said = said2 > 0 ? $"baked look ({said2} part(s))" : "baked look NOT LAID";
        }

        // RestTouchable returns false only when it had to add its own trigger box.
        string touch = RestTouchable(chest, container, fig) ? "" : ", touch collider added";
        // When nothing was taken off now, a pedestal already inactive under the container means an
        // earlier pass removed it at spawn.
        return string.Format(CultureInfo.InvariantCulture, "statue on the ground ({0}, figure {1:0.0} high, {2}{3})",
            taken.Count > 0 ? "pedestal off: " + string.Join(" + ", taken) : RestPedestalGone(container, chest) ? "pedestal off at the spawn" : "NO PEDESTAL FOUND",
            fig.Box.size.y * container.lossyScale.y, said, touch);
    }

    // Every pedestal and loose collider off the statue, the container turned to face the way the
    // holder faces and its feet set on the planned spot, a little sunk into the ground.
    internal static RestFigureParts RestStand(RestDecorPlan plan, RespawnChest chest, Transform container, List<string> off)
    {
        RestFigureParts fig = RestFigure(container, chest);
        if (fig == null)
            return null;

        // off may be null; the objects are still switched off, they just go unrecorded.
        foreach (GameObject plinth in fig.Pedestal)
        {
            plinth.SetActive(false);
            off?.Add(plinth.name);
        }
        foreach (Collider c in fig.Loose)
        {
            c.enabled = false;
            off?.Add(c.GetType().Name);
        }

        // The same flattening as RestFeetFrame, but using the holder's heading, so the statue
        // faces the way the rest ground faces.
        Vector3 forward = plan.Holder.forward;
        forward.y = 0f;
        container.rotation = Quaternion.LookRotation(forward.sqrMagnitude > 1e-6f ? forward.normalized : Vector3.forward, Vector3.up);
        // plan.Statue is in the holder's local space; the target is sunk 0.55 below it.
        Vector3 settle = plan.Holder.TransformPoint(plan.Statue) + Vector3.down * 0.55f;
        // Rotation is set first because the feet point is read through the new rotation. The
        // container is then shifted by the gap, so the feet land exactly on settle; feet at y 2.00
        // and settle at 1.45 move it down 0.55.
        container.position += settle - container.TransformPoint(new Vector3(fig.Box.center.x, fig.Box.min.y, fig.Box.center.z));
        return fig;
    }

    // Was anything taken off the statue already: an inactive child of the container that does
    // not hold the chest.
    private static bool RestPedestalGone(Transform container, RespawnChest chest)
    {
        // Only direct children are checked, and a child above the chest is never counted, since
        // hiding it would hide the chest too.
        foreach (Transform child in container)
            if (!child.gameObject.activeSelf && !chest.transform.IsChildOf(child))
                return true;
        return false;
    }

    // The spawned figure's renderers go off and a copy of every saved look part is laid at the
    // offset the look recorded from the feet.
    private static int RestOverlay(RestDecorPlan plan, RestFigureParts fig, Matrix4x4 feet)
    {
        // The figure's renderers are disabled, not destroyed, so fig.Figure and its box stay
        // valid.
        foreach (MeshRenderer m in fig.Figure)
            m.enabled = false;

        // Any overlay from an earlier call is removed first, so repeated calls do not stack
        // copies. DestroyImmediate makes it go at once rather than at frame end.
        Transform old = plan.Holder.Find("TFA_RestStatueLook");
        if (old != null)
            UnityEngine.Object.DestroyImmediate(old.gameObject);
        GameObject holder = new("TFA_RestStatueLook");
        // Not keeping world position puts the holder at plan.Holder's local origin, with identity
        // local pose.
        holder.transform.SetParent(plan.Holder, false);

        int laid = 0;
        foreach (RestLookPart p in plan.Look.Parts)
        {
            if (p.Mesh == null)
                continue;

            // This reverses the capture: feet frame times the part's offset from the old feet.
            Matrix4x4 m = feet * p.Rel;
            GameObject part = new("TFA_RestStatuePart");
            part.transform.SetParent(holder.transform, false);
            // Column 3 of a TRS matrix is its translation.
            part.transform.SetPositionAndRotation(m.GetColumn(3), m.rotation);

            // The look was measured with its scale as well as position and rotation, so the
            // scale is put back here relative to the holder.
            Vector3 s = m.lossyScale, pr = holder.transform.lossyScale;
            // lossyScale of the matrix is the world scale wanted. Dividing by the holder's world
            // scale turns it into a local scale, and the 1e-4 floor avoids dividing by a zero
            // scale.
            part.transform.localScale = new Vector3(s.x / Mathf.Max(1e-4f, pr.x), s.y / Mathf.Max(1e-4f, pr.y), s.z / Mathf.Max(1e-4f, pr.z));
            part.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
            part.AddComponent<MeshRenderer>().sharedMaterials = p.Look;
            laid++;
        }
        return laid;
    }

    // Keep the chest touchable: an enabled, active collider under it is left standing, otherwise a
    // trigger box covering the figure is added.
    private static bool RestTouchable(RespawnChest chest, Transform container, RestFigureParts fig)
    {
        // Inactive children are searched, but only a collider that is enabled and active up to the
        // chest, per RestActiveUpTo, counts as touchable.
        foreach (Collider c in chest.GetComponentsInChildren<Collider>(true))
            if (c.enabled && RestActiveUpTo(c.transform, chest.transform))
                return true;

        // The figure's box in the chest's own frame
        Bounds mine = RestWorldBounds(chest.transform.worldToLocalMatrix * container.localToWorldMatrix, fig.Box);

        // A trigger box reports contact without blocking movement.
        BoxCollider touch = chest.gameObject.AddComponent<BoxCollider>();
        touch.isTrigger = true;
        touch.center = mine.center;
        touch.size = mine.size;
        return false;
    }

    // The whole hierarchy under a transform, inactive parts included, one line per transform with
    // each component and the facts that gate it.
    private static string RestHierarchy(Transform top)
    {
        StringBuilder line = new();
        // Mesh heights in the dump are given in the top transform's local space.
        Matrix4x4 into = top.worldToLocalMatrix;
        foreach (Transform t in top.GetComponentsInChildren<Transform>(true))
        {
            int depth = 0;
            // Depth counts steps from t up to top, so top itself gets 0 and an indent of two
            // spaces.
            for (Transform up = t; up != top && up != null; up = up.parent)
                depth++;
            line.Append(new string(' ', 2 + 2 * depth)).Append(t.name).Append(t.gameObject.activeSelf ? "" : " (off)").Append(':');

            foreach (Component c in t.GetComponents<Component>())
            {
                // Null components, such as missing scripts, are skipped instead of breaking the
                // dump.
                if (c == null || c is Transform)
                    continue;
                line.Append(' ').Append(c.GetType().Name);
                switch (c)
                {
                    case MeshFilter mf:
                        if (mf.sharedMesh == null)
                            break;
                        Bounds b = RestWorldBounds(into * t.localToWorldMatrix, mf.sharedMesh.bounds);
                        // Shows the mesh name, its height range and its wider horizontal size.
                        line.Append(string.Format(CultureInfo.InvariantCulture, "[{0} y {1:0.00}..{2:0.00} w {3:0.0}]", mf.sharedMesh.name, b.min.y, b.max.y, Mathf.Max(b.size.x, b.size.z)));
                        break;
                    case Collider col:
                        line.Append(col.enabled ? "" : "(off)").Append(col.isTrigger ? "(trigger)" : "");
                        break;
                    case SpineCheck sc:
                        // Reports how many points hang under the spine, or 0 when it has none.
                        line.Append(string.Format(CultureInfo.InvariantCulture, "[{0} points, {1}]", sc.spine != null ? sc.spine.childCount : 0, sc.layerType));
                        break;
                    case MultipleGroundPoints gp:
                        Transform at = t.Find("GroundPoints");
                        line.Append(string.Format(CultureInfo.InvariantCulture, "[{0} points, range {1:0.0}, height {2:0.0}, embed {3}, angle {4:0}, {5}]",
                            at != null ? at.childCount : 0, gp.checkRange, gp.checkHeight, gp.embedCheck, gp.maxAngle, gp.layerType));
                        break;
                }
            }
            line.Append('\n');
        }
        // Only the trailing newline is trimmed, leaving inner lines intact.
        return line.ToString().TrimEnd('\n');
    }

    // The spring's rock materials swapped for the given one; the count of slots changed
    internal static int RestPaintPool(Transform spring, Material rock)
    {
        int painted = 0;
        foreach (MeshRenderer renderer in spring.GetComponentsInChildren<MeshRenderer>(true))
        {
            // sharedMaterials hands back a copy of the array, so edits only take effect when it is
            // assigned back.
            Material[] looks = renderer.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < looks.Length; i++)
            {
                // Slots already holding the rock are skipped, so the count only covers real swaps.
                if (looks[i] != null && looks[i] != rock && looks[i].name.StartsWith(RestSpringRockName, StringComparison.Ordinal))
                {
                    looks[i] = rock;
                    changed = true;
                    painted++;
                }
            }
            if (changed)
                renderer.sharedMaterials = looks;
        }
        return painted;
    }

    // The pose turned the shortest way so that its lid axis points straight up
    internal static Quaternion RestUpright(Quaternion pose, Vector3 lid)
    {
        // The lid axis as it points in world space under the pose.
        Vector3 up = (pose * lid).normalized;
        // For unit vectors u and v, the quaternion (u×v, 1+u·v) normalized turns u onto v the
        // short way, and u·up is just up.y. Example: up (1,0,0) gives axis (0,0,1) and w 1, which
        // is 90° about z.
        Vector3 axis = Vector3.Cross(up, Vector3.up);
        float w = 1f + up.y;
        // When the lid points almost straight down, both the cross product and w vanish. Any axis
        // perpendicular to it with w 0 then gives the 180° turn.
        if (w < 1e-4f)
        {
            axis = Vector3.Cross(up, pose * Vector3.forward);
            // If the pose's forward is parallel to the lid too, world right serves as the axis.
            axis = axis.sqrMagnitude < 1e-8f ? Vector3.right : axis.normalized;
            w = 0f;
        }
        float length = Mathf.Sqrt(axis.sqrMagnitude + w * w);
        // Multiplying on the left applies the correcting turn in world space after the pose.
        return new Quaternion(axis.x / length, axis.y / length, axis.z / length, w / length) * pose;
    }

    /// <summary>
    /// Standard axis-angle quaternion, valid for a unit axis; 90° gives half 45°, so w ≈ 0.707.
    /// </summary>
    private static Quaternion RestTurn(Vector3 axis, float degrees)
    {
        float half = degrees * Mathf.Deg2Rad * 0.5f;
        Vector3 v = axis * Mathf.Sin(half);
        return new Quaternion(v.x, v.y, v.z, Mathf.Cos(half));
    }

    // How far the oasis shrinks to fit the solid ground around it; never grown
    internal static float RestOasisScale(float dune, float room)
    {
        // A non-positive pool radius leaves the oasis at full size.
        if (dune <= 0f)
            return 1f;
        // The allowed radius is the solid room minus 0.8, held between 6 and 9. Room 8 against
        // radius 10 gives 7.2/10 = 0.72. Room 12 against radius 5 gives 9/5, capped at 1.
        float fit = Mathf.Clamp(room - 0.8f, 6f, 9f);
        return Mathf.Min(1f, fit / dune);
    }

    // The widest ring round the centre on which every probe finds rest ground near the level
    private static float RestOasisRoom(Transform spring, Vector3 centre, float level)
    {
        // If even the 6 m ring fails, the default glow size is returned.
        float room = SpringFloorGlowSize;
        // Rings run 6, 6.5 … 9.5; halves add up exactly in float, and 10 passes the 9.81 bound.
        for (float radius = 6f; radius <= 9.81f; radius += 0.5f)
        {
            for (int i = 0; i < RestStepTemplates; i++)
            {
                // Probes sit 22.5° apart, so RestStepTemplates decides how much of the circle is
                // covered.
                float angle = i * Mathf.PI / 8f;
                // Each ray starts 3 above the level and, at length 6, reaches 3 below it.
                Vector3 from = new(centre.x + Mathf.Cos(angle) * radius, level + 3f, centre.z + Mathf.Sin(angle) * radius);
                bool solid = false;
                // RaycastAll returns hits in no set order, so any qualifying hit counts; triggers
                // are ignored.
                foreach (RaycastHit hit in Physics.RaycastAll(from, Vector3.down, 6f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                {
                    if (hit.collider != null && RestIsGround(hit.collider.transform) && Mathf.Abs(hit.point.y - level) <= 1.5f)
                    {
                        solid = true;
                        break;
                    }
                }
                // The first ring with a failing probe ends the search, returning the last ring
                // that was solid all round.
                if (!solid)
                    return room;
            }
            room = radius;
        }
        return room;
    }

    private static bool RestIsGround(Transform t)
    {
        // t and up to three of its ancestors are checked.
        for (int depth = 0; t != null && depth < 4; depth++, t = t.parent)
            if (t.name.StartsWith(RestGroundName, StringComparison.Ordinal))
                return true;
        return false;
    }

    internal static string RestPrefabName(string spawned)
    {
        // After Plain, trailing "(Clone)" suffixes are stripped repeatedly, so a name ending
        // "(Clone) (Clone)" loses both.
        string name = FinalAscentNames.Plain(spawned ?? "");
        while (name.EndsWith("(Clone)", StringComparison.Ordinal))
            name = name.Substring(0, name.Length - "(Clone)".Length).TrimEnd();
        return name;
    }

    // The prop a spawned child came from: by name, or the tile's only prop
    private static GameObject RestPrefabOf(PropSpawner tile, Transform spawned)
    {
        GameObject[] props = RestPropsOf(tile);
        if (props == null)
            return null;

        string name = RestPrefabName(spawned.name);
        foreach (GameObject prop in props)
            if (RestPrefabName(prop.name) == name)
                return prop;
        // With no name match, a tile's only prop is taken as the source; several props give null.
        return props.Length == 1 ? props[0] : null;
    }

    // The oasis set back to the pose it was built in, shrunk to the solid ground around it, raised
    // so its water sits over the ground, and its capybaras seated in the pool.
    private static string RestShapeOasis(RestDecorPlan plan, PropSpawner tile, Transform oasis)
    {
        Transform palms = oasis.Find(RestOasisPalms);
        // The palms are hidden whether or not the rest of the oasis can be shaped.
        if (palms != null && palms.gameObject.activeSelf)
            palms.gameObject.SetActive(false);

        Transform dune = oasis.Find(RestOasisDune);
        Transform pool = oasis.Find(RestOasisPool);
        Transform water = pool != null ? pool.Find(RestOasisWater) : null;
        Transform capy = pool != null ? pool.Find(RestOasisCapy) : null;
        MeshFilter bowl = pool != null ? pool.GetComponent<MeshFilter>() : null;
        // If any required piece is missing, the oasis is left unshaped with its dune hidden.
        if (dune == null || water == null || capy == null || bowl == null || bowl.sharedMesh == null)
        {
            if (dune != null && dune.gameObject.activeSelf)
                dune.gameObject.SetActive(false);

            List<string> missing = new();
            // Present pieces map to null and are dropped. Pieces under the pool are only reported
            // when the pool itself exists.
            foreach (string part in new[]
                     {
                         dune == null ? RestOasisDune : null,
                         pool == null ? RestOasisPool : null,
                         pool != null && water == null ? RestOasisWater : null,
                         pool != null && capy == null ? RestOasisCapy : null,
                         pool != null && (bowl == null || bowl.sharedMesh == null) ? "pool mesh" : null
                     })
            {
                if (part != null)
                    missing.Add(part);
            }
            return "oasis parts missing (" + string.Join("/", missing) + " under '" + oasis.name + "'), palms and dune look off";
        }

        // Keyed by instance ID, so each oasis object is measured once and later reshapes reuse the
        // same base.
        if (!RestOasisPoses.TryGetValue(oasis.GetInstanceID(), out RestOasisPose pose))
        {
            GameObject prefab = RestPrefabOf(tile, oasis);
            Transform prefabDune = prefab != null ? prefab.transform.Find(RestOasisDune) : null;
            Transform prefabPool = prefab != null ? prefab.transform.Find(RestOasisPool) : null;
            Transform prefabCapy = prefabPool != null ? prefabPool.Find(RestOasisCapy) : null;
            Transform prefabWater = prefabPool != null ? prefabPool.Find(RestOasisWater) : null;
            // Prefab values are preferred; without a matching prefab, the spawned values stand in
            // and Prefab stays false.
            if (prefabDune == null || prefabCapy == null || prefabWater == null)
                pose = new RestOasisPose { Dune = dune.localScale, Pool = pool.localScale, Capy = capy.localScale, CapyAt = capy.localPosition, WaterAt = water.localPosition };
            else
                pose = new RestOasisPose { Dune = prefabDune.localScale, Pool = prefabPool.localScale, Capy = prefabCapy.localScale, CapyAt = prefabCapy.localPosition, WaterAt = prefabWater.localPosition, Prefab = true };

            // Capybara child positions are always taken from the spawned instance.
            foreach (Transform c in capy)
                pose.Capys.Add(c.localPosition);
            RestOasisPoses[oasis.GetInstanceID()] = pose;
        }

        dune.localScale = pose.Dune;
        pool.localScale = pose.Pool;
        capy.localScale = pose.Capy;
        capy.localPosition = pose.CapyAt;
        water.localPosition = pose.WaterAt;
        int index = 0;
        foreach (Transform c in capy)
        {
            // Children beyond the recorded list keep their current position.
            c.localPosition = index < pose.Capys.Count ? pose.Capys[index] : c.localPosition;
            index++;
        }

        // The pool's radius along the ground, from its mesh axes that lie flat
        Vector3 extents = bowl.sharedMesh.bounds.extents;
        float radius = 0f;
        // Each mesh half-extent is carried into world space. An axis counts as flat when its
        // vertical part is under half its length, i.e. tilted less than 30°, and its horizontal
        // length gives the radius.
        foreach (Vector3 axis in new[] { pool.TransformVector(extents.x, 0f, 0f), pool.TransformVector(0f, extents.y, 0f), pool.TransformVector(0f, 0f, extents.z) })
        {
            if (Mathf.Abs(axis.y) < 0.5f * axis.magnitude)
                radius = Mathf.Max(radius, new Vector2(axis.x, axis.z).magnitude);
        }

        Vector3 local = plan.Holder.InverseTransformPoint(water.position);
        // GroundAt takes holder-local x and z and answers NaN where there is no ground.
        float ground = plan.GroundAt != null ? plan.GroundAt(local.x, local.z) : float.NaN;
        if (float.IsNaN(ground))
            return "oasis kept (no ground under it)";

        float level = plan.Holder.TransformPoint(new Vector3(local.x, ground, local.z)).y;
        float room = RestOasisRoom(oasis, water.position, level);
        float scale = RestOasisScale(radius, room);
        dune.localScale = pose.Dune * scale;
        pool.localScale = pose.Pool * scale;
        // The capybaras sit under the pool, so dividing by scale cancels the shrink. Their world
        // factor ends up max(scale, least): scale 0.6 with least 0.8 gives local ×1.33 and world
        // ×0.8.
        capy.localScale = pose.Capy * (Mathf.Max(scale, RestOasisCapyLeast) / scale);

        int up = RestUpAxis(pool, out bool upright);
        // The rim is the bowl mesh's highest point along its up axis.
        float rim = bowl.sharedMesh.bounds.max[up];
        float floor = RestPondFloor(bowl.sharedMesh.name);
        float top = RestPondTop(bowl.sharedMesh.name, out float inner);
        // World length of one mesh unit upward and sideways, measured after the pool was rescaled.
        float upScale = pool.TransformVector(RestAxis(up)).magnitude;
        float sideScale = pool.TransformVector(RestAxis((up + 1) % 3)).magnitude;
        // Only meshes with both a floor and a top in the tables count; "Cliff" has a floor but no
        // top, so it is not known.
        bool known = upright && !float.IsNaN(top) && !float.IsNaN(floor);
        if (known)
        {
            Vector3 at = pose.WaterAt;
            // Water is a child of the pool, so the mesh-space top can be set directly on its local
            // position.
            at[up] = top;
            water.localPosition = at;
        }

        // Lifts the ground so the rim ends RestOasisRimOver above it. Rim 1.2, top 0.9 and upScale
        // 2 put the water 0.6 under the rim, so over is RimOver − 0.6. An unknown bowl puts the
        // water 1 above the ground.
        float over = known ? RestOasisRimOver - (rim - top) * upScale : 1f;
        // The water is re-measured after it moved, then the whole oasis is raised along the
        // holder's up so the water sits at ground plus over.
        local = plan.Holder.InverseTransformPoint(water.position);
        oasis.position += plan.Holder.TransformVector(Vector3.up * (ground + over - local.y));

        MeshFilter surface = water.GetComponent<MeshFilter>();
        // The surface mesh's centre is used, or the water's origin when there is no mesh.
        Vector3 centre = water.TransformPoint(surface != null && surface.sharedMesh != null ? surface.sharedMesh.bounds.center : Vector3.zero);
        // A known bowl seats capybaras 0.15 inside its scaled inner radius; otherwise they go
        // within 30% of the scaled pool radius.
        float seat = known ? inner * sideScale - 0.15f : 0.3f * radius * scale;
        int seated = 0;
        foreach (Transform c in capy)
        {
            // Only children whose names start with "Capybara" are seated.
            if (!c.name.StartsWith("Capybara", StringComparison.Ordinal))
                continue;
            RestSeatCapy(c, centre, water.position.y, seat);
            seated++;
        }

        string depth = known
            ? string.Format(CultureInfo.InvariantCulture, "water {0:0.00} deep inside its own rim", (top - floor) * upScale)
            : "water on the vanilla level (bowl unknown)";
        return string.Format(CultureInfo.InvariantCulture, "oasis {0:0.0} m wide (x{1:0.00}, solid {2:0.0} m round it), {3}, {4:0.00} over the ground, {5} capybara(s) in a {6:0.0} m pool{7}",
            2f * radius * scale, scale, room, depth, over, seated, 2f * seat, pose.Prefab ? "" : " (pose as spawned, no prefab)");
    }

    // Everything spawned on the rest ground's tiles: springs and the oasis shaped, luggage laid
    // onto the ground under it.
    private static string RestGround(RestDecorPlan plan)
    {
        Matrix4x4 into = plan.Holder.worldToLocalMatrix;
        int laid = 0;
        int upright = 0;
        int painted = 0;
        string oasisSaid = null;
        string springSaid = null;
        bool oasisTile = false;
        foreach (PropSpawner tile in plan.Holder.GetComponentsInChildren<PropSpawner>(true))
        {
            foreach (Transform spawned in tile.transform)
            {
                // The spring test depends only on the tile, so every child of a spring tile takes
                // this branch.
                if (RestSpringTile(tile))
                {
                    // A child with a dune is the oasis itself; only the last one shaped is
                    // reported.
                    if (spawned.Find(RestOasisDune) != null)
                    {
                        oasisSaid = "Mesa oasis: " + RestShapeOasis(plan, tile, spawned);
                    }
                    else
                    {
                        // A tile named for the oasis that spawned a plain spring is remembered for
                        // the closing message.
                        oasisTile |= FinalAscentNames.Plain(tile.name).StartsWith(RestOasisName, StringComparison.Ordinal);
                        painted += plan.PoolRock != null ? RestPaintPool(spawned, plan.PoolRock) : 0;
                        springSaid = RestShapeSpring(plan, spawned);
                    }
                    continue;
                }

                Luggage bag = spawned.GetComponentInChildren<Luggage>(true);
                // Chests are skipped, and bags are left alone when the plan has no bag spots.
                if (bag == null || bag is RespawnChest || plan.Bags.Count == 0)
                    continue;

                upright += RestLayFlat(tile, spawned) ? 1 : 0;
                float bottom = float.MaxValue;
                // Only active meshes decide the bag's bottom, measured in holder space.
                foreach (MeshFilter mesh in spawned.GetComponentsInChildren<MeshFilter>(false))
                {
                    if (mesh.sharedMesh != null)
                        bottom = Mathf.Min(bottom, RestWorldBounds(into * mesh.transform.localToWorldMatrix, mesh.sharedMesh.bounds).min.y);
                }
                // A bag with no mesh has no bottom to lay and is left where it is.
                if (bottom == float.MaxValue)
                    continue;

                // The ground under the bag, or else the height of the nearest planned bag spot
                Vector3 at = into.MultiplyPoint3x4(spawned.position);
                Vector3 nearest = plan.Bags[0];
                foreach (Vector3 spot in plan.Bags)
                    nearest = new Vector2(spot.x - at.x, spot.z - at.z).sqrMagnitude < new Vector2(nearest.x - at.x, nearest.z - at.z).sqrMagnitude ? spot : nearest;
                float ground = plan.GroundAt != null ? plan.GroundAt(at.x, at.z) : float.NaN;
                ground = float.IsNaN(ground) ? nearest.y : ground;
                // Moves the bag so its bottom sits 0.04 below the ground; ground 2.0 and bottom
                // 2.5 move it down 0.54.
                spawned.position += plan.Holder.TransformVector(Vector3.up * (ground - 0.04f - bottom));
                laid++;
            }
        }

        // An oasis tile that spawned a spring overrides any oasis shaping message.
        if (oasisTile)
            oasisSaid = "Mesa oasis did not spawn - capybara spring stands in" + (painted > 0 ? string.Format(" with its basin in oasis sand ({0})", painted) : "");
        else if (painted > 0)
            oasisSaid = string.Format("spring basin in oasis sand ({0})", painted);

        return string.Format(CultureInfo.InvariantCulture, "{0} luggage laid on the ground ({1} stood upright){2}{3}",
            laid, upright, oasisSaid != null ? ", " + oasisSaid : "", springSaid != null ? ", " + springSaid : "");
    }

    // The pond's floor height in its mesh's own space, where the mesh is known
    internal static float RestPondFloor(string mesh)
    {
        if (mesh == null)
            return float.NaN;
        // Floor heights are known only for these two mesh name prefixes.
        if (mesh.StartsWith("Cliff", StringComparison.Ordinal))
            return 0f;
        if (mesh.StartsWith("oasis", StringComparison.Ordinal))
            return -0.12f;
        return float.NaN;
    }

    // The pond's water height and inner radius in its mesh's own space, where the mesh is known
    internal static float RestPondTop(string mesh, out float inner)
    {
        bool oasis = mesh != null && mesh.StartsWith("oasis", StringComparison.Ordinal);
        // Only "oasis" meshes have a known water top (0.9) and inner radius (4.75); anything else
        // is NaN.
        inner = oasis ? 4.75f : float.NaN;
        return oasis ? 0.9f : float.NaN;
    }

    internal static Vector2 RestPondClamp(Vector2 offset, float room)
    {
        // A negative room counts as zero. Longer offsets are cut to room length: (3,4) with room
        // 2.5 becomes (1.5,2). A zero offset is returned unchanged.
        room = Mathf.Max(0f, room);
        return offset.magnitude > room ? offset.normalized * room : offset;
    }
}
