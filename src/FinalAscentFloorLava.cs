using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    /// <summary>
    /// "The Floor Is Lava": once the weather has run its <c>hold</c> seconds of warning, a player who
    /// stands on the terrain itself heats up (the weather's <c>heat</c> times the base rate, per second);
    /// rocks and props are safe to stand on. The map's rock meshes are handed to
    /// <see cref="FinalAscentLavaRocks"/>, which works out (off the main thread) which of their faces one
    /// can stand on and shows it.
    /// </summary>
    internal sealed class FinalAscentFloorLava : MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";
        private const string Key = "floorlava";

        /// <summary>Heat per second on the floor at a heat of 1.</summary>
        private const float HeatPerSecond = 0.05f;
        /// <summary>The warning before the floor heats, when the weather names no hold.</summary>
        private const float HoldNormal = 10f;
        /// <summary>How far below the character's centre the floor is looked for.</summary>
        private const float Probe = 2.5f;

        private static FinalAscentFloorLava _running;
        private static FinalAscentLavaRocks _rocks;

        private float _hotFrom;
        private float _heated;
        /// <summary>The extreme form: the floor is cursed and blows curse in steps (<see cref="FinalAscentCursedFloor"/>).</summary>
        private bool _cursed;
        private float _blowDue;

        /// <summary>Starts the floor's heat (after the hold) or stops it.</summary>
        internal static void Run(bool on)
        {
            if (on)
            {
                if (_running != null) return;
                var go = new GameObject("FA_FloorLava");
                DontDestroyOnLoad(go);
                _running = go.AddComponent<FinalAscentFloorLava>();
                return;
            }
            if (_running == null) return;
            Destroy(_running.gameObject);
            _running = null;
        }

        private void Start()
        {
            float hold = FinalAscentWeatherApi.F(Key, "hold", HoldNormal);
            _hotFrom = Time.time + Mathf.Max(0f, hold);
            _cursed = FinalAscentWeather.RunsExtreme(Key);
            _rocks = _rocks ?? new FinalAscentLavaRocks();
            _rocks.Begin(SceneManager.GetActiveScene().handle);
            int looks = 0, hulls = 0;
            foreach (MeshRenderer look in FindObjectsByType<MeshRenderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (look.gameObject.layer != FinalAscentGapFill.MapLayer) continue;
                MeshFilter filter = look.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null) continue;
                _rocks.Register(look, filter.sharedMesh);
                looks++;
            }
            foreach (MeshCollider hull in FindObjectsByType<MeshCollider>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (hull.gameObject.layer != FinalAscentGapFill.MapLayer) continue;
                _rocks.RegisterHull(hull);
                hulls++;
            }
            Plugin.Log.LogInfo($"{Tag} The Floor Is Lava: {looks} rock looks and {hulls} rock hulls measured, heat from {hold:0} s on.");
            FinalAscentBadgeWeather.LavaBegin();
        }

        private void Update()
        {
            Character me = Character.localCharacter;
            if (me == null) return;
            _rocks?.Tick(me.Center);
            if (Time.time < _hotFrom || me.data == null || !_cursed && !me.data.isGrounded) return;
            if (!Physics.Raycast(me.Center, Vector3.down, out RaycastHit hit, Probe, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)) return;
            // Rocks and props are the way out; only the terrain itself burns.
            if (hit.collider.gameObject.layer != FinalAscentGapFill.TerrainLayer) return;
            if (_cursed)
            {
                // The curse blows in steps: at full pace while standing on the floor, slower just over it.
                if (Time.time < _blowDue) return;
                _blowDue = Time.time + FinalAscentCursedFloor.Every(me.data.isGrounded);
                FinalAscentWeatherApi.Inflict(Key, "x." + Key, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Curse, FinalAscentCursedFloor.Dose());
                _heated += FinalAscentCursedFloor.Dose();
                return;
            }
            float heat = FinalAscentWeatherApi.F(Key, "heat", 1f) * HeatPerSecond * Time.deltaTime;
            if (heat <= 0f) return;
            FinalAscentWeatherApi.Inflict(Key, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Hot, heat);
            _heated += heat;
        }

        private void OnDestroy()
        {
            _rocks?.End();
            FinalAscentBadgeWeather.LavaEnd();
            if (_running == this) _running = null;
            Plugin.Log.LogInfo($"{Tag} The Floor Is Lava over: {_heated:0.00} heat taken on the floor.");
        }
    }
}
