using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent;

/// <summary>
/// Blood Moon - NPCs per player.
///
/// Every TendEvery seconds each living player's pack, sized from the rolled Fewest..Most range,
/// is topped up around them, never beyond the cap for the whole mountain. Creatures that strayed
/// too far from their player are retired, spent ones are dropped from the count. Under perma
/// weather the herd is replaced by a fresh wave every WaveEvery seconds. Only the host spawns;
/// orders are delivered one at a time, retirements a few per frame.
/// </summary>
internal sealed class FinalAscentBloodMoon : MonoBehaviour
{
    private const string Tag = "[FinalAscent]";
    private readonly Dictionary<int, Pack> _packs = new();
    private readonly List<Order> _orders = new();
    private static readonly HashSet<string> Refused = new();
    private static readonly List<GameObject> Scanned = new();
    private static int _scanScene = int.MinValue;
    private static int _enlistedScene = int.MinValue;
    private static int _emptyScene = int.MinValue;
    private static int _sceneSeen = int.MinValue;
    private bool _called;
    // How near and how far from a player a spot may be.
    private const float Nearest = 12f;
    private const float Furthest = 25f;
    // How many NPCs each player attracts over the night.
    private const int FewestRelaxed = 2;
    private const int MostRelaxed = 4;
    private const int Fewest = 3;
    private const int Most = 5;
    private const int FewestHard = 5;
    private const int MostHard = 7;
    private const int FewestImpossible = 7;
    private const int MostImpossible = 9;
    // The most on the mountain at once, whatever the players are owed.
    private const int Cap = 20;
    private const int CapImpossible = 40;
    private const int EachNightmare = 10;   // per player
    private const int CapNightmare = 50;    // altogether
    private const int Tries = 8;
    // Under perma weather the herd is replaced by a fresh wave this often.
    private const float WaveEvery = 60f;
    internal const string PermaKey = "blood";
    private float _notBefore;
    private const float ApiHold = 3f;
    private int _wave;
    private float _nextWave;
    // How often packs are topped up, and how far a creature may stray from its player.
    private const float TendEvery = 20f;
    private const float Leash = 50f;
    private float _nextTend;
    private bool _fed;
    private const float FirstRetry = 3f;
    private float _nextBirth;
    internal const string Mark = "FA_BloodMoon";
    private static float _prepareNext;
    private static int _scanStep;
    private bool _warned;
    // The PUN prefab pool the names in Told were registered with.
    private static object _toldPool;
    // Names registered with that pool.
    private static readonly HashSet<string> Told = new();
    // Our copies of the templates, under one inactive object that survives scene loads.
    private static GameObject _vault;
    internal const float Angry = 30f;
    internal const float Faster = 1.35f;
    // Photon's item auto-join takes the group from where the prefab is stored.
    private const string ItemFolder = "0_Items/";

    private static FinalAscentBloodMoon _instance;

    // Summoned kinds: shroom zombies, beetles, scorpions, venus flytraps, and frogs at impossible and above.
    private const string FrogName = "Frog";
    private const string ZombieName = "MushroomZombie";
    private static GameObject _zombie;
    private static bool _zombieTried;
    private static GameObject _frog;
    private static bool _frogMissed;
    // The frog was searched for in vain in this scene.
    private static bool _frogMissedHere;
    // Templates found outside any scene, per type, for the current scene.
    private static readonly Dictionary<System.Type, List<GameObject>> Shelf = new();
    private static readonly HashSet<string> Hunted = new();
    // The scene that picture was taken in.
    private static int _shelfScene;
    private static bool _shelfSet;
    private static float _zombieRetry;

    private sealed class Pack
    {
        internal int Want;
        // The name their owner holds under. When they answer under a new view, their pack can
        // be handed over so the same creatures stay theirs.
        internal string User;
        internal readonly List<int> Brood = new();
    }

    private sealed class Order
    {
        internal GameObject Pick;
        internal Vector3 Where;
        internal Pack Pack;
    }

    // The herd ranges; the weather's "cap" and "pack" settings override the level's numbers.
    private static int CapNow() =>
        FinalAscentWeatherApi.I(PermaKey, "cap",
            FinalAscentWeatherApi.Nightmare(PermaKey) ? CapNightmare : FinalAscentWeatherApi.Impossible(PermaKey) ? CapImpossible : Cap);

    private static int FewestNow() =>
        FinalAscentWeatherApi.Has(PermaKey, "pack") ? FinalAscentWeatherApi.I(PermaKey, "pack", Fewest)
        : FinalAscentWeatherApi.Nightmare(PermaKey) ? EachNightmare
        : FinalAscentWeatherApi.Relaxed(PermaKey) ? FewestRelaxed
        : FinalAscentWeatherApi.Impossible(PermaKey) ? FewestImpossible
        : FinalAscentWeatherApi.Extreme(PermaKey) ? FewestHard
        : Fewest;

    private static int MostNow() =>
        FinalAscentWeatherApi.Has(PermaKey, "pack") ? FinalAscentWeatherApi.I(PermaKey, "pack", Most)
        : FinalAscentWeatherApi.Nightmare(PermaKey) ? EachNightmare
        : FinalAscentWeatherApi.Relaxed(PermaKey) ? MostRelaxed
        : FinalAscentWeatherApi.Impossible(PermaKey) ? MostImpossible
        : FinalAscentWeatherApi.Extreme(PermaKey) ? MostHard
        : Most;

    private void OnEnable() => FinalAscentWeatherApi.Retuned += OnRetuned;
    private void OnDisable() => FinalAscentWeatherApi.Retuned -= OnRetuned;

    private void OnRetuned(string key)
    {
        if (key != PermaKey)
            return;
        // Let each pack roll its size again; the next top-up fills up to the new numbers.
        foreach (Pack pack in _packs.Values)
            pack.Want = FinalAscentCrimsonHunt.More(Random.Range(FewestNow(), MostNow() + 1));
    }

    // Creatures to destroy, a few per frame, on the host only.
    private readonly List<GameObject> _retiring = new();

    private void Retire(GameObject one)
    {
        if (one != null)
            _retiring.Add(one);
    }

    private void Drain()
    {
        // A budget of two per frame; a shroom zombie uses it up alone.
        for (int left = 2; left > 0 && _retiring.Count > 0;)
        {
            GameObject one = _retiring[0];
            _retiring.RemoveAt(0);
            // Entries destroyed elsewhere since they were queued are skipped without using the
            // budget.
            if (one == null)
                continue;
            // A shroom zombie costs the whole budget of two, so a frame destroys at most one
            // zombie or two other creatures.
            left -= one.GetComponentInChildren<MushroomZombie>(true) != null ? 2 : 1;
            PhotonNetwork.Destroy(one);
        }
    }

    private void Deliver()
    {
        // One order at a time, shroom zombies spaced further apart.
        if (_orders.Count == 0 || Time.time < _nextBirth)
            return;
        Order order = _orders[0];
        _orders.RemoveAt(0);
        _nextBirth = Time.time +
            (order.Pick != null && order.Pick.GetComponentInChildren<MushroomZombie>(true) != null ? 0.1f : 0.05f);
        GameObject newborn = Birth(order.Pick, order.Where);
        if (newborn == null)
            return;
        FinalAscentWeatherApi.Deed(PermaKey, 204, 1f);
        // Order.Pick cannot be null here, because Birth returned an object spawned from it.
        FinalAscentWeatherApi.Deed(PermaKey, KindOf(order.Pick.name), 1f);
        PhotonView owned = newborn.GetComponentInChildren<PhotonView>(true);
        // A newborn with no PhotonView cannot be tracked, so it is never counted, leashed or
        // dismissed.
        if (owned != null)
            order.Pack.Brood.Add(owned.ViewID);
    }

    /// <summary>
    /// Toggled from both the host's and the guest's weather judge. Ordering the Blood Moon
    /// off needs every NPC to disappear, and only the host can destroy the networked ones.
    /// </summary>
    internal static void Run(bool on)
    {
        if (on && _instance == null)
        {
            // The holder survives scene loads, so one instance serves the whole session and
            // Run(false) can still reach it.
            var holder = new GameObject(Mark);
            Object.DontDestroyOnLoad(holder);
            _instance = holder.AddComponent<FinalAscentBloodMoon>();
        }
        if (_instance == null)
            return;
        if (on)
        {
            FinalAscentCrimsonHunt.Install();
            // A fresh call restarts at wave 1 with the first round running at once on the next
            // frame that qualifies.
            _instance._called = false;
            _instance._wave = 0;
            _instance._warned = false;
            _instance._fed = false;
            // Fade lead time, only for the log.
            float lead = FinalAscentBloodMoonSky.HoldFor(FinalAscentWeatherBook.LeadOf(PermaKey));
            // Weather owned through the API waits ApiHold seconds before the first round.
            _instance._notBefore = FinalAscentWeatherApi.Owns(PermaKey) ? Time.time + ApiHold : 0f;
            Enlist();
            if (FinalAscentPlace.AtAirport())
                Plugin.Log.LogInfo(Tag + " Blood Moon in the airport: only Shroom Zombies come (no other creatures here), on the floor near each player.");
            // At impossible and above, log whether the frog is in the stock.
            bool brutal = FinalAscentWeatherApi.Impossible(PermaKey);
            Plugin.Log.LogInfo(Tag + $" Blood Moon level {FinalAscentWeatherApi.Level(PermaKey)}: " +
                $"{FewestNow()}-{MostNow()} creatures per player, at most {CapNow()} in total" +
                (brutal ? $", frogs {(Frog() != null ? "included" : "NOT found - see warning")}" : "") +
                $", fade after {lead:0} s lead time.");
        }
        else
        {
            _instance.Dismiss();
        }
    }

    private void Update()
    {
        if (_retiring.Count > 0)
        {
            if (PhotonNetwork.IsMasterClient)
                Drain();
            else
                _retiring.Clear();
        }
        // Nothing to do while the red sky is neither wanted nor fading.
        if (!FinalAscentBloodMoonSky.Wanted && FinalAscentBloodMoonSky.Lift <= 0f)
            return;
        int scene = SceneManager.GetActiveScene().handle;
        if (scene != _sceneSeen)
        {
            _sceneSeen = scene;
            Enlist();
        }
        var character = Character.localCharacter;
        var day = DayNightManager.instance;
        // Only with a local character, at night under full moonlight.
        if (character == null || day == null || day.moon == null || day.moon.intensity < 1f)
            return;
        if (FinalAscentBloodMoonSky.Lift <= 0f)
            return;
        // Only the host spawns; a guest or a fading sky drops queued orders so nothing spawns
        // late.
        if (!PhotonNetwork.IsMasterClient || !FinalAscentBloodMoonSky.Wanted)
        {
            _orders.Clear();
            return;
        }
        if (Time.time < _notBefore)
            return;
        if (FinalAscentRestPause.Paused)
        {
            // While resting the dead stay where they are but are not counted, trimmed or refilled.
            _nextWave += Time.deltaTime;
            _nextTend += Time.deltaTime;
            return;
        }
        // Spawn the next queued order.
        Deliver();
        // Under perma weather the herd is replaced wave by wave.
        bool perma = FinalAscentPerma.Is(PermaKey);
        if (!_called)
        {
            // The first round runs at once.
            _called = true;
            _wave = 1;
            _nextWave = Time.time + WaveEvery;
            _nextTend = Time.time + TendEvery;
            string first = Tend(first: true);
            _fed = _orders.Count > 0;
            // While an API-owned weather has never placed an order, it retries after ApiHold
            // instead of the full TendEvery.
            if (!_fed && FinalAscentWeatherApi.Owns(PermaKey))
                _nextTend = Time.time + ApiHold;
            if (first != null)
                Plugin.Log.LogInfo(perma ? Tag + " Perma weather Blood Moon: wave 1 - " + first
                                         : Tag + " Blood Moon summons: " + first);
            return;
        }
        if (perma && Time.time >= _nextWave)
        {
            _nextWave = Time.time + WaveEvery;
            _nextTend = Time.time + TendEvery;   // the birth follows right away
            _wave++;
            // The old wave is destroyed without skeletons, and Tend follows at once; the retiring
            // queue is counted against the cap, so the new wave fills the old one's place.
            string old = Dismiss(tell: false, skeletons: false);
            string fresh = Tend(first: true);
            Plugin.Log.LogInfo(Tag + $" Perma weather Blood Moon: wave {_wave} - old {old}; " +
                               "new " + (fresh ?? "none (see warning)"));
            return;
        }
        if (Time.time < _nextTend)
            return;
        _nextTend = Time.time + TendEvery;
        string top = Tend(first: false);
        // Once any order has been placed, the short retry stops for the rest of the event.
        _fed |= _orders.Count > 0;
        if (!_fed && FinalAscentWeatherApi.Owns(PermaKey))
            _nextTend = Time.time + ApiHold;
        if (top != null)
            Plugin.Log.LogInfo(Tag + " Blood Moon top-up: " + top);
    }

    /// <summary>
    /// Registers the templates ahead of time when the Blood Moon may come, one kind per call.
    /// </summary>
    internal static void Prepare()
    {
        if (Time.unscaledTime < _prepareNext)
            return;
        if (!FinalAscentApoPicks.Enabled(PermaKey) && !FinalAscentPerma.Is(PermaKey) && !FinalAscentWeatherApi.WarmAll)
            return;
        _prepareNext = Time.unscaledTime + 10f;
        Enlist(spread: true);
    }

    /// <summary>
    /// Registers persistent copies of the scene's creature templates with PUN's prefab pool under
    /// their names, once per scene, so guests can instantiate them too. Templates that Resources
    /// already provides, and items, are left out. With <paramref name="spread"/> the search
    /// takes one type per call.
    /// </summary>
    private static void Enlist(bool spread = false)
    {
        if (PhotonNetwork.PrefabPool is not object pool)
        {
            Plugin.Log.LogInfo(Tag + " Blood Moon: PUN's prefab pool is not there yet - will retry on the next attempt.");
            return;
        }
        // A new pool instance knows none of the earlier names, so the registrations and the scene
        // mark are reset and the scene is registered again.
        if (pool != _toldPool)
        {
            _toldPool = pool;
            Told.Clear();
            _enlistedScene = int.MinValue;
        }
        var scene = SceneManager.GetActiveScene();
        int scene_handle = scene.handle;
        if (scene_handle == _enlistedScene)
            return;
        if (_scanScene != scene_handle)
        {
            _scanScene = scene_handle;
            _scanStep = 0;
        }
        while (_scanStep < 4)
        {
            // The list is only cleared at step 0, so results gathered over several spread calls
            // build up until all four types are in.
            if (_scanStep == 0)
                Scanned.Clear();
            switch (_scanStep)
            {
                case 0: Candidates<MushroomZombie>(Scanned); break;
                case 1: Candidates<Beetle>(Scanned); break;
                case 2: Candidates<Scorpion>(Scanned); break;
                default: Candidates<VenusFlyTrap>(Scanned); break;
            }
            _scanStep++;
            // With spread, each call scans a single type and returns, and Scanned keeps the
            // partial results until the fourth step completes the list.
            if (spread && _scanStep < 4)
            {
                _prepareNext = Time.unscaledTime + 1f;  // one type per attempt
                return;
            }
        }
        _scanStep = 0;
        List<GameObject> templates = Scanned;
        // Items are never registered with the pool, because they are spawned through their folder
        // path instead.
        templates.RemoveAll(one => one == null || one.GetComponent<Item>() != null);
        var resident = new List<string>();
        templates.RemoveAll(one =>
        {
            // Names that Resources can already load are left out of registration, because PUN can
            // instantiate them on its own.
            if (Resources.Load<GameObject>(one.name) == null)
                return false;
            if (!resident.Contains(one.name))
                resident.Add(one.name);
            return true;
        });
        if (templates.Count == 0)
        {
            if (resident.Count > 0)
            {
                // A scene counts as done when everything found comes from Resources, so it is not
                // scanned again.
                _enlistedScene = scene_handle;
                Refused.Clear();
                Plugin.Log.LogInfo(Tag + " Blood Moon: nothing to register with PUN - " +
                    string.Join(", ", resident) + " comes from Resources.");
                return;
            }
            // Nothing found yet; keep looking.
            if (_emptyScene != scene_handle)
            {
                _emptyScene = scene_handle;
                Plugin.Log.LogInfo(Tag + " Blood Moon: no templates to register found yet.");
            }
            return;
        }
        var add = pool.GetType().GetMethod("TryRegisterPrefab",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic |
            System.Reflection.BindingFlags.Public, null,
            new[] { typeof(string), typeof(GameObject) }, null);
        Dictionary<string, GameObject> spec_map = null;
        if (add == null)
        {
            // Without the method, write into the pool's own name-to-prefab map.
            foreach (var field in pool.GetType().GetFields(System.Reflection.BindingFlags.Instance |
                         System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public))
            {
                spec_map = field.GetValue(pool) as Dictionary<string, GameObject>;
                if (spec_map != null)
                    break;
            }
            // A pool that offers neither a method nor a dictionary leaves the scene unmarked, so
            // registration is tried again on the next call.
            if (add == null && spec_map == null)
            {
                Plugin.Log.LogWarning(Tag + $" Blood Moon: '{pool.GetType().Name}' offers neither a registration method nor a dictionary - only the zombie remains.");
                return;
            }
        }
        var now = new List<string>();
        var taken = new List<string>();
        var refused = new List<string>();
        foreach (GameObject one in templates)
        {
            string who = one.name;
            if (Told.Contains(who))
            {
                if (!taken.Contains(who))
                    taken.Add(who);
                continue;
            }
            GameObject stays = Keep(one);
            bool ok = true;
            if (add != null)
            {
                // A false return means the name was already taken.
                object entered = add.Invoke(pool, new object[] { who, stays });
                // A call that returns no bool counts as accepted; only an explicit false marks the
                // name as refused.
                ok = entered is not bool b || b;
            }
            else
            {
                spec_map![who] = stays;
            }
            // Refused names go into Told as well, so they are not offered to the pool again; a new
            // pool instance clears Told.
            Told.Add(who);
            (ok ? now : refused).Add(who);
        }
        string outcome = now.Count > 0
            ? "new " + string.Join(", ", now) + " (" + (add != null ? "registered" : "entered") + ", as permanent copy)"
            : "nothing new";
        if (taken.Count > 0)
            outcome += "; already registered: " + string.Join(", ", taken);
        if (resident.Count > 0)
            outcome += "; from Resources without registration: " + string.Join(", ", resident);
        _enlistedScene = scene_handle;
        Refused.Clear();
        Plugin.Log.LogInfo(Tag + " Blood Moon: templates ready for this scene - " + outcome + ".");
        if (refused.Count > 0)
            Plugin.Log.LogWarning(Tag + $" Blood Moon: '{pool.GetType().Name}' refused {string.Join(", ", refused)} - the name is already taken there; the network gets what is registered there.");
    }

    /// <summary>
    /// One persistent copy per name, kept under our inactive vault, so a registered template
    /// outlives the scene it was found in.
    /// </summary>
    private static readonly Dictionary<string, GameObject> Kept = new();

    private static GameObject Keep(GameObject template)
    {
        // A stored copy that has been destroyed is replaced with a fresh one.
        if (Kept.TryGetValue(template.name, out GameObject held) && held != null)
            return held;
        if (_vault == null)
        {
            _vault = new GameObject("FA_BloodMoonTemplates");
            _vault.SetActive(false);
            Object.DontDestroyOnLoad(_vault);
        }
        // The copy sits under the inactive vault, so it never runs while it waits as a template.
        held = Object.Instantiate(template, _vault.transform, false);
        held.name = template.name;
        held.SetActive(false);
        Kept[template.name] = held;
        return held;
    }

    /// <summary>
    /// Adds the scene's templates of this type (cached per scene by <see cref="Shelf"/>).
    /// </summary>
    private static void Candidates<T>(List<GameObject> into) where T : Component
    {
        foreach (GameObject one in Shelved<T>())
            if (one != null && !into.Contains(one))
                into.Add(one);
    }

    /// <summary>
    /// One tick's growing and shrinking. Called on every top-up and once more right after
    /// a wave is dismissed, so a new wave takes the old one's spots instead of
    /// overfilling the cap.
    /// </summary>
    private string Tend(bool first)
    {
        // A new scene may have come since the last registration.
        Enlist();
        List<Character> upright = Living();
        int astray = Prune(upright);
        List<GameObject> species = Pool();
        if (species.Count == 0 || upright.Count == 0)
        {
            if (!_warned)
            {
                _warned = true;
                Plugin.Log.LogWarning(Tag + (species.Count == 0
                    ? " Blood Moon: no creature templates found - red light only."
                    : " Blood Moon: nobody on their feet - red light only."));
            }
            return astray > 0 ? $"{astray} strays (over {Leash:0} m) removed." : null;
        }
        int cap = CapNow();
        // Queued orders and creatures still waiting to be destroyed count against the cap as well
        // as the living broods, so a wave dismissed moments ago cannot be overfilled by its
        // replacement.
        int standing = _orders.Count + _retiring.Count;
        foreach (Pack one in _packs.Values)
            standing += one.Brood.Count;
        var gaps = new int[upright.Count];
        var packOf = new Pack[upright.Count];
        int due = 0, need = 0;
        for (int i = 0; i < upright.Count; i++)
        {
            // Packs are keyed by view; a player back under a new view gets their old pack
            // back by their user id.
            int id = upright[i].photonView.ViewID;
            string user = upright[i].photonView.Owner?.UserId;
            if (!_packs.TryGetValue(id, out Pack pack))
            {
                pack = Reclaim(user, id) ?? new Pack
                {
                    Want = FinalAscentCrimsonHunt.More(Random.Range(FewestNow(), MostNow() + 1)),
                    User = user
                };
                _packs[id] = pack;
            }
            packOf[i] = pack;
            due += pack.Want;
            // A pack that already holds more than it wants, for instance after a retune lowered
            // its size, gives a gap of zero rather than a negative one.
            gaps[i] = Mathf.Max(0, pack.Want - pack.Brood.Count);
            need += gaps[i];
        }
        int ordered = 0;
        bool more = true;
        // Orders are dealt one per player per round, so when the cap bites every player has had a
        // share before anyone gets a second. Example: cap 20, 16 standing, three players each
        // missing 3, so each gets one and the fourth goes to the first player.
        while (more && standing + ordered < cap)
        {
            more = false;
            for (int i = 0; i < upright.Count && standing + ordered < cap; i++)
            {
                if (gaps[i] <= 0)
                    continue;
                gaps[i]--;
                more |= gaps[i] > 0;
                GameObject pick = species[Random.Range(0, species.Count)];
                // A refused kind or a failed spot search still uses up the gap, so that player
                // simply gets fewer this round and the next top-up tries again.
                if (Refused.Contains(pick.name) || !Ground(upright[i].Center, out Vector3 spot))
                    continue;
                _orders.Add(new Order { Pick = pick, Where = spot, Pack = packOf[i] });
                ordered++;
            }
        }
        // The cap is named in the log only when it was reached while players were still owed
        // creatures.
        string capped = standing + ordered >= cap && need > ordered ? $" (cap {cap})" : "";
        if (first)
            return $"{upright.Count} on their feet, {due} rolled, {ordered} ordered (one per frame){capped}, " +
                   $"stock {species.Count} kinds, level {FinalAscentWeatherApi.Level(PermaKey)}.";
        return ordered == 0 && astray == 0 ? null
            : $"{ordered} topped up, {astray} strays (over {Leash:0} m) removed, " +
              $"{need - ordered} still missing{capped}, {standing + ordered} standing.";
    }

    private int Prune(List<Character> upright)
    {
        int astray = 0;
        List<int> done = null;
        foreach (var pack in _packs)
        {
            PhotonView hunched = PhotonView.Find(pack.Key);
            Character owner = hunched != null ? hunched.GetComponent<Character>() : null;
            List<int> brood = pack.Value.Brood;
            for (int i = brood.Count - 1; i >= 0; i--)
            {
                PhotonView view = PhotonView.Find(brood[i]);
                if (view == null || Spent(view.gameObject))
                {
                    brood.RemoveAt(i);
                    continue;
                }
                // If the owner's view is gone, the distance is measured to the nearest living
                // player instead, so the creatures of a player who left are only retired once they
                // are far from everyone.
                float away = owner != null ? Vector3.Distance(Where(view.gameObject), owner.Center)
                                           : Closest(upright, Where(view.gameObject));
                if (away <= Leash)
                    continue;
                Retire(view.gameObject);
                brood.RemoveAt(i);
                astray++;
            }
            // A pack is only forgotten once its owner is gone and nothing of it is left, so its
            // creatures are still counted and leashed until then.
            if (owner == null && brood.Count == 0)
                (done ??= new List<int>()).Add(pack.Key);
        }
        if (done != null)
            foreach (int id in done)
                _packs.Remove(id);
        return astray;
    }

    /// <summary>
    /// A player who signs on again after a reload comes back under a new view, and
    /// would otherwise get a second pack next to their old one.
    /// </summary>
    private Pack Reclaim(string user, int id)
    {
        // Without a user id there is nothing to match on, so the player always gets a fresh pack.
        if (string.IsNullOrEmpty(user))
            return null;
        foreach (var oldie in _packs)
        {
            if (oldie.Key == id || oldie.Value.User != user)
                continue;
            // A pack whose view still resolves belongs to someone online, and it is not taken over
            // even when the user id matches.
            if (PhotonView.Find(oldie.Key) != null)
                continue;   // online under that name
            Pack pack = oldie.Value;
            // Removing while enumerating is only sound because the method returns straight after,
            // before the loop moves on.
            _packs.Remove(oldie.Key);
            return pack;
        }
        return null;
    }

    /// <summary>
    /// <see cref="Mob.mobState"/> is not public: read through its getter and judged as a number
    /// rather than by the enum type.
    /// </summary>
    private static readonly System.Reflection.MethodInfo MobStateOf =
        AccessTools.PropertyGetter(typeof(Mob), "mobState");

    /// <summary>
    /// A creature that is done and no longer counts: a shroom zombie rotting away, an item that
    /// left its resting state, or a mob in state 3.
    /// </summary>
    private static bool Spent(GameObject one)
    {
        MushroomZombie zombie = one.GetComponentInChildren<MushroomZombie>(true);
        if (zombie != null)
            return zombie.currentState == MushroomZombie.State.rotsAway;
        Item item = one.GetComponent<Item>();
        // An item counts as spent once it has left the ground state, for example when it is picked
        // up.
        if (item != null && item.itemState != ItemState.Ground)
            return true;
        Mob mob = one.GetComponent<Mob>();
        // State 3 is compared as a number through the getter, so this depends on the enum's values
        // and not on its name.
        return mob != null && MobStateOf != null && System.Convert.ToInt32(MobStateOf.Invoke(mob, null)) == 3;
    }

    /// <summary>
    /// The stat number per kind; anything not recognised counts as a shroom zombie.
    /// </summary>
    private static int KindOf(string name)
    {
        if (name.IndexOf("Beetle", System.StringComparison.OrdinalIgnoreCase) >= 0)
            return 221;
        if (name.IndexOf("Scorpion", System.StringComparison.OrdinalIgnoreCase) >= 0)
            return 222;
        // Any name containing Trap counts as a venus flytrap.
        if (name.IndexOf("Venus", System.StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("Trap", System.StringComparison.OrdinalIgnoreCase) >= 0)
            return 223;
        if (name.IndexOf(FrogName, System.StringComparison.OrdinalIgnoreCase) >= 0)
            return 224;
        // Unrecognised names fall back to the shroom zombie's stat number.
        return 220;
    }

    /// <summary>
    /// A creature's centre, or its position when it has no character.
    /// </summary>
    private static Vector3 Where(GameObject one)
    {
        Character ghost = one.GetComponentInChildren<Character>(true);
        return ghost != null ? ghost.Center : one.transform.position;
    }

    private static float Closest(List<Character> upright, Vector3 at)
    {
        float best = float.MaxValue;
        for (int i = 0; i < upright.Count; i++)
            best = Mathf.Min(best, Vector3.Distance(at, upright[i].Center));
        return best;
    }

    private static List<Character> Living()
    {
        List<Character> characters = PlayerHandler.GetAllPlayerCharacters();
        var upright = new List<Character>();
        for (int i = 0; i < characters.Count; i++)
        {
            Character one = characters[i];
            if (one == null || one.data == null)
                continue;
            if (!one.data.dead && !one.data.fullyPassedOut &&
                !FinalAscentWeatherApi.Immune(one, PermaKey))
                upright.Add(one);
        }
        // If nobody qualifies, the local character is used anyway unless it is immune, so a host
        // who is dead or passed out still gets creatures.
        if (upright.Count == 0 && Character.localCharacter != null &&
            !FinalAscentWeatherApi.Immune(Character.localCharacter, PermaKey))
            upright.Add(Character.localCharacter);
        return upright;
    }

    /// <summary>
    /// A creature is only treated as the weather's when it says so itself; natives
    /// are untouched on both sides.
    /// </summary>
    internal static bool Summoned(PhotonView view) =>
        view != null && view.InstantiationData is { Length: > 0 } data && data[0] is string tag && tag == Mark;

    /// <summary>
    /// Evidence per species: who spawned the first one alive here, the host's hand or a
    /// mate's, and what came out of it.
    /// </summary>
    internal static void Once(string kind, bool mine, string what)
    {
        // HashSet.Add returns false for a repeat, so each kind is logged once for the host side
        // and once for the guest side per session.
        if (!Hunted.Add(kind + (mine ? "|host" : "|guest")))
            return;
        Plugin.Log.LogInfo(Tag + $" Blood Moon: first summoned {kind} {(mine ? "at the owner" : "at the guest")} - {what}");
    }

    /// <summary>
    /// A spot around the player: in the airport within the room, elsewhere on solid ground.
    /// </summary>
    private static bool Ground(Vector3 hub, out Vector3 where)
    {
        // In the airport the search uses a 6 m inner radius and 16 tries indoors, and outside it
        // uses 12 to 25 m with 8 tries.
        return FinalAscentPlace.AtAirport()
            ? FinalAscentSpot.InRoom(hub, 6f, Furthest, 16, out where)
            : FinalAscentSpot.OnGround(hub, Nearest, Furthest, 8, out where);
    }

    private static GameObject Birth(GameObject prefab, Vector3 where)
    {
        try
        {
            // Tagged with Mark so both sides know the creature is the weather's.
            GameObject spawned = PhotonNetwork.Instantiate(
                Wire(prefab), where, Quaternion.Euler(0f, Random.value * 360f, 0f), 0, new object[] { Mark });
            if (spawned == null)
            {
                // A null result or an exception refuses the kind until the next successful scene
                // registration clears Refused.
                Refused.Add(prefab.name);
                Plugin.Log.LogWarning(Tag + $" Blood Moon: '{prefab.name}' could not be spawned.");
            }
            return spawned;
        }
        catch (System.Exception e)
        {
            Refused.Add(prefab.name);
            Plugin.Log.LogWarning(Tag + $" Blood Moon: '{prefab.name}' cannot be networked ({e.GetType().Name}) - dropped from the stock until the next scene.");
            return null;
        }
    }

    /// <summary>
    /// Photon's item auto-join derives the packet group from the prefab's stored path, so
    /// items are spawned under their folder.
    /// </summary>
    private static string Wire(GameObject prefab) =>
        prefab.GetComponent<Item>() != null ? ItemFolder + prefab.name : prefab.name;

    private static List<GameObject> Pool()
    {
        var pool = new List<GameObject>();
        Gather<MushroomZombie>(pool);
        // With no zombie in memory, weather owned through the API loads one from Resources.
        if (pool.Count == 0 && FinalAscentWeatherApi.Owns(PermaKey) &&
            ZombieFromDisk() is { } homegrown && !Refused.Contains(homegrown.name))
            pool.Add(homegrown);
        // Beetles, scorpions and frogs only where the mob manager runs.
        bool roaming = MobManager.instance != null;
        if (roaming)
        {
            Gather<Beetle>(pool);
            Gather<Scorpion>(pool);
        }
        Gather<VenusFlyTrap>(pool);
        // Frogs come only at impossible and above, and only where the mob manager runs.
        if (FinalAscentWeatherApi.Impossible(PermaKey) && roaming &&
            Frog() is { } frog && !Refused.Contains(frog.name))
            pool.Add(frog);
        return pool;
    }

    /// <summary>
    /// The frog, from Resources, otherwise from memory. Searched once per scene;
    /// <see cref="Fresh"/> clears the miss at scene change.
    /// </summary>
    private static GameObject Frog()
    {
        if (_frog != null)
            return _frog;
        Fresh();
        if (_frogMissedHere)
            return null;
        GameObject here = Resources.Load<GameObject>(ItemFolder + FrogName);
        if (here != null && here.GetComponentInChildren<FrogTongue>(true) != null)
        {
            _frog = here;
            Plugin.Log.LogInfo(Tag + $" Blood Moon: frog template '{_frog.name}' loaded from Resources ('{ItemFolder}{FrogName}').");
            return _frog;
        }
        // Otherwise one in memory with a tongue and an item at its root.
        var templates = new List<GameObject>();
        Gather<FrogTongue>(templates);
        // Only the first template found is checked, and it must carry an Item at its root, because
        // spawning goes through the item folder path.
        if (templates.Count > 0 && templates[0].GetComponent<Item>() != null)
        {
            _frog = templates[0];
            Plugin.Log.LogInfo(Tag + $" Blood Moon: frog template '{_frog.name}' found in memory " +
                $"(it was not '{ItemFolder}{FrogName}' in Resources).");
            return _frog;
        }
        _frogMissedHere = true;
        if (!_frogMissed)
        {
            _frogMissed = true;
            Plugin.Log.LogWarning(Tag + $" Blood Moon: NO frog template - '{ItemFolder}{FrogName}' in Resources " +
                (here != null ? "loaded but without FrogTongue" : "missing") + ", and in memory " +
                (templates.Count > 0 ? $"only '{templates[0].name}' without an item at the root"
                                     : "no FrogTongue") + ". Brutal runs without frogs.");
        }
        return null;
    }

    private static GameObject ZombieFromDisk()
    {
        // Resources is asked only once per session, and a miss is remembered along with a hit.
        if (_zombie != null || _zombieTried)
            return _zombie;
        _zombieTried = true;
        if (Resources.Load<GameObject>(ZombieName) is { } loaded &&
            loaded.GetComponentInChildren<MushroomZombie>(true) != null)
        {
            _zombie = loaded;
            Plugin.Log.LogInfo(Tag + $" Blood Moon: zombie template '{ZombieName}' loaded from Resources.");
        }
        else
        {
            Plugin.Log.LogWarning(Tag + $" Blood Moon: no zombie template '{ZombieName}' in Resources.");
        }
        return _zombie;
    }

    private static void Gather<T>(List<GameObject> into) where T : Component
    {
        foreach (GameObject one in Shelved<T>())
        {
            if (one == null || Refused.Contains(one.name))
                continue;
            into.Add(one);
            // Each kind adds at most one template, so every kind has the same odds of being picked
            // whatever its number of variants.
            break; // one shelved object per type is plenty
        }
    }

    /// <summary>
    /// Templates of this type that live outside any scene, not counting our own vault copies.
    /// Cached per scene; searched again when an entry has been destroyed, and an empty zombie
    /// list is searched again every two minutes.
    /// </summary>
    private static List<GameObject> Shelved<T>() where T : Component
    {
        Fresh();
        // A shelf with a dead entry in it gets filled again on the spot.
        if (Shelf.TryGetValue(typeof(T), out List<GameObject> found))
        {
            // An empty zombie shelf is searched again once two minutes have passed, and a shelf
            // holding any destroyed entry is always searched again.
            bool decayed = found.Count == 0 && typeof(T) == typeof(MushroomZombie) && Time.unscaledTime >= _zombieRetry;
            for (int i = 0; i < found.Count && !decayed; i++)
                decayed = found[i] == null;
            if (!decayed)
                return found;
        }
        found = new List<GameObject>();
        if (typeof(T) == typeof(MushroomZombie))
            _zombieRetry = Time.unscaledTime + 120f;
        foreach (T candidate in Resources.FindObjectsOfTypeAll<T>())
        {
            if (candidate == null ||
                candidate.gameObject.scene.IsValid() ||
                (_vault != null && candidate.transform.root == _vault.transform))
                continue;
            found.Add(candidate.gameObject);
        }
        Shelf[typeof(T)] = found;
        return found;
    }

    private static void Fresh()
    {
        int scene = SceneManager.GetActiveScene().handle;
        // A zero handle is taken as the first scene too, because _shelfSet marks whether any scene
        // has been seen yet.
        if (_shelfSet && scene == _shelfScene)
            return;
        _shelfSet = true;
        _shelfScene = scene;
        Shelf.Clear();
        // A new scene lifts the frog miss for that scene only; the warning flag _frogMissed stays
        // set, so the warning is logged once.
        _frogMissedHere = false;
        _zombieRetry = 0f;
    }

    private string Dismiss(bool tell = true, bool skeletons = true)
    {
        // A guest cannot destroy networked creatures, so it only forgets its packs.
        if (!PhotonNetwork.IsMasterClient)
        {
            _packs.Clear();
            return "(not the host)";
        }
        // Pending orders are dropped first so nothing more spawns into a dismissed event.
        _orders.Clear();
        var broods = new List<int>();
        foreach (Pack one in _packs.Values)
            broods.AddRange(one.Brood);
        int dressed = 0, removed = 0, gone = 0;
        foreach (int id in broods)
        {
            PhotonView view = PhotonView.Find(id);
            if (view == null)
            {
                gone++;
                continue;
            }
            GameObject one = view.gameObject;
            var zombie = one.GetComponentInChildren<MushroomZombie>(true);
            var ghost = one.GetComponentInChildren<Character>(true);
            // With skeletons on, a shroom zombie rots into a skeleton; everything else is destroyed.
            if (skeletons && zombie != null && ghost != null && ghost.data != null)
            {
                // Zombies are not destroyed; they are set to rot, which also makes Spent drop them
                // from any count.
                zombie.currentState = MushroomZombie.State.rotsAway;
                ghost.data.SetSkeleton(true);
                dressed++;
            }
            else
            {
                Retire(one);
                removed++;
            }
        }
        string outcome = $"{broods.Count} standing: {dressed} to bones, " +
                         $"{removed} removed, {gone} were already gone";
        if (tell)
            Plugin.Log.LogInfo(Tag + " Blood Moon withdraws - " + outcome + ".");
        // The packs are forgotten even on a wave change, so every player rolls a new pack size for
        // the next wave.
        _packs.Clear();
        return outcome;
    }
}
