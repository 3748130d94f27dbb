/*
 * Runs a per-frame darkness hunt against the local player and manages one room-bound Scoutmaster
 * for as long as the darkness lasts. Run switches it on or off: it creates a single persistent
 * host object carrying this component, resets its state, and on the master client spawns the
 * Scoutmaster (Bring) or schedules his removal (Send). Update drives a phase machine. Idle counts
 * unlit seconds, Watched raises static and rolls once a second for an attack, and Hunted re-forces
 * the target until a throw, a pass-out, a rest area or the torch beam ends it. Rest and Down then
 * wait before the clock starts over. Releasing him goes through an RPC or Retreat, which edit
 * Scoutmaster's private fields by reflection and wait in a coroutine while he is mid-throw.
 */
using System.Collections;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// DARKNESS: the Scoutmaster as a timed hunt.
    ///
    /// The clock runs while the local player is not lit. Once it runs out he
    /// watches; after a short stare there is a small chance each second that
    /// he forces himself onto the local player and comes over. Holding the
    /// torch beam on him, a rest area, being thrown or passing out ends the
    /// chase. On Extreme and above he returns after a pause (or after waking
    /// up) and the clock starts over at zero.
    ///
    /// IMPOSSIBLE: without light the player grows drowsy every 2s (1s on
    /// Nightmare).
    /// </summary>
    internal sealed class FinalAscentScoutHunt : MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Passed to every FinalAscentWeatherApi call so that the settings and difficulty checks
        /// are read for this darkness.
        /// </summary>
        private const string Key = "dark";

        /// <summary>
        /// Fallback clock lengths passed to the settings lookup: 20s below Extreme, 10s on Extreme
        /// and above. Gaze also serves as the minimum warp distance in Fetch.
        /// </summary>
        internal const float Gaze = 20f;
        internal const float GazeHard = 10f;
        /// <summary>
        /// Seconds spent in Rest before the Idle clock restarts from zero.
        /// </summary>
        private const float Respite = 10f;
        private const float DozeEvery = 2f;
        private const float DozeEveryNightmare = 1f;
        /// <summary>
        /// Drowsiness added per doze tick; Plan shows it as 2.5.
        /// </summary>
        private const float DozeBite = 0.025f;

        /// <summary>
        /// Seconds of unbroken light needed in Idle before the dark clock is wiped.
        /// </summary>
        internal const float Clears = 2f;
        /// <summary>
        /// Seconds of watching before the first attack roll. Odds is the chance per one-second
        /// roll, and Blind is the number of seconds of unbroken beam that drive him off.
        /// </summary>
        internal const float Stare = 3f;
        internal const float Odds = 0.05f;
        internal const float Blind = 4f;
        private const float Shared = 3f;
        /// <summary>
        /// Duration sent with each RPCA_SetCurrentTarget. Renew re-sends it every 3s, so the forced
        /// target never runs out during a hunt.
        /// </summary>
        private const float Forced = 8f;
        private const float Renew = 3f;

        /// <summary>
        /// Beam range in metres, also the maximum warp distance in Fetch. ConeHalf is the
        /// half-angle of the beam cone in degrees.
        /// </summary>
        private const float Torchlight = 35f;
        private const float ConeHalf = 30f;

        /// <summary>
        /// Static strength that Watched ramps toward. MoveTowards steps by deltaTime/HissIn, which
        /// is 1/3 per second, so going from 0 to 0.28 takes about 0.84s.
        /// </summary>
        private const float Hiss = 0.28f;
        private const float HissIn = 3f;
        /// <summary>
        /// Minimum static strength held during a hunt. Chill is the value written into
        /// chillForSeconds when he is sent away.
        /// </summary>
        private const float Prey = 0.22f;
        private const float Chill = 30f;

        /// <summary>
        /// Done has no case in Update, so it lasts until Clear runs, either through Run or because
        /// the darkness is no longer wanted.
        /// </summary>
        private enum Phase { Idle, Watched, Hunted, Rest, Down, Done }

        private Phase _phase;
        /// <summary>
        /// Unlit seconds counted in Idle only; reaching the clock length moves to Watched.
        /// </summary>
        private float _dark;
        /// <summary>
        /// Consecutive lit seconds; any unlit frame resets it.
        /// </summary>
        private float _lit;
        /// <summary>
        /// Accumulator that turns frame time into whole one-second attack rolls.
        /// </summary>
        private float _roll;
        /// <summary>
        /// Unbroken seconds with the beam on him during a hunt.
        /// </summary>
        private float _beam;
        /// <summary>
        /// Countdown to the next re-force of the target during a hunt.
        /// </summary>
        private float _renew;
        private float _hiss;
        private float _watched;
        private float _rest;
        /// <summary>
        /// Accumulator for the drowsiness ticks; the remainder is kept across ticks.
        /// </summary>
        private float _doze;
        /// <summary>
        /// Result of Seen, computed once per frame and shared by Clock and Doze.
        /// </summary>
        private bool _sighted;
        /// <summary>
        /// True while he held the player or ball, or was throwing at the airport, on an earlier
        /// frame of this hunt. Its drop to false marks the release.
        /// </summary>
        private bool _gripped;
        /// <summary>
        /// The single host component, used by Clear and as the runner for every coroutine.
        /// </summary>
        private static FinalAscentScoutHunt _instance;
        /// <summary>
        /// Lets each Run-on log the "disabled" or "no Scoutmaster" message once.
        /// </summary>
        private static bool _moaned;

        /// <summary>
        /// Key under which the spawned Scoutmaster's view ID is remembered, so Adopt can find it.
        /// </summary>
        private const string RoomKey = "FAsmH";
        /// <summary>
        /// Last value passed to Run; Adopt uses it to decide between keeping and removing.
        /// </summary>
        private static bool _on;
        /// <summary>Past this range the Scoutmaster warps next to the hunted player instead of hunting him across the map.</summary>
        private const float FetchFrom = 60f;
        private static bool _saidFetch;
        /// <summary>How long the Scoutmaster is given to get out of the airport's throw action before his grabber is taken away or he vanishes anyway.</summary>
        private const float ThrowWait = 4f;
        /// <summary>
        /// Each flag allows at most one pending WaitThrow of its kind. _retreatChased holds the
        /// latest chased character for the pending retreat.
        /// </summary>
        private static bool _retreatWaits;
        private static bool _awayWaits;
        private static Character _retreatChased;
        /// <summary>
        /// One async load request per session; _prefab receives its asset on completion.
        /// </summary>
        private static ResourceRequest _prefabLoad;
        private static GameObject _prefab;
        /// <summary>
        /// View ID of the Scoutmaster spawned for this darkness, or -1 when there is none.
        /// </summary>
        private static int _brought = -1;
        /// <summary>Time he gets to let go of the party and get out of sight before he is removed.</summary>
        private const float Leaving = 4.5f;
        private static readonly int StrengthKey = Shader.PropertyToID("_Strength");
        private static readonly int GrainKey = Shader.PropertyToID("_GrainMult");

        /// <summary>The effective hunt clock.</summary>
        internal static float GazeNow()
        {
            // The fallback passed is GazeHard on Extreme and above and Gaze otherwise.
            return FinalAscentWeatherApi.F(Key, "gaze", FinalAscentWeatherApi.AtLeast(Key, ApoLevel.Extreme)
                    ? GazeHard
                    : Gaze);
        }

        internal static bool NoHunt()
        {
            // Any of these cases turns off the whole feature (clock, static, drowsiness and hunt),
            // because Update returns early when NoHunt is true.
            if (FinalAscentBlackout.Active)
            {
                return true; // the blackout has no hunt
            }

            // With no gaze setting, the relaxed check decides. Otherwise a gaze value at or below
            // zero means no hunt.
            if (!FinalAscentWeatherApi.Has(Key, "gaze"))
            {
                return FinalAscentWeatherApi.Relaxed(Key);
            }

            return FinalAscentWeatherApi.F(Key, "gaze", 0f) <= 0f;
        }

        private static bool Returns()
        {
            // On Extreme and above, every chase ending leads to Rest or Down and then a new clock;
            // below that it ends in Done.
            return FinalAscentWeatherApi.AtLeast(Key, ApoLevel.Extreme);
        }

        internal static string Plan()
        {
            if (NoHunt())
            {
                return "no clock, no static, no hunt";
            }

            // Builds a one-line readable summary of the active rules.
            string after = $"clock {GazeNow():0}s, after driving him off: " +
                           (Returns() ? $"{Respite:0}s pause (also after waking up), then start over" : "Ruhe");
            if (FinalAscentWeatherApi.Impossible(Key))
            {
                after += $", without light every {DozeEvery:0}s {DozeBite * 100f:0.#} drowsiness";
            }

            return after;
        }

        /// <summary>
        /// True while the primary Scoutmaster's current target is the local character. It is
        /// recomputed each Update and forced false on every early exit that skips the hunt.
        /// </summary>
        internal static bool Chased { get; private set; }

        /// <summary>
        /// Turning on creates the host before Clear so that state reset has an instance. Turning
        /// off calls Retreat and Away before Send, so he lets go and teleports before the delayed
        /// removal.
        /// </summary>
        internal static void Run(bool on)
        {
            _on = on;
            if (on && _instance == null)
            {
                GameObject host = new GameObject("FA_ScoutHunt");
                DontDestroyOnLoad(host);
                _instance = host.AddComponent<FinalAscentScoutHunt>();
            }

            if (!on)
            {
                Retreat(null);
                Away();
            }

            if (_instance != null)
            {
                _instance.Clear();
            }

            Chased = false;
            if (on)
            {
                // Re-arms the one-time log messages for the new darkness.
                _moaned = false;
                // No Scoutmaster is spawned when this darkness has no hunt.
                if (NoHunt())
                {
                    return;
                }

                Bring();
            }
            else
            {
                Send();
            }
        }

        /// <summary>
        /// Hush also zeroes the shader strength on the primary Scoutmaster. _gripped is left alone
        /// here because Attack resets it at the start of each hunt.
        /// </summary>
        private void Clear()
        {
            _phase = Phase.Idle;
            _dark = 0f;
            _lit = 0f;
            _roll = 0f;
            _beam = 0f;
            _renew = 0f;
            _hiss = 0f;
            _watched = 0f;
            _rest = 0f;
            _doze = 0f;
            _sighted = false;
            Hush();
        }

        private void Update()
        {
            // Nothing runs unless the darkness is both wanted and full. State is cleared only when
            // it is not wanted at all, so a darkness that is still building keeps its progress.
            if (!FinalAscentDarkSky.Wanted || !FinalAscentDarkSky.Full)
            {
                if (!FinalAscentDarkSky.Wanted && _phase != Phase.Idle)
                {
                    Clear();
                    Chased = false;
                }

                return;
            }

            Character me = Character.localCharacter;
            if (me == null || me.data == null)
            {
                return;
            }

            // A dead player stays in Hunted so that Hunt can see the death and end the chase. A
            // Watched phase or a partly run Idle clock is wiped, while Rest, Down and Done are
            // kept.
            if (me.data.dead && _phase != Phase.Hunted)
            {
                if (_phase == Phase.Watched || (_phase == Phase.Idle && _dark > 0f))
                {
                    Clear();
                }
                Chased = false;
                return;
            }

            if (NoHunt())
            {
                _dark = 0f;
                _lit = 0f;
                _doze = 0f;
                Chased = false;
                return;
            }

            // Seen runs before Doze and Clock because both read _sighted.
            _sighted = Seen();
            // Drowsiness is applied before the blocked and missing-Scoutmaster checks, so it still
            // works in runs without him.
            Doze(me);

            // Both clocks are zeroed so that nothing builds up while he is blocked.
            if (BlockedFor(Key)) // this run has no Scoutmaster
            {
                if (!_moaned)
                {
                    _moaned = true;
                    Plugin.Log.LogInfo(Tag + " Darkness: the Scoutmaster is disabled in this run " +
                                       $"(custom run {RunSettings.IsCustomRun}, ascent " +
                                       $"{Ascents.currentAscent}) - no clock, no static, no hunt.");
                }

                _dark = 0f;
                _lit = 0f;
                Chased = false;
                return;
            }

            // Without a primary Scoutmaster the frame ends before Clock, so _dark does not grow.
            Scoutmaster him;
            if (!Scoutmaster.GetPrimaryScoutmaster(out him) || him == null)
            {
                if (!_moaned)
                {
                    _moaned = true;
                    Plugin.Log.LogInfo(Tag + " Darkness: no Scoutmaster available - it stays dark and harmless.");
                }

                return;
            }

            Chased = Aimed(him, me);
            Clock();

            switch (_phase)
            {
                case Phase.Idle:
                    // Example on Extreme with the fallback: ten unlit seconds in Idle move to
                    // Watched. Two unbroken lit seconds before that reset _dark to zero.
                    if (_dark >= GazeNow())
                    {
                        // From here on Clock stops counting, so light no longer undoes the watch.
                        _phase = Phase.Watched;
                        _roll = 0f;
                        _watched = 0f;
                        Plugin.Log.LogInfo(Tag + $" Darkness: too long without light ({GazeNow():0}s) - he " +
                                           "is watching. Light no longer helps. " + State(him, me));
                    }

                    break;

                case Phase.Rest:
                    // _rest was set to Respite (10s) by whatever ended the chase; at zero both
                    // clocks restart.
                    _rest -= Time.deltaTime;
                    if (_rest <= 0f)
                    {
                        _phase = Phase.Idle;
                        _dark = 0f;
                        _lit = 0f;
                        Plugin.Log.LogInfo(Tag + $" Darkness: the pause is over - the clock runs again " +
                                           $"({GazeNow():0}s). {State(him, me)}");
                    }

                    break;

                case Phase.Down:
                    // Waits for full consciousness after a pass-out, then gives the usual 10s
                    // Rest, or Done below Extreme.
                    if (me.data.fullyConscious)
                    {
                        _phase = Returns() ? Phase.Rest : Phase.Done;
                        _rest = Respite;
                        Plugin.Log.LogInfo(Tag + $" Darkness: conscious again - in {Respite:0}s " +
                                           "the clock runs again.");
                    }

                    break;

                case Phase.Watched:
                    _watched += Time.deltaTime;
                    // The static ramps up each frame while he watches; Static writes only the
                    // shader values.
                    _hiss = Mathf.MoveTowards(_hiss, Hiss, Time.deltaTime / HissIn);
                    Static(him, _hiss);
                    // After the 3s stare, each whole second gives one 5% roll. The chance of no
                    // attack after 20 rolls is 0.95^20, about 36%.
                    if (_watched >= Stare) // the stare
                    {
                        _roll += Time.deltaTime;
                        if (_roll >= 1f)
                        {
                            _roll -= 1f;
                            // A roll is used up even when it is skipped because he already has a
                            // target, the player is spared or the player stands in a rest area.
                            if (him.currentTarget == null && !FinalAscentWeatherApi.Spares(me, Key) &&
                                !FinalAscentScoutmasterSafe.InRest(me) && Random.value < Odds)
                            {
                                Attack(him, me);
                            }
                        }
                    }

                    break;

                case Phase.Hunted:
                    Hunt(him, me);
                    break;
            }
        }

        private void Clock()
        {
            // Counts only in Idle; every other phase freezes both clocks.
            if (_phase != Phase.Idle)
            {
                return;
            }

            // _dark is not lowered gradually. It stays until two unbroken lit seconds pass, so
            // 1.5s of light followed by darkness leaves it unchanged.
            if (_sighted)
            {
                _lit += Time.deltaTime;
                if (_lit >= Clears)
                {
                    _dark = 0f;
                }
            }
            else
            {
                _lit = 0f;
                _dark += Time.deltaTime;
                // Reports each unlit frame's time to the weather API.
                FinalAscentWeatherApi.Deed(Key, 205, Time.deltaTime);
            }
        }

        private void Doze(Character me)
        {
            // Applies only on Impossible, while unlit and not spared. Any of these failing resets
            // the accumulator, so a brief light starts the interval over.
            if (!FinalAscentWeatherApi.Impossible(Key) || _sighted || FinalAscentWeatherApi.Spares(me, Key))
            {
                _doze = 0f;
                return;
            }

            _doze += Time.deltaTime;
            // Example on Impossible: a tick every 2s, so 60 unlit seconds give 30 ticks of 0.025,
            // which is 0.75 drowsiness. On Nightmare the tick comes every 1s.
            float every = FinalAscentWeatherApi.Nightmare(Key) ? DozeEveryNightmare : DozeEvery;
            if (_doze < every)
            {
                return;
            }

            // Subtracting the interval instead of zeroing keeps the overshoot, so frame timing
            // does not stretch the ticks.
            _doze -= every;
            if (me.refs != null && me.refs.afflictions != null)
            {
                FinalAscentWeatherApi.AddStatus(Key, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Drowsy, DozeBite);
            }
        }

        /// <summary>Whether the local player is lit right now: torch, safe zone or a lit zone within three metres.</summary>
        private bool Seen()
        {
            if (FinalAscentFlashlight.Lit)
            {
                return true;
            }

            Character me = Character.localCharacter;
            if (me != null)
            {
                // The game's own safe-zone test first.
                if (Peak.GloomSafeZone.CharacterProtectedFromStatus(me, out _, out _))
                {
                    return true;
                }

                // A second pass over all safe zones accepts any lit zone whose origin lies within
                // 3m of the player's centre, even when the game's own test says no.
                System.Collections.Generic.List<Peak.GloomSafeZone> zones = Peak.GloomSafeZone.ALL_GLOOM_SAFE_ZONES;
                for (int i = 0; i < zones.Count; i++)
                {
                    Peak.GloomSafeZone zone = zones[i];
                    if (zone == null || !zone.isLit)
                    {
                        continue;
                    }

                    if (Vector3.Distance(zone.transform.position, me.Center) <= 3f)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private void Attack(Scoutmaster him, Character me)
        {
            // Done keeps him blocked for the rest of this darkness, because only Clear leaves
            // Done.
            if (BlockedFor(Key)) // the run can block him while the hunt is already going
            {
                _phase = Phase.Done;
                Hush();
                Plugin.Log.LogWarning(Tag + $" Darkness: the Scoutmaster is DISABLED in this run " +
                                      $"(custom run {RunSettings.IsCustomRun}, ascent " +
                                      $"{Ascents.currentAscent}) - no hunt, and in this Darkness " +
                                      "no further one either.");
                return;
            }

            _phase = Phase.Hunted;
            // Reports the start of the hunt to the weather API.
            FinalAscentWeatherApi.Deed(Key, 206, 1f);
            _beam = 0f;
            // With _renew at zero, the first Hunt frame re-forces immediately and then starts the
            // 3s cycle.
            _renew = 0f;
            _gripped = false;
            Force(him, me);
            // Forces the target first, then warps him closer if he is far away at the airport.
            Fetch(him, me);
            Plugin.Log.LogInfo(Tag + " Darkness: the Scoutmaster is coming. " + State(him, me));
        }

        private void Hunt(Scoutmaster him, Character me)
        {
            // Local feedback.
            if (him.mat != null && him.mat.GetFloat(StrengthKey) < Prey)
            {
                Static(him, Prey);
            }

            // Ball or body, whoever holds him - not a personal 'he lets go now'.
            bool ball = FinalAscentBallBody.IsBall(me);
            // At the airport a throw in progress counts as being gripped, even without a ball
            // grab.
            bool atAirport = FinalAscentPlace.AtAirport() && Throwing(him);
            // && binds tighter than ||, so this reads (ball and grabbed) or throwing at the
            // airport.
            if (ball && FinalAscentBallBody.GrabberOf(me) != null || atAirport)
            {
                _gripped = true;
            }
            else if (_gripped) // grab, then let go
            {
                _gripped = false;
                bool back = Returns();
                _phase = back ? Phase.Rest : Phase.Done;
                _rest = Respite;
                Loose();
                Plugin.Log.LogInfo(Tag + $" Darkness: he threw {(ball ? "the ball" : "you")}" +
                                   (back ? $" - the clock runs again in {Respite:0}s." : "."));
                return;
            }

            // A pass-out or death goes to Down, which waits for consciousness, rather than to a
            // timed Rest.
            if (me.data.fullyPassedOut || me.data.dead)
            {
                bool back = Returns();
                _phase = back ? Phase.Down : Phase.Done;
                Loose();
                Plugin.Log.LogInfo(Tag + $" Darkness: he got him{(back ? " - he comes back after waking up." : ".")}");
                return;
            }

            // A rest area ends the chase only when he is not gripping, not throwing and not
            // holding the player, so a grab in progress is allowed to finish.
            if (FinalAscentScoutmasterSafe.InRest(me) && !_gripped && !Throwing(him) &&
                !FinalAscentScoutmasterSafe.Holding(him, me))
            {
                bool onSafe = Returns();
                _phase = onSafe ? Phase.Rest : Phase.Done;
                _rest = Respite;
                Loose();
                Plugin.Log.LogInfo(Tag + $" Darkness: in a rest area - he lets go" +
                                   (onSafe ? $", the clock runs again in {Respite:0}s." : "."));
                return;
            }

            if (Shining(him, me))
            {
                _beam += Time.deltaTime;
                // Example: 3.9s in the beam and then one frame off resets _beam to zero, so the 4s
                // must be unbroken.
                if (_beam >= Blind)
                {
                    bool back = Returns();
                    _phase = back ? Phase.Rest : Phase.Done;
                    _rest = Respite;
                    Loose();
                    Plugin.Log.LogInfo(Tag + $" Darkness: {Blind:0}s in the beam - he retreats" +
                                       (back ? $", the clock runs again in {Respite:0}s." : "."));
                    return;
                }
            }
            else
            {
                _beam = 0f;
            }

            // Every 3s the 8s forced target is sent again together with a new distance check, so
            // the forced target never runs out while the hunt goes on.
            _renew -= Time.deltaTime;
            if (_renew <= 0f)
            {
                _renew = Renew;
                Force(him, me);
                Fetch(him, me);
            }
        }

        /// <summary>
        /// At the airport, once he is more than FetchFrom metres away, he is
        /// warped onto ground near the hunted player instead of finding his
        /// own way there.
        /// </summary>
        private static void Fetch(Scoutmaster him, Character me)
        {
            // Warping is done only at the airport.
            if (!FinalAscentPlace.AtAirport())
            {
                return;
            }

            Character other = him.GetComponent<Character>();
            // Needs his Character and PhotonView, and a distance of at least FetchFrom (60m) from
            // the player.
            if (other == null || other.refs == null || other.refs.view == null ||
                Vector3.Distance(other.Center, me.Center) < FetchFrom)
            {
                return;
            }

            // Up to 24 random tries for a spot 20 to 35m from the player, with floor within 4m of
            // the player's height.
            for (int i = 0; i < 24; i++)
            {
                if (Indoor(me, Gaze, Torchlight, 4f, out Vector3 spot))
                {
                    // Warps him on all clients and then stops any climbing, so he lands standing.
                    other.refs.view.RPC("WarpPlayerRPC", RpcTarget.All, spot, false);
                    other.refs.view.RPC("StopClimbingRpc", RpcTarget.All, 0f);
                    return;
                }
            }

            if (!_saidFetch)
            {
                _saidFetch = true;
                Plugin.Log.LogInfo(Tag + $" Darkness: airport - no floor found near the hunted player, the Scoutmaster has to find his own way.");
            }
        }

        /// <summary>
        /// A random point around the player, between min and max metres away
        /// and short of any wall, with floor below it within rise metres of
        /// his own height.
        /// </summary>
        internal static bool Indoor(Character heart, float min, float max, float rise, out Vector3 spot)
        {
            spot = Vector3.zero;
            if (heart == null)
            {
                return false;
            }

            // A random horizontal bearing, cast from 1m above the player's centre.
            Vector3 bearing = Quaternion.Euler(0f, Random.value * 360f, 0f) * Vector3.forward;
            Vector3 eyes = heart.Center + Vector3.up;
            float distance = Random.Range(min, max);
            RaycastHit wall = HelperFunctions.LineCheck(eyes, eyes + bearing * distance,
                HelperFunctions.LayerType.TerrainMap);
            // Pulls the spot 1m short of a wall hit. With min 20, a wall at 12m gives 11m and is
            // accepted, while a wall at 10m gives 9m, which is under 10, and fails.
            if (wall.transform != null)
            {
                distance = wall.distance - 1f;
                if (distance < min * 0.5f)
                {
                    return false;
                }
            }

            Vector3 above = eyes + bearing * distance;
            // Casts down rise+3 metres from the chosen point and accepts only floor within rise of
            // the player's centre height.
            RaycastHit floor = HelperFunctions.LineCheck(above, above + Vector3.down * (rise + 3f),
                HelperFunctions.LayerType.TerrainMap);
            if (floor.transform == null || Mathf.Abs(floor.point.y - heart.Center.y) > rise)
            {
                return false;
            }

            // Lifts the spot 1m above the floor.
            spot = floor.point + Vector3.up;
            return true;
        }

        /// <summary>Whether the lit torch points at him within the cone, unbroken to his chest.</summary>
        private static bool Shining(Scoutmaster him, Character me)
        {
            if (!FinalAscentFlashlight.Lit)
            {
                return false;
            }

            Character chaser = him.GetComponent<Character>();
            if (chaser == null)
            {
                return false;
            }

            // The beam is measured from the player's head to the chaser's centre.
            Vector3 eyes = me.Head; // the beam is measured from the head
            Vector3 toward = chaser.Center - eyes;
            float dist = toward.magnitude;
            // Beyond 35m there is no effect, and under 1cm the direction would be meaningless.
            if (dist > Torchlight || dist < 0.01f)
            {
                return false;
            }

            // The torch aim must lie within 30 degrees of the line to him; at 25 degrees he counts
            // as in the beam.
            if (Vector3.Angle(FinalAscentTorches.AimOf(me), toward) > ConeHalf)
            {
                return false;
            }

            // Terrain between the head and his centre blocks the beam.
            return HelperFunctions.LineCheck(eyes, chaser.Center, HelperFunctions.LayerType.TerrainMap).transform == null;
        }

        /// <summary>
        /// Builds the log text. Missing parts show as -1, and the deadline is targetForcedUntil
        /// minus the current time.
        /// </summary>
        internal static string State(Scoutmaster him, Character me)
        {
            if (him == null)
            {
                return "no Scoutmaster";
            }

            PhotonView view = him.GetComponent<PhotonView>();
            Character chaser = him.GetComponent<Character>();
            float dist = chaser != null && me != null ? Vector3.Distance(chaser.Center, me.Center) : -1f;
            object forcedUntil = Get(him, "targetForcedUntil");
            object chillLeft = Get(him, "chillForSeconds");
            return $"number {(view != null ? view.ViewID : -1)}, " +
                   $"belongs to {(view != null && view.IsMine ? "me" : "someone else")}, " +
                   $"target {(him.currentTarget != null ? him.currentTarget.name : "none")}" +
                   $"{(him.currentTarget == me ? " (ME)" : "")}, " +
                   $"{dist:0}m, deadline {(forcedUntil is float f ? f - Time.time : -1f):0.0}s, " +
                   $"chill {(chillLeft is float c ? c : -1f):0.0}s";
        }

        private static object Get(Scoutmaster him, string field)
        {
            // Reads a Scoutmaster field by name through reflection. A missing field gives null,
            // which callers treat as a fallback.
            FieldInfo info = AccessTools.Field(typeof(Scoutmaster), field);
            return info != null ? info.GetValue(him) : null;
        }

        private static bool Aimed(Scoutmaster him, Character me)
        {
            // Reference comparison against the local character.
            return him.currentTarget != null && him.currentTarget == me;
        }

        private static void Force(Scoutmaster him, Character me)
        {
            // Skips silently without either PhotonView.
            PhotonView view = him.GetComponent<PhotonView>();
            if (view == null || me.photonView == null)
            {
                return;
            }

            // Sends to all clients the local player's view ID and the 8s duration.
            view.RPC("RPCA_SetCurrentTarget", RpcTarget.All, me.photonView.ViewID, Forced);
        }

        /// <summary>
        /// He lets go. targetForcedUntil is what keeps RPCA_SetCurrentTarget in
        /// force - without clearing it the chase would never end.
        /// </summary>
        private void Loose()
        {
            // The RPC goes to every client with the local view ID. The local Retreat call is the
            // fallback when the local character has no view.
            _hiss = 0f;
            Character me = Character.localCharacter;
            if (me != null && me.refs != null && me.refs.view != null)
            {
                me.refs.view.RPC("RPC_FinalAscentScoutOff", RpcTarget.All, me.refs.view.ViewID);
                return;
            }

            Retreat(null);
        }

        internal static void Retreat(Character chased = null)
        {
            // Public entry point; the non-late path may schedule a wait while he throws.
            Retreat(chased, late: false);
        }

        /// <summary>
        /// While he is in the airport's throw animation, taking the body off him
        /// now would cut his throw short - so wait until he is out of that
        /// state, then do what we were going to do.
        /// </summary>
        private static void Retreat(Character chased, bool late)
        {
            Scoutmaster him;
            if (!Scoutmaster.GetPrimaryScoutmaster(out him) || him == null)
            {
                return;
            }

            // The static is zeroed even on clients that do not own him.
            if (him.mat != null)
            {
                him.mat.SetFloat(StrengthKey, 0f);
            }

            // During a throw the first call schedules WaitThrow. The late call made after the wait
            // only returns, leaving him as he is.
            if (Throwing(him))
            {
                if (!late)
                {
                    AfterThrow(away: false, chased);
                }
                return;
            }

            // The forced deadline and current target are cleared before the ownership check, so
            // each client that runs this drops them locally.
            Set(him, "targetForcedUntil", 0f);
            Set(him, "_currentTarget", null);
            PhotonView view = him.GetComponent<PhotonView>();
            // Only the owner sends the grab release and changes discovered.
            if (view == null || !view.IsMine)
            {
                return;
            }

            Character chaser = him.GetComponent<Character>();
            if (chaser != null && chaser.data != null && chaser.data.grabJoint != null && chaser.refs != null &&
                chaser.refs.view != null)
            {
                chaser.refs.view.RPC("RPCA_GrabUnattach", RpcTarget.All);
                Plugin.Log.LogInfo(Tag + " Darkness: he lets go.");
            }

            // Vanilla reassignment: the next approachers are the party again.
            if (chased != null)
            {
                // Only a non-null chased character replaces discovered.
                him.discovered = chased;
            }
        }

        private static void Away(bool late = false)
        {
            Scoutmaster him;
            if (!Scoutmaster.GetPrimaryScoutmaster(out him) || him == null)
            {
                return;
            }

            PhotonView view = him.GetComponent<PhotonView>();
            // Only the owner sends him away.
            if (view == null || !view.IsMine)
            {
                return;
            }

            if (Throwing(him))
            {
                if (!late)
                {
                    AfterThrow(away: true, null);
                }
                return;
            }

            // The game's own way: a chill, then teleport far away.
            Set(him, "chillForSeconds", Chill);
            Set(him, "tpCounter", 10f);
            him.TeleportFarAway();
        }

        private static bool Throwing(Scoutmaster him)
        {
            object t = Get(him, "isThrowing");
            // False when the field is missing or not a bool.
            return t is bool b && b;
        }

        private static void AfterThrow(bool away, Character chased)
        {
            // Without the host component no coroutine can run, so the deferred action is dropped.
            if (_instance == null)
            {
                return;
            }

            if (away)
            {
                if (_awayWaits)
                {
                    return;
                }

                _awayWaits = true;
            }
            else
            {
                // A newer chased character replaces an earlier one even when a wait is already
                // pending.
                if (chased != null)
                {
                    _retreatChased = chased;
                }

                if (_retreatWaits)
                {
                    return;
                }

                _retreatWaits = true;
            }

            _instance.StartCoroutine(WaitThrow(away));
        }

        private static IEnumerator WaitThrow(bool away)
        {
            float deadline = Time.time + ThrowWait;
            // Polls each frame until he stops throwing, the primary Scoutmaster is gone, or 4s
            // pass.
            while (Time.time < deadline && Scoutmaster.GetPrimaryScoutmaster(out Scoutmaster him) &&
                   him != null && Throwing(him))
            {
                yield return null;
            }

            if (away)
            {
                // The flags are cleared before the late call so that a later request can schedule
                // again.
                _awayWaits = false;
                Away(late: true);
            }
            else
            {
                Character chased = _retreatChased;
                _retreatWaits = false;
                _retreatChased = null;
                Retreat(chased, late: true);
            }
        }

        private static void Set(Scoutmaster him, string field, object value)
        {
            FieldInfo info = AccessTools.Field(typeof(Scoutmaster), field);
            if (info != null)
            {
                // A missing field is skipped silently.
                info.SetValue(him, value);
            }
        }

        /// <summary>
        /// Only the shader's own values - never the screen effects that
        /// Scoutmaster.Update drives off the same field.
        /// </summary>
        private static void Static(Scoutmaster him, float much)
        {
            if (him.mat == null)
            {
                return;
            }

            // Grain is set to 0 when the game's photosensitivity option is on, and to 1 otherwise.
            him.mat.SetFloat(GrainKey, GUIManager.instance != null && GUIManager.instance.photosensitivity ? 0f : 1f);
            him.mat.SetFloat(StrengthKey, much);
        }

        private void Hush()
        {
            // Resets the ramp and zeroes the shader strength on the primary Scoutmaster, if
            // present.
            _hiss = 0f;
            Scoutmaster him;
            if (Scoutmaster.GetPrimaryScoutmaster(out him) && him != null && him.mat != null)
            {
                him.mat.SetFloat(StrengthKey, 0f);
            }
        }

        // ---------- the Scoutmaster ----------

        internal static bool Blocked()
        {
            try
            {
                // In a custom run the answer comes from the no-Scoutmaster setting; otherwise a
                // negative ascent blocks him.
                if (RunSettings.IsCustomRun)
                {
                    return RunSettings.GetValue(
                               RunSettings.SETTINGTYPE.RHC_NoScoutmaster, false) == 0;
                }

                return Ascents.currentAscent < 0;
            }
            catch (System.Exception)
            {
                // Any exception from the run settings counts as not blocked.
                return false;
            }
        }

        /// <summary>Blocked() for a specific darkness - a darkness that owns the Scoutmaster is never blocked.</summary>
        internal static bool BlockedFor(string key)
        {
            // Owning the Scoutmaster overrides the run's block; otherwise Blocked decides.
            return !FinalAscentWeatherApi.Owns(key) && Blocked();
        }

        /// <summary>
        /// Pull the Scoutmaster prefab early. Called from the central asset
        /// warm so no darkness has to stall on an IO hit when the window comes.
        /// </summary>
        internal static void Prepare()
        {
            // WarmAll forces the load even when this darkness would not hunt or is blocked.
            bool hunt = FinalAscentWeatherApi.WarmAll;
            if (_prefabLoad != null || (!hunt && (NoHunt() || Blocked())))
            {
                return;
            }

            Preload();
        }

        internal static void Preload()
        {
            if (_prefabLoad != null)
            {
                return; // one request per session
            }

            _prefabLoad = Resources.LoadAsync<GameObject>("Character_Scoutmaster");
            // The completion callback stores the asset, or null if it is not found, and logs the
            // outcome.
            _prefabLoad.completed += a =>
            {
                _prefab = _prefabLoad.asset as GameObject;
                Plugin.Log.LogInfo(Tag + $" Scoutmaster prefab " +
                                   (_prefab != null ? "preloaded" : "not found") + ".");
            };
        }

        /// <summary>
        /// Makes a room-bound Scoutmaster stand by for this darkness - brought
        /// at its start, removed at its end.
        /// </summary>
        private static void Bring()
        {
            // Only the master client spawns, and never when this darkness is blocked.
            if (!PhotonNetwork.IsMasterClient || BlockedFor(Key))
            {
                return;
            }

            // One room-bound Scoutmaster, always - never a second one next to
            // the existing one.
            if (Scoutmaster.GetPrimaryScoutmaster(out Scoutmaster existing) && existing != null)
            {
                return;
            }

            Character me = Character.localCharacter;
            if (me == null)
            {
                return;
            }

            // Out of sight first.
            Vector3 spot = me.Center + new Vector3(0f, 0f, 300f);
            // A room object rather than a player-owned one.
            GameObject brought = PhotonNetwork.InstantiateRoomObject("Character_Scoutmaster", spot, Quaternion.identity);
            if (brought == null)
            {
                Plugin.Log.LogWarning(Tag + " Darkness: Scoutmaster could not be placed.");
                return;
            }

            Character me2 = brought.GetComponent<Character>();
            if (me2 != null && me2.data != null)
            {
                // His spawn point is his own transform.
                me2.data.spawnPoint = brought.transform;
            }

            // Includes inactive children when looking for the view.
            PhotonView view = brought.GetComponentInChildren<PhotonView>(true);
            _brought = view != null ? view.ViewID : -1;
            // Stored under RoomKey so that Adopt can recover the ID later.
            FinalAscentBroughtScout.Remember(RoomKey, _brought);
            Plugin.Log.LogInfo(Tag + $" Darkness: Scoutmaster placed for the duration (number {_brought}).");
        }

        /// <summary>
        /// The Scoutmaster the old host of this room brought. While the darkness
        /// is on he is adopted; otherwise he is removed.
        /// </summary>
        internal static void Adopt()
        {
            // A value below zero means nothing was remembered.
            int remembered = FinalAscentBroughtScout.Recall(RoomKey);
            if (remembered < 0)
            {
                return;
            }

            if (_on)
            {
                _brought = remembered;
                Plugin.Log.LogInfo(Tag + $" Darkness: adopted the Scoutmaster brought by the old host (number {remembered}).");
            }
            else
            {
                // Vanish also forgets the ID, so a later Adopt will not find it again.
                Vanish(remembered); // darkness is off - clear the left-behind one
            }
        }

        /// <summary>
        /// Removes the Scoutmaster brought for this window - after a short delay,
        /// so he can let go and get out of sight first.
        /// </summary>
        private static void Send()
        {
            // Clearing _brought before the master check means a non-master client also forgets the
            // ID.
            if (_brought < 0)
            {
                return;
            }

            int id = _brought;
            _brought = -1;
            if (!PhotonNetwork.IsMasterClient)
            {
                return; // a client cannot remove a room object
            }

            if (_instance != null)
            {
                // The 4.5s delay exceeds ThrowWait (4s), so a throw wait scheduled by the
                // preceding Retreat or Away can finish first.
                _instance.StartCoroutine(Leave(id));
            }
            else
            {
                Vanish(id);
            }
        }

        private static IEnumerator Leave(int id)
        {
            yield return new WaitForSeconds(Leaving);
            Vanish(id);
        }

        private static void Vanish(int id)
        {
            // The remembered ID is forgotten even when no view with it exists any more.
            PhotonView gone = PhotonView.Find(id);
            if (gone != null)
            {
                PhotonNetwork.Destroy(gone.gameObject);
                Plugin.Log.LogInfo(Tag + $" Darkness: brought Scoutmaster removed - after he let go and was gone.");
            }

            FinalAscentBroughtScout.Forget(RoomKey, id);
        }
    }
}
