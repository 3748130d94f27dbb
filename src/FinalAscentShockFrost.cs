using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
  /// <summary>The shared state for Flash Freeze: the round's phase, clock,
  /// strength and tier, and the events the other packages listen to.
  ///
  /// The weather trigger starts and stops the round; every other package
  /// reads the gates here or subscribes to the events, so no part must know
  /// about any other. A handler that throws is reported and the others still
  /// run.</summary>
  internal static class FinalAscentShockFrost
  {
    const string Tag = "[FinalAscent] Flash Freeze:";
    internal const string Key = "shockfrost";
    const float WorldFreeze = 1.5f;       // The intro's last seconds, over which the strength rises to full.
    internal const float IntroSeconds = 6f;       // How long the intro lasts.
    internal const float CrackSeconds = 4f;       // How long the crack is in view before the thaw begins.
    internal const float ThawSeconds = 3f;        // A timed thaw drains to nothing over this.
    internal const float HotAfterSeconds = 10f;   // How long the heat still counts after a thaw ends.
    internal const float Step = 0.025f;           // The grid every cold amount rounds to.
    internal const float LateAfter = 2f;          // A first sighting this far into the round is a late join.
    internal const float PrepareTimeout = 10f;    // A preparation with no round after this long is dropped.
    const float Eps = 1e-05f;

    static FrostPhase _phase = FrostPhase.Off;
    static bool _running, _deep;              // _deep: this round is Deep Freeze.
    static int _seq;
    static float _span;
    static double _localStart;
    static bool _sighted, _lateJoin;
    static float _hotUntil = -100f;           // Until when the heat still counts after a thaw.
    static float _since;
    static int _scene;
    static bool _host;
    static float _thawAt;                     // When the thaw began.
    static float _thawLen;                    // How long it runs: three seconds forced, what is left of the span timed, zero for a burst.
    static float _thawFrom;                   // The strength it drains from: the strength reached for a forced thaw, the share of the thaw left for a timed one.
    static float _thawCrack;                  // The crack the thaw shows: full for a timed thaw, none for a forced one.

    static float _strength, _front, _crack;
    static bool _holds, _effective;
    static float _left;
    static FrostTier _tier;

    /// <summary>Set by the silent lead's preparation and cleared when the
    /// round begins, or dropped on a scene change or when no round follows
    /// within ten seconds.</summary>
    static bool _prepared;
    static float _preparedAt;
    static int _prepScene;
    /// <summary>_banked counts the open bank scopes; _bankOwed holds the cold
    /// owed through BankThrough below a whole step.</summary>
    static int _banked;
    static float _bankOwed;

    /// <summary>Ticks the state only while something wants it.</summary>
    static FinalAscentShockFrostClock _clock;

    static bool _wired, _warmThrew, _threw, _trapsThrew;

    /// <summary>Readies the round ahead of its start (the silent lead) and
    /// tells the listeners.</summary>
    internal static void Prepare()
    {
      _prepared = true;
      _preparedAt = Time.time;
      _prepScene = (int)SceneManager.GetActiveScene().handle;
      Wake();
      FinalAscentShockFrostProbe.Start("silent lead");
      Plugin.Log.LogInfo("[FinalAscent] Flash Freeze: preparing (silent lead).");
      Fire(Preparing, true, "Preparing");
    }

    /// <summary>The start that was prepared for was dropped.</summary>
    internal static void Unprepare()
    {
      DropPreparation("start dropped");
    }

    static long _eventTicks;
    static int _depth;

    static void Guarded()
    {
      try { Update(); }
      catch (Exception ex)
      {
        // Only the first failure is logged, so a fault that repeats every frame can't flood the
        // log.
        if (!_threw) { _threw = true; Plugin.Log.LogWarning($"{Tag} state update threw: {ex}"); }
      }
    }

    internal static HarmonyLib.AccessTools.FieldRef<T, F> SafeRef<T, F>(string name) where T : class
    {
      // Returns null when the field is absent; callers must check before use.
      try { if (HarmonyLib.AccessTools.Field(typeof(T), name) != null) return HarmonyLib.AccessTools.FieldRefAccess<T, F>(name); }
      catch (Exception) { }
      Plugin.Log.LogWarning($"[FinalAscent] Flash Freeze: field {typeof(T).Name}.{name} missing - that part of the weather stays off.");
      return null;
    }

    /// <summary>A package's hook that fails leaves that one part of the
    /// weather off rather than taking the rest with it.</summary>
    static void Link(string part, Action hook)
    {
      try { hook(); }
      catch (Exception ex) { Plugin.Log.LogWarning($"[FinalAscent] Flash Freeze: {part} package failed to hook: {ex.Message}"); }
    }

    /// <summary>Reports a handler that threw: the whole exception the first
    /// time for that handler, only its message after that.</summary>
    static void Threw(Delegate one, string name, Exception ex)
    {
      // Failed.Add is true only the first time a handler fails, so only then is the full exception
      // logged.
      Plugin.Log.LogWarning($"[FinalAscent] Flash Freeze: {name} handler {one.Method.DeclaringType?.Name}.{one.Method.Name} threw: " + (Failed.Add(one) ? ex.ToString() : ex.Message));
    }

    internal static void Wire()
    {
      // Hooks each package only once, however often Wake runs.
      if (_wired) return;
      _wired = true;
      Link("ice", FinalAscentShockFrostIce.Wire);
      Link("items", FinalAscentShockFrostItems.Hook);
      Link("traps", FinalAscentShockFrostTraps.Listen);
      Link("fire", FinalAscentShockFrostFire.Hook);
      Link("look", FinalAscentShockFrostLook.Listen);
      Link("audio", FinalAscentShockFrostAudio.Listen);
      Link("shell", FinalAscentShockFrostShell.Listen);
      Link("plants", FinalAscentShockFrostPlants.Listen);
      Link("galaxy", FinalAscentShockFrostGalaxy.Listen);
    }

    static void Wake()
    {
      Wire();
      if (_clock == null)
      {
        var go = new GameObject("FA_ShockFrost");
        // Kept across scene loads so the tick can notice a scene change and burst the round.
        UnityEngine.Object.DontDestroyOnLoad(go);
        _clock = go.AddComponent<FinalAscentShockFrostClock>();
      }
      _clock.enabled = true;
    }

    /// <summary>Whether a Flash Freeze round can come: the apocalypse is on and
    /// the weather is picked, permanent, or run by hand - or everything is
    /// being warmed.</summary>
    internal static bool CanCome
    {
      get
      {
        return FinalAscentApocalypse.Active
          && (FinalAscentApoPicks.Enabled(Key) || FinalAscentPerma.Is(Key) || FinalAscentWeatherCycle.Manual)
          || FinalAscentWeatherApi.WarmAll;
      }
    }

    /// <summary>Prepares the ice and fire parts on the loading screen when a
    /// round can come, and logs how long it took.</summary>
    internal static void PrewarmAtLoad()
    {
      if (_phase != FrostPhase.Off || !CanCome) return;
      Wire();
      var t0 = Stopwatch.GetTimestamp();
      string ice = Prewarmed("ice", FinalAscentShockFrostIce.PrewarmAtLoad);
      string fire = Prewarmed("fire", FinalAscentShockFrostFire.PrewarmAtLoad);
      double loadMs = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
      Plugin.Log.LogInfo($"{Tag} prepared on the loading screen in {loadMs:F0} ms: {ice}; {fire}.");
    }

    static string Prewarmed(string what, Func<string> part)
    {
      try { return part(); }
      catch (Exception ex)
      {
        Plugin.Log.LogWarning($"{Tag} loading-screen preparation of {what} threw (the silent lead does it instead): {ex}");
        return what + " failed";
      }
    }

    /// <summary>Runs one warm-up slice while no round is on and the weather
    /// is picked, permanent, run by hand, or everything is being warmed.</summary>
    internal static void Warm()
    {
      if (_phase != FrostPhase.Off
        || (!FinalAscentApoPicks.Enabled(Key) && !FinalAscentPerma.Is(Key) && !FinalAscentWeatherCycle.Manual && !FinalAscentWeatherApi.WarmAll)) return;
      WarmStep();
    }

    /// <summary>One budgeted slice of preparation: preloading first, then the
    /// rime, then the rehearsal.</summary>
    static void WarmStep()
    {
      long t = FinalAscentShockFrostProbe.Now;
      try
      {
        // Each stage runs only when every stage before it returns false, so a slice does one kind
        // of work.
        if (!FinalAscentShockFrostLook.PreloadStep()
          && !FinalAscentShockFrostScreen.RimeStep(48))
          FinalAscentShockFrostLook.RehearseStep();
      }
      catch (Exception ex)
      {
        if (!_warmThrew) { _warmThrew = true;
          Plugin.Log.LogWarning($"{Tag} warm-up threw: {ex}"); }
      }
      FinalAscentShockFrostProbe.Add(9, t);
    }

    /// <summary>Once a frame: the state update, the thaw and Deep Freeze ticks,
    /// the warm-up while prepared, and the trap census; the clock switches
    /// itself off when nothing is left to do.</summary>
    internal static void Tick()
    {
      FinalAscentShockFrostProbe.Frame(_phase, _since, _holds);

      var t = FinalAscentShockFrostProbe.Now;
      Guarded();
      FinalAscentShockFrostThaw.Tick();
      FinalAscentDeepFreeze.Tick();
      FinalAscentShockFrostProbe.Add(0, t);
      // While prepared and idle, warm up in small slices on every third frame
      // that is not a spike.
      if (_prepared && !_running
        && Time.frameCount % 3 == 0
        && Time.unscaledDeltaTime < 0.030f)
        WarmStep();
      t = FinalAscentShockFrostProbe.Now;
      try { FinalAscentShockFrostTraps.Tick(); }
      catch (Exception ex)
      {
        if (!_trapsThrew) { _trapsThrew = true;
          Plugin.Log.LogWarning($"{Tag} trap census threw: {ex}"); }
      }
      FinalAscentShockFrostProbe.Add(6, t);
      // The clock turns itself off once idle; Wake turns it back on.
      if (_phase == FrostPhase.Off && !_running && !_prepared
        && _clock != null) _clock.enabled = false;
    }

    /// <summary>Drops a preparation whose round never started: tells the
    /// listeners and, with no round on, closes the probe and clears the
    /// sets.</summary>
    static void DropPreparation(string why)
    {
      if (!_prepared) return;
      _prepared = false;
      Plugin.Log.LogInfo($"[FinalAscent] Flash Freeze: preparation dropped ({why}).");
      Fire(Preparing, false, "Preparing");
      if (_phase == FrostPhase.Off)
      {
        FinalAscentShockFrostProbe.Close("dropped");
        ClearSets();
      }
    }

    static void Update()
    {
      int scene = (int)SceneManager.GetActiveScene().handle;
      // 10 s matches PrepareTimeout.
      if (_prepared && !_running && (scene != _prepScene || Time.time - _preparedAt > 10f))
        DropPreparation(scene != _prepScene ? "scene change" : "no round followed");
      // The preparation check runs before this return so a stale preparation is dropped even when
      // idle.
      if (_phase == FrostPhase.Off && !_running) return;
      if (scene != _scene)
      {
        // The round belongs to the scene it began in; a new scene ends it at once.
        _running = false;
        Burst("scene change");
        return;
      }

      bool host;
      if (_running)
      {
        _deep = FinalAscentWeather.RunsExtreme(Key);
        float span = FinalAscentWeatherApi.SpanOf(Key);
        // A zero or negative span read mid-round keeps the last span. Only Begin can make a round
        // perma.
        if (span > 0) _span = span;
        double since = FinalAscentWeatherApi.RunningFor(Key);
        // The first sighting two seconds or more into the round is a late join.
        if (!_sighted) { _sighted = true; _lateJoin = since >= 2.0; }
        // When the weather reports no running time, fall back to this machine's own clock since
        // Begin, never below zero.
        _since = since >= 0 ? (float)since : (float)Math.Max(0d, FinalAscentWeatherCycle.Gap(_localStart, FinalAscentWeatherCycle.Now()));
      }

      host = !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
      if (host != _host)
      {
        _host = host;
        FinalAscentShockFrostRoom.SwitchHost(host);
        Plugin.Log.LogInfo("[FinalAscent] Flash Freeze: this machine " + (host ? "became" : "is no longer") + " the host.");
        Fire(HostChanged, host, "HostChanged");
      }

      FinalAscentShockFrostRoom.Frame(host);

      // SetPhase already shapes on a change; these calls keep the strength and crack moving on
      // frames with no change.
      Advance(Want(_since));
      Shape();
      Derive();

      // A finished thaw goes off once the round has stopped; while it still
      // runs, the heat keeps counting for a while longer.
      if (_phase == FrostPhase.Thaw && Time.time - _thawAt >= _thawLen)
      {
        // The return skips the heat extension, because GoOff has already set the heat window.
        if (!_running) { GoOff(); return; }
        // While a finished thaw waits for its round to stop, the heat window is kept at least 10 s
        // ahead.
        if (_hotUntil < Time.time) _hotUntil = Time.time + HotAfterSeconds;
      }
    }

    // The phase the round's clock wants, seen from this machine.

    static FrostPhase Want(float since)
    {
      // A stopped round with any phase still on wants the thaw; Off stays Off.
      if (!_running) return _phase != FrostPhase.Off ? FrostPhase.Thaw : FrostPhase.Off;
      bool perma = _span <= 0f;
      // The thaw is checked before the intro so a short span still thaws on time. With a 5 s span,
      // since 2 already wants Thaw, skipping Frozen and Cracking. Cracking is checked after the
      // intro so it never cuts the intro short.
      if (!perma && since >= _span - ThawSeconds) return FrostPhase.Thaw;
      if (since < IntroSeconds) return FrostPhase.Intro;
      if (!perma && since >= _span - ThawSeconds - CrackSeconds) return FrostPhase.Cracking;
      return FrostPhase.Frozen;
    }

    /// <summary>Moves toward the wanted phase. From Off, or into the thaw of a
    /// stopped round, it goes there at once; otherwise it steps one phase at
    /// a time so each phase is reported.</summary>
    static void Advance(FrostPhase want)
    {
      // A lengthened span takes a cracking round back to frozen.
      if (_running && _phase == FrostPhase.Cracking && want == FrostPhase.Frozen)
      { SetPhase(FrostPhase.Frozen); return; }
      // The phase never steps back, except for the cracking-to-frozen case above. The loop below
      // enters every value between the current phase and the wanted one, so each is reported in
      // turn.
      if (want == _phase || want < _phase) return;
      // From Off, a late joiner lands straight in the wanted phase without replaying the earlier
      // ones. A stopped round jumps straight to its forced thaw.
      if (_phase == FrostPhase.Off || (!_running && want == FrostPhase.Thaw)) { Enter(want); return; }
      while (_phase < want) Enter((FrostPhase)((int)_phase + 1));
    }

    static void Enter(FrostPhase to)
    {
      if (to == FrostPhase.Thaw)
      {
        // A stopped round's thaw is forced and runs the full three seconds from
        // the strength it reached; a running round's thaw is timed against what
        // is left of its span.
        bool forced = !_running;
        // A timed thaw lasts whatever is left of the span, capped at 3 s. A machine first reaching
        // it at since 18.5 of a 20 s span gets 1.5 s.
        EnterThaw(forced, forced ? ThawSeconds : Mathf.Clamp(_span - _since, 0f, ThawSeconds));
        return;
      }
      SetPhase(to);
    }

    /// <summary>Starts a thaw of the given length: the strength drains to zero
    /// over it, and only a timed thaw shows the crack.</summary>
    static void EnterThaw(bool forced, float length)
    {
      _thawAt = Time.time;
      _thawLen = length;
      // A timed thaw starts from its remaining share. In the 1.5 s example above it starts at 0.5,
      // so it ends at zero together with the machines that saw it from the start. A forced thaw
      // starts from whatever strength was reached.
      _thawFrom = forced ? _strength : length / ThawSeconds;
      _thawCrack = forced ? 0f : 1f;
      SetPhase(FrostPhase.Thaw);
    }

    static void SetPhase(FrostPhase to)
    {
      FrostPhase from = _phase;
      _phase = to;
      Shape();
      Derive();
      Plugin.Log.LogInfo($"{Tag} {from} -> {to} at {_since:0.0} s" + (from == FrostPhase.Off ? $" (round {_seq}{(_lateJoin ? ", late join" : "")}, {(_span > 0 ? _span.ToString("0.0") + " s" : "perma")}, {_level})" : "") + ".");
      Fire(PhaseChanged, from, to, "PhaseChanged");
    }

    static void GoOff()
    {
      FrostPhase from = _phase;
      _phase = FrostPhase.Off;
      _left = _crack = _front = _strength = 0f;
      _holds = _effective = false;
      // Heat keeps counting for 10 s after the round goes off.
      _hotUntil = Time.time + HotAfterSeconds;
      Plugin.Log.LogInfo($"{Tag} {from} -> Off (round {_seq}).");
      Fire(PhaseChanged, from, FrostPhase.Off, "PhaseChanged");
      FinalAscentShockFrostProbe.Close("off");
      FinalAscentShockFrostRoom.Clear();
      ClearSets();
      Predicted.Clear();
      _bankOwed = 0f;
      // With the number reset, Seq reads 0 and a later start can't be mistaken for the same round.
      _seq = 0;
      _deep = false;
      FinalAscentDeepFreeze.Off();
    }

    static void ClearSets()
    {
      Silenced.Clear();
      ColdSources.Clear();
      Claimed.Clear();
    }

    // The gauge's hand, read off the phase and its clock.

    static void Shape()
    {
      float k = _since;
      switch (_phase)
      {
        case FrostPhase.Intro:
          // Over the intro's last 1.5 s the strength rises from 0 to 1 along a smooth curve. Intro
          // is 6 s, so at since 4.5 it is 0, at 5.25 it is 0.5 and at 6 it is 1. Before 4.5 it
          // stays 0.
          _strength = _front = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((k - IntroSeconds + WorldFreeze) / WorldFreeze));
          _crack = 0f;
          break;
        case FrostPhase.Frozen:
          _strength = _front = 1f;
          _crack = 0f;
          break;
        case FrostPhase.Cracking:
          _strength = _front = 1f;
          // The crack ramps from 0 to 1 over the cracking window, which never starts before the
          // intro ends. With a 20 s span the window is 13 to 17 s, so since 15 gives 0.5. With a
          // 12 s span it is 6 to 9 s. If the window has no length, the crack is full at once.
          float start = Mathf.Max(IntroSeconds, _span - ThawSeconds - CrackSeconds);
          float end = _span - ThawSeconds;
          _crack = end > start ? Mathf.Clamp01((k - start) / (end - start)) : 1f;
          break;
        case FrostPhase.Thaw:
          float age = Time.time - _thawAt;
          // A zero-length thaw, as entered by a burst, is at zero strength at once and never
          // divides by zero.
          _strength = _thawLen > 0f ? _thawFrom * Mathf.Clamp01(1f - age / _thawLen) : 0f;
          _front = 1f;
          _crack = _thawCrack;
          break;
        default:
          _crack = _front = _strength = 0f;
          break;
      }
      // Time left: what remains of a forced thaw or a stopped round's thaw,
      // otherwise what remains of the span (-1 for a perma round).
      if (_phase == FrostPhase.Off) _left = 0f;
      else if (!_running || (_phase == FrostPhase.Thaw && _thawCrack == 0f)) _left = Mathf.Max(0f, _thawLen - (Time.time - _thawAt));
      else _left = _span <= 0f ? -1f : Mathf.Max(0f, _span - k);
    }

    static void Derive()
    {
      // The frost holds only while Frozen or Cracking: not in the intro and not in the thaw.
      _holds = _phase == FrostPhase.Frozen || _phase == FrostPhase.Cracking;
      _effective = _holds && !FinalAscentWeatherCalm.Now && !FinalAscentWeatherEncore.Showing && !FinalAscentWeatherApi.Harmless(Key);
      if (_phase != FrostPhase.Off) ReadTier();
    }

    static void ReadTier()
    {
      ApoLevel level = FinalAscentWeatherApi.Shown(Key);
      // An Off level is read as Normal so the tier always has numbers.
      if (level == ApoLevel.Off) level = ApoLevel.Normal;
      _level = level;

      // The one tier table; the per-key overrides layer over it below.
      float every, cold, slip, fall, slide, wallslip;
      switch (level)
      {
        case ApoLevel.Relaxed:    every = 2f;    cold = Step;  slip = 0.10f; fall = 0.05f; slide = -0.5f;  wallslip = 0.10f; break;
        case ApoLevel.Extreme:    every = 1f;    cold = Step;  slip = 0.30f; fall = 0.15f; slide = -0.75f; wallslip = 0.15f; break;
        case ApoLevel.Impossible: every = 0.5f;  cold = Step;  slip = 0.50f; fall = 0.20f; slide = -0.75f; wallslip = 0.20f; break;
        case ApoLevel.Nightmare:  every = 0.5f;  cold = 0.05f; slip = 1.00f; fall = 0.30f; slide = -0.75f; wallslip = 0.30f; break;
        default:                  every = 1f;    cold = Step;  slip = 0.10f; fall = 0.10f; slide = -0.5f;  wallslip = 0.10f; break;
      }

      _tier.ClimbEvery = Mathf.Max(0.1f, FinalAscentWeatherApi.F(Key, "every", every));
      _tier.ClimbBite = Grid(FinalAscentWeatherApi.F(Key, "cold", cold));
      _tier.SlipChance = Mathf.Clamp01(FinalAscentWeatherApi.F(Key, "slip", slip));
      _tier.FallCold = Grid(FinalAscentWeatherApi.F(Key, "fall", fall));
      _tier.WallSlide = FinalAscentWeatherApi.F(Key, "slide", slide);
      // WallPull is true only when a "slide" override exists; the tier default alone never sets
      // it.
      _tier.WallPull = FinalAscentWeatherApi.Has(Key, "slide");
      _tier.WallSlip = Mathf.Clamp01(FinalAscentWeatherApi.F(Key, "wallslip", wallslip));
      _tier.SlipFor = Mathf.Max(0.05f, FinalAscentWeatherApi.F(Key, "slipfor", 0.25f));
      _tier.SlipPeak = Mathf.Max(0f, FinalAscentWeatherApi.F(Key, "slipspeed", 3f));

      // Deep Freeze bites more often and makes falls colder by its factor.
      if (_deep)
      {
        // The 0.1 floor on ClimbEvery is applied before this division, not after it.
        _tier.ClimbEvery /= FinalAscentDeepFreeze.ColdFactor;
        _tier.FallCold = Grid(_tier.FallCold * FinalAscentDeepFreeze.ColdFactor);
      }
      _tier.TouchBreaks = level == ApoLevel.Nightmare;

      // The sink cold is half the fall cold.
      _tier.SinkCold = Grid(_tier.FallCold * 0.5f);

      // Cold per second measured in steps. Normal: 0.025 / 1 / 0.025 = 1. Impossible: 2.
      // Nightmare: 0.05 / 0.5 / 0.025 = 4.
      _tier.GloomFactor = _tier.ClimbBite / _tier.ClimbEvery / Step;
    }

    /// <summary>A cold amount rounded to the nearest whole Step, with a small
    /// tolerance so values just under a half step still round up; zero or
    /// less is none.</summary>
    internal static float Grid(float amount)
    {
      // The +0.5 rounds to the nearest step and Eps keeps exact halves from rounding down through
      // float error. 0.0374 gives 0.025 and 0.0375 gives 0.05. Negative input gives 0, never a
      // negative cold.
      return amount <= 0f ? 0f : Mathf.Floor(amount / Step + 0.5f + Eps) * Step;
    }

    /// <summary>Whether the weather leaves this character alone: missing,
    /// spared by the weather, dead, passed out, or a skeleton.</summary>
    internal static bool Spared(Character who)
    {
      if (who == null || who.data == null) return true;
      return FinalAscentWeatherApi.Spares(who, Key) || who.data.dead || who.data.passedOut || who.data.isSkeleton;
    }

    // ---- shared assets and sets.

    internal static Material SheetMaterial;
    internal static Material FallMaterial, ShellMaterial;
    internal static readonly HashSet<CollisionModifier> Silenced = new HashSet<CollisionModifier>();
    internal static readonly HashSet<Component> ColdSources = new HashSet<Component>();
    internal static readonly HashSet<Component> Claimed = new HashSet<Component>();
    static readonly List<Vector4> Predicted = new List<Vector4>();
    static readonly HashSet<Delegate> Failed = new HashSet<Delegate>();
    static readonly StringBuilder SlowHandlers = new StringBuilder(200);

    // ---- gates for the rest of the codebase: the old globals in one place.

    internal static FrostPhase Phase { get { return _phase; } }
    internal static bool On { get { return _phase != FrostPhase.Off; } }
    internal static bool Deep { get { return _phase != FrostPhase.Off && _deep; } }

    /// <summary>How much felt cooling counts here: Deep Freeze's factor while
    /// it runs, otherwise 1.</summary>
    internal static float ColdScale { get { return Deep ? FinalAscentDeepFreeze.ColdFactor : 1f; } }

    internal static bool Holds { get { return _holds; } }
    internal static bool Effective { get { return _effective; } }
    internal static bool Thawing { get { return _phase == FrostPhase.Thaw; } }
    /// <summary>
    /// Reads false once the round is off and no longer running.
    /// </summary>
    internal static bool LateJoin { get { return _phase != FrostPhase.Off || _running ? _lateJoin : false; } }
    internal static bool Perma { get { return _phase != FrostPhase.Off && _span <= 0f; } }

    /// <summary>This round's number; 0 when nothing runs.</summary>
    internal static int Seq { get { return _phase != FrostPhase.Off ? _seq : 0; } }
    internal static float Since { get { return _phase != FrostPhase.Off ? _since : 0f; } }
    internal static float Left { get { return _phase != FrostPhase.Off ? _left : 0f; } }

    /// <summary>How hard the frost holds right now; 1 is the full round's cold.</summary>
    internal static float Strength01 { get { return _strength; } }

    /// <summary>How far into the thaw this machine stands, 0 at its start and
    /// 1 at its end; 0 outside a thaw or for one with no length.</summary>
    internal static float Shatter01
    {
      get { return _phase == FrostPhase.Thaw && _thawLen > 0f ? Mathf.Clamp01((Time.time - _thawAt) / _thawLen) : 0f; }
    }

    /// <summary>The strength the current or last thaw drains from.</summary>
    internal static float ThawFrom { get { return _thawFrom; } }

    /// <summary>How far the frost has spread: rising over the intro's last
    /// seconds, then 1 through the frozen, cracking and thaw phases.</summary>
    internal static float Front01 { get { return _front; } }

    /// <summary>The crack this machine shows: 0 while frozen, rising to 1 over
    /// the cracking phase, 1 through a timed thaw and 0 through a forced one.</summary>
    internal static float Crack01 { get { return _crack; } }

    /// <summary>The round's tier numbers, after the overrides have had their
    /// say.</summary>
    internal static FrostTier Tier { get { return _tier; } }

    /// <summary>The level the tier was last read at; Normal when the shown
    /// level is off.</summary>
    static ApoLevel _level = ApoLevel.Normal;
    internal static ApoLevel Level { get { return _level; } }

    /// <summary>This machine moved between phases: the old phase, then the new.</summary>
    internal static event Action<FrostPhase, FrostPhase> PhaseChanged;

    /// <summary>This machine became the host (true) or stopped being it (false).</summary>
    internal static event Action<bool> HostChanged;

    /// <summary>An item shattered: the point and the item's id.</summary>
    internal static event Action<Vector3, ushort> ItemShattered;

    /// <summary>A thaw zone was added: centre in xyz, radius in w.</summary>
    internal static event Action<Vector4> ZoneAdded;

    /// <summary>The set of frozen items changed.</summary>
    internal static event Action ItemsChanged;

    /// <summary>Whether the frost holds here: it holds and the point is in no
    /// thaw zone.</summary>
    internal static bool HoldsAt(Vector3 at)
    {
      return _holds && !InThaw(at, 0f);
    }

    /// <summary>Whether a point lies in a thaw zone, the room's or the
    /// predicted ones, widened by the margin.</summary>
    internal static bool InThaw(Vector3 at, float margin = 0f)
    {
      return _phase == FrostPhase.Off ? false
        : Inside(FinalAscentShockFrostRoom.ZoneList, at, margin) || Inside(Predicted, at, margin);
    }

    static bool Inside(List<Vector4> zones, Vector3 at, float margin)
    {
      for (int i = 0; i < zones.Count; i++)
      {
        var zone = zones[i];
        float dx = at.x - zone.x, dy = at.y - zone.y, dz = at.z - zone.z;
        float reach = zone.w + margin;
        // A zone whose radius plus margin is zero or less never matches. A negative margin shrinks
        // zones.
        if (reach > 0f && dx * dx + dy * dy + dz * dz <= reach * reach) return true;
      }
      return false;
    }

    /// <summary>Whether the body with this view id is frozen this round.</summary>
    internal static bool IsFrozen(int viewId)
    {
      return _phase != FrostPhase.Off && FinalAscentShockFrostRoom.FrozenSet.Contains(viewId);
    }

    internal static IEnumerable<int> FrozenIds { get { return FinalAscentShockFrostRoom.FrozenSet; } }

    /// <summary>Whether the heat counts: during a thaw still running, or until
    /// the heat's time after it is up.</summary>
    internal static bool HotCounts
    {
      // && binds tighter than ||: heat counts while a thaw is still running, or at any time up to
      // _hotUntil.
      get { return _phase == FrostPhase.Thaw && Time.time - _thawAt < _thawLen || Time.time <= _hotUntil; }
    }

    /// <summary>Adds to what is owed and pays out the whole steps of it,
    /// keeping the rest owed.</summary>
    internal static float Bank(ref float owed, float add)
    {
      if (add > 0f) owed += add;
      // The threshold sits just under one Step so a float sum a hair short of 0.025 still pays.
      // Owed 0.01 plus 0.02 makes 0.03, which pays 0.025 and keeps 0.005 owed.
      if (owed < 0.02499f) return 0f;
      float whole = (int)((owed + Eps) / Step) * Step;
      owed = Mathf.Max(0f, owed - whole);
      return whole;
    }

    /// <summary>Opens a bank scope; dispose it to close.</summary>
    internal static BankScope Banked()
    {
      return new BankScope(true);
    }

    internal static bool BankOpen { get { return _banked > 0; } }

    internal static float BankThrough(float amount)
    {
      return Bank(ref _bankOwed, amount);
    }

    /// <summary>Replaces the predicted thaw zones; none are kept while no round is on.</summary>
    internal static void SetPredicted(List<Vector4> zones)
    {
      Predicted.Clear();
      // Zones passed in while no round is on are dropped.
      if (_phase != FrostPhase.Off && zones != null) Predicted.AddRange(zones);
    }

    internal static void RaiseShatter(Vector3 at, ushort itemId)
    {
      var all = ItemShattered;
      if (all == null) return;
      // Loops over a snapshot of the handlers so one that throws doesn't stop the rest. Shatter
      // handlers are not timed.
      foreach (Delegate one in all.GetInvocationList())
      {
        try { ((Action<Vector3, ushort>)one)(at, itemId); }
        catch (Exception ex) { Threw(one, "ItemShattered", ex); }
      }
    }

    internal static void RaiseZoneAdded(Vector4 zone)
    {
      Fire(ZoneAdded, zone, "ZoneAdded");
    }

    internal static void RaiseItemsChanged()
    {
      var all = ItemsChanged;
      if (all == null) return;
      _depth++;
      foreach (Delegate one in all.GetInvocationList())
      {
        long t0 = Stopwatch.GetTimestamp();
        try { ((Action)one)(); }
        catch (Exception ex) { Threw(one, "ItemsChanged", ex); }
        Note(one, t0);
      }
      Report("ItemsChanged");
    }

    static void Fire<T>(Action<T> all, T arg, string name)
    {
      if (all == null) return;
      _depth++;
      foreach (Delegate one in all.GetInvocationList())
      {
        long t0 = Stopwatch.GetTimestamp();
        try { ((Action<T>)one)(arg); }
        catch (Exception ex) { Threw(one, name, ex); }
        Note(one, t0);
      }
      Report(name, arg);
    }

    static void Fire(Action<FrostPhase, FrostPhase> all, FrostPhase from, FrostPhase to, string name)
    {
      if (all == null) return;
      _depth++;
      foreach (Delegate one in all.GetInvocationList())
      {
        long t0 = Stopwatch.GetTimestamp();
        try { ((Action<FrostPhase, FrostPhase>)one)(from, to); }
        catch (Exception ex) { Threw(one, name, ex); }
        Note(one, t0);
      }
      Report(name, from, to);
    }

    /// <summary>Adds an outermost handler's time to the event's total and
    /// notes it by name when it took a millisecond or more.</summary>
    static void Note(Delegate one, long t0)
    {
      // Only the outermost event's handlers are timed. Events fired from inside a handler count
      // toward the outer handler's time.
      if (_depth != 1) return;
      long took = Stopwatch.GetTimestamp() - t0;
      _eventTicks += took;
      // Equal to "took at least 1 ms", without dividing.
      if (took * 1000L >= Stopwatch.Frequency)
      {
        Type type = one.Method.DeclaringType;
        // A lambda's method and enclosing type have names starting with '<'. Walk out to the first
        // named type, and show "<Host>x" as "Host(lambda)".
        while (type != null && type.Name.StartsWith("<", StringComparison.Ordinal) && type.DeclaringType != null)
          type = type.DeclaringType;
        string method = one.Method.Name;
        int close = method.IndexOf('>');
        if (method.StartsWith("<", StringComparison.Ordinal) && close > 1)
          method = method.Substring(1, close - 1) + "(lambda)";
        SlowHandlers.Append(SlowHandlers.Length > 0 ? ", " : "").Append(type?.Name).Append('.').Append(method).Append(' ')
          .Append((took * 1000d / Stopwatch.Frequency).ToString("0.0"));
      }
    }

    static void Report(string name)
    {
      if (Ended()) Told(name);
    }

    static void Report<T>(string name, T arg)
    {
      if (Ended()) Told(name + " " + arg?.ToString());
    }

    static void Report(string name, FrostPhase from, FrostPhase to)
    {
      if (Ended()) Told($"{name} {from} -> {to}");
    }

    /// <summary>Closes one event level; true when the outermost event's
    /// handlers took two milliseconds or more and should be told.</summary>
    static bool Ended()
    {
      if (--_depth != 0) return false;
      // Equal to "total of at least 2 ms". Below that the tally and names are reset silently.
      if (_eventTicks * 500L >= Stopwatch.Frequency) return true;
      _eventTicks = 0L;
      SlowHandlers.Length = 0;
      return false;
    }

    static void Told(string what)
    {
      Plugin.Log.LogInfo($"{Tag} {what} handlers took {_eventTicks * 1000d / Stopwatch.Frequency:0.0} ms " + "(" + (SlowHandlers.Length > 0 ? SlowHandlers.ToString() : "none over 1 ms") + ").");
      _eventTicks = 0L;
      SlowHandlers.Length = 0;
    }

    /// <summary>Whether the round is being prepared (true) or the preparation
    /// was dropped (false).</summary>
    internal static event Action<bool> Preparing;

    /// <summary>Starts the signalled round, or stops the running one. A second
    /// start of the same round changes nothing; a start during another round
    /// or its thaw bursts that one first. A stop lets the round thaw out.</summary>
    internal static void Run(bool on)
    {
      Wake();
      if (on)
      {
        int signaled = FinalAscentWeatherApi.SeqOf(Key);
        // A repeated start of the round already running does nothing.
        if (_running && _phase != FrostPhase.Off && signaled == _seq) return;
        if (_phase != FrostPhase.Off)
          Burst(_running ? "new round " + signaled : "restarted during the thaw");
        Begin(signaled);
      }
      else
      {
        if (!_running) return;  // a burst may have ended this round already
        _running = false;
        Plugin.Log.LogInfo($"{Tag} stop at {_since:0.0} s in {_phase}.");
      }
      // Applies the start or stop this same frame rather than waiting for the clock.
      Guarded();
    }

    /// <summary>Resets the round's state for a new round with this number.</summary>
    static void Begin(int seq)
    {
      _running = true;
      _deep = FinalAscentWeather.RunsExtreme(Key);
      _seq = seq;
      _span = FinalAscentWeatherApi.SpanOf(Key); _localStart = FinalAscentWeatherCycle.Now(); _sighted = false; _lateJoin = false; _since = 0; _scene = (int)SceneManager.GetActiveScene().handle;
      _host = !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
      // Clearing the preparation here fires no Preparing event; only DropPreparation does.
      _hotUntil = -100f; _prepared = false;
      _bankOwed = 0f;
      FinalAscentShockFrostProbe.Start("round " + seq);
      FinalAscentShockFrostLook.Load();
      FinalAscentShockFrostRoom.Begin(seq, _host);
      Plugin.Log.LogInfo($"{Tag} round {seq} begins ({(_span > 0 ? _span.ToString("0.0") + " s" : "perma")}, " + (_host ? "host" : "guest") + (_deep ? ", Deep Freeze" : "") + ").");
    }

    /// <summary>Ends the round at once - a restart or a scene change.</summary>
    static void Burst(string why)
    {
      if (_phase == FrostPhase.Off) return;
      Plugin.Log.LogInfo($"{Tag} round {_seq} bursts at once ({why}).");
      // A thaw already under way is kept; otherwise a zero-length forced thaw
      // is entered so the listeners see it before the round goes off.
      if (_phase != FrostPhase.Thaw) EnterThaw(true, 0f);
      GoOff();
    }

    /// <summary>Whether this machine is the host: offline, or the master client.</summary>
    static bool IsHost { get { return !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient; } }

    /// <summary>Counts an open bank while it lives.</summary>
    internal struct BankScope : IDisposable
    {
      readonly bool _set;

      internal BankScope(bool set)
      {
        _set = set;
        // A default BankScope has _set false, so disposing it changes no count.
        if (set) _banked++;
      }

      public void Dispose()
      {
        if (_set && _banked > 0) _banked--;
      }
    }
  }

  /// <summary>Flash Freeze's heartbeat: ticks the shared state at a fixed
  /// early point in each frame.</summary>
  [DefaultExecutionOrder(-50)]
  internal sealed class FinalAscentShockFrostClock : MonoBehaviour
  {
    void Update() { FinalAscentShockFrost.Tick(); }
  }

  /// <summary>Marks a frost sheet while it is enabled, so other packages can
  /// find the live ones.</summary>
  internal sealed class FinalAscentFrostSheetMark : MonoBehaviour
  {
    internal static readonly HashSet<FinalAscentFrostSheetMark> Live = new HashSet<FinalAscentFrostSheetMark>();
    public bool Lava;
    void OnEnable() { Live.Add(this); }
    void OnDisable() { Live.Remove(this); }
  }
}
