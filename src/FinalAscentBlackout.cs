/*
 * Runs the full-darkness night as one persistent component. Run creates it, and Update starts it
 * with Begin or ends it with Stop as the dial and FinalAscentDarkSky.Full come and go. Each frame
 * Update works out whether the local character is alive and sheltered, then feeds that to Tire
 * (banked drowsiness), Growls (positioned creature sounds), Scares (the Bing Bong face and
 * stinger), EyesTick (glowing eye pairs) and WatchTick (frozen copies of players); LateUpdate
 * keeps the face pinned to the camera. The ticks share the HeardAt table that rotates sound
 * families, a ring of four 3D audio sources, one MaterialPropertyBlock, and static eye and plush
 * assets built once and kept between nights. Beam and Sheltered are static and internal, so they
 * answer without a live instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Zorro.Core;

namespace TrueFinalAscent;

// ---------------------------------------------------------------------------
// Blackout - full darkness (EXTREME, FinalAscentDarkSky).
//
//  - Outside a lit shelter (fire, lantern) and without a lit flashlight or a
//    burning flare, DROWSINESS climbs in steps; the amount per second comes
//    from the level's `dark` dial.
//
//  - The beam is dimmed and flickers.
//
// What rises in the dark:
//
//  - Eyes. Pairs of glowing dots that appear only while you stand still out
//    of every shelter, out of the torchlight and out of sight lines. They
//    creep towards you; light, moving or a shelter sends them away. If they
//    reach you they bite: a sting, a voice and a dose of drowsiness.
//
//  - Bing Bong. A plush shoved in front of your face with a loud stinger and
//    one of its voice lines, on a slow random timer.
//
//  - Monster sounds and breathing, on a timer, out of the dark around you;
//    the same family never repeats too soon.
//
//  - Fake scouts: a still copy of a player found standing in the world,
//    watching from a distance out of view. Light it long enough and it
//    vanishes; light it and then leave it in the dark and it runs at you.
//    If it reaches you it strikes with a sting.
//
// All of it shuts off the moment the dial leaves EXTREME.
// ---------------------------------------------------------------------------

sealed class FinalAscentBlackout : MonoBehaviour
{
    /// <summary>
    /// Prefix on every log line this class writes.
    /// </summary>
    const string Tag = "[FinalAscent]";
    /// <summary>
    /// Name of the dial passed to the weather, fierceness and status helpers; Active, the
    /// drowsiness rate, the bite dose and every AddStatus call key off it.
    /// </summary>
    internal const string Key    = "dark";
    /// <summary>
    /// Drowsiness is applied in lumps of this size: Tire banks the per-second rate and pays out one
    /// 0.025 step when the bank reaches it. At 0.0075 per second that is one step about every 3.3
    /// s; at 0.015 about every 1.7 s.
    /// </summary>
    const float DrowsyStep  = 0.025f;
    /// <summary>
    /// Minimum shelter radius in metres. A safe zone with a larger statusProtectionRadius uses that
    /// radius instead; fires use this value as it stands.
    /// </summary>
    const float ShelterReach = 6f;

    /// <summary>What the player's beam is multiplied by in the dark, before
    /// the flicker.</summary>
    internal const float BeamDim = 0.6f;

    // -- Sounds --
    const float GrowlGapMin  = 8f;
    /// <summary>
    /// Growl slots come every 8 to 18 s, each placed 12 to 32 m from the camera. In each slot
    /// breathing replaces the growl with 7% chance, but only if no breathing played in the last 60
    /// s; it then sounds 3.5 m behind the view at 0.4 volume.
    /// </summary>
    const float GrowlGapMax  = 18f;
    const float GrowlNear    = 12f;
    const float GrowlFar     = 32f;
    const float BreathChance = 0.07f;
    const float BreathBehind = 3.5f;
    const float BreathVolume = 0.4f;
    const float BreathGap    = 60f;
    /// <summary>
    /// A sound family counts as rested once this many seconds have passed since it last played;
    /// Voice picks rested families first.
    /// </summary>
    const float SameGap      = 25f;
    const float RattleVolume = 0.45f;
    /// <summary>
    /// Every clip whose name starts with this prefix is one family, so the zombie wake-up, attack
    /// and knock-out lines share one rest timer and play at RattleVolume (45%) of the volume asked
    /// for.
    /// </summary>
    const string RattleFamily = "Au_Voice_Zombie";

    // -- Jumpscares --
    const float ScareNotBefore = 15f;
    /// <summary>
    /// The first jumpscare slot falls 20 to 50 s after Begin, never before ScareNotBefore. Later
    /// slots are 45 to 90 s apart, and each fires with 70% chance. A slot that arrives while the
    /// player can't be scared is retried after ScareRetry seconds.
    /// </summary>
    const float ScareFirstMin  = 20f;
    const float ScareFirstMax  = 50f;
    const float ScareGapMin    = 45f;
    const float ScareGapMax    = 90f;
    const float ScareChance    = 0.7f;
    const float ScareRetry     = 4f;

    // -- Flicker --
    const float FlickerFit = 0.68f;
    /// <summary>
    /// While the slow flicker noise is under FlickerFit the beam stays steady. FlickerLow is the
    /// beam factor during a drop-out.
    /// </summary>
    const float FlickerLow = 0.06f;

    /// <summary>
    /// Looked up by exact clip name. If no clip has the stinger's name, the mandrake scream is used
    /// instead.
    /// </summary>
    const string BreathName      = "Au_MyersBreathing";
    const string StingerName     = "Au_Scary";
    const string StingerFallback = "Au_Mandrake_Scream";

    /// <summary>The creatures this night runs.</summary>
    static readonly string[] MonsterNames = new[]
    {
        "Au_Voice_Zombie_Wakeup1", "Au_Voice_Zombie_Wakeup2", "Au_Voice_Zombie_Wakeup3",
        "Au_Voice_Zombieattack",
        "Au_Voice_Zombie_KnockedOut1",
        "Au_Mandrake_Scream", "Au_Beetle_Attack",
        "Au_Scorpion3", "Au_Scorpion5",
        "Au_SpiderCrawl1", "Au_Spider1", "Au_Spider2", "Au_SpiderAttack",
        "Au_SandLion_1",
        "Au_BeeSwarm_Angry",
    };

    /// <summary>
    /// Bing Bong voice lines; each jumpscare plays one at random.
    /// </summary>
    static readonly string[] BingNames = { "Au_BingBong1", "Au_BingBong2", "Au_BingBong3" };

    /// <summary>
    /// Filled by Stock in the order of MonsterNames and BingNames. Names that weren't found are
    /// left out, so either list can be empty. Being static, they outlive any instance.
    /// </summary>
    static readonly List<AudioClip> Monsters = new();
    static readonly List<AudioClip> Bings    = new();

    /// <summary>When each sound family was last played, so the picks rotate
    /// and the same family is not heard twice in a row.</summary>
    static readonly Dictionary<string, float> HeardAt =
        new(StringComparer.Ordinal);

    // =====================================================================
    // Activation
    // =====================================================================

    /// <summary>On while the dark sky is wanted and the `dark` dial is at
    /// EXTREME.</summary>
    internal static bool Active =>
        FinalAscentDarkSky.Wanted && FinalAscentWeather.RunsExtreme(Key);

    // =====================================================================
    // The drowsiness
    // =====================================================================

    // Per second, by fierceness tier.
    static float DrowsyPerSecond => FinalAscentFierce.Pick(Key, 0.0075f, 0.010f, 0.0125f, 0.015f);

    /// <summary>
    /// The single component; Run makes it once and it survives scene loads.
    /// </summary>
    static FinalAscentBlackout _instance;
    static AudioClip _breath;
    static AudioClip _stinger;
    /// <summary>
    /// Four 3D sources used in turn by PlayAt and created on first use. A fifth sound in quick
    /// succession restarts the oldest source and cuts off what it was playing.
    /// </summary>
    readonly AudioSource[] _far = new AudioSource[4];
    /// <summary>
    /// Index of the source PlayAt will use next.
    /// </summary>
    int _farNext;
    /// <summary>
    /// Non-spatial source for stingers, added to this object on the first Sting.
    /// </summary>
    AudioSource _flat;
    /// <summary>
    /// True between Begin and Stop, so Update runs each of them once per change rather than every
    /// frame.
    /// </summary>
    bool _live;
    /// <summary>Seconds since the night fell, so the first jumpscare comes
    /// after a while rather than on arrival.</summary>
    float _age;
    /// <summary>
    /// Drowsiness earned but not yet applied, carried from frame to frame until it reaches
    /// DrowsyStep.
    /// </summary>
    float _bank;
    /// <summary>
    /// Seconds until the next growl slot.
    /// </summary>
    float _nextGrowl;
    /// <summary>
    /// Seconds until the next jumpscare slot. Scares counts it down every frame, sheltered or not.
    /// </summary>
    float _nextScare;

    /// <summary>Everything that needs to know the night has come or gone.</summary>
    internal static void Run(bool on)
    {
        // The component is only created when turning on at EXTREME with none yet existing;
        // DontDestroyOnLoad keeps it across scenes, so later calls reuse it.
        if (on && Active && _instance == null)
        {
            var go = new GameObject("FA_Blackout");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<FinalAscentBlackout>();
        }

        // Every call, on or off, stops a running night: eyes, fake scout, face and sounds are
        // cleared. If the night still holds, Update calls Begin on its next frame, which redraws
        // all timers.
        if (_instance != null && _instance._live) _instance.Stop();
    }

    /// <summary>One line for the plan summary.</summary>
    internal static string Plan()
    {
        // The rate is printed per second times 100, e.g. 0.015 at the top tier shows "1.5
        // drowsiness/s" and the beam "x0.6".
        if (!Active) return "no Blackout";
        return string.Format(
            "Blackout: no Scoutmaster, {0:0.#} drowsiness/s with own light off outside fire or ",
            DrowsyPerSecond * 100f) +
            string.Format("lantern, beam x{0:0.##}, flicker, eyes, fake scouts, monster sounds, jumpscares",
                BeamDim);
    }

    // -----------------------------------------------------------------
    // The tick
    // -----------------------------------------------------------------

    void Update()
    {
        // In any frame without the dial or the full dark sky the night ends and every effect is
        // skipped; Begin runs again on the first frame both hold.
        if (!Active || !FinalAscentDarkSky.Full)
        {
            if (_live) Stop();
            return;
        }

        if (!_live) Begin();

        var dt = Time.deltaTime;
        // Read only by the ScareNotBefore check in Scares.
        _age += dt;

        var me = Character.localCharacter;
        // A missing character, data or refs counts as not alive, which lets the steps below use
        // me.data and me.refs after checking alive. The ticks still run when not alive so they can
        // clear what they spawned.
        var alive = me != null && me.data != null && me.refs != null && !me.data.dead;

        // Shelter is a lit safe zone or fire within its protection radius
        // (at least 6 m).
        var sheltered = alive && Sheltered(me.Center, 0f);
        if (alive) Tire(me, sheltered, dt);

        // Growls don't depend on the player's state; they play even while dead or sheltered.
        Growls(dt);
        Scares(me, alive, sheltered, dt);
        EyesTick(me, alive, sheltered, dt);
        WatchTick(me, alive, sheltered, dt);
    }

    /// <summary>
    /// Placing the face after Update means the camera has already moved this frame, so the plush
    /// stays locked in front of the view.
    /// </summary>
    void LateUpdate() => FaceTick();

    /// <summary>
    /// Resets the clocks, with the first growl 4 to 9 s away. Stock runs on every Begin, so clips
    /// loaded since the last night are picked up.
    /// </summary>
    void Begin()
    {
        _live = true;
        _age = 0f;
        _bank = 0f;
        _nextGrowl = UnityEngine.Random.Range(4f, 9f);
        // Max holds the first scare at no earlier than ScareNotBefore; the 20 to 50 s draw already
        // lies past it.
        _nextScare = Mathf.Max(ScareNotBefore, UnityEngine.Random.Range(ScareFirstMin, ScareFirstMax));
        Stock();
        EyesBegin();
        WatchBegin();
        Plugin.Log.LogInfo(
            string.Format("{0} Blackout: full darkness - {1} monster voices, stinger ", Tag, Monsters.Count) +
            "'" + (_stinger != null ? _stinger.name : "MISSING") + "', breathing " +
            (_breath != null ? "yes" : "no") + ", " +
            string.Format("first jumpscare slot in {0:0}s.", _nextScare));
    }

    /// <summary>
    /// Drops the eyes, releases and destroys every baked scout, hides the face and silences all
    /// sources. The source objects and the static face stay for the next night.
    /// </summary>
    void Stop()
    {
        _live = false;
        EyesClear();
        WatchClear();
        FaceHide();
        for (var i = 0; i < _far.Length; i++)
            if (_far[i] != null) _far[i].Stop();
        if (_flat != null) _flat.Stop();
        Plugin.Log.LogInfo(Tag + " Blackout: over.");
    }

    // -----------------------------------------------------------------
    // The drowsiness
    // -----------------------------------------------------------------

    void Tire(Character me, bool safe, float dt)
    {
        // No drowsiness while sheltered, with the own flashlight lit, holding a burning flare,
        // passed out in either way, or when the weather API spares this character on this dial.
        if (safe || FinalAscentFlashlight.Lit || HoldsFlare(me) || me.data.passedOut ||
            me.data.fullyPassedOut || FinalAscentWeatherApi.Spares(me, Key))
            return;

        // Each frame of exposure is first reported to FinalAscentWeatherApi.Deed under this dial,
        // then banked.
        FinalAscentWeatherApi.Deed(Key, 205, dt);
        // At 0.01 per second and 60 fps each frame adds about 0.00017; after 2.5 s the bank holds
        // 0.025, one step is paid out and the remainder carries on. Only one step is paid per
        // call, so the excess from a long frame is paid over the next frames.
        _bank += DrowsyPerSecond * dt;
        if (_bank < DrowsyStep) return;
        _bank -= DrowsyStep;
        FinalAscentWeatherApi.AddStatus(Key, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Drowsy, DrowsyStep);
    }

    /// <summary>Inside a lit safe zone (not a candle) or a lit campfire's
    /// reach, widened by <paramref name="margin"/>.</summary>
    internal static bool Sheltered(Vector3 at, float margin)
    {
        // Candle zones and unlit zones never count. A zone covers max(6, its protection radius)
        // plus margin, e.g. radius 4 gives 6 m, or 9 m with the 3 m margin that eyes and scouts
        // use to keep off the edge.
        var zones = Peak.GloomSafeZone.ALL_GLOOM_SAFE_ZONES;
        for (var i = 0; i < zones.Count; i++)
        {
            var zone = zones[i];
            if (zone != null && zone.isLit && !zone.isCandle &&
                Vector3.Distance(zone.transform.position, at) <= Mathf.Max(ShelterReach, zone.statusProtectionRadius) + margin)
                return true;
        }

        // Lit fires from FinalAscentFlashlight cover 6 m plus margin; if that list is null, only
        // safe zones are checked.
        var fires = FinalAscentFlashlight.Fires();
        if (fires != null)
        {
            for (var i = 0; i < fires.Count; i++)
            {
                var fire = fires[i];
                if (fire != null && fire.Lit && Vector3.Distance(fire.transform.position, at) <= ShelterReach + margin)
                    return true;
            }
        }
        return false;
    }

    // -----------------------------------------------------------------
    // The beam
    // -----------------------------------------------------------------

    internal static float Beam(Character who)
    {
        // Outside EXTREME returns 1, so callers can multiply by it regardless. In the dark it is
        // 0.6 times the flicker: roughly 0.49 to 0.6 when steady and 0.036 during a drop-out.
        if (!Active) return 1f;
        return BeamDim * Flicker(who);
    }

    static float Flicker(Character who)
    {
        if (!Active) return 1f;
        // A per-player noise offset so beams don't flicker in step. It binds as (ViewID % 97) *
        // 3.7, e.g. view 1001 gives 31 and 114.7; with no view the seed is 0.
        var seed = (who != null && who.refs != null && who.refs.view != null ? who.refs.view.ViewID : 0) % 97 * 3.7f;
        var now = Time.time;
        // The steady level wobbles between about 0.82 and 1.0, driven by fast noise.
        var steady = 0.82f + 0.18f * Mathf.PerlinNoise(now * 9f, seed);
        // Slow noise picks the flickering stretches: while it is under 0.68 the beam is steady.
        // Above that, fast noise at 38 times time switches between steady and FlickerLow, giving a
        // rapid stutter.
        if (Mathf.PerlinNoise(now * 0.55f, seed + 41f) < FlickerFit) return steady;
        if (!(Mathf.PerlinNoise(now * 38f, seed + 7f) > 0.55f)) return FlickerLow;
        return steady;
    }

    // =====================================================================
    // The sounds
    // =====================================================================

    // -----------------------------------------------------------------
    // The stock, warmed up once
    // -----------------------------------------------------------------

    static void Stock()
    {
        // The first pass takes the first loaded AudioClip for each wanted name and hands it to
        // FinalAscentLarder.Keep. The second pass fills the names still missing from
        // FinalAscentLarder.Stored, so loaded clips win over stored ones.
        var found = new Dictionary<string, AudioClip>(StringComparer.Ordinal);
        var wanted = new HashSet<string>(MonsterNames, StringComparer.Ordinal) { BreathName };
        foreach (var name in BingNames) wanted.Add(name);

        foreach (var clip in Resources.FindObjectsOfTypeAll<AudioClip>())
        {
            if (clip != null && wanted.Contains(clip.name) && !found.ContainsKey(clip.name))
            {
                found[clip.name] = clip;
                FinalAscentLarder.Keep(clip);
            }
        }

        foreach (var name in wanted)
        {
            if (found.ContainsKey(name)) continue;
            var stored = FinalAscentLarder.Stored(name);
            if (stored != null) found[name] = stored;
        }

        // Rebuilt on every call in the fixed order of the name arrays, so Voice's index walk
        // matches MonsterNames minus any missing clips.
        Monsters.Clear();
        foreach (var name in MonsterNames)
            if (found.TryGetValue(name, out var clip)) Monsters.Add(Warm(clip));

        Bings.Clear();
        foreach (var name in BingNames)
            if (found.TryGetValue(name, out var clip)) Bings.Add(Warm(clip));

        _breath = found.TryGetValue(BreathName, out var breath) ? Warm(breath) : null;
        // Looked up only while still null: a stinger once found is kept, and a missing one is
        // sought again on the next Begin.
        if (_stinger == null)
            _stinger = Warm(FinalAscentLarder.Sound(StingerName) ?? FinalAscentLarder.Sound(StingerFallback));

        if (Monsters.Count == 0)
            Plugin.Log.LogWarning(Tag + " Blackout: no creature voice loaded - the night stays silent.");
    }

    /// <summary>
    /// Starts loading the sample data of an unloaded clip ahead of time. Null passes straight
    /// through.
    /// </summary>
    static AudioClip Warm(AudioClip clip)
    {
        if (clip != null && clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
        return clip;
    }

    // -----------------------------------------------------------------
    // Growls and breathing
    // -----------------------------------------------------------------

    void Growls(float dt)
    {
        // A slot is spent even when no camera exists; the next is drawn before anything can play.
        _nextGrowl -= dt;
        if (_nextGrowl > 0f) return;
        _nextGrowl = UnityEngine.Random.Range(GrowlGapMin, GrowlGapMax);

        var cam = MainCamera.instance != null ? MainCamera.instance.transform : null;
        if (cam == null) return;

        // Since also covers breathing, so two breaths are at least 60 s apart however often the 7%
        // roll passes.
        if (_breath != null && UnityEngine.Random.value < BreathChance && Since(_breath) >= BreathGap)
        {
            // Flattened so the breathing sits level behind the head rather than above or below it
            // when looking up or down.
            var behind = -cam.forward;
            behind.y = 0f;
            PlayAt(_breath, cam.position + behind.normalized * BreathBehind, BreathVolume, UnityEngine.Random.Range(0.85f, 1f));
            return;
        }

        var voice = Voice();
        if (voice == null) return;
        // A random level direction gets a small vertical tilt (-0.15 to 0.3) before being scaled
        // to 12–32 m. Volume is 0.7–1 and pitch 0.55–0.9.
        var side = UnityEngine.Random.insideUnitCircle.normalized;
        var far = UnityEngine.Random.Range(GrowlNear, GrowlFar);
        var at = cam.position + new Vector3(side.x, UnityEngine.Random.Range(-0.15f, 0.3f), side.y) * far;
        PlayAt(voice, at, UnityEngine.Random.Range(0.7f, 1f), UnityEngine.Random.Range(0.55f, 0.9f));
    }

    /// <summary>A creature voice whose family has rested long enough, else
    /// the one rested longest.</summary>
    static AudioClip Voice()
    {
        // Walking from a random start makes the pick random among rested families. If none has
        // rested 25 s, the one rested longest wins; e.g. rests of 10, 22 and 5 s pick the 22 s
        // clip.
        if (Monsters.Count == 0) return null;
        var start = UnityEngine.Random.Range(0, Monsters.Count);
        AudioClip best = null;
        var bestRest = -1f;
        for (var i = 0; i < Monsters.Count; i++)
        {
            var clip = Monsters[(start + i) % Monsters.Count];
            var rest = Since(clip);
            if (rest >= SameGap) return clip;
            if (rest > bestRest)
            {
                bestRest = rest;
                best = clip;
            }
        }
        return best;
    }

    static float Since(AudioClip clip)
    {
        // A family never played returns float.MaxValue, so it counts as fully rested and is picked
        // first.
        if (!HeardAt.TryGetValue(Family(clip), out var at)) return float.MaxValue;
        return Time.time - at;
    }

    static string Family(AudioClip clip)
    {
        var name = clip.name;
        // "Au_Spider1" and "Au_Spider2" share "Au_Spider"; "Au_Scorpion3" and "Au_Scorpion5" share
        // "Au_Scorpion"; "Au_SpiderCrawl1" becomes "Au_SpiderCrawl", a family of its own.
        if (name.StartsWith(RattleFamily, StringComparison.Ordinal)) return RattleFamily;
        return name.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
    }

    void PlayAt(AudioClip clip, Vector3 at, float volume, float pitch)
    {
        if (clip == null) return;

        // The slot advances before the source is used, so the four sources are reused in strict
        // turn.
        var slot = _farNext;
        _farNext = (_farNext + 1) % _far.Length;
        var source = _far[slot];
        if (source == null)
        {
            var go = new GameObject("FA_BlackoutVoice");
            go.transform.SetParent(transform, false);
            source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // Fully 3D with no doppler shift, fading linearly from 4 to 60 m, and routed to the
            // bus that FinalAscentLarder.Bus returns.
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 4f;
            source.maxDistance = 60f;
            source.outputAudioMixerGroup = FinalAscentLarder.Bus();
            _far[slot] = source;
        }

        var family = Family(clip);
        // The stamp is set here, so breathing, Bing Bong lines, bite and scout voices all count
        // toward the family rotation, not only growls.
        HeardAt[family] = Time.time;
        source.transform.position = at;
        source.clip = clip;
        source.volume = family == RattleFamily ? volume * RattleVolume : volume;
        source.pitch = pitch;
        source.Play();
    }

    /// <summary>
    /// PlayOneShot lets overlapping stings layer instead of cutting each other off. The pitch
    /// varies 0.92 to 1.05 per call.
    /// </summary>
    void Sting(float volume)
    {
        if (_stinger == null) return;
        if (_flat == null)
        {
            _flat = gameObject.AddComponent<AudioSource>();
            _flat.playOnAwake = false;
            _flat.spatialBlend = 0f;
            _flat.outputAudioMixerGroup = FinalAscentLarder.Bus();
        }
        _flat.pitch = UnityEngine.Random.Range(0.92f, 1.05f);
        _flat.PlayOneShot(_stinger, volume);
    }

    // -----------------------------------------------------------------
    // Jumpscares
    // -----------------------------------------------------------------

    void Scares(Character me, bool alive, bool safe, float dt)
    {
        _nextScare -= dt;
        if (_nextScare > 0f) return;

        // A blocked slot (not alive, sheltered, passed out, before 15 s, or face already up)
        // retries in 4 s rather than drawing a new gap, so a scare can come soon after the player
        // leaves shelter.
        if (!alive || safe || me.data.passedOut || me.data.fullyPassedOut || _age < ScareNotBefore || FaceShowing)
        {
            _nextScare = ScareRetry;
            return;
        }

        // The new gap is drawn before the chance roll, so a failed 30% roll still waits a full 45
        // to 90 s.
        _nextScare = UnityEngine.Random.Range(ScareGapMin, ScareGapMax);
        if (UnityEngine.Random.value > ScareChance) return;
        Jumpscare();
    }

    /// <summary>
    /// If the face can't be built the scare still plays as sound only. The Bing Bong line sounds
    /// 0.6 m in front of the camera, pitched down to 0.45–0.6.
    /// </summary>
    void Jumpscare()
    {
        var shown = FaceShow();
        Sting(1f);
        // Reported to FinalAscentWeatherApi.Deed under "x.dark".
        FinalAscentWeatherApi.Deed("x.dark", 249, 1f);
        var cam = MainCamera.instance != null ? MainCamera.instance.transform : null;
        if (cam != null && Bings.Count > 0)
            PlayAt(Bings[UnityEngine.Random.Range(0, Bings.Count)], cam.position + cam.forward * 0.6f, 1f,
                UnityEngine.Random.Range(0.45f, 0.6f));
        Plugin.Log.LogInfo(Tag + " Blackout: Bing Bong jumpscare (" + (shown ? "face" : "sound only") + ").");
    }

    // =====================================================================
    // The eyes
    // =====================================================================

    const int MaxPairs = 3;
    const float EyesNear = 15f;
    const float EyesFar = 30f;
    const float EyesGapMin = 4f;
    const float EyesGapMax = 10f;
    /// <summary>
    /// The player counts as still under 0.6 m/s of smoothed speed. Eyes may only start appearing
    /// after 2.5 s of stillness.
    /// </summary>
    const float StillSpeed = 0.6f;
    const float StillBefore = 2.5f;
    /// <summary>
    /// Eyes creep at 1.1 m/s and bite within 1.8 m. After a bite the next pair needs 12 s more of
    /// still time.
    /// </summary>
    const float CreepSpeed = 1.1f;
    const float Reach = 1.8f;
    const float BiteRest = 12f;
    const float FadeIn = 1.5f;
    /// <summary>
    /// Fade-out time when sent away without light, or with light; leaving eyes back off at 3 m/s.
    /// </summary>
    const float LeaveSlow = 1.2f;
    const float LeaveFast = 0.4f;
    const float LeaveSpeed = 3f;
    const float ShelterMargin = 3f;
    /// <summary>
    /// Own burning flare scares eyes within 12 m. SightEvery sets how often a pair checks its line
    /// to the head.
    /// </summary>
    const float FlareReach = 12f;
    const float EyeGlow = 4f;
    const float EyeGap = 0.3f;
    const float SightEvery = 0.4f;

    /// <summary>
    /// Eye quads are 13 cm by 7.5 cm; each pair takes one of the three colours.
    /// </summary>
    static readonly Vector2 EyeSize = new(0.13f, 0.075f);
    static readonly Color[] Inks =
    {
        new(1f, 0.12f, 0.05f),
        new(1f, 0.62f, 0.1f),
        new(0.55f, 1f, 0.25f),
    };

    /// <summary>
    /// One property block serves every pair and the watcher eyes; each use clears it before setting
    /// the colour.
    /// </summary>
    readonly List<Pair> _pairs = new();
    readonly MaterialPropertyBlock _ink = new();
    /// <summary>
    /// Counts down only while the player is still, unsheltered and below three pairs; moving pauses
    /// it rather than resetting it.
    /// </summary>
    float _nextEyes;
    float _stillFor;
    /// <summary>
    /// Exponentially smoothed speed of the character centre in m/s.
    /// </summary>
    float _speed;
    Vector3 _lastAt;
    bool _hadAt;
    /// <summary>
    /// The item last tested for a Flare component and the answer, so GetComponent runs only when
    /// the held item changes.
    /// </summary>
    Item _flareItem;
    bool _flareIs;

    /// <summary>
    /// Built once by EyeLook and shared by every instance. _additive tells Dress whether fading
    /// goes through brightness or alpha.
    /// </summary>
    static Material _eyeLook;
    static Mesh _eyeShape;
    static bool _eyeSought;
    static int _inkSlot;
    static bool _additive;

    /// <summary>
    /// Drowsiness dealt by a bite, per fierceness tier.
    /// </summary>
    static float BiteDrowsy => FinalAscentFierce.Pick(Key, 0.05f, 0.05f, 0.075f, 0.1f);

    void EyesBegin()
    {
        EyesClear();
        _nextEyes = UnityEngine.Random.Range(EyesGapMin, EyesGapMax);
        _stillFor = 0f;
        _speed = 0f;
        _hadAt = false;
    }

    void EyesClear()
    {
        foreach (var pair in _pairs)
            if (pair.Root != null) Destroy(pair.Root);
        _pairs.Clear();
    }

    void EyesTick(Character me, bool alive, bool safe, float dt)
    {
        var cam = MainCamera.instance != null ? MainCamera.instance.transform : null;
        // Not alive, no camera or fully passed out removes every pair. _hadAt is reset so the
        // first frame back doesn't read a teleport as speed.
        if (!alive || cam == null || me.data.fullyPassedOut)
        {
            if (_pairs.Count > 0) EyesClear();
            _hadAt = false;
            return;
        }

        var center = me.Center;
        // The blend weight 1 - e^(-dt/0.3) gives a 0.3 s time constant; at 60 fps it is about
        // 0.054 per frame.
        if (_hadAt && dt > 0f)
            _speed = Mathf.Lerp(_speed, (center - _lastAt).magnitude / dt, 1f - Mathf.Exp(-dt / 0.3f));
        _lastAt = center;
        _hadAt = true;

        var still = _speed < StillSpeed;
        _stillFor = still ? _stillFor + dt : 0f;
        var flare = HoldsFlare(me);
        var head = center + Vector3.up * 0.4f;

        // Spawning needs no shelter, stillness for 2.5 s and fewer than three pairs. At most one
        // pair spawns per frame.
        if (!safe && still && _stillFor >= StillBefore && _pairs.Count < MaxPairs)
        {
            _nextEyes -= dt;
            if (_nextEyes <= 0f)
            {
                _nextEyes = UnityEngine.Random.Range(EyesGapMin, EyesGapMax);
                Spawn(head);
            }
        }

        // Walks backwards so RemoveAt doesn't skip the next pair.
        int mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
        for (var i = _pairs.Count - 1; i >= 0; i--)
        {
            var pair = _pairs[i];
            if (pair.Root == null)
            {
                _pairs.RemoveAt(i);
                continue;
            }

            var at = pair.Root.transform.position;
            var toward = head - at;
            var distance = toward.magnitude;

            if (!pair.Leaving)
            {
                // Any torch that LitBy reports, or the own burning flare within 12 m, counts as
                // light. Light, moving or shelter sends the pair away; only light makes it fast
                // (0.4 s instead of 1.2 s).
                var lit = FinalAscentTorches.LitBy(at, out _) || flare && distance < FlareReach;
                if (lit || !still || safe) Leave(pair, lit ? LeaveFast : LeaveSlow);
            }

            if (pair.Leaving)
            {
                // Shown drains from its current value; a fully shown pair leaving fast is gone
                // after 0.4 s, having backed off about 1.2 m.
                pair.Shown -= dt / pair.LeaveFade;
                if (distance > 0.01f) pair.Root.transform.position = at - toward / distance * LeaveSpeed * dt;
                if (pair.Shown <= 0f)
                {
                    Destroy(pair.Root);
                    _pairs.RemoveAt(i);
                    continue;
                }
            }
            else
            {
                // Fades in over 1.5 s.
                pair.Shown = Mathf.Min(1f, pair.Shown + dt / FadeIn);
                // Sight starts at 0, so a new pair checks its line at once, then every 0.4 s.
                // Terrain between it and the head sends it away fast.
                pair.Sight -= dt;
                if (pair.Sight <= 0f)
                {
                    pair.Sight = SightEvery;
                    if (Physics.Linecast(at, head, mask, QueryTriggerInteraction.Ignore)) Leave(pair, LeaveFast);
                }

                if (!pair.Leaving && distance > 0.01f)
                {
                    // The step is capped at the remaining distance, so it never overshoots. A step
                    // into the 3 m shelter margin is refused, leaving the pair waiting at the
                    // edge.
                    var next = at + toward / distance * Mathf.Min(distance, CreepSpeed * dt);
                    if (!Sheltered(next, ShelterMargin)) pair.Root.transform.position = next;
                }

                // The distance was measured before this frame's creep, so a bite lands one frame
                // after the pair comes within 1.8 m.
                if (!pair.Leaving && distance <= Reach)
                {
                    Bite(me);
                    Destroy(pair.Root);
                    _pairs.RemoveAt(i);
                    continue;
                }
            }

            // Dress also runs for leaving pairs, so their fade and blinking show.
            Dress(pair, cam, dt);
        }
    }

    /// <summary>
    /// Called again on an already leaving pair, it only replaces the fade time.
    /// </summary>
    static void Leave(Pair one, float fade)
    {
        one.Leaving = true;
        one.LeaveFade = fade;
    }

    void Bite(Character me)
    {
        // Stinger at 0.85, then a creature voice 1 m in front of the camera, pitched down.
        Sting(0.85f);
        var cam = MainCamera.instance != null ? MainCamera.instance.transform : null;
        if (cam != null && Monsters.Count > 0)
            PlayAt(Voice(), cam.position + cam.forward, 1f, UnityEngine.Random.Range(0.5f, 0.7f));

        var amount = BiteDrowsy;
        FinalAscentWeatherApi.AddStatus(Key, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Drowsy, amount);
        // Every remaining pair flees fast, and the next spawn waits 12 s of still time.
        foreach (var pair in _pairs) Leave(pair, LeaveFast);
        _nextEyes = BiteRest;
        Plugin.Log.LogInfo(string.Format("{0} Blackout: the eyes reached the player - {1:0.#} drowsiness.", Tag, amount * 100f));
    }

    void Spawn(Vector3 head)
    {
        // With no usable eye material no pair spawns.
        if (!EyeLook()) return;

        int mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
        for (var tries = 0; tries < 8; tries++)
        {
            // Any heading, tilted between 8° above and 12° below level (positive Euler x tips
            // forward downward).
            var dir = Quaternion.Euler(UnityEngine.Random.Range(-8f, 12f), UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
            var far = UnityEngine.Random.Range(EyesNear, EyesFar);
            Vector3 spot;
            // Terrain closer than 15 m makes this try fail. A farther hit stops the pair 0.6 m
            // short of the surface; no hit puts it at the full distance.
            if (Physics.Raycast(head, dir, out var hit, far, mask, QueryTriggerInteraction.Ignore))
            {
                if (hit.distance < EyesNear) continue;
                spot = hit.point - dir * 0.6f;
            }
            else
            {
                spot = head + dir * far;
            }

            // Needs ground within 8 m below; a spot over a drop is rejected.
            if (!Physics.Raycast(spot + Vector3.up * 0.5f, Vector3.down, out var ground, 8f, mask, QueryTriggerInteraction.Ignore))
                continue;

            // Hangs 0.8 to 1.6 m above the ground, about head height.
            spot = ground.point + Vector3.up * UnityEngine.Random.Range(0.8f, 1.6f);
            // Rejected if near shelter, torch-lit, or out of direct sight of the head. If all
            // eight tries fail nothing spawns, and the timer has already been redrawn.
            if (Sheltered(spot, ShelterMargin) || FinalAscentTorches.LitBy(spot, out _) ||
                Physics.Linecast(head, spot, mask, QueryTriggerInteraction.Ignore))
                continue;

            _pairs.Add(Make(spot));
            return;
        }
    }

    /// <summary>
    /// A child of this object, with eyes 0.15 m either side of the root. Shown and Sight start at
    /// 0, so the pair fades in and checks its line at once; the first blink comes in 2 to 6 s.
    /// </summary>
    Pair Make(Vector3 spot)
    {
        var root = new GameObject("FA_BlackoutEyes");
        root.transform.SetParent(transform, false);
        root.transform.position = spot;
        var pair = new Pair
        {
            Root = root,
            Left = Eye(root.transform, -0.15f),
            Right = Eye(root.transform, 0.15f),
            Ink = Inks[UnityEngine.Random.Range(0, Inks.Length)],
            NextBlink = UnityEngine.Random.Range(2f, 6f),
        };
        pair.Skins = new[] { pair.Left.GetComponent<Renderer>(), pair.Right.GetComponent<Renderer>() };
        return pair;
    }

    /// <summary>
    /// A quad from the shared mesh and material, squashed to EyeSize. Shadows and probes are off
    /// because the eye only glows.
    /// </summary>
    static Transform Eye(Transform parent, float side)
    {
        var go = new GameObject("Eye");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = new Vector3(side, 0f, 0f);
        go.transform.localScale = new Vector3(EyeSize.x, EyeSize.y, 1f);
        go.AddComponent<MeshFilter>().sharedMesh = _eyeShape;
        var look = go.AddComponent<MeshRenderer>();
        look.sharedMaterial = _eyeLook;
        look.shadowCastingMode = ShadowCastingMode.Off;
        look.receiveShadows = false;
        look.lightProbeUsage = LightProbeUsage.Off;
        look.reflectionProbeUsage = ReflectionProbeUsage.Off;
        return go.transform;
    }

    void Dress(Pair one, Transform cam, float dt)
    {
        // Copying the camera rotation keeps both eyes facing the view.
        one.Root.transform.rotation = cam.rotation;

        // A blink every 2 to 6 s closes the eyes to 10% height for 0.14 s.
        one.NextBlink -= dt;
        if (one.NextBlink <= 0f)
        {
            one.NextBlink = UnityEngine.Random.Range(2f, 6f);
            one.Blink = 0.14f;
        }
        var open = 1f;
        if (one.Blink > 0f)
        {
            one.Blink -= dt;
            open = 0.1f;
        }

        var size = new Vector3(EyeSize.x, EyeSize.y * open, 1f);
        one.Left.localScale = size;
        one.Right.localScale = size;

        // Additive material: fading dims the colour, since one-one blending ignores alpha.
        // Otherwise the colour stays full and alpha carries Shown. E.g. red ink (1, 0.12, 0.05) at
        // gain 1 and Shown 0.5 becomes (2, 0.24, 0.1).
        var level = EyeGlow * FinalAscentLightKnobs.LightGain * Mathf.Clamp01(one.Shown);
        var ink = _additive
            ? new Color(one.Ink.r * level, one.Ink.g * level, one.Ink.b * level, 1f)
            : new Color(one.Ink.r * EyeGlow * FinalAscentLightKnobs.LightGain,
                one.Ink.g * EyeGlow * FinalAscentLightKnobs.LightGain,
                one.Ink.b * EyeGlow * FinalAscentLightKnobs.LightGain,
                Mathf.Clamp01(one.Shown));
        _ink.Clear();
        _ink.SetColor(_inkSlot, ink);
        foreach (var skin in one.Skins)
            if (skin != null) skin.SetPropertyBlock(_ink);
    }

    /// <summary>
    /// The FlareActive entry is read on every call, so lighting or burning out is seen at once;
    /// only the Flare component test is cached per item.
    /// </summary>
    bool HoldsFlare(Character me)
    {
        var item = me.data.currentItem;
        if (item == null)
        {
            _flareItem = null;
            return false;
        }
        if (item != _flareItem)
        {
            _flareItem = item;
            _flareIs = item.GetComponent<Flare>() != null;
        }
        return _flareIs && item.data != null &&
               item.data.TryGetDataEntry<BoolItemData>(DataEntryKey.FlareActive, out var lit) && lit.Value;
    }

    /// <summary>
    /// Only one attempt per session. A failure is remembered too, so later calls return false
    /// without searching or logging again.
    /// </summary>
    static bool EyeLook()
    {
        if (_eyeSought) return _eyeLook != null;
        _eyeSought = true;

        var shader = Shader.Find("Universal Render Pipeline/Unlit");
        if (shader != null)
        {
            _eyeLook = new Material(shader) { name = "FA_BlackoutEyes" };
            // Transparent surface with One/One blending (additive), no depth writes and no
            // culling, so the quad shows from both sides. It draws in queue 3050, after ordinary
            // transparents.
            _eyeLook.SetFloat("_Surface", 1f);
            _eyeLook.SetFloat("_Blend", 2f);
            _eyeLook.SetFloat("_SrcBlend", 1f);
            _eyeLook.SetFloat("_DstBlend", 1f);
            _eyeLook.SetFloat("_ZWrite", 0f);
            _eyeLook.SetFloat("_Cull", 0f);
            _eyeLook.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            _eyeLook.renderQueue = 3050;
            _inkSlot = Shader.PropertyToID("_BaseColor");
            _additive = true;
        }
        else
        {
            // Fallback uses the alpha-blended sprite shader, tinted through _Color.
            shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                Plugin.Log.LogWarning(Tag + " Blackout: no shader for the eyes - none will show.");
                return false;
            }
            _eyeLook = new Material(shader) { name = "FA_BlackoutEyes", renderQueue = 3050 };
            _inkSlot = Shader.PropertyToID("_Color");
            _additive = false;
        }

        var dot = Dot();
        // The dot goes into whichever of the two texture slots the shader has.
        foreach (var slot in new[] { "_BaseMap", "_MainTex" })
            if (_eyeLook.HasProperty(slot)) _eyeLook.SetTexture(slot, dot);
        // Kept through unused-asset unloads, since only this class refers to it.
        _eyeLook.hideFlags = HideFlags.DontUnloadUnusedAsset;
        _eyeShape = Quad();
        Plugin.Log.LogInfo(Tag + " Blackout: eyes drawn with '" + shader.name + "'.");
        return true;
    }

    static Texture2D Dot()
    {
        // A 32×32 soft disc: u and v run from -1 to 1 across pixel centres.
        const int Size = 32;
        var dot = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "FA_BlackoutEyeDot" };
        dot.wrapMode = TextureWrapMode.Clamp;
        dot.hideFlags = HideFlags.DontUnloadUnusedAsset;

        var pixels = new Color[Size * Size];
        for (var y = 0; y < Size; y++)
        {
            for (var x = 0; x < Size; x++)
            {
                var u = (x + 0.5f) / Size * 2f - 1f;
                var v = (y + 0.5f) / Size * 2f - 1f;
                var r = Mathf.Sqrt(u * u + v * v);
                var edge = Mathf.Clamp01(1f - r);
                // A solid core plus a squared falloff: at r 0.35 alpha is 0.42 + 0.5 = 0.92, at r
                // 0.55 it is 0.2, and from r 1 outward 0.
                var a = Mathf.Clamp01(edge * edge + Mathf.Clamp01((0.45f - r) / 0.2f));
                // Colour channels equal alpha, so under additive blending the dot is already dark
                // at its rim.
                pixels[y * Size + x] = new Color(a, a, a, a);
            }
        }
        dot.SetPixels(pixels);
        // No mipmaps are rebuilt, and the texture is made non-readable once uploaded.
        dot.Apply(false, true);
        return dot;
    }

    static Mesh Quad()
    {
        // A unit quad in the XY plane centred on the origin, with UVs 0 to 1 across it.
        var quad = new Mesh { name = "FA_BlackoutEyeQuad", hideFlags = HideFlags.DontUnloadUnusedAsset };
        quad.vertices = new[]
        {
            new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
            new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f),
        };
        quad.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
        quad.triangles = new[] { 0, 2, 1, 2, 3, 1 };
        quad.RecalculateBounds();
        return quad;
    }

    // =====================================================================
    // The face (Bing Bong)
    // =====================================================================

    const float FaceSeconds = 0.45f;
    /// <summary>
    /// The face sits 0.6 m ahead, farther if the near clip plane would cut it, scaled to 0.5 m tall
    /// and shown for 0.45 s.
    /// </summary>
    const float FaceAhead = 0.6f;
    const float FaceHeight = 0.5f;
    const float FaceLight = 0.8f;
    /// <summary>
    /// A soft point light just below and ahead of the camera lights the plush for the 0.45 s it
    /// shows.
    /// </summary>
    const float FaceLightRange = 3f;
    const float FaceGlow = 0.5f;
    /// <summary>
    /// Child looked up by exact name under each tagged item.
    /// </summary>
    const string PlushName = "Bing Bong Plush";
    /// <summary>
    /// Bit tested against each item's itemTags to find candidate plush items.
    /// </summary>
    const int BingBongTag = 16;

    static readonly string[] FaceTexSlots = { "_MainTex", "_BaseTexture", "_BaseMap" };
    /// <summary>
    /// Parallel lists: glow material i is tinted by ink i.
    /// </summary>
    static readonly List<Material> FaceGlows = new();
    static readonly List<Color> FaceGlowInks = new();

    /// <summary>
    /// Built once by FaceBuild and kept across nights. _faceFrom is -1 while hidden; _faceKnown is
    /// true when the named plush was found; _faceSought stops the search from repeating.
    /// </summary>
    static GameObject _face;
    static Light _faceLamp;
    static Vector3 _faceMiddle;
    static float _faceTall = 1f;
    static float _faceFrom = -1f;
    static bool _faceKnown;
    static bool _faceSought;
    static Camera _eye;
    static int _faceGlowSlot;

    static bool FaceShowing => _face != null && _face.activeSelf;

    /// <summary>
    /// Returns false if no face could be built or there is no camera; Jumpscare then logs sound
    /// only.
    /// </summary>
    bool FaceShow()
    {
        if (!FaceBuild() || MainCamera.instance == null) return false;
        _faceFrom = Time.time;
        _face.SetActive(true);
        _faceLamp.gameObject.SetActive(true);
        FacePlace();
        return true;
    }

    static void FaceHide()
    {
        if (_face != null) _face.SetActive(false);
        if (_faceLamp != null) _faceLamp.gameObject.SetActive(false);
        _faceFrom = -1f;
    }

    /// <summary>
    /// Hides the face 0.45 s after it appears, or at once if the camera is gone; otherwise
    /// re-places it each frame.
    /// </summary>
    void FaceTick()
    {
        if (!FaceShowing) return;
        if (Time.time - _faceFrom > FaceSeconds || MainCamera.instance == null)
        {
            FaceHide();
            return;
        }
        FacePlace();
    }

    static void FacePlace()
    {
        var cam = MainCamera.instance.transform;
        // The Camera is re-fetched only when the main camera transform changes.
        if (_eye == null || _eye.transform != cam) _eye = cam.GetComponent<Camera>();

        var ahead = Mathf.Max(FaceAhead, (_eye != null ? _eye.nearClipPlane : 0.1f) + 0.2f);
        var grow = Mathf.Clamp01((Time.time - _faceFrom) / FaceSeconds);
        // Scales the copy so its height is 0.5 m, growing from 85% to 108% with a square-root
        // ease; e.g. 0.25 m tall gives base 2, from 1.7 up to 2.16.
        var scale = FaceHeight / Mathf.Max(0.01f, _faceTall) * Mathf.Lerp(0.85f, 1.08f, Mathf.Sqrt(grow));
        // The named plush turns its local forward to the camera's left; an item whose axis is
        // unknown turns local forward back toward the camera.
        var turn = _faceKnown
            ? Quaternion.LookRotation(-cam.right, cam.up)
            : Quaternion.LookRotation(-cam.forward, cam.up);

        var face = _face.transform;
        face.rotation = turn;
        face.localScale = Vector3.one * scale;
        // Subtracting the rotated, scaled bounds centre puts the middle of the plush on the aim
        // point; the 1.2 cm random offset makes it shake.
        face.position = cam.position + cam.forward * ahead + UnityEngine.Random.insideUnitSphere * 0.012f - turn * (_faceMiddle * scale);

        _faceLamp.transform.position = cam.position - cam.up * 0.25f + cam.forward * 0.15f;
        _faceLamp.intensity = FaceLight * FinalAscentLightKnobs.LightGain;

        // Glow strength follows the light gain knob every frame.
        var glow = FaceGlow * FinalAscentLightKnobs.LightGain;
        for (var i = 0; i < FaceGlows.Count; i++)
        {
            var ink = FaceGlowInks[i];
            FaceGlows[i].SetColor(_faceGlowSlot, new Color(ink.r * glow, ink.g * glow, ink.b * glow, 1f));
        }
    }

    /// <summary>Copies the plush's meshes out of the item database once.</summary>
    static bool FaceBuild()
    {
        // Once built the face is reused. A failed search is latched by _faceSought, so it runs
        // once per session.
        if (_face != null) return true;
        if (_faceSought) return false;
        _faceSought = true;

        Transform plush = null;
        Transform anyItem = null;
        var db = SingletonAsset<ItemDatabase>.Instance;
        if (db != null && db.itemLookup != null)
        {
            foreach (var entry in db.itemLookup)
            {
                // Items without the tag bit are skipped. The first tagged item with no named plush
                // is kept as a fallback.
                if (entry.Value == null || ((int)entry.Value.itemTags & BingBongTag) == 0) continue;
                var found = Find(entry.Value.transform, PlushName);
                if (found != null)
                {
                    plush = found;
                    break;
                }
                if (anyItem == null) anyItem = entry.Value.transform;
            }
        }

        _faceKnown = plush != null;
        var source = plush != null ? plush : anyItem;
        if (source == null)
        {
            Plugin.Log.LogWarning(Tag + " Blackout: no Bing Bong item found - jumpscares are sound only.");
            return false;
        }

        var root = new GameObject("FA_BlackoutBingBong");
        DontDestroyOnLoad(root);
        root.SetActive(false);

        var parts = 0;
        var bounds = default(Bounds);
        // Includes inactive children.
        foreach (var real in source.GetComponentsInChildren<Renderer>(true))
        {
            Mesh mesh;
            // Skinned parts are drawn as plain meshes of their shared mesh, and anything under a
            // transform named with the "Hand" prefix is left out.
            if (real is SkinnedMeshRenderer skinned) mesh = skinned.sharedMesh;
            else if (real is MeshRenderer) mesh = real.GetComponent<MeshFilter>()?.sharedMesh;
            else mesh = null;

            if (mesh == null || Below(real.transform, source, "Hand")) continue;

            var part = new GameObject(real.name);
            part.transform.SetParent(root.transform, false);
            // Each part is placed in the source's space, and its scale is divided by the source's
            // lossy scale, with Safe guarding near-zero axes.
            part.transform.localPosition = source.InverseTransformPoint(real.transform.position);
            part.transform.localRotation = Quaternion.Inverse(source.rotation) * real.transform.rotation;
            var scale = real.transform.lossyScale;
            var top = source.lossyScale;
            part.transform.localScale = new Vector3(scale.x / Safe(top.x), scale.y / Safe(top.y), scale.z / Safe(top.z));
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            var look = part.AddComponent<MeshRenderer>();
            look.sharedMaterials = real.sharedMaterials;
            look.shadowCastingMode = ShadowCastingMode.Off;
            look.receiveShadows = false;
            FaceGlowShell(part.transform, mesh, real.sharedMaterials);

            // All eight corners of each mesh box go into root space; the first corner of the first
            // part seeds the bounds.
            var box = mesh.bounds;
            for (var c = 0; c < 8; c++)
            {
                var corner = box.center + Vector3.Scale(box.extents,
                    new Vector3((c & 1) == 0 ? -1f : 1f, (c & 2) == 0 ? -1f : 1f, (c & 4) == 0 ? -1f : 1f));
                var local = root.transform.InverseTransformPoint(part.transform.TransformPoint(corner));
                if (parts == 0 && c == 0) bounds = new Bounds(local, Vector3.zero);
                else bounds.Encapsulate(local);
            }
            parts++;
        }

        if (parts == 0)
        {
            Destroy(root);
            Plugin.Log.LogWarning(Tag + " Blackout: the Bing Bong item has no meshes - jumpscares are sound only.");
            return false;
        }

        _face = root;
        _faceMiddle = bounds.center;
        // For the named plush, height is the upright axis; for an unknown item the largest side is
        // used, so the whole thing fits 0.5 m.
        _faceTall = _faceKnown ? bounds.size.y : Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);

        // A warm-tinted, shadowless point light with 3 m range, kept off until the face shows.
        var lampGo = new GameObject("FA_BlackoutBingBongLight");
        DontDestroyOnLoad(lampGo);
        _faceLamp = lampGo.AddComponent<Light>();
        _faceLamp.type = LightType.Point;
        _faceLamp.range = FaceLightRange;
        _faceLamp.color = new Color(1f, 0.86f, 0.8f);
        _faceLamp.shadows = LightShadows.None;
        lampGo.SetActive(false);

        Plugin.Log.LogInfo(
            string.Format("{0} Blackout: Bing Bong borrowed from '{1}' ({2} parts, ", Tag, source.name, parts) +
            string.Format("{0:0.00} m tall, face axis {1}, {2} glow materials).", _faceTall,
                _faceKnown ? "known" : "guessed", FaceGlows.Count));
        return true;
    }

    /// <summary>An additive unlit copy over the part, so it shows in the
    /// dark.</summary>
    static void FaceGlowShell(Transform part, Mesh mesh, Material[] from)
    {
        // Without URP Unlit no glow shell is made. The colour slot is set on every call.
        var shader = Shader.Find("Universal Render Pipeline/Unlit");
        if (shader == null || from == null || from.Length == 0) return;
        _faceGlowSlot = Shader.PropertyToID("_BaseColor");

        var glows = new Material[from.Length];
        for (var i = 0; i < from.Length; i++)
        {
            var original = from[i];
            var glow = new Material(shader) { name = "FA_BlackoutBingBongGlow" };
            glow.SetFloat("_Surface", 1f);
            glow.SetFloat("_Blend", 2f);
            glow.SetFloat("_SrcBlend", 1f);
            glow.SetFloat("_DstBlend", 1f);
            glow.SetFloat("_ZWrite", 0f);
            glow.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            // Additive like the eyes but in queue 3040, so it draws just before them.
            glow.renderQueue = 3040;

            var ink = Color.white;
            if (original != null)
            {
                // Takes the first texture found among the slot names, in list order.
                foreach (var slot in FaceTexSlots)
                {
                    var tex = original.HasProperty(slot) ? original.GetTexture(slot) : null;
                    if (tex != null)
                    {
                        glow.SetTexture("_BaseMap", tex);
                        break;
                    }
                }
                // Tint comes from the original _BaseColor, clamped to 0–1; without one it is
                // white.
                if (original.HasProperty("_BaseColor"))
                {
                    var baseInk = original.GetColor("_BaseColor");
                    ink = new Color(Mathf.Clamp01(baseInk.r), Mathf.Clamp01(baseInk.g), Mathf.Clamp01(baseInk.b), 1f);
                }
            }

            glows[i] = glow;
            FaceGlows.Add(glow);
            FaceGlowInks.Add(ink);
        }

        // The shell is a child of the part using the same mesh, so it overlays the part exactly.
        var shell = new GameObject("Glow");
        shell.transform.SetParent(part, false);
        shell.AddComponent<MeshFilter>().sharedMesh = mesh;
        var look = shell.AddComponent<MeshRenderer>();
        look.sharedMaterials = glows;
        look.shadowCastingMode = ShadowCastingMode.Off;
        look.receiveShadows = false;
        look.lightProbeUsage = LightProbeUsage.Off;
        look.reflectionProbeUsage = ReflectionProbeUsage.Off;
    }

    static float Safe(float v)
    {
        // Values within 0.00001 of zero become 1 so scale division can't blow up.
        if (!(Mathf.Abs(v) < 1e-05f)) return v;
        return 1f;
    }

    static Transform Find(Transform from, string name)
    {
        // Depth-first, checking the node itself before its children; the first match wins.
        if (from.name == name) return from;
        for (var i = 0; i < from.childCount; i++)
        {
            var found = Find(from.GetChild(i), name);
            if (found != null) return found;
        }
        return null;
    }

    static bool Below(Transform one, Transform top, string name)
    {
        // Checks one and each ancestor up to, but not including, top, by name prefix, so "Hand_L"
        // matches "Hand".
        for (var t = one; t != null && t != top; t = t.parent)
            if (t.name.StartsWith(name, StringComparison.Ordinal)) return true;
        return false;
    }

    // =====================================================================
    // The fake scouts
    // =====================================================================

    const float WatchFirstMin = 25f;
    /// <summary>
    /// First watcher comes 25 to 55 s after Begin; later ones come 35 to 80 s after a success and 5
    /// s after a failed try.
    /// </summary>
    const float WatchFirstMax = 55f;
    const float WatchGapMin = 35f;
    const float WatchGapMax = 80f;
    const float WatchRetry = 5f;
    /// <summary>
    /// Placed 20 to 34 m away and at least 70° off the level view direction.
    /// </summary>
    const float WatchNear = 20f;
    const float WatchFar = 34f;
    const float WatchHidden = 70f;
    /// <summary>
    /// A watcher older than 50 s leaves unseen once the camera looks more than 60° away.
    /// </summary>
    const float WatchLife = 50f;
    /// <summary>
    /// Walking within 7 m of a standing watcher makes it vanish.
    /// </summary>
    const float WatchTooClose = 7f;
    /// <summary>
    /// Lit for 1 s then left dark, the watcher runs; lit for 2.5 s in a row, it vanishes.
    /// </summary>
    const float WatchProvoke = 1f;
    const float WatchPoof = 2.5f;
    /// <summary>
    /// A runner moves 9 m/s, strikes within 1.4 m and vanishes after 8 s.
    /// </summary>
    const float RunSpeed = 9f;
    const float RunReach = 1.4f;
    const float RunMax = 8f;
    /// <summary>
    /// Players are sampled every 1.5 s; a copy is rebaked after 30 s. A player counts as standing
    /// under 0.5 m/s; at most six copies exist, and a copy of another player is preferred 75% of
    /// the time.
    /// </summary>
    const float MoldEvery = 1.5f;
    const float MoldStale = 30f;
    const float MoldStill = 0.5f;
    const int MoldMax = 6;
    const float MoldOthers = 0.75f;
    const float WatchGlow = 1.6f;
    const float WatchEyeGap = 0.12f;

    /// <summary>
    /// Watcher eyes are pale blue-white, 7 cm by 4 cm; the poof cloud is tinted near black.
    /// </summary>
    static readonly Color WatchInk = new(0.85f, 0.9f, 1f);
    static readonly Vector2 WatchEyeSize = new(0.07f, 0.04f);
    static readonly Color WatchPoofInk = new(0.1f, 0.1f, 0.12f, 1f);

    /// <summary>
    /// Copies keyed by the player's ViewID.
    /// </summary>
    readonly Dictionary<int, Mold> _molds = new();
    /// <summary>
    /// Scratch collections reused on each round so the sampling allocates nothing.
    /// </summary>
    readonly HashSet<int> _moldSeen = new();
    readonly List<int> _moldGone = new();
    readonly List<Mold> _moldPick = new();
    /// <summary>
    /// Scratch map from a real bone to its frozen copy, valid only inside Bake.
    /// </summary>
    readonly Dictionary<Transform, Transform> _boneMap = new();
    /// <summary>
    /// At most one watcher exists at a time.
    /// </summary>
    Watcher _watcher;
    float _nextWatch;
    float _nextMold;

    void WatchBegin()
    {
        WatchClear();
        _nextWatch = UnityEngine.Random.Range(WatchFirstMin, WatchFirstMax);
        _nextMold = 0f;
    }

    void WatchClear()
    {
        WatchDrop();
        foreach (var mold in _molds.Values)
            if (mold.Root != null) Destroy(mold.Root);
        _molds.Clear();
    }

    void WatchTick(Character me, bool alive, bool safe, float dt)
    {
        var cam = MainCamera.instance != null ? MainCamera.instance.transform : null;
        // Not alive, no camera or passed out only hides the current watcher; the baked copies are
        // kept.
        if (!alive || cam == null || me.data.passedOut || me.data.fullyPassedOut)
        {
            WatchDrop();
            return;
        }

        // Copies keep refreshing every 1.5 s, even while a watcher is out.
        _nextMold -= dt;
        if (_nextMold <= 0f)
        {
            _nextMold = MoldEvery;
            Molds();
        }

        if (_watcher == null)
        {
            _nextWatch -= dt;
            if (_nextWatch <= 0f)
                _nextWatch = !safe && Summon(me, cam) ? UnityEngine.Random.Range(WatchGapMin, WatchGapMax) : WatchRetry;
            return;
        }

        Drive(me, cam, dt);
    }

    /// <summary>Bakes at most one still-standing player a round and forgets
    /// players that left.</summary>
    void Molds()
    {
        var all = PlayerHandler.GetAllPlayerCharacters();
        _moldSeen.Clear();
        Character pick = null;
        for (var i = 0; i < all.Count; i++)
        {
            var one = all[i];
            if (one == null || one.refs == null || one.refs.view == null) continue;
            var id = one.refs.view.ViewID;
            _moldSeen.Add(id);
            // Once a pick is made the loop still records every ID, so cleanup sees all present
            // players.
            if (pick != null || !Posed(one)) continue;
            // A known player is skipped while in use or baked under 30 s ago; a new player is
            // skipped once six copies exist.
            var skip = _molds.TryGetValue(id, out var mold)
                ? mold.Busy || Time.time - mold.Born < MoldStale
                : _molds.Count >= MoldMax;
            if (!skip) pick = one;
        }

        _moldGone.Clear();
        // Copies in use are kept even if their player left, so an active watcher isn't destroyed
        // under itself.
        foreach (var entry in _molds)
            if (!entry.Value.Busy && (!_moldSeen.Contains(entry.Key) || entry.Value.Root == null))
                _moldGone.Add(entry.Key);
        foreach (var id in _moldGone)
        {
            if (_molds[id].Root != null) Destroy(_molds[id].Root);
            _molds.Remove(id);
        }

        if (pick != null) Bake(pick);
    }

    /// <summary>
    /// Only grounded players that aren't bots, zombies, the Scoutmaster, dead, passed out,
    /// climbing, carried or rolled in a ball, and are moving under 0.5 m/s.
    /// </summary>
    static bool Posed(Character one)
    {
        var data = one.data;
        return data != null && one.refs.customization != null && one.refs.customization.refs != null &&
               !one.isBot && !one.isZombie && !one.isScoutmaster && !data.dead && !data.passedOut &&
               !data.fullyPassedOut && data.isGrounded && !data.isClimbingAnything && !data.isCarried &&
               data.avarageVelocity.magnitude < MoldStill && FinalAscentBallBody.Rolled(one) == null;
    }

    void Bake(Character one)
    {
        var renderers = one.refs.customization.refs.AllRenderers;
        if (renderers == null || renderers.Length == 0) return;

        // Faces the flat look direction, or the body's forward when that is near zero.
        var facing = one.data.lookDirection_Flat;
        facing.y = 0f;
        if (facing.sqrMagnitude < 0.01f)
        {
            facing = one.transform.forward;
            facing.y = 0f;
        }

        var center = one.Center;
        var root = new GameObject("FA_BlackoutScout");
        // Created inactive, so the copy stays hidden until Summon shows it.
        root.SetActive(false);
        root.transform.SetParent(transform, false);
        root.transform.SetPositionAndRotation(center,
            Quaternion.LookRotation(facing.sqrMagnitude > 0.0001f ? facing : Vector3.forward));

        // Cleared so renderers of one player that share bones map to the same copies.
        _boneMap.Clear();
        var parts = 0;
        var lowest = float.PositiveInfinity;
        foreach (var real in renderers)
        {
            // Disabled, inactive and shadow-only renderers aren't copied.
            if (real == null || !real.enabled || !real.gameObject.activeInHierarchy ||
                real.shadowCastingMode == ShadowCastingMode.ShadowsOnly)
                continue;

            if (real is SkinnedMeshRenderer skinned)
            {
                if (skinned.sharedMesh == null) continue;
                var bones = skinned.bones;
                for (var b = 0; b < bones.Length; b++)
                {
                    // Each bone is swapped for a frozen copy holding this frame's pose; the lowest
                    // bone height is tracked for the ground fallback.
                    bones[b] = Bone(bones[b], root.transform);
                    if (bones[b] != null) lowest = Mathf.Min(lowest, bones[b].position.y);
                }
                var copy = Part(real, root.transform).AddComponent<SkinnedMeshRenderer>();
                copy.sharedMesh = skinned.sharedMesh;
                copy.bones = bones;
                copy.rootBone = Bone(skinned.rootBone, root.transform);
                // Bounds and blend shape weights are copied so the frozen body culls and looks
                // like the real one.
                copy.localBounds = skinned.localBounds;
                copy.quality = skinned.quality;
                for (var s = 0; s < skinned.sharedMesh.blendShapeCount; s++)
                    copy.SetBlendShapeWeight(s, skinned.GetBlendShapeWeight(s));
                Coat(real, copy);
                parts++;
            }
            else if (real is MeshRenderer)
            {
                var filter = real.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null) continue;
                var part = Part(real, root.transform);
                part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                Coat(real, part.AddComponent<MeshRenderer>());
                parts++;
            }
        }
        _boneMap.Clear();

        if (parts == 0)
        {
            Destroy(root);
            return;
        }

        var id = one.refs.view.ViewID;
        if (_molds.TryGetValue(id, out var old) && old.Root != null) Destroy(old.Root);

        // Normally the ground under the player; if that is over 3 m from the centre, the lowest
        // bone minus 6 cm is used. Bottom is stored relative to the centre, e.g. ground 0.9 m
        // below gives -0.9.
        var bottom = one.data.groundPos.y;
        if (Mathf.Abs(bottom - center.y) > 3f && !float.IsInfinity(lowest)) bottom = lowest - 0.06f;

        var mold = new Mold
        {
            Id = id,
            Own = one.IsLocal,
            Root = root,
            Bottom = bottom - center.y,
            Born = Time.time,
        };
        EyeSpots(one, root.transform, mold);
        _molds[id] = mold;
    }

    /// <summary>
    /// Each bone is a flat child of root at the real bone's world pose and lossy scale, with no
    /// hierarchy, so the copy holds one pose.
    /// </summary>
    Transform Bone(Transform real, Transform root)
    {
        if (real == null) return null;
        if (_boneMap.TryGetValue(real, out var bone)) return bone;
        bone = new GameObject(real.name).transform;
        bone.SetParent(root, false);
        bone.SetPositionAndRotation(real.position, real.rotation);
        bone.localScale = real.lossyScale;
        _boneMap[real] = bone;
        return bone;
    }

    /// <summary>
    /// A child of root at the real renderer's world pose, on the same layer.
    /// </summary>
    static GameObject Part(Renderer real, Transform root)
    {
        var part = new GameObject(real.name) { layer = real.gameObject.layer };
        part.transform.SetParent(root, false);
        part.transform.SetPositionAndRotation(real.transform.position, real.transform.rotation);
        part.transform.localScale = real.transform.lossyScale;
        return part;
    }

    /// <summary>
    /// Copies materials, shadow, probe and rendering-layer settings, plus any per-renderer property
    /// block, so the copy looks the same.
    /// </summary>
    static void Coat(Renderer from, Renderer to)
    {
        to.sharedMaterials = from.sharedMaterials;
        to.shadowCastingMode = from.shadowCastingMode;
        to.receiveShadows = from.receiveShadows;
        to.lightProbeUsage = from.lightProbeUsage;
        to.reflectionProbeUsage = from.reflectionProbeUsage;
        to.renderingLayerMask = from.renderingLayerMask;
        if (from.HasPropertyBlock())
        {
            var block = new MaterialPropertyBlock();
            from.GetPropertyBlock(block);
            to.SetPropertyBlock(block);
        }
    }

    static void EyeSpots(Character one, Transform root, Mold mold)
    {
        // Uses the two eye renderers when they are 3 to 50 cm apart, ordered by local x. Otherwise
        // the eyes go 8 cm above and 25 cm ahead of the head, 12 cm apart.
        var eyes = one.refs.customization.refs.EyeRenderers;
        if (eyes != null && eyes.Length >= 2 && eyes[0] != null && eyes[1] != null)
        {
            var first = root.InverseTransformPoint(eyes[0].bounds.center);
            var second = root.InverseTransformPoint(eyes[1].bounds.center);
            var apart = Vector3.Distance(first, second);
            if (apart > 0.03f && apart < 0.5f)
            {
                mold.EyeL = first.x < second.x ? first : second;
                mold.EyeR = first.x < second.x ? second : first;
                return;
            }
        }

        var middle = (one.refs.head != null ? root.InverseTransformPoint(one.refs.head.transform.position) : Vector3.up * 0.6f) +
                     new Vector3(0f, 0.08f, 0.25f);
        mold.EyeL = middle - Vector3.right * WatchEyeGap * 0.5f;
        mold.EyeR = middle + Vector3.right * WatchEyeGap * 0.5f;
    }

    /// <summary>
    /// Only free copies count. With copies of others present, one is taken at random unless the own
    /// copy exists and the 75% roll fails; otherwise the own copy, or null.
    /// </summary>
    Mold Pick()
    {
        _moldPick.Clear();
        Mold own = null;
        foreach (var mold in _molds.Values)
        {
            if (mold.Root == null || mold.Busy) continue;
            if (mold.Own) own = mold;
            else _moldPick.Add(mold);
        }
        if (_moldPick.Count > 0 && (own == null || UnityEngine.Random.value < MoldOthers))
            return _moldPick[UnityEngine.Random.Range(0, _moldPick.Count)];
        return own;
    }

    /// <summary>Stands a free copy somewhere out of view, out of the light
    /// and with a clear line to the player.</summary>
    bool Summon(Character me, Transform cam)
    {
        var mold = Pick();
        if (mold == null) return false;

        var head = me.Center + Vector3.up * 0.4f;
        var look = cam.forward;
        look.y = 0f;
        int mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
        // Eye height above the feet, at least 0.8 m.
        var eyeHeight = Mathf.Max(0.8f, Mathf.Max(mold.EyeL.y, mold.EyeR.y) - mold.Bottom);

        for (var tries = 0; tries < 12; tries++)
        {
            var dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
            if (look.sqrMagnitude > 0.001f && Vector3.Angle(look, dir) < WatchHidden) continue;

            // Casts down 20 m from 6 m above a point 20 to 34 m out. It needs a surface with
            // normal y of at least 0.7 (about 46° slope at most) within 12 m of head height.
            if (!Physics.Raycast(head + dir * UnityEngine.Random.Range(WatchNear, WatchFar) + Vector3.up * 6f, Vector3.down,
                    out var hit, 20f, mask, QueryTriggerInteraction.Ignore) ||
                hit.normal.y < 0.7f || Mathf.Abs(hit.point.y - head.y) > 12f)
                continue;

            var feet = hit.point;
            var eyes = feet + Vector3.up * eyeHeight;
            var chest = feet + Vector3.up * eyeHeight * 0.6f;
            // Rejected near shelter, when torch-lit at the chest, with terrain between head and
            // eyes, or when the chest would sit inside terrain.
            if (Sheltered(feet, ShelterMargin) || FinalAscentTorches.LitBy(chest, out _) ||
                Physics.Linecast(head, eyes, mask, QueryTriggerInteraction.Ignore) ||
                Physics.CheckSphere(chest, 0.3f, mask, QueryTriggerInteraction.Ignore))
                continue;

            var watcher = new Watcher
            {
                Mold = mold,
                Feet = feet,
                NextBlink = UnityEngine.Random.Range(2f, 6f),
            };
            // Marked busy so cleanup and Pick leave it alone, then shown, given eyes and turned to
            // the player.
            mold.Busy = true;
            mold.Root.SetActive(true);
            _watcher = watcher;
            WatchEyes(watcher);
            Place(watcher, head, 0f, 0f);
            Plugin.Log.LogInfo(Tag + " Blackout: a fake scout (" + (mold.Own ? "own" : "other") + " pose) watches from " +
                               string.Format("{0:0} m.", Vector3.Distance(feet, head)));
            return true;
        }
        return false;
    }

    void Drive(Character me, Transform cam, float dt)
    {
        var watcher = _watcher;
        var mold = watcher.Mold;
        if (mold.Root == null)
        {
            WatchDrop();
            return;
        }

        watcher.Age += dt;
        var head = me.Center + Vector3.up * 0.4f;
        // Eyes and chest are worked out in world space each frame from the copy's pose.
        var eyes = mold.Root.transform.TransformPoint((mold.EyeL + mold.EyeR) * 0.5f);
        var chest = Vector3.Lerp(watcher.Feet, eyes, 0.6f);

        if (!watcher.Running)
        {
            // Light on eyes or chest adds up while it lasts. Unlit after at least 1 s, the watcher
            // runs; unlit before 1 s, the count resets. E.g. lit 1.8 s then dark runs, lit 0.6 s
            // then dark calms.
            if (OwnBeam(eyes) || OwnBeam(chest))
            {
                watcher.Lit += dt;
                if (watcher.Lit >= WatchPoof)
                {
                    Vanish(chest, true, "lit away");
                    return;
                }
            }
            else if (watcher.Lit >= WatchProvoke)
            {
                watcher.Running = true;
                // The run starts in this same frame, with a voice at the chest pitched up 1.05 to
                // 1.3.
                if (Monsters.Count > 0) PlayAt(Voice(), chest, 1f, UnityEngine.Random.Range(1.05f, 1.3f));
                Plugin.Log.LogInfo(string.Format("{0} Blackout: the fake scout was lit {1:0.0} s and left in the dark - it runs.",
                    Tag, watcher.Lit));
            }
            else
            {
                watcher.Lit = 0f;
            }

            if (!watcher.Running)
            {
                if (Vector3.Distance(head, chest) < WatchTooClose)
                {
                    Vanish(chest, true, "approached");
                    return;
                }
                // Old watchers leave without a cloud only while out of view.
                if (watcher.Age > WatchLife && Vector3.Angle(cam.forward, chest - cam.position) > 60f)
                {
                    Vanish(chest, false, "left unseen");
                    return;
                }
                Place(watcher, head, 0f, 0f);
                WatchDress(watcher, cam, dt);
                return;
            }
        }

        watcher.Ran += dt;
        var toward = head - watcher.Feet;
        toward.y = 0f;
        var distance = toward.magnitude;
        var eyeHeight = Mathf.Max(mold.EyeL.y, mold.EyeR.y) - mold.Bottom;
        // A strike needs 1.4 m of level distance and the player's head within 3 m of the copy's
        // eye height.
        if (distance <= RunReach && Mathf.Abs(head.y - (watcher.Feet.y + eyeHeight)) < 3f)
        {
            Strike(chest);
            return;
        }
        if (watcher.Ran > RunMax)
        {
            Vanish(chest, true, "ran out");
            return;
        }

        // Moves level toward the player, capped at 9 m/s and the remaining distance.
        var next = watcher.Feet + toward / Mathf.Max(distance, 0.01f) * Mathf.Min(distance, RunSpeed * dt);
        int mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
        // Snaps to ground within reach below; over a gap it eases toward the player's height.
        if (Physics.Raycast(next + Vector3.up * 2.5f, Vector3.down, out var ground, 6f, mask, QueryTriggerInteraction.Ignore))
            next.y = ground.point.y;
        else
            next.y = Mathf.MoveTowards(watcher.Feet.y, head.y - eyeHeight, RunSpeed * dt);

        // Running into shelter makes it vanish with a cloud.
        if (Sheltered(next, 0f))
        {
            Vanish(chest, true, "hit the shelter");
            return;
        }

        watcher.Feet = next;
        // Leans 12° forward and hops up to 15 cm, repeating about every 0.24 s.
        Place(watcher, head, 12f, Mathf.Abs(Mathf.Sin(watcher.Ran * 13f)) * 0.15f);
        WatchDress(watcher, cam, dt);
    }

    /// <summary>
    /// Yaws to face the player on the level, then pitches by lean. Subtracting Bottom raises the
    /// root so the feet touch the ground, with 3 cm of sink.
    /// </summary>
    static void Place(Watcher one, Vector3 head, float lean, float hop)
    {
        var root = one.Mold.Root.transform;
        var toward = head - one.Feet;
        toward.y = 0f;
        var facing = toward.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(toward) : root.rotation;
        root.rotation = facing * Quaternion.Euler(lean, 0f, 0f);
        root.position = one.Feet + Vector3.up * (hop - one.Mold.Bottom - 0.03f);
    }

    /// <summary>Inside the local torch's cone with nothing in between.</summary>
    static bool OwnBeam(Vector3 point)
    {
        // Reads the local torch's origin, direction, range and cone. A point is in the beam if
        // within range, inside the cone (dot compared with cone.x) and not behind terrain.
        if (!FinalAscentTorches.Seen(out var from, out var dir, out var range, out var cone, out _)) return false;
        var toward = point - from;
        var distance = toward.magnitude;
        if (distance > range || distance < 0.01f || Vector3.Dot(dir, toward / distance) < cone.x) return false;
        return !Physics.Linecast(from, point, HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap),
            QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Stinger, a voice 1 m in front of the camera, then the copy vanishes with a cloud; a strike
    /// adds no drowsiness.
    /// </summary>
    void Strike(Vector3 chest)
    {
        Sting(1f);
        var cam = MainCamera.instance != null ? MainCamera.instance.transform : null;
        if (cam != null && Monsters.Count > 0)
            PlayAt(Voice(), cam.position + cam.forward, 1f, UnityEngine.Random.Range(0.9f, 1.15f));
        Vanish(chest, true, "reached the player");
    }

    void Vanish(Vector3 at, bool cloud, string why)
    {
        if (cloud) Poof(at);
        WatchDrop();
        Plugin.Log.LogInfo(Tag + " Blackout: the fake scout is gone (" + why + ").");
    }

    /// <summary>
    /// Frees the copy and backdates Born by 30 s, so the next sampling may rebake that player at
    /// once; the copy is hidden, not destroyed.
    /// </summary>
    void WatchDrop()
    {
        if (_watcher == null) return;
        if (_watcher.Eyes != null) Destroy(_watcher.Eyes);
        var mold = _watcher.Mold;
        mold.Busy = false;
        mold.Born = -30f;
        if (mold.Root != null) mold.Root.SetActive(false);
        _watcher = null;
    }

    /// <summary>
    /// Borrows the local character's poof effect, tints it dark, removes it after 4 s and plays the
    /// poof sounds at the spot.
    /// </summary>
    static void Poof(Vector3 at)
    {
        var me = Character.localCharacter;
        if (me == null || me.refs == null || me.refs.poof == null) return;

        var burst = Instantiate(me.refs.poof, at, Quaternion.identity);
        var main = burst.main;
        main.startColor = WatchPoofInk;
        burst.Play(true);
        Destroy(burst.gameObject, 4f);

        if (me.poofSFX != null)
            for (var i = 0; i < me.poofSFX.Length; i++)
                if (me.poofSFX[i] != null) me.poofSFX[i].Play(at);
    }

    /// <summary>
    /// Eyes are children of this object rather than of the copy, and Spot places them in world
    /// space each frame, so their offsets start at 0.
    /// </summary>
    void WatchEyes(Watcher one)
    {
        if (!EyeLook()) return;
        one.Eyes = new GameObject("FA_BlackoutScoutEyes");
        one.Eyes.transform.SetParent(transform, false);
        one.Left = Eye(one.Eyes.transform, 0f);
        one.Right = Eye(one.Eyes.transform, 0f);
        one.Skins = new[] { one.Left.GetComponent<Renderer>(), one.Right.GetComponent<Renderer>() };
    }

    /// <summary>
    /// Blinks every 2.5 to 7 s and glows at 1.6 times the light gain, reusing the shared property
    /// block.
    /// </summary>
    void WatchDress(Watcher one, Transform cam, float dt)
    {
        if (one.Eyes == null) return;
        var root = one.Mold.Root.transform;

        one.NextBlink -= dt;
        if (one.NextBlink <= 0f)
        {
            one.NextBlink = UnityEngine.Random.Range(2.5f, 7f);
            one.Blink = 0.14f;
        }
        var open = 1f;
        if (one.Blink > 0f)
        {
            one.Blink -= dt;
            open = 0.1f;
        }

        var size = new Vector3(WatchEyeSize.x, WatchEyeSize.y * open, 1f);
        Spot(one.Left, root.TransformPoint(one.Mold.EyeL), cam, size);
        Spot(one.Right, root.TransformPoint(one.Mold.EyeR), cam, size);

        var glow = WatchGlow * FinalAscentLightKnobs.LightGain;
        _ink.Clear();
        _ink.SetColor(_inkSlot, new Color(WatchInk.r * glow, WatchInk.g * glow, WatchInk.b * glow, 1f));
        foreach (var skin in one.Skins)
            if (skin != null) skin.SetPropertyBlock(_ink);
    }

    static void Spot(Transform dot, Vector3 at, Transform cam, Vector3 size)
    {
        var toward = cam.position - at;
        var distance = toward.magnitude;
        // Pulled 6 cm toward the camera so the head mesh doesn't hide the dot.
        dot.position = distance > 0.01f ? at + toward / distance * 0.06f : at;
        dot.rotation = cam.rotation;
        dot.localScale = size;
    }

    // =====================================================================
    // Data
    // =====================================================================

    sealed class Pair
    {
        internal GameObject Root;
        internal Transform Left;
        internal Transform Right;
        internal Renderer[] Skins;
        internal Color Ink;
        /// <summary>
        /// Visibility from 0 to 1, driving brightness or alpha in Dress.
        /// </summary>
        internal float Shown;
        internal bool Leaving;
        /// <summary>
        /// Seconds for Shown to go from 1 to 0 once leaving.
        /// </summary>
        internal float LeaveFade;
        internal float Blink;
        internal float NextBlink;
        /// <summary>
        /// Seconds until the next terrain line check.
        /// </summary>
        internal float Sight;
    }

    /// <summary>
    /// One frozen copy of a player, kept while that player is around.
    /// </summary>
    sealed class Mold
    {
        internal int Id;
        internal bool Own;
        internal GameObject Root;
        internal Vector3 EyeL;
        internal Vector3 EyeR;
        /// <summary>
        /// Ground offset below the root, usually negative; Place subtracts it to stand the copy on
        /// its feet.
        /// </summary>
        internal float Bottom;
        /// <summary>
        /// Bake time; copies over 30 s old may be rebaked.
        /// </summary>
        internal float Born;
        internal bool Busy;
    }

    /// <summary>
    /// The active fake scout: which copy, where its feet are and its lit, run and blink clocks.
    /// </summary>
    sealed class Watcher
    {
        internal Mold Mold;
        internal Vector3 Feet;
        internal GameObject Eyes;
        internal Transform Left;
        internal Transform Right;
        internal Renderer[] Skins;
        internal float Age;
        /// <summary>
        /// Seconds of continuous own-beam light while standing.
        /// </summary>
        internal float Lit;
        internal bool Running;
        internal float Ran;
        internal float Blink;
        internal float NextBlink;
    }
}
