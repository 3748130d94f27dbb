using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace TrueFinalAscent;

/// <summary>
/// Flash Freeze sounds, built from the game's own cues: the freeze's chill and build and the lock when it sets,
/// glass clinks across the intro, cracks that grow and double up as the ice breaks, and quiet tinkles and snaps
/// while it is frozen. The thaw gets its release sounds, a splash, chips around the climber and drips where
/// marks land. Shatters play the statue's own break sound with a burst of ice splinters.
/// </summary>
internal static class FinalAscentShockFrostAudio
{
    private const string Tag = "[FinalAscent] Flash Freeze:";
    const string Key = "shockfrost";

    static bool _listening;
    static bool _built;

    static GameObject? _home;
    static FinalAscentShockFrostAudioDriver? _driver;

    // two frequency curves: the small impacts - flask taps and clinks - are hot, which is plain on the receiver and easy
    // to mud; the one-shot bells are low and land. One pitch cannot serve both, so each voice carries its own.
    // Chime one-shots pick up a touch of brightness and trim their own base level.
    const float ChillVolume = 1f;
    const float FreezeVolume = 0.90f;
    const float LockVolume = 0.80f;
    const float ClinkVolume = 0.20f;

    // the crack's quiet and loud ends: it turns up as the cracking grows, and late on a second crack stacks onto it.
    private const float CrackQuiet = 0.55f;

    private const float CrackLoud = 1f;

    // the crack placed at the nearest sheet of ice.
    const float SheetCrackVolume = 1f;
    const float SheetReach = 70f;


    private const float CrackDoubleFrom = 0.3f;

    const float TinkleVolume = 0.14f;
    const float SnapVolume = 0.22f;

    const float SplashVolume = 0.40f;
    const float SplashDelay = 0.15f;
    const float WaterVolume = 0.40f;
    const float RainVolume = 0.45f;
    const float WaterAttack = 0.4f;
    const float WaterFade = 2.5f;
    const float WaterMaxSeek = 12f;
    const float TinkleAfterLock = 2.5f;
    const float ShatterVolume = 0.50f;
    const float DripVolume = 0.30f;
    const float DripReach = 30f;
    const float DripGap = 1.2f;
    const float ChipVolume = 0.45f;
    const float ChipNear = 1.5f;
    const float ChipFar = 9f;
    const float ChipDrop = 16f;
    // the climber slipping on sheet ice when the freeze closes around them.
    const float WallSlipVolume = 0.45f;
    /// <summary>
    /// A value of -1 means the water, its fade or the splash is not pending; Tail reads these.
    /// </summary>
    private static float _waterAt = -1f;
    private static float _waterFadeAt = -1f;
    private static float _splashAt = -1f;
    /// <summary>
    /// Set far in the past so the first zone is never held back by DripGap.
    /// </summary>
    private static float _dripSeqAt = -100f;

    static Tone _waterTone;

    static AudioSource[]? _flat;
    static int _flatNext;
    static AudioSource? _sheetVoice;
    static AudioSource? _wallVoice;
    static AudioSource? _water;
    // the quiet ice ticks and the rare long snap, so the ice never sits silent between the cues.
    private static float _tinkleAt;
    private static float _tinkleNote;
    private static float _tinklePan;
    private static float _snapAt;
    private static int _tinkleLeft;

    static float _thawDripAt;

    static AudioSource[]? _dripVoices;
    static int _dripNext;

    private static int _mapScene;

    private static int _scene;
    static float _clinkAt;
    static float _crackAt;
    static int _crackCount;

    /// <summary>
    /// These are parallel lists: a mark and its collider share an index.
    /// </summary>
    static readonly List<FinalAscentFrostSheetMark> Sheets = [];
    static readonly List<Collider> SheetBodies = [];

    static ParticleSystem? _splinters;

    struct Cue
    {
        public float At;
        public Vector3 Where;
        public float Volume;
    }

    /// <summary>
    /// At most 16 drops can wait at once.
    /// </summary>
    private static readonly Cue[] Cues = new Cue[16];
    private static int _cueCount;

    private static int _warmAt;

    private static readonly List<AudioClip> WarmClips = [];

    struct Tone
    {
        public AudioClip? Clip;
        public float Pitch;
        public float Gain;
    }

    static SFX_Instance? _break;
    static bool _breakLooked;
    static Tone _chill;
    static Tone _freeze;
    static Tone _lock;
    static Tone[]? _clinks;
    static Tone[]? _tinkles;

    static Tone[]? _cracks;

    static Tone[]? _drips;

    static Tone[]? _release;

    static Tone[]? _wallSlip;

    static Tone _splash;

    internal static void Listen()
    {
        // Subscribes only once, however often it is called.
        if (_listening) return;
        _listening = true;
        FinalAscentShockFrost.PhaseChanged += OnPhase;
        FinalAscentShockFrost.ItemShattered += OnShatter;
        FinalAscentShockFrost.ZoneAdded += OnZone;
        // True builds the voices and clips and queues the warm-up ahead of the freeze; false drops
        // the queue.
        FinalAscentShockFrost.Preparing += on =>
        {
            if (on)
            {
                Ensure();
                MapClips();
                QueueWarm();
                return;
            }

            StopWarm();
        };
    }

    private static bool Muted => FinalAscentWeatherApi.Muted(Key);


    private static bool _warmBreak;

    private static bool _warmShards;

    private const float WarmCalm = 0.03f;

    /// <summary>
    /// True while the water bed or the splash is still due.
    /// </summary>
    private static bool Tail => _waterAt >= 0f || _splashAt >= 0f;

    private static bool Warming => _warmAt < WarmClips.Count || _warmBreak || _warmShards;

    // lets go of the map's pool when we let go of it - otherwise it hangs around for as long as the game does,
    // unused, once this mutator has been and gone.
    private static void StopWarm()
    {
        WarmClips.Clear();
        _warmAt = 0;
        _warmBreak = false;
        _warmShards = false;
    }

    private static void QueueWarm()
    {
        WarmClips.Clear();
        _warmAt = 0;
        Queue(_chill);
        Queue(_freeze);
        Queue(_lock);
        Queue(_clinks);
        Queue(_tinkles);
        Queue(_cracks);
        Queue(_release);
        Queue(_splash);
        Queue(_drips);
        Queue(_wallSlip);
        // The break lookup needs a step only when no lookup has run yet, and the splinters only
        // when they are not yet built.
        _warmBreak = !_breakLooked;
        _warmShards = _splinters == null;
        // The driver runs Tick, and Tick runs WarmStep.
        if (Warming && _driver != null) _driver.enabled = true;
    }

    private static void Queue(Tone[]? all)
    {
        if (all == null) return;
        for (var i = 0; i < all.Length; i++) Queue(all[i]);
    }

    private static void Queue(Tone tone)
    {
        var clip = tone.Clip;
        // Streaming clips, clips already loading or loaded, and repeats are left out. Clinks and
        // tinkles share two flask takes, and each is queued once.
        if (clip == null || clip.loadType == AudioClipLoadType.Streaming
            || clip.loadState != AudioDataLoadState.Unloaded || WarmClips.Contains(clip)) return;
        WarmClips.Add(clip);
    }

    // the warm-up, one step per calm frame: the clips first, then the break sound's lookup and the splinter system,
    // so none of it stalls the first shatter.
    private static void WarmStep()
    {
        // A step runs only on every third frame, when the last frame took under 30 ms and the
        // scene scan has budget to spare, so loading never lands on a frame that is already slow.
        if (!(Warming && Time.frameCount % 3 == 1 && !(Time.unscaledDeltaTime >= WarmCalm) && FinalAscentSceneScan.Spare))
            return;
        // Clips that began loading since they were queued are skipped without spending the step;
        // the first real load ends the step.
        while (_warmAt < WarmClips.Count)
        {
            var clip = WarmClips[_warmAt++];
            if (clip == null || clip.loadState != AudioDataLoadState.Unloaded)
                continue;
            try { clip.LoadAudioData(); }
            catch (Exception)
            {
                // a decode that throws is that track's sample-rate problem, not a reason to stop warming the rest.
            }

            FinalAscentSceneScan.Took();
            return;
        }

        // This runs only once the clip queue is empty. The break clips it adds sit past the
        // cursor, so Warming stays true and later steps load them.
        if (_warmBreak)
        {
            _warmBreak = false;
            var looked = _breakLooked;
            var brk = Break();
            // The budget is charged only when this step did the lookup itself, not when a shatter
            // did it earlier.
            if (!looked) FinalAscentSceneScan.Took();
            if (brk != null && brk.clips != null)
                for (var i = 0; i < brk.clips.Length; i++)
                {
                    var c = brk.clips[i];
                    if (c != null && c.loadType != AudioClipLoadType.Streaming
                        && c.loadState == AudioDataLoadState.Unloaded) WarmClips.Add(c);
                }

            return;
        }

        if (!_warmShards) return;
        _warmShards = false;
        // The splinter system needs the home object and the local character, whose footstep player
        // supplies the ice material.
        if (_splinters == null && _home != null && Character.localCharacter != null)
        {
            _splinters = SplinterSystem();
            FinalAscentSceneScan.Took();
        }
    }

    private static void OnPhase(FrostPhase from, FrostPhase to)
    {
        if (from == FrostPhase.Off && to != FrostPhase.Off)
        {
            Ensure();
            MapClips();
            // This records the freeze's scene, which is later compared to tell whether the player
            // has left the map.
            _scene = (int)SceneManager.GetActiveScene().handle;
            _clinkAt = _crackAt = 0f;
            _crackCount = 0;
            _tinkleAt = 0f;
            _tinkleLeft = 0;
            _snapAt = 0f;
            // Ensure has just created the driver, so it is not null here.
            _driver!.enabled = true;
            // A late joiner hears no intro one-shots.
            if (to == FrostPhase.Intro && !FinalAscentShockFrost.LateJoin && !Muted)
            {
                // one shot: the chill and the building freeze together.
                Play2D(_chill, ChillVolume, 1f, 0f);
                Play2D(_freeze, FreezeVolume, 1f, 0f);
            }
        }

        if (from == FrostPhase.Intro && to == FrostPhase.Frozen && !FinalAscentShockFrost.LateJoin && !Muted)
        {
            Play2D(_lock, LockVolume, 1f, 0f);
            // The chill plays again under the lock at volume 0.6 (0.8 × 0.75) and pitch 0.9 ×
            // 1.05, about 0.95.
            Play2D(_chill, LockVolume * 0.75f, FreezeVolume, 0f);
            // Tinkles start 2.5 s after the lock.
            _tinkleAt = Time.time + TinkleAfterLock;
        }

        if (_driver == null) return;
        var inMap = SceneManager.GetActiveScene().handle == (SceneHandle)_scene;
        if (to == FrostPhase.Thaw && inMap && !Muted)
            BeginThaw(from != FrostPhase.Off);
        if (to == FrostPhase.Cracking) TakeSheets();
        if (to == FrostPhase.Off)
        {
            Sheets.Clear();
            SheetBodies.Clear();
            StopWarm();
            _cueCount = 0;
            // Inside the map, sounds already started are left to finish; only leaving the map cuts
            // them.
            if (!inMap) Hush();
        }
    }

    // the thaw begins: its release sounds at once, and a splash of water a moment later.
    private static void BeginThaw(bool release)
    {
        if (!release) return;
        for (var k = 0; k < _release!.Length; k++) Play2D(_release[k], 1f, 1f, 0f);
        // Meltwater plays the splash from Tick once this time passes.
        _splashAt = Time.time + SplashDelay;
        _waterAt = Time.time;
        _waterFadeAt = -1f;
    }

    // item shatters reported by the freeze.
    private static void OnShatter(Vector3 at, ushort itemId) => Shatter(at);

    // the break: the statue's own break sound at the ice, with our splinter burst riding it;
    // our own crack where that sound is missing.
    internal static void Shatter(Vector3 at)
    {
        Ensure();
        Splinter(at);
        // Splinters still show when muted; only the sound is dropped.
        if (Muted) return;
        var brk = Break();
        if (brk != null && SFX_Player.instance != null)
            SFX_Player.instance.PlaySFX(brk, at, null, null, ShatterVolume, false);
        else
            PlayAt(_sheetVoice, Pick(_cracks), at, 0.5f, Random.Range(1.05f, DripGap));
    }

    // a climber sliding against the ice - the mark that is doing the sliding, so the sound carries the burst it came from.
    internal static void WallSlip(Vector3 at)
    {
        Ensure();
        if (Muted) return;
        PlayAt(_wallVoice, Pick(_wallSlip), at, WallSlipVolume, Random.Range(0.95f, 1.10f));
    }

    // the blocks' own knocks. share: how far through the climber's run the mark heard them.
    internal static void Knock(Vector3 at, float share)
    {
        Ensure();
        if (Muted) return;
        // At share 0.5 the volume is 0.775 and the pitch is 0.795–0.925 before the tone's own
        // pitch.
        share = Mathf.Clamp01(share);
        PlayAt(_sheetVoice, Pick(_cracks), at, SheetCrackVolume * Mathf.Lerp(CrackQuiet, CrackLoud, share),
            Random.Range(0.72f, 0.85f) + (SplashDelay * share));
    }

    // any mark going around the map is somewhere it just cracked - a drip, then more.
    private static void OnZone(Vector4 zone)
    {
        // This runs only while the freeze is on and unmuted, with at most one drip sequence per
        // 1.2 s.
        if (!FinalAscentShockFrost.On || Muted || Time.time - _dripSeqAt < DripGap) return;
        if (!Ear(out var ear)) return;
        var centre = new Vector3(zone.x, zone.y, zone.z);
        // w is taken as the zone's radius, with its sign dropped.
        var span = Mathf.Abs(zone.w);
        // Distance is measured to the zone's edge, so a wide zone is heard from farther off.
        // Beyond 30 m past the edge nothing is queued.
        if (Vector3.Distance(ear, centre) - span > DripReach) return;
        Ensure();
        // only once per gap - a lively map must not turn into a drip machine.
        _dripSeqAt = Time.time;
        // This queues two to four drops. Drops that would overflow the 16 cues are discarded.
        var seq = Random.Range(2, 5);
        for (var i = 0; i < seq && _cueCount < Cues.Length; i++)
        {
            // Each drop sits 0.7–1 of the radius from the centre, from 0.3 m below to 0.6 m above
            // it, and falls due 0.15–2.5 s from now.
            var jitter = Random.insideUnitCircle.normalized * span * Random.Range(0.7f, 1f);
            Cues[_cueCount++] = new Cue
            {
                At = Time.time + Random.Range(SplashDelay, 2.5f),
                Where = centre + new Vector3(jitter.x, Random.Range(-0.3f, 0.6f), jitter.y),
                Volume = DripVolume * Random.Range(0.6f, 1f)
            };
        }

        _driver!.enabled = true;
    }

    // ticked by the driver: the cue for its phases and the water tail, kept apart so one can end while the other plays on.
    internal static void Tick()
    {
        var phase = FinalAscentShockFrost.Phase;
        var now = Time.time;
        // This reads as muted, or else a water tail still pending while the active scene is no
        // longer the one the freeze began in.
        if (Muted || Tail && SceneManager.GetActiveScene().handle != (SceneHandle)_scene)
        {
            _cueCount = 0;
            Hush();
        }
        else
        {
            if (phase == FrostPhase.Intro && !FinalAscentShockFrost.LateJoin) Clinks(now);
            else if (phase == FrostPhase.Cracking) Cracks(now);
            else if (phase == FrostPhase.Frozen) Ambience(now);
            else if (phase == FrostPhase.Thaw) ThawChips(now);
            Drips(now);
            Meltwater(now);
        }

        // Warming goes on even while muted or off the map.
        WarmStep();

        // The driver switches itself off only when nothing is left to do. OnPhase, OnZone and
        // QueueWarm switch it back on.
        if (phase == FrostPhase.Off && _cueCount == 0 && !Tail && !Warming) _driver!.enabled = false;
    }

    // the splash when it is due, and the water bed: faded in, faded out once the thaw is over or has run a while.
    private static void Meltwater(float now)
    {
        if (_splashAt >= 0f && now >= _splashAt)
        {
            _splashAt = -1f;
            Play2D(_splash, SplashVolume, 1f, 0f);
        }

        if (_waterAt < 0f) return;
        // The bed starts fading once the phase leaves Thaw or 3 s after it began, whichever comes
        // first.
        if (_waterFadeAt < 0f && (FinalAscentShockFrost.Phase != FrostPhase.Thaw || now - _waterAt >= 3f))
            _waterFadeAt = now;
        // The fade is linear over WaterFade, so 1.25 s into it the level is 0.5.
        var fade = _waterFadeAt < 0f ? 1f : 1f - ((now - _waterFadeAt) / WaterFade);
        var clip = _waterTone.Clip;
        if (fade <= 0f || clip == null || _water == null)
        {
            StopWater();
            return;
        }

        // Volume is attack ramp times fade times gain. At 0.2 s in, unfaded, with the waterfall's
        // 0.40 gain, that gives 0.5 × 1 × 0.40 = 0.2.
        _water.volume = Mathf.Clamp01((now - _waterAt) / WaterAttack) * fade * _waterTone.Gain;
        if (_water.isPlaying) return;
        _water.clip = clip;
        _water.pitch = _waterTone.Pitch;
        // Playback starts at a random point, at most 12 s in and never past 90% of the clip. An 8
        // s clip starts somewhere in its first 7.2 s.
        _water.time = Random.Range(0f, Mathf.Min(WaterMaxSeek, clip.length * 0.9f));
        _water.Play();
    }

    private static void StopWater()
    {
        _waterAt = -1f;
        _waterFadeAt = -1f;
        if (_water != null && _water.isPlaying) _water.Stop();
    }

    // the frozen hour: a tinkle, a snap, nothing in particular.
    private static void Ambience(float now)
    {
        // A new burst starts only after the last one has played all its notes. The next burst
        // comes 0.9–2.8 s on, with 2–5 notes and one pan for the whole burst.
        if (_tinkleLeft == 0 && now >= _tinkleAt)
        {
            _tinkleAt = now + Random.Range(FreezeVolume, 2.8f);
            _tinkleLeft = Random.Range(2, 6);
            _tinklePan = Random.Range(-0.85f, 0.85f);
            _tinkleNote = now;
        }

        if (_tinkleLeft > 0 && now >= _tinkleNote)
        {
            _tinkleLeft--;
            _tinkleNote = now + Random.Range(0.05f, 0.16f);
            // Each note strays up to 0.15 from the burst's pan, clamped to the stereo range.
            Play2D(Pick(_tinkles), TinkleVolume * Random.Range(0.45f, 1f), Random.Range(0.92f, 1.12f),
                Mathf.Clamp(_tinklePan + Random.Range(-0.15f, 0.15f), -1f, 1f));
        }

        if (now < _snapAt) return;
        // _snapAt is 0 when the freeze starts, so the first pass only schedules. The first snap
        // comes 5–12 s later.
        var first = _snapAt <= 0f;
        _snapAt = now + Random.Range(5f, 12f);
        if (!first)
            Play2D(Pick(_cracks), SnapVolume * Random.Range(0.6f, 1f), Random.Range(0.85f, 1.10f),
                Random.Range(-0.9f, FreezeVolume));
    }

    // the map half of one pass per water step: glass chips fall onto the ground around the climber, so the thaw
    // carries its own cast-off sound across the whole map and not only at the ice that is cracking right now.
    private static void ThawChips(float now)
    {
        if (now < _thawDripAt) return;
        // Chips fall every 0.06–0.2 s while thawing.
        _thawDripAt = now + Random.Range(0.06f, ClinkVolume);
        // Sixty percent are tinkles and forty percent cracks, each at 1.05–1.35 times the tone's
        // own pitch.
        Play2D(Random.value < 0.6f ? Pick(_tinkles) : Pick(_cracks), ChipVolume * Random.Range(0.5f, 1f),
            Random.Range(1.05f, 1.35f), Random.Range(-0.8f, LockVolume));
        if (!Ear(out var ear)) return;
        var side = Random.insideUnitCircle.normalized * Random.Range(ChipNear, ChipFar);
        // The ray starts 8 m above ear height and 1.5–9 m out to the side, then reaches 16 m down,
        // so it finds ground down to 8 m below the ear.
        var high = ear + new Vector3(side.x, 8f, side.y);
        var hit = HelperFunctions.LineCheck(high, high + (Vector3.down * ChipDrop), HelperFunctions.LayerType.TerrainMap,
            0f, QueryTriggerInteraction.Ignore);
        // The spot is lifted 5 cm off the surface along its normal so the chips start above it.
        if (hit.transform != null) Chips(hit.point + (hit.normal * 0.05f));
    }

    // glass on the ground: clinks across the window, the last one rising out of them as the cue becomes a freeze.
    private static void Clinks(float now)
    {
        if (now < _clinkAt) return;
        var s = FinalAscentShockFrost.Since;
        var t = Mathf.Clamp01(s / 6f);
        // the curve of glass coming back onto the ground: thinner through the middle, closing up at the end,
        // and not the same edge of it every time.
        var density = Mathf.Sin(Mathf.PI * Mathf.Clamp(t, 0.05f, 0.95f));
        // The gap before the next clink is about 0.30 s at the ends and 0.06 s at the peak, each
        // times 0.6–1.4.
        _clinkAt = now + Mathf.Lerp(0.35f, 0.06f, density) * Random.Range(0.6f, 1.4f);
        // Volume runs 0.1–0.2 with density before jitter. Pitch climbs by up to 0.06 across the
        // six seconds.
        Play2D(Pick(_clinks),
            ClinkVolume * Mathf.Lerp(0.5f, 1f, density) * Random.Range(0.6f, 1f),
            Random.Range(0.94f, 1.08f) + (t * 0.06f), Random.Range(-0.8f, LockVolume));
    }

    // the ice in progress: cracks at a rate that rises over the cue, and every second one also lands on the nearest
    // mark, louder as the cracking grows.
    private static void Cracks(float now)
    {
        if (now < _crackAt) return;
        var grow = FinalAscentShockFrost.Crack01;
        // This is the gap between cracks. It is 1.1 s at grow 0, about 1.0 s at grow 0.25
        // (0.25^1.5 = 0.125) and 0.3 s at grow 1, each times 0.6–1.4.
        _crackAt = now + Mathf.Lerp(1.10f, 0.30f, Mathf.Pow(grow, ChipNear)) * Random.Range(0.60f, 1.40f);
        var pick = Pick(_cracks);
        var volume = Mathf.Lerp(CrackQuiet, CrackLoud, grow) * Random.Range(0.90f, 1f);
        var pitch = Random.Range(0.85f, 1.15f);
        var pan = Random.Range(-0.8f, LockVolume);
        Play2D(pick, volume, pitch, pan);
        // late on we are not alone any more: heavier freezes put a second crack on every strike - same take, a
        // touch lower and nearer the middle - so it thickens the way cracking ice really does.
        if (grow >= CrackDoubleFrom) Play2D(pick, volume, pitch * 0.985f, pan * LockVolume);
        // The counter is incremented before the test, so the 2nd, 4th and 6th crack also land on
        // the nearest sheet.
        if (++_crackCount % 2 != 0) return;
        if (!Ear(out var at) || !NearestSheet(at, out var spot)) return;
        PlayAt(_sheetVoice, Pick(_cracks), spot, SheetCrackVolume * Mathf.Lerp(0.5f, 1f, grow),
            Random.Range(0.7f, 0.95f));
    }

    // glass drops, played as their time comes, round the drip voices in turn.
    private static void Drips(float now)
    {
        // The loop walks backwards because a fired cue is replaced by the last one. That cue came
        // from a higher index that was already checked, so none is skipped or played twice.
        for (var i = _cueCount - 1; i >= 0; i--)
            if (Cues[i].At <= now)
            {
                // Each drop takes the next of the three drip voices in turn.
                var voice = _dripVoices![_dripNext];
                _dripNext = (_dripNext + 1) % _dripVoices.Length;
                PlayAt(voice, Pick(_drips), Cues[i].Where, Cues[i].Volume, Random.Range(0.85f, DripGap));
                Cues[i] = Cues[--_cueCount];
            }
    }

    private static void Ensure()
    {
        // The clip sets are built only once. The voice object is rebuilt whenever it has been
        // destroyed.
        if (!_built)
        {
            _built = true;
            Build();
        }

        if (_home != null) return;
        _home = new GameObject("FA_ShockFrostAudio");
        // The voices survive scene loads; the map's own clips are refreshed per scene by MapClips.
        Object.DontDestroyOnLoad(_home);
        _driver = _home.AddComponent<FinalAscentShockFrostAudioDriver>();
        _flat = new AudioSource[8];
        // Eight 2D voices carry the flat cues, while the sheet, wall and drip voices are fully 3D.
        for (var i = 0; i < _flat.Length; i++) _flat[i] = Voice("Flat", 0f);
        _sheetVoice = Voice("Sheet", 1f);
        _wallVoice = Voice("Wall", 1f);
        _water = Voice("Water", 0f);
        // This is the only looping voice; Voice turns looping off for all the others.
        _water.loop = true;
        _dripVoices = new AudioSource[3];
        for (var i = 0; i < _dripVoices.Length; i++)
        {
            var v = Voice("Drip", 1f);
            // Drip voices roll off between 2 m and DripReach, the same 30 m that OnZone uses.
            v.minDistance = 2f;
            v.maxDistance = DripReach;
            _dripVoices[i] = v;
        }
    }

    private static AudioSource Voice(string name, float blend)
    {
        var go = new GameObject("FA_ShockFrost" + name);
        go.transform.SetParent(_home!.transform, false);
        var voice = go.AddComponent<AudioSource>();
        voice.playOnAwake = false;
        voice.loop = false;
        voice.spatialBlend = blend;
        voice.rolloffMode = AudioRolloffMode.Logarithmic;
        voice.minDistance = 4f;
        voice.maxDistance = 90f;
        voice.dopplerLevel = 0f;
        // the mod's own game mixer bus, shared with the other weather cues - not the game's master.
        voice.outputAudioMixerGroup = FinalAscentLarder.Bus();
        return voice;
    }

    // any call into these voices is guarded: a voice may be gone or its bus not yet there, and an unguarded call
    // would throw inside the game's sound play and abort the shatter it came from entirely.
    private static void Play2D(Tone tone, float volume, float pitch, float pan)
    {
        if (tone.Clip == null || _flat == null) return;
        // This takes the first idle voice from the cursor on. If all eight are busy, the one at
        // the cursor is cut and reused. The cursor moves by one either way.
        var voice = _flat[_flatNext];
        for (var k = 0; k < _flat.Length; k++)
        {
            var c = _flat[(_flatNext + k) % _flat.Length];
            if (c != null && !c.isPlaying)
            {
                voice = c;
                break;
            }
        }

        _flatNext = (_flatNext + 1) % _flat.Length;
        if (voice == null) return;
        // The bus is fetched again if the voice has none yet.
        if (voice.outputAudioMixerGroup == null) voice.outputAudioMixerGroup = FinalAscentLarder.Bus();
        voice.clip = tone.Clip;
        voice.volume = volume * tone.Gain;
        voice.pitch = pitch * tone.Pitch;
        voice.panStereo = pan;
        voice.Play();
    }

    private static void PlayAt(AudioSource? voice, Tone tone, Vector3 at, float volume, float pitch)
    {
        if (voice == null || tone.Clip == null) return;
        if (voice.outputAudioMixerGroup == null) voice.outputAudioMixerGroup = FinalAscentLarder.Bus();
        voice.transform.position = at;
        voice.pitch = pitch * tone.Pitch;
        voice.PlayOneShot(tone.Clip, volume * tone.Gain);
    }

    private static void Hush()
    {
        if (_flat != null)
            foreach (var voice in _flat)
                if (voice != null && voice.isPlaying)
                    voice.Stop();
        if (_sheetVoice != null && _sheetVoice.isPlaying) _sheetVoice.Stop();
        if (_wallVoice != null && _wallVoice.isPlaying) _wallVoice.Stop();
        StopWater();
        _splashAt = -1f;
        if (_dripVoices != null)
            for (var i = 0; i < _dripVoices.Length; i++)
                if (_dripVoices[i] != null && _dripVoices[i].isPlaying)
                    _dripVoices[i].Stop();
    }

    /// <summary>
    /// An empty or missing set gives a Tone with no clip, which Play2D and PlayAt ignore. The int
    /// Random.Range excludes its upper bound.
    /// </summary>
    static Tone Pick(Tone[]? all) =>
        all == null || all.Length == 0 ? default : all[Random.Range(0, all.Length)];

    private static bool Ear(out Vector3 at)
    {
        // The ear is the game's main camera, else Unity's main camera. With neither, this returns
        // false and the ear sits at the origin.
        var cam = MainCamera.instance != null
            ? MainCamera.instance.transform
            : Camera.main != null
                ? Camera.main.transform
                : null;
        at = cam != null ? cam.position : Vector3.zero;
        return cam != null;
    }

    private static void TakeSheets()
    {
        Sheets.Clear();
        SheetBodies.Clear();
        foreach (var mark in FinalAscentFrostSheetMark.Live)
        {
            if (mark == null) continue;
            Sheets.Add(mark);
            SheetBodies.Add(mark.GetComponent<Collider>());
        }
    }

    // clinks and cracks land on the ice the climber is at - the nearest live mark, judged from the ear: a centre point
    // would snap them onto an edge sheet that is metres away.
    private static bool NearestSheet(Vector3 ear, out Vector3 at)
    {
        at = Vector3.zero;
        // The search starts at SheetReach squared, so a mark 70 m or more from the ear is never
        // chosen.
        var best = 70f * 70f;
        var found = false;
        for (var i = 0; i < Sheets.Count; i++)
        {
            var mark = Sheets[i];
            if (mark == null) continue;
            var body = SheetBodies[i];
            // Sheets and SheetBodies are filled together, so index i is the same mark in both.
            // This uses the closest point on the collider's bounding box, or the mark's position
            // when it has no collider.
            var point = body != null ? body.bounds.ClosestPoint(ear) : mark.transform.position;
            var dist = (point - ear).sqrMagnitude;
            if (dist >= best) continue;
            best = dist;
            at = point;
            found = true;
        }

        return found;
    }

    // the petrified statue's own break sound, looked up once.
    private static SFX_Instance? Break()
    {
        // The flag is set before the lookup, so a failed or throwing lookup is never retried and
        // shatters keep the crack fallback.
        if (_breakLooked) return _break;
        _breakLooked = true;
        try
        {
            var prefab = Resources.Load<GameObject>("PetrifiedScout");
            var peak = prefab != null ? prefab.GetComponent<Peak.PetrifiedScout>() : null;
            _break = peak != null ? peak.breakSFX : null;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"{Tag} statue break sound lookup threw: {e.Message}");
        }

        if (_break == null)
            Plugin.Log.LogWarning(
                $"{Tag} statue break sound not found - shattering uses the own crack.");
        else
            Plugin.Detail($"{Tag} statue break sound '{_break.name}' adopted.");

        return _break;
    }

    // splinters: a burst of ice shards over the breaking ice, falling and settling on what they strike.
    // Pooled in one particle system.
    private static void Splinter(Vector3 at)
    {
        if (_splinters == null)
        {
            _splinters = SplinterSystem();
            if (_splinters == null) return;
        }

        // Each shatter emits 34–49 splinters, since the int Random.Range excludes 50.
        var count = Random.Range(34, 50);
        for (var i = 0; i < count; i++)
        {
            var dir = Random.onUnitSphere;
            // y is remapped to 0.3–1.1, so every splinter leaves upward. The direction is not
            // renormalised, so the speed varies with it too.
            dir.y = (Mathf.Abs(dir.y) * 0.8f) + 0.3f;
            _splinters.Emit(new ParticleSystem.EmitParams
            {
                position = at + (Random.insideUnitSphere * 0.25f),
                velocity = dir * Random.Range(2f, 6.5f),
                startSize = Random.Range(0.22f, 0.62f),
                startLifetime = Random.Range(DripGap, 2.4f),
                rotation3D = new Vector3(Random.Range(0f, 360f), Random.Range(0f, 360f), Random.Range(0f, 360f))
            }, 1);
        }
    }

    // the cast-off glass: shards worked off the melt, kicked a little by it, small, lowest above the ground.
    private static void Chips(Vector3 at)
    {
        if (_splinters == null)
        {
            _splinters = SplinterSystem();
            if (_splinters == null) return;
        }

        // Each landing spot gets 6–12 chips.
        var count = Random.Range(6, 13);
        for (var i = 0; i < count; i++)
        {
            var dir = Random.onUnitSphere;
            // y becomes 0.5–1.2, so chips always lift.
            dir.y = (Mathf.Abs(dir.y) * 0.7f) + 0.5f;
            _splinters.Emit(new ParticleSystem.EmitParams
            {
                position = at + (Random.insideUnitSphere * 0.4f),
                velocity = dir * Random.Range(1.2f, 3.6f),
                startSize = Random.Range(0.07f, 0.22f),
                startLifetime = Random.Range(0.8f, 1.6f),
                rotation3D = new Vector3(Random.Range(0f, 360f), Random.Range(0f, 360f), Random.Range(0f, 360f))
            }, 1);
        }
    }

    private static ParticleSystem? SplinterSystem()
    {
        var mat = IceSkin();
        if (mat == null) return null;
        var go = new GameObject("FA_ShockFrostSplinters");
        go.transform.SetParent(_home!.transform, false);
        var ps = go.AddComponent<ParticleSystem>();
        // The system is stopped and cleared at once, with no emission rate and no shape, so
        // particles come only from Emit calls.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // At most 500 shards live at once, about ten full shatters.
        main.maxParticles = 500;
        main.gravityModifier = 1.0f;
        main.startRotation3D = true;
        var emission = ps.emission;
        emission.rateOverTime = 0f;
        var shape = ps.shape;
        shape.enabled = false;
        var size = ps.sizeOverLifetime;
        size.enabled = true;
        // still shards until a floor takes them, and gone at the end without popping on the way out
        size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
            new Keyframe(0f, 1f), new Keyframe(0.75f, 1f), new Keyframe(1f, 0f)));
        var rot = ps.rotationOverLifetime;
        rot.enabled = true;
        rot.separateAxes = true;
        rot.x = new ParticleSystem.MinMaxCurve(-8f, 8f);
        rot.y = new ParticleSystem.MinMaxCurve(-8f, 8f);
        rot.z = new ParticleSystem.MinMaxCurve(-8f, 8f);
        var col = ps.collision;
        col.enabled = true;
        col.type = ParticleSystemCollisionType.World;
        col.mode = ParticleSystemCollisionMode.Collision3D;
        col.quality = ParticleSystemCollisionQuality.High;
        col.dampen = 0.4f;
        col.bounce = 0.25f;
        // a collision is not a kill - the glass settles on what it struck and stays
        col.lifetimeLoss = 0f;
        var r = go.GetComponent<ParticleSystemRenderer>();
        r.renderMode = ParticleSystemRenderMode.Mesh;
        // There are three fixed shard shapes, and each particle takes one of them.
        r.SetMeshes(new[] { Shard(1), Shard(2), Shard(3) });
        r.alignment = ParticleSystemRenderSpace.World;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = true;
        r.sharedMaterial = mat;
        ps.Play();
        Plugin.Detail($"{Tag} splinters in material '{mat.name}'.");
        return ps;
    }

    // the map's own ice material from the footstep player, or else a pale small URP lit in its place.
    private static Material? IceSkin()
    {
        var character = Character.localCharacter;
        var step = character != null ? character.GetComponentInChildren<FootStepPlayer>(true) : null;
        // Falls back to any footstep player in the scene when the local character has none.
        if (step == null) step = Object.FindAnyObjectByType<FootStepPlayer>();
        if (step != null && step.iceRock != null) return step.iceRock;
        var shader = Shader.Find("Universal Render Pipeline/Lit");
        if (shader == null) return null;
        var m = new Material(shader) { name = "FA_ShockFrostShard" };
        m.SetColor("_BaseColor", new Color(0.72f, 0.88f, 1f));
        m.SetFloat("_Smoothness", FreezeVolume);
        return m;
    }

    // one splinter: a slim double-ended spike, four faces around - different in size, shape and twist from the last.
    private static Mesh Shard(int seed)
    {
        // The seeds are fixed, so each seed makes the same shard every time.
        var rng = new System.Random(seed * 131);
        // The tip sits 0.5–0.7 up and the foot 0.3–0.5 down.
        var top = new Vector3(0f, 0.5f + (ClinkVolume * (float)rng.NextDouble()), 0f);
        var bottom = new Vector3(0f, -0.3f - (ClinkVolume * (float)rng.NextDouble()), 0f);
        var ring = new Vector3[4];
        for (var k = 0; k < 4; k++)
        {
            // The four corners are a quarter turn apart, each pushed on by up to 0.6 rad. They sit
            // 0.12–0.24 from the axis and up to 0.1 above the middle.
            var a = (k * Mathf.PI * 0.5f) + ((float)rng.NextDouble() * 0.6f);
            var r = 0.12f + (0.12f * (float)rng.NextDouble());
            ring[k] = new Vector3(Mathf.Cos(a) * r, (float)rng.NextDouble() * 0.1f, Mathf.Sin(a) * r);
        }

        // Four sides, each with an upper and a lower triangle of three unshared vertices, give 24.
        // Because vertices are not shared, every face gets its own flat normal.
        var v = new Vector3[24];
        var t = new int[24];
        var n = 0;
        for (var k = 0; k < 4; k++)
        {
            var a = ring[k];
            var b = ring[(k + 1) % 4];
            v[n] = top;
            v[n + 1] = b;
            v[n + 2] = a;
            // The lower triangle is wound opposite to the upper one, since it points the other
            // way.
            v[n + 3] = bottom;
            v[n + 4] = a;
            v[n + 5] = b;
            n += 6;
        }

        for (var i = 0; i < t.Length; i++) t[i] = i;
        var mesh = new Mesh
        {
            name = "FA_ShockFrostShard" + seed,
            vertices = v,
            triangles = t
        };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    private static void Build()
    {
        var stinger = "petrify-Stinger";
        _chill = One("Au_DMG_Ice_Light", 1.05f, 1f);
        _freeze = One("petrify-Build", 1.30f, 1f);
        _lock = One(stinger, 1.0f, 1f);
        // glass and little bells stay high - at once played, they sound like what they are.
        _clinks = Set(("Au_Impact_Flask2_1", 1.70f, 1f),
            ("Au_Impact_Flask2_2", 1.80f, 1f),
            ("Au_Impact_Flask2_3", 1.60f, 1f),
            ("Au_Impact_Flask2_4", 1.90f, 1f),
            // and three bell one-shots, pitched up and turned well down under the glass.
            ("bell-OneShot_1", 2.20f, 0.45f),
            ("bell-OneShot_3", 2.40f, 0.45f),
            ("bell-OneShot_5", 2.00f, 0.45f));
        _tinkles = Set(("Au_Impact_Flask3_1", 1.90f, 1f),
            ("Au_Impact_Flask1_3", 2.0f, FreezeVolume),
            ("Au_Impact_Flask1_4", 2.10f, FreezeVolume),
            ("Au_Impact_Flask5_1", 1.80f, FreezeVolume),
            ("Au_Impact_Flask2_2", 1.80f, 1f),
            ("Au_Impact_Flask2_3", 2.0f, 1f),
            ("bell-OneShot_2", 1.30f, 0.40f),
            ("bell-OneShot_4", 1.20f, 0.40f),
            ("bell-OneShot_6", 1.40f, 0.40f));
        _cracks = Set(("Au_WoodSplinter_2", 1.40f, 0.71f),
            ("Au_Stonehit8", 1.50f, 0.80f),
            ("Au_Stonehit5", 1.8f, FreezeVolume),
            ("Au_WoodSplinter_1", 1.6f, 1f),
            ("Au_WoodSplinter_5", 1.50f, 1f),
            ("Au_WoodSplinter_3", 1.7f, 1f));
        // the drips: the game's own water steps, pitched up.
        _drips = Set(("water-Step_1", 1.90f, 1f), ("water-Step_2", 2.10f, 1f), ("water-Step_3", 2.30f, 1f));
        // the two releases that share the start of the thaw.
        _release = Set(("Au_GlassBottleBreak", 0.80f, 0.1f), ("Au_Destroy_Stone2_3", 1.50f, 0.45f));
        // the game's own wall slides, for a climber sliding on the ice.
        _wallSlip = Set(("Au_WallSlide_Bonus1", 1.10f, LockVolume), ("Au_WallSlide_Bonus2", 1.10f, LockVolume),
            ("Au_WallSlide_Bonus3", 1.15f, 0.7f));
        Plugin.Log.LogInfo($"{Tag} game sounds: chill {(_chill.Clip != null ? "ok" : "missing")}, freeze {(_freeze.Clip != null ? "ok" : "missing")}, lock {(_lock.Clip != null ? "ok" : "missing")}, {_clinks.Length} clinks, {_tinkles.Length} tinkles, {_cracks.Length} cracks, {_drips.Length} drips, {_release.Length} release, {_wallSlip.Length} wall slips.");
    }

    // the map's own clips, looked up once per scene: a water loop for under the thaw - the waterfall, or heavy rain
    // where that is missing - and its soft splash.
    private static void MapClips()
    {
        // This runs once per scene handle; a repeat call in the same scene keeps its clips.
        var key = (int)SceneManager.GetActiveScene().handle;
        if (key == _mapScene) return;
        _mapScene = key;
        var a = One("Au_Waterfall_Middle", 1.25f, 0.40f);
        // Falls back to heavy rain when the waterfall clip is missing.
        _waterTone = a.Clip != null ? a : One("Au_Ambience_Rain_Heavy", 1.15f, 0.45f);
        _splash = One("Au_WaterSplash_Soft2", 1f, 1f);
        Plugin.Log.LogInfo(
            $"{Tag} thaw water '{(_waterTone.Clip != null ? _waterTone.Clip.name : "missing")}', splash {(_splash.Clip != null ? "ok" : "missing")}.");
    }

    private static Tone One(string name, float pitch, float gain) =>
        new() { Clip = FinalAscentLarder.Sound(name), Pitch = pitch, Gain = gain };

    private static Tone[] Set(params (string Name, float Pitch, float Gain)[] wanted)
    {
        var all = new List<Tone>(wanted.Length);
        foreach (var (name, pitch, gain) in wanted)
        {
            var tone = One(name, pitch, gain);
            // Missing clips are left out, so a set may be short or empty; Build logs the counts.
            if (tone.Clip != null) all.Add(tone);
        }

        return all.ToArray();
    }
}
