/*
 * Runs one weather effect per Kind as a persistent component that Run creates on demand and keeps
 * in the static Made registry. Each frame, Update eases _progress toward 1 or 0 over three seconds
 * and turns it into an intensity. It then measures the local player's exposure and drives climbing
 * grip, cold and heat, rain slips, the borrowed storm audio, particle visuals and the day-night
 * wind factors, and it publishes static strengths for other code to read. FixedUpdate eases its
 * own force multiplier and pushes the local player and owned bots downwind, batching the pushes
 * sent to other clients. HushVanilla, called from elsewhere, silences the scene's WindChillZones
 * while this weather owns the sky.
 */
using System.Collections.Generic;
using HarmonyLib;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace TrueFinalAscent
{
    internal sealed class FinalAscentWindStorm : MonoBehaviour
    {
        /// <summary>
        /// Each value gets at most one live instance, which Run stores in Made and reuses whenever
        /// that weather is switched on again.
        /// </summary>
        internal enum Kind { Wind, Rain, Snow, Sand }

        /// <summary>
        /// Push still owed to other clients for one PhotonView: Share sums forces here and sends
        /// the total once enough time has passed since At.
        /// </summary>
        private sealed class Owed
        {
            internal Vector3 Force;
            internal float At;
        }

        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Defaults overwrites this with 15 for Wind and 0 for every other kind. Before level
        /// scaling it is halved by ForceScale, so the base push is 7.5.
        /// </summary>
        private float windForce = 15f;
        private FinalAscentWindStorm.Kind kind;
        private float forceRadius = 2f;
        private float ragdolledWindForceMult = 0.5f;
        /// <summary>
        /// Becomes climbingStamMinimumMultiplier after it is scaled by exposure and the force ramp
        /// and floored at 1. Defaults sets it to 3 for Wind and 1 for the rest.
        /// </summary>
        private float grabStaminaMultiplierDuringWind = 1f;
        private float statusApplicationPerSecond = 0.01f;
        private CharacterAfflictions.STATUSTYPE statusType = CharacterAfflictions.STATUSTYPE.Cold;
        /// <summary>
        /// Handed to FinalAscentWeather.Exposure, which ApplyStatus calls only for Snow. Defaults
        /// resets this pair to 0.25 and 0.12.
        /// </summary>
        private float lowerThreshold = 0.5f;
        private float marginThreshold = 0.2f;

        /// <summary>
        /// _progress moves by deltaTime / 3 each frame, so a storm takes three seconds to rise from
        /// nothing to full and three seconds to fade out.
        /// </summary>
        private const float RampSeconds = 3f;
        private const float ForceScale = 0.5f;
        private bool setSlippy = false;
        /// <summary>
        /// Reset to 0 by Run whenever a storm is switched on. Slips wait until it reaches
        /// SlipAfter, and the per-second status ramp reaches full only after 5 s.
        /// </summary>
        private float hasBeenActiveFor = 0f;
        /// <summary>
        /// The local player's exposure from 0 to 1, written by ApplyStatus. It scales push, grip,
        /// cold and slipperiness, and SnowExposure and InGale read it from other instances.
        /// </summary>
        private float windPlayerFactor = 0f;
        private float windIntensity = 1f;
        /// <summary>
        /// Eased in FixedUpdate at 1 per second of physics time. It scales push, grip and zombie
        /// slipperiness, so all three build up gradually after a restart.
        /// </summary>
        private float currentForceMult = 0f;
        private float _progress;
        /// <summary>
        /// Keyed by PhotonView.ViewID, so each pushed character builds up its own batch.
        /// </summary>
        private readonly Dictionary<int, Owed> _owed = new Dictionary<int, Owed>();
        /// <summary>
        /// Static registry shared by Run, Running, SnowExposure and InGale. Entries are never
        /// removed, because the objects survive scene loads.
        /// </summary>
        private static readonly Dictionary<FinalAscentWindStorm.Kind, FinalAscentWindStorm> Made = new Dictionary<FinalAscentWindStorm.Kind, FinalAscentWindStorm>();
        /// <summary>
        /// A StormVisual of this instance's own that Voice puts into the heard player's StormAudio
        /// slot in place of the scene's visual.
        /// </summary>
        private StormVisual _voice;
        /// <summary>
        /// Parallel to _takenWas: index i there holds the visual that was in _taken[i]'s slot.
        /// Every removal must hit both lists at the same index.
        /// </summary>
        private readonly List<StormAudio> _taken = new List<StormAudio>();
        private readonly List<StormVisual> _takenWas = new List<StormVisual>();
        private FinalAscentRainVisual _drops;
        private FinalAscentSnowVisual _flakes;
        private FinalAscentSandVisual _sand;
        private FinalAscentDustVisual _dust;
        /// <summary>
        /// True while this instance last wrote a nonzero sky factor, so Sky writes a single zero
        /// when the storm ends and then leaves the sky to others.
        /// </summary>
        private bool _skyMine;
        internal static float RainStrength { get; private set; }
        /// <summary>
        /// Multiplies rain intensity. During thunder, a value below 1 also blocks slips for both
        /// players and zombies.
        /// </summary>
        internal static float RainScale = 1f;
        internal static bool ThunderRain;
        internal static float SnowStrength { get; private set; }
        internal static float SandStrength { get; private set; }
        internal static float GaleStrength { get; private set; }
        /// <summary>
        /// Set only when a Wind storm is switched on. While it is true, the wind applies no
        /// exposure, so no push, grip or cold, and it shows no dust or voice.
        /// </summary>
        internal static bool SkyOnly { get; private set; }
        internal static bool HailOnly { get; private set; }
        internal static float MoodStrength => Mathf.Max(RainStrength, SnowStrength);

        /// <summary>
        /// Lerp of right and forward at 0.2 gives (0.8, 0, 0.2), which normalizes to about (0.97,
        /// 0, 0.24). RightWard mirrors this in x.
        /// </summary>
        private static readonly Vector3 LeftWard = Vector3.Lerp(Vector3.right, Vector3.forward, 0.2f).normalized;
        private static readonly Vector3 RightWard = Vector3.Lerp(Vector3.right * -1f, Vector3.forward, 0.2f).normalized;
        private static readonly int GlobalWind = Shader.PropertyToID("GlobalWind");
        /// <summary>
        /// Solid is used for the straight-up sky ray in InRain, and Shields is used for the
        /// into-the-wind rays in Rays.
        /// </summary>
        private static readonly int Solid = LayerMask.GetMask(new string[] { "Terrain", "Map" });
        private static readonly int Shields = LayerMask.GetMask(new string[] { "Terrain", "Map" });
        /// <summary>
        /// Reads the private "character" field of CharacterClimbing through a Harmony field
        /// reference, so the climbing component can be traced back to its Character.
        /// </summary>
        private static readonly AccessTools.FieldRef<CharacterClimbing, Character> ClimberOf = AccessTools.FieldRefAccess<CharacterClimbing, Character>("character");

        /// <summary>
        /// Cached zone list for HushVanilla. A change in build generation, scene handle or local
        /// character, or a null cache, forces a fresh search.
        /// </summary>
        private static WindChillZone[] _zones;
        private static int _zonesForBuild = int.MinValue;
        private static int _zonesForScene = int.MinValue;
        private static Character _zonesForPlayer;
        /// <summary>
        /// Frame number of the last zone search, readable from outside.
        /// </summary>
        internal static int ScanFrame = -1;
        /// <summary>
        /// Biome id and location last logged by TellHold, so it logs only when the hold state
        /// changes.
        /// </summary>
        private static string _heldId;
        private static string _heldWhere;

        /// <summary>
        /// Once the storm has stayed fully off for IdleSettle seconds, _idle lets Update skip its
        /// cleanup work entirely.
        /// </summary>
        private bool _idle;
        private float _settle;
        private const float IdleSettle = 2.5f;

        /// <summary>
        /// Each cold tick adds 0.025 Cold. The interval between ticks comes from the slow or fast
        /// pair for the active level.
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
        /// No cold at all until the ramp reaches one third, which is one second after the storm is
        /// switched on.
        /// </summary>
        private const float ColdBegins = 1f / 3f;
        private float _coldClock;
        /// <summary>
        /// Hysteresis for Struck: full exposure starts at a clear share of 0.55 or more and holds
        /// until the share drops below 0.4. This stops the result flickering near a single
        /// threshold.
        /// </summary>
        private const float ClearMany = 0.55f;
        private const float ClearDrop = 0.4f;

        /// <summary>
        /// True while any instance is wanted or still fading out, so a storm counts as running
        /// until its ramp reaches zero.
        /// </summary>
        internal static bool Running { get { foreach (FinalAscentWindStorm s in FinalAscentWindStorm.Made.Values) if (s != null && (s._wanted || s._progress > 0f)) return true; return false; } }
        private bool _wanted;

        /// <summary>
        /// During the descent stage the z component is mirrored, so wind still blows across the
        /// route the other way.
        /// </summary>
        private static Vector3 Blows
        {
            get
            {
                Vector3 way = FinalAscentWeather.BlowsLeft ? LeftWard : RightWard;
                if (!FinalAscentDescentRules.InStage) return way;
                return new Vector3(way.x, way.y, -way.z);
            }
        }

        /// <summary>
        /// Switching a kind on creates and registers its instance the first time. Switching off a
        /// kind that was never made does nothing. Switching off only clears _wanted, and Update
        /// fades the storm out.
        /// </summary>
        internal static void Run(FinalAscentWindStorm.Kind type, bool on)
        {
            FinalAscentWindStorm storm;
            if (!FinalAscentWindStorm.Made.TryGetValue(type, out storm) || storm == null)
            {
                if (!on) return;
                GameObject go = new GameObject("FA_Storm_" + type);
                // Keeps the storm object, and so its registry entry, alive across scene loads.
                Object.DontDestroyOnLoad(go);
                storm = go.AddComponent<FinalAscentWindStorm>();
                storm.kind = type;
                FinalAscentWindStorm.Made[type] = storm;
            }
            storm._wanted = on;
            // SkyOnly and HailOnly are refreshed only when their storm is switched on, so they
            // keep the last value after the storm is switched off.
            if (type == Kind.Wind && on) SkyOnly = FinalAscentWeather.RunsExtreme("storm");
            if (type == Kind.Snow && on) HailOnly = FinalAscentWeather.RunsExtreme("snow");
            if (type == Kind.Wind && on) FinalAscentTornado.Install();
            if (type == Kind.Snow && on) FinalAscentHail.Install();
            if (type == Kind.Rain && on) FinalAscentDownpour.Ensure();
            if (on)
            {
                // A restart zeroes active time and the force ramp, even if a previous run was
                // still fading, so slip delay, status ramp and push all build up again. Adopt then
                // reloads the tuning fields from Defaults.
                storm.hasBeenActiveFor = 0f;
                storm.currentForceMult = 0f;
                storm.Adopt();
                storm.TellLevel();
            }
        }

        /// <summary>
        /// Chooses a sight distance by storm level and passes it to FinalAscentWeatherApi.F as the
        /// default for "sight". For example, Extreme yields 50 m unless F returns another value.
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
        /// Unlike sight and gloom, this scenery factor is not passed through F.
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

        /// How hard the gale shoves a man once his shelter allows it.
        private static float PushScaleNow()
        {
            float push;
            // Nightmare is checked before Level, so it takes the 4.0 push whatever level is
            // reported. For example, Impossible gives 3.0, which triples the base 7.5 to 22.5
            // before exposure.
            if (FinalAscentWeatherApi.Nightmare("storm")) push = PushNightmare;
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

        /// Says it once per run.
        private void TellLevel()
        {
            // Called from Run on every switch-on, and logs a one-line summary of the current
            // level's numbers for this kind.
            ApoLevel lvl = FinalAscentWeatherApi.Level(WeatherKey);
            if (kind == FinalAscentWindStorm.Kind.Wind)
                Plugin.Log.LogInfo(Tag + " Windstorm level " + lvl + ": push x" + PushScaleNow().ToString("0.##") + ", sight "
                    + GaleSightNow().ToString("0") + " m, daylight x" + GaleGloomNow().ToString("0.##") + ", scenery "
                    + "x" + GaleLookNow().ToString("0.##")
                    + "; shelter applies if the light probe OR "
                    + "sky ray reports shelter.");
            else if (kind == FinalAscentWindStorm.Kind.Rain)
                Plugin.Log.LogInfo(Tag + " Rain level " + lvl + ": rock pulls " + SlideNow().ToString("0.##") + ", slipping "
                    + (SlipChanceNow() * 100f).ToString("0") + "% per second when sprinting under open sky"
                    + (FinalAscentWeatherApi.Impossible(RainKey) ? " (+" + (SlipInjury * 100f).ToString("0") + "% injury)" : "")
                    + (LetGoNow() > 0f ? ", letting go of rock " + (LetGoNow() * 100f).ToString("0")
                        + "% per second with 1 s grip lock" : "")
                    + "; shelter via sky ray, not via light probe.");
            else if (kind == FinalAscentWindStorm.Kind.Snow)
            {
                // Under HailOnly the blizzard instance still runs its sky factor, but Drops hides
                // the flakes and Update skips exposure and cold.
                if (HailOnly)
                    Plugin.Log.LogInfo("[FinalAscent] Blizzard under the Hailstorm: sky only - no flakes, snow fog, cold or howl.");
                else
                    Plugin.Log.LogInfo(Tag + " Blizzard level " + lvl + ": " + (ColdBite * 100f).ToString("0.#") + " cold every "
                        + ColdSlowNow().ToString("0.##") + " s while building up, every " + ColdFastNow().ToString("0.##")
                        + " s at " + "full strength; shelter is decided by the flake probe (below " + (FlakesNone * 100f).ToString("0")
                        + "% arriving no cold, ground flatter than 41"
                        + " degrees offers no shelter); partial shelter or shelter from above only = half tick; rays against the wind only without a flake measurement.");
            }
            else if (kind == FinalAscentWindStorm.Kind.Sand)
                Plugin.Log.LogInfo(Tag + " Sandstorm level " + lvl + ": " + (FinalAscentSandBlind.BlindsNow() > 0f ? "fully blind after " + FinalAscentSandBlind.BlindsNow().ToString("0") + " s in the wind" : "never blind")
                    + (FinalAscentWeatherApi.Impossible("sand") ? ", blindness won't fade during the storm" : "") + ".");
        }

        /// <summary>
        /// Reloads all tuning fields from Defaults and then logs the result, so tuning for each run
        /// depends only on kind.
        /// </summary>
        private void Adopt()
        {
            Defaults();
            Plugin.Log.LogInfo($"{Tag} {kind}: force {windForce:0.#} x {ForceScale} = {windForce * ForceScale:0.#}, {statusType} at "
                + statusApplicationPerSecond.ToString("0.###") + "/s, slippery " + setSlippy + ", grip "
                + grabStaminaMultiplierDuringWind.ToString("0.#") + ", thresholds " + lowerThreshold.ToString("0.00") + "+" + marginThreshold.ToString("0.00")
                + " - all from the source code, nothing from map-placed objects.");
        }

        /// <summary>
        /// Every kind starts from the shared values, then its branch sets push, slipperiness and
        /// grip. Only Wind gets a push and a grip multiplier above 1, and only Rain sets slippery
        /// ground.
        /// </summary>
        private void Defaults()
        {
            statusType = CharacterAfflictions.STATUSTYPE.Cold;
            statusApplicationPerSecond = 0f;
            forceRadius = 2f;
            ragdolledWindForceMult = 0.5f;
            lowerThreshold = 0.25f;
            marginThreshold = 0.12f;
            if (kind == FinalAscentWindStorm.Kind.Rain)
            {
                windForce = 0f;
                setSlippy = true;
                grabStaminaMultiplierDuringWind = 1f;
            }
            else if (kind == FinalAscentWindStorm.Kind.Snow)
            {
                windForce = 0f;
                setSlippy = false;
                grabStaminaMultiplierDuringWind = 1f;
                statusType = CharacterAfflictions.STATUSTYPE.Cold;
                statusApplicationPerSecond = 0.01f;
            }
            else if (kind == FinalAscentWindStorm.Kind.Sand)
            {
                windForce = 0f;
                setSlippy = false;
                grabStaminaMultiplierDuringWind = 1f;
                statusApplicationPerSecond = 0f;
            }
            else
            {
                windForce = 15f;
                setSlippy = false;
                grabStaminaMultiplierDuringWind = 3f;
            }
        }

        /// Silences the game's own storm zones while this mod's weather owns the sky.
        internal static void HushVanilla()
        {
            // Vanilla zones are cleared for one of three reasons, in order: apocalypse mode, a mod
            // biome holding the frame weather, or a running storm while the API owns a
            // storm-family weather. Each reason is tested only when the one before it is false.
            bool apocalypse = FinalAscentApocalypse.Active;
            TellHold();
            bool held = !apocalypse && FinalAscentModBiomes.HoldsFrameWeather;
            bool api = !apocalypse && !held && Running && ApiFamily();
            if (!apocalypse && !held && !api) return;
            // Without a MapHandler there is no map to search, so nothing is cached or changed.
            if (Singleton<MapHandler>.Instance == null) return;
            int build = FinalAscentSegments.BuildGeneration;
            int scene = SceneManager.GetActiveScene().handle;
            Character player = Character.localCharacter;
            if (_zones == null || _zonesForBuild != build || _zonesForScene != scene || _zonesForPlayer != player)
            {
                long started = FinalAscentSlowCall.Start();
                // FindObjectsOfTypeAll also returns inactive and non-scene objects. The
                // scene.IsValid test below keeps only zones that belong to a loaded scene.
                _zones = Resources.FindObjectsOfTypeAll<WindChillZone>();
                FinalAscentSlowCall.End("HushVanilla zone search", started, _zones.Length, 0d);
                ScanFrame = Time.frameCount;
                _zonesForBuild = build;
                _zonesForScene = scene;
                _zonesForPlayer = player;
            }
            foreach (WindChillZone zone in _zones)
            {
                if (zone == null)
                {
                    // A destroyed zone clears the cache so the next call searches again. The
                    // current loop keeps going over the array it already holds.
                    _zones = null;
                }
                else if (zone.gameObject.scene.IsValid() && zone.windActive)
                {
                    // After windActive is cleared, the zone fails the test on later calls, so each
                    // zone is cleared and logged once for each time it turns on.
                    zone.windActive = false;
                    zone.windIntensity = 0f;
                    zone.windPlayerFactor = 0f;
                    zone.localCharacterInsideBounds = false;
                    zone.observedCharacterInsideBounds = false;
                    Plugin.Log.LogInfo(apocalypse
                        ? "[FinalAscent] Cleared vanilla storm '" + zone.name + "' - in Apocalypse mode there is only one weather."
                        : api
                            ? "[FinalAscent] Cleared vanilla storm '" + zone.name + "' - an API weather of the storm family runs."
                            : "[FinalAscent] Cleared vanilla storm '" + zone.name + "' - mod biome '" + FinalAscentModBiomes.IdHere + "' keeps the frame weather quiet.");
                }
            }
        }

        private static bool ApiFamily() => FinalAscentWeatherApi.Owns("storm") || FinalAscentWeatherApi.Owns("rain") || FinalAscentWeatherApi.Owns("snow") || FinalAscentWeatherApi.Owns("sand") || FinalAscentWeatherApi.Owns("thunder");

        /// <summary>
        /// Compares the current hold with the last one logged and writes a line only on change,
        /// including one "free again" line when the hold ends.
        /// </summary>
        private static void TellHold()
        {
            ModStageRules rules = FinalAscentModBiomes.HoldsFrameWeather ? FinalAscentModBiomes.RulesHere : null;
            string id = rules?.Biome.Id;
            string where = rules?.Where;
            if (id == _heldId && where == _heldWhere) return;
            _heldId = id;
            _heldWhere = where;
            if (id != null)
            {
                Plugin.Log.LogInfo("[FinalAscent] Frame weather held: mod biome '" + id + "' (" + where + ").");
                return;
            }
            Plugin.Log.LogInfo("[FinalAscent] Frame weather free again.");
        }

        /// <summary>
        /// Counts as rain only while rain strength is above zero and nothing solid lies within 76 m
        /// straight above the character's center.
        /// </summary>
        internal static bool InRain(Character who) => RainStrength > 0 && who != null && !Physics.Raycast(who.Center, Vector3.up, SkyReach, Solid);

        private static float ColdSlowNow()
        {
            // With an API "every" value, the build-up interval is twice what F returns for it. For
            // example, if F gives 0.5 s, the build-up interval is 1 s.
            if (FinalAscentWeatherApi.Has("snow", "every")) return 2f * FinalAscentWeatherApi.F("snow", "every", 0f);
            if (FinalAscentWeatherApi.Nightmare("snow")) return ColdSlowNightmare;
            switch (FinalAscentWeatherApi.Level("snow"))
            {
                case ApoLevel.Relaxed: return ColdSlowRelaxed;
                case ApoLevel.Extreme: return ColdSlowExtreme;
                case ApoLevel.Impossible: return ColdSlowImpossible;
                default: return ColdSlow;
            }
        }

        private static float ColdFastNow()
        {
            float every;
            if (FinalAscentWeatherApi.Nightmare("snow")) every = ColdFastNightmare;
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
        /// Returns 1 for full exposure, 0.5 for partial exposure and 0 for shelter. It uses the
        /// snow visual's flake share when that visual is voting, and five wind rays otherwise.
        /// </summary>
        private float Struck()
        {
            Character who = Character.localCharacter; if (who == null) return 0f;
            float clear;
            if (_flakes != null && FinalAscentSnowVisual.Voting)
            {
                clear = FinalAscentSnowVisual.Clear;
                // A flake share below 10% counts as full shelter.
                if (clear < FlakesNone) clear = 0f;
            }
            else clear = Rays(who, ShieldReach);
            if (clear <= 0f) { _full = false; return 0f; }
            // Crouching behind cover that lets through 20% or less counts as full shelter.
            if (who.data.isCrouching && clear <= AlmostHidden) { _full = false; return 0f; }
            // Trace with _full false: a share of 0.6 sets it, so 1 is returned. A later share of
            // 0.45 keeps it because 0.45 is at least 0.4. A share of 0.35 clears it, so 0.5 is
            // returned.
            _full = _full ? clear >= ClearDrop : clear >= ClearMany;
            return _full ? 1f : StruckLittle;
        }
        private bool _full;

        /// Share of five rays from around the climber that reach open air against the wind.
        private float Rays(Character me, float reach = ShieldReach)
        {
            // Blows * 26 plus a small down component, negated, aims the rays upwind and tilted
            // about 3 degrees upward.
            Vector3 against = -(Blows * 26f + Vector3.down * 1.5f).normalized;
            // A horizontal axis across the wind, used to place the two side rays.
            Vector3 side = Vector3.Cross(Vector3.up, against).normalized;
            Vector3 centre = me.Center;
            int open = 0;
            // Ray origins are the center, 0.8 m above it, 0.6 m below it, and 0.8 m to each side.
            for (int i = 0; i < 5; i++)
            {
                Vector3 from = centre;
                if (i == 1) from += Vector3.up * 0.8f;
                else if (i == 2) from += Vector3.down * 0.6f;
                else if (i == 3) from += side * 0.8f;
                else if (i == 4) from -= side * 0.8f;
                RaycastHit hit;
                // A ray counts as open if it hits nothing within reach, or if what it hits faces
                // upward with normal.y at least 0.75, ground flatter than about 41 degrees.
                if (!Physics.Raycast(from, against, out hit, reach, Shields) || hit.normal.y >= 0.75f) open++;
            }
            // For example, three open rays out of five give 0.6.
            return open / 5f;
        }

        /// <summary>
        /// Exposure stretches the tick interval. At Normal level and full strength ColdFast is 0.75
        /// s, and with exposure 0.5 that becomes 1.5 s per 0.025 Cold.
        /// </summary>
        private void Chill(Character character)
        {
            // Any pause, whether from shelter, an early ramp or a spared character, resets the
            // clock, so cold always needs a full interval after it resumes.
            if (windPlayerFactor <= 0f || _progress < ColdBegins || FinalAscentWeatherApi.Spares(character, "snow"))
            {
                _coldClock = 0f;
                return;
            }
            float every = (_progress >= 1f ? ColdFastNow() : ColdSlowNow()) / windPlayerFactor;
            _coldClock += Time.deltaTime;
            if (_coldClock < every) return;
            // Subtracting the interval instead of zeroing keeps the leftover time, so the average
            // tick rate matches the interval.
            _coldClock -= every;
            FinalAscentWeatherApi.AddStatus("snow", character.refs.afflictions, CharacterAfflictions.STATUSTYPE.Cold, ColdBite);
        }

        /// <summary>
        /// Works out this frame's exposure for the local player, then applies grip, cold or status,
        /// and slipperiness from it.
        /// </summary>
        private void ApplyStatus(Character character)
        {
            if (kind == FinalAscentWindStorm.Kind.Rain)
                windPlayerFactor = FinalAscentWeather.UnderSky(character.Center, SkyReach) ? 1f : 0f;
            else if (kind == FinalAscentWindStorm.Kind.Sand)
                windPlayerFactor = 0f;
            else if (kind == FinalAscentWindStorm.Kind.Wind)
            {
                float open = Rays(character, GaleReach);
                // At least three of five open rays within 10 m give 1. One or two open rays give
                // 0.5, and none gives 0.
                windPlayerFactor = open >= GaleOpen ? 1f : open > 0f ? 0.5f : 0f;
            }
            else
                windPlayerFactor = FinalAscentWeather.Exposure(character.Center, lowerThreshold, marginThreshold);

            if (kind == FinalAscentWindStorm.Kind.Snow)
            {
                float struck = Struck();
                // If the exposure check says sheltered, the flake result is capped at 0.5, so
                // cover only from above still costs a half-rate tick. Otherwise the flake result
                // replaces the exposure.
                windPlayerFactor = windPlayerFactor <= 0f ? Mathf.Min(struck, 0.5f) : struck;
                if (character.data.isCrouching) windPlayerFactor = Mathf.Min(windPlayerFactor, Ducked);
            }

            // Multiplier times exposure times force ramp, floored at 1. For example, full wind
            // gives 3 × 1 × 1 = 3, half exposure gives 1.5, and a ramp at 0.2 gives 0.6, which is
            // raised to 1.
            float grip = Mathf.Max((kind == FinalAscentWindStorm.Kind.Rain ? FinalAscentDownpour.GripFor(grabStaminaMultiplierDuringWind) : grabStaminaMultiplierDuringWind)
                * windPlayerFactor * currentForceMult, 1f);
            if (kind == FinalAscentWindStorm.Kind.Rain && ThunderRain) grip = 1f;
            if ((kind == FinalAscentWindStorm.Kind.Wind && FinalAscentWeatherApi.Spares(character, "storm"))
                || (kind == FinalAscentWindStorm.Kind.Rain && FinalAscentWeatherApi.Spares(character, RainKey))
                || FinalAscentRestPause.Spares(character))
                grip = 1f;
            // Written every frame, so a floor of 1 puts the climbing multiplier back to normal as
            // soon as exposure ends.
            if (character.refs.climbing != null) character.refs.climbing.climbingStamMinimumMultiplier = grip;

            if (kind == FinalAscentWindStorm.Kind.Snow)
                Chill(character);
            else if (statusApplicationPerSecond > 0f)
                FinalAscentWeatherApi.AddStatus(WeatherKey, character.refs.afflictions, statusType,
                    windPlayerFactor * statusApplicationPerSecond * Time.deltaTime * Mathf.Clamp01(hasBeenActiveFor * 0.2f) * Mathf.Clamp01(windIntensity));

            if (setSlippy && (kind != FinalAscentWindStorm.Kind.Rain || !ThunderRain) && !FinalAscentWeatherApi.Spares(character, RainKey))
                character.data.slippy = Mathf.Clamp01(Mathf.Max(character.data.slippy, windPlayerFactor * 10f));
        }

        internal const float Ducked = 0.5f;
        private const float AlmostHidden = 0.2f;
        private const float SkyReach = 76f;

        private const float StruckLittle = 0.5f;
        private const float ShieldReach = 18f;
        private const float GaleReach = 10f;
        private const float GaleOpen = 0.6f;
        private const float FlakesNone = 0.1f;

        /// How often the pushes owed to the other players are sent.
        private const float ShareEvery = 0.05f;

        private const float SlipChance = 0.025f;
        private const float SlipChanceRelaxed = 0.0f;
        private const float SlipChanceExtreme = 0.15f;
        private const float SlipChanceImpossible = 0.15f;
        private const float LetGoChance = 0.1f;

        private const float SlipInjury = 0.1f;
        private const float SlipHarmFor = 4f;
        internal const float SlideVanilla = -0.5f;
        private const float SlideHard = -0.75f;
        /// <summary>
        /// Extra wall pull in Nightmare per unit of upward input, added in SlideRaw.
        /// </summary>
        private const float NightmareUphill = 0.1f;
        private const float ShelterLower = 0.25f;
        private const float ShelterMargin = 0.12f;
        private const float PushRelaxed = 0.6f;
        private const float PushNormal = 1.0f;
        private const float PushExtreme = 2.0f;
        private const float PushImpossible = 3.0f;
        private const float PushNightmare = 4.0f;
        private float _slipClock;

        /// <summary>
        /// Neither slips nor let-gos happen during the first 4 s after rain starts.
        /// </summary>
        private const float SlipAfter = 4f;

        /// <summary>
        /// Static because the rain and wind instances share one heat clock. _coolFrame lets it
        /// advance only once per frame when both call Cool.
        /// </summary>
        private const float CoolBite = 0.025f;
        private const float CoolEvery = 1.5f;
        private static float _coolClock;
        private static int _coolFrame = -1;

        private float _zombieClock;
        private string WeatherKey => kind == FinalAscentWindStorm.Kind.Wind ? "storm" : kind == FinalAscentWindStorm.Kind.Snow ? "snow" : kind == FinalAscentWindStorm.Kind.Sand ? "sand" : RainKey;
        private static string RainKey => ThunderRain ? "thunder" : "rain";

        /// <summary>
        /// Snow and Sand share the game's generic Storm type and the stormVisual slot.
        /// </summary>
        private StormVisual.StormType Vanilla => kind == FinalAscentWindStorm.Kind.Rain ? StormVisual.StormType.Rain : kind == FinalAscentWindStorm.Kind.Wind ? StormVisual.StormType.Wind : StormVisual.StormType.Storm;

        private void Update()
        {
            Character me = Character.localCharacter;
            // Eases toward 1 while wanted and toward 0 otherwise, at a rate of one full swing per
            // RampSeconds.
            _progress = Mathf.MoveTowards(_progress, _wanted ? 1f : 0f, Time.deltaTime / RampSeconds);
            bool settled = _progress <= 0f && !_wanted;
            // Once idle, only the release of any still-borrowed audio slots continues. Every other
            // cleanup step is skipped.
            if (!settled) { _idle = false; _settle = 0f; }
            else if (_idle)
            {
                if (_taken.Count > 0) Voice(false);
                return;
            }
            // While fading to zero or with no local character, every published strength and effect
            // is zeroed. This repeats each frame until IdleSettle seconds of a settled storm set
            // _idle.
            if (_progress <= 0f || me == null)
            {
                windPlayerFactor = 0f; windIntensity = 0f;
                Voice(false);
                Sky();
                Drops(null);
                if (kind == FinalAscentWindStorm.Kind.Rain) { RainStrength = 0f; FinalAscentRainWet.Run(false); FinalAscentRainLens.Run(false); }
                if (kind == FinalAscentWindStorm.Kind.Snow) SnowStrength = 0f;
                if (kind == FinalAscentWindStorm.Kind.Wind) GaleStrength = 0f;
                if (kind == FinalAscentWindStorm.Kind.Sand) { SandStrength = 0f; FinalAscentSandCover.Release(); FinalAscentSandVoice.Drive(0f); }
                if (settled) { _settle += Time.deltaTime; if (_settle >= IdleSettle) _idle = true; }
                return;
            }
            hasBeenActiveFor += Time.deltaTime;
            // For example, with a ramp of 0.5, weather strength 1 and RainScale 1, the intensity
            // is 0.5. Sand is further gated by the haboob.
            windIntensity = _progress * FinalAscentWeather.Strength
                          * (kind == FinalAscentWindStorm.Kind.Rain ? RainScale : 1f);
            if (kind == FinalAscentWindStorm.Kind.Sand) windIntensity *= FinalAscentHaboob.Gate();

            bool seen = me.data != null && !me.data.dead;
            // Sky-only modes skip ApplyStatus. Update then zeroes exposure itself, and the wind
            // branch restores the grip multiplier the first frame this happens.
            bool still = (kind == FinalAscentWindStorm.Kind.Wind && SkyOnly)
                              || (kind == FinalAscentWindStorm.Kind.Snow && HailOnly);
            if (seen && !still) ApplyStatus(me);
            else if (still)
            {
                if (kind == FinalAscentWindStorm.Kind.Wind && windPlayerFactor > 0f && me.refs.climbing != null)
                    me.refs.climbing.climbingStamMinimumMultiplier = 1f;
                windPlayerFactor = 0f;
            }

            Voice(!still);
            Sky();
            Drops(still ? null : me);
            if (kind == FinalAscentWindStorm.Kind.Rain)
            {
                RainStrength = Mathf.Clamp01(windIntensity);
                FinalAscentRainWet.Show(RainStrength);
                FinalAscentRainLens.Show(RainStrength);
                // Slip dice and heat relief need a living local player, but zombie handling runs
                // whenever rain is active.
                if (seen) Dice(me);
                Zombies();
                if (seen) Cool(me, WeatherKey);
            }
            if (kind == FinalAscentWindStorm.Kind.Snow)
                SnowStrength = Mathf.Clamp01(windIntensity);
            if (kind == FinalAscentWindStorm.Kind.Wind)
            {
                GaleStrength = Mathf.Clamp01(windIntensity);
                if (seen && !still) Cool(me, WeatherKey);
            }
            if (kind == FinalAscentWindStorm.Kind.Sand)
            {
                SandStrength = Mathf.Clamp01(windIntensity);
                // The haboob reshapes the blowing direction, and the same drift feeds the sand
                // cover, the sound and the blindness.
                Vector3 drift = FinalAscentHaboob.Wind(Blows);
                FinalAscentSandCover.Drive(me, drift, SandStrength);
                FinalAscentSandVoice.Drive(SandStrength);
                FinalAscentSandBlind.Feed(me, drift, SandStrength);
            }
        }

        /// <summary>
        /// The force ramp eases at 1 per second of physics time. It runs for every kind but pushes
        /// only when windForce is positive, which Defaults allows only for Wind.
        /// </summary>
        private void FixedUpdate()
        {
            Character me = Character.localCharacter;
            if (me == null) return;
            currentForceMult = Mathf.MoveTowards(currentForceMult, _progress > 0f ? 1f : 0f, Time.fixedDeltaTime);
            if (currentForceMult <= 0f) return;
            if (windForce <= 0f) return;
            if (me.data != null && !me.data.dead) AddWindForceToCharacter(me, currentForceMult);
            foreach (Character bot in Character.AllBotCharacters)
                if (bot != null) AddWindForceToCharacter(bot, 0.6f * currentForceMult);
        }

        /// <summary>
        /// Only the owner of a character applies push to it, and a character holding a climb handle
        /// or spared by the API gets none.
        /// </summary>
        private void AddWindForceToCharacter(Character character, float mult)
        {
            if (character.photonView == null || !character.photonView.IsMine || character.data.currentClimbHandle != null
                || FinalAscentWeatherApi.Spares(character, "storm"))
                return;
            float scale = 1f;
            bool parasolOpen = false;
            Parasol parasol;
            if (character.data.currentItem != null && character.data.currentItem.TryGetComponent<Parasol>(out parasol) && parasol.isOpen)
            {
                // An open parasol multiplies the push by ten.
                scale *= 10f;
                parasolOpen = true;
            }
            if (character.refs.balloons != null && character.refs.balloons.currentBalloonCount > 0)
            {
                // Balloons multiply by their count plus two without a parasol, or by the bare
                // count with one. For example, one balloon alone gives ×3, while a parasol with
                // one balloon gives 10 × 1 = 10.
                int extra = parasolOpen ? 0 : 2;
                scale *= extra + character.refs.balloons.currentBalloonCount;
            }
            Affliction shield;
            // The shield affliction zeroes the push. Later multipliers keep it zero, so the return
            // below fires.
            if (character.refs.afflictions.HasAfflictionType(Affliction.AfflictionType.BingBongShield, out shield)) scale = 0f;
            scale *= character.data.fallSeconds >= 0.01f ? ragdolledWindForceMult : 1f;
            scale *= mult;
            scale *= FinalAscentSizeRange.Push(character);
            // Trace at Normal level, full ramp and exposure, no items and standing: 15 × 0.5 × 1 ×
            // 1 × 1 × 1 = 7.5.
            float strength = windForce * ForceScale * PushScaleNow() * windPlayerFactor * scale * windIntensity;
            if (strength <= 0.0001f) return;
            // Spike boots can hold a grounded, non-climbing character in place against the gust.
            if (character.data.isGrounded && !character.data.isClimbing && FinalAscentSpikeBoots.Hold(character, 0.5f, Time.fixedDeltaTime, "wind")) return;
            Vector3 force = Blows * strength;
            // Gust stays true only for the duration of the force call, and the finally block
            // clears it even if the call throws.
            FinalAscentBallRules.Gust = true;
            try
            {
                // With others in the room, the force is applied locally right away and batched for
                // everyone else through Share. Alone, one RPC to All applies it.
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.PlayerCount > 1)
                {
                    FinalAscentRpcCompat.AddForceAtPosition(character, force, character.Center, forceRadius);
                    Share(character, force);
                }
                else
                    character.photonView.RPC("RPCA_AddForceAtPosition", RpcTarget.All, force, character.Center, forceRadius);
            }
            finally
            {
                FinalAscentBallRules.Gust = false;
            }
            if (character.IsLocal)
            {
                FinalAscentWeatherHarm.Blown(Blows);
                FinalAscentWeatherApi.Mark("storm", 3f);
            }
        }

        /// <summary>
        /// Sums pushes per character and sends the total to other clients at most once every
        /// ShareEvery seconds. A new entry starts its clock now, so the first send waits 0.05 s.
        /// The position sent is the center at send time.
        /// </summary>
        private void Share(Character character, Vector3 force)
        {
            int id = character.photonView.ViewID;
            Owed owed;
            if (!_owed.TryGetValue(id, out owed))
            {
                owed = new Owed { At = Time.time };
                _owed[id] = owed;
            }
            owed.Force += force;
            if (Time.time - owed.At < ShareEvery) return;
            owed.At = Time.time;
            Vector3 send = owed.Force;
            owed.Force = Vector3.zero;
            character.photonView.RPC("RPCA_AddForceAtPosition", RpcTarget.Others, send, character.Center, forceRadius);
        }

        private void Voice(bool on)
        {
            // The sandstorm has no audio here.
            if (kind == FinalAscentWindStorm.Kind.Sand) return;
            Character heard = Character.observedCharacter != null ? Character.observedCharacter : Character.localCharacter;
            bool hasAudio = heard != null && heard.refs != null && heard.refs.animations != null && heard.refs.animations.stormAudio != null;
            // The presence flag is refreshed whenever audio exists, including on the way out
            // before the slots are handed back.
            if (hasAudio && _voice != null) _voice.observedPlayerInWindZone = on;
            if (!on)
            {
                GiveBack();
                return;
            }
            if (!hasAudio) return;
            if (_voice == null)
            {
                // Created once per instance, kept across scenes and left disabled, using the game
                // type that matches this kind.
                GameObject go = new GameObject("FA_StormVoice_" + kind);
                Object.DontDestroyOnLoad(go);
                _voice = go.AddComponent<StormVisual>();
                _voice.stormType = Vanilla;
                _voice.enabled = false;
                _voice.observedPlayerInWindZone = on;
            }
            StormAudio audio = heard.refs.animations.stormAudio;
            StormVisual was = Slot(audio);
            // The original occupant is stored only the first time a StormAudio is taken, so
            // re-taking it later does not record this instance's own visual as the original.
            if (was != _voice)
            {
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
            if (kind == FinalAscentWindStorm.Kind.Rain) return audio.rainVisual;
            if (kind == FinalAscentWindStorm.Kind.Wind) return audio.windVisual;
            return audio.stormVisual;
        }

        private void SetSlot(StormAudio audio, StormVisual to)
        {
            if (kind == FinalAscentWindStorm.Kind.Rain) audio.rainVisual = to;
            else if (kind == FinalAscentWindStorm.Kind.Wind) audio.windVisual = to;
            else audio.stormVisual = to;
        }

        /// <summary>
        /// Walks backward so RemoveAt does not skip entries. Slots destroyed or already taken over
        /// by another visual are dropped without restoring. A slot is handed back only once its
        /// loop has fallen silent, or at once for rain, which has no loop.
        /// </summary>
        private void GiveBack()
        {
            for (int i = _taken.Count - 1; i >= 0; i--)
            {
                StormAudio audio = _taken[i];
                if (audio == null || Slot(audio) != _voice)
                {
                    _taken.RemoveAt(i);
                    _takenWas.RemoveAt(i);
                    continue;
                }
                AudioLoop loop = kind == FinalAscentWindStorm.Kind.Rain ? null : kind == FinalAscentWindStorm.Kind.Wind ? audio.loopWind : audio.loopStorm;
                if (loop == null || !(FinalAscentRainVolume.Unscaled(loop) > 0.001f))
                {
                    SetSlot(audio, _takenWas[i]);
                    _taken.RemoveAt(i);
                    _takenWas.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Nightmare sets a certainty of 1, except under thunder. Thunder also ignores the API
        /// "slip" value.
        /// </summary>
        private static float SlipChanceNow()
        {
            float chance;
            if (FinalAscentWeatherApi.Nightmare(RainKey) && !ThunderRain) chance = 1f;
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
        /// Extreme or above pulls at -0.75 instead of -0.5. An active downpour pushes it to at
        /// least -0.9. Thunder ignores the API "slide" value.
        /// </summary>
        internal static float SlideNow()
        {
            float pull = FinalAscentWeatherApi.AtLeast(RainKey, ApoLevel.Extreme) ? SlideHard : SlideVanilla;
            if (FinalAscentDownpour.On) pull = Mathf.Min(pull, -0.9f);
            return ThunderRain ? pull : FinalAscentWeatherApi.F("rain", "slide", pull);
        }

        /// <summary>
        /// The downpour's own chance replaces the level rule. Without a downpour, only Impossible
        /// gives 10% per second.
        /// </summary>
        private static float LetGoNow()
        {
            float chance = FinalAscentDownpour.On ? FinalAscentDownpour.LetGo : FinalAscentWeatherApi.Impossible(RainKey) ? LetGoChance : 0f;
            return FinalAscentWeatherApi.F("rain", "letgo", chance);
        }

        internal static float SlideFor(CharacterClimbing climbing)
        {
            float pull = SlideRaw(climbing);
            Character climber = climbing != null ? ClimberOf(climbing) : null;
            // A slippery climber whose spike boots hold feels no downward pull at all.
            if (pull < 0f && climber != null && climber.data != null && climber.data.slippy > 0.01f
                && FinalAscentSpikeBoots.Hold(climber, 0.5f, Time.deltaTime, "wall pull"))
                return 0f;
            return pull;
        }

        /// <summary>
        /// Starts from the rain pull. Shock frost replaces it when there is no rain or when its
        /// pull is stronger, and it then brings its own Nightmare and API settings.
        /// </summary>
        private static float SlideRaw(CharacterClimbing climbing)
        {
            float pull = SlideNow();
            bool nightmare = FinalAscentWeatherApi.Nightmare(RainKey);
            bool dialled = !ThunderRain && FinalAscentWeatherApi.Has("rain", "slide");
            Character climber = null;
            if (FinalAscentShockFrost.Effective && climbing != null)
            {
                climber = ClimberOf(climbing);
                if (FinalAscentShockFrostSlide.Pulls(climber))
                {
                    float frost = FinalAscentShockFrost.Tier.WallSlide;
                    if (RainStrength <= 0f || frost < pull)
                    {
                        pull = frost;
                        nightmare = FinalAscentShockFrost.Level == ApoLevel.Nightmare;
                        dialled = FinalAscentWeatherApi.Has("shockfrost", "slide");
                    }
                }
            }
            // Extra uphill pull applies only in Nightmare, with a known climbing component, no API
            // slide value and no maxed-out downpour.
            if (!nightmare || climbing == null || dialled || (FinalAscentDownpour.On && pull <= -0.9f)) return pull;
            if (climber == null) climber = ClimberOf(climbing);
            float up = climber != null && climber.input != null ? climber.input.movementInput.y : 0f;
            if (!(up > 0f)) return pull;
            // For example, a pull of -0.75 with full upward input becomes -0.85. Input above 1 is
            // capped.
            return pull - NightmareUphill * Mathf.Min(up, 1f);
        }

        private static void Cool(Character me, string key)
        {
            // Every 1.5 s, a character in open rain or in the gale loses 0.025 Hot unless immune.
            // The clock resets to 0, so any leftover time is dropped.
            if (_coolFrame == Time.frameCount) return;
            _coolFrame = Time.frameCount;
            _coolClock += Time.deltaTime;
            if (_coolClock < CoolEvery) return;
            _coolClock = 0f;
            if ((!InRain(me) && !InGale()) || FinalAscentWeatherApi.Immune(me, key)) return;
            me.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hot, CoolBite, false, false);
        }

        internal static float SnowExposure()
        {
            FinalAscentWindStorm storm;
            // Returns 0 unless the snow instance exists and is active, so callers can read
            // exposure without checking the registry.
            if (!Made.TryGetValue(FinalAscentWindStorm.Kind.Snow, out storm) || storm == null || !(storm._progress > 0f)) return 0f;
            return storm.windPlayerFactor;
        }

        private static bool InGale()
        {
            FinalAscentWindStorm storm;
            return Made.TryGetValue(FinalAscentWindStorm.Kind.Wind, out storm) && storm != null && storm._progress > 0f && storm.windPlayerFactor > 0f;
        }

        /// <summary>
        /// Once SlipAfter has passed, two checks run. A certain-slip setting checks every frame,
        /// and a per-second roll for a slip and a let-go runs under open sky within 40 m.
        /// </summary>
        private void Dice(Character me)
        {
            if (FinalAscentWeatherApi.Spares(me, RainKey)) return;
            if (hasBeenActiveFor < SlipAfter)
            {
                _slipClock = 0f;
                return;
            }
            // A certainty of 1 lets any sprinting frame under open sky trigger Slip, not only the
            // once-per-second roll.
            if (!ThunderRain && SlipChanceNow() >= 1f && me.data.isSprinting && me.data.isGrounded && me.data.fallSeconds <= 0f
                && me.data.fullyConscious && me.photonView != null && me.photonView.IsMine && FinalAscentWeather.UnderSky(me.Center, 40f))
                Slip(me);
            _slipClock += Time.deltaTime;
            if (_slipClock < 1f) return;
            _slipClock = 0f;
            if (!me.data.fullyConscious || me.photonView == null || !me.photonView.IsMine) return;
            if (!FinalAscentWeather.UnderSky(me.Center, 40f)) return;
            // Thunder rolls for a slip only when RainScale is at least 1, and never for a let-go.
            if (!ThunderRain || RainScale >= 1f) Slip(me);
            if (!ThunderRain) LetGo(me);
        }

        /// <summary>
        /// Handles zombies this client owns under open sky. Plain rain makes them as slippery as
        /// the force ramp, and once per second each grounded, conscious one may be toppled by an
        /// RPC.
        /// </summary>
        private void Zombies()
        {
            _zombieClock += Time.deltaTime;
            bool roll = _zombieClock >= 1f;
            if (roll) _zombieClock = 0f;
            bool armed = hasBeenActiveFor >= SlipAfter && (!ThunderRain || RainScale >= 1f);
            float chance = SlipChanceNow();
            List<Character> all = Character.AllCharacters;
            for (int i = 0; i < all.Count; i++)
            {
                Character zombie = all[i];
                if (zombie == null || !zombie.isZombie || zombie.data == null || zombie.data.dead) continue;
                if (zombie.photonView == null || !zombie.photonView.IsMine) continue;
                if (!FinalAscentWeather.UnderSky(zombie.Center, SkyReach) || FinalAscentWeatherApi.Spares(zombie, RainKey)) continue;
                if (!ThunderRain) zombie.data.slippy = Mathf.Max(zombie.data.slippy, Mathf.Clamp01(currentForceMult));
                if (roll && armed && chance > 0f && zombie.data.isGrounded && !zombie.data.isClimbing && zombie.data.fallSeconds <= 0f
                    && !zombie.data.passedOut && Random.value < chance)
                    zombie.photonView.RPC("RPC_FinalAscentSlip", RpcTarget.All);
            }
        }

        /// <summary>
        /// Marks the harm source for 4 s, using the weather key if given or bone harm otherwise,
        /// then tells every client to play the slip.
        /// </summary>
        internal static void Topple(Character me, string key = null)
        {
            if (key != null) FinalAscentWeatherApi.Mark(key, SlipHarmFor);
            else FinalAscentBoneHarm.Mark(SlipHarmFor);
            me.photonView.RPC("RPC_FinalAscentSlip", RpcTarget.All);
        }

        private void Slip(Character me)
        {
            // Only a sprinting, grounded character that is not falling or climbing can slip.
            if (!me.data.isSprinting || !me.data.isGrounded || me.data.fallSeconds > 0f || me.data.isClimbing) return;
            float chance = SlipChanceNow();
            if (chance <= 0f || Random.value >= chance) return;
            // Spike boots can absorb the slip, and then no topple, injury or log follows.
            if (FinalAscentSpikeBoots.Slip(me, "rain slip")) return;
            Topple(me, RainKey);
            if (FinalAscentWeatherApi.Books(RainKey)) FinalAscentWeatherHarm.Deed(RainKey, 200, 1f);
            bool hurts = FinalAscentWeatherApi.Impossible(RainKey);
            if (hurts) FinalAscentWeatherApi.AddStatus(RainKey, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Injury, SlipInjury);
            Plugin.Log.LogInfo(Tag + " Slipped in the rain - " + (chance * 100f).ToString("0") + "% per second when "
                + "sprinting in the open" + (hurts ? ", +" + (SlipInjury * 100f).ToString("0") + "% injury." : "."));
        }

        /// <summary>
        /// Only rock climbing can lose grip, not rope or vine climbing. The grip lock is set before
        /// the climb stops.
        /// </summary>
        private void LetGo(Character me)
        {
            float chance = LetGoNow();
            if (chance <= 0f) return;
            if (!me.data.isClimbing || me.data.isRopeClimbing || me.data.isVineClimbing || me.refs == null || me.refs.climbing == null) return;
            if (Random.value >= chance) return;
            if (FinalAscentSpikeBoots.Slip(me, "rain let-go")) return;
            FinalAscentRainGrip.Lock();
            me.refs.climbing.StopClimbing();
            Plugin.Log.LogInfo(Tag + " Slid off in the rain - " + (chance * 100f).ToString("0") + "% per second on rock "
                + "under open sky, no grip for 1 s.");
        }

        /// <summary>
        /// Each visual is made lazily and only once a character is seen. After that it keeps
        /// showing, at its last position with zero strength when there is no anchor, so it can fade
        /// instead of vanishing.
        /// </summary>
        private void Drops(Character seen)
        {
            Vector3 where;
            bool anchored = Anchor(seen, out where);
            if (kind == FinalAscentWindStorm.Kind.Rain)
            {
                if (_drops == null)
                {
                    if (seen == null) return;
                    _drops = FinalAscentRainVisual.Make();
                }
                _drops.Show(anchored ? where : _drops.transform.position, Blows, anchored ? Mathf.Clamp01(windIntensity) : 0f);
                return;
            }
            if (kind == FinalAscentWindStorm.Kind.Wind)
            {
                if (_dust == null)
                {
                    if (seen == null) return;
                    _dust = FinalAscentDustVisual.Make();
                    // No wind sphere in the scene: no flying particles, the rest of the storm goes on.
                    if (_dust == null) return;
                }
                _dust.Show(anchored ? where : _dust.transform.position, Blows, anchored ? Mathf.Clamp01(windIntensity) : 0f);
                return;
            }
            if (kind == FinalAscentWindStorm.Kind.Sand)
            {
                if (_sand == null)
                {
                    if (seen == null) return;
                    _sand = FinalAscentSandVisual.Make();
                }
                _sand.Show(anchored ? where : _sand.transform.position, FinalAscentHaboob.Wind(Blows), anchored ? Mathf.Clamp01(windIntensity) : 0f);
                return;
            }
            if (kind != FinalAscentWindStorm.Kind.Snow) return;
            if (_flakes == null)
            {
                if (seen == null) return;
                _flakes = FinalAscentSnowVisual.Make();
            }
            // Under HailOnly the flakes are fed zero strength, so the sky shows hail only.
            _flakes.Show(anchored ? where : _flakes.transform.position, Blows, anchored && !HailOnly ? Mathf.Clamp01(windIntensity) : 0f);
        }

        /// <summary>
        /// Prefers the view camera's position, then the observed character, then the given one. It
        /// reports false only when none is found, with a zero vector.
        /// </summary>
        private static bool Anchor(Character seen, out Vector3 where)
        {
            Camera view = FinalAscentWeatherEncore.ViewCamera();
            if (view != null)
            {
                where = view.transform.position;
                return true;
            }
            Character who = Character.observedCharacter != null ? Character.observedCharacter : seen;
            where = who != null ? who.Center : Vector3.zero;
            return who != null;
        }

        /// <summary>
        /// Snow and Sand drive the snowstorm wind factor, while Rain and Wind drive the rainstorm
        /// factor. The same strength goes to the global shader wind value.
        /// </summary>
        private void Sky()
        {
            if (DayNightManager.instance == null) return;
            float strength = Mathf.Clamp01(windIntensity);
            // At zero strength the values are written once, only if this instance last wrote a
            // nonzero value, and after that the sky is left alone.
            if (strength <= 0f)
            {
                if (!_skyMine) return;
                _skyMine = false;
            }
            else _skyMine = true;
            if (kind == FinalAscentWindStorm.Kind.Snow || kind == FinalAscentWindStorm.Kind.Sand)
                DayNightManager.instance.snowstormWindFactor = strength;
            else
                DayNightManager.instance.rainstormWindFactor = strength;
            Shader.SetGlobalFloat(GlobalWind, strength);
        }
    }
}
