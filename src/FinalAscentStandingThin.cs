using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrueFinalAscent;

/// Keeps the Standing Citadel's interior walkable but light - it is the whole mountain's
/// draw cost, because the characters and their lights are the same in every run.
///
/// The interior's own ground sits on two paths this mod does not own:
/// `Temple Interior/Details/Temple_Segment` (the walkable floor all the way up) and
/// `Gloom Temple/Temple Interior Details` (the secret trove's room and the `S5` backdrop).
/// Their parts go off far away from the characters and back on the way past.
///
/// Kept on always: everything with network views, spawners, campfires or characters,
/// and the mod's own behaviours, everything within sixty metres of every campfire,
/// and anything this mod built itself. A part with an item on it is never switched off.
///
/// Everything switched off is switched back on when the next level starts thinning, and
/// the rules and the box distance are self-tested. Any fault restores what it switched
/// off and stays off.
internal static class FinalAscentStandingThin
{
    private const string Tag = "[FinalAscent]";

    /// What may sit this far from the nearest living character costs two switches each.
    internal const float OnReach = 180f;

    /// The off range sits past 200 m, the on range goes back inside it, so a part cannot
    /// flicker between the two.
    internal const float OffReach = 220f;

    /// A deck, rampart or other structural top of a thin part is never more than this out.
    private const float Protect = 60f;

    /// <summary>
    /// Parts taller than this are opened into their children rather than switched whole, while
    /// depth allows.
    /// </summary>
    private const float MaxPartHeight = 60f;
    /// <summary>
    /// Nodes at this depth are taken whole even if tall or tainted children remain under them.
    /// </summary>
    private const int MaxDepth = 8;
    /// <summary>
    /// Each part is checked about this often; with 500 parts that is 2000 checks a second, spread
    /// over the frames.
    /// </summary>
    private const float ChecksPerSecond = 4f;
    /// <summary>
    /// Only actual switches count toward this cap; checks that change nothing do not.
    /// </summary>
    private const int TogglesPerFrame = 8;
    /// <summary>
    /// The walk over the pools yields whenever one frame has spent more than this.
    /// </summary>
    private const double BudgetMs = 3.0;

    /// Item points are a scene-wide query: refreshed on this slower clock, and tested per
    /// part against its own box.
    private const float ItemsEvery = 2f;

    /// An item dropped on a block may read back a little way from it, and a part it is
    /// sitting on must be read as carrying it or the thin leaves it switched off under it.
    private const float ItemSlack = 2f;

    private const string SegmentName = "Temple_Segment";
    private const string DetailsPath = "Gloom Temple/Temple Interior Details";
    private static Vector3 _allMin;
    private static Vector3 _allMax;
    private static float _itemsAt;
    private static readonly List<Part> Parts = new();
    private static readonly List<Vector3> Living = new();
    private static readonly List<Item> Loose = new();
    private static FinalAscentStage? _stage;
    private static int _generation;
    private static bool _failed;
    private static int _cursor;
    private static float _carry;

    /// <summary>The level just settled into the live chain.</summary>
    internal static void Begin(FinalAscentStage stage)
    {
        // A second Begin with the stage already being thinned is ignored, so the same stage is
        // never restored and collected twice.
        if (_failed || stage == null || stage.Stays == null
         || stage.Kind != ChainKind.Citadel || stage.Root == null
         || !FinalAscentGrow.AnyGrown || Plugin.Instance == null || ReferenceEquals(stage, _stage))
        {
            return;
        }

        try
        {
            // Whatever the previous stage switched off goes back on before its list is dropped, or
            // those objects would stay off for good.
            RestoreAll();
            _stage = stage;
            // Bumping the generation ends any older Run loop at its next check, because its own
            // generation no longer matches.
            _generation++;
            Plugin.Instance.StartCoroutine(Run(stage, _generation));
        }
        catch (Exception ex)
        {
            Fail(ex);
        }
    }

    private static IEnumerator Run(FinalAscentStage stage, int generation)
    {
        // Waits one frame before collecting, so the walk starts only after the stage has had a
        // frame to settle.
        yield return null;

        IEnumerator walk = Collect(stage, generation);
        while (generation == _generation)
        {
            bool more;
            try
            {
                // The generation is checked again here because a Begin or Fail may have run during
                // the yield.
                more = generation == _generation && walk.MoveNext();
            }
            catch (Exception ex)
            {
                Fail(ex);
                yield break;
            }

            if (!more)
            {
                break;
            }

            yield return null;
        }

        while (generation == _generation && !_failed)
        {
            // The stage was destroyed along with its parts, so there is nothing to restore; the
            // list is only dropped.
            if (stage.Root == null)
            {
                Parts.Clear();
                _stage = null;
                yield break;
            }

            try
            {
                Tick(stage);
            }
            catch (Exception ex)
            {
                Fail(ex);
                yield break;
            }

            yield return null;
        }
    }

    /// <summary>Checks every part's reach a few times a second, switching a few per frame.</summary>
    private static void Tick(FinalAscentStage stage)
    {
        // A stage hidden as a whole is left alone, so its parts keep whatever state they had.
        if (Parts.Count == 0 || !stage.Root!.activeInHierarchy)
        {
            return;
        }

        Living.Clear();
        foreach (Character one in Character.AllCharacters)
        {
            if (one == null || one.data == null || one.data.dead)
            {
                continue;
            }

            try
            {
                Living.Add(one.Center);
            }
            catch (Exception)
            {
                // a character that is mid-way through leaving
            }
        }

        // With nobody alive every part would read infinitely far away; skipping the tick keeps
        // everything as it is.
        if (Living.Count == 0)
        {
            return;
        }

        // Fractional checks carry over between frames and are capped at one full pass; at 400
        // parts and 60 fps that is 400*4/60, about 26.7 checks this frame.
        _carry = Mathf.Min(_carry + Parts.Count * ChecksPerSecond * Time.unscaledDeltaTime, Parts.Count);
        int due = (int)_carry;
        _carry -= due;
        int done = 0;
        for (int i = 0; i < due; i++)
        {
            // The cursor marks the last part checked, so each pass resumes one after it and wraps
            // around the list.
            int at = (_cursor + 1) % Parts.Count;
            Part part = Parts[at];
            if (part.Go == null)
            {
                _cursor = at;
                continue;
            }

            float nearest = float.PositiveInfinity;
            foreach (Vector3 man in Living)
            {
                // Distance is taken to the part's box, not its centre, so a long floor counts as
                // near as soon as any edge is close.
                nearest = Mathf.Min(nearest, BoxSqr(part.Min, part.Max, man));
            }

            bool goesOff = NextOff(part.Off, nearest);
            if (goesOff == part.Off)
            {
                _cursor = at;
                continue;
            }

            // more than a few switches in one frame spends what the thinning buys back;
            // the rest waits for the next frame.
            if (done >= TogglesPerFrame)
            {
                // The checks left unused this frame go back into the carry, and the cursor stays
                // on the part that was not switched.
                _carry += due - i;
                return;
            }

            _cursor = at;
            if (goesOff)
            {
                // never with an item on it: an item must not drop through a floor that
                // was switched off under it.
                if (!part.Go.activeSelf || Carries(part))
                {
                    continue;
                }

                // Only parts this code itself marked Off are ever switched back on here or in
                // RestoreAll.
                part.Go.SetActive(false);
            }
            else
            {
                part.Go.SetActive(true);
            }

            done++;
            part.Off = goesOff;
        }
    }

    /// <summary>Is there an item point in or near this part's box right now?</summary>
    /// <remarks>
    /// Only the points near the whole roster's box are kept, and only those pay the
    /// per-part test.
    /// </remarks>
    private static bool Carries(Part part)
    {
        // The item scan is refreshed at most every ItemsEvery seconds; between refreshes a newly
        // dropped item is not seen, and an item that has moved is tested at its new position.
        if (Time.unscaledTime >= _itemsAt)
        {
            _itemsAt = Time.unscaledTime + ItemsEvery;
            Loose.Clear();
            foreach (Item one in Item.ALL_ITEMS)
            {
                if (one == null || one.itemState != ItemState.Ground)
                {
                    continue;
                }

                // a kinematic body cannot fall by anything this mod does.
                if (one.rig != null && one.rig.isKinematic)
                {
                    continue;
                }

                // farther than two metres from the whole roster's box is nowhere near any
                // part's box, and only these points run the per-part test.
                if (BoxSqr(_allMin, _allMax, one.transform.position) <= 4f)
                {
                    Loose.Add(one);
                }
            }
        }

        foreach (Item point in Loose)
        {
            // An item destroyed since the last scan compares equal to null and is skipped.
            if (point != null && BoxSqr(part.Min, part.Max, point.transform.position) <= 4f)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Reads both interior pools into the part list and the immovable ones.</summary>
    private static IEnumerator Collect(FinalAscentStage stage, int generation)
    {
        Parts.Clear();
        Loose.Clear();
        _cursor = 0;
        _carry = 0f;
        // Zero forces a fresh item scan the first time an item check runs on this stage.
        _itemsAt = 0f;
        Transform root = stage.Root!.transform;

        // the floor is the stage's own terrain when it is the segment, otherwise it is
        // looked up under the root.
        List<Transform> pools = new();
        Transform? floor = stage.Terrain != null
            && FinalAscentNames.Plain(stage.Terrain.name) == SegmentName
            ? stage.Terrain.transform
            : root.Find(SegmentName);
        if (floor != null)
        {
            pools.Add(floor);
        }

        Transform? details = root.Find(DetailsPath);
        if (details != null)
        {
            pools.Add(details);
        }

        List<Vector3> camp = CampPoints(stage);
        // With no camp point no part could be protected, so the stage is left entirely as it is.
        if (pools.Count == 0 || camp.Count == 0)
        {
            // without the camp there is nothing honest to be on for - nothing is switched off.
            Plugin.Log.LogWarning($"{Tag} Standing Citadel slot {stage.Ordinal + 1}: no interior "
                + $"or no camp fire found - not thinned.");
            yield break;
        }

        Stopwatch clock = Stopwatch.StartNew();

        // anything a blocking behaviour sits on is kept whole, taint carried up to the
        // pools so the walk goes straight to it.
        HashSet<Transform> holders = new();
        HashSet<Transform> tainted = new();
        foreach (Transform pool in pools)
        {
            foreach (MonoBehaviour one in pool.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (one == null || !Blocks(one))
                {
                    continue;
                }

                holders.Add(one.transform);
                // Marks the holder and every parent up to the pool; stopping at the first
                // already-marked node keeps this linear, because the chain above it is already
                // done.
                for (Transform? up = one.transform; up != null && up != pool; up = up.parent)
                {
                    if (!tainted.Add(up))
                    {
                        break;
                    }
                }
            }

            // The budget is checked only between pools, so one large pool can still run over it in
            // a single frame.
            if (clock.Elapsed.TotalMilliseconds > BudgetMs)
            {
                yield return null;
                clock.Restart();
            }
        }

        int blocked = 0;
        int guarded = 0;
        int ours = 0;
        Stack<KeyValuePair<Transform, int>> todo = new();
        foreach (Transform pool in pools)
        {
            for (int i = pool.childCount - 1; i >= 0; i--)
            {
                todo.Push(new KeyValuePair<Transform, int>(pool.GetChild(i), 1));
            }
        }

        float protect = Protect * Protect;
        while (todo.Count > 0)
        {
            if (clock.Elapsed.TotalMilliseconds > BudgetMs)
            {
                yield return null;
                clock.Restart();
                // The walk may resume frames later; a newer Begin or a Fail during the pause
                // abandons it here.
                if (generation != _generation)
                {
                    yield break;
                }
            }

            KeyValuePair<Transform, int> at = todo.Pop();
            Transform node = at.Key;
            int depth = at.Value;
            // Objects already inactive are never collected, so switching back on can never
            // activate something that was off to begin with.
            if (node == null || !node.gameObject.activeSelf)
            {
                continue;
            }

            // Objects named with the FA_ prefix are ones this mod built, and they are never
            // thinned.
            if (FinalAscentNames.Plain(node.name).StartsWith("FA_", StringComparison.Ordinal))
            {
                ours++;
                continue;
            }

            bool mayOpen = depth < MaxDepth && node.childCount > 0;
            if (tainted.Contains(node))
            {
                // A tainted node is opened so its untainted siblings can still be thinned; a
                // holder itself, or one too deep to open, is kept whole.
                if (mayOpen && !holders.Contains(node))
                {
                    Push(todo, node, depth);
                }
                else
                {
                    blocked++;
                }

                continue;
            }

            // A subtree with no active renderer or enabled collider has no box, and there is no
            // reason to switch it.
            if (!BoxOf(node, out Vector3 min, out Vector3 max))
            {
                continue;
            }

            // tall is a building - opened up into its parts while it still has children.
            if (max.y - min.y > MaxPartHeight && mayOpen)
            {
                Push(todo, node, depth);
                continue;
            }

            bool atCamp = false;
            foreach (Vector3 point in camp)
            {
                // Protect is compared squared, like every BoxSqr result: a box within 60 m of any
                // campfire stays on.
                atCamp |= BoxSqr(min, max, point) <= protect;
            }

            if (atCamp)
            {
                guarded++;
                continue;
            }

            // The roster box is seeded from the first part; Vector3.Min against a default zero
            // vector would otherwise stretch it to the origin.
            if (Parts.Count == 0)
            {
                _allMin = min;
                _allMax = max;
            }

            _allMin = Vector3.Min(_allMin, min);
            _allMax = Vector3.Max(_allMax, max);
            Parts.Add(new Part { Go = node.gameObject, Min = min, Max = max });
        }

        Plugin.Log.LogInfo($"{Tag} Standing Citadel slot {stage.Ordinal + 1}: thinning {Parts.Count} "
            + $"interior parts (off beyond {OffReach:F0} m, on within {OnReach:F0} m of every living "
            + $"character); kept {blocked} with network views, items or spawners, {guarded} within "
            + $"{Protect:F0} m of the camp, {ours} of our own structure.");
    }

    private static void Push(Stack<KeyValuePair<Transform, int>> todo, Transform node, int depth)
    {
        // pushed in reverse so the children are walked in their own order.
        for (int i = node.childCount - 1; i >= 0; i--)
        {
            todo.Push(new KeyValuePair<Transform, int>(node.GetChild(i), depth + 1));
        }
    }

    /// <summary>A monobehaviour that drives more than its own switch, or whose own life might.</summary>
    private static bool Blocks(MonoBehaviour one)
    {
        // Anything networked, a spawner, a campfire or a character would misbehave if disabled, so
        // their subtrees are kept.
        return one is PhotonView or MonoBehaviourPun or IPunObservable or IOnEventCallback
            or IInRoomCallbacks or IMatchmakingCallbacks or IConnectionCallbacks
            or IPunOwnershipCallbacks or IPunInstantiateMagicCallback
            or ISpawner or Campfire or Character
            // the mod's own behaviours are never thinned.
            || one.GetType().Assembly == typeof(FinalAscentStandingThin).Assembly;
    }

    /// <summary>A bounds visitor's box for a subtree - renderers and enabled colliders.</summary>
    private static bool BoxOf(Transform node, out Vector3 min, out Vector3 max)
    {
        bool any = false;
        Bounds box = default;
        // Inactive children are excluded, so the box covers only what is drawn or collides at
        // collect time.
        foreach (Renderer one in node.GetComponentsInChildren<Renderer>(false))
        {
            if (one != null)
            {
                Grow(ref box, ref any, one.bounds);
            }
        }

        foreach (Collider one in node.GetComponentsInChildren<Collider>(false))
        {
            if (one != null && one.enabled)
            {
                Grow(ref box, ref any, one.bounds);
            }
        }

        min = box.min;
        max = box.max;
        return any;
    }

    private static void Grow(ref Bounds box, ref bool any, Bounds add)
    {
        if (!any)
        {
            box = add;
            any = true;
            return;
        }

        box.Encapsulate(add);
    }

    /// <summary>Every campfire under the level's campfire and dressing.</summary>
    private static List<Vector3> CampPoints(FinalAscentStage stage)
    {
        List<Vector3> points = new();
        foreach (GameObject? holder in new[] { stage.Campfire, stage.Dressing })
        {
            if (holder == null)
            {
                continue;
            }

            foreach (Campfire one in holder.GetComponentsInChildren<Campfire>(true))
            {
                points.Add(one.transform.position);
            }
        }

        return points;
    }

    /// <summary>Switches every switched-off part back on - only ever on its own objects.</summary>
    private static void RestoreAll()
    {
        int restored = 0;
        foreach (Part one in Parts)
        {
            if (!one.Off || one.Go == null)
            {
                continue;
            }

            one.Go.SetActive(true);
            restored++;
        }

        Parts.Clear();
        _stage = null;
        if (restored > 0)
        {
            Plugin.Log.LogInfo($"{Tag} Standing Citadel: {restored} thinned parts back on.");
        }
    }

    /// <summary>Faults stop the scan and put back everything it switched off.</summary>
    private static void Fail(Exception ex)
    {
        if (_failed)
        {
            return;
        }

        _failed = true;
        _generation++;
        Plugin.Log.LogWarning($"{Tag} Standing Citadel thinning failed and stays off: {ex}");
        try
        {
            RestoreAll();
        }
        catch (Exception second)
        {
            Plugin.Log.LogWarning($"{Tag} Standing Citadel: restoring the parts failed: {second.Message}");
        }
    }

    /// <summary>
    /// The hysteresis rule per part: off past OffReach, on inside OnReach, unchanged
    /// anywhere between so it cannot flicker at a standing man's feet.
    /// </summary>
    /// <param name="off">The part is currently switched off.</param>
    /// <param name="nearestSqr">The nearest living character's squared distance.</param>
    internal static bool NextOff(bool off, float nearestSqr)
    {
        if (!off)
        {
            // The strict comparison means a character at exactly 220 m keeps a part on, as the
            // self-test expects.
            return nearestSqr > OffReach * OffReach;
        }

        // Written as a negation so that a NaN distance also keeps an off part off.
        return !(nearestSqr < OnReach * OnReach);
    }

    /// <summary>Squared distance from a point to a box's nearest surface (0 inside it).</summary>
    internal static float BoxSqr(Vector3 min, Vector3 max, Vector3 at)
    {
        // Each axis gives how far the point lies outside the box on that axis, or 0 when inside;
        // for the point (13,-4,10) and the box (-10,0,-10)..(10,50,10) this gives 3, 4, 0, so 25.
        float x = Mathf.Max(0f, Mathf.Max(min.x - at.x, at.x - max.x));
        float y = Mathf.Max(0f, Mathf.Max(min.y - at.y, at.y - max.y));
        float z = Mathf.Max(0f, Mathf.Max(min.z - at.z, at.z - max.z));
        return x * x + y * y + z * z;
    }

    internal static List<string> SelfTest()
    {
        List<string> lines = new();

        void Check(string what, bool ok) => lines.Add((ok ? "ok" : "FAIL") + " standing thin: " + what);

        Check("on part stays on at 200 m", !NextOff(false, 200f * 200f));
        Check("off part stays off at 200 m", NextOff(true, 200f * 200f));
        Check("on part goes off beyond 220 m", NextOff(false, 221f * 221f));
        Check("on part stays on at exactly 220 m", !NextOff(false, 220f * 220f));
        Check("off part comes back within 180 m", !NextOff(true, 179f * 179f));
        Check("off part stays off at exactly 180 m", NextOff(true, 180f * 180f));
        Check("no character keeps an off part off", NextOff(true, float.PositiveInfinity));

        Vector3 min = new(-10f, 0f, -10f);
        Vector3 max = new(10f, 50f, 10f);
        Check("box distance inside is 0", BoxSqr(min, max, new Vector3(0f, 25f, 0f)) == 0f);
        // The point is 200 m above a 50 m top, so the result is 200*200; the tolerance absorbs
        // float rounding.
        Check("box distance above", Mathf.Abs(BoxSqr(min, max, new Vector3(0f, 250f, 0f)) - 200f * 200f) < 0.5f);
        Check("box distance corner", Mathf.Abs(BoxSqr(min, max, new Vector3(13f, -4f, 10f)) - 25f) < 0.001f);
        return lines;
    }

    /// <summary>One walked part: the switchable and its box.</summary>
    private sealed class Part
    {
        internal GameObject Go = null!;
        internal Vector3 Min;
        internal Vector3 Max;
        internal bool Off;
    }
}
