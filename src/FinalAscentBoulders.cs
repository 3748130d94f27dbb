/*
 * Three helpers that keep a rest area usable. The first is a one-shot component that strings a
 * JungleVine between points stored in its own local space when it wakes. The other two are spawner
 * constraints that keep props out of the rest area: the pre-constraint tests a spawn point against
 * the area boxes with a margin, and the post-constraint tests the finished prop's meshes against
 * the same boxes. Both work in Centre's local space, treat a null Parts as the single Area box,
 * and report refusals through FinalAscentGrow.RestRefuse, tagging pre refusals 0 and post refusals
 * 1.
 */
using System;
using System.Security.Cryptography;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Object = UnityEngine.Object;


namespace TrueFinalAscent;

internal sealed class FinalAscentRestLinkLate : MonoBehaviour
{
    // Strings the vine between its stored local points once, when it wakes, and then removes itself.
    internal Vector3 From, To, Mid;
    /// <summary>
    /// The three points are local to this object and are converted to world space only at wake-up,
    /// so they follow wherever the object was placed.
    /// </summary>
    internal float Hang;


    private void Awake()
    {
        var vine = GetComponent<JungleVine>();
        // The flag is raised only around the build and cleared in the finally block, so it cannot
        // stay set when ForceBuildVine throws.
        FinalAscentVineLog.Replaying = true;
        try
        {
            if (vine != null)
            {
                vine.ForceBuildVine(transform.TransformPoint(From), transform.TransformPoint(To), Hang,
                    transform.TransformPoint(Mid));
            }
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning($"[FinalAscent] Rest link '{name}' not strung on waking: {exception.Message}");
        }
        finally
        {
            FinalAscentVineLog.Replaying = false;
        }

        // Only needed once.
        Destroy(this);
    }
}


[Serializable]
internal sealed class FinalAscentRestAreaPost : PropSpawnerConstraintPost
{
    // Refuses a spawned prop whose meshes reach into the rest area.
    public Transform Centre;
    public Bounds Area;
    public Bounds[] Parts;
    public int Place = -1;

    // Props farther than this beyond the area's extents are not checked.
    private const float Reach = 250f;
    /// <summary>
    /// Static, so one warning covers every instance of this constraint.
    /// </summary>
    private static bool _warned;

    public override bool CheckConstraint(GameObject spawned, PropSpawner.SpawnData spawnData)
    {
        if (Centre == null || spawned == null)
        {
            return true;
        }

        try
        {
            var toLocal = Centre.worldToLocalMatrix;
            // Coarse distance cut in local space: with extents (10, 5, 10) the radius is 15 + 250
            // = 265, so a prop centred 300 units from the area centre passes without its meshes
            // being read.
            var nearByReach = Area.extents.magnitude + Reach;
            var centred = toLocal.MultiplyPoint3x4(spawned.transform.position) - Area.center;
            if (centred.sqrMagnitude > nearByReach * nearByReach)
            {
                return true;
            }

            foreach (var mesh in spawned.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mesh == null || mesh.sharedMesh == null)
                {
                    continue;
                }

                // Maps the mesh's own space into Centre's local space, so RestBoxHits can compare
                // the raw mesh bounds with the local area boxes directly.
                var transformed = toLocal * mesh.transform.localToWorldMatrix;
                var meshBounds = mesh.sharedMesh.bounds;
                // The first hit of any mesh against any box refuses the whole prop.
                foreach (var part in Parts ?? [Area])
                {
                    if (!FinalAscentGrow.RestBoxHits(transformed, meshBounds, part))
                    {
                        continue;
                    }

                    FinalAscentGrow.RestRefuse(Place, 1);
                    return false;
                }
            }

            return true;
        }
        catch (Exception exception)
        {
            // A failing check lets the prop stand; the warning is written only once.
            if (!_warned)
            {
                _warned = true;
                Plugin.Log.LogWarning("[FinalAscent] Rest area check failed, props stand unchecked - " +
                                      $"{exception.GetType().Name}: {exception.Message}");
            }

            return true;
        }
    }
}


[Serializable]
internal sealed class FinalAscentRestAreaPre : PropSpawnerConstraint
{
    // Refuses spawn points that lie in the rest area or within the margin around it.
    public Transform Centre;
    public Bounds Area;
    public Bounds[] Parts;
    public float Margin;
    public int Place = -1;
    /// <summary>
    /// Static: one failure in any instance switches the check off for every instance.
    /// </summary>
    private static bool _failed;

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        if (_failed || Centre == null || spawnData == null)
        {
            return true;
        }

        try
        {
            var local = Centre.InverseTransformPoint(spawnData.pos);
            var refused = false;
            foreach (var part in Parts ?? [Area])
            {
                // The OR evaluates every part instead of stopping at the first hit; the point is
                // refused if any part, widened by Margin, refuses it.
                refused |= FinalAscentGrow.RestAreaRefuses(part, Margin, local);
            }

            if (!refused)
            {
                return true;
            }

            FinalAscentGrow.RestRefuse(Place, 0);
            return false;
        }
        catch (Exception exception)
        {
            // After a failure the check stays off and lets every point through.
            _failed = true;
            Plugin.Log.LogWarning("[FinalAscent] Rest spawn point check failed and stays off - " +
                                  $"{exception.GetType().Name}: {exception.Message}");
            return true;
        }
    }
}
