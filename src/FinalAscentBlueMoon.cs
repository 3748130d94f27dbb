/*
 * A persistent MonoBehaviour that, while the Blue Moon sky is wanted or still fading, checks each
 * frame whether the local player stands under the moon. Every few seconds it then cures one step
 * of an affliction, or gives bonus stamina when nothing is left to cure. Run creates the single
 * instance on first use and resets its counter and one-time log flags. Level, rate, amount and
 * immunity are read through FinalAscentWeatherApi under the key "moon". At Nightmare a tick
 * petrifies instead of curing, and at Impossible it may also add drowsiness; the first time the
 * watched character is under the moon, the summit stinger plays.
 */
using Photon.Pun;
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    /// <summary>
    /// By night the moon works: every few seconds someone under it is
    /// cured of whatever they are carrying, worst problem first, and when
    /// nothing is left to cure it hands out a slice of bonus stamina.
    /// </summary>
    internal sealed class FinalAscentBlueMoon : MonoBehaviour
    {
        private const string Key = "moon";

        /// <summary>
        /// Cure priority lists chosen by level in OrderNow; earlier entries are worked on first.
        /// </summary>
        private static readonly CharacterAfflictions.STATUSTYPE[] Order =
        {
            CharacterAfflictions.STATUSTYPE.Curse,
            CharacterAfflictions.STATUSTYPE.Injury,
            CharacterAfflictions.STATUSTYPE.Spores,
            CharacterAfflictions.STATUSTYPE.Poison,
            CharacterAfflictions.STATUSTYPE.Hot,
            CharacterAfflictions.STATUSTYPE.Cold,
            CharacterAfflictions.STATUSTYPE.Drowsy,
            CharacterAfflictions.STATUSTYPE.Petrified,
        };

        private static readonly CharacterAfflictions.STATUSTYPE[] OrderAll =
        {
            CharacterAfflictions.STATUSTYPE.Curse,
            CharacterAfflictions.STATUSTYPE.Injury,
            CharacterAfflictions.STATUSTYPE.Spores,
            CharacterAfflictions.STATUSTYPE.Poison,
            CharacterAfflictions.STATUSTYPE.Hot,
            CharacterAfflictions.STATUSTYPE.Cold,
            CharacterAfflictions.STATUSTYPE.Drowsy,
            CharacterAfflictions.STATUSTYPE.Petrified,
            CharacterAfflictions.STATUSTYPE.Hunger,
            CharacterAfflictions.STATUSTYPE.Thorns,
            CharacterAfflictions.STATUSTYPE.Web,
            CharacterAfflictions.STATUSTYPE.Darkness,
            CharacterAfflictions.STATUSTYPE.ClimbingStamina,
            CharacterAfflictions.STATUSTYPE.Crab,
        };

        /// <summary>Extreme: the curse stays.</summary>
        private static readonly CharacterAfflictions.STATUSTYPE[] OrderNoCurse =
        {
            CharacterAfflictions.STATUSTYPE.Injury,
            CharacterAfflictions.STATUSTYPE.Spores,
            CharacterAfflictions.STATUSTYPE.Poison,
            CharacterAfflictions.STATUSTYPE.Hot,
            CharacterAfflictions.STATUSTYPE.Cold,
            CharacterAfflictions.STATUSTYPE.Drowsy,
            CharacterAfflictions.STATUSTYPE.Petrified,
        };

        private static readonly CharacterAfflictions.STATUSTYPE[] OrderWeather =
        {
            CharacterAfflictions.STATUSTYPE.Spores,
            CharacterAfflictions.STATUSTYPE.Poison,
            CharacterAfflictions.STATUSTYPE.Hot,
            CharacterAfflictions.STATUSTYPE.Cold,
        };

        /// <summary>
        /// Chance per tick of added drowsiness, used only at Impossible.
        /// </summary>
        private const float DrowsyChance = 0.1f;

        /// <summary>25 % in Nightmare.</summary>
        private const float StoneChance = 0.25f;

        /// <summary>
        /// Petrification added by each successful Nightmare roll.
        /// </summary>
        private const float Stone = 0.1f;

        /// <summary>
        /// Distance toward the moon at which the sky line check starts.
        /// </summary>
        private const float Reach = 1000f;

        /// <summary>
        /// Minimum moon light intensity for any effect; below it Update returns early.
        /// </summary>
        private const float Moonlit = 1f;

        /// <summary>
        /// Set once the summit music has played, or by Run when the weather has already run longer
        /// than 10 s.
        /// </summary>
        private bool _sung;

        private bool _shieldTold;

        /// <summary>
        /// Fractional petrification points carried from one tick to the next.
        /// </summary>
        private float _debt;

        public FinalAscentBlueMoon() { }

        /// <summary>How often someone is helped.</summary>
        internal float rate = 2f;

        /// <summary>How much one step removes.</summary>
        internal float amount = 0.025f;

        private float RateNow => FinalAscentWeatherApi.F(Key, "every", rate);
        private float AmountNow => FinalAscentWeatherApi.F(Key, "amount", amount);

        /// <summary>
        /// No bonus stamina at Impossible.
        /// </summary>
        private float StaminaNow() => !FinalAscentWeatherApi.Impossible(Key) ? AmountNow : 0f;

        private static CharacterAfflictions.STATUSTYPE[] OrderNow()
        {
            switch (FinalAscentWeatherApi.Level(Key))
            {
                case ApoLevel.Relaxed: return OrderAll;
                case ApoLevel.Extreme: return OrderNoCurse;
                case ApoLevel.Impossible: return OrderWeather;
                default: return Order;
            }
        }

        private static string Plan()
        {
            switch (FinalAscentWeatherApi.Level(Key))
            {
                case ApoLevel.Relaxed: return "cures ALL ailments (including hunger, thorns, web, flytrap, arrow, crab)";
                case ApoLevel.Extreme: return "cures everything except the curse";
                case ApoLevel.Impossible: return "cures spores, poison, heat, cold, no bonus stamina, 10 % chance of 2.5 drowsiness per sip";
                default: return "cures curse, injury, spores, poison, heat, cold, drowsiness, stone";
            }
        }

        private static FinalAscentBlueMoon _instance;

        internal static void Run(bool on)
        {
            // Creates the host object once and keeps it across scene loads; later calls, on or
            // off, reuse it and reset its counter and one-time log flags.
            if (on && _instance == null)
            {
                var host = new GameObject("FA_BlueMoon");
                DontDestroyOnLoad(host);
                _instance = host.AddComponent<FinalAscentBlueMoon>();
            }
            if (_instance == null) return;

            _instance.counter = 0f;
            _instance._told = false;
            _instance._shieldTold = false;
            _roofTold = false;
            if (on)
            {
                Plugin.Log.LogInfo($"[FinalAscent] Blue Moon level {FinalAscentWeatherApi.Level(Key)}: {Plan()}, " +
                                   $"{_instance.StaminaNow() * 100f:0.##} bonus stamina every " + $"{_instance.RateNow:0.#}s when there is nothing to cure.");
                // If the weather has already run more than 10 s, the stinger is marked as played
                // so Sing stays silent.
                _instance._sung = FinalAscentWeatherApi.RunningFor(Key) > 10d;
            }
        }

        /// <summary>What the game plays when the peak is reached.</summary>
        private void Sing()
        {
            if (_sung) return;
            _sung = true;
            var audio = FindFirstObjectByType<AmbienceAudio>();
            if (audio == null || audio.mainMusic == null || audio.climbStingerPeak == null)
            {
                Plugin.Log.LogWarning("[FinalAscent] Blue Moon: no summit music found.");
                return;
            }
            audio.mainMusic.clip = audio.climbStingerPeak;
            audio.mainMusic.volume = 0.6f;
            audio.mainMusic.loop = false;
            audio.mainMusic.Play();
            // priorityMusicTimer is private, so it is set to 120 by reflection; if it is not found
            // the stinger still plays and only the log says so.
            var priority = typeof(AmbienceAudio).GetField("priorityMusicTimer", BindingFlags.Instance | BindingFlags.NonPublic);
            if (priority != null) priority.SetValue(audio, 120f);
            Plugin.Log.LogInfo($"[FinalAscent] Blue Moon: '{audio.climbStingerPeak.name}' played" + (priority != null ? "" : " - priority timer not reachable") + ".");
        }

        private void Update()
        {
            // Works while the sky is wanted or still fading out with Lift above 0.
            if (!FinalAscentBlueMoonSky.Wanted && FinalAscentBlueMoonSky.Lift <= 0f) return;

            var me = Character.localCharacter;
            var watched = FinalAscentViewer.Viewer;
            var day = DayNightManager.instance;
            if (watched == null || day == null || day.moon == null || day.moon.intensity < Moonlit) return;
            var moon = day.moon.transform;

            // The music follows whoever the viewer is watching, while the effects below apply only
            // to the local character.
            if (MoonOn(watched, moon)) Sing();

            if (me == null || me.data == null || me.data.dead || !MoonOn(me, moon)) return;

            if (FinalAscentWeatherApi.Immune(me, Key)) return;
            // counter must exceed RateNow, so with rate 2 an action fires a little over every 2 s
            // spent under the moon; time spent elsewhere does not count.
            counter += Time.deltaTime;
            if (counter <= RateNow) return;
            counter = 0f;

            // A shield blocks stone and drowsiness but not curing.
            bool shield = FinalAscentPetrifySun.Shielded(me);
            if (shield && !_shieldTold)
            {
                var deadly = FinalAscentWeatherApi.Nightmare(Key) || FinalAscentWeatherApi.Impossible(Key);
                if (deadly) { _shieldTold = true; Plugin.Log.LogInfo("[FinalAscent] Blue Moon: protected (sunscreen, umbrella, glider or invulnerable) - no stone and no drowsiness while that holds."); }
            }

            // Nightmare replaces curing with a petrify roll; every other level cures.
            if (FinalAscentWeatherApi.Nightmare(Key))
            {
                if (!shield) Petrify(me);
            }
            else Bless(me);
            if (!shield) Drowse(me);
        }

        private static bool _roofTold;

        private static bool MoonOn(Character who, Transform moon)
        {
            // An open-air result from FinalAscentHotSun counts as moonlit without casting a ray.
            if (FinalAscentHotSun.OpenAirport(Key, ref _roofTold)) return true;
            // A directional light's forward points where its light travels, so the line starts
            // 1000 m toward the moon and ends at the character's centre; a hit on the character's
            // own hierarchy still counts as open sky.
            var hit = FinalAscentSunShelter.LineCheck(who.Center + moon.forward * -Reach, who.Center, HelperFunctions.LayerType.AllPhysical, 0f, QueryTriggerInteraction.Ignore);
            return hit.transform == null || hit.transform.root == who.transform.root;
        }

        private void Petrify(Character me)
        {
            // Random.value below 0.25 adds 0.1 petrification, a 25 % chance per tick.
            if (me.refs.afflictions == null || FinalAscentWeatherApi.Harmless(Key) || UnityEngine.Random.value >= StoneChance) return;
            FinalAscentWeatherApi.AddStatus(Key, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Petrified, Stone);
        }

        private void Drowse(Character me)
        {
            // Only at Impossible, on a 10 % roll, adds AmountNow of drowsiness, e.g. 0.025.
            if (!FinalAscentWeatherApi.Impossible(Key) || me.refs.afflictions == null || FinalAscentWeatherApi.Harmless(Key) || UnityEngine.Random.value >= DrowsyChance) return;
            FinalAscentWeatherApi.AddStatus(Key, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Drowsy, AmountNow);
        }

        /// <summary>
        /// At the first problem the player carries - one subtraction per tick.
        /// </summary>
        private void Bless(Character me)
        {
            var afflictions = me.refs.afflictions;
            if (afflictions == null) return;
            // Only the first type above 0.0005 is eased each tick, so later entries wait until all
            // earlier ones are cleared.
            foreach (var type in OrderNow())
            {
                if (Level(me, type) <= 0.0005f) continue;
                Ease(me, afflictions, type);
                return;
            }

            // Nothing left to cure: bonus stamina instead.
            float heal = StaminaNow();
            if (heal <= 0f) return;
            // The gain is recorded as the actual change in extraStamina, which can differ from
            // heal.
            float before = me.data.extraStamina;
            me.AddExtraStamina(heal);
            FinalAscentWeatherApi.Gained(Key, me.data.extraStamina - before);
            Tell($"nothing to cure - {heal * 100f:0.##} bonus stamina");
        }

        private static float Level(Character me, CharacterAfflictions.STATUSTYPE type)
        {
            // Petrification is read from petrifyAmount on a 0..100 scale and divided by 100 to
            // match the other statuses.
            if (type == CharacterAfflictions.STATUSTYPE.Petrified) return me.data.petrifyAmount / 100f;
            return me.refs.afflictions.GetCurrentStatus(type);
        }

        private void Ease(Character me, CharacterAfflictions afflictions, CharacterAfflictions.STATUSTYPE type)
        {
            float amount = AmountNow;
            if (type == CharacterAfflictions.STATUSTYPE.Petrified)
            {
                // Petrification is removed only in whole points: with amount 0.025 each tick adds
                // 2.5, so ticks remove 2 and then 3 points (debt 0.5, then 0); with amount 0.005
                // only every second tick removes a point.
                _debt += amount * 100f;
                int whole = Mathf.FloorToInt(_debt);
                if (whole <= 0) return;
                _debt -= whole;
                afflictions.SubtractStatus(type, whole / 100f, false, false);
                FinalAscentWeatherApi.Healed(Key, type, whole / 100f);
                Tell($"dissolves {whole} points of petrification");
            }
            else
            {
                afflictions.SubtractStatus(type, amount, false, false);
                FinalAscentWeatherApi.Healed(Key, type, amount);
                Tell($"eases {type} by {amount * 100f:0.#}");
            }
        }

        private float counter;
        /// <summary>
        /// Limits Tell to the first message after each Run.
        /// </summary>
        private bool _told;

        private void Tell(string what)
        {
            if (_told) return;
            _told = true;
            Plugin.Log.LogInfo("[FinalAscent] Blue Moon " + what + ".");
        }
    }
}
