/*
 * Runs the mod's own weather as one hidden, scene-surviving MonoBehaviour per Kind, created on
 * first use by Run and kept in the static Made table. Each Update eases _progress toward on or off
 * over RampSeconds and derives windIntensity from it. It then measures how exposed the local
 * character is in ApplyStatus. After that it drives the audio slot, sky and shader wind, particle
 * visuals and the kind's own effects: rain slips, snow cold ticks, cooling, and sand cover and
 * blindness. FixedUpdate reads the windPlayerFactor that Update left behind to push characters, so
 * exposure always lags one frame behind the push. HushVanilla is called from outside and switches
 * off the game's own WindChillZone storms whenever another source owns the weather.
 */
namespace TrueFinalAscent
{
    using System;
    using System.Collections.Generic;
    using BepInEx;
    using BepInEx.Logging;
    using HarmonyLib;
    using Peak.Afflictions;
    using Photon.Pun;
    using Photon.Realtime;
    using UnityEngine;
    using UnityEngine.InputSystem;
    using UnityEngine.InputSystem.UI;
    using UnityEngine.SceneManagement;
    using UnityEngine.UI;
    using Zorro.Core;

    // One weather with four faces: wind, rain, snow and sand. What is not about one
    // particular face lives here once; each face keeps its own push, status and visuals.
    internal sealed class FinalAscentWindStorm : MonoBehaviour
    {
        /// <summary>
        /// Picks which face an instance plays. Run assigns it right after AddComponent, before the
        /// first Update can run.
        /// </summary>
        internal enum Kind { Wind, Rain, Snow, Sand }

        /// <summary>
        /// Push that has built up for one photon view but has not yet been sent to other clients,
        /// plus the time of the last send.
        /// </summary>
        private sealed class Owed
        {
            internal Vector3 Force;
            internal float At;
        }

        private const string Tag = "[FinalAscent]";

        /// <summary>
        /// Drives every per-kind switch below. It is set once and never changes after Run creates
        /// the instance.
        /// </summary>
        private Kind kind;

        /// <summary>
        /// These tuning fields are overwritten by Defaults (through Adopt) every time Run turns the
        /// storm on, so the initial values here only matter before then.
        /// </summary>
        private float windForce = 15f;
        private float forceRadius = 2f;
        private float ragdolledWindForceMult = 0.5f;
        private float grabStaminaMultiplierDuringWind = 1f;
        private float statusApplicationPerSecond = 0.01f;
        private CharacterAfflictions.STATUSTYPE statusType = CharacterAfflictions.STATUSTYPE.Cold;
        private float lowerThreshold = 0.5f;
        private float marginThreshold = 0.2f;

        /// <summary>
        /// _progress moves by deltaTime / RampSeconds, so going from 0 to 1, or back, takes 3
        /// seconds.
        /// </summary>
        private const float RampSeconds = 3f;
        /// <summary>
        /// Halves windForce, so the wind's base push is 15 * 0.5 = 7.5 before level, exposure and
        /// intensity scale it.
        /// </summary>
        private const float ForceScale = 0.5f;

        private bool setSlippy;
        /// <summary>
        /// Reset to 0 by each Run(on). It only grows while the storm shows and a local character
        /// exists, and it gates the first SlipAfter seconds of rain slips.
        /// </summary>
        private float hasBeenActiveFor;
        /// <summary>
        /// Local character's exposure from 0 to 1, set in ApplyStatus. FixedUpdate also uses it to
        /// scale pushes on bots.
        /// </summary>
        private float windPlayerFactor;
        /// <summary>
        /// Ramped in FixedUpdate by one unit per second of fixed time, so the push fades in over
        /// about a second after Run resets it to 0.
        /// </summary>
        private float currentForceMult;
        /// <summary>
        /// Fade level from 0 to 1. _wanted is the target, and Update moves this toward it.
        /// </summary>
        private float _progress;
        /// <summary>
        /// The StormVisual this storm owns and swaps into the observed player's StormAudio slot. It
        /// is created disabled and survives scene loads.
        /// </summary>
        private StormVisual _voice;
        private FinalAscentRainVisual _drops;
        private FinalAscentSnowVisual _flakes;
        private FinalAscentSandVisual _sand;
        private FinalAscentDustVisual _dust;
        /// <summary>
        /// True while this storm last wrote a nonzero sky factor. It lets Sky write one final zero
        /// and then stop touching shared sky values.
        /// </summary>
        private bool _skyMine;

        /// <summary>
        /// When set, rain uses the "thunder" API key. Several rain effects are then switched off or
        /// ignore their "rain" overrides.
        /// </summary>
        internal static bool ThunderRain;
        /// <summary>
        /// Product of _progress, FinalAscentWeather.Strength and, for rain, RainScale. Everything
        /// that publishes or shows it passes it through Mathf.Clamp01 first.
        /// </summary>
        private float windIntensity = 1f;      // 0..1, the real one

        /// <summary>
        /// Push multipliers by difficulty level. PushScaleNow picks one, and Nightmare outranks the
        /// level.
        /// </summary>
        private const float PushRelaxed = 0.6f;
        private const float PushNormal = 1f;
        private const float PushExtreme = 2f;
        private const float PushImpossible = 3f;
        private const float PushNightmare = 4f;

        /// <summary>
        /// Target state set by Run. Running stays true while this is set or while _progress is
        /// still fading out.
        /// </summary>
        private bool _wanted;
        /// <summary>
        /// Cached result of the costly WindChillZone search. HushVanilla rebuilds it when the build
        /// generation, active scene handle or local character changes, or when a destroyed entry
        /// nulls it.
        /// </summary>
        private static WindChillZone[] _zones;
        private static int _zonesForBuild = int.MinValue;
        private static int _zonesForScene = int.MinValue;
        private static Character _zonesForPlayer;
        /// <summary>
        /// Time.frameCount of the most recent zone search.
        /// </summary>
        internal static int ScanFrame = -1;
        /// <summary>
        /// Last mod-biome hold that was logged, so TellHold logs only when the hold changes.
        /// </summary>
        private static string _heldId;
        private static string _heldWhere;

        /// <summary>
        /// Set after the storm has been fully off for IdleSettle seconds. From then on Update
        /// returns early and only hands back audio slots still held.
        /// </summary>
        private bool _idle;
        private float _settle;
        private const float IdleSettle = 2.5f;

        /// <summary>
        /// Cold added per tick. The ColdSlow and ColdFast values below are seconds between ticks
        /// while building up and at full strength, and each is divided by windPlayerFactor.
        /// </summary>
        private const float ColdBite = 0.025f;
        private const float ColdSlow = 1.5f;
        private const float ColdFast = 0.75f;
        private const float ColdSlowRelaxed = 3f;
        private const float ColdFastRelaxed = 1.5f;
        private const float ColdSlowExtreme = 0.8f;
        private const float ColdFastExtreme = 0.4f;
        private const float ColdSlowImpossible = 0.5f;
        private const float ColdFastImpossible = 0.25f;
        private const float ColdSlowNightmare = 0.25f;
        private const float ColdFastNightmare = 0.125f;
        /// <summary>
        /// No cold until _progress reaches a third, which is 1 second into the 3 second ramp.
        /// </summary>
        private const float ColdBegins = 1f / 3f;
        private float _coldClock;

        /// <summary>
        /// Hysteresis for full snow exposure: a clear fraction of 0.55 is needed to enter it, and
        /// it holds until the fraction falls below 0.4.
        /// </summary>
        private const float ClearMany = 0.55f;
        private const float ClearDrop = 0.4f;
        private bool _full;
        /// <summary>
        /// Cap on snow exposure when crouching or when the base Exposure check reports shelter.
        /// </summary>
        internal const float Ducked = 0.5f;
        /// <summary>
        /// A crouching character whose clear fraction is at most 0.2 gets no snow exposure at all.
        /// </summary>
        private const float AlmostHidden = 0.2f;
        /// <summary>
        /// Length in metres of the upward ray used for rain cover. Any Terrain or Map hit within it
        /// counts as shelter.
        /// </summary>
        private const float SkyReach = 76f;
        private const float StruckLittle = 0.5f;
        /// <summary>
        /// ShieldReach and GaleReach are ray lengths into the wind for snow and wind. GaleOpen is
        /// the share of open rays needed for full wind exposure.
        /// </summary>
        private const float ShieldReach = 18f;
        private const float GaleReach = 10f;
        private const float GaleOpen = 0.6f;
        /// <summary>
        /// A flake-probe clear fraction below 0.1 is treated as 0.
        /// </summary>
        private const float FlakesNone = 0.1f;
        /// <summary>
        /// Minimum gap in seconds between batched push RPCs to other clients, per photon view.
        /// </summary>
        private const float ShareEvery = 0.05f;

        /// <summary>
        /// Per-second slip chances by rain level, used while sprinting in the open. Nightmare
        /// without thunder uses 1 instead.
        /// </summary>
        private const float SlipChance = 0.025f;
        private const float SlipChanceRelaxed = 0f;
        private const float SlipChanceExtreme = 0.15f;
        private const float SlipChanceImpossible = 0.15f;
        /// <summary>
        /// Per-second chance on Impossible of losing grip on rock.
        /// </summary>
        private const float LetGoChance = 0.1f;
        private const float SlipInjury = 0.1f;
        /// <summary>
        /// Duration passed to the harm marks set when a slip topples someone.
        /// </summary>
        private const float SlipHarmFor = 4f;
        /// <summary>
        /// Values returned by SlideNow. Extreme and above use the more negative SlideHard.
        /// </summary>
        internal const float SlideVanilla = -0.5f;
        private const float SlideHard = -0.75f;
        /// <summary>
        /// In Nightmare, amount subtracted from the slide for full positive vertical movement
        /// input.
        /// </summary>
        private const float NightmareUphill = 0.1f;
        /// <summary>
        /// Thresholds that Defaults hands to FinalAscentWeather.Exposure.
        /// </summary>
        private const float ShelterLower = 0.25f;
        private const float ShelterMargin = 0.12f;
        private float _slipClock;
        /// <summary>
        /// Rain slips and let-go checks stay off until the storm has been active this many seconds.
        /// </summary>
        private const float SlipAfter = 4f;

        /// <summary>
        /// Hot status removed every CoolEvery seconds while the player is in rain or gale.
        /// </summary>
        private const float CoolBite = 0.025f;
        private const float CoolEvery = 1.5f;
        /// <summary>
        /// These are static because the rain and wind instances both call Cool. _coolFrame makes
        /// the shared clock advance at most once per frame.
        /// </summary>
        private static float _coolClock;
        private static int _coolFrame = -1;
        private float _zombieClock;

        /// <summary>
        /// Keyed by photon ViewID. Entries are created on the first push for a view.
        /// </summary>
        private readonly Dictionary<int, Owed> _owed = new Dictionary<int, Owed>();
        /// <summary>
        /// Parallel lists: index i holds a StormAudio whose slot this storm has taken and the
        /// visual that slot held before the takeover.
        /// </summary>
        private readonly List<StormAudio> _taken = new List<StormAudio>();
        private readonly List<StormVisual> _takenWas = new List<StormVisual>();

        /// <summary>
        /// Mostly along plus or minus x with a 20% lean toward +z. LeftWard is (0.8, 0, 0.2)
        /// normalized, about (0.97, 0, 0.24).
        /// </summary>
        private static readonly Vector3 LeftWard = Vector3.Lerp(Vector3.right, Vector3.forward, 0.2f).normalized;
        private static readonly Vector3 RightWard = Vector3.Lerp(Vector3.right * -1f, Vector3.forward, 0.2f).normalized;
        /// <summary>
        /// Shader property id that Sky writes the clamped intensity to.
        /// </summary>
        private static readonly int GlobalWind = Shader.PropertyToID("GlobalWind");
        /// <summary>
        /// At most one instance per Kind. Run fills it, and static queries read it.
        /// </summary>
        private static readonly Dictionary<Kind, FinalAscentWindStorm> Made = new Dictionary<Kind, FinalAscentWindStorm>();
        /// <summary>
        /// Both masks cover Terrain and Map. Solid is used for rain cover and Shields for the rays
        /// into the wind.
        /// </summary>
        private static readonly int Solid = LayerMask.GetMask("Terrain", "Map");
        private static readonly int Shields = LayerMask.GetMask("Terrain", "Map");
        /// <summary>
        /// Harmony accessor for CharacterClimbing's non-public "character" field. SlideFor uses it
        /// to read the climber's input.
        /// </summary>
        private static readonly AccessTools.FieldRef<CharacterClimbing, Character> ClimberOf =
            AccessTools.FieldRefAccess<CharacterClimbing, Character>("character");

        /// <summary>
        /// Scales rain intensity. With ThunderRain, any value below 1 also stops slips.
        /// </summary>
        internal static float RainScale = 1f;

        /// <summary>
        /// API key that this instance reads its level, overrides and immunity from. Rain switches
        /// between "rain" and "thunder".
        /// </summary>
        private string WeatherKey
        {
            get
            {
                switch (kind)
                {
                    case Kind.Wind: return "storm";
                    case Kind.Snow: return "snow";
                    case Kind.Sand: return "sand";
                    default: return RainKey;
                }
            }
        }

        private static string RainKey => ThunderRain ? "thunder" : "rain";

        /// <summary>
        /// Stock storm type given to this instance's own StormVisual. Sand maps to Snow here, but
        /// Voice returns before sand ever uses it.
        /// </summary>
        private StormVisual.StormType Vanilla
        {
            get
            {
                if (kind == Kind.Rain) return StormVisual.StormType.Rain;
                if (kind == Kind.Wind) return StormVisual.StormType.Wind;
                return StormVisual.StormType.Snow;
            }
        }

        /// <summary>
        /// Shared wind direction for push, rays and visuals, chosen by
        /// FinalAscentWeather.BlowsLeft.
        /// </summary>
        private static Vector3 Blows => FinalAscentWeather.BlowsLeft ? LeftWard : RightWard;

        /// <summary>
        /// Rain, snow, sand and gale strengths republish windIntensity clamped to 0 to 1 each
        /// frame. They drop to 0 whenever the storm is off or there is no local character.
        /// </summary>
        internal static float RainStrength { get; private set; } = 0f;

        internal static float SnowStrength { get; private set; } = 0f;

        internal static float SandStrength { get; private set; } = 0f;

        internal static float GaleStrength { get; private set; } = 0f;

        internal static float MoodStrength => Mathf.Max(RainStrength, SnowStrength);

        /// <summary>
        /// True while any live instance is wanted or still fading out. Destroyed instances fail the
        /// Unity null test and are skipped.
        /// </summary>
        internal static bool Running
        {
            get
            {
                foreach (var m in Made.Values)
                {
                    if (m != null && (m._wanted || m._progress > 0f)) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Turning a kind off that was never made does nothing. Turning it off only clears _wanted,
        /// and the fade-out happens in Update.
        /// </summary>
        internal static void Run(Kind type, bool on)
        {
            // The first time a kind is turned on, this creates its host object and keeps it across
            // scene loads.
            if (!Made.TryGetValue(type, out var storm) || storm == null)
            {
                if (!on) return;
                var host = new GameObject("FA_Storm_" + type);
                DontDestroyOnLoad(host);
                storm = host.AddComponent<FinalAscentWindStorm>();
                storm.kind = type;
                Made[type] = storm;
            }
            storm._wanted = on;
            // A restart resets the active clock and the push ramp, then reapplies Defaults and
            // logs the level's values.
            if (on)
            {
                storm.hasBeenActiveFor = 0f;
                storm.currentForceMult = 0f;
                storm.Adopt();
                storm.TellLevel();
            }
        }

        /// <summary>
        /// Picks a default view distance in metres from the storm level, which a "sight" setting
        /// can override. For example, Extreme gives 50 unless overridden.
        /// </summary>
        internal static float GaleSightNow()
        {
            float sight;
            switch (FinalAscentWeatherApi.Level("storm"))
            {
                case ApoLevel.Relaxed: sight = 140f; break;
                case ApoLevel.Extreme: sight = 50f; break;
                case ApoLevel.Impossible: sight = 32f; break;
                default: sight = 80f; break;
            }
            return FinalAscentWeatherApi.F("storm", "sight", sight);
        }

        /// <summary>
        /// Same pattern as GaleSightNow: a per-level daylight factor that a "gloom" setting can
        /// override.
        /// </summary>
        internal static float GaleGloomNow()
        {
            float gloom;
            switch (FinalAscentWeatherApi.Level("storm"))
            {
                case ApoLevel.Relaxed: gloom = 0.8f; break;
                case ApoLevel.Extreme: gloom = 0.48f; break;
                case ApoLevel.Impossible: gloom = 0.38f; break;
                default: gloom = 0.62f; break;
            }
            return FinalAscentWeatherApi.F("storm", "gloom", gloom);
        }

        /// <summary>
        /// Per-level scenery factor. Unlike sight and gloom, there is no override.
        /// </summary>
        internal static float GaleLookNow()
        {
            switch (FinalAscentWeatherApi.Level("storm"))
            {
                case ApoLevel.Relaxed: return 0.7f;
                case ApoLevel.Extreme: return 1.2f;
                case ApoLevel.Impossible: return 1.4f;
                default: return 1f;
            }
        }

        /// <summary>
        /// Nightmare is checked before the level. Whatever is chosen can then be replaced by the
        /// "push" setting.
        /// </summary>
        private static float PushScaleNow()
        {
            float push;
            if (FinalAscentWeatherApi.Nightmare("storm"))
            {
                push = PushNightmare;
            }
            else
            {
                switch (FinalAscentWeatherApi.Level("storm"))
                {
                    case ApoLevel.Relaxed: push = PushRelaxed; break;
                    case ApoLevel.Extreme: push = PushExtreme; break;
                    case ApoLevel.Impossible: push = PushImpossible; break;
                    default: push = PushNormal; break;
                }
            }
            return FinalAscentWeatherApi.F("storm", "push", push);
        }

        /// <summary>
        /// Logs the values that actually apply at the current level, using the same helpers the
        /// effects use, so the log matches gameplay.
        /// </summary>
        private void TellLevel()
        {
            var level = FinalAscentWeatherApi.Level(WeatherKey);
            switch (kind)
            {
                case Kind.Wind:
                    Plugin.Log.LogInfo(
                        string.Format("{0} Windstorm level {1}: push x{2:0.##}, sight ", Tag, level, PushScaleNow())
                        + string.Format("{0:0} m, daylight x{1:0.##}, scenery ", GaleSightNow(), GaleGloomNow())
                        + string.Format("x{0:0.##}; shelter applies if the light probe OR ", GaleLookNow())
                        + "sky ray reports shelter.");
                    return;
                case Kind.Rain:
                    Plugin.Log.LogInfo(
                        string.Format("{0} Rain level {1}: rock pulls {2:0.##}, slipping ", Tag, level, SlideNow())
                        + string.Format("{0:0}% per second when sprinting under open sky", SlipChanceNow() * 100f)
                        + (FinalAscentWeatherApi.Impossible(RainKey) ? string.Format(" (+{0:0}% injury)", SlipInjury * 100f) : "")
                        + (LetGoNow() > 0f
                            ? string.Format(", letting go of rock {0:0}% per second with ", LetGoNow() * 100f)
                              + string.Format("{0:0} s grip lock", 1f)
                            : "")
                        + "; shelter via sky ray, not via light probe.");
                    return;
                case Kind.Snow:
                    Plugin.Log.LogInfo(
                        string.Format("{0} Blizzard level {1}: {2:0.#} cold every ", Tag, level, ColdBite * 100f)
                        + string.Format("{0:0.##} s while building up, every {1:0.##} s at ", ColdSlowNow(), ColdFastNow())
                        + "full strength; shelter is decided by the flake probe (below "
                        + string.Format("{0:0}% arriving no cold, ground flatter than ", FlakesNone * 100f)
                        + "41 degrees offers no shelter); partial shelter or shelter from above only = half tick; rays against the wind only without a flake measurement.");
                    return;
                case Kind.Sand:
                    Plugin.Log.LogInfo(
                        string.Format("{0} Sandstorm level {1}: ", Tag, level)
                        + (FinalAscentSandBlind.BlindsNow() > 0f
                            ? string.Format("fully blind after {0:0} s in the wind", FinalAscentSandBlind.BlindsNow())
                            : "never blind")
                        + (FinalAscentWeatherApi.Impossible("sand") ? ", blindness won't fade during the storm" : "")
                        + ".");
                    return;
            }
        }

        /// <summary>
        /// Resets tuning to the hard-coded defaults and logs the resulting push force and status
        /// settings.
        /// </summary>
        private void Adopt()
        {
            Defaults();
            Plugin.Log.LogInfo(
                string.Format("{0} {1}: force {2:0.#} x {3:0.##} = ", Tag, kind, windForce, ForceScale)
                + string.Format("{0:0.#}, {1} at ", windForce * ForceScale, statusType)
                + string.Format("{0:0.###}/s, slippery {1}, grip ", statusApplicationPerSecond, setSlippy)
                + string.Format("{0:0.#}, thresholds ", grabStaminaMultiplierDuringWind)
                + string.Format("{0:0.00}+{1:0.00} - all from the ", lowerThreshold, marginThreshold)
                + "source code, nothing from map-placed objects.");
        }

        /// <summary>
        /// Only wind gets a push force (15) and a grip multiplier above 1 (3). Only rain is slippy.
        /// Every kind shares the radius, the airborne factor and the shelter thresholds.
        /// </summary>
        private void Defaults()
        {
            statusType = CharacterAfflictions.STATUSTYPE.Cold;
            statusApplicationPerSecond = 0f;
            forceRadius = 2f;
            ragdolledWindForceMult = 0.5f;
            lowerThreshold = ShelterLower;
            marginThreshold = ShelterMargin;
            if (kind == Kind.Rain)
            {
                windForce = 0f;
                setSlippy = true;
                grabStaminaMultiplierDuringWind = 1f;
                return;
            }
            if (kind == Kind.Snow)
            {
                windForce = 0f;
                setSlippy = false;
                grabStaminaMultiplierDuringWind = 1f;
                statusType = CharacterAfflictions.STATUSTYPE.Cold;
                statusApplicationPerSecond = 0.01f;
                return;
            }
            if (kind == Kind.Sand)
            {
                windForce = 0f;
                setSlippy = false;
                grabStaminaMultiplierDuringWind = 1f;
                statusApplicationPerSecond = 0f;
                return;
            }
            windForce = 15f;
            setSlippy = false;
            grabStaminaMultiplierDuringWind = 3f;
        }

        /// <summary>
        /// Acts only when Apocalypse mode, a mod biome hold or an API storm-family weather is in
        /// charge, checked in that order. That order also picks the log message.
        /// </summary>
        internal static void HushVanilla()
        {
            bool apocalypse = FinalAscentApocalypse.Active;
            // Runs before the early returns, so a hold that starts or ends is logged even when
            // nothing needs hushing.
            TellHold();
            bool biome = !apocalypse && FinalAscentModBiomes.HoldsFrameWeather;
            bool api = !apocalypse && !biome && Running && ApiFamily();
            if (!apocalypse && !biome && !api) return;
            // Without a MapHandler instance there are no zones to hush, and the search is skipped.
            if (Singleton<MapHandler>.Instance == null) return;

            int build = FinalAscentSegments.BuildGeneration;
            int scene = SceneManager.GetActiveScene().handle;
            var player = Character.localCharacter;
            // Resources.FindObjectsOfTypeAll is costly, so it only runs when the cache is missing
            // or stale. The call is timed through FinalAscentSlowCall.
            if (_zones == null || _zonesForBuild != build || _zonesForScene != scene || _zonesForPlayer != player)
            {
                long started = FinalAscentSlowCall.Start();
                _zones = Resources.FindObjectsOfTypeAll<WindChillZone>();
                FinalAscentSlowCall.End("HushVanilla zone search", started, _zones.Length, 0d);
                ScanFrame = Time.frameCount;
                _zonesForBuild = build;
                _zonesForScene = scene;
                _zonesForPlayer = player;
            }

            // foreach over an array reads the array once. Nulling _zones inside the loop only
            // forces a rescan on the next call and does not stop this pass.
            foreach (var zone in _zones)
            {
                // A destroyed zone means the cache is stale.
                if (zone == null)
                {
                    _zones = null;
                }
                else if (zone.gameObject.scene.IsValid() && zone.windActive)
                {
                    // Only valid-scene zones that are currently active reach here.
                    // FindObjectsOfTypeAll also returns non-scene objects, and each activation is
                    // cleared and logged once.
                    zone.windActive = false;
                    zone.windIntensity = 0f;
                    zone.windPlayerFactor = 0f;
                    zone.localCharacterInsideBounds = false;
                    zone.observedCharacterInsideBounds = false;
                    Plugin.Log.LogInfo(apocalypse
                        ? Tag + " Cleared vanilla storm '" + zone.name + "' - in Apocalypse mode there is only one weather."
                        : api
                            ? Tag + " Cleared vanilla storm '" + zone.name + "' - an API weather of the storm family runs."
                            : Tag + " Cleared vanilla storm '" + zone.name + "' - mod biome '" + FinalAscentModBiomes.IdHere + "' keeps the frame weather quiet.");
                }
            }
        }

        private static bool ApiFamily() =>
            FinalAscentWeatherApi.Owns("storm") || FinalAscentWeatherApi.Owns("rain") || FinalAscentWeatherApi.Owns("snow")
            || FinalAscentWeatherApi.Owns("sand") || FinalAscentWeatherApi.Owns("thunder");

        private static void TellHold()
        {
            // A held frame weather is described by the biome id and place. No hold gives two
            // nulls, which logs "free again" once.
            ModStageRules rules = FinalAscentModBiomes.HoldsFrameWeather ? FinalAscentModBiomes.RulesHere : null;
            string id = rules?.Biome.Id;
            string place = rules?.Where;
            if (id == _heldId && place == _heldWhere) return;
            _heldId = id;
            _heldWhere = place;
            if (id != null)
            {
                Plugin.Log.LogInfo(Tag + " Frame weather held: mod biome '" + id + "' (" + place + ").");
                return;
            }
            Plugin.Log.LogInfo(Tag + " Frame weather free again.");
        }

        /// <summary>
        /// Order matters: ramp first, then skip when idle, then either clear outputs or run the
        /// effects for this frame.
        /// </summary>
        private void Update() {
            var me = Character.localCharacter;
            var wanted = _wanted ? 1f : 0f;
            _progress = Mathf.MoveTowards(_progress, wanted, Time.deltaTime / RampSeconds);

            // Off means fully faded and not wanted. A missing character alone does not count as
            // off.
            var off = _progress <= 0f && !_wanted;

            if (!off) { _idle = false; _settle = 0f; }
            else if (_idle) { if (_taken.Count > 0) Voice(false); return; }

            // Clears every output each frame while nothing shows. The settle timer only counts
            // when the storm is truly off, so losing the character briefly never makes it idle.
            if (_progress <= 0f || me == null) {
                windPlayerFactor = 0f;
                windIntensity = 0f;
                Voice(false);
                Sky();
                Drops(null);
                if (kind == Kind.Rain) {
                    RainStrength = 0f;
                    FinalAscentRainWet.Run(false);
                    FinalAscentRainLens.Run(false);
                }
                if (kind == Kind.Snow) SnowStrength = 0f;
                if (kind == Kind.Wind) GaleStrength = 0f;
                if (kind == Kind.Sand) {
                    SandStrength = 0f;
                    FinalAscentSandCover.Release();
                    FinalAscentSandVoice.Drive(0f);
                }
                if (off) {
                    _settle += Time.deltaTime;
                    if (_settle >= IdleSettle) _idle = true;
                }
                return;
            }
            hasBeenActiveFor += Time.deltaTime;
            // For example, _progress 0.5, Strength 1 and RainScale 0.6 give a rain intensity of
            // 0.3.
            windIntensity = _progress * FinalAscentWeather.Strength
                          * (kind == Kind.Rain ? RainScale : 1f);
            // A dead or data-less character skips exposure, slips and cooling, but visuals, sky
            // and zombie handling keep running.
            bool mine = me.data != null && !me.data.dead;
            if (mine) ApplyStatus(me);
            Voice(true);
            Sky();
            Drops(me);
            if (kind == Kind.Rain) {
                RainStrength = Mathf.Clamp01(windIntensity);
                FinalAscentRainWet.Show(RainStrength);
                FinalAscentRainLens.Show(RainStrength);
                if (mine) Dice(me);
                // Runs whether or not the local character is alive, because it works on zombies
                // this client owns.
                Zombies();
                if (mine) Cool(me, WeatherKey);
            }
            if (kind == Kind.Snow) SnowStrength = Mathf.Clamp01(windIntensity);
            if (kind == Kind.Wind) {
                GaleStrength = Mathf.Clamp01(windIntensity);
                if (mine) Cool(me, WeatherKey);
            }
            if (kind == Kind.Sand) {
                SandStrength = Mathf.Clamp01(windIntensity);
                FinalAscentSandCover.Drive(me, Blows, SandStrength);
                FinalAscentSandVoice.Drive(SandStrength);
                FinalAscentSandBlind.Feed(me, Blows, SandStrength);
            }
        }

        /// <summary>
        /// An explicit "every" setting makes the slow interval twice that value; for example, 0.5
        /// gives 1.0 seconds. Otherwise Nightmare, then the level, decides.
        /// </summary>
        private static float ColdSlowNow()
        {
            if (FinalAscentWeatherApi.Has("snow", "every"))
                return 2f * FinalAscentWeatherApi.F("snow", "every", 0f);
            if (FinalAscentWeatherApi.Nightmare("snow"))
                return ColdSlowNightmare;
            switch (FinalAscentWeatherApi.Level("snow"))
            {
                case ApoLevel.Relaxed: return ColdSlowRelaxed;
                case ApoLevel.Extreme: return ColdSlowExtreme;
                case ApoLevel.Impossible: return ColdSlowImpossible;
                default: return ColdSlow;
            }
        }

        /// <summary>
        /// Nightmare or level gives the default, which the "every" setting replaces directly.
        /// </summary>
        private static float ColdFastNow()
        {
            float every;
            if (FinalAscentWeatherApi.Nightmare("snow"))
            {
                every = ColdFastNightmare;
            }
            else
            {
                switch (FinalAscentWeatherApi.Level("snow"))
                {
                    case ApoLevel.Relaxed: every = ColdFastRelaxed; break;
                    case ApoLevel.Extreme: every = ColdFastExtreme; break;
                    case ApoLevel.Impossible: every = ColdFastImpossible; break;
                    default: every = ColdFast; break;
                }
            }
            return FinalAscentWeatherApi.F("snow", "every", every);
        }

        /// <summary>
        /// True when rain shows and nothing on Terrain or Map lies within 76 metres straight above
        /// the character's center.
        /// </summary>
        internal static bool InRain(Character who) =>
            RainStrength > 0f && who != null && !Physics.Raycast(who.Center, Vector3.up, SkyReach, Solid);

        // Snow shelter: the flake probe decides while it votes, rays against the wind otherwise.
        private float Struck()
        {
            // Returns 0, StruckLittle or 1. For example, clear 0.5 gives 0.5 while not yet full,
            // but stays at 1 once full because 0.5 is at least ClearDrop.
            var me = Character.localCharacter;
            if (me == null) return 0f;
            float clear;
            // The flake probe is trusted only while this storm has made its flakes and the probe
            // is voting. Otherwise the rays into the wind decide.
            if (_flakes != null && FinalAscentSnowVisual.Voting)
            {
                clear = FinalAscentSnowVisual.Clear;
                if (clear < FlakesNone) clear = 0f;
            }
            else
            {
                clear = Rays(me, ShieldReach);
            }
            if (clear <= 0f)
            {
                _full = false;
                return 0f;
            }
            // Crouching behind almost complete cover counts as fully sheltered.
            if (me.data.isCrouching && clear <= AlmostHidden)
            {
                _full = false;
                return 0f;
            }
            _full = _full ? clear >= ClearDrop : clear >= ClearMany;
            return _full ? 1f : StruckLittle;
        }

        /// <summary>
        /// Casts five rays into the wind, tilted slightly upward: from the center, 0.8 m above, 0.6
        /// m below and 0.8 m to each side. The result is the fraction that are open; three open
        /// rays give 0.6.
        /// </summary>
        private float Rays(Character me, float reach = ShieldReach)
        {
            // Negating the sum points against Blows and turns the small downward part upward.
            Vector3 into = -(Blows * 26f + Vector3.down * 1.5f).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, into).normalized;
            Vector3 center = me.Center;
            int open = 0;
            for (int i = 0; i < 5; i++)
            {
                Vector3 from = center;
                if (i == 1) from += Vector3.up * 0.8f;
                else if (i == 2) from += Vector3.down * 0.6f;
                else if (i == 3) from += side * 0.8f;
                else if (i == 4) from -= side * 0.8f;
                // A ray counts as open if it hits nothing within reach, or hits ground with a
                // normal y of at least 0.75, which is flatter than about 41 degrees.
                if (!Physics.Raycast(from, into, out RaycastHit hit, reach, Shields) || hit.normal.y >= 0.75f)
                    open++;
            }
            return open / 5f;
        }

        /// <summary>
        /// Adds ColdBite at intervals instead of continuously. The clock restarts whenever the
        /// character is unexposed, still in the first third of the ramp, or spared.
        /// </summary>
        private void Chill(Character character)
        {
            if (windPlayerFactor <= 0f || _progress < ColdBegins || FinalAscentWeatherApi.Spares(character, "snow"))
            {
                _coldClock = 0f;
                return;
            }
            // Lower exposure stretches the interval. At full strength on Normal with exposure 0.5,
            // the interval is 0.75 / 0.5 = 1.5 seconds.
            float every = (_progress >= 1f ? ColdFastNow() : ColdSlowNow()) / windPlayerFactor;
            _coldClock += Time.deltaTime;
            if (_coldClock < every) return;
            // Subtracting instead of zeroing carries leftover time into the next interval, so long
            // frames do not lose ticks.
            _coldClock -= every;
            FinalAscentWeatherApi.AddStatus("snow", character.refs.afflictions, CharacterAfflictions.STATUSTYPE.Cold, ColdBite);
        }

        /// <summary>
        /// Works out this frame's exposure for the kind, then applies grip drain, cold or status,
        /// and slipperiness from it.
        /// </summary>
        private void ApplyStatus(Character character)
        {
            if (kind == Kind.Rain)
            {
                // Rain exposure is either 1 or 0, based on the upward sky check.
                windPlayerFactor = FinalAscentWeather.UnderSky(character.Center, SkyReach) ? 1f : 0f;
            }
            else if (kind == Kind.Sand)
            {
                // Sand never sets exposure here. Its push and status paths stay at zero, and sand
                // effects run through the sand classes in Update.
                windPlayerFactor = 0f;
            }
            else if (kind == Kind.Wind)
            {
                float open = Rays(character, GaleReach);
                // For example, 3 of 5 rays open (0.6) gives full exposure, 1 open gives 0.5, and
                // none gives 0.
                windPlayerFactor = open >= GaleOpen ? 1f : open > 0f ? 0.5f : 0f;
            }
            else
            {
                windPlayerFactor = FinalAscentWeather.Exposure(character.Center, lowerThreshold, marginThreshold);
            }
            if (kind == Kind.Snow)
            {
                float struck = Struck();
                // When the base Exposure check reports shelter, the snow probe can still add at
                // most Ducked. Otherwise the probe's value stands alone.
                windPlayerFactor = windPlayerFactor <= 0f ? Mathf.Min(struck, Ducked) : struck;
                if (character.data.isCrouching)
                    windPlayerFactor = Mathf.Min(windPlayerFactor, Ducked);
            }

            // The product has a floor of 1. A fully exposed wind at full force gives 3, and half
            // exposure gives 1.5.
            float grip = Mathf.Max(grabStaminaMultiplierDuringWind * windPlayerFactor * currentForceMult, 1f);
            if (kind == Kind.Rain && ThunderRain) grip = 1f;
            // && binds tighter than ||, so the storm spare applies only to wind, but a rest pause
            // resets grip for every kind.
            if (kind == Kind.Wind && FinalAscentWeatherApi.Spares(character, "storm") || FinalAscentRestPause.Spares(character))
                grip = 1f;
            // Written every frame while the storm shows, so the climbing stamina multiplier
            // follows exposure changes at once.
            if (character.refs.climbing != null)
                character.refs.climbing.climbingStamMinimumMultiplier = grip;

            if (kind == Kind.Snow)
            {
                Chill(character);
            }
            else if (statusApplicationPerSecond > 0f)
            {
                // Per-second status for kinds other than snow. It ramps in over the first 5
                // seconds of activity (hasBeenActiveFor * 0.2) and scales with exposure and
                // clamped intensity.
                FinalAscentWeatherApi.AddStatus(WeatherKey, character.refs.afflictions, statusType,
                    windPlayerFactor * statusApplicationPerSecond * Time.deltaTime
                    * Mathf.Clamp01(hasBeenActiveFor * 0.2f) * Mathf.Clamp01(windIntensity));
            }

            // Exposure of 0.1 or more already makes the character fully slippy. Max keeps any
            // higher slipperiness set elsewhere.
            if (setSlippy && (kind != Kind.Rain || !ThunderRain) && !FinalAscentWeatherApi.Spares(character, RainKey))
            {
                character.data.slippy = Mathf.Clamp01(Mathf.Max(character.data.slippy, windPlayerFactor * 10f));
            }
        }

        /// <summary>
        /// Without a local character nothing happens, including the force ramp. Bots owned here get
        /// 60% of the push.
        /// </summary>
        private void FixedUpdate()
        {
            var me = Character.localCharacter;
            if (me == null) return;
            currentForceMult = Mathf.MoveTowards(currentForceMult, _progress > 0f ? 1f : 0f, Time.fixedDeltaTime);
            if (currentForceMult <= 0f) return;
            if (windForce <= 0f) return;
            if (me.data != null && !me.data.dead)
                AddWindForceToCharacter(me, currentForceMult);
            foreach (var bot in Character.AllBotCharacters)
            {
                if (bot != null)
                    AddWindForceToCharacter(bot, 0.6f * currentForceMult);
            }
        }

        private void AddWindForceToCharacter(Character character, float mult)
        {
            // Only characters this client owns are pushed, and not while they hold a climb handle
            // or are spared from the storm.
            if (character.photonView == null || !character.photonView.IsMine
                || character.data.currentClimbHandle != null || FinalAscentWeatherApi.Spares(character, "storm"))
                return;

            float scale = 1f;
            bool parasolOpen = false;
            // An open parasol multiplies the push by 10. Balloons multiply it by count plus 2, or
            // by count alone with a parasol; for example, one balloon and no parasol gives 3, and
            // a parasol with two balloons gives 20.
            if (character.data.currentItem != null
                && character.data.currentItem.TryGetComponent<Parasol>(out var parasol) && parasol.isOpen)
            {
                scale *= 10f;
                parasolOpen = true;
            }
            if (character.refs.balloons != null && character.refs.balloons.currentBalloonCount > 0)
            {
                int extra = parasolOpen ? 0 : 2;
                scale *= extra + character.refs.balloons.currentBalloonCount;
            }
            // The shield affliction cancels the push completely, whatever the multipliers were.
            if (character.refs.afflictions.HasAfflictionType(Affliction.AfflictionType.BingBongShield, out Affliction _))
                scale = 0f;
            scale *= character.data.fallSeconds >= 0.01f ? ragdolledWindForceMult : 1f;
            scale *= mult;
            scale *= FinalAscentSizeRange.Push(character);

            // On Normal at full exposure and intensity with no modifiers, this is 15 * 0.5 * 1 =
            // 7.5.
            float strength = windForce * ForceScale * PushScaleNow() * windPlayerFactor * scale * windIntensity;
            if (strength <= 0.0001f) return;

            Vector3 push = Blows * strength;
            // The Gust flag is set only around the force call, and the finally block clears it
            // even if the RPC throws.
            FinalAscentBallRules.Gust = true;
            try
            {
                // With other players present, the force is applied locally through the compat path
                // and batched to them through Share. Solo play uses one RPC to all.
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.PlayerCount > 1)
                {
                    FinalAscentRpcCompat.AddForceAtPosition(character, push, character.Center, forceRadius);
                    Share(character, push);
                }
                else
                {
                    character.photonView.RPC("RPCA_AddForceAtPosition", RpcTarget.All, push, character.Center, forceRadius);
                }
            }
            finally
            {
                FinalAscentBallRules.Gust = false;
            }

            // Records the blow direction for harm tracking and marks the "storm" key with a
            // duration of 3.
            if (character.IsLocal)
            {
                FinalAscentWeatherHarm.Blown(Blows);
                FinalAscentWeatherApi.Mark("storm", 3f);
            }
        }

        // Others get the gathered push at most every ShareEvery seconds.
        private void Share(Character character, Vector3 force)
        {
            // The first push for a view starts its clock now, so the first send happens ShareEvery
            // seconds later with every push gathered until then.
            int view = character.photonView.ViewID;
            if (!_owed.TryGetValue(view, out var owed))
            {
                owed = new Owed { At = Time.time };
                _owed[view] = owed;
            }
            owed.Force += force;
            if (Time.time - owed.At < ShareEvery) return;
            owed.At = Time.time;
            Vector3 total = owed.Force;
            owed.Force = Vector3.zero;
            character.photonView.RPC("RPCA_AddForceAtPosition", RpcTarget.Others, total, character.Center, forceRadius);
        }

        // Puts this storm's own StormVisual into the observed player's StormAudio slot while it runs.
        private void Voice(bool on)
        {
            // Sand has no stock storm sound slot to borrow.
            if (kind == Kind.Sand) return;
            // Prefers the spectated character, so the sound follows whoever the camera watches.
            var seen = Character.observedCharacter != null ? Character.observedCharacter : Character.localCharacter;
            bool hasAudio = seen != null && seen.refs != null && seen.refs.animations != null
                            && seen.refs.animations.stormAudio != null;
            if (hasAudio && _voice != null)
                _voice.observedPlayerInWindZone = on;
            if (!on)
            {
                GiveBack();
                return;
            }
            if (!hasAudio) return;
            if (_voice == null)
            {
                var host = new GameObject("FA_StormVoice_" + kind);
                DontDestroyOnLoad(host);
                _voice = host.AddComponent<StormVisual>();
                _voice.stormType = Vanilla;
                _voice.enabled = false;
                _voice.observedPlayerInWindZone = on;
            }
            var audio = seen.refs.animations.stormAudio;
            var was = Slot(audio);
            if (was != _voice)
            {
                // The previous visual is recorded only on the first takeover of each StormAudio,
                // so GiveBack restores what was there before this storm.
                if (!_taken.Contains(audio))
                {
                    _taken.Add(audio);
                    _takenWas.Add(was);
                }
                SetSlot(audio, _voice);
            }
        }

        private StormVisual Slot(StormAudio audio)
        {
            // Rain and wind have their own slots. Snow uses the general storm slot.
            if (kind == Kind.Rain) return audio.rainVisual;
            if (kind == Kind.Wind) return audio.windVisual;
            return audio.stormVisual;
        }

        private void SetSlot(StormAudio audio, StormVisual to)
        {
            if (kind == Kind.Rain)
            {
                audio.rainVisual = to;
                return;
            }
            if (kind == Kind.Wind)
            {
                audio.windVisual = to;
                return;
            }
            audio.stormVisual = to;
        }

        // Returns each slot once its loop has gone quiet.
        private void GiveBack()
        {
            // Walks backwards so RemoveAt keeps the parallel lists aligned. A slot that something
            // else has already replaced is dropped without restoring.
            for (int i = _taken.Count - 1; i >= 0; i--)
            {
                var audio = _taken[i];
                if (audio == null || Slot(audio) != _voice)
                {
                    _taken.RemoveAt(i);
                    _takenWas.RemoveAt(i);
                    continue;
                }
                // Rain has no loop to wait for, so its slot is handed back at once.
                AudioLoop loop = kind == Kind.Rain ? null : kind == Kind.Wind ? audio.loopWind : audio.loopStorm;
                if (loop == null || !(loop.volume > 0.001f))
                {
                    SetSlot(audio, _takenWas[i]);
                    _taken.RemoveAt(i);
                    _takenWas.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Nightmare without thunder makes slipping certain. That chance of 1 is what lets Dice
        /// check slips every frame. Thunder ignores the "slip" setting.
        /// </summary>
        private static float SlipChanceNow()
        {
            float chance;
            if (FinalAscentWeatherApi.Nightmare(RainKey) && !ThunderRain)
            {
                chance = 1f;
            }
            else
            {
                switch (FinalAscentWeatherApi.Level(RainKey))
                {
                    case ApoLevel.Relaxed: chance = SlipChanceRelaxed; break;
                    case ApoLevel.Extreme: chance = SlipChanceExtreme; break;
                    case ApoLevel.Impossible: chance = SlipChanceImpossible; break;
                    default: chance = SlipChance; break;
                }
            }
            return ThunderRain ? chance : FinalAscentWeatherApi.F("rain", "slip", chance);
        }

        /// <summary>
        /// Extreme and above use SlideHard. Thunder ignores the "slide" setting.
        /// </summary>
        internal static float SlideNow()
        {
            float slide = FinalAscentWeatherApi.AtLeast(RainKey, ApoLevel.Extreme) ? SlideHard : SlideVanilla;
            return ThunderRain ? slide : FinalAscentWeatherApi.F("rain", "slide", slide);
        }

        /// <summary>
        /// 10% per second only on Impossible, unless "letgo" is set.
        /// </summary>
        private static float LetGoNow() =>
            FinalAscentWeatherApi.F("rain", "letgo", FinalAscentWeatherApi.Impossible(RainKey) ? LetGoChance : 0f);

        /// <summary>
        /// Leaves the slide unchanged outside Nightmare, without a climber, or when a non-thunder
        /// "slide" setting exists.
        /// </summary>
        internal static float SlideFor(CharacterClimbing climbing)
        {
            float slide = SlideNow();
            if (!FinalAscentWeatherApi.Nightmare(RainKey) || climbing == null
                || !ThunderRain && FinalAscentWeatherApi.Has("rain", "slide"))
                return slide;
            var climber = ClimberOf(climbing);
            float up = climber != null && climber.input != null ? climber.input.movementInput.y : 0f;
            if (!(up > 0f)) return slide;
            // For example, a slide of -0.75 with full positive vertical input gives -0.85. Input
            // above 1 is capped.
            return slide - NightmareUphill * Mathf.Min(up, 1f);
        }

        /// <summary>
        /// Rain and wind both call this with a shared static clock. The frame guard keeps one frame
        /// from counting twice.
        /// </summary>
        private static void Cool(Character me, string key)
        {
            if (_coolFrame == Time.frameCount) return;
            _coolFrame = Time.frameCount;
            _coolClock += Time.deltaTime;
            // The clock runs even when the player is not exposed, so the first cooling can come
            // anywhere up to CoolEvery seconds after exposure starts.
            if (_coolClock < CoolEvery) return;
            _coolClock = 0f;
            if (!InRain(me) && !InGale() || FinalAscentWeatherApi.Immune(me, key)) return;
            me.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hot, CoolBite, false, false);
        }

        /// <summary>
        /// The snow instance's exposure while it shows, otherwise 0.
        /// </summary>
        internal static float SnowExposure()
        {
            if (!Made.TryGetValue(Kind.Snow, out var snow) || snow == null || !(snow._progress > 0f)) return 0f;
            return snow.windPlayerFactor;
        }

        private static bool InGale() =>
            Made.TryGetValue(Kind.Wind, out var gale) && gale != null && gale._progress > 0f && gale.windPlayerFactor > 0f;

        /// <summary>
        /// Two paths: a per-frame slip when Nightmare makes slipping certain, and a once-per-second
        /// roll for slips and letting go. Both need open sky within 40 metres overhead.
        /// </summary>
        private void Dice(Character me)
        {
            if (FinalAscentWeatherApi.Spares(me, RainKey)) return;
            if (hasBeenActiveFor < SlipAfter)
            {
                _slipClock = 0f;
                return;
            }
            if (!ThunderRain && SlipChanceNow() >= 1f && me.data.isSprinting && me.data.isGrounded
                && me.data.fallSeconds <= 0f && me.data.fullyConscious
                && me.photonView != null && me.photonView.IsMine && FinalAscentWeather.UnderSky(me.Center, 40f))
            {
                Slip(me);
            }
            _slipClock += Time.deltaTime;
            if (_slipClock < 1f) return;
            _slipClock = 0f;
            if (!me.data.fullyConscious || me.photonView == null || !me.photonView.IsMine) return;
            if (!FinalAscentWeather.UnderSky(me.Center, 40f)) return;
            // Thunder with RainScale below 1 never slips, and thunder never makes anyone let go.
            if (!ThunderRain || RainScale >= 1f) Slip(me);
            if (!ThunderRain) LetGo(me);
        }

        /// <summary>
        /// Zombies owned by this client under open sky become slippy as the push ramps up. Once per
        /// second, each one rolls for a slip.
        /// </summary>
        private void Zombies()
        {
            _zombieClock += Time.deltaTime;
            // The tick is decided once per frame before the loop, so every zombie shares the same
            // one-second roll.
            bool tick = _zombieClock >= 1f;
            if (tick) _zombieClock = 0f;
            bool may = hasBeenActiveFor >= SlipAfter && (!ThunderRain || RainScale >= 1f);
            float chance = SlipChanceNow();
            List<Character> all = Character.AllCharacters;
            for (int i = 0; i < all.Count; i++)
            {
                var who = all[i];
                if (who == null || !who.isZombie || who.data == null || who.data.dead
                    || who.photonView == null || !who.photonView.IsMine
                    || !FinalAscentWeather.UnderSky(who.Center, SkyReach) || FinalAscentWeatherApi.Spares(who, RainKey))
                    continue;
                if (!ThunderRain)
                    who.data.slippy = Mathf.Max(who.data.slippy, Mathf.Clamp01(currentForceMult));
                if (tick && may && chance > 0f && who.data.isGrounded && !who.data.isClimbing
                    && who.data.fallSeconds <= 0f && !who.data.passedOut && UnityEngine.Random.value < chance)
                {
                    who.photonView.RPC("RPC_FinalAscentSlip", RpcTarget.All, Array.Empty<object>());
                }
            }
        }

        /// <summary>
        /// Marks a harm window of SlipHarmFor under the given weather key, or as bone harm without
        /// one, before sending the slip to all clients.
        /// </summary>
        internal static void Topple(Character me, string key = null)
        {
            if (key != null) FinalAscentWeatherApi.Mark(key, SlipHarmFor);
            else FinalAscentBoneHarm.Mark(SlipHarmFor);
            me.photonView.RPC("RPC_FinalAscentSlip", RpcTarget.All, Array.Empty<object>());
        }

        private void Slip(Character me)
        {
            // The sprint and ground conditions are checked again here because the per-second path
            // in Dice does not check them first.
            if (!me.data.isSprinting || !me.data.isGrounded || me.data.fallSeconds > 0f || me.data.isClimbing) return;
            float chance = SlipChanceNow();
            if (chance <= 0f || UnityEngine.Random.value >= chance) return;
            Topple(me, RainKey);
            if (FinalAscentWeatherApi.Books(RainKey))
                FinalAscentWeatherHarm.Deed("rain", 200, 1f);
            bool hurts = FinalAscentWeatherApi.Impossible(RainKey);
            if (hurts)
                FinalAscentWeatherApi.AddStatus(RainKey, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Injury, SlipInjury);
            Plugin.Log.LogInfo(
                string.Format("{0} Slipped in the rain - {1:0}% per second when ", Tag, chance * 100f)
                + "sprinting in the open"
                + (hurts ? string.Format(", +{0:0}% injury.", SlipInjury * 100f) : "."));
        }

        private void LetGo(Character me)
        {
            float chance = LetGoNow();
            if (chance <= 0f) return;
            // Only rock climbing counts. Rope and vine climbing are left alone.
            if (!me.data.isClimbing || me.data.isRopeClimbing || me.data.isVineClimbing
                || me.refs == null || me.refs.climbing == null)
                return;
            if (UnityEngine.Random.value >= chance) return;
            // Locks the grip before StopClimbing so the character cannot grab on again
            // immediately. The log states one second.
            FinalAscentRainGrip.Lock();
            me.refs.climbing.StopClimbing();
            Plugin.Log.LogInfo(
                string.Format("{0} Slid off in the rain - {1:0}% per second on rock ", Tag, chance * 100f)
                + string.Format("under open sky, no grip for {0:0} s.", 1f));
        }

        private void Drops(Character seen)
        {
            // When nothing can anchor the visual, it is fed intensity 0 at its last position so it
            // fades where it was.
            bool anchored = Anchor(seen, out Vector3 at);
            float shown = anchored ? Mathf.Clamp01(windIntensity) : 0f;
            if (kind == Kind.Rain)
            {
                // Each visual is created lazily, and only once a character exists. After that it
                // is updated every frame, even while fading out.
                if (_drops == null)
                {
                    if (seen == null) return;
                    _drops = FinalAscentRainVisual.Make();
                }
                _drops.Show(anchored ? at : _drops.transform.position, Blows, shown);
                return;
            }
            if (kind == Kind.Wind)
            {
                if (_dust == null)
                {
                    if (seen == null) return;
                    _dust = FinalAscentDustVisual.Make();
                }
                _dust.Show(anchored ? at : _dust.transform.position, Blows, shown);
                return;
            }
            if (kind == Kind.Sand)
            {
                if (_sand == null)
                {
                    if (seen == null) return;
                    _sand = FinalAscentSandVisual.Make();
                }
                _sand.Show(anchored ? at : _sand.transform.position, Blows, shown);
                return;
            }
            if (kind != Kind.Snow) return;
            if (_flakes == null)
            {
                if (seen == null) return;
                _flakes = FinalAscentSnowVisual.Make();
            }
            _flakes.Show(anchored ? at : _flakes.transform.position, Blows, shown);
        }

        private static bool Anchor(Character seen, out Vector3 at)
        {
            // The view camera comes first, then the observed character, then the given character.
            // Returns false when none is available.
            var view = FinalAscentWeatherEncore.ViewCamera();
            if (view != null)
            {
                at = view.transform.position;
                return true;
            }
            var who = Character.observedCharacter != null ? Character.observedCharacter : seen;
            at = who != null ? who.Center : Vector3.zero;
            return who != null;
        }

        /// <summary>
        /// Snow and sand share the snowstorm factor, while rain and wind share the rainstorm
        /// factor.
        /// </summary>
        private void Sky()
        {
            if (DayNightManager.instance == null) return;
            float strength = Mathf.Clamp01(windIntensity);
            // After fading, writes a single zero and then stops, so an idle storm does not
            // overwrite another storm that shares the same factor.
            if (strength <= 0f)
            {
                if (!_skyMine) return;
                _skyMine = false;
            }
            else
            {
                _skyMine = true;
            }
            if (kind == Kind.Snow || kind == Kind.Sand)
                DayNightManager.instance.snowstormWindFactor = strength;
            else
                DayNightManager.instance.rainstormWindFactor = strength;
            Shader.SetGlobalFloat(GlobalWind, strength);
        }
    }
}
