using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    /// <summary>Spore Cloud: while the cloud stands, the local player takes spores on a beat that crouching and looking down
    /// slow down. When it disperses, the host raises mushroom zombies near the group on solid ground.</summary>
    internal sealed class FinalAscentSporeCloud : MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";

        // ---- Sickness ----
        private const float Step = 0.025f;
        private const float EveryNormal = 2.5f;
        private const float EveryExtreme = 2f;
        private const float EveryImpossible = 1.25f;
        private const float Crouch = 0.5f;
        private const float LookDown = 0.25f;
        private const float RelaxedCap = 0.4f;
        internal const string Key = "spores";

        // ---- mushroom zombies ----
        private const float Downward = -0.35f;           // look direction y at or below this is looking down
        private const float Nearest = 15f;
        private const float Furthest = 25f;
        private const float Arc = 65f;
        private const float Below = 3f;                  // height difference to the group the first pass demands
        private const float Spare = 10f;                 // keep-off around each player
        private const int Tries = 12;                    // tries per pass
        private const float Linger = 2f;                 // seconds the sky holds after the dispersing
        private const float ThreeOdds = 0.1f;            // chance of three
        private const float TwoOdds = 0.5f;              // chance of two
        private const float OneOddsRelaxed = 0.4f;       // relaxed: chance of one
        private const int AlwaysHarsh = 3;               // extreme and impossible levels
        private const float Forever = 1e9f;              // lifetime of zombies that wait for a campfire or belong to the bloom
        private static FinalAscentSporeCloud _instance;
        private static GameObject _seed;                 // zombie prefab
        private const string SeedName = "MushroomZombie";
        private static GameObject _stocked;              // prefab loaded from Resources
        private static bool _toldMissing;
        private static bool _upApi;                      // the weather API owned the level when the cloud rose
        private static bool _up;                         // a cloud is up
        private static bool _hushed;                     // a campfire ended it - nothing rises
        private static bool _upExtreme;                  // risen as an extreme run - nothing rises on its end
        private const float BloomClear = 4f;             // seconds after which an extreme cloud thins
        private static float _upAt;                      // Time.time when the cloud rose
        private static bool _orphans;                    // bloom zombies still to sweep
        private float _beat;                             // progress towards the next dose
        private bool _told;                               // one log line per rise
        private static readonly List<int> _endless = new List<int>(); // view ids that last until the next campfire
        private const float Hold = 40f;                  // seconds a raised zombie keeps its first target
        internal const string RaisedMark = "FA_SporeCloud";
        internal const string BloomMark = "FA_SporeBloom";
        private static readonly Dictionary<int, float> _mortal = new Dictionary<int, float>(); // view ids and their time of death
        private static int _upScene = -1;                // scene the cloud rose in
        private static int _bookScene = -1;              // scene the bookkeeping belongs to
        private static string _how = "";                 // where the last spot was found
        private const float NightmareSpeed = 1.5f;       // movement factor on Nightmare

        internal static void Hush()
        {
            _hushed = true;
        }

        internal static void Unhush()
        {
            _hushed = false;
        }

        /// <summary>Cloud rises (on) or disperses (off). A campfire that hushed it, an extreme run or a changed scene
        /// raise nothing on the dispersing.</summary>
        internal static void Run(bool on)
        {
            // Made once, then kept across scenes. From then on Update runs Expire every frame,
            // with or without a cloud.
            if (on && _instance == null)
            {
                var go = new GameObject(RaisedMark);
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<FinalAscentSporeCloud>();
                FinalAscentSporeVisual.Install();
            }
            if (_instance == null) return;
            if (on)
            {
                _up = true;
                _hushed = false;
                _upScene = (int)SceneManager.GetActiveScene().handle;
                // Read at the rise and used at the dispersal. If the API did not own the level,
                // only a prefab already in memory is used, not the Resources one.
                _upApi = FinalAscentWeatherApi.Owns(Key);
                _upExtreme = FinalAscentWeather.RunsExtreme(Key);
                _upAt = Time.time;
                FinalAscentSporeBloom.Install();
                // Each rise starts its beat from zero, so no leftover progress doses early.
                _instance._beat = 0f;
                _instance._told = false;
                FinalAscentSporeSky.Holding = false;
                Plugin.Log.LogInfo($"{Tag} Spore Cloud level {FinalAscentWeatherApi.Level(Key)}: {Describe()}.");
                return;
            }

            // A dispersal without a standing cloud, or a repeated one, does nothing.
            if (!_up) return;
            _up = false;
            // The flag is read before it is cleared, so the next rise starts without it.
            bool extreme = _upExtreme;
            _upExtreme = false;
            // A hush counts for this dispersal only and is cleared either way. A new rise also
            // clears it.
            if (_hushed)
            {
                _hushed = false;
                Plugin.Log.LogInfo($"{Tag} Spore Cloud ends at a campfire - no mushroom zombies rise.");
                return;
            }

            if (extreme)
            {
                Plugin.Log.LogInfo($"{Tag} Spore Bloom ends - no new mushroom zombies rise, the bloom's own fall.");
                return;
            }

            // The cloud rose in one scene and must disperse in that same scene. Zombies are never
            // raised into a level the group has left.
            if (!FinalAscentPlace.InPlay() || SceneManager.GetActiveScene().handle != (SceneHandle)_upScene)
            {
                Plugin.Log.LogInfo($"{Tag} Spore Cloud disperses outside the scene it rose in - nothing rises.");
                return;
            }

            // Holding keeps the sky wanted through the rising. Settle releases it after Linger.
            FinalAscentSporeSky.Holding = true;    // the sky stays full while the zombies rise
            _instance.StartCoroutine(_instance.Settle());
        }

        private void Update()
        {
            Expire();
            // Doses only run once the sky is fully lifted. After a rise, Lift needs the 4 s fade
            // to reach 1 before the first dose can come.
            if (!FinalAscentSporeSky.Wanted || !FinalAscentSporeSky.Full) return;
            var me = Character.localCharacter;
            if (me == null || me.data == null || me.refs == null || me.refs.afflictions == null || me.data.dead) return;
            if (FinalAscentWeatherApi.Spares(me, Key)) return;

            // Each frame adds a fraction of a dose. At the normal 2.5 s interval, 0.016 s of frame
            // adds 0.0064, so one dose lands about every 156 frames at 60 fps.
            _beat += Time.deltaTime / Every(Crouched(me), LookingDown(me));
            if (_beat < 1f) return;
            // Subtracting keeps the overshoot so the average rate holds. At most one dose is given
            // per frame, even after a long frame.
            _beat -= 1f;
            Dose(me);
        }

        /// <summary>One dose onto this player while the cloud is full. False when nothing was given.</summary>
        internal static bool Breath(Character me)
        {
            if (_instance == null || !FinalAscentSporeSky.Wanted || !FinalAscentSporeSky.Full
                || me == null || me.data == null || me.refs == null || me.refs.afflictions == null
                || me.data.dead || FinalAscentWeatherApi.Spares(me, Key)) return false;
            return _instance.Dose(me);
        }

        private bool Dose(Character me)
        {
            // Relaxed runs stop dosing at 0.4 spores. The last dose can pass the cap by up to one
            // step, for example 0.39 + 0.025 = 0.415.
            if (FinalAscentWeatherApi.Relaxed(Key)
                && me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Spores) >= RelaxedCap)
            {
                return false;
            }
            FinalAscentWeatherApi.AddStatus(Key, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Spores, StepNow);
            if (!_told)
            {
                _told = true;
                // Logs the base interval and the fully stretched one, once per rise.
                Plugin.Log.LogInfo($"{Tag} Spore Cloud: {StepNow * 100f:0.#} spores every {Every(false, false):0.##} s, "
                                   + $"crouched and looking down every {Every(true, true):0.##} s.");
            }
            return true;
        }

        // ---- state ----

        internal static bool Crouched(Character who)
        {
            return who != null && who.data != null && who.data.isCrouching;
        }

        internal static bool LookingDown(Character who)
        {
            return who != null && who.data != null && who.data.lookDirection.y <= Downward;
        }

        /// <summary>Seconds between doses; crouching and looking down each stretch it.</summary>
        private static float Every(bool crouched, bool lookingDown)
        {
            float e = FinalAscentWeatherApi.F(Key, "every",
                FinalAscentWeatherApi.Impossible(Key) ? EveryImpossible : FinalAscentWeatherApi.Extreme(Key) ? EveryExtreme : EveryNormal);
            float acceleration = (crouched ? Crouch : 0f) + (lookingDown ? LookDown : 0f);
            // Crouch 0.5 and LookDown 0.25 add up, and the interval is divided by what is left. At
            // 2.5 s: crouched 5 s, looking down 3.33 s, both 10 s. The sum must stay below 1, or
            // the division gives infinity or a negative interval.
            return e / (1f - acceleration);
        }

        private static float StepNow => FinalAscentWeatherApi.F(Key, "amount", Step);

        /// <summary>An extreme cloud thins once it or the bloom's blast is old enough.</summary>
        internal static bool Thinned => _up && _upExtreme
                                        && (Time.time - _upAt >= BloomClear || FinalAscentSporeBloom.BlastAge >= BloomClear);

        // ================= dispersing =================

        private IEnumerator Settle()
        {
            Condense();
            yield return new WaitForSeconds(Linger);
            FinalAscentSporeSky.Holding = false;
        }

        /// <summary>How many zombies rise now: none when harmless, a configured count, always three on extreme levels,
        /// otherwise rolled.</summary>
        private static int ManyNow()
        {
            if (FinalAscentWeatherApi.Harmless(Key)) return 0;
            if (FinalAscentWeatherApi.Has(Key, "zombies")) return Mathf.Max(0, FinalAscentWeatherApi.I(Key, "zombies", 0));
            // A configured count wins over the level, and negative counts become 0. Extreme and
            // impossible both give exactly 3.
            if (FinalAscentWeatherApi.Extreme(Key) || FinalAscentWeatherApi.Impossible(Key)) return AlwaysHarsh;
            float roll = UnityEngine.Random.value;
            if (FinalAscentWeatherApi.Relaxed(Key)) return roll < OneOddsRelaxed ? 1 : 2;
            // Normal odds are 10 % three, 50 % two and 40 % one. Relaxed odds are 40 % one and 60
            // % two.
            return roll < ThreeOdds ? 3 : (roll < ThreeOdds + TwoOdds ? 2 : 1);
        }

        private static string Describe()
        {
            if (FinalAscentWeatherApi.Impossible(Key)) return $"on dispersing always {AlwaysHarsh} mushroom zombies, endless until the " + "next campfire";
            if (FinalAscentWeatherApi.Extreme(Key)) return $"on dispersing always {AlwaysHarsh} mushroom zombies";
            if (FinalAscentWeatherApi.Relaxed(Key)) return $"on dispersing 1-2 mushroom zombies ({OneOddsRelaxed * 100f:0}/{(1f - OneOddsRelaxed) * 100f:0} %)";
            return $"on dispersing 1-3 mushroom zombies ({(1f - ThreeOdds - TwoOdds) * 100f:0}/{TwoOdds * 100f:0}/{ThreeOdds * 100f:0} %)";
        }

        /// <summary>Host only: raises the rolled zombies near the living group.</summary>
        private void Condense()
        {
            if (!PhotonNetwork.IsMasterClient) return;           // Instantiate is the master's
            GameObject seed = Sleeper(_upApi);
            if (seed == null) return;                            // already logged once

            List<Character> all = Living();
            if (all.Count == 0) return;
            int many = ManyNow();
            bool endless = FinalAscentWeatherApi.Impossible(Key);
            int made = Spread(seed, all, all, many, endless, false);
            Plugin.Log.LogInfo($"{Tag} Spore Cloud disperses: {many} rolled, {made} mushroom zombies "
                               + $"rose behind the group ({_how}). " + (endless ? "They stay until the next campfire burns." : "They stay and live their own time."));
        }

        /// <summary>Raises up to many zombies, each on its own spot and set on the nearest prey. No spot, no zombie.</summary>
        private int Spread(GameObject seed, List<Character> upright, List<Character> prey, int many, bool endless, bool bloom, bool book = true)
        {
            Vector3 hub = Middle(upright);
            Vector3 back = Behind(upright, hub);
            int made = 0;
            for (int i = 0; i < many; ++i)
            {
                if (Spot(hub, back, upright, out Vector3 where) && Raise(seed, where, Nearestest(where, prey), endless, bloom) != null)
                {
                    ++made;
                    // Books one per zombie that actually rose, and only when book is set.
                    // Re-raised bloom zombies are not booked again.
                    if (book) FinalAscentWeatherApi.Deed(Key, 201, 1f);
                }
            }

            return made;
        }

        // ---- the bloom ----

        /// <summary>Host only: the cloud's own roll plus the extra, raised as bloom zombies.</summary>
        internal static int RaiseBloom(int extra)
        {
            if (!PhotonNetwork.IsMasterClient || _instance == null) return 0;
            int cloud = ManyNow();
            // Nothing rises only when harmless. A configured count of 0 still lets the extra rise.
            if (cloud <= 0 && FinalAscentWeatherApi.Harmless(Key)) return 0;
            int made = Bloom(cloud + extra, true);
            Plugin.Log.LogInfo($"{Tag} Spore Bloom: {cloud + extra} rolled, {made} mushroom zombies rose ({_how}).");
            return made;
        }

        /// <summary>Host only: raises bloom zombies again without booking them.</summary>
        internal static int ReraiseBloom(int many)
        {
            if (!PhotonNetwork.IsMasterClient || _instance == null || many <= 0) return 0;
            return Bloom(many, false);
        }

        private static int Bloom(int many, bool book)
        {
            GameObject seed = Sleeper(true);
            List<Character> all = Living();
            if (seed == null || all.Count == 0) return 0;
            // Zombies stay in the list passed as upright, so they still pull the middle and keep
            // spots off themselves. They are only left out as targets.
            List<Character> prey = new List<Character>();         // bloom zombies don't chase other zombies
            for (int i = 0; i < all.Count; ++i) if (!FinalAscentSporeBloom.IsZombie(all[i])) prey.Add(all[i]);
            return _instance.Spread(seed, all, prey, many, false, true, book);
        }

        internal static bool OwnsBloom { get; private set; }

        internal static int CountBloom()
        {
            if (ZombieManager.Instance == null) return 0;
            int n = 0;
            foreach (MushroomZombie z in ZombieManager.Instance.zombies)
            {
                var view = z != null ? z.photonView : null;
                if (view != null && Bloomed(view) && z.currentState != MushroomZombie.State.Dead) ++n;
            }

            return n;
        }

        /// <summary>Destroys the dead bloom zombies this client owns once they are ready; the rest wait for the next pass.</summary>
        internal static void SweepOrphans()
        {
            // The zombie list is only looked at while orphans are pending. Without a manager the
            // pending flag is dropped.
            ZombieManager all = _orphans ? ZombieManager.Instance : null;
            if (all == null) { _orphans = false; return; }
            bool waiting = false;
            // Walks backwards, so an entry that leaves the list during the loop does not shift the
            // ones still to visit.
            for (int i = all.zombies.Count - 1; i >= 0; --i)
            {
                MushroomZombie z = all.zombies[i];
                var view = z != null ? z.photonView : null;
                if (view == null || !view.IsMine || !Bloomed(view) || z.currentState != MushroomZombie.State.Dead) continue;
                if (z.ReadyToDisable()) z.DestroyZombie();
                else waiting = true;
            }

            // Stays set while any dead bloom zombie is not yet ready, so the next pass tries
            // again.
            _orphans = waiting;
        }

        /// <summary>Turns the owned bloom zombies to bones.</summary>
        internal static int ReleaseBloom()
        {
            OwnsBloom = false;
            int killed = 0;
            foreach (MushroomZombie z in UnityEngine.Object.FindObjectsByType<MushroomZombie>(FindObjectsSortMode.None))
            {
                var view = z != null ? z.photonView : null;
                // Only views this client owns are released. Non-host owners mark them for
                // SweepOrphans to destroy later.
                if (view != null && view.IsMine && Bloomed(view) && Release(view.ViewID)) { ++killed; _orphans |= !PhotonNetwork.IsMasterClient; }
            }

            return killed;
        }

        // ---- bones ----

        /// <summary>The zombie of the prefab, or null while none exists.</summary>
        internal static MushroomZombie Template()
        {
            GameObject seed = Sleeper(true);
            return seed != null ? seed.GetComponentInChildren<MushroomZombie>(true) : null;
        }

        /// <summary>Host only: the endless zombies go to bones at a campfire.</summary>
        internal static void Bury()
        {
            if (_endless.Count == 0) return;
            // Clients other than the host only forget the list. Releasing is the host's work.
            if (!PhotonNetwork.IsMasterClient) { _endless.Clear(); return; }
            int burned = 0;
            // Release is false for views already gone or already dead, and the log counts those as
            // already gone.
            foreach (int id in _endless) if (Release(id)) ++burned;
            Plugin.Log.LogInfo($"{Tag} Campfire burns - {_endless.Count} endless mushroom zombies: "
                               + $"{burned} to bones, {_endless.Count - burned} were already gone.");
            _endless.Clear();
        }

        /// <summary>Forgets the books on a scene change; on the host, zombies past their time go to bones.</summary>
        private static void Expire()
        {
            int scene = (int)SceneManager.GetActiveScene().handle;
            // On a scene change both books are emptied, because view ids from the old scene mean
            // nothing in the new one.
            if (scene != _bookScene)
            {
                _bookScene = scene;
                _mortal.Clear();
                _endless.Clear();
            }

            if (_mortal.Count == 0) return;
            // Only the host keeps lifetimes, so other clients drop theirs.
            if (!PhotonNetwork.IsMasterClient) { _mortal.Clear(); return; }
            // Due ids are collected first, because removing from a Dictionary while enumerating it
            // throws.
            List<int> due = null;
            foreach (KeyValuePair<int, float> entry in _mortal)
            {
                if (Time.time >= entry.Value)
                {
                    if (due == null) due = new List<int>();
                    due.Add(entry.Key);
                }
            }

            if (due == null) return;
            foreach (int id in due)
            {
                _mortal.Remove(id);
                if (Release(id)) Plugin.Log.LogInfo($"{Tag} Mushroom zombie from the Spore Cloud has lived its time - to bones.");
            }
        }

        /// <summary>Puts a zombie into the dead state and turns its body to a skeleton. False when it is missing or already dead.</summary>
        private static bool Release(int id)
        {
            PhotonView view = PhotonView.Find(id);
            MushroomZombie zombie = view != null ? view.GetComponentInChildren<MushroomZombie>(true) : null;
            Character body = view != null ? view.GetComponentInChildren<Character>(true) : null;
            // A zombie already dead is left alone, so it is never released twice.
            if (zombie == null || body == null || body.data == null || zombie.currentState == MushroomZombie.State.Dead) return false;
            zombie.currentState = MushroomZombie.State.Dead;
            body.data.SetSkeleton(true);
            return true;
        }

        /// <summary>Middle of the living.</summary>
        private static Vector3 Middle(List<Character> all)
        {
            Vector3 sum = Vector3.zero;
            for (int i = 0; i < all.Count; ++i) sum += all[i].Center;
            // An empty list gives the zero vector instead of dividing by zero.
            return sum / Mathf.Max(1, all.Count);
        }

        /// <summary>Horizontal direction from the furthest climber (highest, or furthest along z in a stage) back to the middle.</summary>
        private static Vector3 Behind(List<Character> all, Vector3 hub)
        {
            bool stage = FinalAscentDescentRules.InStage;
            Character least = null;
            // In a stage the largest z wins, otherwise the largest height. Ties keep the earlier
            // player.
            for (int i = 0; i < all.Count; ++i)
                if (least == null || (stage ? all[i].Center.z > least.Center.z : all[i].Center.y > least.Center.y))
                    least = all[i];
            if (least == null) return Vector3.zero;                          // nobody
            Vector3 v = hub - least.Center;
            v.y = 0f;
            // Under 1 m of horizontal gap gives no direction. This happens with a single player,
            // or when the leader stands almost above the middle.
            return v.sqrMagnitude > 1f ? v.normalized : Vector3.zero;
        }

        /// <summary>Three passes: behind and at the right height, behind at any height, anywhere in the ring.</summary>
        private static bool Spot(Vector3 hub, Vector3 back, List<Character> all, out Vector3 where)
        {
            bool stage = FinalAscentDescentRules.InStage;
            for (int pass = 0; pass < 3; ++pass)
            {
                // The first two passes search toward the back direction, and the last searches the
                // whole ring. That makes at most 36 tries per zombie.
                Vector3 hood = pass < 2 ? back : Vector3.zero;
                bool behind = pass == 0;
                for (int i = 0; i < Tries; ++i)
                {
                    if (!FinalAscentFloorSpot.Toward(hub, hood, Arc, Nearest, Furthest, 1, out where)) continue;
                    // Only the first pass demands height. In a stage the spot must be at least 3 m
                    // above the middle, elsewhere at least 3 m below it.
                    if (behind && (stage ? where.y < hub.y + Below : where.y > hub.y - Below)) continue;
                    if (!Crowded(where, all))
                    {
                        _how = pass == 0 ? (stage ? "behind and higher" : "behind and lower") : (pass == 1 ? "behind, but not lower" : "anywhere in the ring");
                        return true;
                    }
                }
            }

            where = hub;
            _how = "no spot found";
            return false;
        }

        /// <summary>The player a raised zombie is told to chase.</summary>
        private static Character Nearestest(Vector3 where, List<Character> all)
        {
            Character best = null;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < all.Count; ++i)
            {
                Character c = all[i];
                if (c == null) continue;
                float d = Vector3.Distance(c.Center, where);
                // The first of equally near players wins. The result is null when the list holds
                // no player, and then no target is sent.
                if (d < bestDistance) { bestDistance = d; best = c; }
            }

            return best;
        }

        private static bool Crowded(Vector3 where, List<Character> all)
        {
            for (int i = 0; i < all.Count; ++i)
            {
                Character c = all[i];
                // Strictly closer than 10 m counts as crowded, so exactly 10 m is allowed.
                if (c != null && Vector3.Distance(c.Center, where) < Spare) return true;
            }

            return false;
        }

        private static List<Character> Living()        // the dead are excluded
        {
            List<Character> all = PlayerHandler.GetAllPlayerCharacters();
            List<Character> up = new List<Character>();
            for (int i = 0; i < all.Count; ++i)
            {
                Character c = all[i];
                if (c != null && c.data != null && !c.data.dead) up.Add(c);
            }

            return up;
        }

        // ---- the network copy ----

        /// <summary>The zombie prefab: a loaded object outside any scene first, otherwise, when allowed, the one in Resources.</summary>
        private static GameObject Sleeper(bool stock)
        {
            if (_seed != null) return _seed;
            foreach (MushroomZombie z in Resources.FindObjectsOfTypeAll<MushroomZombie>())
            {
                // Objects loaded as assets have no valid scene. Only those are taken as prefabs.
                if (z == null || z.gameObject.scene.IsValid()) continue;                 // instances in a scene aren't prefabs
                // The stocked Resources prefab is skipped here, so a prefab found in memory is
                // preferred and cached in its place.
                if (_stocked != null && z.transform.root.gameObject == _stocked) continue;   // that root is the stocked one
                _seed = z.gameObject;
                Plugin.Log.LogInfo($"{Tag} Spore Cloud: zombie prefab '{_seed.name}' found.");
                return _seed;
            }

            if (stock)
            {
                if (_stocked == null)
                {
                    GameObject asset = Resources.Load<GameObject>(SeedName);
                    if (asset != null && asset.GetComponentInChildren<MushroomZombie>(true) != null)
                    {
                        _stocked = asset;
                        Plugin.Log.LogInfo($"{Tag} Spore Cloud: zombie prefab '{_stocked.name}' loaded from Resources.");
                    }
                }

                // The stocked prefab is returned without being cached as the seed. Later calls
                // keep looking for one in memory first.
                if (_stocked != null) return _stocked;
            }

            // Warns once per session, because the flag is static and never reset.
            if (!_toldMissing)
            {
                _toldMissing = true;
                Plugin.Log.LogWarning($"{Tag} Spore Cloud: no zombie prefab found - it disperses without leaving anything behind.");
            }

            return null;
        }

        /// <summary>A view raised by this mod, cloud or bloom, marked in its instantiation data.</summary>
        internal static bool Raised(PhotonView view)
        {
            object[] instantiation = view != null ? view.InstantiationData : null;
            return instantiation != null && instantiation.Length > 0
                && ((instantiation[0] as string) == RaisedMark || (instantiation[0] as string) == BloomMark);
        }

        internal static bool Bloomed(PhotonView view)
        {
            object[] instantiation = view != null ? view.InstantiationData : null;
            return instantiation != null && instantiation.Length > 0 && (instantiation[0] as string) == BloomMark;
        }

        private GameObject Raise(GameObject seed, Vector3 where, Character after, bool endless, bool bloom)
        {
            try
            {
                // PhotonNetwork.Instantiate finds the prefab by name in Resources. The first
                // instantiation data entry is the mark that Raised and Bloomed read back on every
                // client.
                GameObject born = PhotonNetwork.Instantiate(seed.name, where,
                    Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f), 0, new object[] { bloom ? BloomMark : RaisedMark });
                if (born == null)
                {
                    Plugin.Log.LogWarning($"{Tag} Spore Cloud: '{seed.name}' could not be placed.");
                    return null;
                }

                // Any bloom raise sets ownership, and ReleaseBloom clears it.
                OwnsBloom |= bloom;
                StartCoroutine(Rise(born, after, endless, bloom));
                return born;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{Tag} Spore Cloud: '{seed.name}' cannot be networked ({e.GetType().Name}).");
                return null;
            }
        }

        /// <summary>Sets the lifetime and bookkeeping, wakes the zombie at once and sets it on its target.</summary>
        private IEnumerator Rise(GameObject born, Character after, bool endless, bool bloom)
        {
            MushroomZombie zombie = born.GetComponentInChildren<MushroomZombie>(true);
            PhotonView view = born.GetComponentInChildren<PhotonView>(true);
            if (zombie == null || view == null) yield break;

            // Bloom and endless zombies get a lifetime of 1e9 s, so they only end by Release.
            if (bloom) zombie.lifetime = Forever;
            else if (endless) { zombie.lifetime = Forever; _endless.Add(view.ViewID); }   // lives until the next campfire
            else _mortal[view.ViewID] = Time.time + zombie.initialWakeUpTime + zombie.lifetime;

            // Set directly so the zombie skips sleeping and goes straight to waking.
            zombie.currentState = MushroomZombie.State.WakingUp;        // skip the sleep
            if (after != null && after.photonView != null)
                view.RPC("RPCA_SetCurrentTarget", RpcTarget.All, after.photonView.ViewID, Hold);

            // Waits for the wake-up plus half a second. The zombie may be destroyed in that time,
            // which the next line checks.
            yield return new WaitForSeconds(zombie.initialWakeUpTime + 0.5f);
            if (zombie == null) yield break;                         // destroyed in the meantime

            Character held = born.GetComponentInChildren<Character>(true);
            if (held != null && held.data != null) held.data.passedOut = false;
            if (FinalAscentWeatherApi.Nightmare(Key) && held != null && held.refs != null && held.refs.movement != null)
                held.refs.movement.movementModifier *= NightmareSpeed;
            zombie.currentState = MushroomZombie.State.Chasing;
        }
    }

    /// <summary>A lit campfire that isn't a rest grill burns the endless zombies.</summary>
    [HarmonyPatch(typeof(Campfire), "Light_Rpc")]
    internal static class FinalAscentSporeCampfire
    {
        private static void Postfix(Campfire __instance)
        {
            // Rest grills are not campfires for this rule. Endless zombies outlive them.
            if (!FinalAscentRestGrill.Is(__instance)) FinalAscentSporeCloud.Bury();
        }
    }

    // ---- the cloud's overlays ----

    /// <summary>Tints sky, sun and moon red while the cloud is up, fading in and out.</summary>
    [HarmonyPatch(typeof(DayNightManager), "UpdateCycle")]
    internal static class FinalAscentSporeSky
    {
        internal static bool Wanted;
        internal static float Lift;                  // 0..1
        internal static bool Holding;                // keeps the sky full while the zombies rise
        private const float FadeSeconds = 4f;
        private static readonly Color SkyHigh = new Color(0.30f, 0.10f, 0.09f, 1f);
        private static readonly Color SkyMid = new Color(0.44f, 0.15f, 0.13f, 1f);
        private static readonly Color SkyLow = new Color(0.55f, 0.22f, 0.18f, 1f);
        private static readonly Color Glow = new Color(0.95f, 0.62f, 0.52f, 1f);
        private static readonly int TopKey = Shader.PropertyToID("SkyTopColor");
        private static readonly int MidKey = Shader.PropertyToID("SkyMidColor");
        private static readonly int LowKey = Shader.PropertyToID("SkyBottomColor");
        internal const float Thick = 0.22f;          // fog distance factor at full cloud

        /// <summary>Darkening factor on top of the day's own brightness.</summary>
        private const float Gloom = 0.68f;
        /// <summary>
        /// Exact comparison works because MoveTowards lands on 1 exactly.
        /// </summary>
        internal static bool Full => Lift >= 1f;

        private static float Lum(Color c)
        {
            return c.r * 0.299f + c.g * 0.587f + c.b * 0.114f;
        }

        private static Color Dim(Color c, float by)
        {
            return new Color(c.r * by, c.g * by, c.b * by, c.a);
        }

        private static float Daylight = 1f;

        private static void Prefix()
        {
            // Holding overrides thinning and an unwanted sky. Lift moves 0.25 per second, so a
            // full fade takes 4 s either way.
            bool want = (Wanted && !FinalAscentSporeCloud.Thinned) || Holding;
            Lift = Mathf.MoveTowards(Lift, want ? 1f : 0f, Time.deltaTime / FadeSeconds);
        }

        private static void Postfix(DayNightManager __instance)
        {
            if (Lift <= 0f) return;
            // Read before this method overwrites the bottom color, so the day's own brightness is
            // measured.
            Color day = Shader.GetGlobalColor(LowKey);                       // read before the blend
            float standard = Lum(SkyLow);
            // Brightness is relative to SkyLow, whose luminance is about 0.314, and is clamped to
            // 0..1. A day bottom of 0.157 gives 0.5, which Gloom turns into 0.34. Any day at or
            // above 0.314 gives 0.68.
            Daylight = standard > 0.0001f ? Mathf.Clamp01(Lum(day) / standard) : 1f;
            Daylight *= Gloom;
            // Each color is blended from the game's value by Lift, so at Lift 1 the sky is fully
            // tinted.
            Shader.SetGlobalColor(TopKey, Color.Lerp(Shader.GetGlobalColor(TopKey), Dim(SkyHigh, Daylight), Lift));
            Shader.SetGlobalColor(MidKey, Color.Lerp(Shader.GetGlobalColor(MidKey), Dim(SkyMid, Daylight), Lift));
            Shader.SetGlobalColor(LowKey, Color.Lerp(day, Dim(SkyLow, Daylight), Lift));

            Color glow = Dim(Glow, Daylight);
            if (__instance.sun != null) __instance.sun.color = Color.Lerp(__instance.sun.color, glow, Lift);
            if (__instance.moon != null) __instance.moon.color = Color.Lerp(__instance.moon.color, glow, Lift);
        }
    }

    /// <summary>Shortens the fog distance with the cloud.</summary>
    [HarmonyPatch(typeof(AmbienceManager), "Update")]
    internal static class FinalAscentSporeSight
    {
        private static readonly int FogKey = Shader.PropertyToID("MAXFOG");

        private static void Postfix()
        {
            float l = FinalAscentSporeSky.Lift;
            if (l <= 0f) return;
            float max = Shader.GetGlobalFloat(FogKey);
            // At full cloud the fog distance is 0.22 times the game's. For example, 500 becomes
            // 110, and at half lift it becomes 305.
            Shader.SetGlobalFloat(FogKey, Mathf.Lerp(max, max * FinalAscentSporeSky.Thick, l));
        }
    }

    // ---- the particles ----

    /// <summary>The cloud's particle work, green with redder puffs, thick as the sky's lift.</summary>
    internal static class FinalAscentSporeVisual
    {
        private static FinalAscentCloudWork _work;

        internal static void Install()
        {
            _work = FinalAscentCloudWork.Install(_work, How);
        }

        private static readonly FinalAscentCloudWork.Recipe How = new FinalAscentCloudWork.Recipe
        {
            Handle = "FA_Spores",
            Label = "Sporenwerk",
            Around = 26f, FullRate = 430f, Lifetime = 5f, Smallest = 3f, Biggest = 10f,
            Seed = new Color(0.8155f, 1f, 0.051f, 1f), Recolor = new Color(1f, 0f, 0.1648f, 0.502f), Density = 0.85f,
            Thickness = () => FinalAscentSporeSky.Lift,
        };
    }
}
