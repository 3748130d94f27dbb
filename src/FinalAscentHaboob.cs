using System;
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.ParticleSystemJobs;
using Unity.Mathematics;

namespace TrueFinalAscent;

/// <summary>
/// The extreme Sandstorm as a haboob: a single wall of sand that sweeps across
/// the map along x and then passes (or, when the storm is permanent, turns and
/// sweeps back). The master plans the crossing and publishes it in the room
/// properties; every client derives the wall's position from that plan, draws
/// the wall and a close veil of sand, plays the roar and drags climbing.
/// </summary>
internal sealed class FinalAscentHaboob : MonoBehaviour
{
    internal const string Key = "sand";

    private const string Tag = "[FinalAscent]";
    internal const string StateKey = "APXEA";
    private const int MostPuffs = 1600;
    private const float SpeedBase = 18f;
    private const float MostTravel = 140f;
    internal const float Thick = 360f;
    private const float Reach = 800f;
    private const float Height = 230f;
    private const float Skirt = 15f;
    private const float Edge = 10f;
    private const float DeepRamp = 40f;
    private const float EdgeInner = 141.4f;
    private const float Margin = 80f;
    private const float PlayerMargin = 150f;
    private const float SpanSpare = 20f;
    private const float PauseLeast = 30f;
    private const float PauseMost = 60f;
    private const float QuietAfter = 4f;
    private const float LifeMin = 5f, LifeMax = 7f;
    private const float SizeMin = 30f, SizeMax = 60f;
    private const float SizeGrow = 500f, SizeCap = 170f;
    private const float FaceDepth = 35f;
    private const float FrontShare = 0.55f;   // young wall near the leading face
    private const float BackShare = 0.20f;    // old sand at the far side
    private const float Billow = 5f;          // upward drift at the face
    private const float KeepOff = 25f;
    private const float SeeFrom = 1500f;      // nothing visible farther away

    private const int VeilPuffs = 50;
    private const float VeilSizeMin = 4f, VeilSizeMax = 8f;
    private const float VeilSpan = 36f;
    private const float VeilBack = 28f;
    private const float VeilAhead = 8f;
    private const float VeilSide = 14f;       // sideways spread around the camera
    private const float VeilLow = -3f, VeilHigh = 8f;
    private const float VeilKeepOff = 2.5f;
    private const float VeilScreenCap = 0.8f;
    private const float WallCutInside = 0.7f;

    private const float PuffOpacity = 0.85f;
    private const float NightOpacity = 0.45f;
    private static readonly Color Ochre = new Color(0.74f, 0.56f, 0.34f, 1f);
    private static readonly Color NightInk = new Color(0.35f, 0.30f, 0.28f, 1f);
    private static readonly int Opacity = Shader.PropertyToID("_Opacity");
    private static readonly int Recolor = Shader.PropertyToID("_Color3");
    private const float ScreenCap = 0.4f;
    private const string Quake = "Au_Earth_Rumble";
    private const string Rush = "Au_Ambience_WindRough";
    private const float HearFar = 3000f, MuffleLow = 500f, MuffleFar = 900f, HearNear = 40f;
    internal const float SlowFactor = 1.3f;
    private const float BehindLoud = 0.5f;     // the fraction the far side still carries

    private static FinalAscentHaboob _instance;

    // the published state
    private bool _rolling;
    private bool _known;
    private Plan _plan;
    private string _written = "";
    private object _seenRaw;
    private object _followRaw;
    private bool _waiting;
    private bool _stopAsked;
    private float _quietUntil = -100f;
    private float _gate, _front, _deep;
    private int _scene;

    // the look
    private ParticleSystem _puffs;
    private Material _cloth;
    private ParticleSystemRenderer _skin;
    private ParticleSystem _veil;
    private ParticleSystemRenderer _veilSkin;
    private float _owed, _veilOwed;
    private bool _clothTried;

    // the sound
    private readonly List<Layer> _layers = new List<Layer>();
    private float _loud;

    /// <summary>The climb drag at full storm strength.</summary>
    private static float ClimbSlow => FinalAscentFierce.Pick(Key, ScreenCap, 0.5f, 0.6f, WallCutInside);

    internal static bool Rolling => _instance != null && _instance._rolling;

    /// <summary>The wall's current front x and travel direction; true only while a known plan is rolling and not waiting.</summary>
    internal static bool Front(out float front, out float dir)
    {
        var m = _instance;
        front = m != null ? m._front : 0f;
        // Without an instance, dir defaults to 1.
        dir = m != null ? m._plan.Dir : 1f;
        return m != null && m._rolling && m._known && !m._waiting;
    }

    /// <summary>Whether the storm is permanent and runs extreme: the wall then sweeps back and forth.</summary>
    private static bool Endless => FinalAscentPerma.Is(Key) && FinalAscentWeather.RunsExtreme(Key);

    /// <summary>The published roll speed while the wall is moving.</summary>
    internal static float Speed => Front(out _, out _) ? _instance._plan.Speed : 0f;

    /// <summary>How deep this client is in the wall right now (0..1).</summary>
    internal static float Deep => Rolling ? _instance._deep : 0f;

    /// <summary>Whether a world x is inside the wall right now.</summary>
    internal static bool Covers(float x) => Front(out var f, out var dir)
        && Share((f - x) * dir) > 0f;

    /// <summary>The client's gate: the wall's share at the watcher while rolling; otherwise open once no haboob is wanted and the quiet spell after the last one has passed.</summary>
    internal static float Gate()
    {
        // Ensure guarantees that _instance is set below.
        Ensure();
        var m = _instance;
        if (m._rolling) return m._gate;
        return !Wanted() && Time.time >= m._quietUntil ? 1f : 0f;
    }

    /// <summary>The crossing time of a fresh seed plan plus a spare margin.</summary>
    internal static float SpanNow() => Draft(0, 0).Travel + 20f;

    /// <summary>The storm wind while the wall moves: along x in its travel direction.</summary>
    internal static Vector3 Wind(Vector3 storm)
    {
        // While the wall moves, the storm vector is replaced outright by a unit vector along x.
        if (!Front(out var f, out var dir)) return storm;
        return new Vector3(dir, 0f, 0f);
    }

    /// <summary>Per-player climb factor: 1 when no haboob rolls or the player is spared, else reduced by the storm strength.</summary>
    internal static float ClimbFactor(Character who)
    {
        // For example, a ClimbSlow of 0.5 at full strength halves climbing.
        if (!Rolling || who == null || FinalAscentWeatherApi.Spares(who, Key)) return 1f;
        return 1f - ClimbSlow * Mathf.Clamp01(FinalAscentWindStorm.SandStrength);
    }

    /// <summary>Creates the persistent host object once.</summary>
    internal static void Ensure()
    {
        if (_instance != null) return;
        var go = new GameObject("FA_Haboob");
        UnityEngine.Object.DontDestroyOnLoad(go);
        _instance = go.AddComponent<FinalAscentHaboob>();
        FinalAscentHaboobItems.Listen();
    }

    /// <summary>Whether the applied weather is this storm in its extreme form.</summary>
    private static bool Wanted()
    {
        if (FinalAscentWeather.Applied == Key)
        {
            return FinalAscentWeather.AppliedExtreme;
        }
        return FinalAscentWeather.AppliedApi == Key
                && FinalAscentWeatherApi.ExtremeOf(Key);
    }

    private static bool Master => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    private void Update()
    {
        int scene = SceneManager.GetActiveScene().handle;
        // A scene change clears puffs and voices but keeps the storm state; Look and Sound rebuild
        // them.
        if (scene != _scene) { _scene = scene; Drop(); } // a new scene starts clean

        bool want = Wanted();
        if (want && !_rolling) Begin();
        else if (!want && _rolling) End();

        // Roll runs before Look and Sound, so both use this frame's front.
        if (_rolling) Roll();
        else { _gate = 0f; _deep = 0f; }

        Look();
        Sound();
        FinalAscentHaboobItems.Tick();
        FinalAscentHaboobMounds.Tick();
        FinalAscentHaboobWeeds.Tick();
    }

    private void Begin()
    {
        _rolling = true;
        _known = false;      // adopt or draft in Roll()
        _stopAsked = false;
        _seenRaw = null;   // the left-over END must not rule this start
        _followRaw = null; // nor a previous run's last sweep
        _waiting = false;
        _gate = 0f;
        FinalAscentHaboobItems.Begin();
        Plugin.Log.LogInfo($"{Tag} Haboob: the extreme Sandstorm begins (seq {FinalAscentWeatherApi.SeqOf(Key)}).");
    }

    private void End()
    {
        _rolling = false;
        _known = false;
        _waiting = false;
        _deep = 0f;
        // The gate stays shut for four seconds after the wall ends.
        _quietUntil = Time.time + 4;
        if (Master && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
        {
            // A null value removes the key from the room properties, so clients joining later find
            // no stale plan.
            var clear = new ExitGames.Client.Photon.Hashtable { [StateKey] = null };
            PhotonNetwork.CurrentRoom.SetCustomProperties(clear);
        }
        _written = "";
        Plugin.Log.LogInfo($"{Tag} Haboob: over.");
    }

    /// <summary>Adopts the published plan, or drafts and publishes one on the master, then advances the front and this client's depth in the wall. The master stops the storm (or turns the wall, when endless) once the crossing is done.</summary>
    private void Roll()
    {
        if (!_known)
        {
            int seq = FinalAscentWeatherApi.SeqOf(Key);
            _known = Read(seq, out _plan);
            if (!_known && Master)
            {
                // The plan starts when the storm started running.
                double since = FinalAscentWeatherApi.RunningFor(Key);
                // Back-dating T0 by how long the storm has already run places the wall where it
                // would already be. A negative run time counts as zero.
                var t0 = FinalAscentWeatherCycle.Now() - Math.Max(0, since);
                _plan = Draft(seq, t0);
                Write(_plan);
                _known = true;
                Plugin.Log.LogInfo($"{Tag} Haboob planned: x {_plan.StartX:0} -> {_plan.EndX:0}, {_plan.Speed:0.#} m/s, " +
                                   $"depth {Thick:0} m, crossing {_plan.Travel:0} s.");
            }
        }
        // Without a published plan, a non-master keeps gate and depth at zero and tries again next
        // frame.
        if (!_known)
        {
            _gate = 0f; _deep = 0f;
            return;
        }

        bool endless = Endless;
        if (endless) Follow();

        // Time since the plan's start on the synced clock; negative while an
        // endless wall waits before its next sweep.
        float sincePlan = (float)FinalAscentWeatherCycle.Gap(_plan.T0, FinalAscentWeatherCycle.Now());
        // A future T0 only comes from Turn. Max(0, sincePlan) then holds the front at StartX until
        // the sweep begins.
        _waiting = endless && sincePlan < 0f;
        _front = _plan.StartX + _plan.Dir * _plan.Speed * Mathf.Max(0f, sincePlan);

        // How deep this client is in the wall: 0 outside, full from about
        // forty metres past either face.
        float inDepth = (_front - ViewX()) * _plan.Dir;
        // Example of the share: depth 0, exactly at the front face, gives (0 + 10) / 20 = 0.5 and
        // a share of 0.5. Depth -10 gives 0 and depth 10 gives full. The share is above zero from
        // 10 m ahead of the front to 10 m past the back face.
        _gate = Share(inDepth);
        // Example: 15 m inside the front gives (15 + 10) / 50 = 0.5 before smoothing.
        _deep = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((inDepth + Edge) / 50f))
                * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Thick - inDepth + Edge) / 50f));

        // Turn moves T0 into the future, so sincePlan goes negative and this branch stays quiet
        // until the new sweep has crossed. _stopAsked keeps a passing storm from being stopped
        // more than once.
        if (Master && !_stopAsked && sincePlan >= _plan.Travel)
        {
            if (endless) Turn();
            else { _stopAsked = true; FinalAscentWeatherApi.StopKey(Key, "the haboob has passed"); }
        }
    }

    /// <summary>Endless only: the master lays the next sweep in the opposite direction after a short pause and publishes it.</summary>
    private void Turn()
    {
        // The next sweep keeps the same seq and lays a fresh span, so it starts beyond the
        // windward edge for the new direction.
        var next = Lay(_plan.Seq, FinalAscentWeatherCycle.Now() + UnityEngine.Random.Range(30f, 60f), -_plan.Dir);
        // Followers adopt only a higher sweep number, so this count must rise with every turn.
        next.Sweep = _plan.Sweep + 1;
        Adopt(next);
        Write(next);
        Plugin.Log.LogInfo($"{Tag} Haboob turns: sweep {next.Sweep} x {next.StartX:0} -> {next.EndX:0} after " +
                           $"{FinalAscentWeatherCycle.Gap(FinalAscentWeatherCycle.Now(), next.T0):0} s, crossing {next.Travel:0} s.");
    }

    /// <summary>Non-masters re-read the room and adopt a newer sweep when the master has turned the wall.</summary>
    private void Follow()
    {
        // A master holding its own written text skips the room. Everyone else clears _written so
        // that Read takes the room value.
        if (Master && _written.Length > 0) return;
        _written = "";
        object now = null;
        PhotonNetwork.CurrentRoom?.CustomProperties?.TryGetValue(StateKey, out now);
        // Comparing by reference keeps an unchanged room value from being parsed on every frame.
        if (now == null || now == _followRaw) return;
        _followRaw = now;
        if (Read(_plan.Seq, out var plan) && plan.Sweep > _plan.Sweep) Adopt(plan);
    }

    /// <summary>A new sweep: weeds and the item catch start over.</summary>
    private void Adopt(Plan next)
    {
        _plan = next;
        FinalAscentHaboobWeeds.Turned();
        FinalAscentHaboobItems.Begin();
    }

    /// <summary>The wall's share at a depth into it: full inside, smooth over twenty metres at each face.</summary>
    private static float Share(float depth)
        => Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((depth + Edge) / 20f))
           * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Thick - depth + Edge) / 20f));

    /// <summary>The watcher's x: the observed character if there is one, the main camera otherwise, 0 without either.</summary>
    private static float ViewX()
    {
        var character = Character.observedCharacter;
        if (character != null) return character.Center.x;
        var cam = Eye();
        return cam != null ? cam.transform.position.x : 0f;
    }

    private static Camera Eye()
    {
        var mainCamera = MainCamera.instance != null
            ? MainCamera.instance.GetComponent<Camera>()
            : null;
        return mainCamera != null ? mainCamera : Camera.main;
    }

    /// <summary>The seed plan: direction from the storm's "direction" setting (defaulting to the weather's blow side).</summary>
    private static Plan Draft(int seq, double t0)
    {
        // "left" makes the wall travel toward +x.
        bool left = FinalAscentWeatherApi.S(Key, "direction", FinalAscentWeather.BlowsLeft ? "left" : "right") == "left";
        float dir = left ? 1f : -1f;
        return Lay(seq, t0, dir);
    }

    /// <summary>Lays a crossing over the span of all map offsets and living players, with margins, starting on the windward side; the speed is at least the base speed and fast enough to cross within the longest travel time.</summary>
    private static Plan Lay(int seq, double t0, float dir)
    {
        // Starting at 0 keeps x = 0 inside the span even when every offset lies to one side.
        float min = 0f, max = 0f;
        foreach (var offset in FinalAscentBuilder.AllOffsets())
        {
            min = Mathf.Min(min, offset.x);
            max = Mathf.Max(max, offset.x);
        }
        float low = min - EdgeInner;
        float high = max + EdgeInner;
        // Only living players widen the span, each by PlayerMargin on both sides.
        foreach (var character in PlayerHandler.GetAllPlayerCharacters())
        {
            if (character != null && character.data != null && !character.data.dead)
            {
                low = Mathf.Min(low, character.Center.x - PlayerMargin);
                high = Mathf.Max(high, character.Center.x + PlayerMargin);
            }
        }

        var plan = new Plan { Seq = seq, T0 = t0, Dir = dir,
            StartX = dir > 0f ? low - Margin : high + Margin,
            EndX = dir > 0f ? high + Margin : low - Margin };
        // The speed is at least SpeedBase and fast enough that Travel never exceeds MostTravel.
        // Example: offsets spanning x 0..1000 give start -221.4 and end 1221.4, so (1442.8 + 360)
        // / 140 ≈ 12.9 and the base 18 m/s wins, crossing in about 100 s. A 3000 m run from start
        // to end needs (3000 + 360) / 140 = 24 m/s.
        plan.Speed = Mathf.Max(SpeedBase, (Mathf.Abs(plan.EndX - plan.StartX) + Thick) / MostTravel);
        return plan;
    }

    private void Write(Plan plan)
    {
        var inv = CultureInfo.InvariantCulture;
        // Invariant culture and round-trip "R" let every client parse exactly the same numbers and
        // so compute the same front. The sweep field is left off for the first pass, which gives
        // six fields.
        _written = $"{plan.Seq.ToString(inv)}|{plan.T0.ToString("R", inv)}|{plan.StartX.ToString("R", inv)}|"
                 + $"{plan.EndX.ToString("R", inv)}|{plan.Dir.ToString("R", inv)}|"
                 + plan.Speed.ToString("R", inv) + (plan.Sweep > 0 ? $"|{plan.Sweep.ToString(inv)}" : "");
        if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
        {
            var t = new ExitGames.Client.Photon.Hashtable { [StateKey] = _written };
            PhotonNetwork.CurrentRoom.SetCustomProperties(t);
        }
    }

    private bool Read(int seq, out Plan plan)
    {
        plan = default;
        // The master reads its own write.
        string written = _written;
        if (written.Length == 0)
        {
            object raw = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom?.CustomProperties : null;
            object value = null;
            if (raw == null ||
                !((ExitGames.Client.Photon.Hashtable)raw).TryGetValue(StateKey, out value) ||
                value is not string)
            {
                return false;
            }

            // A value already rejected once is not read again.
            if (value == _seenRaw) return false;
            written = (string)value;
        }

        string[] p = written.Split('|');
        var inv = CultureInfo.InvariantCulture;
        var fo = NumberStyles.Float;
        int sweep = 0;
        // The published text is "seq|t0|startX|endX|dir|speed" with an optional seventh sweep
        // field. A seq from another storm run, a speed of zero or less, or any field that fails to
        // parse rejects the whole value.
        if ((p.Length == 6 || p.Length == 7 &&
                int.TryParse(p[6], NumberStyles.Integer, inv, out sweep)) &&
            int.TryParse(p[0], NumberStyles.Integer, inv, out int s) &&
            s == seq &&
            double.TryParse(p[1], fo, inv, out double t0) &&
            float.TryParse(p[2], fo, inv, out float x0) &&
            float.TryParse(p[3], fo, inv, out float x1) &&
            float.TryParse(p[4], fo, inv, out float d) &&
            float.TryParse(p[5], fo, inv, out float speed) &&
            speed > 0f)
        {
            plan = new Plan { Seq = s, T0 = t0, StartX = x0, EndX = x1,
                              Dir = d >= 0f ? 1f : -1f, Speed = speed, Sweep = sweep };
            return true;
        }

        // Only a value taken from the room is remembered as rejected; the master's own text is
        // never marked.
        if (_written.Length == 0)
        {
            _seenRaw = PhotonNetwork.CurrentRoom?.CustomProperties?[StateKey];
        }
        return false;
    }

    private void Drop()
    {
        ClearLook();
        Silence();
    }

    // ---------------------------------------------------------------- the look

    /// <summary>Every frame: tint the puff material for night, hide the wall under the flood, and emit wall puffs near the current front plus the close veil. Emission is local to each client.</summary>
    private void Look()
    {
        var cam = Eye();
        bool show = _rolling && _known && cam != null;
        if (show && _puffs == null) BuildLook();
        if (_puffs == null) return;

        if (_cloth != null)
        {
            var dayNight = DayNightManager.instance;
            float night = dayNight != null ? 1f - Mathf.Clamp01(dayNight.isDay) : 0f;
            _cloth.SetFloat(Opacity, PuffOpacity * Mathf.Lerp(1f, NightOpacity, night));
            _cloth.SetColor(Recolor, Color.Lerp(Color.white, NightInk, night));
        }
        bool skyClear = !FinalAscentFlood.Active || FinalAscentFlood.Under <= 0.5f;
        if (_skin != null) _skin.enabled = skyClear;
        if (_veilSkin != null) _veilSkin.enabled = skyClear;

        if (!show) { _owed = 0f; _veilOwed = 0f; return; }

        var p = cam.transform.position;
        float inDepth = (_front - p.x) * _plan.Dir;
        float outside = inDepth < 0f ? -inDepth : inDepth > Thick ? inDepth - Thick : 0f;
        // Dropping the debt while far away keeps a backlog from bursting out on return.
        if (outside > SeeFrom) { _owed = 0f; _veilOwed = 0f; return; }

        float deep = _deep;
        // Outside the wall this is MostPuffs / 6 ≈ 267 puffs a second, cut to 30% (80 a second) at
        // full depth. With 5–7 s lifetimes about 1600 puffs stay alive, under the 2000 cap.
        // Fractions carry over in _owed.
        _owed += Time.deltaTime * (1f - WallCutInside * deep) * MostPuffs / 6f;
        // At most 64 puffs per frame, so a long frame does not release a burst.
        int n = Mathf.Min(64, Mathf.FloorToInt(_owed));
        _owed -= n;
        for (int i = 0; i < n; i++) Emit(p);
        Veil(p, deep);
    }

    /// <summary>The close veil around the camera while inside the wall: small puffs riding with the wall, scaled by depth, never right at the lens.</summary>
    private void Veil(Vector3 cam, float deep)
    {
        if (_veil == null || deep <= 0f) { _veilOwed = 0f; return; }
        // The veil lifetime is the time the wall needs to carry a puff VeilSpan metres, e.g. 2 s
        // at 18 m/s. Puffs spawn from VeilBack behind to VeilAhead ahead (36 m in all), so they
        // drift through the camera's surroundings within that life. At full depth the rate is 50 /
        // life, 25 a second at 18 m/s, which keeps about 50 alive.
        float life = VeilSpan / Mathf.Max(1f, _plan.Speed);
        _veilOwed += Time.deltaTime * deep * VeilPuffs / life;
        // At most 16 veil puffs per frame.
        int n = Mathf.Min(16, Mathf.FloorToInt(_veilOwed));
        _veilOwed -= n;
        for (int i = 0; i < n; i++)
        {
            var position = cam + new Vector3(_plan.Dir * UnityEngine.Random.Range(-VeilBack, VeilAhead),
                                               UnityEngine.Random.Range(VeilLow, VeilHigh),
                                               UnityEngine.Random.Range(-VeilSide, VeilSide));
            // A skipped puff still counts as spent.
            if ((position - cam).sqrMagnitude < VeilKeepOff * VeilKeepOff) continue;
            var emit = new ParticleSystem.EmitParams
            {
                position = position,
                velocity = new Vector3(_plan.Dir * _plan.Speed * UnityEngine.Random.Range(0.9f, 1.1f),
                                       UnityEngine.Random.Range(-0.5f, 1.5f),
                                       UnityEngine.Random.Range(-2f, 2f)),
                startSize = UnityEngine.Random.Range(VeilSizeMin, VeilSizeMax),
                startLifetime = life * UnityEngine.Random.Range(0.8f, 1.2f),
                rotation = UnityEngine.Random.Range(0f, 360f),
                startColor = (Color32)Color.Lerp(Ochre, Ochre * VeilScreenCap, UnityEngine.Random.value),
            };
            _veil.Emit(emit, 1);
        }
    }

    /// <summary>One wall puff: placed in the wall near the watcher, from below the ground up to the wall's top, moving with the wall, larger with distance.</summary>
    private void Emit(Vector3 cam)
    {
        // Depth into the wall: most puffs at the entry face, a fifth at the
        // far face, the rest in between.
        float roll = UnityEngine.Random.value;
        // The draw splits 55% at the front face, 20% at the far face (rolls 0.55..0.75) and 25% in
        // between.
        float d = roll < FrontShare ? UnityEngine.Random.Range(0f, FaceDepth)
                : roll < 0.75f ? UnityEngine.Random.Range(Thick - FaceDepth, Thick)
                : UnityEngine.Random.Range(FaceDepth, Thick - FaceDepth);
        // Either side of the watcher along the wall, denser close by.
        float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
        // Raising a uniform value to the power 1.3 packs puffs closer to the watcher's z, within
        // ±Reach.
        float z = cam.z + side * Reach * Mathf.Pow(UnityEngine.Random.value, SlowFactor);
        float x = _front - _plan.Dir * d;
        // The power 1.4 places more puffs low. The range starts Skirt metres below the ground, so
        // the wall reaches into it.
        float y = Ground(x, z, cam.y) - Skirt + (Height + Skirt) * Mathf.Pow(UnityEngine.Random.value, 1.4f);

        var origin = new Vector3(x, y, z);
        float dist = Vector3.Distance(origin, cam);
        if (dist < KeepOff) return;

        // The size doubles at 500 m. For example, a 60 m puff at 1000 m would be 180 m and is
        // capped at 170 m.
        float size = Mathf.Min(SizeCap, UnityEngine.Random.Range(SizeMin, SizeMax) * (1f + dist / SizeGrow));
        // Only puffs in the leading face billow upward, at 1.5–5 m/s.
        float vy = d < FaceDepth ? UnityEngine.Random.Range(0.3f, 1f) * Billow
                                  : UnityEngine.Random.Range(-0.5f, 1.5f);
        var emit = new ParticleSystem.EmitParams
        {
            position = origin,
            velocity = new Vector3(_plan.Dir * _plan.Speed * UnityEngine.Random.Range(0.97f, 1.03f),
                                   vy,
                                   UnityEngine.Random.Range(-3f, 3f)),
            startSize = size,
            startLifetime = UnityEngine.Random.Range(LifeMin, LifeMax),
            rotation = UnityEngine.Random.Range(0f, 360f),
            startColor = (Color32)Color.Lerp(Ochre, Ochre * VeilScreenCap, UnityEngine.Random.value),
        };
        _puffs.Emit(emit, 1);
    }

    private static readonly int Solid = LayerMask.GetMask("Terrain", "Map");

    /// <summary>The ground height under (x, z), cast down from well above the watcher; 60 m below the watcher where nothing is hit.</summary>
    private static float Ground(float x, float z, float camY)
    {
        RaycastHit hit;
        // The ray starts Reach above the watcher and runs 1800 m, so it reaches 1000 m below;
        // triggers are ignored.
        if (!Physics.Raycast(new Vector3(x, camY + Reach, z), Vector3.down, out hit, 1800f, Solid, QueryTriggerInteraction.Ignore))
            return camY - 60f;
        return hit.point.y;
    }

    private void BuildLook()
    {
        // The material is tried only once. If it is missing, the look is never built and Look
        // returns early on every frame.
        if (!_clothTried)
        {
            _clothTried = true;
            _cloth = FinalAscentCloudWork.Puff(PuffOpacity, "Haboob");
            if (_cloth != null) _cloth.name = "FA_HaboobPuff";
        }
        if (_cloth == null) return; // no material, no look

        _puffs = Spawner("FA_HaboobWall", 2000, ScreenCap, out _skin);
        _veil = Spawner("FA_HaboobVeil", 100, VeilScreenCap, out _veilSkin);
        Plugin.Log.LogInfo($"{Tag} Haboob wall built: up to {MostPuffs} puffs (+{VeilPuffs} veil), reach {Reach:0} m, height {Height:0} m, " +
            $"shader '{_cloth.shader.name}'.");
    }

    private ParticleSystem Spawner(string name, int most, float screenCap, out ParticleSystemRenderer skin)
    {
        var holder = new GameObject(name);
        holder.transform.SetParent(transform, false);
        var ps = holder.AddComponent<ParticleSystem>();
        // The system is stopped and cleared before it is configured. It plays only once setup is
        // done.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.startSpeed = 0f;
        main.gravityModifier = 0f;
        main.maxParticles = most;
        // World space keeps puffs where they were emitted. AlwaysSimulate keeps them aging while
        // off screen.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.playOnAwake = false;
        main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
        var emission = ps.emission;
        // Emission and shape stay off because puffs come only from Emit calls.
        emission.enabled = false;
        var shape = ps.shape;
        shape.enabled = false;

        // Age ramp: fade in over the first fifth, hold, fade out by death.
        var gradient = new Gradient();
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f),
                    new GradientAlphaKey(1f, 0.75f), new GradientAlphaKey(0f, 1f) });
        var col = ps.colorOverLifetime;
        col.enabled = true;
        col.color = new ParticleSystem.MinMaxGradient(gradient);

        var grow = ps.sizeOverLifetime;
        grow.enabled = true;
        grow.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.8f, 1f, 1.25f));

        var spin = ps.rotationOverLifetime;
        spin.enabled = true;
        spin.z = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);

        skin = holder.GetComponent<ParticleSystemRenderer>();
        skin.renderMode = ParticleSystemRenderMode.Billboard;
        skin.shadowCastingMode = ShadowCastingMode.Off;
        skin.receiveShadows = false;
        // maxParticleSize is a fraction of the screen, so a near puff never covers more than this
        // share of the view.
        skin.maxParticleSize = screenCap;
        skin.sharedMaterial = _cloth;
        FinalAscentFlood.OverWater(skin, true);

        ps.Play();
        return ps;
    }

    private void ClearLook()
    {
        if (_puffs != null) _puffs.Clear();
        if (_veil != null) _veil.Clear();
        _owed = 0f;
        _veilOwed = 0f;
    }

    // ----------------------------------------------------------------- the sound

    /// <summary>The roar: a rumble and a wind layer placed at the nearest point of the wall along x, fading with distance, muffled when far, quieter behind the wall and under the flood.</summary>
    private void Sound()
    {
        bool want = _rolling && _known && !FinalAscentWeatherApi.Muted(Key);
        if (want && _layers.Count == 0)
        {
            _loud = 0f;
            Add(Quake, 1f, Margin, 450f, false);
            Add(Rush, 0.6f, 30f, 160f, true);
        }
        if (_layers.Count == 0) return;

        var camera = Eye();
        var listener = camera != null ? camera.transform.position : Vector3.zero;
        float depth = (_front - listener.x) * _plan.Dir;
        // The sound sits at the nearest point of the wall: the front face when ahead of it, the
        // back face when behind it, and the listener's own x when inside, which gives a distance
        // of zero.
        float across = depth < 0f ? _front : depth > Thick ? _front - _plan.Dir * Thick : listener.x;
        var place = new Vector3(across, listener.y, listener.z);
        foreach (var layer in _layers) layer.Voice.transform.position = place;
        // Loudness moves 0.5 per second, so a fade from full takes 2 s. Behind the wall it aims
        // for half.
        _loud = Mathf.MoveTowards(_loud, want ? (depth > Thick ? BehindLoud : 1f) : 0f, Time.deltaTime * 0.5f);
        float dist = Mathf.Abs(across - listener.x);
        float t = Mathf.InverseLerp(MuffleFar, HearNear, dist);
        // t is 0 at 900 m or more and 1 at 40 m or less. The cutoff rises from 500 Hz to 22000 Hz
        // along t². For example, t = 0.5 gives 500 · 44^0.25 ≈ 1290 Hz.
        float cutoff = MuffleLow * Mathf.Pow(22000f / MuffleLow, t * t);
        float under = FinalAscentFlood.Active ? FinalAscentFlood.Under : 0f;

        foreach (var layer in _layers)
        {
            // Volume is full up to Near and halves at Near + Half. For example, the rumble is at
            // 0.5 at 530 m.
            float fall = 1f / (1f + Mathf.Max(0f, dist - layer.Near) / layer.Half);
            // A full flood halves the volume.
            layer.Voice.volume = _loud * layer.Loud * fall * (1f - 0.5f * under);
            // Only open layers are muffled; the rest keep the filter wide open.
            layer.Muffle.cutoffFrequency = layer.Open ? cutoff : 22000f;
        }
        // Voices are destroyed only once the fade has reached zero.
        if (!want && _loud <= 0f) Silence();
    }

    private void Add(string clipName, float loud, float near, float half, bool open)
    {
        var clip = FinalAscentLarder.Sound(clipName);
        // A missing clip skips that layer. With both clips missing the list stays empty and Sound
        // tries again next frame.
        if (clip == null) return;
        var voice = new GameObject("FA_HaboobVoice");
        voice.transform.SetParent(transform, false);
        var source = voice.AddComponent<AudioSource>();
        source.clip = clip;
        source.loop = true;
        source.volume = 0f;
        source.spatialBlend = 1f;
        source.spread = 90f;
        source.rolloffMode = AudioRolloffMode.Custom;
        // A constant rolloff curve switches off Unity's distance attenuation, since Sound computes
        // the falloff itself.
        source.SetCustomCurve(AudioSourceCurveType.CustomRolloff,
            AnimationCurve.Constant(0f, 1f, 1f));
        source.maxDistance = HearFar;
        source.dopplerLevel = 0f;
        source.playOnAwake = false;
        source.outputAudioMixerGroup = FinalAscentLarder.Bus();
        var muffle = voice.AddComponent<AudioLowPassFilter>();
        muffle.cutoffFrequency = MuffleLow;
        // Each loop starts at a random point in the clip.
        source.time = UnityEngine.Random.Range(0f, clip.length * 0.9f);
        source.Play();
        _layers.Add(new Layer { Voice = source, Muffle = muffle, Loud = loud, Open = open, Near = near, Half = half });
    }

    private void Silence()
    {
        foreach (var layer in _layers) if (layer.Voice != null) GameObject.Destroy(layer.Voice.gameObject);
        _layers.Clear();
        _loud = 0f;
    }

    // ------------------------------------------------------------------ types

    /// <summary>One crossing of the wall, timed on the synced weather clock.</summary>
    private struct Plan
    {
        internal int Seq;
        internal double T0;
        internal float StartX, EndX, Dir, Speed;
        internal int Sweep;     // which pass this is (0 for the first)
        /// <summary>
        /// Thick is added because the crossing ends when the back face, not the front face, reaches
        /// EndX. Max(1, Speed) keeps a zero speed from dividing.
        /// </summary>
        internal float Travel => (Mathf.Abs(EndX - StartX) + Thick) / Mathf.Max(1f, Speed);
    }

    private sealed class Layer
    {
        internal AudioSource Voice;
        internal AudioLowPassFilter Muffle;
        internal float Loud;
        internal bool Open;
        internal float Near, Half;
    }
}
