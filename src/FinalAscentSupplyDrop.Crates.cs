using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace TrueFinalAscent;
using Player = Photon.Realtime.Player;

// ----------------------------- One run, every companion -----------------------------

[HarmonyPatch(typeof(Spawner), "GetObjectsToSpawn")]
[HarmonyAfter(new[] { "com.github.MiiMii1205.UnnamedProducts" })]
internal static class FinalAscentSupplyLoot
{
    // Runs after every other postfix, the named mod's included, and puts the drawn list back, so
    // nothing swapped in later survives for a supply crate. For any other spawner __state is null
    // and the result is left alone.
    [HarmonyPriority(Priority.Last)]
    static void Postfix(List<GameObject> __state, ref List<GameObject> __result)
    {
        if (__state != null) __result = __state;
    }
    // For a marked spawner the game's own draw is skipped and the loot comes from Draw. The copy
    // kept in __state is what the postfix restores.
    static bool Prefix(Spawner __instance, int spawnCount, ref List<GameObject> __result, out List<GameObject> __state)
    {
        __state = null;
        var mark = __instance != null ? __instance.GetComponent<FinalAscentSupplyMark>() : null;
        if (mark == null) return true;
        // Counted lets the open tally fire once per crate, even if the spawner is asked again.
        if (!mark.Counted) { mark.Counted = true; FinalAscentWeatherTally.Crate("open"); }
        __result = FinalAscentSupplyDrop.Draw(spawnCount);
        __state = new List<GameObject>(__result);
        return false;
    }
}

/// <summary>Only our own crates carry this mark: their spawner draws from the supply pool.</summary>
internal sealed class FinalAscentSupplyMark : MonoBehaviour
{
    internal bool Counted;
}

[HarmonyPatch(typeof(Character), "Awake")]
internal static class FinalAscentSupplyAttach
{
    static void Postfix(Character __instance)
    {
        var view = __instance.GetComponentInParent<PhotonView>();
        // A view that already has the component is skipped, so a second Awake adds no duplicate.
        if (view == null || view.GetComponent<FinalAscentSupplySync>() != null) return;
        view.gameObject.AddComponent<FinalAscentSupplySync>();
        // PUN caches the MonoBehaviours it searches for RPCs. Without this refresh the sync
        // component added here would not receive the crate RPCs.
        view.RefreshRpcMonoBehaviourCache();
    }
}

/// <summary>The host tells every companion when the approach starts: the helicopter must be in earshot before the crate leaves.</summary>
public class FinalAscentSupplySync : MonoBehaviour
{
    /// <summary>
    /// Herald, Report and CatchUp name these methods as strings, so a rename must change those
    /// calls too.
    /// </summary>
    [PunRPC]
    public void RPC_FinalAscentCrateSoon(float x, float y, float z)
    {
        FinalAscentSupplyDrop.Soon(new Vector3(x, y, z));
    }

    // Where a dropped crate lies, for the companion who walks in later.
    [PunRPC]
    public void RPC_FinalAscentCrateDown(int id, float x, float y, float z, float qx, float qy, float qz, float qw)
    {
        FinalAscentSupplyDrop.Settle(id, new Vector3(x, y, z), new Quaternion(qx, qy, qz, qw));
    }
}

/// <summary>On opening, the host sets the crate down where it lies.</summary>
[HarmonyPatch(typeof(Luggage), "OpenLuggageRPC")]
internal static class FinalAscentSupplyCratePin
{
    static void Prefix(Luggage __instance, bool spawnItems)
    {
        // Only the host, or a game outside a room, pins the crate, and only on an opening that
        // spawns items on a crate still shut.
        if (!spawnItems || __instance == null || __instance.IsOpen
            || (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)) return;
        FinalAscentSupplyCrate crate;
        if (!__instance.TryGetComponent(out crate)) return;
        // A failure is only logged, so the opening itself still goes ahead.
        try { crate.PinNow(); }
        catch (Exception ex) { Plugin.Log.LogWarning("[FinalAscent] Supply crate: setting it down on opening failed: " + ex.Message); }
    }
}

/// <summary>A supply crate cannot be opened until it has come to rest.</summary>
[HarmonyPatch]
internal static class FinalAscentSupplyCrateShut
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(Luggage), "IsInteractible");
        yield return AccessTools.Method(typeof(Luggage), "IsConstantlyInteractable");
    }

    static void Postfix(Luggage __instance, ref bool __result)
    {
        FinalAscentSupplyCrate crate;
        // This can only turn true into false, and only for a crate not yet at rest; other luggage
        // is untouched.
        if (__result && __instance != null && __instance.TryGetComponent(out crate) && !crate.Rested) __result = false;
    }
}

/// <summary>Every luggage that wakes is queued for the drop driver to inspect.</summary>
[HarmonyPatch(typeof(Luggage), "Awake")]
internal static class FinalAscentSupplyQueue
{
    /// <summary>
    /// Set by the first luggage Awake. While it is false, Adopt falls back to scanning every
    /// luggage.
    /// </summary>
    internal static bool Works;
    static void Postfix(Luggage __instance)
    {
        Works = true;
        FinalAscentSupplyDrop.Enqueue(__instance);
    }
}

/// <summary>Supply crates dropped by helicopter near a climber during the run.</summary>
internal static class FinalAscentSupplyDrop
{
    private const string Tag = "[FinalAscent]";

    // What a crate can hold; the last four come up about three times less often than the rest.
    private static readonly string[] Pool =
    {
        "Airplane Food", "Antidote", "Candle", "Sports Drink", "Heat Pack", "Sunscreen",
        "FA_OxygenTank", "?CoolingPack", "Lantern", "Cure-All", "FortifiedMilk", "FA_SpikeBoots"
    };
    /// <summary>
    /// Must match Pool index by index. The full total is 92, so on the first pick a common item
    /// comes up 10/92 (about 11%) and a rare one 3/92 (about 3%). Without the cooling pack the
    /// total is 82.
    /// </summary>
    private static readonly int[] PoolWeight =
    {
        10, 10, 10, 10, 10, 10, 10, 10, 3, 3, 3, 3
    };

    // The luggage a crate is made of.
    private static readonly string[] Cases = { "LuggageBig", "LuggageEpic" };

    // Templates loaded once per scene.
    private static readonly Dictionary<string, GameObject> Props = new();

    // Stops that already had one: at most one crate per stop.
    private static readonly HashSet<int> Served = new();

    // What this host last wrote down, so the room only hears about actual changes.
    private static string _memoSent = "";

    // The cooling pack comes from another mod and is found by its prefab name.
    private const string CoolPack = "?CoolingPack";
    private const string CoolPackMod = "Shiro.CoolingPack";
    private const string CoolPackPrefab = "Cooling Pack";
    private static GameObject _coolPack;
    private static GameObject CoolPackItem()
    {
        // A cached hit returns at once, and with the mod absent nothing is searched. A search that
        // finds nothing is repeated on every call.
        if (_coolPack != null || !Chainloader.PluginInfos.ContainsKey(CoolPackMod)) return _coolPack;
        var db = SingletonAsset<ItemDatabase>.Instance;
        if (db == null || db.itemLookup == null) return null;

        foreach (KeyValuePair<ushort, Item> entry in db.itemLookup)
        {
            Item item = entry.Value;
            // The first item whose plain name ends with the prefab name, in any case, wins.
            if (item != null && FinalAscentNames.Plain(item.gameObject.name).EndsWith(CoolPackPrefab, StringComparison.OrdinalIgnoreCase))
            {
                _coolPack = item.gameObject;
                break;
            }
        }
        return _coolPack;
    }

    // The stop a crate is counted against: in a chained climb, its stage.
    private static int Slot()
    {
        if (FinalAscentBuilder.ChainBuild)
        {
            var stage = FinalAscentSegments.CurrentStage;
            // Stages count from 1000 up, apart from place values below that. Without a stage
            // ordinal the place is used.
            if (stage != null && stage.Ordinal >= 0) return StageSlot + stage.Ordinal;
        }
        return (int)FinalAscentPlace.Current();
    }

    // A crate is tried every 15 to 35 minutes; the room keeps the clock under the memo key.
    internal const string MemoKey = "APOSD";
    private const float Warning = 8f;
    private const float Machine = 3f;
    private const float Standing = 7f;
    private const float Drift = 250f;
    private const float Descent = 300f;
    private const float NearLeast = 40f;
    private const float NearMost = 60f;
    private const float Soonest = 900f;
    private const float Latest = 2100f;
    private static float _due;
    private static GameObject _driver;

    private static void PublishMemo()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || !PhotonNetwork.IsMasterClient) return;
        // The due time is stored on the weather cycle clock, followed by the served stops. For
        // example, Now() of 5000 with 600 s left gives "5600;3,1002". "R" keeps the double exact,
        // and the invariant culture keeps the dot whatever the host's locale.
        string value = _due > 0f
            ? (FinalAscentWeatherCycle.Now() + (_due - Time.time)).ToString("R", CultureInfo.InvariantCulture) + ";" + string.Join(",", Served)
            : "";
        if (value == _memoSent) return;
        _memoSent = value;
        var props = new Hashtable();
        // A null value removes the key from the room, so an idle clock leaves nothing behind.
        props.Add(MemoKey, value.Length > 0 ? value : null);
        PhotonNetwork.CurrentRoom.SetCustomProperties(props);
    }

    // The clock of a host who left (or of a mod that came later) is the last one written down.
    private static bool AdoptMemo()
    {
        object value;
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom?.CustomProperties == null
            || !PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(MemoKey, out value) || !(value is string)) return false;

        string[] parts = ((string)value).Split(';');
        double stops;
        // Anything other than exactly two parts with a readable time counts as no memo, and Tick
        // then starts a fresh clock.
        if (parts.Length != 2 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out stops)) return false;

        Served.Clear();
        // An empty served part splits into one empty string that fails to parse, which leaves
        // Served empty.
        foreach (string s in parts[1].Split(','))
        {
            int id;
            if (int.TryParse(s, out id)) Served.Add(id);
        }
        // Setting it at least one second ahead keeps _due above zero, so Tick sees the clock as
        // set. A time already past fires a second later.
        _due = Time.time + Mathf.Max(1f, (float)FinalAscentWeatherCycle.Left(stops));
        // The adopted memo counts as already sent, so nothing is republished until something
        // changes.
        _memoSent = (string)value;
        // NearMost is 60 here and turns seconds into minutes; the other logs divide the same way.
        Plugin.Log.LogInfo(Tag + $" Supply crate: taken over from the previous host - next attempt in {(_due - Time.time) / NearMost:0.0} min, " +
            $"{Served.Count} spot(s) served.");
        return true;
    }

    // New luggage is queued here; the driver checks it for our badge.
    internal static void Enqueue(Luggage one)
    {
        Driver.Fresh.Add(one);
    }
    private sealed class Driver : MonoBehaviour
    {
        internal static Driver Live;
        internal static readonly List<Luggage> Fresh = new();
        private float _next;

        private void Awake() { Live = this; }

        private void Update()
        {
            Tick();
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.1f;
            Adopt();
        }

        // Badged luggage becomes a supply crate; without the Awake patch all luggage is scanned.
        private static void Adopt()
        {
            bool queueLive = FinalAscentSupplyQueue.Works;
            // With the queue working and empty, there is nothing new to look at.
            if (Fresh.Count == 0 && queueLive) return;

            var arrivals = queueLive ? Fresh.ToArray() : Luggage.ALL_LUGGAGE.ToArray();
            Fresh.Clear();

            foreach (Luggage one in arrivals)
            {
                if (one == null) continue;
                var view = one.GetComponent<PhotonView>();
                // Only luggage whose instantiation data starts with Badge is taken. This is how
                // every client, not just the host, recognizes a crate made by Drop.
                if (view == null || !Ours(view) || one.GetComponent<FinalAscentSupplyCrate>() != null) continue;
                if (one.GetComponent<FinalAscentSupplyMark>() != null) continue;
                one.gameObject.AddComponent<FinalAscentSupplyCrate>();
                if (one.GetComponent<FinalAscentSupplyMark>() == null) one.gameObject.AddComponent<FinalAscentSupplyMark>();
            }
        }

        private static bool Ours(PhotonView view)
        {
            var data = view.InstantiationData;
            return data != null && data.Length > 0 && Badge.Equals(data[0]);
        }
    }

    // The host alone summons a crate, and the clock restarts.
    internal static void Summon()
    {
        // Clients in a room never summon; offline, the local game acts as host.
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;
        if (Herald())
        {
            // A summoned crate restarts the 15-to-35-minute clock but does not mark the stop as
            // served.
            _due = Time.time + UnityEngine.Random.Range(Soonest, Latest);
            PublishMemo();
            Plugin.Log.LogInfo(Tag + $" Supply crate from the ghosts; next attempt in {(_due - Time.time) / NearMost:0} min.");
        }
    }
    private static System.Collections.IEnumerator Later(Vector3 sky)
    {
        // The host creates the crate eight seconds after the announcement. The helicopter is heard
        // from second three, five seconds before that.
        yield return new WaitForSeconds(Warning);
        Drop(sky);
    }

    // Every companion learns the crate is on its way; the host keeps waiting meanwhile.
    internal static void Soon(Vector3 sky)
    {
        FinalAscentBanner.Show(FinalAscentText.Get("supply.soon"), Color.yellow, null, null, Standing, true, null, null, null);
        // Without the driver there is nothing to run coroutines on, so only the banner shows.
        if (Driver.Live == null) return;
        Fanfare();
        Driver.Live.StartCoroutine(Engines(sky));
    }
    private static System.Collections.IEnumerator Engines(Vector3 sky)
    {
        yield return new WaitForSeconds(Machine);
        FinalAscentSupplyCrate.Chopper(sky);
    }

    // The summit's progress fanfare announces the crate, played through the larder's mixer bus.
    private static void Fanfare()
    {
        AudioClip clip = Intro();
        if (clip == null) return;
        var holder = new GameObject("FA_CrateFanfare");
        var source = holder.AddComponent<AudioSource>();
        // A spatial blend of zero makes the sound 2D, so every player hears it the same wherever
        // they stand.
        source.clip = clip; source.volume = 0.9f; source.spatialBlend = 0f;
        source.outputAudioMixerGroup = FinalAscentLarder.Bus();
        holder.AddComponent<AudioReverbFilter>().reverbPreset = AudioReverbPreset.Hallway;
        source.Play();
        UnityEngine.Object.Destroy(holder, clip.length + Machine);
    }

    // The final climb's own fanfare comes from the summit stop.
    private static AudioClip Intro()
    {
        var handler = Singleton<MountainProgressHandler>.Instance;
        if (handler == null || handler.progressPoints == null)
        {
            Plugin.Log.LogWarning(Tag + " Supply crate: no progress point - announcement stays silent.");
            return null;
        }
        AudioClip fallback = null;
        foreach (var point in handler.progressPoints)
        {
            if (point == null || point.clip == null) continue;
            // A Peak point wins at once; otherwise the first point with a clip is used.
            if (point.biome == Biome.BiomeType.Peak) return point.clip;
            fallback = fallback ?? point.clip;
        }
        if (fallback != null) Plugin.Log.LogWarning(Tag + $" Supply crate: no summit point found - announcement uses '{fallback.name}'.");
        return fallback;
    }
    private const string Badge = "FA_SUPPLY";
    private const int StageSlot = 1000;

    private static bool Drop(Vector3 sky)
    {
        string name = Cases[UnityEngine.Random.Range(0, Cases.Length)];
        // PUN lets only the master client create a room object, and the object stays in the room
        // when the host who made it leaves. Badge in the instantiation data is what Ours looks for
        // on every client.
        var crate = PhotonNetwork.InstantiateRoomObject("0_Items/" + name, sky, UnityEngine.Random.rotationUniform, 0, new object[] { Badge });
        if (crate == null)
        {
            Plugin.Log.LogError(Tag + $" Supply crate: '{name}' could not be created.");
            return false;
        }
        // Only the host fills the crate; other clients get the mark from Adopt.
        Fill(crate);
        crate.AddComponent<FinalAscentSupplyCrate>();
        FinalAscentWeatherTally.Crate("drop");
        Plugin.Log.LogInfo(Tag + $" Supply crate '{name}' falls from {FinalAscentBuilder.Fmt(sky)}.");
        return true;
    }

    // A weighted pick from the pool, each item at most once until the pool runs dry.
    internal static List<GameObject> Draw(int count)
    {
        var result = new List<GameObject>();
        var used = new bool[Pool.Length];
        // A count of zero or less gives an empty list. Items repeat only after every available
        // item has been drawn; the used flags are then reset. For example, 14 slots take all 12
        // items and then 2 more.
        for (int slot = 0; slot < count; slot++)
        {
            int total = 0;
            for (int i = 0; i < Pool.Length; i++) total += used[i] ? 0 : Weight(i);
            // slot-- draws the same slot again after the reset.
            if (total <= 0) { used = new bool[Pool.Length]; slot--; continue; }
            // pick lies in [0, total), and subtracting the weights in order lands on item i with
            // chance Weight(i)/total.
            int pick = UnityEngine.Random.Range(0, total);
            for (int i = 0; i < Pool.Length; i++)
            {
                if (used[i]) continue;
                pick -= Weight(i);
                if (pick < 0)
                {
                    used[i] = true;
                    var block = Prop("0_Items/" + Pool[i]);
                    if (block == null) Plugin.Log.LogWarning(Tag + $" Supply crate: '{Pool[i]}' not found.");
                    result.Add(block);
                    break;
                }
            }
        }
        return result;
    }
    /// <summary>
    /// The cooling pack weighs nothing while its item cannot be found, so it is never drawn then.
    /// </summary>
    private static int Weight(int i) { return Pool[i] == CoolPack && CoolPackItem() == null ? 0 : PoolWeight[i]; }

    private static void Fill(GameObject crate)
    {
        var spawner = crate.GetComponent<Spawner>();
        if (spawner == null)
        {
            Plugin.Log.LogWarning(Tag + " Supply crate without loot: no spawner on the luggage.");
            return;
        }
        crate.AddComponent<FinalAscentSupplyMark>();
        // The mark added above is what routes GetObjectsToSpawn to Draw for this crate.
        spawner.spawnMode = Spawner.SpawnMode.SingleItem;
        spawner.spawnedObjectPrefab = Prop("0_Items/" + Pool[0]);
        spawner.spawnPool = SpawnPool.None;
        spawner.spawnOnStart = false;
        spawner.canRepeatSpawns = true;
    }
    internal static GameObject Prop(string path)
    {
        // These three do not come from Resources but from their own sources.
        if (path == "0_Items/FA_OxygenTank") return FinalAscentOxygen.Template;
        if (path == "0_Items/FA_SpikeBoots") return FinalAscentSpikeBoots.Template;
        if (path == "0_Items/" + CoolPack) return CoolPackItem();
        GameObject held;
        return Props.TryGetValue(path, out held) && held != null ? held : Resources.Load<GameObject>(path);
    }

    internal static AudioClip Clip(string name)
    {
        AudioClip held;
        // A name missing from the list is fetched from the larder once and cached, even as null,
        // so the warning shows once per scene.
        if (Kept.TryGetValue(name, out held)) return held;
        Plugin.Log.LogWarning(Tag + " Supply crate: '" + name + "' is not on the sound list.");
        Kept[name] = FinalAscentLarder.Sound(name);
        return Kept[name];
    }

    // Where each dropped crate came to rest, by view id.
    private static readonly Dictionary<int, Pose> Down = new();

    // The sounds the drop needs.
    private static readonly string[] Wanted =
    {
        "Au_Ambience_WindRough", "Au_FlareLoop", "Au_Napberry_Pulse", "Au_FlashPlant", "bell-OneShot_1",
        "Au_Heliloop_Exterior", "Au_HeliLoop", "jetpack LOOP", "Au_SpinLoop",
        "Au_Stonehit9", "Au_Crate_Impact2", "Au_Destroy_Boulder1", "Au_Debris1"
    };
    private static readonly Dictionary<string, AudioClip> Kept = new();

    // Hoarded once per level load: every client keeps its own copies.
    internal static void Install()
    {
        // The driver survives scene loads, and the sceneLoaded handler is subscribed only once.
        if (_driver != null) return;
        _driver = new GameObject("FA_SupplyDrop");
        UnityEngine.Object.DontDestroyOnLoad(_driver);
        _driver.AddComponent<Driver>();
        SceneManager.sceneLoaded += (UnityAction<Scene, LoadSceneMode>)delegate { Hoard(); };
    }
    private static void Hoard()
    {
        Kept.Clear();
        foreach (var clip in Resources.FindObjectsOfTypeAll<AudioClip>())
        {
            if (clip == null) continue;
            for (int i = 0; i < Wanted.Length; i++)
                if (clip.name == Wanted[i]) Kept[Wanted[i]] = clip;
        }
        // Missing ones come from the sound sheets, then from the larder.
        for (int i = 0; i < Wanted.Length; i++)
        {
            if (Kept.ContainsKey(Wanted[i])) continue;
            var clip = FromSheet(Wanted[i]) ?? FinalAscentLarder.Stored(Wanted[i]);
            if (clip != null) Kept[Wanted[i]] = clip;
        }
        if (Kept.Count < Wanted.Length) Plugin.Log.LogInfo(Tag + $" Supply crate: {Kept.Count} of {Wanted.Length} sounds ready.");
        Warm();
    }

    // The templates are loaded up front, so a drop does not wait on loading them.
    private static void Warm()
    {
        Props.Clear();
        for (int i = 0; i < Cases.Length; i++) Keep("0_Items/" + Cases[i]);
        // The oxygen tank, spike boots and cooling pack have no Resources path and are skipped.
        for (int i = 0; i < Pool.Length; i++) if (Pool[i] != "FA_OxygenTank" && Pool[i] != "FA_SpikeBoots" && Pool[i] != CoolPack) Keep("0_Items/" + Pool[i]);
        Keep("0_Items/Flare");
    }
    private static void Keep(string path)
    {
        var block = Resources.Load<GameObject>(path);
        if (block == null) { Plugin.Log.LogWarning(Tag + $" Supply crate: template '{path}' not found."); return; }
        Props[path] = block;
    }
    private static AudioClip FromSheet(string name)
    {
        foreach (var sfx in Resources.FindObjectsOfTypeAll<SFX_Instance>())
        {
            if (sfx == null || sfx.clips == null) continue;
            foreach (var clip in sfx.clips)
                if (clip != null && clip.name == name) return clip;
        }
        return null;
    }

    // The drop clock: only the host keeps it, and it resets outside a run.
    private static void Tick()
    {
        // Served is kept only within a run.
        if (!FinalAscentPlace.InRun()) Served.Clear();
        // Outside an active run the clock is dropped, and the host takes its memo off the room,
        // so the next run starts afresh.
        if (!FinalAscentApocalypse.Active || !FinalAscentPlace.InRun())
        {
            _due = 0f;
            PublishMemo();
            _memoSent = "";
            return;
        }
        // From here on only the host, or an offline game, keeps time.
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;
        // A host with no clock first takes over the room's memo; if one is found, nothing fires
        // this frame.
        if (_due <= 0f && AdoptMemo()) return;
        if (_due <= 0f || Time.time >= _due)
        {
            // Only a clock that actually ran out drops a crate. The first arming just schedules
            // one 15 to 35 minutes away.
            bool lapsed = _due > 0f;
            _due = Time.time + UnityEngine.Random.Range(Soonest, Latest);
            if (lapsed) Due();
            PublishMemo();
        }
    }

    // At most one crate per stop; a stop that already had one is skipped.
    private static void Due()
    {
        var place = FinalAscentPlace.Current();
        int slot = Slot();
        // The stop is marked only after Herald succeeds, so an attempt with nobody there or no
        // ground leaves it open.
        if (Served.Contains(slot))
        {
            Plugin.Log.LogInfo(Tag + " Supply crate: " + FinalAscentPlace.NameOf(place) + $" already had one - skipped, next attempt in {(_due - Time.time) / NearMost:0} min.");
            return;
        }
        if (Herald()) { Served.Add(slot); Plugin.Log.LogInfo(Tag + " Supply crate for " + FinalAscentPlace.NameOf(place) + $"; next attempt in {(_due - Time.time) / NearMost:0} min."); }
    }

    // Over a living climber and ground near them: the crate is announced, then dropped after the warning.
    private static bool Herald()
    {
        var near = Somebody();
        if (near == null) { Plugin.Log.LogWarning(Tag + " Supply crate: nobody there to drop it over."); return false; }

        Vector3 spot;
        if (!Ground(near.Center, out spot))
        {
            Plugin.Log.LogWarning(Tag + $" Supply crate: no ground found around {near.characterName} - no drop.");
            return false;
        }
        Vector3 sky = spot + Vector3.up * UnityEngine.Random.Range(Drift, Descent);
        // Every client hears the announcement; the host alone drops when the warning ends.
        var who = Character.localCharacter;
        // RpcTarget.All also runs the announcement on this machine. Without a room or a local
        // character's view, only this machine hears it.
        if (PhotonNetwork.InRoom && who != null && who.refs != null && who.refs.view != null)
            who.refs.view.RPC("RPC_FinalAscentCrateSoon", RpcTarget.All, sky.x, sky.y, sky.z);
        else
            Soon(sky);
        // Without the driver, nothing drops.
        if (Driver.Live != null) Driver.Live.StartCoroutine(Later(sky)); // warning sits out, then the load falls
        return true;
    }

    // A living climber, picked at random.
    private static Character Somebody()
    {
        var all = PlayerHandler.GetAllPlayerCharacters();
        var alive = new List<Character>();
        for (int i = 0; all != null && i < all.Count; i++)
            if (all[i] != null && all[i].data != null && !all[i].data.dead) alive.Add(all[i]);
        return alive.Count > 0 ? alive[UnityEngine.Random.Range(0, alive.Count)] : null;
    }

    // A spot 40 to 60 m away on gentle ground: a dry one wins at once; otherwise the least flooded one
    // is taken, leaving out spots deep in tide water.
    private const float WetMost = 15f;
    private static bool Ground(Vector3 near, out Vector3 spot)
    {
        float best = float.MaxValue;
        bool found = false;
        spot = Vector3.zero;
        for (int attempt = 0; attempt < 14; attempt++)
        {
            // The square root of a uniform square spreads spots evenly over the ring's area
            // instead of bunching near 40 m. A draw of 2500 gives 50 m.
            float distance = Mathf.Sqrt(UnityEngine.Random.Range(NearLeast * NearLeast, NearMost * NearMost));
            Vector2 offset = UnityEngine.Random.insideUnitCircle.normalized * distance;
            RaycastHit hit;
            // The ray starts 60 m above the offset point and reaches 240 m down. It finds ground
            // from 60 m above to 180 m below the climber and ignores triggers.
            if (!Physics.Raycast(near + new Vector3(offset.x, NearMost, offset.y), Vector3.down, out hit, 240f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)) continue;
            // NearLeast doubles here as the slope limit: ground steeper than 40° is skipped.
            if (Vector3.Angle(hit.normal, Vector3.up) > NearLeast) continue;
            // A positive depth means the spot lies below the flood level; zero or less is dry, and so is
            // a spot with no flood level (NaN).
            float depth = FinalAscentFlood.LevelAt(hit.point) - hit.point.y;
            if (float.IsNaN(depth) || depth <= 0f)
            {
                spot = hit.point;
                return true;
            }
            // Spots under tide water deeper than 15 m are left out; other flooded spots compete on
            // depth.
            if (FinalAscentFlood.TideWet(hit.point + Vector3.up * 0.05f) && depth > WetMost) continue;
            if (depth < best)
            {
                best = depth;
                found = true;
                spot = hit.point;
            }
        }
        // Returns false when all 14 tries missed, were too steep, or lay deep in tide water.
        return found;
    }

    // A crate at rest is remembered and told to the others.
    internal static void Report(int id, Vector3 at, Quaternion turn)
    {
        // The pose is kept even when it cannot be sent, so CatchUp can still pass it on later.
        Down[id] = new Pose(at, turn);
        var who = Character.localCharacter;
        if (who != null && who.refs != null && who.refs.view != null && PhotonNetwork.InRoom)
            who.refs.view.RPC("RPC_FinalAscentCrateDown", RpcTarget.Others, id, at.x, at.y, at.z, turn.x, turn.y, turn.z, turn.w);
    }
    internal static void Settle(int id, Vector3 at, Quaternion turn)
    {
        // The pose is kept even if the view is not here yet, so Waiting can still return it.
        Down[id] = new Pose(at, turn);
        var view = PhotonNetwork.GetPhotonView(id);
        var crate = view != null ? view.GetComponent<FinalAscentSupplyCrate>() : null;
        if (crate != null) crate.Settle(at, turn);
    }

    // Clears the run's crate memory, in the room as well.
    internal static void Forget()
    {
        Down.Clear();
        Served.Clear();
        _due = 0f;
        // The room property is cleared only when this host had written one.
        if (_memoSent.Length > 0 && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.IsMasterClient)
        {
            var room = PhotonNetwork.CurrentRoom;
            var props = new Hashtable();
            props.Add(MemoKey, null);
            room.SetCustomProperties(props);
        }
        _memoSent = "";
    }

    // Tells a companion who walks in later where every crate lies.
    internal static int CatchUp(PhotonView mine, Player to)
    {
        int n = 0;
        foreach (var kv in Down)
        {
            // Crates whose view no longer exists are skipped and not counted.
            if (PhotonNetwork.GetPhotonView(kv.Key) == null) continue;
            mine.RPC("RPC_FinalAscentCrateDown", to,
                kv.Key, kv.Value.position.x, kv.Value.position.y, kv.Value.position.z, kv.Value.rotation.x, kv.Value.rotation.y, kv.Value.rotation.z, kv.Value.rotation.w);
            n++;
        }
        return n;
    }

    // Where a crate came to rest, if that is known.
    internal static bool Waiting(int id, out Pose pose)
    {
        return Down.TryGetValue(id, out pose);
    }
}
