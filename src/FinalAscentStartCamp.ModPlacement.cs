/*
 * Makes inert copies of scene templates and decides where on the start plateau such copies may
 * stand, then scatters a style's own layers over the plateau. Copying refuses templates whose root
 * is networked, has a body or is an item, drops children that are networked or items, then strips
 * the copy's scripts and physics, animation and effect parts, removing or disabling each one and
 * counting the results in the run's tally. The placement queries read the run's plot and turn flat
 * whenever the run is measuring; ModReserve records claimed circles in run.Pending, and ModFree
 * checks against them. Layered scatter builds a 4 m cell grid, sizes each layer per hectare,
 * scales it down by bucket caps and the shared budget, and draws seeded tries for ModTry, writing
 * what it places into the plot's print.
 */
using Photon.Pun;
using System;
using System.Collections.Generic;
using TrueFinalAscent.Api;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TrueFinalAscent;

internal static partial class FinalAscentStartCamp
{
    // --- In-run ground modding. Copying -------------------------------------

    /// <summary>
    /// Copies a template into a group. A template with a network view, a body
    /// or an item on its root is refused; children carrying those are dropped,
    /// and every script that could reach the game is stripped.
    /// </summary>
    static GameObject ModCopy(GameObject source, Transform group, string name, string[] keep, bool layer, ModTally t)
    {
        if (source.GetComponent<PhotonView>() != null || source.GetComponent<Rigidbody>() != null
            || source.GetComponent<Item>() != null)
        {
            // A refused root is counted and nothing is instantiated, so the caller gets null and
            // the group is untouched.
            t.Rejected++;
            return null;
        }
        // The copy is parented with worldPositionStays false, so it keeps the template's local
        // transform under the group.
        GameObject copy = Object.Instantiate(source, group, false);
        copy.name = name;
        Transform root = copy.transform;
        // The child array is captured once; destroying a child also destroys its descendants later
        // in the array, which then compare equal to null and are skipped by the first check.
        foreach (Transform child in copy.GetComponentsInChildren<Transform>(true))
        {
            if (child == null || child == root)
            {
                continue;
            }
            if (child.GetComponent<PhotonView>() != null || child.GetComponent<Item>() != null)
            {
                // Counts every view and item in the dropped subtree, not just those on the child
                // itself.
                t.Views += child.GetComponentsInChildren<PhotonView>(true).Length;
                t.Items += child.GetComponentsInChildren<Item>(true).Length;
                Object.DestroyImmediate(child.gameObject);
            }
        }
        // Activation comes after stripping, so when the template is inactive the removed scripts
        // never get Awake or OnEnable on the copy.
        ModStrip(copy, keep, layer, t);
        if (!copy.activeSelf)
        {
            copy.SetActive(true);
        }
        return copy;
    }

    /// <summary>
    /// Copies a template for a draw that places by hand. Returns null when the
    /// run is closed or the template cannot be copied.
    /// </summary>
    internal static GameObject ModCopyForDress(ModRun run, GameObject template, string name)
    {
        if (!run.Open || template == null || run.DressGroup == null)
        {
            return null;
        }
        // With keep null and layer false, ModKeeps keeps only scripts outside the game assemblies
        // or judged harmless by ModHarmless; trigger colliders, lights and audio stay.
        GameObject copy = ModCopy(template, run.DressGroup, name ?? FinalAscentStartPool.Plain(template.name), null, false, run.Tally);
        if (copy == null)
        {
            // The key joins run id and template name, so each refused template warns once per run.
            FinalAscentModBiomes.WarnOnce("startcopy|" + run.Id + "|" + template.name,
                "Start dress '" + run.Id + "': template '" + template.name + "' has a network, body or item root - not copied.");
            return null;
        }
        // Copies is counted only for a successful copy; refusals were already counted as Rejected
        // inside ModCopy.
        run.Tally.Copies++;
        return copy;
    }

    /// <summary>
    /// Removes or neutralises the parts that could act on the game. Scripts are destroyed first,
    /// then joints, constant forces, bodies, cloth, particles and animators; with layer set,
    /// lights, audio sources and stray trigger colliders go too. Any part that cannot be destroyed
    /// is disabled or made kinematic instead, and every outcome is counted in the tally.
    /// </summary>
    static void ModStrip(GameObject top, string[] keep, bool layer, ModTally t)
    {
        // Objects holding a kept script; in layer mode their trigger colliders survive the final
        // sweep.
        HashSet<GameObject> kept = new();
        // Two passes because Unity will not destroy a script that another component still
        // requires; once the dependent goes in the first pass, the second can remove it.
        for (int pass = 0; pass < 2; ++pass)
        {
            foreach (MonoBehaviour script in top.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (script == null)
                {
                    continue;
                }
                if (ModKeeps(script, keep, layer))
                {
                    kept.Add(script.gameObject);
                    continue;
                }
                bool isView = script is PhotonView;
                bool isItem = script is Item;
                // Type flags are read before destruction, because the reference no longer behaves
                // as a live object afterwards.
                Object.DestroyImmediate(script);
                // Unity's overloaded equality makes a destroyed object equal null, so counting
                // here only records removals that really happened.
                if (script == null)
                {
                    t.Views += isView ? 1 : 0;
                    t.Items += isItem ? 1 : 0;
                    t.Scripts += isView || isItem ? 0 : 1;
                }
            }
        }
        foreach (Joint joint in top.GetComponentsInChildren<Joint>(true))
        {
            if (joint != null && ModRemove(joint, t))
            {
                t.Joints++;
            }
        }
        foreach (ConstantForce force in top.GetComponentsInChildren<ConstantForce>(true))
        {
            // A force that survived removal is disabled so it pushes nothing.
            if (force != null && !ModRemove(force, t))
            {
                force.enabled = false;
            }
        }
        foreach (Rigidbody body in top.GetComponentsInChildren<Rigidbody>(true))
        {
            if (body == null)
            {
                continue;
            }
            if (ModRemove(body, t))
            {
                t.Bodies++;
            }
            else
            {
                // A body that cannot be removed is made kinematic, so physics no longer moves it.
                body.isKinematic = true;
            }
        }
        foreach (Component part in top.GetComponentsInChildren<Component>(true))
        {
            // Cloth is matched by type name rather than by type.
            if (part != null && part.GetType().Name == "Cloth")
            {
                ModRemove(part, t);
            }
        }
        foreach (ParticleSystem particles in top.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (particles == null)
            {
                continue;
            }
            ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
            // The renderer is read before the system is destroyed; if the system goes, the
            // renderer is removed as well or, failing that, hidden.
            if (ModRemove(particles, t))
            {
                t.Particles++;
                if (renderer != null && !ModRemove(renderer, t))
                {
                    renderer.enabled = false;
                }
            }
            else
            {
                // A surviving system is silenced three ways: it will not start on awake, emits
                // nothing, and is stopped with its live particles cleared, and its renderer is
                // hidden.
                ParticleSystem.MainModule main = particles.main;
                main.playOnAwake = false;
                ParticleSystem.EmissionModule emission = particles.emission;
                emission.enabled = false;
                particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                if (renderer != null)
                {
                    renderer.enabled = false;
                }
            }
        }
        foreach (Behaviour behaviour in top.GetComponentsInChildren<Behaviour>(true))
        {
            if (behaviour == null)
            {
                continue;
            }
            if (behaviour is Animator || behaviour is Animation)
            {
                if (ModRemove(behaviour, t))
                {
                    t.Animators++;
                }
                else
                {
                    behaviour.enabled = false;
                }
            }
            else if (layer && (behaviour is Light || behaviour is AudioSource))
            {
                if (!ModRemove(behaviour, t))
                {
                    behaviour.enabled = false;
                }
            }
        }
        // Trigger colliders survive unless this is a layer copy.
        if (!layer)
        {
            return;
        }
        foreach (Collider collider in top.GetComponentsInChildren<Collider>(true))
        {
            // A trigger is kept only when its object holds a kept script, which may depend on it.
            if (collider != null && collider.isTrigger && !kept.Contains(collider.gameObject))
            {
                Object.DestroyImmediate(collider);
            }
        }
    }

    // Removes a part together with every script on its object that requires
    // it. Returns false when the part survived.
    static bool ModRemove(Component part, ModTally t)
    {
        GameObject owner = part.gameObject;
        Type partType = part.GetType();
        foreach (MonoBehaviour holder in owner.GetComponents<MonoBehaviour>())
        {
            // The object cast excludes the part itself when the part is a MonoBehaviour, so it is
            // not treated as its own holder.
            if (holder != null && (object)holder != part && ModRequires(holder.GetType(), partType))
            {
                Object.DestroyImmediate(holder);
                // Counts a holder only when it really went away.
                t.Holders += holder == null ? 1 : 0;
            }
        }
        Object.DestroyImmediate(part);
        if (part == null)
        {
            return true;
        }
        // A part still alive after destruction is counted as stuck; callers then fall back to
        // disabling it.
        t.Stuck++;
        return false;
    }

    // Whether a script names the part in one of its RequireComponent attributes.
    static bool ModRequires(Type script, Type part)
    {
        object[] attributes;
        try
        {
            attributes = script.GetCustomAttributes(typeof(RequireComponent), true);
        }
        catch (Exception)
        {
            return false;
        }
        foreach (RequireComponent require in attributes)
        {
            foreach (Type needed in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
            {
                // IsAssignableFrom also matches base types, so a script requiring Collider counts
                // as requiring a BoxCollider.
                if (needed != null && needed.IsAssignableFrom(part))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// A script is safe when its assembly is not in ModGameCode, or when ModHarmless passes it.
    /// Hand placement keeps every safe script; layers keep only safe scripts whose type name is
    /// listed in keep, so a null keep drops every script from a layer copy.
    /// </summary>
    static bool ModKeeps(MonoBehaviour one, string[] keep, bool layer)
    {
        bool safe = Array.IndexOf(ModGameCode, one.GetType().Assembly) < 0 || ModHarmless(one);
        if (!layer)
        {
            return safe;
        }
        return safe && keep != null && Array.IndexOf(keep, one.GetType().Name) >= 0;
    }

    /// <summary>
    /// Whether a game script can neither hurt, afflict nor move the player.
    /// </summary>
    internal static bool ModHarmless(MonoBehaviour one)
    {
        // A climb surface is harmless only when it applies neither a status nor petrification.
        if (one is ClimbModifierSurface surface)
        {
            return !surface.applyStatus && !surface.applyPetrify;
        }
        if (one is WaterZone || one is AudioLoop || one is BakedVolumeLight || one is WobbleSpinBounce)
        {
            return true;
        }
        if (one is StatusEmitter emitter)
        {
            // An emitter is harmless only when its amount is negative; zero counts as harmful.
            return emitter.amount < 0f;
        }
        if (one is Peak.StatusFieldBase field)
        {
            // A field must lower status over time (a zero rate counts as harmful) and add nothing
            // on entry.
            if (field.statusAmountPerSecond >= 0f || field.statusAmountOnEntry > 0f)
            {
                return false;
            }
            // A null list of extra statuses counts as empty; any extra status that rises over time
            // makes the field harmful.
            foreach (Peak.StatusFieldBase.StatusFieldStatus status in field.additionalStatuses ?? new List<Peak.StatusFieldBase.StatusFieldStatus>())
            {
                if (status != null && status.statusAmountPerSecond > 0f)
                {
                    return false;
                }
            }
            return true;
        }
        if (one is CollisionModifier hit)
        {
            // A collision modifier must do nothing at all: no damage, knockback, extra modifiers,
            // petrification or bounce animation, and it must stay standable.
            return hit.damage == 0f && hit.knockback == 0f
                && (hit.additionalMods == null || hit.additionalMods.Count == 0)
                && !hit.applyPetrify && hit.standable && hit.bounceAnimator == null;
        }
        // Any other game script is treated as harmful.
        return false;
    }

    // --- Where a placement may stand ----------------------------------------

    // 0 when the circle is clear; otherwise which guard it hit: the door fans
    // or the fire, the built hull, the path, or a keep-out.
    static int ModGuard(PlateauPlot plot, float x, float z, float r)
    {
        // Guards run in a fixed order, so a circle touching several reports the first one hit.
        Field field = plot.F;
        Vector3 anchor = field.Anchor;
        // The fire check keeps the circle's edge at least 6 m from the anchor; with r 2, the
        // centre must lie at least 8 m away.
        if (ModFanHit(FanNormalSpots, anchor, x, z, r) || ModFanHit(FanMegaSpots, anchor, x, z, r)
            || ModFanHit(FanSpareSpots, anchor, x, z, r)
            || (x - anchor.x) * (x - anchor.x) + (z - anchor.z) * (z - anchor.z) < (r + 6f) * (r + 6f))
        {
            return 1;
        }
        // The hull test only applies when the hull box is set and not a single point; the box is
        // then padded by 6 m on every side, with the hull's y standing for world z.
        if (plot.HullMin.x <= plot.HullMax.x && plot.HullMin != plot.HullMax
            && x + r > plot.HullMin.x - 6f && x - r < plot.HullMax.x + 6f
            && z + r > plot.HullMin.y - 6f && z - r < plot.HullMax.y + 6f)
        {
            return 2;
        }
        // The path band starts 20 m past the anchor and ends at field.Zf, and is 4 m wide on each
        // side; with r 2, a point 5 m from the path line is inside because 5 is below 6.
        if (z + r >= anchor.z + 20f && z - r <= field.Zf && Mathf.Abs(x - PathX(field, z)) < 4f + r)
        {
            return 3;
        }
        foreach (Spot spot in field.KeepOut)
        {
            // Keep-out spots are circles, so the test compares squared distance with the squared
            // sum of the radii; touching exactly is allowed.
            float reach = r + spot.R;
            if ((x - spot.X) * (x - spot.X) + (z - spot.Z) * (z - spot.Z) < reach * reach)
            {
                return 4;
            }
        }
        return 0;
    }

    static bool ModFanHit(Vector2[] spots, Vector3 anchor, float x, float z, float r)
    {
        // Fan spots are offsets from the anchor, each padded by 3 m.
        float reach = r + 3f;
        foreach (Vector2 spot in spots)
        {
            float dx = x - (anchor.x + spot.x);
            float dz = z - (anchor.z + spot.y);
            if (dx * dx + dz * dz < reach * reach)
            {
                return true;
            }
        }
        return false;
    }

    // The world-space circle a part covers on the ground, from its mesh and
    // its solid colliders.
    static bool ModFootprint(Transform part, out float x, out float z, out float r)
    {
        x = 0f;
        z = 0f;
        r = 0f;
        bool found = false;
        Bounds bounds = default;
        MeshFilter filter = part.GetComponent<MeshFilter>();
        Renderer renderer = part.GetComponent<Renderer>();
        Mesh mesh = renderer is SkinnedMeshRenderer skinned ? skinned.sharedMesh
            : filter != null ? filter.sharedMesh : null;
        if (renderer != null && renderer.enabled && mesh != null)
        {
            // Mesh bounds are taken in the part's local space, so the same transform can later
            // carry them and the collider bounds to world space together.
            bounds = mesh.bounds;
            found = true;
        }
        foreach (Collider collider in part.GetComponents<Collider>())
        {
            // Only enabled solid colliders widen the footprint; triggers and disabled ones do not.
            if (collider.enabled && !collider.isTrigger && ModLocalBounds(collider, out Bounds local))
            {
                if (found)
                {
                    bounds.Encapsulate(local);
                }
                else
                {
                    bounds = local;
                    found = true;
                }
            }
        }
        if (!found)
        {
            return false;
        }
        Matrix4x4 toWorld = part.localToWorldMatrix;
        float minX = float.MaxValue, maxX = float.MinValue;
        float minZ = float.MaxValue, maxZ = float.MinValue;
        // Bits 0, 1 and 2 of the corner index choose the sign on x, y and z, giving all eight
        // corners of the local box.
        for (int corner = 0; corner < 8; ++corner)
        {
            Vector3 point = toWorld.MultiplyPoint3x4(bounds.center + Vector3.Scale(bounds.extents,
                new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f)));
            minX = Mathf.Min(minX, point.x);
            maxX = Mathf.Max(maxX, point.x);
            minZ = Mathf.Min(minZ, point.z);
            maxZ = Mathf.Max(maxZ, point.z);
        }
        x = (minX + maxX) * 0.5f;
        z = (minZ + maxZ) * 0.5f;
        // The radius is half the larger side of the world box on the ground; a 4 by 2 footprint
        // gives r 2 centred in the box.
        r = Mathf.Max(maxX - minX, maxZ - minZ) * 0.5f;
        return true;
    }

    static bool ModLocalBounds(Collider one, out Bounds b)
    {
        if (one is BoxCollider box)
        {
            b = new Bounds(box.center, box.size);
            return true;
        }
        if (one is SphereCollider sphere)
        {
            b = new Bounds(sphere.center, Vector3.one * (2f * sphere.radius));
            return true;
        }
        if (one is CapsuleCollider capsule)
        {
            // The capsule is boxed as a cube of its larger dimension, so the box covers it
            // whichever axis it points along.
            b = new Bounds(capsule.center, Vector3.one * Mathf.Max(2f * capsule.radius, capsule.height));
            return true;
        }
        if (one is MeshCollider meshCollider)
        {
            if (meshCollider.sharedMesh != null)
            {
                b = meshCollider.sharedMesh.bounds;
                return true;
            }
        }
        else if (one is CharacterController controller)
        {
            b = new Bounds(controller.center, new Vector3(2f * controller.radius,
                Mathf.Max(2f * controller.radius, controller.height), 2f * controller.radius));
            return true;
        }
        // A mesh collider without a mesh falls through here too and, not being terrain, yields no
        // bounds.
        return ModTerrainBounds(one, out b);
    }

    // Terrain is read by name so the mod needs no terrain module.
    static bool ModTerrainBounds(Component one, out Bounds b)
    {
        b = default;
        Type type = one.GetType();
        if (type.Name != "TerrainCollider")
        {
            return false;
        }
        // Reflection reads terrainData.size without a compile-time reference to the terrain types;
        // any missing step leaves no bounds.
        object data = type.GetProperty("terrainData")?.GetValue(one, null);
        object size = data?.GetType().GetProperty("size")?.GetValue(data, null);
        if (!(size is Vector3 extent))
        {
            return false;
        }
        // Terrain grows from its local origin, so the box is centred at half its size.
        b = new Bounds(extent * 0.5f, extent);
        return true;
    }

    /// <summary>
    /// The zone of the plateau a circle stands in, or None when it leaves the
    /// plateau or touches a guarded spot.
    /// </summary>
    internal static TfaStartZone ModZone(ModRun run, float x, float z, float r)
    {
        PlateauPlot plot = run.Plot;
        // NaN and infinite points, points outside the plot's sides or before Z0, and circles that
        // hit a guard all give None.
        if (float.IsNaN(x) || float.IsNaN(z) || float.IsInfinity(x) || float.IsInfinity(z)
            || x < plot.Left || x > plot.Right || z < plot.Z0 || ModGuard(plot, x, z, r) != 0)
        {
            return TfaStartZone.None;
        }
        StartZone zone = plot.ZoneAt(x, z);
        if (zone == StartZone.Fill)
        {
            // Fill ground counts as Front only up to 72 m past Zf and only where the fill has a
            // height.
            if (!(z <= plot.Zf + 72f) || float.IsNaN(plot.FillHeight(x, z)))
            {
                return TfaStartZone.None;
            }
            return TfaStartZone.Front;
        }
        // While measuring, the laid check is skipped, so zones are reported before any ground
        // exists.
        if (!run.Measuring && !plot.Laid(x, z))
        {
            return TfaStartZone.None;
        }
        switch (zone)
        {
            case StartZone.Bed:
                return TfaStartZone.Bed;
            case StartZone.PathEdge:
                return TfaStartZone.Path;
            case StartZone.Back:
                return TfaStartZone.Back;
            case StartZone.Berm:
                return TfaStartZone.Sides;
            // Any other zone of the plot maps to the open field.
            default:
                return TfaStartZone.Field;
        }
    }

    /// <summary>
    /// The ground height at a point, or NaN while measuring or off the ground.
    /// </summary>
    internal static float ModHeight(ModRun run, float x, float z)
    {
        PlateauPlot plot = run.Plot;
        if (run.Measuring || float.IsNaN(x) || float.IsNaN(z) || x < plot.Left || x > plot.Right || z < plot.Z0)
        {
            return float.NaN;
        }
        // Up to the front line the height comes from the laid mesh; past it, from the fill, up to
        // 72 m beyond Zf.
        if (z <= plot.FrontAt(x))
        {
            if (!plot.Laid(x, z))
            {
                return float.NaN;
            }
            return plot.MeshHeight(x, z, out Vector3 _);
        }
        if (!(z <= plot.Zf + 72f))
        {
            return float.NaN;
        }
        return plot.FillHeight(x, z);
    }

    internal static Vector3 ModNormal(ModRun run, float x, float z)
    {
        PlateauPlot plot = run.Plot;
        // On laid mesh ground the mesh normal is used directly.
        if (!run.Measuring && !float.IsNaN(x) && !float.IsNaN(z) && x >= plot.Left && x <= plot.Right
            && z >= plot.Z0 && z <= plot.FrontAt(x) && plot.Laid(x, z))
        {
            plot.MeshHeight(x, z, out Vector3 normal);
            return normal;
        }
        // Elsewhere the normal comes from central differences 1 m each side; a rise of 1 m per
        // metre along x gives dx 2, so the normal (-2, 2, 0) tilts 45 degrees.
        float dx = ModHeight(run, x + 1f, z) - ModHeight(run, x - 1f, z);
        float dz = ModHeight(run, x, z + 1f) - ModHeight(run, x, z - 1f);
        if (!float.IsNaN(dx) && !float.IsNaN(dz))
        {
            return new Vector3(-dx, 2f, -dz).normalized;
        }
        // If any sample is NaN, as always while measuring, the normal is straight up.
        return Vector3.up;
    }

    // The lowest ground under the centre and four points at radius r.
    internal static float ModLowest(ModRun run, float x, float z, float r)
    {
        float lowest = float.NaN;
        // Samples are the centre and the four axis points at distance r; off-ground samples are
        // ignored, so the result is NaN only when all five are.
        foreach (Vector2 offset in new[] { Vector2.zero, new Vector2(-r, 0f), new Vector2(r, 0f), new Vector2(0f, -r), new Vector2(0f, r) })
        {
            float height = ModHeight(run, x + offset.x, z + offset.y);
            if (!float.IsNaN(height) && (float.IsNaN(lowest) || height < lowest))
            {
                lowest = height;
            }
        }
        return lowest;
    }

    internal static bool ModFree(ModRun run, float x, float z, float r)
    {
        // A NaN or negative radius is treated as a point.
        r = float.IsNaN(r) || r < 0f ? 0f : r;
        // The plot's own free check is skipped while measuring; the zone check and pending
        // reservations still apply.
        if (ModZone(run, x, z, r) == TfaStartZone.None || !run.Measuring && !run.Plot.IsFree(x, z, r, false))
        {
            return false;
        }
        foreach (Spot spot in run.Pending)
        {
            float reach = r + spot.R;
            // Pending spots use strict overlap, so circles that just touch are both free.
            if ((x - spot.X) * (x - spot.X) + (z - spot.Z) * (z - spot.Z) < reach * reach)
            {
                return false;
            }
        }
        return true;
    }

    internal static bool ModReserve(ModRun run, float x, float z, float r)
    {
        if (!run.Open || !ModFree(run, x, z, r))
        {
            return false;
        }
        // Reserving after the free check keeps reservations from overlapping each other; the
        // stored radius is never negative.
        run.Pending.Add(new Spot { X = x, Z = z, R = Mathf.Max(r, 0f), Rock = false, Hard = true });
        return true;
    }

    // --- Layered scatter -----------------------------------------------------

    /// <summary>
    /// Places a style's own layers on the plateau, each clipped by its bucket's
    /// cap and by the total budget. Returns the number placed.
    /// </summary>
    static int ModPlaceLayers(ModRun run, FinalAscentStartModStyle style, Transform own)
    {
        if (!style.OwnLayers || style.ModLayers.Count == 0)
        {
            // A style without its own layers still writes one print entry with zero.
            run.Plot.Print.Add('m', 0);
            return 0;
        }
        PlateauPlot plot = run.Plot;
        // The Front strip beyond the plateau is gridded only when some layer can use it.
        bool anyFront = style.ModLayers.Exists(l => (l.Zones & TfaStartZone.Front) != 0);
        List<ModCell> cells = ModCells(run, anyFront);
        int count = style.ModLayers.Count;
        List<int>[] eligible = new List<int>[count];
        int[] wants = new int[count];
        Dictionary<string, int> byBucket = new();
        int total = 0;
        for (int i = 0; i < count; ++i)
        {
            FinalAscentStartModStyle.ModLayer layer = style.ModLayers[i];
            eligible[i] = new();
            // Cover keeps 6 m from the hull, other kinds 14 m, each with 2 m of slack.
            float gap = layer.Kind == TfaStartKind.Cover ? 6f : 14f;
            for (int c = 0; c < cells.Count; ++c)
            {
                if ((cells[c].Zone & layer.Zones) != 0 && ModHullGap(plot, cells[c].X, cells[c].Z) >= gap - 2f)
                {
                    eligible[i].Add(c);
                }
            }
            // Each cell covers 16 square metres, so with 500 eligible cells and 50 per hectare a
            // layer wants 500 * 16 * 50 / 10000 = 40.
            wants[i] = Mathf.RoundToInt(eligible[i].Count * 16f * layer.PerHa / 10000f);
            string bucket = ModBucket(layer.Kind);
            byBucket.TryGetValue(bucket, out int sum);
            byBucket[bucket] = sum + wants[i];
            total += wants[i];
        }
        // One factor scales every layer to what remains of the 1000-piece budget; with 900 already
        // used and 200 wanted, each layer gets half.
        float byBudget = total > 0
            ? Mathf.Clamp01((float)(1000 - FinalAscentStartBudget.Total) / total)
            : 1f;
        int placed = 0;
        for (int i = 0; i < count; ++i)
        {
            FinalAscentStartModStyle.ModLayer layer = style.ModLayers[i];
            string bucket = ModBucket(layer.Kind);
            // Rock, plant and cover buckets have their own caps; other kinds have none and only
            // the total budget limits them.
            int cap = bucket == "rock" ? 320 : bucket == "plant" ? 420 : bucket == "cover" ? 480 : 0;
            // The bucket's use is read afresh for each layer, and the smaller of the two factors
            // wins.
            float byKind = cap > 0 && byBucket[bucket] > 0
                ? Mathf.Clamp01((float)(cap - FinalAscentStartBudget.Bucket(bucket)) / byBucket[bucket])
                : 1f;
            int now = Mathf.FloorToInt(wants[i] * Mathf.Min(byKind, byBudget));
            int got = ModPlaceLayer(run, style, layer, eligible[i], cells, now, own);
            // Each layer appends its index then its count to the print.
            plot.Print.Add('m', layer.Index);
            plot.Print.Add('m', got);
            placed += got;
        }
        return placed;
    }

    static List<ModCell> ModCells(ModRun run, bool includeFront)
    {
        PlateauPlot plot = run.Plot;
        List<ModCell> cells = new();
        // Cells keep 16 m from both sides and 8 m from Z0, on a 4 m grid; a plot from 0 to 100
        // gives 17 columns from x 16.
        float minX = plot.Left + 14f + 2f, maxX = plot.Right - 14f - 2f;
        int columns = (int)((maxX - minX) / 4f);
        float minZ = plot.Z0 + 8f;
        for (int column = 0; column < columns; ++column)
        {
            float x = minX + (column + 0.5f) * 4f;
            float frontTop = plot.FrontAt(x);
            // Near rows end 3 m before the front line or Zf, whichever comes first.
            int nearRows = (int)((Mathf.Min(frontTop, plot.Zf) - 3f - minZ) / 4f);
            for (int row = 0; row < nearRows; ++row)
            {
                float z = minZ + (row + 0.5f) * 4f;
                TfaStartZone zone = ModZone(run, x, z, 0f);
                if (zone == TfaStartZone.None || zone == TfaStartZone.Front)
                {
                    // Front cells are only gathered by the separate pass below, so they appear
                    // once.
                    continue;
                }
                cells.Add(new() { X = x, Z = z, Zone = zone });
            }
            if (includeFront)
            {
                // Front rows run from the front line until they pass 72 m beyond Zf.
                for (int row = 0; ; ++row)
                {
                    float z = frontTop + (row + 0.5f) * 4f;
                    if (z > plot.Zf + 72f)
                    {
                        break;
                    }
                    if (ModZone(run, x, z, 0f) == TfaStartZone.Front)
                    {
                        cells.Add(new() { X = x, Z = z, Zone = TfaStartZone.Front });
                    }
                }
            }
            if ((column & 15) == 0)
            {
                // Ticks every 16 columns while building a large grid.
                FinalAscentKeepAlive.Tick();
            }
        }
        return cells;
    }
    static int ModPlaceLayer(ModRun run, FinalAscentStartModStyle style,
        FinalAscentStartModStyle.ModLayer layer, List<int> eligible,
        List<ModCell> cells, int want, Transform own)
    {
        if (want <= 0 || eligible.Count == 0) { return 0; }
        PlateauPlot plot = run.Plot;
        string bucket = ModBucket(layer.Kind);
        // The reviewed keep-clear radius.
        float cluster = Mathf.Max(3f, 3f
            * (layer.Radius > 0f ? layer.Radius : layer.Look.Radius) * 0.5f
            * (layer.ScaleMin + layer.ScaleMax));
        // kin counts how many of the next tries may still be drawn around the last fresh placement
        // at markX, markZ.
        int printed = 0, kin = 0;
        float markX = 0f, markZ = 0f;
        // At most twelve tries per wanted piece plus sixteen, ending early once enough are placed.
        for (int step = want * 12 + 16, itry = 0; itry < step && printed < want; ++itry)
        {
            if ((itry & 63) == 0) { FinalAscentKeepAlive.Tick(); }
            // Hashing the plot seed, the layer index and the try number makes every draw repeat
            // exactly for the same seed.
            uint h = FinalAscentSummitScree.Mix(plot.Seed, (uint)(32528 + layer.Index), (uint)itry);
            // A try clusters only while followers remain, and then with the layer's Cluster
            // chance.
            bool near = kin > 0 && FinalAscentSummitScree.Roll(h, 0) < layer.Cluster;
            float x, z;
            if (near)
            {
                // Clustered tries go one of 16 fixed directions, between 35% and 100% of the
                // cluster radius from the mark.
                Vector2 step2 = MarkDir[(int)(FinalAscentSummitScree.Roll(h, 1) * 16f) & 15];
                float d = cluster * (0.35f + 0.65f * FinalAscentSummitScree.Roll(h, 2));
                x = markX + step2.x * d; z = markZ + step2.y * d;
                --kin;
            }
            else
            {
                // Other tries pick an eligible cell, with the index clamped in case the roll
                // reaches 1, and jitter up to 2 m inside it.
                ModCell cell = cells[eligible[Mathf.Min(eligible.Count - 1, (int)(FinalAscentSummitScree.Roll(h, 1) * eligible.Count))]];
                x = cell.X + (FinalAscentSummitScree.Roll(h, 2) - 0.5f) * 4f;
                z = cell.Z + (FinalAscentSummitScree.Roll(h, 3) - 0.5f) * 4f;
            }
            // ModTry may move x; a negative verdict stops the layer and reports the unplaced
            // remainder to the budget, zero just means the try failed.
            int verdict = ModTry(run, style, layer, h, itry, ref x, z, own);
            if (verdict < 0)
            {
                FinalAscentStartBudget.Refused(bucket, want - printed);
                break;
            }
            if (verdict != 0)
            {
                ++printed;
                if (!near)
                {
                    // Only a fresh placement becomes the new mark, granting 2 + floor(roll * 5)
                    // followers when the layer clusters.
                    markX = x; markZ = z;
                    kin = layer.Cluster > 0f ? 2 + (int)(FinalAscentSummitScree.Roll(h, 11) * 5f) : 0;
                }
            }
        }
        return printed;
    }
}
