/*
 * Gives each realm bounce shroom a stable rank hashed from its id, from which its size and height
 * cap follow, and counts live realm caps through a tag component. A Harmony prefix on the bounce
 * shroom's push routine acts only for the local character on a tagged cap: it caps fall damage,
 * then rescales the push. The rescale counts hops per cap id, simulates how high the plain push
 * would rise, and bisects for the push factor that reaches the grown target. Feet separately runs
 * a per-character timer that now and then tries to seat a bounce shroom under a settled character.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent;

/// <summary>
///  The Shroom Realm's bounce shrooms: each realm cap gets its own size and
///  height cap, bounces on it push higher with every hop up to that cap, and
///  fall damage is capped while bouncing.
/// </summary>
internal static class FinalAscentShroomKingdom
{
    private const string Tag = "[FinalAscent]";
    private const string Key = "shroomrain";

    /// <summary>
    /// Top bit of an id marks a realm cap; ids from FinalAscentShroomReaper.Ids never set it, since
    /// their owner bits end at bit 30.
    /// </summary>
    internal const int RealmBit = int.MinValue;

    internal const float SproutLeast = 0.35f;
    internal const float SproutMost = 0.9f;
    internal const float Denser = 0.35f;
    /// <summary>
    /// The target rise starts at Twice the plain rise and multiplies by Growth for each earlier hop
    /// on the same cap.
    /// </summary>
    private const float Twice = 2f;
    private const float Growth = 1.25f;
    private const float CapLeast = 10f, CapMost = 300f;
    private const float SideMost = 1.5f;       // sideways cap: hops stay hops
    private const float FeetLeast = 8f, FeetMost = 14f;
    private const float FeetFirstLeast = 2f, FeetFirstMost = 6f;
    private const float FeetRetry = 1f;
    private const float Settled = 0.5f;

    internal const float FireKeep = 15f;

    /// <summary>
    /// Bisection bounds for the push factor: upward searches stop at 400x, downward ones at 0.02x.
    /// </summary>
    private const float MostFactor = 400f;
    private const float LeastFactor = 0.02f;

    private static bool _realm;
    /// <summary>
    /// Scene handle that the hop counts in _jumps belong to; a new scene resets them.
    /// </summary>
    private static int _jumpScene;

    // Live trimmed realm caps, for the push patch's fast path.
    internal static int Live;
    private const float FallCapSeconds = 30f;
    /// <summary>
    /// Added after rounding the fall cap to a 0.025 step, so the cap sits just above that step.
    /// </summary>
    private const float CapNudge = 0.001f;

    internal static bool Active => FinalAscentShroomRain.Wanted && FinalAscentWeather.RunsExtreme(Key);
    internal static bool IsRealm(int id) => (id & RealmBit) != 0;

    /// <summary>
    /// Paired knots: rank RankKnots[i] maps to growth GrowKnots[i], so half of all ranks fall
    /// between 0.15 and 0.5 and grow 0.6 to 1.
    /// </summary>
    private static readonly float[] RankKnots = { 0f, 0.15f, 0.50f, 0.85f, 0.96f, 1f };
    private static readonly float[] GrowKnots = { 0.3f, 0.6f, 1f, 1.6f, 2.6f, 4f };

    /// <summary>
    /// Keyed by character instance id: the Time.time at which Feet next checks that character.
    /// </summary>
    private static readonly Dictionary<int, float> _feetDue = new Dictionary<int, float>();
    private static readonly Dictionary<int, int> _jumps = new Dictionary<int, int>();
    /// <summary>
    /// Memo of Factor results, keyed by rounded push and want; cleared past 512 entries.
    /// </summary>
    private static readonly Dictionary<long, float> _factors = new Dictionary<long, float>();

    /// <summary>
    /// Per-cap rank 0..1, hashed from the id.
    /// </summary>
    internal static float Rank(int id)
    {
        // Mixes the id's bits with xor-shift and multiply steps so neighbouring ids get unrelated
        // ranks.
        uint hash = unchecked((uint)(id ^ (id >>> 16)) * 0x7feb352du);
        hash = unchecked((hash ^ (hash >>> 15)) * 0x846ca68bu);
        // Keeps the low 24 bits and divides by 2^24, so the rank lies in [0, 1).
        return ((hash ^ (hash >>> 16)) & 0xffffff) / (float)0x1000000;
    }

    /// <summary>
    /// Per-cap growth scale: the ladder steps 0.3 → 0.6 → 1 → 1.6 → 2.6 → 4.0
    /// along the rank.
    /// </summary>
    internal static float Grow(int id)
    {
        float rank = Rank(id);
        for (int i = 1; i < RankKnots.Length; i++)
        {
            if (rank <= RankKnots[i])
            {
                // Growth is interpolated geometrically between knots: rank 0.325 gives t 0.5 and
                // 0.6 * sqrt(1 / 0.6), about 0.77; rank 0.5 gives exactly 1.
                float t = Mathf.InverseLerp(RankKnots[i - 1], RankKnots[i], rank);
                return GrowKnots[i - 1] * Mathf.Pow(GrowKnots[i] / GrowKnots[i - 1], t);
            }
        }

        // Only reached if the rank passed the last knot, which a rank below 1 never does.
        return GrowKnots[GrowKnots.Length - 1];
    }

    /// <summary>
    /// Per-cap height cap in metres, by rank.
    /// </summary>
    internal static float CapOf(int id)
    {
        // Linear in rank: rank 0.5 gives a cap of 155 m.
        return Mathf.Lerp(CapLeast, CapMost, Rank(id));
    }

    /// <summary>A new realm cap id, with the realm bit set.</summary>
    internal static int NewId()
    {
        return FinalAscentShroomReaper.Ids(1) | RealmBit;
    }

    /// <summary>Switch the realm on or off.</summary>
    internal static bool Begin(bool on)
    {
        // Switching off returns whether the realm was on before.
        if (!on)
        {
            bool was = _realm;
            _realm = false;
            return was;
        }

        // Switching on holds only if the weather still runs the realm, and restarts every
        // character's check schedule.
        _realm = FinalAscentWeather.RunsExtreme(Key);
        _feetDue.Clear();
        return _realm;
    }

    /// <summary>Tag a realm cap with its id and count it.</summary>
    internal static void Mark(GameObject born, int id)
    {
        born.AddComponent<FinalAscentRealmShroom>().Id = id;
        // Paired with the decrement in FinalAscentRealmShroom.OnDestroy, which floors Live at
        // zero.
        Live++;
    }

    /// <summary>
    /// Checks settled characters now and then for a bounce shroom under their
    /// feet; stops after the first one that gets one.
    /// </summary>
    internal static void Feet(List<Character> upright)
    {
        float now = Time.time;
        for (int next = 0; next < upright.Count; next++)
        {
            var c = upright[next];
            if (c == null || c.data == null)
            {
                continue;
            }

            int key = c.GetInstanceID();
            if (!_feetDue.TryGetValue(key, out float due))
            {
                // A character seen for the first time waits 2 to 6 s before its first check.
                _feetDue[key] = now + Random.Range(FeetFirstLeast, FeetFirstMost);
                continue;
            }

            if (now < due)
            {
                continue;
            }

            if (!Fit(c))
            {
                // An unsettled character is checked again after FeetRetry.
                _feetDue[key] = now + FeetRetry;
                continue;
            }

            bool seated = FinalAscentBounceShrooms.UnderFoot(c);
            // A seated shroom postpones that character by 8 to 14 s; a failed try retries in 1 s.
            _feetDue[key] = now + (seated ? Random.Range(FeetLeast, FeetMost) : FeetRetry);
            if (seated)
            {
                // Returning here seats at most one shroom per call.
                return;
            }
        }
    }

    private static bool Fit(Character who)
    {
        var d = who.data;
        // Settled means alive, grounded for at least Settled seconds, not climbing, fully
        // conscious, not spared by the rest pause and not within FireKeep of a fire.
        return !d.dead && d.isGrounded && d.groundedFor >= Settled
            && !d.isClimbingAnything && d.fullyConscious
            && !FinalAscentRestPause.Spares(who)
            && !FinalAscentBounceShrooms.ByFire(who.Center, FireKeep);
    }

    private static float FallCap =>
        FinalAscentFierce.Pick(Key, 0.35f, 0.5f, 0.65f, 0.8f);

    /// <summary>
    /// Caps the local character's fall damage for a while after a realm bounce.
    /// </summary>
    internal static void CapFall(Character who)
    {
        if (who.refs.movement == null)
        {
            return;
        }

        float strength = Ascents.fallDamageMultiplier / Mathf.Max(0.01f, Ascents.etcDamageMultiplier);
        // Example: FallCap 0.5 and a strength of 2 give 0.501 / 2, a cap of 0.2505 held for
        // FallCapSeconds; strength below 1 leaves the cap undivided.
        float cap = Mathf.Round(FallCap / 0.025f) * 0.025f + CapNudge;
        who.refs.movement.CapFallDamage(cap / Mathf.Max(1f, strength), FallCapSeconds);
    }

    /// <summary>
    /// Scales the bounce push so the rise grows with every hop on the same cap,
    /// up to the cap's height; the sideways push is limited.
    /// </summary>
    internal static Vector3 Boost(Character who, CollisionModifier source, int id, Vector3 kb)
    {
        int scene = (int)SceneManager.GetActiveScene().handle;
        // Hop counts also clear past 2000 ids to keep the table bounded.
        if (scene != _jumpScene || _jumps.Count > 2000)
        {
            _jumpScene = scene;
            _jumps.Clear();
        }

        // steps is the number of earlier hops on this cap; the hop is counted even when the push
        // is left unchanged below.
        _jumps.TryGetValue(id, out int steps);
        _jumps[id] = steps + 1;

        bool passedOut = who.data.fallSeconds > 0f
            || (who.refs.afflictions != null && who.refs.afflictions.shouldPassOut);
        // Uses the ragdolled knockback while the character is falling or about to pass out.
        float push = kb.y * (passedOut ? source.ragdolledKnockback : source.knockback);
        var movement = who.refs.movement;
        if (push <= 1f || movement == null)
        {
            return kb;
        }

        float normal = Rise(movement, push);
        float cap = CapOf(id);
        // The cap is in metres; dividing by unitsToMeters compares it with the simulated rise,
        // which is in game units.
        float ceiling = cap / CharacterStats.unitsToMeters;
        // Example: the first hop aims at 2x the plain rise, the fourth at 2 * 1.25^3, about 3.9x,
        // until the ceiling stops it; the exponent stops growing after 60 hops.
        float want = Mathf.Min(normal * Twice * Mathf.Pow(Growth, Mathf.Min((float)steps, 60f)), ceiling);

        // A target within 1% of the plain rise keeps the original push and skips the search.
        if (Mathf.Abs(want - normal) <= normal * 0.01f)
        {
            return kb;
        }

        float factor = Factor(movement, push, want, normal);
        // Sideways push follows the factor but never exceeds 1.5x; a factor below 1 also shrinks
        // it.
        float sideways = Mathf.Min(factor, SideMost);

        float metres = CharacterStats.unitsToMeters;
        Plugin.Detail($"{Tag} Shroom Realm: bounce #{steps + 1} on shroom {id & int.MaxValue} "
            + $"(size x{Grow(id):0.##}, cap "
            + $"{cap:0} m), vanilla ~{normal * metres:0.#} m, now ~{want * metres:0.#} m "
            + $"(push x{factor:0.##}).");

        return new Vector3(kb.x * sideways, kb.y * factor, kb.z * sideways);
    }

    /// <summary>
    /// Push factor that reaches the wanted rise, by bisection; results are
    /// memoised per push/want pair.
    /// </summary>
    private static float Factor(CharacterMovement m, float push, float want, float normal)
    {
        // Push rounded to 20 fills the high 32 bits and want rounded to 0.25 the low ones; the
        // uint cast keeps the low half from spilling into the high half.
        long key = ((long)Mathf.RoundToInt(push / 20f) << 32)
            | (uint)Mathf.RoundToInt(want * 4f);
        if (_factors.TryGetValue(key, out float stored))
        {
            return stored;
        }

        // A target below the plain rise searches factors 0.02 to 1, otherwise 1 to 400.
        bool down = want < normal;
        float low = down ? LeastFactor : 1f, high = down ? 1f : MostFactor, value;
        // If even 400x falls short, or 0.02x still overshoots, the bound itself is used without
        // bisecting.
        if (!down && Rise(m, push * high) < want)
        {
            value = high;
        }
        else if (down && Rise(m, push * low) > want)
        {
            value = low;
        }
        else
        {
            // Thirty halvings narrow the bracket by 2^30; the search takes a bigger push never to
            // lower the rise.
            for (int step = 0; step < 30; step++)
            {
                float test = (low + high) * 0.5f;
                if (Rise(m, push * test) < want) low = test;
                else high = test;
            }

            value = (low + high) * 0.5f;
        }

        if (_factors.Count > 512)
        {
            _factors.Clear();
        }

        _factors[key] = value;
        return value;
    }

    /// <summary>
    ///  Simulates the rise of a push in fixed steps and returns its peak.
    /// </summary>
    private static float Rise(CharacterMovement m, float push)
    {
        float drag = m.drag;
        float step = Time.fixedDeltaTime;
        // age drives the gravity curve; it is held near 0.5 during the first second, then keeps
        // growing.
        float rise = 0f, velocity = 0f, peak = 0f, age = 0f;
        // 4000 steps bound the loop if the velocity never turns.
        for (int i = 0; i < 4000; i++)
        {
            float t = i * step;
            bool aerial = t < 1f;
            if (t < 1f)
            {
                age = Mathf.Min(age, 0.5f);
            }

            float curve = m.jumpGravityCurve != null
                ? m.jumpGravityCurve.Evaluate(age * m.gravityCurveSpeed)
                : 1f;
            float acceleration = Mathf.Lerp(0f, m.maxGravity, curve);
            if (aerial)
            {
                // During the first second the push is added on top of gravity, fading linearly to
                // zero at t = 1.
                acceleration += push * (1f - t) * step;
            }

            // drag damps the velocity every step before the new acceleration is added.
            velocity = velocity * drag + acceleration * step;
            rise += velocity * step;
            peak = Mathf.Max(peak, rise);
            age += step;
            // Only after the push ends does a non-rising velocity mean the peak has passed.
            if (!aerial && velocity <= 0f)
            {
                break;
            }
        }

        return peak;
    }
}

/// <summary>
///  Patches the bounce shroom's push routine so realm caps boost the local
///  character's bounce.
/// </summary>
[HarmonyLib.HarmonyPatch]
internal static class FinalAscentRealmBounce
{
    /// <summary>
    /// Filled once by Prepare: the push routine, and the fields holding its character and its
    /// CollisionModifier.
    /// </summary>
    private static System.Reflection.MethodInfo _routine;
    private static System.Reflection.FieldInfo _who;
    private static System.Reflection.FieldInfo _owner;

    /// <summary>
    /// Returning false makes Harmony skip this patch, so realm caps keep the plain bounce.
    /// </summary>
    private static bool Prepare()
    {
        if (_routine != null)
        {
            return true;
        }

        var splitter = typeof(CollisionModifier);
        // Looks through every nested type for a method named with BounceRoutine that takes one
        // Vector3; a later match replaces an earlier one.
        foreach (var nested in splitter.GetNestedTypes(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public))
        {
            foreach (var method in nested.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly))
            {
                var args = method.GetParameters();
                if (method.Name.Contains("BounceRoutine") && args.Length == 1
                    && args[0].ParameterType == typeof(Vector3))
                {
                    _routine = method;
                    _who = nested.GetField("character", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    _owner = nested.GetField("<>4__this", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                }
            }
        }

        if (_routine == null || _who == null || _owner == null)
        {
            Plugin.Log.LogWarning("[FinalAscent] Shroom Realm: bounce shroom push not found - realm shrooms bounce normally.");
            // Cleared so a later Prepare searches again instead of returning true early.
            _routine = null;
            return false;
        }

        return true;
    }

    private static System.Reflection.MethodBase TargetMethod()
    {
        return _routine;
    }

    private static void Prefix(object __instance, ref Vector3 kb)
    {
        // Fast path: with no realm caps alive, every bounce passes untouched.
        if (FinalAscentShroomKingdom.Live <= 0)
        {
            return;
        }

        // Only the local character's bounce is reshaped, so each client scales its own hop.
        var who = _who.GetValue(__instance) as Character;
        if (who == null || !who.IsLocal || who.data == null || who.refs == null)
        {
            return;
        }

        var movement = _owner.GetValue(__instance) as CollisionModifier;
        // The tag sits on the realm cap or a parent of its CollisionModifier; plain bounce shrooms
        // have none.
        var link = movement != null ? movement.GetComponentInParent<FinalAscentRealmShroom>() : null;
        if (link == null)
        {
            return;
        }

        // Fall damage is capped before the push changes, for every realm bounce, even one Boost
        // leaves unscaled.
        FinalAscentShroomKingdom.CapFall(who);
        kb = FinalAscentShroomKingdom.Boost(who, movement, link.Id, kb);
    }
}

internal sealed class FinalAscentRealmShroom : MonoBehaviour
{
    internal int Id;

    private void OnDestroy()
    {
        FinalAscentShroomKingdom.Live = Mathf.Max(0, FinalAscentShroomKingdom.Live - 1);
    }
}
