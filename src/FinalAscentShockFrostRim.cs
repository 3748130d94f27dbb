/*
 * Scatters steam and drip particles at the edges of frozen zones near the camera while the freeze
 * holds. Begin clears the caches and subscribes to new zones, and Stop unsubscribes. Frame runs
 * each frame with the camera: it re-ranks nearby zones every half second, measures a few uncached
 * rims, and emits particles at random rim points at a rate scaled by freeze strength. A zone is a
 * Vector4 with its centre in xyz and its radius as the absolute value of w, and it also serves as
 * the cache key. Particle systems and their material are built on the first holding frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent;

// Steam and drips along the rims of frozen zones near the camera while Flash
// Freeze holds. Each zone's rim is measured once with downward raycasts and
// cached; new measurements are capped per frame.
internal sealed class FinalAscentShockFrostRim : MonoBehaviour
{
    /// <summary>
    /// The distance is measured to the zone's surface, not its centre.
    /// </summary>
    const float Reach = 40f; // only the zones about you thaw
    const int MostZones = 8;
    const int Points = 16; // 22.5 deg apart
    const int RimsPerFrame = 2; // each rim is measured once
    const float SteamRate = 4f; // per zone, per second, at full strength
    const float DripRate = 3f;

    /// <summary>
    /// An empty array marks a zone that was measured and has no rim, so it is not cast again.
    /// </summary>
    readonly Dictionary<Vector4, Vector3[]> _rims = new Dictionary<Vector4, Vector3[]>();
    /// <summary>
    /// _near and _nearGap are parallel lists that share indices.
    /// </summary>
    readonly List<Vector4> _near = new List<Vector4>();
    readonly List<float> _nearGap = new List<float>();
    ParticleSystem _steam, _drip;
    bool _built;
    float _nextNear;
    /// <summary>
    /// Fractional particles owed are carried across frames, so low rates still emit over time.
    /// </summary>
    float _owedSteam, _owedDrip;
    /// <summary>
    /// A fixed seed gives the same scatter sequence on each run.
    /// </summary>
    System.Random _dice = new System.Random(7);

    internal void Begin()
    {
        _rims.Clear();
        _near.Clear();
        _nextNear = 0;
        // Removing before adding keeps repeated Begin calls from subscribing twice.
        FinalAscentShockFrost.ZoneAdded -= OnZone;
        FinalAscentShockFrost.ZoneAdded += OnZone;
    }

    internal void Stop()
    {
        FinalAscentShockFrost.ZoneAdded -= OnZone;
        _rims.Clear();
        _near.Clear();
    }

    void OnZone(Vector4 _) { _nextNear = 0; } // a fresh zone is picked up on the next frame

    internal void Frame(Camera eye)
    {
        if (!FinalAscentShockFrost.Holds || eye == null) return;
        if (!_built) Build();
        // A null _steam means Build found no shader; since _built stays true, Build is not retried
        // and nothing is emitted.
        if (_steam == null) return;
        var pos = eye.transform.position;
        // Re-ranking happens every half second, or on the next frame after OnZone resets the timer
        // to 0.
        if (Time.time >= _nextNear) { _nextNear = Time.time + HalfSecond; Pick(pos); }

        int measured = 0;
        // Example: with a 0.02 s frame at strength 0.5, per is 0.01, so each rimmed zone owes 0.04
        // steam and 0.03 drips this frame.
        float per = Time.deltaTime * FinalAscentShockFrost.Strength01;
        for (int i = 0; i < _near.Count; i++)
        {
            if (!_rims.TryGetValue(_near[i], out var rim))
            {
                // Unmeasured zones beyond two per frame are skipped for now and measured on a
                // later frame.
                if (measured >= RimsPerFrame) continue; // the rest a frame later
                measured++;
                rim = Measure(_near[i]);
                _rims[_near[i]] = rim;
            }
            if (rim.Length == 0) continue; // measured: no rim found
            // The owed counters are shared across zones, so total emission grows with the number
            // of rimmed zones; each whole particle goes to the zone being processed.
            _owedSteam += SteamRate * per;
            _owedDrip += DripRate * per;
            while (_owedSteam >= 1) { _owedSteam -= 1; Steam(rim[_dice.Next(rim.Length)]); }
            while (_owedDrip >= 1) { _owedDrip -= 1; Drip(rim[_dice.Next(rim.Length)]); }
        }
    }

    const float HalfSecond = 0.5f;

    void Pick(Vector3 at)
    {
        _near.Clear(); _nearGap.Clear();
        var zones = FinalAscentShockFrostRoom.ZonesNow;
        for (int i = 0; i < zones.Count; i++)
        {
            var z = zones[i];
            // Distance from the camera to the sphere's surface, negative inside it. Example: 50
            // units from a centre with radius 20 gives 30, which is kept.
            float gap = Vector3.Distance(at, new Vector3(z.x, z.y, z.z)) - Mathf.Abs(z.w);
            if (gap > Reach) continue;
            // Walks back past entries with a larger gap to find the insertion index.
            int at2 = _near.Count; // kept sorted by gap, nearest first
            while (at2 > 0 && _nearGap[at2 - 1] > gap) at2--;
            // An index of 8 or more means the zone is farther than every kept one.
            if (at2 >= MostZones) continue;
            _near.Insert(at2, z); _nearGap.Insert(at2, gap);
            if (_near.Count > MostZones) { _near.RemoveAt(MostZones); _nearGap.RemoveAt(MostZones); }
        }
        // the cache is dropped once it grows large
        if (_rims.Count > MostRims) _rims.Clear();
    }

    const int MostRims = 256;

    // 16 spokes around the zone, each cast down from above the sphere near its
    // edge; a hit far from the centre's height is cast again at the sphere's
    // width at that height, and a hit is kept only if it lies near the sphere
    static Vector3[] Measure(Vector4 zone)
    {
        var center = new Vector3(zone.x, zone.y, zone.z);
        float radius = Mathf.Abs(zone.w);
        // Zones with a radius under 0.5 get an empty rim.
        if (radius < 0.5f) return Array.Empty<Vector3>();
        int ground = (int)HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
        var hits = new List<Vector3>(Points);
        for (int p = 0; p < Points; p++)
        {
            float a = p * Mathf.PI * 2f / Points;
            var outward = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            // Aims each cast just inside the sphere's outline at the centre's height.
            float span = radius * 0.95f;
            for (int i = 0; i < 2; i++) // at most one second cast
            {
                // Casts from radius + 1 above the centre, with length 2r + 2, so the ray reaches
                // radius + 1 below it.
                if (!Physics.Raycast(center + outward * span + Vector3.up * (radius + 1f),
                        Vector3.down, out var hit, radius * 2f + 2f, ground,
                        QueryTriggerInteraction.Ignore)) break;
                float dy = hit.point.y - center.y;
                // A first hit within 0.3 of the centre's height is final, and the second cast is
                // final whatever its height.
                if (i == 1 || Mathf.Abs(dy) < 0.3f)
                {
                    // Kept only within 0.9 units of the sphere's surface.
                    if (Mathf.Abs(Vector3.Distance(hit.point, center) - radius) < 0.9f) hits.Add(hit.point);
                    break;
                }
                // Example: radius 10 and a hit 6 above the centre give a width of 8, so span
                // becomes 7.6.
                span = Mathf.Sqrt(Mathf.Max(radius * radius - dy * dy, 0)) * 0.95f;
            }
        }
        return hits.ToArray();
    }

    float Range(float from, float to) { return from + (float)_dice.NextDouble() * (to - from); }

    /// <summary>
    /// Steam starts just above the rim point and rises slowly, growing over its life through the
    /// steam emitter's size curve.
    /// </summary>
    void Steam(Vector3 at)
    {
        var ep = new ParticleSystem.EmitParams
        {
            position = at + new Vector3(Range(-0.3f, 0.3f), Range(0.02f, 0.2f), Range(-0.3f, 0.3f)),
            velocity = new Vector3(Range(-0.08f, 0.08f), Range(0.3f, 0.6f), Range(-0.08f, 0.08f)),
            startSize = Range(0.45f, 0.9f),
            startLifetime = Range(2.2f, 3f),
            startColor = new Color(0.93f, 0.97f, 1f, 0.2f),
        };
        _steam.Emit(ep, 1);
    }

    /// <summary>
    /// Drips start 0.3 to 0.9 above the rim point and fall under the drip emitter's gravity.
    /// </summary>
    void Drip(Vector3 at)
    {
        var ep = new ParticleSystem.EmitParams
        {
            position = at + new Vector3(Range(-0.25f, 0.25f), Range(0.3f, 0.9f), Range(-0.25f, 0.25f)),
            velocity = new Vector3(0f, -0.3f, 0f),
            startSize = Range(0.035f, 0.06f),
            startLifetime = Range(0.45f, 0.7f),
            startColor = new Color(0.78f, 0.9f, 1f, 0.85f),
        };
        _drip.Emit(ep, 1);
    }

    void Build()
    {
        _built = true;
        var shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
        if (shader == null)
        {
            Plugin.Log.LogWarning("[FinalAscent] Flash Freeze: no particle shader - thaw rims stay without steam.");
            return;
        }
        // One material and texture are shared by both emitters.
        var cloth = new Material(shader) { name = "FA_ShockFrostSteam", mainTexture = Puff() };
        if (cloth.HasProperty("_TintColor")) cloth.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 1f));
        _steam = Emitter("FA_ShockFrostSteam", cloth, gravity: 0f, sizeFrom: 1f, sizeTo: 2.2f);
        _drip = Emitter("FA_ShockFrostDrip", cloth, gravity: 1f, sizeFrom: 1f, sizeTo: 1f);
    }

    ParticleSystem Emitter(string name, Material cloth, float gravity, float sizeFrom, float sizeTo)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        var ps = go.AddComponent<ParticleSystem>();
        // Stopped and cleared at once, so nothing plays before the settings below are applied.
        ps.Stop(withChildren: true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.playOnAwake = false;
        main.loop = true;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 300;
        main.gravityModifier = gravity;

        var emission = ps.emission;
        emission.enabled = false; // every particle is emitted by hand

        var shape = ps.shape;
        shape.enabled = false;

        var size = ps.sizeOverLifetime;
        size.enabled = true;
        // The size multiplier runs linearly from sizeFrom to sizeTo over the particle's life; for
        // steam that is 1 to 2.2.
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, sizeFrom, 1f, sizeTo));

        var color = ps.colorOverLifetime; // soft in, soft out
        color.enabled = true;
        var fade = new Gradient();
        // Alpha rises from 0 to full at 20% of the particle's life, then fades back to 0.
        fade.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
        color.color = fade;

        var renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = cloth;
        FinalAscentFlood.OverWater(renderer, true);
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        ps.Play();
        return ps;
    }

    /// <summary>
    /// A soft round sprite: alpha is (1 - d)² with d the normalized distance from the centre. For
    /// example, d = 0.5 gives about 63, and corners past d = 1 are clear.
    /// </summary>
    static Texture2D Puff()
    {
        var t = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        var px = new Color32[32 * 32];
        const float center = 15.5f;
        for (int y = 0; y < 32; y++)
        {
            for (int x = 0; x < 32; x++)
            {
                float d = new Vector2((x - center) / center, (y - center) / center).magnitude;
                float a = Mathf.Clamp01(1f - d);
                px[y * 32 + x] = new Color32(255, 255, 255, (byte)(a * a * 255));
            }
        }
        t.SetPixels32(px);
        // Uploads without mipmaps and makes the pixels no longer readable from script.
        t.Apply(false, true);
        t.hideFlags = HideFlags.HideAndDontSave;
        return t;
    }
}
