/*
 * Clones a storm visual from the scene into a persistent gale object, strips its own storm
 * behaviour and camera veil, and then drives it from the caller's position, wind vector and
 * strength. Make prefers a storm named by Original or tagged Wind, falls back to a rain sphere
 * that FinalAscentGaleRebuild restyles, and after a miss waits ten seconds before searching again.
 * Show then pushes the gale strength into the global shader value, fog and day-night wind factor,
 * starts or stops the particles at a threshold, and hides or culls them against flood water.
 * OnDisable sets those shared wind values back to zero.
 */
using System.Linq;
using UnityEngine;

namespace TrueFinalAscent
{
    internal sealed class FinalAscentDustVisual : MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";
        private const string Original = "WindSphere-Forest";
        /// <summary>
        /// Strength above which the particles play; at or below it they stop emitting.
        /// </summary>
        private const float Wakes = 0.1f;
        private ParticleSystem[] _parts;
        private Renderer[] _rends;
        /// <summary>
        /// Enabled state of each renderer, captured when the gale goes under water and restored
        /// when it comes back out.
        /// </summary>
        private bool[] _rendsWere;
        /// <summary>
        /// One cursor per particle system, passed by ref to Cull so each system keeps its own place
        /// between frames.
        /// </summary>
        private int[] _cursors;
        private bool _hidden;
        private FogConfig _fog;
        private bool _running;
        private bool _told;
        private static bool _missTold;

        /// <summary>
        /// Static, so it is shared by all calls; -1 lets the first call search at once.
        /// </summary>
        private static float _retryAt = -1f;
        private static readonly int GlobalWind = Shader.PropertyToID("GlobalWind");

        internal static FinalAscentDustVisual Make()
        {
            // For example, a miss at time 100 sets _retryAt to 110, so every call before 110
            // returns null without scanning the scene.
            if (Time.unscaledTime < _retryAt) { return null; }
            GameObject src = FindOriginal();
            bool fromRain = false;
            if (src == null) { src = FindRain(); fromRain = src != null; }
            if (src == null)
            {
                _retryAt = Time.unscaledTime + 10f;
                if (!_missTold)
                {
                    _missTold = true;
                    Plugin.Log.LogWarning($"{Tag} Windstorm: neither '{Original}' nor a rain sphere in the scene - the storm is limited to wind, haze and sound, with no flying particles.");
                }
                return null;
            }
            FogConfig fog = null;
            GameObject go = Object.Instantiate(src);
            int vails = 0;
            int veiled = 0;
            // Counts the camera-quad renderers and how many were on before they are switched off,
            // only for the log line.
            foreach (CameraQuad q in go.GetComponentsInChildren<CameraQuad>(true))
            {
                MeshRenderer m = q.GetComponent<MeshRenderer>();
                if (m == null) { continue; }
                vails++;
                if (m.enabled) { veiled++; }
            }
            if (fromRain)
            {
                go.name = "FA_Gale (rain sphere rebuilt)";
                FinalAscentGaleRebuild.Restyle(go);
            }
            if (!fromRain) { go.name = "FA_Gale"; }
            // Keeps the clone alive across scene loads.
            Object.DontDestroyOnLoad(go);
            go.transform.SetParent(null, false);
            // With these tags cleared, tag-based lookups skip the clone.
            foreach (Transform tr in go.GetComponentsInChildren<Transform>(true))
            {
                if (tr.CompareTag("Wind") || tr.CompareTag("Storm") || tr.CompareTag("Rain"))
                {
                    tr.tag = "Untagged";
                }
            }
            // Removing StormVisual stops the clone's own storm behaviour and keeps FindOriginal
            // and FindRain from ever returning the clone; DestroyImmediate makes the removal take
            // effect within this call.
            foreach (StormVisual sv in go.GetComponentsInChildren<StormVisual>(true))
            {
                Object.DestroyImmediate(sv);
            }
            foreach (CameraQuad q in go.GetComponentsInChildren<CameraQuad>(true))
            {
                MeshRenderer m = q.GetComponent<MeshRenderer>();
                if (m != null) { m.enabled = false; }
            }
            // If there are several FogConfigs, the last one found is the one Show drives.
            foreach (FogConfig fg in go.GetComponentsInChildren<FogConfig>(true))
            {
                fg.useWindChillZoneIntensity = false;
                fg.zone = null;
                fog = fg;
            }
            FinalAscentDustVisual dv = go.AddComponent<FinalAscentDustVisual>();
            dv._fog = fog;
            dv._parts = go.GetComponentsInChildren<ParticleSystem>(true);
            dv._cursors = new int[dv._parts.Length];
            dv._rends = go.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in dv._rends) { if (r is ParticleSystemRenderer) { FinalAscentFlood.OverWater(r, false); } }
            foreach (ParticleSystem p in dv._parts)
            {
                // Clears everything, so nothing shows until Show first sees strength above Wakes;
                // _running starts false, so that first call plays.
                p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            go.SetActive(true);
            Plugin.Log.LogInfo($"{Tag} Windstorm: {(fromRain ? $"Rain sphere '{src.name}' rebuilt as the storm (values of '{Original}' from level4)" : $"Borrowed vanilla's '{Original}'")} - {dv._parts.Length} particle system(s), {(dv._fog != null ? "FogConfig" : "NO FogConfig")}; camera veil: {(vails == 0 ? "none" : $"{veiled} of {vails} were on, now off")}. Strength and direction still come from us.");
            return dv;
        }

        internal static bool NeedsRebuild()
        {
            // True when Make would take the rain-sphere path.
            return FindOriginal() == null && FindRain() != null;
        }

        private static GameObject FindRain()
        {
            // Returns the first rain-type storm, inactive ones included, that has a particle
            // renderer below it; with FindObjectsSortMode.None the order is unspecified.
            foreach (StormVisual sv in Object.FindObjectsByType<StormVisual>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (sv != null && sv.stormType == StormVisual.StormType.Rain && sv.GetComponentInChildren<ParticleSystemRenderer>(true) != null)
                { return sv.gameObject; }
            }
            return null;
        }

        private static GameObject FindOriginal()
        {
            // An exact name match is preferred; only if none exists does the second pass accept
            // any Wind-tagged storm.
            foreach (StormVisual sv in Object.FindObjectsByType<StormVisual>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (sv != null && sv.name == Original) { return sv.gameObject; }
            }
            foreach (StormVisual sv in Object.FindObjectsByType<StormVisual>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (sv != null && sv.CompareTag("Wind")) { return sv.gameObject; }
            }
            return null;
        }

        internal void Show(Vector3 where, Vector3 wind, float strength)
        {
            // A near-zero wind vector keeps the last rotation, because LookRotation of a zero
            // vector is undefined.
            transform.SetPositionAndRotation(where, wind.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(wind.normalized) : transform.rotation);
            float look = strength * FinalAscentWindStorm.GaleLookNow();
            Shader.SetGlobalFloat(GlobalWind, look);
            if (_fog != null)
            {
                // Only the fog value is clamped to 0..1; the shader and day-night factor receive
                // look unclamped.
                _fog.maxVal = Mathf.Clamp01(look);
                _fog.SetFog();
            }
            if (DayNightManager.instance != null)
            {
                DayNightManager.instance.rainstormWindFactor = look;
            }
            // Particles are toggled only when run changes, not on every call; StopEmitting lets
            // particles already in flight finish.
            bool run = strength > Wakes;
            if (run != _running)
            {
                _running = run;
                foreach (ParticleSystem p in _parts)
                {
                    if (p == null) { continue; }
                    if (run) { p.Play(false); }
                    else { p.Stop(false, ParticleSystemStopBehavior.StopEmitting); }
                }
            }
            WaterGate(where);
            if (!_told && _running)
            {
                _told = true;
                Plugin.Log.LogInfo($"{Tag} Windstorm running with vanilla's own particles: {_parts.Length} system(s), control 'GlobalWind' at {strength:0.00}.");
            }
        }

        private void WaterGate(Vector3 where)
        {
            bool active = FinalAscentFlood.Active;
            // The gale counts as under water when the flood is active and Under is above 0.5.
            bool after = active && FinalAscentFlood.Under > 0.5f;
            if (after != _hidden)
            {
                _hidden = after;
                // Allocated on first use, or again if the renderer count ever differs.
                if (_rendsWere == null || _rendsWere.Length != _rends.Length) { _rendsWere = new bool[_rends.Length]; }
                for (int i = 0; i < _rends.Length; i++)
                {
                    Renderer r = _rends[i]; // the CameraQuad veil renderers stay off, the parts return
                    // The CameraQuad renderers are skipped here, so they stay off in both
                    // directions.
                    if (r == null || r.GetComponent<CameraQuad>() != null) { continue; }
                    if (after) { _rendsWere[i] = r.enabled; r.enabled = false; }
                    else { r.enabled = _rendsWere[i]; }
                }
            }
            // No culling while the flood is off, while the gale is hidden, or when there are no
            // particle systems.
            if (!active || after || _parts.Length == 0) { return; }
            float level = FinalAscentFlood.LevelAt(where);
            if (float.IsNaN(level)) { return; }
            // Culls one system per frame in turn; for example, with three systems, frame 7 culls
            // index 1.
            int k = Time.frameCount % _parts.Length;
            ParticleSystem part = _parts[k];
            // Only world-space systems are culled against the water level.
            if (part != null && part.main.simulationSpace == ParticleSystemSimulationSpace.World)
            {
                FinalAscentRainVisual.Cull(part, ref _cursors[k], level, false);
            }
        }

        private void OnDisable()
        {
            // Resets the shared wind values so a disabled gale leaves no wind behind in the shader
            // or day-night settings.
            Shader.SetGlobalFloat(GlobalWind, 0f);
            if (DayNightManager.instance != null)
            {
                DayNightManager.instance.rainstormWindFactor = 0f;
            }
        }
    }
}
