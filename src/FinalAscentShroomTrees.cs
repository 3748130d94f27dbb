using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TrueFinalAscent;

/// <summary>
/// The mushrooms of Shroom Rain.
///
/// The stock trees are read off the game's files once and kept in a disk stock
/// (FinalAscentShroomTreeData / FinalAscentDiskStock). Parts marked in the data
/// get the bounce badge tracker, the real bounce machinery and the impact wobble.
/// </summary>
internal static class FinalAscentShroomTrees
{
    /// <summary>
    /// All log lines from this file carry this prefix.
    /// </summary>
    private const string Tag = "[FinalAscent]";

    /// <summary>The impact wobble's keyframes - null if the file had none.</summary>
    internal static FinalAscentShroomTreeData.Wobble Wobble;

    private static readonly FinalAscentDiskStock Stock = new(new FinalAscentDiskStock.Family
    {
        Label = "Pilzregen",
        What = "Riesenpilze",
        Empty = "not a single shroom tree in sharedassets4",
        Fallback = " - the fallback from memory stays in place.",
        Attic = "FA_ShroomTreeStock",
        Read = FinalAscentShroomTreeData.Read,
        Loaded = Loaded,
        Before = Dress,
        After = Wobbly,
    });

    internal static FinalAscentShroomTreeData.Outline OutlineOf(GameObject template) => Stock.OutlineOf(template);
    internal static bool Ready => Stock.Ready;
    internal static bool Failed => Stock.Failed;
    internal static List<GameObject> Templates => Stock.Templates;
    internal static void Warm() => Stock.Warm();
    internal static void Tick() => Stock.Tick();
    internal static Material FromDisk(FinalAscentShroomTreeData.MatData data) => FinalAscentDiskStock.FromDisk(data);

    private static void Loaded(FinalAscentShroomTreeData.Set set)
    {
        // One static wobble, shared by every mushroom; a later Loaded call replaces it for all of
        // them.
        Wobble = set.Wobble;
        if (Wobble == null)
            Plugin.Log.LogWarning($"{Tag} Shroom Rain: no impact wobble found - the mushrooms bounce silently.");
    }

    /// <summary>
    /// The markers a part carries: the mushroom bounce badge tracker, and the
    /// real bounce machinery.
    /// </summary>
    private static void Dress(FinalAscentShroomTreeData.Go d, GameObject go, string rootName)
    {
        if (d.Tracker)
            go.AddComponent<MushroomBounceBadgeTracker>();
        if (d.Bouncer)
            Bounce(go, rootName);
    }

    /// <summary>
    /// A bouncing part with a marked mesh below it gets the impact wobble,
    /// switched off until something bounces on it.
    /// </summary>
    private static void Wobbly(FinalAscentShroomTreeData.Go d, GameObject go)
    {
        // Without keyframes no wobble component is added at all, so OnBouncedCharacter never finds
        // one to start.
        if (!d.Bouncer || Wobble == null)
            return;
        Transform animated = FindAnimated(d, go.transform);
        if (animated != null)
        {
            // The wobble sits on the bouncing part, and its target is the marked mesh found under
            // it.
            FinalAscentShroomWobble wobble = go.AddComponent<FinalAscentShroomWobble>();
            wobble.Target = animated;
            // Kept off so Update does not run; _t stays -1 until a bounce.
            wobble.enabled = false;   // OnBouncedCharacter turns it on
            // Only the first wobble built records the path; Awake on later copies resolves it with
            // transform.Find from the wobble's own object.
            if (WobblePath.Length == 0)
                WobblePath = PathBelow(go.transform, animated);
        }
    }

    /// <summary>The first marked mesh under a node, depth first.</summary>
    private static Transform FindAnimated(FinalAscentShroomTreeData.Go d, Transform t)
    {
        // The data tree and the live hierarchy are matched by child index; stopping at the shorter
        // count keeps GetChild in range when they differ.
        for (int i = 0; i < d.Kids.Count && i < t.childCount; i++)
        {
            // A marked child is returned as is; its own children are not searched.
            if (d.Kids[i].Animated)
                return t.GetChild(i);
            Transform hit = FindAnimated(d.Kids[i], t.GetChild(i));
            if (hit != null)
                return hit;
        }
        return null;
    }

    /// <summary>The part name path below `top`.</summary>
    private static string PathBelow(Transform top, Transform t)
    {
        string path = t.name;
        // Stops below `top`, so the path is relative to it, as transform.Find expects.
        for (Transform p = t.parent; p != null && p != top; p = p.parent)
            path = p.name + "/" + path;
        return path;
    }

    private static CollisionModifier _model;
    private static bool _lookedModel;

    /// <summary>
    /// The in-game small bounce mushroom (Resources 0_Items/BounceShroomSpawn)
    /// as the model, looked up once.
    /// </summary>
    private static CollisionModifier Model()
    {
        if (_lookedModel)
            return _model;
        // Set before the lookup, so a failed load is not retried and the warning is logged only
        // once.
        _lookedModel = true;
        try
        {
            GameObject prefab = Resources.Load<GameObject>("0_Items/BounceShroomSpawn");
            _model = prefab != null ? prefab.GetComponentInChildren<CollisionModifier>(true) : null;
        }
        catch (System.Exception)
        {
            _model = null;
        }
        if (_model == null)
            Plugin.Log.LogWarning($"{Tag} Shroom Rain: small bounce mushroom not found - the giant mushrooms bounce, but without sound.");
        return _model;
    }

    /// <summary>
    /// Whether a CollisionModifier actually bounces: it does not petrify, and it
    /// has knockback or a bounce animator.
    /// </summary>
    internal static bool Bouncy(CollisionModifier cm) =>
        cm != null && !cm.applyPetrify && (cm.knockback > 0f || cm.bounceAnimator != null);

    /// <summary>
    /// Bouncing machinery already on a built object is replaced by the own;
    /// returns how many pieces were replaced.
    /// </summary>
    internal static int Rebounce(GameObject made, string template)
    {
        int fixedBad = 0;
        // Inactive children count too.
        foreach (CollisionModifier cm in made.GetComponentsInChildren<CollisionModifier>(true))
            if (Bouncy(cm))
            {
                GameObject attachedTo = cm.gameObject;
                // Removed at once, not at frame end, so the object never holds the old and the new
                // modifier together.
                Object.DestroyImmediate(cm);
                Bounce(attachedTo, template);
                fixedBad++;
            }
        return fixedBad;
    }

    /// <summary>
    /// The machinery copied off the in-game small bounce mushroom, with the own
    /// tuning: knockback, the bounce move, super bounce when landing from above.
    /// </summary>
    internal static void Bounce(GameObject hat, string rootName)
    {
        CollisionModifier cm = hat.AddComponent<CollisionModifier>();
        CollisionModifier model = Model();
        if (model != null)
            foreach (System.Reflection.FieldInfo f in typeof(CollisionModifier).GetFields(
                         System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                // Delegate fields would carry the model's subscribers over to the copy.
                if (typeof(System.Delegate).IsAssignableFrom(f.FieldType))
                    continue;
                object value = f.GetValue(model);
                if (value is List<CollisionMod> mods)
                    value = new List<CollisionMod>(mods);   // own copy, not shared with the model
                f.SetValue(cm, value);
            }
        // Evil mushrooms hurt.
        bool evil = rootName.IndexOf("Evil", System.StringComparison.OrdinalIgnoreCase) >= 0;
        // Tall mushrooms bounce from any direction.
        bool ring = rootName.IndexOf("tall", System.StringComparison.OrdinalIgnoreCase) >= 0;
        cm.applyEffects = true;
        cm.knockback = 7000f;
        cm.ragdolledKnockback = 2800f;
        cm.knockbackTowardsFwdVector = 0.75f;
        cm.useBounceCoroutine = true;
        cm.standable = true;
        cm.superBouncePow = 2f;
        cm.sinceGroundedOffset = -0.5f;
        cm.staminaBackOnBounce = 0.1f;
        cm.preventFallDamageIfKnockback = true;
        cm.cooldown = 1f;
        // A bounceDotMinimum of -1 accepts every direction; 0.1 asks for a hit mostly along the
        // part's facing.
        cm.bounceDotMinimum = ring ? -1f : 0.1f;
        // The model's bounce animator belongs to the small mushroom - not to these.
        var anim = typeof(CollisionModifier).GetField("bounceAnimator",
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        if (anim != null)
            anim.SetValue(cm, null);
        // Non-evil mushrooms get a status type but zero damage.
        cm.statusType = evil ? CharacterAfflictions.STATUSTYPE.Spores : CharacterAfflictions.STATUSTYPE.Hunger;
        cm.damage = evil ? 0.05f : 0f;
    }

    /// <summary>The path of the first wobble target below its root - for wobbles that wake without a target.</summary>
    internal static string WobblePath = "";
}

/// <summary>
/// The impact wobble at Shroom Rain mushrooms: started by CollisionModifier
/// when something bounces on it, one run of the wobble per bounce. Awake finds
/// the target again by path when the instance woke without one.
/// </summary>
internal sealed class FinalAscentShroomWobble : MonoBehaviour, ICollisionModifierEvent
{
    public Transform Target;
    /// <summary>
    /// -1 means idle; 0 and up is seconds into the current run.
    /// </summary>
    private float _t = -1f;
    private readonly float[] _v = new float[3];   // one wobble sample, no garbage per bounce

    private void Awake()
    {
        if (Target == null && FinalAscentShroomTrees.WobblePath.Length > 0)
            Target = transform.Find(FinalAscentShroomTrees.WobblePath);
    }

    public void OnBouncedCharacter(Character character)
    {
        if (Target == null || FinalAscentShroomTrees.Wobble == null)
            return;
        // A new bounce restarts the run from the start, even mid-wobble.
        _t = 0f;
        enabled = true;                                              // one run per bounce
    }

    private void Update()
    {
        FinalAscentShroomTreeData.Wobble w = FinalAscentShroomTrees.Wobble;
        if (_t < 0f || w == null || Target == null) { enabled = false; return; }
        _t += Time.deltaTime;
        // A long last frame still lands on the final keyframe instead of sampling past it.
        float s = Mathf.Min(_t, w.Length);   // clamped to the end
        w.At(s, _v);
        Target.localScale = new Vector3(_v[0], _v[1], _v[2]);
        if (_t >= w.Length)
        {
            _t = -1f;
            enabled = false;
        }
    }
}
