using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TrueFinalAscent;

internal static class FinalAscentFloodPockets
{
    private const float Rise = 40f; // world units a bubble travels before fading
    private const float Near = 60f;
    private const float Slot = 1.3f; // seconds between scheduled chances at each source
    private const float Chance = 0.6f; // share of those slots that actually spawn
    private const float SlowRise = 0.9f, FastRise = 1.4f; // per-bubble speed draw
    private const float Small = 0.3f, Big = 0.65f; // scale draw
    private const float Touch = 0.7f;

    internal const float Shared = 3f;

    private const int Burst = 12;

    // A body can sit in a fresh bubble's slot and pop it before it visibly existed.
    private const float Grace = 1.2f;

    private const float StraySlot = 4f, StrayChance = 0.3f;

    private const float StrayNear = 8f, StrayFar = 25f;

    private const float FarScale = 3f; // size multiplier for a bubble seen from FarAt or further
    private const float FarAt = 60f;

    private static ParticleSystem _look;
    private static Vector3 _eye;

    private static readonly Color Tint = new Color(0.82f, 0.96f, 1f, 0.9f);
    private static ParticleSystem.Particle[] _buf = new ParticleSystem.Particle[512];
    private static readonly HashSet<long> Popped = new HashSet<long>();
    private static readonly Dictionary<Luggage, double> Opened = new Dictionary<Luggage, double>();
    private static readonly HashSet<Luggage> SeenShut = new HashSet<Luggage>();
    private static readonly Dictionary<Luggage, Vector3> Spot = new Dictionary<Luggage, Vector3>();
    // Bodies are gathered once per tick.
    private static readonly List<Vector3> Bodies = new List<Vector3>();

    // Strays are persistent: the same bubble next tick, born once, dead on body contact or after a day. Dead ones are
    // collected first: the dictionary is not mutated while it is being enumerated.
    private struct Stray { internal Vector3 At; internal double Born; internal long Who, K; }
    private static readonly Dictionary<long, Stray> Strays = new Dictionary<long, Stray>();
    private static readonly List<long> Gone = new List<long>();

    internal static void Tick(Transform home, Material skin, Vector3 eye, Action<Vector3, bool> pop)
    {
        // _eye is stored before the skin check, so it is current whenever Make runs later.
        _eye = eye;
        if (skin == null) return;
        if (_look == null) _look = Make(home, skin);

        double now = FinalAscentWeatherCycle.Now();
        Bodies.Clear();
        foreach (var c in PlayerHandler.GetAllPlayerCharacters())
            if (c != null && c.data != null && !c.data.dead) Bodies.Add(c.Center);
        Character local = Character.localCharacter;
        Vector3 mine = local != null ? local.Center : new Vector3(0, -1e6f, 0);
        int count = 0;

        float day = Rise / SlowRise; // a slow bubble's whole rise, in seconds
        foreach (Luggage bag in Luggage.ALL_LUGGAGE)
        {
            if (bag == null || !bag.gameObject.activeInHierarchy) continue;
            Vector3 at = Where(bag);
            if (!Wet(at, 0.3f)) continue;
            if (!Watched(at)) continue;
            long id = Id(at);

            // A shut bag holds air until it is opened. SeenShut records bags seen shut, because without it a bag
            // already open at first sight looks identical to one that was just opened.
            double since = double.MaxValue;
            // A bag that is shut again after opening keeps its recorded opening time.
            if (!bag.IsOpen) SeenShut.Add(bag);
            else if (!Opened.TryGetValue(bag, out since))
            {
                // Seen shut earlier means it opened just now and is given this tick as its opening
                // time. Open at first sight gets MinValue, which marks it as never a source.
                since = SeenShut.Contains(bag) ? now : double.MinValue;
                Opened[bag] = since;
            }
            if (since == double.MinValue) continue; // open since first sight: never a source

            // Slots whose bubbles could still be rising: a slow bubble lives day = 40 / 0.9 ≈ 44.4
            // s, so at Slot 1.3 about 35 slots are checked each tick.
            long first = (long)Math.Floor((now - day) / Slot);
            long last = (long)Math.Floor(now / Slot);
            for (long n = first; n <= last; n++)
            {
                if (Hash(id, n, 0) > Chance) continue;
                double born = (n + Hash(id, n, 1)) * Slot;
                // A bubble only counts once its slot's jittered birth has passed, and never after
                // the bag was opened, so an opened bag stops producing new bubbles and those
                // already rising finish their climb.
                if (born > now || born > since) continue;
                // Slot bubbles use non-negative keys (id * 4096 + n), burst bubbles use negative
                // keys, and stray keys have bit 60 set, so the three kinds never share an entry in
                // Popped.
                Show(id * 4096L + n, at, born, now, Mathf.Lerp(SlowRise, FastRise, Hash(id, n, 2)),
                    Mathf.Lerp(Small, Big, Hash(id, n, 3)), Hash(id, n, 4) * 6.28f, mine, pop, ref count);
            }

            // Opening a bag releases its air in one quick burst.
            if (bag.IsOpen)
                for (int p = 0; p < Burst; p++)
                {
                    // Burst bubbles leave 0.09 s apart, so all 12 are out about 1 s after opening.
                    double born = since + p * 0.09;
                    if (born > now) continue;
                    Show(-(id * 64L + p) - 1L, at, born, now, Mathf.Lerp(1.6f, 2.3f, Hash(id, p, 5)),
                        Mathf.Lerp(0.3f, 0.52f, Hash(id, p, 6)), Hash(id, p, 7) * 6.28f, mine, pop, ref count);
                }
        }

        Wander(now, mine, pop, ref count);
        _look.SetParticles(_buf, count);
    }

    // Strays: every few seconds a submerged body may get a few bubbles on wet ground between StrayNear and StrayFar
    // around it.
    private static void Wander(double now, Vector3 mine, Action<Vector3, bool> pop, ref int count)
    {
        long slot = (long)Math.Floor(now / StraySlot);
        foreach (var c in PlayerHandler.GetAllPlayerCharacters())
        {
            if (c == null || c.data == null || c.data.dead || c.photonView == null) continue;
            // Below the surface only.
            if (!FinalAscentFlood.Covers(c.Center)) continue;
            long who = c.photonView.ViewID;
            if (Hash(who, slot, 20) > StrayChance) continue;
            // Between 1 and 3 offers are made, because the hash is below 1.
            int offers = 1 + (int)(Hash(who, slot, 21) * 3f);
            for (int i = 0; i < offers; i++)
            {
                long k = slot * 4 + i;
                // The stray key folds together the view id, slot and offer index. Bit 60 keeps it
                // apart from slot keys, which stay below 2^36.
                long key = (1L << 60) ^ (who << 36) ^ k;
                if (Strays.ContainsKey(key) || Popped.Contains(key)) continue;
                Vector3 at = Vector3.zero;
                bool found = false;
                for (int t = 0; t < 4 && !found; t++)
                {
                    // Up to four probes are tried. The i * 0.7 rad offset spreads the offers of
                    // one slot around the body.
                    float a = Hash(who, slot, 22 + t * 7) * 6.28f + i * 0.7f;
                    float d = Mathf.Lerp(StrayNear, StrayFar, Hash(who, slot, 23 + t * 7));
                    Vector3 probe = c.Center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * d;
                    RaycastHit h = HelperFunctions.LineCheck(probe + Vector3.up * 4f, probe + Vector3.down * 80f,
                        HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
                    if (h.transform != null && Wet(h.point, 1f)) { at = h.point + Vector3.up * 0.15f; found = true; }
                }
                // Nothing found: this key is dead for good — remember it, or the next tick would retry the same
                // (who, slot).
                if (!found) { Popped.Add(key); continue; }
                // Birth is fixed to the slot start plus 0.35 s per offer, so every client that
                // sees the same slot places the bubble at the same moment.
                Strays[key] = new Stray { At = at, Born = slot * StraySlot + i * 0.35, Who = who, K = k };
            }
        }
        Gone.Clear();
        foreach (var kv in Strays)
        {
            Stray s = kv.Value;
            // Strays expire after the slowest rise time, so any stray that could still be rising
            // is kept.
            if (FinalAscentWeatherCycle.Gap(s.Born, now) > Rise / SlowRise || Popped.Contains(kv.Key)) { Gone.Add(kv.Key); continue; }
            Show(kv.Key, s.At, s.Born, now, Mathf.Lerp(SlowRise, FastRise, Hash(s.Who, s.K, 25)),
                Mathf.Lerp(Small, Big, Hash(s.Who, s.K, 26)), Hash(s.Who, s.K, 27) * 6.28f, mine, pop, ref count);
        }
        foreach (long k in Gone) Strays.Remove(k);
    }

    private static void Show(long key, Vector3 at, double born, double now, float speed, float size, float phase,
        Vector3 mine, Action<Vector3, bool> pop, ref int count)
    {
        if (Popped.Contains(key)) return;
        float age = (float)FinalAscentWeatherCycle.Gap(born, now);
        float risen = age * speed;
        if (risen > Rise) return;
        Vector3 c = at + new Vector3(Mathf.Sin(age * Slot + phase) * 0.3f, 0.4f + risen, Mathf.Cos(age * 1.1f + phase) * 0.3f);
        if (!Wet(c, size * 0.5f)) return;

        float hit = size * 0.5f + Touch;
        // No bubble can be popped until Grace has passed.
        for (int i = 0; i < Bodies.Count && age > Grace; i++)
            if ((Bodies[i] - c).sqrMagnitude < hit * hit)
            {
                Popped.Add(key);
                // The bool is true when the pop is within 3 units of the local player (9 = 3²).
                // With no local player, mine sits far below, so it is always false.
                pop.Invoke(c, (mine - c).sqrMagnitude < 9f);
                return;
            }
        // Pops are still detected past the buffer limit of 512. Only drawing stops.
        if (count >= _buf.Length) return;

        // The alpha fades in over the first 0.6 s and fades out over the last 3 units of the rise.
        float a = Mathf.Clamp01(age / Chance) * Mathf.Clamp01((Rise - risen) / 3f);
        float shimmer = 1f + Mathf.Sin(age * 3.1f + phase) * 0.06f;
        // The size scales from 1× at the eye up to 3× at FarAt and beyond. At 30 units away that
        // gives 2×.
        float grow = Mathf.Lerp(1f, FarScale, Mathf.Clamp01(Vector3.Distance(_eye, c) / FarAt));
        _buf[count].position = c;
        _buf[count].startSize = size * shimmer * grow;
        Color col = Tint;
        col.a *= a;
        _buf[count].startColor = col;
        // Particles are rewritten every tick, so the lifetime values only need to keep them from
        // expiring between ticks.
        _buf[count].remainingLifetime = 1f;
        _buf[count].startLifetime = 2f;
        count++;
    }

    private static bool Wet(Vector3 at, float deep) => FinalAscentFlood.Covers(at + Vector3.up * deep);

    private static bool Watched(Vector3 at)
    {
        for (int i = 0; i < Bodies.Count; i++) if ((Bodies[i] - at).sqrMagnitude < Near * Near) return true;
        return false;
    }

    // The centre of a bag's mesh bounds, computed once per bag and cached.
    private static Vector3 Where(Luggage bag)
    {
        if (Spot.TryGetValue(bag, out Vector3 cached)) return cached;
        cached = bag.transform.position;
        bool any = false;
        Bounds bounds = new Bounds();
        foreach (MeshFilter mf in bag.GetComponentsInChildren<MeshFilter>(true))
        {
            // Meshes under an Item are skipped, so carried contents do not shift the bag's centre.
            if (mf == null || mf.sharedMesh == null || mf.GetComponentInParent<Item>() != null) continue;
            Bounds local = mf.sharedMesh.bounds;
            Matrix4x4 l2w = mf.transform.localToWorldMatrix;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                Vector3 w = l2w.MultiplyPoint3x4(corner);
                // The first corner starts the box. Without that, encapsulating into a default
                // Bounds would pull the box towards the origin.
                if (any) bounds.Encapsulate(w); else { bounds = new Bounds(w, Vector3.zero); any = true; }
            }
        }
        // A bag with no usable mesh falls back to its transform position. The result is cached for
        // good, so a bag that moves keeps its old spot until Clear.
        if (any) cached = bounds.center;
        Spot[bag] = cached;
        return cached;
    }

    // A source's identity is where it sits, quantised to a quarter unit.
    private static long Id(Vector3 at)
    {
        long x = Mathf.RoundToInt(at.x * 4f);
        long y = Mathf.RoundToInt(at.y * 4f);
        long z = Mathf.RoundToInt(at.z * 4f);
        // Only the low 24 bits are kept. Distinct spots can collide and would then share bubble
        // timing and popped keys.
        return (x * 73856093L ^ y * 19349663L ^ z * 83492791L) & 16777215L;
    }

    // A stable value in [0,1) for (id, k, salt).
    private static float Hash(long id, long k, int salt)
    {
        // The constants are mixed as signed longs and wrap. The result depends only on its inputs,
        // so every client draws the same bubbles.
        ulong x = (ulong)(id * -7046029254386353131L ^ k * -4417276706812531889L ^ salt * 1609587929392839161L);
        x = (x ^ (x >> 33)) * unchecked((ulong)-49064778989728563L);
        x = (x ^ (x >> 33)) * unchecked((ulong)-4265267296055464877L);
        // Only the top 24 bits go to float, so the result stays strictly below 1.
        return (float)((x ^ (x >> 33)) & 16777215UL) / 16777216f;
    }

    /// <summary>
    /// This resets all state, including the particle object, which is remade on the next Tick.
    /// Bodies, Gone and _eye are refilled or overwritten on each use.
    /// </summary>
    internal static void Clear()
    {
        Popped.Clear();
        Opened.Clear();
        SeenShut.Clear();
        Spot.Clear();
        Strays.Clear();
        if (_look != null) { Object.Destroy(_look.gameObject); _look = null; }
    }

    private static ParticleSystem Make(Transform home, Material skin)
    {
        GameObject go = new GameObject("FA_FloodPockets");
        go.transform.SetParent(home, false);
        var ps = go.AddComponent<ParticleSystem>();
        // Emission and shape are off because particles are set directly through SetParticles.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // The particle cap matches the buffer, so SetParticles never gets more than the system can
        // hold.
        main.maxParticles = _buf.Length;
        main.startSpeed = 0f;
        main.gravityModifier = 0f;
        var em = ps.emission;
        em.enabled = false;
        var shape = ps.shape;
        shape.enabled = false;
        var r = go.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = skin;
        r.renderMode = ParticleSystemRenderMode.Billboard;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        ps.Play();
        return ps;
    }
}
