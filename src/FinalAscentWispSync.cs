using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// Room messages for the Will-o'-Wisps: one lights a batch of wisps on this machine,
/// the other bursts a wisp that somebody else has touched.
/// </summary>
public class FinalAscentWispSync : MonoBehaviour
{
    [PunRPC]
    public void RPC_FinalAscentWisps(float[] spots, byte[] kinds, int[] serials)
    {
        FinalAscentWisps.Light(spots, kinds, serials);
    }

    [PunRPC]
    public void RPC_FinalAscentWispsMore(float[] spots, byte[] kinds, int[] serials)
    {
        FinalAscentWisps.Light(spots, kinds, serials, true);
    }

    [PunRPC]
    public void RPC_FinalAscentWispGone(int serial)
    {
        FinalAscentWisp one = FinalAscentWisps.Find(serial);
        if (one != null) one.Burst();
    }
}

/// <summary>
/// Puts a <see cref="FinalAscentWispSync"/> on every character's view as it wakes, so the
/// wisp messages have somewhere to arrive.
/// </summary>
[HarmonyPatch(typeof(Character), "Awake")]
internal static class FinalAscentWispAttach
{
    private static void Postfix(Character __instance)
    {
        PhotonView view;
        // A view that already has the component is skipped, so a repeated Awake does not add a
        // second receiver.
        if (__instance == null || (view = __instance.GetComponentInParent<PhotonView>()) == null
            || view.GetComponent<FinalAscentWispSync>() != null) return;
        view.gameObject.AddComponent<FinalAscentWispSync>();
        // PUN caches which behaviours take RPCs. Without this refresh, the component added here
        // would not receive the wisp messages.
        view.RefreshRpcMonoBehaviourCache();
    }
}

/// <summary>
/// A will-o'-wisp: a light that drifts around the point it was lit at, looks for a face
/// nearby to hover over, and bursts into its gift when the local player touches it.
/// </summary>
internal sealed class FinalAscentWisp : MonoBehaviour
{
    private const string Tag = "[FinalAscent]";

    /// <summary>
    /// The height it hovers over the face it rests on.
    /// </summary>
    internal const float Height = 1.5f;
    private const float Roam = 7f;
    private const float Pace = 0.035f;     // rad per unscaled second around its centre
    private const float Reach = 3.2f;      // how far it will look for where to rest
    private const float Climb = 0.35f;     // vertical wobble as a fraction of Roam
    private const float Speed = 1.2f;
    private const float Ease = 0.75f;      // seconds to get up to Speed

    private const float Settle = 3f;
    internal const float Room = 0.9f;      // the play-space sphere SmoothDamp is checked against
    private const float Patience = 4f;     // then back to the centre, and look again
    private const float Stick = 0.7f;      // a share of range to change what it lamps on
    private const float Turnrate = 4f;     // how fast its facing follows its aim
    private const float Touch = 1.15f;     // radius of the trigger that collects it

    internal int Serial;               // the machine's own number of this wisp
    private byte _kind;                   // which gift it gives off when it is touched
    private bool _veiled;                 // the ash has it, and what it shows is not the gift at all
    private bool _indoor;                 // the ground is over it, so "up" still means above a ceiling
    private Vector3 _home;
    private Vector3 _base;                // the surface it was lit on
    private Vector3 _up;                  // the way it is facing now
    private Vector3 _held;                // where it is
    private float _seed;
    private float _born;
    private float _hue;                   // the persistent state for Turn, in turn-fraction

    private bool _spun;                   // whether there is a value to start it from yet
    private float _fresh;
    private Vector3 _goal;                // what it is travelling to right now

    private Vector3 _want;            // the place it has gone to look for
    private bool _hasWant;                // whether there is a candidate to look at

    // A search costs several rays, so it runs only every few frames.
    private const int ProbeEvery = 3;
    private const float Sky = 50f;         // how high above a point it looks for a roof
    private const float Sink = 0.3f;       // how deep under a roof it lets it go
    private Vector3 _aim;                 // where its lamp goal is
    private Vector3 _birth;               // for somewhere it can rest at all
    private Vector3 _pace;                // its current velocity
    private bool _going;
    private float _went;                  // when Burst was called, for how long it is seen

    private const float Gone = 0.8f;       // how long it takes a touched wisp to die
    private const float Flash = 2.5f;      // how much brighter it flares as it bursts
    private Light _lamp;
    private ParticleSystem _core;          // the bright centre
    private ParticleSystem _halo;          // the soft halo around it

    private static Material _cloth;        // a soft glow, found in the bundle

    private const float Bright = 9f;       // how far it lights the ground around it, and what makes it worth following
    private const float Range = 18f;
    private const float Wake = 1.5f;       // seconds to grow in when the weather starts

    private static int _warmFrame = -1;

    /// <summary>
    /// How fast a colour-walking wisp turns through the wheel, in turns per second.
    /// </summary>
    private const float Turn = 0.2199999988079071f;

    private static readonly Color Ember = new Color(1f, 0.22f, 0.03f, 1f);
    private static readonly Color Blaze = new Color(1f, 0.72f, 0.16f, 1f);

    private static readonly string[] Banned = {
        "Palm", "Cactus", "Thorn", "Spiky", "Lava",
    };

    /// <summary>
    /// Whether a collider may be lamped on, remembered per collider.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<Collider, bool> _known = new System.Collections.Generic.Dictionary<Collider, bool>();

    private static int _pruneAt = PruneFloor;
    private const int PruneFloor = 512;
    private static bool _hooked;
    internal static bool Allowed(Collider what)
    {
        if (what == null) return false;
        bool got;
        if (_known.TryGetValue(what, out got)) return got;

        if (!_hooked)
        {
            _hooked = true;
            // This is subscribed once. Every scene load drops all remembered colliders and resets
            // the prune threshold.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (_, __) => { _known.Clear(); _pruneAt = PruneFloor; };
        }
        if (_known.Count >= _pruneAt) Prune();

        bool allowed = true;
        Transform up = what.transform;
        // The collider's own object and up to three parents are checked against the banned words.
        // The first match stops the search.
        for (int i = 0; i < 4 && up != null && allowed; i++, up = up.parent)
            foreach (string word in Banned)
                if (up.name.IndexOf(word, System.StringComparison.OrdinalIgnoreCase) >= 0) { allowed = false; break; }
        _known[what] = allowed;
        return allowed;
    }

    /// <summary>
    /// Stops the dictionary holding colliders that were destroyed rather than forgotten.
    /// </summary>
    private static void Prune()
    {
        System.Collections.Generic.List<Collider> gone = null;
        foreach (System.Collections.Generic.KeyValuePair<Collider, bool> pair in _known)
            if (pair.Key == null) { if (gone == null) gone = new System.Collections.Generic.List<Collider>(); gone.Add(pair.Key); }
        if (gone != null) for (int i = 0; i < gone.Count; i++) _known.Remove(gone[i]);
        // The next prune waits until the table has doubled, with 512 as the minimum. For example,
        // 600 survivors set the next prune at 1200, so pruning is not repeated on every new
        // collider.
        _pruneAt = Mathf.Max(PruneFloor, _known.Count * 2);
    }

    internal Vector3 Where { get { return _home; } }
    internal Vector3 Now { get { return _held; } }
    internal bool Going { get { return _going; } }
    /// <summary>
    /// This backdates _born by the larger of Wake and ChaseAfter. A wisp placed this way shows at
    /// full strength at once and may chase straight away.
    /// </summary>
    internal void Arrive(Vector3 now) { _held = now; _goal = now; transform.position = now; _born = Time.unscaledTime - Mathf.Max(Wake, ChaseAfter); }
    internal Vector3 Up { get { return _base; } }
    internal byte Kind { get { return _kind; } }
    private static int _solid;
    /// <summary>The physics layers a wisp may alight on: terrain plus the generic map mask. Built once, lazily.</summary>
    internal static int Solid { get { if (_solid == 0) _solid = (int)HelperFunctions.terrainMapMask | (int)HelperFunctions.DefaultMask; return _solid; } }

    internal static FinalAscentWisp Make(Vector3 where, Vector3 up, byte kind, int serial)
    {
        GameObject host = new GameObject("FA_Wisp");
        host.transform.position = where;
        FinalAscentWisp wisp = host.AddComponent<FinalAscentWisp>();
        wisp.Serial = serial;
        wisp._kind = kind;
        wisp._veiled = FinalAscentWispGift.Veiled;
        wisp._indoor = FinalAscentPlace.AtAirport();
        wisp._home = where;
        wisp._held = where;
        // A near-zero normal falls back to world up, so the cross products in Drift always have a
        // direction.
        wisp._base = up.sqrMagnitude > 0.01f ? up.normalized : Vector3.up;
        wisp._up = wisp._base;
        wisp._aim = wisp._base;
        wisp._goal = where;
        wisp._birth = where;
        // This gives a fixed per-serial value of up to 999 × 37.31. Wisps with different serials
        // sample different parts of the noise.
        wisp._seed = (Mix((uint)serial, 0u) % 1000u) * 37.31f;
        wisp._born = Time.unscaledTime;
        wisp._fresh = Time.unscaledTime;
        wisp.Dress();
        return wisp;
    }

    private void Dress()
    {
        Color tint = FinalAscentWispGift.Shown(_kind, _veiled);

        // It lights the ground around it with no shadows at all.
        _lamp = gameObject.AddComponent<Light>();
        _lamp.type = LightType.Point;
        _lamp.color = tint;
        _lamp.range = Range;
        _lamp.shadows = LightShadows.None;
        // Intensity starts at 0 and is driven each frame by Update.
        _lamp.intensity = 0f;

        // Touch it and you have it. A trigger, because a thing you are supposed to walk
        // into cannot also be a thing in the way.
        gameObject.layer = 9;
        SphereCollider touch = gameObject.AddComponent<SphereCollider>();
        touch.isTrigger = true;
        touch.radius = Touch;

        Glow();

        _core = Work("Core", tint, 0.16f, 120f, 1.1f, 0.95f, 1.35f, 0.02f, true);
        _halo = Work("Halo", new Color(tint.r, tint.g, tint.b, 0.6f), 0.50f, 32f, 1.6f, 2.2f, 3.4f, 0.15f, false);
    }

    private static void Glow()
    {
        if (_cloth != null) return;
        _cloth = FinalAscentLarder.ByName("M_GhostFire Glow") ?? FinalAscentLarder.ByName("FireSmall_Faerie");
        if (_cloth == null)
        {
            Plugin.Log.LogWarning(Tag + " Will-o'-Wisps: no glow material found - they look dark.");
            _cloth = FinalAscentCloudWork.Puff(1f, "Irrlicht");
        }
    }

    private ParticleSystem Work(string name, Color tint, float ball, float rate, float life, float small, float big, float speed, bool solid)
    {
        GameObject host = new GameObject("FA_Wisp" + name);
        host.transform.SetParent(transform, false);
        host.layer = 0;
        ParticleSystem work = host.AddComponent<ParticleSystem>();

        var main = work.main;
        main.startLifetime = life;
        main.startSpeed = speed;
        main.startSize = new ParticleSystem.MinMaxCurve(small, big);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = tint;
        main.gravityModifier = 0f;
        main.maxParticles = 400;
        // Local simulation makes the particles travel with the wisp as it drifts.
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.playOnAwake = true;

        var shape = work.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = ball;

        var emission = work.emission;
        emission.enabled = true;
        emission.rateOverTime = rate;

        var fade = work.colorOverLifetime;
        fade.enabled = true;
        fade.color = new ParticleSystem.MinMaxGradient(Curve(solid));

        var noise = work.noise;
        noise.enabled = true;
        noise.strength = 0.25f;
        noise.frequency = Gone;
        noise.damping = true;
        noise.quality = ParticleSystemNoiseQuality.Medium;
        noise.octaveCount = 1;

        ParticleSystemRenderer renderer = host.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.sharedMaterial = _cloth;
        return work;
    }

    /// <summary>
    /// Solid for most of its life and a clean fade at the end for the core, a soft rise and
    /// fall for the halo.
    /// </summary>
    private static Gradient Curve(bool solid)
    {
        Gradient gradient = new Gradient();
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            solid
                ? new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f), new GradientAlphaKey(1f, Gone), new GradientAlphaKey(0f, 1f) }
                : new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.35f), new GradientAlphaKey(0f, 1f) });
        return gradient;
    }

    private void Update()
    {
        float lift = FinalAscentWisps.Lift;
        // This goes from 0 to 1 over Wake seconds after _born, so a new wisp grows in.
        float wake = Mathf.Clamp01((Time.unscaledTime - _born) / Wake);
        // Once it is going, this falls from 1 to 0 over Gone seconds. Otherwise it stays at 1.
        float vanish = _going ? Mathf.Clamp01(1f - (Time.unscaledTime - _went) / Gone) : 1f;
        float show = lift * wake * vanish;

        if (_lamp != null)
        {
            // On a burst, the lamp starts at 1 + Flash times its brightness, which is 3.5 times,
            // and returns to normal within 0.25 s.
            float flare = _going ? 1f + Flash * Mathf.Clamp01(1f - (Time.unscaledTime - _went) / 0.25f) : 1f;
            _lamp.intensity = Bright * FinalAscentWisps.Gain * show * flare;

            // This kind walks the wheel of colour.
            if (_kind == 5 && !_veiled)
            {
                Color now = Color.HSVToRGB(Wheel(), 0.85f, 1f);
                _lamp.color = now;
                Hue(_core, now, 1f);
                Hue(_halo, now, 0.45f);
            }
            else if (_kind == 7 && !_veiled)
                Flicker();
        }

        // The wisp is removed from the registry before it is destroyed, so a late RPC by serial
        // cannot find a destroyed object.
        if (_going && Time.unscaledTime - _went >= Gone)
        {
            FinalAscentWisps.Forget(this);
            Destroy(gameObject);
            return;
        }
        // A fading or bursting wisp no longer warms, chases or moves.
        if (_going) return;

        Warm(show);
        Drift();
    }

    /// <summary>
    /// Gutters like a flame, between ember and blaze.
    /// </summary>
    private void Flicker()
    {
        float t = Time.unscaledTime;
        float fast = Mathf.PerlinNoise(t * 6f + _seed, 0.37f);     // the guttering, ~6 Hz
        float slow = Mathf.PerlinNoise(t * 19f, _seed);            // and the shove under it
        _lamp.intensity *= 0.6f + 0.6f * fast + 0.25f * (slow - 0.5f);

        Color now = Color.Lerp(Ember, Blaze, Mathf.Clamp01(fast * 0.8f + slow * 0.4f - 0.1f));
        _lamp.color = now;
        Hue(_core, now, 1f);
        Hue(_halo, now, 0.45f);
    }

    /// <summary>
    /// Lit and close, this kind warms the local player a little every couple of seconds.
    /// </summary>
    private const float Warmth = 0.025f;
    private const float WarmEvery = 2f;
    private static float _warm;

    private void Warm(float show)
    {
        // _warmFrame and _warm are shared by all wisps. Only the first qualifying wisp in a frame
        // advances the timer, so several warm wisps close by do not warm faster than one.
        if (_kind != 7 || show < 0.5f || _warmFrame == Time.frameCount) return;
        Character local = Character.localCharacter;
        if (local == null || local.data == null || local.data.dead || local.refs == null || local.refs.afflictions == null) return;
        // 18 m matches the lamp's Range, and the comparison is on squared distance.
        if ((local.Center - _held).sqrMagnitude > 18f * 18f) return;     // only the one it is actually lighting

        _warmFrame = Time.frameCount;
        _warm += Time.deltaTime;
        if (_warm < WarmEvery) return;
        // Subtracting, rather than zeroing, keeps the overshoot. For example, 2.1 s leaves 0.1 s
        // towards the next dose.
        _warm -= WarmEvery;

        FinalAscentWeatherApi.AddStatus("wisps", local.refs.afflictions, CharacterAfflictions.STATUSTYPE.Hot, Warmth);
    }
    private const float ChaseReach = 62.5f;   // metres, measured to the centre

    private float Wheel()
    {
        // This is anchored to the shared weather cycle clock rather than to the wisp's own age.
        // The first call starts the hue there, so it does not jump.
        float now = Mathf.Repeat((float)(FinalAscentWeatherCycle.Now() * Turn), 1f);
        if (!_spun) { _spun = true; _hue = now; }
        _hue = Mathf.Repeat(_hue + Time.deltaTime * Turn, 1f);
        // This is the signed shortest way round the wheel, in [-0.5, 0.5). For example, now 0.95
        // and _hue 0.05 give a pull of -0.1, so the hue goes back across 0 rather than forward by
        // 0.9.
        float pull = Mathf.Repeat(now - _hue + 0.5f, 1f) - 0.5f;
        // The pull is eased in at up to twice the frame time per frame. The hue keeps turning on
        // its own but is drawn towards the shared cycle time, so wisps stay roughly in step.
        _hue = Mathf.Repeat(_hue + pull * Mathf.Min(1f, Time.deltaTime * 2f), 1f);
        return _hue;
    }

    /// <summary>
    /// Recolour a work system in place; the start colour only affects what is spawned next.
    /// </summary>
    private static void Hue(ParticleSystem work, Color tint, float alpha)
    {
        if (work == null) return;
        var main = work.main;
        main.startColor = new Color(tint.r, tint.g, tint.b, alpha);
    }
    private const float ChaseSpeed = 3.3f;
    private const float ChaseEase = 0.4f;
    private const float ChaseAfter = 3f;      // a wisp just met should still be awed for a moment

    private Character _prey;                  // a wisp follows one player until they are lost
    private uint _picks;                      // advances with every pick, so switching target is not pinned to one roll
    private static readonly System.Collections.Generic.List<Character> Candidates = new System.Collections.Generic.List<Character>();

    /// <summary>
    /// In the nightmare, a wisp picks a player in reach and goes after them.
    /// </summary>
    private bool Chase()
    {
        // There is no chasing outside the nightmare, or within ChaseAfter seconds of being lit.
        if (!FinalAscentWeatherApi.Nightmare("wisps") || Time.unscaledTime - _born < ChaseAfter) return false;
        if (!Hunts(_prey))
        {
            _prey = null;
            Candidates.Clear();
            foreach (Character one in Character.AllCharacters)
                if (Hunts(one)) Candidates.Add(one);
            if (Candidates.Count == 0) return false;
            Candidates.Sort((x, y) => x.photonView.ViewID.CompareTo(y.photonView.ViewID));
            // Candidates are sorted by view ID, so the pick does not depend on the order of
            // AllCharacters. Mixing in _picks, which then advances, means a re-pick after losing
            // prey need not land on the same index.
            _prey = Candidates[(int)(Mix((uint)Serial, _picks++) % (uint)Candidates.Count)];
            Plugin.Detail(string.Format("{0} Wisp {1}: hunting {2} ({3} in range).", Tag, Serial, _prey.characterName, Candidates.Count));
        }
        _goal = _prey.Center;
        // While chasing, the wisp faces world up, not a surface.
        _aim = Vector3.up;
        _fresh = Time.unscaledTime;
        return true;
    }

    private bool Hunts(Character one)
    {
        if (one == null || one.data == null || one.data.dead || one.isBot || one.isZombie || one.photonView == null) return false;
        return (one.Center - _held).sqrMagnitude < ChaseReach * ChaseReach;
    }

    internal static uint Mix(uint a, uint b)
    {
        uint h = a * 2654435761u ^ b * 2246822519u;
        uint m = (h ^ h >> 15) * 739982445u;
        return m ^ m >> 12;
    }

    private void Drift()
    {
        if (Chase())
        {
            Pursue();
            _up = Vector3.Slerp(_up, _aim, Time.deltaTime * Turnrate).normalized;
            transform.position = _held;
            return;
        }

        // The modulo keeps the noise input small enough that float precision does not make the
        // drift step on a long-running cycle. _seed offsets each wisp's path.
        float t = (float)(FinalAscentWeatherCycle.Now() * Pace % 4096d) + _seed;
        float wide = (Mathf.PerlinNoise(t, _seed) - 0.5f) * 2f;
        float dive = (Mathf.PerlinNoise(_seed, t) - 0.5f) * 2f;
        float rise = (Mathf.PerlinNoise(t * 0.8f, t * 0.4f) - 0.5f) * 2f;   // its own vertical meander, so it reaches up and comes down again

        Vector3 side = Vector3.Cross(_base, Vector3.up);
        // When the base is parallel to world up, that cross product vanishes, so forward is used
        // instead.
        if (side.sqrMagnitude < 0.01f) side = Vector3.Cross(_base, Vector3.forward);
        side.Normalize();
        Vector3 along = Vector3.Cross(_base, side);

        Vector3 goal = _home + (side * wide + along * dive) * Roam + Vector3.up * (rise * Roam * Climb);

        // The probes sample terrain that does not move, so the search runs every few frames,
        // and between looks the goal is drifted along rather than snapped.
        if ((uint)(Time.frameCount + Serial) % ProbeEvery == 0)
        {
            _hasWant = false;
            // The nearest allowed face to the roam goal, lifted off it along its normal, and
            // only if that point is somewhere to rest.
            if (Nearest(goal, side, along, out Vector3 face, out Vector3 up))
            {
                Vector3 want = face + up * Height;
                if (Fits(want, face, up))
                {
                    _want = want;
                    _hasWant = true;
                    _aim = up;
                    _fresh = Time.unscaledTime;
                }
            }
        }

        // Once somewhere to go has been found, travel to it.
        if (_hasWant) _goal = Vector3.Lerp(_goal, _want, Time.deltaTime * 3f);

        // Nothing found for a while: back to where it was lit.
        if (Time.unscaledTime - _fresh > Patience) { _goal = _birth; _aim = _base; }

        Step(Speed, Ease);
        _up = Vector3.Slerp(_up, _aim, Time.deltaTime * 4f).normalized;
        transform.position = _held;
    }

    /// <summary>
    /// One smoothed step towards the goal, taken only if it stays clear; otherwise it slows down.
    /// </summary>
    private void Step(float most, float ease)
    {
        Vector3 next = Vector3.SmoothDamp(_held, _goal, ref _pace, ease, most, Time.deltaTime);
        // A blocked step is not taken. The velocity decays instead, so the wisp stalls rather than
        // pushing into geometry.
        if (Clear(next)) { _held = next; return; }
        _pace = Vector3.Lerp(_pace, Vector3.zero, Time.deltaTime * 6f);
    }

    /// <summary>
    /// Go there. When the direct way is not free, take the first way that is.
    /// </summary>
    private void Pursue()
    {
        Vector3 was = _held;
        Step(ChaseSpeed, ChaseEase);
        // A move of more than 1 cm means the direct step worked. Otherwise it tries the sidesteps.
        if ((_held - was).sqrMagnitude > 1e-4f) return;

        Vector3 away = _goal - _held;
        away.y = 0f;
        Vector3 forward = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
        Vector3 side = Vector3.Cross(Vector3.up, forward);
        float stride = ChaseSpeed * Time.deltaTime;

        // Over the top first, then to either side.
        foreach (Vector3 dir in new[] { Vector3.up, (Vector3.up + forward).normalized, side, -side })
        {
            Vector3 to = _held + dir * stride;
            if (!Clear(to)) continue;
            _held = to;
            _pace = dir * ChaseSpeed;
            return;
        }
    }

    /// <summary>
    /// Whether a position has no overlap with solid geometry within the play-space sphere.
    /// </summary>
    private static bool Clear(Vector3 where)
    {
        return !Physics.CheckSphere(where, Room, Solid);
    }

    /// <summary>
    /// Whether a candidate is somewhere to rest: clear, reachable straight off its face,
    /// and, outdoors, not under a roof.
    /// </summary>
    private bool Fits(Vector3 where, Vector3 face, Vector3 up)
    {
        if (!Clear(where)) return false;
        // Nothing between a point just off the face and where it wants to be.
        if (Physics.Linecast(face + up * 0.15f, where, Solid)) return false;

        // Indoors the ground is above it too, so the roof check is skipped there.
        RaycastHit roof;
        // The ray starts Sky metres above and runs 100 m down, reaching about 50 m below the
        // point. A hit more than Sink above the point counts as a roof.
        if (!_indoor && Physics.Raycast(where + Vector3.up * Sky, Vector3.down, out roof, 100f, Solid)
            && where.y < roof.point.y - Sink)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// The nearest allowed face: straight down its own up first, then up and the four ways
    /// around it. A face around it wins only if it is clearly nearer than the one below.
    /// </summary>
    private bool Nearest(Vector3 from, Vector3 side, Vector3 along, out Vector3 face, out Vector3 up)
    {
        face = from;
        up = _up;
        float dUp = float.MaxValue;
        RaycastHit vert;
        // The downward probe follows the current facing, not world down, so a wisp resting on a
        // wall looks into the wall.
        if (Physics.Raycast(from, -_up, out vert, Reach, Solid) && Allowed(vert.collider))
        {
            dUp = vert.distance;
            face = vert.point;
            up = vert.normal;
        }
        float dAround = float.MaxValue;
        Vector3 place = face;
        Vector3 pace = up;

        for (int i = 0; i < 5; i++)
        {
            Vector3 dir = i == 0 ? _up : i == 1 ? side : i == 2 ? -side : i == 3 ? along : -along;
            RaycastHit hit;
            if (Physics.Raycast(from, dir, out hit, Reach, Solid) && hit.distance < dAround && Allowed(hit.collider))
            {
                dAround = hit.distance;
                place = hit.point;
                pace = hit.normal;
            }
        }

        // A face around it replaces the one below only when it is nearer than Stick times that
        // distance. For example, with the face below at 3 m, a side hit must be under 2.1 m. When
        // nothing was found below, any hit around wins.
        if (dAround < dUp * Stick || dUp == float.MaxValue)
        {
            face = place;
            up = pace;
            // This returns false when none of the five rays hit an allowed face either.
            return dAround < float.MaxValue;
        }
        return dUp < float.MaxValue;
    }

    private void OnTriggerEnter(Collider other)
    {
        // Triggers are ignored, so other trigger volumes never collect it. Only the local, living,
        // non-immune player collects it.
        if (_going || other == null || other.isTrigger) return;
        Character who;
        if (!CharacterRagdoll.TryGetCharacterFromCollider(other, out who)) return;
        if (who == null || !who.IsLocal || who.data == null || who.data.dead) return;
        if (FinalAscentWeatherApi.Immune(who, "wisps")) return;

        FinalAscentWispGift.Give(_kind, who, transform.position);
        FinalAscentWeatherApi.Deed("wisps", 208, 1f);
        Burst();

        Character local = Character.localCharacter;
        // The toucher has already burst its own copy, so the message goes only to the others, by
        // serial.
        if (local != null && local.refs != null && local.refs.view != null && PhotonNetwork.InRoom)
            local.refs.view.RPC("RPC_FinalAscentWispGone", RpcTarget.Others, Serial);
    }

    internal void Burst()
    {
        // Burst and Fade both end here when a wisp is already going. A second touch or a repeated
        // message does nothing.
        if (_going) return;
        _going = true;
        _went = Time.unscaledTime;
        Scatter(_core, 34, 5.5f);
        Scatter(_halo, 16, 3f);
        FinalAscentWispGift.Chime(transform.position);
    }

    private static void Scatter(ParticleSystem work, int many, float speed)
    {
        if (work == null) return;
        var emission = work.emission;
        // Continuous emission is turned off, so only this one burst is shown, and each particle
        // lives Gone seconds.
        emission.rateOverTime = 0f;
        var main = work.main;
        main.startSpeed = speed;
        main.startLifetime = Gone;
        work.Emit(many);
    }

    /// <summary>Seconds since the wisp came to be.</summary>
    internal float Age => Time.unscaledTime - _born;

    /// <summary>Takes the wisp away at once, without a burst or a chime (it turns into something else).</summary>
    internal void Vanish()
    {
        _going = true;
        _went = Time.unscaledTime;
        Destroy(gameObject);
    }

    internal void Fade()
    {
        if (_going) return;
        _going = true;
        _went = Time.unscaledTime;
        Hush(_core);
        Hush(_halo);
    }

    private static void Hush(ParticleSystem work)
    {
        // StopEmitting lets the particles already out finish their life instead of vanishing.
        if (work != null) work.Stop(true, ParticleSystemStopBehavior.StopEmitting);
    }
}
