/*
 * Draws wind-blown sand as two particle systems on one persistent host. Show moves the host to a
 * given point and turns its forward axis toward the wind. Neither system emits on its own. Each
 * Show call rechecks a slice of a grid of box cells for overlap with Terrain or Map geometry and
 * for FinalAscentWeather.Walled along the grains' path, then emits grains by hand into the cells
 * found clear. The near grid is 8x6x4 cells in a 24x20x15 m box upwind of the host, and the far
 * grid is 10x4x8 cells over 100x30x80 m. The far grid skips cells inside the near box and scales
 * its rate by FinalAscentRainVisual.FarWanted of the near grid's open fraction.
 */
using UnityEngine;
namespace TrueFinalAscent
{
    // The sand you watch cross the sky: small grains carried downwind.
    internal sealed class FinalAscentSandVisual : MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Base grain colors. Show replaces them each call with versions dimmed for daylight.
        /// </summary>
        private static readonly Color Grain = new Color(0.9f, 0.8f, 0.61f, 1f);
        private static readonly Color GrainDark = new Color(0.66f, 0.52f, 0.31f, 1f);
        private static readonly int Solid = LayerMask.GetMask("Terrain", "Map");
        /// <summary>
        /// Size of one near cell, equal to Across/CellsAcross, Height/CellsHigh and
        /// Thickness/CellsDeep (3 x 3.33 x 3.75 m). Keep it in step with those constants.
        /// </summary>
        private static readonly Vector3 CellSize = new Vector3(3f, 10f / 3f, 15f / 4f);
        private ParticleSystem _near;
        /// <summary>
        /// One open flag per near cell (192 entries), indexed the same way NearLocal decodes a
        /// cell.
        /// </summary>
        private readonly bool[] _open = new bool[8 * 6 * 4];
        private const float Across = 24f;
        private const float Height = 20f;
        private const float Thickness = 15f;
        private const float Below = 5f;
        /// <summary>
        /// The near box centre sits 10 m along local -z, which is upwind once Show has turned the
        /// host to face the wind.
        /// </summary>
        private const float Upwind = 10f;
        /// <summary>
        /// Grains per second with every near cell open at full power. With a 0.45 s lifetime that
        /// keeps about 85,500 alive, under the 130,000 cap.
        /// </summary>
        private const float FullRate = 190000f;
        private const float Lifetime = 0.45f;
        private const float FallSpeed = 0.8f;
        private const float Drift = 26f;
        private const float Smallest = 0.018f;
        private const float Biggest = 0.048f;
        private const int CellsAcross = 8;
        private const int CellsHigh = 6;
        private const int CellsDeep = 4;
        private const int Cells = CellsAcross * CellsHigh * CellsDeep;
        /// <summary>
        /// Each call rechecks 24 cells, so the whole 192-cell near grid is refreshed every 8 calls.
        /// </summary>
        private const int CellsPerFrame = 24;
        /// <summary>
        /// How far back along the grains' path Clear starts its Walled test.
        /// </summary>
        internal const float Shadow = 25f;
        /// <summary>
        /// Always equals the number of true flags in _open. Sow adjusts it only when a flag flips,
        /// and all flags start false with the count at 0.
        /// </summary>
        private int _openCount;
        private int _nextCell;
        /// <summary>
        /// Fractional grains carried between calls, so per-frame amounts below one still add up to
        /// emissions.
        /// </summary>
        private float _owed;
        /// <summary>
        /// Lowest light used for dimming, so grains stay visible at night.
        /// </summary>
        private const float NightFloor = 0.33f;

        private void Build()
        {
            // The far layer is built first and shares the same material.
            Material cloth = FinalAscentGrit.Cloth();
            BuildFar(cloth);
            // Adding a ParticleSystem also adds the ParticleSystemRenderer that GetComponent below
            // relies on. Stopping and clearing at once keeps it idle until Show.
            _near = gameObject.AddComponent<ParticleSystem>();
            _near.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var shape = _near.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            // The emit shape is a single cell; Sow moves shape.position to each open cell before
            // emitting.
            shape.scale = new Vector3(Across / CellsAcross, Height / CellsHigh, Thickness / CellsDeep);
            shape.position = Vector3.zero;
            var main = _near.main;
            main.startLifetime = Lifetime;
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(Smallest, Biggest);
            main.startColor = new ParticleSystem.MinMaxGradient(Grain, GrainDark);
            main.gravityModifier = 0f;
            main.maxParticles = 130000;
            // World simulation leaves grains already emitted in place when Show moves or turns the
            // host.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.playOnAwake = false;
            var emission = _near.emission;
            emission.enabled = true;
            // Zero rate means grains come only from the Emit calls in Sow.
            emission.rateOverTime = 0f;
            var motion = _near.velocityOverLifetime;
            motion.enabled = true;
            motion.space = ParticleSystemSimulationSpace.World;
            var noise = _near.noise;
            noise.enabled = true;
            noise.strength = 1.1f;
            noise.frequency = 0.9f;
            noise.scrollSpeed = 1.4f;
            noise.damping = true;
            noise.quality = ParticleSystemNoiseQuality.Low;
            var draw = GetComponent<ParticleSystemRenderer>();
            draw.renderMode = ParticleSystemRenderMode.Billboard;
            draw.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            draw.receiveShadows = false;
            draw.sharedMaterial = cloth;
            var col = _near.collision;
            col.enabled = true;
            col.type = ParticleSystemCollisionType.World;
            col.mode = ParticleSystemCollisionMode.Collision3D;
            col.quality = ParticleSystemCollisionQuality.Low;
            col.collidesWith = Solid;
            // Full lifetime loss kills a grain on its first hit with Terrain or Map, so sand never
            // piles up or slides.
            col.lifetimeLoss = 1f;
            col.dampen = 1f;
            col.bounce = 0f;
            col.sendCollisionMessages = false;
            Plugin.Log.LogInfo($"{Tag} Sand grains built - material '{FinalAscentGrit.Skin}', {Smallest:0.###}-" +
                $"{Biggest:0.###} wide, color {Grain}, fall {FallSpeed:0.#}, drift " +
                $"{Drift:0.#}, box {Across:0}x{Height:0}x{Thickness:0} in " +
                $"{Upwind:0}m upwind, up to {FullRate:0} per second, coarse collision " +
                $"(quality LOW, no ray per grain), far layer up to {FarRate:0} per second.");
        }

        private const float FarAcross = 100f;
        private const float FarHeight = 30f;
        private const float FarBack = 50f;
        private const float FarAhead = 30f;
        private ParticleSystem _far;
        private const int FarCellsAcross = 10;
        private const int FarCellsHigh = 4;
        private const int FarCellsDeep = 8;
        private const int FarCells = FarCellsAcross * FarCellsHigh * FarCellsDeep;
        private const int FarCellsPerFrame = 32;
        private const float FarRate = 12000f;
        private const float FarLife = 2f;
        private const float FarSmallest = 0.06f;
        private const float FarBiggest = 0.15f;
        private int _farNext;
        private float _farOwed;
        private readonly bool[] _farOpen = new bool[FarCells];
        private const float FarBelow = 5f;
        private static readonly Vector3 FarCellSize =
            new Vector3(FarAcross / (float)FarCellsAcross, FarHeight / FarCellsHigh,
                        (FarAhead + FarBack) / (float)FarCellsDeep);
        /// <summary>
        /// A cell counts as clear only if its box overlaps nothing on the Terrain or Map layers and
        /// Walled is false for the segment from 25 m back along the unit path to the cell centre.
        /// </summary>
        private static bool Clear(Vector3 center, Vector3 size, Quaternion turn, Vector3 path)
        {
            return !Physics.CheckBox(center, size * 0.5f, turn, Solid, QueryTriggerInteraction.Ignore)
                && !FinalAscentWeather.Walled(center - path * Shadow, center);
        }

        internal static FinalAscentSandVisual Make()
        {
            GameObject host = new GameObject("FA_SandVisual");
            Object.DontDestroyOnLoad(host);
            FinalAscentSandVisual visual = host.AddComponent<FinalAscentSandVisual>();
            visual.Build();
            return visual;
        }

        internal void Show(Vector3 where, Vector3 wind, float strength)
        {
            if (_near == null) return;
            transform.position = where;
            // With almost no wind the previous rotation is kept, and LookRotation never sees a
            // zero vector.
            if (wind.sqrMagnitude > 0.001f) transform.rotation = Quaternion.LookRotation(wind);
            float power = Mathf.Clamp01(strength);
            var rate = _near.emission;
            // Reset on every call, so emission stays entirely manual.
            rate.rateOverTime = 0f;
            // Example: Daylight 0.1 is raised to 0.33 before dimming.
            float light = Mathf.Max(FinalAscentSandSky.Daylight, NightFloor);
            var col = _near.main;
            col.startColor = new ParticleSystem.MinMaxGradient(
                FinalAscentSandSky.Dim(Grain, light), FinalAscentSandSky.Dim(GrainDark, light));
            var drift = _near.velocityOverLifetime;
            // Horizontal drift is the wind scaled by 26 times power; the wind's y is ignored and
            // grains always sink at 0.8.
            drift.x = new ParticleSystem.MinMaxCurve(wind.x * Drift * power);
            drift.z = new ParticleSystem.MinMaxCurve(wind.z * Drift * power);
            drift.y = new ParticleSystem.MinMaxCurve(-FallSpeed);
            if (power > 0f && !_near.isPlaying) _near.Play();
            else if (power <= 0f && _near.isPlaying)
                _near.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            Sow(wind, power);
            // Far layer (same transform, same wind, same dimming).
            if (_far != null)
            {
                var fcol = _far.main;
                // Copies the near layer's freshly dimmed colours and drift, so both layers match.
                fcol.startColor = col.startColor;
                var fdrift = _far.velocityOverLifetime;
                fdrift.x = drift.x; fdrift.z = drift.z; fdrift.y = drift.y;
                if (power > 0f && !_far.isPlaying) _far.Play();
                else if (power <= 0f && _far.isPlaying)
                    _far.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                SowFar(wind, power);
            }
        }

        private Vector3 FarCellCenter(int cell)
        {
            return transform.TransformPoint(FarLocal(cell));
        }

        private static Vector3 FarLocal(int cell)
        {
            // A cell index packs x + 10*y + 40*z. Example: cell 57 gives x 7, y 1, z 1, which is
            // local (25, 6.25, -35).
            int x = cell % FarCellsAcross;
            int y = (cell / FarCellsAcross) % FarCellsHigh;
            int z = cell / (FarCellsAcross * FarCellsHigh);
            return new Vector3(((x + 0.5f) / FarCellsAcross - 0.5f) * FarAcross,
                -FarBelow + (y + 0.5f) / FarCellsHigh * FarHeight,
                -FarBack + (z + 0.5f) / FarCellsDeep * (FarAhead + FarBack));
        }

        // The far layer skips cells that lie inside the near layer's box.
        private bool InNear(int cell)
        {
            // Converting back to local gives FarLocal(cell), tested against the near box: x in
            // -12..12, y in -5..15, z in -17.5..-2.5.
            Vector3 l = transform.InverseTransformPoint(FarCellCenter(cell));
            return Mathf.Abs(l.x) < Across * 0.5f &&
                   l.y > -Below && l.y < Height - Below &&
                   l.z > -Upwind - 0.5f * Thickness && l.z < -Upwind + 0.5f * Thickness;
        }

        private void SowFar(Vector3 wind, float power)
        {
            float weight = FinalAscentRainVisual.FarWanted(_openCount / (float)Cells);
            if (power <= 0f || weight <= 0f)
            {
                // Clearing the flags means a new spell starts with no far cells open until the
                // sweep rechecks them.
                if (_farOwed != 0f || weight <= 0f) System.Array.Clear(_farOpen, 0, FarCells);
                _farOwed = 0f;
                return;
            }
            // Direction the grains travel, normalized. Example: wind (0,0,1) at power 1 gives
            // (0,-0.8,26) normalized.
            Vector3 path = (wind * (Drift * power) + Vector3.down * FallSpeed).normalized;
            for (int i = 0; i < FarCellsPerFrame; i++)
            {
                Vector3 c = FarCellCenter(_farNext);
                _farOpen[_farNext] = !InNear(_farNext) && Clear(c, FarCellSize, transform.rotation, path);
                // 32 cells per call, so the 320 far cells are refreshed every 10 calls.
                _farNext = (_farNext + 1) % FarCells;
            }
            // Example: power 1, weight 1 and 1/60 s give 0.625 per cell, so each open cell gets
            // one grain on the calls where the carry crosses a whole number.
            _farOwed += FarRate * power * weight * Time.deltaTime / FarCells;
            int count = Mathf.FloorToInt(_farOwed);
            _farOwed -= count;
            if (count <= 0) return;
            var shape = _far.shape;
            for (int i = 0; i < FarCells; i++)
                if (_farOpen[i])
                {
                    // Works in host space because the Far child sits at the host's origin with no
                    // rotation.
                    shape.position = FarLocal(i);
                    _far.Emit(count);
                }
        }

        private void BuildFar(Material cloth)
        {
            GameObject g = new GameObject("Far");
            // Passing false keeps a zero local position and identity rotation, which the far cell
            // positions rely on.
            g.transform.SetParent(transform, false);
            _far = g.AddComponent<ParticleSystem>();
            _far.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var shape = _far.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(FarAcross / FarCellsAcross, FarHeight / FarCellsHigh, (FarAhead + FarBack) / FarCellsDeep);
            shape.position = Vector3.zero;
            var main = _far.main;
            main.startLifetime = FarLife;
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(FarSmallest, FarBiggest);
            main.startColor = new ParticleSystem.MinMaxGradient(Grain, GrainDark);
            main.gravityModifier = 0f;
            // 12,000 per second over a 2 s life keeps at most about 24,000 grains, under this cap.
            main.maxParticles = 40000;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.playOnAwake = false;
            var emission = _far.emission;
            emission.enabled = true;
            emission.rateOverTime = 0f;
            var motion = _far.velocityOverLifetime;
            motion.enabled = true;
            motion.space = ParticleSystemSimulationSpace.World;
            var noise = _far.noise;
            noise.enabled = true;
            noise.strength = 1.1f;
            // Lower noise frequency than the near layer, giving broader swirls for the larger,
            // longer-lived grains.
            noise.frequency = 0.5f;
            noise.scrollSpeed = 1.4f;
            noise.damping = true;
            noise.quality = ParticleSystemNoiseQuality.Low;
            var draw = g.GetComponent<ParticleSystemRenderer>();
            draw.renderMode = ParticleSystemRenderMode.Billboard;
            draw.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            draw.receiveShadows = false;
            draw.sharedMaterial = cloth;
            var col = _far.collision;
            col.enabled = true;
            col.type = ParticleSystemCollisionType.World;
            col.mode = ParticleSystemCollisionMode.Collision3D;
            col.quality = ParticleSystemCollisionQuality.Low;
            col.collidesWith = Solid;
            col.lifetimeLoss = 1f;
            col.dampen = 1f;
            col.bounce = 0f;
            col.sendCollisionMessages = false;
        }

        private Vector3 CellCenter(int cell)
        {
            return transform.TransformPoint(NearLocal(cell));
        }

        private static Vector3 NearLocal(int cell)
        {
            // A cell index packs x + 8*y + 48*z. Example: cell 0 is local (-10.5, -3.33, -15.625).
            int x = cell % CellsAcross;
            int y = (cell / CellsAcross) % CellsHigh;
            int z = cell / (CellsAcross * CellsHigh);
            return new Vector3(((x + 0.5f) / CellsAcross - 0.5f) * Across,
                Below + ((y + 0.5f) / CellsHigh - 0.5f) * Height,
                -Upwind + ((z + 0.5f) / CellsDeep - 0.5f) * Thickness);
        }

        private void Sow(Vector3 wind, float power)
        {
            // With no power the carry is dropped and no cells are rechecked, so the flags and
            // _openCount keep their last values.
            if (power <= 0f) { _owed = 0f; return; }
            Vector3 path = (wind * (Drift * power) + Vector3.down * FallSpeed).normalized;
            for (int i = 0; i < CellsPerFrame; i++)
            {
                bool now = Clear(CellCenter(_nextCell), CellSize, transform.rotation, path);
                // Keeps _openCount in step with the flags without recounting all 192.
                if (now != _open[_nextCell]) _openCount += now ? 1 : -1;
                _open[_nextCell] = now;
                _nextCell = (_nextCell + 1) % Cells;
            }
            // Example: power 1 at 1/60 s gives about 16.49 per cell. Sixteen grains go into each
            // open cell and 0.49 carries over, or 3,072 grains if all cells are open.
            _owed += FullRate * power * Time.deltaTime / Cells;
            int count = Mathf.FloorToInt(_owed);
            _owed -= count;
            if (count <= 0) return;
            var shape = _near.shape;
            for (int i = 0; i < Cells; i++)
            {
                if (!_open[i]) continue;
                // Emit uses the current shape position, so each burst lands inside that cell's
                // box.
                shape.position = NearLocal(i);
                _near.Emit(count);
            }
        }
    }
}
