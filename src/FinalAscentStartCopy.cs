/*
 * Makes inert copies of start-camp prop templates and tallies what each copy lost, for one summary
 * log line. Begin resets every counter and the warned-name set. Each Make call refuses templates
 * whose root holds an item, a PhotonView or a Rigidbody. Otherwise it instantiates the template,
 * strips it, paints it, optionally drops colliders and shadows, audits what survived and counts
 * the copy. Line reports the totals gathered since the last Begin, so a batch runs Begin, then the
 * Make calls, then Line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent;

// The copier for the start's props. A copy is stripped of its network parts, physics bodies, joints, cloths, triggers and every
// script the keep flags do not allow, and counted for the summary line.
internal static class FinalAscentStartCopy
{
    private const string Tag = "[FinalAscent]";
    /// <summary>
    /// Stripped scripts with these names are listed by name in the summary; every other stripped
    /// name is summed into one "other scripts" count.
    /// </summary>
    private static readonly string[] Watched = { "TickTrigger", "GiantTreeAchievementZone", "MushroomBounceBadgeTracker", "Capybara", "RavenPerch",
        "StickyCactus", "SpineCheck", "MultipleGroundPoints", "SpawnConnectingBridge", "PropSpawner", "DecorSpawner", "PropDeleter",
        "SpawnedItemTracker", "LavaTides", "SyncedAnimation", "Item", "Luggage", "Campfire", "AOE", "Lava", "BerryBush" };
    /// <summary>
    /// Destroyed MonoBehaviours per type name, with ordinal keys, summed over all copies since
    /// Begin.
    /// </summary>
    private static readonly Dictionary<string, int> Stripped = new(StringComparer.Ordinal);
    /// <summary>
    /// Template names already warned about, so each rejected template logs once per batch while
    /// _rejected still counts every refused call.
    /// </summary>
    private static readonly HashSet<string> RejectedNames = new(StringComparer.Ordinal);
    private static int _copies;
    private static int _rejected;
    /// <summary>
    /// Copies that contain a LODGroup anywhere; _lodRoots counts those among them whose source
    /// template had no parent.
    /// </summary>
    private static int _lodCopies;
    private static int _lodRoots;
    private static int _netParts;
    private static int _bodies;
    private static int _joints;
    private static int _cloths;
    private static int _particles;
    private static int _particlesKept;
    private static int _triggers;
    private static int _cmKept;
    private static int _cmStripped;
    private static int _bounced;
    /// <summary>
    /// What survived stripping, summed by Audit over all copies.
    /// </summary>
    private static int _leftBodies;
    private static int _leftJoints;
    private static int _leftViews;

    /// <summary>
    /// Without this reset, counts and the once-only warnings would carry over from the previous
    /// batch.
    /// </summary>
    internal static void Begin()
    {
        Stripped.Clear();
        RejectedNames.Clear();
        _copies = 0;
        _rejected = 0;
        _lodCopies = _lodRoots = _netParts = _bodies = _joints = 0;
        _cloths = _particles = _particlesKept = _triggers = 0;
        _cmKept = _cmStripped = _bounced = 0;
        _leftBodies = _leftJoints = _leftViews = 0;
    }

    internal static GameObject Make(GameObject source, Transform group, string name, StartKeep keep, bool solid, bool shadow)
    {
        // A null source or group returns null without counting as a rejection.
        if (source == null || group == null) return null;

        // A template whose root is an item, a view or a body is not copied.
        string fault = RootFault(source);
        if (fault != null)
        {
            _rejected++;
            if (RejectedNames.Add(source.name))
                Plugin.Log.LogWarning($"{Tag} Start copy: template '{FinalAscentStartPool.Plain(source.name)}' rejected ({fault}).");
            return null;
        }

        // Under an active group the copy is made under a hidden stage first, so it is stripped before any of its scripts wake up,
        // and moved into the group afterwards.
        GameObject stage = null;
        if (group.gameObject.activeInHierarchy)
        {
            stage = new GameObject("FA_StartCopyStage");
            stage.SetActive(false);
        }

        // With worldPositionStays false the copy keeps the template's local position, rotation and
        // scale under its new parent.
        GameObject made = UnityEngine.Object.Instantiate(source, stage != null ? stage.transform : group, false);
        made.name = name;
        Strip(made, keep, FinalAscentStartPool.Plain(source.name));
        FinalAscentStartPool.Paint(made, source);

        // Runs after Strip, so triggers are already counted there; the solid colliders removed
        // here are not counted.
        if (!solid)
            foreach (Collider c in made.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
        if (!shadow)
            foreach (Renderer r in made.GetComponentsInChildren<Renderer>(true)) r.shadowCastingMode = ShadowCastingMode.Off;

        // Audit runs after all removals, so it sees only what is left.
        Audit(made, source);

        if (stage != null)
        {
            // The stage is a fresh object at the origin, so re-parenting with false keeps the same
            // local values; the stage is then empty and is destroyed.
            made.transform.SetParent(group, false);
            UnityEngine.Object.Destroy(stage);
        }
        _copies++;
        return made;
    }

    internal static string Line()
    {
        var inv = CultureInfo.InvariantCulture;
        string keptOwn = FinalAscentStartPool.Notes();
        var named = new List<KeyValuePair<string, int>>(Stripped);
        // Highest count first, ties by ordinal name; for example Foo 5, AOE 3, Item 3 sorts in
        // that order.
        named.Sort((a, b) => a.Value == b.Value ? string.CompareOrdinal(a.Key, b.Key) : b.Value.CompareTo(a.Value));
        var names = new List<string>();
        int other = 0;
        foreach (KeyValuePair<string, int> pair in named)
        {
            if (Array.IndexOf(Watched, pair.Key) >= 0) names.Add(pair.Key + " " + pair.Value.ToString("N0", inv));
            else other += pair.Value;
        }
        if (other > 0) names.Add("other scripts " + other.ToString("N0", inv));

        // "N0" with the invariant culture prints thousands separators, so 1234 becomes "1,234";
        // the pool notes appear in parentheses only when non-empty.
        return "Start copies: " + _copies.ToString("N0", inv) + " made" + (keptOwn.Length > 0 ? " (" + keptOwn + ")" : "")
            + $", LOD roots {_lodRoots} of {_lodCopies}, {_leftBodies} rigidbodies, {_leftJoints} joints, {_leftViews} PhotonViews, "
            + $"CollisionModifier kept {_cmKept} / stripped {_cmStripped} / remade as bounce {_bounced}, {_rejected} template(s) rejected (root item), "
            + $"removed {_netParts} network parts, {_bodies} rigidbodies, {_joints} joints, {_cloths} cloths, {_triggers} triggers, "
            + $"{_particles} particle systems ({_particlesKept} kept)"
            + (names.Count > 0 ? ", stripped " + string.Join(", ", names) : "") + ".";
    }

    /// <summary>
    /// Only the root is checked, in this order, and the first match is reported; children with
    /// these components are removed in Strip instead.
    /// </summary>
    private static string RootFault(GameObject source)
    {
        if (source.GetComponent<Item>() != null) return "root item";
        if (source.GetComponent<PhotonView>() != null) return "root PhotonView";
        if (source.GetComponent<Rigidbody>() != null) return "root Rigidbody";
        return null;
    }

    private static void Strip(GameObject made, StartKeep keep, string template)
    {
        Transform root = made.transform;

        // Bouncy shroom modifiers are noted before the script pass, so their objects can be given a bounce of their own afterwards.
        List<GameObject> shrooms = null;
        // Collected before the script pass, which may destroy these modifiers and leave nothing to
        // test afterwards.
        if ((keep & StartKeep.SafeBounce) != 0)
            foreach (CollisionModifier cm in made.GetComponentsInChildren<CollisionModifier>(true))
                if (FinalAscentShroomTrees.Bouncy(cm)) (shrooms ??= new List<GameObject>()).Add(cm.gameObject);

        // The list is gathered up front; destroying an object also destroys its children, whose
        // entries then compare equal to null. Each removed object counts as one network part,
        // including its descendants.
        foreach (Transform child in made.GetComponentsInChildren<Transform>(true))
        {
            if (child == null || child == root) continue;
            if (child.GetComponent<PhotonView>() != null || child.GetComponent<Item>() != null)
            {
                _netParts++;
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
        }

        // Two rounds, because a script another one requires can only be removed once that one is gone.
        for (int round = 0; round < 2; round++)
        {
            // Collected again each round, so scripts destroyed in round 0 are absent from round 1.
            foreach (MonoBehaviour one in made.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (one == null) continue;
                bool bounceModifier = one is CollisionModifier;
                // A kept modifier is counted only in round 0, so both rounds together count it
                // once.
                if (Keeps(one, keep)) { if (bounceModifier && round == 0) _cmKept++; continue; }
                string name = one.GetType().Name;
                UnityEngine.Object.DestroyImmediate(one);
                // Unity's equality treats a destroyed object as null, so a non-null reference here
                // means the destruction was refused.
                if (one != null) continue; // refused by a RequireComponent; the next round tries again
                Stripped.TryGetValue(name, out int so_far);
                Stripped[name] = so_far + 1;
                if (bounceModifier) _cmStripped++;
            }
        }
        // Joints and constant forces require a Rigidbody, so they go first; removing the bodies
        // first would be refused.
        foreach (Joint joint in made.GetComponentsInChildren<Joint>(true)) { UnityEngine.Object.DestroyImmediate(joint); _joints++; }
        foreach (ConstantForce force in made.GetComponentsInChildren<ConstantForce>(true)) UnityEngine.Object.DestroyImmediate(force);
        foreach (Rigidbody body in made.GetComponentsInChildren<Rigidbody>(true)) { UnityEngine.Object.DestroyImmediate(body); _bodies++; }
        foreach (Component one in made.GetComponentsInChildren<Component>(true))
        {
            // Cloth components are matched by their type name.
            if (one == null || one.GetType().Name != "Cloth") continue;
            UnityEngine.Object.DestroyImmediate(one);
            _cloths++;
        }

        // A bounce is remade only where the modifier was actually stripped; a kept modifier still
        // has its own component and is skipped.
        if (shrooms != null)
            foreach (GameObject made_mod in shrooms)
                if (made_mod != null && made_mod.GetComponent<CollisionModifier>() == null) { FinalAscentShroomTrees.Bounce(made_mod, template); _bounced++; }

        foreach (ParticleSystem sys in made.GetComponentsInChildren<ParticleSystem>(true))
        {
            // With the Particles flag every system is kept and counted as kept.
            if ((keep & StartKeep.Particles) != 0) { _particlesKept++; continue; }
            ParticleSystemRenderer render = sys.GetComponent<ParticleSystemRenderer>();
            UnityEngine.Object.DestroyImmediate(sys);
            if (render != null) UnityEngine.Object.DestroyImmediate(render);
            _particles++;
        }
        // Triggers are removed whether or not the copy is solid.
        foreach (Collider c in made.GetComponentsInChildren<Collider>(true))
            if (c != null && c.isTrigger) { UnityEngine.Object.DestroyImmediate(c); _triggers++; }
        // Animators, Animations and Lights are always removed; AudioSources stay only under the
        // Audio flag.
        foreach (Behaviour b in made.GetComponentsInChildren<Behaviour>(true))
            if (b is Animator || b is Animation || b is Light || (b is AudioSource && (keep & StartKeep.Audio) == 0))
                UnityEngine.Object.DestroyImmediate(b);
    }

    // One answer per script from the keep flags; everything else is removed.
    private static bool Keeps(MonoBehaviour one, StartKeep keep)
    {
        // The first matching type decides, and climb, heat and collide modifiers must also pass
        // ModHarmless to stay.
        if (one is ClimbModifierSurface) return (keep & StartKeep.Climb) != 0 && FinalAscentStartCamp.ModHarmless(one);
        if (one is WaterZone) return (keep & StartKeep.Water) != 0;
        if (one is StatusEmitter || one is Peak.StatusFieldBase) return (keep & StartKeep.Heat) != 0 && FinalAscentStartCamp.ModHarmless(one);
        if (one is AudioLoop) return (keep & StartKeep.Audio) != 0;
        if (one is BakedVolumeLight) return (keep & StartKeep.Glow) != 0;
        if (one is WobbleSpinBounce) return (keep & StartKeep.Wobble) != 0;
        if (one is BerryBush || one is SingleItemSpawner) return (keep & StartKeep.Spawner) != 0;
        if (one is CollisionModifier) return (keep & StartKeep.Collide) != 0 && FinalAscentStartCamp.ModHarmless(one);
        return false;
    }

    private static void Audit(GameObject made, GameObject source)
    {
        _leftBodies += made.GetComponentsInChildren<Rigidbody>(true).Length;
        _leftJoints += made.GetComponentsInChildren<Joint>(true).Length;
        _leftViews += made.GetComponentsInChildren<PhotonView>(true).Length;
        LODGroup lods = made.GetComponentInChildren<LODGroup>(true);
        if (lods != null)
        {
            _lodCopies++;
            // _lodRoots counts a copy whose source template had no parent.
            if (source.transform.parent == null) _lodRoots++;
        }
    }
}
