using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Random = UnityEngine.Random;

namespace TrueFinalAscent;

// Props a template would only get from a DecorSpawner at Awake: the spawner's points are read off the source template and the
// props are placed as start instances under the copy.
internal static class FinalAscentStartDecor
{
    private const string Tag = "[FinalAscent]";
    private const uint SaltDecor = 0xDEC0u;
    // Copy scale at and above which the scattered props keep their full size.
    private const float FullFrom = 0.5f;
    private const float Sure = 0.999f;

    private sealed class Plan
    {
        internal GameObject[] Props;
        internal float Chance;
        internal int Min;
        internal int Max;
        internal Vector3[] Spots;
        internal float ScaleMin;
        internal float ScaleMax;
    }

    internal static readonly List<StartHold> Holds = new();
    private static readonly Dictionary<GameObject, Dictionary<string, Plan>> Plans = new();
    private static readonly HashSet<string> Missing = new(StringComparer.Ordinal);

    internal static void ClearHolds() => Holds.Clear();

    /// <summary>Drops the kept holds and decor plans whose objects are gone; returns how many went.</summary>
    internal static int Prune()
    {
        int gone = Holds.RemoveAll(h => h.Made == null);
        var dead = new List<GameObject>();
        foreach (GameObject source in Plans.Keys)
            if (source == null) dead.Add(source);
        foreach (GameObject source in dead) Plans.Remove(source);
        return gone + dead.Count;
    }

    internal static void Hold(GameObject made, string name, Vector3 at, float ground, float height, float radius,
        float scale, float yaw, uint seed)
    {
        if (made != null) Holds.Add(new StartHold { Made = made, Name = name, At = at, Ground = ground, Height = height,
            Radius = radius, Scale = scale, Yaw = yaw, Seed = seed });
    }

    // Scatters every usable DecorSpawner of the list around the copy, turned, yawed and tilted like the copy itself.
    // Returns the number of instances made.
    internal static int Replay(FinalAscentStartPlot p, GameObject made, GameObject source, string[] names, Vector3 at, float yaw,
        float scale, uint seed, char section) => Replay(p, made, source, names, at, yaw, 0f, Vector3.up, Quaternion.identity,
        scale, seed, section, "plant");

    internal static int Replay(FinalAscentStartPlot p, GameObject made, GameObject source, string[] names, Vector3 at, float yaw,
        float tilt, Vector3 axis, Quaternion face, float scale, uint seed, char section, string kind)
    {
        if (p == null || made == null || source == null || names == null) return 0;
        Quaternion turn = FinalAscentStartPool.TurnOf(source);
        bool singled = face.x != 0f || face.y != 0f || face.z != 0f;
        bool leaning = tilt != 0f && axis.sqrMagnitude > 0f;
        Quaternion lean = leaning ? Quaternion.AngleAxis(tilt, axis) : Quaternion.identity;
        // Below a copy scale of 0.5 the props shrink with the copy: a scale of 0.25 gives a gain
        // of 0.5.
        float gain = Mathf.Min(1f, scale / FullFrom);
        int made_instances = 0;
        for (int i = 0; i < names.Length; i++)
        {
            Plan plan = names[i] != null ? PlanOf(source, names[i]) : null;
            if (plan == null) continue;
            uint roll = FinalAscentSummitScree.Mix(seed, (uint)(SaltDecor + i), 0u);
            // A chance of 0.999 or more always scatters, so rounding in a chance of 1 never skips
            // a roll.
            if (plan.Chance < Sure && FinalAscentSummitScree.Roll(roll, 0) > plan.Chance) continue;
            // The count lies in [Min, Max) since the roll stays below one; with Max 5 and Min 2 it
            // is 2, 3 or 4.
            int count = plan.Max > plan.Min ? plan.Min + (int)(FinalAscentSummitScree.Roll(roll, 1) * (plan.Max - plan.Min)) : plan.Min;
            // A spot holds at most one prop, so the count never exceeds the number of spots.
            count = Mathf.Clamp(count, 0, plan.Spots.Length);
            var order = new List<int>(plan.Spots.Length);
            for (int j = 0; j < plan.Spots.Length; j++) order.Add(j);
            for (int n = 0; n < count; n++)
            {
                // Each instance takes four roll slots after the two used for chance and count:
                // spot, prop, yaw and size.
                int slot = 2 + n * 4;
                // The Min keeps a roll of exactly one from indexing one past the end.
                int pick = Mathf.Min(order.Count - 1, (int)(FinalAscentSummitScree.Roll(roll, slot) * order.Count));
                Vector3 spot = plan.Spots[order[pick]];
                order.RemoveAt(pick);
                GameObject prop = plan.Props[Mathf.Min(plan.Props.Length - 1, (int)(FinalAscentSummitScree.Roll(roll, slot + 1) * plan.Props.Length))];
                // Order matters: template turn, then face, then yaw, then tilt, matching how the
                // copy itself was turned.
                Vector3 laid = turn * (spot * scale);
                if (singled) laid = face * laid;
                FinalAscentStartCamp.Yawed(yaw, laid.x, laid.z, out float rotx, out float rotz);
                laid = new Vector3(rotx, laid.y, rotz);
                if (leaning) laid = lean * laid;
                float size = (plan.ScaleMin + (plan.ScaleMax - plan.ScaleMin) * FinalAscentSummitScree.Roll(roll, slot + 3)) * prop.transform.localScale.x * gain;
                GameObject one = p.Put(prop, "FA_StartDecor_" + FinalAscentStartPool.Plain(prop.name), at + laid,
                    FinalAscentSummitScree.Roll(roll, slot + 2) * 360f, 0f, Vector3.up, Mathf.Max(size, 0.01f), StartKeep.None,
                    solid: true, shadow: false, material: null, kind: kind, section: section);
                if (one == null)
                {
                    // A failed Put over budget ends this copy's scatter; any other failure skips
                    // only that prop.
                    if (!FinalAscentStartBudget.Fits(kind)) return made_instances;
                    continue;
                }
                // The instances hang under the copy they were scattered for.
                one.transform.SetParent(made.transform, true);
                made_instances++;
            }
        }
        return made_instances;
    }

    // The plan of one scatter child, cached per source. A child with nothing usable is remembered as null, so its warning is
    // logged only once.
    private static Plan PlanOf(GameObject source, string child)
    {
        if (!Plans.TryGetValue(source, out Dictionary<string, Plan> one))
            Plans[source] = one = new Dictionary<string, Plan>(StringComparer.Ordinal);
        if (one.TryGetValue(child, out Plan plan)) return plan;
        Plan read = Read(source, child);
        one[child] = read;
        if (read == null && Missing.Add(FinalAscentStartPool.Plain(source.name) + "/" + child))
            Plugin.Log.LogWarning($"{Tag} Start decor: no usable DecorSpawner '{child}' on '{FinalAscentStartPool.Plain(source.name)}' - skipped.");
        return read;
    }

    // The spawner on the direct child of that name, or else the first nested spawner whose object has that name. Its points
    // are kept in the template root's frame.
    private static Plan Read(GameObject source, string child)
    {
        Transform root = source.transform;
        Transform exact = root.Find(child);
        DecorSpawner spawner = exact != null ? exact.GetComponent<DecorSpawner>() : null;
        if (spawner == null)
        {
            DecorSpawner[] all = source.GetComponentsInChildren<DecorSpawner>(true);
            foreach (DecorSpawner one in all)
                if (one.name == child) { spawner = one; break; }
        }
        if (spawner == null || spawner.props == null || spawner.spawnPoints == null) return null;
        var props = new List<GameObject>();
        foreach (GameObject prop in spawner.props) if (prop != null) props.Add(prop);
        var spots = new List<Vector3>();
        foreach (Transform spot in spawner.spawnPoints)
            if (spot != null && Local(spot, root, out Vector3 local)) spots.Add(local);
        if (props.Count == 0 || spots.Count == 0) return null;
        return new Plan { Props = props.ToArray(), Chance = spawner.overallSpawnChance, Min = spawner.minMaxSpawn.x, Max = spawner.minMaxSpawn.y,
            Spots = spots.ToArray(), ScaleMin = spawner.scaleMinMax.x, ScaleMax = spawner.scaleMinMax.y };
    }

    // Position of a transform in the root's own frame, accumulated by hand up the chain so it never reads the live scene transform.
    private static bool Local(Transform spot, Transform root, out Vector3 at)
    {
        at = Vector3.zero;
        for (Transform t = spot; t != root; t = t.parent)
        {
            // A spot that is not under the root reaches a null parent and is left out.
            if (t == null) return false;
            // Each step maps the child-frame point into its parent frame: scale, then rotate, then
            // offset.
            at = t.localPosition + t.localRotation * Vector3.Scale(t.localScale, at);
        }
        return true;
    }
}
