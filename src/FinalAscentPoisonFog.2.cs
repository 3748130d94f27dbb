using System.Collections;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

// Poison Fog poisons the local climber once the poison sky has fully risen:
// every so many seconds the climber gains a step of Poison. The wait between
// steps depends on the difficulty and grows while the climber crouches or
// looks steeply down. When the fog disperses in the scene it rose in, bomb
// mushrooms are scattered and the sky is held a moment longer.
namespace TrueFinalAscent
{
    internal sealed class FinalAscentPoisonFog : MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";

        private const float Step         = 0.025f;
        private const float EveryNormal  = 2.5f;
        private const float EveryExtreme = 2f;

        private const float EveryImpossible = 1.25f;
        private const float EveryNightmare  = 1f;

        // Crouching and looking steeply down stretch the wait between ticks;
        // the two add up.
        private const float Crouch   = 0.5f;
        private const float LookDown = 0.25f;

        // Under Relaxation no tick is added once Poison has reached this.
        private const float RelaxedCap = 0.4f;

        private const string Key = "poison";

        // How far down the climber must be looking for the gaze to count.
        private const float Downward = -0.35f;

        // The sky is held this long after the fog disperses, once the bombs
        // are scattered.
        private const float Linger = 2f;

        private static FinalAscentPoisonFog _instance;
        private static bool _up;
        private static int _upScene = -1;

        private float _clock;
        private float _beat;
        private bool _told;

        /// <summary>
        /// With every at 2.5 s, crouching gives 2.5 / 0.5 = 5 s, and crouching while looking down
        /// gives 2.5 / 0.25 = 10 s.
        /// </summary>
        private static float Every(bool crouched, bool lookingDown)
        {
            float every = FinalAscentWeatherApi.F(Key, "every",
                FinalAscentWeatherApi.Nightmare(Key) ? EveryNightmare
                : FinalAscentWeatherApi.Impossible(Key) ? EveryImpossible
                : FinalAscentWeatherApi.Extreme(Key) ? EveryExtreme
                : EveryNormal);
            float slowed = (crouched ? Crouch : 0f) + (lookingDown ? LookDown : 0f);
            // The two slow-downs must sum below 1; at 1 or more this divides by zero or turns
            // negative.
            return every / (1f - slowed);
        }

        private static float StepNow => FinalAscentWeatherApi.F(Key, "amount", Step);

        internal static void Run(bool on)
        {
            // The host is made only once and kept across scene loads; later calls just reset its
            // state.
            if (on && _instance == null)
            {
                GameObject host = new GameObject("FA_PoisonFog");
                DontDestroyOnLoad(host);
                _instance = host.AddComponent<FinalAscentPoisonFog>();
                FinalAscentPoisonVisual.Install();
                FinalAscentShroomBombs.Watch();
            }
            if (_instance == null) return;

            if (on)
            {
                _up = true;
                // The scene is remembered so a dispersal in another scene plants nothing.
                _upScene = (int)SceneManager.GetActiveScene().handle;
                // Clock, beat and the log flag are reset so each rise starts a fresh poison count.
                _instance._clock = 0f;
                _instance._beat = 0f;
                _instance._told = false;
                // Clearing Holding here ends any linger left over from the previous dispersal.
                FinalAscentPoisonSky.Holding = false;
                Plugin.Log.LogInfo($"{Tag} Poison Fog level {FinalAscentWeatherApi.Level(Key)}: poison "
                    + $"{StepNow * 100f:0.#} every {Every(false, false):0.##} s (crouched and looking down {Every(true, true):0.##} s), "
                    + $"{FinalAscentShroomBombs.ManyNow()} bomb shrooms grow on dispersal.");
                return;
            }

            // A second call with off while already down does nothing, so bombs are scattered at
            // most once per rise.
            if (!_up) return;
            _up = false;

            if (!FinalAscentPlace.InPlay() || (int)SceneManager.GetActiveScene().handle != _upScene)
            {
                Plugin.Log.LogInfo($"{Tag} Poison Fog disperses outside the scene it rose in - nothing grows.");
                return;
            }

            // Holding keeps the sky up while Settle scatters the bombs and waits out the linger.
            FinalAscentPoisonSky.Holding = true;
            _instance.StartCoroutine(_instance.Settle());
        }

        private void Update()
        {
            // Poison only runs once the sky has fully risen, not while it is still fading in.
            if (!FinalAscentPoisonSky.Wanted || !FinalAscentPoisonSky.Full) return;

            Character who = Character.localCharacter;
            if (who == null || who.data == null || who.refs == null
                || who.refs.afflictions == null || who.data.dead)
                return;

            _clock += Time.deltaTime;
            // Once a second the bomb watch is renewed, independent of the poison beat.
            if (_clock >= 1f) { _clock -= 1f; FinalAscentShroomBombs.Watch(); }

            // Spared climbers still keep the watch ticking but gain no poison and no beat.
            if (FinalAscentWeatherApi.Spares(who, Key)) return;

            // The beat grows by the fraction of one wait that passed, so changing posture mid-wait
            // takes effect at once.
            _beat += Time.deltaTime / Every(Crouched(who), LookingDown(who));
            if (_beat < 1f) return;
            // Subtracting 1 rather than zeroing keeps leftover time, so ticks do not drift on
            // uneven frames.
            _beat -= 1f;

            // Under Relaxation the tick stops once Poison has reached the cap.
            if (FinalAscentWeatherApi.Relaxed(Key)
                && who.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison) >= RelaxedCap)
                return;

            FinalAscentWeatherApi.AddStatus(Key, who.refs.afflictions,
                CharacterAfflictions.STATUSTYPE.Poison, StepNow);

            if (!_told)
            {
                // The log line is written only on the first tick of each rise.
                _told = true;
                Plugin.Log.LogInfo($"{Tag} Poison Fog: {StepNow * 100f:0.#} poison every {Every(false, false):0.##} s, "
                    + $"crouched and looking down every {Every(true, true):0.##} s.");
            }
        }

        /// <summary>
        /// True while the climber is crouching.
        /// </summary>
        internal static bool Crouched(Character who)
            => who != null && who.data != null && who.data.isCrouching;

        /// <summary>
        /// True while the climber is looking steeply down.
        /// </summary>
        internal static bool LookingDown(Character who)
            => who != null && who.data != null && who.data.lookDirection.y <= Downward;

        // Scatters the bombs, then lets the sky fall back after a short linger.
        private IEnumerator Settle()
        {
            FinalAscentShroomBombs.Scatter();
            yield return new WaitForSeconds(Linger);
            FinalAscentPoisonSky.Holding = false;
        }
    }
}
