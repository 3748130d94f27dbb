using UnityEngine;

namespace TrueFinalAscent;

// Live sand for the sandstorm. A box of drifting grains is kept around whoever is being
// watched, flung along the wind and falling slowly, and CONFORMING to the map: the ground
// catches them rather than letting them sink into it.
//
// A second layer, wider and thinner, fills the distance around the near box.
internal sealed class FinalAscentSandVisual : MonoBehaviour
{
    private const string Tag = "[FinalAscent]";

    private static readonly Color Grain = new Color(0.90f, 0.80f, 0.61f, 1f);
    private static readonly Color GrainDark = new Color(0.66f, 0.52f, 0.31f, 1f);
    /// <summary>
    /// Only Terrain and Map count as solid, both for the cell tests and for the far layer's
    /// collision.
    /// </summary>
    private static readonly int Solid = LayerMask.GetMask("Terrain", "Map");

    // The box is 24 metres across, 20 up and 15 deep, centred 5 up and 10 upwind.
    private const float Across = 24f;
    private const float Height = 20f;
    private const float Thickness = 15f;
    private const float Below = 5f;
    private const float Upwind = 10f;

    /// <summary>
    /// One of the 8 x 6 x 4 cells the box is split into: 3 by about 3.33 by 3.75 metres.
    /// </summary>
    private static readonly Vector3 CellSize = new Vector3(Across / 8f, Height / 6f, Thickness / 4f);

    // Grains per second at full strength, and how long each one lives.
    private const float FullRate = 190_000f;
    private const float Lifetime = 0.45f;

    // A slow downward drift rather than a fall, which is why sand settles onto the ground
    // instead of passing through it.
    private const float FallSpeed = 0.8f;

    // How hard the wind flings the grains sideways.
    private const float Drift = 26.0f;

    // Grain sizes, in metres.
    private const float Smallest = 0.018f;
    private const float Biggest = 0.048f;

    // How dark the grains go at night: they follow the sky's daylight
    // (FinalAscentSandSky.Daylight), but never below this.
    private const float NightFloor = 0.33f;
    /// <summary>
    /// One flag per cell, indexed as NearLocal decodes it. All start closed, which matches an
    /// _openCount of zero.
    /// </summary>
    private readonly bool[] _open = new bool[192];
    private const int CellsAcross = 8;
    private const int CellsHigh = 6;
    private const int CellsDeep = 4;
    private const int Cells = 192;
    /// <summary>
    /// Re-testing 24 cells a frame walks all 192 in 8 frames, so a cell's flag can be up to 8
    /// frames old.
    /// </summary>
    private const int CellsPerFrame = 24;

    // How far back along the grains' path a cell must see open air to be sown.
    internal const float Shadow = 25f;

    // Open cells, kept in step as they change; the far layer thins or thickens by it.
    private int _openCount;
    private int _nextCell;
    /// <summary>
    /// The fraction of a grain per cell left over from the last frame, carried so that low rates
    /// still emit over time.
    /// </summary>
    private float _owed;

    // A cell is open when nothing solid is inside it and nothing walls it off along the
    // grains' path.
    private static bool Clear(Vector3 center, Vector3 size, Quaternion turn, Vector3 path)
    {
        // The path check runs from Shadow metres back along the grains' heading to the cell's
        // centre.
        return !Physics.CheckBox(center, size * 0.5f, turn, Solid, QueryTriggerInteraction.Ignore)
            && !FinalAscentWeather.Walled(center - path * Shadow, center);
    }

    internal static FinalAscentSandVisual Make()
    {
        GameObject host = new GameObject("FA_SandVisual");
        // Survives scene loads, so the one object is reused across them.
        DontDestroyOnLoad(host);
        FinalAscentSandVisual visual = host.AddComponent<FinalAscentSandVisual>();
        // A rig that fails to build is not kept, or a new one would be left behind every frame.
        try { visual.Build(); }
        catch { Destroy(host); throw; }
        return visual;
    }

    internal void Show(Vector3 where, Vector3 wind, float strength)
    {
        // There is nothing to drive until Build has made the near layer.
        if (_near == null)
        {
            return;
        }
        transform.position = where;
        if (wind.sqrMagnitude > 0.001f)
        {
            // Local +z points downwind, so the box's negative z lies upwind. A near-zero wind
            // keeps the last facing.
            transform.rotation = Quaternion.LookRotation(wind);
        }
        // Checked first so both renderers are switched before power is decided. Under water the
        // power drops to zero and the layers stop.
        bool hidden = Submerged();
        float power = hidden ? 0f : Mathf.Clamp01(strength);
        var emission = _near.emission;
        // Grains come only from the Emit calls in EmitCell, so the built-in rate stays zero.
        emission.rateOverTime = 0f;

        // At night the grains dim with the sky, but only down to a third: daylight 0.1 still gives
        // 0.33.
        float wanted = Mathf.Max(FinalAscentSandSky.Daylight, NightFloor);
        var main = _near.main;
        main.startColor = new ParticleSystem.MinMaxGradient(
            FinalAscentSandSky.Dim(Grain, wanted), FinalAscentSandSky.Dim(GrainDark, wanted));

        var velocity = _near.velocityOverLifetime;
        velocity.x = new ParticleSystem.MinMaxCurve(wind.x * Drift * power);
        velocity.z = new ParticleSystem.MinMaxCurve(wind.z * Drift * power);
        // Only the sideways drift scales with power. The fall does not.
        velocity.y = new ParticleSystem.MinMaxCurve(-FallSpeed);
        if (power > 0f && !_near.isPlaying)
        {
            _near.Play();
        }
        else if (power <= 0f && _near.isPlaying)
        {
            // StopEmitting lets grains already in the air finish their short life instead of
            // vanishing.
            _near.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
        // Called even at zero power so the carried remainder is reset.
        Sow(wind, power);

        if (_far != null)
        {
            // The two layers drift the same way, so neither is a wall the other crosses.
            var match = _far.main;
            match.startColor = main.startColor;
            var far = _far.velocityOverLifetime;
            far.x = velocity.x;
            far.z = velocity.z;
            far.y = velocity.y;
            if (power > 0f && !_far.isPlaying)
            {
                _far.Play();
            }
            else if (power <= 0f && _far.isPlaying)
            {
                _far.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            SowFar(wind, power);
        }
    }

    // The distance layer, sown like the rain's.
    private Vector3 FarCellCenter(int cell)
    {
        return transform.TransformPoint(FarLocal(cell));
    }

    private const float FarAcross = 100f;
    private const float FarHeight = 30f;
    private const float FarBack = 50f;
    private const float FarAhead = 30f;
    private const float FarBelow = 5f;
    private const int FarCellsAcross = 10;
    private const int FarCellsHigh = 4;
    private const int FarCellsDeep = 8;
    /// <summary>
    /// There are 10 x 4 x 8 = 320 cells, each 10 by 7.5 by 10 metres, spanning 50 metres back to 30
    /// ahead. At 32 a frame, a full sweep takes 10 frames.
    /// </summary>
    private const int FarCells = 10 * 4 * 8;
    private const int FarCellsPerFrame = 32;
    private const float FarRate = 12_000f;
    private const float FarLife = 2f;
    private const float FarSmallest = 0.06f;
    private const float FarBiggest = 0.15f;

    private static readonly Vector3 FarCellSize = new Vector3(
        FarAcross / FarCellsAcross, FarHeight / FarCellsHigh, (FarBack + FarAhead) / FarCellsDeep);

    // Which far cells are open.
    private readonly bool[] _farOpen = new bool[10 * 4 * 8];
    /// <summary>
    /// The index runs across first, then up, then deep. For example, cell 47 is column 7, row 0,
    /// slice 1.
    /// </summary>
    private static Vector3 FarLocal(int cell)
    {
        int a = cell % FarCellsAcross;
        int h = (cell / FarCellsAcross) % 4;
        int d = cell / (FarCellsAcross * 4);
        return new Vector3(
            ((a + 0.5f) / FarCellsAcross - 0.5f) * FarAcross,
            -FarBelow + (h + 0.5f) / FarCellsHigh * FarHeight,
            -FarBack + (d + 0.5f) / FarCellsDeep * (FarBack + FarAhead));
    }

    // True when the cell is close enough to be part of the near box, which owns its area.
    private bool InNear(int cell)
    {
        Vector3 local = transform.InverseTransformPoint(FarCellCenter(cell));
        return Mathf.Abs(local.x) < Across * 0.5f
            && local.y > -Below && local.y < Thickness
            && local.z > -Upwind - Thickness * 0.5f && local.z < -Upwind + Thickness * 0.5f;
    }

    private void SowFar(Vector3 wind, float power)
    {
        // The distance layer's thickness follows the open fraction of the near box's 192 cells.
        float density = FinalAscentRainVisual.FarWanted(_openCount / (float)Cells);
        if (power <= 0f || density <= 0f)
        {
            // Open flags are dropped so that cells are tested again before this layer sows after a
            // pause.
            if (_farOwed != 0f || density <= 0f)
            {
                System.Array.Clear(_farOpen, 0, FarCells);
            }
            _farOwed = 0f;
            return;
        }
        // The grains' actual heading. At power 1 the sideways push of 26 dwarfs the fall of 0.8,
        // so the path is nearly level.
        Vector3 dir = (wind * (Drift * power) + Vector3.down * FallSpeed).normalized;
        for (int i = 0; i < FarCellsPerFrame; i++)
        {
            Vector3 center = FarCellCenter(_farNext);
            // Cells inside the near box are left to it, so the two layers do not double up there.
            _farOpen[_farNext] = !InNear(_farNext) && Clear(center, FarCellSize, transform.rotation, dir);
            _farNext = (_farNext + 1) % FarCells;
        }
        // The rate is spread over all 320 cells, not just the open ones, so more open cells means
        // more grains in total.
        _farOwed += FarRate * power * density * Time.deltaTime / (float)FarCells;
        int each = Mathf.FloorToInt(_farOwed);
        _farOwed -= each;
        if (each <= 0)
        {
            return;
        }
        for (int cell = 0; cell < FarCells; cell++)
        {
            if (_farOpen[cell])
            {
                EmitCell(_far, FarLocal(cell), FarCellSize, each);
            }
        }
    }

    private ParticleSystem _far;
    private int _farNext;
    private float _farOwed;

    private void BuildFar(Material cloth)
    {
        GameObject host = new GameObject("Far");
        host.transform.SetParent(transform, false);
        _far = host.AddComponent<ParticleSystem>();
        // Cleared at once so nothing is emitted until Show plays it.
        _far.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var shape = _far.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = FarCellSize;
        shape.position = Vector3.zero;

        var main = _far.main;
        main.startLifetime = FarLife;
        main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(FarSmallest, FarBiggest);
        main.startColor = new ParticleSystem.MinMaxGradient(Grain, GrainDark);
        main.gravityModifier = 0f;
        // At 12,000 a second, each living 2 seconds, about 24,000 grains are alive at power 1 and
        // density 1, within this cap.
        main.maxParticles = 40_000;
        // World space keeps grains already born in place while the box follows the watched player.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.playOnAwake = false;

        var emission = _far.emission;
        emission.enabled = true;
        emission.rateOverTime = 0f;

        var velocity = _far.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.World;

        var noise = _far.noise;
        noise.enabled = true;
        noise.strength = 1.1f;
        noise.frequency = 0.5f;
        noise.scrollSpeed = 1.4f;
        noise.damping = true;
        noise.quality = ParticleSystemNoiseQuality.Low;

        var renderer = host.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.sharedMaterial = cloth;

        var collision = _far.collision;
        collision.enabled = true;
        collision.type = ParticleSystemCollisionType.World;
        collision.mode = ParticleSystemCollisionMode.Collision3D;
        collision.quality = ParticleSystemCollisionQuality.Low;
        collision.collidesWith = Solid;
        // A grain that touches ground dies there and stops, rather than bouncing.
        collision.lifetimeLoss = 1f;
        collision.dampen = 1f;
        collision.bounce = 0f;
        collision.sendCollisionMessages = false;
    }

    private Vector3 CellCenter(int cell)
    {
        return transform.TransformPoint(NearLocal(cell));
    }

    private static Vector3 NearLocal(int cell)
    {
        // Decoded as 8 across, 6 up, then 4 deep. The box spans -5 to 15 metres up and 17.5 to 2.5
        // metres upwind.
        int a = cell % CellsAcross;
        int h = (cell / CellsAcross) % CellsHigh;
        int d = cell / (CellsAcross * CellsHigh);
        return new Vector3(
            ((a + 0.5f) / CellsAcross - 0.5f) * Across,
            Below + ((h + 0.5f) / CellsHigh - 0.5f) * Height,
            -Upwind + ((d + 0.5f) / CellsDeep - 0.5f) * Thickness);
    }

    // Re-test a handful of cells a frame, and put new grains down in every open one.
    private void Sow(Vector3 wind, float power)
    {
        if (power <= 0f)
        {
            _owed = 0f;
            return;
        }
        Vector3 dir = (wind * (Drift * power) + Vector3.down * FallSpeed).normalized;
        for (int i = 0; i < CellsPerFrame; i++)
        {
            bool open = Clear(CellCenter(_nextCell), CellSize, transform.rotation, dir);
            // _openCount changes only when a flag flips, so it always equals the number of open
            // cells.
            if (open != _open[_nextCell])
            {
                _openCount += open ? 1 : -1;
            }
            _open[_nextCell] = open;
            _nextCell = (_nextCell + 1) % Cells;
        }
        // At full power and 60 frames a second this is about 16.5 grains per open cell per frame.
        // The whole part is emitted and the rest is carried over.
        _owed += FullRate * power * Time.deltaTime / Cells;
        int each = Mathf.FloorToInt(_owed);
        _owed -= each;
        if (each <= 0)
        {
            return;
        }
        for (int cell = 0; cell < Cells; cell++)
        {
            if (_open[cell])
            {
                EmitCell(_near, NearLocal(cell), CellSize, each);
            }
        }
    }

    // Emit into one cell, clipped to the part above the flood's level: no grains are born
    // under water. With no flood the cell is emitted whole.
    private void EmitCell(ParticleSystem ps, Vector3 local, Vector3 size, int each)
    {
        // NaN means no flood level applies, and the whole cell is emitted.
        float level = FinalAscentFlood.Active
            ? FinalAscentFlood.LevelAt(transform.TransformPoint(local))
            : float.NaN;
        var shape = ps.shape;
        if (float.IsNaN(level))
        {
            shape.position = local;
            ps.Emit(each);
            return;
        }
        float centre = transform.position.y + local.y;
        float top = centre + size.y * 0.5f;
        if (top <= level)
        {
            return;
        }
        // This is the share of the cell above water. For a 3.33 metre cell whose top is 1.67
        // metres above the level, half is kept. The shape is halved and centred between the level
        // and the top, and half the grains, rounded up, are emitted.
        float under = Mathf.Clamp01((top - level) / size.y);
        if (under >= 1f)
        {
            shape.position = local;
            ps.Emit(each);
            return;
        }
        shape.position = local + new Vector3(0f, (top + level) * 0.5f - centre, 0f);
        shape.scale = new Vector3(size.x, size.y * under, size.z);
        ps.Emit(Mathf.CeilToInt(each * under));
        // Restored so the next cell is emitted at full size.
        shape.scale = size;
    }

    // Under water the grains are hidden and no longer sown.
    private bool _hidden;

    private bool Submerged()
    {
        bool under = FinalAscentFlood.Active && FinalAscentFlood.Under > 0.5f;
        if (under != _hidden)
        {
            _hidden = under;
            // Renderers are touched only when the state flips, not every frame.
            GetComponent<ParticleSystemRenderer>().enabled = !under;
            if (_far != null)
            {
                _far.GetComponent<ParticleSystemRenderer>().enabled = !under;
            }
        }
        return under;
    }

    private void Build()
    {
        Material cloth = FinalAscentGrit.Cloth();
        // Built first so that _far exists when both renderers are routed over water below.
        BuildFar(cloth);
        _near = gameObject.AddComponent<ParticleSystem>();
        _near.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        // The shape is one cell; EmitCell moves it to each open cell in turn.
        var shape = _near.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = CellSize;
        shape.position = Vector3.zero;

        var main = _near.main;
        main.startLifetime = Lifetime;
        main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(Smallest, Biggest);
        main.startColor = new ParticleSystem.MinMaxGradient(Grain, GrainDark);
        main.gravityModifier = 0f;
        // At full rate about 85,500 grains are alive at once (190,000 x 0.45), within this cap.
        main.maxParticles = 130_000;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.playOnAwake = false;

        var emission = _near.emission;
        emission.enabled = true;
        emission.rateOverTime = 0f;

        var velocity = _near.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.World;

        // Turbulence, so the bank breaks up instead of marching as one sheet.
        var noise = _near.noise;
        noise.enabled = true;
        noise.strength = 1.1f;
        noise.frequency = 0.9f;
        noise.scrollSpeed = 1.4f;
        noise.damping = true;
        noise.quality = ParticleSystemNoiseQuality.Low;

        var renderer = GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.sharedMaterial = cloth;

        // Terrain and Map, and nothing else, so grains stop at the ground. Coarse on
        // purpose: quality LOW.
        var collision = _near.collision;
        collision.enabled = true;
        collision.type = ParticleSystemCollisionType.World;
        collision.mode = ParticleSystemCollisionMode.Collision3D;
        collision.quality = ParticleSystemCollisionQuality.Low;
        collision.collidesWith = LayerMask.GetMask("Terrain", "Map");
        collision.lifetimeLoss = 1f;
        collision.dampen = 1f;
        collision.bounce = 0f;
        collision.sendCollisionMessages = false;

        Plugin.Log.LogInfo(
            $"{Tag} Sand grains built - material '{FinalAscentGrit.Skin}', {Smallest:0.###}-" +
            $"{Biggest:0.###} wide, color {Grain}, fall {FallSpeed:0.#}, drift " +
            $"{Drift:0.#}, box {Across:0}x{Height:0}x{Thickness:0} in " +
            $"{Upwind:0}m upwind, up to {FullRate:0} per second, coarse collision " +
            $"(quality LOW, no ray per grain), far layer up to {FarRate:0} per second.");
        // Both layers are drawn over water through the flood's own pass.
        FinalAscentFlood.OverWater(GetComponent<ParticleSystemRenderer>(), true);
        FinalAscentFlood.OverWater(_far.GetComponent<ParticleSystemRenderer>(), true);
    }

    private ParticleSystem _near;
}
