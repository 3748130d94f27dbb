/*
 * Builds a world-space snow rig of two particle systems and feeds them by hand each frame. Make
 * creates the rig once, and after that each call to Show moves it to a point, sets wind drift on
 * both systems, and runs Sow for the near storm and then Far for the far one. Both systems have a
 * zero emission rate, so every flake comes from an explicit Emit call at the start of a cached
 * lane. Each lane is kept in a ring buffer together with the distance a flake may travel before it
 * reaches rock. Probe runs inside Sow and updates the static Clear and its timestamp, which other
 * code reads through Voting.
 */
using UnityEngine;

namespace TrueFinalAscent;

// The snow onscreen, in two storms.
//
// NEAR is the storm around you. Flakes fall with a fixed color, speed and size range and drift with
// the wind. Lanes are measured into the wind, each from a start point along the fall path until rock
// stops it. A flake sent down a lane gets only the life it needs to reach that rock, so the storm
// ends at the walls rather than passing through them. A few probes a second measure how open the air
// around you is, and the result is kept in Clear.
//
// FAR is the snow carried in from out past the walls, in a much larger box farther upwind. Its lanes
// count only over open air. At the airport they also count where nothing lies beneath. Far snow
// stops at rock the same way.
internal sealed class FinalAscentSnowVisual : MonoBehaviour
{
    private const float Height = 20f;
    private const float Below = 2f;
    private const float Upwind = 14f;
    private const float Lifetime = 0.87f;
    private const float Across = 26f;
    private const float Thickness = 4f;
    private const float FullRate = 6000f;
    private const float FallSpeed = 2.4f;
    private const float Drift = 42f;
    private const float BodyWide = 0.6f;
    private const float BodyLow = 0.6f;
    private const float BodyHigh = 0.8f;
    /// <summary>
    /// Surface normals with y at or above 0.75 (slopes up to about 41 degrees) count as ground, not
    /// wall, when Probe casts along the fall path.
    /// </summary>
    internal const float GroundUp = 0.75f;
    /// <summary>
    /// At 60 frames a second this gives about one probe a frame. Longer frames give up to
    /// ProbesMost probes.
    /// </summary>
    private const float ProbesPerSecond = 60f;
    private const int ProbesMost = 3;
    private const float Smallest = 0.06f;
    private const float Biggest = 0.24f;
    private const float Glow = 1.6f;

    private Material _skin;
    /// <summary>
    /// Caps the flakes emitted per frame by each system. When a frame owes more than this, the
    /// extra is dropped instead of carried forward.
    /// </summary>
    private const int MostPerFrame = 240;
    /// <summary>
    /// Holds the fractional near flakes owed between frames, so a low rate still emits over time.
    /// For example, 6000 × 0.5 × 0.016 s gives 48 flakes in one frame.
    /// </summary>
    private float _owed;
    /// <summary>
    /// Distance in metres back up the fall path that Upstream tests for walls.
    /// </summary>
    private const float Shadow = 15f;

    /// <summary>
    /// True only while Probe has run within the last half second. Sow sets the timestamp to -1 when
    /// the snow stops, which makes this false.
    /// </summary>
    internal static bool Voting => _clearAt >= 0f && Time.time - _clearAt < 0.5f;
    private const float Clearance = 0.4f;
    private const float FarClearance = 3f;
    private const float NearLanesPerSecond = 720f;
    private const float FarLanesPerSecond = 480f;
    private const float NearKeep = 1f;
    private const float FarKeep = 2.5f;
    private const float NearRest = 0.05f;
    private const float FarRest = 0.09f;
    private const float NearSlack = 2f;
    private const float FarSlack = 8f;
    private const float NearJitter = 0.12f;
    private const float FarJitter = 0.4f;
    /// <summary>
    /// A cached lane is reused only if it was measured at a strength within this amount of the
    /// current one, because its stone distance depends on the fall path, and the fall path changes
    /// with strength.
    /// </summary>
    private const float PowerDrift = 0.04f;
    private const int NearLanesMost = 20;
    private const int FarLanesMost = 16;
    /// <summary>
    /// Layer mask for rock, used by every lane raycast and by the far system's collision.
    /// </summary>
    private static readonly int Solid = LayerMask.GetMask("Terrain", "Map");

    /// <summary>
    /// The ring sizes differ (900 near, 1400 far), so far lanes live longer before they are
    /// overwritten.
    /// </summary>
    private readonly Lanes _nearLanes = new(900);
    private readonly Lanes _farLanes = new(1400);
    private float _nearLaneOwed;
    private float _farLaneOwed;

    /// <summary>
    /// Fraction from 0 to 1 of recent probes that reached the player's spot through open air. It
    /// drops to 0 as soon as the snow stops.
    /// </summary>
    internal static float Clear = 1f;
    private static float _clearAt = -1f;
    private float _probeOwed;

    /// <summary>
    /// A point counts as upstream when no solid lies within the clearance sphere around it and
    /// Walled returns false for the segment from 15 m back along the path to the point. The far
    /// storm passes a clearance of 3 m instead of 0.4 m.
    /// </summary>
    private static bool Upstream(Vector3 point, Vector3 path, float clearance = Clearance)
        => !Physics.CheckSphere(point, clearance, Solid, QueryTriggerInteraction.Ignore) &&
           !FinalAscentWeather.Walled(point - path * Shadow, point);

    private ParticleSystem _flakes;
    private ParticleSystemRenderer _rend;
    private ParticleSystem _far;
    private const float FarAcross = 130f;
    private const float FarHeight = 60f;
    private const float FarDeep = 70f;
    private const float FarUpwind = 35f;
    private const float FarRate = 5000f;
    private const float FarLife = 2.5f;
    private const float FarSmallest = 0.15f;
    private const float FarBiggest = 0.6f;
    private const float FarDrop = 300f;
    private const float FarAir = 12f;
    private float _farOwed;
    private bool _anyAir;

    internal static FinalAscentSnowVisual Make()
    {
        var go = new GameObject("FA_SnowVisual");
        // The rig survives scene loads, so one instance can serve for the whole session.
        DontDestroyOnLoad(go);
        var v = go.AddComponent<FinalAscentSnowVisual>();
        // A rig that fails to build is not kept, or a new one would be left behind every frame.
        try { v.Build(); }
        catch { Destroy(go); throw; }
        return v;
    }

    /// <summary>
    /// Destroys only the cloned material. The borrowed original is never destroyed here.
    /// </summary>
    private void OnDestroy()
    {
        if (_skin != null) Destroy(_skin);
    }

    private void Build()
    {
        _flakes = gameObject.AddComponent<ParticleSystem>();
        _rend = GetComponent<ParticleSystemRenderer>();

        // Each system is stopped and cleared before it is configured and is started with Play only
        // at the end, so no flakes are emitted under default settings.
        _flakes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = _flakes.main;
        main.startLifetime = Lifetime;
        main.startSpeed = 0f;
        main.startSize = new(Smallest, Biggest);
        // Colour channels above 1 make the flakes brighter than plain white.
        main.startColor = new Color(2.7f, 2.8f, 3.0f, 1f);
        main.gravityModifier = 0f;
        main.maxParticles = 20000;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.playOnAwake = false;

        var shape = _flakes.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = new(Across, Height, Thickness);
        shape.position = new(0f, (Below + Upwind) * 0.5f, 0f);

        var emission = _flakes.emission;
        emission.enabled = true;
        emission.rateOverTime = 0f;

        var velocity = _flakes.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.World;
        velocity.y = -FallSpeed;

        var noise = _flakes.noise;
        noise.enabled = true;
        noise.strength = 0.6f;
        noise.frequency = 0.28f;
        noise.scrollSpeed = 0.35f;
        noise.damping = true;
        noise.quality = ParticleSystemNoiseQuality.Medium;

        _rend.renderMode = ParticleSystemRenderMode.Stretch;
        _rend.velocityScale = 0f;
        _rend.lengthScale = 1f;
        _rend.alignment = ParticleSystemRenderSpace.View;
        _rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _rend.receiveShadows = false;

        var col = _flakes.collision;
        col.enabled = true;
        col.type = ParticleSystemCollisionType.World;
        col.mode = ParticleSystemCollisionMode.Collision3D;
        col.quality = ParticleSystemCollisionQuality.Medium;
        // Near flakes also stop on the Character layer, so they end at bodies as well as rock. Far
        // flakes collide only with Solid.
        col.collidesWith = LayerMask.GetMask("Terrain", "Map", "Character");
        // A lifetime loss of 1 with full dampen and no bounce removes a flake on its first contact
        // instead of letting it slide.
        col.lifetimeLoss = 1f;
        col.dampen = 1f;
        col.bounce = 0f;
        col.sendCollisionMessages = false;

        // If the borrowed material has a _Color, it is cloned and brightened by Glow (1.6×), and
        // the original is left unchanged. Otherwise it is used as found, which may be null.
        var from = FinalAscentRainVisual.Borrow(out var how, "Snowflake softy", "M_snow-UV");
        if (from != null && from.HasProperty("_Color"))
        {
            _skin = new(from) { name = from.name + " (FA)" };
            _skin.SetColor("_Color", from.GetColor("_Color") * Glow);
            from = _skin;
        }
        _rend.sharedMaterial = from;
        var which = _rend.sharedMaterial != null
            ? _rend.sharedMaterial.name
            : "none";
        Plugin.Log.LogInfo(
            "[FinalAscent] Flakes built - material '" + which + "' from " + how + ", "
            + string.Format("{0:0.##}-{1:0.##} ", main.startSize.constantMin, main.startSize.constantMax)
            + string.Format("wide, color {0}, fall {1:0.#}, drift ", main.startColor.color, FallSpeed)
            + string.Format("{0:0.#}, wall {1:0.#}x{2:0.#}x{3:0.#} in ", Drift, Across, Height, Thickness)
            + string.Format("{0:0.#}m upwind, up to {1:0} per second, lifetime ", Upwind, FullRate)
            + string.Format("{0:0.0}s.", Lifetime));
        // BuildFar must run after the material is assigned, because the far renderer copies
        // _rend.sharedMaterial.
        BuildFar();
        _flakes.Play();
    }

    private void BuildFar()
    {
        var far = new GameObject("Far");
        far.transform.SetParent(transform, false);
        _far = far.AddComponent<ParticleSystem>();
        var rend = far.GetComponent<ParticleSystemRenderer>();

        _far.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = _far.main;
        main.startLifetime = FarLife;
        main.startSpeed = 0f;
        main.startSize = new(FarSmallest, FarBiggest);
        main.startColor = new Color(2.2f, 2.25f, FallSpeed, 1f);
        main.gravityModifier = 0f;
        main.maxParticles = 20000;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.playOnAwake = false;

        var shape = _far.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = new(FarAcross, FarHeight, FarDeep);

        var emission = _far.emission;
        emission.enabled = true;
        emission.rateOverTime = 0f;

        var velocity = _far.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.World;
        velocity.y = -FallSpeed;

        var noise = _far.noise;
        noise.enabled = true;
        noise.strength = 1.1f;
        noise.frequency = 0.28f;
        noise.scrollSpeed = 0.35f;
        noise.damping = true;
        noise.quality = ParticleSystemNoiseQuality.Medium;

        rend.renderMode = ParticleSystemRenderMode.Stretch;
        rend.velocityScale = 0f;
        rend.lengthScale = 1f;
        rend.alignment = ParticleSystemRenderSpace.View;
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rend.receiveShadows = false;
        // The far system shares the near material, including the clone, so destroying _skin
        // affects both systems.
        rend.sharedMaterial = _rend.sharedMaterial;

        var col = _far.collision;
        col.enabled = true;
        col.type = ParticleSystemCollisionType.World;
        col.mode = ParticleSystemCollisionMode.Collision3D;
        col.quality = ParticleSystemCollisionQuality.Medium;
        col.collidesWith = Solid;
        col.lifetimeLoss = 1f;
        col.dampen = 1f;
        col.bounce = 0f;
        col.sendCollisionMessages = false;

        _far.Play();
    }

    /// <summary>
    /// Mirrors Sow for the far box, which is much larger. It has no probing, uses longer lanes and
    /// flake lives, and zero-life flakes are its only cut-off.
    /// </summary>
    private void Far(Vector3 wind, float strength)
    {
        if (_far == null) return;

        var emission = _far.emission;
        emission.rateOverTime = 0f;
        // Refreshed before any lane is measured this frame, because MeasureFar reads it when a
        // downward ray finds nothing.
        _anyAir = FinalAscentPlace.AtAirport();

        var velocity = _far.velocityOverLifetime;
        velocity.x = wind.x * Drift * strength;
        velocity.z = wind.z * Drift * strength;

        // Drift is already set to zero above, so flakes still alive fall straight down. The owed
        // counts and lanes are reset, so a new storm starts with fresh measurements.
        if (strength <= 0f)
        {
            _farOwed = 0f;
            _farLaneOwed = 0f;
            _farLanes.Forget();
            return;
        }

        _farOwed += FarRate * strength * Time.deltaTime;
        var count = Mathf.FloorToInt(_farOwed);
        if (count <= 0) return;
        _farOwed -= count;
        if (count > MostPerFrame) { count = MostPerFrame; _farOwed = 0f; }

        var side = Vector3.Cross(Vector3.up, wind).normalized;
        // The far box is centred 35 m upwind of the rig and 18 m above it.
        var middle = transform.position - wind * FarUpwind + Vector3.up * 18f;
        var fall = wind * (Drift * strength) + Vector3.down * FallSpeed;
        var speed = fall.magnitude;
        // The fall direction combines wind drift and gravity. If it is nearly zero, the wind
        // direction is used instead to avoid dividing by zero.
        var path = speed > 0.01f ? fall / speed : wind;
        // Length of the ray cast for each lane: the distance a flake covers in its full life at
        // this speed.
        var far = speed * FarLife;
        var now = Time.time;
        // Half-extents of the box around middle in which a cached lane may be reused, measured
        // across the wind, upward and along the wind. They cover the ±65, ±30 and ±35 spread of
        // MeasureFar.
        var reach = new Vector3(73f, 38f, 43f);

        _farLaneOwed += FarLanesPerSecond * strength * Time.deltaTime;
        var made = Mathf.Min(Mathf.FloorToInt(_farLaneOwed), FarLanesMost);
        // The whole owed count is subtracted, not the capped one, so lanes beyond FarLanesMost are
        // dropped rather than carried into the next frame.
        _farLaneOwed -= Mathf.FloorToInt(_farLaneOwed);
        // Batch lanes are stored with their last use rest seconds in the past, so Pick can use
        // them at once. Lanes measured on demand below are stored with their last use set to now,
        // so they rest before reuse.
        for (var i = 0; i < made; i++) MeasureFar(middle, side, wind, path, far, strength, now, now - FarRest);

        var emit = new ParticleSystem.EmitParams { applyShapeToPosition = false };
        var emitted = 0;
        for (var i = 0; i < count; i++)
        {
            var lane = _farLanes.Pick(middle, side, wind, reach, strength, now, FarKeep, FarRest);
            if (lane < 0)
            {
                if (emitted >= MostPerFrame) continue;
                emitted++;
                lane = MeasureFar(middle, side, wind, path, far, strength, now, now);
            }
            var stone = _farLanes.Stone(lane);
            // A stone of -1 marks a lane that failed its checks. The flake is skipped, but the
            // lane stays cached so it can block again until it expires.
            if (stone < 0f) continue;
            // A flake lives just long enough to reach rock. When no rock is hit, the stone is
            // infinite, so it lives its full FarLife.
            var live = Mathf.Min(FarLife, stone / speed);
            if (live <= 0f) continue;

            emit.position = _farLanes.Start(lane)
                + side * Random.Range(-FarJitter, FarJitter)
                + Vector3.up * Random.Range(-FarJitter, FarJitter);
            emit.startLifetime = live;
            emit.startSize = Random.Range(FarSmallest, FarBiggest);
            _far.Emit(emit, 1);
        }
    }

    // Out past the walls, a lane is measured high in the wind. It counts only over open air below,
    // or at the airport where nothing lies beneath, and runs along the fall until rock stops it.
    private int MeasureFar(Vector3 middle, Vector3 side, Vector3 wind, Vector3 path, float far,
        float strength, float now, float used)
    {
        var start = middle
            + side * Random.Range(-65f, 65f)
            + Vector3.up * Random.Range(-30f, 30f)
            + wind * Random.Range(-35f, FarUpwind);

        var stone = -1f;
        // If rock lies within 300 m below the start, the lane counts only when that rock is at
        // least 12 m down. If nothing is below, the lane counts only at the airport.
        if ((Physics.Raycast(start, Vector3.down, out var below, FarDrop, Solid)
                ? below.distance >= FarAir
                : _anyAir)
            && Upstream(start, path, FarClearance))
        {
            stone = Physics.Raycast(start, path, out var hit, far, Solid)
                ? hit.distance
                : float.PositiveInfinity;
        }

        // Lanes that fail still get an entry with stone -1, so the same blocked spot is not
        // measured again every frame.
        return _farLanes.Add(start, stone, strength, now, used);
    }

    internal void Show(Vector3 where, Vector3 wind, float strength)
    {
        if (_flakes == null) return;

        transform.position = where;
        // Strength is clamped to 0 to 1 here, and both storms use the clamped value.
        var power = Mathf.Clamp01(strength);

        var velocity = _flakes.velocityOverLifetime;
        velocity.x = wind.x * Drift * power;
        velocity.z = wind.z * Drift * power;

        // Sow must run before Far each frame. Sow updates Clear through Probe, and Far reads no
        // near state, so the order only fixes when each system's debts are paid.
        Sow(where, wind, power);
        Far(wind, power);
    }

    private void Sow(Vector3 where, Vector3 wind, float power)
    {
        var emission = _flakes.emission;
        emission.rateOverTime = 0f;

        // When the snow stops, Clear is set to 0 and every debt and lane is reset. Flakes already
        // in flight play out.
        if (power <= 0f)
        {
            Clear = 0f;
            _clearAt = -1f;
            _owed = 0f;
            _nearLaneOwed = 0f;
            _probeOwed = 0f;
            _nearLanes.Forget();
            return;
        }

        var side = Vector3.Cross(Vector3.up, wind).normalized;
        // The near middle sits 14 m upwind and 8 m up, the same height as the near shape's offset
        // of (2 + 14) × 0.5.
        var middle = where - wind * Upwind + Vector3.up * 8f;
        var fall = wind * (Drift * power) + Vector3.down * FallSpeed;
        var speed = fall.magnitude;
        var path = speed > 0.01f ? fall / speed : wind;
        // For example, with a unit wind at power 0.5, the horizontal speed is 21 and the fall is
        // 2.4, giving a speed of about 21.14 and a reach of about 18.4 m in 0.87 s.
        var far = speed * Lifetime;
        var now = Time.time;

        // Probing runs before the emission early-out, so Clear keeps updating even in frames that
        // owe no flakes.
        Probe(where, wind, side, path);

        _owed += FullRate * power * Time.deltaTime;
        var count = Mathf.FloorToInt(_owed);
        if (count <= 0) return;
        _owed -= count;
        if (count > MostPerFrame) { count = MostPerFrame; _owed = 0f; }

        // Reuse box for near lanes. It covers the ±13 across, ±10 up and ±2 along-wind spread of
        // MeasureNear.
        var reach = new Vector3(15f, 12f, 4f);
        _nearLaneOwed += NearLanesPerSecond * power * Time.deltaTime;
        var made = Mathf.Min(Mathf.FloorToInt(_nearLaneOwed), NearLanesMost);
        _nearLaneOwed -= Mathf.FloorToInt(_nearLaneOwed);
        for (var i = 0; i < made; i++) MeasureNear(where, middle, side, wind, path, far, power, now, now - NearRest);

        var emit = new ParticleSystem.EmitParams { applyShapeToPosition = false };
        var emitted = 0;
        for (var i = 0; i < count; i++)
        {
            var lane = _nearLanes.Pick(middle, side, wind, reach, power, now, NearKeep, NearRest);
            if (lane < 0)
            {
                if (emitted >= MostPerFrame) continue;
                emitted++;
                lane = MeasureNear(where, middle, side, wind, path, far, power, now, now);
            }
            var stone = _nearLanes.Stone(lane);
            if (stone < 0f) continue;
            var live = Mathf.Min(Lifetime, stone / speed);
            // Flakes that would live less than 10% of Lifetime (0.087 s) are skipped. For example,
            // rock 1 m away at a speed of 21.14 gives 0.047 s, so no flake is emitted, while rock
            // 5 m away gives 0.24 s.
            if (live < Lifetime * 0.1f) continue;

            emit.position = _nearLanes.Start(lane)
                + side * Random.Range(-NearJitter, NearJitter)
                + Vector3.up * Random.Range(-NearJitter, NearJitter);
            emit.startLifetime = live;
            emit.startSize = Random.Range(Smallest, Biggest);
            _flakes.Emit(emit, 1);
        }
    }

    // Near you, a lane is measured where the wind carries snow, along with how far a flake may
    // travel there before rock stops it, so each flake covers only the distance it has left.
    private int MeasureNear(Vector3 where, Vector3 middle, Vector3 side, Vector3 wind,
        Vector3 path, float far, float power, float now, float used)
    {
        var start = middle
            + side * Random.Range(-Across * 0.5f, Across * 0.5f)
            + Vector3.up * Random.Range(-10f, 10f)
            + wind * Random.Range(-2f, 2f);

        // A start cut off from the player's spot, or not upstream, is stored as a blocked lane.
        if (FinalAscentWeather.Walled(where, start) || !Upstream(start, path))
            return _nearLanes.Add(start, -1f, power, now, used);

        var stone = Physics.Raycast(start, path, out var hit, far, Solid)
            ? hit.distance
            : float.PositiveInfinity;
        return _nearLanes.Add(start, stone, power, now, used);
    }

    /// <summary>
    /// Casts short rays from the upwind spots that snow would fall from toward the player, and
    /// blends the share that arrive through open air into Clear.
    /// </summary>
    private void Probe(Vector3 where, Vector3 wind, Vector3 side, Vector3 path)
    {
        _probeOwed += ProbesPerSecond * Time.deltaTime;
        // At least one probe runs every frame, even when less than one is owed. The debt is
        // floored at 0, so these extra probes are not paid back later.
        var probes = Mathf.Clamp(Mathf.FloorToInt(_probeOwed), 1, ProbesMost);
        _probeOwed = Mathf.Max(0f, _probeOwed - probes);

        var windward = Vector3.Dot(path, wind);
        // The probe start is pushed back along the fall path until it lies about Upwind metres
        // into the wind. For example, a windward dot of 0.99 gives 14.14 m. Below 0.2, where the
        // path is nearly vertical, the distance stays 14 m.
        var reach = windward > 0.2f ? Upwind / windward : Upwind;
        var outside = 0;
        for (var i = 0; i < probes; i++)
        {
            var start = where + side * Random.Range(-0.6f, 0.6f)
                + Vector3.up * Random.Range(-0.6f, 0.8f)
                - path * reach;
            // A probe fails if it is walled off, if it meets steep rock (normal y below 0.75) on
            // its way in, or if it is not upstream. Hitting flat ground does not count against it.
            if (FinalAscentWeather.Walled(where, start)
                || (Physics.Raycast(start, path, out var hit, reach, Solid) && hit.normal.y < GroundUp)
                || !Upstream(start, path))
                continue;
            outside++;
        }

        var now = (float)outside / probes;
        var seconds = Time.deltaTime;
        // Clear eases toward the new share in two steps: a lerp by 2 × dt, then a fixed step of
        // 0.5 × dt. For example, going from 1 toward 0 at dt 0.016 gives 0.968, then 0.96.
        Clear = Mathf.MoveTowards(Mathf.Lerp(Clear, now, seconds * 2f), now, seconds * 0.5f);
        _clearAt = Time.time;
    }

    /// <summary>
    /// A fixed-size ring of measured lanes. Each lane has a start point, a stone distance, the
    /// strength it was measured at, the time it was measured and the time it was last used.
    /// </summary>
    private sealed class Lanes
    {
        private readonly Vector3[] _start;
        private readonly float[] _stone;
        private readonly float[] _power;
        private readonly float[] _made;
        private readonly float[] _used;
        /// <summary>
        /// _next is the slot overwritten by the next Add, and _count grows until the ring is full
        /// and then stays at its size.
        /// </summary>
        private int _count, _next;

        internal Lanes(int size)
        {
            _start = new Vector3[size];
            _stone = new float[size];
            _power = new float[size];
            _made = new float[size];
            _used = new float[size];
        }

        internal void Forget() { _count = 0; _next = 0; }

        internal int Add(Vector3 start, float stone, float power, float now, float used)
        {
            var i = _next;
            _start[i] = start;
            _stone[i] = stone;
            _power[i] = power;
            _made[i] = now;
            _used[i] = used;
            // Once the ring is full, each Add overwrites the oldest entry.
            _next = (_next + 1) % _start.Length;
            if (_count < _start.Length) _count++;
            return i;
        }

        /// <summary>
        /// Returns the index of a usable cached lane, or -1 when four random tries all fail.
        /// </summary>
        internal int Pick(Vector3 middle, Vector3 side, Vector3 wind, Vector3 reach,
            float power, float now, float keep, float rest)
        {
            if (_count == 0) return -1;
            // A few tries rather than one, so a lane that has just been used does not leave
            // the slot empty that frame.
            for (var attempt = 0; attempt < 4; attempt++)
            {
                var i = Random.Range(0, _count);
                // A lane is rejected if it is older than keep, was used within the last rest
                // seconds, or was measured at a different strength.
                if (now - _made[i] > keep) continue;
                if (now - _used[i] < rest) continue;
                if (Mathf.Abs(_power[i] - power) > PowerDrift) continue;
                // Because middle moves with the player, lanes left behind fall outside the reach
                // box and are no longer picked.
                var gap = _start[i] - middle;
                if (Mathf.Abs(Vector3.Dot(gap, side)) > reach.x) continue;
                if (Mathf.Abs(gap.y) > reach.y) continue;
                if (Mathf.Abs(Vector3.Dot(gap, wind)) > reach.z) continue;
                _used[i] = now;
                return i;
            }
            return -1;
        }

        internal Vector3 Start(int i) => _start[i];
        internal float Stone(int i) => _stone[i];
    }
}
