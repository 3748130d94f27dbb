/*
 * Runs a spore weather effect. While the cloud's sky is fully up, the local character gains spore
 * status on a timed beat. When the cloud is switched off in the scene it rose in, the master
 * client spawns networked mushroom zombies behind the group and later turns them to skeletons,
 * either when their lifetime ends or when a campfire is lit. Run(true) creates a persistent host,
 * records the scene and resets the beat. Run(false) sets Holding and starts Settle. Harmony
 * patches fade a shared Lift value, tint the sky and fog by it, and bury endless zombies on
 * campfire lighting.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// One instance lives on a DontDestroyOnLoad host made by Run, and it drives the per-frame
    /// spore beat and the zombie coroutines. Most other state is static, so it is shared with the
    /// static Bury, Expire and Harmony entry points.
    /// </summary>
    internal sealed class FinalAscentSporeCloud : MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";

        // The defaults for one beat of the cloud. The config may override them, and it is read
        // again on every beat.
        private const float Step = 0.025f;
        private const float EveryNormal = 2.5f;
        private const float EveryExtreme = 2f;
        private const float EveryImpossible = 1.25f;
        private const float Crouch = 0.5f;
        private const float LookDown = 0.25f;
        private const float RelaxedCap = 0.4f;
        private const string Key = "spores";

        private const float Downward = -0.35f;

        /// <summary>
        /// Returns the seconds per beat: the config value or the level default, divided by (1 -
        /// lower). Crouching and looking down therefore lengthen the interval. At the normal level,
        /// crouching alone gives 2.5 / 0.5 = 5 s, and crouching while looking down gives 2.5 / 0.25
        /// = 10 s. With the defaults, lower is at most 0.75, so the divisor stays positive.
        /// </summary>
        private static float Every(bool crouched, bool lookingDown)
        {
            float every = FinalAscentWeatherApi.F(Key, "every",
                FinalAscentWeatherApi.Impossible(Key) ? EveryImpossible : FinalAscentWeatherApi.Extreme(Key) ? EveryExtreme : EveryNormal);
            float lower = (crouched ? Crouch : 0f) + (lookingDown ? LookDown : 0f);
            return every / (1f - lower);
        }

        /// <summary>
        /// Read from the config on every access, so a changed "amount" applies on the next beat and
        /// in the log line.
        /// </summary>
        private static float StepNow
        {
            get { return FinalAscentWeatherApi.F(Key, "amount", Step); }
        }

        private static FinalAscentSporeCloud _instance;
        /// <summary>
        /// A prefab found among loaded objects, cached for the rest of the session.
        /// </summary>
        private static GameObject _seed;
        /// <summary>
        /// A prefab loaded by name from Resources, used only when the weather API owned the key at
        /// rise.
        /// </summary>
        private static GameObject _stocked;
        private const string SeedName = "MushroomZombie";
        /// <summary>
        /// Keeps the missing-prefab warning to a single log line; it is never reset.
        /// </summary>
        private static bool _toldMissing;
        private static bool _upApi;
        private static bool _up;
        /// <summary>
        /// Scene handle recorded at rise, compared on dispersal; -1 means no rise has happened yet.
        /// </summary>
        private static int _upScene = -1;
        /// <summary>
        /// Scene whose zombies the _mortal and _endless books describe; Expire empties both when
        /// the active scene changes.
        /// </summary>
        private static int _bookScene = -1;
        /// <summary>
        /// Fraction of a beat gathered so far, 0 up to just under 1 between beats.
        /// </summary>
        private float _beat;
        private bool _told;

        /// <summary>
        /// Run(true) can be called repeatedly; each call restarts the beat and the one-time log.
        /// Run(false) acts only once per rise because _up is cleared before anything else. It also
        /// does nothing if no instance was ever created.
        /// </summary>
        internal static void Run(bool on)
        {
            if (on && _instance == null)
            {
                // The host is named with the same string that marks raised zombies.
                GameObject host = new GameObject(RaisedMark);
                Object.DontDestroyOnLoad(host);
                _instance = host.AddComponent<FinalAscentSporeCloud>();
                // FinalAscentSporeVisual.Install runs only when the host is first created.
                FinalAscentSporeVisual.Install();
            }
            if (_instance == null)
            {
                return;
            }

            if (on)
            {
                _up = true;
                _upScene = (int)UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
                // Remembered here so Sleeper knows later whether it may fall back to
                // Resources.Load.
                _upApi = FinalAscentWeatherApi.Owns(Key);
                _instance._beat = 0f;
                _instance._told = false;
                FinalAscentSporeSky.Holding = false;
                Plugin.Log.LogInfo(Tag + " Spore Cloud level " + FinalAscentWeatherApi.Level(Key)
                    + ": " + Describe() + ".");
                return;
            }

            if (!_up)
            {
                return;
            }
            _up = false;

            // Nothing rises when the cloud disperses outside play or outside the scene it rose in.
            if (!FinalAscentPlace.InPlay() || UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle
                    != (UnityEngine.SceneManagement.SceneHandle)_upScene)
            {
                Plugin.Log.LogInfo(Tag + " Spore Cloud disperses outside the scene it rose in - nothing rises.");
                return;
            }
            // Holding keeps the sky up after Wanted drops, so the zombies rise under a full sky;
            // Settle clears it.
            FinalAscentSporeSky.Holding = true;
            _instance.StartCoroutine(_instance.Settle());
        }

        private void Update()
        {
            // Runs before the sky check, so zombie lifetimes are enforced even when no cloud is
            // up.
            Expire();
            // Spores only settle while the cloud's sky is fully up. This is a local effect, so it
            // runs on every client.
            if (!FinalAscentSporeSky.Wanted || !FinalAscentSporeSky.Full)
            {
                return;
            }

            Character who = Character.localCharacter;
            // The refs test compares the reference directly rather than through any overloaded
            // equality operator.
            if (who == null || who.data == null || (object)who.refs == null
                || who.refs.afflictions == null || who.data.dead)
            {
                return;
            }

            if (FinalAscentWeatherApi.Spares(who, Key))
            {
                return;
            }

            // Each frame adds the frame's share of a beat. At 60 fps and 2.5 s per beat, a frame
            // adds about 0.0067, reaching 1 after roughly 150 frames. Subtracting 1 keeps the
            // overshoot, but at most one step is applied per frame even after a long hitch.
            _beat += Time.deltaTime / Every(Crouched(who), LookingDown(who));
            if (_beat < 1f)
            {
                return;
            }
            _beat -= 1f;

            // At the relaxed level the spores stop once they reach the cap.
            if (FinalAscentWeatherApi.Relaxed(Key)
                    && who.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Spores) >= RelaxedCap)
            {
                return;
            }

            FinalAscentWeatherApi.AddStatus(Key, who.refs.afflictions, CharacterAfflictions.STATUSTYPE.Spores, StepNow);

            // _told is reset in Run(true), so this reports the current rates once per rise.
            if (!_told)
            {
                _told = true;
                Plugin.Log.LogInfo(Tag + " Spore Cloud: " + (StepNow * 100f).ToString("0.#")
                    + " spores every " + Every(false, false).ToString("0.##")
                    + " s, " + "crouched and looking down every "
                    + Every(true, true).ToString("0.##") + " s.");
            }
        }

        internal static bool Crouched(Character who)
        {
            return who != null && who.data != null && who.data.isCrouching;
        }

        internal static bool LookingDown(Character who)
        {
            // Compares only the vertical component of the look direction against -0.35.
            return who != null && who.data != null && who.data.lookDirection.y <= Downward;
        }

        // How long, in seconds, a raised zombie chases the player nearest to it.
        private const float Hold = 40f;

        /// <summary>
        /// StartCoroutine runs Condense synchronously on the frame of dispersal. After Linger
        /// seconds Holding drops, and the sky fades out through the Prefix in FinalAscentSporeSky.
        /// </summary>
        private IEnumerator Settle()
        {
            Condense();
            yield return new WaitForSeconds(Linger);
            FinalAscentSporeSky.Holding = false;
        }

        /// <summary>
        /// Decided in order: harmless gives none, a configured count is clamped to at least 0,
        /// extreme and impossible give Manifold, and otherwise a single roll decides. At the normal
        /// level, odds below 0.1 give 3, below 0.6 give 2, and the rest give 1, which is 10/50/40
        /// %. At the relaxed level, odds below 0.4 give 1 and otherwise 2.
        /// </summary>
        private static int ManyNow()
        {
            if (FinalAscentWeatherApi.Harmless(Key))
            {
                return 0;
            }
            // A count set in the config wins over the roll.
            if (FinalAscentWeatherApi.Has(Key, "zombies"))
            {
                return Mathf.Max(0, FinalAscentWeatherApi.I(Key, "zombies", 0));
            }
            if (FinalAscentWeatherApi.Extreme(Key) || FinalAscentWeatherApi.Impossible(Key))
            {
                return Manifold;
            }
            float odds = Random.value;
            if (FinalAscentWeatherApi.Relaxed(Key))
            {
                return odds < OneOddsRelaxed ? 1 : 2;
            }
            return odds < ThreeOdds ? 3 : odds < ThreeOdds + TwoOdds ? 2 : 1;
        }

        // Extreme and Impossible always raise this many.
        private const int Manifold = 3;
        private const float ThreeOdds = 0.1f;
        private const float TwoOdds = 0.5f;
        // At the relaxed level, the chance that only one zombie rises.
        private const float OneOddsRelaxed = 0.4f;

        // What a dispersal raises at the current level, for the log.
        private static string Describe()
        {
            if (FinalAscentWeatherApi.Impossible(Key))
            {
                return "on dispersing always " + Manifold + " mushroom zombies, endless until the "
                     + "next campfire";
            }
            if (FinalAscentWeatherApi.Extreme(Key))
            {
                return "on dispersing always " + Manifold + " mushroom zombies";
            }
            if (FinalAscentWeatherApi.Relaxed(Key))
            {
                return "on dispersing 1-2 mushroom zombies ("
                    + (OneOddsRelaxed * 100f).ToString("0") + "/" + ((1f - OneOddsRelaxed) * 100f).ToString("0") + " %)";
            }
            return "on dispersing 1-3 mushroom zombies ("
                + ((1f - ThreeOdds - TwoOdds) * 100f).ToString("0") + "/"
                + (TwoOdds * 100f).ToString("0") + "/" + (ThreeOdds * 100f).ToString("0") + " %)";
        }

        // No zombie rises closer than this to any living player.
        private const float Spare = 10f;
        // How far from the group's centre a zombie may rise.
        private const float Nearest = 15f;
        private const float Furthest = 25f;
        // The width of the arc behind the group that FinalAscentFloorSpot searches.
        private const float Arc = 65f;
        /// <summary>
        /// Under the first search rule, a spot must lie at least this far below the group's centre.
        /// </summary>
        private const float Below = 3f;
        /// <summary>
        /// Attempts per search rule, so one zombie can cost up to 36 floor searches.
        /// </summary>
        private const int Tries = 12;
        /// <summary>
        /// Names the rule that placed the most recent zombie; the dispersal log shows only the last
        /// one.
        /// </summary>
        private static string _how = "";
        // The instantiation data that marks a zombie as raised by the cloud.
        internal const string RaisedMark = "FA_SporeCloud";

        /// <summary>
        /// Only the master client spawns, because PhotonNetwork.Instantiate creates the object for
        /// every client. The centre and the direction are computed once. Each zombie is then placed
        /// independently, and a zombie whose spot search fails is skipped. Zombies already raised
        /// are not counted by Crowded, so two can land near each other.
        /// </summary>
        private void Condense()
        {
            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }

            GameObject prefab = Sleeper();
            if (prefab == null)
            {
                return;
            }

            List<Character> all = Living();
            if (all.Count == 0)
            {
                return;
            }

            Vector3 centre = Middle(all);
            Vector3 away = Behind(all, centre);
            int many = ManyNow();
            bool endless = FinalAscentWeatherApi.Impossible(Key);
            int raised = 0;
            for (int i = 0; i < many; i++)
            {
                Vector3 spot;
                if (!Spot(centre, away, all, out spot))
                {
                    continue;
                }
                if (Raise(prefab, spot, Nearestest(spot, all), endless) != null)
                {
                    raised++;
                    // Reports each zombie that actually rose to the weather API.
                    FinalAscentWeatherApi.Deed(Key, 201, 1f);
                }
            }

            Plugin.Log.LogInfo(Tag + " Spore Cloud disperses: " + many + " rolled, " + raised
                + " mushroom zombies rose behind the group (" + _how + "). "
                + (endless ? "They stay until the next campfire burns." : "They stay and live their own time."));
        }

        // How long the sky holds after the cloud has dispersed.
        private const float Linger = 2f;

        // The lifetime given to zombies that stay until the next campfire.
        private const float Forever = 1e9f;
        private const float NightmareSpeed = 1.5f;
        /// <summary>
        /// View ids of zombies with the Forever lifetime, emptied by Bury or on a scene change.
        /// </summary>
        private static readonly List<int> _endless = new List<int>();

        // Zombies raised with a normal lifetime, keyed by view id, with the time they turn to bones.
        private static readonly Dictionary<int, float> _mortal = new Dictionary<int, float>();

        // A lit campfire turns every endless zombie to bones.
        internal static void Bury()
        {
            if (_endless.Count == 0)
            {
                return;
            }
            if (!PhotonNetwork.IsMasterClient)
            {
                _endless.Clear();
                return;
            }
            int revived = 0;
            foreach (int id in _endless)
            {
                if (Release(id))
                {
                    revived++;
                }
            }
            Plugin.Log.LogInfo(Tag + " Campfire burns - " + _endless.Count + " endless mushroom zombies: " + revived
                + " to bones, " + (_endless.Count - revived) + " were already gone.");
            _endless.Clear();
        }

        /// <summary>
        /// Runs every frame from Update. The books are tied to the scene they were filled in, and
        /// the active scene handle resets them. Expired ids are gathered first and removed
        /// afterwards, because a Dictionary cannot be changed while it is being enumerated. The
        /// list is allocated only when something has expired.
        /// </summary>
        private static void Expire()
        {
            int scene = (int)UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
            if (scene != _bookScene)
            {
                _bookScene = scene;
                _mortal.Clear();
                _endless.Clear();
            }
            if (_mortal.Count == 0)
            {
                return;
            }
            if (!PhotonNetwork.IsMasterClient)
            {
                _mortal.Clear();
                return;
            }

            List<int> spent = null;
            foreach (KeyValuePair<int, float> entry in _mortal)
            {
                if (Time.time >= entry.Value)
                {
                    if (spent == null)
                    {
                        spent = new List<int>();
                    }
                    spent.Add(entry.Key);
                }
            }
            if (spent == null)
            {
                return;
            }

            foreach (int id in spent)
            {
                _mortal.Remove(id);
                if (Release(id))
                {
                    Plugin.Log.LogInfo(Tag + " Mushroom zombie from the Spore Cloud has lived its time - to bones.");
                }
            }
        }

        /// <summary>
        /// Searches children including inactive ones. It returns false when the view, the zombie,
        /// the body or its data is missing, or when the zombie is already Dead. Otherwise it marks
        /// the zombie Dead and shows the body as a skeleton.
        /// </summary>
        private static bool Release(int id)
        {
            PhotonView view = PhotonView.Find(id);
            MushroomZombie zombie = view != null ? view.GetComponentInChildren<MushroomZombie>(true) : null;
            Character body = view != null ? view.GetComponentInChildren<Character>(true) : null;
            if (zombie == null || body == null || body.data == null || zombie.currentState == MushroomZombie.State.Dead)
            {
                return false;
            }
            zombie.currentState = MushroomZombie.State.Dead;
            body.data.SetSkeleton(true);
            return true;
        }

        /// <summary>
        /// The mean of the living players' centres; Max(1, …) avoids dividing by zero on an empty
        /// list.
        /// </summary>
        private static Vector3 Middle(List<Character> all)
        {
            Vector3 sum = Vector3.zero;
            for (int i = 0; i < all.Count; i++)
            {
                sum += all[i].Center;
            }
            return sum / Mathf.Max(1, all.Count);
        }

        // Away from the highest player: the group climbs toward her, so the cloud spreads
        // behind the group.
        private static Vector3 Behind(List<Character> all, Vector3 hub)
        {
            Character highest = null;
            for (int i = 0; i < all.Count; i++)
            {
                if (highest == null || all[i].Center.y > highest.Center.y)
                {
                    highest = all[i];
                }
            }
            if (highest == null)
            {
                return Vector3.zero;
            }
            Vector3 back = hub - highest.Center;
            back.y = 0f;
            return back.sqrMagnitude > 1f ? back.normalized : Vector3.zero;
        }

        // The search first wants a spot behind the group and lower than its centre, then only
        // behind it, and last anywhere in the ring.
        private static bool Spot(Vector3 hub, Vector3 back, List<Character> all, out Vector3 where)
        {
            for (int rule = 0; rule < 3; rule++)
            {
                Vector3 from = rule < 2 ? back : Vector3.zero;
                bool level = rule == 0;
                for (int i = 0; i < Tries; i++)
                {
                    if (!FinalAscentFloorSpot.Toward(hub, from, Arc, Nearest, Furthest, 1, out where))
                    {
                        continue;
                    }
                    if (level && where.y > hub.y - Below)
                    {
                        continue;
                    }
                    if (Crowded(where, all))
                    {
                        continue;
                    }
                    _how = rule == 0 ? "behind and lower" : rule == 1 ? "behind, but not lower" : "anywhere in the ring";
                    return true;
                }
            }
            where = hub;
            _how = "no spot found";
            return false;
        }

        /// <summary>
        /// Picks the living player closest to the spawn spot as the chase target. It returns null
        /// when the list holds no non-null character.
        /// </summary>
        private static Character Nearestest(Vector3 where, List<Character> all)
        {
            Character hit = null;
            float least = float.MaxValue;
            for (int i = 0; i < all.Count; i++)
            {
                Character who = all[i];
                if (who == null)
                {
                    continue;
                }
                float gap = Vector3.Distance(who.Center, where);
                if (gap < least)
                {
                    least = gap;
                    hit = who;
                }
            }
            return hit;
        }

        private static bool Crowded(Vector3 where, List<Character> all)
        {
            for (int i = 0; i < all.Count; i++)
            {
                Character who = all[i];
                if (who != null && Vector3.Distance(who.Center, where) < Spare)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Keeps only players that exist, have data and are not dead; the result is a new list each
        /// call.
        /// </summary>
        private static List<Character> Living()
        {
            List<Character> all = PlayerHandler.GetAllPlayerCharacters();
            List<Character> living = new List<Character>();
            for (int i = 0; i < all.Count; i++)
            {
                Character who = all[i];
                if (who != null && who.data != null && !who.data.dead)
                {
                    living.Add(who);
                }
            }
            return living;
        }

        /// <summary>
        /// First looks among all loaded MushroomZombie objects for one whose GameObject belongs to
        /// no valid scene, so it is an asset rather than a scene instance. That one is cached. The
        /// Resources fallback is tried only when _upApi is set. The name returned is later passed
        /// to PhotonNetwork.Instantiate, so it must be loadable by that name.
        /// </summary>
        private static GameObject Sleeper()
        {
            if (_seed != null)
            {
                return _seed;
            }
            MushroomZombie[] live = Resources.FindObjectsOfTypeAll<MushroomZombie>();
            for (int i = 0; i < live.Length; i++)
            {
                MushroomZombie zombie = live[i];
                if (zombie == null)
                {
                    continue;
                }
                GameObject candidate = zombie.gameObject;
                if (!candidate.scene.IsValid())
                {
                    _seed = candidate;
                    Plugin.Log.LogInfo(Tag + " Spore Cloud: zombie prefab '" + _seed.name + "' found.");
                    return _seed;
                }
            }
            if (_upApi)
            {
                if (_stocked == null)
                {
                    GameObject candidate = Resources.Load<GameObject>(SeedName);
                    if (candidate != null && candidate.GetComponentInChildren<MushroomZombie>(true) != null)
                    {
                        _stocked = candidate;
                        Plugin.Log.LogInfo(Tag + " Spore Cloud: zombie prefab '" + _stocked.name + "' loaded from Resources.");
                    }
                }
                if (_stocked != null)
                {
                    return _stocked;
                }
            }
            if (!_toldMissing)
            {
                _toldMissing = true;
                Plugin.Log.LogWarning(Tag + " Spore Cloud: no zombie prefab found - it disperses without leaving anything behind.");
            }
            return null;
        }

        /// <summary>
        /// True only when the first instantiation datum is exactly RaisedMark, as set by Raise.
        /// </summary>
        internal static bool Raised(PhotonView view)
        {
            object[] data = view != null ? (object[])view.InstantiationData : null;
            return data != null && data.Length > 0 && (data[0] as string) == RaisedMark;
        }

        /// <summary>
        /// Spawns with a random yaw, group 0, and RaisedMark as instantiation data. A null result
        /// or any exception is logged and returns null, so Condense goes on with the next zombie.
        /// The Rise coroutine runs on this host.
        /// </summary>
        private GameObject Raise(GameObject seed, Vector3 where, Character after, bool endless)
        {
            try
            {
                GameObject created = PhotonNetwork.Instantiate(seed.name, where,
                    Quaternion.Euler(0f, Random.value * 360f, 0f), 0, new object[] { RaisedMark });
                if (created == null)
                {
                    Plugin.Log.LogWarning(Tag + " Spore Cloud: '" + seed.name + "' could not be placed.");
                    return null;
                }
                StartCoroutine(Rise(created, after, endless));
                return created;
            }
            catch (System.Exception error)
            {
                Plugin.Log.LogWarning(Tag + " Spore Cloud: '" + seed.name + "' cannot be networked ("
                    + error.GetType().Name + ").");
                return null;
            }
        }

        /// <summary>
        /// An endless zombie gets the Forever lifetime and is booked for Bury. Any other zombie is
        /// booked in _mortal to expire after its wake-up time plus its lifetime. For example, with
        /// a 2 s wake and a 60 s lifetime it turns to bones 62 s after spawning. The target RPC
        /// goes to all clients with Hold as the chase time.
        /// </summary>
        private IEnumerator Rise(GameObject born, Character after, bool endless)
        {
            MushroomZombie zombie = born.GetComponentInChildren<MushroomZombie>(true);
            PhotonView view = born.GetComponentInChildren<PhotonView>(true);
            if (zombie == null || view == null)
            {
                yield break;
            }
            if (endless)
            {
                zombie.lifetime = Forever;
                _endless.Add(view.ViewID);
            }
            else
            {
                _mortal[view.ViewID] = Time.time + zombie.initialWakeUpTime + zombie.lifetime;
            }
            zombie.currentState = MushroomZombie.State.StandingUp;
            if (after != null && after.photonView != null)
            {
                view.RPC("RPCA_SetCurrentTarget", RpcTarget.All, after.photonView.ViewID, Hold);
            }
            // Waits half a second past the wake-up time. The zombie may have been destroyed
            // meanwhile, which the following null check catches.
            yield return new WaitForSeconds(zombie.initialWakeUpTime + 0.5f);
            if (zombie == null)
            {
                yield break;
            }
            Character fresh = born.GetComponentInChildren<Character>(true);
            if (fresh != null && fresh.data != null)
            {
                fresh.data.passedOut = false;
            }
            // At the Nightmare level the raised zombies move faster.
            if (FinalAscentWeatherApi.Nightmare(Key) && fresh != null && fresh.refs != null
                && fresh.refs.movement != null)
            {
                // Multiplies the current modifier; this runs once per zombie.
                fresh.refs.movement.movementModifier *= NightmareSpeed;
            }
            zombie.currentState = MushroomZombie.State.Chasing;
        }
    }

    /// <summary>
    /// Runs after the game's Light_Rpc on every client that executes it. Campfires for which
    /// FinalAscentRestGrill.Is returns true are skipped; for the rest, Bury acts only on the master
    /// client.
    /// </summary>
    [HarmonyPatch(typeof(Campfire), "Light_Rpc")]
    internal static class FinalAscentSporeCampfire
    {
        private static void Postfix(Campfire __instance)
        {
            if (!FinalAscentRestGrill.Is(__instance))
            {
                FinalAscentSporeCloud.Bury();
            }
        }
    }

    [HarmonyPatch(typeof(DayNightManager), "UpdateCycle")]
    internal static class FinalAscentSporeSky
    {
        // How long the sky takes to settle either way, in seconds.
        private const float FadeSeconds = 4f;
        /// <summary>
        /// Wanted and Holding each ask for the sky. Lift is the 0..1 blend that the patches, the
        /// visual and Update read.
        /// </summary>
        internal static bool Wanted;
        internal static float Lift;
        internal static bool Holding;
        // The fog value is scaled down to this share when the sky is fully up.
        internal const float Thick = 0.22f;
        // How much of the measured daylight the cloud's sky keeps.
        private const float Gloom = 0.68f;

        /// <summary>
        /// MoveTowards lands exactly on 1, so this becomes true once the fade-in completes.
        /// </summary>
        internal static bool Full
        {
            get { return Lift >= 1f; }
        }

        /// <summary>
        /// A weighted brightness of a colour using the 0.299/0.587/0.114 luma weights.
        /// </summary>
        private static float Lum(Color c)
        {
            return c.r * 0.299f + c.g * 0.587f + c.b * 0.114f;
        }

        private static Color Dim(Color c, float by)
        {
            return new Color(c.r * by, c.g * by, c.b * by, c.a);
        }

        /// <summary>
        /// Moves Lift toward its target by deltaTime / FadeSeconds per call, so a full fade takes 4
        /// s of accumulated frame time.
        /// </summary>
        private static void Prefix()
        {
            bool up = Wanted || Holding;
            Lift = Mathf.MoveTowards(Lift, up ? 1f : 0f, Time.deltaTime / FadeSeconds);
        }

        /// <summary>
        /// Measures how bright the game's own bottom sky colour is relative to SkyLow, clamped to
        /// 0..1 and scaled by Gloom. The three sky colours and the sun and moon lights are then
        /// blended toward the dimmed tint by Lift. If the game's colour has half the reference
        /// brightness, Daylight is 0.5 × 0.68 = 0.34.
        /// </summary>
        private static void Postfix(DayNightManager __instance)
        {
            if (Lift <= 0f)
            {
                return;
            }
            Color low = Shader.GetGlobalColor(LowKey);
            float reference = Lum(SkyLow);
            // A near-black reference would divide by almost zero, so full daylight is assumed
            // instead.
            Daylight = (reference > 0.0001f ? Mathf.Clamp01(Lum(low) / reference) : 1f) * Gloom;
            Shader.SetGlobalColor(TopKey, Color.Lerp(Shader.GetGlobalColor(TopKey), Dim(SkyHigh, Daylight), Lift));
            Shader.SetGlobalColor(MidKey, Color.Lerp(Shader.GetGlobalColor(MidKey), Dim(SkyMid, Daylight), Lift));
            Shader.SetGlobalColor(LowKey, Color.Lerp(low, Dim(SkyLow, Daylight), Lift));
            Color glow = Dim(Glow, Daylight);
            if (__instance.sun != null)
            {
                __instance.sun.color = Color.Lerp(__instance.sun.color, glow, Lift);
            }
            if (__instance.moon != null)
            {
                __instance.moon.color = Color.Lerp(__instance.moon.color, glow, Lift);
            }
        }

        private static readonly Color SkyHigh = new Color(0.3f, 0.1f, 0.09f, 1f);
        private static readonly Color SkyMid = new Color(0.44f, 0.15f, 0.13f, 1f);
        private static readonly Color SkyLow = new Color(0.55f, 0.22f, 0.18f, 1f);
        private static readonly Color Glow = new Color(0.95f, 0.62f, 0.52f, 1f);
        private static readonly int TopKey = Shader.PropertyToID("SkyTopColor");
        private static readonly int MidKey = Shader.PropertyToID("SkyMidColor");
        private static readonly int LowKey = Shader.PropertyToID("SkyBottomColor");
        private static float Daylight = 1f;
    }

    [HarmonyPatch(typeof(AmbienceManager), "Update")]
    internal static class FinalAscentSporeSight
    {
        private static void Postfix()
        {
            float lift = FinalAscentSporeSky.Lift;
            if (lift <= 0f)
            {
                return;
            }
            float fog = Shader.GetGlobalFloat(FogKey);
            // Blends the fog toward Thick of the value already set, which at Lift 1 leaves 22 % of
            // it.
            Shader.SetGlobalFloat(FogKey, Mathf.Lerp(fog, fog * FinalAscentSporeSky.Thick, lift));
        }

        private static readonly int FogKey = Shader.PropertyToID("MAXFOG");
    }

    /// <summary>
    /// Installs the spore particle recipe through FinalAscentCloudWork. The previous result is
    /// passed back in, and the stored result is replaced each time Install is called.
    /// </summary>
    internal static class FinalAscentSporeVisual
    {
        private static FinalAscentCloudWork _work;

        internal static void Install()
        {
            _work = FinalAscentCloudWork.Install(_work, How);
        }

        /// <summary>
        /// Thickness reads Lift, so the particles follow the same fade as the sky.
        /// </summary>
        private static readonly FinalAscentCloudWork.Recipe How = new FinalAscentCloudWork.Recipe
        {
            Handle = "FA_Spores",
            Label = "Sporenwerk",
            Around = 26f,
            FullRate = 430f,
            Lifetime = 5f,
            Smallest = 3f,
            Biggest = 10f,
            Seed = new Color(0.8155f, 1f, 0.051f, 1f),
            Recolor = new Color(1f, 0f, 0.1648f, 0.502f),
            Density = 0.85f,
            Thickness = () => FinalAscentSporeSky.Lift
        };
    }
}
