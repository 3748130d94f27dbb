/*
 * Turns lit lanterns and campfires into thaw zones while the flash freeze holds, and copies the
 * room's zone list into global shader properties. Tick drives it all and tracks rounds by the
 * freeze's sequence number. Only the host, or an offline player, samples light sources into new
 * zones. Every client predicts the sources near its own character. Light radii are measured once
 * and cached per lamp, per item ID and per campfire. Some trail zones are kept as probe points and
 * rechecked from time to time and once when the hold lifts, to log whether older trail spots are
 * still thawed.
 */
using Photon.Pun;
using System;
using System.Collections.Generic;
using UnityEngine;
using Peak;
using Zorro.Core;

namespace TrueFinalAscent;

internal static class FinalAscentShockFrostThaw
{
    private const string Tag = "[FinalAscent] Flash Freeze:";

    /// <summary>
    /// Intervals are in seconds of Time.time: host sampling every 0.5 s, local prediction every 0.1
    /// s.
    /// </summary>
    private const float SampleEvery = 0.5f;
    private const float PredictEvery = 0.1f;
    /// <summary>
    /// Prediction range in meters; Predict divides it by CharacterStats.unitsToMeters to get world
    /// units.
    /// </summary>
    private const float PredictMeters = 30f;
    /// <summary>
    /// Radius used whenever a measured radius is 0.5 or less, including when no radius component is
    /// found at all.
    /// </summary>
    private const float FallbackRadius = 6f;

    /// <summary>
    /// Fraction of the new source's radius used in Offer's overlap test.
    /// </summary>
    private const float Spacing = 0.5f;

    /// <summary>
    /// At most 32 probe points are kept, one taken per 8 trail zones, and the host rechecks them
    /// every 60 seconds while holding.
    /// </summary>
    private const int ProbeMax = 32;
    private const int ProbeStride = 8;
    private const float ProbeEvery = 60f;

    private static readonly int ThawId = Shader.PropertyToID("_TfaThaw");
    private static readonly int ThawCountId = Shader.PropertyToID("_TfaThawCount");
    private static readonly int ThawBornId = Shader.PropertyToID("_TfaThawBorn");
    /// <summary>
    /// Local copies of what was last sent to shaders, 128 slots each; zones past that are not
    /// uploaded. _shaderCount starts at -1 so the first Upload always pushes, even with no zones.
    /// </summary>
    private static readonly Vector4[] ShaderZones = new Vector4[128];
    private static readonly float[] ShaderBorn = new float[128];
    private static int _shaderCount = -1;

    private static readonly List<Vector3> Probes = new();
    private static readonly List<Vector4> Near = new();
    private static readonly Dictionary<Peak.GloomSafeZone, Lamp> Lamps = new();
    private static readonly Dictionary<Campfire, float> FireRadius = new();
    /// <summary>
    /// Keyed by item ID and, unlike the lamp and fire caches, not cleared by NewRound or GoOff.
    /// </summary>
    private static readonly Dictionary<ushort, float> ItemRadius = new();
    private static readonly HashSet<string> Logged = new();

    private static bool _shaderSet;
    private static bool _live;
    private static int _seq;
    private static float _sampleAt;
    private static float _predictAt;
    private static float _probeAt;
    /// <summary>
    /// _predicted means a non-empty prediction was last sent, so one empty list must follow to
    /// clear it; _held means the previous tick was inside a hold.
    /// </summary>
    private static bool _predicted;
    private static bool _held;
    private static bool _threw;

    private static int _added;
    private static int _trail;
    private static int _probeTurn;

    /// <summary>
    /// Offline play counts as host, so sampling and probing still run.
    /// </summary>
    private static bool IsHost => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    internal static void Tick()
    {
        try { Step(); }
        catch (Exception e)
        {
            // Log only once: a tick that throws every frame would flood the log.
            if (_threw) return;
            _threw = true;
            Plugin.Log.LogWarning($"{Tag} thaw update threw: {e}");
        }
    }

    private static void Step()
    {
        // Switching off tears state down once, on the first tick after On goes false.
        if (!FinalAscentShockFrost.On) { if (_live) GoOff(); return; }

        int seq = FinalAscentShockFrost.Seq;
        // A changed sequence number starts a new round; the old round's totals are logged before
        // its counters reset.
        if (!_live || seq != _seq) { if (_live) Summary(); NewRound(seq); }

        float now = Time.time;
        if (FinalAscentShockFrost.Holds)
        {
            // Only the host adds zones; every side predicts nearby sources.
            bool host = IsHost;
            if (host && now >= _sampleAt) { _sampleAt = now + SampleEvery; Sample(); }
            if (now >= _predictAt) { _predictAt = now + PredictEvery; Predict(); }
            if (host && now >= _probeAt)
            {
                _probeAt = now + ProbeEvery;
                Probe(false);
            }
            _held = true;
        }
        else
        {
            if (_held)
            {
                _held = false;
                // One last probe once the hold has lifted.
                if (IsHost) Probe(true);
            }
            if (_predicted) { Near.Clear(); FinalAscentShockFrost.SetPredicted(Near); _predicted = false; }
        }

        // Runs on every tick, held or not; Upload itself skips the push when nothing changed.
        Upload();
    }

    private static void NewRound(int seq)
    {
        _live = true;
        _seq = seq;
        // Zeroed timers make the first held tick sample and predict at once, while the first probe
        // waits a full 60 seconds.
        _sampleAt = _predictAt = 0f;
        _probeAt = Time.time + ProbeEvery;
        _predicted = _held = false;
        _added = _trail = _probeTurn = 0;
        Probes.Clear();
        Lamps.Clear();
        FireRadius.Clear();
    }

    private static void GoOff()
    {
        Summary();
        _live = false;
        _seq = 0;
        _predicted = _held = false;
        Probes.Clear();
        Lamps.Clear();
        FireRadius.Clear();
        Near.Clear();

        // Clear the shader globals once, on the way down.
        if (_shaderSet)
        {
            // Only the count global is zeroed; the local arrays are cleared and _shaderCount set
            // to 0, so a later Upload with no zones pushes nothing.
            Shader.SetGlobalFloat(ThawCountId, 0f);
            Array.Clear(ShaderZones, 0, ShaderZones.Length);
            Array.Clear(ShaderBorn, 0, ShaderBorn.Length);
            _shaderCount = 0;
        }
    }

    private static void Summary()
    {
        if (_added <= 0) return;
        Plugin.Log.LogInfo($"{Tag} round {_seq}: {_added} thaw zones added ({_trail} trail, {_added - _trail} fixed).");
    }

    private static void Sample()
    {
        var zones = GloomSafeZone.ALL_GLOOM_SAFE_ZONES;
        for (int i = 0; i < zones.Count; i++)
        {
            var zone = zones[i];
            if (zone == null || !zone.isLit) continue;
            var lamp = LampOf(zone);
            if (lamp.Radius <= 0f) continue;
            // A lantern not lying on the ground counts as carried, and the zone it makes is
            // counted as trail.
            bool carried = lamp.Item != null && lamp.Item.itemState != ItemState.Ground;
            Offer(zone.transform.position, lamp.Radius, carried);
        }

        var fires = Fires();
        for (int i = 0; i < fires.Count; i++)
        {
            var fire = fires[i];
            if (fire == null || !fire.Lit) continue;
            Offer(fire.transform.position, RadiusOf(fire), false);
        }
    }

    private static void Offer(Vector3 at, float radius, bool trail)
    {
        var zones = FinalAscentShockFrostRoom.ZonesNow;
        for (int z = 0; z < zones.Count; z++)
        {
            var existing = zones[z];
            var d = at - new Vector3(existing.x, existing.y, existing.z);
            // New centres only where the existing zones fall short.
            float reach = Mathf.Max(Spacing * radius, existing.w - Spacing * radius);
            // With a new source of radius 6 and an existing zone of radius 6, reach is max(3, 3) =
            // 3, so a point 2 away is skipped; against an existing radius of 10, reach is max(3,
            // 7) = 7.
            if (d.x * d.x + d.y * d.y + d.z * d.z < reach * reach) return;
        }

        var zone = new Vector4(at.x, at.y, at.z, radius);
        FinalAscentShockFrostRoom.HostAddZone(zone, trail);
        // The zone is counted only if the room list now ends with exactly this vector.
        if (zones.Count == 0 || !zones[zones.Count - 1].Equals(zone)) return;

        _added++;
        if (trail)
        {
            _trail++;
            // _probeTurn is tested before it increments, so the 1st, 9th, 17th trail zones and so
            // on become probes; once 32 are stored the oldest is dropped.
            if (_probeTurn++ % ProbeStride == 0)
            {
                if (Probes.Count >= ProbeMax) Probes.RemoveAt(0);
                Probes.Add(at);
            }
        }
    }

    private static void Probe(bool always)
    {
        if (Probes.Count == 0) return;
        int lost = 0;
        for (int i = 0; i < Probes.Count; i++)
            if (!FinalAscentShockFrost.InThaw(Probes[i], 0f)) lost++;
        // A warning follows any lost point; the all-clear is logged only by the final probe after
        // a hold.
        if (lost > 0)
            Plugin.Log.LogWarning($"{Tag} {lost} of {Probes.Count} old trail points are no longer thawed " +
                                  $"({FinalAscentShockFrostRoom.ZonesNow.Count} zones).");
        else if (always)
            Plugin.Log.LogInfo($"{Tag} all {Probes.Count} old trail points still thawed " +
                               $"({FinalAscentShockFrostRoom.ZonesNow.Count} zones).");
    }

    // Every lit source within reach of the local character. Always replaced,
    // so a source going out clears.
    private static void Predict()
    {
        Near.Clear();
        var me = Character.localCharacter;
        if (me != null)
        {
            var center = me.Center;
            float reach = PredictMeters / CharacterStats.unitsToMeters;

            var zones = GloomSafeZone.ALL_GLOOM_SAFE_ZONES;
            for (int i = 0; i < zones.Count; i++)
            {
                var zone = zones[i];
                if (zone == null || !zone.isLit) continue;
                var lamp = LampOf(zone);
                if (lamp.Radius <= 0f) continue;
                Consider(zone.transform.position, lamp.Radius, center, reach);
            }

            var fires = Fires();
            for (int i = 0; i < fires.Count; i++)
            {
                var fire = fires[i];
                if (fire == null || !fire.Lit) continue;
                Consider(fire.transform.position, RadiusOf(fire), center, reach);
            }
        }

        // With nothing predicted now or before, the empty list is not resent every 0.1 seconds; a
        // previous non-empty prediction is still cleared once.
        if (Near.Count > 0 || _predicted)
        {
            FinalAscentShockFrost.SetPredicted(Near);
            _predicted = Near.Count > 0;
        }
    }

    // A point is lit when a lit lantern or campfire is within its radius.
    internal static bool LitAt(Vector3 at)
    {
        // Always false while the freeze is off.
        if (!FinalAscentShockFrost.On) return false;

        var zones = GloomSafeZone.ALL_GLOOM_SAFE_ZONES;
        for (int i = 0; i < zones.Count; i++)
        {
            var zone = zones[i];
            if (zone == null || !zone.isLit) continue;
            float radius = LampOf(zone).Radius;
            if (radius <= 0f) continue;
            if ((zone.transform.position - at).sqrMagnitude <= radius * radius) return true;
        }

        var fires = Fires();
        for (int i = 0; i < fires.Count; i++)
        {
            var fire = fires[i];
            if (fire == null || !fire.Lit) continue;
            // No zero check is needed here: RadiusOf never returns 0.5 or less.
            float radius = RadiusOf(fire);
            if ((fire.transform.position - at).sqrMagnitude <= radius * radius) return true;
        }
        return false;
    }

    private static void Consider(Vector3 source, float radius, Vector3 me, float reach)
    {
        // A source counts when its zone could touch the character's range: with reach 30 units and
        // radius 6, centres within 36 units are kept.
        float max = reach + radius;
        if ((source - me).sqrMagnitude <= max * max)
            Near.Add(new Vector4(source.x, source.y, source.z, radius));
    }

    private static Lamp LampOf(GloomSafeZone zone)
    {
        if (Lamps.TryGetValue(zone, out var cached)) return cached;
        // The cache is emptied wholesale once it holds 256 zones, bounding its size.
        if (Lamps.Count >= 256) Lamps.Clear();
        cached = new Lamp();
        // Only a lantern's gloom-safe zone counts as a lamp.
        if (zone.GetComponent<Lantern>() != null)
        {
            cached.Item = zone.GetComponent<Item>();
            // A lantern carrying an Item uses its prefab radius, shared by item ID; otherwise the
            // zone's own object is measured. Non-lantern zones keep Radius 0, which every caller
            // skips.
            cached.Radius = cached.Item != null ? PrefabRadius(cached.Item) : Measure(zone.gameObject, zone.name);
        }
        Lamps[zone] = cached;
        return cached;
    }

    private static float PrefabRadius(Item item)
    {
        if (ItemRadius.TryGetValue(item.itemID, out var cached)) return cached;
        float radius = Measure(
            ItemDatabase.TryGetItem(item.itemID, out var prefab) && prefab != null
                ? prefab.gameObject : item.gameObject,
            item.name);
        ItemRadius[item.itemID] = radius;
        return radius;
    }

    private static float Measure(GameObject from, string name)
    {
        // Inactive children are searched too, and a StatusField radius wins over the zone's
        // protection radius.
        var field = from.GetComponentInChildren<StatusField>(true);
        var zone = from.GetComponentInChildren<GloomSafeZone>(true);
        float radius = field != null ? field.radius : zone != null ? zone.statusProtectionRadius : 0f;
        string source = field != null ? "StatusField.radius" : "statusProtectionRadius";
        // When neither component exists the radius is 0, so the fallback label replaces the
        // default source name.
        if (radius <= 0.5f) { radius = FallbackRadius; source = "fallback"; }
        Tell(name, radius, source);
        return radius;
    }

    private static float RadiusOf(Campfire fire)
    {
        if (FireRadius.TryGetValue(fire, out var cached)) return cached;
        var zone = fire.GetComponent<GloomSafeZone>();
        float radius = zone != null ? zone.statusProtectionRadius : 0f;
        string source = "statusProtectionRadius";
        if (radius <= 0.5f) { radius = FallbackRadius; source = "fallback"; }
        FireRadius[fire] = radius;
        Tell(fire.name, radius, source);
        return radius;
    }

    private static void Tell(string name, float radius, string source)
    {
        // Once per source.
        string plain = FinalAscentNames.Plain(name);
        // Keyed by plain name, so sources sharing a plain name log only the first radius; the set
        // is never cleared.
        if (!Logged.Add(plain)) return;
        Plugin.Log.LogInfo($"{Tag} thaw source '{plain}' radius {radius:0.0} ({source}).");
    }

    private static List<Campfire> Fires() => FinalAscentFlood.Fires();

    private static void Upload()
    {
        var zones = FinalAscentShockFrostRoom.ZonesNow;
        var born = FinalAscentShockFrostRoom.ZoneBornNow;
        int count = Mathf.Min(zones.Count, ShaderZones.Length);
        // A different count from the last push alone forces an upload.
        bool changed = count != _shaderCount;
        for (int i = 0; i < count; i++)
        {
            var v = zones[i];
            var b = i < born.Count ? born[i] : 0f;
            if (!v.Equals(ShaderZones[i]) || b != ShaderBorn[i])
            {
                ShaderZones[i] = v;
                ShaderBorn[i] = b;
                changed = true;
            }
        }
        if (!changed) return;

        // When the list shrinks, slots from the new count up to the old count are zeroed; Math.Max
        // keeps the initial -1 from mattering.
        for (int i = count; i < ShaderZones.Length && i < Math.Max(_shaderCount, 0); i++)
        {
            ShaderZones[i] = Vector4.zero;
            ShaderBorn[i] = 0f;
        }
        // The full 128-slot arrays are always sent; the count global tells shaders how many slots
        // are live.
        Shader.SetGlobalVectorArray(ThawId, ShaderZones);
        Shader.SetGlobalFloatArray(ThawBornId, ShaderBorn);
        Shader.SetGlobalFloat(ThawCountId, count);
        _shaderCount = count;
        _shaderSet = true;
    }

    /// <summary>
    /// Cached lantern data per zone; Radius 0 marks a zone that is not a lantern.
    /// </summary>
    private sealed class Lamp
    {
        public float Radius;
        public Item Item;
    }
}
