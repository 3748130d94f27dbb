using System.Collections.Generic;
using Peak;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent;

/// <summary>
/// While the Sleeping Fog is wanted, the master client lays an Early Worm near every climber who is
/// alive, awake and not immune, on a regular pulse. Worms that lie untouched for <see cref="Keep"/>
/// seconds are destroyed again, and all tracked worms are collected when the fog withdraws.
/// </summary>
internal sealed class FinalAscentFogWorms : MonoBehaviour
{
    const string Tag = "[FinalAscent]";

    /// <summary>
    /// Seconds between two pulses: the weather's own "worms" setting when it has one (zero or less
    /// means never), none at all in a nightmare, and a shorter pulse when relaxed.
    /// </summary>
    internal static float EveryNow()
    {
        if (FinalAscentWeatherApi.Has(Key, "worms"))
        {
            float g = FinalAscentWeatherApi.F(Key, "worms", Every);
            // A setting of zero or less becomes infinity, so `Update` never reaches the pulse and
            // the fog lays no worms.
            return g <= 0f ? float.PositiveInfinity : g;
        }
        if (FinalAscentWeatherApi.Nightmare(Key))
            return float.PositiveInfinity;
        return FinalAscentWeatherApi.Relaxed(Key) ? EveryRelaxed : Every;
    }

    float _clock;
    const float Every = 40f;
    const float EveryRelaxed = 20f;
    const string Key = "sleepfog";
    const float Nearest = 6f, Furthest = 12f;
    const int Tries = 8;

    /// <summary>The worms the fog laid, and when.</summary>
    readonly List<Laid> _laid = new List<Laid>();
    /// <summary>
    /// Seconds a worm may lie untouched before `Expire` removes it. It is also passed as the arc to
    /// `FinalAscentFloorSpot.Toward`.
    /// </summary>
    const float Keep = 180f;
    const float ExpireEvery = 5f;
    float _expireClock;

    /// <summary>A worm the fog laid, found either through its item or through its PhotonView id.</summary>
    sealed class Laid
    {
        internal int Id;
        internal Item Thing;
        /// <summary>
        /// When false, the worm can only be found again through `Id` via `PhotonView.Find`.
        /// </summary>
        internal bool Tracked;     // Thing was read off the laid object
        internal float Born;
    }

    static UnityEngine.GameObject Alive(Laid one)
    {
        // A tracked worm is found through its item reference. Its `Id` is not consulted.
        if (one.Tracked)
            return one.Thing != null ? one.Thing.gameObject : null;
        PhotonView v = PhotonView.Find(one.Id);
        return v != null ? v.gameObject : null;
    }

    /// <summary>
    /// Destroys worms that have lain on the ground for <see cref="Keep"/> seconds without anybody
    /// holding them, and forgets worms that are already gone.
    /// </summary>
    void Expire()
    {
        if (_laid.Count == 0) return;
        float now = Time.time;
        int expired = 0;
        // Walks backwards so `RemoveAt` does not shift entries that are still to be visited.
        for (int i = _laid.Count - 1; i >= 0; i--)
        {
            Laid one = _laid[i];
            UnityEngine.GameObject where = Alive(one);
            if (where == null)
            {
                _laid.RemoveAt(i);                   // already gone
                continue;
            }
            // Worms younger than `Keep` stay, even when nobody touches them.
            if (now - one.Born < Keep) continue;
            Item item = one.Tracked ? one.Thing : where.GetComponent<Item>();
            // The entry stays in the list and is checked again on the next sweep, roughly 5 s
            // later.
            if (item == null) continue;              // no item found - check again next time
            if (item.itemState != ItemState.Ground || item.holderCharacter != null || !where.activeInHierarchy)
                continue;                            // somebody has it - leave it be
            // The worm leaves the list only when it is destroyed here or found gone.
            PhotonNetwork.Destroy(where);
            _laid.RemoveAt(i);
            expired++;
        }
        if (expired > 0)
            Plugin.Log.LogInfo($"{Tag} Sleeping Fog: {expired} worms lay untouched for {Keep:0} s and " +
                $"went back into the ground - {_laid.Count} still lying around.");
    }

    static FinalAscentFogWorms _instance;
    static Item _worm;
    static bool _searched;

    /// <summary>
    /// The fog is here (or stopped being here): start the pulse, or collect the worms this mod laid.
    /// </summary>
    internal static void Run(bool on)
    {
        if (on && _instance == null)
        {
            var g = new UnityEngine.GameObject("FA_FogWorms");
            // Keeps the pulse object alive across scene loads. `_instance` is created once and
            // reused.
            Object.DontDestroyOnLoad(g);
            _instance = g.AddComponent<FinalAscentFogWorms>();
        }
        if (_instance == null) return;
        // Each new fog starts a full interval before the first worms, e.g. 40 s in normal weather.
        if (on) { _instance._clock = 0f; return; }
        // `Run(false)` with no instance does nothing, because nothing was ever laid.
        _instance.Collect();
    }

    void Update()
    {
        // Resets the clock while no fog is wanted, so a returning fog waits a whole pulse.
        if (!FinalAscentSleepFogSky.Wanted) { _clock = 0f; return; }
        // Non-masters neither lay nor expire worms. Their `_laid` list stays empty.
        if (!PhotonNetwork.IsMasterClient) return;   // only the master spawns
        _expireClock += Time.deltaTime;
        // Sweeps for old worms every 5 s rather than every frame.
        if (_expireClock >= ExpireEvery) { _expireClock = 0f; Expire(); }
        float every = EveryNow();
        _clock += Time.deltaTime;
        if (_clock < every) return;
        // Subtracting instead of zeroing keeps the overshoot. With a 40 s pulse and a clock of
        // 40.3, the next pulse comes 39.7 s later.
        _clock -= every;
        Lay();
    }

    void Lay()
    {
        Item worm = Worm();
        if (worm == null) return;

        List<Character> all = PlayerHandler.GetAllPlayerCharacters();
        int laid = 0, missed = 0;
        for (int i = 0; i < all.Count; i++)
        {
            Character p = all[i];
            // Dead or fully passed-out climbers get no worm.
            if (p == null || p.data == null || p.data.dead || p.data.fullyPassedOut) continue;
            if (FinalAscentWeatherApi.Immune(p, Key)) continue;
            // A zero heading means undirected, so at the airport any bearing is tried.
            if (!FinalAscentFloorSpot.Toward(p.Center, Vector3.zero, Keep, Nearest, Furthest, Tries, out Vector3 spot))
            { missed++; continue; }

            GameObject g = PhotonNetwork.InstantiateItemRoom(worm.gameObject.name, spot,
                Quaternion.Euler(0f, Random.value * 360f, 0f));
            if (g == null) { missed++; continue; }
            PhotonView view = g.GetComponentInChildren<PhotonView>(true);
            // Only worms with a `PhotonView` are tracked. Others are never expired or collected.
            if (view != null)
            {
                Item laidItem = g.GetComponent<Item>();
                _laid.Add(new Laid { Id = view.ViewID, Thing = laidItem, Tracked = laidItem != null,
                    Born = Time.time });
            }
            laid++;
        }
        Plugin.Log.LogInfo($"{Tag} Sleeping Fog sprouts: {laid} worms laid" + (missed > 0 ? $", {missed} found no ground" : "") +
            $" - {_laid.Count} lying around in total.");
    }

    void Collect()
    {
        // Only the master destroys worms. Other clients just forget them.
        if (!PhotonNetwork.IsMasterClient) { _laid.Clear(); return; }    // only the master destroys
        int collected = 0, gone = 0;
        // The list is not changed while it is looped over. It is cleared once afterwards.
        foreach (Laid one in _laid)
        {
            UnityEngine.GameObject g = Alive(one);
            if (g == null) { gone++; continue; }
            PhotonNetwork.Destroy(g);
            collected++;
        }
        if (_laid.Count > 0)
            Plugin.Log.LogInfo($"{Tag} Sleeping Fog withdraws - {_laid.Count} worms tracked: " +
                $"{collected} collected, {gone} were already gone.");
        _laid.Clear();
        _expireClock = 0f;
    }

    static Item Worm()
    {
        // `_searched` limits the search to one run. If it fails, `Worm` stays null and no worms
        // are laid for the rest of the session.
        if (_worm != null || _searched) return _worm;
        _searched = true;

        // The game's item database: the first item that carries the Early Worm component is the worm.
        try
        {
            ItemDatabase peaks = SingletonAsset<ItemDatabase>.Instance;
            if (peaks != null && peaks.itemLookup != null)
            {
                // The first match wins, so the dictionary's order decides when several items carry
                // the component.
                foreach (var one in peaks.itemLookup)
                {
                    if (one.Value == null || one.Value.GetComponentInChildren<Peak.EarlyWorm>(true) == null) continue;
                    _worm = one.Value;
                    Plugin.Log.LogInfo($"{Tag} Sleeping Fog: worm template '{_worm.gameObject.name}' found via component.");
                    return _worm;
                }
            }
        }
        catch (System.Exception e) { Plugin.Log.LogWarning($"{Tag} Sleeping Fog: item database could not be read ({e.Message}) - falling back to the name."); }

        // Not found by component - look it up by name
        if (ItemDatabase.TryGetItem("EarlyWorm", out Item named) && named != null)
        {
            _worm = named;
            Plugin.Log.LogInfo($"{Tag} Sleeping Fog: worm template found via name.");
            return _worm;
        }

        Plugin.Log.LogWarning($"{Tag} Sleeping Fog: no Early Worm in the item database - the fog sprouts nothing.");
        return null;
    }
}
