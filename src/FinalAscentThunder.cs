/*
 * Runs a networked thunderstorm: rain, lightning bolts, screen flashes, a darkened sky and the
 * knock-down, freeze, faint and aftershock effects of being hit. Run turns the storm on or off and
 * Update drives everything each frame. On the host, Schedule spaces strikes, Pick either warns a
 * chosen climber or drops an unaimed bolt, and Send broadcasts the point and seed. Every machine
 * then runs Warned and Struck, but injury and freeze are applied only to its own local character.
 * Static fields hold the local freeze, faint, aftershock and flash state, so they outlive the
 * single instance that Ensure creates.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Peak.Afflictions;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ExitGames.Client.Photon;
using Random = UnityEngine.Random;

namespace TrueFinalAscent
{
    // Weather Stream "thunder": rain plus lightning strikes. The host schedules the strikes; every machine
    // shows them and hurts only its own climber.
    internal sealed partial class FinalAscentThunder : MonoBehaviour
    {
        /// <summary>
        /// Weather-API key for this storm: the first argument to every FinalAscentWeatherApi
        /// lookup, override and Deed call in the class.
        /// </summary>
        internal const string Key = "thunder";
        private const string RainKey = "APOTR";  // What the sky is doing. Host rolls it, so no two climbers disagree.

        // From the host's Schedule.
        private const float StrikeLeast = 3f;
        /// <summary>
        /// A strike gap is drawn uniformly between StrikeLeast and StrikeMost seconds, then scaled
        /// in Spacing.
        /// </summary>
        private const float StrikeMost = 17f;
        private const float RelaxedSpacing = 2f;   // Relaxed thunder spaces its strikes twice as far apart.
        /// <summary>
        /// Base chance, before the per-player bonus, that Pick aims a strike at somebody; an
        /// override of "aim" replaces the whole computed value.
        /// </summary>
        private const float AimChance = 0.35f;   // Chance a strike is aimed at somebody instead of a random spot.

        // More climbers, more of those telegraphed strikes.
        private const float AimPerPlayer = 0.05f;
        /// <summary>
        /// Cap for the normal aim chance: 0.35 + 0.05 × (players − 1) reaches it at 8 climbers.
        /// </summary>
        private const float AimMost = 0.7f;

        // Nightmare aims hard and picks them up quicker while gathered.
        private const float AimNightmare = 0.7f;
        /// <summary>
        /// Nightmare aim is 0.7 + 0.025 per climber beyond the second, capped at 1; for example, 6
        /// climbers give 0.8.
        /// </summary>
        private const float AimNightmarePerPlayer = 0.025f;

        // Every third strike on a nightmare is the big one.
        private const int MegaEveryNightmare = 3;
        /// <summary>
        /// Counts the strikes Pick has rolled since Run turned the storm on; nightmare uses it to
        /// make strikes 3, 6, 9 and so on the big one.
        /// </summary>
        private int _strikes;

        // The highest climber draws it more often.
        private const float LeaderWeight = 2f;
        /// <summary>
        /// The warning lasts this long: Schedule fires an aimed strike, and Smitten fires a smite,
        /// this many seconds after the warning.
        /// </summary>
        private const float WarnSeconds = 3f;   // Seconds between warning a target and the bolt landing.
        /// <summary>
        /// With WarnSeconds 3 and LookBack 2, the target's position is locked 1 second after the
        /// warning and the bolt lands 2 seconds later there.
        /// </summary>
        private const float LookBack = 2f;     // The point is fixed this long before the bolt lands.

        // From the strike.
        private const float Cooldown = 15f;    // Host, per climber. Keeps one rain from striking the same head twice.
        private const float CooldownNightmare = 4f;     // Nightmare thunder keeps swinging at the same head.
        private const float ReachMeters = 80f;     // Ring an unaimed strike lands in, around a climber.
        private const float FarChance = 0.35f;    // Some unaimed strikes stray out to the far reach.
        private const float FarMeters = 180f;       // The outer reach a stray strike is drawn from.
        private const float FlashMeters = 220f;     // A flash out this far is at its dimmest.
        /// <summary>
        /// Distances are in meters; Units converts them to world units before any physics query.
        /// </summary>
        private const float HitMeters = 5f;       // Injury applies inside this.
        /// <summary>
        /// Between HitMeters and DodgeMeters, Hurt only records a dodge and does no harm.
        /// </summary>
        private const float DodgeMeters = 10f;      // Nothing happens beyond this.
        /// <summary>
        /// Height above a climber that an unaimed strike starts from, and the height Roofed and the
        /// UnderSky test look down from.
        /// </summary>
        private const float SkyMeters = 150f;      // The bolt's origin above the ground.
        private const float Injury = 0.2f;
        private const float InjuryRelaxed = 0.1f;
        private const float InjuryImpossible = 0.4f;
        /// <summary>
        /// Used both as the length of the fall and as the freeze window for a normal hit.
        /// </summary>
        private const float FreezeSeconds = 6f;    // Thunder also locks the climber in place.

        /// <summary>
        /// Mood moves by deltaTime / RampSeconds each frame, so a full fade in or out takes 4
        /// seconds.
        /// </summary>
        private const float RampSeconds = 4f;     // Ease in and out rather than popping.

        // The big one.
        private const float MegaChance = 0.05f;
        /// <summary>
        /// Applies on Extreme or Impossible; plain difficulties use MegaChance.
        /// </summary>
        private const float MegaChanceHard = 0.1f;
        /// <summary>
        /// Injury a direct mega hit adds on Impossible, where it does not cure.
        /// </summary>
        private const float MegaInjuryImpossible = 1f;
        /// <summary>
        /// A mega strike knocks down anyone within this radius; within MegaHitMeters with a clear
        /// line it is a direct hit.
        /// </summary>
        private const float MegaKnockMeters = 30f;
        private const float MegaHitMeters = 10f;
        private const float MegaKnockSeconds = 3f;
        private const float MegaFreezeSeconds = 30f;
        /// <summary>
        /// A direct mega hit passes the climber out, and Wake waits this long before handling what
        /// is left of the freeze.
        /// </summary>
        private const float MegaFaintSeconds = 10f;

        // The blast has an echo for up to a minute, a few seconds at a time.
        private const float AftershockSeconds = 60f;
        /// <summary>
        /// Aftershocks are rolled every AftershockEvery seconds until AftershockSeconds after the
        /// freeze ends, each with AftershockChance (0.4 after a mega).
        /// </summary>
        private const float AftershockEvery = 5f;
        private const float AftershockChance = 0.2f;
        /// <summary>
        /// Each aftershock jolt freezes for a random length between AftershockLeast and
        /// AftershockMost seconds.
        /// </summary>
        private const float AftershockLeast = 2f;
        private const float AftershockMost = 4f;

        /// <summary>
        /// Single instance created by Ensure and kept across scene loads.
        /// </summary>
        private static FinalAscentThunder _instance;
        /// <summary>
        /// True while the storm is requested; Mood eases toward it, and only when it is true does
        /// the host schedule strikes.
        /// </summary>
        private bool _wanted;
        /// <summary>
        /// Time.time when the host next calls Pick.
        /// </summary>
        private float _nextStrike;
        /// <summary>
        /// Round-robin index Pick uses to choose the climber an unaimed strike lands near.
        /// </summary>
        private int _round;
        /// <summary>
        /// Rain level last pushed to the rain systems, or -1 when none; Rain compares against it so
        /// it re-applies only on a change.
        /// </summary>
        private int _rainApplied = -1;
        /// <summary>
        /// Host's own rain roll, or -1 when none has been rolled for this climb.
        /// </summary>
        private int _rainRolled = -1;
        /// <summary>
        /// Aimed strikes that have been warned but have not landed yet; only the host fills it.
        /// </summary>
        private readonly List<Aim> _aims = new List<Aim>();
        /// <summary>
        /// Photon view ID → Time.time before which that climber cannot be chosen as a target again.
        /// </summary>
        private readonly Dictionary<int, float> _cool = new Dictionary<int, float>();

        /// <summary>
        /// 0–1 storm intensity, eased toward _wanted; it drives the dimming, the sky tint and the
        /// storm sound.
        /// </summary>
        internal static float Mood { get; private set; }

        private static float _flashPeak;
        private static bool _flashMega;
        /// <summary>
        /// Current flash brightness: the peak set by Struck, shaped by
        /// FinalAscentThunderBolt.Flicker over the time since that strike. _flashAt starts at -10
        /// so the first frames are already far past any flash.
        /// </summary>
        internal static float Flash =>
            _flashPeak * FinalAscentThunderBolt.Flicker(Time.time - _flashAt, Photosensitive);
        private static float _flashAt = -10f;

        private static readonly Color BoltSky = new Color(0.82f, 0.88f, 1f, 1f);
        private static readonly Color MegaSky = new Color(1f, 0.93f, 0.68f, 1f);  // The big one is warmer.

        /// <summary>
        /// The warm tint is shown only for the first 1.5 seconds after a mega strike; at all other
        /// times the flash uses the cooler bolt colour.
        /// </summary>
        internal static Color FlashSky => _flashMega && Time.time - _flashAt < 1.5f ? MegaSky : BoltSky;

        // The blast leaves you dazed: you cannot keep climbing for a moment after it.
        internal static bool Frozen => Time.time < _frozenUntil;
        /// <summary>
        /// Time.time at which the local daze ends; Hurt and MegaHurt extend it with Max, while Jolt
        /// overwrites it.
        /// </summary>
        private static float _frozenUntil;
        /// <summary>
        /// Chooses the mega style for the spark effect that plays during the freeze.
        /// </summary>
        private static bool _frozenMega;

        /// <summary>
        /// End of the aftershock window, measured from the end of the freeze; 0 means no window.
        /// </summary>
        private static float _aftershockUntil;
        /// <summary>
        /// Time of the next aftershock roll.
        /// </summary>
        private static float _aftershockRoll;
        private static bool _aftershockMega;      // An echo kept from the blast that started it.

        /// <summary>
        /// A direct mega hit sets _faintUntil and _wakePending; Wake clears them once the faint is
        /// over.
        /// </summary>
        private static float _faintUntil;
        private static bool _wakePending;
        /// <summary>
        /// Whether the last direct mega hit cured the climber; only in that case does Wake put the
        /// climber down again for the rest of the freeze.
        /// </summary>
        private static bool _cures;

        internal static bool Fainting => _wakePending && Time.time < _faintUntil;

        /// <summary>
        /// Converts meters to world units; HitMeters 5, for example, becomes 5 /
        /// CharacterStats.unitsToMeters units.
        /// </summary>
        private static float Units(float meters) => meters / CharacterStats.unitsToMeters;

        /// <summary>
        /// Offline play counts as host, so the scheduling and rain rolling still run in
        /// single-player.
        /// </summary>
        private static bool Host => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

        internal static bool Photosensitive => GUIManager.instance != null && GUIManager.instance.photosensitivity;

        /// <summary>
        /// Lazily creates the persistent instance; every entry point that touches instance fields
        /// calls this first.
        /// </summary>
        private static void Ensure()
        {
            if (_instance != null) return;
            GameObject go = new GameObject("FA_Thunder");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<FinalAscentThunder>();
        }

        internal static void Run(bool on)
        {
            // Turning off when nothing was ever created needs no work, so no instance is made just
            // to stop it.
            if (_instance == null && !on) return;
            Ensure();
            _instance._wanted = on;
            if (on)
            {
                FinalAscentSupercell.Install();
                // The first strike comes one full spacing after the storm starts, never at once.
                _instance._nextStrike = Time.time + Spacing();
                _instance._rainRolled = -1;      // A new climb rolls its own rain.
                _instance._rainApplied = -1;
                _instance._strikes = 0;
                // Only the host rolls rain; other clients read the rolled level from the room
                // properties in RainLevel.
                if (Host)
                    _instance.RollRain();
            }
            else
            {
                // Pending warnings are dropped, so no aimed bolt lands after the storm is off.
                _instance._aims.Clear();
                if (Host && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
                {
                    var room = PhotonNetwork.CurrentRoom;
                    var hash = new Hashtable();
                    // Setting a Photon room property to null removes it, so clients stop reading
                    // this storm's rain level.
                    hash.Add(RainKey, null);
                    room.SetCustomProperties(hash);
                }
            }
        }

        private void Update()
        {
            int scene = SceneManager.GetActiveScene().handle;
            // Scene handle change since the last frame; _scene starts at int.MinValue, so the
            // first frame never counts as leaving.
            bool left = _scene != int.MinValue && scene != _scene;
            _scene = scene;
            if (left || !FinalAscentPlace.InPlay())   // A lingering freeze must not follow you out of the climb.
            {
                // Resets the freeze, aftershock and faint state together, but only when one of
                // them is active, so a frame outside play with nothing pending does nothing.
                if (_frozenUntil > 0f || _aftershockUntil > 0f || _wakePending)
                { _frozenUntil = 0f; _aftershockUntil = 0f; _aftershockRoll = 0f; _aftershockMega = false; _faintUntil = 0f; _wakePending = false; }
            }
            // With RampSeconds 4 and 60 fps, Mood rises by about 0.0042 per frame and reaches 1 in
            // 4 seconds.
            Mood = Mathf.MoveTowards(Mood, _wanted ? 1f : 0f, Time.deltaTime / RampSeconds);
            Rain();
            FinalAscentThunderSound.Tick(Mood);
            FinalAscentThunderSound.Residue(_frozenUntil - Time.time);
            // The visual and sound ticks run on every machine; only the strike scheduling below is
            // host-only.
            FinalAscentThunderBolt.Tick();
            FinalAscentThunderSparks.Tick(_frozenUntil - Time.time, _frozenMega, Photosensitive);
            Icon();
            Shade();
            Wake();
            Aftershock();
            // Runs on every machine, because a smite is started locally by Smite and needs no
            // host.
            Smitten();   // Not gated on _wanted: a smite fires outside the storm.
            if (!_wanted || !Host)
                return;
            // Only the host decides when and where strikes land; clients receive them through the
            // RPCs.
            Schedule();
        }

        private void RollRain()
        {
            // A weather-API override of "rain" wins over the random roll; Random.Range with int
            // arguments excludes 4, so the roll is 0–3.
            _rainRolled = FinalAscentWeatherApi.Has(Key, "rain")
                ? FinalAscentWeatherApi.I(Key, "rain", 2)
                : Random.Range(0, 4);                           // 0 clear, 1 drizzle, 2 hard, 3 heavy.
            // The roll is published in the room so every client uses the same rain level.
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
            {
                var room = PhotonNetwork.CurrentRoom;
                var hash = new Hashtable();
                hash.Add(RainKey, _rainRolled);
                room.SetCustomProperties(hash);
            }
        }

        /// <summary>
        /// Precedence: the API override, then the host's own roll, then the room property, then the
        /// local roll or 0 when none exists. For example, a client that has not yet received the
        /// property gets 0 (clear) until it arrives.
        /// </summary>
        private int RainLevel()
        {
            if (FinalAscentWeatherApi.Has(Key, "rain"))
                return FinalAscentWeatherApi.I(Key, "rain", 2);
            if (Host && _rainRolled >= 0)
                return _rainRolled;
            return PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.CustomProperties != null
                   && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RainKey, out object value) && value is int level
                ? level
                : Mathf.Max(0, _rainRolled);
        }

        private void Rain()
        {
            // When the storm is off, the rain settings are reset once and _rainApplied goes back
            // to -1, so later frames return at once.
            if (!_wanted)
            {
                if (_rainApplied < 0)
                    return;
                // Rain started by the thunder is stopped only if it was on and no separate rain
                // weather is running that still needs it.
                if (_rainApplied > 0 && !FinalAscentWeatherApi.Runs("rain"))
                    FinalAscentWindStorm.Run(FinalAscentWindStorm.Kind.Rain, false);
                FinalAscentWindStorm.ThunderRain = false;
                FinalAscentWindStorm.RainScale = 1f;
                FinalAscentRainVisual.Density = 1f;
                _rainApplied = -1;
                return;
            }
            int level = RainLevel();
            // The rain systems are touched only when the level changes, not every frame.
            if (level == _rainApplied)
                return;
            _rainApplied = level;
            FinalAscentWindStorm.ThunderRain = true;
            // Level 1 (drizzle) scales rain to 0.45, level 3 (heavy) raises visual density to 1.6,
            // and level 0 keeps ThunderRain set but does not start the rain.
            FinalAscentWindStorm.RainScale = level == 1 ? 0.45f : 1f;
            FinalAscentRainVisual.Density = level == 3 ? 1.6f : 1f;
            FinalAscentWindStorm.Run(FinalAscentWindStorm.Kind.Rain, level > 0);
        }

        private static float Spacing()
        {
            // With a draw of 10 seconds, the gap is 10 by default and 20 on Relaxed, unless
            // "spacing" is overridden.
            return Random.Range(StrikeLeast, StrikeMost) * FinalAscentWeatherApi.F(Key, "spacing", FinalAscentWeatherApi.Relaxed(Key) ? RelaxedSpacing : 1f);
        }

        private void Schedule()
        {
            // While calm, pending aimed strikes are discarded, and the Pick below sends no aimed
            // strike.
            if (FinalAscentWeatherCalm.Now)
            {
                _aims.Clear();
            }
            if (Time.time >= _nextStrike)
            {
                _nextStrike = Time.time + Spacing();
                Pick();
            }

            // Count down the warnings placed, and fire the ones due.
            // The strike's point is fixed a moment before it lands, so a climber who moves away in time is missed.
            for (int i = _aims.Count - 1; i >= 0; i--)
            {
                Aim aim = _aims[i];
                // One second into the warning, the target's current position is locked; a strike
                // whose target has gone keeps its last point.
                if (!aim.Taken && Time.time >= aim.Start + WarnSeconds - LookBack)
                {
                    aim.Taken = true;
                    if (aim.Target != null)
                        aim.Point = aim.Target.Center;
                }
                if (Time.time >= aim.Start + WarnSeconds)
                {
                    _aims.RemoveAt(i);
                    // The landing point is moved up onto any roof above it before broadcasting.
                    Send(Roofed(aim.Point), aim.Mega);
                }
            }
        }

        private void Pick()
        {
            // With nobody alive, nothing is picked and the strike counter does not advance.
            List<Character> alive = Alive();
            if (alive.Count == 0)
                return;

            bool extreme = FinalAscentWeatherApi.Extreme(Key) || FinalAscentWeatherApi.Impossible(Key);
            bool nightmare = FinalAscentWeatherApi.Nightmare(Key);
            _strikes++;
            // An override of "mega" is a probability and applies on any difficulty; otherwise
            // nightmare makes every third strike mega, and the others roll 0.1 on Extreme or
            // Impossible and 0.05 otherwise.
            bool mega = FinalAscentWeatherApi.Has(Key, "mega") ? Random.value < FinalAscentWeatherApi.F(Key, "mega", 0f) : nightmare ? _strikes % MegaEveryNightmare == 0 : Random.value < (extreme ? MegaChanceHard : MegaChance);
            // For example, with 4 climbers on a normal storm the aim chance is min(0.7, 0.35 +
            // 0.15) = 0.5 before FinalAscentSupercell.Aim adjusts it.
            float aim = FinalAscentSupercell.Aim(FinalAscentWeatherApi.F(Key, "aim", nightmare ? Mathf.Min(1f, AimNightmare + AimNightmarePerPlayer * Mathf.Max(0, alive.Count - 2)) : Mathf.Min(AimMost, AimChance + AimPerPlayer * (alive.Count - 1))), alive);

            // Sometimes a strike is aimed at somebody, with a little warning first.
            if (!FinalAscentWeatherCalm.Now && Random.value < aim)
            {
                // Choose can return null when everybody is covered, on cooldown, spared or
                // unconscious; the strike then falls back to an unaimed one.
                Character target = Choose(alive);
                if (target != null)
                {
                    Warn(target, mega);
                    return;
                }
            }

            // Otherwise it goes where the weather pleases, and may well hit nobody.
            Character anyone = alive[_round++ % alive.Count];
            // Most unaimed strikes land within 80 m horizontally; with FarChance, the offset is
            // instead a random direction at a distance between 80 and 180 m.
            Vector2 away = Random.insideUnitCircle * Units(ReachMeters);
            if (Random.value < FarChance)
                away = Random.insideUnitCircle.normalized * Units(Random.Range(ReachMeters, FarMeters));
            Vector3 from = FinalAscentSupercell.Bend(anyone.Center + new Vector3(away.x, Units(SkyMeters), away.y), alive);
            // Casts down up to three times the sky height against terrain; if nothing is hit (and,
            // at the airport, no character either), no strike is sent.
            if (Physics.Raycast(from, Vector3.down, out RaycastHit hit, Units(SkyMeters) * 3f, Solid, QueryTriggerInteraction.Ignore))
                Send(hit.point, mega);
            else if (FinalAscentPlace.AtAirport() && Physics.Raycast(from, Vector3.down, out hit, Units(SkyMeters) * 3f, HelperFunctions.GetMask(HelperFunctions.LayerType.Character), QueryTriggerInteraction.Ignore))
                Send(hit.point, mega);
        }

        // Every living climber who is not a bot or a zombie.
        private static List<Character> Alive()
        {
            // Bots and zombies are never targeted or used to place an unaimed strike.
            List<Character> alive = new List<Character>();
            foreach (Character c in Character.AllCharacters)
            {
                if (c == null || c.data == null || c.data.dead || c.isBot || c.isZombie)
                    continue;
                alive.Add(c);
            }
            return alive;
        }

        // Conscious climbers out in the open, off cooldown; the highest one is twice as likely.
        private Character Choose(List<Character> alive)
        {
            // The leader is taken from every living climber, so if the highest one is ineligible,
            // nobody gets the double weight.
            Character leader = null;
            foreach (Character c in alive)
            {
                if (leader == null || c.Center.y > leader.Center.y)
                    leader = c;
            }

            List<Character> pool = new List<Character>();
            List<float> weights = new List<float>();
            float total = 0f;
            foreach (Character c in alive)
            {
                if (!c.data.fullyConscious || c.data.passedOut)
                    continue;
                // Climbers still on cooldown from a recent warning are skipped.
                if (_cool.TryGetValue(c.photonView.ViewID, out float until) && Time.time < until)
                    continue;
                if (!FinalAscentWeather.UnderSky(c.Center, Units(SkyMeters)))   // Under cover is not the thunder's business.
                    continue;
                if (FinalAscentWeatherApi.Spares(c, Key))                       // A climber a boon keeps out of this storm is not drawn for it.
                    continue;
                // Weight is LeaderWeight for the highest climber, times FinalAscentSupercell.Pull;
                // with Pull at 1 and three eligible climbers the weights are 2, 1, 1, so the
                // leader is drawn half the time.
                float weight = (c == leader ? LeaderWeight : 1f) * FinalAscentSupercell.Pull(c);
                pool.Add(c);
                weights.Add(weight);
                total += weight;
            }
            if (pool.Count == 0)
                return null;

            // Roulette draw: subtract each weight from a point in [0, total] until it falls to
            // zero or below.
            float pick = Random.value * total;
            for (int i = 0; i < pool.Count; i++)
            {
                pick -= weights[i];
                if (pick <= 0f)
                    return pool[i];
            }
            // Reached only when float rounding leaves the pick slightly positive after the last
            // weight.
            return pool[pool.Count - 1];
        }

        private void Warn(Character target, bool mega)
        {
            int view = target.photonView.ViewID;
            // The cooldown covers the warning plus the rest period, so it runs from the warning,
            // not from the bolt.
            _cool[view] = Time.time + WarnSeconds + (FinalAscentWeatherApi.Nightmare(Key) ? CooldownNightmare : Cooldown);
            _aims.Add(new Aim { Target = target, Start = Time.time, Point = target.Center, Mega = mega });

            // Call returns false offline or without a local character; the warning is then shown
            // locally only.
            if (!Call("RPC_FinalAscentThunderWarn", view, mega))
                Warned(view, mega);
        }

        private static void Send(Vector3 point, bool mega)
        {
            // One seed per strike goes to every machine through the RPC, along with the point and
            // the mega flag.
            int seed = Random.Range(1, int.MaxValue);
            if (!Call("RPC_FinalAscentThunderStrike", point, seed, mega))
                Struck(point, seed, mega);
        }

        // A bolt over a roof lands on the roof.
        private static Vector3 Roofed(Vector3 point)
        {
            // Casts from above the point down a distance 0.2 units short of it, so only geometry
            // above the point is hit, not the ground at the point itself.
            if (Physics.Raycast(point + Vector3.up * Units(SkyMeters), Vector3.down, out RaycastHit hit, Units(SkyMeters) - 0.2f, Solid, QueryTriggerInteraction.Ignore))
                return hit.point;
            return point;
        }

        /// <summary>
        /// Broadcasts through the local character's PhotonView to all clients including this one;
        /// returns false when offline or when there is no local character or view.
        /// </summary>
        private static bool Call(string rpc, params object[] args)
        {
            Character me = Character.localCharacter;
            if (me == null || me.refs == null || me.refs.view == null || !PhotonNetwork.InRoom)
                return false;
            me.refs.view.RPC(rpc, RpcTarget.All, args);
            return true;
        }

        internal static int Solid => FinalAscentWeather.TerrainMap;

        /// <summary>
        /// RPC handler on every machine: resolves the view ID to a character and does nothing if it
        /// no longer exists.
        /// </summary>
        internal static void Warned(int view, bool mega)
        {
            PhotonView pv = PhotonView.Find(view);
            var target = pv != null ? pv.GetComponent<Character>() : null;
            if (target == null)
                return;

            FinalAscentThunderBolt.Warn(target, WarnSeconds, mega);
            FinalAscentThunderSound.Crackle(target, WarnSeconds);
            // The icon is shown only to the target or to whoever is currently watching that
            // climber.
            if (target.IsLocal || target == FinalAscentViewer.Viewer)   // Watching this climber sees the icon with them
            {
                Ensure();
                _instance._iconUntil = Time.time + WarnSeconds;
                _instance._iconMega = mega;
            }
        }

        /// <summary>
        /// RPC handler on every machine; sure, used by a smite, skips the line-of-sight test and
        /// the dodge and hit records in Hurt.
        /// </summary>
        internal static void Struck(Vector3 point, int seed, bool mega, bool sure = false)
        {
            Ensure();
            FinalAscentThunderBolt.Strike(point, seed, mega);
            FinalAscentThunderSound.Strike(point, mega);
            _flashAt = Time.time;
            _flashMega = mega;
            Vector3 eye = MainCamera.instance != null ? MainCamera.instance.transform.position : point;
            // Nearness falls linearly to 0 at FlashMeters; a bolt 110 m from the camera gives 0.5.
            float nearness = Mathf.Clamp01(1f - Vector3.Distance(eye, point) * CharacterStats.unitsToMeters / FlashMeters);
            // With nearness 0.5 and photosensitivity off, a normal bolt peaks at Lerp(0.35, 1,
            // 0.5) = 0.675; photosensitive players get 0.3× that, or 0.4× for mega.
            _flashPeak = (Photosensitive ? (mega ? InjuryImpossible : 0.3f) : 1f)
                         * Mathf.Lerp(mega ? DimStops : 0.35f, 1f, nearness);
            var handler = GamefeelHandler.instance;
            if (handler != null)
            {
                // A mega shake is stronger and reaches three times MegaKnockMeters (90 m).
                if (mega)
                    handler.AddPerlinShakeProximity(point, 30f, 1.2f, 18f, Units(MegaKnockMeters * 3f));
                else
                    handler.AddPerlinShakeProximity(point, 14f, DimStops, 18f, Units(40f));
            }
            // While calm, the strike still shows and shakes, but there is no injury and no
            // creature is killed.
            if (FinalAscentWeatherCalm.Now)
                return;   // The bolt's look stays, nobody is hurt.
            if (mega)
                MegaHurt(point, seed);
            else
                Hurt(point, seed, sure);
            // Runs on every machine, but Kill only affects creatures this machine owns.
            Kill(point, mega ? MegaHitMeters : HitMeters);
        }

        private static void Hurt(Vector3 point, int seed, bool sure)
        {
            Character me = Character.localCharacter;
            // Each machine judges only its own local character, so every climber is hurt at most
            // once per strike.
            if (me == null || me.data == null || me.data.dead || me.refs == null)
                return;
            float dist = Vector3.Distance(me.Center, point) * CharacterStats.unitsToMeters;
            if (dist > DodgeMeters || Shielded(me) || FinalAscentWeatherApi.Spares(me, Key))
                return;
            // Inside DodgeMeters but outside HitMeters, or with something solid between bolt and
            // climber, the climber escapes; a sure strike ignores cover.
            if (dist > HitMeters || (!sure && !Clear(point, me)))
            {
                if (!sure)
                    FinalAscentWeatherApi.Deed(Key, 228, 1f);   // Ran from it.
                return;
            }
            if (!sure)
            {
                FinalAscentWeatherApi.Deed(Key, 227, 1f);   // Struck.
                FinalAscentWeatherApi.Drained(Key, me.data.extraStamina);
            }

            // Injury is 0.1 on Relaxed, 0.4 on Impossible and 0.2 otherwise, unless "injury" is
            // overridden.
            float amount = FinalAscentWeatherApi.F(Key, "injury",
                FinalAscentWeatherApi.Relaxed(Key) ? InjuryRelaxed : FinalAscentWeatherApi.Impossible(Key) ? InjuryImpossible : Injury);
            FinalAscentWeatherApi.Mark(Key, 9f);

            FinalAscentWeatherApi.AddStatus(Key, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Injury, amount);
            // Extra stamina is cleared before the fall, and the freeze only extends a longer one
            // already running.
            me.SetExtraStamina(0f);
            Fall(me, FreezeSeconds);
            _frozenUntil = Mathf.Max(_frozenUntil, Time.time + FreezeSeconds);
            _frozenMega = false;
            // A normal hit opens an aftershock window but does not set the mega flag by itself.
            Aftermath(false);
            FinalAscentSupercell.Conduct(seed, false);
        }

        // The big one knocks down everyone near, and a direct hit faints the climber. Below Impossible it also cures them.
        private static void MegaHurt(Vector3 point, int seed)
        {
            Character me = Character.localCharacter;
            if (me == null || me.data == null || me.data.dead || me.refs == null || Shielded(me) || FinalAscentWeatherApi.Spares(me, Key))
                return;
            float dist = Vector3.Distance(me.Center, point) * CharacterStats.unitsToMeters;
            // Outside 30 m a mega strike has no effect; within 30 m but beyond 10 m, or behind
            // cover, it only knocks the climber down.
            if (dist > MegaKnockMeters)
                return;

            if (dist > MegaHitMeters || !Clear(point, me))
            {
                // Only a climber inside the hit radius but behind cover is recorded as having run
                // from it.
                if (dist <= MegaHitMeters)
                    FinalAscentWeatherApi.Deed(Key, 228, 1f);   // Ran from it.
                Fall(me, MegaKnockSeconds);
                return;
            }
            FinalAscentWeatherApi.Deed(Key, 227, 1f);   // Struck.
            FinalAscentSupercell.Conduct(seed, true);

            if (FinalAscentPlace.InRun())
                FinalAscentBadges.Earn("lightningrod");
            // A direct mega hit freezes for 30 seconds and passes the climber out for 10.
            _frozenUntil = Mathf.Max(_frozenUntil, Time.time + MegaFreezeSeconds);
            _frozenMega = true;
            Aftermath(true);
            _faintUntil = Time.time + MegaFaintSeconds;
            _wakePending = true;
            // Below Impossible, a direct hit clears petrification, thorns, statuses and poison and
            // fills extra stamina; on Impossible it adds full injury instead.
            _cures = !FinalAscentWeatherApi.Impossible(Key);
            if (_cures)
            {
                me.data.SetPetrify(0);
                me.refs.afflictions.RemoveAllThorns();
                me.refs.afflictions.ClearAllStatus(false, false);
                me.refs.afflictions.ClearPoisonAfflictions();
                me.SetExtraStamina(1f);
            }
            else
            {
                FinalAscentWeatherApi.Mark(Key, 1f);
                FinalAscentWeatherApi.AddStatus(Key, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Injury, MegaInjuryImpossible);
            }
            FinalAscentWeatherApi.Mark(Key, 33f);
            Fall(me, MegaFreezeSeconds);
            // Pass-out is forced by setting the value to full and sending the pass-out RPC, or
            // calling the offline equivalent when not in a room.
            me.data.passOutValue = 1f;
            if (PhotonNetwork.InRoom && me.refs.view != null)
                me.refs.view.RPC("RPCA_PassOut", RpcTarget.All, Array.Empty<object>());
            else
                FinalAscentRpcCompat.PassOut(me);
        }

        // Once the faint is over and the climber is up again, they stay down for what is left of the freeze.
        private static void Wake()
        {
            // Runs each frame, but only after a direct mega hit.
            if (!_wakePending)
                return;
            Character me = Character.localCharacter;
            if (me == null || me.data == null || me.data.dead || me.refs == null)
            {
                _wakePending = false;
                return;
            }
            if (Time.time < _faintUntil)
                return;                      // Still out.
            if (!_cures)
            {
                _wakePending = false;
                return;
            }
            // Waits until the climber is no longer passed out before putting them down again.
            if (me.data.passedOut || me.data.fullyPassedOut)
                return;
            _wakePending = false;
            // For example, a freeze ending at t+30 and waking at t+12 gives a fall of 18 seconds;
            // less than half a second owed is dropped.
            float owed = _frozenUntil - Time.time;
            if (owed > 0.5f)
                Fall(me, owed);
        }

        private static void Aftermath(bool mega)
        {
            // The mega flag survives a later normal hit as long as the earlier window is still
            // open.
            _aftershockMega = mega || (_aftershockMega && Time.time < _aftershockUntil);
            // The window and the first roll are measured from the end of the freeze: the first
            // roll 5 seconds after it, the end 60 seconds after it.
            _aftershockUntil = _frozenUntil + AftershockSeconds;
            _aftershockRoll = _frozenUntil + AftershockEvery;
        }

        private static void Aftershock()
        {
            float now = Time.time;
            // No rolls happen after the window, before the next roll time, during a freeze, or
            // while calm.
            if (now >= _aftershockUntil || now < _aftershockRoll || Frozen || FinalAscentWeatherCalm.Now)
                return;
            // The next roll time advances even when the climber is ineligible, so rolls stay 5
            // seconds apart.
            _aftershockRoll = now + AftershockEvery;
            Character me = Character.localCharacter;
            if (me == null || me.data == null || me.data.dead || me.data.passedOut || me.data.fullyPassedOut
                || me.refs == null || Shielded(me) || FinalAscentWeatherApi.Spares(me, Key))
                return;
            // Chance per roll is 0.2, or 0.4 when the window came from a mega strike.
            if (Random.value >= (_aftershockMega ? InjuryImpossible : AftershockChance))
                return;
            Jolt(me, _aftershockMega);
            // After a jolt, the next roll waits until 5 seconds after that jolt's daze ends; the
            // window's end is not extended.
            _aftershockRoll = _frozenUntil + AftershockEvery;
        }

        // A short daze that empties the stamina bar.
        private static void Jolt(Character me, bool mega)
        {
            // Overwrites the freeze end rather than extending it, with a random 2–4 second daze.
            _frozenUntil = Time.time + Random.Range(AftershockLeast, AftershockMost);
            _frozenMega = mega;
            me.data.currentStamina = 0f;
            me.data.sinceUseStamina = 0f;
            if (GUIManager.instance != null && GUIManager.instance.bar != null)
                GUIManager.instance.bar.ChangeBar();
        }

        /// <summary>
        /// Returns false when the climber is passed out or already frozen; a shielded climber gets
        /// true with no jolt.
        /// </summary>
        internal static bool Twitch(Character me)
        {
            if (me.data.passedOut || me.data.fullyPassedOut || Frozen)
                return false;
            if (Shielded(me))
                return true;
            Ensure();
            Jolt(me, false);
            return true;
        }

        // Warns the local climber and strikes where they stood a moment before.
        internal static bool Smite(Character me)
        {
            // Only one smite can be pending at once; _smiteAt stays above zero until Smitten fires
            // it.
            if (me.data.passedOut || me.data.fullyPassedOut || _smiteAt > 0f)
                return false;
            Ensure();
            _smiteAt = Time.time + WarnSeconds;
            _smiteTaken = false;
            int view = me.photonView.ViewID;
            // The warning uses the normal warning RPC with mega off, so everyone sees the
            // telegraph.
            if (!Call("RPC_FinalAscentThunderWarn", view, false))
                Warned(view, false);
            return true;
        }

        private static float _smiteAt;
        private static Vector3 _smitePoint;
        private static bool _smiteTaken;

        private static void Smitten()
        {
            // _smiteAt of 0 means no smite is pending.
            if (_smiteAt <= 0f)
                return;
            Character me = Character.localCharacter;
            // Locks the position LookBack seconds before landing, so moving away during the last 2
            // seconds escapes it.
            if (!_smiteTaken && Time.time >= _smiteAt - LookBack && me != null)
            {
                _smiteTaken = true;
                _smitePoint = me.Center;   // Where the warning found them, not where they stop
            }
            if (Time.time < _smiteAt)
                return;
            _smiteAt = 0f;
            // The pending smite is consumed even if the climber is dead or outside a run; in that
            // case no bolt is sent.
            if (me == null || me.data == null || me.data.dead || !FinalAscentPlace.InRun())
                return;
            Vector3 point = _smiteTaken ? _smitePoint : me.Center;
            int seed = Random.Range(1, int.MaxValue);
            // The "sure" RPC carries no mega flag; the offline path calls Struck with sure set.
            if (!Call("RPC_FinalAscentThunderSure", point, seed))
                Struck(point, seed, false, sure: true);
        }

        // Nothing solid between the bolt and the climber.
        private static bool Clear(Vector3 point, Character me)
        {
            return !Physics.Linecast(point + Vector3.up * 0.3f, me.Center, Solid, QueryTriggerInteraction.Ignore);
        }

        private static void Fall(Character me, float seconds)
        {
            // Marks the weather as the cause for three seconds longer than the fall.
            FinalAscentWeatherApi.Mark(Key, seconds + 3f);
            if (PhotonNetwork.InRoom && me.refs.view != null)
                me.refs.view.RPC("RPCA_Fall", RpcTarget.All, seconds, 0f);
            else
                FinalAscentRpcCompat.Fall(me, seconds, 0f);
        }

        // Locked statuses or a protective affliction keep thunder off the climber.
        internal static bool Shielded(Character me)
        {
            // Climbers with locked statuses count as shielded even without an affliction.
            if (me.statusesLocked)
                return true;
            CharacterAfflictions a = me.refs != null ? me.refs.afflictions : null;
            if (a == null)
                return false;
            return a.HasAfflictionType(Affliction.AfflictionType.BingBongShield, out Affliction found)
                || a.HasAfflictionType(Affliction.AfflictionType.Invisibility, out found);
        }

        // Zombies and mobs this machine owns die in the blast.
        private static void Kill(Vector3 point, float meters)
        {
            // One creature can own several colliders; the set makes each one handled once.
            HashSet<UnityEngine.Object> seen = new HashSet<UnityEngine.Object>();
            foreach (Collider collider in Physics.OverlapSphere(point, Units(meters), Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                if (collider == null)
                    continue;
                var zombie = collider.GetComponentInParent<MushroomZombie>();
                // Only zombies this machine owns are killed, so each is destroyed by exactly one
                // machine.
                if (zombie != null && seen.Add(zombie) && zombie.photonView != null && zombie.photonView.IsMine && zombie._currentState != MushroomZombie.State.Dead)
                {
                    zombie._currentState = MushroomZombie.State.Dead;
                    zombie.DestroyZombie();
                    continue;
                }
                var mob = collider.GetComponentInParent<Mob>();
                if (mob != null && seen.Add(mob) && mob.photonView != null && mob.photonView.IsMine)
                {
                    // The mob state property is looked up by reflection once and cached; if it is
                    // not found, mobs are left alone.
                    if (_mobState == null)
                        _mobState = AccessTools.Property(typeof(Mob), "mobState");
                    if (_mobState != null)
                        _mobState.SetValue(mob, Enum.Parse(_mobState.PropertyType, "Dead"), null);
                }
            }
        }
        private static PropertyInfo _mobState;

        private void Shade()
        {
            // The dim volume is created only once the storm has some mood.
            if (_blind == null)
            {
                if (Mood <= 0f)
                    return;
                Shutter();
            }
            int scene = SceneManager.GetActiveScene().handle;
            // On each new scene, the volume moves to the layer of the game's post-processing
            // volume so the same cameras render it.
            if (Mood > 0f && scene != _blindScene)
            {
                _blindScene = scene;
                PostHandler canon = UnityEngine.Object.FindObjectOfType<PostHandler>();
                if (canon != null && canon.volume != null)
                    _blind.gameObject.layer = canon.volume.gameObject.layer;
            }
            // Flash cuts the dimming: Mood 1 and Flash 1 give weight 1 − 0.75 = 0.25, so the flash
            // shows through.
            _blind.weight = Mood * (1f - Flash * FlashLift);
            _blind.gameObject.SetActive(Mood > 0f);
        }

        // Darker by this much while the storm is in.
        private const float DimStops = 0.6f;

        // The flash reads through the dim.
        private const float FlashLift = 0.75f;

        /// <summary>
        /// Scene handle the volume's layer was last matched for.
        /// </summary>
        private int _blindScene = int.MinValue;
        private Volume _blind;

        private void Shutter()
        {
            var go = new GameObject("FA_ThunderDim");
            // Parented to the persistent thunder object, so the volume survives scene loads with
            // it.
            go.transform.SetParent(transform, false);
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.name = "FA_ThunderDim";
            var colour = profile.Add<ColorAdjustments>(false);
            colour.postExposure.overrideState = true;
            // Full volume weight lowers exposure by 0.6; Shade scales it with Mood.
            colour.postExposure.value = -DimStops;
            PostHandler canon = UnityEngine.Object.FindObjectOfType<PostHandler>();   // Use the game's own layer.
            if (canon != null && canon.volume != null)
                go.layer = canon.volume.gameObject.layer;
            _blind = go.AddComponent<Volume>();
            _blind.isGlobal = true;
            // Priority 800 puts this global volume above lower-priority volumes, and weight 0
            // keeps it invisible until Shade raises it.
            _blind.priority = 800f;
            _blind.weight = 0f;
            _blind.sharedProfile = profile;
        }

        /// <summary>
        /// Shader property ID for the light colour set on the storm skybox.
        /// </summary>
        private static readonly int LightColor = Shader.PropertyToID("_LightColor0");

        // A cloud sky is darkened too: a copy of its material with the light colour dimmed.
        private const float CloudLight = 0.2f;

        /// <summary>
        /// _skyOriginal is the scene's skybox; _skyStorm is the tinted copy installed in its place
        /// while Mood is above zero.
        /// </summary>
        private Material _skyOriginal;
        private Material _skyStorm;

        private void LateUpdate()
        {
            Material skybox = RenderSettings.skybox;
            if (Mood <= 0f)
            {
                // When the storm has faded out, the original skybox is restored if the copy is
                // still installed, and the copy is destroyed.
                if (_skyStorm != null)
                {
                    if (skybox == _skyStorm && _skyOriginal != null)
                        RenderSettings.skybox = _skyOriginal;
                    Destroy(_skyStorm);
                    _skyStorm = null;
                    _skyOriginal = null;
                }
                return;
            }
            if (skybox == null)
                return;
            // A skybox that is neither the copy nor its source means a new sky was set; the old
            // copy is discarded.
            if (skybox != _skyStorm && skybox != _skyOriginal)
            {
                if (_skyStorm != null)
                    Destroy(_skyStorm);
                _skyStorm = null;
                _skyOriginal = null;
                // Only shaders with "Cloud" in their name are copied and tinted.
                if (skybox.shader == null || skybox.shader.name.IndexOf("Cloud", StringComparison.OrdinalIgnoreCase) < 0)
                    return;   // A plain sky has nothing to dim here, the volume still does.
                _skyOriginal = skybox;
                _skyStorm = new Material(skybox) { name = skybox.name + " (FA Thunderstorm)" };
            }
            if (_skyStorm == null)
                return;

            // Properties are copied back from the original every frame so changes to the scene's
            // sky carry into the copy.
            _skyStorm.CopyPropertiesFromMaterial(_skyOriginal);
            Light sun = RenderSettings.sun;
            Color sunlight = sun != null ? sun.color * sun.intensity : Color.white;
            // Light goes from the sun's brightest channel, clamped to 0.2–1, toward 0.2 as Mood
            // rises; a sun channel of 0.9 at Mood 0.5 gives 0.55.
            float top = Mathf.Lerp(Mathf.Clamp(Mathf.Max(sunlight.r, Mathf.Max(sunlight.g, sunlight.b)), CloudLight, 1f), CloudLight, Mood);
            _skyStorm.SetColor(LightColor, new Color(top, top, top, 1f));
            RenderSettings.skybox = _skyStorm;
        }

        /// <summary>
        /// Scene handle seen last frame, used by Update to notice a scene change.
        /// </summary>
        private int _scene = int.MinValue;

        // A blinking lightning icon while a strike is aimed at the climber.
        private float _iconUntil;
        private bool _iconMega;
        private Canvas _canvas;
        private Image _icon;
        private static readonly Color IconInk = new Color(1f, 0.92f, 0.35f, 1f);
        private static readonly Color MegaIconInk = new Color(1f, 0.22f, 0.18f, 1f);

        /// <summary>
        /// Builds the overlay canvas and icon once; nothing is created while the sprite is
        /// unavailable, so Icon tries again the next frame.
        /// </summary>
        private void Build()
        {
            Sprite sprite = FinalAscentIcons.Badge("IC_Lightning", 1f, 0f);
            if (sprite == null)
                return;                    // Try again next frame.

            var go = new GameObject("FA_ThunderIcon");
            DontDestroyOnLoad(go);
            _canvas = go.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order so the icon is drawn on top of the other overlay canvases.
            _canvas.sortingOrder = 31000;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            var node = new GameObject("Icon", typeof(RectTransform));
            node.transform.SetParent(go.transform, false);
            RectTransform rect = node.GetComponent<RectTransform>();
            rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(0f, 250f);   // Above the bottom of the screen.
            rect.sizeDelta = new Vector2(110f, 110f);
            _icon = node.AddComponent<Image>();
            _icon.sprite = sprite;
            _icon.preserveAspect = true;
            _icon.raycastTarget = false;
            _icon.color = IconInk;
            _icon.enabled = false;
        }

        private void Icon()
        {
            // The icon is never built until a warning first needs it.
            bool now = Time.time < _iconUntil;
            if (!now && _icon == null)
                return;                    // Nothing has asked for it and there is nothing to hide.
            if (_icon == null)
            {
                Build();
                if (_icon == null)
                    return;
            }

            _icon.enabled = now;
            if (!now)
                return;

            // Blinks at 9 rad/s, or 4 with photosensitivity on; the absolute sine gives 0–1.
            float cycle = Mathf.Abs(Mathf.Sin(Time.time * (Photosensitive ? 4f : 9f)));
            Color c = _iconMega ? MegaIconInk : IconInk;
            c.a = 0.45f + 0.55f * cycle;                               // Never fully transparent.
            _icon.color = c;
            // The icon pulses between 1× and 1.1× size in step with the blink.
            float size = 1f + 0.1f * cycle;
            _icon.rectTransform.localScale = new Vector3(size, size, 1f);
        }

        public FinalAscentThunder()
        {
        }

        /// <summary>
        /// A pending aimed strike: the target, when the warning started, the locked landing point,
        /// whether it is locked yet, and whether it is mega.
        /// </summary>
        private sealed class Aim
        {
            internal Character Target;
            internal float Start;
            internal Vector3 Point;
            internal bool Taken;
            internal bool Mega;
        }
    }
}
