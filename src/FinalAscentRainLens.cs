/*
 * Draws a wet-lens rain overlay. It copies a scene CameraQuad whose material name begins with
 * "RainPost" and fades the copy's material alpha in and out. Run creates one persistent host, and
 * Show sets a target of 0 or 1. LateUpdate eases the alpha toward that target and borrows a quad
 * at most once per active scene while rain is wanted. It also lowers the alpha when upward rays
 * from the camera hit Terrain or Map geometry. While the overlay is visible and a view camera
 * exists, the copy's private cam field is pointed at that camera.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace TrueFinalAscent
{
    internal sealed class FinalAscentRainLens : MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// The one live instance. Show does nothing until Run(true) has created it.
        /// </summary>
        private static FinalAscentRainLens _instance;
        private static readonly int Alpha = Shader.PropertyToID("_Alpha");
        private static readonly int SpecularPower = Shader.PropertyToID("_SpecularPower");
        private static readonly int SpecularIntensity = Shader.PropertyToID("_SpecularIntensity");
        private static readonly int SparkleSky = Shader.PropertyToID("_SparkleSkyColor");
        private static readonly int SkyTint = Shader.PropertyToID("_SkyColor");
        /// <summary>
        /// Reflection handle to CameraQuad's private "cam" field. LateUpdate checks it for null
        /// before writing, so a missing field only skips the camera hand-off.
        /// </summary>
        private static readonly FieldInfo QuadCam = AccessTools.Field(typeof(CameraQuad), "cam");
        private MeshRenderer _rend;
        private CameraQuad _quad;
        private Material _mat;
        /// <summary>
        /// _want is 0 or 1 and _alpha eases toward it at 0.2 per second, so a full fade takes 5 s.
        /// </summary>
        private float _want;
        private float _alpha;
        private const string MaterialName = "RainPost";
        private const float PerSecond = 0.2f;
        private const float WidePower = 3f;
        private const float SkySparkle = 0.6f;
        private const float SkyInTint = 0.1f;
        /// <summary>
        /// Handle of the last active scene searched for a quad. Starting at int.MinValue lets the
        /// first search run, and recording it stops Borrow from rescanning every frame in a scene
        /// that has no rain quad.
        /// </summary>
        private int _lookedScene = int.MinValue;
        private float _probeAt;
        private const float ProbeEvery = 0.2f;
        /// <summary>
        /// Sky-openness multiplier on the alpha, with its goal set by Probe. Both start at 1, so
        /// the overlay is unshaded before the first probe.
        /// </summary>
        private float _open = 1f;
        private float _openGoal = 1f;
        private const float OpenRate = 3f;
        private static readonly int Solid = LayerMask.GetMask("Terrain", "Map");
        /// <summary>
        /// One ray straight up plus four rays leaning about 30 degrees off vertical toward +x, -x,
        /// +z and -z.
        /// </summary>
        private static readonly Vector3[] SkyRays = { Vector3.up, new Vector3(0.5f, 0.866f, 0f), new Vector3(-0.5f, 0.866f, 0f), new Vector3(0f, 0.866f, 0.5f), new Vector3(0f, 0.866f, -0.5f) };
        private static float WideIntensity => 0.14444445f;
        /// <summary>
        /// Run(true) builds the host only once, and DontDestroyOnLoad keeps it across scene loads.
        /// Run(false) only zeroes the target, so the overlay fades out and the host stays.
        /// </summary>
        internal static void Run(bool on)
        {
            if (on)
            {
                if (_instance == null)
                {
                    GameObject host = new GameObject("FA_RainLens");
                    Object.DontDestroyOnLoad(host);
                    _instance = host.AddComponent<FinalAscentRainLens>();
                }
                return;
            }
            if (_instance != null) _instance._want = 0f;
        }

        internal static void Show(float strength)
        {
            // Any strength above 0.01 means a full target. The fade, not the strength, sets how
            // much shows.
            if (_instance != null) _instance._want = strength > 0.01f ? 1f : 0f;
        }

        private bool Borrow()
        {
            MeshRenderer best = null;
            // FindObjectsOfTypeAll also returns prefabs and assets outside loaded scenes, and the
            // scene check skips those. The first matching quad wins.
            foreach (CameraQuad quad in Resources.FindObjectsOfTypeAll<CameraQuad>())
            {
                if (quad == null || !quad.gameObject.scene.IsValid()) continue;
                MeshRenderer r = quad.GetComponent<MeshRenderer>();
                Material m = r != null ? r.sharedMaterial : null;
                if (m != null && m.name.StartsWith(MaterialName)) { best = r; break; }
            }
            if (best == null)
            {
                Plugin.Log.LogWarning($"{Tag} Rain wetness: no CameraQuad with '{MaterialName}' in the scene - the rain stays at haze, drops and sound.");
                return false;
            }
            // The copy is parented under the persistent host, so it outlives the scene it came
            // from. Reading _rend.material gives the copy its own material instance, so the shine
            // values below leave the original quad untouched.
            GameObject g = Object.Instantiate(best.gameObject);
            g.name = "FA_RainQuad";
            g.transform.SetParent(transform, false);
            g.SetActive(true);
            _rend = g.GetComponent<MeshRenderer>();
            _quad = g.GetComponent<CameraQuad>();
            _mat = _rend.material;
            // Starts hidden; LateUpdate turns it on only once the alpha is above 0.001.
            _rend.enabled = false;
            _mat.SetFloat(SpecularPower, WidePower);
            _mat.SetFloat(SpecularIntensity, WideIntensity);
            _mat.SetFloat(SparkleSky, SkySparkle);
            _mat.SetFloat(SkyTint, SkyInTint);
            Plugin.Log.LogInfo(
                $"{Tag} Rain wetness: '{best.gameObject.name}' " +
                $"under '{(best.transform.parent != null ? best.transform.parent.name : "-")}' " +
                $"borrowed, material '{_mat.name}', render queue {_mat.renderQueue}, " +
                $"layer {g.layer}. Shine: specular power {_mat.GetFloat(SpecularPower):0.#}, " +
                $"intensity {_mat.GetFloat(SpecularIntensity):0.###}, sky sparkle " +
                $"{_mat.GetFloat(SparkleSky):0.##}, sky tint {_mat.GetFloat(SkyTint):0.##} " +
                $"(read back).");
            return true;
        }

        private void Probe(Camera eye)
        {
            // Throttled to once per 0.2 s of game time, and the last goal holds between probes.
            if (eye == null || Time.time < _probeAt) return;
            _probeAt = Time.time + ProbeEvery;
            Vector3 at = eye.transform.position;
            // The global back-face flag is saved and restored in finally, so other physics queries
            // keep their setting even if a raycast throws.
            bool back = Physics.queriesHitBackfaces;
            int open = 0;
            try
            {
                Physics.queriesHitBackfaces = true;   // a cave mouth is a wall behind the eye
                foreach (Vector3 dir in SkyRays)
                    if (!Physics.Raycast(at, dir.normalized, 76f, Solid,
                            QueryTriggerInteraction.Ignore)) open++;
            }
            finally { Physics.queriesHitBackfaces = back; }
            // Maps clear rays to a goal: 0 or 1 clear gives 0, 2 gives 0.5, and 3 to 5 give 1.
            // Example: with two rays reaching 76 m unobstructed, the goal is (2-1)/2 = 0.5.
            _openGoal = Mathf.Clamp01((open - 1) / 2f);
        }

        private void LateUpdate()
        {
            // The alpha advances even before a quad exists, so a late borrow starts from the
            // partly faded value.
            _alpha = Mathf.MoveTowards(_alpha, _want, Time.deltaTime * PerSecond);
            if (_rend == null)
            {
                int s = SceneManager.GetActiveScene().handle;
                // No search runs while no rain is wanted. A failed search is not retried until the
                // active scene handle changes.
                if (_want <= 0f || s == _lookedScene) return;
                _lookedScene = s;
                if (!Borrow()) return;
            }
            if (_alpha <= 0.001f)
            {
                if (_rend.enabled) _rend.enabled = false;
                return;
            }
            Camera eye = FinalAscentWeatherEncore.ViewCamera();
            // Probing falls back to Camera.main, but the cam field below is only rewritten for the
            // view camera.
            Probe(eye != null ? eye : Camera.main);
            // Easing at 3 per second takes about a third of a second from covered to open, which
            // smooths the 0.2 s probe steps.
            _open = Mathf.MoveTowards(_open, _openGoal, Time.deltaTime * OpenRate);
            _rend.enabled = true;
            _mat.SetFloat(Alpha, _alpha * _open);
            if (eye != null && _quad != null && QuadCam != null) QuadCam.SetValue(_quad, eye);
        }
    }
}
