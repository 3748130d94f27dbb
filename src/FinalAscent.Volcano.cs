/*
 * Runs a volcano weather event. Switching it on erupts with a boom, camera shake and an ash cloud
 * near the kiln or a shared origin. The host then schedules falling rocks around living players in
 * half-second batches and sends them as packed float arrays; each client flies, sounds and
 * resolves hits for them locally. One persistent instance holds rock state, static caches hold the
 * kiln summit, vent and decoded sounds, and room custom properties carry the ash start time and
 * eruption origin. Prepare is called repeatedly to advance staged loading one step per call, and a
 * nested component draws rocks after other scripts.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent;

internal sealed class FinalAscentVolcano : MonoBehaviour
{
    /// <summary>
    /// Identifies this event in every weather API call, for its settings, sequence number,
    /// difficulty flags and running time.
    /// </summary>
    internal const string Key = "volcano";
    private const string Tag = "[FinalAscent]";

    /// <summary>
    /// Seconds from the eruption until rocks start. Erupt also subtracts it from the event span to
    /// place the ash time.
    /// </summary>
    internal const float RainAt = 4f;

    /// <summary>
    /// Mean seconds between rocks on each player's timeline at rate 1. Gap clamps every draw into
    /// 0.08 to 3 seconds.
    /// </summary>
    private const float EveryMean = 1f;
    private const float EveryLeast = 0.08f;
    private const float EveryMost = 3f;
    /// <summary>
    /// Chance that a scheduled rock brings one or two extra rocks a little later.
    /// </summary>
    private const float VolleyChance = 0.25f;

    /// <summary>
    /// Radius in meters around the target in which Aim picks the landing spot.
    /// </summary>
    private const float AroundMeters = 55f;

    /// <summary>
    /// Flight time from spawn to landing. It is fixed, so taller starts simply fall faster.
    /// </summary>
    internal const float FallSeconds = 4f;
    private const float HighLeast = 110f;
    private const float HighMost = 150f;

    /// <summary>
    /// Horizontal start offset as a fraction of the drop height. For example, 130 m high at 0.05
    /// starts 6.5 m away, turned toward the kiln.
    /// </summary>
    private const float SlantLeast = 0.02f;
    private const float SlantMost = 0.08f;
    private const float SpreadDegrees = 30f;

    /// <summary>
    /// Rock diameter range in meters. Fell clamps incoming sizes to it again before growth is
    /// applied.
    /// </summary>
    internal const float SizeLeast = 3f;
    internal const float SizeMost = 8f;

    /// <summary>
    /// Meters added to half the rock size to get the hit radius.
    /// </summary>
    internal const float Reach = 1f;

    private const float HitFall = 2f;
    private const float HitInjury = 0.15f;
    private const float HitInjuryRelaxed = 0.05f;
    private const float HitHeat = 0.1f;
    private const float HitHeatImpossible = 0.25f;

    /// <summary>
    /// Rock rate multipliers by difficulty. The heat pace values divide the seconds between heat
    /// steps.
    /// </summary>
    private const float RocksExtreme = 1.25f;
    private const float RocksImpossible = 1.5f;
    private const float RocksNightmare = 3f;
    private const float HeatPaceNightmare = 3f;
    private const float HeatPaceExtreme = 1.5f;
    private const float HeatPaceImpossible = 2f;

    /// <summary>
    /// Roll schedules this many seconds at once, and every rock takes Stride floats in a packed
    /// array.
    /// </summary>
    private const float Batch = 0.5f;
    private const int Stride = 9;

    /// <summary>
    /// The ash cloud shows only within this many meters of the kiln, and only in the first AshGone
    /// seconds of the event.
    /// </summary>
    private const float AshReach = 500f;
    private const float VentBelow = 20f;
    private const float VentAround = 200f;
    private const float VentTowardCaldera = 30f;
    /// <summary>
    /// Ash climbs from 0 to 1 over AshRise seconds after the ash time, and falls back over AshFade
    /// seconds once it no longer applies.
    /// </summary>
    internal const float AshRise = 4f;
    private const float AshFade = 3f;
    /// <summary>
    /// Rain length used when the event span is unknown or no longer than RainAt.
    /// </summary>
    private const float RainDefault = 67f;
    private const string AshKey = "APOVA";
    /// <summary>
    /// A client accepts a room ash time whose gap to now is below the larger of AshStale and the
    /// span when the event is not running.
    /// </summary>
    private const float AshStale = 40f;
    private const float AshGone = 80f;

    internal const string OriginKey = "APOVO";
    /// <summary>
    /// The origin sits this many meters along +z from the group. A client waits OriginWait seconds
    /// for the host's origin before picking its own.
    /// </summary>
    private const float OriginAhead = 250f;
    private const float OriginWait = 4f;

    /// <summary>
    /// Seconds between heat steps per gait, used only while the player moves faster than
    /// StillSpeed.
    /// </summary>
    private const float HeatStep = 0.025f;
    private const float HeatCrouch = 3f;
    private const float HeatWalk = 1.75f;
    private const float HeatFast = 1f;
    private const float StillSpeed = 0.5f;
    private const float FastSpeed = 8f;

    internal const float PermaRest = 10f;
    /// <summary>
    /// In Extreme and above, the landing mark appears this many seconds after the rock spawns.
    /// </summary>
    internal const float MarkLate = 1f;

    /// <summary>
    /// Impacts are heard within HearMeters and whooshes within WhooshMeters. The voice counts cap
    /// the pooled audio sources.
    /// </summary>
    private const float HearMeters = 400f;
    private const float WhooshMeters = 60f;
    private const int ImpactVoices = 12;
    private const int WhooshVoices = 6;
    private const float BoomLoud = 1.5f;
    private const float ImpactLoud = 1f;
    private const float WhooshLoud = 0.5f;

    /// <summary>
    /// Perlin shake strengths for a far eruption, a near one with an extra jolt, and impacts scaled
    /// by rock size.
    /// </summary>
    private const float ShakeFar = 1.6f;
    private const float ShakeNear = 4f;
    private const float ShakeJolt = 6f;
    private const float ShakeImpactLeast = 3f;
    private const float ShakeImpactMost = 5f;
    private const float ShakeImpactReach = 30f;

    /// <summary>
    /// The single persistent instance, created by Ensure and never replaced while it lives.
    /// </summary>
    private static FinalAscentVolcano _instance;
    /// <summary>
    /// Stage counter for Prepare. Values past 9 mean loading is finished.
    /// </summary>
    private static int _prepared;
    /// <summary>
    /// Game audio clips found by name in Gather, used as mixing sources.
    /// </summary>
    private static Dictionary<string, AudioClip> _peak;
    /// <summary>
    /// Counts Prepare calls spent waiting for clip data to load.
    /// </summary>
    private static int _loadWait;
    /// <summary>
    /// Instance ID of the map that _kiln was computed for. _ventMap and _ventKiln play the same
    /// role for _vent.
    /// </summary>
    private static int _kilnMap;
    private static Vector3? _kiln;
    private static int _ventMap;
    private static Vector3 _vent;
    private static Vector3 _ventKiln;
    /// <summary>
    /// Decoded mono sources keyed by clip name. Stage 8 clears it after all clips are synthesized.
    /// </summary>
    private static readonly Dictionary<string, FinalAscentVolcanoMix.Source> Sources =
        new Dictionary<string, FinalAscentVolcanoMix.Source>();

    /// <summary>
    /// True while the event is switched on. Rocks, ash and heat are only driven when it is set.
    /// </summary>
    private bool _wanted;
    /// <summary>
    /// Time.time when rocks may start. _rolledTo is the end of the schedule Roll has already
    /// covered.
    /// </summary>
    private float _rainFrom;
    /// <summary>
    /// Fraction of a heat step carried between frames, so small frame times still add up to whole
    /// steps.
    /// </summary>
    private float _heatOwed;
    private float _rolledTo;
    private Vector3? _origin;
    private AudioSource _boom;
    private int _impact;
    private int _whoosh;
    /// <summary>
    /// Weather-clock time when ash starts; -1 means unknown. AshAt fills it from the room on
    /// clients.
    /// </summary>
    private double _ashAt = -1d;
    /// <summary>
    /// Time.time when a client began waiting for the host's origin; -1 means it is not waiting.
    /// </summary>
    private float _originWait = -1f;
    /// <summary>
    /// Per character ViewID, the time of the next scheduled rock on that character's timeline.
    /// </summary>
    private readonly Dictionary<int, float> _next = new Dictionary<int, float>();
    /// <summary>
    /// Reused buffer into which Aim appends Stride floats per rock during one Roll.
    /// </summary>
    private readonly List<float> _pack = new List<float>();
    private readonly List<FinalAscentVolcanoRock> _rocks = new List<FinalAscentVolcanoRock>();
    private readonly FinalAscentVolcanoLook _look = new FinalAscentVolcanoLook();
    private readonly List<AudioSource> _impacts = new List<AudioSource>();
    private readonly List<AudioLowPassFilter> _muffles = new List<AudioLowPassFilter>();
    private readonly List<AudioSource> _whooshes = new List<AudioSource>();

    /// <summary>
    /// Ash level from 0 to 1, read elsewhere. Heat applies only at full ash.
    /// </summary>
    internal static float Ash { get; private set; }

    /// <summary>
    /// Converts meters to world units by dividing by the game's units-to-meters factor.
    /// </summary>
    private static float Units(float meters) => meters / CharacterStats.unitsToMeters;
    private static double Now => FinalAscentWeatherCycle.Now();
    /// <summary>
    /// True offline as well as for the master client, so solo play schedules its own rocks.
    /// </summary>
    private static bool Host => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    /// <summary>
    /// Creates the persistent object on first use and attaches both the controller and its painter,
    /// wiring the painter to the controller.
    /// </summary>
    private static void Ensure()
    {
        if (_instance != null) return;
        var host = new GameObject("FA_Volcano");
        DontDestroyOnLoad(host);
        _instance = host.AddComponent<FinalAscentVolcano>();
        host.AddComponent<Painter>().Owner = _instance;
    }

    internal static void Run(bool on)
    {
        // Switching off before anything exists does nothing, so no object is created just to turn
        // it off.
        if (_instance == null && !on) return;
        Ensure();
        _instance._wanted = on;
        if (on) FinalAscentSupervolcano.Install();
        FinalAscentSupervolcano.Switched(on);
        if (on)
        {
            _instance.Erupt();
        }
        else
        {
            // Resets the ash and origin state. The host also clears the room ash property so
            // clients stop reading the old time.
            _instance._ashAt = -1;
            _instance._originWait = -1f;
            if (Host) Publish(null);
        }
    }

    // ---------------------------------------------------------------- the sound

    internal static void Prepare()
    {
        // Does at most one loading step per call, so the work is spread across frames. A case that
        // returns early repeats on the next call.
        switch (_prepared)
        {
            default:
                return;
            case 0: FinalAscentVolcanoLook.WarmRock(); break;
            case 1: Gather(); break;
            case 2:
                // While clips are still loading it returns early up to four times (_loadWait 1 to
                // 4), then carries on with whatever has loaded.
                if (!Loaded() && ++_loadWait < 5) return;
                FinalAscentVolcanoMix.Find = PeakSource;
                FinalAscentVolcanoSynth.FarClip();
                break;
            case 3: FinalAscentVolcanoSynth.NearClip(); break;
            case 4: FinalAscentVolcanoSynth.ImpactClip(0); FinalAscentVolcanoSynth.ImpactClip(1); break;
            case 5: FinalAscentVolcanoSynth.ImpactClip(2); FinalAscentVolcanoSynth.ImpactClip(3); break;
            case 6: FinalAscentVolcanoSynth.ImpactClip(4); FinalAscentVolcanoSynth.ImpactClip(5); break;
            case 7: FinalAscentVolcanoSynth.ImpactClip(6); FinalAscentVolcanoSynth.ImpactClip(7); break;
            case 8:
                FinalAscentVolcanoSynth.WhooshClip();
                Plugin.Log.LogInfo($"{Tag} Volcano: {FinalAscentVolcanoSynth.Mixed} of 11 sounds mixed from PEAK's recordings.");
                // After the last synthesis the decoded sources, synth buffers and avalanche sound
                // data are released.
                Sources.Clear();
                FinalAscentVolcanoSynth.Release();
                if (FinalAscentAvalanche.Prepared) FinalAscentAvalanche.Release();
                break;
            case 9:
                // Stays at stage 9 until the rock visuals report warm, then moves past the switch
                // for good.
                if (!FinalAscentVolcanoLook.Warm()) return;
                break;
        }
        _prepared++;
    }

    /// <summary>
    /// Collects the clips named in FinalAscentVolcanoMix.Needed from all loaded AudioClips, starts
    /// loading their data and logs any names not found.
    /// </summary>
    private static void Gather()
    {
        _peak = new Dictionary<string, AudioClip>();
        var wanted = new HashSet<string>(FinalAscentVolcanoMix.Needed);
        foreach (var clip in Resources.FindObjectsOfTypeAll<AudioClip>())
        {
            // The first clip found under each name is kept, and duplicates are ignored.
            if (clip != null && wanted.Contains(clip.name) && !_peak.ContainsKey(clip.name)) _peak[clip.name] = clip;
        }
        foreach (var clip in _peak.Values)
            if (clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
        // Leaves only the names that were not found, for the log line.
        wanted.ExceptWith(_peak.Keys);
        Plugin.Log.LogInfo($"{Tag} Volcano: {_peak.Count} PEAK sounds found" + (wanted.Count > 0 ? ", missing: " + string.Join(", ", wanted) : "") + ".");
    }

    /// <summary>
    /// Reports false only while some clip is still in the Loading state. Clips that failed or were
    /// never found count as done.
    /// </summary>
    private static bool Loaded()
    {
        if (_peak == null) return true;
        foreach (var clip in _peak.Values)
            if (clip != null && clip.loadState == AudioDataLoadState.Loading) return false;
        return true;
    }

    /// <summary>
    /// Supplies the mixer with mono sample data by clip name. It caches the result and returns null
    /// for any clip that is not fully loaded or whose data cannot be read.
    /// </summary>
    private static FinalAscentVolcanoMix.Source PeakSource(string name)
    {
        if (Sources.TryGetValue(name, out var cached)) return cached;
        if (_peak == null || !_peak.TryGetValue(name, out var clip) || clip == null
            || clip.loadState != AudioDataLoadState.Loaded) return null;
        // GetData fills interleaved samples, so the buffer holds samples times channels floats for
        // Mono to fold down.
        var data = new float[clip.samples * clip.channels];
        if (!clip.GetData(data, 0)) return null;
        return Sources[name] = FinalAscentVolcanoMix.Mono(data, clip.channels, clip.frequency);
    }

    /// <summary>
    /// Starts a new eruption: it resets the rock schedule and heat, sets and publishes the ash time
    /// on the host, resolves where the eruption comes from, then shows it.
    /// </summary>
    private void Erupt()
    {
        _rainFrom = Time.time + RainAt;
        _rolledTo = _rainFrom;
        _next.Clear();
        _heatOwed = 0f;
        _ashAt = -1;
        if (Host)
        {
            float span = FinalAscentWeatherApi.SpanOf(Key);
            // For example, with a span of 60 s, rain is 56 s and ash starts 4 + 28 = 32 s from
            // now. Without a longer span, 67 s of rain puts it 37.5 s out.
            float rain = span > RainAt ? span - RainAt : RainDefault;
            _ashAt = Now + RainAt + rain * 0.5f;
            Publish(_ashAt);
        }
        FinalAscentAvalancheLook.Refog();
        _origin = null;
        _originWait = -1f;
        var own = Kiln();
        // A shared origin is used only when no kiln exists and this event owns the weather. The
        // host picks and publishes it, and clients read it for the same sequence number.
        if (!own.HasValue && FinalAscentWeatherApi.Owns(Key))
        {
            int seq = FinalAscentWeatherApi.SeqOf(Key);
            if (Host)
            {
                _origin = PickOrigin();
                PublishOrigin(seq, _origin.Value);
            }
            else
            {
                _origin = ReadOrigin(seq);
                // Without the host's origin yet, the client defers Show to AwaitOrigin, which
                // retries every frame.
                if (_origin == null) { _originWait = Time.time; return; }
            }
        }
        Show(own);
    }

    /// <summary>
    /// Plays the eruption boom and shake and starts the ash cloud. With no kiln, it uses the shared
    /// origin as the source.
    /// </summary>
    private void Show(Vector3? kiln)
    {
        var place = FinalAscentPlace.Current();
        bool near = place == Place.Caldera || place == Place.Kiln;
        bool fromOrigin = kiln == null && _origin != null;
        if (fromOrigin) kiln = _origin;
        var cam = Eye();
        var ear = cam != null ? cam.transform.position
            : Character.localCharacter != null ? Character.localCharacter.Center : Vector3.zero;

        double running = FinalAscentWeatherApi.RunningFor(Key);
        // After more than 8 s of running time, for example on joining late, the boom and shake are
        // skipped but the ash cloud can still appear.
        bool late = running > 8d;
        if (!late) Boom(near, kiln, ear);

        var shake = late ? null : GamefeelHandler.instance;
        if (shake != null)
        {
            if (near)
            {
                shake.AddPerlinShake(ShakeJolt, 0.4f, 20f);
                shake.AddPerlinShake(ShakeNear, 3f, 12f);
            }
            else shake.AddPerlinShake(ShakeFar, 2.4f, 9f);
        }
        // Without a source the distance is float.MaxValue, which keeps the ash cloud off.
        float dist = kiln.HasValue ? Vector3.Distance(ear, kiln.Value) * CharacterStats.unitsToMeters : float.MaxValue;
        Vector3 ashAimed = Vector3.zero;
        if (dist <= AshReach && running < AshGone)
        {
            // A real kiln is moved to its computed vent, while an origin is used as it is.
            ashAimed = fromOrigin ? kiln.Value : Vent(kiln.Value);
            _look.Ash(ashAimed);
        }
        Plugin.Log.LogInfo($"{Tag} Volcano: eruption ({(near ? "near" : "far")}, {FinalAscentPlace.NameOf(place)}), "
            + (fromOrigin ? "origin near the group " : "Kiln ")
            + (kiln.HasValue
                ? $"at {kiln.Value} ({dist:0} m{(dist <= AshReach ? $", ash cloud from {ashAimed}" : "")})"
                : "none")
            + $", rocks from {RainAt:0} s{(Host ? $", ash after {_ashAt - Now:0} s" : "")}.");
    }

    /// <summary>
    /// Writes the ash time, or null to clear it, as a room property. Offline it does nothing.
    /// </summary>
    private static void Publish(object ashAt)
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;
        var room = PhotonNetwork.CurrentRoom;
        var properties = new Hashtable();
        properties.Add(AshKey, ashAt);
        room.SetCustomProperties(properties);
    }

    /// <summary>
    /// Averages the centres of living players, falling back to the local player or the world
    /// origin, steps 250 m along +z and lifts the point onto any terrain above it.
    /// </summary>
    private static Vector3 PickOrigin()
    {
        var alive = Alive();
        var centre = Vector3.zero;
        if (alive.Count > 0)
        {
            foreach (var character in alive) centre += character.Center;
            centre /= alive.Count;
        }
        else if (Character.localCharacter != null) centre = Character.localCharacter.Center;
        var origin = new Vector3(centre.x, centre.y, centre.z + Units(OriginAhead));
        // The ray starts 600 m up and runs 1500 m down. A hit only ever raises the origin, never
        // lowers it.
        if (Physics.Raycast(origin + Vector3.up * Units(600f), Vector3.down, out var below, Units(1500f), FinalAscentThunder.Solid, QueryTriggerInteraction.Ignore)
            && below.point.y > origin.y) origin.y = below.point.y;
        return origin;
    }

    private static void PublishOrigin(int seq, Vector3 at)
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;
        var room = PhotonNetwork.CurrentRoom;
        var properties = new Hashtable();
        // The sequence number goes first as a float, so ReadOrigin can reject an origin left over
        // from an earlier eruption.
        properties.Add(OriginKey, new[] { (float)seq, at.x, at.y, at.z });
        room.SetCustomProperties(properties);
    }

    private static Vector3? ReadOrigin(int seq)
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return null;
        if (!PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(OriginKey, out var value)) return null;
        // Returns null unless the value is a float array of at least four entries whose rounded
        // first entry matches the current sequence.
        if (!(value is float[] v) || v.Length < 4 || Mathf.RoundToInt(v[0]) != seq) return null;
        return new Vector3(v[1], v[2], v[3]);
    }

    private static bool Here()
    {
        // && binds tighter than ||, so the event applies during a run, or at the airport only when
        // this event owns the weather.
        return FinalAscentPlace.InRun() || FinalAscentPlace.AtAirport() && FinalAscentWeatherApi.Owns(Key);
    }

    /// <summary>
    /// Returns the known ash time. Otherwise, in a room, it adopts the published one if it is fresh
    /// enough for the current event.
    /// </summary>
    private double AshAt()
    {
        if (_ashAt > 0d || !PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return _ashAt;
        double running = FinalAscentWeatherApi.RunningFor(Key);
        if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(AshKey, out var value) && value is double at)
        {
            // While the event runs, the published time may be at most one second further away than
            // the running time. Otherwise it must be within the larger of AshStale and the span.
            bool fresh = running >= 0d
                ? FinalAscentWeatherCycle.Gap(at, Now) <= running + 1d
                : FinalAscentWeatherCycle.Gap(at, Now) < Math.Max(AshStale, FinalAscentWeatherApi.SpanOf(Key));
            if (fresh) _ashAt = at;
        }
        return _ashAt;
    }

    /// <summary>
    /// Finds the kiln summit. Builder layouts ask the builder; the stock map uses the top centre of
    /// the terrain colliders in segment 4, cached per map instance.
    /// </summary>
    private static Vector3? Kiln()
    {
        var map = Singleton<MapHandler>.Instance;
        if (map == null) return null;
        if (FinalAscent.Active)
        {
            if (FinalAscentBuilder.ChainBuild)
            {
                // Picks the first kiln index at or after the current stage, else the last one.
                // With kilns [2, 5], stage 3 gives 5, and stage 6 also gives 5.
                var kilns = FinalAscentChain.KilnIndices();
                if (kilns.Count == 0) return null;
                int stage = FinalAscentSegments.CurrentStage != null ? FinalAscentSegments.CurrentStage.Ordinal : 0;
                int pick = kilns[kilns.Count - 1];
                foreach (int index in kilns)
                {
                    if (index >= stage) { pick = index; break; }
                }
                return FinalAscentBuilder.KilnSummit(pick);
            }
            foreach (var stage in FinalAscentSegments.AllStages())
            {
                if (stage.Kind == ChainKind.Kiln) return FinalAscentBuilder.KilnSummit();
            }
            return null;
        }
        // The cache is keyed by map instance and set only after a successful search, so failures
        // are retried next call.
        if (_kilnMap == map.GetInstanceID()) return _kiln;
        if (map.segments == null || map.segments.Length <= 4) return null;
        var parent = map.segments[4].segmentParent;
        if (parent == null) return null;
        int terrain = LayerMask.NameToLayer("Terrain");
        bool any = false;
        var box = default(Bounds);
        foreach (var collider in parent.GetComponentsInChildren<Collider>(true))
        {
            if (collider == null || collider.isTrigger || collider.gameObject.layer != terrain || !Extent(collider, out var one)) continue;
            if (!any) { box = one; any = true; }
            else box.Encapsulate(one);
        }
        if (!any) return null;
        _kilnMap = map.GetInstanceID();
        _kiln = new Vector3(box.center.x, box.max.y, box.center.z);
        return _kiln;
    }

    /// <summary>
    /// Places the ash vent over the kiln: 20 m below the highest volcano terrain within 200 m but
    /// never below the kiln, shifted 30 m along -z. It is cached per map and per kiln position to
    /// within one unit.
    /// </summary>
    private static Vector3 Vent(Vector3 kiln)
    {
        var map = Singleton<MapHandler>.Instance;
        int id = map != null ? map.GetInstanceID() : 0;
        if (_ventMap == id && id != 0 && Mathf.Abs(_ventKiln.x - kiln.x) < 1f && Mathf.Abs(_ventKiln.z - kiln.z) < 1f)
            return _vent;
        var terrains = new List<GameObject>();
        if (FinalAscent.Active)
        {
            foreach (var stage in FinalAscentSegments.AllStages())
            {
                if (stage.Type == Biome.BiomeType.Volcano && stage.Terrain != null) terrains.Add(stage.Terrain);
            }
        }
        else if (map != null && map.segments != null)
        {
            // On the stock map the terrain comes from segments 3 and 4.
            for (int i = 3; i <= 4 && i < map.segments.Length; i++)
            {
                if (map.segments[i].segmentParent != null) terrains.Add(map.segments[i].segmentParent);
            }
        }
        int layer = LayerMask.NameToLayer("Terrain");
        float around = Units(VentAround);
        float top = float.MinValue;
        foreach (var terrain in terrains)
        {
            foreach (var collider in terrain.GetComponentsInChildren<Collider>(true))
            {
                if (collider == null || collider.isTrigger || collider.gameObject.layer != layer || !Extent(collider, out var box)) continue;
                // Skips colliders whose bounds fall entirely outside a square 200 m on each side
                // of the kiln.
                if (box.max.x < kiln.x - around || box.min.x > kiln.x + around
                    || box.max.z < kiln.z - around || box.min.z > kiln.z + around) continue;
                top = Mathf.Max(top, box.max.y);
            }
        }
        _ventMap = id;
        _ventKiln = kiln;
        _vent = new Vector3(kiln.x,
            top > float.MinValue ? Mathf.Max(kiln.y, top - Units(VentBelow)) : kiln.y,
            kiln.z - Units(VentTowardCaldera));
        return _vent;
    }

    /// <summary>
    /// Gives a collider's world bounds. Mesh colliders use the eight transformed corners of the
    /// mesh bounds, which works even when they are disabled; other colliders need to be enabled and
    /// active.
    /// </summary>
    private static bool Extent(Collider one, out Bounds box)
    {
        box = default(Bounds);
        var mesh = one as MeshCollider;
        if (mesh != null && mesh.sharedMesh != null)
        {
            var local = mesh.sharedMesh.bounds;
            var toWorld = mesh.transform.localToWorldMatrix;
            for (int corner = 0; corner < 8; corner++)
            {
                // Bits 0, 1 and 2 of the corner number choose the minus or plus extent on x, y and
                // z, covering all eight corners.
                var point = local.center + Vector3.Scale(local.extents, new Vector3(
                    (corner & 1) == 0 ? -1f : 1f,
                    (corner & 2) == 0 ? -1f : 1f,
                    (corner & 4) == 0 ? -1f : 1f));
                var world = toWorld.MultiplyPoint3x4(point);
                if (corner == 0) box = new Bounds(world, Vector3.zero);
                else box.Encapsulate(world);
            }
            return true;
        }
        if (one.enabled && one.gameObject.activeInHierarchy)
        {
            box = one.bounds;
            return true;
        }
        return false;
    }

    /// <summary>
    /// With two or more builder kilns, rocks slant toward the first summit at or beyond the
    /// target's z, or toward the last summit. Otherwise it returns the fallback.
    /// </summary>
    private static Vector3? KilnFor(Character target, Vector3? fallback)
    {
        if (target == null || !FinalAscentBuilder.ChainBuild) return fallback;
        var kilns = FinalAscentChain.KilnIndices();
        if (kilns.Count < 2) return fallback;
        float z = target.Center.z;
        foreach (int index in kilns)
        {
            var summit = FinalAscentBuilder.KilnSummit(index);
            if (summit.z >= z) return summit;
        }
        return FinalAscentBuilder.KilnSummit(kilns[kilns.Count - 1]);
    }

    // ---------------------------------------------------------------- the rocks

    private void Roll()
    {
        float now = Time.time;
        // Scheduling stops when the weather clock reaches the ash time plus AshRise, which is when
        // ash is fully risen.
        if (now < _rainFrom || now < _rolledTo - Batch
            || _ashAt > 0d && FinalAscentWeatherCycle.Reached(Now, _ashAt + AshRise)) return;
        if (FinalAscentWeatherApi.F(Key, "rocks", 1f) <= 0f) return;
        float from = Mathf.Max(_rolledTo, now);
        float to = from + Batch;
        _rolledTo = to;
        var alive = Alive();
        if (alive.Count == 0) return;
        var own = Kiln();
        var kiln = own.HasValue ? own : _origin;
        _pack.Clear();
        foreach (var character in alive)
        {
            int id = character.photonView.ViewID;
            // A new player, or a timeline more than EveryMost behind, restarts at a random point
            // within one mean gap, so the schedule does not burst to catch up.
            if (!_next.TryGetValue(id, out var next) || next < from - EveryMost)
                next = from + UnityEngine.Random.Range(0f, EveryMean);
            while (next < to)
            {
                // Each player's timeline adds rocks, but every rock targets a random living
                // player, so the total rate grows with the player count.
                var target = alive[UnityEngine.Random.Range(0, alive.Count)];
                Aim(target, next - now, KilnFor(target, kiln));
                if (UnityEngine.Random.value < VolleyChance)
                {
                    // The integer Range excludes its upper bound, so a volley adds one or two
                    // rocks, each 0.1 to 0.4 s later.
                    for (int extra = UnityEngine.Random.Range(1, 3), i = 0; i < extra; i++)
                    {
                        target = alive[UnityEngine.Random.Range(0, alive.Count)];
                        Aim(target, next - now + UnityEngine.Random.Range(0.1f, 0.4f), KilnFor(target, kiln));
                    }
                }
                next += Gap();
            }
            _next[id] = next;
        }
        if (_pack.Count == 0) return;
        var pack = _pack.ToArray();
        // Call sends the RPC to every listed player that passes the version check, the host
        // included. When it cannot send, the rocks fall only here.
        if (!Call("RPC_FinalAscentVolcanoRocks", new object[] { pack })) Fell(pack);
    }

    /// <summary>
    /// Finds a landing spot near the target and a clear start above it, and appends the rock to
    /// _pack. It adds nothing if there is no ground within 340 m below or the sky is blocked.
    /// </summary>
    private void Aim(Character target, float delay, Vector3? kiln)
    {
        var offset = UnityEngine.Random.insideUnitCircle * Units(AroundMeters);
        float above = Units(170f);
        var from = new Vector3(target.Center.x + offset.x, target.Center.y + above, target.Center.z + offset.y);
        if (!Physics.Raycast(from, Vector3.down, out var ground, above * 2f, FinalAscentThunder.Solid, QueryTriggerInteraction.Ignore)) return;
        var land = ground.point;
        var toward = Vector3.forward;
        if (kiln.HasValue)
        {
            var flat = kiln.Value - land;
            flat.y = 0f;
            if (flat.sqrMagnitude > 1f) toward = flat.normalized;
        }
        toward = Quaternion.Euler(0f, UnityEngine.Random.Range(-SpreadDegrees, SpreadDegrees), 0f) * toward;
        float high = Units(UnityEngine.Random.Range(HighLeast, HighMost));
        if (Physics.Raycast(land + Vector3.up * Units(0.5f), Vector3.up, high, FinalAscentThunder.Solid, QueryTriggerInteraction.Ignore)) return;
        // Moves the start sideways toward the kiln, within a ±30 degree spread, by 2 to 8 percent
        // of the drop height.
        var start = land + Vector3.up * high + toward * (high * UnityEngine.Random.Range(SlantLeast, SlantMost));
        var low = land + Vector3.up * Units(8f);
        // If the slanted path would pass through something, the rock drops straight down instead.
        if (Physics.Linecast(start, low, FinalAscentThunder.Solid, QueryTriggerInteraction.Ignore))
            start = land + Vector3.up * high;
        // Packed layout per rock: land xyz, start xyz, size, delay, seed. Fell reads these same
        // nine offsets.
        _pack.Add(land.x);
        _pack.Add(land.y);
        _pack.Add(land.z);
        _pack.Add(start.x);
        _pack.Add(start.y);
        _pack.Add(start.z);
        _pack.Add(UnityEngine.Random.Range(SizeLeast, SizeMost));
        _pack.Add(Mathf.Max(0f, delay));
        // Values below 2^24 are exact in a float, so the seed survives the float array intact.
        _pack.Add(UnityEngine.Random.Range(0, 16777216));
    }

    /// <summary>
    /// Draws an exponential gap with mean EveryMean/rate. For example, a draw of 0.5 gives
    /// -ln(0.5005) ≈ 0.69 s at rate 1 and 0.23 s at rate 3; the 0.999 factor keeps the log finite.
    /// </summary>
    private static float Gap()
    {
        float rate = FinalAscentWeatherApi.F(Key, "rocks",
            FinalAscentWeatherApi.Nightmare(Key) ? RocksNightmare
            : FinalAscentWeatherApi.Impossible(Key) ? RocksImpossible
            : FinalAscentWeatherApi.Extreme(Key) ? RocksExtreme : 1f);
        rate = Mathf.Max(rate, 0.01f);
        return Mathf.Clamp(-Mathf.Log(1f - UnityEngine.Random.value * 0.999f) * EveryMean / rate, EveryLeast, EveryMost);
    }

    /// <summary>
    /// Living human players only. Dead characters, bots and zombies neither draw rocks nor are
    /// targeted.
    /// </summary>
    private static List<Character> Alive()
    {
        var alive = new List<Character>();
        foreach (var character in Character.AllCharacters)
        {
            if (character != null && character.data != null && !character.data.dead && !character.isBot && !character.isZombie)
                alive.Add(character);
        }
        return alive;
    }

    /// <summary>
    /// Returns false offline or without a local photon view, so the caller can run the effect
    /// locally instead.
    /// </summary>
    private static bool Call(string rpc, params object[] args)
    {
        var local = Character.localCharacter;
        if (local == null || local.refs == null || local.refs.view == null || !PhotonNetwork.InRoom) return false;
        foreach (var player in PhotonNetwork.PlayerList)
        {
            if (FinalAscentVersions.AtLeast(player, "2.6.0")) local.refs.view.RPC(rpc, player, args);
        }
        return true;
    }

    /// <summary>
    /// Turns a received pack into rocks timed against local Time.time. It ignores packs outside the
    /// event's places and any trailing partial record.
    /// </summary>
    internal static void Fell(float[] pack)
    {
        if (pack == null || !Here()) return;
        Ensure();
        float now = Time.time;
        for (int i = 0; i + Stride <= pack.Length; i += Stride)
        {
            var rock = new FinalAscentVolcanoRock
            {
                Land = new Vector3(pack[i], pack[i + 1], pack[i + 2]),
                Start = new Vector3(pack[i + 3], pack[i + 4], pack[i + 5]),
                Size = Mathf.Clamp(pack[i + 6], SizeLeast, SizeMost) * FinalAscentSupervolcano.Grow((int)pack[i + 8]),
                SpawnAt = now + Mathf.Clamp(pack[i + 7], 0f, 1.5f),
                Seed = (int)pack[i + 8],
            };
            rock.LandAt = rock.SpawnAt + FallSeconds;
            // Nightmare never shows a landing mark, Extreme and above show it MarkLate after
            // spawning, and lower levels show it at spawn.
            rock.MarkFrom = FinalAscentWeatherApi.Nightmare(Key)
                ? float.MaxValue
                : rock.SpawnAt + (FinalAscentWeatherApi.AtLeast(Key, ApoLevel.Extreme) ? MarkLate : 0f);
            _instance._rocks.Add(rock);
        }
    }

    private void Update()
    {
        // Outside the event's places it drops all rocks, zeroes ash and lets the visuals idle.
        if (!Here())
        {
            if (_rocks.Count > 0) Clear();
            Ash = 0f;
            _look.Tick(false);
            return;
        }
        if (_originWait >= 0f && _wanted) AwaitOrigin();
        if (_wanted && Host) Roll();
        double ashAt = AshAt();
        // For example, 2 s after the ash time gives 2 / 4 = 0.5. When the event is off or the time
        // is unknown, it fades toward 0 at 1/3 per second.
        Ash = _wanted && ashAt > 0d
            ? Mathf.Clamp01((float)FinalAscentWeatherCycle.Gap(ashAt, Now) / AshRise)
            : Mathf.MoveTowards(Ash, 0f, Time.deltaTime / AshFade);
        if (_wanted && Ash >= 1f) Heat(Time.deltaTime);

        float now = Time.time;
        var cam = Eye();
        var ear = cam != null ? cam.transform.position : Vector3.zero;
        // Runs backwards so RemoveAt does not skip the next rock. Each rock moves from waiting to
        // spawned, flying and landed, then is freed once its debris is gone.
        for (int i = _rocks.Count - 1; i >= 0; i--)
        {
            var rock = _rocks[i];
            if (now < rock.SpawnAt) continue;
            if (!rock.Spawned)
            {
                rock.Spawned = true;
                _look.Spawn(rock);
            }
            if (!rock.Landed)
            {
                if (now >= rock.LandAt)
                {
                    rock.Landed = true;
                    Land(rock, ear);
                }
                else
                {
                    // Flight progress runs from 0 at spawn to 1 at landing over FallSeconds.
                    _look.Fly(rock, (now - rock.SpawnAt) / FallSeconds);
                    Whoosh(rock, ear, now);
                }
            }
            if (rock.Landed && _look.Gone(rock, now - rock.LandAt))
            {
                _look.Free(rock);
                _rocks.RemoveAt(i);
            }
        }
        _look.Tick(true);
    }

    /// <summary>
    /// Client side, it keeps reading the host's origin. After OriginWait seconds it picks its own,
    /// then shows the eruption once.
    /// </summary>
    private void AwaitOrigin()
    {
        _origin = ReadOrigin(FinalAscentWeatherApi.SeqOf(Key));
        if (_origin == null)
        {
            if (Time.time < _originWait + OriginWait) return;
            _origin = PickOrigin();
            Plugin.Log.LogWarning($"{Tag} Volcano: no eruption origin from the host after {OriginWait:0} s - using an own one.");
        }
        _originWait = -1f;
        Show(null);
    }

    private void Clear()
    {
        foreach (var rock in _rocks) _look.Free(rock);
        _rocks.Clear();
    }

    private void OnDestroy()
    {
        Clear();
        _look.Release();
    }

    /// <summary>
    /// Shatters the rock, stops its whoosh, plays the crash within hearing range, shakes the camera
    /// by size and proximity, and checks for a hit on the local player.
    /// </summary>
    private void Land(FinalAscentVolcanoRock rock, Vector3 ear)
    {
        _look.Shatter(rock);
        if (rock.Whoosh != null)
        {
            rock.Whoosh.Stop();
            rock.Whoosh = null;
        }
        // Maps size to 0..1, so a 5.5 m rock gives 0.5.
        float big = Mathf.InverseLerp(SizeLeast, SizeMost, rock.Size);
        float meters = Vector3.Distance(ear, rock.Land) * CharacterStats.unitsToMeters;
        if (meters < HearMeters) Crash(rock, big, meters);
        var shake = GamefeelHandler.instance;
        if (shake != null)
            shake.AddPerlinShakeProximity(rock.Land, Mathf.Lerp(ShakeImpactLeast, ShakeImpactMost, big), 0.45f, 18f, Units(ShakeImpactReach));
        Hit(rock);
    }

    /// <summary>
    /// While ash is full, movement adds heat in small steps. Walking adds one every 1.75 s,
    /// crouching every 3 s and sprinting or going over 8 m/s every 1 s, sped up by difficulty. For
    /// example, walking in Extreme steps every 1.17 s.
    /// </summary>
    private void Heat(float dt)
    {
        var local = Character.localCharacter;
        if (local == null || local.data == null || local.data.dead || local.data.passedOut || local.data.fullyPassedOut
            || local.data.isCarried || local.refs == null || FinalAscentWeatherEncore.Showing
            || FinalAscentThunder.Shielded(local) || FinalAscentWeatherApi.Spares(local, Key)) return;
        float speed = FinalAscentBallBody.Pace(local).magnitude * CharacterStats.unitsToMeters;
        if (speed < StillSpeed) return;
        float every = local.data.isSprinting || speed > FastSpeed ? HeatFast
            : local.data.isCrouching ? HeatCrouch : HeatWalk;
        every /= FinalAscentWeatherApi.Nightmare(Key) ? HeatPaceNightmare
            : FinalAscentWeatherApi.Impossible(Key) ? HeatPaceImpossible
            : FinalAscentWeatherApi.Extreme(Key) ? HeatPaceExtreme : 1f;
        _heatOwed += dt / every;
        // At most one step is applied per frame, and any extra stays owed.
        if (_heatOwed >= 1f)
        {
            _heatOwed--;
            FinalAscentWeatherApi.Inflict(Key, local.refs.afflictions, CharacterAfflictions.STATUSTYPE.Hot, HeatStep);
        }
    }

    /// <summary>
    /// Hits the local player when their centre lies in a vertical cylinder around the landing spot
    /// with a clear line from the rock. A hit adds injury and heat, then knocks the player down for
    /// HitFall.
    /// </summary>
    private static void Hit(FinalAscentVolcanoRock rock)
    {
        var local = Character.localCharacter;
        if (local == null || local.data == null || local.data.dead || local.refs == null || FinalAscentWeatherEncore.Showing
            || FinalAscentThunder.Shielded(local) || FinalAscentWeatherApi.Spares(local, Key)) return;
        var body = local.Center;
        float dx = body.x - rock.Land.x;
        float dz = body.z - rock.Land.z;
        float radius = Units(rock.Size * 0.5f + Reach) * FinalAscentSupervolcano.HitScale(rock.Size);
        float dy = body.y - rock.Land.y;
        // Horizontal radius check, plus a vertical window from 1.5 m below the landing spot to the
        // rock size plus 1 m above it.
        if (dx * dx + dz * dz > radius * radius || dy < -Units(1.5f) || dy > Units(rock.Size + 1f)) return;
        if (Physics.Linecast(rock.Land + Vector3.up * Units(rock.Size * 0.5f), body + Vector3.up * Units(0.3f),
            FinalAscentThunder.Solid, QueryTriggerInteraction.Ignore)) return;
        FinalAscentWeatherApi.Deed(Key, 235, 1f);
        FinalAscentWeatherApi.Mark(Key, 5f);
        float injury = FinalAscentWeatherApi.F(Key, "injury", FinalAscentWeatherApi.Relaxed(Key) ? HitInjuryRelaxed : HitInjury);
        if (injury > 0f)
            FinalAscentWeatherApi.AddStatus(Key, local.refs.afflictions, CharacterAfflictions.STATUSTYPE.Injury, injury);
        float heat = FinalAscentWeatherApi.F(Key, "heat", FinalAscentWeatherApi.Impossible(Key) ? HitHeatImpossible : HitHeat);
        if (heat > 0f)
            FinalAscentWeatherApi.Inflict(Key, local.refs.afflictions, CharacterAfflictions.STATUSTYPE.Hot, heat);
        // In a room the fall goes out by RPC to all players; offline the compatibility helper
        // applies it directly.
        if (PhotonNetwork.InRoom && local.refs.view != null)
            local.refs.view.RPC("RPCA_Fall", RpcTarget.All, HitFall, 0f);
        else
            FinalAscentRpcCompat.Fall(local, HitFall, 0f);
        Plugin.Log.LogInfo($"{Tag} Volcano: hit by a {rock.Size:0.0} m rock.");
    }

    /// <summary>
    /// Plays the eruption boom from 80 m away in the kiln's direction. The constant rolloff keeps
    /// it at full volume, while the partial spatial blend still gives it direction.
    /// </summary>
    private void Boom(bool near, Vector3? kiln, Vector3 ear)
    {
        if (FinalAscentWeatherApi.Muted(Key)) return;
        var clip = near ? FinalAscentVolcanoSynth.NearClip() : FinalAscentVolcanoSynth.FarClip();
        if (clip == null) return;
        if (_boom == null)
        {
            var holder = new GameObject("FA_VolcanoBoom");
            holder.transform.SetParent(transform, false);
            _boom = holder.AddComponent<AudioSource>();
            _boom.playOnAwake = false;
            _boom.dopplerLevel = 0f;
            _boom.spatialBlend = 0.55f;
            _boom.rolloffMode = AudioRolloffMode.Custom;
            _boom.SetCustomCurve(AudioSourceCurveType.CustomRolloff, AnimationCurve.Constant(0f, 1f, 1f));
            _boom.maxDistance = Units(1000f);
            _boom.outputAudioMixerGroup = FinalAscentLarder.Bus();
        }
        var toward = kiln.HasValue ? kiln.Value - ear : Vector3.forward + Vector3.up * 0.3f;
        // Guards against a zero direction when the kiln is at the listener, which could not be
        // normalized.
        if (toward.sqrMagnitude < 1f) toward = Vector3.up;
        _boom.transform.position = ear + toward.normalized * Units(80f);
        _boom.PlayOneShot(clip, BoomLoud);
    }

    /// <summary>
    /// Plays an impact on a pool of up to 12 voices, reused round robin, each with a low-pass
    /// filter that muffles distant crashes.
    /// </summary>
    private void Crash(FinalAscentVolcanoRock rock, float big, float meters)
    {
        if (FinalAscentWeatherApi.Muted(Key)) return;
        // The low three bits of the seed pick one of eight impact clips.
        var clip = FinalAscentVolcanoSynth.ImpactClip(rock.Seed & 7);
        if (clip == null) return;
        if (_impacts.Count < ImpactVoices)
        {
            var holder = new GameObject("FA_VolcanoImpact");
            holder.transform.SetParent(transform, false);
            var voice = holder.AddComponent<AudioSource>();
            voice.playOnAwake = false;
            voice.dopplerLevel = 0f;
            voice.spatialBlend = 1f;
            voice.rolloffMode = AudioRolloffMode.Logarithmic;
            voice.minDistance = Units(16f);
            voice.maxDistance = Units(HearMeters);
            voice.outputAudioMixerGroup = FinalAscentLarder.Bus();
            _impacts.Add(voice);
            _muffles.Add(holder.AddComponent<AudioLowPassFilter>());
        }
        int slot = _impact++ % _impacts.Count;
        var source = _impacts[slot];
        // Closeness is 0 at 250 m or more and 1 at 20 m or less. The cutoff goes from 1200 Hz to
        // 22000 Hz, and at closeness 0.5 it is about 2480 Hz.
        float close = Mathf.InverseLerp(250f, 20f, meters);
        _muffles[slot].cutoffFrequency = 1200f * Mathf.Pow(18.333334f, close * close);
        source.transform.position = rock.Land + Vector3.up * Units(1f);
        // Bigger rocks sound lower, from pitch 1.15 down to 0.78, with ±7% random variation.
        source.pitch = Mathf.Lerp(1.15f, 0.78f, big) * UnityEngine.Random.Range(0.93f, 1.07f);
        source.PlayOneShot(clip, ImpactLoud * Mathf.Lerp(0.75f, 1f, big));
    }

    /// <summary>
    /// Keeps an existing whoosh on the rock. Otherwise, once the rock is within the whoosh length
    /// of landing, it starts one if the listener is within 60 m, using a pool of six voices.
    /// </summary>
    private void Whoosh(FinalAscentVolcanoRock rock, Vector3 ear, float now)
    {
        if (rock.Whoosh != null)
        {
            rock.Whoosh.transform.position = _look.Where(rock);
            return;
        }
        if (rock.Whooshed || now < rock.LandAt - FinalAscentVolcanoSynth.WhooshLength || FinalAscentWeatherApi.Muted(Key)) return;
        // The flag is set before the distance check, so a rock that is too far is not checked
        // again.
        rock.Whooshed = true;
        if (Vector3.Distance(ear, rock.Land) * CharacterStats.unitsToMeters > WhooshMeters) return;
        var clip = FinalAscentVolcanoSynth.WhooshClip();
        if (clip == null) return;
        if (_whooshes.Count < WhooshVoices)
        {
            var holder = new GameObject("FA_VolcanoWhoosh");
            holder.transform.SetParent(transform, false);
            var voice = holder.AddComponent<AudioSource>();
            voice.playOnAwake = false;
            voice.dopplerLevel = 0f;
            voice.spatialBlend = 1f;
            voice.rolloffMode = AudioRolloffMode.Logarithmic;
            voice.minDistance = Units(8f);
            voice.maxDistance = Units(120f);
            voice.outputAudioMixerGroup = FinalAscentLarder.Bus();
            _whooshes.Add(voice);
        }
        // Taking a voice round robin unlinks it from any rock still holding it, so that rock stops
        // moving it.
        var source = _whooshes[_whoosh++ % _whooshes.Count];
        foreach (var other in _rocks)
        {
            if (other.Whoosh == source) other.Whoosh = null;
        }
        float big = Mathf.InverseLerp(SizeLeast, SizeMost, rock.Size);
        source.transform.position = _look.Where(rock);
        source.clip = clip;
        source.volume = WhooshLoud;
        source.pitch = Mathf.Lerp(1.08f, 0.85f, big);
        // Starts partway into the clip when the whoosh begins late, so the clip still ends at
        // landing.
        source.time = Mathf.Clamp(now - (rock.LandAt - FinalAscentVolcanoSynth.WhooshLength), 0f, clip.length - 0.05f);
        source.Play();
        rock.Whoosh = source;
    }

    /// <summary>
    /// Prefers the game's main camera component, else Camera.main, and may return null.
    /// </summary>
    private static Camera Eye()
    {
        var cam = MainCamera.instance != null ? MainCamera.instance.GetComponent<Camera>() : null;
        return cam != null ? cam : Camera.main;
    }

    /// <summary>
    /// The high execution order draws rocks after other LateUpdates, using the camera's final
    /// position for the frame.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    private sealed class Painter : MonoBehaviour
    {
        internal FinalAscentVolcano Owner;

        private void LateUpdate()
        {
            if (Owner == null || Owner._rocks.Count == 0) return;
            var cam = Eye();
            if (cam != null) Owner._look.Draw(cam, Owner._rocks);
        }
    }
}
