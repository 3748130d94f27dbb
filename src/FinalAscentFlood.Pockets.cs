/*
 * Draws bubbles that rise from submerged luggage and around players in the flood, and pops them
 * when a living character touches one. Tick rebuilds the whole particle buffer on every call.
 * Bubble births come from a seeded hash of a position or a player view and a time slot, so the
 * only per-bubble state is popped keys and stray spawn points. Luggage is tracked from the first
 * frame it is seen, and a bag that opens underwater releases a short burst and then stops
 * bubbling. Clear destroys the particle system and forgets all tracked state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static class FinalAscentFloodPockets
    {
        private const float Rise = 40f;
        private const float Near = 60f;
        internal const float Slot = 1.3f;
        internal const float Chance = 0.6f;
        private const float SlowRise = 0.9f;
        private const float FastRise = 1.4f;
        internal const float Small = 0.3f;
        internal const float Big = 0.65f;
        internal const float Touch = 0.7f;
        internal const float Shared = 3f;
        private const int Burst = 12;
        internal const float Grace = 1.2f;
        private const float StraySlot = 4f;
        private const float StrayChance = 0.3f;
        private const float StrayNear = 8f;
        private const float StrayFar = 25f;
        internal const float FarScale = 3f;
        internal const float FarAt = 60f;

        private static ParticleSystem _look;
        private static Vector3 _eye;
        private static ParticleSystem.Particle[] _buf = new ParticleSystem.Particle[512];

        internal static void Tick(Transform home, Material skin, Vector3 eye, System.Action<Vector3, bool> pop)
        {
            _eye = eye;
            if (skin == null) { return; }
            if (_look == null) { _look = Make(home, skin); }

            var now = FinalAscentWeatherCycle.Raw();
            Bodies.Clear();
            foreach (var who in PlayerHandler.GetAllPlayerCharacters())
            {
                if (who != null && who.data != null && !who.data.dead) { Bodies.Add(who.Center); }
            }

            var mineWho = Character.localCharacter;
            // With no local character, mine sits far below the map, so no pop counts as near the
            // player.
            var mine = mineWho != null ? mineWho.Center : new Vector3(0f, -1e6f, 0f);
            var count = 0;
            // The time the slowest bubble, rising 0.9 per second, needs to climb 40 units, about
            // 44.4 seconds; births older than that can no longer be visible.
            const float life = Rise / SlowRise;

            foreach (var bag in Luggage.ALL_LUGGAGE)
            {
                // Known lets each bag join Bags once, so a bag removed later is never added again.
                if (bag != null && Known.Add(bag)) { Bags.Add(bag); }
            }
            // Walks backwards so RemoveAt keeps the remaining indices valid. Inactive bags are
            // skipped but kept.
            for (var i = Bags.Count - 1; i >= 0; i--)
            {
                var bag = Bags[i];
                if (bag == null) { Bags.RemoveAt(i); continue; }
                if (!bag.gameObject.activeInHierarchy) { continue; }
                var at = Where(bag);
                var wet = Wet(at, Small);
                // MaxValue stands for shut, so every slot birth passes the t > stamp test.
                var stamp = double.MaxValue;
                if (!bag.IsOpen) { SeenShut.Add(bag); }
                else if (!Opened.TryGetValue(bag, out stamp))
                {
                    // An opening time is kept only for a bag already seen shut and underwater; a
                    // bag first seen open, or opened dry, gets MinValue and is dropped.
                    stamp = SeenShut.Contains(bag) && wet ? now : double.MinValue;
                    Opened[bag] = stamp;
                }
                // An open bag leaves the list once its last bubbles have had life seconds to rise.
                if (bag.IsOpen && (stamp == double.MinValue || FinalAscentWeatherCycle.Gap(stamp, now) > life)) { Bags.RemoveAt(i); continue; }
                // Only wet bags within 60 units of a living character and outside the dive cave
                // emit.
                if (!wet || !Watched(at) || FinalAscentShoreFlat.InDiveCave(at)) { continue; }

                var id = Id(at);
                // Each 1.3 second slot k within the last life seconds rolls once: 60 percent of
                // slots hold one bubble, born at a hashed offset inside the slot. Rerunning this
                // every frame gives the same bubbles.
                var from = (long)System.Math.Floor((now - life) / Slot);
                for (long k = from, to = (long)System.Math.Floor(now / Slot); k <= to; k++)
                {
                    if (Hash(id, k, 0) > Chance) { continue; }
                    var t = (k + Hash(id, k, 1)) * Slot;
                    // Births after the opening time are skipped, so an open bag stops its steady
                    // stream.
                    if (t > now || t > stamp) { continue; }
                    Show(id * 4096L + k, at, t, now,
                        Mathf.Lerp(SlowRise, FastRise, Hash(id, k, 2)),
                        Mathf.Lerp(Small, Big, Hash(id, k, 3)),
                        Hash(id, k, 4) * 6.28f, mine, pop, ref count);
                }
                if (bag.IsOpen)
                {
                    for (var j = 0; j < Burst; j++)
                    {
                        // The burst is 12 faster bubbles spaced 0.09 seconds apart from the
                        // opening time, each shown once its time has come; negative keys keep them
                        // apart from slot keys.
                        var side = stamp + j * 0.09;
                        if (side > now) { break; }
                        Show(-(id * 64L + j) - 1L, at, side, now,
                            Mathf.Lerp(1.6f, 2.3f, Hash(id, j, 5)),
                            Mathf.Lerp(Small, Big * 0.8f, Hash(id, j, 6)),
                            Hash(id, j, 7) * 6.28f, mine, pop, ref count);
                    }
                }
            }

            Wander(now, mine, pop, ref count);

            _look.SetParticles(_buf, count);
        }

        private static void Wander(double now, Vector3 mine, System.Action<Vector3, bool> pop, ref int count)
        {
            // For each living player inside the flood and out of the dive cave, 30 percent of 4
            // second slots spawn 1 to 3 stray bubbles.
            var slot = (long)System.Math.Floor(now / StraySlot);
            foreach (var who in PlayerHandler.GetAllPlayerCharacters())
            {
                if (who == null || who.data == null || who.data.dead || who.photonView == null) { continue; }
                if (!FinalAscentFlood.Covers(who.Center) || FinalAscentShoreFlat.InDiveCave(who.Center)) { continue; }
                long owner = who.photonView.ViewID;
                if (Hash(owner, slot, 20) > StrayChance) { continue; }
                var pockets = 1 + (int)(Hash(owner, slot, 21) * 3f);
                for (var i = 0; i < pockets; i++)
                {
                    var k = slot * 4L + i;
                    var key = 1152921504606846976L ^ owner << 36 ^ k;
                    // A key already spawned or already popped is not rolled again.
                    if (Strays.ContainsKey(key) || Popped.Contains(key)) { continue; }

                    var at = Vector3.zero;
                    var ok = false;
                    // Up to 4 hashed spots 8 to 25 units away, each turned by Touch per bubble
                    // index, are cast down onto terrain; the first hit with water 1 unit above it
                    // is used.
                    for (var tries = 0; tries < 4 && !ok; tries++)
                    {
                        var side = Hash(owner, slot, 22 + tries * 7) * 6.28f + i * Touch;
                        var far = Mathf.Lerp(StrayNear, StrayFar, Hash(owner, slot, 23 + tries * 7));
                        var spot = who.Center + new Vector3(Mathf.Cos(side), 0f, Mathf.Sin(side)) * far;
                        var down = HelperFunctions.LineCheck(spot + Vector3.up * 4f, spot + Vector3.down * 80f,
                            HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
                        if (down.transform != null && Wet(down.point, 1f))
                        {
                            at = down.point + Vector3.up * 0.15f;
                            ok = true;
                        }
                    }
                    // Marking a failed key popped stops its raycasts from repeating every frame.
                    if (!ok) { Popped.Add(key); continue; }
                    Strays[key] = new Stray { At = at, Born = slot * StraySlot + i * 0.35, Who = owner, K = k };
                }
            }
            Gone.Clear();
            foreach (var pair in Strays)
            {
                var v = pair.Value;
                // Gone gathers expired or popped strays so the dictionary is not changed while it
                // is being iterated.
                if (FinalAscentWeatherCycle.Gap(v.Born, now) > Rise / SlowRise || Popped.Contains(pair.Key)) { Gone.Add(pair.Key); continue; }
                Show(pair.Key, v.At, v.Born, now,
                    Mathf.Lerp(SlowRise, FastRise, Hash(v.Who, v.K, 25)),
                    Mathf.Lerp(Small, Big, Hash(v.Who, v.K, 26)),
                    Hash(v.Who, v.K, 27) * 6.28f, mine, pop, ref count);
            }
            for (var i = 0; i < Gone.Count; i++) { Strays.Remove(Gone[i]); }
        }

        /// <summary>
        /// Either pops one bubble on contact or writes it into _buf for this frame; count is the
        /// next free slot.
        /// </summary>
        private static void Show(long key, Vector3 at, double born, double now, float speed, float size, float phase, Vector3 mine, System.Action<Vector3, bool> pop, ref int count)
        {
            if (Popped.Contains(key)) { return; }
            var age = (float)FinalAscentWeatherCycle.Gap(born, now);
            var lift = age * speed;
            if (lift > Rise) { return; }
            // Sideways wobble of up to 0.3 around the spawn point, starting 0.4 above it.
            var here = at + new Vector3(Mathf.Sin(age * Slot + phase) * 0.3f, 0.4f + lift, Mathf.Cos(age * 1.1f + phase) * 0.3f);
            // A bubble whose top has left the water is hidden but not popped.
            if (!Wet(here, size * 0.5f)) { return; }
            var reach = size * 0.5f + Touch;
            // Contact only counts once the bubble is older than Grace (1.2 seconds). Reach for
            // size 0.5 is 0.25 + 0.7 = 0.95.
            for (var p = 0; p < Bodies.Count && age > Grace; p++)
            {
                if ((Bodies[p] - here).sqrMagnitude >= reach * reach) { continue; }
                Popped.Add(key);
                // The flag tells pop whether the local character is within 3 units of the burst.
                pop.Invoke(here, (mine - here).sqrMagnitude < 9f);
                return;
            }
            // When all 512 slots are full the bubble is not drawn, though contact was still
            // checked above.
            if (count >= _buf.Length) { return; }
            // Fades in over Chance seconds and out over the last 3 units of rise. Example: age 0.3
            // and lift 38.5 give 0.5 * 0.5 = 0.25.
            var fade = Mathf.Clamp01(age / Chance) * Mathf.Clamp01((Rise - lift) / 3f);
            var drift = 1f + Mathf.Sin(age * 3.1f + phase) * 0.06f;
            // Grows linearly from 1x at the eye to 3x at 60 or more units away; 30 units away
            // gives 2x.
            var blow = Mathf.Lerp(1f, FarScale, Mathf.Clamp01(Vector3.Distance(_eye, here) / FarAt));
            _buf[count].position = here;
            _buf[count].startSize = size * drift * blow;
            var c = Tint;
            c.a *= fade;
            var deep = FinalAscentFlood.DeepLight(here);
            c.r *= deep; c.g *= deep; c.b *= deep;
            _buf[count].startColor = c;
            // Tick rewrites the whole set on every call, so particles that are not refreshed die
            // within a second.
            _buf[count].remainingLifetime = 1f;
            _buf[count].startLifetime = 2f;
            count++;
        }

        private static readonly Color Tint = new Color(0.82f, 0.96f, 1f, 0.9f);
        private static readonly HashSet<long> Popped = new HashSet<long>();
        private static readonly Dictionary<Luggage, double> Opened = new Dictionary<Luggage, double>();
        private static readonly HashSet<Luggage> SeenShut = new HashSet<Luggage>();
        private static readonly List<Luggage> Bags = new List<Luggage>();
        private static readonly HashSet<Luggage> Known = new HashSet<Luggage>();
        private static readonly Dictionary<Luggage, Vector3> Spot = new Dictionary<Luggage, Vector3>();
        private static readonly List<Vector3> Bodies = new List<Vector3>();
        private static readonly Dictionary<long, Stray> Strays = new Dictionary<long, Stray>();
        private static readonly List<long> Gone = new List<long>();
        private struct Stray
        {
            internal Vector3 At;
            internal double Born;
            internal long Who;
            internal long K;
        }

        /// <summary>
        /// True when the point deep units above at is covered by the flood.
        /// </summary>
        private static bool Wet(Vector3 at, float deep) => FinalAscentFlood.Covers(at + Vector3.up * deep);

        private static bool Watched(Vector3 at)
        {
            for (var i = 0; i < Bodies.Count; i++)
            {
                if ((Bodies[i] - at).sqrMagnitude < Near * Near) { return true; }
            }
            return false;
        }

        private static Vector3 Where(Luggage bag)
        {
            // Cached until Clear, so a bag that moves keeps its first centre.
            if (Spot.TryGetValue(bag, out var at)) { return at; }
            at = bag.transform.position;
            var only = false;
            var box = new Bounds();
            foreach (var mesh in bag.GetComponentsInChildren<MeshFilter>(true))
            {
                // Meshes under an Item are skipped so the contents do not widen the box.
                if (mesh == null || mesh.sharedMesh == null || mesh.GetComponentInParent<Item>() != null) { continue; }
                var b = mesh.sharedMesh.bounds;
                var m = mesh.transform.localToWorldMatrix;
                for (var i = 0; i < 8; i++)
                {
                    // The bits of i pick the sign on each axis, giving the 8 corners of the local
                    // bounds.
                    var corner = new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);
                    var p = m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, corner));
                    if (only) { box.Encapsulate(p); }
                    else { box = new Bounds(p, Vector3.zero); only = true; }
                }
            }
            // With no usable mesh the transform position is kept.
            if (only) { at = box.center; }
            Spot[bag] = at;
            return at;
        }

        private static long Id(Vector3 at)
        {
            // Snaps to a 0.25 grid, so nearby positions share an id; (1.1, 2, -0.3) gives cells 4,
            // 8, -1. The result keeps 24 bits.
            long x = Mathf.RoundToInt(at.x * 4f);
            long y = Mathf.RoundToInt(at.y * 4f);
            long z = Mathf.RoundToInt(at.z * 4f);
            return (x * 73856093L ^ y * 19349663L ^ z * 83492791L) & 0xFFFFFF;
        }

        /// <summary>
        /// Mixes id, k and salt into a value in [0,1) with 24 bits of resolution; each salt gives a
        /// different roll for the same bubble.
        /// </summary>
        private static float Hash(long id, long k, int salt)
        {
            unchecked
            {
                var h = id * -7046029254386353131L ^ k * -4417276706812531889L ^ (long)salt * 1609587929392839161L;
                h = (h ^ (long)((ulong)h >> 33)) * -49064778989728563L;
                h = (h ^ (long)((ulong)h >> 33)) * -4265267296055464877L;
                return (float)(ulong)((h ^ (long)((ulong)h >> 33)) & 0xFFFFFF) / 0x1000000;
            }
        }

        /// <summary>
        /// The system never emits: emission and shape are off and speed and gravity are zero, so
        /// Tick supplies every particle through SetParticles.
        /// </summary>
        private static ParticleSystem Make(Transform home, Material skin)
        {
            var go = new GameObject("FA_FloodPockets");
            go.transform.SetParent(home, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = _buf.Length;
            main.startSpeed = 0f;
            main.gravityModifier = 0f;
            var emission = ps.emission;
            emission.enabled = false;
            var shape = ps.shape;
            shape.enabled = false;
            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = skin;
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Bodies and Gone are refilled before each use and need no reset.
        /// </summary>
        internal static void Clear()
        {
            if (_look != null)
            {
                Object.Destroy(_look.gameObject);
                _look = null;
            }
            Popped.Clear();
            Opened.Clear();
            SeenShut.Clear();
            Bags.Clear();
            Known.Clear();
            Strays.Clear();
            Spot.Clear();
        }
    }
}
